using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Keeps a beam's stored settings in step with the drawing's undo and redo: the
    /// settings before and after a write are remembered, and put back when the
    /// drawing step they belong to is undone or redone.
    /// </summary>
    public static class BeamUndo
    {
        /// <summary>The three settings one answer is made of.</summary>
        public static string[] KeysOf(string vid)
            => new[] { "pj_beamdeg_" + vid, "pj_beamthrow_" + vid, "pj_beamasked_" + vid };

        /// <summary>A before/after pair, plus the project it was taken against, so a
        /// restore never writes into another project's settings.</summary>
        public sealed class Snap
        {
            public bool Finished;
            public string Pid = "";
            public string Vid = "";
            public string[] Keys = new string[0];
            public string[] Before = new string[0];
            public string[] After = new string[0];
        }

        /// <summary>The beam's answer as it stands now. Without a vid, or when reading
        /// fails, the snap has no keys and ties nothing.</summary>
        public static Snap Take(string vid)
        {
            // Vid is kept even when empty, so the messages from Apply still name what they were
            // for.
            var s = new Snap { Vid = vid ?? "" };
            if (string.IsNullOrEmpty(vid)) return s;
            try
            {
                var p = Db.GetCurrentProject();
                // A null project is stored as an empty id, which Apply compares the same way, so a
                // snap taken with no project open restores only while none is open.
                s.Pid = p != null ? (p.Id ?? "") : "";
                s.Keys = KeysOf(vid);
                s.Before = Read(s.Keys);
            }
            catch (Exception ex) { Fault.Note("BeamUndo.Take", ex); s.Keys = new string[0]; }
            return s;
        }

        /// <summary>Close the pair once the write finished.</summary>
        public static void Finish(Snap s)
        {
            if (s == null || s.Keys.Length == 0) return;
            try { s.After = Read(s.Keys); s.Finished = true; }
            catch (Exception ex) { Fault.Note("BeamUndo.Finish", ex); }
        }

        /// <summary>Put the before values back on undo, or the after values on redo. Does
        /// nothing once the project is no longer the open one.</summary>
        public static bool Apply(Snap s, bool undo)
        {
            // An unfinished snap has no after values; applying it on redo would write nothing
            // useful, so only finished ones act.
            if (s == null || !s.Finished || s.Keys.Length == 0) return false;
            try
            {
                var p = Db.GetCurrentProject();
                if (!string.Equals(p != null ? (p.Id ?? "") : "", s.Pid, StringComparison.Ordinal))
                {
                    Fault.Act("BeamUndo — the beam answer of " + s.Vid + " was not " + (undo ? "undone" : "redone") + ": another project is open now");
                    return false;
                }
                var want = undo ? s.Before : s.After;
                // Bounded by both arrays in case a failed read left one shorter.
                for (int i = 0; i < s.Keys.Length && i < want.Length; i++)
                {
                    // Values already equal are not written, so a repeated undo or redo makes no
                    // changes.
                    if (string.Equals(Db.GetSetting(s.Keys[i]), want[i], StringComparison.Ordinal)) continue;
                    // A null before value means the setting did not exist, so undo removes it
                    // instead of writing an empty value.
                    if (want[i] == null) Db.DropSetting(s.Keys[i]); else Db.SetSetting(s.Keys[i], want[i]);
                }
                Fault.Act("BeamUndo — the beam answer of " + s.Vid + (undo ? " undone with the cones" : " redone with the cones"));
                return true;
            }
            catch (Exception ex) { Fault.Note("BeamUndo.Apply", ex); return false; }
        }

        private static string[] Read(string[] keys)
        {
            var v = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++) v[i] = Db.GetSetting(keys[i]);
            return v;
        }
    }

    /// <summary>The drawing-undo tie for a beam answer (see BeamUndo): one Xrecord per
    /// write in a dictionary under the drawing's named objects, whose unappend and
    /// reappend events restore the settings.</summary>
    public static class BeamUndoAcad
    {
        private const string Dict = "LS_BEAM_ACTS";
        // The snap each tied Xrecord answers for, by its object id.
        private static readonly System.Collections.Generic.Dictionary<ObjectId, BeamUndo.Snap> Acts
            = new System.Collections.Generic.Dictionary<ObjectId, BeamUndo.Snap>();
        // The databases whose unappend/reappend events are already subscribed.
        private static readonly System.Collections.Generic.HashSet<Database> Watched
            = new System.Collections.Generic.HashSet<Database>();

        public static void Append(Transaction tr, Database db, BeamUndo.Snap snap)
        {
            if (tr == null || db == null || snap == null || !snap.Finished) return;
            try
            {
                var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                DBDictionary d;
                // The dictionary is made on the first tied write and kept under the named objects
                // for later ones.
                if (named.Contains(Dict)) d = (DBDictionary)tr.GetObject(named.GetAt(Dict), OpenMode.ForWrite);
                else
                {
                    named.UpgradeOpen();
                    d = new DBDictionary();
                    named.SetAt(Dict, d);
                    tr.AddNewlyCreatedDBObject(d, true);
                }
                // Prune entries no longer tied to a snap.
                var stale = new System.Collections.Generic.List<string>();
                // Entries are removed when this session holds no snap for them, for example those
                // left in the drawing from an earlier session.
                lock (Acts) foreach (DBDictionaryEntry e in d) if (!Acts.ContainsKey(e.Value)) stale.Add(e.Key);
                foreach (var k in stale)
                {
                    try { var x = tr.GetObject(d.GetAt(k), OpenMode.ForWrite); d.Remove(k); x.Erase(); }
                    catch { }
                }
                var xr = new Xrecord();
                xr.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, snap.Vid ?? ""));
                // A fresh GUID key per write, so each undo step has its own Xrecord; the "A" keeps
                // the key starting with a letter.
                var id = d.SetAt("A" + Guid.NewGuid().ToString("N"), xr);
                tr.AddNewlyCreatedDBObject(xr, true);
                // Keyed by the new Xrecord's id, which the unappend and reappend events hand back.
                lock (Acts) { Acts[id] = snap; }
                // Each database is subscribed once; a second subscription would apply every
                // restore twice.
                lock (Watched) if (Watched.Add(db))
                {
                    db.ObjectUnappended += OnUnappended;
                    db.ObjectReappended += OnReappended;
                }
            }
            // Not fatal, but the user will undo without the number, and this line says why.
            catch (Exception ex) { Fault.Note("BeamUndoAcad.Append — the beam answer is not tied to this undo step", ex); }
        }

        private static void OnUnappended(object sender, ObjectEventArgs e) { Fire(e, true); }
        private static void OnReappended(object sender, ObjectEventArgs e) { Fire(e, false); }

        private static void Fire(ObjectEventArgs e, bool undo)
        {
            try
            {
                if (e == null || e.DBObject == null) return;
                BeamUndo.Snap s;
                // Events for other objects in the drawing find no snap and are ignored.
                lock (Acts) { if (!Acts.TryGetValue(e.DBObject.ObjectId, out s)) return; }
                BeamUndo.Apply(s, undo);
            }
            // A beam number that stopped following its cones must say so, not vanish.
            catch (Exception ex) { Fault.Note("BeamUndoAcad — the beam answer did not follow the undo", ex); }
        }
    }
}
