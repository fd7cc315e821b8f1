/*
 * Finds every shape drawn on the drawing's layouts, pairs each with its record, lines, field hatch
 * and measured move, and turns them into ShapeState rows for the health list. Problems reads the
 * active drawing through the _kept cache. It keeps the last good rows per drawing in _last, so a
 * redo replay can answer without reading. Closed runs the same walk on a database that is not
 * open. Door sends a row's action to PutOnGrid, Keep, ReLay or Show. PutOnGrid and Keep rewrite
 * the shape's record and restamp its line, so the next move is measured from where the shape now
 * stands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing.Laying
{
    // Health reads every shape LAYSHAPE drew and answers with what moved the shape, the area, and the field it
    // sits in. Then put it on the grid, or keep it where it stands.
    public static class ShapeHealth
    {
        /// <summary>
        /// Names both the kept-read cache and the fault row this check adds when it cannot read a
        /// drawing.
        /// </summary>
        public const string Producer = "shapes";

        // — find. The marks live on the drawing.
        internal sealed class Found
        {
            public ShapeRecord Rec;
            /// <summary>
            /// Resolved object ids of the record's lines; FindAll guarantees at least one, so
            /// Lines[0] is always usable.
            /// </summary>
            public List<ObjectId> Lines = new List<ObjectId>();
            public Hatch Field;     // the field the shape's own set-out line stands over, or none
            /// <summary>
            /// The first line's outline in millimetres, read against the field's normal; null or
            /// under three points means no area or move can be worked.
            /// </summary>
            public List<LayPt> LineMm;
            /// <summary>
            /// Set only when LineMm has at least three points, so a null Move means the shape could
            /// not be measured, not that it is still.
            /// </summary>
            public ShapeMove Move;
        }

        // — every shape on the drawing's layouts, once each: its record, its lines, its field and its move.
        //   A shape with no field is still here.
        internal static List<Found> FindAll(Transaction tr, Database db, double k, string onlyId = null)
        {
            var found = new List<Found>();
            // Keyed by record Id: a shape drawn as several lines passes the IsShape test once per
            // line, and only the first line seen yields a Found.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId bid in bt)
            {
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                if (!btr.IsLayout) continue;
                foreach (ObjectId oid in btr)
                {
                    if (oid.IsErased) continue;
                    // a polyline or a circle is all a shape is drawn as
                    string dxf = oid.ObjectClass.DxfName;
                    if (dxf != "LWPOLYLINE" && dxf != "CIRCLE") continue;
                    DBObject dbo;
                    // An entity that fails to open is skipped rather than ending the walk.
                    try { dbo = (DBObject)tr.GetObject(oid, OpenMode.ForRead); }
                    catch { continue; }
                    if (!ShapeWriter.IsShape(dbo)) continue;

                    ShapeRecord rec = ShapeWriter.RecordOf(tr, db, oid.Handle.ToString());
                    // A missing record, a different Id when one shape was asked for, or an Id
                    // already seen all skip the entity.
                    if (rec == null || (onlyId != null && rec.Id != onlyId) || !seen.Add(rec.Id)) continue;
                    var f = new Found { Rec = rec };
                    // A record that lists no lines is treated as drawn by this entity alone.
                    var handles = rec.Lines.Count > 0
                        ? rec.Lines
                        : new List<string> { oid.Handle.ToString() };
                    foreach (string h in handles)
                    {
                        ObjectId lid = ShapeWriter.IdOf(db, h);
                        if (!lid.IsNull) f.Lines.Add(lid);
                    }
                    // If none of the listed handles resolve, the entity itself becomes the line,
                    // so Lines is never empty.
                    if (f.Lines.Count == 0) f.Lines.Add(oid);

                    // The owner handle is tried first; only when it resolves to nothing does the
                    // first area handle stand in.
                    ObjectId field = ShapeWriter.IdOf(db, rec.Owner);
                    if (field.IsNull && rec.Areas.Count > 0) field = ShapeWriter.IdOf(db, rec.Areas[0]);
                    try { f.Field = field.IsNull ? null : tr.GetObject(field, OpenMode.ForRead) as Hatch; }
                    catch { f.Field = null; }

                    // Without a field, the outline is read in the world XY plane.
                    Vector3d normal = f.Field != null ? f.Field.Normal : Vector3d.ZAxis;
                    f.LineMm = ShapeWriter.LineMm(tr, db, f.Lines[0].Handle.ToString(), normal, k);
                    // The move is measured from the record against the current outline, anchored
                    // at its first point.
                    if (f.LineMm != null && f.LineMm.Count >= 3) f.Move = ShapeMove.Of(rec, f.LineMm, f.LineMm[0]);
                    found.Add(f);
                }
            }
            return found;
        }

        // — the row's state: the move in words, the area worked two ways, the field's name — and the cuts and
        //   the grid fit, each only where it is true of this shape.
        static ShapeState StateOf(Found f, double k, string unit, List<Data.Db.CodeAssignment> codes)
        {
            // Area turns square millimetres into square metres with two decimals in the invariant
            // culture, e.g. 2,500,000 mm² gives "2.50 m²".
            var s = new ShapeState
            {
                Id = f.Rec.Id, Name = f.Rec.Name, Move = f.Move,
                Area = mm2 => (mm2 / 1e6).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m²",
            };
            s.Field = FieldName(f.Field, codes);
            // A shape counts as ringed if its fill says so or if any ring hatch is recorded, even
            // when the fill says otherwise.
            s.HasRings = f.Rec.Fill == "rings" || f.Rec.RingHatches.Count > 0;
            // Each early return leaves the state with what was already worked: name, field and
            // rings here; the shape's own area after the next two checks.
            if (f.LineMm == null || f.LineMm.Count < 3) return s;
            // Taken as an absolute value, so the sign LayMath.Area returns never reaches the row.
            s.ShapeMm2 = Math.Abs(LayMath.Area(f.LineMm));
            if (f.Field == null) return s;
            var loops = LayHatch.Loops(f.Field, k, null);
            if (loops == null || loops.Count == 0) return s;

            // Loop 0 is always kept; a later loop is dropped when it matches the shape's own line
            // within a tolerance of 2, so the hole the shape cuts is not taken for another
            // boundary.
            var others = loops.Where((l, i) => i <= 0 || !LayShapes.SameOutline(l, f.LineMm, 2)).ToList();
            // The outside figure is measured against the largest remaining loop by absolute area.
            var biggest = others.OrderByDescending(l => Math.Abs(LayMath.Area(l))).FirstOrDefault();
            if (biggest != null) s.OutsideMm2 = LayShapes.OutsideMm2(f.LineMm, biggest);

            LayRecord lay = null;
            LaySpec spec = null;
            LayPlace place = default(LayPlace);
            // Spec and place are set only for a laid field with a spec whose direction is not
            // "follow". Otherwise the cut counts and grid fit below are never worked.
            if (LayHatch.IsLaid(f.Field, out lay) && lay != null && lay.Spec != null && lay.Dir != "follow")
            {
                spec = lay.Spec;
                // The hatch origin is scaled by k into millimetres, and the drawn angle is turned
                // from radians to degrees, e.g. 0.5236 rad becomes 30°.
                place = new LayPlace(new LayPt(f.Field.Origin.X * k, f.Field.Origin.Y * k), LayHatch.DrawnAngle(f.Field) * 180 / Math.PI);
            }
            if (f.Move != null && f.Move.Any)
            {
                // The angle is handed to the wording only when a grid spec exists. Lengths are
                // rounded to whole millimetres before they are formatted in the drawing's unit.
                s.MoveWords = f.Move.Words(x => PieceReadout.Len(Math.Round(x), unit), spec != null ? (double?)place.AngleDeg : null, null);
                if (spec != null)
                {
                    // Keep As Is — the tiles cut where the shape stands, and where they were cut when the shape
                    // stood where it was laid.
                    s.CutNow = LayShapes.TilesCut(f.LineMm, others, spec, place);
                    // Back maps each current point to where it stood when laid, so CutThen counts
                    // cuts against the original position on the same tiles.
                    var back = f.LineMm.Select(p => Back(f.Move, p)).ToList();
                    s.CutThen = LayShapes.TilesCut(back, others, spec, place);
                    // Put It on the Grid — on the index the tiles themselves use.
                    LayPt d; string how;
                    // Only the yes or no answer is kept here; PutOnGrid works the offset and its
                    // wording again when it acts.
                    s.GridFits = LayShapes.GridMove(f.LineMm, spec, place, out d, out how);
                }
            }
            return s;
        }

        // — the field name the drawer sees the shape by: the code the project assigned it, or the block's name
        static string FieldName(Hatch field, List<Data.Db.CodeAssignment> codes)
        {
            // No field, or no plant identity on it, gives an empty name rather than a fault.
            if (field == null) return "";
            try
            {
                string itemId, itemName;
                if (!CountEngine.PlantIdentity(field, out itemId, out itemName) || string.IsNullOrEmpty(itemId)) return "";
                string vk = ""; try { vk = CountEngine.VariantKey(CountEngine.PlacementTags(field)) ?? ""; } catch { vk = ""; }
                string vid = null; try { vid = HatchPlacer.ReadVariantId(field); } catch { vid = null; }
                // Three tiers, first hit wins. A code for the exact variant id is tried only when
                // the hatch carries one. Next comes a code for the same variant key, with a null
                // key read as "". Last comes a code for the block with no variant key at all.
                var c = (codes != null ? codes.FirstOrDefault(x => x.BlockId == itemId && !string.IsNullOrEmpty(vid) && x.VariantId == vid) : null)
                     ?? (codes != null ? codes.FirstOrDefault(x => x.BlockId == itemId && (x.VariantKey ?? "") == vk) : null)
                     ?? (codes != null ? codes.FirstOrDefault(x => x.BlockId == itemId && string.IsNullOrEmpty(x.VariantKey)) : null);
                string code = c == null ? "" : (c.Code ?? "").Trim();
                // A blank or whitespace code falls back to the block's item name.
                return code.Length > 0 ? code : (itemName ?? "").Trim();
            }
            catch (Exception ex) { Fault.Note("ShapeHealth — the field's code was not read; the row names the shape alone", ex); return ""; }
        }

        static List<Data.Db.CodeAssignment> Codes()
        {
            // A failed read of the project codes gives an empty list, so every field is named by
            // its block name instead.
            try { return Data.Db.GetProjectCodes(); }
            catch (Exception ex) { Fault.Note("ShapeHealth — the project's codes", ex); return new List<Data.Db.CodeAssignment>(); }
        }

        /// <summary>
        /// Undoes a move. It takes the offset from Now, turns it by -TurnDeg and adds it to Then.
        /// With TurnDeg 90, Now (10,0), Then (0,0) and p (10,5): v is (0,5), cos 0 and sin -1, so
        /// the result is (5,0).
        /// </summary>
        static LayPt Back(ShapeMove m, LayPt p)
        {
            double rad = -m.TurnDeg * Math.PI / 180.0;
            double cos = Math.Cos(rad), sin = Math.Sin(rad);
            LayPt v = p - m.Now;
            return m.Then + new LayPt(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
        }

        // — the whole read, walked once under a read lock
        public sealed class Reading { public string Path; public readonly List<ShapeState> Shapes = new List<ShapeState>(); }

        static Reading Read(Document doc)
        {
            // The saved path is used when there is one; otherwise the document's name.
            var r = new Reading { Path = DrawingPath.Saved(doc.Name) ?? doc.Name };
            // A non-positive or NaN scale falls back to 1, since !(k > 0) is also true for NaN.
            double k = ThumbnailService.MmPerUnitOf(doc.Database); if (!(k > 0)) k = 1.0;
            string unit = ThumbnailService.UnitShortOf(doc.Database) ?? "mm";
            using (Core.UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Codes are read lazily on the first shape and then reused, so a drawing with no
                // shapes never queries the project.
                List<Data.Db.CodeAssignment> codes = null;
                foreach (var f in FindAll(tr, doc.Database, k))
                    r.Shapes.Add(StateOf(f, k, unit, codes ?? (codes = Codes())));
                tr.Commit();
            }
            return r;
        }

        /// <summary>
        /// Caches a whole Reading per document under this producer's name.
        /// </summary>
        static readonly KeptReads<Reading> _kept = new KeptReads<Reading>(Producer);
        /// <summary>
        /// Last rows that were worked, per drawing name ignoring case; always accessed under a lock
        /// on itself.
        /// </summary>
        static readonly Dictionary<string, List<Problem>> _last = new Dictionary<string, List<Problem>>(StringComparer.OrdinalIgnoreCase);

        // — a drawing that is not open, read from its own database
        internal static List<Core.Problem> Closed(Database db, string path)
        {
            // The same walk as Read, but on the given database with no document read lock, and the
            // rows are returned directly.
            var r = new Reading { Path = path };
            double k = ThumbnailService.MmPerUnitOf(db); if (!(k > 0)) k = 1.0;
            string unit = ThumbnailService.UnitShortOf(db) ?? "mm";
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                List<Data.Db.CodeAssignment> codes = null;
                foreach (var f in FindAll(tr, db, k))
                    r.Shapes.Add(StateOf(f, k, unit, codes ?? (codes = Codes())));
                tr.Commit();
            }
            return ShapeRows.Rows(r.Path, r.Shapes);
        }

        public static void Problems(Data.Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            try
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                List<Core.Problem> rows;
                // During a redo nothing is read; the rows kept in _last are reused, or none if
                // this drawing has never been read.
                if (RedoGuard.Holds())
                {
                    // while a redo replays, answer from the last rows kept for this drawing
                    lock (_last) _last.TryGetValue(doc.Name, out rows);
                }
                else
                {
                    bool stale;
                    // A stale or missing reading gives no fresh rows, and the last kept rows stand
                    // in for them.
                    var r = _kept.Get(doc, null, null, Read, out stale);
                    rows = stale || r == null ? null : ShapeRows.Rows(r.Path, r.Shapes);
                    lock (_last)
                    {
                        if (rows != null) _last[doc.Name] = rows;
                        else _last.TryGetValue(doc.Name, out rows);
                    }
                }
                if (rows != null) foreach (var row in rows) list.Add(row);
            }
            catch (Exception ex)
            {
                // HealthLive.Again is not recorded as a fault, but it still adds the blocking
                // "could not run" row.
                if (!(ex is HealthLive.Again)) Fault.Note("ShapeHealth — the drawing in front was not read", ex);
                list.Add(new Core.Problem
                {
                    Producer = Producer, Family = "fault", Key = "err:shapes", Sev = Severity.Blocks,
                    CouldNotRun = true, Rank = 90, Icon = "⛔",
                    Text = "the shapes check could not read this drawing — " + ex.Message,
                });
            }
        }

        // — the row's doors: shapes:<what>[:<id>]
        public static void Door(string door)
        {
            // Anything not starting with "shapes:" is ignored.
            if (string.IsNullOrEmpty(door) || !door.StartsWith("shapes:", StringComparison.Ordinal)) return;
            // Splitting into at most three parts keeps an id that contains colons whole in p[2].
            // The prefix check guarantees p[1] exists.
            var p = door.Split(new[] { ':' }, 3);
            string arg = p.Length > 2 ? p[2] : null;
            try
            {
                switch (p[1])
                {
                    // Grid and keep write to the drawing and go through ActCommands.Run. Relay and
                    // show are called directly, and an unknown verb does nothing.
                    case "grid":    ActCommands.Run("LSSHAPEGRID", () => PutOnGrid(Application.DocumentManager.MdiActiveDocument, arg)); break;
                    case "keep":    ActCommands.Run("LSSHAPEKEEP", () => Keep(Application.DocumentManager.MdiActiveDocument, arg)); break;
                    case "relay": ReLay(Application.DocumentManager.MdiActiveDocument, arg); break;
                    case "show":    Show(Application.DocumentManager.MdiActiveDocument, arg, false); break;
                    case "showall": Show(Application.DocumentManager.MdiActiveDocument, null, true); break;
                }
            }
            catch (System.Exception ex) { Fault.Note("ShapeHealth.Door " + door, ex); }
        }

        static void Say(Document doc, string s)
        {
            // A failure to print is swallowed so a message never breaks the action that called it.
            try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n"); } catch { }
        }

        static void ReLay(Document doc, string id)
        {
            // Gathers the shape's field and every area hatch it records, with duplicates dropped.
            if (doc == null || string.IsNullOrEmpty(id)) return;
            var fieldIds = new List<ObjectId>();
            using (Core.UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                double k = ThumbnailService.MmPerUnitOf(doc.Database); if (!(k > 0)) k = 1.0;
                var f = FindAll(tr, doc.Database, k, id).FirstOrDefault();
                if (f != null)
                {
                    if (f.Field != null) fieldIds.Add(f.Field.ObjectId);
                    foreach (string areaH in f.Rec.Areas)
                    {
                        ObjectId aid = ShapeWriter.IdOf(doc.Database, areaH);
                        if (!aid.IsNull && !fieldIds.Contains(aid)) fieldIds.Add(aid);
                    }
                }
                tr.Commit();
            }
            // Neither NextShape nor OpenOn is called when no field resolves.
            if (fieldIds.Count == 0) { Say(doc, "Re-Lay · that shape's field is not in this drawing."); return; }
            LayingDoors.NextShape(id);
            LayPlacer.OpenOn(doc.Database, fieldIds, LayDoor.HealthShape);
        }

        public static int PutOnGrid(Document doc, string id)
        {
            if (doc == null) return 0;
            int n = 0; var words = new List<string>();
            // The work runs in a transaction RunInDocument supplies; n and words are filled inside
            // it and reported after it returns.
            CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                double k = ThumbnailService.MmPerUnitOf(db); if (!(k > 0)) k = 1.0;
                string unit = ThumbnailService.UnitShortOf(db) ?? "mm";

                // — SHAPE: put the whole marked shape on its grid, with its fill, rings and the areas cut around it.
                foreach (var f in FindAll(tr, db, k, id))
                {
                    // Shapes without a field or a readable outline are skipped silently; the
                    // refusals below each add a word.
                    if (f.Field == null || f.LineMm == null) continue;
                    // asked for one shape it is that shape; asked for none, only the shapes that moved
                    if (id == null && (f.Move == null || !f.Move.Any)) continue;
                    LayRecord lay;
                    if (!LayHatch.IsLaid(f.Field, out lay) || lay == null || lay.Spec == null) { words.Add(f.Rec.Name + ": its field is not laid on a grid"); continue; }
                    if (lay.Dir == "follow") { words.Add(f.Rec.Name + ": drawn against a line — an offset mirrors the line it follows"); continue; }
                    var place = new LayPlace(new LayPt(f.Field.Origin.X * k, f.Field.Origin.Y * k), LayHatch.DrawnAngle(f.Field) * 180 / Math.PI);
                    LayPt delta; string how;
                    if (!LayShapes.GridMove(f.LineMm, lay.Spec, place, out delta, out how)) { words.Add(f.Rec.Name + ": not a rectangle on a stack-bond grid — Re-Lay cuts it where it stands"); continue; }
                    // Delta is in millimetres; dividing by k gives drawing units, and the field's
                    // plane turns it into world space. For example, (500,0) mm with k = 1000
                    // becomes 0.5 units.
                    var disp = Matrix3d.Displacement(new Vector3d(delta.X / k, delta.Y / k, 0).TransformBy(Matrix3d.PlaneToWorld(f.Field.Normal)));
                    // Entities move only for a non-trivial delta, but the record below is
                    // restamped either way.
                    if (delta.Length > 1e-6)
                    {
                        foreach (ObjectId oid in f.Lines) ((Entity)tr.GetObject(oid, OpenMode.ForWrite)).TransformBy(disp);
                        // Unresolved fill or ring handles are skipped.
                        foreach (string href in new[] { f.Rec.FillHatch }.Concat(f.Rec.RingHatches))
                        {
                            ObjectId hid = ShapeWriter.IdOf(db, href);
                            if (hid.IsNull) continue;
                            ((Entity)tr.GetObject(hid, OpenMode.ForWrite)).TransformBy(disp);
                        }
                        // Area hatches are not moved. Each is rebuilt from its own raw loops and
                        // restamped at the current scale.
                        foreach (string aH in f.Rec.Areas)
                        {
                            ObjectId aid = ShapeWriter.IdOf(db, aH);
                            if (aid.IsNull) continue;
                            var ar = (Hatch)tr.GetObject(aid, OpenMode.ForWrite);
                            ShapeWriter.Apply(tr, db, ar, BorderDraw.RawLoops(ar));
                            ShapeWriter.ReStamp(tr, db, ar, k);
                        }
                    }
                    var mv = f.Move;
                    var rec = f.Rec;
                    // For a move without a resize, the drawn points first follow the move and then
                    // get delta. A resized shape's points only get delta.
                    rec.Drawn = rec.Drawn.Select(p => (mv != null && mv.Any && !mv.Resized ? mv.Apply(p) : p) + delta).ToList();
                    foreach (var arc in rec.Arcs)
                    {
                        // Arcs hold their centre in the first two slots and are changed in place,
                        // the same way as the drawn points.
                        var c = (mv != null && mv.Any && !mv.Resized ? mv.Apply(new LayPt(arc[0], arc[1])) : new LayPt(arc[0], arc[1])) + delta;
                        arc[0] = c.X; arc[1] = c.Y;
                    }
                    // the move that finished here is settled — the next is measured against where the shape now stands
                    rec.StampLine(f.LineMm.Select(p => p + delta).ToList());
                    // The record is written to every line of the shape, so any of them reads it
                    // back the same.
                    foreach (ObjectId oid in f.Lines) ShapeWriter.WriteRecord(tr, (Entity)tr.GetObject(oid, OpenMode.ForWrite), rec);
                    n++;
                    // "already there" is reported when delta is below 1e-6, and the shape still
                    // counts toward n.
                    words.Add(rec.Name + " on the grid (" + how + ")" + (delta.Length > 1e-6 ? ", moved " + PieceReadout.Len(Math.Round(delta.Length), unit) : ", already there"));
                }
            });
            // The undo hint appears only when at least one shape was changed.
            Say(doc, "Put It on the Grid · " + (words.Count == 0 ? "no shape to put on the grid" : string.Join("; ", words.ToArray())) + (n > 0 ? " · one Ctrl+Z" : "") + ".");
            return n;
        }

        public static int Keep(Document doc, string id)
        {
            if (doc == null) return 0;
            int n = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                double k = ThumbnailService.MmPerUnitOf(db); if (!(k > 0)) k = 1.0;
                foreach (var f in FindAll(tr, db, k, id))
                {
                    // Only shapes that were measured and moved are kept; the rest are left as they
                    // are.
                    if (f.LineMm == null || f.Move == null || !f.Move.Any) continue;
                    var rec = f.Rec;
                    // A move without a resize is carried into the drawn points and arc centres. A
                    // resized shape takes its current outline as its drawn points outright.
                    if (!f.Move.Resized)
                    {
                        rec.Drawn = rec.Drawn.Select(f.Move.Apply).ToList();
                        foreach (var arc in rec.Arcs)
                        {
                            LayPt c = f.Move.Apply(new LayPt(arc[0], arc[1]));
                            arc[0] = c.X; arc[1] = c.Y;
                        }
                    }
                    else rec.Drawn = new List<LayPt>(f.LineMm);
                    // the stamp is the line where the shape now stands: the next move is measured from here
                    rec.StampLine(f.LineMm);
                    foreach (ObjectId oid in f.Lines)
                    {
                        ShapeWriter.WriteRecord(tr, (Entity)tr.GetObject(oid, OpenMode.ForWrite), rec);
                    }
                    n++;
                }
            });
            // The message is worded for one shape or for many.
            Say(doc, "Keep As Is · " + (n == 0 ? "no moved shape to keep"
                : n + (n == 1 ? " shape is" : " shapes are") + " kept where " + (n == 1 ? "it stands" : "they stand")
                  + ": Health is quiet until " + (n == 1 ? "it moves" : "they move") + " again · one Ctrl+Z") + ".");
            return n;
        }

        static void Show(Document doc, string id, bool moved)
        {
            if (doc == null) return;
            var picks = new List<ObjectId>();
            var bbox = new Extents3d(); bool any = false;
            using (Core.UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                double k = ThumbnailService.MmPerUnitOf(doc.Database); if (!(k > 0)) k = 1.0;
                foreach (var f in FindAll(tr, doc.Database, k, id))
                {
                    // With moved set (showall), only moved shapes are picked; a named shape is
                    // shown whether or not it moved.
                    if (moved && (f.Move == null || !f.Move.Any)) continue;
                    foreach (ObjectId oid in f.Lines)
                    {
                        picks.Add(oid);
                        try
                        {
                            Extents3d eib;
                            // A line whose extents cannot be read is still picked.
                            if (SafeExtents.TryGet((Entity)tr.GetObject(oid, OpenMode.ForRead), out eib))
                            { if (any) bbox.AddExtents(eib); else { bbox = eib; any = true; } }
                        }
                        catch { }
                    }
                }
                tr.Commit();
            }
            // Nothing is lit when no line was found.
            if (picks.Count == 0) return;
            Lights.Show(doc, picks, LightCase.HealthShow, LightLook.ShowChip(moved ? "Shape Moved Since Laid" : "Shapes in a Field", picks.Count));
        }
    }
}
