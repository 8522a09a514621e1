using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Zalbevan
{
    /// <summary>
    /// Strings and icons kept in Windows resource files, named as the shell names them: an indirect
    /// string "@%SystemRoot%\System32\AudioSrv.Dll,-203", an icon "C:\App\app.exe,0".
    /// </summary>
    public static class ResourceFile
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 SHLoadIndirectString(String pszSource, StringBuilder pszOutBuf, Int32 cchOutBuf, IntPtr ppvReserved);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 ExtractIconEx(String lpszFile, Int32 nIconIndex, IntPtr[] phiconLarge, IntPtr[] phiconSmall, UInt32 nIcons);

        /// <summary>
        /// The text of an indirect string ("@file,-id"); false for any other text or when it cannot
        /// be loaded.
        /// </summary>
        public static Boolean TryExtractString(String resource, out String value)
        {
            value = null;
            if (resource == null || !resource.StartsWith("@"))
            {
                return false;
            }

            try
            {
                var buffer = new StringBuilder(1024);
                if (SHLoadIndirectString(resource, buffer, buffer.Capacity, IntPtr.Zero) != 0)
                {
                    return false;
                }

                value = buffer.ToString();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning($"Cannot load string '{resource}'", ex);
                return false;
            }
        }

        /// <summary>
        /// The large or small icon that the path names (file and index, a leading '@' and environment
        /// variables allowed), or null when there is none.
        /// </summary>
        public static ResourceIcon ExtractIcon(String iconPath, Boolean large)
        {
            var path = Environment.ExpandEnvironmentVariables(iconPath.TrimStart('@'));
            var comma = path.LastIndexOf(',');
            var index = comma > 0 && Int32.TryParse(path.Substring(comma + 1), out var number) ? number : 0;
            var fileName = comma > 0 ? path.Substring(0, comma) : path;

            var icons = new IntPtr[1];
            var count = large ? ExtractIconEx(fileName, index, icons, null, 1) : ExtractIconEx(fileName, index, null, icons, 1);
            return count > 0 && icons[0] != IntPtr.Zero ? new ResourceIcon(icons[0]) : null;
        }

        /// <summary>
        /// The icon as PNG bytes.
        /// </summary>
        internal static Byte[] ToPng(Icon icon)
        {
            using (var bitmap = icon.ToBitmap())
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }

    /// <summary>
    /// An icon extracted from a resource file; Dispose frees it.
    /// </summary>
    public sealed class ResourceIcon : IDisposable
    {
        [DllImport("user32.dll")]
        private static extern Boolean DestroyIcon(IntPtr hIcon);

        private IntPtr _handle;

        internal ResourceIcon(IntPtr handle)
        {
            _handle = handle;
        }

        /// <summary>
        /// The icon as PNG bytes.
        /// </summary>
        public Byte[] ToArray()
        {
            using (var icon = Icon.FromHandle(_handle))
            {
                return ResourceFile.ToPng(icon);
            }
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                DestroyIcon(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }
}
