using System;
using System.Collections.Generic;

namespace QuadaTra.Geo
{
    /// <summary>A wall segment with a line on either side. Straight bands are defined by a base point,
    /// a direction and linear offsets per side. Curved bands lie between a circle around C and a circle
    /// around CJ, swept from TH0 over SW.</summary>
    public class Band
    {
        public int Id;
        public bool Curved;

        public P O, U, N;
        public double KI, BI, KJ, BJ;

        public double TI0, TI1, TJ0, TJ1;

        public P C;
        public double RI, RJ, TH0, SW;
        public P CJ;

        public List<int> SidesI = new List<int>(), SidesJ = new List<int>();

        public int Layer;
        public double Score;
        public bool Dead = false;
        public bool Cap;
        public List<OpeningRec> Openings = new List<OpeningRec>();
        public List<List<P>> Pieces;

        public P PI(double th) { return C + P.Polar(th, RI); }
        public P PJ(double th)
        {
            P p = PI(th) - CJ;
            double l = p.Len;
            // Projects the inner point radially onto the circle around CJ. If that point sits on
            // CJ, the angle th is used instead.
            return l > 1e-12 ? CJ + p * (RJ / l) : CJ + P.Polar(th, RJ);
        }
        public double WidthAtAngle(double th) { return PI(th).Dist(PJ(th)); }
        public P MidAt(double th) { return (PI(th) + PJ(th)) * 0.5; }
        public double OffI(double t) { return KI * t + BI; }
        public double OffJ(double t) { return KJ * t + BJ; }
        public P At(double t, double n) { return O + U * t + N * n; }
        /// <summary>Signed distance of a point along the segment direction U.</summary>
        public double Station(P p) { return (p - O).Dot(U); }
        public double Normal(P p) { return (p - O).Dot(N); }
        /// <summary>
        /// For curved bands, Start and End are angles relative to TH0, which WidthAt adds back.
        /// </summary>
        public double Start { get { return Curved ? 0 : Math.Min(TI0, TJ0); } }
        public double End   { get { return Curved ? SW : Math.Max(TI1, TJ1); } }
        public double Length
        {
            get
            {
                if (!Curved) return 0.5 * (TI1 - TI0 + (TJ1 - TJ0));
                return SW * MidAt(TH0 + 0.5 * SW).Dist(C);
            }
        }
        public double WidthAt(double t) { return Curved ? WidthAtAngle(TH0 + t) : Math.Abs(OffJ(t) - OffI(t)); }
        public double Width
        {
            get
            {
                if (!Curved) return 0.5 * (WidthAt(Start) + WidthAt(End));
                // Weights the widths at start, middle and end 1:2:1.
                return (WidthAtAngle(TH0) + 2 * WidthAtAngle(TH0 + 0.5 * SW) + WidthAtAngle(TH0 + SW)) / 4;
            }
        }

        public List<P> Quad() { return G.Ccw(new List<P> { At(TI0, OffI(TI0)), At(TI1, OffI(TI1)), At(TJ1, OffJ(TJ1)), At(TJ0, OffJ(TJ0)) }); }
        /// <summary>All polygon pieces of this band; only a straight band with Pieces set yields more than one.</summary>
        public List<List<P>> Polys() { return Curved ? new List<List<P>> { CurvedPolygon(0) } : (Pieces != null ? Pieces : new List<List<P>> { Quad() }); }

        public List<P> CurvedPolygon(double tol) { return CurvedStrip(C, RI, CJ, RJ, TH0, SW, tol); }

        /// <summary>The outline of a curved band as one closed polygon: the arc around c, followed by the
        /// matching points on the circle around cj in reverse order.</summary>
        public static List<P> CurvedStrip(P c, double ri, P cj, double rj, double th0, double sw, double tol)
        {
            double Rm = Math.Max(ri, rj);
            if (tol <= 0) tol = Rm * 0.002;
            // Segments are sized so the chord sag stays within tol: each step spans 2*acos(1 -
            // tol/Rm). With the default tol of 0.002*Rm the step is about 0.1265 rad, so a sweep
            // of pi/2 gives 13 segments. The count is clamped to 2..720.
            int n = (int)Math.Min(720, Math.Max(2, Math.Ceiling(sw / Math.Max(1e-6, 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - tol / Math.Max(Rm, 1e-9))))))));
            List<P> a = new List<P>(), b = new List<P>();
            for (int k = 0; k <= n; k++)
            {
                double th = th0 + sw * k / n;
                P p1 = c + P.Polar(th, ri), v = p1 - cj;
                double vl = v.Len;
                a.Add(p1);
                b.Add(vl > 1e-12 ? cj + v * (rj / vl) : cj + P.Polar(th, rj));
            }
            // Reversing b makes the outline run out along the arc around c and back along the
            // circle around cj, so the ring closes without crossing itself.
            b.Reverse();
            a.AddRange(b);
            return G.Ccw(a);
        }

        /// <summary>
        /// Shallow copy: SidesI, SidesJ, Openings and Pieces stay shared with the original.
        /// </summary>
        public Band Copy() { return (Band)MemberwiseClone(); }
        public Box BoxOf()
        {
            var ps = Polys();
            Box b = Box.Of(ps[0]);
            foreach (var poly in ps) b = b.Union(Box.Of(poly));
            return b;
        }
    }
}
