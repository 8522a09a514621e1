namespace Zalbevan.Tests
{
    using System;

    /// <summary>
    /// Its own RunCommand takes every command but the dynamic one; "Keys" sends Ctrl+Shift+Z.
    /// </summary>
    public class RoutingTestPlugin : Plugin
    {
        public override void RunCommand(String commandName, String commandParam)
        {
            Tracer.Trace($"RoutingTest own command {commandName}");
            if (commandName == "Keys")
            {
                this.ClientApplication.SendKeyboardShortcut(VirtualKeyCode.Z, ModifierKey.Control | ModifierKey.Shift);
            }
        }
    }

    public class RoutingTestApplication : ClientApplication
    {
    }

    public class Greet : PluginDynamicCommand
    {
        protected override void RunCommand(String actionParameter) => Tracer.Trace($"RoutingTest dynamic command Greet {actionParameter}");
    }
}
