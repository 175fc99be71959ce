// Stand-in for Revit's API (views, what they show and how, view filters, annotation): not the real Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        internal View() { Data.Category = (long)BuiltInCategory.OST_Views; Data.Extra["Scale"] = 100; }

        public ViewType ViewType => Data.Extra.TryGetValue("ViewType", out object v) ? (ViewType)v : ViewType.Undefined;
        public bool IsTemplate => Data.Extra.TryGetValue("Template", out object t) && (bool)t;

        public ElementId ViewTemplateId
        {
            get => new ElementId(Data.Extra.TryGetValue("TemplateId", out object t) ? (long)t : -1);
            set { Changing(); Data.Extra["TemplateId"] = value.Value; }
        }

        public DisplayStyle DisplayStyle
        {
            get => Data.Extra.TryGetValue("Style", out object s) ? (DisplayStyle)s : DisplayStyle.HLR;
            set { Changing(); Data.Extra["Style"] = value; }
        }

        public ViewDetailLevel DetailLevel
        {
            get => Data.Extra.TryGetValue("Detail", out object s) ? (ViewDetailLevel)s : ViewDetailLevel.Coarse;
            set { Changing(); Data.Extra["Detail"] = value; }
        }

        public int Scale
        {
            get => (int)Data.Extra["Scale"];
            set
            {
                if (value < 1 || value > 24000) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("value", "The scale must be between 1 and 24000.");
                Changing(); Data.Extra["Scale"] = value;
            }
        }

        internal override void CheckName(string name)
        {
            if (Document != null && Document.Elements.Values.OfType<View>().Any(v => !ReferenceEquals(v, this) && v.ViewType == ViewType && v.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use by another view.");
        }

        // ------------------------------------------------------------------ filters

        public bool IsFilterApplied(ElementId filterElementId) => Data.Filters.ContainsKey(filterElementId.Value);

        public void AddFilter(ElementId filterElementId)
        {
            if (!(Document.GetElement(filterElementId) is ParameterFilterElement)) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a filter.");
            if (IsTemplate == false && ViewTemplateId != ElementId.InvalidElementId)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view's filters are set by its view template.");
            Changing();
            Data.Filters[filterElementId.Value] = true;
        }

        public bool GetFilterVisibility(ElementId filterElementId)
        {
            if (!Data.Filters.TryGetValue(filterElementId.Value, out bool v)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
            return v;
        }

        public void SetFilterVisibility(ElementId filterElementId, bool visibility)
        {
            if (!Data.Filters.ContainsKey(filterElementId.Value)) throw new Autodesk.Revit.Exceptions.ArgumentException("The filter is not applied to the view.");
            Changing();
            Data.Filters[filterElementId.Value] = visibility;
        }

        // ------------------------------------------------------------------ hiding and overrides

        public void HideElements(ICollection<ElementId> elementIdSet)
        {
            Changing();
            foreach (ElementId id in elementIdSet) Data.Hidden.Add(id.Value);
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (Document.GetElement(elementId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (IsTemplate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A view template shows no elements.");
            Changing();
            Data.Overrides[elementId.Value] = overrideGraphicSettings.Copy();
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
            => Data.Overrides.TryGetValue(elementId.Value, out OverrideGraphicSettings o) ? o.Copy() : new OverrideGraphicSettings();

        /// <summary>Whether the view shows the element: not hidden by hand nor by a filter it passes.</summary>
        internal bool Shows(Element e)
        {
            if (Data.Hidden.Contains(e.Id.Value)) return false;
            foreach (var kv in Data.Filters)
                if (!kv.Value && Document.GetElement(new ElementId(kv.Key)) is ParameterFilterElement f && f.Passes(e)) return false;
            return true;
        }

        // ------------------------------------------------------------------ duplicates

        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption) => !IsTemplate && (this is ViewPlan || this is View3D || this is ViewDrafting);

        /// <summary>
        /// The option is ignored here: every duplicate drops the view's own elements, its hidden
        /// elements and its overrides. In Revit the option shapes the copy: WithDetailing also
        /// copies the view's detail elements, and AsDependent makes a dependent view.
        /// </summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated.");
            var copy = (View)Activator.CreateInstance(GetType(), true);
            copy.Data = Data.Clone();
            copy.Data.Entities.Clear();
            copy.Data.Overrides.Clear();
            copy.Data.Hidden.Clear();
            string name = Name + " Copy 1";
            for (int i = 2; Document.Elements.Values.OfType<View>().Any(v => v.ViewType == ViewType && v.Name == name); i++) name = Name + " Copy " + i;
            copy.Data.Name = name;
            Document.Add(copy);
            return copy.Id;
        }

        internal static T Make<T>(Document doc, string name, ViewType type, bool seed) where T : View, new()
        {
            var v = new T();
            v.Data.Name = name;
            v.Data.Extra["ViewType"] = type;
            if (seed) doc.Seed(v); else doc.Add(v);
            return v;
        }
    }

    public partial class ViewPlan : View
    {
        public ViewPlan() { }
        public Level GenLevel => Document.GetElement(new ElementId(Data.Extra.TryGetValue("Level", out object l) ? (long)l : -1)) as Level;

        /// <summary>
        /// viewFamilyTypeId is neither checked nor used, so the result is always a floor plan. In
        /// Revit the type decides the kind of plan, and a structural plan type gives a structural
        /// plan.
        /// </summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level ?? throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var v = Make<ViewPlan>(document, level.Name, ViewType.FloorPlan, false);
            v.Data.Extra["Level"] = levelId.Value;
            v.Data.LevelId = levelId.Value;
            return v;
        }
    }

    public partial class View3D : View
    {
        public View3D() { }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view type.");
            int n = document.Elements.Values.OfType<View3D>().Count() + 1;
            string name = "3D View " + n;
            while (document.Elements.Values.OfType<View3D>().Any(v => v.Name == name)) name = "3D View " + (++n);
            return Make<View3D>(document, name, ViewType.ThreeD, false);
        }
    }

    public partial class ViewDrafting : View
    {
        public ViewDrafting() { }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.Drafting)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a drafting view type.");
            int n = document.Elements.Values.OfType<ViewDrafting>().Count() + 1;
            return Make<ViewDrafting>(document, "Drafting " + n, ViewType.DraftingView, false);
        }
    }

    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamilyType() { }
        public ViewFamily ViewFamily => Data.Extra.TryGetValue("ViewFamily", out object f) ? (ViewFamily)f : ViewFamily.Invalid;
    }

    public partial class TextNoteType : ElementType { internal TextNoteType() { Data.Category = (long)BuiltInCategory.OST_TextNotes; } }

    public partial class TextNote : Element
    {
        internal TextNote() { Data.Category = (long)BuiltInCategory.OST_TextNotes; }
        public string Text => Data.Extra.TryGetValue("Text", out object t) ? (string)t : "";

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            if (!(document.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            if (!(document.GetElement(typeId) is TextNoteType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a text type.");
            var t = new TextNote();
            t.Data.OwnerViewId = viewId.Value;
            t.Data.TypeId = typeId.Value;
            t.Data.Point = position;
            t.Data.Extra["Text"] = text;
            return document.Add(t);
        }
    }

    public partial class FillPattern
    {
        internal FillPattern(string name, FillPatternTarget target, bool solid) { Name = name; Target = target; IsSolidFill = solid; }
        public string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }

    public partial class FillPatternElement : Element
    {
        internal FillPatternElement() { }
        public FillPattern GetFillPattern()
            => new FillPattern(Name, Data.Extra.TryGetValue("Target", out object t) ? (FillPatternTarget)t : FillPatternTarget.Drafting,
                Data.Extra.TryGetValue("Solid", out object s) && (bool)s);
    }

    public partial class FilledRegionType : ElementType
    {
        internal FilledRegionType() { Data.Category = (long)BuiltInCategory.OST_DetailComponents; Data.Extra["FamilyName"] = "Filled region"; }

        public ElementId ForegroundPatternId
        {
            get => new ElementId(Data.Extra.TryGetValue("Fore", out object v) ? (long)v : -1);
            set { Changing(); Data.Extra["Fore"] = value.Value; }
        }

        public Color ForegroundPatternColor
        {
            get => Data.Extra.TryGetValue("ForeColor", out object v) ? (Color)v : new Color(0, 0, 0);
            set { Changing(); Data.Extra["ForeColor"] = new Color(value.Red, value.Green, value.Blue); }
        }

        public ElementId BackgroundPatternId
        {
            get => new ElementId(Data.Extra.TryGetValue("Back", out object v) ? (long)v : -1);
            set { Changing(); Data.Extra["Back"] = value.Value; }
        }

        public bool IsMasking
        {
            get => Data.Extra.TryGetValue("Masking", out object v) && (bool)v;
            set { Changing(); Data.Extra["Masking"] = value; }
        }
    }

    public partial class FilledRegion : Element
    {
        internal FilledRegion() { Data.Category = (long)BuiltInCategory.OST_DetailComponents; }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
            if (!(document.GetElement(viewId) is View)) throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            // Only closedness is checked here. Revit also rejects loops that cross or that do not
            // lie in the plane of the view.
            if (boundaries.Any(b => b.IsOpen())) throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries must be closed.");
            var r = new FilledRegion();
            r.Data.TypeId = typeId.Value;
            r.Data.OwnerViewId = viewId.Value;
            r.Data.Loops = boundaries.Select(b => b.ToList()).ToList();
            return document.Add(r);
        }
    }

    /// <summary>A model or detail line.</summary>
    public partial class CurveElement : Element
    {
        internal CurveElement() { Data.Category = (long)BuiltInCategory.OST_Lines; }
    }

    public partial class OverrideGraphicSettings
    {
        internal Color ProjectionLineColor, SurfaceForegroundPatternColor;
        internal bool Halftone;

        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        /// <summary>
        /// This setter drops its argument and nothing reads it back, as do the pattern id setters
        /// and the cut pattern colour setter below. Revit's OverrideGraphicSettings keeps each of
        /// these values.
        /// </summary>
        public OverrideGraphicSettings SetCutLineColor(Color color) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) => this;
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) => this;
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }

        /// <summary>
        /// The range is checked as in Revit, but unlike Revit the value is not kept.
        /// </summary>
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency)
        {
            if (transparency < 0 || transparency > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("transparency", "Between 0 and 100.");
            return this;
        }

        public Color ProjectionLineColorValue => ProjectionLineColor;
        public Color SurfaceForegroundPatternColorValue => SurfaceForegroundPatternColor;
        public bool Halftoned => Halftone;

        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }

    // ---------------------------------------------------------------------- view filters

    public abstract partial class FilterRule
    {
        internal abstract bool Passes(Element e);
    }

    /// <summary>A rule that a string parameter equals a value.</summary>
    public partial class FilterStringRule : FilterRule
    {
        private readonly long parameter;
        private readonly string value;
        internal FilterStringRule(ElementId parameterId, string ruleString) { parameter = parameterId.Value; value = ruleString; }

        internal override bool Passes(Element e)
        {
            if (parameter == (long)BuiltInParameter.ALL_MODEL_FAMILY_NAME)
            {
                var t = e.Document.GetElement(e.GetTypeId()) as ElementType;
                return t != null && string.Equals(t.FamilyName, value, StringComparison.OrdinalIgnoreCase);
            }
            // A string rule compares text: a parameter that holds an element id never equals it.
            var p = e.get_Parameter((BuiltInParameter)parameter);
            return p != null && p.StorageType == StorageType.String && string.Equals(p.AsValueString(), value, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, string value) => new FilterStringRule(parameter, value);
    }

    public static partial class ParameterFilterUtilities
    {
        /// <summary>
        /// This stub gives the same five parameters whatever the document and categories. Revit
        /// works the list out from the categories passed, so there it can be shorter, empty or much
        /// longer.
        /// </summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document aDoc, ICollection<ElementId> categories)
            => new List<ElementId>
            {
                new ElementId(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM), new ElementId(BuiltInParameter.ELEM_FAMILY_PARAM),
                new ElementId(BuiltInParameter.ELEM_TYPE_PARAM), new ElementId(BuiltInParameter.ALL_MODEL_MARK),
                new ElementId(BuiltInParameter.ALL_MODEL_FAMILY_NAME),
            };
    }

    public partial class ParameterFilterElement : Element
    {
        internal ParameterFilterElement() { }

        internal HashSet<long> Categories => (HashSet<long>)Data.Extra["Categories"];
        internal ElementFilter Filter => (ElementFilter)Data.Extra["Filter"];

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            if (document.Elements.Values.OfType<ParameterFilterElement>().Any(f => f.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + name + "\" is already in use by another filter.");
            var f = new ParameterFilterElement();
            f.Data.Name = name;
            f.Data.Extra["Categories"] = new HashSet<long>(categories.Select(c => c.Value));
            f.Data.Extra["Filter"] = elementFilter;
            return document.Add(f);
        }

        internal bool Passes(Element e) => e.Category != null && Categories.Contains(e.Category.Id.Value) && Filter.PassesFilter(e);
    }
}
