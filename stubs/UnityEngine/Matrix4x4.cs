// Stand-in for the Unity engine: Matrix4x4 (affine use only), Bounds and Ray.
using System;

namespace UnityEngine
{
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            FromColumns(q * new Vector3(s.x, 0, 0), q * new Vector3(0, s.y, 0), q * new Vector3(0, 0, s.z), pos);

        /// <summary>The affine matrix whose axes are x, y, z and whose translation is t.</summary>
        internal static Matrix4x4 FromColumns(Vector3 x, Vector3 y, Vector3 z, Vector3 t) => new Matrix4x4
        {
            m00 = x.x, m10 = x.y, m20 = x.z,
            m01 = y.x, m11 = y.y, m21 = y.z,
            m02 = z.x, m12 = z.y, m22 = z.z,
            m03 = t.x, m13 = t.y, m23 = t.z, m33 = 1
        };

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
    }

    public struct Ray
    {
        Vector3 _direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; _direction = direction.normalized; }
        public Vector3 origin { get; set; }
        public Vector3 direction { get => _direction; set => _direction = value.normalized; }
        public Vector3 GetPoint(float distance) => origin + _direction * distance;
    }

    public struct Bounds
    {
        Vector3 _extents;
        /// <summary>
        /// This constructor is internal here, while Unity's Bounds(center, size) constructor is
        /// public, so code outside this assembly cannot build a Bounds this way.
        /// </summary>
        internal Bounds(Vector3 center, Vector3 size) { this.center = center; _extents = size * 0.5f; }
        public Vector3 center { get; set; }
        public Vector3 min { get => center - _extents; set => SetMinMax(value, max); }
        public Vector3 max { get => center + _extents; set => SetMinMax(min, value); }

        void SetMinMax(Vector3 lo, Vector3 hi) { _extents = (hi - lo) * 0.5f; center = lo + _extents; }

        public void Encapsulate(Bounds bounds)
        {
            Vector3 a = min, b = max, c = bounds.min, d = bounds.max;
            SetMinMax(new Vector3(MathF.Min(a.x, c.x), MathF.Min(a.y, c.y), MathF.Min(a.z, c.z)),
                new Vector3(MathF.Max(b.x, d.x), MathF.Max(b.y, d.y), MathF.Max(b.z, d.z)));
        }

        /// <summary>Slab test; distance is along the ray to the entry point (0 from inside).</summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 o = ray.origin, d = ray.direction, lo = min, hi = max;
            Slab(o.x, d.x, lo.x, hi.x, ref near, ref far);
            Slab(o.y, d.y, lo.y, hi.y, ref near, ref far);
            Slab(o.z, d.z, lo.z, hi.z, ref near, ref far);
            distance = MathF.Max(near, 0);
            return near <= far && far >= 0;
        }

        static void Slab(float o, float d, float lo, float hi, ref float near, ref float far)
        {
            if (d == 0)
            {
                if (o < lo || o > hi) { near = float.PositiveInfinity; far = float.NegativeInfinity; }
                return;
            }
            float a = (lo - o) / d, b = (hi - o) / d;
            near = MathF.Max(near, MathF.Min(a, b));
            far = MathF.Min(far, MathF.Max(a, b));
        }
    }
}
