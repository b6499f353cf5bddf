using System.Collections.Generic;

namespace AlbeRo.Viper.Data.Helpers
{
    /// <summary>
    /// Collection helpers.
    /// </summary>
    public static class CollectionHelpers
    {
        /// <summary>
        /// Adds the item unless the collection already contains it.
        /// </summary>
        public static void AddOnce<T>(this ICollection<T> collection, T item)
        {
            // Contains uses the collection's own equality; on a list this is a linear search, so
            // repeated calls on large lists are slow.
            if (!collection.Contains(item))
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Adds every item (a null sequence adds nothing).
        /// </summary>
        public static void AddMultiple<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                // Unlike AddOnce, this adds duplicates.
                collection.Add(item);
            }
        }
    }
}
