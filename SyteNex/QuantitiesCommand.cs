/*
 * Exports a concrete takeoff from the open Revit project to an .xlsx workbook. Execute takes the
 * selection if it holds any eligible elements, otherwise the whole model. It measures each element
 * through Measure into a QtyRow, sorts the rows, then builds a Summary sheet, an Elements sheet
 * and, when the project records plan builds, a comparison sheet, and passes them to XlsxWriter.
 * One volume cache keyed by ElementId is shared by Measure and Compare, so each element's volume
 * is taken once. The comparison rebuilds each recorded plan through the import and update code and
 * sets the plan's outline volumes from PlanVolumes and Area against the Revit volumes of the
 * elements stamped with that build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SyteNex
{
    /// <summary>"Quantities to Excel...". Walks every piece of concrete in the
    /// file - the whole model, or only what is selected - takes its size from
    /// Revit (volume, outline, height), and writes the takeoff as a workbook:
    /// a summary (m³ per type and storey, the way the pour is: reinforced and
    /// plain concrete, masonry, and each total =SUM), a sheet with every
    /// element (the QUADATRA handle on it, so a row is found in Revit and back),
    /// and the comparison with the QUADATRA model: what the drawing takes and
    /// was built, against what is in Revit.
    ///
    /// The quantities are Revit's, and as Revit has them after it joined the
    /// concrete together: where two meet, the concrete is shared, one piece,
    /// in one element. An element that keeps its joins is counted in full:
    /// its crossing is not subtracted off it.</summary>
    [Transaction(TransactionMode.ReadOnly)]
    public class QuantitiesCommand : IExternalCommand
    {
        /// <summary>
        /// Caption of every dialog this command shows.
        /// </summary>
        private const string Title = "QUADATRA";

        /// <summary>
        /// Returns Cancelled when there is no project, nothing to measure or the save dialog is
        /// dismissed. Returns Failed when measuring or writing throws. Returns Succeeded once the
        /// file is written, whether or not it is opened afterwards.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // Family documents are refused as well as a missing document, since the takeoff reads
            // project elements and stored plan builds.
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a project first.");
                return Result.Cancelled;
            }
            Document doc = uidoc.Document;
            // The main window handle, used as the owner of the save dialog below.
            RevitWindow owner = new RevitWindow(commandData.Application.MainWindowHandle);

            // the whole model, or only what is selected
            var selected = uidoc.Selection.GetElementIds();
            // The selection is filtered first. If it is empty, or none of it is an eligible
            // element, the whole model is taken instead and the scope text says so.
            var list = ModelKit.Elements(doc, selected);
            bool scoped = selected.Count > 0 && list.Count > 0;
            if (!scoped) list = ModelKit.Elements(doc, null);
            // Plan builds are read from the whole document regardless of scope, so a model with
            // recorded builds but no concrete still goes on to the comparison.
            var builds = PlanStore.Builds(doc);
            if (list.Count == 0 && builds.Count == 0)
            {
                TaskDialog.Show(Title, "The model has no footings, rafts, columns, beams, slabs or walls to take the quantities of.");
                return Result.Cancelled;
            }

            string path;
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "Quantities to Excel";
                dlg.Filter = "Excel workbook (*.xlsx)|*.xlsx";
                dlg.DefaultExt = "xlsx";
                dlg.AddExtension = true;
                dlg.OverwritePrompt = true;
                // The default name is the project name with invalid file-name characters replaced,
                // e.g. "Tower.rvt" gives "Tower-quantities.xlsx".
                dlg.FileName = Safe(ProjectName(doc)) + "-quantities.xlsx";
                try
                {
                    // The project's folder is offered only for a saved, non-workshared file; any
                    // failure here leaves the dialog's own default folder.
                    if (!string.IsNullOrEmpty(doc.PathName) && !doc.IsWorkshared)
                    {
                        string dir = Path.GetDirectoryName(doc.PathName);
                        if (Directory.Exists(dir)) dlg.InitialDirectory = dir;
                    }
                }
                catch { }
                if (dlg.ShowDialog(owner) != DialogResult.OK) return Result.Cancelled;
                path = dlg.FileName;
            }

            var sheets = new List<Sheet>();
            // Volume cache in m³ per element, filled by Measure and reused by Compare.
            var volumes = new Dictionary<ElementId, double>();
            string scope = scoped ? "the " + list.Count + " element(s) selected" : "the whole model (" + list.Count + " element(s))";
            int compared = 0;
            List<QtyRow> rows;
            try
            {
                // Every element is measured before any sheet is built, so one element that throws
                // aborts the whole takeoff with the message below.
                rows = list.Select(kv => Measure(doc, kv.Key, kv.Value, volumes)).ToList();
                // Sorts by the kind's position in Kinds, then by type and level ignoring case,
                // then by Revit id; the Summary groups follow this order.
                rows = rows.OrderBy(r => r.KindOrder).ThenBy(r => r.Type, StringComparer.CurrentCultureIgnoreCase)
                           .ThenBy(r => r.Level, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Id).ToList();
                sheets.Add(Summary(doc, rows, scope));
                sheets.Add(ElementsSheet(rows));
                if (builds.Count > 0)
                {
                    // compared counts only the plans whose file could be read.
                    Sheet cmp = Compare(doc, builds, volumes, out compared);
                    if (cmp != null) sheets.Add(cmp);
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show(Title, "The quantities could not be taken:\n" + ex.Message);
                return Result.Failed;
            }

            // Write errors are split so the message can point at a file held open (IOException) or
            // at a folder without write access; other exceptions are not caught here.
            try
            {
                XlsxWriter.Write(path, sheets);
            }
            catch (IOException ex)
            {
                TaskDialog.Show(Title, "The file could not be saved (is it open in Excel? close it, or save under another name):\n" + ex.Message);
                return Result.Failed;
            }
            catch (UnauthorizedAccessException ex)
            {
                TaskDialog.Show(Title, "The file could not be saved there (no right to write in that folder):\n" + ex.Message);
                return Result.Failed;
            }

            // Everything that is not Plain or Masonry counts as reinforced, the same split Summary
            // uses for its class totals.
            double reinforced = rows.Where(r => r.Kind != JoinKind.Plain && r.Kind != JoinKind.Masonry).Sum(r => r.Volume);
            double plain = rows.Where(r => r.Kind == JoinKind.Plain).Sum(r => r.Volume);
            double masonry = rows.Where(r => r.Kind == JoinKind.Masonry).Sum(r => r.Volume);

            var td = new TaskDialog(Title);
            td.MainInstruction = "The quantities are saved.";
            // Totals use the invariant format, e.g. 1234.5 shows as 1,234.500 m³; the comparison
            // line appears only when at least one plan was compared.
            td.MainContent = Path.GetFileName(path) + "\n\n"
                + scope + ":\n"
                + "Reinforced concrete (RC): " + reinforced.ToString("#,##0.000", CultureInfo.InvariantCulture) + " m³\n"
                + "Plain concrete (PC): " + plain.ToString("#,##0.000", CultureInfo.InvariantCulture) + " m³\n"
                + "Masonry: " + masonry.ToString("#,##0.000", CultureInfo.InvariantCulture) + " m³"
                + (compared > 0 ? "\n\nQUADATRA vs Revit: " + compared + " plan(s) built from QUADATRA compared with the drawing." : "");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Open the file");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Close");
            // Only the first command link opens the workbook; closing the dialog any other way
            // still ends the command as succeeded.
            if (td.Show() == TaskDialogResult.CommandLink1)
            {
                // UseShellExecute lets the shell open the .xlsx with its registered program; a
                // failure is reported, but the result stays Succeeded.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
                catch (Exception ex) { TaskDialog.Show(Title, "The file is saved but could not be opened:\n" + ex.Message); }
            }
            return Result.Succeeded;
        }

        /// <summary>
        /// Returns the document title without a trailing .rvt in any case, e.g. "Tower.RVT" gives
        /// "Tower"; an empty title gives "model".
        /// </summary>
        internal static string ProjectName(Document doc)
        {
            string t = string.IsNullOrEmpty(doc.Title) ? "model" : doc.Title;
            return t.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) ? t.Substring(0, t.Length - 4) : t;
        }
        /// <summary>
        /// Replaces each character that Path.GetInvalidFileNameChars lists with '-', so "A/B"
        /// becomes "A-B".
        /// </summary>
        internal static string Safe(string name)
        {
            foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '-');
            return name;
        }
        /// <summary>
        /// Returns the kind title's position in Kinds, compared exactly, e.g. "Column" gives 7.
        /// Unknown titles get Kinds.Length (11), so they sort after all known kinds.
        /// </summary>
        internal static int KindOrder(string title)
        {
            for (int i = 0; i < Kinds.Length; i++) if (Kinds[i][0] == title) return i;
            return Kinds.Length;
        }
        /// <summary>
        /// Returns the second label of the matching kind, shown beside the title in Summary group
        /// headings; an unknown title gets an empty string.
        /// </summary>
        internal static string Arabic(string title)
        {
            foreach (string[] kind in Kinds) if (kind[0] == title) return kind[1];
            return "";
        }

        /// <summary>Reads a length or area parameter, Revit's unit (feet,
        /// square feet); 0 if the element has none, or the element cannot.</summary>
        private static double Param(Element e, BuiltInParameter p)
        {
            // The try covers parameter access that throws. Only a Double value that is set is
            // read, so a parameter of another storage type gives 0.
            try
            {
                Parameter par = e.get_Parameter(p);
                if (par != null && par.HasValue && par.StorageType == StorageType.Double) return par.AsDouble();
            }
            catch { }
            return 0;
        }

        /// <summary>The element as Revit has it, after the joins, in m³.
        /// Cached per element - an element can meet two modelled elements.</summary>
        internal static double VolumeOf(Element e, Dictionary<ElementId, double> cache)
        {
            double v;
            // A cached value is returned as is, so an element met by both Measure and Compare is
            // measured once.
            if (cache.TryGetValue(e.Id, out v)) return v;
            // The geometry volume from ModelKit is converted with ModelKit.CubicFeet.
            v = ModelKit.Volume(e) * ModelKit.CubicFeet;
            // no volume from the geometry: the element's own computed volume
            if (v <= 1e-9)
                v = Param(e, BuiltInParameter.HOST_VOLUME_COMPUTED) * ModelKit.CubicFeet;
            // The result is cached even when it is 0 because neither source gave a volume.
            cache[e.Id] = v;
            return v;
        }

        /// <summary>
        /// Fills one QtyRow: labels from ModelKit, volume through the shared cache, and height,
        /// area and length chosen by element kind, converted from Revit's feet units.
        /// </summary>
        private static QtyRow Measure(Document doc, Element e, JoinKind k, Dictionary<ElementId, double> volumes)
        {
            var r = new QtyRow { Element = e, Kind = k };
            r.KindTitle = ModelKit.KindTitle(doc, e, k);
            r.KindOrder = KindOrder(r.KindTitle);
            r.Type = ModelKit.TypeName(doc, e);
            r.Level = ModelKit.LevelName(doc, e);
            r.Id = ModelKit.Num(e.Id);
            r.Handles = ModelKit.Handles(e);
            r.Volume = VolumeOf(e, volumes);
            // the slab's own thickness, else the height of its bounding box
            double thk = e is Floor ? Param(e, (BuiltInParameter)(-1001900)) : 0;
            if (thk <= 1e-9)
            {
                BoundingBoxXYZ bb = null;
                // A bounding box that fails or is null leaves the height at 0.
                try { bb = e.get_BoundingBox(null); } catch { }
                if (bb != null) thk = bb.Max.Z - bb.Min.Z;
            }
            r.Height = thk * ModelKit.Feet;
            // Floors and walls take Revit's computed area, and foundation and plain kinds their
            // bottom area from ModelKit. Every other kind keeps 0, which leaves its area cell
            // blank later.
            if (e is Floor || e is Wall)
                r.Area = Param(e, BuiltInParameter.HOST_AREA_COMPUTED) * ModelKit.SquareFeet;
            else if (k == JoinKind.Foundation || k == JoinKind.Plain)
                r.Area = ModelKit.BottomArea(e) * ModelKit.SquareFeet;
            // Beams read the parameter with this numeric id and fall back to their location curve
            // length; walls read their curve length; other kinds keep length 0.
            if (k == JoinKind.Beam)
            {
                double ln = Param(e, (BuiltInParameter)(-1001384));
                if (ln <= 1e-9 && e.Location is LocationCurve lc && lc.Curve != null) ln = lc.Curve.Length;
                r.Length = ln * ModelKit.Feet;
            }
            else if (e is Wall)
                r.Length = Param(e, BuiltInParameter.CURVE_ELEM_LENGTH) * ModelKit.Feet;
            return r;
        }

        /// <summary>
        /// Two-line header text: the English label, a line break, then the second label.
        /// </summary>
        private static string H(string en, string ar) { return en + "\n" + ar; }

        /// <summary>
        /// Lays out a title, a scope note and a header. Then, per kind title, it adds a heading,
        /// one row per type and height, and a SUM total row. Class totals that reference those
        /// total rows come last.
        /// </summary>
        private static Sheet Summary(Document doc, List<QtyRow> rows, string scope)
        {
            var sh = new Sheet("Summary");
            sh.Widths = new[] { 34.0, 40, 14, 10, 14, 14, 16 };
            sh.Add(new object[] { "QUADATRA quantities - " + ProjectName(doc) }, Cell.GroupTitle);
            sh.Add(new object[] { scope + ", " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                + ". As Revit has them: after the joins, each shared concrete counted once." }, Cell.Note);
            // Empty spacer row.
            sh.Add(new object[] { null });
            // The header row becomes the sheet's filter row.
            sh.FilterRow = sh.Add(new object[] { H("Kind", "البند"), H("Type", "النوع"), H("Height / thickness (m)", "الارتفاع / السمك (م)"),
                H("Count", "العدد"), H("Area (m²)", "المساحة (م²)"), H("Length (m)", "الطول (م)"), H("Volume (m³)", "الحجم (م³)") }, Cell.Header);

            // one group per kind present, and the totals of each class
            // (reinforced, plain, masonry) added up from the group totals
            var rc = new List<int>(); var pc = new List<int>(); var mas = new List<int>();
            // Kinds come in the order of the sorted rows, since GroupBy keeps the order in which
            // keys first appear.
            foreach (var kind in rows.GroupBy(r => r.KindTitle))
            {
                var list = kind.ToList();
                sh.Add(new object[] { kind.Key + "   " + Arabic(kind.Key) }, Cell.GroupTitle);
                // first is the spreadsheet row the first type row will take; last, below, is the
                // row of the final type row, so each SUM covers only this kind.
                int first = sh.Rows.Count + 1;
                // Area and length are filled for the whole kind only if some element has a
                // non-zero value; otherwise the cells and their totals stay blank.
                bool hasArea = list.Any(r => r.Area > 1e-9), hasLength = list.Any(r => r.Length > 1e-9);
                // Rows split by type and by height rounded to whole millimetres, e.g. 0.2004 m and
                // 0.1996 m both give key 200 and show as 0.2.
                foreach (var g in list.GroupBy(r => new { Type = r.Type, H = Math.Round(r.Height * 1000) })
                                      .OrderBy(g => g.Key.Type, StringComparer.CurrentCultureIgnoreCase).ThenBy(g => g.Key.H))
                {
                    // Each cell holds a group sum rounded to three decimals; the height shown
                    // comes from the rounded key.
                    sh.Add(new object[] { kind.Key, g.Key.Type, g.Key.H / 1000, g.Count(),
                        hasArea ? (object)Math.Round(g.Sum(r => r.Area), 3) : null,
                        hasLength ? (object)Math.Round(g.Sum(r => r.Length), 3) : null,
                        Math.Round(g.Sum(r => r.Volume), 3) },
                        Cell.Text, Cell.Text, Cell.Number, Cell.Integer, Cell.Number, Cell.Number, Cell.Number);
                }
                int last = sh.Rows.Count;
                // Totals are Excel formulas over this kind's type rows, so editing a cell in Excel
                // updates them.
                int totalRow = sh.Add(new object[] { "Total " + kind.Key, null, null,
                    new Formula("SUM(D" + first + ":D" + last + ")"),
                    hasArea ? new Formula("SUM(E" + first + ":E" + last + ")") : null,
                    hasLength ? new Formula("SUM(F" + first + ":F" + last + ")") : null,
                    new Formula("SUM(G" + first + ":G" + last + ")") },
                    Cell.TotalText, Cell.TotalText, Cell.TotalText, Cell.TotalInteger, Cell.TotalNumber, Cell.TotalNumber, Cell.TotalNumber);
                // The group's class comes from its first row: Plain goes to PC, Masonry to
                // masonry, anything else to RC.
                JoinKind groupKind = list[0].Kind;
                (groupKind == JoinKind.Plain ? pc : groupKind == JoinKind.Masonry ? mas : rc).Add(totalRow);
                sh.Add(new object[] { null });
            }

            sh.Add(new object[] { "Totals   الإجمالي" }, Cell.GroupTitle);
            // Class totals add the group total cells in column G, so they follow the per-kind
            // sums.
            int rcTotalRow = TotalRow(sh, "Reinforced concrete (RC)   خرسانة مسلحة", rc);
            int pcTotalRow = TotalRow(sh, "Plain concrete (PC)   خرسانة عادية", pc);
            // Concrete is RC plus PC only; masonry follows it and is not included.
            sh.Add(new object[] { "Concrete (RC + PC)   إجمالي الخرسانة", null, null, null, null, null,
                new Formula("G" + rcTotalRow + "+G" + pcTotalRow) },
                Cell.TotalText, Cell.TotalText, Cell.TotalText, Cell.TotalText, Cell.TotalText, Cell.TotalText, Cell.TotalNumber);
            TotalRow(sh, "Masonry   مباني", mas);
            return sh;
        }

        /// <summary>A class total: the sum of the given group total rows in
        /// the volume column, or 0 when there are none.</summary>
        private static int TotalRow(Sheet sh, string title, List<int> totals)
        {
            // With group totals at rows 9 and 15 this gives G9+G15; with none it writes the number
            // 0 instead of a formula.
            object v = totals.Count == 0 ? (object)0.0 : new Formula(string.Join("+", totals.Select(t => "G" + t)));
            // The row Add returns is passed back so the concrete formula can reference it.
            return sh.Add(new object[] { title, null, null, null, null, null, v },
                Cell.TotalText, Cell.TotalText, Cell.TotalText, Cell.TotalText, Cell.TotalText, Cell.TotalText, Cell.TotalNumber);
        }

        /// <summary>
        /// One row per measured element in the sorted order. Area and length are blank where they
        /// are 0, and numbers are rounded to three decimals.
        /// </summary>
        private static Sheet ElementsSheet(List<QtyRow> rows)
        {
            var sh = new Sheet("Elements");
            sh.Widths = new[] { 30.0, 40, 18, 12, 22, 14, 13, 13, 14 };
            // Autofilter on, anchored at the header row set below.
            sh.Filter = true;
            sh.FilterRow = sh.Add(new object[] { H("Kind", "البند"), H("Type", "النوع"), H("Level", "المنسوب"),
                H("Revit id", "رقم العنصر"), H("QUADATRA handle", "رقم أوتوكاد"), H("Height / thickness (m)", "الارتفاع / السمك (م)"),
                H("Area (m²)", "المساحة (م²)"), H("Length (m)", "الطول (م)"), H("Volume (m³)", "الحجم (م³)") }, Cell.Header);
            foreach (var r in rows)
                sh.Add(new object[] { r.KindTitle, r.Type, r.Level, r.Id, r.Handles, Math.Round(r.Height, 3),
                    r.Area > 1e-9 ? (object)Math.Round(r.Area, 3) : null, r.Length > 1e-9 ? (object)Math.Round(r.Length, 3) : null, Math.Round(r.Volume, 3) },
                    Cell.Text, Cell.Text, Cell.Text, Cell.Integer, Cell.Text, Cell.Number, Cell.Number, Cell.Number, Cell.Number);
            return sh;
        }

        // ================================ QUADATRA vs Revit

        /// <summary>For every plan this model was built from: what the plan
        /// file takes, built the same way, against what is in the model now, as
        /// types and as volume. An element keeps its joins in Revit, so where
        /// two meet the shared concrete is counted once, in the element that
        /// cuts: the difference there is not missing concrete. What is missing,
        /// what is extra and what is resized is the interesting part.</summary>
        private static Sheet Compare(Document doc, List<BuildRecord> builds, Dictionary<ElementId, double> volumes, out int compared)
        {
            // compared starts at 0 and rises only for plans that were read and compared.
            compared = 0;
            var sh = new Sheet("QUADATRA vs Revit");
            // The top row is left unfrozen; each plan block below has its own header row.
            sh.FreezeTop = false;
            sh.Widths = new[] { 26.0, 26, 13, 13, 13, 13, 15, 15, 15, 12 };
            sh.Add(new object[] { "QUADATRA vs Revit - the drawing against the model (the whole model)" }, Cell.GroupTitle);
            sh.Add(new object[] { "QUADATRA m³: as the plan is built (outline area × height, openings out), before the joins. "
                + "Revit m³: after them. Where elements meet, the shared concrete is counted once in Revit (the element that cuts keeps it): "
                + "a difference there is not missing concrete. \"Not in Revit\" is what to look at." }, Cell.Note);
            sh.Add(new object[] { null });
            // Each recorded build gets a block: heading, note, per-type table, an optional total
            // and a list of plan elements not in Revit.
            foreach (var rec in builds)
            {
                sh.Add(new object[] { rec.Label() }, Cell.GroupTitle);
                PlanFile f = null;
                string bad = null;
                // A missing path or file, or a read error, leaves f null. The block then shows
                // only the reason and moves on without counting the plan.
                if (string.IsNullOrEmpty(rec.File) || !File.Exists(rec.File))
                    bad = "The plan file is not there any more (" + rec.File + "): the drawing cannot be compared.";
                else
                    try { f = PlanReader.Read(rec.File); } catch (Exception e) { bad = "The plan file could not be read (" + e.Message + ")."; }
                if (f == null)
                {
                    sh.Add(new object[] { bad }, Cell.Note);
                    sh.Add(new object[] { null });
                    continue;
                }
                // Changed appends a warning when the plan file was written after the build.
                sh.Add(new object[] { "Plan file: " + rec.File + Changed(rec) }, Cell.Note);

                // the plan as Update from QUADATRA builds it, and the elements
                // in the model stamped with this build
                var set = new BuildSettings { Roof = rec.Roof, SlabOverBeams = rec.Roof && rec.SlabOverBeams, ColumnsToSoffit = rec.Roof && rec.ColumnsToSoffit, OffsetMm = rec.OffsetMm, Analytical = rec.Analytical,
                    LineUpMm = rec.LineUpMm };
                foreach (var kv in rec.Map) set.CategoryOfType[kv.Key] = kv.Value;
                // A failing Prepare is ignored, and the plan is built as it stands.
                try { ImportCommand.Prepare(f, set); } catch { }
                // built maps plan ids to the plan elements this build makes, openings included;
                // later steps filter the openings with IsOpening.
                var built = UpdateCommand.Built(f, set);
                // Maps model element ids to the build stamp on each element, whose Ids list the
                // plan ids it came from.
                var stamped = PlanStore.Stamped(doc, rec.Key);
                var inModel = new HashSet<string>(StringComparer.Ordinal);
                var extraCount = new Dictionary<string, int>();
                var extraVol = new Dictionary<string, double>();
                // gone counts stamped elements whose plan element is no longer built or is now an
                // opening, and goneVol sums their Revit volume.
                int gone = 0; double goneVol = 0;
                foreach (var kv in stamped)
                {
                    Element e = doc.GetElement(kv.Key);
                    // Deleted elements, end cuts, elements whose kind cannot be found and kind
                    // None are left out of every count.
                    if (e == null || ModelKit.IsEndCut(e)) continue;
                    JoinKind k;
                    try { k = JoinKinds.Of(doc, e); } catch { continue; }
                    if (k == JoinKind.None) continue;
                    // All plan ids of the element count as present, even when it was built from
                    // several.
                    foreach (string id in kv.Value.Ids) inModel.Add(id);
                    // The Revit volume is booked only under the main plan element's type, so an
                    // element merged from several plan elements is counted once.
                    string main = UpdateCommand.MainId(kv.Value.Ids, built, set);
                    double v = VolumeOf(e, volumes);
                    if (main == null || !built.TryGetValue(main, out var el) || UpdateCommand.IsOpening(el, set))
                    {
                        gone++; goneVol += v;
                        continue;
                    }
                    string t = el.Type ?? "";
                    // extraCount and extraVol end up holding the Revit count and volume per plan
                    // type (columns F and H).
                    extraCount[t] = (extraCount.TryGetValue(t, out int n0) ? n0 : 0) + 1;
                    extraVol[t] = (extraVol.TryGetValue(t, out double v0) ? v0 : 0) + v;
                }
                var planVol = PlanVolumes(built, set);
                // Non-opening plan elements, grouped by type, form the table rows.
                var leftovers = built.Values.Where(x => !UpdateCommand.IsOpening(x, set)).ToList();
                // h is the row after the header, the first data row of this block.
                int h = sh.Add(new object[] { H("QUADATRA type", "نوع علي كيو اس"), H("Built as", "اتبنى كـ"), H("In the drawing", "في الرسم"),
                    H("In Revit", "في ريفيت"), H("Not in Revit", "ناقص في ريفيت"), H("Revit elements", "عناصر ريفيت"),
                    H("QUADATRA (m³)", "علي كيو اس (م³)"), H("Revit (m³)", "ريفيت (م³)"), H("Difference (m³)", "الفرق (م³)"), H("Difference %", "الفرق %") }, Cell.Header) + 1;
                foreach (var g in leftovers.GroupBy(x => x.Type ?? "").OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
                {
                    int inPlan = g.Count(), inRevit = g.Count(x => inModel.Contains(x.Id));
                    // row is the spreadsheet row of this line, used in its own formulas: E = C −
                    // D, I = H − G, and J = I / G, blank when G is 0. E.g. 12 drawn and 10 in
                    // Revit give 2 not in Revit; 5.000 m³ planned and 4.750 in Revit give −0.250
                    // and −5%.
                    int row = sh.Rows.Count + 1;
                    sh.Add(new object[] { g.Key, Categories.Title(Builder.CategoryOf(set, g.First())), inPlan, inRevit,
                        new Formula("C" + row + "-D" + row),
                        extraCount.TryGetValue(g.Key, out int n) ? n : 0,
                        Math.Round(planVol.TryGetValue(g.Key, out double pv) ? pv : 0, 3), Math.Round(extraVol.TryGetValue(g.Key, out double ev) ? ev : 0, 3),
                        new Formula("H" + row + "-G" + row),
                        new Formula("IF(G" + row + "=0,\"\",I" + row + "/G" + row + ")") },
                        Cell.Text, Cell.Text, Cell.Integer, Cell.Integer, Cell.Integer, Cell.Integer, Cell.Number, Cell.Number, Cell.Number, Cell.Percent);
                }
                // Stamped elements no longer in the plan get one extra row with 0 planned, so the
                // total difference includes their volume.
                if (gone > 0)
                {
                    int row = sh.Rows.Count + 1;
                    sh.Add(new object[] { "(not in the drawing any more)", "Update from QUADATRA removes them", 0, null, null, gone,
                        0.0, Math.Round(goneVol, 3), new Formula("H" + row + "-G" + row), null },
                        Cell.Text, Cell.Text, Cell.Integer, Cell.Integer, Cell.Integer, Cell.Integer, Cell.Number, Cell.Number, Cell.Number, Cell.Percent);
                }
                // last >= first only when at least one data row was added; otherwise the block has
                // no total row.
                int first = h, last = sh.Rows.Count, totalRow = sh.Rows.Count + 1;
                if (last >= first)
                    sh.Add(new object[] { "Total", null, new Formula("SUM(C" + first + ":C" + last + ")"), new Formula("SUM(D" + first + ":D" + last + ")"), new Formula("SUM(E" + first + ":E" + last + ")"), new Formula("SUM(F" + first + ":F" + last + ")"), new Formula("SUM(G" + first + ":G" + last + ")"), new Formula("SUM(H" + first + ":H" + last + ")"), new Formula("H" + totalRow + "-G" + totalRow), new Formula("IF(G" + totalRow + "=0,\"\",I" + totalRow + "/G" + totalRow + ")") },
                        Cell.TotalText, Cell.TotalText, Cell.TotalInteger, Cell.TotalInteger, Cell.TotalInteger, Cell.TotalInteger, Cell.TotalNumber, Cell.TotalNumber, Cell.TotalNumber, Cell.Percent);
                // Plan elements whose id no stamped element carries, sorted by type then id; up to
                // 500 are listed, with a count of the rest.
                var missing = leftovers.Where(x => !inModel.Contains(x.Id)).OrderBy(x => x.Type ?? "", StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(x => x.Id, StringComparer.Ordinal).ToList();
                if (missing.Count > 0)
                {
                    sh.Add(new object[] { null });
                    sh.Add(new object[] { "Not in Revit: deleted in Revit, or not built (see the build report); Update from QUADATRA builds them again" }, Cell.Note);
                    sh.Add(new object[] { H("QUADATRA handle", "رقم أوتوكاد"), H("QUADATRA type", "نوع علي كيو اس"), H("Built as", "اتبنى كـ") }, Cell.Header);
                    foreach (var x in missing.Take(500))
                        sh.Add(new object[] { x.Id, x.Type ?? "", Categories.Title(Builder.CategoryOf(set, x)) }, default(Cell));
                    if (missing.Count > 500) sh.Add(new object[] { "... and " + (missing.Count - 500) + " more" }, Cell.Note);
                }
                sh.Add(new object[] { null });
                sh.Add(new object[] { null });
                // Only reached for plans whose file was read.
                compared++;
            }
            // Returns null only when there are no builds; plans with unreadable files still leave
            // their notes in the returned sheet.
            return builds.Count > 0 ? sh : null;
        }

        /// <summary>
        /// Returns a note when the plan file was last written more than two minutes after the
        /// build's Updated time, or its Made time if Updated is empty. E.g. built at 10:00, a write
        /// at 10:01 gives nothing and one at 10:03 gives the note. An unparsable time or any error
        /// gives an empty string.
        /// </summary>
        private static string Changed(BuildRecord rec)
        {
            try
            {
                if (!DateTime.TryParseExact(string.IsNullOrEmpty(rec.Updated) ? rec.Made : rec.Updated, "yyyy-MM-dd HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime d)) return "";
                if (File.GetLastWriteTime(rec.File) > d.AddMinutes(2))
                    return "  (written again after it was built: what changed in the drawing shows here; Update from QUADATRA builds it)";
            }
            catch { }
            return "";
        }

        /// <summary>The size of every plan element as the build leaves it: the
        /// outline by its area times how tall it is, less the wall openings
        /// and the openings inside it, in m³ per type.</summary>
        private static Dictionary<string, double> PlanVolumes(Dictionary<string, PlanElement> built, BuildSettings set)
        {
            // Volumes are kept per plan element id first, so openings inside a host can be
            // subtracted from the host before types are summed.
            var vol = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var e in built.Values)
            {
                if (UpdateCommand.IsOpening(e, set)) continue;
                // Outline area times height, in drawing units.
                double h = Tall(e), v = Area(e) * h;
                if (e.Openings != null && e.Openings.Count > 0)
                {
                    // The thickness used for wall openings is Width, else AxisWidth, else the
                    // fourth rectangle value, else 0, which subtracts nothing.
                    double width = e.Width ?? e.AxisWidth ?? (e.Rect != null && e.Rect.Length > 3 ? e.Rect[3] : 0);
                    foreach (WallOpening op in e.Openings)
                    {
                        // Openings without two end points are skipped.
                        if (op.A == null || op.B == null || op.A.Length < 2 || op.B.Length < 2) continue;
                        double len = Math.Sqrt((op.B[0] - op.A[0]) * (op.B[0] - op.A[0]) + (op.B[1] - op.A[1]) * (op.B[1] - op.A[1]));
                        // The opening height defaults to 2200 and is capped by what stands above
                        // the sill. E.g. wall height 3000 and sill 1000 cap it at 2000; a
                        // 1000-long opening in a 200-thick wall then removes 4e8, i.e. 0.4 m³.
                        double ht = Math.Min(op.Height > 0 ? op.Height : 2200, Math.Max(0, h - Math.Max(0, op.Sill)));
                        v -= len * ht * width;
                    }
                }
                vol[e.Id] = v;
            }
            // An opening whose In names a built host subtracts its area times the host's height,
            // e.g. 1000 × 1000 in a 200-tall slab removes 2e8, i.e. 0.2 m³.
            foreach (var e in built.Values)
                if (UpdateCommand.IsOpening(e, set) && !string.IsNullOrEmpty(e.In) && built.TryGetValue(e.In, out var host) && vol.TryGetValue(e.In, out var hv))
                    vol[e.In] = hv - Area(e) * Tall(host);
            var types = new Dictionary<string, double>();
            foreach (var kv in vol)
            {
                string t = built[kv.Key].Type ?? "";
                // Each element is clamped at 0 before summing, and the sum is divided by 1e9,
                // which turns cubic millimetres into m³.
                types[t] = (types.TryGetValue(t, out double v0) ? v0 : 0) + Math.Max(0, kv.Value) / 1e9;
            }
            return types;
        }

        /// <summary>
        /// Uses Top minus Bottom when it exceeds 0.5, else Height, never below 0; e.g. Top 3000 and
        /// Bottom 0 give 3000, while equal values fall back to Height.
        /// </summary>
        private static double Tall(PlanElement e)
        {
            double h = e.Top - e.Bottom;
            return h > 0.5 ? h : Math.Max(0, e.Height);
        }

        /// <summary>The outline's area, a bulge counting as the circle part of
        /// the drawing: a piece with bulges is drawn as an outline, a piece
        /// without as a rectangle, a circle or a circle with an end.</summary>
        internal static double Area(PlanElement e)
        {
            // A circle shape with a radius uses πr², e.g. radius 500 gives about 785398.
            if (string.Equals(e.Shape, "circle", StringComparison.OrdinalIgnoreCase) && e.Circle != null && e.Circle.Length > 2) return Math.PI * e.Circle[2] * e.Circle[2];
            var pts = (e.Pts ?? new List<double[]>()).Where(x => x != null && x.Length >= 2).ToList();
            // With fewer than three valid points the area falls back to the rectangle's third
            // times fourth value, then to a circle, then to 0.
            if (pts.Count < 3)
            {
                if (e.Rect != null && e.Rect.Length > 3) return Math.Abs(e.Rect[2] * e.Rect[3]);
                if (e.Circle != null && e.Circle.Length > 2) return Math.PI * e.Circle[2] * e.Circle[2];
                return 0;
            }
            var bulges = e.Bulges ?? new List<double>();
            int n = pts.Count;
            double area = 0;
            // Shoelace sum over the closed outline: a 1000 × 2000 rectangle gives 2000000 in
            // either direction once the sign is dropped at the end.
            for (int i = 0; i < n; i++)
            {
                double[] p1 = pts[i], p2 = pts[(i + 1) % n];
                area += p1[0] * p2[1] - p2[0] * p1[1];
            }
            area /= 2;
            // Each edge with a bulge adds the circular segment between its chord and its arc.
            for (int i = 0; i < n; i++)
            {
                double b = i < bulges.Count ? bulges[i] : 0;
                if (Math.Abs(b) < 1e-9) continue;
                double[] p1 = pts[i], p2 = pts[(i + 1) % n];
                double len = Math.Sqrt((p2[0] - p1[0]) * (p2[0] - p1[0]) + (p2[1] - p1[1]) * (p2[1] - p1[1]));
                if (len < 1e-9) continue;
                // The bulge is the tangent of a quarter of the arc angle, so ang is the signed
                // included angle and rr the radius. E.g. a 1000 chord with bulge 1 gives ang π and
                // rr 500, adding a half circle of about 392699.
                double ang = 4 * Math.Atan(b);
                double rr = len / (2 * Math.Sin(Math.Abs(ang) / 2));
                area += rr * rr / 2 * (ang - Math.Sin(ang));
            }
            // The absolute value makes clockwise and counter-clockwise outlines give the same
            // area.
            return Math.Abs(area);
        }

        /// <summary>
        /// Kind titles with their second labels. The row order fixes KindOrder and so the summary
        /// order; a title must match exactly to be placed.
        /// </summary>
        private static readonly string[][] Kinds =
        {
            new[] { "Plain footing (PC)"                 , "قواعد خرسانة عادية"          },
            new[] { "Plain concrete slab / strip (PC)"   , "فرشة / شريط خرسانة عادية"    },
            new[] { "Plain concrete (PC)"                , "خرسانة عادية"                },
            new[] { "Reinforced footing (RC)"            , "قواعد خرسانة مسلحة"          },
            new[] { "Raft / foundation slab (RC)"        , "لبشة"                        },
            new[] { "Beam / tie beam"                    , "كمرات / ميد"                  },
            new[] { "Beam / tie beam (own shape)"        , "كمرات / ميد (شكل خاص)"        },
            new[] { "Column"                             , "أعمدة"                       },
            new[] { "Concrete wall (RC)"                 , "حوائط خرسانية"               },
            new[] { "Slab"                               , "بلاطات"                      },
            new[] { "Masonry wall"                       , "مباني"                       }
        };
    }
}
