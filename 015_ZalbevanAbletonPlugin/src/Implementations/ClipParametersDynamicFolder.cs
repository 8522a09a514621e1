/*
 * Exposes encoders and buttons for the clip that the plugin reports as selected. On each
 * SelectedClipChanged event the clip type is stored, and the three action lists are rebuilt from
 * the audio or MIDI parameter sets, or left empty when there is no clip. Each action name has the
 * form 'display name: value'. The display name is what gets shown, and the value, together with
 * the current clip type, chooses the plugin command or adjustment to run. Encoder presses carry
 * the value with a reset prefix, which RunCommand strips before running the reset command.
 */
namespace Zalbevan.AbletonPlugin.Implementations
{
    using System;
    using System.Collections.Generic;

    public class ClipParametersDynamicFolder : PluginDynamicFolder
    {
        /// <summary>
        /// Read when a command fires, so actions go to the audio or MIDI handler of the clip
        /// selected at that moment; any type other than Audio or Midi maps to an empty command.
        /// </summary>
        private ClipType _selectedClipType = ClipType.Empty;
        private const String ResetEncoderPrefix = "encoderReset";
        private List<String> _encoderRotateActions;
        private List<String> _encoderPressActions;
        private List<String> _buttonPressActions;
        private AbletonPlugin _plugin;

        private String AudioOrMidiClipEncoder => this._selectedClipType switch
        {
            ClipType.Audio => Constants.Actions.Parameters.AudioClipEncoder,
            ClipType.Midi => Constants.Actions.Parameters.MidiClipEncoder,
            _ => String.Empty
        };

        private String ResetAudioOrMidiClipEncoder => this._selectedClipType switch
        {
            ClipType.Audio => Constants.Actions.Parameters.ResetAudioClipEncoder,
            ClipType.Midi => Constants.Actions.Parameters.ResetMidiClipEncoder,
            _ => String.Empty
        };

        private String AudioOrMidiClipButton => this._selectedClipType switch
        {
            ClipType.Audio => Constants.Actions.Parameters.AudioClipButton,
            ClipType.Midi => Constants.Actions.Parameters.MidiClipButton,
            _ => String.Empty
        };

        public ClipParametersDynamicFolder()
        {
            this.DisplayName = "Clip Parameters";
            this.GroupName = "Clip parameters";
            // The lists start empty, so the folder shows no actions before the first clip event.
            this._encoderRotateActions = new List<String>();
            this._encoderPressActions = new List<String>();
            this._buttonPressActions = new List<String>();
            this.UnsupportedDevices = DeviceType.ZalbevanWirelessKeypad;
            this.Navigation = PluginDynamicFolderNavigation.ButtonOnly;
        }

        public override Boolean Load()
        {
            this._plugin = (AbletonPlugin)this.Plugin;
            this._plugin.SelectedClipChanged += this.OnClipChanged;

            return base.Load();
        }

        public override Boolean Unload()
        {
            this._plugin.SelectedClipChanged -= this.OnClipChanged;

            return base.Unload();
        }

        public override IEnumerable<String> GetEncoderRotateActionNames() => this._encoderRotateActions;

        public override IEnumerable<String> GetEncoderPressActionNames() => this._encoderPressActions;

        public override IEnumerable<String> GetButtonPressActionNames() => this._buttonPressActions;

        public override IEnumerable<String> GetWheelToolNames()
        {
            return new[]
            {
                Constants.WheelTools.ClipZoom
            };
        }

        public override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => GetCommandName(actionParameter);

        public override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => GetCommandName(actionParameter);

        public override void ApplyAdjustment(String actionParameter, Int32 diff)
        {
            // For example, 'Name: 3' yields '3', which is sent with the audio or MIDI clip encoder
            // command for the current clip type.
            var actionValue = GetCommandValue(actionParameter);
            this._plugin.ApplyAdjustment(this.AudioOrMidiClipEncoder, actionValue, diff);
        }

