// Stand-in for the Unity engine's Rect (UnityEngine): a 2D float rectangle given by position and size.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Rect
    {
        private float XValue;
        private float YValue;
        private float WidthValue;
        private float HeightValue;

        public Rect(float x, float y, float width, float height)
        {
            XValue = x;
            YValue = y;
            WidthValue = width;
            HeightValue = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
        {
        }

        /// <summary>Setting a minimum keeps the opposite edge where it is.</summary>
        public float xMin
        {
            get { return XValue; }
            set
            {
                float oldMax = xMax;
                XValue = value;
                WidthValue = oldMax - XValue;
            }
        }

        public float xMax
        {
            get { return XValue + WidthValue; }
            set { WidthValue = value - XValue; }
        }

        public float yMin
        {
            get { return YValue; }
            set
            {
                float oldMax = yMax;
                YValue = value;
                HeightValue = oldMax - YValue;
            }
        }

        public float yMax
        {
            get { return YValue + HeightValue; }
            set { HeightValue = value - YValue; }
        }

        public bool Contains(Vector3 point)
        {
            return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        }

        public bool Overlaps(Rect other)
        {
            return other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
        }

        /// <summary>With allowInverse, rectangles of negative width or height are turned around first.</summary>
        public bool Overlaps(Rect other, bool allowInverse)
        {
            return allowInverse ? Normalized(this).Overlaps(Normalized(other)) : Overlaps(other);
        }

        private static Rect Normalized(Rect rect)
        {
            float x = Math.Min(rect.xMin, rect.xMax);
            float y = Math.Min(rect.yMin, rect.yMax);
            return new Rect(x, y, Math.Abs(rect.WidthValue), Math.Abs(rect.HeightValue));
        }
    }
}
