/*
 * Shows the dialog in which each QUADATRA type of a plan is given a category to build it as, along
 * with the level, offset, base point and build options. The constructor fills the grid from the
 * plan's types, and in an update from the categories in the earlier build record. It also seeds
 * the options from ImportChoices, or from the record when updating, and lays out the bottom panel.
 * Clicking Build or Next runs Collect, which reads the grid and options into the public properties
 * and saves the choices for the next import. When updating, Collect fills only CategoryOfType and
 * LineUpMm, because level, offset, base point and options come from the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Level = Autodesk.Revit.DB.Level;

namespace SyteNex
{
    /// <summary>The mapping form: each QUADATRA type, where it came from, and what to build it as.</summary>
    internal sealed class MappingForm : Form
    {
        private readonly DataGridView grid = new DataGridView();
        private readonly ComboBox levelBox = new ComboBox();
        private readonly NumericUpDown offsetBox = new NumericUpDown();
        private readonly RadioButton atOrigin = new RadioButton();
        private readonly RadioButton pickBase = new RadioButton();
        private readonly CheckBox overBeams = new CheckBox();
        private readonly CheckBox toSoffit = new CheckBox();
        private readonly CheckBox analytic = new CheckBox();
        private readonly CheckBox gridsBox = new CheckBox();
        private readonly CheckBox lineUp = new CheckBox();
        private readonly NumericUpDown lineUpMm = new NumericUpDown();
        /// <summary>
        /// Set when the plan's kind is "roof"; it picks the default level, the wording of the
        /// labels and whether the slab and column options are shown and read.
        /// </summary>
        private readonly bool roofPlan;
        private readonly bool hasGrids;
        private readonly IList<Level> levels;
        /// <summary>
        /// True whenever a build record is passed in, which turns the form into the update variant.
        /// </summary>
        private readonly bool updating;

        /// <summary>QUADATRA type name to the category it is built as.</summary>
        public Dictionary<string, string> CategoryOfType { get; private set; }
        /// <summary>
        /// These are set only in Collect, so they hold their defaults if the form is cancelled, and
        /// in an update all but CategoryOfType and LineUpMm stay at their defaults.
        /// </summary>
        public Level ChosenLevel { get; private set; }
        public double OffsetMm { get; private set; }
        public bool PickBase { get; private set; }
        public bool SlabOverBeams { get; private set; }
        public bool ColumnsToSoffit { get; private set; }
        public bool Analytical { get; private set; }
        public bool MakeGrids { get; private set; }
        /// <summary>
        /// Zero means lining up is off; otherwise the tolerance in whole millimetres, 1 to 25.
        /// </summary>
        public double LineUpMm { get; private set; }

        public MappingForm(PlanFile plan, IList<Level> levelList,
            bool canPick, BuildRecord preset = null)
        {
            levels = levelList;
            updating = preset != null;
            roofPlan = plan.Kind == "roof";
            hasGrids = plan.Grids.Count > 0;
            Text = (updating ? "QUADATRA update, " : "")
                + (roofPlan ? "QUADATRA roof plan: " : "QUADATRA foundation plan: ")
                + plan.Drawing + "  (" + plan.Elements.Count + " elements)";
            StartPosition = FormStartPosition.CenterScreen;
            // The height grows with the extra options, for example a roof plan with grids gives
            // 545 + 26 + 30 = 601, and a foundation plan without grids gives 525.
            ClientSize = new System.Drawing.Size(760, (roofPlan ? 545 : 495) + (hasGrids ? 26 : 0) + 30);
            MinimumSize = new System.Drawing.Size(640, 420);
            Font = new System.Drawing.Font("Segoe UI", 9F);

            var guide = new Label
            {
                Dock = DockStyle.Top,
                Height = 34,
                Padding = new Padding(8, 8, 8, 0),
                Text = updating
                    ? "Each type as it was built (a NEW type as QUADATRA suggests it)."
                      + " Change any row that is not right, then press Next."
                    : "QUADATRA suggested what each type is. Change any row that is not right, then press Build."
            };

            grid.Dock = DockStyle.Fill;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersVisible = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            // A cell value that is not among the combo column's items raises DataError; not
            // throwing keeps the grid usable.
            grid.DataError += (s, a) => a.ThrowException = false;

            var name = new DataGridViewTextBoxColumn { HeaderText = "QUADATRA type", ReadOnly = true, FillWeight = 22 };
            var count = new DataGridViewTextBoxColumn { HeaderText = "Count", ReadOnly = true, FillWeight = 10 };
            var build = new DataGridViewComboBoxColumn { HeaderText = "Build as", FillWeight = 34, FlatStyle = FlatStyle.Flat };
            // The combo holds titles rather than category keys, and Collect maps a title back to
            // its key; opening is added after the categories and is checked on its own in both
            // places.
            foreach (var c in Categories.All)
                build.Items.Add(Categories.Title(c));
            build.Items.Add(Categories.Title("opening"));
            var why = new DataGridViewTextBoxColumn { HeaderText = "Why", ReadOnly = true, FillWeight = 34 };
            grid.Columns.AddRange(name, count, build, why);

            // The file's types, plus any element type not in the list.
            var rows = plan.Types.ToList();
            // Element types the plan's type list lacks get a skip row counting their elements, so
            // typed elements B1, B1 and X with only B1 listed add row X with count 1; null types
            // are ignored.
            foreach (var t in plan.Elements.Select(e => e.Type).Where(t => t != null).Distinct())
            {
                if (!rows.Any(r => r.Name == t))
                    rows.Add(new PlanType { Name = t, Category = "skip",
                        Count = plan.Elements.Count(e => e.Type == t), Reason = "" });
            }
            foreach (var r in rows)
            {
                // A category that is neither known nor opening is shown as skip.
                string cat = Categories.All.Contains(r.Category) || r.Category == "opening" ? r.Category : "skip";
                string reason = r.Reason ?? "";
                if (updating)
                {
                    // An update builds a type as it was built: a row untouched in earlier builds keeps its
                    // category (so editing one type leaves every other as it was), a NEW type gets QUADATRA's.
                    if (r.Name != null && preset.Map.TryGetValue(r.Name, out var kept)
                        && (Categories.All.Contains(kept) || kept == "opening"))
                    {
                        cat = kept;
                        reason = "as built";
                    }
                    else
                    {
                        reason = "NEW type: " + reason;
                    }
                }
                // The cell value is the title so that it matches an item of the combo column.
                grid.Rows.Add(r.Name, r.Count, Categories.Title(cat), reason);
            }

            // What to build it against, and how deep.
            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true
            };
            var lb = new Label
            {
                Text = roofPlan ? "QUADATRA zero (top of the roof slabs) at level:" : "QUADATRA zero (bottom of the lowest footing) at level:",
                AutoSize = true,
                Margin = new Padding(3, 7, 3, 3)
            };
            levelBox.DropDownStyle = ComboBoxStyle.DropDownList;
            levelBox.Width = 200;
            foreach (var l in levels)
                levelBox.Items.Add(l.Name);
            // A roof plan defaults to the last level, any other plan to the first.
            levelBox.SelectedIndex = roofPlan ? levels.Count - 1 : 0;   // the roof goes on the last level

            var ob = new Label
            {
                Text = "offset (mm):",
                AutoSize = true,
                Margin = new Padding(12, 7, 3, 3)
            };
            // The offset is whole millimetres within plus or minus 100000, stepping by 50.
            offsetBox.Minimum = -100000;
            offsetBox.Maximum = 100000;
            offsetBox.DecimalPlaces = 0;
            offsetBox.Increment = 50;
            offsetBox.Width = 90;
            offsetBox.Value = 0;

            atOrigin.Text = "Base point at the project origin";
            atOrigin.AutoSize = true;
            // Without a plan view to pick in, the pick option is disabled and the project origin
            // is chosen.
            atOrigin.Checked = !canPick;
            pickBase.Text = "Pick the base point in this plan view";
            pickBase.AutoSize = true;
            pickBase.Enabled = canPick;
            pickBase.Checked = canPick;

            // A line break between the two groups of options.
            var rowBreak = new Panel { Width = 2000, Height = 1, Margin = new Padding(0) };

            // The saved choices seed the check boxes; Collect later saves what the user left.
            var prefs = ImportChoices.Load();
            overBeams.Text = "Slabs over the beams (the slab cuts the beam)";
            overBeams.AutoSize = true;
            overBeams.Checked = prefs.SlabOverBeams;
            toSoffit.Text = "Columns up to the soffit of the slab over them";
            toSoffit.AutoSize = true;
            toSoffit.Checked = prefs.ColumnsToSoffit;
            var tips = new ToolTip();
            tips.SetToolTip(overBeams,
                "Each slab runs to the middle of a beam it shares with the slab past it,"
                + " and to the outer face of a beam with no slab past it.\n"
                + "The slab cuts the beam: the beam keeps only its drop under the slab.");
            tips.SetToolTip(toSoffit,
                "The top of each column at the soffit of the slab over it; the column cuts the beams it meets.");
            analytic.Text = "Analytical model node to node (beams to the centres of the columns)";
            analytic.AutoSize = true;
            analytic.Checked = prefs.Analytical;
            tips.SetToolTip(analytic,
                "The physical beams stop at the faces of what they meet (the joins and the quantities are not changed)."
                + "\nTheir analytical lines run on to the centre of the column they meet (a tie beam into a footing: the column on it),"
                + "\nor to the axis of the beam they meet; the columns are split at the nodes of the beams.");
            if (hasGrids)
            {
                var names = plan.Grids.Select(g => g.Name).ToList();
                // The label lists at most 14 axis names, so 20 axes show "20:", the first 14
                // names, then " ...".
                gridsBox.Text = "Grids from the axes of the plan (" + names.Count + ": "
                    + string.Join(" ", names.Take(14)) + (names.Count > 14 ? " ..." : "") + ")";
                gridsBox.AutoSize = true;
                gridsBox.Checked = prefs.Grids;
                tips.SetToolTip(gridsBox,
                    "A grid for each axis the model does not have: an axis on the line of a grid of the model,"
                    + "\nor with the name of a grid of the model, is left as it is (both are in the report).\n"
                    + "Arabic letters are named A B C ... in their order, numbers as they are.\n"
                    + "The bubbles are shown at the ends the drawing has them, in this plan view.");
            }

            lineUp.Text = "Line up faces drawn under";
            lineUp.AutoSize = true;
            lineUp.Margin = new Padding(3, 5, 0, 3);
            lineUpMm.Minimum = 1;
            lineUpMm.Maximum = 25;
            lineUpMm.DecimalPlaces = 0;
            lineUpMm.Width = 48;
            // An update starts from the tolerance of the earlier build, a new import from the
            // saved one; a tolerance of zero or less falls back to LineUp.DefaultMm.
            double savedUp = updating
                ? (preset.LineUpMm > 0 ? preset.LineUpMm : LineUp.DefaultMm)
                : (prefs.LineUpMm > 0 ? prefs.LineUpMm : LineUp.DefaultMm);
            // Rounded and clamped to the box's range, so 0.4 gives 1 and 30 gives 25; Math.Round
            // rounds halves to even, so 12.5 gives 12.
            lineUpMm.Value = (decimal)Math.Max(1, Math.Min(25, Math.Round(savedUp)));
            // In an update, lining up is on only if the earlier build had a positive tolerance.
            lineUp.Checked = updating ? preset.LineUpMm > 0 : prefs.LineUp;
            lineUpMm.Enabled = lineUp.Checked;
            lineUp.CheckedChanged += (s, a) => lineUpMm.Enabled = lineUp.Checked;
            var tolLabel = new Label { Text = "mm out of line (beams on columns, walls on beams, ends, slab edges)",
                AutoSize = true, Margin = new Padding(3, 7, 3, 3) };
            tips.SetToolTip(lineUp,
                "A beam or tie beam on the face of the column (else the footing) it runs into, the plain concrete under a tie beam moved with it,"
                + "\na wall on the beam under it (turned when a little skewed), else on a column or the beam over it,"
                + "\nthe ends of beams and walls on the face they end on, the edges of slabs and openings on the beams and columns they run along."
                + "\nA beam or wall is moved whole (its width kept); one narrower or wider than what it meets, in its middle, is left there."
                + "\nThe faces of the model (an earlier plan) are lined up to as well. Each move is in the report.");

            // The OK result closes the form after the click handler, so Collect runs before the
            // caller sees OK; Cancel skips Collect.
            var ok = new Button { Text = "Build", Width = 100, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Width = 100, DialogResult = DialogResult.Cancel };
            ok.Click += (s, a) => Collect();
            AcceptButton = ok;
            CancelButton = cancel;

            // The flow panel places controls in the order they are added; the breaks set below put
            // the level row, the roof options, the analytical option, the line-up row, the grids
            // option and the base point choices each on their own line.
            bottom.Controls.AddRange(new Control[] { lb, levelBox, ob, offsetBox, rowBreak });
            if (roofPlan)
            {
                bottom.Controls.Add(overBeams);
                bottom.Controls.Add(toSoffit);
                bottom.SetFlowBreak(overBeams, true);
                bottom.SetFlowBreak(toSoffit, true);
            }
            bottom.Controls.Add(analytic);
            bottom.SetFlowBreak(analytic, true);
            bottom.Controls.Add(lineUp);
            bottom.Controls.Add(lineUpMm);
            bottom.Controls.Add(tolLabel);
            bottom.SetFlowBreak(tolLabel, true);
            if (hasGrids)
            {
                bottom.Controls.Add(gridsBox);
                bottom.SetFlowBreak(gridsBox, true);
            }
            bottom.Controls.AddRange(new Control[] { atOrigin, pickBase, ok, cancel });
            // Flow breaks can be set after the controls are added and still take effect.
            bottom.SetFlowBreak(offsetBox, true);
            bottom.SetFlowBreak(pickBase, true);

            // An update drops every control and adds back only the summary, the line-up row and
            // the buttons, which matches what Collect reads in an update.
            if (updating)
            {
                // The update is built as it was built: no level, offset or base point to pick.
                bottom.Controls.Clear();
                var made = new Label
                {
                    AutoSize = true,
                    MaximumSize = new System.Drawing.Size(720, 0),
                    Margin = new Padding(3, 3, 3, 8),
                    Text = "Built " + preset.Made
                        + (string.IsNullOrEmpty(preset.Updated) ? "" : ", updated " + preset.Updated)
                        + ". The update builds as it was built:"
                        + " QUADATRA zero at level " + preset.LevelName
                        + (Math.Abs(preset.OffsetMm) > 0.01
                           ? ", offset " + preset.OffsetMm.ToString("0",
                                System.Globalization.CultureInfo.InvariantCulture) + " mm" : "")
                        + ", the same base point"
                        + (preset.Roof
                           ? ", slabs over the beams " + (preset.SlabOverBeams ? "on" : "off")
                             + ", columns to the soffit " + (preset.ColumnsToSoffit ? "on" : "off") : "")
                        + ", analytical model " + (preset.Analytical ? "on" : "off")
                        + (hasGrids ? ", grids " + (preset.Grids ? "on" : "off") : "")
                        + "."
                };
                ok.Text = "Next";
                bottom.Controls.Add(made);
                bottom.SetFlowBreak(made, true);
                bottom.Controls.Add(lineUp);
                bottom.Controls.Add(lineUpMm);
                bottom.Controls.Add(tolLabel);
                bottom.SetFlowBreak(tolLabel, true);
                bottom.Controls.Add(ok);
                bottom.Controls.Add(cancel);
                // A fixed size replaces the one computed for the full form.
                ClientSize = new System.Drawing.Size(760, 500);
            }
            // Docking is laid out from the last added control back, so the bottom and top panels
            // take their space first and the grid fills what is left.
            Controls.Add(grid);
            Controls.Add(guide);
            Controls.Add(bottom);
        }

        private void Collect()
        {
            // With EditOnEnter, a combo still being edited has not yet committed its value; ending
            // the edit keeps the last change from being lost.
            grid.EndEdit();
            CategoryOfType = new Dictionary<string, string>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                // A null name converts to an empty string, and a repeated name keeps the category
                // of its last row.
                string name = Convert.ToString(row.Cells[0].Value);
                string title = Convert.ToString(row.Cells[2].Value);
                // A title matching no category becomes skip unless it is opening's title.
                string cat = Categories.All.FirstOrDefault(c => Categories.Title(c) == title);
                if (title == Categories.Title("opening")) cat = "opening";
                CategoryOfType[name] = cat ?? "skip";
            }
            // Zero tells the caller not to line up.
            LineUpMm = lineUp.Checked ? (double)lineUpMm.Value : 0;
            if (updating) return;   // the update builds as it was built; level, offset and base are not asked
            // A selected index of -1 is read as the first level.
            ChosenLevel = levels[Math.Max(0, levelBox.SelectedIndex)];
            OffsetMm = (double)offsetBox.Value;
            PickBase = pickBase.Checked;
            // The roof options are always off for a foundation plan, whatever the hidden check
            // boxes hold.
            SlabOverBeams = roofPlan && overBeams.Checked;
            ColumnsToSoffit = roofPlan && toSoffit.Checked;
            Analytical = analytic.Checked;
            MakeGrids = hasGrids && gridsBox.Checked;
            // The stored choices are reloaded so options this plan does not show (the roof options
            // on a foundation plan, grids with no axes) keep their saved values instead of taking
            // the hidden check boxes'.
            var keep = ImportChoices.Load();
            new ImportChoices
            {
                SlabOverBeams = roofPlan ? overBeams.Checked : keep.SlabOverBeams,
                ColumnsToSoffit = roofPlan ? toSoffit.Checked : keep.ColumnsToSoffit,
                Analytical = analytic.Checked,
                Grids = hasGrids ? gridsBox.Checked : keep.Grids,
                LineUp = lineUp.Checked,
                LineUpMm = (double)lineUpMm.Value
            }.Save();
        }
    }
}
