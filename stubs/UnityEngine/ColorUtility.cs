// Stand-in for the Unity engine's ColorUtility (UnityEngine): colors written as hex strings.
using System;

namespace UnityEngine
{
    public static class ColorUtility
    {
        /// <summary>
        /// The color as "RRGGBB" (upper-case hex, no alpha); each channel is clamped to 0..1 and
        /// rounded to a byte.
        /// </summary>
        public static string ToHtmlStringRGB(Color color)
        {
            return ToByte(color.r).ToString("X2") + ToByte(color.g).ToString("X2") + ToByte(color.b).ToString("X2");
        }

        private static byte ToByte(float value)
        {
            return (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
        }
    }
}
