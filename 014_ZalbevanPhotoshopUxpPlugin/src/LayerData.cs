/*
 * Defines the JSON shapes for layer and command data, each property tied to a camelCase key by a
 * Newtonsoft attribute. LayerInfo is the largest shape and nests AdjustmentInfo, the LayerLocking
 * flags and SmartObjectDetails, whose Filter entries hold a name and a display name.
 * CurvesAdjustmentDetails nests Curve points in the same way. UxpCommand and UxpMessage are flat
 * envelopes of strings and arrays. LayerData is the only type with behavior: its two enum fields
 * start at none and unknown and change together through ChangeData.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zalbevan.PhotoshopUxpPlugin
{
    public class LayerData
    {
        /// <summary>
        /// StringEnumConverter reads and writes the enum member name, such as "none", instead of
        /// its number, so renaming a member changes the JSON. The same holds for AdjustmentType
        /// below.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public LayerType Type { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public AdjustmentLayerType AdjustmentType { get; set; }

        /// <summary>
        /// Both fields start at no layer (none) and unknown, so a layer that was never described reads
        /// as no layer.
        /// </summary>
        public LayerData()
        {
            Type = LayerType.none;
            AdjustmentType = AdjustmentLayerType.unknown;
        }

        /// <summary>
        /// Sets both fields in one call. Because adjustmentType defaults to unknown, a call that
        /// passes only a type, such as ChangeData(LayerType.none), also resets any earlier
        /// adjustment type to unknown.
        /// </summary>
        public void ChangeData(LayerType type, AdjustmentLayerType adjustmentType = AdjustmentLayerType.unknown)
        {
            this.Type = type;
            this.AdjustmentType = adjustmentType;
        }
    }

    public class Curve
    {
        [JsonProperty("input")]
        public int Input { get; set; }

        [JsonProperty("output")]
        public int Output { get; set; }
    }

    public class CurvesAdjustmentDetails
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }

        /// <summary>
        /// Nothing here checks the number or order of the points, and a missing "curves" key leaves
        /// the array null.
        /// </summary>
        [JsonProperty("curves")]
        public Curve[] Curves { get; set; }
    }

    public class GradientMapAdjustmentDetails
    {
        [JsonProperty("colorsCount")]
        public int ColorsCount { get; set; }

        [JsonProperty("transparencyCount")]
        public int TransparencyCount { get; set; }

        [JsonProperty("gradientForm")]
        public string GradientForm { get; set; }
    }

    public class Filter
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("displayName")]
        public string DisplayName { get; set; }
    }

    public class SmartObjectDetails
    {
        [JsonProperty("filters")]
        public Filter[] Filters { get; set; }
    }

    public class AdjustmentInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("details")]
        public string Details { get; set; }
    }

    /// <summary>
    /// Each flag stays false when its key is absent from the JSON, because Newtonsoft leaves unset
    /// properties at their default.
    /// </summary>
    public class LayerLocking
    {
        [JsonProperty("protectAll")]
        public bool ProtectAll { get; set; }

        [JsonProperty("protectArtboardAutonest")]
        public bool ProtectArtboardAutonest { get; set; }

        [JsonProperty("protectComposite")]
        public bool ProtectComposite { get; set; }

        [JsonProperty("protectPosition")]
        public bool ProtectPosition { get; set; }

        [JsonProperty("protectTransparency")]
        public bool ProtectTransparency { get; set; }
    }

    public class LayerInfo
    {
        [JsonProperty("adjustment")]
        public AdjustmentInfo Adjustment { get; set; }

        [JsonProperty("hasFilterMask")]
        public bool HasFilterMask { get; set; }

        [JsonProperty("hasUserMask")]
        public bool HasUserMask { get; set; }

        [JsonProperty("hasVectorMask")]
        public bool HasVectorMask { get; set; }

        /// <summary>
        /// Unlike the enum properties of LayerData, this property has no StringEnumConverter
        /// attribute of its own.
        /// </summary>
        [JsonProperty("layerKind")]
        public LayerKind LayerKind { get; set; }

        [JsonProperty("layerLocking")]
        public LayerLocking LayerLocking { get; set; }

        [JsonProperty("artboardEnabled")]
        public bool ArtboardEnabled { get; set; }

        [JsonProperty("smartObjectDetails")]
        public SmartObjectDetails SmartObjectDetails { get; set; }
    }

    public class UxpCommand
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("incrementValues")]
        public double[] IncrementValues { get; set; }

        [JsonProperty("args")]
        public string[] Args { get; set; }
    }

    public class UxpMessage
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Payload is a plain string, so any structured content has to be encoded inside that
        /// string rather than sent as a nested JSON object.
        /// </summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }
    }
}
