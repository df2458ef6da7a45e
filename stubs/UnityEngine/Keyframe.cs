// Stand-in for the Unity engine's Keyframe (UnityEngine): one key of an AnimationCurve (time, value, tangents).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        [SerializeField] private float m_Time;
        [SerializeField] private float m_Value;
        [SerializeField] private float m_InTangent;
        [SerializeField] private float m_OutTangent;

        public Keyframe(float time, float value)
        {
            m_Time = time;
            m_Value = value;
            m_InTangent = 0f;
            m_OutTangent = 0f;
        }

        /// <summary>
        /// Internal here, while Unity's Keyframe has public read-write time, value and tangent
        /// properties.
        /// </summary>
        internal float Time
        {
            get { return m_Time; }
        }

        internal float Value
        {
            get { return m_Value; }
        }

        internal float InTangent
        {
            get { return m_InTangent; }
        }

        internal float OutTangent
        {
            get { return m_OutTangent; }
        }
    }
}
