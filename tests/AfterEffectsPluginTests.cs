namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using Xunit;
    using Zalbevan.AfterEffectsPlugin;
    using Zalbevan.Stubs;

    /// <summary>
    /// Test helper: an After Effects 2099 (version 99.0) as the plug-in finds one. This machine has no
    /// /Applications, where the plug-in looks for the application off Windows, so the folder it found is
    /// given to its lookups (AfterEffectsHelpers keeps it) and lies in a temporary folder; the user's
    /// folders are where the plug-in looks for them, in the home folder, and are removed afterwards.
    /// </summary>
    public sealed class AfterEffectsInstallation : IDisposable
    {
        public const String Year = "2099";
        public const String Version = "99.0";

        private static readonly String Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        private readonly String[] _createdTopDirectories = new[] { Path.Combine(Home, "Adobe"), Path.Combine(Home, "Library") }.Where(d => !Directory.Exists(d)).ToArray();

        public AfterEffectsInstallation()
        {
            Directory.CreateDirectory(this.ApplicationDirectory);
            SetFound(this.ApplicationDirectory, Year, Version);
        }

        /// <summary>
        /// The application's folder, with its Presets.
        /// </summary>
        public String RootDirectory { get; } = Path.Combine(Path.GetTempPath(), "aftereffects-" + Guid.NewGuid().ToString("N"), "Adobe After Effects CC " + Year);

        /// <summary>
        /// The folder of the program, with its Dictionaries.
        /// </summary>
        public String ApplicationDirectory => Path.Combine(this.RootDirectory, $"Adobe After Effects CC {Year}.app", "Contents");

        /// <summary>
        /// The user's folder, with the User Presets.
        /// </summary>
        public static String UserDirectory => Path.Combine(Home, "Adobe", "After Effects CC " + Year);

        /// <summary>
        /// The settings folder, with the preferences file and the shortcut files (aeks).
        /// </summary>
        public static String SettingsDirectory => Path.Combine(Home, "Library", "Preferences", "Adobe", "After Effects", Version);

        public static void WriteFile(String filePath, params String[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllLines(filePath, lines);
        }

        public void Dispose()
        {
            SetFound(null, null, null);
            IoHelpers.DeleteDirectory(Path.GetDirectoryName(this.RootDirectory));
            IoHelpers.DeleteDirectory(UserDirectory);
            IoHelpers.DeleteDirectory(SettingsDirectory);
            foreach (var directory in this._createdTopDirectories)
            {
                IoHelpers.DeleteDirectory(directory);
            }
        }

        private static void SetFound(String applicationDirectory, String year, String version)
        {
            void Set(String name, String value) => typeof(AfterEffectsHelpers).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
            Set("_applicationDirectory", applicationDirectory);
            Set("_applicationYear", year);
            Set("_applicationVersion", version);
        }
    }

    /// <summary>
    /// The After Effects plug-in, loaded as the service loads it while the stand-in application runs
    /// under After Effects' process name, in German, with a German dictionary and presets installed: its
    /// timer connects the link, which asks the language, reloads the lists in it and warms the presets
    /// and the effects.
    /// </summary>
    public sealed class AfterEffectsSession : IDisposable
    {
        public readonly AfterEffectsInstallation Installation = new AfterEffectsInstallation();
        public readonly AfterEffectsStandIn Application = new AfterEffectsStandIn { Language = "de-DE" };
        internal readonly TestNativeApi NativeApi = new TestNativeApi();
        public readonly Plugin Plugin;

        public AfterEffectsSession()
        {
            AfterEffectsInstallation.WriteFile(Path.Combine(this.Installation.ApplicationDirectory, "Dictionaries", "de_DE", "after_effects_de_DE.dat"),
                "\"$$$/AE/MenuID/File/Menu/Name=&Datei\"",
                "\"$$$/AE/MenuID/File/Save_3=&Speichern\"",
                "\"$$$/AE/KB/S/CSwitchboard/Undo=Rückgängig\"");
            AfterEffectsInstallation.WriteFile(Path.Combine(this.Installation.RootDirectory, "Presets", "Blurs", "Soft Blur.ffx"));
            AfterEffectsInstallation.WriteFile(Path.Combine(this.Installation.RootDirectory, "Presets", "Blurs", "Fast", "Box.ffx"));
            AfterEffectsInstallation.WriteFile(Path.Combine(this.Installation.RootDirectory, "Presets", "Loose.ffx"));
            AfterEffectsInstallation.WriteFile(Path.Combine(AfterEffectsInstallation.UserDirectory, "User Presets", "Mine", "My Preset.ffx"));

            this.Application.Start();
            this.NativeApi.SetProcess("AfterFX", 1);
            this.Plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "AfterEffectsPlugin.dll"), this.NativeApi);
            this.Plugin.Load();
            this.WaitFor(() => this.Application.GetScripts().Any(s => s.Contains("app.effects")), 300);
        }

        public void WaitFor(Func<Boolean> condition, Int32 count = 40) => ControlBusCore.WaitFor(condition, count);

        /// <summary>
        /// The scripts that the application got for the action.
        /// </summary>
        public String[] Run(String actionName, String parameter, Int32 diff)
        {
            var before = this.Application.GetScripts().Length;
            this.Plugin.ExecuteAction(actionName, parameter, diff);
            this.WaitFor(() => this.Application.GetScripts().Length > before);
            Thread.Sleep(50);
            return this.Application.GetScripts().Skip(before).ToArray();
        }

        /// <summary>
        /// The trace lines written while the action runs, and a moment after.
        /// </summary>
        public List<String> TraceOf(Action action) => LineTraceListener.TraceOf(() =>
        {
            action();
            Thread.Sleep(300);
        });

        public void Dispose()
        {
            this.Plugin.Unload();
            this.Application.Dispose();
            this.Installation.Dispose();
        }
    }

    public class AfterEffectsPluginTests : IClassFixture<AfterEffectsSession>
    {
        private readonly AfterEffectsSession _session;

        public AfterEffectsPluginTests(AfterEffectsSession session) => this._session = session;

        private AfterEffectsStandIn Application => this._session.Application;

        private Plugin Plugin => this._session.Plugin;

        /// <summary>
        /// The end of a script: the call of its function with the values filled in.
        /// </summary>
        private static String Call(String script) => script.Substring(script.LastIndexOf("})(", StringComparison.Ordinal) + 3).TrimEnd();

        [Fact]
        public void ConnectingAsksTheLanguageReloadsTheListsInItAndWarmsTheEffectsOnce()
        {
            Assert.Equal(new[] { "1|GetAfterEffectLanguage" }, this.Application.GetReceivedMessages().Take(1));

            // The application's German dictionary names the menus and shortcuts.
            var save = this.Plugin.ListActionParameterValues("Commands").Single(p => p.Value == "3");
            Assert.Equal(("Speichern", "[menu] Datei"), (save.DisplayName, save.GroupName));
            Assert.Equal("Rückgängig", this.Plugin.ListActionParameterValues("Shortcuts").Single(p => p.Value == "CSwitchboard_Undo").DisplayName);

            var effects = this.Plugin.ListActionParameterValues("AddEffect");
            Assert.Equal(
                new[] { ("ADBE Gaussian Blur 2", "Gaussian Blur", "[Add Effect] Blur & Sharpen"), ("ADBE Lumetri", "Lumetri Color", "[Add Effect] Color Correction"), ("ADBE Tint", "Tint", "[Add Effect] Color Correction"), ("ADBE Glo2", "Glow", "[Add Effect] Stylize"), ("ADBE Solid Composite", "Solid Composite", "[Add Effect] Unknown") },
                effects.Select(p => (p.Value, p.DisplayName, p.GroupName)));

            // Read from the application once, then from memory.
            Assert.Same(effects, this.Plugin.ListActionParameterValues("AddEffect"));
            Assert.Single(this.Application.GetScripts(), s => s.Contains("app.effects"));
        }

        [Fact]
        public void MenuCommandsRunInTheApplication()
        {
            this.Plugin.ExecuteAction("Commands", "3", 0);
            this._session.WaitFor(() => this.Application.GetExecutedCommands().Contains("3"));
            Assert.Contains("3", this.Application.GetExecutedCommands());
        }

        [Fact]
        public void ShortcutsSendTheirKeysAndAnUnknownNameSendsNothing()
        {
            var keys = this._session.NativeApi.Keys;
            this.Plugin.ExecuteAction("Shortcuts", "CSwitchboard_Undo", 0);
            this.Plugin.ExecuteAction("Shortcuts", "ccompcmd_selectpreviouslayer", 0);
            Assert.Equal(new[] { (VirtualKeyCode.Z, ModifierKey.Control), (VirtualKeyCode.Up, ModifierKey.Control) }, keys.Skip(keys.Count - 2));

            var count = keys.Count;
            var trace = this._session.TraceOf(() => this.Plugin.ExecuteAction("Shortcuts", "no_such", 0));
            Assert.Equal(count, keys.Count);
            Assert.Contains(trace, l => l.Contains("Keyboard key not found for 'no_such' shortcut"));
        }

        [Fact]
        public void DialsSendTheirScriptsWithTheTurnAndTheirResetsSendZero()
        {
            Assert.Equal("\"ADBE Lumetri-0011\", 1);", Call(this._session.Run("Lumetri", "ADBE Lumetri-0011", 1).Single()));
            Assert.Equal("\"ADBE Position X\", 1);", Call(this._session.Run("Transform", "1:ADBE Position X", 1).Single()));
            Assert.Equal("\"ADBE Camera Zoom\", -1);", Call(this._session.Run("Camera", "ADBE Camera Zoom", -1).Single()));
            Assert.Equal("\"ADBE Light Intensity\", 1);", Call(this._session.Run("Light", "ADBE Light Intensity", 1).Single()));

            Assert.Equal("\"ADBE Lumetri-0011\", 0);", Call(this._session.Run("ResetLumetri", "ADBE Lumetri-0011", 0).Single()));
            Assert.Equal("\"ADBE Scale\", 0);", Call(this._session.Run("ResetTransform", "1:ADBE Scale", 0).Single()));
            Assert.Equal("\"ADBE Camera Zoom\", 0);", Call(this._session.Run("ResetCamera", "ADBE Camera Zoom", 0).Single()));
            Assert.Equal("\"ADBE Light Intensity\", 0);", Call(this._session.Run("ResetLight", "ADBE Light Intensity", 0).Single()));
        }

        [Fact]
        public void TurnsPastOneStepAreTripledAndTransformMultipliesByItsFactor()
        {
            Assert.Equal("\"ADBE Lumetri-0012\", 6);", Call(this._session.Run("Lumetri", "ADBE Lumetri-0012", 2).Single()));
            Assert.Equal("\"ADBE Light Color\", -6);", Call(this._session.Run("Light", "ADBE Light Color", -2).Single()));
            Assert.Equal("\"ADBE Opacity\", -1);", Call(this._session.Run("Transform", "1:ADBE Opacity", -1).Single()));
            Assert.Equal("\"ADBE Rotate Z\", 30);", Call(this._session.Run("Transform", "2:ADBE Rotate Z", 5).Single()));
        }

        [Fact]
        public void ScriptsArriveWholeOnOneLineWithTheirValuesFilledIn()
        {
            var script = this._session.Run("SelectNextLayer", null, 0).Single();
            Assert.StartsWith("/* Selects the layer after", script);
            Assert.Contains("comp.layer(index).selected = true; })(1);", script);
            Assert.DoesNotContain("{", script.Substring(script.LastIndexOf("})(", StringComparison.Ordinal)));

            // A name inserted raw is quoted by the template.
            Assert.Equal("\"ADBE Glo2\");", Call(this._session.Run("AddEffect", "ADBE Glo2", 0).Single()));
        }

        [Fact]
        public void LayersAreSelectedAndTheirSwitchesToggled()
        {
            Assert.Equal("1);", Call(this._session.Run("SelectNextLayer", null, 0).Single()));
            Assert.Equal("-1);", Call(this._session.Run("SelectPreviousLayer", null, 0).Single()));
            Assert.Equal("\"solo\");", Call(this._session.Run("ToggleLayerSwitch", "solo", 0).Single()));
            Assert.Equal(
                new[] { "enabled", "audioEnabled", "solo", "locked", "shy", "qualityAndSampling", "effectsActive", "motionBlur", "adjustmentLayer", "threeDLayer" },
                this.Plugin.ListActionParameterValues("ToggleLayerSwitch").Select(p => p.Value));
        }

        [Fact]
        public void PresetsAreListedFromTheFoldersAndAppliedWithTheirTokensExpanded()
        {
            Assert.Equal(
                new[] { ("%Presets%/Blurs/Fast/Box.ffx", "Box", "[Presets] Blurs / Fast"), ("%Presets%/Blurs/Soft Blur.ffx", "Soft Blur", "[Presets] Blurs"), ("%UserPresets%/Mine/My Preset.ffx", "My Preset", "[User Presets] Mine") },
                this.Plugin.ListActionParameterValues("ApplyPreset").Select(p => (p.Value, p.DisplayName, p.GroupName)).OrderBy(p => p.Value, StringComparer.Ordinal));

            var userPreset = Path.Combine(AfterEffectsInstallation.UserDirectory, "User Presets", "Mine", "My Preset.ffx");
            Assert.Equal($"new File(\"{userPreset}\"));", Call(this._session.Run("ApplyPreset", "%UserPresets%/Mine/My Preset.ffx", 0).Single()));

            // A preset kept with backslashes (as on Windows and the Mac) is given with slashes here.
            var preset = Path.Combine(this._session.Installation.RootDirectory, "Presets", "Blurs", "Soft Blur.ffx");
            Assert.Equal($"new File(\"{preset}\"));", Call(this._session.Run("ApplyPreset", @"%Presets%\Blurs\Soft Blur.ffx", 0).Single()));
        }

        [Fact]
        public void TheApplicationOpensTheConfigurationWindowAndItsViewerChangesAreTraced()
        {
            var openings = this._session.NativeApi.ConfigurationWindowOpenings;
            this.Application.SendEvent("ActivateConfigUI");
            this._session.WaitFor(() => this._session.NativeApi.ConfigurationWindowOpenings > openings);
            Assert.Equal(openings + 1, this._session.NativeApi.ConfigurationWindowOpenings);

            var trace = this._session.TraceOf(() => this.Application.SendViewerEvent("ActiveViewerChanged"));
            Assert.Contains(trace, l => l.EndsWith("TRACE ActiveViewerChanged"));
        }
    }
}
