/*
 * Runs three interactive placing modes in the drawing editor: a grille round each picked tree, a
 * piece at a chainage and offset along a picked line, and pieces at picked dots, circles or
 * blocks. Each panel method loops over editor prompts, keeps the side panel's readout, foot and
 * count in step, and reports how the run ended through the Keyword, Cancelled, Acted and Placed
 * fields of a PlacingOutcome. Highlights, event handlers, the ghost preview and the keep-clear
 * helper are undone in finally blocks, so a return, a break or an exception all leave the editor
 * as it was. GrilleSpots, SpotOf and Likeness work on data alone, and PickDotSpots feeds the spot
 * positions to the at-points mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.UI;
using G = Autodesk.AutoCAD.GraphicsInterface;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        /// <summary>
        /// Collects trees until Enter or the panel's act, then places one grille per tree. The
        /// trees list is keyed by the tree's handle string and drives the layout; ids runs
        /// alongside it and exists for highlighting.
        /// </summary>
        private static PlacingOutcome PanelGrilles(Document doc, WayPane panel,
            PlacingType t, Prepared pr)
        {
            var o = new PlacingOutcome();
            Editor ed = doc.Editor;
            Database db = doc.Database;
            var trees = new List<KeyValuePair<string, Point3d>>();
            var ids = new List<ObjectId>();
            panel.SetTreesAct(0);
            panel.SetReadout(
                "Pick the trees: one by one, or Similar for every one of the tree "
                + "you pick. Enter places a grille round each.", false);
            panel.SetFoot("Pick the Trees · Enter When Done", false);

            Focus();
            try
            {
                // The loop is left by break only when at least one tree is picked; every other way
                // out returns from inside the loop.
                while (true)
                {
                    var peo = new PromptEntityOptions(
                        "\n" + Brand.LinePrefix + " Round These Trees · pick a tree ("
                        + trees.Count + " picked; Enter places the grilles) [Similar]: ",
                        "Similar");
                    peo.SetRejectMessage("\nPick a tree: a block.");
                    peo.AddAllowedClass(typeof(BlockReference), false);
                    peo.AllowNone = true;
                    Quiet(peo.Keywords);
                    PromptEntityResult r = ed.GetEntity(peo);
                    if (r.Status == PromptStatus.Keyword
                        && r.StringResult == "Similar")
                    {
                        // Similar with nothing picked only prints a note and prompts again.
                        if (trees.Count == 0)
                        {
                            ed.WriteMessage("\n" + Brand.LinePrefix
                                + " Pick one tree first: Similar takes every one "
                                + "of that tree.\n");
                            continue;
                        }
                        // AddSimilar is given both lists, and the count shown afterwards is read
                        // back from trees.
                        AddSimilar(db, trees, ids);
                        Mark(db, ids, true);
                        panel.SetTreesAct(trees.Count);
                        panel.SetReadout(trees.Count
                            + " trees picked · Enter places a grille round each.",
                            false);
                        continue;
                    }
                    // Any keyword other than Similar: the panel's act ends the picking once there
                    // is a tree, and any other word goes back to the caller through o.Keyword.
                    if (r.Status == PromptStatus.Keyword)
                    {
                        if (r.StringResult == "PAct")
                        {
                            if (trees.Count > 0) break;
                            continue;                      // nothing picked yet
                        }
                        o.Keyword = r.StringResult;       // A Tool's word
                        return o;
                    }
                    // Enter ends the picking with trees in hand; with none it counts as a cancel.
                    if (r.Status == PromptStatus.None)
                    {
                        if (trees.Count > 0) break;
                        o.Cancelled = true;
                        return o;
                    }
                    if (r.Status != PromptStatus.OK) { o.Cancelled = true; return o; }
                    // The transaction only reads the picked block, so committing it changes
                    // nothing in the drawing.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var br = tr.GetObject(r.ObjectId, OpenMode.ForRead)
                            as BlockReference;
                        // a placed piece is not a tree: skip it, so a grille is
                        // never put round a piece instead
                        if (br != null && PieceTag.Read(br) == null)
                        {
                            string h = br.Handle.ToString();
                            // Picking the same tree twice matches its handle and is skipped, so
                            // the count stays put while the readout is still refreshed.
                            if (!trees.Any(x => x.Key == h))
                            { trees.Add(new KeyValuePair<string, Point3d>(h, br.Position));
                              ids.Add(br.ObjectId); }
                        }
                        else if (br != null)
                            ed.WriteMessage("\n" + Brand.LinePrefix
                                + " That is a placed piece, not a tree.\n");
                        tr.Commit();
                    }
                    // Mark is called on the whole id list each time, not just on the newest pick.
                    Mark(db, ids, true);
                    panel.SetTreesAct(trees.Count);
                    panel.SetReadout(trees.Count + (trees.Count == 1 ? " tree" : " trees")
                        + " picked · Enter places a grille round each.", false);
                }

                // The !(mpu > 0) test also catches NaN, so a unit that yields zero, a negative or
                // NaN falls back to 1.
                double mpu = FurnitureShapes.MmPer(pr.Unit);
                if (!(mpu > 0)) mpu = 1;
                // 3000 mm turned into drawing units sets the kerb search radius: with 1000 mm per
                // unit it is 3.0 units, with 1 mm per unit 3000.
                NearestEdge kerbs = EdgeRead.Read(db, 3000.0 / mpu);
                double ucsDeg = UcsDeg(ed);
                List<PieceSpot> spots = GrilleSpots(trees, kerbs, ucsDeg, FrontPlusX(t));
                if (spots.Count == 0) { o.Cancelled = true; return o; }

                // All grilles share one new run id and are inserted with WireKind.Off.
                o.Placed = InsertSpots(doc, pr, t, spots, PieceTag.NewRunId(),
                    WireKind.Off);
                // WriteFacing is set only where a kerb was found, so this count picks one of three
                // wordings; for example 5 spots with 2 kerb hits gives ", 2 square to the nearest
                // kerb, the rest to the UCS".
                int kerbBound = spots.Count(s => s.WriteFacing);
                ed.WriteMessage("\n" + Brand.LinePrefix + " Round These Trees · "
                    + "{0} × {1}, each centred on its tree{2}; each keeps its tree "
                    + "as host (Health says Host Moved, with Follow).\n",
                    o.Placed, pr.Disp, kerbBound == spots.Count
                        ? ", square to the nearest kerb"
                        : kerbBound == 0 ? " (no kerb within 3 m: square to the UCS)"
                        : ", " + kerbBound + " square to the nearest kerb, the rest to the UCS");
                return o;
            }
            finally
            {
                // Runs on every exit, including the keyword and cancel returns inside the loop, so
                // highlighted trees never stay highlighted.
                Mark(db, ids, false);
            }
        }

        /// <summary>The grille spots, one per tree, centred on that tree: square
        /// to the nearest kerb where one is within 3 m, else square to the UCS or
        /// the piece's own natural way. Pure, so a test can hold it.</summary>
        internal static List<PieceSpot> GrilleSpots(
            IList<KeyValuePair<string, Point3d>> trees, NearestEdge kerbs,
            double ucsDeg, bool frontIsPlusX)
        {
            // One spot per tree, in the order of the list, so spots and trees line up by index.
            var spots = new List<PieceSpot>();
            foreach (var kv in trees)
            {
                // With no kerb reader every hit is null, and TreeGrilles.Round lays the grille
                // square to the UCS angle.
                EdgeHit hit = kerbs == null ? null : kerbs.Nearest(kv.Value.X, kv.Value.Y);
                var layout = TreeGrilles.Round(kv.Value.X, kv.Value.Y, hit, ucsDeg);
                // layout[0] and layout[1] are the centre and layout[2] the angle in degrees; a
                // piece whose front is not +X is turned back a quarter, e.g. 30 becomes Norm(-60).
                double wayDeg = frontIsPlusX ? layout[2]
                    : RunStations.Norm(layout[2] - 90.0);
                // The tree's own Z is kept, the tree's handle is the host with a zero host offset,
                // and the facing is marked for writing only when a kerb set it.
                spots.Add(new PieceSpot
                { P = new Point3d(layout[0], layout[1], kv.Value.Z),
                  FacingDeg = wayDeg, HostHandle = kv.Key, HostMm = 0,
                  WriteFacing = hit != null });
            }
            return spots;
        }

        // ---------------- Place From a Line ----------------
        // Pick one line (a kerb, an edge, a grid line); the piece stands at the
        // chainage, off the line on the cursor's side.

        internal static PlacingOutcome PanelPlaceWhere(Document doc, WayPane panel,
            PlacingType t, Prepared pr)
        {
            // Dispatches on the panel's chosen mode; any other mode returns null, which the caller
            // must handle.
            if (panel.PlaceV.Where == PlaceWhere.FromLine)
                return PlaceFromLine(doc, panel, t, pr);
            if (panel.PlaceV.Where == PlaceWhere.AtPoints)
                return PlaceAtPoints(doc, panel, t, pr);
            if (panel.PlaceV.Where == PlaceWhere.FromPoint)
                return PlaceFromPoint(doc, panel, t, pr);
            return null;
        }

        /// <summary>The standing spot of a chainage and an offset on the line,
        /// on the given side.</summary>
        internal static void SpotOnLine(RunPath line, double chainU, double offU,
            int side, out double x, out double y)
        {
            // Thin wrapper over RunPath.Spot; side is the +1/-1 value that PlaceFromLine tracks
            // from the cursor.
            line.Spot(chainU, offU, side, out x, out y);
        }

        private static PlacingOutcome PlaceFromLine(Document doc, WayPane panel,
            PlacingType t, Prepared pr)
        {
            var o = new PlacingOutcome();
            Editor ed = doc.Editor;
            PlaceValues v = panel.PlaceV;
            // MPerU metres per unit times 1000 gives mm per unit, so a chainage of 2500 mm is 2500
            // units in a millimetre drawing (MPerU 0.001) and 2.5 units in a metre drawing (MPerU
            // 1).
            double mmPerU = pr.MPerU * 1000.0;
            panel.SetCount(0);
            panel.SetFoot("Click the Line · Esc Ends", false);
            panel.SetReadout("From a Line: click the line (a kerb, an edge, a grid"
                + " line); the piece stands at the chainage, off the line on the"
                + " cursor's side.", false);
            Focus();

            string p0kw; ObjectId p0id;
            Curve first = PickCurve(ed, "\n" + Brand.LinePrefix + " Place From a Line · "
                + pr.Disp + " — select the line: ", false, out p0kw, out p0id);
            // A keyword typed at the first pick goes straight back to the caller, before the curve
            // is looked at.
            if (p0kw != null && p0kw.Length > 0) { o.Keyword = p0kw; return o; }
            if (first == null) { o.Cancelled = true; return o; }
            RunPath line = PathOf(first);
            double z = 0.0;
            // The Z of the line's start is the height of every piece; if reading it throws, 0 is
            // kept.
            try { z = first.StartPoint.Z; } catch { }
            // Only the RunPath is used after this, so the curve is disposed here, errors ignored.
            try { first.Dispose(); } catch { }
            if (line == null || line.Length < 1e-9)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " That line has no length.\n");
                o.Cancelled = true; return o;
            }

            // +1 reads as left of the line's direction and -1 as right; the point monitor updates
            // it.
            int side = 1;                 // the cursor's side of the line
            var ghost = new RunGhost { RotDeg = WayStart(ed, "place") };
            RunResult one = new RunResult();
            PlacingKeepClear clear = PlacingKeepClear.For(doc, panel, t, pr);
            // show rebuilds the single-piece preview from the panel's chainage and offset and the
            // current side, redraws the ghost with the keep-clear rings, and rewrites the readout,
            // flagging a chainage longer than the line.
            Action show = () =>
            {
                double cu = v.ChainageMm / mmPerU, ou = v.OffsetMm / mmPerU, x, y;
                SpotOnLine(line, cu, ou, side, out x, out y);
                // one is replaced on every call, and a click inserts one.Pieces[0], so the piece
                // lands where the last show put the ghost.
                one = new RunResult();
                one.Pieces.Add(new RunPiece { X = x, Y = y });
                ghost.Show(one, z, i => pr, null,
                    clear.Rings(new Point3d[] { new Point3d(x, y, z) }, 0.0));
                string note = cu > line.Length + 1e-9
                    ? " · past the line's end (" + PlacingWords.Len(line.Length, pr.Unit)
                      + "): at its end" : "";
                panel.SetReadout(PlacingWords.Len(cu, pr.Unit) + " along the line, "
                    + PlacingWords.Len(ou, pr.Unit) + " off it · "
                    + (side > 0 ? "left" : "right") + " of its direction" + note + "\n"
                    + o.Placed + " placed in this run · one Ctrl+Z takes them all back.",
                    (note.Length > 0), "Type the chainage and the offset in the panel;"
                    + " the cursor's side is the side.");
            };
            PointMonitorEventHandler mon = null;
            Action<string> hear = null;
            try
            {
                show();
                // the panel's chainage and offset move the ghost
                hear = what =>
                {
                    // A failure here is noted through Fault.Note instead of being thrown out of
                    // the Changed event.
                    try { show(); ghost.Redraw(); }
                    catch (Exception ex) { Fault.Note("PlaceFromLine — the value did not reach the ghost", ex); }
                };
                v.Changed += hear;
                // Projects the cursor onto the line on every move; a side of 0 leaves the last
                // side in place, and the ghost is redrawn only when the side really changes.
                mon = (s, e) =>
                {
                    try
                    {
                        double a; int sd;
                        line.Project(e.Context.ComputedPoint.X, e.Context.ComputedPoint.Y,
                            out a, out sd);
                        if (sd != 0 && sd != side) { side = sd; show(); }
                    }
                    catch { }
                };
                ed.PointMonitor += mon;

                while (true)
                {
                    // Each click places one piece, and the loop goes on until Esc, the panel's act
                    // or another keyword.
                    panel.SetFoot("Click to Place One · Line: New Line", false);
                    var ppo = new PromptPointOptions("");
                    ppo.SetMessageAndKeywords(
                        "\n" + Brand.LinePrefix + " Click to place one at the chainage,"
                        + " or [Line] (Esc ends): ", "Line");
                    Quiet(ppo.Keywords);
                    PromptPointResult ppr = ed.GetPoint(ppo);
                    if (ppr.Status == PromptStatus.Keyword
                        && ppr.StringResult == "Line")
                    {
                        // The monitor is off while a new line is picked and goes back on
                        // afterwards; a pick that fails or has no length keeps the old line, and a
                        // keyword typed there is dropped.
                        ed.PointMonitor -= mon;
                        string kw; ObjectId id;
                        Curve nc = PickCurve(ed, "\n" + Brand.LinePrefix
                            + " Select the line: ", false, out kw, out id);
                        if (nc != null)
                        {
                            RunPath nl = PathOf(nc);
                            try { z = nc.StartPoint.Z; } catch { }
                            try { nc.Dispose(); } catch { }
                            if (nl != null && nl.Length > 1e-9) line = nl;
                        }
                        ed.PointMonitor += mon;
                        show();
                        ghost.Redraw();
                        continue;
                    }
                    // the panel's act ends the run, reported as acted
                    if (ppr.Status == PromptStatus.Keyword
                        && ppr.StringResult == "PAct")
                    {
                        o.Acted = true;
                        break;
                    }
                    if (ppr.Status == PromptStatus.Keyword)
                    { o.Keyword = ppr.StringResult; break; }
                    // Esc or any other status ends the run; it is a cancel only when nothing was
                    // placed in it.
                    if (ppr.Status != PromptStatus.OK)
                    { o.Cancelled = o.Placed == 0; break; }

                    // The clicked point itself is not used: the click only confirms the spot that
                    // show worked out from the chainage, offset and side.
                    RunPiece pp = one.Pieces[0];
                    ghost.Clear();
                    o.Placed += Insert(doc, pr, new[] { new Point3d(pp.X, pp.Y, z) },
                        ghost.RotDeg);
                    // The new piece is handed to the keep-clear helper, then show redraws the
                    // ghost and the count text.
                    clear.Placed(new[] { new Point3d(pp.X, pp.Y, z) });
                    panel.SetCount(o.Placed);
                    show();
                }
            }
            finally
            {
                // Runs on every exit: the handlers are removed, the ghost is cleared and the
                // keep-clear helper is told the run is over.
                if (hear != null) v.Changed -= hear;
                if (mon != null) { try { ed.PointMonitor -= mon; } catch { } }
                try { ghost.Clear(); } catch { }
                clear.Done();
            }
            return o;
        }

        // ---------------- Place at Points ----------------
        // Pick the spots once (dots, circles, or blocks, Similar to extend), then
        // each gets the drawn piece: the piece written where the dot was, the dots
        // removed on request. One ghost per spot while the choice goes on.

        /// <summary>Where a spot is, if the entity is one: a dot, a circle, a block.</summary>
        internal static bool SpotOf(Entity e, out Point3d p)
        {
            // Checked in order dot, circle, block; any other entity returns false and leaves p at
            // the origin.
            p = Point3d.Origin;
            DBPoint dbp = e as DBPoint;
            if (dbp != null) { p = dbp.Position; return true; }
            Circle c = e as Circle;
            if (c != null) { p = c.Center; return true; }
            BlockReference br = e as BlockReference;
            if (br != null) { p = br.Position; return true; }
            return false;
        }

        /// <summary>
        /// Builds the key that Similar matches on, e.g. "CIRCLE|Spots|" for a circle, or the DXF
        /// name, layer and block name for a block.
        /// </summary>
        private static string Likeness(Transaction tr, Entity e)
        {
            BlockReference br = e as BlockReference;
            string bn = "";
            if (br != null)
            {
                try
                {
                    // DynamicBlockTableRecord names the block the reference was made from, so
                    // instances of one dynamic block share a name; if the lookup throws, the name
                    // stays empty.
                    bn = ((BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord,
                        OpenMode.ForRead)).Name;
                }
                catch { bn = ""; }
            }
            return e.GetRXClass().DxfName + "|" + e.Layer + "|" + bn;
        }

        /// <summary>
        /// Picks the spots once, previews a ghost on each, and places the piece on all of them with
        /// one click or the panel's act.
        /// </summary>
        private static PlacingOutcome PlaceAtPoints(Document doc, WayPane panel,
            PlacingType t, Prepared pr)
        {
            var o = new PlacingOutcome();
            Editor ed = doc.Editor;
            PlaceValues v = panel.PlaceV;
            panel.SetCount(0);
            panel.SetFoot("Pick the Dots, Circles or Blocks", false);
            panel.SetReadout("At Points: pick the dots, circles or blocks that mark"
                + " the spots. Type Similar first to take every one like those you"
                + " pick.", false);
            Focus();

            List<ObjectId> ids;
            bool similar;
            var spots = PickDotSpots(doc, pr.Disp, o, out ids, out similar);
            // PickDotSpots has already set o.Keyword or o.Cancelled when it returns null.
            if (spots == null) { return o; }

            var ghost = new RunGhost { RotDeg = WayStart(ed, "place") };
            RunResult rr = new RunResult();
            foreach (Point3d q in spots) rr.Pieces.Add(new RunPiece { X = q.X, Y = q.Y });
            // The first spot's Z is used for the ghost only; Insert gets each spot's own Z.
            double z = spots[0].Z;
            PlacingKeepClear clear = PlacingKeepClear.For(doc, panel, t, pr);
            Action say = () =>
            {
                panel.SetCount(spots.Count);
                panel.SetAct("Place " + spots.Count);
                panel.SetReadout(spots.Count + " spot" + (spots.Count == 1 ? "" : "s")
                    + (similar ? " (every one like those picked)" : "")
                    + " · each gets " + pr.Disp + "\nThe dots are "
                    + (v.RemoveDots ? "removed" : "kept") + " · one act, one Ctrl+Z.", false);
            };
            // The readout follows panel changes such as the RemoveDots toggle; errors here are
            // swallowed.
            Action<string> hear = what => { try { say(); } catch { } };
            try
            {
                ghost.Show(rr, z, i => pr, null, clear.Rings(spots, 0.0));
                ghost.Redraw();
                say();
                v.Changed += hear;
                panel.SetFoot(PlacingFoot.ClickOrAct("fill", spots.Count), false);
                var ppo = new PromptPointOptions("\n" + Brand.LinePrefix
                    + " Click to place at every spot, or Place in the panel (Esc cancels): ");
                Quiet(ppo.Keywords);
                // Only one prompt: a click anywhere, or the panel's act, places at every spot; the
                // clicked point is not used.
                PromptPointResult ppr = ed.GetPoint(ppo);
                bool acted = ppr.Status == PromptStatus.Keyword
                    && ppr.StringResult == "PAct";
                if (ppr.Status == PromptStatus.Keyword && !acted)
                { o.Keyword = ppr.StringResult; return o; }
                if (ppr.Status != PromptStatus.OK && !acted)
                { o.Cancelled = true; return o; }

                ghost.Clear();
                o.Placed = Insert(doc, pr,
                    spots.Select(q => new Point3d(q.X, q.Y, q.Z)).ToList(), ghost.RotDeg);
                clear.Placed(spots);
                // The dots are removed only if RemoveDots is on when placing happens, and only the
                // entities picked or added by Similar are touched.
                int removed = v.RemoveDots ? RemoveDots(doc, ids) : 0;
                ed.WriteMessage("\n" + Brand.LinePrefix + " Place at Points · {0} × {1}"
                    + "{2} · one Ctrl+Z takes it back.\n", o.Placed, pr.Disp,
                    v.RemoveDots ? " · " + removed + " dots removed" : " · the dots kept");
                return o;
            }
            finally
            {
                // Unhooks the readout handler and clears the ghost on every exit, including the
                // keyword and cancel returns.
                v.Changed -= hear;
                try { ghost.Clear(); } catch { }
                clear.Done();
            }
        }

        /// <summary>The selection for the spot-reading modes, with Similar adding
        /// every other spot of the same look. Null and o.Cancelled on an abort.</summary>
        internal static List<Point3d> PickDotSpots(Document doc, string disp,
            PlacingOutcome o, out List<ObjectId> ids, out bool similar)
        {
            Editor ed = doc.Editor;
            ids = null;
            bool sim = false;
            var pso = new PromptSelectionOptions();
            pso.MessageForAdding = "\n" + Brand.LinePrefix + " Place at Points · " + disp
                + " — select the dots, circles or blocks [Similar]: ";
            pso.Keywords.Add("Similar");
            // Similar can be typed at any moment during the selection; it only sets a flag, and
            // the widening happens after the selection ends.
            pso.KeywordInput += (s, e) =>
            {
                if (e.Input == "Similar")
                {
                    sim = true;
                    try { ed.WriteMessage("\nSimilar: every one like those you pick. "); }
                    catch { }
                }
            };
            // DXF group code 0 filters by entity type, so only points, circles and block inserts
            // can be selected.
            var filter = new SelectionFilter(new[] { new TypedValue(0, "POINT,CIRCLE,INSERT") });
            // The flag is set for the length of the selection, and the finally turns it off even
            // if GetSelection throws.
            PlacingRun.Selecting(true);
            PromptSelectionResult psr;
            try { psr = ed.GetSelection(pso, filter); }
            finally { PlacingRun.Selecting(false); }
            similar = sim;
            // a word that came in during the selection ends it: the panel's act
            // cancels, any other is passed on
            string pending = PlacingRun.TakePending();
            // The panel's act gives Keyword null and Cancelled true; any other pending word gives
            // that Keyword and Cancelled false; both return null.
            if (pending != null) { o.Keyword = pending == "PAct" ? null : pending;
                o.Cancelled = o.Keyword == null; return null; }
            if (psr.Status != PromptStatus.OK || psr.Value == null || psr.Value.Count == 0)
            { o.Cancelled = true; return null; }
            ids = new List<ObjectId>(psr.Value.GetObjectIds());
            var spots = new List<Point3d>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                if (sim)
                {
                    // Each picked entity's Likeness key goes into a set that ignores case, so
                    // layer and block names match regardless of letter case.
                    var looks = new HashSet<string>(ids.Select(id => Likeness(tr,
                        (Entity)tr.GetObject(id, OpenMode.ForRead))),
                        StringComparer.OrdinalIgnoreCase);
                    var ms = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId,
                        OpenMode.ForRead);
                    var taken = new HashSet<ObjectId>(ids);
                    // Scans the current space for spot entities with a matching key, skipping
                    // erased ones and ones already picked so none is added twice.
                    foreach (ObjectId xid in ms)
                    {
                        if (xid.IsErased || taken.Contains(xid)) continue;
                        var xe = tr.GetObject(xid, OpenMode.ForRead) as Entity;
                        Point3d xp;
                        if (xe == null || !SpotOf(xe, out xp)) continue;
                        if (!looks.Contains(Likeness(tr, xe))) continue;
                        ids.Add(xid);
                    }
                }
                // Turns every id into its position; ids that are not spots are skipped but stay in
                // ids.
                foreach (ObjectId id in ids)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    Point3d p;
                    if (e == null || !SpotOf(e, out p)) continue;
                    spots.Add(p);
                }
                tr.Commit();
            }
            // A selection with no spot in it is treated as a cancel, just like an empty selection.
            if (spots.Count == 0) { o.Cancelled = true; return null; }
            return spots;
        }
    }
}
