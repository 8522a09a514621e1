namespace Zalbevan.IxnoMex
{
    using System;
    using System.Text;

    using Zalbevan.ServiceWebSocket;

    /// <summary>
    /// The helper's own websocket server while it installs or uninstalls a plug-in; its port is told
    /// to the service. Every request is answered with the name of the plug-in, once it is known.
    /// </summary>
    internal sealed class InstallPluginWebSocketServer : ServiceWebSocketServer, IDisposable
    {
        private String _pluginName = "";

        public InstallPluginWebSocketServer(INativeApi nativeApi)
            : base(nativeApi, null, Encoding.UTF8)
        {
        }

        public void SetPluginName(String pluginName) => this._pluginName = pluginName;

        public override Boolean Start() => this.StartServer("/service/installplugin", "IxnoMex InstallPlugin Server", "IxnoMex InstallPlugin Server event");

        public override void Stop() => this.StopServer();

        public void Dispose() => this.Stop();

        protected override void ProcessEvent(String message)
        {
        }

        protected override String ProcessMessage(String message) => this._pluginName;
    }
}
