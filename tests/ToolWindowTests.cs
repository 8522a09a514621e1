extern alias LoupeTool;

namespace Zalbevan.Tests
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.IO.Compression;
    using System.IO.Pipes;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Forms;
    using Xunit;
    using Zalbevan.Stubs;

    using CrashForm = LoupeTool::Zalbevan.CrashForm;
    using ToolForm = LoupeTool::Zalbevan.MainForm;

    /// <summary>
    /// The tool's windows: the diagnostics window's log jobs and marker files, and the crash
    /// window's OK, with the zip that the log collector writes to the desktop.
    /// </summary>
    public class ToolWindowTests
    {
        // Each check box of the diagnostics window and the marker it reads.
        private static readonly (String CheckBox, String Marker)[] Markers =
        {
            ("checkBoxEnableTracing", "tracing"),
            ("checkBoxEnableLogging", "logging"),
            ("checkBoxEnableVerbose", "verbose"),
            ("checkBoxEnableWsMessages", "wslogs"),
            ("checkBoxEnableDeviceMessages", "devicemessages"),
            ("checkBoxEnableTelemetryMessages", "telemetrymessages"),
            ("checkBoxSaveDeviceImages", "imagesavedevicerandom"),
        };

        private static T Field<T>(Form form, String name) => (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        private static String MarkerPath(String marker) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalbevan", "CoreConfiguration$" + marker);

        private static String[] LogFiles(String pattern) => Directory.GetFiles(Tracer.GetLogFileDirectory(), pattern);

        /// <summary>
        /// Runs an action with the desktop folder present (as on Windows) and gives back the log
        /// zips it put there, by name and contents; they are then deleted.
        /// </summary>
        private static (String Name, Byte[] Data)[] ZipsOnDesktop(Action action)
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var created = !Directory.Exists(desktop);
            Directory.CreateDirectory(desktop);
            var before = Directory.GetFiles(desktop, "Zalbevan-Logs-*.zip");
            try
            {
                action();
                return Directory.GetFiles(desktop, "Zalbevan-Logs-*.zip").Except(before).Select(zip => (Path.GetFileName(zip), File.ReadAllBytes(zip))).ToArray();
            }
            finally
            {
                foreach (var zip in Directory.GetFiles(desktop, "Zalbevan-Logs-*.zip").Except(before))
                {
                    File.Delete(zip);
                }

                if (created)
                {
                    Directory.Delete(desktop, true);
                }
            }
        }

        private static String ReadEntry(Byte[] zipData, String entryName)
        {
            using (var zip = new ZipArchive(new MemoryStream(zipData)))
            using (var reader = new StreamReader(zip.GetEntry(entryName).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void CollectLogsZipsTheLogFolderWithTheSystemInformationThatCanBeRead()
        {
            var deviceDirectory = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
            using (var device = new DeviceStandIn(deviceDirectory))
            using (var form = new ToolForm())
            {
                device.Start();
                device.Execute("plug");
                ZalbevanSettings.Instance.Set("AlsaCardsDirectory", device.AsoundDirectory, "Native");
                ZalbevanSettings.Instance.Set("AlsaDevicesDirectory", device.DevDirectory, "Native");
                var logFile = Path.Combine(Tracer.GetLogFileDirectory(), "Collected.log");
                File.WriteAllText(logFile, "a log line");
                form.Show();

                var zips = ZipsOnDesktop(() => Field<ToolStripMenuItem>(form, "collectLogsToolStripMenuItem").PerformClick());

                // The Windows-only lookups give their lines as not available, the others their values.
                var zip = Assert.Single(zips);
                Assert.Matches(@"^Zalbevan-Logs-\d{8}T\d{6}\.zip$", zip.Name);
                Assert.Equal("a log line", ReadEntry(zip.Data, "Logs/Collected.log"));
                var lines = ReadEntry(zip.Data, "Logs/SystemInformation.txt").Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                Assert.Contains(lines, line => line.StartsWith("Windows version: not available: "));
                Assert.Contains(lines, line => line.StartsWith("Memory: not available: "));
                Assert.Contains(lines, line => line.StartsWith("Zalbevan1: not available: "));
                Assert.Contains(lines, line => line.StartsWith("Atmel: not available: "));
                Assert.Contains("MIDI 10: True", lines);
                Assert.Contains("MIDI 15: False", lines);
                Assert.Contains($"CLR:  {Environment.Version}", lines);
                Assert.Contains("Installed: False", lines);
                Assert.Empty(LogFiles("SystemInformation.txt"));
                File.Delete(logFile);
            }

            Directory.Delete(deviceDirectory, true);
        }

        [Fact]
        public void CreateScreenshotWritesAPngIntoTheLogFolder()
        {
            var before = LogFiles("Screenshot-*.png");
            using (var form = new ToolForm())
            {
                form.Show();
                Field<ToolStripMenuItem>(form, "createScreenshotToolStripMenuItem").PerformClick();
            }

            var screenshot = Assert.Single(LogFiles("Screenshot-*.png").Except(before));
            using (var image = Image.FromFile(screenshot))
            {
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, image.Size);
            }

            File.Delete(screenshot);
        }

        [Fact]
        public void TheCheckBoxesWriteTheMarkersTheWindowReads()
        {
            foreach (var (_, marker) in Markers)
            {
                File.Delete(MarkerPath(marker));
            }

            try
            {
                using (var form = new ToolForm())
                {
                    form.Show();
                    foreach (var (checkBox, marker) in Markers)
                    {
                        Assert.False(Field<CheckBox>(form, checkBox).Checked, checkBox);
                        Field<CheckBox>(form, checkBox).Checked = true;
                        Assert.True(File.Exists(MarkerPath(marker)), marker);
                    }
                }

                // The reopened window shows them ticked; unticking removes them.
                using (var form = new ToolForm())
                {
                    form.Show();
                    foreach (var (checkBox, marker) in Markers)
                    {
                        Assert.True(Field<CheckBox>(form, checkBox).Checked, checkBox);
                        Field<CheckBox>(form, checkBox).Checked = false;
                        Assert.False(File.Exists(MarkerPath(marker)), marker);
                    }
                }
            }
            finally
            {
                foreach (var (_, marker) in Markers)
                {
                    File.Delete(MarkerPath(marker));
                }
            }
        }

        [Fact]
        public void TheStatsLabelCountsTheLogFolderFilesAndDeleteEmptiesIt()
        {
            var logDirectory = Tracer.GetLogFileDirectory();
            IoHelpers.ClearDirectory(logDirectory);
            File.WriteAllBytes(Path.Combine(logDirectory, "One.log"), new Byte[1024 * 1024]);
            File.WriteAllBytes(Path.Combine(logDirectory, "Two.log"), new Byte[512 * 1024]);
            Directory.CreateDirectory(Path.Combine(logDirectory, "WS"));
            File.WriteAllBytes(Path.Combine(logDirectory, "WS", "Three.log"), new Byte[1024]);

            using (var form = new ToolForm())
            {
                var label = Field<Label>(form, "labelLogDirectoryStats");

                // The user comes back to the window; Xvfb has no window manager to activate it, so
                // its activation is raised as Windows raises it.
                void Activate() => typeof(Form).GetMethod("OnActivated", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new Object[] { EventArgs.Empty });

                // A full folder: only its top-level files count.
                form.Show();
                Activate();
                Assert.Equal($"{1.5:0.00}MB / 2 files", label.Text);

                Field<Button>(form, "buttonDeleteAllLogFiles").PerformClick();
                Activate();
                Assert.Equal($"{0:0.00}MB / 0 files", label.Text);
                Assert.Empty(Directory.GetFileSystemEntries(logDirectory));

                Directory.Delete(logDirectory);
                Activate();
                Assert.Equal("No logs", label.Text);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CrashOkStartsTheServiceAgainAndZipsTheLogsWhenTicked(Boolean agree)
        {
            var servicePath = Path.Combine(Path.GetDirectoryName(typeof(ToolWindowTests).Assembly.Location), "Ralvivio.exe");
            var form = new CrashForm();
            form.Show();
            Field<CheckBox>(form, "checkBoxAgree").Checked = agree;

            var zips = ZipsOnDesktop(() => Field<Button>(form, "buttonRecover").PerformClick());

            Assert.True(form.IsDisposed);
            Assert.Equal(agree ? 1 : 0, zips.Length);
            try
            {
                // The service started from the tool's folder answers on its pipe.
                var port = 0;
                for (var i = 0; i < 200 && port == 0; i++)
                {
                    Thread.Sleep(100);
                    port = AskRestApiPort();
                }

                Assert.NotEqual(0, port);
            }
            finally
            {
                StopService(servicePath);
            }
        }

        private static Int32 AskRestApiPort()
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", "RalvivioServiceNamedPipe", PipeDirection.InOut))
                {
                    pipe.Connect(500);
                    new StreamWriter(pipe) { AutoFlush = true }.WriteLine("restapiport");
                    return Int32.TryParse(new StreamReader(pipe).ReadLine(), out var port) ? port : 0;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Stops the service of this folder through its control bus and waits for it to end.
        /// </summary>
        private static void StopService(String servicePath)
        {
            Boolean IsRunning() => Directory.GetDirectories("/proc").Any(directory =>
            {
                try
                {
                    return File.ReadAllText(Path.Combine(directory, "cmdline")).Split('\0').Contains(servicePath);
                }
                catch (Exception)
                {
                    return false;
                }
            });

            using (var client = new ControlBusClient())
            {
                for (var i = 0; i < 200 && IsRunning(); i++)
                {
                    if (!client.IsConnected() && client.Connect())
                    {
                        client.StopZalbevan();
                    }

                    Thread.Sleep(100);
                }
            }

            Assert.False(IsRunning());
        }
    }
}
