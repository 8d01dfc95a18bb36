// Stand-in for the product's settings library (Velletra.Base.Settings): live values with change hooks and derived settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Velletra.Base.Settings
{
    public interface IHook : IDisposable { }

    public interface IReadonlySetting<T>
    {
        T Value { get; }
        IHook Hook(Action<T> onChanged);
        IHook Hook(Action onChanged);
    }

    public interface ISetting<T> : IReadonlySetting<T>
    {
        new T Value { get; set; }
    }

    // Registered callbacks of one setting; fired synchronously on the thread that made the change.
    internal sealed class HookList<T>
    {
        private readonly List<Entry> entries = new List<Entry>();

        private sealed class Entry : IHook
        {
            public HookList<T> Owner;
            public Action<T> Callback;
            public bool Removed;

            public void Dispose()
            {
                Removed = true;
                lock (Owner.entries)
                    Owner.entries.Remove(this);
            }
        }

        public IHook Add(Action<T> callback)
        {
            var e = new Entry { Owner = this, Callback = callback };
            lock (entries)
                entries.Add(e);
            return e;
        }

        public void Fire(T value)
        {
            Entry[] snapshot;
            lock (entries)
                snapshot = entries.ToArray();
            foreach (var e in snapshot)
                if (!e.Removed)
                    e.Callback(value);
        }
    }

    // Base of the derived read-only settings: holds the cached value and fires hooks when it really changes.
    public abstract class ADerivedSetting<T> : IReadonlySetting<T>
    {
        private readonly HookList<T> hooks = new HookList<T>();
        private T value;

        public T Value => value;
        public IHook Hook(Action<T> onChanged) => hooks.Add(onChanged);
        public IHook Hook(Action onChanged) => hooks.Add(_ => onChanged());

        protected abstract T Compute();

        protected void Recompute()
        {
            var v = Compute();
            if (EqualityComparer<T>.Default.Equals(v, value))
                return;
            value = v;
            hooks.Fire(v);
        }

        protected void InitValue() => value = Compute();
    }

    public class Setting<T> : ISetting<T>
    {
        private readonly HookList<T> hooks = new HookList<T>();
        private T value;

        public Setting() { }
        public Setting(T initialValue) { value = initialValue; }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;
                this.value = value;
                hooks.Fire(value);
            }
        }

        public IHook Hook(Action<T> onChanged) => hooks.Add(onChanged);
        public IHook Hook(Action onChanged) => hooks.Add(_ => onChanged());
    }

    public class TranslatingSetting<TIn, TOut> : ADerivedSetting<TOut>
    {
        private readonly IReadonlySetting<TIn> source;
        private readonly Func<TIn, TOut> translator;

        public TranslatingSetting(IReadonlySetting<TIn> source, Func<TIn, TOut> translator)
        {
            this.source = source;
            this.translator = translator;
            InitValue();
            source.Hook(_ => Recompute());
        }

        protected override TOut Compute() => translator(source.Value);
    }

    public class MultiTranslatingSetting<T1, T2, TOut> : ADerivedSetting<TOut>
    {
        private readonly IReadonlySetting<T1> a;
        private readonly IReadonlySetting<T2> b;
        private readonly Func<T1, T2, TOut> translator;

        public MultiTranslatingSetting(IReadonlySetting<T1> a, IReadonlySetting<T2> b, Func<T1, T2, TOut> translator)
        {
            this.a = a;
            this.b = b;
            this.translator = translator;
            InitValue();
            a.Hook(_ => Recompute());
            b.Hook(_ => Recompute());
        }

        protected override TOut Compute() => translator(a.Value, b.Value);
    }

    // Follows the inner setting that the selector picks for the source's current value; null inner gives default.
    public class SubSettingReadonly<TIn, TOut> : ADerivedSetting<TOut>
    {
        private readonly Func<TIn, IReadonlySetting<TOut>> selector;
        private IReadonlySetting<TOut> inner;
        private IHook innerHook;

        public SubSettingReadonly(IReadonlySetting<TIn> source, Func<TIn, IReadonlySetting<TOut>> selector)
        {
            this.selector = selector;
            Select(source.Value);
            InitValue();
            source.Hook(v =>
            {
                Select(v);
                Recompute();
            });
        }

        private void Select(TIn sourceValue)
        {
            innerHook?.Dispose();
            inner = selector(sourceValue);
            innerHook = inner?.Hook(_ => Recompute());
        }

        protected override TOut Compute() => inner != null ? inner.Value : default;
    }

    public class MultiWrappedSettingAnd : ADerivedSetting<bool>
    {
        private readonly IReadonlySetting<bool>[] sources;

        public MultiWrappedSettingAnd(params IReadonlySetting<bool>[] sources)
        {
            this.sources = sources;
            InitValue();
            foreach (var s in sources)
                s.Hook(_ => Recompute());
        }

        protected override bool Compute() => sources.All(s => s.Value);
    }

    public static class SettingExtensions
    {
        public static IHook Bind<T>(this IReadonlySetting<T> s, Action<T> callback)
        {
            callback(s.Value);
            return s.Hook(callback);
        }

        // Completes the first time the predicate holds (at once if it already does), then unhooks.
        public static Task AwaitPredicate<T>(this IReadonlySetting<T> s, Func<T, bool> predicate)
        {
            if (predicate(s.Value))
                return Task.CompletedTask;
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            IHook hook = null;
            Action<T> check = v =>
            {
                if (!tcs.Task.IsCompleted && predicate(v) && tcs.TrySetResult(true))
                    hook?.Dispose();
            };
            hook = s.Hook(check);
            check(s.Value);
            if (tcs.Task.IsCompleted)
                hook.Dispose();
            return tcs.Task;
        }

        public static IReadonlySetting<TOut> Translating<TIn, TOut>(this IReadonlySetting<TIn> s, Func<TIn, TOut> translator)
            => new TranslatingSetting<TIn, TOut>(s, translator);

        public static IReadonlySetting<TOut> SubSettingReadonly<TIn, TOut>(this IReadonlySetting<TIn> s, Func<TIn, IReadonlySetting<TOut>> selector)
            => new SubSettingReadonly<TIn, TOut>(s, selector);
    }
}
