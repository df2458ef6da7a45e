// Stand-in for Rewired's ControllerMap (Rewired): one category of bindings for one controller type; a host adds them through the player's maps.
using System.Collections.Generic;

namespace Rewired
{
    public class ControllerMap
    {
        public ControllerMap(ControllerType controllerType, string categoryName)
        {
            this.controllerType = controllerType;
            this.categoryName = categoryName;
        }

        public ControllerType controllerType { get; }

        public string categoryName { get; }

        public bool enabled { get; set; } = true;

        public List<ActionElementMap> ButtonMaps { get; } = new List<ActionElementMap>();
    }
}
