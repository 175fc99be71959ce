/*
 * Turns plan elements into axis pieces and joins collinear, matching pieces into single beams.
 * Pieces builds pieces from a rectangle or from drawn axes. It stretches free axis ends out to the
 * element's outline and records any oblique end side. Deepen lowers a beam's bottom in place to
 * match a deeper neighbour on the same line that sits over a holder. Merge groups straight pieces
 * by line and sweeps their sorted spans into new run pieces, passing arcs through unchanged.
 * Calling Deepen before Merge lets a deepened piece pass Merge's bottom check against its deeper
 * neighbour.
 */
using System;
using Autodesk.Revit.DB;
namespace SyteNex
{
    /// <summary>
    ///  Schematics often draw one girder as several rects that meet but do not
    ///  overlap. Two such pieces become two framing members, so concrete forms and
    ///  reinforcement count twice. A girder is one member.
    ///  A run of pieces lying on one line with touching or overlapping ends, the same type,
    ///  the same category and the same size and levels is one member: one beam along the run.
    /// </summary>
    public static class BeamMerge
    {
        /// <summary>
        /// Two directions count as parallel when the sine of the angle between them is at most
        /// sin(0.5°), about 0.0087.
        /// </summary>
        const double AngleTolDeg = 0.5;
        const double OffsetTolMm = 2;     // same line means same line, not nearby
        const double GapTolMm = 5;        // ends that meet but do not overlap
        /// <summary>
        /// Within one merged run, width, bottom and top may differ by this much; Deepen uses it
        /// only for width.
        /// </summary>
        const double SizeTolMm = 1;
        /// <summary>
        /// Rect holds centre x, centre y, the two side lengths and a rotation in degrees. When a
        /// positive Width is known, the side nearer to it becomes the width and the axis turns 90
        /// degrees. For a 300 by 6000 rect with Width 300, |300-300| &lt; |6000-300|, so the axis
        /// is 6000 long at angle+90. Without Width, the first side is the length. The axis ends lie
        /// half the length either side of the centre.
        /// </summary>
        public static AxisPiece FromRect(PlanElement e, string category)
        {
            double length = e.Rect[2];
            double width  = e.Rect[3];
            double angle  = e.Rect[4];
            if (e.Width.HasValue && e.Width.Value > 0 && Math.Abs(e.Rect[2] - e.Width.Value) < Math.Abs(e.Rect[3] - e.Width.Value))
            {
                length = e.Rect[3]; width = e.Rect[2]; angle += 90.0;
            }
            double r = angle * Math.PI / 180.0;
            double h = length / 2;
            return new AxisPiece
            {
                Type = e.Type, Category = category,
                X1 = e.Rect[0] - h * Math.Cos(r), Y1 = e.Rect[1] - h * Math.Sin(r),
                X2 = e.Rect[0] + h * Math.Cos(r), Y2 = e.Rect[1] + h * Math.Sin(r),
                Width = width, Bottom = e.Bottom, Top = e.Top, Ids = { e.Id }
            };
        }

        /// <summary>
        /// Axis holds x1, y1, x2, y2 and an optional fifth bulge value; a four-value axis gets
        /// bulge 0.
        /// </summary>
        public static AxisPiece FromAxis(PlanElement e, double[] axis, double width, string category)
        {
            return new AxisPiece
            {
                Type = e.Type, Category = category,
                X1 = axis[0], Y1 = axis[1], X2 = axis[2], Y2 = axis[3],
                Width = width, Bottom = e.Bottom, Top = e.Top,
                Bulge = axis.Length >= 5 ? axis[4] : 0, Ids = { e.Id }
            };
        }

        /// <summary>
        /// A rect takes priority over axes. Axes need a positive width from AxisWidth, else Width.
        /// With no such width, or with neither a rect nor axes, the list is empty. All axis pieces
        /// are built before any end is stretched, so ToOutlineEnds sees every sibling when it
        /// checks whether an end is free. Every piece takes the element's Did, which Deepen reads.
        /// </summary>
        public static System.Collections.Generic.List<AxisPiece> Pieces(PlanElement e, string category)
        {
            var outs = new System.Collections.Generic.List<AxisPiece>();
            if (e.Rect != null)
            {
                outs.Add(FromRect(e, category));
            }
            else if (e.Axes.Count > 0)
            {
                double width = e.AxisWidth ?? e.Width ?? 0;
                if (width > 0)
                {
                    foreach (double[] a in e.Axes)
                    {
                        outs.Add(FromAxis(e, a, width, category));
                    }
                    foreach (AxisPiece a in outs)
                    {
                        ToOutlineEnds(a, e, outs);
                    }
                }
            }
            foreach (AxisPiece a in outs)
            {
                a.Did = e.Did;
            }
            return outs;
        }

