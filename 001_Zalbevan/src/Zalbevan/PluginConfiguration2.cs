namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using EvteFen;

    /// <summary>
    /// The images and display strings that a plug-in gives its actions, keyed by CombinedString
    /// "action;parameter"; PluginConfiguration.Import turns them into a PluginConfiguration.
    /// </summary>
    public class PluginConfiguration2
    {
        public PluginActionImages ActionImages { get; } = new PluginActionImages();

        public PluginActionStrings ActionStrings { get; } = new PluginActionStrings();

        public PluginConfiguration Generate(Plugin plugin) => PluginConfiguration.Import(plugin);
    }

    public class PluginActionImages : Dictionary<String, PluginImage>
    {
        public IEnumerable<KeyValuePair<String, PluginImage>> GetImages() => this;
    }

    public class PluginActionStrings : List<PluginActionString>
    {
        public PluginActionString[] GetStrings() => this.ToArray();
    }

    public class PluginActionString
    {
        public String ActionName { get; set; }

        public String ActionParameter { get; set; }

        public PluginImageSize ImageSize { get; set; }

        public String Text { get; set; }
    }
}
