/*
 * Bundles a scene name, a source name and an action parameter into one value that the constructor
 * sets once and that cannot change afterwards.
 */
using SLOBSharp;
using System;

namespace Zalbevan.StreamlabsPlugin
{
    class SceneSource
    {
        public String SceneName { get; }
        public String SourceName { get; }
        public String SourceActionParameter { get; }

        /// <summary>
        /// Stores each argument as given, without checking for null or empty strings.
        /// </summary>
        public SceneSource(String sceneName, String sourceName, String actionParameter)
        {
            this.SceneName = sceneName;
            this.SourceName = sourceName;
            this.SourceActionParameter = actionParameter;
        }
    }
}
