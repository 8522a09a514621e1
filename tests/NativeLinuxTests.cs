namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// The native layer off Windows: keys are traced instead of sent, and process start and stop
    /// come from polling the process list.
    /// </summary>
    public class NativeLinuxTests
    {
        // Longer than the 15 characters of the kernel's process name, and with spaces; the test run's
        // id keeps it apart from other runs on the machine.
        private static readonly String ApplicationName = "Zalbevan Test Application " + Process.GetCurrentProcess().Id;

        public class NativeLinuxTestPlugin : Plugin
        {
        }

        public class NativeLinuxTestApplication : ClientApplication
        {
            protected override String GetProcessName() => ApplicationName;
        }

        /// <summary>
        /// Keeps the key lines that Tracer writes.
        /// </summary>
        private sealed class KeyTraceListener : TraceListener
        {
            public readonly List<String> Lines = new List<String>();

            public override void Write(String message)
            {
            }

            public override void WriteLine(String message)
            {
                var text = message.Substring(message.IndexOf(" TRACE ", StringComparison.Ordinal) + 7);
                if (text.StartsWith("Key ") || text.StartsWith("SendInput"))
                {
                    this.Lines.Add(text);
                }
            }
        }

        [Fact]
        public void EveryFormOfSendingKeysTracesEachKeyWithItsModifiers()
        {
            var listener = new KeyTraceListener();
            Trace.Listeners.Add(listener);
            try
            {
                var nativeMethods = new NativeMethods();
                nativeMethods.SendKeyboardShortcut(VirtualKeyCode.Z, ModifierKey.Control | ModifierKey.Shift);
                nativeMethods.SendKeyboardShortcut('Z', ModifierKey.Control | ModifierKey.Shift);
                nativeMethods.AddKeyboardShortcut(VirtualKeyCode.Num1, ModifierKey.Alt);
                nativeMethods.AddKeyboardShortcut(VirtualKeyCode.LeftArrow);
                nativeMethods.SendKeyboardShortcuts();
                nativeMethods.SendKeyboardEvent(true, VirtualKeyCode.Menu, ModifierKey.Meta);
                nativeMethods.MediaPlayPause();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Equal(new[]
            {
                "Key Control+Shift+VK_Z", "SendInput is missing: sent 0 of 6 inputs",
                "Key Control+Shift+VK_Z", "SendInput is missing: sent 0 of 6 inputs",
                "Key Alt+VK_1", "Key Left", "SendInput is missing: sent 0 of 6 inputs",
                "Key Meta+Menu down", "SendInput is missing: sent 0 of 1 inputs",
                "Key 0xB3", "SendInput is missing: sent 0 of 2 inputs",
            }, listener.Lines);
        }

        [Fact]
        public void ApplicationStartAndStopReachTheClientApplicationUnderTheNameGetProcessIdFinds()
        {
            using (var directory = new TemporaryDirectory())
            using (var nativeApi = new NativeApi(null))
            {
                // A copy of sleep runs under the application's name, as a copy of the Mono runtime
                // runs a stand-in.
                var sleepPath = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator).Select(folder => Path.Combine(folder, "sleep")).First(File.Exists);
                var programPath = directory.MakeFilePath(ApplicationName);
                File.Copy(sleepPath, programPath);

                var application = new NativeLinuxTestApplication();
                var events = new BlockingCollection<String>();
                application.ApplicationStarted += (s, e) => events.Add($"started, running {e.ApplicationRunning}");
                application.ApplicationStopped += (s, e) => events.Add($"stopped, running {e.ApplicationRunning}");
                new NativeLinuxTestPlugin().Initialize(application, nativeApi);
                nativeApi.Start();

                // The process, not a child of this one, is first seen as the shell that forks it, and
                // takes the application's name when it runs it.
                Process.Start(new ProcessStartInfo("sh", $"-c \"(sleep 2; exec '{programPath}' 30) > /dev/null &\"") { UseShellExecute = false }).WaitForExit();
                Assert.True(events.TryTake(out var started, 5000));
                Assert.Equal("started, running True", started);

                Process.GetProcessById(nativeApi.GetNativeMethods().GetProcessId(ApplicationName)).Kill();
                Assert.True(events.TryTake(out var stopped, 5000));
                Assert.Equal("stopped, running False", stopped);
            }
        }
    }
}
