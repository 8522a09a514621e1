namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>
    /// String helpers: comparisons that ignore case, splitting and parsing with the invariant culture.
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// The comparer that the NoCase methods and collections use.
        /// </summary>
        public static StringComparer StringComparerNoCase => StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// True when both strings are equal ignoring case; two nulls are equal.
        /// </summary>
        public static Boolean EqualsNoCase(this String @string, String value)
            => String.Equals(@string, value, StringComparison.OrdinalIgnoreCase);

        public static Boolean StartsWithNoCase(this String @string, String value)
            => @string.StartsWith(value, StringComparison.OrdinalIgnoreCase);

        public static Boolean EndsWithNoCase(this String @string, String value)
            => @string.EndsWith(value, StringComparison.OrdinalIgnoreCase);

        public static Boolean ContainsNoCase(this String @string, String value)
            => @string.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// True when one of the strings equals the value ignoring case.
        /// </summary>
        public static Boolean ContainsNoCase(this IEnumerable<String> strings, String value)
            => strings.Any(s => s.EqualsNoCase(value));

        /// <summary>
        /// Replaces every occurrence of oldValue, ignoring case.
        /// </summary>
        public static String ReplaceNoCase(this String @string, String oldValue, String newValue)
            => Regex.Replace(@string, Regex.Escape(oldValue), m => newValue, RegexOptions.IgnoreCase);

        /// <summary>
        /// Removes the suffix once from the end, if the string ends with it ignoring case.
        /// </summary>
        public static String TrimEndNoCase(this String @string, String suffix)
            => @string.EndsWithNoCase(suffix) ? @string.Substring(0, @string.Length - suffix.Length) : @string;

        /// <summary>
        /// Splits on the separators. Empty items are kept, so positions are stable.
        /// </summary>
        public static String[] SplitCsv(this String @string, params Char[] separators)
            => @string.Split(separators);

        /// <summary>
        /// String.Split(Char, StringSplitOptions), which .NET Framework lacks.
        /// </summary>
        public static String[] Split(this String @string, Char separator, StringSplitOptions options)
            => @string.Split(new[] { separator }, options);

        /// <summary>
        /// Splits on the first separator only: gives one item, or two.
        /// </summary>
        public static String[] SplitByFirst(this String @string, Char separator)
            => @string.Split(new[] { separator }, 2);

        /// <summary>
        /// Puts a space before each capital that follows a lower-case letter or a digit: "PF19SetInToOut" gives "PF19 Set In To Out".
        /// </summary>
        public static String SplitWords(this String @string)
            => Regex.Replace(@string, "(?<=[a-z0-9])(?=[A-Z])", " ");

        public static String FirstCharToUpper(this String @string)
            => String.IsNullOrEmpty(@string) ? @string : Char.ToUpperInvariant(@string[0]) + @string.Substring(1);

        public static String FirstCharToLower(this String @string)
            => String.IsNullOrEmpty(@string) ? @string : Char.ToLowerInvariant(@string[0]) + @string.Substring(1);

        public static Boolean TryParseInt(this String @string, out Int32 value)
            => Int32.TryParse(@string, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Accepts "true"/"false" in any case, and "1"/"0".
        /// </summary>
        public static Boolean TryParseBool(this String @string, out Boolean value)
        {
            if (Boolean.TryParse(@string, out value))
            {
                return true;
            }

            if (@string == "1" || @string == "0")
            {
                value = @string == "1";
                return true;
            }

            return false;
        }

        public static Boolean TryParseSingle(this String @string, out Single value)
            => Single.TryParse(@string, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        public static Boolean TryParseDouble(this String @string, out Double value)
            => Double.TryParse(@string, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>
        /// Parses with the invariant culture; throws on bad text.
        /// </summary>
        public static Double ParseDouble(String @string)
            => Double.Parse(@string, NumberStyles.Float, CultureInfo.InvariantCulture);

        public static Boolean IsNullOrEmpty(this String @string)
            => String.IsNullOrEmpty(@string);

        /// <summary>
        /// The start of a long string for logs: at most maxLength characters, then "..." when cut.
        /// </summary>
        public static String GetExtract(this String @string, Int32 maxLength = 128)
            => @string.Length <= maxLength ? @string : @string.Substring(0, maxLength) + "...";
    }
}
