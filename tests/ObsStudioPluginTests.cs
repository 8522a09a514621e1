namespace Zalbevan.Tests
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Xunit;
    using Zalbevan.ObsStudioPlugin.Utilities;
    using Zalbevan.Stubs;

    /// <summary>
    /// The OBS Studio plug-in, loaded as the service loads it, against the OBS stand-in as its
    /// obs-websocket 4.x peer; OBS's settings are written where the plug-in looks for them.
    /// </summary>
    public sealed class ObsStudioPluginTests : IDisposable
    {
        private const String Sources = "SourcesProfileActionsTreeCommands";
        private const String Mute = "MuteAudioProfileActions";
        private const String Volume = "AudioProfileActionsTreeAdj";

        private readonly TestNativeApi _nativeApi = new TestNativeApi();
        private readonly List<ObsStudioStandIn> _peers = new List<ObsStudioStandIn>();
        private readonly List<Plugin> _plugins = new List<Plugin>();
        private readonly ObsStudioStandIn _obs;
        private readonly String _settingsDirectoryPath;

        public ObsStudioPluginTests()
        {
            this._obs = this.StartPeer(null);
            this._obs.AddItem("Logo", "Main", "image_source");
            this._obs.AddItem("Mic", "Main", "wasapi_input_capture");
            this._obs.AddItem("Music", "Break", "ffmpeg_source");
            this._obs.AddItem("Title", "main", "text_gdiplus");
            this._obs.SetVolume("Music", 0.5f);
            this._settingsDirectoryPath = this._obs.Configure();
            this._nativeApi.SetProcess("obs64", 4242);
        }

        public void Dispose()
        {
            this._plugins.ForEach(p => p.Unload());
            this._peers.ForEach(p => p.Dispose());
            IoHelpers.DeleteDirectory(this._settingsDirectoryPath);
        }

        [Fact]
        public void ConnectsWhileObsRunsAndFillsTheTreesFromItsScenes()
        {
            var plugin = this.LoadConnectedPlugin();

            Assert.Equal((PluginStatus.Normal, null), (plugin.Status, plugin.StatusMessage));
            Assert.Equal(new[] { "Main:1|Logo|Main", "Main:2|Mic|Main", "Main:1|Title|main", "Break:1|Music|Break" },
                plugin.ListActionParameterValues(Sources).Select(p => p.GroupName + ":" + p.Value));
            Assert.Equal(new[] { "2|Mic|Main", "1|Music|Break" }, plugin.ListActionParameterValues(Mute).Select(p => p.Value));
            Assert.Equal(new[] { "Mic", "Music" }, plugin.ListActionParameterValues(Volume).Select(p => p.DisplayName));

            // A new item in OBS comes into the trees.
            this._obs.AddItem("Guitar", "Break", "wasapi_input_capture");
            ControlBusCore.WaitFor(() => plugin.ListActionParameterValues(Volume).Length == 3);
            Assert.Equal("2|Guitar|Break", plugin.ListActionParameterValues(Volume).Last().Value);
        }

        [Fact]
        public void ScenesThatDifferOnlyInCaseShareOneNodeNamedAsTheFirst()
        {
            var plugin = this.LoadConnectedPlugin();

            Assert.Equal(new[] { "Main", "Break" }, plugin.GetActionParameterGroups(Sources));
            Assert.Equal(new[] { "Logo", "Mic", "Title" }, plugin.GetActionParameterValues(Sources, "MAIN").Select(p => p.DisplayName));
        }

        [Fact]
        public void SourceCommandTogglesTheItemInItsSceneAndItsImageFollowsObs()
        {
            var plugin = this.LoadConnectedPlugin();
            var imageChanges = new List<String>();
            plugin.ActionStateChanged += (s, e) => imageChanges.Add(e.ActionName);

            plugin.ExecuteAction(Sources, "1|Logo|Main", 0);
            Assert.Equal(false, this._obs.IsVisible("Logo", "Main"));
            Assert.StartsWith("{\"scene-name\":\"Main\",\"source\":\"Logo\",\"render\":false,\"request-type\":\"SetSceneItemRender\"", this._obs.GetRequests().Last());
            ControlBusCore.WaitFor(() => GetCommandImage(plugin, Sources, "1|Logo|Main").ToArray().SequenceEqual(SourceImage(false)));
            Assert.Equal(SourceImage(false), GetCommandImage(plugin, Sources, "1|Logo|Main").ToArray());

            // Shown in OBS itself.
            this._obs.RunLine("show Logo Main");
            ControlBusCore.WaitFor(() => GetCommandImage(plugin, Sources, "1|Logo|Main").ToArray().SequenceEqual(SourceImage(true)));
            Assert.Equal(SourceImage(true), GetCommandImage(plugin, Sources, "1|Logo|Main").ToArray());
            Assert.Contains(Sources, imageChanges);
        }

        [Fact]
        public void MuteCommandAndDialPressToggleTheSourceMuteAndItsImageFollowsObs()
        {
            var plugin = this.LoadConnectedPlugin();
            Assert.Equal(MuteImage(false, "Mic Mute"), GetCommandImage(plugin, Mute, "2|Mic|Main").ToArray());

            plugin.ExecuteAction(Mute, "2|Mic|Main", 0);
            ControlBusCore.WaitFor(() => GetCommandImage(plugin, Mute, "2|Mic|Main").ToArray().SequenceEqual(MuteImage(true, "Mic Mute")));
            Assert.Equal(true, this._obs.IsMuted("Mic"));
            Assert.Equal(MuteImage(true, "Mic Mute"), GetCommandImage(plugin, Mute, "2|Mic|Main").ToArray());

            // The dial's press.
            plugin.ExecuteAction(Volume, "2|Mic|Main", 0);
            Assert.Equal(false, this._obs.IsMuted("Mic"));

            // Muted in OBS itself; a source that is no longer in the tree is not available.
            this._obs.RunLine("mute Mic");
            ControlBusCore.WaitFor(() => GetCommandImage(plugin, Mute, "2|Mic|Main").ToArray().SequenceEqual(MuteImage(true, "Mic Mute")));
            Assert.Equal(MuteImage(true, "Mic Mute"), GetCommandImage(plugin, Mute, "2|Mic|Main").ToArray());
            Assert.Equal(MuteImage(true, "not available"), GetCommandImage(plugin, Mute, "7|Mic|Main").ToArray());
        }

        [Fact]
        public void DialChangesTheVolumeByItsStepsWithinTheFullRange()
        {
            var plugin = this.LoadConnectedPlugin();

            plugin.ExecuteAction(Volume, "1|Music|Break", 3);
            Assert.Equal(0.53f, this._obs.GetVolume("Music").Value, 3);
            plugin.ExecuteAction(Volume, "1|Music|Break", -2);
            Assert.Equal(0.51f, this._obs.GetVolume("Music").Value, 3);
            plugin.ExecuteAction(Volume, "1|Music|Break", 100);
            Assert.Equal(1f, this._obs.GetVolume("Music").Value, 3);
        }

        [Fact]
        public void ReportsWhetherObsIsNotInstalledNotRunningOrConnected()
        {
            var plugin = this.LoadConnectedPlugin();

            this._nativeApi.SetProcess("obs64", 0);
            Assert.Equal((PluginStatus.Error, "OBS Studio Is not running"), (plugin.Status, plugin.StatusMessage));
            Assert.False(this.IsConnected(plugin));

            this._nativeApi.SetProcess("obs64", 4243);
            ControlBusCore.WaitFor(() => this.IsConnected(plugin) && plugin.StatusMessage == null);
            Assert.Equal((PluginStatus.Normal, null), (plugin.Status, plugin.StatusMessage));

            this._nativeApi.SetProcess("obs64", 0);
            IoHelpers.DeleteDirectory(this._settingsDirectoryPath);
            plugin = this.LoadPlugin();
            Assert.Equal((PluginStatus.Error, "OBS Studio is not installed"), (plugin.Status, plugin.StatusMessage));
        }

        [Fact]
        public void ReadsThePortAndAuthFromTheCurrentProfilesBasicIni()
        {
            var basicIniPath = Path.Combine(this._settingsDirectoryPath, "basic", "profiles", "Untitled", "basic.ini");
            Assert.Equal(this._obs.Port, Utils.GetServerPort());
            Assert.False(Utils.IsAuthRequired());

            File.WriteAllText(basicIniPath, "[WebsocketAPI]\n; a comment\nServerPort=port\nAuthRequired=True\n");
            Assert.Equal(4444, Utils.GetServerPort());
            Assert.True(Utils.IsAuthRequired());

            File.WriteAllText(basicIniPath, "[General]\nServerPort=4455\n[WebsocketAPI]\nAuthRequired=1\n");
            Assert.Equal(4444, Utils.GetServerPort());
            Assert.False(Utils.IsAuthRequired());

            File.Delete(Path.Combine(this._settingsDirectoryPath, "global.ini"));
            Assert.Equal(4444, Utils.GetServerPort());
        }

        [Fact]
        public void KeepsTheIdsOfNamesFromOneListToTheNext()
        {
            // The first list, with no ids before it.
            var first = Utils.ToPluginActionParamWithId(new List<String> { "Main", "Break" }, "Scenes", null, out var areEqual, out var ids);
            Assert.False(areEqual);
            Assert.Equal(new[] { "Main", "Break" }, ids.Values);
            Assert.Equal(ids.Keys, first.Select(p => p.Value));

            Utils.ToPluginActionParamWithId(new List<String> { "Break", "Main" }, "Scenes", ids, out areEqual, out var sameIds);
            Assert.True(areEqual);

            // A renamed scene keeps the id of the name that went.
            Utils.ToPluginActionParamWithId(new List<String> { "Main", "Pause" }, "Scenes", ids, out areEqual, out var renamedIds);
            Assert.False(areEqual);
            Assert.Equal(ids.Keys.Last(), renamedIds.TryGetKeyByValueInDict("Pause"));

            // Two new names where one went: the second gets an id of its own.
            Utils.ToPluginActionParamWithId(new List<String> { "Main", "Pause", "Intro" }, "Scenes", ids, out areEqual, out var grownIds);
            Assert.Equal(new[] { "Main", "Pause", "Intro" }, grownIds.Values);
        }

        [Fact]
        public void ParameterOfFewerThanThreePartsIsTracedAndNotSent()
        {
            var plugin = this.LoadConnectedPlugin();
            var requestCount = this._obs.GetRequests().Length;
            var lines = new List<String>();
            var listener = new LineTraceListener(lines);
            Trace.Listeners.Add(listener);
            try
            {
                plugin.ExecuteAction(Sources, "Logo|Main", 0);
                plugin.ExecuteAction(Volume, "Music|Break", 2);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains(lines, l => l.EndsWith("OBS: expected 3 vals at least: 'Logo|Main'"));
            Assert.Contains(lines, l => l.EndsWith("OBS: expected 3 vals at least: 'Music|Break'"));
            Assert.Equal(requestCount, this._obs.GetRequests().Length);
        }

        [Fact]
        public void RefusedAuthenticationIsAConnectionError()
        {
            var obs = this.StartPeer("secret");
            obs.Configure();

            var plugin = this.LoadPlugin();
            ControlBusCore.WaitFor(() => plugin.Status == PluginStatus.Error);

            Assert.Equal((PluginStatus.Error, "Connection error please restart OBS Studio"), (plugin.Status, plugin.StatusMessage));
            Assert.False(this.IsConnected(plugin));
            Assert.Equal(new[] { "GetAuthRequired", "Authenticate" }, obs.GetRequests().Select(r => Newtonsoft.Json.Linq.JObject.Parse(r).Value<String>("request-type")));
        }

        //#######################################################################

        private ObsStudioStandIn StartPeer(String password)
        {
            var peer = new ObsStudioStandIn(NetworkHelpers.GetFreeTcpPort(), password);
            this._peers.Add(peer);
            peer.Start();
            return peer;
        }

        private Plugin LoadPlugin()
        {
            var plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "ObsStudioPlugin.dll"), this._nativeApi);
            plugin.Load();
            this._plugins.Add(plugin);
            return plugin;
        }

        private Plugin LoadConnectedPlugin()
        {
            var plugin = this.LoadPlugin();
            ControlBusCore.WaitFor(() => plugin.ListActionParameterValues(Sources).Length > 0 && plugin.StatusMessage == null);
            return plugin;
        }

        private Boolean IsConnected(Plugin plugin) => (Boolean)plugin.GetType().GetMethod("IsConnectedToObs").Invoke(plugin, null);

        private static Byte[] SourceImage(Boolean isVisible)
            => ObsCommon.GetBitmapWithTextBelow(PluginImageSize.Width90, isVisible ? "Streaming/SourceOn.png" : "Streaming/SourceOff.png", isVisible, "Logo").ToArray();

        private static Byte[] MuteImage(Boolean isMuted, String text)
            => ObsCommon.GetBitmapWithTextBelow(PluginImageSize.Width60, isMuted ? "Streaming/AudioOff.png" : "Streaming/AudioOn.png", !isMuted, text).ToArray();

        // The image that the service would show for the dynamic command with that parameter.
        private static BitmapImage GetCommandImage(Plugin plugin, String commandName, String actionParameter)
        {
            var commands = (IDictionary)typeof(Plugin).GetField("_dynamicCommands", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            return (BitmapImage)typeof(PluginDynamicCommand).GetMethod("GetCommandImage", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(commands[commandName], new Object[] { actionParameter, PluginImageSize.Width90 });
        }
    }
}
