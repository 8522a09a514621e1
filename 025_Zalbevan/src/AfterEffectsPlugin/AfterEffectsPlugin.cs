/*
 * Bridges the plugin host and the client application: the constructor registers services in a
 * DryIoc container, and Load resolves them, loads command dictionaries and the embedded .jsx
 * scripts, and wires the connection events. While the application runs, a timer retries the socket
 * connection every five seconds until Connected fires. On connect, the application language is
 * queried and the effect and preset lists are warmed in the background. Commands and adjustments
 * are turned into script text by filling placeholders in a stored script, and that text is sent
 * over the connection. Parameter lists are built once and cached, and the install and uninstall
 * paths copy the native client plugin into, or remove it from, the application's plugin folders on
 * Windows and Mac.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Linq;
using DryIoc;

namespace Zalbevan.AfterEffectsPlugin
{
    using System.IO.Compression;


    public class AfterEffectsPlugin : Plugin
    {
        private readonly object _locker = new object();

        // This dictionary is used to get short presets path to from real path
        private Dictionary<string, string> _applyPresetPrefixes = new Dictionary<string, string>();

        /// <summary>
        /// This field and the other PluginActionParameter array fields stay null until their
        /// Get...Parameters method first builds them, and are then reused on every later call.
        /// </summary>
        private PluginActionParameter[] _cameraActionParameters = null;
        private DryIoc.Container _container;
        private IPluginCommunication _pluginCommunication;
        private IListener _listener;
        private IShortcutCommandManager _afterEffectsShortcutsManager;
        private IMenuCommandManager _menuCommandsManager;
        private IConfigurationManager _configurationManager;
        /// <summary>
        /// Created in Load with a 5000 ms interval; each tick calls Connect, the Connected handler
        /// stops it, and the Disconnected and ApplicationStarted handlers start it again.
        /// </summary>
        private Timer _connectionTimer = null;
        /// <summary>
        /// Guards GetAddEffectParameters, which is reached both from the background task started on
        /// Connected and from GetActionParameterValues, so the effect list is built by one caller
        /// at a time.
        /// </summary>
        private object _addEffectParametersObject = new object();
        private PluginActionParameter[] _applyPresetParameters = null;
        private PluginActionParameter[] _toggleLayerSwitchParameters = null;
        private PluginActionParameter[] _addEffectParameters = null;
        private PluginActionParameter[] _lightActionParameters = null;
        private PluginActionParameter[] _lumetriActionParameters = null;
        /// <summary>
        /// Maps a script file name such as "AdjustCamera.jsx" to its text; filled once by
        /// LoadScriptsCollection during Load and read by GetScript.
        /// </summary>
        private readonly Dictionary<string, string> _scriptsCollection = new Dictionary<string, string>();
        /// <summary>
        /// The payload zip unpacks a bundle named after PluginFileNameMacOld, and InstallMacPlugin
        /// renames it to this name.
        /// </summary>
        private const string PluginFileNameMac = "Ralvivio.plugin";
        private const string PluginFileNameMacOld = "AfterEffectsClientPlugin.plugin";
        private PluginActionParameter[] _transformActionParameters = null;


        /// <summary>
        /// The parameter name is wrapped in double quotes so the script receives it as a string
        /// literal, and diff goes in as plain integer text, e.g. -3 becomes -3. The script is sent
        /// without waiting for a reply, and nothing happens if the script is missing.
        /// </summary>
        private void AdjustCamera(string parameterName, Int32 diff)
        {
            var script = this.GetScript("AdjustCamera.jsx");
            if (!String.IsNullOrEmpty(script))
            {
                script = script.Replace("{parameterName}", "\"" + parameterName + "\"")
                               .Replace("{diff}", diff.ToString());
                this.ExecuteScript(script, false);
            }
        }


        /// <summary>
        /// Builds the camera list from one flat string of alternating match name and display name,
        /// so pair i sits at indexes 2i and 2i+1; the first entry has id "ADBE Camera Zoom",
        /// display name "Zoom" and group "Camera".
        /// </summary>
        private PluginActionParameter[] GetCameraActionParameters()
        {
            if (_cameraActionParameters == null)
            {
                var actionParameters = new List<PluginActionParameter>();

                var pairs =
                    "ADBE Camera Zoom|Zoom|ADBE Camera Depth of Field|Depth of Field|ADBE Camera Focus Distance|Focus Distance|ADBE Camera Aperture|Aperture|ADBE Camera Blur Level|Blur Level|ADBE Iris Shape|Shape|ADBE Iris Rotation|Rotation|ADBE Iris Roundness|Roundness|ADBE Iris Aspect Ratio|Aspect Ratio|ADBE Iris Diffraction Fringe|Diffraction Fringe|ADBE Iris Highlight Gain|Highlight Gain|ADBE Iris Highlight Threshold|Highlight Threshold|ADBE Iris Hightlight Saturation|Hightlight Saturation|"
                        .SplitCsv('|');

                var ii = 0;
                // Integer division drops any unpaired last element, such as a trailing empty entry
                // if SplitCsv keeps one after the final '|'.
                for (var i = 0; i < pairs.Length / 2; i++)
                {
                    actionParameters.Add(new PluginActionParameter(pairs[ii], pairs[ii + 1], "Camera"));
                    ii += 2;
                }

                _cameraActionParameters = actionParameters.ToArray();
            }

            return _cameraActionParameters;
        }

        /// <summary>
        /// Registers only; nothing is created until ResolveDependencies. Every service is a
        /// singleton except IDictionaryFile, which yields a new instance on each Resolve while the
        /// container tracks it for disposal.
        /// </summary>
        private void RegisterDependencies()
        {
            _container = new Container();
            _container.Register<IConfigurationManager, ConfigurationManager>(Reuse.Singleton);
            _container.Register<IPluginCommunication, PluginCommunication>(Reuse.Singleton);
            _container.Register<IListener, Listener>(Reuse.Singleton);
            _container.Register<IShortcutCommandManager, ShortcutCommandManager>(Reuse.Singleton);
            _container.Register<IMenuCommandManager, MenuCommandManager>(Reuse.Singleton);

            _container.Register<IDictionaryFile, DictionaryFile>(setup: Setup.With(allowDisposableTransient: true, trackDisposableTransient: true));
        }

        /// <summary>
        /// Must run after RegisterDependencies; Load calls it first, so every field it sets is null
        /// before Load.
        /// </summary>
        private void ResolveDependencies()
        {
            _configurationManager = _container.Resolve<IConfigurationManager>();
            _pluginCommunication = _container.Resolve<IPluginCommunication>();
            _listener = _container.Resolve<IListener>();
            _afterEffectsShortcutsManager = _container.Resolve<IShortcutCommandManager>();
            _menuCommandsManager = _container.Resolve<IMenuCommandManager>();
        }

        /// <summary>
        /// Resolving is left to Load, so the services are created only when the plugin is loaded.
        /// </summary>
        public AfterEffectsPlugin()
        {
            this.RegisterDependencies();
        }

        /// <summary>
        /// Brings the application to the front before a command or adjustment, so that keyboard
        /// shortcuts and scripts reach it.
        /// </summary>
        private void ActivateApplication()
        {
            if (this.ClientApplication.IsRunning() && !this.ClientApplication.IsActive())
            {
                this.ClientApplication.Activate();
            }
        }

        public override void Load()
        {
            // Order matters: the configuration manager is initialised with the data directory
            // before communication is given the port file path in that same directory.
            this.ResolveDependencies();

            _configurationManager.Init(this.GetPluginDataDirectory());

            _pluginCommunication.Init(Path.Combine(this.GetPluginDataDirectory(), "socket.port"));
            // English commands are loaded first so commands exist before any connection; the
            // Connected handler reloads them when the application reports another language.
            this.LoadCommands("en_US");
            this.LoadScriptsCollection();

            _connectionTimer = new Timer(5000);
            _connectionTimer.Elapsed += (s, e) =>
            {
                _pluginCommunication.Connect();
            };

            _pluginCommunication.Connected += (a, b) =>
            {
                _connectionTimer.Stop();

                var language = GetApplicationLanguage();
                if (!"en_US".EqualsNoCase(language))
                {
                    this.LoadCommands(language);
                }

                // Runs on a background task so the Connected handler returns at once; the effect
                // list build can wait up to 30 s for the application's reply.
                Task.Factory.StartNew(() =>
                {
                    this.GetApplyPresetParameters();
                    this.GetAddEffectParameters();
                });
            };

            _pluginCommunication.Disconnected += (s, e) =>
            {
                _connectionTimer.Start();
            };

            ClientApplication.ApplicationStarted += (s, e) =>
            {
                _connectionTimer.Start();
                _listener.StartListening();
            };

            ClientApplication.ApplicationStopped += (s, e) =>
            {
                _pluginCommunication.Disconnect();
                _connectionTimer.Stop();
                _configurationManager.DeleteServerPortFile();
                _listener.StopListening();
            };

            // Starts the same work as the ApplicationStarted handler when the application is
            // already running at load time.
            if (ClientApplication.IsRunning())
            {
                _connectionTimer.Start();
                _listener.StartListening();
            }

            // Messages are matched by substring, so any message containing "ActivateConfigUI"
            // opens the configuration window.
            _pluginCommunication.EventReceived += (s, e) =>
            {
                if (e.Message.Contains("ActivateConfigUI"))
                {
                    NativeGui.OpenConfigurationWindow();
                }
            };

            _listener.EventReceived += (s, e) =>
            {
                if (e.Message.Contains("ActiveViewerChanged"))
                {
                    Tracer.Trace("ActiveViewerChanged");
                }
            };
        }

        /// <summary>
        /// Disconnecting restarts the timer through the Disconnected handler, so it is stopped after.
        /// </summary>
        public override void Unload()
        {
            _pluginCommunication.Disconnect();
            _connectionTimer.Stop();
            _listener.StopListening();
            _configurationManager.DeleteServerPortFile();
        }

        /// <summary>
        /// Resolves a fresh transient dictionary file for each call, loads it for the given
        /// language and hands the same instance to both command managers.
        /// </summary>
        private void LoadCommands(String language)
        {
            var dictionaryFile = _container.Resolve<IDictionaryFile>();
            dictionaryFile.Load(language);
            _afterEffectsShortcutsManager.Load(dictionaryFile);
            _menuCommandsManager.Load(dictionaryFile);
        }

        /// <summary>
        /// Waits up to 5000 ms for the reply and turns dashes into underscores, e.g. "de-DE"
        /// becomes "de_DE". An empty reply or an exception falls back to "en_US", which the
        /// Connected handler then treats as needing no reload.
        /// </summary>
        private string GetApplicationLanguage()
        {
            try
            {
                var result = _pluginCommunication.SendAndReceive("GetAfterEffectLanguage", 5000);
                if (String.IsNullOrEmpty(result))
                {
                    Tracer.Warning("Language not received");
                }
                else
                {
                    result = result.Replace('-', '_');
                    Tracer.Trace($"'{result}' language received.");
                    return result;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error("Error receiving language", ex);
            }

            Tracer.Warning("Default language set");
            return "en_US";
        }

        /// <summary>
        /// Unknown command names fall through the switch and do nothing, but the application is
        /// still activated first.
        /// </summary>
        public override void RunCommand(String commandName, String parameter)
        {
            ActivateApplication();

            switch (commandName)
            {
                case "Shortcuts":
                    // A null key means the shortcut manager has no key for this parameter, and the
                    // command is then skipped.
                    var key = _afterEffectsShortcutsManager.GetKeyboardKey(parameter);
                    if (key != null)
                    {
                        ClientApplication.SendKeyboardShortcut(key);
                    }
                    break;

                case "Commands":
                    // Sent without waiting for a reply, as "ExecuteCommand|" plus the parameter.
                    _pluginCommunication.Send($"ExecuteCommand|{parameter}");
                    break;

                case "ResetLumetri":
                    // The reset cases call the same adjust methods with diff 0; what 0 does is
                    // left to the script.
                    this.AdjustLumetri(parameter, 0);
                    break;

                case "ResetTransform":
                    // Transform ids have the form "multiplier:matchName", e.g. "1:ADBE Position
                    // X", so info[1] is the match name; an id without ':' throws
                    // IndexOutOfRangeException.
                    var info = parameter.Split(':');
                    this.AdjustTransform(info[1], 0);
                    break;

                case "ResetCamera":
                    this.AdjustCamera(parameter, 0);
                    break;

                case "ResetLight":
                    this.AdjustLight(parameter, 0);
                    break;

                case "SelectNextLayer":
                    this.SelectNextOrPreviousLayer(1);
                    break;

                case "SelectPreviousLayer":
                    this.SelectNextOrPreviousLayer(-1);
                    break;

                case "AddEffect":
                    this.AddEffectToSelectedLayers(parameter);
                    break;

                case "ToggleLayerSwitch":
                    this.ToggleLayerSwitch(parameter);
                    break;

                case "ApplyPreset":
                    this.ApplyPreset(parameter);
                    break;
            }
        }

        /// <summary>
        /// The adjustment name selects a script, and diff is the signed step count passed on to it;
        /// unknown names are ignored.
        /// </summary>
        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
            this.ActivateApplication();

            // increase diff step if abs(diff) > 1
            if (diff < -1 || diff > 1)
            {
                diff *= 3;
            }

            switch (adjustmentName)
            {
                case "Lumetri":
                    this.AdjustLumetri(parameter, diff);
                    break;

                case "Transform":
                    var info = parameter.Split(':');
                    // The multiplier before ':' scales the already scaled diff, e.g. "1:ADBE
                    // Opacity" with diff 2 gives 1 * 6 = 6; a non-numeric prefix makes Int32.Parse
                    // throw.
                    this.AdjustTransform(info[1], Int32.Parse(info[0]) * diff);
                    break;

                case "Camera":
                    this.AdjustCamera(parameter, diff);
                    break;

                case "Light":
                    this.AdjustLight(parameter, diff);
                    break;
            }
        }

        /// <summary>
        /// Never returns null: unknown action names, and managers that return null, both yield an
        /// empty array.
        /// </summary>
        public override PluginActionParameter[] GetActionParameterValues(String actionName)
        {
            PluginActionParameter[] result = null;

            switch (actionName)
            {
                case "Shortcuts":
                    result = _afterEffectsShortcutsManager.ShortcutCommands;
                    break;

                case "Commands":
                    result = _menuCommandsManager.MenuCommands;
                    break;

                case "Lumetri":
                    result = GetLumetriActionParameters();
                    break;

                case "Transform":
                    result = GetTransformActionParameters();
                    break;

                case "Camera":
                    result = GetCameraActionParameters();
                    break;

                case "Light":
                    result = GetLightActionParameters();
                    break;

                case "AddEffect":
                    result = GetAddEffectParameters();
                    break;

                case "ToggleLayerSwitch":
                    result = GetToggleLayerSwitchParameters();
                    break;

                case "ApplyPreset":
                    result = GetApplyPresetParameters();
                    break;
            }
            return result ?? new PluginActionParameter[0];
        }

        /// <summary>
        /// The result is cached even when empty, so if the preset folders cannot be read on the
        /// first call, later calls keep returning the empty list. The prefix map is cleared first
        /// because AddPresets uses Dictionary.Add, which throws on a duplicate key.
        /// </summary>
        private PluginActionParameter[] GetApplyPresetParameters()
        {
            if (_applyPresetParameters != null)
            {
                return _applyPresetParameters;
            }

            Tracer.Trace("Getting presets");

            var applyPresetParameters = new List<PluginActionParameter>();
            _applyPresetPrefixes.Clear();

            try
            {
                // If the first call throws, the user presets are not scanned either; both folders
                // are covered by the same catch.
                AddPresets(Path.Combine(AfterEffectsHelpers.GetApplicationRootDirectory(AfterEffectsVersion.None), "Presets"), "Presets", "%Presets%");
                AddPresets(Path.Combine(AfterEffectsHelpers.GetUserDirectory(), "User Presets"), "User Presets", "%UserPresets%");
            }
            catch (Exception e)
            {
                // Without an installed application its folders are not found.
                Tracer.Warning("Cannot find presets folders", e);
            }

            // Sorted by "group_display", so presets are grouped by folder and then ordered by name
            // within each folder.
            _applyPresetParameters = applyPresetParameters.OrderBy(p => $"{p.GroupName}_{p.DisplayName}").ToArray();

            // The prefix is registered before the folder's existence is checked, so ApplyPreset
            // can expand it even when the folder is absent.
            void AddPresets(String directoryPath, String groupPrefix, String presetPrefix)
            {
                _applyPresetPrefixes.Add(presetPrefix, directoryPath);

                // Nested folder names are joined with " / ", e.g. Backgrounds inside Gradients
                // gives the group "[Presets] Gradients / Backgrounds". Only subfolders of the root
                // are walked, so .ffx files placed directly in the root folder are not listed.
                void AddPresetFromDirectory(DirectoryInfo directoryInfo, String parentFolderName)
                {
                    var folderName = directoryInfo.Name;
                    if (!String.IsNullOrEmpty(parentFolderName))
                    {
                        folderName = $"{parentFolderName} / {folderName}";
                    }

                    // Subfolders are visited before this folder's own files; the order does not
                    // matter because the list is sorted afterwards.
                    foreach (var subDirectoryInfo in directoryInfo.GetDirectories())
                    {
                        AddPresetFromDirectory(subDirectoryInfo, folderName);
                    }

                    var absoluteGroupPrefix = $"[{groupPrefix}] {folderName}";
                    foreach (var fileInfo in directoryInfo.GetFiles("*.ffx"))
                    {
                        // Replaces the real root path with the short prefix, e.g.
                        // ".../Presets/Blur/Soft.ffx" becomes "%Presets%/Blur/Soft.ffx". On Mac
                        // the slashes are then turned into backslashes, so the stored ids use
                        // backslashes on both platforms.
                        var filePath = fileInfo.FullName.Replace(directoryPath, presetPrefix);

                        if (Helpers.IsMacintosh())
                        {
                            filePath = filePath.Replace('/', '\\');
                        }

                        applyPresetParameters.Add(new PluginActionParameter(filePath, Path.GetFileNameWithoutExtension(fileInfo.Name), absoluteGroupPrefix));
                    }
                }

                var directory = new DirectoryInfo(directoryPath);
                if (!directory.Exists)
                {
                    Tracer.Trace($"No presets folder '{directoryPath}'");
                    return;
                }

                foreach (var subDirectory in directory.GetDirectories())
                {
                    AddPresetFromDirectory(subDirectory, "");
                }
            }

            Tracer.Trace($"{_applyPresetParameters.Length} presets found");

            return _applyPresetParameters;
        }

        /// <summary>
        /// Reverses the id format built in GetApplyPresetParameters: each prefix is expanded back
        /// to its directory, and then the separators are adapted to the platform before the path is
        /// inserted into the script.
        /// </summary>
        private void ApplyPreset(String presetFilePath)
        {
            Tracer.Trace("Applying preset '" + presetFilePath + "'");
            var script = GetScript("ApplyPreset.jsx");
            if (!String.IsNullOrEmpty(script))
            {
                foreach (var pair in _applyPresetPrefixes)
                {
                    presetFilePath = presetFilePath.Replace(pair.Key, pair.Value);
                }

                if (Helpers.IsWindows())
                {
                    // Doubles each backslash, e.g. C:\P\a.ffx becomes C:\\P\\a.ffx, before the
                    // path is put into the script text.
                    presetFilePath = presetFilePath.Replace(@"\", @"\\");
                }
                else
                {
                    // Turns the backslashes stored in the id back into the forward slashes that
                    // the Mac path uses.
                    presetFilePath = presetFilePath.Replace('\\', '/');
                }

                Tracer.Trace("Applying preset '" + presetFilePath + "'");

                script = script.Replace("{presetFilePath}", presetFilePath);
                this.ExecuteScript(script, false);
            }
        }

        /// <summary>
        /// Passes +1 for the next layer and -1 for the previous one; the selection itself is done
        /// by SelectLayer.jsx.
        /// </summary>
        private void SelectNextOrPreviousLayer(Int32 diff)
        {
            var script = GetScript("SelectLayer.jsx");
            if (!String.IsNullOrEmpty(script))
            {
                script = script.Replace("{diff}", diff.ToString());
                this.ExecuteScript(script, false);
            }
        }

        /// <summary>
        /// A fixed list of ten switches whose ids are inserted into ToggleLayerSwitch.jsx in place
        /// of {switchName}.
        /// </summary>
        private PluginActionParameter[] GetToggleLayerSwitchParameters()
        {
            if (_toggleLayerSwitchParameters == null)
            {
                var actionParameters = new List<PluginActionParameter>();

                actionParameters.Add(new PluginActionParameter("enabled", "Video Enabled", "Toggle Layer Switch"));
                actionParameters.Add(new PluginActionParameter("audioEnabled", "Audio Enabled", "Toggle Layer Switch"));
                actionParameters.Add(new PluginActionParameter("solo", "Solo", "Toggle Layer Switch"));
                actionParameters.Add(new PluginActionParameter("locked", "Locked", "Toggle Layer Switch"));
                actionParameters.Add(new PluginActionParameter("shy", "Shy", "Toggle Layer Switch"));
                actionParameters.Add(new PluginActionParameter("qualityAndSampling", "Quality And Sampling", "Toggle Layer Switch"));
                actionParameters.Add(new PluginActionParameter("effectsActive", "Effects Enabled", "Toggle Layer Switch"));
                actionParameters.Add(new PluginActionParameter("motionBlur", "Motion Blur", "Toggle Layer Switch"));
                actionParameters.Add(new PluginActionParameter("adjustmentLayer", "Adjustment Layer", "Toggle Layer Switch"));
                actionParameters.Add(new PluginActionParameter("threeDLayer", "3D Layer", "Toggle Layer Switch"));

                _toggleLayerSwitchParameters = actionParameters.ToArray();

                Tracer.Trace($"{_toggleLayerSwitchParameters.Length} layer switches");
            }

            return _toggleLayerSwitchParameters;
        }

        private void ToggleLayerSwitch(String switchName)
        {
            Tracer.Trace("Toggling '" + switchName + "' layer switch");
            var script = GetScript("ToggleLayerSwitch.jsx");
            if (!String.IsNullOrEmpty(script))
            {
                // Unlike the Adjust methods, the name is inserted without quotes, so the script
                // text itself decides how {switchName} is used.
                script = script.Replace("{switchName}", switchName);
                this.ExecuteScript(script, false);
            }
        }

        /// <summary>
        /// Asks the running application for its effects with an inline script and waits up to 30 s.
        /// Each effect comes back as "matchName|displayName|category" followed by "*|*". An empty
        /// or null reply falls back to the bundled resource list, which is returned but not cached,
        /// so the next call asks the application again.
        /// </summary>
        private PluginActionParameter[] GetAddEffectParameters()
        {
            lock (_addEffectParametersObject)
            {
                if (_addEffectParameters != null)
                {
                    return _addEffectParameters;
                }

                Tracer.Trace("Getting effects");

                var script = @"
function getEffects()
{
    var effects = '';
    for (var i = 0; i < app.effects.length; i++)
    {
        var effect = app.effects[i];
        effects += effect.matchName + '|' + effect.displayName + '|' + effect.category + '*|*';
    }
    return effects;
}

getEffects();";
                var result = this.ExecuteScript(script, true, 30000);
                // ExecuteScript returns null when the application is not running, so that case
                // also falls back to the bundled list.
                var isBundledEffects = String.IsNullOrEmpty(result);
                if (isBundledEffects)
                {
                    Tracer.Trace("No effects received, reading from resource");
                    result = this.Assembly.ReadTextFile("Zalbevan.AfterEffectsPlugin.Resources.available_effects.txt");
                }

                // RemoveEmptyEntries drops the empty piece after the final "*|*" separator.
                var results = result.Split(new String[] { "*|*" }, StringSplitOptions.RemoveEmptyEntries);
                var parameters = new List<PluginActionParameter>();

                foreach (String effect in results)
                {
                    var groupName = "";
                    var arr = effect.SplitCsv('|');
                    // Two fields get the group "Unknown"; three fields use the category with
                    // leading and trailing underscores trimmed, e.g. "_Blur_" becomes "Blur"; any
                    // other count is logged and skipped.
                    switch (arr.Length)
                    {
                        case 2:
                            groupName = "Unknown";
                            break;

                        case 3:
                            groupName = arr[2].Trim('_');
                            break;

                        default:
                            Tracer.Warning($"Invalid effect line: '{effect}'");
                            continue;
                    }

                    // The id is the match name that AddEffectToSelectedLayers later inserts into
                    // its script.
                    parameters.Add(new PluginActionParameter(arr[0], arr[1], $"[Add Effect] {groupName}"));
                }

                var orderedParams = parameters.OrderBy(p => $"{p.GroupName}_{p.DisplayName}").ToArray();

                Tracer.Trace($"{orderedParams.Length} effects found");

                if (isBundledEffects)
                {
                    return orderedParams;
                }

                _addEffectParameters = orderedParams;

                return _addEffectParameters;
            }
        }

        private void AddEffectToSelectedLayers(String effectMatchName)
        {
            Tracer.Trace("Adding '" + effectMatchName + "' effects to selected layers");
            var script = this.GetScript("AddEffectToSelectedLayers.jsx");
            if (!String.IsNullOrEmpty(script))
            {
                // The match name is inserted without added quotes, in contrast to AdjustCamera,
                // AdjustLight and AdjustLumetri.
                script = script.Replace("{effectMatchName}", effectMatchName);
                this.ExecuteScript(script, false);
            }
        }

        /// <summary>
        /// Same pattern as AdjustCamera: the quoted parameter name and the integer diff fill
        /// AdjustLight.jsx, and the script is sent without waiting for a reply.
        /// </summary>
        private void AdjustLight(String parameterName, Int32 diff)
        {
            var script = this.GetScript("AdjustLight.jsx");
            if (!String.IsNullOrEmpty(script))
            {
                script = script.Replace("{parameterName}", "\"" + parameterName + "\"")
                               .Replace("{diff}", diff.ToString());
                this.ExecuteScript(script, false);
            }
        }

        /// <summary>
        /// Built the same way as the camera list, from alternating match name and display name
        /// pairs, all in the group "Light".
        /// </summary>
        private PluginActionParameter[] GetLightActionParameters()
        {
            if (_lightActionParameters == null)
            {
                var actionParameters = new List<PluginActionParameter>();

                var pairs =
                    "ADBE Light Intensity|Intensity|ADBE Light Color|Color|ADBE Light Cone Angle|Cone Angle|ADBE Light Cone Feather 2|Cone Feather 2|ADBE Light Falloff Type|Falloff Type|ADBE Light Falloff Start|Falloff Start|ADBE Light Falloff Distance|Falloff Distance|ADBE Light Shadow Darkness|Shadow Darkness|ADBE Light Shadow Diffusion|Shadow Diffusion"
                        .SplitCsv('|');

                var ii = 0;
                for (var i = 0; i < pairs.Length / 2; i++)
                {
                    actionParameters.Add(new PluginActionParameter(pairs[ii], pairs[ii + 1], "Light"));
                    ii += 2;
                }

                _lightActionParameters = actionParameters.ToArray();
            }

            return _lightActionParameters;
        }

        /// <summary>
        /// Same pattern as AdjustCamera, but it fills LumetriColor.jsx.
        /// </summary>
        private void AdjustLumetri(String parameterName, Int32 diff)
        {
            var script = this.GetScript("LumetriColor.jsx");
            if (!String.IsNullOrEmpty(script))
            {
                script = script.Replace("{parameterName}", "\"" + parameterName + "\"")
                               .Replace("{diff}", diff.ToString());
                this.ExecuteScript(script, false);
            }
        }

        /// <summary>
        /// Two entries share the display name "HDR White" but have different match names, so they
        /// stay separate parameters.
        /// </summary>
        private PluginActionParameter[] GetLumetriActionParameters()
        {
            if (_lumetriActionParameters == null)
            {
                var actionParameters = new List<PluginActionParameter>();

                var pairs =
                    "ADBE Lumetri-0063|HDR White|ADBE Lumetri-0007|Temperature|ADBE Lumetri-0008|Tint|ADBE Lumetri-0011|Exposure|ADBE Lumetri-0012|Contrast|ADBE Lumetri-0013|Highlights|ADBE Lumetri-0014|Shadows|ADBE Lumetri-0015|Whites|ADBE Lumetri-0016|Blacks|ADBE Lumetri-0064|HDR Specular|ADBE Lumetri-0026|Intensity|ADBE Lumetri-0028|Faded Film|ADBE Lumetri-0029|Sharpen|ADBE Lumetri-0030|Vibrance|ADBE Lumetri-0031|Saturation|ADBE Lumetri-0033|Tint Balance|ADBE Lumetri-0065|HDR Range|ADBE Lumetri-0066|HDR White|ADBE Lumetri-0081|Denoise|ADBE Lumetri-0082|Blur|ADBE Lumetri-0086|HSL Secondary Temperature|ADBE Lumetri-0087|HSL Secondary Tint|ADBE Lumetri-0088|HSL Secondary Contrast|ADBE Lumetri-0089|HSL Secondary Sharpen|ADBE Lumetri-0090|HSL Secondary Saturation|ADBE Lumetri-0051|Vignette Amount|ADBE Lumetri-0052|Vignette Midpoint|ADBE Lumetri-0053|Vignette Roundness|ADBE Lumetri-0054|Vignette Feather"
                        .SplitCsv('|');

                var ii = 0;
                for (var i = 0; i < pairs.Length / 2; i++)
                {
                    actionParameters.Add(new PluginActionParameter(pairs[ii], pairs[ii + 1], "Lumetri Color"));
                    ii += 2;
                }

                _lumetriActionParameters = actionParameters.ToArray();
            }

            return _lumetriActionParameters;
        }

        public override Boolean InstallAdmin()
        {
            // The cast gives the conditional a delegate type, so either the Mac or the Windows
            // method group can be chosen.
            return this.InstallOrUninstall(true, Helpers.IsMacintosh() ? (Func<String, Boolean>)this.InstallMacPlugin : InstallWindowsPlugin);
        }

        public override Boolean UninstallAdmin()
        {
            return this.InstallOrUninstall(false, Helpers.IsMacintosh() ? (Func<String, Boolean>)this.UninstallMacPlugin : UninstallWindowsPlugin);
        }

        /// <summary>
        /// Runs the action for each plugin directory and stops at the first one that returns false
        /// or throws. It returns true only when every directory succeeds, which includes the case
        /// of zero directories.
        /// </summary>
        private Boolean InstallOrUninstall(Boolean isInstall, Func<String, Boolean> installOrUninstallAction)
        {
            var operationName = isInstall ? "Install" : "Uninstall";

            var result = false;

            try
            {
                var pluginDirectories = this.GetPluginDirectories(isInstall);

                Tracer.Trace($"{operationName}ing ({pluginDirectories.Length})");

                foreach (var pluginDirectory in pluginDirectories)
                {
                    try
                    {
                        Tracer.Trace(operationName + "ing '" + pluginDirectory + "'");
                        result = installOrUninstallAction.Invoke(pluginDirectory);
                        Tracer.Trace($"{operationName}: {result}");

                        if (!result)
                        {
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Trace($"{operationName} failed with '{pluginDirectory}'", e);

                        return result;
                    }
                }

                Tracer.Trace(operationName + "ed all");
            }
            catch (Exception e)
            {
                Tracer.Trace($"{operationName} failed", e);

                return result;
            }

            return true;
        }

        /// <summary>
        /// Install targets only the AfterEffectsVersion.None directory, while uninstall visits
        /// every other enum value. In both cases only directories that exist are returned.
        /// </summary>
        private String[] GetPluginDirectories(Boolean isInstall)
        {
            var pluginDirectories = new List<String>();

            void AddDirectory(AfterEffectsVersion afterEffectsVersion)
            {
                var pluginsDirectory = AfterEffectsHelpers.GetPluginsDirectory(afterEffectsVersion);
                if (Directory.Exists(pluginsDirectory))
                {
                    pluginDirectories.Add(pluginsDirectory);
                }
            }

            if (isInstall)
            {
                AddDirectory(AfterEffectsVersion.None);
            }
            else
            {
                foreach (AfterEffectsVersion afterEffectsVersion in EnumExtensions.GetEnumValues<AfterEffectsVersion>())
                {
                    if (afterEffectsVersion != AfterEffectsVersion.None)
                    {
                        AddDirectory(afterEffectsVersion);
                    }
                }
            }

            return pluginDirectories.ToArray();
        }

        /// <summary>
        /// The Windows plugin is always written under this fixed file name, whatever the payload
        /// resource is called.
        /// </summary>
        private String GetPluginFilePath(String pluginDirectory) => Path.Combine(pluginDirectory, "Ralvivio.aex");

        /// <summary>
        /// Copies the embedded .aex payload to the fixed file name; an exception from ExtractFile
        /// is caught by InstallOrUninstall and counts as failure.
        /// </summary>
        private Boolean InstallWindowsPlugin(String pluginDirectory)
        {
            var file = this.GetPluginFilePath(pluginDirectory);
            this.Assembly.ExtractFile(@"Zalbevan.AfterEffectsPlugin.Payload.AfterEffectsClientPlugin.aex", file);
            return true;
        }

        /// <summary>
        /// A missing file still counts as success, so uninstalling twice does not fail.
        /// </summary>
        private Boolean UninstallWindowsPlugin(String pluginDirectory)
        {
            var file = this.GetPluginFilePath(pluginDirectory);

            if (File.Exists(file))
            {
                Tracer.Trace("Deleting file '" + file + "'");
                File.Delete(file);
            }

            return true;
        }

        /// <summary>
        /// A missing directory counts as success with nothing installed. Any current bundle is
        /// removed first, then the payload zip is unpacked from a temporary directory that is
        /// disposed afterwards. Any exception, including a failed rename, returns false.
        /// </summary>
        private Boolean InstallMacPlugin(String pluginDirectory)
        {
            if (!Directory.Exists(pluginDirectory))
            {
                return true;
            }

            var pluginPath = Path.Combine(pluginDirectory, PluginFileNameMac);
            var oldPluginPath = Path.Combine(pluginDirectory, PluginFileNameMacOld);

            this.UninstallMacPlugin(pluginDirectory);

            try
            {
                using (var tempDirectory = new TemporaryDirectory())
                {
                    var tempFilePath = Path.Combine(tempDirectory.DirectoryPath, "Ralvivio.plugin.zip");
                    this.Assembly.ExtractFile("Zalbevan.AfterEffectsPlugin.Payload.AfterEffectsClientPlugin.plugin.zip", tempFilePath);

                    ZipFile.ExtractToDirectory(tempFilePath, pluginDirectory);

                    // The archive unpacks to the old bundle name, and this rename gives it the
                    // name that UninstallMacPlugin later deletes.
                    Directory.Move(oldPluginPath, pluginPath);
                }

                // "__MACOSX" and ".DS_Store" are metadata left by macOS archiving, removed so that
                // only the bundle remains in the plugin folder.
                var deleteDir = Path.Combine(pluginDirectory, "__MACOSX");

                if (Directory.Exists(deleteDir))
                {
                    Directory.Delete(deleteDir, true);
                }

                var deleteFile = Path.Combine(pluginDirectory, ".DS_Store");
                if (File.Exists(deleteFile))
                {
                    File.Delete(deleteFile);
                }

                Tracer.Trace("Installed");
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Recursively deletes the bundle with the current name only; a bundle still under
        /// PluginFileNameMacOld is left in place, and a missing bundle still returns true.
        /// </summary>
        private Boolean UninstallMacPlugin(String pluginDirectory)
        {
            var pluginPath = Path.Combine(pluginDirectory, PluginFileNameMac);

            if (Directory.Exists(pluginPath))
            {
                Tracer.Trace("Deleting file '" + pluginPath + "'");
                Directory.Delete(pluginPath, true);
            }

            Tracer.Trace("Uninstalled");

            return true;
        }

        /// <summary>
        /// Collects every embedded resource under the Scripts prefix that ends in ".jsx"; it must
        /// run before any GetScript call, which Load ensures.
        /// </summary>
        private void LoadScriptsCollection()
        {
            var scriptsFolderAssemblyPath = "Zalbevan.AfterEffectsPlugin.Scripts.";

            var scripts = this.Assembly.GetManifestResourceNames().Where(r =>
                                                                             r.StartsWith(scriptsFolderAssemblyPath) &&
                                                                             r.EndsWith(".jsx"));

            foreach (var scriptPath in scripts)
            {
                // Keys are the resource names with the namespace prefix cut off. For example,
                // "Zalbevan.AfterEffectsPlugin.Scripts.AdjustCamera.jsx" becomes
                // "AdjustCamera.jsx". Add throws if two resources map to the same key.
                _scriptsCollection.Add(scriptPath.Substring(scriptsFolderAssemblyPath.Length), GetScriptFromFile(scriptPath));
            }

            // Returns null when the stream is missing; that null is still stored under its key,
            // and GetScript later warns about it.
            String GetScriptFromFile(String scriptPath)
            {
                using (var stream = this.Assembly.GetManifestResourceStream(scriptPath))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            return reader.ReadToEnd();
                        }
                    }

                    Tracer.Warning($"Script file '{scriptPath}' not found");
                    return null;
                }
            }
        }

        /// <summary>
        /// An unknown file name makes the dictionary indexer throw KeyNotFoundException, while a
        /// known name with null or empty text only logs a warning. Callers skip execution when the
        /// result is null or empty.
        /// </summary>
        private String GetScript(String scriptFileName)
        {
            var script = _scriptsCollection[scriptFileName];

            if (String.IsNullOrEmpty(script))
            {
                Tracer.Warning($"Script '{scriptFileName}' not found");
            }

            return script;
        }

        /// <summary>
        /// Returns null when the application is not running, the reply when responseRequired is
        /// true, and "" after a send that does not wait for a reply.
        /// </summary>
        private String ExecuteScript(String script, Boolean responseRequired, Int32 millisecondsTimeout = 5000)
        {
            if (!this.ClientApplication.IsRunning())
            {
                Tracer.Warning("Application is not running");
                return null;
            }

            // Turns the script into one line: "a\r\nb" becomes "a  b" and then "a b". The
            // double-space Replace runs once, so four spaces become two. With line breaks removed,
            // a // comment in a script would swallow all text after it.
            var str = script.Replace('\r', ' ').Replace('\n', ' ').Replace("  ", " ");
            if (responseRequired)
            {
                var response = _pluginCommunication.SendAndReceive("Script|" + str, millisecondsTimeout);
                return response;
            }

            _pluginCommunication.Send("Script|" + str);
            return "";
        }

        /// <summary>
        /// The parameter name is inserted without quotes, and null becomes empty. The value
        /// reaching this method is the match name after ':' in the id.
        /// </summary>
        private void AdjustTransform(String parameterName, Int32 diff)
        {
            var script = this.GetScript("AdjustTransform.jsx");
            if (!String.IsNullOrEmpty(script))
            {
                script = script.Replace("{parameterName}", (parameterName ?? ""))
                               .Replace("{diff}", diff.ToString());
                this.ExecuteScript(script, false);
            }
        }

        /// <summary>
        /// Each id carries the multiplier "1:" before the match name, which ApplyAdjustment
        /// multiplies into diff. The trailing '|' is handled by the pairs.Length / 2 loop bound.
        /// </summary>
        private PluginActionParameter[] GetTransformActionParameters()
        {
            if (_transformActionParameters == null)
            {
                var actionParameters = new List<PluginActionParameter>();

                var pairs =
                    "1:ADBE Anchor Point X|Anchor Point X|1:ADBE Anchor Point Y|Anchor Point Y|1:ADBE Anchor Point Z|Anchor Point Z|1:ADBE Position X|Position X|1:ADBE Position Y|Position Y|1:ADBE Position Z|Position Z|1:ADBE Scale|Scale|1:ADBE Scale X|Scale X|1:ADBE Scale Y|Scale Y|1:ADBE Scale Z|Scale Z|1:ADBE Orientation X|Orientation X|1:ADBE Orientation Y|Orientation Y|1:ADBE Orientation Z|Orientation Z|1:ADBE Rotate X|Rotation X|1:ADBE Rotate Y|Rotation Y|1:ADBE Rotate Z|Rotation Z|1:ADBE Opacity|Opacity|"
                        .SplitCsv('|');

                var ii = 0;
                for (var i = 0; i < pairs.Length / 2; i++)
                {
                    actionParameters.Add(new PluginActionParameter(pairs[ii], pairs[ii + 1], "Transform"));
                    ii += 2;
                }

                _transformActionParameters = actionParameters.ToArray();
            }

            return _transformActionParameters;
        }
    }
}
