/*
 * Runs the panel's along-a-path placing session. It takes or picks the path and an optional second
 * edge, turns them into a RunGeometry, and lays the run out again through the shared lay closure
 * whenever the panel's values, the cursor, a growth step or a keyword changes something. The
 * closures share the last layout (res2), the edge lines it reuses (linesNow), the cursor, the
 * chosen side and the per-letter caches, so every redraw and the final insert see the same state.
 * Once any needed counting point is set, a click or the PAct keyword accepts the run. InsertRun
 * then adds every piece as a block reference, with one RunRecord, in a single transaction, and
 * InsertPiece writes each reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The along-a-path run started from the panel: pick the path (or take the one
    /// handed over), optionally the other edge, lay the run out as a ghost that follows
    /// the panel's values and the cursor, and insert every piece as its own block with
    /// the run's record.
    /// </summary>
    public static partial class BlockPlacer
    {
        /// <summary>
        /// This is the Windows key-down message number; tabWatch checks each pre-translated message
        /// against it before looking at the key.
        /// </summary>
        private const int WmKeyDown = 0x0100;

        /// <summary>
        /// The returned outcome carries a Keyword when a prompt returned one, Cancelled, or Placed
        /// with SpacingMm. Here t and pr are letter 0, the shown type, and v is edited in place as
        /// the run follows count, reach and side.
        /// </summary>
        internal static PlacingOutcome PanelRun(Document doc, WayPane panel,
            PlacingType t, Prepared pr, PathValues v)
        {
            PlacingOutcome res = new PlacingOutcome();
            Editor ed = doc.Editor;
            // The count and the ends read-out are reset before the path is picked, so the panel
            // shows no stale values meanwhile.
            panel.SetCount(0);
            panel.ForgetEnds();
            panel.SetFoot("Click the Path or the Walk's Edge", false);
            panel.SetReadout(
                "Click the path, or the walk's edge: a line, a polyline, an arc or a spline.",
                false, panel.PathExtra(v.SpacingMm));
            Focus();

            // THE PATH: one handed over by the host is taken with no click;
            // otherwise it is picked now
            ObjectId primary;
            string kw;
            Curve primaryCrv = null;
            ObjectId seededId;
            Point3d? primaryClick = null;
            // A seeded curve is cloned inside a short read transaction, so the working copy
            // outlives it and can be disposed without touching the drawing's entity. No click
            // point exists in this case, so pickNearEnd stays false.
            if (DropSeed.TakeCurve(out seededId))
            {
                primary = seededId;
                using (Transaction sTr = doc.Database.TransactionManager.StartTransaction())
                {
                    Curve live = sTr.GetObject(seededId, OpenMode.ForRead) as Curve;
                    // A failed clone leaves primaryCrv null, which cancels the run a few lines
                    // down.
                    if (live != null) { try { primaryCrv = live.Clone() as Curve; } catch { } }
                    sTr.Commit();
                }
            }
            else
            {
                primaryCrv = PickCurve(ed, "\n" + Brand.LinePrefix
                    + " Along a Path · " + pr.Disp + " — select the path or the walk's edge: ",
                    false, out kw, out primary, out Point3d pClick);
                // A keyword typed at this prompt leaves the run at once and is handed back to the
                // caller.
                if (kw != null && kw.Length > 0) { res.Keyword = kw; return res; }
                // The picked point is taken from UCS into WCS. If that fails, the click is dropped
                // and the run measures from the start end.
                try { primaryClick = pClick.TransformBy(ed.CurrentUserCoordinateSystem); }
                catch { primaryClick = null; }
            }
            if (primaryCrv == null) { res.Cancelled = true; return res; }
            RunGeometry geo = new RunGeometry();
            // PathOf turns the curve into the RunPath the layout works on. Only the start Z is
            // kept, so every piece is placed at that one height.
            geo.Edge = PathOf(primaryCrv);
            double z = 0.0;
            try { z = primaryCrv.StartPoint.Z; } catch { }
            // The curve copy is disposed as soon as its path and height are read; nothing later
            // uses it.
            try { primaryCrv.Dispose(); } catch { }
            // Paths shorter than 1e-9 units are refused, since every reach and spacing below is
            // measured along this length.
            if (geo.Edge == null || geo.Edge.Length < 1e-9)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " That path has no length.\n");
                res.Cancelled = true; return res;
            }
            // The half of an open path that was clicked decides which end the run
            // is measured from
            ObjectId secondary = ObjectId.Null;
            bool pickNearEnd = false;
            // For example, on an open path 40 units long, a click projecting 31 units along gives
            // pickNearEnd true, so cursor runs are measured from the far end. A click at 12 leaves
            // it false. On a closed path it stays false.
            if (primaryClick.HasValue && !geo.Edge.Closed)
            {
                double axV;
                int oiV;
                double useV = geo.Edge.Project(primaryClick.Value.X, primaryClick.Value.Y,
                    out axV, out oiV);
                pickNearEnd = useV > geo.Edge.Length / 2.0;
            }
            Curve secondaryCrv = null;
            // Both and Staggered need a second edge. A null curve with kw null cancels, and a
            // non-empty keyword goes back to the caller. Only a null curve with an empty keyword
            // goes on with geo.Other left null, so the clicked line serves as the centreline.
            if (v.Sides != RunSides.One)
            {
                panel.SetFoot("Click the Other Edge · Enter: Both Sides", false);
                panel.SetReadout("Sides " + (v.Sides == RunSides.Both ? "Both" : "Staggered")
                    + ": click the walk's other edge. Enter: both sides of the line you "
                    + "clicked (it is the centreline).", false, null);
                secondaryCrv = PickCurve(ed, "\n" + Brand.LinePrefix
                    + " Click the other edge <Enter: both sides of this line>: ",
                    true, out kw, out secondary);
                if (kw != null && kw.Length > 0) { res.Keyword = kw; return res; }
                if (secondaryCrv == null && kw == null) { res.Cancelled = true; return res; }
                if (secondaryCrv != null)
                {
                    geo.Other = PathOf(secondaryCrv);
                    try { secondaryCrv.Dispose(); } catch { }
                }
            }

            // PER-LETTER types: each letter is prepared once, when first needed;
            // letter 0 is the shown type, and a letter that cannot be prepared is
            // drawn as A and named in the read-out
            double mmPerU = pr.MPerU * 1000.0;
            Dictionary<int, Prepared> letterPr = new Dictionary<int, Prepared>();
            Dictionary<int, PlacingType> letterT = new Dictionary<int, PlacingType>();
            Dictionary<int, string> letterWhy = new Dictionary<int, string>();
            letterPr[0] = pr;
            letterT[0] = t;
            // This lazily resolves and prepares letter l. The result, null included, is cached in
            // letterPr, so a letter that failed is not tried again on later layouts. A missing
            // letter type or a missing SymDef records a reason in letterWhy, while an exception is
            // only noted through Fault and leaves no reason. Callers fall back to pr with ?? pr.
            Func<int, Prepared> prOf = delegate(int l)
            {
                Prepared lp;
                if (letterPr.TryGetValue(l, out lp)) { return lp; }
                lp = null;
                PlacingType lt = panel.LetterType(l);
                if (lt == null) { letterWhy[l] = ((char)('A' + l)) + " is not picked: drawn as A"; }
                else
                {
                    try
                    {
                        // When a resolver is installed it may replace the letter's type; a null
                        // from it keeps the panel's type.
                        PlacingType lr = PlacingRun.Resolve != null
                            ? (PlacingRun.Resolve(lt) ?? lt) : lt;
                        if (lr.SymDef == null)
                        {
                            letterWhy[l] = ((char)('A' + l)) + " (" + lr.Title
                                + ") has no symbol yet: drawn as A";
                        }
                        else { lp = Prepare(doc, lr, pr.Unit); letterT[l] = lr; }
                    }
                    catch (System.Exception ex)
                    { Fault.Note("PanelRun — letter " + l + " was not prepared", ex); }
                }
                letterPr[l] = lp;
                return lp;
            };

            // THE GHOST — the whole run, laid out as it will be placed
            RunGhost ghost = new RunGhost();
            // The same rotation is stored as the record's StartDeg and used for any piece whose
            // own rotation is NaN.
            ghost.RotDeg = WayStart(ed, "path");
            RunResult res2 = null;
            RunLines linesNow = null;
            bool countPointSet = false;
            // With no click, as with a seeded path, the cursor starts on the edge's first vertex
            // at the path's height.
            Point3d cursor = primaryClick.HasValue ? primaryClick.Value
                : new Point3d(geo.Edge.X(0), geo.Edge.Y(0), z);
            // This is a placeholder until lay() runs in ByCursor mode and stores a real signature;
            // the monitor compares against it only while ByCursor is on.
            long cursorSig = long.MinValue;

            // What is already standing, and the clearance each letter's piece asks for
            PlacingKeepClear clear = PlacingKeepClear.For(doc, panel, t, pr);
            // Each piece of the latest layout becomes a point at the path height; the list is
            // empty before the first layout.
            System.Func<List<Point3d>> spotsNow = delegate
            {
                return res2 != null ? res2.Pieces.Select(delegate(RunPiece p)
                    { return new Point3d(p.X, p.Y, z); }).ToList() : new List<Point3d>();
            };
            Dictionary<int, NewPiece> letterPiece = new Dictionary<int, NewPiece>();
            // Each letter's clearance piece is worked out once and cached. A letter with no
            // preparation or no resolved type uses the shown type's piece, matching the ?? pr
            // fallback used for drawing.
            Func<int, NewPiece> pieceOfLetter = delegate(int l)
            {
                NewPiece np;
                if (letterPiece.TryGetValue(l, out np)) { return np; }
                Prepared lp = prOf(l);
                PlacingType lt;
                np = lp != null && letterT.TryGetValue(l, out lt)
                    ? PlacingKeepClear.PieceOf(lt, lp) : PlacingKeepClear.PieceOf(t, pr);
                letterPiece[l] = np;
                return np;
            };
            // The order matches spotsNow, so the i-th point and the i-th piece come from the same
            // RunPiece.
            Func<List<NewPiece>> piecesNow = delegate
            {
                return res2 != null ? res2.Pieces.Select(delegate(RunPiece p)
                    { return pieceOfLetter(p.Letter); }).ToList() : new List<NewPiece>();
            };

            // THE GROWTH: each step lays the run again and redraws the ghost
            GhostGrowth grow = new GhostGrowth(false);
            // This is the growth factor for a letter's own resolved type, or for the shown type
            // when that letter was never resolved.
            Func<int, double> growOf = delegate(int l)
            {
                PlacingType lt;
                return grow.Factor(letterT.TryGetValue(l, out lt) ? lt : t);
            };
            // Rebuilds the whole layout from the panel's current rule and pushes it to the ghost,
            // the panel count and the read-out; every change to the run ends up here.
            Action lay = delegate
            {
                RunRule r = v.ToRule();
                // The reach is the cursor's projection on the set-out line, so LinesFor must run
                // first. For example, with mmPerU 1000 and the cursor 3.2 units along, ReachMm is
                // 3200. The signature stored here is what the point monitor compares against.
                if (v.ByCursor)
                {
                    // BY THE CURSOR: the run is measured from the clicked end and
                    // reaches as far along the edge as the cursor
                    r.FromEnd = pickNearEnd;
                    v.FollowFromEnd(pickNearEnd);
                    linesNow = RunLayout.LinesFor(geo, r, mmPerU, linesNow);
                    double reachU = ReachOn(linesNow.SetOut, cursor);
                    r.ReachMm = reachU * mmPerU;
                    v.FollowReach(r.ReachMm);
                    cursorSig = RunLayout.CursorSignature(linesNow, r, mmPerU, reachU);
                }
                // Lay receives the lines just built, or the previous ones, and its own Lines
                // replace linesNow for the next call.
                res2 = RunLayout.Lay(geo, r, mmPerU, linesNow);
                linesNow = res2.Lines;
                // BY COUNT: the spacing is edited back to the one that fits the count
                if (v.ByCount && res2.ActualU > 0.0
                    && Math.Abs(res2.ActualU * mmPerU - v.SpacingMm) > 1e-6)
                {
                    v.Follow(res2.ActualU * mmPerU);
                    panel.ShowSpacing();
                }
                // each letter in the run that could not be prepared is named
                List<string> warns = new List<string>();
                // Calling prOf for each distinct letter ensures letterWhy holds that letter's
                // reason before it is read.
                foreach (int letter in res2.Pieces.Select(delegate(RunPiece p)
                    { return p.Letter; }).Distinct())
                {
                    prOf(letter);
                    string w;
                    if (letterWhy.TryGetValue(letter, out w)) { warns.Add(w); }
                }
                // The set-out line is passed only when a second edge or more than one side is in
                // play. Each letter draws with its own preparation or falls back to pr.
                ghost.Show(res2, z, delegate(int l)
                    { return prOf(l) ?? pr; },
                    geo.Other != null || v.Sides != RunSides.One ? res2.SetOut : null,
                    clear.Rings(spotsNow(), piecesNow()), growOf, res2.ActualU);
                string msg = RunLayout.Words(res2, r, mmPerU, pr.Unit, panel.LetterNames());
                string dots = GhostDots.Say(ghost.Full, ghost.Dots, res2.Pieces.Count);
                if (dots.Length > 0)
                {
                    // the dots line goes right after the first line
                    int at = msg.IndexOf('\n');
                    msg = at < 0 ? msg + "\n" + dots
                        : msg.Substring(0, at) + "\n" + dots + msg.Substring(at);
                }
                // A SECOND EDGE needs its line — say so plainly, in place
                if (v.Sides != RunSides.One && geo.Other == null)
                {
                    msg += "\nBoth sides of the line clicked · Edge: pick the walk's other edge.";
                }
                // THE POINT needs its picked position before the rhythm can count from it
                if (r.Rhythm != RunRhythm.None && r.CountFrom == RunCountFrom.Point
                    && !countPointSet)
                {
                    msg += "\nClick the point the rhythm counts from (a gate, a building's axis).";
                }
                // A TYPE that cannot stand in the run says why
                if (!string.IsNullOrEmpty(t.SpreadWhy))
                { warns.Add(t.SpreadWhy.TrimEnd('.')); }
                if (warns.Count > 0) { msg += "\n" + string.Join(" · ", warns) + "."; }
                // The lines count falls back to 1 when the layout reports no lines.
                panel.SayEnds(res2.Stations, res2.ActualU * mmPerU, res2.FirstEndU * mmPerU,
                    res2.LastEndU * mmPerU, res2.AltStations, res2.AltU * mmPerU,
                    r.Rhythm != RunRhythm.None && r.CountFrom == RunCountFrom.Point
                    && !countPointSet,
                    res2.Lines != null ? res2.Lines.Lines.Count : 1);
                panel.SetCount(res2.Pieces.Count);
                // The read-out is flagged when there is a letter warning, a layout warning or
                // Lost. Once growth has stepped, the growth words replace the path extra.
                panel.SetReadout(msg, warns.Count > 0 || !string.IsNullOrEmpty(res2.Warn)
                    || res2.Lost,
                    grow.Stage > 0 ? grow.Words(t, pr.Unit) : panel.PathExtra(v.SpacingMm));
            };
            // Each growth step lays the run again and redraws; a failure is only noted, so a step
            // cannot break the prompt loop.
            grow.Stepped = delegate
            {
                try { lay(); ghost.Redraw(); }
                catch (System.Exception ex) { Fault.Note("PanelRun — the ghost did not grow", ex); }
            };
            PointMonitorEventHandler monitor = null;
            Action<string> onChange = null;
            PreTranslateMessageEventHandler tabWatch = null;
            // The finally below takes every handler attached here off again on each way out,
            // including keyword returns and exceptions.
            try
            {
                // The first layout and drawing happen before any handler is attached, so res2 and
                // linesNow exist when the first event arrives.
                lay();
                ghost.Redraw();

                // THE PANEL'S VALUES RUN THE GHOST. Under Fit Ends a count step
                // means a different spacing: the one that fits the new count
                onChange = delegate(string what)
                {
                    try
                    {
                        // On an open path, 5 stations over LengthU 20 make 4 gaps. A CountStep of
                        // +1 makes 5 gaps and a spacing of 20 / 5 = 4 units, which is 4000 mm at
                        // mmPerU 1000. A closed path has as many gaps as stations, and Math.Max
                        // keeps at least one gap. Never Wider is then cleared.
                        if (what == "count" && v.Ends == RunEnds.Fit && !v.ByCursor && res2 != null
                            && res2.LengthU > 0.0)
                        {
                            int stations = res2.SetOut != null && res2.SetOut.Closed
                                ? res2.Stations : Math.Max(1, res2.Stations - 1);
                            stations = Math.Max(1, stations + v.CountStep);
                            v.Follow(res2.LengthU / stations * mmPerU);
                            v.SetNeverWider(false);
                            panel.ShowSpacing();
                        }
                        // Leaving Point counting forgets the counting point, so switching back to
                        // Point asks for it again.
                        if (what == "countfrom" && v.CountFrom != RunCountFrom.Point)
                        { countPointSet = false; }
                        // switching to count mode keeps the current number of stations
                        if (what == "bymode" && v.ByCount && res2 != null && res2.Stations >= 2)
                        { v.FollowCount(res2.Stations); }
                        // Every panel change, handled above or not, ends in a full layout and
                        // redraw.
                        lay();
                        ghost.Redraw();
                    }
                    catch (System.Exception ex)
                    { Fault.Note("PanelRun — the panel's value did not reach the ghost", ex); }
                };
                v.Changed += onChange;

                // Runs on each cursor move and records the cursor. A non-zero side from the edge
                // projection that differs from geo.Side switches sides and lays again at once; a
                // zero side keeps the current one. Exceptions are swallowed here.
                monitor = delegate(object sender, PointMonitorEventArgs e)
                {
                    try
                    {
                        Point3d c = e.Context.ComputedPoint;
                        cursor = c;
                        double axC; int oiC;
                        geo.Edge.Project(c.X, c.Y, out axC, out oiC);
                        if (oiC != 0 && oiC != geo.Side) { geo.Side = oiC; lay(); return; }
                        // Recompute only when the cursor's signature actually changes.
                        if (v.ByCursor && linesNow != null)
                        {
                            RunRule r2 = v.ToRule();
                            r2.FromEnd = pickNearEnd;
                            long sig = RunLayout.CursorSignature(linesNow, r2, mmPerU,
                                ReachOn(linesNow.SetOut, c));
                            if (sig != cursorSig) { lay(); }
                        }
                    }
                    catch { }
                };
                ed.PointMonitor += monitor;

                // Tab on the canvas flips Never Wider. Fit Ends only.
                tabWatch = delegate(object sender, PreTranslateMessageEventArgs e)
                {
                    try
                    {
                        if (e.Message.message != WmKeyDown
                            || e.Message.wParam.ToInt64() != (long)System.Windows.Forms.Keys.Tab) { return; }
                        if (v.Ends != RunEnds.Fit || v.ByCursor) { return; }
                        e.Handled = true;
                        v.SetNeverWider(!v.NeverWider);
                    }
                    catch { }
                };
                AcApp.PreTranslateMessage += tabWatch;
                Focus();
                // Each pass prompts again with the current piece count in the foot. Edge, Point
                // and the counting-point click loop back, a click or PAct leaves the loop to
                // insert, and any other keyword returns.
                while (true)
                {
                    panel.SetFoot(PlacingFoot.RunSide(
                        res2 != null ? res2.Pieces.Count : 0,
                        v.Ends == RunEnds.Fit && !v.ByCursor),
                        false);
                    PromptPointOptions gp = new PromptPointOptions("");
                    gp.SetMessageAndKeywords("\n" + Brand.LinePrefix
                        + (v.ByCursor ? " Move along the path, the run follows the cursor; click to place it as far as it reaches"
                        : " Move to the side, click to place the run"
                        + (v.Ends == RunEnds.Fit ? " (Tab: the other whole count)" : "")) + " or [Edge/Point] (the values are in the panel · Esc cancels): ",
                        "Edge Point");
                    Quiet(gp.Keywords);
                    gp.AllowNone = false;
                    PromptPointResult gr = ed.GetPoint(gp);
                    if (gr.Status == PromptStatus.Keyword)
                    {
                        // Picking a curve sets the second edge and turns One side into Both. An
                        // empty keyword removes the second edge, and any other outcome keeps it.
                        // Either way the run is laid again.
                        if (gr.StringResult == "Edge")
                        {
                            ObjectId selB;
                            string kwB;
                            Curve other = PickCurve(ed, "\n" + Brand.LinePrefix
                                + " Click the walk's other edge <Enter: both sides of the line>: ",
                                true, out kwB, out selB);
                            if (other != null)
                            {
                                geo.Other = PathOf(other);
                                secondary = selB;
                                try { other.Dispose(); } catch { }
                                if (v.Sides == RunSides.One) { v.SetSides(RunSides.Both); }
                            }
                            else if (kwB == "") { geo.Other = null; secondary = ObjectId.Null; }
                            lay();
                            ghost.Redraw();
                            continue;
                        }
                        if (gr.StringResult == "Point")
                        {
                            // Any result other than a point returns to the main prompt without
                            // setting anything.
                            PromptPointResult pr2 = ed.GetPoint("\n" + Brand.LinePrefix
                                + " Click the point the rhythm counts from: ");
                            if (pr2.Status != PromptStatus.OK) { continue; }
                            // The point is converted from UCS to WCS before it is projected on the
                            // set-out line.
                            SetCountPoint(v, res2, UcsPlace.ToWcs(ed, pr2.Value),
                                mmPerU, ref countPointSet);
                            continue;
                        }
                        // PAct accepts the run; any other keyword goes back to the panel
                        if (gr.StringResult != "PAct") { res.Keyword = gr.StringResult; return res; }
                        break;
                    }
                    // Any status that is neither OK nor a keyword, Esc included, cancels the whole
                    // run.
                    if (gr.Status != PromptStatus.OK) { res.Cancelled = true; return res; }
                    // While the rhythm still needs its counting point, a click sets it;
                    // otherwise the click accepts the run
                    if ((v.Rhythm != RunRhythm.None)
                        && v.CountFrom == RunCountFrom.Point && !countPointSet)
                    { SetCountPoint(v, res2, UcsPlace.ToWcs(ed, gr.Value), mmPerU, ref countPointSet); continue; }
                    break;
                }

                // ACCEPTED
                ed.PointMonitor -= monitor; monitor = null;
                ghost.Clear();
                // A run that laid no pieces places nothing and is reported as cancelled.
                if (res2 == null || res2.Pieces.Count == 0) { res.Cancelled = true; return res; }
                // The rule is read again from the panel for the record and the summary; a
                // non-negative ReachMm is reported as a cursor run.
                RunRule rg = v.ToRule();
                RunRecord rec = new RunRecord();
                // Format D is the 36-character hyphenated GUID, and InsertPiece writes this same
                // id on every piece.
                rec.Id = Guid.NewGuid().ToString("D");
                rec.TypeKey = t.Key;
                rec.Name = t.Title;
                rec.Rule = rg.ToText();
                rec.Side = geo.Side;
                rec.MmPerU = mmPerU;
                // 1.0 / mmPerU is one millimetre in drawing units, for example 0.001 at mmPerU
                // 1000, and it is passed to Fingerprint for each edge.
                rec.EdgePrint = geo.Edge.Fingerprint(1.0 / mmPerU);
                rec.OtherPrint = geo.Other != null ? geo.Other.Fingerprint(1.0 / mmPerU) : "";
                rec.StartDeg = ghost.RotDeg; // the run's starting rotation
                // Handles come back in the order of res2.Pieces, with an empty string for each
                // piece that failed.
                List<string> ran = InsertRun(doc, res2, z, delegate(int l)
                    { return prOf(l) ?? pr; }, rec, primary, secondary);

                // the placed spots are handed to the clearance check
                clear.Placed(spotsNow(), piecesNow());

                // Only pieces that got a handle are counted, so failed inserts lower the number
                // shown.
                res.Placed = ran.Count(delegate(string h) { return h.Length > 0; });
                // THE SPACING OF THE RUN JUST PLACED (none in count mode)
                res.SpacingMm = v.ByCount ? 0.0 : v.SpacingMm;
                List<string> codes = panel.LetterNames();
                // The letter tally lists letters 0 to 3 that have a count. It indexes LetterCount
                // and the panel's names by l, so both need four entries whenever a rhythm is on.
                ed.WriteMessage("\n" + Brand.LinePrefix
                    + " Along a Path · {0} placed · {1} · {2}{3} · one Ctrl+Z takes it back.\n",
                    res.Placed, PlacingWords.Len(res2.ActualU, pr.Unit) + " apart",
                    rg.ReachMm >= 0.0 ? "Cursor, "
                        + PlacingWords.Len(res2.ReachU, pr.Unit) + " along"
                        : rg.Ends == RunEnds.Fit ? "Fit Ends"
                        : rg.Ends == RunEnds.Half ? "Half at Ends" : "From Start",
                    rg.Rhythm == RunRhythm.None ? ""
                        : " · " + string.Join(" · ",
                        Enumerable.Range(0, 4).Where(delegate(int l)
                            { return res2.LetterCount[l] > 0; })
                            .Select(delegate(int l)
                            { return codes[l] + " " + res2.LetterCount[l]; })));
                return res;
            }
            finally
            {
                // After any return from the try, each handler is taken off, the ghost is cleared,
                // and the clearance and growth helpers are closed.
                if (onChange != null) { v.Changed -= onChange; }
                if (monitor != null)
                {
                    try { ed.PointMonitor -= monitor; }
                    catch { }
                }
                if (tabWatch != null)
                {
                    try { AcApp.PreTranslateMessage -= tabWatch; }
                    catch { }
                }
                try { ghost.Clear(); }
                catch { }
                clear.Done();
                grow.Dispose();
            }
        }

        /// <summary>The distance along an edge to a point: the projection's reach.</summary>
        private static double ReachOn(RunPath setOut, Point3d p)
        {
            // With no set-out line the reach is 0.
            if (setOut == null) { return 0.0; }
            double ax; int oi;
            // Only the distance along the line is returned; the axis and side outputs are dropped.
            return setOut.Project(p.X, p.Y, out ax, out oi);
        }

        /// <summary>The point the rhythm counts from, projected on the edge being set
        /// out and stored on the panel's values.</summary>
        private static void SetCountPoint(PathValues v, RunResult res,
            Point3d p, double mmPerU, ref bool set)
        {
            // Without a laid set-out line the point is ignored and the flag stays false, so the
            // prompt keeps asking for it.
            if (res == null || res.SetOut == null) { return; }
            double ax; int oi;
            double u = res.SetOut.Project(p.X, p.Y, out ax, out oi);
            set = true;
            // The value is stored in millimetres: 2.5 units along at mmPerU 1000 becomes 2500.
            v.SetCountPoint(u * mmPerU);
        }

        /// <summary>Inserts every piece, rotates each to its station, keeps the run's
        /// record, and returns a handle for every piece (empty where one failed).</summary>
        private static List<string> InsertRun(Document doc, RunResult res,
            double z, Func<int, Prepared> prOf, RunRecord rec, ObjectId edgeId, ObjectId otherId)
        {
            List<string> out2 = new List<string>();
            Database db = doc.Database;
            // All pieces and the run record are committed together in this one transaction.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The current space is opened for write with the overload that also opens it on a
                // locked layer.
                BlockTableRecord space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite, false, true);
                // Both registered applications are ensured before any piece gets XData, because
                // AutoCAD rejects XData under an application name that is not registered.
                HatchPlacer.EnsureRegApp(db, tr);
                EnsureApp(db, tr, PieceApp);
                foreach (RunPiece p in res.Pieces)
                {
                    Prepared lp = prOf(p.Letter);
                    try
                    {
                        Point3d at = new Point3d(p.X, p.Y, z);
                        string h = InsertPiece(tr, space, lp, at, rec.Id, p, rec.Rule,
                            double.IsNaN(p.RotDeg) ? rec.StartDeg : p.RotDeg);
                        out2.Add(h);
                    }
                    catch (System.Exception ex)
                    {
                        Fault.Note("PanelRun — a piece was not inserted", ex);
                        out2.Add("");   // the run goes on without it
                    }
                }
                // RunRecord.From receives the pieces together with the handle list, which has one
                // entry per piece in the same order, failed ones empty.
                rec.Pieces = RunRecord.From(res, out2);
                // Edge handles are recorded only for ids that are set; a null id leaves them
                // unset.
                if (!edgeId.IsNull) { rec.EdgeHandle = edgeId.Handle.ToString(); }
                if (!otherId.IsNull) { rec.OtherHandle = otherId.Handle.ToString(); }
                RunRecords.Write(db, tr, rec);
                tr.Commit();
            }
            // A failed screen update is ignored, since the pieces are already committed.
            try { doc.Editor.UpdateScreen(); } catch { }
            return out2;
        }

        /// <summary>One piece: a block of its pen, at its point and rotation, its
        /// attributes filled, its identity and its place in the run written on it.</summary>
        internal static string InsertPiece(Transaction tr, BlockTableRecord space, Prepared lp, Point3d at,
            string runId, RunPiece p, string rule, double rotDeg = 0.0)
        {
            // The definition is only opened for reading and handed to FillAttributes.
            BlockTableRecord def = (BlockTableRecord)tr.GetObject(lp.Btr, OpenMode.ForRead);
            BlockReference br = new BlockReference(at, lp.Btr);
            br.ScaleFactors = new Scale3d(lp.Scale);
            // Degrees are normalised by RunStations.Norm and turned into radians, so 90 gives π/2.
            br.Rotation = RunStations.Norm(rotDeg) * Math.PI / 180.0;
            // The layer is set only when the preparation names one.
            if (!lp.Layer.IsNull) { br.LayerId = lp.Layer; }
            // The reference is added to the space and to the transaction before FillAttributes
            // runs, since attribute references can only be appended to a reference that is already
            // in the database.
            space.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            FillAttributes(tr, def, br, lp.Def, null);
            // The identity XData goes on first, then the piece's run data: the run id, its
            // station, side, row, letter and the rule text.
            br.XData = HatchPlacer.IdentityXData(lp.Def.Id, lp.Disp, lp.Def.PlacementSize,
                lp.Def.PlacementApp, lp.Def.PlacementPattern, lp.Def.PlacementFinish, -1,
                lp.Def.SymbolId, HatchPlacer.VariantIdOf(lp.Def), null);
            br.XData = PieceXData(runId, 0, "", 0, p.Station, p.Side, p.Row, p.Letter, rule);
            // The handle is read after the reference was appended, once it is in the database.
            return br.Handle.ToString();
        }
    }
}
