// Stand-in for the AutoCAD API: id and object collections, the id mapping of a deep clone, and the event
// arguments of the database's events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class ObjectIdCollection : IList<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }

        public int Count => _ids.Count;
        public bool IsReadOnly => false;
        public ObjectId this[int index] { get => _ids[index]; set => _ids[index] = value; }

        public int Add(ObjectId value) { _ids.Add(value); return _ids.Count - 1; }
        void ICollection<ObjectId>.Add(ObjectId value) => _ids.Add(value);
        public void AddRange(ObjectIdCollection ids) => _ids.AddRange(ids._ids);
        public bool Contains(ObjectId value) => _ids.Contains(value);
        public int IndexOf(ObjectId value) => _ids.IndexOf(value);
        public void Insert(int index, ObjectId value) => _ids.Insert(index, value);
        public bool Remove(ObjectId value) => _ids.Remove(value);
        public void RemoveAt(int index) => _ids.RemoveAt(index);
        public void Clear() => _ids.Clear();
        public void CopyTo(ObjectId[] array, int index) => _ids.CopyTo(array, index);

        public IEnumerator<ObjectId> GetEnumerator() => _ids.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DBObjectCollection : IList<DBObject>
    {
        private readonly List<DBObject> _objects = new List<DBObject>();

        public DBObjectCollection() { }

        public int Count => _objects.Count;
        public bool IsReadOnly => false;
        public DBObject this[int index] { get => _objects[index]; set => _objects[index] = value; }

        public int Add(DBObject value) { _objects.Add(value); return _objects.Count - 1; }
        void ICollection<DBObject>.Add(DBObject value) => _objects.Add(value);
        public bool Contains(DBObject value) => _objects.Contains(value);
        public int IndexOf(DBObject value) => _objects.IndexOf(value);
        public void Insert(int index, DBObject value) => _objects.Insert(index, value);
        public bool Remove(DBObject value) => _objects.Remove(value);
        public void RemoveAt(int index) => _objects.RemoveAt(index);
        public void Clear() => _objects.Clear();
        public void CopyTo(DBObject[] array, int index) => _objects.CopyTo(array, index);

        public IEnumerator<DBObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // What a deep clone made: for each source id, the clone's id.
    public partial class IdMapping : IEnumerable<IdPair>
    {
        private readonly Dictionary<ObjectId, IdPair> _pairs = new Dictionary<ObjectId, IdPair>();

        public IdMapping() { }

        public IdPair this[ObjectId key] => _pairs.TryGetValue(key, out var p) ? p : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);

        public void Add(IdPair pair) => _pairs[pair.Key] = pair;
        internal bool Contains(ObjectId key) => _pairs.ContainsKey(key);
        internal bool TryGet(ObjectId key, out IdPair pair) => _pairs.TryGetValue(key, out pair);

        public IEnumerator<IdPair> GetEnumerator() => _pairs.Values.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial struct IdPair
    {
        public IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary, bool isOwnerXlated)
        {
            Key = key; Value = value; IsCloned = isCloned; IsPrimary = isPrimary; IsOwnerXlated = isOwnerXlated;
        }

        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
        public bool IsPrimary { get; }
        public bool IsOwnerXlated { get; }
    }

    public partial class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject obj) { DBObject = obj; }
        public DBObject DBObject { get; }
    }

    public partial class ObjectErasedEventArgs : EventArgs
    {
        public ObjectErasedEventArgs(DBObject obj, bool erased) { DBObject = obj; Erased = erased; }
        public DBObject DBObject { get; }
        public bool Erased { get; }
    }

    public partial class DatabaseIOEventArgs : EventArgs
    {
        public DatabaseIOEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    // Who last saved the drawing, its title, author and the rest of the drawing's properties.
    public partial class DatabaseSummaryInfo
    {
        /// <summary>
        /// These properties can be set here, on a class, whereas in AutoCAD DatabaseSummaryInfo is
        /// a struct with read-only properties, changed by building a new one with
        /// DatabaseSummaryInfoBuilder and assigning it to Database.SummaryInfo.
        /// </summary>
        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Author { get; set; } = "";
        public string Keywords { get; set; } = "";
        public string Comments { get; set; } = "";
        public string LastSavedBy { get; set; } = "";
        public string RevisionNumber { get; set; } = "";
        public string HyperlinkBase { get; set; } = "";

        private static readonly string[] Keys = { "Title", "Subject", "Author", "Keywords", "Comments", "LastSavedBy", "RevisionNumber", "HyperlinkBase" };

        internal ObjectFields ToFields()
        {
            var f = new ObjectFields();
            foreach (var k in Keys) f.Set(k, GetType().GetProperty(k).GetValue(this));
            return f;
        }

        internal static DatabaseSummaryInfo From(ObjectFields f)
        {
            var s = new DatabaseSummaryInfo();
            foreach (var k in Keys) s.GetType().GetProperty(k).SetValue(s, f.Get(k, ""));
            return s;
        }
    }
}
