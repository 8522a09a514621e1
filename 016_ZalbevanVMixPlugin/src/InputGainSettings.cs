/*
 * Builds a profile action tree with three gain targets, each offering levels 0 to 24. When an item
 * is picked, its parameter is split back into a command name and a level and handed to the plugin.
 */
namespace Zalbevan.VMixPlugin
{
    using System;

    public class InputGainSettings : PluginDynamicCommand
    {
        public InputGainSettings()
            : base()
        {
            this.DisplayName = "Input Gain Settings";
            this.GroupName = "Dynamic Actions";
            this.MakeProfileAction("tree");
        }

        protected override PluginProfileActionData GetProfileActionData()
        {
            var profileActionTree = new PluginProfileActionTree("Input Gain Settings");
            profileActionTree.AddLevel("Type");
            profileActionTree.AddLevel("Volume");

            var rootNode = profileActionTree.Root;
            AddValues(rootNode.AddNode("Gain"), "UserSetGain", "Gain");
            AddValues(rootNode.AddNode("Gain Channel 1"), "UserSetGainChannel1", "Gain Channel 1");
            AddValues(rootNode.AddNode("Gain Channel 2"), "UserSetGainChannel2", "Gain Channel 2");

            return profileActionTree;
        }

        private static void AddValues(PluginProfileActionTreeNode node, string actionName, string displayName)
        {
            // Each node gets 25 items, 0 through 24. For example, level 7 under Gain becomes the
            // parameter "UserSetGain|7", shown as "Gain / 7".
            for (short i = 0; i <= 24; i++)
            {
                node.AddItem($"{actionName}|{i}", $"{displayName} / {i}");
            }
        }

        protected override void RunCommand(string actionParameter)
        {
            // The part before '|' is the command name and the part after it is the level. Both go
            // to Plugin.RunCommand, and the three names match the UserSetGain cases in
            // VMixCommandsHandler.
            var params1 = actionParameter.Split('|');
            this.Plugin.RunCommand(params1[0], params1[1]);
        }
    }
}
