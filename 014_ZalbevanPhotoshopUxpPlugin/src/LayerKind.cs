namespace Zalbevan.PhotoshopUxpPlugin
{
    /// <summary>
    /// The kind of a layer, as the UXP panel reports it in LayerInfo (by name or number).
    /// </summary>
    public enum LayerKind
    {
        Any,
        Pixel,
        Adjustment,
        Text,
        Vector,
        SmartObject,
        Video,
        Group,
        ThreeD,
        Gradient,
        Pattern,
        SolidColor,
        Background,
        GroupEnd,
    }
}
