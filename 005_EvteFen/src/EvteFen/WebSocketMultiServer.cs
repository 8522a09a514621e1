/*
 * Hosts several WebSocket services on one port, each tied to a root path and backed by a message
 * handler whose public methods are called by name from JSON requests. Endpoints are registered
 * with AddEndpoint before Start, which picks a port, adds one listener service per endpoint, hands
 * each endpoint its service host, starts listening and may write the port to a file. A text
 * message flows from the listener into the endpoint's ProcessMessage, which deserializes it, finds
 * a matching handler method by reflection and runs it on a task. The result or error is serialized
 * and sent to every session on that path, and handlers can also push events through a notify
 * callback given to their Init method. Stop stops and clears all endpoints and then the server.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;

    using Newtonsoft.Json;

    using WebSocketSharp;
    using WebSocketSharp.Server;

    using EvteFen = Zalbevan.EvteFen;

    /// <summary>
    /// Owns the single WebSocketServer and the endpoint map shared by Start, Stop, AddEndpoint and
    /// RemoveEndpoint.
    /// </summary>
    public sealed class WebSocketMultiServer: EvteFenManagerBase, IDisposable
    {
        /// <summary>
        /// Reads 0 while no server exists, so it is only meaningful between a successful Start and
        /// Stop.
        /// </summary>
        public Int32 Port => this._webSocketServer?.Port ?? 0;

        /// <summary>
        /// Endpoints keyed by root path; Start turns each entry into a service at that path, so
        /// entries must exist before Start.
        /// </summary>
        private readonly DictionaryNoCase<WebSocketMultiServerEndpoint> _endpoints = new DictionaryNoCase<WebSocketMultiServerEndpoint>();

        /// <summary>
        /// Set by Start only when a port file name is given; deleted by Stop, and by RemoveEndpoint
        /// once the last endpoint is gone.
        /// </summary>
        private String _portFilePath;

        /// <summary>
        /// Null means not running; Start uses a non-null value to ignore repeated start requests.
        /// </summary>
        private WebSocketServer _webSocketServer;

        public WebSocketMultiServer(INativeApi nativeApi, EvteFen evteFen): base(nativeApi, evteFen)
        {
        }

        public Boolean Start(Int32 port, String portFileName)
        {
            try
            {
                Tracer.Trace("WebSocketMultiServer Host start requested");

                // A second Start while running reports success without re-reading endpoints or
                // changing the port.
                if (this._webSocketServer is { })
                {
                    Tracer.Warning($"WebSocketMultiServer Host is already running on port {this.Port}, ignoring start request");
                    return true;
                }

                // Starting with no endpoints would listen with no services, so it is refused and
                // reported as failure.
                if (this._endpoints.Count == 0)
                {
                    Tracer.Error("Failed to start, no endpoints registered");
                    return false;
                }

                // The requested port is replaced by the helper's result; a result of 0 is treated
                // as no usable port.
                port = EvteFenHelpers.GetFixedOrFreeTcpPort(port);
                if (port == 0)
                {
                    Tracer.Warning("Could not find a free port to use");
                    return false;
                }

                Tracer.Trace($"WebSocketMultiServer Host starting on port {port}..");

                this._webSocketServer = new WebSocketServer(port);
                this._webSocketServer.Log.EnableTraces();

                // Each endpoint gets a listener service at its root path whose initializer wires
                // the endpoint's ProcessMessage as the message callback, with no close callback.
                foreach (var endpoint in this._endpoints.Values)
                {
                    this._webSocketServer.AddWebSocketService<WebSocketMultiServerListener>(endpoint.RootPath,
                                                                                            x => x.Init(endpoint.ProcessMessage, null));

                    // The service host is fetched after registration and given to the endpoint,
                    // which uses its sessions to send responses and events; endpoints are started
                    // before the server begins listening.
                    var host = this._webSocketServer.WebSocketServices[endpoint.RootPath];
                    endpoint.Start(port, host, this.NativeApi, this.EvteFen);
                }

                this._webSocketServer.Start();

                // The port file is written after the server starts so Port already holds the bound
                // port.
                if (String.IsNullOrEmpty(portFileName) == false)
                {
                    this._portFilePath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "temp/tcp_ports/", portFileName);
                    IoHelpers.WriteTextFile(this._portFilePath, this.Port.ToString());
                }

                Tracer.Trace($"WebSocketMultiServer Host started on port {this.Port}");

                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error("WebSocketMultiServer Host Start Failed", exception);
                // Clearing the field lets a later Start try again instead of returning early as if
                // running.
                this._webSocketServer = null;
                return false;
            }
        }

        /// <summary>
        /// Endpoints are stopped and removed from the map before the server stops, so after Stop
        /// new endpoints must be added before Start can succeed again.
        /// </summary>
        public void Stop()
        {
            try
            {
                foreach (var endpoint in this._endpoints.Values)
                {
                    endpoint.Stop();
                }

                this._endpoints.Clear();

                if (this._webSocketServer is { })
                {
                    Tracer.Trace($"WebSocketMultiServer Host stopping of port {this.Port}..");

                    // The port file only exists if Start wrote one, so it is deleted only when a
                    // path was recorded.
                    if (String.IsNullOrEmpty(this._portFilePath) == false)
                    {
                        IoHelpers.DeleteFile(this._portFilePath);
                    }

                    this._webSocketServer.Stop();
                    this._webSocketServer = null;

                    Tracer.Trace("WebSocketMultiServer Host stopped");
                }
            }
            catch (Exception exception)
            {
                Tracer.Error("WebSocketMultiServer Host Stop Failed", exception);
            }
        }

        /// <summary>
        /// Only registers the endpoint; it gets a service and is started at the next Start. A
        /// duplicate root path keeps the first handler and still returns true.
        /// </summary>
        public Boolean AddEndpoint(WebSocketMultiServerMessageHandler messageHandler, String rootPath, String logDirectoryName, String portFileName = null)
        {
            try
            {
                Tracer.Trace($"Adding Websocket Endpoint '/{rootPath}'..");

                if (this._endpoints.TryGetValue(rootPath, out _) == true)
                {
                    Tracer.Warning("Endpoint already exist at this root path");
                    return true;
                }

                var endpoint = new WebSocketMultiServerEndpoint(messageHandler, rootPath, logDirectoryName, portFileName);
                this._endpoints[rootPath] = endpoint;

                Tracer.Trace($"Websocket Endpoint '/{rootPath}' added");
                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error($"Failed to add Websocket Endpoint '/{rootPath}'", exception);
                return false;
            }
        }

        /// <summary>
        /// Stops the endpoint, drops it from the map and removes its service from the running
        /// server. Missing entries only log warnings, so the result is true unless an exception
        /// occurs.
        /// </summary>
        public Boolean RemoveEndpoint(String rootPath)
        {
            try
            {
                Tracer.Trace($"Removing Websocket Endpoint '/{rootPath}'..");

                if (this._endpoints.TryGetValue(rootPath, out var endpoint) == true)
                {
                    endpoint.Stop();
                    this._endpoints.Remove(rootPath);
                }
                else
                {
                    Tracer.Warning("Failed to Remove Endpoint from List: Endpoint not found!");
                }

                if (this._webSocketServer.WebSocketServices.TryGetServiceHost(rootPath, out _))
                {
                    this._webSocketServer.WebSocketServices.RemoveService(rootPath);
                }
                else
                {
                    Tracer.Warning("Failed to Remove Endpoint from WebSocketServices: Endpoint not found!");
                }

                // The server's port file is removed once no endpoints remain, even though the
                // server itself keeps running.
                if (String.IsNullOrEmpty(this._portFilePath) == false && this._endpoints.Count == 0)
                {
                    IoHelpers.DeleteFile(this._portFilePath);
                }

                Tracer.Trace($"Websocket Endpoint '/{rootPath}' removed");
                return true;
            }
            catch (Exception exception)
            {
                Tracer.Error($"Failed to remove Websocket Endpoint '/{rootPath}'", exception);
                return false;
            }
        }

        /// <summary>
        /// Disposal is the same as Stop; there is no finalizer work to run.
        /// </summary>
        public void Dispose()
        {
            this.Stop();
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// websocket-sharp creates a behavior instance per session; the initializer passed at
        /// registration calls Init on each one, so the callbacks are set before messages arrive.
        /// </summary>
        private class WebSocketMultiServerListener: WebSocketBehavior
        {
            private Func<String, String> _onMessageCallback;
            private Action _onCloseCallback;


            public void Init(Func<String, String> onMessageCallback, Action onCloseCallback)
            {
                this._onMessageCallback = onMessageCallback;
                this._onCloseCallback = onCloseCallback;
            }

            #region WebSocketBehavior

            protected override void OnOpen()
            {
                Tracer.Trace("Client Websocket Connected");
            }

            protected override void OnClose(CloseEventArgs e)
            {
                Tracer.Trace($"Client Websocket Closed - Reason: '{e.Reason}' Code: '{e.Code}' Clean: '{e.WasClean.ToString()}'");
                this._onCloseCallback?.Invoke();
            }

            protected override void OnError(WebSocketSharp.ErrorEventArgs e)
            {
                Tracer.Trace($"Client Websocket Had Error: '{e.Message}' Exception: {e.Exception?.GetType()?.Name} - {e.Exception?.Message}");
            }

            /// <summary>
            /// Only text frames are dispatched. A non-null callback result is sent back to this
            /// session alone, while null means the reply will come later through the endpoint's
            /// broadcast.
            /// </summary>
            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                {
                    var clientInMessage = "OnMessage In:  " + e.Data.GetExtract();
                    Tracer.Trace(clientInMessage);

                    var message = this._onMessageCallback?.Invoke(e.Data);
                    if (message != null)
                    {
                        var clientOutMessage = "OnMessage Out: " + message.GetExtract();
                        Tracer.Trace(clientOutMessage);
                        this.Send(message);
                    }

                    return;
                }

                // Binary and ping messages are only logged and get no reply.
                if (e.IsBinary)
                {
                    Tracer.Trace($"Client Websocket sent '{e.RawData.Length}'-byte Binary Message");
                    return;
                }

                if (e.IsPing)
                {
                    Tracer.Trace("Client Websocket Ping");
                    return;
                }

                Tracer.Trace("OnMessage Unsupported Message Type");
            }

            #endregion WebSocketBehavior
        }


        /// <summary>
        /// Binds one handler object to one root path and turns JSON requests into reflected method
        /// calls and JSON responses.
        /// </summary>
        private class WebSocketMultiServerEndpoint
        {
            private readonly WebSocketMultiServerMessageHandler _messageHandler;
            /// <summary>
            /// Assigned in Start; SendResponse sends through its sessions, so nothing can be sent
            /// before Start.
            /// </summary>
            private WebSocketServiceHost _host;

            private readonly String _logDirectoryName;
            /// <summary>
            /// Stays null unless logging is enabled and a directory name was given, which makes
            /// WriteMessageToFile do nothing.
            /// </summary>
            private String _logDirectoryPath;

            private readonly String _portFileName;
            /// <summary>
            /// Separate from the server's port file: this one lives in the temp directory and is
            /// removed by this endpoint's Stop.
            /// </summary>
            private String _portFilePath;

            public String RootPath { get; }

            /// <summary>
            /// Shared by request deserialization and response serialization, with type names turned
            /// off.
            /// </summary>
            private readonly WebSocketJsonSerializerSettings _jsonSerializerSettings = new WebSocketJsonSerializerSettings();


            public WebSocketMultiServerEndpoint(WebSocketMultiServerMessageHandler messageHandler, String rootPath, String logDirectoryName, String portFileName)
            {
                this.RootPath = rootPath;
                this._messageHandler = messageHandler;
                this._logDirectoryName = logDirectoryName;
                this._portFileName = portFileName;
            }

            public void Start(Int32 port, WebSocketServiceHost host, INativeApi nativeApi, EvteFen evteFen)
            {
                try
                {
                    Tracer.Trace("WebSocketMultiServer EndPoint Host '/" + this.RootPath + "' Starting ..");

                    // The log directory is deleted at start so each run only holds its own message
                    // files; it is recreated when the first message is written.
                    if (WebSocketMultiServerHelpers.IsLoggingEnabled())
                    {
                        if (this._logDirectoryName.IsNullOrEmpty() == false)
                        {
                            this._logDirectoryPath = Path.Combine(Tracer.GetLogFileDirectory(), this._logDirectoryName);
                            IoHelpers.DeleteDirectory(this._logDirectoryPath);
                        }
                    }

                    if (this._portFileName.IsNullOrEmpty() == false)
                    {
                        // A per-endpoint port file is written only for a positive port and a
                        // non-empty file name.
                        if (port > 0)
                        {
                            this._portFilePath = Path.Combine(Helpers.GetZalbevanTempDirectory(), this._portFileName);
                            IoHelpers.WriteTextFile(this._portFilePath, port.ToString());
                        }
                    }

                    // The host is stored before the handler is initialized so events sent from
                    // Init or handler Start can reach the sessions.
                    this._host = host;

                    // Handlers get this callback to push events; each call becomes a response with
                    // Id 0 sent to every session on this path.
                    var notifyProxy = new Action<String, Object>((eventName, eventPayload) => { this.SendEvent(eventName, eventPayload); });
                    // Init is called by name with the native API, the EvteFen object and the
                    // notify callback, then the handler is started; any failure is logged and
                    // swallowed so other endpoints still start.
                    this._messageHandler.InvokeMethod("Init", nativeApi, evteFen, notifyProxy);
                    this._messageHandler.Start();

                    Tracer.Trace("WebSocketMultiServer EndPoint Host '/" + this.RootPath + "' Started");
                }
                catch (Exception exception)
                {
                    Tracer.Error(exception, "WebSocketMultiServer EndPoint Host '/" + this.RootPath + "' Start Failed");
                }
            }

            public void Stop()
            {
                try
                {
                    Tracer.Trace("WebSocketMultiServer EndPoint Host '/" + this.RootPath + "' Stopping ..");

                    // The handler is stopped before Uninit is called by name with all-null
                    // arguments.
                    this._messageHandler.Stop();
                    this._messageHandler.InvokeMethod("Uninit", null, null, null);

                    if (String.IsNullOrEmpty(this._portFilePath) == false)
                    {
                        IoHelpers.DeleteFile(this._portFilePath);
                    }

                    Tracer.Trace("WebSocketMultiServer EndPoint Host '/" + this.RootPath + "' Stopped");
                }
                catch (Exception exception)
                {
                    Tracer.Error(exception, "WebSocketMultiServer EndPoint Host '/" + this.RootPath + "' Stop Failed");
                }
            }

            /// <summary>
            /// Returns null when a method was found and dispatched, and a serialized error response
            /// when the request fails before dispatch.
            /// </summary>
            public String ProcessMessage(String message)
            {
                MethodInfo method = null;
                String responseString;
                WebSocketMultiServerRequest request = null;

                try
                {
                    request = this.DeserializeRequest<WebSocketMultiServerRequest>(message);

                    // A response time of -1 marks the logged file as received.
                    this.WriteMessageToFile(request.Id, request.Name, message, -1);

                    // A candidate must be public, an instance method, match the request name
                    // through EqualsNoCase, take exactly one WebSocketMultiServerRequest and
                    // declare Object as its return type; the first such method wins. A method
                    // declared to return Boolean does not match.
                    method = this._messageHandler.GetType()
                                                 .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                                                 .Where(m =>
                                                 {
                                                     var mParams = m.GetParameters();
                                                     var hasName = m.Name.EqualsNoCase(request.Name);
                                                     var hasParams = mParams.Length == 1 && typeof(WebSocketMultiServerRequest) == mParams[0].ParameterType;
                                                     var hasReturn = typeof(Object) == m.ReturnType;
                                                     return hasName && hasParams && hasReturn;
                                                 })
                                                 .FirstOrDefault();

                    // An unknown name becomes an error response returned straight to the sender
                    // rather than broadcast.
                    if (null == method)
                    {
                        throw new ZalbevanException(
                            $"Method '{this.RootPath}::{request.Name}' Not Found!",
                            ZalbevanErrorCodes.Generic);
                    }

                    // The method runs on a task, so its outcome is sent later by ExecuteMethod and
                    // nothing is returned here.
                    this.ExecuteMethod(request, method);
                    responseString = null;
                }
                catch (TargetInvocationException exception)
                {
                    // Reflection wraps thrown exceptions, so the inner one is reported to keep the
                    // real message and error code.
                    responseString = this.GetErrorResponseString(request, exception.InnerException ?? exception);
                }
                catch (Exception exception)
                {
                    // If deserialization itself failed, request is still null and the error
                    // response carries Id -1 and an empty name.
                    responseString = this.GetErrorResponseString(request, exception);
                }

                return responseString;
            }

            /// <summary>
            /// Runs the handler method without waiting; the response is always passed to
            /// SendResponse, which sends it to every session on this path, not only the requester.
            /// </summary>
            private void ExecuteMethod(WebSocketMultiServerRequest request, MethodInfo method)
            {
                _ = Task.Factory.StartNew(() =>
                {
                    Object foo = null;
                    Boolean ok;
                    WebSocketMultiServerResponse response = null;

                    try
                    {
                        Tracer.Trace($"ExecuteMethod - {this.RootPath} - {request.Name}");

                        // The request is the single argument, matching the signature filter in
                        // ProcessMessage.
                        foo = method.Invoke(this._messageHandler, new Object[] { request });
                        // A null result is reported as a failed call, since the client waits for a
                        // reply.
                        if (null == foo)
                        {
                            // this should never happen because methods invoked from the client will always return
                            // We Should return an error to the client as it is expecting a response
                            response = this.GetErrorResponse(request, new ZalbevanException($"ExecuteMethod - {this.RootPath} - method call failed"));
                        }
                        else if (foo is Boolean)
                        {
                            // A Boolean result of false becomes an error response; true is sent as
                            // the data value true.
                            ok = (Boolean)foo;
                            response = ok
                                ? new WebSocketMultiServerResponse(request, foo)
                                : this.GetErrorResponse(request, new ZalbevanException($"ExecuteMethod - {this.RootPath} - method call failed"));
                        }
                        else
                        {
                            // Any other non-null result is sent as the response data.
                            response = new WebSocketMultiServerResponse(request, foo);
                        }
                    }
                    catch (TargetInvocationException exception)
                    {
                        // Unwraps reflection's wrapper so the handler's own exception is reported.
                        response = this.GetErrorResponse(request, exception.InnerException ?? exception);
                    }
                    catch (Exception exception)
                    {
                        response = this.GetErrorResponse(request, exception);
                    }

                    this.SendResponse(response);
                });
            }

            /// <summary>
            /// Events use Id 0 and a zero response time, so they are logged with the Send suffix
            /// and skip the delay trace.
            /// </summary>
            public void SendEvent(String name, Object data)
            {
                Tracer.Trace("WebSocketMultiServer EndPoint Event: '" + this.RootPath + "' SendEvent '" + name + "'");

                var response = new WebSocketMultiServerResponse(0, name, data);
                this.SendResponse(response);
            }

            private void SendResponse(WebSocketMultiServerResponse response)
            {
                try
                {
                    // Only responses tied to a request have a positive response time, so only
                    // those log their delay.
                    if (response.ResponseTime > 0)
                    {
                        Tracer.Trace($"WebSocketMultiServer Endpoint '{this.RootPath}' Send Response: Id={response.Id}, Name={response.Name}, Delay={response.ResponseTime}");
                    }

                    var responseString = this.SerializeResponse(response);
                    // A non-negative response time marks the logged file as sent.
                    this.WriteMessageToFile(response.Id, response.Name, responseString, response.ResponseTime);

                    // The same text goes to every open session of this path's host.
                    foreach (var websocket in this._host.Sessions.Sessions)
                    {
                        websocket.Context.WebSocket.Send(responseString);
                    }
                }
                catch (Exception exception)
                {
                    Tracer.Warning(exception, $"WebSocketMultiServer '{this.RootPath}' Send Response Failed");
                }
            }

            /// <summary>
            /// Returns null if building or serializing the error fails, in which case the listener
            /// sends nothing.
            /// </summary>
            private String GetErrorResponseString(WebSocketMultiServerRequest request, Exception ex)
            {
                try
                {
                    var response = this.GetErrorResponse(request, ex);
                    return this.SerializeResponse(response);
                }
                catch (Exception exception)
                {
                    Tracer.Warning(exception, "WebSocketMultiServer '" + this.RootPath + "' Get Error Response Failed");
                    return null;
                }
            }

            private WebSocketMultiServerResponse GetErrorResponse(WebSocketMultiServerRequest request, Exception ex)
            {
                try
                {
                    Tracer.Warning("WebSocketMultiServer '" + this.RootPath + "' Handling Failed Request", ex);

                    // Uses the ZalbevanException error code when present, otherwise -1; the
                    // message comes from the exception.
                    return new WebSocketMultiServerResponse(request, ex.Message, (ex as ZalbevanException)?.ErrorCode ?? -1);
                }
                catch (Exception exception)
                {
                    Tracer.Warning(exception, "WebSocketMultiServer '" + this.RootPath + "' Get Error Response Failed");
                    return null;
                }
            }

            /// <summary>
            /// Writes one file per message, named by time, six-digit id, cleaned name and
            /// direction; failures only log a warning.
            /// </summary>
            private void WriteMessageToFile(Int32 messageId, String messageName, String message, Int64 responseTime)
            {
                if (String.IsNullOrEmpty(this._logDirectoryPath))
                {
                    return;
                }

                try
                {
                    // For id 42, name "get/status" and response time -1, the name ends in
                    // "_000042_get_status_Recv.json", because the id is padded to six digits and
                    // '/' is an invalid file name character.
                    var filePath = Path.Combine(this._logDirectoryPath, $"{Tracer.GetDateTime()}_{messageId:000000}_{GetFileNamePart(messageName)}_{(responseTime < 0 ? "Recv" : "Send")}.json");

                    IoHelpers.EnsureDirectoryExists(this._logDirectoryPath);
                    File.WriteAllText(filePath, message);
                }
                catch (Exception exception)
                {
                    Tracer.Warning(
                        exception,
                        $"Failed to write message to file {this.RootPath} [{messageId}] {messageName} ({responseTime}ms)");
                }
            }

            /// <summary>
            /// Null or empty names come back unchanged, giving an empty name part.
            /// </summary>
            private static String GetFileNamePart(String value)
            {
                if (String.IsNullOrEmpty(value))
                {
                    return value;
                }

                var invalidChars = Path.GetInvalidFileNameChars();
                // Each invalid character is replaced one for one, so the length stays the same.
                return new String(value.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
            }

            private String SerializeResponse(Object response) => JsonConvert.SerializeObject(response, this._jsonSerializerSettings);

            private T DeserializeRequest<T>(String request) => JsonConvert.DeserializeObject<T>(request, this._jsonSerializerSettings);


            /// <summary>
            /// Keeps the base settings but turns off type names in the JSON.
            /// </summary>
            private class WebSocketJsonSerializerSettings: ZalbevanJsonSerializerSettings
            {
                public WebSocketJsonSerializerSettings()
                {
                    this.TypeNameHandling = TypeNameHandling.None;
                }
            }
        }


        /// <summary>
        /// The shape sent to clients for replies, errors and events.
        /// </summary>
        private class WebSocketMultiServerResponse
        {
            public Int32 Id { get; set; }
            public String Name { get; set; }
            public Int64 ResponseTime { get; set; }
            public Object Data { get; set; }
            public Boolean Failed { get; set; }
            public Int32 ErrorCode { get; set; }
            /// <summary>
            /// Starts empty so successful responses serialize an empty string rather than null.
            /// </summary>
            public String ErrorMessage { get; set; } = "";


            public WebSocketMultiServerResponse(Int32 id, String name, Object data)
            {
                this.Id = id;
                this.Name = name;
                this.Data = data;
            }

            public WebSocketMultiServerResponse(WebSocketMultiServerRequest request)
            {
                // A null request gives Id -1, an empty name and a response time of 0.
                this.Id = request?.Id ?? -1;
                this.Name = request?.Name ?? "";
                // Converts elapsed ticks to milliseconds: a request created 2,500,000 ticks
                // earlier gives 2,500,000 / 10,000 = 250.
                this.ResponseTime = request == null ? 0 : (DateTime.Now.Ticks - request.CreatedTicks) / TimeSpan.TicksPerMillisecond;
            }

            public WebSocketMultiServerResponse(WebSocketMultiServerRequest request, Object data)
                : this(request)
            {
                this.Data = data;
            }

            public WebSocketMultiServerResponse(WebSocketMultiServerRequest request, String errorMessage, Int32 errorCode)
                : this(request)
            {
                // Error responses keep the request's Id, name and timing, so a client can match a
                // failure to its request.
                this.Failed = true;
                this.ErrorMessage = errorMessage;
                this.ErrorCode = errorCode;
            }
        }
    }
}
