/*
 * Shows a modal list of plan labels and maps the user's pick back to the matching BuildRecord.
 * Choose builds the dialog, runs it against the owner window and reads the selected row index
 * before the dialog is disposed. The index only works because the list rows are added in the same
 * order as the builds list. OK, Enter and a double-click on a row all confirm; Cancel, Escape or
 * closing the window return null.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace SyteNex
{
    /// <summary>
    /// Asks which QUADATRA plan to update when the project holds more than one —
    /// double-clicking or pressing OK confirms that choice. Cancel updates nothing.
    /// </summary>
    internal sealed class BuildChoiceForm : Form
    {
        private readonly ListBox list = new ListBox();

        /// <summary>
        /// The builds list must hold at least one entry, because SelectedIndex is set to 0 below
        /// and a ListBox with no items rejects that index.
        /// </summary>
        private BuildChoiceForm(List<BuildRecord> builds)
        {
            Text = "QUADATRA update: which plan";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(720, 300);
            Font = new System.Drawing.Font("Segoe UI", 9f);

            Label prompt = new Label
            {
                Dock = DockStyle.Top,
                Height = 30,
                Padding = new Padding(8, 8, 8, 0),
                Text = "The project has more than one plan built from QUADATRA. " +
                       "Choose the one to update:"
            };

            list.Dock = DockStyle.Fill;
            list.IntegralHeight = false;
            foreach (BuildRecord build in builds)
                list.Items.Add(build.Label());
            // Preselecting the first row means pressing Enter straight away picks the first build.
            list.SelectedIndex = 0;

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
                Text = "Next", Width = 100, DialogResult = DialogResult.OK
            };
            // With right-to-left flow, the first button added sits at the far right, so Cancel
            // appears right of Next.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;

            // A double-click needs its own handler because it is not a button, so it sets the
            // result itself to act like Next.
            list.DoubleClick += (s, a) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };

            // The list is added first so that, once the top label and bottom buttons are docked,
            // it fills the remaining space.
            Controls.Add(list);
            Controls.Add(prompt);
            Controls.Add(buttons);
        }

        /// <summary>The chosen build, or null to cancel.</summary>
        public static BuildRecord Choose(List<BuildRecord> builds, IWin32Window owner)
        {
            using (BuildChoiceForm dialog = new BuildChoiceForm(builds))
            {
                // A confirmed dialog with no selected row is still treated as a cancel.
                if (dialog.ShowDialog(owner) != DialogResult.OK ||
                    dialog.list.SelectedIndex < 0)
                    return null;
                // The list index is used directly as the builds index, so both must stay in the
                // same order.
                return builds[dialog.list.SelectedIndex];
            }
        }
    }
}
