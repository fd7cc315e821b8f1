using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Along a Path and Fill an Area: two panel-driven placements that share the ghost,
    /// the readout and the insert. Along a Path rides a picked curve; Fill an Area grids
    /// a picked closed outline.
    /// </summary>
    public static partial class BlockPlacer
    {
        #region The panel — along a path

        /// <summary>
        /// Along a Path, run from the panel. The curve is picked once and cloned; the
        /// run then follows the panel's values: a change of Spacing re-spreads the
        /// ghost, the Spacing / Nearest to fit choice re-keeps the run, and a count
        /// step nudges the count and writes the resulting spacing back to the panel.
        /// </summary>
        internal static PlacingOutcome PanelAlong(Document doc, LandscapeSuite.UI.WayPane panel,
            PlacingType t, Prepared pr, PathValues v)
        {
            PlacingOutcome result = new PlacingOutcome();
            Editor ed = doc.Editor;

            panel.SetCount(0);
            panel.SetFoot("Click the Path · Esc Ends", false);
            panel.SetReadout("Click the path: a line, a polyline or an arc.", false,
                panel.PathExtra(v.SpacingMm));
            Focus();

            // A curve handed over by the drop seed when one is there; else pick as always.
            ObjectId pid;
            if (!DropSeed.TakeCurve(out pid))
            {
                PromptEntityOptions peo = new PromptEntityOptions("\n" + Brand.LinePrefix
                    + " Along a Path · " + pr.Disp + " — select the path (line / polyline / arc): ");
                peo.SetRejectMessage("\nPick a line, polyline or arc.");
                peo.AddAllowedClass(typeof(Curve), exactMatch: false);
                Quiet(peo.Keywords);

                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status == PromptStatus.Keyword)
                {
                    result.Keyword = per.StringResult;
                    return result;
                }

                if (per.Status != PromptStatus.OK)
                {
                    result.Cancelled = true;
                    return result;
                }

                pid = per.ObjectId;
            }

            Curve path = null;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Curve pc = tr.GetObject(pid, OpenMode.ForRead) as Curve;
                if (pc != null)
                {
                    try { path = pc.Clone() as Curve; }
                    catch { }
                }
                tr.Commit();
            }

            if (path == null)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " That path cannot be used.\n");
                result.Cancelled = true;
                return result;
            }

            PathPlaceSession s = null;
            PointMonitorEventHandler pm = null;
            Action<string> follow = null;
            object dynmode = null;
            try
            {
                // DYNMODE is read first so the finally block can put back exactly what the user
                // had; a null read means it is left alone on the way out.
                try { dynmode = Application.GetSystemVariable("DYNMODE"); } catch { }
                // Dynamic input is turned off while the ghost follows the cursor, and the previous
                // value is restored in the finally block.
                try { if (dynmode != null) Application.SetSystemVariable("DYNMODE", 0); } catch { }

                // Panel spacing is in millimetres; the session works in drawing units. With 1500
                // mm and MPerU 0.001 (millimetre drawings) this gives 1500 units; with MPerU 1 it
                // gives 1.5.
                double spacing0 = v.SpacingMm / 1000.0 / pr.MPerU;
                s = new PathPlaceSession(path, 0.0, spacing0, pr.GhostR, drawGuide: false,
                    metersPerUnit: pr.MPerU, skipAnchor: false, ed: ed,
                    even: v.Even)
                {
                    Unit = pr.Unit,
                };

                s.GhostBlock(pr.Btr, pr.Scale, pr.Layer);
                // The lambdas capture this local rather than s, so they keep pointing at this
                // session.
                PathPlaceSession sess = s;
                sess.Readout = (txt, warn) =>
                {
                    try
                    {
                        // The readout is driven by the session and may fire at any time while the
                        // prompt is open; a panel failure here must not break the cursor tracking,
                        // so it is swallowed.
                        panel.SetCount(sess.Points.Count);
                        panel.SetReadout(txt, warn, panel.PathExtra(v.SpacingMm));
                    }
                    catch { }
                };
                // The moving ghost is watched for canopies it would cross (PlacingKeepClear).
                PlacingKeepClear keep = PlacingKeepClear.For(doc, panel, t, pr);
                keep.Watch(sess);

                // The panel's values land on the ghost the instant they are set: the
                // spacing re-builds the spread, the choice re-keeps the run, and a count
                // step writes the resulting spacing back to the panel.
                follow = what =>
                {
                    try
                    {
                        if (what == "spacing")
                        {
                            // The session takes metres, so only the mm-to-m step happens here; the
                            // drawing-unit scaling stays inside the session through
                            // worldUnitsPerDrawingUnit.
                            sess.SetSpacingMeters(v.SpacingMm / 1000.0);
                        }
                        else if (what == "even")
                        {
                            sess.SetEven(v.Even);
                        }
                        else if (what == "count")
                        {
                            // NudgeCount returns the spacing the new count yields, in metres; it
                            // is stored back as millimetres so the panel shows what the ghost now
                            // holds.
                            double units = sess.NudgeCount(v.CountStep);
                            v.Follow(units * 1000.0);
                            panel.ShowSpacing();
                        }
                    }
                    catch (System.Exception fault)
                    {
                        Fault.Note("PanelAlong — the panel's value did not reach the ghost", fault);
                    }
                };
                // Unhooked in finally on every exit, so a later run never receives this session's
                // panel changes.
                v.Changed += follow;

                pm = (_, pe) =>
                {
                    // The monitor fires on every mouse move; a throw here would surface inside the
                    // editor's event, so faults are dropped.
                    try { sess.UpdateCursor(pe.Context.ComputedPoint); }
                    catch { }
                };
                ed.PointMonitor += pm;

                s.PushReadout();
                panel.SetFoot(PlacingFoot.MoveToFit(s.Points.Count), false);
                Focus();

                PromptPointOptions ppo = new PromptPointOptions("");
                ppo.SetMessageAndKeywords("\n" + Brand.LinePrefix
                    + " Move to fit, click to place the row, or [Full] path (the values are in the panel · Esc cancels): ",
                    "Full");
                Quiet(ppo.Keywords);

                PromptPointResult ppr = ed.GetPoint(ppo);
                // The monitor is removed as soon as the prompt returns, and pm is nulled so
                // finally does not remove it a second time.
                ed.PointMonitor -= pm;
                pm = null;

                bool full = ppr.Status == PromptStatus.Keyword && ppr.StringResult == "Full";
                // PAct is not among this prompt's own keywords; it is the panel's verb, sent while
                // the prompt is waiting, and counts as a click.
                bool act = ppr.Status == PromptStatus.Keyword && ppr.StringResult == "PAct";

                // Any other keyword is handed back to the caller unplaced, before the Full or Act
                // handling below.
                if (ppr.Status == PromptStatus.Keyword && !full && !act)
                {
                    result.Keyword = ppr.StringResult;
                    return result;
                }

                // [Full] makes a run that fills the path to its end.
                if (full)
                    s.FillFull();

                // Full and Act go on to placement like a picked point; Esc and every other status
                // cancel.
                if (ppr.Status != PromptStatus.OK && !full && !act)
                {
                    result.Cancelled = true;
                    return result;
                }

                // [Act] is a panel verb: the values are set, the point punches its action.

                List<Point3d> pts = new List<Point3d>(s.Points);
                s.ClearGhost();
                if (pts.Count == 0) { result.Cancelled = true; return result; }

                result.Placed = Insert(doc, pr, pts);
                // Placed plants are reported to the keep-clear watcher, which can then treat their
                // canopies as occupied.
                keep.Placed(pts);
                result.SpacingMm = v.SpacingMm;

                // Say what gap the placed run actually holds.
                string gap = PlacingWords.Len(s.ActualUnits, pr.Unit);
                ed.WriteMessage("\n{0} Along a Path · {1} × {2} ({3} {4}).\n",
                    Brand.LinePrefix, result.Placed, pr.Disp,
                    s.Even ? "even" : "exact", gap);
                return result;
            }
            finally
            {
                if (follow != null) v.Changed -= follow;
                if (pm != null) { try { ed.PointMonitor -= pm; } catch { } }
                if (s != null) { try { s.ClearGhost(); } catch { } }
                if (dynmode != null) { try { Application.SetSystemVariable("DYNMODE", dynmode); } catch { } }
                // path is a clone this method owns and never adds to the database, so it is
                // disposed here. It is never null at this point, since the null case returns
                // before the try.
                try { path.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// A run's path as a flat list of XY pairs. Polylines take their vertices, with
        /// bulged segments polygonalised along the curve; lines take their two ends;
        /// arcs and other curves are sampled along their length. Null where the path
        /// cannot be read.
        /// </summary>
        internal static RunPath PathOf(Curve c)
        {
            if (c == null) return null;
            List<double> xy = new List<double>();
            bool closed = false;
            // Some curve types may throw on Closed; such curves count as open, and the end-point
            // test below can still close them.
            try { closed = c.Closed; } catch { }

            System.Action<Point3d> add = p => { xy.Add(p.X); xy.Add(p.Y); };

            try
            {
                Polyline pl = c as Polyline;
                if (pl != null)
                {
                    // An open polyline has one segment fewer than vertices; a closed one also has
                    // its last vertex to vertex 0 segment.
                    int n = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                    for (int i = 0; i < n; i++)
                    {
                        add(pl.GetPoint3dAt(i));

                        // A bulged segment's arc, polygonalised at no more than 0.5°
                        // per step and at least 8 steps.
                        double bulge = pl.GetBulgeAt(i);
                        if (System.Math.Abs(bulge) > 1e-12)
                        {
                            double d0 = pl.GetDistanceAtParameter(i);
                            double d1 = pl.GetDistanceAtParameter(i + 1);
                            // A bulge is the tangent of a quarter of the included angle, so the
                            // turn is 4·atan(bulge). A bulge of 1 is a 180° semicircle, giving 360
                            // steps at 0.5°.
                            double turnDeg = System.Math.Abs(4.0 * System.Math.Atan(bulge)) * 180.0 / System.Math.PI;
                            // The floor of 8 keeps shallow arcs from being drawn as a single
                            // chord.
                            int segs = System.Math.Max(8, (int)System.Math.Ceiling(turnDeg / 0.5));
                            for (int k = 1; k < segs; k++)
                                add(pl.GetPointAtDist(d0 + (d1 - d0) * k / segs));
                        }
                    }
                    // The loop adds only each segment's start, so the final point is appended
                    // here: vertex 0 again to close the ring, or the last vertex.
                    add(pl.Closed ? pl.GetPoint3dAt(0) : pl.GetPoint3dAt(pl.NumberOfVertices - 1));
                    return RunPath.Of(xy, pl.Closed);
                }

                Line ln = c as Line;
                if (ln != null)
                {
                    add(ln.StartPoint);
                    add(ln.EndPoint);
                    return RunPath.Of(xy, false);
                }

                // The length runs from start to end parameter; Abs guards against a negative
                // difference.
                double param = System.Math.Abs(c.GetDistanceAtParameter(c.EndParam)
                    - c.GetDistanceAtParameter(c.StartParam));
                // Curves other than arcs get a fixed 720 samples whatever their size. An arc gets
                // one sample per 0.5° of sweep, at least 16; a 90° arc gives 180.
                int steps = 720;
                Arc arc = c as Arc;
                if (arc != null)
                    steps = System.Math.Max(16, (int)System.Math.Ceiling(arc.TotalAngle * 180.0 / System.Math.PI / 0.5));
                for (int i = 0; i <= steps; i++)
                    add(c.GetPointAtDist(System.Math.Min(param, param * i / steps)));

                // Ends that meet make a loop even where the curve is not flagged closed.
                if (!closed)
                {
                    // The param > 0 test keeps a zero-length curve, whose ends always coincide,
                    // from counting as a loop.
                    try { closed = c.StartPoint.DistanceTo(c.EndPoint) < 1e-09 && param > 0.0; }
                    catch { }
                }
                return RunPath.Of(xy, closed);
            }
            catch (System.Exception readFault)
            {
                Fault.Note("BlockPlacer.PathOf — the path was not read", readFault);
                return null;
            }
        }
        #endregion

        private static Curve PickCurve(Editor ed, string message, bool allowNone, out string keyword,
            out ObjectId id)
        {
            Point3d picked;
            return PickCurve(ed, message, allowNone, out keyword, out id, out picked);
        }

        /// <summary>
        /// Picks a curve (line / polyline / arc / spline) and returns a clone.
        /// Returns null on Enter/cancel. A keyword is returned via out.
        /// </summary>
        private static Curve PickCurve(Editor ed, string message, bool allowNone, out string keyword,
            out ObjectId id, out Point3d picked)
        {
            keyword = null;
            id = ObjectId.Null;
            picked = Point3d.Origin;
            PromptEntityOptions peo = new PromptEntityOptions(message);
            peo.SetRejectMessage("\nPick a line, polyline, arc or spline.");
            peo.AddAllowedClass(typeof(Curve), exactMatch: false);
            peo.AllowNone = allowNone;
            Quiet(peo.Keywords);

            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status == PromptStatus.Keyword)
            {
                keyword = per.StringResult;
                return null;
            }
            if (per.Status == PromptStatus.None)
            {
                // Enter returns an empty keyword rather than null, so a caller can tell Enter from
                // Esc, which leaves keyword null.
                keyword = "";   // Enter — an empty keyword the caller can treat as default
                return null;
            }
            // On any failed status id stays ObjectId.Null and picked stays the origin.
            if (per.Status != PromptStatus.OK) return null;

            id = per.ObjectId;
            picked = per.PickedPoint;
            Curve result = null;

            using (Transaction tr = ed.Document.Database.TransactionManager.StartTransaction())
            {
                Curve c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (c != null)
                {
                    // The clone belongs to the caller, who must dispose it; a clone that fails
                    // gives null, the same as a cancel.
                    try { result = c.Clone() as Curve; } catch { }
                }
                tr.Commit();
            }
            return result;
        }

        #region The panel — fill an area

        /// <summary>
        /// Fill an Area, run from the panel. The area is a closed curve (a polyline or
        /// a circle); its outline is flattened once and the ghost gridded over it as
        /// points, re-gridded whenever a panel value changes.
        /// </summary>
        internal static PlacingOutcome PanelFill(Document doc, LandscapeSuite.UI.WayPane panel,
            PlacingType t, Prepared pr, FillValues v)
        {
            PlacingOutcome result = new PlacingOutcome();
            Editor ed = doc.Editor;

            panel.SetCount(0);
            panel.SetFoot("Click the Area's Outline · Esc Ends", false);
            panel.SetReadout("Click a closed outline: a polyline or a circle.",
                t.DensityPerM2 <= 0.0, FillExtra(t, pr));
            Focus();

            // An outline handed over by the drop seed when one is there; else pick as always.
            ObjectId oid;
            if (!DropSeed.TakeCurve(out oid))
            {
                PromptEntityOptions peo = new PromptEntityOptions("\n" + Brand.LinePrefix
                    + " Fill an Area · " + pr.Disp + " — select the closed area (polyline / circle): ");
                peo.SetRejectMessage("\nPick a closed polyline or circle.");
                peo.AddAllowedClass(typeof(Curve), exactMatch: false);
                Quiet(peo.Keywords);

                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status == PromptStatus.Keyword)
                {
                    result.Keyword = per.StringResult;
                    return result;
                }

                if (per.Status != PromptStatus.OK)
                {
                    result.Cancelled = true;
                    return result;
                }

                oid = per.ObjectId;
            }

            List<Point2d> outline = new List<Point2d>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                Curve c = tr.GetObject(oid, OpenMode.ForRead) as Curve;
                // Circle is named as well as the Closed flag, so a circle is always taken as an
                // area, whatever its Closed flag reports.
                if (c != null && (c.Closed || c is Circle))
                    FlattenClosedCurve(c, outline);
                tr.Commit();
            }

            // Under three points there is no area. This covers an open curve, an unreadable one
            // and a failed flatten alike.
            if (outline.Count < 3)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " That isn't a closed area.\n");
                result.Cancelled = true;
                return result;
            }

            // The outline is handed to PlacingInFlower before the session starts, and outside the
            // try, so the bed is recorded even if the fill is then cancelled.
            PlacingInFlower.Bed(doc, panel, t, outline);
            FillAreaSession s = null;
            Action<string> follow = null;
            try
            {
                // The user's UCS, so a lattice axis rotates with it.
                Matrix3d? ucs = null;
                try { ucs = ed.CurrentUserCoordinateSystem; }
                catch (System.Exception ucsFault) { Fault.Note("PanelFill/ucs", ucsFault); }

                double spacing0 = v.SpacingMm / 1000.0 / pr.MPerU;
                s = new FillAreaSession(outline, spacing0, pr.GhostR, pr.MPerU, t.DensityPerM2,
                    v.Lattice, v.Overhang, v.Touching, ucs)
                {
                    Unit = pr.Unit,
                };

                s.GhostBlock(pr.Btr, pr.Scale, pr.Layer);

                string extra = FillExtra(t, pr);
                s.Readout = (txt, warn) =>
                {
                    try { panel.SetCount(s.Points.Count); panel.SetReadout(txt, warn, extra); }
                    catch { }
                };
                PlacingKeepClear keep = PlacingKeepClear.For(doc, panel, t, pr);
                keep.Watch(s);

                // The panel's values land on the ghost the instant they are set: each
                // re-grids the same outline; where the lattice or Touching yields a new
                // spacing it is written back to the panel.
                follow = what =>
                {
                    try
                    {
                        if (what == "spacing")
                        {
                            s.SetSpacingMeters(v.SpacingMm / 1000.0);
                        }
                        else if (what == "lattice")
                        {
                            double measured = s.SetLattice(v.Lattice);
                            // Zero or less means the lattice gave no measured spacing, and the
                            // panel keeps its value.
                            if (measured > 0.0)
                            {
                                v.Follow(measured * 1000.0);
                                panel.ShowSpacing();
                            }
                        }
                        else if (what == "touch")
                        {
                            double got = s.SetTouching(v.Touching);
                            if (got > 0.0)
                            {
                                v.Follow(got * 1000.0);
                                panel.ShowSpacing();
                            }
                        }
                        else if (what == "overhang")
                        {
                            s.SetOverhang(v.Overhang);
                        }
                    }
                    catch (System.Exception fault)
                    {
                        Fault.Note("PanelFill — the panel's value did not reach the ghost", fault);
                    }
                };
                v.Changed += follow;

                s.PushReadout();
                panel.SetFoot(PlacingFoot.ClickOrAct("fill", s.Points.Count), false);
                Focus();

                PromptPointOptions ppo = new PromptPointOptions("\n" + Brand.LinePrefix
                    + " Set the values in the panel; click to place the fill (Esc cancels): ");
                Quiet(ppo.Keywords);

                PromptPointResult ppr = ed.GetPoint(ppo);
                bool act = ppr.Status == PromptStatus.Keyword && ppr.StringResult == "PAct";

                if (ppr.Status == PromptStatus.Keyword && !act)
                {
                    result.Keyword = ppr.StringResult;
                    return result;
                }

                // [Act] is a panel verb: the values are set, the point punches its action.
                if (ppr.Status != PromptStatus.OK && !act)
                {
                    result.Cancelled = true;
                    return result;
                }

                List<Point3d> pts = new List<Point3d>(s.Points);
                // The area is read before the ghost is cleared, while the session still holds its
                // grid.
                double areaM2 = s.AreaM2;
                s.ClearGhost();
                if (pts.Count == 0)
                {
                    // BoundBlocked tells apart the two causes of an empty grid, so the message
                    // names the setting to change.
                    ed.WriteMessage((s.BoundBlocked
                        ? "\n" + Brand.LinePrefix + " Nothing placed: with canopies bound inside the outline nothing fits. Set Edge to May Cross, or use a smaller plant."
                        : "\n" + Brand.LinePrefix + " Nothing placed: the area is smaller than the spacing. Tighten the spacing in the panel.")
                        + FillUnitNote(doc) + "\n");
                    result.Cancelled = true;
                    return result;
                }

                result.Placed = Insert(doc, pr, pts);
                keep.Placed(pts);
                // The area is that of the outline alone; holes inside it are not taken away.
                ed.WriteMessage("\n{0} Fill an Area · {1} × {2} ({3}, {4:0.#} m² of outline — islands not subtracted).\n",
                    Brand.LinePrefix, result.Placed, pr.Disp,
                    PlantDensity.LatticeName(s.Lattice), areaM2);
                return result;
            }
            finally
            {
                if (follow != null) v.Changed -= follow;
                // The ghost is a throwaway: a clear that throws never ends the command.
                if (s != null) { try { s.ClearGhost(); } catch { } }
            }
        }
        #endregion

        private static string FillExtra(PlacingType t, Prepared pr)
        {
            // A card's own DensityWhy text wins; otherwise the density is shown. With no density
            // the fill is spaced at the plant's full spread.
            return t.DensityPerM2 > 0.0
                ? (t.DensityWhy ?? "Density " + PlantDensity.Fmt(t.DensityPerM2) + " /m² from the card.")
                : "No plants per m² on " + pr.Disp + "'s card: spaced at its full spread. Put Plants per m² on the card.";
        }
    }
}
