/*
 * Builds the list of encoder and button actions offered for the selected layer and passes those
 * actions on to the plugin. UpdateActions asks GetLayerAdjustments for a map from parameter keys
 * to display labels. The map's entries depend on the layer's kind, its masks and its adjustment or
 * smart-object details. The two action lists are rebuilt from that map only when it has changed.
 * When an action fires, ParseActionParameter splits a prefixed key into the prefix and a
 * descriptor key before the call reaches Plugin, and the display-name methods read labels back
 * from the stored map.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;
    using System.Collections.Generic;

    // A dynamic adjustment group used to inspect and set the current selected layer's attributes.
    public partial class LayerDynamicAdjustments : PluginDynamicEncoderPage
    {
        /// <summary>
        /// Action names that start with this prefix carry a descriptor key after it, which
        /// ParseActionParameter splits off.
        /// </summary>
        private const String HasParameterPrefix = "hasParameter";

        /// <summary>
        /// Command strings, one per entry of _layerAdjustments, in the map's enumeration order;
        /// kept in step with _adjustments.
        /// </summary>
        private readonly List<String> _actions;
        /// <summary>
        /// Adjustment strings built from the same keys in the same order as _actions, so position n
        /// in both lists refers to one map entry.
        /// </summary>
        private readonly List<String> _adjustments;

        /// <summary>
        /// The key-to-label map from the last refresh; the display-name methods look labels up
        /// here.
        /// </summary>
        private Dictionary<String, String> _layerAdjustments;

        /// <summary>
        /// Recomputes the map for the given layer and rebuilds both action lists only when the map
        /// differs from the stored one.
        /// </summary>
        public void UpdateActions(LayerInfo layerInfo)
        {
            var layerAdjustments = GetLayerAdjustments(layerInfo);
            // Returning early on an equal map skips clearing the lists and raising
            // OnActionsChanged, so reselecting a layer of the same shape causes no refresh.
            if (PsHelpers.DictionaryEqual(layerAdjustments, _layerAdjustments))
            {
                return;
            }

            _layerAdjustments = layerAdjustments;

            // Both lists are cleared and refilled in one pass over the same map, which keeps them
            // the same length and order.
            _actions.Clear();
            _adjustments.Clear();
            foreach (var keyValuePair in _layerAdjustments)
            {
                _actions.Add(CreateCommandString(keyValuePair.Key));
                _adjustments.Add(CreateAdjustmentString(keyValuePair.Key));
            }

            OnActionsChanged();
        }

        /// <summary>
        /// Encoders receive the adjustment strings; every other control type receives the command
        /// strings.
        /// </summary>
        protected override IEnumerable<String> GetActions(DeviceControlActionType controlActionType) =>
            controlActionType != DeviceControlActionType.encoder ? _actions : _adjustments;

        /// <summary>
        /// For a parameter such as "hasParametergreenHueAdjustment", the prefix branch runs with
        /// the descriptor key "greenHueAdjustment". A plain key such as "opacity" goes to
        /// ApplyAdjustment with an empty descriptor key and a diff of 0.
        /// </summary>
        protected override void RunCommand(String actionParameter)
        {
            (String adjustmentName, String photoshopDescriptorKey) = ParseActionParameter(actionParameter);
            // A prefixed name, split into the prefix and its descriptor key, takes this path. Other
            // names are sent as zero-step adjustments.
            if (adjustmentName == "hasParameter")
            {
                Plugin.RunCommand("hasParameter", photoshopDescriptorKey);
            }
            else
            {
                Plugin.ApplyAdjustment(adjustmentName, photoshopDescriptorKey, 0);
            }
        }

        /// <summary>
        /// The encoder's step count is passed through unchanged as diff, along with the name and
        /// descriptor key split from the parameter.
        /// </summary>
        protected override void ApplyAdjustment(String actionParameter, Int32 diff)
        {
            (String adjustmentName, String photoshopDescriptorKey) = ParseActionParameter(actionParameter);
            Plugin.ApplyAdjustment(adjustmentName, photoshopDescriptorKey, diff);
        }

        /// <summary>
        /// The label is the plugin's command name followed by the map label for this parameter, so
        /// it reflects the map stored by the last UpdateActions.
        /// </summary>
        protected override String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) =>
            $"{Plugin.OriginalCommandName} {_layerAdjustments[actionParameter]}";

        /// <summary>
        /// Returns the bare label stored for this parameter in the current map.
        /// </summary>
        protected override String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) =>
            _layerAdjustments[actionParameter];

        /// <summary>
        /// Collects the entries for one layer: first those chosen by its kind, then user-mask and
        /// vector-mask entries, which are added for any kind.
        /// </summary>
        private static Dictionary<String, String> GetLayerAdjustments(LayerInfo layerInfo)
        {
            var result = new Dictionary<String, String>();

            // With no selected layer the map is empty, so UpdateActions ends up with empty action
            // lists.
            if (layerInfo is null)
            {
                return result;
            }

            switch (layerInfo.LayerKind)
            {
                case LayerKind.Pixel:
                    result.AddRange(GetTransformAdjustments());
                    break;
                case LayerKind.Adjustment:
                    result.AddRange(GetAdjustmentLayerAdjustments(layerInfo.Adjustment));
                    break;
                case LayerKind.Text:
                    result.AddRange(GetTransformAdjustments());
                    result.AddRange(GetTextAdjustments());
                    break;
                case LayerKind.Vector:
                    result.AddRange(GetAdjustmentLayerAdjustments(layerInfo.Adjustment));
                    result.AddRange(GetVectorAdjustments());
                    break;
                case LayerKind.SmartObject:
                    result.AddRange(GetSmartObjectAdjustments(layerInfo.SmartObjectDetails));
                    break;
                case LayerKind.Group:
                    // An artboard group takes precedence, so a group that is both an artboard and
                    // vector-masked gets only artboard entries from this switch.
                    if (layerInfo.ArtboardEnabled)
                    {
                        result.AddRange(GetArtboardAdjustments());
                    }
                    else if (layerInfo.HasVectorMask)
                    {
                        result.AddRange(GetGroupVectorMaskAdjustments());
                    }

                    break;
                case LayerKind.SolidColor:
                    result.AddRange(GetSolidColorAdjustments());
                    break;
                case LayerKind.Any:
                case LayerKind.Video:
                case LayerKind.ThreeD:
                case LayerKind.Gradient:
                case LayerKind.Pattern:
                case LayerKind.Background:
                case LayerKind.GroupEnd:
                    break;
                // Kinds outside the listed ones are logged and still reach the mask checks below.
                default:
                    Tracer.Warning($"{nameof(LayerDynamicAdjustments)}.{nameof(GetLayerAdjustments)}: Unsupported layer kind '{layerInfo.LayerKind}'.");
                    break;
            }

            // The mask checks run after the kind switch, so mask entries come after the kind's
            // entries in the map's order.
            if (layerInfo.HasUserMask)
            {
                result.AddRange(GetUserMaskAdjustments());
            }

            if (layerInfo.HasVectorMask)
            {
                result.AddRange(GetVectorMaskAdjustments());
            }

            return result;
        }

        /// <summary>
        /// Shared by pixel, text and smart-object layers; the keys are plain, so
        /// ParseActionParameter gives them an empty descriptor key.
        /// </summary>
        private static Dictionary<String, String> GetTransformAdjustments() => new()
        {
            { "strokeWidth", "showStrokeParameter" },
            { "opacity", "showOpacityParameter" },
            { "color", "colorGroup.Adjust Layer" },
            { "hue", "hueGroup.Adjust Layer" },
            { "saturation", "saturationGroup.Adjust Layer" },
            { "lightness", "lightnessGroup.Adjust Layer" },
        };

        /// <summary>
        /// Picks the entries from the adjustment's name, by exact match for some names and by
        /// prefix for others. Names that match no case give an empty map.
        /// </summary>
        private static Dictionary<String, String> GetAdjustmentLayerAdjustments(AdjustmentInfo adjustment)
        {
            switch (adjustment.Name)
            {
                // "blackAndWhite" does not start with "blackWhite", so this case and the next one
                // never match the same name.
                case String blackAndWhite when blackAndWhite.StartsWith("blackAndWhite", StringComparison.Ordinal):
                    return new Dictionary<String, String>
                    {
                        { "amountReds", "Reds" },
                        { "amountYellows", "Yellows" },
                        { "amountGreens", "Greens" },
                        { "amountCyans", "Cyans" },
                        { "amountBlues", "Blues" },
                        { "amountMagentas", "Magentas" },
                    };

                case String blackWhite when blackWhite.StartsWith("blackWhite", StringComparison.Ordinal):
                    return new Dictionary<String, String>
                    {
                        { "dynamicLevelParameterAdjust", "Dynamic Level" },
                        { "blackTargetLevelParameter", "Black Clip" },
                    };

                case "brightnessEvent":
                    return new Dictionary<String, String>
                    {
                        { "useLegacyParameter", "Use Legacy" },
                        { "colorParameter", "Color Adjustment" },
                        { "saturationParameter", "Saturation Adjustment" },
                        { "brightnessParameter", "Brightness Adjustment" },
                        { "allParameter", "Use Lab Color" },
                    };

                // Curves and gradient-map names need non-empty Details to parse. Without Details
                // they match no case here and fall to the empty default.
                case String curves when curves.StartsWith("curves", StringComparison.Ordinal)
                    && !String.IsNullOrEmpty(adjustment.Details):
                    var curvesAdjustmentsDetails = JsonHelpers.DeserializeObject<CurvesAdjustmentDetails[]>(adjustment.Details);
                    return GetCurvesAdjustments(curvesAdjustmentsDetails);

                case String gradientMap when gradientMap.StartsWith("gradientMap", StringComparison.Ordinal)
                    && !String.IsNullOrEmpty(adjustment.Details):
                    var gradientMapAdjustmentDetails = JsonHelpers.DeserializeObject<GradientMapAdjustmentDetails>(adjustment.Details);
                    // The form "customStops" lists per-stop entries; every other form gets the
                    // fixed noise-gradient entries.
                    return gradientMapAdjustmentDetails.GradientForm == "customStops"
                        ? GetGradientMapSolidColorAdjustments(gradientMapAdjustmentDetails)
                        : GetGradientMapNoiseAdjustments();

                // The six ranges times three components give 18 entries.
                case "hueSaturation":
                    var hueSaturationRanges = new[] { "red", "yellow", "green", "cyan", "blue", "magenta" };
                    var hueSaturationAdjustments = new Dictionary<String, String>();
                    // This takes every range in turn. For "green" it produces the key
                    // "hasParametergreenHueAdjustment" with the label "greenHue".
                    for (var i = 0; i < hueSaturationRanges.Length; i++)
                    {
                        var range = hueSaturationRanges[i];
                        var prefix = $"{HasParameterPrefix}{range}";

                        hueSaturationAdjustments.Add($"{prefix}HueAdjustment", $"{range}Hue");
                        hueSaturationAdjustments.Add($"{prefix}SaturationAdjustment", $"{range}Saturation");
                        hueSaturationAdjustments.Add($"{prefix}LightnessAdjustment", $"{range}Lightness");
                    }

                    return hueSaturationAdjustments;

                case String invert when invert.StartsWith("invert", StringComparison.Ordinal):
                    return new Dictionary<String, String>();

                case String colorBalance when colorBalance.StartsWith("colorBalance", StringComparison.Ordinal):
                    return new Dictionary<String, String>
                    {
                        { "cyanRedParameter", "Cyan/Red" },
                        { "magentaGreenParameter", "Magenta/Green" },
                        { "yellowBlueParameter", "Yellow/Blue" },
                    };

                case String levels when levels.StartsWith("levels", StringComparison.Ordinal):
                    return new Dictionary<String, String>
                    {
                        { "additive", "Create new channel" },
                        { "presetKindType", "Listbox index" },
                        { "enabled", "Use legacy" },
                        { "nonLinearItem", "Non linear histogram" },
                        { "inputMin", "Input Levels: 0" },
                        { "inputMax", "Input Levels: 255" },
                        { "levelsGamma", "Gamma" },
                        { "outputMin", "Output Levels: 0" },
                        { "outputMax", "Output Levels: 255" },
                        { "withPresetEvent", "Use preset" },
                    };

                case String photoFilter when photoFilter.StartsWith("photoFilter", StringComparison.Ordinal):
                    return new Dictionary<String, String>
                    {
                        { "color", "Choose filter color" },
                        { "preserveLuminosityParameter", "Preserve luminosity" },
                    };

                case String selectiveColor when selectiveColor.StartsWith("selectiveColor", StringComparison.Ordinal):
                    var selectiveColorRanges = new[] { "Cyan", "Magenta", "Yellow", "Black" };
                    var selectiveColorAdjustments = new Dictionary<String, String>();
                    // Four ranges times four inks give 16 entries; for "Cyan" the first key is
                    // "hasParameterCyancyanAdjustment" with the label "Cyan Cyan".
                    for (var i = 0; i < selectiveColorRanges.Length; i++)
                    {
                        var prefix = $"{HasParameterPrefix}{selectiveColorRanges[i]}";

                        selectiveColorAdjustments.Add($"{prefix}cyanAdjustment", $"{selectiveColorRanges[i]} Cyan");
                        selectiveColorAdjustments.Add($"{prefix}magentaAdjustment", $"{selectiveColorRanges[i]} Magenta");
                        selectiveColorAdjustments.Add($"{prefix}yellowAdjustment", $"{selectiveColorRanges[i]} Yellow");
                        selectiveColorAdjustments.Add($"{prefix}blackAdjustment", $"{selectiveColorRanges[i]} Black");
                    }

                    return selectiveColorAdjustments;

                case String vibrance when vibrance.StartsWith("vibrance", StringComparison.Ordinal):
                    return new Dictionary<String, String>
                    {
                        { "vibranceAdjustment", "Vibrance" },
                        { "saturationAdjustment", "Saturation" },
                    };

                default:
                    return new Dictionary<String, String>();
            }
        }

        /// <summary>
        /// Lists the gradient-form entry and then entries for each color stop and transparency
        /// stop, keyed by stop index, with the prefixed key reused as its own label. With
        /// ColorsCount 2 and TransparencyCount 0 there are 1 + 3 + 4 = 8 entries.
        /// </summary>
        private static Dictionary<String, String> GetGradientMapSolidColorAdjustments(GradientMapAdjustmentDetails details)
        {
            var result = new Dictionary<String, String>
            {
                { "hasParameterGradientForm", "Gradient Form" },
            };

            for (var i = 0; i < details.ColorsCount; i++)
            {
                var prefix = $"{HasParameterPrefix}Color{i}";
                result.Add($"{prefix}Type", $"{prefix}Type");
                result.Add($"{prefix}Color", $"{prefix}Color");
                result.Add($"{prefix}Location", $"{prefix}Location");

                // The first stop of each kind gets no midpoint entry; every later stop does.
                if (i > 0)
                {
                    result.Add($"{prefix}Midpoint", $"{prefix}Midpoint");
                }
            }

            for (Int32 i = 0; i < details.TransparencyCount; i++)
            {
                var prefix = $"{HasParameterPrefix}Transparency{i}";
                result.Add($"{prefix}Opacity", $"{prefix}Opacity");
                result.Add($"{prefix}Location", $"{prefix}Location");

                if (i > 0)
                {
                    result.Add($"{prefix}Midpoint", $"{prefix}Midpoint");
                }
            }

            return result;
        }

        /// <summary>
        /// Fixed entries used for any gradient form other than "customStops"; they don't depend on
        /// the details.
        /// </summary>
        private static Dictionary<String, String> GetGradientMapNoiseAdjustments() => new()
        {
            { "hasParameterRandomizeEvent", "Randomize" },
            { "hasParameterVectorColor", "CX Component of Color Vector" },
            { "hasParameterRoughnessVector", "Roughness" },
            { "hasParameterAddTransparency", "Add Transparency" },
            { "hasParameterMinimum", "Minimum Color" },
            { "hasParameterMaximum", "Maximum Color" },
            { "hasParameterShowTransparency", "Show Transparency" },
            { "hasParameterRestrictColors", "Restrict Colors" },
        };

        /// <summary>
        /// Turns each channel's list of curve points into an input entry and an output entry per
        /// point, keyed by channel index i and point index j.
        /// </summary>
        private static Dictionary<String, String> GetCurvesAdjustments(CurvesAdjustmentDetails[] adjustmentsDetails)
        {
            var result = new Dictionary<String, String>();

            for (var i = 0; i < adjustmentsDetails.Length; i++)
            {
                var details = adjustmentsDetails[i];
                // The listed four-character channel codes map to readable names, including their
                // padding spaces; any other code gives an empty name.
                String channel = details.Channel switch
                {
                    "Tl  " => "RGB",
                    "Rd  " => "Red",
                    "Grn " => "Green",
                    "Bl  " => "Blue",
                    _ => String.Empty,
                };

                // For i = 1, channel "Rd  " and j = 0, this adds "hasParameterCurve1Point0Input"
                // labelled "Red: Point 1: Input", so labels count points from 1.
                for (var j = 0; j < details.Curves.Length; j++)
                {
                    var prefix = $"{HasParameterPrefix}Curve{i}Point{j}";
                    result.Add($"{prefix}Input", $"{channel}: Point {j + 1}: Input");
                    result.Add($"{prefix}Output", $"{channel}: Point {j + 1}: Output");
                }
            }

            return result;
        }

        private static Dictionary<String, String> GetUserMaskAdjustments() => new()
        {
            { "hasParameterUserMaskAlmostBlackAmount", "Almost Black" },
            { "hasParameterUserMaskMaxTransparency", "Max Transparency" },
        };

        private static Dictionary<String, String> GetVectorAdjustments() => new()
        {
            { "hasParameterMinWidthRatio", "Min Width" },
            { "hasParameterTopCornerMinRadiusRatio", "Top Left Radius" },
            { "hasParameterTopCornerMaxRadiusRatio", "Top Right Radius" },
            { "hasParameterBottomCornerMinRadiusRatio", "Bottom Left Radius" },
            { "hasParameterBottomCornerMaxRadiusRatio", "Bottom Right Radius" },
            { "hasParameterCornerMinAngleRatio", "Min Angle" },
            { "hasParameterCornerMaxAngleRatio", "Max Angle" },
            { "hasParameterSpacing", "Spacing" },
            { "hasParameterRandomizeAmount", "Randomize" },
            { "hasParameterRandomizeSeed", "Seed" },
        };

        private static Dictionary<String, String> GetVectorMaskAdjustments() => new()
        {
            { "hasParameterMaskOffset", "Offset" },
            { "hasParameterMaskFeather", "Feather" },
        };

        private static Dictionary<String, String> GetArtboardAdjustments() => new()
        {
            { "hasParameterDimensionWidth", "Width" },
            { "hasParameterDimensionHeight", "Height" },
        };

        private static Dictionary<String, String> GetSolidColorAdjustments() => new()
        {
            { "hasParameterreferencePoint", "Reference Point" },
            { "hasParameteroffsetHorizontal", "Horizontal Offset" },
            { "hasParameteroffsetVertical", "Vertical Offset" },
        };

        /// <summary>
        /// Lists an entry for each supported filter on the smart object, then the transform
        /// entries.
        /// </summary>
        private static Dictionary<String, String> GetSmartObjectAdjustments(SmartObjectDetails details)
        {
            var result = new Dictionary<String, String>();
            // Filters are walked from last to first, so the last filter appears first in the map,
            // while each key keeps its filter's position i.
            for (var i = details.Filters.Length - 1; i >= 0; i--)
            {
                var filter = details.Filters[i];
                var name = filter.Name;
                switch (name)
                {
                    case "scaleEvent":
                    case "rotateEvent":
                    case "bass":
                        // Trailing dots are trimmed from the label, so "Scale..." shows as
                        // "Scale"; filters with other names add nothing.
                        result.Add($"{HasParameterPrefix}filter{i}", filter.DisplayName.TrimEnd('.'));
                        break;
                }
            }

            // Transform entries follow the filter entries in the map's order.
            result.AddRange(GetTransformAdjustments());

            return result;
        }

        /// <summary>
        /// A prefixed parameter gives the prefix as the action name and the rest as the descriptor
        /// key. Other parameters are returned unchanged with an empty key.
        /// </summary>
        private static (String, String) ParseActionParameter(String actionParameter)
        {
            // Without the prefix the descriptor key stays empty and the parameter comes back as
            // the name.
            var descriptorKey = String.Empty;
            if (actionParameter.StartsWith(HasParameterPrefix))
            {
                // "hasParameterMaskFeather" yields ("hasParameter", "MaskFeather"); the name is
                // always the prefix constant itself, which RunCommand compares against.
                var split = new[] { HasParameterPrefix, actionParameter.Substring(HasParameterPrefix.Length) };
                descriptorKey = split[1];
                actionParameter = split[0];
            }

            return (actionParameter, descriptorKey);
        }
    }
}
