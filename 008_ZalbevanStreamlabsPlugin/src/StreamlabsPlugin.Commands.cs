/*
 * Routes named button commands and dial adjustments to Streamlabs calls made through PipesApi, and
 * keeps the plugin's own state in step with them. RunCommand handles presses and
 * ChangeAdjustmentValue handles dial turns. Both return at once when PipesApi is null. Some
 * commands read or write shared plugin state: the last-touch timestamps,
 * IsCurrentReplayBufferStarted, IsCurrentStudioModeOn and LatestSourceName. UpdateRecTimeAsync
 * builds the recording clock text from the status model, and InitDeviceAsync delegates start-up
 * loading to InitDeviceWithStreamlabsData.
 */
namespace Zalbevan.StreamlabsPlugin
{
    using System;
    using System.Threading.Tasks;

    using SLOBSharp.Client;
    using SLOBSharp.Client.Responses;

    public partial class StreamlabsPlugin : Plugin
    {
        /// <summary>
        /// The method is async void, so the caller cannot await it. Each case awaits its Streamlabs
        /// call before doing any follow-up step.
        /// </summary>
        public override async void RunCommand(String commandName, String parameter)
        {
            if (this.PipesApi == null)
            {
                return;
            }

            switch (commandName)
            {
                case "RevertMeMuteActionCommand":
                    {
                        await this.PipesApi.RevertMuteForTheMixerByResourceId(parameter).ConfigureAwait(false);
                        // Raises the image-changed handler with a null sender and null arguments,
                        // and only if a handler is subscribed.
                        this.imageChangedHandler?.Invoke(null, null);

                        break;
                    }

                case "ToggleStreamingCommand":
                    {
                        // Ignores a second touch within one second of the last accepted one, so a
                        // double tap cannot start and then stop streaming. For example, a press
                        // 0.8 s after an accepted press is dropped and the timestamp stays put, so
                        // a press 1.5 s after that first press runs.
                        TimeSpan ts = DateTime.Now - _dtStartStopStreamingTouch;
                        if (ts.TotalSeconds <= 1)
                        {
                            break;
                        }

                        // The timestamp is set before the toggle call, so a touch that arrives
                        // while the call is still pending is also held back.
                        _dtStartStopStreamingTouch = DateTime.Now;
                        await this.PipesApi.ToggleStreaming().ConfigureAwait(false);

                        break;
                    }

                // Recording uses the same one-second guard with its own timestamp, so it is
                // independent of the streaming guard.
                case "ToggleRecordingCommand":
                    {
                        TimeSpan ts = DateTime.Now - _dtStartStopRecordingTouch;
                        if (ts.TotalSeconds <= 1)
                        {
                            break;
                        }

                        _dtStartStopRecordingTouch = DateTime.Now;
                        await this.PipesApi.ToggleRecording().ConfigureAwait(false);

                        break;
                    }

                case "ReplayBufSaveReplayCommand":
                    {
                        await this.PipesApi.SaveReplay().ConfigureAwait(false);
                        break;
                    }

                case "ReplayBufToggleReplayBufferCommand":
                    {
                        // The local flag decides whether to start or stop, and it flips only after
                        // the call returns. If the call throws, the flag keeps its old value.
                        if (this.IsCurrentReplayBufferStarted)
                        {
                            await this.PipesApi.StopReplayBuffer().ConfigureAwait(false);
                            this.IsCurrentReplayBufferStarted = false;
                        }
                        else
                        {
                            await this.PipesApi.StartReplayBuffer().ConfigureAwait(false);
                            this.IsCurrentReplayBufferStarted = true;
                        }

                        // Refreshes the button image so it shows the new buffer state.
                        this.OnActionImageChanged(commandName, parameter);
                        break;
                    }

                case "SceneSchangeSceneCommand":
                    {
                        if (this.PipesApi == null)
                            break;

                        // Any exception from the scene change is discarded, so a failed switch
                        // ends the command without a trace.
                        try
                        {
                            await this.PipesApi.ChangeSceneSelection2(parameter).ConfigureAwait(false);
                        }
                        catch
                        {
                        }

                        break;
                    }
                case "SceneStoggleSceneItemVisibilityCommand":
                    {
                        // A null result means the visibility could not be reversed. In that case
                        // the error is traced and LatestSourceName is left unchanged.
                        String s = this.ReverseSourceVisibility(parameter);
                        if (s == null)
                        {
                            Tracer.Error("Unexpected ToggleSelectedSceneItemVisibility event.");
                            break;
                        }

                        this.LatestSourceName = s;

                        break;
                    }

                case "StudioModeToggleStudioModeCommand":
                    {
                        // This case only reads IsCurrentStudioModeOn to choose between enable and
                        // disable; it does not change the flag.
                        if (this.IsCurrentStudioModeOn)
                        {
                            await this.PipesApi.DisableStudioMode().ConfigureAwait(false);
                        }
                        else
                        {
                            await this.PipesApi.EnableStudioMode().ConfigureAwait(false);
                        }

                        break;
                    }

                case "StudioModeStudioModeTransitionCommand":
                    {
                        await this.PipesApi.MakeTransition().ConfigureAwait(false);

                        break;
                    }

                case "AlertBoxClearAlertBoxCommand":
                    {
                        await this.PipesApi.ToggleAlertQueue().ConfigureAwait(false);
                        break;
                    }

                case "AlertBoxSkipAlertCommand":
                    {
                        await this.PipesApi.SkipAlert().ConfigureAwait(false);
                        break;
                    }

                case "AlertBoxMuteAlertsSoundCommand":
                    {
                        await this.PipesApi.ToggleMuteEventsSounds().ConfigureAwait(false);
                        break;
                    }

                default:
                    {
                        Tracer.Trace("RunCommand(): Unknown commandName (" + commandName + ").");
                        break;
                    }
            }
        }

