/*
 * Holds a layer's kind and, for adjustment layers, its adjustment kind; Json.NET writes both as
 * enum names rather than numbers, a new instance starts at none and unknown, and ChangeData
 * overwrites both values together.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zalbevan
{

    public enum LayerType
    {
        none,
        layerSection,
        layer,
        shapeLayer,
        textLayer,
        adjustmentLayer,
        backgroundLayer,
    }

    public enum AdjustmentLayerType
    {
        unknown,
        brightnessEvent, //: 'Brightness/Contrast',
        levels,
        curves,
        exposure,
        vibrance,
        hueSaturation,
        colorBalance,
        blackAndWhite,
        photoFilter,
        channelMixer,
        posterization,
        thresholdClassEvent, //: 'Threshold',
        gradientMapClass, //: 'Gradient Map',
        selectiveColor,
        colorLookup,
    }

    public  class LayerData
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public LayerType Type { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public AdjustmentLayerType AdjustmentType { get; set; }

        public LayerData()
		{
            Type = LayerType.none;
            AdjustmentType = AdjustmentLayerType.unknown;
		}

        /// <summary>
        /// Leaving out adjustmentType resets AdjustmentType to unknown, so a change to a
        /// non-adjustment kind also clears any earlier adjustment kind.
        /// </summary>
        public void ChangeData(LayerType type, AdjustmentLayerType adjustmentType = AdjustmentLayerType.unknown)
		{
            Type = type;
            AdjustmentType = adjustmentType;
		}
    }
}
