namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Threading;
    using global::EvteFen;
    using WebSocketSharp;
    using Xunit;
    using Zalbevan.PluginInstaller;

    /// <summary>
    /// The plug-in manager loads a remote plug-in from a PluginInfo.json that the test makes, and
    /// installs and uninstalls a plug-in package file that the test makes.
    /// </summary>
    public class RemotePluginTests : IDisposable
    {
        private readonly TestNativeApi _nativeApi = new TestNativeApi();
        private readonly PluginManager _pluginManager;
        private readonly TemporaryDirectory _directory = new TemporaryDirectory();

        public RemotePluginTests()
        {
            this._pluginManager = new PluginManager(this._nativeApi);
        }

        public void Dispose()
        {
            this._pluginManager.UnloadPlugins();
            IoHelpers.DeleteDirectory(PluginPackageInstaller.GetPluginDirectoryPath("Aurora"));
            this._directory.Dispose();
        }

        private static void WaitFor(Func<Boolean> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        private String WriteManifest(String json) => IoHelpers.WriteTextFile(this._directory.MakeFilePath("PluginInfo.json"), json) ? this._directory.MakeFilePath("PluginInfo.json") : null;

        [Fact]
        public void RemotePluginJoinsThePluginsAnswersOnItsPathAndLeavesOnUnload()
        {
            // The plug-in's program writes down the address that it is started with.
            var programPath = this._directory.MakeFilePath("remote.sh");
            File.WriteAllText(programPath, "#!/bin/sh\necho \"$1\" > address.txt\n");
            Process.Start("chmod", $"+x \"{programPath}\"").WaitForExit();
            var manifestPath = this.WriteManifest("{\"Name\":\"Remote1\",\"Version\":\"1.2\",\"PluginType\":\"Deck\",\"PluginFilePath\":\"remote.sh\",\"DisplayName\":\"Remote one\"}");

            Assert.True(this._pluginManager.LoadRemotePlugin(manifestPath));
            Assert.True(this._pluginManager.TryGetRemotePlugin(manifestPath, out var remotePlugin));
            Assert.Same(remotePlugin, this._pluginManager.GetPlugin("remote1"));
            Assert.Equal(1, this._pluginManager.RemotePluginsCount);
            Assert.Equal(this._directory.DirectoryPath, remotePlugin.DirectoryPath);
            Assert.Equal("Remote one", remotePlugin.Info.DisplayName);
            Assert.Equal("Remote1", remotePlugin.CurrentMode.Name);

            var addressPath = this._directory.MakeFilePath("address.txt");
            WaitFor(() => IoHelpers.ReadTextFile(addressPath)?.Trim().Length > 0);
            var address = IoHelpers.ReadTextFile(addressPath).Trim();
            Assert.Equal($"ws://localhost:{this._pluginManager.RemotePluginWebSocketServer.Port}/zalbevan/plugins/Remote1", address);

            var received = new BlockingCollection<RemotePluginWebSocketMessage>();
            this._pluginManager.RemotePluginWebSocketServer.MessageReceived += (s, e) => received.Add(e.Message);
            using (var webSocket = new WebSocket(address))
            {
                var events = new BlockingCollection<String>();
                webSocket.OnMessage += (s, e) => events.Add(e.Data);
                webSocket.Connect();
                Assert.Equal(WebSocketState.Open, webSocket.ReadyState);

                webSocket.Send("{\"MessageName\":\"Pressed\",\"ActionName\":\"Light\"}");
                Assert.True(received.TryTake(out var message, 5000));
                Assert.Equal(("Remote1", "Pressed", "Light"), (message.PluginName, message.MessageName, message.ActionName));

                remotePlugin.ApplyAdjustment("Volume", "left", -2);
                Assert.True(events.TryTake(out var json, 5000));
                Assert.Equal("{\"PluginName\":\"Remote1\",\"ActionName\":\"Volume\",\"EventName\":\"ApplyAdjustment\",\"ActionParameter\":\"left\",\"Diff\":-2}", json);
            }

            Assert.True(this._pluginManager.UnloadRemotePlugin("remote1"));
            Assert.Null(this._pluginManager.GetPlugin("Remote1"));
            Assert.Equal(0, this._pluginManager.RemotePluginsCount);
            using (var webSocket = new WebSocket(address))
            {
                webSocket.Log.Output = (data, file) => { };
                webSocket.Connect();
                Assert.NotEqual(WebSocketState.Open, webSocket.ReadyState);
            }
        }

        [Fact]
        public void PackageInstallsIntoThePluginsFolderWithItsPluginAndUninstalls()
        {
            // The package holds the built Aurora plug-in.
            var packageDirectoryPath = this._directory.MakeFilePath("package");
            IoHelpers.WriteTextFile(Path.Combine(packageDirectoryPath, "metadata", "LibraryPackage.json"),
                "{\"Type\":\"Plugin\",\"Name\":\"Aurora\",\"DisplayName\":\"Aurora HDR\",\"Version\":\"2.0\",\"PluginFileName\":\"AuroraPlugin.dll\"}");
            Directory.CreateDirectory(Path.Combine(packageDirectoryPath, "bin"));
            File.Copy(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "AuroraPlugin.dll"), Path.Combine(packageDirectoryPath, "bin", "AuroraPlugin.dll"));
            var packagePath = this._directory.MakeFilePath("AuroraPlugin.lplug4");
            ZipFile.CreateFromDirectory(packageDirectoryPath, packagePath);

            var packageManager = this._pluginManager.LibraryPackageManager;
            Assert.True(packageManager.InstallFile(packagePath, out var metadata));
            Assert.Equal(("Aurora", "Aurora HDR", "2.0"), (metadata.Name, metadata.DisplayName, metadata.Version));
            var pluginDirectoryPath = PluginPackageInstaller.GetPluginDirectoryPath("Aurora");
            Assert.True(File.Exists(Path.Combine(pluginDirectoryPath, "bin", "AuroraPlugin.dll")));
            Assert.NotNull(this._pluginManager.GetPlugin("Aurora"));

            // Installed already: the old one must be uninstalled first.
            Assert.False(packageManager.InstallFile(packagePath, out _));

            Assert.True(packageManager.UninstallFile("AuroraPlugin.lplug4"));
            Assert.False(Directory.Exists(pluginDirectoryPath));
            Assert.Null(this._pluginManager.GetPlugin("Aurora"));
        }

        [Fact]
        public void MissingManifestsAndBadPackagesAreRefused()
        {
            Assert.False(this._pluginManager.LoadRemotePlugin(this._directory.MakeFilePath("PluginInfo.json")));
            Assert.False(this._pluginManager.LoadRemotePlugin(this._directory.DirectoryPath));
            this.WriteManifest("{\"Name\":\"Remote2\",\"Version\":\"1.0\",\"PluginType\":\"Deck\",\"PluginFilePath\":\"missing.sh\"}");
            Assert.False(this._pluginManager.LoadRemotePlugin(this._directory.DirectoryPath));
            Assert.False(this._pluginManager.UnloadRemotePlugin("Remote2"));
            Assert.Equal(0, this._pluginManager.RemotePluginsCount);

            var packageManager = this._pluginManager.LibraryPackageManager;
            Assert.False(packageManager.InstallFile(this._directory.MakeFilePath("Missing.lplug4"), out var metadata));
            Assert.Null(metadata);
            File.WriteAllText(this._directory.MakeFilePath("NoZip.lplug4"), "not a zip");
            Assert.False(packageManager.InstallFile(this._directory.MakeFilePath("NoZip.lplug4"), out _));
            IoHelpers.WriteTextFile(this._directory.MakeFilePath(Path.Combine("package", "bin", "AuroraPlugin.dll")), "no metadata beside it");
            ZipFile.CreateFromDirectory(this._directory.MakeFilePath("package"), this._directory.MakeFilePath("NoMetadata.lplug4"));
            Assert.False(packageManager.InstallFile(this._directory.MakeFilePath("NoMetadata.lplug4"), out _));
            Assert.False(packageManager.UninstallFile("../Logs"));
        }
    }
}
