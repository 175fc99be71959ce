using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace SyteNex;

/// <summary>
/// A column as a vertical post at (X, Y), bounded by <see cref="Low"/> and <see cref="High"/>, carrying
/// the levels a beam meets it at.
/// </summary>
internal sealed class AnColumn
{
    public ElementId Id = null!;
    public double X;
    public double Y;
    public double Bottom;
    public double Top;
    public double HalfA;
    public double HalfB;
    public double Angle;
    public double Rotation;
    public bool Anchor;

    /// <summary>
    /// Starts at Bottom and is lowered by Meet when a beam meets below it.
    /// </summary>
    public double Low;

    /// <summary>
    /// Starts at Top and is raised by Meet when a beam meets above it.
    /// </summary>
    public double High;

    /// <summary>
    /// Raw levels while planning. After Plan, only the sorted inner levels remain.
    /// </summary>
    public List<double> Zs = [];

    public double HalfMax => Math.Max(HalfA, HalfB);

}

/// <summary>One beam segment for the joining pass.</summary>
internal sealed class AnBeam
{
    public ElementId Id = null!;
    public XYZ P1 = null!;
    public XYZ P2 = null!;

    /// <summary>
    /// The beam's level comes from P1 alone.
    /// </summary>
    public double Z => P1.Z;

    public double Width;
    public bool Arc;
    public bool Anchor;

    /// <summary>The alignment curve, if any.</summary>
    public Curve? Curve;

    /// <summary>The resolved start and end of the beam's analytical line.</summary>
    public XYZ S = null!;

    public XYZ E = null!;

    /// <summary>
    /// Null unless this end was moved onto a column.
    /// </summary>
    public AnColumn? ColS = null!;

    public AnColumn? ColE = null!;
    public bool MovedS;
    public bool MovedE;

    /// <summary>Intermediate nodes: columns the beam runs past and beams that end on it.</summary>
    public readonly List<XYZ> Inner = [];
}

/// <summary>
/// An opening, as its plan rectangle. A beam end inside one may join a column that lies in the same
/// opening even when it does not touch that column's footprint.
/// </summary>
internal sealed class AnHolder
{
    public double MinX;
    public double MinY;
    public double MaxX;
    public double MaxY;

    public bool Holds(double x, double y, double tol) =>
        x >= MinX - tol && x <= MaxX + tol && y >= MinY - tol && y <= MaxY + tol;
}

/// <summary>
/// Plans the nodes of the analytical structural model from the modeled one: a beam end is moved to the
/// centre of the column it rests on, or to the centre line of the beam it runs into, and a beam whose
/// centre line runs past a column gets a node there.
/// </summary>
internal static class AnalyticalNodes
{
    /// <summary>
    /// Millimetre tolerances converted by RevitKit.Mm into model units.
    /// </summary>
    private static readonly double Tol = RevitKit.Mm(1);
    private static readonly double Same = RevitKit.Mm(5);
    private static readonly double OneLevel = RevitKit.Mm(2);

    /// <summary>How far off a column's face a beam end may lie and still count as on the column.</summary>
    private static readonly double FaceTol = RevitKit.Mm(60);

    /// <summary>How far off a column's side a line may pass and still bear on it.</summary>
    private static readonly double SideTol = RevitKit.Mm(25);

    /// <summary>Smallest crossing sine at which a beam end still joins another beam.</summary>
    private const double MinSin = 0.17;

    /// <summary>How far past its column a beam end inside an opening may lie and still bear on it.</summary>
    private static readonly double Reach = RevitKit.Mm(3_000);

    /// <summary>How far above or below a column's extent a beam may lie and still meet it.</summary>
    private static readonly double Rise = RevitKit.Mm(1_500);

    /// <summary>What <see cref="Plan"/> made, counted for the summary.</summary>
    public sealed class Counts
    {
        public int ToColumn;
        public int Skewed;
        public int ToBeam;
        public int Free;
        public int Through;
        public int Inner;
        public int Stretched;
    }

