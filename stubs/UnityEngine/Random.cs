// Stand-in for the Unity engine's Random: a seeded xorshift128 generator whose state can be saved and restored.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal int s0;
            [SerializeField] internal int s1;
            [SerializeField] internal int s2;
            [SerializeField] internal int s3;
        }

        static State s_state;

        /// <summary>
        /// The stub always starts from seed 0, so every run gives the same sequence until InitState
        /// is called. Unity seeds the generator with an unpredictable value at startup.
        /// </summary>
        static Random() => InitState(0);

        public static State state
        {
            get => s_state;
            set => s_state = value;
        }

        public static void InitState(int seed)
        {
            uint s = (uint)seed;
            uint s0 = s;
            uint s1 = s0 * 1812433253u + 1u;
            uint s2 = s1 * 1812433253u + 1u;
            uint s3 = s2 * 1812433253u + 1u;
            s_state = new State { s0 = (int)s0, s1 = (int)s1, s2 = (int)s2, s3 = (int)s3 };
        }

        static uint Next()
        {
            uint x = (uint)s_state.s0;
            uint w = (uint)s_state.s3;
            x ^= x << 11;
            x ^= x >> 8;
            uint result = w ^ (w >> 19) ^ x;
            s_state.s0 = s_state.s1;
            s_state.s1 = s_state.s2;
            s_state.s2 = s_state.s3;
            s_state.s3 = (int)result;
            return result;
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        /// <summary>An int in [minInclusive, maxExclusive); min when the range is empty.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
                return minInclusive;
            if (minInclusive < maxExclusive)
                return (int)(minInclusive + (long)(Next() % (ulong)((long)maxExclusive - minInclusive)));
            return (int)(minInclusive - (long)(Next() % (ulong)((long)minInclusive - maxExclusive)));
        }

        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    }
}
