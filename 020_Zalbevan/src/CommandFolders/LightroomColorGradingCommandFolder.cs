/*
 * Offers a fixed set of five color grading views as buttons and switches the plugin to the chosen
 * one by passing the button's parameter straight to the "SetColorGradingView" command.
 */
namespace Zalbevan.CommandFolders
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LightroomColorGradingCommandFolder : PluginDynamicFolder
    {
        public LightroomColorGradingCommandFolder()
        {
            this.Navigation = PluginDynamicFolderNavigation.ListAndButtons;
            this.GroupName = "Color (Color Grading)";
            this.DisplayName = "Color (Color Grading)";
        }

        public override IEnumerable<String> GetButtonPressActionNames()
        {
            // These names are both the button parameters and the values sent to the plugin, so
            // renaming one here changes what "SetColorGradingView" receives.
            var withParameters = new List<String>()
                                 .Concat(new[]
                                         {
                                             "Shadows",
                                             "Highlights",
                                             "Midtones",
                                             "Blending",
                                             "Balance"
                                         })
                                 .Select(this.CreateCommandName);

            return withParameters;
        }

        public override String GetCommandDisplayName(String commandParameter, PluginImageSize imageSize) => commandParameter.FirstCharToUpper();

        /// <summary>
        /// The parameter is not checked against the five names; it is forwarded as given.
        /// </summary>
        public override void RunCommand(String commandParameter) => this.Plugin.RunCommand("SetColorGradingView", commandParameter);
    }
}
