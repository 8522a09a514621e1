namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Newtonsoft.Json.Linq;
    using Xunit;
    using Zalbevan.PluginInstaller;

    /// <summary>
    /// The install helper (010/011) run through its Application as IxnoMex.exe runs it, with the test
    /// plug-in's package packed by the developer tool.
    /// </summary>
    public abstract class IxnoMexTestsBase : IDisposable
    {
        protected const String Metadata = "{\"Type\":\"Plugin\",\"Name\":\"InstallTest\",\"DisplayName\":\"Install test\",\"Version\":\"1.0\",\"PluginFileName\":\"InstallTestPlugin.dll\"}";

        protected readonly TemporaryDirectory TestDirectory = new TemporaryDirectory();

        protected static readonly String PluginDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath("InstallTest");

        public virtual void Dispose()
        {
            IoHelpers.DeleteDirectory(PluginDirectoryPath);
            IoHelpers.DeleteDirectory(PluginPackageInstaller.GetPluginDirectoryPath("Other"));
            IoHelpers.DeleteFile(DataPath("InstallTest.Install"));
            IoHelpers.DeleteFile(DataPath("InstallTest.Uninstall"));
            IoHelpers.DeleteFile(DataPath(Path.Combine("SystemCore", "PluginInstallationResult.json")));
            this.TestDirectory.Dispose();
        }

        protected static Int32 Run(params String[] args) => new IxnoMex.Application(NativeApiLoader.Load(null)).Execute(args);

        protected static String DataPath(String name) => Path.Combine(Helpers.GetZalbevanDataDirectory(), name);

        /// <summary>
        /// The package of the test plug-in, with the metadata given (none for null).
        /// </summary>
        protected String MakePackage(String metadataJson)
        {
            var packageDirectoryPath = this.TestDirectory.MakeFilePath("package");
            if (metadataJson != null)
            {
                IoHelpers.WriteTextFile(Path.Combine(packageDirectoryPath, "metadata", "LibraryPackage.json"), metadataJson);
            }

            IoHelpers.EnsureDirectoryExists(Path.Combine(packageDirectoryPath, "bin"));
            File.Copy(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "InstallTestPlugin", "InstallTestPlugin.dll"), Path.Combine(packageDirectoryPath, "bin", "InstallTestPlugin.dll"));
            var packagePath = this.TestDirectory.MakeFilePath("InstallTest.lplug4");
            Assert.Equal(0, new EvleRa.Application(new[] { "p", $"-input={packageDirectoryPath}", $"-output={packagePath}" }).Run());
            return packagePath;
        }

        protected static void AssertResult(String pluginName, String operation, Int32 errorCode)
        {
            var result = JObject.Parse(File.ReadAllText(DataPath(Path.Combine("SystemCore", "PluginInstallationResult.json"))));
            Assert.Equal(pluginName, (String)result["PluginName"]);
            Assert.Equal(operation, (String)result["Operation"]);
            Assert.Equal(errorCode, (Int32)result["ErrorCode"]);
        }
    }

    /// <summary>
    /// The helper's words against the running core's control bus.
    /// </summary>
    public class IxnoMexRelayTests : IxnoMexTestsBase, IClassFixture<ControlBusCore>
    {
        /// <summary>
        /// The core runs for the class; the helper finds its control bus through the port file.
        /// </summary>
        public IxnoMexRelayTests(ControlBusCore core)
        {
        }

        [Fact]
        public void EachRelayIsAnsweredOkByTheControlBus()
        {
            var packagePath = this.MakePackage(Metadata);

            Assert.Equal(0, Run("ping"));
            Assert.Equal(0, Run("url", "zalbevan000zalbevanaccount://q?action=account"));
            Assert.Equal(0, Run("install-package-file", packagePath));
            Assert.True(File.Exists(Path.Combine(PluginDirectoryPath, "bin", "InstallTestPlugin.dll")));
            Assert.Equal(0, Run("uninstall-package-file", "InstallTest.lplug4"));
            Assert.False(Directory.Exists(PluginDirectoryPath));
            Assert.Equal(0, Run("install-plugin-file", packagePath));
            Assert.Equal(0, Run("uninstall-plugin-file", "InstallTestPlugin.lplug4"));
            Assert.False(Directory.Exists(PluginDirectoryPath));

            // An answer other than OK is a failure; an unknown word is an invalid argument.
            Assert.Equal(-1, Run("url", "https://localhost/"));
            Assert.Equal(-22, Run("install"));
            Assert.Equal(-22, Run());
        }

        [Fact]
        public void APackageWithoutMetadataIsReportedAndTheServiceIsNotStopped()
        {
            var packagePath = this.MakePackage(null);
            var lines = new List<String>();
            var listener = new LineTraceListener(lines);
            Trace.Listeners.Add(listener);
            try
            {
                Assert.Equal(-1, Run("install-plugin", packagePath));
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains(lines, l => l.Contains("Plugin installation started, progress on port "));
            Assert.Contains(lines, l => l.Contains("Plugin installation error Unknown: Cannot extract metadata"));
            Assert.DoesNotContain(lines, l => l.Contains("OnMessage installplugin setclosetype"));
            Assert.False(File.Exists(DataPath(Path.Combine("SystemCore", "PluginInstallationResult.json"))));
        }
    }

    /// <summary>
    /// Install and uninstall around the service program, Ralvivio.exe beside the tests, which the
    /// helper stops and starts again.
    /// </summary>
    public class IxnoMexServiceTests : IxnoMexTestsBase
    {
        private Boolean _serviceMayRun;

        /// <summary>
        /// The helper finds the service by its command line among all the machine's processes: it
        /// would take another service there for its own.
        /// </summary>
        private void SkipIfAnotherServiceRuns()
        {
            Skip.If(LoupeTool.IsZalbevanRunning(), "Another Ralvivio.exe runs on this machine");
            this._serviceMayRun = true;
        }

        public override void Dispose()
        {
            if (this._serviceMayRun && LoupeTool.IsZalbevanRunning())
            {
                WaitForService();
                Run("stop");
            }

            base.Dispose();
        }

        private static Boolean WaitForService()
        {
            for (var i = 0; i < 120; i++)
            {
                if (Run("ping") == 0)
                {
                    return true;
                }

                Thread.Sleep(500);
            }

            return false;
        }

        private static String GetPluginList()
        {
            using (var client = new ControlBusClient())
            {
                Assert.True(client.Connect());
                var restPort = Regex.Match(client.SendAndReceive("config refresh"), "REST: (\\d+)").Groups[1].Value;
                return new WebClient().DownloadString($"http://localhost:{restPort}/api/plugins");
            }
        }

        [SkippableFact]
        public void InstallAndUninstallChangeThePluginWhileTheServiceIsStopped()
        {
            this.SkipIfAnotherServiceRuns();
            var packagePath = this.MakePackage(Metadata);
            Assert.Equal(0, Run("start"));
            Assert.True(WaitForService());
            Assert.DoesNotContain("InstallTest", GetPluginList());

            Assert.Equal(0, Run("install-plugin", packagePath));
            Assert.True(File.Exists(Path.Combine(PluginDirectoryPath, "bin", "InstallTestPlugin.dll")));
            Assert.Equal("InstallTest", File.ReadAllText(DataPath("InstallTest.Install")));
            AssertResult("InstallTest", "Install", 0);
            // The service started again loads the plug-in from its folder.
            Assert.True(WaitForService());
            Assert.Contains("InstallTest", GetPluginList());

            Assert.Equal(0, Run("uninstall-plugin", "InstallTest"));
            Assert.Equal("InstallTest", File.ReadAllText(DataPath("InstallTest.Uninstall")));
            Assert.False(Directory.Exists(PluginDirectoryPath));
            AssertResult("InstallTest", "Uninstall", 0);
            Assert.True(WaitForService());
            Assert.DoesNotContain("InstallTest", GetPluginList());
        }

        [SkippableFact]
        public void AnUninstallThatFailsLeavesThePluginAndIsReportedInTheResult()
        {
            this.SkipIfAnotherServiceRuns();
            // The folder of plug-in "Other" holds the package of InstallTest: the names do not match.
            var otherDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath("Other");
            Assert.True(ZipHelpers.ExtractToDirectory(this.MakePackage(Metadata), otherDirectoryPath));

            Assert.Equal(-1, Run("uninstall-plugin", "Other"));

            Assert.True(Directory.Exists(otherDirectoryPath));
            Assert.False(File.Exists(DataPath("InstallTest.Uninstall")));
            AssertResult("Other", "Uninstall", -1);
            Assert.True(WaitForService());
        }
    }
}
