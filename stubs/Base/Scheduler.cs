// Stand-in for the product's scheduler (Velletra.Base.Scheduler): one dedicated thread running queued and delayed actions.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Velletra.Base.Core;

namespace Velletra.Base.Scheduler
{
    public interface IScheduledHandle { }

    public interface IScheduler
    {
        void InsertTaskImmediate(Action task);
        IScheduledHandle InsertTask(double delaySeconds, Action task, string name = null);
        void RemoveTask(IScheduledHandle handle);
    }

    // Runs tasks in due order (then insertion order) on its own thread, which carries a SynchronizationContext
    // posting back to it, so `await` in work started there resumes there. A throwing task is logged.
    public sealed class ThreadScheduler : IScheduler, IDisposable
    {
        private sealed class Entry : IScheduledHandle
        {
            public long Due;
            public Action Task;
            public string Name;
        }

        private sealed class Context : SynchronizationContext
        {
            private readonly ThreadScheduler owner;
            public Context(ThreadScheduler owner) { this.owner = owner; }
            public override void Post(SendOrPostCallback d, object state) => owner.InsertTaskImmediate(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }

        private readonly object gate = new object();
        private readonly List<Entry> pending = new List<Entry>();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Thread thread;
        private bool stopping;

        public SynchronizationContext SyncContext { get; }
        public bool IsSchedulerThread => Thread.CurrentThread == thread;

        public ThreadScheduler(string name = "Scheduler")
        {
            SyncContext = new Context(this);
            thread = new Thread(Run) { IsBackground = true, Name = name };
            thread.Start();
        }

        public void InsertTaskImmediate(Action task) => InsertTask(0, task, null);

        public IScheduledHandle InsertTask(double delaySeconds, Action task, string name = null)
        {
            var e = new Entry { Due = clock.ElapsedTicks + (long)(System.Math.Max(0, delaySeconds) * Stopwatch.Frequency), Task = task, Name = name };
            lock (gate)
            {
                if (stopping)
                    return e;
                int i = pending.Count;
                while (i > 0 && pending[i - 1].Due > e.Due)
                    i--;
                pending.Insert(i, e);
                Monitor.PulseAll(gate);
            }
            return e;
        }

        // Cancels a task that has not started yet.
        public void RemoveTask(IScheduledHandle handle)
        {
            lock (gate)
                pending.Remove(handle as Entry);
        }

        private void Run()
        {
            SynchronizationContext.SetSynchronizationContext(SyncContext);
            while (true)
            {
                Entry next;
                lock (gate)
                {
                    while (true)
                    {
                        if (stopping)
                            return;
                        if (pending.Count == 0)
                        {
                            Monitor.Wait(gate);
                            continue;
                        }
                        long wait = pending[0].Due - clock.ElapsedTicks;
                        if (wait <= 0)
                            break;
                        Monitor.Wait(gate, TimeSpan.FromMilliseconds(System.Math.Min(wait * 1000.0 / Stopwatch.Frequency + 1, int.MaxValue)));
                    }
                    next = pending[0];
                    pending.RemoveAt(0);
                }
                try
                {
                    next.Task();
                }
                catch (Exception ex)
                {
                    DebugOutput.Error($"Scheduler task '{next.Name}' failed: {ex}");
                }
                SynchronizationContext.SetSynchronizationContext(SyncContext);
            }
        }

        // Stops the thread; tasks still pending are dropped.
        public void Dispose()
        {
            lock (gate)
            {
                stopping = true;
                pending.Clear();
                Monitor.PulseAll(gate);
            }
            if (!IsSchedulerThread)
                thread.Join();
        }
    }

    // Awaitable that continues on the scheduler thread, or on a thread-pool thread.
    public readonly struct ThreadSwitch : INotifyCompletion
    {
        private readonly IScheduler scheduler;
        private readonly bool toWorker;

        public ThreadSwitch(IScheduler scheduler, bool toWorker)
        {
            this.scheduler = scheduler;
            this.toWorker = toWorker;
        }

        public ThreadSwitch GetAwaiter() => this;

        public bool IsCompleted => toWorker
            ? Thread.CurrentThread.IsThreadPoolThread && SynchronizationContext.Current == null
            : scheduler is ThreadScheduler ts && ts.IsSchedulerThread;

        public void OnCompleted(Action continuation)
        {
            if (toWorker)
                ThreadPool.QueueUserWorkItem(_ => continuation());
            else
                scheduler.InsertTaskImmediate(continuation);
        }

        public void GetResult() { }
    }

    public static class SchedulerExtensions
    {
        public static ThreadSwitch ToSchedulerThread(this IScheduler s) => new ThreadSwitch(s, false);
        public static ThreadSwitch ToWorkerThread(this IScheduler s) => new ThreadSwitch(s, true);
    }
}
