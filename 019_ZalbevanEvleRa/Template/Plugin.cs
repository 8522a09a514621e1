namespace Zalbevan.Plugins
{
    using System;

    /// <summary>
    /// The %%Name%% plug-in. Its actions are the dynamic commands and adjustments of this assembly.
    /// </summary>
    public class %%PluginName%% : Plugin
    {
        /// <summary>
        /// True: the plug-in works without an application of its own.
        /// </summary>
        public override Boolean HasNoApplication => true;

        public override Boolean UsesApplicationApiOnly => true;

        public override void Load()
        {
            this.Info.Icon16x16 = EmbeddedResources.ReadImage("Resources.Icon16x16.png");
            this.Info.Icon32x32 = EmbeddedResources.ReadImage("Resources.Icon32x32.png");
            this.Info.Icon48x48 = EmbeddedResources.ReadImage("Resources.Icon48x48.png");
            this.Info.Icon256x256 = EmbeddedResources.ReadImage("Resources.Icon256x256.png");
        }

        public override void Unload()
        {
        }
    }
}
