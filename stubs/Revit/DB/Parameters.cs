// Stand-in for Revit's API (Autodesk.Revit.DB.Parameter): not the real Revit. Parameters are found by their
// numeric id (the BuiltInParameter numbers) or by name; lengths in feet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>One parameter's value held by an element.</summary>
    internal sealed class ParamSlot
    {
        public long Id;
        public string Name;
        public StorageType Type;
        public object Value;
        public bool ReadOnly;
        public Func<Element, object> Computed;   // a value Revit works out (volume, area, length)

        public ParamSlot Clone() => (ParamSlot)MemberwiseClone();
    }

    public partial class Parameter
    {
        private readonly Element owner;
        private readonly long key;

        internal Parameter(Element element, long id) { owner = element; key = id; }

        private ParamSlot Slot => owner.Data.Params[key];

        public ElementId Id => new ElementId(key);
        public Element Element => owner;
        public StorageType StorageType => Slot.Type;
        public bool IsReadOnly => Slot.ReadOnly || Slot.Computed != null;
        public bool HasValue => Slot.Computed != null || Slot.Value != null;

        private object Raw => Slot.Computed != null ? Slot.Computed(owner) : Slot.Value;

        public double AsDouble() => Raw is double d ? d : Raw is int i ? i : 0.0;
        public int AsInteger() => Raw is int i ? i : Raw is double d ? (int)d : 0;
        public ElementId AsElementId() => Raw as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            object v = Raw;
            switch (StorageType)
            {
                // Every double value is shown as feet turned into whole millimetres with " mm"
                // added, whatever the document's units: 1.0 ft gives 304.8, rounded to "305 mm".
                // Revit formats the value by the document's unit settings.
                case StorageType.Double: return Math.Round(AsDouble() * 304.8).ToString(CultureInfo.InvariantCulture) + " mm";
                case StorageType.Integer: return AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    Element e = owner.Document?.GetElement(AsElementId());
                    return e != null ? e.Name : AsElementId().ToString();
                default: return v as string ?? "";
            }
        }

        public bool Set(double value) => Put(StorageType.Double, value);
        public bool Set(int value) => Put(StorageType.Integer, value);
        public bool Set(string value) => Put(StorageType.String, value);
        public bool Set(ElementId value) => Put(StorageType.ElementId, value);

        private bool Put(StorageType type, object value)
        {
            if (IsReadOnly) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter \"" + Slot.Name + "\" is read-only.");
            if (type != Slot.Type)
            {
                if (Slot.Type == StorageType.Double && type == StorageType.Integer) value = (double)(int)value;
                else throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter \"" + Slot.Name + "\" holds " + Slot.Type + ", not " + type + ".");
            }
            if (value is double d && (double.IsNaN(d) || double.IsInfinity(d))) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a number.");
            owner.Changing();
            object old = Slot.Value;
            Slot.Value = value;
            try { owner.ParameterChanged(key, old); }
            catch { Slot.Value = old; throw; }
            return true;
        }
    }

    public partial class Element
    {
        public Parameter get_Parameter(BuiltInParameter parameterId)
            => Data.Params.ContainsKey((long)parameterId) ? new Parameter(this, (long)parameterId) : null;

        /// <summary>
        /// This always gives null, so no shared parameter is ever found by its GUID. Revit looks up
        /// the element's parameter with that GUID.
        /// </summary>
        public Parameter get_Parameter(Guid guid) => null;

        public Parameter LookupParameter(string name)
        {
            var s = Data.Params.Values.FirstOrDefault(p => p.Name == name);
            return s == null ? null : new Parameter(this, s.Id);
        }

        // ---------------------------------------------------------- the stand-in's own way to give parameters

        internal ParamSlot Param(BuiltInParameter bip, string name, StorageType type, object value, bool readOnly = false)
            => Param((long)bip, name, type, value, readOnly);

        internal ParamSlot Param(long id, string name, StorageType type, object value, bool readOnly = false)
        {
            var s = new ParamSlot { Id = id, Name = name, Type = type, Value = value, ReadOnly = readOnly };
            Data.Params[id] = s;
            return s;
        }

        internal void Computed(BuiltInParameter bip, string name, StorageType type, Func<Element, object> get)
            => Data.Params[(long)bip] = new ParamSlot { Id = (long)bip, Name = name, Type = type, Computed = get, ReadOnly = true };

        /// <summary>A length parameter of its own (a family parameter), found by name.</summary>
        internal ParamSlot Length(string name, double feet)
        {
            var old = Data.Params.Values.FirstOrDefault(p => p.Name == name);
            if (old != null) { old.Value = feet; return old; }
            return Param(NamedParameterId(name), name, StorageType.Double, feet);
        }

        private static readonly Dictionary<string, long> namedIds = new Dictionary<string, long>();

        internal static long NamedParameterId(string name)
        {
            lock (namedIds)
            {
                if (!namedIds.TryGetValue(name, out long id)) namedIds[name] = id = 900000 + namedIds.Count;
                return id;
            }
        }

        internal double D(BuiltInParameter bip, double otherwise = 0)
            => Data.Params.TryGetValue((long)bip, out ParamSlot s) && s.Value is double d ? d : otherwise;

        internal double D(string name, double otherwise = 0)
        {
            var s = Data.Params.Values.FirstOrDefault(p => p.Name == name);
            return s != null && s.Value is double d ? d : otherwise;
        }

        internal ElementId Id_(BuiltInParameter bip)
            => Data.Params.TryGetValue((long)bip, out ParamSlot s) && s.Value is ElementId id ? id : ElementId.InvalidElementId;

        internal void SetRaw(BuiltInParameter bip, object value)
        {
            if (Data.Params.TryGetValue((long)bip, out ParamSlot s)) s.Value = value;
        }

        /// <summary>Called after a parameter is set; throws to refuse the value.</summary>
        internal virtual void ParameterChanged(long id, object old) { }
    }
}
