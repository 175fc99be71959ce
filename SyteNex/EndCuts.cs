/*
 * Hides family instances whose family is named "QUADATRA end cut" in the generic model category.
 * It applies to plan, section, elevation, detail, 3D and walkthrough views. Hide collects the
 * matching instances and eligible views, then uses one transaction to add a shared filter to each
 * view and turn it off. When the filter cannot be used on a view, it hides the instances directly
 * instead. Watch queues views as they are added, and the idling handler processes that queue
 * later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SyteNex;

/// <summary>
/// Universal view filter: hides every QUADATRA end cut in every applicable view.
/// </summary>
internal static class EndCuts
{
    public const string FilterName = "QUADATRA end cuts";

    static readonly ViewType[] Kinds = new[]
    {
        ViewType.FloorPlan, ViewType.CeilingPlan, ViewType.EngineeringPlan, ViewType.AreaPlan,
        ViewType.Section, ViewType.Elevation, ViewType.Detail, ViewType.ThreeD, ViewType.Walkthrough
    };

    /// <summary>
    /// Holds newly added views paired with their document. OnChanged fills it, and OnIdling empties
    /// it. OnIdling puts an entry back while its document is still modifiable.
    /// </summary>
    static readonly List<KeyValuePair<Document, ElementId>> pending = new();

    public static List<ElementId> Instances(Document doc) =>
        new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_GenericModel)
            .OfClass(typeof(FamilyInstance))
            .Cast<FamilyInstance>()
            .Where(f => f.Symbol != null
                && string.Equals(f.Symbol.FamilyName, "QUADATRA end cut", StringComparison.OrdinalIgnoreCase))
            .Select(f => f.Id)
            .ToList();

    static bool Shows(View v) => v != null && v.IsValidObject && Kinds.Contains(v.ViewType);

    static List<View> Views(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(View))
            .Cast<View>()
            .Where(Shows)
            .ToList();

    /// <summary>
    /// Reuses a filter whose name matches FilterName, ignoring case. Otherwise it creates one on
    /// the generic model category that matches the family name, and sets made so Hide keeps the
    /// transaction even if no view changed. Returns null if that parameter cannot be filtered for
    /// the category or no rule can be built.
    /// </summary>
    static ParameterFilterElement Filter(Document doc, out bool made)
    {
        made = false;
        var existing = new FilteredElementCollector(doc)
            .OfClass(typeof(ParameterFilterElement))
            .Cast<ParameterFilterElement>()
            .FirstOrDefault(x => string.Equals(x.Name, FilterName, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;

        var cats = new List<ElementId> { new ElementId(BuiltInCategory.OST_GenericModel) };
        var pid = new ElementId(BuiltInParameter.ALL_MODEL_FAMILY_NAME);
        if (!ParameterFilterUtilities.GetFilterableParametersInCommon(doc, cats).Contains(pid)) return null;
        var rule = NameRule(pid, "QUADATRA end cut");
        if (rule == null) return null;

        existing = ParameterFilterElement.Create(doc, FilterName, cats, new ElementParameterFilter(rule));
        made = existing != null;
        return existing;
    }

    /// <summary>
    /// Finds CreateEqualsRule by reflection. It prefers the two-argument overload and otherwise
    /// calls the overload with a trailing bool, passing false. Returns null if neither is found.
    /// </summary>
    static FilterRule NameRule(ElementId pid, string value)
    {
        var t = typeof(ParameterFilterRuleFactory);
        var m = t.GetMethod("CreateEqualsRule", new[] { typeof(ElementId), typeof(string) });
        if (m != null) return m.Invoke(null, new object[] { pid, value }) as FilterRule;
        m = t.GetMethod("CreateEqualsRule", new[] { typeof(ElementId), typeof(string), typeof(bool) });
        if (m != null) return m.Invoke(null, new object[] { pid, value, false }) as FilterRule;
        return null;
    }

    /// <summary>
    /// Returns true only if this view was changed. With a filter, it adds the filter if missing and
    /// sets it hidden. If that throws on a view that has a template, it returns false. Otherwise,
    /// unless the view is a template, it hides the instances that exist, are not already hidden and
    /// can be hidden. Any exception gives false.
    /// </summary>
    static bool HideIn(View v, ParameterFilterElement filter, List<ElementId> ids)
    {
        try
        {
            if (filter != null)
            {
                try
                {
                    var changed = false;
                    if (!v.IsFilterApplied(filter.Id)) { v.AddFilter(filter.Id); changed = true; }
                    if (v.GetFilterVisibility(filter.Id)) { v.SetFilterVisibility(filter.Id, false); changed = true; }
                    return changed;
                }
                catch (Exception) { if (v.ViewTemplateId != ElementId.InvalidElementId) return false; }
            }
            if (v.IsTemplate) return false;

            var doc = v.Document;
            var vis = ids.Where(id =>
            {
                var e = doc.GetElement(id);
                return e != null && !e.IsHidden(v) && e.CanBeHidden(v);
            }).ToList();
            if (vis.Count == 0) return false;
            v.HideElements(vis);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static int Hide(Document doc, List<View> views = null)
    {
        try
        {
            // A modifiable document already has a transaction open, and a new Transaction cannot
            // start there, so nothing is done.
            if (doc == null || doc.IsFamilyDocument || doc.IsReadOnly || doc.IsModifiable) return 0;

            var ids = Instances(doc);
            if (ids.Count == 0) return 0;

            // Views passed in by the caller are checked by Shows too; for example, a schedule view
            // in the list is dropped.
            var target = (views ?? Views(doc)).Where(Shows).ToList();
            if (target.Count == 0) return 0;

            using (var t = new Transaction(doc, "QUADATRA end cuts hidden"))
            {
                t.Start();
                new QuietWarnings(false, false).On(t);

                ParameterFilterElement filter = null;
                var made = false;
                try { filter = Filter(doc, out made); } catch (Exception) { filter = null; made = false; }

                var n = 0;
                foreach (var v in target) if (HideIn(v, filter, ids)) n++;

                // Rolls back when nothing changed. Creating the filter alone is still enough to
                // commit.
                if (n == 0 && !made) { t.RollBack(); return 0; }

                // Returns the number of changed views, or 0 if the commit fails.
                return t.Commit() == TransactionStatus.Committed ? n : 0;
            }
        }
        catch (Exception) { return 0; }
    }

    public static void Watch(UIControlledApplication app)
    {
        app.ControlledApplication.DocumentChanged += OnChanged;
        app.Idling += OnIdling;
    }

    public static void Unwatch(UIControlledApplication app)
    {
        try
        {
            app.ControlledApplication.DocumentChanged -= OnChanged;
            app.Idling -= OnIdling;
        }
        catch (Exception) { }
    }

    static void OnChanged(object sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
    {
        try
        {
            var doc = e.GetDocument();
            if (doc == null || doc.IsFamilyDocument) return;
            // Only added elements of class View are queued. Validity and view type are checked
            // later, when idle.
            foreach (var id in e.GetAddedElementIds(new ElementClassFilter(typeof(View))))
                pending.Add(new KeyValuePair<Document, ElementId>(doc, id));
        }
        catch (Exception) { }
    }

    static void OnIdling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
    {
        if (pending.Count == 0) return;

        // Copies and clears the queue before the loop, so entries put back during the loop wait
        // for the next idle event.
        var todo = new List<KeyValuePair<Document, ElementId>>(pending);
        pending.Clear();

        foreach (var item in todo)
        {
            try
            {
                var doc = item.Key;
                if (doc == null || !doc.IsValidObject || doc.IsReadOnly) continue;
                // The document is still inside a transaction, so the entry is kept for a later
                // idle event.
                if (doc.IsModifiable) { pending.Add(item); continue; }

                var v = doc.GetElement(item.Value) as View;
                if (Shows(v)) Hide(doc, new List<View> { v });
            }
            catch (Exception) { }
        }
    }
}
