namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// The Capture One plug-in (004), loaded as the service loads it: its commands and adjustments
    /// become keyboard shortcuts of its "Zalbevan_beta" layout, which it installs in the editor's
    /// shortcuts folder.
    /// </summary>
    public class CaptureOnePluginTests : IDisposable
    {
        private readonly TestNativeApi _nativeApi = new TestNativeApi();
        private readonly Plugin _plugin;
        private readonly String _layoutFilePath = Path.Combine(CaptureOneHelpers.GetKeyboardShortcutsDirectory(), "Zalbevan_beta.xml");

        public CaptureOnePluginTests()
        {
            this._plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), "CaptureOnePlugin.dll"), this._nativeApi);
            this._plugin.Load();
        }

        public void Dispose()
        {
            this._plugin.Unload();
            IoHelpers.DeleteDirectory(CaptureOneHelpers.GetUserDirectory());
        }

        /// <summary>
        /// Runs actions as a press (no diff) or a turn does and returns the keys they sent.
        /// </summary>
        private (VirtualKeyCode, ModifierKey)[] Run(params (String Name, Int32 Diff)[] actions)
        {
            this._nativeApi.Keys.Clear();
            foreach (var action in actions)
            {
                this._plugin.ExecuteAction(action.Name, null, action.Diff);
            }

            return this._nativeApi.Keys.ToArray();
        }

        private static (VirtualKeyCode, ModifierKey)[] Repeat(Int32 count, VirtualKeyCode key, ModifierKey modifiers)
            => Enumerable.Repeat((key, modifiers), count).ToArray();

        [Fact]
        public void LoadedPluginOffersItsActionsAndSendsTheirShortcuts()
        {
            Assert.Equal("CaptureOne", this._plugin.Name);
            Assert.Equal(78, this._plugin.Actions.Count(a => !a.Name.StartsWith("@")));
            Assert.Contains("ToggleRating5Start", this._plugin.Actions.Select(a => a.Name));
            Assert.Contains("Vibrance", this._plugin.Actions.Select(a => a.Name));

            Assert.Equal(new[] { (VirtualKeyCode.VK_Z, ModifierKey.Control) }, this.Run(("Undo", 0)));
            // Off Windows, Redo is Ctrl+Shift+Z.
            Assert.Equal(new[] { (VirtualKeyCode.VK_Z, ModifierKey.ControlShift) }, this.Run(("Redo", 0)));
            Assert.Equal(new[] { (VirtualKeyCode.VK_B, ModifierKey.Control), (VirtualKeyCode.VK_T, ModifierKey.Control) }, this.Run(("ShowHidePanels", 0)));
            Assert.Equal(new[] { (VirtualKeyCode.VK_5, ModifierKey.Control) }.Concat(Repeat(3, VirtualKeyCode.VK_ADD, ModifierKey.Alt)), this.Run(("Exposure", 3)));
            Assert.Empty(this.Run(("Bogus", 0), ("Bogus", 2), ("Vibrance", 5)));
        }

        [Fact]
        public void TabShortcutGoesOutOnOneAdjustmentInElevenForTheAdjustmentsTab()
        {
            // Temperature is on tab 4; the ten calls after it send no tab shortcut, whatever their tab.
            var keys = this.Run(("Temperature", 1), ("Sharpening", 1), ("Exposure", 1), ("Temperature", 1), ("Temperature", 1), ("Temperature", 1),
                                ("Temperature", 1), ("Temperature", 1), ("Temperature", 1), ("Temperature", 1), ("Temperature", 1));
            Assert.Equal((VirtualKeyCode.VK_4, ModifierKey.Control), keys[0]);
            Assert.Equal(12, keys.Length);
            Assert.DoesNotContain(keys.Skip(1), k => k.Item2 == ModifierKey.Control);

            // The twelfth call sends its own tab: NoiseReduction is on tab 6.
            Assert.Equal(new[] { (VirtualKeyCode.VK_6, ModifierKey.Control), (VirtualKeyCode.VK_N, ModifierKey.AltShift) }, this.Run(("NoiseReduction", 1)));
        }

        [Fact]
        public void AdjustmentsPressTheKeyOfTheirSignOncePerUnit()
        {
            // RotateFn in Pan switches no tab.
            Assert.Equal(Repeat(4, VirtualKeyCode.VK_RIGHT, ModifierKey.None), this.Run(("RotateFn", 4)));
            Assert.Equal(Repeat(2, VirtualKeyCode.VK_LEFT, ModifierKey.None), this.Run(("RotateFn", -2)));
            Assert.Empty(this.Run(("RotateFn", 0)));

            // Contrast: Ctrl+Shift+R up, Alt+Shift+R down, after the tab shortcut.
            Assert.Equal(new[] { (VirtualKeyCode.VK_5, ModifierKey.Control) }.Concat(Repeat(3, VirtualKeyCode.VK_R, ModifierKey.AltShift)), this.Run(("Contrast", -3)));
        }

        [Fact]
        public void ToolsToggleBackToPanAndRotateFollowsTheTool()
        {
            Assert.Equal(new[] { (VirtualKeyCode.VK_C, ModifierKey.None), (VirtualKeyCode.VK_H, ModifierKey.None) }, this.Run(("Crop", 0), ("Crop", 0)));

            // Back in Pan, Rotate steps through the images.
            Assert.Equal(Repeat(2, VirtualKeyCode.VK_UP, ModifierKey.None), this.Run(("Rotate", -2)));

            // Crop rotates the crop; another tool is chosen straight away, without Pan between.
            Assert.Equal(new[] { (VirtualKeyCode.VK_C, ModifierKey.None), (VirtualKeyCode.VK_P, ModifierKey.ControlShift), (VirtualKeyCode.VK_B, ModifierKey.None) },
                         this.Run(("Crop", 0), ("Rotate", 1), ("DrawMask", 0)));

            // DrawMask sizes the brush, and Vignette switches no tab; RotateFn does nothing.
            Assert.Equal(new[] { (VirtualKeyCode.VK_SUBTRACT, ModifierKey.None), (VirtualKeyCode.VK_G, ModifierKey.ControlShift) }, this.Run(("Rotate", -1), ("Vignette", 1), ("RotateFn", 1)));

            // Rotate does nothing in other tools; KeyStone selects its tab first.
            Assert.Equal(new[] { (VirtualKeyCode.VK_3, ModifierKey.Control), (VirtualKeyCode.VK_K, ModifierKey.None), (VirtualKeyCode.VK_H, ModifierKey.None) },
                         this.Run(("KeyStone", 0), ("Rotate", 3), ("KeyStone", 0)));
        }

        [Fact]
        public void FiltersFlipOnEachPress()
        {
            // The second press clears the filter; the other colour is not in it.
            Assert.Equal(new[] { (VirtualKeyCode.VK_6, ModifierKey.Shift), (VirtualKeyCode.VK_7, ModifierKey.Shift), (VirtualKeyCode.VK_0, ModifierKey.ControlShift) },
                         this.Run(("ToggleColorOrange", 0), ("ToggleColorPink", 0), ("ToggleColorOrange", 0)));

            // Out of rating mode, ToggleRating1Start is the red colour filter; in it, the one-star filter.
            Assert.Equal(new[] { (VirtualKeyCode.VK_1, ModifierKey.ControlAlt), (VirtualKeyCode.VK_1, ModifierKey.AltShift), (VirtualKeyCode.VK_0, ModifierKey.AltShift), (VirtualKeyCode.VK_0, ModifierKey.ControlAlt) },
                         this.Run(("ToggleRating1Start", 0), ("RatingMode", 0), ("ToggleRating1Start", 0), ("ToggleRating1Start", 0), ("RatingMode", 0), ("ToggleRating1Start", 0)));
        }

        [Fact]
        public void RatingModeSwitchesBetweenShiftDigitAndBareDigit()
        {
            Assert.Equal(new[] { (VirtualKeyCode.VK_3, ModifierKey.Shift), (VirtualKeyCode.VK_0, ModifierKey.Shift) }, this.Run(("Rating3", 0), ("RatingClear", 0)));
            Assert.Equal(new[] { (VirtualKeyCode.VK_3, ModifierKey.None), (VirtualKeyCode.VK_0, ModifierKey.None), (VirtualKeyCode.VK_0, ModifierKey.Shift) },
                         this.Run(("RatingMode", 0), ("Rating3", 0), ("RatingClear", 0), ("ClearColorTag", 0)));
            Assert.Equal(new[] { (VirtualKeyCode.VK_5, ModifierKey.Shift) }, this.Run(("RatingMode", 0), ("Rating5", 0)));
        }

        [Fact]
        public void InstallKeepsAnInstalledLayoutAndFailsWithoutThePayload()
        {
            // The layout file is a payload that is not here: the folder is made, the extraction fails.
            Assert.False(this._plugin.Install());
            Assert.True(Directory.Exists(CaptureOneHelpers.GetKeyboardShortcutsDirectory()));
            Assert.False(File.Exists(this._layoutFilePath));

            File.WriteAllText(this._layoutFilePath, "<layout/>");
            Assert.True(this._plugin.Install());
            Assert.Equal("<layout/>", File.ReadAllText(this._layoutFilePath));
        }

        [Fact]
        public void UninstallDeletesTheLayout()
        {
            Directory.CreateDirectory(CaptureOneHelpers.GetKeyboardShortcutsDirectory());
            File.WriteAllText(this._layoutFilePath, "<layout/>");
            Assert.True(this._plugin.Uninstall());
            Assert.False(File.Exists(this._layoutFilePath));
            Assert.True(this._plugin.Uninstall());

            File.WriteAllText(this._layoutFilePath, "<layout/>");
            Assert.True(this._plugin.UninstallAdmin());
            Assert.False(File.Exists(this._layoutFilePath));
        }

        [Fact]
        public void AppVersionIsZeroWithoutTheRegistryKey()
        {
            Assert.Equal(0, CaptureOneHelpers.GetAppVersion());
            // The layout check needs the version's program folder: without it, it ends and warns of nothing.
            Assert.Throws<ArgumentNullException>(() => CaptureOneHelpers.GetSettingsDirectory(0));
        }
    }
}
