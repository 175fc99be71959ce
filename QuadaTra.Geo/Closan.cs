using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuadaTra.Geo
{
    /// <summary>
    /// Makes each of a set of outlines closed.
    ///
    /// A drawing's lines are drawn one at a time, so the ends of the lines on
    /// one island will not quite meet. What we want is one closed line around
    /// every island: read the lines, close the small gaps, find where they cross,
    /// join the open ends to what they face, and give back the closed outlines
    /// and the runs that stay open.
    ///
    /// Ends are asked nearest gap first, and a join is let go when it would
    /// cross work already done.
    /// </summary>
    public static class Closan
    {
        public static ClosanResult Run(List<Seg> input, Box win, double s)
        {
            var res = new ClosanResult();
            var sw = Stopwatch.StartNew();
            double last = 0;
            // Each stage records the time since the stage before it, not since the start.
            Action<string> stage = n =>
            {
                double t = sw.Elapsed.TotalMilliseconds;
                res.Timings.Add(new KeyValuePair<string, double>(n, t - last));
                last = t;
            };

            // The test also rejects NaN. s is taken as drawing units per millimetre, as the stat
            // labels read: tol is 1 mm, gap is 50 mm, and joins reach 1 m.
            if (!(s > 0)) { res.Log.Add("bad units"); return res; }
            double tol = 1 * s;
            double gap = 50 * s;

            // ---- 1. clean the source ------------------------------------
            int dup;
            var segs = Clean.Run(input, win, s, out dup);
            res.Stats["source pieces"] = input.Count;
            res.Stats["clean pieces"] = segs.Count;
            res.Stats["repeats merged"] = dup;
            stage("cleaning the source");

            // ---- 2. close the small gaps in the original lines -----------
            //   Two ends facing each other across a small gap, or an end that
            //   stops short of another line, are mended in the lines we were
            //   given, so every join after this is joining lines.
            int cC, cJ, cR;
            CloseGaps(segs, s, tol, gap, out cC, out cJ, out cR);
            res.Stats["small gaps closed (50 mm or less)"] = cC + cJ + cR;
            stage("small gaps");

            // ---- 3. join the open pieces --------------------------------
            //   Build the graph, taking every point where two lines cross or where
            //   an end lands in the middle of another.
            List<P> nodes;
            List<Edge> edges;
            int spurs, bridges, slivers;
            Build(segs, s, tol, res, out nodes, out edges, out spurs, out bridges, out slivers);
            stage("outlines as drawn");

            //   Now ask, for every open end, what a line pointed the way it points
            //   would meet first, and draw the line to it.
            int cIn = 0, cCorner = 0, cRay = 0, cSide = 0;
            var joins = new List<Seg>(segs);
            // There are at most three rounds. The joins found are added to the lines and the whole
            // graph is rebuilt, because a join can close an outline and leave other ends to try
            // again.
            for (int round = 0; round < 3; round++)
            {
                int nIn, nCorner, nRay, nSide;
                var extra = Connect(nodes, edges, s, tol, 1000 * s, out nIn, out nCorner, out nRay, out nSide);
                cIn += nIn; cCorner += nCorner; cRay += nRay; cSide += nSide;
                if (extra.Count == 0) break;
                joins.AddRange(extra);
                // Build appends to Outlines, so the list from the previous build is cleared first.
                res.Outlines.Clear();
                Build(joins, s, tol, res, out nodes, out edges, out spurs, out bridges, out slivers);
            }
            res.Stats["open sides joined in line (1 m or less)"] = cIn;
            res.Stats["open corners met (1 m or less)"] = cCorner;
            res.Stats["open ends taken to an open piece (1 m or less)"] = cRay;
            res.Stats["sides not drawn closed (the two ends of one open outline, level)"] = cSide;
            // These figures come from the last build only, while the join counts add up over all
            // rounds.
            res.Stats["nodes"] = nodes.Count;
            res.Stats["pieces"] = edges.Count;
            res.Stats["pieces sticking out"] = spurs;
            res.Stats["pieces joining two outlines"] = bridges;
            res.Stats["outlines"] = res.Outlines.Count;
            res.Stats["slivers left out"] = slivers;
            stage("open pieces joined");

            OpenRuns(nodes, edges, s, res.Open);
            res.Stats["open runs"] = res.Open.Count;
            stage("open runs");

            return res;
        }

        // ------------------------------------------------------------- build

        /// Break the lines at their crossings, drop the pieces that belong to
        /// no circuit and read the closed outlines off what is left.
        static void Build(List<Seg> segs, double s, double tolN,
                          ClosanResult res,
                          out List<P> nodes, out List<Edge> edges,
                          out int spurs, out int bridges, out int slivers)
        {
            Split(segs, s, tolN, out nodes, out edges);
            Prune(nodes.Count, edges, out spurs, out bridges);
            Faces(nodes, edges, s, res.Outlines, out slivers);
        }

        // ------------------------------------------------------------ connect

        /// For each open end of a piece no outline took, ask what a line
        /// pointed the way it points would meet first, and draw the line to it.
        static List<Seg> Connect(List<P> nodes, List<Edge> edges, double s, double tolN, double max,
                                 out int cIn, out int cCorner, out int cRay, out int cSide)
        {
            cIn = cCorner = cRay = cSide = 0;
            var byEnd = new List<Seg>();
            int nn = nodes.Count;
            var deg = new int[nn];
            var first = new int[nn];
            // first[n] ends as the last edge touching n, which for a node of degree one is its
            // only edge. Dead pieces are counted too.
            for (int i = 0; i < edges.Count; i++)
            {
                deg[edges[i].N0]++;
                deg[edges[i].N1]++;
                first[edges[i].N0] = i;
                first[edges[i].N1] = i;
            }

            // Every end of a straight piece that nothing else joins.
            var ends = new List<End>();
            for (int n = 0; n < nn; n++)
            {
                if (deg[n] != 1) continue;
                var e = edges[first[n]];
                if (e.Arc) continue;
                if (e.Used) continue;          // an outline already settled; only an edge its own outline did not close is open
                var far = nodes[e.N0 == n ? e.N1 : e.N0];
                var u = (nodes[n] - far).Unit;
                if (u.Len < 0.5) continue;     // a piece with no length has no direction
                // U points out of the piece, away from its far node.
                ends.Add(new End { Seg = first[n], E = nodes[n], U = u, AtB = false });
            }
            if (ends.Count == 0) return byEnd;

            // The pieces again, those an outline took and those it did not, in
            // grids, so a join can be asked whether it would cross them.
            double cellJ = Math.Max(Math.Max(500 * s, max), CellOf(nodes));
            var open = new Grid(cellJ, 0, 0); var openIds = new List<int>();
            var used = new Grid(cellJ, 0, 0); var usedIds = new List<int>();
            for (int k = 0; k < edges.Count; k++)
            {
                var e = edges[k];
                var bx = EdgeBox(e, nodes).Grow(tolN);
                if (e.Used) { used.Add(bx); usedIds.Add(k); }
                else { open.Add(bx); openIds.Add(k); }
            }
            var own = new Grid(cellJ, 0, 0);
            foreach (var h in ends)
                own.Add(new Box(h.E.X, h.E.Y, h.E.X, h.E.Y));

            // Which run of open pieces each end belongs to: the open pieces
            // are merged into groups, and each end is given the node of its
            // piece nearest to it.
            var part = new int[nn];
            for (int i = 0; i < nn; i++) part[i] = i;
            Func<int, int> find = null;
            find = x => { while (part[x] != x) { part[x] = part[part[x]]; x = part[x]; } return x; };
            foreach (var e in edges)
                if (!e.Used)
                {
                    var ra = find(e.N0); var rb = find(e.N1);
                    // Only the open pieces are merged, and the lower node number is kept as the
                    // root.
                    if (ra != rb) part[Math.Max(ra, rb)] = Math.Min(ra, rb);
                }
            var owner = new List<int>();
            foreach (var h in ends)
            {
                var e = edges[h.Seg];
                // owner is the end's own node on its piece, used as the key into the runs.
                owner.Add(nodes[e.N0].Dist(h.E) < nodes[e.N1].Dist(h.E) ? e.N0 : e.N1);
            }

            // The candidate joins: two ends of one run pointing the same way,
            // two ends facing each other, two ends whose paths meet at a
            // corner, and an end running into an open piece.  All by how far
            // along, shortest first.
            double corner = 6000 * s;
            var cands = new List<Tuple<double, int, int, int, P>>();   // len, kind, end, end, point
            double cs = Math.Sin(10 * 0.017453292519943295);   // sine of the angle that still counts as parallel
            for (int i = 0; i < ends.Count; i++)
            {
                var h = ends[i];
                foreach (int j in own.Query(new Box(h.E.X - corner, h.E.Y - corner, h.E.X + corner, h.E.Y + corner)))
                {
                    if (j <= i) continue;
                    var b = ends[j];
                    if (b.Seg == h.Seg) continue;
                    // Ends of one open run pointing the same way are only ever tried as a side,
                    // never as a corner or a facing pair.
                    if (h.U.Dot(b.U) > 0.995 && find(owner[i]) == find(owner[j]))
                    {
                        // Two ends of one open run pointing the same way: the
                        // side between them, if it lies square across them.
                        var v = b.E - h.E; double w = v.Len;
                        double fr = Math.Abs(v.Dot(h.U));
                        // The side must lie square across the ends. For ends 3000 apart, up to 30
                        // of lean along their direction is allowed, and never less than 20 s.
                        if (w > 100 * s && w <= corner && fr <= Math.Max(20 * s, 0.01 * w))
                            cands.Add(Tuple.Create(2 * max + w, 3, i, j, b.E));
                        continue;
                    }

                    if (h.E.Dist(b.E) > 2 * max) continue;

                    // Two ends whose paths cross: both are taken to the corner.
                    if (Math.Abs(h.U.Cross(b.U)) >= cs)
                    {
                        double xs, ys;
                        if (G.LineLine(h.E, h.U, b.E, b.U, out xs, out ys)
                            && xs >= -tolN && ys >= -tolN && xs <= max && ys <= max)
                            cands.Add(Tuple.Create(Math.Max(xs, 0) + Math.Max(ys, 0), 1, i, j, h.E + h.U * xs));
                        continue;
                    }

                    // Two ends facing each other along nearly one line.
                    var n = b.E - h.E;
                    double along = n.Dot(h.U);
                    double offs = Math.Abs(n.Cross(h.U));
                    // Facing ends may be offset sideways by up to 5 s, or by 1% of the distance
                    // when that is larger.
                    if (h.U.Dot(b.U) < -0.98 && along > tolN && along <= max && offs <= Math.Max(5 * s, 0.01 * along))
                        cands.Add(Tuple.Create(along, 0, i, j, b.E));
                }

                // How far it can look at all, and the first open piece it comes to.
                double pRay = max + tolN;
                var pBest = h.E;
                var pBox = Box.Of(h.E, h.E + h.U * max).Grow(tolN);
                foreach (int jo in open.Query(pBox))
                {
                    // Grid queries give the order of insertion, and openIds turns that back into
                    // edge numbers.
                    int j = openIds[jo];
                    if (j == h.Seg) continue;
                    double t;
                    if (!EdgeRay(edges[j], nodes, h.E, h.U, max, tolN, out t)) continue;
                    if (t < pRay) { pRay = t; pBest = h.E + h.U * t; }
                }

                if (pRay <= max)
                    cands.Add(Tuple.Create(pRay, 2, i, -1, pBest));
            }
            // Candidates run shortest first. At equal length the lower kind goes first, then the
            // lower end numbers, so the same input always gives the same order.
            cands.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1)
                                : x.Item2 != y.Item2 ? x.Item2.CompareTo(y.Item2)
                                : x.Item3 != y.Item3 ? x.Item3.CompareTo(y.Item3) : x.Item4.CompareTo(y.Item4));

            // would a line from here to there cross a line already drawn, or a join already taken
            var taken = new Grid(cellJ, 0, 0); int nTaken = 0;
            Func<P, P, bool> cross = (p, r) =>
            {
                foreach (int ci in used.Query(Box.Of(p, r).Grow(tolN)))
                    if (SegCrossesEdge(p, r, edges[usedIds[ci]], nodes, tolN)) return true;
                var ls = Seg.Line(p, r, 0, null);
                foreach (int ci in taken.Query(Box.Of(p, r).Grow(tolN)))
                    if (Meet(ls, byEnd[ci], tolN).Any(h => h[0] > tolN && h[0] < ls.L - tolN)) return true;
                return false;
            };
            // would a line from here to there cross a piece no outline took
            Func<P, P, bool> others = (p, r) =>
            {
                foreach (int ci in open.Query(Box.Of(p, r).Grow(tolN)))
                    if (SegCrossesEdge(p, r, edges[openIds[ci]], nodes, tolN)) return true;
                return false;
            };

            foreach (var cd in cands)
            {
                var x = ends[cd.Item3];
                var y = cd.Item4 >= 0 ? ends[cd.Item4] : null;
                // Each end takes at most one join: the first one accepted.
                if (x.Done || (y != null && y.Done)) continue;
                var p1 = cd.Item5;
                if (cd.Item2 == 0)
                {
                    if (cross(x.E, y.E)) continue;
                    byEnd.Add(Seg.Line(x.E, y.E, edges[x.Seg].Layer, null));
                    cIn++;
                }
                else if (cd.Item2 == 1)
                {
                    // A leg shorter than tolN is neither tested nor drawn.
                    if ((x.E.Dist(p1) > tolN && cross(x.E, p1)) ||
                        (y.E.Dist(p1) > tolN && cross(y.E, p1))) continue;
                    if (x.E.Dist(p1) > tolN) byEnd.Add(Seg.Line(x.E, p1, edges[x.Seg].Layer, null));
                    if (y.E.Dist(p1) > tolN) byEnd.Add(Seg.Line(y.E, p1, edges[y.Seg].Layer, null));
                    cCorner++;
                }
                else if (cd.Item2 == 3)
                {
                    if (cross(x.E, y.E) || others(x.E, y.E)) continue;
                    byEnd.Add(Seg.Line(x.E, y.E, edges[x.Seg].Layer, null));
                    cSide++;
                }
                else
                {
                    if (cross(x.E, p1)) continue;
                    byEnd.Add(Seg.Line(x.E, p1, edges[x.Seg].Layer, null));
                    cRay++;
                }
                x.Done = true;
                if (y != null) y.Done = true;
                // Joins drawn in this round go into the taken grid at once, so later candidates
                // are tested against them. nTaken counts how many are already in.
                for (; nTaken < byEnd.Count; nTaken++) taken.Add(byEnd[nTaken].Box.Grow(tolN));
            }
            return byEnd;
        }

        /// A grid cell size from the extent of the points.
        internal static double CellOf(List<P> pts)
        {
            // An empty list gives a tiny cell, and every caller takes the larger of this and 500
            // s.
            if (pts.Count == 0) return 1e-9;
            var bx = Box.Of(pts);
            return Math.Max(bx.W, bx.H) / 2000;
        }

        static Box EdgeBox(Edge e, List<P> nodes)
        {
            var bx = Box.Of(nodes[e.N0], nodes[e.N1]);
            if (e.Arc)
            {
                bx = bx.Add(e.C + P.Polar(e.A0 + .5 * e.Sw, e.R));
                bx = bx.Union(new Box(e.C.X - e.R, e.C.Y - e.R, e.C.X + e.R, e.C.Y + e.R));
            }
            return bx;
        }

        /// A piece of the graph as a segment.
        internal static Seg EdgeSeg(Edge e, List<P> nodes)
        {
            return e.Arc
                ? Seg.Arc(e.C, e.R, e.A0, e.Sw, e.Layer, null)
                : Seg.Line(nodes[e.N0], nodes[e.N1], e.Layer, null);
        }

        static bool EdgeRay(Edge e, List<P> nodes, P o, P u, double max, double tolN, out double t)
        {
            return RayHit(EdgeSeg(e, nodes), o, u, max, tolN, out t);
        }

        /// Would a line joining the two points cross the piece ? Only a
        /// meeting strictly inside the new line counts, so an end of the new
        /// line lying on the piece is no matter.
        static bool SegCrossesEdge(P p, P r, Edge e, List<P> nodes, double tolN)
        {
            var ls = Seg.Line(p, r, 0, null);
            var lo = EdgeSeg(e, nodes);
            // A join shorter than tolN crosses nothing.
            if (ls.L <= tolN)
                return false;
            foreach (var h in Meet(ls, lo, tolN))
                if (h[0] > tolN && h[0] < ls.L - tolN)
                    return true;
            return false;
        }

        /// How far the segment is from the point.  For an arc: the distance to
        /// the ring when the point lies within the arc's sweep, and to its
        /// nearer end otherwise.
        internal static double DistTo(Seg g, P p)
        {
            if (!g.IsArc) return G.SegDist(p, g.A, g.B);
            double a = (p - g.C).Angle;
            return g.OnArc(a, 1e-9) ? Math.Abs(p.Dist(g.C) - g.R) : Math.Min(p.Dist(g.A), p.Dist(g.B));
        }

        // ----- closing the small gaps ------------------------------------

        /// Close, in the lines we were given, the gaps between two ends facing
        /// each other, two ends whose paths meet at a corner, and an end and
        /// the line it runs into.  The ends are moved; nothing is added.  The
        /// limit is how far along the end's path it looks.
        internal static void CloseGaps(List<Seg> segs, double s, double tolN, double gap, out int corners, out int joins, out int rays)
        {
            corners = joins = rays = 0;
            // The cell is at least 4 gap, so the 2 gap search box spans few cells.
            double cell = Math.Max(Math.Max(500 * s, 4 * gap), CellOf(segs.Select(g => g.A).Concat(segs.Select(g => g.B)).ToList()));
            var grid = new Grid(cell, 0, 0);
            foreach (var g in segs) grid.Add(g.Box.Grow(tolN));

            // the ends nothing else is near
            var ends = new List<End>();
            for (int i = 0; i < segs.Count; i++)
            {
                var g = segs[i];
                if (g.IsArc) continue;
                for (int side = 0; side < 2; side++)
                {
                    var e = side == 0 ? g.A : g.B;
                    bool held = false;
                    foreach (int j in grid.Query(new Box(e.X - tolN, e.Y - tolN, e.X + tolN, e.Y + tolN)))
                    {
                        if (j == i) continue;
                        // An end within tolN of another segment is already joined and is not open.
                        if (DistTo(segs[j], e) <= tolN) { held = true; break; }
                    }
                    if (held) continue;
                    // U points out of the line at that end: along the line at B, back along it at
                    // A.
                    ends.Add(new End { Seg = i, AtB = side == 1, E = e, U = side == 1 ? g.U : g.U * -1 });
                }
            }
            if (ends.Count == 0) return;

            var own = new Grid(cell, 0, 0);
            foreach (var h in ends)
                own.Add(new Box(h.E.X, h.E.Y, h.E.X, h.E.Y));

            // the pairs close enough to be joined, nearest first
            var cands = new List<Tuple<double, int, int, P>>();   // len, end, end, point
            for (int i = 0; i < ends.Count; i++)
            {
                var a = ends[i];
                foreach (int j in own.Query(new Box(a.E.X - 2 * gap, a.E.Y - 2 * gap, a.E.X + 2 * gap, a.E.Y + 2 * gap)))
                {
                    if (j <= i) continue;
                    var b = ends[j];
                    if (b.Seg == a.Seg) continue;

                    // Two ends facing each other: both meet halfway.
                    if (Math.Abs(a.U.Cross(b.U)) < Math.Sin(10 * 0.017453292519943295))
                    {
                        // Nearly parallel pairs are only tried as facing ends, which meet at the
                        // midpoint. A nearly parallel pair that does not face is dropped and never
                        // made a corner.
                        var d = b.E - a.E;
                        double along = d.Dot(a.U);
                        double offs = Math.Abs(d.Cross(a.U));
                        if (a.U.Dot(b.U) < -0.98 && along > 0 && along <= gap && offs <= 2 * tolN)
                            cands.Add(Tuple.Create(along, i, j, (a.E + b.E) * 0.5));
                        continue;
                    }
                    double xs, ys;
                    if (!G.LineLine(a.E, a.U, b.E, b.U, out xs, out ys) || xs < -tolN || ys < -tolN || xs > gap || ys > gap) continue;
                    // Both ends go to where their paths cross.
                    cands.Add(Tuple.Create(Math.Max(xs, 0) + Math.Max(ys, 0), i, j, a.E + a.U * xs));
                }
            }
            cands.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : (x.Item2 != y.Item2 ? x.Item2.CompareTo(y.Item2) : x.Item3.CompareTo(y.Item3)));

            // Nearest first, and each end only once.
            foreach (var cd in cands)
            {
                var a = ends[cd.Item2];
                var b = ends[cd.Item3];
                if (a.Done || b.Done) continue;
                // Segments are changed in place, and Init is run again after each move.
                MoveEnd(segs[a.Seg], a.AtB, cd.Item4);
                MoveEnd(segs[b.Seg], b.AtB, cd.Item4);
                a.Done = b.Done = true;
                // The pair is counted with the same parallel test that was used when it was found.
                if (Math.Abs(a.U.Cross(b.U)) < Math.Sin(10 * 0.017453292519943295)) joins++; else corners++;
            }

            // Done after the pairs, so an end taken to a corner is not taken
            // again to the line it was heading for.
            foreach (var e in ends)
            {
                if (e.Done) continue;
                // pRay starts past gap, so only a hit within gap moves the end.
                double pRay = gap + tolN;
                var pBest = e.E;
                var pBox = Box.Of(e.E, e.E + e.U * gap).Grow(tolN);
                foreach (int j in grid.Query(pBox))
                {
                    if (j == e.Seg) continue;
                    double t;
                    if (!RayHit(segs[j], e.E, e.U, gap, tolN, out t)) continue;
                    if (t < pRay) { pRay = t; pBest = e.E + e.U * t; }
                }
                if (pRay <= gap)
                {
                    MoveEnd(segs[e.Seg], e.AtB, pBest);
                    e.Done = true;
                    rays++;
                }
            }
        }

        static void MoveEnd(Seg g, bool atB, P p)
        {
            if (atB) g.B = p; else g.A = p;
            g.Init();
        }

        /// Where a ray leaving 'o' along 'u' runs into the segment, more than
        /// 'tolN' along and at most 'max' ; 't' is how far along the ray.
        internal static bool RayHit(Seg g, P o, P u, double max, double tolN, out double t)
        {
            t = double.MaxValue;
            if (!g.IsArc)
            {
                double a, b;
                if (!G.LineLine(o, u, g.A, g.U, out a, out b)) return false;
                // a is measured along the ray and b along the segment from A. b may run up to tolN
                // past either end.
                if (a <= tolN || a > max || b < -tolN || b > g.L + tolN) return false;
                t = a;
                return true;
            }
            // This solves |o + k u − C| = R for k, which needs u of unit length: k = −d ± √(d² −
            // c). The nearer root is tried first, so the first hit along the ray wins.
            var v = o - g.C;
            double d = u.Dot(v);
            double c = v.Dot(v) - g.R * g.R;
            double disc = d * d - c;
            if (disc < 0) return false;
            double root = Math.Sqrt(disc);
            foreach (double k in new[] { -d - root, -d + root })
            {
                if (k <= tolN || k > max) continue;
                var p = o + u * k;
                // tolN over R turns the length tolerance into an angle. Max keeps a tiny radius
                // from widening it without bound.
                if (g.OnArc((p - g.C).Angle, tolN / Math.Max(g.R, tolN))) { t = k; return true; }
            }
            return false;
        }

        // ----- splitting at crossings ------------------------------------

        internal static void Split(List<Seg> segs, double s, double tolN,
                                   out List<P> nodes, out List<Edge> edges,
                                   bool keepMinLayer = false)
        {
            double cell = Math.Max(500 * s,
                                   CellOf(segs.Select(g => g.A).Concat(segs.Select(g => g.B)).ToList()));
            var grid = new Grid(cell, 0, 0);
            foreach (var g in segs) grid.Add(g.Box.Grow(tolN));

            var cuts = new List<List<double>>();   // along each segment, where it crosses something
            // Every segment starts with cuts at both its ends. Lines are measured in length, arcs
            // in angle from A0.
            foreach (var g in segs) cuts.Add(new List<double> { 0, g.IsArc ? g.Sweep : g.L });
            for (int i = 0; i < segs.Count; i++)
            {
                var a = segs[i];
                foreach (int j in grid.Query(a.Box.Grow(tolN)))
                {
                    if (j <= i) continue;
                    var b = segs[j];
                    foreach (var pr in Meet(a, b, tolN))
                    {
                        cuts[i].Add(pr[0]);
                        cuts[j].Add(pr[1]);
                    }
                }
            }

            // no cut closer than 'tolN'
            var edges0 = new List<Edge>();
            var pts0 = new List<P>();
            for (int i = 0; i < segs.Count; i++)
            {
                var g = segs[i];
                var v = cuts[i];
                double full = g.IsArc ? g.Sweep : g.L;
                double w = g.IsArc ? g.R : 1;   // a line is measured along, an arc by its angle
                // Cuts are clamped to the segment and sorted. w turns an angle into length, so on
                // an arc the tolN spacing is measured along the ring.
                var vs = v.Select(x => Math.Max(0, Math.Min(full, x))).OrderBy(x => x).ToList();
                var vv = new List<double>();
                foreach (var x in vs)
                    if (vv.Count == 0 || (x - vv[vv.Count - 1]) * w > tolN) vv.Add(x);
                // The last cut kept is moved onto the far end if it lies within tolN of it, and
                // the end is added otherwise. Either way the pieces always cover the whole
                // segment.
                if (vv[vv.Count - 1] < full)
                {
                    if ((full - vv[vv.Count - 1]) * w <= tolN) vv[vv.Count - 1] = full;
                    else vv.Add(full);
                }
                // A segment of no length leaves a single cut and gives no piece.
                if (vv.Count < 2) continue;

                // an arc is cut into pieces of less than half a turn each
                if (g.IsArc)
                {
                    var bounds = new List<double>();
                    for (int k = 0; k + 1 < vv.Count; k++)
                    {
                        bounds.Add(vv[k]);
                        double span = vv[k + 1] - vv[k];
                        // A full turn of 6.283 is cut into ceil(6.283 / 3.138) = 3 pieces of 2.094
                        // each.
                        int n = (int)Math.Ceiling(span / 3.1384510609362035);
                        for (int j = 1; j < n; j++) bounds.Add(vv[k] + span * j / n);
                    }
                    bounds.Add(vv[vv.Count - 1]);
                    vv = bounds;
                }

                for (int k = 0; k + 1 < vv.Count; k++)
                {
                    var e = new Edge { Layer = g.Layer };
                    if (g.IsArc)
                    {
                        e.Arc = true; e.C = g.C; e.R = g.R;
                        e.A0 = g.A0 + vv[k]; e.Sw = vv[k + 1] - vv[k];
                        e.Len = g.R * e.Sw;
                        pts0.Add(g.At(e.A0));
                        pts0.Add(g.At(e.A0 + e.Sw));
                    }
                    else
                    {
                        var p = g.A + g.U * vv[k];
                        var q = g.A + g.U * vv[k + 1];
                        e.Len = p.Dist(q);
                        pts0.Add(p); pts0.Add(q);
                    }
                    edges0.Add(e);
                }
            }

            // the ends, welded together
            int m = pts0.Count;
            var parent = new int[m];
            for (int i = 0; i < m; i++) parent[i] = i;
            Func<int, int> find = null;
            find = x => { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; };

            var hash = new Dictionary<long, List<int>>();
            // Cells are tolN wide, so two points within tolN always fall in the same or
            // neighbouring cells and the 3 by 3 search finds them. The floor of 1e-12 keeps a zero
            // tolN from dividing by zero.
            double h = Math.Max(tolN, 1e-12);
            for (int i = 0; i < m; i++)
            {
                long gx = (long)Math.Floor(pts0[i].X / h), gy = (long)Math.Floor(pts0[i].Y / h);
                for (long a = -1; a <= 1; a++)
                    for (long b = -1; b <= 1; b++)
                    {
                        List<int> bucket;
                        // The key mixes both cell numbers and can collide. A collision only adds
                        // points to test, because every pair is checked by distance.
                        if (!hash.TryGetValue(((gx + a) << 32) ^ (gy + b), out bucket)) continue;
                        foreach (int j in bucket)
                            if (pts0[i].Dist(pts0[j]) <= tolN)
                            {
                                int ra = find(i), rb = find(j);
                                // A root always points to the lower index. Welding follows chains,
                                // so points further apart than tolN can join through points lying
                                // between them.
                                if (ra != rb) parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
                            }
                    }
                long key = (gx << 32) ^ gy;
                List<int> lst;
                if (!hash.TryGetValue(key, out lst)) { lst = new List<int>(); hash[key] = lst; }
                lst.Add(i);
            }

            var remap = new Dictionary<int, int>();
            nodes = new List<P>();
            var sums = new List<P>();
            var cnt = new List<int>();
            var nodeOf = new int[m];
            for (int i = 0; i < m; i++)
            {
                int r = find(i);
                int nn;
                if (!remap.TryGetValue(r, out nn))
                {
                    nn = nodes.Count;
                    remap[r] = nn;
                    nodes.Add(pts0[r]);
                    sums.Add(new P(0, 0));
                    cnt.Add(0);
                }
                nodeOf[i] = nn;
                sums[nn] = sums[nn] + pts0[i];
                cnt[nn]++;
            }
            // Each node is placed at the mean of the ends welded into it.
            for (int i = 0; i < nodes.Count; i++) nodes[i] = sums[i] * (1.0 / cnt[i]);

            edges = new List<Edge>();
            var seen = new HashSet<string>();
            var pick = new Dictionary<string, int>();   // which of each run survived
            for (int i = 0; i < edges0.Count; i++)
            {
                var e = edges0[i];
                e.N0 = nodeOf[2 * i]; e.N1 = nodeOf[2 * i + 1];
                if (e.N0 == e.N1) continue;   // wrinkles too small to see
                // Pieces with the same two nodes and nearly the same midpoint
                // lie on top of each other; only one of them is kept.
                string key = string.Concat(Math.Min(e.N0, e.N1), "/", Math.Max(e.N0, e.N1), "/",
                    Math.Round(Mid(e, nodes).X / (4 * tolN)), "/",
                    Math.Round(Mid(e, nodes).Y / (4 * tolN)));
                // The key rounds the midpoint in steps of 4 tolN. An arc and a line over the same
                // two nodes, or two arcs bulging opposite ways, therefore stay apart.
                int k;
                // With keepMinLayer the first copy is kept and takes the lowest layer of all its
                // copies. Otherwise the later copies are simply dropped.
                if (keepMinLayer && pick.TryGetValue(key, out k))
                {
                    if (e.Layer < edges[k].Layer) edges[k].Layer = e.Layer;
                    continue;
                }
                if (!seen.Add(key)) continue;
                if (keepMinLayer) pick[key] = edges.Count;
                edges.Add(e);
            }
        }

        internal static P Mid(Edge e, List<P> nodes)
        {
            if (e.Arc)
            {
                return e.C + P.Polar(e.A0 + .5 * e.Sw, e.R);
            }
            return (nodes[e.N0] + nodes[e.N1]) * .5;
        }

        // where two segments meet, as (place in first, place in second)
        internal static List<double[]> Meet(Seg a, Seg b, double tolN)
        {
            var o = new List<double[]>();
            if (!a.IsArc && !b.IsArc)
            {
                double p, q;
                // A crossing counts only for lines that are not parallel, and may lie up to tolN
                // past either end.
                if (G.LineLine(a.A, a.U, b.A, b.U, out p, out q) &&
                    Math.Abs(a.U.Cross(b.U)) > 1e-9 &&
                    p >= -tolN && p <= a.L + tolN && q >= -tolN && q <= b.L + tolN)
                    o.Add(new[] { p, q });
                // Ends lying on the other segment are added as meetings too, so touching ends and
                // lines lying on top of each other still get cut. Repeats are merged later by the
                // tolN spacing in Split.
                EndsOn(a, b, tolN, o, false);
                EndsOn(b, a, tolN, o, true);
                return o;
            }
            if (a.IsArc && b.IsArc)
            {
                foreach (var pt in CircleCircle(a.C, a.R, b.C, b.R, tolN))
                {
                    double x = G.NormAng((pt - a.C).Angle - a.A0), y = G.NormAng((pt - b.C).Angle - b.A0);
                    if (OnAng(x, a.Sweep, tolN / a.R, out x) && OnAng(y, b.Sweep, tolN / b.R, out y))
                        o.Add(new[] { x, y });
                }
                EndsOn(a, b, tolN, o, false);
                EndsOn(b, a, tolN, o, true);
                return o;
            }
            // one of each
            var ll = a.IsArc ? b : a;
            var rr = a.IsArc ? a : b;
            bool arcIsFirst = a.IsArc;
            var w = ll.A - rr.C;
            double A = ll.U.Dot(w), Cc = w.Dot(w) - rr.R * rr.R;
            double disc = A * A - Cc;
            // disc is R² minus the square of the line's distance from the centre. A line passing
            // at R + δ gives disc ≈ −2 R δ, so a near miss of up to tolN counts as touching at one
            // point.
            if (disc >= -2 * tolN * rr.R)
            {
                double root = Math.Sqrt(Math.Max(0, disc));
                foreach (double @as in disc > 0 ? new[] { -A - root, -A + root } : new[] { -A })
                {
                    if (@as < -tolN || @as > ll.L + tolN) continue;
                    var pt = ll.A + ll.U * @as;
                    double t = G.NormAng((pt - rr.C).Angle - rr.A0);
                    if (!OnAng(t, rr.Sweep, tolN / rr.R, out t)) continue;
                    o.Add(arcIsFirst ? new[] { t, @as } : new[] { @as, t });
                }
            }
            EndsOn(a, b, tolN, o, false);
            EndsOn(b, a, tolN, o, true);
            return o;
        }

        static bool OnAng(double d, double sweep, double eps, out double v)
        {
            v = d;
            // An angle up to eps past the sweep is clamped to its end. One within eps of a full
            // turn lies just before the start and is taken as 0.
            if (d <= sweep + eps) { v = Math.Min(d, sweep); return true; }
            if (d >= 2 * Math.PI - eps) { v = 0; return true; }
            return false;
        }

        /// One segment's ends landing on the other.
        static void EndsOn(Seg a, Seg b, double tolN, List<double[]> o, bool swap)
        {
            for (int k = 0; k < 2; k++)
            {
                var pt = k == 0 ? a.A : a.B;
                double ao = k == 0 ? 0 : (a.IsArc ? a.Sweep : a.L);
                if (DistTo(b, pt) > tolN) continue;
                double bo;
                // The foot of the end is clamped onto the line.
                if (!b.IsArc) bo = Math.Max(0, Math.Min(b.L, (pt - b.A).Dot(b.U)));
                else if (!OnAng(G.NormAng((pt - b.C).Angle - b.A0), b.Sweep, tolN / b.R, out bo))
                    bo = pt.Dist(b.A) < pt.Dist(b.B) ? 0 : b.Sweep;
                o.Add(swap ? new[] { bo, ao } : new[] { ao, bo });
            }
        }

        static List<P> CircleCircle(P c0, double r0, P c1, double r1, double tol)
        {
            var out_ = new List<P>();
            double d = c0.Dist(c1);
            // Concentric circles give no points, even when they are the same circle.
            if (d < 1e-12) return out_;
            if (d > r0 + r1 + tol || d < Math.Abs(r0 - r1) - tol) return out_;
            // a is how far from c0, along the line of centres, the common chord lies, and h is
            // half its length. Circles that come within tol of touching give one point, at the
            // chord's foot.
            double a = (r0 * r0 - r1 * r1 + d * d) / (2 * d);
            double h2 = r0 * r0 - a * a;
            double h = h2 > 0 ? Math.Sqrt(h2) : 0;
            var u = (c1 - c0) * (1.0 / d);
            var m = c0 + u * a;
            if (h < 1e-12) { out_.Add(m); return out_; }
            out_.Add(m + u.Left * h);
            out_.Add(m - u.Left * h);
            return out_;
        }

        // ----- the graph --------------------------------------------------

        internal class Edge
        {
            public int N0, N1;
            public int Layer;
            public bool Arc;
            public P C; public double R, A0, Sw;
            public double Len;
            public bool Dead, Used;   // dead : a spur or a bridge ; Used : an outline took it
        }

        /// <summary>
        /// An open end: the segment or edge number, which end it is, the point, and the unit
        /// direction out of the piece.
        /// </summary>
        class End
        {
            public int Seg;
            public bool AtB;
            public P E;
            public P U;
            public bool Done;
        }

        /// <summary>Mark dead the pieces that are not part of any circuit:
        /// spurs, and the bridges between circuits.</summary>
        internal static void Prune(int nn, List<Edge> edges, out int spurs, out int bridges)
        {
            spurs = bridges = 0;

            // Rounds repeat while a bridge was found. Degrees are counted afresh from the live
            // pieces at the start of each round.
            bool again = true;
            while (again)
            {
                again = false;

                var deg = new int[nn];
                var inc = new List<int>[nn];
                for (int i = 0; i < nn; i++) inc[i] = new List<int>();
                for (int i = 0; i < edges.Count; i++)
                {
                    if (edges[i].Dead) continue;
                    deg[edges[i].N0]++; deg[edges[i].N1]++;
                    inc[edges[i].N0].Add(i); inc[edges[i].N1].Add(i);
                }

                // spurs
                var q = new Queue<int>();
                for (int i = 0; i < nn; i++) if (deg[i] == 1) q.Enqueue(i);
                while (q.Count > 0)
                {
                    int n = q.Dequeue();
                    // A node can be queued twice, or lose its last piece before its turn comes.
                    // Only a node still at degree one is trimmed.
                    if (deg[n] != 1) continue;
                    foreach (int e in inc[n])
                    {
                        var ed = edges[e];
                        if (ed.Dead) continue;
                        ed.Dead = true; spurs++;
                        deg[ed.N0]--; deg[ed.N1]--;
                        int other = ed.N0 == n ? ed.N1 : ed.N0;
                        if (deg[other] == 1) q.Enqueue(other);
                    }
                }

                // bridges
                var disc = new int[nn]; var low = new int[nn];
                for (int i = 0; i < nn; i++) disc[i] = -1;
                int timer = 0;
                for (int root = 0; root < nn; root++)
                {
                    if (disc[root] >= 0 || deg[root] == 0) continue;
                    // This depth-first search runs without recursion, so a long chain cannot
                    // overflow the call stack.
                    var stack = new Stack<int[]>();    // node, edge we came on, next slot in inc[node]
                    disc[root] = low[root] = timer++;
                    stack.Push(new[] { root, -1, 0 });
                    while (stack.Count > 0)
                    {
                        var fr = stack.Peek();
                        int u = fr[0];
                        if (fr[2] < inc[u].Count)
                        {
                            int e = inc[u][fr[2]++];
                            var ed = edges[e];
                            // Only the very edge we came on is skipped, not every edge back to the
                            // parent node. Two pieces between the same two nodes thus form a
                            // circuit, and neither is a bridge.
                            if (ed.Dead || e == fr[1]) continue;
                            int v = ed.N0 == u ? ed.N1 : ed.N0;
                            if (disc[v] < 0)
                            {
                                disc[v] = low[v] = timer++;
                                stack.Push(new[] { v, e, 0 });
                            }
                            else low[u] = Math.Min(low[u], disc[v]);
                        }
                        else
                        {
                            stack.Pop();
                            if (stack.Count > 0)
                            {
                                var pa = stack.Peek()[0];
                                low[pa] = Math.Min(low[pa], low[u]);
                                // Nothing below u reaches pa or above except through the edge from
                                // pa, so that edge is a bridge.
                                if (low[u] > disc[pa] && fr[1] >= 0)
                                {
                                    edges[fr[1]].Dead = true; bridges++;
                                    again = true;   // removing a bridge can leave new spurs
                                }
                            }
                        }
                    }
                }
            }
        }

        internal static double Leave(Edge e, int n, List<P> nodes, double s)
        {
            var p = nodes[n];
            // For an arc the direction is taken to a point d along the ring, so an arc and a line
            // leaving a node toward the same far node still get different angles. With s = 1, a
            // piece 20 long is sampled 5 along, and a long one 10 along.
            double d = Math.Min(.25 * e.Len, 10 * s);   // stand a way out, not at the end
            if (!e.Arc) return (nodes[n == e.N0 ? e.N1 : e.N0] - p).Angle;
            double t = n == e.N0 ? e.A0 + Math.Sign(e.Sw) * d / e.R
                                 : e.A0 + e.Sw - Math.Sign(e.Sw) * d / e.R;
            if (n == e.N0 && n == e.N1) t = e.A0 + Math.Sign(e.Sw) * d / e.R;
            return (e.C + P.Polar(t, e.R) - p).Angle;
        }

        // ----- reading the faces off the graph ---------------------------

        static void Faces(List<P> nodes, List<Edge> edges, double s,
                          List<Outline> outs, out int slivers)
        {
            slivers = 0;
            int nn = nodes.Count;

            var inc = new List<int>[nn];
            for (int i = 0; i < nn; i++) inc[i] = new List<int>();
            var ang = new double[2 * edges.Count];   // the angle each half edge leaves its node at
            for (int i = 0; i < edges.Count; i++)
            {
                if (edges[i].Dead) continue;
                inc[edges[i].N0].Add(2 * i);
                ang[2 * i] = Leave(edges[i], edges[i].N0, nodes, s);
                inc[edges[i].N1].Add(2 * i + 1);
                ang[2 * i + 1] = Leave(edges[i], edges[i].N1, nodes, s);
            }
            var rank = new int[2 * edges.Count];
            for (int n = 0; n < nn; n++)
            {
                inc[n].Sort((x, y) => ang[x] != ang[y] ? ang[x].CompareTo(ang[y]) : x.CompareTo(y));
                for (int k = 0; k < inc[n].Count; k++) rank[inc[n][k]] = k;
            }
            var used = new bool[2 * edges.Count];

            for (int start = 0; start < 2 * edges.Count; start++)
            {
                if (used[start] || edges[start / 2].Dead) continue;
                var cyc = new List<int>();
                int cur = start;
                int guard = 0;
                while (!used[cur] && guard++ < 4 * edges.Count + 8)
                {
                    used[cur] = true;
                    cyc.Add(cur);
                    int toN = To(edges, cur);
                    int rev = cur ^ 1;
                    var lst = inc[toN];
                    // Half edge h runs from N0 to N1 when even and from N1 to N0 when odd, so cur
                    // ^ 1 is the same piece walked back. At the far node the walk takes the half
                    // edge ranked just before the way back in angle order. This is the sharpest
                    // turn one way, so the face stays on the same side of the walk all the way
                    // round.
                    cur = lst[(rank[rev] - 1 + lst.Count) % lst.Count];
                }
                // A walk that ran into a half edge taken by an earlier walk, or that hit the
                // guard, is not a closed face. Its half edges stay marked and are not walked
                // again.
                if (cur != start) continue;

                double area = CycleArea(cyc, edges, nodes);
                // Only faces with positive area are outlines. The walk round the outside of a
                // group comes out with the other sign.
                if (area <= 0) continue;
                double len = cyc.Sum(x => edges[x / 2].Len);
                // 2 * area / length is about the width of a thin strip. With s = 1, a 1000 by 1
                // strip has area 1000 and length 2002, so 2000 / 2002 ≈ 1 < 2 and it is counted as
                // a sliver.
                if (area < 100 * s * s || 2 * area / Math.Max(len, 1e-12) < 2 * s) { slivers++; continue; }

                var o = new Outline { Closed = true, Area = area };
                var byLayer = new Dictionary<int, double>();
                foreach (int x in cyc)
                {
                    var e = edges[x / 2];
                    e.Used = true;
                    double ll; byLayer.TryGetValue(e.Layer, out ll);
                    byLayer[e.Layer] = ll + e.Len;
                    o.Pts.Add(nodes[From(edges, x)]);
                    // The bulge is the tangent of a quarter of the sweep, as in polyline bulges.
                    // It changes sign when the half edge walks the arc against its sweep.
                    o.Bulges.Add(e.Arc ? (Math.Tan(e.Sw / 4) * ((x & 1) == 0 ? 1 : -1)) : 0);
                }
                // The layer holding the most length wins, and a tie goes to the lower layer
                // number.
                o.Layer = byLayer.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
                Simplify(o, s);
                if (o.Pts.Count >= 2) outs.Add(o);
            }

            // Outlines with the highest lowest Y come first, then left to right by lowest X.
            outs.Sort((a, b) =>
            {
                int c = Box.Of(a.Pts).Y0.CompareTo(Box.Of(b.Pts).Y0);
                return c != 0 ? -c : Box.Of(a.Pts).X0.CompareTo(Box.Of(b.Pts).X0);
            });
        }

        internal static int From(List<Edge> edges, int h)
        {
            var e = edges[h / 2];
            return (h & 1) == 0 ? e.N0 : e.N1;
        }
        internal static int To(List<Edge> edges, int h)
        {
            var e = edges[h / 2];
            return (h & 1) == 0 ? e.N1 : e.N0;
        }

        /// Shoelace area of a cycle through its end points, with the area under
        /// each arc added on the same sign, so a circle measures as itself.
        internal static double CycleArea(List<int> cyc, List<Edge> edges, List<P> nodes)
        {
            double a = 0;
            foreach (int x in cyc)
            {
                var p = nodes[From(edges, x)];
                var q = nodes[To(edges, x)];
                a += p.Cross(q) * .5;
                var e = edges[x / 2];
                if (!e.Arc) continue;
                double swp = Math.Abs(e.Sw);
                // This is the circular segment between chord and arc, .5 R² (θ − sin θ). For two
                // half-turn arcs of one circle the chord terms cancel and each arc adds π R² / 2,
                // giving π R².
                double seg = .5 * e.R * e.R * (swp - Math.Sin(swp));
                // The segment is added when the walk runs with the arc's sweep and taken off when
                // it runs against it.
                double sgn = (e.Sw > 0) == ((x & 1) == 0) ? 1 : -1;
                a += sgn * seg;
            }
            return a;
        }

        /// Drop a point that lies straight between its neighbours, so a wall
        /// drawn as many runs is one line.  A point kept if something bulges
        /// at it or next to it.
        internal static void Simplify(Outline ol, double s)
        {
            double tol = .25 * s;
            bool again = true;
            while (again && ol.Pts.Count > 3)
            {
                again = false;
                // Removal never leaves fewer than three points.
                for (int i = 0; i < ol.Pts.Count && ol.Pts.Count > 3; i++)
                {
                    int c = ol.Pts.Count;
                    int p0 = (i - 1 + c) % c;
                    // A point is kept when the piece into it or out of it is an arc.
                    if (Math.Abs(ol.Bulges[p0]) > 1e-12 || Math.Abs(ol.Bulges[i]) > 1e-12) continue;
                    var a = ol.Pts[p0];
                    var b = ol.Pts[i];
                    var d = ol.Pts[(i + 1) % c];
                    if (G.SegDist(b, a, d) > tol) continue;
                    if ((b - a).Dot(d - b) < 0) continue;   // it is a little cusp back on itself
                    ol.Pts.RemoveAt(i);
                    ol.Bulges.RemoveAt(i);
                    again = true;
                    // The point that moved into slot i is checked too.
                    i--;
                }
            }
        }

        /// Every edge no outline took, chained into runs through the nodes
        /// where exactly two such edges meet.
        static void OpenRuns(List<P> nodes, List<Edge> edges, double s, List<Outline> outs)
        {
            int nn = nodes.Count;
            var inc = new List<int>[nn];
            for (int n = 0; n < nn; n++) inc[n] = new List<int>();
            for (int i = 0; i < edges.Count; i++)
                if (!edges[i].Used) { inc[edges[i].N0].Add(i); inc[edges[i].N1].Add(i); }
            var done = new bool[edges.Count];

            Action<int, int> chain = (start, first) =>
            {
                var ol = new Outline { Closed = false };
                int node = start, e = first;
                double len = 0;
                var byLayer = new Dictionary<int, double>();
                while (e >= 0 && !done[e])
                {
                    done[e] = true;
                    var ed = edges[e];
                    bool fwd = ed.N0 == node;
                    ol.Pts.Add(nodes[node]);
                    // The bulge changes sign when the run walks against the arc's sweep.
                    ol.Bulges.Add(ed.Arc ? (Math.Tan(ed.Sw / 4) * (fwd ? 1 : -1)) : 0);
                    len += ed.Len;
                    double ll; byLayer.TryGetValue(ed.Layer, out ll);
                    byLayer[ed.Layer] = ll + ed.Len;
                    node = fwd ? ed.N1 : ed.N0;
                    // continue along the same line through a node with exactly two
                    e = -1;
                    if (inc[node].Count == 2)
                        foreach (int x in inc[node])
                            if (!done[x]) { e = x; break; }
                }
                ol.Pts.Add(nodes[node]);
                // The last point starts no piece, so its bulge is 0.
                ol.Bulges.Add(0);
                // Runs of length 2 s or less are dropped.
                if (len > 2 * s)
                {
                    ol.Layer = byLayer.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;
                    outs.Add(ol);
                }
            };

            // everything from a dead end or a crossing
            for (int n = 0; n < nn; n++)
            {
                // Runs start at dead ends and crossings, so each one also ends at one. What is
                // left after this loop is only cycles through two-edge nodes.
                if (inc[n].Count == 2) continue;
                foreach (int e in inc[n])
                    if (!done[e]) chain(n, e);
            }
            // and any closed cycle of edges left
            for (int i = 0; i < edges.Count; i++)
                if (!edges[i].Used && !done[i]) chain(edges[i].N0, i);
        }
    }
}
