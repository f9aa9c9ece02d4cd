// Stand-in for the Unity engine (UnityEngine physics module): the convex solid math behind colliders and queries.
using System;

namespace UnityEngine
{
    // Double-precision vector used inside the physics stand-in.
    internal readonly struct D3
    {
        public readonly double x, y, z;
        public D3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public static implicit operator D3(Vector3 v) => new D3(v.x, v.y, v.z);
        public Vector3 V => new Vector3((float)x, (float)y, (float)z);
        public static D3 operator +(D3 a, D3 b) => new D3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static D3 operator -(D3 a, D3 b) => new D3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static D3 operator -(D3 a) => new D3(-a.x, -a.y, -a.z);
        public static D3 operator *(D3 a, double s) => new D3(a.x * s, a.y * s, a.z * s);
        public static D3 operator /(D3 a, double s) => new D3(a.x / s, a.y / s, a.z / s);
        public static double Dot(D3 a, D3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static D3 Cross(D3 a, D3 b) => new D3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public double Length => Math.Sqrt(x * x + y * y + z * z);
        public D3 Normalized { get { double l = Length; return l > 1e-12 ? this / l : default; } }
        public static D3 Min(D3 a, D3 b) => new D3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static D3 Max(D3 a, D3 b) => new D3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    // A convex solid in world space: an oriented box, or a segment swept by a radius
    // (capsule; a sphere when both ends meet).
    internal struct Shape
    {
        const double Eps = 1e-5;
        public bool IsBox;
        public D3 C, X, Y, Z, H;     // box: centre, unit axes, half extents along X, Y, Z
        public D3 A, B; public double R;  // capsule: segment ends and radius

        public static Shape Box(D3 c, D3 x, D3 y, D3 z, D3 h) =>
            new Shape { IsBox = true, C = c, X = x.Normalized, Y = y.Normalized, Z = z.Normalized, H = h };
        public static Shape Capsule(D3 a, D3 b, double r) => new Shape { A = a, B = b, R = Math.Max(0, r) };

        internal static D3 OnSegment(D3 a, D3 b, D3 p)
        {
            D3 ab = b - a;
            double l = D3.Dot(ab, ab);
            double t = l < 1e-18 ? 0 : Math.Clamp(D3.Dot(p - a, ab) / l, 0, 1);
            return a + ab * t;
        }

        // The point of the solid nearest to p (p itself when inside).
        public D3 Closest(D3 p)
        {
            if (IsBox)
            {
                D3 d = p - C;
                return C + X * Math.Clamp(D3.Dot(d, X), -H.x, H.x) + Y * Math.Clamp(D3.Dot(d, Y), -H.y, H.y)
                         + Z * Math.Clamp(D3.Dot(d, Z), -H.z, H.z);
            }
            D3 q = OnSegment(A, B, p);
            D3 v = p - q;
            double len = v.Length;
            return len <= R ? p : q + v * (R / len);
        }

        public double Distance(D3 p) => (p - Closest(p)).Length;

        // Outward normal of the surface at a point on it; fallback when it cannot be told.
        public D3 SurfaceNormal(D3 p, D3 fallback)
        {
            if (IsBox)
            {
                D3 d = p - C;
                double[] l = { D3.Dot(d, X), D3.Dot(d, Y), D3.Dot(d, Z) };
                double[] h = { H.x, H.y, H.z };
                D3[] ax = { X, Y, Z };
                int best = 0;
                for (int i = 1; i < 3; i++) if (Math.Abs(l[i]) - h[i] > Math.Abs(l[best]) - h[best]) best = i;
                return l[best] >= 0 ? ax[best] : -ax[best];
            }
            D3 n = (p - OnSegment(A, B, p)).Normalized;
            return n.Length > 0.5 ? n : fallback;
        }

        // Parameter s in [0, 1] of the point of segment a..b nearest to this solid (convex: ternary search).
        public double NearestOnSegment(D3 a, D3 b)
        {
            if ((b - a).Length < 1e-9) return 0;
            double lo = 0, hi = 1;
            for (int i = 0; i < 40; i++)
            {
                double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (Distance(a + (b - a) * m1) <= Distance(a + (b - a) * m2)) hi = m2; else lo = m1;
            }
            return (lo + hi) / 2;
        }

        // Sweeps the segment a..b swept by radius r along the unit direction dir, up to max.
        // 1: hit at t (point on this solid, normal facing the sweep); 0: miss;
        // -1: already touching at the start (normal = the way out).
        // The gap is convex in t, so Newton steps from the start never pass the contact.
        public int Cast(D3 a, D3 b, double r, D3 dir, double max, out double t, out D3 point, out D3 normal)
        {
            t = 0; point = default; normal = default;
            for (int i = 0; i < 100; i++)
            {
                D3 sa = a + dir * t, sb = b + dir * t;
                D3 q = sa + (sb - sa) * NearestOnSegment(sa, sb);
                D3 cp = Closest(q);
                D3 v = q - cp;
                double d = v.Length, gap = d - r;
                if (gap <= Eps)
                {
                    point = cp;
                    normal = r > 1e-4 && d > 1e-9 ? v / d : SurfaceNormal(cp, d > 1e-9 ? v / d : -dir);
                    return i == 0 ? -1 : 1;
                }
                double slope = D3.Dot(v / d, dir);
                if (slope > -1e-9) return 0;
                t -= gap / slope;
                if (t > max) return 0;
            }
            return 0;
        }

        // Whether the world box around the solid meets the box lo..hi (a cheap first test).
        public bool AabbMeets(D3 lo, D3 hi)
        {
            Aabb(out D3 min, out D3 max);
            return !(max.x < lo.x || hi.x < min.x || max.y < lo.y || hi.y < min.y || max.z < lo.z || hi.z < min.z);
        }

        // The box swept by the segment a..b with radius r moving dir * max.
        public static void SweptBox(D3 a, D3 b, double r, D3 dir, double max, out D3 lo, out D3 hi)
        {
            D3 e = dir * (double.IsFinite(max) ? max : 1e9), rr = new D3(r + 1e-3, r + 1e-3, r + 1e-3);
            lo = D3.Min(D3.Min(a, b), D3.Min(a + e, b + e)) - rr;
            hi = D3.Max(D3.Max(a, b), D3.Max(a + e, b + e)) + rr;
        }

        public bool Overlaps(Shape o)
        {
            if (IsBox && o.IsBox) return BoxBox(this, o);
            if (!o.IsBox) return Distance(o.A + (o.B - o.A) * NearestOnSegment(o.A, o.B)) <= o.R + Eps;
            return o.Overlaps(this);
        }

        static bool BoxBox(Shape a, Shape b)
        {
            D3[] axes =
            {
                a.X, a.Y, a.Z, b.X, b.Y, b.Z,
                D3.Cross(a.X, b.X), D3.Cross(a.X, b.Y), D3.Cross(a.X, b.Z),
                D3.Cross(a.Y, b.X), D3.Cross(a.Y, b.Y), D3.Cross(a.Y, b.Z),
                D3.Cross(a.Z, b.X), D3.Cross(a.Z, b.Y), D3.Cross(a.Z, b.Z),
            };
            D3 d = b.C - a.C;
            foreach (D3 axis in axes)
            {
                if (axis.Length < 1e-9) continue;
                D3 n = axis.Normalized;
                double ra = Math.Abs(D3.Dot(a.X, n)) * a.H.x + Math.Abs(D3.Dot(a.Y, n)) * a.H.y + Math.Abs(D3.Dot(a.Z, n)) * a.H.z;
                double rb = Math.Abs(D3.Dot(b.X, n)) * b.H.x + Math.Abs(D3.Dot(b.Y, n)) * b.H.y + Math.Abs(D3.Dot(b.Z, n)) * b.H.z;
                if (Math.Abs(D3.Dot(d, n)) > ra + rb + Eps) return false;
            }
            return true;
        }

        // World axis-aligned box around the solid.
        public void Aabb(out D3 min, out D3 max)
        {
            if (IsBox)
            {
                D3 e = new D3(
                    Math.Abs(X.x) * H.x + Math.Abs(Y.x) * H.y + Math.Abs(Z.x) * H.z,
                    Math.Abs(X.y) * H.x + Math.Abs(Y.y) * H.y + Math.Abs(Z.y) * H.z,
                    Math.Abs(X.z) * H.x + Math.Abs(Y.z) * H.y + Math.Abs(Z.z) * H.z);
                min = C - e; max = C + e;
                return;
            }
            D3 rr = new D3(R, R, R);
            min = D3.Min(A, B) - rr; max = D3.Max(A, B) + rr;
        }
    }
}