    /// <summary>
    /// Plans the joining: every straight beam's two ends met onto the columns or beams they bear on,
    /// nodes added where a beam's centre line runs past a column or another beam ends on it, and each
    /// column's levels collected. Nothing is built yet.
    /// </summary>
    public static Counts Plan(List<AnColumn> cols, List<AnBeam> beams, List<AnHolder> holders)
    {
        var n = new Counts();
        foreach (AnColumn c in cols)
        {
            // Reset so Plan can run again on the same objects.
            c.Low = c.Bottom;
            c.High = c.Top;
            c.Zs = [];
        }
        var inBeam = new List<Junction>();

        foreach (AnBeam b in beams)
        {
            // Each pass starts from the modeled ends.
            b.Inner.Clear();
            b.S = b.P1;
            b.E = b.P2;
            b.ColS = b.ColE = null;
            b.MovedS = b.MovedE = false;
            if (b.Arc)
            {
                // Arc beams are left as they are, both ends counted free.
                n.Free += 2;
                continue;
            }
            for (var pass = 0; pass < 2; pass++)
            {
                var atStart = pass == 0;
                XYZ end = atStart ? b.P1 : b.P2;
                XYZ other = atStart ? b.P2 : b.P1;
                var dx = end.X - other.X;
                var dy = end.Y - other.Y;
                var len = Math.Sqrt(dx * dx + dy * dy);
                // An end of a beam under 5 mm long in plan is not joined and is not counted in any
                // tally.
                if (len < Same) continue;
                // Unit direction from the other end out through this end.
                dx /= len;
                dy /= len;

                // A beam end on a column is moved to that column's centre, at the beam's own level.
                var col = ColumnAt(cols, holders, end, dx, dy, len, b.Z);
                if (col != null)
                {
                    var onto = new XYZ(col.X, col.Y, b.Z);
                    if (atStart)
                    {
                        b.S = onto;
                        b.ColS = col;
                        b.MovedS = true;
                    }
                    else
                    {
                        b.E = onto;
                        b.ColE = col;
                        b.MovedE = true;
                    }
                    Meet(col, b.Z);
                    n.ToColumn++;
                    // The column's centre lies off the beam's line.
                    if (Math.Abs((col.X - end.X) * dy - (col.Y - end.Y) * dx) > SideTol) n.Skewed++;
                    continue;
                }
                AnBeam? boundary;
                // Beam joining is tried only when no column was found.
                XYZ? junction = BeamAt(beams, b, end, dx, dy, out boundary);
                if (junction != null)
                {
                    if (atStart)
                    {
                        b.S = junction;
                        b.MovedS = true;
                    }
                    else
                    {
                        b.E = junction;
                        b.MovedE = true;
                    }
                    inBeam.Add(new Junction { Beam = b, AtStart = atStart, On = boundary!, At = junction });
                    n.ToBeam++;
                    continue;
                }
                n.Free++;   // the end meets nothing here
            }
        }

        // A beam whose centre line runs past a column gets a node there. The check is done on the
        // original centre lines.
        foreach (AnBeam b in beams)
        {
            if (b.Arc) continue;
            var dx = b.P2.X - b.P1.X;
            var dy = b.P2.Y - b.P1.Y;
            var len = Math.Sqrt(dx * dx + dy * dy);
            if (len < Same) continue;
            dx /= len;
            dy /= len;
            foreach (AnColumn c in cols)
            {
                // Only columns within Rise of the beam's level are considered.
                if (b.Z < c.Bottom - Rise || b.Z > c.Top + Rise) continue;
                var tx = c.X - b.P1.X;
                var ty = c.Y - b.P1.Y;
                var along = tx * dx + ty * dy;
                var side = Math.Abs(tx * dy - ty * dx);
                // The column must lie clear of both ends by its half size plus 5 mm, and within
                // SideTol of the line.
                if (along <= c.HalfMax + Same || along >= len - c.HalfMax - Same || side > c.HalfMax + SideTol)
                    continue;
                // Its own end column is not in its way.
                if (!ReferenceEquals(c, b.ColS) && !ReferenceEquals(c, b.ColE))
                {
                    var here = new XYZ(c.X, c.Y, b.Z);
                    // No node where an end or an existing inner node already lies within 5 mm.
                    if (!Near(here, b.S) && !Near(here, b.E) && !b.Inner.Any(x => Near(x, here)))
                    {
                        b.Inner.Add(here);
                        Meet(c, b.Z);
                        n.Through++;
                    }
                }
            }
        }

        // A beam end met on another beam near that beam's end column goes to the column's centre;
        // otherwise the point becomes a node on the other beam.
        foreach (Junction j in inBeam)
        {
            AnBeam on = j.On;
            XYZ at = j.At;
            AnColumn? col = null;
            // The start column is tried first. The footprint is grown by the joining beam's half
            // width plus FaceTol.
            if (on.ColS is { } ledS && InFootprint(ledS, at.X, at.Y, j.Beam.Width / 2 + FaceTol)) col = ledS;
            else if (on.ColE is { } ledE && InFootprint(ledE, at.X, at.Y, j.Beam.Width / 2 + FaceTol)) col = ledE;
            if (col != null)
            {
                var onto = new XYZ(col.X, col.Y, j.Beam.Z);
                if (j.AtStart)
                {
                    j.Beam.S = onto;
                    j.Beam.ColS = col;
                }
                else
                {
                    j.Beam.E = onto;
                    j.Beam.ColE = col;
                }
                Meet(col, j.Beam.Z);
                // The end is recounted from beam to column.
                n.ToBeam--;
                n.ToColumn++;
            }
            else if (!Near(at, on.S) && !Near(at, on.E) && !on.Inner.Any(x => Near(x, at)))
            {
                on.Inner.Add(at);
                n.Inner++;
            }
        }

        // Inner nodes ordered from start to end, near duplicates dropped.
        foreach (AnBeam b in beams)
        {
            if (b.Inner.Count < 2) continue;
            XYZ s = b.S;
            XYZ e = b.E;
            var ux = e.X - s.X;
            var uy = e.Y - s.Y;
            // Ordered by projection onto S→E. The direction need not be normalised just to order
            // points.
            List<XYZ> ordered = b.Inner.OrderBy(p => (p.X - s.X) * ux + (p.Y - s.Y) * uy).ToList();
            b.Inner.Clear();
            // Consecutive points within 5 mm collapse to the first one.
            foreach (XYZ p in ordered) if (b.Inner.Count == 0 || !Near(p, b.Inner[b.Inner.Count - 1])) b.Inner.Add(p);
        }

        // Each column's inner levels, sorted, strictly between its bottom and top.
        foreach (AnColumn c in cols)
        {
            // Counts columns whose range was widened more than 1 mm by beams outside it.
            if (c.Low < c.Bottom - Tol || c.High > c.Top + Tol) n.Stretched++;
            var zs = new List<double>();
            foreach (var v in c.Zs.OrderBy(v => v))
            {
                // Levels within 5 mm of Low or High are dropped because Levels adds those two
                // itself.
                if (v <= c.Low + Same || v >= c.High - Same) continue;
                if (zs.Count > 0 && v - zs[zs.Count - 1] <= Same) continue;  // the same level again
                zs.Add(v);
            }
            c.Zs = zs;
        }

        return n;
    }

