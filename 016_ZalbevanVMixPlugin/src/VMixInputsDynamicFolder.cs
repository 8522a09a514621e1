/*
 * Lets the user pick a vMix input and then fire per-input functions on it, while the base class
 * handles switching between the input list and the command page. A picked input is also put into
 * preview, and on the command page the selection follows vMix's preview. Button commands go out as
 * "function Input=key" strings, and encoder turns go to the plugin's adjustment path along with
 * the input key.
 */
using System.Collections.Generic;

namespace Zalbevan.VMixPlugin
{
    public class VMixInputsDynamicFolder : VMixInputsDynamicFolderBase
    {
        public VMixInputsDynamicFolder()
            : base("Input Switcher", "Control Centers")
        {
            this.Navigation = PluginDynamicFolderNavigation.None;
        }

        public override void RunCommand(string actionParameter)
        {
            // Selecting an input or pressing "Inputs" is handled by the base; a selected input
            // is then also put into preview.
            if (this.RunInputDynamicFolderCommand(actionParameter))
            {
                // After the base has handled the press, the state is InputCommands only when an
                // input was just picked; pressing "Inputs" leaves it in InputsSelect.
                if (this.State == InputsDfState.InputCommands)
                {
                    this.Plugin.RunCommand("PreviewInput", this.SelectedInput.Key);
                }

                return;
            }

            switch (actionParameter)
            {
                case "Loop":
                    // The toggle direction comes from the cached Loop flag, so the app state is
                    // requested right afterwards to refresh it.
                    this.Plugin.RunCommand("DynamicFolderCommand", (this.SelectedInput.Loop ? "LoopOff" : "LoopOn") + " Input=" + this.SelectedInput.Key);
                    this.VMixPlugin.RequestAppState();
                    return;
                case "SetVolumeByKey":
                    // Input follows the function name in the same form as the other input
                    // commands.
                    this.Plugin.RunCommand("DynamicFolderCommand", "Audio" + " Input=" + this.SelectedInput.Key);
                    return;
                case "Transition1":
                case "Transition2":
                case "Transition3":
                case "Transition4":
                    // Returns to the input list first. SelectedInput is kept, so the break falls
                    // through to the send below with the same key.
                    this.SwitchToInputsSelect();
                    break;
            }

            // For example, "Cut" sends "Cut Input=" plus the selected key as a
            // DynamicFolderCommand.
            this.Plugin.RunCommand("DynamicFolderCommand", actionParameter + " Input=" + this.SelectedInput.Key);
        }

        public override void ApplyAdjustment(string actionParameter, int diff)
        {
            // The input key travels as the parameter, which the SetVolumeByKey case turns into
            // "Input=" plus the key.
            this.Plugin.ApplyAdjustment(actionParameter, this.SelectedInput.Key, diff);
        }

        public override IEnumerable<string> GetWheelToolNames()
        {
            return new[] { "InputWheelTool" };
        }

        protected override void OnPreviewChanged(object sender, Input input)
        {
            // While the input list is shown, preview changes do not move the selection.
            if (this.State != InputsDfState.InputCommands)
            {
                return;
            }

            this.SelectedInput = input;
            this.VMixPlugin.DynamicFolderSelectedInputChangedCaller(input);
        }

        protected override void FillInputCommands()
        {
            // The order of these calls is the order of the buttons on the command page.
            this.AddInputCommand("QuickPlay", "Quick Play");
            this.AddInputCommand("Cut", "Cut");
            this.AddInputCommand("Loop", "Loop");
            this.AddInputCommand("Audio", "Audio");
            this.AddInputCommand("Transition1", "Transition 1");
            this.AddInputCommand("Transition2", "Transition 2");
            this.AddInputCommand("Transition3", "Transition 3");
            this.AddInputCommand("Transition4", "Transition 4");
            this.AddInputCommand("OverlayInput1", "OverlayInput 1");
            this.AddInputCommand("OverlayInput2", "OverlayInput 2");
            this.AddInputCommand("OverlayInput3", "OverlayInput 3");
            this.AddInputCommand("OverlayInput4", "OverlayInput 4");
        }

        protected override void FillInputAdjustments()
        {
            this.AddInputAdjustment("SetVolumeByKey", "Volume");
        }
    }
}
