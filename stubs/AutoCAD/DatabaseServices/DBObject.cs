// Stand-in for the AutoCAD API: DBObject, the base of everything stored in a drawing database.
//
// THE PROTOCOL EVERY STORED CLASS IMPLEMENTS (entities, table records, dictionaries, styles, ...):
//   internal override void WriteFields(ObjectFields f) { base.WriteFields(f); f.Set("Radius", _radius); ... }
//   internal override void ReadFields(ObjectFields f)  { base.ReadFields(f); _radius = f.Get("Radius", 1.0); ... }
// - WriteFields puts the object's whole own state into f under keys unique along the class chain (use plain
//   values: numbers, strings, enums, points/vectors/matrices, ObjectId, byte[]/double[], TypedValue, a nested
//   ObjectFields, or f.SetList(key, items) for a list of those). References to other objects are ObjectIds.
// - ReadFields sets every field it owns from f, taking the default for a missing key (it also restores an
//   object in place, so lists are rebuilt, not appended to).
// - Every stored class has a parameterless constructor (it may be private); the file reader and the copier
//   make objects with it and then call ReadFields.
// The one pair serves: undo (GetObject ForWrite/UpgradeOpen keeps WriteFields' record; Abort hands it back to
//   ReadFields and restores the erased flag), Clone() (a new object of the same type reads the record), deep
//   cloning (the record's ObjectIds are mapped through the IdMapping first) and the drawing file (SaveAs writes
//   the record as text, ReadDwgFile reads it back; ObjectIds go to the file as handles).
// Further hooks, all optional:
// - internal virtual IEnumerable<ObjectId> OwnedIds(): objects this one owns (cloned and erased with it); a block
//   reference returns its attributes, a table record nothing; the base returns the extension dictionary.
// - internal virtual bool IsOnLockedLayer: an entity on a locked layer answers true (GetObject ForWrite refuses it).
// - AssertWriteEnabled(): call it at the top of a setter; when the object is stored and open only for read it
//   is opened for write in the top transaction (so abort undoes the change).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class DBObject
    {
        internal Database Db;
        internal Handle HandleField;
        internal ObjectId OwnerIdField;
        internal bool Erased;
        internal int WriteOpens;
        internal Transaction WriteTx;       // innermost transaction holding an undo record of this object
        internal Transaction OpenedBy;      // the last transaction that handed it out
        internal bool Closing;
        internal bool Undoing;
        private List<TypedValue> _xdata = new List<TypedValue>();
        private ObjectId _xdict;
        private List<string> _contexts = new List<string>();
        private List<ObjectId> _reactors = new List<ObjectId>();
        private AnnotativeStates _annotative = AnnotativeStates.False;
        private ObjectFields _vars = new ObjectFields();

        protected DBObject() { }

        public ObjectId ObjectId => Db == null ? ObjectId.Null : new ObjectId(this);
        public ObjectId Id => ObjectId;
        public Handle Handle => HandleField;
        public ObjectId OwnerId => OwnerIdField;
        public Database Database => Db;
        public bool IsErased => Erased;
        public bool IsWriteEnabled => Db == null || WriteOpens > 0;
        public bool IsNewObject => Db != null && Db.TransactionManager.IsNew(this);
        public bool IsUndoing => Undoing;
        public bool IsReallyClosing => Closing;
        internal bool IsModified => WriteTx != null && !WriteTx.RecordOf(this).SameAs(Fields());
        public bool IsModifiedGraphics => IsModified;

        // Opens for write in the transaction that opened it (or, failing that, the top transaction).
        public void UpgradeOpen()
        {
            var tr = OpenedBy != null && !OpenedBy.IsDone ? OpenedBy : Db?.TransactionManager.TopTransaction;
            if (tr != null) tr.OpenForWrite(this);
        }

        // Called by setters: a stored object changed outside a write open is opened for write in the top transaction.
        protected internal void AssertWriteEnabled()
        {
            if (Db != null && WriteOpens == 0) UpgradeOpen();
        }

        public void Erase() => Erase(true);

        public void Erase(bool erasing)
        {
            if (Erased == erasing) return;
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            AssertWriteEnabled();
            Erased = erasing;
            foreach (var id in OwnedIds().ToList())
                if (!id.IsNull && id.Target.Erased != erasing && id.Target.Db == Db) id.Target.Erase(erasing);
            Db.RaiseErased(this, erasing);
        }

        // XData: one list per object, each application's part starting with its 1001 name.
        public ResultBuffer XData
        {
            get => _xdata.Count == 0 ? null : new ResultBuffer(_xdata.ToArray());
            set
            {
                AssertWriteEnabled();
                if (value == null) return;
                var given = value.AsArray().Select(tv => tv.Stored()).ToArray();
                int i = 0;
                while (i < given.Length && given[i].TypeCode != (short)DxfCode.ExtendedDataRegAppName) i++;
                while (i < given.Length)
                {
                    string app = Convert.ToString(given[i].Value);
                    int j = i + 1;
                    while (j < given.Length && given[j].TypeCode != (short)DxfCode.ExtendedDataRegAppName) j++;
                    RemoveXData(app);
                    if (j > i + 1) _xdata.AddRange(given.Skip(i).Take(j - i));
                    i = j;
                }
            }
        }

        private void RemoveXData(string app)
        {
            int at = FindXData(app);
            if (at < 0) return;
            int end = at + 1;
            while (end < _xdata.Count && _xdata[end].TypeCode != (short)DxfCode.ExtendedDataRegAppName) end++;
            _xdata.RemoveRange(at, end - at);
        }

        private int FindXData(string app) => _xdata.FindIndex(tv => tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName
            && string.Equals(Convert.ToString(tv.Value), app, StringComparison.OrdinalIgnoreCase));

        public ResultBuffer GetXDataForApplication(string application)
        {
            int at = FindXData(application);
            if (at < 0) return null;
            int end = at + 1;
            while (end < _xdata.Count && _xdata[end].TypeCode != (short)DxfCode.ExtendedDataRegAppName) end++;
            return new ResultBuffer(_xdata.GetRange(at, end - at).ToArray());
        }

        public ObjectId ExtensionDictionary => _xdict.IsNull || _xdict.IsErased ? ObjectId.Null : _xdict;

        public void CreateExtensionDictionary()
        {
            if (!ExtensionDictionary.IsNull) return;
            if (Db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            AssertWriteEnabled();
            var d = new DBDictionary();
            Db.AddObject(d, ObjectId);
            _xdict = d.ObjectId;
        }

        public AnnotativeStates Annotative
        {
            get => _annotative;
            set { AssertWriteEnabled(); _annotative = value; }
        }

        public void AddContext(ObjectContext context)
        {
            AssertWriteEnabled();
            if (!HasContext(context)) _contexts.Add(context.Name);
            if (_annotative != AnnotativeStates.True) _annotative = AnnotativeStates.True;
        }

        public bool HasContext(ObjectContext context) => context != null && _contexts.Any(n => string.Equals(n, context.Name, StringComparison.OrdinalIgnoreCase));

        // The objects that follow this one: those added as reactors, and associative hatches on it as a boundary.
        public ObjectIdCollection GetPersistentReactorIds()
        {
            if (Db == null) return new ObjectIdCollection();
            var me = ObjectId;
            var hatches = this is SymbolTableRecord ? Enumerable.Empty<ObjectId>()
                : Db.Live.Where(o => o is Hatch h && h.Associative && o.Fields().Ids().Contains(me)).Select(o => o.ObjectId);
            return new ObjectIdCollection(_reactors.Where(r => !r.IsErased).Union(hatches).ToArray());
        }

        public void AddPersistentReactor(ObjectId id) { AssertWriteEnabled(); if (!_reactors.Contains(id)) _reactors.Add(id); }

        // A copy that is not in any database (same type, same fields, no extension dictionary).
        public virtual object Clone()
        {
            var copy = NewOfType(GetType());
            var f = Fields();
            f.Set("~xdict", ObjectId.Null);
            copy.ReadFields(f);
            return copy;
        }

        internal static DBObject NewOfType(Type t) => (DBObject)Activator.CreateInstance(t, true);

        // A simple setting kept in the object's own record (undone, copied and saved with the object).
        internal T GetVar<T>(string key, T fallback) => _vars.Get(key, fallback);
        internal void SetVar(string key, object value) { AssertWriteEnabled(); _vars.Set(key, value); }

        internal ObjectFields Fields()
        {
            var f = new ObjectFields();
            WriteFields(f);
            return f;
        }

        // --- the protocol (see the top of this file) ---
        internal virtual void WriteFields(ObjectFields f)
        {
            f.SetList("~xdata", _xdata);
            f.Set("~xdict", _xdict);
            f.SetList("~contexts", _contexts);
            f.SetList("~reactors", _reactors);
            f.Set("~annotative", _annotative);
            f.Set("~vars", _vars);
        }

        internal virtual void ReadFields(ObjectFields f)
        {
            _xdata = f.GetList<TypedValue>("~xdata");
            _xdict = f.Get<ObjectId>("~xdict");
            _contexts = f.GetList<string>("~contexts");
            _reactors = f.GetList<ObjectId>("~reactors").Where(r => !r.IsNull).ToList();
            _annotative = f.Get("~annotative", AnnotativeStates.False);
            _vars = f.GetFields("~vars").Copy();
        }

        internal virtual IEnumerable<ObjectId> OwnedIds()
        {
            if (!_xdict.IsNull) yield return _xdict;
        }

        // An owned object taken out of the database again (its add was aborted).
        internal virtual void ForgetOwned(ObjectId id) { if (_xdict == id) _xdict = ObjectId.Null; }

        internal virtual bool IsOnLockedLayer => false;
    }
}
