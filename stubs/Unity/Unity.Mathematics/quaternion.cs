// Stand-in for Unity.Mathematics quaternion and float4x4 (engine host): rotations as a float4 (x, y, z, w); matrices as four columns.
#pragma warning disable CS8981 // Unity.Mathematics names its types in lower case.
using System;

namespace Unity.Mathematics
{
    [Serializable]
    public partial struct quaternion
    {
        public float4 value;
        public quaternion(float x, float y, float z, float w) { value = new float4(x, y, z, w); }
        public quaternion(float4 value) { this.value = value; }

        public static readonly quaternion identity = new quaternion(0, 0, 0, 1);

        public static implicit operator quaternion(UnityEngine.Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator UnityEngine.Quaternion(quaternion q) => new UnityEngine.Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        /// <summary>Rotation of angle radians about a unit axis.</summary>
        public static quaternion AxisAngle(float3 axis, float angle)
        {
            float s = MathF.Sin(angle * 0.5f);
            return new quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(angle * 0.5f));
        }

        /// <summary>Looks along forward with up as close to upwards as possible; zero, non-finite or parallel inputs give identity.</summary>
        public static quaternion LookRotationSafe(float3 forward, float3 up)
        {
            float fl = math.lengthsq(forward), ul = math.lengthsq(up);
            if (!(fl > 1e-12f) || !(ul > 1e-12f) || float.IsInfinity(fl) || float.IsInfinity(ul)) return identity;
            float3 f = forward / MathF.Sqrt(fl);
            float3 r = math.cross(up / MathF.Sqrt(ul), f);
            float rl = math.lengthsq(r);
            if (!(rl > 1e-10f)) return identity;
            r /= MathF.Sqrt(rl);
            return FromColumns(r, math.cross(f, r), f);
        }

        // Orthonormal basis (the rotated x, y, z axes) to quaternion.
        static quaternion FromColumns(float3 c0, float3 c1, float3 c2)
        {
            float m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z;
            float tr = m00 + m11 + m22, s;
            if (tr > 0) { s = MathF.Sqrt(tr + 1) * 2; return new quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, s / 4); }
            if (m00 > m11 && m00 > m22) { s = MathF.Sqrt(1 + m00 - m11 - m22) * 2; return new quaternion(s / 4, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
            if (m11 > m22) { s = MathF.Sqrt(1 + m11 - m00 - m22) * 2; return new quaternion((m01 + m10) / s, s / 4, (m12 + m21) / s, (m02 - m20) / s); }
            s = MathF.Sqrt(1 + m22 - m00 - m11) * 2;
            return new quaternion((m02 + m20) / s, (m12 + m21) / s, s / 4, (m10 - m01) / s);
        }

        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }

    /// <summary>A 4x4 matrix stored as four columns.</summary>
    [Serializable]
    public partial struct float4x4
    {
        public float4 c0, c1, c2, c3;
    }
}
