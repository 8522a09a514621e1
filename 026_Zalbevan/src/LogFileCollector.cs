/*
 * Gathers diagnostics into a zip on the desktop. A text summary of the OS, hardware, connected
 * devices and installed software goes into the tracer's log directory, along with an optional
 * screenshot and an optional msinfo32 report, and the whole directory is then zipped.
 * CreateZipFile drives the sequence. The summary is written first so it lands in the archive, and
 * it is deleted once the zip exists; the screenshot and the report stay in the log directory.
 * GetSystemInfo builds the summary as one string and isolates each lookup that can fail, so a
 * failure only replaces its own lines.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security;
using System.Windows.Forms;
using System.Management;
using System.Runtime.Versioning;
using System.Globalization;

namespace Zalbevan
{
    public class LogFileCollector
    {
        /// <summary>
        /// Read once per collector. Every file written here goes into this directory, and the zip
        /// is built from it.
        /// </summary>
        private string _logsDirectory = Tracer.GetLogFileDirectory();

        public string CreateZipFile(bool includeSystemInformation, bool includeScreenshot)
        {
            var systemInfoFile = SaveSystemInfo();

            if (includeScreenshot)
            {
                SaveScreenshot();
            }

            if (includeSystemInformation)
            {
                RunMsInfo32();
            }
            else
            {
                Tracer.Trace("User rejected msinfo32 call");
            }

            // The name is stamped in local time to the second, so two calls within the same second
            // target the same path, and an existing file there makes CreateFromDirectory throw.
            var zipPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "Zalbevan-Logs-" + DateTime.Now.ToString("yyyyMMddTHHmmss") + ".zip");

            // Passing true for the base directory puts the entries under the log folder's own name
            // inside the archive.
            ZipFile.CreateFromDirectory(_logsDirectory, zipPath, CompressionLevel.Fastest, true);

            // Only the summary is removed. If zipping throws, this line is not reached and the
            // summary stays in the log directory.
            File.Delete(systemInfoFile);
            return zipPath;
        }

        public string SaveSystemInfo()
        {
            var path = Path.Combine(_logsDirectory, "SystemInformation.txt");
            // Overwrites any earlier summary, since the file name is fixed.
            File.WriteAllText(path, GetSystemInfo());
            return path;
        }

        private string GetSystemInfo()
        {
            string content = "";

            // Both local functions capture content, so every line lands in one growing string in
            // call order, each ended by the platform's newline.
            void AddLine(string line)
            {
                content = content + line + Environment.NewLine;
            }

            // A lookup that fails, or that only Windows offers, gives its line as not available,
            // and the lines after it are still written.
            void AddLinesOrNotAvailable(string name, Action addLines)
            {
                // Lines the action added before it threw are kept, so a half-written section is
                // followed by its not-available line.
                try
                {
                    addLines();
                }
                catch (Exception e)
                {
                    AddLine(name + ": not available: " + e.Message);
                }
            }

            // Operating system
            AddLine("--- Operating system");

            AddLinesOrNotAvailable("Windows version", () =>
            {
                // A null result is turned into an exception, so the helper prints the section as
                // not available with this message.
                var windowsVersion = SystemInformation.GetWindowsVersion() ?? throw new InvalidOperationException("GetVersionEx failed");
                AddLine("Windows version: " + windowsVersion.Version);
                AddLine("Service pack: " + windowsVersion.ServicePackVersion + " '" + windowsVersion.ServicePackString + "'");
                AddLine($"Platform ID: {windowsVersion.PlatformId}");
                // Printed as four hex digits, e.g. 256 prints 0x0100.
                AddLine($"Suite mask: 0x{windowsVersion.SuiteMask:X4}");
                AddLine($"Product type: {windowsVersion.ProductType}");
            });
            AddLine(Environment.Is64BitOperatingSystem ? "64 bit" : "32 bit");
            AddLine(System.Windows.Forms.SystemInformation.DebugOS ? "Debug" : "Not debug");
            AddLine($"CLR:  {Environment.Version}");

            AddLine($"Installed Language: {CultureInfo.InstalledUICulture}");
            AddLine($"Current UI Language: {CultureInfo.CurrentUICulture}");
            AddLine($"Current Language: {CultureInfo.CurrentCulture}");

            AddLine("");

            // Hardware
            AddLine("--- Hardware");

            // Read from the environment. An unset variable leaves nothing after the label.
            AddLine("Processor architecture:  " + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
            AddLine("Processor identifier:  " + Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
            AddLine("Processor level:  " + Environment.GetEnvironmentVariable("PROCESSOR_LEVEL"));
            AddLine("Processor revision:  " + Environment.GetEnvironmentVariable("PROCESSOR_REVISION"));
            AddLine("Number of processors:  " + Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS"));
            AddLinesOrNotAvailable("Memory", () =>
            {
                // A parameterless Win32Exception takes the last error code, so the not-available
                // line shows the system's message for that code.
                var memoryStatus = SystemInformation.GetMemoryStatus() ?? throw new Win32Exception();
                AddLine($"Memory load:  {memoryStatus.MemoryLoad}%");
                // N0 groups digits by the current culture and prints no decimals.
                AddLine($"Total physical memory:  {memoryStatus.TotalPhysicalMemory:N0}");
                AddLine($"Available physical memory:  {memoryStatus.AvailablePhysicalMemory:N0}");
            });
            AddLine($"Monitor count:  {System.Windows.Forms.SystemInformation.MonitorCount}");
            // One try wraps the whole loop, so a drive that throws (such as one not ready, whose
            // format cannot be read) ends the listing there, after the lines already written.
            try
            {
                var drives = DriveInfo.GetDrives();
                AddLine($"Drives count: {drives.Length}");
                foreach (var drive in drives)
                {
                    // Byte counts divided by 1048576 give whole MB, e.g. 5368709120 bytes prints
                    // 5,120 MB. Available space is what this user may use; free space is the
                    // drive's total.
                    AddLine($"{drive.Name} ({drive.DriveType}/{drive.DriveFormat}): {drive.AvailableFreeSpace / 1048576:N0} MB avail, {drive.TotalFreeSpace / 1048576:N0} MB free, {drive.TotalSize / 1048576:N0} MB total");
                }
            }
            catch (Exception e)
            {
                AddLine("Cannot get drive info: " + e.Message);
            }

            AddLine("");


            // The presence of this one library decides the Installed line, and its path is reused
            // below to read the version.
            var evteFenPath = Path.Combine(Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"), "Zalbevan", "Ralvivio", "EvteFen.dll");
            bool isInstalled = File.Exists(evteFenPath);

            AddLine("--- Zalbevan console");


            // The platform's MIDI lookup, as the native layer takes it.
            Midi.IZalbevanMidiDevices midiDevices = Helpers.IsWindows() ? new Midi.ZalbevanMidiDevices() : new Midi.AlsaMidiDevices();

            // Each probe is wrapped on its own, so one failing device query leaves the others
            // printed.
            AddLinesOrNotAvailable("Zalbevan1", () => AddLine($"Zalbevan1: {ManagementDeviceHelpers.IsZalbevan1DevicePresent()}"));
            AddLinesOrNotAvailable("Atmel", () => AddLine($"Atmel: {ManagementDeviceHelpers.IsAtmelDevicePresent()}"));
            AddLinesOrNotAvailable("MIDI 10", () => AddLine($"MIDI 10: {midiDevices.IsLoupdeck10DevicePresent()}"));
            AddLinesOrNotAvailable("MIDI 15", () => AddLine($"MIDI 15: {midiDevices.IsLoupdeck15DevicePresent()}"));
            AddLine("");


            // Zalbevan service
            AddLine("--- Zalbevan software");
            AddLine($"Installed: {isInstalled}");
            if (isInstalled)
            {
                try
                {
                    var fileVersionInfo = FileVersionInfo.GetVersionInfo(evteFenPath);
                    AddLine("Version: " + fileVersionInfo.ProductVersion);
                }
                catch (Exception e)
                {
                    AddLine("Cannot get service version: " + e.Message);
                }
            }

            AddLine("");

            return content;
        }

        /// <summary>
        /// Named to the second like the zip. Nothing in this class deletes it, so it stays in the
        /// log directory after zipping.
        /// </summary>
        public string SaveScreenshot()
        {
            var path = Path.Combine(_logsDirectory, "Screenshot-" + DateTime.Now.ToString("yyyyMMddTHHmmss") + ".png");

            ScreenCapture.CaptureAllScreens(path, true);

            return path;
        }

        private void RunMsInfo32()
        {
            try
            {
                var path = Path.Combine(_logsDirectory, "MsInfo32.txt");

                using (Process process = new Process())
                {
                    // The report path is quoted so a log directory containing spaces stays one
                    // argument.
                    process.StartInfo.FileName = "msinfo32.exe";
                    process.StartInfo.Arguments = "/report \"" + path + "\"";
                    process.Start();
                    // Blocks the caller until the report is finished. Any failure, including in
                    // these waits, is only traced, and the zip is then built without the report.
                    process.WaitForInputIdle();
                    process.WaitForExit();
                }
            }
            catch (Exception e)
            {
                Tracer.Trace("Cannot run msinfo32", e);
            }
        }
    }
}
