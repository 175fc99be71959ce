// Stand-in for Revit's API (FilteredElementCollector and the element filters): not the real Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document doc;
        private IEnumerable<Element> pool;

        /// <summary>
        /// With no filter applied, this stub lists and counts every element of the document, unlike
        /// Revit, which throws when a collector with no filter is iterated or read.
        /// </summary>
        public FilteredElementCollector(Document document)
        {
            doc = document;
            pool = document.Elements.Values.ToList();
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The input collection of ids is empty.");
            doc = document;
            pool = elementIds.Select(document.GetElement).Where(e => e != null).Distinct().ToList();
        }

        /// <summary>The elements a view shows: those it owns and the model elements it does not hide.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            doc = document;
            var view = document.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view.");
            bool model = !(view is ViewDrafting);   // a drafting view shows only what is drawn in it
            // An element not owned by a view is kept only when its category is a model category,
            // so datum elements such as levels and grids that the view shows are left out here,
            // unlike Revit's view collector, which returns them.
            pool = document.Elements.Values.Where(e => e.Data.OwnerViewId == viewId.Value
                || (model && e.Data.OwnerViewId < 0 && !(e is ElementType) && e.Category != null && e.Category.CategoryType == CategoryType.Model && view.Shows(e))).ToList();
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WhereElementIsElementType() { pool = pool.Where(e => e is ElementType).ToList(); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { pool = pool.Where(e => !(e is ElementType)).ToList(); return this; }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            pool = pool.Where(filter.PassesFilter).ToList();
            return this;
        }

        public IList<Element> ToElements() => pool.ToList();
        public ICollection<ElementId> ToElementIds() => pool.Select(e => e.Id).ToList();
        public int GetElementCount() => pool.Count();
        public IEnumerator<Element> GetEnumerator() => pool.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class ElementFilter
    {
        public abstract bool PassesFilter(Element element);
        public bool PassesFilter(Document document, ElementId elementId)
        {
            Element e = document.GetElement(elementId);
            return e != null && PassesFilter(e);
        }
        public bool Inverted { get; protected set; }
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) : this(type, false) { }
        /// <summary>
        /// Any type is accepted here, unlike Revit, which throws an ArgumentException for API
        /// classes that have no native counterpart and must be filtered through a base class.
        /// </summary>
        public ElementClassFilter(Type type, bool inverted) { this.type = type; Inverted = inverted; }
        public override bool PassesFilter(Element element) => type.IsInstanceOfType(element) != Inverted;
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly long category;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) { this.category = (long)category; Inverted = inverted; }
        public ElementCategoryFilter(ElementId categoryId) { category = categoryId.Value; }
        public override bool PassesFilter(Element element) => (element.Data.Category == category) != Inverted;
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = new HashSet<long>(categories.Select(c => (long)c)); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) { categories = new HashSet<long>(categoryIds.Select(c => c.Value)); }
        public override bool PassesFilter(Element element) => categories.Contains(element.Data.Category) != Inverted;
    }

    /// <summary>Elements whose box meets the outline.</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline;
        private readonly double tolerance;
        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, 0) { }
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance) { this.outline = outline; this.tolerance = tolerance; }
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) { this.outline = outline; Inverted = inverted; }
        public override bool PassesFilter(Element element)
        {
            var bb = element.get_BoundingBox(null);
            bool meets = bb != null && outline.Intersects(new Outline(bb.Min, bb.Max), tolerance);
            return meets != Inverted;
        }
    }

    /// <summary>Elements whose solid shares volume with the solid.</summary>
    public partial class ElementIntersectsSolidFilter : ElementFilter
    {
        private readonly Solid solid;
        public ElementIntersectsSolidFilter(Solid solid) : this(solid, false) { }
        public ElementIntersectsSolidFilter(Solid solid, bool inverted) { this.solid = solid; Inverted = inverted; }
        public override bool PassesFilter(Element element)
        {
            var own = element.CutSolids();
            bool meets = own != null && Shares(own.SelectMany(s => s.Pieces), solid.Pieces);
            return meets != Inverted;
        }

        internal static bool Shares(IEnumerable<ConvexPiece> a, IEnumerable<ConvexPiece> b)
        {
            var bl = b.ToList();
            foreach (ConvexPiece p in a)
                foreach (ConvexPiece q in bl)
                {
                    var x = p.Intersect(q);
                    if (x != null && x.Volume() > 1e-9) return true;
                }
            return false;
        }
    }

    /// <summary>Elements whose solid shares volume with the element's.</summary>
    public partial class ElementIntersectsElementFilter : ElementFilter
    {
        private readonly Element other;
        public ElementIntersectsElementFilter(Element element) : this(element, false) { }
        public ElementIntersectsElementFilter(Element element, bool inverted) { other = element; Inverted = inverted; }
        public override bool PassesFilter(Element element)
        {
            if (element.Id == other.Id) return Inverted;
            var a = element.CutSolids(); var b = other.CutSolids();
            bool meets = a != null && b != null && Element.BoxesMeet(element, other, 1e-6)
                && ElementIntersectsSolidFilter.Shares(a.SelectMany(s => s.Pieces), b.SelectMany(s => s.Pieces));
            return meets != Inverted;
        }
    }

    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule rule;
        public ElementParameterFilter(FilterRule rule) : this(rule, false) { }
        public ElementParameterFilter(FilterRule rule, bool inverted) { this.rule = rule; Inverted = inverted; }
        public override bool PassesFilter(Element element) => rule.Passes(element) != Inverted;
    }

    /// <summary>A set of elements (what a command is handed).</summary>
    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> items = new List<Element>();
        public bool Insert(Element element) { if (items.Contains(element)) return false; items.Add(element); return true; }
        public bool Contains(Element element) => items.Contains(element);
        public void Clear() => items.Clear();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
