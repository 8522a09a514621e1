/*
 * Turns USB arrival and removal notices into callbacks. StartListening creates a message-only
 * window and registers it for USB device interface notifications. The window procedure passes
 * WM_DEVICECHANGE arrival and removal-complete messages to OnWmDeviceChange. That method keeps
 * only device interface broadcasts whose path a DeviceHelpers check accepts, parses the hex VID
 * and PID from the path and invokes DeviceConnected or DeviceDisconnected. StopListening undoes
 * the registration and destroys the window.
 */
namespace Zalbevan
{
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    public class NativeUsbEvents : MessageOnlyWindow, INativeUsbEvents
    {
        private const string GUID_DEVINTERFACE_USB_DEVICE = "A5DCBF10-6530-11D2-901F-00C04FB951ED";
        private const string GUID_DEVINTERFACE_USB_HOST_CONTROLLER = "3ABF6F2D-71C4-462A-8A92-1E6861E6AF27";
        public const UInt32 DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        public const UInt32 DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;
        public const UInt32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;
        public const UInt32 DBT_DEVTYP_OEM = 0x00000000;
        public const UInt32 DBT_DEVTYP_VOLUME = 0x00000002;
        public const UInt32 DBT_DEVTYP_PORT = 0x00000003;
        public const UInt32 DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        public const UInt32 DBT_DEVTYP_HANDLE = 0x00000006;
        public const UInt32 WM_DEVICECHANGE = 0x00000219;
        public const UInt32 DBT_DEVICEARRIVAL = 0x8000;
        public const UInt32 DBT_DEVICEREMOVECOMPLETE = 0x8004;
        /// <summary>
        /// Zero means not registered; StartListening sets it on success, and StopListening clears
        /// it.
        /// </summary>
        private IntPtr notificationHandle = IntPtr.Zero;

        /// <summary>
        /// Broadcast header followed by the interface class GUID and a fixed 261-character name
        /// that holds the device path.
        /// </summary>
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public UInt32 dbch_size;
            public UInt32 dbch_devicetype;
            public UInt32 dbch_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 261)]
            public string dbcc_name;
        }

        /// <summary>
        /// Common header of every broadcast; it is read first so the longer struct is read only
        /// when the type fits.
        /// </summary>
        public struct DEV_BROADCAST_HDR
        {
            public UInt32 dbch_size;
            public UInt32 dbch_devicetype;
            public UInt32 dbch_reserved;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, UInt32 flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterDeviceNotification(IntPtr handle);

        /// <summary>
        /// Called with the device path, vendor id and product id.
        /// </summary>
        public NativeUsbEventsProcessEventHandler DeviceConnected { get; set; }

        public NativeUsbEventsProcessEventHandler DeviceDisconnected { get; set; }

        public void StartListening()
        {
            // A random nine-digit suffix in the range 100000000–999999999 gives each instance its
            // own window name.
            if (!this.CreateWindow($"ZalbevanDeviceManagementNotificationsMessageOnlyWindow_{new Random().Next(100000000, 999999999)}"))
            {
                Tracer.Error("Cannot create window");
                return;
            }

            var dbi = new DEV_BROADCAST_DEVICEINTERFACE()
            {
                dbch_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbch_reserved = 0,
                dbcc_classguid = new Guid(GUID_DEVINTERFACE_USB_DEVICE),
                dbcc_name = "",
            };
            // The size must be filled in before the struct is copied out, so the native side sees
            // the full length.
            dbi.dbch_size = (UInt32)Marshal.SizeOf(dbi);
            // Unmanaged copy of the filter, which is passed to the registration call.
            var devIntPtr = Marshal.AllocHGlobal((Int32)dbi.dbch_size);
            Marshal.StructureToPtr(dbi, devIntPtr, true);
            // A flag value of 0 means the recipient is a window handle, so this needs the
            // WindowHandle made by CreateWindow. On failure the handle stays zero and the window
            // remains.
            notificationHandle = RegisterDeviceNotification(this.WindowHandle, devIntPtr, DEVICE_NOTIFY_WINDOW_HANDLE);
            if (IntPtr.Zero == notificationHandle)
            {
                Tracer.Trace($"RegisterDeviceNotification failed with error {Marshal.GetLastWin32Error()}");
            }
        }

        public void StopListening()
        {
            // The guard lets StopListening run after a failed or missing start, or twice.
            if (notificationHandle != IntPtr.Zero)
            {
                if (!UnregisterDeviceNotification(notificationHandle))
                {
                    Tracer.Trace($"UnregisterDeviceNotification failed with error {Marshal.GetLastWin32Error()}");
                }
                notificationHandle = IntPtr.Zero;
            }

            this.DestroyWindow();
        }

        protected override IntPtr OnWindowProc(IntPtr hWnd, UInt32 msg, UIntPtr wParam, IntPtr lParam)
        {
            if (WM_DEVICECHANGE == msg)
            {
                // The wParam holds the event code; other codes are ignored, and every message
                // still goes to the base procedure.
                switch (wParam.ToUInt32())
                {
                case DBT_DEVICEARRIVAL:
                    OnWmDeviceChange(lParam, true);
                    break;

                case DBT_DEVICEREMOVECOMPLETE:
                    OnWmDeviceChange(lParam, false);
                    break;
                }
            }
            return base.OnWindowProc(hWnd, msg, wParam, lParam);
        }

        private void OnWmDeviceChange(IntPtr lParam, Boolean deviceArrived)
        {
            // Check the type is device interface
            var hdr = (DEV_BROADCAST_HDR)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_HDR));
            if (DBT_DEVTYP_DEVICEINTERFACE != hdr.dbch_devicetype)
            {
                return;
            }

            var dev_broadcast_deviceinterface = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
            var devicePath = dev_broadcast_deviceinterface.dbcc_name;
            Int32 GetVidOrPid(Char vp)
            {
                // Doubled braces escape interpolation, so 'V' gives the pattern
                // "VID_([0-9A-F]{4,4})". In a path containing "VID_03EB&PID_2061" the result is
                // 0x03EB = 1003 for V and 0x2061 = 8289 for P.
                string pattern = $"{vp}ID_([0-9A-F]{{4,4}})";
                Match match = Regex.Match(devicePath.ToUpper(), pattern); // Match VID_03EB&PID_2061&REV_3400
                // Without a match, one of these two checks makes the result 0.
                if (match.Groups.Count != 2)
                {
                    return 0;
                }
                if (!Int32.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var num))
                {
                    return 0;
                }
                return num;
            }

            // Zalbevan?
            if (!DeviceHelpers.IsZalbevanDevice(devicePath) && !DeviceHelpers.IsAtmelDevice(devicePath))
            {
                return;
            }

            var vendorId = GetVidOrPid('V');
            var productId = GetVidOrPid('P');
            Tracer.Trace($"Zalbevan device {(deviceArrived ? "" : "dis")}connected: VID {vendorId:X4} PID {productId:X4} Path '{devicePath}'");
            if (deviceArrived)
            {
                // With no handler set, nothing is raised.
                DeviceConnected?.Invoke(devicePath, vendorId, productId);
            }
            else
            {
                DeviceDisconnected?.Invoke(devicePath, vendorId, productId);
            }
        }
    }
}
