using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    /// <summary>The two runs the placers do not already make, both bound to the loop's one
    /// Result (302): a hedge is laid on a line, so its count comes from how long that line is,
    /// not from how many stops along it; a Placing Set is laid as its things would be laid alone,
    /// but judged as one, so a half-set is out.</summary>
    internal static class PlacingOwnRuns
    {
        /// <summary>Either a hedge or a Placing Set — the two counts the four ways do not give
        /// their own --175.</summary>
        internal static bool Takes(string wayId, PlacingType t)
        {
            // No item, no run: a null type is never taken by either way here.
            if (t == null) { return false; }
            return string.Equals(wayId, "hedge", StringComparison.OrdinalIgnoreCase) || PlacingSets.IsSet(t);
        }

        internal static PlacingOutcome Run(Document doc, WayPane panel, string wayId, PlacingType t, string unit)
        {              PlacingInFlower.Alone(panel, t);
            if (string.Equals(wayId, "hedge", StringComparison.OrdinalIgnoreCase))
            {
                // a Placing Set is not a hedge (173.3): the set is laid by the other ways, a hedge by one plant
                if (PlacingSets.IsSet(t))
                { return PlacingHedge.Wait(doc, panel, t.Name + " is a set: a hedge is one plant. Lay the set by Place, Along a Path or Fill an Area, or pick a plant here."); }
                return PlacingHedge.Run(doc, panel, t, unit);
            }
            return PlacingSetRun.Run(doc, panel, wayId, t, unit);
        }
    }

    /// <summary>The hedge way: "a hedge is the Land Band again --- one pick, a line, and a checkable count".
    /// The count is how long the line is, over the spacing and the rows; the writing comes out of the count (173.1).
    /// The point says how far off the line the hedge is kept (a hedge against a wall sits off it).</summary>
    internal static class PlacingHedge
    {
        /// <summary>Wait once: the hedge line is picked, not dropped, so the old drops are put out and
        /// one pick appears. Restart loops; Esc lets the pack stay up and the message be read.</summary>
        internal static PlacingOutcome Wait(Document doc, WayPane panel, string why)
        {
            PlacingOutcome outcome = new PlacingOutcome();
            panel.SetCount(0);
            panel.SetReadout(why, true);
            panel.SetFoot("Pick Another Item or Way · Esc Ends", true);

            Editor ed = doc.Editor;
            PromptKeywordOptions pko = new PromptKeywordOptions("\n" + Brand.LinePrefix + " " + why + " (Esc ends): ");
            pko.AllowNone = false;
            BlockPlacer.Quiet(pko.Keywords);
            pko.AppendKeywordsToMessage = false;
            PromptResult res = ed.GetKeywords(pko);
            if (res.Status == PromptStatus.OK && res.StringResult != "PAct")
            {
                outcome.Keyword = res.StringResult;
            }
            else
            {
                outcome.Cancelled = true;
            }
            return outcome;
        }

        /// <summary>The run's band: the line it is laid on, widened to the hedge's width. The transient and
        /// the width both read this same Polyline: the old line is a curve the ribbon will
        /// not follow for stops, and it carries no width, so the ribbon came out one row wide.
        /// A line, an arc and any other curve are followed; Null if there is no line.</summary>
        internal static Autodesk.AutoCAD.DatabaseServices.Polyline BandOn(Curve c)
        {
            if (c == null) { return null; }
            Polyline band = new Polyline();
            try
            {
                // a polyline is the band itself: the vertices are kept, and a bulge too, so an
                // arced polyline is the arc it is and not a chord measured as a line (171 bug 4)
                Polyline pl = c as Polyline;
                if (pl != null)
                {
                    for (int vx = 0; vx < pl.NumberOfVertices; vx++)
                    {
                        // The widths are zero here because the band's width is set once later as
                        // ConstantWidth, on each clone, and not per vertex.
                        band.AddVertexAt(vx, pl.GetPoint2dAt(vx), pl.GetBulgeAt(vx), 0.0, 0.0);
                    }
                    band.Closed = pl.Closed;
                    band.Elevation = pl.Elevation;
                    band.Normal = pl.Normal;
                    return band;
                }
                Line ln = c as Line;
                if (ln != null)
                {
                    band.AddVertexAt(0, new Point2d(ln.StartPoint.X, ln.StartPoint.Y), 0, 0.0, 0.0);
                    band.AddVertexAt(1, new Point2d(ln.EndPoint.X, ln.EndPoint.Y), 0, 0.0, 0.0);
                    band.Elevation = ln.StartPoint.Z;
                    return band;
                }
                Arc arc = c as Arc;
                // An arc tilted out of plan cannot be held as a bulge in the polyline's own plane,
                // so it falls through to the chord run below.
                if (arc != null && arc.Normal.IsParallelTo(Vector3d.ZAxis))     // a plan line in real life
                {
                    // an arc is a bulge between its ends, so it is laid curved and not as its chord
                    double sweep = arc.EndAngle - arc.StartAngle;
                    // Arc angles wrap at 2 pi, so an arc from 350 degrees to 10 degrees comes out
                    // as a 20 degree sweep and not minus 340.
                    if (sweep < 0) { sweep += 2 * Math.PI; }
                    // The bulge is the tangent of a quarter of the swept angle, so a quarter
                    // circle (sweep pi/2) gives tan(pi/8), about 0.414, and a half circle gives 1.
                    // A clockwise arc (normal pointing down) takes the negative bulge.
                    double bulge = Math.Tan(sweep / 4.0) * (arc.Normal.Z < 0 ? -1 : 1);
                    band.AddVertexAt(0, new Point2d(arc.StartPoint.X, arc.StartPoint.Y), bulge, 0.0, 0.0);
                    band.AddVertexAt(1, new Point2d(arc.EndPoint.X, arc.EndPoint.Y), 0, 0.0, 0.0);
                    band.Elevation = arc.StartPoint.Z;
                    return band;
                }
                // any other curve (a spline, an ellipse): a polyline chord of it
                double len = CountEngine.CurveLen(c);
                // A zero, negative or NaN length cannot be stepped along, so the band is freed
                // here and no line is returned.
                if (!(len > 0)) { band.Dispose(); return null; }
                // 129 points cut the curve into 128 equal steps; the Min keeps the last step from
                // going past the curve's length through rounding.
                for (int k = 0; k <= 128; k++)
                {
                    Point3d pt = c.GetPointAtDist(Math.Min(len, len * k / 128.0));
                    band.AddVertexAt(k, new Point2d(pt.X, pt.Y), 0, 0.0, 0.0);
                    if (k == 0) { band.Elevation = pt.Z; }
                }
                return band;
            }
            catch (System.Exception ex)
            { Fault.Note("PlacingHedge — the line could not be followed", ex); try { band.Dispose(); } catch { }; return null; }
        }

        /// <summary>Draw the hedge and work out the count (count); return the laid count, or how the run ended.</summary>
        internal static PlacingOutcome Run(Document doc, WayPane panel, PlacingType t, string unit)
        {
            PlacingOutcome outcome = new PlacingOutcome();
            Editor ed = doc.Editor;
            Autodesk.AutoCAD.DatabaseServices.Database db = doc.Database;
            panel.SetCount(0);
            panel.SayHedgeLength(0);
            panel.SetFoot("Click the Hedge's Line · Esc Ends", false);
            panel.SetReadout("Click the hedge's line: a line, a polyline or an arc. The band is laid on it.", false);
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // a hedge is laid from this stop too, so it opens by the visibility rule people stay
            // against: a frozen layer is told, a locked one says what programmes do
            if (!BlockPlacer.SayLayerState(ed, db, t.Layer))
            { outcome.Cancelled = true; return outcome; }

            // a band dragged off the catalogue names its own line; else one is picked
            ObjectId lineId;
            if (DropSeed.TakeCurve(out lineId)) { }
            else
            {
                PromptEntityOptions peo = new PromptEntityOptions("\n" + Brand.LinePrefix + " Hedge · " + t.Name + " — select its line (line / polyline / arc): ");
                peo.SetRejectMessage("\nPick a line, polyline or arc.");
                peo.AddAllowedClass(typeof(Curve), false);
                BlockPlacer.Quiet(peo.Keywords);
                PromptEntityResult er = ed.GetEntity(peo);
                if (er.Status == PromptStatus.Keyword) { outcome.Keyword = er.StringResult; return outcome; }
                if (er.Status != PromptStatus.OK) { outcome.Cancelled = true; return outcome; }
                lineId = er.ObjectId;
            }

            Polyline band = null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                band = BandOn(tr.GetObject(lineId, OpenMode.ForRead) as Curve);
                tr.Commit();
            }
            if (band == null)
            {
                ed.WriteMessage("\n" + Brand.LinePrefix + " That line cannot carry a hedge.\n");
                outcome.Cancelled = true; return outcome;
            }

            HedgeValues v = panel.HedgeV;            // read the live box when each pick is read (173.4: no Gather needed)
            // the line is read in drawing units, the figures in millimetres: one length, along the
            // band and not to it
            double mmPerU = FurnitureShapes.MmPer(unit);
            // An unknown unit gives no scale, so one millimetre to the unit is taken rather than
            // dividing by zero later.
            if (!(mmPerU > 0)) { mmPerU = 1.0; }
            // SpreadM is in metres; 0.6 becomes 600 mm. No spread is kept as zero, and the readout
            // is then flagged.
            double spreadMm = t.SpreadM > 0 ? t.SpreadM * 1000 : 0;

            List<DBObject> ghost = new List<DBObject>();
            Autodesk.AutoCAD.GraphicsInterface.TransientManager tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            IntegerCollection ints = new IntegerCollection();
            Action clearGhost = () =>
            {
                foreach (DBObject o in ghost) { TransientGraveyard.EraseAndBury(tm, o, ints); }
                ghost.Clear();
            };

            // against a wall the plants stand at the base of the wall and their row is set off it
            // to the plant centre, each plant kept in its own width: the ribbon is that far off the
            // line, on the side the user stands on. The two side lines are
            // cached, one per side, so the live panel is not offsetting the line on every change.
            Dictionary<int, Polyline> wall = new Dictionary<int, Polyline>();
            int wallSide = 1;
            Func<Polyline> laid = () =>
            {
                // Off the wall the plants step along the picked line itself, so no offset is made
                // or cached.
                if (!v.AgainstWall) { return band; }
                Polyline got;
                if (!wall.TryGetValue(wallSide, out got))
                { WallBands(band, HedgeMath.WallOffsetMm(spreadMm) / mmPerU, wall); wall.TryGetValue(wallSide, out got); }
                return got ?? band;
            };
            // The polyline's length is in drawing units; times mmPerU it is millimetres, so 12.5 m
            // drawn at 1000 mm to the unit reads 12500.
            Func<double> lenNow = () => CountEngine.CurveLen(laid()) * mmPerU;           // in millimetres

            Action show = () =>
            {
                try
                {
                    // Each redraw first clears the old transients, or every panel change would
                    // leave another band on screen.
                    clearGhost();
                    double lm = lenNow();
                    Polyline back = (Polyline)laid().Clone();          // the plant's width, so the band is the width of one bush
                    back.ConstantWidth = HedgeMath.BandMm(v.Rows, v.RowGapMm, spreadMm) / mmPerU;
                    back.ColorIndex = 3;
                    tm.AddTransient(back, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm,
                        128, ints);
                    ghost.Add(back);
                    // the plants themselves, drawn where the run will put them (173.4: "Needs to show
                    // the Hedge being drawn"), so the picks are seen and not only counted. A plant per
                    // pick, and not more, or a long line is a wall of circles.
                    Polyline lay = laid();
                    // With no spread a 500 mm plant is drawn, so the ghost dots are still seen;
                    // the radius is half of that, in drawing units.
                    double rU = (spreadMm > 0 ? spreadMm : 500.0) / 2.0 / mmPerU;
                    foreach (double[] at in HedgeMath.GhostSpots(lm, v, 600))
                    {
                        // The step is clamped to the laid line's length, as the spots are worked
                        // on the length in millimetres and a wall offset line can be shorter than
                        // the rounding allows.
                        double u = Math.Max(0.0, Math.Min(lay.Length, at[0] / mmPerU));
                        Point3d p = lay.GetPointAtDist(u);
                        // the cross-offset, across the ribbon: to the left of the line as it is walked
                        Vector3d dr = lay.GetFirstDerivative(lay.GetParameterAtDistance(u));
                        // The left normal of the walking direction; a zero derivative (a doubled
                        // vertex) falls back to the Y axis so no zero vector is normalised.
                        Vector3d across = dr.Length > 1e-12 ? new Vector3d(-dr.Y, dr.X, 0).GetNormal() : Vector3d.YAxis;
                        Circle dot = new Circle(p + across * (at[1] / mmPerU), Vector3d.ZAxis, Math.Max(1e-6, rU));
                        dot.ColorIndex = 3;
                        tm.AddTransient(dot, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm,
                            128, ints);
                        ghost.Add(dot);
                    }
                    // The count is taken per metre on the laid line, so a wall offset changes the
                    // count as well as the drawing.
                    int homes = HedgeMath.Count(lm / 1000.0, v.PerMetre);       // count in metres
                    panel.SayHedgeLength(lm);
                    panel.SetCount(homes);
                    panel.SetReadout(HedgeMath.Words(lm, v, spreadMm, t.Name, unit), spreadMm <= 0);
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); } catch { }
                }
                catch (System.Exception ex)
                { Fault.Note("PlacingHedge — the ghost", ex); }
            };
            Action<string> onPick = (what) => show();
            v.Changed += onPick;
            PointMonitorEventHandler pm = (sender, e) =>
            {
                try
                {
                    if (!v.AgainstWall) { return; }
                    // Only against a wall does the cursor choose a side; it is redrawn only when
                    // the side really changes, and a cursor on the line itself (zero) keeps the
                    // old side.
                    int s = SideOf(band, e.Context.ComputedPoint);
                    if (s != 0 && s != wallSide) { wallSide = s; show(); }
                }
                catch { }
            };
            ed.PointMonitor += pm;
            try
            {
                show();
                panel.SetFoot(PlacingFoot.LayHedge(panel.Count), false);
                PromptPointOptions ppo = new PromptPointOptions("\n" + Brand.LinePrefix + " Set the hedge in the panel; click to lay it (Esc cancels): ");
                ppo.AllowNone = true;
                BlockPlacer.Quiet(ppo.Keywords);
                PromptPointResult pr = ed.GetPoint(ppo);
                // The monitor is taken off straight after the pick, so the side cannot change
                // between the pick and the laying; pm set to null tells the finally block it is
                // already gone.
                ed.PointMonitor -= pm; pm = null;
                // "PAct" is the keyword for laying and going on to another item, so it is handled
                // as a click and not as a way out.
                bool addAnother = (pr.Status == PromptStatus.Keyword && pr.StringResult == "PAct");
                if (pr.Status == PromptStatus.Keyword && !addAnother) { outcome.Keyword = pr.StringResult; return outcome; }
                // None (Enter with no point) lays the hedge as a click does; any other status
                // cancels.
                if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None && !addAnother) { outcome.Cancelled = true; return outcome; }

                // The ghost is cleared before the laying, as the document work would otherwise
                // draw under still-live transients.
                clearGhost();
                double lm = lenNow();
                // The count is worked again from the final side and values, not read from the
                // panel, so what is stored is what is laid.
                int n = HedgeMath.Count(lm / 1000.0, v.PerMetre);

                double bandMm = HedgeMath.BandMm(v.Rows, v.RowGapMm, spreadMm);
                bool ok = CommandBridge.RunInDocument(delegate (Document d, Transaction tr)
                {
                    BlockTableRecord btr = (BlockTableRecord)tr.GetObject(d.Database.CurrentSpaceId, OpenMode.ForWrite);
                    // the fat line is the line the plants step along, so it is laid exactly, for every way
                    Polyline tube = (Polyline)laid().Clone();
                    tube.ConstantWidth = bandMm / mmPerU;
                    // the item's layer, unfrozen, so the hedge keeps to its own
                    ObjectId hl = LandscapeSuite.Core.LayerState.Ensure(d.Database, tr, t.Layer, 0);
                    if (!hl.IsNull) { tube.LayerId = hl; }
                    // a line laid along the line every stop is laid over, at its own shade, so the
                    // plants show the hedge's width rather than only its centre line (173.4);
                    // 40 percent is the see-through the rest of the tools lay furniture and plants at (173.15)
                    try { tube.Transparency = new Autodesk.AutoCAD.Colors.Transparency(102); } catch { }
                    btr.AppendEntity(tube);
                    tr.AddNewlyCreatedDBObject(tube, true);
                    HatchPlacer.EnsureRegApp(d.Database, tr);
                    HedgeStamp.EnsureRegApp(d.Database, tr);
                    // This XData is set before the hedge's stamp below, which writes its own app's
                    // data on the same tube.
                    tube.XData = HatchPlacer.IdentityXData(t.ItemId, t.Name,
                        string.IsNullOrEmpty(t.Size) ? null : t.Size,
                        null, null, null, -1, null, null, null);
                    // the hedge's own reading of itself, so the reader is not guessing from the picks
                    // the line the hedge is given as its host: which object,
                    // and which side of it the ribbon sits on
                    tube.XData = HedgeStamp.Data(v, bandMm);
                    // A host that cannot be stamped is only noted: the hedge is still laid without
                    // it.
                    try
                    {
                        Entity host = tr.GetObject(lineId, OpenMode.ForRead) as Entity;
                        LandscapeSuite.Core.Kerbs.RunHost rh = LandscapeSuite.Core.Kerbs.RunHost.ForHedge(lineId.Handle.ToString(),
                            LandscapeSuite.Drawing.Kerbs.RunHostStamp.Print(d.Database, host), v.AgainstWall, wallSide, bandMm);
                        // the offset puts the band off the line by the same amount the plants are stepped
                        // off it, so the ghost and the laid tube are one line
                        if (v.AgainstWall) { rh.CentreMm = HedgeMath.WallOffsetMm(spreadMm); }
                        LandscapeSuite.Drawing.Kerbs.RunHostStamp.Write(d.Database, tr, tube, rh);
                    }
                    catch (System.Exception hex)
                    { Fault.Note("PlacingHedge — the hedge's host was not kept (it lays all the same)", hex); }
                });
                // When the document run fails, nothing is counted as laid.
                if (!ok) { outcome.Cancelled = true; return outcome; }
                outcome.Placed = n;
                try { Db.SetJobItemProps(t.ItemId, v.ToProps()); } catch (System.Exception ex) { Fault.Note("PlacingHedge — the hedge's values were not kept on the item", ex); }
                ed.WriteMessage("\n" + Brand.LinePrefix + " Hedge · {0}: {1} counted ({2}).\n", t.Name, n, HedgeMath.Words(lm, v, spreadMm, t.Name, unit).Split(new char[] { '\n' })[0]);
                return outcome;
            }
            finally
            {
                // The finally unhooks the events, clears the ghost and frees the cached wall lines
                // and the band on every way out, keyword and cancel included, since none of them
                // are in the database.
                v.Changed -= onPick;
                if (pm != null) { try { ed.PointMonitor -= pm; } catch { } }
                clearGhost();
                foreach (Polyline w in wall.Values) { try { w.Dispose(); } catch { } }
                try { band.Dispose(); } catch { }
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen(); } catch { }
            }
        }

        /// <summary>Two lines, each the face given a width offset out on one of its sides; both the
        /// same length as the face. A side that will not offset (a face too short for the width, or a
        /// kink sharp enough to cross itself) is left out, and the run is held to both.</summary>
        internal static void WallBands(Polyline face, double offU, Dictionary<int, Polyline> into)
        {
            if (face == null || into == null || !(offU > 0)) { return; }
            // Offsets are made on both sides, positive and negative, and each is sorted by where
            // its middle falls, as the sign of an offset does not say which side it lands on for
            // every polyline.
            foreach (double d in new double[] { offU, -offU })
            {
                DBObjectCollection offs = null;
                try { offs = face.GetOffsetCurves(d); }
                catch (System.Exception ex) { Fault.Note("PlacingHedge — the band was not set off the wall", ex); }
                if (offs == null) { continue; }
                Polyline got = null;
                foreach (DBObject o in offs)
                {
                    Polyline p = o as Polyline;
                    // Only the first polyline of the offset is kept; any further pieces, from a
                    // kink, are freed.
                    if (got == null && p != null) { got = p; } else { o.Dispose(); }
                }
                if (got == null) { continue; }
                // which side this line sits on: with the face, or against it: by its middle point
                int side = 0;
                try
                {
                    double L = CountEngine.CurveLen(got);
                    side = SideOf(face, got.GetPointAtDist(L / 2.0));
                }
                catch { side = 0; }
                // A line whose side cannot be told, or a second line on a side already taken, is
                // freed and left out.
                if (side == 0 || into.ContainsKey(side)) { got.Dispose(); continue; }
                into[side] = got;
            }
        }

        internal static int SideOf(Curve line, Point3d p)
        {
            Point3d around = line.GetClosestPointTo(p, false);
            double par = line.GetParameterAtPoint(around);
            Vector3d dir = line.GetFirstDerivative(par);
            // The 2D cross product of the direction with the step from the closest point: positive
            // is left of the line as walked, negative is right.
            double cross = dir.X * (p.Y - around.Y) - dir.Y * (p.X - around.X);
            // The tolerance grows with the derivative's length, so a point lying on the line gives
            // zero at any parameter scale.
            double eps = 1e-9 * Math.Max(1.0, dir.Length);
            return cross > eps ? 1 : (cross < -eps ? -1 : 0);
        }
    }
}
