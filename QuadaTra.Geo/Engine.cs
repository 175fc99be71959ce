using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace QuadaTra.Geo
{
    /// <summary>The dividing-element engine (SOLRITRA-NET-CLOBA, and the beams drawn with lines in Plasa): the source
    /// lines are cleaned, the bands between parallel lines found and settled, the columns and the joints between them
    /// built from the supports, the band ends extended to what stops them, the bands cut at the columns, joints and
    /// one another, joined across their openings, and written out as element outlines.</summary>
    public static class Engine
    {
        public static EngineResult Run(EngineInput inp)
        {
            var res = new EngineResult();
            var sw = Stopwatch.StartNew();
            double last = 0;
            // Each entry holds the time since the previous mark, not the running total.
            Action<string> mark = stage => { double t = sw.Elapsed.TotalMilliseconds; res.Timings.Add(new KeyValuePair<string, double>(stage, t - last)); last = t; };
            double s = inp.S, maxWidth = inp.MaxWidth;
            // Written as !(s > 0) so that NaN is rejected along with zero and negatives.
            if (!(s > 0)) { res.Log.Add("bad units"); return res; }
            res.Log.Add("mode " + inp.Mode + ", widest element " + maxWidth + ", scale " + s);

            // ---------------- 1) the source lines, cleaned, and their grid ----------------
            int merged;
            var segs = Clean.Run(inp.Segs, inp.Window, s, out merged);
            // The cell size is the largest of 500s, the widest element, and what Closan.CellOf
            // gives for all segment endpoints.
            var grid = new Grid(Math.Max(Math.Max(500 * s, maxWidth), Closan.CellOf(segs.Select(g => g.A).Concat(segs.Select(g => g.B)).ToList())));
            foreach (var g in segs) grid.Add(g.Box);
            res.Stats["source pieces"] = inp.Segs.Count;
            res.Stats["clean pieces"] = segs.Count;
            res.Stats["repeats merged"] = merged;
            if (inp.BlocksRead > 0) res.Stats["blocks read"] = inp.BlocksRead;
            mark("cleaning the source");

            // ---------------- 2) the columns and the joints between them ----------------
            var cols = Columns.Build(inp, s);
            var joints = Columns.Joints(cols, segs, grid, s);
            res.Stats["columns"] = cols.Count;
            res.Stats["joints"] = joints.Count;
            mark("columns and joints");

            // ---------------- 3) the bands: candidates, settled, caps ----------------
            // a line of a column's own outline is no band side
            var onCol = new bool[segs.Count];
            // Computed once; the same flags also keep these lines off the review list below.
            for (int i = 0; i < segs.Count; i++) onCol[i] = cols.Any(c => Along(segs[i], c.Pts, s));
            var finder = new BandFinder(segs, grid, maxWidth, s);
            var cands = finder.Candidates(i => !onCol[i]);
            // Every candidate gets the same weight of 1.0.
            var bands = finder.Settle(cands, b => 1.0, res);
            int caps = finder.MarkCaps(bands);
            res.Stats["band candidates"] = cands.Count;
            res.Stats["bands"] = bands.Count;
            res.Stats["caps"] = caps;
            mark("bands");

            // ---------------- 4) the ends extended ----------------
            var ends = new Ends(segs, grid, cols, bands, maxWidth, s);
            // Ends orders and filters strips by Cap, so MarkCaps must run before it.
            ends.Run();
            res.Stats["ends extended"] = ends.Extended;
            res.Stats["ends closed"] = ends.Closed;
            res.Stats["bands merged in line"] = ends.Merged;
            mark("ends");

            // ---------------- 5) cut at columns and joints, then against one another ----------------
            int cuts, cut2;
            var pieces = Cutting.Run(bands, cols, joints, s, out cuts);
            pieces = Cutting.Resolve(pieces, s, out cut2);
            res.Stats["bands cut at columns and joints"] = cuts;
            res.Stats["pieces cut by other elements"] = cut2;
            mark("cutting");

            // ---------------- 6) joined across the openings ----------------
            var oj = new OpeningJoin(pieces, cols, joints, inp.Openings, maxWidth, s, inp.FirstOpeningId);
            oj.Run();
            res.Stats["openings joined"] = oj.Joined;
            res.Stats["openings joined (wide)"] = oj.Wide;
            res.Stats["openings joined (touching)"] = oj.Touched;
            // DebugLog is static, so it is cleared after copying; otherwise the next run would
            // repeat it.
            if (OpeningJoin.DebugBox != null) { res.Log.AddRange(OpeningJoin.DebugLog); OpeningJoin.DebugLog.Clear(); }
            mark("openings");

            // ---------------- 7) the result ----------------
            foreach (var p in pieces)
            {
                if (p.Dead) continue;
                var e = p.ToElement();
                // a straight piece cut narrower than its element's width is left for review
                e.Suspect = !p.Curved && Clip.MinWidth(p.Poly) < 0.5 * p.Width;
                res.Elements.Add(e);
            }
            foreach (var g in inp.SupportAll)
            {
                if (!g.Box.Hits(inp.Window)) continue;
                var pts = g.Points(0.5 * s);
                for (int i = 0; i + 1 < pts.Count; i++) res.SupportLines.Add(new[] { pts[i], pts[i + 1] });
            }
            foreach (var c in cols) res.Columns.Add(c.Pts);
            // the source lines left unexplained: no band side, not along or inside a column or an element
            var sides = new HashSet<int>(bands.Where(b => !b.Dead).SelectMany(b => b.SidesI.Concat(b.SidesJ)));
            // Curved pieces are tested against their outline flattened at 0.5.
            var rings = pieces.Where(p => !p.Dead).Select(p => p.Curved ? p.CurvedOutline(0.5) : p.Poly).ToList();
            for (int i = 0; i < segs.Count; i++)
                if (!sides.Contains(i) && !onCol[i] && !rings.Any(r => Along(segs[i], r, s))) res.Review.Add(segs[i]);
            // Widths are grouped to the nearest multiple of s. Example: with s=1, 199.6 and 200.4
            // both count under 200.
            foreach (var w in res.Elements.GroupBy(e => Math.Round(e.Width / s) * s).OrderBy(x => x.Key))
                res.Widths.Add(new KeyValuePair<double, double>(w.Key, w.Count()));
            res.Stats["elements"] = res.Elements.Count;
            res.Stats["suspect elements"] = res.Elements.Count(e => e.Suspect);
            res.Stats["openings"] = res.Elements.Sum(e => e.Openings.Count);
            res.Stats["review pieces"] = res.Review.Count;
            mark("result");
            return res;
        }

        /// <summary>The segment lies along or inside a ring: its ends and middle inside it or within 1 unit of its outline.</summary>
        static bool Along(Seg g, List<P> ring, double s)
        {
            double tol = 1.0 * s;
            // Fewer than three points make no ring.
            if (ring.Count < 3 || !Box.Of(ring).Grow(tol).Hits(g.Box)) return false;
            // Only the ends and the middle are sampled; other points of the segment are not
            // checked.
            foreach (var p in new[] { g.A, g.B, g.PointAt(0.5 * g.L) })
            {
                if (G.PointInPoly(p, ring)) continue;
                bool near = false;
                for (int i = 0; i < ring.Count && !near; i++) near = G.SegDist(p, ring[i], ring[(i + 1) % ring.Count]) <= tol;
                if (!near) return false;
            }
            return true;
        }
    }
}
