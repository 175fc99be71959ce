using System;

namespace QuadaTra.Geo
{
    /// <summary>An input segment ready for the engine: a line or an arc with bulge already converted (DXF convention)</summary>
    public class Seg
    {
        public int Id;            // stable index into Set.segs (adjacency between L1 and L2)
        public bool IsArc;
        public P A, B;            // line: endpoints; arc: first/last endpoints along increasing angle
        public P C;               // arc center
        public double R;
        public double A0;         // start angle of A (NORMALIZED [0,2pi)), ccw
        public double Sweep;      // total angle (2pi = circle)
        public int Layer;         // index into layer table
        public string Handle;     // native handle
        public Box Box;
        // derived
        public P U;               // unit tangent (line)
        public double L;

        public static Seg Line(P a, P b, int layer = 0, string handle = null)
        {
            var s = new Seg { IsArc = false, A = a, B = b, Layer = layer, Handle = handle };
            s.Init();
            return s;
        }

        public static Seg Arc(P c, double r, double a0, double sweep, int layer, string handle)
        {
            var s = new Seg { IsArc = true, C = c, R = r, A0 = G.NormAng(a0), Sweep = sweep, Layer = layer, Handle = handle };
            s.Init();
            return s;
        }

        /// <summary>From a polyline vertex (p,q,bulge in DXF convention: bulge = tan(sweep/4)) to Seg</summary>
        public static Seg Bulge(P p, P q, double bulge, int layer = 0, string handle = null)
        {
            // sweep = 4·atan(bulge): bulge 1 gives a half circle (π), and bulge -1 gives -π.
            double sweep = 4 * Math.Atan(bulge);
            double d = p.Dist(q);
            // A zero-length chord or a near-zero bulge becomes a line, which keeps the radius
            // formula away from dividing by a near-zero sine.
            if (d < 1e-12 || Math.Abs(bulge) < 1e-12) return Line(p, q, layer, handle);
            // Example: chord 2 with bulge 1 gives sweep π, so r = 2 / (2·sin(π/2)) = 1.
            double r = d / (2 * Math.Sin(Math.Abs(sweep) / 2));
            var mid = (p + q) * 0.5;
            var u = (q - p).Unit;
            // Distance from the chord midpoint to the centre. It is clamped at 0 because for a
            // half circle r² − d²/4 can round slightly negative and give NaN.
            double h = Math.Sqrt(Math.Max(r * r - d * d / 4, 0));
            // For sweeps over π the centre lies on the far side of the chord, so the side flips.
            double sign = (bulge > 0) == (Math.Abs(sweep) < Math.PI) ? 1 : -1; // bulge>0 center on the left of p->q
            var c = mid + u.Left * (h * sign);
            double a0 = (p - c).Angle;
            double a1 = (q - c).Angle;
            // Arcs are always stored counter-clockwise with a positive sweep. A negative bulge
            // therefore starts the arc at q, and A and B come out swapped relative to p and q.
            double sw = Math.Abs(sweep);
            // ccw = bulge>0;- cw = from a1 ccw for |sw|
            return bulge > 0 ? Arc(c, r, a0, sw, layer, handle) : Arc(c, r, a1, sw, layer, handle);
        }

        public void Init()
        {
            if (!IsArc)
            {
                L = A.Dist(B);
                // A zero-length line still gets a unit tangent, so U is always a unit vector.
                U = L > 0 ? (B - A) * (1.0 / L) : new P(1, 0);
                Box = Box.Of(A, B);
                return;
            }
            // A and B are recomputed from the angles for arcs, overwriting anything set earlier.
            A = At(A0);
            B = At(A0 + Sweep);
            L = R * Sweep;
            var b = Box.Of(A, B);
            // axis extremes within the span
            for (int k = 0; k < 4; k++)
            {
                // A circle reaches its x/y extremes at 0, π/2, π and 3π/2. Only those inside the
                // span widen the box.
                double ax = k * Math.PI / 2;
                if (OnArc(ax)) b = b.Add(At(ax));
            }
            Box = b;
        }

        /// <summary>Point on the circle at angle ang</summary>
        public P At(double ang) => new P(C.X + R * Math.Cos(ang), C.Y + R * Math.Sin(ang));

        /// <summary>Angle belongs to the swept arc (with eps tolerance)</summary>
        public bool OnArc(double ang, double eps = 1e-9)
        {
            double d = G.NormAng(ang - A0);
            // d lies in [0, 2π). The second test accepts angles just before A0 that wrap to near
            // 2π.
            return d <= Sweep + eps || d >= G.TAU - eps;
        }

        /// <summary>Point at arc length t (0..L)</summary>
        public P PointAt(double t)
        {
            if (!IsArc) return A + U * t;
            return At(A0 + t / R);
        }

        /// <summary>Normal at arc length t (left of a line, outward from the center of an arc)</summary>
        public P NormalAt(double t)
        {
            if (!IsArc) return U.Left;
            return (PointAt(t) - C).Unit;
        }

        public override string ToString() => IsArc
            ? $"A[{Id}] c{C} r{R:0.###} {A0 * 180 / Math.PI:0.#}+{Sweep * 180 / Math.PI:0.#}"
            : $"L[{Id}] {A}-{B}";

        /// <summary>Sampled points along the segment</summary>
        public System.Collections.Generic.List<P> Points(double tol)
        {
            if (!IsArc) return new System.Collections.Generic.List<P> { A, B };
            // Each step angle is 2·acos(1 − tol/R), so no chord strays more than tol from the arc.
            // The Max calls keep acos inside its domain. Example: R = 2 and tol = 1 give a step of
            // 2π/3, so a full circle yields n = 4. Results are capped at 256 points.
            int n = Math.Max(2, (int)Math.Ceiling(Sweep / (2 * Math.Acos(Math.Max(-1, 1 - tol / Math.Max(R, tol))) + 1e-12)) + 1);
            n = Math.Min(n, 256);
            var r = new System.Collections.Generic.List<P>(n);
            for (int i = 0; i < n; i++) r.Add(At(A0 + Sweep * i / (n - 1)));
            return r;
        }
    }
}
