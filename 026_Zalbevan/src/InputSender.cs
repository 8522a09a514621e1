namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Collects keyboard and mouse input and sends it to Windows in one SendInput call, so the
    /// collected presses reach the foreground window in order and unbroken.
    /// </summary>
    public class InputSender
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT
        {
            public UInt32 type;
            public INPUTUNION u;
        }

        [StructLayout(LayoutKind.Explicit)]
        private struct INPUTUNION
        {
            [FieldOffset(0)]
            public MOUSEINPUT mi;
            [FieldOffset(0)]
            public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT
        {
            public Int32 dx;
            public Int32 dy;
            public UInt32 mouseData;
            public UInt32 dwFlags;
            public UInt32 time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT
        {
            public UInt16 wVk;
            public UInt16 wScan;
            public UInt32 dwFlags;
            public UInt32 time;
            public IntPtr dwExtraInfo;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern UInt32 SendInput(UInt32 nInputs, INPUT[] pInputs, Int32 cbSize);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetKeyboardLayout(UInt32 idThread);

        private const UInt32 INPUT_MOUSE = 0;
        private const UInt32 INPUT_KEYBOARD = 1;
        private const UInt32 KEYEVENTF_EXTENDEDKEY = 0x0001;
        private const UInt32 KEYEVENTF_KEYUP = 0x0002;
        private const UInt32 MOUSEEVENTF_MOVE = 0x0001;
        private const UInt32 MOUSEEVENTF_LEFTDOWN = 0x0002;
        private const UInt32 MOUSEEVENTF_LEFTUP = 0x0004;

        private const UInt16 VK_SHIFT = 0x10;
        private const UInt16 VK_CONTROL = 0x11;
        private const UInt16 VK_MENU = 0x12;
        private const UInt16 VK_CAPITAL = 0x14;
        private const UInt16 VK_LWIN = 0x5B;
        private const UInt16 VK_RMENU = 0xA5;

        private readonly List<INPUT> _inputs = new List<INPUT>();

        /// <summary>
        /// The keyboard layout of the foreground window's thread, as VkKeyScanEx takes it.
        /// </summary>
        public UInt32 GetKeyboardLayoutId()
        {
            var threadId = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
            return (UInt32)GetKeyboardLayout(threadId).ToInt64();
        }

        /// <summary>
        /// Adds one modifier key (a single flag) going down or up.
        /// </summary>
        public void AddKey(ModifierKey modifierKey, Boolean isKeyUp)
        {
            switch (modifierKey)
            {
                case ModifierKey.Shift:
                    this.AddKey(VK_SHIFT, isKeyUp, false);
                    break;
                case ModifierKey.Control:
                    this.AddKey(VK_CONTROL, isKeyUp, false);
                    break;
                case ModifierKey.Alt:
                    this.AddKey(VK_MENU, isKeyUp, false);
                    break;
                case ModifierKey.Meta:
                    this.AddKey(VK_LWIN, isKeyUp, true);
                    break;
                case ModifierKey.RightAlt:
                    this.AddKey(VK_RMENU, isKeyUp, true);
                    break;
                case ModifierKey.CapsLock:
                    this.AddKey(VK_CAPITAL, isKeyUp, false);
                    break;
            }
        }

        public void AddKey(VirtualKeyCode virtualKeyCode, Boolean isKeyUp, Boolean isExtendedKey) => this.AddKey((UInt16)virtualKeyCode, isKeyUp, isExtendedKey);

        /// <summary>
        /// Adds the key going down and up. With Caps Lock, Caps Lock is pressed before and again after
        /// it, so its state is the same afterwards.
        /// </summary>
        public void AddKeyPress(VirtualKeyCode virtualKeyCode, Boolean isCapsLockPressed)
        {
            if (isCapsLockPressed)
            {
                this.AddKeyPress(VK_CAPITAL);
            }

            this.AddKeyPress((UInt16)virtualKeyCode);

            if (isCapsLockPressed)
            {
                this.AddKeyPress(VK_CAPITAL);
            }
        }

        public void AddMouseButtonDown() => this.AddMouse(MOUSEEVENTF_LEFTDOWN, 0, 0);

        public void AddMouseButtonUp() => this.AddMouse(MOUSEEVENTF_LEFTUP, 0, 0);

        /// <summary>
        /// Moves the mouse by dx and dy from where it is.
        /// </summary>
        public void AddMouseMove(Int32 dx, Int32 dy) => this.AddMouse(MOUSEEVENTF_MOVE, dx, dy);

        /// <summary>
        /// Sends all collected input and starts a new collection.
        /// </summary>
        public void Send()
        {
            if (this._inputs.Count == 0)
            {
                return;
            }

            var inputs = this._inputs.ToArray();
            this._inputs.Clear();

            UInt32 sent;
            try
            {
                sent = SendInput((UInt32)inputs.Length, inputs, Marshal.SizeOf(typeof(INPUT)));
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException || ex is DllNotFoundException)
            {
                // No user32 here (Linux): the keys were traced as they were added.
                Tracer.Trace($"SendInput is missing: sent 0 of {inputs.Length} inputs");
                return;
            }

            if (sent != inputs.Length)
            {
                Tracer.Warning($"SendInput sent {sent} of {inputs.Length} inputs: error {Marshal.GetLastWin32Error()}");
            }
        }

        private void AddKeyPress(UInt16 virtualKey)
        {
            var isExtendedKey = IsExtendedKey(virtualKey);
            this.AddKey(virtualKey, false, isExtendedKey);
            this.AddKey(virtualKey, true, isExtendedKey);
        }

        private void AddKey(UInt16 virtualKey, Boolean isKeyUp, Boolean isExtendedKey)
        {
            var input = new INPUT { type = INPUT_KEYBOARD };
            input.u.ki.wVk = virtualKey;
            input.u.ki.dwFlags = (isKeyUp ? KEYEVENTF_KEYUP : 0) | (isExtendedKey ? KEYEVENTF_EXTENDEDKEY : 0);
            this._inputs.Add(input);
        }

        private void AddMouse(UInt32 flags, Int32 dx, Int32 dy)
        {
            var input = new INPUT { type = INPUT_MOUSE };
            input.u.mi.dx = dx;
            input.u.mi.dy = dy;
            input.u.mi.dwFlags = flags;
            this._inputs.Add(input);
        }

        /// <summary>
        /// The keys that Windows takes as extended: the navigation block, the Windows and menu keys,
        /// number-pad divide, Num Lock, the right Control and Alt, and the media keys.
        /// </summary>
        private static Boolean IsExtendedKey(UInt16 virtualKey) =>
            (virtualKey >= 0x21 && virtualKey <= 0x28)
            || virtualKey == 0x2D || virtualKey == 0x2E
            || (virtualKey >= 0x5B && virtualKey <= 0x5D)
            || virtualKey == 0x6F || virtualKey == 0x90
            || virtualKey == 0xA3 || virtualKey == 0xA5
            || (virtualKey >= 0xAD && virtualKey <= 0xB7);
    }
}
