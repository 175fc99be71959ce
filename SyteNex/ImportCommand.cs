using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SyteNex
{
  /// <summary>
  /// Imports the plan the QUADATRA command QS2REVIT wrote (a .json file) and builds it in
  /// the project as one undo, with a report written beside the plan.
  /// </summary>
  [Transaction(TransactionMode.Manual)]
  public class ImportCommand : IExternalCommand
  {
    private const string Title = "QUADATRA";

    /// <summary>
    /// Runs in a fixed order: pick the file, map it, pick the base, prepare the plan, then make the
    /// type names and families in their own transactions, and only then build inside the group. Any
    /// cancel before the group leaves the project untouched by the build itself.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      UIDocument uidoc = commandData.Application.ActiveUIDocument;
      Document doc = uidoc?.Document;
      // A family document, or no open document, is refused before any dialog opens.
      if (doc == null || doc.IsFamilyDocument)
      {
        TaskDialog.Show(Title, "Open a project first.");
        return Result.Cancelled;
      }
      RevitWindow owner = new RevitWindow(commandData.Application.MainWindowHandle);
      string path;
      PlanFile plan;
      List<Level> levels;
      bool planView;
      BuildSettings settings;
      using (OpenFileDialog dialog = new OpenFileDialog())
      {
        dialog.Title = "The plan written by the QUADATRA command QS2REVIT";
        dialog.Filter = "QUADATRA plan (*.json)|*.json|All files (*.*)|*.*";
        if (dialog.ShowDialog(owner) != DialogResult.OK) return Result.Cancelled;
        path = dialog.FileName;
      }

      try { plan = PlanReader.Read(path); }
      catch (Exception ex)
      {
        TaskDialog.Show(Title, "The file could not be read:\n" + ex.Message);
        return Result.Failed;
      }
      // An empty plan stops here, before the mapping form and before any transaction.
      if (plan.Elements.Count == 0)
      {
        TaskDialog.Show(Title, "The file has no elements.");
        return Result.Cancelled;
      }

      levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
        .OrderBy(l => l.Elevation).ToList();
      if (levels.Count == 0)
      {
        TaskDialog.Show(Title, "The project has no level.");
        return Result.Cancelled;
      }
      // Only whether the active view is a plan view is passed to the form.
      planView = uidoc.ActiveView as ViewPlan != null;

      settings = new BuildSettings { Roof = plan.Kind == "roof" };
      using (MappingForm form = new MappingForm(plan, levels, planView, null))
      {
        // A form closed with OK but no category map counts as a cancel.
        if (form.ShowDialog(owner) != DialogResult.OK || form.CategoryOfType == null) return Result.Cancelled;
        settings.CategoryOfType = form.CategoryOfType;
        settings.Level = form.ChosenLevel;
        settings.OffsetMm = form.OffsetMm;
        // Slabs over beams and columns to soffits only apply to a roof plan, whatever the form
        // shows.
        settings.SlabOverBeams = settings.Roof && form.SlabOverBeams;
        settings.ColumnsToSoffit = settings.Roof && form.ColumnsToSoffit;
        settings.Analytical = form.Analytical;
        // Grids are made only when they were chosen and the plan carries some.
        settings.Grids = form.MakeGrids && plan.Grids.Count > 0;
        settings.LineUpMm = form.LineUpMm;
        if (form.PickBase)
        {
          try
          {
            // Escape during the pick cancels the whole command quietly; any other failure ends it
            // with a message.
            settings.Origin = uidoc.Selection.PickPoint(
              "Pick where the QUADATRA base point goes (the point picked in QS2REVIT)");
          }
          catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
          catch (Exception pickEx)
          {
            TaskDialog.Show(Title,
              "The base point could not be picked in this view (" + pickEx.Message + ")." +
              "\nOpen a plan view, or choose \"Base point at the project origin\", and run it again.");
            return Result.Cancelled;
          }
        }
      }

      using (BuildProgress progress = BuildProgress.Open("QUADATRA: building " + Path.GetFileName(path),
        LogPath(path, "-revit-time.txt"),
        "QUADATRA for Revit " + typeof(ImportCommand).Assembly.GetName().Version?.ToString() +
        ", Revit " + doc.Application.VersionNumber + ": the time of the build of " + path +
        " (" + plan.Elements.Count + " element(s) in the plan)"))
      {
      progress.Phase("Lining up and preparing the plan");
      // The model's faces are read before Prepare, which lines up against them. If they cannot be
      // read the list is empty, so lining up finds nothing to snap to.
      if (settings.LineUpMm > 0)
      {
        try { settings.ModelFaces = ModelLineUp.PlanFaces(doc, settings, plan, null); }
        catch (Exception ex)
        {
          settings.ModelFaces = new List<SnapFace>();
          settings.PreNotes.Add("The faces of the model could not be read for lining up (" + ex.Message + "): built as drawn.");
        }
      }
      // Prepare changes the plan in place; the prints, the families and the build all see the
      // prepared plan.
      Prepare(plan, settings);
      Dictionary<string, string> printKinds = PlanStore.Prints(plan, settings);

      // This transaction and those in MakeFamilies commit before the group starts, so a rollback
      // of the group does not take them back.
      RenameTypes(doc, settings);

      MakeFamilies(commandData, doc, plan, settings, progress);
      // A stop asked while the families are made returns before the group starts.
      if (progress.StopAsked) return Stopped(progress, path);

      // The build is one transaction group: a failure rolls the whole import back.
      BuildResult result;
      using (TransactionGroup group = new TransactionGroup(doc, "QUADATRA plan"))
      {
      group.Start();
      try
      {
        result = new Builder(doc, settings) { Progress = progress }.Build(plan);
        // A stop asked while Build runs takes the same rollback path as a thrown stop.
        if (progress.StopAsked) throw new BuildStoppedException();
      }
      catch (BuildStoppedException)
      {
        progress.Phase("Taking back what was built (Revit)");
        // The group is rolled back only while it is still open.
        if (group.HasStarted() && !group.HasEnded()) group.RollBack();
        return Stopped(progress, path);
      }
      catch (Exception ex)
      {
        if (group.HasStarted() && !group.HasEnded()) group.RollBack();
        progress.Finish("Nothing was built (" + ex.Message + ")");
        TaskDialog.Show(Title, "Nothing was built:\n" + ex.Message);
        return Result.Failed;
      }
      // When nothing was made, the group is rolled back all the same, and the report is still
      // written so Revit's errors can be read.
      if (result.MadeIds.Count == 0 && result.Made.Count == 0)
      {
        if (group.HasStarted() && !group.HasEnded()) group.RollBack();
        WriteLog(path, result, "-revit-report.txt", null);
        progress.Finish("Nothing was built");
        TaskDialog.Show(Title, "Nothing was built." +
          (result.RevitErrors.Count > 0 ? "\n\n" + string.Join("\n", result.RevitErrors.Take(10)) : "") +
          "\n\nThe report is written in:\n" + LogPath(path, "-revit-report.txt"));
        return Result.Failed;
      }

      // The grids of the axes, if that was chosen.
      if (settings.Grids)
      {
        progress.Phase("The grids of the axes");
        // A failure of the grids is only a note; the build is kept.
        try { GridMaker.Make(doc, plan, settings, result, uidoc.ActiveView); }
        catch (Exception ex) { result.Notes.Add("The grids of the axes could not be made (" + ex.Message + ")."); }
      }

      // The record of the plan, which Update from QUADATRA reads.
      progress.Phase("The record of the plan in the project");
      // Record returns null when the record was kept; any other value is the reason it was not.
      string bound = PlanStore.Record(doc, PlanStore.NewRecord(plan, path, settings), result,
        printKinds, null);
      if (bound != null)
        result.Notes.Add("The plan is built, but it is not kept for Update from QUADATRA: " + bound +
                         " Update from QUADATRA cannot update this build.");

      // The voids that cut the skewed ends of beams and walls, hidden in the views (they still cut).
      progress.Phase("The end-cut voids hidden in the views");
      // The count is the number of views and view templates that got the filter; zero adds no
      // note.
      int cutViews = EndCuts.Hide(doc, null);
      if (cutViews > 0)
        result.Notes.Add("The voids that cut the skewed ends of beams and walls (family QUADATRA end cut) are hidden in " +
          cutViews + " view(s) and view template(s) by the view filter \"QUADATRA end cuts\": they still cut.");

      progress.Phase("Ending the build (Revit makes it one undo)");
      // The build is made final now; Revit makes the whole of the group one undo.
      group.Assimilate();
      }

      progress.Finish("Built");
      // The report is written after the group has ended. A null path means it could not be
      // written, and the dialog then leaves out the report line.
      string log = WriteLog(path, result, "-revit-report.txt", null);
      StringBuilder body = new StringBuilder();
      foreach (KeyValuePair<string, int> kv in result.Made)
        body.AppendLine(kv.Value + "  " + kv.Key);
      if (result.Made.Count == 0) body.AppendLine("Nothing was built.");
      if (result.Failed > 0) body.AppendLine().AppendLine(result.Failed + " element(s) could not be made.");
      if (result.Warnings > 0) body.AppendLine(result.Warnings + " Revit warning(s) (overlaps, joins) were not shown.");
      // Counts only the errors that end in exactly this text.
      int adjusted = result.RevitErrors.Count(x => x.EndsWith("(fixed the way Revit offers)", StringComparison.Ordinal));
      if (adjusted > 0) body.AppendLine(adjusted + " Revit error(s) were fixed the way Revit offers: see the details.");
      if (log != null) body.AppendLine().AppendLine("Report: " + log);
      body.AppendLine("Built in " + Minutes(progress.Seconds) +
        (progress.LogPath != null ? "; the time of each part: " + progress.LogPath : "") + ".");
      TaskDialog dialog = new TaskDialog(Title)
      {
        MainInstruction = settings.Roof ? "QUADATRA roof built" : "QUADATRA plan built",
        MainContent = body.ToString().TrimEnd(),
        ExpandedContent =
          string.Join("\n", result.RevitErrors.Select(x => "Revit: " + x).Concat(result.Notes))
      };
      dialog.Show();
      return Result.Succeeded;
      }
    }

    /// <summary>
    /// A stop is reported as Cancelled, not Failed, and the time log path is shown when there is
    /// one.
    /// </summary>
    private static Result Stopped(BuildProgress progress, string path)
    {
      progress.Finish("Stopped from the progress window: nothing was built");
      TaskDialog.Show(Title, "Stopped. Nothing was built: every element the build had made was taken back." +
        (progress.LogPath != null ? "\n\nThe time of each part until it stopped:\n" + progress.LogPath : ""));
      return Result.Cancelled;
    }

    /// <summary>
    /// Works the plan over before the build: the tops of columns and RC walls on footings,
    /// the lining up of beams, walls and slab edges, and for a roof the slabs over the beams
    /// and the columns up to the soffits.
    /// </summary>
    internal static void Prepare(PlanFile plan, BuildSettings settings)
    {
      // Column and wall tops are moved only for a plan that is not a roof, and before any lining
      // up.
      if (plan.Kind != "roof")
      {
        // Columns and RC walls on footings: their height counts from the bottom of the
        // footings under them.
        int walls;
        int columns = ColumnTops(plan, settings, out walls);
        if (columns > 0)
          settings.PreNotes.Add(columns + " column(s) on footings: their height counts from the bottom " +
            "of the footings under them, so their tops are level (4 m of column on 0.80 m of footings is " +
            "3.20 m above them).");
        if (walls > 0)
          settings.PreNotes.Add(walls + " RC wall(s) on footings: as high as the columns, from the " +
            "bottom of the footings under them (their tops level with the tops of the columns).");
      }
      if (settings.LineUpMm > 0)
      {
        try { FaceSnap.Lines(plan, settings.CategoryOfType, settings.ModelFaces, settings.LineUpMm, settings.PreNotes); }
        catch (Exception ex) { settings.PreNotes.Add("The beams and walls could not be lined up (" + ex.Message + "): built as drawn."); }
      }
      // For a roof, the slabs grow over the beams before their edges are lined up, and the columns
      // run to the soffits last. One failure skips every later step of the block and leaves a
      // note.
      if (settings.Roof)
      {
        try
        {
          if (settings.SlabOverBeams) RoofPrep.GrowSlabs(plan, settings, settings.PreNotes);
          LineUpEdges(plan, settings);
          if (settings.ColumnsToSoffit)
          {
            int lifted = RoofPrep.ColumnsToSoffit(plan, settings);
            if (lifted > 0)
              settings.PreNotes.Add(lifted + " column(s) and RC wall(s) run up to the soffit of the slab over " +
                "them (they cut the beams they meet; the slab is over them).");
          }
        }
        catch (Exception ex)
        {
          settings.PreNotes.Add("The slabs over the beams and the columns up to the soffits could not be worked out (" + ex.Message + "): the plan is built as drawn.");
        }
      }
      else LineUpEdges(plan, settings);
    }

    // Lines up the slab edges, when lining up was chosen.
    private static void LineUpEdges(PlanFile plan, BuildSettings settings)
    {
      // A line-up distance of zero or less means no lining up.
      if (settings.LineUpMm <= 0) return;
      try { FaceSnap.Edges(plan, settings.CategoryOfType, settings.ModelFaces, settings.LineUpMm, settings.PreNotes); }
      catch (Exception ex) { settings.PreNotes.Add("The slab edges could not be lined up (" + ex.Message + "): built as drawn."); }
    }

    /// <summary>Renames the types an earlier build named "QUADATRA ...", in its own transaction before the build.</summary>
    internal static void RenameTypes(Document doc, BuildSettings settings)
    {
      // Commits only when something was renamed; otherwise the empty transaction is rolled back. A
      // failure is swallowed, and the import goes on with the old names.
      using (Transaction t = new Transaction(doc, "QUADATRA type names"))
      {
        try
        {
          t.Start();
          int renamed = TypeMaker.Rename(doc);
          if (renamed > 0 && t.Commit() == TransactionStatus.Committed)
            settings.PreNotes.Add(renamed + " type(s) an earlier build named \"QUADATRA ...\" renamed without " +
              "\"QUADATRA\" (as the types made now).");
          else if (t.HasStarted() && !t.HasEnded()) t.RollBack();
        }
        catch (Exception)
        {
          if (t.HasStarted() && !t.HasEnded()) t.RollBack();
        }
      }
    }

    /// <summary>A build time like 14:27 (min:s) below an hour, 1:02:05 (h:min:s) above one.</summary>
    internal static string Minutes(double seconds)
    {
      // Rounds to whole seconds first and treats a negative value as 0. 867 s gives 14:27 (min:s);
      // 3725.4 s gives 1:02:05 (h:min:s); 3599.6 s rounds to 3600 s and gives 1:00:00 (h:min:s).
      TimeSpan time = TimeSpan.FromSeconds(Math.Round(Math.Max(0, seconds)));
      return time.TotalHours >= 1
        ? ((int)time.TotalHours) + ":" + time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00") + " (h:min:s)"
        : time.Minutes + ":" + time.Seconds.ToString("00") + " (min:s)";
    }

    /// <summary>Makes the families of the shapes a plain element cannot be (the footings of each ShapeJob), and the void family that cuts the skewed ends of beams and walls when the plan has any.</summary>
    internal static void MakeFamilies(ExternalCommandData commandData, Document doc, PlanFile plan, BuildSettings settings, BuildProgress progress = null)
    {
      try
      {
        // The places are keyed by element ID; a later place with the same ID replaces an earlier
        // one.
        List<ShapeJob> jobs = FootingShapes.Prepare(plan, settings);
        if (jobs.Count > 0)
        {
          FootingFamilies.Make(commandData.Application.Application, doc, jobs, settings.PreNotes, progress);
          foreach (ShapeJob job in jobs)
            foreach (ShapePlace place in job.Places) settings.ShapePlaces[place.ElementId] = place;
        }
      }
      catch (Exception ex)
      {
        settings.PreNotes.Add("The families of the shapes a plain Revit element cannot make could not be made (" +
          ex.Message + "): those footings are made as foundation slabs, those beams the plain way, those columns and walls are not made.");
      }
      // One void family that cuts beams and walls along their skew, for the members
      // with a skewed end (BeamMerge.HasCutSkew).
      try
      {
        // Only drawn members with axes count: holes, envelopes and rectangles never need the end
        // cut. The category of each member is tested both after BuildAs and as the raw tie_beam.
        bool hasCut = plan.Elements.Any(x =>
        {
          if (x.Hole || x.Envelope || x.Rect != null || x.Axes.Count == 0) return false;
          string cat = Builder.CategoryOf(settings, x);
          if (Categories.BuildAs(cat) != "beam" && Builder.CategoryOf(settings, x) != "tie_beam" && Categories.BuildAs(cat) != "wall") return false;
          return BeamMerge.Pieces(x, Builder.CategoryOf(settings, x)).Any(p => BeamMerge.HasCutSkew(p));
        });
        if (hasCut)
        {
          settings.EndCutPath = FootingFamilies.MakeEndCut(commandData.Application.Application, doc, settings.PreNotes, out bool made);
          // EndCutReady follows whether the family was made, not whether a path came back.
          settings.EndCutReady = made;
          if (made)
          {
            // The project's beam family is set to be cut by voids, in its own transaction.
            Autodesk.Revit.DB.ElementId familyId = null;
            try
            {
              var msg = new List<string>();
              Autodesk.Revit.DB.Family beamFamily = null;
              using (Autodesk.Revit.DB.Transaction t = new Transaction(doc, "QUADATRA beam family"))
              {
                t.Start();
                var family = new TypeMaker(doc, msg).BeamFamily();
                if (family != null) familyId = family.Id;
                // A failed commit drops the ID, so LetBeamsBeCut is never given a family the
                // commit did not keep.
                if (t.Commit() != TransactionStatus.Committed) familyId = null;
              }
              beamFamily = familyId != null ? doc.GetElement(familyId) as Autodesk.Revit.DB.Family : null;
              if (beamFamily != null) FootingFamilies.LetBeamsBeCut(doc, beamFamily, settings.PreNotes);
            }
            catch (Exception bex)
            {
              // After a failure, the family is checked again: only a true answer counts as cut by
              // voids, and the note follows that answer.
              if (FootingFamilies.CutByVoids(doc, familyId) != true)
                settings.PreNotes.Add("The beam family could not be set to be cut by voids (" + bex.Message +
                  "): free skewed beam ends may end at the middle of the skew.");
              else
                settings.PreNotes.Add("The beam family is set to be cut by voids (Cut with Voids When Loaded): " +
                  "a void cuts the free skewed beam ends along their skew.");
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Any failure here turns the end cut off for the build.
        settings.EndCutReady = false;
        settings.PreNotes.Add("The void that cuts free skewed beam ends could not be made (" + ex.Message +
          "): those ends end at the middle of the skew.");
      }
    }

    /// <summary>The report's path: the plan's path with -revit-report.txt instead of its extension (or any other given ending: -revit-time.txt for the build time).</summary>
    internal static string LogPath(string planPath, string suffix = "-revit-report.txt")
      => Path.ChangeExtension(planPath, null) + suffix;

    /// <summary>Writes the report beside the plan: the version and time, what was built and how many, Revit's errors line by line, then the notes. Returns the report's path, null when it could not be written.</summary>
    internal static string WriteLog(string planPath, BuildResult result, string suffix = "-revit-report.txt", string head = null)
    {
      try
      {
        StringBuilder t = new StringBuilder();
        t.AppendLine("QUADATRA for Revit, " + typeof(ImportCommand).Assembly.GetName().Version?.ToString() + ", " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        t.AppendLine("Plan: " + planPath);
        if (!string.IsNullOrEmpty(head)) t.AppendLine().AppendLine(head.TrimEnd());
        t.AppendLine();
        if (result == null)
        {
          t.AppendLine("Revit did not accept the plan; nothing was built.");
        }
        else
        {
          foreach (KeyValuePair<string, int> kv in result.Made) t.AppendLine(kv.Value + "  " + kv.Key);
          if (result.Failed > 0) t.AppendLine(result.Failed + " element(s) could not be made.");
          t.AppendLine(result.Warnings + " Revit warning(s) not shown.");
        }
        t.AppendLine();
        t.AppendLine("Revit errors:");
        if (result != null) foreach (string line in result.RevitErrors) t.AppendLine("  " + line);
        if (result != null)
        {
          t.AppendLine();
          t.AppendLine("Notes:");
          foreach (string line in result.Notes) t.AppendLine("  " + line);
        }
        string log = LogPath(planPath, suffix);
        // Written as UTF-8 with a byte order mark.
        System.IO.File.WriteAllText(log, t.ToString(), new System.Text.UTF8Encoding(true));
        return log;
      }
      catch (Exception) { return null; } // The report never decides the build.
    }

    /// <summary>Moves the tops of the plan's stacked columns and RC walls set on footings:
    /// their height counts from the lowest bottom of the footings under them (4 m of column
    /// on 0.80 m of footings is 3.20 m above them). Returns how many columns moved; the
    /// walls moved are counted in walls.</summary>
    private static int ColumnTops(PlanFile plan, BuildSettings settings, out int walls)
    {
      // Elements are matched by ID, and the first element with an ID wins. The hosts are the IDs
      // that any column names in In.
      walls = 0;
      // The plan's elements by ID, first wins, and the hosts of columns.
      Dictionary<string, PlanElement> byId = new Dictionary<string, PlanElement>();
      foreach (PlanElement x in plan.Elements) if (x.Id != null && !byId.ContainsKey(x.Id)) byId[x.Id] = x;
      HashSet<string> columnHosts = new HashSet<string>(plan.Elements
        .Where(x => !x.Hole && x.In != null && Builder.CategoryOf(settings, x) == "column").Select(x => x.In));
      int moved = 0;
      foreach (PlanElement x in plan.Elements)
      {
        if (x.Hole || x.Envelope || string.IsNullOrEmpty(x.In) || x.Id == null
          || !string.Equals(x.How, "STACKED", StringComparison.OrdinalIgnoreCase)) continue;
        string use = Builder.CategoryOf(settings, x);
        bool wall = use == "rc_wall";
        if (!wall && use != "column") continue;
        // Only the column on top of a stack is moved; a column that carries another column is left
        // as it is.
        if (!wall && columnHosts.Contains(x.Id)) continue; // a column another column stands on
        double globalBottom = double.MaxValue;
        PlanElement step = x;
        HashSet<string> hops = new HashSet<string>();
        // Walks down the chain of hosts. hops stops a loop of In references, and the walk also
        // stops on a hole, on a missing host, or on the element itself.
        while (!string.IsNullOrEmpty(step.In) && hops.Add(step.In) && byId.TryGetValue(step.In, out var host)
          && !host.Hole && !ReferenceEquals(host, x))
        {
          string hostUse = Builder.CategoryOf(settings, host);
          // A pile or raft pit ends the walk on its raw category, before BuildAs is applied.
          if (hostUse == "pile" || hostUse == "raft_pit") break;
          hostUse = Categories.BuildAs(hostUse);
          if (hostUse != "pc_footing" && hostUse != "rc_footing" && hostUse != "raft"
            && hostUse != "pc_strip") break; // not on a footing
          // The lowest bottom of all the footings in the chain is kept, not only that of the first
          // one.
          globalBottom = Math.Min(globalBottom, host.Bottom);
          step = host;
        }
        if (globalBottom == double.MaxValue) continue; // not on footings: it is what it is
        // With footings bottoming at 0, a column of Height 4000 set at Bottom 800 gets Top 4000
        // and Height 3200 (in the plan's units).
        double correctTop = globalBottom + x.Height;
        // A top that would land less than 100 above the element's own bottom is left as drawn.
        if (correctTop < x.Bottom + 100) continue;
        // A change under 1 is not made and not counted.
        if (Math.Abs(correctTop - x.Top) < 1) continue;
        x.Top = correctTop; x.Height = correctTop - x.Bottom;
        if (wall) walls++;
        else moved++;
      }
      return moved;
    }
  }
}
