// Stand-in for the Unity engine's Animator (UnityEngine).
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Drives an animation state machine; the stand-in keeps the parameters and the state last
    /// played, and animates nothing. Names and hashes address the same parameter.
    /// </summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> Bools = new Dictionary<int, bool>();

        private readonly Dictionary<int, float> Floats = new Dictionary<int, float>();

        private readonly HashSet<int> Triggers = new HashSet<int>();

        private int PlayedStateHash;

        private float PlayedNormalizedTime;

        /// <summary>
        /// A stable id for a parameter or state name (CRC-32 of its UTF-8 bytes).
        /// </summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? string.Empty))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            return (int)(crc ^ 0xFFFFFFFFu);
        }

        public void SetBool(int id, bool value)
        {
            Bools[id] = value;
        }

        public void SetFloat(int id, float value)
        {
            Floats[id] = value;
        }

        public void SetTrigger(int id)
        {
            Triggers.Add(id);
        }

        public void SetTrigger(string name)
        {
            SetTrigger(StringToHash(name));
        }

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            PlayedStateHash = stateNameHash;
            PlayedNormalizedTime = normalizedTime;
        }
    }
}
