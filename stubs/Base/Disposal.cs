// Stand-in for the product's disposal helpers (Velletra.Comm): elements that run registered clean-up once when disposed.
using System;
using System.Collections.Generic;
using Velletra.Base.Core;

namespace Velletra.Comm
{
    public interface IDisposedElement : IDisposable
    {
        event Action Disposed;
    }

    public abstract class ADisposedElement : IDisposedElement
    {
        private readonly List<Action> onDestroy = new List<Action>();

        public event Action Disposed;
        public bool IsDisposed { get; private set; }

        // Runs the registered actions (last registered first), then raises Disposed; only the first call does anything.
        public virtual void Dispose()
        {
            Action[] actions;
            lock (onDestroy)
            {
                if (IsDisposed)
                    return;
                IsDisposed = true;
                actions = onDestroy.ToArray();
                onDestroy.Clear();
            }
            for (int i = actions.Length - 1; i >= 0; i--)
            {
                try
                {
                    actions[i]();
                }
                catch (Exception ex)
                {
                    DebugOutput.Error($"{GetType().Name}: destroy action failed: {ex}");
                }
            }
            Disposed?.Invoke();
        }

        public void DisposeAlso(IDisposable other) => ExecOnDestroy(() => other?.Dispose());

        // Registered after disposal, the action runs at once.
        public void ExecOnDestroy(Action action)
        {
            lock (onDestroy)
            {
                if (!IsDisposed)
                {
                    onDestroy.Add(action);
                    return;
                }
            }
            action();
        }
    }

    public static class DisposableDestructionHelpers
    {
        public static void DisposeAlso(this IDisposedElement owner, IDisposable other) => owner.ExecOnDestroy(() => other?.Dispose());

        public static void ExecOnDestroy(this IDisposedElement owner, Action action)
        {
            if (owner is ADisposedElement element)
            {
                element.ExecOnDestroy(action);
                return;
            }
            bool done = false;
            owner.Disposed += () =>
            {
                if (done)
                    return;
                done = true;
                action();
            };
        }

        public static void DisposeOnDestroy(this IDisposable disposable, IDisposedElement owner) => owner.DisposeAlso(disposable);
    }

    public class MultiDisposalHelper : IDisposable
    {
        private readonly List<IDisposable> items = new List<IDisposable>();

        public void Also(IDisposable d)
        {
            lock (items)
                items.Add(d);
        }

        public void Dispose()
        {
            IDisposable[] all;
            lock (items)
            {
                all = items.ToArray();
                items.Clear();
            }
            foreach (var d in all)
                d?.Dispose();
        }
    }
}
