// Stand-in for the AutoCAD API: dictionaries (entries by key, case-insensitive, listed in key order), Xrecords
// and groups. A dictionary owns its entries: SetAt puts a new object into the database under it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBDictionary : IEnumerable<DBDictionaryEntry>
    {
        private SortedList<string, ObjectId> _entries = new SortedList<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

        private IEnumerable<KeyValuePair<string, ObjectId>> Live => _entries.Where(e => !e.Value.IsErased);

        public int Count => Live.Count();
        public bool Contains(string entryName) => entryName != null && _entries.TryGetValue(entryName, out var id) && !id.IsErased;
        public bool Contains(ObjectId id) => Live.Any(e => e.Value == id);

        public ObjectId GetAt(string entryName)
        {
            if (!Contains(entryName)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "'" + entryName + "' is not in the dictionary");
            return _entries[entryName];
        }

        internal string NameAt(ObjectId id) => Live.Where(e => e.Value == id).Select(e => e.Key).FirstOrDefault();

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            if (string.IsNullOrEmpty(searchKey)) throw new Runtime.Exception(ErrorStatus.InvalidKey);
            AssertWriteEnabled();
            if (_entries.TryGetValue(searchKey, out var old) && old != newValue.ObjectId && !old.IsErased) old.Target.Erase();
            if (newValue.Db == null) Db.AddObject(newValue, ObjectId);
            else if (newValue.OwnerIdField != ObjectId) newValue.OwnerIdField = ObjectId;
            _entries.Remove(searchKey);
            _entries[searchKey] = newValue.ObjectId;
            return newValue.ObjectId;
        }

        // Takes the entry out of the dictionary (the object stays, without an owner).
        public ObjectId Remove(string key)
        {
            if (!Contains(key)) throw new Runtime.Exception(ErrorStatus.KeyNotFound, "'" + key + "' is not in the dictionary");
            AssertWriteEnabled();
            var id = _entries[key];
            _entries.Remove(key);
            id.Target.OwnerIdField = ObjectId.Null;
            return id;
        }

        public void Remove(ObjectId id)
        {
            var key = NameAt(id);
            if (key == null) throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            Remove(key);
        }

        public bool SetName(string oldName, string newName)
        {
            if (!Contains(oldName) || Contains(newName)) return false;
            AssertWriteEnabled();
            var id = _entries[oldName];
            _entries.Remove(oldName);
            _entries[newName] = id;
            return true;
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal override void WriteFields(ObjectFields f)
        {
            base.WriteFields(f);
            f.SetList("Keys", _entries.Keys);
            f.SetList("Values", _entries.Values);
        }

        internal override void ReadFields(ObjectFields f)
        {
            base.ReadFields(f);
            _entries = new SortedList<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            var keys = f.GetList<string>("Keys");
            var values = f.GetList<ObjectId>("Values");
            for (int i = 0; i < keys.Count; i++) if (!values[i].IsNull) _entries[keys[i]] = values[i];
        }

        internal override IEnumerable<ObjectId> OwnedIds() => base.OwnedIds().Concat(_entries.Values.Where(v => v.Target != null && v.Target.OwnerIdField == ObjectId));

        internal override void ForgetOwned(ObjectId id)
        {
            base.ForgetOwned(id);
            foreach (var k in _entries.Where(e => e.Value == id).Select(e => e.Key).ToList()) _entries.Remove(k);
        }
    }

    public partial struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public partial class Xrecord
    {
        private List<TypedValue> _data = new List<TypedValue>();

        public ResultBuffer Data
        {
            get => _data.Count == 0 ? null : new ResultBuffer(_data.ToArray());
            set { AssertWriteEnabled(); _data = value == null ? new List<TypedValue>() : value.AsArray().Select(tv => tv.Stored()).ToList(); }
        }

        internal override void WriteFields(ObjectFields f) { base.WriteFields(f); f.SetList("Data", _data); }
        internal override void ReadFields(ObjectFields f) { base.ReadFields(f); _data = f.GetList<TypedValue>("Data"); }
    }

    // A named set of entities, kept in the group dictionary.
    public partial class Group
    {
        public string Description { get => GetVar("Description", ""); set => SetVar("Description", value ?? ""); }
    }
}
