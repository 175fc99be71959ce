using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace SyteNex
{
    /// <summary>
    /// Makes the elements of a plan in one Revit project, each in a step of its own that is taken back
    /// when Revit refuses it: footings, strips, rafts and slabs with their openings, beams and tie beams,
    /// columns, and walls with their doors, windows and openings. Afterwards the skewed ends of the beams
    /// and walls are cut, the beams are joined with what they run into, and the analytical model can be made.
    /// </summary>
    internal sealed class Builder
    {
        readonly Document doc;
        readonly BuildSettings set;
        TypeMaker types;
        readonly double shortCurve;
        /// <summary>
        /// These are set once the orientation of the footing and column types has been read from a
        /// placed instance that is not square.
        /// </summary>
        bool footSideKnown, columnSideKnown;
        /// <summary>
        /// The element the current step placed last. DropPending deletes it before a fallback.
        /// </summary>
        Autodesk.Revit.DB.ElementId pending;
        Level tempLevel;
        public BuildProgress Progress;   // the progress screen: its bar and its Stop, read while the plan is made
        // Doors and windows from their tables: how many of each Revit placed as its own family in its wall.
        int doorsPlaced, windowsPlaced;
        int holesFailed;
        HashSet<string> stepOwner;   // the plan ids the current step makes elements for
        bool voidRefusedNoted;

        public Builder(Document document, BuildSettings settings)
        {
            doc = document;
            set = settings;
            // The result field is set by its initializer before this body runs, so the notes list
            // is there for TypeMaker.
            types = new TypeMaker(doc, result.Notes);
            // Revit's shortest allowed curve length, in feet. Pieces under it are skipped or
            // refused throughout.
            shortCurve = doc.Application.ShortCurveTolerance;
        }

        /// <summary>The category the settings give the type of an element of the plan; "skip" when it has none.</summary>
        internal static string CategoryOf(BuildSettings settings, PlanElement e)
        {
            string cat;
            if (e.Type != null && settings.CategoryOfType.TryGetValue(e.Type, out cat) && cat != null)
                return cat;
            // Types with no category in the settings, and elements with no type, are not built.
            return "skip";
        }
        string CategoryOf(PlanElement e) { return CategoryOf(set, e); }

        // A height of the plan in mm, with the offset of the settings, in feet.
        double Above(double mm) { return RevitKit.Mm(set.OffsetMm + mm); }

        void Failed(PlanElement e, string why)
        {
            result.Failed++;
            // Notes stop growing at 40 here, while failures are still counted.
            if (result.Notes.Count < 40) result.Notes.Add("Not made: " + e.Type + " (" + e.Id + "): " + why);
        }

        readonly BuildResult result = new BuildResult();
        /// <summary>
        /// The count of Revit's own analytical members deleted. It is set back when their step is
        /// rolled back.
        /// </summary>
        int anReplaced;
        readonly Dictionary<ElementId, AnColumn> anColumns = new Dictionary<ElementId, AnColumn>();
        /// <summary>
        /// The width of each beam this run made, in feet, for its analytical member.
        /// </summary>
        readonly Dictionary<ElementId, double> anBeams = new Dictionary<ElementId, double>();
        /// <summary>
        /// The height of the analytical line of each inverted beam this run made.
        /// </summary>
        readonly Dictionary<ElementId, double> anBeamZ = new Dictionary<ElementId, double>();
        readonly HashSet<ElementId> footingHolders = new HashSet<ElementId>();

        /// <summary>Keeps a placed column for the analytical model.</summary>
        void KeepColumn(FamilyInstance fi, PlanElement e, XYZ at, ShapePlace sp)
        {
            var c = new AnColumn { Id = fi.Id, X = at.X, Y = at.Y };
            if (e.Rect != null)
            {
                // Rect holds the centre, the two sides in mm and the angle in degrees, in that
                // order.
                c.HalfA = RevitKit.Mm(e.Rect[2]) / 2;
                c.HalfB = RevitKit.Mm(e.Rect[3]) / 2;
                c.Angle = e.Rect[4] * Math.PI / 180.0;
            }
            c.Bottom = set.Level.Elevation + Above(e.Bottom);
            c.Top = set.Level.Elevation + Above(e.Top);
            anColumns[fi.Id] = c;
        }

        /// <summary>
        /// The analytical model made node to node: each beam, tie beam and column made gets analytical
        /// members of its own, running to the nodes where they meet, associated with the element they
        /// stand for. The columns and beams kept from earlier runs are read as nodes too.
        /// </summary>
        void MakeAnalytical()
        {
            var cols = new List<AnColumn>();
            foreach (var kv in anColumns)
            {
                var fi = doc.GetElement(kv.Key) as FamilyInstance;
                if (fi == null || fi.StructuralType != StructuralType.Column || !result.MadeIds.Contains(kv.Key)) continue;
                var c = kv.Value;
                var loc = fi.Location as LocationPoint;
                if (loc != null)
                {
                    // The location Revit holds now is read in place of the planned point, because
                    // FitTo or TurnColumn may have moved or turned the column.
                    c.X = loc.Point.X; c.Y = loc.Point.Y;
                    try { c.Rotation = loc.Rotation; } catch (Exception) { c.Rotation = 0; }
                }
                var bb = fi.get_BoundingBox(null);
                // A column from its own family has no Rect, so its half sides are taken from its
                // box. For example, a box from X 10.0 to 10.8 ft with the centre at 10.4 gives a
                // HalfA of 0.4 ft, with the angle taken as 0.
                if (bb != null && (c.HalfA <= 0 || c.HalfB <= 0))
                {
                    c.HalfA = Math.Max(bb.Max.X - c.X, c.X - bb.Min.X);
                    c.HalfB = Math.Max(bb.Max.Y - c.Y, c.Y - bb.Min.Y);
                    c.Angle = 0;
                }
                double b2, t2;
                if (ColumnSpan(fi, out b2, out t2)) { c.Bottom = b2; c.Top = t2; }
                // A column whose span is 1 mm or less is left out of the analytical model.
                if (c.Top - c.Bottom > RevitKit.Mm(1)) cols.Add(c);
            }

            // The beams made by their own curve; an inverted beam's line at the top of the slab.
            var beams = new List<AnBeam>();
            foreach (var kv in anBeams)
            {
                var id = kv.Key;
                var fi = doc.GetElement(id) as FamilyInstance;
                if (fi == null || fi.StructuralType != StructuralType.Beam || !result.MadeIds.Contains(id)) continue;
                var lc = fi.Location as LocationCurve;
                if (lc == null || lc.Curve == null || !lc.Curve.IsBound) continue;
                Curve cv = lc.Curve;
                // The width kept when the beam was made is used first. Otherwise it comes from the
                // type's parameters.
                double width = kv.Value > 0 ? kv.Value : BeamWidth(fi);
                double ground;
                // An inverted beam's analytical line is moved up or down to the height kept in
                // anBeamZ. The shift is the same for every point of the curve, so an arc keeps its
                // shape.
                if (anBeamZ.TryGetValue(id, out ground) && Math.Abs(ground - cv.GetEndPoint(0).Z) > 1e-9)
                    cv = cv.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, ground - cv.GetEndPoint(0).Z)));
                beams.Add(new AnBeam { Id = id, P1 = cv.GetEndPoint(0), P2 = cv.GetEndPoint(1), Width = width, Arc = !(cv is Line), Curve = cv });
            }

            // The columns and beams kept from earlier runs: nodes only, they get no members of their own.
            foreach (var id in Kept(c => c == "column"))
            {
                var fi = doc.GetElement(id) as FamilyInstance;
                if (fi == null || fi.StructuralType != StructuralType.Column) continue;
                var loc = fi.Location as LocationPoint;
                var bb = fi.get_BoundingBox(null);
                if (loc == null || bb == null) continue;
                var c = new AnColumn { Id = id, X = loc.Point.X, Y = loc.Point.Y, Anchor = true };
                try { c.Rotation = loc.Rotation; } catch (Exception) { c.Rotation = 0; }
                c.HalfA = Math.Max(bb.Max.X - c.X, c.X - bb.Min.X);
                c.HalfB = Math.Max(bb.Max.Y - c.Y, c.Y - bb.Min.Y);
                c.Angle = 0;
                c.Bottom = bb.Min.Z; c.Top = bb.Max.Z;
                double cb, ct;
                if (ColumnSpan(fi, out cb, out ct)) { c.Bottom = cb; c.Top = ct; }
                if (c.Top - c.Bottom > RevitKit.Mm(1)) cols.Add(c);
            }
            foreach (var id in Kept(IsBeam))
            {
                var fi = doc.GetElement(id) as FamilyInstance;
                if (fi == null || fi.StructuralType != StructuralType.Beam) continue;
                var lc = fi.Location as LocationCurve;
                if (lc == null || lc.Curve == null || !lc.Curve.IsBound) continue;
                Curve cv = lc.Curve;
                beams.Add(new AnBeam { Id = id, P1 = cv.GetEndPoint(0), P2 = cv.GetEndPoint(1), Width = BeamWidth(fi), Arc = !(cv is Line), Curve = cv, Anchor = true });
            }
            // Nothing new to model: the columns and beams kept from earlier runs act only as
            // nodes, so they alone give no members.
            if (!cols.Any(c => !c.Anchor) && !beams.Any(b => !b.Anchor)) return;

            // The footings under the beams: a beam end with no column on it stops at their face.
            var holders = new List<AnHolder>();
            foreach (var id in footingHolders.Concat(Kept(c => c != "pile" && (Categories.BuildAs(c) == "pc_footing" || Categories.BuildAs(c) == "rc_footing"))))
            {
                // A footing is only a holder when this run made it or the settings keep it.
                if (!(result.MadeIds.Contains(id) || set.Keep.ContainsKey(id))) continue;
                var hel = doc.GetElement(id);
                var hb = hel == null ? null : hel.get_BoundingBox(null);
                if (hb == null) continue;
                holders.Add(new AnHolder { MinX = hb.Min.X, MinY = hb.Min.Y, MaxX = hb.Max.X, MaxY = hb.Max.Y });
            }

            // AnalyticalNodes.Plan works out where each member ends (a column centre, a beam axis,
            // or the face of a footing). The counts it returns feed the notes below.
            var nodes = AnalyticalNodes.Plan(cols, beams, holders);
            int notMade = 0, failed = 0, empty = 0;
            var failures = new List<string>();
            Part("The analytical model", cols.Count(x => !x.Anchor) + beams.Count(x => !x.Anchor));
            foreach (var c in cols)
            {
                if (c.Anchor) continue;
                Tick("analytical column " + c.Id);
                var col = c;
                stepOwner = OwnersOf(col.Id);
                int got = 0;
                int madeMark = anReplaced;
                // Each analytical column gets its own step, so one refusal leaves the others made.
                if (!Step("analytical column (" + col.Id + ")", delegate { got = ColumnMembers(col); }))
                {
                    // taken back: so are the members it replaced
                    anReplaced = madeMark;
                    // Step counted the refusal as a failed element. Here it is counted in notMade
                    // instead, so it is not counted twice.
                    result.Failed--;
                    notMade++;
                    continue;
                }
                // A negative count means the members were made but Associate could not link them
                // to the column.
                if (got < 0) failed++;
            }
            foreach (var b in beams)
            {
                if (b.Anchor) continue;
                Tick("analytical beam " + b.Id);
                var beam = b;
                stepOwner = OwnersOf(beam.Id);
                int got = 0;
                int madeMark = anReplaced;
                if (!Step("analytical beam (" + beam.Id + ")", delegate { got = BeamMembers(beam); }))
                {
                    // taken back: so are the members it replaced
                    anReplaced = madeMark;
                    result.Failed--;
                    notMade++;
                    continue;
                }
                // A count of 0 means every piece of the beam was shorter than the short-curve
                // tolerance. This is a beam inside a column with both ends at its centre, and no
                // member is made for it.
                if (got == 0) empty++;
                else if (got < 0) failed++;
            }

            failures.Add("Analytical model (node to node): each beam, tie beam and column has analytical members of its own, associated with it (Analytical to Physical Association). The physical model is as it was: each beam stops at the face of what it meets (the joins and the quantities are not changed); its analytical line runs on to the node.");
            if (failed > 0) failures.Add(failed + " beam(s) or column(s) have their analytical members but could not be associated with them.");
            if (empty > 0) failures.Add(empty + " short beam(s) inside a column (both ends at its centre) have no analytical member.");
            if (anReplaced > 0) failures.Add(anReplaced + " analytical member(s) Revit made by itself with the beams and columns (face to face) were replaced by those node to node.");
            failures.Add(nodes.ToColumn + " beam end(s) run to the centre of a column (a tie beam into a footing: to the column on that footing)" + (nodes.Skewed > 0 ? ", " + nodes.Skewed + " of them off the axis of their beam (an eccentric beam: its line is a little skewed, the usual model)" : "") + "; " + nodes.ToBeam + " to the axis of the beam they meet; " + nodes.Free + " are left at their faces (nothing to meet there: a footing with no column on it, a beam on another level, a curved beam).");
            if (nodes.Through + nodes.Inner > 0) failures.Add((nodes.Through + nodes.Inner) + " node(s) between the ends of a beam (a column it runs through, a beam that meets it): the beam is split there into analytical members node to node.");
            if (nodes.Stretched > 0) failures.Add(nodes.Stretched + " column(s) have their analytical line carried down or up to the beams that meet them.");
            if (notMade > 0) failures.Add(notMade + " analytical line(s) could not be made or moved (see the Revit errors).");
            failures.Add("The supports (boundary conditions) under the columns are not added: fixed, pinned or on springs is the engineer's choice.");
            if (anBeamZ.Count > 0) failures.Add("The analytical lines of the inverted beams are on the top of the slab (the level of the other beams), not on their own tops.");
            int rcWalls;
            if (result.Made.TryGetValue(Categories.Title("rc_wall"), out rcWalls) && rcWalls > 0)
                failures.Add(rcWalls + " RC wall(s) have no analytical panel from QUADATRA: add them with Revit's analytical tools when the walls are in the analysis.");
            result.Notes.AddRange(failures);
        }

        /// <summary>The bottom and top of a column instance, from its levels and offsets.</summary>
        bool ColumnSpan(FamilyInstance fi, out double bottom, out double top)
        {
            // Both outputs are 0 when this returns false, and callers keep their own values then.
            bottom = top = 0;
            Parameter pbl = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
            Parameter pbo = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
            Parameter ptl = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
            Parameter pto = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
            var lb = pbl == null ? null : doc.GetElement(pbl.AsElementId()) as Level;
            var lt = ptl == null ? null : doc.GetElement(ptl.AsElementId()) as Level;
            if (lb == null || lt == null || pbo == null || pto == null) return false;
            bottom = lb.Elevation + pbo.AsDouble();
            top = lt.Elevation + pto.AsDouble();
            // A column whose top is not above its base gives false, and its earlier bottom and top
            // stay.
            return top > bottom;
        }

        double BeamWidth(FamilyInstance fi)
        {
            FamilySymbol sym = fi.Symbol;
            if (sym != null)
            {
                string[] names = { "b", "B", "Width", "width" };
                foreach (string nm in names)
                {
                    Parameter p = sym.LookupParameter(nm);
                    // Only a positive length parameter counts. A zero or missing one falls through
                    // to the next name, and then to 250 mm.
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 1e-6) { return p.AsDouble(); }
                }
            }
            return RevitKit.Mm(250);
        }

        int ColumnMembers(AnColumn c)
        {
            var inst = (FamilyInstance)doc.GetElement(c.Id);
            // Revit's own members for the column are deleted first. If this step is then refused,
            // the rollback brings them back.
            anReplaced += ReplaceMadeWith(inst.Id);
            var levels = AnalyticalNodes.Levels(c);
            var made = new List<ElementId>();
            // One member runs between each pair of consecutive node levels. For example, levels at
            // 0, 3 and 6 ft give two members, 0 to 3 ft and 3 to 6 ft.
            for (int k = 0; k + 1 < levels.Count; k++)
            {
                var p1 = new XYZ(c.X, c.Y, levels[k]);
                var p2 = new XYZ(c.X, c.Y, levels[k + 1]);
                // A piece shorter than Revit's short-curve tolerance cannot be made into a Line,
                // so it is skipped.
                if (p1.DistanceTo(p2) < shortCurve) continue;
                var m = AnalyticalMember.Create(doc, Line.CreateBound(p1, p2));
                result.MadeIds.Add(m.Id);
                Dress(m, inst, AnalyticalStructuralRole.StructuralRoleColumn, c.Rotation);
                made.Add(m.Id);
                result.Add("Analytical member (column)");
            }
            // Throwing makes Step roll back the deletions made above, so a column is never left
            // with no analytical line at all.
            if (made.Count == 0) throw new InvalidOperationException("its analytical line has no length");
            if (!Associate(made, inst.Id)) return -made.Count;
            return made.Count;
        }

        int BeamMembers(AnBeam b)
        {
            var inst = (FamilyInstance)doc.GetElement(b.Id);
            var parts = new List<Curve>();
            if (b.Arc)
                parts.Add(b.Curve);
            else
            {
                var nodes = AnalyticalNodes.Nodes(b);
                for (int k = 0; k + 1 < nodes.Count; k++)
                    if (nodes[k].DistanceTo(nodes[k + 1]) >= shortCurve) parts.Add(Line.CreateBound(nodes[k], nodes[k + 1]));
            }
            // When there is nothing to make, the beam keeps the members Revit made for it, because
            // the replacement below has not run yet.
            if (parts.Count == 0) return 0;
            anReplaced += ReplaceMadeWith(inst.Id);
            var made = new List<ElementId>();
            foreach (var part in parts)
            {
                var m = AnalyticalMember.Create(doc, part);
                result.MadeIds.Add(m.Id);
                Dress(m, inst, AnalyticalStructuralRole.StructuralRoleBeam, 0);
                made.Add(m.Id);
                result.Add("Analytical member (beam)");
            }
            if (!Associate(made, inst.Id)) return -made.Count;
            return made.Count;
        }

        /// <summary>Deletes the analytical members Revit made on its own with a physical element: the
        /// members node to node take their place.</summary>
        int ReplaceMadeWith(ElementId physical)
        {
            var mgr = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(doc);
            if (mgr == null || !mgr.HasAssociation(physical)) return 0;
            var associated = new List<ElementId>();
            ISet<ElementId> groupIds = mgr.GetAssociatedElementIds(physical);
            if (groupIds != null) associated.AddRange(groupIds);
            int gone = 0;
            foreach (ElementId id in associated)
            {
                if (id == null || id == ElementId.InvalidElementId) continue;
                var m = doc.GetElement(id) as AnalyticalMember;
                // only members made after the physical element: the ones Revit made with it
                if (m != null && id.Compare(physical) > 0) { doc.Delete(id); gone++; }
            }
            return gone;
        }

        static void Dress(AnalyticalMember m, FamilyInstance fi, AnalyticalStructuralRole role, double rotation)
        {
            // Each property is set in its own try, so a member that refuses one property still
            // gets the others.
            try { if (m.IsValidStructuralRole(role)) m.StructuralRole = role; } catch (Exception) { }
            try
            {
                if (fi.Symbol != null && m.IsValidSectionTypeId(fi.Symbol.Id)) m.SectionTypeId = fi.Symbol.Id;
            }
            catch (Exception) { }
            try
            {
                ElementId mat = StructuralMaterial(fi);
                if (mat != null && mat != ElementId.InvalidElementId) m.MaterialId = mat;
            }
            catch (Exception) { }
            // A rotation of zero is not set, so members of unrotated columns keep the rotation
            // Revit gives them.
            if (Math.Abs(rotation) > 1e-9) { try { m.CrossSectionRotation = rotation; } catch (Exception) { } }
        }

        /// <summary>The structural material of an instance or of its type, or nothing.</summary>
        static ElementId StructuralMaterial(FamilyInstance fi)
        {
            Parameter p = fi.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
            if (p != null && p.StorageType == StorageType.ElementId && p.AsElementId() != ElementId.InvalidElementId)
                return p.AsElementId();
            if (fi.Symbol != null)
            {
                p = fi.Symbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                // Fallback to the type's material, which may itself be InvalidElementId. Callers
                // check for that.
                if (p != null && p.StorageType == StorageType.ElementId) return p.AsElementId();
            }
            return ElementId.InvalidElementId;
        }

        bool Associate(List<ElementId> parts, ElementId physical)
        {
            try
            {
                var mgr = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(doc);
                if (mgr == null) return false;
                // Any association the new members or the physical element already have is removed
                // first, so that adding the new one does not clash with it.
                foreach (var id in parts) if (mgr.HasAssociation(id)) mgr.RemoveAssociation(id);
                if (mgr.HasAssociation(physical)) mgr.RemoveAssociation(physical);
                // Several members of one element are linked as one group to the single physical
                // element.
                if (parts.Count > 1)
                {
                    // all the members of one element together, associated with it
                    mgr.AddAssociation(new HashSet<ElementId>(parts), new HashSet<ElementId> { physical });
                }
                else
                {
                    // one member: the longest, associated on its own
                    ElementId best = parts[0];
                    double bestLen = -1;
                    foreach (var id in parts)
                    {
                        var am = doc.GetElement(id) as AnalyticalMember;
                        var cv = am == null ? null : am.GetCurve();
                        double L = cv == null ? 0 : cv.Length;
                        if (L > bestLen) { bestLen = L; best = id; }
                    }
                    mgr.AddAssociation(best, physical);
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        void CheckStop()
        {
            if (Progress != null && Progress.StopAsked) throw new BuildStoppedException();
        }

        void Part(string name, int count)
        {
            CheckStop();
            if (Progress != null) Progress.Phase(name, count);
        }

        void Tick(string label)
        {
            CheckStop();
            if (Progress != null) Progress.Item(label);
        }

        static HashSet<string> OwnerSet(IEnumerable<string> ids)
        {
            // Null and empty ids are dropped, so a set built from an element without an id stays
            // empty.
            return new HashSet<string>((ids ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)));
        }

        /// <summary>The plan ids of the openings inside the given elements.</summary>
        IEnumerable<string> HolesOf(IEnumerable<string> ids)
        {
            foreach (string id in ids ?? Enumerable.Empty<string>())
            {
                List<PlanElement> hs;
                if (id != null && holesIn.TryGetValue(id, out hs))
                    foreach (PlanElement h in hs) yield return h.Id;
            }
        }

        HashSet<string> OwnersOf(ElementId id)
        {
            HashSet<string> owners;
            if (id == null || !result.Owners.TryGetValue(id, out owners)) return null;
            // A copy is returned, so the Step that adds owners to new elements never changes the
            // owners of this one.
            return new HashSet<string>(owners);
        }

        /// <summary>The elements kept from earlier runs whose category passes the test.</summary>
        List<ElementId> Kept(Func<string, bool> test)
        {
            // Kept elements that no longer exist in the document are left out.
            return set.Keep.Where(kv => test(kv.Value) && doc.GetElement(kv.Key) != null).Select(kv => kv.Key).ToList();
        }

        static bool HoldsBeams(string real)
        {
            string cat = Categories.BuildAs(real);
            // Piles never hold beams, whatever category they are built as.
            return (cat == "pc_footing" || cat == "rc_footing" || cat == "pc_strip" || cat == "raft" || cat == "column") && real != "pile";
        }

        static bool IsBeam(string real)
        {
            string cat = Categories.BuildAs(real);
            return cat == "beam" || cat == "tie_beam";
        }

        /// <summary>
        /// The offset from the level offset to the type's top, kept per footing type for the run.
        /// It is emptied with the other caches.
        /// </summary>
        readonly Dictionary<ElementId, double> footTopDelta = new Dictionary<ElementId, double>();
        bool footLengthAlongX = true;
        bool columnBAlongX = true;
        readonly HashSet<string> ownBeams = new HashSet<string>();   // plan ids of the beams placed from their own families

        // The floors made for the plan's slabs.
        readonly HashSet<ElementId> slabFloors = new HashSet<ElementId>();
        readonly List<QueuedOpening> openingQueue = new List<QueuedOpening>();
        /// <summary>
        /// Beams and walls with a carried end, with the pieces they came from. They are appended
        /// only inside steps, so Step can cut them back.
        /// </summary>
        readonly List<KeyValuePair<ElementId, AxisPiece>> carriedBeams = new List<KeyValuePair<ElementId, AxisPiece>>();
        readonly List<KeyValuePair<ElementId, AxisPiece>> carriedWalls = new List<KeyValuePair<ElementId, AxisPiece>>();
        readonly Dictionary<string, List<PlanElement>> holesIn = new Dictionary<string, List<PlanElement>>();
        readonly HashSet<string> holesCut = new HashSet<string>();
        readonly HashSet<ElementId> beamHolders = new HashSet<ElementId>();
        /// <summary>
        /// The symbols loaded by family name, kept for the run, with nulls for names that could not
        /// be had.
        /// </summary>
        readonly Dictionary<string, FamilySymbol> shapeSymbols = new Dictionary<string, FamilySymbol>();

        /// <summary>Makes every element of the plan, then cuts, joins and notes what was made.</summary>
        public BuildResult Build(PlanFile plan)
        {
            var beams = new List<AxisPiece>();
            var walls = new List<AxisPiece>();
            var solids = new List<PlanElement>();
            int openings = 0, envelopes = 0;
            result.Notes.AddRange(set.PreNotes);
            foreach (PlanElement m in plan.Elements)
            {
                string c = CategoryOf(m);
                if (m.Envelope) envelopes++;
                else if (c != "skip")
                {
                    if (m.Hole || c == "opening")
                    {
                        openings++;
                        if (!string.IsNullOrEmpty(m.In))
                        {
                            List<PlanElement> list;
                            if (!holesIn.TryGetValue(m.In, out list)) holesIn[m.In] = list = new List<PlanElement>();
                            list.Add(m);
                        }
                    }
                    else solids.Add(m);
                }
            }
            stepOwner = null;
            // The columns need a level above the plan level for their tops: one is put there for the run when the project has none.
            if (solids.Any(x => CategoryOf(x) == "column")
                && !new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Any(l => l.Elevation > set.Level.Elevation + 1e-6)
                && !Step("a level above the plan level, for a while", delegate { tempLevel = Level.Create(doc, set.Level.Elevation + RevitKit.Mm(4000)); }))
                tempLevel = null;

            var holderPlans = new List<PlanElement>();
            Part("The elements of the plan", solids.Count);
            foreach (PlanElement e in solids)
            {
                Tick(e.Type + " (" + e.Id + ")");
                string real = CategoryOf(e);
                string cat = Categories.BuildAs(real);
                bool holder = (cat == "pc_footing" || cat == "rc_footing" || cat == "pc_strip" || cat == "raft" || cat == "column") && real != "pile";
                // A copy of the ids made so far is taken, so that after the step the new ids can
                // be told apart as this element's. A rolled-back step restores MadeIds, so then it
                // adds none.
                HashSet<ElementId> before = holder || cat == "slab" ? new HashSet<ElementId>(result.MadeIds) : null;
                List<PlanElement> hs;
                IEnumerable<string> holeIds = e.Id == null || !holesIn.TryGetValue(e.Id, out hs) ? Enumerable.Empty<string>() : hs.Select(h => h.Id);
                // The element's own openings are owned by its step too, because MakeSlab may cut
                // them together with it.
                stepOwner = OwnerSet(new[] { e.Id }.Concat(holeIds));
                ShapePlace own;
                // A beam with a family made for its shape is tried that way first. Success skips
                // the plain way entirely.
                if ((cat == "beam" || cat == "tie_beam") && e.Id != null && set.ShapePlaces.TryGetValue(e.Id, out own) && own.Ready)
                {
                    string label = Categories.Title(real).ToLowerInvariant() + " " + e.Type + " (" + e.Id + "), own family";
                    if (Step(label, delegate { PlaceGeneric(e, own, Categories.Title(cat) + " (own family, generic model)"); }))
                    {
                        ownBeams.Add(e.Id);
                        continue;
                    }
                    // The refused own-family attempt is not counted as a failure, because the
                    // plain way is tried next.
                    result.Failed--;
                    result.Notes.Add("Made the plain way instead: " + label + ".");
                }
                Step(Categories.Title(real).ToLowerInvariant() + " " + e.Type + " (" + e.Id + ")", delegate
                {
                    switch (cat)
                    {
                        case "pc_footing":
                        case "rc_footing":
                            MakeFooting(e, real);
                            return;
                        case "pc_strip":
                        case "raft":
                            MakeSlab(e, Categories.Title(real), true);
                            return;
                        case "slab":
                            MakeSlab(e, Categories.Title(real == "sunk_slab" ? real : cat), false);
                            return;
                        case "tie_beam":
                        case "beam":
                            if (e.Id != null && ownBeams.Contains(e.Id)) return;
                            // Beam pieces are only collected here. They are merged and made after
                            // every element, so that pieces of one beam across several plan
                            // elements become one beam.
                            List<AxisPiece> pieces = types.BeamFamily() != null ? BeamMerge.Pieces(e, real) : new List<AxisPiece>();
                            if (pieces.Count > 0) { beams.AddRange(pieces); return; }
                            // Without a beam family the beam is made as a slab. A tie beam on a
                            // foundation run uses a foundation slab type.
                            MakeSlab(e, Categories.Title(cat) + " (as a slab)", cat == "tie_beam" && !set.Roof);
                            return;
                        case "column":
                            MakeColumn(e);
                            return;
                        case "wall":
                            ShapePlace sp;
                            if (e.Id != null && set.ShapePlaces.TryGetValue(e.Id, out sp) && sp.Ready)
                            {
                                PlaceGeneric(e, sp, Categories.Title(real) + " (own family, generic model)");
                                return;
                            }
                            List<AxisPiece> wallPieces = BeamMerge.Pieces(e, real);
                            if (wallPieces.Count > 0) { walls.AddRange(wallPieces); return; }
                            Failed(e, "a wall whose outline is not made of straight pieces of one thickness");
                            return;
                    }
                });
                // Only Floors among the new ids are kept, so openings cut with a slab are not
                // taken for slabs.
                if (real == "slab" || real == "sunk_slab")
                {
                    foreach (ElementId id in result.MadeIds)
                        if (!before.Contains(id) && doc.GetElement(id) is Floor) slabFloors.Add(id);
                }
                if (holder)
                {
                    bool made = false;
                    foreach (ElementId id in result.MadeIds)
                    {
                        if (before.Contains(id)) continue;
                        beamHolders.Add(id);
                        if (cat == "pc_footing" || cat == "rc_footing") footingHolders.Add(id);
                        made = true;
                    }
                    // Footings, strips and rafts that got an element are passed to
                    // BeamMerge.Deepen. Columns, raft drops and raft pits are not.
                    if (made && cat != "column" && real != "raft_drop" && real != "raft_pit") holderPlans.Add(e);
                }
                // Openings that MakeSlab could not cut with their slab are cut right after it,
                // each in a step of its own.
                CutQueuedOpenings();
            }

            // Holders kept from earlier runs are counted together with those of this run.
            int deepened = BeamMerge.Deepen(beams, set.KeepHolderPlans.Count > 0 ? holderPlans.Concat(set.KeepHolderPlans).ToList() : holderPlans);
            if (deepened > 0) result.Notes.Add(deepened + " bit(s) of tie beams raised over a footing (DID) were given the depth of the tie beam they continue and made one beam with it; the footing cuts the part inside it.");
            List<AxisPiece> mergedBeams = BeamMerge.Merge(beams);
            if (mergedBeams.Count > 0) Part("The beams and tie beams", mergedBeams.Count);
            foreach (AxisPiece b in mergedBeams)
            {
                string ids = string.Join(", ", b.Ids);
                Tick(b.Type + " (" + ids + ")");
                AxisPiece piece = b;
                stepOwner = OwnerSet(b.Ids.Concat(HolesOf(b.Ids)));
                Step(Categories.Title(b.Category).ToLowerInvariant() + " " + b.Type + " (" + ids + ")", delegate { MakeBeam(piece); });
            }
            List<AxisPiece> mergedWalls = BeamMerge.Merge(walls);
            if (mergedWalls.Count > 0) Part("The walls", mergedWalls.Count);
            foreach (AxisPiece w in mergedWalls)
            {
                string ids = string.Join(", ", w.Ids);
                Tick(w.Type + " (" + ids + ")");
                AxisPiece piece = w;
                stepOwner = OwnerSet(w.Ids.Concat(HolesOf(w.Ids)));
                Step("wall " + w.Type + " (" + ids + ")", delegate { MakeWall(piece); });
            }
            stepOwner = null;
            // The order matters. Wall openings need the walls. End cuts need every column, footing
            // and beam already made. The joins need the cut beams.
            CutWallOpenings(solids);
            CutCarriedBeams();
            CutCarriedWalls();
            JoinBeams();
            if (set.Roof && set.SlabOverBeams)
            {
                JoinSlabsOverBeams();
                JoinSlabOverlaps();
            }
            stepOwner = null;
            // The temporary level is removed before the analytical model, so that model reads only
            // levels that stay.
            if (tempLevel != null)
            {
                Part("Removing the level put above the plan level", 0);
                ElementId lid = tempLevel.Id;
                if (!Step("removing the level put above the plan level", delegate
                {
                    ICollection<ElementId> gone = doc.Delete(lid);
                    // If deleting the level also takes elements of this run with it, the step
                    // throws, so the rollback keeps both the level and the elements.
                    if (gone != null && gone.Any(id => id != lid && result.MadeIds.Contains(id)))
                        throw new InvalidOperationException("removing it would remove elements of the plan");
                }))
                    result.Notes.Add("A level was put above the plan level for the columns and could not be removed: remove it by hand.");
            }
            if (set.Analytical)
            {
                try { MakeAnalytical(); }
                catch (Exception ex) when (!(ex is BuildStoppedException))
                {
                    result.Notes.Add("The analytical model could not be made node to node (" + ex.Message + ").");
                }
            }
            if (holesCut.Count > 0) result.Made["Opening (cut from its slab)"] = holesCut.Count;
            // Openings neither cut nor failed are those in elements not made as slabs. For
            // example, 10 openings with 6 cut and 1 failed leave 3.
            int notCut = openings - holesCut.Count - holesFailed;
            if (holesFailed > 0) result.Notes.Add(holesFailed + " opening(s) could not be cut from their slab (see above).");
            if (notCut > 0) result.Notes.Add(notCut + " opening(s) were not cut: they are not in an element made as a slab (an opening in a beam, a column or a wall is not cut in this version), or their slab was not made.");
            if (envelopes > 0) result.Notes.Add(envelopes + " outline(s) round the outer faces of the beams were not built: they hold the slabs and the beams, and are no slab.");
            return result;
        }

        /// <summary>Runs one piece of work in a transaction of its own. When Revit refuses it, the
        /// transaction is rolled back and every count and list the work touched is set back as it was.</summary>
        bool Step(string what, Action work)
        {
            CheckStop();
            var made = new Dictionary<string, int>(result.Made);
            var madeIds = new HashSet<ElementId>(result.MadeIds);
            var cut = new HashSet<string>(holesCut);
            int failedHoles = holesFailed;
            int beamsCarried = carriedBeams.Count;
            int queued = openingQueue.Count;
            int wallsCarried = carriedWalls.Count;
            int doors = doorsPlaced;
            int windows = windowsPlaced;
            // Warnings and errors Revit raises during the work are caught here rather than shown.
            // A commit that does not succeed reports the errors caught, or a plain refusal when
            // none were caught.
            var quiet = new QuietWarnings(true, true);
            string error = null;
            using (var t = new Transaction(doc, "QUADATRA " + what))
            {
                try
                {
                    t.Start();
                    quiet.On(t);
                    work();
                    if (t.Commit() != TransactionStatus.Committed)
                        error = quiet.Errors.Count > 0 ? "Revit: " + string.Join("; ", quiet.Errors) : "Revit did not accept it";
                }
                catch (Exception ex) when (!(ex is BuildStoppedException))
                {
                    error = ex.Message;
                }
                try
                {
                    // Roll back only a transaction that started and has not ended. A failed Commit
                    // may already have ended it.
                    if (error != null && t.HasStarted() && !t.HasEnded()) t.RollBack();
                }
                catch (Exception) { }
            }
            // Whatever was placed last is either committed or rolled back by now, so there is
            // never anything left for DropPending across steps.
            pending = null;
            result.Warnings += quiet.Count;
            if (error == null)
            {
                foreach (string msg in quiet.Errors) result.RevitErrors.Add(what + ": " + msg);
                // Every element this step added gets the plan ids of the step as its owners. The
                // owners are added to any it already had, so an element touched by several steps
                // keeps all of them.
                if (stepOwner != null && stepOwner.Count > 0)
                {
                    foreach (ElementId id in result.MadeIds)
                    {
                        if (madeIds.Contains(id)) continue;
                        HashSet<string> owners;
                        if (!result.Owners.TryGetValue(id, out owners)) result.Owners[id] = owners = new HashSet<string>();
                        owners.UnionWith(stepOwner);
                    }
                }
                return true;
            }
            result.Made.Clear();
            foreach (var kv in made) result.Made[kv.Key] = kv.Value;
            // The list and the count are put back as they were before the step, even though the
            // failed work added to them.
            result.MadeIds = madeIds;
            holesCut.Clear();
            holesCut.UnionWith(cut);
            holesFailed = failedHoles;
            // These lists only grow inside steps, so cutting them back to their earlier length
            // drops exactly what the failed step queued.
            if (carriedBeams.Count > beamsCarried) carriedBeams.RemoveRange(beamsCarried, carriedBeams.Count - beamsCarried);
            if (carriedWalls.Count > wallsCarried) carriedWalls.RemoveRange(wallsCarried, carriedWalls.Count - wallsCarried);
            doorsPlaced = doors;
            windowsPlaced = windows;
            if (openingQueue.Count > queued) openingQueue.RemoveRange(queued, openingQueue.Count - queued);
            // Types and symbols made inside the rolled-back transaction no longer exist, so the
            // caches that may hold them are emptied.
            ForgetCaches();
            // Every refused step counts as one failure. A caller that goes on to try another way,
            // or that counts the refusal in a tally of its own, takes this one back with
            // result.Failed--.
            result.Failed++;
            result.RevitErrors.Add(what + ": " + error + " (taken back)");
            if (result.Notes.Count < 60) result.Notes.Add("Not made: " + what + ": " + error);
            return false;
        }

        /// <summary>Cuts the openings queued for the slabs made, each in a step of its own.</summary>
        void CutQueuedOpenings()
        {
            // Each opening is taken off the queue before its step, so a refused opening is not
            // tried again.
            while (openingQueue.Count > 0)
            {
                var o = openingQueue[0];
                openingQueue.RemoveAt(0);
                stepOwner = OwnerSet(new[] { o.Hole.Id });
                if (!Step("opening " + o.Hole.Id + " in " + o.Slab, delegate
                {
                    var f = doc.GetElement(o.FloorId) as Floor;
                    if (f == null) throw new InvalidOperationException("its slab is not there");
                    var ca = new CurveArray();
                    foreach (Curve c in o.Loop) ca.Append(c);
                    var op = doc.Create.NewOpening(f, ca, true);
                    if (op != null) result.MadeIds.Add(op.Id);
                    holesCut.Add(o.Hole.Id);
                }))
                { holesFailed++; result.Failed--; }
            }
        }

        /// <summary>Drops the types and symbols kept for the run: a step taken back may have taken them with it.</summary>
        void ForgetCaches()
        {
            types = new TypeMaker(doc, result.Notes);
            footTopDelta.Clear();
            shapeSymbols.Clear();
        }

        /// <summary>
        /// Cuts the ends of the beams carried past their supports: an end inside a column, footing or beam
        /// is cut by it; an end that meets nothing is cut by a void along its skewed edge, or, when the void
        /// cannot cut it, pulled back to the middle of the skew.
        /// </summary>
        void CutCarriedBeams()
        {
            if (carriedBeams.Count == 0) return;
            // The category ids are given as numbers. The trailing comments name what each one
            // holds.
            var columns = new ElementId((BuiltInCategory)(-2001330L));   // columns
            var footings = new ElementId((BuiltInCategory)(-2001300L));   // footings
            var framing = new ElementId((BuiltInCategory)(-2001320L));   // beams and tie beams
            // The cutters are elements of this run and kept elements alike, each id only once.
            // Each beam end is tested against them in CutEnds.
            var cutters = result.MadeIds.Concat(set.Keep.Keys).Distinct().Where(id =>
            {
                Element e = doc.GetElement(id);
                return e != null && e.Category != null && (e.Category.Id == columns || e.Category.Id == footings || e.Category.Id == framing);
            }).ToList();
            int cut = 0, back = 0, thin = 0;
            int across = 0, noted = 0;
            var gaveUp = new List<string>();
            Part("The skewed ends of the beams", carriedBeams.Count);
            // ToList gives a copy, because the steps below may shrink carriedBeams when they are
            // rolled back.
            foreach (var kv in carriedBeams.ToList())
            {
                var one = kv;
                string label = kv.Value.Type + " (" + string.Join(", ", kv.Value.Ids) + ")";
                Tick(label);
                int cuts = 0, back0 = 0, thin0 = 0;
                var free = new List<int>();
                stepOwner = OwnerSet(kv.Value.Ids);
                // A beam whose first step is refused is left as placed, carried ends and all.
                if (!Step("the skewed ends of beam " + label, delegate { CutEnds(one, cutters, out cuts, out back0, out thin0, free); })) continue;
                cut += cuts; back += back0; thin += thin0;
                if (free.Count == 0) continue;
                // The errors Revit noted for voids that are then dropped are forgotten with them.
                int errEnd = result.RevitErrors.Count;
                var left = new List<int>();
                var cutBy = new Dictionary<int, ElementId>();
                if (Step("the free skewed ends of beam " + label, delegate { VoidCuts(one, free, left, cutBy); }))
                {
                    bool started = left.Count > 0;   // ends with no void are pulled back to the middle of the skew
                    // The voids Revit dropped or that do not cut: their ends are pulled back instead.
                    var gone = VoidsGone(one.Key, cutBy);
                    if (gone.Count > 0)
                    {
                        if (Step("the free skewed ends of beam " + label + ", to the middle of the skew", delegate
                            {
                                DropVoids(cutBy, gone);
                                PullBack(one, gone);
                            }))
                        { started = true; across += gone.Count; gaveUp.Add(label); ForgetVoidErrors(errEnd); }
                        else result.Failed--;
                    }
                    // Only the ends still cut by a void are counted. For example, 2 free ends with
                    // 0 left and 1 gone give 1.
                    noted += free.Count - left.Count - gone.Count;
                    // back counts beams, not ends, and a beam already counted by CutEnds is not
                    // counted again.
                    if (started && back0 == 0) back++;
                }
                else
                {
                    // The refused void step is not counted as a failure, because its ends are
                    // pulled back instead.
                    result.Failed--;
                    if (Step("the free skewed ends of beam " + label + ", to the middle of the skew",
                        delegate { PullBack(one, free); })) { if (back0 == 0) back++; }
                    else result.Failed--;
                }
            }
            if (cut > 0) result.Notes.Add(cut + " skewed beam end(s) run into the column, footing or beam they meet, and are cut by it there.");
            if (noted > 0) result.Notes.Add(noted + " skewed beam end(s) that meet nothing are cut by a void along their skewed edge.");
            if (across > 0) result.Notes.Add(across + " skewed beam end(s) that meet nothing: Revit did not let the void cut them; they end at the middle of that end (" + NamesOf(gaveUp) + ").");
            if (back > 0) result.Notes.Add(back + " beam(s) with a skewed end that meets nothing end at the middle of that end.");
            if (thin > 0) result.Notes.Add(thin + " beam end(s) that meet nothing are drawn a few mm out of square (no skew to cut): they end at the middle of that end.");
        }

        /// <summary>
        /// Cuts the ends of the walls carried past their supports: an end inside a column or wall is cut by
        /// it; an end that meets nothing is cut by a void along its skewed edge, or, when the void cannot
        /// cut it, pulled back to the middle of the skew.
        /// </summary>
        void CutCarriedWalls()
        {
            if (carriedWalls.Count == 0) return;
            var columns = new ElementId((BuiltInCategory)(-2001330L));   // columns
            // The number is named only by the comment beside it.
            var archColumns = new ElementId((BuiltInCategory)(-2000100L));   // a column the way the Architecture tab places it
            var cutters = result.MadeIds.Concat(set.Keep.Keys).Distinct().Where(id =>
            {
                Element e = doc.GetElement(id);
                return e != null && e.Category != null && (e.Category.Id == columns || e.Category.Id == archColumns || e is Wall);
            }).ToList();
            int cut = 0, back = 0, thin = 0;
            int across = 0, noted = 0;
            var gaveUp = new List<string>();
            Part("The skewed ends of the walls", carriedWalls.Count);
            foreach (var kv in carriedWalls.ToList())
            {
                var one = kv;
                string label = kv.Value.Type + " (" + string.Join(", ", kv.Value.Ids) + ")";
                Tick(label);
                int cuts = 0, back0 = 0, thin0 = 0;
                var free = new List<int>();
                stepOwner = OwnerSet(kv.Value.Ids);
                if (!Step("the skewed ends of wall " + label, delegate { CutWallEnds(one, cutters, out cuts, out back0, out thin0, free); }))
                { result.Failed -= 1; continue; }
                cut += cuts; back += back0; thin += thin0;
                if (free.Count == 0) continue;
                // The errors Revit noted for voids that are then dropped are forgotten with them.
                int errEnd = result.RevitErrors.Count;
                var left = new List<int>();
                var cutBy = new Dictionary<int, ElementId>();
                if (Step("the free skewed ends of wall " + label, delegate { VoidCuts(one, free, left, cutBy); }))
                {
                    bool started = left.Count > 0;   // ends with no void are pulled back to the middle of the skew
                    // The voids Revit dropped or that do not cut: their ends are pulled back instead.
                    var gone = VoidsGone(one.Key, cutBy);
                    if (gone.Count > 0)
                    {
                        if (Step("the free skewed ends of wall " + label + ", to the middle of the skew", delegate
                            {
                                DropVoids(cutBy, gone);
                                PullBack(one, gone);
                            }))
                        { started = true; across += gone.Count; gaveUp.Add(label); ForgetVoidErrors(errEnd); }
                        else result.Failed -= 1;
                    }
                    noted += free.Count - left.Count - gone.Count;
                    if (started && back0 == 0) back++;
                }
                else
                {
                    result.Failed--;
                    if (Step("the free skewed ends of wall " + label + ", to the middle of the skew",
                        delegate { PullBack(one, free); })) { if (back0 == 0) back++; }
                    else result.Failed -= 1;
                }
            }
            if (cut > 0) result.Notes.Add(cut + " skewed wall end(s) run into the column or wall they meet, and are cut by it along its face.");
            if (noted > 0) result.Notes.Add(noted + " skewed wall end(s) that meet nothing are cut by a void along their skewed edge.");
            if (across > 0) result.Notes.Add(across + " skewed wall end(s) that meet nothing: Revit did not let the void cut them; they end at the middle of that end (" + NamesOf(gaveUp) + ").");
            if (back > 0) result.Notes.Add(back + " wall(s) with a skewed end that meets nothing end at the middle of that end.");
            if (thin > 0) result.Notes.Add(thin + " wall end(s) that meet nothing are drawn a few mm out of square (no skew to cut): they end at the middle of that end.");
        }

        /// <summary>Cuts the carried ends of one wall: an end inside a column or wall is joined with it so
        /// that it cuts the wall; an end that meets nothing is listed for a void when one can be placed, or
        /// pulled back by half what it was carried.</summary>
        void CutWallEnds(KeyValuePair<ElementId, AxisPiece> kv, List<ElementId> cutters, out int cuts, out int back, out int thin, List<int> free)
        {
            cuts = 0; back = 0; thin = 0;
            Wall wall = doc.GetElement(kv.Key) as Wall;
            var lc = wall == null ? null : wall.Location as LocationCurve;
            if (lc == null) return;
            // A carried end is not to join the walls it runs into the usual way.
            if (kv.Value.ExtStart > 0) Autodesk.Revit.DB.WallUtils.DisallowWallJoinAtEnd(wall, 0);
            if (kv.Value.ExtEnd > 0) Autodesk.Revit.DB.WallUtils.DisallowWallJoinAtEnd(wall, 1);
            // The box and the intersection filter below need the geometry after the joins are
            // turned off.
            doc.Regenerate();
            var own = wall.get_BoundingBox(null);
            var near = new List<Element>();
            var nearIds = cutters.Where(id => id != kv.Key && doc.GetElement(id) != null).ToList();
            if (nearIds.Count > 0)
            {
                foreach (ElementId id in new FilteredElementCollector(doc, nearIds)
                    .WherePasses(new ElementIntersectsElementFilter(wall)).ToElementIds())
                {
                    Element e = doc.GetElement(id);
                    if (e != null) near.Add(e);
                }
            }
            double[] ext = { kv.Value.ExtStart, kv.Value.ExtEnd };
            var cut = new double[2];
            bool anyBack = false;
            for (int end = 0; end < 2; end++)
            {
                if (ext[end] <= 0) { continue; }
                XYZ tip = lc.Curve.GetEndPoint(end);
                // An end is held by an element when the end's point lies in that element's plan
                // box and the two overlap in height. Only that element cuts it.
                List<Element> hosts = near.Where(o => Holds(o, tip, own)).ToList();
                if (hosts.Count == 0)
                {
                    // An end carried only a few mm: pulled back by half of it.
                    if (BeamMerge.ThinCarry(kv.Value, ext[end]))
                    { cut[end] = RevitKit.Mm(ext[end] / 2); thin++; continue; }
                    if (set.EndCutReady)
                    {
                        double[] skew = end == 0 ? kv.Value.SkewStart : kv.Value.SkewEnd;
                        // An end gets a void only when the end-cut family is ready and the piece
                        // has a skew at that end. The void is placed in a later step, by VoidCuts.
                        if (skew != null) { free.Add(end); continue; }
                    }
                    // No void for it: pulled back to the middle of the skew.
                    cut[end] = RevitKit.Mm(ext[end] / 2);
                    anyBack = true;
                    continue;
                }
                foreach (Element o in hosts)
                {
                    bool joined = Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(doc, o, wall);
                    if (!joined) Autodesk.Revit.DB.JoinGeometryUtils.JoinGeometry(doc, o, wall);
                    // The element met cuts the wall; a wall already joined keeps its order.
                    if (!(o is Wall && joined) && !Autodesk.Revit.DB.JoinGeometryUtils.IsCuttingElementInJoin(doc, o, wall))
                        Autodesk.Revit.DB.JoinGeometryUtils.SwitchJoinOrder(doc, o, wall);
                    cuts++;
                }
            }
            if (cut[0] > 0 || cut[1] > 0)
            {
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                XYZ d = (b - a).Normalize();
                // Both ends are moved in one new line, along the unit axis. A straight wall is
                // assumed here, because Line.CreateBound replaces the curve.
                lc.Curve = Line.CreateBound(a + d * cut[0], b - d * cut[1]);
                if (anyBack) back++;
            }
        }

        /// <summary>
        /// Joins every beam and tie beam with the footings, strips, rafts and columns it runs into, so
        /// that they cut the beam and the concrete they share is counted once, in them.
        /// </summary>
        void JoinBeams()
        {
            stepOwner = null;
            var holders = Kept(HoldsBeams);
            // Nothing can hold a beam, so there is nothing to join.
            if (beamHolders.Count == 0 && holders.Count == 0) { return; }
            var framing = new ElementId((BuiltInCategory)(-2001320L));   // beams and tie beams
            var others = beamHolders.Concat(holders).Distinct().Where(id => doc.GetElement(id) != null).ToList();
            var beams = result.MadeIds.Concat(set.Keep.Keys).Distinct().Where(id =>
            {
                Element e = doc.GetElement(id);
                return e is FamilyInstance && e.Category != null && e.Category.Id == framing;
            }).ToList();
            if (others.Count == 0 || beams.Count == 0) { return; }
            int joined = 0, refused = 0;
            double bit = 0;
            Part("The joins of the beams with the footings, strips and columns", beams.Count);
            foreach (ElementId id in beams)
            {
                Tick("beam " + id);
                Element beam = doc.GetElement(id);
                if (beam == null) { continue; }
                var near = others.Where(oid => doc.GetElement(oid) != null).ToList();
                // Every holder has gone from the document, so no later beam can be joined either.
                if (near.Count == 0) { break; }
                // A beam kept from an earlier run is joined only with what this run made.
                if (!result.MadeIds.Contains(id)) { near = near.Where(oid => result.MadeIds.Contains(oid)).ToList(); if (near.Count == 0) continue; }
                var hits = new List<Element>();
                try
                {
                    BoundingBoxXYZ bb = beam.get_BoundingBox(null);
                    if (bb == null) { continue; }
                    // The 1 mm pad lets the box filter keep a holder whose face lies on the beam's
                    // face. The solid filter and SharedVolume then decide.
                    XYZ pad = new XYZ(RevitKit.Mm(1), RevitKit.Mm(1), RevitKit.Mm(1));
                    foreach (ElementId oid in new FilteredElementCollector(doc, near)
                        .WherePasses(new BoundingBoxIntersectsFilter(new Outline(bb.Min - pad, bb.Max + pad)))
                        .WherePasses(new ElementIntersectsElementFilter(beam)).ToElementIds())
                    {
                        Element o = doc.GetElement(oid);
                        // 1e-4 ft3 is about 2.8 cm3. Elements that only touch share less than that
                        // and are left unjoined.
                        if (o != null && SharedVolume(beam, o) > 1e-4) hits.Add(o);   // not those that only touch
                    }
                }
                catch (Exception) { continue; }
                if (hits.Count == 0) continue;
                int j = 0, r = 0;
                double v = 0;
                string s = "the joins of beam " + RevitKit.CleanName(beam.Name) + " (" + id + ") with what it runs into";
                if (Step(s, delegate { JoinBeam(beam, hits, out j, out r, out v); })) { joined += j; refused += r; bit += v; }
                else { result.Failed--; refused += hits.Count; }
            }
            // 0.0283168 m3 per ft3. For example, 10 ft3 is reported as 0.283 m3.
            if (joined > 0) result.Notes.Add(joined + " join(s) of beams with the footings, strips, rafts or columns they run into: those cut the beams, and " + Math.Round(bit * 0.0283168, 3) + " m3 of concrete they share is counted once, in them.");
            if (refused > 0) result.Notes.Add(refused + " place(s) where a beam runs into a footing, strip, raft or column Revit would not join: the concrete they share is counted in both. Join them by hand (Join Geometry, the footing or column first).");
        }

        /// <summary>Joins one beam with what it runs into, each of them cutting it; gives the volume the
        /// beam lost by the cuts.</summary>
        void JoinBeam(Element beam, List<Element> hits, out int joined, out int refused, out double shared)
        {
            joined = 0; refused = 0;
            // The volume is read before the joins. What the beam loses to the cuts is the concrete
            // counted in the holders.
            double before = SolidVolume(beam);
            foreach (Element o in hits)
            {
                try
                {
                    if (!Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(doc, o, beam))
                        Autodesk.Revit.DB.JoinGeometryUtils.JoinGeometry(doc, o, beam);
                    if (!Autodesk.Revit.DB.JoinGeometryUtils.IsCuttingElementInJoin(doc, o, beam))
                        Autodesk.Revit.DB.JoinGeometryUtils.SwitchJoinOrder(doc, o, beam);
                    joined++;
                }
                catch (Exception) { refused++; }
            }
            // The geometry is regenerated so the cut volume is read after the joins take effect.
            doc.Regenerate();
            // Clamped at 0, so a join that adds volume to the beam never reports a negative share.
            shared = Math.Max(0, before - SolidVolume(beam));
        }

        /// <summary>The floors this run made for the plan's slabs.</summary>
        List<Floor> RoofSlabsMade()
        {
            // A slab whose step was later rolled back is no longer in MadeIds and is left out.
            return slabFloors.Where(id => result.MadeIds.Contains(id))
                .Select(id => doc.GetElement(id) as Floor).Where(f => f != null).ToList();
        }

        List<Floor> RoofSlabsKept()
        {
            var keep = Kept(c => c == "slab" || c == "sunk_slab");
            return keep.Select(id => doc.GetElement(id) as Floor).Where(f => f != null).ToList();
        }

        /// <summary>
        /// Joins every beam with the slabs over it, so that the slab cuts the beam and the concrete they
        /// share is counted once, in the slab.
        /// </summary>
        void JoinSlabsOverBeams()
        {
            stepOwner = null;
            var roofs = RoofSlabsMade();
            var slabs = RoofSlabsMade().Concat(RoofSlabsKept()).ToList();
            if (slabs.Count == 0) { return; }
            var madeSlabs = new HashSet<ElementId>(roofs.Select(f => f.Id));
            var beamIds = new HashSet<ElementId>(Kept(IsBeam));
            var framing = new ElementId((BuiltInCategory)(-2001320L));   // beam and tie beam
            var generic = new ElementId((BuiltInCategory)(-2000151L));   // a beam placed from its own family, as a generic model
            var beams = result.MadeIds.Concat(beamIds).Distinct().Where(id =>
            {
                var e = doc.GetElement(id) as FamilyInstance;
                if (e == null || e.Category == null) return false;
                if (e.Category.Id == framing) return true;
                // Generic models count as beams too, because a beam placed from its own family is
                // a generic model. The end-cut void family is also a generic model and is left
                // out.
                return e.Category.Id == generic && e.Symbol != null && !String.Equals(e.Symbol.FamilyName, "QUADATRA end cut", StringComparison.OrdinalIgnoreCase);
            }).ToList();
            if (beams.Count == 0) { return; }
            var slabIds = slabs.Select(f => f.Id).ToList();
            int joined = 0, refused = 0;
            double shared = 0;
            Part("The joins of the beams with the slabs over them", beams.Count);
            foreach (ElementId bid in beams)
            {
                Tick("beam " + bid);
                Element beam = doc.GetElement(bid);
                if (beam == null) { continue; }

                var near = slabIds.Where(id => doc.GetElement(id) != null).ToList();

                if (near.Count == 0) { break; }
                // A kept beam is joined only with slabs made in this run.
                if (!result.MadeIds.Contains(bid)) { near = near.Where(id => madeSlabs.Contains(id)).ToList(); if (near.Count == 0) continue; }
                var hits = new List<Element>();
                try
                {
                    BoundingBoxXYZ bb = beam.get_BoundingBox(null);
                    if (bb == null) { continue; }
                    XYZ pad = new XYZ(RevitKit.Mm(1), RevitKit.Mm(1), RevitKit.Mm(1));
                    foreach (ElementId oid in new FilteredElementCollector(doc, near)
                        .WherePasses(new BoundingBoxIntersectsFilter(new Outline(bb.Min - pad, bb.Max + pad)))
                        .WherePasses(new ElementIntersectsElementFilter(beam)).ToElementIds())
                    {
                        Element o = doc.GetElement(oid);
                        if (o != null && SharedVolume(beam, o) > 1e-4) hits.Add(o);   // not those that only touch
                    }
                }
                catch (Exception) { continue; }
                if (hits.Count == 0) continue;
                int j = 0, r = 0;
                double v = 0;
                string s = "the joins of beam " + RevitKit.CleanName(beam.Name) + " (" + bid + ") with the slabs over it";
                if (Step(s, delegate { JoinBeam(beam, hits, out j, out r, out v); }))
                { joined += j; refused += r; shared += v; }
                else
                { result.Failed--; refused += hits.Count; }
            }
            if (joined > 0) result.Notes.Add(joined + " join(s) of beams with the slabs over them: the slab cuts the beam, and " + Math.Round(shared * 0.0283168, 3) + " m3 of concrete they share is counted once, in the slab.");
            if (refused > 0) result.Notes.Add(refused + " place(s) where a slab runs over a beam Revit would not join: the concrete they share is counted in both. Join them by hand (Join Geometry, the slab first).");
        }

        /// <summary>
        /// Joins the slabs that overlap, at least one of them made in this run: the bigger slab cuts the
        /// smaller, so the concrete they share is counted once.
        /// </summary>
        void JoinSlabOverlaps()
        {
            stepOwner = null;
            var roofs = RoofSlabsMade();
            if (roofs.Count == 0) { return; }
            var roofIds = new HashSet<ElementId>(roofs.Select(f => f.Id));
            var slabs = roofs.Concat(RoofSlabsKept()).ToList();
            if (slabs.Count < 2) { return; }
            var ids = slabs.Select(f => f.Id).ToList();
            int joined = 0;
            var pairs = new HashSet<String>();
            Part("The joins of the slabs at the columns", slabs.Count);
            foreach (Floor a in slabs)
            {
                Tick("slab " + a.Id);
                var near = new List<Element>();
                try
                {
                    BoundingBoxXYZ bb = a.get_BoundingBox(null);
                    if (bb == null) { continue; }
                    var others = ids.Where(id => id != a.Id && doc.GetElement(id) != null).ToList();
                    if (others.Count == 0) { continue; }
                    // Each pair once, and only where one of the two was made in this run.
                    foreach (ElementId oid in new FilteredElementCollector(doc, others)
                        .WherePasses(new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max)))
                        .WherePasses(new ElementIntersectsElementFilter(a)).ToElementIds())
                    {
                        Element o = doc.GetElement(oid);
                        // The pair is keyed both ways, so each pair of slabs is joined at most
                        // once, whichever of the two is met first.
                        string key = a.Id.ToString() + "|" + oid.ToString(), rev = oid.ToString() + "|" + a.Id.ToString();
                        if (o != null && !pairs.Contains(key) && !pairs.Contains(rev) &&
                            (roofIds.Contains(a.Id) || roofIds.Contains(oid)))
                        {
                            pairs.Add(key);
                            if (SharedVolume(a, o) > 1e-4) near.Add(o);   // not those that only touch
                        }
                    }
                }
                catch (Exception) { continue; }
                foreach (Element o in near)
                {
                    // The slab with more computed area cuts the other. When both are the same, a
                    // cuts o.
                    Element big = AreaOf(a) >= AreaOf(o) ? a : o, small = ReferenceEquals(big, a) ? o : a;
                    if (Step("the join of the slabs " + a.Id + " and " + o.Id + " (they share a corner of a column)", delegate
                    {
                        if (!Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(doc, big, small)) Autodesk.Revit.DB.JoinGeometryUtils.JoinGeometry(doc, big, small);
                        if (!Autodesk.Revit.DB.JoinGeometryUtils.IsCuttingElementInJoin(doc, big, small)) Autodesk.Revit.DB.JoinGeometryUtils.SwitchJoinOrder(doc, big, small);
                    })) joined++; else result.Failed--;
                }
            }
            if (joined > 0) result.Notes.Add(joined + " join(s) of two slabs over the same corner of a column (beside a stair or a void): the bigger slab cuts, the bit they share is counted once.");
        }

        static double AreaOf(Element f)
        {
            Parameter p = f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
            // A parameter that is missing or not a number gives 0, which makes the other slab the
            // bigger one.
            return p == null || p.StorageType != StorageType.Double ? 0 : p.AsDouble();
        }

        /// <summary>
        /// The solids of an element, its own and those inside its family instance geometry.
        /// </summary>
        static List<Solid> SolidsOf(Element el)
        {
            var solids = new List<Solid>();
            GeometryElement gme = el.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (gme == null) return solids;
            foreach (GeometryObject o in gme)
            {
                Solid s = o as Solid;
                // Solids of near-zero volume are skipped. Revit returns such solids for non-solid
                // geometry.
                if (s != null && s.Volume > 1e-9) solids.Add(s);
                GeometryInstance inst = o as GeometryInstance;
                if (inst == null) continue;
                foreach (GeometryObject oo in inst.GetInstanceGeometry())
                {
                    Solid ss = oo as Solid;
                    if (ss != null && ss.Volume > 1e-9) solids.Add(ss);
                }
            }
            return solids;
        }

        /// <summary>
        /// The volume of an element's solids.
        /// </summary>
        static double SolidVolume(Element el)
        {
            return SolidsOf(el).Sum(s => s.Volume);
        }

        /// <summary>The volume two elements share; 1 when it cannot be worked out, so they are still joined.</summary>
        static double SharedVolume(Element a, Element b)
        {
            try
            {
                double sum = 0;
                List<Solid> solidsB = SolidsOf(b);
                foreach (Solid sa in SolidsOf(a))
                    foreach (Solid sb in solidsB)
                    {
                        Solid meet = BooleanOperationsUtils.ExecuteBooleanOperation(sa, sb, BooleanOperationsType.Intersect);
                        if (meet != null) sum += meet.Volume;
                    }
                return sum;
            }
            catch (Exception) { return 1.0; }
        }

        /// <summary>Cuts the carried ends of one beam: an end inside a column, footing or beam is joined
        /// with it so that it cuts the beam; an end that meets nothing is listed for a void when one can be
        /// placed, or pulled back by half what it was carried.</summary>
        void CutEnds(KeyValuePair<ElementId, AxisPiece> kv, List<ElementId> cutters, out int cuts, out int back, out int thin, List<int> free)
        {
            cuts = 0; back = 0; thin = 0;
            FamilyInstance beam = doc.GetElement(kv.Key) as FamilyInstance;
            var lc = beam == null ? null : beam.Location as LocationCurve;
            if (lc == null) return;
            // A carried end is not to join the framing it runs into the usual way.
            if (kv.Value.ExtStart > 0) StructuralFramingUtils.DisallowJoinAtEnd(beam, 0);
            if (kv.Value.ExtEnd > 0) StructuralFramingUtils.DisallowJoinAtEnd(beam, 1);
            doc.Regenerate();
            var own = beam.get_BoundingBox(null);
            var near = new List<Element>();
            var nearIds = cutters.Where(id => id != kv.Key && doc.GetElement(id) != null).ToList();
            if (nearIds.Count > 0)
            {
                foreach (ElementId id in new FilteredElementCollector(doc, nearIds)
                    .WherePasses(new ElementIntersectsElementFilter(beam)).ToElementIds())
                {
                    Element e = doc.GetElement(id);
                    if (e != null) near.Add(e);
                }
            }
            double[] ext = { kv.Value.ExtStart, kv.Value.ExtEnd };
            var cut = new double[2];
            bool anyBack = false;
            for (int end = 0; end < 2; end++)
            {
                if (ext[end] <= 0) { continue; }
                XYZ tip = lc.Curve.GetEndPoint(end);
                // Unlike for walls, every host found is made to cut the beam, even when the two
                // were already joined.
                List<Element> hosts = near.Where(o => Holds(o, tip, own)).ToList();
                if (hosts.Count == 0)
                {
                    // An end carried only a few mm: pulled back by half of it.
                    if (BeamMerge.ThinCarry(kv.Value, ext[end]))
                    { cut[end] = RevitKit.Mm(ext[end] / 2); thin++; continue; }
                    if (set.EndCutReady)
                    {
                        double[] skew = end == 0 ? kv.Value.SkewStart : kv.Value.SkewEnd;
                        if (skew != null) { free.Add(end); continue; }
                    }
                    // No void for it: pulled back to the middle of the skew.
                    cut[end] = RevitKit.Mm(ext[end] / 2);
                    anyBack = true;
                    continue;
                }
                foreach (Element o in hosts)
                {
                    // The element met cuts the beam.
                    if (!Autodesk.Revit.DB.JoinGeometryUtils.AreElementsJoined(doc, o, beam))
                        Autodesk.Revit.DB.JoinGeometryUtils.JoinGeometry(doc, o, beam);
                    if (!Autodesk.Revit.DB.JoinGeometryUtils.IsCuttingElementInJoin(doc, o, beam))
                        Autodesk.Revit.DB.JoinGeometryUtils.SwitchJoinOrder(doc, o, beam);
                    cuts++;
                }
            }
            if (cut[0] > 0 || cut[1] > 0)
            {
                XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
                XYZ d = (b - a).Normalize();
                // The beam is rebuilt as a straight line between the moved ends, which is why only
                // straight pieces are carried.
                lc.Curve = Line.CreateBound(a + d * cut[0], b - d * cut[1]);
                if (anyBack) back++;
            }
        }

        /// <summary>Places a void at each free end; the ends no void could be placed at are pulled back.</summary>
        void VoidCuts(KeyValuePair<ElementId, AxisPiece> kv, List<int> ends, List<int> left, Dictionary<int, ElementId> cutBy)
        {
            Element el = doc.GetElement(kv.Key);
            if (el == null) return;
            foreach (int end in ends)
            {
                ElementId cutter = VoidCut(el, kv.Value, end);
                // An end with no void is pulled back in the same step, so it is never left
                // carried.
                if (cutter == null) left.Add(end);
                else cutBy[end] = cutter;
            }
            if (left.Count > 0) PullBack(kv, left);
        }

        /// <summary>The first twelve names, and how many more there are.</summary>
        static string NamesOf(List<string> names)
        {
            // For example, 15 names give the first 12 and then "; and 3 more".
            return string.Join("; ", names.Take(12)) + (names.Count > 12 ? "; and " + (names.Count - 12) + " more" : "");
        }

        /// <summary>The ends whose void is gone or does not cut the element.</summary>
        List<int> VoidsGone(ElementId element, Dictionary<int, ElementId> cutBy)
        {
            var gone = new List<int>();
            if (cutBy.Count == 0) return gone;
            Element host = doc.GetElement(element);
            foreach (var kv in cutBy)
            {
                var cutter = doc.GetElement(kv.Value) as FamilyInstance;
                if (cutter == null)
                {
                    gone.Add(kv.Key);
                    // A void Revit deleted is taken off the lists of made elements and owners, so
                    // that no note or later join refers to it.
                    result.MadeIds.Remove(kv.Value);
                    result.Owners.Remove(kv.Value);
                    continue;
                }
                bool cuts = true;
                try
                {
                    // When Revit cannot tell whether the void cuts, the void is taken to cut.
                    if (host != null) cuts = InstanceVoidCutUtils.InstanceVoidCutExists(host, cutter);
                }
                catch (Exception) { }
                if (!cuts) gone.Add(kv.Key);
            }
            return gone;
        }

        /// <summary>Deletes the voids of the given ends.</summary>
        void DropVoids(Dictionary<int, ElementId> cutBy, List<int> ends)
        {
            foreach (int end in ends)
            {
                ElementId id;
                if (cutBy.TryGetValue(end, out id) && doc.GetElement(id) != null)
                {
                    doc.Delete(id);
                    result.MadeIds.Remove(id);
                    result.Owners.Remove(id);
                }
            }
        }

        /// <summary>Forgets the errors Revit fixed by itself since the given count.</summary>
        void ForgetVoidErrors(int from)
        {
            // The list is walked backwards, so removing an item does not shift the ones still to
            // be checked. Only errors from the given index on are removed.
            for (int i = result.RevitErrors.Count - 1; i >= from; i--)
                if (result.RevitErrors[i].EndsWith("(fixed the way Revit offers)", StringComparison.Ordinal))
                    result.RevitErrors.RemoveAt(i);
        }

        /// <summary>Pulls the given ends of a beam or wall back by half what they were carried.</summary>
        void PullBack(KeyValuePair<ElementId, AxisPiece> kv, List<int> ends)
        {
            Element el = doc.GetElement(kv.Key);
            var lc = el == null ? null : el.Location as LocationCurve;
            if (lc == null) return;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            XYZ d = (b - a).Normalize();
            // Half of each carry, in feet, is taken off its end. The other end stays where it is.
            double start = ends.Contains(0) ? RevitKit.Mm(kv.Value.ExtStart / 2) : 0;
            double finish = ends.Contains(1) ? RevitKit.Mm(kv.Value.ExtEnd / 2) : 0;
            lc.Curve = Line.CreateBound(a + d * start, b - d * finish);
        }

        /// <summary>Places the end cut void along the skewed edge of one end and lets it cut the element;
        /// null when it could not.</summary>
        ElementId VoidCut(Element beam, AxisPiece piece, int end)
        {
            double[] skew = end == 0 ? piece.SkewStart : piece.SkewEnd;
            if (skew == null || !set.EndCutReady) return null;
            FamilyInstance cutter = null;
            try
            {
                if (!InstanceVoidCutUtils.CanBeCutWithVoid(beam))
                {
                    // The note is added once per run, whichever beam or wall is refused first.
                    if (!voidRefusedNoted)
                    {
                        voidRefusedNoted = true;
                        var fi = beam as FamilyInstance;
                        result.Notes.Add((fi != null ? "The beam family " + fi.Symbol.FamilyName : "The wall " + beam.Name) + " does not let a void cut it: its free skewed ends end at the middle of the skew.");
                    }
                    return null;
                }
                FamilySymbol sym = LoadSymbol("QUADATRA end cut", set.EndCutPath);
                if (sym == null) return null;
                double dx = skew[2] - skew[0], dy = skew[3] - skew[1];
                double skewLen = Math.Sqrt(dx * dx + dy * dy);
                double ax = piece.X2 - piece.X1, ay = piece.Y2 - piece.Y1;
                double len = Math.Sqrt(ax * ax + ay * ay);
                // Skew edges or axes under 1 mm long in the plan give no direction to turn the
                // void by.
                if (skewLen < 1 || len < 1) return null;
                // The outward direction of the end: along the axis at the far end, against it at
                // the start.
                double ox = (end == 0 ? -ax : ax) / len, oy = (end == 0 ? -ay : ay) / len;
                // the edge runs so that the outward direction of the end is on its left
                if (-dy * ox + dx * oy < 0) { dx = -dx; dy = -dy; }
                double angle = Math.Atan2(dy, dx);
                // The void stands at the middle of the skewed edge on the plan level, and is then
                // raised to half the piece's height.
                XYZ at = RevitKit.Point(set.Origin, (skew[0] + skew[2]) / 2, (skew[1] + skew[3]) / 2, set.Level.Elevation);
                cutter = doc.Create.NewFamilyInstance(at, sym, set.Level, StructuralType.NonStructural);
                result.MadeIds.Add(cutter.Id);
                if (!RevitKit.SetLevelOffset(cutter, Above((piece.Bottom + piece.Top) / 2)))
                    throw new InvalidOperationException("the void could not be raised to the beam");
                if (Math.Abs(angle) > 1e-9)
                    ElementTransformUtils.RotateElement(doc, cutter.Id, Line.CreateBound(at, at + XYZ.BasisZ), angle);
                // The geometry is regenerated so that the void is in its rotated place before it
                // is set to cut.
                doc.Regenerate();
                InstanceVoidCutUtils.AddInstanceVoidCut(doc, beam, cutter);
                return cutter.Id;
            }
            catch (Exception)
            {
                try
                {
                    if (cutter != null)
                    {
                        // A void that could not be made to cut is removed from the run's list and
                        // deleted, so that no loose void stays in the step.
                        result.MadeIds.Remove(cutter.Id);
                        if (doc.GetElement(cutter.Id) != null) doc.Delete(cutter.Id);
                    }
                }
                catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// True when the tip of a beam or wall lies within the other element's box in plan (1 mm of slack)
        /// and the two overlap in height.
        /// </summary>
        static bool Holds(Element other, XYZ tip, BoundingBoxXYZ beam)
        {
            BoundingBoxXYZ b = other.get_BoundingBox(null);
            if (b == null) return false;
            double slack = RevitKit.Mm(1);
            bool within = tip.X >= b.Min.X - slack && tip.X <= b.Max.X + slack &&
                          tip.Y >= b.Min.Y - slack && tip.Y <= b.Max.Y + slack;
            bool through = true;
            // The two must overlap in height by more than the 1 mm slack. When there is no box for
            // the beam, any height passes.
            if (beam != null) through = b.Max.Z > beam.Min.Z + slack && b.Min.Z < beam.Max.Z - slack;
            return within && through;
        }

        void DropPending()
        {
            // pending holds the element placed last in the current step. A fallback deletes it
            // before trying another way, inside the same transaction.
            if (pending == null) { return; }
            try { if (doc.GetElement(pending) != null) { doc.Delete(pending); } } catch (Exception) { }
            pending = null;
        }

        /// <summary>True when the given length of a placed instance runs along X rather than Y.</summary>
        bool RunsAlongX(Element placed, double lengthMm)
        {
            // The geometry is regenerated so that the box reflects the instance's new size.
            doc.Regenerate();
            BoundingBoxXYZ bb = placed.get_BoundingBox(null);
            if (bb == null) return true;
            double L = RevitKit.Mm(lengthMm);
            // The side closer to the given length wins. For example, a 2000 by 1200 mm footing
            // whose box is 2000 mm along X gives true. A tie goes to X.
            return Math.Abs(bb.Max.X - bb.Min.X - L) <= Math.Abs(bb.Max.Y - bb.Min.Y - L);
        }

        void MakeFooting(PlanElement e, string cat)
        {
            // From the family made for its outline first, when there is one.
            ShapePlace place;
            if (e.Id != null && set.ShapePlaces.TryGetValue(e.Id, out place) && place.Ready)
            {
                try
                {
                    PlaceShapeFooting(e, place);
                    result.Add(Categories.Title(cat));
                    return;
                }
                catch (Exception ex)
                {
                    DropPending();
                    if (result.Notes.Count < 40) result.Notes.Add("Not from its own family: " + e.Type + " (" + e.Id + "): " + ex.Message);
                }
            }
            // The rectangular type is only used when there are no openings and the length is at
            // most 6000 mm. Every other case goes to the slab.
            if (!(e.Id != null && holesIn.ContainsKey(e.Id)) && e.Rect != null && e.Rect[2] <= 6000 && types.FootingFamily() != null)
            {
                // a rectangle with no openings: a footing type of its size
                FamilySymbol sym = types.FootingType(e.Type, e.Rect[2], e.Rect[3], e.Height);
                if (sym != null)
                {
                    try
                    {
                        PlaceFooting(e, sym);
                        result.Add(Categories.Title(cat));
                        return;
                    }
                    catch (InvalidOperationException) { DropPending(); }
                }
            }
            MakeSlab(e, Categories.Title(cat) + " (as a slab)", true);   // no footing family could take it: its outline still belongs to the plan
        }

        /// <summary>Places a footing of a rectangular type: its top at the plan's top, turned to the plan's angle.</summary>
        void PlaceFooting(PlanElement e, FamilySymbol sym)
        {
            XYZ at = RevitKit.Point(set.Origin, e.Rect[0], e.Rect[1], set.Level.Elevation);
            FamilyInstance fi = doc.Create.NewFamilyInstance(at, sym, set.Level, StructuralType.Footing);
            pending = fi.Id;
            result.MadeIds.Add(fi.Id);
            double offset = Above(e.Top);
            bool square = Math.Abs(e.Rect[2] - e.Rect[3]) < 1;
            if (!RevitKit.SetLevelOffset(fi, offset)) throw new InvalidOperationException("the footing family has no level offset that can be set");
            double dTop;
            // The distance from the offset to the type's real top is measured once per type, from
            // the first instance, and then reused for the same type.
            if (!footTopDelta.TryGetValue(sym.Id, out dTop))
            {
                doc.Regenerate();
                BoundingBoxXYZ tb = fi.get_BoundingBox(null);
                // For example, a type whose top is 50 mm above the offset set gives a dTop of 50
                // mm, and the offset is then lowered by it.
                dTop = tb == null ? 0 : tb.Max.Z - (set.Level.Elevation + offset);
                footTopDelta[sym.Id] = dTop;   // how far the type's top is off its offset
            }
            // A square footing cannot show which side runs along X. The first footing that is not
            // square decides it for every later footing in the run.
            if (!footSideKnown && !square) { footLengthAlongX = RunsAlongX(fi, e.Rect[2]); footSideKnown = true; }
            if (Math.Abs(dTop) > 1e-9) RevitKit.SetLevelOffset(fi, offset - dTop);
            // The symbol's own sides run along X and Y: the plan angle plus a quarter turn when the length is along Y.
            double angle = e.Rect[4] * Math.PI / 180.0 + (footLengthAlongX ? 0 : Math.PI / 2);
            // The footing is only turned when the angle is not a whole turn. An angle of 180°
            // still turns it.
            if (Math.Abs(Math.Sin(angle)) > 1e-9 || Math.Cos(angle) < 0)
                ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(at, at + XYZ.BasisZ), angle);
        }

        /// <summary>The family type made for an element's outline.</summary>
        FamilySymbol ShapeSymbol(ShapePlace sp)
        {
            return LoadSymbol(sp.FamilyName, sp.Path);
        }

        /// <summary>The first type of a family by name, loaded from its file when the project lacks it,
        /// given the concrete material when it has none, and kept for the run.</summary>
        FamilySymbol LoadSymbol(string name, string path)
        {
            if (name == null) return null;
            FamilySymbol sym;
            // The cache keeps nulls too, so a family that could not be had is not looked up again
            // until ForgetCaches.
            if (shapeSymbols.TryGetValue(name, out sym)) return sym;
            Family fam = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
            Family loaded;
            if (fam == null && path != null && doc.LoadFamily(path, out loaded)) fam = loaded;
            // The family's first symbol that resolves is taken.
            if (fam != null) foreach (ElementId sid in fam.GetFamilySymbolIds()) { sym = doc.GetElement(sid) as FamilySymbol; if (sym != null) break; }
            if (sym != null)
            {
                // A symbol must be active before an instance of it can be placed.
                if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }
                Parameter mp = sym.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                // The concrete material is only given when the type has no material and the
                // parameter can be written.
                if (mp != null && !mp.IsReadOnly && mp.StorageType == StorageType.ElementId && mp.AsElementId() == ElementId.InvalidElementId)
                {
                    ElementId con = types.ConcreteMaterial();
                    if (con != ElementId.InvalidElementId) mp.Set(con);
                }
            }
            shapeSymbols[name] = sym;
            return sym;
        }

        /// <summary>Places a footing from the family made for its outline: its top at the plan's top,
        /// turned to the plan's angle and fitted to the outline.</summary>
        void PlaceShapeFooting(PlanElement e, ShapePlace sp)
        {
            FamilySymbol sym = ShapeSymbol(sp);
            if (sym == null) throw new InvalidOperationException("it could not be loaded");
            XYZ at = RevitKit.Point(set.Origin, sp.Cx, sp.Cy, set.Level.Elevation);
            FamilyInstance fi = doc.Create.NewFamilyInstance(at, sym, set.Level, StructuralType.Footing);
            pending = fi.Id;
            result.MadeIds.Add(fi.Id);
            double offset = Above(e.Top);
            if (!RevitKit.SetLevelOffset(fi, offset)) throw new InvalidOperationException("it has no level offset that can be set");
            double dTop;
            if (!footTopDelta.TryGetValue(sym.Id, out dTop))
            {
                doc.Regenerate();
                BoundingBoxXYZ tb = fi.get_BoundingBox(null);
                dTop = tb == null ? 0 : tb.Max.Z - (set.Level.Elevation + offset);
                footTopDelta[sym.Id] = dTop;   // how far the type's top is off its offset
            }
            if (Math.Abs(dTop) > 1e-9) RevitKit.SetLevelOffset(fi, offset - dTop);
            if (Math.Abs(Math.Sin(sp.Angle)) > 1e-9 || Math.Cos(sp.Angle) < 0)
                ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(at, at + XYZ.BasisZ), sp.Angle);
            // the openings the family holds are cut with it
            FitTo(fi, e, true, sp.HoleIds);
            // These openings are counted as cut, so they are not queued again for a slab.
            foreach (string hid in sp.HoleIds) holesCut.Add(hid);
        }

        /// <summary>Places an element from the family made for its outline, as a generic model, at its
        /// bottom, turned to the plan's angle and fitted to the outline.</summary>
        void PlaceGeneric(PlanElement e, ShapePlace sp, string what)
        {
            FamilySymbol sym = ShapeSymbol(sp);
            if (sym == null) throw new InvalidOperationException("its family could not be loaded");
            XYZ at = RevitKit.Point(set.Origin, sp.Cx, sp.Cy, set.Level.Elevation);
            FamilyInstance fi = doc.Create.NewFamilyInstance(at, sym, set.Level, StructuralType.NonStructural);
            pending = fi.Id;
            result.MadeIds.Add(fi.Id);
            // A generic model stands on its bottom. The return value is not checked, so the FitTo
            // below also moves it to mid-height.
            RevitKit.SetLevelOffset(fi, Above(e.Bottom));
            if (Math.Abs(Math.Sin(sp.Angle)) > 1e-9 || Math.Cos(sp.Angle) < 0)
                ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(at, at + XYZ.BasisZ), sp.Angle);
            FitTo(fi, e, true, null);
            result.Add(what);
        }

        /// <summary>Sets an integer parameter of an element, if it offers one writable.</summary>
        static void SetInt(Element el, BuiltInParameter bip, int value)
        {
            Parameter p = el.get_Parameter(bip);
            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Integer) p.Set(value);
        }

        /// <summary>
        /// Moves a placed instance so the centroid of its solids sits on the centroid of the outline (in
        /// height too, halfway between bottom and top, when asked), and notes when its volume differs from
        /// the outline's by more than 1%.
        /// </summary>
        void FitTo(Element el, PlanElement e, bool height, List<string> holeIds)
        {
            doc.Regenerate();
            double[] plan = PlanCentroid(e, holeIds);
            double vol;
            XYZ model = SolidCentroid(el, out vol);
            // When either centroid is missing, the instance stays where it was placed and no
            // volume is checked.
            if (plan == null || model == null) return;
            double z0 = set.Level.Elevation + Above(e.Bottom), z1 = set.Level.Elevation + Above(e.Top);
            // Without height the instance's own Z is kept, so the move is in plan only. Columns
            // take their height from their levels.
            XYZ delta = RevitKit.Point(set.Origin, plan[0], plan[1], height ? (z0 + z1) / 2 : model.Z) - model;
            // Shifts of 1 mm or less are not made.
            if (delta.GetLength() > RevitKit.Mm(1))
            {
                ElementTransformUtils.MoveElement(doc, el.Id, delta);
                if (result.Notes.Count < 60) result.Notes.Add("Moved " + e.Type + " (" + e.Id + ") by " + Math.Round(delta.GetLength() * RevitKit.FeetToMm) + " mm to its place in the plan.");
            }
            // For example, an outline of 1,000,000 mm2 is about 10.764 ft2.
            double area = plan[2] / 92903.04;   // ft2 from mm2
            double nominalFeet = RevitKit.Mm(e.Top - e.Bottom);
            // A volume more than 1% away from outline area times height is only noted. For
            // example, 10 ft3 against an expected 10.2 ft3 is off by 0.2, which is more than
            // 0.102, so it is noted.
            if (height && area > 0 && Math.Abs(vol - area * nominalFeet) > 0.01 * area * nominalFeet && result.Notes.Count < 60)
                result.Notes.Add("Check " + e.Type + " (" + e.Id + "): its family holds " + Math.Round(vol * 0.0283168, 3) + " m3, its outline " + Math.Round(area * nominalFeet * 0.0283168, 3) + " m3.");
        }

        /// <summary>The centroid of an element's solids, weighted by volume, or null.</summary>
        static XYZ SolidCentroid(Element el, out double volume)
        {
            volume = 0;
            GeometryElement gme = el.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            if (gme == null) return null;
            var solids = new List<Solid>();
            foreach (GeometryObject o in gme)
            {
                Solid s = o as Solid;
                if (s != null && s.Volume > 1e-9) solids.Add(s);
                GeometryInstance inst = o as GeometryInstance;
                if (inst == null) continue;
                foreach (GeometryObject oo in inst.GetInstanceGeometry())
                {
                    Solid ss = oo as Solid;
                    if (ss != null && ss.Volume > 1e-9) solids.Add(ss);
                }
            }
            double x = 0, y = 0, z = 0;
            try
            {
                foreach (Solid s in solids)
                {
                    XYZ c = s.ComputeCentroid();
                    // Each solid's centroid is weighted by its volume, so a small solid moves the
                    // centroid little.
                    x += c.X * s.Volume; y += c.Y * s.Volume; z += c.Z * s.Volume; volume += s.Volume;
                }
            }
            catch (Exception) { volume = 0; return null; }
            // With no solid volume there is no centroid.
            if (volume <= 1e-9) return null;
            return new XYZ(x / volume, y / volume, z / volume);
        }

        /// <summary>The centroid and area of an element's outline, less the given openings, or null.</summary>
        double[] PlanCentroid(PlanElement e, List<string> holeIds)
        {
            double ax = 0, ay = 0, area = 0;
            AddArea(e, 1, ref ax, ref ay, ref area);
            List<PlanElement> hs;
            if (holeIds != null && holeIds.Count > 0 && e.Id != null && holesIn.TryGetValue(e.Id, out hs))
                foreach (PlanElement hElem in hs) if (holeIds.Contains(hElem.Id)) AddArea(hElem, -1, ref ax, ref ay, ref area);
            // An outline of 1 mm2 or less, or one whose openings leave no area, has no centroid.
            if (area <= 1) return null;
            return new double[] { ax / area, ay / area, area };
        }

        /// <summary>Adds an outline or a circle, with its sign, to the area-weighted sums.</summary>
        static void AddArea(PlanElement e, double sign, ref double ax, ref double ay, ref double area)
        {
            if (e.Circle != null)
            {
                // For example, a circle of 500 mm radius adds π·250,000 ≈ 785,398 mm2 at its
                // centre.
                double A = Math.PI * e.Circle[2] * e.Circle[2];
                ax += sign * A * e.Circle[0]; ay += sign * A * e.Circle[1]; area += sign * A;
                return;
            }
            if (e.Pts.Count < 3) return;
            // When the bulges do not match the points one to one, the outline is taken as
            // straight.
            var bulges = e.Bulges.Count == e.Pts.Count ? e.Bulges : e.Pts.Select(q => 0.0).ToList();
            var outline = FootingShapes.Dense(new ShapeLoop { Pts = e.Pts, Bulges = bulges });
            double A2 = 0, cx = 0, cy = 0;
            for (int i = 0; i < outline.Count; i++)
            {
                double[] p = outline[i], q = outline[(i + 1) % outline.Count];
                // This is the shoelace sum. For a 1000 mm square from (0,0) counterclockwise, A2
                // ends at 1,000,000 and cx/(6·A2) gives 500.
                double cross = p[0] * q[1] - q[0] * p[1];
                A2 += cross;
                cx += (p[0] + q[0]) * cross;
                cy += (p[1] + q[1]) * cross;
            }
            A2 /= 2;
            if (Math.Abs(A2) < 1e-9) return;
            // The area is taken unsigned, so a clockwise outline adds the same as a
            // counterclockwise one. Only sign decides whether it adds or subtracts.
            double a = Math.Abs(A2);
            ax += sign * a * (cx / (6 * A2));
            ay += sign * a * (cy / (6 * A2));
            area += sign * a;
        }

        /// <summary>Makes a floor from an outline: with its openings in one go when Revit takes them,
        /// else the floor alone and its openings queued to be cut afterwards.</summary>
        void MakeSlab(PlanElement e, string what, bool foundation)
        {
            // A slab 0.5 mm thick or less is not made.
            if (e.Height <= 0.5) { Failed(e, "no height"); return; }
            FloorType ft = types.SlabType(e.Type, e.Height, foundation);
            if (ft == null) { Failed(e, foundation ? "the project has no floor type" : "the project has no floor type (other than foundation slabs)"); return; }
            CurveLoop loop = RevitKit.Loop(e, set.Origin, shortCurve);
            if (loop == null) { Failed(e, "its outline is too small"); return; }
            if (!loop.IsCounterclockwise(XYZ.BasisZ)) loop.Flip();   // Floor.Create wants counterclockwise outer lines and clockwise holes

            var openings = new List<KeyValuePair<PlanElement, CurveLoop>>();
            List<PlanElement> holes;
            // The empty-string key stands in for a null id, which a dictionary lookup does not
            // accept.
            if (holesIn.TryGetValue(e.Id ?? "", out holes))
                foreach (PlanElement h in holes)
                {
                    CurveLoop hl = RevitKit.Loop(h, set.Origin, shortCurve);
                    // An opening whose outline is too small counts as failed, and its slab is
                    // still made.
                    if (hl == null) { holesFailed++; if (result.Notes.Count < 40) result.Notes.Add("Not cut: the opening " + h.Id + ": its outline is too small"); continue; }
                    if (hl.IsCounterclockwise(XYZ.BasisZ)) hl.Flip();
                    openings.Add(new KeyValuePair<PlanElement, CurveLoop>(h, hl));
                }

            Floor f = null;
            var cut = new List<string>();
            if (openings.Count > 0)
            {
                // The slab with its openings in one go, taken back when Revit refuses it.
                var loops = new List<CurveLoop> { loop };
                loops.AddRange(openings.Select(kv => kv.Value));
                // The SubTransaction lets a refused floor-with-openings be rolled back within the
                // step's transaction, which stays open for the floor alone.
                using (SubTransaction st = new SubTransaction(doc))
                {
                    st.Start();
                    try
                    {
                        f = CreateFloor(loops, ft, foundation);
                        st.Commit();
                        foreach (var kv in openings) cut.Add(kv.Key.Id);
                    }
                    catch (Exception) { if (st.HasStarted() && !st.HasEnded()) st.RollBack(); f = null; }
                }
            }
            if (f == null)
            {
                // The slab alone; its openings are cut afterwards, each in a step of its own.
                f = CreateFloor(new List<CurveLoop> { loop }, ft, foundation);
                // When CreateFloor throws here, the whole step is refused.
                pending = f.Id;
                result.MadeIds.Add(f.Id);
                foreach (var kv in openings)
                    openingQueue.Add(new QueuedOpening { FloorId = f.Id, Hole = kv.Key, Loop = kv.Value, Slab = e.Type + " (" + e.Id + ")" });
            }
            pending = f.Id;
            result.MadeIds.Add(f.Id);
            // The value written is the plan's top with the offset of the settings.
            RevitKit.SetBuiltIn(f, (BuiltInParameter)(-1001951L), Above(e.Top));
            result.Add(what);
            foreach (string id in cut) holesCut.Add(id);
        }

        Floor CreateFloor(List<CurveLoop> loops, FloorType ft, bool foundation)
        {
            // Foundation slabs use the plain overload. Other slabs use the overload that marks
            // them structural, with no slope arrow and no slope.
            if (foundation) return Floor.Create(doc, loops, ft.Id, set.Level.Id);
            return Floor.Create(doc, loops, ft.Id, set.Level.Id, true, null, 0);
        }

        /// <summary>
        /// Makes one beam of a merged axis piece: a line or an arc at the beam's top, of a type of its
        /// width and depth.
        /// </summary>
        void MakeBeam(AxisPiece b)
        {
            double nominalMm = b.Top - b.Bottom;
            FamilySymbol sym = types.BeamType(b.Type, b.Width, nominalMm);
            if (sym == null) throw new InvalidOperationException("no beam type could be made");
            // The beam's line runs at the beam's top.
            double z = set.Level.Elevation + Above(b.Top);
            XYZ p1 = RevitKit.Point(set.Origin, b.X1, b.Y1, z), p2 = RevitKit.Point(set.Origin, b.X2, b.Y2, z);
            if (p1.DistanceTo(p2) < shortCurve) throw new InvalidOperationException("too short");
            Curve line = AxisCurve(b, p1, p2, z);
            FamilyInstance fi = doc.Create.NewFamilyInstance(line, sym, set.Level, StructuralType.Beam);
            pending = fi.Id;
            result.MadeIds.Add(fi.Id);
            Parameter justification = fi.get_Parameter((BuiltInParameter)(-1152364L));
            if (justification != null && !justification.IsReadOnly && justification.StorageType == StorageType.Integer) justification.Set(0);
            // the beam on its axis: no offsets from it
            RevitKit.SetBuiltIn(fi, (BuiltInParameter)(-1152359L), 0.0);
            RevitKit.SetBuiltIn(fi, (BuiltInParameter)(-1152360L), 0.0);
            // A beam carried past its supports has its ends cut afterwards.
            if (b.Extended) carriedBeams.Add(new KeyValuePair<ElementId, AxisPiece>(fi.Id, b));
            // the width and, for an inverted beam, the height of its analytical line
            anBeams[fi.Id] = RevitKit.Mm(b.Width);
            if (b.Category == "inverted_beam")
                anBeamZ[fi.Id] = Math.Max(set.Level.Elevation + Above(b.Bottom), Math.Min(z, set.Level.Elevation + Above(0.0)));
            else
                anBeamZ.Remove(fi.Id);
            result.Add(Categories.Title(b.Category));
        }

        /// <summary>An opening queued to be cut from its slab.</summary>
        sealed class QueuedOpening
        {
            public ElementId FloorId;
            public PlanElement Hole;
            public CurveLoop Loop;
            public string Slab;
        }

        /// <summary>Makes a column: a rectangle from a column type of its size, any other shape from the
        /// family made for it.</summary>
        void MakeColumn(PlanElement e)
        {
            if (e.Rect == null)
            {
                ShapePlace sp;
                if (e.Id != null && set.ShapePlaces.TryGetValue(e.Id, out sp) && sp.Ready)
                {
                    try
                    {
                        FamilySymbol sym = ShapeSymbol(sp);
                        if (sym == null) throw new InvalidOperationException("its family could not be loaded");
                        XYZ at = RevitKit.Point(set.Origin, sp.Cx, sp.Cy, set.Level.Elevation);
                        FamilyInstance fi = PlaceColumn(sym, at, e);
                        TurnColumn(fi, at, sp.Angle);
                        FitTo(fi, e, false, null);
                        KeepColumn(fi, e, at, sp);
                        result.Add(Categories.Title("column"));
                    }
                    catch (Exception ex) { DropPending(); Failed(e, ex.Message); }
                }
                else Failed(e, "a column that is not a rectangle, and no family could be made for its shape");
                return;
            }
            var sym2 = types.ColumnType(e.Type, e.Rect[2], e.Rect[3]);
            if (sym2 == null) { Failed(e, "no column family"); return; }
            XYZ at2 = RevitKit.Point(set.Origin, e.Rect[0], e.Rect[1], set.Level.Elevation);
            FamilyInstance fi2 = PlaceColumn(sym2, at2, e);
            // which way the type's b side runs, read once from the first column that is not square
            if (!columnSideKnown && Math.Abs(e.Rect[2] - e.Rect[3]) >= 1) { columnBAlongX = RunsAlongX(fi2, e.Rect[2]); columnSideKnown = true; }
            double angle = e.Rect[4] * Math.PI / 180.0 + (columnBAlongX ? 0 : Math.PI / 2);
            TurnColumn(fi2, at2, angle);
            KeepColumn(fi2, e, at2, null);
            result.Add(Categories.Title("column"));
        }

        /// <summary>Places a column instance with the plan's bottom and top; throws when it cannot be given its height.</summary>
        FamilyInstance PlaceColumn(FamilySymbol s, XYZ at, PlanElement e)
        {
            double H = RevitKit.Mm(e.Top - e.Bottom);
            // A column 1 mm high or less is refused before anything is placed.
            if (H <= RevitKit.Mm(1)) throw new InvalidOperationException("its top is not above its bottom");
            FamilyInstance fi = doc.Create.NewFamilyInstance(at, s, set.Level, StructuralType.Column);
            pending = fi.Id;
            result.MadeIds.Add(fi.Id);
            // The geometry is regenerated before measuring, so the height read reflects the levels
            // just set.
            ColumnLevels(fi, e);
            doc.Regenerate();
            double h = ColumnHeight(fi);
            Parameter topLevel = fi.get_Parameter((BuiltInParameter)(-1001351L));
            bool levelNow = (topLevel == null || topLevel.AsElementId() == set.Level.Id);
            // The column is accepted only when its height is within 1 mm of the plan's and the
            // parameter read as topLevel is the plan level, or missing. Anything else throws, so
            // Step rolls the column back.
            if (Math.Abs(h - H) <= RevitKit.Mm(1) && levelNow) return fi;
            throw new InvalidOperationException("it could not be given its height of " + Math.Round(e.Top - e.Bottom) + " mm (it is " + Math.Round(h * RevitKit.FeetToMm) + " mm high: " + ColumnParameters(fi) + ")");
        }

        /// <summary>Turns a column by an angle: by its rotation parameter when it has no point location,
        /// else about its point.</summary>
        void TurnColumn(FamilyInstance fi, XYZ at, double angle)
        {
            // An angle that is a whole turn needs no turning. A half turn still turns.
            if (Math.Abs(Math.Sin(angle)) <= 1e-9 && Math.Cos(angle) > 0) return;
            if (!(fi.Location is LocationPoint))
            {
                Parameter rot = fi.get_Parameter((BuiltInParameter)(-1001586L));
                // The angle is added to the rotation the column already has.
                if (rot != null && !rot.IsReadOnly && rot.StorageType == StorageType.Double) { rot.Set(rot.AsDouble() + angle); return; }
            }
            ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(at, at + XYZ.BasisZ), angle);
        }

        /// <summary>The column's height from its levels and offsets, else from its box.</summary>
        double ColumnHeight(FamilyInstance fi)
        {
            Parameter pbl = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
            Parameter pbo = fi.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM);
            Parameter ptl = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
            Parameter pto = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
            Level lb = pbl == null ? null : doc.GetElement(pbl.AsElementId()) as Level;
            Level lt = ptl == null ? null : doc.GetElement(ptl.AsElementId()) as Level;
            if (lb != null && lt != null && pbo != null && pto != null)
                return lt.Elevation + pto.AsDouble() - (lb.Elevation + pbo.AsDouble());
            BoundingBoxXYZ bb = fi.get_BoundingBox(null);
            return bb == null ? 0 : bb.Max.Z - bb.Min.Z;
        }

        /// <summary>Every offset and level of the column, for the message when Revit will not give it its height.</summary>
        string ColumnParameters(FamilyInstance fi)
        {
            Func<BuiltInParameter, string> read = bip =>
            {
                Parameter p = fi.get_Parameter(bip);
                if (p == null) return "none";
                string ro = p.IsReadOnly ? " (read only)" : "";
                if (p.StorageType == StorageType.Double) return Math.Round(p.AsDouble() * RevitKit.FeetToMm) + " mm" + ro;
                if (p.StorageType == StorageType.ElementId) { Element e = doc.GetElement(p.AsElementId()); return (e == null ? "nothing" : e.Name) + ro; }
                return p.AsValueString() + ro;
            };
            return "base level " + read(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM) +
                   ", base offset " + read(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM) +
                   ", top level " + read(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM) +
                   ", top offset " + read(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
        }

        /// <summary>Sets a column's base and top to the plan level with the plan's offsets. The top is
        /// first raised above any height the column may have, so the base can be set without the top
        /// coming under it.</summary>
        void ColumnLevels(FamilyInstance fi, PlanElement e)
        {
            double z0 = set.Level.Elevation, z1 = z0 + Above(e.Top), b0 = z0 + Above(e.Bottom);
            double tL = z1;   // the column's top as placed
            Parameter tlp = fi.get_Parameter((BuiltInParameter)(-1001351L)), tpp = fi.get_Parameter((BuiltInParameter)(-1001358L));
            Level tl = tlp == null ? null : doc.GetElement(tlp.AsElementId()) as Level;
            if (tl != null && tpp != null) tL = tl.Elevation + tpp.AsDouble();
            // The top offset first goes 1000 mm above the highest of the plan top, the plan bottom
            // and the current top, so that setting the base never puts it above the top. For
            // example, with the plan level at 0, a plan top of 3000 mm and a current top at 4000
            // mm, the offset is 5000 mm.
            double top = Math.Max(Math.Max(z1, b0), tL) - z0 + RevitKit.Mm(1000);
            // When the top level lies under the plan level, the offset is raised by the
            // difference, so the top still clears the new base.
            if (tl != null && tl.Elevation < z0) top += z0 - tl.Elevation;   // a top level under the plan level
            // The top level is set to the plan level only after the base, and then the top offset
            // takes the plan's top.
            RevitKit.SetBuiltIn(fi, (BuiltInParameter)(-1001358L), top);   // top offset, out of the way for now
            RevitKit.SetBuiltIn(fi, (BuiltInParameter)(-1001350L), set.Level.Id);
            RevitKit.SetBuiltIn(fi, (BuiltInParameter)(-1001357L), Above(e.Bottom));
            RevitKit.SetBuiltIn(fi, (BuiltInParameter)(-1001351L), set.Level.Id);
            RevitKit.SetBuiltIn(fi, (BuiltInParameter)(-1001358L), Above(e.Top));
        }

        /// <summary>The line or arc of a beam or wall piece.</summary>
        Curve AxisCurve(AxisPiece a, XYZ p1, XYZ p2, double z)
        {
            if (FootingShapes.Straight(new double[] { a.X1, a.Y1 }, new double[] { a.X2, a.Y2 }, a.Bulge))
                return Line.CreateBound(p1, p2);
            double[] mid = FootingShapes.ArcPoint(new double[] { a.X1, a.Y1 }, new double[] { a.X2, a.Y2 }, a.Bulge, 0.5);
            return Arc.Create(p1, p2, RevitKit.Point(set.Origin, mid[0], mid[1], z));
        }

        /// <summary>Places the doors, windows and openings of the plan's walls in the straight walls made,
        /// as families where a type can be had, else as plain openings.</summary>
        void CutWallOpenings(List<PlanElement> solids)
        {
            var openings = new List<WallOpening>();
            foreach (PlanElement e in solids.Where(e => CategoryOf(e) == "wall"))
                openings.AddRange(e.Openings);
            if (openings.Count == 0) return;
            Part("The doors and windows of the walls", openings.Count);
            // Only walls made in this run take openings.
            var madeWalls = result.MadeIds.Select(id => doc.GetElement(id) as Wall).Where(w => w != null).ToList();
            var placedAt = new HashSet<string>();
            int cut = 0, withSize = 0, noWall = 0, refused = 0;
            // These counts cover only this pass. Step puts them back when an opening is refused.
            doorsPlaced = 0; windowsPlaced = 0;
            foreach (WallOpening o in openings)
            {
                Tick((o.Kind) + " " + (string.IsNullOrEmpty(o.Type) ? "#" + o.Id : o.Type));
                double ox0 = Math.Min(o.A[0], o.B[0]), ox1 = Math.Max(o.A[0], o.B[0]);
                double oy0 = Math.Min(o.A[1], o.B[1]), oy1 = Math.Max(o.A[1], o.B[1]);
                // Coordinates are rounded to 10 mm. The same opening listed twice at about the
                // same place is made once.
                string gap = o.Id + "|" + Math.Round(ox0 / 10) + "|" + Math.Round(oy0 / 10) + "|" + Math.Round(ox1 / 10) + "|" + Math.Round(oy1 / 10);   // one opening at one place only once
                if (!placedAt.Add(gap)) continue;
                Wall host = HostOf(madeWalls, o);
                if (host == null) { noWall++; continue; }
                WallOpening one = o;
                // The opening's step is owned by the plan ids of its wall, so the door or window
                // follows the wall in the owners.
                stepOwner = OwnersOf(host.Id);
                string what = o.Kind + " " + (string.IsNullOrEmpty(o.Type) ? "#" + o.Id : o.Type) + " in a wall";
                if (Step(what, delegate { MakeWallOpening(host, one); })) { cut++; if (o.From != "default") withSize++; }
                else { result.Failed--; refused++; }
            }
            if (cut > 0) result.Notes.Add(cut + " wall opening(s) made (doors and windows): " + withSize + " sized from Doors.dat / Windows.dat / Other.dat beside the drawing, the others 2.20 m high from the floor.");
            if (doorsPlaced + windowsPlaced > 0) result.Notes.Add(doorsPlaced + " door(s) and " + windowsPlaced + " window(s) of those placed as door and window families in their walls, a type for each name and size (they show in the door and window schedules); " + (cut - doorsPlaced - windowsPlaced) + " cut as plain openings (no size in the tables, or no family).");
            if (noWall > 0) result.Notes.Add(noWall + " wall opening(s) not cut: no straight wall of the plan under them (a wall made as its own family, or curved).");
            if (refused > 0) result.Notes.Add(refused + " wall opening(s) Revit did not accept.");
        }

        /// <summary>The straight wall an opening lies in: within five degrees of its line, its middle within
        /// 20 mm of the wall; the nearest of them, or null.</summary>
        Wall HostOf(List<Wall> walls, WallOpening o)
        {
            XYZ p = RevitKit.Point(set.Origin, o.A[0], o.A[1], 0);
            XYZ q = RevitKit.Point(set.Origin, o.B[0], o.B[1], 0);
            double len = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
            // An opening under 10 mm long gives no direction to match a wall by.
            if (len < RevitKit.Mm(10)) return null;
            double ux = (q.X - p.X) / len, uy = (q.Y - p.Y) / len;
            double mx = (p.X + q.X) / 2, my = (p.Y + q.Y) / 2;
            double slack = RevitKit.Mm(20);
            Wall best = null; double bestDist = double.MaxValue;
            foreach (Wall w in walls)
            {
                if (!w.IsValidObject) continue;
                LocationCurve lc = w.Location as LocationCurve;
                Line l = lc == null ? null : lc.Curve as Line;
                if (l == null) continue;
                XYZ a = l.GetEndPoint(0), b = l.GetEndPoint(1);
                double vx = b.X - a.X, vy = b.Y - a.Y, wl = Math.Sqrt(vx * vx + vy * vy);
                if (wl < 1e-6) continue;
                vx /= wl; vy /= wl;
                // The cross product of the two unit directions is the sine of the angle between
                // them. Above sin 5° ≈ 0.0872, the wall is not the opening's.
                if (Math.Abs(vx * uy - vy * ux) > Math.Sin(Math.PI / 36))   // five degrees
                    continue;
                double along = (mx - a.X) * vx + (my - a.Y) * vy;
                double side = Math.Abs(-(mx - a.X) * vy + (my - a.Y) * vx);
                // The middle of the opening must lie along the wall within 20 mm of its ends, and
                // within half the wall's width plus 20 mm of its axis.
                if (along < -slack || along > wl + slack || side > w.Width / 2 + slack) continue;
                // Of the walls that pass, the one whose axis is nearest the middle of the opening
                // wins.
                if (side < bestDist) { best = w; bestDist = side; }
            }
            return best;
        }

        /// <summary>Makes one opening in its wall: from its sill up by its height (2.20 m when it has none),
        /// as a door or window family when one can be placed, else as a plain opening.</summary>
        void MakeWallOpening(Wall w, WallOpening o)
        {
            Line axis = (Line)((LocationCurve)w.Location).Curve;
            XYZ a = axis.GetEndPoint(0), b = axis.GetEndPoint(1);
            double ux = b.X - a.X, uy = b.Y - a.Y;
            double len = Math.Sqrt(ux * ux + uy * uy);
            ux /= len; uy /= len;
            XYZ p = RevitKit.Point(set.Origin, o.A[0], o.A[1], 0);
            XYZ q = RevitKit.Point(set.Origin, o.B[0], o.B[1], 0);
            double s = (p.X - a.X) * ux + (p.Y - a.Y) * uy;
            double t = (q.X - a.X) * ux + (q.Y - a.Y) * uy;
            // The opening is clamped to the wall's length. For example, an opening from -100 to
            // 800 mm on a 5000 mm wall runs from 0 to 800 mm.
            double lo = Math.Max(0, Math.Min(s, t)), hi = Math.Min(len, Math.Max(s, t));
            if (hi - lo < RevitKit.Mm(10)) throw new InvalidOperationException("the opening is off the wall");
            Level lv = doc.GetElement(w.LevelId) as Level;
            Parameter baseOffset = w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
            double z = (lv != null ? lv.Elevation : set.Level.Elevation) + (baseOffset != null ? baseOffset.AsDouble() : 0);
            BoundingBoxXYZ bb = w.get_BoundingBox(null);
            double zLo = z + RevitKit.Mm(Math.Max(0, o.Sill));
            double zHi = zLo + RevitKit.Mm(o.Height > 0 ? o.Height : 2200);
            // The top is clamped to the wall's box, so an opening never runs above the wall.
            if (bb != null) zHi = Math.Min(zHi, bb.Max.Z);
            if (zHi - zLo < RevitKit.Mm(10)) throw new InvalidOperationException("the opening is above the wall");
            // A door or window is placed as a family when it can be. Otherwise, and for any other
            // kind, a plain opening is cut.
            if ((o.Kind == "door" || o.Kind == "window") && PlaceDoorWindow(w, o, a, ux, uy, lo, hi, zLo, zHi, lv)) return;
            XYZ from = new XYZ(a.X + ux * lo, a.Y + uy * lo, zLo);
            XYZ to = new XYZ(a.X + ux * hi, a.Y + uy * hi, zHi);
            Opening op = doc.Create.NewOpening(w, from, to);
            if (op == null) throw new InvalidOperationException("no opening");
            result.MadeIds.Add(op.Id);
        }

        /// <summary>Places a door or a window family instance in its wall, of a type of the opening's size,
        /// at its sill. True when it was placed.
        /// </summary>
        bool PlaceDoorWindow(Wall w, WallOpening o, XYZ p0, double ux, double uy, double lo, double hi, double zLo, double zHi, Level lv)
        {
            bool door = (o.Kind == "door");
            string name = string.IsNullOrEmpty(o.Type) ? (door ? "Door" : "Window") : o.Type;
            FamilySymbol sym;
            // The table width is used unless it is more than 50 mm wider than the span in the
            // wall. For example, a 900 mm span takes a 940 mm width but cuts a 1000 mm one to 900.
            try { double wMm = o.Width > 0 && o.Width <= (hi - lo) * RevitKit.FeetToMm + 50 ? o.Width : (hi - lo) * RevitKit.FeetToMm; sym = types.DoorWindowType(door, name, wMm, (zHi - zLo) * RevitKit.FeetToMm); }
            catch (Exception) { sym = null; }
            if (sym == null) return false;   // no type: a plain opening instead
            Level lvl = lv == null ? set.Level : lv;
            // The instance is placed on the wall's level. The sill set below raises it to its
            // place.
            XYZ mid = new XYZ(p0.X + ux * (lo + hi) / 2, p0.Y + uy * (lo + hi) / 2, lvl.Elevation);
            FamilyInstance fi = null;
            try
            {
                fi = doc.Create.NewFamilyInstance(mid, sym, w, lvl, StructuralType.NonStructural);
                if (fi == null) return false;
                result.MadeIds.Add(fi.Id);
                Parameter sill = fi.get_Parameter((BuiltInParameter)(-1001361L));   // its sill height
                // The sill is measured from the level, not from the wall's base.
                if (sill != null && !sill.IsReadOnly && sill.StorageType == StorageType.Double) sill.Set(zLo - lvl.Elevation);
                doc.Regenerate();
                if (door) doorsPlaced++; else windowsPlaced++;
                result.Add(door ? "Door" : "Window");
                return true;
            }
            catch (Exception)
            {
                try
                {
                    // A refused placement deletes its instance and returns false, so the caller
                    // cuts a plain opening in the same step.
                    if (fi != null) { result.MadeIds.Remove(fi.Id); if (doc.GetElement(fi.Id) != null) doc.Delete(fi.Id); }
                }
                catch (Exception) { }
                return false;
            }
        }

        /// <summary>Makes one wall of a merged axis piece, from its bottom up by its height.</summary>
        void MakeWall(AxisPiece w)
        {
            bool rc = (w.Category == "rc_wall");
            WallType wt = types.WallTypeOf(w.Type, w.Width, rc);
            if (wt == null) throw new InvalidOperationException("the project has no basic wall type");
            XYZ p1 = RevitKit.Point(set.Origin, w.X1, w.Y1, set.Level.Elevation);
            XYZ p2 = RevitKit.Point(set.Origin, w.X2, w.Y2, set.Level.Elevation);
            if (p1.DistanceTo(p2) < shortCurve) throw new InvalidOperationException("too short");
            // The wall starts at the plan level, raised by its bottom, and is as high as the
            // plan's top minus its bottom. The last flag makes an RC wall structural.
            Wall wall = Wall.Create(doc, AxisCurve(w, p1, p2, set.Level.Elevation), wt.Id, set.Level.Id, RevitKit.Mm(w.Top - w.Bottom), Above(w.Bottom), false, rc);
            pending = wall.Id;
            result.MadeIds.Add(wall.Id);
            // Only a carried wall is queued for CutCarriedWalls.
            if (w.Extended) carriedWalls.Add(new KeyValuePair<ElementId, AxisPiece>(wall.Id, w));
            result.Add(Categories.Title(rc ? "rc_wall" : "wall"));
        }
    }
}
