using System;
using System.Collections.Generic;

namespace QuadaTra.Geo
{
    /// <summary>Shared plane geometry of the engine: angles, lines, rings.</summary>
    public static class G
    {
        public const double TAU = 2 * Math.PI;

        /// <summary>The angle brought into [0, 2pi).</summary>
        public static double NormAng(double a)
        {
            a %= TAU;
            if (a < 0) a += TAU;
            // A tiny negative angle plus TAU can round to exactly TAU; it is mapped to 0 to keep
            // the range half-open.
            return a >= TAU ? 0 : a;
        }

        /// <summary>Angle between two directions taken as lines (either way along): 0 .. pi/2.</summary>
        public static double DirDiff(double a, double b)
        {
            // Folding by pi makes opposite directions equal. Example: 10° against 190° gives 0; 0°
            // against 100° gives 80°.
            double d = NormAng(a - b) % Math.PI;
            return Math.Min(d, Math.PI - d);
        }

        /// <summary>Where the lines o1 + d1*t and o2 + d2*u meet; false when they are parallel.</summary>
        public static bool LineLine(P o1, P d1, P o2, P d2, out double t, out double u)
        {
            double den = d1.Cross(d2);
            // The tolerance is scaled by both direction lengths, so the parallel test does not
            // depend on how long d1 and d2 are.
            if (Math.Abs(den) <= 1e-12 * d1.Len * d2.Len) { t = u = 0; return false; }
            P w = o2 - o1;
            // t is measured along d1 and u along d2, in units of those vectors.
            t = w.Cross(d2) / den;
            u = w.Cross(d1) / den;
            return true;
        }

        /// <summary>Distance from p to the segment a-b.</summary>
        public static double SegDist(P p, P a, P b)
        {
            P e = b - a;
            double l2 = e.Dot(e);
            // A zero-length segment gives the distance to a.
            double t = l2 > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(e) / l2)) : 0;
            return p.Dist(a + e * t);
        }

        /// <summary>Signed area of a ring: &gt; 0 when anticlockwise.</summary>
        public static double PolyArea(List<P> ring)
        {
            double a = 0;
            for (int i = 0, n = ring.Count; i < n; i++) a += ring[i].Cross(ring[(i + 1) % n]);
            return 0.5 * a;
        }

        /// <summary>Turns the ring anticlockwise in place and returns it.</summary>
        public static List<P> Ccw(List<P> ring)
        {
            // Reverses the caller's list itself rather than a copy.
            if (PolyArea(ring) < 0) ring.Reverse();
            return ring;
        }

        /// <summary>A copy of the ring without repeated points (closer than tol, the closing one included) and
        /// without points lying within tol of the straight run between their neighbours.</summary>
        public static List<P> CleanRing(List<P> ring, double tol)
        {
            var r = new List<P>();
            foreach (var p in ring)
                if (r.Count == 0 || r[r.Count - 1].Dist(p) > tol) r.Add(p);
            while (r.Count > 1 && r[0].Dist(r[r.Count - 1]) <= tol) r.RemoveAt(r.Count - 1);
            bool again = true;
            // Stops at three points. It rescans after each removal because a removal changes its
            // neighbours' runs.
            while (again && r.Count > 3)
            {
                again = false;
                for (int i = 0; i < r.Count && r.Count > 3; i++)
                {
                    P a = r[(i - 1 + r.Count) % r.Count], c = r[(i + 1) % r.Count];
                    if (SegDist(r[i], a, c) > tol) continue;
                    r.RemoveAt(i); i--; again = true;
                }
            }
            return r;
        }

        /// <summary>No corner of the ring turns against its direction by more than tol (a length: how far
        /// the corner stands off the line of the edge before it).</summary>
        public static bool IsConvex(List<P> ring, double tol)
        {
            int n = ring.Count;
            if (n < 3) return false;
            double sign = PolyArea(ring) >= 0 ? 1 : -1;
            for (int i = 0; i < n; i++)
            {
                P a = ring[i], b = ring[(i + 1) % n], c = ring[(i + 2) % n];
                double l = b.Dist(a);
                if (l <= 0) continue;
                // The cross product divided by the edge length is how far c stands off the line
                // a-b, signed by turn.
                if (sign * (b - a).Cross(c - b) / l < -tol) return false;
            }
            return true;
        }

        /// <summary>The point lies inside the ring (even-odd rule).</summary>
        public static bool PointInPoly(P p, List<P> ring)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                P a = ring[i], b = ring[j];
                // The half-open Y test counts a vertex on the ray's level once. The division is
                // safe because the two Y values differ. Points exactly on an edge may fall either
                // way.
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
            }
            return inside;
        }
    }
}
