// Stand-in for Rewired's Mouse (Rewired): the pointer position and axes (0 = x, 1 = y, 2 = wheel); a host sets them.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public class Mouse : Controller
    {
        public Mouse() : base(ControllerType.Mouse)
        {
            Axes = new List<Axis> { new Axis(), new Axis(), new Axis() };
        }

        public Vector2 screenPosition { get; set; }

        public IList<Axis> Axes { get; }

        public class Axis
        {
            public float value { get; set; }
        }
    }
}
