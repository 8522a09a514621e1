/*
 * Lists every tool of every mask the controller returns, one button per mask and tool pair, and on
 * a press selects the mask and then the tool. Each button parameter joins the mask name and the
 * tool name with a separator. The mask list read while building the buttons is stored so the press
 * can split the parameter and resolve both ids against that same list. The folder is limited to
 * the "MaskingTool" mode.
 */
namespace Zalbevan.CommandFolders
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LightroomSelectMaskingToolCommandFolder : PluginDynamicFolder
    {
        private List<Mask> _masks;
        private readonly String _actionNameSeparator;

        private LightroomPlugin GetPlugin() => this.Plugin as LightroomPlugin;


        public LightroomSelectMaskingToolCommandFolder()
        {
            // Joins mask and tool names in a button parameter: mask "Mask 1" with tool "Brush"
            // gives "Mask 1___Brush", and the same separator is handed to the lookup that splits
            // it.
            this._actionNameSeparator = "___";
            this.SetSupportedModes(new List<String>
                                   {
                                       "MaskingTool"
                                   });
            
            var localization = this.Plugin?.Localization;
            this.GroupName = localization != null ? localization.GetString("Masking Tools") : "Masking Tools";
            this.DisplayName = localization != null ? localization.GetString("Select Masking Tool") : "Select Masking Tool";
            this.Navigation = PluginDynamicFolderNavigation.ListAndButtons;
        }

        public override IEnumerable<String> GetButtonPressActionNames()
        {
            var maskCommandNames = new List<String>();
            this._masks = this.GetPlugin()?.Controller.GetMasks(false).ToList();
            // An empty or unavailable mask list yields no buttons at all.
            if (this._masks != null && this._masks.Any())
            {
                foreach (var mask in this._masks)
                {
                    foreach (var tool in mask.Tools)
                    {
                        maskCommandNames.Add(this.CreateCommandName(mask.Name + this._actionNameSeparator + tool.Name));
                    }
                }
            }

            return maskCommandNames;
        }

        public override String GetCommandDisplayName(String commandParameter, PluginImageSize imageSize) => commandParameter;

        public override void RunCommand(String actionParameter) => SelectMaskAndToolByActionParameter(actionParameter);

        private void SelectMaskAndToolByActionParameter(String actionParameter)
        {
            var plugin = this.GetPlugin();
            var maskKeyFound = plugin.Controller.TryGetMaskAndToolId(actionParameter, this._actionNameSeparator, this._masks, out var maskId, out var toolId);

            if (maskKeyFound == false)
            {
                return;
            }
            // The mask is selected before its tool, and neither command runs unless both ids were
            // found.
            plugin.RunCommand("MaskSelect", maskId);
            plugin.RunCommand("MaskSelectTool", toolId);
        }

        public override IEnumerable<String> GetWheelToolNames()
        {
            return new[] { "WheelToolMasking" };
        }
    }
}