        // Where the outline reaches past a free end of a straight axis, the axis
        // is extended to the span the outline covers, at most 1.5 widths, and the
        // end records the outline's oblique side, if it has one.
        static void ToOutlineEnds(AxisPiece p, PlanElement e, System.Collections.Generic.List<AxisPiece> all)
        {
            // Only straight axes are stretched; arcs keep their drawn ends.
            if (!FootingShapes.Straight(new[] { p.X1, p.Y1 }, new[] { p.X2, p.Y2 }, p.Bulge))
            {
                return;
            }
            double ux = p.X2 - p.X1, uy = p.Y2 - p.Y1;
            double len0 = Math.Sqrt(ux * ux + uy * uy);
            // An axis under 1mm long gives no usable direction, so it is left as drawn.
            if (len0 < 1)
            {
                return;
            }
            ux /= len0;
            uy /= len0;
            // Outline corners within half the width plus 2mm of the axis count
            // toward its span.
            double tol = p.Width / 2 + 2;
            double lo = 0, hi = len0;
            foreach (double[] v in e.Pts)
            {
                // s is the distance along the axis from its start; c is the signed distance across
                // it.
                double s = (v[0] - p.X1) * ux + (v[1] - p.Y1) * uy;
                double c = -(v[0] - p.X1) * uy + (v[1] - p.Y1) * ux;
                if (Math.Abs(c) <= tol)
                {
                    lo = Math.Min(lo, s);
                    hi = Math.Max(hi, s);
                }
            }
            // Example: width 300 and length 6000 give tol 152 and amt 450. A corner at s=-200
            // moves the start back 200; a corner at s=-600 moves it back only 450.
            double amt = 1.5 * p.Width;
            lo = Math.Max(lo, -amt);
            hi = Math.Min(hi, len0 + amt);
            // An end within 2mm of another piece of the same element is a joint, not a free end,
            // and is never stretched.
            bool sClear = !OnOther(p.X1, p.Y1, p, all);
            bool eClear = !OnOther(p.X2, p.Y2, p, all);
            // Reach of half a millimetre or less is ignored. Moving an end along the axis shifts
            // every s by the same amount and leaves every c unchanged, so stretching the start
            // first does not change which corners SkewEdge picks for the end.
            if (sClear && lo < -0.5)
            {
                p.SkewStart = SkewEdge(p, e, ux, uy, tol, false);
                p.X1 += ux * lo;
                p.Y1 += uy * lo;
                p.ExtStart = -lo;
            }
            if (eClear && hi > len0 + 0.5)
            {
                p.SkewEnd = SkewEdge(p, e, ux, uy, tol, true);
                p.X2 += ux * (hi - len0);
                p.Y2 += uy * (hi - len0);
                p.ExtEnd = hi - len0;
            }
        }

        // A projection no longer than 3mm or 3% of the width is drafting dirt,
        // not a real skew.
        public static bool ThinCarry(AxisPiece piece, double ext)
        {
            // Example: width 300 gives a limit of max(3, 9) = 9mm, so an extension of 5 is dirt. A
            // zero extension is never thin.
            return ext > 0 && ext <= Math.Max(3, 0.03 * piece.Width);
        }

        // An end is cut skew when it carries an oblique side and its projection
        // is more than drafting dirt.
        public static bool HasCutSkew(AxisPiece p)
        {
            return (p.SkewStart != null && !ThinCarry(p, p.ExtStart)) || (p.SkewEnd != null && !ThinCarry(p, p.ExtEnd));
        }

