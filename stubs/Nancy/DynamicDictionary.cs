// Stands in for Nancy (not served as a package): route captures and query values read as dynamic members.
namespace Nancy
{
    using System;
    using System.Collections.Generic;
    using System.Dynamic;

    /// <summary>
    /// Named values, read as <c>dict.name</c> or <c>dict["name"]</c> (names without regard to case); a missing
    /// name gives a value whose <c>Value</c> is null.
    /// </summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DynamicDictionaryValue this[string name]
        {
            get
            {
                return new DynamicDictionaryValue(this.values.TryGetValue(name, out var value) ? value : null);
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }

        internal void Add(string name, string value)
        {
            this.values[name] = value;
        }
    }

    /// <summary>
    /// One value of a <see cref="DynamicDictionary"/>.
    /// </summary>
    public class DynamicDictionaryValue
    {
        internal DynamicDictionaryValue(object value)
        {
            this.Value = value;
        }

        /// <summary>
        /// The value (a string for captures and query values), or null when the name is missing.
        /// </summary>
        public object Value { get; }

        public override string ToString()
        {
            return this.Value?.ToString();
        }
    }
}
