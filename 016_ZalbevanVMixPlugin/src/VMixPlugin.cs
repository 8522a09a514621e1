/*
 * Connects the plugin to vMix over its TCP API and keeps a local copy of the vMix state that
 * commands, adjustments and action labels use. While the client application runs, a 3 s connection
 * timer retries Connect until it succeeds. On connect, the plugin requests the full XML state,
 * subscribes to activator events and starts a 1 s tracker that polls the input titles. Incoming
 * data is split into CRLF lines. Activator lines update VMixAppState in place, XMLTEXT lines
 * decide whether to request the full state again, and a "<vmix>" document replaces the state and
 * is passed to VMixCommandsHandler. Load must run first, and VMixAppState stays null until the
 * first "<vmix>" document has been parsed.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Timers;
    using System.Xml.Serialization;

    using SimpleTcp;

    using Math = System.Math;
    using Timer = System.Timers.Timer;

    // VMix Plugin instance
    public class VMixPlugin : Plugin
    {
        /// <summary>
        /// Port passed to VMixCommunicationService in InitVMixCommunicationService and written into
        /// its trace message.
        /// </summary>
        private const Int32 VMixTcpApiPort = 8099;

        /// <summary>
        /// Ticks every 1000 ms and sends a "vmix/inputs" XmlText query. It is started in the
        /// Connected handler and stopped in the Disconnected handler, so it only polls while a
        /// connection is up.
        /// </summary>
        private Timer _vMixAppStateTracker;
        /// <summary>
        /// Ticks every 3000 ms and makes one connect attempt per tick. It is restarted after a
        /// failed attempt or a disconnect, which makes it the reconnect loop.
        /// </summary>
        private Timer _connectionTimer;

        /// <summary>
        /// Receives the communication service when it is built in Load, and a new state object each
        /// time a full "&lt;vmix&gt;" document is parsed.
        /// </summary>
        private VMixCommandsHandler _vMixCommandsHandler;

        /// <summary>
        /// Public delegate fields, so subscribers attach with +=. InputsChanged fires after each
        /// full state load, DynamicFolderSelectedInputChanged from
        /// DynamicFolderSelectedInputChangedCaller, and PreviewChanged on an InputPreview activator
        /// event.
        /// </summary>
        public EventHandler<List<Input>> InputsChanged;
        public EventHandler<Input> DynamicFolderSelectedInputChanged;
        public EventHandler<Input> PreviewChanged;

        /// <summary>
        /// Written only through DynamicFolderSelectedInputChangedCaller. InputWheelTool reads it
        /// when it starts, then follows the change event.
        /// </summary>
        public Input DynamicFolderSelectedInput { get; private set; }

        public VMixCommunicationService VMixCommunicationService { get; private set; }

        /// <summary>
        /// Replaced as a whole by each parsed "&lt;vmix&gt;" document and changed field by field by
        /// activator events in between.
        /// </summary>
        public VMixAppState VMixAppState { get; private set; }

        public override void Load()
        {
            base.Load();

            // Both timers are created before the service and the client application handlers are
            // wired, because those handlers start and stop the timers.
            this._vMixAppStateTracker = new Timer(1000);
            this._vMixAppStateTracker.Elapsed += this.VMixAppStateTrackerOnElapsed;

            this._connectionTimer = new Timer(3000);
            this._connectionTimer.Elapsed += this.ConnectionTimerOnElapsed;

            this.InitVMixCommunicationService();

            // Built after InitVMixCommunicationService because it takes the service instance that
            // the method has just created.
            this._vMixCommandsHandler = new VMixCommandsHandler(this.VMixCommunicationService);

            this.ClientApplication.ApplicationStarted += this.OnApplicationStarted;
            this.ClientApplication.ApplicationStopped += this.OnApplicationStopped;

            // Covers a client application that is already running at load time. Otherwise the
            // first attempt waits for ApplicationStarted, and in both cases it runs only after the
            // first 3 s tick.
            if (this.ClientApplication.IsRunning())
            {
                this._connectionTimer.Start();
            }

            // Load PNG icons
            this.Info.Icon16x16 = EmbeddedResources.ReadImage(@"Zalbevan.VMixPlugin.Resources.PluginIcon16x16.png");
            this.Info.Icon32x32 = EmbeddedResources.ReadImage(@"Zalbevan.VMixPlugin.Resources.PluginIcon32x32.png");
            this.Info.Icon48x48 = EmbeddedResources.ReadImage(@"Zalbevan.VMixPlugin.Resources.PluginIcon48x48.png");
            this.Info.Icon256x256 = EmbeddedResources.ReadImage(@"Zalbevan.VMixPlugin.Resources.PluginIcon256x256.png");
        }

        /// <summary>
        /// Handles PauseInputs locally and delegates every other command name. Any exception,
        /// including the NullReferenceException raised before the first state has arrived, is
        /// logged and not rethrown.
        /// </summary>
        public override void RunCommand(String commandName, String parameter)
        {
            try
            {
                if (commandName == @"PauseInputs")
                {
                    foreach (var input in this.VMixAppState.Inputs)
                    {
                        // Sends one function per input in the current state. For example, key k1
                        // gives "Pause Input=k1".
                        this.VMixCommunicationService.SendVMixCommand(CommandType.Function, $"{@"Pause Input"}={input.Key}");
                    }

                    return;
                }

                this._vMixCommandsHandler.RunCommand(commandName, parameter);
            }
            catch (Exception ex)
            {
                Tracer.Error($"{@"VMix RunCommand error"}: {ex.Message}");
            }
        }

        /// <summary>
        /// InputBalance ignores parameter and always acts on the preview input. Other names go to
        /// VMixCommandsHandler. Errors such as a missing state or an out-of-range index are logged
        /// by the catch.
        /// </summary>
        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
            try
            {
                if (adjustmentName == @"InputBalance")
                {
                    // Preview is 1-based, so preview 3 selects Inputs[2].
                    var selectedInput = this.VMixAppState.Inputs[this.VMixAppState.Preview - 1];
                    // Each click moves the balance by 0.01, and the resulting balance is clamped to
                    // the range -1..1. For example, diff 5 gives +0.05 and diff 300 reaches at most
                    // 1.
                    selectedInput.Balance = Math.Min(Math.Max(selectedInput.Balance + 0.01 * diff, -1), 1);

                    // The new balance is stored locally before it is sent. InvariantCulture keeps
                    // a '.' decimal separator, so 0.05 is sent as "0.05" rather than "0,05" in
                    // comma locales.
                    this.VMixCommunicationService.SendVMixCommand(CommandType.Function, $"{"SetBalance"} {"Value"}={selectedInput.Balance.ToString(CultureInfo.InvariantCulture)}");
                }
                else
                {
                    this._vMixCommandsHandler.ApplyAdjustment(adjustmentName, parameter, diff);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error($"{@"VMix ApplyAdjustment error"}: {ex.Message}");
            }
        }

        // Send a command to the VMix communication service to request a vMix app state update.
        public void RequestAppState()
        {
            // The reply does not come back from this call. It arrives later through DataReceived
            // as a "<vmix>" line, which ProcessResponse deserializes.
            this.VMixCommunicationService.SendVMixCommand(CommandType.Xml, String.Empty);
        }

        // This is for user side input selection in dynamic folder
        public void DynamicFolderSelectedInputChangedCaller(Input selectedInput)
        {
            // The property is set before the event is raised, so handlers that read
            // DynamicFolderSelectedInput see the new value.
            this.DynamicFolderSelectedInput = selectedInput;
            this.DynamicFolderSelectedInputChanged?.Invoke(this, selectedInput);
        }

        public override PluginActionParameter[] GetActionParameterValues(String actionName)
        {
            // Only InstantReplayCommands gets a list built here. Every other action name uses the
            // base class values.
            if (actionName == @"InstantReplayCommands")
            {
                return GetInstantReplayActions();
            }

            return base.GetActionParameterValues(actionName);
        }

        // This method is called to retrieve the action image
        protected override Boolean TryGetActionImage(String actionName, String actionParameter, PluginImageSize imageSize, out BitmapImage image)
        {
            // Maps each of the seven category actions to an embedded icon. For example,
            // SelectInputCategoryRed loads "...Resources.Icons.ColorRed.png". Other actions use
            // the base class image.
            String colorName;

            switch (actionName)
            {
                case @"SelectInputCategoryAll":
                    colorName = "ColorGrey";
                    break;
                case @"SelectInputCategoryRed":
                    colorName = "ColorRed";
                    break;
                case @"SelectInputCategoryGreen":
                    colorName = "ColorGreen";
                    break;
                case @"SelectInputCategoryOrange":
                    colorName = "ColorOrange";
                    break;
                case @"SelectInputCategoryPurple":
                    colorName = "ColorPurple";
                    break;
                case @"SelectInputCategoryAqua":
                    colorName = "ColorAqua";
                    break;
                case @"SelectInputCategoryBlue":
                    colorName = "ColorBlue";
                    break;
                default:
                    return base.TryGetActionImage(actionName, actionParameter, imageSize, out image);
            }

            image = EmbeddedResources.ReadImage($"Zalbevan.VMixPlugin.Resources.Icons.{colorName}.png");
            return true;
        }

        protected override Boolean TryGetActionDisplayName(String actionName, String actionParameter, PluginImageSize imageSize, out String displayName)
        {
            // Returns false with an empty name until the first full state has been parsed, because
            // both labels read VMixAppState.
            if (this.VMixAppState == null)
            {
                displayName = String.Empty;
                return false;
            }

            switch (actionName)
            {
                case @"MasterVolume":
                {
                    // Label text is "Master Volume " followed by the rounded master volume.
                    displayName = $"{"Master Volume"} {VMixExtensions.Round(this.VMixAppState.Audio.Master.Volume)}";
                    return true;
                }
                case @"InputVolume":
                {
                    var selectedPreview = this.VMixAppState.GetSelectedPreview();

                    // A preview input of type "Blank" shows the word Blank in place of a volume
                    // figure.
                    displayName = $"{"Input Volume"} {(selectedPreview.Type != @"Blank" ? VMixExtensions.Round(selectedPreview.Volume).ToString() : "Blank")}";
                    return true;
                }
            }

            displayName = String.Empty;
            return false;
        }

        // Event handler for vMix application started
        private void OnApplicationStarted(Object sender, EventArgs e)
        {
            // Starting the timer does not connect at once. The first attempt runs on the next 3 s
            // tick.
            this._connectionTimer.Start();
        }

        // Event handler for vMix application stopped
        private void OnApplicationStopped(Object sender, EventArgs e)
        {
            // Errors from Disconnect are logged and then rethrown, so they reach the code that
            // raised ApplicationStopped.
            this.DisconnectVMixCommunicationService();
        }

        private void InitVMixCommunicationService()
        {
            Tracer.Trace($"{nameof(VMixPlugin)} {"initialize vMix communication service with"} {VMixTcpApiPort} {"port"}");

            // Built once in Load, with handlers attached once. The same instance is used for every
            // reconnect attempt.
            this.VMixCommunicationService = new VMixCommunicationService(VMixTcpApiPort);
            this.VMixCommunicationService.Connected += this.VMixCommunicationServiceConnected;
            this.VMixCommunicationService.Disconnected += this.VMixCommunicationServiceDisconnected;
            this.VMixCommunicationService.DataReceived += this.VMixCommunicationServiceDataReceived;
        }

        // Try to connect to the VMix communication service and log the response
        private Boolean TryConnectVMixCommunicationService()
        {
            try
            {
                Tracer.Trace($"{nameof(VMixPlugin)} {"connection vMix communication service to"} [{this.VMixCommunicationService.ServerIpPort}]");

                // Returns true when Connect does not throw. The work that follows a connection
                // happens in VMixCommunicationServiceConnected.
                this.VMixCommunicationService.Connect();

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error($"{nameof(VMixPlugin)} {"connection error"}: {ex.Message}");

                // A false result makes ConnectionTimerOnElapsed restart the timer for another
                // attempt.
                return false;
            }
        }

        // Try to disconnect to the VMix communication service and log the response if anything goes wrong
        private void DisconnectVMixCommunicationService()
        {
            try
            {
                Tracer.Trace($"{nameof(VMixPlugin)} {"disconnection vMix communication service from"} [{this.VMixCommunicationService.ServerIpPort}]");

                this.VMixCommunicationService.Disconnect();
            }
            catch (Exception ex)
            {
                Tracer.Error($"{nameof(VMixPlugin)} {"disconnection error"}: {ex.Message}");

                throw;
            }
        }

        // Event handler for vMix communication service connected
        // Send a command to the VMix communication service to request a vMix app state update.
        private void VMixCommunicationServiceConnected(Object sender, ClientConnectedEventArgs eArgs)
        {
            Tracer.Trace($"{nameof(VMixPlugin)} {"vMix communication service connected"} [{eArgs.IpPort}]");

            // The full state is requested before subscribing to ACTS, so that activator updates
            // have a state to apply to. Activator lines that arrive before the first "<vmix>" hit
            // a null state, and ProcessResponse logs the error.
            this.VMixCommunicationService.SendVMixCommand(CommandType.Xml, String.Empty);

            this.VMixCommunicationService.SendVMixCommand(CommandType.Subscribe, "ACTS");

            // Polling starts only after the subscription command has been sent.
            this._vMixAppStateTracker.Start();
        }

        // Event handler for vMix communication service disconnected
        // Stop the vMix app state timer and if the vMix application is running, reboot the connection timer to try to reconnect the service.
        private void VMixCommunicationServiceDisconnected(Object sender, ClientDisconnectedEventArgs eArgs)
        {
            Tracer.Trace($"{nameof(VMixPlugin)} {"vMix communication service disconnected"} [{eArgs.IpPort}]");

            // Stopping the tracker keeps XmlText queries from being sent with no connection.
            // Reconnecting is attempted only while the client application runs.
            this._vMixAppStateTracker.Stop();

            if (this.ClientApplication.IsRunning())
            {
                this._connectionTimer.Start();
            }
        }

        // Event handler for vMix communication service incoming data reception
        private void VMixCommunicationServiceDataReceived(Object sender, DataReceivedEventArgs eArgs)
        {
            try
            {
                var receivedString = Encoding.UTF8.GetString(eArgs.Data);

                Tracer.Trace($"{nameof(VMixPlugin)} {"vMix communication service data received"} [{eArgs.IpPort}] {receivedString}");

                // One received block can hold several CRLF-separated responses. Empty pieces are
                // dropped, and each remaining line is trimmed and handled on its own.
                var responseArr = receivedString.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var response in responseArr)
                {
                    this.ProcessResponse(response.TrimEnd());
                }
            }
            catch (Exception ex)
            {
                Tracer.Error($"{nameof(VMixPlugin)} {"error processing vMix communication service data"}: {ex.Message}");

                // Rethrows after logging. ProcessResponse catches its own errors, so this mostly
                // covers decoding and splitting.
                throw;
            }
        }

        // Logs VMix response and updates VMixAppState when receives an Activator event.
        private void ProcessResponse(String response)
        {
            try
            {
                // Dispatch is by prefix. A line that matches none of the three prefixes is
                // ignored.
                if (response.StartsWith("ACTS OK"))
                {
                    this.ProcessActivatorEvent(response);
                }
                else if (response.StartsWith("XMLTEXT OK"))
                {
                    // Removes the prefix and its trailing space. For example, "XMLTEXT OK CamA"
                    // leaves "CamA".
                    var rawInputData = response.Substring("XMLTEXT OK ".Length);

                    // vmix/inputs call responds with all inputs data on each call so we can skip call order by xml representative string comparison
                    if ((this.VMixAppState == null)
                        || !String.Join(String.Empty, this.VMixAppState.Inputs.Select(i => i.Title)).Equals(rawInputData))
                    {
                        // The titles are joined with no separator before the comparison. For
                        // example, titles "Cam" and "A" give "CamA". When there is no state yet or
                        // the strings differ, the full state is requested again.
                        this.RequestAppState();
                    }
                }
                else if (response.StartsWith("<vmix>"))
                {
                    // The whole state object is replaced, so activator changes made to the
                    // previous object are dropped. The handler then gets the new object, both
                    // volume images are refreshed and InputsChanged passes the new input list.
                    this.VMixAppState = DeserializeXml<VMixAppState>(response);

                    this._vMixCommandsHandler.SetVMixAppState(this.VMixAppState);

                    this.OnActionImageChanged(@"MasterVolume");
                    this.OnActionImageChanged(@"InputVolume");

                    this.InputsChanged?.Invoke(this, this.VMixAppState.Inputs);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error($"{"Error processing VMix response"}: {ex.Message}");
            }
        }

        // Parse ACTS response text based on documentation: https://forums.vmix.com/v2/index.php?/topic/24437-alteration-to-tcp-api/#comment-178869
        // ACTS Type Name Index [Value] [Value2] [Value3]
        // ACTS OK SourceChanged Input 1 2
        // ACTS OK InputPan Input 5b12a329-34eb-4771-bb3e-b0df86432354 0
        // ACTS OK MasterVolume 89.981
        // ACTS OK InputVolume Input1 0
        private void ProcessActivatorEvent(String rawString)
        {
            // Splits on single spaces. For "ACTS OK MasterVolume 89.981", segments[2] is
            // "MasterVolume" and segments[3] is "89.981". A missing segment throws, and
            // ProcessResponse logs it. Unknown names change nothing.
            var segments = rawString.Split(' ');

            switch (segments[2])
            {
                case "MasterVolume":
                {
                    // Only the MasterVolume, InputVolume and InputPreview cases refresh an action
                    // image. The other cases only update the state.
                    this.VMixAppState.Audio.Master.Volume = StringExtensions.ParseDouble(segments[3]).ToVolume();
                    this.OnActionImageChanged(@"MasterVolume");
                    break;
                }
                case @"MasterAudio":
                {
                    // The event reports whether audio is on, so Muted stores the negation. Every
                    // bus Audio case below does the same.
                    this.VMixAppState.Audio.Master.Muted = !VMixExtensions.ParseVMixBoolean(segments[3]);
                    break;
                }
                case @"BusAVolume":
                {
                    this.VMixAppState.Audio.BusA.Volume = StringExtensions.ParseDouble(segments[3]).ToVolume();
                    break;
                }
                case @"BusBVolume":
                {
                    this.VMixAppState.Audio.BusB.Volume = StringExtensions.ParseDouble(segments[3]).ToVolume();
                    break;
                }
                case @"BusCVolume":
                {
                    this.VMixAppState.Audio.BusC.Volume = StringExtensions.ParseDouble(segments[3]).ToVolume();
                    break;
                }
                case @"BusDVolume":
                {
                    this.VMixAppState.Audio.BusD.Volume = StringExtensions.ParseDouble(segments[3]).ToVolume();
                    break;
                }
                case @"BusEVolume":
                {
                    this.VMixAppState.Audio.BusE.Volume = StringExtensions.ParseDouble(segments[3]).ToVolume();
                    break;
                }
                case @"BusFVolume":
                {
                    this.VMixAppState.Audio.BusF.Volume = StringExtensions.ParseDouble(segments[3]).ToVolume();
                    break;
                }
                case @"BusGVolume":
                {
                    this.VMixAppState.Audio.BusG.Volume = StringExtensions.ParseDouble(segments[3]).ToVolume();
                    break;
                }
                case @"BusAAudio":
                {
                    this.VMixAppState.Audio.BusA.Muted = !VMixExtensions.ParseVMixBoolean(segments[3]);
                    break;
                }
                case @"BusBAudio":
                {
                    this.VMixAppState.Audio.BusB.Muted = !VMixExtensions.ParseVMixBoolean(segments[3]);
                    break;
                }
                case @"BusCAudio":
                {
                    this.VMixAppState.Audio.BusC.Muted = !VMixExtensions.ParseVMixBoolean(segments[3]);
                    break;
                }
                case @"BusDAudio":
                {
                    this.VMixAppState.Audio.BusD.Muted = !VMixExtensions.ParseVMixBoolean(segments[3]);
                    break;
                }
                case @"BusEAudio":
                {
                    this.VMixAppState.Audio.BusE.Muted = !VMixExtensions.ParseVMixBoolean(segments[3]);
                    break;
                }
                case @"BusFAudio":
                {
                    this.VMixAppState.Audio.BusF.Muted = !VMixExtensions.ParseVMixBoolean(segments[3]);
                    break;
                }
                case @"BusGAudio":
                {
                    this.VMixAppState.Audio.BusG.Muted = !VMixExtensions.ParseVMixBoolean(segments[3]);
                    break;
                }
                case @"InputPlaying":
                {
                    // segments[3] identifies the input through GetVMixListItem. segments[4] is
                    // parsed as an integer and cast to InputState.
                    var changedState = VMixAppState.Inputs.GetVMixListItem(segments[3]);
                    changedState.State = (InputState)Int32.Parse(segments[4]);
                    break;
                }
                case @"InputAudio":
                {
                    // Inverted like the master and bus cases, since the value reports audio on,
                    // not muted.
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).Muted = !VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"InputVolume":
                {
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).Volume = StringExtensions.ParseDouble(segments[4]).ToVolume();
                    this.OnActionImageChanged(@"InputVolume");
                    break;
                }
                case @"InputMasterAudio":
                {
                    // Bus routing flags store the parsed value directly, with no inversion. The
                    // same holds for every InputBus case and for Solo.
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).AudioBusses.MasterEnabled = VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"InputBusAAudio":
                {
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).AudioBusses.BusAEnabled = VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"InputBusBAudio":
                {
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).AudioBusses.BusBEnabled = VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"InputBusCAudio":
                {
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).AudioBusses.BusCEnabled = VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"InputBusDAudio":
                {
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).AudioBusses.BusDEnabled = VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"InputBusEAudio":
                {
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).AudioBusses.BusEEnabled = VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"InputBusFAudio":
                {
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).AudioBusses.BusFEnabled = VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"InputBusGAudio":
                {
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).AudioBusses.BusGEnabled = VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"InputSolo":
                {
                    this.VMixAppState.Inputs.GetVMixListItem(segments[3]).Solo = VMixExtensions.ParseVMixBoolean(segments[4]);
                    break;
                }
                case @"Overlay1":
                case @"Overlay2":
                case @"Overlay3":
                case @"Overlay4":
                case @"Overlay5":
                case @"Overlay6":
                {
                    // The overlay is looked up by the last character of its name, so Overlay3
                    // gives "3". For "ACTS OK Overlay2 5 1", overlay "2" gets InputNumber 5. An
                    // off value in segments[4] stores 0.
                    this.VMixAppState.Overlays.GetVMixListItem(segments[2].Last().ToString())
                        .InputNumber = VMixExtensions.ParseVMixBoolean(segments[4]) ? Int32.Parse(segments[3]) : 0;
                    break;
                }
                case @"InputPreview":
                {
                    // Preview holds vMix's 1-based number, so the event below passes
                    // Inputs[Preview - 1]. For example, preview 1 passes Inputs[0].
                    this.VMixAppState.Preview = Int32.Parse(segments[3]);
                    this.OnActionImageChanged(@"InputVolume");

                    this.PreviewChanged?.Invoke(this, this.VMixAppState.Inputs[this.VMixAppState.Preview - 1]);
                    break;
                }
            }
        }

        // Checks the XmlText state and sends next query
        private void VMixAppStateTrackerOnElapsed(Object sender, ElapsedEventArgs e)
        {
            // The tracker is stopped during the send and started again afterwards, so ticks do not
            // overlap and the next query comes a full second after this one.
            this._vMixAppStateTracker.Stop();
            this.VMixCommunicationService.SendVMixCommand(CommandType.XmlText, "vmix/inputs");

            this._vMixAppStateTracker.Start();
        }

        // Establish the communication with the TCP API server on timer period
        private void ConnectionTimerOnElapsed(Object sender, ElapsedEventArgs e)
        {
            // Stopped first, so a slow Connect does not overlap the next tick. On success the
            // timer stays stopped until the Disconnected handler starts it again.
            this._connectionTimer.Stop();

            if (!this.TryConnectVMixCommunicationService())
            {
                this._connectionTimer.Start();
            }
        }

        /// <summary>
        /// Creates a serializer on each call and reads through VMixXmlReader wrapped around the
        /// string. Both readers are disposed when the method returns.
        /// </summary>
        private static T DeserializeXml<T>(String xml)
        {
            var xmlSerializer = new XmlSerializer(typeof(T));

            using (var xmlReader = new StringReader(xml))
            {
                using (var reader = new VMixXmlReader(xmlReader))
                {
                    return (T)xmlSerializer.Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// Adds eight camera entries first, Replay A Camera 1 to Replay B Camera 4 (for example
        /// ReplayBCamera3 shown as "Replay B Camera 3"), then the fixed replay entries. All of them
        /// go in the "Replay Actions" group.
        /// </summary>
        private static PluginActionParameter[] GetInstantReplayActions()
        {
            const String replayActionGroup = @"Replay Actions";
            var parameters = new List<PluginActionParameter>();

            foreach (var camera in new[] { "A", "B" })
            {
                for (var i = 1; i <= 4; i++)
                {
                    parameters.Add(new PluginActionParameter($"Replay{camera}Camera{i}", $"Replay {camera} Camera {i}", replayActionGroup));
                }
            }

            parameters.Add(new PluginActionParameter(@"ReplayRecorded", @"Replay Recorded", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlay", @"Replay Play", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPause", @"Replay Pause", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayStopEvents", @"Replay Stop Events", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayStartRecording", @"Replay Start Recording", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayStopRecording", @"Replay Stop Recording", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayEvent", @"Replay Play Event", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayEventToOutput", @"Replay Play Event To Output", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayAllEvents", @"Replay Play All Events", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayAllEventsToOutput", @"Replay Play All Events To Output", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayLastEvent", @"Replay Play Last Event", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayLastEventToOutput", @"Replay Play Last Event To Output", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayNext", @"Replay Play Next", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayPrevious", @"Replay Play Previous", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayForward", @"Replay Play Forward", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayBackward", @"Replay Play Backward", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayMarkIn", @"Replay Mark In", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayMarkOut", @"Replay Mark Out", replayActionGroup));
            parameters.Add(new PluginActionParameter(@"ReplayPlayLastEvent", @"Replay Play Last Event", replayActionGroup));

            return parameters.ToArray();
        }
    }
}
