namespace Zalbevan.ObsStudioPlugin.DynamicActions
{
    using System;
    using System.Linq;

    using Zalbevan.ObsStudioPlugin.Utilities;

    using OBSWebsocketDotNet.Types;

    /// <summary>
    /// Provides a dynamic ActionEditor compatible command that allow user to hot select OBS Source visibility toggle.
    /// </summary>
    public class SourcesProfileActionsTreeCommands : PluginDynamicCommand
    {
        private ObsStudioPlugin plugin;

        /// <summary>
        /// Initializes a new instance of the <see cref="SourcesProfileActionsTreeCommands"/> class.
        /// </summary>
        public SourcesProfileActionsTreeCommands()
            : base()
        {
            this.DisplayName = "Sources";
            this.GroupName = "Sources Group";

            this.Description = "Create new toggle source on/off action for OBS Studio";

            this.MakeProfileAction("tree");
        }

        // This method is called when the plugin is loaded during the Zalbevan service start-up.
        /// <inheritdoc/>
        protected override Boolean OnLoad()
        {
            this.plugin = (ObsStudioPlugin)this.Plugin;
            // Unsubscribed in OnUnload; plugin must be set here before any other member is called,
            // since they all dereference it.
            this.plugin.ImageChanged += this.OnImageChanged;

            // Return true if the plugin initialized successfully; returning false will cause the plugin to unload.
            return true;
        }

        /// <inheritdoc/>
        protected override Boolean OnUnload()
        {
            this.plugin.ImageChanged -= this.OnImageChanged;

            // Return true if the plugin unloaded successfully; returning false will cause the Zalbevan service to terminate.
            return true;
        }

        private void OnImageChanged(object sender, EventArgs e)
        {
            this.ActionImageChanged();
        }

        /// <summary>
        /// Returns the profile data object. Called when an Action Editor action is added or loaded.
        /// </summary>
        /// <returns>An instance of <see cref="PluginProfileActionData"/> that contains the profile data.</returns>
        protected override PluginProfileActionData GetProfileActionData()
        {
            PluginProfileActionTree sourcesTree = new PluginProfileActionTree("Profile Actions for Scenes Sources");
            sourcesTree.AddLevel("Select Scene");
            sourcesTree.AddLevel("Select Source");

            // With no data tree or an empty one, the tree keeps its two levels but has no nodes.
            if (this.plugin.SourcesDataTree != null
                && plugin.SourcesDataTree.Values.Count > 0)
            {
                // Scene nodes are built from distinct scene names compared without case, so "Main"
                // and "main" share one node. The inner filter uses the same case-insensitive
                // match, which keeps every source under a single node.
                foreach (String categoryName in plugin.SourcesDataTree.Values.Select(r => r.SceneName).Distinct(StringExtensions.StringComparerNoCase))
                {
                    PluginProfileActionTreeNode sceneNode = sourcesTree.Root.AddNode(categoryName);

                    var sourcesItems = this.plugin.SourcesDataTree.Values.Where(a => a.SceneName.EqualsNoCase(categoryName));

                    foreach (SceneSource sceneSource in sourcesItems)
                    {
                        // The stored value is SourceActionParameter, the same key
                        // GetCommandDisplayName looks up later; SourceName is only the visible
                        // label.
                        sceneNode.AddItem(sceneSource.SourceActionParameter, sceneSource.SourceName);
                    }
                }
            }
            return sourcesTree;
        }

        /// <summary>
        /// Gets the display name of a command editor action.
        /// </summary>
        /// <param name="actionParameter">A parameter selected from the command editor action's list.</param>
        /// <param name="imageSize">The required command display name image size.</param>
        /// <returns>The action's display name. Returning <c>null</c> and the command's DisplayName will be used in the action button.</returns>
        protected override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize)
        {
            if (!String.IsNullOrEmpty(actionParameter))
            {
                // A parameter missing from the tree returns null, so the command's DisplayName is
                // used on the button.
                if (!this.plugin.SourcesDataTree.TryGetValueSafe(actionParameter, out SceneSource sceneItemProp))
                {
                    return null;
                }
                return sceneItemProp.SourceName;
            }
            return null;
        }

        // This method is called when Zalbevan needs to show the command image of a command editor action, for example to render it on the Zalbevan device.
        /// <summary>
        /// Gets the image to use for a command editor action.
        /// </summary>
        /// <param name="actionParameter">A parameter selected from the command editor action's list.</param>
        /// <param name="imageSize">The required command image size.</param>
        /// <returns>Returns an instance of <see cref="BitmapImage"/> that defines the image that will be show on the button.</returns>
        protected override BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize)
        {
            // Only parameters that IsSplitToGetSceneSource accepts get an image; parts[1] is the
            // item name matched against the last visibility change and parts[2] is passed with it
            // to GetSceneItemProps. Any other parameter returns null.
            if (ObsCommon.IsSplitToGetSceneSource(actionParameter, out string[] parts))
            {
                // The cached visibility from the last change wins when its item name matches,
                // ignoring case. Otherwise the state is read from OBS, but only while connected.
                // When disconnected, or when no properties come back, the button shows the off
                // image.
                var isVisible = plugin.CurrentSceneItemVisibility != null && plugin.CurrentSceneItemVisibility.ItemName.EqualsNoCase(parts[1])
                            ? plugin.CurrentSceneItemVisibility.IsVisible
                            : plugin.IsConnectedToObs() && plugin.GetSceneItemProps(parts[1], parts[2]) is SceneItemProperties item
                            ? item.Visible
                            : false;

                string imagePath = isVisible ? "Streaming/SourceOn.png" : "Streaming/SourceOff.png";
                // The image is always requested at Width90, whatever imageSize asks for, and the
                // label under it is parts[1].
                return ObsCommon.GetBitmapWithTextBelow(PluginImageSize.Width90, imagePath, isVisible, parts[1]);
            }
            return null;
        }

        /// <summary>
        /// This method is called when the Zalbevan service needs to run a command editor action. Typically this will be when the user presses a button but not limited to just that scenario.
        /// </summary>
        /// <param name="actionParameter">A parameter from the command editor action's list.</param>
        protected override void RunCommand(String actionParameter)
        {
            this.plugin.RunCommand("DynamicSources", actionParameter);
            // The image is refreshed right after running, without waiting for an ImageChanged
            // event from the plugin.
            this.ActionImageChanged();
        }
    }
}