        /// <summary>
        /// First picks, among the corners near a side face, the one reaching furthest toward the
        /// chosen end. Then it picks the furthest such corner on the opposite side of the axis. It
        /// returns their segment as [qx, qy, px, py] only when the outline between them is
        /// straight; otherwise it returns null.
        /// </summary>
        static double[] SkewEdge(AxisPiece p, PlanElement e, double ux, double uy, double half, bool atEnd)
        {
            int pIdx = -1, qIdx = -1;
            double pS = 0, pC = 0, qS = 0;
            // Only corners between this margin and the half width lie on the
            // member's side faces.
            double skewMax = p.Width / 2 - Math.Max(2, 0.1 * p.Width);
            for (int i = 0; i < e.Pts.Count; i++)
            {
                double[] v = e.Pts[i];
                double s = (v[0] - p.X1) * ux + (v[1] - p.Y1) * uy;
                double c = -(v[0] - p.X1) * uy + (v[1] - p.Y1) * ux;
                if (Math.Abs(c) > half || Math.Abs(c) < skewMax)
                {
                    continue;
                }
                double v2 = atEnd ? s : -s;   // closeness to the end this end measures
                if (pIdx < 0 || v2 > pS)
                {
                    pIdx = i;
                    pS = v2;
                    pC = c;
                }
            }
            // For widths of 4mm or less skewMax is not positive, so a corner on the axis could
            // pass the band test; the 1mm check rejects it.
            if (pIdx < 0 || Math.Abs(pC) < 1)
            {
                return null;                 // no corner off the axis on either side
            }
            for (int i = 0; i < e.Pts.Count; i++)
            {
                double[] v = e.Pts[i];
                double s = (v[0] - p.X1) * ux + (v[1] - p.Y1) * uy;
                double c = -(v[0] - p.X1) * uy + (v[1] - p.Y1) * ux;
                // Same band as above, but only corners on the other side of the axis from the
                // first corner.
                if (Math.Abs(c) > half || Math.Abs(c) < skewMax || Math.Sign(c) == Math.Sign(pC))
                {
                    continue;
                }
                double v2 = atEnd ? s : -s;
                if (qIdx < 0 || v2 > qS)
                {
                    qIdx = i;
                    qS = v2;
                }
            }
            if (qIdx < 0)
            {
                return null;                 // no corner on the other side
            }
            // The two corners bound the end's own straight side, walked in
            // either direction around the outline.
            if (!StraightRun(e, qIdx, pIdx) && !StraightRun(e, pIdx, qIdx))
            {
                return null;
            }
            double[] a = e.Pts[qIdx], b = e.Pts[pIdx];
            return new[] { a[0], a[1], b[0], b[1] };
        }

        // Every outline segment from corner i to corner j is straight and its
        // vertices lie on the chord between the two corners.
        static bool StraightRun(PlanElement e, int i, int j)
        {
            // Walks forward from corner i, wrapping past the last corner, until it reaches j. A
            // chord under 1mm fails. Bulges may be shorter than Pts, and a missing entry counts as
            // 0.
            int n = e.Pts.Count;
            double[] it = e.Pts[i], jt = e.Pts[j];
            double bx = jt[0] - it[0], by = jt[1] - it[1];
            double bd = Math.Sqrt(bx * bx + by * by);
            if (bd < 1)
            {
                return false;
            }
            for (int k = i; ; k = (k + 1) % n)
            {
                int k2 = (k + 1) % n;
                double g = k < e.Bulges.Count ? e.Bulges[k] : 0;
                if (!FootingShapes.Straight(e.Pts[k], e.Pts[k2], g))
                {
                    return false;
                }
                if (k2 == j)
                {
                    return true;
                }
                double[] kt = e.Pts[k2];
                // Each corner between i and j must lie within 1mm of the chord and between its
                // ends, with t from 0 to 1.
                if (Math.Abs(-(kt[0] - it[0]) * by + (kt[1] - it[1]) * bx) / bd > 1)
                {
                    return false;
                }
                double t = ((kt[0] - it[0]) * bx + (kt[1] - it[1]) * by) / (bd * bd);
                if (t < 0 || t > 1)
                {
                    return false;
                }
            }
        }

