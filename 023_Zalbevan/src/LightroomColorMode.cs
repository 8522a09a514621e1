/*
 * Lists the colour modes; None is 0, so it is the default value.
 */
namespace Zalbevan
{
    public enum LightroomColorMode
    {
        None,
        Hue,
        Saturation,
        Luminance,
        BlackAndWhite,
        Bw,
        Color,
        Profiles
    }
}
