/*
 * Sorts the model's solids into join kinds and measures how two of them meet, for Auto Join.
 * JoinKinds.Of gives an element a JoinKind from its category, its structural material, the names
 * of it and its type and the materials of its layers; JoinOrder turns a kind into a rank, the
 * higher rank cutting the lower, and keeps the user's order choices in a small key=value file
 * under the roaming application data folder. JoinSolids reads an element's solids at fine detail
 * and computes the area two elements touch in and the volume they overlap, each giving -1 when
 * reading the geometry throws. JoinItem, JoinPair and JoinReport are the records a run passes
 * around: items with their bounds, pairs of cutter and cut, and the counts reported at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace SyteNex;

/// <summary>
/// A solid of the model as the joins see it: its kind, the volume it has, the box around where it is.
/// </summary>
internal sealed class JoinItem
{
    /// <summary>
    /// -1 means not yet read; the first read of Volume sums the solids of El and stores the total,
    /// so the geometry is fetched once per item. El must be set before Volume is read.
    /// </summary>
    double volume = -1;
    public Element El;
    public JoinKind Kind;
    public double Volume => volume < 0 ? (volume = JoinSolids.SolidsOf(El).Sum(s => s.Volume)) : volume;
    /// <summary>
    /// Depth, Length and PlanArea come from this box, not the solid: with Min (0,0,0) and Max
    /// (2,0.5,1) feet, Depth is 1, Length (the longer plan side) 2 and PlanArea 1.
    /// </summary>
    public XYZ Min, Max;
    public bool InScope;
    public double Depth => Max.Z - Min.Z;
    public double Length => Math.Max(Max.X - Min.X, Max.Y - Min.Y);
    public double PlanArea => (Max.X - Min.X) * (Max.Y - Min.Y);
}

/// <summary>A pair of JoinItem.</summary>
internal sealed class JoinPair
{
    public JoinItem Cutter, Cut;
    public bool Old;
    public bool Touch;
}

/// <summary>
/// What a run of Auto Join found and did.
/// </summary>
internal sealed class JoinReport
{
    public int Elements, Made, Turned, Right, Touching, TouchMade, Warnings;
    public readonly Dictionary<string, int> ByKind = new Dictionary<string, int>();
    public readonly List<string> Refused = new List<string>(), TouchLeft = new List<string>();
    public double Seconds;
    public int EndCutViews;
    public ModelLineUp.Done LinedUp;
}

/// <summary>
/// The solids of an element and what two elements share: the faces they meet in, the volume they overlap.
/// </summary>
internal static class JoinSolids
{
    // the solids of an element at fine detail, those of its instance geometry too
    public static List<Solid> SolidsOf(Element el)
    {
        List<Solid> solids = new List<Solid>();
        // Solids lying directly in the geometry and those inside a GeometryInstance are both
        // gathered, the latter in model position since GetInstanceGeometry applies the instance's
        // transform; solids of 1e-9 cubic feet or less are dropped, and an exception keeps
        // whatever was gathered before it.
        try
        {
            GeometryElement geo = el.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (geo == null) return solids;
            foreach (GeometryObject obj in geo)
            {
                Solid s = obj as Solid;
                if (s != null && s.Volume > 1e-9) solids.Add(s);
                GeometryInstance gi = obj as GeometryInstance;
                if (gi != null)
                    foreach (GeometryObject o in gi.GetInstanceGeometry())
                    {
                        s = o as Solid;
                        if (s != null && s.Volume > 1e-9) solids.Add(s);
                    }
            }
        }
        catch (Exception) { }
        return solids;
    }

    /// <summary>The area in which the plane faces of a lie on faces of b turned the other way (square feet).
    /// -1 when the geometry is not there to read.</summary>
    public static double Contact(Element a, Element b)
    {
        try
        {
            // A face of a counts when some planar face of a solid of b faces the opposite way in
            // its plane, within 0.5 mm; a 20 mm slab extruded from the face then measures how much
            // of it lies on b.
            double tol = RevitKit.Mm(0.5);
            double probe = RevitKit.Mm(20);
            double shared = 0;
            List<Solid> sb = SolidsOf(b);
            if (sb.Count == 0) return 0;
            foreach (Solid sa in SolidsOf(a))
                foreach (Face fa in sa.Faces)
                {
                    PlanarFace pa = fa as PlanarFace;
                    if (pa == null) continue;
                    XYZ na = pa.FaceNormal;
                    foreach (Solid sbSolid in sb)
                    {
                        bool inFace = false;
                        foreach (Face gf in sbSolid.Faces)
                        {
                            PlanarFace pg = gf as PlanarFace;
                            if (pg == null) continue;
                            // A dot product of -0.9999 or less means the normals are within about
                            // 0.8 degrees of opposite.
                            if (na.DotProduct(pg.FaceNormal) > -0.9999) continue;   // not facing the other way
                            if (Math.Abs((pg.Origin - pa.Origin).DotProduct(na)) > tol) continue;
                            inFace = true;
                            break;
                        }
                        if (!inFace) continue;
                        // The face is pushed out along its own normal first, into b when the faces
                        // touch from outside, and the other way only when that finds nothing; the
                        // break keeps a face from counting twice against one solid of b.
                        foreach (XYZ n in new[] { na, na.Negate() })
                        {
                            double ov = 0;
                            try
                            {
                                Solid f = BooleanOperationsUtils.ExecuteBooleanOperation(
                                    GeometryCreationUtilities.CreateExtrusionGeometry(fa.GetEdgesAsCurveLoops(), n, probe), sbSolid,
                                    BooleanOperationsType.Intersect);
                                if (f != null) ov = f.Volume;
                            }
                            catch (Exception) { ov = 0; }
                            // Dividing the overlap by the 20 mm depth gives the area: a 1 sq ft
                            // face fully on b overlaps about 0.0656 cubic feet and adds 1, half of
                            // it on b adds 0.5. Where b is thinner than 20 mm behind the face, the
                            // area comes out smaller.
                            if (ov > 1e-12) { shared += ov / probe; break; }
                        }
                    }
                }
            return shared;
        }
        catch (Exception) { return -1; }
    }

    /// <summary>The volume a and b overlap: the concrete both would pour (cubic feet); -1 when the geometry is not there.</summary>
    public static double Shared(Element a, Element b)
    {
        // Every solid of a is intersected with every solid of b and the volumes summed; a Boolean
        // that throws here fails the whole call with -1, whereas in Contact a failing extrusion
        // only counts as no overlap.
        try
        {
            double v = 0;
            List<Solid> sb = SolidsOf(b);
            foreach (Solid sa in SolidsOf(a))
                foreach (Solid bs in sb)
                {
                    Solid inter = BooleanOperationsUtils.ExecuteBooleanOperation(sa, bs, BooleanOperationsType.Intersect);
                    if (inter != null) v += inter.Volume;
                }
            return v;
        }
        catch (Exception) { return -1; }
    }
}

/// <summary>Says what a solid of the model is for the joins: by its category, its names and the material it is made of.</summary>
internal static class JoinKinds
{
    static readonly ElementId Foundations = new ElementId(BuiltInCategory.OST_StructuralFoundation);
    static readonly ElementId Floors = new ElementId(BuiltInCategory.OST_Floors);
    static readonly ElementId Framing = new ElementId(BuiltInCategory.OST_StructuralFraming);
    static readonly ElementId Columns = new ElementId(BuiltInCategory.OST_StructuralColumns);
    static readonly ElementId Walls = new ElementId(BuiltInCategory.OST_Walls);
    static readonly ElementId Generic = new ElementId(BuiltInCategory.OST_GenericModel);
    /// <summary>
    /// The six categories for which Of can give a kind other than None.
    /// </summary>
    public static readonly BuiltInCategory[] Searched =
    {
        BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_Walls, BuiltInCategory.OST_GenericModel
    };

    /// <summary>
    /// The category picks the branch; in most branches the Plain word test on the names and
    /// material text turns the structural kind into Plain. Steel or wood framing and columns,
    /// non-basic walls, floors that are not foundation slabs and are thinner than 60 mm, and
    /// generic models of other families give None.
    /// </summary>
    public static JoinKind Of(Document doc, Element e)
    {
        Category cat = e.Category;
        if (cat == null) return JoinKind.None;
        ElementId c = cat.Id;
        if (c == Walls) return OfWall(doc, e as Wall);
        if (c == Floors)
        {
            Floor f = e as Floor;
            if (f == null) return JoinKind.None;
            FloorType ft = doc.GetElement(f.GetTypeId()) as FloorType;
            bool plain = Plain(Names(doc, e) + " " + LayerMaterials(doc, ft?.GetCompoundStructure()));
            // A foundation slab returns before the thickness test, so a thin slab of a foundation
            // type still takes part.
            if (ft != null && ft.IsFoundationSlab)
                return plain ? JoinKind.Plain : JoinKind.Foundation;
            // a floor thinner than 60 mm is left out of the joins
            Parameter th = f.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
            // A missing thickness, or one not stored as a number, keeps the floor in: 50 mm gives
            // None, 150 mm gives Slab, or Plain when its names say so.
            if (th != null && th.StorageType == StorageType.Double && th.AsDouble() < RevitKit.Mm(60)) return JoinKind.None;
            return plain ? JoinKind.Plain : JoinKind.Slab;
        }
        if (c == Foundations)
        {
            // A floor in this category is tested on its type's layer materials, any other
            // foundation on its structural material.
            if (e is Floor)
            {
                FloorType ft = doc.GetElement(e.GetTypeId()) as FloorType;
                return Plain(Names(doc, e) + " " + LayerMaterials(doc, ft?.GetCompoundStructure()))
                    ? JoinKind.Plain : JoinKind.Foundation;
            }
            return Plain(Names(doc, e) + " " + MaterialName(doc, e)) ? JoinKind.Plain : JoinKind.Foundation;
        }
        if (c == Framing || c == Columns)
        {
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null) return JoinKind.None;
            // Concrete is the default, so an element whose material type cannot be read stays in
            // the joins.
            Autodesk.Revit.DB.Structure.StructuralMaterialType sm = Autodesk.Revit.DB.Structure.StructuralMaterialType.Concrete;
            try { sm = fi.StructuralMaterialType; } catch (Exception) { }
            if (sm == Autodesk.Revit.DB.Structure.StructuralMaterialType.Steel ||
                sm == Autodesk.Revit.DB.Structure.StructuralMaterialType.Wood) return JoinKind.None;
            if (Plain(Names(doc, e) + " " + MaterialName(doc, e))) return JoinKind.Plain;
            return c == Framing ? JoinKind.Beam : JoinKind.Column;
        }
        if (c == Generic)
        {
            FamilyInstance fi = e as FamilyInstance;
            if (fi == null || fi.Symbol == null) return JoinKind.None;
            // The family name is upper-cased, so every test below, the end cut name included,
            // ignores case.
            string fname = (fi.Symbol.FamilyName ?? "").ToUpperInvariant();
            if (!fname.StartsWith("QUADATRA ")) return JoinKind.None;
            if (fname == "QUADATRA end cut".ToUpperInvariant()) return JoinKind.None;
            // A family whose name has the word WALL and not the word RC is masonry; with RC it
            // falls on to the plain test and otherwise counts as a beam, like every other such
            // family.
            if (HasWord(fname, "WALL") && !HasWord(fname, "RC")) return JoinKind.Masonry;
            if (Plain(fname)) return JoinKind.Plain;
            return JoinKind.Beam;
        }
        return JoinKind.None;
    }

    /// <summary>What a basic wall is: by the type mark of an QUADATRA plan, else by an QUADATRA type name, else by the
    /// names and materials of its type.</summary>
    static JoinKind OfWall(Document doc, Wall w)
    {
        if (w == null) return JoinKind.None;
        WallType t = w.WallType;
        if (t == null || t.Kind != WallKind.Basic) return JoinKind.None;
        string tName = (t.Name ?? "").ToUpperInvariant();
        // the type mark comes first, then the name and the materials
        string mark = PlanStore.TypeMark(t);
        if (mark == "rc_wall") return JoinKind.ConcreteWall;
        if (mark == "wall") return JoinKind.Masonry;
        // A type named with the tab's prefix is concrete only when its name has the word RC, or
        // CONCRETE or SHEAR anywhere; otherwise masonry.
        if (tName.StartsWith("QUADATRA "))
            return !HasWord(tName, "RC") && !tName.Contains("CONCRETE") && !tName.Contains("SHEAR")
                ? JoinKind.Masonry
                : JoinKind.ConcreteWall;
        CompoundStructure cs = t.GetCompoundStructure();
        string mats = LayerMaterials(doc, cs);
        string all = (tName + " " + mats).ToUpperInvariant();
        // Masonry words are tested before concrete ones, so a type whose name or layer materials
        // mention both BLOCK and CONCRETE is masonry; three of the tests are on Arabic-script
        // words.
        if (all.Contains("MASONRY") || HasWord(all, "CMU") || all.Contains("BLOCK") || all.Contains("BRICK")
            || all.Contains("طوب") || all.Contains("بلوك") || all.Contains("مباني"))
            return JoinKind.Masonry;
        // A concrete wall whose text also passes Plain, such as one with a LEAN CONCRETE layer,
        // becomes Plain; a wall matching nothing falls through to masonry.
        if (Concrete(all) || ConcreteClass(doc, cs)) return Plain(all) ? JoinKind.Plain : JoinKind.ConcreteWall;
        return JoinKind.Masonry;
    }

    static string Names(Document doc, Element e)
    {
        string s = e.Name ?? "";
        ElementType et = doc.GetElement(e.GetTypeId()) as ElementType;
        if (et != null) s += " " + et.Name + " " + et.FamilyName;
        return s;
    }

    static string MaterialName(Document doc, Element e)
    {
        // The instance's own structural material is tried before its type's and the first that
        // names a Material wins; its class is added to the name for the word tests.
        foreach (Element host in new[] { e, doc.GetElement(e.GetTypeId()) })
        {
            if (host == null) continue;
            Parameter p = host.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            if (p == null || p.StorageType != StorageType.ElementId) continue;
            Material m = doc.GetElement(p.AsElementId()) as Material;
            if (m != null) return m.Name + " " + m.MaterialClass;
        }
        return "";
    }

    static string LayerMaterials(Document doc, CompoundStructure cs)
    {
        if (cs == null) return "";
        StringBuilder sb = new StringBuilder();
        foreach (CompoundStructureLayer l in cs.GetLayers())
        {
            Material m = doc.GetElement(l.MaterialId) as Material;
            if (m != null) sb.Append(' ').Append(m.Name).Append(' ').Append(m.MaterialClass);
        }
        return sb.ToString();
    }

    static bool ConcreteClass(Document doc, CompoundStructure cs)
    {
        if (cs == null || cs.LayerCount == 0) return false;
        // An out-of-range structural index falls back to the first core layer, clamped into the
        // layers: with 3 layers, an index of -1 and a first core layer of 1 it reads layer 1,
        // while a first core index of 5 would read layer 2.
        int i = cs.StructuralMaterialIndex;
        if (i < 0 || i >= cs.LayerCount) i = Math.Max(0, Math.Min(cs.LayerCount - 1, cs.GetFirstCoreLayerIndex()));
        Material m = doc.GetElement(cs.GetLayers()[i].MaterialId) as Material;
        return m != null && string.Equals(m.MaterialClass, "Concrete", StringComparison.OrdinalIgnoreCase);
    }

    static bool Concrete(string text)
    {
        string o = (text ?? "").ToUpperInvariant();
        // RC and RCC must be whole words, while CONCRETE, BETON and an Arabic-script stem may sit
        // inside longer words.
        return o.Contains("CONCRETE") || o.Contains("BETON") || o.Contains("خرسان") || HasWord(o, "RC") || HasWord(o, "RCC");
    }

    public static bool Plain(string text)
    {
        string o = (text ?? "").ToUpperInvariant();
        // PC and PCC must be whole words; PLAIN, LEAN CONCRETE, BLINDING and an Arabic-script word
        // may appear anywhere.
        return HasWord(o, "PC") || HasWord(o, "PCC") || o.Contains("PLAIN") || o.Contains("LEAN CONCRETE")
            || o.Contains("BLINDING") || o.Contains("عادي");
    }

    public static bool HasWord(string text, string word)
    {
        int from = 0, at;
        // The search is ordinal and case-sensitive, so callers pass upper-cased text; a match
        // counts only when no letter touches it on either side, digits and signs being boundaries.
        // HasWord("C30 RC-WALL", "RC") is true; HasWord("SOURCE", "RC") is false because U comes
        // before it, and the search then goes on from the end of the failed match.
        while ((at = text.IndexOf(word, from, StringComparison.Ordinal)) >= 0)
        {
            bool left = at == 0 || !char.IsLetter(text[at - 1]);
            int end = at + word.Length;
            bool right = end >= text.Length || !char.IsLetter(text[end]);
            if (left && right) return true;
            from = end;
        }
        return false;
    }

    /// <summary>The kind's name in a message, "footing / raft", "beams / tie beams".</summary>
    public static string Title(JoinKind k, bool many)
    {
        switch (k)
        {
            case JoinKind.Foundation: return many ? "footings / rafts" : "footing / raft";
            case JoinKind.Slab: return many ? "slabs" : "slab";
            case JoinKind.Beam: return many ? "beams / tie beams" : "beam / tie beam";
            case JoinKind.Column: return many ? "columns" : "column";
            case JoinKind.ConcreteWall: return many ? "concrete walls" : "concrete wall";
            case JoinKind.Plain: return many ? "plain concrete" : "plain concrete";
            case JoinKind.Masonry: return many ? "masonry walls" : "masonry wall";
            default: return "";
        }
    }
}

/// <summary>
/// The order of the joins for Auto Join: which kind of concrete cuts which, kept between runs.
/// </summary>
internal sealed class JoinOrder
{
    /// <summary>
    /// These defaults stand for any key the settings file lacks, or for all of them when there is
    /// no file.
    /// </summary>
    public bool SlabCutsBeam = true, FixOld = true;
    public bool ColumnFull;
    public bool LineUpFaces = true;
    public double LineUpMm = LineUp.DefaultMm;

    /// <summary>The rank of a kind: the higher one cuts the lower.</summary>
    public int Rank(JoinKind k)
    {
        switch (k)
        {
            // Foundations rank above, and plain concrete and masonry below, the middle ranks of
            // 70, 60 and 50.
            case JoinKind.Foundation: return 100;
            case JoinKind.Plain: return 20;
            case JoinKind.Masonry: return 10;
            case JoinKind.Slab: case JoinKind.Beam: case JoinKind.Column: case JoinKind.ConcreteWall:
                // A concrete wall takes the column's place, and the rank falls by 10 per place:
                // with the defaults Middle is slab, column, beam, so a slab ranks 70, a column or
                // concrete wall 60 and a beam 50.
                JoinKind key = k == JoinKind.ConcreteWall ? JoinKind.Column : k;
                return 70 - 10 * Array.IndexOf(Middle(), key);
            default: return 0;
        }
    }

    /// <summary>The three kinds between footings and plain concrete, the strongest first.</summary>
    public JoinKind[] Middle()
    {
        // SlabCutsBeam puts slabs above beams and ColumnFull puts columns first; a new array is
        // built on each call.
        if (SlabCutsBeam)
            return ColumnFull
                ? new[] { JoinKind.Column, JoinKind.Slab, JoinKind.Beam }
                : new[] { JoinKind.Slab, JoinKind.Column, JoinKind.Beam };
        return ColumnFull
            ? new[] { JoinKind.Column, JoinKind.Beam, JoinKind.Slab }
            : new[] { JoinKind.Beam, JoinKind.Slab, JoinKind.Column };
    }

    /// <summary>Human description of the order, for the report.</summary>
    public string Describe()
    {
        List<string> parts = new List<string>() { "Footings and rafts" };
        foreach (JoinKind k in Middle())
            parts.Add(k == JoinKind.Beam ? "Beams and tie beams"
                : k == JoinKind.Slab ? "Slabs" : "Columns and concrete walls");
        parts.Add("Plain concrete");
        parts.Add("Masonry walls");
        return string.Join("  >  ", parts);
    }

    static string File() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SyteNex", "AutoJoin.txt");

    public static JoinOrder Load()
    {
        JoinOrder o = new JoinOrder();
        try
        {
            if (!System.IO.File.Exists(File())) return o;
            foreach (string ln in System.IO.File.ReadAllLines(File()))
            {
                // Lines with no '=' or one at the start are skipped and unknown keys ignored; a
                // value is true only when it is exactly 1 after trimming.
                int eq = ln.IndexOf('=');
                if (eq <= 0) continue;
                string k = ln.Substring(0, eq).Trim();
                bool v = ln.Substring(eq + 1).Trim() == "1";
                // LineUpMm is parsed with the invariant culture and kept only from 1 to 25, so 30
                // or an unreadable value leaves the default; a read error keeps what was read
                // before it.
                if (k == "SlabCutsBeam") o.SlabCutsBeam = v;
                else if (k == "ColumnFull") o.ColumnFull = v;
                else if (k == "FixOld") o.FixOld = v;
                else if (k == "LineUp") o.LineUpFaces = v;
                else if (k == "LineUpMm" && double.TryParse(ln.Substring(eq + 1).Trim(),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double mm)
                         && mm >= 1 && mm <= 25) o.LineUpMm = mm;
            }
        }
        catch (Exception) { }
        return o;
    }

    public void Save()
    {
        try
        {
            // The folder is created first; any failure is ignored and the choices are then not
            // kept for the next run.
            Directory.CreateDirectory(Path.GetDirectoryName(File()));
            // LineUpMm is written rounded to a whole number, so 4.4 is saved as 4 and read back as
            // 4.
            System.IO.File.WriteAllLines(File(), new[]
            {
                "SlabCutsBeam=" + (SlabCutsBeam ? "1" : "0"),
                "ColumnFull=" + (ColumnFull ? "1" : "0"),
                "FixOld=" + (FixOld ? "1" : "0"),
                "LineUp=" + (LineUpFaces ? "1" : "0"),
                "LineUpMm=" + LineUpMm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            });
        }
        catch (Exception) { }
    }
}
