using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    // The runs the drawing holds, and re-laying one: read the path (or the bed's lines) again,
    // lay the same rule fresh, and walk the old pieces against the new ones. Records:
    // Named Objects → dictionary LS_RUNS → Xrecord per run keyed by its id, its text in 1000-char chunks.
    public static class RunRecords
    {
        // The usual relay question (replace the hand edits or keep them), armed by the command.
        public static Func<string, int, int> Ask;
        // ----- the records -----
        public static void Write(Database db, Transaction tr, RunRecord r)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary dict;
            if (nod.Contains("LS_RUNS")) dict = (DBDictionary)tr.GetObject(nod.GetAt("LS_RUNS"), OpenMode.ForWrite);
            else
            {
                // The named objects dictionary is opened for write only when the LS_RUNS
                // dictionary has to be created.
                nod.UpgradeOpen();
                dict = new DBDictionary();
                nod.SetAt("LS_RUNS", dict);
                tr.AddNewlyCreatedDBObject(dict, true);
            }
            if (dict.Contains(r.Id))
            {
                // Remove hands back the old entry's id so it can be erased; only detaching it
                // would leave it in the database.
                var old = dict.Remove(r.Id);
                // An entry replaced must be erased: or every Relay (which saves the run under
                // the same id) would leave a second, dead record behind.
                try { if (!old.IsNull && !old.IsErased) ((DBObject)tr.GetObject(old, OpenMode.ForWrite)).Erase(); }
                catch (System.Exception ex) { Fault.Note("RunRecords.Write — the old record was not erased", ex); }
            }
            var rb = new ResultBuffer();
            // The text is split into 1000-character Text values. ReadAll joins them back in order,
            // so the order of these adds must hold.
            foreach (var chunk in BorderRecord.Chunks(r.ToText(), 1000)) rb.Add(new TypedValue((int)DxfCode.Text, chunk));
            var xr = new Xrecord { Data = rb };
            dict.SetAt(r.Id, xr);
            tr.AddNewlyCreatedDBObject(xr, true);
        }

        public static void Delete(Database db, Transaction tr, string id)
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains("LS_RUNS")) return;
            var dict = (DBDictionary)tr.GetObject(nod.GetAt("LS_RUNS"), OpenMode.ForWrite);
            if (!dict.Contains(id)) return;
            var oid = dict.Remove(id);
            if (!oid.IsNull && !oid.IsErased) ((DBObject)tr.GetObject(oid, OpenMode.ForWrite)).Erase();
        }

        public static List<RunRecord> ReadAll(Database db, Transaction tr)
        {
            var list = new List<RunRecord>();
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!nod.Contains("LS_RUNS")) return list;
            var dict = (DBDictionary)tr.GetObject(nod.GetAt("LS_RUNS"), OpenMode.ForRead);
            foreach (DBDictionaryEntry e in dict)
            {
                var xr = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) continue;
                var sb = new StringBuilder();
                // Only Text values are joined; any other value in the buffer is ignored.
                foreach (TypedValue tv in xr.Data) if (tv.TypeCode == (int)DxfCode.Text) sb.Append(tv.Value as string);
                // A record whose text does not parse is left out of the list rather than failing
                // the read.
                var r = RunRecord.Parse(sb.ToString());
                if (r != null) list.Add(r);
            }
            return list;
        }

        public static RunRecord Read(Database db, Transaction tr, string id)
        {
            // Ids compare case-insensitively. When two records differ only by case, the first one
            // read wins.
            return ReadAll(db, tr).FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        // ----- which pieces are under a record, whether the path has moved, whether a bed was re-read -----
        internal static ObjectId ByHandle(Database db, string h)
        {
            if (string.IsNullOrEmpty(h)) return ObjectId.Null;
            try
            {
                ObjectId id;
                // Handles are stored as hex text. Text that does not parse throws, is caught, and
                // falls through to ObjectId.Null, as do erased objects.
                if (db.TryGetObjectId(new Handle(Convert.ToInt64(h, 16)), out id) && !id.IsNull && !id.IsErased) return id;
            }
            catch { }
            return ObjectId.Null;
        }

        internal static RunPath PathNow(Database db, Transaction tr, string handle)
        {
            var id = ByHandle(db, handle);
            if (id.IsNull) return null;
            var c = tr.GetObject(id, OpenMode.ForRead) as Curve;
            return c == null ? null : BlockPlacer.PathOf(c);
        }

        // How a run stands with its path, for the palette list, the Show balloon and the refusal
        // before a relay: what moved about a bed says the same as about a path.
        internal static string Stale(Database db, Transaction tr, RunRecord r)
        {
            if (r.Sources != null && r.Sources.Count > 0)
            {
                // The bed is the lines they name — and its print is the lines' own, not the
                // path's (which stands in the drawing wherever it always stood): A hand edit
                // of a chosen line has to say stale all the same.
                bool all;
                // A MmPerU of zero or less is read as 1, so the tolerance is then 1.
                string now = LinesPrint(db, tr, r.Sources, 1.0 / (r.MmPerU > 0 ? r.MmPerU : 1), out all);
                return RunRelay.Stale(r, now, all, "", false);
            }
            var edge = PathNow(db, tr, r.EdgeHandle);
            var other = string.IsNullOrEmpty(r.OtherHandle) ? null : PathNow(db, tr, r.OtherHandle);
            double tolMm = 1.0 / (r.MmPerU > 0 ? r.MmPerU : 1);
            return RunRelay.Stale(r, edge != null ? edge.Fingerprint(tolMm) : "", edge != null,
                other != null ? other.Fingerprint(tolMm) : "", other != null);
        }

        // Every run that still stands: its record, and a short word on its state.
        public static List<KeyValuePair<RunRecord, string>> Laid(Database db, Transaction tr)
        {
            var list = new List<KeyValuePair<RunRecord, string>>();
            foreach (var r in ReadAll(db, tr))
                if (r.Pieces.Any(p => !p.Out && !ByHandle(db, p.Handle).IsNull))
                    list.Add(new KeyValuePair<RunRecord, string>(r, Stale(db, tr, r)));
            return list;
        }

        // ----- reading pieces as they stand -----
        internal static string TypeKeyOf(DBObject o, out string name)
        {
            name = "";
            try
            {
                var rb = o.GetXDataForApplication("LS_PLANT");
                if (rb == null) return "";
                var a = rb.AsArray();
                string plant = a.Length > 1 ? a[1].Value as string ?? "" : "";
                name = a.Length > 2 ? a[2].Value as string ?? "" : "";
                string style = "";
                for (int i = 3; i < a.Length; i++)
                {
                    string s = a[i].Value as string;
                    if (s != null && s.StartsWith("S:", StringComparison.Ordinal)) style = s.Substring(2);
                }
                return PlacingType.KeyOf(plant, style);
            }
            catch { return ""; }
        }

        // Every block spot in the Model Space, read once: finding a stand-in must not ask the
        // drawing for its whole list once per replacement piece.
        private sealed class Spot
        {
            public ObjectId Id;
            public string Handle;
            public double X, Y;
            public string Key, Name;
        }

        // The reader Relay hands to RunRelay.Edits: for a recorded piece, what it stands as now.
        // A piece handle that will not open falls back to the nearest block spot carrying none
        // of this run's handles and standing within ten tolerances of that spot: it is read as
        // the piece's stand-in, with its own type.
        internal static Func<RunRecordPiece, PieceNow> Reader(Database db, Transaction tr, RunRecord rec, double tolU)
        {
            List<Spot> spots = null;
            var mine = new HashSet<string>(rec.Pieces.Select(p => p.Handle).Where(h => !string.IsNullOrEmpty(h)),
                                           StringComparer.OrdinalIgnoreCase);
            // The spot list is built the first time a piece fails to open, then reused by every
            // later call of the same reader.
            Func<List<Spot>> all = () =>
            {
                if (spots != null) return spots;
                spots = new List<Spot>();
                var space = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId oid in space)
                {
                    if (oid.IsErased || !oid.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference)))) continue;
                    var br = tr.GetObject(oid, OpenMode.ForRead) as BlockReference;
                    if (br == null) continue;
                    string name;
                    string key = TypeKeyOf(br, out name);
                    if (key.Length <= 1) continue;
                    spots.Add(new Spot { Id = oid, Handle = br.Handle.ToString(), X = br.Position.X, Y = br.Position.Y, Key = key, Name = name });
                }
                return spots;
            };
            // Each call returns a fresh PieceNow; Present stays false when the piece did not open
            // as a block reference.
            return p =>
            {
                var n = new PieceNow();
                var id = ByHandle(db, p.Handle);
                if (!id.IsNull)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br != null)
                    {
                        n.Present = true;
                        n.X = br.Position.X;
                        n.Y = br.Position.Y;
                        string name;
                        n.TypeKey = TypeKeyOf(br, out name);
                        n.Words = name;
                        return n;
                    }
                }
                // Erased by hand: the nearest spot carrying none of this run's handles, within ten tolerances.
                var hit = all().Where(q => !mine.Contains(q.Handle))
                               .OrderBy(q => (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y)).FirstOrDefault();
                if (hit != null && Math.Sqrt((hit.X - p.X) * (hit.X - p.X) + (hit.Y - p.Y) * (hit.Y - p.Y)) <= tolU * 10)
                {
                    n.StandIn = hit.Handle;
                    n.TypeKey = hit.Key;
                    n.Words = hit.Name;
                }
                return n;
            };
        }

        // ----- ACTIONS -----
        public static void RelayAct(string id)
        {
            ActCommands.Run("LSRELAYRUN", () => Relay(AcApp.DocumentManager.MdiActiveDocument, id));
        }

        // Your hand edits are counted back against the run, and the question is asked before the
        // relay moves a thing.
        internal static void Relay(Document doc, string id)
        {
            if (doc == null) return;
            var ed = doc.Editor;
            var db = doc.Database;
            RunRecord rec;
            RunResult fresh = null;
            var unit = BlockPlacer.UnitOfDrawing(doc) ?? "mm";
            List<HandEdit> edits;
            double z = 0;
            bool replace;
            List<RelayStep> steps;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                rec = Read(db, tr, id);
                // The transaction only read, but it is committed before every early return so it
                // never ends by abort.
                if (rec == null) { tr.Commit(); Say(ed, "that run is not in this drawing."); return; }
                if (rec.Kind == "kerb")
                {
                    // A kerb run has a relay of its own.
                    tr.Commit();
                    Kerbs.KerbRun.Relay(doc, rec, null);
                    return;
                }
                // Any one bed line that no longer opens stops the relay.
                if (rec.Sources != null && rec.Sources.Count > 0
                    && rec.Sources.Any(h => ByHandle(db, h).IsNull))
                {
                    // A bed line gone: the run cannot be laid, so the relay
                    // says what to do rather than silently re-laying it on the path alone.
                    tr.Commit();
                    Say(ed, rec.Name + ": a line round it is gone: nothing to lay it in. Show finds its plants; Let Go leaves them as plain plants.");
                    return;
                }
                var edge = PathNow(db, tr, rec.EdgeHandle);
                var other = string.IsNullOrEmpty(rec.OtherHandle) ? null : PathNow(db, tr, rec.OtherHandle);
                // When the run names an other path, that path must read too; a missing one stops
                // the relay just as a missing edge does.
                if (edge == null || (!string.IsNullOrEmpty(rec.OtherHandle) && other == null))
                {
                    tr.Commit(); Say(ed, rec.Name + "'s path is gone: nothing to lay it on. Show finds its pieces; Let Go leaves them as plain pieces."); return;
                }
                double spacingMm;
                if (string.IsNullOrEmpty(rec.Kind))
                {
                    var rule = rec.RuleOf();
                    fresh = RunLayout.Lay(new RunGeometry { Edge = edge, Other = other, Side = rec.Side }, rule, rec.MmPerU);
                    spacingMm = rule.SpacingMm;
                }
                else
                {
                    string why;
                    fresh = FreshOf(doc, tr, rec, edge, other, out spacingMm, out why);
                    if (fresh == null) { tr.Commit(); Say(ed, rec.Name + ": " + (why ?? "it could not be laid again") + "."); return; }
                }
                // The tolerance is the larger of 1 / MmPerU and a thousandth of the spacing in the
                // same measure, with MmPerU floored at 1e-9 so it never divides by zero. With
                // MmPerU 1 and spacing 500 it is max(1, 0.5) = 1; with spacing 5000 it is max(1,
                // 5) = 5.
                double tolMm = Math.Max(1.0 / Math.Max(1e-9, rec.MmPerU), spacingMm / Math.Max(1e-9, rec.MmPerU) * 0.001);
                edits = RunRelay.Edits(rec, Reader(db, tr, rec, tolMm), tolMm);
                // Where a replacement should stand level with: any standing piece's level.
                try
                {
                    var any = rec.Pieces.Select(p => ByHandle(db, p.Handle)).FirstOrDefault(x => !x.IsNull);
                    if (!any.IsNull) z = ((BlockReference)tr.GetObject(any, OpenMode.ForRead)).Position.Z;
                }
                catch { }
                tr.Commit();
            }
            // The question comes only after the reading transaction is committed, and only when
            // there are hand edits; with none the plan runs without asking.
            replace = false;
            if (edits.Count > 0)
            {
                string words = RunRelay.Words(edits, RunKinds.Noun(rec.Kind), v => PlacingWords.Len(v, unit));
                // With no question armed the answer defaults to 1.
                int a = Ask != null ? Ask(words, edits.Count) : 1;       // 0 cancel, 1 keep, 2 replace
                if (a == 0) { Say(ed, "Re-Lay cancelled: nothing changed."); return; }
                replace = (a == 1);
            }
            steps = RunRelay.Plan(rec, fresh, edits, replace);
            Do(doc, rec, fresh, steps, z, replace, edits.Count);
        }

        private static void Do(Document doc, RunRecord rec, RunResult fresh, List<RelayStep> steps, double z, bool keep, int edits)
        {
            var db = doc.Database;
            var ed = doc.Editor;
            // These are the letters that need new pieces. Each one is satisfied either by cloning
            // a sibling or by a prepared symbol.
            var letters = steps.Where(s => s.Do == RelayDo.Lay).Select(s => s.Letter).Distinct().ToList();
            // Siblings: a piece of the run still standing, still of its letter's type and not about
            // to be erased: a fresh piece of that letter is cloned from it.
            var sibling = new Dictionary<int, ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Pieces the plan will erase cannot serve as siblings, since a clone of them would
                // be made after they are gone.
                var claimed = new HashSet<string>(steps.Where(s => s.Do == RelayDo.Erase).Select(s => s.Handle), StringComparer.OrdinalIgnoreCase);
                foreach (var pr in rec.Pieces)
                {
                    // The first usable piece per letter is kept; later pieces of the same letter
                    // are not looked at.
                    if (sibling.ContainsKey(pr.Letter) || claimed.Contains(pr.Handle)) continue;
                    var id = ByHandle(db, pr.Handle);
                    if (id.IsNull) continue;
                    string n;
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null || TypeKeyOf(br, out n) != rec.LetterKey(pr.Letter)) continue;     // must still BE the type
                    sibling[pr.Letter] = id;
                }
                tr.Commit();
            }
            // The fresh types, resolved and validated, before any insert.
            var type = new Dictionary<int, BlockPlacer.Prepared>();
            // Symbols are prepared only for letters without a sibling, and outside the write
            // transaction, before any insert.
            foreach (var l in letters.Where(l => !sibling.ContainsKey(l)))
            {
                var key = rec.LetterKey(l);
                PlacingType t = null;
                try { t = (PlacingRun.Types != null ? PlacingRun.Types() : new List<PlacingType>()).FirstOrDefault(x => x.Key == key); }
                catch (System.Exception ex) { Fault.Note("RunRecords — the type list was not read", ex); }
                if (t != null && PlacingRun.Resolve != null) t = PlacingRun.Resolve(t) ?? t;
                if (t == null || t.SymDef == null)
                {
                    Say(ed, "the type of letter " + ((char)('A' + l)).ToString() + " is not in this project or has no symbol: those pieces are not laid.");
                    continue;
                }
                var pr2 = BlockPlacer.Prepare(doc, t, BlockPlacer.UnitOfDrawing(doc) ?? "mm");
                // A letter whose preparation returns null stays out of the map; its Lay steps are
                // then skipped.
                if (pr2 != null) type[l] = pr2;
            }
            int moved = 0, laid = 0, erased = 0, left = 0;
            var written = new List<RunRecordPiece>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The last argument opens the space even on a locked layer, so the steps are not
                // refused for that reason.
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true);
                BlockPlacer.EnsureApp(db, tr, "LS_PIECE");
                foreach (var st in steps)
                {
                    try
                    {
                        if (st.Do == RelayDo.Move)
                        {
                            var id = ByHandle(db, st.Handle);
                            if (id.IsNull) continue;
                            var br = (BlockReference)tr.GetObject(id, OpenMode.ForWrite);
                            var to = new Point3d(st.X, st.Y, br.Position.Z);
                            // Near-zero displacements are skipped, so the moved count only tallies
                            // pieces that really shifted.
                            if (to.DistanceTo(br.Position) > 1e-12)
                            {
                                br.TransformBy(Matrix3d.Displacement(to - br.Position));
                                moved++;
                            }
                            Turn(br, st.NewPiece.RotDeg);     // laid parallel or across: what the rule says now
                            // A moved piece keeps its own handle in the new record.
                            st.NewPiece.Handle = st.Handle;
                            written.Add(st.NewPiece);
                        }
                        else if (st.Do == RelayDo.Erase)
                        {
                            var id = ByHandle(db, st.Handle);
                            if (!id.IsNull) { ((BlockReference)tr.GetObject(id, OpenMode.ForWrite)).Erase(); erased++; }
                        }
                        else if (st.Do == RelayDo.KeepOut) { written.Add(st.NewPiece); left++; }
                        else if (st.Do == RelayDo.Lay)
                        {
                            string nh;
                            ObjectId sib;
                            var pr = new RunPiece { Station = st.NewPiece.Station, Side = st.NewPiece.Side, Row = st.NewPiece.Row, Letter = st.Letter };
                            // The sibling is checked again here because an earlier step in this
                            // same loop may have erased it.
                            if (sibling.TryGetValue(st.Letter, out sib) && !sib.IsErased)
                            {
                                // Another piece of the same type: a clone of it, moved — its drawn form kept.
                                var map = new IdMapping();
                                // The clone goes into the current space, and the mapping gives the
                                // copy's id under the source's id.
                                db.DeepCloneObjects(new ObjectIdCollection(new[] { sib }), space.ObjectId, map, false);
                                var br = (BlockReference)tr.GetObject(map[sib].Value, OpenMode.ForWrite);
                                br.TransformBy(Matrix3d.Displacement(new Point3d(st.X, st.Y, br.Position.Z) - br.Position));
                                Turn(br, st.NewPiece.RotDeg);     // laid parallel or across
                                // Only runs of the unnamed kind get piece XData rewritten on the
                                // clone.
                                if (string.IsNullOrEmpty(rec.Kind))
                                {
                                    // Keep its X Data current.
                                    br.XData = BlockPlacer.PieceXData(rec.Id, 0, "", 0, pr.Station, pr.Side, pr.Row, pr.Letter, rec.Rule);
                                }
                                nh = br.Handle.ToString();
                            }
                            else
                            {
                                BlockPlacer.Prepared pre;
                                // With no prepared type the step is dropped: the piece is neither
                                // counted nor written to the record.
                                if (!type.TryGetValue(st.Letter, out pre)) continue;
                                nh = BlockPlacer.InsertPiece(tr, space, pre, new Point3d(st.X, st.Y, z), rec.Id, pr, rec.Rule, rec.LayRotDeg(st.NewPiece));
                                // A NaN rotation means the inserted rotation stands as it is.
                                if (!double.IsNaN(st.NewPiece.RotDeg))
                                {
                                    var nid = ByHandle(db, nh);
                                    if (!nid.IsNull) Turn((BlockReference)tr.GetObject(nid, OpenMode.ForWrite), st.NewPiece.RotDeg);
                                }
                            }
                            st.NewPiece.Handle = nh;
                            written.Add(st.NewPiece);
                            laid++;
                        }
                    }
                    catch (System.Exception ex) { Fault.Note("RunRecords.Do — a step of the Re-Lay", ex); }
                }
                // The record now follows what is laid: every piece carries its new handle, and
                // the print is the path's as it reads NOW; the name and parameters are kept.
                var ep = PathNow(db, tr, rec.EdgeHandle);
                var op = string.IsNullOrEmpty(rec.OtherHandle) ? null : PathNow(db, tr, rec.OtherHandle);
                double tolMm = 1.0 / (rec.MmPerU > 0 ? rec.MmPerU : 1);
                // If the path no longer reads, the old print is kept.
                rec.EdgePrint = ep != null ? ep.Fingerprint(tolMm) : rec.EdgePrint;
                if (rec.Sources != null && rec.Sources.Count > 0)
                {
                    bool all;
                    // For a bed, the print of its lines replaces the path's print just set above.
                    rec.EdgePrint = LinesPrint(db, tr, rec.Sources, tolMm, out all);
                }
                rec.OtherPrint = op != null ? op.Fingerprint(tolMm) : rec.OtherPrint;
                rec.Pieces = written;
                // The record is saved under the same id, so Write replaces the old entry.
                Write(db, tr, rec);
                // The fill record is updated in the same transaction, so one commit covers pieces,
                // run record and fill record together.
                AfterRelay(db, tr, rec);
                tr.Commit();
            }
            // Screen refresh failures are ignored; the work is already committed.
            try { ed.UpdateScreen(); } catch { }
            Say(ed, rec.Name + " laid again " + RunKinds.On(rec.Kind) + ": " + moved + " moved, " + laid + " laid, " + erased + " erased"
                    + (edits > 0
                        ? keep
                            ? " · your " + edits + " hand edit" + (edits == 1 ? "" : "s") + " kept" + (left > 0 ? " (" + left + " left out)" : "")
                            : " · laid by the rule, your edits undone"
                        : "")
                    + " · one Ctrl+Z takes it back.");
        }

        // Flash the run's pieces.
        public static void ShowAct(string id)
        {
            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument; if (doc == null) return;
                var ids = new List<ObjectId>();
                string name = "";
                // Showing is done under a read lock and changes nothing in the drawing.
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var rec = Read(doc.Database, tr, id);
                    if (rec != null)
                    {
                        name = rec.Name ?? "";
                        foreach (var pr in rec.Pieces)
                        {
                            var oid = ByHandle(doc.Database, pr.Handle);
                            // Only handles that still open as entities are highlighted.
                            if (!oid.IsNull && tr.GetObject(oid, OpenMode.ForRead) is Entity) ids.Add(oid);
                        }
                    }
                    tr.Commit();
                }
                if (ids.Count == 0) { Say(doc.Editor, "that run has no pieces in this drawing."); return; }
                Lights.Show(doc, ids, LightCase.HealthShow,
                    LightLook.ShowChip(name, ids.Count),
                    null);
            }
            catch (System.Exception ex) { Fault.Note("RunRecords.ShowAct", ex); }
        }

        // Let go: the record is dropped, the plants stay exactly where they are, counted as before.
        public static void LetGoAct(string id)
        {
            ActCommands.Run("LSRELAYRUN", () =>
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument; if (doc == null) return;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Delete(doc.Database, tr, id);
                    tr.Commit();
                }
                Say(doc.Editor, "the run is let go: its pieces stay as plain pieces, counted as before.");
            });
        }

        // ----- the Re-Lay Run command: pick a piece of the run, saying why to a piece of none -----
        public static void Typed()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument; if (doc == null) return;
            var ed = doc.Editor;
            var p = new PromptEntityOptions("\n" + Brand.LinePrefix + " Re-Lay a Run — select a piece of the run: ");
            p.SetRejectMessage("\nPick a block placed along a path.");
            p.AddAllowedClass(typeof(BlockReference), false);
            var r = ed.GetEntity(p);
            if (r.Status != PromptStatus.OK) return;
            string id;
            bool clump = false;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var rec = FillRecord.Holding(doc.Database, tr, r.ObjectId);
                // A clump is refused before any run id is looked for.
                clump = rec != null && rec["kind"] == "clump";
                id = BlockPlacer.RunIdOf(tr.GetObject(r.ObjectId, OpenMode.ForRead));
                // When the piece carries no run id, or one with no record, the records are
                // searched for one listing this piece's handle.
                if (string.IsNullOrEmpty(id) || Read(doc.Database, tr, id) == null)
                {
                    var h = r.ObjectId.Handle.ToString();
                    var lost = ReadAll(doc.Database, tr).FirstOrDefault(x => x.Pieces.Any(pr => string.Equals(pr.Handle, h, StringComparison.OrdinalIgnoreCase)));
                    if (lost != null) id = lost.Id;
                }
                tr.Commit();
            }
            if (clump) { Say(ed, "a clump stays as placed: it has no Re-Lay. Move or change its plants by hand, or erase it and place a new clump."); return; }
            if (string.IsNullOrEmpty(id)) { Say(ed, "that piece was not placed by a run (a path, an edge or a fill): it belongs to no run."); return; }
            Relay(doc, id);
        }

        internal static void Say(Editor ed, string what)
        {
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " Re-Lay a Run: " + what + "\n"); } catch { }
        }

        // ----- laying again: plants, and fills -----
        // The fresh layout of a run of a named kind: a piece run re-lays from its path, an edge
        // re-lays on its line alone, a fill re-lays on its current outline.
        internal static RunResult FreshOf(Document doc, Transaction tr, RunRecord rec, RunPath edge,
                                          RunPath other, out double spacingMm, out string why)
        {
            why = null;
            // The spacing defaults to 1000 for kinds that return before setting it.
            spacingMm = 1000;
            var db = doc.Database;
            switch (rec.Kind)
            {
                case "piece":
                    var rule = PieceRule.Parse(rec.Extra);
                    spacingMm = rule.SpacingMm;
                    return rule.Lay(new RunGeometry { Edge = edge, Other = other, Side = rec.Side }, rec.MmPerU);
                case "edge":
                    var er = PieceRule.Parse(rec.Extra);
                    spacingMm = er.SpacingMm;
                    var lineId = ByHandle(db, rec.EdgeHandle);
                    var line = lineId.IsNull ? null : tr.GetObject(lineId, OpenMode.ForRead) as Curve;
                    // An edge line that no longer opens as a curve gives a null layout along with
                    // a reason.
                    if (line == null) { why = RunKinds.Gone(rec.Kind); return null; }
                    return BlockPlacer.EdgeAgain(line, er, rec.MmPerU);
                case "fill":
                    var fr = FillRule.Parse(rec.Extra);
                    spacingMm = fr.SpacingMm;
                    var area = FillAreaNow(db, tr, rec, out why);
                    if (area == null) return null;
                    return fr.Lay(area, rec.MmPerU);
            }
            // An unknown kind gives no layout, and this reason is reported.
            why = "a run of a kind this suite does not know";
            return null;
        }

        // After a relay: the fill's own record follows what the run has laid — its pieces,
        // and its outline and holes as they read now.
        internal static void AfterRelay(Database db, Transaction tr, RunRecord rec)
        {
            // Only fill runs carry a record of their own to follow.
            if (rec == null || rec.Kind != "fill") return;
            try
            {
                var fname = FillRecordName(rec.Extra);
                if (string.IsNullOrEmpty(fname)) return;
                var fr = FillRecord.All(db, tr).FirstOrDefault(x => x.Name == fname);
                if (fr == null) return;
                // The fill's own record follows: its pieces become the fresh pieces, and —
                // when the outline still reads — its remembered outline and holes follow too.
                fr.Plants.Clear();
                // Only pieces that still open are listed in the fill's plants.
                foreach (var pr in rec.Pieces) { var pid = ByHandle(db, pr.Handle); if (!pid.IsNull) fr.Plants.Add(pid); }
                string why;
                var area = FillAreaNow(db, tr, rec, out why);
                // If the outline no longer reads, the fill keeps its old outline and holes but
                // still takes the new plant list.
                if (area != null)
                {
                    fr.Outers.Clear(); fr.Outers.AddRange(area.Outers);
                    fr.Islands.Clear(); fr.Islands.AddRange(area.Islands);
                }
                // Saved by a rewrite: the old entry is erased, or it would stand over the fresh one.
                FillRecord.Remove(db, tr, fname);
                fr.Write(db, tr);
            }
            catch (System.Exception ex) { Fault.Note("RunRecords.AfterRelay — the fill's own record did not follow", ex); }
        }

        // The outline the fill runs on now: its own closed outline, or the bed's lines it was laid in.
        internal static FillArea FillAreaNow(Database db, Transaction tr, RunRecord rec, out string why)
        {
            why = null;
            if (rec.Sources == null || rec.Sources.Count == 0)
            {
                var a = BlockPlacer.AreaOf(db, tr, ByHandle(db, rec.EdgeHandle));
                if (a == null) why = "its outline is no longer a closed outline";
                return a;
            }
            var v = RunKinds.Words(rec.Extra);
            // The gap is stored in mm and scaled by 1 / MmPerU; with MmPerU 0 or less the scale is
            // 1.
            double tolU = rec.MmPerU > 0 ? 1.0 / rec.MmPerU : 1;
            return BlockPlacer.AreaOfLines(db, tr, rec.Sources, RunKinds.Num(v, "gapmm", 0) * tolU,
                                           RunKinds.Num(v, "sx", 0), RunKinds.Num(v, "sy", 0), out why);
        }

        // The print of a bed's lines as they stand, in the path's own words: what the
        // record keeps, so a hand edit of any of them says the same as one of a path's.
        internal static string LinesPrint(Database db, Transaction tr, IList<string> handles,
                                          double tol, out bool all)
        {
            all = true;
            var prints = new List<string>();
            foreach (var h in handles ?? new List<string>())
            {
                var path = PathNow(db, tr, h);
                // A line that will not read still adds "-" in its place, so the print changes and
                // its position among the lines is kept.
                if (path == null) { all = false; prints.Add("-"); continue; }
                prints.Add(path.Fingerprint(tol));
            }
            return BedLines.Print(prints);
        }

        // The fill's own record's name, read off its remembered tokens.
        internal static string FillRecordName(string extra)
        {
            // Tokens are separated by ";"; the first one starting "fillrec=" gives the name, and
            // null comes back when there is none.
            foreach (var t in (extra ?? "").Split(';'))
                if (t.StartsWith("fillrec=", StringComparison.Ordinal)) return t.Substring("fillrec=".Length);
            return null;
        }

        private static void Turn(BlockReference b, double rotDeg)
        {
            if (b == null || double.IsNaN(rotDeg)) return;
            // The stored angle is in degrees; 90 turns into π/2 radians. NaN leaves the rotation
            // as it is.
            try { b.Rotation = rotDeg * Math.PI / 180.0; } catch (System.Exception ex) { Fault.Note("RunRecords — a piece was not turned", ex); }
        }

        // Rewrite a run's record as it stands: the laying rule, the path's prints, the bed's
        // lines, the names and spacings, the start angle and the pieces.
        internal static void WriteKind(Database db, Transaction tr, string id, string kind, PlacingType t,
                                       string extra, ObjectId lineId, ObjectId otherId, int side, double mmPerU,
                                       IList<RunPiece> pieces, IList<string> handles, IList<string> keys = null,
                                       IList<ObjectId> sources = null, double startDeg = 0)
        {
            try
            {
                // Nothing is recorded without a readable line and at least one piece.
                if (db == null || tr == null || lineId.IsNull || pieces == null || pieces.Count == 0) return;
                var line = tr.GetObject(lineId, OpenMode.ForRead) as Curve;
                var path = line == null ? null : BlockPlacer.PathOf(line);
                if (path == null) return;
                double tolMm = 1.0 / (mmPerU > 0 ? mmPerU : 1);
                var rec = new RunRecord
                {
                    Id = string.IsNullOrEmpty(id) ? Guid.NewGuid().ToString("D") : id,
                    Kind = kind ?? "", Extra = extra ?? "",
                    TypeKey = t != null ? t.Key : "", Name = t != null ? t.Title : "", Side = side, MmPerU = mmPerU,
                    EdgeHandle = lineId.Handle.ToString(), EdgePrint = path.Fingerprint(tolMm)
                };
                if (!otherId.IsNull)
                {
                    var oth = tr.GetObject(otherId, OpenMode.ForRead) as Curve;
                    var ot = oth == null ? null : BlockPlacer.PathOf(oth);
                    // The other path is recorded only when it reads as a path; otherwise the run
                    // is saved as having none.
                    if (ot != null) { rec.OtherHandle = otherId.Handle.ToString(); rec.OtherPrint = ot.Fingerprint(tolMm); }
                }
                if (keys != null) rec.Keys = keys.ToList();
                if (sources != null && sources.Count > 0)
                {
                    rec.Sources = sources.Select(s => s.Handle.ToString()).ToList();
                    bool all;
                    // With bed lines given, their combined print replaces the single line's print.
                    rec.EdgePrint = LinesPrint(db, tr, rec.Sources, tolMm, out all);
                }
                rec.StartDeg = startDeg;
                // Handles pair with the pieces as RunRecord.From matches them; the pieces are
                // copied into a new list first.
                rec.Pieces = RunRecord.From(new RunResult { Pieces = pieces.ToList() }, handles);
                Write(db, tr, rec);
            }
            catch (System.Exception ex) { Fault.Note("RunRecords.WriteKind — the run's record was not written (it places all the same)", ex); }
        }
    }
}
