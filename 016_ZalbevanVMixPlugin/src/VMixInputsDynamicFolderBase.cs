/*
 * Base for dynamic folders with two pages: a list of vMix inputs, and a page of commands and
 * encoder adjustments for the input picked from it. Load hooks the plugin's InputsChanged and
 * PreviewChanged events. InputsChanged rebuilds the input list and key map, then keeps, refreshes
 * or drops the selection. Picking an input fills the command and adjustment lists through the
 * subclass's Fill methods and tells the framework to re-read action names, and "Inputs" goes back
 * to the list. Each selection change is reported through DynamicFolderSelectedInputChangedCaller,
 * with null when no input is selected.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zalbevan.VMixPlugin
{
    public abstract class VMixInputsDynamicFolderBase : PluginDynamicFolder
    {
        /// <summary>
        /// Set in Load and null before it, so the handlers and commands assume Load has run.
        /// </summary>
        protected VMixPlugin VMixPlugin;

        /// <summary>
        /// Button names for the input page, one per input key; null until the first InputsChanged.
        /// </summary>
        protected List<string> Inputs;
        /// <summary>
        /// Maps a key to its Input; indexing it with an absent key throws KeyNotFoundException.
        /// </summary>
        protected Dictionary<string, Input> InputsMap;

        protected InputsDfState State;
        /// <summary>
        /// Kept when returning to the input list, so a command can still use its key afterwards.
        /// </summary>
        protected Input SelectedInput;

        protected enum InputsDfState
        {
            InputsSelect,
            InputCommands,
        }

        protected abstract void FillInputCommands();

        protected abstract void FillInputAdjustments();

        /// <summary>
        /// The lists keep the page order, including blank slots; the dictionaries hold display
        /// names only for non-empty parameters.
        /// </summary>
        protected readonly List<string> InputCommands = new List<string>();
        protected readonly Dictionary<string, string> InputCommandsNames = new Dictionary<string, string>();

        protected readonly List<string> InputAdjustments = new List<string>();
        protected readonly Dictionary<string, string> InputAdjustmentNames = new Dictionary<string, string>();

        protected VMixInputsDynamicFolderBase(string displayName, string groupName)
        {
            this.DisplayName = displayName;
            this.GroupName = groupName;
            this.Navigation = PluginDynamicFolderNavigation.None;
        }

        public override bool Load()
        {
            // The cast throws if the owning plugin is not a VMixPlugin.
            this.VMixPlugin = (VMixPlugin)this.Plugin;
            this.VMixPlugin.InputsChanged += this.OnInputsChanged;
            this.VMixPlugin.PreviewChanged += this.OnPreviewChanged;

            return base.Load();
        }

        public override bool Unload()
        {
            // Removes the same handlers that Load added, so a reloaded folder is not called twice.
            this.VMixPlugin.InputsChanged -= this.OnInputsChanged;
            this.VMixPlugin.PreviewChanged -= this.OnPreviewChanged;

            return base.Unload();
        }

        public override IEnumerable<string> GetButtonPressActionNames()
        {
            if (this.State == InputsDfState.InputsSelect)
            {
                // Before the first inputs arrive, an empty page is shown instead of null.
                return this.Inputs ?? new List<string>();
            }

            // Navigation names are passed as they are; only real commands are wrapped by
            // CreateCommandName.
            return this.InputCommands.Select(c =>
                string.Equals(c, NavigateLeftActionName) || string.Equals(c, NavigateRightActionName) ? c : this.CreateCommandName(c));
        }

        public override IEnumerable<string> GetEncoderPressActionNames()
        {
            if (this.State != InputsDfState.InputCommands)
            {
                return new[] { NavigateUpActionName };
            }

            // NavigateUp comes first, then "Inputs" and the subclass's adjustments in the order
            // they were added.
            return new[] { NavigateUpActionName }.Concat(this.InputAdjustments.Select(this.CreateCommandName));
        }

        public override IEnumerable<string> GetEncoderRotateActionNames()
        {
            if (this.State != InputsDfState.InputCommands)
            {
                return new[] { NavigateUpActionName };
            }

            return new[] { NavigateUpActionName }.Concat(this.InputAdjustments.Select(this.CreateAdjustmentName));
        }

        public override string GetCommandDisplayName(string actionParameter, PluginImageSize imageSize)
        {
            // "Inputs" is checked before the state because it is an adjustment on the command page
            // and has no entry in InputCommandsNames.
            if (actionParameter == "Inputs")
            {
                return actionParameter;
            }

            if (this.State == InputsDfState.InputsSelect)
            {
                return this.InputsMap[actionParameter].ShortTitle;
            }

            // The blank padding places have no name of their own.
            return string.IsNullOrEmpty(actionParameter) ? string.Empty : this.InputCommandsNames[actionParameter];
        }

        public override string GetAdjustmentDisplayName(string actionParameter, PluginImageSize imageSize)
        {
            return string.IsNullOrEmpty(actionParameter) ? string.Empty : this.InputAdjustmentNames[actionParameter];
        }

        /// <summary>
        /// Returns true when it handled the press: always for "Inputs", and for any press on the
        /// input page. False leaves command-page presses to the subclass.
        /// </summary>
        protected bool RunInputDynamicFolderCommand(string actionParameter)
        {
            if (actionParameter == "Inputs")
            {
                this.SwitchToInputsSelect();
                return true;
            }

            if (this.State != InputsDfState.InputsSelect)
            {
                return false;
            }

            // The selection is set and announced, the state switched and the lists refilled before
            // the framework is told to re-read action names, so the names it reads come from the
            // new lists.
            this.SelectedInput = this.InputsMap[actionParameter];
            this.VMixPlugin.DynamicFolderSelectedInputChangedCaller(this.SelectedInput);
            this.State = InputsDfState.InputCommands;
            // Clearing before refilling stops repeated selections from duplicating entries; the
            // dictionaries' Add would otherwise reject them with ArgumentException.
            this.FillInputCommandsBase();
            this.FillInputAdjustmentsBase();
            this.ButtonActionNamesChanged();
            this.EncoderActionNamesChanged();
            return true;
        }

        protected virtual void OnInputsChanged(object sender, List<Input> inputs)
        {
            this.Inputs = new List<string>();
            this.InputsMap = new Dictionary<string, Input>();

            foreach (var input in inputs)
            {
                this.Inputs.Add(this.CreateCommandName(input.Key));
                // Add throws ArgumentException if two inputs share a key.
                this.InputsMap.Add(input.Key, input);
            }

            if (this.State == InputsDfState.InputsSelect)
            {
                this.ButtonActionNamesChanged();
                return;
            }

            // If the selected input is gone, fall back to the input list; otherwise swap in the
            // fresh Input object for the same key.
            if (!this.InputsMap.TryGetValue(this.SelectedInput.Key, out var selectedInput))
            {
                this.VMixPlugin.DynamicFolderSelectedInputChangedCaller(null);
                this.State = InputsDfState.InputsSelect;
                this.ButtonActionNamesChanged();
                this.EncoderActionNamesChanged();
                return;
            }

            this.SelectedInput = selectedInput;
            this.VMixPlugin.DynamicFolderSelectedInputChangedCaller(selectedInput);
        }

        protected virtual void OnPreviewChanged(object sender, Input input)
        {
        }

        protected void AddInputCommand(string actionParameter, string displayName)
        {
            this.InputCommands.Add(actionParameter);

            // An empty parameter keeps a blank slot in the layout but gets no name; a repeated
            // non-empty parameter throws on Add.
            if (string.IsNullOrEmpty(actionParameter))
            {
                return;
            }

            this.InputCommandsNames.Add(actionParameter, displayName);
        }

        protected void AddInputAdjustment(string actionParameter, string displayName)
        {
            this.InputAdjustments.Add(actionParameter);

            if (string.IsNullOrEmpty(actionParameter))
            {
                return;
            }

            this.InputAdjustmentNames.Add(actionParameter, displayName);
        }

        protected void SwitchToInputsSelect()
        {
            // SelectedInput itself is left unchanged; only the announcement is null.
            this.VMixPlugin.DynamicFolderSelectedInputChangedCaller(null);
            this.State = InputsDfState.InputsSelect;
            this.ButtonActionNamesChanged();
            this.EncoderActionNamesChanged();
        }

        private void FillInputCommandsBase()
        {
            this.InputCommands.Clear();
            this.InputCommandsNames.Clear();

            this.FillInputCommands();
        }

        private void FillInputAdjustmentsBase()
        {
            this.InputAdjustments.Clear();
            this.InputAdjustmentNames.Clear();
            // "Inputs" is always the first adjustment, ahead of the subclass's own.
            this.AddInputAdjustment("Inputs", "Inputs");

            this.FillInputAdjustments();
        }
    }
}
