/*
 * Holds one SimpleTcpClient to a vMix TCP endpoint on the local machine and re-raises its connect,
 * disconnect and data events. Commands are written as text lines of the form "FUNCTION name
 * Value=..." ending in CR LF. Every public send helper ends in Send, which logs a failure through
 * Tracer and rethrows it to the caller.
 */
using System;
using System.Globalization;

namespace Zalbevan.VMixPlugin
{
    using System.Web;

    using SimpleTcp;

    public class VMixCommunicationService : IDisposable
    {
        private readonly SimpleTcpClient _vMixTcpClient;

        public event EventHandler<ClientConnectedEventArgs> Connected;

        public event EventHandler<ClientDisconnectedEventArgs> Disconnected;

        public event EventHandler<DataReceivedEventArgs> DataReceived;

        public string ServerIpPort => this._vMixTcpClient.ServerIpPort;

        public VMixCommunicationService(int port)
        {
            // Only the port is configurable; the host is always the loopback address.
            this._vMixTcpClient = new SimpleTcpClient($"127.0.0.1:{port}");
            // The forwarding lambdas read the events when they are raised, so handlers added after
            // construction still fire.
            this._vMixTcpClient.Events.Connected += (s, e) => this.Connected?.Invoke(s, e);
            this._vMixTcpClient.Events.Disconnected += (s, e) => this.Disconnected?.Invoke(s, e);
            this._vMixTcpClient.Events.DataReceived += (s, e) => this.DataReceived?.Invoke(s, e);
        }

        public void SendVMixCommand(CommandType commandType, string command)
        {
            // '+' is replaced by its URL-encoded form before the line is built, so a literal plus
            // sign in a value is sent encoded.
            command = command.Replace("+", HttpUtility.UrlEncode("+")).Replace("-", HttpUtility.UrlEncode("-"));
            // CommandType.Function gives "FUNCTION", so "Cut" goes out as "FUNCTION Cut" followed
            // by CR LF.
            var msg = commandType.ToString().ToUpper() + " " + command + "\r\n";
            this.Send(msg);
        }

        public void SendVMixParameterChange(string parameter, int value, string additionalQuery = "")
        {
            this.SendVMixParameterChange(parameter, value.ToString(CultureInfo.InvariantCulture), additionalQuery);
        }

        public void SendVMixParameterChange(string parameter, double value, string additionalQuery = "")
        {
            this.SendVMixParameterChange(parameter, value.ToString(CultureInfo.InvariantCulture), additionalQuery);
        }

        public void SendVMixParameterSet(string parameter, int value, string additionalQuery = "")
        {
            // Absolute value with no "+=" prefix: ("SetPosition", 0) gives "FUNCTION SetPosition
            // Value=0&" and CR LF. The '&' is written even when the query is empty.
            var msg = $"FUNCTION {parameter} Value={value}&{additionalQuery}\r\n";
            this.Send(msg);
        }

        public void Connect()
        {
            this._vMixTcpClient.Connect();
        }

        public void Disconnect()
        {
            this._vMixTcpClient.Disconnect();
        }

        public void Dispose()
        {
            this._vMixTcpClient.Dispose();
        }

        private void Send(string message)
        {
            try
            {
                this._vMixTcpClient.Send(message);
            }
            catch (Exception e)
            {
                Tracer.Error("VMixPlugin send error: " + e.Message);
                throw;
            }
        }

        private void SendVMixParameterChange(string parameter, string value, string additionalQuery = "")
        {
            // The URL-encoded "+=" before the value marks a relative change. For example,
            // SetVolume with -2 gives "Value=", then the encoded "+=", then "-2&".
            var msg = "FUNCTION " + parameter + " Value=" + HttpUtility.UrlEncode("+=") + value + "&" + additionalQuery + "\r\n";
            this.Send(msg);
        }
    }
}
