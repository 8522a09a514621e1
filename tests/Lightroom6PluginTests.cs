namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Microsoft.Win32;
    using Xunit;
    using Zalbevan.Stubs;

    /// <summary>
    /// The Lightroom 6 plug-in, loaded as the service loads it while the stand-in is registered and
    /// runs under the editor's process name: it connects to the add-on's ports, shakes hands and asks
    /// the editor's state.
    /// </summary>
    public sealed class Lightroom6Session : IDisposable
    {
        public static String Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "Lightroom6StandIn");

        public readonly Lightroom6StandIn Application = new Lightroom6StandIn(Folder);
        internal readonly TestNativeApi NativeApi = new TestNativeApi();
        public readonly Plugin Plugin;

        public Lightroom6Session()
        {
            this.Application.AddPreset("Toning", "Sepia");
            this.Application.AddPreset("It's|Mine", "Warm|Soft");
            this.Application.Shortcuts["$$$/AgDevelopShortcuts/Full_screen_modes/Key"] = "Shift + Option + Left Arrow";
            this.Application.Shortcuts["$$$/AgLibrary/Menu/View/ToggleZoomView/Key"] = "Command + Page Up";
            this.Application.Register();
            this.Application.Start();
            this.NativeApi.SetProcess("Lightroom", 1);
            this.Plugin = LoadPlugin(this.NativeApi);
            WaitForTrace("Lightroom connected", this.Plugin.Load);
        }

        public static Plugin LoadPlugin(INativeApi nativeApi)
            => PluginLoader.Load(Path.Combine(Path.GetDirectoryName(typeof(Lightroom6Session).Assembly.Location), "Lightroom6Plugin.dll"), nativeApi);

        /// <summary>
        /// Runs the action and waits until a trace line ends with the text.
        /// </summary>
        public static void WaitForTrace(String text, Action action)
        {
            var listener = new WaitingTraceListener(text);
            Trace.Listeners.Add(listener);
            try
            {
                action();
                listener.Seen.Wait(5000);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
        }

        public void Dispose()
        {
            this.Plugin.Unload();
            this.Application.Dispose();
            Lightroom6StandIn.Unregister();
            Directory.Delete(Folder, true);
        }

        private sealed class WaitingTraceListener : TraceListener
        {
            private readonly String _text;

            public readonly ManualResetEventSlim Seen = new ManualResetEventSlim();

            public WaitingTraceListener(String text) => this._text = text;

            public override void Write(String message)
            {
            }

            public override void WriteLine(String message)
            {
                if (message.EndsWith(this._text))
                {
                    this.Seen.Set();
                }
            }
        }
    }

    public class Lightroom6PluginTests : IClassFixture<Lightroom6Session>
    {
        private readonly Lightroom6Session _session;

        public Lightroom6PluginTests(Lightroom6Session session) => this._session = session;

        private Plugin Plugin => this._session.Plugin;

        private Lightroom6StandIn Application => this._session.Application;

        private TestNativeApi NativeApi => this._session.NativeApi;

        /// <summary>
        /// The lines the stand-in receives while the action runs (at least count of them), pings left out.
        /// </summary>
        private String[] Sent(Action action, Int32 count = 1)
        {
            var before = this.Application.GetReceivedMessages().Length;
            action();
            ControlBusCore.WaitFor(() => this.Application.GetReceivedMessages().Skip(before).Count(m => m != "0|ping|") >= count);
            if (count == 0)
            {
                Thread.Sleep(200);
            }

            return this.Application.GetReceivedMessages().Skip(before).Where(m => m != "0|ping|").ToArray();
        }

        private String[] Run(String action, String parameter = null, Int32 diff = 0, Int32 count = 1)
            => this.Sent(() => this.Plugin.ExecuteAction(action, parameter, diff), count);

        /// <summary>
        /// Makes the editor show the module and tool, as its events tell the plug-in.
        /// </summary>
        private void Show(String module, String tool)
        {
            this.Application.SendEvent("modulechanged", module);
            this.Application.SendEvent("developtoolchanged", tool);
            ControlBusCore.WaitFor(() => this.Plugin.CurrentMode?.Name == module && (module != "develop" || this.Plugin.CurrentSubMode?.Name == tool));
            Assert.Equal(module, this.Plugin.CurrentMode?.Name);
        }

        private List<T> Recorded<T>(List<T> list, Action action)
        {
            var count = list.Count;
            action();
            return list.Skip(count).ToList();
        }

        [Fact]
        public void ConnectsShakesHandsAndAsksTheEditorsStateAndPresets()
        {
            var messages = this.Application.GetReceivedMessages();
            Assert.Contains(messages, m => Regex.IsMatch(m, @"^\d+\|handshake\|$"));
            Assert.Contains(messages, m => m.EndsWith("|runscript|return import 'LrLocalization'.currentLanguage()"));
            Assert.Contains(messages, m => m.EndsWith("|runscript|return  import 'LrApplicationView'.getCurrentModuleName()"));
            Assert.Contains(messages, m => m.EndsWith("return getDevelopPresets('Toning')"));
            Assert.Contains("0|runscript|showBezel('Zalbevan thinks you look great today', 2)", messages);
        }

        [Fact]
        public void ReconnectsWhenTheEditorDropsTheLink()
        {
            var lines = this.Sent(this.Application.Drop, 4);
            ControlBusCore.WaitFor(() => this.Application.GetReceivedMessages().Count(m => m.EndsWith("return getDevelopPresets('Toning')")) == 2);

            Assert.Contains(lines, l => Regex.IsMatch(l, @"^\d+\|handshake\|$"));
            Assert.Contains(this.Application.GetReceivedMessages().Skip(1), m => m.EndsWith("getCurrentModuleName()"));
            Assert.Equal(2, this.Application.GetReceivedMessages().Count(m => m.EndsWith("return getDevelopPresets('Toning')")));
        }

        [Fact]
        public void DevelopLocalQuickDevelopAndCropAdjustmentsSendScriptsByTheirSteps()
        {
            Assert.Equal(new[] { "0|runscript|changeAdjustmentValue('Exposure', -0.15)" }, this.Run("Exposure", diff: -3));
            Assert.Equal(new[] { "0|runscript|changeAdjustmentValue('Contrast', 2.00)" }, this.Run("Contrast", diff: 2));
            Assert.Equal(new[] { "0|runscript|changeTemperatureValue('Temperature', 1.00)" }, this.Run("Temperature", diff: 1));
            Assert.Equal(new[] { "0|runscript|changeAdjustmentValue('local_Exposure', 0.05)" }, this.Run("LocalizedExposure", diff: 1));
            Assert.Equal(new[] { "0|runscript|changeAdjustmentValue('local_Clarity', -1.00)" }, this.Run("LocalizedClarity", diff: -1));
            Assert.Equal(new[] { "0|runscript|rotateCropArea(1.60)" }, this.Run("RotateCropArea", diff: 2));
            Assert.Equal(new[] { "0|runscript|rotateCropArea(-0.05)" }, this.Run("RotateCropAreaSome", diff: -1));
            Assert.EndsWith("changeCropAreaSize(3)", this.Run("ChangeCropAreaSize", diff: 3).Single());
            Assert.EndsWith("quickDevelopAdjustImage('Exposure', 10)", this.Run("QuickDevelopAdjustImage", "Exposure", 2).Single());
            Assert.EndsWith("quickDevelopAdjustWhiteBalance('Temperature', -5)", this.Run("QuickDevelopAdjustWhiteBalance", "Temperature", -1).Single());
        }

        [Fact]
        public void ResetsSendTheirScripts()
        {
            Assert.EndsWith("resetAdjustmentValue('Exposure')", this.Run("ResetExposure").Single());
            Assert.EndsWith("resetAdjustmentValue('local_Shadows')", this.Run("ResetLocalizedShadows").Single());
            Assert.EndsWith("resetAllAdjustments()", this.Run("ResetAllAdjustments").Single());
            Assert.EndsWith("quickDevelopAdjustImage('Contrast', 0)", this.Run("ResetQuickDevelopAdjustImage", "Contrast").Single());
            Assert.EndsWith("resetCropAreaSize()", this.Run("ResetCropAreaSize").Single());

            // Only the three masking tools have a reset of their local adjustments.
            this.Show("develop", "gradient");
            Assert.Equal(new[] { "0|runscript|import 'LrDevelopController'.resetGradient()" }, this.Run("ResetLocalizedAdjustments"));
            this.Show("develop", "dust");
            Assert.Empty(this.Run("ResetLocalizedAdjustments", count: 0));
        }

        [Fact]
        public void LibraryCommandsSendTheirScripts()
        {
            var commands = new Dictionary<String, String>
            {
                ["CopyDevelopSettings"] = "copyDevelopSettings()",
                ["PasteDevelopSettings"] = "pasteDevelopSettings()",
                ["CreateVirtualCopies"] = "createVirtualCopies()",
                ["TogglePickFlag"] = "togglePickFlag()",
                ["ToggleRejectFlag"] = "toggleRejectFlag()",
                ["RemoveFlag"] = "import 'LrSelection'.removeFlag()",
                ["FlagFilter"] = "return flagFilter('flagged')",
                ["RatingFilter4"] = "return ratingFilter('4')",
                ["ClearRating"] = "setRating(0)",
                ["Undo"] = "if LrUndo.canUndo() then LrUndo.undo() end",
                ["Redo"] = "if LrUndo.canRedo() then LrUndo.redo() end",
                ["ZoomInSome"] = "import 'LrApplicationView'.zoomInSome()",
                ["ZoomOut"] = "import 'LrApplicationView'.zoomOut()",
                ["ResetCrop"] = "import 'LrDevelopController'.resetCrop()",
                ["RotateLeft"] = "photo:rotateLeft()",
                ["TogglePerspectiveUpright"] = "togglePerspectiveUpright()",
                ["ToggleLensProfileCorrections"] = "toggleLensProfileCorrections()",
            };
            foreach (var command in commands)
            {
                Assert.Contains(command.Value, this.Run(command.Key, command.Key == "FlagFilter" ? "flagged" : null).Single());
            }

            Assert.EndsWith("\\nsetRating(3)", this.Run("Rating3").Single());
            ControlBusCore.WaitFor(() => this.Application.Rating == 3);
            Assert.Equal(3, this.Application.Rating);
        }

        [Fact]
        public void RatingModeTurnsRatingsAndFiltersIntoColourLabels()
        {
            Assert.Contains("Zalbevan is using Color ratings", this.Run("ToggleRatingMode").Single());
            try
            {
                Assert.EndsWith("setColorLabel('yellow')", this.Run("Rating2").Single());
                Assert.Contains("if false then", this.Run("RatingFilter2").Single());
            }
            finally
            {
                Assert.Contains("Zalbevan is using Star ratings", this.Run("ToggleRatingMode").Single());
            }
        }

        [Fact]
        public void ColourModeTogglesBetweenTheLastColourPanelAndBlackAndWhite()
        {
            Assert.EndsWith("revealPanel('SaturationAdjustmentRed')", this.Run("SetColorModeSaturation").Single());
            Assert.EndsWith("revealPanel('GrayMixerRed')", this.Run("ToggleColorMode").Single());
            Assert.EndsWith("revealPanel('SaturationAdjustmentRed')", this.Run("ToggleColorMode").Single());
        }

        [Fact]
        public void ModuleCommandsSwitchModulesAndBeforeAfterGoesBackToTheLibrary()
        {
            this.Show("library", "loupe");
            Assert.Equal(new[] { "0|runscript|import 'LrApplicationView'.switchToModule('develop')" }, this.Run("ToggleDevelopLibraryModules"));
            ControlBusCore.WaitFor(() => this.Plugin.CurrentMode.Name == "develop");
            Assert.Equal("develop", this.Plugin.CurrentMode.Name);
            Assert.EndsWith("switchToModule('print')", this.Run("ToggleDevelopPrintModules").Single());
            ControlBusCore.WaitFor(() => this.Plugin.CurrentMode.Name == "print");
            this.Show("library", "loupe");

            // Before/after from the library switches to develop, and turning it off goes back.
            var lines = this.Run("ToggleBeforeAfter", count: 2);
            Assert.EndsWith("switchToModule('develop')", lines[0]);
            Assert.Contains("showView('develop_before_after_horiz')", lines[1]);
            ControlBusCore.WaitFor(() => this.Plugin.CurrentMode.Name == "develop");
            Assert.EndsWith("switchToModule('library')", this.Run("ToggleBeforeAfter").Single());
        }

        [Fact]
        public void ModeFollowsTheEditorsModuleAndToolWithABezelOnlyForAToolChange()
        {
            this.Show("library", "loupe");
            var lines = this.Sent(() => this.Show("develop", "loupe"), 0);
            Assert.Equal("loupe", this.Plugin.CurrentSubMode.Name);
            Assert.DoesNotContain(lines, l => l.Contains("showBezel"));

            lines = this.Sent(() => this.Show("develop", "localized"));
            Assert.Equal("localized", this.Plugin.CurrentSubMode.Name);
            Assert.Equal(new[] { "0|runscript|showBezel('Adjustment Brush activated', 2)" }, lines);

            // A tool outside develop is no sub-mode.
            this.Show("map", "crop");
            Assert.Null(this.Plugin.CurrentSubMode);
        }

        [Fact]
        public void SetCurrentModeSwitchesTheModuleOrSelectsATool()
        {
            this.Show("library", "loupe");
            Assert.EndsWith("switchToModule('print')", this.Sent(() => this.Plugin.SetCurrentMode("print")).Single());
            ControlBusCore.WaitFor(() => this.Plugin.CurrentMode.Name == "print");
            this.Show("library", "loupe");

            // A tool switches to develop first; the tool that is on already goes back to the loupe.
            // (The editor's events that follow may bring a bezel.)
            var lines = this.Sent(() => this.Plugin.SetCurrentMode("crop"), 2);
            Assert.Equal(new[] { "0|runscript|import 'LrApplicationView'.switchToModule('develop')", "0|runscript|import 'LrDevelopController'.selectTool('crop')" }, lines.Take(2));
            ControlBusCore.WaitFor(() => this.Plugin.CurrentSubMode?.Name == "crop");
            Assert.Equal("0|runscript|import 'LrDevelopController'.selectTool('loupe')", this.Sent(() => this.Plugin.SetCurrentMode("crop"))[0]);
            ControlBusCore.WaitFor(() => this.Plugin.CurrentSubMode?.Name == "loupe");

            var trace = LineTraceListener.TraceOf(() => Assert.Empty(this.Sent(() => this.Plugin.SetCurrentMode("darkroom"), 0)));
            Assert.Contains(trace, l => l.EndsWith("Unsupported mode 'darkroom'"));
        }

        [Fact]
        public void ParameterListsComeFromTheToolsThePresetsTheExportFolderAndFixedLists()
        {
            var exportPresets = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "Lightroom", "Export Presets", "User Presets");
            Directory.CreateDirectory(exportPresets);
            File.WriteAllText(Path.Combine(exportPresets, "Web.lrtemplate"), "s = {\n\tid = \"1\",\n\ttype = \"Export\",\n\tvalue = {\n\t\tformat = \"JPEG\",\n\t},\n}\n");
            File.WriteAllText(Path.Combine(exportPresets, "Notes.lrtemplate"), "s = { type = \"Metadata\" }");

            Assert.Equal(new[] { "loupe", "localized", "circularGradient", "gradient", "dust", "redeye", "crop" }, this.Plugin.ListActionParameterValues("ActivateDevelopTool").Select(p => p.Value));
            var presets = this.Plugin.ListActionParameterValues("ApplyDevelopPreset");
            Assert.Contains(presets, p => p.Value == "Toning|Sepia" && p.DisplayName == "Sepia" && p.GroupName == "Toning");
            Assert.Contains(presets, p => p.Value == "It's|Mine|Warm|Soft" && p.DisplayName == "Warm|Soft" && p.GroupName == "It's|Mine");
            var exports = this.Plugin.ListActionParameterValues("ExportWithPreset");
            Assert.Contains(exports, p => (p.Value, p.DisplayName, p.GroupName) == ("User Presets/Web.lrtemplate", "Web", "User Presets"));
            Assert.DoesNotContain(exports, p => p.DisplayName == "Notes");
            Assert.Equal(10, this.Plugin.ListActionParameterValues("SetCropAspectRatio").Length);
            Assert.Contains(this.Plugin.ListActionParameterValues("SetCropAspectRatio"), p => p.Value == "2:3" && p.DisplayName == "Crop Aspect Ratio 2 x 3 / 4 x 6");
            Assert.Equal(new[] { "flagged", "rejected", "unflagged" }, this.Plugin.ListActionParameterValues("FlagFilter").Select(p => p.Value));
            Assert.Empty(this.Plugin.ListActionParameterValues("Exposure"));

            // A develop preset that is not listed is made from its "folder|name".
            var parameter = this.Plugin.GetActionParameterValue("ApplyDevelopPreset", "Gone|Old");
            Assert.Equal(("Gone|Old", "Old", "Gone"), (parameter.Value, parameter.DisplayName, parameter.GroupName));
            Assert.Null(this.Plugin.GetActionParameterValue("ApplyDevelopPreset", "|Old"));
            Assert.Null(this.Plugin.GetActionParameterValue("FlagFilter", "Gone|Old"));
        }

        [Fact]
        public void PresetsAreAppliedByTheirUuidAndExportsByTheirFile()
        {
            var uuid = this.Application.Presets["It's|Mine"].Single().Value;
            Assert.EndsWith($"applyDevelopPreset('{uuid}')", this.Run("ApplyDevelopPreset", "It's|Mine|Warm|Soft").Single());
            ControlBusCore.WaitFor(() => this.Application.AppliedPresets.Contains("Warm|Soft"));
            Assert.Contains("Warm|Soft", this.Application.AppliedPresets);

            var trace = LineTraceListener.TraceOf(() => Assert.Empty(this.Run("ApplyDevelopPreset", "Toning|Gone", count: 0)));
            Assert.Contains(trace, l => l.EndsWith("Unknown develop preset: 'Toning|Gone'"));

            var exportPresets = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "Lightroom", "Export Presets", "Mine");
            Directory.CreateDirectory(exportPresets);
            File.WriteAllText(Path.Combine(exportPresets, "Print.lrtemplate"), "s = {\n\ttype = \"Export\",\n\tvalue = {\n\t\tformat = \"TIFF\",\n\t},\n}\n");
            var script = this.Run("ExportWithPreset", "Mine/Print.lrtemplate").Single();
            Assert.Contains("format = \"TIFF\",", script);
            Assert.EndsWith("applyExportPreset('" + Path.Combine(Path.GetDirectoryName(exportPresets), "Mine", "Print.lrtemplate") + "', 'Print')", script);
            trace = LineTraceListener.TraceOf(() => Assert.Empty(this.Run("ExportWithPreset", "Mine/Gone.lrtemplate", count: 0)));
            Assert.Contains(trace, l => l.Contains("Preset file not found"));
        }

        [Fact]
        public void CropAspectRatiosTakeTheLongerSideOverTheShorterAndRefuseOthers()
        {
            Assert.EndsWith("setCropAspectRatio(1.50)", this.Run("SetCropAspectRatio", "2:3").Single());
            Assert.EndsWith("setCropAspectRatio(1.78)", this.Run("SetCropAspectRatio", "16:9").Single());
            foreach (var parameter in new[] { "x", "3:0", "3:2:1", "a:b" })
            {
                var trace = LineTraceListener.TraceOf(() => Assert.Empty(this.Run("SetCropAspectRatio", parameter, count: 0)));
                Assert.Contains(trace, l => l.EndsWith($"Unknown format of aspect ratio: '{parameter}'"));
            }
        }

        [Fact]
        public void KeyboardCommandsSendTheirKeysAndLocalizedOnesTheEditorsTranslation()
        {
            Assert.Equal(new[] { (VirtualKeyCode.KeyE, ModifierKey.Command | ModifierKey.Shift | ModifierKey.Option) },
                this.Recorded(this.NativeApi.Keys, () => this.Plugin.ExecuteAction("ExportWithPrevious", null, 0)));
            Assert.Equal(new[] { (VirtualKeyCode.F5, ModifierKey.None), (VirtualKeyCode.F6, ModifierKey.None), (VirtualKeyCode.F7, ModifierKey.None) },
                this.Recorded(this.NativeApi.Keys, () => this.Plugin.ExecuteAction("TogglePanels", null, 0)));
            Assert.Equal(new[] { (VirtualKeyCode.Subtract, ModifierKey.None) }, this.Recorded(this.NativeApi.Keys, () => this.Plugin.ExecuteAction("ChangeThumbnailSize", null, -2)));
            Assert.Equal(new[] { ('o', ModifierKey.Shift) }, this.Recorded(this.NativeApi.CharKeys, () => this.Plugin.ExecuteAction("CycleCropGridOverlayOrientation", null, 0)));

            // The key of the translation: modifiers by name, one character lowercased, an arrow by name.
            Assert.Equal(new[] { ('u', ModifierKey.Command) }, this.Recorded(this.NativeApi.CharKeys, () => this.Plugin.ExecuteAction("AutoSettings", null, 0)));
            Assert.Equal(new[] { (']', ModifierKey.Shift) }, this.Recorded(this.NativeApi.CharKeys, () => this.Plugin.ExecuteAction("AdjustmentBrushFeatherSize", null, 1)));
            Assert.Equal(new[] { (VirtualKeyCode.ArrowLeft, ModifierKey.Shift | ModifierKey.Option) }, this.Recorded(this.NativeApi.Keys, () => this.Plugin.ExecuteAction("FullScreen", null, 0)));
            Assert.Contains("Unknown virtual key code 'Page Up'", Assert.Throws<Exception>(() => this.Plugin.ExecuteAction("ToggleZoomView", null, 0)).Message);
        }

        [Fact]
        public void EditorEventsOpenTheConfigurationAndReadTheDevelopPresetsAgain()
        {
            var openings = this.NativeApi.ConfigurationWindowOpenings;
            this.Application.SendEvent("configurezalbevan");
            this.Application.SendEvent("ConfigureZalbevan");
            ControlBusCore.WaitFor(() => this.NativeApi.ConfigurationWindowOpenings == openings + 2);
            Assert.Equal(openings + 2, this.NativeApi.ConfigurationWindowOpenings);

            this.Application.AddPreset("Toning", "Noir");
            Assert.DoesNotContain(this.Plugin.ListActionParameterValues("ApplyDevelopPreset"), p => p.Value == "Toning|Noir");
            // The presets are read again in the background: the list is asked once that is done.
            Func<Int32> lastFolderQueries = () => this.Application.GetReceivedMessages().Count(m => m.EndsWith("return getDevelopPresets('It@#&!&#@s|Mine')"));
            var queries = lastFolderQueries();
            this.Application.SendEvent("cleardeveloppresets");
            ControlBusCore.WaitFor(() => lastFolderQueries() > queries);
            Thread.Sleep(100);
            Assert.Contains(this.Plugin.ListActionParameterValues("ApplyDevelopPreset"), p => p.Value == "Toning|Noir");
        }

        [Fact]
        public void ReceivedLinesAreSplitAndOnlyWellFormedOnesHandled()
        {
            var openings = this.NativeApi.ConfigurationWindowOpenings;
            var trace = LineTraceListener.TraceOf(() =>
            {
                // One write: no id, an id that is no number, an event with no name, an error reply
                // and an event.
                this.Application.SendLine("junk\nx|y\n0|noname\n-42|no such photo\n\n0|configurezalbevan|");
                ControlBusCore.WaitFor(() => this.NativeApi.ConfigurationWindowOpenings == openings + 1);
                Thread.Sleep(100);
            });

            Assert.Equal(openings + 1, this.NativeApi.ConfigurationWindowOpenings);
            Assert.Contains(trace, l => l.EndsWith("No message ID, ignoring"));
            Assert.Contains(trace, l => l.EndsWith("Event ID is not a string, ignoring"));
            Assert.Contains(trace, l => l.EndsWith("No event name, ignoring"));
            Assert.Contains(trace, l => l.EndsWith("Error occurred:\r\nno such photo"));

            // A line that comes in two writes is handled once, whole.
            var stream = (Stream)typeof(Lightroom6StandIn).GetField("_answerStream", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this.Application);
            var start = Encoding.UTF8.GetBytes("0|configurezal");
            lock (stream)
            {
                stream.Write(start, 0, start.Length);
            }
            Thread.Sleep(200);
            this.Application.SendLine("bevan|");
            ControlBusCore.WaitFor(() => this.NativeApi.ConfigurationWindowOpenings == openings + 2);
            Assert.Equal(openings + 2, this.NativeApi.ConfigurationWindowOpenings);
        }
    }

    /// <summary>
    /// CanLoad, Install and Uninstall, which need no connection.
    /// </summary>
    public class Lightroom6InstallTests
    {
        private const String ClassicKey = @"Software\Classes\AdobeLightroom7.lrcat";

        [Fact]
        public void LoadsOnlyWhereLightroom6IsInstalledAndLightroomClassicIsNot()
        {
            var plugin = Lightroom6Session.LoadPlugin(new TestNativeApi());
            var classic = Path.Combine(Path.GetTempPath(), "Adobe Lightroom Classic CC");
            var standIn = new Lightroom6StandIn(Lightroom6Session.Folder);
            try
            {
                var trace = LineTraceListener.TraceOf(() => Assert.False(plugin.CanLoad()));
                Assert.Contains(trace, l => l.EndsWith("Not loading LR6 plugin as LR6 is not installed"));

                standIn.Register();
                Assert.True(plugin.CanLoad());

                Directory.CreateDirectory(classic);
                File.WriteAllText(Path.Combine(classic, "Lightroom.exe"), "");
                using (var key = Registry.CurrentUser.CreateSubKey(ClassicKey + @"\shell\open\command"))
                {
                    key.SetValue(null, $"\"{Path.Combine(classic, "Lightroom.exe")}\" \"%1\"");
                }

                trace = LineTraceListener.TraceOf(() => Assert.False(plugin.CanLoad()));
                Assert.Contains(trace, l => l.EndsWith("Not loading LR6 plugin as LR is installed"));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(ClassicKey, false);
                Lightroom6StandIn.Unregister();
                foreach (var folder in new[] { classic, Lightroom6Session.Folder }.Where(Directory.Exists))
                {
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void InstallSkipsPresetsThatAreThereOrTurnedOffAndUninstallRemovesTheFoldersAndPortFiles()
        {
            var user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Adobe", "Lightroom");
            var presets = Path.Combine(user, "Develop Presets", "Zalbevan Color Toning Set 2017");
            var folders = new[]
            {
                Path.Combine(user, "Modules", "ralvivio.lr6.lrplugin"),
                Path.Combine(user, "Develop Presets", "Zalbevan BW Toning Set 2017"),
                presets,
                Path.Combine(user, "Develop Presets", "Zalbevan Old School Colorization 2017"),
                Path.Combine(user, "Export Presets", "Zalbevan Exports"),
            };
            var plugin = new PayloadLightroom6Plugin();

            // Without Lightroom 6 there is nothing to install into.
            Assert.True(plugin.Install());
            Assert.All(folders, folder => Assert.False(Directory.Exists(folder), folder));

            new Lightroom6StandIn(Lightroom6Session.Folder).Register();
            try
            {
                Directory.CreateDirectory(presets);
                File.WriteAllText(Path.Combine(presets, "Sepia.lrtemplate"), "mine");
                File.WriteAllText(Path.Combine(presets, "~Noir.lrtemplate"), "off");
                File.WriteAllText(Path.Combine(presets, "~~Warm.lrtemplate"), "off and exported");

                Assert.True(plugin.Install());
                Assert.All(folders, folder => Assert.True(Directory.Exists(folder), folder));
                Assert.Equal(new[] { "Cool.lrtemplate", "Sepia.lrtemplate", "~Noir.lrtemplate", "~~Warm.lrtemplate" },
                    Directory.GetFiles(presets).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                Assert.Equal("mine", File.ReadAllText(Path.Combine(presets, "Sepia.lrtemplate")));
                Assert.StartsWith("s = {", File.ReadAllText(Path.Combine(presets, "Cool.lrtemplate")));

                var oldExports = Path.Combine(user, "Export Presets", "Zalbevan");
                Directory.CreateDirectory(oldExports);
                File.WriteAllText(Lightroom6StandIn.RequestPortFile, "1");
                File.WriteAllText(Lightroom6StandIn.AnswerPortFile, "2");
                Assert.True(plugin.Uninstall());
                Assert.All(folders.Concat(new[] { oldExports }), folder => Assert.False(Directory.Exists(folder), folder));
                Assert.False(File.Exists(Lightroom6StandIn.RequestPortFile) || File.Exists(Lightroom6StandIn.AnswerPortFile));
            }
            finally
            {
                Lightroom6StandIn.Unregister();
                Directory.Delete(Lightroom6Session.Folder, true);
            }
        }

        [Fact]
        public void UnloadEndsTheWaitForTheEditor()
        {
            using (var standIn = new Lightroom6StandIn(Lightroom6Session.Folder))
            {
                standIn.Start();
                var nativeApi = new TestNativeApi();
                var plugin = Lightroom6Session.LoadPlugin(nativeApi);
                Lightroom6Session.WaitForTrace("Entering receive loop", plugin.Load);
                plugin.Unload();

                // The connect loop looks for the editor every 5 s.
                nativeApi.SetProcess("Lightroom", 1);
                Thread.Sleep(6500);
                Assert.Empty(standIn.GetReceivedMessages());
            }
        }

        /// <summary>
        /// The plug-in with a payload of develop presets (tests/Lightroom6Payload) in its assembly,
        /// which Install reads as the plug-in's own.
        /// </summary>
        private sealed class PayloadLightroom6Plugin : Lightroom6Plugin
        {
        }
    }
}
