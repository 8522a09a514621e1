namespace Zalbevan
{
    using System;

    /// <summary>
    /// Process, keyboard, media-key and shell calls of the native layer.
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

        /// <summary>
        /// Presses the key that gives the character on the current keyboard layout.
        /// </summary>
        void SendKeyboardShortcut(Char c, ModifierKey modifierKeys = 0x00);

        /// <summary>
        /// Presses or releases one key.
        /// </summary>
        void SendKeyboardEvent(Boolean isPressed, VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys = 0x00);

        void MediaPlayPause();

        void MediaStop();

        void MediaNextTrack();

        void MediaPrevTrack();

        /// <summary>
        /// Runs a command line through the shell and waits for it. Returns its exit code, or -1 when
        /// it cannot be started.
        /// </summary>
        Int32 ShellExecute(String commandLine, out String output, out String error);

        void MouseButtonDown();

        void MouseButtonUp();

        void MouseMove(Int32 dx, Int32 dy);
    }
}
