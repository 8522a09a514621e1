namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using Zalbevan.Stubs;

    /// <summary>
    /// The plug-in manager loads the built plug-ins from its folders, as the service does, and the
    /// Aurora plug-in drives the stand-in editor.
    /// </summary>
    public class PluginManagerTests : IDisposable
    {
        private readonly AuroraHdrStandIn _editor = new AuroraHdrStandIn();
        private readonly TestNativeApi _nativeApi = new TestNativeApi();
        private readonly PluginManager _pluginManager;

        public PluginManagerTests()
        {
            this._editor.Start();
            // Aurora is the current plug-in, whichever plug-ins load beside it.
            ZalbevanSettings.Instance.Set("LastCurrentPlugin", "Aurora");
            this._pluginManager = new PluginManager(this._nativeApi);
        }

        public void Dispose()
        {
            this._pluginManager.UnloadPlugins();
            this._editor.Dispose();
        }

        private static void WaitFor(Func<Boolean> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void AuroraRunsCommandsAndAdjustmentsInTheEditorAndFollowsItsMode()
        {
            // A file in the data directory's plug-in folder that is no assembly is skipped.
            var pluginDirectory = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Plugins");
            Directory.CreateDirectory(pluginDirectory);
            File.WriteAllText(Path.Combine(pluginDirectory, "BrokenPlugin.dll"), "not an assembly");

            this._pluginManager.LoadPlugins();

            // The refusing plug-in beside Aurora is left out because its CanLoad() is false.
            Assert.Contains("Aurora", this._pluginManager.Plugins.Select(p => p.Name));
            Assert.DoesNotContain("RefusingTest", this._pluginManager.Plugins.Select(p => p.Name));
            var aurora = this._pluginManager.GetPlugin("aurora");
            Assert.Same(aurora, this._pluginManager.CurrentPlugin);
            Assert.Equal(new[] { "Undo", "Redo", "Exposure", "Contrast", "@None" }, aurora.Actions.Take(5).Select(a => a.Name));
            Assert.Equal("Edit", aurora.CurrentMode.Name);
            Assert.Contains("Connect to App: Aurora", this._nativeApi.BalloonTips);

            aurora.RunCommand("Undo", null);
            aurora.ApplyAdjustment("Exposure", null, -3);
            WaitFor(() => this._editor.GetReceivedLines().Length == 2);
            Assert.Equal(new[] { "{\"type\":\"command\",\"name\":\"Undo\"}", "{\"type\":\"adjustments\",\"name\":\"Exposure\",\"deltaValue\":\"-3\"}" }, this._editor.GetReceivedLines());

            var modeChanged = false;
            aurora.ModeChanged += (s, e) => modeChanged = true;
            this._editor.SendMode("Layers");
            WaitFor(() => modeChanged);
            Assert.Equal("Layers", aurora.CurrentMode.Name);
            Assert.Equal("Layers", this._pluginManager.GetPluginMode("Aurora", "Layers").Name);
        }
    }
}
