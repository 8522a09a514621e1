/*
 * Lists one button per entry of the controller's localized mask tool map. When a button runs, its
 * parameter is looked up in that same map again and the tool id found is passed to the plugin's
 * "MaskAdd" command. The map is read both when the buttons are built and when one is run, so a
 * name that has left the map by run time does nothing.
 */
namespace Zalbevan.CommandFolders
{
    using System;
    using System.Collections.Generic;
    
    public class LightroomAddToMaskCommandFolder : PluginDynamicFolder
    {
        private LightroomPlugin LightroomPlugin() => this.Plugin as LightroomPlugin;

        public LightroomAddToMaskCommandFolder()
        {
            this.SetSupportedModes(new List<String>
                                   {

                                   });

            // Plugin may still be null while the folder is constructed, so each label falls back
            // to its English text when no localization is at hand.
            var localization = this.Plugin?.Localization;
            this.GroupName = localization != null ? localization.GetString("Tools in Mask") : "Tools in Mask";
            this.DisplayName = localization != null ? localization.GetString("Select Tool to Add to Mask") : "Select Tool to Add to Mask";
            this.Navigation = PluginDynamicFolderNavigation.ListAndButtons;
        }

        public override LibraryImage GetButtonLibraryImage() => new LibraryImage("LightroomPlugin.Resources.Icons.NewAdjustmentLayer/NewMask");

        public override IEnumerable<String> GetButtonPressActionNames()
        {
            var commandNames = new List<String>();
            // Only the keys become button parameters; the tool ids stay in the map for the lookup
            // made when a button runs.
            foreach (var element in this.LightroomPlugin().Controller.GetLocalizedMaskToolsNames())
            {
                commandNames.Add(this.CreateCommandName(element.Key));
            }
            return commandNames;
        }

        public override String GetCommandDisplayName(String commandParameter, PluginImageSize imageSize) => commandParameter;

        public override void RunCommand(String actionParameter) => SelectMaskAndToolByActionParameter(actionParameter);

        private void SelectMaskAndToolByActionParameter(String actionParameter)
        {
            // A parameter that is not a key of the map is ignored without any command being sent.
            if (this.LightroomPlugin().Controller.GetLocalizedMaskToolsNames().TryGetValue(actionParameter, out var toolId))
            {
                this.Plugin.RunCommand("MaskAdd", toolId);
            }
        }

        public override IEnumerable<String> GetWheelToolNames()
        {
            return new[] { "WheelToolMasking" };
        }


    }
}
