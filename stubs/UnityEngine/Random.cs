// Stand-in for the Unity engine's Random (UnityEngine): a deterministic xorshift128 generator, seeded with InitState.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] private int s0;
            [SerializeField] private int s1;
            [SerializeField] private int s2;
            [SerializeField] private int s3;

            internal State(uint a, uint b, uint c, uint d)
            {
                s0 = (int)a;
                s1 = (int)b;
                s2 = (int)c;
                s3 = (int)d;
            }

            internal uint A
            {
                get { return (uint)s0; }
            }

            internal uint B
            {
                get { return (uint)s1; }
            }

            internal uint C
            {
                get { return (uint)s2; }
            }

            internal uint D
            {
                get { return (uint)s3; }
            }
        }

        private static uint X;
        private static uint Y;
        private static uint Z;
        private static uint W;

        static Random()
        {
            // Every run starts from seed 0 in this stub, so the sequence repeats. Unity seeds from
            // an arbitrary value at startup.
            InitState(0);
        }

        public static void InitState(int seed)
        {
            X = (uint)seed;
            Y = X * 1812433253u + 1u;
            Z = Y * 1812433253u + 1u;
            W = Z * 1812433253u + 1u;
        }

        public static State state
        {
            get { return new State(X, Y, Z, W); }
            set
            {
                X = value.A;
                Y = value.B;
                Z = value.C;
                W = value.D;
            }
        }

        private static uint NextUInt()
        {
            uint t = X ^ (X << 11);
            X = Y;
            Y = Z;
            Z = W;
            W = W ^ (W >> 19) ^ t ^ (t >> 8);
            return W;
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value
        {
            get { return (NextUInt() & 0x7FFFFFu) / 8388607f; }
        }

        /// <summary>A float in [min, max], both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        /// <summary>An int in [min, max), max excluded; min when both are equal.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            if (minInclusive < maxExclusive)
            {
                uint span = (uint)((long)maxExclusive - minInclusive);
                return (int)(minInclusive + NextUInt() % span);
            }
            uint reverseSpan = (uint)((long)minInclusive - maxExclusive);
            return (int)(minInclusive - NextUInt() % reverseSpan);
        }
    }
}
