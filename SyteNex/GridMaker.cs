using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace SyteNex
{
    /// <summary>
    /// Builds the axes of the plan as grids of the model, on the level the model is built on.
    ///
    /// An axis that already lies on the line of a grid of the model is left as it is, so a model
    /// that is built over again gets no second grid on the same line. An axis whose name a grid
    /// of the model already uses is not made either. The bubbles of the new grids are shown at
    /// the ends the plan gives them, in the plan views of the level.
    /// </summary>
    internal static class GridMaker
    {
        private const string What = "Grid (axis of the plan)";

        /// <summary>Make the grids. Tolerant: a grid that cannot be made is skipped and reported.</summary>
        public static void Make(Document doc, PlanFile plan, BuildSettings set, BuildResult result, View view)
        {
            if (plan.Grids.Count == 0) return;

            // Grids are made at the level's elevation, or at zero when no level is set.
            double z = set.Level != null ? set.Level.ProjectElevation : 0.0;

            // What the model has: the straight lines of its grids and every grid's name.
            double onLine = RevitKit.Mm(5.0);
            // Axes shorter than twice Revit's short-curve tolerance, or than 100 mm, are reported
            // as too short instead of being built.
            double minLength = Math.Max(doc.Application.ShortCurveTolerance * 2.0, RevitKit.Mm(100.0));
            List<Line> modelLines = new List<Line>();
            // Names compare ignoring case, so "a" and "A" count as the same grid name.
            HashSet<string> modelNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Element element in new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Grids)
                .WhereElementIsNotElementType()
                .ToElements())
            {
                // Every grid gives its name, but only straight ones give a line, so a curved grid
                // never marks an axis as taken.
                if (!string.IsNullOrEmpty(element.Name)) modelNames.Add(element.Name);
                Grid grid = element as Grid;
                if (grid == null) continue;
                try
                {
                    // A grid whose curve cannot be read still gives its name.
                    Line l = grid.IsCurved ? null : grid.Curve as Line;
                    if (l != null) modelLines.Add(l);
                }
                catch (Exception) { }
            }

            List<string> made = new List<string>();
            List<string> seen = new List<string>();
            List<string> taken = new List<string>();
            List<string> failed = new List<string>();
            // Each grid made in the model, with the plan's axis it was made from.
            List<KeyValuePair<Grid, PlanGrid>> ours = new List<KeyValuePair<Grid, PlanGrid>>();
            int bubbles = 0;   // the bubbles changed to what the plan says, over all views

            // The views the bubbles are set in: the given plan view, otherwise every plan view
            // of the level.
            bool onThisView = view is ViewPlan && !view.IsTemplate;
            List<View> levelViews = new List<View>();
            if (onThisView)
            {
                levelViews.Add(view);
            }
            else if (set.Level != null)
            {
                try
                {
                    levelViews.AddRange(new FilteredElementCollector(doc).OfClass(typeof(ViewPlan))
                        .Cast<ViewPlan>().Where(v => !v.IsTemplate && v.GenLevel != null && v.GenLevel.Id == set.Level.Id));
                }
                catch (Exception) { }
            }

            // Revit's warnings are muted for the grids' transaction and counted into the result.
            QuietWarnings quiet = new QuietWarnings(false, false);

            using (Transaction t = new Transaction(doc, "QUADATRA grids"))
            {
                t.Start();
                quiet.On(t);

                foreach (PlanGrid pg in plan.Grids)
                {
                    string name = RevitKit.CleanName(pg.Name);
                    XYZ a = RevitKit.Point(set.Origin, pg.A[0], pg.A[1], z);
                    XYZ b = RevitKit.Point(set.Origin, pg.B[0], pg.B[1], z);

                    // The checks run in this order, so an axis on an existing line is reported as
                    // taken even when its name is also in use.
                    if (a.DistanceTo(b) < minLength) { failed.Add(name + " (too short)"); continue; }

                    // An axis the model already has a grid on: the line is there.
                    if (modelLines.Any(l => OnLine(l, a, b, onLine))) { taken.Add(name); continue; }

                    // A name the model uses for a grid somewhere else: do not make a second one of
                    // the same name.
                    if (modelNames.Contains(name)) { seen.Add(name); continue; }

                    using (SubTransaction s = new SubTransaction(doc))
                    {
                        try
                        {
                            s.Start();
                            Line line = Line.CreateBound(a, b);
                            Grid grid = Grid.Create(doc, line);
                            grid.Name = name;           // by our name (the grid's one is derived)
                            s.Commit();
                            // Both sets are updated so that a later axis with the same name or on
                            // the same line is not made twice.
                            modelNames.Add(name);
                            modelLines.Add(line);
                            made.Add(name);
                            ours.Add(new KeyValuePair<Grid, PlanGrid>(grid, pg));
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // The rollback runs only when the subtransaction is still open, so
                                // a failed axis leaves nothing behind in the outer transaction.
                                if (s.HasStarted() && !s.HasEnded()) s.RollBack();
                            }
                            catch (Exception) { }
                            failed.Add(name + " (" + ex.Message + ")");
                        }
                    }
                }

                // The bubbles at the ends the plan says have them, in every view: regenerating
                // first gives the new grids their extents in those views.
                if (levelViews.Count > 0 && ours.Count > 0)
                {
                    // A failed regeneration is ignored, and the bubbles are still tried.
                    try { doc.Regenerate(); } catch (Exception) { }
                    foreach (View lv in levelViews)
                    {
                        foreach (KeyValuePair<Grid, PlanGrid> gp in ours)
                        {
                            // The line runs from A to B, so End0 is the plan's A end and End1 its
                            // B end; each change counts once per view.
                            if (Bubble(gp.Key, DatumEnds.End0, lv, gp.Value.BubbleA)) bubbles++;
                            if (Bubble(gp.Key, DatumEnds.End1, lv, gp.Value.BubbleB)) bubbles++;
                        }
                    }
                }

                if (t.Commit() != TransactionStatus.Committed)
                {
                    // When Revit refuses the transaction no grid exists, so the made list moves to
                    // failed and no ids are recorded.
                    failed.AddRange(made.Select(n => n + " (Revit did not accept the grids)"));
                    made.Clear();
                    ours.Clear();
                }
            }

            result.Warnings += quiet.Count;
            foreach (string e in quiet.Errors) result.RevitErrors.Add("grids: " + e);

            foreach (KeyValuePair<Grid, PlanGrid> gp in ours)
            {
                // Only grids that still exist after the commit are recorded.
                if (gp.Key.IsValidObject) { result.MadeIds.Add(gp.Key.Id); result.Add(What); }
            }

            if (made.Count > 0)
            {
                result.Notes.Add(made.Count + " grid(s) made from the axes of the plan: " + Names(made)
                    + (bubbles > 0 ? " (bubbles at the ends the drawing has them, in the view(s) "
                        + string.Join(", ", levelViews.Select(v => "\"" + v.Name + "\"")) + ")" : "") + ".");
                if (!onThisView)
                    result.Notes.Add("The grids show in the plan views (and sections and elevations), not in a 3D view: open the plan of the level "
                        + (set.Level != null ? "\"" + set.Level.Name + "\" " : "") + "to see them.");
            }
            if (taken.Count > 0)
                result.Notes.Add(taken.Count + " axis/axes of the plan already have a grid of the model on their line, left as it is: " + Names(taken) + ".");
            if (seen.Count > 0)
                result.Notes.Add(seen.Count + " axis/axes not made: a grid elsewhere in the model has the name: " + Names(seen)
                    + ". Check the base point: the plan may not sit where the grids of the model were made.");
            if (failed.Count > 0)
                result.Notes.Add(failed.Count + " axis/axes could not be made: " + string.Join("; ", failed.Take(20)) + (failed.Count > 20 ? " ..." : "") + ".");
        }

        private static string Names(List<string> names)
        {
            return string.Join(" ", names.Take(40)) + (names.Count > 40 ? " ..." : "");
        }

        /// <summary>True when the segment a-b is on the line l (same direction, same straight).</summary>
        private static bool OnLine(Line l, XYZ a, XYZ b, double tol)
        {
            XYZ p, q;
            try { p = l.GetEndPoint(0); q = l.GetEndPoint(1); }
            catch (Exception) { return false; }
            double ux = q.X - p.X, uy = q.Y - p.Y;
            double la = Math.Sqrt(ux * ux + uy * uy);
            double vx = b.X - a.X, vy = b.Y - a.Y;
            double lb = Math.Sqrt(vx * vx + vy * vy);
            if (la < 1e-9 || lb < 1e-9) return false;
            // Parallel (the cross product is near zero).
            if (Math.Abs(ux * vy - uy * vx) / (la * lb) > 1e-3) return false;
            // And on the line (the distance of both ends from it).
            double d1 = Math.Abs((a.X - p.X) * uy - (a.Y - p.Y) * ux) / la;
            // This is the distance from the infinite line, so an axis on the extension of a grid
            // counts as on it even when the two do not overlap.
            double d2 = Math.Abs((b.X - p.X) * uy - (b.Y - p.Y) * ux) / la;
            return d1 <= tol && d2 <= tol;
        }

        /// <summary>Set a grid's bubble in a view on or off; true when it changed.</summary>
        private static bool Bubble(Grid grid, DatumEnds end, View view, bool show)
        {
            try
            {
                // False when the bubble is already as asked or when Revit refuses the call in this
                // view.
                if (grid.IsBubbleVisibleInView(end, view) == show) return false;
                if (show) grid.ShowBubbleInView(end, view); else grid.HideBubbleInView(end, view);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
