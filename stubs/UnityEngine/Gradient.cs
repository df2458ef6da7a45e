// Stand-in for the Unity engine's Gradient (UnityEngine): color and alpha keys blended linearly; a new gradient is white.
using System;

namespace UnityEngine
{
    [Serializable]
    public class Gradient
    {
        [SerializeField] private Color[] m_Colors = { Color.white, Color.white };
        [SerializeField] private float[] m_ColorTimes = { 0f, 1f };
        [SerializeField] private float[] m_Alphas = { 1f, 1f };
        [SerializeField] private float[] m_AlphaTimes = { 0f, 1f };

        /// <summary>
        /// Always blends linearly between keys; Unity's gradients also have a fixed mode that steps
        /// from one key to the next.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color color = Blend(m_Colors, m_ColorTimes, time, Color.Lerp, Color.white);
            color.a = Blend(m_Alphas, m_AlphaTimes, time, Mathf.Lerp, 1f);
            return color;
        }

        private static T Blend<T>(T[] values, float[] times, float time, Func<T, T, float, T> lerp, T fallback)
        {
            if (values == null || values.Length == 0)
            {
                return fallback;
            }
            if (time <= times[0])
            {
                return values[0];
            }
            for (int i = 1; i < values.Length; i++)
            {
                if (time <= times[i])
                {
                    float span = times[i] - times[i - 1];
                    return span <= 0f ? values[i] : lerp(values[i - 1], values[i], (time - times[i - 1]) / span);
                }
            }
            return values[values.Length - 1];
        }
    }
}
