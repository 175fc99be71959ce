/*
 * Gathers wall openings from the selection or the whole model, measures each against the straight
 * location line of its wall, and replaces those it can with door or window instances of families
 * picked in a form. Execute runs the steps in order: Openings collects, Measure fills one Hole per
 * opening and sets Why when it cannot be turned, Names adds a stamp and a plan-file name, the form
 * returns a Choice, Turn makes the edits and ShowReport reports. Hole carries the measures from
 * Measure through Names into Turn, and Turned gathers counts, reasons and notes for the report.
 * Every transaction of Turn runs inside one transaction group that is assimilated, so the edits
 * undo in one step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using WinForms = System.Windows.Forms;

namespace SyteNex
{
    /// <summary>
    /// QUADATRA Doors and Windows. Every opening in a wall, in the model or in
    /// the selection, is measured and replaced by an instance of the door or
    /// window family the user has chosen: the same wall, the same width,
    /// height and sill.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class OpeningsCommand : IExternalCommand
    {
        /// <summary>
        /// Shown on every dialog and used as the name of the transaction group in Turn.
        /// </summary>
        internal const string Title = "QUADATRA Doors and Windows";

        /// <summary>An opening whose bottom is within this of the wall's base is a door.</summary>
        internal const double DoorSillMm = 300;

        /// <summary>One opening, its size and place, and why it cannot be turned, if it cannot.</summary>
        internal sealed class Hole
        {
            public Opening Op;
            /// <summary>
            /// Kept apart from Op because Turn deletes the opening by this id and reports openings
            /// left by it.
            /// </summary>
            public ElementId Id;
            public Wall Wall;
            public Level Level;
            /// <summary>
            /// The point on the wall's location line at the middle of the opening along the wall,
            /// with Z at the level's elevation: where Turn places the instance.
            /// </summary>
            public XYZ Mid;
            /// <summary>
            /// Width along the wall and height, in mm; Turn rounds both into the type key and the
            /// type's sizes.
            /// </summary>
            public double WidthMm;
            public double HeightMm;
            /// <summary>
            /// In model units, measured from the level's elevation and not from the wall's base,
            /// because the instance is placed on that level.
            /// </summary>
            public double Sill;
            /// <summary>The name the door or window carries in the plan it was built from.</summary>
            public string Name = "";
            /// <summary>
            /// Set by Measure from DoorSillMm; chooses the door or the window family in Turn.
            /// </summary>
            public bool Door;
            /// <summary>The stamp read from the opening.</summary>
            public ElementStamp Stamp;
            /// <summary>
            /// Null means the opening can be turned; otherwise the text becomes the reason under
            /// which Turn leaves it.
            /// </summary>
            public string Why;
        }

        /// <summary>What happened.</summary>
        internal sealed class Turned
        {
            /// <summary>
            /// The name of each type used, with the number of instances placed with it.
            /// </summary>
            public readonly Dictionary<string, int> Types = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Each reason, as exact text, with the ids of the openings left for it.
            /// </summary>
            public readonly Dictionary<string, List<ElementId>> Left = new Dictionary<string, List<ElementId>>(StringComparer.Ordinal);
            /// <summary>
            /// Messages from Take, TypeMaker and the report, shown in the expanded part of the
            /// dialog.
            /// </summary>
            public readonly List<string> Notes = new List<string>();
            public int Doors;
            public int Windows;
            public Family DoorFamily;
            public Family WindowFamily;
            /// <summary>
            /// True once the families chosen have been saved with PlanStore.SaveChoice.
            /// </summary>
            public bool Kept;
            /// <summary>
            /// The sum of the warning counts of every QuietWarnings used in Turn.
            /// </summary>
            public int Warnings;

            /// <summary>
            /// Groups ids under the same reason text, adding the list the first time a reason is
            /// seen, so the report can print one line per reason with its count.
            /// </summary>
            public void Leave(string why, ElementId id)
            {
                List<ElementId> ids;
                if (!Left.TryGetValue(why, out ids)) Left[why] = ids = new List<ElementId>();
                ids.Add(id);
            }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // A family document is refused as well as no document at all.
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a project first.");
                return Result.Cancelled;
            }
            Document doc = uidoc.Document;
            // Whether anything is selected decides the scope here and is passed on to the form and
            // the report to word them.
            ICollection<ElementId> selected = uidoc.Selection.GetElementIds();
            List<Opening> openings = Openings(doc, selected);
            if (openings.Count == 0)
            {
                TaskDialog.Show(Title, selected.Count > 0
                    ? "The selection has no opening in a wall. Select the openings (or their walls), or nothing for the whole model."
                    : "The model has no opening in a wall.");
                return Result.Cancelled;
            }
            // Every opening gets a Hole, even one that cannot be measured, so the report counts it
            // and says why it was left.
            List<Hole> holes = openings.Select(o => Measure(doc, o)).ToList();
            Names(doc, holes);

            OpeningsForm.Choice choice;
            using (OpeningsForm form = new OpeningsForm(doc, holes, selected.Count > 0))
            {
                // Closing the form with anything but OK ends the command before anything is
                // changed.
                if (form.ShowDialog(new RevitWindow(commandData.Application.MainWindowHandle)) != WinForms.DialogResult.OK)
                    return Result.Cancelled;
                choice = form.Result;
            }
            Turned r;
            try
            {
                // An exception thrown out of Turn ends the command as failed, with its message and
                // without the report.
                r = Turn(doc, holes, choice);
            }
            catch (Exception exc)
            {
                TaskDialog.Show(Title, "Doors and Windows stopped: " + exc.Message + "\nNothing was changed.");
                return Result.Failed;
            }
            ShowReport(holes, r, selected.Count > 0);
            return Result.Succeeded;
        }

        /// <summary>Every opening in a wall: the selection's openings, or those of a
        /// selected wall. Nothing selected means the whole model. Shared openings are counted once.</summary>
        internal static List<Opening> Openings(Document doc, ICollection<ElementId> selected)
        {
            // Keyed by id, so an opening reached both directly and through a selected wall is kept
            // once.
            Dictionary<ElementId, Opening> found = new Dictionary<ElementId, Opening>();
            // Ids of the selection that give no element are dropped.
            IEnumerable<Element> pool = selected != null && selected.Count > 0
                ? selected.Select(id => doc.GetElement(id)).Where(e => e != null)
                : new FilteredElementCollector(doc).OfClass(typeof(Opening)).ToElements();
            foreach (Element e in pool)
            {
                Opening op = e as Opening;
                if (op != null)
                {
                    // Openings hosted by anything but a wall are passed over.
                    if (op.Host is Wall) found[op.Id] = op;
                    continue;
                }
                Wall wall = e as Wall;
                if (wall != null)
                {
                    // A wall whose inserts cannot be listed is passed over without a note.
                    try
                    {
                        // The first argument asks for rectangular openings too; the others leave
                        // out shadows, embedded walls and shared embedded inserts. Only inserts
                        // that are Opening elements hosted by a wall are kept.
                        foreach (ElementId id in wall.FindInserts(true, false, false, false))
                        {
                            Opening o = doc.GetElement(id) as Opening;
                            if (o != null && o.Host is Wall) found[o.Id] = o;
                        }
                    }
                    catch (Exception) { }
                }
            }
            return found.Values.ToList();
        }

        /// <summary>Where it is, how big, and why it cannot be done - or nothing.</summary>
        internal static Hole Measure(Document doc, Opening op)
        {
            // Why starts null; each early return sets it, and the measures stay as far as they
            // got.
            Hole h = new Hole { Op = op, Id = op.Id, Wall = op.Host as Wall };
            try
            {
                Wall wall = h.Wall;
                LocationCurve lc = wall != null ? wall.Location as LocationCurve : null;
                Line line = lc != null ? lc.Curve as Line : null;
                // Also reached when the host is not a wall or its location is not a straight line.
                if (line == null) { h.Why = "in a curved wall"; return h; }
                if (!op.IsRectBoundary) { h.Why = "not a rectangle"; return h; }
                // The two corners of the rectangle, read as opposite corners: their distance along
                // the wall gives the width, their Z values the height.
                IList<XYZ> r = op.BoundaryRect;
                if (r == null || r.Count < 2) { h.Why = "not a rectangle"; return h; }

                // Along its wall, in the wall's coordinates.
                XYZ o0 = line.GetEndPoint(0);
                XYZ o1 = line.GetEndPoint(1);
                // The wall's direction in plan, made a unit vector below so that dot products give
                // distances from the wall's start point.
                double ax = o1.X - o0.X, ay = o1.Y - o0.Y;
                double len = Math.Sqrt(ax * ax + ay * ay);
                if (len < 1e-9) { h.Why = "in a wall of no length"; return h; }
                ax /= len; ay /= len;
                double alongMin, alongMax;
                {
                    // Each corner is projected onto the wall's direction: for a wall from (0,0) to
                    // (10,0) and corners at X 2 and 5, alongMin is 2 and alongMax 5, a width of 3
                    // feet before the FeetToMm factor.
                    double a = (r[0].X - o0.X) * ax + (r[0].Y - o0.Y) * ay;
                    double b = (r[1].X - o0.X) * ax + (r[1].Y - o0.Y) * ay;
                    alongMin = Math.Min(a, b); alongMax = Math.Max(a, b);
                }
                double bottom = Math.Min(r[0].Z, r[1].Z), top = Math.Max(r[0].Z, r[1].Z);
                h.WidthMm = (alongMax - alongMin) * RevitKit.FeetToMm;
                h.HeightMm = (top - bottom) * RevitKit.FeetToMm;
                // Either side under 50 mm refuses the opening.
                if (h.WidthMm < 50 || h.HeightMm < 50) { h.Why = "smaller than 50 mm"; return h; }

                Level level = doc.GetElement(wall.LevelId) as Level;
                if (level == null) { h.Why = "its wall has no level"; return h; }
                h.Level = level;
                Parameter baseP = wall.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                // The wall's base is its level's elevation plus the base offset, taken as 0 when
                // that parameter is missing or not a number.
                double baseZ = level.Elevation + (baseP != null && baseP.StorageType == StorageType.Double ? baseP.AsDouble() : 0);
                // With the base at 0 and the bottom 0.5 feet up, 0.5 times FeetToMm is compared
                // with 300.
                h.Door = (bottom - baseZ) * RevitKit.FeetToMm < DoorSillMm;
                h.Sill = bottom - level.Elevation;
                double mid = (alongMin + alongMax) / 2;
                // Mid is the centre along the wall of the span between alongMin and alongMax.
                h.Mid = new XYZ(o0.X + ax * mid, o0.Y + ay * mid, level.Elevation);
            }
            catch (Exception exc)
            {
                // Any exception from Revit while measuring becomes the reason, with its message.
                h.Why = "Revit did not give its size (" + exc.Message + ")";
            }
            return h;
        }

        /// <summary>The name a door or window carries in the plan file the stamped opening
        /// was built from: that of the nearest opening of its walls, within 150 mm.</summary>
        internal static void Names(Document doc, List<Hole> holes)
        {
            // Build records are indexed by key; for a key met twice the first record wins.
            Dictionary<string, BuildRecord> builds = new Dictionary<string, BuildRecord>(StringComparer.Ordinal);
            foreach (BuildRecord r in PlanStore.Builds(doc))
                if (!builds.ContainsKey(r.Key)) builds[r.Key] = r;

            // One index per build key; a null entry records a file missing or unreadable, so it is
            // not tried again for the next opening.
            Dictionary<string, Dictionary<string, List<PlanElement>>> cache =
                new Dictionary<string, Dictionary<string, List<PlanElement>>>(StringComparer.Ordinal);
            foreach (Hole h in holes)
            {
                ElementStamp st;
                // A stamp that cannot be read counts as none, and so does a stamp whose Uid is not
                // this opening's UniqueId.
                try { st = PlanStore.ReadStamp(h.Op); } catch (Exception) { st = null; }
                if (st == null || st.Uid != h.Op.UniqueId) continue;
                // The stamp is kept even when no name is looked up, but Turn only stamps again the
                // openings it places, which need Why to be null.
                h.Stamp = st;
                BuildRecord build;
                // Names are looked up only for openings that can be turned and whose stamp key has
                // a build record.
                if (h.Why != null || !builds.TryGetValue(st.Key, out build)) continue;

                Dictionary<string, List<PlanElement>> byId;
                if (!cache.TryGetValue(st.Key, out byId))
                {
                    byId = null;
                    if (!string.IsNullOrEmpty(build.File) && System.IO.File.Exists(build.File))
                    {
                        try
                        {
                            byId = new Dictionary<string, List<PlanElement>>(StringComparer.Ordinal);
                            // Only plan elements with an id and at least one opening are indexed;
                            // one id may hold several elements.
                            foreach (PlanElement e in PlanReader.Read(build.File).Elements)
                                if (e.Id != null && e.Openings != null && e.Openings.Count > 0)
                                    (byId.TryGetValue(e.Id, out List<PlanElement> l) ? l : byId[e.Id] = new List<PlanElement>()).Add(e);
                        }
                        catch (Exception) { byId = null; }
                    }
                    cache[st.Key] = byId;
                }
                if (byId == null) continue;

                XYZ origin = new XYZ(build.OriginX, build.OriginY, build.OriginZ);
                // near starts at 150 mm and shrinks to each closer match, so the nearest opening
                // within 150 mm names the hole; on a tie the first found stays.
                double near = RevitKit.Mm(150);
                foreach (string id in st.Ids)
                {
                    if (!byId.TryGetValue(id, out List<PlanElement> elements)) continue;
                    foreach (PlanElement wall in elements)
                        foreach (WallOpening o in wall.Openings)
                        {
                            // Plan openings without both ends or without a type name cannot name
                            // anything.
                            if (o.A == null || o.B == null || string.IsNullOrEmpty(o.Type)) continue;
                            // The midpoint of the plan opening's ends, placed from the build's
                            // origin; only the plan distance is compared with the hole's Mid.
                            XYZ mid = RevitKit.Point(origin, (o.A[0] + o.B[0]) / 2, (o.A[1] + o.B[1]) / 2, 0);
                            double dist = Math.Sqrt((mid.X - h.Mid.X) * (mid.X - h.Mid.X) + (mid.Y - h.Mid.Y) * (mid.Y - h.Mid.Y));
                            if (dist >= near) continue;
                            near = dist;
                            h.Name = o.Type;
                        }
                }
            }
        }

        /// <summary>
        /// Rounds to whole millimetres in invariant digits for the type key: 914.4 gives "914".
        /// Math.Round rounds halves to even, so 900.5 gives "900".
        /// </summary>
        private static string Size(double mm)
        {
            return Math.Round(mm).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The family behind the choice: taken from the project if it is there,
        /// loaded (or found, if loaded before) if it is on disk, nothing if neither.</summary>
        private static Family Take(Document doc, OpeningsForm.Pick pick, bool door, List<string> notes)
        {
            // A family already in the project is returned as it is, without the Usable check that
            // families loaded from a path go through.
            if (pick == null) return null;
            if (pick.Family != null) return pick.Family;
            if (string.IsNullOrEmpty(pick.Path)) return null;
            Family f;
            // When LoadFamily gives no family, a family of the project named like the file,
            // ignoring case, is used instead.
            if (!doc.LoadFamily(pick.Path, out f) || f == null)
            {
                string name = System.IO.Path.GetFileNameWithoutExtension(pick.Path);
                f = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                    .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            if (f == null) { notes.Add("The family " + System.IO.Path.GetFileName(pick.Path) + " could not be loaded."); return null; }
            if (!TypeMaker.Usable(f, door))
            {
                notes.Add("The family " + f.Name + " is not a " + (door ? "door" : "window")
                    + " family placed in a wall with a width and a height: the " + (door ? "doors" : "windows") + " were not made.");
                return null;
            }
            return f;
        }

        /// <summary>Makes the types, takes the openings out and puts the instances where the
        /// openings were, then deletes the types of the two families that were made and not used.</summary>
        internal static Turned Turn(Document doc, List<Hole> holes, OpeningsForm.Choice choice)
        {
            // One group holds the types transaction, one transaction per placement and the
            // clean-up, so they all undo in one step.
            Turned r = new Turned();
            using (TransactionGroup outer = new TransactionGroup(doc, Title))
            {
                outer.Start();

                // 1. The two families and their types, in a transaction of their own.
                Dictionary<string, FamilySymbol> symbols = new Dictionary<string, FamilySymbol>(StringComparer.Ordinal);
                Dictionary<string, string> symbolLeft = new Dictionary<string, string>(StringComparer.Ordinal);
                // Type ids the families had before types were made here; step 3 never deletes
                // these.
                HashSet<ElementId> existing = new HashSet<ElementId>();
                using (Transaction t1 = new Transaction(doc, "QUADATRA door and window types"))
                {
                    QuietWarnings q1 = new QuietWarnings(false, false);
                    t1.Start();
                    q1.On(t1);
                    r.DoorFamily = Take(doc, choice.Door, true, r.Notes);
                    r.WindowFamily = Take(doc, choice.Window, false, r.Notes);
                    foreach (Family f in new[] { r.DoorFamily, r.WindowFamily })
                        if (f != null) existing.UnionWith(f.GetFamilySymbolIds());
                    // The choice is saved inside the first transaction, so it is rolled back with
                    // it if the types are not committed.
                    if (choice.Keep)
                    {
                        PlanStore.SaveChoice(doc, r.DoorFamily, r.WindowFamily);
                        r.Kept = true;
                    }

                    TypeMaker maker = new TypeMaker(doc, r.Notes);
                    maker.UseFamilies(r.DoorFamily, r.WindowFamily);
                    foreach (Hole h in holes)
                    {
                        // Types are made only for openings that can be turned and whose kind has a
                        // family.
                        if (h.Why != null || (h.Door ? r.DoorFamily : r.WindowFamily) == null) continue;
                        string name = string.IsNullOrEmpty(h.Name) ? (h.Door ? "Door" : "Window") : h.Name;
                        // Doors and windows, names and rounded sizes keep types apart, as in
                        // "W|Window|1200|1500"; step 2 rebuilds the same key to find the type.
                        string key = (h.Door ? "D|" : "W|") + name + "|" + Size(h.WidthMm) + "|" + Size(h.HeightMm);
                        if (symbols.ContainsKey(key)) continue;
                        FamilySymbol sym = null;
                        // A type that fails is stored as null with its message in symbolLeft, so
                        // step 2 leaves its openings with that message; a key is tried only once.
                        try { sym = maker.DoorWindowType(h.Door, name, Math.Round(h.WidthMm), Math.Round(h.HeightMm)); }
                        catch (Exception exc) { symbolLeft[key] = exc.Message; }
                        symbols[key] = sym;
                    }
                    r.Warnings += q1.Count;
                    // A failed commit rolls back the whole group and throws, and Execute then
                    // reports the failure.
                    if (t1.Commit() != TransactionStatus.Committed)
                    {
                        outer.RollBack();
                        throw new InvalidOperationException("Revit did not make the door and window types"
                            + (q1.Errors.Count > 0 ? " (" + string.Join("; ", q1.Errors) + ")" : ""));
                    }
                }

                // 2. The holes out, the doors and windows in their place.
                HashSet<ElementId> made = new HashSet<ElementId>();
                // Each placement has its own transaction, so an opening Revit refuses is left as
                // it was while the others are turned.
                foreach (Hole h in holes)
                {
                    if (h.Why != null) { r.Leave(h.Why, h.Id); continue; }
                    if ((h.Door ? r.DoorFamily : r.WindowFamily) == null)
                    { r.Leave(h.Door ? "no door family chosen" : "no window family chosen", h.Id); continue; }
                    string name = string.IsNullOrEmpty(h.Name) ? (h.Door ? "Door" : "Window") : h.Name;
                    string key = (h.Door ? "D|" : "W|") + name + "|" + Size(h.WidthMm) + "|" + Size(h.HeightMm);
                    FamilySymbol sym;
                    string lost;
                    // A missing, null or no longer valid type leaves the opening; the message
                    // saved in step 1 is used when there is one.
                    if (!symbols.TryGetValue(key, out sym) || sym == null || !sym.IsValidObject)
                    {
                        r.Leave(symbolLeft.TryGetValue(key, out lost) ? "the type of that width and height could not be made (" + lost + ")"
                            : "the family has no type of that width and height (its sizes are not of its type, or locked)", h.Id);
                        continue;
                    }

                    string why = null;
                    FamilyInstance placed = null;
                    QuietWarnings q = new QuietWarnings(true, false);
                    using (Transaction t = new Transaction(doc, "QUADATRA " + (h.Door ? "door " : "window ") + sym.Name))
                    {
                        try
                        {
                            t.Start();
                            q.On(t);
                            // A type is activated before its first instance is placed.
                            if (!sym.IsActive) sym.Activate();
                            // The opening is deleted before the instance is placed in its wall; a
                            // rollback of this transaction brings it back.
                            doc.Delete(h.Id);
                            placed = doc.Create.NewFamilyInstance(h.Mid, sym, h.Wall, h.Level, StructuralType.NonStructural);
                            if (placed == null) throw new InvalidOperationException("Revit placed nothing");
                            Parameter p = placed.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
                            // The sill is set only where the instance has a writable numeric sill
                            // parameter.
                            if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) p.Set(h.Sill);
                            // The new instance carries the opening's stamp: the same key, ids and
                            // prints.
                            if (h.Stamp != null) PlanStore.Stamp(placed, h.Stamp.Key, h.Stamp.Ids, h.Stamp.Prints);
                            // Regenerating before the commit lets errors of the placement show up
                            // in this transaction.
                            doc.Regenerate();
                            if (t.Commit() != TransactionStatus.Committed)
                                why = q.Errors.Count > 0 ? "Revit: " + string.Join("; ", q.Errors) : "Revit did not accept it";
                        }
                        catch (Exception exc) { why = exc.Message; }
                        // Rolled back only when something failed and the transaction is still
                        // open; an error while rolling back is dropped.
                        try { if (why != null && t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch (Exception) { }
                    }
                    r.Warnings += q.Count;
                    if (why != null) { r.Leave((h.Door ? "Revit did not take the door there (" : "Revit did not take the window there (") + why + ")", h.Id); continue; }
                    // Types used here are kept by step 3.
                    made.Add(sym.Id);
                    if (h.Door) r.Doors++; else r.Windows++;
                    // A missing entry reads as 0, so the first instance of a type counts 1.
                    int n; r.Types.TryGetValue(sym.Name, out n); r.Types[sym.Name] = n + 1;
                }

                // 3. The types of the two families that were made here and not used are deleted.
                List<ElementId> unused = new List<ElementId>();
                // Every type of the two families that was neither there before nor used is
                // deleted; unused.Contains skips a type seen twice when both picks are the same
                // family.
                foreach (Family f in new[] { r.DoorFamily, r.WindowFamily })
                {
                    if (f == null || !f.IsValidObject) continue;
                    foreach (ElementId sid in f.GetFamilySymbolIds())
                    {
                        if (existing.Contains(sid) || made.Contains(sid) || unused.Contains(sid)) continue;
                        unused.Add(sid);
                    }
                }
                if (unused.Count > 0)
                    using (Transaction tdel = new Transaction(doc, "QUADATRA types not used"))
                    {
                        try
                        {
                            tdel.Start();
                            // If deleting fails, the transaction is rolled back and the unused
                            // types stay; the doors and windows placed are kept.
                            new QuietWarnings(false, false).On(tdel);
                            doc.Delete(unused);
                            tdel.Commit();
                        }
                        catch (Exception) { try { if (tdel.HasStarted() && !tdel.HasEnded()) tdel.RollBack(); } catch (Exception) { } }
                    }

                // Merges every committed transaction of the group into one undo step.
                outer.Assimilate();
            }
            return r;
        }

        /// <summary>
        /// Builds the short report and, when there is anything to add, an expanded part with the
        /// ids of each reason, the notes and the warning count.
        /// </summary>
        private static void ShowReport(List<Hole> holes, Turned r, bool selection)
        {
            StringBuilder lines = new StringBuilder();
            lines.AppendLine(holes.Count + " opening(s) in walls " + (selection ? "of the selection." : "in the model."));
            if (r.Doors + r.Windows > 0)
            {
                lines.AppendLine(r.Doors + " door(s)" + (r.DoorFamily != null && r.Doors > 0 ? " (" + r.DoorFamily.Name + ")" : "")
                    + " and " + r.Windows + " window(s)" + (r.WindowFamily != null && r.Windows > 0 ? " (" + r.WindowFamily.Name + ")" : "")
                    + " in their place: the same wall, width, height and sill.");
                lines.AppendLine("Types:");
                // Types are listed by name, ignoring case.
                foreach (KeyValuePair<string, int> kv in r.Types.OrderBy(x => x.Key, StringComparer.CurrentCultureIgnoreCase))
                    lines.AppendLine("   " + kv.Value + "  " + kv.Key);
            }
            else lines.AppendLine("No opening was turned.");
            int left = r.Left.Values.Sum(l => l.Count);
            if (left > 0)
            {
                lines.AppendLine();
                lines.AppendLine(left + " left as they were:");
                // Reasons are listed with the most frequent first.
                foreach (KeyValuePair<string, List<ElementId>> kv in r.Left.OrderByDescending(x => x.Value.Count))
                    lines.AppendLine("   " + kv.Value.Count + "  " + kv.Key);
            }
            if (r.Kept)
            {
                lines.AppendLine();
                lines.AppendLine("Plan from QUADATRA and Update from QUADATRA build the doors and windows of this project with these families.");
            }
            lines.AppendLine("One undo takes it all back.");
            StringBuilder details = new StringBuilder();
            foreach (KeyValuePair<string, List<ElementId>> kv in r.Left)
                details.AppendLine(kv.Key + ": " + string.Join(", ", kv.Value.Select(id => id.ToString())));
            foreach (string n in r.Notes) details.AppendLine(n);
            if (r.Warnings > 0) details.AppendLine(r.Warnings + " Revit warning(s) not shown one by one.");

            TaskDialog td = new TaskDialog(Title)
            {
                MainInstruction = r.Doors + r.Windows > 0
                    ? r.Doors + r.Windows + " opening(s) turned into doors and windows"
                    : "No opening turned",
                MainContent = lines.ToString().TrimEnd()
            };
            // The expanded part is shown only when it has text.
            if (details.Length > 0) td.ExpandedContent = details.ToString().TrimEnd();
            td.Show();
        }
    }
}
