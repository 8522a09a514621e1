namespace EvteFen
{
    using System;

    public partial class ZalbevanLicenseManager
    {
        /// <summary>
        /// Builds the licence table of every device type: the defaults, what the cloud grants for the
        /// type (asked through the core's CloudManager) and the debug licences of the plug-ins loaded as
        /// developer plug-ins. With sendEvent, PluginLicensesChanged is raised afterwards.
        /// </summary>
        private void UpdateLicenses(Boolean sendEvent)
        {
            try
            {
                Tracer.Trace("ZalbevanLicenseManager.UpdateLicenses");

                var debugLicenses = this.GetDeveloperPluginsList();

                lock (this._licenses)
                {
                    foreach (DeviceType deviceType in Enum.GetValues(typeof(DeviceType)))
                    {
                        if (deviceType == DeviceType.None || deviceType == DeviceType.NoDevice || deviceType == DeviceType.Unknown || deviceType == DeviceType.All)
                        {
                            continue;
                        }

                        this.EvteFen.CloudManager.GetLicensedPluginsForDevice(deviceType, out var cloudLicenses);
                        this._licenses[deviceType] = new ZalbevanDeviceLicenses(deviceType, cloudLicenses, debugLicenses);
                    }
                }

                var handler = this.PluginLicensesChanged;
                if (sendEvent && handler != null)
                {
                    Helpers.BeginInvoke(handler, this, new EventArgs());
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Could not update plugin licenses");
            }
        }
    }
}
