using System;
using System.Collections.Generic;
using System.Linq;
using QuadaTra.Geo;
using Xunit;

/// <summary>The geometry engine (QuadaTra.Geo) on shapes drawn in millimetres (s = 1), small enough to check by hand.</summary>
public class GeoTests
{
    /// <summary>
    /// Layer defaults to 0, which the Plasa test maps to beam lines; the last argument is null for
    /// every line drawn here.
    /// </summary>
    static Seg L(double x0, double y0, double x1, double y1, int layer = 0) => Seg.Line(new P(x0, y0), new P(x1, y1), layer, null);
    /// <summary>
    /// Pairs a flat list of coordinates into points; an odd last value has no partner and is
    /// dropped by the integer division.
    /// </summary>
    static List<P> Ring(params double[] xy) => Enumerable.Range(0, xy.Length / 2).Select(i => new P(xy[2 * i], xy[2 * i + 1])).ToList();
    /// <summary>
    /// Corners go anticlockwise from (x0, y0), with one zero bulge per corner so every side is
    /// straight.
    /// </summary>
    static Shape Rect(double x0, double y0, double x1, double y1) =>
        new Shape { Pts = Ring(x0, y0, x1, y0, x1, y1, x0, y1), Bulges = { 0, 0, 0, 0 } };
    /// <summary>
    /// Fixed order X0, Y0, X1, Y1, so a box can be compared as an array.
    /// </summary>
    static double[] Corners(Box b) => new[] { b.X0, b.Y0, b.X1, b.Y1 };

    // ---------------- the jobs (Closan: in AcadTests, through the LISP entry) ----------------

    [Fact]
    public void EngineFindsABeamBetweenTwoLinesAndCutsItAtAColumn()
    {
        // two lines 250 apart and 6000 long through a 400 x 400 column at the middle; a loose line and a support wall
        var inp = new EngineInput { Mode = Mode.Beam, MaxWidth = 300, S = 1, Window = new Box(-1000, -1000, 7000, 1000) };
        // The pair is 250 apart, within MaxWidth 300. The line at y = 800 is 550 from the nearer
        // one, so it has no partner.
        inp.Segs.AddRange(new[] { L(0, 0, 6000, 0), L(6000, 250, 0, 250), L(0, 800, 1000, 800) });   // one drawn backwards
        // The column spans y -75..325 and so covers the whole band 0..250, which cuts the beam
        // through.
        inp.Supports.Add(Rect(2800, -75, 3200, 325));
        inp.SupportAll.Add(L(-500, -500, 6500, -500));
        var res = Engine.Run(inp);
        // The 6000 run less the 400 column: 0..2800 and 3200..6000.
        Assert.Equal(2, res.Elements.Count);
        var boxes = res.Elements.Select(e => Box.Of(e.Pts)).OrderBy(b => b.X0).ToList();
        Assert.Equal(new[] { 0.0, 0, 2800, 250 }, Corners(boxes[0]));
        Assert.Equal(new[] { 3200.0, 0, 6000, 250 }, Corners(boxes[1]));
        Assert.All(res.Elements, e => { Assert.Equal(250, e.Width, 6); Assert.False(e.Curved); Assert.False(e.Suspect); });
        // Width 250 is counted twice, once for each piece.
        Assert.Equal(new KeyValuePair<double, double>(250, 2), Assert.Single(res.Widths));
        Assert.Equal(new[] { 2800.0, -75, 3200, 325 }, Corners(Box.Of(Assert.Single(res.Columns))));
        // The unpaired line goes to Review, not to an element.
        Assert.Equal(800, Assert.Single(res.Review).A.Y);
        // The support wall is kept as a line; index 1 is its end point.
        Assert.Equal(new P(6500, -500), Assert.Single(res.SupportLines)[1]);
    }

