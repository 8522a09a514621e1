namespace Zalbevan
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A hidden Windows window that only receives messages (its parent is HWND_MESSAGE). Each window
    /// registers its own window class under its own name, so OnWindowProc sees every message from
    /// WM_CREATE on. Messages arrive through the message loop of the thread that created the window.
    /// </summary>
    public class MessageOnlyWindow : IDisposable
    {
        private delegate IntPtr WndProc(IntPtr hWnd, UInt32 msg, UIntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEX
        {
            public UInt32 cbSize;
            public UInt32 style;
            public WndProc lpfnWndProc;
            public Int32 cbClsExtra;
            public Int32 cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            public String lpszMenuName;
            public String lpszClassName;
            public IntPtr hIconSm;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern UInt16 RegisterClassEx(ref WNDCLASSEX lpwcx);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern Boolean UnregisterClass(String lpClassName, IntPtr hInstance);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(UInt32 dwExStyle, String lpClassName, String lpWindowName, UInt32 dwStyle, Int32 x, Int32 y, Int32 nWidth, Int32 nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll", EntryPoint = "DestroyWindow", SetLastError = true)]
        private static extern Boolean DestroyNativeWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, UInt32 msg, UIntPtr wParam, IntPtr lParam);

        private static readonly IntPtr HWND_MESSAGE = new IntPtr(-3);

        // Held in a field so the garbage collector keeps the callback that Windows calls.
        private WndProc _wndProc;

        private String _className;

        private IntPtr _hInstance;

        public IntPtr WindowHandle { get; private set; } = IntPtr.Zero;

        /// <summary>
        /// Returns false, after tracing why, when the window cannot be made.
        /// </summary>
        public Boolean CreateWindow(String name)
        {
            try
            {
                this._wndProc = this.OnWindowProc;
                this._className = name;
                this._hInstance = Marshal.GetHINSTANCE(typeof(MessageOnlyWindow).Module);

                var windowClass = new WNDCLASSEX
                {
                    cbSize = (UInt32)Marshal.SizeOf(typeof(WNDCLASSEX)),
                    lpfnWndProc = this._wndProc,
                    hInstance = this._hInstance,
                    lpszClassName = this._className,
                };

                if (RegisterClassEx(ref windowClass) == 0)
                {
                    Tracer.Warning($"RegisterClassEx failed with error {Marshal.GetLastWin32Error()}");
                    return false;
                }

                this.WindowHandle = CreateWindowEx(0, this._className, name, 0, 0, 0, 0, 0, HWND_MESSAGE, IntPtr.Zero, this._hInstance, IntPtr.Zero);
                if (this.WindowHandle == IntPtr.Zero)
                {
                    Tracer.Warning($"CreateWindowEx failed with error {Marshal.GetLastWin32Error()}");
                    UnregisterClass(this._className, this._hInstance);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning($"Cannot create message-only window '{name}'", ex);
                return false;
            }
        }

        /// <summary>
        /// Does nothing when there is no window.
        /// </summary>
        public void DestroyWindow()
        {
            if (this.WindowHandle == IntPtr.Zero)
            {
                return;
            }

            DestroyNativeWindow(this.WindowHandle);
            this.WindowHandle = IntPtr.Zero;
            UnregisterClass(this._className, this._hInstance);
        }

        /// <summary>
        /// Gets each message of the window; an override passes the ones it does not take on to this.
        /// </summary>
        protected virtual IntPtr OnWindowProc(IntPtr hWnd, UInt32 msg, UIntPtr wParam, IntPtr lParam) => DefWindowProc(hWnd, msg, wParam, lParam);

        public void Dispose() => this.DestroyWindow();
    }
}
