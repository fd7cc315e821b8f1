/*
 * Places coordinate bubbles on drawing points and block references and reads them back to keep
 * them in step. A run stages anchors and obstacles in one read transaction and lays one grid
 * through the tidy engine. It then draws leaders natively while the batch run is not ready, and in
 * batches of up to 100 after that, inside an undo group that a cancelled run withdraws. The
 * reading system, base mark and kept system live as text Xrecords in one named dictionary, and
 * each tag stamps the point and system it printed. Judge decodes every stamp against its live
 * anchor, xref points included, and the follow-up commands act on its verdicts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Annotation;
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    /// <summary>Tag Coordinates: one coordinate bubble per POINT OBJECT (a drawing POINT —
    /// anything that derives DBPoint — or a block reference), "X= … Y= …". The drawing's
    /// coordinate system travels on the drawing (LS_SETOUT.SYS); tags remember the point
    /// they print and can follow it when it moves.</summary>
    public static class CoordTags
    {
        // ---- the drawing's setting-out survey system ------------------------

        /// <summary>The dictionary on the drawing that holds the system the drawing's tags
        /// read in.</summary>
        public const string Dict = "LS_SETOUT";
        /// <summary>
        /// This record holds the encoded system the tags read in. ReadSystem parses it and, for a
        /// UCS system, refreshes the grid from the UCS table.
        /// </summary>
        public const string SysKey = "SYS";
        /// <summary>
        /// This record holds the marker id of a survey base. WriteSystem rewrites it with each new
        /// system, so it never carries over from an earlier one.
        /// </summary>
        internal const string BaseMarkKey = "BASEMARK";
        /// <summary>
        /// This record holds an encoded system the drawing keeps on having its tags print.
        /// KeepSystem writes it, and ReadKeptSystem hands it to each reading as raw text.
        /// </summary>
        internal const string KeepKey = "SYSKEEP";
        /// <summary>The anchor kind of a point inside an external reference: the anchor key
        /// is "host reference handle/member handle".</summary>
        public const char XrefKind = 'X';

        /// <summary>Run the tagging pass without the busy check (the caller has its own).</summary>
        public static Task RunInside(Document doc, Request req)
        {
            // Goes straight to Body. IsBusy is still set and cleared for the run, but none of the
            // busy flags of this or the other marking passes are checked first.
            return Body(doc, req);
        }

        /// <summary>The drawing's survey system, read inside a tagging command's transaction;
        /// null when none is saved.</summary>
        internal static CoordSystem ReadSystem(Database db, Transaction tr)
        {
            // A missing record yields null and the method returns null. A parsed UCS system is
            // replaced by its live grid before anything else reads it.
            string ids = ReadText(db, tr, SysKey);
            CoordSystem s = ids == null ? null : LiveUcs(db, tr,
                            CoordSystem.Parse(ids));
            // Only a survey base carries a mark. A missing BASEMARK record reads as empty text, so
            // Mark is never null for a base system.
            if (s != null && s.Kind == ReadsIn.Base) s.Mark = ReadText(db, tr,
                BaseMarkKey) ?? "";
            return s;
        }

        /// <summary>The system the drawing KEEPS on having its tags print.</summary>
        internal static string ReadKeptSystem(Database db, Transaction tr)
        {
            // Returned as the raw encoded text, not parsed; null when no SYSKEEP record is saved.
            return ReadText(db, tr, KeepKey);
        }

        /// <summary>One text record in the drawing's LS_SETOUT dictionary; null when it is
        /// not saved.</summary>
        static string ReadText(Database db, Transaction tr, string key)
        {
            // Every failure along the lookup is noted and turned into null, so callers treat an
            // unreadable dictionary the same as an unsaved record.
            try
            {
                DBDictionary reg = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId,
                    OpenMode.ForRead);
                // Each level is checked before descending: the named objects dictionary, then
                // LS_SETOUT, then the key's Xrecord. A missing level gives null.
                if (!reg.Contains(Dict)) return null;
                DBDictionary d = tr.GetObject(reg.GetAt(Dict), OpenMode.ForRead)
                    as DBDictionary;
                if (d == null || !d.Contains(key)) return null;
                Xrecord xr = tr.GetObject(d.GetAt(key), OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return null;
                // The first string-valued entry in the Xrecord wins. WriteText always stores
                // exactly one text entry, so records written here read back whole.
                foreach (TypedValue tv in xr.Data)
                {
                    if (tv.Value is string) return (string)tv.Value;
                }
            }
            catch (System.Exception ex) { Fault.Note("CoordTags.ReadText " + key, ex); }

            return null;
        }

        /// <summary>Re-read a UCS coordinate system from the drawing's UCS table by name — the
        /// grid is looked up fresh on every use. Tolerant: a deleted UCS keeps the
        /// recorded grid.</summary>
        internal static CoordSystem LiveUcs(Database db, Transaction tr, CoordSystem s)
        {
            // Only UCS systems that name a UCS are refreshed. World, Base and null systems pass
            // through unchanged.
            if (s == null || s.Kind != ReadsIn.Ucs || string.IsNullOrEmpty(s.UcsName))
                return s;
            try
            {
                UcsTable ut = (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead);
                // A UCS no longer in the table keeps the grid recorded with the system, so the
                // tags still read in their last known frame.
                if (!ut.Has(s.UcsName)) return s;
                UcsTableRecord u = (UcsTableRecord)tr.GetObject(ut[s.UcsName], OpenMode.ForRead);
                // A new object is returned, holding the live origin and the X and Y components of
                // both axes; Z parts are not carried, and the input system is left as it was.
                return new CoordSystem
                {
                    Kind = ReadsIn.Ucs,
                    UcsName = s.UcsName,
                    Ox = u.Origin.X,
                    Oy = u.Origin.Y,
                    Xx = u.XAxis.X,
                    Xy = u.XAxis.Y,
                    Yx = u.YAxis.X,
                    Yy = u.YAxis.Y,
                };
            }
            catch { return s; }   // keep the recorded grid
        }

        /// <summary>
        /// Writes only when a system is given. The base mark record is brought into line with it in
        /// the same transaction.
        /// </summary>
        internal static void WriteSystem(Database db, Transaction tr, CoordSystem s)
        {
            if (s == null) return;
            // Stored as the system's own encoded words, the same form CoordSystem.Parse reads back
            // in ReadSystem and from each stamp.
            WriteText(db, tr, SysKey, s.Encode());
            // A new system is a new heading: the survey base's mark id follows whatever the
            // new system is, and never lingers from a previous one.
            if (s.Kind == ReadsIn.Base && !string.IsNullOrEmpty(s.Mark))
                WriteText(db, tr, BaseMarkKey, s.Mark);
            else if (ReadText(db, tr, BaseMarkKey) != null)
                WriteText(db, tr, BaseMarkKey, "");
        }

        /// <summary>
        /// Creates the LS_SETOUT dictionary and the key's Xrecord on first write. The parent is
        /// opened for write only when a child must be added, and an existing record's data is
        /// replaced whole.
        /// </summary>
        static void WriteText(Database db, Transaction tr, string key, string text)
        {
            DBDictionary reg = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId,
                OpenMode.ForRead);
            DBDictionary d;
            if (reg.Contains(Dict))
            {
                d = (DBDictionary)tr.GetObject(reg.GetAt(Dict), OpenMode.ForWrite);
            }
            else
            {
                // The named objects dictionary was opened for read above. It is upgraded here only
                // because a new child is about to be set on it.
                reg.UpgradeOpen();
                d = new DBDictionary();
                reg.SetAt(Dict, d);
                tr.AddNewlyCreatedDBObject(d, true);
            }

            Xrecord xr;
            if (d.Contains(key))
            {
                xr = (Xrecord)tr.GetObject(d.GetAt(key), OpenMode.ForWrite);
            }
            else
            {
                xr = new Xrecord();
                d.SetAt(key, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
            }
            // A null text is stored as empty, so a written key always holds one string value and
            // ReadText finds it.
            xr.Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, text ?? ""));
        }

        // ---- the drawing's grid ---------------------------------------------

        /// <summary>AutoCAD's own CGEOCS, trimmed; "" when unavailable.</summary>
        internal static string Cgeocs()
        {
            // Any failure reading the system variable yields empty text rather than an exception.
            try
            {
                string g = Application.GetSystemVariable("CGEOCS") as string;
                return (g ?? "").Trim();
            }
            catch { return ""; }
        }

        /// <summary>The project's stated "pj_coord_system" setting.</summary>
        internal static string ProjectSystem()
        {
            // Both a failure and a missing setting become empty text, so the combined name below
            // never sees null.
            try { return (Db.GetSetting("pj_coord_system") ?? "").Trim(); }
            catch { return ""; }
        }

        internal static string SystemName()
        {
            // The name used in messages and in the note is combined from AutoCAD's geographic
            // system and the project's stated one, by CoordFormat's rules.
            return CoordFormat.SystemName(Cgeocs(), ProjectSystem());
        }

        internal static CoordAnchor AnchorOf(Entity e)
        {
            // Turns an entity into an anchor: a DBPoint at its position with kind 'P', or a block
            // reference at its insertion point with kind 'B'. Id and Handle are both the hex
            // handle. Null, any other entity, or a read failure gives null.
            if (e == null) return null;
            try
            {
                DBPoint dp = e as DBPoint;
                if (dp != null)
                    return new CoordAnchor { Id = e.Handle.ToString(), Handle = e.Handle.ToString(), Kind = 'P',
                                             X = dp.Position.X, Y = dp.Position.Y, Z = dp.Position.Z };
                // a block reference is a point object too, at its insertion point
                BlockReference br = e as BlockReference;
                if (br != null)
                    return new CoordAnchor { Id = e.Handle.ToString(), Handle = e.Handle.ToString(), Kind = 'B',
                                             X = br.Position.X, Y = br.Position.Y, Z = br.Position.Z };
            }
            catch { }
            return null;
        }

        static BlockTableRecord ModelSpace(Database db, Transaction tr)
        {
            // Opens the model space record for read through the caller's transaction. Callers
            // iterate its ids and open each object themselves.
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            return (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        }

        /// <summary>Every DBPoint in the model space — the command-line "Every" scope.</summary>
        internal static List<CoordAnchor> EveryPoint(Database db, Transaction tr)
        {
            // Ids are filtered by class before GetObject, so other entities are never opened. This
            // DBPoint-only scope is what a run's Every request tags; block references are not
            // included.
            List<CoordAnchor> list = new List<CoordAnchor>();
            foreach (ObjectId id in ModelSpace(db, tr))
            {
                if (!id.ObjectClass.IsDerivedFrom(
                        RXObject.GetClass(typeof(DBPoint)))) continue;
                CoordAnchor a = AnchorOf(tr.GetObject(id, OpenMode.ForRead) as Entity);
                if (a != null) list.Add(a);
            }
            return list;
        }

        /// <summary>Every point object in the model space: a DBPoint OR a block reference.</summary>
        internal static List<CoordAnchor> EveryAnchor(Database db, Transaction tr)
        {
            // Ask uses this to size the drawing when no anchors are handed in. Block references
            // count here as well as points.
            List<CoordAnchor> list = new List<CoordAnchor>();
            RXClass dp = RXObject.GetClass(typeof(DBPoint));
            RXClass br = RXObject.GetClass(typeof(BlockReference));
            foreach (ObjectId id in ModelSpace(db, tr))
            {
                if (!id.ObjectClass.IsDerivedFrom(dp) &&
                    !id.ObjectClass.IsDerivedFrom(br)) continue;
                CoordAnchor a = AnchorOf(tr.GetObject(id, OpenMode.ForRead) as Entity);
                if (a != null) list.Add(a);
            }
            return list;
        }

        /// <summary>The anchor handles of the model-space leaders that already carry an
        /// LS_COORDTAG stamp.</summary>
        internal static HashSet<string> Tagged(Database db, Transaction tr)
        {
            // Case-insensitive, like the sets Body uses to skip already-tagged handles. Spot tags
            // stamp an empty anchor and are left out.
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            RXClass mlClass = RXObject.GetClass(typeof(MLeader));
            foreach (ObjectId id in ModelSpace(db, tr))
            {
                if (!id.ObjectClass.IsDerivedFrom(mlClass)) continue;
                CoordStampData c = CoordStamp.Decode(CalloutPlacer.ReadCoordWords(
                    tr.GetObject(id, OpenMode.ForRead) as Entity, "LS_COORDTAG"));
                if (c != null && !string.IsNullOrEmpty(c.Anchor)) set.Add(c.Anchor);
            }
            return set;
        }

        /// <summary>What the tags must be kept off: every point, every small block's bounds
        /// (a crown for a block with a block id, a box otherwise), and every tag already
        /// drawn.</summary>
        static void Obstacles(Database db, Transaction tr, double k,
            List<double[]> points, List<double[]> crowns, List<double[]> boxes, List<double[]> lines)
        {
            // A symbol larger than 60 ink units on either side is not kept off. For example, with
            // an ink factor of 2, any block wider or taller than 120 drawing units is skipped.
            double room = 60.0 * k;
            RXClass dp = RXObject.GetClass(typeof(DBPoint));
            RXClass br = RXObject.GetClass(typeof(BlockReference));

            foreach (ObjectId id in ModelSpace(db, tr))
            {
                bool isDbp = id.ObjectClass.IsDerivedFrom(dp);
                // A class that derives from both is handled as a point, so the extents, crown and
                // box work below runs only for block references.
                bool isRef = !isDbp && id.ObjectClass.IsDerivedFrom(br);
                if (!isDbp && !isRef) continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }                       // a gone object — nothing to keep off
                CoordAnchor a = AnchorOf(e);
                if (a == null) continue;
                points.Add(new double[] { a.X, a.Y });    // the point itself — never printed over

                if (!isRef) continue;
                Extents3d ext;
                if (!SafeExtents.TryGet(e, out ext)) continue;   // no bounds — still kept off the point
                // Zero-area extents are skipped along with oversized ones; the point itself was
                // already added above.
                double w = ext.MaxPoint.X - ext.MinPoint.X, h = ext.MaxPoint.Y - ext.MinPoint.Y;
                if (w <= 0 || h <= 0 || Math.Max(w, h) > room) continue;   // too big to be a symbol
                // A block with a block id becomes a circle, the rest become boxes. Example: a 10
                // by 4 block gets a crown at its box centre with radius (10 + 4) / 4 = 3.5, half
                // its mean side.
                if (HatchPlacer.TryReadBlockId(e, out string blockId))
                    crowns.Add(new double[] { (ext.MinPoint.X + ext.MaxPoint.X) / 2,
                                              (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, (w + h) / 4 });
                else
                    boxes.Add(new double[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y });
            }

            // Bubbles and leader lines of tags already on the drawing are appended too, so a new
            // run keeps off earlier tags.
            CalloutPlacer.EveryTagObstacle(db, tr, boxes, lines);
        }

        // ---- the authoring pass ---------------------------------------------

        /// <summary>Lay the whole run: stage the points, lay out one grid, then place the
        /// tags — a single native placement first, then batches. A failure mid-run leaves
        /// what was taken and says why.</summary>
        public static Task RunHere(Document doc, Request req)
        {
            // Null inputs return a completed task without a message.
            if (doc == null || req == null) return Task.FromResult(0);
            // Refuses while this pass or any of the four other marking passes reports a run in
            // progress, and says so instead of placing anything.
            if (IsBusy || TagRun.IsBusy || BlockTagPlacer.IsBusy ||
                HatchTagAll.IsBusy || CalloutPlacer.IsBusy)
            {   // another marking pass's worker is still running
                Say(doc, "another tagging command is still running — nothing was placed. " +
                         "Finish or cancel it (Esc) and try again.");
                return Task.FromResult(0);
            }
            return Body(doc, req);
        }

        /// <summary>
        /// Runs the whole pass. IsBusy covers it from start to the finally block, and every exit,
        /// whether an early return or an exception, passes through that finally. The finally
        /// unhooks the append watch, closes the undo group and withdraws a cancelled run. The
        /// stopwatch splits the run into read, setup, engine, lay and note phases for the perf
        /// line.
        /// </summary>
        static async Task Body(Document doc, Request req)
        {
            Editor ed = doc.Editor;
            Database db = doc.Database;

            IsBusy = true;
            System.Diagnostics.Stopwatch clk = System.Diagnostics.Stopwatch.StartNew();
            long msRead = 0, msSetup = 0, msEngine = 0, msLay = 0, msNote = 0;
            bool ug = false, cancelled = false, wroteSys = false;
            // Stays null when the drawing already has a system of its own.
            CoordSystem writeSys = null;        // a brand-new system heading, written after the layout

            IDisposable bar = null;

            string stop = null;       // why the run ended early

            CalloutPlacer.CoordLook look = CalloutPlacer.CoordLook.Load();
            List<ObjectId> placed = new List<ObjectId>();
            List<ObjectId> noRoom = new List<ObjectId>();      // laid without a clear seat
            List<ObjectId> amber = new List<ObjectId>();       // clear, but past work's side or under
            TidyInput judgeIn = null;                          // the run's engine input, kept for the judge
            List<TidyTag> judgeTags = null;
            Dictionary<string, ObjectId> idOf =
                new Dictionary<string, ObjectId>(StringComparer.Ordinal);   // tag id → the bubble's id
            int skipped = 0, total = 0, clear = 0;
            CoordSystem sys = null;
            string bubble = "Plain Box";
            List<ObjectId> appended = new List<ObjectId>();    // every entity added while the run
                                                               // is watched — erased if a cancelled
                                                               // run's undo fails

            ObjectEventHandler watch = (s_, e_) =>
            {
                // fires DURING a transaction: never open another one here
                try { if (e_.DBObject is Entity) appended.Add(e_.DBObject.ObjectId); }
                catch { }
            };

            // Everything from staging to the note sits in one try, so any exception becomes the
            // stop reason while the finally still cleans up.
            try
            {
                // ---- stage the points (one transaction) ----
                List<double[]> points = new List<double[]>();      // world x,y — everything the fit must not print over
                List<double[]> crowns = new List<double[]>();      // x, y, half-side
                List<double[]> boxes =  new List<double[]>();      // x1, y1, x2, y2
                List<double[]> lines =  new List<double[]>();      // x1, y1, x2, y2
                // Fallback ink factor and millimetres per unit, used when the drawing's own values
                // cannot be read below.
                double k = 1.0;
                double mmPerU = 1000.0;
                List<CoordAnchor> chosen;

                // The read lock and the transaction cover staging only. They are committed before
                // the first await, so no transaction is open while the engine runs or leaders are
                // drawn.
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    try { k = Ink.FactorOf(db); } catch { k = 1.0; }

                    try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1000.0; }

                    // already-tagged points are skipped
                    HashSet<string> had = Tagged(db, tr);
                    // With Every set, only DBPoints are taken and block references are not. A
                    // picked list can hold points, blocks, xref points and spots.
                    List<CoordAnchor> targets = req.Every ? EveryPoint(db, tr) : req.Picked;
                    chosen = new List<CoordAnchor>();
                    HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // spots have no object: each gets a minted id spot#1, spot#2, …
                    int spots = 0;
                    foreach (CoordAnchor a in targets)
                    {
                        if (a == null) continue;
                        // Spots bypass the duplicate and already-tagged checks, so each click is
                        // its own tag. Example: three clicked spots become spot#1, spot#2 and
                        // spot#3.
                        if (a.Kind == 'S') { a.Id = "spot#" + (++spots); chosen.Add(a); continue; }
                        if (!taken.Add(a.Handle)) continue;     // the same point picked twice
                        // A handle already stamped on an existing tag is counted as skipped and
                        // never re-tagged; the empty-run message reports this count.
                        if (had.Contains(a.Handle)) { skipped++; continue; }
                        chosen.Add(a);
                    }

                    // Obstacles come from the whole model space, not only the chosen points, so
                    // tags also keep off points that are not being tagged.
                    Obstacles(db, tr, k, points, crowns, boxes, lines);

                    CoordSystem drawingSys = ReadSystem(db, tr);
                    // The drawing's saved system wins. The request's new system is used only when
                    // none is saved, and World when neither exists.
                    sys = drawingSys ?? req.NewSystem ?? CoordSystem.World();
                    if (drawingSys == null) writeSys = sys;   // a new heading: written after the run
                    tr.Commit();
                }
                // total counts only the anchors that will actually be tagged, after repeats and
                // already-tagged points are dropped.
                total = chosen.Count;
                msRead = clk.ElapsedMilliseconds;

                // An empty run returns before the append watch is hooked or an undo group is
                // opened, so the finally has nothing to withdraw.
                if (total == 0)
                {
                    Say(doc, skipped > 0
                        ? "every point picked already has a coordinate tag (" + Num(skipped) +
                          ") — nothing was placed; tags already drawn never move."
                        : (req.Every
                            ? "this drawing has no POINT to tag — nothing was placed. " +
                              "Pick blocks or click spots instead."
                            : "nothing to tag — nothing was placed."));
                    return;
                }

                // Hooked only now, so every entity appended from here until the finally unhooks it
                // is recorded for the erase fallback.
                db.ObjectAppended += watch;

                // A bracketed request lives inside its caller's undo level and opens none. ug then
                // stays false, which also turns off the U-based withdraw in the finally.
                if (!req.Bracketed)
                    ug = await UndoGroup.Open(ed);

                // Starts the placement session and reports the bubble's name through bubble. A
                // null session ends the run with a stop reason before anything is drawn.
                CalloutPlacer.ComputedTagSession sess = CalloutPlacer.BeginCoordTags(doc, db, look, out bubble);
                if (sess == null) { stop = "the coordinate bubble could not be made in this drawing"; return; }
                var text = new Dictionary<string, string[]>(StringComparer.Ordinal);
                var all = new List<string>();
                // Each anchor's two lines are computed once in the run's system and kept by anchor
                // id, so the fitted bubble, the stamp and the drawn text all use the same strings.
                foreach (CoordAnchor a in chosen)
                {
                    string ea, no;
                    CoordFormat.Lines(sys, a.X, a.Y, look.Prefix, look.Decimals, out ea, out no);
                    text[a.Id] = new[] { ea, no };
                    all.Add(ea); all.Add(no);
                }
                // The bubble is fitted once, to every line of the run together, before any layout
                // is done.
                CalloutPlacer.FitCoordBubble(sess, all);

                bar = TagProgress.Run(KindName, total, "Tag Coordinates");
                TagProgress.Finding(false, total);

                // ONE grid per run
                TidyUnits coordTiid = TidyBridge.UnitsOf(db);
                // The Esc probe lets the engine stop itself; a stopped result is treated below as
                // a cancel.
                TidyOptions coordOpts = TidyBridge.Options(false, sess, null, coordTiid,
                    () => BlockTagPlan.UserPressedEsc());
                // The frame carries the session's bubble axes. The same frame is passed to Back
                // when the layout is read out.
                CoordPlan.Frame coordFrame = new CoordPlan.Frame(sess.X.X, sess.X.Y, sess.Y.X, sess.Y.Y);
                TidyInput coordIn = CoordPlan.Input(chosen, points, crowns, boxes, lines,
                    coordFrame, coordTiid.K, coordTiid.M, coordOpts);
                coordIn.What = KindName;
                Say(doc, Num(total) + " point" + (total == 1 ? "" : "s") + " · reading " + sys.Words() +
                    " · " + SystemName() + " · " + Prefixes(sys, look) + " · " + look.Decimals +
                    " decimals — laying the tags (Esc stops it)…");
                msSetup = clk.ElapsedMilliseconds;
                // Called without await while no transaction is open; a long layout holds this
                // thread until it returns or Esc stops it.
                TidyResult gridDone = TidyEngine.Run(coordIn);
                msEngine = clk.ElapsedMilliseconds;
                if (gridDone.Stopped)
                {
                    // Esc mid-engine: nothing was drawn this run
                    cancelled = true;
                    return;
                }
                {
                    // A non-null message ends the run before anything is drawn and becomes the
                    // summary's reason.
                    string safe =
                        TidyBridge.SafetyStop(gridDone, coordIn, db);
                    if (safe != null) { stop = safe; return; }
                }
                // Kept for the spacing judge, which re-reads the layout after drawing when some
                // tags had no clear seat.
                judgeIn = coordIn;
                judgeTags = gridDone.Tags;
                List<CoordLaid> coordLaid = CoordPlan.Back(gridDone, coordFrame);
                // Keyed by anchor id, so spots are found under their minted ids.
                Dictionary<string, CoordAnchor> ownerOf =
                    chosen.ToDictionary(t => t.Id, StringComparer.Ordinal);

                // a brand-new drawing heading is written now, after the layout
                if (writeSys != null)
                {
                    // A new system is written only after a successful layout, in its own document
                    // transaction. wroteSys then makes a cancelled run withdraw it too.
                    CommandBridge.RunInDocument((d, tr) => WriteSystem(db, tr, writeSys));
                    wroteSys = true;
                }

                // Clear, clear-but-past-or-under and not-clear counts go to the progress window
                // before drawing. nativeNulls counts failed native placements in a row.
                int nativeNulls = 0, aUpper = 0, aLower = 0, aAway = 0;
                foreach (CoordLaid g in coordLaid)
                    if (!g.Clear) aAway++;
                    else if (g.Past || g.Under) aLower++;
                    else aUpper++;
                TagProgress.DrawStops = true;
                TagProgress.Drawing(false, coordLaid.Count, aUpper, aLower, aAway);
                // every candidate, ordered: clear seats first
                List<KeyValuePair<CalloutPlacer.CoordLayTag, CoordLaid>> order =
                    new List<KeyValuePair<CalloutPlacer.CoordLayTag, CoordLaid>>();
                // Two passes over the layout: rank 0 takes clear tags and rank 1 the rest. A run
                // stopped early has therefore drawn the clear tags first.
                for (int rank = 0; rank < 2; rank++)
                {
                    foreach (CoordLaid t in coordLaid)
                    {
                        if (t.Clear != (rank == 0)) continue;
                        CoordAnchor ca;
                        if (!ownerOf.TryGetValue(t.Id, out ca)) continue;
                        string[] ln = text[ca.Id];
                        // The stamp records the anchor handle (empty for spots), the kind, the
                        // world point, the system and both printed lines; Judge later compares
                        // these with the live anchor.
                        List<string> stampWords = CoordStamp.Encode(new CoordStampData
                        {
                            Anchor = ca.Kind == 'S' ? "" : ca.Handle, Kind = ca.Kind,
                            X = ca.X, Y = ca.Y, Z = ca.Z, Sys = sys.Encode(),
                            East = ln[0], North = ln[1],
                        });
                        order.Add(new KeyValuePair<CalloutPlacer.CoordLayTag, CoordLaid>(
                            new CalloutPlacer.CoordLayTag
                            {
                                Arrow = new Point3d(ca.X, ca.Y, ca.Z), Angle = t.Angle, Len = t.Len,
                                Side = t.Side, Land = t.Land, East = ln[0], North = ln[1],
                                Stamp = stampWords,
                            }, t));
                    }
                }

                CalloutPlacer.CoordLayRun run = new CalloutPlacer.CoordLayRun();
                // Every drawn tag goes into placed and idOf. Not-clear tags go to noRoom and
                // past-or-under ones to amber; only the remaining clear ones raise the clear
                // count.
                Action<ObjectId, CoordLaid> took = delegate (ObjectId id, CoordLaid t)
                {
                    placed.Add(id);
                    idOf[t.Id] = id;
                    if (!t.Clear) { noRoom.Add(id); return; }
                    if (t.Past || t.Under) { amber.Add(id); return; }
                    clear++;
                };

                int at = 0, stepFrom = 0; // the perf step's bracket: run counters + wall
                long stepAt = clk.ElapsedMilliseconds;
                int stepCopied = 0, stepCorrected = 0, stepNative = 0;
                bool finished = false;   // the progress window's stop button
                // Loops until every tag is drawn, Esc is pressed, a stop reason is set, or the
                // progress window's stop button asks to finish.
                while (at < order.Count && !cancelled && stop == null && !finished)
                {
                    if (BlockTagPlan.UserPressedEsc()) { cancelled = true; break; }
                    if (TagProgress.StopDrawing) { finished = true; break; }

                    // While the run is not ready for batches, tags are placed one at a time
                    // through the native path.
                    if (!run.Ready)     // a single native placement
                    {
                        var one = order[at];
                        ObjectId g = await CalloutPlacer.PlaceCoordTag(doc, db, sess,
                            one.Key.Arrow, one.Key.Angle, one.Key.Len, one.Key.Side,
                            one.Key.Land, one.Key.East, one.Key.North, one.Key.Stamp);
                        at++;
                        // A null id means nothing was drawn. at has already moved on, so that tag
                        // is dropped. A pending native break cancels the run, and three nulls in a
                        // row end it with a reason.
                        if (g.IsNull)
                        {
                            if (CalloutPlacer.TakeNativeBreak()) { cancelled = true; break; }
                            if (++nativeNulls >= 3) { stop = "AutoCAD would not draw the leader three times running"; break; }
                            continue;
                        }
                        nativeNulls = 0;
                        run.ByCommand++;
                        took(g, one.Value);
                        TagProgress.Drew();
                        // The first native tag becomes the run's template, unless the run has
                        // already fallen back to native mode.
                        if (!run.Native && run.Template.IsNull)
                            CalloutPlacer.TakeCoordTemplate(db, sess, run, g, one.Key);
                    }
                    else
                    {
                        // Up to 100 tags per batch. Example: 250 remaining tags go as 100, 100 and
                        // 50.
                        int batch = Math.Min(100, order.Count - at);
                        List<KeyValuePair<CalloutPlacer.CoordLayTag, CoordLaid>> chunk =
                            order.GetRange(at, batch);
                        bool pressed;
                        bool shipped;
                        // The probe lets the batch stop between tags, setting cancelled for Esc or
                        // finished for the stop button. The returned ids are paired with the chunk
                        // by index.
                        List<ObjectId> ids = CalloutPlacer.LayCoordBatch(db, sess, run,
                            chunk.Select(x => x.Key).ToList(),
                            () =>
                            {
                                if (BlockTagPlan.UserPressedEsc()) { cancelled = true; return true; }
                                if (TagProgress.StopDrawing) { finished = true; return true; }
                                return false;
                            },
                            TagProgress.Drew,
                            out pressed, out shipped);
                        for (int u = 0; u < ids.Count; u++) took(ids[u], chunk[u].Value);
                        at += ids.Count;

                        // An unshipped batch switches the run to native mode, so the loop returns
                        // to one-at-a-time placement from the next undrawn tag.
                        if (!shipped)
                        {
                            run.Native = true;          // fall back to native placement
                            continue;
                        }
                        if (cancelled) break;

                        // Each shipped tag is checked against its planned tag, and Esc during the
                        // checks still cancels.
                        for (int u = 0; u < ids.Count; u++)
                        {
                            if (BlockTagPlan.UserPressedEsc()) { cancelled = true; break; }
                            CalloutPlacer.CheckCoordTag(db, sess, run, ids[u], chunk[u].Key);
                        }
                        if (cancelled) break;
                    }
                    // A perf step line is written every 100 placed tags, at the end, and when the
                    // user finishes early. Example: with 230 placed, the steps cover 1–100,
                    // 101–200 and 201–230.
                    if (((placed.Count - stepFrom >= 100) || at >= order.Count) || finished)
                    {
                        long nowMs = clk.ElapsedMilliseconds;
                        if (placed.Count > stepFrom) try
                        {
                            if (Perf.On) HatchTagLog.Line(CoordLayGeom.StepLine(
                                stepFrom + 1, placed.Count, nowMs - stepAt,
                                run.Copied - stepCopied, run.Corrected - stepCorrected,
                                run.ByCommand - stepNative));
                        }
                        catch { }   // instrumentation never breaks the run it measures
                        stepFrom = placed.Count; stepAt = nowMs;
                        stepCopied = run.Copied; stepCorrected = run.Corrected;
                        stepNative = run.ByCommand;
                    }
                }
                // Finishing through the stop button is reported as an early finish with placed and
                // total counts, unless a cancel or another stop reason came first.
                if (finished && !cancelled && stop == null)
                    stop = CoordFormat.FinishedEarly(placed.Count, total);

                msLay = clk.ElapsedMilliseconds;

                // ONE coordinate note for the run, laid before the undo group closes
                if (!cancelled && placed.Count > 0)
                    CommandBridge.RunInDocument((dd, tr) => FollowNote(db, tr, sys,
                        look, mmPerU, chosen, sess, true));
                msNote = clk.ElapsedMilliseconds;
            }
            catch (System.Exception ex)
            {
                Fault.Note("CoordTags — " + req.Command, ex);
                // An earlier stop reason is kept; the exception message is used only when none was
                // set.
                if (stop == null) stop = "it stopped: " + ex.Message;
            }
            finally
            {
                // Each cleanup step is guarded, so one failure cannot skip the later ones, above
                // all clearing IsBusy.
                if (bar != null) { try { bar.Dispose(); } catch { } }
                try { db.ObjectAppended -= watch; } catch { }
                // The group is closed before the withdraw, so the U below steps back over the
                // whole run as one level.
                if (ug) await UndoGroup.Close(ed, ug);
                // a cancelled run withdraws what it drew with one U; failing that, it
                // erases what it appended
                if (cancelled && ug && appended.Count > 0 | wroteSys)
                {
                    bool undone = false;
                    try
                    {
                        // A throwing U is tried once more. If both attempts fail, the entities
                        // appended during the run are erased one by one.
                        await SuiteUndo.Async(ed, new object[] { "_.U" });
                        undone = true;
                    }
                    catch { }
                    if (!undone) try
                    {
                        await SuiteUndo.Async(ed, new object[] { "_.U" });
                        undone = true;
                    } catch (System.Exception ex) { Fault.Note("CoordTags — the U that cancels the run", ex); }
                    if (!undone) EraseAll(doc, appended);
                }

                // Cleared only after the withdraw, so another tagging command is still refused
                // while the U is awaited.
                IsBusy = false;
                try { ed.Regen(); } catch { }
                try { if (Perf.On) HatchTagLog.Line(CoordFormat.PerfLine(total, placed.Count,
                          msRead, msSetup, msEngine, msLay, msNote,
                          clk.ElapsedMilliseconds, cancelled, stop)); }
                catch { }                                    // instrumentation never breaks the run
            }

            // The caller reads Cancelled once the task completes.
            req.Cancelled = cancelled;
            // A bracketed run withdraws through the scope's own undo; the scope speaks.
            if (cancelled && req.Bracketed) return;
            // An unbracketed cancel reports only that the run was withdrawn; no counts follow.
            if (cancelled) { Say(doc, req.Command + " cancelled — nothing of it is left in the drawing."); return; }

            // touching and tooClose count only not-clear tags, as judged after drawing.
            int touching = 0, tooClose = 0;
            CalloutPlacer.SpacingRead judge = null;     // null falls back to the engine's own verdict
            // The spacing judge runs only when some tags were laid without a clear seat; its
            // failure is noted and the summary still goes out.
            if (noRoom.Count > 0)
            {
                try
                {
                    judge = CalloutPlacer.JudgeCoordTags(judgeIn, judgeTags, idOf);
                    for (int t = 0; t < judge.Ids.Count; t++)
                    {
                        if (judge.Ids[t].IsNull) continue;
                        if (judge.Verdict.Touching[t]) touching++;
                        else if (judge.Verdict.TooClose[t]) tooClose++;
                    }
                }
                catch (System.Exception ex)
                {   // a judge failure must not take the summary
                    Fault.Note("CoordTags — the spacing judge", ex);
                    judge = null;
                }
            }
            // Without a judge, every not-clear tag is reported as too close.
            if (judge == null) tooClose = noRoom.Count;

            Say(doc, CoordFormat.RunLine(placed.Count, total, sys.Words(), SystemName(),
                Prefixes(sys, look), look.Decimals, clear, amber.Count, tooClose, touching,
                skipped, bubble, stop));

            // With a judge, the spacing view shows its findings together with the amber tags.
            // Without one, amber and not-clear tags are marked together.
            if (judge != null)
            {
                try { CalloutPlacer.ShowSpacing(doc, judge, amber); }
                catch { }
            }
            else
            {
                List<ObjectId> ca = new List<ObjectId>(amber);
                ca.AddRange(noRoom);
                if (ca.Count > 0) try { CalloutPlacer.MarkAmber(doc, ca); } catch { }
            }
        }

        static string Prefixes(CoordSystem sys, CalloutPlacer.CoordLook look)
        {
            // Gets the easting and northing labels for the system's kind and the user's prefix,
            // joined with a space, for the summary lines.
            string lead, no;
            CoordFormat.Prefixes(sys.Kind, look.Prefix, out lead, out no);
            return lead + " " + no;
        }

        /// <summary>Number words, for receipt lines (see <see cref="CoordFormat.Count"/>).</summary>
        internal static string Num(int n) { return CoordFormat.Count(n); }

        /// <summary>Erase what the command added when a cancelled run's undo did not clean
        /// it up.</summary>
        static void EraseAll(Document doc, List<ObjectId> ids)
        {
            // Runs in one document transaction. Each id is skipped when null or erased, and each
            // erase is guarded, so one bad id does not stop the rest.
            CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (ObjectId id in ids)
                {
                    try
                    {
                        if (id.IsNull || id.IsErased) continue;
                        Entity e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (e != null && !e.IsErased) e.Erase();
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Set for the whole span of Body, awaits included. RunHere reads it to refuse an
        /// overlapping run.
        /// </summary>
        public static bool IsBusy { get; private set; }

        internal static void Say(Document doc, string line)
        {
            // Empty lines are not shown. The line goes to the command line with the suite prefix
            // and to the activity log, each step guarded on its own.
            if (string.IsNullOrEmpty(line)) return;
            try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n"); }
            catch { }
            try
            {
                Fault.Act("coordinate tags › " + line);
            }
            catch { }
        }

        // ---- the coordinate note --------------------------------------------

        /// <summary>The one MText marked with LS_COORDNOTE XDATA in the model space.</summary>
        internal static ObjectId NoteId(Database db, Transaction tr)
        {
            // Returns the first MText carrying LS_COORDNOTE XDATA in model-space order, or Null
            // when there is none.
            RXClass tClass = RXObject.GetClass(typeof(MText));
            foreach (ObjectId id in ModelSpace(db, tr))
            {
                if (!id.ObjectClass.IsDerivedFrom(tClass)) continue;
                try
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e != null && e.GetXDataForApplication("LS_COORDNOTE") != null) return id;
                }
                catch { }
            }
            return ObjectId.Null;
        }

        internal static string NoteText(Database db, CoordSystem sys, CalloutPlacer.CoordLook look)
        {
            // Builds the same text FollowNote writes, with the same fallback of 1000 mm per unit.
            double mmPerU = 1000.0;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1000.0; }
            return CoordFormat.GridLine(sys, SystemName(), mmPerU, look.Decimals);
        }

        /// <summary>Put — or rewrite — the drawing's one coordinate note. An existing note is
        /// rewritten when its text differs; a new one is made only when <c>create</c> is set,
        /// below the given points. Returns true when the drawing changed.</summary>
        internal static bool FollowNote(Database db, Transaction tr, CoordSystem sys,
            CalloutPlacer.CoordLook look, double mmPerU,
            IList<CoordAnchor> near, CalloutPlacer.ComputedTagSession sess, bool create)
        {
            // The wanted text is built first. An existing note whose contents already match it
            // ordinally is left alone, and false is returned.
            string wanted = CoordFormat.GridLine(sys, SystemName(), mmPerU, look.Decimals);
            ObjectId nid = NoteId(db, tr);
            if (!nid.IsNull)
            {
                MText nt = (MText)tr.GetObject(nid, OpenMode.ForRead);
                if (string.Equals(nt.Contents, wanted, StringComparison.Ordinal)) return false;
                nt.UpgradeOpen();
                nt.Contents = wanted;
                return true;
            }
            // Creating needs the create flag, at least one anchor, and a session for axes and text
            // height. Update and ChangeSystem pass none of these, so they can only rewrite.
            if (!create || near == null || near.Count == 0 || sess == null) return false;

            Vector3d x = sess.X, yv = sess.Y;       // at the set's least x, four text
            double tm = sess.TextH;                  // heights below its least y
            // Each anchor is projected on the bubble's two axes, and the least value on each axis
            // is kept.
            double minW = double.MaxValue, minN = double.MaxValue;
            foreach (CoordAnchor a in near)
            {
                double w = a.X * x.X + a.Y * x.Y;
                double n = a.X * yv.X + a.Y * yv.Y;
                minW = Math.Min(minW, w);
                minN = Math.Min(minN, n);
            }
            // Example: axes (1,0) and (0,1), anchors (10,20) and (30,5), text height 2.5. minW is
            // 10 and minN is 5 − 10 = −5, so the note goes at (10, −5).
            minN -= 4.0 * tm;
            Point3d ins = new Point3d(minW * x.X + minN * yv.X, minW * x.Y + minN * yv.Y, 0.0);

            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace],
                OpenMode.ForWrite);
            MText t = new MText();
            t.SetDatabaseDefaults(db);
            t.Contents = wanted;
            t.TextHeight = tm;
            t.Location = ins;
            t.Attachment = AttachmentPoint.TopLeft;
            // The note turns with the bubble's X axis, and its top-left corner sits at the
            // insertion point.
            t.Rotation = Math.Atan2(x.Y, x.X);
            // The note is put on the coordinate layer, which is made if missing.
            t.LayerId = LayerState.Ensure(db, tr, CoordFormat.Layer, 0);
            ms.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
            // The app is registered before XDATA is set. The XDATA carries the app name that
            // NoteId searches for, plus one text value.
            CalloutPlacer.EnsureApp(db, tr, "LS_COORDNOTE");
            XDataGuard.Set(t, new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LS_COORDNOTE"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "CS3")),
                "the coordinates note");
            return true;
        }

        // ---- reading the tags back ------------------------------------------

        /// <summary>Read every LS_COORDTAG on the drawing and judge it against this drawing's
        /// system; ids maps each tag's handle to its leader.</summary>
        internal static CoordReading Judge(Database db, Transaction tr,
            out Dictionary<string, ObjectId> ids)
        {
            // Builds a reading of every leader in model space. ids maps each tag handle, stampless
            // ones included, to its leader, without regard to case.
            CoordReading r = new CoordReading();
            ids = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            try { r.MmPerU = ThumbnailService.MmPerUnitOf(db); } catch { r.MmPerU = 1000.0; }
            var look = CalloutPlacer.CoordLook.Load();
            r.DrawingSys = ReadSystem(db, tr);
            r.SysKept = ReadKeptSystem(db, tr);
            // cur is used only for the note text; each tag is judged in the system its own stamp
            // names.
            CoordSystem cur = r.DrawingSys ?? CoordSystem.World();

            // Grids are cached by their encoded words, so each distinct system is parsed and
            // refreshed once per reading.
            Dictionary<string, CoordSystem> sysOf =
                new Dictionary<string, CoordSystem>(StringComparer.Ordinal);   // words → grid
            Dictionary<string, Dictionary<string, CoordAnchor>> hostCache =
                new Dictionary<string, Dictionary<string, CoordAnchor>>(StringComparer.OrdinalIgnoreCase);   // host handle → the xref's points

            RXClass mlClass = RXObject.GetClass(typeof(MLeader));
            // The LS_COORDTAG leader style id, used to recognise leaders that carry no stamp; Null
            // when the style is absent or unreadable.
            ObjectId kstyle = ObjectId.Null;    // the coordinate tags' leader style, when present
            try
            {
                DBDictionary st = (DBDictionary)tr.GetObject(db.MLeaderStyleDictionaryId,
                    OpenMode.ForRead);
                if (st.Contains("LS_COORDTAG")) kstyle = st.GetAt("LS_COORDTAG");
            }
            catch { kstyle = ObjectId.Null; }

            foreach (ObjectId id in ModelSpace(db, tr))
            {
                if (!id.ObjectClass.IsDerivedFrom(mlClass)) continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                catch { continue; }   // a gone object is not ours to judge

                CoordStampData c = CoordStamp.Decode(CalloutPlacer.ReadCoordWords(e,
                    "LS_COORDTAG"));
                // A leader without a stamp is listed as stampless only when it looks like a
                // coordinate tag; other leaders are ignored.
                if (c == null)
                {
                    if (LooksLikeCoordTag(e as MLeader, tr, kstyle))   // stampless: could not be followed
                    {
                        r.Stampless.Add(e.Handle.ToString());
                        ids[e.Handle.ToString()] = id;
                    }
                    continue;
                }

                // A stamp that names no system is read as World.
                string words = c.Sys ?? "W";
                CoordSystem grid;
                if (!sysOf.TryGetValue(words, out grid))
                    sysOf[words] = grid = LiveUcs(db, tr, CoordSystem.Parse(words) ?? CoordSystem.World());

                CoordAnchor anchor;
                // Xref anchors are resolved through the host reference. An xref that is not loaded
                // yields an anchor at the stamp's own point, so the tag is judged where it prints.
                if (IsXrefAnchor(c.Anchor))
                {
                    bool notLoaded;
                    anchor = XrefAnchor(db, tr, c.Anchor, hostCache, out notLoaded);
                    if (anchor == null && notLoaded)
                        // an unloaded xref is unknown, never moved or gone: judge it where it prints
                        anchor = new CoordAnchor { Id = c.Anchor, Handle = c.Anchor, Kind = XrefKind,
                                                   X = c.X, Y = c.Y, Z = c.Z };
                }
                else
                {
                    // Spot tags carry an empty anchor and get none, as do handles that no longer
                    // resolve; JudgeOwn is told whether an anchor was found.
                    anchor = string.IsNullOrEmpty(c.Anchor) ? null : AnchorByHandle(db, tr, c.Anchor);
                }
                // JudgeOwn gets the tag handle, its stamp, whether an anchor exists and where it
                // now is, the stamped grid, and the user's prefix and decimals. Its verdict fields
                // drive Update, Keep, Remove and Show.
                CoordJudged j = CoordRows.JudgeOwn(e.Handle.ToString(), c,
                    anchor != null, anchor != null ? anchor.X : 0, anchor != null ? anchor.Y : 0,
                    anchor != null ? anchor.Z : 0, grid, look.Prefix, look.Decimals, r.MmPerU);
                ids[j.Handle] = id;          // keyed by the tag, not the stamped anchor
                r.Tags.Add(j);
            }

            // NoteWas and NoteNow are set only when there are tags and a note exists. NoteNow uses
            // the drawing's current system.
            if (r.Tags.Count > 0)
            {
                ObjectId nid = NoteId(db, tr);
                if (!nid.IsNull)
                {
                    try { r.NoteWas = ((MText)tr.GetObject(nid, OpenMode.ForRead)).Contents; }
                    catch { r.NoteWas = null; }
                    r.NoteNow = CoordFormat.GridLine(cur, SystemName(), r.MmPerU, look.Decimals);
                }
            }
            return r;
        }

        /// <summary>A stampless leader is still a coordinate tag when it uses the coordinate
        /// leader style or its content block looks like a coordinate bubble.</summary>
        private static bool LooksLikeCoordTag(MLeader ml, Transaction tr, ObjectId coordStyle)
        {
            // A null leader is not a tag. Otherwise the leader style is checked first, then the
            // name of the content block.
            if (ml == null) return false;
            try { if (!coordStyle.IsNull && ml.MLeaderStyle == coordStyle) return true; }
            catch { }
            try
            {
                ObjectId bi = ml.BlockContentId;
                if (bi.IsNull) return false;
                BlockTableRecord b = tr.GetObject(bi, OpenMode.ForRead) as BlockTableRecord;
                return b != null && CoordStamp.LooksLikeCoordBubble(b.Name);
            }
            catch { return false; }
        }

        /// <summary>This drawing's own anchor by its hex handle, or an xref anchor by its
        /// composite key.</summary>
        internal static CoordAnchor AnchorByHandle(Database db, Transaction tr, string hex)
        {
            // Composite keys go to the xref lookup and its unloaded flag is dropped, so an xref
            // that is not loaded gives null here.
            if (IsXrefAnchor(hex))
            {
                bool u;
                return XrefAnchor(db, tr, hex, null, out u);
            }
            try
            {
                long h;
                // Handles are parsed as hex with the invariant culture. A bad string, or a handle
                // that is unknown, null or erased, gives null.
                if (!long.TryParse(hex, NumberStyles.HexNumber, Inv, out h)) return null;
                ObjectId id;
                if (!db.TryGetObjectId(new Handle(h), out id) || id.IsNull || id.IsErased) return null;
                return AnchorOf(tr.GetObject(id, OpenMode.ForRead) as Entity);
            }
            catch { return null; }
        }

        internal static bool IsXrefAnchor(string anchor)
        {
            // A slash after at least one character marks a composite xref key; a leading slash
            // does not.
            return !string.IsNullOrEmpty(anchor) && anchor.IndexOf('/') > 0;
        }

        /// <summary>Every point inside every resolved xref referenced in this drawing's model
        /// space.</summary>
        internal static List<CoordAnchor> XrefPoints(Database db, Transaction tr)
        {
            // Every block reference is tried. PointsIn returns nothing for those that are not
            // resolved xrefs, and a failure on one reference is noted while the rest are still
            // read.
            List<CoordAnchor> list = new List<CoordAnchor>();
            RXClass brClass = RXObject.GetClass(typeof(BlockReference));
            foreach (ObjectId id in ModelSpace(db, tr))
            {
                if (!id.ObjectClass.IsDerivedFrom(brClass)) continue;
                try
                {
                    BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null || br.IsErased) continue;
                    list.AddRange(PointsIn(tr, br).Values);
                }
                catch (System.Exception ex)
                {
                    Fault.Note("CoordTags.XrefPoints — an xref's points were not read", ex);
                }
            }
            return list;
        }

        /// <summary>The points inside an external reference, keyed by their own handle, placed
        /// in world coordinates through the reference's BlockTransform.</summary>
        private static Dictionary<string, CoordAnchor> PointsIn(Transaction tr, BlockReference br)
        {
            var hits = new Dictionary<string, CoordAnchor>(StringComparer.OrdinalIgnoreCase);
            BlockTableRecord bt = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)
                as BlockTableRecord;
            // Only resolved external references are read; a plain block or an unresolved xref
            // yields an empty dictionary.
            if (bt == null || !bt.IsFromExternalReference ||
                bt.XrefStatus != XrefStatus.Resolved) return hits;

            RXClass dpClass = RXObject.GetClass(typeof(DBPoint));
            Matrix3d toWorld = br.BlockTransform;
            string hostHandle = br.Handle.ToString();
            foreach (ObjectId id in bt)
            {
                if (!id.ObjectClass.IsDerivedFrom(dpClass)) continue;
                DBPoint p = tr.GetObject(id, OpenMode.ForRead) as DBPoint;
                if (p == null || p.IsErased) continue;
                // Positions go through the reference's block transform, so a moved, rotated or
                // scaled xref gives world points.
                Point3d at = p.Position.TransformBy(toWorld);
                string memberHandle = id.Handle.ToString();
                // the composite key: host reference handle / member handle
                string key = hostHandle + "/" + memberHandle;
                // Keyed by the member handle alone, since every entry shares one host; the anchor
                // itself carries the full composite key.
                hits[memberHandle] = new CoordAnchor
                {
                    Id = key, Handle = key, Kind = XrefKind, X = at.X, Y = at.Y, Z = at.Z,
                };
            }
            return hits;
        }

        /// <summary>The anchor a tag points at inside an external reference (key =
        /// hostHandle/memberHandle). unloaded = true when the host is known but the xref is
        /// not resolved.</summary>
        internal static CoordAnchor XrefAnchor(Database db, Transaction tr, string composite,
            Dictionary<string, Dictionary<string, CoordAnchor>> cache, out bool unloaded)
        {
            // The host part is parsed as a hex handle. An unknown or erased host, or one that is
            // not an xref reference, gives null with unloaded left false.
            unloaded = false;
            try
            {
                int slash = composite.IndexOf('/');
                string digit = composite.Substring(0, slash);
                string member = composite.Substring(slash + 1);
                long h;
                ObjectId id;
                if (!long.TryParse(digit, NumberStyles.HexNumber, Inv, out h) ||
                    !db.TryGetObjectId(new Handle(h), out id) || id.IsNull || id.IsErased) return null;
                BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                BlockTableRecord bt = br == null ? null :
                    tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                if (bt == null || !bt.IsFromExternalReference) return null;

                // Only an existing xref host that is not resolved sets unloaded.
                if (bt.XrefStatus != XrefStatus.Resolved) { unloaded = true; return null; }

                Dictionary<string, CoordAnchor> hits;
                // With a cache, each host's points are read once per reading. The cache is keyed
                // by the host part exactly as it is written in the key.
                if (cache == null || !cache.TryGetValue(digit, out hits))
                {
                    hits = PointsIn(tr, br);
                    if (cache != null) cache[digit] = hits;
                }
                CoordAnchor found;
                // A member handle missing from the xref gives null.
                return hits.TryGetValue(member, out found) ? found : null;
            }
            catch (System.Exception ex) { Fault.Note("CoordTags.XrefAnchor " + composite, ex); return null; }
        }

        /// <summary>Bring the stale tags up to date: a tag whose point moved moves with it,
        /// and every stale tag's lines and stamp are rewritten. handles null or empty = every
        /// stale one, else exactly those. The coordinate note follows too.</summary>
        internal static int Update(Document doc, ICollection<string> handles, bool auto)
        {
            // Returns the number of tags rewritten. All edits happen in one document transaction,
            // and the message follows after it.
            if (doc == null) return 0;
            Database db = doc.Database;
            int n = 0, notes = 0, refused = 0;
            CalloutPlacer.CoordLook look = CalloutPlacer.CoordLook.Load();
            List<string> touched = new List<string>();

            CommandBridge.RunInDocument((d, tr) =>
            {
                Dictionary<string, ObjectId> ids;
                CoordReading r = Judge(db, tr, out ids);
                // The note is rebuilt in the drawing's saved system, or in World when none is
                // saved.
                CoordSystem cur = ReadSystem(db, tr) ?? CoordSystem.World();
                foreach (CoordJudged j in r.Tags)
                {
                    if (!j.Stale) continue;
                    // A null or empty handle list means every stale tag; otherwise only the listed
                    // handles, matched by the collection's own Contains.
                    if (handles != null && handles.Count > 0 && !handles.Contains(j.Handle)) continue;
                    MLeader ml = (MLeader)tr.GetObject(ids[j.Handle], OpenMode.ForWrite);
                    // The leader shifts by the anchor's move. Example: stamp at (100, 50, 0) and
                    // anchor now at (103, 46, 0) give a displacement of (3, −4, 0).
                    if (j.Verdict == CoordVerdict.Moved)   // the point moved — move WITH it
                        ml.TransformBy(Matrix3d.Displacement(new Vector3d(j.X - j.Stamp.X,
                            j.Y - j.Stamp.Y, j.Z - j.Stamp.Z)));
                    // A leader whose bubble will not take the new lines is counted as refused. Its
                    // stamp is left as it was, so it stays stale.
                    if (!CalloutPlacer.RewriteCoordLines(ml, tr, j.East, j.North))
                    { refused++; continue; }
                    // The stamp is updated to the live point, the new lines and the system the
                    // judge used; Kept is cleared.
                    CoordStampData c = j.Stamp;
                    c.X = j.X; c.Y = j.Y; c.Z = j.Z; c.East = j.East; c.North = j.North;
                    c.Sys = j.SysUsed;
                    c.Kept = false;                 // the numbers follow again
                    CalloutPlacer.StampCoord(db, tr, ml, CoordStamp.Encode(c));
                    touched.Add(j.Handle);
                    n++;
                }
                // The note is rewritten only when the reading marked it stale; it is never created
                // here.
                if (r.NoteStale && FollowNote(db, tr, cur, look, r.MmPerU, null, null, false)) notes++;
            });
            Say(doc, CoordStamp.Updated(n, notes) + (refused > 0
                ? " " + refused + " would not take the new lines (another bubble): re-tag them."
                : ""));
            // An automatic call records the change only when a tag or the note changed, together
            // with the handles touched.
            if (auto && (n > 0 || notes > 0))
                AutoFix.Record("coords", doc.Name,
                    n + " coordinate tag" + (n == 1 ? "" : "s") + " followed " + (n == 1 ? "its point" : "their points"), touched);
            return n;
        }

        /// <summary>"Keep the numbers": the stale tags' printed numbers stay and the stamp
        /// remembers them.</summary>
        internal static int Keep(Document doc, ICollection<string> handles)
        {
            // Leaves the printed lines and the leader geometry alone. It only stores in the stamp
            // the point and lines the tag would print now, and sets Kept.
            if (doc == null) return 0;
            Database db = doc.Database;
            int n = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                Dictionary<string, ObjectId> ids;
                CoordReading r = Judge(db, tr, out ids);
                foreach (CoordJudged j in r.Tags)
                {
                    if (!j.Stale) continue;
                    if (handles != null && handles.Count > 0 && !handles.Contains(j.Handle)) continue;
                    CoordStampData c = j.Stamp;
                    c.Kept = true;
                    // The K fields hold the current point and lines at the time of keeping.
                    c.KX = j.X; c.KY = j.Y;
                    c.KEast = j.East; c.KNorth = j.North;
                    MLeader ml = (MLeader)tr.GetObject(ids[j.Handle], OpenMode.ForWrite);
                    CalloutPlacer.StampCoord(db, tr, ml, CoordStamp.Encode(c));
                    n++;
                }
            });
            Say(doc, n == 0
                ? "nothing to keep — every coordinate tag prints its point."
                : n + " coordinate tag" + (n == 1 ? " keeps its" : "s keep their") + " numbers as they are; "
                  + "Health speaks again if the point moves on. One Ctrl+Z takes it back.");
            return n;
        }

        /// <summary>"Change the tags' system": rewrite every tag of another system in the
        /// drawing's own current system.</summary>
        internal static int ChangeSystem(Document doc)
        {
            // Returns how many tags were relined. Tags the reading does not list as another system
            // are left alone.
            if (doc == null) return 0;
            Database db = doc.Database;
            int n = 0, refused = 0;
            string now = null;
            CalloutPlacer.CoordLook look = CalloutPlacer.CoordLook.Load();
            CommandBridge.RunInDocument((d, tr) =>
            {
                Dictionary<string, ObjectId> ids;
                CoordReading r = Judge(db, tr, out ids);
                // With no saved system nothing changes, and now stays null, which selects the
                // no-system message.
                if (r.DrawingSys == null) return;
                now = r.DrawingSys.Words();
                foreach (CoordJudged j in CoordRows.OtherSystem(r))
                {
                    CoordStampData c = j.Stamp;
                    string ea, no;
                    // Lines are recomputed from the stamp in the drawing's system; the leader is
                    // not moved.
                    CoordRows.LinesIn(r.DrawingSys, c, look.Prefix, look.Decimals, out ea, out no);
                    MLeader ml = (MLeader)tr.GetObject(ids[j.Handle], OpenMode.ForWrite);
                    if (!CalloutPlacer.RewriteCoordLines(ml, tr, ea, no))
                    { refused++; continue; }
                    c.East = ea; c.North = no;
                    c.Sys = r.DrawingSys.Encode();
                    c.Kept = false;
                    CalloutPlacer.StampCoord(db, tr, ml, CoordStamp.Encode(c));
                    n++;
                }
                // The note follows only when at least one tag changed.
                if (n > 0)
                    FollowNote(db, tr, r.DrawingSys, look, r.MmPerU, null, null, false);
            });
            Say(doc, n == 0
                ? (now == null ? "this drawing has no setting-out system chosen yet — nothing changed."
                               : "every coordinate tag already prints " + now + ".")
                : Num(n) + " coordinate tag" + (n == 1 ? " now prints" : "s now print") + " "
                  + now + "; nothing moved — one Ctrl+Z takes it back."
                  + (refused > 0 ? " " + refused + " would not take the new lines (another bubble): re-tag them." : ""));
            return n;
        }

        /// <summary>How many tags read another system than the drawing's.</summary>
        internal static int OtherSystemCount(Document doc)
        {
            // Opens its own read transaction; any failure is noted and counted as zero.
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Dictionary<string, ObjectId> ids;
                    int n = CoordRows.OtherSystem(Judge(doc.Database, tr, out ids)).Count;
                    tr.Commit();
                    return n;
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("CoordTags.OtherSystemCount", ex);
                return 0;
            }
        }

        /// <summary>Keep the tags of another system as they are: the drawing's system is
        /// saved into the SYSKEEP record.</summary>
        internal static void KeepSystem(Document doc)
        {
            // SYSKEEP is written only when the drawing has a system. n is how many tags of another
            // system stay printing their own.
            if (doc == null) return;
            Database db = doc.Database;
            string now = null;
            int n = 0;
            CommandBridge.RunInDocument((d, tr) =>
            {
                Dictionary<string, ObjectId> ids;
                CoordReading r = Judge(db, tr, out ids);
                if (r.DrawingSys == null) return;
                now = r.DrawingSys.Words();
                n = CoordRows.OtherSystem(r).Count;
                WriteText(db, tr, KeepKey, r.DrawingSys.Encode());
            });
            Say(doc, now == null ? "this drawing has no setting-out system chosen yet — nothing kept."
                : Num(n) + " coordinate tag" + (n == 1 ? " keeps" : "s keep") + " printing "
                  + (n == 1 ? "its" : "their") + " own system while this drawing reads " + now +
                  "; Health asks again if the drawing's system changes. One Ctrl+Z takes it back.");
        }

        /// <summary>Remove the tags whose point is gone, after asking.</summary>
        internal static int Remove(Document doc)
        {
            if (doc == null) return 0;
            Database db = doc.Database;
            List<ObjectId> gone = new List<ObjectId>();
            // Gone tags are collected in a read transaction committed before the prompt, so no
            // transaction is open while the user answers.
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Dictionary<string, ObjectId> ids;
                foreach (CoordJudged j in Judge(db, tr, out ids).Tags)
                    if (j.Verdict == CoordVerdict.Gone) gone.Add(ids[j.Handle]);
                tr.Commit();
            }
            if (gone.Count == 0) { Say(doc, "no coordinate tag points at nothing."); return 0; }

            PromptKeywordOptions kw = new PromptKeywordOptions("\n" + Brand.LinePrefix +
                " Remove the " + Num(gone.Count) + " coordinate tag" + (gone.Count == 1 ? "" : "s") +
                " whose point is gone? [Yes/No] <No>: ");
            kw.Keywords.Add("Yes");
            kw.Keywords.Add("No");
            // Default No with AllowNone, so Enter, Esc or any answer other than Yes removes
            // nothing.
            kw.Keywords.Default = "No";
            kw.AllowNone = true;
            kw.AppendKeywordsToMessage = false;
            PromptResult pr = doc.Editor.GetKeywords(kw);
            if (pr.Status != PromptStatus.OK || pr.StringResult != "Yes")
            { Say(doc, "kept — nothing removed."); return 0; }

            // Erasing runs in a document transaction of its own, and a leader already erased is
            // skipped.
            CommandBridge.RunInDocument((d, tr) =>
            {
                foreach (ObjectId id in gone)
                {
                    Entity e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (e != null && !e.IsErased) e.Erase();
                }
            });
            Say(doc, Num(gone.Count) + " coordinate tag" + (gone.Count == 1 ? "" : "s") +
                " removed — one Ctrl+Z puts " + (gone.Count == 1 ? "it" : "them") + " back.");
            return gone.Count;
        }

        /// <summary>Show one coordinate tag, a comma-separated list of them, or all of one
        /// kind ("system", "copied", "gone", "outofdate").</summary>
        internal static void Show(Document doc, string which)
        {
            // Collects the matching leaders and their combined extents, then lights them. Failures
            // are noted, not thrown.
            if (doc == null) return;
            try
            {
                List<ObjectId> onTag = new List<ObjectId>();
                Extents3d ext = new Extents3d();
                bool have = false;
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    Dictionary<string, ObjectId> ids;
                    CoordReading r = Judge(doc.Database, tr, out ids);
                    // which picks the set: "system" for tags of another system, "copied" for every
                    // tag in a group of copies, a comma list of handles, one stampless handle,
                    // "gone", "outofdate", or else one tag handle.
                    HashSet<string> look = which == "system"
                        ? new HashSet<string>(CoordRows.OtherSystem(r).Select(x => x.Handle),
                            StringComparer.OrdinalIgnoreCase) : null;
                    HashSet<string> copied = which == "copied"
                        ? new HashSet<string>(CoordRows.Copies(r.Tags).SelectMany(g => g)
                            .Select(x => x.Handle), StringComparer.OrdinalIgnoreCase) : null;
                    HashSet<string> keys = which != null && which.IndexOf(',') >= 0
                        ? new HashSet<string>(which.Split(','), StringComparer.OrdinalIgnoreCase) : null;
                    // A lone handle that is stampless becomes a one-key set, so the stampless loop
                    // below finds it.
                    if (keys == null && which != null && r.Stampless.Contains(which))
                        keys = new HashSet<string>(new[] { which }, StringComparer.OrdinalIgnoreCase);
                    if (keys != null)       // stampless handles asked for by key
                    {
                        foreach (string sh in r.Stampless)
                        {
                            if (!keys.Contains(sh)) continue;
                            // Stampless leaders are shown only when asked for by handle; the kind
                            // words never include them.
                            onTag.Add(ids[sh]);
                            Entity se = tr.GetObject(ids[sh], OpenMode.ForRead) as Entity;
                            Extents3d sx;
                            if (se != null && SafeExtents.TryGet(se, out sx))
                            { if (have) ext.AddExtents(sx); else { ext = sx; have = true; } }
                        }
                    }
                    foreach (CoordJudged j in r.Tags)
                    {
                        if (!((keys != null) ? keys.Contains(j.Handle)
                            : which == "copied" ? copied.Contains(j.Handle)
                            : which == "system" ? look.Contains(j.Handle)
                            : which == "gone" ? j.Verdict == CoordVerdict.Gone
                            : which == "outofdate" ? j.Stale
                            : string.Equals(j.Handle, which, StringComparison.OrdinalIgnoreCase))) continue;
                        onTag.Add(ids[j.Handle]);
                        Entity e = tr.GetObject(ids[j.Handle], OpenMode.ForRead) as Entity;
                        Extents3d x;
                        if (e != null && SafeExtents.TryGet(e, out x))
                        { if (have) ext.AddExtents(x); else { ext = x; have = true; } }
                        // A moved tag's live point is added to the extents, but only once some
                        // extents were taken.
                        if (j.Verdict == CoordVerdict.Moved)   // the moved point is included too
                        {
                            Point3d at = new Point3d(j.X, j.Y, 0);
                            if (have) ext.AddPoint(at);
                        }
                    }
                    tr.Commit();
                }
                // With nothing matched, the user is told and nothing is lit.
                if (onTag.Count == 0) { Say(doc, "nothing to show — every coordinate tag prints its point."); return; }
                Lights.Show(doc, onTag, LightCase.HealthShow, LightLook.ShowChip(KindName, onTag.Count), null);
            }
            catch (System.Exception ex)
            {
                Fault.Note("CoordTags.Show", ex);
            }
        }

        // ---- ask the user what the numbers are ------------------------------

        /// <summary>Which numbers do the tags read: "World", a named UCS's, or a survey base's?
        /// Offered with a default chosen from the points' size. Null = the user
        /// cancelled.</summary>
        internal static CoordSystem Ask(Document doc, IList<CoordAnchor> near)
        {
            // Returns null when the user cancels at any prompt or names a UCS or marker that does
            // not exist.
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // UCS names + the bounds of the points to tag, in ONE pass
            var ucsNames = new List<string>();
            double minX = double.MaxValue, minY = double.MaxValue,
                   maxX = double.MinValue, maxY = double.MinValue;
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (UcsTable)tr.GetObject(db.UcsTableId, OpenMode.ForRead))
                {
                    UcsTableRecord u = tr.GetObject(id, OpenMode.ForRead) as UcsTableRecord;
                    if (u != null && !string.IsNullOrEmpty(u.Name)) ucsNames.Add(u.Name);
                }
                // Bounds come from the given anchors, or from every point and block in model space
                // when none are given.
                IList<CoordAnchor> set = (near != null && near.Count > 0) ? near : EveryAnchor(db, tr);
                foreach (CoordAnchor c in set)
                {
                    minX = Math.Min(minX, c.X); minY = Math.Min(minY, c.Y);
                    maxX = Math.Max(maxX, c.X); maxY = Math.Max(maxY, c.Y);
                }
                tr.Commit();
            }

            double scale = 1000.0;
            try { scale = ThumbnailService.MmPerUnitOf(db); } catch { scale = 1000.0; }
            // The default is World when the bounds look like grid-sized numbers, else Ucs when the
            // drawing has any named UCS, else Base.
            bool grid = CoordFormat.LooksOnGrid(minX, minY, maxX, maxY, scale);
            string def = grid ? "World" : (ucsNames.Count > 0 ? "Ucs" : "Base");
            ed.WriteMessage("\n" + Brand.LinePrefix + " Which numbers do the " + KindName.ToLowerInvariant() +
                " read in this drawing? " +
                (grid ? "Its points are grid-sized numbers (" + CoordFormat.Number(minX, 0) + " … E), so World " +
                        "is suggested: the tags print the drawing's own X and Y."
                      : "Its points are local numbers, so " +
                        (def == "Ucs" ? "a named UCS" : "a Survey Base (a known point, its Easting and Northing)") +
                        " is suggested.") +
                " A site UCS prints X= / Y=. Kept on this drawing; LSSETOUTBASE asks again.");

            PromptKeywordOptions kw = new PromptKeywordOptions("\n" + Brand.LinePrefix +
                " Read the coordinates in [World/Base" + (ucsNames.Count > 0 ? "/Ucs" : "") + "] <" + def + ">: ");
            kw.Keywords.Add("World");
            kw.Keywords.Add("Base");
            if (ucsNames.Count > 0) kw.Keywords.Add("Ucs");
            kw.Keywords.Default = def;
            kw.AllowNone = true;
            kw.AppendKeywordsToMessage = false;
            PromptResult pr = ed.GetKeywords(kw);
            // Cancel and error give null; Enter or an empty answer takes the default.
            if (pr.Status == PromptStatus.Cancel || pr.Status == PromptStatus.Error) return null;
            string mode = (pr.Status == PromptStatus.None || string.IsNullOrEmpty(pr.StringResult))
                ? def : pr.StringResult;

            if (mode == "World") return CoordSystem.World();

            if (mode == "Ucs")
            {
                PromptStringOptions so = new PromptStringOptions("\n" + Brand.LinePrefix +
                    " The UCS the numbers read in (" + string.Join(", ", ucsNames.ToArray()) + ") <" + ucsNames[0] + ">: ")
                { AllowSpaces = true };
                PromptResult ur = ed.GetString(so);
                if (ur.Status != PromptStatus.OK) return null;
                // An empty answer takes the first UCS. Names match without regard to case, and the
                // table's own spelling is kept.
                string name = string.IsNullOrEmpty(ur.StringResult) ? ucsNames[0] : ur.StringResult.Trim();
                string hit = ucsNames.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (hit == null)
                {
                    ed.WriteMessage("\n" + Brand.LinePrefix + " No UCS named " + name + " in this drawing — nothing chosen.\n");
                    return null;
                }
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // The chosen UCS's grid is read at once, so the returned system already
                    // carries its origin and axes.
                    CoordSystem s = LiveUcs(db, tr, new CoordSystem { Kind = ReadsIn.Ucs, UcsName = hit });
                    tr.Commit();
                    return s;
                }
            }

            // Base: a known point, its real Easting and Northing, and the grid's turn
            Point3d bw;
            string mark;
            if (!PickPointOrMarker(doc, "\n" + Brand.LinePrefix + " Pick the known point of the Survey Base",
                                   out bw, out mark)) return null;

            // Easting and Northing must be typed; any result other than OK gives null.
            PromptDoubleOptions oe = new PromptDoubleOptions("\n" + Brand.LinePrefix + " Its Easting: ") { AllowNone = false };
            PromptDoubleResult re = ed.GetDouble(oe);
            if (re.Status != PromptStatus.OK) return null;
            PromptDoubleOptions on = new PromptDoubleOptions("\n" + Brand.LinePrefix + " Its Northing: ") { AllowNone = false };
            PromptDoubleResult rn = ed.GetDouble(on);
            if (rn.Status != PromptStatus.OK) return null;

            PromptDoubleOptions ot = new PromptDoubleOptions("\n" + Brand.LinePrefix +
                " Grid turn, degrees (the site grid's north against the drawing's Y) <0>: ")
                { AllowNone = true, DefaultValue = 0.0, UseDefaultValue = true };
            PromptDoubleResult rtn = ed.GetDouble(ot);
            // Enter keeps a turn of 0 degrees; any result other than OK or None gives null.
            if (rtn.Status != PromptStatus.OK && rtn.Status != PromptStatus.None) return null;

            // The base pairs the picked world point with its typed Easting and Northing. Mark
            // keeps only the marker id.
            return new CoordSystem
            {
                Kind = ReadsIn.Base,
                Bx = bw.X, By = bw.Y, Be = re.Value, Bn = rn.Value,
                TurnDeg = rtn.Status == PromptStatus.OK ? rtn.Value : 0,
                Mark = MarkIdOf(mark),
            };
        }

        /// <summary>The mark id a Base record remembers: the marker's id, nothing for a point
        /// picked by hand.</summary>
        static string MarkIdOf(string mark)
        {
            // Example: "M7|2A3" gives "M7". Text with no bar is kept whole, and an empty mark
            // stays empty.
            if (string.IsNullOrEmpty(mark)) return "";
            int bar = mark.IndexOf('|');
            return bar < 0 ? mark : mark.Substring(0, bar);
        }

        /// <summary>One base point: a marker chosen by name, or a drawing point clicked (taken
        /// as the nearest marker when one lies within reach). mark is "id|handle" of the
        /// marker, "" when the user gave the point.</summary>
        internal static bool PickPointOrMarker(Document doc, string message, out Point3d world, out string mark)
        {
            // Outputs are set first, so every false return leaves the origin and an empty mark.
            world = Point3d.Origin;
            mark = "";
            Editor ed = doc.Editor;
            Database db = doc.Database;
            List<CheckMarkerAt> marks;
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Marker placements are read once, in a read transaction committed before
                // prompting.
                marks = SiteUse.MarkerCommand.Placements(db, tr)
                    .Select(p => new CheckMarkerAt { Id = p.Rec.Id, Handle = p.Handle,
                        Name = p.Rec.Name ?? "", Xref = p.Rec.Xref ?? "", X = p.At.X, Y = p.At.Y })
                    .ToList();
                tr.Commit();
            }
            PromptPointOptions po = new PromptPointOptions(message + (marks.Count > 0 ? " [Marker]: " : ": "));
            // The Marker keyword is offered only when markers exist, so marks[0] below always
            // exists when the keyword comes back.
            if (marks.Count > 0) { po.Keywords.Add("Marker"); po.AppendKeywordsToMessage = false; }
            PromptPointResult pr = ed.GetPoint(po);
            if (pr.Status == PromptStatus.Keyword)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " The markers on their drawings: " +
                    string.Join(", ", marks.Select(m => m.Name + " (" + m.Xref + ")").ToArray()) + ".");
                PromptStringOptions so = new PromptStringOptions("\n" + Brand.LinePrefix +
                    " Which marker <" + marks[0].Name + ">: ") { AllowSpaces = true };
                PromptResult sr = ed.GetString(so);
                if (sr.Status != PromptStatus.OK) return false;
                string nm = string.IsNullOrWhiteSpace(sr.StringResult) ? marks[0].Name : sr.StringResult.Trim();
                CheckMarkerAt hit = marks.FirstOrDefault(m => string.Equals(m.Name, nm, StringComparison.OrdinalIgnoreCase));
                if (hit == null)
                {
                    ed.WriteMessage("\n" + Brand.LinePrefix + " No marker named " + nm + " in this drawing — nothing chosen.\n");
                    return false;
                }
                world = new Point3d(hit.X, hit.Y, 0);
                mark = hit.Id + "|" + hit.Handle;
                return true;
            }
            if (pr.Status != PromptStatus.OK) return false;
            // The picked point comes back in the current UCS and is converted here to world
            // coordinates.
            world = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);

            // a click within reach of a marker takes the marker itself
            double reach = 0.5;
            // Reach is half an ink unit. Example: an ink factor of 2 gives reach 1.0, so a click
            // 0.8 from a marker takes that marker; with two markers in reach, the nearer one wins.
            try { reach = 0.5 * Ink.FactorOf(db); } catch { reach = 0.5; }
            Point3d w = world;
            CheckMarkerAt hit2 = marks.Where(m =>
                Math.Sqrt((m.X - w.X) * (m.X - w.X) + (m.Y - w.Y) * (m.Y - w.Y)) <= reach)
                .OrderBy(m => (m.X - w.X) * (m.X - w.X) + (m.Y - w.Y) * (m.Y - w.Y))
                .FirstOrDefault();
            if (hit2 != null)
            {
                world = new Point3d(hit2.X, hit2.Y, 0);
                mark = hit2.Id + "|" + hit2.Handle;
                ed.WriteMessage("\n" + Brand.LinePrefix + " " + hit2.Name + " on " + hit2.Xref +
                    " taken: it follows their drawing.");
            }
            return true;
        }

        /// <summary>The drawing's reading system — null when the drawing has none.</summary>
        internal static CoordSystem Kept(Document doc)
        {
            // Opens its own read transaction; returns null when the drawing has no saved system.
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                CoordSystem s = ReadSystem(doc.Database, tr);
                tr.Commit();
                return s;
            }
        }

        /// <summary>
        /// Hex handles in stamps and xref keys are parsed with the invariant culture.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The kind name of coordinate tags in progress and receipt lines.</summary>
        public const string KindName = "Coordinate Tags";

        /// <summary>
        /// The input to one tagging run; the run fills in Cancelled for the caller.
        /// </summary>
        public sealed class Request
        {
            public bool Every;                                       // every DBPoint in the model space
            public List<CoordAnchor> Picked = new List<CoordAnchor>();  // the picked points
            public CoordSystem NewSystem;     // used when the drawing has no system yet
            /// <summary>
            /// The command name used in the cancel message and in fault notes.
            /// </summary>
            public string Command = "LSCOORDTAG";
            public bool Bracketed;            // inside a caller's own undo level —
                                              // no undo group of ours, no cancel message
            public bool Cancelled;            // set when the run was cancelled
        }

        /// <summary>
        /// One marker placement offered by PickPointOrMarker. Its id and handle form the mark, its
        /// name and xref are shown to the user, and X and Y are where it sits.
        /// </summary>
        private sealed class CheckMarkerAt
        {
            public string Id;
            public string Handle;
            public string Name;
            public string Xref;
            public double X;
            public double Y;
        }
    }
}
