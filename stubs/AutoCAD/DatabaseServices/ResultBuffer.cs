// Stand-in for the AutoCAD API: typed values (a DXF group code with its value) and lists of them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }

        public short TypeCode { get; }
        public object Value { get; }

        public static bool operator ==(TypedValue a, TypedValue b) => a.Equals(b);
        public static bool operator !=(TypedValue a, TypedValue b) => !a.Equals(b);
        public override bool Equals(object o) => o is TypedValue t && t.TypeCode == TypeCode && Equals(t.Value, Value);
        public override int GetHashCode() => TypeCode ^ (Value?.GetHashCode() ?? 0);
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public partial class ResultBuffer : IEnumerable<TypedValue>
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();

        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { if (values != null) _values.AddRange(values); }

        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();

        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(_values.ToArray());
        IEnumerator<TypedValue> IEnumerable<TypedValue>.GetEnumerator() => GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => "(" + string.Join("", _values) + ")";
    }

    public partial class ResultBufferEnumerator : IEnumerator<TypedValue>
    {
        private readonly TypedValue[] _values;
        private int _at = -1;

        internal ResultBufferEnumerator(TypedValue[] values) { _values = values; }

        public TypedValue Current => _values[_at];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_at < _values.Length;
        public void Reset() => _at = -1;
        public void Dispose() { _at = _values.Length; }
    }
}
