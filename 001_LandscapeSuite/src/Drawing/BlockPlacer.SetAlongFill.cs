/*
 * Places a set of pieces by three modes: at stations along a picked line, polyline or arc; at
 * every point of a grid inside a closed outline; or one at a time at a typed chainage and offset
 * from a line. Each mode takes a curve, either handed over by Core.DropSeed or picked at a prompt.
 * It then runs a live ghost of the set's pieces, whose readout reports clashes with pieces already
 * there. Panel edits reach the ghost through the values' Changed event, and the cursor reaches it
 * through the editor's PointMonitor. LaySets writes the chosen stations. Every run ends in a
 * finally block that unhooks both handlers and clears the ghost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using System.Xml.XPath;
using System.IO.Compression;
using System.Data;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        // ================= Along a Path =================
        // Like Along a Path for a plant: the set stands at every spacing along a line, polyline or arc, turned to the path.
        private static PlacingOutcome SetAlong(Document doc, WayPane panel, Core.Placing.PlacingType t,
            Core.Placing.PlacingSet set, List<SetKit> kits, string unit, List<Core.Placing.ThereNow> there,
            Core.Placing.KeepClear.Rule rule)
        {
            PlacingOutcome outcome = new PlacingOutcome();
            Editor ed = doc.Editor;
            Core.Placing.PathValues v = panel.PathV;
            // The negated test also catches NaN, not only zero or negatives, so every later
            // division by mmPerU has a usable divisor of at least 1.
            double mmPerU = Core.FurnitureShapes.MmPer(unit); if (!(mmPerU > 0)) mmPerU = 1;
            panel.SetCount(0);
            panel.SetFoot("Click the Path · Esc Ends", false);
            panel.SetReadout("Click the path: a line, a polyline or an arc. " + set.Name
                + " is laid at every station, turned to the path.\n" + set.Words(unit), false, null);
            Focus();

            ObjectId sourceId;
            ObjectId curveId;
            // A curve already handed over skips the prompt entirely, so the keyword and cancel
            // exits below apply only to a picked path.
            if (Core.DropSeed.TakeCurve(out sourceId)) { curveId = sourceId; }
            else
            {
                PromptEntityOptions peo = new PromptEntityOptions("\n" + Core.Brand.LinePrefix
                    + " Along a Path · " + set.Name + " — select the path (line / polyline / arc): ");
                peo.SetRejectMessage("\nPick a line, polyline or arc.");
                // Passing false admits every Curve subclass, so the reject message only fires for
                // non-curves such as text or blocks.
                peo.AddAllowedClass(typeof(Curve), false);
                Quiet(peo.Keywords);
                PromptEntityResult pr = ed.GetEntity(peo);
                // A keyword ends this mode and travels back in outcome.Keyword so the caller can
                // act on it; Esc or any other non-OK status is a plain cancel.
                if (pr.Status == PromptStatus.Keyword) { outcome.Keyword = pr.StringResult; return outcome; }
                if (pr.Status != PromptStatus.OK) { outcome.Cancelled = true; return outcome; }
                curveId = pr.ObjectId;
            }

            Curve ghostCurve = null;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Curve c0 = tr.GetObject(curveId, OpenMode.ForRead) as Curve;
                // The curve is cloned inside the transaction because the ghost session queries it
                // long after the transaction closes. A failed clone leaves ghostCurve null and
                // stops the run just below, so the finally block can dispose it without a null
                // check.
                if (c0 != null) { try { ghostCurve = c0.Clone() as Curve; } catch { } }
                tr.Commit();
            }
            if (ghostCurve == null) {
                ed.WriteMessage("\n" + Core.Brand.LinePrefix + " That path cannot be used.\n");
                outcome.Cancelled = true; return outcome;
            }

            double unitPerMeter = MetersPer(unit);
            PathPlaceSession sess = null;
            PointMonitorEventHandler monH = null;
            Action<string> onPanel = null;

            // The lambda reads sess when it is called, not when it is built, so it must only run
            // after sess is assigned. Each station is x, y and the path's angle at that point.
            Func<IList<double[]>> stations = () => sess.Points.Select(p => new[] { p.X, p.Y, PathAngle(ghostCurve, p) }).ToList();

            try
            {
                // Half the set's length in drawing units, floored at 0.001. For example, a 2400 mm
                // set with mmPerU 1000 gives 2400 / 1000 / 2 = 1.2.
                double clear = Math.Max(set.LengthMm / mmPerU / 2.0, 0.001);
                sess = new PathPlaceSession(ghostCurve, 0.0, v.SpacingMm / 1000.0 / unitPerMeter, clear, false, unitPerMeter, false, ed, v.Even);
                sess.Unit = unit;
                // SetSpots returns one spot per kit in kit order, so kipit[ix] pairs with
                // kits[ix]; every piece is turned to the path's angle at this station.
                sess.GhostsAt = (p) =>
                {
                    double ang = PathAngle(ghostCurve, p);
                    List<Entity> g = new List<Entity>();
                    List<double[]> kipit = SetSpots(kits, p.X, p.Y, ang, mmPerU);
                    for (int ix = 0; ix < kits.Count; ix++)
                    {
                        g.Add(SetGhost(kits[ix], kipit[ix]));
                        if (there != null && there.Count > 0)
                        {
                            // Each piece is tested alone against what is already there. A hit adds
                            // a red ring at 1.15 times the piece's radius, and the 1e-6 floor
                            // keeps a zero radius from making an invalid circle.
                            List<double[]> one = new List<double[]>(); one.Add(new double[] { kipit[ix][0], kipit[ix][1] });
                            var hit = Core.Placing.KeepClear.Find(one, kits[ix].Piece, there, rule, mmPerU);
                            if (hit.Count > 0) g.Add(new Circle(new Point3d(kipit[ix][0], kipit[ix][1], 0.0), Vector3d.ZAxis, Math.Max(kits[ix].RU, 1e-6) * 1.15) { ColorIndex = 1 }); // overlapping pieces -- tell it
                        }
                    }
                    return g;
                };
                // The session's own text speaks of plants and is reworded to sets. Clashes are
                // counted over every current station, and any clash turns the readout into a
                // warning. Failures are swallowed so a readout error cannot break cursor tracking.
                sess.Readout = (txt, warn) =>
                {
                    try
                    {
                        int at = sess.Points.Count;
                        IList<double[]> now = stations();
                        string clash = SetClashWords(kits, now, mmPerU, there, rule, unit);
                        panel.SetCount(at);
                        panel.SetReadout(SetLine(set, at, unit) + "\n" + (txt ?? "").Replace(" plants ", " sets ")
                            + (clash != null ? "\n" + clash : ""), warn || clash != null, null);
                    }
                    catch { }
                };
                onPanel = (what) =>
                {
                    try
                    {
                        // The panel's spacing is in millimetres and the session takes metres. For
                        // "count", the session returns a new spacing in metres, which is fed back
                        // to the panel in millimetres so the panel shows what the nudge produced.
                        if (what == "spacing") sess.SetSpacingMeters(v.SpacingMm / 1000.0);
                        else if (what == "even") sess.SetEven(v.Even);
                        else if (what == "count") { double ns = sess.NudgeCount(v.CountStep); v.Follow(ns * 1000.0); panel.ShowSpacing(); }
                    }
                    catch (System.Exception ex) { Core.Fault.Note("PanelSet — the panel's value did not reach the ghost", ex); }
                };
                // Both subscriptions are removed in the finally block; leaving either in place
                // would keep driving a dead session after this method returns.
                v.Changed += onPanel;
                monH = (s, e) => { try { sess.UpdateCursor(e.Context.ComputedPoint); } catch { } };
                ed.PointMonitor += monH;
                sess.GhostBlock(ObjectId.Null, 1.0, ObjectId.Null);
                sess.PushReadout();
                panel.SetFoot(Core.Placing.PlacingFoot.MoveToFit(sess.Points.Count), false);
                Focus();
                PromptPointOptions cpo = new PromptPointOptions("");
                cpo.SetMessageAndKeywords("\n" + Core.Brand.LinePrefix + " Move to fit, click to place the sets, or [Full] path (Esc cancels): ", "Full");
                Quiet(cpo.Keywords);
                PromptPointResult cpr = ed.GetPoint(cpo);
                // The monitor is removed as soon as the prompt returns, so a late cursor move
                // cannot shift the stations before they are read. Nulling monH stops the finally
                // block from removing it a second time.
                ed.PointMonitor -= monH; monH = null;
                // "Full" fills the whole path. "PAct" comes from the panel and accepts the
                // stations as they stand. Any other keyword leaves the mode.
                bool wantFull = cpr.Status == PromptStatus.Keyword && cpr.StringResult == "Full";
                bool wantPanel = cpr.Status == PromptStatus.Keyword && cpr.StringResult == "PAct";
                if (cpr.Status == PromptStatus.Keyword && !wantFull && !wantPanel) { outcome.Keyword = cpr.StringResult; return outcome; }
                // FillFull runs before the status test because a keyword result is never OK; the
                // wantFull and wantPanel exemptions let both keywords reach the placing below.
                if (wantFull) sess.FillFull();
                if (cpr.Status != PromptStatus.OK && !wantFull && !wantPanel) { outcome.Cancelled = true; return outcome; }
                // Stations are read before ClearGhost, since clearing may drop the session's
                // points.
                IList<double[]> chosen = stations();
                sess.ClearGhost();
                if (chosen.Count == 0) { outcome.Cancelled = true; return outcome; }

                // LaySets returns how many pieces it placed, and that count becomes the outcome.
                outcome.Placed = LaySets(doc, set, kits, chosen, unit, there, rule);
                outcome.SpacingMm = v.SpacingMm;
                ed.WriteMessage("\n" + Core.Brand.LinePrefix
                    + " Along a Path · {0} × {1}: {2}.\n",
                    chosen.Count, set.Name, Core.Placing.PlacingSets.Adds(set, chosen.Count));
                return outcome;
            }
            finally
            {
                // Runs on every return path, including keyword and cancel exits. ghostCurve is
                // never null here, because the null case returns before the try.
                if (onPanel != null) v.Changed -= onPanel;
                if (monH != null) { try { ed.PointMonitor -= monH; } catch { } }
                if (sess != null) try { sess.ClearGhost(); } catch { }
                try { ghostCurve.Dispose(); } catch { }
            }
        }

        // ================= Fill an Area =================
        // As Fill an Area for a plant: the set at every point of the grid over a closed outline, at the spacing.
        private static PlacingOutcome SetFill(Document doc, WayPane panel, Core.Placing.PlacingType t,
            Core.Placing.PlacingSet set, List<SetKit> kits, string unit, List<Core.Placing.ThereNow> there,
            Core.Placing.KeepClear.Rule rule)
        {
            PlacingOutcome outcome = new PlacingOutcome();
            Editor ed = doc.Editor;
            Core.Placing.FillValues v = panel.FillV;
            double mmPerU = Core.FurnitureShapes.MmPer(unit); if (!(mmPerU > 0)) mmPerU = 1;
            panel.SetCount(0);
            panel.SetFoot("Click the Area's Outline · Esc Ends", false);
            panel.SetReadout("Click a closed outline: " + set.Name + " is laid at every point of the grid.\n" + set.Words(unit), false, null);
            Focus();

            ObjectId sourceId;
            ObjectId curveId;
            if (Core.DropSeed.TakeCurve(out sourceId)) { curveId = sourceId; }
            else
            {
                PromptEntityOptions peo = new PromptEntityOptions("\n" + Core.Brand.LinePrefix
                    + " Fill an Area · " + set.Name + " — select the closed area (polyline / circle): ");
                peo.SetRejectMessage("\nPick a closed polyline or circle."); peo.AddAllowedClass(typeof(Curve), false);
                Quiet(peo.Keywords);
                PromptEntityResult pr = ed.GetEntity(peo);
                if (pr.Status == PromptStatus.Keyword) { outcome.Keyword = pr.StringResult; return outcome; }
                if (pr.Status != PromptStatus.OK) { outcome.Cancelled = true; return outcome; }
                curveId = pr.ObjectId;
            }

            // Only closed curves and circles are flattened; an open curve leaves the list empty,
            // so the check below rejects it.
            List<Point2d> shape = new List<Point2d>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Curve c = tr.GetObject(curveId, OpenMode.ForRead) as Curve;
                if (c != null)
                {
                    if (c.Closed || c is Circle) FlattenClosedCurve(c, shape);
                }
                tr.Commit();
            }
            // Fewer than three points encloses no area, so the run stops before any session is
            // built.
            if (shape.Count < 3) {
                ed.WriteMessage("\n" + Core.Brand.LinePrefix + " That isn't a closed area.\n");
                outcome.Cancelled = true; return outcome;
            }
            PlacingInFlower.Bed(doc, panel, t, shape);

            double unitPerMeter = MetersPer(unit);
            FillAreaSession sess = null;
            Action<string> onPanel = null;

            try
            {
                Matrix3d? ucs = null;
                // Reading the UCS may throw; the session then gets null in place of a matrix.
                try { ucs = ed.CurrentUserCoordinateSystem; } catch { }
                double clear = Math.Max(set.LengthMm / mmPerU / 2.0, 0.001);
                sess = new FillAreaSession(shape, v.SpacingMm / 1000.0 / unitPerMeter, clear,
                    unitPerMeter, 0.0, v.Lattice, true, false, ucs);
                sess.Unit = unit;
                // Every grid station shares this one UCS angle, unlike the path mode, where each
                // station takes the tangent angle.
                double ang = UcsAngle(ed);
                Func<IList<double[]>> stations = () => sess.Points.Select(p => new[] { p.X, p.Y, ang }).ToList();
                // Fill ghosts carry no red clash rings; clashes show only as readout text.
                sess.GhostsAt = (p) =>
                {
                    List<double[]> kipit = SetSpots(kits, p.X, p.Y, ang, mmPerU);
                    List<Entity> g = new List<Entity>();
                    for (int ix = 0; ix < kits.Count; ix++) g.Add(SetGhost(kits[ix], kipit[ix]));
                    return g;
                };
                sess.Readout = (txt, warn) =>
                {
                    try
                    {
                        int at = sess.Points.Count;
                        string clash = SetClashWords(kits, stations(), mmPerU, there, rule, unit);
                        panel.SetCount(at);
                        panel.SetReadout(SetLine(set, at, unit) + (clash != null ? "\n" + clash : ""), clash != null, null);
                    }
                    catch { }
                };
                // Only spacing and lattice changes are forwarded; any other change name is ignored
                // here.
                onPanel = (what) =>
                {
                    try
                    {
                        if (what == "spacing") sess.SetSpacingMeters(v.SpacingMm / 1000.0);
                        else if (what == "lattice") sess.SetLattice(v.Lattice);
                    }
                    catch (System.Exception ex) { Core.Fault.Note("PanelSet — the panel's value did not reach the ghost", ex); }
                };
                v.Changed += onPanel;
                // No PointMonitor is hooked in this mode, because the grid depends only on the
                // outline and the panel values, not on the cursor.
                sess.GhostBlock(ObjectId.Null, 1.0, ObjectId.Null);
                sess.PushReadout();
                panel.SetFoot(Core.Placing.PlacingFoot.ClickOrAct("fill", sess.Points.Count), false);
                Focus();
                PromptPointOptions fpo = new PromptPointOptions("\n" + Core.Brand.LinePrefix + " Set the values in the panel; click to place the sets (Esc cancels): ");
                Quiet(fpo.Keywords);
                PromptPointResult fpr = ed.GetPoint(fpo);
                // The clicked point itself is not used. A click or the panel's "PAct" accepts the
                // grid, another keyword leaves the mode, and Esc cancels.
                bool wantPanel = fpr.Status == PromptStatus.Keyword && fpr.StringResult == "PAct";
                if (fpr.Status == PromptStatus.Keyword && !wantPanel) { outcome.Keyword = fpr.StringResult; return outcome; }
                if (fpr.Status != PromptStatus.OK && !wantPanel) { outcome.Cancelled = true; return outcome; }
                IList<double[]> chosen = stations();
                sess.ClearGhost();
                // An empty grid is reported as cancelled, with a message, rather than as zero
                // placed.
                if (chosen.Count == 0) {
                    ed.WriteMessage("\n" + Core.Brand.LinePrefix + " Nothing placed: the area is smaller than the spacing.\n");
                    outcome.Cancelled = true; return outcome;
                }
                outcome.Placed = LaySets(doc, set, kits, chosen, unit, there, rule);
                ed.WriteMessage("\n" + Core.Brand.LinePrefix
                    + " Fill an Area · {0} × {1}: {2}.\n",
                    chosen.Count, set.Name, Core.Placing.PlacingSets.Adds(set, chosen.Count));
                return outcome;
            }
            finally
            {
                // No monitor to remove here, but the Changed handler must go, or later panel edits
                // would reach a cleared session.
                if (onPanel != null) v.Changed -= onPanel;
                if (sess != null) try { sess.ClearGhost(); } catch { }
            }
        }

        // Places the set by the panel's chosen way -- from a line, from a point, at points -- or null for any other way.
        private static PlacingOutcome SetPlaceWhere(Document doc, WayPane panel, Core.Placing.PlacingType t,
            Core.Placing.PlacingSet set, List<SetKit> kits, string unit, List<Core.Placing.ThereNow> there,
            Core.Placing.KeepClear.Rule rule)
        {
            // A null return tells the caller this method did not handle the chosen way, so it can
            // fall through to its own modes.
            switch (panel.PlaceV.Where)
            {
                case Core.Placing.PlaceWhere.FromLine: return SetFromLine(doc, panel, set, kits, unit, there, rule);
                case Core.Placing.PlaceWhere.FromPoint: return SetFromPoint(doc, panel, set, kits, unit, there, rule);
                case Core.Placing.PlaceWhere.AtPoints: return SetAtPoints(doc, panel, set, kits, unit, there, rule);
            }
            return null;
        }
        // A set's pieces in plan about a station, at a world spot and angle.
        private static List<Entity> SetGhostAt(List<SetKit> kits, double x, double y, double angle, double mmPerU,
            List<Core.Placing.ThereNow> there, Core.Placing.KeepClear.Rule rule)
        {
            // This is the same per-piece ghost and clash-ring build that SetAlong does inline, for
            // a single station.
            List<Entity> g = new List<Entity>();
            List<double[]> kipit = SetSpots(kits, x, y, angle, mmPerU);
            for (int ix = 0; ix < kits.Count; ix++)
            {
                g.Add(SetGhost(kits[ix], kipit[ix]));
                if (there != null && there.Count > 0)
                {
                    List<double[]> one = new List<double[]>(); one.Add(new double[] { kipit[ix][0], kipit[ix][1] });
                    var hit = Core.Placing.KeepClear.Find(one, kits[ix].Piece, there, rule, mmPerU);
                    if (hit.Count > 0) g.Add(new Circle(new Point3d(kipit[ix][0], kipit[ix][1], 0.0), Vector3d.ZAxis, Math.Max(kits[ix].RU, 1e-6) * 1.15) { ColorIndex = 1 }); // overlapping pieces -- tell them
                }
            }
            return g;
        }
        private static string SetsSoFar(Core.Placing.PlacingSet set, int sets, string unit)
        {
            // Before anything is placed, the set's description is shown. After that, a count such
            // as "3 sets in this run" is shown with the undo note.
            if (sets == 0) return set.Words(unit);
            return SetLine(set, sets, unit) + "\n" + (sets == 1 ? "1 set" : sets + " sets") + " in this run · one Ctrl+Z takes them all back.";
        }
        private static PlacingOutcome SetWhereEnd(PlacingOutcome o, PromptResult r)
        {
            // "PAct" is not passed back as a keyword. The run counts as cancelled only when
            // nothing was placed and no keyword is passed back; for example, Esc after two placed
            // sets is not a cancel.
            if (r != null && r.Status == PromptStatus.Keyword && r.StringResult != "PAct") o.Keyword = r.StringResult;
            o.Cancelled = o.Placed == 0 && o.Keyword == null;
            return o;
        }

        // From a Line: the draughtsman picks a line, polyline or arc and types a chainage and an offset in the panel; the side
        // follows the cursor, and every click places one set there -- or [Line] picks another line.
        private static PlacingOutcome SetFromLine(Document doc, WayPane panel, Core.Placing.PlacingSet set,
            List<SetKit> kits, string unit, List<Core.Placing.ThereNow> there, Core.Placing.KeepClear.Rule rule)
        {
            PlacingOutcome outcome = new PlacingOutcome();
            Editor ed = doc.Editor;
            Core.Placing.PlaceValues v = panel.PlaceV;
            double mmPerU = Core.FurnitureShapes.MmPer(unit); if (!(mmPerU > 0)) mmPerU = 1;
            double ang = UcsAngle(ed);
            int sets = 0;
            panel.SetCount(0);
            panel.SetFoot("Click the Line · Esc Ends", false);
            panel.SetReadout("From a Line: click the line (a kerb, an edge, a grid line); " + set.Name
                + " stands at the chainage, off the line on the cursor's side.\n" + set.Words(unit), false, null);
            Focus();

            string keyword; ObjectId id;
            Curve curve = PickCurve(ed, "\n" + Core.Brand.LinePrefix + " Place From a Line · " + set.Name + " — select the line: ", false, out keyword, out id);
            // A "PAct" keyword from the picker ends the mode as a cancel with no keyword; any
            // other keyword is handed to the caller.
            if (keyword != null && keyword.Length > 0) { outcome.Keyword = keyword == "PAct" ? null : keyword; outcome.Cancelled = outcome.Keyword == null; return outcome; }
            if (curve == null) { outcome.Cancelled = true; return outcome; }
            // Only the RunPath is kept, so the picked curve is disposed at once; a null path or
            // one shorter than 1e-9 is rejected as having no length.
            Core.Placing.RunPath line = PathOf(curve);
            try { curve.Dispose(); } catch { }
            if (line == null || line.Length < 1e-9) {
                ed.WriteMessage("\n" + Core.Brand.LinePrefix + " That line has no length.\n");
                outcome.Cancelled = true; return outcome;
            }

            // A positive side reads as left of the line's direction, a negative one as right; it
            // starts on the left until the cursor says otherwise.
            int side = 1;
            double sx = 0, sy = 0;
            SetWhereGhost ghost = new SetWhereGhost();
            Action show = () =>
            {
                // Chainage and offset are typed in millimetres and turned into drawing units.
                // SpotOnLine writes the spot into sx and sy, and that captured spot is what each
                // click places.
                double ch = v.ChainageMm / mmPerU; double off = v.OffsetMm / mmPerU;
                SpotOnLine(line, ch, off, side, out sx, out sy);
                List<Entity> only = SetGhostAt(kits, sx, sy, ang, mmPerU, there, rule);
                ghost.Show(only);
                // A chainage past the line's length is flagged and turns the readout into a
                // warning. For example, a chainage of 12 on a line of length 10 reports the line's
                // end.
                string far = ch > line.Length + 1e-9 ? " · past the line's end (" + Core.Placing.PlacingWords.Len(line.Length, unit) + "): at its end" : "";
                List<double[]> here = new List<double[]>();
                here.Add(new double[] { sx, sy, ang });
                string clash = SetClashWords(kits, here, mmPerU, there, rule, unit);
                panel.SetReadout(Core.Placing.PlacingWords.Len(ch, unit) + " along the line, " + Core.Placing.PlacingWords.Len(off, unit)
                    + " off it · " + (side > 0 ? "left" : "right") + " of its direction" + far + "\n" + SetsSoFar(set, sets, unit) + (clash != null ? "\n" + clash : ""),
                    far.Length > 0 || (clash != null), "Type the chainage and the offset in the panel; the cursor's side is the side.");
            };
            PointMonitorEventHandler monH = null;
            Action<string> onPanel = null;
            try
            {
                show();
                onPanel = (what) => { try { show(); } catch (System.Exception ex) { Core.Fault.Note("SetFromLine — the value did not reach the ghost", ex); } };
                v.Changed += onPanel;
                // The cursor is projected onto the line only to learn its side. A side of 0,
                // meaning on the line, is ignored, and the ghost is redrawn only when the side
                // actually changes.
                monH = (s, e) =>
                {
                    try
                    {
                        double along; int cursorSide;
                        line.Project(e.Context.ComputedPoint.X, e.Context.ComputedPoint.Y, out along, out cursorSide);
                        if (cursorSide != 0 && cursorSide != side) { side = cursorSide; show(); }
                    }
                    catch {}
                };
                ed.PointMonitor += monH;
                // Loops until a non-OK, non-"Line" result; each accepted click places one set and
                // shows the ghost again.
                for (;;)
                {
                    panel.SetFoot("Click to Place One · Line: New Line", false);
                    PromptPointOptions ppo = new PromptPointOptions("");
                    ppo.SetMessageAndKeywords("\n" + Core.Brand.LinePrefix + " Click to place one " + set.Name
                        + " at the chainage, or [Line] (Esc ends): ", "Line");
                    Quiet(ppo.Keywords);
                    PromptPointResult ppr = ed.GetPoint(ppo);
                    if (ppr.Status == PromptStatus.Keyword && ppr.StringResult == "Line")
                    {
                        // The monitor is unhooked while the new line is picked, so cursor moves
                        // during the pick cannot flip the side. A failed pick or a zero-length
                        // path keeps the old line.
                        ed.PointMonitor -= monH; string lk; ObjectId lid; Curve fresh = PickCurve(ed, "\n" + Core.Brand.LinePrefix + " Select the line: ", false, out lk, out lid);
                        if (fresh != null) { Core.Placing.RunPath np = PathOf(fresh); try { fresh.Dispose(); } catch { } if (np != null && np.Length > 1e-9) { line = np; } }
                        ed.PointMonitor += monH;
                        show();
                        continue;
                    }
                    // Esc or any other keyword ends the run through SetWhereEnd, which decides
                    // between a cancel and a passed-back keyword from the count placed.
                    if (ppr.Status != PromptStatus.OK) return SetWhereEnd(outcome, ppr);
                    // The ghost is cleared before laying, and the set goes at the spot from
                    // show(), not at the clicked point.
                    ghost.Clear();
                    {
                        List<double[]> one = new List<double[]>();
                        one.Add(new double[] { sx, sy, ang });
                        outcome.Placed += LaySets(doc, set, kits, one, unit, there, rule);
                    }
                    // The count and the readout are refreshed, and show() redraws the ghost for
                    // the next placement.
                    sets++; panel.SetCount(sets);
                    show();
                }
            }
            finally
            {
                if (onPanel != null) v.Changed -= onPanel;
                if (monH != null) { try { ed.PointMonitor -= monH; } catch { } }
                try { ghost.Clear(); } catch { }
                // The summary is written only when something was placed, and a failure while
                // writing it is swallowed so the cleanup still completes.
                if (sets > 0) { try { ed.WriteMessage("\n" + Core.Brand.LinePrefix + " Place From a Line · {0} × {1}: {2} · one Ctrl+Z takes them all back.\n", sets, set.Name, Core.Placing.PlacingSets.Adds(set, sets)); } catch { } }
            }
        }
    }
}
