using System;

namespace Zalbevan
{
    /// <summary>
    /// Module changed event arguments
    /// </summary>
    public class LightroomModuleChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the module name
        /// </summary>
        public string ModuleName { get; }

        /// <summary>
        /// Creates the event arguments class
        /// </summary>
        /// <param name="moduleName"></param>
        public LightroomModuleChangedEventArgs(string moduleName) => this.ModuleName = moduleName;
    }

    /// <summary>
    /// Develop tool changed event arguments
    /// </summary>
    public class LightroomDevelopToolChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the tool name
        /// </summary>
        public string ToolName { get; }

        /// <summary>
        /// Creates the event arguments class
        /// </summary>
        /// <param name="toolName"></param>
        public LightroomDevelopToolChangedEventArgs(string toolName) => this.ToolName = toolName;
    }

    /// <summary>
    /// Lightroom event event arguments
    /// </summary>
    public class LightroomEventEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the event name
        /// </summary>
        public string EventName { get; }

        /// <summary>
        /// Gets the event parameter
        /// </summary>
        public string EventParameter { get; }

        /// <summary>
        /// Creates the event arguments class
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="eventParameter"></param>
        public LightroomEventEventArgs(string eventName, string eventParameter)
        {
            // Holds a plugin event name and its raw parameter text as received, without parsing.
            this.EventName = eventName;
            this.EventParameter = eventParameter;
        }
    }
}
