/*
 * Lets the user pick a closed outline in the drawing, or takes one handed over by DropSeed. The
 * outline is offset outward, pieces are stationed along the resulting loop, and a ghost is kept up
 * to date while panel values change; a click or the PAct keyword inserts the blocks and writes a
 * run record. PickCurve returns a clone that PanelEdge owns and disposes in its finally block,
 * along with the offset loop that relay rebuilds lazily. EdgeAgain repeats the station maths from
 * a stored PieceRule without any user interaction. FillState.Compute picks the mix members,
 * chooses a row frame, lays the fill spots and splits them by share.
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
using LandscapeSuite.UI;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Places blocks in the drawing. Round an Edge asks for a closed outline and lays pieces
    /// along the loop outside it, with a ghost of the pieces that follows the values set in
    /// the panel until a click places them.
    /// </summary>
    public static partial class BlockPlacer
    {
        /// <summary>The chosen outline, cloned out so it outlives the transaction that read it.
        /// <paramref name="picked"/> is set to the id of the chosen outline.</summary>
        private static Curve PickCurve(Document doc, string prompt, bool closed,
            PlacingOutcome o, out ObjectId picked)
        {
            // Cleared first so that every early return (a keyword, Esc or a rejected curve) leaves
            // the caller holding ObjectId.Null.
            picked = ObjectId.Null;
            Editor ed = doc.Editor;
            ObjectId id;
            ObjectId got;
            // A curve handed over by DropSeed skips the prompt entirely, but it still goes through
            // the closed check and the clone below.
            if (DropSeed.TakeCurve(out got)) id = got;
            else
            {
                PromptEntityOptions peo = new PromptEntityOptions("\n" + Brand.LinePrefix + " " + prompt);
                peo.SetRejectMessage(closed
                    ? "\nPick a closed outline: a polyline, a circle or a closed spline."
                    : "\nPick a line, polyline or arc.");
                // Passing false means every class derived from Curve is accepted, so lines, arcs,
                // polylines, circles and splines can all be picked. The reject message has already
                // been set above, which AutoCAD requires before this call.
                peo.AddAllowedClass(typeof(Curve), false);
                Quiet(peo.Keywords);
                PromptEntityResult er = ed.GetEntity(peo);
                if (er.Status == PromptStatus.Keyword)
                {
                    // PAct counts as cancel here: Keyword becomes null and Cancelled true. Any
                    // other keyword is passed back through o.Keyword with Cancelled left false, so
                    // the caller can act on it.
                    o.Keyword = er.StringResult == "PAct" ? null : er.StringResult;
                    o.Cancelled = o.Keyword == null;
                    return null;
                }
                // Esc, an empty reply or an error all end the pick as cancelled.
                if (er.Status != PromptStatus.OK) { o.Cancelled = true; return null; }
                id = er.ObjectId;
            }
            picked = id;
            Curve clone = null;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Curve c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (c != null)
                {
                    // Closed means the flag on a polyline/spline, or the curve type for a circle
                    // (a circle reads Closed = false). A curve whose flag reads open still counts
                    // as closed when its ends meet, within a tolerance scaled by its length.
                    bool isClosed = c.Closed || c is Circle;
                    // Example of the end-gap tolerance: a 500-unit curve allows a gap under 1e-6 ×
                    // 500 = 5e-4. A 0.2-unit curve uses Max(1, 0.2), so it allows 1e-6.
                    if (!isClosed)
                    {
                        try
                        {
                            isClosed = c.StartPoint.DistanceTo(c.EndPoint)
                                < 1e-6 * Math.Max(1.0, CurveLen(c));
                        }
                        catch { /* a curve with no usable ends stays judged by its flag */ }
                    }
                    // An open path is cloned whenever closed is false. When a closed outline is
                    // required, only a curve judged closed gets cloned; otherwise clone stays null
                    // and the message below is shown.
                    if (!closed || isClosed)
                    { try { clone = (Curve)c.Clone(); } catch { clone = null; } }
                }
                tr.Commit();
            }
            // A null clone covers a picked object that isn't a curve, a clone that threw, and an
            // open curve offered where a closed one is required.
            if (clone == null)
            {
                ed.WriteMessage((closed ? "\n" + Brand.LinePrefix + " That isn't a closed outline: Round an Edge goes round a closed polyline, a circle or a closed spline.\n" : "\n" + Brand.LinePrefix + " That path cannot be used.\n"));
                o.Cancelled = true;
                return null;
            }
            return clone;
        }

        /// <summary>A clone of the outline offset by <paramref name="outU"/> drawing units to
        /// the outside: of the curves offset either way, the one enclosing the most area. When
        /// no offset can be made the result is null and <paramref name="why"/> says so.</summary>
        private static Curve LoopOutside(Curve outline, double outU, out string why)
        {
            why = null;
            // !(outU > 0) also catches NaN. A zero, negative or NaN distance returns a plain clone
            // and leaves why null.
            if (!(outU > 0)) { try { return (Curve)outline.Clone(); } catch { return null; } }
            Curve best = null; double bestArea = -1;
            // Which sign points outward depends on the curve's direction, so both are tried and
            // the result with the largest area is kept. Example: a circle of radius 10 offset by 2
            // gives radii 12 and 8, with areas of about 452 and 201, so the radius-12 circle wins.
            foreach (double sign in new double[] { outU, -outU })
            {
                DBObjectCollection loops = null;
                try { loops = outline.GetOffsetCurves(sign); } catch { loops = null; }
                if (loops == null) continue;
                foreach (DBObject o in loops)
                {
                    // Asked with an `as` rather than trusted: a result that is not a curve is
                    // disposed instead of reaching the caller.
                    Curve c = o as Curve;
                    double a = -1;
                    if (c != null) { try { a = Math.Abs(c.Area); } catch { a = -1; } }
                    // The comparison is strict, so on a tie the first result (the +outU one)
                    // stays. A displaced best is disposed, so at most one offset curve survives
                    // the loop and every other result is disposed.
                    if (c != null && a > bestArea)
                    { if (best != null) best.Dispose(); best = c; bestArea = a; }
                    else o.Dispose();
                }
            }
            // why is set only when neither direction produced a curve. Callers then fall back to
            // the outline itself.
            if (best == null)
                why = "the outline could not be offset outside: the pieces stand on it";
            return best;
        }

        /// <summary>
        /// Re-derive a path run from its outline and rule: the stations along the loop outside
        /// the outline, each with the rotation the rule gives it.
        /// </summary>
        internal static RunResult EdgeAgain(Curve outline, PieceRule r, double mmPerU)
        {
            RunResult res = new RunResult();
            if (outline == null || r == null) return res;
            // A non-positive scale is treated as 1, so the millimetre values are used directly as
            // drawing units.
            double m = mmPerU > 0 ? mmPerU : 1.0;
            string why;
            Curve loop = LoopOutside(outline, r.OutsideMm / m, out why);
            // If the offset failed, the pieces run on the outline itself, and why is carried onto
            // the result as a warning.
            if (loop == null) { try { loop = (Curve)outline.Clone(); } catch { loop = null; } }
            if (loop == null) { res.Warn = why ?? "the outline could not be read"; return res; }
            try
            {
                double len = CurveLen(loop);
                List<double> corners = CornersOf(loop);
                int turning = Turning(loop, len);
                // Both the loop length and the spacing are in drawing units here; the spacing
                // converts from millimetres through m.
                List<double> at = RunStations.Loop(len, corners, r.SpacingMm / m, r.Corners);
                for (int i = 0; i < at.Count; i++)
                {
                    Point3d p = AtDist(loop, at[i], len);
                    double a = TangentDeg(loop, at[i]);
                    res.Pieces.Add(new RunPiece { X = p.X, Y = p.Y, Station = i, Side = 1, AngleDeg = a,
                        Chainage = at[i], RotDeg = r.RotationAt(a, turning) });
                }
                res.Stations = at.Count;
                res.LengthU = len;
                // Every station is counted under index 0 of LetterCount.
                res.LetterCount[0] = at.Count;
                if (why != null) res.Warn = why;
            }
            finally { try { loop.Dispose(); } catch { } }
            return res;
        }

        /// <summary>The corners of a loop, at their drawing-unit distances: a polyline's
        /// own corner vertices, or none for a curve that is not a polyline
        /// (RunStations.Loop and RunStations.IsCorner).</summary>
        internal static List<double> CornersOf(Curve loop)
        {
            List<double> c = new List<double>();
            Polyline pl = loop as Polyline;
            if (pl == null) return c;
            // On a polyline, vertex i sits at parameter i. Its incoming and outgoing directions
            // are sampled a tiny step before and after that parameter.
            int n = pl.NumberOfVertices;
            const double step = 1e-6;
            for (int i = 0; i < n; i++)
            {
                try
                {
                    // Vertex 0 takes its incoming direction from just before EndParam, wrapping
                    // the loop. Example: a closed four-vertex rectangle has EndParam 4, so vertex
                    // 0 compares the tangents at 3.999999 and 0.000001.
                    double pa = i == 0 ? pl.EndParam - step : i - step;
                    double pb = i + step;
                    // Skips a vertex whose after-sample would run past the end, such as the last
                    // vertex of an open polyline.
                    if (pb > pl.EndParam) continue;
                    Vector3d din = pl.GetFirstDerivative(pa);
                    Vector3d dout = pl.GetFirstDerivative(pb);
                    // A zero-length derivative, as at a repeated vertex, gives no direction, so
                    // that vertex is not tested.
                    if (din.Length < 1e-12 || dout.Length < 1e-12) continue;
                    double d = Math.Atan2(din.Y, din.X) * 180.0 / Math.PI;
                    double x = Math.Atan2(dout.Y, dout.X) * 180.0 / Math.PI;
                    // Vertex 0 is recorded at distance 0; the others are recorded at their
                    // measured distance. A vertex that throws is skipped by the empty catch.
                    if (RunStations.IsCorner(d, x)) c.Add(i == 0 ? 0 : pl.GetDistanceAtParameter(i));
                }
                catch { }
            }
            return c;
        }

        /// <summary>
        /// Gives the loop's direction in the XY plane: +1 for counter-clockwise and −1 for
        /// clockwise. It sums the shoelace terms over 96 points evenly spaced by distance. Example:
        /// a unit square traced (0,0),(1,0),(1,1),(0,1) sums to +2, giving 1. A zero sum also gives
        /// 1.
        /// </summary>
        private static int Turning(Curve loop, double len)
        {
            double area = 0;
            const int n = 96;
            Point3d[] p = new Point3d[n];
            for (int i = 0; i < n; i++) p[i] = AtDist(loop, len * i / n, len);
            for (int i = 0; i < n; i++)
            {
                Point3d q = p[(i + 1) % n];
                area += p[i].X * q.Y - q.X * p[i].Y;
            }
            return area >= 0 ? 1 : -1;
        }
        /// <summary>
        /// The order matters: pick the outline, subscribe to panel and cursor events, draw the
        /// ghost, wait for a point, then insert and record. The finally block unsubscribes and
        /// disposes on every path.
        /// </summary>
        internal static PlacingOutcome PanelEdge(Document doc, WayPane panel, PlacingType t, Prepared pr)
        {
            PlacingOutcome res = new PlacingOutcome();
            Editor ed = doc.Editor;
            PieceValues v = panel.PieceV;
            // lit requires both a piece and a light. It decides whether beam words are shown and
            // whether a wire kind is passed on instead of Off.
            bool lit = t.Piece != null && t.Piece.IsLight;
            panel.SetCount(0);
            panel.SetFoot("Click the Outline · Esc Ends", false);
            panel.SetReadout("Click the closed outline: a polyline, a circle or a closed spline.", false,
                lit ? t.Piece.BeamWords(pr.Unit) : null);
            Focus();
            // The panel is not the command line, so the path is asked of the editor.
            ObjectId outlineLineId;
            Curve outline = PickCurve(doc, "Round an Edge · " + pr.Disp + " — select the closed outline: ",
                true, res, out outlineLineId);
            // PickCurve has already set Cancelled or Keyword on res.
            if (outline == null) return res;
            double unitMm = FurnitureShapes.MmPer(pr.Unit);
            double ucs = UcsDeg(ed);
            Curve loop = null;
            double len = 0;
            List<double> corners = new List<double>();
            int turning = 1;
            string loopWhy = null;
            // loop starts null, so the first relay builds it no matter what loopOut holds.
            double loopOut = double.NaN;
            // Extra turns from the turn keys, keyed by station index. They are cleared whenever
            // the loop is rebuilt or the station count changes, since an index would then point at
            // a different piece.
            Dictionary<int, double> turn = new Dictionary<int, double>();
            int lastCount = -1;
            Point3d? cursor = null;
            List<PieceSpot> spots = new List<PieceSpot>();
            PieceGhost ghost = new PieceGhost(pr, t)
                { Clearance = PlacingKeepClear.For(doc, panel, t, pr) };
            GhostGrowth grow = new GhostGrowth(t.Piece == null);
            ghost.Grow = delegate { return grow.Factor(t); };
            // The offset loop, its corners and its turning are recomputed only when the outside
            // distance changes. Stations, facings, the ghost and the readout are redone on every
            // call.
            Action<bool> relay = delegate(bool force)
            {
                double outU = v.OutsideMm / unitMm;
                if (loop == null || !outU.Equals(loopOut))
                {
                    if (loop != null) { try { loop.Dispose(); } catch { } }
                    // When no offset can be made, a clone of the outline stands in, and loopWhy is
                    // appended to the readout.
                    loop = LoopOutside(outline, outU, out loopWhy) ?? outline.Clone() as Curve;
                    loopOut = outU;
                    len = CurveLen(loop);
                    corners = CornersOf(loop);
                    turning = Turning(loop, len);
                    turn.Clear();
                }
                double mm = panel.PoolMm;
                double mu = mm / unitMm;
                double spacingU = v.SpacingMm / unitMm;
                List<double> at = RunStations.Loop(len, corners, spacingU, v.Corners);
                if (at.Count != lastCount) { turn.Clear(); lastCount = at.Count; }
                spots = new List<PieceSpot>();
                for (int i = 0; i < at.Count; i++)
                {
                    double onCurve = TangentDeg(loop, at[i]);
                    // Manual turns are added on top of the facing the rule gives, then normalised.
                    double ang = FacingOf(t, v, onCurve, turning, ucs) + (turn.TryGetValue(i, out var u) ? u : 0);
                    spots.Add(new PieceSpot { P = AtDist(loop, at[i], len),
                        FacingDeg = RunStations.Norm(ang), D = at[i] });
                }
                // Dark runs are drawn only for a positive pool width; half of that width, in
                // drawing units, is passed on.
                List<List<Point3d>> dark = mu > 0 ? DarkRuns(loop, len,
                    RunStations.Dark(at, mu / 2, len, true), true) : null;
                ghost.Draw(spots, dark, lit ? v.Wire : WireKind.Off, force, mu / 2);
                // Stations, length and corners are converted back to millimetres for the readout.
                string capText = PieceReadout.Edge(t.Piece, at.Select(x => x * unitMm).ToList(),
                    len * unitMm, corners.Select(x => x * unitMm).ToList(),
                    v.SpacingMm, v.Corners, mm, t.Code, pr.Unit, out bool cap);
                if (loopWhy != null) { capText += "\n" + loopWhy; cap = true; }
                string dotText = GhostDots.Say(ghost.Shown, ghost.Dots, spots.Count);
                // The caption is flagged when the shown pieces plus dots number fewer than the
                // stations.
                if (dotText.Length > 0) { capText += "\n" + dotText; if (ghost.Shown + ghost.Dots < spots.Count) cap = true; }
                panel.SetCount(spots.Count);
                panel.SetReadout(capText, cap, grow.Stage > 0 ? grow.Words(t, pr.Unit) : null);
            };
            // Redraws at each growth step. Errors are noted rather than thrown, so a failed redraw
            // does not escape the event.
            grow.Stepped = delegate
            { try { relay(true); } catch (Exception ex) { Fault.Note("PanelEdge — the ghost did not grow", ex); } };
            Action<string> push = delegate(string what)
            {
                // A spacing change also shows the spacing in the panel before the redraw.
                try { if (what == "spacing") panel.ShowPieceSpacing(); relay(true); }
                catch (Exception ex) { Fault.Note("PanelEdge — the panel's value did not reach the ghost", ex); }
            };
            // Keeps the last cursor point so the turn keys can find the nearest station.
            PointMonitorEventHandler mon = delegate(object s, PointMonitorEventArgs e)
            { try { cursor = e.Context.ComputedPoint; } catch { } };
            // Adds 180° to the station nearest the cursor; a negative index does nothing. Turns
            // accumulate, so two presses give 360°.
            Action ctrlXbump = delegate { int i = Nearest(spots, cursor); if (i >= 0) { turn[i] = (turn.TryGetValue(i, out var u) ? u : 0) + 180; relay(true); } };
            // Adds 90°, so two presses make a half turn.
            Action shiftXbump = delegate { int i = Nearest(spots, cursor); if (i >= 0) { turn[i] = (turn.TryGetValue(i, out var u) ? u : 0) + 90; relay(true); } };
            // Subscribed before the try block; the finally block removes both handlers on every
            // return.
            v.Changed += push;
            ed.PointMonitor += mon;
            try
            {
                relay(true);
                panel.SetFoot(PlacingFoot.ClickOrAct("fill", spots.Count), false);
                Focus();
                PromptPointOptions ppo = new PromptPointOptions("\n" + Brand.LinePrefix
                    + " Round an Edge: set the values in the panel; click to place them (Esc cancels): ");
                Quiet(ppo.Keywords);
                PromptPointResult pr2;
                // The turn keys are active only while the point prompt is waiting.
                using (new TurnKeys(panel, ctrlXbump, shiftXbump, t.Piece != null && t.Piece.HasFront))
                {
                    pr2 = ed.GetPoint(ppo);
                }
                // PAct places just as a click does. Any other keyword is returned to the caller,
                // and Esc cancels.
                bool act = pr2.Status == PromptStatus.Keyword && pr2.StringResult == "PAct";
                if (pr2.Status == PromptStatus.Keyword && !act) { res.Keyword = pr2.StringResult; return res; }
                if (pr2.Status != PromptStatus.OK && !act) { res.Cancelled = true; return res; }
                // Copied before the ghost is cleared, since relay replaces spots; only this copy
                // is inserted and recorded.
                List<PieceSpot> frozen = new List<PieceSpot>(spots);
                ghost.Clear();
                // A loop too short for any station places nothing and reports a cancel.
                if (frozen.Count == 0) { res.Cancelled = true; return res; }
                string runId = PieceTag.NewRunId();
                // The rule the pieces were laid by, kept with the run record (RunRecords.cs).
                PieceRule kept = PieceRule.Of(v, t.Piece, panel.PoolMm, ucs, -1);
                kept.UcsName = UcsKeep.NameNow(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument);
                List<RunPiece> recPieces = new List<RunPiece>();
                for (int i = 0; i < frozen.Count; i++)
                {
                    // The tangent angle is re-read from the loop for the record; the rotation is
                    // derived from the kept rule and the loop's turning.
                    double ang = loop != null ? TangentDeg(loop, frozen[i].D) : 0;
                    recPieces.Add(new RunPiece { X = frozen[i].P.X, Y = frozen[i].P.Y, Station = i,
                        Side = 1, AngleDeg = ang, Chainage = frozen[i].D, RotDeg = kept.RotationAt(ang, turning) });
                }
                // The callback writes the run record, of kind "edge", with the rule text, the
                // outline id, the scale, the stations and the inserted handles.
                res.Placed = InsertSpots(doc, pr, t, frozen, runId, lit ? v.Wire : WireKind.Off,
                    delegate(Database db, Transaction tr, List<string> handles)
                    { RunRecords.WriteKind(db, tr, runId, "edge", t, kept.ToText(), outlineLineId,
                        ObjectId.Null, 1, unitMm, recPieces, handles, null, null, 0); });
                // Reports the placed points to the clearance check.
                ghost.Clearance.Placed(frozen.Select(s => s.P).ToList());
                res.SpacingMm = v.SpacingMm;
                ed.WriteMessage("\n" + Brand.LinePrefix + " Round an Edge · {0} × {1} ({2}).\n",
                    res.Placed, pr.Disp, RunStations.Word(v.Corners));
                return res;
            }
            finally
            {
                v.Changed -= push;
                try { ed.PointMonitor -= mon; } catch { }
                ghost.Clear();
                ghost.Clearance.Done();
                grow.Dispose();
                try { if (loop != null) loop.Dispose(); } catch { }
                // PanelEdge owns the clone that PickCurve returned, so it disposes it here.
                try { outline.Dispose(); } catch { }
            }
        }

        // Symbols owed per layer, keyed case-insensitively.
        private static readonly Dictionary<string, Dictionary<string, SymbolOwed>> _symbolOwed =
            new Dictionary<string, Dictionary<string, SymbolOwed>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Static, so it is shared by all calls for the life of the process.
        /// </summary>
        private static readonly Dictionary<ObjectId, List<Vector3d[]>> _ghostCurves =
            new Dictionary<ObjectId, List<Vector3d[]>>();

        /// <summary>
        /// Pairs a block definition with its category symbol and the layer it is owed on.
        /// </summary>
        private sealed class SymbolOwed
        {
            public LandscapeSuite.Data.BlockDef Plant;
            public LandscapeSuite.Data.CategorySymbol Sym;
            public string Layer;
            /// <summary>The area the block represents, in the drawing's square units.</summary>
            public double Spread;
        }

        /// <summary>
        /// Compute skips any member whose P is null.
        /// </summary>
        internal sealed class FillMember
        {
            public PlacingType T;
            public Prepared P;
            /// <summary>Why this member can't be placed right now ("" when it is ready).</summary>
            public string Why;
        }

        private sealed class PickedArea
        {
            public FillArea Area;
            public System.Collections.Generic.List<Point3d> Drawn;
            public ObjectId OutlineId;
            public System.Collections.Generic.List<ObjectId> Lines;
            public Point3d Seed;
            public double GapMm;
        }
        private sealed partial class FillState
        {
            private readonly Document _doc;
            private readonly WayPane _panel;
            private readonly PlacingType _t;
            private readonly Prepared _pr;
            private readonly FillValues _v;
            private readonly FillArea _area;
            private readonly Dictionary<string, FillMember> _members;
            private readonly double _ucs;
            private readonly RowFrame _line;
            private readonly double _rotDeg;
            private readonly List<double> _inBed;
            private readonly Dictionary<string, double> _stepOf;
            private RowFrame _frame;
            private bool _truncated;
            private int _shown;
            private GhostGrowth _grow;
            private PlacingKeepClear _clear;
            private const int GhostLimit = 5000;
            private readonly List<DBObject> _ghost = new List<DBObject>();
            private List<Lay.LayPt> _spots = new List<Lay.LayPt>();
            private int[] _label = new int[0];
            private List<FillMember> _live = new List<FillMember>();
            private List<int> _pcts = new List<int>();
            private int[] _counts = new int[0];
            private readonly GhostDotLayer _dots = new GhostDotLayer();
            /// <summary>
            /// ucs arrives in radians here and is converted to degrees for the start turn.
            /// </summary>
            public FillState(Document doc, WayPane panel, PlacingType t, Prepared pr, FillValues v,
                FillArea area, Dictionary<string, FillMember> members, double ucs, RowFrame line, List<double> inBed, Dictionary<string, double> stepOf)
            {
                _doc = doc; _panel = panel; _t = t; _pr = pr; _v = v; _area = area;
                _members = members; _ucs = ucs; _line = line; _rotDeg = PlaceTurn.WayStartDeg("fill", ucs * 180 / Math.PI); _inBed = inBed; _stepOf = stepOf;
            }
            /// <summary>
            /// Converts millimetres to drawing units through metres per unit. Example: 500 mm with
            /// MPerU 0.001 gives 0.5 / 0.001 = 500 units.
            /// </summary>
            private double U(double mm) { return mm / 1000.0 / _pr.MPerU; }
            /// <summary>
            /// Order of work: the live members and their shares, then the row frame, then the
            /// spots, then the counts per member, then the spread of labels.
            /// </summary>
            private void Compute()
            {
                _live = new List<FillMember>(); _pcts = new List<int>();
                foreach (MixShare s in _v.Mix)
                {
                    FillMember m;
                    // A mix entry that is unknown or not prepared is dropped along with its share,
                    // so the remaining shares need not add up to 100.
                    if (_members.TryGetValue(s.Id, out m) && m.P != null) { _live.Add(m); _pcts.Add(s.Share); }
                }
                // With no usable mix entry, the type's own member takes 100%.
                if (_live.Count == 0) { _live.Add(_members[_t.Key]); _pcts.Add(100); }
                // Line rows fall through to the long-axis branch when there is no line frame.
                if (_v.Rows == FillRows.Line && _line != null) _frame = _line;
                else if (_v.Rows == FillRows.Ucs) _frame = FillEngine.Ucs(_ucs, _area);
                else
                {
                    // Long axis: the long edge of the largest outer ring; when that frame is not
                    // clear, the UCS frame, marked as not clear.
                    List<Lay.LayPt> biggest = _area.Outers.OrderByDescending(l => Math.Abs(FillEngine.SignedArea(l))).First();
                    _frame = FillEngine.LongEdge(biggest, _ucs);
                    if (!_frame.Clear)
                    {
                        RowFrame f = FillEngine.Ucs(_ucs, _area);
                        f.Clear = false;
                        _frame = f;
                    }
                }
                double stepU = U(_v.SpacingMm);
                double gapU = U(_v.SetBackMm);
                if (_v.TouchingRows)
                {
                    _spots = FillTouch.Rows(_area, stepU, _frame, gapU, _v.Grid);
                    // Touching rows report truncation once 200000 spots are reached.
                    _truncated = _spots.Count >= 200000;
                }
                else _spots = FillEngine.Lay(_area, stepU, gapU, _v.Grid, _frame, _v.Seed, out _truncated);
                // Splits the spot count into per-member counts by share; Spread then assigns each
                // spot using the frame angle, seed and step.
                _counts = FillEngine.Shares(_spots.Count, _pcts);
                _label = FillEngine.Spread(_spots, _counts, _v.Spread, _frame.Angle, _v.Seed, stepU);
            }
        }
    }
}
