using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyteNex
{
    // Plan elements whose outline needs a family of its own: footings that are not plain
    // rectangles (round bases, arcs, or openings punched into them), columns without a
    // rectangular plan, and polygonal members that cannot be split into beam pieces.
    // One family per distinct outline: an outer loop with optional hole loops, a plan
    // height, and an instance placed at its source position.
    internal static class FootingShapes
    {
        // Footings whose plan extent exceeds this limit get no family.
        public const double MaxSideMm = 6000;

        /// <summary>
        /// Builds one job per distinct outline; every element whose outline gives the same key
        /// becomes another placement of that job.
        /// </summary>
        public static List<ShapeJob> Prepare(PlanFile plan, BuildSettings set)
        {
            // Openings keyed by the id of the element they sit in, so a footing can look up its
            // own holes by its Id.
            var openingsOf = new Dictionary<string, List<PlanElement>>();
            foreach (var e in plan.Elements)
            {
                if (e.Envelope) continue;
                var c = Builder.CategoryOf(set, e);
                if (c == "skip") continue;
                // Only holes or openings that name a host are collected; the rest are never cut
                // into anything.
                if (!(e.Hole || c == "opening") || string.IsNullOrEmpty(e.In)) continue;
                List<PlanElement> hs;
                if (!openingsOf.TryGetValue(e.In, out hs))
                    openingsOf[e.In] = hs = new List<PlanElement>();
                hs.Add(e);
            }
            var jobs = new Dictionary<string, ShapeJob>();
            foreach (var e in plan.Elements)
            {
                // Holes are never built on their own, and an element without an Id could not be
                // matched to its openings or reported.
                if (e.Envelope || e.Hole || e.Id == null) continue;
                var cat = Builder.CategoryOf(set, e);
                var kind = Categories.BuildAs(cat);
                // Elements 0.5 or less in height are skipped.
                if (e.Height <= 0.5) continue;
                // Columns without a rectangular plan get a family of their own.
                if (kind == "column" && e.Rect == null)
                {
                    try
                    {
                        ShapePlace place;
                        var job = Shape(e, cat, new List<PlanElement>(), out place);
                        if (job == null) continue;
                        ShapeJob shared;
                        // An equal key means an equal family, so the first job is kept and this
                        // element only adds a placement to it.
                        if (jobs.TryGetValue(job.Key, out shared)) job = shared; else jobs[job.Key] = job;
                        place.Job = job;
                        job.Places.Add(place);
                    }
                    catch (Exception) { }
                    continue;
                }
                // Beams, tie beams and walls get a family only when their outline
                // cannot be split into beam pieces (see BeamMerge).
                if (kind == "beam" || kind == "tie_beam" || kind == "wall")
                {
                    try 
                    {
                        if (!NeedsFamily(e, cat, plan, set)) continue;
                        ShapePlace place;
                        var job = Shape(e, cat, new List<PlanElement>(), out place);
                        if (job == null) continue;
                        ShapeJob shared;
                        if (jobs.TryGetValue(job.Key, out shared)) job = shared; else jobs[job.Key] = job;
                        place.Job = job;
                        job.Places.Add(place);
                    }
                    catch (Exception) { }
                    continue;
                }
                if (kind != "pc_footing" && kind != "rc_footing") continue;
                List<PlanElement> holes;
                openingsOf.TryGetValue(e.Id, out holes);
                if (holes == null) holes = new List<PlanElement>();
                // A rectangular footing with no openings needs no family of its own.
                if (e.Rect != null && holes.Count == 0) continue;
                // Rectangles and circles are measured before building; other outlines are measured
                // on the built family at the next check.
                if ((e.Rect != null || e.Circle != null) && Side(e) > FootingShapes.MaxSideMm) continue;
                try
                {
                    ShapePlace place;
                    var job = Shape(e, cat, holes, out place);
                    if (job == null) continue;
                    double sx, sy;
                    Size(job, out sx, out sy);
                    // The extent here is taken in the family's own axes after turning, not in plan
                    // axes.
                    if (Math.Max(sx, sy) > FootingShapes.MaxSideMm) continue;
                    ShapeJob shared;
                    if (jobs.TryGetValue(job.Key, out shared)) job = shared; else jobs[job.Key] = job;
                    place.Job = job;
                    job.Places.Add(place);
                }
                catch (Exception) { }
            }
            return jobs.Values.ToList();
        }

        // A polygonal member that BeamMerge cannot split into pieces needs a family.
        static bool NeedsFamily(PlanElement e, string cat, PlanFile plan, BuildSettings set)
        {
            // Rectangles and loops of fewer than three points never need a family.
            if (e.Rect != null || e.Pts.Count < 3) return false;
            return BeamMerge.Pieces(e, cat).Count == 0;
        }

        // Size of an element for the family limit: the circle's diameter, or the
        // rectangle's larger side length.
        static double Side(PlanElement e)
        {
            return e.Circle != null ? 2 * e.Circle[2] : Math.Max(e.Rect[2], e.Rect[3]);
        }

        // Build the family key, label, outer and hole loops and the instance placement
        // for one plan element.  The holes' signatures enter the key.  Null when an
        // outline cannot be closed (fewer than three corners) or a hole lies outside it.
        static ShapeJob Shape(PlanElement e, string cat, List<PlanElement> holes, out ShapePlace place)
        {
            // The placement is filled even when null is returned, because it is an out parameter.
            place = new ShapePlace { ElementId = e.Id, HeightMm = e.Height };
            foreach (var h in holes) place.HoleIds.Add(h.Id);
            var hs = new List<ShapeLoop>();
            foreach (var h in holes)
            {
                var l = Clean(h);
                // One hole that cannot be closed rejects the whole element, not just that hole.
                if (l == null) return null;
                hs.Add(Orient(l, false));
            }
            var kind = Categories.BuildAs(cat);
            var job = new ShapeJob
            {
                RenterixType = e.Type ?? "",
                Category = cat,
                Kind = kind == "column" ? "column" : kind == "beam" || kind=="tie_beam" || kind=="wall" ? "generic model" : "footing",
                Thick = e.Height
            };
            // Example: type "F1", category "rc_footing", height 500 gives "F1|rc_footing|T500|".
            // Generic models other than walls add "G|", and columns leave the height out.
            var keyPrefix = job.RenterixType + "|" + cat + "|" + (job.Column ? "" : "T" + Q(e.Height)) + "|" + (job.Kind == "generic model" && kind != "wall" ? "G|" : "");
            if (e.Circle != null)
            {
                var cc = new[] { e.Circle[0], e.Circle[1] };
                job.Radius = e.Circle[2];
                foreach (var h in hs) foreach (var p in h.Pts)
                        if (Dist(p, cc) >= job.Radius) return null;   // on or outside the rim
                var zero = new double[] { 0, 0 };
                // Holes are measured from the circle's centre and sorted, so their order in the
                // plan does not change the key.
                var hsig = hs.Select(h => Sig(Move(h, cc, 0), zero)).OrderBy(t => t.Item1, StringComparer.Ordinal).ToList();
                job.Key = keyPrefix + "C" + Q(e.Circle[2]) + "|" + string.Join("|", hsig.Select(t => t.Item1));
                job.Holes = hsig.Select(t => t.Item2).ToList();
                // A circle has no base segment, so its instance is never turned.
                place.Cx = cc[0]; place.Cy = cc[1]; place.Angle = 0;
            }
            else
            {
                var outer = Clean(e);
                if (outer == null) return null;
                outer = Orient(outer, true);
                // The densified outline is used for the inside test and the centroid so that arcs
                // count with their true shape.
                var dense = Dense(outer);
                foreach (var h in hs) foreach (var p in h.Pts)
                        if (!Inside(p, dense)) return null;   // hole outside the outline
                var cen = Centroid(dense);
                // The family starts right at one of the longest segments; whichever of them
                // gives the smallest key is the canonical choice, and an instance turns back
                // by the angle its segment came from.
                var m = outer.Pts.Count;
                var len = new double[m];
                // These are chord lengths, so a bulged segment is compared by the straight
                // distance between its ends.
                for (int i = 0; i < m; i++) len[i] = Dist(outer.Pts[i], outer.Pts[(i + 1) % m]);
                var longest = len.Max();
                string bestSig = null; double bestRot = 0; ShapeLoop bestO = null; List<ShapeLoop> bestH = null;
                for (int i = 0; i < m; i++)
                {
                    // Sides within 1 mm of the longest count as equally long, so a square tries
                    // all four sides.
                    if (len[i] < longest - 1) continue;   // only the longest sides are candidates
                    var a = outer.Pts[i]; var b = outer.Pts[(i + 1) % m];
                    var rot = Math.Atan2(b[1] - a[1], b[0] - a[0]);
                    // The outer loop has no anchor, so it is written from its own start point,
                    // which Item3 returns as the anchor for the holes.
                    var o = Sig(Move(outer, cen, rot), null);
                    var hh = hs.Select(h => Sig(Move(h, cen, rot), o.Item3)).OrderBy(t => t.Item1, StringComparer.Ordinal).ToList();
                    var sig = keyPrefix + o.Item1 + "|" + string.Join("|", hh.Select(t => t.Item1));
                    // On equal keys the first candidate is kept.
                    if (bestSig == null || string.CompareOrdinal(sig, bestSig) < 0)
                    {
                        bestSig = sig; bestRot = rot; bestO = o.Item2; bestH = hh.Select(t => t.Item2).ToList();
                    }
                }
                job.Key = bestSig;
                job.Outer = bestO;
                job.Holes = bestH;
                place.Cx = cen[0]; place.Cy = cen[1]; place.Angle = bestRot;
            }
            double ex, ey;
            Size(job, out ex, out ey);
            job.FamilyName = SafeName("QUADATRA " + (cat == "rc_wall" ? "RC " : "")
                + job.RenterixType + " " + R(ex) + "x" + R(ey)
                + (job.Column ? "" : "x" + R(job.Thick)) + " " + Hash(job.Key));
            return job;
        }

        /// <summary>
        /// Extent of the family outline in its own axes, arcs included; a circle gives its diameter
        /// both ways.
        /// </summary>
        static void Size(ShapeJob job, out double sx, out double sy)
        {
            if (job.Radius > 0) { sx = sy = 2 * job.Radius; return; }
            var d = Dense(job.Outer);
            sx = d.Max(p => p[0]) - d.Min(p => p[0]);
            sy = d.Max(p => p[1]) - d.Min(p => p[1]);
        }

        // Merge coincident vertices (a zero-length segment makes the outline unusable)
        // and drop a repeated closing vertex.  Null when nothing is left to build from.
        static ShapeLoop Clean(PlanElement e)
        {
            var r = new ShapeLoop();
            for (int i = 0; i < e.Pts.Count; i++)
            {
                var p = e.Pts[i];
                // A point with no bulge entry starts a straight segment.
                var b = i < e.Bulges.Count ? e.Bulges[i] : 0.0;
                if (r.Pts.Count > 0 && Dist(r.Pts[r.Pts.Count - 1], p) < 2)
                {
                    // The dropped point's bulge replaces the kept one's, so the segment leaving
                    // the merged corner takes the later bulge.
                    r.Bulges[r.Bulges.Count - 1] = b;
                    continue;
                }
                r.Pts.Add(new[] { p[0], p[1] });
                r.Bulges.Add(b);
            }
            // A closing point within 2 mm of the first is removed together with its bulge.
            if (r.Pts.Count > 2 && Dist(r.Pts[0], r.Pts[r.Pts.Count - 1]) < 2)
            {
                r.Pts.RemoveAt(r.Pts.Count - 1);
                r.Bulges.RemoveAt(r.Bulges.Count - 1);
            }
            return r.Pts.Count >= 3 ? r : null;
        }

        // Counter-clockwise outer loops, clockwise holes.  Reversing a loop means
        // reversing its bulges as well, whose sign says on which side the arcs run.
        static ShapeLoop Orient(ShapeLoop l, bool ccw)
        {
            // The sign is taken on the densified loop so that arcs count in the area.
            if ((SignedArea(Dense(l)) > 0) == ccw) return l;
            var m = l.Pts.Count;
            var r = new ShapeLoop();
            for (int k = 0; k < m; k++)
            {
                // The first point stays and the rest run backwards: for four points the order
                // becomes 0, 3, 2, 1 and the bulges -b3, -b2, -b1, -b0.
                r.Pts.Add(l.Pts[(m - k) % m]);
                r.Bulges.Add(-l.Bulges[(m - 1 - k + m) % m]);
            }
            return r;
        }

        // Move so that the plan centroid is the origin, with the segment about to become
        // the family's base turned to lie along the first axis.
        static ShapeLoop Move(ShapeLoop l, double[] c, double a)
        {
            // Turning by minus the angle lays a segment of direction a along the first axis.
            var ca = Math.Cos(-a); var sa = Math.Sin(-a);
            var r = new ShapeLoop();
            foreach (var p in l.Pts)
            {
                var dx = p[0] - c[0]; var dy = p[1] - c[1];
                r.Pts.Add(new[] { ca * dx - sa * dy, sa * dx + ca * dy });
            }
            // Bulges survive a move and a turn unchanged, since neither flips the side an arc runs
            // on.
            r.Bulges.AddRange(l.Bulges);
            return r;
        }

        // Text form of a loop: its points and bulges, starting at the lowest-left point and
        // measured from the anchor, or from that start point when no anchor is given.
        static Tuple<string, ShapeLoop, double[]> Sig(ShapeLoop l, double[] anchor)
        {
            var n = l.Pts.Count;
            var start = 0;
            for (int k = 1; k < n; k++)
            {
                var dx = l.Pts[k][0] - l.Pts[start][0];
                var dy = l.Pts[k][1] - l.Pts[start][1];
                // The lowest x wins, with ties within 0.5 broken by the lowest y.
                if (dx < -0.5 || (Math.Abs(dx) <= 0.5 && dy < -0.5)) start = k;
            }
            var ox = anchor != null ? anchor[0] : l.Pts[start][0];
            var oy = anchor != null ? anchor[1] : l.Pts[start][1];
            var s = new ShapeLoop();
            var parts = new StringBuilder();
            for (int k = 0; k < n; k++)
            {
                var i = (start + k) % n;
                s.Pts.Add(l.Pts[i]);
                s.Bulges.Add(l.Bulges[i]);
                if (k > 0) parts.Append(';');
                parts.Append(Q(l.Pts[i][0] - ox)).Append(',')
                     .Append(Q(l.Pts[i][1] - oy)).Append(',')
                     .Append(Math.Abs(l.Bulges[i]) > 1e-6 ? l.Bulges[i].ToString("0.0000", CultureInfo.InvariantCulture) : "0");
            }
            return Tuple.Create(parts.ToString(), s, new[] { l.Pts[start][0], l.Pts[start][1] });
        }

        // Ray casting (even-odd rule).
        internal static bool Inside(double[] p, List<double[]> d)
        {
            bool inside = false;
            for (int i = 0, j = d.Count - 1; i < d.Count; j = i++)
            {
                var a = d[i]; var b = d[j];
                // A segment passes this test only when its ends lie on opposite sides of p's y, so
                // b[1] - a[1] is never zero in the division.
                if (((a[1] > p[1]) != (b[1] > p[1]))
                    && (p[0] < a[0] + (p[1] - a[1]) * (b[0] - a[0]) / (b[1] - a[1]))) inside = !inside;
            }
            return inside;
        }

        // Dimension values in the key: whole millimetres, rounded down after a small
        // allowance; the label's values are rounded to the nearest millimetre.
        static string Q(double v) { return ((long)Math.Floor(v + 0.3)).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Math.Round rounds halves to even, so 1200.5 gives "1200" while Q(1200.5) gives "1200"
        /// and Q(1199.7) gives "1200".
        /// </summary>
        static string R(double v) { return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture); }

        internal static double Dist(double[] a, double[] b)
        {
            var dx = a[0] - b[0]; var dy = a[1] - b[1];
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // A point on the arc from p to q of the given bulge, at parameter t (0..1).
        internal static double[] ArcPoint(double[] p, double[] q, double b, double t)
        {
            // Theta is the arc's included angle; a bulge of 1 gives a half circle whose centre is
            // the chord's midpoint, where the offset is zero.
            var theta = 4 * Math.Atan(b);
            var chord = Dist(p, q);
            var mx = (p[0] + q[0]) / 2; var my = (p[1] + q[1]) / 2;
            // The unit normal to the left of p to q; p and q must differ and the bulge must not be
            // zero, or the divisions fail.
            var ux = (p[1] - q[1]) / chord; var uy = (q[0] - p[0]) / chord;
            var offset = chord / 2 * Math.Cos(theta / 2) / Math.Sin(theta / 2);
            var cx = mx + offset * ux; var cy = my + offset * uy;
            // At t = 1 the point has turned by theta and lands on q.
            var ca = t * theta;
            var dx = p[0] - cx; var dy = p[1] - cy;
            return new[] { cx + Math.Cos(ca) * dx - Math.Sin(ca) * dy,
                           cy + Math.Sin(ca) * dx + Math.Cos(ca) * dy };
        }

        // A bulge shallow enough to be treated as a straight segment: under half a
        // millimetre by this estimate of the sagitta.
        internal static bool Straight(double[] p, double[] q, double b)
        {
            // With bulge equal to twice the sagitta over the chord, a 1000 mm chord counts as
            // straight below a bulge of 0.001.
            return Math.Abs(b) * Dist(p, q) / 2 < 0.5;
        }

        // The loop with its bulged segments approximated by chains of short lines,
        // each arc split into 64 parts.
        internal static List<double[]> Dense(ShapeLoop l)
        {
            var r = new List<double[]>();
            var n = l.Pts.Count;
            for (int i = 0; i < n; i++)
            {
                var p = l.Pts[i]; var q = l.Pts[(i + 1) % n]; var b = l.Bulges[i];
                r.Add(p);
                if (Straight(p, q, b)) continue;
                const int sub = 64;
                // Each arc adds its 63 inner points; its end point comes in as the start of the
                // next segment.
                for (int k = 1; k < sub; k++) r.Add(ArcPoint(p, q, b, (double)k / sub));
            }
            return r;
        }

        static double SignedArea(List<double[]> d)
        {
            double a = 0;
            for (int i = 0; i < d.Count; i++)
            {
                var p = d[i]; var q = d[(i + 1) % d.Count];
                // Positive for a counter-clockwise loop with y pointing up.
                a += p[0] * q[1] - q[0] * p[1];
            }
            return a / 2;
        }

        // Centroid of the (dense) outline's area; the mean of its points when the
        // area is degenerate.
        static double[] Centroid(List<double[]> d)
        {
            var a = SignedArea(d);
            double cx = 0, cy = 0;
            if (Math.Abs(a) < 1e-9)
                return new[] { d.Average(p => p[0]), d.Average(p => p[1]) };
            for (int i = 0; i < d.Count; i++)
            {
                var p = d[i]; var q = d[(i + 1) % d.Count];
                var w = p[0] * q[1] - q[0] * p[1];
                cx += (p[0] + q[0]) * w; cy += (p[1] + q[1]) * w;
            }
            return new[] { cx / (6 * a), cy / (6 * a) };
        }

        static string Hash(string key)
        {
            using (var sha = SHA1.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
                // The label gets the first three bytes of the key's hash as six upper-case hex
                // digits.
                return BitConverter.ToString(h, 0, 3).Replace("-", "");
            }
        }

        internal static string SafeName(string name)
        {
            var inv = Path.GetInvalidFileNameChars();
            var n = RevitKit.CleanName(name).ToCharArray();
            for (int i = 0; i < n.Length; i++) if (Array.IndexOf(inv, n[i]) >= 0) n[i] = '-';
            // Characters not allowed in file names become '-', and trailing spaces and dots are
            // trimmed.
            return new string(n).Trim().TrimEnd('.');
        }
    }
}
