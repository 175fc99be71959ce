using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SyteNex;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;

/// <summary>
/// Plan from QUADATRA and Update from QUADATRA run as Revit runs them, on the Revit stand-in, their dialogs
/// answered as a user answers them (the file chosen, Build or Next pressed, the task dialogs' choices); then the
/// rules they rest on: the families of their own shape, the plan lined up on the faces it meets, and Revit's fix
/// taken for a failure.
/// </summary>
[Collection("Revit dialogs")]
public class SyteNexBuildTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, removed in
    /// Dispose.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "sytenex-build-" + Guid.NewGuid().ToString("N"));

    public SyteNexBuildTests()
    {
        Directory.CreateDirectory(dir);
        // Mono's file dialog opens in the Desktop folder when the one it was last in is gone, and stays disabled
        // after its message that the Desktop is missing: a machine with no desktop gets its folder.
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrEmpty(desktop)) Directory.CreateDirectory(desktop);
    }

    public void Dispose()
    {
        // Failures are swallowed, so a file still held open cannot fail a finished test.
        try { Directory.Delete(dir, true); } catch (Exception) { }
    }

    // Two footings with a column each, a tie beam between the columns, a slab with an opening (single quotes for double ones).
    private const string Plan = @"{ 'Kind': 'foundation', 'Drawing': 'T-01.dwg', 'Program': 'QUADATRA', 'Units': 'mm',
      'Types': [ { 'Name': 'F1', 'Category': 'rc_footing', 'Count': 2 }, { 'Name': 'C1', 'Category': 'column', 'Count': 2 },
                 { 'Name': 'TB1', 'Category': 'tie_beam', 'Count': 1 }, { 'Name': 'S1', 'Category': 'slab', 'Count': 1 },
                 { 'Name': 'H1', 'Category': 'opening', 'Count': 1 } ],
      'Elements': [
        { 'Id': 'A0', 'Type': 'F1', 'Rect': [0, 0, 1500, 1500, 0], 'Height': 500, 'Bottom': 0, 'Top': 500 },
        { 'Id': 'A1', 'Type': 'F1', 'Rect': [5000, 0, 1500, 1500, 0], 'Height': 500, 'Bottom': 0, 'Top': 500 },
        { 'Id': 'B0', 'Type': 'C1', 'Rect': [0, 0, 400, 400, 0], 'Height': 3500, 'Bottom': 500, 'Top': 4000 },
        { 'Id': 'B1', 'Type': 'C1', 'Rect': [5000, 0, 400, 400, 0], 'Height': 3500, 'Bottom': 500, 'Top': 4000 },
        { 'Id': 'C0', 'Type': 'TB1', 'Rect': [2500, 0, 4600, 300, 0], 'Width': 300, 'Height': 600, 'Bottom': 500, 'Top': 1100 },
        { 'Id': 'D0', 'Type': 'S1', 'Pts': [[200, 150], [4800, 150], [4800, 3000], [200, 3000]], 'Bulges': [0, 0, 0, 0], 'Height': 150, 'Bottom': 950, 'Top': 1100 },
        { 'Id': 'D1', 'Type': 'H1', 'Hole': true, 'In': 'D0', 'Pts': [[2000, 1000], [3000, 1000], [3000, 2000], [2000, 2000]], 'Height': 150, 'Bottom': 950, 'Top': 1100 } ] }";

    private string Write(string name, string json)
    {
        string path = Path.Combine(dir, name);
        // The JSON is written with single quotes so it can sit in a verbatim string; they are
        // turned into double quotes here.
        File.WriteAllText(path, json.Replace('\'', '"'));
        return path;
    }

    /// <summary>Revit with a new project from its template, its first plan view open.</summary>
    private static UIApplication Revit()
    {
        var app = new Application();
        return new UIApplication(app) { ActiveUIDocument = new UIDocument(app.NewProjectDocument(UnitSystem.Metric)) };
    }

    /// <summary>
    /// Depth first, in control order; returns the first match, or null.
    /// </summary>
    private static T Find<T>(Control c, Func<T, bool> test) where T : Control
    {
        if (c is T t && test(t)) return t;
        foreach (Control k in c.Controls)
        {
            T found = Find(k, test);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Runs a command as its ribbon button does, answering its dialogs as a user would: the plan's path in the file
    /// dialog, the mapping dialog as QUADATRA suggests it with the base point at the project origin and Build (Next)
    /// pressed, OK in the file dialog's message boxes, and the given choices in the task dialogs. A dialog still open after a minute is closed (Cancel), so
    /// the test never waits on one.
    /// </summary>
    private static Result Run(IExternalCommand command, UIApplication ui, string plan, params TaskDialogResult[] choices)
    {
        // The commands' windows all open on one thread, as Revit's do on its own.
        Result result = Result.Failed;
        // Caught on the UI thread, because an exception escaping the queued action would end that
        // thread's loop and stall every later test.
        Exception error = null;
        UiThread.Invoke(() =>
        {
            try { result = RunHere(command, ui, plan, choices); }
            catch (Exception ex) { error = ex; }
        });
        if (error != null) throw new Exception("The command threw: " + error.Message, error);
        return result;
    }

    /// <summary>The one thread the commands' windows open on.</summary>
    private static class UiThread
    {
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();

        static UiThread()
        {
            // Background, so a stuck loop cannot keep the test process alive. STA, which WinForms
            // dialogs need.
            var t = new System.Threading.Thread(() => { foreach (Action a in Work.GetConsumingEnumerable()) a(); }) { IsBackground = true, Name = "Revit UI" };
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
        }

        public static void Invoke(Action action)
        {
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                Work.Add(() => { try { action(); } finally { done.Set(); } });
                // Three minutes is longer than the one minute after which RunHere closes dialogs,
                // so a stuck dialog is closed before this times out.
                if (!done.Wait(TimeSpan.FromMinutes(3))) throw new TimeoutException("The command did not end within 3 minutes.");
            }
        }
    }

    private static Result RunHere(IExternalCommand command, UIApplication ui, string plan, TaskDialogResult[] choices)
    {
        // Queued before Execute; the task dialogs take them in this order.
        foreach (TaskDialogResult c in choices) TaskDialog.Answers.Enqueue(c);
        var clock = Stopwatch.StartNew();
        var answered = new Dictionary<Form, long>();
        // A WinForms timer ticks on this thread, and it keeps ticking while the command's modal
        // dialogs run their own message loops.
        using (var timer = new Timer { Interval = 100 })
        {
            timer.Tick += (s, e) =>
            {
                List<Form> forms;
                try { forms = System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList(); }
                catch (InvalidOperationException) { return; }   // a window of another thread (the progress) opened or closed meanwhile
                foreach (Form f in forms)
                {
                    // Forms of another thread cannot be touched from here.
                    if (f.InvokeRequired || !f.Visible) continue;
                    // After a minute every visible form is closed on each tick, which ends the
                    // command.
                    if (clock.Elapsed > TimeSpan.FromMinutes(1)) { f.Close(); continue; }
                    // Each answer is posted, not given in the tick, so that a window it opens is answered in turn;
                    // a window still open a second later (its answer fell on a message box) is answered again.
                    if (answered.TryGetValue(f, out long at) && clock.ElapsedMilliseconds - at < 1000) continue;
                    // While a message box is up it is modal, so the other forms wait until it is
                    // gone.
                    if (!f.GetType().FullName.Contains("MessageBox") && forms.Any(x => x.Visible && x.GetType().FullName.Contains("MessageBox"))) continue;
                    // Stamped before answering, so a form that does not close is tried again one
                    // second later.
                    answered[f] = clock.ElapsedMilliseconds;
                    if (f.GetType().FullName.Contains("MessageBox"))
                    {
                        // The file dialog's own notes (its last folder gone): OK.
                        Button ok = Find<Button>(f, b => true);
                        if (ok != null) f.BeginInvoke(new Action(ok.PerformClick));
                    }
                    else if (f is MappingForm)
                    {
                        RadioButton origin = Find<RadioButton>(f, r => r.Text.StartsWith("Base point at the project origin", StringComparison.Ordinal));
                        if (origin != null) origin.Checked = true;
                        // The same button reads Build or Next.
                        Button build = Find<Button>(f, b => b.Text == "Build" || b.Text == "Next");
                        if (build != null) f.BeginInvoke(new Action(build.PerformClick));
                    }
                    else if (f.Text.Contains("QS2REVIT"))
                    {
                        // The exact type, not a subclass, and editable: the file-name box.
                        ComboBox name = Find<ComboBox>(f, x => x.GetType() == typeof(ComboBox) && x.DropDownStyle == ComboBoxStyle.DropDown);
                        // The '&' of the access key is stripped before comparing.
                        Button open = Find<Button>(f, b => b.Text.Replace("&", "") == "Open");
                        // Not built yet; the stamp above retries it one second later.
                        if (name == null || open == null) continue;
                        f.BeginInvoke(new Action(() => { name.Text = plan; open.PerformClick(); }));
                    }

                }
            };
            timer.Start();
            string message = "";
            // Execute runs here, synchronously, so the timer answers only for the time this
            // command runs.
            return command.Execute(new ExternalCommandData(ui), ref message, new ElementSet());
        }
    }

    private static List<FamilyInstance> Instances(Document doc, BuiltInCategory cat)
        => new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().OfType<FamilyInstance>().ToList();

    /// <summary>
    /// Type names carry their sizes, e.g. "F1 1500x1500x500".
    /// </summary>
    private static string TypeOf(Element e) => e.Document.GetElement(e.GetTypeId()).Name;

    private static XYZ Middle(Element e)
    {
        BoundingBoxXYZ b = e.get_BoundingBox(null);
        // The bounding-box centre in feet; the tests multiply by 304.8 to get mm.
        return (b.Min + b.Max) / 2;
    }

    [Fact]
    public void PlanFromQuadatraBuildsThePlanReportsItAndKeepsItsRecord()
    {
        UIApplication ui = Revit();
        Document doc = ui.ActiveUIDocument.Document;
        string path = Write("T-01.json", Plan);

        // Close dismisses the final summary.
        Assert.Equal(Result.Succeeded, Run(new ImportCommand(), ui, path, TaskDialogResult.Close));

        // 1500 x 1500 from the Rect and 500 from the Height.
        Assert.Equal(new[] { "F1 1500x1500x500", "F1 1500x1500x500" }, Instances(doc, BuiltInCategory.OST_StructuralFoundation).Select(TypeOf));
        Assert.Equal(new[] { "C1 400x400", "C1 400x400" }, Instances(doc, BuiltInCategory.OST_StructuralColumns).Select(TypeOf));
        // TB1 is 4600 long, 5000 between column centres less 400, with width 300 and height 600.
        Assert.Equal("TB1 300x600", TypeOf(Assert.Single(Instances(doc, BuiltInCategory.OST_StructuralFraming))));
        Floor slab = Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(Floor)).Cast<Floor>());
        Assert.Equal("S1 150", TypeOf(slab));
        // The slab of 4.6 x 2.85 m less its 1 x 1 m opening (made with it), 150 mm thick.
        Assert.Equal((4.6 * 2.85 - 1) * 0.15, slab.get_Geometry(new Options()).OfType<Solid>().Sum(s => s.Volume) * 0.0283168466, 6);

        string report = File.ReadAllText(Path.Combine(dir, "T-01-revit-report.txt"));
        // Each report line is the count, two spaces, then the category title.
        Assert.Contains("2  " + Categories.Title("rc_footing"), report);
        Assert.Contains("2  " + Categories.Title("column"), report);
        Assert.Contains("1  Opening (cut from its slab)", report);
        Assert.True(File.Exists(Path.Combine(dir, "T-01-revit-time.txt")));
        Assert.Contains("QUADATRA plan built", TaskDialog.Shown.Last());

        // The record Update from QUADATRA reads: the plan, its choices, and each element stamped with its plan ids.
        BuildRecord rec = Assert.Single(PlanStore.Builds(doc));
        Assert.Equal(path, rec.File);
        Assert.Equal("rc_footing", rec.Map["F1"]);
        // The template's first level.
        Assert.Equal("Level 1", rec.LevelName);
        var stamped = PlanStore.Stamped(doc, rec.Key);
        // D1 is stamped too, though it is built as a cut in its slab. Distinct, because one
        // element can carry several ids.
        Assert.Equal(new[] { "A0", "A1", "B0", "B1", "C0", "D0", "D1" },
            stamped.Values.SelectMany(s => s.Ids).Distinct().OrderBy(x => x, StringComparer.Ordinal));
    }

    [Fact]
    public void PlanFromQuadatraGivesItsOwnMessageForAFileThatIsNotAPlan()
    {
        UIApplication ui = Revit();
        string path = Write("notes.json", "These are not the plan's elements.");

        Assert.Equal(Result.Failed, Run(new ImportCommand(), ui, path, TaskDialogResult.Close));

        // Failed, with the program's own heading; nothing is built.
        Assert.StartsWith("==== QUADATRA ====" + Environment.NewLine + "The file could not be read:", TaskDialog.Shown.Last());
        Assert.Contains("is not a QUADATRA plan", TaskDialog.Shown.Last());
        Assert.Empty(Instances(ui.ActiveUIDocument.Document, BuiltInCategory.OST_StructuralFoundation));
    }

    [Fact]
    public void UpdateFromQuadatraBuildsOnlyWhatChanged()
    {
        UIApplication ui = Revit();
        Document doc = ui.ActiveUIDocument.Document;
        string path = Write("T-01.json", Plan);
        Assert.Equal(Result.Succeeded, Run(new ImportCommand(), ui, path, TaskDialogResult.Close));
        // Reads the stamps afresh on each call, so it reflects the model after the update.
        Func<string, ElementId> idOf = planId => PlanStore.Stamped(doc, PlanStore.Builds(doc)[0].Key)
            .First(kv => kv.Value.Ids.Contains(planId)).Key;
        var before = new[] { "A0", "A1", "B0", "B1", "C0", "D0" }.ToDictionary(x => x, idOf);

        // The drawing again: footing A1 moved 100 mm, the tie beam C0 erased, a column B2 drawn.
        string again = Plan.Replace("[5000, 0, 1500, 1500, 0]", "[5100, 0, 1500, 1500, 0]")
            .Replace("{ 'Id': 'C0', 'Type': 'TB1', 'Rect': [2500, 0, 4600, 300, 0], 'Width': 300, 'Height': 600, 'Bottom': 500, 'Top': 1100 },",
                     "{ 'Id': 'B2', 'Type': 'C1', 'Rect': [2500, 3300, 400, 400, 0], 'Height': 3500, 'Bottom': 500, 'Top': 4000 },");
        Write("T-01.json", again);

        // CommandLink1 picks removing what is no longer drawn, as the report checked below
        // confirms; Close dismisses the summary.
        Assert.Equal(Result.Succeeded, Run(new UpdateCommand(), ui, path, TaskDialogResult.CommandLink1, TaskDialogResult.Close));
        Assert.Contains("No longer in the drawing (1):" + Environment.NewLine + "  TB1 300x600 (C0)", TaskDialog.Shown.Single(x => x.Contains("QUADATRA update:")));

        // Kept as they were: the same elements.
        foreach (string same in new[] { "A0", "B0", "B1", "D0" })
            Assert.Equal(before[same], idOf(same));
        // The moved footing built again where it is drawn now; the erased tie beam gone; the new column built.
        ElementId moved = idOf("A1");
        // A moved element is deleted and made again, not moved: it gets a new id, and the old one
        // is gone.
        Assert.NotEqual(before["A1"], moved);
        Assert.Null(doc.GetElement(before["A1"]));
        Assert.Equal(5100, Middle(doc.GetElement(moved)).X * 304.8, 3);
        Assert.Null(doc.GetElement(before["C0"]));
        Assert.Empty(Instances(doc, BuiltInCategory.OST_StructuralFraming));
        Assert.Equal(3, Instances(doc, BuiltInCategory.OST_StructuralColumns).Count);
        Assert.Equal(2500, Middle(doc.GetElement(idOf("B2"))).X * 304.8, 3);
        string update = File.ReadAllText(Path.Combine(dir, "T-01-revit-update-report.txt"));
        Assert.Contains("1 changed in the drawing", update);
        Assert.Contains("1 new (or not made last time)", update);
        Assert.Contains("1 no longer in the drawing: removed from the model", update);
    }

    [Fact]
    public void ShapesAPlainElementCannotMakeGetAFamilyOfTheirOwn()
    {
        UIApplication ui = Revit();
        Document doc = ui.ActiveUIDocument.Document;
        PlanFile plan = PlanReader.Read(Write("shapes.json", @"{ 'Units': 'mm',
          'Types': [ { 'Name': 'F1', 'Category': 'rc_footing' }, { 'Name': 'F2', 'Category': 'rc_footing' }, { 'Name': 'F3', 'Category': 'rc_footing' } ],
          'Elements': [
            { 'Id': 'R', 'Type': 'F2', 'Shape': 'circle', 'Circle': [0, 0, 800], 'Height': 500, 'Bottom': 0, 'Top': 500 },
            { 'Id': 'H', 'Type': 'F1', 'Rect': [5000, 0, 1500, 1500, 0], 'Pts': [[4250, -750], [5750, -750], [5750, 750], [4250, 750]], 'Height': 400, 'Bottom': 0, 'Top': 400 },
            { 'Id': 'HH', 'Type': 'F1', 'Hole': true, 'In': 'H', 'Pts': [[4900, -100], [5100, -100], [5100, 100], [4900, 100]] },
            { 'Id': 'P', 'Type': 'F3', 'Rect': [9000, 0, 1500, 1500, 0], 'Height': 400, 'Bottom': 0, 'Top': 400 } ] }"));
        var set = new BuildSettings();
        foreach (PlanType t in plan.Types) set.CategoryOfType[t.Name] = t.Category;
        var notes = new List<string>();

        List<ShapeJob> jobs = FootingShapes.Prepare(plan, set);
        FootingFamilies.Make(ui.Application, doc, jobs, notes, null);

        // The round footing and the one with an opening, not the plain rectangle.
        Assert.Equal(new[] { "H", "R" }, jobs.SelectMany(j => j.Places).Select(p => p.ElementId).OrderBy(x => x));
        var volumes = new Dictionary<string, double>();
        using (var t = new Transaction(doc, "place"))
        {
            t.Start();
            Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
            foreach (ShapeJob job in jobs)
            {
                Assert.True(job.Ready);
                Assert.True(File.Exists(job.Path));
                Family f = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Single(x => x.Name == job.FamilyName);
                Assert.Equal((long)BuiltInCategory.OST_StructuralFoundation, f.FamilyCategoryId.Value);
                var symbol = (FamilySymbol)doc.GetElement(f.GetFamilySymbolIds().First());
                symbol.Activate();
                FamilyInstance fi = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, level, Autodesk.Revit.DB.Structure.StructuralType.Footing);
                volumes[job.Places[0].ElementId] = fi.get_Geometry(new Options()).OfType<Solid>().Sum(s => s.Volume) * 0.0283168466;
            }
            t.Commit();
        }
        // Its outline extruded as thick as the footing, its opening cut out of it (the circle by straight pieces).
        Assert.InRange(volumes["R"], 0.995 * Math.PI * 0.8 * 0.8 * 0.5, Math.PI * 0.8 * 0.8 * 0.5);
        // (2.25 - 0.04) x 0.4 = 0.884 m3.
        Assert.Equal((1.5 * 1.5 - 0.2 * 0.2) * 0.4, volumes["H"], 6);
        Assert.Contains(notes, n => n.StartsWith("2 element(s) whose shape a plain Revit element cannot make", StringComparison.Ordinal));

        // The same shapes again: the families the project has are used, none is made again.
        List<ShapeJob> again = FootingShapes.Prepare(plan, set);
        FootingFamilies.Make(ui.Application, doc, again, notes, null);
        // Ready with no Path: the project's family is used and no file is written.
        Assert.All(again, j => { Assert.True(j.Ready); Assert.Null(j.Path); });
        // One family per shape, so still two after the second build.
        Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Count(f => f.Name.StartsWith("QUADATRA ", StringComparison.Ordinal)));
    }

    [Fact]
    public void TheEndCutIsAVoidAndTheBeamFamilyIsSetToBeCutByIt()
    {
        UIApplication ui = Revit();
        Document doc = ui.ActiveUIDocument.Document;
        var notes = new List<string>();

        // The path of the family file written, and made = true.
        string file = FootingFamilies.MakeEndCut(ui.Application, doc, notes, out bool made);
        Family beams = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Single(f => f.Name == "M_Concrete-Rectangular Beam");
        // Before LetBeamsBeCut the beam family is not cut by voids.
        Assert.False(FootingFamilies.CutByVoids(doc, beams.Id));
        FootingFamilies.LetBeamsBeCut(doc, beams, notes);

        // The notes are shown if this fails.
        Assert.True(made, string.Join("\n", notes));
        Assert.True(File.Exists(file));
        Assert.True(FootingFamilies.CutByVoids(doc, beams.Id));
        // A null family id gives null, not false.
        Assert.Null(FootingFamilies.CutByVoids(doc, null));
        Family cut = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().Single(f => f.Name == "QUADATRA end cut");
        FamilyInstance fi;
        using (var t = new Transaction(doc, "place"))
        {
            t.Start();
            var symbol = (FamilySymbol)doc.GetElement(cut.GetFamilySymbolIds().First());
            symbol.Activate();
            fi = doc.Create.NewFamilyInstance(XYZ.Zero, symbol, new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First(),
                Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            Assert.True(InstanceVoidCutUtils.IsVoidInstanceCuttingElement(fi));
            t.Commit();
        }
        // The view filter "QUADATRA end cuts" picks the end cuts by their family's name and hides them.
        Assert.True(EndCuts.Hide(doc) > 0);
        // A view-scoped collector does not return elements hidden in that view.
        Assert.DoesNotContain(fi.Id, new FilteredElementCollector(doc, ui.ActiveUIDocument.ActiveView.Id).ToElementIds());
        // Made once: the next build uses the family the project has.
        Assert.Null(FootingFamilies.MakeEndCut(ui.Application, doc, notes, out made));
        Assert.True(made);
    }

    [Fact]
    public void FaceSnapLinesABeamUpOnAColumnFaceWithinTheDistanceAndNotBeyond()
    {
        // C1's faces are at y = +-200. NEAR's side is at 6 + 200 = 206, 6 off; FAR is 16 off C2.
        // The slab edge, at 204, is 4 off the beam's side once that moves to 200.
        PlanFile plan = PlanReader.Read(Write("snap.json", @"{ 'Units': 'mm',
          'Types': [ { 'Name': 'C', 'Category': 'column' }, { 'Name': 'B', 'Category': 'beam' }, { 'Name': 'S', 'Category': 'slab' } ],
          'Elements': [
            { 'Id': 'C1', 'Type': 'C', 'Rect': [0, 0, 400, 400, 0], 'Height': 3000, 'Bottom': 0, 'Top': 3000 },
            { 'Id': 'C2', 'Type': 'C', 'Rect': [0, 6000, 400, 400, 0], 'Height': 3000, 'Bottom': 0, 'Top': 3000 },
            { 'Id': 'NEAR', 'Type': 'B', 'Rect': [2100, 6, 3800, 400, 0], 'Width': 400, 'Height': 600, 'Bottom': 2400, 'Top': 3000 },
            { 'Id': 'FAR', 'Type': 'B', 'Rect': [2100, 6016, 3800, 400, 0], 'Width': 400, 'Height': 600, 'Bottom': 2400, 'Top': 3000 },
            { 'Id': 'SLAB', 'Type': 'S', 'Pts': [[200, 204], [4000, 204], [4000, 2000], [200, 2000]], 'Bulges': [0, 0, 0, 0], 'Height': 200, 'Bottom': 2800, 'Top': 3000 } ] }"));
        var map = plan.Types.ToDictionary(t => t.Name, t => t.Category);
        var notes = new List<string>();

        // 10 mm reach. Lines runs first, so the slab edge meets the beam where it now is (200),
        // not where it was drawn (206).
        Assert.Equal(1, FaceSnap.Lines(plan, map, new List<SnapFace>(), 10, notes));
        Assert.Equal(1, FaceSnap.Edges(plan, map, new List<SnapFace>(), 10, notes));

        // 6 mm off the faces of C1: moved onto them whole, as wide as it was.
        PlanElement near = plan.Elements.Single(e => e.Id == "NEAR");
        // Only y changes; length and width stay as drawn.
        Assert.Equal(new[] { 2100, 0, 3800, 400, 0.0 }, near.Rect.Select(v => Math.Round(v, 6)));
        // 16 mm off C2: beyond the distance, left as drawn.
        Assert.Equal(6016, plan.Elements.Single(e => e.Id == "FAR").Rect[1]);
        // The slab edge 4 mm off the beam's side (now at y = 200) is set on it.
        Assert.Equal(new[] { 200.0, 200 }, plan.Elements.Single(e => e.Id == "SLAB").Pts.Take(2).Select(p => Math.Round(p[1], 6)));
        Assert.Contains("  lined up: beam to a column face: B (NEAR) 6 mm to C (C1)", notes);
    }

    [Fact]
    public void QuietWarningsTakesTheFixRevitOffers()
    {
        Document doc = Revit().ActiveUIDocument.Document;
        Level level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
        ElementId type = new FilteredElementCollector(doc).OfClass(typeof(WallType)).First().Id;
        Wall a, b;
        using (var t = new Transaction(doc, "two walls joined"))
        {
            t.Start();
            a = Wall.Create(doc, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)), type, level.Id, 10, 0, false, false);
            // Walls b and a cross at x = 5 (feet); joined, then moved 50 apart, they can no longer
            // stay joined.
            b = Wall.Create(doc, Line.CreateBound(new XYZ(5, -2, 0), new XYZ(5, 2, 0)), type, level.Id, 10, 0, false, false);
            JoinGeometryUtils.JoinGeometry(doc, a, b);
            t.Commit();
        }
        Func<QuietWarnings, TransactionStatus> moveAway = quiet =>
        {
            using (var t = new Transaction(doc, "moved away"))
            {
                t.Start();
                // Attached before the move, so the failure raised at Commit reaches it.
                quiet.On(t);
                ElementTransformUtils.MoveElement(doc, b.Id, new XYZ(0, 50, 0));
                return t.Commit();
            }
        };

        // Refusing errors: the move is taken back, the join kept.
        var refuse = new QuietWarnings(true, false);
        // With the second flag false the error is refused: the transaction rolls back and the join
        // stays.
        Assert.Equal(TransactionStatus.RolledBack, moveAway(refuse));
        Assert.Equal(new[] { "Can't keep elements joined." }, refuse.Errors);
        Assert.True(JoinGeometryUtils.AreElementsJoined(doc, a, b));

        // Taking the fixes: the elements are unjoined, the move kept, and the error listed as fixed.
        var fix = new QuietWarnings(true, true);
        Assert.Equal(TransactionStatus.Committed, moveAway(fix));
        Assert.Equal(new[] { "Can't keep elements joined. (fixed the way Revit offers)" }, fix.Errors);
        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, a, b));
    }
}
