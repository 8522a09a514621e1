namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A dictionary with string keys that ignores their case.
    /// </summary>
    public class DictionaryNoCase<T> : Dictionary<String, T>
    {
        public DictionaryNoCase()
            : base(StringExtensions.StringComparerNoCase)
        {
        }

        /// <summary>
        /// Puts the entries in key order, so that enumeration (and serialisation) follows it.
        /// </summary>
        public void Sort()
        {
            var items = this.OrderBy(p => p.Key, StringExtensions.StringComparerNoCase).ToList();
            this.Clear();
            foreach (var item in items)
            {
                this.Add(item.Key, item.Value);
            }
        }
    }
}
