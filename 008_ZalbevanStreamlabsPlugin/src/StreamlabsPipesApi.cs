/*
 * Builds requests with increasing message ids, sends them through a pipe client either blocking or
 * awaited, and turns the responses into scene, mixer and status data. Scene lists read by
 * ReadScenes or ReadScenesAsync are cached in CurrentSceneCollection under a lock and handed out
 * as copies by ScenesList, which the id-based scene lookups rely on, so a read must come before
 * those lookups. CallForModelWithStatuses stores a streaming-service model that the state getters
 * read later. Most actions send one fixed method to one service. Dispose runs the subscription
 * teardown once, and equality depends only on PipeId.
 */
namespace Zalbevan.StreamlabsPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;
    using SLOBSharp.Client;
    using SLOBSharp.Client.Requests;
    using SLOBSharp.Client.Responses;

    /// <summary>
    /// Base class for OBS API calls.
    /// </summary>
    public partial class StreamlabsPipesApi : IDisposable, IEquatable<StreamlabsPipesApi>
    {
        /// <summary>
        /// Set after the first Dispose(bool) call has run the teardown, so any later call skips it.
        /// </summary>
        private bool disposedValue;

        private BackgroundTask responseListener;

        /// <summary>
        /// Static, so all instances share one counter. The constructor resets it to 1 and
        /// GenerateNewMessageId increments before formatting, so the first id sent after
        /// construction is "2".
        /// </summary>
        private static uint Id { get; set; }

        /// <summary>
        /// Created in the constructor and released and set to null by DisposeSubscriptionOnEvents
        /// during dispose.
        /// </summary>
        internal SlobsPipeClient slobsPipeClient;

        /// <summary>
        /// Replaced as a whole by AssignCurrentSceneCollection while holding _sceneColLock;
        /// ScenesList reads it under the same lock and returns a list copy.
        /// </summary>
        public IEnumerable<SlobsResult> CurrentSceneCollection { get; set; }

        /// <summary>
        /// Holds the first visible scene from the last scenes query, null when that query returned
        /// nothing, or a bare Id and Name object set by AssignSelectedScene.
        /// </summary>
        public SlobsResult ActiveScene { get; set; }

        public StreamlabsPipesApi()
        {
            // Resetting the static counter here restarts message numbering for every instance, not
            // just this one.
            Id = 1;
            this.slobsPipeClient = new SlobsPipeClient(Constants.StreamlabsPipe);
            Tracer.Trace($"{Constants.LogHeader} StreamlabsPipesApi::constructor slobsPipeClient== null?{slobsPipeClient != null}");
        }

        /// <summary>
        /// Guards each read and write of CurrentSceneCollection in this class.
        /// </summary>
        private readonly object _sceneColLock = new object();

        
        /// <summary>
        /// Holds the first result of the streaming-service model query; the state getters return
        /// null until CallForModelWithStatuses has filled it.
        /// </summary>
        private SlobsResult CurrentModelStatuses { get; set; }

        /// <summary>
        /// Increments the shared counter first and then formats it with Utils.EnFormatProvider; for
        /// example, a counter value of 5 yields the id "6".
        /// </summary>
        private static void GenerateNewMessageId(out string messageId) {
            Id += 1;
            messageId = Id.ToString(Utils.EnFormatProvider);
        }

        private void AssignCurrentSceneCollection(SlobsRpcResponse slobsRpcResponse)
        {
            // On a null response or result the previously cached collection is kept unchanged.
            if (slobsRpcResponse == null || slobsRpcResponse.Result == null) {
                Tracer.Error($"{Constants.LogHeader} The response is null or empty");
                return;
            }
            
            lock (_sceneColLock) {
                this.CurrentSceneCollection = slobsRpcResponse.Result;
            }
            
            Tracer.Trace($"{Constants.LogHeader} CurrentSceneCollection is done, size={this.CurrentSceneCollection?.Count()}");
        }

        private SlobsResult GetSceneById(string sceneId)
        {
            // Works on a copy taken under the lock, so the search itself needs no lock; null means
            // scenes have not been read yet.
            var scenes = this.ScenesList();
            if (scenes == null) return null;
            
            // Returns the first scene whose Id matches exactly, or null when there is no match.
            return scenes.Find(x => x.Id == sceneId);
        }

        private async Task<string> GetCurrentJson_AudioSourceModel(string sourceId)
        {
            var rawResult = await this.ExecuteSlobsMethod(Constants.AudioSourceModelMethod, sourceId).ConfigureAwait(false);
            return rawResult.JsonResponse;
        }

        /// <summary>
        /// Steps diff positions away from the current scene and wraps past either end by jumping to
        /// the first or last element rather than using modulo. Example with three scenes: current
        /// at index 2 with diff 1 gives 3, which wraps to 0; current at index 0 with diff -1 gives
        /// -1, which wraps to 2. An empty array returns null.
        /// </summary>
        private static string CalcIdOfTheSceneToBeSelectedNext(SlobsResult[] arrayOfScenes, string currentActiveSceneId, int diff)
        {
            var size = arrayOfScenes.Length;

            string idToScene = null;
            if (size <= 0) {
                return idToScene;
            }
            
            //equals the size of the list, if currentActiveId doesn't exist
            long idxCurrentId = 0;
            // When no id matches, the loop finishes with the index equal to the array length, so
            // diff 1 wraps to the first scene and diff -1 lands on the last.
            foreach (var scene in arrayOfScenes) {
                if (string.Compare(scene.Id, currentActiveSceneId, StringComparison.InvariantCulture) == 0) {
                    break;
                }

                idxCurrentId++;
            }
            
            // A larger step that overshoots also snaps to an end. For example, with five scenes,
            // index 3 and diff 4, the result is 0, not 2.
            long nextId = idxCurrentId + diff;
            //it makes a loop
            if (nextId > size - 1) nextId = 0; //index of the first
            if (nextId < 0) nextId = size - 1; //the last

            try {
                idToScene = arrayOfScenes[nextId].Id;
            }
            catch (IndexOutOfRangeException e) {
                Tracer.Trace(e, $"s{Constants.LogHeader} IndexOutOfRangeException: " + e.Message +  "Probably because the list of scenes is full of null, because the plugin couldn't get that list otherwise");
            }

            return idToScene;
        }

        private Implementations.Mixer[] GetSceneMixersFromSlobsResult(SlobsResult[] dynamicMixers)
        {
            // Produces one Mixer per result, in the same order, keeping only Name and ResourceId.
            return Array.ConvertAll(dynamicMixers, ConvertSlobsResultToMixer);
        }

        private Implementations.Mixer ConvertSlobsResultToMixer(SlobsResult dynamicMixer)
        {
            return new Implementations.Mixer(dynamicMixer.Name, dynamicMixer.ResourceId);
        }


        /// <summary>
        /// Gives every request its own message id and sets method, resource and compact mode before
        /// adding any arguments; arguments are added only when at least one is passed.
        /// </summary>
        private static ISlobsRequest PrepareRequest(string methodName, string serviceName, bool compactMode, object[] parameters)
        {
            GenerateNewMessageId(out string messageId);

            var slobsRequestBuilder = SlobsRequestBuilder.NewRequest()
                .SetRequestId(messageId)
                .SetMethod(methodName)
                .SetResource(serviceName)
                .SetCompactMode(compactMode);

            if (parameters is { Length: > 0 }) {
                slobsRequestBuilder.AddArgs(parameters);
            }


            return slobsRequestBuilder.BuildRequest();
        }

        public void ReadScenes()
        {
            // A blocking read of the scenes service model; if the response is null, the cache
            // keeps its earlier contents.
            var result = ExecuteSlobsMethodSync(Constants.IpcRequestMethod, Constants.ScenesService);
            AssignCurrentSceneCollection(result);
        }
        
        public async Task ReadScenesAsync()
        {
            var result = await this.ExecuteSlobsMethod(Constants.IpcRequestMethod,  Constants.ScenesService).ConfigureAwait(false);
            AssignCurrentSceneCollection(result);
        }

        public string GetSceneNameById(string sceneId)
        {
            // Needs a prior ReadScenes or ReadScenesAsync; without one, the lookup finds nothing.
            var scene = this.GetSceneById(sceneId);
            if (scene != null) {
                return scene.Name;
            }
            
            // Returns an empty string rather than null when the scene is missing or scenes were
            // never read.
            return string.Empty;
        }
        public bool IsSceneVisible(string sceneId)
        {
            var scene = this.GetSceneById(sceneId);
            if (scene != null) {
                return scene.Visible;
            }

            // An unknown scene, or one looked up before scenes were read, counts as not visible.
            return false;
        }

        /// <summary>
        /// Returns the list of scenes
        /// </summary>
        /// <returns>List of scenes</returns>
        public List<SlobsResult> ScenesList()
        {
            // Returns a new list, so callers can iterate without holding the lock; null when
            // nothing has been cached.
            lock (_sceneColLock) {
                return this.CurrentSceneCollection?.ToList();
            }
        }
        
        /// <summary>
        /// Gets current active scene
        /// </summary>
        /// <returns>A currently active scene</returns>
        public async Task AssignActiveSceneAsync()
        {
            Tracer.Trace($"{Constants.LogHeader} Call:AssignActiveSceneAsync");
            var result = await this.ExecuteSlobsMethod(Constants.IpcRequestMethod, Constants.ScenesService).ConfigureAwait(false);
            Tracer.Trace($"{Constants.LogHeader} The value of result:  {result != null}");
            // An empty or missing result clears ActiveScene instead of leaving an older value in
            // place.
            if (result?.Result == null || !result.Result.Any()) {
                this.ActiveScene = null;
                Tracer.Error($"{Constants.LogHeader} Unable to get scenes");
                return;
            }

            // The active scene is the visible one, the scene on output.
            this.ActiveScene = result.Result.FirstOrDefault(scene => scene.Visible);
            Tracer.Trace($"{Constants.LogHeader} Active scene is:"+ ActiveScene?.Name);
        }
        
        /// <summary>
        /// Gets current active scene
        /// </summary>
        /// <returns>A currently active scene</returns>
        public void AssignActiveScene()
        {
            Tracer.Trace($"{Constants.LogHeader} Call:AssignActiveScene");
            var result = ExecuteSlobsMethodSync(Constants.IpcRequestMethod, Constants.ScenesService);
            var str = $"{Constants.LogHeader} The value of result:  {result != null}";
            Tracer.Trace(str);
            // Same checks as the async variant: no result, or an empty one, clears ActiveScene.
            if (result?.Result is not { } || !result.Result.Any()) {
                this.ActiveScene = null;
                Tracer.Error($"{Constants.LogHeader} there is no response");
                return;
            }

            // Stays null when the scenes come back but none of them is visible.
            this.ActiveScene = result.Result.FirstOrDefault(scene => scene.Visible);
            Tracer.Trace($"{Constants.LogHeader} Active scene is" + ActiveScene?.Name);
        }

        public void AssignSelectedScene(string sceneId, string name)
        {
            Tracer.Trace($"{Constants.LogHeader} Previous active scene was: "+ ActiveScene?.Id + " , " + ActiveScene?.Name);
            // Only changes local state and sends nothing to Streamlabs; the new object carries
            // just Id and Name, and its other members keep their defaults.
            this.ActiveScene = new SlobsResult
                               {
                    Id = sceneId,
                    Name = name
            };
            Tracer.Trace($"{Constants.LogHeader} New active scene was: "+ ActiveScene.Id + " , " + ActiveScene.Name);
        }
        
        /// <summary>
        /// If connection found it will send a simple application specific RPC request.
        /// This way Streamlabs automatically calls its own internal hook and keeps the connection alive.
        /// </summary>
        /// <returns>True on Success</returns>
        public async Task<bool> IsWarmingUpConnectionSucceeded()
        {
            // Delegates the whole check to the pipe client and returns its answer unchanged.
            return await this.slobsPipeClient.IsWarmingUpConnectionSucceeded().ConfigureAwait(false);
        }
        
        /// <summary>
        /// Delegates the received arguments to a sync API call
        /// </summary>
        /// <returns>The response of the API</returns>
        public SlobsRpcResponse ExecuteSlobsMethodSync(string methodName, string serviceName, bool compactMode = false, params object[] parameters)
        {
            var request = PrepareRequest(methodName, serviceName, compactMode, parameters);
            // Blocks the caller until the pipe client returns the response.
            return this.slobsPipeClient.ExecuteRequest(request);
        }
        
        /// <summary>
        /// Compose the received arguments and delegates the call to the API 
        /// </summary>
        /// <returns>The response of the API</returns>
        public async Task<SlobsRpcResponse> ExecuteSlobsMethod(string methodName, string serviceName, bool compactMode = false, params object[] parameters)
        {
            var request = PrepareRequest(methodName, serviceName, compactMode, parameters);
            return await this.slobsPipeClient.ExecuteRequestAsync(request).ConfigureAwait(false);
        }
        
        /// <summary>
        /// Builds one request per entry, each with its own message id, and sends them all in one
        /// batch call; unlike PrepareRequest, it never sets compact mode. A null array throws
        /// ArgumentNullException, and an empty array sends an empty batch.
        /// </summary>
        public async Task<IEnumerable<SlobsRpcResponse>> ExecuteSlobsMethods(RequestParams[] requestParams)
        {
            if (requestParams == null) {
                throw new ArgumentNullException(nameof(requestParams), "The request parameters are missing");
            }
            
            //prepare requests
            var array = new ISlobsRequest[requestParams.Length];
            var i = 0;
            foreach (var param in requestParams) {
                GenerateNewMessageId(out string messageId);
                var slobsRequestBuilder = SlobsRequestBuilder.NewRequest()
                                                       .SetRequestId(messageId)
                                                       .SetMethod(param.MethodName)
                                                       .SetResource(param.ServiceName);
                
                var parameters = param.GetParameters();
                // An entry's parameters may be null or empty; args are added only when there is at
                // least one.
                if (parameters != null && parameters.Any()) {
                    slobsRequestBuilder.AddArgs(parameters);
                }
                
                array[i++] = slobsRequestBuilder.BuildRequest();
            }
            
            //run them all together
            return await this.slobsPipeClient.ExecuteRequestsAsync(array).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets the mixers for a given scene
        /// </summary>
        /// <returns>An array of mixers present in a given scene</returns>
        public async Task<Implementations.Mixer[]> GetMixersForTheSceneAsync(string sceneId)
        {
            // Sends the scene id as the only argument to the scene-item model service and maps
            // each returned item to a Mixer.
            var result = await this.ExecuteSlobsMethod(Constants.GetSceneItems, Constants.SceneItemModelService, false, sceneId).ConfigureAwait(false);
            return GetSceneMixersFromSlobsResult(result.Result.ToArray());
        }
        
        /// <summary>
        /// Gets the mixers for a given scene
        /// </summary>
        /// <returns>An array of mixers present in a given scene</returns>
        public Implementations.Mixer[] GetMixersForTheScene(string sceneId)
        {
            var result = ExecuteSlobsMethodSync(Constants.GetSceneItems, Constants.SceneItemModelService, false, sceneId);
            return GetSceneMixersFromSlobsResult(result.Result.ToArray());
        }
        
        /// <summary>
        /// changes deflection of a given mixer by -2/+2 dB
        /// </summary>
        public async Task ChangeDeflectionForTheMixer(string sourceId, int diff)
        {
            // Reads the audio source model, parses its deflection with the invariant culture, and
            // writes back the value shifted by diff times 2. For example, "0.5" with diff -1
            // becomes -1.5. diff is not limited, so diff 3 adds 6.
            var resultCompact = await this.GetCurrentJson_AudioSourceModel(sourceId).ConfigureAwait(false);

            string deflectionStr = Utils.GetValueFromJson(resultCompact, Constants.AudioDeflection);
            // A missing deflection value ends the call without sending anything.
            if (string.IsNullOrEmpty(deflectionStr)) {
                return;
            }
            // A sign is allowed, so a negative value such as "-3.5" is changed too.
            if (!double.TryParse(deflectionStr, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double deflection)) {
                Tracer.Trace($"{Constants.LogHeader} Unable to parse: " + deflectionStr + " Values: " + resultCompact);
                return;
            }
            
            deflection += diff * 2.0; //-2 dB or +2 dB
            // The source id acts as the resource, and the new deflection is the only argument.
            await this.ExecuteSlobsMethod(Constants.SetJsonProperty, sourceId, false, deflection).ConfigureAwait(false);
        }


        public async Task RevertMuteForTheMixerByResourceId(string mixerId)
        {
            // A null or empty id returns without sending any request.
            if (string.IsNullOrEmpty(mixerId)) {
                return;
            }

            //Get current statuses synced with OBS Studio
            string json = await GetAudioSourceModelJson(mixerId).ConfigureAwait(false);
            // The current state is read first and then its inverse is sent, so the toggle is
            // relative to whatever the model reported at that moment.
            bool muted = Utils.IsAudioSourceMuted(json); 
            //revert the status
            await this.ExecuteSlobsMethod("setMuted", mixerId,false, !muted).ConfigureAwait(false);
        }
        
        public async Task<string> GetAudioSourceModelJson(string mixerId)
        {
           // Returns the raw JSON text of the response rather than parsed results.
           var result = await this.ExecuteSlobsMethod(Constants.ObtainJsonModel, mixerId).ConfigureAwait(false);
           return result.JsonResponse;
        }
        
        public string GetAudioSourceModelJsonSync(string mixerId)
        {
           var result = ExecuteSlobsMethodSync(Constants.ObtainJsonModel, mixerId);
           return result.JsonResponse;
        }

        public async Task<Implementations.Mixer[]> ChangeSceneSelection(string sceneId)
        {
            // Activates the scene and asks for its items in one batch, so both requests go out
            // together.
            var requestParams = new[] {
                new RequestParams(Constants.SetActiveScene, Constants.ScenesService, new object[] { sceneId }),
                new RequestParams(Constants.GetSceneItems, Constants.SceneItemModelService, new object[] { sceneId })
            };

            var results = await this.ExecuteSlobsMethods(requestParams).ConfigureAwait(false);

            Implementations.Mixer[] mixers = null;
            // Each response with a non-empty Result overwrites mixers, so the last such response
            // in the returned sequence decides the result; null when no response has results.
            foreach (var response in results.ToArray()) {
                if (response.Result != null && response.Result.Any()) {
                    mixers = GetSceneMixersFromSlobsResult(response.Result.ToArray());
                }
            }

            return mixers;
        }
        
        public async Task ChangeSceneSelection2(string sceneId)
        {
            // Only activates the scene and logs the raw reply; unlike ChangeSceneSelection, it
            // does not fetch mixers.
            var result = await this.ExecuteSlobsMethod(Constants.SetActiveScene, Constants.ScenesService, false, sceneId).ConfigureAwait(false);
            Tracer.Trace($"{Constants.LogHeader} Result from  ChangeSceneSelection2:JsonResponse"+ result.JsonResponse);
        }

        public async Task ToggleStreaming()
        {
            // The response is discarded; only completing the call matters.
            _ = await this.ExecuteSlobsMethod(Constants.ToggleStreaming, Constants.StreamingService).ConfigureAwait(false);
        }
        
        public async Task ToggleRecording()
        {
            var result = await this.ExecuteSlobsMethod(Constants.ToggleRecording, Constants.StreamingService).ConfigureAwait(false); 
        }
        
        public async Task SaveReplay()
        {
            await this.ExecuteSlobsMethod(Constants.SaveReplay, Constants.StreamingService).ConfigureAwait(false);
        }

        public async Task StartReplayBuffer()
        {
            await this.ExecuteSlobsMethod(Constants.StartReplayBuffer, Constants.StreamingService).ConfigureAwait(false);
        }

        public async Task StopReplayBuffer()
        {
            await this.ExecuteSlobsMethod(Constants.StopReplayBuffer, Constants.StreamingService).ConfigureAwait(false);
        }

        public async Task EnableStudioMode()
        {
            await this.ExecuteSlobsMethod(Constants.EnableStudioMode, Constants.TransitionsService).ConfigureAwait(false);
        }
        
        public async Task DisableStudioMode()
        {
            await this.ExecuteSlobsMethod(Constants.DisableStudioMode, Constants.TransitionsService).ConfigureAwait(false);
        }
        
        public async Task MakeTransition()
        {
            await this.ExecuteSlobsMethod(Constants.MakeTransition, Constants.TransitionsService).ConfigureAwait(false);
        }
        
        public async Task ToggleGameOverlay()
        {
            await this.ExecuteSlobsMethod(Constants.TurnGameOverlay, Constants.TransitionsService).ConfigureAwait(false);
        }

        public async Task SetSourceVisibilityAsync(string sceneItemId, string itemId, string sourceId, bool visible)
        {
            // If any of the three ids is empty, the resource becomes an empty string.
            await this.SetSourceVisibilityAsync(FormatIdsToSceneItem(sceneItemId, itemId, sourceId), visible).ConfigureAwait(false);
        }
        
        public async Task SetSourceVisibilityAsync(string sceneItem, bool visible)
        {
            // The formatted scene item string is the resource, and the visibility flag is the only
            // argument.
            await this.ExecuteSlobsMethod(Constants.SetVisibility, sceneItem, false, visible).ConfigureAwait(false);
        }
        
        public void SetSourceVisibility(string sceneItem, bool visible)
        {
            ExecuteSlobsMethodSync(Constants.SetVisibility, sceneItem, false, visible);
        }

        public async Task ToggleAlertQueue()
        {
            // Sends the same toggle method as ToggleMuteEventsSounds, but to the alert model
            // service instead of the sound model service.
            await this.ExecuteSlobsMethod(Constants.ToggleMute, Constants.AlertModelService).ConfigureAwait(false);
        }
        
        public async Task SkipAlert()
        {
            await this.ExecuteSlobsMethod(Constants.SkipAlert, Constants.AlertModelService).ConfigureAwait(false);
        }
        
        public async Task ToggleMuteEventsSounds()
        {
            await this.ExecuteSlobsMethod(Constants.ToggleMute, Constants.SoundModelService).ConfigureAwait(false);
        }

        public static string FormatIdsToSceneItem(string sceneId, string sceneItemId, string sourceId)
        {
            // All three ids must be non-empty. For example, "a", "b" and "c" give
            // "-scene_id=a,scene_item_id=b,item_id=c-"; if any id is empty, the result is an empty
            // string.
            if (!string.IsNullOrEmpty(sceneId)) {
                if (!string.IsNullOrEmpty(sceneItemId)) {
                    if (!string.IsNullOrEmpty(sourceId)) {
                        return "-scene_id=" + sceneId + ",scene_item_id=" +  sceneItemId + ",item_id=" + sourceId + "-";
                    }
                }
            }
            
            return string.Empty;
        }
        

        /// <summary>
        /// Prepare properties for communication with OBS, 
        /// Required fmt: Scene Id_index: Scene item id: Source id
        /// Example: bf8fa7df-1ec3-4cb8-80d8-e9c2043db779_1, 35:sourceId=5670eb61-8c4b-43ee-8b99-8e0b8b6446fe
        /// How the input formatted:
        /// {request.ActionParameter} = "scene_id, scene_item_id, item_id"
        /// Each input argument must be sepparated by comma
        /// </summary>
        public static string GetSceneItemByActionParameter(string actionParameter)
        {
            const string cNotValidIdLength = "The following input parameter does not have a proper id length: ";
            // Null or empty input returns null, the default for string, after a warning.
            if (string.IsNullOrEmpty(actionParameter)) {
                Tracer.Warning(cNotValidIdLength); //invalid id
                return default;
            }

            //ItemIds is a string formatted comma sepparated by comma => "Scene Id, Scene item Id, Source id"
            var args = actionParameter.Trim().SplitCsv(',');
            if (args.Length < 3) {
                Tracer.Warning("The given ItemIds string is not valid: " + actionParameter); //invalid id
                return default;
            }

            var sceneId = args[0];
            var sceneItemId = args[1];
            var sourceId = args[2];
            // Empty fields reach FormatIdsToSceneItem, which returns an empty string, so callers
            // can see either null or empty for bad input.
            return FormatIdsToSceneItem(sceneId, sceneItemId, sourceId);
        }
        
        /// <summary>
        /// We are expecting for the next information in addition to the base model: OBS status (streaming, recording, studio mode status)
        /// {"replayBufferStatus":"offline","streamingStatus":"offline","recordingStatus":"offline","selectiveRecording":true}
        /// </summary>
        public async Task CallForModelWithStatuses()
        {
            var result = await this.ExecuteSlobsMethod(Constants.IpcRequestMethod, Constants.StreamingService).ConfigureAwait(false);
            // Stores the first result, or null when the response has none.
            this.CurrentModelStatuses = result.Result.Any() ? result.Result.FirstOrDefault() : null;
        }
        
        /// <summary>
        /// Asks for the model, returns true if studio mode is enabled, false otherwise
        /// </summary>
        public async Task<bool> CallForModelWithStudioModeStatus()
        {
            var result = await this.ExecuteSlobsMethod(Constants.IpcRequestMethod, Constants.TransitionsService).ConfigureAwait(false);
            // Reads studio mode from the raw JSON text instead of the parsed results.
            string resultStr = result.JsonResponse;
            dynamic resultJson;
            try {
                resultJson = JObject.Parse(resultStr);
            }
            catch (Newtonsoft.Json.JsonReaderException e) {
                Tracer.Warning(e, "Unable to parse json");
                return false;
            }
            
            // Reads result.studioMode dynamically and casts it to bool.
            return (bool)resultJson.result.studioMode;
        }

        public string GetCurrentStreamingState()
        {
            // Null until CallForModelWithStatuses has stored a model.
            return CurrentModelStatuses?.StreamingStatus;
        }
        
        public string GetCurrentRecordingState()
        {
            return CurrentModelStatuses?.RecordingStatus;
        }

        public async Task<SlobsResult> GetModelWithStatuses()
        {
            var result = await this.ExecuteSlobsMethod(Constants.IpcRequestMethod, Constants.StreamingService).ConfigureAwait(false);
            // Same query as CallForModelWithStatuses, but the model is returned to the caller
            // instead of being stored.
            return result.Result.Any() ? result.Result.FirstOrDefault() : null;
        }

        #region of equality comparison
        /// <summary>
        /// The only member that Equals compares.
        /// </summary>
        public Guid PipeId { get; set; }

        public bool Equals(StreamlabsPipesApi other)
        {
            // Instances are equal exactly when their PipeIds match; null is never equal.
            return other != null &&
                   PipeId.Equals(other.PipeId);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as StreamlabsPipesApi);
        }

        // the destructor
        ~StreamlabsPipesApi()
        {
            // Runs the same teardown as an explicit Dispose, because Dispose(bool) does not look
            // at its flag.
            Dispose(false);
        }

        // dispose method
        protected virtual void Dispose(bool disposing)
        {
            // After the first call sets disposedValue, later calls do nothing.
            if (!disposedValue) {
                DisposeSubscriptionOnEvents();

                disposedValue = true;
            }
        }


        // call this method when you want to destroy this object
        public void Dispose()
        {
            this.Dispose(true);
            // Skips the finalizer because the teardown has already run.
            GC.SuppressFinalize(this);
        }

        [Obsolete("for testing purposes only")]
        public async Task StreamingStatusChange()
        {
            await this.ExecuteSlobsMethod(Constants.ToggleStreaming, Constants.StreamingService).ConfigureAwait(false);
        }

        [Obsolete("for testing purposes only")]
        public async Task<string> GetModel()
        {
            var result = await this.ExecuteSlobsMethod(Constants.IpcRequestMethod, Constants.ScenesService).ConfigureAwait(false);
            // Takes StreamingStatus from the first scenes-service result, or returns null when the
            // result is empty.
            return result.Result.Any() ? result.Result.FirstOrDefault().StreamingStatus : null;
        }

        public override int GetHashCode()
        {
            // A constant hash stays consistent with PipeId equality even if PipeId changes later,
            // but it puts every instance in the same hash bucket.
            return 0;
        }
        #endregion
    }
}
