// Stand-in for Unity's Mathf and Random (engine host): float math helpers and a shared random source.
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float f) => MathF.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values)
        {
            if (values.Length == 0) return 0;
            float m = values[0];
            foreach (float v in values) if (v > m) m = v;
            return m;
        }
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
        public static float PingPong(float t, float length)
        {
            if (length <= 0) return 0;
            float m = t - MathF.Floor(t / (length * 2f)) * length * 2f;
            return length - MathF.Abs(m - length);
        }
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Tan(float f) => MathF.Tan(f);
        public static float Atan(float f) => MathF.Atan(f);
        // Math.Round rounds halves to even, as Unity's RoundToInt does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    }

    public static partial class Random
    {
        /// <summary>Uniform in [0, 1], both ends included.</summary>
        public static float value => (float)(System.Random.Shared.Next(0, 16777217) / 16777216.0);
        /// <summary>Uniform in [min, max): the int overload excludes max; max &lt;= min gives min.</summary>
        public static int Range(int min, int max) => max <= min ? min : System.Random.Shared.Next(min, max);
    }
}
