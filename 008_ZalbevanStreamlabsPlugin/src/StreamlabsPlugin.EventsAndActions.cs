using Zalbevan.StreamlabsPlugin.DynamicActions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SLOBSharp.Client;
using SLOBSharp.Client.Requests;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace Zalbevan.StreamlabsPlugin
{
    public partial class StreamlabsPlugin : Plugin
    {
        #region Constructor

        /// <summary>
        /// Runs once per type, before any instance exists, so the static list and the two touch
        /// timestamps are set before the first command arrives.
        /// </summary>
        static StreamlabsPlugin()
        {
            // Fixed audio source names that are not scene items but global audio devices.
            SpecialSources = new[]
            {
                "Desktop Audio", "Desktop Audio 2",
                "Mic/Aux", "Mic/Aux 2", "Mic/Aux 3",
            };

            _dtStartStopStreamingTouch = DateTime.Now;
            _dtStartStopRecordingTouch = DateTime.Now;
        }

        #endregion Constructor

        #region ProcessingEvent

        private async Task ProcessKnownEvent(string eventName, params string[] args)
        {
            switch (eventName)
            {
                case "show_source_properties_selected":

                    Tracer.Trace($"Event received, name: {eventName}, args: {String.Join(", ", args)}");
                    // A short pause before subscribing to the follow-up event, so the subscription
                    // follows the selection event rather than racing it.
                    await Task.Delay(50);
                    // The follow-up event is only listened for after a selection, so it is not
                    // handled when nothing was selected.
                    this.PipesApi.EventBus.KnownEventsAsync(true, new[] { "source_properties_active" }); //turn on reading of event about this event
                    break;

                case "source_properties_active":
                    // Both subscriptions are dropped first, so one selection is handled at most
                    // once, even if the lookup below fails.
                    this.PipesApi.EventBus.KnownEventsAsync(false, new[] { "source_properties_active" });
                    this.PipesApi.EventBus.KnownEventsAsync(false, new[] { "show_source_properties_selected" });

                    Tracer.Trace($"Event received, name: {eventName}, args: {String.Join(", ", args)})");

                    var arg1 = args[0];

                    // The scene name is everything after the last space. A source name may contain
                    // spaces, but a scene name in this argument cannot.
                    int endIndex = arg1.LastIndexOf(' ');
                    var sourceName = arg1.Substring(0, endIndex);
                    // For example, "Game Capture Main" gives the source "Game Capture" and the
                    // scene "Main".
                    var sceneName = arg1.Substring(endIndex + 1, arg1.Length - endIndex - 1);

                    // The scene must exist in the collection, and the source is looked up only
                    // among the active scene's sources. Both checks ignore case.
                    if (!Tools.ContainsNoCase(this.PipesApi.Scenes, sceneName) || !Tools.ContainsNoCase(this.PipesApi.ActiveScene.Sources, sourceName))
                    {
                        Tracer.Warning("Can't find source");
                        return;
                    }

                    break;

                // The app's other events change the plug-in's state.
                default:
                    await this.OnEventFromClient(eventName, args).ConfigureAwait(false);
                    break;
            }
        }

        #endregion ProcessingEvent

        /// <summary>
        /// Only the three dynamic actions have value lists; every other name gets null.
        /// </summary>
        public override PluginActionParameter[] GetActionParameterValues(string actionName)
        {
            if (actionName == ConstantData.ScenesParams)
                return DynamicScenesParams;

            if (actionName == ConstantData.SourcesParams)
                return DynamicSourcesParams;

            if (actionName == ConstantData.MixersParams)
                return GetDynamicMixersParams();

            return null;
        }

        public override PluginActionParameter GetActionParameterValue(string actionName, string parameterValue)
        {
            if (actionName == ConstantData.ScenesParams)
                return GetActionParameterByVal(DynamicScenesParams, parameterValue, actionName);

            if (actionName == ConstantData.SourcesParams)
                return GetActionParameterByVal(DynamicSourcesParams, parameterValue, actionName);

            if (actionName == ConstantData.MixersParams)
                return GetActionParameterByVal(GetDynamicMixersParams(), parameterValue, actionName);

            return null;
        }

        private static PluginActionParameter GetActionParameterByVal(PluginActionParameter[] dynamicArrayParam, String parameterValue, string actionName)
        {
            // An empty or missing list gives null, because there is no first entry to copy group
            // data from.
            if (dynamicArrayParam == null || dynamicArrayParam.Length == 0)
            {
                Tracer.Warning(string.Format(StringData.GetActionParameterByValDynamicArrParIna, dynamicArrayParam == null, parameterValue, actionName));
                return null;
            }

            // Takes the first parameter whose name matches exactly, with case counted. Later
            // duplicates are never returned.
            var res = dynamicArrayParam.Where(param => param.Name == parameterValue).Select(param => param).ToList();

            if (res.Count > 0)
                return res[0];

            // An unknown value still gets a parameter: the name is kept, the display text is the
            // undefined marker, and the group fields are copied from the first entry so it sorts
            // with the others.
            return new PluginActionParameter(parameterValue, StringData.UndefinedValue, dynamicArrayParam[0].GroupName,
                dynamicArrayParam[0].SuperGroupName, dynamicArrayParam[0].SupportedOs);
        }

        #region Actions

        // Not built: RunCommand stands twice, and .6's is the one built; this one rests on a request
        // API (GenericRequest, the action editor) that no file holds.
#if STREAMLABS_REQUEST_API
        /// <summary>
        /// async void: an exception after the first await cannot reach the caller.
        /// </summary>
        public override async void RunCommand(string commandName, string parameter)
        {
            switch (commandName)
            {
                case ConstantData.BtnRecordCommand:

                    // Without a subscription, the toggle is sent but no state is tracked and no
                    // image is refreshed.
                    if (!IsSubscriptionActivated)
                    {
                        await PipesApi.SendRequestAsync<StreamlabsSuccessJsonResponse>(new GenericRequest(ConstantData.SToggleRecording));
                        return;
                    }

                    Tracer.Debug(ConstantData.DbgMsgStartStop);

                    UpdateStressors();

                    await PipesApi.SendRequestAsync<StreamlabsSuccessJsonResponse>(new GenericRequest(ConstantData.SToggleRecording));

                    // While recording is stopping, wait 4 seconds before reading the streaming
                    // state and querying recording status, so the stop can finish.
                    if (CurrentRecordingState == ConstantData.RecCurrState_STOPPING)
                    {
                        await Task.Delay(4000);
                    }

                    var isStreaming =
                        (CurrentStreamingState == ConstantData.StreamingStatus_LIVE ||
                        CurrentStreamingState == ConstantData.StreamingStatus_STARTING);

                    ActionEditorActionParameter param = base.ActionEditor.GetControl(ConstantData.BtnStreamCommand);
                    var name = param.GetDisplayName(Zalbevan.PluginLanguage.English);

                    // Only the first word of the English display name of the stream button is
                    // passed on.
                    UpdateActionParameterStreamingBTNs(name.Split(' ')[0], isStreaming);

                    // Not awaited: the recording status query runs while the command returns.
                    _ = CheckRecStatus();

                    break;

                case ConstantData.BtnReplayBufferCommand:

                    if (!IsSubscriptionActivated)
                    {
                        await PipesApi.SendRequestAsync<StreamlabsSuccessJsonResponse>(new GenericRequest(ConstantData.SToggleReplayBuffer));
                        return;
                    }

                    UpdateStressors();

                    await PipesApi.SendRequestAsync<StreamlabsSuccessJsonResponse>(new GenericRequest(ConstantData.SToggleReplayBuffer));

                    // If the replay buffer is already on, only the image is redrawn and no status
                    // query is made.
                    if (IsReplayBufferOn(CurrentReplayBufferState))
                    {
                        ActionImageChanged(ConstantData.BtnReplayBufferCommand);
                        return;
                    }

                    var result = await PipesApi.SendRequestAsync<StreamlabsQueryJsonResponse<StreamlabsStatus>>(
                        ConstantData.ReplayBufferSStatus,
                        args: new { last_rep = CurrentReplayBufferState, streaming = CurrentStreamingState });

                    // Any status that is not recognised as on is stored as the offline state.
                    CurrentReplayBufferState = IsReplayBufferOn(result.Result.Status)
                        ? ConstantData.ReplayBufferState_ACTIVE
                        : ConstantData.ReplayBufferState_OFFLINE200225;

                    ActionImageChanged(ConstantData.BtnReplayBufferCommand);
                    break;

                case ConstantData.BtnStudioModeOnOffCommand:

                    if (!IsSubscriptionActivated)
                    {
                        await PipesApi.SendRequestAsync<StreamlabsSuccessJsonResponse>(new GenericRequest(ConstantData.SToggleStudioMode));
                        return;
                    }

                    UpdateStressors();

                    await PipesApi.SendRequestAsync<StreamlabsSuccessJsonResponse>(new GenericRequest(ConstantData.SToggleStudioMode));

                    // After toggling, the mode is read back from the application instead of being
                    // flipped locally.
                    IsCurrentStudioModeOn = await IsStudioModeOnAsync();

                    Tracer.Debug($"Studio mode: {IsCurrentStudioModeOn}");

                    ActionImageChanged(ConstantData.BtnStudioModeOnOffCommand);

                    break;
            }
        }
#endif

        #endregion Actions

        #region Adjustments

        /// <summary>
        /// async void, like RunCommand: the caller cannot observe failures after an await.
        /// </summary>
        public override async void ApplyAdjustment(string adjustmentName, string parameter, int diff)
        {
            if (adjustmentName == ConstantData.AdjMasterVolume)
            {
                // A zero step changes nothing, so no value-changed notification is sent.
                if (diff != 0)
                {
                    ChangeVolumeOfMasterVolumeDevice(diff);
                    base.AdjustmentValueChanged(ConstantData.AdjMasterVolume);
                }

                return;
            }

            if (adjustmentName == ConstantData.AdjFilterOpacity)
            {
                if (diff != 0)
                {
                    ApplyAdjustmentFilterOpacity(PipesApi, parameter, diff);
                    base.AdjustmentValueChanged(ConstantData.AdjFilterOpacity);
                }

                return;
            }

            // This adjustment is accepted but does nothing here.
            if (adjustmentName == ConstantData.AdjVolMeterAudioSource)
            {

                return;
            }

            // While the plugin is busy, every adjustment below this point is dropped, not queued.
            if (PluginIsBusy())
            {
                Tracer.Debug(ConstantData.DbgMsgAdjustment);
                return;
            }

            // The scene list and its action parameters are re-read on every adjustment that gets
            // this far.
            Update_SceneCollection_And_Actions_List();

            // Everything below needs an active scene.
            if (PipesApi.ActiveScene == null)
                return;

            switch (adjustmentName)
            {
                case ConstantData.AdjVolumeMixer:
                    await UpdateActiveSourcesParamsAsync();
                    // Parameter sources are refreshed before the null check, so the refresh
                    // happens even when there is no target.
                    if (parameter == null)
                        return;

                    ApplyAdjustmentVolumeMixer(PipesApi, parameter, diff);

                    // Notifies under the matched parameter name. If no name matches, the change is
                    // applied but not announced.
                    if (!StreamlabsCommon.TryGetComparedNames(parameter, this.DynamicSourcesParams, this.PipesApi, out string pName))
                        return;

                    base.AdjustmentValueChanged(pName);
                    break;

                case ConstantData.AdjSourceOpacity:

                    await UpdateActiveSourcesParamsAsync();

                    if (parameter == null)
                        return;

                    ApplyAdjustmentSourceOpacity(PipesApi, parameter, diff);

                    if (!StreamlabsCommon.TryGetComparedNames(parameter, this.DynamicSourcesParams, this.PipesApi, out string itemName))
                        return;

                    base.AdjustmentValueChanged(itemName);
                    break;

                case ConstantData.AdjScenes:

                    // No step or no scene list means there is no scene to move to.
                    if (diff == 0 || DynamicScenesParams == null || DynamicScenesParams.Length == 0)
                        return;

                    // The active scene must map to a known parameter, or the scene switch is
                    // skipped entirely.
                    if (!StreamlabsCommon.TryGetComparedNames(PipesApi.ActiveScene.Name, this.DynamicScenesParams, this.PipesApi, out string itemOrName))
                        return;

                    if (diff > 0)
                    {
                        // Switch timing is reset before each scene change.
                        StreamlabsCommon.PreviousStudioTimerChangingScene.Stop();
                        StreamlabsCommon.CurrentStudioTimerChangingScene.Stop();
                        StreamlabsCommon.CurrentStudioTimerChangingScene.Restart();
                        ApplyAdjustmentScenes(PipesApi, diff);
                        // The redraw waits 1.5 seconds so the switch can take effect. The
                        // continuation is not awaited.
                        Task.Delay(1500).ContinueWith(_ => base.AdjustmentValueChanged(itemOrName));
                        return;
                    }

                    if (diff < 0)
                    {
                        // The same timer reset for backward steps.
                        StreamlabsCommon.CurrentStudioTimerChangingScene.Stop();
                        StreamlabsCommon.CurrentStudioTimerChangingScene.Stop();
                        StreamlabsCommon.CurrentStudioTimerChangingScene.Restart();
                        ApplyAdjustmentScenes(PipesApi, diff);
                        Task.Delay(1500).ContinueWith(_ => base.AdjustmentValueChanged(itemOrName));
                    }

                    break;
            }
        }

        #endregion Adjustments

        protected override bool TryGetActionImage(string actionName, string actionParameter, PluginImageSize imageSize, out BitmapImage bitmap)
        {
            // Only these five actions draw their own images. Every other action falls back to the
            // default.
            if (!actionName.EqualsNoCase(ConstantData.EmptyStudioModeOnOffParams) &&
                !actionName.EqualsNoCase(ConstantData.EmptyStreamingBTNParams) &&
                !actionName.EqualsNoCase(ConstantData.EmptyRecordBTNParams) &&
                !actionName.EqualsNoCase(ConstantData.EmptyReplayBufferBTNParams) &&
                !actionName.EqualsNoCase(ConstantData.EmptyScenesParams))
            {
                bitmap = null;
                return false;
            }

            if (actionName.EqualsNoCase(ConstantData.EmptyStudioModeOnOffParams))
            {
                // Without a subscription, studio mode is always drawn as off.
                if (!IsSubscriptionActivated)
                {
                    bitmap = GetBitmapForStudioMode(false);
                    return true;
                }

                bitmap = GetBitmapForStudioMode(IsCurrentStudioModeOn);
                return true;
            }

            if (actionName.EqualsNoCase(ConstantData.EmptyReplayBufferBTNParams))
            {
                if (!IsSubscriptionActivated)
                {
                    bitmap = GetBitmapForReplayBufferState(ConstantData.OfflineOutputState);
                    return true;
                }

                // A null parameter means the button shows the last known state.
                if (actionParameter == null)
                    actionParameter = this.CurrentReplayBufferState;

                bitmap = GetBitmapForReplayBufferState(actionParameter);
                return true;
            }

            if (actionName.EqualsNoCase(ConstantData.EmptyStreamingBTNParams))
            {
                if (!IsSubscriptionActivated)
                {
                    bitmap = GetBitmapForStreamingState(ConstantData.OfflineOutputState);
                    return true;
                }

                if (actionParameter == null)
                    actionParameter = this.CurrentStreamingState;

                bitmap = GetBitmapForStreamingState(actionParameter);
                return true;
            }

            if (actionName.EqualsNoCase(ConstantData.EmptyRecordBTNParams))
            {
                if (!IsSubscriptionActivated)
                {
                    bitmap = GetBitmapForRecordingState(ConstantData.OfflineOutputState);
                    return true;
                }

                if (actionParameter == null)
                    actionParameter = this.CurrentRecordingState;

                bitmap = GetBitmapForRecordingState(actionParameter);
                return true;
            }

            if (actionName.EqualsNoCase(ConstantData.EmptyScenesParams))
            {
                string sceneName;
                var isActiveScene = false;

                if (!IsSubscriptionActivated)
                {
                    // Without a subscription, scene names come from the disk cache, which is
                    // loaded only while the in-memory map is empty.
                    if (_sceneIdToName.Count == 0)
                    {
                        TryGetItemsIdNameFromCache(ScenesSourcesSelector.Scenes, out this._sceneIdToName);
                    }

                    if (!_sceneIdToName.TryGetValueSafe(actionParameter, out sceneName))
                    {
                        // An unknown scene id is drawn with an empty name.
                        sceneName = string.Empty;
                    }

                    bitmap = Zalbevan.StreamlabsPlugin.DynamicActions.StreamlabsCommon.GetBitmapWithTextBelow(PluginImageSize.Width60, ConstantData.MaybeDefCollection, false, sceneName);
                    return true;
                }

                // With no parameter or no active scene, this reaches the final false and the
                // default image is used.
                if (actionParameter != null && this.PipesApi?.ActiveScene != null)
                {
                    // Ids are compared ignoring case. The active scene is labelled differently
                    // from the others.
                    isActiveScene = actionParameter.EqualsNoCase(this.PipesApi.ActiveScene.Id);

                    sceneName = isActiveScene
                        ? this.PipesApi.ActiveScene.Name
                        : this.PipesApi.GetSceneNameById(actionParameter);

                    var textAbove = isActiveScene
                        ? ConstantData.CurrentActiveScene
                        : ConstantData.MaybeDefCollection;

                    bitmap = StreamlabsCommon.GetBitmapWithTextBelow(PluginImageSize.Width60, textAbove, isActiveScene, sceneName);
                    return true;
                }
            }

            bitmap = null;
            return false;
        }

        #region StreamingState

        private static BitmapImage GetBitmapForStreamingState(string state)
        {
            // Reconnecting and paused both count as live on the button.
            if (state == ConstantData.StreamingStatus_LIVE ||
                state == ConstantData.StreamingStatus_RECONNECTING ||
                state == ConstantData.StreamingStatus_PAUSED)
            {
                return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, "LIVE");
            }

            if (state == ConstantData.StreamingStatus_STOPPING)
            {
                return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, ConstantData.OfflineOutputState);
            }

            // Starting already shows LIVE.
            if (state == ConstantData.StreamingStatus_STARTING)
            {
                return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, "LIVE");
            }

            if (state == ConstantData.StreamingStatus_OFFLINE)
            {
                return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, "STREAM");
            }

            // An unrecognised state gives no bitmap.
            return null;
        }

        #endregion StreamingState

        #region RecordingState

        private BitmapImage GetBitmapForRecordingState(string state)
        {
            if (state == ConstantData.RecStatus_OFFLINE) //offline
            {
                return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, ConstantData.RecordingBtnIcon_OfflineREC);
            }

            if (state == ConstantData.RecCurrState_RECORDING)    //recording
            {
                // Drawing the recording image is what enables the once-a-second status timer.
                if (timerRecording != null)
                {
                    timerRecording.Enabled = true;
                }

                return StreamlabsCommon.GetBitmapWithTextUnder(PluginImageSize.Width60, ConstantData.RecordingBtnIcon_RecordingElem, RecTime);
            }

            if (state == ConstantData.RecCurrState_STARTING) //starting
            {
                return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, ConstantData.RecordingBtnIcon_OfflineREC);
            }

            // Stopping disables the timer, so the elapsed time stops updating.
            if (state == ConstantData.RecCurrState_STOPPING) //stopping
            {
                if (timerRecording != null)
                {
                    timerRecording.Enabled = false;
                }

                return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, ConstantData.ElemRecord);
            }

            return null;
        }

        private string RecTime { get; set; }
        private DateTime DtStartingRec { get; set; }

        private async Task CheckRecStatus(bool isToUpdateImage = false)
        {
            var result = await PipesApi.SendRequestAsync<StreamlabsQueryJsonResponse<StreamlabsStatus>>(
                ConstantData.RecordingSStatus,
                args: new { last_rec = this.CurrentRecordingState, streaming = this.CurrentStreamingState });

            // The state is replaced by whatever the application reports.
            CurrentRecordingState = result.Result.Status;

            CheckRecStatus2(this.CurrentRecordingState);

            // With isToUpdateImage, the button is redrawn and the timer stopped until recording
            // enables it again.
            if (isToUpdateImage == true)
            {
                ActionImageChanged(ConstantData.BtnRecordCommand);
                if (timerRecording != null)
                {
                    timerRecording.Enabled = false;
                }
            }
        }

        private void CheckRecStatus2(string recStatus)
        {
            // Offline clears the time text. Any other status resets the start time to now.
            if (recStatus.EqualsNoCase(ConstantData.RecCurrState_OFFLINE))
            {
                RecTime = "";
                return;
            }

            DtStartingRec = DateTime.Now;

            RecTime = String.Empty;
        }

        private void InitRecordingTimer()
        {
            // The timer is created once; repeated calls keep the existing one.
            if (timerRecording == null)
            {
                // A one-second, repeating timer whose ticks query the recording status again.
                timerRecording = new Timer(1000);
                timerRecording.AutoReset = true;
                timerRecording.Elapsed += OnRecordingTimerElapsed;
            }
        }

        private void OnRecordingTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Fire-and-forget: the tick runs on a pool thread and does not wait for the query of
            // the recording time.
            _ = this.UpdateRecTimeAsync(true);
        }

        private void DisposeRecordingTimer()
        {
            // Safe to call repeatedly; after the first call the field is null.
            if (timerRecording != null)
            {
                timerRecording.Stop();
                timerRecording.Dispose();
                timerRecording = null;
            }
        }

        #endregion RecordingState

        #region ReplayBufferState

        private static BitmapImage GetBitmapForReplayBufferState(string state)
        {
            if (IsReplayBufferOn(state))
            {
                return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, ConstantData.ElemBuffering);
            }

            return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, ConstantData.ElemBufferingOffline);
        }

        private static bool IsReplayBufferOn(string state)
        {
            // Two online codes and two active codes count as on; everything else is off.
            if (state == ConstantData.ReplayBufferState_ONLINE225 ||
                state == ConstantData.ReplayBufferState_ONLINE500)
            {
                return true;
            }

            if (state == ConstantData.ReplayBufferState_ACTIVE ||
                state == ConstantData.ReplayBufferState_SAVING)
            {
                return true;
            }

            // Offline and any unknown value both give false.
            if (state.EqualsNoCase(ConstantData.OfflineOutputState))
            {
                return false;
            }

            return false;
        }

        #endregion ReplayBufferState

        #region StudioModeState

        private static BitmapImage GetBitmapForStudioMode(bool isOn)
        {
            if (!isOn)
            {
                return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, "Studio Mode");
            }

            return StreamlabsCommon.GetBitmapWithText(PluginImageSize.Width60, "Studio Mode On");
        }

        #endregion StudioModeState

        #region StatusUpdates

        private void UpdatePluginStatus(string message, bool isStatusNormal = false)
        {
            // The default is the error status, so callers must pass true to report a normal state.
            var state = isStatusNormal ? PluginStatus.Normal : PluginStatus.Error;
            base.OnPluginStatusChanged(state, message, BugReportUrl, HelpUrl);
        }

        #endregion StatusUpdates

        #region Actions scenes

        private void Update_SceneCollection_And_Actions_List()
        {
            this.PipesApi.ReadScenes();
            this.UpdateDynamicActionParametersByScenes();
        }

        #endregion Actions scenes

        /// <summary>
        /// The cache lives in a subfolder of the plugin data directory, with one file for scenes
        /// and one for sources.
        /// </summary>
        private string CacheDir => Path.Combine(base.GetPluginDataDirectory(), "cache");
        private string ScenesCacheFilePath => Path.Combine(CacheDir, "cachedScenes.json");
        private string SourcesCacheFilePath => Path.Combine(CacheDir, "cachedSources.json");

        private void SaveItemsIdNaneToCache(Dictionary<string, string> itemsIdNames, ScenesSourcesSelector scenesSourcesSelector)
        {
            // If the folder cannot be created, the save is skipped and only logged.
            if (!Directory.Exists(CacheDir))
            {
                try
                {
                    Directory.CreateDirectory(CacheDir);
                }
                catch (Exception e)
                {
                    Tracer.Error(e, "Error creating cache dir!");
                    return;
                }
            }

            var path = scenesSourcesSelector == ScenesSourcesSelector.Sources ? SourcesCacheFilePath : ScenesCacheFilePath;

            // One lock serialises cache writes from this instance, so the two files are never
            // written by two threads of this instance at once.
            lock (this._parametersFileLocker)
            {
                try
                {
                    var builder = new System.Text.StringBuilder();

                    // Written as one flat JSON object mapping id to name. Dictionary keys are
                    // unique, so properties never repeat.
                    using (JsonWriter jsonWriter = new JsonTextWriter(new StringWriter(builder)))
                    {
                        jsonWriter.Formatting = Newtonsoft.Json.Formatting.Indented;

                        jsonWriter.WriteStartObject();

                        foreach (var id in itemsIdNames.Keys)
                        {
                            jsonWriter.WritePropertyName(id);
                            jsonWriter.WriteValue(itemsIdNames[id]);
                        }

                        jsonWriter.WriteEndObject();
                    }

                    var json = builder.ToString();
                    // The whole file is replaced each time. An empty dictionary writes an empty
                    // object.
                    File.WriteAllText(path, json);
                }
                catch (Exception e)
                {
                    // Write failures are logged and swallowed; the previous file state is left as
                    // the write left it.
                    Tracer.Error(e, "Exception on saving cahced file!");
                }
            }
        }

        internal bool TryGetItemsIdNameFromCache(ScenesSourcesSelector scenesSourcesSelector, out Dictionary<string, string> itemsIdNames)
        {
            // Always returns a dictionary, never null, even on failure.
            itemsIdNames = new Dictionary<string, string>();
            var path = scenesSourcesSelector == ScenesSourcesSelector.Sources ? SourcesCacheFilePath : ScenesCacheFilePath;

            if (!File.Exists(path))
            {
                Tracer.Trace($"Can't find {path} file in the cache");
                // A missing file gives an empty map and false.
                return itemsIdNames.Count > 0;
            }

            try
            {
                var list = JObject.Parse(File.ReadAllText(path)).Properties().ToList();

                for (int i = 0; i < list.Count; i++)
                {
                    // Entries read before an exception are kept, and the method still returns true
                    // if any were read.
                    itemsIdNames.Add(list[i].Name, list[i].Value.ToString());
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "Error reading the cache file!");
            }

            // True only when at least one id-name pair was loaded.
            return itemsIdNames.Count > 0;
        }

        private static string[] FindStreamlabsDirectory()
        {
            // Only one fixed path is ever returned.
            var allDirs = new List<string>()
            {
                @"C:\Program Files\Streamlabs OBS\Streamlabs OBS.exe"
            };

            return allDirs.ToArray();
        }

        #region Install/Uninstall

        /// <summary>
        /// Install and uninstall do the same thing and always report success.
        /// </summary>
        public override bool Install()
        {
            InstallOrUninstall();
            return true;
        }

        public override bool Uninstall()
        {
            InstallOrUninstall();
            return true;
        }

        private static void InstallOrUninstall()
        {
        }

        #endregion Install/Uninstall
    }
}
