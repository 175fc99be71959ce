/*
 * Runs the add-in's model commands end to end on small Revit documents and checks the rules behind
 * them. Each job test builds its model in committed transactions (Tx, Column, Beam, Wall, Hole) or
 * by running ImportCommand on a JSON plan. It then runs a command through CommandDialogs.Run,
 * which executes it on an STA thread while a WinForms timer answers the command's dialogs from a
 * queue, in order. The test reads the outcome back from the document, from TaskDialog.Shown, from
 * a saved CSV, or from an xlsx that Workbook unzips into one cell map per sheet. The class points
 * XDG_CONFIG_HOME at its own temp folder and restores it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using SyteNex;
using Xunit;
using WinForms = System.Windows.Forms;

/// <summary>
/// Parallel runs are turned off because the tests change the process-wide XDG_CONFIG_HOME and fill
/// static queues (TaskDialog.Answers, Selection.PickAnswers). Run side by side, one test could
/// consume another test's answers.
/// </summary>
[CollectionDefinition("SyteNex commands", DisableParallelization = true)]
public class SyteNexCommandCollection { }

/// <summary>
/// The five commands of the QUADATRA tab that work on a model already built (Auto Join, Check Model, Quantities to
/// Excel, Color by Type, Doors and Windows), each run as its button runs it on a small model in the Revit stand-in,
/// its dialogs answered from a timer; then the rules they rest on.
/// </summary>
[Collection("SyteNex commands")]
public class SyteNexCommandTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance of the class for each fact, so each fact gets a folder of its
    /// own, and Dispose deletes it.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "sytenex-cmd-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so that Dispose can restore it. If the variable was unset this is null, and setting it
    /// back to null removes it again.
    /// </summary>
    readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SyteNexCommandTests()
    {
        // Only the temp folder itself is created here. The config subfolder under it is left for
        // the command that writes there.
        Directory.CreateDirectory(temp);
        // %AppData% (where Auto Join keeps who cuts whom) in the test's own folder
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
        // Drops answers left over from an earlier test so that none of them replies to this test's
        // first dialog.
        TaskDialog.Answers.Clear();
    }

    public void Dispose()
    {
        // Put back first, so the next test starts with the variable the process had before this
        // one.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
        TaskDialog.Answers.Clear();
        // A deletion that throws IOException is ignored, so cleanup never turns a passed test into
        // a failure. Any other exception still propagates.
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    // ------------------------------------------------------------------ the model

    static double Mm(double mm) => mm / 304.8;
    /// <summary>
    /// Coordinates are given in millimetres and converted to Revit's feet through Mm (304.8 mm to a
    /// foot). For example, P(1500, 0) gives X ≈ 4.921 ft, and Z defaults to 0.
    /// </summary>
    static XYZ P(double x, double y, double z = 0) => new XYZ(Mm(x), Mm(y), Mm(z));

    /// <summary>
    /// A fresh project for each call. The empty template path is passed as given.
    /// </summary>
    static Document NewProject() => new Autodesk.Revit.ApplicationServices.Application().NewProjectDocument("");

    /// <summary>
    /// First throws when no level has that name. The helpers below rely on the new project having
    /// "Level 1" and "Level 2".
    /// </summary>
    static Level Level(Document doc, string name) =>
        new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == name);

    /// <summary>
    /// Returns the first symbol whose family name matches, whatever its type name.
    /// </summary>
    static FamilySymbol Symbol(Document doc, string family) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.FamilyName == family);

    /// <summary>
    /// Wraps each piece of model building in its own transaction and asserts that it committed. A
    /// failed commit therefore fails the test where the model is built, not at a later assertion.
    /// </summary>
    static T Tx<T>(Document doc, Func<T> make)
    {
        using (var t = new Transaction(doc, "test model"))
        {
            t.Start();
            // make runs between Start and Commit, so any element it creates belongs to this
            // transaction.
            T made = make();
            Assert.Equal(TransactionStatus.Committed, t.Commit());
            return made;
        }
    }

    /// <summary>A column 300 x 450 from Level 1 up to Level 2 (4000 mm).</summary>
    static FamilyInstance Column(Document doc, double x, double y) => Tx(doc, () =>
    {
        // A symbol has to be active before an instance of it is placed, and activation is done
        // inside the same transaction.
        FamilySymbol s = Symbol(doc, "M_Concrete-Rectangular-Column");
        if (!s.IsActive) s.Activate();
        return doc.Create.NewFamilyInstance(P(x, y), s, Level(doc, "Level 1"), StructuralType.Column);
    });

    /// <summary>A beam 300 x 600 with its top at the given height.</summary>
    static FamilyInstance Beam(Document doc, XYZ a, XYZ b) => Tx(doc, () =>
    {
        // The beam is hosted on Level 2, and its line is given in absolute coordinates.
        FamilySymbol s = Symbol(doc, "M_Concrete-Rectangular Beam");
        if (!s.IsActive) s.Activate();
        return doc.Create.NewFamilyInstance(Line.CreateBound(a, b), s, Level(doc, "Level 2"), StructuralType.Beam);
    });

    /// <summary>
    /// Height and base offset are taken in millimetres. The two false arguments are Wall.Create's
    /// flip and structural flags. The wall type is looked up by exact name and always sits on Level
    /// 1.
    /// </summary>
    static Wall Wall(Document doc, string type, XYZ a, XYZ b, double heightMm, double baseOffsetMm = 0) => Tx(doc, () =>
    {
        WallType wt = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().First(t => t.Name == type);
        return Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(a, b), wt.Id, Level(doc, "Level 1").Id, Mm(heightMm), Mm(baseOffsetMm), false, false);
    });

    /// <summary>
    /// NewOpening cuts a rectangular hole in the wall between the two corner points a and b.
    /// </summary>
    static Opening Hole(Document doc, Wall wall, XYZ a, XYZ b) => Tx(doc, () => doc.Create.NewOpening(wall, a, b));

    /// <summary>
    /// The command reads its document through ActiveUIDocument, so the document under test is set
    /// there.
    /// </summary>
    static ExternalCommandData Data(Document doc) =>
        new ExternalCommandData(new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) });

    /// <summary>
    /// The message the command may set is discarded, and an empty element set is passed.
    /// </summary>
    static Result Run(IExternalCommand command, Document doc)
    {
        string message = "";
        return command.Execute(Data(doc), ref message, new ElementSet());
    }

    /// <summary>Two footings F1, a column C1 on one and a column C2 on the other, a tie beam TB1 between them.</summary>
    const string TwoColumns = @"{
      'Format': 'QS2REVIT', 'Version': '1', 'Drawing': 'T-01.dwg', 'Kind': 'foundation', 'Units': 'mm',
      'Types': [ { 'Name': 'F1', 'Category': 'rc_footing', 'Count': 2 }, { 'Name': 'C1', 'Category': 'column', 'Count': 1 },
                 { 'Name': 'C2', 'Category': 'column', 'Count': 1 }, { 'Name': 'TB1', 'Category': 'tie_beam', 'Count': 1 } ],
      'Elements': [
        { 'Id': '1A0', 'Type': 'F1', 'Shape': 'rect', 'Rect': [0, 0, 1500, 1500, 0], 'Height': 500, 'Bottom': 0, 'Top': 500 },
        { 'Id': '1A1', 'Type': 'F1', 'Shape': 'rect', 'Rect': [5000, 0, 1500, 1500, 0], 'Height': 500, 'Bottom': 0, 'Top': 500 },
        { 'Id': '1B0', 'Type': 'C1', 'Shape': 'rect', 'Rect': [0, 0, 400, 400, 0], 'Height': 3500, 'Bottom': 500, 'Top': 4000, 'In': '1A0' },
        { 'Id': '1B1', 'Type': 'C2', 'Shape': 'rect', 'Rect': [5000, 0, 300, 600, 0], 'Height': 3500, 'Bottom': 500, 'Top': 4000, 'In': '1A1' },
        { 'Id': '1C0', 'Type': 'TB1', 'Shape': 'rect', 'Rect': [2500, 0, 3500, 300, 0], 'Width': 300, 'Height': 500, 'Bottom': 0, 'Top': 500 } ] }";

    /// <summary>A project built from the plan by Plan from QUADATRA, its file chosen and Build pressed, the base
    /// point at the origin.</summary>
    Document Built(string json)
    {
        // The same file name is used on each call and overwritten. Each fact has its own temp
        // folder, so tests do not share it.
        string plan = Path.Combine(temp, "plan.json");
        // Plans are written with single quotes inside the verbatim strings and turned into JSON
        // quotes here, so no value in a plan may contain an apostrophe.
        File.WriteAllText(plan, json.Replace('\'', '"'));
        Document doc = NewProject();
        // The import asks for a point, and the one XYZ.Zero queued here answers it as the base
        // point. The queue is cleared in finally so that a point left unused cannot reach a later
        // test.
        Autodesk.Revit.UI.Selection.Selection.PickAnswers.Clear();
        Autodesk.Revit.UI.Selection.Selection.PickAnswers.Enqueue(XYZ.Zero);
        try
        {
            // The answers are used in the order given: the file dialog first, then Build on the
            // mapping form.
            Result r = CommandDialogs.Run(() => Run(new ImportCommand(), doc), CommandDialogs.FileName(plan), CommandDialogs.Press<MappingForm>("Build"));
            Assert.Equal(Result.Succeeded, r);
        }
        finally { Autodesk.Revit.UI.Selection.Selection.PickAnswers.Clear(); }
        return doc;
    }

    /// <summary>Each sheet of a workbook by its name: each cell by its reference, its number, text or "=formula".</summary>
    static Dictionary<string, Dictionary<string, string>> Workbook(string path)
    {
        // The SpreadsheetML main namespace. Every element name looked up below is qualified with
        // it.
        XNamespace m = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var book = new Dictionary<string, Dictionary<string, string>>();
        using (ZipArchive zip = ZipFile.OpenRead(path))
        {
            // Sheet names come in workbook order, and the i-th name is read from part
            // sheet{i+1}.xml. This matches files whose parts are numbered that way, as
            // XlsxWriter's are in the last test.
            var names = XDocument.Load(zip.GetEntry("xl/workbook.xml").Open()).Descendants(m + "sheet").Select(x => (string)x.Attribute("name")).ToList();
            for (int i = 0; i < names.Count; i++)
            {
                var cells = new Dictionary<string, string>();
                foreach (XElement c in XDocument.Load(zip.GetEntry("xl/worksheets/sheet" + (i + 1) + ".xml").Open()).Descendants(m + "c"))
                {
                    // f holds a formula, v a stored value, and is an inline string.
                    XElement f = c.Element(m + "f"), v = c.Element(m + "v"), t = c.Element(m + "is");
                    // A cell with none of the three (style only) is skipped. A formula wins over a
                    // value and a value over inline text, and the formula gets a leading "=". For
                    // example, <f>SUM(G3:G4)</f> in G5 is stored as "=SUM(G3:G4)".
                    if (f != null || v != null || t != null)
                        cells[(string)c.Attribute("r")] = f != null ? "=" + f.Value : v != null ? v.Value : t.Value;
                }
                // Keyed by sheet name, so a repeated name would keep only the later sheet.
                book[names[i]] = cells;
            }
        }
        return book;
    }

    // ------------------------------------------------------------------ the jobs

    [Fact]
    public void AutoJoinJoinsABeamAndAColumnThatShareConcreteAndNotAWallThatOnlyTouches()
    {
        Document doc = NewProject();
        FamilyInstance column = Column(doc, 0, 0);
        // The column stands at the origin from Level 1 up 4000 mm, and the beam runs at 4000 mm
        // from the origin to x = 5000. Its first end therefore lies inside the column's top.
        FamilyInstance beam = Beam(doc, P(0, 0, 4000), P(5000, 0, 4000));   // its end in the column's head
        // The second column stands 10000 mm away. The wall starts 150 mm from its centre and only
        // touches it.
        FamilyInstance other = Column(doc, 10000, 0);
        Wall wall = Wall(doc, "Brick - 250mm", P(10150, 0), P(13000, 0), 3000); // against the column's face

        // The only dialog is the Auto Join form, and pressing Join starts the work.
        Result r = CommandDialogs.Run(() => Run(new AutoJoinCommand(), doc), CommandDialogs.Press<AutoJoinForm>("Join"));

        Assert.Equal(Result.Succeeded, r);
        Assert.True(JoinGeometryUtils.AreElementsJoined(doc, column, beam));
        // IsCuttingElementInJoin(doc, column, beam) being true means the column is the one that
        // cuts.
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, column, beam));   // columns cut beams unless told otherwise
        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, other, wall));
        // Last takes the most recent report with that title and throws if none was shown.
        string report = TaskDialog.Shown.Last(s => s.Contains("QUADATRA Auto Join"));
        Assert.Contains("1 join(s) made", report);
        Assert.Contains("1  columns cut beams / tie beams", report);
        Assert.Contains("1 pair(s) that only touch", report);
        // who cuts whom is kept for the next run
        Assert.True(File.Exists(Path.Combine(temp, "config", "SyteNex", "AutoJoin.txt")));
    }

    [Fact]
    public void DoorsAndWindowsTurnAFloorLevelOpeningIntoADoorAndAHigherOneIntoAWindow()
    {
        Document doc = NewProject();
        Wall wall = Wall(doc, "Generic - 200mm", P(0, 0), P(6000, 0), 3000);
        // Spans x 1000 to 1900 and z 0 to 2100: 900 wide, 2100 high, its bottom on the floor.
        Opening low = Hole(doc, wall, P(1000, 0, 0), P(1900, 0, 2100));
        // Spans x 3000 to 4200 and z 900 to 2100: 1200 by 1200, its bottom 900 mm above the floor.
        Opening high = Hole(doc, wall, P(3000, 0, 900), P(4200, 0, 2100));

        // Pressing Turn on the openings form is the only answer needed.
        Result r = CommandDialogs.Run(() => Run(new OpeningsCommand(), doc), CommandDialogs.Press<OpeningsForm>("Turn"));

        Assert.Equal(Result.Succeeded, r);
        // Every wall opening is gone once it has been replaced by a family instance.
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Opening)).ToElements());
        // Only instances hosted by the test wall are counted.
        var made = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(f => f.Host?.Id == wall.Id).ToList();
        FamilyInstance door = Assert.Single(made, f => f.Symbol.FamilyName == "M_Single-Flush");
        FamilyInstance window = Assert.Single(made, f => f.Symbol.FamilyName == "M_Fixed");
        // Type names are built from each opening's width and height in millimetres.
        Assert.Equal("Door 900x2100", door.Symbol.Name);
        Assert.Equal("Window 1200x1200", window.Symbol.Name);
        // 1450 is the middle of 1000 and 1900. The origin is read in feet and multiplied back into
        // millimetres.
        Assert.Equal(1450, door.GetTransform().Origin.X * 304.8, 3);
        // The window's sill is the bottom of its opening, 900 mm.
        Assert.Equal(900, window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM).AsDouble() * 304.8, 3);
        // the families chosen are the project's from now on
        Assert.Equal(door.Symbol.Family.Id, PlanStore.ChosenFamily(doc, true).Id);
        // The count covers both the door and the window.
        Assert.Contains("2 opening(s) turned into doors and windows", TaskDialog.Shown.Last(s => s.Contains(OpeningsCommand.Title)));
    }

    [Fact]
    public void CheckModelFindsAColumnWithNothingUnderItAndSavesTheList()
    {
        Document doc = NewProject();
        // A rectangular footing at the origin on Level 1, placed under the first column.
        FamilyInstance footing = Tx(doc, () =>
        {
            FamilySymbol s = Symbol(doc, "M_Footing-Rectangular");
            if (!s.IsActive) s.Activate();
            return doc.Create.NewFamilyInstance(P(0, 0), s, Level(doc, "Level 1"), StructuralType.Footing);
        });
        FamilyInstance onFooting = Column(doc, 0, 0);
        // This column stands 6000 mm away with no footing under it.
        FamilyInstance inAir = Column(doc, 6000, 0);
        string csv = Path.Combine(temp, "Project-check.csv");

        // Three answers in this order: Save the list, the file dialog, then Close. The timer only
        // tries the answer at the head of the queue, so a different order would stall.
        Result r = CommandDialogs.Run(() => Run(new CheckCommand(), doc),
            CommandDialogs.Press<CheckForm>("Save the list"), CommandDialogs.FileName(csv), CommandDialogs.Press<CheckForm>("Close"));

        Assert.Equal(Result.Succeeded, r);
        string[] lines = File.ReadAllLines(csv);
        // The header is compared after trimming a leading U+FEFF, so a byte-order mark at the
        // start of the file does not matter.
        Assert.Equal("Check,Element,Revit id,Other id,QUADATRA (AutoCAD handle),What", lines[0].TrimStart('\uFEFF'));
        // Exactly one line reports this check, and it must name the floating column's id between
        // commas.
        string column = Assert.Single(lines, l => l.StartsWith("Column or wall with nothing under it,", StringComparison.Ordinal));
        Assert.Contains("," + inAir.Id.Value + ",", column);
        Assert.Contains("nothing under its bottom (level 0 mm)", column);
        // The footing is reported in its own right, as having nothing under it.
        Assert.Contains(lines, l => l.StartsWith("RC footing or raft with nothing under it (no PC),", StringComparison.Ordinal) && l.Contains("," + footing.Id.Value + ","));
        // The column on the footing appears in no line.
        Assert.DoesNotContain(lines, l => l.Contains("," + onFooting.Id.Value + ","));

        // the 3D view of the check: red where something was found, faded elsewhere
        View3D view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().Single(v => v.Name == CheckCommand.ViewName);
        // Elements that were found get a red projection line colour in the check's 3D view.
        Color red = view.GetElementOverrides(inAir.Id).ProjectionLineColorValue;
        Assert.Equal((220, 30, 30), (red.Red, red.Green, red.Blue));
        // Elements that were not found are halftoned in that view.
        Assert.True(view.GetElementOverrides(onFooting.Id).Halftoned);
    }

    [Fact]
    public void QuantitiesWriteAWorkbookOfTheCountsAndVolumesAndTheDrawingAgainstTheModel()
    {
        Document doc = Built(TwoColumns);
        string path = Path.Combine(temp, "Project-quantities.xlsx");
        // Queued before the run. The task dialog that ends the command takes it.
        TaskDialog.Answers.Enqueue(TaskDialogResult.CommandLink2);   // "Close", not "Open the file"

        // The save dialog is the only form to answer.
        Result r = CommandDialogs.Run(() => Run(new QuantitiesCommand(), doc), CommandDialogs.FileName(path));

        Assert.Equal(Result.Succeeded, r);
        Dictionary<string, Dictionary<string, string>> book = Workbook(path);
        // The sheet names must be in this order.
        Assert.Equal(new[] { "Summary", "Elements", "QUADATRA vs Revit" }, book.Keys);

        Dictionary<string, string> summary = book["Summary"];
        // Row finds the one cell in column col whose value passes test and returns its row number
        // as text. The digit check stops "B" from matching keys such as "BA7". Single throws on no
        // match or on more than one. For example, key "B7" with value "F1 ..." gives "7".
        string Row(Dictionary<string, string> sheet, string col, Func<string, bool> test) =>
            sheet.Where(kv => kv.Key.StartsWith(col, StringComparison.Ordinal) && char.IsDigit(kv.Key[col.Length]) && test(kv.Value))
                 .Select(kv => kv.Key.Substring(col.Length)).Single();
        string footings = Row(summary, "B", v => v.StartsWith("F1", StringComparison.Ordinal));
        Assert.Equal("Reinforced footing (RC)", summary["A" + footings]);
        // D is the count and G the volume in m³. For the two F1 footings: 2 × 1.5 × 1.5 × 0.5 =
        // 2.25.
        Assert.Equal("2", summary["D" + footings]);
        Assert.Equal(2.25, double.Parse(summary["G" + footings], System.Globalization.CultureInfo.InvariantCulture), 3);
        string c2 = Row(summary, "B", v => v.StartsWith("C2", StringComparison.Ordinal));
        Assert.Equal("1", summary["D" + c2]);
        // C2 is 300 × 600 and 3500 high: 0.3 × 0.6 × 3.5 = 0.63 m³.
        Assert.Equal(0.63, double.Parse(summary["G" + c2], System.Globalization.CultureInfo.InvariantCulture), 3);
        string total = Row(summary, "A", v => v == "Total Reinforced footing (RC)");
        // The group total is a SUM formula over the group's rows, and here the group has a single
        // row.
        Assert.Equal("=SUM(G" + footings + ":G" + footings + ")", summary["G" + total]);

        Assert.Equal(6, book["Elements"].Keys.Count(k => k.StartsWith("I", StringComparison.Ordinal)));   // the header and five elements

        Dictionary<string, string> vs = book["QUADATRA vs Revit"];
        string f1 = Row(vs, "A", v => v == "F1");
        // C is the count in the plan, D the count in the model, E a formula for their difference,
        // and G the volume.
        Assert.Equal(("2", "2"), (vs["C" + f1], vs["D" + f1]));                // in the drawing, in Revit
        Assert.Equal("=C" + f1 + "-D" + f1, vs["E" + f1]);                     // not in Revit
        Assert.Equal(2.25, double.Parse(vs["G" + f1], System.Globalization.CultureInfo.InvariantCulture), 3);
        Assert.Contains("The quantities are saved.", TaskDialog.Shown.Last(x => x.Contains("QUADATRA ====")));
    }

    [Fact]
    public void QuantitiesTakeAWallsDoorAndOpeningOffItsArea()
    {
        // One wall 5000 long, 250 thick and 3000 high, with a 1000 × 2200 door at floor level and
        // an 800 × 1000 opening with its sill at 1000.
        Document doc = Built(@"{
          'Format': 'QS2REVIT', 'Version': '1', 'Drawing': 'W-01.dwg', 'Kind': 'walls', 'Units': 'mm',
          'Types': [ { 'Name': 'W1', 'Category': 'wall', 'Count': 1 } ],
          'Elements': [ { 'Id': '1E0', 'Type': 'W1', 'Shape': 'rect', 'Rect': [2500, 0, 5000, 250, 0], 'Width': 250, 'Height': 3000, 'Bottom': 0, 'Top': 3000,
            'Openings': [ { 'Id': '1', 'Kind': 'door', 'Type': 'D1', 'A': [1000, 0], 'B': [2000, 0], 'Width': 1000, 'Height': 2200, 'Sill': 0 },
                          { 'Id': '2', 'Kind': 'opening', 'Type': 'O1', 'A': [3000, 0], 'B': [3800, 0], 'Width': 800, 'Height': 1000, 'Sill': 1000 } ] } ] }");
        string path = Path.Combine(temp, "Walls-quantities.xlsx");
        TaskDialog.Answers.Enqueue(TaskDialogResult.CommandLink2);

        Assert.Equal(Result.Succeeded, CommandDialogs.Run(() => Run(new QuantitiesCommand(), doc), CommandDialogs.FileName(path)));

        Dictionary<string, string> elements = Workbook(path)["Elements"];
        // The wall's row is the one whose B cell starts with its type name. G on that row holds
        // its net area in m².
        string wall = elements.Single(kv => kv.Key.StartsWith("B", StringComparison.Ordinal) && kv.Value.StartsWith("W1", StringComparison.Ordinal)).Key.Substring(1);
        Assert.Equal(12.0, double.Parse(elements["G" + wall], System.Globalization.CultureInfo.InvariantCulture), 3);   // 5 x 3 - 1 x 2.2 - 0.8 x 1
    }

    [Fact]
    public void ColorByTypeGivesEachTypeItsColourAndDrawsTheLegend()
    {
        Document doc = Built(TwoColumns);

        // This command opens no form, so it runs without the dialog thread.
        Assert.Equal(Result.Succeeded, Run(new ColorCommand(), doc));

        // Instances only. Their types are excluded so that the counts and indexes below refer to
        // placed elements.
        var columns = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns).WhereElementIsNotElementType().ToElements();
        var footings = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralFoundation).WhereElementIsNotElementType().ToElements();
        Assert.Equal(2, columns.Count);
        // The same colours are checked in the 3D view and in the Level 1 plan view.
        foreach (string name in new[] { ColorCommand.ViewName, "Level 1 - " + ColorCommand.ViewName })
        {
            View view = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Single(v => v.Name == name);
            (byte, byte, byte) Of(Element e)
            {
                // The colour compared is the surface foreground pattern override.
                Color c = view.GetElementOverrides(e.Id).SurfaceForegroundPatternColorValue;
                return (c.Red, c.Green, c.Blue);
            }
            Assert.NotEqual(Of(columns[0]), Of(columns[1]));   // C1 and C2
            Assert.Equal(Of(footings[0]), Of(footings[1]));    // both F1
            // No column shares its colour with a footing.
            Assert.DoesNotContain(Of(columns[0]), footings.Select(Of));
        }

        ViewDrafting legend = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>().Single(v => v.Name == ColorCommand.LegendName);
        // A collector given a view id returns only the elements owned by or visible in that
        // drafting view.
        var drawn = new FilteredElementCollector(doc, legend.Id).WhereElementIsNotElementType().ToElements();
        // One filled region for each of the four types.
        Assert.Equal(4, drawn.OfType<FilledRegion>().Count());   // F1, TB1, C1, C2
        List<string> texts = drawn.OfType<TextNote>().Select(t => t.Text).ToList();
        // Five notes in all. Each type's note reads name, count in brackets, then category.
        Assert.Equal(5, texts.Count);
        Assert.Contains("C2   (1)   Column", texts);
        Assert.Contains("F1   (2)   Reinforced footing (RC)", texts);

        // run again: the views and the legend are made again, not twice
        Assert.Equal(Result.Succeeded, Run(new ColorCommand(), doc));
        // Counted again in the view found by the first run, and still four regions.
        Assert.Equal(4, new FilteredElementCollector(doc, legend.Id).WhereElementIsNotElementType().ToElements().OfType<FilledRegion>().Count());
        // Only one drafting view carries the legend's name after the second run.
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<View>(), v => v.Name == ColorCommand.LegendName);
    }

    [Fact]
    public void EachCommandSaysSoWhenTheModelHasNothingForIt()
    {
        Document doc = NewProject();
        Wall(doc, "Generic - 200mm", P(0, 0), P(6000, 0), 3000);   // a wall without openings: nothing for Doors and Windows
        // A command that finds nothing returns Cancelled after its message.
        Assert.Equal(Result.Cancelled, Run(new OpeningsCommand(), doc));
        // Shown.Last() reads the most recent message of any kind, so each check has to follow its
        // own run directly.
        Assert.Contains("The model has no opening in a wall.", TaskDialog.Shown.Last());

        Document empty = NewProject();
        // The same empty project serves the three commands that follow.
        Assert.Equal(Result.Cancelled, Run(new CheckCommand(), empty));
        Assert.Contains("no footings, rafts, columns, beams, slabs or walls to check", TaskDialog.Shown.Last());
        Assert.Equal(Result.Cancelled, Run(new QuantitiesCommand(), empty));
        Assert.Contains("to take the quantities of", TaskDialog.Shown.Last());
        Assert.Equal(Result.Cancelled, Run(new ColorCommand(), empty));
        Assert.Contains("to colour", TaskDialog.Shown.Last());
    }

    // ------------------------------------------------------------------ the rules

    [Fact]
    public void JoinRanksPutFootingsFirstAndMasonryLastAndTheMiddleAsAsked()
    {
        // Sorts six kinds from the highest rank to the lowest, which is the order in which they
        // cut one another. OrderByDescending is stable, so kinds of equal rank keep the listed
        // order.
        JoinKind[] Order(JoinOrder o) => new[] { JoinKind.Foundation, JoinKind.Slab, JoinKind.Column, JoinKind.Beam, JoinKind.Plain, JoinKind.Masonry }
            .OrderByDescending(o.Rank).ToArray();

        var slabCuts = new JoinOrder();   // the slab cuts the beam, the column stops at the soffit
        Assert.Equal(new[] { JoinKind.Foundation, JoinKind.Slab, JoinKind.Column, JoinKind.Beam, JoinKind.Plain, JoinKind.Masonry }, Order(slabCuts));
        // A concrete wall ranks with the columns.
        Assert.Equal(slabCuts.Rank(JoinKind.Column), slabCuts.Rank(JoinKind.ConcreteWall));
        // JoinKind.None ranks 0.
        Assert.Equal(0, slabCuts.Rank(JoinKind.None));

        var full = new JoinOrder { ColumnFull = true };
        // Skip(1) passes over the footings, which stay first. With ColumnFull the column outranks
        // both the slab and the beam.
        Assert.Equal(new[] { JoinKind.Column, JoinKind.Slab, JoinKind.Beam }, Order(full).Skip(1).Take(3).ToArray());
        var beamCuts = new JoinOrder { SlabCutsBeam = false };
        // With SlabCutsBeam false the beam moves above the slab, and the column drops below the
        // slab.
        Assert.Equal(new[] { JoinKind.Beam, JoinKind.Slab, JoinKind.Column }, Order(beamCuts).Skip(1).Take(3).ToArray());
        // Describe lists the groups from highest to lowest, separated by ">".
        Assert.Equal("Footings and rafts  >  Beams and tie beams  >  Slabs  >  Columns and concrete walls  >  Plain concrete  >  Masonry walls",
            beamCuts.Describe());
    }

    [Fact]
    public void ColorOfTakesThePaletteFirstThenAHueOfItsOwnForEachFurtherType()
    {
        Color first = ColorCommand.ColorOf(0);
        // The first and twentieth indices are pinned to fixed RGB values.
        Assert.Equal((0xE6, 0x19, 0x4B), (first.Red, first.Green, first.Blue));
        Color last = ColorCommand.ColorOf(19);
        Assert.Equal((0xA9, 0xA9, 0xA9), (last.Red, last.Green, last.Blue));
        var all = Enumerable.Range(0, 120).Select(i => ColorCommand.ColorOf(i)).Select(c => (c.Red, c.Green, c.Blue)).ToList();
        // The first 120 indices give 120 different colours.
        Assert.Equal(all.Count, all.Distinct().Count());
    }

    [Fact]
    public void JoinKindsTellTheConcreteFromTheMasonryByCategoryNameAndMaterial()
    {
        Document doc = NewProject();
        FamilyInstance column = Column(doc, 0, 0);
        FamilyInstance beam = Beam(doc, P(0, 0, 4000), P(5000, 0, 4000));
        Wall brick = Wall(doc, "Brick - 250mm", P(0, 2000), P(4000, 2000), 3000);
        Wall generic = Wall(doc, "Generic - 200mm", P(0, 4000), P(4000, 4000), 3000);

        Assert.Equal(JoinKind.Column, JoinKinds.Of(doc, column));
        Assert.Equal(JoinKind.Beam, JoinKinds.Of(doc, beam));
        Assert.Equal(JoinKind.Masonry, JoinKinds.Of(doc, brick));
        // A generic wall falls to Masonry.
        Assert.Equal(JoinKind.Masonry, JoinKinds.Of(doc, generic));   // no concrete in its name or layers
        // The symbol is renamed in a transaction. The 0 is returned only because Tx needs a value.
        Tx(doc, () => { column.Symbol.Name = "PC 300 x 450mm"; return 0; });
        Assert.Equal(JoinKind.Plain, JoinKinds.Of(doc, column));      // "PC" is plain concrete

        // HasWord matches whole words, so "RC" is found in "BEAM RC 25" but not inside "ARCH".
        Assert.True(JoinKinds.HasWord("BEAM RC 25", "RC"));
        Assert.False(JoinKinds.HasWord("ARCH", "RC"));
        // Plain tells plain concrete from cast-in-place concrete by the material's name.
        Assert.True(JoinKinds.Plain("Lean concrete blinding"));
        Assert.False(JoinKinds.Plain("Concrete - Cast-in-Place Concrete"));
    }

    [Fact]
    public void OpeningMeasureTellsDoorFromWindowByItsBottomOverTheWallsBase()
    {
        Document doc = NewProject();
        // The last argument raises the wall's base 500 mm above Level 1.
        Wall raised = Wall(doc, "Generic - 200mm", P(0, 0), P(6000, 0), 3000, 500);   // its base 500 mm up
        // Bottom 700 and top 2800 from the level: 800 wide and 2100 high.
        Opening door = Hole(doc, raised, P(1000, 0, 700), P(1800, 0, 2800));            // 200 mm over the base
        Opening window = Hole(doc, raised, P(3000, 0, 900), P(4000, 0, 2000));          // 400 mm over it
        // Only 40 mm wide, which is below the 50 mm limit.
        Opening slit = Hole(doc, raised, P(5000, 0, 1000), P(5040, 0, 2000));

        // Why is null when the opening can be measured.
        OpeningsCommand.Hole d = OpeningsCommand.Measure(doc, door);
        Assert.Null(d.Why);
        Assert.True(d.Door);
        Assert.Equal(800, d.WidthMm, 6);
        Assert.Equal(2100, d.HeightMm, 6);
        Assert.Equal(700, d.Sill * 304.8, 6);   // from the level, not the wall's base
        // 1400 is the middle of 1000 and 1800.
        Assert.Equal(1400, d.Mid.X * 304.8, 6);

        OpeningsCommand.Hole w = OpeningsCommand.Measure(doc, window);
        Assert.False(w.Door);
        Assert.Equal(1000, w.WidthMm, 6);
        Assert.Equal("smaller than 50 mm", OpeningsCommand.Measure(doc, slit).Why);

        // a wall selected brings its openings
        List<Opening> found = OpeningsCommand.Openings(doc, new List<ElementId> { raised.Id });
        // All three openings are returned, the slit included.
        Assert.Equal(3, found.Count);
    }

    [Fact]
    public void XlsxWriterWritesCellsStylesFormulasWidthsFrozenHeaderAndFilter()
    {
        // The widths are in spreadsheet column units. Filter asks for an autofilter.
        var sheet = new Sheet("QUADATRA vs Revit") { Widths = new[] { 30.0, 12 }, Filter = true };
        // The ampersand and angle brackets check that text is escaped and reads back literally.
        sheet.Add(new object[] { "Title & <notes>" }, Cell.GroupTitle);
        // Add returns the row number it wrote, here 2. That row becomes the first row of the
        // filter.
        sheet.FilterRow = sheet.Add(new object[] { "Type\nالنوع", "m³" }, Cell.Header);
        // With no styles given, the number is written in the Number style (checked on B3 below).
        sheet.Add(new object[] { "C1", 1.25 });
        // Styles are given one per cell, in order.
        sheet.Add(new object[] { "C2", 2 }, Cell.Text, Cell.Integer);
        sheet.Add(new object[] { "Total", new Formula("SUM(B3:B4)") }, Cell.TotalText, Cell.TotalNumber);
        // The null first cell is not written. The quotes inside the formula check that formula
        // text is escaped.
        sheet.Add(new object[] { null, new Formula("IF(B3=0,\"\",B4/B3)") }, Cell.Text, Cell.Percent);
        // FreezeTop is false and Filter is not set, so sheet 2 gets neither a pane nor a filter.
        var plain = new Sheet("Elements") { FreezeTop = false };
        plain.Add(new object[] { "only" });
        string path = Path.Combine(temp, "book.xlsx");

        XlsxWriter.Write(path, new List<Sheet> { sheet, plain });

        using (ZipArchive zip = ZipFile.OpenRead(path))
        {
            XNamespace m = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XDocument Part(string name) => XDocument.Load(zip.GetEntry(name).Open());
            // The package must carry its content types part.
            Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
            Assert.Equal(new[] { "QUADATRA vs Revit", "Elements" },
                Part("xl/workbook.xml").Descendants(m + "sheet").Select(s => (string)s.Attribute("name")));

            XDocument ws = Part("xl/worksheets/sheet1.xml");
            XElement C(string at) => ws.Descendants(m + "c").Single(c => (string)c.Attribute("r") == at);
            Assert.Equal("Title & <notes>", C("A1").Value);
            // Text is written as an inline string, and the newline and non-Latin text survive
            // intact.
            Assert.Equal("inlineStr", (string)C("A2").Attribute("t"));
            Assert.Equal("Type\nالنوع", C("A2").Value);
            // Numbers go into v with no t attribute.
            Assert.Equal("1.25", C("B3").Element(m + "v").Value);
            Assert.Null(C("B3").Attribute("t"));
            Assert.Equal("SUM(B3:B4)", C("B5").Element(m + "f").Value);
            Assert.Equal("IF(B3=0,\"\",B4/B3)", C("B6").Element(m + "f").Value);
            Assert.DoesNotContain(ws.Descendants(m + "c"), c => (string)c.Attribute("r") == "A6");   // empty and plain: not written

            // the style index is the Cell value, and styles.xml holds one format for each
            int Style(string at) => (int)C(at).Attribute("s");
            // A cell's s attribute is the numeric value of its Cell style.
            Assert.Equal((int)Cell.Header, Style("B2"));
            Assert.Equal((int)Cell.Number, Style("B3"));
            Assert.Equal((int)Cell.Integer, Style("B4"));
            Assert.Equal((int)Cell.Percent, Style("B6"));
            var xfs = Part("xl/styles.xml").Descendants(m + "cellXfs").Single().Elements(m + "xf").ToList();
            // cellXfs holds one xf for each Cell value, in enum order.
            Assert.Equal(Enum.GetValues(typeof(Cell)).Length, xfs.Count);
            Assert.Equal("1", (string)xfs[(int)Cell.Header].Element(m + "alignment").Attribute("wrapText"));

            XElement pane = ws.Descendants(m + "pane").Single();
            // ySplit 2 keeps the two rows above the split, title and header, in view.
            Assert.Equal("2", (string)pane.Attribute("ySplit"));   // frozen under the header row
            Assert.Equal("frozen", (string)pane.Attribute("state"));
            // The filter runs from FilterRow down to the last row (6) over the two columns.
            Assert.Equal("A2:B6", (string)ws.Descendants(m + "autoFilter").Single().Attribute("ref"));
            // Each column's width is written as given.
            Assert.Equal(new[] { "30", "12" }, ws.Descendants(m + "col").Select(c => (string)c.Attribute("width")));

            XDocument ws2 = Part("xl/worksheets/sheet2.xml");
            Assert.Empty(ws2.Descendants(m + "pane"));
            Assert.Empty(ws2.Descendants(m + "autoFilter"));
        }
    }
}

/// <summary>
/// Runs a command on a UI thread of its own whose timer answers the dialogs it opens, one after the other, so no
/// modal window waits for a hand. An answer is posted to the form, not run in the timer's tick, so a dialog it
/// opens in turn is answered too.
/// </summary>
static class CommandDialogs
{
    /// <summary>An answer: what to do with this open form, or null when the form is not the one it answers.</summary>
    public delegate Action Answer(WinForms.Form form);

    /// <summary>
    /// The result, or the exception the body threw, is carried back from the worker thread. The
    /// answers are used strictly in the order given.
    /// </summary>
    public static T Run<T>(Func<T> body, params Answer[] answers)
    {
        T result = default(T);
        Exception failure = null;
        var pending = new Queue<Answer>(answers);
        // Everything that touches forms runs on this one thread, where they are created.
        var thread = new Thread(() =>
        {
            // A WinForms timer ticks only while its thread pumps messages. Its ticks therefore
            // arrive while the body sits inside a modal dialog's loop.
            using (var timer = new WinForms.Timer { Interval = 40 })
            {
                timer.Tick += (s, e) =>
                {
                    // Once every answer is used, the ticks do nothing.
                    if (pending.Count == 0) return;
                    // A copy is taken because answering a form can open or close others.
                    foreach (WinForms.Form f in WinForms.Application.OpenForms.Cast<WinForms.Form>().ToArray())
                    {
                        // Forms that are hidden or have no window handle yet cannot take an
                        // answer.
                        if (!f.Visible || !f.IsHandleCreated) continue;
                        // Only the answer at the head of the queue is offered to each form. A form
                        // it does not fit is skipped, and the next tick tries again.
                        Action act = pending.Peek()(f);
                        if (act == null) continue;
                        // Dequeued before acting, so the next tick moves on to the following
                        // answer.
                        pending.Dequeue();
                        // Posted rather than run in the tick, so the tick returns first. A dialog
                        // the action opens then pumps its own loop and keeps the timer ticking.
                        f.BeginInvoke(act);
                        // At most one answer per tick.
                        break;
                    }
                };
                timer.Start();
                // Caught here so that it can be rethrown on the test thread.
                try { result = body(); } catch (Exception e) { failure = e; }
                timer.Stop();
            }
            // Forms still open after the body are disposed with the thread.
            foreach (WinForms.Form f in WinForms.Application.OpenForms.Cast<WinForms.Form>().ToArray()) f.Dispose();
        });
        // WinForms dialogs need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // After 120 seconds the test fails. The worker thread is not stopped.
        if (!thread.Join(TimeSpan.FromSeconds(120))) throw new TimeoutException("a dialog was left waiting");
        // Rethrown with the stack trace the command produced.
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        // An answer left in the queue means an expected dialog never appeared.
        Assert.Empty(pending);
        return result;
    }

    /// <summary>Presses the button of that text on a form of that type.</summary>
    public static Answer Press<TForm>(string button) where TForm : WinForms.Form => f =>
        f is TForm ? () => All(f).OfType<WinForms.Button>().First(x => x.Text == button).PerformClick() : (Action)null;

    /// <summary>Types the path into a file dialog (Mono's own form: a file name box that can be typed in) and
    /// presses its Save or Open button.</summary>
    public static Answer FileName(string path) => f =>
    {
        // The first combo box whose text can be typed in, a DropDown and not a DropDownList.
        WinForms.ComboBox name = All(f).OfType<WinForms.ComboBox>().FirstOrDefault(c => c.DropDownStyle == WinForms.ComboBoxStyle.DropDown);
        // A form counts as a file dialog only if it has such a box, an AcceptButton that is a
        // Button, and a type in the System.Windows.Forms namespace. The command's own forms
        // therefore never match.
        if (name == null || !(f.AcceptButton is WinForms.Button ok) || !f.GetType().FullName.StartsWith("System.Windows.Forms.", StringComparison.Ordinal))
            return null;
        // The action is returned rather than run, so the timer can post it to the form.
        return () =>
        {
            name.Text = path;
            ok.PerformClick();
        };
    };

    /// <summary>
    /// Yields every descendant lazily, depth first, each control before its children.
    /// </summary>
    public static IEnumerable<WinForms.Control> All(WinForms.Control c)
    {
        foreach (WinForms.Control x in c.Controls)
        {
            yield return x;
            foreach (WinForms.Control y in All(x)) yield return y;
        }
    }
}
