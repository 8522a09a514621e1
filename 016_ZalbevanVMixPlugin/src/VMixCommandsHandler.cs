/*
 * Turns the plugin's command and adjustment names into vMix function calls and sends each one
 * through the shared VMixCommunicationService. RunCommand maps a name to a fixed function string,
 * or builds one from the caller's parameter, and passes it to SendVMixCommand. ApplyAdjustment
 * scales an encoder step and sends it as a relative change through SendVMixParameterChange. The
 * only state kept is the last VMixAppState given to SetVMixAppState. InputPlayStop reads that
 * state to choose between two replies, so it must be set before an InputPlayStop command arrives.
 */
namespace Zalbevan.VMixPlugin
{
    public class VMixCommandsHandler
    {
        /// <summary>
        /// Every branch below ends in one or more sends on this service; the handler holds no
        /// connection of its own.
        /// </summary>
        private readonly VMixCommunicationService _vMixCommunicationService;
        /// <summary>
        /// Replaced as a whole by SetVMixAppState; nothing in this class modifies it.
        /// </summary>
        private VMixAppState _vMixAppState;

        public VMixCommandsHandler(VMixCommunicationService vMixCommunicationService)
        {
            this._vMixCommunicationService = vMixCommunicationService;
        }

        /// <summary>
        /// Matches the name exactly and sends FUNCTION lines. The parameter is read only by the
        /// cases that splice it in: playlist select, user function, gain, preview, dynamic folder
        /// and instant replay. The function strings built here carry no Input= part, unlike the
        /// ones the dynamic folder builds.
        /// </summary>
        public void RunCommand(string commandName, string parameter)
        {
            switch (commandName)
            {
                // For example, "InputPlayPause" goes out as "FUNCTION PlayPause" followed by CR
                // LF.
                case "InputPlayPause":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "PlayPause");
                    break;
                case "InputPlayStop":
                    // Not a single function: the reply depends on the preview input's current
                    // state, as handled in InputPlayStop.
                    this.InputPlayStop();
                    break;
                case "InputOverlay1Toggle":
                    // The overlay number in the command name becomes the overlay number, 1 to 4,
                    // in the function name.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "OverlayInput1");
                    break;
                case "InputOverlay2Toggle":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "OverlayInput2");
                    break;
                case "InputOverlay3Toggle":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "OverlayInput3");
                    break;
                case "InputOverlay4Toggle":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "OverlayInput4");
                    break;
                case "InputMute":
                    // ResetInputVolume and InputAudioToggle also send this "Audio" function, so
                    // all three names produce identical lines.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Audio");
                    break;
                case "InputSolo":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Solo");
                    break;
                case "InputMasterAudioBus":
                    // Bus cases send AudioBus with the bus letter as Value: M for
                    // InputMasterAudioBus, and A to G for the lettered ones.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "AudioBus Value=M");
                    break;
                case "InputAAudioBus":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "AudioBus Value=A");
                    break;
                case "InputBAudioBus":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "AudioBus Value=B");
                    break;
                case "InputCAudioBus":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "AudioBus Value=C");
                    break;
                case "InputDAudioBus":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "AudioBus Value=D");
                    break;
                case "InputEAudioBus":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "AudioBus Value=E");
                    break;
                case "InputFAudioBus":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "AudioBus Value=F");
                    break;
                case "InputGAudioBus":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "AudioBus Value=G");
                    break;
                case "InputRestart":
                    // ResetInputPosition sends the same function.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Restart");
                    break;
                case "ResetInputVolume":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Audio");
                    break;
                case "ResetInputPosition":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Restart");
                    break;
                case "SelectInputCategoryAll":
                    // Category cases pass the colour word from the name as Value. For example,
                    // "SelectInputCategoryRed" sends "SelectCategory Value=Red".
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SelectCategory Value=All");
                    break;
                case "SelectInputCategoryRed":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SelectCategory Value=Red");
                    break;
                case "SelectInputCategoryGreen":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SelectCategory Value=Green");
                    break;
                case "SelectInputCategoryOrange":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SelectCategory Value=Orange");
                    break;
                case "SelectInputCategoryPurple":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SelectCategory Value=Purple");
                    break;
                case "SelectInputCategoryAqua":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SelectCategory Value=Aqua");
                    break;
                case "SelectInputCategoryBlue":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SelectCategory Value=Blue");
                    break;
                case "TransitionFade":
                    // Transition cases drop the "Transition" prefix: "TransitionFade" sends "Fade"
                    // and "TransitionCutDirect" sends "CutDirect". Only Transition1 to Transition4
                    // keep the full name.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Fade");
                    break;
                case "TransitionZoom":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Zoom");
                    break;
                case "TransitionWipe":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Wipe");
                    break;
                case "TransitionSlide":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Slide");
                    break;
                case "TransitionFly":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Fly");
                    break;
                case "TransitionCrossZoom":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "CrossZoom");
                    break;
                case "TransitionFlyRotate":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "FlyRotate");
                    break;
                case "TransitionCube":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Cube");
                    break;
                case "TransitionCubeZoom":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "CubeZoom");
                    break;
                case "TransitionVerticalWipe":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "VerticalWipe");
                    break;
                case "TransitionVerticalSlide":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "VerticalSlide");
                    break;
                case "TransitionMerge":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Merge");
                    break;
                case "TransitionWipeReverse":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "WipeReverse");
                    break;
                case "TransitionSlideReverse":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SlideReverse");
                    break;
                case "TransitionVerticalWipeReverse":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "VerticalWipeReverse");
                    break;
                case "TransitionVerticalSlideReverse":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "VerticalSlideReverse");
                    break;
                case "TransitionCut":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Cut");
                    break;
                case "TransitionCutDirect":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "CutDirect");
                    break;
                case "TransitionFadeToBlack":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "FadeToBlack");
                    break;
                case "TransitionQuickPlay":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "QuickPlay");
                    break;
                case "TransitionStinger1":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Stinger1");
                    break;
                case "TransitionStinger2":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Stinger2");
                    break;
                case "Transition1":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Transition1");
                    break;
                case "Transition2":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Transition2");
                    break;
                case "Transition3":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Transition3");
                    break;
                case "Transition4":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Transition4");
                    break;
                case "ResetMasterVolume":
                    // Sends the same MasterAudio function as MasterAudioToggle.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "MasterAudio");
                    break;
                case "OutputFullscreen":
                    // Output cases drop the "Output" prefix. For example,
                    // "OutputStartStopRecording" sends "StartStopRecording".
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Fullscreen");
                    break;
                case "OutputSnapshot":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Snapshot");
                    break;
                case "OutputSnapshotInput":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SnapshotInput");
                    break;
                case "OutputStartExternal":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StartExternal");
                    break;
                case "OutputStartMultiCorder":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StartMultiCorder");
                    break;
                case "OutputStartRecording":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StartRecording");
                    break;
                case "OutputStartStreaming":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StartStreaming");
                    break;
                case "OutputStopExternal":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StopExternal");
                    break;
                case "OutputStopMultiCorder":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StopMultiCorder");
                    break;
                case "OutputStopRecording":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StopRecording");
                    break;
                case "OutputStopStreaming":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StopStreaming");
                    break;
                case "OutputStartStopExternal":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StartStopExternal");
                    break;
                case "OutputStartStopMultiCorder":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StartStopMultiCorder");
                    break;
                case "OutputStartStopRecording":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StartStopRecording");
                    break;
                case "OutputStartStopStreaming":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StartStopStreaming");
                    break;
                case "PlaylistNextPlayListEntry":
                    // Playlist cases drop the "Playlist" prefix.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "NextPlayListEntry");
                    break;
                case "PlaylistPreviousPlayListEntry":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "PreviousPlayListEntry");
                    break;
                case "PlaylistStartPlayList":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StartPlayList");
                    break;
                case "PlaylistStopPlayList":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "StopPlayList");
                    break;
                case "PlaylistSelectPlayList":
                    // The parameter is appended as the playlist value, so "Show" gives
                    // "SelectPlayList Value=Show". Any '+' in it is encoded later by
                    // SendVMixCommand.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SelectPlayList Value=" + parameter);
                    break;
                case "UserFunction":
                    // The parameter is the whole function string. A null parameter makes
                    // SendVMixCommand throw on its first Replace.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, parameter);
                    break;
                case "UserSetGain":
                    // Gain values arrive as the level text from InputGainSettings, 0 to 24. For
                    // example, "12" gives "SetGain Value=12".
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SetGain Value=" + parameter);
                    break;
                case "UserSetGainChannel1":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SetGainChannel1 Value=" + parameter);
                    break;
                case "UserSetGainChannel2":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SetGainChannel2 Value=" + parameter);
                    break;
                case "InputAudioToggle":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Audio");
                    break;
                case "MasterAudioToggle":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "MasterAudio");
                    break;
                case "ResetInputBalance":
                    // Balance is reset with an absolute Value=0, while the InputBalance adjustment
                    // sends SetPan as a relative += value.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "SetBalance Value=0");
                    break;
                case "NextPreviewInput":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "PreviewInputNext");
                    break;
                case "PrevPreviewInput":
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "PreviewInputPrevious");
                    break;
                case "PreviewInput":
                    // The parameter is an input key; VMixInputsDynamicFolder sends its selected
                    // input's Key here.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "PreviewInput Input=" + parameter);
                    break;
                case "DynamicFolderCommand":
                    // The dynamic folder builds the full function itself, such as "LoopOn Input="
                    // followed by the key, so it is sent as is.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, parameter);
                    break;
                case "ResetSetBusAVolume":
                case "ResetSetBusBVolume":
                case "ResetSetBusCVolume":
                case "ResetSetBusDVolume":
                case "ResetSetBusEVolume":
                case "ResetSetBusFVolume":
                case "ResetSetBusGVolume":
                case "ResetSetHeadphonesVolume":
                    // Removing "Reset" turns the name into the matching bus function, so
                    // "ResetSetBusAVolume" sends "SetBusAVolume Value=100". These are the same
                    // function names that ApplyAdjustment forwards for the bus encoders. Replace
                    // removes every "Reset", and each of these names contains exactly one.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, commandName.Replace("Reset", string.Empty) + " Value=100");
                    break;
                case "InstantReplayCommands":
                    // Passes the parameter through as the function string, like UserFunction.
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, parameter);
                    break;
                default:
                    // Any other name is sent as the function itself and the parameter is dropped.
                    // For example, "PreviewInputNext" would go out as "FUNCTION PreviewInputNext".
                    this._vMixCommunicationService.SendVMixCommand(CommandType.Function, commandName);
                    break;
            }
        }

        /// <summary>
        /// diff is the signed encoder step. Each case scales it and sends it as a relative change,
        /// which SendVMixParameterChange prefixes with an encoded "+=". Names without a case are
        /// ignored, unlike in RunCommand, where unknown names are still sent.
        /// </summary>
        public void ApplyAdjustment(string adjustmentName, string parameter, int diff)
        {
            switch (adjustmentName)
            {
                case "InputVolume":
                    // Sent unscaled: diff -3 gives a change of -3.
                    this._vMixCommunicationService.SendVMixParameterChange("SetVolume", diff);
                    break;
                case "InputPosition":
                    // One step is 1000, so diff 2 gives a change of 2000.
                    this._vMixCommunicationService.SendVMixParameterChange("SetPosition", diff * 1000);
                    break;
                case "MasterVolume":
                    this._vMixCommunicationService.SendVMixParameterChange("SetMasterVolume", diff);
                    break;
                case "SetFader":
                    // Doubled, so diff 3 gives 6.
                    this._vMixCommunicationService.SendVMixParameterChange("SetFader", diff * 2);
                    break;
                case "InputBalance":
                    // Divided as a double so that small steps survive: diff 3 gives 0.3, written
                    // with a '.' through the invariant culture. Integer division would give 0.
                    this._vMixCommunicationService.SendVMixParameterChange("SetPan", diff / 10.0);
                    break;
                case "InputPositionByKey":
                    // Targets one input: the parameter is its key, appended after '&' as "Input="
                    // plus the key.
                    this._vMixCommunicationService.SendVMixParameterChange("SetPosition", diff * 1000, "Input=" + parameter);
                    break;
                case "SetVolumeByKey":
                    this._vMixCommunicationService.SendVMixParameterChange("SetVolume", diff, "Input=" + parameter);
                    break;
                case "SetBusAVolume":
                case "SetBusBVolume":
                case "SetBusCVolume":
                case "SetBusDVolume":
                case "SetBusEVolume":
                case "SetBusFVolume":
                case "SetBusGVolume":
                case "SetHeadphonesVolume":
                    // The adjustment name is already the vMix function name, so it is forwarded
                    // unchanged.
                    this._vMixCommunicationService.SendVMixParameterChange(adjustmentName, diff);
                    break;
                case "ReplayChangeSpeed":
                    // Hundredths per step, so diff 5 gives 0.05.
                    this._vMixCommunicationService.SendVMixParameterChange("ReplayChangeSpeed", diff / 100.0);
                    break;
            }
        }

        public void SetVMixAppState(VMixAppState vMixAppState)
        {
            // Replaces whatever state was stored before; InputPlayStop uses the newest one.
            this._vMixAppState = vMixAppState;
        }

        private void InputPlayStop()
        {
            // Looks up the preview number among the inputs. GetVMixListItem throws when no input
            // has that number, and a null state throws before that lookup.
            if (this._vMixAppState.Inputs.GetVMixListItem(this._vMixAppState.Preview).State == InputState.Running)
            {
                // A running preview gets an absolute position of 0 through SendVMixParameterSet
                // (not the += path), followed by Pause. Any other state gets only Play.
                this._vMixCommunicationService.SendVMixParameterSet("SetPosition", 0);
                this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Pause");
            }
            else
            {
                this._vMixCommunicationService.SendVMixCommand(CommandType.Function, "Play");
            }
        }
    }
}
