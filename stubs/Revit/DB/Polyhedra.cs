// Stand-in for Revit's API: not the real Revit. The solid modelling behind the stand-in's Solid: a solid is a
// set of disjoint convex pieces, each a list of planar convex faces. Intersection clips one piece by the face
// planes of the other; difference splits a piece along the faces of the other into convex parts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    internal sealed class PolyFace
    {
        public List<XYZ> Pts;   // counterclockwise seen from outside
        public XYZ N;           // outward unit normal
        public double D;        // N . x = D on the face

        public PolyFace(List<XYZ> pts, XYZ n)
        {
            Pts = pts;
            N = n.Normalize();
            D = N.DotProduct(pts[0]);
        }

        public XYZ AreaVector()
        {
            XYZ s = XYZ.Zero;
            for (int i = 0; i < Pts.Count; i++) s += Pts[i].CrossProduct(Pts[(i + 1) % Pts.Count]);
            return s / 2;
        }

        public double Area => Math.Abs(AreaVector().DotProduct(N));

        public XYZ Centroid()
        {
            XYZ s = XYZ.Zero;
            foreach (XYZ p in Pts) s += p;
            return s / Pts.Count;
        }
    }

    internal sealed class ConvexPiece
    {
        public const double Eps = 1e-9;
        public readonly List<PolyFace> Faces;

        public ConvexPiece(List<PolyFace> faces) { Faces = faces; }

        public IEnumerable<XYZ> Vertices => Faces.SelectMany(f => f.Pts);

        public double Volume()
        {
            double v = 0;
            foreach (PolyFace f in Faces) v += f.AreaVector().DotProduct(f.Pts[0]);
            return Math.Abs(v / 3);
        }

        public XYZ Centroid(out double volume)
        {
            var verts = Vertices.ToList();
            XYZ inner = XYZ.Zero;
            foreach (XYZ p in verts) inner += p;
            inner = inner / verts.Count;
            double vol = 0; XYZ c = XYZ.Zero;
            foreach (PolyFace f in Faces)
                for (int i = 1; i + 1 < f.Pts.Count; i++)
                {
                    XYZ a = f.Pts[0] - inner, b = f.Pts[i] - inner, d = f.Pts[i + 1] - inner;
                    double tv = Math.Abs(a.DotProduct(b.CrossProduct(d))) / 6;
                    vol += tv;
                    c += (inner * 4 + a + b + d) / 4 * tv;
                }
            volume = vol;
            return vol > 0 ? c / vol : inner;
        }

        /// <summary>The part of the piece on the side n.x &lt;= d of a plane; null when nothing is left.</summary>
        public ConvexPiece Clip(XYZ n, double d)
        {
            bool allIn = true, allOut = true;
            foreach (XYZ p in Vertices)
            {
                double s = n.DotProduct(p) - d;
                if (s > Eps) allIn = false;
                if (s < -Eps) allOut = false;
            }
            if (allIn) return this;
            if (allOut) return null;
            var faces = new List<PolyFace>();
            var cap = new List<XYZ>();
            foreach (PolyFace f in Faces)
            {
                var outPts = new List<XYZ>();
                int m = f.Pts.Count;
                for (int i = 0; i < m; i++)
                {
                    XYZ a = f.Pts[i], b = f.Pts[(i + 1) % m];
                    double sa = n.DotProduct(a) - d, sb = n.DotProduct(b) - d;
                    if (sa <= Eps) outPts.Add(a);
                    if (sa <= Eps && Math.Abs(sa) <= Eps) cap.Add(a);
                    if ((sa < -Eps && sb > Eps) || (sa > Eps && sb < -Eps))
                    {
                        XYZ q = a + (b - a) * (sa / (sa - sb));
                        outPts.Add(q);
                        cap.Add(q);
                    }
                }
                outPts = Dedupe(outPts);
                if (outPts.Count >= 3 && new PolyFace(outPts, f.N).Area > 1e-12) faces.Add(new PolyFace(outPts, f.N));
            }
            cap = Dedupe(cap.Distinct(new NearComparer()).ToList());
            if (cap.Count >= 3)
            {
                var ordered = OrderAround(cap, n);
                if (ordered.Count >= 3 && new PolyFace(ordered, n).Area > 1e-12) faces.Add(new PolyFace(ordered, n));
            }
            if (faces.Count < 4) return null;
            var piece = new ConvexPiece(faces);
            return piece.Volume() > 1e-12 ? piece : null;
        }

        /// <summary>The part of this piece inside another convex piece; null when they share no volume.</summary>
        public ConvexPiece Intersect(ConvexPiece other)
        {
            if (!BoxesMeet(other)) return null;
            ConvexPiece r = this;
            foreach (PolyFace f in other.Faces)
            {
                r = r.Clip(f.N, f.D);
                if (r == null) return null;
            }
            return r;
        }

        /// <summary>This piece less another, as disjoint convex pieces.</summary>
        public List<ConvexPiece> Subtract(ConvexPiece other)
        {
            var result = new List<ConvexPiece>();
            if (!BoxesMeet(other) || Intersect(other) == null) { result.Add(this); return result; }
            ConvexPiece rest = this;
            foreach (PolyFace f in other.Faces)
            {
                ConvexPiece outside = rest.Clip(-f.N, -f.D);
                if (outside != null) result.Add(outside);
                rest = rest.Clip(f.N, f.D);
                if (rest == null) break;
            }
            return result;
        }

        public void Box(out XYZ min, out XYZ max)
        {
            double x0 = double.MaxValue, y0 = double.MaxValue, z0 = double.MaxValue;
            double x1 = double.MinValue, y1 = double.MinValue, z1 = double.MinValue;
            foreach (XYZ p in Vertices)
            {
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); z0 = Math.Min(z0, p.Z);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y); z1 = Math.Max(z1, p.Z);
            }
            min = new XYZ(x0, y0, z0); max = new XYZ(x1, y1, z1);
        }

        private bool BoxesMeet(ConvexPiece o)
        {
            Box(out XYZ a0, out XYZ a1);
            o.Box(out XYZ b0, out XYZ b1);
            return a0.X <= b1.X + Eps && b0.X <= a1.X + Eps && a0.Y <= b1.Y + Eps && b0.Y <= a1.Y + Eps
                && a0.Z <= b1.Z + Eps && b0.Z <= a1.Z + Eps;
        }

        public ConvexPiece Transformed(Transform t)
            => new ConvexPiece(Faces.Select(f => new PolyFace(f.Pts.Select(t.OfPoint).ToList(), t.OfVector(f.N))).ToList());

        public bool Contains(XYZ p, double tol) => Faces.All(f => f.N.DotProduct(p) - f.D <= tol);

        /// <summary>A prism: a convex planar polygon swept along a vector.</summary>
        public static ConvexPiece Prism(List<XYZ> polygon, XYZ sweep)
        {
            XYZ n = Normal(polygon);
            if (n.DotProduct(sweep) < 0) { polygon = Enumerable.Reverse(polygon).ToList(); n = -n; }
            var top = polygon.Select(p => p + sweep).ToList();
            var faces = new List<PolyFace>
            {
                new PolyFace(Enumerable.Reverse(polygon).ToList(), -n),
                new PolyFace(top, n),
            };
            int m = polygon.Count;
            for (int i = 0; i < m; i++)
            {
                XYZ a = polygon[i], b = polygon[(i + 1) % m];
                XYZ sn = (b - a).CrossProduct(sweep).Normalize();
                faces.Add(new PolyFace(new List<XYZ> { a, b, b + sweep, a + sweep }, sn));
            }
            return new ConvexPiece(faces);
        }

        /// <summary>The unit normal of a planar polygon by Newell's method (counterclockwise about it).</summary>
        public static XYZ Normal(List<XYZ> pts)
        {
            XYZ s = XYZ.Zero;
            for (int i = 0; i < pts.Count; i++) s += pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
            return s.Normalize();
        }

        private static List<XYZ> Dedupe(List<XYZ> pts)
        {
            var r = new List<XYZ>();
            foreach (XYZ p in pts)
                if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > 1e-7) r.Add(p);
            while (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= 1e-7) r.RemoveAt(r.Count - 1);
            return r;
        }

        private static List<XYZ> OrderAround(List<XYZ> pts, XYZ n)
        {
            XYZ c = XYZ.Zero;
            foreach (XYZ p in pts) c += p;
            c = c / pts.Count;
            XYZ u = (Math.Abs(n.X) < 0.9 ? XYZ.BasisX : XYZ.BasisY).CrossProduct(n).Normalize();
            XYZ v = n.CrossProduct(u);
            return pts.OrderBy(p => Math.Atan2((p - c).DotProduct(v), (p - c).DotProduct(u))).ToList();
        }

        private sealed class NearComparer : IEqualityComparer<XYZ>
        {
            public bool Equals(XYZ a, XYZ b) => a.DistanceTo(b) <= 1e-7;
            public int GetHashCode(XYZ p) => 0;
        }
    }

    /// <summary>Splits a planar polygon into convex polygons.</summary>
    internal static class Polygons
    {
        /// <summary>The polygon (outer loop, no holes) as convex parts, each counterclockwise about the normal.</summary>
        public static List<List<XYZ>> ConvexParts(List<XYZ> polygon)
        {
            var pts = Clean(polygon);
            var result = new List<List<XYZ>>();
            if (pts.Count < 3) return result;
            XYZ n = ConvexPiece.Normal(pts);
            if (IsConvex(pts, n)) { result.Add(pts); return result; }
            // Ear clipping, then greedy merging of neighbouring parts while they stay convex.
            var tris = new List<List<XYZ>>();
            var idx = Enumerable.Range(0, pts.Count).ToList();
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool cut = false;
                for (int k = 0; k < idx.Count; k++)
                {
                    XYZ a = pts[idx[(k + idx.Count - 1) % idx.Count]], b = pts[idx[k]], c = pts[idx[(k + 1) % idx.Count]];
                    if ((b - a).CrossProduct(c - b).DotProduct(n) <= 1e-12) continue;   // reflex or flat
                    bool empty = true;
                    foreach (int j in idx)
                    {
                        XYZ p = pts[j];
                        if (p == a || p == b || p == c) continue;
                        if (InTriangle(p, a, b, c, n)) { empty = false; break; }
                    }
                    if (!empty) continue;
                    tris.Add(new List<XYZ> { a, b, c });
                    idx.RemoveAt(k);
                    cut = true;
                    break;
                }
                if (!cut) break;
            }
            if (idx.Count == 3) tris.Add(idx.Select(i => pts[i]).ToList());
            // Merge.
            bool merged = true;
            while (merged)
            {
                merged = false;
                for (int i = 0; i < tris.Count && !merged; i++)
                    for (int j = i + 1; j < tris.Count && !merged; j++)
                    {
                        var m = Merge(tris[i], tris[j], n);
                        if (m == null) continue;
                        tris[i] = m;
                        tris.RemoveAt(j);
                        merged = true;
                    }
            }
            return tris;
        }

        private static List<XYZ> Merge(List<XYZ> a, List<XYZ> b, XYZ n)
        {
            for (int i = 0; i < a.Count; i++)
            {
                XYZ p = a[i], q = a[(i + 1) % a.Count];
                for (int j = 0; j < b.Count; j++)
                {
                    if (b[j] != q || b[(j + 1) % b.Count] != p) continue;
                    var r = new List<XYZ>();
                    for (int k = 0; k < a.Count; k++) r.Add(a[(i + 1 + k) % a.Count]);        // q ... p
                    for (int k = 2; k < b.Count; k++) r.Add(b[(j + k) % b.Count]);            // after p in b, up to before q
                    r = Clean(r);
                    return IsConvex(r, n) ? r : null;
                }
            }
            return null;
        }

        private static bool InTriangle(XYZ p, XYZ a, XYZ b, XYZ c, XYZ n)
            => (b - a).CrossProduct(p - a).DotProduct(n) >= -1e-12
            && (c - b).CrossProduct(p - b).DotProduct(n) >= -1e-12
            && (a - c).CrossProduct(p - c).DotProduct(n) >= -1e-12;

        public static bool IsConvex(List<XYZ> pts, XYZ n)
        {
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[(i + 1) % pts.Count], c = pts[(i + 2) % pts.Count];
                if ((b - a).CrossProduct(c - b).DotProduct(n) < -1e-12) return false;
            }
            return true;
        }

        /// <summary>Drops repeated and collinear points.</summary>
        public static List<XYZ> Clean(List<XYZ> pts)
        {
            var r = new List<XYZ>();
            foreach (XYZ p in pts) if (r.Count == 0 || r[r.Count - 1].DistanceTo(p) > 1e-9) r.Add(p);
            while (r.Count > 1 && r[0].DistanceTo(r[r.Count - 1]) <= 1e-9) r.RemoveAt(r.Count - 1);
            bool again = true;
            while (again && r.Count > 3)
            {
                again = false;
                for (int i = 0; i < r.Count; i++)
                {
                    XYZ a = r[(i + r.Count - 1) % r.Count], b = r[i], c = r[(i + 1) % r.Count];
                    if ((b - a).CrossProduct(c - b).GetLength() <= 1e-12 * Math.Max(1, (c - a).GetLength()))
                    { r.RemoveAt(i); again = true; break; }
                }
            }
            return r;
        }
    }
}
