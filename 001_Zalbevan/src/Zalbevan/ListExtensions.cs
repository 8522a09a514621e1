namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// List helpers.
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// Exchanges the items at the two indexes.
        /// </summary>
        public static void Swap<T>(this List<T> list, Int32 index1, Int32 index2)
        {
            var item = list[index1];
            list[index1] = list[index2];
            list[index2] = item;
        }

        /// <summary>
        /// The item as a sequence of one.
        /// </summary>
        public static IEnumerable<T> Yield<T>(this T item)
        {
            yield return item;
        }
    }
}
