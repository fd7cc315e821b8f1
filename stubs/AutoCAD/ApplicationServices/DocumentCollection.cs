// Stand-in for the AutoCAD API: the open drawings, the active one, and the document events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public partial class DocumentCollection : IEnumerable<Document>
    {
        readonly List<Document> _docs = new List<Document>();
        Document _active;
        int _untitled;

        internal DocumentCollection() { }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentBecameCurrent;
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentDestroyedEventHandler DocumentDestroyed;
        public event DocumentLockModeChangedEventHandler DocumentLockModeChanged;

        public int Count => _docs.Count;

        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value == _active) return;
                if (_active != null) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(_active));
                _active = value;
                if (value == null) return;
                HostApplicationServices.WorkingDatabase = value.Database;
                DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(value));
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        public IEnumerator<Document> GetEnumerator() => _docs.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public Document GetDocument(Database db) => _docs.Find(d => d.Database == db);

        internal void RaiseLockModeChanged(DocumentLockModeChangedEventArgs e) => DocumentLockModeChanged?.Invoke(this, e);

        /// <summary>Opens a drawing saved in the stand-in's file format and makes it the active one.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            string full = Path.GetFullPath(fileName);
            if (!File.Exists(full)) throw new FileNotFoundException("No drawing at " + full, full);
            var db = new Database(false, false);
            db.ReadDwgFile(full, forReadOnly ? FileOpenMode.OpenForReadAndAllShare : FileOpenMode.OpenForReadAndWriteNoShare, true, null);
            db.CloseInput(true);
            // Opening a drawing loads its external references, as the host does.
            db.ResolveXrefs(false, false);
            return Adopt(db, full, true, forReadOnly);
        }

        /// <summary>A new drawing: from the template when one is named and exists, else a fresh database.</summary>
        internal Document AddFrom(string templateFileName)
        {
            Database db;
            if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName))
            {
                db = new Database(false, false);
                db.ReadDwgFile(Path.GetFullPath(templateFileName), FileOpenMode.OpenForReadAndAllShare, true, null);
                db.CloseInput(true);
            }
            else db = new Database(true, false);
            _untitled++;
            return Adopt(db, "Drawing" + _untitled + ".dwg", false, false);
        }

        Document Adopt(Database db, string name, bool named, bool readOnly)
        {
            var doc = new Document(db, name, named, readOnly);
            _docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            MdiActiveDocument = doc;
            return doc;
        }

        /// <summary>Closes a drawing without saving; another open one becomes active. False when a handler held it open.</summary>
        internal bool Close(Document doc)
        {
            if (!_docs.Contains(doc)) return true;
            if (!doc.RaiseBeginClose()) return false;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Remove(doc);
            string file = doc.Name;
            if (_active == doc)
            {
                _active = null;
                MdiActiveDocument = _docs.Count > 0 ? _docs[_docs.Count - 1] : null;
            }
            doc.Database.Dispose();
            doc.Dispose();
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(file));
            return true;
        }

        /// <summary>Runs the work as a command would: at once when a command is running, else under the active drawing's lock.</summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data)
        {
            var doc = _active;
            if (doc == null || doc.CommandInProgress.Length > 0) return callback(data);
            using (doc.LockDocument()) return callback(data);
        }

        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data) => callback(data);
    }
}
