/*
 * Master color wheel: passes its three fixed strings to the shared base constructor.
 */
namespace Zalbevan.PhotoshopUxpPlugin
{
    public class WheelToolColorWheelMaster : WheelToolColorWheelBase
    {
        public WheelToolColorWheelMaster() : base("Color_Wheels_Master","Color_Wheels_Master_Lift", "Lift") { }
    }
}
