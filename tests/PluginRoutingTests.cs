namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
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

        /// <summary>
        /// Takes every command and adjustment itself, as the old-style plug-ins do.
        /// </summary>
        public class OverridingTestPlugin : Plugin
        {
            public override void RunCommand(String commandName, String commandParam) => Calls.Add("own " + commandName);

            public override void ApplyAdjustment(String actionName, String actionParameter, Int32 diff) => Calls.Add("own " + actionName + " " + diff);
        }

        public class Presets : PluginDynamicFolder
        {
            public override IEnumerable<String> GetButtonPressActionNames() => new[] { this.CreateCommandName("Warm"), NavigateUpActionName, null };

            public override IEnumerable<String> GetEncoderRotateActionNames() => new[] { this.CreateAdjustmentName("Tint") };

            public override void RunCommand(String actionParameter)
            {
                Calls.Add("Presets " + actionParameter);
                base.RunCommand(actionParameter);
            }

            public override void ApplyAdjustment(String actionParameter, Int32 diff) => Calls.Add("Presets " + actionParameter + " " + diff);

            public override Boolean Activate()
            {
                Calls.Add("Presets opened");
                return true;
            }

            public override Boolean Deactivate()
            {
                Calls.Add("Presets closed");
                return true;
            }
        }

        public class SelectPreset : PluginDynamicCommand
        {
            public SelectPreset()
            {
                this.DisplayName = "Select preset";
                this.MakeProfileAction("tree");
            }

            protected override PluginProfileActionData GetProfileActionData()
            {
                var tree = new PluginProfileActionTree("Select preset");
                tree.AddLevel("Group");
                tree.Root.AddNode("Colour").AddItem("Warm", "Warm light");
                return tree;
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

        [Fact]
        public void DynamicActionsAndFoldersRunBeforeThePluginsOwnRunCommand()
        {
            Calls.Clear();
            var plugin = new OverridingTestPlugin();
            plugin.Initialize(new RoutingTestApplication(), new TestNativeApi());

            plugin.ExecuteAction("SelectPreset", "Warm", 0);
            plugin.ExecuteAction("Volume", "left", 2);
            plugin.ExecuteAction("Undo", null, 0);
            plugin.ExecuteAction("Zoom", null, -1);
            // The folder opens, runs the actions it lists for each control and closes by NavigateUp;
            // a parameter it does not list for the control runs nothing.
            plugin.ExecuteAction("Presets", null, 0);
            plugin.ExecuteAction("Presets", "Warm", 0);
            plugin.ExecuteAction("Presets", "Tint", 3);
            plugin.ExecuteAction("Presets", "Cold", 0);
            plugin.ExecuteAction("Presets", "Warm", 1);
            plugin.ExecuteAction("Presets", PluginDynamicFolder.NavigateUpActionName, 0);

            Assert.Equal(new[] { "SelectPreset Warm", "Volume left 2", "own Undo", "own Zoom -1", "Presets opened", "Presets Warm", "Presets Tint 3", "Presets NavigateUp", "Presets closed" }, Calls);
            Assert.Equal(new[] { "Buttons|Warm", "Encoders|Tint" }, plugin.ListActionParameterValues("Presets").Select(p => p.GroupName + "|" + p.Value));
            Assert.Equal("Warm light", plugin.GetActionParameterValue("SelectPreset", "Warm").DisplayName);
            Assert.Equal("Colour", plugin.GetActionParameterValue("SelectPreset", "Warm").GroupName);
        }
    }
}
