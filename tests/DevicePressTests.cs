namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using Zalbevan.Stubs;

    /// <summary>
    /// A press on the stand-in device, found through the native layer, runs the plug-in action that
    /// the layout gives the control in the plug-in's current mode.
    /// </summary>
    public class DevicePressTests : IDisposable
    {
        private readonly String _directory = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
        private readonly AuroraHdrStandIn _editor = new AuroraHdrStandIn();
        private readonly DeviceStandIn _device;
        private EvteFen _evteFen;

        public DevicePressTests()
        {
            this._device = new DeviceStandIn(this._directory);
            this._device.Start();
            ZalbevanSettings.Instance.Set("UsbDevicesDirectory", this._device.UsbDirectory, "Native");
            ZalbevanSettings.Instance.Set("AlsaCardsDirectory", this._device.AsoundDirectory, "Native");
            ZalbevanSettings.Instance.Set("AlsaDevicesDirectory", this._device.DevDirectory, "Native");
            this._editor.Start();
        }

        // Other plug-ins are built beside Aurora: the one named is made the last current one, which the core picks.
        private void StartCore(String currentPlugin)
        {
            ZalbevanSettings.Instance.Set("LastCurrentPlugin", currentPlugin);
            this._evteFen = new EvteFen(new NativeApi(new TestNativeApi()));
            this._evteFen.Start();
        }

        private void Plug()
        {
            this._device.Execute("plug");
            WaitFor(() => this._evteFen.DeviceManager.IsZalbevan1DeviceReady());
        }

        public void Dispose()
        {
            this._evteFen?.Stop();
            this._device.Dispose();
            this._editor.Dispose();
            Directory.Delete(this._directory, true);
        }

        private static void WaitFor(Func<Boolean> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        private String[] Received(Int32 count)
        {
            WaitFor(() => this._editor.GetReceivedLines().Length >= count);
            Thread.Sleep(200);
            return this._editor.GetReceivedLines();
        }

        private void Assign(DeviceControlCode code, DeviceControlModifier modifiers, DeviceControlType type, String mode, String action)
            => this._evteFen.LayoutManager.SetActionForControl(DeviceType.Zalbevan1, "Aurora", mode, null, new DeviceControl(code, modifiers, type), action, null);

        [Fact]
        public void PressesAndTurnsRunTheActionsOfTheCurrentModesLayout()
        {
            this.StartCore("Aurora");
            const DeviceControlCode Dial1 = (DeviceControlCode)1;
            this._evteFen.SecondaryFunctionButton = DeviceControlCode.Fn2;
            Assign(DeviceControlCode.Fn1, DeviceControlModifier.None, DeviceControlType.Button, "Edit", "Undo");
            Assign(DeviceControlCode.Fn1, DeviceControlModifier.SecondaryControls, DeviceControlType.Button, "Edit", "Redo");
            Assign(Dial1, DeviceControlModifier.None, DeviceControlType.Encoder, "Edit", "Exposure");
            Assign(DeviceControlCode.Fn1, DeviceControlModifier.None, DeviceControlType.Button, "Layers", "Contrast");

            this.Plug();
            Assert.Equal(DeviceType.Zalbevan1, this._evteFen.DeviceManager.GetZalbevan1ConnectedDevice().Type);

            // Fn1 alone, then with the secondary function button held; the turns arrive together
            // and reach the editor as few adjustments holding all their (accelerated) clicks.
            this._device.Execute("click Fn1");
            Received(1);
            this._device.Execute("press Fn2");
            this._device.Execute("click Fn1");
            this._device.Execute("release Fn2");
            Received(2);
            this._device.Execute("turn 1 +1");
            this._device.Execute("turn 1 +1");
            var lines = Received(3);
            Assert.Equal(new[] { "{\"type\":\"command\",\"name\":\"Undo\"}", "{\"type\":\"command\",\"name\":\"Redo\"}" }, lines.Take(2));
            var deltas = lines.Skip(2).Select(l => Int32.Parse(l.Split('"')[11])).ToArray();
            Assert.All(lines.Skip(2), l => Assert.StartsWith("{\"type\":\"adjustments\",\"name\":\"Exposure\"", l));
            Assert.Equal(1 + 4, deltas.Sum());

            // In the editor's other mode, Fn1 runs what that mode's layout gives it.
            this._editor.SendMode("Layers");
            WaitFor(() => this._evteFen.PluginManager.CurrentPlugin.CurrentMode.Name == "Layers");
            this._device.Execute("click Fn1");
            Assert.Equal("{\"type\":\"command\",\"name\":\"Contrast\"}", Received(lines.Length + 1).Last());

            this._device.Execute("unplug");
            WaitFor(() => this._evteFen.DeviceManager.GetZalbevan1ConnectedDevice() == null);
            Assert.Null(this._evteFen.DeviceManager.GetZalbevan1ConnectedDevice());
        }

        [Fact]
        public void APressOnAPluginWithoutModesRunsTheActionOfItsDefaultModesLayout()
        {
            this.StartCore("RoutingTest");
            Assert.Equal(new[] { "Default" }, this._evteFen.PluginManager.CurrentPlugin.Modes.Select(m => m.Name));
            this._evteFen.LayoutManager.SetActionForControl(DeviceType.Zalbevan1, "RoutingTest", "Default", null, new DeviceControl(DeviceControlCode.Fn1, DeviceControlModifier.None, DeviceControlType.Button), "Keys", null);
            this.Plug();

            var lines = LineTraceListener.TraceOf(() => Lightroom6Session.WaitForTrace("RoutingTest own command Keys", () => this._device.Execute("click Fn1")));
            Assert.Contains(lines, l => l.EndsWith("RoutingTest own command Keys"));
        }
    }
}
