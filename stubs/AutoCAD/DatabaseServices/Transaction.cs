// Stand-in for the AutoCAD API: transactions. A transaction hands out the stored objects themselves; the first
// time it opens one for write it keeps the object's field record (DBObject.WriteFields) and erased flag. Commit
// keeps the changes (a nested transaction passes its records up to the one around it, so that one's abort still
// undoes them) and raises ObjectModified for the changed objects; Abort (also Dispose without Commit) reads the
// records back and takes the objects added in the transaction out of the database again.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Transaction
    {
        private sealed class Record { public ObjectFields Fields; public bool Erased; }

        private readonly TransactionManager _manager;
        private readonly List<DBObject> _written = new List<DBObject>();
        private readonly Dictionary<DBObject, Record> _records = new Dictionary<DBObject, Record>();
        private readonly List<DBObject> _added = new List<DBObject>();
        private readonly HashSet<DBObject> _addedSet = new HashSet<DBObject>();
        private bool _done;

        internal Transaction(TransactionManager manager) { _manager = manager; }

        public TransactionManager TransactionManager => _manager;
        internal bool IsDone => _done;

        public virtual DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Runtime.Exception(ErrorStatus.NullObjectId);
            var obj = id.Target;
            if (obj.Db == null) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (obj.Db.IsDisposed) throw new Runtime.Exception(ErrorStatus.NoDatabase);
            if (obj.Erased && !openErased) throw new Runtime.Exception(ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite)
            {
                if (!forceOpenOnLockedLayer && obj.IsOnLockedLayer) throw new Runtime.Exception(ErrorStatus.OnLockedLayer);
                OpenForWrite(obj);
            }
            obj.OpenedBy = this;
            return obj;
        }

        internal void OpenForWrite(DBObject obj)
        {
            if (_done || _records.ContainsKey(obj)) return;
            _records[obj] = new Record { Fields = obj.Fields(), Erased = obj.Erased };
            _written.Add(obj);
            obj.WriteOpens++;
            obj.WriteTx = this;
        }

        internal ObjectFields RecordOf(DBObject obj) => _records.TryGetValue(obj, out var r) ? r.Fields : null;
        internal bool Added(DBObject obj) => _addedSet.Contains(obj);

        private void Add(DBObject obj) { if (_addedSet.Add(obj)) _added.Add(obj); }

        // Called by the database when an object is appended while this is the top transaction.
        internal void TrackNew(DBObject obj)
        {
            Add(obj);
            OpenForWrite(obj);
        }

        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add)
            {
                if (obj.Db == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase);
                if (!_manager.IsNew(obj)) Add(obj);
                OpenForWrite(obj);
            }
            else if (_addedSet.Remove(obj)) _added.Remove(obj);
        }

        public virtual void Commit()
        {
            if (_done) throw new Runtime.Exception(ErrorStatus.InvalidOpenState);
            var parent = _manager.ParentOf(this);
            var changed = _written.Where(o => o.Db != null && !Added(o) && !_records[o].Fields.SameAs(o.Fields())).ToList();
            foreach (var o in _written.Where(o => o.Db != null)) CloseObject(o);
            Finish();
            if (parent != null)
            {
                foreach (var o in _written)
                    if (parent._records.ContainsKey(o)) continue;
                    else { parent._records[o] = _records[o]; parent._written.Add(o); o.WriteOpens++; o.WriteTx = parent; }
                foreach (var o in _added) parent.Add(o);
            }
            foreach (var o in changed) if (o.Db != null && !o.Erased) o.Db.RaiseModified(o);
        }

        // The close of an object opened for write: the registered object overrules see it first.
        private static void CloseObject(DBObject o)
        {
            o.Closing = true;
            try { ObjectOverrule.RunClose(o); }
            finally { o.Closing = false; }
        }

        public virtual void Abort()
        {
            if (_done) return;
            Finish();
            for (int i = _written.Count - 1; i >= 0; i--)
            {
                var o = _written[i];
                if (Added(o) || o.Db == null) continue;
                var r = _records[o];
                o.Undoing = true;
                try { o.ReadFields(r.Fields); }
                finally { o.Undoing = false; }
                if (o.Erased != r.Erased) { o.Erased = r.Erased; o.Db.RaiseErased(o, r.Erased); }
            }
            for (int i = _added.Count - 1; i >= 0; i--)
                if (_added[i].Db != null) _added[i].Db.Unappend(_added[i]);
        }

        private void Finish()
        {
            _done = true;
            foreach (var o in _written)
            {
                o.WriteOpens--;
                if (o.WriteTx == this) o.WriteTx = _manager.HolderOf(o, this);
            }
            _manager.Pop(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (!_done) Abort();
            base.Dispose(disposing);
        }
    }

    public partial class OpenCloseTransaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }

    public partial class TransactionManager
    {
        private readonly Database _db;
        private readonly List<Transaction> _stack = new List<Transaction>();
        private readonly List<Transaction> _openClose = new List<Transaction>();
        private int _queuedFlushes;

        protected internal TransactionManager(Database db) { _db = db; }

        public Database Database => _db;
        public virtual Transaction TopTransaction => _stack.Count == 0 ? null : _stack[_stack.Count - 1];

        public virtual Transaction StartTransaction()
        {
            var t = new Transaction(this);
            _stack.Add(t);
            return t;
        }

        // Not stacked: TopTransaction does not change, objects it opens are its own.
        public virtual OpenCloseTransaction StartOpenCloseTransaction()
        {
            var t = new OpenCloseTransaction(this);
            _openClose.Add(t);
            return t;
        }

        public virtual DBObject GetObject(ObjectId id, OpenMode mode) => Top().GetObject(id, mode);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => Top().GetObject(id, mode, openErased);
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => Top().GetObject(id, mode, openErased, forceOpenOnLockedLayer);
        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add) => Top().AddNewlyCreatedDBObject(obj, add);

        private Transaction Top() => TopTransaction ?? throw new Runtime.Exception(ErrorStatus.InvalidOpenState);

        // Graphics are not drawn here: a queued flush is counted and FlushGraphics takes the queue.
        public virtual void QueueForGraphicsFlush() => _queuedFlushes++;
        public virtual void FlushGraphics() => _queuedFlushes = 0;

        internal Transaction ParentOf(Transaction t)
        {
            int i = _stack.IndexOf(t);
            return i > 0 ? _stack[i - 1] : null;
        }

        internal void Pop(Transaction t)
        {
            if (!_stack.Remove(t)) _openClose.Remove(t);
        }

        // The innermost other open transaction keeping an undo record of obj.
        internal Transaction HolderOf(DBObject obj, Transaction except) =>
            _stack.Concat(_openClose).Reverse().FirstOrDefault(t => t != except && !t.IsDone && t.RecordOf(obj) != null);

        internal bool IsNew(DBObject obj) => _stack.Any(t => t.Added(obj)) || _openClose.Any(t => t.Added(obj));

        // A newly appended object belongs to the transaction its owner is open for write in (else the top one, else
        // the last open-close one), so that transaction's abort takes it out again.
        internal void TrackAppended(DBObject obj, DBObject owner)
        {
            var t = owner?.WriteTx != null && !owner.WriteTx.IsDone ? owner.WriteTx
                : TopTransaction ?? (_openClose.Count > 0 ? _openClose[_openClose.Count - 1] : null);
            t?.TrackNew(obj);
        }
    }
}
