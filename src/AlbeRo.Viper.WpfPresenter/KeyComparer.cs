using System;
using System.Collections.Generic;

namespace AlbeRo.Viper.WpfPresenter
{
    /// <summary>
    /// Compares items by a key, e.g. for <c>Except</c>.
    /// </summary>
    /// <typeparam name="T">The item type.</typeparam>
    /// <typeparam name="TKey">The key type.</typeparam>
    public class KeyComparer<T, TKey> : IEqualityComparer<T>
    {
        private readonly Func<T, TKey> keySelector;

        /// <summary>
        /// Creates a comparer over the key the selector returns.
        /// </summary>
        /// <param name="keySelector">Returns the key of an item.</param>
        public KeyComparer(Func<T, TKey> keySelector)
        {
            // Rejected here so Equals and GetHashCode can call the selector without checks.
            if (keySelector == null)
            {
                throw new ArgumentNullException("keySelector");
            }

            this.keySelector = keySelector;
        }

        /// <summary>
        /// Whether two items have equal keys.
        /// </summary>
        public bool Equals(T x, T y)
        {
            // The same reference, including two nulls, counts as equal without calling the
            // selector.
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            // Exactly one null is unequal, so the selector is never handed a null item.
            if (x == null || y == null)
            {
                return false;
            }

            return EqualityComparer<TKey>.Default.Equals(this.keySelector(x), this.keySelector(y));
        }

        /// <summary>
        /// The hash code of an item's key.
        /// </summary>
        public int GetHashCode(T obj)
        {
            // Null items and null keys both hash to 0, which matches Equals treating two null keys
            // as equal.
            if (obj == null)
            {
                return 0;
            }

            TKey key = this.keySelector(obj);
            return key == null ? 0 : EqualityComparer<TKey>.Default.GetHashCode(key);
        }
    }
}
