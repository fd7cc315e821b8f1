using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    // A RUN's own record — its way, the kind it is built from, its rhythm
    // and the handles of its seats in running order — kept in the drawing's
    // own dictionary, one Xrecord per chain, keyed by an id made when the
    // chain is recorded.
    public static class PieceRuns
    {
        public const string Dict = "LS_PLACE_RUNS";
        const string Version = "run1";

        public sealed class Run
        {
            public string Id = "";            // the dictionary key
            public string Way = "";
            public string TypeKey = "";
            public string Rhythm = "";
            public List<string> Handles = new List<string>();   // the seats, in running order
            public int IndexOf(string handle)
            {
                return Handles.FindIndex(h => string.Equals(h, handle, System.StringComparison.OrdinalIgnoreCase));
            }
        }

        // Named objects dictionary → our own dictionary → one Xrecord per
        // chain. Keeps a single root entry no matter how many chains a
        // drawing runs to, and a read never writes: a drawing with none on
        // record simply has no such dictionary yet.
        static DBDictionary Book(Database db, Transaction tr, bool write)
        {
            // Opened for read first, and upgraded only when the dictionary must be created, so
            // reading never opens the root for write.
            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (nod.Contains(Dict))
                return (DBDictionary)tr.GetObject(nod.GetAt(Dict), write ? OpenMode.ForWrite : OpenMode.ForRead);
            // A read with no dictionary returns null; All treats that as no runs.
            if (!write) return null;
            nod.UpgradeOpen();
            var d = new DBDictionary();
            nod.SetAt(Dict, d);
            tr.AddNewlyCreatedDBObject(d, true);
            return d;
        }

        static ResultBuffer Data(Run r)
        {
            var rb = new ResultBuffer(
                new TypedValue(1, Version),
                new TypedValue(1, r.Way ?? ""),
                new TypedValue(1, r.TypeKey ?? ""),
                new TypedValue(1, r.Rhythm ?? ""));
            foreach (string h in r.Handles) rb.Add(new TypedValue(1, h));
            return rb;
        }

        static Run Parse(string id, Xrecord x)
        {
            TypedValue[] v = x.Data == null ? new TypedValue[0] : x.Data.AsArray();
            // A wrong version word or a short record is skipped rather than misread.
            if (v.Length < 4 || !string.Equals(v[0].Value as string, Version, StringComparison.Ordinal)) return null;
            // Way, TypeKey AND Rhythm are all positional — a record of under
            // four values is no record at all.
            var r = new Run { Id = id, Way = v[1].Value as string ?? "",
                              TypeKey = v[2].Value as string ?? "",
                              Rhythm = v[3].Value as string ?? "" };
            for (int i = 4; i < v.Length; i++)
            {
                string h = v[i].Value as string;
                // Empty or non-string entries are dropped, so handle positions can shift against
                // what was written.
                if (!string.IsNullOrEmpty(h)) r.Handles.Add(h);
            }
            return r;
        }

        /// <summary>Write one chain's record; returns its key.</summary>
        public static string Record(Database db, Transaction tr, System.Collections.Generic.IList<ObjectId> ids,
                                    string typeKey, string way)
        {
            try
            {
                // One seat makes no chain. Fewer than two ids writes nothing and returns null.
                if (db == null || tr == null || ids == null || ids.Count < 2) return null;
                // Twelve hex characters from a fresh Guid.
                var run = new Run { Id = Guid.NewGuid().ToString("N").Substring(0, 12),
                                    Way = way ?? "", TypeKey = typeKey ?? "" };
                foreach (ObjectId id in ids)
                    if (!id.IsNull) run.Handles.Add(id.Handle.ToString());
                DBDictionary book = Book(db, tr, true);
                var x = new Xrecord { Data = Data(run) };
                book.SetAt(run.Id, x);
                // Done in the caller's transaction, so the record is kept or lost along with it.
                tr.AddNewlyCreatedDBObject(x, true);
                return run.Id;
            }
            catch (System.Exception ex) { Fault.Note("PieceRuns.Record — the run's record was not written", ex); return null; }
        }

        /// <summary>The chain a seat belongs to, if one is on record.</summary>
        public static Run Of(Database db, Transaction tr, string handle)
        {
            if (string.IsNullOrEmpty(handle)) return null;
            // Reads every record, and the first chain holding the handle wins.
            foreach (Run r in All(db, tr))
                if (r.IndexOf(handle) >= 0) return r;
            return null;
        }

        public static List<Run> All(Database db, Transaction tr)
        {
            var list = new List<Run>();
            try
            {
                DBDictionary book = Book(db, tr, false);
                if (book == null) return list;
                foreach (DBDictionaryEntry e in book)
                {
                    Xrecord x = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                    Run r = x == null ? null : Parse(e.Key, x);
                    // Entries that are not Xrecords, or fail Parse, are left out, not reported.
                    if (r != null) list.Add(r);
                }
            }
            catch (System.Exception ex) { Fault.Note("PieceRuns.All — the runs were not read", ex); }
            return list;
        }

        // Rewrites a chain's record in place; a chain with no record in the
        // dictionary is left alone.
        static void Write(Database db, Transaction tr, Run r)
        {
            DBDictionary book = Book(db, tr, true);
            // Book(write) may still create an empty dictionary, but no new record is added here.
            if (!book.Contains(r.Id)) return;
            var x = (Xrecord)tr.GetObject(book.GetAt(r.Id), OpenMode.ForWrite);
            x.Data = Data(r);
        }

        /// <summary>Rewrites a chain's own Rhythm word, keyed by the chain's id
        /// (see Record). An id with no record changes nothing.</summary>
        public static void SetRhythm(Database db, Transaction tr, string runId, string rhythm)
        {
            try
            {
                // Matched by exact, case-sensitive id.
                Run r = All(db, tr).FirstOrDefault(x => x.Id == runId);
                if (r == null) return;
                r.Rhythm = rhythm ?? "";
                Write(db, tr, r);
            }
            catch (System.Exception ex) { Fault.Note("PieceRuns.SetRhythm — the run's rhythm was not written", ex); }
        }

        // When pieces are rebuilt under new handles, a record keyed by the
        // old ones has gone stale. Mends every seat of every chain whose old
        // handle appears in the given table; returns how many seats were
        // rewritten.
        public static int Rehome(Database db, Transaction tr, IDictionary<string, string> oldToNew)
        {
            int fixedSeats = 0;
            // An empty or null table returns 0 before anything is read.
            if (oldToNew == null || oldToNew.Count == 0) return 0;
            try
            {
                foreach (Run r in All(db, tr))
                {
                    bool changed = false;
                    for (int i = 0; i < r.Handles.Count; i++)
                    {
                        string now;
                        // An old handle that maps to null or empty is kept as it was.
                        if (oldToNew.TryGetValue(r.Handles[i], out now) && !string.IsNullOrEmpty(now))
                        { r.Handles[i] = now; changed = true; fixedSeats++; }
                    }
                    // Only chains that actually changed are rewritten.
                    if (changed) Write(db, tr, r);
                }
            }
            catch (System.Exception ex) { Fault.Note("PieceRuns.Rehome — the runs did not follow the rebuilt pieces", ex); }
            return fixedSeats;
        }
    }
}
