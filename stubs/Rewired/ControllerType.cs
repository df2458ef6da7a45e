// Stand-in for Rewired's ControllerType (Rewired): the kinds of input device.
namespace Rewired
{
    public enum ControllerType
    {
        Keyboard,
        Mouse,
        Joystick,
        Custom
    }
}