        public override void RunCommand(String commandParameter)
        {
            var actionValue = GetCommandValue(commandParameter);

            // Reset actions are named "name: encoderResetvalue", so after splitting on ':' item 1
            // starts with the prefix.
            if (actionValue.StartsWith(ResetEncoderPrefix))
            {
                // Stripping the prefix turns 'encoderReset5' back into '5', the same value that
                // the rotation of that encoder sends.
                this._plugin.RunCommand(this.ResetAudioOrMidiClipEncoder, actionValue.Remove(0, ResetEncoderPrefix.Length));
                return;
            }

            this._plugin.RunCommand(this.AudioOrMidiClipButton, actionValue);
        }

        private void OnClipChanged(Object sender, AbletonClip clip)
        {
            // New lists are made instead of clearing the old ones, so an enumerable returned
            // earlier by the Get...ActionNames methods stays unchanged.
            this._encoderRotateActions = new List<String>();
            this._encoderPressActions = new List<String>();
            this._buttonPressActions = new List<String>();
            // A null clip is treated as Empty, which yields no buttons or encoders.
            this._selectedClipType = clip?.Type ?? ClipType.Empty;

            var buttons = GetButtons(this._selectedClipType);
            var encoders = GetEncoders(this._selectedClipType);

            foreach (var button in buttons)
            {
                // A button with an empty display name becomes a no-action slot but still keeps its
                // place in the list.
                this._buttonPressActions.Add(String.IsNullOrEmpty(button.DisplayName) ? ActionString.NoAction : this.CreateCommandName($"{button.DisplayName}: {button.Value}"));
            }

            foreach (var encoder in encoders)
            {
                this._encoderRotateActions.Add(this.CreateAdjustmentName($"{encoder.DisplayName}: {encoder.Value}"));
                // The rotation and press names of one encoder share its display name and value, so
                // pressing encoder slot i resets what rotating it adjusts: a value of 5 gives
                // 'Name: 5' and 'Name: encoderReset5'.
                this._encoderPressActions.Add(this.CreateCommandName($"{encoder.DisplayName}: {ResetEncoderPrefix}{encoder.Value}"));
            }

            this.ButtonActionNamesChanged();
            this.EncoderActionNamesChanged();
        }

        private static String GetCommandValue(String commandParameter)
        {
            var items = commandParameter.Split(new[] {":"}, StringSplitOptions.RemoveEmptyEntries);

            // A single space is returned instead of an empty string when there is no ':'; the space
            // after the ':' is dropped.
            return items.Length > 1 ? items[1].TrimStart() : " ";
        }

        private static String GetCommandName(String commandParameter)
        {
            var items = commandParameter.Split(new[] {":"}, StringSplitOptions.RemoveEmptyEntries);

            // Gives the text before the first ':', so 'Name: 3' shows 'Name'; a string without ':'
            // is returned whole.
            return items.Length > 1 ? items[0] : commandParameter;
        }

        /// <summary>
        /// Empty gives no buttons, and any ClipType other than Audio, Midi or Empty throws
        /// ArgumentOutOfRangeException, which OnClipChanged does not catch.
        /// </summary>
        private static IEnumerable<PluginActionParameter> GetButtons(ClipType clipType)
        {
            return clipType switch
            {
                ClipType.Audio => ClipParameters.GetAudioClipButtons1(),
                ClipType.Midi => ClipParameters.GetMidiClipButtons1(),
                ClipType.Empty => new PluginActionParameter[]
                {
                },
                _ => throw new ArgumentOutOfRangeException(nameof(clipType), clipType, null)
            };
        }

        private static IEnumerable<PluginActionParameter> GetEncoders(ClipType clipType)
        {
            return clipType switch
            {
                ClipType.Audio => ClipParameters.GetAudioClipEncoders1(),
                ClipType.Midi => ClipParameters.GetMidiClipEncoders(),
                ClipType.Empty => new PluginActionParameter[]
                {
                },
                _ => throw new ArgumentOutOfRangeException(nameof(clipType), clipType, null)
            };
        }
    }
}
