// Stand-in for the product's process system (Velletra.Base.ProcessSys): serial task sequences and a bounded-parallel task pipeline.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velletra.Base.Core;
using Velletra.Base.Scheduler;
using Velletra.Base.Settings;

namespace Velletra.Base.ProcessSys
{
    public interface IProcessMessages
    {
        void Info(string message);
        void Error(string message, Exception ex = null);
    }

    public interface IProcessFeedback
    {
        CancellationToken CancelToken { get; }
        IProcessMessages Messages { get; }
    }

    public class ProgressStep
    {
        public ProgressStep(string name, string description) { }
    }

    // One unit of work for a pipeline; its messages go to DebugOutput, prefixed with the task name.
    public class ProcessTask<T> : IProcessFeedback, IProcessMessages
    {
        private readonly TaskCompletionSource<T> completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        private Func<IProcessFeedback, Task<T>> work;

        public string Name { get; }
        public CancellationToken CancelToken => CancellationToken.None;
        public IProcessMessages Messages => this;

        public ProcessTask(string name) { Name = name; }

        public void Setup(Func<IProcessFeedback, Task<T>> work, params ProgressStep[] steps)
        {
            this.work = work;
        }

        // A task completing with the work's result (faulted if the work threw).
        public Task<T> GenerateHandle() => completion.Task;

        public void Info(string message) => DebugOutput.Info($"[{Name}] {message}");
        public void Error(string message, Exception ex = null) => DebugOutput.Error($"[{Name}] {message}{(ex != null ? ": " + ex : "")}");

        internal async Task Execute()
        {
            try
            {
                completion.TrySetResult(work != null ? await work(this) : default);
            }
            catch (Exception ex)
            {
                Error("failed", ex);
                completion.TrySetException(ex);
            }
        }
    }

    // Runs queued tasks at most maxParallel at a time while issuing. Each task is started on the
    // SynchronizationContext current at its Enqueue (else the one at BeginIssuing, else the thread pool),
    // never inline inside Enqueue. IncompleteTasks = queued + running. The bool argument has no known meaning and is ignored.
    public class ProcessPipeline<T>
    {
        private readonly int maxParallel;
        private readonly Queue<(ProcessTask<T> task, SynchronizationContext ctx)> queue = new Queue<(ProcessTask<T>, SynchronizationContext)>();
        private readonly Setting<int> incomplete = new Setting<int>(0);
        private SynchronizationContext issuingContext;
        private bool issuing;
        private int running;

        public IReadonlySetting<int> IncompleteTasks => incomplete;

        public ProcessPipeline(int maxParallel, bool flag, string name)
        {
            this.maxParallel = System.Math.Max(1, maxParallel);
        }

        public void BeginIssuing()
        {
            lock (queue)
            {
                issuingContext = SynchronizationContext.Current ?? issuingContext;
                issuing = true;
            }
            Pump();
        }

        public void PauseIssuing()
        {
            lock (queue)
                issuing = false;
        }

        public void Enqueue(ProcessTask<T> task)
        {
            int count;
            lock (queue)
            {
                queue.Enqueue((task, SynchronizationContext.Current ?? issuingContext));
                count = queue.Count + running;
            }
            incomplete.Value = count;
            Pump();
        }

        private void Pump()
        {
            while (true)
            {
                (ProcessTask<T> task, SynchronizationContext ctx) next;
                lock (queue)
                {
                    if (!issuing || running >= maxParallel || queue.Count == 0)
                        return;
                    next = queue.Dequeue();
                    running++;
                }
                Post(next.ctx, () => next.task.Execute().ContinueWith(_ => Post(next.ctx, Finished), TaskScheduler.Default));
            }
        }

        private void Finished()
        {
            int count;
            lock (queue)
            {
                running--;
                count = queue.Count + running;
            }
            incomplete.Value = count;
            Pump();
        }

        private static void Post(SynchronizationContext ctx, Action a)
        {
            if (ctx != null)
                ctx.Post(_ => a(), null);
            else
                ThreadPool.QueueUserWorkItem(_ => a());
        }
    }

    // Runs its steps one after another: each starts when the previous finished, on the SynchronizationContext
    // current when it was queued (inline if that is where the call is made and nothing is pending).
    public class TaskSequence
    {
        private readonly object gate = new object();
        private Task tail = Task.CompletedTask;

        public TaskSequence(IScheduler scheduler) { }

        // Failures are logged.
        public Task Next(Func<Task> work)
        {
            var t = NextAwaitable(null, work);
            t.ContinueWith(x => DebugOutput.Error($"TaskSequence step failed: {x.Exception?.InnerException}"), TaskContinuationOptions.OnlyOnFaulted);
            return t;
        }

        // The returned task completes (or faults) with this step; key only labels the step.
        public Task NextAwaitable(string key, Func<Task> work)
        {
            var ctx = SynchronizationContext.Current;
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Task prev;
            lock (gate)
            {
                prev = tail;
                tail = done.Task;
            }
            if (prev.IsCompleted)
                Start(work, done);
            else
                prev.ContinueWith(_ =>
                {
                    if (ctx != null)
                        ctx.Post(__ => Start(work, done), null);
                    else
                        Start(work, done);
                }, TaskScheduler.Default);
            return done.Task;
        }

        private static async void Start(Func<Task> work, TaskCompletionSource<bool> done)
        {
            try
            {
                await (work() ?? Task.CompletedTask);
                done.TrySetResult(true);
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
        }
    }
}