        // A beam with a measured depth that continues a deeper beam of the same
        // kind on one line, and rests on a holder, grows down to that beam's bottom.
        public static int Deepen(System.Collections.Generic.List<AxisPiece> pieces, System.Collections.Generic.List<PlanElement> holders)
        {
            // Repeats full passes until one pass deepens nothing. A beam deepened once is skipped
            // as a target, which bounds the passes. It can still serve as the deeper beam for its
            // neighbours, so a depth spreads along a chain of touching pieces. Returns how many
            // pieces were deepened.
            int n = 0;
            var deep = new System.Collections.Generic.HashSet<AxisPiece>();
            bool again = true;
            while (again)
            {
                again = false;
                foreach (AxisPiece b in pieces)
                {
                    // Only pieces with a positive Did and a straight axis can be deepened.
                    if (b.Did <= 0 || deep.Contains(b) || !IsStraight(b))
                    {
                        continue;
                    }
                    foreach (AxisPiece a in pieces)
                    {
                        // The deeper beam must sit more than 1mm lower and match type and
                        // category. Its width must agree within 1mm and its top within 2mm. It
                        // must be straight and meet b on one line.
                        if (ReferenceEquals(a, b) || a.Bottom >= b.Bottom - 1 || a.Type != b.Type
                            || a.Category != b.Category || Math.Abs(a.Width - b.Width) > SizeTolMm
                            || Math.Abs(a.Top - b.Top) > 2 || !IsStraight(a) || !OnLineTouching(a, b))
                        {
                            continue;
                        }
                        // The first deeper beam whose bottom a holder can carry wins; break moves
                        // on to the next b.
                        if (OnHolder(b, a.Bottom, holders))
                        {
                            b.Bottom = a.Bottom;
                            deep.Add(b);
                            n++;
                            again = true;
                            break;
                        }
                    }
                }
            }
            return n;
        }

        static bool IsStraight(AxisPiece p)
        {
            return FootingShapes.Straight(new[] { p.X1, p.Y1 }, new[] { p.X2, p.Y2 }, p.Bulge);
        }

        // Collinear, meeting or overlapping spans: the same run the merge below
        // joins.
        static bool OnLineTouching(AxisPiece a, AxisPiece b)
        {
            double alx = a.X2 - a.X1, aly = a.Y2 - a.Y1;
            double alen = Math.Sqrt(alx * alx + aly * aly);
            double blx = b.X2 - b.X1, bly = b.Y2 - b.Y1;
            double blen = Math.Sqrt(blx * blx + bly * bly);
            if (alen < 1e-6 || blen < 1e-6)
            {
                return false;
            }
            double ux = alx / alen, uy = aly / alen;
            // The cross product of the two unit directions is the sine of the angle between them.
            if (Math.Abs(ux * bly / blen - uy * blx / blen) > Math.Sin(AngleTolDeg * Math.PI / 180.0))
            {
                return false;
            }
            // Both ends of b must lie within 2mm of a's line.
            if (Math.Abs(-(b.X1 - a.X1) * uy + (b.Y1 - a.Y1) * ux) > OffsetTolMm ||
                Math.Abs(-(b.X2 - a.X1) * uy + (b.Y2 - a.Y1) * ux) > OffsetTolMm)
            {
                return false;
            }
            // Example: a from 0 to 3000 and b projecting to 3003..6000 give lo 3003 and hi 3000.
            // That is a gap of 3mm, so they touch. Clipping to [0, alen] also measures a b lying
            // wholly before a by its distance to a's start.
            double s2 = (b.X1 - a.X1) * ux + (b.Y1 - a.Y1) * uy;
            double s1 = (b.X2 - a.X1) * ux + (b.Y2 - a.Y1) * uy;
            double lo = Math.Max(0, Math.Min(s1, s2)), hi = Math.Min(alen, Math.Max(s1, s2));
            return lo - hi <= GapTolMm;
        }

