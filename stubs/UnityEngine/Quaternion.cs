// Stand-in for the Unity engine: Quaternion with Unity's conventions (left-handed, degrees,
// Euler angles applied z first, then x, then y).
using System;

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        const float Rad = MathF.PI / 180f;
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float len = MathF.Sqrt(Dot(axis, axis));
            if (len == 0) return identity;
            float s = MathF.Sin(angle * Rad / 2) / len;
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(angle * Rad / 2));
        }

        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, new Vector3(0, 1, 0)) * AngleAxis(x, new Vector3(1, 0, 0)) * AngleAxis(z, new Vector3(0, 0, 1));

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            var a = Normalize(fromDirection);
            var b = Normalize(toDirection);
            float d = Dot(a, b);
            if (d < -0.999999f)
            {
                // Opposite directions: half a turn about any axis square to them.
                var axis = Cross(new Vector3(1, 0, 0), a);
                if (Dot(axis, axis) < 1e-6f) axis = Cross(new Vector3(0, 1, 0), a);
                return AngleAxis(180f, axis);
            }
            var c = Cross(a, b);
            return Normalize(new Quaternion(c.x, c.y, c.z, 1 + d));
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        /// <summary>The rotation whose forward (z) is forward and whose up lies towards world up.</summary>
        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = Normalize(forward);
            // A zero forward gives identity silently here, while Unity also returns identity but
            // logs that the look rotation viewing vector is zero.
            if (Dot(f, f) == 0) return identity;
            var r = Cross(new Vector3(0, 1, 0), f);
            if (Dot(r, r) < 1e-12f) return FromToRotation(new Vector3(0, 0, 1), f);
            r = Normalize(r);
            var u = Cross(f, r);
            // Columns r, u, f of the rotation matrix, turned into a quaternion.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float t = m00 + m11 + m22, s;
            if (t > 0)
            {
                s = MathF.Sqrt(t + 1) * 2;
                return new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, s / 4);
            }
            if (m00 > m11 && m00 > m22)
            {
                s = MathF.Sqrt(1 + m00 - m11 - m22) * 2;
                return new Quaternion(s / 4, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            if (m11 > m22)
            {
                s = MathF.Sqrt(1 + m11 - m00 - m22) * 2;
                return new Quaternion((m01 + m10) / s, s / 4, (m12 + m21) / s, (m02 - m20) / s);
            }
            s = MathF.Sqrt(1 + m22 - m00 - m11) * 2;
            return new Quaternion((m02 + m20) / s, (m12 + m21) / s, s / 4, (m10 - m01) / s);
        }

        /// <summary>Turns from towards to by at most maxDegreesDelta degrees (slerp).</summary>
        public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta)
        {
            float d = from.x * to.x + from.y * to.y + from.z * to.z + from.w * to.w;
            if (d < 0) { to = new Quaternion(-to.x, -to.y, -to.z, -to.w); d = -d; }
            if (d > 0.999999f) return to;
            float theta = MathF.Acos(d);   // half the angle between them
            float k = MathF.Min(1f, maxDegreesDelta / (2 * theta / Rad));
            float sa = MathF.Sin(theta), wa = MathF.Sin((1 - k) * theta) / sa, wb = MathF.Sin(k * theta) / sa;
            return new Quaternion(from.x * wa + to.x * wb, from.y * wa + to.y * wb, from.z * wa + to.z * wb, from.w * wa + to.w * wb);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + w t + q × t, with t = 2 (q × v)
            var u = new Vector3(q.x, q.y, q.z);
            var t = Cross(u, v);
            t = new Vector3(2 * t.x, 2 * t.y, 2 * t.z);
            var c = Cross(u, t);
            return new Vector3(v.x + q.w * t.x + c.x, v.y + q.w * t.y + c.y, v.z + q.w * t.z + c.z);
        }

        static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        static Vector3 Normalize(Vector3 v)
        {
            float len = MathF.Sqrt(Dot(v, v));
            return len > 1e-5f ? new Vector3(v.x / len, v.y / len, v.z / len) : new Vector3(0, 0, 0);
        }
        static Quaternion Normalize(Quaternion q)
        {
            float len = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / len, q.y / len, q.z / len, q.w / len);
        }
    }
}
