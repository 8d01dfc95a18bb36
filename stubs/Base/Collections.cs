// Stand-in for the product's collection helpers (Velletra.Base.Collections): hash set, pair, best-pick and lookup helpers.
using System;
using System.Collections.Generic;

namespace Velletra.Base.Collections
{
    public class Set<T> : HashSet<T>
    {
        public Set() { }
        public Set(IEnumerable<T> items) : base(items) { }

        // True when the item was not yet in the set.
        public bool Insert(T item) => Add(item);
    }

    public class Pair<TFirst, TSecond>
    {
        public TFirst First;
        public TSecond Second;

        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }
    }

    public static class EnumerableExtensions
    {
        // The item with the highest score among those scoring at least minimum (first one on ties), else null.
        public static T FindBestWithMinimum<T>(this IEnumerable<T> items, float minimum, Func<T, float> score) where T : class
        {
            T best = null;
            float bestScore = float.NegativeInfinity;
            foreach (var item in items)
            {
                float s = score(item);
                if (s >= minimum && (best == null || s > bestScore))
                {
                    best = item;
                    bestScore = s;
                }
            }
            return best;
        }

        // The value for key, or default when the key (or the dictionary) is missing.
        public static TValue LookupC<TKey, TValue>(this IDictionary<TKey, TValue> d, TKey key)
            => d != null && key != null && d.TryGetValue(key, out var v) ? v : default;
    }
}