    [Fact]
    public void EngineJoinsAWallAcrossItsMarkedDoor()
    {
        // a 200 mm wall with a 900 mm door gap (jambs drawn), a line drawn in the gap as its marker
        var inp = new EngineInput { Mode = Mode.Wall, MaxWidth = 300, S = 1, Window = new Box(-1000, -1000, 6000, 1000), FirstOpeningId = 7 };
        // The two parts are closed by jambs at x = 2000 and x = 2900, leaving a 900 gap between
        // them.
        inp.Segs.AddRange(new[] { L(0, 0, 2000, 0), L(0, 200, 2000, 200), L(2000, 0, 2000, 200), L(2900, 0, 5000, 0), L(2900, 200, 5000, 200), L(2900, 0, 2900, 200) });
        // The marker box lies inside the gap, clear of both jambs, and its handle is carried onto
        // the opening.
        inp.Openings.Add(new OpeningItem { Box = new Box(2050, 50, 2850, 150), Handle = "2A" });
        var res = Engine.Run(inp);
        var e = Assert.Single(res.Elements);
        Assert.Equal(new[] { 0.0, 0, 5000, 200 }, Corners(Box.Of(e.Pts)));
        var op = Assert.Single(e.Openings);
        // Opening ids are counted from FirstOpeningId.
        Assert.Equal(7, op.Id);
        // The opening runs along the wall's centre line (y = 100), from jamb to jamb.
        Assert.Equal(new[] { 2000.0, 100, 2900, 100 }, Corners(Box.Of(op.P0, op.P1)));
        Assert.Equal(new[] { "2A" }, op.Handles);
        Assert.Empty(res.Review);
    }

    [Fact]
    public void PlasaSplitsASlabBetweenBeamsAndFindsAnXMarkedOpening()
    {
        // layer kinds: 0 beam lines, 2 slab boundary, 3 other lines. An 8000 x 6000 slab, a 250 mm beam drawn with
        // two lines across it, and a 1000 x 1000 opening with an X in the lower part.
        var inp = new PlasaInput { S = 1, MaxWidth = 400, Window = new Box(-1000, -1000, 9000, 7000), LayerKind = { 0, 1, 2, 3 } };
        // LayerKind {0, 1, 2, 3} gives each layer the kind of its own index, so the layer argument
        // here is the kind.
        inp.Segs.AddRange(new[] { L(0, 0, 8000, 0, 2), L(8000, 0, 8000, 6000, 2), L(8000, 6000, 0, 6000, 2), L(0, 6000, 0, 0, 2) });
        // The two beam lines are 250 apart, within MaxWidth 400.
        inp.Segs.AddRange(new[] { L(0, 2900, 8000, 2900, 0), L(0, 3150, 8000, 3150, 0) });
        inp.Segs.AddRange(new[] { L(1000, 1000, 2000, 1000, 2), L(2000, 1000, 2000, 2000, 2), L(2000, 2000, 1000, 2000, 2), L(1000, 2000, 1000, 1000, 2) });
        // The X of kind-3 lines marks the kind-2 square as an opening, not a slab.
        inp.Segs.AddRange(new[] { L(1000, 1000, 2000, 2000, 3), L(1000, 2000, 2000, 1000, 3) });
        var res = Plasa.Run(inp);
        Assert.Equal(1, res.Stats["beams closed from lines (band engine)"]);
        // Sorted from the top down, so groups[0] is the part above the beam.
        var groups = res.Slabs.GroupBy(p => p.Group).OrderByDescending(g => Box.Of(g.First().Pts).Y1).ToList();
        Assert.Equal(2, groups.Count);
        Assert.Equal(new[] { 0.0, 3150, 8000, 6000 }, Corners(Box.Of(Assert.Single(groups[0]).Pts)));
        // 6000 - 3150 = 2850 high by 8000 wide.
        Assert.Equal(8000 * 2850, groups[0].Single().Area, 3);
        // Summed because the part with the hole may come back in several pieces.
        Assert.Equal(8000 * 2900 - 1000 * 1000, groups[1].Sum(p => p.Area), 3);   // cut round its hole
        var op = Assert.Single(res.Openings);
        Assert.Equal("OPENING", op.Kind);
        Assert.Equal(new[] { 1000.0, 1000, 2000, 2000 }, Corners(Box.Of(op.Pts)));
        Assert.Equal(1000000, op.Area, 3);
    }

