namespace Zalbevan.ObsStudioPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using OBSWebsocketDotNet;
    using OBSWebsocketDotNet.Types;

    using Zalbevan.ObsStudioPlugin.Utilities;

    using ObsLocalization = Zalbevan.ObsStudioPlugin.Localization.Localization;

    /// <summary>
    /// The OBS Studio plug-in. It connects to OBS through obs-websocket 4.x while OBS runs, on the port of
    /// OBS's current profile, fills the sources and audio trees of its dynamic actions from OBS's scenes and
    /// follows OBS's events. A tree's key is "item id|source or item|scene".
    /// </summary>
    public class ObsStudioPlugin : Plugin
    {
        private const String DynamicSources = "DynamicSources";
        private const String DynamicMixers = "DynamicMixers";
        private const String ResetDynamicMixers = "ResetDynamicMixers";

        /// <summary>
        /// The volume change of one step of a dial, as a factor of the full volume.
        /// </summary>
        private const Single VolumeStep = 0.01f;

        /// <summary>
        /// obs-websocket listens a moment after OBS starts: a connection is tried once a second, so many times.
        /// </summary>
        private const Int32 ConnectAttempts = 10;

        private readonly OBSWebsocket _obs = new OBSWebsocket();
        private readonly Object _connectLock = new Object();
        private readonly ConcurrentDictionaryNoCase<Boolean> _mutes = new ConcurrentDictionaryNoCase<Boolean>();
        private readonly ConcurrentDictionaryNoCase<Single> _volumes = new ConcurrentDictionaryNoCase<Single>();
        private Dictionary<String, String> _sourceIds;
        private Dictionary<String, String> _audioIds;
        private ImageChangedEventHandler imageChangedHandler;

        internal DictionaryNoCase<SceneSource> SourcesDataTree = new DictionaryNoCase<SceneSource>();

        internal DictionaryNoCase<SceneSource> AudioDataTree = new DictionaryNoCase<SceneSource>();

        /// <summary>
        /// Raised when the images of the actions may have changed: OBS changed a visibility or mute state,
        /// or its scenes.
        /// </summary>
        public event ImageChangedEventHandler ImageChanged
        {
            add { this.imageChangedHandler += value; }
            remove { this.imageChangedHandler -= value; }
        }

        /// <summary>
        /// The item whose visibility OBS changed last.
        /// </summary>
        public SceneItemVisibility CurrentSceneItemVisibility { get; private set; }

        public override void Load()
        {
            this._obs.Disconnected += this.OnObsDisconnected;
            this._obs.SceneItemVisibilityChanged += this.OnSceneItemVisibilityChanged;
            this._obs.SourceMuteStateChanged += this.OnSourceMuteStateChanged;
            this._obs.SourceVolumeChanged += this.OnSourceVolumeChanged;
            this._obs.SceneItemAdded += this.OnSceneItemAddedOrRemoved;
            this._obs.SceneItemRemoved += this.OnSceneItemAddedOrRemoved;
            this._obs.ScenesChanged += this.OnScenesChanged;
            this.ClientApplication.ApplicationStarted += this.OnApplicationStarted;
            this.ClientApplication.ApplicationStopped += this.OnApplicationStopped;

            if (this.IsRunning())
            {
                Helpers.StartNewTask(this.Connect);
            }
            else
            {
                this.ReportNotConnected();
            }
        }

        public override void Unload()
        {
            this.ClientApplication.ApplicationStarted -= this.OnApplicationStarted;
            this.ClientApplication.ApplicationStopped -= this.OnApplicationStopped;
            this._obs.Disconnect();
        }

        public Boolean IsConnectedToObs() => this._obs.IsConnected;

        /// <summary>
        /// Whether the audio source is muted, as OBS last told; noInfo when it told nothing of the source.
        /// </summary>
        public Boolean GetMute(String sourceName, out Boolean noInfo)
        {
            noInfo = !this._mutes.TryGetValue(sourceName ?? "", out var isMuted);
            return isMuted;
        }

        /// <summary>
        /// The properties of the item of the scene, asked from OBS; null when OBS gives none.
        /// </summary>
        public SceneItemProperties GetSceneItemProps(String itemName, String sceneName)
        {
            try
            {
                return this._obs.GetSceneItemProperties(itemName, sceneName);
            }
            catch (Exception ex)
            {
                Tracer.Warning($"OBS: no properties of '{itemName}' in '{sceneName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// "DynamicSources" toggles the visibility of an item, "ResetDynamicMixers" the mute of an audio
        /// source; the other commands are the base's.
        /// </summary>
        public override void RunCommand(String commandName, String commandParam)
        {
            if (commandName == DynamicSources)
            {
                this.RunObsRequest(commandParam, parts =>
                {
                    if (this.GetSceneItemProps(parts[1], parts[2]) is SceneItemProperties item)
                    {
                        this._obs.SetSourceRender(parts[1], !item.Visible, parts[2]);
                    }
                });
            }
            else if (commandName == ResetDynamicMixers)
            {
                this.RunObsRequest(commandParam, parts => this._obs.ToggleMute(parts[1]));
            }
            else
            {
                base.RunCommand(commandName, commandParam);
            }
        }

        /// <summary>
        /// "DynamicMixers" changes the volume of an audio source by diff steps; the other adjustments are the base's.
        /// </summary>
        public override void ApplyAdjustment(String actionName, String actionParameter, Int32 diff)
        {
            if (actionName == DynamicMixers)
            {
                this.RunObsRequest(actionParameter, parts =>
                {
                    var volume = this._volumes.TryGetValue(parts[1], out var known) ? known : this._obs.GetVolume(parts[1]).Volume;
                    volume = Math.Min(Math.Max(volume + diff * VolumeStep, 0), 1);
                    this._obs.SetVolume(parts[1], volume);
                    this._volumes[parts[1]] = volume;
                });
            }
            else
            {
                base.ApplyAdjustment(actionName, actionParameter, diff);
            }
        }

        //#######################################################################

        // Runs a request on the source or item that the action parameter names, while connected.
        private void RunObsRequest(String actionParameter, Action<String[]> request)
        {
            if (!ObsCommon.IsSplitToGetSceneSource(actionParameter, out var parts))
            {
                return;
            }

            if (!this.IsConnectedToObs())
            {
                Tracer.Warning($"OBS: not connected, '{actionParameter}' not run");
                return;
            }

            try
            {
                request(parts);
            }
            catch (Exception ex)
            {
                Tracer.Warning($"OBS: '{actionParameter}' failed: {ex.Message}");
            }
        }

        private void Connect()
        {
            lock (this._connectLock)
            {
                if (this.IsConnectedToObs())
                {
                    return;
                }

                this.OnPluginStatusChanged(PluginStatus.Normal, ObsLocalization.ConnectingToOBS, null);
                var url = "ws://localhost:" + Utils.GetServerPort();
                if (Utils.IsAuthRequired())
                {
                    Tracer.Warning("OBS: obs-websocket asks for a password and the plug-in has none");
                }

                for (var attempt = 1; attempt <= ConnectAttempts && this.IsRunning(); attempt++)
                {
                    try
                    {
                        this._obs.Connect(url, String.Empty);
                        Tracer.Trace("OBS: connected to " + url);
                        this.UpdateTrees();
                        this.OnPluginStatusChanged(PluginStatus.Normal, null, null);
                        return;
                    }
                    catch (AuthFailureException)
                    {
                        Tracer.Error("OBS: " + url + " refused the authentication");
                        break;
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning($"OBS: cannot connect to {url} ({attempt}): {ex.Message}");
                        Helpers.Sleep(1000);
                    }
                }

                this.ReportNotConnected();
            }
        }

        private void ReportNotConnected()
        {
            switch (this.ClientApplication.GetApplicationStatus())
            {
                case ClientApplicationStatus.NotInstalled:
                    this.OnPluginStatusChanged(PluginStatus.Error, ObsLocalization.OBSNotInstalled, null);
                    break;
                case ClientApplicationStatus.Installed:
                    this.OnPluginStatusChanged(PluginStatus.Error, ObsLocalization.OBSNotRunning, null);
                    break;
                default:
                    this.OnPluginStatusChanged(PluginStatus.Error, ObsLocalization.ConnectionErrorPleaseRestart, null);
                    break;
            }
        }

        /// <summary>
        /// Fills both trees from OBS's scenes: every item in the sources tree, the items whose source type
        /// has audio in the audio tree, with the mute state and volume of their sources. The service hears of
        /// it when a tree got other keys.
        /// </summary>
        private void UpdateTrees()
        {
            var audioTypes = new HashSet<String>(this._obs.GetSourceTypesList().Where(t => t.HasAudio).Select(t => t.TypeID));
            var sources = new DictionaryNoCase<SceneSource>();
            var audio = new DictionaryNoCase<SceneSource>();
            var audioSourceNames = new HashSet<String>();
            foreach (var scene in this._obs.ListScenes())
            {
                foreach (var item in scene.Items)
                {
                    var key = item.ID + "|" + item.SourceName + "|" + scene.Name;
                    sources[key] = new SceneSource(scene.Name, item.SourceName, key);
                    if (audioTypes.Contains(item.InternalType))
                    {
                        audio[key] = new SceneSource(scene.Name, item.SourceName, key);
                        if (audioSourceNames.Add(item.SourceName))
                        {
                            var volumeInfo = this._obs.GetVolume(item.SourceName);
                            this._mutes[item.SourceName] = volumeInfo.Muted;
                            this._volumes[item.SourceName] = volumeInfo.Volume;
                        }
                    }
                }
            }

            var sourcesChanged = AreKeysChanged(sources.Keys, "Sources", ref this._sourceIds);
            var audioChanged = AreKeysChanged(audio.Keys, "Audio", ref this._audioIds);
            this.SourcesDataTree = sources;
            this.AudioDataTree = audio;
            Tracer.Trace($"OBS: {sources.Count} items, {audio.Count} audio items");
            if (sourcesChanged || audioChanged)
            {
                this.PluginActionsChanged(sourcesChanged || audioChanged, audioChanged);
            }

            this.imageChangedHandler?.Invoke(this, EventArgs.Empty);
        }

        // The keys keep their ids from one update to the next; a tree changed when its ids and keys did.
        private static Boolean AreKeysChanged(IEnumerable<String> keys, String groupName, ref Dictionary<String, String> ids)
        {
            Utils.ToPluginActionParamWithId(keys.ToList(), groupName, ids, out var areEqual, out var idsAfter);
            ids = idsAfter;
            return !areEqual;
        }

        //#######################################################################

        private void OnApplicationStarted(Object sender, ClientApplicationChangedEventArgs e) => Helpers.StartNewTask(this.Connect);

        private void OnApplicationStopped(Object sender, ClientApplicationChangedEventArgs e)
        {
            this._obs.Disconnect();
            this.ReportNotConnected();
            this.imageChangedHandler?.Invoke(this, EventArgs.Empty);
        }

        private void OnObsDisconnected(Object sender, EventArgs e)
        {
            Tracer.Warning("OBS: obs-websocket closed the connection");
            this.ReportNotConnected();
            this.imageChangedHandler?.Invoke(this, EventArgs.Empty);
        }

        private void OnSceneItemVisibilityChanged(OBSWebsocket sender, String sceneName, String itemName, Boolean isVisible)
        {
            Tracer.Trace($"OBS: '{itemName}' in '{sceneName}' is {(isVisible ? "shown" : "hidden")}");
            this.CurrentSceneItemVisibility = new SceneItemVisibility(itemName, isVisible);
            this.imageChangedHandler?.Invoke(this, EventArgs.Empty);
        }

        private void OnSourceMuteStateChanged(OBSWebsocket sender, String sourceName, Boolean muted)
        {
            Tracer.Trace($"OBS: '{sourceName}' is {(muted ? "muted" : "not muted")}");
            this._mutes[sourceName] = muted;
            this.imageChangedHandler?.Invoke(this, EventArgs.Empty);
        }

        private void OnSourceVolumeChanged(OBSWebsocket sender, String sourceName, Single volume)
        {
            Tracer.Trace($"OBS: volume of '{sourceName}' is {volume}");
            this._volumes[sourceName] = volume;
        }

        private void OnSceneItemAddedOrRemoved(OBSWebsocket sender, String sceneName, String itemName) => this.OnScenesChanged(sender, EventArgs.Empty);

        private void OnScenesChanged(Object sender, EventArgs e)
        {
            try
            {
                this.UpdateTrees();
            }
            catch (Exception ex)
            {
                Tracer.Warning("OBS: cannot read the scenes: " + ex.Message);
            }
        }
    }
}
