/*
 * Lists the Check Model findings in a grid under a header of per-check totals, with a filter list
 * and Show, Save and Close buttons. The constructor builds the controls and calls Fill. Fill
 * rebuilds the rows from the chosen subset and stores each Finding in its row's Tag. ShowRows
 * reads those Tags, then selects and zooms to the elements in Revit. Save writes every finding,
 * whatever the filter, to a CSV file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SyteNex;

/// <summary>
/// The list of the findings of Check Model. Double-click a row and the elements are
/// selected and zoomed-to.
/// </summary>
internal sealed class CheckForm : Form
{
    private readonly UIDocument uidoc;
    private readonly List<Finding> found;
    /// <summary>
    /// Replaced by Fill on each filter change; ShowRows uses its Count as the bound for row
    /// indices.
    /// </summary>
    private List<Finding> shown;
    private readonly DataGridView grid = new DataGridView();
    private readonly ComboBox filter = new ComboBox();

    public CheckForm(UIDocument ui, List<Finding> list, string scope, string viewNote)
    {
        uidoc = ui;
        found = list;
        Text = "QUADATRA Check Model: " + list.Count + " finding(s) in " + scope;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(980, 520);
        MinimumSize = new Size(700, 360);
        Font = new Font("Segoe UI", 9F);

        // The totals lead the form, so the checker sees the shape of the findings first.
        var totals = new StringBuilder();
        // GroupBy keeps the order in which each check first appears, so these totals and the
        // filter items share one order.
        foreach (var group in list.GroupBy(f => f.Check))
            totals.Append(group.Count()).Append("  ").Append(group.Key).Append("     ");
        var head = new Label
        {
            Dock = DockStyle.Top,
            Height = 52,
            Padding = new Padding(8, 6, 8, 0),
            Text = totals.ToString().TrimEnd() + "\n" +
                   (viewNote ?? "In red in the 3D view QUADATRA Check. Double-click a row (or Show) to select its elements and zoom to them."),
        };

        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = true;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Columns.Add("check", "Check");
        grid.Columns.Add("element", "Element");
        grid.Columns.Add("id", "Revit id");
        grid.Columns.Add("handle", "QUADATRA (AutoCAD handle)");
        grid.Columns.Add("detail", "What");
        grid.Columns[0].FillWeight = 24;
        grid.Columns[1].FillWeight = 34;
        grid.Columns[2].FillWeight = 10;
        grid.Columns[3].FillWeight = 14;
        grid.Columns[4].FillWeight = 30;
        // A header double-click gives RowIndex -1 and is ignored. Otherwise every selected row is
        // shown, not only the clicked one.
        grid.CellDoubleClick += (s, a) => { if (a.RowIndex >= 0) ShowRows(); };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8), FlowDirection = FlowDirection.LeftToRight };
        filter.DropDownStyle = ComboBoxStyle.DropDownList;
        filter.Width = 330;
        filter.Items.Add("All (" + list.Count + ")");
        foreach (var group in list.GroupBy(f => f.Check)) filter.Items.Add(group.Key);
        filter.SelectedIndex = 0;
        filter.SelectedIndexChanged += (s, a) => Fill();

        var show = new Button { Text = "Show", Width = 90 };
        show.Click += (s, a) => ShowRows();
        var save = new Button { Text = "Save the list", Width = 110 };
        save.Click += (s, a) => Save();
        var close = new Button { Text = "Close", Width = 90, DialogResult = DialogResult.Cancel };
        // Escape presses this button.
        CancelButton = close;
        bar.Controls.AddRange(new Control[] { filter, show, save, close });

        // Docked controls added later are laid out first, so the grid, added first, fills the
        // space left between the header and the bar.
        Controls.Add(grid);
        Controls.Add(head);
        Controls.Add(bar);
        Fill();
    }

    private void Fill()
    {
        // Index 0 is the "All (n)" item, so null means no filter. Any other item is a check name
        // that is matched exactly against f.Check.
        var only = filter.SelectedIndex > 0 ? Convert.ToString(filter.SelectedItem) : null;
        shown = found.Where(f => only == null || f.Check == only).ToList();
        grid.Rows.Clear();
        foreach (var f in shown)
        {
            // When Other is set, the id column holds both ids joined by a comma, as in "1234,
            // 5678".
            var index = grid.Rows.Add(f.Check, f.Element, ModelKit.Num(f.Id) + (f.Other != null ? ", " + ModelKit.Num(f.Other) : ""), f.Handles, f.Detail);
            // The Tag carries the Finding, so ShowRows reads it from the row and not through an
            // index into shown.
            grid.Rows[index].Tag = f;
        }
    }

    private void ShowRows()
    {
        var ids = new List<ElementId>();
        foreach (DataGridViewRow row in grid.SelectedRows)
        {
            if (row.Index < 0 || row.Index >= shown.Count) continue;
            if (!(row.Tag is Finding f)) continue;
            ids.Add(f.Id);
            if (f.Other != null) ids.Add(f.Other);
        }
        // Distinct drops an element named by two findings. Ids whose element is no longer in the
        // document are removed, and if none remain nothing is selected.
        ids = ids.Distinct().Where(id => uidoc.Document.GetElement(id) != null).ToList();
        if (ids.Count == 0) return;
        try
        {
            // The selection is set before the zoom, and any exception from these three calls is
            // reported in a message box.
            uidoc.Selection.SetElementIds(ids);
            uidoc.ShowElements(ids);
            uidoc.RefreshActiveView();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "It cannot be shown in this view (" + ex.Message + ").", "QUADATRA");
        }
    }

    private void Save()
    {
        using var dialog = new SaveFileDialog();
        dialog.Title = "Save the findings of Check Model";
        dialog.Filter = "CSV (Excel) (*.csv)|*.csv";
        // The suggested name is the project name passed through Safe, plus "-check.csv".
        dialog.FileName = QuantitiesCommand.Safe(QuantitiesCommand.ProjectName(uidoc.Document)) + "-check.csv";
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("Check,Element,Revit id,Other id,QUADATRA (AutoCAD handle),What");
            // This loops over found, not shown, so the file holds all findings even when the grid
            // is filtered.
            foreach (var f in found)
                sb.AppendLine(string.Join(",", new[]
                {
                    Csv(f.Check), Csv(f.Element), ModelKit.Num(f.Id).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    f.Other != null ? ModelKit.Num(f.Other).ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                    Csv(f.Handles), Csv(f.Detail),
                }));
            // UTF8Encoding(true) writes a byte order mark, which lets Excel read the file as
            // UTF-8.
            File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The list could not be saved (" + ex.Message + ").", "QUADATRA");
        }
    }

    private static string Csv(string s)
    {
        s = s ?? "";
        // Null becomes empty. A value with a comma, quote or line break is wrapped in quotes with
        // inner quotes doubled, so a "b", c becomes "a ""b"", c".
        return s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
