// Stand-in for the Unity engine's AnimationCurve (UnityEngine): Hermite interpolation between keyframes, clamped at both ends.
using System;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private Keyframe[] m_Keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_Keys = (keys ?? new Keyframe[0]).OrderBy(k => k.Time).ToArray();
        }

        public float Evaluate(float time)
        {
            if (m_Keys == null || m_Keys.Length == 0)
            {
                return 0f;
            }
            if (time <= m_Keys[0].Time)
            {
                return m_Keys[0].Value;
            }
            Keyframe last = m_Keys[m_Keys.Length - 1];
            // Times before the first key or after the last always clamp to the end values; Unity's
            // curve can also loop or ping-pong there through its preWrapMode and postWrapMode,
            // which this stub does not have.
            if (time >= last.Time)
            {
                return last.Value;
            }
            int index = 1;
            while (m_Keys[index].Time < time)
            {
                index++;
            }
            Keyframe from = m_Keys[index - 1];
            Keyframe to = m_Keys[index];
            float span = to.Time - from.Time;
            if (span <= 0f)
            {
                return to.Value;
            }
            if (float.IsInfinity(from.OutTangent) || float.IsInfinity(to.InTangent))
            {
                return from.Value;
            }
            float t = (time - from.Time) / span;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * from.Value + h10 * span * from.OutTangent + h01 * to.Value + h11 * span * to.InTangent;
        }
    }
}
