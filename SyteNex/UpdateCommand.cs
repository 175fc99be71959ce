/*
 * Brings a Revit model, built earlier from a plan file, up to date with a newly exported plan
 * file. Execute picks the stored build record, checks that its level still exists, and asks for
 * the new JSON file and the type-to-category mapping. Work then compares the stamps kept in the
 * project with the prints of the new plan and returns an UpdatePlan that only describes what to
 * remove, build and restamp. Once the user confirms, RemoveOld and the Builder run inside one
 * transaction group, so a stop or a failure rolls everything back. Renew and PlanStore.Record
 * write the new record before the group is merged into one undo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Forms;

namespace SyteNex
{
    /// <summary>
    /// Manual mode lets the command open its own transactions and groups: RemoveOld's transaction,
    /// Restamp's group and the update group.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class UpdateCommand : IExternalCommand
    {
        const string Title = "QUADATRA";

        // The model already built by the QUADATRA plan command is brought up to
        // date with the plan written again: what changed in the drawing (a moved
        // column, a beam drawn, erased or edited, a level changed, a mapping
        // changed, a planted type's shape changed) is built again from the new
        // plan; what is not in the drawing any more is removed -- after the
        // architect has been asked, since it may have been edited in the model --;
        // what was changed or built by hand is kept; and only the parts of the
        // model around those are removed and built again, so the rest of the
        // model is never taken out at all. The elements of the plan are found
        // through their drawing handle both when the plan is imported and when
        // it is updated, so the two cannot get out of step.
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // ActiveUIDocument is null when no document is open, and a family document is refused
            // as well, so the command goes on only in a project.
            var ui = commandData.Application.ActiveUIDocument;
            if (ui == null || ui.Document.IsFamilyDocument)
            {
                TaskDialog.Show(Title, "Open a project first.");
                return Result.Cancelled;
            }
            var doc = ui.Document;
            var owner = new RevitWindow(commandData.Application.MainWindowHandle);

            // Only a build with a record stored in this project can be updated, since its stamps
            // are what the new plan is compared against.
            var builds = PlanStore.Builds(doc);
            if (builds.Count == 0)
            {
                TaskDialog.Show(Title, "No plan of this project was built by QUADATRA for Revit 2.7.0 or later.\n\n" +
                    "Build it once with Plan from QUADATRA: from then on, Update from QUADATRA builds only what changes in the drawing.");
                return Result.Cancelled;
            }
            // With a single record it is taken directly; otherwise the user picks one, and a null
            // answer (the chooser closed) cancels.
            BuildRecord rec = builds.Count == 1 ? builds[0] : BuildChoiceForm.Choose(builds, owner);
            if (rec == null) return Result.Cancelled;

            // The level is found by its stored unique id, not by its name, so a renamed level
            // still matches. A deleted one stops the update, because every height below is
            // measured from set.Level.Elevation.
            var level = string.IsNullOrEmpty(rec.LevelUid) ? null : doc.GetElement(rec.LevelUid) as Level;
            if (level == null)
            {
                TaskDialog.Show(Title, "The level the plan was built at (" + rec.LevelName + ") is not in the project any more: it cannot be updated.");
                return Result.Cancelled;
            }

            string path;
            using (var dlg = new OpenFileDialog
                { Title = "The plan written again by the QUADATRA command QS2REVIT",
                  Filter = "QUADATRA plan (*.json)|*.json|All files (*.*)|*.*" })
            {
                // The folder and file of the last build only pre-fill the dialog; any error while
                // probing them is swallowed so the dialog still opens.
                try
                {
                    if (!string.IsNullOrEmpty(rec.File))
                    {
                        var dir = Path.GetDirectoryName(rec.File);
                        if (Directory.Exists(dir)) dlg.InitialDirectory = dir;
                        if (File.Exists(rec.File)) dlg.FileName = Path.GetFileName(rec.File);
                    }
                }
                catch (Exception) { }
                if (dlg.ShowDialog(owner) != DialogResult.OK) return Result.Cancelled;
                path = dlg.FileName;
            }

            PlanFile plan;
            try { plan = PlanReader.Read(path); }
            catch (Exception ex) { TaskDialog.Show(Title, "The file could not be read:\n" + ex.Message); return Result.Failed; }
            // An empty plan is refused here: if it reached Work, every stamped element would come
            // out as gone from the drawing.
            if (plan.Elements.Count == 0) { TaskDialog.Show(Title, "The file has no elements."); return Result.Cancelled; }
            // A file of another kind than the recorded build is refused, and the user has to
            // choose the file of the same plan.
            if (plan.Kind != rec.Kind)
            {
                TaskDialog.Show(Title, "This file is a " + plan.Kind + " plan; the plan chosen was built from a " + rec.Kind + " plan. Choose the file of the same plan.");
                return Result.Cancelled;
            }

            // The origin, level, offset and flags come from the record, so the update builds in
            // the same place as the first build. SlabOverBeams and ColumnsToSoffit hold only for a
            // roof. Grids are made only when the record asked for them and the new plan has any.
            var set = new BuildSettings
            {
                Roof = rec.Roof, Level = level, OffsetMm = rec.OffsetMm,
                Origin = new XYZ(rec.OriginX, rec.OriginY, rec.OriginZ),
                SlabOverBeams = rec.Roof && rec.SlabOverBeams,
                ColumnsToSoffit = rec.Roof && rec.ColumnsToSoffit,
                Analytical = rec.Analytical,
                Grids = rec.Grids && plan.Grids.Count > 0
            };

            // The categories are asked again, with what was chosen last time,
            // and the line-up distance too: the new plan may have other types,
            // or new ones.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            // The form is seeded with the record's choices. Cancel or a null mapping ends the
            // command before anything is compared.
            using (var form = new MappingForm(plan, levels, false, rec))
            {
                if (form.ShowDialog(owner) != DialogResult.OK || form.CategoryOfType == null) return Result.Cancelled;
                set.CategoryOfType = form.CategoryOfType;
                set.LineUpMm = form.LineUpMm;
            }

            // Finds what changed: against the elements stamped with their
            // drawing handle, and against what the new plan prints for them.
            var stamped = PlanStore.Stamped(doc, rec.Key);
            // Faces to line up to are read only when a line-up distance is set. Passing the
            // stamped keys keeps the plan's own elements out of those faces.
            if (set.LineUpMm > 0)
            {
                // Found before anything is removed, from what is in the project
                // now outside the plan's own elements.
                try { set.ModelFaces = ModelLineUp.PlanFaces(doc, set, plan, stamped.Keys); }
                catch (Exception ex)
                {
                    // An empty face list lets the build go on as drawn, and the reason is carried
                    // into the notes.
                    set.ModelFaces = new List<SnapFace>();
                    set.PreNotes.Add("The faces of the model could not be read for lining up (" + ex.Message + "): built as drawn.");
                }
            }
            // Prepare runs on the plan and settings before the prints are taken, so the prints are
            // of the prepared plan, the same way the stored prints were taken.
            ImportCommand.Prepare(plan, set);
            var prints = PlanStore.Prints(plan, set);

            UpdatePlan up;
            // This first pass uses keepGone false, so elements gone from the drawing are counted
            // for removal; the dialog below may ask for a second pass.
            try { up = Work(doc, plan, set, stamped, prints, false); }
            catch (Exception ex)
            {
                TaskDialog.Show(Title, "What changed could not be worked out:\n" + ex.Message);
                return Result.Failed;
            }

            // Nothing changed: only the stamps of the handles prepared again
            // are recorded again.
            if (up.Build.Count == 0 && up.Remove.Count == 0)
            {
                // When nothing is built or removed, only the renamed handles are written back, in
                // their own small transaction group.
                if (up.Restamp.Count > 0) Restamp(doc, rec, plan, path, set, up);
                TaskDialog.Show(Title, "The model is up to date: " + up.Same.Count + " element(s) of the plan, nothing changed." +
                    (up.Renamed.Count > 0 ? "\n" + up.Renamed.Count + " of them have a new handle in the drawing (prepared again): they are the same, and kept." : ""));
                return Result.Succeeded;
            }

            // The counts go in the main text and the id lists in the expanded part. Cancel,
            // closing the dialog or Escape all cancel the command.
            var td = new TaskDialog(Title)
            {
                MainInstruction = "QUADATRA update: " + plan.Drawing,
                MainContent = Summary(up, false),
                ExpandedContent = Lists(up, plan, set),
                AllowCancellation = true
            };
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Update the model",
                up.Build.Count + " element(s) of the plan built" + (up.Remove.Count > 0 ? ", the old ones removed first" : "") + ". One undo takes it all back.");
            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Cancel");
            // The keep option is offered only when something has left the drawing.
            if (up.Gone.Count > 0) td.VerificationText = "Keep in the model what is no longer in the drawing";
            if (td.Show() != TaskDialogResult.CommandLink1) return Result.Cancelled;
            // The second pass keeps the stamps whose ids have all left the drawing, with none
            // renamed, and counts them in KeptRemoved. The neighbours and the cascade are then
            // worked out again from that smaller removal.
            if (up.Gone.Count > 0 && td.WasVerificationChecked())
                up = Work(doc, plan, set, stamped, prints, true);

            // Part holds only the ids to build, so the families and the builder see just that
            // subset and not the whole plan.
            var changedPart = Part(plan, up.Build);
            // The builder is also handed what stays standing: the kept model elements with their
            // plan category, and the unchanged footings, strips and rafts.
            set.Keep = up.Keep;
            set.KeepHolderPlans = HolderPlans(plan, set, up);

            // The progress window also writes a time log next to the plan file. Its header carries
            // the add-in and Revit versions, the path, and the count being built again.
            using (var progress = BuildProgress.Open("QUADATRA: updating from " + Path.GetFileName(path),
                ImportCommand.LogPath(path, "-revit-update-time.txt"),
                "QUADATRA for Revit " + typeof(ImportCommand).Assembly.GetName().Version + ", Revit " + doc.Application.VersionNumber +
                ": the time of the update from " + path + " (" + changedPart.Elements.Count + " element(s) built again)"))
            {
                // The type renaming and the family making run before the transaction group starts.
                progress.Phase("The types and the families of the shapes");
                ImportCommand.RenameTypes(doc, set);
                if (changedPart.Elements.Count > 0) ImportCommand.MakeFamilies(commandData, doc, changedPart, set, progress);
                // A stop asked during the family step ends the command before any element is
                // removed.
                if (progress.StopAsked) return StoppedUpdate(progress);
                BuildResult br;

                int removed = 0;
                // Removal and build are one undo: Stop takes the whole update
                // back -- the old elements come back too.
                using (var update = new TransactionGroup(doc, "QUADATRA update"))
                {
                    // The group is started before RemoveOld and the Builder, so one RollBack takes
                    // back both the removal transaction and the build.
                    update.Start();
                    try
                    {
                        progress.Phase("Removing the old elements");
                        // The old elements go out first and the new ones are built after them. The
                        // count of deletions is kept for the report.
                        removed = RemoveOld(doc, up.Remove);
                        // When there is only removal, an empty BuildResult is used, so the notes,
                        // counts and selection below still work.
                        br = changedPart.Elements.Count > 0 ? new Builder(doc, set) { Progress = progress }.Build(changedPart) : new BuildResult();
                        // A stop asked during the build is raised as the same exception as one
                        // raised inside it, so both routes end in the same rollback.
                        if (progress.StopAsked) throw new BuildStoppedException();
                    }
                    catch (BuildStoppedException)
                    {
                        progress.Phase("Taking back what was done (Revit)");
                        // HasStarted and HasEnded keep RollBack from being called on a group that
                        // is already closed.
                        if (update.HasStarted() && !update.HasEnded()) update.RollBack();
                        return StoppedUpdate(progress);
                    }
                    catch (Exception ex)
                    {
                        // Any other error takes back removal and build alike, so the model is left
                        // as it was before the command.
                        if (update.HasStarted() && !update.HasEnded()) update.RollBack();
                        progress.Finish("Nothing was changed (" + ex.Message + ")");
                        TaskDialog.Show(Title, "Nothing was changed:\n" + ex.Message);
                        return Result.Failed;
                    }
                    // A failure to make the grids adds a note but rolls nothing back.
                    if (set.Grids)
                    {
                        progress.Phase("The grids of the axes");
                        try { GridMaker.Make(doc, plan, set, br, ui.ActiveView); }
                        catch (Exception ex) { br.Notes.Add("The grids of the axes could not be made (" + ex.Message + ")."); }
                    }
                    progress.Phase("The end-cut voids hidden in the views");
                    // Hide returns the number of views and templates changed; the note is added
                    // only when that number is above zero.
                    int hidden = EndCuts.Hide(doc);
                    if (hidden > 0) br.Notes.Add("The voids that cut the skewed ends of beams and walls (family QUADATRA end cut) are hidden in " + hidden + " view(s) and view template(s) by the view filter \"QUADATRA end cuts\": they still cut.");
                    progress.Phase("The record of the plan in the project");
                    // Renew changes the record in memory, and Record writes it together with the
                    // new stamps and the restamps. A non-null return is the reason it failed, and
                    // the whole group is then rolled back, so the model never changes without its
                    // record changing too.
                    Renew(rec, plan, path, set);
                    string stamp = PlanStore.Record(doc, rec, br, prints, up.Restamp);
                    if (stamp != null)
                    {
                        if (update.HasStarted() && !update.HasEnded()) update.RollBack();
                        progress.Finish("Nothing was changed (the update could not be recorded)");
                        TaskDialog.Show(Title, "Nothing was changed: the update could not be recorded in the project.\n" + stamp);
                        return Result.Failed;
                    }
                    progress.Phase("Ending the update (Revit makes it one undo)");
                    // Assimilate merges every transaction of the group into a single undo entry.
                    update.Assimilate();
                }

                progress.Finish("Updated");
                string done = Summary(up, true) + "\n" + removed + " element(s) of the model removed (with their analytical members, openings and voids).";
                var log = ImportCommand.WriteLog(path, br, "-revit-update-report.txt", done);
                // What was built is on screen, selected, so Auto Join acts on it.
                try
                {
                    // Only ids that still resolve to model-category elements are selected. A
                    // selection error is ignored, because the update is already committed by then.
                    var built = br.MadeIds.Where(id => { var el = doc.GetElement(id); return el != null && el.Category != null && el.Category.CategoryType == CategoryType.Model; }).ToList();
                    if (built.Count > 0) ui.Selection.SetElementIds(built);
                }
                catch (Exception) { }
                var body = new System.Text.StringBuilder();
                body.AppendLine(Summary(up, true));
                body.AppendLine();
                foreach (var kv in br.Made) body.AppendLine(kv.Value + "  " + kv.Key);
                if (br.Failed > 0) body.AppendLine().AppendLine(br.Failed + " element(s) could not be made.");
                if (br.Warnings > 0) body.AppendLine(br.Warnings + " Revit warning(s) (overlaps, joins) were not shown.");
                // Errors Revit fixed itself are recognised by the suffix at the end of their text,
                // compared ordinally.
                int fixedErrors = br.RevitErrors.Count(x => x.EndsWith("(fixed the way Revit offers)", StringComparison.Ordinal));
                if (fixedErrors > 0) body.AppendLine(fixedErrors + " Revit error(s) were fixed the way Revit offers: see the details.");
                body.AppendLine().AppendLine("What was built is selected: press Auto Join to join it the way you choose.");
                if (log != null) body.AppendLine().AppendLine("Report: " + log);
                body.AppendLine("Updated in " + ImportCommand.Minutes(progress.Seconds) + (progress.LogPath != null ? "; the time of each part: " + progress.LogPath : "") + ".");
                new TaskDialog(Title)
                {
                    MainInstruction = set.Roof ? "QUADATRA roof updated" : "QUADATRA plan updated",
                    MainContent = body.ToString().TrimEnd(),
                    ExpandedContent = string.Join("\n", br.RevitErrors.Select(x => "Revit: " + x).Concat(br.Notes))
                }.Show();
                return Result.Succeeded;
            }
        }

        /// <summary>
        /// Used both for a stop before the group starts and after the group's rollback. It closes
        /// the progress window and tells the user.
        /// </summary>
        static Result StoppedUpdate(BuildProgress progress)
        {
            progress.Finish("Stopped from the progress window: nothing was changed");
            TaskDialog.Show(Title, "Stopped. Nothing was changed: everything the update had done was taken back." +
                (progress.LogPath != null ? "\n\nThe time of each part until it stopped:\n" + progress.LogPath : ""));
            return Result.Cancelled;
        }

        // Elements of the plan that are made: the ones an opening points at are
        // left out (they are made into voids). Ids written twice are taken once.
        internal static Dictionary<string, PlanElement> Built(PlanFile plan, BuildSettings set)
        {
            // Built works in two passes. The first takes every element with an id that is not an
            // envelope, not skipped and not an opening; an id written twice keeps its first
            // element. The second takes openings only when their host In already passed the first
            // pass. Example: a hole with In "B7" is kept only if B7 was taken.
            var built = new Dictionary<string, PlanElement>();
            foreach (var e in plan.Elements)
                if (e.Id != null && !e.Envelope && !built.ContainsKey(e.Id) && Builder.CategoryOf(set, e) != "skip" && !IsOpening(e, set))
                    built[e.Id] = e;
            foreach (var e in plan.Elements)
                if (e.Id != null && !e.Envelope && !built.ContainsKey(e.Id) && Builder.CategoryOf(set, e) != "skip" && IsOpening(e, set)
                    && !string.IsNullOrEmpty(e.In) && built.ContainsKey(e.In))
                    built[e.Id] = e;
            return built;
        }

        internal static bool IsOpening(PlanElement e, BuildSettings set)
        {
            // An element counts as an opening either by its hole flag or by being mapped to the
            // opening category.
            return e.Hole || Builder.CategoryOf(set, e) == "opening";
        }

        static bool IsEndCut(Element x)
        {
            // End-cut voids are found by their family name, compared case-insensitively. Work
            // leaves them out wherever it looks for model elements.
            var inst = x as FamilyInstance;
            return inst != null && inst.Symbol != null &&
                string.Equals(inst.Symbol.FamilyName, "QUADATRA end cut", StringComparison.OrdinalIgnoreCase);
        }

        // The element of a stamp that stands for it to the architect: the one
        // that is not an opening when there is one.
        internal static string MainId(List<string> ids, Dictionary<string, PlanElement> built, BuildSettings set)
        {
            // The result is the first id that is built and not an opening. Failing that, it is the
            // first built id of any kind, and it is null when no id is in the plan. Example: ids
            // ["H3","S1"] with H3 an opening give S1.
            foreach (var id in ids)
            {
                PlanElement e;
                if (built.TryGetValue(id, out e) && !IsOpening(e, set)) return id;
            }
            return ids.FirstOrDefault(built.ContainsKey);
        }

        // Elements big enough for a bounding box to stand for them where others
        // are checked against them: slabs, strips, rafts.
        static bool IsBig(string real)
        {
            // The category is turned into what it is built as, and only raft, pc_strip and slab
            // count as big.
            var a = Categories.BuildAs(real);
            return a == "raft" || a == "pc_strip" || a == "slab";
        }

        // The body of a big plan element: its outline, its true height.
        static Solid PlanSolid(PlanElement e, BuildSettings set, double shortCurve)
        {
            // The outline is lifted to the element's lower face: the level elevation, plus the
            // offset, plus the smaller of Bottom and Top, so a reversed pair still works. Example:
            // offset -500, Bottom -300, Top 0 give a lower face 800 mm below the level and a
            // height of 300 mm. A height under 1 mm, a missing loop or any error gives null, and
            // the caller then skips the element.
            try
            {
                var loop = RevitKit.Loop(e, set.Origin, shortCurve);
                if (loop == null) return null;
                double z0 = set.Level.Elevation + RevitKit.Mm(set.OffsetMm + Math.Min(e.Bottom, e.Top));
                double height = RevitKit.Mm(Math.Abs(e.Top - e.Bottom));
                if (height < RevitKit.Mm(1)) return null;
                loop.Transform(Transform.CreateTranslation(new XYZ(0, 0, z0)));
                return GeometryCreationUtilities.CreateExtrusionGeometry(
                    new List<CurveLoop> { loop }, XYZ.BasisZ, height);
            }
            catch (Exception) { return null; }
        }

        // Elements the beam auto-cut works on: the skewed ends are cut where the
        // beams and walls come together.
        static bool IsLinear(string real)
        {
            // Only beam, tie_beam and wall, as built, take part in the neighbour check below.
            var a = Categories.BuildAs(real);
            return a == "beam" || a == "tie_beam" || a == "wall";
        }

        // The work, described: what is built again (drawn moved, erased,
        // edited, on another level, on a mapping changed, with a planted type
        // whose shape changed), what is no longer in the drawing (kept if the
        // architect says so), and what only has the same handle prepared
        // again. Never draws or deletes anything.
        internal static UpdatePlan Work(Document doc, PlanFile plan, BuildSettings set,
            Dictionary<ElementId, ElementStamp> stamped, Dictionary<string, string> prints, bool keepGone)
        {
            // Work only reads the document and the plan; every decision lands in the UpdatePlan it
            // returns.
            var up = new UpdatePlan();
            var built = Built(plan, set);
            // The handles the model still has an element of the model for.
            var inModel = new HashSet<string>();
            foreach (var kv in stamped)
            {
                var el = doc.GetElement(kv.Key);
                if (el != null && el.Category != null && el.Category.CategoryType == CategoryType.Model && !IsEndCut(el)) inModel.UnionWith(kv.Value.Ids);
            }
            // byPrint maps each print to a queue of plan ids that have no element in the model
            // yet; these are the candidates for a new handle.
            var byPrint = new Dictionary<string, Queue<string>>();
            // One that is not in the plan any more: if the plan still has a
            // different element that prints to the same, the drawing's handle
            // of it was prepared again -- the element is the same.
            var carried = new Dictionary<string, string>();
            // Stamps are walked in ordinal order of their element id text, so the pairing below
            // comes out the same on every run. For an old id, only the first print seen is kept.
            foreach (var kv in stamped.OrderBy(x => x.Key.ToString(), StringComparer.Ordinal))
                for (int i = 0; i < kv.Value.Ids.Count; i++)
                {
                    var oldId = kv.Value.Ids[i];
                    var oldP = kv.Value.Prints[i];
                    if (!built.ContainsKey(oldId))
                    {
                        if (!carried.ContainsKey(oldId)) carried[oldId] = oldP;
                        if (!up.GoneNames.ContainsKey(oldId))
                        {
                            var el = doc.GetElement(kv.Key);
                            // The model element's name is kept for the list of gone elements,
                            // because the plan no longer has a type to show for that id.
                            up.GoneNames[oldId] = el != null ? RevitKit.CleanName(el.Name) : "";
                        }
                    }
                }
            foreach (var e in plan.Elements)
            {
                // Only built plan ids that are not yet in the model enter the queues. Their prints
                // are read from prints, so prints must hold every built id.
                if (e.Id == null || !built.ContainsKey(e.Id) || inModel.Contains(e.Id)) continue;
                var p = prints[e.Id];
                Queue<string> q;
                if (!byPrint.TryGetValue(p, out q)) byPrint[p] = q = new Queue<string>();
                if (!q.Contains(e.Id)) q.Enqueue(e.Id);
            }
            // Each old id, in ordinal order, takes the first waiting plan id with the same print;
            // with none, or with an empty print, it is gone. Example: old "A12" printed P and an
            // unstamped new "A40" printed P give Renamed[A12] = A40, and A40 is then not new.
            foreach (var kv in carried.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                Queue<string> q;
                if (!string.IsNullOrEmpty(kv.Value) && byPrint.TryGetValue(kv.Value, out q) && q.Count > 0) up.Renamed[kv.Key] = q.Dequeue();
                else up.Gone.Add(kv.Key);
            }
            var renamedTo = new HashSet<string>(up.Renamed.Values);

            // New holds the built ids that have no model element and were not claimed by a rename.
            foreach (var id in built.Keys)
                if (!inModel.Contains(id) && !renamedTo.Contains(id)) up.New.Add(id);

            // Every element of the plan the model already has under its handle;
            // the elements of the model that have none correspond to no element
            // of the plan and are left alone: they are not removed.
            var live = new Dictionary<ElementId, List<string>>();
            var remove = new HashSet<ElementId>();
            // A stamp stays only when all its ids are still in the plan, directly or renamed, with
            // their old prints. none means that no id of the stamp is in the plan. Example: in a
            // stamp [B1,B2] where B2's print changed, all is false and none is false, so the stamp
            // is removed and both ids are built again.
            foreach (var kv in stamped)
            {
                var liveIds = new List<string>();
                bool all = true, none = true;
                for (int i = 0; i < kv.Value.Ids.Count; i++)
                {
                    var oldId = kv.Value.Ids[i];
                    var oldP = kv.Value.Prints[i];
                    if (built.ContainsKey(oldId))
                    {
                        none = false;
                        liveIds.Add(oldId);
                        if (prints[oldId] == oldP) up.Same.Add(oldId);
                        else { up.Changed.Add(oldId); all = false; }
                    }
                    else
                    {
                        string bid;
                        if (up.Renamed.TryGetValue(oldId, out bid))
                        {
                            none = false;
                            liveIds.Add(bid);
                            // A renamed id with a new print does not go into Changed, but it still
                            // makes its stamp be built again.
                            if (prints[bid] == oldP) up.Same.Add(bid); else all = false;
                        }
                        else all = false;
                    }
                }
                live[kv.Key] = liveIds;
                if (!all)
                {
                    if (none && keepGone) up.KeptRemoved++;
                    else remove.Add(kv.Key);
                }
            }
            // An id found unchanged in one stamp and changed in another is taken as changed.
            foreach (var id in up.Changed) up.Same.Remove(id);

            // build starts from the changed ids, the new ids and every live id of each removed
            // stamp.
            var build = new HashSet<string>(up.Changed);
            build.UnionWith(up.New);
            foreach (var id in remove) build.UnionWith(live[id]);

            // The elements the plan's openings cut into, by the plan.
            var holesOf = new Dictionary<string, List<string>>();
            foreach (var e in built.Values)
                if (IsOpening(e, set) && !string.IsNullOrEmpty(e.In))
                {
                    List<string> l;
                    if (!holesOf.TryGetValue(e.In, out l)) holesOf[e.In] = l = new List<string>();
                    l.Add(e.Id);
                }
            // What is being built again, an opening with the element it cuts into
            // and what is cut.
            Action cascade = () =>
            {
                bool loop = true;
                while (loop)
                {
                    loop = false;
                    foreach (var id in build.ToList())
                    {
                        PlanElement e;
                        if (built.TryGetValue(id, out e) && IsOpening(e, set) && !string.IsNullOrEmpty(e.In)
                            && built.ContainsKey(e.In) && build.Add(e.In)) loop = true;
                        List<string> holes;
                        if (holesOf.TryGetValue(id, out holes))
                            foreach (var h in holes)
                                if (build.Add(h)) loop = true;
                    }
                    foreach (var kv in live)
                        if (!remove.Contains(kv.Key) && kv.Value.Any(build.Contains))
                        { remove.Add(kv.Key); foreach (var id in kv.Value) if (build.Add(id)) loop = true; loop = true; }
                }
            };
            cascade();

            // The beams, tie beams and walls that are kept are removed and built
            // again too where they touch (within 10 mm) what is removed or built
            // again: their skewed ends are cut against their neighbours. A slab,
            // strip or raft is tested by its body, not by its bounding box, which
            // would take in every neighbour beside it.
            var linear = new List<ElementId>();
            // linear holds the kept stamps whose main id is a beam, tie beam or wall and whose
            // element is a model element that is not an end cut.
            foreach (var kv in live)
            {
                if (remove.Contains(kv.Key) || kv.Value.Count == 0) continue;
                string main = MainId(kv.Value, built, set);
                if (main == null || !IsLinear(Builder.CategoryOf(set, built[main]))) continue;
                var el = doc.GetElement(kv.Key);
                if (el != null && el.Category != null && el.Category.CategoryType == CategoryType.Model && !IsEndCut(el)) linear.Add(kv.Key);
            }
            var touched = new HashSet<ElementId>();
            if (linear.Count > 0)
            {
                var outlines = new List<Outline>();
                // The pad widens each outline by 10 mm on every side, so elements that only touch
                // are still found.
                double pad = RevitKit.Mm(10);
                var boxes = new Dictionary<ElementId, BoundingBoxXYZ>();
                foreach (var id in linear)
                {
                    var bb = doc.GetElement(id).get_BoundingBox(null);
                    if (bb != null) boxes[id] = bb;
                }
                // A removed big element is tested by its real geometry against the linear ones;
                // any other removed element gives its bounding box, widened by the pad. A filter
                // error is ignored, and then that element marks no neighbours.
                foreach (var id in remove)
                {
                    var r = doc.GetElement(id);
                    if (r == null || r.Category == null || r.Category.CategoryType != CategoryType.Model || IsEndCut(r)) continue;
                    string main = live.ContainsKey(id) ? MainId(live[id], built, set) : null;
                    if (main != null && IsBig(Builder.CategoryOf(set, built[main])))
                    {
                        try { foreach (var a in new FilteredElementCollector(doc, linear).WherePasses(new ElementIntersectsElementFilter(r)).ToElementIds()) touched.Add(a); }
                        catch (Exception) { }
                        continue;
                    }
                    var bb = r.get_BoundingBox(null);
                    if (bb != null) outlines.Add(new Outline(bb.Min - new XYZ(pad, pad, pad), bb.Max + new XYZ(pad, pad, pad)));
                }
                var tol = doc.Application.ShortCurveTolerance;
                // Elements to be built are taken from the plan, because they are not in the model
                // yet: big ones by their plan body, others by PlanBox. Openings are skipped.
                foreach (var id in build)
                {
                    PlanElement e;
                    if (!built.TryGetValue(id, out e) || IsOpening(e, set)) continue;
                    if (IsBig(Builder.CategoryOf(set, e)))
                    {
                        Solid body = PlanSolid(e, set, tol);
                        if (body == null) continue;
                        try { foreach (var a in new FilteredElementCollector(doc, linear).WherePasses(new ElementIntersectsSolidFilter(body)).ToElementIds()) touched.Add(a); }
                        catch (Exception) { }
                    }
                    else
                    {
                        var o = PlanBox(e, set, pad);
                        if (o != null) outlines.Add(o);
                    }
                }
                // The tolerance is 0 because the pad already gives the 10 mm; a linear element is
                // touched when its own box meets any widened outline.
                foreach (var kv in boxes)
                {
                    var own = new Outline(kv.Value.Min, kv.Value.Max);
                    if (outlines.Any(t => t.Intersects(own, 0))) touched.Add(kv.Key);
                }
            }

            // Neighbours counts only the ids a touched stamp adds to build that were not there
            // already.
            foreach (var id in touched.ToList())
                if (remove.Add(id))
                {
                    up.Neighbours += live[id].Count(x => !build.Contains(x));
                    build.UnionWith(live[id]);
                }
            cascade();     // whatever the neighbours cut is built again too
            up.Build.UnionWith(build);
            up.Remove.UnionWith(remove);

            // The elements of the model that are kept, with the category they
            // stand for in the plan.
            foreach (var kv in live)
            {
                if (remove.Contains(kv.Key) || kv.Value.Count == 0) continue;
                var el = doc.GetElement(kv.Key);
                if (el == null || el.Category == null || el.Category.CategoryType != CategoryType.Model || IsEndCut(el)) continue;
                string main = MainId(kv.Value, built, set);
                if (main != null) up.Keep[kv.Key] = Builder.CategoryOf(set, built[main]);
            }

            // The reference written the next time: the plan's own drawing handles,
            // so the next update finds the elements its drawing has now.
            foreach (var kv in stamped)
            {
                if (remove.Contains(kv.Key)) continue;
                if (!kv.Value.Ids.Any(id => up.Renamed.ContainsKey(id))) continue;
                var st = new ElementStamp { Key = kv.Value.Key };
                for (int i = 0; i < kv.Value.Ids.Count; i++)
                {
                    string nid;
                    st.Ids.Add(up.Renamed.TryGetValue(kv.Value.Ids[i], out nid) ? nid : kv.Value.Ids[i]);
                    st.Prints.Add(kv.Value.Prints[i]);
                }
                up.Restamp[kv.Key] = st;
            }
            return up;
        }

        /// <summary>
        /// The x and y extent comes from the circle (centre plus and minus the radius), the points,
        /// and the four corners of the rectangle turned by its angle in degrees. Example: Rect
        /// [0,0,400,200,90] gives corners at x ±100 and y ±200. Heights are set as in PlanSolid,
        /// and an element with no shape gives null.
        /// </summary>
        static Outline PlanBox(PlanElement e, BuildSettings set, double pad)
        {
            double minx = double.MaxValue, miny = double.MaxValue, maxx = double.MinValue, maxy = double.MinValue;
            Action<double, double> w = (x, y) =>
            {
                minx = Math.Min(minx, x); miny = Math.Min(miny, y);
                maxx = Math.Max(maxx, x); maxy = Math.Max(maxy, y);
            };
            if (e.Circle != null)
            {
                w(e.Circle[0] - e.Circle[2], e.Circle[1] - e.Circle[2]);
                w(e.Circle[0] + e.Circle[2], e.Circle[1] + e.Circle[2]);
            }
            foreach (var q in e.Pts) w(q[0], q[1]);
            if (e.Rect != null)
            {
                double a = e.Rect[4] * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
                double hx = e.Rect[2] / 2, hy = e.Rect[3] / 2;
                foreach (var k in new[] { new[] { 1.0, 1.0 }, new[] { 1.0, -1.0 }, new[] { -1.0, 1.0 }, new[] { -1.0, -1.0 } })
                    w(e.Rect[0] + k[0] * hx * ca - k[1] * hy * sa, e.Rect[1] + k[0] * hx * sa + k[1] * hy * ca);
            }
            if (minx > maxx || miny > maxy) return null;
            double z0 = set.Level.Elevation + RevitKit.Mm(set.OffsetMm + Math.Min(e.Bottom, e.Top));
            double z1 = set.Level.Elevation + RevitKit.Mm(set.OffsetMm + Math.Max(e.Bottom, e.Top));
            var p0 = RevitKit.Point(set.Origin, minx, miny, z0);
            var p1 = RevitKit.Point(set.Origin, maxx, maxy, z1);
            return new Outline(p0 - new XYZ(pad, pad, pad), p1 + new XYZ(pad, pad, pad));
        }

        static PlanFile Part(PlanFile plan, HashSet<string> ids)
        {
            // The copy keeps the plan's header, types and grids and takes only the elements to
            // build, in plan order, each id once.
            var sub = new PlanFile
            {
                Format = plan.Format, Version = plan.Version, Program = plan.Program,
                Drawing = plan.Drawing, Kind = plan.Kind, Units = plan.Units, Base = plan.Base,
                Types = plan.Types, Grids = plan.Grids
            };
            var done = new HashSet<string>();
            foreach (var e in plan.Elements)
                if (e.Id != null && ids.Contains(e.Id) && done.Add(e.Id)) sub.Elements.Add(e);
            return sub;
        }

        // The footings, strips and rafts of the plan that are unchanged and not
        // built again (piles, raft drops and pits left out).
        static List<PlanElement> HolderPlans(PlanFile plan, BuildSettings set, UpdatePlan up)
        {
            // Unchanged ids that are being built again are dropped, so the list holds only holders
            // left standing in the model.
            var still = new HashSet<string>(up.Same);
            still.ExceptWith(up.Build);
            var list = new List<PlanElement>();
            foreach (var e in plan.Elements)
            {
                if (e.Id == null || !still.Contains(e.Id) || e.Hole || e.Envelope) continue;
                var category = Builder.CategoryOf(set, e);
                var real = Categories.BuildAs(category);
                // A footing, strip or raft is picked by what it is built as. Piles, raft drops and
                // raft pits are left out by their own category, even when they are built as one of
                // those.
                if ((real == "pc_footing" || real == "rc_footing" || real == "pc_strip" || real == "raft") &&
                    category != "pile" && category != "raft_drop" && category != "raft_pit") list.Add(e);
            }
            return list;
        }

        static int RemoveOld(Document doc, HashSet<ElementId> ids)
        {
            // With nothing to remove, no transaction is opened.
            if (ids.Count == 0) return 0;
            int n = 0;
            using (var tx = new Transaction(doc, "QUADATRA update: the old elements out"))
            {
                tx.Start();
                var qw = new QuietWarnings(true, false);
                qw.On(tx);
                // An id that is no longer in the document, such as one deleted along with an
                // earlier one, is skipped and not counted. A failed delete or a failed commit
                // throws, and the caller turns that into a rollback of the whole group.
                foreach (var id in ids)
                    if (doc.GetElement(id) != null)
                    {
                        try { doc.Delete(id); n++; }
                        catch (Exception ex) { throw new InvalidOperationException("Revit did not let the old element " + id + " be removed (" + ex.Message + ")", ex); }
                    }
                if (tx.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit did not let the old elements be removed" + (qw.Errors.Count > 0 ? ": " + string.Join("; ", qw.Errors) : "."));
            }
            return n;
        }

        // The same model: it is kept under its own name, at the file it is now
        // updated from, with the date of this time.
        static void Renew(BuildRecord rec, PlanFile plan, string path, BuildSettings set)
        {
            rec.File = path;
            // Drawing and Program keep their old values when the new plan has none. The time is
            // written in the invariant culture, so it looks the same on any machine.
            rec.Drawing = plan.Drawing ?? rec.Drawing;
            rec.Program = plan.Program ?? rec.Program;
            rec.Updated = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            rec.LineUpMm = set.LineUpMm;
            // Each mapping entry is written into the record's map, and a null category is stored
            // as "skip".
            foreach (var kv in set.CategoryOfType) rec.Map[kv.Key] = kv.Value ?? "skip";
        }

        static void Restamp(Document doc, BuildRecord rec, PlanFile plan, string path, BuildSettings set, UpdatePlan up)
        {
            // Only the record and the restamped stamps are written; when Record fails, the group
            // is rolled back and nothing is kept.
            using (var update = new TransactionGroup(doc, "QUADATRA update"))
            {
                update.Start();
                Renew(rec, plan, path, set);
                if (PlanStore.Record(doc, rec, new BuildResult(), new Dictionary<string, string>(), up.Restamp) != null)
                {
                    update.RollBack();
                    return;
                }
                update.Assimilate();
            }
        }

        static string Summary(UpdatePlan up, bool done)
        {
            // same counts only the unchanged ids that are not built again. others is build minus
            // changed minus new: the ids pulled in by the cascade or by neighbours. Example: 12
            // built, 3 changed and 2 new give 7 built again with them.
            int same = up.Same.Count(id => !up.Build.Contains(id));
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(same + " unchanged" + (done ? ", kept as they were" : ", kept as they are") +
                (up.Renamed.Count > 0 ? " (" + up.Renamed.Count + " of them with a new handle in the drawing: the plan was prepared again)" : ""));
            sb.AppendLine(up.Changed.Count + " changed in the drawing" + (done ? ": built again" : ": built again"));
            sb.AppendLine(up.New.Count + " new (or not made last time)" + (done ? ": built" : ": built"));
            if (up.Gone.Count > 0) sb.AppendLine(up.Gone.Count + " no longer in the drawing: " + (up.KeptRemoved > 0 ? "kept in the model" : "removed from the model"));
            int others = up.Build.Count - up.Changed.Count - up.New.Count;
            if (others > 0) sb.AppendLine(others + " unchanged but built again with what changed (a beam into a changed footing or column, a beam joined into one with a changed one, the openings of a slab)");
            return sb.ToString().TrimEnd();
        }

        static string Lists(UpdatePlan up, PlanFile plan, BuildSettings set)
        {
            // A plan element is shown as its type and id; a gone id is shown with the stored model
            // name. Each section is sorted ordinally, cut at 60 ids with an ellipsis, and left out
            // when it is empty.
            var byId = new Dictionary<string, PlanElement>();
            foreach (var e in plan.Elements)
                if (e.Id != null && !byId.ContainsKey(e.Id)) byId[e.Id] = e;
            Func<string, string> name = id =>
            {
                PlanElement e;
                return byId.TryGetValue(id, out e) ? e.Type + " (" + id + ")"
                    : (up.GoneNames.ContainsKey(id) ? up.GoneNames[id] + " " : "") + "(" + id + ")";
            };
            var sb = new System.Text.StringBuilder();
            Action<string, IEnumerable<string>> section = (title, ids) =>
            {
                var list = ids.OrderBy(x => x, StringComparer.Ordinal).ToList();
                if (list.Count == 0) return;
                sb.AppendLine(title + " (" + list.Count + "):");
                sb.AppendLine("  " + string.Join(", ", list.Take(60).Select(name)) + (list.Count > 60 ? ", ..." : ""));
            };
            section("Changed", up.Changed);
            section("New", up.New);
            section("No longer in the drawing", up.Gone);
            section("Built again with them", up.Build.Where(id => !up.Changed.Contains(id) && !up.New.Contains(id)));
            return sb.ToString().TrimEnd();
        }
    }
}
