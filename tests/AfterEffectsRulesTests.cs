namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Xunit;
    using Zalbevan.AfterEffectsPlugin;
    using Zalbevan.Stubs;

    /// <summary>
    /// The rules under the After Effects plug-in's jobs: the shortcut, preferences and dictionary files
    /// it reads, its menu and effect lists, its presets without the application's folders, its event
    /// server, and its unloading.
    /// </summary>
    public class AfterEffectsRulesTests : IDisposable
    {
        private readonly String _directory = Path.Combine(Path.GetTempPath(), "aftereffects-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => IoHelpers.DeleteDirectory(this._directory);

        private static Plugin LoadPlugin(TestNativeApi nativeApi = null)
        {
            var plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(typeof(AfterEffectsRulesTests).Assembly.Location), "AfterEffectsPlugin.dll"), nativeApi ?? new TestNativeApi());
            plugin.Load();
            return plugin;
        }

        private static void WaitFor(Func<Boolean> condition, Int32 count = 40) => ControlBusCore.WaitFor(condition, count);

        private static void WriteDictionary(AfterEffectsInstallation installation, params String[] lines)
            => AfterEffectsInstallation.WriteFile(Path.Combine(installation.ApplicationDirectory, "Dictionaries", "xx_XX", "after_effects_xx_XX.dat"), lines);

        [Fact]
        public void ShortcutsComeFromTheFileThePreferencesNameElseFromTheResourceAndOnlyParsedKeysCount()
        {
            ShortcutCommandManager Load()
            {
                var manager = new ShortcutCommandManager(null);
                using (var dictionary = new DictionaryFile())
                {
                    dictionary.Load("en_US");
                    manager.Load(dictionary);
                }

                return manager;
            }

            using (new AfterEffectsInstallation())
            {
                AfterEffectsInstallation.WriteFile(Path.Combine(AfterEffectsInstallation.SettingsDirectory, "Adobe After Effects 99.0 Prefs.txt"),
                    "[\"General Section\"]",
                    "\t\"Shortcut File Location\" = \"Test Shortcuts.txt\"");
                AfterEffectsInstallation.WriteFile(Path.Combine(AfterEffectsInstallation.SettingsDirectory, "aeks", "Test Shortcuts.txt"),
                    "[\"** header **\"]",
                    "\t\"major_version\" = \"(Ctrl+Q)\"",
                    "[\"CSwitchboard\"]",
                    "\t\"A\" = \"(Ctrl+Shift+A)\"",
                    "\t\"B\" = \"(Cmd+Option+Pad5)\"",
                    "\t\"C\" = \"(Alt+F12) (B)\"",
                    "\t\"D\" = \"(Hyper+=)\"",
                    "\t\"E\" = \"()\"",
                    "\t\"F\" = \"(Ctrl+Banana)\"",
                    "\t\"G\" = \"Ctrl+G\"",
                    "[\"MacSysShortcutsStd\"]",
                    "\t\"H\" = \"(Cmd+H)\"");

                var manager = Load();
                Assert.Equal(new[] { "CSwitchboard_A", "CSwitchboard_B", "CSwitchboard_C", "CSwitchboard_D" }, manager.ShortcutCommands.Select(p => p.Value));
                Assert.Equal("[shortcuts] Application", manager.ShortcutCommands[0].GroupName);

                (VirtualKeyCode, ModifierKey)? Key(String name) => manager.GetKeyboardKey(name) is KeyboardKey key ? (key.VirtualKeyCode, key.ModifierKey) : ((VirtualKeyCode, ModifierKey)?)null;

                // Cmd is Ctrl, Option is Alt, a keypad digit the digit; only the first parentheses count;
                // an unknown modifier is left out, an unknown or missing key drops the shortcut.
                Assert.Equal((VirtualKeyCode.A, ModifierKey.Ctrl | ModifierKey.Shift), Key("cswitchboard_a"));
                Assert.Equal((VirtualKeyCode.Num5, ModifierKey.Ctrl | ModifierKey.Alt), Key("CSwitchboard_B"));
                Assert.Equal((VirtualKeyCode.F12, ModifierKey.Alt), Key("CSwitchboard_C"));
                Assert.Equal((VirtualKeyCode.Plus, ModifierKey.None), Key("CSwitchboard_D"));
                Assert.Null(Key("CSwitchboard_E"));
                Assert.Null(Key("CSwitchboard_F"));
                Assert.Null(Key("CSwitchboard_G"));
                Assert.Null(Key("MacSysShortcutsStd_H"));
                Assert.Null(Key(""));
            }

            // Without the application's settings: the plug-in's own shortcuts, with the dictionary's names.
            var undo = Load().ShortcutCommands.Single(p => p.Value == "CSwitchboard_Undo");
            Assert.Equal(("Undo", "[shortcuts] Application"), (undo.DisplayName, undo.GroupName));
        }

        [Fact]
        public void PreferencesFilesGiveGroupsAndEntriesJoinContinuedLinesAndStopWhenCancelled()
        {
            var filePath = Path.Combine(this._directory, "Prefs.txt");
            AfterEffectsInstallation.WriteFile(filePath,
                "# comment",
                "\"Before\" = \"no group yet\"",
                "[\"One\"]",
                "\t\"A\" = \"1\"",
                "[bad group]",
                "\t\"B\" = \\",
                "\t\t\"(Ctrl+\\",
                "\t\tB)\"",
                "no equals sign",
                "",
                "[\"Two\"]",
                "\t\"C\" = \"x=y\"",
                "\t\"D\" = \"4\"");

            var groups = new List<String>();
            var entries = new List<(String, String, String)>();
            var reader = new PreferencesFileReader();
            reader.NewGroup += (s, e) => groups.Add(e.GroupName);
            reader.NewEntry += (s, e) => entries.Add((e.GroupName, e.EntryName, e.EntryValue));
            Assert.True(reader.ReadFile(filePath));
            Assert.Equal(new[] { "One", "Two" }, groups);
            Assert.Equal(new[] { ("One", "A", "1"), ("One", "B", "(Ctrl+B)"), ("Two", "C", "x=y"), ("Two", "D", "4") }, entries);

            var seen = new List<String>();
            var cancelling = new PreferencesFileReader();
            cancelling.NewEntry += (s, e) =>
            {
                seen.Add(e.EntryName);
                e.Cancel = e.EntryName == "B";
            };
            Assert.False(cancelling.ReadFile(filePath));
            Assert.Equal(new[] { "A", "B" }, seen);

            Assert.Equal("4", PreferencesFileReader.GetEntryValue(filePath, "two", "d", "default"));
            Assert.Equal("default", PreferencesFileReader.GetEntryValue(filePath, "Two", "E", "default"));
            Assert.Equal("default", PreferencesFileReader.GetEntryValue(Path.Combine(this._directory, "none.txt"), "Two", "D", "default"));
        }

        [Fact]
        public void DictionaryLinesAreQuotedPairsWithoutMnemonicsAndEndingsAndOtherLanguagesFallBackToEnglish()
        {
            using (var installation = new AfterEffectsInstallation())
            using (var dictionary = new DictionaryFile())
            {
                WriteDictionary(installation,
                    "\"$$$/AE/KB/S/CEggApp/SaveAs=Save &As...\"",
                    "\"$$$/AE/KB/S/CEggApp/Sub/Options=Options:\"",
                    "unquoted=line",
                    "\"no equals sign\"",
                    "\"=empty name\"",
                    "\" key = a=b \"",
                    "\"$$$/AE/KB/S/Too/Many/Parts/Here=Ignored\"");
                dictionary.Load("xx_XX");

                var lines = new List<(String, String)>();
                dictionary.ReadLines((name, value) =>
                {
                    lines.Add((name, value));
                    return true;
                });
                Assert.Equal(new[] { ("$$$/AE/KB/S/CEggApp/SaveAs", "Save As"), ("$$$/AE/KB/S/CEggApp/Sub/Options", "Options"), ("key", "a=b"), ("$$$/AE/KB/S/Too/Many/Parts/Here", "Ignored") }, lines);

                var first = new List<String>();
                dictionary.ReadLines((name, value) =>
                {
                    first.Add(name);
                    return false;
                });
                Assert.Equal(new[] { "$$$/AE/KB/S/CEggApp/SaveAs" }, first);

                Assert.Equal("Save As", dictionary.GetDisplayName("SaveAs"));
                Assert.Equal("Options", dictionary.GetDisplayName("Options"));
                Assert.Equal("Select All Layers", dictionary.GetDisplayName("selectAllLayers"));
                Assert.Equal("Here", dictionary.GetDisplayName("Here"));

                dictionary.Load("fr_FR");
                Assert.Equal("Play/Stop Preview", dictionary.GetDisplayName("PlayStop"));
            }
        }

        [Fact]
        public void MenuCommandsAreNumberedItemsOfNamedMenusAndTheFirstOfAnIdInAMenuWins()
        {
            using (var installation = new AfterEffectsInstallation())
            using (var dictionary = new DictionaryFile())
            {
                WriteDictionary(installation,
                    "\"$$$/AE/MenuID/File/Menu/Name=&File\"",
                    "\"$$$/AE/MenuID/Edit/Menu/Name=&Edit\"",
                    "\"$$$/AE/MenuID/File/Save_3=&Save\"",
                    "\"$$$/AE/MenuID/File/SaveCopy_3=Save a &Copy\"",
                    "\"$$$/AE/MenuID/Edit/Again_3=Again\"",
                    "\"$$$/AE/MenuID/Help/About_9=About\"",
                    "\"$$$/AE/MenuID/File/Close_x=Close\"",
                    "\"$$$/AE/MenuID/File/Close=Close\"");
                dictionary.Load("xx_XX");
                var manager = new MenuCommandManager();
                manager.Load(dictionary);
                Assert.Equal(new[] { ("3", "Save", "[menu] File"), ("3", "Again", "[menu] Edit") }, manager.MenuCommands.Select(p => (p.Value, p.DisplayName, p.GroupName)));
            }

            // Without the application's dictionary: the plug-in's own.
            var plugin = LoadPlugin();
            try
            {
                var commands = plugin.ListActionParameterValues("Commands");
                Assert.Contains(commands, p => (p.Value, p.DisplayName, p.GroupName) == ("3", "Save", "[menu] File"));
                Assert.Contains(commands, p => (p.Value, p.DisplayName, p.GroupName) == ("41", "Effects and Presets", "[menu] Window"));
            }
            finally
            {
                plugin.Unload();
            }
        }

        [Fact]
        public void WithoutTheApplicationTheBundledEffectsAreListedAndAskedForAgainAndThePresetsAreThoseFound()
        {
            var plugin = LoadPlugin();
            try
            {
                var effects = plugin.ListActionParameterValues("AddEffect");
                Assert.Contains(effects, p => (p.Value, p.DisplayName, p.GroupName) == ("ADBE Slider Control", "Slider Control", "[Add Effect] Expression Controls"));
                Assert.Equal(8, effects.Length);
                Assert.NotSame(effects, plugin.ListActionParameterValues("AddEffect"));

                // No application folder is found here: no presets, and nothing thrown.
                Assert.Empty(plugin.ListActionParameterValues("ApplyPreset"));
            }
            finally
            {
                plugin.Unload();
            }

            // The application's Presets folder is missing, the user's folder is listed.
            using (new AfterEffectsInstallation())
            {
                AfterEffectsInstallation.WriteFile(Path.Combine(AfterEffectsInstallation.UserDirectory, "User Presets", "Mine", "My Preset.ffx"));
                plugin = LoadPlugin();
                try
                {
                    Assert.Equal(new[] { "%UserPresets%/Mine/My Preset.ffx" }, plugin.ListActionParameterValues("ApplyPreset").Select(p => p.Value));
                }
                finally
                {
                    plugin.Unload();
                }
            }
        }

        [Fact]
        public void TheEventServerTakesLengthPrefixedMessagesAndReopensOnANewPortWhenTheApplicationLeaves()
        {
            var configuration = new ConfigurationManager();
            configuration.Init(this._directory);
            Directory.CreateDirectory(this._directory);
            var portFilePath = Path.Combine(this._directory, "server.port");
            var listener = new Listener(configuration);
            var events = new List<String>();
            listener.EventReceived += (s, e) =>
            {
                lock (events)
                {
                    events.Add(e.Message);
                }
            };

            // 0 while the file is written again.
            Int32 ReadPort()
            {
                try
                {
                    return Int32.TryParse(File.ReadAllText(portFilePath).Trim(), out var value) ? value : 0;
                }
                catch (IOException)
                {
                    return 0;
                }
            }

            void Send(TcpClient client, String text)
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                client.GetStream().Write(bytes, 0, bytes.Length);
                Thread.Sleep(200);
            }

            listener.StartListening();
            try
            {
                var port = ReadPort();
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    Send(client, "19|ActiveViewerChanged");
                    Send(client, "ActiveViewerChanged");
                    Send(client, "x|y");
                    Send(client, "4|Next");
                    // Two messages in one write, and one message in two.
                    Send(client, "4|Next4|Next");
                    Send(client, "19|Active");
                    Send(client, "ViewerChanged");
                }

                WaitFor(() => ReadPort() > 0 && ReadPort() != port, 100);
                Assert.NotEqual(port, ReadPort());
                port = ReadPort();
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    Send(client, "4|Next");
                }

                WaitFor(() => ReadPort() > 0 && ReadPort() != port, 100);

                lock (events)
                {
                    Assert.Equal(new[] { "ActiveViewerChanged", "Next", "Next", "Next", "ActiveViewerChanged", "Next" }, events);
                }

                // Stopped, it stays stopped when the application leaves afterwards.
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ReadPort());
                    Thread.Sleep(200);
                    listener.StopListening();
                    configuration.DeleteServerPortFile();
                }

                Thread.Sleep(300);
                Assert.False(File.Exists(portFilePath));
            }
            finally
            {
                listener.StopListening();
            }
        }

        [Fact]
        public void UnloadingDisconnectsAndLeavesTheConnectionTimerStopped()
        {
            using (var application = new AfterEffectsStandIn())
            {
                application.Start();
                var nativeApi = new TestNativeApi();
                nativeApi.SetProcess("AfterFX", 1);
                var plugin = LoadPlugin(nativeApi);
                var timer = (System.Timers.Timer)plugin.GetType().GetField("_connectionTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(plugin);
                WaitFor(() => application.GetScripts().Any(s => s.Contains("app.effects")), 200);

                // Once the effects are read, the warm-up is over.
                Assert.NotEmpty(plugin.ListActionParameterValues("AddEffect"));
                Assert.False(timer.Enabled);

                plugin.Unload();
                Assert.False(timer.Enabled);
            }
        }
    }
}
