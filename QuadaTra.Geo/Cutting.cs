/*
 * Splits slab bands into pieces by subtracting overlapping columns and joints, then settles
 * overlaps between the resulting straight pieces. Run walks live bands in Id order. Straight bands
 * lose each overlapping column part and joint polygon through Clip.Minus, while curved bands go to
 * CutCurved, which removes angular spans instead. Resolve then trims each straight piece, in
 * priority order, against everything kept before it, so earlier pieces keep shared area. After
 * each split, every opening of the source moves to its nearest remnant, and Piece.ToElement turns
 * a piece into a vertex-and-bulge outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuadaTra.Geo
{
    /// \brief One band after splitting (same Id, smaller span) or one sliver after flanking subtraction.
    public class Piece
    {
        public Band B;                 // source (shared with next pieces of the same band)
        public List<P> Poly;           // straight: ring CCW
        public bool Curved;
        /// <summary>
        /// Curved geometry: the inner edge lies on a circle about C with radius RI, the outer edge
        /// on a circle about CJ with radius RJ, covered from angle TH0 over sweep SW.
        /// </summary>
        public P C, CJ; public double RI, RJ, TH0, SW;
        public List<OpeningRec> Open = new List<OpeningRec>();
        // measurements
        public double R0, R1;          // curved: radii (R0<=R1)
        public double T0, T1, Lo, Hi;  // straight: station span, normal span
        public int Layer;
        public double Width;
        /// <summary>
        /// Resolve drops dead pieces before ordering, so they never reach its output.
        /// </summary>
        public bool Dead;
        public Box Box;

        public P PIa(double th) { return C + P.Polar(th, RI); }

        /// <summary>
        /// Pairs each inner-edge point with the outer circle by projecting it radially from CJ;
        /// when that point coincides with CJ the direction is undefined, so the polar angle th is
        /// used instead.
        /// </summary>
        public P PJa(double th)
        {
            P v = PIa(th) - CJ;
            double m = v.Len;
            return m > 1e-12 ? CJ + v * (RJ / m) : CJ + P.Polar(th, RJ);
        }

        public P MidAt(double th) { return (PIa(th) + PJa(th)) * 0.5; }

        /// <summary>
        /// Straight-line gap between paired edge points at angle th; Measure averages it.
        /// </summary>
        public double WidthAtAngle(double th) { return PIa(th).Dist(PJa(th)); }

        public static Piece CurvedOf(Band b, double th0, double sw, double s)
        {
            Piece p = new Piece { B = b, Curved = true, C = b.C, CJ = b.CJ, RI = b.RI, RJ = b.RJ,
                                  TH0 = th0, SW = sw, Layer = b.Layer };
            p.Measure();
            return p;
        }

        public void Measure()
        {
            if (Curved)
            {
                List<P> o = CurvedOutline(0.5);
                Box = Box.Of(o);
                // Weighted mean of the widths at start, middle and end, with weights 1, 2, 1;
                // widths 2, 3, 4 give (2+6+4)/4 = 3.
                Width = (WidthAtAngle(TH0) + 2 * WidthAtAngle(TH0 + 0.5 * SW) + WidthAtAngle(TH0 + SW)) / 4;
                // R0 and R1 start at opposite extremes and close in over five samples of the outer
                // edge's distance from C, with RI included, so R0<=R1 holds.
                R0 = double.MaxValue;
                R1 = 0;
                for (int k = 0; k <= 4; k++)
                {
                    double th = TH0 + SW * k / 4.0;
                    double rj = PJa(th).Dist(C);
                    R0 = Math.Min(R0, Math.Min(RI, rj));
                    R1 = Math.Max(R1, Math.Max(RI, rj));
                }
            }
            else
            {
                T0 = Poly.Min(p => B.Station(p)); T1 = Poly.Max(p => B.Station(p));
                Lo = Poly.Min(p => B.Normal(p));  Hi = Poly.Max(p => B.Normal(p));
                Box = Box.Of(Poly);
            }
        }

        public List<P> CurvedOutline(double tolFactor)
        {
            return Band.CurvedStrip(C, RI, CJ, RJ, TH0, SW, 0);
        }

        /// \brief Face (span segment) at a sliver end. dir: +1 => at T1; -1 => at T0.
        public void EndFaces(int dir, out double lo, out double hi)
        {
            double t = dir > 0 ? T1 : T0;
            // A vertex counts as on the end face when its station is within 0.2% of the piece
            // length, with a floor of 1e-6; a length of 500 gives a tolerance of about 1.
            List<P> v = Poly.Where(p => Math.Abs(B.Station(p) - t) <= Math.Max(1e-6, 0.002 * (T1 - T0) + 1e-9)).ToList();
            // With fewer than two face vertices, the two vertices furthest toward dir are used;
            // ordering by -station for dir=+1 puts the highest stations first.
            if (v.Count < 2) v = Poly.OrderBy(p => dir * -B.Station(p)).Take(2).ToList();
            lo = v.Min(p => B.Normal(p)); hi = v.Max(p => B.Normal(p));
        }

        public Element ToElement()
        {
            Element e = new Element { Layer = Layer, Width = Width, Curved = Curved };
            if (!Curved)
            {
                e.Pts.AddRange(Poly);
                e.Bulges.AddRange(Poly.Select(p => 0.0));
            }
            else
            {
                P p0 = PIa(TH0), p1 = PIa(TH0 + SW), q1 = PJa(TH0), q0 = PJa(TH0 + SW);
                // Bulge is tan of a quarter of the arc's included angle; a quarter-circle sweep
                // gives tan(pi/8), about 0.414.
                double bIn = Math.Tan(SW / 4);
                // The outer sweep is measured about CJ from q1 (at TH0) to q0 (at TH0+SW), because
                // it differs from SW when CJ is not C; a result beyond pi plus half SW is taken
                // the other way round.
                double swOut = G.NormAng((q0 - CJ).Angle - (q1 - CJ).Angle);
                if (swOut > Math.PI + 0.5 * SW) swOut -= 2 * Math.PI;
                double bOut = Math.Tan(swOut / 4);
                // Together the two tests mean RI is at least the outer edge's distance from C at
                // mid sweep. The ring then starts on the RI arc, walking it forward with positive
                // bulge and the other arc backward with negative bulge.
                if (RI >= 0.5 * (PJa(TH0 + 0.5 * SW).Dist(C) + RI) - 1e-12
                    && RI >= PJa(TH0 + 0.5 * SW).Dist(C))
                {
                    e.Pts.Add(p0); e.Bulges.Add(bIn);
                    e.Pts.Add(p1); e.Bulges.Add(0);
                    e.Pts.Add(q0); e.Bulges.Add(-bOut);
                    e.Pts.Add(q1); e.Bulges.Add(0);
                }
                else
                {
                    e.Pts.Add(q1); e.Bulges.Add(bOut);
                    e.Pts.Add(q0); e.Bulges.Add(0);
                    e.Pts.Add(p1); e.Bulges.Add(-bIn);
                    e.Pts.Add(p0); e.Bulges.Add(0);
                }
            }
            e.Openings.AddRange(Open);
            return e;
        }
    }

    /// \brief Cutting against other columns and all joints.
    public static class Cutting
    {
        /// <summary>
        /// Trims each straight piece against all pieces kept before it, so the order decides who
        /// keeps shared area; cut counts candidates that lost area. Curved pieces pass through
        /// unchanged and never trim others.
        /// </summary>
        public static List<Piece> Resolve(List<Piece> pieces, double s, out int cut)
        {
            cut = 0;
            // Overlaps of at most 1% of s squared are ignored; with s = 1 that is 0.01 area units.
            double areaTol = 0.01 * s * s;
            // Priority: pieces with openings first, then lower B.Cap, wider pieces counted in
            // whole multiples of s, longer straight spans, and finally band Id, so ties resolve
            // deterministically.
            List<Piece> order = pieces.Where(p => !p.Dead)
                .OrderByDescending(p => p.Open.Count > 0).ThenBy(p => p.B.Cap)
                .ThenByDescending(p => Math.Round(p.Width / s))
                .ThenByDescending(p => p.Curved ? 0 : p.T1 - p.T0)
                .ThenBy(p => p.B.Id).ToList();
            // keptParts[i] holds the parts of keep[i]; the two lists stay index-aligned.
            List<Piece> keep = new List<Piece>();
            List<List<List<P>>> keptParts = new List<List<List<P>>>();   // convex pieces of kept regions
            List<Piece> out2 = new List<Piece>();
            // openings are "given" to the part that contains them, so the remainders
            // below receive the openings as well.
            foreach (Piece cand in order)
            {
                if (cand.Curved) { out2.Add(cand); continue; }
                List<List<P>> cur = new List<List<P>> { cand.Poly };
                bool changed = false;
                for (int i = 0; i < keep.Count; i++)
                {
                    if (!keep[i].Box.Hits(cand.Box)) continue;
                    foreach (List<P> kp in keptParts[i])
                    {
                        List<List<P>> round = new List<List<P>>();
                        Box kb = Box.Of(kp);
                        foreach (List<P> cp in cur)
                        {
                            // A non-convex candidate is tested through its bounding rectangle,
                            // which can only overestimate the overlap, so clipping is skipped only
                            // when even the box clears kp.
                            if (!Box.Of(cp).Hits(kb) || Clip.OverlapArea(G.IsConvex(cp, 1e-9) ? cp : BoxRing(cp), kp) <= areaTol) { round.Add(cp); continue; }
                            // Non-convex rings are first split with Clip.ConvexParts, and each
                            // part is clipped separately.
                            List<List<P>> pieces2 = G.IsConvex(cp, 1e-9 * s)
                                ? new List<List<P>> { cp }
                                : Clip.ConvexParts(cp, 1e-6 * s);
                            foreach (List<P> blk in pieces2)
                            {
                                if (Clip.OverlapArea(blk, kp) <= areaTol) { round.Add(blk); continue; }
                                round.AddRange(Clip.Minus(blk, kp, cand.B.U, areaTol));
                                changed = true;
                            }
                        }
                        // What is left after one kept part becomes the input for the next, so
                        // subtractions accumulate.
                        cur = round;
                    }
                }
                // An untouched candidate is kept whole and becomes a cutter for later candidates.
                if (!changed) { keep.Add(cand); keptParts.Add(G.IsConvex(cand.Poly, 1e-9 * s) ? new List<List<P>> { cand.Poly } : Clip.ConvexParts(cand.Poly, 1e-6 * s)); out2.Add(cand); continue; }
                cut++;
                List<Piece> made = new List<Piece>();
                foreach (List<P> r in cur)
                {
                    // Remnants are cleaned with tolerance 0.1·s and made counter-clockwise; rings
                    // under 3 vertices or with area within areaTol are discarded. If none survive,
                    // made is empty and the candidate's openings are not handed on.
                    List<P> rr = G.Ccw(G.CleanRing(r, 0.1 * s));
                    if (rr.Count < 3 || Math.Abs(G.PolyArea(rr)) <= areaTol) continue;
                    // Remnants reuse the candidate's Width; for straight rings Measure recomputes
                    // only the station span, normal span and box.
                    Piece np = new Piece { B = cand.B, Poly = rr, Layer = cand.Layer, Width = cand.Width };
                    np.Measure();
                    // Each remnant is kept as a single part, without convex splitting.
                    keep.Add(np);
                    keptParts.Add(new List<List<P>> { rr });
                    out2.Add(np);
                    made.Add(np);
                }
                GiveOpenings(cand.Open, made);
            }
            return out2;
        }

        /// <summary>
        /// Gives each opening to the made piece whose ring contains the opening's midpoint, or else
        /// to the piece with the nearest edge. On ties the first piece wins, and an opening already
        /// in that piece's list is not added again.
        /// </summary>
        static void GiveOpenings(List<OpeningRec> recs, List<Piece> made)
        {
            if (recs == null || recs.Count == 0 || made.Count == 0) return;
            foreach (OpeningRec o in recs)
            {
                P c = (o.P0 + o.P1) * 0.5;
                Piece best = null; double bd = double.MaxValue;
                foreach (Piece mp in made)
                {
                    double dd = 0;
                    if (!G.PointInPoly(c, mp.Poly))
                    {
                        dd = double.MaxValue;
                        for (int i = 0; i < mp.Poly.Count; i++)
                            dd = Math.Min(dd, G.SegDist(c, mp.Poly[i], mp.Poly[(i + 1) % mp.Poly.Count]));
                    }
                    if (dd < bd) { bd = dd; best = mp; }
                }
                if (best != null && !best.Open.Contains(o)) best.Open.Add(o);
            }
        }

        /// <summary>
        /// Axis-aligned bounding rectangle of f as a four-vertex ring, used as a convex substitute
        /// when f is not convex.
        /// </summary>
        static List<P> BoxRing(List<P> f)
        {
            Box b = Box.Of(f);
            return new List<P> { new P(b.X0, b.Y0), new P(b.X1, b.Y0), new P(b.X1, b.Y1), new P(b.X0, b.Y1) };
        }

        /// <summary>
        /// Cuts every live band by columns and joints and returns the pieces. cuts rises once for
        /// each straight band that lost any area, while CutCurved adds one for each column that
        /// changed a curved band's spans.
        /// </summary>
        public static List<Piece> Run(List<Band> bands, List<Column> cols, List<Joint> joints, double s, out int cuts)
        {
            cuts = 0;
            List<Piece> pieces = new List<Piece>();
            // This tolerance is 0.0001·s², a hundred times finer than the one in Resolve.
            double areaTol = 0.0001 * s * s;
            foreach (Band b in bands.Where(x => !x.Dead).OrderBy(x => x.Id))
            {
                if (b.Curved) { pieces.AddRange(CutCurved(b, cols, s, ref cuts)); continue; }
                List<List<P>> parts = new List<List<P>>(b.Polys());
                bool changed = false;
                Box bb = b.BoxOf();
                foreach (Column k in cols)
                {
                    if (!k.Box.Hits(bb)) continue;
                    // Each column part is applied to all current fragments before the next part.
                    foreach (List<P> blk in k.Parts)
                    {
                        Box kb = Box.Of(blk);
                        List<List<P>> round = new List<List<P>>();
                        foreach (List<P> cp in parts)
                        {
                            if (!Box.Of(cp).Hits(kb) || !Clip.Overlap(cp, blk, areaTol)) { round.Add(cp); continue; }
                            round.AddRange(Clip.Minus(cp, blk, b.U, areaTol));
                            changed = true;
                        }
                        parts = round;
                    }
                }
                // Joints are tested against every band with no band-box prefilter, unlike columns.
                foreach (Joint j in joints)
                {
                    List<List<P>> round = new List<List<P>>();
                    foreach (List<P> cp in parts)
                    {
                        if (!Box.Of(cp).Hits(j.Box) || !Clip.Overlap(cp, j.Pts, areaTol)) { round.Add(cp); continue; }
                        round.AddRange(Clip.Minus(cp, j.Pts, b.U, areaTol));
                        changed = true;
                    }
                    parts = round;
                }
                if (changed) cuts++;
                List<Piece> made = new List<Piece>();
                foreach (List<P> r in parts)
                {
                    List<P> rr = G.Ccw(G.CleanRing(r, 0.1 * s));
                    // Unlike Resolve, no area threshold applies here; only rings with fewer than 3
                    // vertices are dropped.
                    if (rr.Count < 3) continue;
                    Piece np = new Piece { B = b, Poly = rr, Layer = b.Layer, Width = b.Width };
                    np.Measure();
                    pieces.Add(np);
                    made.Add(np);
                }
                GiveOpenings(b.Openings, made);
            }
            return pieces;
        }

        /// \brief Cutting for a curved band: remove the angular spans covered by nearby columns.
        static List<Piece> CutCurved(Band b, List<Column> cols, double s, ref int cuts)
        {
            // Radial extent of the band from 9 samples of the outer edge's distance from C, with
            // RI included; columns are judged against r0..r1.
            double r0 = double.MaxValue, r1 = 0;
            for (int k = 0; k <= 8; k++)
            {
                double th = b.TH0 + b.SW * k / 8.0;
                double rj = b.PJ(th).Dist(b.C);
                r0 = Math.Min(r0, Math.Min(b.RI, rj));
                r1 = Math.Max(r1, Math.Max(b.RI, rj));
            }
            // Remaining spans are [start, end] angles relative to TH0, beginning as the full sweep
            // [0, SW].
            List<double[]> spans = new List<double[]> { new double[] { 0, b.SW } };
            foreach (Column k in cols)
            {
                List<P> near = k.Pts.Where(p =>
                {
                    double rp = p.Dist(b.C);
                    // Only column vertices within 5·s of the band's radial range give angles,
                    // while the half-extent test below uses all vertices.
                    return rp >= r0 - 5 * s && rp <= r1 + 5 * s;
                }).ToList();
                if (near.Count == 0) continue;
                List<double> th = near.Select(p => G.NormAng((p - b.C).Angle - b.TH0)).ToList();
                double tmin = th.Min(), tmax = th.Max();
                // Columns whose vertex angles spread over more than pi, or that lie wholly before
                // or after the sweep, are skipped.
                if (tmax - tmin > Math.PI || tmax < 0 || tmin > b.SW) continue;
                // the column must cover at least half of the band's radial extent
                double rmin = k.Pts.Min(p => p.Dist(b.C)), rmax = k.Pts.Max(p => p.Dist(b.C));
                // With r0 = 10 and r1 = 12 the radial overlap must be at least 1, so a column
                // spanning radii 11.5 to 14 (overlap 0.5) is ignored.
                if (Math.Min(rmax, r1) - Math.Max(rmin, r0) < 0.5 * (r1 - r0)) continue;
                List<double[]> done = new List<double[]>();
                foreach (double[] sp in spans)
                {
                    // Each span survives whole, is cut into the parts left of tmin and right of
                    // tmax, or vanishes when fully covered.
                    if (tmax <= sp[0] || tmin >= sp[1]) { done.Add(sp); continue; }
                    if (tmin > sp[0]) done.Add(new double[] { sp[0], tmin });
                    if (tmax < sp[1]) done.Add(new double[] { tmax, sp[1] });
                }
                // cuts grows whenever this column altered the span list, so one band can add
                // several.
                if (done.Count != spans.Count
                    || done.Any(x => !spans.Any(y => y[0] == x[0] && y[1] == x[1]))) cuts++;
                spans = done;
            }
            List<Piece> res = new List<Piece>();
            foreach (double[] sp in spans)
            {
                // Spans whose arc length at the smallest radius is under 10·s are dropped; with s
                // = 1 and r0 = 20 a span needs at least 0.5 rad.
                if ((sp[1] - sp[0]) * r0 < 10 * s) continue;
                res.Add(Piece.CurvedOf(b, b.TH0 + sp[0], sp[1] - sp[0], s));
            }
            // Each opening goes to the span holding its midpoint angle, or else to the span with
            // the nearest end; when no span survives, the opening is not placed.
            foreach (OpeningRec o in b.Openings)
            {
                P c = (o.P0 + o.P1) * 0.5 - b.C;
                double a = G.NormAng(c.Angle - b.TH0);
                Piece best = null; double bd = double.MaxValue;
                foreach (Piece r in res)
                {
                    double s0 = G.NormAng(r.TH0 - b.TH0), s1 = s0 + r.SW;
                    double d = (a >= s0 && a <= s1) ? 0 : Math.Min(Math.Abs(a - s0), Math.Abs(a - s1));
                    if (d < bd) { bd = d; best = r; }
                }
                if (best != null) best.Open.Add(o);
            }
            return res;
        }
    }
}
