/*
 * Forwards host plugin commands and adjustments to a local server over a socket, writing each as
 * one JSON object ended by CRLF. A connection is attempted on Load, when the host reports the
 * target application started or activated, and when a command or adjustment arrives while
 * disconnected. In that last case the call that triggered it is dropped, not queued. Incoming JSON
 * carrying a "mode" value is turned into a mode change.
 */
namespace AuroraPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Zalbevan;
    using Newtonsoft.Json;
    using PluginToolkit.Networking;

    public class AuroraPlugin : Plugin
    {
        private SocketClient socketClient;

        /// <summary>
        /// When disconnected this only starts a connection attempt, so the command is lost;
        /// otherwise it sends e.g. {"type":"command","name":"X","commandParameters":"p"}.
        /// </summary>
        public override void RunCommand(string commandName, string parameter)
        {
            if (!isSockedConnected())
            {
                ConnectToServer();
                return;
            }

            var dict = new Dictionary<string, object>
            {
                {"type", "command"},
                {"name", commandName }
            };

            // A null parameter leaves the key out rather than sending it as null.
            if (parameter != null)
                dict.Add("commandParameters", parameter);

            this.SendCommandDictionary(dict);
        }

        /// <summary>
        /// Follows the same connect-or-send rule as RunCommand; parameter is not sent, and diff
        /// goes out as text, so -3 becomes "deltaValue":"-3".
        /// </summary>
        public override void ApplyAdjustment(string adjustmentName, string parameter, int diff)
        {
            if(!isSockedConnected())
            {
                ConnectToServer();
                return;
            };

            var dict = new Dictionary<string, object>
            {
                {"type", "adjustments"},
                {"name", adjustmentName },
                {"deltaValue", diff.ToString() }
            };

            this.SendCommandDictionary(dict);
        }

        public override void Load()
        {
            ConnectToServer();
            this.ClientApplication.ApplicationStarted += this.HandleApplicationChangedEvent;
            this.ClientApplication.ApplicationActivated += this.HandleApplicationChangedEvent;
        }

        /// <summary>
        /// Reconnects only while disconnected and only if the target app is reported active or
        /// running.
        /// </summary>
        private void HandleApplicationChangedEvent(object sender, ClientApplicationChangedEventArgs a)
        {
            if (!this.isSockedConnected())
                if(a.ApplicationActive || a.ApplicationRunning)
                    this.ConnectToServer();
        }

        public override void Unload()
        {
            Disconnect();
        }

        private bool isSockedConnected()
        { 
            return socketClient != null && socketClient.IsConnected();
        }

        /// <summary>
        /// The trailing "\r\n" separates messages on the stream, and empty dictionaries are
        /// skipped. Callers check the connection first because socketClient is used here without a
        /// null check.
        /// </summary>
        private void SendCommandDictionary(Dictionary<string, object> dic)
        {
            if(dic.Count > 0)
            {
                var jsonData = JsonConvert.SerializeObject(dic) + "\r\n";
                var data = Encoding.UTF8.GetBytes(jsonData);
                socketClient.SendImmediate(data);
            }
        }

        /// <summary>
        /// Treats each received chunk as one complete JSON object of string values; a missing
        /// "mode" key or unparsable data throws and the catch discards it.
        /// </summary>
        private void ClientHandlePacketData(byte[] data, int bytesRead)
        {
            try
            {
                var dictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(data, 0, bytesRead));
                var parameter = dictionary["mode"];
                if (parameter != null)
                {
                    var modeOrSubMode = GetModeOrSubMode(parameter);
                    if (modeOrSubMode != null)
                        this.OnModeChanged(modeOrSubMode, null);
                }
            }
            catch ( Exception )
            {
            }
        }

        /// <summary>
        /// The client and its data handler are set up once and reused by later calls, so the
        /// handler is never attached twice. The balloon tip shows only when the connect call did
        /// not throw.
        /// </summary>
        private void ConnectToServer()
        {
            if(this.socketClient == null)
            { 
                this.socketClient = new SocketClient();
                this.socketClient.OnDataReceived += ClientHandlePacketData;
            }

            try
            {
                this.socketClient.ConnectToServer("localhost", 61883);
            }
            catch (Exception )
            {
                return;
            }

            this.NativeGui.ShowBalloonTip(title: "Connect to App", text: this.Name, balloonTipIcon: BalloonTipIcon.Info);
        }

        /// <summary>
        /// The client object is kept, so a later ConnectToServer reuses it.
        /// </summary>
        private void Disconnect()
        {
            if(this.isSockedConnected())
            {
                this.NativeGui.ShowBalloonTip(title: "Disconnected", text: this.Name, balloonTipIcon: BalloonTipIcon.Info);
                this.socketClient.Disconnect();
            }
        }
    }

    /// <summary>
    /// Lists the process names and bundle identifiers the host matches to recognize the target
    /// application.
    /// </summary>
    public class AuroraApplication : ClientApplication
    {
        private readonly string[] _processNames = {
           "Aurora HDR 2019",  "Aurora HDR 2018"
        };

        private readonly string[] _bundleNames = {
            "com.telmenia.aurorahdr2019",
            "com.telmenia.aurorahdr2019mas",
            "com.telmenia.aurorahdr2018",
            "com.telmenia.aurorahdr2018mas"
        };

        protected override string[] GetProcessNames()
        {
            return this._processNames;
        }

        protected override string[] GetBundleNames()
        {
            return this._bundleNames;
        }
    }
}
