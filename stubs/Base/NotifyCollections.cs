// Stand-in for the product's notify collections (Velletra.Base.Settings): dictionaries and lists that raise change events, and live views over them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Velletra.Base.Settings
{
    public interface IReadonlyNotifyDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        event Action<TKey, TValue> ItemAddedEvent;
        // Arguments: key, new value, old value.
        event Action<TKey, TValue, TValue> ItemChangedEvent;
        event Action<TKey, TValue> ItemRemovedEvent;
        bool TryGetValue(TKey key, out TValue value);
    }

    // Events are raised synchronously, after the change is made. Enumeration walks a snapshot.
    public class NotifyDictionary<TKey, TValue> : IReadonlyNotifyDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public event Action<TKey, TValue> ItemAddedEvent;
        public event Action<TKey, TValue, TValue> ItemChangedEvent;
        public event Action<TKey, TValue> ItemRemovedEvent;

        // Setting an existing key to a different value raises ItemChangedEvent; the same value raises nothing.
        public TValue this[TKey key]
        {
            get => items[key];
            set
            {
                if (items.TryGetValue(key, out var old))
                {
                    if (EqualityComparer<TValue>.Default.Equals(old, value))
                        return;
                    items[key] = value;
                    ItemChangedEvent?.Invoke(key, value, old);
                }
                else
                {
                    items[key] = value;
                    ItemAddedEvent?.Invoke(key, value);
                }
            }
        }

        public void Add(TKey key, TValue value)
        {
            items.Add(key, value);
            ItemAddedEvent?.Invoke(key, value);
        }

        public bool Remove(TKey key)
        {
            if (!items.Remove(key, out var old))
                return false;
            ItemRemovedEvent?.Invoke(key, old);
            return true;
        }

        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IReadonlyNotifyList<T> : IEnumerable<T>
    {
        // Arguments: the list, the item, its index.
        event Action<IReadonlyNotifyList<T>, T, int> ItemAddedEvent;
        event Action<IReadonlyNotifyList<T>, T, int> ItemRemovingEvent;
        event Action<IReadonlyNotifyList<T>, T, int> ItemRemovedEvent;
    }

    // ItemRemovingEvent fires while the item is still in the list, ItemRemovedEvent after it left.
    public class NotifyList<T> : IReadonlyNotifyList<T>
    {
        private readonly List<T> items = new List<T>();

        public event Action<IReadonlyNotifyList<T>, T, int> ItemAddedEvent;
        public event Action<IReadonlyNotifyList<T>, T, int> ItemRemovingEvent;
        public event Action<IReadonlyNotifyList<T>, T, int> ItemRemovedEvent;

        public int Count => items.Count;
        public T this[int index] => items[index];

        public void Add(T item) => Insert(items.Count, item);

        public void Insert(int index, T item)
        {
            items.Insert(index, item);
            ItemAddedEvent?.Invoke(this, item, index);
        }

        public bool Remove(T item)
        {
            int index = items.IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public void RemoveAt(int index)
        {
            var item = items[index];
            ItemRemovingEvent?.Invoke(this, item, index);
            items.RemoveAt(index);
            ItemRemovedEvent?.Invoke(this, item, index);
        }

        public IEnumerator<T> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Calls an action once, on the first Dispose (unhooking, removing a definition).
    internal sealed class ActionHook : IHook
    {
        private Action undo;
        public ActionHook(Action undo) { this.undo = undo; }

        public void Dispose()
        {
            var u = undo;
            undo = null;
            u?.Invoke();
        }
    }

    public static class NotifyCollectionExtensions
    {
        // Reports every existing entry, then later additions and removals (a changed entry is a removal plus an addition).
        public static IHook BindAll<TKey, TValue>(this IReadonlyNotifyDictionary<TKey, TValue> d, Action<TKey, TValue> added, Action<TKey, TValue> removed)
        {
            Action<TKey, TValue, TValue> changed = (k, v, old) =>
            {
                removed(k, old);
                added(k, v);
            };
            d.ItemAddedEvent += added;
            d.ItemChangedEvent += changed;
            d.ItemRemovedEvent += removed;
            foreach (var kvp in d)
                added(kvp.Key, kvp.Value);
            return new ActionHook(() =>
            {
                d.ItemAddedEvent -= added;
                d.ItemChangedEvent -= changed;
                d.ItemRemovedEvent -= removed;
            });
        }

        public static IHook BindAll<T>(this IReadonlyNotifyList<T> l, Action<T> added, Action<T> removed)
        {
            Action<IReadonlyNotifyList<T>, T, int> onAdded = (_, item, __) => added(item);
            Action<IReadonlyNotifyList<T>, T, int> onRemoved = (_, item, __) => removed(item);
            l.ItemAddedEvent += onAdded;
            l.ItemRemovedEvent += onRemoved;
            foreach (var item in l)
                added(item);
            return new ActionHook(() =>
            {
                l.ItemAddedEvent -= onAdded;
                l.ItemRemovedEvent -= onRemoved;
            });
        }
    }

    // Live union of several dictionaries; on duplicate keys the latest write wins, and a removal falls back to another source's entry.
    public class NotifyDictionaryCombiner<TKey, TValue> : IDisposable
    {
        private readonly NotifyDictionary<TKey, TValue> result = new NotifyDictionary<TKey, TValue>();
        private readonly List<IHook> hooks = new List<IHook>();
        private readonly IReadonlyNotifyDictionary<TKey, TValue>[] sources;

        public IReadonlyNotifyDictionary<TKey, TValue> Result => result;

        public NotifyDictionaryCombiner(IEnumerable<IReadonlyNotifyDictionary<TKey, TValue>> sources)
        {
            this.sources = sources.ToArray();
            foreach (var src in this.sources)
                hooks.Add(src.BindAll((k, v) => result[k] = v, (k, v) => OnRemoved(src, k)));
        }

        private void OnRemoved(IReadonlyNotifyDictionary<TKey, TValue> from, TKey key)
        {
            foreach (var src in sources)
            {
                if (src == from)
                    continue;
                foreach (var kvp in src)
                {
                    if (EqualityComparer<TKey>.Default.Equals(kvp.Key, key))
                    {
                        result[key] = kvp.Value;
                        return;
                    }
                }
            }
            result.Remove(key);
        }

        public void Dispose()
        {
            hooks.ForEach(h => h.Dispose());
            hooks.Clear();
        }
    }

    // Result holds the source entries passing the filter; an entry is re-checked whenever a hook from hookFactory fires.
    public class NotifyDictionaryFiltererDynamic<TKey, TValue> : IDisposable
    {
        private readonly NotifyDictionary<TKey, TValue> result = new NotifyDictionary<TKey, TValue>();
        private readonly Dictionary<TKey, (TValue value, List<IHook> hooks)> tracked = new Dictionary<TKey, (TValue, List<IHook>)>();
        private readonly Func<TKey, TValue, bool> filter;
        private readonly Func<TKey, TValue, Action, IEnumerable<IHook>> hookFactory;
        private IHook sourceHook;

        public IReadonlyNotifyDictionary<TKey, TValue> Result => result;

        public NotifyDictionaryFiltererDynamic(IReadonlyNotifyDictionary<TKey, TValue> source,
            Func<TKey, TValue, bool> filter,
            Func<TKey, TValue, Action, IEnumerable<IHook>> hookFactory)
        {
            this.filter = filter;
            this.hookFactory = hookFactory;
            sourceHook = source.BindAll(OnAdded, (k, v) => Untrack(k, true));
        }

        private void OnAdded(TKey key, TValue value)
        {
            Untrack(key, false);
            var hooks = hookFactory(key, value, () => Reevaluate(key))?.ToList() ?? new List<IHook>();
            tracked[key] = (value, hooks);
            Reevaluate(key);
        }

        private void Untrack(TKey key, bool removeResult)
        {
            if (tracked.Remove(key, out var entry))
                entry.hooks.ForEach(h => h?.Dispose());
            if (removeResult)
                result.Remove(key);
        }

        private void Reevaluate(TKey key)
        {
            if (!tracked.TryGetValue(key, out var entry))
                return;
            if (filter(key, entry.value))
                result[key] = entry.value;
            else
                result.Remove(key);
        }

        public void Dispose()
        {
            sourceHook?.Dispose();
            sourceHook = null;
            foreach (var key in tracked.Keys.ToList())
                Untrack(key, false);
        }
    }

    // Result is the mapped values of the source, kept sorted by the comparison (stable: equal items keep arrival order).
    public class NotifyDictionaryListMapper<TKey, TValue, TOut> : IDisposable
    {
        private readonly NotifyList<TOut> result = new NotifyList<TOut>();
        private readonly Dictionary<TKey, TOut> mapped = new Dictionary<TKey, TOut>();
        private readonly Func<TKey, TValue, TOut> mapper;
        private readonly Comparison<TOut> sortComparison;
        private IHook sourceHook;

        public IReadonlyNotifyList<TOut> Result => result;

        public NotifyDictionaryListMapper(IReadonlyNotifyDictionary<TKey, TValue> source,
            Func<TKey, TValue, TOut> mapper, Comparison<TOut> sortComparison)
        {
            this.mapper = mapper;
            this.sortComparison = sortComparison;
            sourceHook = source.BindAll(OnAdded, (k, v) => OnRemoved(k));
        }

        private void OnAdded(TKey key, TValue value)
        {
            var item = mapper(key, value);
            mapped[key] = item;
            int index = result.Count;
            while (index > 0 && sortComparison(result[index - 1], item) > 0)
                index--;
            result.Insert(index, item);
        }

        private void OnRemoved(TKey key)
        {
            if (mapped.Remove(key, out var item))
                result.Remove(item);
        }

        public void Dispose()
        {
            sourceHook?.Dispose();
            sourceHook = null;
        }
    }
}
