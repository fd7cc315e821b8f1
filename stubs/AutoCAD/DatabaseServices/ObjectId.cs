// Stand-in for the AutoCAD API: ObjectId and Handle. An ObjectId here is a reference to the object itself; the
// object knows its database (null once it is taken out again, e.g. by an aborted transaction) and its handle.
using System;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct ObjectId : IComparable<ObjectId>
    {
        private readonly DBObject _obj;

        internal ObjectId(DBObject obj) { _obj = obj; }

        internal DBObject Target => _obj;

        public static ObjectId Null => default(ObjectId);
        public bool IsNull => _obj == null;
        public bool IsValid => _obj != null && _obj.Db != null && !_obj.Db.IsDisposed;
        public bool IsErased => _obj != null && (_obj.Erased || _obj.Db == null);
        public Handle Handle => _obj == null ? default(Handle) : _obj.HandleField;
        public Database Database => _obj?.Db;
        public RXClass ObjectClass => _obj == null ? null : RXObject.GetClass(_obj.GetType());

        // Opens the object in the database's top transaction (as the host does); with none running it is handed out as it is.
        public DBObject GetObject(OpenMode mode) => GetObject(mode, false, false);
        public DBObject GetObject(OpenMode mode, bool openErased) => GetObject(mode, openErased, false);
        public DBObject GetObject(OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (_obj == null) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var tr = _obj.Db?.TransactionManager.TopTransaction;
            if (tr != null) return tr.GetObject(this, mode, openErased, forceOpenOnLockedLayer);
            if (_obj.Db == null || (_obj.Erased && !openErased)) throw new Runtime.Exception(ErrorStatus.WasErased);
            return _obj;
        }

        public static bool operator ==(ObjectId a, ObjectId b) => ReferenceEquals(a._obj, b._obj);
        public static bool operator !=(ObjectId a, ObjectId b) => !ReferenceEquals(a._obj, b._obj);
        public static bool operator <(ObjectId a, ObjectId b) => a.CompareTo(b) < 0;
        public static bool operator >(ObjectId a, ObjectId b) => a.CompareTo(b) > 0;
        public override bool Equals(object o) => o is ObjectId id && id == this;
        public override int GetHashCode() => _obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_obj);
        public int CompareTo(ObjectId other) => Handle.Value.CompareTo(other.Handle.Value);
        public override string ToString() => "(" + (_obj == null ? 0 : _obj.HandleField.Value) + ")";
    }

    public partial struct Handle : IComparable<Handle>
    {
        private readonly long _value;

        public Handle(long value) { _value = value; }

        public long Value => _value;

        public static bool operator ==(Handle a, Handle b) => a._value == b._value;
        public static bool operator !=(Handle a, Handle b) => a._value != b._value;
        public override bool Equals(object o) => o is Handle h && h._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public int CompareTo(Handle other) => _value.CompareTo(other._value);
        public override string ToString() => _value.ToString("X");
    }
}
