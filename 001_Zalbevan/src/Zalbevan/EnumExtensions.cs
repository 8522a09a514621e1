namespace Zalbevan
{
    using System;

    /// <summary>
    /// Enum helpers: all values, and attributes put on enum fields.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// All values of the enum, in declaration order.
        /// </summary>
        public static T[] GetEnumValues<T>() where T : struct, Enum
            => (T[])Enum.GetValues(typeof(T));

        /// <summary>
        /// The text of the value's DisplayNameAttribute, or the value's name when it has none.
        /// </summary>
        public static String GetDisplayName(this Enum value)
            => value.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? value.ToString();

        /// <summary>
        /// The attribute of type T on the value's enum field; null when there is none (or the value is no single field).
        /// </summary>
        public static T GetCustomAttribute<T>(this Enum value) where T : Attribute
        {
            var field = value.GetType().GetField(value.ToString());
            return field == null ? null : (T)Attribute.GetCustomAttribute(field, typeof(T));
        }
    }
}
