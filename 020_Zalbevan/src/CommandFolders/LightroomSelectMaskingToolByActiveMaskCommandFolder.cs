/*
 * Shows one button per tool of the mask the controller has cached as active, and selects that tool
 * when a button is run. The mask is read once, when the button list is built, and kept in a field.
 * A later press then resolves the tool name against the same tool list the buttons were made from.
 * The folder is limited to the "Mask" mode.
 */
namespace Zalbevan.CommandFolders
{
    using System;
    using System.Collections.Generic;

    public class LightroomSelectMaskingToolByActiveMaskCommandFolder : PluginDynamicFolder
    {
        /// <summary>
        /// Snapshot of the active mask taken by GetButtonPressActionNames; every rebuild of the
        /// list overwrites it, with null when no mask is cached.
        /// </summary>
        private Mask _selectedMask;

        private LightroomPlugin GetPlugin() => this.Plugin as LightroomPlugin;

        public LightroomSelectMaskingToolByActiveMaskCommandFolder()
        {
            this.SetSupportedModes(new List<String>
                                   {
                                       "Mask"
                                   });

            var localization = this.Plugin?.Localization;
            this.GroupName = localization != null ? localization.GetString("Masking Tools") : "Masking Tools";
            this.DisplayName = localization != null ? localization.GetString("Masking Tool of Active Mask") : "Masking Tool of Active Mask";
            this.Navigation = PluginDynamicFolderNavigation.ListAndButtons;
        }

        public override IEnumerable<String> GetButtonPressActionNames()
        {
            var maskCommandNames = new List<String>();
            var plugin = this.GetPlugin();
            var activeMask = plugin?.Controller.GetCachedMask();
            this._selectedMask = activeMask;
            if (activeMask != null)
            {
                foreach (var tool in activeMask.Tools)
                {
                    maskCommandNames.Add(this.CreateCommandName(tool.Name));
                }
            }

            return maskCommandNames;
        }

        public override String GetCommandDisplayName(String commandParameter, PluginImageSize imageSize) => commandParameter;

        public override void RunCommand(String actionParameter) => SelectMaskAndToolByActionParameter(actionParameter);

        private void SelectMaskAndToolByActionParameter(String actionParameter)
        {
            // Tool names are matched against the snapshot, not a fresh read. A tool added after
            // the list was built is therefore not found, and the press is ignored.
            if (!this.GetPlugin().Controller.TryGetToolId(actionParameter, this._selectedMask.Tools, out var toolId))
            {
                return;
            }
            var plugin = this.GetPlugin();

            if (plugin == null)
            {
                return;
            }
            plugin.RunCommand("MaskSelectTool", toolId);
        }

        public override IEnumerable<String> GetWheelToolNames()
        {
            return new[] { "WheelToolMasking" };
        }


    }
}
