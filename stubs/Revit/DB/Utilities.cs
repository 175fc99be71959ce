// Stand-in for Revit's API (joins, moves and turns, void cuts, exceptions, attributes): not the real Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    internal static class Tolerance
    {
        /// <summary>Revit's shortest curve, in feet (about 0.8 mm).</summary>
        public const double ShortCurve = 0.00256026;
    }

    public static partial class JoinGeometryUtils
    {
        private static readonly HashSet<long> Joinable = new HashSet<long>
        {
            (long)BuiltInCategory.OST_Walls, (long)BuiltInCategory.OST_Floors, (long)BuiltInCategory.OST_StructuralFraming,
            (long)BuiltInCategory.OST_StructuralColumns, (long)BuiltInCategory.OST_StructuralFoundation,
            (long)BuiltInCategory.OST_GenericModel, (long)BuiltInCategory.OST_Columns,
        };

        private static JoinLink Link(Document doc, Element a, Element b)
            => doc.State.Joins.FirstOrDefault(j => (j.Cutter == a.Id.Value && j.Cut == b.Id.Value) || (j.Cutter == b.Id.Value && j.Cut == a.Id.Value));

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement)
            => Link(document, firstElement, secondElement) != null;

        /// <summary>Joins two elements: the first cuts the second.</summary>
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (firstElement.Id == secondElement.Id) throw new Autodesk.Revit.Exceptions.ArgumentException("An element cannot be joined to itself.");
            if (!Joinable.Contains(firstElement.Data.Category) || !Joinable.Contains(secondElement.Data.Category)
                || (firstElement is FamilyInstance fa && fa.IsVoid) || (secondElement is FamilyInstance fb && fb.IsVoid))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be joined.");
            if (AreElementsJoined(document, firstElement, secondElement))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            document.TouchState();
            if (!Element.BoxesMeet(firstElement, secondElement, 1e-4))
                document.Frame.Posted.Add(new FailureMessage("Highlighted elements are joined but do not intersect.", FailureSeverity.Warning,
                    new[] { firstElement.Id, secondElement.Id }));
            document.State.Joins.Add(new JoinLink(firstElement.Id.Value, secondElement.Id.Value));
        }

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement)
        {
            var l = Link(document, firstElement, secondElement) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            return l.Cutter == firstElement.Id.Value;
        }

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            var l = Link(document, firstElement, secondElement) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            document.TouchState();
            long c = l.Cutter; l.Cutter = l.Cut; l.Cut = c;
        }

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element)
            => document.State.Joins.Where(j => j.Cutter == element.Id.Value || j.Cut == element.Id.Value)
                .Select(j => new ElementId(j.Cutter == element.Id.Value ? j.Cut : j.Cutter)).ToList();
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            Element e = document.GetElement(elementToMove) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (e.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is pinned.");
            e.MoveBy(translation);
            foreach (Element h in document.Elements.Values.Where(x => x.Data.HostId == e.Id.Value).ToList()) h.MoveBy(translation);
        }

        /// <summary>Turns an element about an axis (vertical for all but lines and curves).</summary>
        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            Element e = document.GetElement(elementToRotate) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element is not in the document.");
            if (e.Pinned) throw new Autodesk.Revit.Exceptions.ArgumentException("The element is pinned.");
            if (Math.Abs(Math.Abs(axis.Direction.Z) - 1) > 1e-9 && !(e.Data.Curve != null && e.Data.Point == null))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element can only be turned about a vertical axis.");
            Transform t = Transform.CreateRotationAtPoint(axis.Direction, angle, axis.Origin);
            e.TurnBy(t, angle * Math.Sign(axis.Direction.Z));
            foreach (Element h in document.Elements.Values.Where(x => x.Data.HostId == e.Id.Value).ToList()) h.TurnBy(t, angle * Math.Sign(axis.Direction.Z));
        }
    }

    public partial class Element
    {
        internal virtual void MoveBy(XYZ v)
        {
            Changing();
            var flat = new XYZ(v.X, v.Y, 0);
            var tr = Transform.CreateTranslation(flat);
            if (Data.Point != null) Data.Point = Data.Point + flat;
            if (Data.Curve != null) Data.Curve = Data.Curve.CreateTransformed(this is Wall ? tr : Transform.CreateTranslation(v));
            Data.Loops = Data.Loops.Select(l => l.Select(c => c.CreateTransformed(tr)).ToList()).ToList();
            if (Data.Extra.ContainsKey("Rect")) { Data.Extra["Rect"] = (XYZ)Data.Extra["Rect"] + v; Data.Extra["Rect2"] = (XYZ)Data.Extra["Rect2"] + v; }
            if (Math.Abs(v.Z) < 1e-12 || (Data.Curve != null && !(this is Wall))) return;
            foreach (BuiltInParameter bip in new[] { BuiltInParameter.INSTANCE_ELEVATION_PARAM, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM,
                BuiltInParameter.WALL_BASE_OFFSET, BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM,
                BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM })
                if (Data.Params.TryGetValue((long)bip, out ParamSlot s) && s.Value is double d) s.Value = d + v.Z;
        }

        internal virtual void TurnBy(Transform t, double angle)
        {
            Changing();
            if (Data.Point != null) { Data.Point = t.OfPoint(Data.Point); Data.Rotation += angle; }
            if (Data.Curve != null) Data.Curve = Data.Curve.CreateTransformed(t);
            Data.Loops = Data.Loops.Select(l => l.Select(c => c.CreateTransformed(t)).ToList()).ToList();
            if (Data.Extra.ContainsKey("Rect")) { Data.Extra["Rect"] = t.OfPoint((XYZ)Data.Extra["Rect"]); Data.Extra["Rect2"] = t.OfPoint((XYZ)Data.Extra["Rect2"]); }
        }
    }

    public static partial class InstanceVoidCutUtils
    {
        /// <summary>Walls, floors and instances of families set to be cut with voids can be cut.</summary>
        public static bool CanBeCutWithVoid(Element element)
            => element is HostObject || (element is FamilyInstance fi && fi.Symbol?.Family?.CutWithVoids == true);

        public static bool IsVoidInstanceCuttingElement(Element element) => element is FamilyInstance fi && fi.IsVoid;

        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            if (!CanBeCutWithVoid(element)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be cut with a void.");
            if (!IsVoidInstanceCuttingElement(cuttingInstance)) throw new Autodesk.Revit.Exceptions.ArgumentException("The instance has no void that cuts.");
            if (InstanceVoidCutExists(element, cuttingInstance)) throw new Autodesk.Revit.Exceptions.ArgumentException("The void cuts the element already.");
            document.TouchState();
            document.State.VoidCuts.Add(new JoinLink(cuttingInstance.Id.Value, element.Id.Value));
        }

        public static bool InstanceVoidCutExists(Element element, Element cuttingInstance)
            => element.Document.State.VoidCuts.Any(j => j.Cutter == cuttingInstance.Id.Value && j.Cut == element.Id.Value);
    }

    public partial class Family
    {
        /// <summary>"Cut with Voids When Loaded": a void instance may cut its instances.</summary>
        internal bool CutWithVoids
        {
            get => Data.Extra.TryGetValue("CutWithVoids", out object c) && (bool)c;
            set => Data.Extra["CutWithVoids"] = value;
        }
    }

    public partial class Element
    {
        /// <summary>A void instance shows no solid of its own.</summary>
        internal bool ShowsNoSolid => this is FamilyInstance fi && fi.IsVoid;
    }
}

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Stand-in for Revit's exceptions: not the real Revit.</summary>
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException() { }
        public ArgumentException(string message) : base(message) { }
        /// <summary>
        /// The parameter name is dropped in this stub, so the exception carries only the message,
        /// unlike Revit, whose ArgumentException keeps the name in its ParamName property.
        /// </summary>
        public ArgumentException(string paramName, string message) : base(message) { }
    }

    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string paramName) : base(paramName, "The input argument \"" + paramName + "\" should not be null.") { }
    }

    public class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException(string paramName, string message) : base(paramName, message) { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() : base("The user cancelled the operation.") { }
        public OperationCanceledException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    /// <summary>Stand-in for Revit's attributes: not the real Revit.</summary>
    public enum TransactionMode { Manual = 1, ReadOnly = 2 }

    public enum RegenerationOption { Manual = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        /// <summary>
        /// The option is ignored in this stub and the attribute keeps nothing, unlike Revit, whose
        /// RegenerationAttribute exposes it through its Option property.
        /// </summary>
        public RegenerationAttribute(RegenerationOption option) { }
    }
}
