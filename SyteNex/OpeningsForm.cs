/*
 * Shows a dialog that counts the walls' openings by kind and lets the user choose, for doors and
 * for windows, either nothing, one of the project's usable families, or a family file found with
 * Browse. The constructor builds both rows through Row, which fills each drop-down and preselects
 * the remembered family. AddFile puts a browsed file into a list. Pressing Turn, or Enter, runs
 * Collect before the modal dialog closes with OK, so Result is set by the time ShowDialog returns;
 * Cancel or Escape leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace SyteNex
{
    /// <summary>
    /// Asks which door family and which window family the openings become: one of the usable
    /// families of the project, or a family file (.rfa) to load. The families the project
    /// remembers are chosen first. Cancel changes nothing.
    /// </summary>
    internal sealed class OpeningsForm : Form
    {
        /// <summary>A family of the project, or the path of a family file to load; neither is "none".</summary>
        internal sealed class Pick
        {
            /// <summary>
            /// A real choice has exactly one of Family and Path set; a Pick with both empty is the
            /// "none" entry that starts each list.
            /// </summary>
            public Family Family;
            public string Path;

            public override string ToString()
            {
                if (Family != null) return Family.Name;
                // A file Pick shows its file name and then its full path, so a path lib\Door.rfa
                // shows as "Door.rfa  (lib\Door.rfa)".
                if (!string.IsNullOrEmpty(Path)) return System.IO.Path.GetFileName(Path) + "  (" + Path + ")";
                return "(none: leave them as openings)";
            }
        }

        /// <summary>What the user chose.</summary>
        internal sealed class Choice
        {
            /// <summary>
            /// Null means openings of that kind are left as they are: Collect turns the "none"
            /// entry into null.
            /// </summary>
            public Pick Door;
            public Pick Window;
            /// <summary>Build the doors and windows of this project with these families from now on.</summary>
            public bool Keep;
        }

        /// <summary>
        /// Row fills these controls and Collect reads them.
        /// </summary>
        private readonly ComboBox doorBox = new ComboBox();
        private readonly ComboBox windowBox = new ComboBox();
        private readonly CheckBox keep = new CheckBox();

        /// <summary>The choice, once OK is pressed.</summary>
        public Choice Result { get; private set; }

        public OpeningsForm(Document doc, List<OpeningsCommand.Hole> holes, bool selection)
        {
            Text = OpeningsCommand.Title;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(640, 270);
            MinimumSize = new System.Drawing.Size(520, 300);
            Font = new System.Drawing.Font("Segoe UI", 9f);

            // Only holes with no Why can be turned, and they are split by their Door flag; the
            // rest are counted apart, and their distinct reasons go into the prompt. With five
            // holes, one of which has a Why, doors plus windows is four and left is one.
            int doors = holes.Count(h => h.Why == null && h.Door);
            int windows = holes.Count(h => h.Why == null && !h.Door);
            int left = holes.Count(h => h.Why != null);
            Label prompt = new Label
            {
                Dock = DockStyle.Top,
                Height = 74,
                Padding = new Padding(8, 8, 8, 0),
                Text = holes.Count + " opening(s) in walls " + (selection ? "of the selection" : "in the model") + ": "
                       + doors + " door(s) (the bottom within " + OpeningsCommand.DoorSillMm + " mm of the wall's base) and "
                       + windows + " window(s)"
                       + (left > 0 ? "; " + left + " cannot be turned (" + string.Join(", ", holes.Where(h => h.Why != null)
                           .Select(h => h.Why).Distinct()) + ")" : "") + ".\n"
                       + "Choose the family each becomes, of the same width, height and sill, in the same wall:"
            };

            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 80,
                Padding = new Padding(8, 0, 8, 0),
                ColumnCount = 3,
                RowCount = 2
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            // The last argument tells Row whether any opening of that kind can be turned, which
            // decides whether a family is preselected when none is remembered.
            Row(table, 0, "Doors:", doorBox, doc, true, doors > 0);
            Row(table, 1, "Windows:", windowBox, doc, false, windows > 0);

            keep.Text = "Build the doors and windows of this project with these families (Plan and Update from QUADATRA)";
            keep.Dock = DockStyle.Top;
            keep.Height = 30;
            keep.Padding = new Padding(12, 0, 8, 0);
            keep.Checked = true;

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.RightToLeft
            };
            Button cancel = new Button
            {
                Text = "Cancel", Width = 100, DialogResult = DialogResult.Cancel
            };
            Button ok = new Button
            {
                Text = "Turn", Width = 100, DialogResult = DialogResult.OK
            };
            // Collect runs in the Click handler, before the form closes on the button's
            // DialogResult. AcceptButton sends Enter through the same click, while Cancel and
            // Escape never set Result.
            ok.Click += (s, a) => Collect();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;

            // Docked controls are laid out from the last added to the first. This order puts the
            // buttons at the bottom and stacks the prompt, the table and the check box from the
            // top down, so reordering these lines rearranges the form.
            Controls.Add(keep);
            Controls.Add(table);
            Controls.Add(prompt);
            Controls.Add(buttons);
        }

        /// <summary>A label, the list of the usable families (the remembered one chosen) and a Browse button.</summary>
        private void Row(TableLayoutPanel table, int row, string title, ComboBox box, Document doc, bool door, bool wanted)
        {
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            Label label = new Label { Text = title, AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Dock = DockStyle.Fill;
            box.Margin = new Padding(3, 4, 3, 3);
            // Index 0 is always the empty Pick, so SelectedIndex 0 means "none".
            box.Items.Add(new Pick());
            Family chosen = null;
            // If reading the remembered family fails, the failure is swallowed and the list
            // preselects as if nothing were remembered.
            try { chosen = PlanStore.ChosenFamily(doc, door); } catch { }
            int pick = 0;
            foreach (Family f in TypeMaker.UsableFamilies(doc, door))
            {
                box.Items.Add(new Pick { Family = f });
                // Families are matched by element Id, and pick becomes the index the family just
                // got, counting the none entry at 0.
                if (chosen != null && f.Id.Equals(chosen.Id)) pick = box.Items.Count - 1;
            }
            // with nothing remembered, the first family, when there are openings of the kind
            if (pick == 0 && wanted && box.Items.Count > 1) pick = 1;
            // Example: with no remembered family, three usable families and two door holes, pick
            // is 1, the first family; with no door holes it stays 0, "none".
            box.SelectedIndex = pick;

            Button browse = new Button { Text = "Browse...", Width = 100, Margin = new Padding(3, 3, 3, 3) };
            browse.Click += (s, a) =>
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = door ? "A door family" : "A window family";
                    dlg.Filter = "Revit family (*.rfa)|*.rfa";
                    dlg.CheckFileExists = true;
                    // Closing the file dialog without a file leaves the list and its selection
                    // unchanged.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    AddFile(box, dlg.FileName);
                }
            };
            table.Controls.Add(label, 0, row);
            table.Controls.Add(box, 1, row);
            table.Controls.Add(browse, 2, row);
        }

        /// <summary>Adds a family file to the list (once) and chooses it.</summary>
        private static void AddFile(ComboBox box, string path)
        {
            foreach (object item in box.Items)
            {
                // Paths are compared without regard to case, so browsing the same file twice
                // selects the existing entry instead of adding another. Family entries have a null
                // Path and never match.
                if (item is Pick p && string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase))
                {
                    box.SelectedItem = item;
                    return;
                }
            }
            // Items.Add returns the new item's index, which is selected at once.
            box.SelectedIndex = box.Items.Add(new Pick { Path = path });
        }

        private void Collect()
        {
            Pick door = doorBox.SelectedItem as Pick;
            Pick window = windowBox.SelectedItem as Pick;
            // An entry with neither a Family nor a Path, the "none" one, is stored as null, so
            // Door or Window is null exactly when the user chose none.
            Result = new Choice
            {
                Door = door != null && (door.Family != null || !string.IsNullOrEmpty(door.Path)) ? door : null,
                Window = window != null && (window.Family != null || !string.IsNullOrEmpty(window.Path)) ? window : null,
                Keep = keep.Checked
            };
        }
    }
}
