// Stand-in for the Unity engine's Bounds (UnityEngine): an axis-aligned box given by center and size.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds
    {
        private Vector3 CenterValue;
        private Vector3 ExtentsValue;

        public Bounds(Vector3 center, Vector3 size)
        {
            CenterValue = center;
            ExtentsValue = size * 0.5f;
        }

        public Vector3 center
        {
            get { return CenterValue; }
            set { CenterValue = value; }
        }

        public Vector3 size
        {
            get { return ExtentsValue * 2f; }
            set { ExtentsValue = value * 0.5f; }
        }

        public Vector3 min
        {
            get { return CenterValue - ExtentsValue; }
        }

        public Vector3 max
        {
            get { return CenterValue + ExtentsValue; }
        }

        /// <summary>
        /// Only the Bounds overload exists here; Unity's Bounds can also encapsulate a single
        /// Vector3 point.
        /// </summary>
        public void Encapsulate(Bounds bounds)
        {
            Vector3 low = min;
            Vector3 high = max;
            Vector3 otherLow = bounds.min;
            Vector3 otherHigh = bounds.max;
            Vector3 newLow = new Vector3(Math.Min(low.x, otherLow.x), Math.Min(low.y, otherLow.y), Math.Min(low.z, otherLow.z));
            Vector3 newHigh = new Vector3(Math.Max(high.x, otherHigh.x), Math.Max(high.y, otherHigh.y), Math.Max(high.z, otherHigh.z));
            CenterValue = (newLow + newHigh) * 0.5f;
            ExtentsValue = (newHigh - newLow) * 0.5f;
        }
    }
}
