/*
 * Runs an interactive AutoCAD command that lays a row of pieces along a picked path, optionally on
 * a second edge, and can add bins beside them. It picks the path and, for multi-side runs, an
 * optional other edge, then builds a live ghost from the panel's values. A point monitor and the
 * panel's Changed event both feed one relay closure that recomputes stations, ghosts and readout
 * text. On a click, the Full keyword or the panel's action keyword, the last relay's spots are
 * inserted in one transaction. Pieces, bins and the run's rule are written to a run record in that
 * same transaction. A finally block undoes every subscription, ghost and system-variable change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Types;
using LandscapeSuite.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        // ── Along a line/edge ─────────────────────────────────────────────
        internal static PlacingOutcome PanelPieceAlong(Document doc, WayPane panel, PlacingType t, Prepared pr)
        {
            PlacingOutcome o = new PlacingOutcome();
            Editor ed = doc.Editor;
            PieceValues v = panel.PieceV;
            // The count, foot and readout are reset before any pick so the panel never shows a
            // previous run's figures while the path is being chosen.
            panel.SetCount(0);
            panel.SetFoot("Click the Path · Esc Ends", false);
            panel.SetReadout("Click the path: a line, a polyline or an arc.", false,
                t.Piece.IsLight ? t.Piece.BeamWords(pr.Unit) : null);
            Focus();
            // The other edge, kept so the record can say where the second line
            // is.
            ObjectId otherId = ObjectId.Null;
            // guideId is the picked path's object id, written into the run record later so the run
            // can be tied back to its guide.
            ObjectId guideId;
            Curve c = PickCurve(doc, "Along a Path · " + pr.Disp
                                     + " — select the path (line / polyline / arc): ", false, o, out guideId);
            // A failed or cancelled pick returns the outcome as PickCurve left it; nothing else
            // has been set up yet, so there is nothing to undo.
            if (c == null) return o;
            // unitMm is millimetres per drawing unit: every panel value in mm is divided by it.
            // For example, with unitMm of 1000, a 300 mm pool becomes 0.3 drawing units.
            double unitMm = FurnitureShapes.MmPer(pr.Unit);
            double ucs = UcsDeg(ed);
            // The walk: a RunPath, so a straight edge, a poly or an arc all
            // walk the same.
            RunGeometry geo = new RunGeometry { Edge = PathOf(c) };
            // Every ground point of the walk sits at the height of the path's
            // start.
            double z = 0;
            // If the curve's start point cannot be read, z silently stays 0 and the run is laid
            // flat at zero height.
            try { z = c.StartPoint.Z; } catch { }
            // A missing or near-zero-length walk is refused here, before any handler is attached,
            // so only the picked curve needs disposing.
            if (geo.Edge == null || geo.Edge.Length < 1e-9)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " That path has no length.\n");
                o.Cancelled = true;
                try { c.Dispose(); } catch { }
                return o;
            }
            // Going down more than one side, an other edge may be picked:
            // Enter means both sides of THIS line.
            if (v.Sides != RunSides.One)
            {
                panel.SetFoot("Click the Other Edge · Enter: Both Sides", false);
                panel.SetReadout(
                    "Sides " + (v.Sides == RunSides.Both ? "Both" : "Staggered")
                    + ": click the walk's other edge. Enter: both sides of the line you clicked.",
                    false, null);
                string kw;
                ObjectId oid;
                // This overload returns the keyword separately. A keyword that is null means the
                // pick failed, while an empty one means no keyword was given.
                Curve o2 = PickCurve(ed, "\n" + Brand.LinePrefix
                                         + " Click the other edge <Enter: both sides of this line>: ",
                                     true, out kw, out oid);
                if (kw != null && kw.Length > 0)
                {
                    // The panel's action keyword ends the command as a cancel at this stage. Any
                    // other keyword is handed back to the caller, after the path curve is
                    // disposed.
                    if (kw == "PAct") o.Cancelled = true; else o.Keyword = kw;
                    try { c.Dispose(); } catch { }
                    return o;
                }
                // The only way past this point without a second curve is an empty, non-null
                // keyword. In that case geo.Other stays unset and the layout works from the first
                // line alone.
                if (o2 == null && kw == null) { o.Cancelled = true; try { c.Dispose(); } catch { } return o; }
                if (o2 != null)
                {
                    // The other edge is copied into the walk geometry, so its curve can be
                    // disposed straight away. Only its id is kept for the record.
                    geo.Other = PathOf(o2);
                    otherId = oid;
                    try { o2.Dispose(); } catch { }
                }
            }
            // What the last pass laid, kept so the run that is placed is the
            // one drawn.
            Dictionary<int, double> turn = new Dictionary<int, double>(); // per station's own turn, Space/Tab
            // lastCount starts at -1 so the first relay always counts as a change and clears any
            // turns.
            int lastCount = -1, lastStations = -1;
            List<RunPiece> lastPieces = new List<RunPiece>();
            double lastSpan = 0;
            bool lastFull = true;
            // Where the cursor last stood, from the point monitor: the run
            // reaches up to that station, never past the end of the path.
            Point3d? cursor = null;
            // full is set only after the final prompt, and it freezes the run at the whole path
            // length.
            bool full = false;
            RunLines lines = null;
            List<PieceSpot> spots = new List<PieceSpot>();
            PieceGhost ghost = new PieceGhost(pr, t)
            {
                Clearance = PlacingKeepClear.For(doc, panel, t, pr),
            };
            // The gesture hold; relay() is the one that recounts when it steps.
            GhostGrowth grow = new GhostGrowth(false);
            // The ghost reads the growth factor lazily through this delegate, so each draw uses
            // the current stage of the gesture hold.
            ghost.Grow = () => grow.Factor(t);

            // The bins lay beside the pieces unless the piece is a light or
            // itself a bin. The bin's own block comes from the project's types,
            // by the key the panel carries, and is re-asked whenever that key
            // changes. A bin that cannot be drawn leaves the reason for the
            // readout.
            bool binsOffered = !t.Piece.IsLight && !RunBins.IsBinShelf(t.Piece.Shelf);
            bool plusX = FrontPlusX(t);
            PlacingType binT = null;
            Prepared binPr = null;
            string binFor = null, binWhy = null;
            double binReachU = 0;
            bool binPlusX = false;
            PieceGhost binGhost = null;
            List<PieceSpot> binSpots = new List<PieceSpot>();
            List<RunPiece> binPieces = new List<RunPiece>();
            // binReady caches on the key it last prepared. An unchanged key returns the cached
            // answer without work, while a changed key clears the old bin type, reach and ghost
            // before resolving the new one. An empty key, which is what binsOffered false
            // produces, always answers false.
            Func<bool> binReady = () =>
            {
                string key = binsOffered ? (v.BinKey ?? "") : "";
                if (key == binFor) return binPr != null;
                binFor = key; binT = null; binPr = null; binWhy = null; binReachU = 0;
                if (binGhost != null) { binGhost.Clear(); binGhost = null; }
                if (key.Length == 0) return false;
                try
                {
                    // The bin type is looked up by key in the panel's type list, then passed
                    // through the optional resolver. If the resolver returns null, the unresolved
                    // type is kept.
                    PlacingType bt = (panel.TypeList ?? new List<PlacingType>()).FirstOrDefault(x => x != null && x.Key == key);
                    if (bt != null && PlacingRun.Resolve != null) bt = PlacingRun.Resolve(bt) ?? bt;
                    if (bt == null) binWhy = "the bin picked is not in this project";
                    else if (bt.SymDef == null || bt.Piece == null) binWhy = bt.Title + " has no block yet";
                    else
                    {
                        Prepared bp = Prepare(doc, bt, pr.Unit);
                        // The bin's reach is measured against a 300 mm allowance converted to
                        // drawing units. A reach that is zero, negative or NaN fails the !(reach >
                        // 0) test and leaves a reason instead.
                        double reach = bp == null ? 0 : BinReachU(pr, bp, 300 / unitMm);
                        if (bp == null) binWhy = bt.Title + " could not be drawn";
                        else if (!(reach > 0)) binWhy = "the bench or the bin has no linework to measure";
                        else
                        {
                            binT = bt; binPr = bp; binReachU = reach; binPlusX = FrontPlusX(bt);
                            binGhost = new PieceGhost(bp, bt);
                        }
                    }
                }
                catch (Exception ex) { Fault.Note("PanelPieceAlong — the bin was not prepared", ex); binWhy = "the bin could not be drawn"; }
                return binPr != null;
            };

            // What one piece provides, for the readout.
            Provides.Provision prov = new Provides.Provision { Per = t.Piece.ProvidesPer, Word = t.Piece.ProvidesWord ?? "" };
            // One relay: the cursor sets the side and the span; the panel is
            // the values.
            Action<bool> relay = force =>
            {
                double poolMm = panel.PoolMm;
                double poolU = poolMm / unitMm;
                // The side of the edge the cursor is on sets the run's side.
                if (!full && cursor.HasValue)
                {
                    double along0; int side;
                    try
                    {
                        geo.Edge.Project(cursor.Value.X, cursor.Value.Y, out along0, out side);
                        if (side != 0) geo.Side = side;
                    }
                    catch { }
                }
                // The previous lines object is passed back in, so the layout can be reused between
                // relays.
                lines = RunLayout.LinesFor(geo, false, v.Sides, v.EdgeOffsetMm / unitMm, 1, 0, false,
                                           lines);
                RunPath out1 = lines.SetOut;
                bool twoEdges = lines.TwoEdges;
                double total = out1.Length, span = total;
                if (!full && cursor.HasValue)
                {
                    try
                    {
                        double along; int side;
                        // The span is the cursor's projection onto the set-out line, clamped to
                        // the path. For example, with a total of 20 units, a projection of 25
                        // gives 20 and a projection of -3 gives 0.
                        span = Math.Max(0.0, Math.Min(total, out1.Project(cursor.Value.X, cursor.Value.Y, out along, out side)));
                    }
                    catch { span = total; }
                }
                double defSp = v.SpacingMm / unitMm;
                StartEnd ends = v.Ends;
                if (v.ByCount)
                {
                    // Both ends of the walk taken: the spacing is simply
                    // whatever divides the length into the asked number.
                    ends = StartEnd.FitEnds;
                    double s = RunLayout.CountSpacing(span, v.CountN, false);
                    if (s > 0)
                    {
                        // In count mode the computed spacing replaces the panel's spacing. The
                        // panel is updated only when it differs by more than 1e-6 mm, and the ends
                        // are forced to FitEnds.
                        defSp = s;
                        if (Math.Abs(s * unitMm - v.SpacingMm) > 1e-6)
                        {
                            v.Follow(s * unitMm);
                            panel.ShowPieceSpacing();
                        }
                    }
                }
                List<double> stations = RunStations.Along(span, defSp, ends, poolU, v.FirstAtMm / unitMm);
                // A run asked to provide for a number is capped at the pieces
                // that provide it. A counted run does not ask: both ends were
                // taken, the spacing made exactly the count asked.
                bool needsFor = v.ForN > 0 && prov.Any && !v.ByCount;
                int providedNow = needsFor
                    ? Provides.PiecesFor(v.ForN, prov.Per) : 0;
                if (needsFor) stations = new PieceRule { ForN = v.ForN, PerPiece = prov.Per }
                    .Capped(stations, lines.Lines.Count);
                // ndx is filled by OnLines and then read by LostWords to report pieces skipped on
                // each line.
                int[] ndx = new int[lines.Lines.Count];
                List<RunPiece> recPieces = RunLayout.OnLines(lines, stations,
                    out1.Closed && span >= total - 1e-9 * Math.Max(1, total), out int skipped, ndx);
                // Kept for the record.
                lastPieces = recPieces;
                lastSpan = span;
                // The tolerance scales with length but never drops below 1e-9. A 50-unit path
                // allows a shortfall of 5e-8, while a 0.5-unit path still allows 1e-9.
                lastFull = span >= total - 1e-9 * Math.Max(1, total);
                // Turns are keyed by piece index, so they are dropped whenever the piece count
                // changes. Otherwise a turn would move onto a different piece.
                if (recPieces.Count != lastCount) { turn.Clear(); lastCount = recPieces.Count; }
                lastStations = stations.Count;
                // The panel reports the ends the station pass settled.
                if (stations.Count > 0)
                    panel.SayEnds(stations.Count, (stations.Count > 1 ? stations[1] - stations[0] : defSp) * unitMm,
                                  stations[0] * unitMm, (span - stations[stations.Count - 1]) * unitMm, 0, 0, false,
                                  lines.Lines.Count);

                spots = new List<PieceSpot>();
                for (int index = 0; index < recPieces.Count; index++)
                {
                    RunPiece ps = recPieces[index];
                    // Each piece's facing comes from the rule, plus any turn held for its index,
                    // and is then normalised.
                    double facing = FacingOf(t, v, ps.AngleDeg, ps.Side, ucs)
                                    + (turn.TryGetValue(index, out double dt) ? dt : 0);
                    spots.Add(new PieceSpot
                    {
                        P = new Point3d(ps.X, ps.Y, z),
                        FacingDeg = RunStations.Norm(facing),
                        D = ps.Chainage,
                    });
                }
                // Dark stretches are drawn only when there is a pool. Half the pool is passed as
                // the reach on each side of a station.
                List<List<Point3d>> dark = poolU > 0
                    ? DarkRunsOn(out1, RunStations.Dark(stations, poolU / 2, span, false), z) : null;
                ghost.Draw(spots, dark, t.Piece.IsLight ? v.Wire : WireKind.Off, force, poolU / 2);
                string words = PieceReadout.Along(
                    t.Piece,
                    stations.Select(s => s * unitMm).ToList(),
                    span * unitMm,
                    ends,
                    poolMm,
                    t.Code,
                    pr.Unit,
                    out bool tight);
                if (v.Sides != RunSides.One || v.EdgeOffsetMm > 0)
                    words += "\n" + PieceReadout.Sides(v.Sides, v.EdgeOffsetMm, twoEdges, recPieces.Count, pr.Unit);
                if (v.ByCount) words += "\nCount " + v.CountN + ", both ends taken: the spacing follows the length";
                string sc = RunLayout.LostWords(lines, 1, v.Sides, skipped, pr.Unit, ndx);
                // Any lost-piece text marks the readout as tight.
                if (sc.Length > 0) { words += "\n" + sc; tight = true; }
                string capped = GhostDots.Say(ghost.Shown, ghost.Dots, spots.Count);
                // The ghost may show only some spots and stand in dots for others. The readout
                // turns tight only when shown spots plus dots still fall short of the spot count.
                if (capped.Length > 0) { words += "\n" + capped; if (ghost.Shown + ghost.Dots < spots.Count) tight = true; }
                if (t.Piece.HasFront && v.Facing == Facing.FacePath)
                    words += "\nFacing the side the cursor is on · Tab flips one, Space turns it 90°";
                if (needsFor)
                {
                    words += "\n" + Provides.RunWords(v.ForN, prov, providedNow, recPieces.Count, pr.Disp,
                        FurnitureShapes.Show(1500, pr.Unit));
                    // Falling short of the pieces the target calls for marks the readout as tight.
                    if (recPieces.Count < providedNow) tight = true;
                }
                // Bins: the spots the placing pass writes, by way of RunBins.For.
                binSpots = new List<PieceSpot>(); binPieces = new List<RunPiece>();
                if (binReady())
                {
                    List<RunPiece> beside = new List<RunPiece>();
                    for (int i = 0; i < recPieces.Count && i < spots.Count; i++)
                    {
                        RunPiece ps = recPieces[i];
                        // Each bin host copies its piece's record but takes its position from the
                        // spot. Its rotation is derived from the spot's final facing, so manual
                        // turns carry over to the bins.
                        beside.Add(new RunPiece
                        {
                            X = spots[i].P.X, Y = spots[i].P.Y, Side = ps.Side, Row = ps.Row,
                            Station = ps.Station, Chainage = ps.Chainage, AngleDeg = ps.AngleDeg,
                            Mid = ps.Mid,
                            RotDeg = RunStations.RotationFor(spots[i].FacingDeg, plusX),
                        });
                    }
                    binPieces = RunBins.For(beside, v.BinEvery, binReachU, plusX, binPlusX);
                    foreach (RunPiece bp in binPieces)
                        binSpots.Add(new PieceSpot
                        {
                            P = new Point3d(bp.X, bp.Y, z),
                            FacingDeg = RunBins.FacingOfRotation(bp.RotDeg, binPlusX),
                            D = bp.Chainage,
                        });
                    binGhost.Draw(binSpots, null, WireKind.Off, force, 0);
                    string bw = RunBins.Words(binSpots.Count, binPr.Disp, v.BinEvery,
                                              FurnitureShapes.Show(300, pr.Unit));
                    if (bw.Length > 0) words += "\n" + bw;
                }
                else if (binsOffered && !string.IsNullOrEmpty(v.BinKey) && binWhy != null)
                {
                    words += "\nWith a bin: " + binWhy + ": no bins laid";
                    tight = true;
                }

                panel.SetCount(spots.Count);
                panel.SetReadout(words, tight, grow.Stage > 0 ? grow.Words(t, pr.Unit) : null);
            };
            // Each step of the gesture hold forces a full relay. Errors are only noted, so a
            // failed redraw does not end the command.
            grow.Stepped = () => { try { relay(true); } catch (Exception ex) { Fault.Note("PanelPieceAlong — the ghost did not grow", ex); } };
            // The pool, the count, the interval, the beam — when any of them
            // moves, the ghost follows; the picked line never does.
            Action<string> sync = what =>
            {
                try
                {
                    // When switching into count mode, the count is taken from the last relay's
                    // station count, provided it had at least two stations.
                    if (what == "bymode" && v.ByCount && lastStations >= 2) v.FollowCount(lastStations);
                    if (what == "ends" || what == "overlap" || what == "spacing") panel.ShowPieceSpacing();
                    relay(true);
                }
                catch (Exception ex) { Fault.Note("PanelPieceAlong — the panel's value did not reach the ghost", ex); }
            };
            PointMonitorEventHandler mon = (s, e) =>
            {
                // Each cursor move records the computed point and relays without forcing. Any
                // error is swallowed so the monitor never breaks the prompt.
                try { cursor = e.Context.ComputedPoint; relay(false); } catch { }
            };
            // The piece nearest the cursor turns on its own, kept per station.
            Action turnAt, flipAt;
            // turnAt adds 180° and flipAt adds 90° to the piece nearest the cursor. The values
            // accumulate per index until the piece count changes.
            turnAt = () =>
            {
                int k = Nearest(spots, cursor);
                if (k >= 0) { turn[k] = (turn.TryGetValue(k, out double d) ? d : 0) + 180; relay(true); }
            };
            flipAt = () =>
            {
                int k = Nearest(spots, cursor);
                if (k >= 0) { turn[k] = (turn.TryGetValue(k, out double d) ? d : 0) + 90; relay(true); }
            };
            // Dynamic Input is off while the run is picked, and put back after.
            object savedDyn = null;
            // DYNMODE is read before the try block. If it cannot be read, it is neither changed
            // nor restored.
            try { savedDyn = Application.GetSystemVariable("DYNMODE"); } catch { }
            // Both handlers are attached before the try, and the finally block detaches them
            // whatever path the command takes.
            v.Changed += sync;
            ed.PointMonitor += mon;
            try
            {
                if (savedDyn != null) { try { Application.SetSystemVariable("DYNMODE", 0); } catch { } }
                // The first relay is forced so the ghost appears before the cursor moves, using
                // only the picked side.
                relay(true);  // armed with the dash already there
                panel.SetFoot(PlacingFoot.MoveToFit(spots.Count), false);
                Focus();
                PromptPointOptions ptO = new PromptPointOptions("");
                ptO.SetMessageAndKeywords("\n" + Brand.LinePrefix + " Move to fit, click to place the run, "
                    + "or [Full] path (the values are in the panel · Esc cancels): ", "Full");
                Quiet(ptO.Keywords);
                PromptPointResult pr2;
                // The turn keys are live only for the duration of the point prompt and are
                // released by the using block.
                using (new TurnKeys(panel, turnAt, flipAt, t.Piece.HasFront))
                    pr2 = ed.GetPoint(ptO);
                ed.PointMonitor -= mon;
                // mon is nulled so the finally block does not detach the handler a second time.
                mon = null;
                bool act = pr2.Status == PromptStatus.Keyword && pr2.StringResult == "PAct";   // the panel's own action places too
                full = pr2.Status == PromptStatus.Keyword && pr2.StringResult == "Full";
                // Other keywords are handed back to the caller. Anything besides a picked point,
                // Full or the action keyword counts as a cancel.
                if (pr2.Status == PromptStatus.Keyword && !full && !act) { o.Keyword = pr2.StringResult; return o; }
                if (pr2.Status != PromptStatus.OK && !full && !act) { o.Cancelled = true; return o; }       // Enter or Esc
                // With full now set, this relay ignores the cursor, so the span becomes the whole
                // path and the side stays as it was last set.
                if (full) relay(false);
                // The spots and bin lists are copied before the ghosts are cleared. Placement then
                // uses exactly the state the last relay drew.
                List<PieceSpot> keep = new List<PieceSpot>(spots);
                List<PieceSpot> binPts = binPr != null ? new List<PieceSpot>(binSpots) : new List<PieceSpot>();
                List<RunPiece> binRec = binPr != null ? new List<RunPiece>(binPieces) : new List<RunPiece>();
                ghost.Clear();
                if (binGhost != null) binGhost.Clear();
                if (keep.Count == 0) { o.Cancelled = true; return o; }
                string runId = PieceTag.NewRunId();
                // The rule, kept with the run. SpanMm is the run at this pick,
                // -1 for the full path.
                PieceRule kept = PieceRule.Of(v, t.Piece, panel.PoolMm, ucs,
                    lastFull ? -1 : lastSpan * unitMm);
                // The rule's UCS, by the name the workspace carries now.
                kept.UcsName = UcsKeep.NameNow(Application.DocumentManager.MdiActiveDocument);
                // The piece records are kept only when they match the spots one for one. Otherwise
                // an empty list is used and no piece records are written.
                List<RunPiece> recPieces = lastPieces.Count == keep.Count ? lastPieces : new List<RunPiece>();
                foreach (RunPiece p in recPieces) p.RotDeg = kept.RotationAt(p.AngleDeg, p.Side);
                // The bins travel with the run's record.
                bool withBins = binPts.Count > 0 && binT != null && recPieces.Count > 0;
                // BinEvery is zeroed when no bins go with the run, so the record does not claim
                // bins it lacks.
                if (withBins) { kept.BinReachMm = binReachU * unitMm; kept.BinPlusX = binPlusX; kept.BinEvery = v.BinEvery; }
                else kept.BinEvery = 0;
                int binsPlaced = 0;
                // The callback runs inside the insert's transaction, with the handles of the
                // pieces just placed, so bins and the run record commit together with the pieces.
                o.Placed = InsertSpots(doc, pr, t, keep, runId, t.Piece.IsLight ? v.Wire : WireKind.Off,
                    (db, tr, handles) =>
                {
                    List<RunPiece> pcRec = new List<RunPiece>(recPieces);
                    List<string> pcHandles = new List<string>(handles);
                    List<string> pcLegs = null;
                    if (binPts.Count > 0 && binPr != null)
                    {
                        BlockTableRecord curSpace = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true);
                        List<string> binH = new List<string>();
                        binsPlaced = InsertIn(db, tr, curSpace, binPr, binT, binPts, runId, binH);
                        // Bin records and handles are joined to the run only when every bin got a
                        // handle. Otherwise the bins stay inserted, but the record's BinEvery is
                        // zeroed.
                        if (withBins && binH.Count == binRec.Count)
                        {
                            pcRec.AddRange(binRec);
                            pcHandles.AddRange(binH);
                            pcLegs = new List<string> { t.Key, binT.Key };
                        }
                        else kept.BinEvery = 0;
                    }
                    // The record is written with the combined pieces and handles, plus the legs
                    // when bins were joined. The path, other-edge ids and side are stored with it.
                    RunRecords.WriteKind(db, tr, runId, "piece", t, kept.ToText(), guideId, otherId,
                        geo.Side, unitMm, pcRec, pcHandles, pcLegs, null, 0);
                });
                List<Point3d> all = keep.Select(s => s.P).ToList();
                all.AddRange(binPts.Select(s => s.P));
                // Everything just placed, pieces and bins alike, is handed to the clearance
                // helper.
                ghost.Clearance.Placed(all);
                // Counted and provide-for runs report a spacing of 0, since their spacing comes
                // from the length rather than from the panel.
                o.SpacingMm = v.ByCount || v.ForN > 0 ? 0 : v.SpacingMm;
                ed.WriteMessage("\n" + Brand.LinePrefix + " Along a Path · {0} × {1} ({2}, {3}){4}{5}.\n",
                    o.Placed, pr.Disp, RunStations.Word(v.Ends), RunStations.Word(t.Piece.HasFront ? v.Facing : Facing.Along),
                    binsPlaced > 0 ? " · with " + binsPlaced + " × " + binPr.Disp + " beside every " + RunBins.Ordinal(v.BinEvery) + " and the last" : "",
                    v.ForN > 0 && prov.Any
                        ? " · providing " + Provides.Say(o.Placed * prov.Per, prov.Word)
                          + " of " + Provides.Say(v.ForN, prov.Word) + " asked"
                        : "");
                return o;
            }
            finally
            {
                // The cleanup runs in every case: it detaches the handlers, clears the ghosts,
                // finishes the clearance and growth, and restores DYNMODE. The path curve is
                // disposed last.
                v.Changed -= sync;
                if (mon != null) { try { ed.PointMonitor -= mon; } catch { } }
                ghost.Clear();
                ghost.Clearance.Done();
                grow.Dispose();
                if (binGhost != null) { try { binGhost.Clear(); } catch { } }
                if (savedDyn != null) { try { Application.SetSystemVariable("DYNMODE", savedDyn); } catch { } }
                try { c.Dispose(); } catch { }
            }
        }

        // A curve pick where the picked object's id is not wanted.
        private static Curve PickCurve(Document doc, string prompt, bool closed, PlacingOutcome o)
        {
            // This overload discards the picked object's id and forwards to the one that returns
            // it.
            ObjectId id;
            return PickCurve(doc, prompt, closed, o, out id);
        }
    }
}
