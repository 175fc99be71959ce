// Stand-in for Revit's API (walls, floors, their types and layers, openings): not the real Revit.
// A wall is its location line swept to its width and height; a floor its sketch swept down by its
// thickness from its top; an opening cuts what it is in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class CompoundStructureLayer
    {
        public CompoundStructureLayer() { }
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        { Width = width; Function = function; MaterialId = materialId ?? ElementId.InvalidElementId; }

        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;

        internal CompoundStructureLayer Copy() => (CompoundStructureLayer)MemberwiseClone();
    }

    /// <summary>The layers of a wall or floor type.</summary>
    public partial class CompoundStructure
    {
        private List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
        private int exteriorShells, interiorShells;

        public static CompoundStructure CreateSingleLayerCompoundStructure(MaterialFunctionAssignment layerFunction, double width, ElementId materialId)
        {
            if (width <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("width", "The width must be positive.");
            var cs = new CompoundStructure();
            cs.layers.Add(new CompoundStructureLayer(width, layerFunction, materialId));
            return cs;
        }

        public int LayerCount => layers.Count;
        public int StructuralMaterialIndex { get; set; } = -1;
        public int EndCap { get; set; }
        public int OpeningWrapping { get; set; }

        public IList<CompoundStructureLayer> GetLayers() => layers.Select(l => l.Copy()).ToList();

        public void SetLayers(IList<CompoundStructureLayer> newLayers)
        {
            layers = newLayers.Select(l => l.Copy()).ToList();
            if (StructuralMaterialIndex >= layers.Count) StructuralMaterialIndex = -1;
        }

        public double GetWidth() => layers.Sum(l => l.Width);
        public int GetFirstCoreLayerIndex() => Math.Min(exteriorShells, Math.Max(0, layers.Count - 1));

        public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers)
        {
            if (shellLayerType == ShellLayerType.Exterior) exteriorShells = numLayers; else interiorShells = numLayers;
        }

        public bool IsValid(Document doc, out IDictionary<int, CompoundStructureError> errMap, out IDictionary<int, int> twoLayerErrorsMap)
        {
            // The two maps always come back empty, and only a missing layer or a width that is not
            // above zero makes the structure invalid in this stub; Revit checks many more rules
            // and reports each error in the maps.
            errMap = new Dictionary<int, CompoundStructureError>();
            twoLayerErrorsMap = new Dictionary<int, int>();
            return layers.Count > 0 && layers.All(l => l.Width > 0);
        }

        internal CompoundStructure Copy()
        {
            var c = (CompoundStructure)MemberwiseClone();
            c.layers = layers.Select(l => l.Copy()).ToList();
            return c;
        }
    }

    public enum CompoundStructureError { None = 0 }

    /// <summary>A wall or floor type: its layers.</summary>
    public partial class HostObjAttributes : ElementType
    {
        internal HostObjAttributes() { }

        public CompoundStructure GetCompoundStructure()
            => Data.Extra.TryGetValue("Structure", out object cs) && cs != null ? ((CompoundStructure)cs).Copy() : null;

        public void SetCompoundStructure(CompoundStructure structure)
        {
            if (structure == null || structure.LayerCount == 0 || structure.GetLayers().Any(l => l.Width <= 0))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The structure is not valid for this type.");
            Changing();
            Data.Extra["Structure"] = structure.Copy();
        }

        internal double Thickness => GetCompoundStructure()?.GetWidth() ?? 0;
    }

    public partial class WallType : HostObjAttributes
    {
        internal WallType()
        {
            Data.Category = (long)BuiltInCategory.OST_Walls;
            Data.Extra["FamilyName"] = "Basic Wall";
            Computed(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, "Width", StorageType.Double, e => ((WallType)e).Width);
            Param(BuiltInParameter.FUNCTION_PARAM, "Function", StorageType.Integer, 1);
        }

        public WallKind Kind => Data.Extra.TryGetValue("Kind", out object k) ? (WallKind)k : WallKind.Basic;
        public double Width => Thickness;
    }

    public partial class FloorType : HostObjAttributes
    {
        internal FloorType()
        {
            Data.Category = (long)BuiltInCategory.OST_Floors;
            Data.Extra["FamilyName"] = "Floor";
            Computed(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, "Default Thickness", StorageType.Double, e => ((FloorType)e).Thickness);
        }

        public bool IsFoundationSlab => Data.Extra.TryGetValue("Foundation", out object f) && (bool)f;
    }

    public partial class HostObject : Element
    {
        internal HostObject() { }

        /// <summary>The doors, windows and openings in it.</summary>
        public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts)
            => Document.Elements.Values.Where(e => e.Data.HostId == Id.Value && (addRectOpenings || !(e is Opening))).Select(e => e.Id).ToList();
    }

    public partial class Wall : HostObject
    {
        internal Wall()
        {
            Data.Category = (long)BuiltInCategory.OST_Walls;
            Param(BuiltInParameter.WALL_BASE_CONSTRAINT, "Base Constraint", StorageType.ElementId, ElementId.InvalidElementId);
            Param(BuiltInParameter.WALL_BASE_OFFSET, "Base Offset", StorageType.Double, 0.0);
            Param(BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Unconnected Height", StorageType.Double, 10.0);
            Param(BuiltInParameter.WALL_HEIGHT_TYPE, "Top Constraint", StorageType.ElementId, ElementId.InvalidElementId);
            Param(BuiltInParameter.WALL_TOP_OFFSET, "Top Offset", StorageType.Double, 0.0);
            Param(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, "Structural", StorageType.Integer, 0);
            Param(BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, null);
            Computed(BuiltInParameter.CURVE_ELEM_LENGTH, "Length", StorageType.Double, e => e.Data.Curve?.Length ?? 0);
            Computed(BuiltInParameter.HOST_AREA_COMPUTED, "Area", StorageType.Double, e => ((Wall)e).SideArea());
            Computed(BuiltInParameter.HOST_VOLUME_COMPUTED, "Volume", StorageType.Double, e => e.CutSolids()?.Sum(s => s.Volume) ?? 0);
            Computed(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Family and Type", StorageType.ElementId, e => e.GetTypeId());
        }

        public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            if (!(document.GetElement(wallTypeId) is WallType wt)) throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (curve == null || curve.Length < Tolerance.ShortCurve) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is too short.");
            if (Math.Abs(curve.GetEndPoint(0).Z - curve.GetEndPoint(1).Z) > 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not horizontal.");
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("height", "The height must be positive.");
            var w = new Wall();
            w.Data.TypeId = wallTypeId.Value;
            w.Data.LevelId = levelId.Value;
            w.Data.Curve = curve.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, ((Level)document.GetElement(levelId)).Elevation - curve.GetEndPoint(0).Z)));
            w.SetRaw(BuiltInParameter.WALL_BASE_CONSTRAINT, levelId);
            w.SetRaw(BuiltInParameter.WALL_BASE_OFFSET, offset);
            w.SetRaw(BuiltInParameter.WALL_USER_HEIGHT_PARAM, height);
            w.SetRaw(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, structural ? 1 : 0);
            w.Data.Extra["Flipped"] = flip;
            w.Data.Extra["Structural"] = structural;
            document.Add(w);
            return w;
        }

        public WallType WallType
        {
            get => Document.GetElement(GetTypeId()) as WallType;
            set => ChangeTypeId(value.Id);
        }

        public double Width => WallType?.Width ?? 0;
        public bool Flipped => Data.Extra.TryGetValue("Flipped", out object f) && (bool)f;

        /// <summary>The unit vector from the wall's start to its end.</summary>
        private XYZ Direction => (Data.Curve.GetEndPoint(1) - Data.Curve.GetEndPoint(0)).Normalize();

        public XYZ Orientation
        {
            get
            {
                XYZ d = Direction;
                XYZ n = new XYZ(d.Y, -d.X, 0);
                return Flipped ? -n : n;
            }
        }

        private double Base => (LevelOf(BuiltInParameter.WALL_BASE_CONSTRAINT)?.Elevation ?? 0) + D(BuiltInParameter.WALL_BASE_OFFSET);
        private double Height
        {
            get
            {
                var top = Document.GetElement(Id_(BuiltInParameter.WALL_HEIGHT_TYPE)) as Level;
                if (top != null) return top.Elevation + D(BuiltInParameter.WALL_TOP_OFFSET) - Base;
                return D(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            }
        }

        private double SideArea()
        {
            if (Data.Curve == null) return 0;
            double a = Data.Curve.Length * Height;
            XYZ dir = Direction;
            foreach (Element e in Document.Elements.Values.Where(x => x.Data.HostId == Id.Value))
            {
                var c = e.CutOfHost();
                if (c == null) continue;
                var pts = c.SelectMany(s => s.Pieces).SelectMany(p => p.Vertices).ToList();
                if (pts.Count == 0) continue;
                double along = pts.Max(p => p.DotProduct(dir)) - pts.Min(p => p.DotProduct(dir));
                a -= along * (pts.Max(p => p.Z) - pts.Min(p => p.Z));
            }
            return Math.Max(0, a);
        }

        internal override List<Solid> OwnSolids()
        {
            if (Data.Curve == null || Width <= 0 || Height <= 0) return new List<Solid>();
            var band = Band(Data.Curve, Width / 2, Base);
            return new List<Solid> { GeometryCreationUtilities.Extrude(band, new List<List<XYZ>>(), new XYZ(0, 0, Height)) };
        }

        /// <summary>The outline of a band of half-width h either side of a curve, at height z.</summary>
        internal static List<XYZ> Band(Curve c, double h, double z)
        {
            var pts = c.Tessellate().Select(p => new XYZ(p.X, p.Y, z)).ToList();
            var left = new List<XYZ>(); var right = new List<XYZ>();
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ t = i == 0 ? pts[1] - pts[0] : i == pts.Count - 1 ? pts[i] - pts[i - 1] : pts[i + 1] - pts[i - 1];
                t = t.Normalize();
                XYZ n = new XYZ(-t.Y, t.X, 0);
                left.Add(pts[i] + n * h);
                right.Add(pts[i] - n * h);
            }
            right.Reverse();
            return right.Concat(left).ToList();
        }

        internal override void ParameterChanged(long id, object old)
        {
            if (id == (long)BuiltInParameter.WALL_USER_HEIGHT_PARAM && D(BuiltInParameter.WALL_USER_HEIGHT_PARAM) <= 0)
                throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "The height must be positive.");
            if (id == (long)BuiltInParameter.WALL_BASE_CONSTRAINT) Data.LevelId = Id_(BuiltInParameter.WALL_BASE_CONSTRAINT).Value;
        }
    }

    public partial class Floor : HostObject
    {
        internal Floor()
        {
            Data.Category = (long)BuiltInCategory.OST_Floors;
            Param(BuiltInParameter.LEVEL_PARAM, "Level", StorageType.ElementId, ElementId.InvalidElementId);
            Param(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, "Height Offset From Level", StorageType.Double, 0.0);
            Param(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, "Structural", StorageType.Integer, 0);
            Param(BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, null);
            Computed(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, "Thickness", StorageType.Double, e => ((Floor)e).Thickness);
            Computed(BuiltInParameter.HOST_AREA_COMPUTED, "Area", StorageType.Double, e => ((Floor)e).TopArea());
            Computed(BuiltInParameter.HOST_VOLUME_COMPUTED, "Volume", StorageType.Double, e => e.CutSolids()?.Sum(s => s.Volume) ?? 0);
            Computed(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Family and Type", StorageType.ElementId, e => e.GetTypeId());
        }

        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
            => Create(document, profile, floorTypeId, levelId, false, null, 0);

        /// <summary>
        /// The slope arrow and slope are ignored in this stub, so the floor always stays flat,
        /// unlike Revit, which slopes the floor along the arrow.
        /// </summary>
        public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId, bool isStructural, Line slopeArrow, double slope)
        {
            if (!(document.GetElement(floorTypeId) is FloorType)) throw new Autodesk.Revit.Exceptions.ArgumentException("floorTypeId is not a floor type.");
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            if (profile == null || profile.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile has no loop.");
            foreach (CurveLoop l in profile)
                if (l.IsOpen() || l.NumberOfCurves() < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("The loops of the profile must be closed.");
            var outer = profile[0];
            var outerPts = outer.Points();
            foreach (CurveLoop h in profile.Skip(1))
                foreach (XYZ p in h.Points())
                    if (!InPolygon(p, outerPts)) throw new Autodesk.Revit.Exceptions.ArgumentException("An inner loop is not inside the outer loop.");
            var f = new Floor();
            f.Data.TypeId = floorTypeId.Value;
            f.Data.LevelId = levelId.Value;
            f.Data.Loops = profile.Select(l => l.Select(c => c.Clone()).ToList()).ToList();
            f.SetRaw(BuiltInParameter.LEVEL_PARAM, levelId);
            f.SetRaw(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL, isStructural ? 1 : 0);
            if (((FloorType)document.GetElement(floorTypeId)).IsFoundationSlab) f.Data.Category = (long)BuiltInCategory.OST_StructuralFoundation;
            document.Add(f);
            return f;
        }

        internal static bool InPolygon(XYZ p, List<XYZ> poly)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                XYZ a = poly[i], b = poly[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            }
            return inside;
        }

        public FloorType FloorType => Document.GetElement(GetTypeId()) as FloorType;

        internal double Thickness => FloorType?.Thickness ?? 0;
        internal double Top => (Document.GetElement(Id_(BuiltInParameter.LEVEL_PARAM)) as Level ?? Document.GetElement(LevelId) as Level)?.Elevation
            + D(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM) ?? 0;

        /// <summary>The loops of its sketch, at their own height.</summary>
        internal IList<CurveLoop> Sketch() => Data.Loops.Select(l => CurveLoop.Create(l)).ToList();

        private double TopArea()
        {
            var loops = Data.Loops.Select(l => Polygons.Clean(CurveLoop.Create(l).Points())).ToList();
            if (loops.Count == 0) return 0;
            double a = GeometryCreationUtilities.Area(loops[0]) - loops.Skip(1).Sum(GeometryCreationUtilities.Area);
            foreach (Element e in Document.Elements.Values.Where(x => x.Data.HostId == Id.Value).OfType<Opening>())
                a -= e.Data.Loops.Select(l => GeometryCreationUtilities.Area(Polygons.Clean(CurveLoop.Create(l).Points()))).Sum();
            return Math.Max(0, a);
        }

        internal override List<Solid> OwnSolids()
        {
            double t = Thickness;
            if (t <= 0 || Data.Loops.Count == 0) return new List<Solid>();
            double z0 = Top - t;
            var loops = Data.Loops.Select(l => Polygons.Clean(CurveLoop.Create(l).Points()).Select(p => new XYZ(p.X, p.Y, z0)).ToList())
                .Where(l => l.Count >= 3).OrderByDescending(GeometryCreationUtilities.Area).ToList();
            if (loops.Count == 0) return new List<Solid>();
            return new List<Solid> { GeometryCreationUtilities.Extrude(loops[0], loops.Skip(1).ToList(), new XYZ(0, 0, t)) };
        }
    }

    /// <summary>An opening: a sketch cut through a floor, or a rectangle cut through a wall.</summary>
    public partial class Opening : Element
    {
        internal Opening() { }

        public Element Host => Document.GetElement(new ElementId(Data.HostId));
        public bool IsRectBoundary => Data.Extra.ContainsKey("Rect");

        public IList<XYZ> BoundaryRect
            => IsRectBoundary ? new List<XYZ> { (XYZ)Data.Extra["Rect"], (XYZ)Data.Extra["Rect2"] } : null;

        public CurveArray BoundaryCurves
        {
            get
            {
                var ca = new CurveArray();
                foreach (var l in Data.Loops) foreach (Curve c in l) ca.Append(c);
                return ca;
            }
        }

        internal override List<Solid> OwnSolids() => null;

        internal override List<Solid> CutOfHost()
        {
            Element host = Host;
            if (host is Wall w && IsRectBoundary)
            {
                XYZ a = (XYZ)Data.Extra["Rect"], b = (XYZ)Data.Extra["Rect2"];
                return new List<Solid> { WallCut(w, a, b) };
            }
            if (host is Floor f && Data.Loops.Count > 0)
            {
                var pts = Polygons.Clean(CurveLoop.Create(Data.Loops[0]).Points());
                double z0 = f.Top - f.Thickness - 1, z1 = f.Top + 1;
                var flat = pts.Select(p => new XYZ(p.X, p.Y, z0)).ToList();
                return new List<Solid> { GeometryCreationUtilities.Extrude(flat, new List<List<XYZ>>(), new XYZ(0, 0, z1 - z0)) };
            }
            return null;
        }

        /// <summary>A box through the wall from one corner of the opening to the other, along the wall's line.</summary>
        internal static Solid WallCut(Wall w, XYZ a, XYZ b)
        {
            XYZ s = w.Data.Curve.GetEndPoint(0), e = w.Data.Curve.GetEndPoint(1);
            XYZ d = new XYZ(e.X - s.X, e.Y - s.Y, 0).Normalize();
            XYZ n = new XYZ(-d.Y, d.X, 0);
            double t0 = (a - s).DotProduct(d), t1 = (b - s).DotProduct(d);
            double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
            double half = w.Width / 2 + 0.1;
            double z0 = Math.Min(a.Z, b.Z), z1 = Math.Max(a.Z, b.Z);
            XYZ o = new XYZ(s.X, s.Y, z0);
            var rect = new List<XYZ> { o + d * lo - n * half, o + d * hi - n * half, o + d * hi + n * half, o + d * lo + n * half };
            return GeometryCreationUtilities.Extrude(rect, new List<List<XYZ>>(), new XYZ(0, 0, Math.Max(1e-3, z1 - z0)));
        }
    }

    public static partial class WallUtils
    {
        /// <summary>
        /// Does nothing in this stub; in Revit it stops the wall from joining other walls at the
        /// given end.
        /// </summary>
        public static void DisallowWallJoinAtEnd(Wall wall, int end) { }
    }
}
