namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using Xunit;
    using Zalbevan.PremiereProHelpers;

    /// <summary>
    /// The rules under the Premiere Pro plug-in's jobs, with the editor not running: the command and
    /// Lumetri lines it parses, where its lists and shortcuts come from, the port file of its link and
    /// the editor's control-surface settings file.
    /// </summary>
    public class PremiereProRulesTests : IDisposable
    {
        private readonly String _directory = Path.Combine(Path.GetTempPath(), "premierepro-" + Guid.NewGuid().ToString("N"));

        private static String CacheDirectory => Path.Combine(Helpers.GetZalbevanDataDirectory(), "PluginData", "PremierePro", "Cache");

        /// <summary>
        /// Each test starts without the cache files that a connected plug-in leaves.
        /// </summary>
        public PremiereProRulesTests() => IoHelpers.DeleteDirectory(CacheDirectory);

        public void Dispose()
        {
            IoHelpers.DeleteDirectory(this._directory);
            IoHelpers.DeleteDirectory(CacheDirectory);
        }

        private static Plugin LoadPlugin()
        {
            var plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(typeof(PremiereProRulesTests).Assembly.Location), "PremiereProPlugin.dll"), new TestNativeApi());
            plugin.Load();
            return plugin;
        }

        [Fact]
        public void CommandLinesGiveContextAndIdGroupedByTheIdWithTheirMenuNames()
        {
            IoHelpers.WriteTextFile(Path.Combine(CacheDirectory, "Commands.txt"), String.Join("\n",
                "global|Any|cmd.clip.multicam.enable|Enable Multi-Camera",
                "global|Any|cmd.clip.speed|Speed...",
                "global|Any|app.quit|&Quit",
                " panel|My Group|uif.window.Color|Color\r",
                "bad|line",
                "a|b|c|d|e"));
            var plugin = LoadPlugin();
            try
            {
                // Global commands are grouped by their id, others by their group; a window id is named from the menus.
                Assert.Equal(
                    new[]
                    {
                        ("global_cmd.clip.multicam.enable", "Enable Multi-Camera", "Clip / Multi-Camera"),
                        ("global_cmd.clip.speed", "Speed", "Clip"),
                        ("global_app.quit", "Quit", "Application"),
                        ("panel_uif.window.Color", "Lumetri Color", "My Group"),
                    },
                    plugin.ListActionParameterValues("Commands").Select(p => (p.Value, p.DisplayName, p.GroupName)));
            }
            finally
            {
                plugin.Unload();
            }
        }

        [Fact]
        public void LumetriLinesGiveTheNameAfterTheLastEqualsGroupedByTheFirstTwoNamesWithTheirAxis()
        {
            IoHelpers.WriteTextFile(Path.Combine(CacheDirectory, "LumetriParameters.txt"), String.Join("\n",
                "Lumetri.Wheels.Shadows.X|$$$/a=b=Shadows|0",
                "Lumetri.Wheels.Shadows.z|$$$/a=Shadows|0",
                "Lumetri.Basic.Exposure|Exposure|0",
                "Vignette.Amount|$$$/v=Amount|0",
                "Lumetri.Basic.Tint|Tint"));
            var plugin = LoadPlugin();
            try
            {
                Assert.Equal(
                    new[]
                    {
                        ("Lumetri.Wheels.Shadows.X", "Shadows X", "Lumetri Wheels"),
                        ("Lumetri.Wheels.Shadows.z", "Shadows Z", "Lumetri Wheels"),
                        ("Lumetri.Basic.Exposure", "Exposure", "Lumetri Basic"),
                        ("Vignette.Amount", "Amount", "Vignette"),
                    },
                    plugin.ListActionParameterValues("ChangeLumetri").Select(p => (p.Value, p.DisplayName, p.GroupName)));
            }
            finally
            {
                plugin.Unload();
            }
        }

        [Fact]
        public void WithoutTheEditorTheListsComeFromTheCacheFileElseFromTheResources()
        {
            var plugin = LoadPlugin();
            try
            {
                // No cache file: the resources, with the menu names of the resources.
                var commands = plugin.ListActionParameterValues("Commands");
                Assert.Contains(commands, p => p.Value == "global_uif.window.Timelines" && p.DisplayName == "Timelines" && p.GroupName == "View");
                Assert.Contains(plugin.ListActionParameterValues("ChangeLumetriMenuValue"), p => p.Value == "Lumetri.Creative.Look.None");

                // A cache file, once there, is read at the next ask; nothing is written to it.
                IoHelpers.WriteTextFile(Path.Combine(CacheDirectory, "LumetriMenu.txt"), "Lumetri.Look.Mine|$$$/l=Look: Mine|1");
                Assert.Equal(new[] { ("Lumetri.Look.Mine", "Look: Mine") }, plugin.ListActionParameterValues("ChangeLumetriMenuValue").Select(p => (p.Value, p.DisplayName)));
                Assert.False(File.Exists(Path.Combine(CacheDirectory, "Commands.txt")));
            }
            finally
            {
                plugin.Unload();
            }
        }

        [Fact]
        public void TheShortcutFileNamedInTheProfilesPreferencesWinsOverTheResource()
        {
            var profileDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Adobe", "Premiere Pro", "99.0", "Profile-test");
            var prefsFile = Path.Combine(profileDirectory, "Adobe Premiere Pro Prefs");
            IoHelpers.WriteTextFile(prefsFile, "<PremiereData><Preferences><Properties><FE.Prefs.Shortcuts.Filename>Mine.kys</FE.Prefs.Shortcuts.Filename></Properties></Preferences></PremiereData>");
            IoHelpers.WriteTextFile(Path.Combine(profileDirectory, "Win", "Mine.kys"), @"<PremiereData><shortcuts>
  <platform>Win</platform>
  <panels><itemcount>1</itemcount></panels>
  <context.text><itemcount>x</itemcount></context.text>
  <context.timeline_panel>
    <itemcount>3</itemcount>
    <item.0><commandname>cmd.clip.SetInToOut</commandname><virtualkey>42</virtualkey><modifier.ctrl>true</modifier.ctrl><modifier.shift>TRUE</modifier.shift></item.0>
    <item.1><commandname>MyCommand</commandname><virtualkey>4185</virtualkey></item.1>
  </context.timeline_panel>
</shortcuts></PremiereData>");
            try
            {
                var nativeApi = new TestNativeApi();
                var plugin = PluginLoader.Load(Path.Combine(Path.GetDirectoryName(typeof(PremiereProRulesTests).Assembly.Location), "PremiereProPlugin.dll"), nativeApi);
                plugin.Load();

                // A context group gives its name; other groups, and a group without a number of
                // items, are left out; a missing item ends the read with the items before it.
                Assert.Equal(
                    new[] { ("cmd.clip.SetInToOut", "Set In To Out", "[Shortcuts] Timeline panel"), ("MyCommand", "My Command", "[Shortcuts] Timeline panel") },
                    plugin.ListActionParameterValues("Shortcuts").Select(p => (p.Value, p.DisplayName, p.GroupName)));

                // The low byte of the key: character codes of the table, else the key code itself.
                plugin.ExecuteAction("Shortcuts", "cmd.clip.SetInToOut", 0);
                plugin.ExecuteAction("Shortcuts", "MyCommand", 0);
                Assert.Equal(new[] { (VirtualKeyCode.ArrowLeft, ModifierKey.Control | ModifierKey.Shift), (VirtualKeyCode.VK_Y, ModifierKey.None) }, nativeApi.Keys);
                plugin.Unload();
            }
            finally
            {
                IoHelpers.DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Adobe"));
            }
        }

        [Fact]
        public void TheLinkDoesNotConnectWithoutAValidPortFile()
        {
            var portFile = Path.Combine(this._directory, "socket.port");
            foreach (var content in new[] { null, "port", "0", "1" })
            {
                if (content != null)
                {
                    IoHelpers.WriteTextFile(portFile, content);
                }

                using (var connection = new PluginCommunication())
                {
                    var connected = 0;
                    connection.Connected += (s, e) => connected++;
                    connection.Init(portFile);

                    // Sending connects first; without a link nothing is sent and nothing comes back.
                    connection.Send("ExecuteCommand|global|cmd.edit.undo");
                    Assert.Equal("", connection.SendAndReceive("GetParameters|Commands", 200));
                    Assert.False(connection.IsConnected);
                    Assert.Equal(0, connected);
                }
            }
        }

        [Fact]
        public void TheSettingsFileGetsTheControlSurfaceOnInstallAndLosesAllOfItOnUninstall()
        {
            // The editor is not installed here: the admin install finds no folder and succeeds.
            var plugin = LoadPlugin();
            Assert.True(plugin.InstallAdmin());
            Assert.True(plugin.UninstallAdmin());
            plugin.Unload();

            var settingsFile = Path.Combine(this._directory, "ControlSurfaceSettings.xml");
            IoHelpers.WriteTextFile(settingsFile, @"<?xml version=""1.0"" encoding=""utf-8""?>
<prop.map version=""4"">
  <prop.list>
    <prop.pair><key>ActivePluginIDs</key><prop.list>
      <prop.pair><key>PluginID0</key><ustring>com.other.Surface</ustring></prop.pair>
    </prop.list></prop.pair>
    <prop.pair><key>PluginList</key><prop.list>
      <prop.pair><key>Other.acsrf</key><prop.list><prop.pair><key>ID</key><ustring>com.other.Surface</ustring></prop.pair></prop.list></prop.pair>
    </prop.list></prop.pair>
    <prop.pair><key>PluginSettingsList</key><prop.list>
      <prop.pair><key>com.other.Surface</key><prop.list /></prop.pair>
    </prop.list></prop.pair>
  </prop.list>
</prop.map>");
            String[] Keys(String listKey) => XDocument.Load(settingsFile).Root.Element("prop.list").Elements("prop.pair")
                .Single(p => (String)p.Element("key") == listKey).Element("prop.list").Elements("prop.pair").Select(p => (String)p.Element("key") + "=" + (String)p.Element("ustring")).ToArray();

            PremiereProHelper.ChangeControlSurfaceSettingsFile(true, settingsFile);
            Assert.Equal(new[] { "PluginID0=com.other.Surface", "PluginID1=Zalbevan.Ralvivio.ControlSurfacePlugIn" }, Keys("ActivePluginIDs"));
            Assert.Equal(2, Keys("PluginList").Length);
            Assert.EndsWith("Ralvivio.acsrf=", Keys("PluginList")[1]);
            Assert.Equal(new[] { "com.other.Surface=", "Zalbevan.Ralvivio.ControlSurfacePlugIn=" }, Keys("PluginSettingsList"));

            PremiereProHelper.ChangeControlSurfaceSettingsFile(false, settingsFile);
            Assert.Equal(new[] { "PluginID0=com.other.Surface" }, Keys("ActivePluginIDs"));
            Assert.Equal(new[] { "Other.acsrf=" }, Keys("PluginList"));
            Assert.Equal(new[] { "com.other.Surface=" }, Keys("PluginSettingsList"));
        }
    }
}
