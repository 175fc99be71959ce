// Stand-in for Revit's API (families, their types and instances): not the real Revit.
// A family knows the shape of its instances: the parametric footing, beam, column, door and window of the
// project template, or the extrusions of a family document loaded from a family file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB
{
    /// <summary>How a family's instances get their solid.</summary>
    internal enum FamilyShape { None, Footing, Beam, Column, Door, Window, Forms }

    /// <summary>One extrusion of a family: a loop (with holes) in the family's own coordinates, swept.</summary>
    internal sealed class FamilyForm
    {
        public List<XYZ> Loop = new List<XYZ>();
        public List<List<XYZ>> Holes = new List<List<XYZ>>();
        public XYZ Sweep = XYZ.BasisZ;
        public bool IsSolid = true;

        /// <summary>
        /// Revit takes a family's extrusions from its family document; this stub sweeps a stored
        /// loop, and its holes, after moving them by the instance's transform.
        /// </summary>
        public Solid Make(Transform t)
            => GeometryCreationUtilities.Extrude(Loop.Select(t.OfPoint).ToList(), Holes.Select(h => h.Select(t.OfPoint).ToList()).ToList(), t.OfVector(Sweep));
    }

    public partial class Family : Element
    {
        internal Family() { }

        internal FamilyShape Shape
        {
            get => Data.Extra.TryGetValue("Shape", out object s) ? (FamilyShape)s : FamilyShape.None;
            set => Data.Extra["Shape"] = value;
        }

        internal List<FamilyForm> Forms
        {
            get => Data.Extra.TryGetValue("Forms", out object f) ? (List<FamilyForm>)f : new List<FamilyForm>();
            set => Data.Extra["Forms"] = value;
        }

        public Category FamilyCategory
        {
            get => Category.Of(Data.Extra.TryGetValue("FamilyCategory", out object c) ? (long)c : -1);
            set { Changing(); Data.Extra["FamilyCategory"] = value.Id.Value; }
        }

        public ElementId FamilyCategoryId => FamilyCategory?.Id ?? ElementId.InvalidElementId;

        public FamilyPlacementType FamilyPlacementType
            => Data.Extra.TryGetValue("Placement", out object p) ? (FamilyPlacementType)p : FamilyPlacementType.OneLevelBased;

        public ISet<ElementId> GetFamilySymbolIds()
            => new HashSet<ElementId>(Document.Elements.Values.OfType<FamilySymbol>().Where(s => s.Data.Extra.TryGetValue("Family", out object f) && (long)f == Id.Value).Select(s => s.Id));

        internal override void CheckName(string name)
        {
            if (Document != null && Document.Elements.Values.OfType<Family>().Any(f => !ReferenceEquals(f, this) && f.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
        }

        /// <summary>Sets up a family in a document being set up or loading (no check of the transaction).</summary>
        internal static Family Define(Document doc, string name, BuiltInCategory category, FamilyPlacementType placement, FamilyShape shape, bool seed)
        {
            var f = new Family();
            f.Data.Name = name;
            f.Data.Category = -1;
            f.Data.Extra["FamilyCategory"] = (long)category;
            f.Data.Extra["Placement"] = placement;
            f.Shape = shape;
            f.Param(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS, "Cut with Voids When Loaded", StorageType.Integer, 0);
            if (seed) doc.Seed(f); else doc.Add(f);
            return f;
        }

        /// <summary>A type of the family with its own parameters (lengths in feet).</summary>
        internal FamilySymbol AddSymbol(string name, IDictionary<string, double> lengths, bool seed)
        {
            var s = new FamilySymbol();
            s.Data.Name = name;
            s.Data.Category = FamilyCategory?.Id.Value ?? -1;
            s.Data.Extra["Family"] = Id.Value;
            s.Data.Extra["FamilyName"] = Name;
            foreach (var kv in lengths) s.Length(kv.Key, kv.Value);
            switch (Shape)
            {
                case FamilyShape.Door:
                    s.Param(BuiltInParameter.DOOR_WIDTH, "Width", StorageType.Double, lengths.TryGetValue("Width", out double dw) ? dw : 3.0);
                    s.Param(BuiltInParameter.DOOR_HEIGHT, "Height", StorageType.Double, lengths.TryGetValue("Height", out double dh) ? dh : 7.0);
                    s.Data.Params.Remove(NamedParameterId("Width")); s.Data.Params.Remove(NamedParameterId("Height"));
                    break;
                case FamilyShape.Window:
                    s.Param(BuiltInParameter.WINDOW_WIDTH, "Width", StorageType.Double, lengths.TryGetValue("Width", out double ww) ? ww : 3.0);
                    s.Param(BuiltInParameter.WINDOW_HEIGHT, "Height", StorageType.Double, lengths.TryGetValue("Height", out double wh) ? wh : 4.0);
                    s.Data.Params.Remove(NamedParameterId("Width")); s.Data.Params.Remove(NamedParameterId("Height"));
                    break;
            }
            s.Param(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, "Structural Material", StorageType.ElementId, ElementId.InvalidElementId);
            if (seed) Document.Seed(s); else Document.Add(s);
            return s;
        }
    }

    public partial class FamilySymbol : ElementType
    {
        internal FamilySymbol() { }

        public Family Family => Document.GetElement(new ElementId((long)Data.Extra["Family"])) as Family;
        public override string FamilyName => Family?.Name ?? base.FamilyName;

        public bool IsActive
        {
            get => !Data.Extra.TryGetValue("Inactive", out object a) || !(bool)a;
        }

        public void Activate()
        {
            if (IsActive) return;
            Changing();
            Data.Extra["Inactive"] = false;
        }

        internal override void Duplicated(ElementType source)
        {
            Data.Extra["Inactive"] = true;   // a new type is inactive until it is activated or placed
        }

        internal override void CheckName(string name)
        {
            if (Document == null) return;
            if (Document.Elements.Values.OfType<FamilySymbol>().Any(t => !ReferenceEquals(t, this)
                    && (long)t.Data.Extra["Family"] == (long)Data.Extra["Family"] && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
        }

        internal override bool DependsOn(Element other)
            => (Data.Extra.TryGetValue("Family", out object f) && (long)f == other.Id.Value) || base.DependsOn(other);
    }

    public partial class FamilyInstance : Element
    {
        internal FamilyInstance() { }

        public FamilySymbol Symbol
        {
            get => Document.GetElement(GetTypeId()) as FamilySymbol;
            set => ChangeTypeId(value.Id);
        }

        public Element Host => Document.GetElement(new ElementId(Data.HostId));
        public StructuralType StructuralType => Data.Extra.TryGetValue("StructuralType", out object s) ? (StructuralType)s : StructuralType.NonStructural;

        /// <summary>
        /// This stub derives the type from the class of the instance's structural material, or
        /// failing that its type's, by name: "steel", "wood" and "concrete" map to their own
        /// values, and no material at all gives Concrete. Revit takes the structural material type
        /// from the family's setting.
        /// </summary>
        public StructuralMaterialType StructuralMaterialType
        {
            get
            {
                var m = Document.GetElement(Id_(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)) as Material
                    ?? Document.GetElement(Symbol?.Id_(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM) ?? ElementId.InvalidElementId) as Material;
                string c = (m?.MaterialClass ?? "").ToLowerInvariant();
                return c.Contains("steel") ? StructuralMaterialType.Steel : c.Contains("wood") ? StructuralMaterialType.Wood
                    : c.Contains("concrete") || m == null ? StructuralMaterialType.Concrete : StructuralMaterialType.Other;
            }
        }

        public Transform GetTransform() => Transform();

        /// <summary>
        /// This stub builds only a rotation about Z by the stored angle, placed at the instance's
        /// point or its curve's start, so flipping and mirroring never show in it as they do in
        /// Revit.
        /// </summary>
        internal Transform Transform()
        {
            var t = DB.Transform.CreateRotation(XYZ.BasisZ, Data.Rotation);
            t.Origin = Data.Point ?? Data.Curve?.GetEndPoint(0) ?? XYZ.Zero;
            return t;
        }

        private Family Fam => Symbol?.Family;
        internal bool IsVoid => Fam != null && Fam.Shape == FamilyShape.Forms && Fam.Forms.Count > 0 && Fam.Forms.All(f => !f.IsSolid);

        private double LevelZ => (Document.GetElement(LevelId) as Level)?.Elevation ?? 0;

        private double Sym(params string[] names)
        {
            FamilySymbol s = Symbol;
            if (s == null) return 0;
            foreach (string n in names)
            {
                var p = s.LookupParameter(n);
                if (p != null && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            return 0;
        }

        /// <summary>
        /// Revit takes an instance's geometry from its family; this stub builds it from type
        /// parameters: a box for a footing or column, a band along the curve for a beam, or the
        /// family's stored extrusions.
        /// </summary>
        internal override List<Solid> OwnSolids()
        {
            Family f = Fam;
            if (f == null) return new List<Solid>();
            switch (f.Shape)
            {
                case FamilyShape.Footing:
                {
                    double L = Sym("Length"), W = Sym("Width"), T = Sym("Foundation Thickness", "Thickness");
                    if (L <= 0 || W <= 0 || T <= 0) return new List<Solid>();
                    double top = LevelZ + D(BuiltInParameter.INSTANCE_ELEVATION_PARAM);
                    return new List<Solid> { Box(L, W, top - T, T) };
                }
                case FamilyShape.Column:
                {
                    double b = Sym("b"), h = Sym("h");
                    Level lb = LevelOf(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM), lt = Document.GetElement(Id_(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)) as Level;
                    if (lb == null || lt == null || b <= 0 || h <= 0) return new List<Solid>();
                    double z0 = lb.Elevation + D(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                    double z1 = lt.Elevation + D(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                    if (z1 - z0 < 1e-4) return new List<Solid>();
                    return new List<Solid> { Box(b, h, z0, z1 - z0) };
                }
                case FamilyShape.Beam:
                {
                    double b = Sym("b"), h = Sym("h");
                    if (Data.Curve == null || b <= 0 || h <= 0) return new List<Solid>();
                    // A beam here is always flat even when its two end offsets differ, unlike a
                    // sloped Revit beam: the top is the curve start's Z plus the mean offset,
                    // raised by h/2 for justification 1 or by h for 3. With start Z 10, offsets 0
                    // and 1, h 2 and justification 1, the top is 11.5 and the solid runs from 9.5
                    // to 11.5.
                    double lift = (D(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION) + D(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION)) / 2;
                    int just = Data.Params.TryGetValue((long)BuiltInParameter.Z_JUSTIFICATION, out ParamSlot js) && js.Value is int j ? j : 0;
                    double top = Data.Curve.GetEndPoint(0).Z + lift + (just == 1 ? h / 2 : just == 3 ? h : 0);
                    var band = Wall.Band(Data.Curve, b / 2, top - h);
                    return new List<Solid> { GeometryCreationUtilities.Extrude(band, new List<List<XYZ>>(), new XYZ(0, 0, h)) };
                }
                case FamilyShape.Forms when f.FamilyCategoryId.Value == (long)BuiltInCategory.OST_StructuralColumns:
                {
                    // A column's forms run from its base to its top, as a column family's are locked to its levels.
                    Level lb = LevelOf(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM), lt = Document.GetElement(Id_(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)) as Level;
                    if (lb == null || lt == null) return new List<Solid>();
                    double z0 = lb.Elevation + D(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
                    double z1 = lt.Elevation + D(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                    if (z1 - z0 < 1e-4) return new List<Solid>();
                    var t = Transform();
                    t.Origin = new XYZ(t.Origin.X, t.Origin.Y, z0);
                    return f.Forms.Select(x => new FamilyForm { Loop = x.Loop.Select(q => new XYZ(q.X, q.Y, 0)).ToList(), Holes = x.Holes.Select(h => h.Select(q => new XYZ(q.X, q.Y, 0)).ToList()).ToList(), Sweep = new XYZ(0, 0, z1 - z0), IsSolid = x.IsSolid }.Make(t)).ToList();
                }
                case FamilyShape.Forms:
                {
                    var t = Transform();
                    t.Origin = new XYZ(t.Origin.X, t.Origin.Y, LevelZ + D(BuiltInParameter.INSTANCE_ELEVATION_PARAM));
                    return f.Forms.Select(x => x.Make(t)).ToList();
                }
                default:
                    return new List<Solid>();
            }
        }

        /// <summary>A box of the given sides (along the instance's own X and Y) about its point, from z0 up.</summary>
        private Solid Box(double sx, double sy, double z0, double height)
        {
            var t = Transform();
            t.Origin = new XYZ(t.Origin.X, t.Origin.Y, z0);
            var rect = new List<XYZ> { new XYZ(-sx / 2, -sy / 2, 0), new XYZ(sx / 2, -sy / 2, 0), new XYZ(sx / 2, sy / 2, 0), new XYZ(-sx / 2, sy / 2, 0) }
                .Select(t.OfPoint).ToList();
            return GeometryCreationUtilities.Extrude(rect, new List<List<XYZ>>(), new XYZ(0, 0, height));
        }

        /// <summary>A door or window cuts its wall from its sill up by its height, its width wide.</summary>
        internal override List<Solid> CutOfHost()
        {
            Family f = Fam;
            if (!(Host is Wall w) || f == null || (f.Shape != FamilyShape.Door && f.Shape != FamilyShape.Window)) return null;
            double width = Sym("Width"), height = Sym("Height");
            if (width <= 0 || height <= 0) return null;
            XYZ s = w.Data.Curve.GetEndPoint(0), e = w.Data.Curve.GetEndPoint(1);
            XYZ d = new XYZ(e.X - s.X, e.Y - s.Y, 0).Normalize();
            double z = LevelZ + D(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
            XYZ p = Data.Point;
            return new List<Solid> { Opening.WallCut(w, new XYZ(p.X, p.Y, z) - d * (width / 2), new XYZ(p.X, p.Y, z + height) + d * (width / 2)) };
        }

        /// <summary>Two instances of one type at one place.</summary>
        internal bool SameAs(FamilyInstance o)
        {
            if (Data.TypeId != o.Data.TypeId || Data.LevelId != o.Data.LevelId) return false;
            if (Math.Abs(Data.Rotation - o.Data.Rotation) > 1e-6) return false;
            if (Data.Point != null && o.Data.Point != null) return Data.Point.DistanceTo(o.Data.Point) < 1e-6
                && Math.Abs(D(BuiltInParameter.INSTANCE_ELEVATION_PARAM) - o.D(BuiltInParameter.INSTANCE_ELEVATION_PARAM)) < 1e-6;
            if (Data.Curve != null && o.Data.Curve != null)
                return Data.Curve.GetEndPoint(0).DistanceTo(o.Data.Curve.GetEndPoint(0)) < 1e-6 && Data.Curve.GetEndPoint(1).DistanceTo(o.Data.Curve.GetEndPoint(1)) < 1e-6;
            return false;
        }

        internal override void ParameterChanged(long id, object old)
        {
            if (id == (long)BuiltInParameter.FAMILY_BASE_LEVEL_PARAM) Data.LevelId = Id_(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM).Value;
        }

        /// <summary>A new instance with the parameters of its kind.</summary>
        internal static FamilyInstance Make(Document doc, FamilySymbol symbol, Level level, StructuralType type)
        {
            if (symbol == null || !symbol.IsValidObject) throw new Autodesk.Revit.Exceptions.ArgumentNullException("symbol");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("The symbol is not active.");
            Family f = symbol.Family;
            var fi = new FamilyInstance();
            fi.Data.Category = f.FamilyCategory?.Id.Value ?? -1;
            fi.Data.TypeId = symbol.Id.Value;
            fi.Data.LevelId = level?.Id.Value ?? -1;
            fi.Data.Extra["StructuralType"] = type;
            // This stub gives a new instance only these few parameters and the ones for its shape
            // below, far fewer than Revit gives.
            fi.Param(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM, "Structural Material", StorageType.ElementId, ElementId.InvalidElementId);
            fi.Param(BuiltInParameter.ALL_MODEL_MARK, "Mark", StorageType.String, null);
            fi.Computed(BuiltInParameter.HOST_VOLUME_COMPUTED, "Volume", StorageType.Double, e => e.CutSolids()?.Sum(s => s.Volume) ?? 0);
            fi.Computed(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, "Family and Type", StorageType.ElementId, e => e.GetTypeId());
            switch (f.Shape == FamilyShape.Forms && f.FamilyCategoryId.Value == (long)BuiltInCategory.OST_StructuralColumns ? FamilyShape.Column : f.Shape)
            {
                case FamilyShape.Column:
                {
                    fi.Param(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, "Base Level", StorageType.ElementId, level?.Id ?? ElementId.InvalidElementId);
                    fi.Param(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, "Base Offset", StorageType.Double, 0.0);
                    Level above = doc.Elements.Values.OfType<Level>().Where(l => level != null && l.Elevation > level.Elevation + 1e-9)
                        .OrderBy(l => l.Elevation).FirstOrDefault();
                    fi.Param(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, "Top Level", StorageType.ElementId, (above ?? level)?.Id ?? ElementId.InvalidElementId);
                    fi.Param(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, "Top Offset", StorageType.Double, above == null ? 10.0 : 0.0);
                    break;
                }
                case FamilyShape.Beam:
                    fi.Param(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION, "Start Level Offset", StorageType.Double, 0.0);
                    fi.Param(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION, "End Level Offset", StorageType.Double, 0.0);
                    fi.Param(BuiltInParameter.Z_JUSTIFICATION, "z-Justification", StorageType.Integer, 0);
                    fi.Computed(BuiltInParameter.STRUCTURAL_FRAME_CUT_LENGTH, "Cut Length", StorageType.Double, e => e.Data.Curve?.Length ?? 0);
                    break;
                case FamilyShape.Door:
                case FamilyShape.Window:
                    fi.Param(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, "Sill Height", StorageType.Double, f.Shape == FamilyShape.Door ? 0.0 : 3.0);
                    break;
                default:
                    fi.Param(BuiltInParameter.INSTANCE_ELEVATION_PARAM, "Elevation from Level", StorageType.Double, 0.0);
                    break;
            }
            return fi;
        }
    }

    /// <summary>
    /// The family files of the stand-in: a family document written as text, read back by LoadFamily. What is
    /// written: the document's OwnerFamily (category, placement, shape), its types (Extra["FamilyTypes"]: type
    /// name to length parameters in feet) and, as extrusions, every element whose Data.Extra["Form"] holds a
    /// FamilyForm (what a family document's creation methods are to make).
    /// </summary>
    internal static class FamilyFile
    {
        public static void Save(Document familyDoc, string path)
        {
            var lines = new List<string>();
            Family owner = familyDoc.OwnerFamily;
            lines.Add("family\t" + Path.GetFileNameWithoutExtension(path));
            lines.Add("category\t" + (owner?.FamilyCategory?.Id.Value ?? (long)BuiltInCategory.OST_GenericModel).ToString(CultureInfo.InvariantCulture));
            lines.Add("placement\t" + (owner?.FamilyPlacementType ?? FamilyPlacementType.OneLevelBased));
            lines.Add("shape\t" + (owner?.Shape ?? FamilyShape.Forms));
            if (owner != null && owner.CutWithVoids) lines.Add("cutwithvoids\t1");
            foreach (var t in familyDoc.FamilyTypes())
            {
                lines.Add("type\t" + t.Key);
                foreach (var p in t.Value) lines.Add("param\t" + p.Key + "\t" + p.Value.ToString("R", CultureInfo.InvariantCulture));
            }
            foreach (FamilyForm f in familyDoc.FormsOfFamily())
            {
                lines.Add("form\t" + (f.IsSolid ? "solid" : "void") + "\t" + P(f.Sweep) + "\t" + string.Join(";", f.Loop.Select(P)));
                foreach (var h in f.Holes) lines.Add("hole\t" + string.Join(";", h.Select(P)));
            }
            File.WriteAllLines(path, lines);
        }

        public static Family Load(Document doc, string path)
        {
            string[] lines;
            // Only an IOException gives null here, and a first line not starting with "family"
            // gives null too.
            try { lines = File.ReadAllLines(path); } catch (IOException) { return null; }
            if (lines.Length == 0 || !lines[0].StartsWith("family\t", StringComparison.Ordinal)) return null;
            string name = lines[0].Split('\t')[1];
            // A family whose name is already in the document is not loaded again, and null is
            // returned.
            if (doc.Elements.Values.OfType<Family>().Any(f => f.Name == name)) return null;   // loaded already
            long cat = (long)BuiltInCategory.OST_GenericModel;
            var placement = FamilyPlacementType.OneLevelBased;
            var shape = FamilyShape.Forms;
            var types = new List<KeyValuePair<string, Dictionary<string, double>>>();
            var forms = new List<FamilyForm>();
            bool cutWithVoids = false;
            foreach (string line in lines.Skip(1))
            {
                var t = line.Split('\t');
                switch (t[0])
                {
                    case "category": cat = long.Parse(t[1], CultureInfo.InvariantCulture); break;
                    case "placement": placement = (FamilyPlacementType)Enum.Parse(typeof(FamilyPlacementType), t[1]); break;
                    case "shape": shape = (FamilyShape)Enum.Parse(typeof(FamilyShape), t[1]); break;
                    case "type": types.Add(new KeyValuePair<string, Dictionary<string, double>>(t[1], new Dictionary<string, double>())); break;
                    case "param": if (types.Count > 0) types[types.Count - 1].Value[t[1]] = double.Parse(t[2], CultureInfo.InvariantCulture); break;
                    case "form": forms.Add(new FamilyForm { IsSolid = t[1] == "solid", Sweep = Q(t[2]), Loop = t[3].Split(';').Select(Q).ToList() }); break;
                    case "cutwithvoids": cutWithVoids = t[1] == "1"; break;
                    case "hole": if (forms.Count > 0) forms[forms.Count - 1].Holes.Add(t[1].Split(';').Select(Q).ToList()); break;
                }
            }
            Family fam = Family.Define(doc, name, (BuiltInCategory)cat, placement, shape, false);
            fam.Forms = forms;
            fam.SetRaw(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS, cutWithVoids ? 1 : 0);
            fam.CutWithVoids = cutWithVoids;
            // A file with no types still yields one symbol, named after the family.
            if (types.Count == 0) types.Add(new KeyValuePair<string, Dictionary<string, double>>(name, new Dictionary<string, double>()));
            // Every loaded symbol starts inactive and must be activated before it is placed, as in
            // Revit.
            foreach (var t in types) fam.AddSymbol(t.Key, t.Value, false).Data.Extra["Inactive"] = true;
            return fam;
        }

        private static string P(XYZ p) => string.Join(",", new[] { p.X, p.Y, p.Z }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));

        private static XYZ Q(string s)
        {
            var v = s.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            return new XYZ(v[0], v[1], v[2]);
        }
    }

    public partial class Document
    {
        /// <summary>The family a family document defines (null in a project).</summary>
        public Family OwnerFamily => IsFamilyDocument ? Elements.Values.OfType<Family>().FirstOrDefault() : null;

        /// <summary>The types of a family document and their parameters (filled by the family manager).</summary>
        internal virtual Dictionary<string, Dictionary<string, double>> FamilyTypes()
            => Extra.TryGetValue("FamilyTypes", out object t) ? (Dictionary<string, Dictionary<string, double>>)t : new Dictionary<string, Dictionary<string, double>>();

        /// <summary>The extrusions of a family document.</summary>
        internal IEnumerable<FamilyForm> FormsOfFamily()
            => Elements.Values.Where(e => e.Data.Extra.ContainsKey("Form")).Select(e => (FamilyForm)e.Data.Extra["Form"]);

        /// <summary>What a family document holds beside its elements (its types).</summary>
        internal readonly Dictionary<string, object> Extra = new Dictionary<string, object>();
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Stand-in for Revit's creation methods of a document: not the real Revit.</summary>
    public partial class Document
    {
        internal readonly DB.Document Doc;
        internal Document(DB.Document doc) { Doc = doc; }

        /// <summary>A level-based instance at a point.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            // This stub sets the point's Z to the level's elevation and ignores the Z of the
            // location.
            if (level == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("level");
            var fi = FamilyInstance.Make(Doc, symbol, level, structuralType);
            fi.Data.Point = new XYZ(location.X, location.Y, level.Elevation);
            return Doc.Add(fi);
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            var fi = FamilyInstance.Make(Doc, symbol, null, structuralType);
            fi.Data.Point = location;
            return Doc.Add(fi);
        }

        /// <summary>A beam (or other curve-driven instance) along a curve, on a level.</summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (curve == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("curve");
            var fi = FamilyInstance.Make(Doc, symbol, level, structuralType);
            fi.Data.Curve = curve;
            return Doc.Add(fi);
        }

        /// <summary>An instance hosted by an element (a door or window in a wall), at a point on a level.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
        {
            if (host == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("host");
            var fi = FamilyInstance.Make(Doc, symbol, level, structuralType);
            // Only a wall host is handled here: the point is projected onto the wall's curve, and
            // the instance takes the wall's direction as its rotation. Any other host keeps the
            // location as given.
            if (host is Wall w)
            {
                XYZ p = w.Data.Curve.Project(new XYZ(location.X, location.Y, w.Data.Curve.GetEndPoint(0).Z), out double dist);
                if (dist > w.Width / 2 + 1e-3) throw new Autodesk.Revit.Exceptions.ArgumentException("The point is not on the wall.");
                XYZ d = (w.Data.Curve.GetEndPoint(1) - w.Data.Curve.GetEndPoint(0)).Normalize();
                fi.Data.Rotation = Math.Atan2(d.Y, d.X);
                fi.Data.Point = new XYZ(p.X, p.Y, level?.Elevation ?? location.Z);
            }
            else fi.Data.Point = location;
            fi.Data.HostId = host.Id.Value;
            return Doc.Add(fi);
        }

        /// <summary>An opening cut through a floor (or another host) along its sketch.</summary>
        public Opening NewOpening(Element hostElement, CurveArray profile, bool bPerpendicularFace)
        {
            // This stub accepts only floors and ignores bPerpendicularFace, whereas Revit also
            // cuts openings in roofs, ceilings and structural framing.
            if (!(hostElement is Floor f)) throw new Autodesk.Revit.Exceptions.ArgumentException("The host cannot take an opening.");
            var pts = new List<XYZ>();
            foreach (Curve c in profile.Items) { var t = c.Tessellate(); pts.AddRange(t.Take(t.Count - 1)); }
            var outline = Polygons.Clean(pts);
            if (outline.Count < 3) throw new Autodesk.Revit.Exceptions.ArgumentException("The profile is not closed.");
            var fl = Polygons.Clean(f.Sketch()[0].Points());
            if (!outline.All(p => Floor.InPolygon(p, fl) || fl.Any(q => q.DistanceTo(new XYZ(p.X, p.Y, q.Z)) < 1e-6)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The opening is not inside its floor.");
            var op = new Opening();
            op.Data.Category = (long)BuiltInCategory.OST_FloorOpening;
            op.Data.HostId = f.Id.Value;
            op.Data.LevelId = f.Data.LevelId;
            op.Data.Loops = new List<List<Curve>> { profile.Items.Select(c => c.Clone()).ToList() };
            return Doc.Add(op);
        }

        /// <summary>A rectangular opening in a wall between two opposite corners.</summary>
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
        {
            if (wall == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("wall");
            if (Math.Abs(pntStart.Z - pntEnd.Z) < 1e-6) throw new Autodesk.Revit.Exceptions.ArgumentException("The opening has no height.");
            var op = new Opening();
            op.Data.Category = (long)BuiltInCategory.OST_SWallRectOpening;
            op.Data.HostId = wall.Id.Value;
            op.Data.LevelId = wall.Data.LevelId;
            op.Data.Extra["Rect"] = pntStart;
            op.Data.Extra["Rect2"] = pntEnd;
            return Doc.Add(op);
        }
    }

    /// <summary>Stand-in for Revit's creation methods of a family document: not the real Revit.</summary>
    public partial class FamilyItemFactory
    {
        internal readonly DB.Document Doc;
        internal FamilyItemFactory(DB.Document doc) { Doc = doc; }
    }
}
