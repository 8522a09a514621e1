namespace EvteFen
{
    public sealed class RemotePlugin : Plugin
    {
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
                return null;
            }

            Tracer.Trace($"Plugin {this.Name} getting info");

            this.Info.Icon16x16 = GetPluginIcon("Icon16px.png");
            this.Info.Icon32x32 = GetPluginIcon("Icon32px.png");
            this.Info.Icon48x48 = GetPluginIcon("Icon48px.png");
            this.Info.Icon256x256 = GetPluginIcon("Icon256px.png");
            
            Tracer.Trace($"Plugin {this.Name} SupportedDevices: {this.Info.SupportedDevices}");

            // Both flags come from the capabilities reported in RemotePluginInfo, so that value
            // must be set before configuration is loaded.
            this._usesApplicationApiOnly = this.RemotePluginInfo.PluginCapabilities.HasFlag(RemotePluginCapabilities.UsesApplicationApiOnly);
            this._hasNoApplication = this.RemotePluginInfo.PluginCapabilities.HasFlag(RemotePluginCapabilities.HasNoApplication);
            // A remote plugin always exposes exactly one mode, named after the plugin with the
            // default mode name.
            this.Modes =
                new[]
                {
                    new PluginMode(this.Name, CommonStrings.DefaultModeName)
                };
        }

        protected override void LoadConfiguration2()
        {
        }

        public override void RunCommand(string actionName, string actionParameter)
        {
        }

        public override void ApplyAdjustment(string actionName, string actionParameter, int diff)
        {
        }

        public void OnMessageReceived(RemotePluginWebSocketMessage message)
        {
        }
    }
}
