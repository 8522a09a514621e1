namespace Zalbevan
{
    using System;
    using System.Collections.Concurrent;

    /// <summary>
    /// A concurrent dictionary with string keys that ignores their case.
    /// </summary>
    public class ConcurrentDictionaryNoCase<T> : ConcurrentDictionary<String, T>
    {
        public ConcurrentDictionaryNoCase()
            : base(StringExtensions.StringComparerNoCase)
        {
        }
    }
}