    // ---------------- the rules they rest on ----------------

    [Fact]
    public void CleanMergesOverlapsAndKeepsGapsApart()
    {
        var segs = new List<Seg>
        {
            L(0, 0, 1000, 0), L(2000, 0, 800, 0),            // overlapping, one drawn backwards: 0..2000
            L(2100, 0, 3000, 0),                               // 100 further on: its own piece
            L(0, 300, 1000, 300),                              // parallel, another line
            L(5000, 5000, 5000.5, 5000),                       // shorter than s: dropped
            L(20000, 0, 21000, 0),                             // outside the window: dropped
            Seg.Arc(new P(0, 0), 500, 0, Math.PI / 2, 0, "a1"), Seg.Arc(new P(0, 0), 500, Math.PI / 2, Math.PI / 2, 0, "a2"),
        };
        int merged;
        // The third argument is s = 1; segments shorter than it are dropped.
        var res = Clean.Run(segs, new Box(-1000, -1000, 10000, 10000), 1, out merged);
        // Two merges: the overlapping lines, and the two quarter arcs on one centre and radius
        // joined end to end.
        Assert.Equal(2, merged);
        var lines = res.Where(g => !g.IsArc).Select(g => Corners(g.Box)).OrderBy(b => b[1]).ThenBy(b => b[0]).ToList();
        Assert.Equal(new[] { new[] { 0.0, 0, 2000, 0 }, new[] { 2100.0, 0, 3000, 0 }, new[] { 0.0, 300, 1000, 300 } }, lines);
        var arc = Assert.Single(res, g => g.IsArc);
        // The two quarter arcs become one sweep of pi.
        Assert.Equal(Math.PI, arc.Sweep, 9);
        // Ids are given afresh as 0..Count-1 in output order.
        Assert.Equal(Enumerable.Range(0, res.Count), res.Select(g => g.Id));
    }

    [Fact]
    public void ClipCutsSplitsAndMeasuresPolygons()
    {
        var sq = Ring(0, 0, 100, 0, 100, 100, 0, 100);
        // a strip across the square leaves two parts, a hole inside it leaves convex parts round the hole
        var across = Clip.Minus(sq, Ring(40, -10, 60, -10, 60, 110, 40, 110), new P(1, 0), 1e-6);
        Assert.Equal(2, across.Count);
        Assert.Equal(new[] { 4000.0, 4000 }, across.Select(r => Math.Round(Math.Abs(G.PolyArea(r)), 6)));
        var round = Clip.Minus(sq, Ring(40, 40, 60, 40, 60, 60, 40, 60), new P(1, 0), 1e-6);
        // 10000 - 20 x 20 = 9600. The hole cannot stay inside one convex part, so the area is
        // split round it.
        Assert.Equal(9600, round.Sum(r => Math.Abs(G.PolyArea(r))), 6);
        Assert.All(round, r => Assert.True(G.IsConvex(r, 1e-9)));
        // The squares overlap in 50 x 50 = 2500.
        Assert.Equal(2500, Clip.OverlapArea(sq, Ring(50, 50, 150, 50, 150, 150, 50, 150)), 6);
        Assert.False(Clip.Overlap(sq, Ring(100, 0, 200, 0, 200, 100, 100, 100), 1e-6));   // touching only
        // an L of 30000 mm2 in convex parts
        var parts = Clip.ConvexParts(Ring(0, 0, 200, 0, 200, 100, 100, 100, 100, 200, 0, 200), 1e-6);
        Assert.Equal(2, parts.Count);
        Assert.Equal(30000, parts.Sum(r => Math.Abs(G.PolyArea(r))), 6);
        Assert.All(parts, r => Assert.True(G.IsConvex(r, 1e-9)));
        // a 300 x 50 bar turned by 30 degrees is 50 wide
        P u = P.Polar(Math.PI / 6, 1), v = u.Left;
        // The minimum width is the shorter side whatever the rotation.
        Assert.Equal(50, Clip.MinWidth(new List<P> { new P(0, 0), u * 300, u * 300 + v * 50, v * 50 }), 6);
    }

