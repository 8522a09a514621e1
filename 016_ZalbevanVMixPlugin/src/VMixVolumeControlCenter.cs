/*
 * Shows one encoder per input for volume, keyed by each input's Key, and keeps that list in step
 * with the plugin's InputsChanged event. Rotations and presses are not handled here: they are
 * forwarded to plugin-level actions with the key as the parameter. The only button is NavigateUp.
 */
namespace Zalbevan.VMixPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class VMixVolumeControlCenter : PluginDynamicFolder
    {
        private VMixPlugin _plugin;
        private Dictionary<String, Input> _inputs;

        public VMixVolumeControlCenter()
        {
            this.DisplayName = "Audio Mixer";
            this.GroupName = "Control Centers";

            _inputs = new Dictionary<String, Input>();
            this.Navigation = PluginDynamicFolderNavigation.None;
            this.UnsupportedDevices = DeviceType.VirtualGroup2;
        }

        public override Boolean Load()
        {
            // Load must run before Unload, since _plugin is only assigned here; the handler stays
            // subscribed until Unload.
            _plugin = (VMixPlugin)this.Plugin;
            _plugin.InputsChanged += this.OnInputsChanged;

            return base.Load();
        }

        public override Boolean Unload()
        {
            _plugin.InputsChanged -= this.OnInputsChanged;

            return base.Unload();
        }

        private void OnInputsChanged(Object sender, List<Input> inputs)
        {
            // Replaces the dictionary rather than editing it. Duplicate keys make ToDictionary
            // throw ArgumentException, and a null Key also throws; after that, both name lists are
            // refreshed.
            _inputs = inputs.ToDictionary(k => k.Key, v => v);
            this.ButtonActionNamesChanged();
            this.EncoderActionNamesChanged();
        }

        public override IEnumerable<String> GetEncoderRotateActionNames() => _inputs.Keys.Select(this.CreateAdjustmentName);

        public override IEnumerable<String> GetEncoderPressActionNames() => _inputs.Keys.Select(this.CreateCommandName);

        public override IEnumerable<String> GetButtonPressActionNames() => new List<String> { PluginDynamicFolder.NavigateUpActionName };

        /// <summary>
        /// actionParameter is the input key, and a key that is not in the current dictionary throws
        /// KeyNotFoundException.
        /// </summary>
        public override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => _inputs[actionParameter].ShortTitle;

        /// <summary>
        /// Forwards the key as "Audio Input=&lt;key&gt;" to the plugin's DynamicFolderCommand
        /// action, and rotations go to SetVolumeByKey with the key and diff.
        /// </summary>
        public override void RunCommand(String actionParameter) => base.Plugin.RunCommand("DynamicFolderCommand", $"Audio Input={actionParameter}");

        public override void ApplyAdjustment(String actionParameter, Int32 diff) => base.Plugin.ApplyAdjustment("SetVolumeByKey", actionParameter, diff);
    }
}
