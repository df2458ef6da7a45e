// Stand-in for Rewired's CustomController (Rewired): a controller whose element values the game sets itself; it keeps them.
using System.Collections.Generic;

namespace Rewired
{
    public class CustomController : Controller
    {
        private readonly Dictionary<string, float> AxisValues = new Dictionary<string, float>();
        private readonly Dictionary<string, bool> ButtonValues = new Dictionary<string, bool>();

        public CustomController() : base(ControllerType.Custom)
        {
        }

        public void SetAxisValue(string name, float value)
        {
            AxisValues[name] = value;
        }

        public void SetButtonValue(string name, bool value)
        {
            ButtonValues[name] = value;
        }
    }
}
