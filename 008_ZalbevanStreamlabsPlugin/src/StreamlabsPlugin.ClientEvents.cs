/*
 * Connects the plugin to the SLOBS API pipe and then reacts to events pushed by the client.
 * CheckPipeAndConnectivity probes the pipe through CanConnect. If that fails, it shows an overlay,
 * reports the status and unloads. If it succeeds, it reads the streaming and recording states,
 * studio mode, the scenes and the active scene, then refreshes the action parameters and signals
 * that the pipe is ready. OnEventFromClient dispatches on the event name to refresh scene
 * collections, source visibility or stored states, then fires sourcesChangedHandler or
 * OnActionImageChanged so button images follow. LatestSourceName is shared state: it is cleared on
 * connect, set by StreamingServiceStatus and consumed when a matching source event arrives.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SLOBSharp.Client.Responses;

namespace Zalbevan.StreamlabsPlugin
{
    public partial class StreamlabsPlugin : Plugin
    {
        private async Task CheckPipeAndConnectivity()
        {
            // Clears the pairing name before anything else runs, so a source name saved in an
            // earlier session cannot match an event from this one.
            this.LatestSourceName = null;
            Tracer.Trace("CheckPipeAndConnectivity()");

            // do we find the SLOBS API pipe file?
            if (!await this.CanConnect().ConfigureAwait(false))
            {
                Tracer.Error("SLOBS Api pipe not found. Aborting.");
                this.NativeApi.GetNativeOverlay().Show("SLOBS_not_found", null, "", -1);
                this.UpdatePluginStatus("SLOBS_not_found", false);
                // The return after Unload keeps the remaining pipe calls from running against a
                // pipe that never answered.
                this.Unload();
                return;
            }
            Tracer.Trace("CheckPipeAndConnectivity: SLOBS SLOBS API pipe available - closing it ...");

            // this runs long for custom apps ...
            await this.PipesApi.CallForModelWithStatuses().ConfigureAwait(false);

            // These getters run only after CallForModelWithStatuses has been awaited.
            this.CurrentStreamingState = this.PipesApi.GetCurrentStreamingState();
            this.CurrentRecordingState = this.PipesApi.GetCurrentRecordingState();
            Tracer.Trace($"Streaming / Recording states : {this.CurrentStreamingState} / {this.CurrentRecordingState}");
            Tracer.Trace("Streaming / Recording states ...");

            bool currentStudioMode = await this.PipesApi.CallForModelWithStudioModeStatus().ConfigureAwait(false);

            this.IsCurrentStudioModeOn = currentStudioMode;
            
            Tracer.Trace($"CheckPipeAndConnectivity: IsStudioMode = {this.IsCurrentStudioModeOn}");

            // now get scene & source collections.
            Tracer.Trace("CheckPipeAndConnectivity: reading scenes ...");
            // Scenes must be read before AssignActiveScene, which runs next and depends on the
            // scene list being loaded.
            await this.PipesApi.ReadScenesAsync().ConfigureAwait(false);

            Tracer.Trace("CheckPipeAndConnectivity: assigning active scene ...");
            this.PipesApi.AssignActiveScene();
            Tracer.Trace("CheckPipeAndConnectivity: active scene assigned");

            this.UpdateDynamicActionParametersByScenes();
            // The returned task is discarded, so the image refresh is fire-and-forget and any
            // exception from it is not observed here.
            _ = this.OnActionImageChanged("AssignScene");

            // inform the zalbevan software that the action list was updated.
            this.PluginActionsChanged(true, true);

            // inform the client that the pipe connection is ready ...
            this.OnPipeConnectionIsReady();
        }

        /// <summary>
        /// Waits 20 ms, then tries the warm-up connection up to nine times (i runs from 1 to 9),
        /// pausing 50 ms after each failure. The worst case is roughly 20 + 9 × 50 = 470 ms plus
        /// the time of the calls themselves. It returns true on the first success.
        /// </summary>
        private async Task<bool> CanConnect()
        {
            await Task.Delay(20).ConfigureAwait(false);
            for (int i = 1; i < 10; i++)
            {
                bool connected = await this.PipesApi.IsWarmingUpConnectionSucceeded().ConfigureAwait(false);
                Tracer.Warning($"CanConnect({i}): {connected}");
                if (connected)
                {
                    return true;
                }
                await Task.Delay(50).ConfigureAwait(false);
            }

            // not connected!
            return false;
        }

        private async Task OnEventFromClient(string eventName, string[] args)
        {
            // A null args array is only turned into an empty string for this log line; args itself
            // stays null.
            string eventArgsStr = args != null ? string.Join(Utils.ArgsSeparatorStr, args) : string.Empty;
            Tracer.Trace($"ClientEvent: '{eventName}'," + Utils.StrCrLf +
                         $"args[{eventArgsStr}]");

            switch (eventName)
            {
                // SCENE-VISIBILITY-CHANGE
                case Utils.ClientEventNames.SceneItemVisibilityChanged:
                    // Needs at least two values, args[0] and args[1], both of which are passed to
                    // AssignSelectedScene.
                    if (this.PipesApi != null && args.Length > 1)
                    {
                        this.PipesApi.AssignSelectedScene(args[0], args[1]);
                        _ = this.OnActionImageChanged("AssignScene");
                    }
                    else
                    {
                        Tracer.Error($"OnEventFromClient() - not yet initialized: " +
                            $"this.sapi != null -> {this.PipesApi != null} or args[{args[0]}]");
                    }

                    break;

                // SCENE-COLLECTIONS-CHANGE / SCENE-COLLECTION-CHANGED
                case Utils.ClientEventNames.SceneCollectionsChanged:
                case Utils.ClientEventNames.SceneCollectionChanged:
                    this.Update_SceneCollection_And_Actions_List();
                    await this.PipesApi.AssignActiveSceneAsync().ConfigureAwait(false);
                    // The null-conditional chain passes null as the scene id when PipesApi or its
                    // ActiveScene is missing.
                    _ = this.OnActionImageChanged("AssignScene", this.PipesApi?.ActiveScene?.Id);
                    break;

                // SCENE-ITEM-ADDED/REMOVED, SCENE-ACTIVE-DEACTIVE
                case Utils.ClientEventNames.SceneItemAdded:
                case Utils.ClientEventNames.SceneItemRemoved:
                case Utils.ClientEventNames.SceneItemActiveChanged:
                    // The lookup runs for all three event kinds, but only the
                    // SceneItemActiveChanged branch below inspects the result.
                    SlobsNode sourceNode = this.GetSourceBySourceId(args[0]);
                    if (string.Compare(eventName, Utils.ClientEventNames.SceneItemActiveChanged, StringComparison.InvariantCulture) == 0)
                    {
                        if (sourceNode == null)
                        {
                            // we seem to get those events shortly after connecting (after application restart)
                            Tracer.Warning("OnEventFromClient: #### SceneItemActiveChanged - source == null(!) ####");
                            break;
                        }

                        // sync to prevent double toggle
                        if (this.LatestSourceName != null && string.CompareOrdinal(sourceNode.Name, this.LatestSourceName) == 0)
                        {
                            this.LatestSourceName = null;
                        }
                    }

                    this.Update_SceneCollection_And_Actions_List();
                    this.sourcesChangedHandler?.Invoke(null, null);
                    break;

                // PARAMETER SOURCE VISIBILITY
                case Utils.ClientEventNames.SceneItemVisibilityChangedByParameter:
                    string[] requestedActionParameters;
                    // Resolves the source from the combined parameter in args[0]. The out array is
                    // not used further in this branch.
                    SlobsNode parameterSource = this.GetSourceByActionParameter(args[0], out requestedActionParameters);
                    if (parameterSource == null)
                    {
                        Tracer.Trace($"SceneItemVisibilityChangedByParameter(PARAMETER) -> parameter = " +
                                     $"NULL, we had probably updated it just before. No imageChanged~!");
                        break;
                    }

                    // sync to prevent double firings
                    if (this.LatestSourceName != null && string.CompareOrdinal(parameterSource.Name, this.LatestSourceName) == 0)
                    {
                        this.LatestSourceName = null;
                    }

                    this.Update_SceneCollection_And_Actions_List();
                    this.sourcesChangedHandler?.Invoke(null, null);
                    break;

                // SCENES CHANGED
                case Utils.ClientEventNames.SceneItemRenamed:
                    this.Update_SceneCollection_And_Actions_List();
                    // Requires three values so args[2] can be read. An example is args =
                    // ["scene_abc", "item", "x"]: the "scene" prefix matches case-insensitively
                    // and selects the scene. Anything else is treated as a source change.
                    if (args.Length > 2 && (args[0].StartsWithNoCase("scene") || args[2].EqualsNoCase("SceneRemoved")))
                    {
                        this.PipesApi.AssignSelectedScene(args[0], args[1]);
                        _ = this.OnActionImageChanged("AssignScene");
                    }
                    else
                    {
                        this.sourcesChangedHandler?.Invoke(null, null);
                    }

                    this.PluginActionsChanged(true, false);
                    break;

                case Utils.ClientEventNames.StreamingServiceStatus:
                    // Fewer than three args ends the handler without touching visibility or
                    // LatestSourceName; args[1] and args[2] are read below, so three values is the
                    // minimum those reads need.
                    if (args.Length < 3)
                    {
                        string message = $"OnEventFromClient: P -> '{eventName}' - args.Length = {args.Length} (!)," +
                                         $" args[0] = {args[0]}'" + Utils.StrCrLf +
                                         $"this.LatestSourceName = {this.LatestSourceName}" + Utils.StrCrLf;
                        Tracer.Error(message);
                        return;
                    }

                    // improvement: a second MIDI command call does not trigger an event from SLOBS
                    // even if the script is intentionally called again. e.g flip - flip - !!! flip !!!
                    // to sync a multi button usage, save the latest source name for comparison in the
                    // StreamingServiceStatus branch
                    this.LatestSourceName = args[1];
                    // The name is saved before the visibility call, so it stays set even if that
                    // call throws and the handler returns early.
                    try
                    {
                        // Gets args[0] and args[2]; args[1] was only stored for pairing. On
                        // failure the method returns, so sourcesChangedHandler is not invoked.
                        this.SetSourceVisibilityByCombinedActionParameter(args[0], args[2]);
                    }
                    catch (Exception e)
                    {
                        Tracer.Error(e, $"OnEventFromClient: P -> '{eventName}'" + Utils.StrCrLf +
                                        $"Message {e.Message}" + Utils.StrCrLf);
                        return;
                    }

                    this.sourcesChangedHandler?.Invoke(null, null);
                    break;

                // Stream-Status
                case Utils.ClientEventNames.StreamingStatus:
                    // The raw status string is stored as sent, without validation.
                    this.CurrentStreamingState = args[0];
                    break;

                // Recording-Status
                case Utils.ClientEventNames.RecordingStatus:
                    // Runs before the assignment below, so while it runs CurrentRecordingState
                    // still holds the previous status.
                    this.CheckRecStatus2(args[0]);
                    this.CurrentRecordingState = args[0];
                    break;

                // Replay Buffer Status
                case Utils.ClientEventNames.ReplayBufferStatus:
                    this.CurrentReplayBufferState = args[0];
                    break;

                // StudioModeSwitched
                case Utils.ClientEventNames.StudioModeSwitched:
                    if (this.PipesApi != null)
                    {
                        this.Update_SceneCollection_And_Actions_List();
                        // The active scene is reassigned after the collection refresh, so it is
                        // resolved against the updated scenes.
                        await this.PipesApi.AssignActiveSceneAsync().ConfigureAwait(false);
                        _ = this.OnActionImageChanged("AssignScene");
                        this.sourcesChangedHandler?.Invoke(null, null);
                    }
                    // Uses return where other branches use break. Since nothing follows the
                    // switch, the effect is the same.
                    return;
                
                // !! event 'custom' from streamlabspluginapp.exe
                case Utils.ClientEventNames.StudioModeSuccessfulReadMode:
                    try
                    {
                        // Convert.ToBoolean accepts "True" or "False" in any letter case and
                        // yields false for a null string. Any other text throws FormatException,
                        // which is caught below, leaving the previous studio-mode value unchanged.
                        this.IsCurrentStudioModeOn = Convert.ToBoolean(args[0], Utils.EnFormatProvider);
                    }
                    catch (Exception e)
                    {
                        Tracer.Warning(e, $"Unexpected parameter value: '{args[0]}' {Utils.StrCrLf} " +
                            $"'{Utils.ClientEventNames.StudioModeSuccessfulReadMode}' expects a bool parameter 'True' or 'False'.");
                    }
                    
                    break;

                // Event names with no matching case are only traced above and otherwise ignored.
                default:
                    break;
            }
        }
    }
}
