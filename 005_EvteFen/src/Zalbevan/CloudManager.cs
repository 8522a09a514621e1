namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Zalbevan.SeldeMex;

    /// <summary>
    /// The service's cloud account: the cloud client (SeldeMex), made at the core's start on the
    /// cloud's address (setting Cloud/BaseUrl) and disposed at its stop, the user signed in through
    /// it, and the plug-in licences per device type that it hands the licence manager.
    /// </summary>
    public class CloudManager
    {
        private readonly Dictionary<DeviceType, Dictionary<String, Boolean>> _licensedPlugins = new Dictionary<DeviceType, Dictionary<String, Boolean>>();

        private ZalbevanCloudClient _cloudClient;

        /// <summary>
        /// Raised after a sign-in or a sign-out.
        /// </summary>
        public event EventHandler<CloudUserLoginStatusEventArgs> UserLoginStatusChanged;

        /// <summary>
        /// Raised when the licences of a device type differ from those handed out before.
        /// </summary>
        public event EventHandler<EventArgs> PluginLicensesChanged;

        /// <summary>
        /// The signed-in user; null while no user is signed in.
        /// </summary>
        public CloudUserInfo UserInfo { get; private set; }

        public void Start()
        {
            Tracer.Trace("Cloud at " + global::EvteFen.ServiceHelpers.GetCloudBaseUrl());
            this._cloudClient = new ZalbevanCloudClient();
        }

        public void Stop()
        {
            this._cloudClient?.Dispose();
        }

        public ZalbevanErrorCodes SignIn(String email, String password)
        {
            var result = this._cloudClient.SignIn(email, password);
            Tracer.Trace($"Cloud sign-in: {result}");
            if (result == ZalbevanErrorCodes.Success)
            {
                this.UserInfo = new CloudUserInfo { Id = email };
                this.OnUserLoginStatusChanged(true);
            }

            return result;
        }

        public ZalbevanErrorCodes SignOut()
        {
            var result = this._cloudClient.SignOut();
            Tracer.Trace($"Cloud sign-out: {result}");
            this.UserInfo = null;
            this.OnUserLoginStatusChanged(false);
            return result;
        }

        /// <summary>
        /// The licensed plug-ins of the device type, by plug-in name; empty when the cloud grants none.
        /// </summary>
        public ZalbevanErrorCodes GetLicensedPluginsForDevice(DeviceType deviceType, out Dictionary<String, Boolean> licensedPlugins)
        {
            var result = this._cloudClient.GetLicensedPluginsForDevice(deviceType, out var licenses);
            licensedPlugins = licenses;

            Boolean changed;
            lock (this._licensedPlugins)
            {
                var last = this._licensedPlugins.TryGetValue(deviceType, out var handedOut) ? handedOut : new Dictionary<String, Boolean>();
                changed = last.Count != licenses.Count || last.Any(pair => !licenses.TryGetValue(pair.Key, out var isValid) || isValid != pair.Value);
                this._licensedPlugins[deviceType] = licenses;
            }

            var handler = this.PluginLicensesChanged;
            if (changed && handler != null)
            {
                Tracer.Trace($"Cloud licences of {deviceType} changed");
                Helpers.BeginInvoke(handler, this, EventArgs.Empty);
            }

            return result;
        }

        private void OnUserLoginStatusChanged(Boolean isUserLoggedIn)
        {
            var handler = this.UserLoginStatusChanged;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new CloudUserLoginStatusEventArgs(isUserLoggedIn));
            }
        }
    }

    public class CloudUserInfo
    {
        public string Id { get; set; }
    }
}
