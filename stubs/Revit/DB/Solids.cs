// Stand-in for Revit's API (Autodesk.Revit.DB solids, faces and geometry): not the real Revit.
// Solids are made by extrusion and combined by the boolean operations; their volume, centroid, box and
// faces are worked out from the convex pieces they are held as (see Polyhedra.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract partial class GeometryObject
    {
    }

    public partial class Options
    {
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        public View View { get; set; }
    }

    /// <summary>The geometry of an element: its solids.</summary>
    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        internal readonly List<GeometryObject> Items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { Items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public GeometryElement GetTransformed(Transform transform)
            => new GeometryElement(Items.Select(o => o is Solid s ? SolidUtils.CreateTransformed(s, transform) : o));

        public BoundingBoxXYZ GetBoundingBox() => Solid.BoxOf(Items.OfType<Solid>().SelectMany(s => s.Pieces));
    }

    /// <summary>The geometry of a family instance as its family holds it, placed.</summary>
    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbolGeometry;
        internal GeometryInstance(GeometryElement symbol, Transform transform) { symbolGeometry = symbol; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetInstanceGeometry() => symbolGeometry.GetTransformed(Transform);
    }

    public partial class Solid : GeometryObject
    {
        internal readonly List<ConvexPiece> Pieces;
        private List<Face> faces;

        internal Solid(IEnumerable<ConvexPiece> pieces, List<Face> givenFaces = null)
        {
            Pieces = pieces.Where(p => p != null).ToList();
            faces = givenFaces;
        }

        public double Volume => Pieces.Sum(p => p.Volume());

        public FaceArray Faces
        {
            get
            {
                // Solids made by the boolean operations have no given faces and come here. Their
                // faces are the convex pieces' own faces, less those lying against another piece's
                // opposite face that contains their centroid. So coplanar neighbouring pieces keep
                // separate faces, and a face only partly covered stays whole. Revit gives one face
                // for each bounded surface of the solid.
                if (faces == null) faces = BoundaryFaces();
                return new FaceArray(faces);
            }
        }

        public XYZ ComputeCentroid()
        {
            double total = 0; XYZ c = XYZ.Zero;
            foreach (ConvexPiece p in Pieces)
            {
                XYZ pc = p.Centroid(out double v);
                c += pc * v; total += v;
            }
            if (total <= 0) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The solid has no volume.");
            return c / total;
        }

        public BoundingBoxXYZ GetBoundingBox() => BoxOf(Pieces);

        internal static BoundingBoxXYZ BoxOf(IEnumerable<ConvexPiece> pieces)
        {
            var list = pieces.ToList();
            if (list.Count == 0) return null;
            XYZ min = null, max = null;
            foreach (ConvexPiece p in list)
            {
                p.Box(out XYZ a, out XYZ b);
                min = min == null ? a : new XYZ(Math.Min(min.X, a.X), Math.Min(min.Y, a.Y), Math.Min(min.Z, a.Z));
                max = max == null ? b : new XYZ(Math.Max(max.X, b.X), Math.Max(max.Y, b.Y), Math.Max(max.Z, b.Z));
            }
            return new BoundingBoxXYZ { Min = min, Max = max };
        }

        /// <summary>The faces of the pieces less those two pieces share.</summary>
        private List<Face> BoundaryFaces()
        {
            var r = new List<Face>();
            for (int i = 0; i < Pieces.Count; i++)
                foreach (PolyFace f in Pieces[i].Faces)
                {
                    XYZ c = f.Centroid();
                    bool inner = false;
                    for (int j = 0; j < Pieces.Count && !inner; j++)
                    {
                        if (j == i) continue;
                        foreach (PolyFace g in Pieces[j].Faces)
                            if (g.N.DotProduct(f.N) < -0.9999 && Math.Abs(g.D + f.D) < 1e-7 && Inside(g, c)) { inner = true; break; }
                    }
                    if (!inner) r.Add(new PlanarFace(new List<List<XYZ>> { f.Pts }, f.N));
                }
            return r;
        }

        private static bool Inside(PolyFace g, XYZ p)
        {
            for (int i = 0; i < g.Pts.Count; i++)
            {
                XYZ a = g.Pts[i], b = g.Pts[(i + 1) % g.Pts.Count];
                if ((b - a).CrossProduct(p - a).DotProduct(g.N) < -1e-9) return false;
            }
            return true;
        }

        internal Solid Transformed(Transform t)
            => new Solid(Pieces.Select(p => p.Transformed(t)), faces?.Select(f => f.Transformed(t)).ToList());
    }

    public partial class FaceArray : IEnumerable
    {
        private readonly List<Face> items;
        internal FaceArray(List<Face> list) { items = list; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public abstract partial class Face : GeometryObject
    {
        internal readonly List<List<XYZ>> Loops;   // the first the outer loop
        internal Face(List<List<XYZ>> loops) { Loops = loops; }

        public abstract double Area { get; }

        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var r = new List<CurveLoop>();
            foreach (var loop in Loops)
            {
                var cl = new CurveLoop();
                for (int i = 0; i < loop.Count; i++)
                {
                    XYZ a = loop[i], b = loop[(i + 1) % loop.Count];
                    if (a.DistanceTo(b) < 1e-9) continue;
                    cl.Append(Line.CreateBoundUnchecked(a, b));
                }
                r.Add(cl);
            }
            return r;
        }

        internal abstract Face Transformed(Transform t);
    }

    public partial class PlanarFace : Face
    {
        internal PlanarFace(List<List<XYZ>> loops, XYZ normal) : base(loops) { FaceNormal = normal.Normalize(); }

        public XYZ FaceNormal { get; }
        public XYZ Origin => Loops[0][0];

        public override double Area
        {
            get
            {
                double a = 0;
                for (int k = 0; k < Loops.Count; k++)
                {
                    XYZ s = XYZ.Zero;
                    var l = Loops[k];
                    for (int i = 0; i < l.Count; i++) s += l[i].CrossProduct(l[(i + 1) % l.Count]);
                    double la = Math.Abs(s.DotProduct(FaceNormal)) / 2;
                    a += k == 0 ? la : -la;
                }
                return Math.Max(0, a);
            }
        }

        internal override Face Transformed(Transform t)
            => new PlanarFace(Loops.Select(l => l.Select(t.OfPoint).ToList()).ToList(), t.OfVector(FaceNormal));
    }

    /// <summary>A strip of the round side of an extruded arc (not planar).</summary>
    public partial class CylindricalFace : Face
    {
        internal CylindricalFace(List<List<XYZ>> loops) : base(loops) { }
        public override double Area
        {
            get
            {
                var l = Loops[0];
                XYZ s = XYZ.Zero;
                for (int i = 0; i < l.Count; i++) s += l[i].CrossProduct(l[(i + 1) % l.Count]);
                // This is the area of the flat four-cornered loop between the arc's end points, so
                // it is less than the curved area Revit gives. For example, a quarter circle of
                // radius 1 ft swept 1 ft has a chord of about 1.414 ft, giving about 1.414 sq ft
                // here rather than about 1.571.
                return s.GetLength() / 2;
            }
        }
        internal override Face Transformed(Transform t)
            => new CylindricalFace(Loops.Select(l => l.Select(t.OfPoint).ToList()).ToList());
    }

    public partial class Line
    {
        /// <summary>A line between two points with no check of its length (the edges of faces).</summary>
        internal static Line CreateBoundUnchecked(XYZ a, XYZ b) => new Line(a, b);
    }

    public static partial class GeometryCreationUtilities
    {
        /// <summary>The solid swept by the region of the loops (the first the outer one) along a direction.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("No profile loops.");
            if (extrusionDist <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("extrusionDist", "The extrusion distance must be positive.");
            var loops = profileLoops.Select(l => Polygons.Clean(l.Points())).Where(l => l.Count >= 3).ToList();
            if (loops.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile has no area.");
            // The loop of the largest area is the outer one.
            loops = loops.OrderByDescending(l => Area(l)).ToList();
            XYZ sweep = extrusionDir.Normalize() * extrusionDist;
            return Extrude(loops[0], loops.Skip(1).ToList(), sweep, profileLoops);
        }

        internal static double Area(List<XYZ> l)
        {
            XYZ s = XYZ.Zero;
            for (int i = 0; i < l.Count; i++) s += l[i].CrossProduct(l[(i + 1) % l.Count]);
            return s.GetLength() / 2;
        }

        /// <summary>An outer loop less its holes, swept; its faces are those of the loops.</summary>
        internal static Solid Extrude(List<XYZ> outer, List<List<XYZ>> holes, XYZ sweep, IList<CurveLoop> source = null)
        {
            var pieces = Polygons.ConvexParts(outer).Select(p => ConvexPiece.Prism(p, sweep)).ToList();
            foreach (var h in holes)
            {
                var cutters = Polygons.ConvexParts(h).Select(p => ConvexPiece.Prism(p, sweep)).ToList();
                foreach (ConvexPiece c in cutters)
                    pieces = pieces.SelectMany(p => p.Subtract(c)).ToList();
            }
            // Faces: the two caps with their holes, and a side for each edge.
            XYZ n = ConvexPiece.Normal(outer);
            bool up = n.DotProduct(sweep) > 0;
            var all = new List<List<XYZ>> { outer };
            all.AddRange(holes);
            var faces = new List<Face>
            {
                new PlanarFace(all.Select(l => l.ToList()).ToList(), up ? -n : n),
                new PlanarFace(all.Select(l => l.Select(p => p + sweep).ToList()).ToList(), up ? n : -n),
            };
            var roundEdges = RoundEdges(source);
            for (int k = 0; k < all.Count; k++)
            {
                var l = all[k];
                for (int i = 0; i < l.Count; i++)
                {
                    XYZ a = l[i], b = l[(i + 1) % l.Count];
                    XYZ sn = (b - a).CrossProduct(sweep).Normalize();
                    // The side faces point out of the region: away from the outer loop's inside, into a hole.
                    bool ccw = ConvexPiece.Normal(l).DotProduct(sweep) > 0;
                    if (!ccw) sn = -sn;
                    if (k > 0) sn = -sn;
                    var quad = new List<List<XYZ>> { new List<XYZ> { a, b, b + sweep, a + sweep } };
                    faces.Add(roundEdges.Any(e => OnSegment(e, a) && OnSegment(e, b)) ? (Face)new CylindricalFace(quad) : new PlanarFace(quad, sn));
                }
            }
            return new Solid(pieces, faces);
        }

        private static List<Arc> RoundEdges(IList<CurveLoop> loops)
        {
            var r = new List<Arc>();
            if (loops == null) return r;
            foreach (CurveLoop l in loops) foreach (Curve c in l) if (c is Arc a) r.Add(a);
            return r;
        }

        private static bool OnSegment(Arc a, XYZ p) => Math.Abs(p.DistanceTo(a.Center) - a.Radius) < 1e-6 && a.Project(p, out double d) != null && d < 1e-3;
    }

    public static partial class BooleanOperationsUtils
    {
        public static Solid ExecuteBooleanOperation(Solid solid0, Solid solid1, BooleanOperationsType booleanType)
        {
            if (solid0 == null || solid1 == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("solid");
            switch (booleanType)
            {
                case BooleanOperationsType.Intersect:
                    return new Solid(solid0.Pieces.SelectMany(a => solid1.Pieces.Select(b => a.Intersect(b))));
                case BooleanOperationsType.Difference:
                    return new Solid(Subtract(solid0.Pieces, solid1.Pieces));
                default:
                    return new Solid(solid0.Pieces.Concat(Subtract(solid1.Pieces, solid0.Pieces)));
            }
        }

        internal static List<ConvexPiece> Subtract(IEnumerable<ConvexPiece> from, IEnumerable<ConvexPiece> cutters)
        {
            var pieces = from.ToList();
            foreach (ConvexPiece c in cutters)
                pieces = pieces.SelectMany(p => p.Subtract(c)).ToList();
            return pieces;
        }
    }

    public static partial class SolidUtils
    {
        public static Solid CreateTransformed(Solid solid, Transform transform) => solid.Transformed(transform);
    }
}
