/*
 * Joins straight or curved wall pieces across openings that are marked by non-text items. Nearby
 * items are clustered into groups. For each group, the code looks for a gap between two aligned
 * pieces, or between a piece and a column, that the group's box spans. It fills the gap, marks the
 * inputs Dead, appends one merged piece that carries an opening record, and repeats while joins
 * succeed. Run drives three passes (strict, wide, then touch) and finally gives each item's handle
 * to the record whose gap lies closest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
#pragma warning disable CS0168, CS0219, CS0693, CS8602

namespace QuadaTra.Geo
{
    /// <summary>
    /// 開口（間仕切なしで線につながっている）を跨いで両側の壁を1つの面にする。
    ///
    /// 開口の文字を箱でまとめ、その近くで向かい合う壁（または柱）との間のすき間を埋めて
    /// 1つの壁にし、開口の記録を付ける。
    /// </summary>
    public class OpeningJoin
    {
        /// <summary>
        /// The shared piece list is changed in place: joined inputs get Dead set and each merged
        /// result is appended, so later passes and repeated JoinOne calls work on the new pieces.
        /// </summary>
        private readonly List<Piece> pieces;
        private readonly List<Column> cols;
        private readonly List<Joint> joints;
        private readonly List<OpeningItem> items;
        /// <summary>
        /// maxWidth caps the wall width accepted for a gap; s scales every distance tolerance
        /// below.
        /// </summary>
        private readonly double maxWidth, s;
        /// <summary>
        /// Id for a record that can reuse neither a same-line record's id nor the group's existing
        /// id; the constructor keeps it at least 1.
        /// </summary>
        private int nextId;
        /// <summary>
        /// Joined counts every join, Wide those made in the wide pass, and Touched the groups first
        /// used by the touch pass.
        /// </summary>
        public int Joined, Wide, Touched;
        /// <summary>
        /// Set only while Run's final pass calls JoinOne; it widens the search box, keeps only
        /// OnLine pieces and changes TryCand's tests.
        /// </summary>
        private bool touch;
        /// <summary>
        /// Group being handled by JoinOne, read by TryCand through Enters.
        /// </summary>
        private Group cur;
        /// <summary>
        /// Shapes near the current group, refreshed by each JoinOne call and read by TryCand to
        /// reject occupied gaps; nearPieces is stored before the touch filter, so blocking still
        /// sees every nearby straight piece.
        /// </summary>
        private List<Piece> nearPieces;
        private List<Column> nearCols;
        private List<Joint> nearJoints;

        public static List<string> DebugLog = new List<string>();
        /// <summary>
        /// Elapsed milliseconds are added per stage by Run's mark calls, at indices 0 to 3.
        /// </summary>
        public static double[] Prof = new double[6];
        /// <summary>
        /// Groups whose box hits this box switch on logging through D into DebugLog.
        /// </summary>
        public static Box? DebugBox = null;
        /// <summary>
        /// When the environment variable exists, JoinOne never pairs a piece with one lying before
        /// its start; column candidates still try both directions.
        /// </summary>
        public static bool NoBack = System.Environment.GetEnvironmentVariable("GEO_NOBACK") != null;
        private bool dbg;
        private void D(string m) { if (dbg) DebugLog.Add(m); }

        public OpeningJoin(List<Piece> pieces, List<Column> cols, List<Joint> joints, List<OpeningItem> items,
            double maxWidth, double s, int firstId)
        {
            this.pieces = pieces; this.cols = cols; this.joints = joints; this.items = items;
            this.maxWidth = maxWidth; this.s = s; nextId = Math.Max(1, firstId);
        }

        /// <summary>
        /// One cluster of nearby opening items; Used is set once any join succeeds for it, and Recs
        /// collects the records made for it.
        /// </summary>
        class Group
        {
            public Box Box;
            public int Id;
            public bool Used;
            public List<OpeningItem> Items = new List<OpeningItem>();
            public List<OpeningRec> Recs = new List<OpeningRec>();
        }

        /// <summary>
        /// Gap0..Gap1 and N0..N1 are the gap in station and normal of A's band, D0..D1 the part
        /// recorded as the opening, and the lowest Score wins.
        /// </summary>
        class Cand
        {
            public Piece A, Bp;
            public Column Col;
            public int Dir;
            public double Gap0, Gap1, N0, N1, D0, D1, Score;
        }

        private List<Group> Groups()
        {
            // Only non-text items form groups.
            var list = items.Where(x => !x.IsText).ToList();
            int n = list.Count;
            // Union-find: two items merge when one box grown by 10*s hits the other, so a chain of
            // close items becomes one group even if its ends are far apart.
            var parent = Enumerable.Range(0, n).ToArray();
            Func<int, int> find = null;
            // find compresses the path as it returns each root.
            find = x => parent[x] != x ? parent[x] = find(parent[x]) : x;
            for (int a = 0; a < n; a++)
                for (int c = a + 1; c < n; c++)
                    if (list[a].Box.Grow(10 * s).Hits(list[c].Box)) parent[find(a)] = find(c);
            var d = new Dictionary<int, Group>();
            for (int i = 0; i < n; i++)
            {
                int r = find(i);
                // The first item of each root seeds the box, and the union then grows it over
                // every member.
                if (!d.TryGetValue(r, out var g)) { g = new Group { Box = list[i].Box }; d[r] = g; }
                g.Items.Add(list[i]); g.Box = g.Box.Union(list[i].Box);
            }
            // Sorting by left then bottom edge fixes the processing order, and with it the order
            // in which new ids are handed out.
            var groups = d.Values.OrderBy(g => g.Box.X0).ThenBy(g => g.Box.Y0).ToList();
            foreach (var g in groups)
            {
                var ids = g.Items.Where(x => x.ExistingId > 0).Select(x => x.ExistingId).ToList();
                // The group id is the smallest positive existing id among its items, or 0 when
                // none has one.
                g.Id = ids.Count > 0 ? ids.Min() : 0;
            }
            return groups;
        }

        public void Run()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            // mark adds the time since the previous mark to Prof[k].
            Action<int> mark = k => { double t = sw.Elapsed.TotalMilliseconds; Prof[k] += t - last; last = t; };
            var groups = Groups();
            mark(0);
            // The narrow pass runs over all groups first; the wide pass uses looser tolerances and
            // revisits only groups that are still unused.
            foreach (bool wide in new[] { false, true })
                foreach (var g in groups)
                {
                    if (wide && g.Used) continue;
                    // Each successful join kills its inputs and appends the merge, so the next try
                    // sees the new state; the loop stops at the first failure or after 8 joins.
                    for (int i = 0; i < 8; i++) { if (!JoinOne(g, wide)) break; }
                    mark(1);
                    for (int i = 0; i < 8; i++) { if (!JoinCurved(g, wide)) break; }
                    mark(2);
                }
            // Groups still unused get up to 4 joins with touch set, limited to walls on whose
            // extension the items lie.
            foreach (var g in groups)
                if (!g.Used)
                {
                    touch = true;
                    for (int i = 0; i < 4; i++) { if (!JoinOne(g, false)) break; }
                    touch = false;
                    if (g.Used) Touched++;
                }
            mark(3);
            // 文字ごとに、いちばん近いすき間の記録だけにハンドルを付ける。
            foreach (var g in groups)
            {
                if (g.Recs.Count == 0) continue;
                // Handles are rebuilt from scratch, and each item with a handle goes to exactly
                // one record id; with a single distinct id, no distance is measured.
                var ids = g.Recs.Select(r => r.Id).Distinct().ToList();
                foreach (var r in g.Recs) r.Handles.Clear();
                foreach (var it in g.Items)
                {
                    if (it.Handle == null) continue;
                    int who = ids[0];
                    if (ids.Count > 1)
                    {
                        double best = double.MaxValue;
                        foreach (var r in g.Recs)
                        {
                            // The distance is 0 when the item and gap boxes overlap; the strict
                            // test keeps the first record on ties.
                            double d = BoxDist(it.Box, gapOf[r]);
                            if (d < best) { best = d; who = r.Id; }
                        }
                    }
                    // Every record sharing the chosen id gets the handle, at most once per record.
                    foreach (var r in g.Recs)
                        if (r.Id == who && !r.Handles.Contains(it.Handle)) r.Handles.Add(it.Handle);
                }
            }
        }

        /// <summary>
        /// Euclidean distance between two axis-aligned boxes. Example: a spans X 0..10 and b spans
        /// X 13..20 with overlapping Y, so dx = 3, dy = 0 and the result is 3.
        /// </summary>
        private static double BoxDist(Box a, Box b)
        {
            double dx = Math.Max(0, Math.Max(a.X0 - b.X1, b.X0 - a.X1));
            double dy = Math.Max(0, Math.Max(a.Y0 - b.Y1, b.Y0 - a.Y1));
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // 記録ごとのすき間の箱
        private readonly Dictionary<OpeningRec, Box> gapOf = new Dictionary<OpeningRec, Box>();

        /// <summary>
        /// True when the directions differ by at most half a degree (the cross product of unit
        /// vectors is compared with its sine) and b's start lies within 20*s of the line through a;
        /// the callers then reuse a's id.
        /// </summary>
        private bool SameLine(OpeningRec a, OpeningRec b)
        {
            var u = (a.P1 - a.P0).Unit; var v = (b.P1 - b.P0).Unit;
            if (Math.Abs(u.Cross(v)) > Math.Sin(0.5 * Math.PI / 180)) return false;
            return Math.Abs(u.Cross(b.P0 - a.P0)) <= 20 * s;
        }
        /// <summary>
        /// Finds the single best gap near the group and applies it; returns false when none
        /// qualifies, which ends Run's retry loop.
        /// </summary>
        private bool JoinOne(Group g, bool wide)
        {
            cur = g;
            // The reach is maxWidth plus 60*s, or plus 300*s in the wide pass; the touch pass
            // instead grows the box by 5000*s.
            double near = maxWidth + (wide ? 300 : 60) * s;
            Box nb = g.Box.Grow(touch ? 5000 * s : near);
            dbg = DebugBox != null && g.Box.Hits(DebugBox.Value);
            if (dbg) D($"group {g.Box.X0:0.###},{g.Box.Y0:0.###} - {g.Box.X1:0.###},{g.Box.Y1:0.###} items {g.Items.Count} wide {wide}");
            // Curved and dead pieces are left out here; arcs are handled by JoinCurved.
            var near2 = pieces.Where(p => !p.Dead && !p.Curved && p.Box.Hits(nb)).ToList();
            nearPieces = near2;
            nearCols = cols.Where(c => c.Box.Hits(nb)).ToList();
            nearJoints = joints.Where(j => j.Box.Hits(nb)).ToList();
            // touch では文字が壁の延長上にある壁に限る。
            if (touch) near2 = near2.Where(p => OnLine(g, p)).ToList();
            Cand best = null;
            if (dbg) foreach (var p in near2) D($"  piece {p.Box.Center} U {p.B.U.Angle * 180 / Math.PI:0.##} T {p.T0:0.###}-{p.T1:0.###} N {p.Lo:0.###}-{p.Hi:0.###} w {p.Width:0.###} band {p.B.Id}");
            foreach (var A in near2)
            {
                var B = A.B; var u = B.U; var n = B.N;
                // 文字の箱を壁の向きで測った範囲
                double a0 = BoxRange(g.Box, B, true, 0), a1 = BoxRange(g.Box, B, true, 1);
                // a0..a1 and b0..b1 are the group box's station and normal extent in A's band,
                // passed to TryCand as the opening's range.
                double b0 = BoxRange(g.Box, B, false, 0), b1 = BoxRange(g.Box, B, false, 1);
                foreach (var C in near2)
                {
                    if (C == A) continue;
                    // C must be parallel to A within half a degree.
                    if (G.DirDiff(u.Angle, C.B.U.Angle) > 0.5 * Math.PI / 180) continue;
                    double ls = C.Poly.Min(p => A.B.Station(p)), us = C.Poly.Max(p => A.B.Station(p));
                    // dir is 1 when C starts at or beyond A's end (1*s tolerance) and -1 when C
                    // ends at or before A's start; overlapping pieces are skipped. Example: A at
                    // 0..100 and C at 130..200 give dir 1 and a gap of 100..130.
                    int dir = ls >= A.T1 - 1 * s ? 1 : us <= A.T0 + 1 * s && !NoBack ? -1 : 0;
                    if (dir == 0) continue;
                    double go0 = dir > 0 ? A.T1 : us, go1 = dir > 0 ? ls : A.T0;
                    if (go1 - go0 <= 5 * s) continue;
                    // EndFaces gives A's normal range at the end facing the gap.
                    A.EndFaces(dir, out double alo, out double ahi);
                    double rs = dir > 0 ? ls : us;
                    // Only C's points within near3 of its facing end measure C's face; near3 is
                    // 1*s or 0.2% of C's length, whichever is larger.
                    double near3 = Math.Max(1 * s, 0.002 * (us - ls));
                    var cf = C.Poly.Where(p => Math.Abs(A.B.Station(p) - rs) <= near3).ToList();
                    if (cf.Count == 0) continue;
                    double clo = cf.Min(p => A.B.Normal(p)), chi = cf.Max(p => A.B.Normal(p));
                    // One face may be off by up to 60*s if the other is within 20*s; both above
                    // 20*s rejects the pair.
                    double d1 = Math.Abs(alo - clo), d2 = Math.Abs(ahi - chi);
                    // 両側の面がずれていれば跨がない。
                    if (d1 > 60 * s || d2 > 60 * s || (d1 > 20 * s && d2 > 20 * s))
                    { D($"  faces differ a {A.Box.Center} b {C.Box.Center}: {d1:0.###} {d2:0.###}"); continue; }
                    // 長い方の壁の面を使う。
                    bool aTaller = A.T1 - A.T0 >= us - ls;
                    // The longer piece's faces set the normal range of the fill.
                    double tlo = aTaller ? alo : clo, thi = aTaller ? ahi : chi;
                    TryCand(ref best, A, C, null, dir, go0, go1, tlo, thi, a0, a1, b0, b1, wide);
                }
                // 柱までを跨ぐ候補
                foreach (int dir in new[] { 1, -1 })
                {
                    // For each end of A, a column whose normal span covers A's end face within
                    // 20*s may close the gap from that end to the column's nearest station.
                    A.EndFaces(dir, out double alo, out double ahi);
                    double rs = dir > 0 ? A.T1 : A.T0;
                    foreach (var c in nearCols)
                    {
                        if (!c.Box.Hits(nb)) continue;
                        double clo = c.Pts.Min(p => A.B.Normal(p)), chi = c.Pts.Max(p => A.B.Normal(p));
                        if (alo < clo - 20 * s || ahi > chi + 20 * s) continue;
                        var cs = c.Pts.Select(p => A.B.Station(p)).ToList();
                        // For dir 1 the column's smallest station is its near side; a column at or
                        // over A's end yields a gap of 5*s or less and is skipped.
                        double farSt = dir > 0 ? cs.Min() : cs.Max();
                        double g0 = dir > 0 ? rs : farSt, g1 = dir > 0 ? farSt : rs;
                        if (g1 - g0 <= 5 * s) continue;
                        TryCand(ref best, A, null, c, dir, g0, g1, alo, ahi, a0, a1, b0, b1, wide);
                    }
                }
            }
            if (best == null) return false;
            Apply(g, best, wide);
            return true;
        }

        // --- 多角形を上と下に二分する。左の頂点から右の頂点まで、下行く側と上行く側に分ける
        private static void Chains(List<P> poly, out List<P> lower, out List<P> upper)
        {
            // Works on a cleaned counterclockwise ring, where leftmost and rightmost ties go to
            // the lower Y. Counterclockwise from the leftmost vertex runs along the bottom, so
            // lower goes left to right including both extremes, and upper holds the remaining
            // vertices from right to left without them.
            var ring = G.Ccw(G.CleanRing(poly, 1e-9)); int n = ring.Count;
            int iL = 0, iR = 0;
            for (int k = 1; k < n; k++)
            {
                if (ring[k].X < ring[iL].X - 1e-12 || (Math.Abs(ring[k].X - ring[iL].X) <= 1e-12 && ring[k].Y < ring[iL].Y)) iL = k;
                if (ring[k].X > ring[iR].X + 1e-12 || (Math.Abs(ring[k].X - ring[iR].X) <= 1e-12 && ring[k].Y < ring[iR].Y)) iR = k;
            }
            lower = new List<P>(); upper = new List<P>();
            for (int k = iL; ; k = (k + 1) % n)
            {
                lower.Add(ring[k]);
                if (k == iR) break;
            }
            for (int k = (iR + 1) % n; k != iL; k = (k + 1) % n) upper.Add(ring[k]);
        }

        private static List<P> Envelope(List<List<P>> parts)
        {
            // Unites the parts into one x-monotone outline. In each slab between consecutive
            // distinct vertex x values, the bottom is the lowest lower chain and the top the
            // highest upper chain among parts spanning the slab. Slabs with no part are skipped,
            // which bridges them with a straight edge.
            var split = new List<List<P>[]>();
            var xs = new List<double>();
            foreach (var q in parts)
            {
                Chains(q, out var lo, out var hi);
                hi.Reverse(); // 左から右に向かう列に直す
                var h = new List<P>(lo); var e = new List<P>(hi);
                // The upper chain is padded with the lower chain's end vertices so both chains
                // span the part's full x range.
                if (e.Count == 0 || e[0].X > h[0].X + 1e-12) e.Insert(0, h[0]);
                if (e[e.Count - 1].X < h[h.Count - 1].X - 1e-12) e.Add(h[h.Count - 1]);
                split.Add(new[] { h, e });
                foreach (var p in q) xs.Add(p.X);
            }
            xs = xs.Distinct().OrderBy(x => x).ToList();
            var clean = new List<double>();
            // X values closer than 1e-9 are merged so that no slab is degenerate.
            foreach (double x in xs) if (clean.Count == 0 || x - clean[clean.Count - 1] > 1e-9) clean.Add(x);
            var low = new List<P>(); var up = new List<P>();
            for (int k = 0; k + 1 < clean.Count; k++)
            {
                // Sampling just inside the slab edges takes the slab's own side of any vertical
                // edge, so a step becomes two points at the same x.
                double a = clean[k], b = clean[k + 1], mid = 0.5 * (a + b), tiny = 1e-7 * (b - a);
                double lo1 = double.MaxValue, lo2 = double.MaxValue, up1 = double.MinValue, up2 = double.MinValue;
                bool any = false;
                foreach (var q in split)
                {
                    // A part counts only when its lower chain spans the slab midpoint.
                    if (q[0][0].X > mid || q[0][q[0].Count - 1].X < mid) continue;
                    any = true;
                    lo1 = Math.Min(lo1, ValueAt(q[0], a + tiny)); lo2 = Math.Min(lo2, ValueAt(q[0], b - tiny));
                    up1 = Math.Max(up1, ValueAt(q[1], a + tiny)); up2 = Math.Max(up2, ValueAt(q[1], b - tiny));
                }
                if (!any) continue;
                Push(low, new P(a, lo1)); Push(low, new P(b, lo2));
                Push(up, new P(a, up1)); Push(up, new P(b, up2));
            }
            // Reversing the upper points lets low followed by up form one closed ring.
            up.Reverse();
            return low.Concat(up).ToList();
        }

        /// <summary>
        /// Skips a point that repeats the previous one.
        /// </summary>
        private static void Push(List<P> l, P p) { if (l.Count == 0 || l[l.Count - 1].Dist(p) > 1e-12) l.Add(p); }

        /// <summary>
        /// Linear interpolation along a left-to-right chain, clamped to the end values outside it;
        /// a vertical segment gives its lower Y. Example: on (0,0)-(10,5), x 4 gives 2.
        /// </summary>
        private static double ValueAt(List<P> c, double x)
        {
            if (x <= c[0].X) return c[0].Y;
            for (int k = 0; k + 1 < c.Count; k++)
            {
                var a = c[k]; var b = c[k + 1];
                if (x >= a.X && x <= b.X)
                    return b.X - a.X < 1e-12 ? Math.Min(a.Y, b.Y) : a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);
            }
            return c[c.Count - 1].Y;
        }

        /// <summary>
        /// Projects the box corners onto the band, by station when along is set and by normal
        /// otherwise; which 0 gives the minimum and 1 the maximum.
        /// </summary>
        private static double BoxRange(Box bx, Band b, bool along, int which)
        {
            var c = new[] { new P(bx.X0, bx.Y0), new P(bx.X1, bx.Y0), new P(bx.X1, bx.Y1), new P(bx.X0, bx.Y1) }
                .Select(p => along ? b.Station(p) : b.Normal(p)).ToList();
            return which == 0 ? c.Min() : c.Max();
        }
        /// <summary>
        /// Filters one candidate gap and keeps it in best when its score is lower; ro0..ro1 and
        /// rn0..rn1 are the opening group's station and normal ranges.
        /// </summary>
        private void TryCand(ref Cand best, Piece a, Piece b, Column c, int dir,
            double gap0, double gap1, double n0, double n1, double ro0, double ro1, double rn0, double rn1, bool wide)
        {
            string tag = $"a {a.Box.Center} b {(b != null ? b.Box.Center.ToString() : "-")} col {(c != null ? c.Box.Center.ToString() : "-")} gap {gap0:0.###}-{gap1:0.###}";
            // The wall width must exceed 10*s and be at most 1.05*maxWidth.
            if (n1 - n0 <= 10 * s || n1 - n0 > 1.05 * maxWidth) { D($"  width {tag}"); return; }
            double gapUse0 = gap0, gapUse1 = gap1;
            // Covered means the opening spans the gap to within 62*s at both ends.
            bool covered = ro0 <= gap0 + 62 * s && ro1 >= gap1 - 62 * s;
            if (touch)
            {
                // touch では文字がすき間に入る場合だけ開ける
                if (!(gap1 - gap0 >= 300 * s && gap1 - gap0 <= 5000 * s && Enters(cur, a.B, gap0, gap1, n0, n1))) return;
                covered = true;
            }
            if (!covered)
            {
                if (!wide) { D($"  not covered {tag} (opening {ro0:0.###}-{ro1:0.###})"); return; }
                // Wide example with s = 1: gap 0..1000 and opening 100..950 have both ends within
                // 300 and overlap 850 ≥ max(300, 600), so the record runs 100..950 while the fill
                // spans the whole gap.
                double ov = Math.Min(gap1, ro1) - Math.Max(gap0, ro0);
                // 文字がすき間の大部分を覆うときは、覆う範囲だけを記録にする。
                if (ro0 <= gap0 + 300 * s && ro1 >= gap1 - 300 * s
                    && ov >= Math.Max(300 * s, 0.6 * (gap1 - gap0)))
                { gapUse0 = Math.Max(gap0, ro0); gapUse1 = Math.Min(gap1, ro1); }
                else return;
            }
            // Outside touch mode, a gap is rejected when the opening overlaps the wall width by
            // 5*s or less, its normal centre lies outside the width ±20*s, and it is not both
            // within 20*s in normal and inside the gap ±60*s along.
            double ov2 = Math.Min(n1, rn1) - Math.Max(n0, rn0);
            double rcn = 0.5 * (rn0 + rn1);
            if (!touch && ov2 <= 5 * s && !(rcn >= n0 - 20 * s && rcn <= n1 + 20 * s)
                && !(ov2 >= -20 * s && ro0 >= gap0 - 60 * s && ro1 <= gap1 + 60 * s))
            { D($"  not across {tag} (n {n0:0.###}-{n1:0.###} opening {rn0:0.###}-{rn1:0.###})"); return; }
            if (wide)
            {
                double cn = 0.5 * (n0 + n1);
                // In the wide pass, the opening must straddle the wall's centre line or have an
                // edge within 20*s of a face from outside.
                if (!(rn0 <= cn && rn1 >= cn) && Math.Abs(rn0 - n1) > 20 * s && Math.Abs(rn1 - n0) > 20 * s) return;
            }
            // The gap rectangle is inset by k (2*s or a tenth of the width, whichever is less), so
            // shapes that only touch the gap ends don't count; an overlap above 0.01*s² with any
            // other live piece, column or joint rejects the gap.
            double tolA = 0.0001 * s * s;
            double k = Math.Min(2 * s, 0.1 * (n1 - n0));
            var rect = G.Ccw(new List<P> { a.B.At(gap0 + k, n0 + k), a.B.At(gap1 - k, n0 + k), a.B.At(gap1 - k, n1 - k), a.B.At(gap0 + k, n1 - k) });
            var gapB = Box.Of(rect);
            foreach (var pp in nearPieces)
                if (!pp.Dead && pp != a && pp != b && pp.Box.Hits(gapB) && !pp.Curved
                    && Clip.OverlapArea(pp.Poly, rect) > tolA * 100)
                { D("  gap taken by a wall " + pp.Box.Center + " " + tag); return; }
            foreach (var cc in nearCols)
            {
                if (cc == c || !cc.Box.Hits(gapB)) continue;
                if (cc.Parts.Any(pt => Clip.OverlapArea(pt, rect) > tolA * 100))
                { D("  gap taken by a column " + cc.Box.Center + " " + tag); return; }
            }
            foreach (var j in nearJoints)
            {
                if (!j.Box.Hits(gapB)) continue;
                if (Clip.OverlapArea(j.Pts, rect) > tolA * 100) return;
            }
            // 文字が覆っていないときは大きく減点する
            double score = (gap1 - gap0) + (covered ? 0 : 1e6 * s);
            D("  candidate " + tag + " score " + score);
            // The strict comparison keeps the first candidate found among equal scores.
            if (best == null || score < best.Score)
                best = new Cand { A = a, Bp = b, Col = c, Dir = dir, Gap0 = gap0, Gap1 = gap1, N0 = n0, N1 = n1, D0 = gapUse0, D1 = gapUse1, Score = score };
        }

        // 文字が壁の幅に重なり、壁の延長上にあるか
        private bool OnLine(Group g, Piece p)
        {
            // True when some item's box overlaps the piece's normal range Lo..Hi and starts
            // between 2*s before and 5000*s past T1, or ends between 2*s after and 5000*s before
            // T0.
            foreach (var it in g.Items)
            {
                var pp = new[] { new P(it.Box.X0, it.Box.Y0), new P(it.Box.X1, it.Box.Y0), new P(it.Box.X1, it.Box.Y1), new P(it.Box.X0, it.Box.Y1) };
                double a0 = pp.Min(q => p.B.Station(q)), a1 = pp.Max(q => p.B.Station(q));
                double lo = pp.Min(q => p.B.Normal(q)), hi = pp.Max(q => p.B.Normal(q));
                if (Math.Max(lo, p.Lo) > Math.Min(hi, p.Hi)) continue; // この文字は壁の幅に入らない
                // 文字が壁の延長上にあること
                if ((a0 >= p.T1 - 2 * s && a0 <= p.T1 + 5000 * s) || (a1 <= p.T0 + 2 * s && a1 >= p.T0 - 5000 * s)) return true;
            }
            return false;
        }

        private bool Enters(Group g, Band B, double gap0, double gap1, double n0, double n1)
        {
            // True when some item's box, in band coordinates, overlaps the gap rectangle shrunk by
            // 2*s on every side.
            double d = 2 * s;
            foreach (var it in g.Items)
            {
                var pp = new[] { new P(it.Box.X0, it.Box.Y0), new P(it.Box.X1, it.Box.Y0), new P(it.Box.X1, it.Box.Y1), new P(it.Box.X0, it.Box.Y1) };
                double a0 = pp.Min(q => B.Station(q)), a1 = pp.Max(q => B.Station(q));
                double lo = pp.Min(q => B.Normal(q)), hi = pp.Max(q => B.Normal(q));
                if (Math.Max(a0, gap0 + d) <= Math.Min(a1, gap1 - d) && Math.Max(lo, n0 + d) <= Math.Min(hi, n1 - d))
                    return true;
            }
            return false;
        }

        // -------- 曲線：文字を跨いで同じ円の弧どうしをつなぐ
        private static double Rel(Piece a, P p) => G.NormAng((p - a.C).Angle - a.TH0);
        private bool SameCircles(Piece a, Piece b)
        {
            // The centre tolerance is 20*s or 0.2% of the larger radius, whichever is greater;
            // radii must agree within 20*s.
            double ei = Math.Max(20 * s, 0.002 * Math.Max(a.RI, a.RJ));
            double eo = 20 * s;
            // 向きは記録ごとに揃っていない。同じ芯・同じ半径なら、どちらの向きでも同じ弧。
            bool f = a.C.Dist(b.C) <= ei && Math.Abs(a.RI - b.RI) <= eo
                  && a.CJ.Dist(b.CJ) <= ei && Math.Abs(a.RJ - b.RJ) <= eo;
            bool d = a.C.Dist(b.CJ) <= ei && Math.Abs(a.RI - b.RJ) <= eo
                  && a.CJ.Dist(b.C) <= ei && Math.Abs(a.RJ - b.RI) <= eo;
            return f || d;
        }

        // 点がほかの壁・柱・接合部の中にあるか
        private bool InsideAny(P q, Piece a, Piece b)
        {
            // Boxes are checked first, then the polygon; curved pieces are tested against
            // CurvedOutline(0.5).
            foreach (var p in pieces)
            {
                if (p.Dead || p == a || p == b) continue;
                if (!p.Box.Contains(q)) continue;
                if (G.PointInPoly(q, p.Curved ? p.CurvedOutline(0.5) : p.Poly)) return true;
            }
            foreach (var c in cols) if (c.Box.Contains(q) && G.PointInPoly(q, c.Pts)) return true;
            foreach (var j in joints) if (j.Box.Contains(q) && G.PointInPoly(q, j.Pts)) return true;
            return false;
        }

        private bool JoinCurved(Group g, bool wide)
        {
            double near = (wide ? 300 : 60) * s;
            Box nb = g.Box.Grow(near + maxWidth);
            var near2 = pieces.Where(p => !p.Dead && p.Curved && p.Box.Hits(nb)).ToList();
            // At least two nearby live arcs are needed.
            if (near2.Count < 2) return false;
            // The group box's corners and centre are measured around f's centre.
            var gbox = new P[] { new P(g.Box.X0, g.Box.Y0), new P(g.Box.X1, g.Box.Y0), new P(g.Box.X1, g.Box.Y1), new P(g.Box.X0, g.Box.Y1), g.Box.Center };
            Piece bf = null, bg = null; double bs = double.MaxValue;
            double fa0 = 0, fa1 = 0, ga0 = 0, ga1 = 0, sweep = 0;
            foreach (var f in near2)
            foreach (var h in near2)
            {
                // f is the arc before the gap and h the arc after it in f's angular direction;
                // their widths must agree within 20*s.
                if (f == h || !SameCircles(f, h) || Math.Abs(f.Width - h.Width) > 20 * s) continue;
                // h の両端を f の開始角から測る
                double p1 = Rel(f, h.MidAt(h.TH0)), p2 = Rel(f, h.MidAt(h.TH0 + h.SW));
                double loH = p1, spanH = G.NormAng(p2 - p1);
                // すき間は f の終わりから h の始まりまで
                double gs = f.SW, ge = loH;
                // h must start after f ends, and the joined sweep ge + spanH must stay short of a
                // full turn.
                if (ge <= gs || ge + spanH > 2 * Math.PI - 1e-6) continue;
                double rad = f.MidAt(f.TH0 + 0.5 * (gs + ge)).Dist(f.C);
                // Example: at radius 1000, a gap from 0.5 to 0.6 rad has len 100, inside the
                // accepted 5*s..6000*s when s = 1.
                double len = (ge - gs) * rad;
                if (len <= 5 * s || len > 6000 * s) continue;
                double half = 0.5 * (gs + ge);
                double a0 = double.MaxValue, a1 = double.MinValue, r0 = double.MaxValue, r1 = 0;
                foreach (var p in gbox)
                {
                    var v = p - f.C;
                    // Angles are measured from the gap middle and wrapped to within half a turn on
                    // either side, so a group that straddles f's start angle still gives a
                    // continuous range.
                    double da = G.NormAng(v.Angle - (f.TH0 + half)); if (da > Math.PI) da -= 2 * Math.PI;
                    a0 = Math.Min(a0, half + da); a1 = Math.Max(a1, half + da);
                    double rr = p.Dist(f.C); r0 = Math.Min(r0, rr); r1 = Math.Max(r1, rr);
                }
                // The group's radial span must overlap f's R0..R1 widened by 60*s.
                if (r1 < f.R0 - 60 * s || r0 > f.R1 + 60 * s) { D("  curved: not across"); continue; }
                // Station tolerances are turned into angles by dividing by the mid radius.
                double tol = 62 * s / rad;
                double use0 = gs, use1 = ge;
                if (!(a0 <= gs + tol && a1 >= ge - tol))
                {
                    if (!wide) { D("  curved: not covered"); continue; }
                    double wtol = 300 * s / rad;
                    double ov = Math.Min(ge, a1) - Math.Max(gs, a0);
                    if (!(a0 <= gs + wtol && a1 >= ge - wtol && ov * rad >= Math.Max(300 * s, 0.6 * len))) continue;
                    use0 = Math.Max(gs, a0); use1 = Math.Min(ge, a1);
                }
                // すき間の中の点がほかの図形に入っていれば閉じない
                bool frOk = true;
                // Samples a 5 by 3 grid inside the gap, at sixths of the angle and at quarters
                // across from PIa to PJa; any sample inside another shape rejects the pair.
                for (int kk = 1; kk <= 5 && frOk; kk++)
                    for (int ll = 1; ll <= 3 && frOk; ll++)
                    {
                        double th = f.TH0 + gs + (ge - gs) * kk / 6.0;
                        P q = f.PIa(th) + (f.PJa(th) - f.PIa(th)) * (ll / 4.0);
                        if (InsideAny(q, f, h)) frOk = false;
                    }
                if (!frOk) { D("  curved: gap taken"); continue; }
                // The shortest gap wins, and sweep keeps the total angle from f's start to h's
                // end.
                if (len < bs) { bs = len; bf = f; bg = h; fa0 = gs; fa1 = ge; ga0 = use0; ga1 = use1; sweep = ge + spanH; }
            }
            if (bf == null) return false;
            // The record follows f's midline over the used angle range, which the wide pass may
            // have narrowed.
            var rec = new OpeningRec { P0 = bf.MidAt(bf.TH0 + ga0), P1 = bf.MidAt(bf.TH0 + ga1) };
            OpeningRec pr = g.Recs.FirstOrDefault(r => SameLine(r, rec));
            // The id is a same-line record's id, else the group's existing id when it has no
            // records yet, else a fresh one. Example: with group id 7 the first record gets 7, and
            // a second record on another line takes nextId.
            int id = pr != null ? pr.Id : (g.Recs.Count == 0 && g.Id > 0 ? g.Id : nextId++);
            if (g.Id == 0) g.Id = id;
            rec.Id = id; rec.Handles.AddRange(g.Items.Select(x => x.Handle).Where(h => h != null));
            g.Recs.Add(rec);
            // The gap box covers the inner and outer points at both ends of the full gap; Run uses
            // it to assign handles.
            gapOf[rec] = Box.Of(new List<P> { bf.PIa(bf.TH0 + fa0), bf.PJa(bf.TH0 + fa0), bf.PIa(bf.TH0 + fa1), bf.PJa(bf.TH0 + fa1) });
            // The merged arc keeps f's circles and start angle, sweeps across f, the gap and h,
            // and takes the lower layer.
            var cur = new Piece { B = bf.B, Curved = true, C = bf.C, CJ = bf.CJ, RI = bf.RI, RJ = bf.RJ,
                TH0 = bf.TH0, SW = sweep, Layer = Math.Min(bf.Layer, bg.Layer) };
            cur.Measure(); cur.Open.AddRange(bf.Open); cur.Open.AddRange(bg.Open); cur.Open.Add(rec);
            // Both arcs die and the merge is appended to the shared list.
            bf.Dead = true; bg.Dead = true; pieces.Add(cur);
            g.Used = true; Joined++; if (wide) Wide++;
            return true;
        }

        private void Apply(Group g, Cand c, bool wide)
        {
            Piece a = c.A;
            var B = a.B;
            // These convert between plan coordinates and A's band, with station as X and normal as
            // Y.
            Func<P, P> toST = q => new P(B.Station(q), B.Normal(q));
            Func<P, P> toXY = q => B.At(q.X, q.Y);
            var parts = new List<List<P>> { a.Poly.Select(toST).ToList() };
            // This rectangle fills the full gap across N0..N1.
            parts.Add(new List<P> { new P(c.Gap0, c.N0), new P(c.Gap1, c.N0), new P(c.Gap1, c.N1), new P(c.Gap0, c.N1) });
            if (c.Bp != null) parts.Add(c.Bp.Poly.Select(toST).ToList());
            // The outline is united in band coordinates, where the wall runs along X, then mapped
            // back and cleaned at 0.1*s.
            var env = Envelope(parts).Select(toXY).ToList();
            env = G.Ccw(G.CleanRing(env, 0.1 * s));
            double cn = 0.5 * (c.N0 + c.N1);
            // The record lies on the wall's centre line over D0..D1, the covered part, which may
            // be shorter than the gap.
            var rec = new OpeningRec { P0 = B.At(c.D0, cn), P1 = B.At(c.D1, cn), Touch = touch };
            OpeningRec pr = g.Recs.FirstOrDefault(r => SameLine(r, rec));
            int id = pr != null ? pr.Id : (g.Recs.Count == 0 && g.Id > 0 ? g.Id : nextId++);
            if (g.Id == 0) g.Id = id;
            rec.Id = id; rec.Handles.AddRange(g.Items.Select(x => x.Handle).Where(h => h != null));
            g.Recs.Add(rec);
            gapOf[rec] = Box.Of(new List<P> { B.At(c.Gap0, c.N0), B.At(c.Gap1, c.N0), B.At(c.Gap1, c.N1), B.At(c.Gap0, c.N1) });
            // The merged piece takes A's band and width and the lower of the two layers, and
            // inherits both pieces' opening records plus the new one.
            var p = new Piece { B = B, Poly = env, Layer = Math.Min(a.Layer, c.Bp != null ? c.Bp.Layer : a.Layer), Width = a.Width };
            p.Open.AddRange(a.Open);
            if (c.Bp != null) p.Open.AddRange(c.Bp.Open);
            p.Open.Add(rec);
            p.Measure();
            // The inputs are marked Dead only after the merge has been built from them.
            a.Dead = true;
            if (c.Bp != null) c.Bp.Dead = true;
            pieces.Add(p);
            g.Used = true; Joined++; if (wide) Wide++;
        }
    }
}
