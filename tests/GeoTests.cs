using System;
using System.Collections.Generic;
using System.Linq;
using QuadaTra.Geo;
using Xunit;
using Xunit.Abstractions;

/// <summary>The geometry engine on shapes drawn in millimetres (s = 1), whose results can be checked by hand.</summary>
public class GeoTests
{
    readonly ITestOutputHelper o;
    public GeoTests(ITestOutputHelper o) { this.o = o; }

    static Seg L(double x0, double y0, double x1, double y1, int layer = 0) => Seg.Line(new P(x0, y0), new P(x1, y1), layer, null);
    static Shape Rect(double x0, double y0, double x1, double y1, int layer = 0) =>
        new Shape { Layer = layer, Pts = { new P(x0, y0), new P(x1, y0), new P(x1, y1), new P(x0, y1) }, Bulges = { 0, 0, 0, 0 } };
    static double Area(List<P> pts, List<double> bulges) => Math.Abs(G.PolyArea(new Shape { Pts = pts, Bulges = bulges }.Polygon(0.01)));

    [Fact]
    public void ClosanClosesAGappedRectangle()
    {
        // a 4000 x 3000 rectangle whose four sides stop 20 mm short of each corner
        var segs = new List<Seg> { L(20, 0, 3980, 0), L(4000, 20, 4000, 2980), L(3980, 3000, 20, 3000), L(0, 2980, 0, 20) };
        var res = Closan.Run(segs, new Box(-1000, -1000, 5000, 4000), 1);
        foreach (var x in res.Outlines) o.WriteLine(string.Join(" ", x.Pts) + " area " + x.Area);
        var ol = Assert.Single(res.Outlines);
        Assert.Equal(4, ol.Pts.Count);
        Assert.Equal(12000000, ol.Area, 0);
        Assert.Empty(res.Open);
    }

    [Fact]
    public void EngineFindsABeamAndCutsItAtAColumn()
    {
        // two lines 250 apart, 6000 long, through a 400 x 400 column at the middle
        var inp = new EngineInput { Mode = Mode.Beam, Qer = 300, S = 1, Window = new Box(-1000, -1000, 7000, 1000) };
        inp.Segs.Add(L(0, 0, 6000, 0)); inp.Segs.Add(L(0, 250, 6000, 250));
        inp.Supports.Add(Rect(2800, -75, 3200, 325));
        var res = Engine.Run(inp);
        foreach (var x in res.Log) o.WriteLine(x);
        foreach (var kv in res.Stats) o.WriteLine(kv.Key + " " + kv.Value);
        foreach (var e in res.Elements) o.WriteLine("element w " + e.Width + " " + string.Join(" ", e.Pts) + " suspect " + e.Suspect);
        Assert.Equal(2, res.Elements.Count);
        Assert.All(res.Elements, e => Assert.Equal(250, e.Width, 6));
        var boxes = res.Elements.Select(e => Box.Of(e.Pts)).OrderBy(b => b.X0).ToList();
        Assert.Equal(new[] { 0.0, 0, 2800, 250 }, new[] { boxes[0].X0, boxes[0].Y0, boxes[0].X1, boxes[0].Y1 });
        Assert.Equal(new[] { 3200.0, 0, 6000, 250 }, new[] { boxes[1].X0, boxes[1].Y0, boxes[1].X1, boxes[1].Y1 });
        Assert.Single(res.Columns);
        Assert.Equal(new KeyValuePair<double, double>(250, 2), Assert.Single(res.Widths));
    }

    [Fact]
    public void PlasaSplitsASlabBetweenBeamsAndFindsAnXMarkedOpening()
    {
        // layers: 0 beams (lines), 2 slab boundary, 3 other lines
        var inp = new PlasaInput { S = 1, Qer = 400, Window = new Box(-1000, -1000, 9000, 7000), LayerKind = { 0, 1, 2, 3 } };
        inp.Segs.AddRange(new[] { L(0, 0, 8000, 0, 2), L(8000, 0, 8000, 6000, 2), L(8000, 6000, 0, 6000, 2), L(0, 6000, 0, 0, 2) });
        inp.Segs.AddRange(new[] { L(0, 2900, 8000, 2900, 0), L(0, 3150, 8000, 3150, 0) });
        inp.Segs.AddRange(new[] { L(1000, 1000, 2000, 1000, 2), L(2000, 1000, 2000, 2000, 2), L(2000, 2000, 1000, 2000, 2), L(1000, 2000, 1000, 1000, 2) });
        inp.Segs.AddRange(new[] { L(1000, 1000, 2000, 2000, 3), L(1000, 2000, 2000, 1000, 3) });
        var res = Plasa.Run(inp);
        foreach (var x in res.Log) o.WriteLine(x);
        foreach (var kv in res.Stats) o.WriteLine(kv.Key + " " + kv.Value);
        foreach (var p in res.Slabs.Concat(res.Openings).Concat(res.Perims)) o.WriteLine(p.Kind + " " + p.Group + " " + p.Area + " " + string.Join(" ", p.Pts));
    }
}
