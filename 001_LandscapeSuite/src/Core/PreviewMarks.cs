using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The marker entities a dry-run preview lays, found again by the XData app they carry, so a
    /// Clear or the next preview erases those and nothing else. A drawing scanned clean is
    /// remembered, and scanned again only once a preview has laid markers in it (or the record
    /// was reset).
    /// </summary>
    public sealed class PreviewMarks
    {
        private readonly string _app;
        private readonly HashSet<Database> _clean = new HashSet<Database>();
        private readonly object _gate = new object();

        public PreviewMarks(string app)
        {
            _app = app ?? "";
        }

        /// <summary>A preview laid its markers in the active drawing.</summary>
        public void ActLaid()
        {
            Database db = null;
            try { var doc = CoreApp.DocumentManager.MdiActiveDocument; db = doc == null ? null : doc.Database; } catch { db = null; }
            lock (_gate)
            {
                if (db != null) _clean.Remove(db);
                else _clean.Clear();
            }
        }

        /// <summary>Forgets which drawings are clean: the next erase scans.</summary>
        public void Reset()
        {
            lock (_gate) _clean.Clear();
        }

        /// <summary>Before a real run: the preview's markers taken out of the drawing through the
        /// given eraser, inside one document-locked transaction, and said on the log; the drawing
        /// is clean afterwards.</summary>
        public Task PopOrErase(Document doc, Editor ed, Func<Database, Transaction, int> clear, Action<string> log)
        {
            if (doc == null || clear == null) return Task.FromResult(0);
            Database db = doc.Database;
            lock (_gate) if (_clean.Contains(db)) return Task.FromResult(0);
            int n = 0;
            bool ran = CommandBridge.RunInDocument((d, tr) => { n = clear(d.Database, tr); });
            if (ran)
            {
                lock (_gate) _clean.Add(db);
                if (log != null && n > 0) log(n + " preview marker" + (n == 1 ? "" : "s") + " taken out before the run");
            }
            return Task.FromResult(n);
        }

        /// <summary>Erases every marker in the drawing's layouts inside the caller's transaction;
        /// returns how many went.</summary>
        public int EraseIn(Database db, Transaction tr)
        {
            if (db == null || tr == null || _app.Length == 0) return 0;
            lock (_gate) if (_clean.Contains(db)) return 0;
            int n = 0;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                if (!btr.IsLayout) continue;
                foreach (ObjectId id in btr)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased || e.GetXDataForApplication(_app) == null) continue;
                    e.UpgradeOpen();
                    e.Erase();
                    n++;
                }
            }
            lock (_gate) _clean.Add(db);
            return n;
        }
    }
}
