using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyteNex;

/// <summary>
/// Lines modelled elements up against the faces of the other modelled
/// elements.  Each element's vertical planar faces are read in the sheet's
/// coordinates; a beam or wall also gets its own axis, so its sides and ends
/// are told apart by that axis rather than by the project's north.  Offsets
/// within the tolerance are either reported (Find) or taken out by moving
/// and stretching beams and walls (Apply).
/// </summary>
internal static class ModelLineUp
{
    /// <summary>
    /// 0.0523 rad is about 3° (sin 3° ≈ 0.0523). It serves as a sine bound for ends and through Cos
    /// as a bound for sides.
    /// </summary>
    private const double SinTol = 0.0523;

    /* Walls this tool will call a wall: one layer, or only structural
       layers.  Anything else — or a wall that cannot be read — is left
       alone. */
    private static bool PlainWall(Wall w)
    {
        try
        {
            CompoundStructure cs = w.WallType?.GetCompoundStructure();
            if (cs == null) return false;
            var ls = cs.GetLayers();
            // A single-layer wall passes whatever that layer's function is.
            return ls.Count == 1 || ls.All(l => l.Function == MaterialFunctionAssignment.Structure);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Slab, Plain and every other kind have no face role.
    /// </summary>
    static FaceRole? RoleOf(JoinKind k) => k switch
    {
        JoinKind.Column => FaceRole.Column,
        JoinKind.Foundation => FaceRole.Footing,
        JoinKind.Beam => FaceRole.BeamSide,
        JoinKind.Masonry => FaceRole.WallSide,
        JoinKind.ConcreteWall => FaceRole.RcWallSide,
        _ => null,
    };

    /// <summary>
    /// One modelled element, with the axis it runs along and the faces it
    /// presents — in the sheet's own coordinates.
    /// </summary>
    public static ModelPiece? Piece(Element e, JoinKind k, FaceFrame fr)
    {
        // A layered wall that is not all-structure gives no piece at all.
        if (e is Wall wl && !PlainWall(wl)) return null;
        var p = new ModelPiece { El = e, Kind = k };
        if ((e.Location as LocationCurve)?.Curve is Line ln)
        {
            /* Only beams and walls run along an axis. */
            if (k == JoinKind.Beam || k == JoinKind.Masonry || k == JoinKind.ConcreteWall)
            {
                var d = new XYZ(ln.Direction.X, ln.Direction.Y, 0);
                // Direction is a unit vector, so a plan length over 0.5 means the line is within
                // 60° of horizontal. Steeper lines get no axis.
                if (d.GetLength() > 0.5)
                {
                    d = d.Normalize();
                    p.Axis = ln;
                    p.Ux = d.X; p.Uy = d.Y;
                    // Deg runs from -180 to 180. For example, d=(0,1) gives 90.
                    p.Deg = Math.Atan2(d.Y, d.X) * 180 / Math.PI;
                }
            }
        }
        // Kinds without a role (slabs) fall back to BeamSide. FacesOf leaves slab pieces out, so
        // their faces never count as beam faces.
        FaceRole role = RoleOf(k) ?? FaceRole.BeamSide;
        string owner = ModelKit.Name(e.Document, e) + " (" + ModelKit.Num(e.Id) + ")";
        foreach (var solid in ModelKit.SolidsOf(e))
        {
            foreach (Face f in solid.Faces)
            {
                // Only vertical planar faces are read (|normal Z| ≤ 0.01).
                if (f is not PlanarFace pf || Math.Abs(pf.FaceNormal.Z) > 0.01) continue;
                var n0 = pf.FaceNormal;
                var u0 = new XYZ(-n0.Y, n0.X, 0);             // along the face
                if (u0.GetLength() < 1e-9) continue;
                u0 = u0.Normalize();
                var o = pf.Origin;
                double a0 = double.MaxValue, a1 = double.MinValue, z0 = double.MaxValue, z1 = double.MinValue;
                try
                {
                    // A face's plan extent and height come from its tessellated edge points, so
                    // curved edges count by their tessellation.
                    foreach (CurveLoop loop in pf.GetEdgesAsCurveLoops())
                        foreach (Curve c in loop)
                            foreach (XYZ q in c.Tessellate())
                            {
                                double along = (q.X - o.X) * u0.X + (q.Y - o.Y) * u0.Y;
                                a0 = Math.Min(a0, along); a1 = Math.Max(a1, along);
                                z0 = Math.Min(z0, q.Z); z1 = Math.Max(z1, q.Z);
                            }
                }
                catch (Exception) { continue; }
                // 0.0656168 ft is 20 mm. Faces narrower than that in plan are ignored.
                if (a1 - a0 < 0.06561679790026247) continue;
                // The face is flattened to a plan segment at z 0. Its heights are kept separately
                // in z0 and z1.
                var lo3 = new XYZ(o.X + u0.X * a0, o.Y + u0.Y * a0, 0);
                var hi3 = new XYZ(o.X + u0.X * a1, o.Y + u0.Y * a1, 0);
                var sf = new SnapFace(fr.X(lo3), fr.Y(lo3), fr.X(hi3), fr.Y(hi3),
                    fr.Z(z0), fr.Z(z1), role, e.Id, owner);
                p.Faces.Add(sf);
                if (p.Axis == null) continue;
                // ang is |cos| of the angle between the face and the axis. Over cos(≈3°) it is a
                // side.
                double ang = Math.Abs(u0.X * p.Ux + u0.Y * p.Uy);   // 1 = with the axis
                if (ang > Math.Cos(SinTol))
                {
                    p.Sides.Add(sf);
                    continue;
                }
                // A face between about 3° and 87° off the axis is neither a side nor an end.
                if (ang >= SinTol) continue;
                var axis = p.Axis;
                XYZ start = axis.GetEndPoint(0), end = axis.GetEndPoint(1);
                // t and te are the face's signed distances along the axis from each end. The face
                // is given to the nearer end, and the longest face wins each end.
                double t = (o.X - start.X) * p.Ux + (o.Y - start.Y) * p.Uy;
                double te = (o.X - end.X) * p.Ux + (o.Y - end.Y) * p.Uy;
                if (Math.Abs(t) <= Math.Abs(te))
                {
                    if (p.Start == null || sf.Len > p.Start.Len) p.Start = sf;
                }
                else if (p.End == null || sf.Len > p.End.Len) p.End = sf;
            }
        }
        /* Of the sides that lie on one side of the axis, keep only the
           longest — one per side. */
        if (p.Axis != null && p.Sides.Count > 2)
        {
            XYZ s = p.Axis.GetEndPoint(0);
            double ox = fr.X(s), oy = fr.Y(s);
            // side is the signed offset of a face's midpoint from the axis line, positive to the
            // left of the axis direction.
            Func<SnapFace, double> side = f => ((f.X1 + f.X2) / 2 - ox) * -p.Uy + ((f.Y1 + f.Y2) / 2 - oy) * p.Ux;
            var a = p.Sides.Where(f => side(f) > 0).OrderByDescending(f => f.Len).FirstOrDefault();
            var b = p.Sides.Where(f => side(f) <= 0).OrderByDescending(f => f.Len).FirstOrDefault();
            p.Sides.Clear();
            if (a != null) p.Sides.Add(a);
            if (b != null) p.Sides.Add(b);
        }
        /* A beam or wall without an axis keeps only its faces of 300 mm and
           more; one with an axis keeps only its sides. */
        if (p.Axis == null)
        {
            // 300 mm is the face length kept for an axis-less beam or wall.
            if (k == JoinKind.Beam || k == JoinKind.Masonry || k == JoinKind.ConcreteWall)
                p.Faces.RemoveAll(f => f.Len < 300);
        }
        else { p.Faces.Clear(); p.Faces.AddRange(p.Sides); }
        // A piece with no faces is dropped (null).
        return p.Faces.Count > 0 || p.Sides.Count > 0 ? p : null;
    }

    public static List<ModelPiece> Pieces(IEnumerable<KeyValuePair<Element, JoinKind>> items, FaceFrame fr)
    {
        var r = new List<ModelPiece>();
        foreach (var kv in items)
        {
            // Plain elements and the default kind are never drawn.
            if (kv.Value == JoinKind.Plain || kv.Value == default) continue;
            // One element that fails to read does not stop the rest.
            try { ModelPiece? p = Piece(kv.Key, kv.Value, fr); if (p != null) r.Add(p); }
            catch (Exception) { }
        }
        return r;
    }

    static IEnumerable<SnapFace> FacesOf(IEnumerable<ModelPiece> pieces, params FaceRole[] roles) =>
        pieces.Where(p => p.Kind != JoinKind.Slab).SelectMany(p => p.Faces).Where(f => roles.Contains(f.Role));

    /* The modelled faces around what the current plan file holds, as sheet
       faces: every element of a searched category whose box meets the
       plan's extent (padded), less those excluded. */
    public static List<SnapFace> PlanFaces(Document doc, BuildSettings set, PlanFile plan,
        ICollection<ElementId>? exclude)
    {
        var r = new List<SnapFace>();
        if (set.Level == null) return r;
        // Points with fewer than two coordinates are ignored. With none left there is no extent to
        // search.
        var pts = plan.Elements.SelectMany(e => e.Pts ?? new List<double[]>()).Where(p => p != null && p.Length >= 2).ToList();
        if (pts.Count == 0) return r;
        var fr = new FaceFrame { Ox = set.Origin.X, Oy = set.Origin.Y, Oz = set.Level.Elevation, ZOffMm = set.OffsetMm };
        // The plan extent is padded by 2000 mm each side, so elements just outside the drawn
        // points still give faces.
        const double pad = 2000;                       // 端末クリップ禁止
        // ±100000 ft leaves the search effectively unbounded in height.
        XYZ lo = fr.Point(pts.Min(p => p[0]) - pad, pts.Min(p => p[1]) - pad, -100000);
        XYZ hi = fr.Point(pts.Max(p => p[0]) + pad, pts.Max(p => p[1]) + pad, 100000);
        var items = new List<KeyValuePair<Element, JoinKind>>();
        var skip = exclude != null ? new HashSet<ElementId>(exclude) : new HashSet<ElementId>();
        foreach (Element e in new FilteredElementCollector(doc).WhereElementIsNotElementType()
            .WherePasses(new ElementMulticategoryFilter(JoinKinds.Searched.ToList()))
            .WherePasses(new BoundingBoxIntersectsFilter(new Outline(lo, hi))))
        {
            if (skip.Contains(e.Id) || e.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
            JoinKind k;
            try { k = JoinKinds.Of(doc, e); } catch (Exception) { continue; }
            // Only kinds with a face role are kept, so slabs and plain concrete are left out.
            if (RoleOf(k) != null) items.Add(new KeyValuePair<Element, JoinKind>(e, k));
        }
        foreach (ModelPiece p in Pieces(items, fr)) r.AddRange(p.Faces);
        return r;
    }

    static string What(ModelPiece p) => p.Kind switch
    {
        JoinKind.Beam => "beam", JoinKind.Masonry => "wall", JoinKind.ConcreteWall => "RC wall",
        JoinKind.Slab => "slab", JoinKind.Column => "column", JoinKind.Foundation => "footing", _ => "element"
    };

    static string RoleWord(FaceRole r) => r switch
    {
        FaceRole.Column => "the column", FaceRole.Footing => "the footing",
        FaceRole.BeamSide => "the beam", FaceRole.RcWallSide => "the RC wall", _ => "the wall"
    };

    /* The nearest other element's face `refs` holds within the tolerance
       and on the same floor — adjacent (gap within the tolerance) or
       overlapping (by at least 300 mm or 30% of the side). */
    static LineUpPick Nearest(IList<SnapFace> sides, IEnumerable<SnapFace> refs, object? self, bool adjacent, double tol)
    {
        LineUpPick? best = null;
        foreach (SnapFace face in sides)
            foreach (SnapFace r in refs)
            {
                // Owner holds an ElementId. Equals compares it by value, so an element's own faces
                // are skipped.
                if (Equals(r.Owner, self)) continue;
                // Reference faces under 1 mm are ignored.
                if (r.Len < 1) continue;
                if (LineUp.ZGap(face, r) > LineUp.ZTouch) continue;     // not the same floor
                FaceFit fit = LineUp.Fit(face, r);
                // A face already within Flush, or beyond the tolerance, is not a finding.
                if (fit.Worst > tol || fit.Worst <= LineUp.Flush) continue;
                // The overlap needed is the lesser of 300 mm and 30% of the side. A 600 mm side
                // needs 180 mm; a 2000 mm side needs 300 mm.
                if (adjacent ? fit.Gap > tol : fit.Over < Math.Min(300, 0.3 * face.Len)) continue;
                // The smallest worst offset wins, and on a tie the first found stays.
                if (best == null || fit.Worst < best.Fit.Worst)
                    best = new LineUpPick { Face = face, To = r, Fit = fit };
            }
        // Returns null when nothing qualifies.
        return best!;
    }

    /* The beam a carried wall rests on (top flush at its base)
       and the beam carried ON a wall (base flush at its top). */
    static List<SnapFace> Under(IEnumerable<SnapFace> faces, SnapFace w) =>
        faces.Where(f => Math.Abs(f.Z1 - w.Z0) <= LineUp.ZTouch || (f.Z0 < w.Z0 && f.Z1 > w.Z0)).ToList();
    static List<SnapFace> Over(IEnumerable<SnapFace> faces, SnapFace w) =>
        faces.Where(f => Math.Abs(f.Z0 - w.Z1) <= LineUp.ZTouch || (f.Z0 < w.Z1 && f.Z1 > w.Z1)).ToList();

    /// <summary>
    /// 上がって見えるか (読むだけ).  The sides and ends of each beam and
    /// wall, and the edges of each slab and footing, are judged against the
    /// nearest modelled faces.  Every finding names what it was measured
    /// against; nothing beyond the tolerance is reported at all.
    /// </summary>
    public static List<Off> Find(Document doc,
        List<KeyValuePair<Element, JoinKind>> items, List<KeyValuePair<Element, JoinKind>> model, double tol)
    {
        FaceFrame fr = new FaceFrame();
        // Model and items are merged and de-duplicated by id, keeping the first. This keeps
        // ToDictionary below from throwing. A default FaceFrame keeps model coordinates, only in
        // millimetres.
        List<ModelPiece> pieces = Pieces(model.Concat(items).GroupBy(x => x.Key.Id)
            .Select(g => g.First()), fr);
        var byId = pieces.ToDictionary(p => p.El.Id);
        var found = new List<Off>();
        // One finding per element and reference pair. An unresolved reference is keyed as 0.
        var seen = new HashSet<string>();

        var cols = FacesOf(pieces, FaceRole.Column).ToList();
        var fnds = FacesOf(pieces, FaceRole.Footing).ToList();
        var beams = FacesOf(pieces, FaceRole.BeamSide).ToList();
        var walls = FacesOf(pieces, FaceRole.WallSide).ToList();
        var rcws = FacesOf(pieces, FaceRole.RcWallSide).ToList();

        void Note(ModelPiece m, LineUpPick? p, string how)
        {
            if (p == null) return;
            Element at = doc.GetElement((ElementId)p.To.Owner);
            string key = ModelKit.Num(m.El.Id) + "|" + (at != null ? ModelKit.Num(at.Id) : 0);
            if (!seen.Add(key)) return;
            found.Add(new Off
            {
                A = m.El,
                B = at!,
                Mm = p.Fit.Worst,
                Detail = how + " " + LineUp.Mm(p.Fit.Worst) + " mm off the face of "
                    + RoleWord(p.To.Role) + (Math.Abs(p.Fit.D0 - p.Fit.D1) > 0.5
                        ? " (" + LineUp.Mm(Math.Min(Math.Abs(p.Fit.D0), Math.Abs(p.Fit.D1))) + " at one end: skewed)" : "")
            });
        }

        /* A beam's sides are measured against the column faces, else the
           footings'. */
        foreach (var kv in items)
        {
            if (!byId.TryGetValue(kv.Key.Id, out ModelPiece m)) continue;
            string _ = What(m);

            if (m.Linear && m.Kind == JoinKind.Beam)
            {
                // Footings are tried only when no column face qualifies.
                LineUpPick? p = Nearest(m.Sides, cols, m.El.Id, true, tol) ?? Nearest(m.Sides, fnds, m.El.Id, true, tol);
                Note(m, p, "Its side is");
            }

            if (m.Linear && m.Kind != JoinKind.Beam)
            {
                // Linear guarantees at least two sides, so Sides[0] exists. Its heights pick the
                // beams under and over.
                var g = m.Sides[0];
                LineUpPick? p = Nearest(m.Sides, Under(beams, g), m.El.Id, false, tol)
                    ?? Nearest(m.Sides, cols, m.El.Id, true, tol)
                    ?? Nearest(m.Sides, Over(beams, g), m.El.Id, false, tol);
                Note(m, p, "Its side is");
            }

            /* Each end of a beam or wall against the faces it may meet
               there. */
            if (m.Linear)
            {
                var frs = m.Kind == JoinKind.Beam
                    ? cols.Concat(fnds).Concat(beams).Concat(rcws).ToList()
                    : cols.Concat(walls).Concat(rcws).ToList();
                foreach (SnapFace end in new[] { m.Start, m.End })
                {
                    if (end == null) continue;
                    Note(m, LineUp.End(end, m.Ux, m.Uy, frs, m.El.Id, tol, end.Len), "Its end is");
                }
            }

            /* A slab's edges against the beams, columns and walls around
               it; a footing's against the columns. */
            if (m.Kind == JoinKind.Slab || m.Kind == JoinKind.Foundation)
            {
                var frs = m.Kind == JoinKind.Slab ? beams.Concat(cols).Concat(walls).Concat(rcws).ToList() : cols;
                // Edges shorter than 50 mm are not judged. Slabs and footings have no axis, so all
                // their vertical faces are edges.
                foreach (SnapFace e in m.Faces.Where(f => f.Len >= 50))
                    Note(m, LineUp.Edge(e, frs.Where(r => !Equals(r.Owner, m.El.Id)), tol), "Its edge is");
            }
        }
        return found;
    }

    /// <summary>One finding: what is off, what it was measured against, by how much.</summary>
    internal sealed class Off
    {
        public Element A;
        public Element B;
        public double Mm;
        public string Detail = "";
    }

    /// <summary>What a line up pass moved, stretched, refused and counted.</summary>
    internal sealed class Done
    {
        public int Moved, Ends, Refused, Widths, SlabEdges;
        public readonly List<string> Lines = new();
    }

    /// <summary>
    /// Set each movable beam and wall square against the model's faces:
    /// beams against the columns (else the footings), then walls against
    /// the beam under them, a column face or the beam over them, then the
    /// ends of both out to the faces they meet.  Slab edges that line up
    /// are only counted.
    /// </summary>
    public static Done Apply(Document doc, List<KeyValuePair<Element, JoinKind>> items,
        ICollection<ElementId>? scope, double tol)
    {
        var d = new Done();
        var fr = new FaceFrame();
        // A null scope means everything is movable.
        var mine = scope != null ? new HashSet<ElementId>(scope) : null;   // an empty scope moves nothing
        // Pinned elements are never moved or stretched.
        Func<ModelPiece, bool> movable = m => m.Linear && !m.El.Pinned
            && (mine == null || mine.Contains(m.El.Id))
            && m.Kind is JoinKind.Beam or JoinKind.Masonry or JoinKind.ConcreteWall;
        /* A beam that was moved is read again, so the beam faces the walls
           are set against are where the beams now stand. */
        var all = Pieces(items, fr);
        void Refresh(ModelPiece m)
        {
            // The re-read piece replaces the old one in place. The beam face list is built only
            // after this loop, so it sees the new positions.
            int i = all.IndexOf(m);
            ModelPiece? re = null;
            try { re = Piece(m.El, m.Kind, fr); } catch (Exception) { }
            if (i >= 0 && re != null) all[i] = re;
        }
        List<SnapFace> cols = FacesOf(all, FaceRole.Column).ToList();
        List<SnapFace> fnds = FacesOf(all, FaceRole.Footing).ToList();
        /* beams first: carried pieces line up AGAINST them */
        foreach (ModelPiece m in all.Where(x => x.Kind == JoinKind.Beam && movable(x)).ToList())
        {
            LineUpPick? p = LineUp.Lateral(m.Sides, cols, m.El.Id, true, tol, m.Deg, out string ps);
            string where = "a column face";
            // A reason from the column pass (such as "width") stops the footing pass, even when
            // nothing was picked.
            if (p == null && ps == null)
            {
                p = LineUp.Lateral(m.Sides, fnds, m.El.Id, true, tol, m.Deg, out ps);
                where = "a footing face";
            }
            if (ps == "width") d.Widths++;
            if (p != null && Move(doc, m, p, fr, "beam to " + where, d)) Refresh(m);
        }
        List<SnapFace> beams = FacesOf(all, FaceRole.BeamSide).ToList();
        /* then: against the carrier directly under; if that will not give,
           against a column face; then against the beam over it */
        foreach (ModelPiece m in all.Where(x => (x.Kind == JoinKind.Masonry
            || x.Kind == JoinKind.ConcreteWall) && movable(x)).ToList())
        {
            // Sides[0] gives the wall's base and top for finding the beams under and over it.
            var g = m.Sides[0];
            string? across = null, over = null;
            LineUpPick? p = LineUp.Lateral(m.Sides, Under(beams, g), m.El.Id, false, tol, m.Deg, out string rest);
            string where = "the beam under it";
            if (p == null && rest == null)
            {
                p = LineUp.Lateral(m.Sides, cols, m.El.Id, true, tol, m.Deg, out across);
                where = "a column face";
                if (p == null && across == null)
                {
                    p = LineUp.Lateral(m.Sides, Over(beams, g), m.El.Id, false, tol, m.Deg, out over);
                    where = "the beam over it";
                }
            }
            if (rest == "width" || across == "width" || over == "width") d.Widths++;
            if (p != null) Move(doc, m, p, fr, (m.Kind == JoinKind.ConcreteWall ? "RC wall" : "wall") + " to " + where, d);
        }
        /* then each end out to the model's faces, read afresh */
        all = Pieces(items, fr);
        cols = FacesOf(all, FaceRole.Column).ToList();
        fnds = FacesOf(all, FaceRole.Footing).ToList();
        beams = FacesOf(all, FaceRole.BeamSide).ToList();
        var wallFs = FacesOf(all, FaceRole.WallSide).ToList();
        var rcFs = FacesOf(all, FaceRole.RcWallSide).ToList();
        foreach (ModelPiece m in all.Where(x => movable(x)).ToList())
        {
            /* A beam's ends meet columns, footings, beams and RC walls; a
               wall's meet columns and walls. */
            var frs = m.Kind == JoinKind.Beam
                ? cols.Concat(fnds).Concat(beams).Concat(rcFs).ToList()
                : cols.Concat(wallFs).Concat(rcFs).ToList();
            double s0 = 0, s1 = 0;
            string? to0 = null, to1 = null;
            if (m.Start != null)
            {
                LineUpPick? p = LineUp.End(m.Start, m.Ux, m.Uy, frs, m.El.Id, tol, m.Start.Len);
                if (p != null) { s0 = p.Along; to0 = p.To.Name; }
            }
            if (m.End != null)
            {
                LineUpPick? p = LineUp.End(m.End, m.Ux, m.Uy, frs, m.El.Id, tol, m.End.Len);
                if (p != null) { s1 = p.Along; to1 = p.To.Name; }
            }
            // The report names the start's reference when there is one, else the end's. An end
            // without a pick keeps its offset at 0.
            if (to0 != null || to1 != null) Stretch(doc, m, s0, s1, to0 ?? to1!, d);
        }
        /* 床芯: a slab's edges that line up with the beams and columns
           are counted. */
        foreach (ModelPiece m in all.Where(x => x.Kind == JoinKind.Slab
            && (mine == null || mine.Contains(x.El.Id))).ToList())
        {
            foreach (SnapFace e in m.Faces.Where(f => f.Len >= 50))
            {
                // Slab edges are only counted. Nothing is moved here.
                LineUpPick? cf = LineUp.Edge(e, beams.Concat(cols), tol);   // beams carry a slab too
                if (cf != null)
                {
                    d.SlabEdges++;
                }
            }
        }
        return d;
    }

    /// <summary>Warnings are quietened and failures roll back without a dialog.</summary>
    static QuietWarnings Quiet(Transaction t)
    {
        var qw = new QuietWarnings(true, false);
        FailureHandlingOptions fho = t.GetFailureHandlingOptions();
        fho.SetFailuresPreprocessor(qw);
        // Clearing failures after rollback keeps a rejected change from leaving a dialog behind.
        fho.SetClearAfterRollback(true);
        t.SetFailureHandlingOptions(fho);
        return qw;
    }

    static bool Move(Document doc, ModelPiece m, LineUpPick p, FaceFrame fr, string what, Done done)
    {
        using var t = new Transaction(doc, "QUADATRA line up");
        Quiet(t);
        try
        {
            t.Start();
            // Any turn is applied first, about a vertical axis through the side's first end, and
            // then the piece is shifted.
            if (Math.Abs(p.Turn) > 1e-12)
            {
                XYZ c = fr.Point(p.Face.X1, p.Face.Y1, 0);
                ElementTransformUtils.RotateElement(doc, m.El.Id,
                    Line.CreateBound(c, c + XYZ.BasisZ), p.Turn);
            }
            // Tx and Ty are in mm and converted to feet.
            ElementTransformUtils.MoveElement(doc, m.El.Id, new XYZ(p.Tx / RevitKit.FeetToMm, p.Ty / RevitKit.FeetToMm, 0));
            // A commit that the failure handling rolls back counts as refused, not moved.
            if (t.Commit() == TransactionStatus.Committed)
            {
                done.Moved++;
                done.Lines.Add(what + ": " + p.Face.Name + " " + LineUp.Mm(p.Fit.Worst) + " mm to " + p.To.Name);
                return true;
            }
            done.Refused++;
        }
        catch (Exception) { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); done.Refused++; }
        return false;
    }

    static void Stretch(Document doc, ModelPiece m, double s0, double s1, string to, Done done)
    {
        // Only pieces located by a straight line can be stretched.
        if ((m.El.Location as LocationCurve)?.Curve is not Line line) return;
        var u = new XYZ(m.Ux, m.Uy, 0);
        XYZ a = line.GetEndPoint(0) + u * (s0 / RevitKit.FeetToMm), b = line.GetEndPoint(1) + u * (s1 / RevitKit.FeetToMm);
        // A result shorter than half the current length is dropped without a count. A 6 m beam,
        // for example, is never cut below 3 m.
        if (a.DistanceTo(b) < 0.5 * line.Length) return;
        using var t = new Transaction(doc, "QUADATRA line up");
        Quiet(t);
        try
        {
            t.Start();
            ((LocationCurve)m.El.Location).Curve = Line.CreateBound(a, b);
            if (t.Commit() == TransactionStatus.Committed)
            {
                done.Ends++;
                done.Lines.Add((m.Kind == JoinKind.Beam ? "beam" : "wall") + " end: " + (m.Sides.Count > 0 ? m.Sides[0].Name : "") + " "
                    + LineUp.Mm(Math.Max(Math.Abs(s0), Math.Abs(s1))) + " mm to " + to);
            }
            else done.Refused++;
        }
        catch (Exception) { if (t.HasStarted() && !t.HasEnded()) t.RollBack(); done.Refused++; }
    }
}
