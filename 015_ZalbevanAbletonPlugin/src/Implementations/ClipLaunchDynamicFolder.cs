/*
 * Presents Ableton's session view as a dynamic folder: entering it sends a command to show the
 * session view, and leaving it sends one to show the arrangement view. Each time the plugin
 * reports a new set of selected clips, the clip array and the button action names are rebuilt
 * together, so the index encoded in a button's name is that clip's position in the array. Pressing
 * a clip button launches that clip's scene and slot. Encoders follow a fixed layout built from the
 * Adjustments table: rotations go through ApplyAdjustment, and presses go through RunCommand,
 * which acts only on the overdub and metronome toggles.
 */
namespace Zalbevan.AbletonPlugin.Implementations
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ClipLaunchDynamicFolder : PluginDynamicFolder
    {
        private AbletonPlugin _plugin;
        /// <summary>
        /// Set by the same handler as the button names, so the index in a button name is a position
        /// in this array.
        /// </summary>
        private ClipInfo[] _clips;
        /// <summary>
        /// Each clip update swaps in a new list rather than clearing this one.
        /// </summary>
        private List<String> _buttonPressActions = new List<String>();

        /// <summary>
        /// Maps each action parameter to its display name. It also decides which parameters take
        /// the toggle branch of RunCommand, and its enumeration order, read by index in
        /// GetAdjustmentActions, fixes the encoder layout.
        /// </summary>
        private static readonly Dictionary<String, String> Adjustments = new Dictionary<String, String>
        {
            {Constants.Actions.Parameters.OverdubToggle, Constants.Actions.OverdubToggleDisplayName},
            {Constants.Actions.Parameters.MetronomeToggle, Constants.Actions.MetronomeToggleDisplayName},
            {Constants.Actions.Parameters.TapTempo, Constants.Actions.TapTempoDisplayName},
            {Constants.Actions.Parameters.TapTempoAndNudgeUp, Constants.Actions.TapTempoAndNudgeUpDisplayName},
            {Constants.Actions.Parameters.TapTempoAndNudgeDown, Constants.Actions.TapTempoAndNudgeDownDisplayName},
            {Constants.Actions.Parameters.NudgeTempoUpToggle, Constants.Actions.NudgeTempoUpToggleDisplayName},
            {Constants.Actions.Parameters.NudgeTempoDownToggle, Constants.Actions.NudgeTempoDownToggleDisplayName},
            {Constants.Actions.Parameters.ClipTriggerQuantizationEncoder, Constants.Actions.ClipTriggerQuantizationEncoderDisplayName},
            {Constants.Actions.Parameters.TempoEncoder, Constants.Actions.TempoEncoderDisplayName},
            {Constants.Actions.Parameters.SwingAmountEncoder, Constants.Actions.SwingAmountEncoderDisplayName},
            {Constants.Actions.Parameters.MetronomeVolumeEncoder, Constants.Actions.MetronomeVolumeEncoderDisplayName},
            {Constants.Actions.Parameters.RecordTimeEncoder, Constants.Actions.RecordTimeEncoderDisplayName},
            {Constants.Actions.Parameters.SelectedScene, Constants.Actions.SelectedSceneDisplayName}
        };

        public ClipLaunchDynamicFolder()
        {
            this.DisplayName = "Ableton";
            this.GroupName = "Session view";
            this.Navigation = PluginDynamicFolderNavigation.ButtonOnly;
            this.UnsupportedDevices = DeviceType.ZalbevanWirelessKeypad;
        }

        public override Boolean Load()
        {
            // Subscribing in Load means button actions stay empty until the first clip update
            // arrives.
            this._plugin = (AbletonPlugin)this.Plugin;

            this._plugin.SessionViewSelectedClipsChanged += this.OnSessionViewSelectedClipsChanged;

            return base.Load();
        }

        public override Boolean Unload()
        {
            this._plugin.SessionViewSelectedClipsChanged -= this.OnSessionViewSelectedClipsChanged;

            return base.Unload();
        }

        public override Boolean Activate()
        {
            // Entering the folder always switches Ableton to the session view, and Deactivate
            // switches to the arrangement view whichever view was showing before.
            this._plugin.SendAbletonCommand(new AbletonCommand(Constants.Actions.NavigateSessionView, new[] {Constants.Actions.Parameters.SessionView}));
            return true;
        }

        public override Boolean Deactivate()
        {
            this._plugin.SendAbletonCommand(new AbletonCommand(Constants.Actions.NavigateArrangementView, new[] {Constants.Actions.Parameters.ArrangementView}));
            return true;
        }

        public override IEnumerable<String> GetButtonPressActionNames() => this._buttonPressActions;

        public override IEnumerable<String> GetEncoderRotateActionNames() => GetAdjustmentActions(this.CreateAdjustmentName);

        public override IEnumerable<String> GetEncoderPressActionNames() => GetAdjustmentActions(this.CreateCommandName);

        /// <summary>
        /// Clip buttons are named index, delimiter, clip name, so '2', delimiter, 'Drums' shows
        /// 'Drums'. A clip name that contains the delimiter is cut there, and a parameter without
        /// the delimiter is shown whole.
        /// </summary>
        public override String GetCommandDisplayName(String commandParameter, PluginImageSize imageSize) => GetCommand(commandParameter);

        /// <summary>
        /// A parameter that is not a key of Adjustments (the track info tool's slot) is its own name.
        /// </summary>
        public override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => Adjustments.TryGetValue(actionParameter, out var displayName) ? displayName : actionParameter;

        public override IEnumerable<String> GetWheelToolNames()
        {
            return new[]
            {
                Constants.WheelTools.TrackInfo
            };
        }

        public override void RunCommand(String commandParameter)
        {
            if (String.IsNullOrEmpty(commandParameter))
            {
                return;
            }

            // Only the overdub and metronome toggles act here: each sends its keyboard shortcut
            // and then runs the plugin command of the same name. Other Adjustments keys return
            // doing nothing.
            if (Adjustments.ContainsKey(commandParameter))
            {
                var data = commandParameter.Split(Constants.Adjustments.Delimiter);
                var actionType = data[0];

                switch (actionType)
                {
                    case Constants.Actions.Parameters.OverdubToggle:
                        this.Plugin.ClientApplication.SendKeyboardShortcut(new KeyboardShortcut('u', ModifierKey.Control));
                        break;
                    case Constants.Actions.Parameters.MetronomeToggle:
                        this.Plugin.ClientApplication.SendKeyboardShortcut(new KeyboardShortcut('m', ModifierKey.Command));
                        break;
                    default:
                        return;
                }

                // A parameter without the delimiter runs the command without a parameter.
                this.Plugin.RunCommand(commandName: data[0], commandParam: data.ElementAtOrDefault(1));
                return;
            }

            // For a clip button, '3', delimiter, 'Bass' gives position 3, and the scene and slot
            // indices of _clips[3] are sent with the launch command.
            var position = GetPosition(commandParameter);
            var clip = this._clips[position];

            var sceneIndex = clip.SceneIndex;
            var clipSlotIndex = clip.ClipSlotIndex;

            this._plugin.SendAbletonCommand(new AbletonCommand(Constants.Actions.LaunchClipSlot,
                new[] {sceneIndex.ToString(), clipSlotIndex.ToString()}));
        }

        public override void ApplyAdjustment(String actionParameter, Int32 diff)
        {
            var data = actionParameter.Split(Constants.Adjustments.Delimiter);
            var actionType = data[0];

            switch (actionType)
            {
                case Constants.Actions.Parameters.NudgeTempo:
                    // Only the sign of diff is used, and zero counts as down.
                    this.Plugin.RunCommand(diff > 0 ? Constants.Actions.Parameters.NudgeTempoUp : Constants.Actions.Parameters.NudgeTempoDown, null);
                    return;
                case Constants.Actions.Parameters.SelectedScene:
                    this.Plugin.RunCommand(Constants.Actions.Parameters.SelectScene, diff > 0 ? Constants.Actions.Parameters.Up : Constants.Actions.Parameters.Down);
                    return;
                case Constants.Actions.Parameters.TempoEncoder:
                case Constants.Actions.Parameters.SwingAmountEncoder:
                    this.Plugin.ApplyAdjustment(data[0], data.ElementAtOrDefault(1), diff);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Lays out 16 encoder slots from the 13 Adjustments keys in the dictionary's enumeration
        /// order. Two blank entries go in before key 7, which puts the clip trigger quantization
        /// key at slot 9. The track info tool goes in before key 12, at slot 14, with the selected
        /// scene key at slot 15. The checks compare positions, so adding or reordering entries
        /// changes which keys the padding sits beside.
        /// </summary>
        private static IEnumerable<String> GetAdjustmentActions(Func<String, String> createAction)
        {
            var adjustments = new List<String>();

            for (var i = 0; i < Adjustments.Keys.Count; i++)
            {
                if (i == 12)
                {
                    adjustments.Add(createAction.Invoke(Constants.WheelTools.TrackInfo));
                }
                else if (i == 7)
                {
                    adjustments.Add(createAction.Invoke(""));
                    adjustments.Add(createAction.Invoke(""));
                }

                adjustments.Add(createAction.Invoke(Adjustments.ElementAt(i).Key));
            }

            return adjustments;
        }

        private void OnSessionViewSelectedClipsChanged(Object sender, ClipInfo[] clips)
        {
            this._clips = clips;
            this._buttonPressActions = new List<String>();

            for (var i = 0; i < clips.Length; i++)
            {
                var clipName = clips[i].Name;
                // Unnamed clips get no action but keep their slot, so button i still matches
                // clips[i].
                var buttonActionString =  String.IsNullOrEmpty(clipName) ? ActionString.NoAction : this.CreateCommandName($"{i}{Constants.Adjustments.Delimiter}{clipName}");
                this._buttonPressActions.Add(buttonActionString);
            }

            this.ButtonActionNamesChanged();
        }

        private static String GetCommand(String commandParameter)
        {
            var parameters = commandParameter.Split(Constants.Adjustments.Delimiter);
            return parameters.Length > 1 ? parameters[1] : commandParameter;
        }

        private static Int32 GetPosition(String commandParameter)
        {
            var parameters = commandParameter.Split(Constants.Adjustments.Delimiter);
            // Returns -1 when there is no delimiter; otherwise it parses the leading index, which
            // throws if that part is not an integer.
            return parameters.Length > 1 ? Int32.Parse(parameters[0]) : -1;
        }
    }
}
