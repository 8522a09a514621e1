/*
 * Connects a host that calls the Plugin overrides to Premiere Pro. It installs or removes a
 * control-surface plugin, keeps a connection through IPluginCommunication, and turns host commands
 * and dial adjustments into pipe-separated text messages such as ExecuteCommand|context|id. Load
 * wires the IoC container, the communication object and a 5-second reconnect timer, and each
 * successful connection re-reads the three parameter lists. Those lists come from the application,
 * then a cache file, then embedded resources, and are held in fields that GetActionParameterValues
 * hands back to the host. Several toggle fields keep state between calls, so repeated presses of
 * the same command send alternating commands.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;

    using DryIoc;

    using Zalbevan.Implementations;
    using Zalbevan.Interfaces;
    using Zalbevan.PremiereProHelpers;

    /// <summary>
    /// Its cached lists and toggle flags persist from one host call to the next. Only _isInstall is
    /// static; it carries the current operation into the Windows install and uninstall callbacks.
    /// </summary>
    public class PremiereProPlugin : Plugin
    {
        #region Private members

        /// <summary>
        /// Holds the Commands list from the last GetParameters call. It is null before the first
        /// call, and null again after a parse of empty text.
        /// </summary>
        private PluginActionParameter[] _commandsParameters = null;
		/// <summary>
		/// Becomes true only once the application itself has returned non-empty text. While it is
		/// false, every Commands load asks the application again when connected, even if a list
		/// from the cache or resources is already held.
		/// </summary>
		private bool _commandsParametersRead = false;

        /// <summary>
        /// Same pairing as the Commands fields, for the Lumetri parameter list.
        /// </summary>
        private PluginActionParameter[] _lumetriParameters = null;
		private bool _lumetriParametersRead = false;

        /// <summary>
        /// Same pairing as the Commands fields, for the Lumetri menu list.
        /// </summary>
        private PluginActionParameter[] _lumetriMenuParameters = null;
		private bool _lumetriMenuParametersRead = false;

        /// <summary>
        /// Built lazily by GetLumetriModeParameters and never read from the application.
        /// </summary>
        private PluginActionParameter[] _lumetriModeParameters = null;

        /// <summary>
        /// InstallOrUninstall sets this before handling any path. The Windows callbacks pass it to
        /// ChangeControlSurfaceSettingsFile, so one settings-file call serves both directions.
        /// </summary>
        private static bool _isInstall;

        /// <summary>
        /// This is the host's ClientApplication cast in Load. It is registered in the container,
        /// and ParseEveFiles reads its ApplicationDirectory.
        /// </summary>
        private PremiereProApplication _clientApplication = null;

        private Container _container = null;

        private IPluginCommunication _pluginCommunication = null;

        private IPremiereProShortcutsManager _premiereProShortcutsManager = null;

        /// <summary>
        /// Calls Connect on every 5-second tick while it runs. It is started by application start,
        /// a disconnect or Load, and stopped on connect or application stop.
        /// </summary>
        private System.Timers.Timer _connectionTimer = null;
        
        /// <summary>
        /// A negative diff trims backward; zero or a positive diff trims forward. The size of diff
        /// is ignored, so each adjustment event sends exactly one command. Resetting
        /// _trimFirstClick makes the next TrimClick select twice.
        /// </summary>
        private void TrimRotate(int diff)
        {
            this.ExecuteCommand("global", diff < 0 ? "cmd.sequence.trimbackward" : "cmd.sequence.trimforward");
            _trimFirstClick = true;
        }

        /// <summary>
        /// True at start and after every rotate. It tells TrimClick to send the edit selection
        /// twice.
        /// </summary>
        private bool _trimFirstClick = true;

        /// <summary>
        /// Each selection alternates between the in and out side through _trimIn. On the first
        /// click after a rotate, with _trimIn true, it sends the trim.in selection, waits 100 ms,
        /// sends trim.out, and leaves _trimIn true again. Later clicks send one selection each and
        /// flip the side every time.
        /// </summary>
        private void TrimClick()
        {
            void selectNearest()
            {
                this.ExecuteCommand("global", "cmd.tlnav.select.nearest.edit.as.trim." + (_trimIn ? "in" : "out"));
                _trimIn = !_trimIn;
            }
            selectNearest();
            if (_trimFirstClick)
            {
                // The pause spaces the two selection messages and blocks the calling thread for
                // 100 ms.
                System.Threading.Thread.Sleep(100);
                selectNearest();
                _trimFirstClick = false;
            }
        }

        /// <summary>
        /// Side used by the next nearest-edit selection; flipped after every selection.
        /// </summary>
        private bool _trimIn = true;

        private bool _gotoEnd = true;

        /// <summary>
        /// Alternates on each call: the first call goes to the sequence end, the next to the start,
        /// and so on.
        /// </summary>
        private void GoToSequenceStartEnd()
        {
            this.ExecuteCommand("global", _gotoEnd ? "cmd.transport.sequence.end" : "cmd.transport.sequence.start");
            _gotoEnd = !_gotoEnd;
        }

        private bool _trackSelectForwardTool = true;

        /// <summary>
        /// Alternates like GoToSequenceStartEnd: the first call selects the forward track select
        /// tool, the next the backward one.
        /// </summary>
        private void ToggleTrackSelectTool()
        {
            this.ExecuteCommand("global", _trackSelectForwardTool ? "cmd.tools.02trackselectforward" : "cmd.tools.02_5trackselectbackward");
            _trackSelectForwardTool = !_trackSelectForwardTool;
        }

        private string GetCacheFilePath(String fileName)
        {
            return Path.Combine(this.GetPluginDataDirectory(), "Cache", fileName);
        }

        private readonly Object _parametersLocker = new Object();

        /// <summary>
        /// Guards all three list caches, their Read flags and the cache files while GetParameters
        /// runs, for every caller.
        /// </summary>
        private readonly Object _locker = new Object();

        /// <summary>
        /// Shared loader for the three lists; the ref arguments let one method update whichever
        /// field pair the caller passes. It returns the held list if that list came from the
        /// application and is non-empty. Otherwise it asks the application when connected (5000 ms
        /// timeout) and mirrors a non-empty answer to Cache/&lt;name&gt;.txt, or else reads that
        /// file. Failing both, it reads the Zalbevan.Cache.&lt;name&gt;.txt resource. The parsed
        /// result replaces the field even when it is null.
        /// </summary>
        private PluginActionParameter[] GetParameters(
            String parametersName,
            ref Boolean parametersRead,
            ref PluginActionParameter[] parameters,
            Func<String, PluginActionParameter[]> parseAction)
        {
            lock (_locker)
            {
                // A list that came from the cache file or resources does not return here, because
                // parametersRead stays false. A later call after connecting can therefore replace
                // it with the application's list.
                if (parametersRead && parameters != null && parameters.Length > 0)
                {
                    Tracer.Trace($"Returning '{parametersName}' parameters");
                    return parameters;
                }

                Tracer.Trace($"Reading '{parametersName}' parameters");

                var parametersString = "";

                // Read from Premiere Pro
                if (String.IsNullOrEmpty(parametersString) && !parametersRead && _pluginCommunication.IsConnected)
                {
                    // A failed or empty reply leaves parametersRead false, so the next call asks
                    // again.
                    parametersString = _pluginCommunication.SendAndReceive("GetParameters|" + parametersName, 5000);
                    parametersRead = !String.IsNullOrEmpty(parametersString);
                }

                // Save read file to the cache file
                var cacheDirectoryPath = Path.Combine(this.GetPluginDataDirectory(), "Cache");
                // A failure to create the directory is only logged. The read or write that follows
                // then fails and is logged too, and the resource fallback still runs.
                if (!Directory.Exists(cacheDirectoryPath))
                {
                    try
                    {
                        Directory.CreateDirectory(cacheDirectoryPath);
                    }
                    catch (Exception e)
                    {
                        Tracer.Warning($"Cannot create cache directory '{cacheDirectoryPath}'", e);
                    }
                }

                // For Commands this is Cache/Commands.txt under the plugin data directory. The
                // same name with the Zalbevan.Cache. prefix selects the embedded resource below.
                var cacheFilePath = Path.Combine(cacheDirectoryPath, parametersName) + ".txt";
                if (String.IsNullOrEmpty(parametersString))
                {
                    try
                    {
                        // Reached when the application was not asked or returned nothing. A
                        // missing or unreadable file is logged and leaves the string empty for the
                        // resource fallback.
                        parametersString = File.ReadAllText(cacheFilePath);
                        Tracer.Trace($"Parameters read from cache");
                    }
                    catch (Exception e)
                    {
                        Tracer.Warning($"Cannot read parameters from cache file '{cacheFilePath}': {e.Message}");
                    }
                }
                else
                {
                    Tracer.Trace($"Parameters read from application");

                    try
                    {
                        // Overwrites the previous copy, so a later start without a connection uses
                        // the latest list the application gave.
                        File.WriteAllText(cacheFilePath, parametersString);
                    }
                    catch (Exception e)
                    {
                        Tracer.Warning($"Cannot write parameters to cache file '{cacheFilePath}': {e.Message}");
                    }
                }

                // Read from resource file
                if (String.IsNullOrEmpty(parametersString))
                {
                    parametersString = this.Assembly.ReadTextFile("Zalbevan.Cache." + parametersName +  ".txt");
                    Tracer.Trace($"Parameters read from resources");
                }

                // Parse parameters
                parameters = parseAction(parametersString);

                return parameters;
            }
        }

        private PluginActionParameter[] GetCommandsParameters()
        {
            return GetParameters(
                "Commands",
                ref _commandsParametersRead,
                ref _commandsParameters,
                ParseCommands);
        }

        /// <summary>
        /// Expects lines of four |-separated fields: context, group, command id and display text.
        /// For example, global|x|cmd.sequence.trimforward|Trim Forward... becomes the name
        /// global_cmd.sequence.trimforward, the display text Trim Forward and the group Sequence.
        /// The display text comes from the EVE dictionary instead when that id has an entry there.
        /// </summary>
        private PluginActionParameter[] ParseCommands(String commandsString)
        {
            // Returning null makes GetParameters store null, so the next call loads again.
            // GetActionParameterValues turns the null into an empty array.
            if (String.IsNullOrEmpty(commandsString))
            {
                Tracer.Error("No commands to parse");
                return null;
            }

            // Built afresh from the installed EVE menu files, or from the resource copy, on every
            // parse; it is not kept between parses.
            var nameDictionary = this.GetEveDictionary();

            var lines = commandsString.SplitCsv('\n');

            var parameters = new List<PluginActionParameter>();

            foreach (var line in lines)
            {
                var words = line.Trim().SplitCsv('|');

                // Lines with any other field count are logged and skipped, so one bad line does
                // not stop the parse.
                if (words.Length != 4)
                {
                    Tracer.Warning($"Invalid command line '{line}'");
                    continue;
                }

                // The name joins context and id with '_'. ExecuteCommand(String) later splits it
                // again at the first '_'.
                var name = words[0] + "_" + words[2];

                var displayName = words[3];
                if (nameDictionary.ContainsKey(words[2]))
                {
                    displayName = nameDictionary[words[2]];
                }

                // Only global commands get a group derived from the id prefix; all others keep the
                // group field from the line.
                var groupName = words[0].EqualsNoCase("global")
                    ? GetCommandGroupName(words[2])
                    : words[1];

                parameters.Add(new PluginActionParameter(name, displayName.TrimEnd('.').Replace("&", ""), groupName));
            }

            Tracer.Trace($"{parameters.Count} commands parsed");

            return parameters.ToArray();
        }

        /// <summary>
        /// Maps command ids to menu display names read as id|name lines. The first entry for an id
        /// wins, and later duplicates are skipped.
        /// </summary>
        private Dictionary<String, String> GetEveDictionary()
        {
            // Parse Eve files in installation directory
            var data = this.ParseEveFiles();

            // Read data from resource file
            if (String.IsNullOrEmpty(data))
            {
                data = this.Assembly.ReadTextFile("Zalbevan.Cache.EveNames.txt");
                Tracer.Trace($"EVE string read from resources");
            }
            else
            {
                Tracer.Trace($"EVE string read from files");
            }

            var dictionary = new Dictionary<String, String>();

            using (var reader = new StringReader(data))
            {
                var line = "";
                while ((line = reader.ReadLine()) != null)
                {
                    // Splits only at the first '|', so a display name that contains '|' stays
                    // whole.
                    var words = line.SplitByFirst('|');

                    if (words.Length != 2)
                    {
                        Tracer.Warning($"Invalid eve line '{line}'");
                        continue;
                    }

                    if (dictionary.ContainsKey(words[0]))
                    {
                        continue;
                    }

                    dictionary[words[0]] = words[1];
                }
            }

            Tracer.Trace($"{dictionary.Count} names added");

            return dictionary;
        }

        /// <summary>
        /// Scans every *.eve file under Settings/EveScripts/Menus in the application directory and
        /// emits one id|name line for each matching line. With the sample format below, group 1 is
        /// &amp;Color and group 2 is uif.window.Color, which gives the line uif.window.Color|Color.
        /// Any exception, even in a single file, discards everything read so far and returns an
        /// empty string, which sends GetEveDictionary to the resource copy.
        /// </summary>
        private String ParseEveFiles()
        {
            try
            {
                var eveDirectory = Path.Combine(_clientApplication.ApplicationDirectory, "Settings", "EveScripts", "Menus");
                Tracer.Trace($"EVE directory '{eveDirectory}'");

                if (!Directory.Exists(eveDirectory))
                {
                    Tracer.Warning($"EVE directory not found");
                    return "";
                }

                var sb = "";
                var count = 0;

                foreach (var file in new DirectoryInfo(eveDirectory).GetFiles("*.eve"))
                {
                    using (var reader = new StreamReader(file.FullName, Encoding.UTF8, false, 4096))
                    {
                        var line = ""; 
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Expected format: text: '$$$/ApplicationMenu/Window/Color=&Color',	idName:	'uif.window.Color'
                            var match = Regex.Match(line, @"text\s*:\s*'\$\$\$.+?=(.+?)',\s*idName\s*:\s*'(.+?)'");
                            // Lines without the text and idName pair are skipped.
                            if (!match.Success || match.Groups.Count != 3)
                            {
                                continue;
                            }

                            var displayName = match.Groups[1].Value.Replace("&", "");
                            var id = match.Groups[2].Value;

                            sb+=$"{id}|{displayName}\n";
                            count++;
                        }
                    }
                }

                Tracer.Trace ($"{count} names read");

                return sb;
            }
            catch (Exception e)
            {
                Tracer.Error($"Error reading EVE files", e);
                return "";
            }
        }

        /// <summary>
        /// Checks prefixes in order and returns at the first match, so each specific prefix must
        /// stay above its general one. For example, cmd.clip.keyframe.add gives Clip / Keyframe,
        /// while cmd.clip.split gives Clip. Nested groups use the form Parent / Child, and an id
        /// that matches nothing gets Application.
        /// </summary>
        private String GetCommandGroupName(String commandId)
        {
            String getGroupName(String prefix1, String prefix2) => $"{prefix1} / {prefix2}";

            if (commandId.StartsWith("clip.replaceclip."))
            {
                return getGroupName("Clip", "Replace With Clip");
            }
            if (commandId.StartsWith("cmd.caption."))
            {
                return "Caption";
            }
            if (commandId.StartsWith("cmd.clear."))
            {
                return "Markers";
            }
            if (commandId.StartsWith("cmd.clip.audiooptions."))
            {
                return getGroupName("Clip", "Audio Options");
            }
            if (commandId.StartsWith("cmd.clip.keyframe."))
            {
                return getGroupName("Clip", "Keyframe");
            }
            if (commandId.StartsWith("cmd.clip.multicam."))
            {
                return getGroupName("Clip", "Multi-Camera");
            }
            if (commandId.StartsWith("cmd.clip.videooptions."))
            {
                return getGroupName("Clip", "Video Options");
            }
            if (commandId.StartsWith("cmd.clip."))
            {
                return "Clip";
            }
            if (commandId.StartsWith("cmd.common."))
            {
                return "Markers";
            }
            if (commandId.StartsWith("cmd.edit.label."))
            {
                return getGroupName("Edit", "Label");
            }
            if (commandId.StartsWith("cmd.edit.preferences."))
            {
                return getGroupName("Edit", "Preferences");
            }
            if (commandId.StartsWith("cmd.edit."))
            {
                return "Edit";
            }
            // Team Project commands carry the cmd.file. prefix but are grouped under Edit, so this
            // check must come before the plain cmd.file. check.
            if (commandId.StartsWith("cmd.file.ea."))
            {
                return getGroupName("Edit", "Team Project");
            }
            if (commandId.StartsWith("cmd.file.export."))
            {
                return getGroupName("File", "Export");
            }
            if (commandId.StartsWith("cmd.file.new."))
            {
                return getGroupName("File", "New");
            }
            if (commandId.StartsWith("cmd.file.profile."))
            {
                return getGroupName("File", "Sync Settings");
            }
            if (commandId.StartsWith("cmd.file.properties."))
            {
                return getGroupName("File", "Get Properties");
            }
            if (commandId.StartsWith("cmd.file."))
            {
                return "File";
            }
            if (commandId.StartsWith("cmd.goto."))
            {
                return "Markers";
            }
            if (commandId.StartsWith("cmd.graphics.add."))
            {
                return getGroupName("Graphics", "New Layer");
            }
            if (commandId.StartsWith("cmd.graphics.alignment."))
            {
                return getGroupName("Graphics", "Align");
            }
            if (commandId.StartsWith("cmd.graphics."))
            {
                return "Graphics";
            }
            // cmd.graphicsinspector. does not start with cmd.graphics., because the character
            // after graphics differs. Its position relative to that check therefore does not
            // change the result.
            if (commandId.StartsWith("cmd.graphicsinspector."))
            {
                return "Graphics Inspector";
            }
            if (commandId.StartsWith("cmd.help."))
            {
                return "Help";
            }
            if (commandId.StartsWith("cmd.marker.gotoclipmarker."))
            {
                return getGroupName("Markers", "Go To Clip Marker");
            }
            if (commandId.StartsWith("cmd.marker.setclipmarker."))
            {
                return getGroupName("Markers", "Set Clip Marker");
            }
            if (commandId.StartsWith("cmd.marker."))
            {
                return "Markers";
            }
            if (commandId.StartsWith("cmd.multicam."))
            {
                return "Multi-Camera";
            }
            if (commandId.StartsWith("cmd.project."))
            {
                return "Project";
            }
            if (commandId.StartsWith("cmd.sequence."))
            {
                return "Sequence";
            }
            if (commandId.StartsWith("cmd.set.marker."))
            {
                return "Markers";
            }
            if (commandId.StartsWith("cmd.timecode.setdisplayformat."))
            {
                return getGroupName("Timecode", "Set Display Format");
            }
            if (commandId.StartsWith("cmd.timecode.settype."))
            {
                return getGroupName("Timecode", "Set Type");
            }
            if (commandId.StartsWith("cmd.timecode."))
            {
                return "Timecode";
            }
            if (commandId.StartsWith("cmd.timeline."))
            {
                return "Timeline";
            }
            if (commandId.StartsWith("cmd.titler."))
            {
                return "Titler";
            }
            if (commandId.StartsWith("cmd.tlnav."))
            {
                return "Timeline Navigation";
            }
            if (commandId.StartsWith("cmd.tools."))
            {
                return "Tools";
            }
            if (commandId.StartsWith("cmd.transport."))
            {
                return "Transport";
            }
            if (commandId.StartsWith("cmd.window."))
            {
                return "Window";
            }
            // Ids with the uif. prefix come from EVE menus: exports join the same File / Export
            // group as the cmd ids, and window entries go to View.
            if (commandId.StartsWith("uif.export."))
            {
                return getGroupName("File", "Export");
            }
            if (commandId.StartsWith("uif.window."))
            {
                return "View";
            }
            return "Application";
        }

        private PluginActionParameter[] GetLumetriParameters()
        {
            return GetParameters(
                "LumetriParameters",
                ref _lumetriParametersRead,
                ref _lumetriParameters,
                ParseLumetriParameters);
        }

        /// <summary>
        /// Expects three |-separated fields per line. The first field is the parameter id, the
        /// second is a text whose part after the last '=' becomes the display name, and the third
        /// is not used. A text without '=' is used whole, since LastIndexOf gives -1 and the
        /// substring starts at 0.
        /// </summary>
        private PluginActionParameter[] ParseLumetriParameters(String lumetriString)
        {
            // Keeps the id up to its second dot and turns dots into spaces, so
            // Lumetri.Basic.Exposure gives Lumetri Basic. An id with only one dot, such as
            // Lumetri.Basic, gives the part before that dot, Lumetri.
            String GetGroupName(String commandId)
            {
                var dotIndex = commandId.IndexOf('.');
                var dotIndex2 = commandId.IndexOf('.', dotIndex+1);

                if(dotIndex2 >= 0)
                {
                    return commandId.Substring(0, dotIndex2).Replace('.', ' ');
                }

                return commandId.Substring(0, dotIndex);
            }

            // Appends the axis letter when the parameter value ends in .X, .Y or .Z, in any case.
            // Only the first matching axis is applied, and the caller ignores the returned flag.
            Boolean FixAxes(PluginActionParameter parameter)
            {
                Boolean FixAxis(String axis)
                {
                    if (parameter.Value.EndsWithNoCase($".{axis}"))
                    {
                        parameter.DisplayName += $" {axis}";
                        return true;
                    }
                    return false;
                }
                return FixAxis("X") || FixAxis("Y") || FixAxis("Z");
            }

            var parameters = new List<PluginActionParameter>();

            using (var reader = new StringReader(lumetriString))
            {
                var line = "";

                while ((line = reader.ReadLine()) != null)
                {
                    var words = line.SplitCsv('|');
                    if (words.Length != 3)
                    {
                        Tracer.Warning($"Invalid lumetri line '{line}'");
                        continue;
                    }

                    // For a second field such as a=Exposure the display name is Exposure.
                    var name = words[1].Substring(words[1].LastIndexOf('=') + 1);
                    var groupName = GetGroupName(words[0]);

                    var parameter = new PluginActionParameter(words[0], name, groupName);
                    FixAxes(parameter);
                    parameters.Add(parameter);
                }
            }

            return parameters.ToArray();
        }

        private PluginActionParameter[] GetLumetriMenuParameters()
        {
            return GetParameters(
                "LumetriMenu",
                ref _lumetriMenuParametersRead,
                ref _lumetriMenuParameters,
                ParseLumetriMenuParameters);
        }

        /// <summary>
        /// Uses the same line format as the Lumetri list. Every entry goes into the fixed group
        /// Lumetri Menus, and no axis suffix is added.
        /// </summary>
        private PluginActionParameter[] ParseLumetriMenuParameters(String lumetriString)
        {
            var parameters = new List<PluginActionParameter>();

            using (var reader = new StringReader(lumetriString))
            {
                var line = "";

                while ((line = reader.ReadLine()) != null)
                {
                    var words = line.SplitCsv('|');
                    if (words.Length != 3)
                    {
                        Tracer.Warning($"Invalid lumetri menu line '{line}'");
                        continue;
                    }
                    var name = words[1].Substring(words[1].LastIndexOf('=') + 1);
                    parameters.Add(new PluginActionParameter(words[0], name, "Lumetri Menus"));
                }
            }

            return parameters.ToArray();
        }

        /// <summary>
        /// Ids 1 to 6 match the numbers GetLumetriPanelId gives the panel names. Its TryParse step
        /// passes these numeric ids straight through.
        /// </summary>
        private PluginActionParameter[] GetLumetriModeParameters()
        {
            if (_lumetriModeParameters == null || _lumetriModeParameters.Length == 0)
            {
                _lumetriModeParameters = new PluginActionParameter[]
                    {
                        new PluginActionParameter("1", "Basic Correction", "Lumetri Panels"),
                        new PluginActionParameter("2", "Creative", "Lumetri Panels"),
                        new PluginActionParameter("3", "Curves", "Lumetri Panels"),
                        new PluginActionParameter("4", "Wheels", "Lumetri Panels"),
                        new PluginActionParameter("5", "HSL Secondary", "Lumetri Panels"),
                        new PluginActionParameter("6", "Vignette", "Lumetri Panels")
                    };
            }

            return _lumetriModeParameters;
        }

        #endregion

        #region Install / Uninstall plugin

        #region Main

        /// <summary>
        /// Picks the Mac or Windows callback once; InstallOrUninstall then applies it to every
        /// target path.
        /// </summary>
        public override Boolean InstallAdmin()
        {
            return InstallOrUninstall(
                isInstall: true,
                installOrUninstallAction: Helpers.IsMacintosh()
                    ? (Func<String, Boolean>)InstallMacPlugin
                    : InstallWindowsPlugin);
        }

        /// <summary>
        /// Picks the Mac or Windows removal callback; InstallOrUninstall applies it to every
        /// version's paths.
        /// </summary>
        public override Boolean UninstallAdmin()
        {
            return InstallOrUninstall(
                isInstall: false,
                installOrUninstallAction: Helpers.IsMacintosh()
                    ? (Func<String, Boolean>)UninstallMacPlugin
                    : UninstallWindowsPlugin);
        }

        /// <summary>
        /// Runs the callback on each target path, logs a failure on one path and continues with the
        /// rest, and returns true in every case. The static _isInstall is set first so the Windows
        /// callbacks know the direction.
        /// </summary>
        private Boolean InstallOrUninstall(Boolean isInstall, Func<String, Boolean> installOrUninstallAction)
        {
            var operationName = isInstall ? "Install" : "Uninstall";
            _isInstall = isInstall;
            try
            {
                var pluginDirectories = GetPluginDirectories(isInstall);
                Tracer.Trace($"{operationName}ing ({pluginDirectories.Length})");

                foreach (var pluginDirectory in pluginDirectories)
                {
                    try
                    {
                        Tracer.Trace($"{operationName}ing '{pluginDirectory}'");
                        installOrUninstallAction(pluginDirectory);
                        Tracer.Trace($"{operationName}ed");
                    }
                    catch (Exception e)
                    {
                        Tracer.Trace($"{operationName} failed with '{pluginDirectory}'", e);
                    }
                }

                Tracer.Trace($"{operationName}ed all");
            }
            catch (Exception e)
            {
                Tracer.Trace($"{operationName} failed", e);
            }

            return true;
        }

        /// <summary>
        /// Each version whose plugins directory exists adds two entries: that directory and the
        /// control surface settings path. The callbacks tell the two kinds of entry apart by name.
        /// Install looks only at PremiereProVersion.None; uninstall covers every other version
        /// value.
        /// </summary>
        private String[] GetPluginDirectories(Boolean isInstall)
        {
            var pluginDirectories = new List<String>();

            void AddDirectory(PremiereProVersion premiereProVersion)
            {
                var path = PremiereProHelper.GetPluginsDirectory(premiereProVersion);
                var file = PremiereProHelper.GetControlSurfaceSettingsFileDirection(premiereProVersion);

                // The settings path is added only when the plugins directory exists, and the
                // settings path itself is not checked.
                if (Directory.Exists(path))
                {
                    pluginDirectories.Add(path);
                    pluginDirectories.Add(file);
                }
            }

            // Install
            if (isInstall)
            {
                AddDirectory(PremiereProVersion.None);
            }
            // Uninstall
            else
            {
                foreach (var premiereProVersion in EnumExtensions.GetEnumValues<PremiereProVersion>())
                {
                    if (premiereProVersion != PremiereProVersion.None)
                    {
                        AddDirectory(premiereProVersion);
                    }
                }
            }

            return pluginDirectories.ToArray();
        }

        #endregion

        #region Windows

        private String GetPluginFilePath(String pluginDirectory) => Path.Combine(
            pluginDirectory,
            "Ralvivio.acsrf");

        /// <summary>
        /// A path containing ControlSurfaceSettings.xml is the settings entry from
        /// GetPluginDirectories and is edited in place. Any other path is a plugins directory,
        /// which receives the embedded .acsrf payload as Ralvivio.acsrf.
        /// </summary>
        private Boolean InstallWindowsPlugin(String pluginDirectory)
        {
            if (pluginDirectory.Contains("ControlSurfaceSettings.xml"))
            {
                PremiereProHelper.ChangeControlSurfaceSettingsFile(_isInstall, pluginDirectory);
            }
            else
            {
                var filePath = this.GetPluginFilePath(pluginDirectory);
                this.Assembly.ExtractFile("Zalbevan.Payload.PremiereProClientPlugin.acsrf", filePath);
            }

            return true;
        }

        /// <summary>
        /// Mirrors InstallWindowsPlugin: the settings entry is edited with _isInstall false. The
        /// plugin file is deleted only if it exists, so a repeated uninstall changes nothing.
        /// </summary>
        private Boolean UninstallWindowsPlugin(String pluginDirectory)
        {
            if (pluginDirectory.Contains("ControlSurfaceSettings.xml"))
            {
                PremiereProHelper.ChangeControlSurfaceSettingsFile(_isInstall, pluginDirectory);
            }
            else
            {
                var filePath = this.GetPluginFilePath(pluginDirectory);
                if (File.Exists(filePath))
                {
                    Tracer.Trace($"Deleting file '{filePath}'");
                    File.Delete(filePath);
                }
            }

            return true;
        }

        #endregion

        #region Mac

        private const String PluginFileNameMac = "Ralvivio.bundle";
        private const String PluginFileNameMacOld = "PremiereProClientPlugin.bundle";

        /// <summary>
        /// Any path that is not an existing directory, such as a settings file path, returns
        /// success at once without changes.
        /// </summary>
        private Boolean InstallMacPlugin(String pluginDirectory)
        {
            // It seams that "MediaCore/Plug-Ins" or "Settings/Control Surface" directories does not exist
            if (!Directory.Exists(pluginDirectory))
            {
                return true;
            }

            var pluginBundlePath = Path.Combine(pluginDirectory, PluginFileNameMac);
            var oldPluginBundlePath = Path.Combine(pluginDirectory, PluginFileNameMacOld);

            // Delete old plugin
            if (Directory.Exists(pluginBundlePath))
            {
                // Both bundle names are removed first, because ZipFile.ExtractToDirectory throws
                // when a file it would write already exists.
                Directory.Delete(pluginBundlePath, true);
            }

            if (Directory.Exists(oldPluginBundlePath))
            {
                Directory.Delete(oldPluginBundlePath, true);
            }

            // Extract archive to the plugin directory
            using (var temporaryDirectory = new TemporaryDirectory())
            {
                // The archive is written to a temporary directory and extracted from there. The
                // bundle then appears under the old name and is moved to Ralvivio.bundle.
                var temporaryFilePath = Path.Combine(temporaryDirectory.DirectoryPath, "Ralvivio.bundle.zip");
                this.Assembly.ExtractFile("Zalbevan.Payload.PremiereProClientPlugin.bundle.zip", temporaryFilePath);

                ZipFile.ExtractToDirectory(temporaryFilePath, pluginDirectory);

                // Rename
                Directory.Move(oldPluginBundlePath, pluginBundlePath);
            }

            // Delete "__MACOSX" directory (some archivers will replace the content of the uncompressed plugin directory)
            var path = Path.Combine(pluginDirectory, "__MACOSX");
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }

            // Delete ".DS_Store" file
            path = Path.Combine(pluginDirectory, ".DS_Store");
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            Tracer.Trace("Installed");
            return true;
        }

        /// <summary>
        /// Removes both the current and the old bundle name, so a bundle under either name is
        /// cleared; a name that does not exist is skipped.
        /// </summary>
        private Boolean UninstallMacPlugin(String pluginDirectory)
        {
            var pluginBundlePath = Path.Combine(pluginDirectory, PluginFileNameMac);
            var oldPluginBundlePath = Path.Combine(pluginDirectory, PluginFileNameMacOld);

            // Delete old plugin
            if (Directory.Exists(pluginBundlePath))
            {
                Tracer.Trace($"Deleting file '{pluginBundlePath}'");
                Directory.Delete(pluginBundlePath, true);
            }

            if (Directory.Exists(oldPluginBundlePath))
            {
                Tracer.Trace($"Deleting file '{oldPluginBundlePath}'");
                Directory.Delete(oldPluginBundlePath, true);
            }

            Tracer.Trace("Uninstalled");
            return true;
        }

        #endregion

        #endregion

        #region Constructor

        public PremiereProPlugin()
        {
        }

        #endregion

        #region Plugin overriding

        /// <summary>
        /// Brings Premiere Pro to the front first, then dispatches by command name. Most cases only
        /// send a text message through _pluginCommunication, while GoToSequenceStartEnd, ResetTrim
        /// and ToggleTrackSelectTool also flip their toggle state. Unknown names are logged and
        /// ignored.
        /// </summary>
        public override void RunCommand(String commandName, String parameter)
        {
            this.ActivateApplication();

            switch (commandName)
            {
                case "ChangeLumetriPanelMode":
                {
                    this.ChangeLumetriPanelMode(parameter);
                    break;
                }

                case "ResetChangeLumetri":
                {
                    // Forwarded unchanged, with the parameter after the command name.
                    _pluginCommunication.Send($"{commandName}|{parameter}");
                    break;
                }

                case "Commands":
                {
                    this.ExecuteCommand(parameter);
                    break;
                }

                case "ChangeLumetriMenuValue":
                {
                    this.ChangeLumetriMenuValue(parameter);
                    break;
                }

                case "Shortcuts":
                {
                    var shortcut = _premiereProShortcutsManager.Shortcuts.FirstOrDefault(s => s.Name == parameter);
                    // An unknown shortcut name gives null here, and nothing is sent.
                    if (shortcut != null)
                    {
                        // Only the first key of the stored shortcut is sent.
                        this.ClientApplication.SendKeyboardShortcut(shortcut.KeyboardShortcut.KeyboardKey1);
                    }
                    break;
                }

                case "GoToSequenceStartEnd":
                {
                    GoToSequenceStartEnd();
                    break;
                }

                case "ResetTrim":
                {
                    // ResetTrim performs the alternating nearest-edit selection described at
                    // TrimClick.
                    TrimClick();
                    break;
                }

                case "ToggleTrackSelectTool":
                {
                    ToggleTrackSelectTool();
                    break;
                }
    
                default:
                {
                    Tracer.Error($"Unknown command '{commandName}'");
                    break;
                }
            }
        }

        /// <summary>
        /// Accepts either a number or a panel name, resolved by GetLumetriPanelId; only ids of 0 or
        /// more are sent.
        /// </summary>
        private void ChangeLumetriPanelMode(String lumetriPanelModeString)
        {
            var lumetriPanelId = this.GetLumetriPanelId(lumetriPanelModeString);

            // ID is read from string 
            if (lumetriPanelId >= 0)
            {
                _pluginCommunication.Send($"ChangeLumetriPanelMode|{lumetriPanelId}");
            }
        }

        /// <summary>
        /// Numeric strings are returned as parsed, so "3" gives 3 and "-1" gives -1, which
        /// ChangeLumetriPanelMode then does not send. Names are compared without regard to case, so
        /// lumetri.curves gives 3 and the Hidden mode name gives 0. An unknown name is logged and
        /// returns 0.
        /// </summary>
        private Int32 GetLumetriPanelId(String commandId)
        {
            var id = 0;
            if (Int32.TryParse(commandId, out id))
            {
                return id;
            }

            var lumetriPanelId = 0;

            Boolean Find(String panelName, Int32 panelId)
            {
                if (!commandId.EqualsNoCase(panelName))
                {
                    return false;
                }
                lumetriPanelId = panelId;
                return true;
            };

            if (Find("kADOBESDK_ControlSurfaceLumetriPanelMode_Hidden", 0) ||
                Find("Lumetri.Basic", 1) ||
                Find("Lumetri.Creative", 2) ||
                Find("Lumetri.Curves", 3) ||
                Find("Lumetri.Wheels", 4) ||
                Find("Lumetri.HSLSecondary", 5) ||
                Find("Lumetri.Vignette", 6))
            {
                return lumetriPanelId;
            }

            Tracer.Warning($"Lumetri panel ID not found: '{commandId}'");
            return lumetriPanelId;
        }

        /// <summary>
        /// The parameter needs a '_' after at least one character and is split at its first '_'
        /// only. For example, global_cmd.edit.x gives context global and command cmd.edit.x, and
        /// any later underscores stay in the id. HSL key commands in the color context first open
        /// the Color window and switch to HSL Secondary (id 5), and are sent after those two
        /// messages.
        /// </summary>
        private void ExecuteCommand(String parameter)
        {
            if (String.IsNullOrEmpty(parameter) || parameter.IndexOf('_') <= 0)
            {
                Tracer.Error($"Invalid command parameter: {parameter}");
                return;
            }

            var words = parameter.Split(new[] { '_' }, 2);

            // Switch Lumetri panel if command is "Show HSL Secondary panel"
            if (words[0].EqualsNoCase("color") &&
				words[1].StartsWithNoCase("cmd.color.hslkey"))
            {
                this.ExecuteCommand("global", "uif.window.Color");
                this.ChangeLumetriPanelMode("Lumetri.HSLSecondary");
            }

            this.ExecuteCommand(words[0], words[1]);
        }

        /// <summary>
        /// Uses Send rather than SendAndReceive, so no reply is read here.
        /// </summary>
        private void ExecuteCommand(String contextId, String commandId)
        {
            _pluginCommunication.Send($"ExecuteCommand|{contextId}|{commandId}");
        }

        private void ChangeLumetriMenuValue(String parameter)
        {
            _pluginCommunication.Send($"ChangeLumetriMenuValue|{parameter}");
        }

        /// <summary>
        /// Handles dial-style adjustments after activating the application. ChangeLumetri scales
        /// diff and forwards it, and Trim sends one trim step per event.
        /// </summary>
        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
            this.ActivateApplication();

            switch (adjustmentName)
            {
                case "ChangeLumetri":
                {
                    this.ChangeLumetriParameterValue(parameter, diff);
                    break;
                }

                case "Trim":
                {
                    TrimRotate(diff);
                    break;
                }

                default:
                {
                    Tracer.Error($"Unknown adjustment '{adjustmentName}'");
                    break;
                }
            }
        }

        /// <summary>
        /// Scales diff by parameter before sending. Wheels and HSL Secondary values are divided by
        /// 100 (diff 3 gives 0.03), Temperature by 5 (0.6), Exposure by 20 (0.15), and any other
        /// parameter by 2 (1.5). The Int32 from ApplyAdjustment widens to Double, so these
        /// divisions keep their fractions.
        /// </summary>
        private void ChangeLumetriParameterValue(String lumetriParameterName, Double diff)
        {
            if (lumetriParameterName.StartsWithNoCase("Lumetri.Wheels.")
                || lumetriParameterName.StartsWithNoCase("Lumetri.HSLSecondary."))
            {
                diff /= 100;
            }
            else
            {
                switch (lumetriParameterName)
                {
                    case "Lumetri.Basic.Temperature":
                        diff /= 5;
                        break;

                    case "Lumetri.Basic.Exposure":
                        diff /= 20;
                        break;

                    default:
                        diff /= 2;
                        break;
                }
            }

            _pluginCommunication.Send($"ChangeLumetri|{lumetriParameterName}|{diff}");
        }

        /// <summary>
        /// Calls Activate only when the application is running and not already active, so repeated
        /// calls add nothing.
        /// </summary>
        private void ActivateApplication()
        {
            if (this.ClientApplication.IsRunning() && !this.ClientApplication.IsActive())
            {
                this.ClientApplication.Activate();
            }
        }

        /// <summary>
        /// The order of steps matters. The application instance is registered before the singletons
        /// are resolved, Init runs before the timer can call Connect, and the handlers are attached
        /// before the timer starts. The final ReadParametersFromApplicaton runs before the timer's
        /// first Connect call, so it usually loads from the cache file or resources, and the
        /// Connected handler reads again from the application.
        /// </summary>
        public override void Load()
        {
            _clientApplication = this.ClientApplication as PremiereProApplication;

            // Init IoC
            _container = new Container();
            _container.Register<IPluginCommunication, PluginCommunication>(Reuse.Singleton);
            _container.Register<IPremiereProShortcutsManager, PremiereProShortcutsManager>(Reuse.Singleton);
            // Registers the existing application object so that resolved singletons can receive
            // it.
            _container.UseInstance(_clientApplication);

            _premiereProShortcutsManager = _container.Resolve<IPremiereProShortcutsManager>();

            // Communication
            _pluginCommunication = _container.Resolve<IPluginCommunication>();
            _pluginCommunication.Init(Path.Combine(this.GetPluginDataDirectory(), "socket.port"));

            // Timer
            _connectionTimer = new System.Timers.Timer(5000);
            // System.Timers.Timer raises Elapsed on a thread-pool thread and repeats every 5
            // seconds until it is stopped.
            _connectionTimer.Elapsed += (s, e) =>
            {
                _pluginCommunication.Connect();
            };

            // Load shortcuts
            _premiereProShortcutsManager.Load();

            // Add event handlers
            _pluginCommunication.Connected += (s, e) =>
            {
                // Stopping the timer first ends the Connect retries. The handler then shows the
                // Timelines window and re-reads all three lists, which can now query the
                // application.
                _connectionTimer.Stop();
                this.ExecuteCommand("global_uif.window.Timelines");

                this.ReadParametersFromApplicaton();
            };

            _pluginCommunication.Disconnected += (s, e) =>
            {
                // A lost connection restarts the 5-second retries.
                _connectionTimer.Start();
            };

            this.ClientApplication.ApplicationStarted += (s, e) =>
            {
                _connectionTimer.Start();
            };

            this.ClientApplication.ApplicationStopped += (s, e) =>
            {
                // Disconnect may raise Disconnected, whose handler restarts the timer, so the Stop
                // comes after it.
                _pluginCommunication.Disconnect();
                _connectionTimer.Stop();
            };

            // Initial connect
            if (this.ClientApplication.IsRunning())
            {
                _connectionTimer.Start();
            }

            this.ReadParametersFromApplicaton();
        }

        /// <summary>
        /// Fills or refreshes the Commands, Lumetri and Lumetri menu caches. The returned lists are
        /// dropped here and served later through GetActionParameterValues.
        /// </summary>
        private void ReadParametersFromApplicaton()
        {
            // Read parameters
            this.GetCommandsParameters();
            this.GetLumetriParameters();
            this.GetLumetriMenuParameters();
        }

        /// <summary>
        /// Disconnecting restarts the timer through the Disconnected handler, so it is stopped last.
        /// </summary>
        public override void Unload()
        {
            _pluginCommunication.Disconnect();
            _connectionTimer.Stop();
        }

        /// <summary>
        /// Returns the held or freshly loaded list for an action. Unknown action names, and any
        /// list left null, give an empty array instead of null.
        /// </summary>
        public override PluginActionParameter[] GetActionParameterValues(String actionName)
        {
            PluginActionParameter[] parameters = null;

            switch (actionName)
            {
                case "ChangeLumetri":
                {
                    parameters = this.GetLumetriParameters();
                    break;
                }

                case "ChangeLumetriMenuValue":
                {
                    parameters = this.GetLumetriMenuParameters();
                    break;
                }

                case "Commands":
                {
                    parameters = this.GetCommandsParameters();
                    break;
                }

                case "ChangeLumetriPanelMode":
                {
                    parameters = this.GetLumetriModeParameters();
                    break;
                }

                case "Shortcuts":
                {
                    // Shortcut actions come from the shortcuts manager loaded in Load, not from
                    // GetParameters.
                    parameters = _premiereProShortcutsManager.ShortcutsActions;
                    break;
                }
            }

            return parameters ?? new PluginActionParameter[] { };
        }

        #endregion
    }
}
