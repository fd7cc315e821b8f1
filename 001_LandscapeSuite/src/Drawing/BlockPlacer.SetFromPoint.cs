/*
 * Places furniture sets in AutoCAD with the user's picks. SetFromPoint takes a base point and then
 * loops on point prompts. A cursor monitor recomputes where the set stands via FromPoint.Lay,
 * redraws a ghost and refreshes the panel, and each click lays one set and may move the base
 * through FromPoint.After. SetAtPoints collects existing dots, ghosts a set at every one, and lays
 * them all on a single click or panel action, optionally removing the dots. Both hook panel value
 * changes and unhook them, with monitors and ghosts, in finally blocks. The remaining helpers
 * sample curves and run paths, find the nearest spot and work out facing angles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using static LandscapeSuite.Core.Placing.KeepClear;
using LandscapeSuite.UI;
using AcAp = Autodesk.AutoCAD.ApplicationServices;

namespace LandscapeSuite.Drawing
{
    public static partial class BlockPlacer
    {
        /// <summary>
        /// Place a Set From a Point — the thing your crew would otherwise pace out with a
        /// tape: pick the manhole, the tree, the corner; the set stands at the distance and
        /// along the way set in the panel, a ghost set shows where it will stand, and each
        /// click drops one there. Say “Point” to click a new point. No picture — the ghost is
        /// the block's outline.
        /// </summary>
        static PlacingOutcome SetFromPoint(AcAp.Document doc, WayPane panel,
            PlacingSet set, List<SetKit> kits, string unit, List<ThereNow> there, Rule rule)
        {
            var outcome = new PlacingOutcome();
            var ed = doc.Editor;
            var v = panel.PlaceV;
            // The negated test also catches NaN, so a zero, negative or NaN scale becomes 1
            // millimetre per unit.
            double mmPerU = FurnitureShapes.MmPer(unit); if (!(mmPerU > 0)) mmPerU = 1;
            double ucs = UcsDeg(ed), ang = UcsAngle(ed);
            Matrix3d wcs = Matrix3d.Identity;
            // If the user coordinate system cannot be read, identity stays, so world and user
            // coordinates are treated as the same; toUcs is its inverse.
            try { wcs = ed.CurrentUserCoordinateSystem; } catch { }
            Matrix3d toUcs = wcs.Inverse();
            int sets = 0;
            panel.SetCount(0);
            panel.SetFoot("Click the Point · Esc Ends", false);
            panel.SetReadout("From a Point: click the point (a manhole, a tree, a corner); "
                             + set.Name + " stands the distance from it.\n" + set.Words(unit), false);
            Focus();
            string kw;
            PointBase b = PickPoint(doc, "\n" + Brand.LinePrefix + " Place From a Point · "
                + set.Name + " — click the point (a manhole, a tree, a corner): ", mmPerU, unit, out kw);
            // A keyword from the first pick ends the command: "PAct" counts as a cancel with no
            // keyword, while any other keyword is handed up in outcome.Keyword.
            if (!string.IsNullOrEmpty(kw)) { outcome.Keyword = kw == "PAct" ? null : kw; outcome.Cancelled = outcome.Keyword == null; return outcome; }
            if (b == null) { outcome.Cancelled = true; return outcome; }
            var ghost = new SetWhereGhost();
            Point3d cursor = new Point3d(b.X, b.Y, b.Z);
            double dir = ucs;
            double sx = b.X, sy = b.Y;
            string shownKey = null;
            bool picking = false;
            // Recomputes the stand position from base, panel values and cursor, feeding the
            // previous direction back into Lay. The ghost and readout are redrawn only when force
            // is set or the "R" round-trip key shows that sx or sy really changed. The picking
            // flag mutes it during a nested base pick.
            Action<bool> show = force => {
                if (picking) return;
                dir = FromPoint.Lay(b, v, cursor.X, cursor.Y, ucs, dir, 0, mmPerU, out sx, out sy);
                string key = sx.ToString("R") + "|" + sy.ToString("R");
                if (!force && key == shownKey) return;
                shownKey = key;
                ghost.Show(SetGhostAt(kits, sx, sy, ang, mmPerU, there, rule));
                double deg = FromPoint.UcsAngle(dir, ucs);
                // The next line names the way from where the set now stands, so the panel
                // shows the mark turn as you set the distance, not only when you accept.
                panel.SetPointLive(deg);
                string line1 = FromPoint.StatusLine(v.DistanceMm, v.Measure, deg, sets, unit)
                               + "\n" + FromPoint.LiveLine(v.DistanceMm, v.Measure, b, deg, sets, unit);
                string gap = FromPoint.GapLine(v.DistanceMm, v.Measure, b.SizeMm, 0, false, unit);
                string clash = SetClashWords(kits, new List<double[]> { new[] { sx, sy, ang } }, mmPerU, there, rule, unit);
                panel.SetReadout(line1 + (gap != null ? "\n" + gap : "") + "\n"
                                 + SetsSoFar(set, sets, unit) + (clash != null ? "\n" + clash : ""), clash != null);
            };
            // Forced, because a changed distance or measure alters the readout even when the
            // position key is the same. Failures are noted rather than thrown back into the
            // panel's event.
            Action<string> onChanged = what => { try { show(true); } catch (Exception ex) { Fault.Note("SetFromPoint — the value did not reach the ghost", ex); } };
            // Fires on every cursor move and is not forced, so an unchanged position costs no
            // redraw. Errors are swallowed so the prompt keeps running.
            PointMonitorEventHandler monitor = (s, e) => { try { cursor = e.Context.ComputedPoint; show(false); } catch { } };
            try
            {
                v.Changed += onChanged;
                // Drawn once before the monitor is hooked, so the ghost shows before the cursor
                // moves.
                show(true);
                ed.PointMonitor += monitor;
                while (true)
                {
                    panel.SetFoot("Click to Place One · Point: New Point", false);
                    var opt = new PromptPointOptions("");
                    opt.SetMessageAndKeywords("\n" + Brand.LinePrefix + " " + FromPoint.Prompt(v.DistanceMm, v.Measure, b, unit, set.Name), "Point");
                    opt.UseBasePoint = true;
                    // The base point is given in user coordinates, hence the transform by toUcs;
                    // the dashed line then runs from the base to the cursor.
                    opt.BasePoint = new Point3d(b.X, b.Y, b.Z).TransformBy(toUcs);
                    opt.UseDashedLine = true;
                    Quiet(opt.Keywords);
                    var pp = ed.GetPoint(opt);
                    // The monitor is unhooked and the ghost cleared before the nested pick. The
                    // finally resets picking even if PickPoint throws.
                    if (pp.Status == PromptStatus.Keyword && pp.StringResult == "Point")
                    {
                        ed.PointMonitor -= monitor;
                        ghost.Clear();
                        panel.SetFoot("Click the Point · Esc Ends", false);
                        picking = true;
                        PointBase nb;
                        string mKw;
                        try { nb = PickPoint(doc, "\n" + Brand.LinePrefix + " Click the point: ", mmPerU, unit, out mKw); }
                        finally { picking = false; }
                        // A keyword during the re-pick ends the command. Cancelled is set only
                        // when nothing was placed and no keyword is passed on, so "PAct" after two
                        // placed sets gives Cancelled false.
                        if (!string.IsNullOrEmpty(mKw)) { if (mKw != "PAct") outcome.Keyword = mKw; outcome.Cancelled = outcome.Placed == 0 && outcome.Keyword == null; return outcome; }
                        // A null pick without a keyword keeps the old base and resumes the loop.
                        if (nb != null) b = nb;
                        ed.PointMonitor += monitor;
                        show(true);
                        continue;
                    }
                    // Any other status, such as Esc, ends through SetWhereEnd.
                    if (pp.Status != PromptStatus.OK) return SetWhereEnd(outcome, pp);
                    var w = pp.Value;
                    // The click comes back in user coordinates. Transforming by wcs matches the
                    // monitor's world-space ComputedPoint, so show recomputes sx and sy from the
                    // click itself and not from the last monitored cursor.
                    cursor = w.TransformBy(wcs);
                    show(false);
                    ghost.Clear();
                    // Placed adds whatever LaySets reports, while sets counts clicks.
                    outcome.Placed += LaySets(doc, set, kits, new List<double[]> { new[] { sx, sy, ang } }, unit, there, rule);
                    sets++;
                    panel.SetCount(sets);
                    // Depending on BaseFollows, the base may move to where this set stood, so the
                    // next one is measured from there.
                    b = FromPoint.After(b, v.BaseFollows, sx, sy, b.Z, 0, set.Name, false);
                    show(true);
                }
            }
            finally
            {
                // Runs on every return, including those inside the loop. Each cleanup step is
                // guarded so one failure does not skip the rest.
                if (onChanged != null) v.Changed -= onChanged;
                if (monitor != null) { try { ed.PointMonitor -= monitor; } catch { } }
                try { ghost.Clear(); } catch { }
                // The summary is written only when at least one click placed a set.
                if (sets > 0)
                {
                    try { ed.WriteMessage("\n" + Brand.LinePrefix + " Place From a Point · {0} × {1}: {2} · one Ctrl+Z takes them all back.\n",
                                  sets, set.Name, PlacingSets.Adds(set, sets)); } catch { }
                }
            }
        }

        /// <summary>
        /// Stand a set at every one of a picked set of points: pick the dots, circles or blocks
        /// a drawing already marks the spots with, and each spot gets the set.
        /// One act, one Ctrl+Z.
        /// </summary>
        static PlacingOutcome SetAtPoints(AcAp.Document doc, WayPane panel,
            PlacingSet set, List<SetKit> kits, string unit, List<ThereNow> there, Rule rule)
        {
            var outcome = new PlacingOutcome();
            var ed = doc.Editor;
            var v = panel.PlaceV;
            double mmPerU = FurnitureShapes.MmPer(unit); if (!(mmPerU > 0)) mmPerU = 1;
            double ang = UcsAngle(ed);
            panel.SetCount(0);
            panel.SetFoot("Pick the Dots, Circles or Blocks", false);
            panel.SetReadout("At Points: pick the dots, circles or blocks that mark the spots; each "
                             + "gets one " + set.Name + ". Type Similar first to take every one like "
                             + "those you pick.", false);
            Focus();
            // A null result returns the outcome as PickDotSpots left it.
            var picked = PickDotSpots(doc, set.Name, outcome, out var dotIds, out bool similar);
            if (picked == null) return outcome;
            // Every station gets the same UCS angle, stored as x, y, angle.
            var stations = picked.Select(q => new[] { q.X, q.Y, ang }).ToList();
            var ghost = new SetWhereGhost();
            Action say = () => {
                string clash = SetClashWords(kits, stations, mmPerU, there, rule, unit);
                panel.SetCount(stations.Count);
                panel.SetAct("Place " + stations.Count);
                panel.SetReadout(stations.Count + " spot" + (stations.Count == 1 ? "" : "s")
                                 + (similar ? " (every one like those picked)" : "") + " · each gets " + set.Name
                                 + "\n" + SetLine(set, stations.Count, unit)
                                 + "\nThe dots are " + (v.RemoveDots ? "removed" : "kept") + " · one act, one Ctrl+Z."
                                 + (clash != null ? "\n" + clash : ""), clash != null);
            };
            Action<string> onChanged = what => { try { say(); } catch { } };
            try
            {
                // One ghost for all stations, merged into a single list.
                ghost.Show(stations.SelectMany(st => SetGhostAt(kits, st[0], st[1], st[2], mmPerU, there, rule)).ToList());
                say();
                v.Changed += onChanged;
                panel.SetFoot(PlacingFoot.ClickOrAct("fill", stations.Count), false);
                var opt = new PromptPointOptions("\n" + Brand.LinePrefix + " Click to place a " + set.Name
                                                 + " at every spot, or Place in the panel (Esc cancels): ");
                Quiet(opt.Keywords);
                var res = ed.GetPoint(opt);
                // Either a click or the panel's "PAct" keyword places. The click's position is not
                // used, any other keyword is handed up, and any other status cancels.
                bool act = res.Status == PromptStatus.Keyword && res.StringResult == "PAct";
                if (res.Status == PromptStatus.Keyword && !act) { outcome.Keyword = res.StringResult; return outcome; }
                if (res.Status != PromptStatus.OK && !act) { outcome.Cancelled = true; return outcome; }
                ghost.Clear();
                outcome.Placed = LaySets(doc, set, kits, stations, unit, there, rule);
                // Dots are removed only after the sets are laid, and only when RemoveDots is on.
                int removed = v.RemoveDots ? RemoveDots(doc, dotIds) : 0;
                ed.WriteMessage("\n" + Brand.LinePrefix + " Place at Points · {0} × {1}: {2}{3} · one Ctrl+Z takes it back.\n",
                              stations.Count, set.Name, PlacingSets.Adds(set, stations.Count), v.RemoveDots ? " · " + removed + " dots removed" : " · the dots kept");
                return outcome;
            }
            finally
            {
                v.Changed -= onChanged;
                try { ghost.Clear(); } catch { }
            }
        }

        // ------------------------------------------------------------ other geometry

        internal static double TangentDeg(Curve c, double d)
        {
            try
            {
                // The distance is clamped at zero, and the first derivative at that parameter
                // gives the tangent. For example, a tangent of (0, 1) yields 90. A near-zero
                // tangent or any exception yields 0 degrees.
                double p = c.GetParameterAtDistance(Math.Max(0, d));
                Vector3d t = c.GetFirstDerivative(p);
                if (t.Length < 1e-12) return 0;
                return Math.Atan2(t.Y, t.X) * 180 / Math.PI;
            }
            catch { return 0; }
        }

        internal static Point3d AtDist(Curve c, double d, double len)
        {
            // The distance is clamped to 0..len. If the exact end throws, it retries a hair short
            // by len × 1e-9, and finally falls back to StartPoint.
            try { return c.GetPointAtDist(Math.Max(0, Math.Min(len, d))); }
            catch
            {
                try { return c.GetPointAtDist(Math.Max(0, Math.Min(len, d) - len * 1e-9)); }
                catch { return c.StartPoint; }
            }
        }

        internal static double CurveLen(Curve c)
        {
            // Length is the absolute difference of the distances at the end and start parameters,
            // or 0 if either call throws.
            try { return Math.Abs(c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam)); }
            catch { return 0; }
        }

        /// <summary>Each dark band as its own row of sampled points — never joined, so a gap shows.</summary>
        static List<List<Point3d>> DarkRuns(Curve c, double len, IList<double[]> dark, bool loop)
        {
            var runs = new List<List<Point3d>>();
            foreach (var run in dark)
            {
                var pts = new List<Point3d>();
                // Takes 17 samples with both ends included. On a loop each distance wraps into
                // 0..len, so with len 100 a band from 90 to 110 runs 90…100, then 0…10 across the
                // seam.
                for (int i = 0; i <= 16; i++)
                {
                    double d = run[0] + (run[1] - run[0]) * i / 16;
                    if (loop) { d %= len; if (d < 0) d += len; }
                    pts.Add(AtDist(c, d, len));
                }
                runs.Add(pts);
            }
            return runs;
        }

        /// <summary>Same, along a run path.</summary>
        static List<List<Point3d>> DarkRunsOn(RunPath line, IList<double[]> dark, double z)
        {
            var runs = new List<List<Point3d>>();
            if (line == null || dark == null) return runs;
            foreach (var run in dark)
            {
                var pts = new List<Point3d>();
                for (int i = 0; i <= 16; i++)
                {
                    // Distances are clamped into 0..Length rather than wrapped, and only x and y
                    // are taken, with z supplied by the caller.
                    line.At(Math.Max(0, Math.Min(line.Length, run[0] + (run[1] - run[0]) * i / 16)), out double x, out double y, out _, out _);
                    pts.Add(new Point3d(x, y, z));
                }
                runs.Add(pts);
            }
            return runs;
        }

        /// <summary>
        /// Returns -1 for a null or empty list or no point. The strict less-than keeps the first
        /// spot on ties.
        /// </summary>
        static int Nearest(List<PieceSpot> spots, Point3d? at)
        {
            if (spots == null || spots.Count == 0 || at == null) return -1;
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < spots.Count; i++)
            {
                double d = spots[i].P.DistanceTo(at.Value);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// The panel's facing applies only when the piece has a front, otherwise Along. The fixed
        /// angle is offset by the UCS rotation.
        /// </summary>
        static double FacingOf(PlacingType t, PieceValues v, double tangentDeg, int side, double ucs)
        {
            return RunStations.FacingDeg(
                t.Piece != null && t.Piece.HasFront ? (Facing)v.Facing : Facing.Along,
                tangentDeg, side, v.FixedDeg + ucs, ucs);
        }
    }
}
