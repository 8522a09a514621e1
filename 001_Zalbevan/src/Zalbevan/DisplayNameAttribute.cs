namespace Zalbevan
{
    using System;

    /// <summary>
    /// A display name for anything, enum fields too (the BCL one cannot be put on fields).
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class DisplayNameAttribute : Attribute
    {
        public String DisplayName { get; }

        public DisplayNameAttribute(String displayName)
        {
            this.DisplayName = displayName;
        }
    }
}
