namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Xunit;

    /// <summary>
    /// The plug-in crash markers in the log folder's PluginCrashes: one for each plug-in that the
    /// plug-in manager has loaded, the one that the stack of an unhandled exception blames, and what
    /// the next load does with a plug-in whose marker was left.
    /// </summary>
    public class PluginCrashTests : IDisposable
    {
        private static readonly String CrashTestFilePath = Path.Combine(Path.GetDirectoryName(typeof(PluginCrashTests).Assembly.Location), "CrashTestPlugin", "CrashTestPlugin.dll");

        private static readonly String CrashDirectory = Path.Combine(Tracer.GetLogFileDirectory(), "PluginCrashes");

        private static readonly String Marker = Path.Combine(CrashDirectory, "CrashTestPlugin.dll");

        private readonly String _pluginDirectory = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Plugins");

        private readonly PluginManager _pluginManager = new PluginManager(new TestNativeApi());

        public PluginCrashTests()
        {
            // The crash test plug-in is installed where the manager loads plug-ins from, beside those of the tests' folder.
            Directory.CreateDirectory(this._pluginDirectory);
            File.Copy(CrashTestFilePath, Path.Combine(this._pluginDirectory, "CrashTestPlugin.dll"), true);
        }

        public void Dispose()
        {
            this._pluginManager.UnloadPlugins();
            IoHelpers.DeleteFile(Path.Combine(this._pluginDirectory, "CrashTestPlugin.dll"));
            IoHelpers.DeleteDirectory(Path.Combine(this._pluginDirectory, "CrashTest"));
            IoHelpers.DeleteDirectory(CrashDirectory);
        }

        private String[] PluginNames => this._pluginManager.Plugins.Select(p => p.Name).ToArray();

        [Fact]
        public void EachLoadedPluginHasAMarkerWithItsVersionUntilItIsUnloaded()
        {
            this._pluginManager.LoadPlugins();

            Assert.Contains("CrashTest", this.PluginNames);
            Assert.Equal("1.0.0.0", File.ReadAllText(Marker));
            Assert.True(File.Exists(Path.Combine(CrashDirectory, "AuroraPlugin.dll")));
            // The plug-in whose CanLoad() is false is not loaded and has none.
            Assert.False(File.Exists(Path.Combine(CrashDirectory, "RefusingTestPlugin.dll")));

            this._pluginManager.UnloadPlugins();

            Assert.Empty(Directory.GetFiles(CrashDirectory));
        }

        [Fact]
        public void APluginThatCrashedIsLeftOutUntilTheVersionOnDiskIsAnother()
        {
            IoHelpers.WriteTextFile(Marker, "1.0.0.0");

            this._pluginManager.LoadPlugins();
            Assert.DoesNotContain("CrashTest", this.PluginNames);
            Assert.Contains("Aurora", this.PluginNames);
            this._pluginManager.UnloadPlugins();
            Assert.Equal("1.0.0.0", File.ReadAllText(Marker));

            // It crashed as an older version: the one on disk now gets another chance.
            IoHelpers.WriteTextFile(Marker, "0.9.0.0");

            this._pluginManager.LoadPlugins();
            Assert.Contains("CrashTest", this.PluginNames);
            Assert.Equal("1.0.0.0", File.ReadAllText(Marker));
        }

        [Fact]
        public void ASystemPluginHasNoMarkerAndNeverCountsAsCrashed()
        {
            var filePath = typeof(EvteFen).Assembly.Location;
            var marker = Path.Combine(CrashDirectory, "EvteFen.dll");

            using (new PluginCrashChecker(filePath))
            {
                Assert.False(File.Exists(marker));
            }

            IoHelpers.WriteTextFile(marker, typeof(EvteFen).Assembly.GetName().Version.ToString());
            Assert.False(PluginCrashChecker.DidPluginCrash(filePath));
        }

        [Fact]
        public void TheCrashIsFoundFromThePluginCodeInTheExceptionsStack()
        {
            var plugin = PluginLoader.Load(CrashTestFilePath, new TestNativeApi());
            var fail = plugin.Assembly.GetType("Zalbevan.Tests.Crash").GetMethod("Fail");
            var exception = Assert.Throws<TargetInvocationException>(() => fail.Invoke(null, null)).InnerException;

            PluginCrashChecker.FindPluginCrash(exception);

            Assert.Equal("1.0.0.0", File.ReadAllText(Marker));
            var report = Assert.Single(Directory.GetFiles(CrashDirectory, "*_CrashTestPlugin_1.0.0.0.txt"));
            Assert.Contains("CrashTest fails on a thread of its own", File.ReadAllText(report));

            // A stack that holds no plug-in's code blames none.
            IoHelpers.DeleteDirectory(CrashDirectory);
            var parse = typeof(Int32).GetMethod(nameof(Int32.Parse), new[] { typeof(String) });
            var other = Assert.Throws<TargetInvocationException>(() => parse.Invoke(null, new Object[] { "x" })).InnerException;

            PluginCrashChecker.FindPluginCrash(other);

            Assert.False(Directory.Exists(CrashDirectory) && Directory.EnumerateFiles(CrashDirectory).Any());
        }

        [Fact]
        public void UninstallingAPackageDeletesTheMarkerOfItsPlugin()
        {
            var packageDirectory = Path.Combine(this._pluginDirectory, "CrashTest");
            IoHelpers.WriteTextFile(Path.Combine(packageDirectory, "metadata", "LibraryPackage.json"),
                "{\"Type\":\"Plugin\",\"Name\":\"CrashTest\",\"DisplayName\":\"Crash test\",\"Version\":\"1.0\",\"PluginFileName\":\"CrashTestPlugin.dll\"}");
            IoHelpers.EnsureDirectoryExists(Path.Combine(packageDirectory, "bin"));
            File.Copy(CrashTestFilePath, Path.Combine(packageDirectory, "bin", "CrashTestPlugin.dll"));
            IoHelpers.WriteTextFile(Marker, "1.0.0.0");
            this._pluginManager.LoadPlugins();
            Assert.DoesNotContain("CrashTest", this.PluginNames);

            Assert.True(this._pluginManager.LibraryPackageManager.UninstallFile("CrashTest"));

            Assert.False(Directory.Exists(packageDirectory));
            Assert.False(File.Exists(Marker));
        }
    }
}
