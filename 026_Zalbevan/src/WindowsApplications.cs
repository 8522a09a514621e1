using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Zalbevan
{
    /// <summary>
    /// The applications that run on the user's desktop: on Windows the processes that have a main
    /// window. Elsewhere the runtime knows no windows, so the processes on this process's X display
    /// (DISPLAY in their environment) stand for them.
    /// </summary>
    public static class WindowsApplications
    {
        public static IEnumerable<NativeApplication> GetRunningApplications()
        {
            var applications = new List<NativeApplication>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (HasWindow(process))
                    {
                        applications.Add(CreateNativeApplication(process));
                    }
                }
                catch (Exception)
                {
                    // The process has exited meanwhile, or cannot be read: it is left out.
                }
            }

            return applications;
        }

        /// <summary>
        /// The application of that process, or null when there is no such process.
        /// </summary>
        public static NativeApplication GetNativeApplication(Int32 processId)
        {
            try
            {
                return CreateNativeApplication(Process.GetProcessById(processId));
            }
            catch (Exception ex)
            {
                Tracer.Warning($"No application of process {processId}", ex);
                return null;
            }
        }

        private static Boolean HasWindow(Process process)
        {
            if (Helpers.IsWindows())
            {
                return process.MainWindowHandle != IntPtr.Zero;
            }

            // Kernel threads have no command line, and no environment to read.
            var display = Environment.GetEnvironmentVariable("DISPLAY");
            var directory = $"/proc/{process.Id}/";
            return !String.IsNullOrEmpty(display) && File.ReadAllText(directory + "cmdline").Length > 0
                && File.ReadAllText(directory + "environ").Split('\0').Contains("DISPLAY=" + display);
        }

        /// <summary>
        /// Named by the file description of its executable, else by its main window's title, else by
        /// the process name.
        /// </summary>
        private static NativeApplication CreateNativeApplication(Process process)
        {
            var fileName = GetFileName(process);
            var description = fileName == null ? null : FileVersionInfo.GetVersionInfo(fileName).FileDescription;
            var title = new Win32Process(process).GetMainWindowTitle();
            var displayName = !String.IsNullOrEmpty(description) ? description : !String.IsNullOrEmpty(title) ? title : process.ProcessName;
            return new NativeApplication(process.Id, displayName, GetIcon(fileName));
        }

        private static String GetFileName(Process process)
        {
            try
            {
                return process.MainModule?.FileName;
            }
            catch (Exception)
            {
                // A process of another user or of the system.
                return null;
            }
        }

        private static Byte[] GetIcon(String fileName)
        {
            try
            {
                using (var icon = Icon.ExtractAssociatedIcon(fileName))
                {
                    return icon == null ? null : ResourceFile.ToPng(icon);
                }
            }
            catch (Exception)
            {
                // No file, or no icon in it.
                return null;
            }
        }
    }
}
