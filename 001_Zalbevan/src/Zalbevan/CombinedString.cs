namespace Zalbevan
{
    using System;

    /// <summary>
    /// Two strings in one, "first;second"; the second is null when there is no separator.
    /// </summary>
    public class CombinedString
    {
        public const Char Separator = ';';

        public String String1 { get; }

        public String String2 { get; }

        public CombinedString(String combined)
        {
            var parts = combined.SplitByFirst(Separator);
            this.String1 = parts[0];
            this.String2 = parts.Length > 1 ? parts[1] : null;
        }

        public static String Combine(String string1, String string2) => string2 == null ? string1 : string1 + Separator + string2;
    }
}
