// Stand-in for the Unity engine's Ray (UnityEngine): an origin and a normalized direction.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Ray
    {
        private Vector3 OriginValue;
        private Vector3 DirectionValue;

        public Ray(Vector3 origin, Vector3 direction)
        {
            OriginValue = origin;
            DirectionValue = direction.normalized;
        }

        public Vector3 origin
        {
            get { return OriginValue; }
            set { OriginValue = value; }
        }

        public Vector3 direction
        {
            get { return DirectionValue; }
            set { DirectionValue = value.normalized; }
        }
    }
}
