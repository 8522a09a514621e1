/*
 * Answers whether a plugin may be used with a device type by looking it up in per-device-type
 * license tables, each built from fixed defaults, cloud grants, debug grants and an optional
 * settings-driven removal. Start calls UpdateDeviceList and UpdateLicenses(false), then subscribes
 * to device and cloud events, and Stop undoes those subscriptions and empties the tables. A device
 * connect or disconnect recomputes whether an MX2 device is present and, only when that changes,
 * raises PluginLicensesChanged from a background task. A cloud login or license change calls
 * UpdateLicenses(true). IsPluginLicensed remaps Zalbevan3 and RalvivioCli before the lookup, so
 * the table consulted can depend on the connected hardware.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    using EvteFen.Devices;

    using EvteFen = Zalbevan.EvteFen;

    public partial class ZalbevanLicenseManager : EvteFenManagerBase
    {
        /// <summary>
        /// Cached result of HasDevices(MX2). It starts false, so if an MX2 is already attached when
        /// Start runs, the first UpdateDeviceList sees a change and raises PluginLicensesChanged.
        /// </summary>
        private bool _isCtDeviceConnected;

        public event EventHandler<EventArgs> PluginLicensesChanged;

        /// <summary>
        /// One license table per device type, read by IsPluginLicensed and emptied by Stop. A
        /// device type with no entry here falls through to the not-found path in IsPluginLicensed.
        /// </summary>
        private readonly Dictionary<DeviceType, ZalbevanDeviceLicenses> _licenses = new Dictionary<DeviceType, ZalbevanDeviceLicenses>();

        public ZalbevanLicenseManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
        }

        #region Lifecycle

        /// <summary>
        /// The CT flag is computed before UpdateLicenses and before any handler is attached. The
        /// subscriptions use +=, so calling Start twice without Stop attaches each handler twice.
        /// </summary>
        public void Start()
        {
            this.UpdateDeviceList();
            this.UpdateLicenses(false);
            this.EvteFen.DeviceManager.DeviceConnected += this.OnDeviceDeviceConnected;
            this.EvteFen.DeviceManager.DeviceDisconnected += this.OnDeviceDisconnected;
            this.EvteFen.CloudManager.UserLoginStatusChanged += this.OnCloudUserLoginStatusChanged;
            this.EvteFen.CloudManager.PluginLicensesChanged += this.OnPluginLicensesChanged;
        }

        /// <summary>
        /// Removes exactly the four handlers added by Start, then drops all tables. Any lookup
        /// after this takes the not-found path until the tables are refilled.
        /// </summary>
        public void Stop()
        {
            this.EvteFen.DeviceManager.DeviceConnected -= this.OnDeviceDeviceConnected;
            this.EvteFen.DeviceManager.DeviceDisconnected -= this.OnDeviceDisconnected;
            this.EvteFen.CloudManager.UserLoginStatusChanged -= this.OnCloudUserLoginStatusChanged;
            this.EvteFen.CloudManager.PluginLicensesChanged -= this.OnPluginLicensesChanged;
            this._licenses.Clear();
        }

        #endregion

        /// Checks if the plugin is licensed for the given device type
        public bool IsPluginLicensed(string pluginName, DeviceType deviceType)
        {
            // Resolution runs in this order: remap the type, look up the table and the plugin key,
            // fall back to Helpers.IsInternalVersion if either is missing, and return false only
            // when an exception occurs. For example, Zalbevan3 with an MX2 connected becomes
            // RalvivioCli and then MX2, so the MX2 table answers.
            try
            {
                // Zalbevan3 shares the RalvivioCli license table, so it is folded in before the CT
                // check below and is also redirected to MX2 while a CT device is connected.
                if (deviceType == DeviceType.Zalbevan3)
                {
                    deviceType = DeviceType.RalvivioCli;
                }

                // User can only use one CT device at a time so we can set the device type to the connected one
                if (this._isCtDeviceConnected && deviceType == DeviceType.RalvivioCli)
                {
                    // While a CT device is connected, a lookup for RalvivioCli (or Zalbevan3) reads
                    // the MX2 table, so the answer follows the connected console rather than the
                    // requested type.
                    deviceType = DeviceType.MX2;
                }

                // Both lookups must succeed. The stored value is returned as-is, so an explicit
                // false entry yields false.
                if (this._licenses.TryGetValue(deviceType, out var deviceLicense)
                    && deviceLicense.TryGetValue(pluginName, out var isStockPluginLicensed))
                {
                    return isStockPluginLicensed;
                }

                Tracer.Verbose("Plugin license for " + pluginName + "does not exist. Not licensed");

                // A missing table or key answers IsInternalVersion rather than false. An absent
                // entry and a false entry can therefore give different results.
                return Helpers.IsInternalVersion;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Could not check plugin license");
            }

            // Reached only when the try block threw.
            return false;
        }

        private void OnDeviceDeviceConnected(object sender, DeviceEventArgs e) => this.UpdateDeviceList();

        private void OnDeviceDisconnected(object sender, DeviceEventArgs e) => this.UpdateDeviceList();

        private void UpdateDeviceList()
        {
            try
            {
                Tracer.Trace("ZalbevanLicenseManager.UpdateDeviceList");

                // True when at least one MX2 device is present, regardless of how many other
                // devices are attached.
                var isCtDeviceConnected = this.EvteFen.DeviceManager.HasDevices(DeviceType.MX2);

                // Track if CT device connected/disconnected and emit event if needed
                if (this._isCtDeviceConnected != isCtDeviceConnected)
                {
                    Tracer.Trace("Checking if CT device is connected");

                    // Update cached CT state before emitting events
                    this._isCtDeviceConnected = isCtDeviceConnected;

                    // The delay and the event raise run off the caller's thread, so
                    // UpdateDeviceList and the device event handlers return at once. The discard
                    // means nobody awaits the task, and the surrounding try/catch does not cover
                    // its body.
                    _ = Task.Factory.StartNew(() =>
                    {
                        // Sleep 70ms to show device disconnected state
                        System.Threading.Thread.Sleep(70);
                        Tracer.Trace("Sending device change on CT connect/disconnect");

                        // Copying the delegate to a local before the null check keeps a concurrent
                        // unsubscribe from changing it between the check and the call.
                        var handler = this.PluginLicensesChanged;
                        if (handler != null)
                        {
                            // Passes this manager as the sender and a fresh EventArgs to
                            // Helpers.BeginInvoke.
                            Helpers.BeginInvoke(handler, this, new EventArgs());
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Could not update device type licenses");
            }
        }

        /// <summary>
        /// Unlike Start, which passes false, both cloud-triggered refreshes pass true to
        /// UpdateLicenses.
        /// </summary>
        private void OnCloudUserLoginStatusChanged(object sender, CloudUserLoginStatusEventArgs e)
        {
            Tracer.Trace("EvteFenPluginManager. Cloud user login status changed. Update licenses");
            this.UpdateLicenses(true);
        }

        private void OnPluginLicensesChanged(object sender, EventArgs e)
        {
            Tracer.Trace("EvteFenPluginManager. Cloud plugin licenses changed. Update licenses");
            this.UpdateLicenses(true);
        }

        /// <summary>
        /// Returns the names of the plugins loaded as developer plugins.
        /// </summary>
        private List<string> GetDeveloperPluginsList()
        {
            // Returns the names of the plugins flagged IsDeveloperPlugin, in the order
            // PluginManager.Plugins yields them. The list is empty when none are flagged.
            var developerPlugins = new List<string>();
            foreach (var plugin in this.EvteFen.PluginManager.Plugins)
            {
                if (!plugin.IsDeveloperPlugin)
                {
                    continue;
                }

                developerPlugins.Add(plugin.Name);
            }
            Tracer.Trace($"There are {developerPlugins.Count} plugins loaded as developer plugins. [{string.Join(",", developerPlugins)}]");
            return developerPlugins;
        }

        /// <summary>
        /// License table for a single device type, mapping plugin name to enabled. The constructor
        /// order matters: defaults go in first, cloud and debug steps can only set entries to true,
        /// the settings removal runs last so it overrides both, and the final table is logged.
        /// </summary>
        private class ZalbevanDeviceLicenses : DictionaryNoCase<Boolean>
        {
            public DeviceType DeviceType { get; }

            public ZalbevanDeviceLicenses(DeviceType deviceType,
                                           Dictionary<String, Boolean> cloudLicenses,
                                           List<String> debugLicenses)
            {
                this.DeviceType = deviceType;

                // Defaults are written first so that every later step overwrites them.
                this.AddDefaultLicenses();

                // Add licenses from cloud
                this.AddCloudLicenses(cloudLicenses);

                // Add debug licenses
                this.AddDebugLicenses(debugLicenses);

                // Used for installing a plugin that requires plugin license during development without having a license
                this.RemoveTestLicense();

                // Print licenses in log file (used for debugging issues during crash log analysis)
                PrintLicenses(this);
            }

            private void AddDefaultLicenses()
            {
                // The generic plugin is enabled for every device type, including types the switch
                // below does not list.
                this[CommonStrings.GenericPluginName] = true;

                // Add Default license
                var defaultLicense = (this.DeviceType & DeviceType.MX2) == 0;
                // This is a bit test against the MX2 flag, not an equality check. For
                // DeviceType.MX2 itself, MX2 & MX2 is non-zero, so both default plugins are false.
                this[CommonStrings.DefaultPluginNameWin] = defaultLicense;
                this[CommonStrings.DefaultPluginNameMac] = defaultLicense;

                // Device types not named in either case get only the generic and default entries.
                switch (this.DeviceType)
                {
                    // Zalbevan1 and Ralvivio share one set of values, which differs from the MX2
                    // group in several entries, such as OverwatchPluginName and TimerPluginName.
                    case DeviceType.Zalbevan1:
                    case DeviceType.Ralvivio:
                        this["ActiveCampaign"] = false;
                        this["AdobeAfterEffectsPluginName"] = true;
                        this["AdobeAfterEffectsPluginNameV13"] = true;
                        this["OverwatchPluginName"] = true;
                        this["AdobeIllustratorPluginName"] = true;
                        this["AwsPluginName"] = false;
                        this["OkButton"] = false;
                        this["OpenWeatherPluginName"] = true;
                        this["HarmonySystemInfoNav"] = true;
                        this["TimerPluginName"] = false;
                        this["AvidPremierProPluginName"] = true;
                        this["CallOfDutyPluginName"] = true;
                        this["ApexLegendsPluginName"] = false;
                        this["AdobeCCPluginName"] = false;
                        this["PhotoshopCCPluginNameWin"] = false;
                        this["MacOsPluginName"] = true;
                        this["ThisPc"] = true;
                        this["AdobePremiereProCCPluginName"] = true;
                        this["PhotoshopCCPluginNameMac"] = true;
                        this["StreamingExamplePluginName"] = false;
                        this["DaVinciResolvePluginName"] = false;
                        this["DeepLPluginName"] = false;
                        this["FinalCutProXPluginName"] = false;
                        this["ExtraPluginName"] = false;
                        break;

                    case DeviceType.MX2:
                    case DeviceType.Zalbevan3:
                    case DeviceType.RalvivioCli:
                        this["ActiveCampaign"] = true;
                        this["AdobeAfterEffectsPluginName"] = true;
                        this["AdobeAfterEffectsPluginNameV13"] = true;
                        this["OverwatchPluginName"] = false;
                        this["AdobeIllustratorPluginName"] = true;
                        this["AwsPluginName"] = false;
                        this["OkButton"] = true;
                        this["OpenWeatherPluginName"] = true;
                        this["HarmonySystemInfoNav"] = true;
                        this["TimerPluginName"] = true;
                        this["AvidPremierProPluginName"] = true;
                        this["CallOfDutyPluginName"] = false;
                        this["ApexLegendsPluginName"] = true;
                        this["AdobeCCPluginName"] = true;
                        this["PhotoshopCCPluginNameWin"] = true;
                        this["MacOsPluginName"] = true;
                        this["ThisPc"] = true;
                        this["AdobePremiereProCCPluginName"] = true;
                        this["PhotoshopCCPluginNameMac"] = true;
                        this["StreamingExamplePluginName"] = true;
                        this["DaVinciResolvePluginName"] = true;
                        // These two entries exist only in the MX2 group. For Zalbevan1 and Ralvivio
                        // they are absent rather than false, which matters for debug licenses and
                        // lookups.
                        this["ExtraNavigatorPluginName"] = true;
                        this["HarmonyMediaPlaybackNav"] = true;
                        this["DeepLPluginName"] = true;
                        this["FinalCutProXPluginName"] = true;
                        this["ExtraPluginName"] = true;
                        break;
                }
            }

            /// <summary>
            /// A null map leaves the defaults untouched. Only true values are copied, so a cloud
            /// false never revokes a default true. For example, {"TimerPluginName": false} on
            /// Zalbevan1 stays false, while {"X": true} adds a new key X.
            /// </summary>
            private void AddCloudLicenses(Dictionary<String, Boolean> cloudLicenses)
            {
                if (cloudLicenses == null)
                {
                    Tracer.Trace($"Cloud licenses for device {this.DeviceType} == null");
                    return;
                }

                Tracer.Trace($"Add cloud licenses for device {this.DeviceType}");
                // Logs the incoming cloud map before the merge, labelled with this table's device
                // type.
                this.PrintLicenses(cloudLicenses);

                foreach (var pair in cloudLicenses)
                {
                    if (pair.Value)
                    {
                        this[pair.Key] = true;
                    }
                }
            }

            /// <summary>
            /// Add debug licenses. Used in development to enable licenses faster when developing.
            /// </summary>
            private void AddDebugLicenses(List<String> debugLicenses)
            {
                // Skips when there are no ids, or when the device type sorts numerically below MX2
                // in the enum.
                if (debugLicenses == null || debugLicenses.Count == 0 || this.DeviceType < DeviceType.MX2)
                {
                    Tracer.Trace($"No debug licenses exist for {this.DeviceType}");
                    return;
                }

                Tracer.Trace($"Add debug licensing {debugLicenses.Count} for device {this.DeviceType}");
                var counter = 0;
                foreach (var pluginId in debugLicenses)
                {
                    // Debug ids only enable names already in the table; unknown ids are logged as
                    // errors and skipped. Debug licensing therefore cannot add new keys, which is
                    // why the MX2-only entries matter.
                    if (!this.TryGetValue(pluginId, out var _))
                    {
                        Tracer.Error($"Could not find a plugin with the DebugLicenseId '{pluginId}'");
                        continue;
                    }

                    Tracer.Trace("   Added debug plugin license for plugin: " + pluginId);
                    this[pluginId] = true;
                    // Counts each id that was found, including ones that were already true.
                    counter += 1;
                }

                Tracer.Trace($"Added {counter} debug licenses to device {this.DeviceType}");
            }

            private void RemoveTestLicense()
            {
                // The setting defaults to an empty string, and a null or empty value removes
                // nothing.
                var removeLicense = ZalbevanSettings.Instance.Get(CommonStrings.SettingsPluginNameRemoveLicense, "", CommonStrings.SettingsTab);
                if (string.IsNullOrEmpty(removeLicense))
                {
                    return;
                }

                // Enable for development to remove license
                Tracer.Warning("Remove plugin test license for plugin: " + removeLicense);
                // Running last, this sets the key to false even if cloud or debug enabled it, and
                // adds the key if absent. An explicit false then makes IsPluginLicensed return
                // false instead of the IsInternalVersion fallback.
                this[removeLicense] = false;
            }

            private void PrintLicenses(Dictionary<String, Boolean> licenses)
            {
                // Counts the enabled entries. The same routine logs both the incoming cloud map
                // and the finished table.
                var activeLicenses = licenses.Count(pair => pair.Value);
                var sb = new StringBuilder($"Licenses {this.DeviceType}. {activeLicenses} Active. Count: {licenses.Count}");
                foreach (var pair in licenses)
                {
                    sb.Append(" - License " + pair.Key + "=" + (pair.Value ? 1 : 0));
                }

                Tracer.Trace(sb.ToString());
            }
        }
    }
}
