namespace Zalbevan.StreamlabsPlugin.Implementations
{
    using System;

    /// <summary>
    /// An audio source of a scene, as the mixer shows it: its name and the app's resource id.
    /// </summary>
    public class Mixer
    {
        public String Name { get; }

        public String ResourceId { get; }

        public Mixer(String name, String resourceId)
        {
            this.Name = name;
            this.ResourceId = resourceId;
        }
    }
}
