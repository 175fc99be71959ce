// Stand-in for AutoCAD's TypedValue / ResultBuffer / DxfCode (acdbmgd): not the real AutoCAD API.
// A ResultBuffer is a plain list of (type code, value) pairs; codes keep AutoCAD's numbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct TypedValue
    {
        public TypedValue(int typeCode) { TypeCode = (short)typeCode; Value = null; }
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture) + ")";
    }

    public partial class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { if (values != null) this.values.AddRange(values); }
        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
        public override string ToString() => "(" + string.Join(",", values.Select(v => v.ToString())) + ")";
    }

    /// <summary>DXF group codes (AutoCAD's numbers) for the codes used.</summary>
    public enum DxfCode
    {
        Text = 1,
    }
}
