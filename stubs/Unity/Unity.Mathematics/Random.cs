// Stand-in for Unity.Mathematics.Random (engine host): a value-type xorshift generator; copies advance separately.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct Random
    {
        public uint state;

        /// <summary>Seed 0 is rejected, as Unity's Random does.</summary>
        public Random(uint seed)
        {
            if (seed == 0) throw new ArgumentException("Seed must be non-zero", nameof(seed));
            state = seed;
            NextState();
        }

        uint NextState()
        {
            uint t = state;
            state ^= state << 13; state ^= state >> 17; state ^= state << 5;
            return t;
        }

        /// <summary>Uniform in [0, 1).</summary>
        public float NextFloat() => (NextState() >> 8) * (1f / 16777216f);
        /// <summary>Uniform in [min, max).</summary>
        public float NextFloat(float min, float max) => min + NextFloat() * (max - min);
        /// <summary>Uniform in [0, max).</summary>
        public int NextInt(int max) => (int)((NextState() * (ulong)max) >> 32);
        /// <summary>Uniform in [min, max).</summary>
        public int NextInt(int min, int max) => min + (int)((NextState() * (ulong)(uint)(max - min)) >> 32);
        /// <summary>A random unit vector in the plane.</summary>
        public float2 NextFloat2Direction()
        {
            float a = NextFloat() * 2f * MathF.PI;
            return new float2(MathF.Cos(a), MathF.Sin(a));
        }
    }
}