    [Fact]
    public void GridQueryFindsTheBoxesThatHit()
    {
        var g = new Grid(7, 3, 3);
        g.Add(new Box(0, 0, 10, 10));
        g.Add(new Box(10, 10, 20, 20));                 // touches the first at a corner
        g.Add(new Box(100, 100, 110, 110));
        g.Add(new Box(-1e6, -1e6, 1e6, 1e6));           // far larger than the cells
        g.Add(new Box(-50, -50, -40, -40));
        var q = g.Query(new Box(5, 5, 10, 10));
        // Hits come back as insertion indices in ascending order. Box 1 only touches the query at
        // (10, 10) and still counts.
        Assert.Equal(new[] { 0, 1, 3 }, q);
        // Query returns a list the caller owns; removing from it leaves the grid unchanged.
        q.Remove(3);
        Assert.Equal(new[] { 0, 1, 3 }, g.Query(new Box(5, 5, 10, 10)));
        // A zero-size box, a single point, still finds the boxes that contain it.
        Assert.Equal(new[] { 3, 4 }, g.Query(new Box(-45, -45, -45, -45)));
        // Box 2 is met only along its lower edge, y = 100.
        Assert.Equal(new[] { 2, 3 }, g.Query(new Box(-500, 90, 500, 100)));
    }

    [Fact]
    public void BulgesMakeArcsOnTheirSide()
    {
        // bulge 1 is a half circle turning anticlockwise from p to q (below p->q), -1 clockwise (above)
        var ccw = Seg.Bulge(new P(0, 0), new P(100, 0), 1);
        Assert.True(ccw.IsArc);
        Assert.Equal(50, ccw.R, 9);
        // The centre is the chord's midpoint, with radius half the chord: (50, 0), r = 50.
        Assert.Equal(0, ccw.C.Dist(new P(50, 0)), 9);
        Assert.Equal(new[] { 0.0, -50, 100, 0 }, Corners(ccw.Box).Select(x => Math.Round(x, 9)));
        Assert.Equal(0, ccw.A.Dist(new P(0, 0)), 9);
        var cw = Seg.Bulge(new P(0, 0), new P(100, 0), -1);
        Assert.Equal(new[] { 0.0, 0, 100, 50 }, Corners(cw.Box).Select(x => Math.Round(x, 9)));
        // Half a circle of radius 50: 50 pi, about 157.08.
        Assert.Equal(50 * Math.PI, cw.L, 9);
        Assert.False(Seg.Bulge(new P(0, 0), new P(100, 0), 0).IsArc);
        // a 100 x 100 square with its lower side bulged out, and with it bulged in
        Func<double, double> area = b => G.PolyArea(new Shape { Pts = Ring(0, 0, 100, 0, 100, 100, 0, 100), Bulges = { b, 0, 0, 0 } }.Polygon(0.01));
        // 10000 + pi x 2500 / 2 is about 13927. The chords lie inside the arc, so the polygon
        // comes out slightly under it.
        Assert.InRange(area(1), 10000 + Math.PI * 2500 / 2 - 2, 10000 + Math.PI * 2500 / 2);   // chords within 0.01
        // Bulged in, the chords cut less away than the arc does, so the area lands slightly over.
        Assert.InRange(area(-1), 10000 - Math.PI * 2500 / 2, 10000 - Math.PI * 2500 / 2 + 2);
        var circle = new Shape { IsCircle = true, C = new P(10, 10), R = 100 }.Polygon(0.01);
        // pi x 100^2 is about 31416; the inscribed polygon falls just short of it.
        Assert.InRange(G.PolyArea(circle), 0.999 * Math.PI * 10000, Math.PI * 10000);
        // The polygon is not closed by repeating its first point.
        Assert.NotEqual(circle[0], circle[circle.Count - 1]);
    }
}
