/*
 * Represents a plugin that the host reaches through a websocket server. The constructor copies the
 * name, directory, display name and version from RemotePluginInfo. LoadConfiguration then reads
 * icon files from that directory, turns capability flags into the two overridden properties and
 * gives the plugin one default mode. RunCommand and ApplyAdjustment become JSON events broadcast
 * through the server, while messages from the remote side go back to the server, which raises
 * MessageReceived.
 */
using System.IO;

namespace EvteFen
{
    public sealed class RemotePlugin : Plugin
    {
        private readonly RemotePluginWebSocketServer _webSocketServer;

        /// <summary>
        /// A plugin that runs as a program of its own and talks to the service through its path
        /// on the websocket server.
        /// </summary>
        public RemotePlugin(RemotePluginInfo remotePluginInfo, RemotePluginWebSocketServer webSocketServer)
        {
            this.RemotePluginInfo = remotePluginInfo;
            this.DirectoryPath = remotePluginInfo.PluginDirectory.FullName;
            this.Name = remotePluginInfo.Name;
            // Falls back to Name when the info has no DisplayName.
            this.Info.DisplayName = remotePluginInfo.DisplayName ?? remotePluginInfo.Name;
            this.Info.Version = remotePluginInfo.Version.ToString();
            this._webSocketServer = webSocketServer;
        }

        /// <summary>
        /// Both flags stay false until LoadConfiguration reads the capability flags from
        /// RemotePluginInfo.
        /// </summary>
        private bool _hasNoApplication;

        private bool _usesApplicationApiOnly;

        public override bool HasNoApplication => this._hasNoApplication;

        public override bool UsesApplicationApiOnly => this._usesApplicationApiOnly;

        public string DirectoryPath { get; }

        public RemotePluginInfo RemotePluginInfo { get; }

        public int ProcessId { get; internal set; }

        public string ProcesssName { get; internal set; }

        protected override void LoadConfiguration()
        {
            BitmapImage GetPluginIcon(string pluginIconName)
            {
                var iconFilePath = Path.Combine(this.DirectoryPath, pluginIconName);
                // A missing icon file gives null instead of an exception; for example, with no
                // Icon48px.png in the directory, Icon48x48 stays null.
                return File.Exists(iconFilePath) ? BitmapImage.FromArray(File.ReadAllBytes(iconFilePath)) : null;
            }

            Tracer.Trace($"Plugin {this.Name} getting info");

            this.Info.Icon16x16 = GetPluginIcon("Icon16px.png");
            this.Info.Icon32x32 = GetPluginIcon("Icon32px.png");
            this.Info.Icon48x48 = GetPluginIcon("Icon48px.png");
            this.Info.Icon256x256 = GetPluginIcon("Icon256px.png");
            
            Tracer.Trace($"Plugin {this.Name} SupportedDevices: {this.Info.SupportedDevices}");

            this._usesApplicationApiOnly = this.RemotePluginInfo.PluginCapabilities.HasFlag(RemotePluginCapabilities.UsesApplicationApiOnly);
            this._hasNoApplication = this.RemotePluginInfo.PluginCapabilities.HasFlag(RemotePluginCapabilities.HasNoApplication);
            // Exactly one mode, named CommonStrings.DefaultModeName under this plugin's name.
            this.Modes =
                new[]
                {
                    new PluginMode(this.Name, CommonStrings.DefaultModeName)
                };
        }

        /// <summary>
        /// Does nothing for a remote plugin.
        /// </summary>
        protected override void LoadConfiguration2()
        {
        }

        public override void RunCommand(string actionName, string actionParameter)
        {
            // Diff is 0 for commands, since only adjustments carry a change amount.
            this.SendEvent("RunCommand", actionName, actionParameter, 0);
        }

        public override void ApplyAdjustment(string actionName, string actionParameter, int diff)
        {
            this.SendEvent("ApplyAdjustment", actionName, actionParameter, diff);
        }

        /// <summary>
        /// Forwards to the server, which raises MessageReceived with this plugin as the sender.
        /// </summary>
        public void OnMessageReceived(RemotePluginWebSocketMessage message)
        {
            Tracer.Trace($"Plugin {this.Name} received message '{message.MessageName}' action '{message.ActionName}'");
            this._webSocketServer.OnMessageReceived(this, message);
        }

        // Every remote plugin gets every event and keeps those with its own PluginName.
        private void SendEvent(string eventName, string actionName, string actionParameter, int diff)
        {
            // Builds the event JSON here so the server only handles strings; for example,
            // RunCommand("X", "p") sends EventName RunCommand, ActionName X, ActionParameter p and
            // Diff 0.
            this._webSocketServer.SendEvent(JsonHelpers.SerializeObject(new RemotePluginWebSocketEvent { PluginName = this.Name, EventName = eventName, ActionName = actionName, ActionParameter = actionParameter, Diff = diff }));
        }
    }
}
