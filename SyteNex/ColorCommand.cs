using System.Globalization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SyteNex
{
    // "Colour by type" — colours every footing / raft / column / beam / slab / wall
    // of the model, each type in its own colour, and writes a key that
    // names the colour, the element type and how many it has.
    //
    // Only views are made or coloured; the elements themselves are not changed,
    // and running it again colours the model as it is now.
    [Transaction(TransactionMode.Manual)]
    public class ColorCommand : IExternalCommand
    {
        const string Title = "QUADATRA Color by Type";

        // Names of the views it makes, so a second run reuses them.
        public const string ViewName = "QUADATRA Types";
        public const string LegendName = "QUADATRA Types Legend";

        // A readable, well-separated set of colours drawn in order, so the
        // first few types always stand out clearly from one another.
        static readonly int[] Palette = {
            0xE6194B, 0x3CB44B, 0xFFC20E, 0x4363D8, 0xF58231, 0x911EB4, 0x42D4F4, 0xF032E6, 0xBFEF45,
            0xFABED4, 0x469990, 0xDCBEFF, 0x9A6324, 0xFFFAC8, 0x800000, 0xAAFFC3, 0x808000, 0xFFD8B1,
            0x000075, 0xA9A9A9 };

        // Every further type gets a distinct hue as well.
        internal static Color ColorOf(int i)
        {
            // Indexes below the palette length take the fixed colours in order. Colours follow
            // each type's place in the sorted list, so adding a type can shift the colours of the
            // types after it.
            if (i < Palette.Length)
            {
                int c = Palette[i];
                // Unpacks 0xRRGGBB, e.g. 0xE6194B gives (230, 25, 75).
                return new Color((byte)((c >> 16) & 255), (byte)((c >> 8) & 255), (byte)(c & 255));
            }
            // spread the hue by the golden angle so neighbours differ clearly
            double hue = (i * 137.508) % 360.0;
            double sat = 0.55 + 0.25 * ((i / 7) % 2);   // vary saturation and value so shades differ
            double val = 0.85 - 0.20 * ((i / 5) % 2);
            double c0 = val * sat;
            double x = c0 * (1 - Math.Abs(hue / 60.0 % 2 - 1));
            double m = val - c0;
            double r = 0, g = 0, b = 0;
            if (hue < 60) { r = c0; g = x; }
            else if (hue < 120) { r = x; g = c0; }
            else if (hue < 180) { g = c0; b = x; }
            else if (hue < 240) { g = x; b = c0; }
            else if (hue < 300) { r = x; b = c0; }
            else { r = c0; b = x; }
            // This is HSV to RGB: c0 is the chroma and m lifts every channel to the value.
            return new Color((byte)System.Math.Round((r + m) * 255), (byte)System.Math.Round((g + m) * 255), (byte)System.Math.Round((b + m) * 255));
        }

        /// <summary>
        /// One per kind and type name. Color is assigned only after the groups are sorted.
        /// </summary>
        internal sealed class TypeGroup
        {
            public string Name = "";
            public string Kind = "";
            public int Order;
            public Color Color;
            public readonly List<Element> Elements = new();
        }

        // The element-type name found in each built element's plan export, to
        // pair with the model element it came from.
        static Dictionary<string, string> PlanTypes(Document doc)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (BuildRecord rec in PlanStore.Builds(doc))
            {
                if (string.IsNullOrEmpty(rec.File) || !System.IO.File.Exists(rec.File)) continue;
                try
                {
                    foreach (PlanElement pe in PlanReader.Read(rec.File).Elements)
                    {
                        if (pe.Id == null || pe.Hole || pe.Envelope || string.IsNullOrEmpty(pe.Type)) continue;
                        // This key has the same form Groups builds from a stamp's Key and id. With
                        // duplicate keys, the first type read is kept.
                        string key = rec.Key + "|" + pe.Id;
                        if (!map.ContainsKey(key)) map[key] = pe.Type;
                    }
                }
                catch (Exception) { }
            }
            return map;
        }

        // The coloured types, ordered by their kind and then by name.
        internal static List<TypeGroup> Groups(Document doc, List<KeyValuePair<Element, JoinKind>> items)
        {
            Dictionary<string, string> typeOf = PlanTypes(doc);
            var groups = new Dictionary<string, TypeGroup>();
            foreach (KeyValuePair<Element, JoinKind> p in items)
            {
                Element e = p.Key;
                string kind = ModelKit.KindTitle(doc, e, p.Value);

                string name = null;
                ElementStamp s = PlanStore.ReadStamp(e);
                // A stamp whose Uid differs from the element's UniqueId is ignored.
                if (s != null && s.Uid == e.UniqueId)
                {
                    // The first non-hole id with a known plan type names the element.
                    foreach (string id in s.Ids)
                        if (id.IndexOf("-HOLE", StringComparison.OrdinalIgnoreCase) < 0 && typeOf.TryGetValue(s.Key + "|" + id, out string t))
                        { name = t; break; }
                }
                if (name == null) name = ModelKit.TypeName(doc, e);

                // Kind is part of the key, so the same type name under two kinds stays two groups.
                // The default comparer is case-sensitive, so names differing only in case stay
                // apart too.
                string key = kind + "|" + name;
                if (!groups.TryGetValue(key, out TypeGroup g))
                    groups[key] = g = new TypeGroup { Name = name, Kind = kind, Order = QuantitiesCommand.KindOrder(kind) };
                g.Elements.Add(e);
            }
            // The sort decides each group's colour index, so it must run before colours are
            // assigned.
            List<TypeGroup> list = groups.Values.OrderBy(g => g.Order).ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            for (int i = 0; i < list.Count; i++) list[i].Color = ColorOf(i);
            return list;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a project first.");
                return Result.Cancelled;
            }
            Document doc = uidoc.Document;

            List<KeyValuePair<Element, JoinKind>> items = ModelKit.Elements(doc, null);
            if (items.Count == 0)
            {
                TaskDialog.Show(Title, "The model has no footings, rafts, columns, beams, slabs or walls to colour.");
                return Result.Cancelled;
            }
            List<TypeGroup> groups = Groups(doc, items);

            View origin = uidoc.ActiveView;
            View3D view = null;
            View copy = null;
            ViewDrafting legend = null;
            var problems = new List<string>();

            // Assimilate merges both transactions into one undo step.
            using (TransactionGroup outer = new(doc, Title))
            {
                outer.Start();

                // The coloured 3D view, and a copy of the plan view it was started
                // from, each coloured by view specific overrides.
                using (Transaction t = new(doc, "QUADATRA colours by type"))
                {
                    t.Start();
                    // A failure here is only reported. The plan copy is still tried, and whatever
                    // was made is committed.
                    try { view = Make3D(doc); Paint(doc, view, groups); }
                    catch (Exception ex) { problems.Add("The 3D view could not be made (" + ex.Message + ")."); }

                    if (origin is ViewPlan plan && !plan.IsTemplate)
                    {
                        try
                        {
                            copy = PlanCopy(doc, plan);
                            if (copy != null) Paint(doc, copy, groups);
                        }
                        catch (Exception ex) { problems.Add("The plan view could not be copied (" + ex.Message + ")."); }
                    }
                    t.Commit();
                }

                // The key of the colours, a drafting view to drag onto a sheet.
                using (Transaction t = new(doc, "QUADATRA colour legend"))
                {
                    t.Start();
                    // On failure the whole legend step is rolled back, so no half-built key is
                    // left.
                    try { legend = Legend(doc, groups, "QUADATRA types   \u0627\u0644\u0623\u0646\u0648\u0627\u0639"); t.Commit(); }
                    catch (Exception ex) { t.RollBack(); problems.Add("The legend could not be made (" + ex.Message + ")."); }
                }

                outer.Assimilate();
            }

            // Open the view the result is shown in.
            try
            {
                // The view is switched after the transaction group has closed. A failure leaves
                // the active view as it was.
                if (copy != null) uidoc.ActiveView = copy;
                else if (view != null) uidoc.ActiveView = view;
            }
            catch (Exception) { }

            var dlg = new TaskDialog(Title)
            {
                MainInstruction = groups.Count.ToString() + " type(s) coloured",
                MainContent = "In the 3D view \"" + ViewName + "\"" + (copy != null ? " and in the plan view \"" + copy.Name + "\"" : "") +
                              (legend != null ? "; the legend of the colours in the drafting view \"" + LegendName + "\" (drag it onto a sheet)." : ".") +
                              "\nThe model itself is not changed: run it again after a change to colour it again." +
                              (problems.Count > 0 ? "\n\n" + string.Join("\n", problems) : "")
            };
            // At most 80 types are listed, so the dialog stays a usable size.
            dlg.ExpandedContent = string.Join("\n", groups.Take(80).Select(g => g.Name + "  (" + g.Elements.Count + ")  " + g.Kind)) + (groups.Count > 80 ? "\n..." : "");
            dlg.Show();
            // The command reports success even when some views could not be made. The problems are
            // listed in the dialog.
            return Result.Succeeded;
        }

        // ── the coloured 3D view ───────────────────────────────────────────
        static View3D Make3D(Document doc)
        {
            // The view is found by name, so a second run re-colours the same view instead of
            // adding another.
            View3D v = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Where(x => !x.IsTemplate && x.Name == ViewName).FirstOrDefault();
            if (v == null)
            {
                ViewFamilyType vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().Where(x => x.ViewFamily == ViewFamily.ThreeDimensional).FirstOrDefault();
                if (vft == null) throw new InvalidOperationException("the project has no 3D view type");
                v = View3D.CreateIsometric(doc, vft.Id);
                v.Name = ViewName;
            }
            // The template is removed so it cannot hold the display style and detail level set
            // below.
            if (v.ViewTemplateId != ElementId.InvalidElementId) v.ViewTemplateId = ElementId.InvalidElementId;
            // If these cannot be set, the view is still kept and coloured.
            try { v.DisplayStyle = DisplayStyle.ShadingWithEdges; v.DetailLevel = ViewDetailLevel.Fine; }
            catch (Exception) { }
            return v;
        }

        // A copy of the plan view to colour — the plan itself is left alone.
        static View PlanCopy(Document doc, ViewPlan plan)
        {
            string name = plan.Name + " - " + ViewName;
            // A copy from an earlier run is reused and coloured again.
            View existing = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<View>().Where(x => !x.IsTemplate && x.Name == name).FirstOrDefault();
            if (existing != null) return existing;
            // Returns null when the plan cannot be duplicated, and the caller then colours only
            // the 3D view.
            if (!plan.CanViewBeDuplicated(ViewDuplicateOption.Duplicate)) return null;
            View copy = doc.GetElement(plan.Duplicate(ViewDuplicateOption.Duplicate)) as View;
            if (copy == null) return null;
            copy.Name = name;
            if (copy.ViewTemplateId != ElementId.InvalidElementId) copy.ViewTemplateId = ElementId.InvalidElementId;
            return copy;
        }

        // The model's own solid fill pattern, to fill the faces with.
        internal static FillPatternElement SolidFill(Document doc)
        {
            // A drafting solid fill is preferred, then any solid fill. Returns null if the model
            // has neither.
            return new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().Where(f => f.GetFillPattern().IsSolidFill && f.GetFillPattern().Target == FillPatternTarget.Drafting).FirstOrDefault()
                ?? new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().Where(f => f.GetFillPattern().IsSolidFill).FirstOrDefault();
        }

        // Override the element's graphics in the view with its type's colour.
        internal static void Paint(Document doc, View view, List<TypeGroup> groups)
        {
            FillPatternElement solid = SolidFill(doc);
            foreach (TypeGroup g in groups)
            {
                var o = new OverrideGraphicSettings();
                // Edges are the fill colour at 55%, truncated, e.g. 230 gives 126.
                Color edge = new((byte)(g.Color.Red * 0.55), (byte)(g.Color.Green * 0.55), (byte)(g.Color.Blue * 0.55));
                // Without a solid fill pattern only the line colours are set.
                if (solid != null)
                {
                    o.SetSurfaceForegroundPatternId(solid.Id);
                    o.SetSurfaceForegroundPatternColor(g.Color);
                    o.SetCutForegroundPatternId(solid.Id);
                    o.SetCutForegroundPatternColor(g.Color);
                }
                o.SetProjectionLineColor(edge);
                o.SetCutLineColor(edge);
                foreach (Element e in g.Elements)
                {
                    // Elements the view refuses to override are skipped so the rest are still
                    // coloured.
                    try { view.SetElementOverrides(e.Id, o); }
                    catch (Exception) { }
                }
            }
        }

        // The key of the colours: a drafting view of a coloured square, the
        // type name / number of elements / kind of each type.
        internal static ViewDrafting Legend(Document doc, List<TypeGroup> groups, string heading)
        {
            ViewDrafting v = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Where(x => !x.IsTemplate && x.Name == LegendName).FirstOrDefault();
            if (v != null)
            {
                // clear the old text and squares so the key is rebuilt
                List<ElementId> old = new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType()
                    .Where(x => x.OwnerViewId == v.Id && (x is TextNote || x is FilledRegion || x is CurveElement)).Select(x => x.Id).ToList();
                if (old.Count > 0) doc.Delete(old);
            }
            else
            {
                ViewFamilyType vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().Where(x => x.ViewFamily == ViewFamily.Drafting).FirstOrDefault();
                if (vft == null) throw new InvalidOperationException("the project has no drafting view type");
                v = ViewDrafting.Create(doc, vft.Id);
                v.Name = LegendName;
            }
            // If the scale cannot be set, unit still follows the view's scale, so the layout keeps
            // its proportions.
            try { v.Scale = 1; } catch (Exception) { }  // drawn full size, so the legend text
            const double MM = 1.0 / RevitKit.FeetToMm;              // reads at a readable height
            double unit = MM * v.Scale;                 // model length of a millimetre of drawing
            ElementId textType = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
            FilledRegionType swatchBase = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();
            FillPatternElement solid = SolidFill(doc);

            TextNote.Create(doc, v.Id, new XYZ(0, 12 * unit, 0), heading, textType);

            for (int i = 0; i < groups.Count; i++)
            {
                TypeGroup g = groups[i];
                // Each row has a 12 × 6 mm square from y up to y + 6 with a 3 mm gap below it, and
                // text at x = 16, y + 5. Row 2 starts at y = −18 mm, and the heading sits at +12
                // mm.
                double y = -i * 9 * unit;       // nine millimetres a row

                // every colour gets its own filled-region type
                if (swatchBase != null && solid != null)
                {
                    FilledRegionType ft = Swatch(doc, swatchBase, solid, g.Color);
                    CurveLoop loop = new();
                    XYZ a = new(0, y, 0), b = new(12 * unit, y, 0), c = new(12 * unit, y + 6 * unit, 0), d = new(0, y + 6 * unit, 0);
                    loop.Append(Line.CreateBound(a, b));
                    loop.Append(Line.CreateBound(b, c));
                    loop.Append(Line.CreateBound(c, d));
                    loop.Append(Line.CreateBound(d, a));
                    FilledRegion.Create(doc, ft.Id, v.Id, new List<CurveLoop> { loop });
                }
                TextNote.Create(doc, v.Id, new XYZ(16 * unit, y + 5 * unit, 0), g.Name + "   (" + g.Elements.Count.ToString(CultureInfo.InvariantCulture) + ")   " + g.Kind, textType);
            }
            return v;
        }

        // A filled-region type of the colour, named after it.
        static FilledRegionType Swatch(Document doc, FilledRegionType baseType, FillPatternElement solid, Color color)
        {
            // The type is named by the colour's hex, e.g. (230, 25, 75) gives "QUADATRA colour
            // E6194B", so a repeated colour reuses its type.
            string name = "QUADATRA colour " + color.Red.ToString("X2") + color.Green.ToString("X2") + color.Blue.ToString("X2");
            FilledRegionType existing = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().Where(x => x.Name == name).FirstOrDefault();
            if (existing != null) return existing;
            FilledRegionType t = (FilledRegionType)baseType.Duplicate(name);
            t.ForegroundPatternId = solid.Id;
            t.ForegroundPatternColor = color;
            // Some base types reject clearing the background, and that is ignored.
            try { t.BackgroundPatternId = ElementId.InvalidElementId; } catch (Exception) { }
            t.IsMasking = false;
            return t;
        }
    }
}