        private async Task UpdateRecTimeAsync(Boolean isToUpdateImage)
        {
            SlobsResult cm = await this.PipesApi.GetModelWithStatuses().ConfigureAwait(false);
            // While recording, elapsed time is measured from the reported start time, converted to
            // local time. For example, a start 3725 seconds ago formats as 01:02:05.
            if (cm.RecordingStatus == "recording")
            {
                this.DtStartingRec = cm.RecordingStatusTime.LocalDateTime;
                TimeSpan elapsed = TimeSpan.FromSeconds((DateTime.Now - this.DtStartingRec).TotalSeconds);
                this.RecTime = String.Format("{0:00}:{1:00}:{2:00}", elapsed.Hours, elapsed.Minutes, elapsed.Seconds);
            }
            else
            {
                // When not recording, the start time is reset to now and the text is cleared, so
                // the clock shows nothing.
                this.DtStartingRec = DateTime.Now;
                this.RecTime = String.Empty;
            }

            // Callers can pass false to refresh the text without triggering an image update.
            if (isToUpdateImage)
            {
                this.OnActionImageChanged("UpdateRecTime", null);
            }
        }

        /// <summary>
        /// The diff value goes to the mixer unchanged. Only the mixer slider adjustment is handled;
        /// any other name is only traced.
        /// </summary>
        private async void ChangeAdjustmentValue(String adjustmentName, String parameter, Int32 diff)
        {
            if (this.PipesApi == null)
            {
                return;
            }

            switch (adjustmentName)
            {
                case "MixerSliderMixerAdjustment":
                    {
                        await this.PipesApi.ChangeDeflectionForTheMixer(parameter, diff).ConfigureAwait(false);
                        break;
                    }

                default:
                    {
                        Tracer.Trace("RunCommand(): Unknown commandName (" + adjustmentName + ").");
                        break;
                    }
            }
        }

        private async Task InitDeviceAsync()
        {
            await this.InitDeviceWithStreamlabsData().ConfigureAwait(false);
        }
    }
}
