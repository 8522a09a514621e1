/*
 * Builds the set of device buttons offered for the currently selected layer and sends button
 * presses back to the plugin. UpdateActions turns a LayerInfo into a dictionary that maps command
 * keys to display labels, chosen by the layer kind and by its adjustment, gradient, curves or
 * smart object details. The keys become the action list, and the base page is notified. The base
 * page then reads that list through GetActions, asks for labels through GetCommandDisplayName, and
 * passes a pressed key to RunCommand. Keys that carry an argument have the form
 * "hasParameter<name>~<id>", and RunCommand splits them at the '~' before calling the plugin.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class LayerDynamicCommands : PluginDynamicButtonPage
    {
        /// <summary>
        /// Marks keys whose text after '~' is an argument for the command. ParseActionParameter
        /// only splits keys that start with this text.
        /// </summary>
        private const String HasParameterPrefix = "hasParameter";

        /// <summary>
        /// Action strings built from the keys of _layerCommands. It is replaced as a whole on each
        /// change and never edited in place.
        /// </summary>
        private IEnumerable<String> _actions;
        /// <summary>
        /// Maps each command key to the label shown on the device. It holds the most recently built
        /// set, so the same layer info can be detected and skipped.
        /// </summary>
        private Dictionary<String, String> _layerCommands;

        public LayerDynamicCommands()
            : base("Layer commands", "Commands available when a layer is selected and can be run on it's selection. Use parameters to activate or deactivate actions.")
        {
            this._actions = new List<String>();
            this._layerCommands = new Dictionary<String, String>();
        }

        public void UpdateActions(LayerInfo layerInfo)
        {
            // A null layer gives an empty dictionary, so the buttons are cleared when nothing is
            // selected.
            var newLayerCommands = GetLayerCommands(layerInfo);

            // Skip this if it's identical.
            if (PsHelpers.DictionaryEqual(newLayerCommands, this._layerCommands))
            {
                return;
            }

            this._layerCommands = newLayerCommands;
            // Select is deferred, so CreateCommandString runs over the dictionary assigned on the
            // line above each time the action list is enumerated.
            this._actions = this._layerCommands.Select(a => this.CreateCommandString(a.Key));

            // Only raised after a real change, so an unchanged selection does not trigger a button
            // refresh.
            this.OnActionsChanged();
        }

        protected override IEnumerable<String> GetActions(DeviceControlActionType controlActionType)
            => this._actions;

        protected override void RunCommand(String actionParameter)
        {
            // For "hasParameterduplicate~1" this yields the key "hasParameterduplicate" and the id
            // "1". The prefix stays in the key. Plain keys pass through with an empty id.
            var (actionKey, id) = ParseActionParameter(actionParameter);

            this.Plugin.RunCommand(actionKey, id);
        }

        // This method is called when the device needs to show the command on its keypad
        protected override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize)
            => this._layerCommands[actionParameter];

        /// <summary>
        /// Labels depend on the layer kind first. Filter-mask and vector-mask toggles are then
        /// added for any kind, including kinds that otherwise get no commands. Dictionary.Add
        /// throws on a repeated key, so the keys within one layer's set must stay distinct.
        /// </summary>
        private static Dictionary<String, String> GetLayerCommands(LayerInfo layerInfo)
        {
            var commands = new Dictionary<String, String>();

            if (layerInfo == null)
            {
                return commands;
            }

            var layerKind = layerInfo.LayerKind;

            switch (layerKind)
            {
                case LayerKind.Pixel:
                    commands.AddRange(GetTransformCommands());
                    commands.Add("rename", "Rename");
                    commands.Add("duplicate", "Duplicate");
                    break;
                case LayerKind.Adjustment:
                    commands.AddRange(GetAdjustmentLayerCommands(layerInfo.Adjustment));
                    break;
                case LayerKind.Text:
                    commands.AddRange(GetTransformCommands());
                    commands.Add("rename", "Rename");
                    // Both entries share the key "duplicate" and differ only by the id, 0 or 1,
                    // that RunCommand passes to the plugin.
                    commands.Add($"{HasParameterPrefix}duplicate~{0}", "Duplicate");
                    commands.Add($"{HasParameterPrefix}duplicate~{1}", "Duplicate Again");
                    break;
                case LayerKind.Vector:
                    commands.AddRange(GetTransformCommands());
                    commands.AddRange(
                        new Dictionary<String, String>
                        {
                            { "clipToBelow", "Toggle Clip to Below" },
                            { "mergeDown", "Merge Down" },
                            { "mergeVisible", "Merge Visible" },
                            { "rasterize", "Rasterize" },
                            { "flatten", "Flatten" },
                            { "duplicate", "Duplicate" },
                            { "rename", "Rename" },
                            { "delete", "Delete" },
                        }
                    );
                    break;
                case LayerKind.SmartObject:
                    commands.AddRange(GetSmartObjectCommands(layerInfo.SmartObjectDetails));
                    break;
                case LayerKind.Group:
                    // An artboard takes precedence, so an artboard group with a vector mask gets
                    // only Toggle Artboard here. It still gets Toggle Vector Mask further down.
                    if (layerInfo.ArtboardEnabled)
                    {
                        commands.Add("toggleArtboard", "Toggle Artboard");
                    }
                    else if (layerInfo.HasVectorMask)
                    {
                        commands.AddRange(
                            new Dictionary<String, String>
                            {
                                { "rasterize", "Rasterize" },
                                { "delete", "Delete" },
                            }
                        );
                    }
                    break;
                case LayerKind.Any:
                    break;
                case LayerKind.Video:
                    break;
                case LayerKind.ThreeD:
                    break;
                case LayerKind.Gradient:
                    break;
                case LayerKind.Pattern:
                    break;
                case LayerKind.SolidColor:
                    break;
                case LayerKind.Background:
                    break;
                case LayerKind.GroupEnd:
                    break;
                default:
                    // An unrecognised kind is logged, not thrown. The mask toggles below still
                    // apply to it.
                    Tracer.Warning($"Unknown layer kind: {layerInfo.LayerKind}");
                    break;
            }

            if (layerInfo.HasFilterMask)
            {
                commands.Add("enableFilterMask", "Toggle Filter Mask");
            }

            if (layerInfo.HasVectorMask)
            {
                commands.Add("toggleVectorMask", "Toggle Vector Mask");
            }

            return commands;
        }

        private static Dictionary<String, String> GetTransformCommands()
            => new Dictionary<String, String>()
            {
                { "free_transform", "Free Transform" },
                { "transform_again", "Transform Again" },
            };

        private static Dictionary<String, String> GetAdjustmentLayerCommands(AdjustmentInfo adjustment)
        {
            // Curves and gradient map use the JSON in Details to build per-channel or per-stop
            // commands. Any other adjustment name gets no commands.
            switch (adjustment.Name)
            {
                case "curves":
                    // Without details no channels are known, so only a reset is offered.
                    if (String.IsNullOrEmpty(adjustment.Details))
                    {
                        return new Dictionary<String, String>()
                        {
                            { "curveReset", "Curve Reset" },
                        };
                    }
                    return GetCurvesCommands(JsonHelpers.DeserializeObject<CurvesAdjustmentDetails[]>(adjustment.Details));
                case "hueSaturation":
                    return new Dictionary<String, String>()
                    {
                        { "hueSaturationSaturationMinus", "Desaturate" },
                        { "hueSaturationSaturationPlus", "Saturate" },
                    };
                case "gradientMap":
                    if (String.IsNullOrEmpty(adjustment.Details))
                    {
                        return new Dictionary<String, String>();
                    }
                    return GetGradientMapCommands(JsonHelpers.DeserializeObject<GradientMapAdjustmentDetails>(adjustment.Details));
                default:
                    return new Dictionary<String, String>();
            }
        }

        private static Dictionary<String, String> GetGradientMapCommands(GradientMapAdjustmentDetails details)
        {
            var commands = new Dictionary<String, String>()
            {
                { "reverse", "Reverse Colors" },
                { "gradientMapColorChange", "Color Change" },
                { "gradientMapOffsetChange", "Colors Offset" },
            };

            // A noise gradient has roughness and amount controls instead of individual stops, so
            // the two command sets are exclusive.
            commands.AddRange(details.GradientForm == "colorNoise" ? GetGradientMapNoiseCommands() : GetGradientMapSolidColorCommands(details));

            return commands;
        }

        private static Dictionary<String, String> GetGradientMapSolidColorCommands(GradientMapAdjustmentDetails details)
        {
            var commands = new Dictionary<String, String>();

            commands.Add("backward_color_change", "Backward Color Change");
            commands.Add("color_change", "Color Change");

            // Each color stop gets a 1-based label. With ColorsCount 2 the keys are
            // "hasParametergradientMapStop~0_color" and "~1_color", labelled "Move the color stop
            // 1" and "Move the color stop 2". After the split, the id becomes "0_color".
            for (var c = 0; c < details.ColorsCount; c++)
            {
                var idString = $"{HasParameterPrefix}gradientMapStop~{c}";

                commands.Add($"{idString}_color", $"Move the color stop {c + 1}");
            }

            for (var o = 0; o < details.TransparencyCount; o++)
            {
                // Opacity stops reuse the same "gradientMapStop~<n>" stem as color stops. The
                // "_transparency" suffix keeps their keys distinct from the color-stop keys.
                var idString = $"{HasParameterPrefix}gradientMapStop~{o}";

                commands.Add($"{idString}_transparency", $"Move the opacity stop {o + 1}");
            }

            return commands;
        }

        private static Dictionary<String, String> GetGradientMapNoiseCommands()
        {
            var commands = new Dictionary<String, String>()
            {
                { "increase_roughness", "Increase Roughness" },
                { "increase_roughness_amount", "Increase Amount" },
                { "reduce_roughness", "Reduce Roughness" },
                { "reduce_roughness_amount", "Reduce Amount" },
            };

            return commands;
        }

        private static Dictionary<String, String> GetSmartObjectCommands(SmartObjectDetails details)
        {
            var commands = new Dictionary<String, String>();

            // Walks the filters from last to first but keys each one by its original index. With
            // three filters the keys are added as ~2, ~1, ~0. TrimEnd removes any trailing colons
            // from the display name.
            for (var index = details.Filters.Length - 1; index >= 0; index--)
            {
                var filter = details.Filters[index];
                commands.Add($"{HasParameterPrefix}filter~{index}", filter.DisplayName.TrimEnd(':'));
            }

            // The transform commands are added after all the filter buttons.
            commands.AddRange(GetTransformCommands());

            return commands;
        }

        private static Dictionary<String, String> GetCurvesCommands(CurvesAdjustmentDetails[] adjustmentsDetails)
        {
            var commands = new Dictionary<String, String>()
            {
                { "curveChannelNext", "Next Channel" },
            };

            var localCommands = new Dictionary<String, String>();

            // The index, not the channel name, is the id, so the plugin addresses channels by
            // their position in the details array.
            for (var index = 0; index < adjustmentsDetails.Length; index++)
            {
                var details = adjustmentsDetails[index];
                var channelValue = String.Empty;

                // Channel codes other than the four listed leave the name empty, producing a label
                // such as " Channel Switch".
                switch (details.Channel)
                {
                    case "Rd":
                        channelValue = "Red";
                        break;
                    case "Grn":
                        channelValue = "Green";
                        break;
                    case "Blu":
                        channelValue = "Blue";
                        break;
                    case "composite":
                        channelValue = "RGB";
                        break;
                }

                commands.Add($"{HasParameterPrefix}curveSwitchChannel~{index}", channelValue + " Channel Switch");

                // Switch & Cycle is only offered when the channel has at least one curve point.
                if (details.Curves.Length > 0)
                {
                    commands.Add($"{HasParameterPrefix}curveSwitch~{index}", channelValue + " Channel Switch & Cycle");
                }

                // Skips the first and last points of the curve. With four points, currentPoint
                // runs 1 and 2, giving "Move Red Point 2 Right" and "Move Red Point 3 Right" with
                // ids "0_1_" and "0_2_" on channel 0.
                for (var currentPoint = 1; currentPoint < details.Curves.Length - 1; currentPoint++)
                {
                    var idString = $"{HasParameterPrefix}curvePoint~{index}_{currentPoint}";

                    localCommands.Add($"{idString}_", $"Move {channelValue} Point {currentPoint + 1} Right");
                }
            }

            // Point commands are collected separately and added only after every channel's switch
            // commands.
            commands.AddRange(localCommands);

            return commands;
        }

        private static (String ActionKey, String Id) ParseActionParameter(String actionParameter)
        {
            var id = String.Empty;

            // Only prefixed keys are split. A prefixed key without '~' would make splits[1] throw
            // IndexOutOfRangeException.
            if (actionParameter.StartsWith(HasParameterPrefix))
            {
                var splits = actionParameter.Split('~');

                // Everything between the first and second '~' becomes the id. Any later part is
                // dropped.
                id = splits[1];

                actionParameter = splits[0];
            }

            return (actionParameter, id);
        }
    }
}
