/*
 * Turns named commands and adjustments with string parameters into AbletonCommand objects and
 * passes them to the sender's Send, so no reply is awaited. Commands in the first group take every
 * parameter as a number, toggles take a number and an argument, and other commands pass their
 * parameters as Args. Adjustments scale a parsed step by the diff, send cue seeking as
 * "jump_to_next_cue", or send the diff itself as the value. A parameter that fails to parse drops
 * the whole command with a warning.
 */
using System;
using System.Text.RegularExpressions;

namespace Zalbevan.AbletonPlugin
{
    public class CommandManager : ICommandManager
    {
        private readonly IAbletonCommandSender _commandSender;

        public CommandManager(IAbletonCommandSender abletonCommandSender)
        {
            this._commandSender = abletonCommandSender;
        }

        public void RunCommand(String commandName, String[] parameters)
        {
            if (this._commandSender == null)
            {
                throw new Exception("Ableton command sender not initialized");
            }

            var command = new AbletonCommand(commandName);
            
            switch (commandName)
            {
                case "bounce selection":
                case "bounce in place":
                case "back to arranger":
                case "arrangement_record":
                case "capture_midi":
                case "jump_to_prev_cue":
                case "jump_to_next_cue":
                case "demo":
                case "copy":
                case "paste":
                case "redo":
                case "undo":
                {
                    // Null parameters send nothing, while an empty array sends the command with
                    // empty Values.
                    if (parameters == null)
                    {
                        return;
                    }

                    command.Values = new float[parameters.Length];
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        // One bad parameter cancels the command, e.g. ["1", "x"] sends nothing.
                        var param = ParseSingle(parameters[i]); 
                        if (!param.HasValue)
                        {
                            return;
                        }

                        command.Values[i] = param.Value;
                    }
                    break;
                }
                case "toggle perform mode":
                case "auto_arm":
                case "record_mode":
                {
                    // Expects exactly a number then an argument, e.g. ["1", "Track 2"] gives
                    // Values [1] and Args ["Track 2"].
                    if (!CheckNumberOfParameters(expectedNumberOfParameters: 2))
                    {
                        return;
                    }

                    var param = ParseSingle(parameters[0]);
                    if (!param.HasValue)
                    {
                        return;
                    }
                    command.Args = new String[] { parameters[1] };
                    command.Values = new float[] { param.Value };
                    break;
                }
                default:
                {
                    command.Args = parameters;
                    break;
                }
            }

            this._commandSender.Send(command);

            Boolean CheckNumberOfParameters(Int32 expectedNumberOfParameters)
            {
                // With null parameters the lengths compare as unequal, so it warns and returns
                // false.
                if (parameters?.Length != expectedNumberOfParameters)
                {
                    Tracer.Warning($"Cannot run command with {expectedNumberOfParameters} expected parameters, got {parameters?.Length} instead");
                    return false;
                }

                return true;
            }
        }
        
        public void ApplyAdjustment(String adjustmentName, String[] parameters, Int32 diff)
        {
            var command = new AbletonCommand(adjustmentName);
            switch (adjustmentName)
            {
                case "Set track volume":
                case "Set master volume":
                case "Set metronome volume":
                case "Seek cue":
                case "Set track panning":
                case "bpm_fine":
                case "bpm_coarse":
                {
                    // Expects at least two parameters: a step in the first and an argument in the
                    // second.
                    var parameter = ParseSingle(parameters[0]);
                    if (!parameter.HasValue)
                    {
                        return;
                    }

                    command.Args = new[] { parameters[1] };
                    // The step is scaled by the diff, e.g. step "0.5" and diff -3 give -1.5; Send
                    // then sums this into any pending command that AbletonCommand.Equals matches.
                    command.Values = new[] { parameter.Value * diff };
                    break;
                }
                case "Seek cue next/prev":
                {
                    // Here the diff comes first and "Seek cue" second, while seek_btoe sends them
                    // in the opposite order.
                    this._commandSender.Send(new AbletonCommand("jump_to_next_cue", new[] { diff.ToString(), "Seek cue" }));
                    return;
                }
                case "seek_btoe":
                {
                    this._commandSender.Send(new AbletonCommand("jump_to_next_cue", new[] { "Seek cue", diff.ToString() }));
                    return;
                }
                default:
                {
                    // The folders' and wheel tools' adjustments go out with the parameters as Args
                    // and the diff as the value.
                    command.Args = parameters;
                    // The integer diff becomes the single value, e.g. -2 becomes -2.0.
                    command.Values = new[] { (Single)diff };
                    break;
                }
            }
            this._commandSender.Send(command);
        }

        private static Single? ParseSingle(String singleString)
        {
            // Runs of whitespace and '#' are removed before parsing, so "# 1 5" is parsed as "15".
            if (StringExtensions.TryParseSingle(Regex.Replace(singleString, @"(\s+|#+)", ""), out var value))
            {
                return value;
            }

            Tracer.Warning("Cannot parse <" + singleString + "> as a single value");
            return null;
        }
    }
}
