using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>
    /// Somebody erased a drawing of a car park with an ordinary AutoCAD command. Note which car
    /// parks' XData the erase carried off, and when the erasing command ends, settle it: if the
    /// frame and every drawn piece of the car park are gone, the car park is gone and the project's
    /// mirror of it is deleted. Undo and redo are not treated as another erase.
    ///
    /// Nothing here changes the drawing; Remove the Rest and Frame Again do that when asked.
    /// </summary>
    public static class CarParkGone
    {
        /// <summary>
        /// One entry per document, so hooking the same document twice never doubles the handlers;
        /// this set's lock also guards _erased.
        /// </summary>
        static readonly HashSet<Autodesk.AutoCAD.ApplicationServices.Document> _hooked
            = new HashSet<Autodesk.AutoCAD.ApplicationServices.Document>();

        // document → ids of car parks whose pieces were erased during the current command
        static readonly Dictionary<Autodesk.AutoCAD.ApplicationServices.Document,
                                   HashSet<string>> _erased
            = new Dictionary<Autodesk.AutoCAD.ApplicationServices.Document, HashSet<string>>();

        /// <summary>
        /// Safe to call again for a document already hooked: the second call returns before adding
        /// handlers.
        /// </summary>
        public static void Hook(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            if (doc == null) return;
            lock (_hooked)
            {
                if (_hooked.Contains(doc)) return;
                _hooked.Add(doc);
            }
            try
            {
                // An erase notice also comes when an erase is reversed; only a true erase counts,
                // and erases made while the suite itself is reading are not counted.
                doc.Database.ObjectErased += (s, e) =>
                {
                    try
                    {
                        if (!e.Erased || SuiteReading.Active) return;
                        CarParkIdentity.Tag t = CarParkIdentity.Read(e.DBObject);
                        if (t == null || string.IsNullOrEmpty(t.CarParkId)) return;
                        lock (_hooked)
                        {
                            HashSet<string> set;
                            if (!_erased.TryGetValue(doc, out set))
                                _erased[doc] = set = new HashSet<string>(StringComparer.Ordinal);
                            set.Add(t.CarParkId);
                        }
                    }
                    catch { /* never let a notice throw */ }
                };
                // The erase is settled whichever way the command ends, so erases made before a
                // cancel or a failure are still weighed.
                doc.CommandEnded     += (s, e) => Settle(doc, e.GlobalCommandName);
                doc.CommandCancelled += (s, e) => Settle(doc, e.GlobalCommandName);
                doc.CommandFailed    += (s, e) => Settle(doc, e.GlobalCommandName);
                doc.BeginDocumentClose += (s, e) =>
                {
                    // Dropping the document from both maps lets a later Hook on a reopened drawing
                    // attach afresh.
                    lock (_hooked) { _erased.Remove(doc); _hooked.Remove(doc); }
                };
            }
            catch (Exception ex)
            {
                Fault.Note("CarParkGone.Hook", ex);
            }
        }

        static void Settle(Autodesk.AutoCAD.ApplicationServices.Document doc, string command)
        {
            HashSet<string> ids;
            lock (_hooked)
            {
                if (!_erased.TryGetValue(doc, out ids) || ids.Count == 0) return;
                // The pending set is taken out under the lock, so a second Settle for the same
                // command finds nothing and returns.
                _erased.Remove(doc);
            }

            // an undo / redo is not another erase: the mirror is left as it is
            string g = (command ?? "").Trim().TrimStart('_', '.').ToUpperInvariant();
            if (g == "U" || g == "UNDO" || g == "REDO" || g == "MREDO") return;

            List<string> gone = new List<string>();
            // When the drawing cannot be read now, the erased ids have already been dropped, so
            // the mirror is left as it is for this erase.
            if (!Quiescence.Usable(doc) || Quiescence.TransactionOpen(doc)) return;
            try
            {
                Database db = doc.Database;
                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (string id in ids)
                    {
                        CarParkRecord rec = CarParkRecord.Read(db, tr, id);
                        if (rec == null) continue;     // the record is gone too — nothing to reason about
                        CarParkEdits ed = CarParkRelay.ReadEdits(db, tr, id);
                        // Only car parks with no standing frame and no standing piece are
                        // collected; a partly erased car park keeps its mirror.
                        if (IsGone(db, tr, rec, ed)) gone.Add(id);
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CarParkGone — an erased car park was not read (Health reads it as gone)", ex);
            }

            // Mirror deletes run after the transaction closes, and one failed delete does not stop
            // the others.
            foreach (string id in gone)
                try { Db.CarParkMirrorDelete(id); }
                catch (Exception ex) { Fault.Note("CarParkGone — the project's mirror of an erased car park", ex); }
        }

        /// <summary>The handles of a car park's drawn pieces: those of its record, then the extra
        /// ones of its edits.</summary>
        public static IEnumerable<string> Pieces(CarParkRecord rec, CarParkEdits e)
        {
            // Either argument may be null; the result is then only the other's handles, or empty.
            if (rec != null)
                foreach (string h in rec.Handles) yield return h;
            if (e != null && e.Extra != null)
                foreach (string h in e.Extra) yield return h;
        }

        /// <summary>How many of a car park's drawn pieces still stand.</summary>
        public static int Left(Database db, CarParkRecord rec, CarParkEdits e)
        {
            int n = 0;
            foreach (string h in Pieces(rec, e))
            {
                ObjectId id = CarParkRelay.IdOfHandle(db, h);
                // A handle that no longer resolves is treated the same as an erased piece.
                if (!id.IsNull && !id.IsErased) n++;
            }
            return n;
        }

        /// <summary>May the car park be said gone? Its frame is erased (or it has no site) and
        /// not one of its drawn pieces survives. Open transaction.</summary>
        public static bool IsGone(Database db, Transaction tr, CarParkRecord rec, CarParkEdits e)
        {
            // With no record there is nothing to prove gone, so the answer is "not gone".
            if (rec == null) return false;
            // A car park with no site has no frame to check; only its pieces decide.
            if (!rec.NoSite)
            {
                ObjectId frame = CarParkRelay.IdOfHandle(db, rec.FrameHandle);
                if (!frame.IsNull && !frame.IsErased) return false;   // a frame still stands
            }
            foreach (string h in Pieces(rec, e))
            {
                ObjectId id = CarParkRelay.IdOfHandle(db, h);
                if (!id.IsNull && !id.IsErased) return false;
            }
            return true;
        }

        /// <summary>Drop a car park from the drawing's car park registries — its record and its
        /// edits. Open transaction.</summary>
        public static void Forget(Database db, Transaction tr, string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            DBDictionary named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            foreach (string key in new string[] { "LS_CARPARK", "LS_CARPARK_EDITS" })
            {
                if (!named.Contains(key)) continue;
                DBDictionary dict = tr.GetObject(named.GetAt(key), OpenMode.ForRead) as DBDictionary;
                if (dict != null && dict.Contains(id))
                {
                    ObjectId recId = dict.GetAt(id);
                    // The dictionary is opened for read first and upgraded only when it holds the
                    // id, so registries without it are never written.
                    dict.UpgradeOpen();
                    dict.Remove(id);
                    // The entry is removed first and its object is then erased, so no dictionary
                    // entry points to an erased record.
                    if (!recId.IsNull && !recId.IsErased)
                        tr.GetObject(recId, OpenMode.ForWrite).Erase();
                }
            }
        }

        // ---- The acts offered when a car park is only partly erased ----

        /// <summary>Remove the Rest: erase whatever is left of the car park, forget it, and delete
        /// the project's mirror of it.</summary>
        public static void RemoveRestAct(string id)
        {
            ActCommands.Run("LSCARPARKRELAY", () =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                int order = 0;
                string name = "";
                CommandBridge.RunInDocument(delegate (Autodesk.AutoCAD.ApplicationServices.Document d,
                                                      Transaction tr)
                {
                    CarParkRecord rec = CarParkRecord.Read(d.Database, tr, id);
                    name = rec == null ? "" : rec.Name;
                    // The name is read before the record is forgotten, because RemoveRestNow drops
                    // the record.
                    order = RemoveRestNow(d.Database, tr, id);
                });
                // The mirror is deleted even when nothing was left to erase.
                try { Db.CarParkMirrorDelete(id); }
                catch (Exception ex) { Fault.Note("CarParkGone — the project's mirror of a removed car park", ex); }
                try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + name + " removed: the "
                    + order + " piece" + (order == 1 ? "" : "s") + " left of it erased (Ctrl+Z brings them back)."); }
                catch { }
            });
        }

        /// <summary>Draw the car park's frame again, where its record says it was.</summary>
        public static void FrameAgainAct(string id)
        {
            ActCommands.Run("LSCARPARKRELAY", () =>
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                bool ok = false;
                string name = "";
                CommandBridge.RunInDocument(delegate (Autodesk.AutoCAD.ApplicationServices.Document d,
                                                      Transaction tr)
                {
                    CarParkRecord rec = CarParkRecord.Read(d.Database, tr, id);
                    name = rec == null ? "" : rec.Name;
                    ok = FrameAgainNow(d.Database, tr, id);
                });
                try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + name
                    + (ok ? "'s frame is drawn again where it was laid (Ctrl+Z takes it away)."
                          : ": nothing to draw its frame from — Remove the Rest, or lay it again.")); }
                catch { }
            });
        }

        /// <summary>Erase whatever is left of the car park — its pieces and its frame — and drop
        /// it from the registries. Open transaction. Returns how many entities were erased.</summary>
        public static int RemoveRestNow(Database db, Transaction tr, string id)
        {
            CarParkRecord rec = CarParkRecord.Read(db, tr, id);
            if (rec == null) return 0;
            CarParkEdits ed = CarParkRelay.ReadEdits(db, tr, id);
            int n = 0;
            // The frame is erased last, after the pieces; handles already gone are skipped and not
            // counted.
            foreach (string h in Pieces(rec, ed).Concat(new[] { rec.FrameHandle }))
            {
                ObjectId oid = CarParkRelay.IdOfHandle(db, h);
                if (oid.IsNull || oid.IsErased) continue;
                DBObject obj = tr.GetObject(oid, OpenMode.ForWrite, false);
                if (!obj.IsErased) { obj.Erase(); n++; }
            }
            Forget(db, tr, id);
            return n;
        }

        /// <summary>Draw the recorded frame again from the record's site, at the elevation of the
        /// first surviving piece, and record its handle. Open transaction.</summary>
        public static bool FrameAgainNow(Database db, Transaction tr, string id)
        {
            CarParkRecord rec = CarParkRecord.Read(db, tr, id);
            // A closed outline needs at least three site points; otherwise nothing is drawn and
            // false is returned.
            if (rec == null || rec.Spec == null || rec.Spec.Site == null || rec.Spec.Site.Count < 3)
                return false;
            double u = ThumbnailService.MmPerUnitOf(db);
            // A non-positive or NaN scale falls back to 1, so the site's millimetres are used as
            // drawing units; for example, with 1000 mm per unit, site X 25000 becomes 25.
            if (!(u > 0)) u = 1;
            // Missing edits are replaced by empty ones, so the frame words are still written.
            CarParkEdits ed = CarParkRelay.ReadEdits(db, tr, id) ?? new CarParkEdits { Id = id };

            // the elevation it stood at: the first surviving piece
            double z = 0;
            // Only polylines and block references give an elevation; if no piece survives, the
            // frame is drawn at zero.
            foreach (string h in Pieces(rec, ed))
            {
                ObjectId oid = CarParkRelay.IdOfHandle(db, h);
                if (oid.IsNull || oid.IsErased) continue;
                Entity en = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                Polyline pl = en as Polyline;
                if (pl != null) { z = pl.Elevation; break; }
                BlockReference br = en as BlockReference;
                if (br != null) { z = br.Position.Z; break; }
            }
            CarParkDraw.EnsureLayers(db, tr);
            CarParkIdentity.EnsureApp(db, tr);
            Polyline outline = new Polyline();
            for (int i = 0; i < rec.Spec.Site.Count; i++)
                outline.AddVertexAt(i, new Point2d(rec.Spec.Site[i].X / u, rec.Spec.Site[i].Y / u), 0, 0, 0);
            outline.Closed = true;
            outline.Elevation = z;
            string project = rec.ProjectId ?? "";
            ObjectId ms = SymbolUtilityServices.GetBlockModelSpaceId(db);
            ObjectId frameId = CarParkDraw.FrameIn(db, tr, ms, outline, id, project);
            // The outline was only a template; the frame actually kept is the one FrameIn returns.
            outline.Dispose();
            Polyline frame = (Polyline)tr.GetObject(frameId, OpenMode.ForWrite);
            CarParkRelay.FrameWords(tr, frame, id, project, ed, rec.Spec, u);
            // The new frame's handle replaces the old one, so IsGone and RemoveRestNow find the
            // redrawn frame.
            rec.FrameHandle = frameId.Handle.ToString();
            CarParkRecord.Write(db, tr, rec);
            return true;
        }
    }
}
