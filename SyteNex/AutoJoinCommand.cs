/*
 * Joins structural elements in the Revit model so that the chosen kind of element cuts the other,
 * then shows what was done. Execute loads a JoinOrder and lets AutoJoinForm edit that same object.
 * It saves the order and hands it with the selection to AutoJoiner.Run. Run optionally lines faces
 * up first, then collects candidate items, finds the pairs that meet, and commits their joins in
 * batches inside one transaction group. Items, Pairs, Touch and Count all fill the single
 * JoinReport that Execute turns into the closing dialog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Form = System.Windows.Forms.Form;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace SyteNex
{
    /// <summary>
    /// Manual mode lets Run open its own transaction group and transactions instead of the command
    /// being wrapped in one.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class AutoJoinCommand : IExternalCommand
    {
        private const string Title = "QUADATRA Auto Join";

        /// <summary>
        /// Returns Cancelled when there is no project or the dialog is dismissed, Failed when the
        /// run throws, and Succeeded after the summary has been shown.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            // Family documents are turned away the same way as having no document open.
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a project first.");
                return Result.Cancelled;
            }
            Document doc = uidoc.Document;
            // The selection is read once, before the dialog: its count drives the dialog's wording
            // and also decides the scope of the run.
            ICollection<ElementId> selection = uidoc.Selection.GetElementIds();
            // The form edits this object in place when Join is pressed, so the Save below stores
            // what the user picked.
            JoinOrder order = JoinOrder.Load();
            using (AutoJoinForm form = new AutoJoinForm(order, selection.Count))
            {
                // The dialog is shown as modal over Revit's main window, not as a free-floating
                // window.
                if (form.ShowDialog(new RevitWindow(commandData.Application.MainWindowHandle)) != DialogResult.OK)
                {
                    return Result.Cancelled;
                }
            }
            // Saved only after OK, so Cancel leaves the stored choices as they were; saved before
            // the run, so the choices are kept even if the run fails.
            order.Save();
            JoinReport report;
            try
            {
                // An empty selection is passed as null, which Items reads as the whole model being
                // in scope.
                report = new AutoJoiner(doc, order).Run(selection.Count > 0 ? selection : null);
            }
            catch (Exception ex)
            {
                TaskDialog.Show(Title, "Auto Join stopped: " + ex.Message + "\nNothing was changed.");
                return Result.Failed;
            }

            StringBuilder text = new StringBuilder();
            // report.Elements counts only the items in scope, so with a selection the elements
            // merely run into are not included.
            text.AppendLine(selection.Count > 0
                ? report.Elements + " selected element(s), with what they run into."
                : report.Elements + " element(s) of concrete or masonry in the model.");
            // Describe gives the chain joined by "  >  ", the same form that ShowOrder splits to
            // number it.
            text.AppendLine("Who cuts whom: " + order.Describe());
            text.AppendLine();
            if (report.Made > 0)
            {
                text.AppendLine(report.Made + " new join(s):");
                // Kinds of join are listed most frequent first.
                foreach (KeyValuePair<string, int> kind in report.ByKind.OrderByDescending(x => x.Value))
                {
                    text.AppendLine("   " + kind.Value + "  " + kind.Key);
                }
            }
            else
            {
                text.AppendLine("No new join: nothing shares concrete without being joined.");
            }
            if (report.Turned > 0)
            {
                text.AppendLine(report.Turned + " join(s) made before the other way round: turned.");
            }
            if (report.Right > 0)
            {
                text.AppendLine(report.Right + " join(s) made before: right already.");
            }
            if (report.TouchMade > 0)
            {
                text.AppendLine(report.TouchMade + " of them of concrete that only touch face to face (a beam on a footing, "
                    + "a beam's end at a footing's side): joined so no line shows between them; they share nothing, "
                    + "the quantities do not change.");
            }
            if (report.Touching > 0)
            {
                text.AppendLine(report.Touching + " pair(s) that only touch (masonry, or at an edge or a corner): not joined.");
            }
            if (report.Refused.Count > 0)
            {
                text.AppendLine(report.Refused.Count + " pair(s) Revit would not join: join them by hand (the one named first cutting).");
            }
            if (report.EndCutViews > 0)
            {
                text.AppendLine("The QUADATRA end cuts (the voids of the skewed ends) hidden in " + report.EndCutViews
                    + " view(s): they still cut.");
            }
            // LinedUp stays null when lining up was off or threw, so this whole block is skipped
            // then.
            if (report.LinedUp != null)
            {
                ModelLineUp.Done done = report.LinedUp;
                // When no beam or wall moved and no end was put on a face, the line is left out
                // entirely.
                if (done.Moved + done.Ends > 0)
                {
                    text.AppendLine("Lined up first (faces under " + LineUp.Mm(order.LineUpMm) + " mm out of line): "
                        + done.Moved + " beam(s) and wall(s) moved, " + done.Ends + " end(s) put on the face they end on.");
                }
                if (done.Widths > 0)
                {
                    text.AppendLine(done.Widths + " beam(s) or wall(s) left in the middle of what they meet (a width that differs).");
                }
                if (done.Refused > 0)
                {
                    text.AppendLine(done.Refused + " could not be moved (Revit refused it): Check Model lists them.");
                }
                if (done.SlabEdges > 0)
                {
                    text.AppendLine(done.SlabEdges + " slab edge(s) a few mm off a beam or column face: not moved here "
                        + "(edit the slab's sketch); Check Model lists them.");
                }
            }
            // A single Undo works because Run assimilates every batch transaction into one group;
            // the time is rounded to one decimal.
            text.AppendLine("Undo takes all of it back at once.  (" + Math.Round(report.Seconds, 1) + " s)");

            // Example: 12 made, 3 of them touching, 2 turned gives "12 join(s) made (3 of concrete
            // that only touches), 2 turned".
            TaskDialog dialog = new TaskDialog(Title)
            {
                MainInstruction = report.Made + " join(s) made"
                    + (report.TouchMade > 0 ? " (" + report.TouchMade + " of concrete that only touches)" : "")
                    + ", " + report.Turned + " turned",
                MainContent = text.ToString(),
                CommonButtons = TaskDialogCommonButtons.Close,
            };
            // The expandable details cap each list (60 lined-up lines, 40 touching pairs, 60
            // refused pairs) and add "..." when a list is longer.
            StringBuilder details = new StringBuilder();
            if (report.LinedUp != null && report.LinedUp.Lines.Count > 0)
            {
                details.AppendLine("Lined up:\n" + string.Join("\n", report.LinedUp.Lines.Take(60))
                    + (report.LinedUp.Lines.Count > 60 ? "\n..." : ""));
            }
            if (report.TouchLeft.Count > 0)
            {
                details.AppendLine("Touching, not joined (element ids):\n" + string.Join("\n", report.TouchLeft.Take(40))
                    + (report.TouchLeft.Count > 40 ? "\n..." : ""));
            }
            if (report.Refused.Count > 0)
            {
                details.AppendLine("Not joined by Revit (element ids):\n" + string.Join("\n", report.Refused.Take(60))
                    + (report.Refused.Count > 60 ? "\n..." : ""));
            }
            if (details.Length > 0)
            {
                // ExpandedContent is set only when there is something to show, and TrimEnd drops
                // the last AppendLine's line break.
                dialog.ExpandedContent = details.ToString().TrimEnd();
            }
            dialog.Show();
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Dialog that edits the caller's JoinOrder. It writes back only through Collect when Join is
    /// pressed, and it previews the cutting chain live as the radio buttons change.
    /// </summary>
    internal sealed class AutoJoinForm : Form
    {
        /// <summary>
        /// The caller's instance; Collect changes it in place rather than returning a new one.
        /// </summary>
        private readonly JoinOrder order;
        private readonly RadioButton slabCuts = new RadioButton();
        private readonly RadioButton beamCuts = new RadioButton();
        private readonly RadioButton colSoffit = new RadioButton();
        private readonly RadioButton colFull = new RadioButton();
        private readonly CheckBox fixOld = new CheckBox();
        private readonly CheckBox lineUp = new CheckBox();
        private readonly NumericUpDown lineUpMm = new NumericUpDown();
        private readonly Label orderText = new Label();

        public AutoJoinForm(JoinOrder joinOrder, int selected)
        {
            order = joinOrder;
            // Layout is suspended while the controls are built and is resumed once, without
            // forcing a layout pass, at the end of the constructor.
            SuspendLayout();
            // The pixel positions below are laid out for 96 dpi; Dpi mode scales them on screens
            // with other settings.
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "QUADATRA Auto Join";
            Font = new System.Drawing.Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(600, 486);

            // The wording depends on whether anything was selected, matching the scope Execute
            // passes to Run.
            Label info = new Label
            {
                Location = new System.Drawing.Point(12, 10),
                Size = new System.Drawing.Size(576, 36),
                Text = selected > 0
                    ? selected + " element(s) selected: they are joined with everything they "
                      + "run into."
                    : "Nothing selected: the whole model is joined (select elements first to join only those).",
            };

            GroupBox beams = new GroupBox
            {
                Text = "Beam and slab",
                Location = new System.Drawing.Point(12, 50),
                Size = new System.Drawing.Size(576, 78),
            };
            // slabCuts and beamCuts sit in the same GroupBox, so exactly one of them can be
            // checked.
            slabCuts.Text = "The slab cuts the beam  (the beam is its drop under the slab)";
            slabCuts.Location = new System.Drawing.Point(14, 22);
            slabCuts.AutoSize = true;
            beamCuts.Text = "The beam cuts the slab  (the beam is its full depth)";
            beamCuts.Location = new System.Drawing.Point(14, 48);
            beamCuts.AutoSize = true;
            beams.Controls.Add(slabCuts);
            beams.Controls.Add(beamCuts);

            GroupBox cols = new GroupBox
            {
                Text = "Column",
                Location = new System.Drawing.Point(12, 136),
                Size = new System.Drawing.Size(576, 78),
            };
            // This pair sits in a separate GroupBox, so its choice is independent of the beam and
            // slab pair.
            colSoffit.Text = "The column runs up to the slab soffit: the slab cuts it";
            colSoffit.Location = new System.Drawing.Point(14, 22);
            colSoffit.AutoSize = true;
            colFull.Text = "The column runs up to the slab top: it cuts the beam and the slab";
            colFull.Location = new System.Drawing.Point(14, 48);
            colFull.AutoSize = true;
            cols.Controls.Add(colSoffit);
            cols.Controls.Add(colFull);

            GroupBox orderBox = new GroupBox
            {
                Text = "Who cuts whom (the first cuts all after it)",
                Location = new System.Drawing.Point(12, 222),
                Size = new System.Drawing.Size(576, 128),
            };
            // Filled by ShowOrder with one numbered line per step of the chain.
            orderText.Location = new System.Drawing.Point(14, 22);
            orderText.Size = new System.Drawing.Size(548, 98);
            orderBox.Controls.Add(orderText);

            fixOld.Text = "Turn the joins made before that are the other way round";
            fixOld.Location = new System.Drawing.Point(14, 360);
            fixOld.AutoSize = true;

            lineUp.Text = "First line up beams and walls drawn under";
            lineUp.Location = new System.Drawing.Point(14, 388);
            lineUp.AutoSize = true;
            // The box allows whole millimetres from 1 to 25.
            lineUpMm.Minimum = 1;
            lineUpMm.Maximum = 25;
            lineUpMm.DecimalPlaces = 0;
            lineUpMm.Size = new System.Drawing.Size(48, 23);
            lineUpMm.Location = new System.Drawing.Point(290, 385);
            // The stored value is rounded and clamped before assignment, because NumericUpDown
            // rejects a Value outside its range; for example 0.4 becomes 1 and 30 becomes 25.
            lineUpMm.Value = (decimal)Math.Max(1, Math.Min(25,
                Math.Round(order.LineUpMm)));
            Label unit = new Label
            {
                Text = "mm out of line",
                Location = new System.Drawing.Point(344, 389),
                AutoSize = true,
            };
            // The millimetre box is enabled only while lining up is checked, but Collect saves its
            // value either way.
            lineUp.Checked = order.LineUpFaces;
            lineUpMm.Enabled = lineUp.Checked;
            lineUp.CheckedChanged += (s, a) => lineUpMm.Enabled = lineUp.Checked;
            new ToolTip().SetToolTip(lineUp,
                "Before joining: a beam on the face of the column (else the footing) it runs into, a wall on "
                + "the beam under it\n(turned when a little skewed), else on a column or the beam over it, the "
                + "ends of beams and walls on the face\nthey end on. A beam or wall is moved whole (its width "
                + "kept). Slab edges are listed, not moved. Walls with\nfinish layers are left as they are.");

            // With DialogResult OK, clicking Join closes the dialog and makes ShowDialog return
            // OK; its left edge is 600 - 224 = 376.
            Button join = new Button
            {
                Text = "Join",
                Size = new System.Drawing.Size(100, 30),
                Location = new System.Drawing.Point(ClientSize.Width - 224, 440),
                DialogResult = DialogResult.OK,
            };
            Button cancel = new Button
            {
                Text = "Cancel",
                Size = new System.Drawing.Size(100, 30),
                Location = new System.Drawing.Point(ClientSize.Width - 112, 440),
                DialogResult = DialogResult.Cancel,
            };
            // Collect runs in the Click handler before ShowDialog returns. It also runs on Enter,
            // because AcceptButton performs a click.
            join.Click += (s, a) => Collect();
            AcceptButton = join;
            CancelButton = cancel;

            // The initial checks are set before the CheckedChanged handlers are attached, so they
            // do not trigger redraws; ShowOrder is called once afterwards.
            slabCuts.Checked = order.SlabCutsBeam;
            beamCuts.Checked = !order.SlabCutsBeam;
            colFull.Checked = order.ColumnFull;
            colSoffit.Checked = !order.ColumnFull;
            fixOld.Checked = order.FixOld;
            // Switching a pair fires CheckedChanged on both of its buttons, so the preview is
            // rebuilt twice for each change.
            foreach (RadioButton rb in new[] { slabCuts, beamCuts, colSoffit, colFull })
            {
                rb.CheckedChanged += (s, a) => ShowOrder();
            }
            ShowOrder();

            Controls.AddRange(new Control[] { info, beams, cols, orderBox, fixOld,
                lineUp, lineUpMm, unit, join, cancel });
            ResumeLayout(false);
        }

        /// <summary>
        /// A throwaway JoinOrder carrying only the two radio choices is used to preview the chain
        /// without touching the caller's order. For example, a chain of three steps becomes three
        /// lines numbered "1.", "2." and "3.".
        /// </summary>
        private void ShowOrder()
        {
            JoinOrder current = new JoinOrder
            {
                SlabCutsBeam = slabCuts.Checked,
                ColumnFull = colFull.Checked,
            };
            string[] chain = current.Describe().Split(new[] { "  >  " },
                StringSplitOptions.None);
            for (int i = 0; i < chain.Length; i++)
            {
                chain[i] = (i + 1) + ".  " + chain[i];
            }
            orderText.Text = string.Join("\n", chain);
        }

        /// <summary>
        /// Copies all five controls into the caller's order; LineUpMm is stored even when lining up
        /// is off.
        /// </summary>
        private void Collect()
        {
            order.SlabCutsBeam = slabCuts.Checked;
            order.ColumnFull = colFull.Checked;
            order.FixOld = fixOld.Checked;
            order.LineUpFaces = lineUp.Checked;
            order.LineUpMm = (double)lineUpMm.Value;
        }
    }

    /// <summary>
    /// Does one run over one document. The report field is filled by Items, Pairs, Touch and Count
    /// and is returned by Run.
    /// </summary>
    internal sealed class AutoJoiner
    {
        // Twenty-five square centimetres, in square feet: two faces that touch
        // over less than this are only touching.
        private static readonly double TouchArea = 0.026909776041774303;

        private readonly Document doc;
        private readonly JoinOrder order;
        private readonly JoinReport report = new JoinReport();

        public AutoJoiner(Document document, JoinOrder joinOrder)
        {
            doc = document;
            order = joinOrder;
        }

        // One item per element worth joining. Scope is the selection; null
        // means all of it, and the flag marks which items the selection reaches.
        public List<JoinItem> Items(ICollection<ElementId> scope)
        {
            List<JoinItem> list = new List<JoinItem>();
            FilteredElementCollector collector = new FilteredElementCollector(doc)
                .WherePasses(new ElementMulticategoryFilter(JoinKinds.Searched))
                .WhereElementIsNotElementType();
            // With no scope, wanted stays null and every item counts as in scope.
            HashSet<ElementId> wanted = scope != null
                ? new HashSet<ElementId>(scope) : null;
            foreach (Element element in collector)
            {
                JoinKind kind;
                try
                {
                    // An element whose kind cannot be determined is logged to the debug output and
                    // skipped, so one bad element does not stop the collection.
                    kind = JoinKinds.Of(doc, element);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("QUADATRA: kind of " + element.Id + ": " + ex.Message);
                    continue;
                }
                if (kind == JoinKind.None)
                {
                    continue;
                }
                // Elements without a model bounding box are skipped, because the sweep in Pairs
                // works only on box corners.
                BoundingBoxXYZ box = element.get_BoundingBox(null);
                if (box == null)
                {
                    continue;
                }
                list.Add(new JoinItem
                {
                    El = element,
                    Kind = kind,
                    Min = box.Min,
                    Max = box.Max,
                    InScope = wanted == null || wanted.Contains(element.Id),
                });
            }
            return list;
        }

        // The winner of a pair, or null for masonry against masonry.
        private JoinItem First(JoinItem a, JoinItem b)
        {
            // The higher rank cuts
            int ra = order.Rank(a.Kind);
            // Ranks come from the user's order; when they differ nothing else is compared.
            int rb = order.Rank(b.Kind);
            if (ra != rb)
            {
                return ra > rb ? a : b;
            }
            // Equal ranks between two masonry elements give no winner, so such pairs are never
            // joined, and Pairs skips them before any geometry test.
            if (a.Kind == JoinKind.Masonry && b.Kind == JoinKind.Masonry)
            {
                return null;
            }
            // Two beams: the deeper one cuts, then the longer one
            if (a.Kind == JoinKind.Beam && b.Kind == JoinKind.Beam)
            {
                // Depths within 5 mm count as equal. For example, 600 against 603 mm falls through
                // to length, while 600 against 610 mm makes the deeper beam cut.
                double db = a.Depth - b.Depth;
                if (Math.Abs(db) > RevitKit.Mm(5))
                {
                    return db > 0 ? a : b;
                }
                double lb = a.Length - b.Length;
                if (Math.Abs(lb) > RevitKit.Mm(5))
                {
                    return lb > 0 ? a : b;
                }
            }
            // Two slabs: the one with the larger plan area cuts
            if (a.Kind == JoinKind.Slab && b.Kind == JoinKind.Slab)
            {
                double areaDiff = a.PlanArea - b.PlanArea;
                // Areas here are in square feet; a difference within 1E-6 counts as a tie and
                // falls through to volume.
                if (Math.Abs(areaDiff) > 1E-6)
                {
                    return areaDiff > 0 ? a : b;
                }
            }
            // Otherwise the larger volume cuts
            return a.Volume >= b.Volume ? a : b;
        }

        // Every pair of items whose boxes meet. The items are swept in the
        // order of their low corner along X, so an item is only tested against
        // the ones that start before it ends
        public List<JoinPair> Pairs(List<JoinItem> items)
        {
            List<JoinPair> pairs = new List<JoinPair>();
            // Keys of pairs already handled, so a pair is considered once across both the
            // existing-join pass and the sweep.
            HashSet<string> seen = new HashSet<string>();
            Dictionary<ElementId, JoinItem> byId = items.ToDictionary(i => i.El.Id);
            // The millimetre the boxes are grown by before the test, so an
            // element drawn a whisker clear of another is still found
            double reach = RevitKit.Mm(1);
            // The joins already made: they are not tested again, and with the
            // option set they are queued to be put the right way round
            foreach (JoinItem item in items.Where(i => i.InScope))
            {
                // Existing joins are marked in seen whatever the FixOld setting, so they are never
                // queued as new pairs.
                ICollection<ElementId> joined;
                try
                {
                    // If the joined elements of an item cannot be read, the failure is logged and
                    // that item's old joins are simply not revisited.
                    joined = JoinGeometryUtils.GetJoinedElements(doc, item.El);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine("QUADATRA: joined elements of " + item.El.Id + ": " + ex.Message);
                    continue;
                }
                foreach (ElementId id in joined)
                {
                    JoinItem other;
                    // Joins to elements that are not items, such as other categories, are ignored.
                    if (!byId.TryGetValue(id, out other))
                    {
                        continue;
                    }
                    if (!seen.Add(Key(item, other)))
                    {
                        continue;
                    }
                    JoinItem cutter = First(item, other);
                    // With FixOld off, or for masonry against masonry, an existing join is only
                    // marked as seen and left as it is.
                    if (cutter != null && order.FixOld)
                    {
                        pairs.Add(new JoinPair
                        {
                            Cutter = cutter,
                            Cut = ReferenceEquals(cutter, item) ? other : item,
                            Old = true,
                        });
                    }
                }
            }
            // Items are sorted by the X of their low corner, which lets the inner loop stop early.
            List<JoinItem> sorted = items.OrderBy(i => i.Min.X).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                JoinItem a = sorted[i];
                for (int j = i + 1; j < sorted.Count; j++)
                {
                    JoinItem b = sorted[j];
                    // Every later b starts at least this far along X, so none can overlap a. For
                    // example, with a.Max.X at 10 ft, a b starting at 10.01 ft ends the inner
                    // loop.
                    if (b.Min.X > a.Max.X + reach)
                    {
                        break;
                    }
                    // At least one item of the pair must be in scope, so a selection is paired
                    // with everything it runs into, but nothing else is paired.
                    if (!a.InScope && !b.InScope)
                    {
                        continue;
                    }
                    // The boxes, grown by the reach, must also meet along Y and along Z.
                    if (b.Min.Y > a.Max.Y + reach || a.Min.Y > b.Max.Y + reach
                        || b.Min.Z > a.Max.Z + reach || a.Min.Z > b.Max.Z + reach)
                    {
                        continue;
                    }
                    string key = Key(a, b);
                    // Pairs already joined before the run are skipped here.
                    if (seen.Contains(key))
                    {
                        continue;
                    }
                    JoinItem cutter = First(a, b);
                    // Masonry against masonry is dropped before any costly geometry test.
                    if (cutter == null)
                    {
                        continue;
                    }
                    // Overlap lengths along each axis, which can be negative within the reach. For
                    // example, X spans 0–2 ft and 2.002–4 ft give lx = -0.002.
                    double lx = Math.Min(a.Max.X, b.Max.X) - Math.Max(a.Min.X, b.Min.X);
                    double ly = Math.Min(a.Max.Y, b.Max.Y) - Math.Max(a.Min.Y, b.Min.Y);
                    double lz = Math.Min(a.Max.Z, b.Max.Z) - Math.Max(a.Min.Z, b.Min.Z);
                    // Boxes that overlap by less than the reach on some axis
                    // share no volume: when they overlap on the two other axes
                    // they may touch face to face
                    if (lx < reach || ly < reach || lz < reach)
                    {
                        // Exactly two axes with real overlap point to face-to-face contact; with
                        // fewer, the boxes meet only at an edge or a corner and the pair is
                        // dropped without being counted.
                        if (new[] { lx >= reach, ly >= reach, lz >= reach }
                                .Count(f => f) == 2)
                        {
                            Touch(a, b, cutter, key, pairs, seen, true);
                        }
                        continue;
                    }
                    bool meet;
                    try
                    {
                        // If the intersection filter throws, the pair is treated as meeting, so it
                        // goes on to the shared-volume check instead of being lost.
                        meet = new ElementIntersectsElementFilter(a.El).PassesFilter(b.El);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("QUADATRA: filter " + a.El.Id + ": " + ex.Message);
                        meet = true;
                    }
                    if (!meet)
                    {
                        // The boxes overlap but the solids do not intersect; with count false,
                        // such a pair is counted as touching only if some contact is measured or
                        // the measurement fails.
                        Touch(a, b, cutter, key, pairs, seen, false);
                        continue;
                    }
                    // A volume in common too small to count is only a touch;
                    // one that could not be measured is joined
                    double shared = JoinSolids.Shared(a.El, b.El);
                    // 0.0001 is in cubic feet. A negative result means the volume could not be
                    // measured, and the pair is then queued as a real join.
                    if (shared >= 0 && shared < 0.0001)
                    {
                        Touch(a, b, cutter, key, pairs, seen, true);
                        continue;
                    }
                    // The key is recorded only once the pair is queued.
                    seen.Add(key);
                    pairs.Add(new JoinPair
                    {
                        Cutter = cutter,
                        Cut = ReferenceEquals(cutter, a) ? b : a,
                        Old = false,
                    });
                }
            }
            return pairs;
        }

        // A pair that meets without volume in common: concrete that touches
        // over a face is queued to be joined, anything else is counted as
        // touching. Returns true when the pair was queued.
        private bool Touch(JoinItem a, JoinItem b, JoinItem first, string key,
            List<JoinPair> pairs, HashSet<string> seen, bool count)
        {
            // Masonry is never joined on contact alone.
            if (a.Kind == JoinKind.Masonry || b.Kind == JoinKind.Masonry)
            {
                if (count)
                {
                    report.Touching++;
                }
                return false;
            }
            // Contact is the touching face area in square feet; a negative value means it could
            // not be measured.
            double shared = JoinSolids.Contact(a.El, b.El);
            // Contact of at least 25 cm² queues a join flagged as a touch, which Count reports
            // separately.
            if (shared >= TouchArea)
            {
                seen.Add(key);
                pairs.Add(new JoinPair
                {
                    Cutter = first,
                    Cut = ReferenceEquals(first, a) ? b : a,
                    Old = false,
                    Touch = true,
                });
                return true;
            }
            // A pair with zero contact is counted only when the caller asked for it; any measured
            // or failed contact is always counted.
            if (count || (shared > 1E-9 || shared < 0))
            {
                report.Touching++;
                // The listed pairs stop at 200 and include only those with some contact or a
                // failed measurement.
                if (report.TouchLeft.Count < 200
                    && (shared > 1E-9 || shared < 0))
                {
                    report.TouchLeft.Add(JoinKinds.Title(a.Kind, false) + " "
                        + a.El.Id + " and " + JoinKinds.Title(b.Kind, false)
                        + " " + b.El.Id + ": " + (shared < 0
                            ? "the faces they touch over could not be measured"
                            : "they touch over "
                              + Math.Round(shared * 929.0304, 1) + " cm2 (under 25)"));
                }
            }
            return false;
        }

        private static string Key(JoinItem a, JoinItem b)
        {
            string ia = a.El.Id.ToString();
            string ib = b.El.Id.ToString();
            // Ordinal ordering gives one key for both orders of a pair. For example, ids 120 and
            // 45 give "120|45", because "1" sorts before "4".
            return string.CompareOrdinal(ia, ib) < 0 ? ia + "|" + ib : ib + "|" + ia;
        }

        // Joins the two of a pair if they are not joined yet, and makes the
        // cutter the one that cuts. 1 when a join was made, 2 when an existing
        // one was turned, 0 when both were already right.
        private int Apply(JoinPair p)
        {
            Element first = p.Cutter.El;
            Element second = p.Cut.El;
            // Whether the pair was already joined decides between a new join and a turn.
            bool joined = JoinGeometryUtils.AreElementsJoined(doc, first, second);
            if (!joined)
            {
                JoinGeometryUtils.JoinGeometry(doc, first, second);
            }
            bool cuts = JoinGeometryUtils.IsCuttingElementInJoin(doc, first, second);
            if (!cuts)
            {
                // A newly made join may also need switching, so the cutting check runs after
                // JoinGeometry as well.
                JoinGeometryUtils.SwitchJoinOrder(doc, first, second);
            }
            // A new join reports 1 even if it had to be switched; only an existing join reports 2
            // (turned) or 0 (already right).
            return joined ? (cuts ? 0 : 2) : 1;
        }

        public JoinReport Run(ICollection<ElementId> scope)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Every batch transaction commits inside this group, and Assimilate merges them into
            // one undo step.
            using (TransactionGroup group = new TransactionGroup(doc, "QUADATRA Auto Join"))
            {
                group.Start();
                // Lining up first: beams and walls whose faces sit a few
                // millimetres out of line are put on one face
                if (order.LineUpFaces)
                {
                    try
                    {
                        // Lining up sees every item in the model, and the scope is passed
                        // separately. It runs before Items(scope) below, so the boxes used for
                        // pairing reflect what was moved.
                        List<KeyValuePair<Element, JoinKind>> kinded = Items(null)
                            .Select(i => new KeyValuePair<Element, JoinKind>(i.El,
                                i.Kind)).ToList();
                        report.LinedUp = ModelLineUp.Apply(doc, kinded, scope,
                            order.LineUpMm);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("QUADATRA: line up: " + ex);
                        // A failed line-up is logged and left out of the report, and the joining
                        // still goes ahead.
                        report.LinedUp = null;
                    }
                }
                List<JoinItem> items = Items(scope);
                report.Elements = items.Count(i => i.InScope);
                List<JoinPair> pairs = Pairs(items);
                // One transaction for a batch of pairs. A batch that Revit
                // rejects as a whole is taken apart and tried pair by pair, so
                // one bad pair costs no other
                for (int start = 0; start < pairs.Count; start += 100)
                {
                    // Pairs are committed 100 at a time; for example, 250 pairs make batches of
                    // 100, 100 and 50.
                    List<JoinPair> batch = pairs.Skip(start).Take(100).ToList();
                    List<int> done;
                    if (TryBatch(batch, out done))
                    {
                        Count(batch, done);
                        continue;
                    }
                    // The batch was rolled back as a whole, so each of its pairs is retried in its
                    // own transaction and only the ones that still fail are refused.
                    foreach (JoinPair pair in batch)
                    {
                        List<JoinPair> single = new List<JoinPair> { pair };
                        List<int> alone;
                        if (TryBatch(single, out alone))
                        {
                            Count(single, alone);
                        }
                        else
                        {
                            report.Refused.Add(Name(pair));
                        }
                    }
                }
                // EndCuts.Hide returns the count the summary reports as views, and it runs inside
                // the same group so Undo takes it back too.
                report.EndCutViews = EndCuts.Hide(doc, null);
                group.Assimilate();
            }
            // The time includes lining up as well as joining.
            report.Seconds = clock.Elapsed.TotalSeconds;
            return report;
        }

        // Commits a batch and returns, for every pair, what was done with it.
        // False if Revit kept nothing: the rollback is the whole batch, and the
        // caller tries its pairs one at a time.
        private bool TryBatch(List<JoinPair> batch, out List<int> done)
        {
            done = new List<int>();
            using (Transaction trans = new Transaction(doc, "QUADATRA Auto Join"))
            {
                // sink.Count is added to the report only when the transaction commits.
                QuietWarnings sink = new QuietWarnings(true, false);
                FailureHandlingOptions options = trans.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(sink);
                // Failures are cleared after a rollback, so a failed batch does not leave them
                // behind when its pairs are retried.
                options.SetClearAfterRollback(true);
                trans.SetFailureHandlingOptions(options);
                trans.Start();
                foreach (JoinPair pair in batch)
                {
                    int outcome;
                    try
                    {
                        // An exception on one pair marks it -1 and the loop goes on, so the other
                        // pairs in the batch can still be committed.
                        outcome = Apply(pair);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("QUADATRA: join: " + ex.Message);
                        outcome = -1;
                    }
                    done.Add(outcome);
                }
                // When the commit fails, nothing from the batch is kept and the outcomes in done
                // are not counted.
                if (trans.Commit() != TransactionStatus.Committed)
                {
                    return false;
                }
                report.Warnings += sink.Count;
                return true;
            }
        }

        private void Count(List<JoinPair> batch, List<int> done)
        {
            for (int i = 0; i < batch.Count; i++)
            {
                JoinPair pair = batch[i];
                // The outcomes map as follows: 1 is a new join, 2 turned, 0 already right, and -1
                // (a thrown join) is refused.
                switch (done[i])
                {
                    case 1:
                        report.Made++;
                        if (pair.Touch)
                        {
                            report.TouchMade++;
                        }
                        // The label groups new joins by kind, such as "<cutter title> cut <cut
                        // title>", for the summary's breakdown.
                        string label = JoinKinds.Title(pair.Cutter.Kind, true)
                            + " cut " + JoinKinds.Title(pair.Cut.Kind, true);
                        int count;
                        // A missing label leaves count at 0, so the first join of a kind records
                        // 1.
                        report.ByKind.TryGetValue(label, out count);
                        report.ByKind[label] = count + 1;
                        break;
                    case 2:
                        report.Turned++;
                        break;
                    case 0:
                        report.Right++;
                        break;
                    default:
                        report.Refused.Add(Name(pair));
                        break;
                }
            }
        }

        private static string Name(JoinPair p)
        {
            // The cutter is named first, which matches the summary's advice that the one named
            // first should cut when the pair is joined by hand.
            return JoinKinds.Title(p.Cutter.Kind, false) + " " + p.Cutter.El.Id
                + " and " + JoinKinds.Title(p.Cut.Kind, false) + " " + p.Cut.El.Id;
        }
    }
}
