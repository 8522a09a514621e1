namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using Zalbevan.Stubs;

    /// <summary>
    /// The Premiere Pro plug-in, loaded as the service loads it while the stand-in editor runs under
    /// Premiere Pro's process name: its timer connects the link, which opens the Timelines window and
    /// reads the three parameter lists from the editor.
    /// </summary>
    public sealed class PremiereProSession : IDisposable
    {
        public readonly PremiereProStandIn Application = new PremiereProStandIn();
        internal readonly TestNativeApi NativeApi = new TestNativeApi();
        public readonly Plugin Plugin;

        public PremiereProSession()
        {
            this.Application.Start();
            this.NativeApi.SetProcess("Adobe Premiere Pro", 1);
            this.Plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "PremiereProPlugin.dll"), this.NativeApi);
            this.Plugin.Load();
            this.WaitFor(() => this.Application.GetReceivedMessages().Any(m => m.EndsWith("|GetParameters|LumetriMenu")), 200);
        }

        public void WaitFor(Func<Boolean> condition, Int32 count = 40) => ControlBusCore.WaitFor(condition, count);

        /// <summary>
        /// The commands that the editor ran after the action, once it got them.
        /// </summary>
        public String[] Run(String actionName, String parameter, Int32 diff, Int32 expectedCount)
        {
            var before = this.Application.GetExecutedCommands().Length;
            this.Plugin.ExecuteAction(actionName, parameter, diff);
            this.WaitFor(() => this.Application.GetExecutedCommands().Length >= before + expectedCount);
            Thread.Sleep(100);
            return this.Application.GetExecutedCommands().Skip(before).ToArray();
        }

        public void Dispose()
        {
            this.Plugin.Unload();
            this.Application.Dispose();
        }
    }

    public class PremiereProPluginTests : IClassFixture<PremiereProSession>
    {
        private readonly PremiereProSession _session;

        public PremiereProPluginTests(PremiereProSession session) => this._session = session;

        private PremiereProStandIn Application => this._session.Application;

        private Plugin Plugin => this._session.Plugin;

        [Fact]
        public void ConnectingOpensTheTimelinesAndReadsTheEditorsListsOnceIntoTheCache()
        {
            Assert.Equal(
                new[] { "0|ExecuteCommand|global|uif.window.Timelines", "1|GetParameters|Commands", "2|GetParameters|LumetriParameters", "3|GetParameters|LumetriMenu" },
                this.Application.GetReceivedMessages().Take(4));

            var commands = this.Plugin.ListActionParameterValues("Commands");
            var marker = commands.Single(c => c.Value == "global_cmd.marker.add");
            Assert.Equal(("Add Marker", "Markers"), (marker.DisplayName, marker.GroupName));
            Assert.Contains("cmd.marker.add", File.ReadAllText(Path.Combine(this.Plugin.GetPluginDataDirectory(), "Cache", "Commands.txt")));

            var exposure = this.Plugin.ListActionParameterValues("ChangeLumetri").Single(p => p.Value == "Lumetri.Basic.Exposure");
            Assert.Equal(("Exposure", "Lumetri Basic"), (exposure.DisplayName, exposure.GroupName));
            Assert.Contains(this.Plugin.ListActionParameterValues("ChangeLumetriMenuValue"), p => p.Value == "Lumetri.Basic.InputLUT.Rec709" && p.GroupName == "Lumetri Menus");
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, this.Plugin.ListActionParameterValues("ChangeLumetriPanelMode").Select(p => p.Value));

            // Read from the editor once, then from memory.
            Assert.Same(commands, this.Plugin.ListActionParameterValues("Commands"));
            Assert.Single(this.Application.GetReceivedMessages(), m => m.EndsWith("|GetParameters|Commands"));
        }

        [Fact]
        public void CommandsRunInTheEditorAndTheHslKeyShowsItsPanelFirst()
        {
            Assert.Equal(new[] { "global|cmd.transport.sequence.end" }, this._session.Run("Commands", "global_cmd.transport.sequence.end", 0, 1));

            Assert.Equal(new[] { "global|uif.window.Color", "color|cmd.color.hslkey.reset" }, this._session.Run("Commands", "color_cmd.color.hslkey.reset", 0, 2));
            Assert.Equal(5, this.Application.LumetriPanel);

            // No context before an underscore: nothing is sent.
            var received = this.Application.GetReceivedMessages().Length;
            this.Plugin.ExecuteAction("Commands", "x", 0);
            this.Plugin.ExecuteAction("Commands", "_cmd.edit.undo", 0);
            this.Plugin.ExecuteAction("Commands", null, 0);
            Thread.Sleep(200);
            Assert.Equal(received, this.Application.GetReceivedMessages().Length);
        }

        [Fact]
        public void LumetriDialsSendTheirStepScaledByNameAndThePressResetsThem()
        {
            void Turn(String name, Int32 diff, Double expected)
            {
                this.Plugin.ExecuteAction("ChangeLumetri", name, diff);
                this._session.WaitFor(() => this.Application.GetLumetriValue(name) == expected);
                Assert.Equal(expected, this.Application.GetLumetriValue(name));
            }

            Turn("Lumetri.Basic.Exposure", 10, 0.5);
            Turn("Lumetri.Basic.Temperature", 10, 2);
            Turn("Lumetri.Basic.Contrast", -10, -5);
            Turn("Lumetri.Wheels.Shadows.X", 10, 0.1);
            Turn("Lumetri.HSLSecondary.Temperature", -10, -0.1);

            this.Plugin.ExecuteAction("ResetChangeLumetri", "Lumetri.Basic.Exposure", 0);
            this._session.WaitFor(() => this.Application.GetLumetriValue("Lumetri.Basic.Exposure") == 0);
            Assert.Equal(0, this.Application.GetLumetriValue("Lumetri.Basic.Exposure"));
        }

        [Fact]
        public void LumetriPanelsAreChosenByIdOrNameAndMenusByValue()
        {
            void Show(String panel, Int32 expected)
            {
                this.Plugin.ExecuteAction("ChangeLumetriPanelMode", panel, 0);
                this._session.WaitFor(() => this.Application.LumetriPanel == expected);
                Assert.Equal(expected, this.Application.LumetriPanel);
            }

            Show("Lumetri.Curves", 3);
            Show("lumetri.vignette", 6);
            Show("2", 2);

            // An unknown name hides the panel (id 0).
            Show("Lumetri.Nothing", 0);

            this.Plugin.ExecuteAction("ChangeLumetriMenuValue", "Lumetri.Basic.InputLUT.Rec709", 0);
            this._session.WaitFor(() => this.Application.LumetriMenuValue == "Lumetri.Basic.InputLUT.Rec709");
            Assert.Equal("Lumetri.Basic.InputLUT.Rec709", this.Application.LumetriMenuValue);
        }

        [Fact]
        public void TrimTurnsStepTheEditAndClicksSelectTheNearestEditPoints()
        {
            Assert.Equal(new[] { "global|cmd.sequence.trimbackward" }, this._session.Run("Trim", null, -1, 1));
            Assert.Equal(new[] { "global|cmd.sequence.trimforward" }, this._session.Run("Trim", null, 3, 1));

            // The first click after a turn selects twice, in then out; the next one alternates.
            const String Select = "global|cmd.tlnav.select.nearest.edit.as.trim.";
            Assert.Equal(new[] { Select + "in", Select + "out" }, this._session.Run("ResetTrim", null, 0, 2));
            Assert.Equal(new[] { Select + "in" }, this._session.Run("ResetTrim", null, 0, 1));
            Assert.Equal(new[] { Select + "out" }, this._session.Run("ResetTrim", null, 0, 1));
        }

        [Fact]
        public void SequenceStartEndAndTrackSelectToolAlternate()
        {
            Assert.Equal(new[] { "global|cmd.transport.sequence.end" }, this._session.Run("GoToSequenceStartEnd", null, 0, 1));
            Assert.Equal(new[] { "global|cmd.transport.sequence.start" }, this._session.Run("GoToSequenceStartEnd", null, 0, 1));
            Assert.Equal(new[] { "global|cmd.tools.02trackselectforward" }, this._session.Run("ToggleTrackSelectTool", null, 0, 1));
            Assert.Equal(new[] { "global|cmd.tools.02_5trackselectbackward" }, this._session.Run("ToggleTrackSelectTool", null, 0, 1));
        }

        [Fact]
        public void ShortcutsSendTheKeysOfTheDefaultShortcutsAndAnUnknownNameSendsNothing()
        {
            var shortcuts = this.Plugin.ListActionParameterValues("Shortcuts");
            var redo = shortcuts.Single(s => s.Value == "cmd.edit.redo");
            Assert.Equal(("Redo", "[Shortcuts] Global"), (redo.DisplayName, redo.GroupName));

            var keys = this._session.NativeApi.Keys;
            this.Plugin.ExecuteAction("Shortcuts", "cmd.edit.redo", 0);
            this.Plugin.ExecuteAction("Shortcuts", "cmd.transport.playstop", 0);
            Assert.Equal(new[] { (VirtualKeyCode.VK_Z, ModifierKey.Control | ModifierKey.Shift), (VirtualKeyCode.Space, ModifierKey.None) }, keys.Skip(keys.Count - 2));

            var count = keys.Count;
            this.Plugin.ExecuteAction("Shortcuts", "cmd.no.such.shortcut", 0);
            Assert.Equal(count, keys.Count);
        }
    }
}
