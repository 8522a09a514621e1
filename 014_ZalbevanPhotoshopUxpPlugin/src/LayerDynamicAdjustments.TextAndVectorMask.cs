namespace Zalbevan.PhotoshopUxpPlugin
{
    using System;
    using System.Collections.Generic;

    // The part of the layer adjustments page that the first file lacks: its constructor and the
    // adjustments of text layers and of groups with a vector mask.
    public partial class LayerDynamicAdjustments
    {
        public LayerDynamicAdjustments()
            : base("Layer adjustments", "Adjustments available when a layer is selected, to inspect and set its attributes.")
        {
            this._actions = new List<String>();
            this._adjustments = new List<String>();
        }

        private static Dictionary<String, String> GetTextAdjustments() => new()
        {
            { "hasParameterTextSize", "Size" },
            { "hasParameterTextLeading", "Leading" },
            { "hasParameterTextKerning", "Kerning" },
            { "hasParameterTextTracking", "Tracking" },
            { "hasParameterTextBaselineShift", "Baseline Shift" },
            { "hasParameterTextHorizontalScale", "Horizontal Scale" },
            { "hasParameterTextVerticalScale", "Vertical Scale" },
            { "hasParameterTextColor", "Text Color" },
        };

        private static Dictionary<String, String> GetGroupVectorMaskAdjustments() => new()
        {
            { "hasParameterGroupX", "Group X" },
            { "hasParameterGroupY", "Group Y" },
            { "hasParameterGroupWidth", "Group Width" },
            { "hasParameterGroupHeight", "Group Height" },
            { "hasParameterGroupAngle", "Group Angle" },
            { "hasParameterGroupOpacity", "Group Opacity" },
        };
    }
}
