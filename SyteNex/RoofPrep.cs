/*
 * Grows each slab's outline over the beams, concrete walls and columns along its sides, and lifts
 * columns and concrete walls up to the slab above them. GrowSlabs gathers the slabs and the
 * supports, and densifies every slab's drawn outline once. It then runs Grow on each slab. Grow
 * cleans the outline, splits its sides at support ends, asks OffsetOf how far each straight side
 * moves, rebuilds the corners and rejects outlines that flip, shrink or cross themselves. OffsetOf
 * probes the drawn outlines of all slabs, so a slab grown earlier in the loop does not change how
 * a neighbour grows. ColumnsToSoffit shares no state with GrowSlabs, but it reads the slabs'
 * current points, so running it after GrowSlabs measures against the grown outlines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyteNex
{
    /// <summary>
    /// Runs each slab of the plan over the beams, walls and columns round it. A side that a support
    /// runs along is moved out to the middle of the support where another slab lies past it, else to
    /// the support's far face. A slab whose grown outline would cross itself or shrink is kept as
    /// drawn. Columns and concrete walls under a slab are raised to the slab's soffit.
    /// </summary>
    internal static class RoofPrep
    {
        /// <summary>
        /// How far outside a slab's side a support's face may lie and still count as running along it.
        /// </summary>
        private const double GapMm = 60.0;

        /// <summary>
        /// Distance probed past a support's far face to see whose slab lies there; ColumnsToSoffit
        /// also uses it as the least height the soffit must stand above an element's bottom.
        /// </summary>
        private const double ProbeMm = 100.0;
        /// <summary>
        /// Compared with the cross product of the side's and the axis's unit directions, which is
        /// the sine of the angle between them; opposite directions pass as well.
        /// </summary>
        private const double SinTol = 0.035;    // the support's axis parallel to the side
        /// <summary>
        /// Compared with the cross product of two neighbouring normals; below it the corner is not
        /// intersected but joined by a step.
        /// </summary>
        private const double ParTol = 0.017;    // two sides this parallel are set pairwise
        /// <summary>
        /// Also widens the corner reach limit in Grow and the end margin in Split.
        /// </summary>
        private const double EndMm = 10.0;      // slack at a support's ends

        // ---- what is over what -----------------------------------------

        private static bool IsSlab(PlanElement e, BuildSettings settings)
        {
            // A slab here is any polygon of at least three points that is not a hole, envelope or
            // circle and whose category is "slab".
            return !e.Hole && !e.Envelope && e.Circle == null && e.Pts != null && e.Pts.Count >= 3
                && Builder.CategoryOf(settings, e) == "slab";
        }

        /// <summary>The supports the slabs run over: beams and walls by their axis and width, columns by their section.</summary>
        private static List<Support> Supports(PlanFile plan, BuildSettings settings)
        {
            List<Support> supports = new List<Support>();
            foreach (PlanElement e in plan.Elements)
            {
                if (e.Hole || e.Envelope)
                {
                    continue;
                }
                string category = Builder.CategoryOf(settings, e);
                // Beams are picked by what their category builds as; concrete walls are picked by
                // their own category.
                if (Categories.BuildAs(category) == "beam" || category == "rc_wall")
                {
                    foreach (AxisPiece p in BeamMerge.Pieces(e, category))
                    {
                        // Pieces one unit wide or less, and pieces that FootingShapes.Straight
                        // rejects, are skipped.
                        if (p.Width <= 1.0 || !FootingShapes.Straight(new double[] { p.X1, p.Y1 }, new double[] { p.X2, p.Y2 }, p.Bulge))
                        {
                            continue;
                        }
                        Support s = new Support(p.X1, p.Y1, p.X2, p.Y2, p.Width);
                        // Pieces whose ends nearly coincide are dropped, because a zero-length
                        // axis has no usable direction.
                        if (s.Len >= 1.0)
                        {
                            supports.Add(s);
                        }
                    }
                }
                else if (category == "column" && e.Rect != null && e.Rect.Length >= 5)
                {
                    // Rect holds the centre, the size along the rotation, the size across it and
                    // the rotation in degrees.
                    double cx = e.Rect[0];
                    double cy = e.Rect[1];
                    double a = e.Rect[2];   // along its rotation
                    double b = e.Rect[3];   // across
                    double ang = e.Rect[4] * Math.PI / 180.0;
                    double ux = Math.Cos(ang);
                    double uy = Math.Sin(ang);
                    if (a <= 1.0 || b <= 1.0)
                    {
                        continue;
                    }
                    // A column becomes two crossing supports, so a slab side along any of its four
                    // faces finds one. For example, a 400 by 300 column at 0° centred on the
                    // origin gives an axis from (-200,0) to (200,0), 300 wide, and one from
                    // (0,-150) to (0,150), 400 wide.
                    supports.Add(new Support(cx - ux * a / 2.0, cy - uy * a / 2.0, cx + ux * a / 2.0, cy + uy * a / 2.0, b));
                    supports.Add(new Support(cx + uy * b / 2.0, cy - ux * b / 2.0, cx - uy * b / 2.0, cy + ux * b / 2.0, a));
                }
            }
            return supports;
        }

        // ---- the extension ---------------------------------------------

        /// <summary>Grows every slab over its supports; with no slab or no support the plan is left as it is.</summary>
        public static int GrowSlabs(PlanFile plan, BuildSettings settings, List<string> notes)
        {
            // Returns the number of slabs grown; the notes get one line for grown slabs and one
            // for blocked slabs when either count is above zero.
            List<PlanElement> slabs = plan.Elements.Where(e => IsSlab(e, settings)).ToList();
            if (slabs.Count == 0)
            {
                return 0;
            }
            List<Support> supports = Supports(plan, settings);
            if (supports.Count == 0)
            {
                return 0;
            }

            // The drawn outlines are densified before any slab changes, so every probe and every
            // "before" area uses the shapes as drawn.
            List<List<double[]>> drawn = slabs.Select(s => Dense(s.Pts, BulgesOf(s))).ToList();
            List<double[]>[] pts = new List<double[]>[slabs.Count];
            List<double>[] bul = new List<double>[slabs.Count];
            int grown = 0;
            int blocked = 0;
            double before = 0;
            double after = 0;
            for (int i = 0; i < slabs.Count; i++)
            {
                List<double[]> np;
                List<double> nb;
                bool bad;
                // A false result with bad unset means nothing along the slab grew; that slab is
                // neither changed nor reported.
                if (Grow(slabs[i].Pts, BulgesOf(slabs[i]), i, drawn, supports, out np, out nb, out bad))
                {
                    pts[i] = np;
                    bul[i] = nb;
                }
                else if (bad)
                {
                    blocked++;
                }
            }
            // Results are written only in this second loop, after every slab has been worked out.
            for (int i = 0; i < slabs.Count; i++)
            {
                if (pts[i] == null)
                {
                    continue;
                }
                // Areas are summed in plan units squared; dividing by 1,000,000 turns square
                // millimetres into square metres for the note.
                before += Math.Abs(SignedArea(drawn[i]));
                slabs[i].Pts = pts[i];
                slabs[i].Bulges = bul[i];
                after += Math.Abs(SignedArea(Dense(pts[i], bul[i])));
                grown++;
            }
            if (grown > 0)
            {
                notes.Add(grown + " slab(s) run over the beams and columns round them (to the middle of a beam two slabs share, to the far face of a beam with no slab past it): " + Math.Round(before / 1000000, 2) + " m2 as drawn, " + Math.Round(after / 1000000, 2) + " m2 now. The slab cuts the beam: the beam keeps its drop under the slab.");
            }
            if (blocked > 0)
            {
                notes.Add(blocked + " slab(s) kept between the beams as drawn: grown, their outline would cross itself.");
            }
            return grown;
        }

        /// <summary>
        /// One slab's outline with every side a support runs along extended to the support's edge.
        /// </summary>
        private static bool Grow(
            List<double[]> pts0, List<double> bul0, int me, List<List<double[]>> drawn, List<Support> supports,
            out List<double[]> outPts, out List<double> outBul, out bool bad)
        {
            outPts = null;
            outBul = null;
            bad = false;  // grew but crosses itself: reported
            List<double[]> pts;
            List<double> bul;
            // Points within 2 of their neighbour are merged first, so near-duplicate vertices give
            // no zero-length sides or false normals.
            Clean(pts0, bul0, out pts, out bul);
            if (pts.Count < 3)
            {
                return false;
            }
            // The sign of the area gives the winding, and Split needs it to point its normals
            // outward.
            double origA = SignedArea(Dense(pts, bul));
            if (Math.Abs(origA) < 1.0)
            {
                return false;
            }

            // Sides a support runs along are split where the support ends, so each piece grows on its own.
            Split(pts, bul, origA > 0 ? 1.0 : -1.0, supports, out pts, out bul);
            int n = pts.Count;
            if (n < 3)
            {
                return false;
            }
            // The area is taken again from the split outline; Grow later rejects a result that
            // falls below it.
            double area = SignedArea(Dense(pts, bul));
            if (Math.Abs(area) < 1.0)
            {
                return false;
            }
            // The normal (side·uy, −side·ux) points outward. For a counter-clockwise outline, side
            // is +1 and a side running along +x gets the normal (0,−1), away from the interior
            // above it.
            double side = area > 0 ? 1.0 : -1.0;

            // Each straight side gets its own outward normal and its own offset.
            double[] offset = new double[n];
            // Arcs and sides shorter than 1 keep a null normal and a zero offset.
            double[][] nx = new double[n][];
            double[][] tangent = new double[n][];
            for (int i = 0; i < n; i++)
            {
                double[] a = pts[i];
                double[] b = pts[(i + 1) % n];
                if (!FootingShapes.Straight(a, b, bul[i]))
                {
                    continue;
                }
                double len = Dist(a, b);
                if (len < 1.0)
                {
                    continue;
                }
                double ux = (b[0] - a[0]) / len;
                double uy = (b[1] - a[1]) / len;
                nx[i] = new double[] { side * uy, -side * ux };
                tangent[i] = new double[] { ux, uy };
                // Sides from 1 to 50 long get a normal for the corner maths but never move.
                if (len >= 50.0)
                {
                    offset[i] = OffsetOf(a, b, nx[i][0], nx[i][1], me, drawn, supports);
                }
            }
            // The array has at least three entries here, so Max always has a value.
            if (offset.Max() < 0.5)
            {
                return false;  // nothing along this slab is grown
            }
            List<double[]> grownPts = new List<double[]>();
            List<double> grownBul = new List<double>();
            // Each vertex i joins side p (coming in) to side i (going out); each moved side is
            // carried past the vertex and the two are joined.
            for (int i = 0; i < n; i++)
            {
                int p = (i - 1 + n) % n;
                double[] oPrev = Moved(pts[i], nx[p], offset[p]);
                double[] oCur = Moved(pts[i], nx[i], offset[i]);
                List<double[]> ends = new List<double[]>();
                if (offset[p] < 0.5 && offset[i] < 0.5)
                {
                    // Neither side grows here: the corner is left as drawn.
                    ends.Add(new double[] { pts[i][0], pts[i][1] });
                }
                else if (nx[p] == null || nx[i] == null)
                {
                    ends.Add(oPrev);
                    if (Dist(oPrev, oCur) >= 0.5)
                    {
                        ends.Add(oCur);
                    }
                }
                else
                {
                    double cross = nx[p][0] * nx[i][1] - nx[p][1] * nx[i][0];
                    // The cross product of the normals equals the sine of the turn; near-parallel
                    // lines meet far away or not at all, so a step is used instead.
                    if (Math.Abs(cross) < ParTol)
                    {
                        ends.Add(oPrev);
                        if (Dist(oPrev, oCur) >= 0.5)
                        {
                            ends.Add(oCur);
                        }
                    }
                    else
                    {
                        double dx = oCur[0] - oPrev[0];
                        double dy = oCur[1] - oPrev[1];
                        // This solves oPrev + tangent[p]·s lying on the line through oCur along
                        // tangent[i]; the cross of the normals equals the cross of the tangents.
                        // For the corner (1000,0) of the square
                        // (0,0),(1000,0),(1000,1000),(0,1000), with the bottom side moved 200 and
                        // the right side not moved: oPrev=(1000,−200), oCur=(1000,0), cross=1 and
                        // s=0, so meet=(1000,−200).
                        double s = (dx * tangent[i][1] - dy * tangent[i][0]) / cross;
                        double[] meet = new double[] { oPrev[0] + tangent[p][0] * s, oPrev[1] + tangent[p][1] * s };
                        // Sharp corners would push the meeting point far out; past four times the
                        // larger offset plus EndMm, the two moved ends are kept as a step. In the
                        // example above the limit is 810 and the meet is 200 away, so it is used.
                        double limit = Math.Max(offset[p], offset[i]) * 4.0 + EndMm;
                        if (Dist(meet, pts[i]) <= limit)
                        {
                            ends.Add(meet);
                        }
                        else
                        {
                            ends.Add(oPrev);
                            ends.Add(oCur);
                        }
                    }
                }
                // Added join points get bulge 0; only the last one carries bul[i], because the
                // outgoing side, arc or not, starts there.
                for (int k = 0; k < ends.Count - 1; k++)
                {
                    grownPts.Add(ends[k]);
                    grownBul.Add(0.0);
                }
                grownPts.Add(ends[ends.Count - 1]);
                grownBul.Add(bul[i]);
            }
            // Moving can make points coincide, for instance a meet falling on an unmoved
            // neighbour, so the outline is cleaned again.
            Clean(grownPts, grownBul, out grownPts, out grownBul);
            if (grownPts.Count < 3)
            {
                return false;
            }
            List<double[]> dense = Dense(grownPts, grownBul);
            double newA = SignedArea(dense);
            // An outline that turned over, shrank or crosses itself is kept as drawn.
            if (newA * side <= 0 || Math.Abs(newA) < Math.Abs(area) - 1.0 || !Simple(dense))
            {
                bad = true;
                return false;
            }
            outPts = grownPts;
            outBul = grownBul;
            return true;
        }

        /// <summary>
        /// A new array is always returned, so the grown outline never shares point arrays with the
        /// input.
        /// </summary>
        private static double[] Moved(double[] pt, double[] nrm, double d)
        {
            if (nrm == null || d < 0.5)
            {
                return new double[] { pt[0], pt[1] };
            }
            return new double[] { pt[0] + nrm[0] * d, pt[1] + nrm[1] * d };
        }

        /// <summary>How far the support's axis lies from the point along the given normal.</summary>
        private static double Out(Support s, double mx, double my, double nx, double ny)
        {
            // The axis is treated as an endless line here: the projection is not clamped to the
            // support's length. A positive result lies outside the slab.
            double t = s.At(mx, my);
            double px = s.X1 + s.Ux * t;
            double py = s.Y1 + s.Uy * t;
            return (px - mx) * nx + (py - my) * ny;
        }

        // ---- supports along a side -------------------------------------

        /// <summary>
        /// The supports parallel to a side whose axis lies from just inside it to half their width
        /// plus the gap outside it.
        /// </summary>
        private static List<Support> Along(double[] a, double[] c, double nx, double ny, List<Support> supports)
        {
            // The side must be longer than zero; callers only pass sides of at least 50.
            List<Support> along = new List<Support>();
            double mx = (a[0] + c[0]) / 2.0;
            double my = (a[1] + c[1]) / 2.0;
            double len = Dist(a, c);
            double ux = (c[0] - a[0]) / len;
            double uy = (c[1] - a[1]) / len;
            foreach (Support s in supports)
            {
                // Only direction is tested here; whether the support lies along the side's span is
                // left to the callers.
                if (Math.Abs(ux * s.Uy - uy * s.Ux) > SinTol)
                {
                    continue;
                }
                double o = Out(s, mx, my, nx, ny);
                // The distance is measured at the side's midpoint only. A 300 wide beam qualifies
                // when its axis lies from 1 inside to 210 outside.
                if (o < -1.0 || o > s.W / 2.0 + GapMm)
                {
                    continue;
                }
                along.Add(s);
            }
            return along;
        }

        /// <summary>
        /// Splits every long straight side at the ends of the supports that run along it, so that
        /// each piece can be grown by its own support.
        /// </summary>
        private static void Split(List<double[]> p, List<double> b, double sg, List<Support> supports, out List<double[]> np, out List<double> nb)
        {
            // Each vertex is copied with its bulge; cut points are then appended after it, so the
            // output keeps the outline's order.
            np = new List<double[]>();
            nb = new List<double>();
            int n = p.Count;
            for (int i = 0; i < n; i++)
            {
                double[] a = p[i];
                double[] c = p[(i + 1) % n];
                np.Add(new double[] { a[0], a[1] });
                nb.Add(b[i]);
                if (!FootingShapes.Straight(a, c, b[i]))
                {
                    continue;
                }
                double len = Dist(a, c);
                // Sides under 150 are never split.
                if (len < 150.0)
                {
                    continue;  // too short to split
                }
                double ux = (c[0] - a[0]) / len;
                double uy = (c[1] - a[1]) / len;
                double nx = sg * uy;
                double ny = -sg * ux;
                List<double> cut = new List<double>();
                foreach (Support s in Along(a, c, nx, ny, supports))
                {
                    // Cuts near the side's ends are ignored. For a 300 wide beam the margin is
                    // 310, and never less than 50.
                    double margin = Math.Max(50.0, s.W + EndMm);
                    foreach (double[] e in new double[][] { new[] { s.X1, s.Y1 }, new[] { s.X2, s.Y2 } })
                    {
                        // Distance of the support's end from a, measured along the side.
                        double t = (e[0] - a[0]) * ux + (e[1] - a[1]) * uy;
                        if (t > margin && t < len - margin)
                        {
                            cut.Add(t);
                        }
                    }
                }
                // Sorted, so the cut points are appended from a towards c.
                cut.Sort();
                double last = 0.0;
                foreach (double t in cut)
                {
                    // Cuts less than 50 past the previous kept cut, or past a, are dropped, so no
                    // tiny pieces are made.
                    if (t - last < 50.0)
                    {
                        continue;
                    }
                    // The piece ending at the new cut, and each later piece, is written as a
                    // straight side with bulge 0.
                    nb[nb.Count - 1] = 0.0;
                    np.Add(new double[] { a[0] + ux * t, a[1] + uy * t });
                    nb.Add(0.0);
                    last = t;
                }
            }
        }

        /// <summary>
        /// How far a side is moved out: to the middle of the support where another slab lies past it,
        /// else to the support's far face; 0 where the side stays as drawn.
        /// </summary>
        private static double OffsetOf(double[] a, double[] c, double nx, double ny, int me, List<List<double[]>> drawn, List<Support> supports)
        {
            double len = Dist(a, c);
            double mx = (a[0] + c[0]) / 2.0;
            double my = (a[1] + c[1]) / 2.0;
            List<Support> under = Along(a, c, nx, ny, supports);
            List<double> dist = new List<double>();
            List<double> over = new List<double>();
            List<Support> usable = new List<Support>();
            foreach (Support s in under)
            {
                double t1 = s.At(a[0], a[1]);
                double t2 = s.At(c[0], c[1]);
                double lo = Math.Min(t1, t2);
                // Overlap of the side's span with the support's length, both projected on the
                // axis, with EndMm slack at each end. For a support 3000 long and a side spanning
                // 2500 to 4000: min(4000, 3010) − max(2500, −10) = 510.
                double overlap = Math.Min(Math.Max(t1, t2), s.Len + EndMm) - Math.Max(lo, -EndMm);
                if (overlap <= 0)
                {
                    continue;
                }
                usable.Add(s);
                dist.Add(Out(s, mx, my, nx, ny));
                over.Add(overlap);
            }
            if (usable.Count == 0)
            {
                return 0;
            }
            // The distance with the most support length along the side wins; a tie goes to the nearer one.
            int best = -1;
            double bestTot = 0;
            // Supports whose axes lie within 5 of each other along the normal count as one line,
            // and their overlaps add up. Later candidates replace the best only with a larger
            // total, or with an equal total and a smaller distance.
            for (int i = 0; i < usable.Count; i++)
            {
                double tot = 0;
                for (int j = 0; j < usable.Count; j++)
                {
                    if (Math.Abs(dist[j] - dist[i]) < 5)
                    {
                        tot += over[j];
                    }
                }
                if (tot > bestTot + 1e-6)
                {
                    best = i;
                    bestTot = tot;
                }
                else if (Math.Abs(tot - bestTot) <= 1e-6 && best >= 0 && dist[i] < dist[best])
                {
                    best = i;
                    bestTot = tot;
                }
            }
            // A line of support covering less than half the side leaves it alone. For a side 2000
            // long, supports totalling 800 give 0.
            if (best < 0 || bestTot < 0.5 * len)
            {
                return 0;  // clips a corner of one beam: left as drawn
            }
            // The width is taken from the support in the winning line that overlaps the side most.
            double off = dist[best];
            double width = 0;
            double maxo = -1;
            List<Support> line = new List<Support>();
            for (int i = 0; i < usable.Count; i++)
            {
                if (Math.Abs(dist[i] - off) < 5)
                {
                    line.Add(usable[i]);
                    if (over[i] > maxo)
                    {
                        maxo = over[i];
                        width = usable[i].W;
                    }
                }
            }
            // Probe past the support's far face at three points along the side to see whose slab lies there.
            bool crossbeam = false;
            bool ownside = false;
            // Probes at 15%, 50% and 85% along the side count only where their foot falls on a
            // support of the winning line.
            double[] probes = { 0.15, 0.5, 0.85 };
            foreach (double f in probes)
            {
                double px = a[0] + (c[0] - a[0]) * f;
                double py = a[1] + (c[1] - a[1]) * f;
                bool onSupport = false;
                foreach (Support s in line)
                {
                    double t = s.At(px, py);
                    if (t >= -EndMm && t <= s.Len + EndMm)
                    {
                        onSupport = true;
                        break;
                    }
                }
                if (!onSupport)
                {
                    continue;
                }
                // The probe lands ProbeMm past the far face. With the axis 150 out and a width of
                // 300 it is 400 out.
                double reach = off + width / 2.0 + ProbeMm;
                double qx = px + nx * reach;
                double qy = py + ny * reach;
                for (int k = 0; k < drawn.Count; k++)
                {
                    if (Inside(drawn[k], qx, qy))
                    {
                        if (k == me)
                        {
                            ownside = true;
                        }
                        else
                        {
                            crossbeam = true;
                        }
                    }
                }
            }
            // The slab's own outline lies past the support: the side stays as drawn.
            if (ownside)
            {
                return 0;
            }
            // A shared support takes the side to its axis, never inward; a free one takes it to
            // its far face. With the axis 150 out and a width of 300, these give 150 and 300.
            double offset = crossbeam ? Math.Max(0.0, off) : off + width / 2.0;
            if (offset < 0.5)
            {
                return 0;
            }
            return offset;
        }

        /// <summary>
        /// Raises every column and concrete wall under a slab, or close to a slab's edge, to that
        /// slab's soffit; returns how many were raised.
        /// </summary>
        public static int ColumnsToSoffit(PlanFile plan, BuildSettings settings)
        {
            List<PlanElement> slabs = plan.Elements.Where(e => IsSlab(e, settings)).ToList();
            if (slabs.Count == 0)
            {
                return 0;
            }
            // Outlines come from the slabs' current points, so after GrowSlabs they are the grown
            // ones.
            List<List<double[]>> outlines = slabs.Select(s => Dense(s.Pts, BulgesOf(s))).ToList();
            int lifted = 0;
            foreach (PlanElement e in plan.Elements)
            {
                string category = Builder.CategoryOf(settings, e);
                if (e.Hole || e.Envelope || (category != "column" && category != "rc_wall"))
                {
                    continue;
                }
                double[] c = Centre(e);
                if (c == null)
                {
                    continue;
                }
                PlanElement roof = null;
                for (int i = 0; i < slabs.Count; i++)
                {
                    // Of the slabs containing the element's centre, the one with the highest Top
                    // wins.
                    if (Inside(outlines[i], c[0], c[1]) && (roof == null || slabs[i].Top > roof.Top))
                    {
                        roof = slabs[i];
                    }
                }
                if (roof == null)
                {
                    // Not under a slab: take the slab whose edge is nearest, within reach.
                    double best = 1500.0;
                    for (int i = 0; i < slabs.Count; i++)
                    {
                        double d = EdgeDist(outlines[i], c[0], c[1]);
                        if (d < best)
                        {
                            best = d;
                            roof = slabs[i];
                        }
                    }
                }
                if (roof == null)
                {
                    continue;
                }
                // The soffit is Bottom when the slab has a real thickness between Top and Bottom,
                // else Top less Height.
                double soffit = roof.Top - roof.Bottom > 1.0 ? roof.Bottom : roof.Top - roof.Height;
                // Elements whose top is more than 1 above the slab's top, or whose bottom lies
                // within ProbeMm of the soffit, are skipped.
                if (e.Top > roof.Top + 1.0 || soffit <= e.Bottom + ProbeMm)
                {
                    continue;
                }
                // An element whose top is above the soffit but not above the slab's top is lowered
                // to the soffit and counted too; changes under 1 are ignored.
                if (Math.Abs(soffit - e.Top) >= 1.0)
                {
                    e.Top = soffit;
                    // Height is kept equal to Top less Bottom.
                    e.Height = soffit - e.Bottom;
                    lifted++;
                }
            }
            return lifted;
        }

        /// <summary>
        /// Rect is tried first, then Circle, then the mean of the points, which is the vertex
        /// average rather than the area centroid.
        /// </summary>
        private static double[] Centre(PlanElement e)
        {
            if (e.Rect != null && e.Rect.Length >= 2)
            {
                return new[] { e.Rect[0], e.Rect[1] };
            }
            if (e.Circle != null && e.Circle.Length >= 2)
            {
                return new[] { e.Circle[0], e.Circle[1] };
            }
            if (e.Pts == null || e.Pts.Count == 0)
            {
                return null;
            }
            return new[] { e.Pts.Average(q => q[0]), e.Pts.Average(q => q[1]) };
        }

        private static double Dist(double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1];
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>One support: its axis and its width across it.</summary>
        private sealed class Support
        {
            /// <summary>
            /// X2 and Y2 are worked out from X1, Y1, the direction and the length.
            /// </summary>
            public double X1, Y1;    // an end of the axis
            public double Ux, Uy;    // the axis direction
            public double Len;       // its length
            public double W;         // its width across the axis

            public Support(double x1, double y1, double x2, double y2, double w)
            {
                X1 = x1;
                Y1 = y1;
                double dx = x2 - x1;
                double dy = y2 - y1;
                Len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length axis gets the direction (1,0) so that At never divides by zero.
                Ux = Len > 0 ? dx / Len : 1.0;
                Uy = Len > 0 ? dy / Len : 0.0;
                W = w;
            }

            public double X2
            {
                get { return X1 + Ux * Len; }
            }

            public double Y2
            {
                get { return Y1 + Uy * Len; }
            }

            /// <summary>Where the foot of a perpendicular from the point falls along the support.</summary>
            public double At(double x, double y)
            {
                // Not clamped: points before X1 give negative values and points past the far end
                // give values above Len.
                return (x - X1) * Ux + (y - Y1) * Uy;
            }
        }

        // ---- geometry ---------------------------------------------------

        private static List<double[]> Dense(List<double[]> pts, List<double> bul)
        {
            return FootingShapes.Dense(new ShapeLoop { Pts = pts, Bulges = bul });
        }

        private static List<double> BulgesOf(PlanElement e)
        {
            // With missing or mismatched bulges, the outline gets a zero for each point.
            if (e.Bulges == null || e.Bulges.Count != e.Pts.Count)
            {
                return e.Pts.Select(p => 0.0).ToList();
            }
            return e.Bulges;
        }

        private static void Clean(List<double[]> pts, List<double> bul, out List<double[]> p, out List<double> b)
        {
            p = new List<double[]>();
            b = new List<double>();
            for (int i = 0; i < pts.Count; i++)
            {
                double g = i < bul.Count ? bul[i] : 0.0;
                // A point within 2 of the last kept point is dropped, but its bulge replaces the
                // kept one, since the side now leaves from the kept point.
                if (p.Count > 0 && Dist(p[p.Count - 1], pts[i]) < 2.0)
                {
                    b[b.Count - 1] = g;
                    continue;
                }
                p.Add(new double[] { pts[i][0], pts[i][1] });
                b.Add(g);
            }
            // A last point lying on the first one closes the loop twice, so it is removed.
            if (p.Count > 2 && Dist(p[0], p[p.Count - 1]) < 2.0)
            {
                p.RemoveAt(p.Count - 1);
                b.RemoveAt(b.Count - 1);
            }
        }

        /// <summary>
        /// Shoelace formula; the result is positive for counter-clockwise points when y points up.
        /// </summary>
        private static double SignedArea(List<double[]> d)
        {
            double a = 0;
            for (int i = 0; i < d.Count; i++)
            {
                double[] q = d[i];
                double[] r = d[(i + 1) % d.Count];
                a += q[0] * r[1] - r[0] * q[1];
            }
            return a / 2.0;
        }

        /// <summary>
        /// Even-odd ray test; points exactly on an edge may fall either way.
        /// </summary>
        private static bool Inside(List<double[]> d, double x, double y)
        {
            bool inside = false;
            for (int i = 0, j = d.Count - 1; i < d.Count; j = i++)
            {
                double[] p = d[i];
                double[] q = d[j];
                if ((p[1] > y) != (q[1] > y)
                    && x < (q[0] - p[0]) * (y - p[1]) / (q[1] - p[1]) + p[0])
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        private static double EdgeDist(List<double[]> d, double x, double y)
        {
            double best = double.MaxValue;
            for (int i = 0; i < d.Count; i++)
            {
                double[] p = d[i];
                double[] q = d[(i + 1) % d.Count];
                double ex = q[0] - p[0];
                double ey = q[1] - p[1];
                double len2 = ex * ex + ey * ey;
                // The projection is clamped to the segment, and a segment of zero length measures
                // to its start point.
                double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - p[0]) * ex + (y - p[1]) * ey) / len2));
                double vx = p[0] + t * ex - x;
                double vy = p[1] + t * ey - y;
                best = Math.Min(best, Math.Sqrt(vx * vx + vy * vy));
            }
            return best;
        }

        private static double Orient(double[] p, double[] q, double[] r)
        {
            return (q[0] - p[0]) * (r[1] - p[1]) - (q[1] - p[1]) * (r[0] - p[0]);
        }

        private static bool Cross(double[] a, double[] b, double[] c, double[] d)
        {
            double o1 = Orient(a, b, c);
            double o2 = Orient(a, b, d);
            double o3 = Orient(c, d, a);
            double o4 = Orient(c, d, b);
            // Only a proper crossing counts; touching ends or collinear overlaps within 1e-6 do
            // not.
            return (o1 > 1e-6 && o2 < -1e-6 || o1 < -1e-6 && o2 > 1e-6)
                && (o3 > 1e-6 && o4 < -1e-6 || o3 < -1e-6 && o4 > 1e-6);
        }

        private static bool Simple(List<double[]> d)
        {
            int n = d.Count;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 2; j < n; j++)
                {
                    // The first and last sides share vertex 0, so that pair is skipped like the
                    // other neighbouring pairs.
                    if (i == 0 && j == n - 1)
                    {
                        continue;
                    }
                    if (Cross(d[i], d[(i + 1) % n], d[j], d[(j + 1) % n]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
