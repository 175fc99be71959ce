using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace SyteNex
{
    /// <summary>
    /// The one command that looks at the model and answers:
    /// "Is everything there, and does anything overlap?"
    ///
    /// It reports every place the model is unfinished on its own - a column or wall with
    /// nothing under it, a beam that meets nothing, an element whose solid Revit cannot
    /// make, an overlap Revit has not joined - and every Revit warning on our elements
    /// (overlapping elements, duplicated elements), each one naming the elements.
    ///
    /// It checks the whole model when nothing is selected, or just the selection when
    /// something is selected; overlaps between the two are still found.
    ///
    /// Overlaps are found from real geometry with a bounding-box filter first, so a big
    /// model is quick; an element whose solid Revit refuses to make is reported, not skipped.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CheckCommand : IExternalCommand
    {
        private const string Title = "QUADATRA";

        /// <summary>The name of the 3D view the check colours.</summary>
        public const string ViewName = "QUADATRA Check";

        /// <summary>What the check does, for the help and the tooltip.</summary>
        internal static readonly string[] Checks =
        {
            "Column or wall with nothing under it",
            "RC footing or raft with nothing under it (no PC)",
            "Beam end that meets nothing",
            "Two elements in the same place (one counted twice)",
            "Overlap not joined (its concrete counted twice)",
            "Element with no volume",
            "Revit warning",
            "Faces a few mm out of line",
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // A family document has no project model to check, so it is refused along with having
            // no open document.
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a project first.");
                return Result.Cancelled;
            }
            Document doc = uidoc.Document;
            ICollection<ElementId> selected = uidoc.Selection.GetElementIds();
            List<KeyValuePair<Element, JoinKind>> items = ModelKit.Elements(doc, selected);
            // Only a selection holding at least one checkable element narrows the check. A
            // selection with none falls back to the whole model.
            bool onlySelection = selected.Count > 0 && items.Count > 0;
            if (!onlySelection)
                items = ModelKit.Elements(doc, null);   // nothing selected: check the model
            if (items.Count == 0)
            {
                TaskDialog.Show(Title,
                    "The model has no footings, rafts, columns, beams, slabs or walls to check.");
                return Result.Cancelled;
            }

            // THE OVERLAPS ARE FOUND FROM THE WHOLE MODEL even when only a part is checked, so
            // a column that has started to sit inside a wall is reported.
            List<KeyValuePair<Element, JoinKind>> model =
                onlySelection ? ModelKit.Elements(doc, null) : items;

            List<Finding> found;
            try { found = Run(doc, items, model); }
            catch (Exception ex)
            {
                TaskDialog.Show(Title, "The model could not be checked:\n" + ex.Message);
                return Result.Failed;
            }
            string what = onlySelection
                ? "the " + items.Count + " element(s) selected"
                : "the " + items.Count + " element(s) of the model";
            if (found.Count == 0)
            {
                // Only the first six checks are listed from Checks. The warnings and the line-up
                // check are written out by hand, so this text must follow any change to Checks.
                TaskDialog.Show(Title,
                    "Nothing to look at in " + what + ".\n\n" +
                    "Checked: " + string.Join("; ", Checks.Take(6)).ToLowerInvariant() +
                    "; the Revit warnings; faces a few mm out of line.");
                return Result.Succeeded;
            }

            // THE 3D VIEW. If it cannot be made, the window is told why.
            View3D view = null;
            string noView = null;
            // The view is coloured from the whole model, not only what was checked. Elements
            // outside the findings are faded.
            try { view = ColourView(doc, model, found); }
            catch (Exception ex)
            {
                noView = "The 3D view " + ViewName + " could not be made (" + ex.Message + ").";
            }
            // The view is MADE in the model but it does not OPEN IT. Open it as well, so the
            // findings can be seen: its own name is "QUADATRA Check".
            if (view != null)
                try { uidoc.ActiveView = view; }
                catch (Exception) { /* it could not be opened: the view stays in the model */ }
            // The form is modal over the Revit main window, so Revit waits until it is closed.
            using (var form = new CheckForm(uidoc, found, what, noView))
                form.ShowDialog(new RevitWindow(commandData.Application.MainWindowHandle));
            return Result.Succeeded;
        }

        /// <summary>Find everything the check looks for.</summary>
        internal static List<Finding> Run(Document doc,
            List<KeyValuePair<Element, JoinKind>> items, List<KeyValuePair<Element, JoinKind>> model)
        {
            var found = new List<Finding>();
            var kindOf = new Dictionary<ElementId, JoinKind>();
            // Items come after the model, so an element in both keeps its kind from items. Each id
            // appears once.
            foreach (var kv in model.Concat(items)) kindOf[kv.Key.Id] = kv.Value;
            var all = kindOf.Keys.ToList();
            // Masonry is left out here, so a column or concrete wall standing only on a masonry
            // wall is still reported.
            var concrete = all.Where(id => kindOf[id] != JoinKind.Masonry).ToList();
            var whole = all.ToList();

            // One millimetre in model units, so 100 * mm is 100 mm.
            const double mm = 1.0 / RevitKit.FeetToMm;
            var volume = new Dictionary<ElementId, double>();
            Func<Element, double> vol = e =>
            {
                double v;
                // Each solid's volume is worked out once and cached, because several checks ask
                // for the same element.
                if (!volume.TryGetValue(e.Id, out v)) volume[e.Id] = v = ModelKit.Volume(e);
                return v;
            };
            // The order is an index into Checks (0 to 7), and findings are later sorted by it.
            Action<int, Element, Element, string> add = (order, a, b, detail) => found.Add(new Finding
            {
                Order = order,
                Check = Checks[order],
                Id = a.Id,
                Other = b == null ? null : b.Id,
                Element = ModelKit.Name(doc, a) + (b != null ? "  +  " + ModelKit.Name(doc, b) : ""),
                Handles = ModelKit.Handles(a) + (b != null && ModelKit.Handles(b).Length > 0
                    ? " / " + ModelKit.Handles(b) : ""),
                Detail = detail ?? ""
            });

            // ----------------------------------------------------------------------
            // 1. ELEMENTS THAT SHOULD BE RESTING ON SOMETHING
            // ----------------------------------------------------------------------
            foreach (var kv in items)
            {
                Element e = kv.Key;
                JoinKind kind = kv.Value;
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;

                if (kind == JoinKind.Column || kind == JoinKind.ConcreteWall)
                {
                    // The probe covers the middle 60% of the footprint. For a 400 x 400 mm column,
                    // dx = dy = 120 mm, giving a 240 x 240 mm box from 100 mm below the bottom to
                    // 10 mm above it.
                    double dx = (bb.Max.X - bb.Min.X) * 0.30, dy = (bb.Max.Y - bb.Min.Y) * 0.30;
                    if (kind == JoinKind.ConcreteWall)
                    {
                        // For a 6 m long wall, dx would be 1800 mm. Capping it at 300 mm keeps the
                        // probe near the middle of its length.
                        dx = Math.Min(dx, 300 * mm);   // a wall's end does not face out underneath
                        dy = Math.Min(dy, 300 * mm);
                    }
                    XYZ c = (bb.Min + bb.Max) / 2;
                    Solid probe = ModelKit.Box(
                        new XYZ(c.X - dx, c.Y - dy, bb.Min.Z - 100 * mm),
                        new XYZ(c.X + dx, c.Y + dy, bb.Min.Z + 10 * mm));
                    // If the probe box cannot be made, nothing is reported.
                    if (probe != null && ModelKit.Meeting(doc, concrete, probe, e.Id).Count == 0)
                        add(0, e, null, "nothing under its bottom (" + Elevation(doc, bb.Min.Z) + ")");
                }

                if (kind == JoinKind.Foundation)   // a slab among the slabs is not a footing
                {
                    // Probe the footing's FOOTPRINT, not whichever point of it is lowest.
                    double dx = (bb.Max.X - bb.Min.X) * 0.10, dy = (bb.Max.Y - bb.Min.Y) * 0.10;
                    Solid probe = ModelKit.Box(
                        new XYZ(bb.Min.X + dx, bb.Min.Y + dy, bb.Min.Z - 100 * mm),
                        new XYZ(bb.Max.X - dx, bb.Max.Y - dy, bb.Min.Z + 10 * mm));
                    List<ElementId> under = probe != null
                        ? ModelKit.Meeting(doc, all, probe, e.Id) : new List<ElementId>();
                    // Meeting searches `all`, so every id it returns has a kind in kindOf. Plain
                    // concrete, another foundation or a column (a pile) all count as support.
                    if (probe != null && !under.Any(id => kindOf[id] == JoinKind.Plain ||
                        kindOf[id] == JoinKind.Foundation || kindOf[id] == JoinKind.Column))
                        add(1, e, null, "no plain concrete (or pile) under its bottom (" +
                            Elevation(doc, bb.Min.Z) + ")");
                }

                if (kind == JoinKind.Beam)
                {
                    var lc = e.Location as LocationCurve;
                    if (lc != null && lc.Curve != null && lc.Curve.IsBound)
                        for (int end = 0; end < 2; end++)
                        {
                            XYZ p = lc.Curve.GetEndPoint(end);
                            XYZ dir;
                            // The tangent at the normalised end parameter gives the beam's
                            // direction there. If it throws, the straight line between the ends is
                            // used instead.
                            try { dir = lc.Curve.ComputeDerivatives(end, true).BasisX.Normalize(); }
                            catch (Exception) { dir = (lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0)).Normalize(); }
                            // Only ON the beam: at its own end, within its own depth, so a
                            // column that is only NEAR the level does not count as meeting.
                            double lo = bb.Min.Z + (bb.Max.Z - bb.Min.Z) * 0.10;
                            // The band is trimmed by 10% of the depth at top and bottom. A 600 mm
                            // deep beam is probed from 60 mm to 540 mm above its bottom.
                            double hi = bb.Max.Z - (bb.Max.Z - bb.Min.Z) * 0.10;
                            Solid line = ModelKit.Probe(p, dir, 60 * mm, 40 * mm, lo, hi);
                            // Slabs are ignored, so a beam that only runs under a slab still
                            // counts as meeting nothing.
                            if (line != null && ModelKit.Meeting(doc, whole, line, e.Id)
                                .Where(id => kindOf[id] != JoinKind.Slab).ToList().Count == 0)
                                // A CANTILEVER END IS FINE AND THIS CHECK IS NOT FOR IT.
                                add(2, e, null, (end == 0 ? "its start" : "its end") +
                                    " meets no column, footing, wall or beam (a cantilever end is fine)");
                        }
                }
                if (vol(e) < 1e-6)
                    add(5, e, null, "Revit shows no solid of it");
            }

            // ----------------------------------------------------------------------
            // 2. TWO ELEMENTS IN THE SAME PLACE
            // ----------------------------------------------------------------------
            var reported = new HashSet<string>();
            // These are the checked ids. Revit warnings are kept only when they name one of these.
            var mine = new HashSet<ElementId>(items.Select(x => x.Key.Id));

            // THE OVERLAPS ARE FOUND FROM THE WHOLE MODEL, not only what is checked.
            // The bounding boxes are asked first, "which of these overlap it?"; what the box
            // calls overlapping may be nothing but air, and the real solids say so.
            foreach (var kv in items)
            {
                Element e = kv.Key;
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                // An element with no solid is skipped, so it is not also reported as an overlap.
                if (vol(e) < 1e-6) continue;   // it has no solid, and is already reported in 1
                List<ElementId> near;
                try
                {
                    // The search is limited to `all`. The cheap bounding-box filter runs first,
                    // then the real-geometry filter.
                    near = new FilteredElementCollector(doc, all)
                        .WherePasses(new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max)))
                        .WherePasses(new ElementIntersectsElementFilter(e))
                        .ToElementIds()
                        .Where(id => id != e.Id)
                        .ToList();
                }
                catch (Exception) { continue; }
                foreach (ElementId id in near)
                {
                    long a = ModelKit.Num(e.Id), b = ModelKit.Num(id);
                    // The key uses the smaller id first, so each pair is handled once whichever
                    // element is reached first. For ids 12 and 7 the key is "7|12". The key is
                    // added before any test, so a skipped pair is never looked at again.
                    string key = Math.Min(a, b) + "|" + Math.Max(a, b);
                    if (!reported.Add(key)) continue;
                    Element other = doc.GetElement(id);
                    if (other == null || vol(other) < 1e-6) continue;
                    bool joined;
                    try { joined = JoinGeometryUtils.AreElementsJoined(doc, e, other); }
                    catch (Exception) { joined = false; }
                    if (joined) continue;   // it is joined: Revit counts it once, as it should
                    double shared = ModelKit.SharedVolume(e, other);
                    // A negative value means a solid could not be made. The overlap is reported
                    // without a size.
                    if (shared < 0)                  // a solid could not be made: the overlap is not measured
                    {
                        add(4, e, other, "Revit could not work out the concrete they share (join them: Auto Join)");
                        continue;
                    }
                    double cubicMetres = shared * ModelKit.CubicFeet;
                    // Below 0.001 m3 (one litre), the two are taken as touching, not overlapping.
                    if (cubicMetres < 0.001) continue;      // a face touching another is not an overlap
                    double smallest = Math.Min(vol(e), vol(other));
                    // Sharing at least 95% of the smaller solid, with the same type, counts as a
                    // duplicate. For 0.5 and 0.6 m3 sharing 0.48 m3, 0.48 >= 0.475.
                    if (shared >= 0.95 * smallest && e.GetTypeId() == other.GetTypeId())
                        add(3, e, other, "the same type in the same place: " +
                            cubicMetres.ToString("0.000", CultureInfo.InvariantCulture) + " m3 each");
                    else
                        add(4, e, other, cubicMetres.ToString("0.000", CultureInfo.InvariantCulture) +
                            " m3 in both (join them: Auto Join)");
                }
            }

            // ----------------------------------------------------------------------
            // 3. FACES THAT ARE NOT IN LINE
            // ----------------------------------------------------------------------
            // A concrete member and a wall whose faces are a few mm out do not say so, and the
            // concrete comes out oddly; they are reported here so they can be lined up.
            try
            {
                // A failure while loading the settings or finding faces drops only this check.
                double lineUpMm = JoinOrder.Load().LineUpMm;
                foreach (ModelLineUp.Off off in ModelLineUp.Find(doc, items, model, lineUpMm))
                    add(7, off.A, off.B, off.Detail +
                        " (Auto Join lines up beams and walls; a slab edge: edit its sketch)");
            }
            catch (Exception) { /* a bad reading of the model: the rest is still reported */ }

            // ----------------------------------------------------------------------
            // 4. WHAT REVIT ITSELF CAN NAME: its Warnings (these list their own elements)
            // ----------------------------------------------------------------------
            try
            {
                foreach (FailureMessage fm in doc.GetWarnings())
                {
                    // Only the first two checked elements a warning names are shown.
                    var failing = fm.GetFailingElements().Where(mine.Contains).ToList();
                    if (failing.Count == 0) continue;
                    Element fa = doc.GetElement(failing[0]);
                    Element fb = failing.Count > 1 ? doc.GetElement(failing[1]) : null;
                    if (fa != null) add(6, fa, fb, fm.GetDescriptionText());
                }
            }
            catch (Exception) { }

            // Ordinal ordering by name keeps the list in the same order whatever the culture.
            return found.OrderBy(f => f.Order).ThenBy(f => f.Element, StringComparer.Ordinal).ToList();
        }

        private static string Elevation(Document doc, double z)
        {
            double mm = z * RevitKit.FeetToMm;
            return "level " + mm.ToString("0", CultureInfo.InvariantCulture) + " mm";
        }

        /// <summary>
        /// THE 3D VIEW: the whole model, in red where something was found and faded elsewhere.
        /// Its title is ViewName, and it is reused if it is already there, so it is not made
        /// again each time.
        /// </summary>
        private static View3D ColourView(Document doc,
            List<KeyValuePair<Element, JoinKind>> items, List<Finding> found)
        {
            // The view is found again by name. Templates are excluded, so a template with that
            // name is never used.
            View3D view = new FilteredElementCollector(doc).OfClass(typeof(View3D))
                .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate && v.Name == ViewName);
            // If there is no solid fill, only the lines turn red.
            FillPatternElement solid = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>().FirstOrDefault(f => f.GetFillPattern().IsSolidFill);
            // Both elements of a pair turn red, not only the first.
            var redOn = new HashSet<ElementId>(found.Select(f => f.Id)
                .Concat(found.Where(f => f.Other != null).Select(f => f.Other)));

            using (Transaction t = new Transaction(doc, "QUADATRA check view"))
            {
                t.Start();
                if (view == null)
                {
                    ViewFamilyType vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))
                        .Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    if (vft == null) throw new InvalidOperationException("the project has no 3D view type");
                    view = View3D.CreateIsometric(doc, vft.Id);
                    view.Name = ViewName;
                }
                // REMOVED FIRST: a view that already HAS a template keeps its own settings
                // REGARDLESS and is never told the red is wanted.
                if (view.ViewTemplateId != ElementId.InvalidElementId)
                    view.ViewTemplateId = ElementId.InvalidElementId;
                try { view.DetailLevel = ViewDetailLevel.Fine; view.DisplayStyle = DisplayStyle.ShadingWithEdges; }
                catch (Exception) { }

                Autodesk.Revit.DB.Color red = new Autodesk.Revit.DB.Color(220, 30, 30);
                var redGraphic = new OverrideGraphicSettings();
                redGraphic.SetProjectionLineColor(red);
                redGraphic.SetCutLineColor(red);
                if (solid != null)
                {
                    redGraphic.SetSurfaceForegroundPatternId(solid.Id);
                    redGraphic.SetSurfaceForegroundPatternColor(red);
                    redGraphic.SetCutForegroundPatternId(solid.Id);
                    redGraphic.SetCutForegroundPatternColor(red);
                }
                var ghost = new OverrideGraphicSettings();
                ghost.SetHalftone(true);
                ghost.SetSurfaceTransparency(70);
                // An element whose override fails keeps its usual look, and the rest are still
                // coloured.
                foreach (KeyValuePair<Element, JoinKind> kv in items)
                    try { view.SetElementOverrides(kv.Key.Id, redOn.Contains(kv.Key.Id) ? redGraphic : ghost); }
                    catch (Exception) { }
                t.Commit();
            }
            return view;
        }
    }
}
