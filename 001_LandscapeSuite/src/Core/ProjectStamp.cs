/*
 * Records, reads and judges which project a drawing belongs to, using one Xrecord under a fixed
 * key in the drawing's named objects dictionary that holds four texts: project id, seat, UTC time
 * and drawing id. Reads take one of three routes. Open drawings are read under the owning
 * document's read lock, and most of these routes decline while a command is running. Side
 * databases loaded from disk are read directly. Callers that already hold a transaction use the
 * Within helpers. Writes replace the whole record instead of editing it, go through CommandBridge
 * for the front drawing or save a side database for a closed file, and the stamp is finally
 * weighed against the project register in ActiveVerdict and Reconcile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;

namespace LandscapeSuite.Core
{
    // ---------------------------------------------------------------------------
    // THE STAMP — which project a drawing belongs to, carried by the drawing itself.
    //
    // WHAT IT IS. One named-dictionary entry, "LSUITE_PROJECT", whose first text is the id of the
    // project that drawing was set out in, followed by who stamped it, when, and the drawing's own
    // id. A drawing with no stamp simply means "nobody has said yet".
    //
    // A drawing is promised to ONE project at a time, so a second stamp is not kept beside the
    // first — the later write replaces it. THIS file reads and writes it; the commands act on it.
    // ---------------------------------------------------------------------------
    public static class ProjectStamp
    {
        /// <summary>
        /// The one dictionary key under which the record lives, so each drawing carries at most one
        /// stamp. Every read and write here looks it up by this name, so renaming it would leave
        /// existing stamps unread.
        /// </summary>
        public const string DictKey = "LSUITE_PROJECT";

        /// <summary>
        /// Answered by Reconcile. Each member has an explicit number, so reordering the
        /// declarations does not change any stored or compared value.
        /// </summary>
        public enum Verdict
        {
            // The drawing carries no stamp — nobody has related it to a job yet.
            Unstamped = 2,
            // Carries the same project as the one open.
            Matches = 0,
            // Carries a DIFFERENT project than the one open — must be refused.
            Other = 1,
            // Carries a project id the register does not know (deleted/foreign) — refuse, and say so.
            Unknown = 3
        }

        /// <summary>
        /// The outcome of WriteLive, giving each path it can take its own value so the caller can
        /// tell "not now" apart from "never" and "broken".
        /// </summary>
        public enum StampWrite
        {
            /// <summary>
            /// The stamp was put into the open, active document's database.
            /// </summary>
            Written = 0,
            /// <summary>
            /// Nothing was written because the drawing is closed or is open behind another one; it
            /// is to be stamped when it is brought to the front.
            /// </summary>
            WhenOpened = 1,
            /// <summary>
            /// The file is missing, the document write was refused, or an exception was raised; the
            /// error text says which.
            /// </summary>
            Failed = 2,
            /// <summary>
            /// The document or file is read-only, so nothing was written into it.
            /// </summary>
            ReadOnly = 3
        }


        // The drawing's open document, or null when none is open.
        static Document DocOf(Database db)
        {
            // Any failure while walking the document collection abandons the whole scan and
            // answers null. OwnerOf, by contrast, skips a single bad document and goes on.
            try
            {
                foreach (Document d in Application.DocumentManager)
                {
                    // The first document whose database SameDrawing.Is accepts wins.
                    if (SameDrawing.Is(d.Database, db)) return d;
        }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The plain read for an open drawing with no command running. It answers null when the
        /// drawing is unstamped and also when the read was declined.
        /// </summary>
        public static string Read(Database db)
        {
            return ReadCore(db);
        }



        // For the banner's facts: "" for an unstamped drawing, null when the stamp could not be
        // read. A side database is read directly; otherwise the read is declined when the drawing
        // has no open document or a command is in progress.
        public static string ReadForFacts(Database db, bool sideDb)
        {
            // With no database there is nothing to read. A null answer here is the caller's sign
            // that the facts are unavailable, unlike "" for unstamped.
            if (db == null) return null;
            // A side database has no document and no lock to take, so it is opened in its own
            // transaction here.
            if (sideDb)
            {
                try
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        DBDictionary named = (DBDictionary)tr.GetObject(
                            db.NamedObjectsDictionaryId, OpenMode.ForRead);
                        string value = null;
                        if (named.Contains(DictKey))
                        {
                            Xrecord xr = tr.GetObject(named.GetAt(DictKey), OpenMode.ForRead) as Xrecord;
                            if (xr != null && xr.Data != null)
                            {
                                ResultBufferEnumerator e = xr.Data.GetEnumerator();
                                while (e.MoveNext())
                                {
                                    TypedValue tv = e.Current;
                                    // Only the first DXF text entry counts; any later texts (seat,
                                    // time, id) are skipped.
                                    if (tv.TypeCode == (int)DxfCode.Text) { value = tv.Value as string; break; }
                                }
                            }
                        }
                        tr.Commit();
                        // An absent key, a record with no text, or a blank text all become "", so
                        // the banner can tell "unstamped" (empty) from "unreadable" (null).
                        return string.IsNullOrWhiteSpace(value) ? "" : value;
                    }
                }
                catch (System.Exception ex)
                {
                    Fault.Note("ProjectStamp.ReadForFacts", ex);
                    return null;
                }
            }

            Document owner = OwnerOf(db);
            // A missing owner or a command in progress makes the read decline, which is reported
            // as null.
            if (owner == null || NotQuiescent(owner)) return null;
            // ReadInner answers null for an unstamped drawing; the ?? turns that into "", matching
            // the side-database branch.
            try { return ReadInner(db) ?? ""; }
            catch { return null; }
        }
        // A command in progress — or a document that could not be asked — counts as not quiescent.
        static bool NotQuiescent(Document owner)
        {
            // CommandInProgress is the name of the running command and is empty when the document
            // is idle. For example, "MOVE" makes this true, and "" makes it false.
            try { return !string.IsNullOrEmpty(owner.CommandInProgress); }
            catch { return true; }
        }



        /// <summary>
        /// True means the read was actually made, not that a stamp exists: an unstamped drawing
        /// returns true with stamp null. False means the read was declined or failed.
        /// </summary>
        public static bool TryRead(Database db, out string stamp)
        {
            stamp = null;
            if (db == null) return false;
            Document owner = OwnerOf(db);
            if (owner == null) return false;      // no open document — the read cannot be asked
            if (NotQuiescent(owner)) return false; // a command's own verdict is decided elsewhere
            // The read lock is disposed before the true is returned, so the stamp has already been
            // read, and the lock released, by the time the caller sees success.
            try { using (UndoGroup.ReadLock(owner)) { stamp = ReadInner(db); } return true; }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.TryRead — lock", ex); return false; }
        }

        /// <summary>
        /// Finds the open document whose database is db. A document that throws when asked is
        /// skipped rather than ending the search, so one bad document does not hide the rest.
        /// </summary>
        static Document OwnerOf(Database db)
        {
            if (db == null) return null;
            try
            {
                foreach (Document d in Application.DocumentManager)
                {
                    try { if (SameDrawing.Is(d.Database, db)) return d; }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The default route treats db as a document database, so a database with no open document
        /// is declined and logged.
        /// </summary>
        static string ReadCore(Database db)
        {
            return ReadCore(db, false);
        }

        // Reads under the document's read lock. Declines (null) when the database has no open
        // document — unless it is a side database, which is read directly — or when a command is
        // in progress.
        static string ReadCore(Database db, bool sideDb)
        {
            // A null db is declined before any lookup, without being logged.
            if (db == null) return null;
            Document owner = OwnerOf(db);
            // When no document owns it, a side database is read directly with ReadInner, and
            // anything else is declined and logged. Both branches return inside the braces.
            if (owner == null) { if (sideDb) return ReadInner(db); Fault.Note("ProjectStamp.ReadCore — the database has no open document (closing, or already closed); not entered. The stamp reads as unknown, which every caller already handles", null); return null; }   // no open document — the read cannot be asked
            if (NotQuiescent(owner)) { Fault.Note("ProjectStamp.ReadCore — skipped, a command is in progress (or could not be asked); the stamp reads as unknown this pass", null); return null; }
            // A side database that some document still owns takes this locked route too.
            try { using (UndoGroup.ReadLock(owner)) { return ReadInner(db); } }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.ReadCore — lock", ex); return null; }
        }

        // THE STAMP READ THROUGH A LIVE TRANSACTION — where a caller already holds one. Null on a
        // damaged entry or an absent one, exactly as the standalone reads answer.
        internal static string ReadWithin(Database db, Transaction tr)
        {
            // No lock is taken here, because the caller's transaction is assumed to already stand
            // inside whatever lock it needs. Every exception is swallowed and answered null.
            if (db == null || tr == null) return null;
            try
            {
                DBDictionary named = (DBDictionary)tr.GetObject(
                    db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (named == null || !named.Contains(DictKey)) return null;
                Xrecord xr = tr.GetObject(named.GetAt(DictKey), OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return null;
                ResultBufferEnumerator e = xr.Data.GetEnumerator();
                while (e.MoveNext())
                {
                    TypedValue tv = e.Current;
                    if (tv.TypeCode == (int)DxfCode.Text)
                    {
                        string s = tv.Value as string;
                        // Unlike ReadInner, the value is trimmed here, so " P7 " comes back as
                        // "P7" and a blank text comes back as null.
                        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The lock-free core shared by the read routes. It opens its own transaction, so it must
        /// not be nested in a caller's transaction that has the dictionary open for write.
        /// </summary>
        static string ReadInner(Database db)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary named = (DBDictionary)tr.GetObject(
                        db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    // The read-only transaction is committed before returning. This path and the
                    // one below end the same way, and both answer null for an unstamped drawing.
                    if (!named.Contains(DictKey)) { tr.Commit(); return null; }

                    Xrecord xr = tr.GetObject(named.GetAt(DictKey), OpenMode.ForRead) as Xrecord;
                    string value = null;
                    if (xr != null && xr.Data != null)
                    {
                        // The project id is the first text in the buffer.
                        ResultBufferEnumerator e = xr.Data.GetEnumerator();
                        while (e.MoveNext())
                        {
                            TypedValue tv = e.Current;
                            if (tv.TypeCode == (int)DxfCode.Text) { value = tv.Value as string; break; }
                        }
                    }

                    tr.Commit();
                    // The value is returned as stored, untrimmed. Blank counts as unstamped.
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.ReadCore", ex); return null; }
        }

        /// <summary>
        /// The entry point for callers elsewhere that already hold a write transaction on db.
        /// Committing that transaction stays with them.
        /// </summary>
        internal static void PutInto(Database db, Transaction tr, string projectId) { Put(db, tr, projectId); }

        /// <summary>
        /// Stamps with no drawing id of its own and no replace flag, so DrawingId.Pick receives
        /// only the old id read from the record.
        /// </summary>
        static void Put(Database db, Transaction tr, string projectId)
        {
            Put(db, tr, projectId, null, false);
        }

        // Replaces the stamp: the old record is removed and erased, and — when a project is given —
        // a new one carries the project, the seat, the time and the drawing id. A null project
        // leaves the drawing unstamped. Returns the drawing id written.
        static string Put(Database db, Transaction tr, string projectId, string drawingId, bool replaceId)
        {
            // The dictionary is opened for write up front, because the old record is removed and a
            // new one set in the same transaction.
            DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
            string oldId = null;
            if (named.Contains(DictKey))
            {
                // The old drawing id is read before the record is removed, so it can be carried
                // into the new record through Pick. An unreadable old record just gives null.
                try { oldId = DrawingId.FromTexts(TextsOf(tr.GetObject(named.GetAt(DictKey), OpenMode.ForRead) as Xrecord)); }
                catch { oldId = null; }
                // Remove only detaches the entry from the dictionary. The record it returns is
                // then erased so it does not linger as an orphan object.
                ObjectId oldRecord = named.Remove(DictKey);
                try
                {
                    if (!oldRecord.IsNull && !oldRecord.IsErased)
                        tr.GetObject(oldRecord, OpenMode.ForWrite).Erase();
                }
                catch (System.Exception ex) { Fault.Note("ProjectStamp.Put - the old stamp record was not erased", ex); }
            }
            // A null project ends here, after the removal, which leaves the drawing unstamped and
            // returns no id.
            if (projectId == null) return null;

            string seat;
            // If the seat label cannot be read, the stamp is still written with an empty seat.
            try { seat = Seat.Label; }
            catch { seat = ""; }
            string id = DrawingId.Pick(oldId, drawingId, replaceId);
            // The time uses the "o" round-trip format in UTC with the invariant culture, so it
            // reads back the same on any machine. Compose is expected to give exactly four
            // strings, since indexes 0 to 3 are taken below.
            string[] texts = DrawingId.Compose(projectId, seat ?? "",
                DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture), id);

            Xrecord xr = new Xrecord();
            // The order project, seat, time, id is the layout that ReadWhoInner (second and third
            // text) and WriteIdNow (texts[1], texts[2]) depend on.
            xr.Data = new ResultBuffer(
                new TypedValue((int)DxfCode.Text, texts[0]),
                new TypedValue((int)DxfCode.Text, texts[1]),
                new TypedValue((int)DxfCode.Text, texts[2]),
                new TypedValue((int)DxfCode.Text, texts[3]));
            named.SetAt(DictKey, xr);
            // The new record is registered with the transaction after it has been added to the
            // dictionary. It becomes permanent only when the caller commits.
            tr.AddNewlyCreatedDBObject(xr, true);
            return id;
        }

        /// <summary>
        /// Collects every text entry in order, skipping other type codes and turning null values
        /// into "". Position in the list therefore means position among texts only, so index 0 is
        /// the project and index 3 the drawing id.
        /// </summary>
        static List<string> TextsOf(Xrecord xr)
        {
            List<string> texts = new List<string>();
            if (xr == null || xr.Data == null) return texts;
            ResultBufferEnumerator e = xr.Data.GetEnumerator();
            while (e.MoveNext())
            {
                TypedValue tv = e.Current;
                if (tv.TypeCode == (int)DxfCode.Text) texts.Add(tv.Value as string ?? "");
            }
            return texts;
        }

        /// <summary>
        /// Neither opens nor commits a transaction; it reads through the caller's. A missing
        /// dictionary or key gives an empty list, which DrawingId treats as unstamped.
        /// </summary>
        static List<string> TextsWithin(Database db, Transaction tr)
        {
            DBDictionary named = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            if (named == null || !named.Contains(DictKey)) return new List<string>();
            return TextsOf(tr.GetObject(named.GetAt(DictKey), OpenMode.ForRead) as Xrecord);
        }

        // The stamp and the drawing id in one pass, under the read lock.
        public static bool TryReadBoth(Database db, out string stamp, out string drawingId)
        {
            // Both outs start null, so every false return leaves them null.
            stamp = null;
            drawingId = null;
            if (db == null) return false;
            Document owner = OwnerOf(db);
            if (owner == null) return false;
            if (NotQuiescent(owner)) return false;
            try
            {
                using (UndoGroup.ReadLock(owner))
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Both values come from one list read in one transaction, so the project
                        // and id always belong to the same record.
                        List<string> texts = TextsWithin(db, tr);
                        tr.Commit();
                        stamp = DrawingId.ProjectFromTexts(texts);
                        drawingId = DrawingId.FromTexts(texts);
                    }
                }
                // Like TryRead, true with both outs null means the drawing is simply unstamped.
                return true;
            }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.TryReadBoth", ex); return false; }
        }

        /// <summary>
        /// The drawing id through the caller's transaction. A missing record or any exception gives
        /// null.
        /// </summary>
        internal static string IdWithin(Database db, Transaction tr)
        {
            if (db == null || tr == null) return null;
            try { return DrawingId.FromTexts(TextsWithin(db, tr)); }
            catch { return null; }
        }

        /// <summary>
        /// Skips the quiescence test that TryReadBoth makes, so code running inside a command can
        /// still read the id. The read lock is still taken.
        /// </summary>
        public static string ReadIdInCommand(Database db)
        {
            if (db == null) return null;
            Document owner = OwnerOf(db);
            if (owner == null) return null;
            try
            {
                using (UndoGroup.ReadLock(owner))
                {
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        List<string> texts = TextsWithin(db, tr);
                        tr.Commit();
                        return DrawingId.FromTexts(texts);
                    }
                }
            }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.ReadIdInCommand", ex); return null; }
        }

        /// <summary>
        /// Meant for a database loaded from disk that has no document. No owner lookup and no lock
        /// are used, only a private transaction.
        /// </summary>
        internal static string ReadSideId(Database sideDb)
        {
            if (sideDb == null) return null;
            try
            {
                using (Transaction tr = sideDb.TransactionManager.StartTransaction())
                {
                    List<string> texts = TextsWithin(sideDb, tr);
                    tr.Commit();
                    return DrawingId.FromTexts(texts);
                }
            }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.ReadSideId", ex); return null; }
        }

        /// <summary>
        /// The pair form of ReadFile. False means a blank path, a missing file, a declined read or
        /// a failure. True with null outs means the file carries no stamp.
        /// </summary>
        public static bool ReadFileBoth(string path, out string stamp, out string drawingId)
        {
            stamp = null;
            drawingId = null;
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                Document open = FindOpenDoc(path);
                // An open drawing is read through its document rather than from disk, so unsaved
                // changes count, and the read declines while a command runs.
                if (open != null) return TryReadBoth(open.Database, out stamp, out drawingId);
                if (!File.Exists(path)) return false;
                // A Database built with no default drawing and no document, filled only from the
                // file.
                using (Database side = new Database(false, true))
                {
                    // Opened for read with all sharing, so a file that another session holds can
                    // still be read.
                    SafeRead.Read(side, path, FileOpenMode.OpenForReadAndAllShare, true, null);
                    // CloseInput(true) loads everything into memory and lets go of the file before
                    // the transaction starts.
                    side.CloseInput(true);
                    using (Transaction tr = side.TransactionManager.StartTransaction())
                    {
                        List<string> texts = TextsWithin(side, tr);
                        tr.Commit();
                        stamp = DrawingId.ProjectFromTexts(texts);
                        drawingId = DrawingId.FromTexts(texts);
                    }
                }
                return true;
            }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.ReadFileBoth", ex); return false; }
        }

        // Gives the active, stamped drawing its id. An id already there is kept unless replace is set.
        public static bool WriteId(string drawingId, bool replace)
        {
            // The id is cleaned before any check, so a value that Clean rejects fails at once
            // without touching the drawing.
            string id = DrawingId.Clean(drawingId);
            if (id == null) return false;
            // The read-only gate is checked before the drawing is read at all.
            if (!ReadOnlyGate.MayWriteFront("the drawing id")) return false;
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            string stamp, current;
            if (!TryReadBoth(doc.Database, out stamp, out current)) return false;
            // An id is only ever added to a drawing that already carries a project stamp.
            if (stamp == null) return false;
            // An id that is already in place counts as success with nothing written. An existing,
            // different id is kept unless replace is set.
            if (current == id) return true;
            if (!replace && current != null) return false;

            bool inside;
            // When the query throws, the write is treated as outside a command and goes the queued
            // route.
            try { inside = ActCommands.Inside || ThumbnailService.MayFlipUcsFor(doc.CommandInProgress); }
            catch { inside = false; }
            // Outside a command, the write is sent through ActCommands.Run under a named command.
            // The true below reports that it was handed over, not WriteIdNow's own result.
            if (!inside)
            {
                using (ActCommands.AutomaticActs())
                {
                    ActCommands.Run("LSDRAWINGID", new Action(() => { WriteIdNow(id, replace); }));
                }
                return true;
            }
            return WriteIdNow(id, replace);
        }

        /// <summary>
        /// Repeats WriteId's checks inside the document transaction, since the record may have
        /// changed between that read and this write. Only the id changes, while the project, seat
        /// and time are copied over.
        /// </summary>
        internal static bool WriteIdNow(string id, bool replace)
        {
            try
            {
                bool landed = false;
                return CommandBridge.RunInDocument(new Action<Document, Transaction>((doc, tr) =>
                {
                    Database db = doc.Database;
                    List<string> texts = TextsWithin(db, tr);
                    string project = DrawingId.ProjectFromTexts(texts);
                    // A drawing that has become unstamped is left alone; landed stays false, so
                    // the result is false.
                    if (project == null) return;
                    string current = DrawingId.FromTexts(texts);
                    if (current == id) { landed = true; return; }
                    if (!replace && current != null) return;

                    DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                    ObjectId oldRecord = named.Remove(DictKey);
                    try
                    {
                        if (!oldRecord.IsNull && !oldRecord.IsErased)
                            tr.GetObject(oldRecord, OpenMode.ForWrite).Erase();
                    }
                    catch (System.Exception ex) { Fault.Note("ProjectStamp.WriteId - the old stamp record was not erased", ex); }

                    // A missing seat or time becomes "", so a short record still produces four
                    // texts.
                    string[] fresh = DrawingId.Compose(project,
                        texts.Count > 1 ? texts[1] : "",
                        texts.Count > 2 ? texts[2] : "",
                        id);
                    Xrecord xr = new Xrecord();
                    xr.Data = new ResultBuffer(
                        new TypedValue((int)DxfCode.Text, fresh[0]),
                        new TypedValue((int)DxfCode.Text, fresh[1]),
                        new TypedValue((int)DxfCode.Text, fresh[2]),
                        new TypedValue((int)DxfCode.Text, fresh[3]));
                    named.SetAt(DictKey, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                    // The single & evaluates RunInDocument first, so landed is read after the
                    // lambda ran. The result is true only when the document run succeeded and the
                    // lambda reached a landing point. That includes the already-equal case.
                    landed = true;
                })) & landed;
            }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.WriteId", ex); return false; }
        }

        // The read for code already running inside a command: no quiescence test.
        public static string ReadInCommand(Database db)
        {
            // Unlike Read, this route does not refuse while a command is in progress. A database
            // with no open document is still declined.
            if (db == null) return null;
            Document owner = OwnerOf(db);
            if (owner == null) return null;
            try { using (UndoGroup.ReadLock(owner)) { return ReadInner(db); } }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.ReadInCommand", ex); return null; }
        }

        // Who stamped the drawing, and when (UTC). Empty when unknown.
        public static void ReadWho(Database db, out string by, out string whenUtc)
        {
            by = "";
            // Both outs start empty, so every early exit and every swallowed exception leaves "".
            whenUtc = "";
            if (db == null) return;
            try
            {
                // A document found here is locked around the whole read. ReadWhoCore then looks up
                // the owner again and takes its own lock.
                Document doc = DocOf(db);
                if (doc != null)
                {
                    using (UndoGroup.ReadLock(doc)) { ReadWhoCore(db, out by, out whenUtc); }
                }
                else
                {
                    ReadWhoCore(db, out by, out whenUtc);
                }
            }
            catch { }
        }

        /// <summary>
        /// Nothing is read unless the drawing has an open, quiescent document. With no owner, or
        /// with a command in progress, by and whenUtc stay empty.
        /// </summary>
        static void ReadWhoCore(Database db, out string by, out string whenUtc)
        {
            by = "";
            whenUtc = "";
            Document owner = OwnerOf(db);
            if (owner != null && NotQuiescent(owner)) return;
            if (owner != null)
            {
                try { using (UndoGroup.ReadLock(owner)) { ReadWhoInner(db, out by, out whenUtc); } }
                catch (System.Exception ex) { Fault.Note("ProjectStamp.ReadWhoCore — lock", ex); }
            }
        }

        // The second text is who stamped it, the third when.
        static void ReadWhoInner(Database db, out string by, out string whenUtc)
        {
            by = "";
            // Reset on entry so a missing key or a short record leaves them empty.
            whenUtc = "";
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary named = (DBDictionary)tr.GetObject(
                        db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    if (!named.Contains(DictKey)) { tr.Commit(); return; }

                    Xrecord xr = tr.GetObject(named.GetAt(DictKey), OpenMode.ForRead) as Xrecord;
                    int n = 0;
                    if (xr != null && xr.Data != null)
                    {
                        ResultBufferEnumerator e = xr.Data.GetEnumerator();
                        while (e.MoveNext())
                        {
                            TypedValue tv = e.Current;
                            // Only text entries are counted, so non-text values in between do not
                            // shift the positions.
                            if (tv.TypeCode != (int)DxfCode.Text) continue;
                            n++;
                            // The first text (the project) is passed over. The loop stops at the
                            // third, so a drawing id after it is never looked at.
                            if (n == 2) by = tv.Value as string ?? "";
                            else if (n == 3) { whenUtc = tv.Value as string ?? ""; break; }
                        }
                    }
                    tr.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Stamps the active drawing, keeping any drawing id it already has and discarding the id
        /// that is written.
        /// </summary>
        public static bool Write(string projectId)
        {
            string drawingId;
            return Write(projectId, null, out drawingId);
        }

        /// <summary>
        /// Carries a list id through without replacing an existing one.
        /// </summary>
        public static bool Write(string projectId, string listId, out string drawingId)
        {
            return Write(projectId, listId, false, out drawingId);
        }

        // Stamps the active drawing, in its document, under the single-writer rule.
        public static bool Write(string projectId, string listId, bool replaceId, out string drawingId)
        {
            // drawingId is cleared first, so it is non-null only after a successful write.
            drawingId = null;
            // A blank project is refused, so these overloads cannot unstamp a drawing. Removing a
            // stamp goes through WriteLive or WriteFile with a null project.
            if (string.IsNullOrWhiteSpace(projectId)) return false;
            if (!ReadOnlyGate.MayWriteFront("the project stamp")) return false;
            try
            {
                string id = null;
                bool ok = CommandBridge.RunInDocument(new Action<Document, Transaction>((doc, tr) =>
                {
                    // id is captured from inside the lambda and reported only when RunInDocument
                    // answers true.
                    id = Put(doc.Database, tr, projectId, listId, replaceId);
                }));
                drawingId = ok ? id : null;
                return ok;
            }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.Write", ex); return false; }
        }

        /// <summary>
        /// Null or empty never matches, even against another empty. Both paths are made full before
        /// an ordinal, case-insensitive comparison.
        /// </summary>
        static bool SamePath(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // If GetFullPath throws, for example on illegal characters, the raw strings are
            // compared the same way.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// A document matches on its window name, its database's current filename, or the file it
        /// was originally opened from. The first match wins, and a document that throws is skipped.
        /// </summary>
        static Document FindOpenDoc(string path)
        {
            try
            {
                foreach (Document d in Application.DocumentManager)
                {
                    try
                    {
                        if (SamePath(d.Name, path)) return d;
                        Database db = d.Database;
                        if (db != null && (SamePath(db.Filename, path) || SamePath(db.OriginalFileName, path))) return d;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        // The stamp of a drawing on disk: through its document when it is open, otherwise from a
        // side database.
        public static string ReadFile(string path)
        {
            // Returns null for a blank path, a missing file, an unstamped drawing, a declined
            // read, or a failure.
            if (string.IsNullOrEmpty(path)) return null;
            try
            {
                Document open = FindOpenDoc(path);
                // An open drawing goes through Read, so the answer is null while a command runs
                // there, even if the file on disk carries a stamp.
                if (open != null) return Read(open.Database);
                if (!File.Exists(path)) return null;
                using (Database side = new Database(false, true))
                {
                    SafeRead.Read(side, path, FileOpenMode.OpenForReadAndAllShare, true, null);
                    side.CloseInput(true);
                    // With sideDb true and no owning document, ReadCore reads this database
                    // directly instead of declining.
                    return ReadCore(side, true);
                }
            }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.ReadFile", ex); return null; }
        }

        // Stamps a drawing only when it is the open, front, writable one; otherwise says when it
        // will be.
        public static StampWrite WriteLive(string path, string projectId, out string error)
        {
            // The checks run in a fixed order: is it open, is it the front document, is it
            // read-only. Only a drawing that passes all three is written.
            error = null;
            try
            {
                Document doc = FindOpenDoc(path);
                if (doc == null)
                {
                    // The null guard means a null path is reported as not found instead of
                    // throwing.
                    if (!File.Exists(path ?? "")) { error = "file not found"; return StampWrite.Failed; }
                    error = "closed — a closed drawing is never written";
                    return StampWrite.WhenOpened;
                }
                // A reference comparison: the document found by path must be the very object that
                // is active.
                if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc))
                {
                    error = "open behind another drawing — not written from here";
                    return StampWrite.WhenOpened;
                }
                if (ReadOnlyDrawing.Is(doc.IsReadOnly, path))
                {
                    error = "read-only — remembered by where it is, nothing written into it";
                    return StampWrite.ReadOnly;
                }
                string listId = null;
                // The registered drawing id is looked up only when a project is given. A null
                // project goes on to Put, which then just removes the stamp.
                if (projectId != null)
                {
                    try { listId = LandscapeSuite.Data.Db.DrawingIdOf(projectId, path); }
                    catch { listId = null; }
                }
                // Put runs inside the document's transaction through CommandBridge. A false answer
                // means the bridge refused or failed the run.
                if (!CommandBridge.RunInDocument(new Action<Document, Transaction>((d, tr) =>
                {
                    Put(d.Database, tr, projectId, listId, false);
                })))
                {
                    error = "the write was refused (the command line says why)";
                    return StampWrite.Failed;
                }
                return StampWrite.Written;
            }
            catch (System.Exception ex)
            {
                Fault.Note("ProjectStamp.WriteLive", ex);
                // The exception's own message becomes the error text.
                error = ex.Message;
                return StampWrite.Failed;
            }
        }

        // Writes a closed drawing on disk — only when running headless, and only a file that is a
        // DWG, not open here or elsewhere, and not read-only.
        public static bool WriteFile(string path, string projectId, out string error)
        {
            // The headless check comes first, so inside a normal session a closed file is always
            // refused, whatever its state.
            error = null;
            if (!PluginEntry.Headless)
            {
                error = "closed — a closed drawing is never written";
                return false;
            }
            try
            {
                if (FindOpenDoc(path) != null) { error = "the fixture is open — not written"; return false; }
                if (!File.Exists(path)) { error = "file not found"; return false; }
                if (!SafeDwg.LooksLikeDwg(path)) { error = "this file does not read as a DWG — left untouched"; return false; }
                try
                {
                    // The lock file sits beside the drawing with the same name; for example,
                    // site.dwg is checked against site.dwl.
                    string dwl = Path.ChangeExtension(path, ".dwl");
                    // When another session holds the drawing, its holder is named in the error if
                    // the lock file gives one.
                    if (SafeDwg.HeldElsewhere(path))
                    {
                        string holder = DrawingFactsReader.HolderFromDwlPublic(dwl);
                        error = "the drawing is open in another session" + (string.IsNullOrEmpty(holder) ? "" : " — " + holder);
                        return false;
                    }
                }
                catch (System.Exception ex)
                {
                    error = "the lock file could not be checked (" + ex.Message + ") — not written";
                    return false;
                }
                try
                {
                    // A read-only attribute refuses the write. If the attributes cannot be read at
                    // all, the check is passed over and the write goes on.
                    if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
                    {
                        error = "the file is read-only";
                        return false;
                    }
                }
                catch { }

                using (Database side = new Database(false, true))
                {
                    // Opened for read and write with no sharing, so no other process can change
                    // the file while it is being saved over.
                    SafeRead.Read(side, path, FileOpenMode.OpenForReadAndWriteNoShare, true, null);
                    side.CloseInput(true);
                    Database previous = HostApplicationServices.WorkingDatabase;
                    try
                    {
                        // The working database is switched to the side database for the duration
                        // of Put. The finally restores the previous one even when Put or the
                        // commit throws.
                        HostApplicationServices.WorkingDatabase = side;
                        using (Transaction tr = side.TransactionManager.StartTransaction())
                        {
                            // Uses the three-argument Put: any existing drawing id is passed
                            // through Pick with no replacement. A null project removes the stamp.
                            Put(side, tr, projectId);
                            tr.Commit();
                        }
                    }
                    finally
                    {
                        HostApplicationServices.WorkingDatabase = previous;
                    }
                    // The transaction is already committed here. SaveOver writes the file and
                    // fills error when it fails.
                    if (!SafeDwg.SaveOver(side, path, out error)) return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Asks the register which other project lists this path. An exception is logged and
        /// answered with null.
        /// </summary>
        public static string OwnedByAnother(string path, string toProjectId)
        {
            try { return LandscapeSuite.Data.Db.ProjectOwningDrawing(path, toProjectId); }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.OwnedByAnother", ex); return null; }
        }

        /// <summary>
        /// As above, passing along a note from the register lookup. Only the exception path here
        /// forces the note to null.
        /// </summary>
        public static string OwnedByAnother(string path, string toProjectId, out string uncheckedNote)
        {
            uncheckedNote = null;
            try { return LandscapeSuite.Data.Db.ProjectOwningDrawing(path, toProjectId, out uncheckedNote); }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.OwnedByAnother(note)", ex); return null; }
        }

        // Gathers the facts about the active drawing against the active project and hands them to
        // the verdict.
        public static LandscapeSuite.Core.Verdict ActiveVerdict(bool inCommand, out VerdictFacts facts)
        {
            // The facts are filled step by step, and DrawingVerdict.Of judges whatever has been
            // gathered. With no project or no document, it judges those bare facts.
            facts = new VerdictFacts();
            LandscapeSuite.Data.Project project = LandscapeSuite.Data.Db.GetCurrentProject();
            if (project != null)
            {
                facts.ProjectId = project.Id;
                facts.ProjectCode = project.Code;
            }
            Document doc = Application.DocumentManager.MdiActiveDocument;
            facts.HaveDoc = doc != null;
            if (project == null || doc == null) return DrawingVerdict.Of(facts);

            try { facts.DocName = doc.Name; }
            catch { facts.DocName = null; }
            try
            {
                // Inside a command, the read skips the quiescence test. Outside, the lock taken
                // here wraps Read, which takes its own lock as well and still declines if a
                // command has started.
                if (inCommand)
                {
                    facts.Stamp = ReadInCommand(doc.Database);
                }
                else
                {
                    using (UndoGroup.ReadLock(doc)) { facts.Stamp = Read(doc.Database); }
                }
            }
            catch { facts.Stamp = null; }

            List<string> paths = new List<string>();
            try
            {
                foreach (LandscapeSuite.Data.ProjectDrawing pd in LandscapeSuite.Data.Db.GetProjectDrawings(project.Id))
                {
                    if (pd != null && !string.IsNullOrEmpty(pd.Path)) paths.Add(pd.Path);
                }
            }
            catch (System.Exception ex)
            {
                // A register that cannot be read leaves the list empty and is flagged, so the
                // verdict can tell "unreadable" apart from "no drawings".
                Fault.Note("ProjectStamp.ActiveVerdict — the drawing list was not read; locked", ex);
                facts.RegisterUnreadable = true;
            }
            facts.RegisterPaths = paths;
            facts.RegisterCount = paths.Count;

            // Saved answers null for a drawing that has never been saved. Only a saved drawing can
            // be registered, have a snapshot looked up, or be matched by recognition.
            bool saved = DrawingPath.Saved(facts.DocName) != null;
            facts.Registered = saved && DrawingPath.AnySame(paths, facts.DocName);
            if (saved && !facts.Registered)
            {
                try
                {
                    Snapshots.Snap snap = Snapshots.SnapOf(facts.DocName);
                    if (snap != null) facts.Snapshot = snap.Name;
                }
                catch { }
            }

            // Recognition is tried only for a saved drawing that is not registered, carries this
            // project's stamp, and belongs to a project that lists at least one drawing.
            if (saved && !facts.Registered && paths.Count > 0
                && string.Equals(facts.Stamp, project.Id, StringComparison.Ordinal))
            {
                try
                {
                    string ignored;
                    string id = null;
                    if (inCommand) id = ReadIdInCommand(doc.Database);
                    else if (!TryReadBoth(doc.Database, out ignored, out id)) id = null;
                    Recognition rec = DrawingRecognise.Of(facts.DocName, id,
                        LandscapeSuite.Data.Db.ListedDrawings(project.Id), new Func<string, bool>(File.Exists), null);
                    // Only a moved, twin or copy match names a listed row. ListedGone is set only
                    // for a move.
                    if (rec.Row != null
                        && (rec.Kind == Recognised.Moved || rec.Kind == Recognised.Twin || rec.Kind == Recognised.Copy))
                    {
                        facts.IdOfListed = rec.Row.Path;
                        facts.ListedGone = rec.Kind == Recognised.Moved;
                    }
                }
                catch { }
            }

            // The register-owner lookup runs only outside a command, and only for a saved drawing
            // that is unstamped and not registered.
            if (!inCommand && string.IsNullOrEmpty(facts.Stamp) && !facts.Registered && saved)
                facts.RegOwner = OwnedByAnother(facts.DocName, project.Id);

            // A stamp naming another project is looked up in the register for its code and name.
            // An id found nowhere leaves them null, which the verdict can treat as unknown.
            if (!string.IsNullOrEmpty(facts.Stamp) && !string.Equals(facts.Stamp, project.Id, StringComparison.Ordinal))
            {
                try
                {
                    foreach (LandscapeSuite.Data.Project p in LandscapeSuite.Data.Db.GetProjects())
                    {
                        if (p != null && p.Id == facts.Stamp)
                        {
                            facts.StampProjectCode = p.Code;
                            facts.StampProjectName = p.Name;
                            break;
                        }
                    }
                }
                catch { }
            }
            return DrawingVerdict.Of(facts);
        }

        // True when job data may be written for the active drawing; otherwise why not.
        public static bool ActiveDrawingIsJobs(out string why)
        {
            // Uses the in-command route, so a running command never blocks the answer, and the
            // register-owner lookup is skipped.
            why = null;
            try
            {
                if (LandscapeSuite.Data.Db.GetCurrentProject() == null)
                {
                    why = "no project is open — open one from Projects";
                    return false;
                }
                if (Application.DocumentManager.MdiActiveDocument == null)
                {
                    why = "there is no drawing open";
                    return false;
                }
                VerdictFacts facts;
                LandscapeSuite.Core.Verdict verdict = ActiveVerdict(true, out facts);
                if (verdict.JobWritable) return true;
                // The verdict's short text becomes the reason, with trailing periods removed; for
                // example, "Wrong project." becomes "Wrong project".
                why = (verdict.Short ?? "").TrimEnd('.');
                return false;
            }
            catch (System.Exception ex)
            {
                Fault.Note("ProjectStamp.ActiveDrawingIsJobs", ex);
                why = "the drawing's project could not be read";
                return false;
            }
        }

        // The drawing's stamp against the active project and the register.
        public static Verdict Reconcile(Database db, out string wanted)
        {
            // wanted stays null for an unstamped drawing and otherwise holds the stamp, for every
            // other verdict.
            wanted = null;
            string stamp = Read(db);
            // Read answers null both for no stamp and for a declined read, for example with a
            // command running, so both come out as Unstamped here.
            if (string.IsNullOrEmpty(stamp)) return Verdict.Unstamped;
            wanted = stamp;
            LandscapeSuite.Data.Project current = LandscapeSuite.Data.Db.GetCurrentProject();
            // The stamp is compared with == on strings, an exact ordinal match, first against the
            // open project.
            if (current != null && current.Id == stamp) return Verdict.Matches;

            bool known = false;
            try
            {
                foreach (LandscapeSuite.Data.Project p in LandscapeSuite.Data.Db.GetProjects())
                {
                    if (p != null && p.Id == stamp) { known = true; break; }
                }
            }
            catch (System.Exception ex) { Fault.Note("ProjectStamp.Reconcile", ex); }
            // If the register cannot be listed, known stays false and the answer is Unknown rather
            // than Other.
            if (!known) return Verdict.Unknown;
            return Verdict.Other;
        }
    }
}
