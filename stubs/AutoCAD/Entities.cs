// Stand-in for AutoCAD's entities (acdbmgd: Entity, Curve, Line, Arc, Circle, Polyline, BlockReference, texts and
// the kinds the plug-in only tells apart): not the real AutoCAD API. Lines, arcs, circles and lightweight polylines
// (with bulges) have real lengths, points and extents, all in the XY plane; a block reference explodes into
// copies of its block's entities moved to its position and rotation.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Extents of an entity.</summary>
    public partial struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        internal static Extents3d Of(IEnumerable<Point3d> pts)
        {
            var list = pts.ToList();
            var e = new Extents3d(list[0], list[0]);
            foreach (var p in list) e.AddPoint(p);
            return e;
        }
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    /// <summary>Move by a block reference: p -> position + rotate(p - origin).</summary>
    internal struct Xf
    {
        public Point3d Origin, Position; public double Rotation;
        public Point3d Map(Point3d p)
        {
            double x = p.X - Origin.X, y = p.Y - Origin.Y, c = Math.Cos(Rotation), s = Math.Sin(Rotation);
            return new Point3d(Position.X + x * c - y * s, Position.Y + x * s + y * c, Position.Z + p.Z - Origin.Z);
        }
        public Point2d Map(Point2d p) { var q = Map(new Point3d(p.X, p.Y, 0)); return new Point2d(q.X, q.Y); }
    }

    public abstract partial class Entity : DBObject
    {
        internal BlockTableRecord OwnerSpace;
        public string Layer { get; set; } = "0";

        /// <summary>The extents; AutoCAD throws for an entity without geometry.</summary>
        public virtual Extents3d GeometricExtents => throw new InvalidOperationException("eInvalidExtents");

        /// <summary>The simpler entities this one is made of; AutoCAD throws for those that do not explode.</summary>
        public virtual void Explode(DBObjectCollection entitySet) => throw new InvalidOperationException("eNotApplicable");

        /// <summary>A copy that is not in any database, moved by a block reference.</summary>
        internal virtual Entity Moved(Xf xf)
        {
            var e = (Entity)MemberwiseClone();
            e.Db = null; e.OwnerSpace = null; e.Handle = default(Handle); e.IsErased = false;
            e.xdata = new List<TypedValue>(xdata);
            return e;
        }
    }

    public abstract partial class Curve : Entity
    {
        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }
        public abstract double StartParam { get; }
        public abstract double EndParam { get; }
        public abstract double GetDistanceAtParameter(double value);
        public abstract Point3d GetPointAtParameter(double value);
        public abstract Point3d GetPointAtDist(double value);
    }

    public partial class Line : Curve
    {
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { StartPoint = pointer1; EndPoint = pointer2; }
        /// <summary>
        /// Both points are get-only here and set only by the constructor, while AutoCAD's Line lets
        /// both be set; the parameterless constructor leaves both at the origin.
        /// </summary>
        public override Point3d StartPoint { get; }
        public override Point3d EndPoint { get; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public override double StartParam => 0;
        public override double EndParam => Length;
        public override double GetDistanceAtParameter(double value) => value;
        public override Point3d GetPointAtParameter(double value) => GetPointAtDist(value);
        public override Point3d GetPointAtDist(double value)
        {
            double t = Length > 0 ? value / Length : 0;
            return new Point3d(StartPoint.X + (EndPoint.X - StartPoint.X) * t, StartPoint.Y + (EndPoint.Y - StartPoint.Y) * t, StartPoint.Z + (EndPoint.Z - StartPoint.Z) * t);
        }
        public override Extents3d GeometricExtents => Extents3d.Of(new[] { StartPoint, EndPoint });
        internal override Entity Moved(Xf xf) => Copy(base.Moved(xf), new Line(xf.Map(StartPoint), xf.Map(EndPoint)));
        internal static Entity Copy(Entity from, Entity to) { to.Layer = from.Layer; to.xdata = from.xdata; return to; }
    }

    /// <summary>Counter-clockwise circular arc; its parameter is the angle.</summary>
    public partial class Arc : Curve
    {
        public Arc(Point3d center, double radius, double startAngle, double endAngle)
        { Center = center; Radius = radius; StartAngle = startAngle; end = Norm(endAngle); }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        /// <summary>
        /// AutoCAD's Arc also has a settable EndAngle. This stub exposes only the start angle, the
        /// end being fixed by the constructor; both are kept in 0..2π.
        /// </summary>
        public double StartAngle { get => start; set => start = Norm(value); }
        private double start, end;
        internal static double Norm(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
        public double TotalAngle { get { double s = end - start; return s <= 0 ? s + 2 * Math.PI : s; } }
        public double Length => Radius * TotalAngle;
        internal Point3d At(double a) => new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z);
        public override Point3d StartPoint => At(start);
        public override Point3d EndPoint => At(end);
        public override double StartParam => start;
        public override double EndParam => start + TotalAngle;
        public override double GetDistanceAtParameter(double value) => Radius * (value - start);
        public override Point3d GetPointAtParameter(double value) => At(value);
        public override Point3d GetPointAtDist(double value) => At(start + value / Radius);
        public override Extents3d GeometricExtents
        {
            get
            {
                var pts = new List<Point3d> { StartPoint, EndPoint };
                for (int k = 0; k < 4; k++) if (Norm(k * Math.PI / 2 - start) <= TotalAngle) pts.Add(At(k * Math.PI / 2));
                return Extents3d.Of(pts);
            }
        }
        internal override Entity Moved(Xf xf) => Line.Copy(this, new Arc(xf.Map(Center), Radius, start + xf.Rotation, end + xf.Rotation));
    }

    /// <summary>Circle; its parameter is the angle from the X axis.</summary>
    public partial class Circle : Curve
    {
        public Circle() { }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        private Point3d At(double a) => new Point3d(Center.X + Radius * Math.Cos(a), Center.Y + Radius * Math.Sin(a), Center.Z);
        public override Point3d StartPoint => At(0);
        public override Point3d EndPoint => At(0);
        public override double StartParam => 0;
        public override double EndParam => 2 * Math.PI;
        public override double GetDistanceAtParameter(double value) => Radius * value;
        public override Point3d GetPointAtParameter(double value) => At(value);
        public override Point3d GetPointAtDist(double value) => At(value / Radius);
        public override Extents3d GeometricExtents => new Extents3d(
            new Point3d(Center.X - Radius, Center.Y - Radius, Center.Z), new Point3d(Center.X + Radius, Center.Y + Radius, Center.Z));
        internal override Entity Moved(Xf xf) => Line.Copy(this, new Circle { Center = xf.Map(Center), Radius = Radius });
    }

    /// <summary>Lightweight polyline: vertices with bulges (tan of a quarter of the arc's sweep, positive counter-clockwise);
    /// its parameter is the vertex index plus the fraction of the segment.</summary>
    public partial class Polyline : Curve
    {
        private readonly List<Point2d> pts = new List<Point2d>();
        private readonly List<double> bulges = new List<double>();
        public Polyline() { }
        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public int NumberOfVertices => pts.Count;
        /// <summary>
        /// startWidth and endWidth are dropped. AutoCAD stores a width per vertex, while this stub
        /// keeps only the point and bulge, so widths cannot be read back.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        { pts.Insert(index, pt); bulges.Insert(index, bulge); }
        public Point2d GetPoint2dAt(int index) => pts[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(pts[index].X, pts[index].Y, Elevation);
        public double GetBulgeAt(int index) => bulges[index];
        private int Segments => pts.Count < 2 ? 0 : Closed ? pts.Count : pts.Count - 1;

        /// <summary>Segment i as centre, radius, start angle and signed sweep (radius 0: a straight segment).</summary>
        private void Seg(int i, out Point2d p0, out Point2d p1, out Point2d c, out double r, out double a0, out double sweep)
        {
            p0 = pts[i]; p1 = pts[(i + 1) % pts.Count];
            double b = bulges[i], d = p0.GetDistanceTo(p1);
            c = p0; r = 0; a0 = 0; sweep = 0;
            if (Math.Abs(b) < 1e-12 || d < 1e-12) return;
            sweep = 4 * Math.Atan(b);
            double half = d / 2, h = half * (1 - b * b) / (2 * b);       // signed distance of the centre left of p0->p1
            double ux = (p1.X - p0.X) / d, uy = (p1.Y - p0.Y) / d;
            c = new Point2d((p0.X + p1.X) / 2 - uy * h, (p0.Y + p1.Y) / 2 + ux * h);
            r = half * (1 + b * b) / (2 * Math.Abs(b));
            a0 = Math.Atan2(p0.Y - c.Y, p0.X - c.X);
        }
        private double SegLength(int i)
        {
            Seg(i, out var p0, out var p1, out _, out double r, out _, out double sweep);
            return r == 0 ? p0.GetDistanceTo(p1) : r * Math.Abs(sweep);
        }
        private Point3d SegPoint(int i, double t)
        {
            Seg(i, out var p0, out var p1, out var c, out double r, out double a0, out double sweep);
            if (r == 0) return new Point3d(p0.X + (p1.X - p0.X) * t, p0.Y + (p1.Y - p0.Y) * t, Elevation);
            double a = a0 + sweep * t;
            return new Point3d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a), Elevation);
        }
        public double Length { get { double l = 0; for (int i = 0; i < Segments; i++) l += SegLength(i); return l; } }
        public override Point3d StartPoint => GetPoint3dAt(0);
        public override Point3d EndPoint => Closed ? GetPoint3dAt(0) : GetPoint3dAt(pts.Count - 1);
        public override double StartParam => 0;
        public override double EndParam => Segments;
        public override double GetDistanceAtParameter(double value)
        {
            double l = 0; int i = 0;
            for (; i < Segments && i + 1 <= value; i++) l += SegLength(i);
            if (i < Segments) l += SegLength(i) * (value - i);
            return l;
        }
        public override Point3d GetPointAtParameter(double value)
        {
            int i = Math.Min((int)Math.Floor(value), Segments - 1);
            return SegPoint(i, value - i);
        }
        public override Point3d GetPointAtDist(double value)
        {
            for (int i = 0; i < Segments; i++)
            {
                double l = SegLength(i);
                if (value <= l || i == Segments - 1) return SegPoint(i, l > 0 ? Math.Min(1, value / l) : 0);
                value -= l;
            }
            return StartPoint;
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var list = pts.Select(p => new Point3d(p.X, p.Y, Elevation)).ToList();
                for (int i = 0; i < Segments; i++)
                {
                    Seg(i, out _, out _, out var c, out double r, out double a0, out double sweep);
                    if (r == 0) continue;
                    for (int k = 0; k < 4; k++)
                    {
                        double ax = k * Math.PI / 2;
                        double d = sweep > 0 ? Arc.Norm(ax - a0) : Arc.Norm(a0 - ax);
                        if (d <= Math.Abs(sweep)) list.Add(new Point3d(c.X + r * Math.Cos(ax), c.Y + r * Math.Sin(ax), Elevation));
                    }
                }
                return Extents3d.Of(list);
            }
        }
        /// <summary>A line or an arc for each segment.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < Segments; i++)
            {
                Seg(i, out var p0, out var p1, out var c, out double r, out double a0, out double sweep);
                Entity e = r == 0
                    ? new Line(new Point3d(p0.X, p0.Y, Elevation), new Point3d(p1.X, p1.Y, Elevation))
                    : sweep > 0 ? new Arc(new Point3d(c.X, c.Y, Elevation), r, a0, a0 + sweep) : new Arc(new Point3d(c.X, c.Y, Elevation), r, a0 + sweep, a0);
                entitySet.Add(Line.Copy(this, e));
            }
        }
        internal override Entity Moved(Xf xf)
        {
            var p = new Polyline { Closed = Closed, Elevation = Elevation };
            for (int i = 0; i < pts.Count; i++) p.AddVertexAt(i, xf.Map(pts[i]), bulges[i], 0, 0);
            return Line.Copy(this, p);
        }
    }

    /// <summary>Only told apart by the plug-in; no geometry here.</summary>
    public partial class Spline : Curve
    {
        /// <summary>
        /// Every geometric member of this stub throws eNotImplementedYet, and its extents throw
        /// through Entity, while AutoCAD's Spline has a real curve; only StartParam answers.
        /// </summary>
        public override Point3d StartPoint => throw new InvalidOperationException("eNotImplementedYet");
        public override Point3d EndPoint => throw new InvalidOperationException("eNotImplementedYet");
        public override double StartParam => 0;
        public override double EndParam => throw new InvalidOperationException("eNotImplementedYet");
        public override double GetDistanceAtParameter(double value) => throw new InvalidOperationException("eNotImplementedYet");
        public override Point3d GetPointAtParameter(double value) => throw new InvalidOperationException("eNotImplementedYet");
        public override Point3d GetPointAtDist(double value) => throw new InvalidOperationException("eNotImplementedYet");
    }

    /// <summary>Only told apart by the plug-in; no geometry here.</summary>
    public partial class Mline : Entity { }
    /// <summary>Only told apart by the plug-in; no geometry here.</summary>
    public partial class Region : Entity { }
    /// <summary>Only told apart by the plug-in; no geometry here.</summary>
    public partial class Hatch : Entity { }
    /// <summary>Only told apart by the plug-in; no geometry here.</summary>
    public abstract partial class Dimension : Entity { }

    /// <summary>Single-line text; its extents are taken as 0.8 x height per character.</summary>
    public partial class DBText : Entity
    {
        public Point3d Position { get; set; }
        public string TextString { get; set; } = "";
        public double Height { get; set; } = 2.5;
        public override Extents3d GeometricExtents => new Extents3d(Position,
            new Point3d(Position.X + 0.8 * Height * Math.Max(1, TextString.Length), Position.Y + Height, Position.Z));
        internal override Entity Moved(Xf xf) { var t = (DBText)base.Moved(xf); t.Position = xf.Map(Position); return t; }
    }

    public partial class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
    }

    public partial class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
    }

    /// <summary>Multi-line text (the reader only tells it apart).</summary>
    public partial class MText : Entity { }

    /// <summary>An insert of a block definition at a position with a rotation (scale 1).</summary>
    public partial class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public ObjectId BlockTableRecord { get; }
        public string Name => (BlockTableRecord.Obj as BlockTableRecord)?.Name;
        private Xf Xf => new Xf { Origin = ((BlockTableRecord)BlockTableRecord.Obj).Origin, Position = Position, Rotation = Rotation };

        public override void Explode(DBObjectCollection entitySet)
        {
            var btr = (BlockTableRecord)BlockTableRecord.Obj;
            var xf = Xf;
            foreach (var e in btr.Entities.Where(x => !x.IsErased).ToList()) entitySet.Add(e.Moved(xf));
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var parts = new DBObjectCollection();
                Explode(parts);
                Extents3d? all = null;
                foreach (Entity e in parts)
                {
                    Extents3d x;
                    try { x = e.GeometricExtents; } catch (InvalidOperationException) { continue; }
                    if (all == null) all = x; else { var a = all.Value; a.AddExtents(x); all = a; }
                }
                if (all == null) throw new InvalidOperationException("eInvalidExtents");
                return all.Value;
            }
        }
        internal override Entity Moved(Xf xf)
        {
            var b = new BlockReference(xf.Map(Position), BlockTableRecord) { Rotation = Rotation + xf.Rotation };
            return Line.Copy(this, b);
        }
    }
}
