#nullable disable
using System.Collections.Generic; using System.Linq;
using Autodesk.Revit.DB; using Autodesk.Revit.DB.Structure;
namespace SyteNex{
// Revit geometry + classification helpers.
internal static class ModelKit{
    /// <summary>
    /// Factors from Revit's internal feet to metric: cubic feet to m³, square feet to m², feet to
    /// m. For example, 10 ft × 0.3048 = 3.048 m.
    /// </summary>
    public const double CubicFeet=0.0283168466,SquareFeet=0.09290304,Feet=0.3048;
    // the model's take-off elements with their kind (the selection when
    // given, else the whole document).
    public static List<System.Collections.Generic.KeyValuePair<Element,JoinKind>>
        Elements(Document doc,ICollection<ElementId> selection){
        var r=new List<System.Collections.Generic.KeyValuePair<Element,JoinKind>>();
        // A null or empty selection means the whole document.
        var fc=selection!=null&&selection.Count>0
            ? new FilteredElementCollector(doc,selection)
            : new FilteredElementCollector(doc);
        var cats=new ElementMulticategoryFilter(JoinKinds.Searched.ToList());
        foreach(var el in fc.WhereElementIsNotElementType().WherePasses(cats)){
            // Element types and non-model categories (annotation, analytical and so on) are never
            // taken off.
            if(el.Category==null||el.Category.CategoryType!=CategoryType.Model
               ||el is ElementType) continue;
            // An element that cannot be classified is skipped alone, and the rest of the list
            // still comes back.
            JoinKind k; try{k=JoinKinds.Of(doc,el);}catch{continue;}
            // Elements of kind None are left out of the result.
            if(k!=JoinKind.None) r.Add(new System.Collections.Generic.KeyValuePair<Element,JoinKind>(el,k));
        }
        return r;}
    public static long Num(ElementId id){return id.Value;}
    public static List<Solid> SolidsOf(Element el){
        var r=new List<Solid>();
        // Any failure to read the geometry gives an empty list, never an exception.
        GeometryElement ge;try{ge=el.get_Geometry(new Options{DetailLevel=ViewDetailLevel.Fine});}catch{return r;}
        if(ge==null) return r; Collect(ge,r); return r;}
    static void Collect(GeometryElement ge,List<Solid> solids){
        // Solids of near-zero volume (edge- or face-only results) are dropped. Instances are
        // opened recursively, so nested family geometry is collected too.
        foreach(var go in ge){var s=go as Solid; if(s!=null&&s.Volume>1e-9){solids.Add(s);continue;}
            var gi=go as GeometryInstance; if(gi==null) continue;
            var inst=gi.GetInstanceGeometry(); if(inst!=null) Collect(inst,solids);}}
    public static double Volume(Element el){return SolidsOf(el).Sum(s=>s.Volume);}
    /// <summary>
    /// Sums the intersections over every pair of solids. A failure returns -1, which callers can
    /// tell apart from a true zero overlap.
    /// </summary>
    public static double SharedVolume(Element a,Element b){
        try{double v=0;var bs=SolidsOf(b);
            foreach(var sa in SolidsOf(a))foreach(var sb in bs){
                var x=BooleanOperationsUtils.ExecuteBooleanOperation(sa,sb,BooleanOperationsType.Intersect);
                if(x!=null) v+=x.Volume;}
            return v;}catch{return -1;}
    }
    public static double BottomArea(Element el){
        double ft2=0;
        foreach(var s in SolidsOf(el))foreach(var f in s.Faces){
            // Only planar faces pointing almost straight down count (normal Z below -0.99). The
            // result is in square feet.
            var pf=f as PlanarFace; if(pf!=null&&pf.FaceNormal.Z<-0.99) ft2+=pf.Area;}
        return ft2;}
    // axis-aligned box solid lo..hi; null when flat or on failure.
    public static Solid Box(XYZ lo,XYZ hi){
        try{
        double w=hi.X-lo.X,h=hi.Y-lo.Y,d=hi.Z-lo.Z;
        // Any side under 1e-4 ft makes a flat box, and that gives null rather than a degenerate
        // solid.
        if(w<1e-4||h<1e-4||d<1e-4) return null;
        var cl=new CurveLoop();
        var p0=new XYZ(lo.X,lo.Y,lo.Z);var p1=new XYZ(hi.X,lo.Y,lo.Z);
        var p2=new XYZ(hi.X,hi.Y,lo.Z);var p3=new XYZ(lo.X,hi.Y,lo.Z);
        cl.Append(Line.CreateBound(p0,p1));cl.Append(Line.CreateBound(p1,p2));
        cl.Append(Line.CreateBound(p2,p3));cl.Append(Line.CreateBound(p3,p0));
        // The loop lies at lo.Z and is extruded up by d, so the box spans lo.Z..hi.Z.
        return GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop>{cl},XYZ.BasisZ,d);
        }catch{return null;}}
    // vertical slab over [z0..z1] at p, spanning ±along in the plan
    // direction of `dir` and ±across square to it.
    public static Solid Probe(XYZ p,XYZ dir,double along,double across,double z0,double z1){
        try{
        if(z1-z0<1e-4) return null;
        // A vertical or zero direction has no plan component, so it falls back to the X axis.
        var d=new XYZ(dir.X,dir.Y,0); if(d.GetLength()<1e-9) d=XYZ.BasisX;
        // n is d turned 90° anticlockwise in plan.
        d=d.Normalize(); var n=new XYZ(-d.Y,d.X,0);
        var c=new XYZ(p.X,p.Y,z0);
        // The footprint is 2·along by 2·across, centred on p. For example, along=1 and across=0.5
        // give a 2 ft × 1 ft rectangle.
        var p0=c-d*along-n*across; var p1=c+d*along-n*across;
        var p2=c+d*along+n*across; var p3=c-d*along+n*across;
        var cl=new CurveLoop();
        cl.Append(Line.CreateBound(p0,p1));cl.Append(Line.CreateBound(p1,p2));
        cl.Append(Line.CreateBound(p2,p3));cl.Append(Line.CreateBound(p3,p0));
        return GeometryCreationUtilities.CreateExtrusionGeometry(
            new List<CurveLoop>{cl},XYZ.BasisZ,z1-z0);
        }catch{return null;}}
    // the ElementIds under a probe (bbox-prefiltered, intersect-exact).
    public static List<ElementId> Meeting(Document doc,ICollection<ElementId> ids,
        Solid solid,ElementId except){
        var r=new List<ElementId>(); if(solid==null||ids.Count==0) return r;
        try{
            var bb=solid.GetBoundingBox();
            var tr=bb.Transform;
            // The box corners are in the box's own transform. They are mapped to model coordinates
            // and re-sorted per axis so the Outline always has min ≤ max.
            var p=tr.OfPoint(bb.Min);var q=tr.OfPoint(bb.Max);
            var bo=new Outline(
                new XYZ(System.Math.Min(p.X,q.X),System.Math.Min(p.Y,q.Y),System.Math.Min(p.Z,q.Z)),
                new XYZ(System.Math.Max(p.X,q.X),System.Math.Max(p.Y,q.Y),System.Math.Max(p.Z,q.Z)));
            // The cheap bounding-box filter runs before the exact solid intersection so that only
            // box hits reach the slow test.
            foreach(var id in new FilteredElementCollector(doc,ids)
                    .WherePasses(new BoundingBoxIntersectsFilter(bo))
                    .WherePasses(new ElementIntersectsSolidFilter(solid)).ToElementIds())
                if(except==null||id!=except) r.Add(id);
        }catch{}
        return r;}
    // the ids stamped on an element's own record, holes left out unless
    // there are only holes; at most six are listed. Empty when the stamp
    // is not this element's.
    public static string Handles(Element e){
        var sm=PlanStore.ReadStamp(e);
        // A stamp whose Uid is not this element's (for example one carried onto a copy) gives "".
        if(sm==null||sm.Uid!=e.UniqueId) return "";
        // Matches "-HOLE" anywhere in the id, in any case.
        var ids=sm.Ids.Where(x=>x.IndexOf("-HOLE",System.StringComparison.OrdinalIgnoreCase)<0).ToList();
        if(ids.Count==0) ids=sm.Ids;     // an all-hole ruler still names them
        // Nine ids, for example, give the first six followed by " ...".
        return string.Join(" ",ids.Take(6))+(ids.Count>6?" ...":"");}
    // the category name, plus " - FamilyName: TypeName" when the element
    // has a type.
    public static string Name(Document doc,Element e){
        string tn="";
        try{var et=doc.GetElement(e.GetTypeId()) as ElementType;
            // An empty FamilyName gives only the type name, with no ": ".
            if(et!=null) tn=et.FamilyName+(string.IsNullOrEmpty(et.FamilyName)?"":": ")+et.Name;
        }catch{}
        return (e.Category!=null?e.Category.Name:"")+(tn.Length>0?" - "+tn:"");}
    // a take-off row's name: its TYPE "FamilyName: TypeName" (only the type
    // name for the program's own or marked types), else the element's own name.
    public static string TypeName(Document doc,Element e){
        try{var et=doc.GetElement(e.GetTypeId()) as ElementType;
            if(et!=null){
                // A type name starting "QUADATRA", a family name starting "QUADATRA ", or a type
                // mark each drop the family part.
                if(!string.IsNullOrEmpty(et.FamilyName)
                   &&!(et.Name??"").StartsWith("QUADATRA",System.StringComparison.OrdinalIgnoreCase)
                   &&!(et.FamilyName??"").StartsWith("QUADATRA ",System.StringComparison.OrdinalIgnoreCase)
                   &&PlanStore.TypeMark(et)==null)
                    return et.FamilyName+": "+et.Name;
                return et.Name??"";}
        }catch{}
        return e.Name??"";}
    // the element's level, else the level of its base-level parameter.
    public static string LevelName(Document doc,Element e){
        try{
            var lvl=doc.GetElement(e.LevelId) as Level;
            if(lvl!=null) return lvl.Name;
            // The wall base constraint is tried first, then the hosted base level. Only an
            // ElementId parameter can name a level.
            var p=e.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)
               ??e.get_Parameter(BuiltInParameter.HOSTED_BASE_LEVEL);
            if(p!=null&&p.StorageType==StorageType.ElementId){
                lvl=doc.GetElement(p.AsElementId()) as Level;
                if(lvl!=null) return lvl.Name;}
        }catch{}
        return "";}
    public static bool IsEndCut(Element x){
        var fi=x as FamilyInstance;
        return fi!=null&&fi.Symbol!=null
            &&string.Equals(fi.Symbol.FamilyName,"QUADATRA end cut",System.StringComparison.OrdinalIgnoreCase);}
    public static string KindTitle(Document doc,Element e,JoinKind k){
        bool slab=e is Floor;
        var cat=e.Category!=null?e.Category.Id:ElementId.InvalidElementId;
        // pile is true for the structural foundation category.
        bool pile=cat==new ElementId(BuiltInCategory.OST_StructuralFoundation);
        switch(k){
            case JoinKind.Foundation: return slab?"Raft / foundation slab (RC)":"Reinforced footing (RC)";
            case JoinKind.Plain: return slab?"Plain concrete slab / strip (PC)":pile?"Plain footing (PC)":"Plain concrete (PC)";
            case JoinKind.Slab: return "Slab";
            // A generic-model family instance classed as a beam is titled as its own shape.
            case JoinKind.Beam: return e is FamilyInstance&&cat==new ElementId(BuiltInCategory.OST_GenericModel)?"Beam / tie beam (own shape)":"Beam / tie beam";
            case JoinKind.Column: return "Column";
            case JoinKind.ConcreteWall: return "Concrete wall (RC)";
            case JoinKind.Masonry: return "Masonry wall";
            default: return "";
        }}
}
// maps model XYZ (Revit ft) into plan millimetres relative to the origin;
// z in mm is shifted down by ZOffMm.
internal sealed class FaceFrame{public double Ox,Oy,Oz,ZOffMm;
    public double X(XYZ p){return (p.X-Ox)*RevitKit.FeetToMm;}
    public double Y(XYZ p){return (p.Y-Oy)*RevitKit.FeetToMm;}
    /// <summary>
    /// Only Z applies ZOffMm.
    /// </summary>
    public double Z(double z){return (z-Oz)*RevitKit.FeetToMm-ZOffMm;}
    public XYZ Point(double xMm,double yMm,double zFeet){
        // Point is the inverse of X and Y. z stays in feet and is not shifted by ZOffMm.
        return new XYZ(Ox+xMm/RevitKit.FeetToMm,Oy+yMm/RevitKit.FeetToMm,zFeet);}}
// one drawable piece: the element with its faces and sides.
internal sealed class ModelPiece{
    public Element El;public JoinKind Kind;
    public readonly List<SnapFace> Faces=new List<SnapFace>();
    public readonly List<SnapFace> Sides=new List<SnapFace>();
    // framing shape: end faces, centre line, angle and outward side normal.
    public SnapFace Start,End;public Line Axis;
    public double Deg;public double Ux,Uy;   // outward side normal
    /// <summary>
    /// Linear needs both an axis and at least two sides.
    /// </summary>
    public bool Linear{get{return Axis!=null&&Sides.Count>=2;}}}
}
