// Stand-in for Revit's API (Autodesk.Revit.DB.ElementId): not the real Revit.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>The id of an element: a number, negative for the built-in categories and parameters.</summary>
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);

        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory category) { Value = (long)category; }
        public ElementId(BuiltInParameter parameter) { Value = (long)parameter; }

        public long Value { get; }

        public int Compare(ElementId other) => other == null ? 1 : Value.CompareTo(other.Value);
        public int CompareTo(ElementId other) => Compare(other);
        public bool Equals(ElementId other) => !ReferenceEquals(other, null) && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b)
            => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
        public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
        public static bool operator <=(ElementId a, ElementId b) => a.Value <= b.Value;
        public static bool operator >=(ElementId a, ElementId b) => a.Value >= b.Value;
    }
}
