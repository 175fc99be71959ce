/*
 * Builds column footprints from support shapes and from loose straight support segments chained
 * into closed rings, then finds slab joints between nearby rectangular columns. Build passes every
 * candidate ring to Add, which drops tiny, out-of-window and duplicate outlines and stores each
 * survivor with its convex parts. Joints then reads those columns, pairs near-rectangular ones
 * with parallel edges, and keeps the gap strip between them only when SourceOn finds a parallel
 * source segment on both gap faces. All distances scale with s.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuadaTra.Geo;

/// <summary>Column/pier footprint: outline polygon plus its convex parts (<see cref="Clip"/>).</summary>
public class Column { public List<P> Pts; public Box Box; public List<List<P>> Parts; public bool Curved; public string Handle; }

/// <summary>Slab connection strip between two nearby rectangular columns.</summary>
public class Joint { public List<P> Pts; public Box Box; }

public static class Columns
{
    /// <summary>
    /// Half a degree in radians, used for corner squareness in IsRect and for edge and line
    /// parallelism in Joints and SourceOn.
    /// </summary>
    const double DirTol = 0.5 * System.Math.PI / 180.0;

    /// <summary>Column footprints: support shapes, plus closed rings chained from loose
    /// support segments whose ends meet.</summary>
    public static List<Column> Build(EngineInput inp, double s)
    {
        var res = new List<Column>();
        // With s = 1, rings of area 25 or less are dropped in Add.
        double minA = System.Math.Pow(5.0 * s, 2); // well below any real pier, well above fragments
        // A shape counts as curved when it is a circle or has any nonzero vertex bulge; it is
        // polygonised with a 0.5·s tolerance.
        foreach (var sh in inp.Supports) Add(res, sh.Polygon(0.5 * s),
            sh.IsCircle || sh.Bulges.Any(b => System.Math.Abs(b) > 1e-9), sh.Handle, inp.Window, 0.5 * s, minA);

        // Only straight segments whose box meets the window are chained; each starts as a
        // two-point chain.
        var chains = inp.SupportSegs.Where(g => !g.IsArc && g.Box.Hits(inp.Window)).Select(g => new[] { g.A, g.B }).ToList();
        double near = 1.0 * s;
        var used = new bool[chains.Count];
        for (int i = 0; i < chains.Count; i++)
        {
            if (used[i]) continue;
            // The seed stays marked even if its ring fails, so it is never retried; only the other
            // members are released below.
            used[i] = true;
            var ring = new List<P> { chains[i][0], chains[i][1] };
            var members = new List<int> { i };
            bool grew = true;
            // The ring grows only from its last point: each pass appends the far end of the first
            // unused segment with an endpoint within near, until the ring closes or nothing
            // attaches.
            while (grew && ring[0].Dist(ring[ring.Count - 1]) > near)
            {
                grew = false;
                for (int j = 0; j < chains.Count; j++)
                {
                    if (used[j]) continue;
                    var last = ring[ring.Count - 1];
                    if (last.Dist(chains[j][0]) <= near) { ring.Add(chains[j][1]); used[j] = true; members.Add(j); grew = true; break; }
                    if (last.Dist(chains[j][1]) <= near) { ring.Add(chains[j][0]); used[j] = true; members.Add(j); grew = true; break; }
                }
            }
            // The last point then duplicates the start and is removed, leaving at least three
            // corners.
            if (ring.Count > 3 && ring[0].Dist(ring[ring.Count - 1]) <= near)
            {
                ring.RemoveAt(ring.Count - 1);
                Add(res, ring, false, null, inp.Window, 0.5 * s, minA);
                continue;
            }
            // No closure: revert so these chains can join a different chain
            foreach (int k in members) if (k != i) used[k] = false;
        }
        return res;
    }

    static void Add(List<Column> res, List<P> pts, bool curved, string h,
        Box win, double tol, double minArea)
    {
        // The cleaning tolerance is tol·0.02, which is 0.01·s when called from Build.
        var p = G.CleanRing(pts, tol * 0.02);
        if (p.Count < 3) return;
        // Fragment filter
        if (System.Math.Abs(G.PolyArea(p)) <= minArea) return;
        var bx = Box.Of(p);
        if (!bx.Hits(win)) return;
        G.Ccw(p);
        // A duplicate has all four box sides within tol of an existing column and an absolute area
        // differing by less than tol times the larger box side; the first one added wins, so
        // support shapes take precedence over chained rings.
        foreach (var c in res)
            if (System.Math.Abs(c.Box.X0 - bx.X0) < tol && System.Math.Abs(c.Box.Y0 - bx.Y0) < tol &&
                System.Math.Abs(c.Box.X1 - bx.X1) < tol && System.Math.Abs(c.Box.Y1 - bx.Y1) < tol &&
                System.Math.Abs(System.Math.Abs(G.PolyArea(c.Pts)) - System.Math.Abs(G.PolyArea(p))) < tol * System.Math.Max(bx.W, bx.H))
                return; // same footprint already present
        res.Add(new Column { Pts = p, Box = bx, Parts = Clip.ConvexParts(p, tol * 0.02), Curved = curved, Handle = h });
    }

    static bool IsRect(List<P> p, double tol)
    {
        // Each corner passes when its two unit edge vectors have |dot| at most sin(tol), so the
        // corner is within tol of 90°; for 0.5° that bound is about 0.0087.
        if (p.Count != 4) return false;
        for (int i = 0; i < 4; i++)
        {
            var v = p[i];
            var u = p[(i + 1) % 4] - v; u = u.Unit;
            if (System.Math.Abs(u.Dot((p[(i + 2) % 4] - p[(i + 1) % 4]).Unit)) > System.Math.Sin(tol)) return false;
        }
        return true;
    }

    /// <summary>Joints between pairs of nearby rectangular columns: the gap strip between
    /// them, kept only where both gap faces lie on parallel source lines.</summary>
    public static List<Joint> Joints(List<Column> cols, List<Seg> src, Grid srcGrid, double s)
    {
        var res = new List<Joint>();
        var rects = cols.Where(c => IsRect(c.Pts, DirTol)).ToList();
        for (int a = 0; a < rects.Count; a++)
            for (int b = a + 1; b < rects.Count; b++)
            {
                var c1 = rects[a]; var c2 = rects[b];
                if (!c1.Box.Grow(200.0 * s).Hits(c2.Box)) continue;
                // Both edge directions of c1 are tried; c2 must have an edge within DirTol of the
                // one tested.
                var axes = new[] { (c1.Pts[1] - c1.Pts[0]).Unit, (c1.Pts[2] - c1.Pts[1]).Unit };
                for (int axI = 0; axI < axes.Length; axI++)
                {
                    var ax = axes[axI];
                    bool aligned = false;
                    for (int k = 0; k < 4; k++)
                        if (G.DirDiff((c2.Pts[(k + 1) % 4] - c2.Pts[k]).Angle, ax.Angle) < DirTol) aligned = true;
                    if (!aligned) continue;
                    var nrm = ax.Left;
                    double v1 = c1.Pts.Min(p => p.Dot(ax)), v2 = c1.Pts.Max(p => p.Dot(ax));
                    double n1 = c1.Pts.Min(p => p.Dot(nrm)), n2 = c1.Pts.Max(p => p.Dot(nrm));
                    var u1 = c2.Pts.Min(p => p.Dot(ax)); var u2 = c2.Pts.Max(p => p.Dot(ax));
                    var mv1 = c2.Pts.Min(p => p.Dot(nrm)); var mv2 = c2.Pts.Max(p => p.Dot(nrm));
                    // ov..ow is the shared run along ax. outerV is the lower upper face and innerV
                    // the higher lower face, so c1 spanning 0..10 and c2 spanning 30..40 across
                    // nrm give width 20; overlapping columns give a negative width and are
                    // skipped.
                    var ov = System.Math.Max(v1, u1); var ow = System.Math.Min(v2, u2);
                    var outerV = System.Math.Min(n2, mv2); var innerV = System.Math.Max(n1, mv1);
                    var width = innerV - outerV;
                    // Requires a shared run over 50·s and a gap in (2·s, 200·s].
                    if (ow - ov <= 50.0 * s || width <= 2.0 * s || width > 200.0 * s) continue;
                    var mid = 0.5 * (ov + ow);
                    // Both gap faces are probed at the middle of the shared run with a 3·s
                    // tolerance.
                    if (!(SourceOn(ax, outerV, mid, src, srcGrid, 3.0 * s) && SourceOn(ax, innerV, mid, src, srcGrid, 3.0 * s))) continue;
                    var pts = new List<P> { ax * ov + nrm * outerV, ax * ow + nrm * outerV,
                        ax * ow + nrm * innerV, ax * ov + nrm * innerV };
                    res.Add(new Joint { Pts = G.Ccw(pts), Box = Box.Of(pts) });
                }
            }
        return res;
    }

    static bool SourceOn(P ax, double off, double mid, List<Seg> src, Grid grid, double tol)
    {
        var nrm = ax.Left;
        var q = ax * mid + nrm * off;
        // Only straight segments parallel to ax within DirTol and within tol of q count.
        foreach (int i in grid.Query(new Box(q.X - tol, q.Y - tol, q.X + tol, q.Y + tol)))
        {
            var g = src[i];
            if (g.IsArc || G.DirDiff(g.U.Angle, ax.Angle) > DirTol) continue;
            if (G.SegDist(q, g.A, g.B) <= tol) return true;
        }
        return false;
    }
}
