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
    readonly string temp = Path.Combine(Path.GetTempPath(), "sytenex-cmd-" + Guid.NewGuid().ToString("N"));
    readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SyteNexCommandTests()
    {
        Directory.CreateDirectory(temp);
        // %AppData% (where Auto Join keeps who cuts whom) in the test's own folder
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(temp, "config"));
        TaskDialog.Answers.Clear();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
        TaskDialog.Answers.Clear();
        try { Directory.Delete(temp, true); } catch (IOException) { }
    }

    // ------------------------------------------------------------------ the model

    static double Mm(double mm) => mm / 304.8;
    static XYZ P(double x, double y, double z = 0) => new XYZ(Mm(x), Mm(y), Mm(z));

    static Document NewProject() => new Autodesk.Revit.ApplicationServices.Application().NewProjectDocument("");

    static Level Level(Document doc, string name) =>
        new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First(l => l.Name == name);

    static FamilySymbol Symbol(Document doc, string family) =>
        new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().First(s => s.FamilyName == family);

    static T Tx<T>(Document doc, Func<T> make)
    {
        using (var t = new Transaction(doc, "test model"))
        {
            t.Start();
            T made = make();
            Assert.Equal(TransactionStatus.Committed, t.Commit());
            return made;
        }
    }

    /// <summary>A column 300 x 450 from Level 1 up to Level 2 (4000 mm).</summary>
    static FamilyInstance Column(Document doc, double x, double y) => Tx(doc, () =>
    {
        FamilySymbol s = Symbol(doc, "M_Concrete-Rectangular-Column");
        if (!s.IsActive) s.Activate();
        return doc.Create.NewFamilyInstance(P(x, y), s, Level(doc, "Level 1"), StructuralType.Column);
    });

    /// <summary>A beam 300 x 600 with its top at the given height.</summary>
    static FamilyInstance Beam(Document doc, XYZ a, XYZ b) => Tx(doc, () =>
    {
        FamilySymbol s = Symbol(doc, "M_Concrete-Rectangular Beam");
        if (!s.IsActive) s.Activate();
        return doc.Create.NewFamilyInstance(Line.CreateBound(a, b), s, Level(doc, "Level 2"), StructuralType.Beam);
    });

    static Wall Wall(Document doc, string type, XYZ a, XYZ b, double heightMm, double baseOffsetMm = 0) => Tx(doc, () =>
    {
        WallType wt = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().First(t => t.Name == type);
        return Autodesk.Revit.DB.Wall.Create(doc, Line.CreateBound(a, b), wt.Id, Level(doc, "Level 1").Id, Mm(heightMm), Mm(baseOffsetMm), false, false);
    });

    static Opening Hole(Document doc, Wall wall, XYZ a, XYZ b) => Tx(doc, () => doc.Create.NewOpening(wall, a, b));

    static ExternalCommandData Data(Document doc) =>
        new ExternalCommandData(new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) });

    static Result Run(IExternalCommand command, Document doc)
    {
        string message = "";
        return command.Execute(Data(doc), ref message, new ElementSet());
    }

    // ------------------------------------------------------------------ the jobs

    [Fact]
    public void AutoJoinJoinsABeamAndAColumnThatShareConcreteAndNotAWallThatOnlyTouches()
    {
        Document doc = NewProject();
        FamilyInstance column = Column(doc, 0, 0);
        FamilyInstance beam = Beam(doc, P(0, 0, 4000), P(5000, 0, 4000));   // its end in the column's head
        FamilyInstance other = Column(doc, 10000, 0);
        Wall wall = Wall(doc, "Brick - 250mm", P(10150, 0), P(13000, 0), 3000); // against the column's face

        Result r = Dialogs.Run(() => Run(new AutoJoinCommand(), doc), Dialogs.Press<AutoJoinForm>("Join"));

        Assert.Equal(Result.Succeeded, r);
        Assert.True(JoinGeometryUtils.AreElementsJoined(doc, column, beam));
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, column, beam));   // columns cut beams unless told otherwise
        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, other, wall));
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
        Opening low = Hole(doc, wall, P(1000, 0, 0), P(1900, 0, 2100));
        Opening high = Hole(doc, wall, P(3000, 0, 900), P(4200, 0, 2100));

        Result r = Dialogs.Run(() => Run(new OpeningsCommand(), doc), Dialogs.Press<OpeningsForm>("Turn"));

        Assert.Equal(Result.Succeeded, r);
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(Opening)).ToElements());
        var made = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(f => f.Host?.Id == wall.Id).ToList();
        FamilyInstance door = Assert.Single(made, f => f.Symbol.FamilyName == "M_Single-Flush");
        FamilyInstance window = Assert.Single(made, f => f.Symbol.FamilyName == "M_Fixed");
        Assert.Equal("Door 900x2100", door.Symbol.Name);
        Assert.Equal("Window 1200x1200", window.Symbol.Name);
        Assert.Equal(1450, door.GetTransform().Origin.X * 304.8, 3);
        Assert.Equal(900, window.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM).AsDouble() * 304.8, 3);
        // the families chosen are the project's from now on
        Assert.Equal(door.Symbol.Family.Id, PlanStore.ChosenFamily(doc, true).Id);
        Assert.Contains("2 opening(s) turned into doors and windows", TaskDialog.Shown.Last(s => s.Contains(OpeningsCommand.Title)));
    }

    [Fact]
    public void DoorsAndWindowsSayWhenThereIsNothingToTurn()
    {
        Document doc = NewProject();
        Wall(doc, "Generic - 200mm", P(0, 0), P(6000, 0), 3000);

        Assert.Equal(Result.Cancelled, Run(new OpeningsCommand(), doc));
        Assert.Contains("The model has no opening in a wall.", TaskDialog.Shown.Last());
    }

    // ------------------------------------------------------------------ the rules

    [Fact]
    public void JoinRanksPutFootingsFirstAndMasonryLastAndTheMiddleAsAsked()
    {
        JoinKind[] Order(JoinOrder o) => new[] { JoinKind.Foundation, JoinKind.Slab, JoinKind.Column, JoinKind.Beam, JoinKind.Plain, JoinKind.Masonry }
            .OrderByDescending(o.Rank).ToArray();

        var slabCuts = new JoinOrder();   // the slab cuts the beam, the column stops at the soffit
        Assert.Equal(new[] { JoinKind.Foundation, JoinKind.Slab, JoinKind.Column, JoinKind.Beam, JoinKind.Plain, JoinKind.Masonry }, Order(slabCuts));
        Assert.Equal(slabCuts.Rank(JoinKind.Column), slabCuts.Rank(JoinKind.ConcreteWall));
        Assert.Equal(0, slabCuts.Rank(JoinKind.None));

        var full = new JoinOrder { ColumnFull = true };
        Assert.Equal(new[] { JoinKind.Column, JoinKind.Slab, JoinKind.Beam }, Order(full).Skip(1).Take(3).ToArray());
        var beamCuts = new JoinOrder { SlabCutsBeam = false };
        Assert.Equal(new[] { JoinKind.Beam, JoinKind.Slab, JoinKind.Column }, Order(beamCuts).Skip(1).Take(3).ToArray());
        Assert.Equal("Footings and rafts  >  Beams and tie beams  >  Slabs  >  Columns and concrete walls  >  Plain concrete  >  Masonry walls",
            beamCuts.Describe());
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
        Assert.Equal(JoinKind.Masonry, JoinKinds.Of(doc, generic));   // no concrete in its name or layers
        Tx(doc, () => { column.Symbol.Name = "PC 300 x 450mm"; return 0; });
        Assert.Equal(JoinKind.Plain, JoinKinds.Of(doc, column));      // "PC" is plain concrete

        Assert.True(JoinKinds.HasWord("BEAM RC 25", "RC"));
        Assert.False(JoinKinds.HasWord("ARCH", "RC"));
        Assert.True(JoinKinds.Plain("Lean concrete blinding"));
        Assert.False(JoinKinds.Plain("Concrete - Cast-in-Place Concrete"));
    }

    [Fact]
    public void OpeningMeasureTellsDoorFromWindowByItsBottomOverTheWallsBase()
    {
        Document doc = NewProject();
        Wall raised = Wall(doc, "Generic - 200mm", P(0, 0), P(6000, 0), 3000, 500);   // its base 500 mm up
        Opening door = Hole(doc, raised, P(1000, 0, 700), P(1800, 0, 2800));            // 200 mm over the base
        Opening window = Hole(doc, raised, P(3000, 0, 900), P(4000, 0, 2000));          // 400 mm over it
        Opening slit = Hole(doc, raised, P(5000, 0, 1000), P(5040, 0, 2000));

        OpeningsCommand.Hole d = OpeningsCommand.Measure(doc, door);
        Assert.Null(d.Why);
        Assert.True(d.Door);
        Assert.Equal(800, d.WidthMm, 6);
        Assert.Equal(2100, d.HeightMm, 6);
        Assert.Equal(700, d.Sill * 304.8, 6);   // from the level, not the wall's base
        Assert.Equal(1400, d.Mid.X * 304.8, 6);

        OpeningsCommand.Hole w = OpeningsCommand.Measure(doc, window);
        Assert.False(w.Door);
        Assert.Equal(1000, w.WidthMm, 6);
        Assert.Equal("smaller than 50 mm", OpeningsCommand.Measure(doc, slit).Why);

        // a wall selected brings its openings
        List<Opening> found = OpeningsCommand.Openings(doc, new List<ElementId> { raised.Id });
        Assert.Equal(3, found.Count);
    }

    [Fact]
    public void XlsxWriterWritesCellsStylesFormulasWidthsFrozenHeaderAndFilter()
    {
        var sheet = new Sheet("QUADATRA vs Revit") { Widths = new[] { 30.0, 12 }, Filter = true };
        sheet.Add(new object[] { "Title & <notes>" }, Cell.GroupTitle);
        sheet.FilterRow = sheet.Add(new object[] { "Type\nالنوع", "m³" }, Cell.Header);
        sheet.Add(new object[] { "C1", 1.25 });
        sheet.Add(new object[] { "C2", 2 }, Cell.Text, Cell.Integer);
        sheet.Add(new object[] { "Total", new Formula("SUM(B3:B4)") }, Cell.TotalText, Cell.TotalNumber);
        sheet.Add(new object[] { null, new Formula("IF(B3=0,\"\",B4/B3)") }, Cell.Text, Cell.Percent);
        var plain = new Sheet("Elements") { FreezeTop = false };
        plain.Add(new object[] { "only" });
        string path = Path.Combine(temp, "book.xlsx");

        XlsxWriter.Write(path, new List<Sheet> { sheet, plain });

        using (ZipArchive zip = ZipFile.OpenRead(path))
        {
            XNamespace m = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XDocument Part(string name) => XDocument.Load(zip.GetEntry(name).Open());
            Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
            Assert.Equal(new[] { "QUADATRA vs Revit", "Elements" },
                Part("xl/workbook.xml").Descendants(m + "sheet").Select(s => (string)s.Attribute("name")));

            XDocument ws = Part("xl/worksheets/sheet1.xml");
            XElement C(string at) => ws.Descendants(m + "c").Single(c => (string)c.Attribute("r") == at);
            Assert.Equal("Title & <notes>", C("A1").Value);
            Assert.Equal("inlineStr", (string)C("A2").Attribute("t"));
            Assert.Equal("Type\nالنوع", C("A2").Value);
            Assert.Equal("1.25", C("B3").Element(m + "v").Value);
            Assert.Null(C("B3").Attribute("t"));
            Assert.Equal("SUM(B3:B4)", C("B5").Element(m + "f").Value);
            Assert.Equal("IF(B3=0,\"\",B4/B3)", C("B6").Element(m + "f").Value);
            Assert.DoesNotContain(ws.Descendants(m + "c"), c => (string)c.Attribute("r") == "A6");   // empty and plain: not written

            // the style index is the Cell value, and styles.xml holds one format for each
            int Style(string at) => (int)C(at).Attribute("s");
            Assert.Equal((int)Cell.Header, Style("B2"));
            Assert.Equal((int)Cell.Number, Style("B3"));
            Assert.Equal((int)Cell.Integer, Style("B4"));
            Assert.Equal((int)Cell.Percent, Style("B6"));
            var xfs = Part("xl/styles.xml").Descendants(m + "cellXfs").Single().Elements(m + "xf").ToList();
            Assert.Equal(Enum.GetValues(typeof(Cell)).Length, xfs.Count);
            Assert.Equal("1", (string)xfs[(int)Cell.Header].Element(m + "alignment").Attribute("wrapText"));

            XElement pane = ws.Descendants(m + "pane").Single();
            Assert.Equal("2", (string)pane.Attribute("ySplit"));   // frozen under the header row
            Assert.Equal("frozen", (string)pane.Attribute("state"));
            Assert.Equal("A2:B6", (string)ws.Descendants(m + "autoFilter").Single().Attribute("ref"));
            Assert.Equal(new[] { "30", "12" }, ws.Descendants(m + "col").Select(c => (string)c.Attribute("width")));

            XDocument ws2 = Part("xl/worksheets/sheet2.xml");
            Assert.Empty(ws2.Descendants(m + "pane"));
            Assert.Empty(ws2.Descendants(m + "autoFilter"));
        }
    }
}

