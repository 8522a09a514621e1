/*
 * A dial adjustment whose profile action lets the user pick an audio source from a two-level tree
 * of scenes and their sources, built from the plugin's AudioDataTree. Turning the dial is
 * forwarded to the plugin as "DynamicMixers", and pressing it as "ResetDynamicMixers", each with
 * the chosen parameter. The plugin reference is set only in OnLoad, so every other member depends
 * on OnLoad having run first.
 */
using System;
using System.Linq;

using Zalbevan.ObsStudioPlugin.Utilities;

using OBSWebsocketDotNet.Types;

namespace Zalbevan.ObsStudioPlugin.DynamicActions
{
    public class AudioProfileActionsTreeAdj : PluginDynamicAdjustment
    {
        private ObsStudioPlugin plugin;

        public AudioProfileActionsTreeAdj()
            : base(false)
        {
            this.DisplayName = "Volume Mixer";
            this.GroupName = "";
            this.Description = "Create a volume mixer action to control OBS Studio Audio with the dials";

            this.MakeProfileAction("tree");
        }

        protected override bool OnLoad()
        {
            // The cast assumes the host plugin is an ObsStudioPlugin, and an invalid cast throws
            // here.
            this.plugin = (ObsStudioPlugin)this.Plugin;
            return true;
        }

        protected override Boolean OnUnload()
        {
            return true;
        }

        // https://developer.obsproject.com/blog/using-audio-mixer-plugins/
        protected override PluginProfileActionData GetProfileActionData()
        {
            var treeActionDat = new PluginProfileActionTree("Profile Actions for Scenes Audio");

            treeActionDat.AddLevel("Select Scene");
            treeActionDat.AddLevel("Select Audio");

            // When there is no data the tree still has both levels but no scene nodes.
            if (this.plugin.AudioDataTree != null && this.plugin.AudioDataTree.Values.Count > 0)
            {
                // https://stackoverflow.com/questions/10930866/linq-query-to-return-distinct-strings-but-case-insensitive
                foreach (var categoryName in this.plugin.AudioDataTree.Values.Select(x => x.SceneName).Distinct(StringExtensions.StringComparerNoCase))
                {
                    // SceneName
                    PluginProfileActionTreeNode treeNodeSceneName = treeActionDat.Root.AddNode(categoryName);

                    // Scene names are grouped case-insensitively, so "Main" and "main" share one
                    // node under the first spelling seen. Each source whose scene matches is added
                    // with its SourceActionParameter as the id and its SourceName as the label.
                    foreach (SceneSource x in this.plugin.AudioDataTree.Values.Where(a => a.SceneName.EqualsNoCase(categoryName)))
                    {
                        // ItemName
                        _ = treeNodeSceneName.AddItem(x.SourceActionParameter, x.SourceName);
                    }
                }
            }


            return treeActionDat;
        }

        protected override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize)
        {
            // The label is the source name stored for the parameter. An empty parameter, or one
            // not found in AudioDataTree, gives null.
            if (!actionParameter.IsNullOrEmpty())
            {
                if (!this.plugin.AudioDataTree.TryGetValueSafe(actionParameter, out var itemSource))
                {
                    return null;
                }

                return itemSource.SourceName;
            }

            return null;
        }

        protected override void RunCommand(string actionParameter)
        {
            this.plugin.RunCommand("ResetDynamicMixers", actionParameter);
        }

        protected override void ApplyAdjustment(String actionParameter, Int32 diff)
        {
            // AdjustmentValueChanged is called after the plugin call so the host refreshes the
            // value shown for this dial.
            this.plugin.ApplyAdjustment("DynamicMixers", actionParameter, diff);
            
            this.AdjustmentValueChanged();
        }

    }
}
