// Stand-in for the Unity engine's KeyCode (UnityEngine): the keys src names.
namespace UnityEngine
{
    /// <summary>
    /// Lists only some of Unity's many key codes.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Plus = 43,
        Minus = 45,
        X = 120,
        Z = 122,
        KeypadMinus = 269,
        KeypadPlus = 270,
        RightControl = 305,
        LeftShift = 304,
        LeftControl = 306,
        Mouse1 = 324,
        Mouse2 = 325,
        Joystick1Button0 = 350,
        Joystick1Button1 = 351,
        Joystick1Button2 = 352,
        Joystick1Button3 = 353,
        Joystick1Button4 = 354,
        Joystick1Button5 = 355,
        Joystick1Button6 = 356,
        Joystick1Button7 = 357,
        Joystick1Button8 = 358,
        Joystick1Button9 = 359
    }
}
