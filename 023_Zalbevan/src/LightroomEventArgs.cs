/*
 * Three immutable EventArgs types, each holding strings set once in the constructor: a module
 * name, a develop tool name, and an event name with its parameter. No validation runs, so null or
 * empty values pass through unchanged.
 */
using System;

namespace Zalbevan
{
    // *********************************
    // LightroomModuleChangedEventArgs
    // *********************************
    public class LightroomModuleChangedEventArgs : EventArgs
    {
        public String ModuleName { get; }

        public LightroomModuleChangedEventArgs(String moduleName)
        {
            this.ModuleName = moduleName;
        }
    }

    // *********************************
    // LightroomDevelopToolChangedEventArgs
    // *********************************
    public class LightroomDevelopToolChangedEventArgs : EventArgs
    {
        public String ToolName { get; }

        public LightroomDevelopToolChangedEventArgs(String toolName)
        {
            this.ToolName = toolName;
        }
    }

    // *********************************
    // LightroomEventEventArgs
    // *********************************
    public class LightroomEventEventArgs : EventArgs
    {
        /// <summary>
        /// Name and parameter have the same shape as the pair LightroomConnection passes to
        /// OnMessageReceived.
        /// </summary>
        public String EventName { get; }
        public String EventParameter { get; }

        public LightroomEventEventArgs(String eventName, String eventParameter)
        {
            this.EventName = eventName;
            this.EventParameter = eventParameter;
        }
    }
}