/// <summary>
/// Runs a command on a UI thread of its own whose timer answers the dialogs it opens, one after the other, so no
/// modal window waits for a hand.
/// </summary>
static class Dialogs
{
    /// <summary>An answer: true once it has acted on one of the open forms.</summary>
    public delegate bool Answer(WinForms.Form form);

    public static T Run<T>(Func<T> body, params Answer[] answers)
    {
        T result = default(T);
        Exception failure = null;
        var pending = new Queue<Answer>(answers);
        var thread = new Thread(() =>
        {
            using (var timer = new WinForms.Timer { Interval = 40 })
            {
                timer.Tick += (s, e) =>
                {
                    if (pending.Count == 0) return;
                    foreach (WinForms.Form f in WinForms.Application.OpenForms.Cast<WinForms.Form>().ToArray())
                        if (f.Visible && pending.Peek()(f)) { pending.Dequeue(); break; }
                };
                timer.Start();
                try { result = body(); } catch (Exception e) { failure = e; }
                timer.Stop();
            }
            foreach (WinForms.Form f in WinForms.Application.OpenForms.Cast<WinForms.Form>().ToArray()) f.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        if (!thread.Join(TimeSpan.FromSeconds(120))) throw new TimeoutException("a dialog was left waiting");
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        Assert.Empty(pending);
        return result;
    }

    /// <summary>Presses the button of that text on a form of that type.</summary>
    public static Answer Press<TForm>(string button) where TForm : WinForms.Form => f =>
    {
        if (!(f is TForm)) return false;
        WinForms.Button b = All(f).OfType<WinForms.Button>().First(x => x.Text == button);
        b.PerformClick();
        return true;
    };

    /// <summary>Types the path into a file dialog (Mono's own form) and presses its Save or Open button.</summary>
    public static Answer SaveAs(string path) => f =>
    {
        if (!(f.AcceptButton is WinForms.Button ok) || (ok.Text != "Save" && ok.Text != "Open")) return false;
        WinForms.ComboBox name = All(f).OfType<WinForms.ComboBox>().First(c => c.DropDownStyle == WinForms.ComboBoxStyle.DropDown);
        name.Text = path;
        ok.PerformClick();
        return true;
    };

    public static IEnumerable<WinForms.Control> All(WinForms.Control c)
    {
        foreach (WinForms.Control x in c.Controls)
        {
            yield return x;
            foreach (WinForms.Control y in All(x)) yield return y;
        }
    }
}