        /// <summary>
        /// Tests the midpoint of b against each holder. A holder with a circle [cx, cy, r] must
        /// contain it. Otherwise the holder's outline must contain it, using Pts when there are
        /// three or more corners and the Rect corners otherwise. The first holder that passes ends
        /// the search.
        /// </summary>
        static bool OnHolder(AxisPiece b, double deep, System.Collections.Generic.List<PlanElement> holders)
        {
            double mx = (b.X1 + b.X2) / 2, my = (b.Y1 + b.Y2) / 2;
            foreach (PlanElement h in holders)
            {
                // Only holders whose top reaches the beam's bottom and stays
                // above the new bottom.
                if (h.Top < b.Bottom - 2 || h.Top <= deep + 1)
                {
                    continue;
                }
                if (h.Circle != null)
                {
                    double dx = mx - h.Circle[0], dy = my - h.Circle[1];
                    if (dx * dx + dy * dy > h.Circle[2] * h.Circle[2])
                    {
                        continue;
                    }
                }
                else
                {
                    var corners = h.Pts.Count >= 3 ? h.Pts : RectCorners(h.Rect);
                    if (!InPolygon(mx, my, corners))
                    {
                        continue;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// r holds centre x, centre y, width, height and a rotation in degrees. A missing or short
        /// rect yields no corners, which InPolygon treats as outside.
        /// </summary>
        static System.Collections.Generic.List<double[]> RectCorners(double[] r)
        {
            var c = new System.Collections.Generic.List<double[]>();
            if (r == null || r.Length < 5)
            {
                return c;
            }
            double a = r[4] * Math.PI / 180.0;
            double ca = Math.Cos(a), sa = Math.Sin(a);
            double hw = r[2] / 2, hh = r[3] / 2;
            foreach (double[] s in new[] { new[] { -1.0, -1.0 }, new[] { 1.0, -1.0 }, new[] { 1.0, 1.0 }, new[] { -1.0, 1.0 } })
            {
                c.Add(new[] { r[0] + s[0] * hw * ca - s[1] * hh * sa, r[1] + s[0] * hw * sa + s[1] * hh * ca });
            }
            return c;
        }

        /// <summary>
        /// Even-odd ray cast toward +x. An edge counts only when it straddles y, so a horizontal
        /// edge is never divided by zero. Points exactly on an edge can fall either way.
        /// </summary>
        static bool InPolygon(double x, double y, System.Collections.Generic.List<double[]> pts)
        {
            if (pts.Count < 3)
            {
                return false;
            }
            bool ins = false;
            int n = pts.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double[] a = pts[i], b = pts[j];
                if ((a[1] > y) != (b[1] > y) && x < (b[0] - a[0]) * (y - a[1]) / (b[1] - a[1]) + a[0])
                {
                    ins = !ins;
                }
            }
            return ins;
        }

        /// <summary>
        /// True when the point lies within 2mm (squared distance 4) of any other piece, each taken
        /// as the straight segment between its ends. t is clamped so the nearest point stays on
        /// that segment, and a zero-length piece is measured from its first end.
        /// </summary>
        static bool OnOther(double x, double y, AxisPiece self, System.Collections.Generic.List<AxisPiece> all)
        {
            foreach (AxisPiece o in all)
            {
                if (ReferenceEquals(o, self))
                {
                    continue;
                }
                double dx = o.X2 - o.X1, dy = o.Y2 - o.Y1, l2 = dx * dx + dy * dy;
                double t = l2 > 0 ? Math.Max(0, Math.Min(1, ((x - o.X1) * dx + (y - o.Y1) * dy) / l2)) : 0;
                double ex = o.X1 + t * dx - x, ey = o.Y1 + t * dy - y;
                if (ex * ex + ey * ey <= 4)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Arcs pass through untouched and are appended after the merged runs; straight pieces
        /// shorter than 1e-6 are dropped. A straight piece joins the first Line whose first piece
        /// matches its type and category, with width, bottom and top within 1mm. The line must also
        /// run parallel within 0.5 degrees and pass within 2mm of the piece's first end. Each
        /// line's spans are then swept in start order into runs.
        /// </summary>
        public static System.Collections.Generic.List<AxisPiece> Merge(System.Collections.Generic.List<AxisPiece> pieces)
        {
            var lines = new System.Collections.Generic.List<Line>();
            var outs = new System.Collections.Generic.List<AxisPiece>();
            foreach (AxisPiece p in pieces)
            {
                if (!FootingShapes.Straight(new[] { p.X1, p.Y1 }, new[] { p.X2, p.Y2 }, p.Bulge))
                {
                    outs.Add(p);
                    continue;
                }
                double dx = p.X2 - p.X1, dy = p.Y2 - p.Y1, len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-6)
                {
                    continue;
                }
                double ux = dx / len, uy = dy / len;
                // The direction is flipped to point toward +x, or toward +y when vertical, so
                // pieces drawn either way share one span coordinate; the span's last value records
                // whether the piece ran with it.
                if (ux < -1e-9 || (Math.Abs(ux) <= 1e-9 && uy < 0))
                {
                    ux = -ux;
                    uy = -uy;
                }
                Line line = null;
                foreach (Line l in lines)
                {
                    if (l.First.Type != p.Type || l.First.Category != p.Category ||
                        Math.Abs(l.First.Width - p.Width) > SizeTolMm ||
                        Math.Abs(l.First.Bottom - p.Bottom) > SizeTolMm || Math.Abs(l.First.Top - p.Top) > SizeTolMm)
                    {
                        continue;
                    }
                    if (Math.Abs(l.Ux * uy - l.Uy * ux) > Math.Sin(AngleTolDeg * Math.PI / 180.0))
                    {
                        continue;
                    }
                    // Only the piece's first end is tested: -uy*x + ux*y is that end's signed
                    // distance from the origin across the line.
                    if (Math.Abs(-l.Uy * p.X1 + l.Ux * p.Y1 - l.Offset) > OffsetTolMm)
                    {
                        continue;
                    }
                    line = l;
                    break;
                }
                if (line == null)
                {
                    line = new Line { First = p, Ux = ux, Uy = uy, Offset = -uy * p.X1 + ux * p.Y1 };
                    lines.Add(line);
                }
                double s1 = line.Ux * p.X1 + line.Uy * p.Y1, s2 = line.Ux * p.X2 + line.Uy * p.Y2;
                // Span layout: low end, high end, index into Pieces, and 1 when the piece was
                // drawn in the line's direction.
                line.Spans.Add(new[] { Math.Min(s1, s2), Math.Max(s1, s2), line.Pieces.Count, s1 <= s2 ? 1 : 0 });
                line.Pieces.Add(p);
            }
            var result = new System.Collections.Generic.List<AxisPiece>();
            foreach (Line l in lines)
            {
                l.Spans.Sort((a, b) => a[0].CompareTo(b[0]));
                AxisPiece run = null;
                double runFrom = 0, runTo = 0;
                foreach (double[] s in l.Spans)
                {
                    AxisPiece p = l.Pieces[(int)s[2]];
                    bool fwd = s[3] > 0.5;
                    // Drawn start and end map to the line's low and high ends, so stretch and skew
                    // follow the run's own ends.
                    double extLow = fwd ? p.ExtStart : p.ExtEnd, extHigh = fwd ? p.ExtEnd : p.ExtStart;
                    var skewLow = fwd ? p.SkewStart : p.SkewEnd;
                    var skewHigh = fwd ? p.SkewEnd : p.SkewStart;
                    // Example: spans 0..3000, 3003..6000 and 6100..9000 give one run 0..6000,
                    // since 3003 is within 5 of 3000, and a second run 6100..9000.
                    if (run != null && s[0] <= runTo + GapTolMm)
                    {
                        // Only a span that reaches past the current end hands over its high-end
                        // stretch and skew; a span inside the run adds only its Ids.
                        if (s[1] > runTo)
                        {
                            run.ExtEnd = extHigh;
                            run.SkewEnd = skewHigh;
                        }
                        runTo = Math.Max(runTo, s[1]);
                        run.Ids.AddRange(p.Ids);
                    }
                    else
                    {
                        if (run != null)
                        {
                            result.Add(Close(run, l, runFrom, runTo));
                        }
                        // A new run copies type, category and sizes from its lowest-starting piece
                        // and keeps that piece's low-end stretch and skew.
                        run = new AxisPiece
                        {
                            Type = p.Type, Category = p.Category, Width = p.Width, Bottom = p.Bottom, Top = p.Top,
                            ExtStart = extLow, ExtEnd = extHigh, SkewStart = skewLow, SkewEnd = skewHigh
                        };
                        run.Ids.AddRange(p.Ids);
                        runFrom = s[0];
                        runTo = s[1];
                    }
                }

                if (run != null)
                {
                    result.Add(Close(run, l, runFrom, runTo));
                }
            }

            result.AddRange(outs);
            return result;
        }

        /// <summary>
        /// Rebuilds each end as s times the direction plus Offset times the normal, inverting the
        /// projections made in Merge. Every run on a line lands on the offset of that line's first
        /// piece.
        /// </summary>
        static AxisPiece Close(AxisPiece p, Line l, double from, double to)
        {
            // Segment end points from the merged [from, to] interval.
            double ux = l.Ux, uy = l.Uy, nx = -uy, ny = ux;
            p.X1 = from * ux + l.Offset * nx;
            p.Y1 = from * uy + l.Offset * ny;
            p.X2 = to * ux + l.Offset * nx;
            p.Y2 = to * uy + l.Offset * ny;
            return p;
        }

        private sealed class Line
        {
            /// <summary>
            /// Reference piece: each later piece is compared to its type, category and sizes, not
            /// to a running average.
            /// </summary>
            public AxisPiece First;
            /// <summary>
            /// Unit direction, and the signed perpendicular distance of the line from the origin.
            /// </summary>
            public double Ux, Uy, Offset;
            public System.Collections.Generic.List<double[]> Spans = new System.Collections.Generic.List<double[]>();
            public System.Collections.Generic.List<AxisPiece> Pieces = new System.Collections.Generic.List<AxisPiece>();
        }
    }
}
