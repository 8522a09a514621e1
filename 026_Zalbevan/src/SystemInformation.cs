/*
 * Wraps two kernel32 queries through P/Invoke. GetMemoryStatus calls GlobalMemoryStatusEx, and
 * GetWindowsVersion calls GetVersionEx. Each copies selected fields into an immutable result
 * class, MemoryStatus or WindowsVersion, and returns null when the native call reports failure.
 * Each native struct carries its own size in its first field, set before the call.
 */
namespace Zalbevan
{
    using System;
    using System.Runtime.InteropServices;

    public class MemoryStatus
    {
        public UInt32 MemoryLoad { get; }

        public UInt64 TotalPhysicalMemory { get; }

        public UInt64 AvailablePhysicalMemory { get; }

        /// <summary>
        /// Internal, so outside the assembly a MemoryStatus comes only from GetMemoryStatus.
        /// </summary>
        internal MemoryStatus(UInt32 memoryLoad, UInt64 totalPhysicalMemory, UInt64 availablePhysicalMemory)
        {
            this.MemoryLoad = memoryLoad;
            this.TotalPhysicalMemory = totalPhysicalMemory;
            this.AvailablePhysicalMemory = availablePhysicalMemory;
        }
    }

    /// <summary>
    /// Plain holder for the values GetWindowsVersion reads from OSVERSIONINFOEX, with the service
    /// pack words already combined into a Version.
    /// </summary>
    public class WindowsVersion
    {
        public Version Version { get; }

        public UInt32 PlatformId { get; }

        public Version ServicePackVersion { get; }

        public String ServicePackString { get; }

        public UInt16 SuiteMask { get; }

        public Byte ProductType { get; }

        public WindowsVersion(Version version, UInt32 platformId, Version servicePackVersion, String servicePackString, UInt16 suiteMask, Byte productType)
        {
            this.Version = version;
            this.PlatformId = platformId;
            this.ServicePackVersion = servicePackVersion;
            this.ServicePackString = servicePackString;
            this.SuiteMask = suiteMask;
            this.ProductType = productType;
        }
    }

    public static class SystemInformation
    {
        [StructLayout(LayoutKind.Sequential)]
        private class MEMORYSTATUSEX
        {
            public UInt32 dwLength;
            public UInt32 dwMemoryLoad;
            public UInt64 ullTotalPhys;
            public UInt64 ullAvailPhys;
            public UInt64 ullTotalPageFile;
            public UInt64 ullAvailPageFile;
            public UInt64 ullTotalVirtual;
            public UInt64 ullAvailVirtual;
            public UInt64 ullAvailExtendedVirtual;
            /// <summary>
            /// The API needs dwLength to hold the struct size; the constructor sets it, so every
            /// new instance is ready to pass.
            /// </summary>
            public MEMORYSTATUSEX() =>
                this.dwLength = (UInt32)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
        }

        /// <summary>
        /// A struct, so it is passed by ref; its size field is set by the caller before
        /// GetVersionEx.
        /// </summary>
        private struct OSVERSIONINFOEX
        {
            public UInt32 dwOSVersionInfoSize;
            public UInt32 dwMajorVersion;
            public UInt32 dwMinorVersion;
            public UInt32 dwBuildNumber;
            public UInt32 dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String szCSDVersion;
            public UInt16 wServicePackMajor;
            public UInt16 wServicePackMinor;
            public UInt16 wSuiteMask;
            public Byte wProductType;
            public Byte wReserved;
        }

        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatusEx", SetLastError = true)]
        private static extern Boolean GlobalMemoryStatusEx(MEMORYSTATUSEX lpBuffer);

        [DllImport("kernel32.dll", EntryPoint = "GetVersionEx")]
        private static extern Boolean GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        [DllImport("Kernel32.dll", EntryPoint = "GetProductInfo")]
        private static extern Boolean GetProductInfo(UInt32 osMajorVersion, UInt32 osMinorVersion, UInt32 spMajorVersion, UInt32 spMinorVersion, out UInt32 edition);

        public static MemoryStatus GetMemoryStatus()
        {
            var ms = new MEMORYSTATUSEX();
            if (GlobalMemoryStatusEx(ms))
            {
                // Only load, total physical and available physical memory are kept; the page file
                // and virtual fields are dropped.
                return new MemoryStatus(ms.dwMemoryLoad, ms.ullTotalPhys, ms.ullAvailPhys);
            }
            return null;
        }

        public static WindowsVersion GetWindowsVersion()
        {
            var osVersionInfo = new OSVERSIONINFOEX();
            // GetVersionEx reads this size to learn which struct layout it was given.
            osVersionInfo.dwOSVersionInfoSize = (UInt32)Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            if (!GetVersionEx(ref osVersionInfo))
            {
                return null;
            }

            // The build number goes into the third part and the revision is always 0.
            var version = new Version((Int32)osVersionInfo.dwMajorVersion, (Int32)osVersionInfo.dwMinorVersion, (Int32)osVersionInfo.dwBuildNumber, 0);
            // Service pack major and minor words become a two-part Version, for example 3.0 for
            // major 3 and minor 0.
            var servicePackVersion = new Version((Int32)osVersionInfo.wServicePackMajor, (Int32)osVersionInfo.wServicePackMinor);
            return new WindowsVersion(version, osVersionInfo.dwPlatformId, servicePackVersion, osVersionInfo.szCSDVersion, osVersionInfo.wSuiteMask, osVersionInfo.wProductType);
        }
    }
}
