// Stand-in for Unity.Mathematics.math (engine host): the scalar, vector and quaternion functions the systems call.
#pragma warning disable CS8981 // Unity.Mathematics names its types in lower case.
using System;

namespace Unity.Mathematics
{
    public static partial class math
    {
        public const float PI = MathF.PI;
        const float FLT_MIN_NORMAL = 1.17549435e-38f;

        public static float abs(float x) => MathF.Abs(x);
        public static float sign(float x) => x > 0 ? 1f : x < 0 ? -1f : 0f;
        public static float floor(float x) => MathF.Floor(x);
        public static float ceil(float x) => MathF.Ceiling(x);
        public static float sqrt(float x) => MathF.Sqrt(x);
        public static float rcp(float x) => 1f / x;
        public static float min(float a, float b) => a < b ? a : b;
        public static int min(int a, int b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
        public static int max(int a, int b) => a > b ? a : b;
        public static uint max(uint a, uint b) => a > b ? a : b;
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float2 clamp(float2 x, float2 a, float2 b) => new float2(clamp(x.x, a.x, b.x), clamp(x.y, a.y, b.y));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float radians(float degrees) => degrees * (PI / 180f);
        public static float sin(float x) => MathF.Sin(x);
        public static float cos(float x) => MathF.Cos(x);

        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float lengthsq(float2 v) => dot(v, v);
        public static float lengthsq(float3 v) => dot(v, v);
        public static float length(float3 v) => MathF.Sqrt(dot(v, v));
        public static float distancesq(float3 a, float3 b) => lengthsq(b - a);
        public static float distance(float3 a, float3 b) => length(b - a);
        /// <summary>v made unit length, or defaultvalue when v is (nearly) zero.</summary>
        public static float3 normalizesafe(float3 v, float3 defaultvalue = default)
        {
            float l = dot(v, v);
            return l > FLT_MIN_NORMAL ? v / MathF.Sqrt(l) : defaultvalue;
        }

        public static bool4 isfinite(float4 v) => new bool4(float.IsFinite(v.x), float.IsFinite(v.y), float.IsFinite(v.z), float.IsFinite(v.w));
        public static bool all(bool4 v) => v.x && v.y && v.z && v.w;

        public static float3 up() => new float3(0, 1, 0);
        public static float3 forward(quaternion q) => rotate(q, new float3(0, 0, 1));

        public static quaternion normalize(quaternion q) => new quaternion(q.value * (1f / MathF.Sqrt(dot(q.value, q.value))));
        public static quaternion inverse(quaternion q)
        {
            float4 v = q.value;
            float n = dot(v, v);
            return new quaternion(-v.x / n, -v.y / n, -v.z / n, v.w / n);
        }
        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value, q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }
        public static float3 mul(quaternion q, float3 v) => rotate(q, v);
        public static float3 rotate(quaternion q, float3 v)
        {
            float3 u = q.value.xyz;
            float3 t = 2f * cross(u, v);
            return v + q.value.w * t + cross(u, t);
        }
        /// <summary>Spherical interpolation along the shorter arc; t is not clamped.</summary>
        public static quaternion slerp(quaternion a, quaternion b, float t)
        {
            float4 p = a.value, q = b.value;
            float d = dot(p, q);
            if (d < 0) { q = q * -1f; d = -d; }
            if (d > 0.9995f) return normalize(new quaternion(p + (q + p * -1f) * t));
            float angle = MathF.Acos(d), s = MathF.Sin(angle);
            return new quaternion(p * (MathF.Sin((1 - t) * angle) / s) + q * (MathF.Sin(t * angle) / s));
        }
    }
}
