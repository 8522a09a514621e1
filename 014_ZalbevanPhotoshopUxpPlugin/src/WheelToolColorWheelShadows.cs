/*
 * Shadows color wheel: passes its three fixed strings to the shared base constructor.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    public class WheelToolColorWheelShadows : WheelToolColorWheelBase
    {
        public WheelToolColorWheelShadows() : base("Color_Wheels_Shadows", "Color_Wheels_Shadows_Lift", "Lift_Shadows") { }
    }
}
