/*
 * Keeps a folder of buttons and encoders in step with the active layer reported by the plugin. On
 * each ActiveLayerChanged event, the handler rebuilds two maps from the LayerInfo: one of commands
 * and one of adjustments. Each map is keyed by action parameter and turned into the action-name
 * lists that the base class reads through the Get…ActionNames overrides. Every adjustment yields a
 * rotate action and a press action whose parameter carries the resetEncoder prefix, so pressing an
 * encoder applies that adjustment with a zero diff. RunCommand and ApplyAdjustment split an
 * optional hasParameter argument off the parameter and forward to the plugin, and the display-name
 * overrides index the two current maps. The handler is attached only between Load and Unload, so
 * the lists stay empty until a layer change arrives after Load.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    using CommandPatterns;

    using System;
    using System.Collections.Generic;
    using System.Linq;

    // This dynamic folder collects all commands that act on an active layer

    public class LayerPropertiesDynamicFolder : PluginDynamicFolder
    {
        /// <summary>
        /// Static, so every instance of this folder shares one lock; the commands and adjustments
        /// for one layer event are rebuilt as a unit before another event's rebuild can start.
        /// </summary>
        private static readonly Object ActionListLock = new Object();
        /// <summary>
        /// Marks an action parameter that carries an argument after a ':'; ParseActionParameter
        /// splits only parameters that begin with this text.
        /// </summary>
        private const String HasParameterPrefix       = "hasParameter";
        /// <summary>
        /// Prepended to an adjustment key to form the encoder-press action; RunCommand and
        /// GetCommandDisplayName strip it by length to get the adjustment key back.
        /// </summary>
        private const String ResetEncoderPrefix       = "resetEncoder";

        /// <summary>
        /// Readonly lists that UpdateAdjustments clears and refills in place, one entry per
        /// adjustment key, so both lists always have the same count and order.
        /// </summary>
        private readonly List<String>         _encoderPressActions;
        private readonly List<String>         _encoderRotateActions;

        /// <summary>
        /// Replaced by a new list on every command change rather than refilled; the getter hands
        /// out whichever list is current when it is called.
        /// </summary>
        private List<String>                  _buttonPressActions;
        /// <summary>
        /// Replaced wholesale by UpdateAdjustments; its keys are the base names behind both encoder
        /// lists, and both display-name lookups for adjustments index it directly.
        /// </summary>
        private Dictionary<String, String>    _layerAdjustments; // Action Parameter => Display Name
        /// <summary>
        /// Replaced wholesale by UpdateCommands; GetCommandDisplayName indexes it for every button
        /// action that lacks the reset prefix.
        /// </summary>
        private Dictionary<String, String>    _layerCommands;    // Action Parameter => Display Name

        /// <summary>
        /// Starts every collection empty, so the getters return no actions and the first
        /// DictionaryEqual comparison has a non-null map before any layer event arrives.
        /// </summary>
        public LayerPropertiesDynamicFolder()
        {
            this.DisplayName       = Resources.LayerPropertiesFolderDisplayName;
            this.GroupName         = Resources.LayerPropertiesFolderGroupName;
            this._layerCommands    = new Dictionary<String, String>();
            this._layerAdjustments = new Dictionary<String, String>();
            this._encoderPressActions  = new List<String>();
            this._encoderRotateActions  = new List<String>();
            this._buttonPressActions   = new List<String>();
        }

        /// <summary>
        /// Attaches the layer-change handler and returns the base result; the cast throws
        /// InvalidCastException if the hosting plugin is not a PhotoshopPlugin.
        /// </summary>
        public override Boolean Load()
        {
            ((PhotoshopPlugin)this.Plugin).ActiveLayerChanged += this.OnActiveLayerChanged;
            return base.Load();
        }

        /// <summary>
        /// Detaches the same handler, so later layer changes no longer rebuild this folder; the
        /// lists keep their last contents.
        /// </summary>
        public override Boolean Unload()
        {
            ((PhotoshopPlugin)this.Plugin).ActiveLayerChanged -= this.OnActiveLayerChanged;
            return base.Unload();
        }

        #region Command and Adjustment Registration

        /// <summary>
        /// Returns the live list field, so after UpdateAdjustments refills it in place, any holder
        /// of this enumerable sees the new names.
        /// </summary>
        public override IEnumerable<String> GetEncoderPressActionNames() => this._encoderPressActions;

        public override IEnumerable<String> GetEncoderRotateActionNames() => this._encoderRotateActions;

        /// <summary>
        /// Returns the list object current at call time; UpdateCommands swaps the field and then
        /// raises ButtonActionNamesChanged, so the names are fetched again.
        /// </summary>
        public override IEnumerable<String> GetButtonPressActionNames() => this._buttonPressActions;

        #endregion

        #region Command and Adjustment Running

        /// <summary>
        /// Routes a press: Undo is matched on the parsed name first, a reset-prefixed parameter
        /// becomes an adjustment with diff 0, and everything else goes to Plugin.RunCommand.
        /// Example: "resetEncoder" + K does not start with hasParameter, so commandArgument is
        /// empty and the call becomes ApplyAdjustment(K, "", 0).
        /// </summary>
        public override void RunCommand(String actionParameter)
        {
            var (commandName, commandArgument) = ParseActionParameter(actionParameter);

            if (commandName == Commands.Undo)
            {
                this.Plugin.RunCommand(Commands.Undo, commandArgument);
            }
            else if (actionParameter.StartsWith(ResetEncoderPrefix))
            {
                // Strips the prefix from the raw parameter rather than from commandName, so the
                // key passed on is exactly the key stored in _layerAdjustments.
                this.Plugin.ApplyAdjustment(actionParameter.Remove(0, ResetEncoderPrefix.Length), commandArgument, 0);
            }
            else
            {
                // The name keeps the hasParameter prefix when one is present; only the text after
                // the ':' is split off as the argument.
                this.Plugin.RunCommand(commandName, commandArgument);
            }
        }

        /// <summary>
        /// Encoder rotation parses the rotate parameter the same way as commands and forwards the
        /// signed diff to the plugin unchanged.
        /// </summary>
        public override void ApplyAdjustment(String actionParameter, Int32 diff)
        {
            var (adjustmentName, adjustmentArgument) = ParseActionParameter(actionParameter);

            this.Plugin.ApplyAdjustment(adjustmentName, adjustmentArgument, diff);
        }

        #endregion

        #region Action Name Construction

        /// <summary>
        /// Reset-prefixed parameters are looked up among the adjustments, so a press action shows
        /// the same name as its rotation. All other parameters must be keys of _layerCommands,
        /// because the dictionary indexer throws KeyNotFoundException for a missing key.
        /// </summary>
        public override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize)
        {
            if (actionParameter.StartsWith(ResetEncoderPrefix))
            {
                // If it has the prefix it is the reset command
                // We can get the display name from the adjustments dictionary
                var baseActionParameter = actionParameter.Remove(0, ResetEncoderPrefix.Length);
                return this._layerAdjustments[baseActionParameter];
            }

            return this._layerCommands[actionParameter];
        }

        /// <summary>
        /// The lookup succeeds only for keys of the current adjustments map; the indexer throws
        /// KeyNotFoundException otherwise.
        /// </summary>
        public override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => this._layerAdjustments[actionParameter];

        #endregion

        #region Dynamic Actions Update

        /// <summary>
        /// Runs for each ActiveLayerChanged. A null layerInfo produces empty maps, so a folder that
        /// had actions is emptied.
        /// </summary>
        private void OnActiveLayerChanged(Object sender, LayerInfo layerInfo)
        {
            lock (ActionListLock) // We need to avoid a race condition between the two update methods
            {
                // Commands are rebuilt before adjustments, and each update raises its own change
                // notification only when its own map differs.
                this.UpdateCommands(layerInfo);
                this.UpdateAdjustments(layerInfo);
            }
        }

        // Change Notification

        private void UpdateAdjustments(LayerInfo layerInfo)
        {
            // Get all available adjustments for the current layer
            var layerAdjustments = GetLayerAdjustments(layerInfo);

            // Check if anything has actually changed
            if (PsHelpers.DictionaryEqual(layerAdjustments, this._layerAdjustments))
            {
                // Returning here leaves both encoder lists untouched and raises no
                // EncoderActionNamesChanged, so a layer with the same adjustment set causes no
                // refresh.
                return; // Nothing to update
            }

            // The map is swapped before the lists are refilled, so display-name lookups triggered
            // by the notification below resolve against the new keys.
            this._layerAdjustments = layerAdjustments;

            // Cleared in place because the fields are readonly and the getters may already have
            // handed them out.
            this._encoderRotateActions.Clear();
            this._encoderPressActions.Clear();
            foreach (var layerCommand in this._layerAdjustments)
            {
                // Each adjustment key gets a press action built from the reset prefix plus the
                // key; CreateCommandName makes it a command, so it is dispatched through
                // RunCommand.
                this._encoderPressActions.Add(this.CreateCommandName(ResetEncoderPrefix + layerCommand.Key));
                // Uses the same key wrapped as an adjustment name, so rotation reaches
                // ApplyAdjustment with the key unchanged.
                this._encoderRotateActions.Add(this.CreateAdjustmentName(layerCommand.Key));
            }

            // Raised only after both lists are complete, so listeners never see one list filled
            // and the other still empty.
            this.EncoderActionNamesChanged();
        }

        private void UpdateCommands(LayerInfo layerInfo)
        {
            // Get all available commands for the current layer
            var layerCommands = GetLayerCommands(layerInfo);

            // Check if anything has actually changed
            if (PsHelpers.DictionaryEqual(layerCommands, this._layerCommands))
            {
                return; // Nothing to update
            }

            // The map is swapped first, so GetCommandDisplayName sees the new keys when this
            // notification leads to name lookups.
            this._layerCommands = layerCommands;
            // Builds one button per command key, in the map's insertion order; a new list object
            // replaces the old one.
            this._buttonPressActions = this._layerCommands.Select(a => this.CreateCommandName(a.Key)).ToList();
            this.ButtonActionNamesChanged();
        }

        #endregion

        #region Layer Commands

        /// <summary>
        /// Builds the button commands for a layer from a per-kind set chosen in the switch, then
        /// adds mask commands for any kind. Example: a pixel layer with a filter mask gets the two
        /// transform commands, two pixel commands and EditMask, five in all. Dictionary.Add throws
        /// ArgumentException on a key already present, so every key added here must differ from the
        /// earlier ones.
        /// </summary>
        private static Dictionary<String, String> GetLayerCommands(LayerInfo layerInfo)
        {
            var commands = new Dictionary<String, String>();

            if (layerInfo == null)
            {
                // A null input yields an empty map, which UpdateCommands turns into an empty
                // button list.
                return commands;
            }

            switch (layerInfo.LayerKind)
            {
                case LayerKind.Pixel:
                    // Pixel, text, vector and smart-object layers all include the two entries from
                    // GetTransformCommands.
                    commands.AddRange(GetTransformCommands());
                    commands.Add(Resources.Layer_pixelCommand, Resources.Tooltip_pixelCommand);
                    commands.Add(Resources.Layer_pixelCommand2, Resources.Tooltip_pixelCommand2);
                    break;

                case LayerKind.Adjustment:
                    // What is added depends entirely on the adjustment's Name and, for some names,
                    // on its Details JSON.
                    commands.AddRange(GetAdjustmentLayerCommands(layerInfo.Adjustment));
                    break;

                case LayerKind.Text:
                    commands.AddRange(GetTransformCommands());
                    commands.Add($"{Resources.TextAdjustments}{Resources.Left}", $"{Resources.TextAdjustments}{Resources.AlignLeft}");
                    commands.Add(Resources.TextAdjustmentsCenter, $"{Resources.TextAdjustments}{Resources.AlignCenter}");
                    commands.Add($"{Resources.TextAdjustments}{Resources.Right}", $"{Resources.TextAdjustments}{Resources.AlignRight}");
                    break;

                case LayerKind.Vector:
                    commands.AddRange(GetTransformCommands());
                    // Eight fixed entries are appended after the transform pair.
                    commands.AddRange(new Dictionary<String, String>
                    {
                        [Resources.LayerProperties_FilterMask]     = Resources.LayerProperties_Toggle_filter_mask,
                        [Resources.LayerProperties_Fill]           = Resources.LayerProperties_Delete_selected_layers,
                        [Resources.LayerProperties_Reveal]         = Resources.LayerProperties_Reveal_all,
                        [Resources.LayerProperties_ToCurrent]      = Resources.LayerProperties_Invert,
                        [Resources.LayerProperties_InvertMask]     = Resources.LayerProperties_Apply,
                        [Resources.LayerProperties_ApplyMask]      = Resources.LayerProperties_Apply_Mask,
                        [Resources.LayerProperties_Add]            = Resources.LayerProperties_Add_to_Selection_Current_Shape,
                        [Resources.LayerProperties_Subtract]       = Resources.LayerProperties_Subtract_From_Selection_Current_Shape,
                    });
                    break;

                case LayerKind.SmartObject:
                    commands.AddRange(GetSmartObjectCommands(layerInfo.SmartObjectDetails));
                    break;

                case LayerKind.Group:
                    // An artboard group gets only the artboard command; the vector-mask pair is
                    // considered only when ArtboardEnabled is false. A group with neither property
                    // gets nothing from this case.
                    if (layerInfo.ArtboardEnabled)
                    {
                        commands.Add(Resources.CommandsNewArtboardFromSelectedLayers, Resources.NewArtboardLayoutTooltip);
                    }
                    else if (layerInfo.HasVectorMask)
                    {
                        commands.AddRange(new Dictionary<String, String>
                        {
                            [Resources.LayerProperties_Link]        = Resources.LayerProperties_Link_Ungroup,
                            [Resources.LayerProperties_Unlink]      = Resources.LayerProperties_Ungroup_Delete,
                        });
                    }
                    break;

                // The kinds listed here contribute nothing from the switch and, unlike unknown
                // kinds, log no warning; the mask commands below still apply.
                case LayerKind.Any:
                case LayerKind.Video:
                case LayerKind.ThreeD:
                case LayerKind.Gradient:
                case LayerKind.Pattern:
                case LayerKind.SolidColor:
                case LayerKind.Background:
                case LayerKind.GroupEnd:
                    break;

                default:
                    // A kind not named in the switch is logged through Tracer.Warning and then
                    // treated like the listed kinds, still reaching the mask checks.
                    Tracer.Warning(String.Format(Resources.UnsupportedLayerType, layerInfo.LayerKind));
                    break;
            }

            // Checked after the switch, so a layer of any kind with a filter mask gets this
            // command, appended after the kind-specific ones.
            if (layerInfo.HasFilterMask)
            {
                commands.Add(Resources.LayerProperties_EditMask, Resources.LayerProperties_EditMask_help);
            }

            // A group with a vector mask and no artboard therefore ends up with Link, Unlink and
            // this edit command.
            if (layerInfo.HasVectorMask)
            {
                commands.Add(Resources.LayerProperties_EditVectorMask, Resources.LayerProperties_EditVectorMask_help);
            }

            return commands;
        }

        /// <summary>
        /// Builds a new map on every call, so callers can extend the result without touching
        /// another layer's map.
        /// </summary>
        private static Dictionary<String, String> GetTransformCommands() =>
            new Dictionary<String, String>
            {
                [Resources.Layer_nextLayer]     = Resources.Tooltip_nextLayer,
                [Resources.Layer_previousLayer] = Resources.Tooltip_previousLayer,
            };

        /// <summary>
        /// Compares adjustment.Name with resource strings in order; the first guard that matches
        /// wins, and a name that matches none returns an empty map.
        /// </summary>
        private static Dictionary<String, String> GetAdjustmentLayerCommands(AdjustmentInfo adjustment)
        {
            switch (adjustment.Name)
            {
                case String name when name == Resources.Hue_Saturation: return new Dictionary<String, String>
                {
                    [Resources.LayerProperties_Colorize] = Resources.HueSaturationColorize,
                };
                case String name when name == Resources.Gradient_Map:
                    // Without Details, the gradient form and the stop counts are unknown, so no
                    // gradient-map commands are offered at all.
                    if (String.IsNullOrEmpty(adjustment.Details))
                    {
                        return new Dictionary<String, String>();
                    }

                    // Details is JSON deserialized into GradientMapAdjustmentDetails, which
                    // supplies the form and the stop counts used further on.
                    return GetGradientMapCommands(JsonHelpers.DeserializeObject<GradientMapAdjustmentDetails>(adjustment.Details));
                case String name when name == Resources.Curves:
                    // Without point data, Curves still offers one reset command; with data, that
                    // entry gives way to per-channel point commands.
                    if (String.IsNullOrEmpty(adjustment.Details))
                    {
                        return new Dictionary<String, String>
                        {
                            [$"{Resources.Curves}|{Resources.Left}"] = $"{Resources.Curves}{Resources.CommandReset}",
                        };
                    }

                    // Here Details is a JSON array with one element per channel curve.
                    return GetCurvesCommands(JsonHelpers.DeserializeObject<CurvesAdjustmentDetails[]>(adjustment.Details));
                case String name when name == Resources.Levels:
                    // The Levels commands are fixed and do not read Details.
                    return new Dictionary<String, String>
                    {
                        [$"{Resources.Levels}|{Resources.CommandsAutoLevel}"] = $"{Resources.Levels}{Resources.CommandReset}",
                        [$"{Resources.Levels}|{Resources.Down}"]   = $"{Resources.Levels}{Resources.DefaultInputLevelsAdjust} 1",
                        [$"{Resources.Levels}|{Resources.Up}"]     = $"{Resources.Levels}{Resources.DefaultInputLevelsAdjust} -1",
                    };
                case String name when name == Resources.DemoFrame:
                    // Fourteen fixed entries; each key pairs a resource prefix with a direction
                    // after '|'.
                    return new Dictionary<String, String>
                    {
                        [$"{Resources.DemoFrame}|{Resources.Down}"]    = $"{Resources.DemoFrame}{Resources.LayerProperties_DecreseActive_Adjustment_Input_Value}",
                        [$"{Resources.DemoFrame}|{Resources.Up}"]      = $"{Resources.DemoFrame}{Resources.IncreseActive_Adjustment_Input_Value}",
                        [$"{Resources.DemoFrame}|{Resources.Left}"]    = $"{Resources.DemoFrame}{Resources.LayerProperties_DecreseActive_Adjustment_background}",
                        [$"{Resources.DemoFrame}|{Resources.Right}"]   = $"{Resources.DemoFrame}{Resources.IncreseActive_Adjustment_background}",
                        [$"{Resources.CommandsDemoR}|{Resources.Up}"]  = $"{Resources.CommandsDemoR}{Resources.LayerProperties_Desema_bout}",
                        [$"{Resources.CommandsDemoR}|{Resources.Down}"]= $"{Resources.CommandsDemoR}demo_aout",
                        [$"{Resources.CommandsDemoG}|{Resources.Up}"]  = $"{Resources.CommandsDemoG}demo_bout",
                        [$"{Resources.CommandsDemoG}|{Resources.Down}"]= $"{Resources.CommandsDemoG}{Resources.LayerProperties_Desema_aout}",
                        [$"{Resources.CommandsDemoB}|{Resources.Up}"]  = $"{Resources.CommandsDemoB}{Resources.LayerProperties_Desema_aout}",
                        [$"{Resources.CommandsDemoB}|{Resources.Down}"]= $"{Resources.CommandsDemoB}demo_bout",
                        [$"{Resources.CommandsDemoA}|{Resources.Up}"]  = $"{Resources.CommandsDemoA}demo_mix",
                        [$"{Resources.CommandsDemoA}|{Resources.Down}"]= $"{Resources.CommandsDemoA}{Resources.Desemad_gree}",
                        [$"{Resources.CommandsDemoMix}|{Resources.Up}"]  = $"{Resources.CommandsDemoMix}{Resources.LayerProperties_DesemaGree_background}",
                        [$"{Resources.CommandsDemoMix}|{Resources.Down}"]= $"{Resources.CommandsDemoMix}demo_gbground",
                    };
                default: return new Dictionary<String, String>();
            }
        }

        /// <summary>
        /// Three fixed commands come first; the gradient form then selects either the solid-color
        /// stop commands or the noise commands, never both.
        /// </summary>
        private static Dictionary<String, String> GetGradientMapCommands(GradientMapAdjustmentDetails details)
        {
            var commands = new Dictionary<String, String>
            {
                [$"{Resources.Gradient_Map}|{Resources.LayerPropertiesDitherOn}"]  = $"{Resources.Gradient_Map}{Resources.enableGmdither}",
                [$"{Resources.Gradient_Map}|{Resources.LayerPropertiesDitherOff}"] = $"{Resources.Gradient_Map}{Resources.disableGmdither}",
                [$"{Resources.Gradient_Map}|{Resources.LayerPropertiesReverse}"]   = $"{Resources.Gradient_Map}{Resources.reverseGm}",
            };
            // Any GradientForm other than Constants.SolidGradientForm takes the noise branch.
            commands.AddRange(details.GradientForm == Constants.SolidGradientForm
                                  ? GetGradientMapSolidColorCommands(details)
                                  : GetGradientMapNoiseCommands());
            return commands;
        }

        /// <summary>
        /// Adds two stop-selection commands, then one entry per color stop and one per transparency
        /// stop. Keys carry the zero-based index i, while display names use i + 1. Example:
        /// ColorsCount 2 and TransparencyCount 1 give 2 + 2 + 1 = 5 entries, showing stops 1 and 2,
        /// then 1.
        /// </summary>
        private static Dictionary<String, String> GetGradientMapSolidColorCommands(GradientMapAdjustmentDetails details)
        {
            var commands = new Dictionary<String, String>
            {
                [$"{Resources.Gradient_Map}colorStopSelected_down"] = $"{Resources.Gradient_Map}{Resources.selectLowerColorStop}",
                [$"{Resources.Gradient_Map}colorStopSelected_up"]   = $"{Resources.Gradient_Map}{Resources.selectUpperColorStop}",
            };

            for (var i = 0; i < details.ColorsCount; i++)
            {
                String upCommand = String.Format(Resources.CommandMoveToColorStop, Resources.CommandUp, i);
                // For a given i, color and transparency keys share the same formatted prefix and
                // differ only by the suffix appended here and in the transparency loop.
                commands.Add(upCommand + Resources.LocationPlus1,
                             String.Format(Resources.CommandSelectColorStopMidpoint, Resources.CommandDown, i + 1));
            }

            for (var i = 0; i < details.TransparencyCount; i++)
            {
                String upCommand = String.Format(Resources.CommandMoveToColorStop, Resources.CommandUp, i);
                commands.Add(upCommand + Resources.OpacityMinus1,
                             String.Format(Resources.CommandSelectColorStopMidpoint, Resources.CommandUp, i + 1));
            }

            return commands;
        }

        private static Dictionary<String, String> GetGradientMapNoiseCommands() =>
            new Dictionary<String, String>
            {
                [$"{Resources.Gradient_Map}{Resources.PrevGmPattern}|{Resources.Left}"] = $"{Resources.Gradient_Map}{Resources.prevGmPattern}",
                [$"{Resources.Gradient_Map}{Resources.PrevGmPattern}|{Resources.Right}"]= $"{Resources.Gradient_Map}{Resources.nextGmPattern}",
                [$"{Resources.Gradient_Map}{Resources.GMRandomColor}|{Resources.Left}"] = $"{Resources.Gradient_Map}{Resources.gmPrevRandomColor}",
                [$"{Resources.Gradient_Map}{Resources.GMRandomColor}|{Resources.Right}"]= $"{Resources.Gradient_Map}{Resources.gmNextRandomColor}",
            };

        private static Dictionary<String, String> GetSmartObjectCommands(SmartObjectDetails details)
        {
            var commands = new Dictionary<String, String>();
            // Walks the filters from last to first, so the map lists them in reverse while each
            // key keeps the filter's original index. Example: three filters give keys for 2, 1 and
            // 0, in that order.
            for (var i = details.Filters.Length - 1; i >= 0; i--)
            {
                Filter filter = details.Filters[i];
                // TrimEnd removes every trailing '…' character from the filter's display name.
                commands.Add(String.Format(Resources.FilterPlusNumber, Resources.Plus, i), filter.DisplayName.TrimEnd('…'));
            }
            // The transform commands follow the filter entries, the reverse of the order used for
            // pixel layers.
            commands.AddRange(GetTransformCommands());
            return commands;
        }

        /// <summary>
        /// Adds one remove command, then for each channel a point command and, if the channel has
        /// points, a selected command. Interior-point commands are gathered separately and appended
        /// after all channels.
        /// </summary>
        private static Dictionary<String, String> GetCurvesCommands(CurvesAdjustmentDetails[] adjustmentsDetails)
        {
            var commands = new Dictionary<String, String>
            {
                [$"{Resources.Curves}{Resources.CurvesPoint}|{Resources.LayerPropertiesRemove}"] = $"{Resources.Curves}{Resources.CurvesPointDelete}",
            };
            // Collects the interior-point entries, so they come after every channel-level entry in
            // the final map.
            var pointCommands = new Dictionary<String, String>();
            var i = 0;
            while (i < adjustmentsDetails.Length)
            {
                CurvesAdjustmentDetails detail = adjustmentsDetails[i];
                String channelName;
                // Maps the channel to a display prefix; an unrecognized channel uses an empty
                // prefix, so its names begin directly with the resource text.
                switch (detail.Channel)
                {
                    case AdjustmentChannels.RGB:
                        channelName = Resources.CurvesChannelRGB;
                        break;
                    case AdjustmentChannels.Red:
                        channelName = Resources.CurvesChannelRed;
                        break;
                    case AdjustmentChannels.Green:
                        channelName = Resources.CurvesChannelGreen;
                        break;
                    case AdjustmentChannels.Blue:
                        channelName = Resources.CurvesChannelBlue;
                        break;
                    default:
                        channelName = String.Empty;
                        break;
                }

                commands.Add(String.Format(Resources.CurvesPointNumber, Resources.CurvesPoint, i),
                             channelName + Resources.PositionPlus1);

                // A channel with no curve points gets no selected command.
                if (detail.Curves.Length > 0)
                {
                    commands.Add(String.Format(Resources.CurvesPointNumberSelected, Resources.CurvesPoint, i),
                                 channelName + Resources.LayerPropertiesResetCurvesPoints);
                }

                // Starts at 1 and stops before the last index, so the first and last points get no
                // command. Example: 4 points give j = 1 and 2, shown as points 2 and 3; two or
                // fewer points give none.
                for (Int32 j = 1; j < detail.Curves.Length - 1; j++)
                {
                    var cur = String.Format(Resources.CurvesPointNumberDirection, Resources.CurvesPoint, i, j);
                    pointCommands.Add(cur + Resources.PositionMinus1,
                                      String.Format(Resources.CurvesChannelNumberSelect, channelName, j + 1));
                }

                i += 1;
            }

            // Appending last keeps all channel entries ahead of the point entries.
            commands.AddRange(pointCommands);

            return commands;
        }

        #endregion

        #region Layer Adjustments

        /// <summary>Gets the adjustments related to the layer type.</summary>
        /// <param name="layerInfo">The layer infos.</param>
        private static Dictionary<String, String> GetLayerAdjustments(LayerInfo layerInfo)
        {
            // Follows the same shape as GetLayerCommands, but for encoder adjustments: a per-kind
            // set from the switch, then the user-mask and vector-mask adjustments for any kind.
            var adjustments = new Dictionary<String, String>();

            if (layerInfo == null)
            {
                // A null input yields an empty map, so UpdateAdjustments clears both encoder lists
                // if they held entries.
                return adjustments;
            }

            switch (layerInfo.LayerKind)
            {
                case LayerKind.Pixel:
                    // Pixel layers get only the six transform adjustments.
                    adjustments.AddRange(GetTransformAdjustments());
                    break;

                case LayerKind.Adjustment:
                    adjustments.AddRange(GetAdjustmentLayerAdjustments(layerInfo.Adjustment));
                    break;

                case LayerKind.Text:
                    // Text layers get the six transform adjustments, then eight text entries whose
                    // keys join two resource strings with '&'.
                    adjustments.AddRange(GetTransformAdjustments());
                    adjustments.AddRange(new Dictionary<String, String>
                    {
                        [$"{Resources.TextAdjustments}&{Resources.Text_Size}"]            = $"{Resources.TextAdjustments}{Resources.Text_Size}",
                        [$"{Resources.TextAdjustments}&{Resources.Text_Leading}"]         = $"{Resources.TextAdjustments}{Resources.Text_Leading}",
                        [$"{Resources.TextAdjustments}&{Resources.Text_Kerning}"]         = $"{Resources.TextAdjustments}{Resources.Text_Kerning}",
                        [$"{Resources.TextAdjustments}&{Resources.Text_Tracking}"]        = $"{Resources.TextAdjustments}{Resources.Text_Tracking}",
                        [$"{Resources.TextAdjustments}&{Resources.Text_BaselineShift}"]   = $"{Resources.TextAdjustments}{Resources.Text_BaselineShift}",
                        [$"{Resources.TextAdjustments}&{Resources.Text_HorizontalScale}"] = $"{Resources.TextAdjustments}{Resources.Text_HorizontalScale}",
                        [$"{Resources.TextAdjustments}&{Resources.Text_VerticalScale}"]   = $"{Resources.TextAdjustments}{Resources.Text_VerticalScale}",
                        [$"{Resources.TextAdjustments}&{Resources.Text_Color}"]           = $"{Resources.TextAdjustments}{Resources.Text_Color}",
                    });
                    break;

                case LayerKind.Vector:
                    // Vector layers first take whatever GetAdjustmentLayerAdjustments returns for
                    // layerInfo.Adjustment, then fourteen fixed fill, stroke and selection
                    // entries.
                    adjustments.AddRange(GetAdjustmentLayerAdjustments(layerInfo.Adjustment));
                    adjustments.AddRange(new Dictionary<String, String>
                    {
                        [$"Color Fill Opacity"]         = $"{Resources.ColorFill}{Resources.Opacity_m21ado}",
                        [$"Color Fill Color Red"]       = $"{Resources.ColorFill}{Resources.LayerProperties_Red_m21c}",
                        [$"Color Fill Color Green"]     = $"{Resources.ColorFill}{Resources.LayerProperties_Green_m21c}",
                        [$"Color Fill Color Blue"]      = $"{Resources.ColorFill}{Resources.LayerProperties_Blue_m21c}",
                        [$"Stroke Width"]            = $"{Resources.Stroke}Width",
                        [$"Stroke Miter"]            = $"{Resources.Stroke}Miter",
                        [$"Stroke Color Red"]        = $"{Resources.Stroke}{Resources.LayerProperties_Red_m21c}",
                        [$"Stroke Color Green"]      = $"{Resources.Stroke}{Resources.LayerProperties_Green_m21c}",
                        [$"Stroke Color Blue"]       = $"{Resources.Stroke}{Resources.LayerProperties_Blue_m21c}",
                        [$"{Resources.Selection}d Filter Mask"]      = $"{Resources.Selection}{Resources.LayerProperties_Transparency}",
                        [$"{Resources.Selection}{Resources.LayerProperties_Left}r"]    = $"{Resources.Selection}{Resources.Roundness}",
                        [$"{Resources.Selection}width"]    = $"{Resources.Selection}Width",
                        [$"{Resources.Selection}height"]   = $"{Resources.Selection}Height",
                        [$"{Resources.Selection}angle"]    = $"{Resources.Selection}Angle",
                    });
                    break;

                case LayerKind.SmartObject:
                    adjustments.AddRange(GetSmartObjectAdjustments(layerInfo.SmartObjectDetails));
                    break;

                case LayerKind.Group:
                    // An artboard group gets eight artboard entries; only a non-artboard group
                    // with a vector mask gets the nine-entry set.
                    if (layerInfo.ArtboardEnabled)
                    {
                        adjustments.AddRange(new Dictionary<String, String>
                        {
                            [$"{Resources.LayerProperties_Artboard}X ({Resources.ActiveArtboardDimensions})"] = $"{Resources.LayerProperties_Artboard_Horizontal_Position}",
                            [$"{Resources.LayerProperties_Artboard}Y ({Resources.ActiveArtboardDimensions})"] = $"{Resources.LayerProperties_Artboard}Vertical_Position)",
                            [$"{Resources.LayerProperties_Artboard}Width ({Resources.ActiveArtboardDimensions})"] = $"{Resources.Artboard}{Resources.LayerProperties_Width_Change}",
                            [$"{Resources.LayerProperties_Artboard}Height ({Resources.ActiveArtboardDimensions})"] = $"{Resources.Artboard} {Resources.LayerProperties_Heigh_change_}",
                            [$"{Resources.LayerProperties_Artboard}Aspect Ratio ({Resources.ActiveArtboardDimensions})"] = $"{Resources.Construct}{Resources.LayerProperties_Aspect_Ratio}",
                            [$"{Resources.LayerProperties_Artboard}Human Readable Width ({Resources.ActiveArtboardDimensions})"] = $"{Resources.Artboard}{Resources.LayerProperties_Width_Change}",
                            [$"{Resources.LayerProperties_Artboard}Human Readable Height ({Resources.ActiveArtboardDimensions})"] = $"{Resources.Artboard}{Resources.LayerProperties_Height_change}",
                            [$"{Resources.LayerProperties_Artboard}Human Readable Ratio ({Resources.ActiveArtboardAspectRatio})"] = $"{Resources.Construct}{Resources.LayerProperties_Aspect_Ratio}",
                        });
                    }
                    else if (layerInfo.HasVectorMask)
                    {
                        adjustments.AddRange(new Dictionary<String, String>
                                             {
                                                 [$"{Resources.LayerProperties_Artboard}{Resources.LayerKind_Group}) X "] = $"{Resources.LayerProperties_Artboard_Horizontal_Position}",
                                                 [$"{Resources.SoIURL}ers Group) Y"] = $"{Resources.LayerProperties_Artboard}Vertical_Position)",
                                                 [$"{Resources.LayerProperties_Artboard_Three}V Group) W)"] = $"{Resources.Artboard}{Resources.LayerProperties_Width_Change}",
                                                 [$"{Resources.LayerProperties_Artboard_Four}V Group) H"] = $"{Resources.Artboard} {Resources.LayerProperties_Heigh_change_}",
                                                 [$"{Resources.LayerProperties_Artboard}{Resources.LayerKind_Group}) R"] = $"{Resources.Construct}{Resources.LayerProperties_Aspect_Ratio}",
                                                 [$"{Resources.Opacity_m21ado}{Resources.LayerKind_Group}) O"] = $"{Resources.ColorFill}{Resources.Opacity_m21ado}",
                                                 [$"{Resources.LayerProperties_Artboard_Five}Angle Radians"] = $"{Resources.Artboard}{Resources.LayerProperties_Width_Change}",
                                                 [$"{Resources.LayerProperties_Artboard_Six}V Degrees"] = $"{Resources.Artboard}{Resources.LayerProperties_Height_change}",
                                                 [$"{Resources.LayerProperties_Artboard}{Resources.LayerKind_Group}) A"] = $"{Resources.Construct}{Resources.LayerProperties_Aspect_Ratio}",
                                             });

                    }
                    break;
                
                // Solid-color layers get three fixed entries here, while GetLayerCommands gives
                // them none.
                case LayerKind.SolidColor:
                    adjustments.AddRange(new Dictionary<String, String>
                                         {
                                             [$"{Resources.SolidColor}olor Red Int"] = $"{Resources.Artboard}{Resources.LayerProperties_Width_Change}",
                                             [$"{Resources.SolidColor}olor Green Int"] = $"{Resources.Artboard}{Resources.LayerProperties_Height_change}",
                                             [$"{Resources.SolidColor}{Resources.LayerProperties_Blue_Int}"] = $"{Resources.Construct}{Resources.LayerProperties_Aspect_Ratio}",
                                         });
                    break;
                // These kinds get no adjustments from the switch and log no warning; the user-mask
                // and vector-mask adjustments below still apply.
                case LayerKind.Any:
                case LayerKind.Video:
                case LayerKind.ThreeD:
                case LayerKind.Gradient:
                case LayerKind.Pattern:
                case LayerKind.Background:
                case LayerKind.GroupEnd:
                    break;

                default:
                    // An unknown kind is logged and continues to the mask checks.
                    Tracer.Warning(String.Format(Resources.UnsupportedLayerType, layerInfo.LayerKind));
                    break;
            }

            // Checked after the switch, so a layer of any kind with a user mask gets the two mask
            // entries appended.
            if (layerInfo.HasUserMask)
            {
                adjustments.AddRange(GetUserMaskAdjustments());
            }

            // A group with a vector mask thus gets its nine group entries followed by the two
            // vector-mask entries.
            if (layerInfo.HasVectorMask)
            {
                adjustments.AddRange(GetVectorMaskAdjustments());
            }

            return adjustments;
        }

        /// <summary>
        /// Six entries in a new map per call; pixel, text and smart-object layers share this set.
        /// </summary>
        private static Dictionary<String, String> GetTransformAdjustments() =>
            new Dictionary<String, String>
            {
                [Resources.Layer_Opacity]      = Resources.Set_Opacity,
                [Resources.Layer_Fill]         = Resources.Layer_Fill0,
                [Resources.Layer_absRotation]  = Resources.Rotation,
                [Resources.Layer_horPosition]  = Resources.CommonPaintLibrary_Left,
                [Resources.Layer_verPosition]  = Resources.Up,
                [Resources.Layer_opacity]      = Resources.Tooltip_LayerOpacity,
            };

        /// <summary>
        /// Uses the same name-guarded switch as GetAdjustmentLayerCommands. Hue/Saturation, Color
        /// Balance and Levels return three, three and four fixed entries, the demo frame returns
        /// twelve, and an unmatched name returns an empty map.
        /// </summary>
        private static Dictionary<String, String> GetAdjustmentLayerAdjustments(AdjustmentInfo adjustment)
        {
            switch (adjustment.Name)
            {
                case String name when name == Resources.Gradient_Map:
                    // No Details means no stop counts, so no gradient-map adjustments are
                    // returned; unlike the command side, there is no fallback entry.
                    if (String.IsNullOrEmpty(adjustment.Details))
                    {
                        return new Dictionary<String, String>();
                    }

                    var details = JsonHelpers.DeserializeObject<GradientMapAdjustmentDetails>(adjustment.Details);
                    // Applies the same form test as GetGradientMapCommands: the solid form yields
                    // per-stop adjustments, and anything else yields the seven noise parameters.
                    if (details.GradientForm == Constants.SolidGradientForm)
                    {
                        return GetGradientMapSolidColorAdjustments(details);
                    }

                    return GetGradientMapNoiseAdjustments();
                case String name when name == Resources.Hue_Saturation: return new Dictionary<String, String>
                {
                    [$"{Resources.Gradient_Map}{Resources.IncreaseOrDecrease}"] = $"{Resources.LayerProperties_Hue}:",
                    [$"Hue -6 {Resources.Left}"]                    = $"{Resources.CurvesChannel_Keyd}{Resources.Up}",
                    [$"Hue -5 {Resources.Right}"]                   = $"{Resources.GMRandomColor_Keyd}{Resources.Present}",
                };

                case String name when name == Resources.Color_Balance: return new Dictionary<String, String>
                {
                    [$"{Resources.Color_Balance}{Resources.IncreaseOrDecrease}"] = $"{Resources.Color_Balance}: ",
                    [$"{Resources.Color_Balance}lance -6 {Resources.Left}"]      = $"Cyan/Red ",
                    [$"{Resources.Color_Balance}lance -5 {Resources.Right}"]     = $"Cyan/Red {Resources.CurvesChannelName}",
                };
                case String name when name == Resources.Levels:
                    return new Dictionary<String, String>
                    {
                        [$"{Resources.Black_Point_Input}input -6 {Resources.CommandUp}"] = $"{Resources.CommandsBlackInput}{Resources.CommandsUpName}",
                        [$"{Resources.Black_Point_Input}input -5 {Resources.CommandDown}"] = $"{Resources.CommandsBlackInput}{Resources.DesemaRgee}",
                        [$"{Resources.Black_Point_Input}output -6 {Resources.Up}"] = $"{Resources.CommandsBlackInput}putout{Resources.UpValue}",
                        [$"{Resources.Black_Point_Input}output -5 {Resources.Down}"] = $"{Resources.CommandsBlackInput}{Resources.DesemaaDown}",
                    };
                case String name when name == Resources.DemoFrame:
                    return new Dictionary<String, String>
                    {
                        [$"{Resources.DemoFrame}mad -5 {Resources.Up}"] = $"{Resources.DemoFrame}{Resources.madAdjustment_Input_Value_Name}",
                        [$"{Resources.DemoFrame}d -5 {Resources.Down}"] = $"{Resources.DemoFrame}{Resources.DemoFrame}d -5 {Resources.Up}",
                        [$"{Resources.CommandsDemoR}{Resources.down}"]  = $"{Resources.DemoFrame}{Resources.DemoFrame}d -5 {Resources.Down}",
                        [$"{Resources.CommandsDemoR}{Resources.Up}"]    = $"{Resources.DemoFrame}{Resources.incread_FrameColor}",
                        [$"{Resources.CommandsDemoG}{Resources.down}"]  = $"{Resources.DemoFrame}{Resources.changeForeColor}",
                        [$"{Resources.CommandsDemoG}{Resources.Up}"]    = $"{Resources.DemoFrame}{Resources.changeBackColor}",
                        [$"{Resources.CommandsDemoB}{Resources.down}"]  = $"{Resources.DemoFrame}{Resources.changeBackColor}",
                        [$"{Resources.CommandsDemoB}{Resources.Up}"]    = $"{Resources.DemoFrame}{Resources.changeForeColor}",
                        [$"{Resources.CommandsDemoA}{Resources.down}"]  = $"{Resources.DemoFrame}{Resources.changeMixColor}",
                        [$"{Resources.CommandsDemoA}{Resources.Up}"]    = $"{Resources.DemoFrame}{Resources.reverseDemoColor}",
                        [$"{Resources.CommandsDemoMix}{Resources.down}"]= $"{Resources.DemoFrame}{Resources.reverseDemo_background}",
                        [$"{Resources.CommandsDemoMix}{Resources.Up}"]  = $"{Resources.DemoFrame}{Resources.close_inputDown}",
                    };
                case String name when name == Resources.Curves:
                    // Curves without Details yields nothing here, whereas
                    // GetAdjustmentLayerCommands still offers a reset command in that case.
                    if (String.IsNullOrEmpty(adjustment.Details))
                    {
                        return new Dictionary<String, String>();
                    }

                    return GetCurvesAdjustments(JsonHelpers.DeserializeObject<CurvesAdjustmentDetails[]>(adjustment.Details));
                default:
                    return new Dictionary<String, String>();
            }
        }

        /// <summary>
        /// Adds one fixed entry. Each color stop gets red, green, blue and location; each
        /// transparency stop gets opacity and location; both kinds get a midpoint from their second
        /// stop on. Example: 3 color stops and 2 transparency stops give 1 + 14 + 5 = 20 entries.
        /// </summary>
        private static Dictionary<String, String> GetGradientMapSolidColorAdjustments(GradientMapAdjustmentDetails details)
        {
            var adjustments = new Dictionary<String, String>
            {
                [$"{Resources.Gradient_Map}{Resources.IncreaseOrDecrease}"] = $"{Resources.Gradient_Map}{Resources.StopLocations}",
            };
            for (var i = 0; i < details.ColorsCount; i++)
            {
                // Color and transparency stops with the same index share this prefix; the appended
                // suffixes keep their keys apart.
                var commandName = String.Format(Resources.GetColorTemplate, Resources.Close, i);
                adjustments.Add(commandName + Resources.StopRed,
                                String.Format(Resources.StopRedDisplayName, Resources.ColorStop, i + 1));
                adjustments.Add(commandName + Resources.StopGreen,
                                String.Format(Resources.StopGreenDisplayName, Resources.ColorStop, i + 1));
                adjustments.Add(commandName + Resources.StopBlue,
                                String.Format(Resources.StopBlueDisplayName, Resources.ColorStop, i + 1));
                adjustments.Add(commandName + Resources.LayerPropertiesLocation,
                                String.Format(Resources.CloseColorNumber, Resources.ColorStop, i + 1));

                // The first stop of each kind gets no midpoint; a midpoint's display number is i,
                // one less than the stop's own number i + 1.
                if (i > 0)
                {
                    adjustments.Add(commandName + Resources.State,
                                    String.Format(Resources.CloseAdjustmentDisplayName, Resources.ColorStop, i));
                }
            }

            for (Int32 i = 0; i < details.TransparencyCount; i++)
            {
                var commandName = String.Format(Resources.GetColorTemplate, Resources.Close, i);
                adjustments.Add(commandName + Resources.Opacity,
                                String.Format(Resources.CloseColor, Resources.LayerPropertiesTransparencyStop, i + 1));
                adjustments.Add(commandName + Resources.LayerPropertiesTransparencyLocation,
                                String.Format(Resources.CloseColorNumber, Resources.LayerPropertiesTransparencyStop, i + 1));

                if (i > 0)
                {
                    adjustments.Add(commandName + Resources.LayerPropertiesTransparencyMidpoint,
                                    String.Format(Resources.CloseAdjustmentDisplayName, Resources.LayerPropertiesTransparencyStop, i));
                }
            }

            return adjustments;
        }

        /// <summary>
        /// Seven fixed noise-form entries, in a new map on each call.
        /// </summary>
        private static Dictionary<String, String> GetGradientMapNoiseAdjustments() =>
            new Dictionary<String, String>
            {
                [Resources.Gradient_Map_RandomSeed]           = Resources.RandomSeedt,
                [Resources.Gradient_Map_RoughnessFactor]      = Resources.Gradient_Map_RoughnessFactor,
                [Resources.Gradient_Map_MinimumValue]         = Resources.Gradient_Map_MinimumValue,
                [Resources.Gradient_Map_MaximumValue]         = Resources.GradientMapMaximumValue,
                [Resources.Gradient_Map_ColorModel]           = Resources.IncreaseOrDecrease,
                [Resources.Gradient_Map_RestrictColors]       = Resources.Gradient_Map_RestrictColors,
                [Resources.Gradient_Map_AddTransparency]      = Resources.Gradient_Map_AddTransparency,
            };

        /// <summary>
        /// Unlike GetCurvesCommands, this covers every point, including the first and last, with
        /// two adjustments per point. Example: channels with 2 and 3 points give 4 + 6 = 10
        /// entries, each numbered j + 1 within its channel.
        /// </summary>
        private static Dictionary<String, String> GetCurvesAdjustments(CurvesAdjustmentDetails[] adjustmentsDetails)
        {
            var adjustments = new Dictionary<String, String>();

            // We need to find all the curves points

            var i = 0;
            while (i < adjustmentsDetails.Length)
            {
                CurvesAdjustmentDetails detail = adjustmentsDetails[i];
                String channelName;
                switch (detail.Channel)
                {
                    case AdjustmentChannels.RGB:
                        channelName = Resources.CurvesChannelRGB;
                        break;
                    case AdjustmentChannels.Red:
                        channelName = Resources.CurvesChannelRed;
                        break;
                    case AdjustmentChannels.Green:
                        channelName = Resources.CurvesChannelGreen;
                        break;
                    case AdjustmentChannels.Blue:
                        channelName = Resources.CurvesChannelBlue;
                        break;
                    default:
                        channelName = String.Empty;
                        break;
                }

                for (Int32 j = 0; j < detail.Curves.Length; j++)
                {
                    // The key carries the channel index i and the point index j, so points of
                    // different channels get distinct keys.
                    var commandName = String.Format(Resources.CurvesMadValue, Resources.CurvesPoint, i, j);
                    adjustments.Add(commandName + Resources.InputPointPositionDirection,
                                    String.Format(Resources.CurvesChannelInput, channelName, j + 1));
                    adjustments.Add(commandName + Resources.CurvesValuePositionDown,
                                    String.Format(Resources.CurvesValue, channelName, j + 1));
                }

                i += 1;
            }

            return adjustments;
        }

        /// <summary>
        /// Two fixed entries, added for any layer with a user mask.
        /// </summary>
        private static Dictionary<String, String> GetUserMaskAdjustments() =>
            new Dictionary<String, String>
            {
                [Resources.LayerProperties_EditMask_UserMaskDensity] = $"{Resources.Density_f70f024a}",
                [Resources.LayerProperties_EditMask_Feather]      = $"{Resources.Feather}",
            };

        /// <summary>
        /// Two fixed entries, added for any layer with a vector mask; their display names start
        /// with the Shape resource.
        /// </summary>
        private static Dictionary<String, String> GetVectorMaskAdjustments() =>
            new Dictionary<String, String>
            {
                [Resources.LayerProperties_EditVectorMask_VDensity] = $"{Resources.Shape}{Resources.Density_f70f024a}",
                [Resources.LayerProperties_EditVectorMask_VFeather] = $"{Resources.Shape}Feather",
            };

        /// <summary>
        /// Only filters whose Name equals one of three resource values get an adjustment; they are
        /// walked from last to first, keeping their original index in the key, and the six
        /// transform adjustments follow. Example: filters [A, Smart_Sharpen, B] yield one filter
        /// entry, keyed with index 1.
        /// </summary>
        private static Dictionary<String, String> GetSmartObjectAdjustments(SmartObjectDetails details)
        {
            var commandName = new Dictionary<String, String>();
            for (Int32 i = details.Filters.Length - 1; i >= 0; i--)
            {
                Filter filter = details.Filters[i];
                if (filter.Name == Resources.Shake_Reduction
                    || filter.Name == Resources.Lens_blur
                    || filter.Name == Resources.Smart_Sharpen)
                {
                    // The key uses FilterPlus, while GetSmartObjectCommands uses Plus, so the
                    // command key and the adjustment key for the same filter come from different
                    // resources.
                    commandName.Add(String.Format(Resources.FilterPlusNumber, Resources.FilterPlus, i), filter.DisplayName.TrimEnd('…'));
                }
            }
            commandName.AddRange(GetTransformAdjustments());
            return commandName;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Returns (name, argument). Without the hasParameter prefix, the whole parameter is the
        /// name and the argument is empty. With it, the text is split on every ':'; the first part,
        /// still prefixed, is the name and the second is the argument, so "hasParameterX:5:7" gives
        /// ("hasParameterX", "5"). A prefixed parameter needs at least one ':', or reading str[1]
        /// throws IndexOutOfRangeException.
        /// </summary>
        private static (String, String) ParseActionParameter(String actionParameter)
        {
            var simpleActionParameter = String.Empty;

            if (actionParameter.StartsWith(HasParameterPrefix))
            {
                var str = actionParameter.Split(':');
                simpleActionParameter = str[1];
                actionParameter = str[0];
            }

            return (actionParameter, simpleActionParameter);
        }
        #endregion
    }
}
