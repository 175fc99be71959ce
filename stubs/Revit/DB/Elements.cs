// Stand-in for Revit's API (Autodesk.Revit.DB.Element and the plain elements): not the real Revit.
// An element's state is one ElementData, saved when a transaction first changes it and put back on a roll back.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    internal sealed class ElementData
    {
        public string Name = "";
        public long Category = (long)BuiltInCategory.INVALID;
        public long TypeId = -1, LevelId = -1, OwnerViewId = -1, HostId = -1;
        public bool Pinned;
        public Curve Curve;                     // a LocationCurve
        public XYZ Point;                       // a LocationPoint
        public double Rotation;
        public Dictionary<long, ParamSlot> Params = new Dictionary<long, ParamSlot>();
        public Dictionary<Guid, Entity> Entities = new Dictionary<Guid, Entity>();
        public List<List<Curve>> Loops = new List<List<Curve>>();   // sketches: floors, regions, openings
        public HashSet<long> Hidden = new HashSet<long>();
        public Dictionary<long, OverrideGraphicSettings> Overrides = new Dictionary<long, OverrideGraphicSettings>();
        public Dictionary<long, bool> Filters = new Dictionary<long, bool>();
        public Dictionary<string, object> Extra = new Dictionary<string, object>();   // immutable values only

        public ElementData Clone()
        {
            var c = (ElementData)MemberwiseClone();
            c.Params = Params.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
            c.Entities = Entities.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
            c.Loops = Loops.Select(l => l.ToList()).ToList();
            c.Hidden = new HashSet<long>(Hidden);
            c.Overrides = Overrides.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
            c.Filters = new Dictionary<long, bool>(Filters);
            c.Extra = new Dictionary<string, object>(Extra);
            return c;
        }
    }

    public partial class Element : IDisposable
    {
        internal ElementData Data = new ElementData();
        private Document doc;
        private long id = -1;
        private string uid = "";
        private long geometryVersion = -1;
        private List<Solid> geometry;

        internal Element() { }

        internal void Attach(Document d, long newId, string uniqueId)
        {
            doc = d; id = newId; uid = uniqueId;
        }

        public ElementId Id => new ElementId(id);
        public string UniqueId => uid;
        public Document Document => doc;
        public bool IsValidObject => doc != null && doc.Elements.TryGetValue(id, out Element e) && ReferenceEquals(e, this);
        /// <summary>
        /// Dispose does nothing in this stub, while Revit's Dispose frees the native object behind
        /// the element.
        /// </summary>
        public void Dispose() { }

        public virtual string Name
        {
            get => Data.Name == "" && doc != null && doc.Elements.TryGetValue(Data.TypeId, out Element type) ? type.Name : Data.Name;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                CheckName(value);
                Changing();
                Data.Name = value;
            }
        }

        /// <summary>Throws when the name is taken where names must differ.</summary>
        internal virtual void CheckName(string name) { }

        public Category Category => Category.Of(Data.Category);
        public ElementId LevelId => new ElementId(Data.LevelId);
        public ElementId OwnerViewId => new ElementId(Data.OwnerViewId);

        public bool Pinned
        {
            get => Data.Pinned;
            set { Changing(); Data.Pinned = value; }
        }

        public Location Location
        {
            get
            {
                if (Data.Curve != null) return new LocationCurve(this);
                if (Data.Point != null) return new LocationPoint(this);
                return null;
            }
        }

        public virtual ElementId GetTypeId() => new ElementId(Data.TypeId);

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            Changing();
            Data.TypeId = typeId.Value;
            return Id;
        }

        public bool IsHidden(View view) => view != null && view.Data.Hidden.Contains(id);
        /// <summary>
        /// The view argument is ignored here, and the answer depends only on the category not being
        /// Internal, while Revit answers for the given view.
        /// </summary>
        public bool CanBeHidden(View view) => Category != null && Category.CategoryType != CategoryType.Internal;

        // ------------------------------------------------------------------ extensible storage

        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("schema");
            return Data.Entities.TryGetValue(schema.GUID, out Entity e) ? e.Copy() : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.");
            Changing();
            Data.Entities[entity.Schema.GUID] = entity.Copy();
        }

        // ------------------------------------------------------------------ geometry

        /// <summary>The element's solids, less what cuts it: the elements joined to it that cut it, the voids cutting it, its openings.</summary>
        public GeometryElement get_Geometry(Options options)
        {
            // The options argument is ignored here, so detail level, view and references play no
            // part, as they do in Revit. The result holds only the solids left once joins, voids
            // and hosted openings are cut away.
            var solids = CutSolids();
            if (solids == null) return null;
            return new GeometryElement(solids.Cast<GeometryObject>());
        }

        /// <summary>
        /// The view argument is ignored here, so this always gives the model box. Revit gives a
        /// view-specific box when a view is passed. The box is built from the cut solids, or from
        /// OwnBox when there are none.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            var solids = CutSolids();
            if (solids == null || solids.Count == 0) return OwnBox();
            return Solid.BoxOf(solids.SelectMany(s => s.Pieces)) ?? OwnBox();
        }

        /// <summary>A box for an element with no solid (a level, a grid); null by default.</summary>
        internal virtual BoundingBoxXYZ OwnBox() => null;

        /// <summary>The element's own solids before any cut; null when it has no geometry.</summary>
        internal virtual List<Solid> OwnSolids() => null;

        /// <summary>What this element cuts out of the element it is hosted in (an opening, a door).</summary>
        internal virtual List<Solid> CutOfHost() => null;

        internal List<Solid> CutSolids()
        {
            if (ShowsNoSolid) return new List<Solid>();
            if (doc == null) return OwnSolids();
            if (geometryVersion == doc.Version && geometry != null) return geometry;
            var own = OwnSolids();
            if (own == null) return null;
            var cutters = new List<ConvexPiece>();
            foreach (JoinLink j in doc.State.Joins.Where(j => j.Cut == id))
                cutters.AddRange(Own(j.Cutter));
            foreach (JoinLink j in doc.State.VoidCuts.Where(j => j.Cut == id))
                cutters.AddRange(Own(j.Cutter));
            foreach (Element hosted in doc.Elements.Values.Where(e => e.Data.HostId == id))
            {
                var cut = hosted.CutOfHost();
                if (cut != null) cutters.AddRange(cut.SelectMany(s => s.Pieces));
            }
            var result = cutters.Count == 0 ? own
                : own.Select(s => new Solid(BooleanOperationsUtils.Subtract(s.Pieces, cutters))).Where(s => s.Pieces.Count > 0).ToList();
            geometry = result;
            geometryVersion = doc.Version;
            return result;
        }

        private IEnumerable<ConvexPiece> Own(long other)
        {
            Element e = doc.GetElement(new ElementId(other));
            var s = e?.OwnSolids();
            return s == null ? Enumerable.Empty<ConvexPiece>() : s.SelectMany(x => x.Pieces);
        }

        internal static bool BoxesMeet(Element a, Element b, double tol)
        {
            var ba = a.get_BoundingBox(null); var bb = b.get_BoundingBox(null);
            if (ba == null || bb == null) return false;
            return new Outline(ba.Min, ba.Max).Intersects(new Outline(bb.Min, bb.Max), tol);
        }

        /// <summary>The volume two elements share (own solids when uncut is asked).</summary>
        internal static double SharedVolume(Element a, Element b, bool cut)
        {
            var sa = cut ? a.CutSolids() : a.OwnSolids();
            var sb = cut ? b.CutSolids() : b.OwnSolids();
            if (sa == null || sb == null) return 0;
            double v = 0;
            foreach (ConvexPiece p in sa.SelectMany(s => s.Pieces))
                foreach (ConvexPiece q in sb.SelectMany(s => s.Pieces))
                {
                    var x = p.Intersect(q);
                    if (x != null) v += x.Volume();
                }
            return v;
        }

        // ------------------------------------------------------------------ the stand-in's own bookkeeping

        /// <summary>Records the element's state before a change (the transaction can take it back).</summary>
        internal void Changing()
        {
            if (doc == null) return;
            doc.Touch(this);
        }

        /// <summary>True when deleting the other element deletes this one too.</summary>
        internal virtual bool DependsOn(Element other)
        {
            if (Data.HostId == other.id || Data.TypeId == other.id || Data.OwnerViewId == other.id) return true;
            if (other is Level && (Data.LevelId == other.id
                || Id_(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM).Value == other.id
                || Id_(BuiltInParameter.WALL_BASE_CONSTRAINT).Value == other.id)) return true;
            return false;
        }

        internal Level LevelOf(BuiltInParameter bip)
            => doc?.GetElement(Id_(bip)) as Level ?? doc?.GetElement(LevelId) as Level;

        public override string ToString() => GetType().Name + " " + id + " " + Name;
    }

    public abstract partial class Location
    {
        internal readonly Element Owner;
        internal Location(Element owner) { Owner = owner; }

        public bool Move(XYZ translation)
        {
            ElementTransformUtils.MoveElement(Owner.Document, Owner.Id, translation);
            // This stub always returns true after the move, while Revit's Move returns false when
            // the element could not be moved.
            return true;
        }
    }

    public partial class LocationPoint : Location
    {
        internal LocationPoint(Element owner) : base(owner) { }

        public XYZ Point
        {
            get => Owner.Data.Point;
            set { Owner.Changing(); Owner.Data.Point = value; }
        }

        public double Rotation => Owner.Data.Rotation;
    }

    public partial class LocationCurve : Location
    {
        internal LocationCurve(Element owner) : base(owner) { }

        public Curve Curve
        {
            get => Owner.Data.Curve;
            set
            {
                if (value == null) throw new Autodesk.Revit.Exceptions.ArgumentNullException("value");
                Owner.Changing();
                Owner.Data.Curve = value;
            }
        }
    }

    public partial class Category
    {
        private static readonly Dictionary<long, Category> known = new Dictionary<long, Category>();

        private Category(long id, string name, CategoryType type) { Id = new ElementId(id); Name = name; CategoryType = type; }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
        public BuiltInCategory BuiltInCategory => (BuiltInCategory)Id.Value;

        internal static Category Of(long id)
        {
            if (id == (long)BuiltInCategory.INVALID) return null;
            lock (known)
            {
                if (known.TryGetValue(id, out Category c)) return c;
                c = new Category(id, NameOf((BuiltInCategory)id), TypeOf((BuiltInCategory)id));
                known[id] = c;
                return c;
            }
        }

        private static string NameOf(BuiltInCategory c)
        {
            switch (c)
            {
                case BuiltInCategory.OST_Walls: return "Walls";
                case BuiltInCategory.OST_Windows: return "Windows";
                case BuiltInCategory.OST_Doors: return "Doors";
                case BuiltInCategory.OST_Floors: return "Floors";
                case BuiltInCategory.OST_Lines: return "Lines";
                case BuiltInCategory.OST_Columns: return "Columns";
                case BuiltInCategory.OST_GenericModel: return "Generic Models";
                case BuiltInCategory.OST_Grids: return "Grids";
                case BuiltInCategory.OST_Levels: return "Levels";
                case BuiltInCategory.OST_Views: return "Views";
                case BuiltInCategory.OST_TextNotes: return "Text Notes";
                case BuiltInCategory.OST_Materials: return "Materials";
                case BuiltInCategory.OST_FloorOpening: return "Floor Openings";
                case BuiltInCategory.OST_SWallRectOpening: return "Rectangular Straight Wall Opening";
                case BuiltInCategory.OST_StructuralFoundation: return "Structural Foundations";
                case BuiltInCategory.OST_StructuralFraming: return "Structural Framing";
                case BuiltInCategory.OST_StructuralColumns: return "Structural Columns";
                case BuiltInCategory.OST_DetailComponents: return "Detail Items";
                case BuiltInCategory.OST_AnalyticalMember: return "Analytical Members";
                default: return c.ToString();
            }
        }

        private static CategoryType TypeOf(BuiltInCategory c)
        {
            switch (c)
            {
                case BuiltInCategory.OST_Grids: case BuiltInCategory.OST_Levels: case BuiltInCategory.OST_TextNotes:
                case BuiltInCategory.OST_DetailComponents: case BuiltInCategory.OST_Lines:
                    return CategoryType.Annotation;
                case BuiltInCategory.OST_Views: case BuiltInCategory.OST_Materials: return CategoryType.Internal;
                case BuiltInCategory.OST_AnalyticalMember: return CategoryType.AnalyticalModel;
                default: return CategoryType.Model;
            }
        }
    }

    /// <summary>A type: the kind of an element, in a family (system or loadable) of its own name.</summary>
    public partial class ElementType : Element
    {
        internal ElementType() { }

        public virtual string FamilyName => Data.Extra.TryGetValue("FamilyName", out object f) ? (string)f : "";

        internal override void CheckName(string name)
        {
            if (Document == null) return;
            if (Document.Elements.Values.OfType<ElementType>().Any(t => !ReferenceEquals(t, this) && t.GetType() == GetType()
                    && t.FamilyName == FamilyName && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
        }

        /// <summary>A copy of the type under a new name.</summary>
        public virtual ElementType Duplicate(string name)
        {
            CheckName(name);
            var copy = (ElementType)Activator.CreateInstance(GetType(), true);
            copy.Data = Data.Clone();
            copy.Data.Name = name;
            copy.Data.Entities.Clear();
            Document.Add(copy);
            copy.Duplicated(this);
            return copy;
        }

        internal virtual void Duplicated(ElementType source) { }
    }

    public partial class Level : Element
    {
        internal Level() { Data.Category = (long)BuiltInCategory.OST_Levels; }

        public double Elevation
        {
            get => Data.Extra.TryGetValue("Elevation", out object e) ? (double)e : 0;
            set { Changing(); Data.Extra["Elevation"] = value; }
        }

        /// <summary>
        /// This stub returns the same value as Elevation, while in Revit the two differ whenever
        /// the level's elevation base is not the project origin.
        /// </summary>
        public double ProjectElevation => Elevation;

        public static Level Create(Document document, double elevation)
        {
            var l = new Level();
            l.Data.Extra["Elevation"] = elevation;
            document.Add(l);
            int n = document.Elements.Values.OfType<Level>().Count();
            string name = "Level " + n;
            while (document.Elements.Values.OfType<Level>().Any(x => x.Name == name)) name = "Level " + (++n);
            l.Data.Name = name;
            return l;
        }

        internal override void CheckName(string name)
        {
            if (Document != null && Document.Elements.Values.OfType<Level>().Any(l => !ReferenceEquals(l, this) && l.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use.");
        }
    }

    public partial class Material : Element
    {
        internal Material() { Data.Category = (long)BuiltInCategory.OST_Materials; }

        public string MaterialClass
        {
            get => Data.Extra.TryGetValue("Class", out object c) ? (string)c : "";
            set { Changing(); Data.Extra["Class"] = value; }
        }

        public Color Color
        {
            get => Data.Extra.TryGetValue("Color", out object c) ? (Color)c : new Color(128, 128, 128);
            set { Changing(); Data.Extra["Color"] = value; }
        }

        /// <summary>
        /// This stub accepts any name, including one already in use, while Revit's Material.Create
        /// throws for a name that is already taken.
        /// </summary>
        public static ElementId Create(Document document, string name)
        {
            var m = new Material();
            m.Data.Name = name;
            document.Add(m);
            return m.Id;
        }
    }

    /// <summary>A grid line, its name and its bubbles in each view.</summary>
    public partial class Grid : Element
    {
        internal Grid() { Data.Category = (long)BuiltInCategory.OST_Grids; }

        public Curve Curve => Data.Curve;
        public bool IsCurved => !(Data.Curve is Line);

        public static Grid Create(Document document, Line line)
        {
            var g = new Grid();
            g.Data.Curve = line;
            document.Add(g);
            int n = document.Elements.Values.OfType<Grid>().Count();
            string name = n.ToString();
            while (document.Elements.Values.OfType<Grid>().Any(x => x.Name == name)) name = (++n).ToString();
            g.Data.Name = name;
            return g;
        }

        public static Grid Create(Document document, Arc arc)
        {
            var g = new Grid();
            g.Data.Curve = arc;
            document.Add(g);
            g.Data.Name = document.Elements.Values.OfType<Grid>().Count().ToString();
            return g;
        }

        internal override void CheckName(string name)
        {
            if (Document != null && Document.Elements.Values.OfType<Grid>().Any(l => !ReferenceEquals(l, this) && l.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use by another grid.");
        }

        internal override BoundingBoxXYZ OwnBox()
        {
            XYZ a = Curve.GetEndPoint(0), b = Curve.GetEndPoint(1);
            var o = new Outline(a, b);
            return new BoundingBoxXYZ { Min = o.MinimumPoint, Max = o.MaximumPoint };
        }

        private string Key(DatumEnds end, View view) => "Bubble" + (int)end + "@" + view.Id.Value;

        /// <summary>By default the bubble shows at the end of the line only.</summary>
        public bool IsBubbleVisibleInView(DatumEnds datumEnd, View view)
            => Data.Extra.TryGetValue(Key(datumEnd, view), out object v) ? (bool)v : datumEnd == DatumEnds.End1;

        public void ShowBubbleInView(DatumEnds datumEnd, View view) { Changing(); Data.Extra[Key(datumEnd, view)] = true; }
        public void HideBubbleInView(DatumEnds datumEnd, View view) { Changing(); Data.Extra[Key(datumEnd, view)] = false; }
    }

    /// <summary>A colour.</summary>
    public partial class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
        /// <summary>
        /// This is fixed at true in this stub, while Revit's Color reports false for an invalid
        /// colour such as Color.InvalidColorValue.
        /// </summary>
        public bool IsValid => true;
        public override bool Equals(object obj) => obj is Color c && c.Red == Red && c.Green == Green && c.Blue == Blue;
        public override int GetHashCode() => (Red << 16) | (Green << 8) | Blue;
        public override string ToString() => Red.ToString("X2") + Green.ToString("X2") + Blue.ToString("X2");
    }
}
