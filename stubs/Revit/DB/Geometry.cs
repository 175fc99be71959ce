// Stand-in for Revit's API (Autodesk.Revit.DB points, transforms, curves and boxes): not the real Revit.
// Lengths are in feet, as in Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or a vector in feet.</summary>
    public partial class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        /// <summary>
        /// Any index other than 0 or 1 gives Z in this stub, unlike Revit, where an index outside 0
        /// to 2 throws.
        /// </summary>
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);

        public XYZ Add(XYZ b) => this + b;
        public XYZ Subtract(XYZ b) => this - b;
        public XYZ Negate() => -this;
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ p) => (this - p).GetLength();
        public double DotProduct(XYZ b) => X * b.X + Y * b.Y + Z * b.Z;
        public XYZ CrossProduct(XYZ b) => new XYZ(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

        public XYZ Normalize()
        {
            double l = GetLength();
            return l < 1e-12 ? new XYZ(0, 0, 0) : this / l;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture,
            "({0:0.#########}, {1:0.#########}, {2:0.#########})", X, Y, Z);
    }

    /// <summary>A rigid transform: an origin and three basis vectors.</summary>
    public partial class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform(XYZ o, XYZ x, XYZ y, XYZ z) { Origin = o; BasisX = x; BasisY = y; BasisZ = z; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>Rotation by angle (radians, right hand) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ u = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            XYZ Rot(XYZ v) => v * c + u.CrossProduct(v) * s + u * (u.DotProduct(v) * t);
            XYZ bx = Rot(XYZ.BasisX), by = Rot(XYZ.BasisY), bz = Rot(XYZ.BasisZ);
            XYZ origin = point - (bx * point.X + by * point.Y + bz * point.Z);
            return new Transform(origin, bx, by, bz);
        }

        public XYZ OfPoint(XYZ p) => Origin + BasisX * p.X + BasisY * p.Y + BasisZ * p.Z;
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

        public Transform Multiply(Transform right)
            => new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform operator *(Transform a, Transform b) => a.Multiply(b);

        public Transform Inverse
        {
            get
            {
                // Orthonormal basis: the inverse rotation is the transpose.
                XYZ x = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                XYZ y = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                XYZ z = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var r = new Transform(XYZ.Zero, x, y, z);
                r.Origin = -r.OfVector(Origin);
                return r;
            }
        }
    }

    /// <summary>A curve: a bound line or arc.</summary>
    public abstract partial class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public virtual bool IsBound => true;
        public abstract double Length { get; }

        /// <summary>The point at a parameter; normalized runs 0..1 from start to end.</summary>
        public abstract XYZ Evaluate(double parameter, bool normalized);

        /// <summary>The tangent (unit) at a normalized parameter.</summary>
        internal abstract XYZ Tangent(double t);

        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateTransformed(Transform transform);
        public abstract Curve CreateReversed();

        public Curve Clone() => CreateTransformed(Transform.Identity);

        /// <summary>Origin the point, BasisX the first derivative (unit when normalized).</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = normalized ? parameter : parameter / Math.Max(Length, 1e-12);
            var tr = Transform.Identity;
            tr.Origin = Evaluate(t, true);
            XYZ d = Tangent(t);
            tr.BasisX = normalized ? d : d * Length;
            // BasisY and BasisZ are always zero in this stub, unlike Revit, where BasisY holds the
            // second derivative at the point.
            tr.BasisY = XYZ.Zero;
            tr.BasisZ = XYZ.Zero;
            return tr;
        }

        /// <summary>
        /// Arcs are measured against their tessellated chords here, so the nearest point and
        /// distance are approximate, unlike Revit, which projects onto the exact curve.
        /// </summary>
        public XYZ Project(XYZ p, out double distance)
        {
            var pts = Tessellate();
            XYZ best = pts[0];
            distance = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                XYZ a = pts[i], b = pts[i + 1], ab = b - a;
                double l2 = ab.DotProduct(ab);
                double t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / l2));
                XYZ q = a + ab * t;
                double d = q.DistanceTo(p);
                if (d < distance) { distance = d; best = q; }
            }
            return best;
        }
    }

    /// <summary>A bound straight line.</summary>
    public partial class Line : Curve
    {
        private readonly XYZ p0, p1;

        private Line(XYZ a, XYZ b) { p0 = a; p1 = b; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new ArgumentNullException();
            if (endpoint1.DistanceTo(endpoint2) < Tolerance.ShortCurve)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException(
                    "Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Origin => p0;
        public XYZ Direction => (p1 - p0).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? p0 : p1;
        public override double Length => p0.DistanceTo(p1);
        public override XYZ Evaluate(double parameter, bool normalized)
        {
            double t = normalized ? parameter : parameter / Length;
            return p0 + (p1 - p0) * t;
        }
        internal override XYZ Tangent(double t) => Direction;
        public override IList<XYZ> Tessellate() => new List<XYZ> { p0, p1 };
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(p0), transform.OfPoint(p1));
        public override Curve CreateReversed() => new Line(p1, p0);
        public override string ToString() => "Line " + p0 + " - " + p1;
    }

    /// <summary>A bound circular arc.</summary>
    public partial class Arc : Curve
    {
        private readonly XYZ xAxis, yAxis;
        private readonly double sweep;

        private Arc(XYZ center, double radius, XYZ x, XYZ y, double sweepAngle)
        {
            Center = center; Radius = radius; xAxis = x; yAxis = y; sweep = sweepAngle;
        }

        /// <summary>The arc from one end through a point on it to the other end.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0, b = pointOnArc, c = end1;
            XYZ ab = b - a, ac = c - a;
            XYZ n = ab.CrossProduct(ac);
            double n2 = n.DotProduct(n);
            if (n2 < 1e-18) throw new Autodesk.Revit.Exceptions.ArgumentException("The points are on one line: no arc goes through them.");
            XYZ toCenter = (n.CrossProduct(ab) * ac.DotProduct(ac) + ac.CrossProduct(n) * ab.DotProduct(ab)) / (2 * n2);
            XYZ center = a + toCenter;
            double r = toCenter.GetLength();
            XYZ normal = n.Normalize();
            XYZ x = (a - center).Normalize();
            XYZ y = normal.CrossProduct(x);
            double Ang(XYZ p) { XYZ v = p - center; double t = Math.Atan2(v.DotProduct(y), v.DotProduct(x)); return t < 0 ? t + 2 * Math.PI : t; }
            double sweepAngle = Ang(c);
            if (Ang(b) > sweepAngle) throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not between the ends of the arc.");
            return new Arc(center, r, x, y, sweepAngle);
        }

        /// <summary>An arc in the plane of two axes, from startAngle to endAngle (radians).</summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            XYZ x = xAxis.Normalize(), y = yAxis.Normalize();
            XYZ sx = x * Math.Cos(startAngle) + y * Math.Sin(startAngle);
            XYZ sy = -x * Math.Sin(startAngle) + y * Math.Cos(startAngle);
            return new Arc(center, radius, sx, sy, endAngle - startAngle);
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ Normal => xAxis.CrossProduct(yAxis);
        public override XYZ GetEndPoint(int index) => Evaluate(index == 0 ? 0 : 1, true);
        public override double Length => Radius * Math.Abs(sweep);
        public override XYZ Evaluate(double parameter, bool normalized)
        {
            // A raw parameter is taken as a length along the arc in this stub, unlike Revit, where
            // an arc's raw parameter is an angle in radians.
            double t = normalized ? parameter * sweep : parameter / Radius;
            return Center + xAxis * (Radius * Math.Cos(t)) + yAxis * (Radius * Math.Sin(t));
        }
        internal override XYZ Tangent(double t)
        {
            double a = t * sweep;
            return (-xAxis * Math.Sin(a) + yAxis * Math.Cos(a)).Normalize() * Math.Sign(sweep == 0 ? 1 : sweep);
        }
        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 32)));
            var pts = new List<XYZ>();
            for (int i = 0; i <= n; i++) pts.Add(Evaluate((double)i / n, true));
            return pts;
        }
        public override Curve CreateTransformed(Transform tr)
            => new Arc(tr.OfPoint(Center), Radius, tr.OfVector(xAxis), tr.OfVector(yAxis), sweep);
        public override Curve CreateReversed()
        {
            XYZ end = GetEndPoint(1) - Center;
            XYZ x = end.Normalize();
            XYZ y = -(Normal.CrossProduct(x));
            return new Arc(Center, Radius, x, y, sweep);
        }
    }

    /// <summary>A chain of curves, closed or open.</summary>
    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();

        public CurveLoop() { }

        public static CurveLoop Create(IList<Curve> list)
        {
            var l = new CurveLoop();
            foreach (Curve c in list) l.Append(c);
            return l;
        }

        public int NumberOfCurves() => curves.Count;

        public void Append(Curve curve)
        {
            if (curve == null) throw new ArgumentNullException(nameof(curve));
            if (curves.Count > 0 && curves[curves.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve does not start where the loop ends.");
            curves.Add(curve);
        }

        public bool IsOpen() => curves.Count == 0
            || curves[0].GetEndPoint(0).DistanceTo(curves[curves.Count - 1].GetEndPoint(1)) > 1e-6;

        public void Flip()
        {
            var rev = curves.Select(c => c.CreateReversed()).Reverse().ToList();
            curves.Clear();
            curves.AddRange(rev);
        }

        public void Transform(Transform transform)
        {
            for (int i = 0; i < curves.Count; i++) curves[i] = curves[i].CreateTransformed(transform);
        }

        /// <summary>True when the loop runs counterclockwise seen from the tip of the normal.</summary>
        public bool IsCounterclockwise(XYZ normal)
        {
            var pts = Points();
            XYZ sum = XYZ.Zero;
            for (int i = 0; i < pts.Count; i++) sum += pts[i].CrossProduct(pts[(i + 1) % pts.Count]);
            return sum.DotProduct(normal) > 0;
        }

        /// <summary>The loop as points (arcs tessellated), the closing point not repeated.</summary>
        internal List<XYZ> Points()
        {
            var pts = new List<XYZ>();
            foreach (Curve c in curves)
            {
                var t = c.Tessellate();
                for (int i = 0; i < t.Count - 1; i++) pts.Add(t[i]);
            }
            if (IsOpen() && curves.Count > 0) pts.Add(curves[curves.Count - 1].GetEndPoint(1));
            return pts;
        }

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A list of curves.</summary>
    public partial class CurveArray : IEnumerable
    {
        internal readonly List<Curve> Items = new List<Curve>();
        public void Append(Curve curve) => Items.Add(curve);
        public bool IsEmpty => Items.Count == 0;
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>A box: Min and Max in the coordinates of its Transform.</summary>
    public partial class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    /// <summary>An axis-aligned box in model coordinates.</summary>
    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            // Each axis is sorted here, so an outline built with a minimum above its maximum is
            // never empty, unlike Revit, which keeps the points as given and reports such an
            // outline as empty.
            MinimumPoint = new XYZ(Math.Min(minimumPoint.X, maximumPoint.X), Math.Min(minimumPoint.Y, maximumPoint.Y), Math.Min(minimumPoint.Z, maximumPoint.Z));
            MaximumPoint = new XYZ(Math.Max(minimumPoint.X, maximumPoint.X), Math.Max(minimumPoint.Y, maximumPoint.Y), Math.Max(minimumPoint.Z, maximumPoint.Z));
        }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public bool Intersects(Outline other, double tolerance)
            => MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance
            && MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance
            && MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;

        public bool Contains(XYZ p, double tolerance)
            => p.X >= MinimumPoint.X - tolerance && p.X <= MaximumPoint.X + tolerance
            && p.Y >= MinimumPoint.Y - tolerance && p.Y <= MaximumPoint.Y + tolerance
            && p.Z >= MinimumPoint.Z - tolerance && p.Z <= MaximumPoint.Z + tolerance;

        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, p.X), Math.Min(MinimumPoint.Y, p.Y), Math.Min(MinimumPoint.Z, p.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, p.X), Math.Max(MaximumPoint.Y, p.Y), Math.Max(MaximumPoint.Z, p.Z));
        }
    }
}
