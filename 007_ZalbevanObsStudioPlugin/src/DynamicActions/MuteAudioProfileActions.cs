/*
 * A touch command that shows and toggles mute for an audio source chosen from the same
 * scene/source tree as the mixer dial. OnLoad stores the plugin and subscribes to its ImageChanged
 * event, so each change the plugin raises redraws the button. OnUnload unsubscribes. The button
 * image takes its mute state from the plugin, using the second '|'-separated part of the action
 * parameter as the source name. A press forwards the parameter to the plugin's
 * "ResetDynamicMixers" command and then redraws the button.
 */
using System;
using System.Linq;

using Zalbevan.ObsStudioPlugin.Utilities;


namespace Zalbevan.ObsStudioPlugin.DynamicActions
{
    // https://developer.obsproject.com/blog/using-audio-mixer-plugins/
    public class MuteAudioProfileActions : PluginDynamicCommand
    {
        // store a reference to the plugin object on 'OnLoad'
        private ObsStudioPlugin plugin;

        // constructor
        public MuteAudioProfileActions()
            : base()
        {
            this.DisplayName = "Volume Mixer Mute";
            this.GroupName = "";
            this.Description = "Create an action to mute/unmute volume mixer sources for OBS Studio";

            this.MakeProfileAction("tree");
        }

        protected override bool OnLoad()
        {
            this.plugin = (ObsStudioPlugin)this.Plugin;
            // The handler added here is removed in OnUnload, so after unload the plugin's event no
            // longer references this command.
            this.plugin.ImageChanged += this.OnImageChanged;
            return true;
        }

        protected override Boolean OnUnload()
        {
            this.plugin.ImageChanged -= this.OnImageChanged;
            return true;
        }

        private void OnImageChanged(object sender, EventArgs e)
        {
            this.ActionImageChanged();
        }

        // https://developer.obsproject.com/blog/using-audio-mixer-plugins/
        protected override PluginProfileActionData GetProfileActionData()
        {
            // The tree title differs from the dial's, but the levels and contents are built the
            // same way from AudioDataTree.
            var treeActionDat = new PluginProfileActionTree("Profile Actions for Audio (Touch)");

            treeActionDat.AddLevel("Select Scene");
            treeActionDat.AddLevel("Select Audio");

            if (this.plugin.AudioDataTree != null && this.plugin.AudioDataTree.Values.Count > 0)
            {
                // https://stackoverflow.com/questions/10930866/linq-query-to-return-distinct-strings-but-case-insensitive
                foreach (var categoryName in this.plugin.AudioDataTree.Values.Select(x => x.SceneName).Distinct(StringExtensions.StringComparerNoCase))
                {
                    // SceneName
                    PluginProfileActionTreeNode treeNodeSceneName = treeActionDat.Root.AddNode(categoryName);

                    // Sources are matched to the current scene node ignoring case, so one source
                    // list serves each spelling variant of the scene name.
                    foreach (SceneSource x in this.plugin.AudioDataTree.Values.Where(a => a.SceneName.EqualsNoCase(categoryName)))
                    {
                        // ItemName
                        _ = treeNodeSceneName.AddItem(x.SourceActionParameter, x.SourceName);
                    }
                }
            }


            return treeActionDat;
        }

        protected override String GetCommandDisplayName(string actionParameter, PluginImageSize imageSize)
        {
            // An empty or unknown parameter returns null instead of a source name.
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

        // https://developer.obsproject.com/blog/using-audio-mixer-plugins/
        // https://obsproject.com/wiki/Interface-Overview#Mixer
        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            // An image is produced only while connected and when the parameter splits into at
            // least three '|' parts. In every other case the method returns null.
            if (this.plugin.IsConnectedToObs() && actionParameter != null && ObsCommon.IsSplitToGetSceneSource(actionParameter, out var split))
            {
                // split[1] is passed as the source name. bNoInfo reports that the plugin had no
                // mute state for that source.
                Boolean isMute = this.plugin.GetMute(split[1], out Boolean bNoInfo);
                String imageName = isMute ? "Streaming/AudioOff.png" : "Streaming/AudioOn.png";

                // if not found anyway the text changes to "not available"
                var haveVal = this.plugin.AudioDataTree?.Where(x => x.Key == actionParameter);
                // isAny requires an entry in AudioDataTree whose key equals the parameter exactly.
                // A null tree gives false.
                Boolean isAny = null != haveVal && haveVal.Any();
                // Missing mute info or a missing key turns the label into "not available".
                // Otherwise, for example, source "Mic" gives "Mic Mute".
                String buttonText = bNoInfo || !isAny ?
                                    "not available" :
                                    split[1] + " Mute";

                // isTextBlack receives !isMute, so an unmuted source gets black text and a muted
                // one gets pink.
                return ObsCommon.GetBitmapWithTextBelow(
                                           PluginImageSize.Width60,
                                           imageName,
                                           !isMute,
                                           buttonText);
            }

            return null;
        }

        protected override void RunCommand(String actionParameter)
        {
            this.plugin.RunCommand("ResetDynamicMixers", actionParameter);
            // The button is redrawn right after the command runs, without waiting for the plugin's
            // ImageChanged event.
            this.ActionImageChanged();
            
        }
    }
}
