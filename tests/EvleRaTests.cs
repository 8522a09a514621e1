namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;
    using Zalbevan.EvleRa;
    using Zalbevan.PluginInstaller;

    /// <summary>
    /// The plug-in developer tool (019) run through its Application as EvleRa.exe runs it: generate,
    /// pack, install, uninstall (whose u2 runs in a second EvleRa.exe) and their error codes.
    /// </summary>
    public class EvleRaTests : IDisposable
    {
        private readonly TemporaryDirectory _directory = new TemporaryDirectory();

        public void Dispose()
        {
            IoHelpers.DeleteDirectory(PluginPackageInstaller.GetPluginDirectoryPath("InstallTest"));
            IoHelpers.DeleteFile(TracePath("Install"));
            IoHelpers.DeleteFile(TracePath("Uninstall"));
            this._directory.Dispose();
        }

        private static String TracePath(String method) => Path.Combine(Helpers.GetZalbevanDataDirectory(), "InstallTest." + method);

        /// <summary>
        /// Runs the tool with the arguments in the test's folder; gives its exit code and what it printed.
        /// </summary>
        private (Int32 Code, String Output) Run(params String[] args)
        {
            var currentDirectory = Environment.CurrentDirectory;
            var output = Console.Out;
            var writer = new StringWriter();
            try
            {
                Environment.CurrentDirectory = this._directory.DirectoryPath;
                Console.SetOut(writer);
                return (new Application(args).Run(), writer.ToString());
            }
            finally
            {
                Console.SetOut(output);
                Environment.CurrentDirectory = currentDirectory;
            }
        }

        /// <summary>
        /// Lays out a package folder of the test plug-in with the metadata given, and packs it with the tool.
        /// </summary>
        private String MakePackage(String metadataJson, String name = "InstallTest")
        {
            var packageDirectoryPath = this._directory.MakeFilePath(name);
            if (metadataJson != null)
            {
                IoHelpers.WriteTextFile(Path.Combine(packageDirectoryPath, "metadata", "LibraryPackage.json"), metadataJson);
            }

            var pluginFilePath = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "InstallTestPlugin", "InstallTestPlugin.dll");
            IoHelpers.EnsureDirectoryExists(Path.Combine(packageDirectoryPath, "bin"));
            File.Copy(pluginFilePath, Path.Combine(packageDirectoryPath, "bin", "InstallTestPlugin.dll"));
            var packagePath = this._directory.MakeFilePath(name + ".lplug4");
            Assert.Equal(0, this.Run("p", $"-input={packageDirectoryPath}", $"-output={packagePath}").Code);
            return packagePath;
        }

        private const String Metadata = "{\"Type\":\"Plugin\",\"Name\":\"InstallTest\",\"DisplayName\":\"Install test\",\"Version\":\"1.0\",\"PluginFileName\":\"InstallTestPlugin.dll\"}";

        [Fact]
        public void GenerateWritesTheProjectWithItsVariablesFilledOnce()
        {
            // Option names ignore case; "Plugin" is cut from the name, whose first letter is raised.
            var (code, _) = this.Run("generate", "-NAME=stockMarketTrackerPlugin");

            Assert.Equal(0, code);
            var rootPath = this._directory.MakeFilePath("StockMarketTrackerPlugin");
            Assert.True(File.Exists(Path.Combine(rootPath, ".gitignore")));
            var files = Directory.GetFiles(Path.Combine(rootPath, "src"), "*", SearchOption.AllDirectories).Select(f => f.Substring(rootPath.Length + 5).Replace('\\', '/')).ToArray();
            Assert.Equal(14, files.Length);
            Assert.Contains("StockMarketTrackerPlugin/Adjustments/CounterAdjustment.cs", files);
            Assert.Contains("StockMarketTrackerPlugin/Resources/Icon256x256.png", files);
            var pluginSource = File.ReadAllText(Path.Combine(rootPath, "src", "StockMarketTrackerPlugin", "StockMarketTrackerPlugin.cs"));
            Assert.Contains("public class StockMarketTrackerPlugin : Plugin", pluginSource);
            Assert.DoesNotContain(files, f => !f.EndsWith(".png") && File.ReadAllText(Path.Combine(rootPath, "src", f)).Contains("%%"));

            var again = this.Run("g", "-name=StockMarketTracker");
            Assert.Equal(2, again.Code);
            Assert.Contains("Directory already exists", again.Output);
        }

        [Fact]
        public void OptionErrorsAndUnknownCommands()
        {
            Assert.Equal(1, this.Run("g", "-name=9x").Code);
            Assert.Contains("Missing option '-name'", this.Run("g").Output);
            Assert.Equal(1, this.Run("p", "-input=x").Code);
            Assert.Equal(1, this.Run("i").Code);
            Assert.Equal(1, this.Run("u2").Code);
            Assert.Contains("Usage:", this.Run("x").Output);
            Assert.False(Directory.Exists(this._directory.MakeFilePath("9xPlugin")));
        }

        [Fact]
        public void PackStripsForbiddenFilesFromTheTopOnly()
        {
            var inputPath = this._directory.MakeFilePath("input");
            foreach (var file in new[] { "metadata/LibraryPackage.json", "bin/FooPlugin.dll", "bin/FooPlugin.pdb", "x.pdb", "Doc.XML", "Newtonsoft.Json.dll", "readme.txt" })
            {
                IoHelpers.WriteTextFile(Path.Combine(inputPath, file), file);
            }

            var packagePath = this._directory.MakeFilePath(Path.Combine("out", "Foo.lplug4"));
            Assert.Equal(0, this.Run("p", $"-input={inputPath}", $"-output={packagePath}").Code);
            // Packing again replaces the archive.
            Assert.Equal(0, this.Run("pack", $"-input={inputPath}", $"-output={packagePath}").Code);

            var unpackedPath = this._directory.MakeFilePath("unpacked");
            Assert.True(ZipHelpers.ExtractToDirectory(packagePath, unpackedPath));
            var files = Directory.GetFiles(unpackedPath, "*", SearchOption.AllDirectories).Select(f => f.Substring(unpackedPath.Length + 1)).OrderBy(f => f).ToArray();
            Assert.Equal(new[] { "bin/FooPlugin.dll", "bin/FooPlugin.pdb", "metadata/LibraryPackage.json", "readme.txt" }, files);

            Assert.True(File.Exists(Path.Combine(inputPath, "x.pdb")));

            // A failure is the command's code, not "Succeeded".
            var (code, output) = this.Run("p", $"-input={this._directory.MakeFilePath("missing")}", $"-output={packagePath}");
            Assert.Equal(-1, code);
            Assert.Contains("Failed", output);
        }

        [Fact]
        public void InstallCallsInstallAndUninstallRunsUninstallInASecondProcess()
        {
            var packagePath = this.MakePackage(Metadata);
            var pluginDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath("InstallTest");

            Assert.Equal(0, this.Run("i", $"-path={packagePath}").Code);
            Assert.True(File.Exists(Path.Combine(pluginDirectoryPath, "bin", "InstallTestPlugin.dll")));
            Assert.True(File.Exists(Path.Combine(pluginDirectoryPath, "metadata", "LibraryPackage.json")));
            Assert.Equal("InstallTest", File.ReadAllText(TracePath("Install")));

            var again = this.Run("install", $"-path={packagePath}");
            Assert.Equal(2, again.Code);
            Assert.Contains("already installed", again.Output);

            var (code, output) = this.Run("u", "-name=InstallTestPlugin.lplug4");
            Assert.Equal(0, code);
            Assert.Equal("InstallTest", File.ReadAllText(TracePath("Uninstall")));
            Assert.False(Directory.Exists(pluginDirectoryPath));
            Assert.Contains("successfully uninstalled", output);

            var absent = this.Run("uninstall", "-name=InstallTest");
            Assert.Equal(0, absent.Code);
            Assert.Contains("does not exist", absent.Output);
        }

        [Theory]
        [InlineData(null, "metadata is missing or invalid")]
        [InlineData("{\"Type\":\"Plugin\",\"Name\":\"9x\",\"DisplayName\":\"x\",\"Version\":\"1.0\",\"PluginFileName\":\"InstallTestPlugin.dll\"}", "Invalid plugin name")]
        [InlineData("{\"Type\":\"Plugin\",\"Name\":\"InstallTest\",\"DisplayName\":\"x\",\"Version\":\"one\",\"PluginFileName\":\"InstallTestPlugin.dll\"}", "Invalid plugin version")]
        [InlineData("{\"Type\":\"Plugin\",\"Name\":\"InstallTest\",\"DisplayName\":\"x\",\"Version\":\"1.0\",\"PluginFileName\":\"OtherPlugin.dll\"}", "Missing plugin file")]
        public void InstallRefusesABadPackageWithoutInstallingIt(String metadataJson, String error)
        {
            var packagePath = this.MakePackage(metadataJson);

            var (code, output) = this.Run("i", $"-path={packagePath}");

            Assert.Equal(2, code);
            Assert.Contains(error, output);
            Assert.DoesNotContain("Cannot install plugin", output);
            Assert.False(Directory.Exists(PluginPackageInstaller.GetPluginDirectoryPath("InstallTest")));
            Assert.False(File.Exists(TracePath("Install")));
        }

        [Fact]
        public void InstallerCallsFailWhenThePackageHoldsNoPlugin()
        {
            // The package's plug-in file is a library without a plug-in class.
            var packageDirectoryPath = this._directory.MakeFilePath("NoPlugin");
            IoHelpers.WriteTextFile(Path.Combine(packageDirectoryPath, "metadata", "LibraryPackage.json"), Metadata.Replace("InstallTestPlugin.dll", "EvleRa.exe"));
            IoHelpers.EnsureDirectoryExists(Path.Combine(packageDirectoryPath, "bin"));
            File.Copy(typeof(Application).Assembly.Location, Path.Combine(packageDirectoryPath, "bin", "EvleRa.exe"));

            var installer = new PluginPackageInstaller(new TestNativeApi());
            Assert.True(installer.ExtractMetadataFromDirectory(packageDirectoryPath));
            Assert.False(installer.CallInstallMethod());
            Assert.False(installer.CallUninstallMethod());

            var (code, output) = this.Run("u2", $"-path={packageDirectoryPath}");
            Assert.Equal(2, code);
            Assert.Contains("Plugin 'Uninstall' method failed", output);
            Assert.Equal(2, this.Run("u2", $"-path={this._directory.DirectoryPath}").Code);
        }
    }
}
