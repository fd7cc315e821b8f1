using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace LandscapeSuite.Core
{
    /// <summary>The drawing-undo tie for an act on the project's data (see ActUndo): one
    /// Xrecord per act in a dictionary under the active drawing's named objects, whose unappend
    /// and reappend events undo and redo the act with the drawing's own undo and redo.</summary>
    public static class ActUndoAcad
    {
        private const string Dict = "LS_DATA_ACTS";
        // The act each tied Xrecord answers for, by its object id.
        private static readonly Dictionary<ObjectId, ActUndo.Act> Acts = new Dictionary<ObjectId, ActUndo.Act>();
        // The databases whose unappend/reappend events are already subscribed.
        private static readonly HashSet<Database> Watched = new HashSet<Database>();

        /// <summary>Ties the act to the active drawing's undo history, as its own step.</summary>
        public static void Append(ActUndo.Act act)
        {
            if (act == null) return;
            Document doc;
            try { doc = CoreApp.DocumentManager.MdiActiveDocument; } catch { doc = null; }
            if (doc == null) return;
            try
            {
                Database db = doc.Database;
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary d;
                    if (named.Contains(Dict)) d = (DBDictionary)tr.GetObject(named.GetAt(Dict), OpenMode.ForWrite);
                    else
                    {
                        named.UpgradeOpen();
                        d = new DBDictionary();
                        named.SetAt(Dict, d);
                        tr.AddNewlyCreatedDBObject(d, true);
                    }
                    // Entries this session holds no act for (left from an earlier session) are
                    // taken away, so the dictionary does not grow with every session.
                    var stale = new List<string>();
                    lock (Acts) foreach (DBDictionaryEntry e in d) if (!Acts.ContainsKey(e.Value)) stale.Add(e.Key);
                    foreach (var k in stale)
                    {
                        try { var x = tr.GetObject(d.GetAt(k), OpenMode.ForWrite); d.Remove(k); x.Erase(); }
                        catch { }
                    }
                    var xr = new Xrecord();
                    xr.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, act.RedoWords ?? ""));
                    var id = d.SetAt("A" + Guid.NewGuid().ToString("N"), xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                    lock (Acts) { Acts[id] = act; }
                    lock (Watched) if (Watched.Add(db))
                    {
                        db.ObjectUnappended += OnUnappended;
                        db.ObjectReappended += OnReappended;
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("ActUndoAcad.Append — the act is not tied to the drawing's undo", ex); }
        }

        private static void OnUnappended(object sender, ObjectEventArgs e) { Fire(e, true); }
        private static void OnReappended(object sender, ObjectEventArgs e) { Fire(e, false); }

        private static void Fire(ObjectEventArgs e, bool undo)
        {
            try
            {
                if (e == null || e.DBObject == null) return;
                ActUndo.Act a;
                lock (Acts) { if (!Acts.TryGetValue(e.DBObject.ObjectId, out a)) return; }
                ActUndo.Run(a, undo);
            }
            catch (Exception ex) { Fault.Note("ActUndoAcad — the project's data did not follow the undo", ex); }
        }
    }
}
