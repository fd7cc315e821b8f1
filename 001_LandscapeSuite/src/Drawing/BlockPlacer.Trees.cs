/*
 * Places landscape pieces interactively in AutoCAD through the WayPane panel. The tree path
 * collects tree blocks by picking or by matching block id. It averages their positions and, under
 * a point monitor, previews one piece per tree at the trunk distance on the cursor's side, then
 * inserts them with each tree's handle as host. The manual path loops one drag per piece, facing
 * it to the nearest edge or carrying the last turn forward, with an optional second drag to set
 * its direction. StampOwn writes the facing and host tags onto a placed block. Panel and editor
 * handlers are hooked for each prompt and unhooked in finally blocks, and picked trees stay
 * highlighted until the tree run ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Drawing.Types;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        /// <summary>One piece at each picked tree, the trunk distance out on the side the cursor shows, each keeping its tree as host.</summary>
        private static PlacingOutcome PanelTrees(Document doc, WayPane panel, PlacingType t, Prepared pr)
        {
            var outcome = new PlacingOutcome();
            var ed = doc.Editor;
            var db = doc.Database;
            var v = panel.PieceV;
            // Picked trees as handle string plus insertion point; the handle becomes each piece's
            // HostHandle and is also the key that refuses the same tree twice.
            var trees = new List<KeyValuePair<string, Point3d>>();
            // Object ids of the picked trees, used only for highlighting; the outer finally
            // unhighlights them however the method leaves.
            var marked = new List<ObjectId>();
            panel.SetTreesAct(0);
            panel.SetReadout("Pick the trees: one by one, or Similar for every one of the tree you pick. Enter when done.", false);
            panel.SetFoot("Pick the Trees · Enter When Done", false);
            Focus();
            try
            {
                while (true)
                {
                    // Rebuilt on each pass so the prompt shows the current pick count.
                    var treeOpts = new PromptEntityOptions(
                        "\n" + Brand.LinePrefix + " At Each Tree · pick a tree (" + trees.Count + " picked; Enter when done) [Similar]: ",
                        "Similar");
                    treeOpts.SetRejectMessage("\nPick a tree: a block.");
                    // Only block references can be picked; the false argument lets classes derived
                    // from BlockReference through too.
                    treeOpts.AddAllowedClass(typeof(BlockReference), false);
                    // AllowNone lets a bare Enter come back as PromptStatus.None, which ends
                    // picking below once at least one tree is held.
                    treeOpts.AllowNone = true;
                    Quiet(treeOpts.Keywords);
                    var res = ed.GetEntity(treeOpts);
                    // Similar needs a tree already picked, because AddSimilar matches against the
                    // block ids of the trees already marked.
                    if (res.Status == PromptStatus.Keyword && res.StringResult == "Similar")
                    {
                        if (trees.Count == 0)
                        {
                            ed.WriteMessage("\n" + Brand.LinePrefix + " Pick one tree first: Similar takes every one of that tree.\n");
                            continue;
                        }
                        AddSimilar(db, trees, marked);
                        Mark(db, marked, true);
                        panel.SetTreesAct(trees.Count);
                        panel.SetReadout(trees.Count + " trees picked · Enter to set the side the fittings stand on.");
                        continue;
                    }
                    // PAct, the panel's action keyword, ends picking like Enter but is ignored
                    // while no tree is picked; any other keyword is handed back to the caller.
                    if (res.Status == PromptStatus.Keyword)
                    {
                        if (res.StringResult == "PAct")
                        {
                            if (trees.Count > 0) break;
                            continue;
                        }
                        outcome.Keyword = res.StringResult;
                        return outcome;
                    }
                    if (res.Status == PromptStatus.OK)
                    {
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            var tref = tr.GetObject(res.ObjectId, OpenMode.ForRead) as BlockReference;
                            // A block that PieceTag recognises is a placed piece, not a tree, so
                            // it is skipped without a message; a repeat pick of the same handle is
                            // dropped too.
                            if (tref != null && PieceTag.Read(tref) == null)
                            {
                                var h = tref.Handle.ToString();
                                if (!trees.Any(x => x.Key == h))
                                {
                                    trees.Add(new KeyValuePair<string, Point3d>(h, tref.Position));
                                    marked.Add(tref.ObjectId);
                                }
                            }
                            tr.Commit();
                        }
                        Mark(db, marked, true);
                        panel.SetTreesAct(trees.Count);
                        panel.SetReadout(trees.Count + (trees.Count == 1 ? " tree" : " trees") +
                                         " picked · Enter to set the side the fittings stand on.");
                        continue;
                    }
                    // Enter with trees ends picking; Enter with none, Esc, or any other status
                    // cancels the whole run.
                    if (res.Status == PromptStatus.None && trees.Count > 0) break;
                    outcome.Cancelled = true;
                    return outcome;
                }

                // Centroid of all picked trees, whose bearing to the cursor picks the side for
                // every piece. Trees at (0,0) and (10,0) give (5,0), and a cursor at (5,5) then
                // gives along = 90°.
                double cx = trees.Average(x => x.Value.X), cy = trees.Average(x => x.Value.Y);
                // Trunk distance from millimetres into drawing units: if MmPer returns 1000, a
                // TrunkMm of 600 gives 0.6. The changed handler recomputes it when the panel edits
                // the value.
                double distU = v.TrunkMm / FurnitureShapes.MmPer(pr.Unit);
                List<PieceSpot> spots = null;
                PieceGhost ghost = new PieceGhost(pr, t);
                // The keep-clear checker is closed by Done in the finally, whatever the outcome.
                ghost.Clearance = PlacingKeepClear.For(doc, panel, t, pr);
                // With several trees every piece shares the centroid bearing; with one tree the
                // bearing is taken from that tree, so a tree at (0,0) and a cursor at (3,4) give
                // about 53.13°.
                Func<Point3d, List<PieceSpot>> lay = c =>
                {
                    double along = Math.Atan2(c.Y - cy, c.X - cx) * 180 / Math.PI;
                    double facing = trees.Count == 1
                        ? Math.Atan2(c.Y - trees[0].Value.Y, c.X - trees[0].Value.X) * 180 / Math.PI
                        : along;
                    var list = new List<PieceSpot>();
                    foreach (var tr in trees)
                    {
                        // AtTree returns x, y and facing in fit[0], fit[1] and fit[2]; the piece
                        // keeps the tree's own Z.
                        var fit = RunStations.AtTree(tr.Value.X, tr.Value.Y, facing, distU);
                        list.Add(new PieceSpot { P = new Point3d(fit[0], fit[1], tr.Value.Z), FacingDeg = fit[2],
                            HostHandle = tr.Key, HostMm = v.TrunkMm });
                    }
                    return list;
                };
                // Last cursor point seen, so a panel change can redraw the preview without waiting
                // for the mouse to move.
                Point3d? last = null;
                Action<Point3d> show = null;
                // Leaves spots holding the latest layout, which is what a PAct answer to the point
                // prompt places.
                show = c =>
                {
                    last = c;
                    spots = lay(c);
                    ghost.Draw(spots, null, v.Wire, false);
                    panel.SetTreesAct(spots.Count);
                    panel.SetReadout(spots.Count + " " + PieceReadout.Noun(t.Piece, spots.Count) + " · " +
                                     PieceReadout.Len(v.TrunkMm, pr.Unit) + " from each trunk, aimed at it\n" +
                                     "each keeps its tree as host: Health says Host Moved, with Follow" +
                                     (string.IsNullOrWhiteSpace(t.Code) ? "" : "\n" + t.Code.Trim() + " +" + spots.Count + " on the schedule"));
                };
                // Runs on every cursor move; exceptions are swallowed so a drawing error cannot
                // break the prompt.
                PointMonitorEventHandler mon = (s, e) =>
                {
                    try { show(e.Context.ComputedPoint); } catch { }
                };
                // Any panel change recomputes the distance and, once the cursor has been seen,
                // redraws at the last point; the what argument is not checked.
                Action<string> changed = what =>
                {
                    try
                    {
                        distU = v.TrunkMm / FurnitureShapes.MmPer(pr.Unit);
                        if (last != null) { show((Point3d)last); ghost.Redraw(true); }
                    }
                    catch { }
                };
                // Both handlers are removed in the finally below on every way out.
                v.Changed += changed;
                ed.PointMonitor += mon;
                try
                {
                    panel.SetFoot("Move to the Side · Click to Place", false);
                    Focus();
                    var pointOpts = new PromptPointOptions(
                        "\n" + Brand.LinePrefix + " Move to the side the fittings stand on, click to place them (Esc cancels): ");
                    Quiet(pointOpts.Keywords);
                    var pr2 = ed.GetPoint(pointOpts);
                    // The monitor is removed right after the prompt and mon is cleared, so the
                    // finally does not remove it a second time.
                    ed.PointMonitor -= mon; mon = null;
                    // PAct here means place the last previewed layout instead of a clicked point.
                    bool pactClick = pr2.Status == PromptStatus.Keyword && pr2.StringResult == "PAct";
                    if (pr2.Status == PromptStatus.Keyword && !pactClick)
                    {
                        outcome.Keyword = pr2.StringResult;
                        return outcome;
                    }
                    if (pr2.Status != PromptStatus.OK && !pactClick) { outcome.Cancelled = true; return outcome; }
                    if (pr2.Status == PromptStatus.OK)
                        spots = lay(pr2.Value.TransformBy(ed.CurrentUserCoordinateSystem));
                    // spots is still null when PAct arrives before the cursor ever moved, and the
                    // run then counts as cancelled.
                    if (spots == null || spots.Count == 0) { outcome.Cancelled = true; return outcome; }
                    ghost.Clear();
                    // Every piece of one tree run shares a fresh run id.
                    outcome.Placed = InsertSpots(doc, pr, t, spots, PieceTag.NewRunId(), v.Wire);
                    ghost.Clearance.Placed(spots.Select(s => s.P).ToList());
                    ed.WriteMessage("\n" + Brand.LinePrefix + " At Each Tree · {0} × {1}, {2} from each trunk, aimed at it.\n",
                        outcome.Placed, pr.Disp, PieceReadout.Len(v.TrunkMm, pr.Unit));
                    return outcome;
                }
                finally
                {
                    v.Changed -= changed;
                    if (mon != null) { try { ed.PointMonitor -= mon; } catch { } }
                    ghost.Clear();
                    ghost.Clearance.Done();
                }
            }
            finally
            {
                // Unhighlights every marked tree whether the run placed, cancelled or handed back
                // a keyword.
                Mark(db, marked, false);
            }
        }

        /// <summary>
        /// Adds each unpicked block in the current space whose block id, read by
        /// HatchPlacer.TryReadBlockId, matches that of a marked tree. If no marked tree yields an
        /// id, the space is not scanned. Erased entries, placed pieces and handles already held are
        /// skipped, so repeating Similar adds nothing twice.
        /// </summary>
        private static void AddSimilar(Database db, List<KeyValuePair<string, Point3d>> trees, List<ObjectId> marked)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var fileIds = new HashSet<string>();
                foreach (var id in marked)
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                    if (HatchPlacer.TryReadBlockId(e, out var fid)) fileIds.Add(fid);
                }
                if (fileIds.Count > 0)
                {
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    foreach (ObjectId id in space)
                    {
                        if (id.IsErased) continue;
                        if (!(tr.GetObject(id, OpenMode.ForRead) is BlockReference b)) continue;
                        if (PieceTag.Read(b) != null) continue;
                        if (!HatchPlacer.TryReadBlockId(b, out var fid) || !fileIds.Contains(fid)) continue;
                        var h = b.Handle.ToString();
                        if (trees.Any(x => x.Key == h)) continue;
                        trees.Add(new KeyValuePair<string, Point3d>(h, b.Position));
                        marked.Add(id);
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Turns highlighting on or off for the ids given; ids that are not entities are skipped,
        /// and any failure is swallowed so highlighting cannot end a placing run.
        /// </summary>
        private static void Mark(Database db, List<ObjectId> ids, bool on)
        {
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var id in ids)
                    {
                        if (!(tr.GetObject(id, OpenMode.ForRead) is Entity e)) continue;
                        if (on) e.Highlight(); else e.Unhighlight();
                    }
                    tr.Commit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Store the piece's own direction and, for a piece with a host, the host's handle and its distance.
        /// Written only for a piece that is faced or hosted.
        /// </summary>
        internal static void StampOwn(Database db, Transaction tr, BlockReference bref, PieceSpot s)
        {
            // Nothing is written when the piece is neither faced nor hosted.
            if (bref == null || s == null) return;
            if (!s.WriteFacing && string.IsNullOrEmpty(s.HostHandle)) return;
            try
            {
                // If the block's existing tags cannot be read, nothing is written.
                if (!SizePieces.ReadTags(bref, out var w, out var font, out var tags)) return;
                // The facing is normalised by RunStations.Norm before it is formatted into the FA:
                // tag.
                if (s.WriteFacing) tags = SizeStamp.WithTag(tags, "FA:", SizeStamp.Num(RunStations.Norm(s.FacingDeg)));
                if (!string.IsNullOrEmpty(s.HostHandle))
                {
                    tags = SizeStamp.WithTag(tags, "HO:", s.HostHandle);
                    // The host distance is clamped at zero, so a negative HostMm is stored as 0.
                    tags = SizeStamp.WithTag(tags, "OF:", SizeStamp.Num(Math.Max(0, s.HostMm)));
                }
                SizePieces.WriteTags(db, tr, bref, w, font, tags);
            }
            catch (System.Exception ex)
            {
                // A failure is noted and not rethrown, so the block already inserted stays without
                // these tags.
                Fault.Note("BlockPlacer.StampOwn — a piece's FA:/HO: tags were not written (its LS_PIECE record stands)", ex);
            }
        }

        /// <summary>
        /// Manual pieces, one click each: faced toward the nearest edge, turned by a second click, or turned
        /// as the last one.
        /// </summary>
        private static PlacingOutcome PanelPieceFaced(Document doc, WayPane panel, PlacingType t, Prepared pr)
        {
            var outcome = new PlacingOutcome();
            var ed = doc.Editor;
            var db = doc.Database;
            _ = t.Piece;
            var v = panel.PieceV;
            // One run id for every piece this loop inserts.
            string runId = PieceTag.NewRunId();
            double ucs = UcsDeg(ed);
            double mmPerU = FurnitureShapes.MmPer(pr.Unit);
            // A zero, negative or NaN unit size falls back to 1, keeping the divisions below
            // finite.
            if (!(mmPerU > 0)) mmPerU = 1;
            bool nearest = v.Faces == PieceFaces.NearestEdge;
            // Edges are looked for within 3000 mm converted to drawing units; with mmPerU of 1000
            // that is 3 units.
            NearestEdge edge = nearest ? EdgeRead.Read(db, 3000 / mmPerU) : null;
            double front = EdgeRead.FrontOf(db, pr.Btr, pr.Scale, false);
            // Base bearing a quarter turn behind the UCS angle; extra is the turn added on top of
            // it and carries from piece to piece.
            double g = RunStations.Norm(ucs - 90);
            double extra = 0;
            panel.SetCount(0);
            panel.SetReadout(nearest
                ? "Click to place one: it faces the nearest edge within " + MadeUnits.SaidIn(3000, pr.Unit) +
                  ". Space turns it 90°, Tab flips it."
                : (panel.TurnEachNow
                    ? "Click where it stands, then click the way it faces (Enter keeps it as drawn)."
                    : "Click to place one: one click each, turned as the last one (Turn Each is off)." +
                      " Space turns it 90°, Tab flips it."));
            panel.SetFoot("Click to Place One · Esc Ends", false);
            Focus();
            var keepClear = PlacingKeepClear.For(doc, panel, t, pr);
            while (true)
            {
                PromptResult dragRes;
                EdgeFace face;
                double elev;
                // The zone and clash ghosts are made for each drag and disposed as soon as it
                // ends.
                using (var zone = SiteUse.ZoneGhost.For(t, mmPerU))
                using (var red = new ClashGhost(keepClear))
                {
                    // The dragged block starts at the origin, turned to g + extra so it opens as
                    // the last piece was left; it is disposed when the drag ends.
                    var tmp = new BlockReference(Point3d.Origin, pr.Btr) { ScaleFactors = new Scale3d(pr.Scale) };
                    tmp.Rotation = RunStations.RotationFor(g + extra, false) * Math.PI / 180;
                    using (var br = tmp)
                    {
                        if (!pr.Layer.IsNull) br.LayerId = pr.Layer;
                        var jig = new EdgeJig(br, pr.Disp, edge, v.SetBackMm / mmPerU, front, extra, g);
                        jig.GhostMoved = gb =>
                        {
                            if (zone != null) zone.At(gb);      // its service zone, where it stands now
                            red.At(gb.Position);
                        };
                        string lastLive = null;
                        // Acts only in nearest-edge mode, and rewrites the readout only when the
                        // live text changes, not on every mouse move.
                        jig.Moved = ef =>
                        {
                            if (!nearest) return;
                            var live = NearestEdge.LiveWords(ef, mmPerU, pr.Unit);
                            if (live == lastLive) return;
                            lastLive = live;
                            try
                            {
                                panel.SetReadout(live +
                                    (outcome.Placed > 0
                                        ? "\n" + outcome.Placed + " placed in this run · one Ctrl+Z takes them all back."
                                        : ""));
                            }
                            catch { }
                        };
                        // Only a setback change reaches the jig; other panel changes are ignored
                        // during the drag.
                        Action<string> changed = what => { if (what == "setback") jig.SetBack(v.SetBackMm / mmPerU); };
                        Action<double> turn = deg => { jig.Turn(deg); GhostGrowth.Nudge(); };
                        v.Changed += changed;
                        panel.TurnAsked += turn;
                        try
                        {
                            // Key turns and panel turn requests both go through jig.Turn while the
                            // drag is open.
                            using (new TurnKeys(panel, () => jig.Turn(180), () => jig.Turn(90), true))
                                dragRes = ed.Drag(jig);
                        }
                        finally
                        {
                            panel.TurnAsked -= turn;
                            v.Changed -= changed;
                        }
                        // The turn left on this ghost becomes the starting turn for the next
                        // piece.
                        extra = jig.Extra;
                        // With no edge face the piece faces g + extra; X and Y are taken from the
                        // block's final position either way.
                        face = jig.Face ?? new EdgeFace { X = br.Position.X, Y = br.Position.Y, FacingDeg = g + extra };
                        face.X = br.Position.X;
                        face.Y = br.Position.Y;
                        elev = br.Position.Z;
                    }
                }
                if (dragRes.Status == PromptStatus.Keyword)
                {
                    if (dragRes.StringResult == "PAct")
                    {
                        outcome.Acted = true;      // the action verb: End for manual pieces
                        return outcome;            // the caller holds the session
                    }
                    outcome.Keyword = dragRes.StringResult;
                    return outcome;
                }
                // Esc ends the run and counts as cancelled only when nothing was placed, so
                // earlier pieces stand.
                if (dragRes.Status != PromptStatus.OK)
                {
                    outcome.Cancelled = outcome.Placed == 0;
                    return outcome;
                }
                var placePoint = new Point3d(face.X, face.Y, elev);
                double bearing = face.FacingDeg;
                // Marks a direction worth storing: an edge was found here, or a second click sets
                // one below.
                bool faced = nearest && face.Faced;
                // A second click sets this piece's direction: where the panel asks for it, or where a
                // nearest-edge click found no edge.
                if ((!nearest && PlaceTurn.PieceTurns(true, v.Faces, panel.TurnEachNow))
                    || (nearest && !face.Faced))
                {
                    using (var zone2 = SiteUse.ZoneGhost.For(t, mmPerU))
                    {
                        var again = new BlockReference(placePoint, pr.Btr) { ScaleFactors = new Scale3d(pr.Scale) };
                        again.Rotation = RunStations.RotationFor(bearing, false) * Math.PI / 180;
                        using (var br2 = again)
                        {
                            if (!pr.Layer.IsNull) br2.LayerId = pr.Layer;
                            if (nearest)
                            {
                                try
                                {
                                    panel.SetReadout(NearestEdge.LiveWords(face, mmPerU, pr.Unit) +
                                                     ": click the way it faces (Enter keeps it as drawn).", true);
                                }
                                catch { }
                            }
                            // The second drag pivots on placePoint and starts at the current
                            // bearing.
                            var turnJig = new FaceJig(br2, placePoint, pr.Disp, bearing, false) { BaseUcs = UcsBase(ed, placePoint) };
                            if (zone2 != null) turnJig.GhostMoved = zone2.At;
                            var second = ed.Drag(turnJig);
                            if (second.Status == PromptStatus.Keyword)
                            {
                                if (second.StringResult != "PAct")
                                {
                                    outcome.Keyword = second.StringResult;
                                    return outcome;
                                }
                                // PAct places this piece with the facing AfterTurn gives and ends
                                // the run; facing is stored when faced or when it differs from
                                // bearing by more than 1e-6 degrees.
                                double turned = PlaceTurn.AfterTurn(false, true, turnJig.FacingDeg, bearing);
                                outcome.Placed += InsertSpots(doc, pr, t, new[] { new PieceSpot { P = placePoint, FacingDeg = turned,
                                    WriteFacing = faced || Math.Abs(RunStations.Turn(bearing, turned)) > 1e-6 } }, runId, WireKind.Off);
                                keepClear.Placed(new[] { placePoint });
                                return outcome;
                            }
                            // Cancel drops this piece unplaced and ends the run.
                            if (second.Status == PromptStatus.Cancel)
                            {
                                outcome.Cancelled = outcome.Placed == 0;
                                return outcome;
                            }
                            // Only an actual click sets the bearing; Enter or any other answer
                            // keeps it as drawn.
                            if (second.Status == PromptStatus.OK && turnJig.Clicked)
                            {
                                bearing = turnJig.FacingDeg;
                                faced = true;
                            }
                        }
                    }
                    // The next piece starts turned as this one, unless it faces the nearest edge.
                    if (!nearest) extra = RunStations.Norm(bearing - g);
                }
                // Facing is written only when faced. Outside nearest-edge mode, with g 0 and a
                // clicked bearing of 135, extra became 135 so the next ghost opens turned 135°.
                outcome.Placed += InsertSpots(doc, pr, t, new[] { new PieceSpot { P = placePoint, FacingDeg = RunStations.Norm(bearing), WriteFacing = faced } }, runId, WireKind.Off);
                panel.SetCount(outcome.Placed);
                panel.SetReadout(outcome.Placed + " placed in this run · one Ctrl+Z takes them all back.");
                keepClear.Placed(new[] { placePoint });
                // When the keep-clear check flags anything, its line is added beneath the count.
                if (keepClear.Highlighted > 0)
                    panel.SetReadout(outcome.Placed + " placed in this run · one Ctrl+Z takes them all back.\n" +
                        keepClear.PlaceLine(), true);
            }
        }
    }
}
