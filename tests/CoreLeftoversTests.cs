namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using BelraNix;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// What the running core starts besides its hosts: the usage report, due 5 minutes after the
    /// start, and the licence manager's plug-in licences per device type.
    /// </summary>
    public class CoreLeftoversTests : IClassFixture<RunningCore>
    {
        private readonly EvteFen _evteFen;

        public CoreLeftoversTests(RunningCore core) => this._evteFen = core.EvteFen;

        private static Object GetField(Object target, String name) => target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        [Fact]
        public void TheUsageReportIsDueFiveMinutesAfterTheStartAndIsBuiltFromTheRunningCore()
        {
            var reporting = (OnlineReporting)GetField(this._evteFen, "_onlineReporting");
            var timer = (System.Timers.Timer)GetField(reporting, "_timer");
            Assert.True(timer.Enabled);
            Assert.Equal(300000, timer.Interval);

            // The body as SendReport joins its parts.
            String Part(String name) => (String)typeof(OnlineReporting).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(reporting, null);
            var report = JObject.Parse("{ " + Part("GetOsInfo") + ", " + Part("GetMacAddresses") + ", " + Part("GetDeviceInfo") + ", " + Part("GetServiceInfo") + " }");

            Assert.Equal(String.Join("|", this._evteFen.PluginManager.Plugins.Select(p => p.Name)), (String)report["Plugins"]);
            Assert.Equal(this._evteFen.Version.ToString(), (String)report["SoftwareVersion"]);
            Assert.Equal(new TypelibFile("LightroomPluginTypelib.tlb").ReadString(), (String)report["UniqueId"]);
            Assert.NotEmpty((String)report["UniqueId"]);
            Assert.All(((String)report["MacAddresses"]).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), mac => Assert.Matches("^[0-9A-F]{40}$", mac));
            Assert.Equal("NoDevice", (String)report["DeviceType"]);
            Assert.Equal(this._evteFen.DeviceManager.GetLastSeenDevice().ToString(), (String)report["LastSeenDevice"]);

            // Its address is a hidden string, which gives no text here: the send fails and is traced.
            var lines = new List<String>();
            var listener = new LineTraceListener(lines);
            Trace.Listeners.Add(listener);
            try
            {
                reporting.SendReport();
                for (var i = 0; i < 100 && !listener.Contains("Cannot send report"); i++)
                {
                    Thread.Sleep(50);
                }
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.True(listener.Contains("Sending report"));
            Assert.True(listener.Contains("Cannot send report"));
        }

        [Fact]
        public void EachDeviceTypeHasTheLicencesOfItsGroup()
        {
            var licenses = this._evteFen.LicenseManager;

            Assert.True(licenses.IsPluginLicensed(CommonStrings.GenericPluginName, DeviceType.MX2));
            // The desktop plug-in is licensed by default but for the MX2 group.
            Assert.True(licenses.IsPluginLicensed(CommonStrings.DefaultPluginNameWin, DeviceType.Ralvivio0));
            Assert.False(licenses.IsPluginLicensed(CommonStrings.DefaultPluginNameWin, DeviceType.MX2));
            Assert.False(licenses.IsPluginLicensed("ActiveCampaign", DeviceType.Zalbevan1));
            Assert.True(licenses.IsPluginLicensed("ActiveCampaign", DeviceType.RalvivioCli));
            // A plug-in that no list names is licensed on internal builds only, and the cloud grants none here.
            Assert.False(licenses.IsPluginLicensed("Aurora", DeviceType.Zalbevan1));
        }

        [Fact]
        public void ASignOutRebuildsTheLicencesWithTheTestRemovalOfTheSettings()
        {
            var changed = new ManualResetEventSlim();
            this._evteFen.LicenseManager.PluginLicensesChanged += (s, e) => changed.Set();
            ZalbevanSettings.Instance.Set(CommonStrings.SettingsPluginNameRemoveLicense, "AdobeCCPluginName", CommonStrings.SettingsTab);
            try
            {
                Assert.True(this._evteFen.LicenseManager.IsPluginLicensed("AdobeCCPluginName", DeviceType.MX2));

                this._evteFen.CloudManager.SignOut();

                Assert.True(changed.Wait(10000));
                Assert.False(this._evteFen.LicenseManager.IsPluginLicensed("AdobeCCPluginName", DeviceType.MX2));
            }
            finally
            {
                ZalbevanSettings.Instance.Set(CommonStrings.SettingsPluginNameRemoveLicense, "", CommonStrings.SettingsTab);
            }
        }

        private sealed class LineTraceListener : TraceListener
        {
            private readonly List<String> _lines;

            public LineTraceListener(List<String> lines) => this._lines = lines;

            public Boolean Contains(String text)
            {
                lock (this._lines)
                {
                    return this._lines.Any(line => line.Contains(text));
                }
            }

            public override void Write(String message) => this.WriteLine(message);

            public override void WriteLine(String message)
            {
                lock (this._lines)
                {
                    this._lines.Add(message);
                }
            }
        }
    }
}
