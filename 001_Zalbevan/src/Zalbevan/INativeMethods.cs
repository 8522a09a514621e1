namespace Zalbevan
{
    using System;

    /// <summary>
    /// Process and keyboard calls of the native layer.
    /// </summary>
    public interface INativeMethods
    {
        /// <summary>
        /// Returns -1 when no process has that name.
        /// </summary>
        Int32 GetProcessId(String processName);

        Boolean IsProcessActive(Int32 processId);

        void ActivateProcess(Int32 processId);

        void SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = 0x00);
    }
}