    /// <summary>The nodes of a beam's analytical line, start to end.</summary>
    public static List<XYZ> Nodes(AnBeam b)
    {
        var nodes = new List<XYZ> { b.S };
        nodes.AddRange(b.Inner);
        nodes.Add(b.E);
        return nodes;
    }

    /// <summary>A column's node levels, bottom to top.</summary>
    public static List<double> Levels(AnColumn c)
    {
        var zs = new List<double> { c.Low };
        zs.AddRange(c.Zs);
        zs.Add(c.High);
        return zs;
    }

    private static void Meet(AnColumn c, double z)
    {
        if (z < c.Low) c.Low = z;
        if (z > c.High) c.High = z;
        c.Zs.Add(z);
    }

    private static bool Near(XYZ a, XYZ b) => a.DistanceTo(b) <= Same;

    /// <summary>Whether a point lies in the column's rotated plan footprint, within a tolerance.</summary>
    private static bool InFootprint(AnColumn c, double x, double y, double tol)
    {
        var X = x - c.X;
        var Y = y - c.Y;
        var cos = Math.Cos(c.Angle);
        var sin = Math.Sin(c.Angle);
        // The offset is rotated into the column's axes, with HalfA along Angle.
        var px = Math.Abs(X * cos + Y * sin);
        var py = Math.Abs(-X * sin + Y * cos);
        return px <= c.HalfA + tol && py <= c.HalfB + tol;
    }

