/*
 * Keeps a local picture of the scenes, scene items and audio mixers read through PipesApi, and
 * turns it into the dynamic action parameters that users pick from.
 * UpdateDynamicActionParametersByScenes fetches the scene list once and hands it to
 * Mixers_ToDataTree, Update_DynamicScenesParams and Sources_ToDataTree in that order. Those
 * methods rebuild AudioDataTree, the scene and source id-to-name maps and SourcesDataTree, write
 * the maps to cache and raise change notifications. The visibility helpers split a comma-separated
 * parameter into scene, scene item and source ids and find the matching node. They then read its
 * visibility, toggle it through PipesApi, or overwrite the Visible flag in the cached scene
 * collection under sceneColLock.
 */
namespace Zalbevan.StreamlabsPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using SLOBSharp.Client.Responses;

    #region ENUMS

    /// <summary>
    /// Chooses which id-to-name map SaveItemsIdNaneToCache receives: scenes from
    /// Update_DynamicScenesParams, sources from Sources_ToDataTree.
    /// </summary>
    public enum ScenesSourcesSelector
    {
        ScenesListSelector = 0,
        SourcesListSelector = 1,
        /// <summary>
        /// Scenes and Sources are aliases holding the same values 0 and 1, so either spelling
        /// selects the same map.
        /// </summary>
        Scenes = ScenesListSelector,
        Sources = SourcesListSelector,
    }

    #endregion

    public partial class StreamlabsPlugin : Plugin
    {
        /// <summary>
        /// Guards access to PipesApi.CurrentSceneCollection in the two UpdateSourceVisibility
        /// methods.
        /// </summary>
        private readonly object sceneColLock;

        /// <summary>
        /// Replaced as a whole by Mixers_ToDataTree through SetDynamicMixersParams, one entry per
        /// AudioDataTree value.
        /// </summary>
        private PluginActionParameter[] dynamicMixersParams;

        #region MIXERS SECTION DEFINITIONS

        /// <summary>
        /// These prefixes match the start of the desktop and mic entries listed in SpecialSources.
        /// </summary>
        private const string desktop_audio_ = "Desktop Audio ";
        private const string MicAuxPrefix = "Mic/Aux ";
        /// <summary>
        /// Names of the global audio mixers; Mixers_ToDataTree leaves any mixer with one of these
        /// names out of AudioDataTree, so they get no per-scene parameter.
        /// </summary>
        private static readonly string[] SpecialSources =
        {
            "Desktop Audio Mute",
            "Desktop Audio Slider",
            "Desktop Audio 2 Mute",
            "Desktop Audio 2 Slider",
            "Mic/Aux Mute",
            "Mic/Aux Slider",
            "Mic/Aux 2 Mute",
            "Mic/Aux 2 Slider",
            "Mic/Aux 3 Mute",
            "Mic/Aux 3 Slider",
            "Mic/Aux 4 Mute",
            "Mic/Aux 4 Slider",
        };

        /// <summary>
        /// Case-insensitive set built from SpecialSources, so a mixer named "mic/aux mute" is
        /// treated the same as "Mic/Aux Mute".
        /// </summary>
        private readonly HashSet<string> HashSpecialSources = new HashSet<string>(SpecialSources, StringComparer.OrdinalIgnoreCase);
        #endregion

        #region PARAMETRIC COMMANDS PARAMS

        private PluginActionParameter[] DynamicScenesParams;
        private PluginActionParameter[] DynamicSourcesParams;
        /// <summary>
        /// Scene id to scene name, cleared and refilled by Update_DynamicScenesParams; on a
        /// duplicate id, Add throws, the exception is traced, and the first name is kept.
        /// </summary>
        private Dictionary<string, string> _sceneIdToName;
        /// <summary>
        /// Keyed by the composite "sceneId#SI:sceneItemId#SI:sourceId" string built in
        /// Sources_ToDataTree, with the node name as value; IsSourcesCacheEmpty reads its count.
        /// </summary>
        internal Dictionary<string, string> _sourceIdToName;

        #endregion

        #region URL

        private const string Help = "More Info";
        private const string SupportUrl = "https://support.vendor.example/streamlabs-guide";

        #endregion

        /// <summary>
        /// Custom accessors update the delegate field without a lock: each pass reads the current
        /// delegate, builds the combined or reduced one, and swaps it in only if the field still
        /// holds what was read. Otherwise it retries, so concurrent subscribers never overwrite
        /// each other.
        /// </summary>
        public event ReadyToConnectEventHandler ConnectionForSubscription
        {
            add
            {
                ReadyToConnectEventHandler removeHandler;
                ReadyToConnectEventHandler oldHandler = this.readyToConnectHandler;
                do
                {
                    removeHandler = oldHandler;
                    ReadyToConnectEventHandler newValue = (ReadyToConnectEventHandler)Delegate.Combine(removeHandler, value);
                    // CompareExchange returns the value the field held; when that equals
                    // removeHandler the swap happened and the loop ends, otherwise oldHandler
                    // carries the newer value into the next pass.
                    oldHandler = Interlocked.CompareExchange(ref this.readyToConnectHandler, newValue, removeHandler);
                }
                while (oldHandler != removeHandler);
            }
            remove
            {
                ReadyToConnectEventHandler removeHandler;
                ReadyToConnectEventHandler oldHandler = this.readyToConnectHandler;
                do
                {
                    removeHandler = oldHandler;
                    // If value is not in the invocation list, Delegate.Remove returns the list
                    // unchanged and the swap stores the same delegate back.
                    ReadyToConnectEventHandler newValue = (ReadyToConnectEventHandler)Delegate.Remove(removeHandler, value);
                    oldHandler = Interlocked.CompareExchange(ref this.readyToConnectHandler, newValue, removeHandler);
                }
                while (oldHandler != removeHandler);
            }
        }

        private ReadyToConnectEventHandler readyToConnectHandler;
        private ImageChangedEventHandler imageChangedHandler;
        private readonly object firstStartLock;

        #region Subscription

        /// <summary>
        /// Static, so the flag is shared by every plugin instance in the process.
        /// </summary>
        internal static bool IsSubscriptionActivated;
        private static List<int> list_pids;
        private static DateTime _dtStartStopStreamingTouch;
        private static DateTime _dtStartStopRecordingTouch;

        #endregion

        private const string Offline = "offline";

        /// <summary>
        /// The two command verbs shared by the stream, recording and replay buffer start/stop
        /// actions.
        /// </summary>
        private readonly
            string[] statuses_Stream_Start_Stop_Rec_ReplayBuffer = new[]
                                                                   {
                                                                       "start",
                                                                       "stop",
                                                                   };
        /// <summary>
        /// Keyed by the composite scene-item key; each value holds scene name, node name and the
        /// same key.
        /// </summary>
        internal DictionaryNoCase<SceneSource> SourcesDataTree;

        /// <summary>
        /// Keyed by "tick. mixerName =&gt; sceneName" as built in Mixers_ToDataTree; each value
        /// carries the mixer's ResourceId as its action parameter.
        /// </summary>
        internal DictionaryNoCase<SceneSource> AudioDataTree;

        /// <summary> Current streaming state of SLOBS. </summary>
        private string _currentStreamingState;


        /// <summary> Current recording state. </summary>
        private string _currentRecordingState;


        /// <summary> Current studio mode state. </summary>
        private bool _isCurrentStudioModeOn;


        /// <summary> Current replay buffer state of SLOBS. </summary>
        private string _currentReplayBufferState;

        private ImageChangedEventHandler sourcesChangedHandler;

        private System.Timers.Timer timerRecording;
        private readonly object _parametersFileLocker;
        private const string CacheDirName = "Cache";
        private const string CachedScenesFileName = "scenes.json";
        private const string CachedSourcesFileName = "sources.json";

        /// <summary>
        /// Fetches the scene list on every call and scans scenes in order, then their nodes,
        /// returning the first node whose SourceId matches. A source placed in several scenes
        /// therefore resolves to its node in the earliest scene; null when there are no scenes or
        /// no match.
        /// </summary>
        public SlobsNode GetSource(string sourceId)
        {
            var listScenes = this.PipesApi.ScenesList();
            if (listScenes == null ||
                listScenes.Count <= 0)
            {
                return null;
            }

            foreach (var scene in listScenes)
            {
                foreach (var item in scene.Nodes)
                {
                    if (item.SourceId == sourceId)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Fetches the scene list afresh and requires all three ids to match exactly (ordinal
        /// comparison); returns null when the list is null or nothing matches.
        /// </summary>
        public SlobsNode GetSource(string sceneId, string sceneItemId, string sourceId)
        {
            var listScenes = this.PipesApi.ScenesList();
            if (listScenes == null)
            {
                return null;
            }

            foreach (var slobsResult in listScenes)
            {
                if (slobsResult.Id != sceneId)
                {
                    continue;
                }

                foreach (var item in slobsResult.Nodes)
                {
                    if (item.SceneItemId != sceneItemId)
                    {
                        continue;
                    }

                    if (item.SourceId != sourceId)
                    {
                        continue;
                    }

                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the collection reference under sceneColLock and scans it after the lock is
        /// released. It writes Visible only on the cached node, without sending anything to SLOBS.
        /// Convert.ToBoolean accepts "true"/"false" in any case, maps null to false and throws
        /// FormatException on other text.
        /// </summary>
        public bool UpdateSourceVisibility
        (
            string sceneId,
            string sceneItemId,
            string sourceId,
            string isVisible
        )
        {
            IEnumerable<SlobsResult> currentSceneCollection = null;
            lock (this.sceneColLock)
            {
                currentSceneCollection = this.PipesApi?.CurrentSceneCollection;
            }

            if (currentSceneCollection == null ||
                !currentSceneCollection.Any())
            {
                return false;
            }

            foreach (var scene in currentSceneCollection)
            {
                if (scene.Id != sceneId)
                {
                    continue;
                }

                foreach (var item in scene.Nodes)
                {
                    if (item.SceneItemId != sceneItemId)
                    {
                        continue;
                    }

                    if (item.SourceId != sourceId)
                    {
                        continue;
                    }

                    item.Visible = Convert.ToBoolean(isVisible);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same lookup and write as UpdateSourceVisibility, but the whole scan and the write of
        /// Visible happen while sceneColLock is held; returns true on the first node matching all
        /// three ids.
        /// </summary>
        public bool UpdateSourceVisibility2
        (
            string sceneId,
            string sceneItemId,
            string sourceId,
            string isVisible
        )
        {
            lock (this.sceneColLock)
            {
                if (this.PipesApi?.CurrentSceneCollection == null ||
                    !this.PipesApi.CurrentSceneCollection.Any())
                {
                    return false;
                }

                foreach (var scene in this.PipesApi.CurrentSceneCollection)
                {
                    if (scene.Id != sceneId)
                    {
                        continue;
                    }

                    foreach (var item in scene.Nodes)
                    {
                        if (item.SceneItemId != sceneItemId)
                        {
                            continue;
                        }

                        if (item.SourceId != sourceId)
                        {
                            continue;
                        }

                        item.Visible = Convert.ToBoolean(isVisible);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the node from the action parameter, rebuilds the scene-item parameter with
        /// FormatIdsToSceneItem, and asks SLOBS to apply the inverse of the node's current Visible.
        /// The local node is left as it is; the returned value is the node's name, or null when
        /// lookup fails or the rebuilt parameter is empty.
        /// </summary>
        public string ReverseSourceVisibility(string dynamicActionParameter)
        {
            var obj = this.GetSourceByActionParameter(dynamicActionParameter, out var ids);
            if (obj == null)
            {
                return null;
            }

            var sceneId = ids[0];
            var sceneItemId = ids[1];
            var sourceId = ids[2];
            var actionParameter = StreamlabsPipesApi.FormatIdsToSceneItem(sceneId, sceneItemId, sourceId);
            if (string.IsNullOrEmpty(actionParameter))
            {
                var toTraceStr = new[]
                                 {
                                     "StreamlabsPlugin: Cannot toggle Visibility of ",
                                     obj.Name,
                                     " because ActionParameter is Empty (",
                                     dynamicActionParameter,
                                     ")",
                                 };
                Tracer.Error(string.Concat(toTraceStr));
                return null;
            }

            this.PipesApi.SetSourceVisibility(actionParameter, !obj.Visible.Value);
            return obj.Name;
        }

        /// <summary>
        /// Toggles the visibility of the source according to action parameter and returns it.
        /// </summary>
        /// <param name="dynamicActionParameter">The dynamic action parameter.</param>
        /// <returns></returns>
        public SlobsNode
            ReverseAndGetSourceVisibility2(string dynamicActionParameter)
        {
            var obj = this.GetSourceByActionParameter(dynamicActionParameter, out var ids);
            if (obj == null)
            {
                return null;
            }

            var sceneId = ids[0];
            var sceneItemId = ids[1];
            var sourceId = ids[2];
            var actionParameter = StreamlabsPipesApi.FormatIdsToSceneItem(sceneId, sceneItemId, sourceId);
            if (string.IsNullOrEmpty(actionParameter))
            {
                var array = new[]
                            {
                                "StreamlabsPlugin: Cannot toggle Visibility of ",
                                obj.Name,
                                " because ActionParameter is Empty (",
                                dynamicActionParameter,
                                ")",
                            };
                Tracer.Error(string.Concat(array));
                return null;
            }

            this.PipesApi.SetSourceVisibility(actionParameter, !obj.Visible.Value);
            obj.Visible = !obj.Visible;
            return obj;
        }

        /// <summary>
        /// Gets the source by action parameter. Action parameter is a comma-separated string. Example: SceneId{Comma}SceneItemId{Comma}SourceId
        /// </summary>
        /// <param name="dynamicActionParameter">The dynamic action parameter.</param>
        /// <param name="ids">The ids.</param>
        /// <returns></returns>
        internal SlobsNode GetSourceByActionParameter(string dynamicActionParameter, out string[] ids)
        {
            if (string.IsNullOrEmpty(dynamicActionParameter))
            {
                ids = null;
                return null;
            }

            ids = dynamicActionParameter.Trim().SplitCsv(',');
            if (ids.Length < 4)
            {
                Tracer.Warning(dynamicActionParameter ?? "");
                return null;
            }

            return this.GetSource(ids[0], ids[1], ids[2]);
        }

        /// <summary>
        /// Returns null for a null or empty id instead of scanning the scene list.
        /// </summary>
        private SlobsNode GetSourceBySourceId(string sourceId)
        {
            if (!string.IsNullOrEmpty(sourceId))
            {
                return this.GetSource(sourceId);
            }

            return null;
        }

        /// <summary>
        /// Parses the same four-field parameter as GetSourceByActionParameter, then writes the flag
        /// into the cached scene collection through UpdateSourceVisibility2; nothing is sent to
        /// SLOBS here.
        /// </summary>
        private bool SetSourceVisibilityByCombinedActionParameter(string dynamicActionParameter, string isVisible)
        {
            if (string.IsNullOrEmpty(dynamicActionParameter))
            {
                return false;
            }

            var ids = dynamicActionParameter.Trim().SplitCsv(',');
            if (ids.Length < 4)
            {
                Tracer.Warning("Invalid ActionParameter: " + dynamicActionParameter);
                return false;
            }

            return this.UpdateSourceVisibility2(ids[0], ids[1], ids[2], isVisible);
        }

        public PluginActionParameter[] GetDynamicMixersParams()
            => this.dynamicMixersParams;

        public void SetDynamicMixersParams(PluginActionParameter[] value)
            => this.dynamicMixersParams = value;

        /// <summary>
        /// True after Sources_ToDataTree runs on scenes that have no non-folder nodes, or when it
        /// was given no scenes.
        /// </summary>
        internal bool IsSourcesCacheEmpty => this._sourceIdToName.Count == 0;

        /// <summary>
        /// One fetch of the scene list feeds all three rebuilds; when PipesApi returns null, the
        /// trees, maps and parameters keep their previous contents.
        /// </summary>
        public void UpdateDynamicActionParametersByScenes()
        {
            var listScenes = this.PipesApi.ScenesList();
            if (listScenes == null)
            {
                return;
            }

            this.Mixers_ToDataTree(listScenes);
            this.Update_DynamicScenesParams(listScenes);
            this.Sources_ToDataTree(listScenes);
        }

        /// <summary>
        /// Each scene becomes a parameter of (id, name, empty group). The map is cleared first so
        /// removed scenes do not linger. With null scenes, the parameters become an empty array and
        /// the cache is not written. A duplicate id still yields two parameters, while the map
        /// keeps only the first name.
        /// </summary>
        private void Update_DynamicScenesParams(IEnumerable<SlobsResult> scenes)
        {
            var pluginActionParameters = new List<PluginActionParameter>();
            this._sceneIdToName.Clear();
            if (scenes != null)
            {
                foreach (var sceneItem in scenes)
                {
                    pluginActionParameters.Add(new PluginActionParameter(sceneItem.Id, sceneItem.Name, ""));
                    try
                    {
                        this._sceneIdToName.Add(sceneItem.Id, sceneItem.Name);
                    }
                    catch (Exception exc)
                    {
                        Tracer.Trace("StreamlabsPlugin.Update_DynamicScenesParams: adding sourceId to Cache: " + exc.Message + "\nItem: #{6302}#");
                    }
                }

                this.SaveItemsIdNaneToCache(this._sceneIdToName, ScenesSourcesSelector.ScenesListSelector);
            }

            this.DynamicScenesParams = pluginActionParameters.ToArray();
            Tracer.Trace(string.Format("StreamlabsPlugin: updated scenes: {0}", this.DynamicScenesParams?.Length));
        }

        #region TreeData

        /// <summary>
        /// Folder nodes are skipped. A node gets the key sceneId + "#SI:" + sceneItemId + "#SI:" +
        /// sourceId, e.g. scene "A", item "5", source "x" gives "A#SI:5#SI:x". The parameter
        /// derived from it replaces each "#SI:" with a comma and appends the name, giving
        /// "A,5,x,Camera", the form GetSourceByActionParameter splits.
        /// </summary>
        private void Sources_ToDataTree(IEnumerable<SlobsResult> scenes)
        {
            string keySource = null;
            this.SourcesDataTree.Clear();
            this._sourceIdToName.Clear();
            if (scenes != null)
            {
                foreach (var scene in scenes)
                {
                    if (scene.Nodes == null)
                    {
                        continue;
                    }

                    foreach (var sourceItem in scene.Nodes)
                    {
                        if (sourceItem.SceneNodeType == SceneNodeType.Folder)
                        {
                            continue;
                        }

                        keySource = scene.Id + "#SI:" + sourceItem.SceneItemId + "#SI:" + sourceItem.SourceId;
                        this.SourcesDataTree.Add(keySource, new SceneSource(scene.Name, sourceItem.Name, keySource));
                        try
                        {
                            this._sourceIdToName.Add(keySource, sourceItem.Name);
                        }
                        catch (Exception exc)
                        {
                            Tracer.Trace("StreamlabsPlugin.Sources_ToDataTree: adding keySource to Cache: " + exc.Message + "\nkeySource: #098334#");
                        }
                    }
                }

                this.SaveItemsIdNaneToCache(this._sourceIdToName, ScenesSourcesSelector.SourcesListSelector);
            }

            // The visibility command's parameters: "sceneId,sceneItemId,sourceId,name".
            this.DynamicSourcesParams = this.SourcesDataTree.Select(s => new PluginActionParameter(s.Key.Replace("#SI:", ",") + "," + s.Value.SourceName, s.Value.SourceName, s.Value.SceneName)).ToArray();

            // Both handlers are raised with null sender and arguments after DynamicSourcesParams
            // has been replaced.
            this.sourcesChangedHandler?.Invoke(null, null);
            this.imageChangedHandler?.Invoke(null, null);
        }

        /// <summary>
        /// Queries the mixers of each scene from PipesApi. tick restarts at zero for every scene,
        /// so keys read like "0. Music =&gt; Scene A", "1. Music =&gt; Scene A", and a mixer name
        /// repeated within one scene still gets a distinct key. specialSourcesFound is reset on
        /// each call.
        /// </summary>
        private void Mixers_ToDataTree(IEnumerable<SlobsResult> scenes)
        {
            var specialSourcesFound = new Dictionary<string, bool>();

            for
            (
                var index = 0;
                index < SpecialSources.Length;
                index++
            )
            {
                specialSourcesFound.Add(SpecialSources[index], false);
            }

            this.AudioDataTree.Clear();

            if (scenes != null)
            {
                foreach (var scene in scenes)
                {
                    var tick = 0;
                    var mixers = this.PipesApi.GetMixersForTheScene(scene.Id);
                    for
                    (
                        var index = 0;
                        index < mixers.Length;
                        index++
                    )
                    {
                        var sourceId = mixers[index].ResourceId;
                        var mixerName = mixers[index].Name;
                        string name = null;
                        // Ordinary mixers are labelled with the scene name. Special mixers end
                        // with name null or empty, so the check below drops them; the first
                        // sighting of each is marked in specialSourcesFound.
                        if (!this.HashSpecialSources.Contains(mixerName))
                        {
                            name = scene.Name;
                        }
                        else
                        {
                            // Keys are copied to an array because a value is assigned inside the
                            // loop, which would break a live enumeration of the dictionary's key
                            // collection.
                            foreach (var key in specialSourcesFound.Keys.ToArray())
                            {
                                if (!key.EqualsNoCase(mixerName))
                                {
                                    continue;
                                }

                                if (specialSourcesFound[key])
                                {
                                    continue;
                                }

                                specialSourcesFound[key] = true;
                                name = "";

                                break;
                            }
                        }

                        // Also drops ordinary mixers whose scene has an empty name.
                        if (!string.IsNullOrEmpty(name))
                        {
                            var key = string.Format("{0}. {1} => {2}", tick++, mixerName,
                                                    scene.Name);
                            this.AudioDataTree.Add(key, new SceneSource(scene.Name, mixerName, sourceId));
                        }
                    }
                }
            }

            // Each parameter uses the mixer's ResourceId as value, the mixer name as display text
            // and the scene name as group.
            this.SetDynamicMixersParams(this.AudioDataTree.Values.Select(m => new PluginActionParameter(m.SourceActionParameter, m.SourceName, m.SceneName)).ToArray());
            Tracer.Trace(string.Format("StreamlabsPlugin.Mixers_ToDataTree: AudioDataTree: {0}", this.AudioDataTree.Count));
            // Notifies the base Plugin that the action list changed, after the mixer parameters
            // have been replaced.
            base.PluginActionsChanged(false, true);
        }

        #endregion

        #region REPLAY

        /// <summary>
        /// Fetches the scene list afresh and returns the Visible value of the node matching all
        /// three ids. Null means no scene list, no match or a node whose own Visible is null, and
        /// callers cannot tell these cases apart.
        /// </summary>
        public bool? GetSourceVisibility(string sceneId, string sceneItemId, string sourceId)
        {
            var listScenes = this.PipesApi.ScenesList();
            if (listScenes != null)
            {
                foreach (var scene in listScenes)
                {
                    if (scene.Id != sceneId)
                    {
                        continue;
                    }

                    foreach (var item in scene.Nodes)
                    {
                        if (item.SceneItemId != sceneItemId)
                        {
                            continue;
                        }

                        if (item.SourceId != sourceId)
                        {
                            continue;
                        }

                        return item.Visible;
                    }
                }
            }

            return null;
        }

        #endregion
    }
}
