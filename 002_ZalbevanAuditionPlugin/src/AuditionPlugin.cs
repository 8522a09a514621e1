/*
 * Adds Audition-specific actions to the control surface plugin. GetActionParameterValues lists the
 * ids for each action name, and RunCommand or ApplyAdjustment later receives the chosen id and
 * routes it to a handler. Track property toggles and CEP commands are built as script strings and
 * run through SendCepScript. Channel states and fader moves go through a MixerChannels instance.
 * Load hands that instance the connection and subscribes handlers that clear or refill its channel
 * cache on background tasks. Parameter lists are built on first request and kept in fields
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zalbevan.AuditionPlugin
{
    public class AuditionPlugin : ControlSurfacePlugin
    {
        #region Adobe Audition Track Properties

        /// <summary>
        /// Built once by GetToggleTrackPropertyParameters and returned on every later call.
        /// </summary>
        private PluginActionParameter[] _toggleTrackPropertyParameters;

        private PluginActionParameter[] GetToggleTrackPropertyParameters()
        {
            if (null == _toggleTrackPropertyParameters)
            {
                var trackPropertyParameters = new List<PluginActionParameter>();
                // Each property yields eight entries, 40 in all: "0_<property>" for the master
                // track and "1_<property>" to "7_<property>" for tracks 1 through 7.
                var trackProperties = new[] { "armed", "mute", "selected", "solo", "visible" };
                foreach (var trackProperty in trackProperties)
                {
                    var trackPropertyDisplay = trackProperty.FirstCharToUpper();
                    trackPropertyParameters.Add(new PluginActionParameter("0_" + trackProperty, "Toggle master track '" + trackPropertyDisplay + "' property", "Zalbevan Extras / Track Properties"));
                    for (var trackNumber = 1; trackNumber < 8; ++trackNumber)
                    {
                        trackPropertyParameters.Add(new PluginActionParameter($"{trackNumber}_{trackProperty}", $"Toggle track {trackNumber} '{trackPropertyDisplay}' property", "Zalbevan Extras / Track Properties"));
                    }
                }

                _toggleTrackPropertyParameters = trackPropertyParameters.ToArray();
            }

            return _toggleTrackPropertyParameters;
        }

        private void ToggleTrackProperty(String parameter)
        {
            var parameters = parameter.SplitCsv('_');
            // The id must split into a numeric track number and a property name, e.g. "3_solo"
            // gives 3 and "solo". Anything else is logged and nothing is sent.
            if (2 != parameters.Length || !Int32.TryParse(parameters[0], out var trackNumber))
            {
                Tracer.Warning("Invalid parameter: '" + parameter + "'");
                return;
            }

            // The script leaves without changing anything when the document has no tracks, when
            // the index is at or past length, or when the track is missing.
            var script = @"
function toggleTrackProperty(trackIndex, propertyName)
{
    var tracks = app.activeDocument.audioTracks;
    if (!tracks)
        return;

    if (trackIndex >= tracks.length)
        return;
    
    var track = trackIndex < 0 ? tracks.masterTrack : tracks[trackIndex];
    if (!track)
        return;

    track[propertyName] = !track[propertyName];
}

toggleTrackProperty(" + trackNumber + @" - 1, '" + EscapeScriptString(parameters[1]) + @"');
";
            // The script subtracts one from the track number, so "3_solo" toggles audioTracks[2]
            // and "0_mute" gives -1, which selects the master track. The property name is escaped
            // because it sits inside a single-quoted literal.
            SendCepScript(script);
        }
        #endregion

        #region Adobe Audition CEP commands

        private PluginActionParameter[] _cepCommandsParameters;
        private bool _cepCommandsParametersRead;

        private PluginActionParameter[] GetCepCommandsParameters()
        {
            // Passes a cache key, the read flag and the array by ref for GetCachedParameters to
            // fill, the reader that runs the listing script, and the parser for its reply.
            return GetCachedParameters("CepCommands", ref _cepCommandsParametersRead, ref _cepCommandsParameters, ReadCepCommandsParameters, ParseCepCommands);
        }

        private String ReadCepCommandsParameters()
        {
            // The script collects each application property whose name starts with COMMAND_ and
            // returns one line per property as name|value|help text. The value is the command
            // string that ExecuteCepCommand later passes to invokeCommand.
            var script = @"
var commands = '';
var propRef = Application.reflect.properties;

for (var p = 0; p<propRef.length; p++)
{
    var propName = propRef[p].name;
    
    if (0 == propName.indexOf('COMMAND_'))
    {
        var txt = Application[propName];
        var description = propRef[p].help;
        commands += propName + '|' + txt + '|' + description + '\n';
    }
}

commands;
";

            return SendCepScript(script);
        }

        private PluginActionParameter[] ParseCepCommands(String commandsString)
        {
            var commandLines = commandsString.SplitCsv('\n');

            var commandParameters = new List<PluginActionParameter>();

            foreach (var commandLine in commandLines)
            {
                // A line that does not split into exactly three fields is logged and skipped.
                var items = commandLine.Trim().SplitCsv('|');
                if (items.Length != 3)
                {
                    Tracer.Warning("Invalid command line '" + commandLine + "'");
                    continue;
                }

                // The second field, the command string, becomes the parameter id and is also the
                // source of both labels.
                var commandName = items[1];

                var commandNameDotIndex = commandName.IndexOf('.');

                // A command with a dot after its first character is split at the first dot, so
                // "Edit.SelectAll" gives group "Edit" and name "SelectAll", each passed through
                // SplitWords. Without such a dot, the whole string is the name and the group is
                // "CEP Commands"; underscores in the name then become spaces.
                var displayName = commandNameDotIndex > 0 ? commandName.Substring(commandNameDotIndex + 1).SplitWords() : commandName;
                var displayGroup = commandNameDotIndex > 0 ? commandName.Substring(0, commandNameDotIndex).SplitWords() : "CEP Commands";

                commandParameters.Add(new PluginActionParameter(commandName, displayName.Replace('_', ' '), displayGroup));
            }

            Tracer.Trace($"{commandParameters.Count} commands parsed");
            return commandParameters.ToArray();
        }

        private String ExecuteCepCommand(String commandName)
        {
            // The command string is escaped before it is placed in the single-quoted literal, and
            // the script's reply is returned to the caller.
            var script = "app.invokeCommand('" + EscapeScriptString(commandName) + "');";

            return SendCepScript(script);
        }

        private static String EscapeScriptString(String value)
        {
            if (value == null)
            {
                return String.Empty;
            }

            // Backslashes are doubled first so that the backslashes added by the later escapes are
            // not doubled again. For example, a'b becomes a\'b and a line feed becomes \n. A null
            // value yields an empty literal.
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }
        #endregion

        #region Administration defaults

        public override Boolean InstallAdmin()
        {
            // If InstallCepPanel fails, && skips the second install. Either failure leads to both
            // uninstall calls below, so a partial install is undone.
            if (InstallCepPanel() && InstallControlSurfacePlugin())
            {
                return true;
            }

            // Roll back
            UninstallControlSurfacePlugin();
            UninstallCepPanel();

            return false;
        }

        public override Boolean UninstallAdmin()
        {
            // Returns true whatever the two uninstall calls do.
            UninstallControlSurfacePlugin();
            UninstallCepPanel();

            return true;
        }
        #endregion

        #region Mixer Channel State Flags

        /// <summary>
        /// Holds the channel cache that the mixer commands and the fader adjustment read and
        /// update.
        /// </summary>
        private MixerChannels _mixerChannels = new MixerChannels();
        #endregion

        public AuditionPlugin()
        {
        }

        public override void Load()
        {
            base.Load();
            _mixerChannels.Init(ControlSurfaceConnection);

            // On each connection, the channel cache is refilled on a background task, so the event
            // handler does not wait for the mixer request.
            ControlSurfaceConnection.Connected += (s, e) =>
            {
                _ = Task.Factory.StartNew(() =>
                {
                    ProcessControlSurfaceEvents("UpdateMixerChannels");
                });
            };

            // Every message from the control surface is handled on its own task, so handlers may
            // run alongside each other and alongside the connection refresh.
            ControlSurfaceConnection.EventReceived += (s, e) =>
            {
                _ = Task.Factory.StartNew(() =>
                {
                    ProcessControlSurfaceEvents(e.Message);
                });
            };
        }

        public override void Unload()
        {
            base.Unload();
        }

        public void ProcessControlSurfaceEvents(String message)
        {
            try
            {
                var param = message.SplitCsv('|');
                var eventName = param[0];

                // The event name is the first '|'-separated field. Any name other than the two
                // below is logged and ignored.
                switch (eventName)
                {
                    case "ResetMixerChannels": _mixerChannels.Reset(); break;
                    case "UpdateMixerChannels": _mixerChannels.Update(); break;
                    default: Tracer.Warning("Unknown event '" + message + "'"); break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or from the mixer request inside Update are logged here,
                // because the tasks that call this method discard their results.
                Tracer.Error("Error processing event", ex);
            }
        }

        public override void RunCommand(String commandName, String parameter)
        {
            // The parameter is an id from the matching GetActionParameterValues list. Unknown
            // command names go to the base plugin.
            switch (commandName)
            {
                case "CepCommands": ExecuteCepCommand(parameter); break;
                case "ToggleChannelState": _mixerChannels.ToggleChannelState(parameter); break;
                case "ToggleTrackProperty": ToggleTrackProperty(parameter); break;
                case "ResetChangeChannelFaderValue": _mixerChannels.ResetChannelFaderValue(parameter); break;
                default: base.RunCommand(commandName, parameter); break;
            }
        }

        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
            // Only the fader adjustment is handled here, and diff is passed to MixerChannels
            // unchanged.
            if (adjustmentName == "ChangeChannelFaderValue")
            {
                _mixerChannels.ChangeChannelFaderValue(parameter, diff);
                return;
            }

            base.ApplyAdjustment(adjustmentName, parameter, diff);
        }

        public override PluginActionParameter[] GetActionParameterValues(string actionName)
        {
            // These action names match those in RunCommand and ApplyAdjustment, so the id the user
            // picks from a list comes back as that method's parameter.
            switch (actionName)
            {
                case "CepCommands": return GetCepCommandsParameters();
                case "ToggleChannelState": return _mixerChannels.GetToggleChannelStateParameters();
                case "ToggleTrackProperty": return GetToggleTrackPropertyParameters();
                case "ChangeChannelFaderValue": return _mixerChannels.GetChangeChannelFaderValueParameters();
                default: return base.GetActionParameterValues(actionName);
            }
        }
    }
}
