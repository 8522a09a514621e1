namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using Xunit;

    /// <summary>
    /// The plug-in API's routing of commands and adjustments to the dynamic actions of a plug-in.
    /// </summary>
    public class PluginRoutingTests
    {
        internal static readonly List<String> Calls = new List<String>();

        public class RoutingTestPlugin : Plugin
        {
        }

        public class RoutingTestApplication : ClientApplication
        {
        }

        public class SelectPreset : PluginDynamicCommand
        {
            public SelectPreset()
            {
                this.DisplayName = "Select preset";
                this.MakeProfileAction("list");
            }

            protected override void RunCommand(String actionParameter) => Calls.Add("SelectPreset " + actionParameter);
        }

        public class Volume : PluginDynamicAdjustment
        {
            public Volume() : base(false)
            {
            }

            protected override void ApplyAdjustment(String actionParameter, Int32 diff) => Calls.Add("Volume " + actionParameter + " " + diff);
        }

        [Fact]
        public void CommandsAndAdjustmentsReachTheDynamicActionTheyName()
        {
            Calls.Clear();
            var plugin = new RoutingTestPlugin();
            plugin.Initialize(new RoutingTestApplication(), new TestNativeApi());

            Assert.Equal("RoutingTest", plugin.Name);
            Assert.True(plugin.Actions.ByName("selectpreset").HasParameter);
            Assert.False(plugin.Actions.ByName("Volume").HasParameter);

            plugin.RunCommand("selectPreset", "Warm");
            plugin.ApplyAdjustment("Volume", null, 4);
            // Unknown names, a command named as an adjustment and a missing parameter run nothing.
            plugin.RunCommand("Unknown", "x");
            plugin.ApplyAdjustment("SelectPreset", "Warm", 1);
            plugin.RunCommand("SelectPreset", null);

            Assert.Equal(new[] { "SelectPreset Warm", "Volume  4" }, Calls);
        }
    }
}
