namespace Zalbevan
{
    using System;
    using System.Text;

    /// <summary>
    /// Array helpers.
    /// </summary>
    public static class ArrayExtensions
    {
        /// <summary>
        /// The bytes as upper-case hex pairs, joined by the separator (none by default).
        /// </summary>
        public static String ToHexString(this Byte[] bytes, String separator = "")
        {
            var builder = new StringBuilder();
            for (var i = 0; i < bytes.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(separator);
                }

                builder.Append(bytes[i].ToString("X2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// The index of the first item that matches, or -1.
        /// </summary>
        public static Int32 IndexOf<T>(this T[] array, Func<T, Boolean> predicate)
            => Array.FindIndex(array, item => predicate(item));
    }
}
