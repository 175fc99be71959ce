// Stand-in for Revit's API (Autodesk.Revit.DB.Structure): not the real Revit. Analytical members, their
// association with the physical elements, and the join ends of framing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Structure
{
    /// <summary>
    /// Revit's enumeration also has Brace (2) and UnknownFraming (5), which are not here.
    /// </summary>
    public enum StructuralType { NonStructural = 0, Beam = 1, Column = 3, Footing = 4 }

    public enum StructuralMaterialType { Undefined = 0, Steel = 1, Concrete = 2, Wood = 4, Other = 5 }

    public enum AnalyticalStructuralRole
    {
        StructuralRoleUnset = 0, StructuralRoleBeam = 1, StructuralRoleColumn = 2,
    }

    public abstract partial class AnalyticalElement : Element
    {
        internal AnalyticalElement() { Data.Category = (long)BuiltInCategory.OST_AnalyticalMember; }
    }

    /// <summary>An analytical member: a line of the analytical model.</summary>
    public partial class AnalyticalMember : AnalyticalElement
    {
        internal AnalyticalMember() { }

        public static AnalyticalMember Create(Document document, Curve curve)
        {
            if (curve == null || curve.Length < Tolerance.ShortCurve) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is too short.");
            var m = new AnalyticalMember();
            m.Data.Curve = curve;
            m.Data.Extra["Role"] = AnalyticalStructuralRole.StructuralRoleUnset;
            return document.Add(m);
        }

        public Curve GetCurve() => Data.Curve;

        public AnalyticalStructuralRole StructuralRole
        {
            get => (AnalyticalStructuralRole)Data.Extra["Role"];
            set { Changing(); Data.Extra["Role"] = value; }
        }

        public bool IsValidStructuralRole(AnalyticalStructuralRole role) => role != AnalyticalStructuralRole.StructuralRoleUnset;

        public ElementId SectionTypeId
        {
            get => new ElementId(Data.Extra.TryGetValue("Section", out object s) ? (long)s : -1);
            set { Changing(); Data.Extra["Section"] = value.Value; }
        }

        public bool IsValidSectionTypeId(ElementId sectionTypeId) => Document.GetElement(sectionTypeId) is FamilySymbol;

        public ElementId MaterialId
        {
            get => new ElementId(Data.Extra.TryGetValue("Material", out object s) ? (long)s : -1);
            set { Changing(); Data.Extra["Material"] = value.Value; }
        }

        public double CrossSectionRotation
        {
            get => Data.Extra.TryGetValue("Rotation", out object r) ? (double)r : 0;
            set { Changing(); Data.Extra["Rotation"] = value; }
        }
    }

    /// <summary>Which analytical elements stand for which physical ones.</summary>
    public partial class AnalyticalToPhysicalAssociationManager
    {
        private readonly Document doc;
        private AnalyticalToPhysicalAssociationManager(Document d) { doc = d; }

        public static AnalyticalToPhysicalAssociationManager GetAnalyticalToPhysicalAssociationManager(Document doc)
            => doc.IsFamilyDocument ? null : new AnalyticalToPhysicalAssociationManager(doc);

        private Association Of(ElementId id)
            => doc.State.Associations.FirstOrDefault(a => a.Analytical.Contains(id.Value) || a.Physical.Contains(id.Value));

        public bool HasAssociation(ElementId id) => Of(id) != null;

        /// <summary>The elements on the other side of the association.</summary>
        public ISet<ElementId> GetAssociatedElementIds(ElementId id)
        {
            var a = Of(id);
            if (a == null) return new HashSet<ElementId>();
            var other = a.Analytical.Contains(id.Value) ? a.Physical : a.Analytical;
            return new HashSet<ElementId>(other.Select(v => new ElementId(v)));
        }

        public void AddAssociation(ElementId analyticalElementId, ElementId physicalElementId)
            => AddAssociation(new HashSet<ElementId> { analyticalElementId }, new HashSet<ElementId> { physicalElementId });

        public void AddAssociation(ISet<ElementId> analyticalElementIds, ISet<ElementId> physicalElementIds)
        {
            foreach (ElementId id in analyticalElementIds)
                if (!(doc.GetElement(id) is AnalyticalElement)) throw new Autodesk.Revit.Exceptions.ArgumentException(id + " is not an analytical element.");
            foreach (ElementId id in analyticalElementIds.Concat(physicalElementIds))
                if (HasAssociation(id)) throw new Autodesk.Revit.Exceptions.ArgumentException(id + " has an association already.");
            doc.TouchState();
            doc.State.Associations.Add(new Association
            {
                Analytical = new HashSet<long>(analyticalElementIds.Select(i => i.Value)),
                Physical = new HashSet<long>(physicalElementIds.Select(i => i.Value)),
            });
        }

        public void RemoveAssociation(ElementId id)
        {
            var a = Of(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException(id + " has no association.");
            doc.TouchState();
            doc.State.Associations.Remove(a);
        }
    }

    public static partial class StructuralFramingUtils
    {
        /// <summary>
        /// The body is empty here, so the given end stays free to join. Revit disallows joins at
        /// that end of the framing instance.
        /// </summary>
        public static void DisallowJoinAtEnd(FamilyInstance familyInstance, int end) { }
    }
}
