// ReSharper disable InconsistentNaming

namespace Zalbevan
{
    // Described in "Mouse Input"
    // https://learn.microsoft.com/de-de/windows/win32/inputdev/mouse-input-notifications
    // https://learn.microsoft.com/de-de/windows/win32/inputdev/wm-mousewheel
    public enum MouseMessage
    {
        /// <summary>
        /// Posted when the left mouse button is pressed while the cursor is in the client area of a window.
        /// </summary>
        /// <see cref="https://learn.microsoft.com/de-de/windows/win32/inputdev/wm-lbuttondown"/>
        WM_LBUTTONDOWN = 0x0201,
        
        /// <summary>
        ///  Posted when the left mouse button is released while the cursor is in the client area of a window.
        /// </summary>
        /// <see cref="https://learn.microsoft.com/de-de/windows/win32/inputdev/wm-lbuttonup"/>
        WM_LBUTTONUP = 0x0202,

        /// <summary>
        /// Posted to a window when the cursor moves. 
        /// </summary>
        /// <see cref="https://learn.microsoft.com/de-de/windows/win32/inputdev/wm-mousemove"/>
        WM_MOUSEMOVE = 0x0200,

        /// <summary>
        /// Sent to the focus window when the mouse wheel is rotated.
        /// </summary>
        /// <see cref="https://learn.microsoft.com/de-de/windows/win32/inputdev/wm-mousewheel"/>
        WM_MOUSEWHEEL = 0x020A,
        
        /// <summary>
        /// Horizontal counterpart of WM_MOUSEWHEEL, sent when the wheel is tilted or rotated
        /// sideways.
        /// </summary>
        WM_MOUSEHWHEEL = 0x020E,
        
        /// <summary>
        /// Posted when the right mouse button is pressed while the cursor is in the client area of a window.
        /// </summary>
        /// <see cref="https://learn.microsoft.com/de-de/windows/win32/inputdev/wm-rbuttondown"/>
        WM_RBUTTONDOWN = 0x0204,
        
        /// <summary>
        /// Posted when the right mouse button is released while the cursor is in the client area of a window.
        /// </summary>
        /// <see cref="https://learn.microsoft.com/de-de/windows/win32/inputdev/wm-rbuttonup"/>
        WM_RBUTTONUP = 0x0205,
        
        /// <summary>
        /// Middle button pressed and released; values follow the Windows mouse message numbering.
        /// </summary>
        WM_MBUTTONDOWN = 0x0207,
        WM_MBUTTONUP = 0x0208,
        /// <summary>
        /// Extra (X) buttons pressed and released; these codes are shared by both extra buttons.
        /// </summary>
        WM_XBUTTONDOWN = 0x020B,
        WM_XBUTTONUP = 0x020C,
    }
}
