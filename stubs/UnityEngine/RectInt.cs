// Stand-in for the Unity engine's RectInt (UnityEngine): a 2D integer rectangle.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct RectInt
    {
        private int XValue;
        private int YValue;
        private int WidthValue;
        private int HeightValue;

        public RectInt(int x, int y, int width, int height)
        {
            XValue = x;
            YValue = y;
            WidthValue = width;
            HeightValue = height;
        }

        public int width
        {
            get { return WidthValue; }
        }

        public int height
        {
            get { return HeightValue; }
        }

        /// <summary>Setting a minimum keeps the opposite edge where it is.</summary>
        public int xMin
        {
            get { return Math.Min(XValue, XValue + WidthValue); }
            set
            {
                int oldMax = xMax;
                XValue = value;
                WidthValue = oldMax - XValue;
            }
        }

        public int xMax
        {
            get { return Math.Max(XValue, XValue + WidthValue); }
            set { WidthValue = value - XValue; }
        }

        public int yMin
        {
            get { return Math.Min(YValue, YValue + HeightValue); }
            set
            {
                int oldMax = yMax;
                YValue = value;
                HeightValue = oldMax - YValue;
            }
        }

        public int yMax
        {
            get { return Math.Max(YValue, YValue + HeightValue); }
            set { HeightValue = value - YValue; }
        }
    }
}
