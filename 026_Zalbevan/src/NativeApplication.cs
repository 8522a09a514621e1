using System;

namespace Zalbevan
{
    /// <summary>
    /// A running application as the task switcher and the volume mixer show it: its process, its
    /// name and the icon of its executable (PNG bytes, or null).
    /// </summary>
    public class NativeApplication
    {
        public Int32 ProcessId { get; }

        public String DisplayName { get; }

        public Byte[] Icon { get; }

        public NativeApplication(Int32 processId, String displayName, Byte[] icon)
        {
            this.ProcessId = processId;
            this.DisplayName = displayName;
            this.Icon = icon;
        }
    }
}
