namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Xunit;
    using Zalbevan.Stubs;

    /// <summary>
    /// The Photoshop plug-in, loaded as the service loads it, with the UXP panel stand-in as the client
    /// of its websocket. The editor runs when the native layer knows a process "PhotoshopUxp".
    /// </summary>
    public sealed class PhotoshopPluginTests : IDisposable
    {
        private const String ProcessName = "PhotoshopUxp";
        private const String LayerCommands = "LayerDynamicCommands";
        private const String LayerAdjustments = "LayerDynamicAdjustments";

        private readonly TestNativeApi _nativeApi = new TestNativeApi();
        private readonly List<Plugin> _plugins = new List<Plugin>();
        private readonly PhotoshopUxpStandIn _panel = new PhotoshopUxpStandIn();

        public void Dispose()
        {
            this._panel.Dispose();
            this._plugins.ForEach(p => p.Unload());
        }

        [Fact]
        public void ServesThePanelWhileTheEditorRunsAndIsAnErrorWhileUnconnected()
        {
            var plugin = this.LoadPlugin();
            Assert.Equal(PluginStatus.Normal, plugin.Status);
            Assert.Equal(0, GetServerPort(plugin));

            this._nativeApi.SetProcess(ProcessName, 4242);
            Assert.Equal(PluginStatus.Error, plugin.Status);
            var port = GetServerPort(plugin);

            // The panel's session: on connect the plug-in asks it for two things (hidden names).
            Assert.True(this._panel.TryConnect(port));
            ControlBusCore.WaitFor(() => this._panel.GetCommands().Length == 2);
            Assert.Equal(new[] { "", "" }, this._panel.GetCommands());
            Assert.Equal(PluginStatus.Normal, plugin.Status);

            this._panel.Dispose();
            ControlBusCore.WaitFor(() => plugin.Status == PluginStatus.Error);
            Assert.Equal(PluginStatus.Error, plugin.Status);

            // The editor stops: the server goes, and a stopped editor is no error.
            this._nativeApi.SetProcess(ProcessName, 0);
            Assert.Equal(PluginStatus.Normal, plugin.Status);
            Assert.False(this._panel.TryConnect(port));
        }

        [Fact]
        public void LoadConnectsWhenTheEditorRunsThoughTheRawEditorWindowCannotBeFollowed()
        {
            this._nativeApi.SetProcess(ProcessName, 4242);
            var lines = new List<String>();
            var plugin = WithTrace(lines, () => this.LoadPlugin());

            Assert.Contains(lines, l => l.Contains("ERROR PhotoshopCameraRawPlugin cannot be setup."));
            // The raw editor's mode names are hidden, so the mode that the plug-in gets when it declares none stays.
            Assert.Equal("Default", plugin.CurrentMode.Name);
            Assert.Equal(PluginStatus.Error, plugin.Status);
            this.ConnectPanel(plugin);
            Assert.Equal(PluginStatus.Normal, plugin.Status);
        }

        [Fact]
        public void CommandsPassThroughAreRenamedOrRunAsActionsAndOthersAreTracedNotSent()
        {
            var plugin = this.LoadConnectedPlugin();
            var lines = new List<String>();

            WithTrace(lines, () =>
            {
                plugin.ExecuteAction("LrLevels", null, 0);
                plugin.ExecuteAction("View.Zoom.ZoomIn", null, 0);
                plugin.ExecuteAction("History.Undo.StepForward", null, 0);
                plugin.ExecuteAction("3D.PositionTool", "ignored", 0);
                plugin.ExecuteAction("NoSuch", null, 0);
                plugin.ExecuteAction("Zalbevan.X", null, 0);
                return true;
            });

            Assert.Equal(new[] { "LrLevels", "w-d-zoomin", "AM Redo", "sw-do-not-change-3d", "run-action [Zalbevan.X]" }, this.WaitForCommands(5));
            Assert.Contains(lines, l => l.EndsWith("CommandsHandler: Unknown NoSuch command."));
        }

        [Fact]
        public void DialsSendTheirDiffWithTheParameterWhereGivenAndTheColourWheelUnpacksXAndY()
        {
            var plugin = this.LoadConnectedPlugin();

            plugin.ExecuteAction("LrExposure", null, 3);
            plugin.ExecuteAction("LrToneCurveShadows", "darks", -2);
            plugin.ExecuteAction("NoSuchDial", null, 1);
            plugin.ExecuteAction("LrHue", "red", 1);
            // X in the low 16 bits, Y in the high ones: 0x0002FFFF is X -1, Y 2, each a tenth.
            plugin.ExecuteAction("LrColorAdjustment", "highlightvertical", 0x0002FFFF);
            plugin.ExecuteAction("LrColorAdjustment", "shadow", 4);

            Assert.Equal(
                new[] { "lr-exposure [3]", "lr-tonecurve [darks] [-2]", "lr-hsl-hue [red] [1]", "lr-colorWheel-highlight-incr [-0.1, 0.2]", "lr-colorWheel-shadow-incr [4]" },
                this.WaitForCommands(5));
        }

        [Fact]
        public void ALayerMessageFillsBothLayerPagesByItsKind()
        {
            var plugin = this.LoadConnectedPlugin();
            var changes = 0;
            plugin.ActionsChanged += (s, e) => changes++;

            this._panel.SendLayer("{\"layerKind\":\"Pixel\",\"hasUserMask\":true}");
            ControlBusCore.WaitFor(() => changes == 2);
            Assert.Equal(new[] { "free_transform:Free Transform", "transform_again:Transform Again", "rename:Rename", "duplicate:Duplicate" }, ListParameters(plugin, LayerCommands, "Buttons"));
            Assert.Equal(
                new[] { "strokeWidth", "opacity", "color", "hue", "saturation", "lightness", "hasParameterUserMaskAlmostBlackAmount", "hasParameterUserMaskMaxTransparency" },
                ListParameters(plugin, LayerAdjustments, "Encoders").Select(p => p.Split(':')[0]));

            // The same layer again changes nothing.
            this._panel.SendLayer("{\"layerKind\":1,\"hasUserMask\":true}");
            this._panel.SendLayer("{\"layerKind\":\"Text\"}");
            ControlBusCore.WaitFor(() => changes == 4);
            Assert.Equal(new[] { "free_transform", "transform_again", "rename", "hasParameterduplicate~0", "hasParameterduplicate~1" }, ListParameters(plugin, LayerCommands, "Buttons").Select(p => p.Split(':')[0]));
            Assert.Equal(4, changes);
            Assert.Contains("hasParameterTextSize:Size", ListParameters(plugin, LayerAdjustments, "Encoders"));

            // Adjustment layers by their adjustment: hue/saturation gives the green and blue ranges.
            this._panel.SendLayer("{\"layerKind\":\"Adjustment\",\"adjustment\":{\"name\":\"hueSaturation\"}}");
            ControlBusCore.WaitFor(() => changes == 6);
            Assert.Equal(new[] { "hueSaturationSaturationMinus:Desaturate", "hueSaturationSaturationPlus:Saturate" }, ListParameters(plugin, LayerCommands, "Buttons"));
            Assert.Equal(
                new[] { "red", "yellow", "green", "cyan", "blue", "magenta" }.SelectMany(c => new[] { c + "Hue", c + "Saturation", c + "Lightness" }),
                ListParameters(plugin, LayerAdjustments, "Encoders").Select(p => p.Split(':')[1]));

            // No layer empties both.
            this._panel.SendLayer("");
            ControlBusCore.WaitFor(() => changes == 8);
            Assert.Empty(plugin.ListActionParameterValues(LayerCommands));
            Assert.Empty(plugin.ListActionParameterValues(LayerAdjustments));
        }

        [Fact]
        public void CurvesLayerListsItsChannelsAndInnerPoints()
        {
            var plugin = this.LoadConnectedPlugin();
            var details = "[{\"channel\":\"composite\",\"curves\":[{\"input\":0,\"output\":0},{\"input\":128,\"output\":140},{\"input\":255,\"output\":255}]},{\"channel\":\"Rd\",\"curves\":[]}]";

            this._panel.SendLayer(Newtonsoft.Json.JsonConvert.SerializeObject(new { layerKind = "Adjustment", adjustment = new { name = "curves", details } }));
            ControlBusCore.WaitFor(() => plugin.ListActionParameterValues(LayerCommands).Length > 0);

            Assert.Equal(
                new[]
                {
                    "curveChannelNext:Next Channel", "hasParametercurveSwitchChannel~0:RGB Channel Switch", "hasParametercurveSwitch~0:RGB Channel Switch & Cycle",
                    "hasParametercurveSwitchChannel~1:Red Channel Switch", "hasParametercurvePoint~0_1_:Move RGB Point 2 Right",
                },
                ListParameters(plugin, LayerCommands, "Buttons"));
            Assert.Equal(6, ListParameters(plugin, LayerAdjustments, "Encoders").Length);
        }

        [Fact]
        public void LayerPagePressesAndTurnsReachThePluginsRunCommandAndApplyAdjustment()
        {
            var plugin = this.LoadConnectedPlugin();
            this._panel.SendLayer("{\"layerKind\":\"Text\"}");
            ControlBusCore.WaitFor(() => plugin.ListActionParameterValues(LayerAdjustments).Length > 0);
            var lines = new List<String>();

            WithTrace(lines, () =>
            {
                plugin.ExecuteAction(LayerCommands, "hasParameterduplicate~1", 0);
                plugin.ExecuteAction(LayerCommands, "rename", 0);
                plugin.ExecuteAction(LayerAdjustments, "opacity", 0);
                plugin.ExecuteAction(LayerAdjustments, "opacity", 2);
                plugin.ExecuteAction(LayerAdjustments, "hasParameterTextSize", -1);
                plugin.ExecuteAction(LayerAdjustments, "hasParameterTextSize", 0);
                plugin.ExecuteAction(LayerCommands, "delete", 0);
                return true;
            });

            Assert.Equal(
                new[]
                {
                    "Unknown hasParameterduplicate command.", "Unknown rename command.", "Unknown opacity adjustment.", "Unknown opacity adjustment.",
                    "Unknown hasParameter adjustment.", "Unknown hasParameter command.",
                },
                lines.Where(l => l.Contains("CommandsHandler: ")).Select(l => l.Substring(l.IndexOf("CommandsHandler: ") + 17)));
            Assert.Contains(lines, l => l.EndsWith("WARNING Page 'LayerDynamicCommands' has no action 'delete'"));
            Thread.Sleep(200);
            Assert.Equal(2, this._panel.GetCommands().Length);
        }

        [Fact]
        public void HiddenStringsAreEmptySoOnlyTheEmptyMessageTypeIsALayerAndNothingElseIsNamed()
        {
            var plugin = this.LoadConnectedPlugin();
            var changes = 0;
            plugin.ActionsChanged += (s, e) => changes++;

            // Another message type (its hidden name is not "") is not a layer.
            this.SendMessage("activeLayer", "{\"layerKind\":\"Text\"}");
            this._panel.SendLayer("{\"layerKind\":\"Pixel\"}");
            ControlBusCore.WaitFor(() => ListParameters(plugin, LayerCommands, "Buttons").Length == 4);
            Assert.Equal(2, changes);

            // No icons, no status text, no default actions, and no parameters for the hidden action names.
            Assert.Null(plugin.Info.Icon16x16);
            Assert.Equal(new[] { LayerAdjustments, LayerCommands }, plugin.Actions.Select(a => a.Name).Where(n => !n.StartsWith("@")).OrderBy(n => n));
            Assert.Empty(plugin.GetActionParameterValues(""));
            this._panel.Dispose();
            ControlBusCore.WaitFor(() => plugin.Status == PluginStatus.Error);
            Assert.Equal((PluginStatus.Error, ""), (plugin.Status, plugin.StatusMessage));
        }

        //#######################################################################

        private Plugin LoadPlugin()
        {
            // As in the service, whose core has made its localisation before the plug-ins load.
            if (LocalizationManager.Instance == null)
            {
                new LocalizationManager();
            }

            var plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "PhotoshopPlugin.dll"), this._nativeApi);
            plugin.Load();
            this._plugins.Add(plugin);
            return plugin;
        }

        private Plugin LoadConnectedPlugin()
        {
            this._nativeApi.SetProcess(ProcessName, 4242);
            var plugin = this.LoadPlugin();
            this.ConnectPanel(plugin);
            return plugin;
        }

        private void ConnectPanel(Plugin plugin)
        {
            Assert.True(this._panel.TryConnect(GetServerPort(plugin)));
            ControlBusCore.WaitFor(() => plugin.Status == PluginStatus.Normal && this._panel.GetCommands().Length == 2);
        }

        // The commands after the two that the plug-in sends on connect.
        private String[] WaitForCommands(Int32 count)
        {
            ControlBusCore.WaitFor(() => this._panel.GetCommands().Length >= 2 + count);
            return this._panel.GetCommands().Skip(2).ToArray();
        }

        private void SendMessage(String type, String payload)
        {
            var socket = (WebSocketSharp.WebSocket)typeof(PhotoshopUxpStandIn).GetField("_socket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this._panel);
            socket.Send(Newtonsoft.Json.JsonConvert.SerializeObject(new { type, payload }));
        }

        // The port of the plug-in's websocket server, which the real panel reads from a file at a hidden path; 0 for none.
        private static Int32 GetServerPort(Plugin plugin)
        {
            var service = plugin.GetType().GetField("_communicationService", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            var server = service.GetType().GetField("_server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            return server == null ? 0 : (Int32)server.GetType().GetProperty("Port").GetValue(server);
        }

        private static String[] ListParameters(Plugin plugin, String actionName, String groupName)
            => plugin.GetActionParameterValues(actionName, groupName).Select(p => p.Value + ":" + p.DisplayName).ToArray();

        private static T WithTrace<T>(List<String> lines, Func<T> action)
        {
            var listener = new LineTraceListener(lines);
            Trace.Listeners.Add(listener);
            try
            {
                return action();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
