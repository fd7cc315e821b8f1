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

        public short TypeCode { get; }
        public object Value { get; }

        public static bool operator ==(TypedValue a, TypedValue b) => a.Equals(b);
        public static bool operator !=(TypedValue a, TypedValue b) => !a.Equals(b);
        public override bool Equals(object o) => o is TypedValue t && t.TypeCode == TypeCode && Equals(t.Value, Value);
        public override int GetHashCode() => TypeCode ^ (Value?.GetHashCode() ?? 0);
        public override string ToString() => "(" + TypeCode + "," + Value + ")";

        // The value in the type the group code keeps (as a drawing stores it): 16-bit, 32-bit, 64-bit or real numbers.
        internal TypedValue Stored()
        {
            if (!(Value is IConvertible) || Value is string || Value is bool) return this;
            int c = TypeCode;
            Type t = (c >= 60 && c <= 79) || (c >= 170 && c <= 179) || (c >= 270 && c <= 289) || (c >= 370 && c <= 389) || (c >= 400 && c <= 409) || (c >= 1060 && c <= 1070) ? typeof(short)
                : (c >= 90 && c <= 99) || (c >= 420 && c <= 429) || (c >= 440 && c <= 459) || c == 1071 ? typeof(int)
                : c >= 160 && c <= 169 ? typeof(long)
                : (c >= 40 && c <= 59) || (c >= 140 && c <= 149) || (c >= 460 && c <= 469) || (c >= 1040 && c <= 1042) ? typeof(double)
                : null;
            return t == null || Value.GetType() == t ? this : new TypedValue(c, Convert.ChangeType(Value, t, System.Globalization.CultureInfo.InvariantCulture));
        }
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
