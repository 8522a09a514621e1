/*
 * Lists the color adjustment modes, with None as the zero default value.
 */
namespace Zalbevan
{
	public enum LightroomColorMode
	{
		None,
		Hue,
		Saturation,
		Luminance,
		BlackAndWhite
	}
}
