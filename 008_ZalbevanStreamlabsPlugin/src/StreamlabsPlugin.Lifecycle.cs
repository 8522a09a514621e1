namespace Zalbevan.StreamlabsPlugin
{
    using Zalbevan;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SLOBSharp.Client;
    using SLOBSharp.Domain;
    using SLOBSharp.Domain.Services;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;

    public partial class StreamlabsPlugin : Plugin
    {
        public event ImageChangedEventHandler ImageChanged
        {
            add { this.imageChangedHandler += value; }
            remove { this.imageChangedHandler -= value; }
        }

        internal StreamlabsPipesApi PipesApi { get; set; }

        public string LatestSourceName { get; set; }

        #region CurrentValuesStuff

        private string CurrentStreamingState
        {
            get => this._currentStreamingState;
            set
            {
                // Each state setter stores the value and then asks the matching action group to
                // redraw; assigning the same value still triggers a redraw.
                this._currentStreamingState = value;
                this.OnActionImageChanged("streaming-group", null);
            }
        }

        private string CurrentRecordingState
        {
            get => _currentRecordingState;
            set
            {
                this._currentRecordingState = value;
                this.OnActionImageChanged("recording-group", null);
            }
        }

        private bool IsCurrentStudioModeOn
        {
            get => _isCurrentStudioModeOn;
            set
            {
                this._isCurrentStudioModeOn = value;
                this.OnActionImageChanged("studio-mode", null);
            }
        }

        private string CurrentReplayBufferState
        {
            get => this._currentReplayBufferState;
            set
            {
                this._currentReplayBufferState = value;
                // The started flag is derived from the state string before the image refresh, so
                // redraw code reading IsCurrentReplayBufferStarted sees the new value.
                IsCurrentReplayBufferStarted = IsReplayBufferOn(_currentReplayBufferState);
                this.OnActionImageChanged("replay-buffer-group", null);
            }
        }
        private bool IsCurrentReplayBufferStarted { get; set; } = false;

        #endregion CurrentValuesStuff

        public override bool UsesApplicationApiOnly => true;
        public override bool HasNoApplication => true;

        #region Overrides

        public event ImageChangedEventHandler SourcesImageChanged
        {
            add { this.sourcesChangedHandler += value; }
            remove { this.sourcesChangedHandler -= value; }
        }

        public StreamlabsPlugin()
        {
            // Lookup set built once from the static SpecialSources list.
            this.HashSpecialSources = new HashSet<string>(StreamlabsPlugin.SpecialSources);
            this.sceneColLock = new object();
            this.firstStartLock = new object();
            this._parametersFileLocker = new object();
            this._sceneIdToName = new Dictionary<string, string>();
            this._sourceIdToName = new Dictionary<string, string>();
            this.SourcesDataTree = new DictionaryNoCase<SceneSource>();
            this.AudioDataTree = new DictionaryNoCase<SceneSource>();
        }

        public override void Load()
        {
            // Seeds the tracked ids from processes already running when the plugin loads, so
            // TryInitApi below can connect at once if the application was started first.
            list_pids = new List<int>();
            Process[] processes = Process.GetProcessesByName("Streamlabs OBS");
            for (int i = 0; i < processes.Length; i++)
            {
                AddProcessIdToRunningList(processes[i].Id);
            }

            this.ClientApplication.ApplicationStarted += this.OnApplicationStarted;
            this.ClientApplication.ApplicationInstanceStarted += this.OnApplicationInstanceStarted; // Application process has been started - child instance
            this.ClientApplication.ApplicationInstanceStopped += this.OnApplicationInstanceStopped;
            this.ClientApplication.ApplicationStopped += this.OnApplicationStopped;
            this.ConnectionForSubscription += this.OnReadyToSubscribeForEvents;

            this.DrawSupergroupIcons();

            base.Load();

            // Runs after the event handlers are attached and base.Load, so a connection made here
            // has the client events wired already.
            this.TryInitApi();

            return;
        }
        private void DrawSupergroupIcons()
        {
            PluginInfo info = this.Info;

            info.Icon48x48 = EmbeddedResources.ReadImage("Zalbevan.StreamlabsPlugin.Resources.supergroup48.png");
            this.Info.Icon16x16 = EmbeddedResources.ReadImage("Zalbevan.StreamlabsPlugin.Resources.supergroup16.png");
            this.Info.Icon256x256 = EmbeddedResources.ReadImage("Zalbevan.StreamlabsPlugin.Resources.supergroup256.png");
            this.Info.Icon32x32 = EmbeddedResources.ReadImage("Zalbevan.StreamlabsPlugin.Resources.supergroup32.png");
        }

        protected virtual void OnPipeConnectionIsReady()
        {
            // Plugin Status UpdatePluginStatus
            UpdatePluginStatus("ConnectionReady", true);
            // Raised with null sender and args; handlers must not rely on either.
            this.readyToConnectHandler?.Invoke(null, null);
        }

        public void OnReadyToSubscribeForEvents(object s, EventArgs e)
        {
            Tracer.Trace("Recieved event [OnReadyToSubscribeForEvents] --> Subscribing now.");
            this.ActivateSubscription();
        }

        public override void Unload()
        {
            Tracer.Trace("Streamlabs Unload");
            this.ClientApplication.ApplicationStarted -= this.OnApplicationStarted;
            this.ClientApplication.ApplicationInstanceStarted -= this.OnApplicationInstanceStarted;
            this.ClientApplication.ApplicationInstanceStopped -= this.OnApplicationInstanceStopped;
            this.ClientApplication.ApplicationStopped -= this.OnApplicationStopped;
            this.ConnectionForSubscription -= this.OnReadyToSubscribeForEvents;
            this.CloseApplicationConnectionOnExit();
            base.Unload();
        }

        #endregion Overrides

        private void OnApplicationStarted(object s, ClientApplicationChangedEventArgs e)
        {
            // Reset list of process_ids
            list_pids = new List<int>();

            Tracer.Trace(string.Format("Streamlab OBS Main Application [OnApplicationStarted], Current Process Id: {0}, total child pids list: {1}", e?.ProcessId, list_pids.Count));
            if (e != null)
            {
                this.AddProcessIdToListAndTryInitApi(e.ProcessId);
            }
        }

        /// <summary>
        /// A process has been started with a parameter, the Application Instance is started as an indication 
        /// </summary>
        private void OnApplicationInstanceStarted(object s, ClientApplicationChangedEventArgs e)
        {
            Tracer.Trace(string.Format("Streamlab OBS Main Application Instance [OnApplicationInstanceStarted], Current Process Id: {0}, total pids list: {1}", e?.ProcessId, list_pids.Count));
            if (e != null)
            {
                this.AddProcessIdToListAndTryInitApi(e.ProcessId);
            }
        }

        private void OnApplicationInstanceStopped(object s, ClientApplicationChangedEventArgs e)
        {
            Tracer.Trace(string.Format("Method: [{0}], Current Process Id: [{1}], total pids list: [{2}]", nameof(OnApplicationInstanceStopped), e?.ProcessId, list_pids.Count));
            if (e != null)
            {
                RemoveProcessIdFromRunningList(e.ProcessId);
            }
        }

        private void OnApplicationStopped(object s, ClientApplicationChangedEventArgs e)
        {
            // Dereferences e without a null check, unlike the other application handlers.
            Tracer.Trace(string.Format("Method: [{0}], Parent Process Id [{1}], total pids list: [{2}]", nameof(OnApplicationStopped), e.ProcessId, list_pids.Count));
            this.UpdatePluginStatus("disconnected", false);
            this.CloseApplicationConnectionOnExit();
        }

        private void AddProcessIdToListAndTryInitApi(int processId)
        {
            AddProcessIdToRunningList(processId);
            // Once a connection is active, new process ids are still recorded but no further init
            // is attempted.
            if (IsSubscriptionActivated)
            {
                return;
            }

            this.TryInitApi();
        }

        private void TryInitApi()
        {
            int count = list_pids.Count;
            var initial_pids_range = 4;

            // Connection starts only once more than four application processes are tracked; with
            // four or fewer, nothing is initialised and a later process event retries.
            if (count <= initial_pids_range)
            {
                return;
            }

            // The flag is set before InitSapi runs, so further process starts seen by
            // AddProcessIdToListAndTryInitApi return early and do not build a second PipesApi.
            lock (this.firstStartLock)
            {
                IsSubscriptionActivated = true;
            }

            this.InitSapi();
        }

        private void InitSapi()
        {
            Tracer.Trace("Try init api");
            this.PipesApi = new StreamlabsPipesApi();
            // Device initialisation runs on a thread-pool task and is not awaited, so InitSapi
            // returns before the pipe data is loaded; exceptions inside the task are not observed
            // here.
            Task.Run(async () =>
            {
                await this.InitDeviceWithStreamlabsData();
            });
            Tracer.Trace("Inniting api finished");
        }

        private static void AddProcessIdToRunningList(int id)
        {
            // Duplicate ids are skipped and only logged, so the count reflects distinct processes.
            if (!list_pids.Contains(id))
            {
                try
                {
                    list_pids.Add(id);
                }
                catch(Exception ex)
                {
                    Tracer.Warning(ex, string.Format("Not added id to list_pids: [{0}]", id));
                }
            }
            else
            {
                Tracer.Warning(string.Format("Id [{0}] is already exists in list_pids", id));
            }
        }

        private static void RemoveProcessIdFromRunningList(int id)
        {
            // Removing an id that is not tracked only logs a warning.
            if (list_pids.Contains(id))
            {
                try
                {
                    list_pids.Remove(id);
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, string.Format("Exception while removing id [{0}] from list_pids", id));
                }
            }
            else
            {
                Tracer.Warning(string.Format("Id [{0}] is already removed from list_pids", id));
            }
        }

        private void CloseApplicationConnectionOnExit()
        {
            // Clears cached scenes, sources and mixers and the tracked ids before the controls are
            // redrawn, so the redraw below shows no stale entries.
            DynamicScenesParams = null;
            this.DynamicSourcesParams = null;
            this.SetDynamicMixersParams(null);
            list_pids = new List<int>();

            string commandName = StreamlabsPlugin.ClientConnectedNotificationKeyName;
            string parameter = string.Empty;

            // Reset Dials icons
            this.ExecuteGenericAction(commandName, parameter, 0);

            // The connection is torn down only when one was started, and the flag is cleared under
            // the same lock used to set it, so a later TryInitApi may connect again.
            if (IsSubscriptionActivated)
            {
                lock (this.firstStartLock)
                {
                    IsSubscriptionActivated = false;
                }
                this.CloseClientConnection();
            }

            // On disconnection, before Plugin Unload() clears Plugin resources
            this.OnActionImageChanged("stream-group", null);
            // These refreshes have to happen while plugin resources still exist; Unload calls this
            // method before base.Unload.
            this.OnActionImageChanged("streaming-group", null);
            this.OnActionImageChanged("replay-buffer-group", null);
            this.OnActionImageChanged("recording-group", null);
            this.OnActionImageChanged("studio-mode", null);
            this.sourcesChangedHandler?.Invoke(null, null);

            // Tells the host that the action lists changed, so controls built from the dynamic
            // scenes and sources are rebuilt from the now empty data.
            base.PluginActionsChanged(true, true);

            this.DisposeRecordingTimer();
        }

        #region Init & Subscription
        private async Task InitDeviceWithStreamlabsData()
        {
            await this.CheckPipeAndConnectivity().ConfigureAwait(false);
        }
        #endregion Init & Subscription End

        // Not built: CanConnect stands twice, and .5's, which warms the pipe up, is the one built.
#if STREAMLABS_CANCONNECT_STUB
        private async Task<bool> CanConnect()
        {
            Tracer.Trace("CanConnect");

            return true;
        }
#endif

        private void ActivateSubscription()
        {
            ((SlobsPipeClient)this.PipesApi.slobsPipeClient).SubscriptionResponseReaded += this.ClientSubscriptionResponseReceived;
            this.PipesApi.InitSubscriptionOnEvents();
            this.InitRecordingTimer();
            // Raising with null sender and args makes listeners reload the source images for the
            // new connection.
            this.sourcesChangedHandler?.Invoke(null, null);
        }

        private void DeactivateSubscription()
        {
            // Safe to call when no pipe client exists; nothing is detached then.
            if (this.PipesApi?.slobsPipeClient != null)
            {
                Tracer.Trace("Unregister from ResponseReceived");
                try
                {
                    ((SlobsPipeClient)this.PipesApi.slobsPipeClient).SubscriptionResponseReaded -= this.ClientSubscriptionResponseReceived;
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "Cannot unregister Client Response Received. [" + ex.Message);
                }
            }
        }

        private void CloseClientConnection()
        {
            Tracer.Trace($"Closing client connection, is api null = [{this.PipesApi == null}].");
            if (this.PipesApi != null)
            {
                // The handler is detached before the client is disposed, so no responses reach
                // ProcessResponse from a disposed client.
                this.DeactivateSubscription();
                this.PipesApi.Dispose();
                // Setting PipesApi to null makes a repeated close a no-op and makes InitSapi
                // create a fresh instance.
                this.PipesApi = null;
            }
        }

        private void ClientSubscriptionResponseReceived(ResponseEventArgs obsResponseEventArgs)
        {
            try
            {
                // Any exception while processing a response is logged and swallowed, so one bad
                // message does not stop the subscription callback.
                this.ProcessResponse(obsResponseEventArgs.Response);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "ClientResponseReceived Exception: " + ex.Message + "\n\n");
            }
        }
    }
}
