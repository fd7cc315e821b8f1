// Stand-in for the AutoCAD API: the stand-in's own record of an object's fields (no such class in the host).
// A DBObject writes its state into one (DBObject.WriteFields) and reads it back (DBObject.ReadFields); the same
// record serves undo (a transaction keeps one per object opened for write), copies (Clone, DeepClone, Wblock,
// Insert) and the drawing file (SaveAs/ReadDwgFile). See DBObject.cs for the protocol.
//
// Values kept: null, string, bool, byte, short, int, long, double, enums (kept as long), DateTime, Point2d,
// Point3d, Vector2d, Vector3d, Scale3d, Matrix3d, ObjectId, Handle, byte[], double[], TypedValue, ObjectFields
// (a nested record) and List<object> of these.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal sealed class ObjectFields
    {
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();
        private readonly Dictionary<string, int> _index = new Dictionary<string, int>(StringComparer.Ordinal);

        internal IReadOnlyList<KeyValuePair<string, object>> Items => _items;

        public bool Has(string key) => _index.ContainsKey(key);

        public void Set(string key, object value)
        {
            value = Normalize(value);
            if (_index.TryGetValue(key, out int i)) _items[i] = new KeyValuePair<string, object>(key, value);
            else { _index[key] = _items.Count; _items.Add(new KeyValuePair<string, object>(key, value)); }
        }

        public void SetList<T>(string key, IEnumerable<T> values) => Set(key, values?.Select(v => (object)v).ToList());

        public object Raw(string key) => _index.TryGetValue(key, out int i) ? _items[i].Value : null;

        public T Get<T>(string key, T fallback = default(T))
        {
            object v = Raw(key);
            return v == null ? fallback : Convert<T>(v);
        }

        public List<T> GetList<T>(string key)
        {
            var list = Raw(key) as List<object>;
            return list == null ? new List<T>() : list.Select(Convert<T>).ToList();
        }

        public ObjectFields GetFields(string key) => Raw(key) as ObjectFields ?? new ObjectFields();

        internal static T Convert<T>(object v)
        {
            if (v is T t) return t;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (v == null) return default(T);
            if (type.IsEnum) return (T)Enum.ToObject(type, System.Convert.ToInt64(v, CultureInfo.InvariantCulture));
            if (type == typeof(DateTime) && v is long ticks) return (T)(object)new DateTime(ticks);
            if (type == typeof(ResultBuffer) && v is List<object> tvs) return (T)(object)new ResultBuffer(tvs.Cast<TypedValue>().ToArray());
            return (T)System.Convert.ChangeType(v, type, CultureInfo.InvariantCulture);
        }

        private static object Normalize(object v)
        {
            switch (v)
            {
                case null: return null;
                case Enum e: return System.Convert.ToInt64(e, CultureInfo.InvariantCulture);
                case float f: return (double)f;
                case DateTime d: return d.Ticks;
                case byte[] b: return b.Clone();
                case double[] a: return a.Clone();
                case ResultBuffer rb: return rb.AsArray().Select(tv => (object)tv).ToList();
                case List<object> l: return l.Select(Normalize).ToList();
                case ObjectFields f: return f.Copy();
                default: return v;
            }
        }

        public ObjectFields Copy() => MapIds(id => id);

        // A copy with every ObjectId (also inside lists, nested records and typed values) passed through map.
        public ObjectFields MapIds(Func<ObjectId, ObjectId> map)
        {
            var c = new ObjectFields();
            foreach (var kv in _items) { c._index[kv.Key] = c._items.Count; c._items.Add(new KeyValuePair<string, object>(kv.Key, MapValue(kv.Value, map))); }
            return c;
        }

        private static object MapValue(object v, Func<ObjectId, ObjectId> map)
        {
            switch (v)
            {
                case ObjectId id: return map(id);
                case ObjectFields f: return f.MapIds(map);
                case List<object> l: return l.Select(x => MapValue(x, map)).ToList();
                case TypedValue tv when tv.Value is ObjectId tid: return new TypedValue(tv.TypeCode, map(tid));
                case byte[] b: return b.Clone();
                case double[] a: return a.Clone();
                default: return v;
            }
        }

        // Every ObjectId the record refers to.
        public IEnumerable<ObjectId> Ids()
        {
            var found = new List<ObjectId>();
            MapIds(id => { if (!id.IsNull) found.Add(id); return id; });
            return found;
        }

        private static readonly string[] NoGrips = { "~xdata", "~xdict", "~contexts", "~reactors" };

        // Every point the record keeps (not its XData and links), as a place to read and write it: an object's grips.
        public List<KeyValuePair<Func<object>, Action<object>>> PointSlots()
        {
            var slots = new List<KeyValuePair<Func<object>, Action<object>>>();
            for (int i = 0; i < _items.Count; i++)
            {
                if (NoGrips.Contains(_items[i].Key)) continue;
                int at = i;
                Collect(_items[i].Value, () => _items[at].Value, v => _items[at] = new KeyValuePair<string, object>(_items[at].Key, v), slots);
            }
            return slots;
        }

        private static void Collect(object v, Func<object> get, Action<object> set, List<KeyValuePair<Func<object>, Action<object>>> slots)
        {
            if (v is Point3d || v is Point2d) slots.Add(new KeyValuePair<Func<object>, Action<object>>(get, set));
            else if (v is ObjectFields f) slots.AddRange(f.PointSlots());
            else if (v is List<object> l)
                for (int i = 0; i < l.Count; i++) { int at = i; Collect(l[i], () => l[at], x => l[at] = x, slots); }
        }

        public bool SameAs(ObjectFields other)
        {
            if (other == null || other._items.Count != _items.Count) return false;
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Key != other._items[i].Key || !SameValue(_items[i].Value, other._items[i].Value)) return false;
            return true;
        }

        private static bool SameValue(object a, object b)
        {
            if (a == null || b == null) return a == null && b == null;
            if (a is ObjectFields fa) return fa.SameAs(b as ObjectFields);
            if (a is List<object> la) return b is List<object> lb && la.Count == lb.Count && la.Zip(lb, SameValue).All(x => x);
            if (a is byte[] ba) return b is byte[] bb && ba.SequenceEqual(bb);
            if (a is double[] da) return b is double[] db && da.SequenceEqual(db);
            return a.Equals(b);
        }
    }
}
