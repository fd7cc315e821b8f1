using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Draw As, followed by AutoCAD's own undo: each change of a plant card's Draw As is recorded as an xrecord in the
    /// open drawing's named-object dictionary, and when AutoCAD's undo or redo takes that xrecord away or puts it back,
    /// the card's Draw As is set back to what it was, or forward to what it became.
    ///
    /// The record carries only the card's own id and the two Draw As words. Xrecords this session no longer follows are
    /// reaped on the next recording.
    /// </summary>
    public static class DrawAsUndo
    {
        /// <summary>
        /// Named-object dictionary key under which this drawing keeps its Draw As xrecords.
        /// </summary>
        private const string Dict = "LS_DRAWAS_ACTS";

        /// <summary>
        /// Was and Now are the Draw As words before and after the change; ItemId is the card.
        /// </summary>
        private sealed class Act { public string ItemId, Name, Was, Now; }

        // One entry per recorded xrecord, keyed by its object id.
        private static readonly Dictionary<ObjectId, Act> Acts = new Dictionary<ObjectId, Act>();
        // One event subscription per database, ever: the set is the once-guard (two recordings of the same open
        // drawing would otherwise follow every undo twice, for the rest of the session).
        private static readonly HashSet<Database> Watched = new HashSet<Database>();

        /// <summary>
        /// Records one change of a card's Draw As — `was` is what it was before the user chose, `now` is what it is
        /// now — and follows that change under undo and redo. A change that changed nothing is not recorded.
        /// </summary>
        public static void Append(Database db, string itemId, string name, string was, string now)
        {
            // Null or empty was and now compare as different, so that change is still recorded.
            if (db == null || string.IsNullOrEmpty(itemId) || string.Equals(was, now, StringComparison.Ordinal)) return;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    DBDictionary book;
                    if (nod.Contains(Dict)) book = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForWrite);
                    else { nod.UpgradeOpen(); book = new DBDictionary(); nod.SetAt(Dict, book); tr.AddNewlyCreatedDBObject(book, true); }

                    // Reaped here: this keeps the dictionary from growing by one xrecord per Draw As, forever.
                    var spent = new List<string>();
                    // Any xrecord this session has no Act for is spent: left from an earlier
                    // session, or from another one.
                    lock (Acts) foreach (DBDictionaryEntry entry in book) if (!Acts.ContainsKey(entry.Value)) spent.Add(entry.Key);
                    foreach (string key in spent)
                        try { DBObject obj = tr.GetObject(book.GetAt(key), OpenMode.ForWrite); book.Remove(key); obj.Erase(); } catch { }

                    Xrecord x = new Xrecord { Data = new ResultBuffer(
                        new TypedValue((int)DxfCode.Text, itemId),
                        new TypedValue((int)DxfCode.Text, was ?? ""),
                        new TypedValue((int)DxfCode.Text, now ?? "")) };
                    // A fresh GUID key keeps every recording a separate entry, so two changes of
                    // the same card never overwrite each other.
                    ObjectId xid = book.SetAt("A" + System.Guid.NewGuid().ToString("N"), x);
                    tr.AddNewlyCreatedDBObject(x, true);
                    tr.Commit();
                    // The Act is added only after commit, so an aborted transaction leaves no Act
                    // pointing at an xrecord that never existed.
                    lock (Acts) Acts[xid] = new Act { ItemId = itemId, Name = name, Was = was, Now = now };
                }
                lock (Watched)
                {
                    // The handlers are never removed, so a database stays in the set, and stays
                    // watched, for the rest of the session.
                    if (Watched.Add(db))
                    {
                        // Undo takes the xrecord out of the database, which raises
                        // ObjectUnappended; redo puts it back and raises ObjectReappended.
                        db.ObjectUnappended += (s, e) => Fire(e, true);
                        db.ObjectReappended += (s, e) => Fire(e, false);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The change is still made and still kept — only the "undo it too" record of it failed to take.
                Fault.Note("DrawAsUndo.Append — the card's Draw As is not tied to this undo step", ex);
            }
        }

        public static Action<string> Changed;    // the service's own hook, told after a card follows an undo or redo

        private static void Fire(ObjectEventArgs e, bool undo)
        {
            try
            {
                if (e == null || e.DBObject == null) return;
                // Only xrecords recorded this session are followed; every other object undone in
                // the drawing is ignored here.
                Act a; lock (Acts) if (!Acts.TryGetValue(e.DBObject.ObjectId, out a)) return;    // not ours
                // As the card was before the change (undo), or as it became (redo).
                string dest = undo ? a.Was : a.Now;
                // When the card's Draw As cannot be set, nothing is printed and the hook is not
                // called.
                if (!LandscapeSuite.Core.Placing.DrawAs.Set(a.ItemId, dest)) return;
                try
                {
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    var ed = doc != null ? doc.Editor : null;
                    // Any word other than "plants" is reported as Area.
                    if (ed != null) ed.WriteMessage("\n" + Brand.LinePrefix + " " + (a.Name ?? "The plant") + "'s card is back on Draw As " + (dest == "plants" ? "Plants" : "Area") + (undo ? " (undone with its beds)." : " (redone with its beds).") + "\n");
                }
                catch { }
                // A failing hook is logged without undoing the Draw As already set.
                if (Changed != null) try { Changed(a.ItemId); } catch (System.Exception ex) { Fault.Note("DrawAsUndo — the card was not told", ex); }
            }
            catch (System.Exception ex) { Fault.Note("DrawAsUndo — the card's Draw As did not follow the undo", ex); }
        }
    }
}