    /// <summary>
    /// The column the beam end sits on, preferring one whose height spans the beam's level, then the one
    /// nearest the end along and across the beam's line.
    /// </summary>
    private static AnColumn? ColumnAt(List<AnColumn> cols, List<AnHolder> holders, XYZ end, double dx, double dy,
        double len, double z)
    {
        AnColumn? best = null;
        var bestScore = double.MaxValue;
        foreach (AnColumn c in cols)
        {
            if (z < c.Bottom - Rise || z > c.Top + Rise) continue;   // outside the column's height
            var tx = c.X - end.X;
            var ty = c.Y - end.Y;
            var along = tx * dx + ty * dy;
            var side = Math.Abs(tx * dy - ty * dx);
            var hm = c.HalfMax;
            // Rejects columns too far off the line, or further behind the end than their half size
            // plus FaceTol, or more than half the beam back.
            if (side > hm + SideTol || along < -(hm + FaceTol) || along < -len / 2) continue;
            var on = InFootprint(c, end.X, end.Y, FaceTol);
            // An opening lets the end join a column up to Reach past it that lies inside the same
            // opening.
            if (!on && along <= Reach)
                foreach (AnHolder h in holders)    // the end and the column in the same opening
                    if (h.Holds(end.X, end.Y, FaceTol) && h.Holds(c.X, c.Y, 0))
                    {
                        on = true;
                        break;
                    }
            if (!on) continue;
            // A column spanning the beam's level wins; then the nearest.
            var score = (z >= c.Bottom - Tol && z <= c.Top + Tol ? 0 : 1_000_000) + Math.Abs(along) + side;
            if (score < bestScore)
            {
                bestScore = score;
                best = c;
            }
        }
        return best;
    }

    private sealed class Junction
    {
        public AnBeam Beam = null!;
        public bool AtStart;
        public AnBeam On = null!;
        public XYZ At = null!;
    }

    /// <summary>The beam the end runs into, with the point on its centre line, or null.</summary>
    private static XYZ? BeamAt(List<AnBeam> beams, AnBeam b, XYZ end, double dx, double dy,
        out AnBeam? hit)
    {
        hit = null;
        XYZ? best = null;
        var bestT = double.MaxValue;
        foreach (AnBeam o in beams)
        {
            if (ReferenceEquals(o, b) || o.Arc) continue;
            if (Math.Abs(o.Z - b.Z) > OneLevel) continue;
            var ox = o.P2.X - o.P1.X;
            var oy = o.P2.Y - o.P1.Y;
            var ol = Math.Sqrt(ox * ox + oy * oy);
            if (ol < Same) continue;
            ox /= ol;
            oy /= ol;
            var den = dx * oy - dy * ox;
            // Crossings with a sine under 0.17, about 10°, count as parallel.
            if (Math.Abs(den) < MinSin) continue;
            var px = o.P1.X - end.X;
            var py = o.P1.Y - end.Y;
            var t = (px * oy - py * ox) / den;          // along the beam being joined, from its end
            var u = (px * dy - py * dx) / den;          // along the boundary
            // Dividing by |den| widens the band for skewed crossings. A sine of 0.5 doubles it.
            var slack = o.Width / 2 / Math.Abs(den) + FaceTol;   // the other beam's half width plus tolerance
            if (t < -slack || t > slack) continue;
            var reach = b.Width / 2 / Math.Abs(den) + FaceTol;
            if (u < -reach || u > ol + reach) continue;
            // The crossing nearest the end wins.
            if (Math.Abs(t) >= bestT) continue;
            bestT = Math.Abs(t);
            // The point lies on this beam's line, at the other beam's level.
            best = new XYZ(end.X + dx * t, end.Y + dy * t, o.Z);
            hit = o;
        }
        return best;
    }
}
