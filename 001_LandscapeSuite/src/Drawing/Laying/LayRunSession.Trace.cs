/*
 * Turns clicks into new areas for a laying run, and merges gathered outlines into the run's
 * floors. Click Inside first walks the drawing from the click and only falls back to boundary
 * tracing, with HPBOUND set to 1 for the trace, first at the click as WCS and then as UCS. Pick
 * Outlines takes the nearest closed curve within a tolerance and collects the outermost closed
 * curves inside it as holes. Draw It gathers clicked corners in _drawPts, shown as a transient
 * ghost, until EndDrawIt builds a loop. Curve-based loops come from LoopOf, and JoinGathered folds
 * touching areas into one target whose hatch grid KeepGridOf writes back through a snapshot of
 * Run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using Exception = System.Exception;

namespace LandscapeSuite.Drawing.Laying
{
    internal sealed partial class LayRunSession
    {
        /// <summary>
        /// New outlines are joined into their gathered floor, and each area is folded into the one it
        /// touches, which keeps its grid.
        /// </summary>
        internal void JoinGathered(List<LayPlacer.Target> got, Dictionary<string, string> touchOf)
        {
            // Null or empty input changes nothing, so a join without touch data still returns
            // early.
            if (got == null || got.Count == 0 || touchOf == null) return;
            // Targets with a floor group under "F:"+floor and any other target under "H:"+handle,
            // so each floorless target stands alone and a floor name cannot collide with a handle.
            // For example, two targets on floor A and one with no floor give two groups.
            foreach (var by in got.GroupBy(t => t.Record != null && !string.IsNullOrEmpty(t.Record.Floor) ? "F:" + t.Record.Floor : "H:" + t.HandleText))
            {
                // Only handles Run.Areas does not yet hold are joined, seeded from the group's
                // first target.
                var fresh = by.Select(t => t.HandleText).Where(h => !Run.Areas.Contains(h)).ToList();
                if (fresh.Count > 0) LayingNewArea.JoinLaid(Run, fresh, SeedValues(by.First()));
            }
            // touchOf maps an area's handle to the handle it touches, so grouping by value gathers
            // every area touching the same one.
            foreach (var by in touchOf.GroupBy(kv => kv.Value))
            {
                var g = TargetOf(by.Key);
                var others = by.Select(kv => kv.Key).Where(Run.Areas.Contains).ToList();
                if (others.Count == 0) continue;
                // The touched target is kept when it is laid with a record; otherwise the first
                // laid gathered target among the others survives.
                var keep = g != null && g.Laid && g.Record != null ? g : got.FirstOrDefault(t => others.Contains(t.HandleText) && t.Laid);
                if (keep == null) continue;
                var join = new List<string>(others);
                // When the survivor is not the touched target, the touched target is folded in
                // too; the survivor itself is then removed from the list to join.
                if (g != null && !ReferenceEquals(keep, g)) join.Add(g.HandleText);
                join.Remove(keep.HandleText);
                // The survivor's grid is written to the floor only when JoinTouching reports a
                // join.
                if (LayingNewArea.JoinTouching(Run, keep.HandleText, join)) KeepGridOf(keep);
            }
        }

        /// <summary>The laid outline's own grid — its hatch origin, the angle its texture is drawn at, less its bond — kept for the floor.</summary>
        internal void KeepGridOf(LayPlacer.Target keep)
        {
            // Only a laid target with a drawing id has a hatch whose grid can be read.
            if (keep == null || keep.Id.IsNull || !keep.Laid) return;
            try
            {
                LayPt granted; double drawn;
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var h = tr.GetObject(keep.Id, OpenMode.ForRead) as Hatch;
                    if (h == null) return;
                    granted = new LayPt(h.Origin.X, h.Origin.Y);
                    // DrawnAngle returns radians; the floor grid is kept in degrees.
                    drawn = LayHatch.DrawnAngle(h) * 180.0 / Math.PI;
                    tr.Commit();
                }
                double ox, oy;
                LayPlacer.UcsFrame(Db, keep.Normal, out ox, out oy);
                // The sign follows the UCS frame's y: with facts, a negative oy gives -1 and
                // anything else 1; without facts the bond is 0. For example, drawn 45 with
                // BondAngle 30 and oy below zero gives 45 - (-30) = 75.
                int step = keep.Facts != null ? (oy < 0 ? -1 : 1) : 0;
                double bond = keep.Facts != null ? step * keep.Facts.BondAngle : 0.0;
                // The grid is set on a snapshot and only then loaded into Run and saved, so a
                // failure before Load leaves Run untouched.
                var snap = Run.Snapshot();
                LayingNewArea.KeepGrid(snap, granted, LayFrame.ToUcs(ox, oy, drawn - bond));
                Run.Load(snap);
                Run.SaveFloor();
            }
            catch (Exception ex) { Fault.Note("LayRun — the grid already laid was not kept for the floor", ex); }
        }

        /// <summary>
        /// Sums the net area of every target's loops, divided by 1e6, with the first target's Name,
        /// else its item name, as the label; empty input gives a null name.
        /// </summary>
        internal string TouchWords(List<LayPlacer.Target> got)
        {
            var first = got.FirstOrDefault();
            return LayingNewArea.Touches(first == null ? null : first.Name ?? ItemName(first), got.Sum(t => Net(t.Loops)) / 1e6, got.Count);
        }

        /// <summary>
        /// Laid holds only for a laid target with a record, and a missing record gives an empty
        /// floor rather than null.
        /// </summary>
        private LayingArea AreaOf(LayPlacer.Target t) => new LayingArea
        {
            Handle = t.HandleText,
            Key = LayPlacer.KeyOf(t),
            Laid = t.Laid && t.Record != null,
            Floor = t.Record?.Floor ?? "",
            Loops = OuterFirst(t.Loops),
        };

        private List<LayingArea> Known() => Targets.Select(AreaOf).ToList();

        /// <summary>
        /// Drops every cached scene and placement value, so the next draw rebuilds them from
        /// scratch.
        /// </summary>
        private void SceneAgain() { Draft = null; Scene = null; _sceneTried = false; _placed = null; BandPlaced = false; PlacedBandSig = ""; }

        /// <summary>
        /// The closed outline that holds the clicked point: walked to from what the drawing holds,
        /// else traced as a boundary (at the point as WCS, then as UCS); holes inside are read from their curves.
        /// </summary>
        private NewArea TraceInside(Point3d wcs, out string why)
        {
            why = null;
            // The walk is tried first; a stop reason is handed back as is, and a find skips
            // tracing altogether.
            var walked = ClickInsideRead.Walk(Db, wcs, 2000);
            if (walked.Stopped) { why = walked.Why; return null; }
            if (walked.Find != null) return FromWalk(walked);

            // A non-null reason from TooMuch refuses tracing and is logged.
            var way = ClickInside.TooMuch(ClickInsideRead.Load(Ed, Db));
            if (way != null) { why = way; HatchTagLog.Line("laying › Click Inside: " + way); return null; }
            string tried = "WCS";
            // Null means the trace failed, with why set; an empty list means nothing was found,
            // which allows the UCS retry.
            var loops = TraceLoops(wcs, out why);
            if (loops == null) return null;
            if (loops.Count == 0)
            {
                Matrix3d ucs = Matrix3d.Identity;
                // If the UCS cannot be read it stays identity, so no retry happens.
                try { ucs = Ed.CurrentUserCoordinateSystem; } catch { }
                if (!ucs.IsEqualTo(Matrix3d.Identity))
                {
                    var again = TraceLoops(wcs.TransformBy(ucs.Inverse()), out why);
                    if (again == null) return null;
                    // tried only labels the log line with the attempt that gave the loops.
                    if (again.Count > 0) { loops = again; tried = "UCS"; } else tried = "WCS and UCS";
                }
            }
            HatchTagLog.Line("laying › Click Inside traced " + loops.Count + (loops.Count == 1 ? " loop" : " loops") + " at " + wcs.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + wcs.Y.ToString("0.###", CultureInfo.InvariantCulture) + " (seed as " + tried + ")");
            // Among loops holding the click, the smallest absolute area is the innermost enclosing
            // one. For example, loops of areas 100 and 20 both holding the point give the 20 one.
            var outer = loops.Where(l => FillEngine.PointIn(l.Flat, wcs.X, wcs.Y))
                             .OrderBy(l => Math.Abs(FillEngine.SignedArea(l.Flat))).FirstOrDefault();
            if (outer == null) { why = "No closed outline on screen holds that point — if part of the outline is off screen, zoom out, or use Pick Outlines · Draw It."; return null; }
            var na = new NewArea { Outer = outer };
            // A hole that fails to read is noted and skipped, and the area is still returned.
            foreach (var h in ClickInsideRead.HolesIn(Db, outer.Flat, wcs))
            {
                try { var l = CurveLoop(h.Key); if (l != null) na.Holes.Add(l); }
                catch (Exception ex) { Fault.Note("LayRun — a hole inside the traced outline was not read", ex); }
            }
            // If no matching curve is found, Curve stays unset, but the traced area still stands.
            try { outer.Curve = BlockPlacer.MatchOutline(Doc, outer.Flat); }
            catch (Exception ex) { Fault.Note("LayRun — a traced loop's own curve was not found", ex); }
            return na;
        }

        /// <summary>The area the walk found: a curve outline is read from its curve, any other from its points; holes are read from their curves.</summary>
        private NewArea FromWalk(ClickInsideRead.Walked w)
        {
            var f = w.Find;
            NewLoop outer;
            // A curve outline is read through CurveLoop, so it keeps its id; point outlines get
            // zero bulges and the walk's elevation.
            if (f.Outer.Kind == InsideKind.Curve) outer = CurveLoop(w.IdOf(f.Outer));
            else
            {
                outer = new NewLoop { Flat = f.Outer.Pts.ToList(), Elevation = w.OuterElevation };
                foreach (var p in outer.Flat) outer.Verts.Add(new[] { p.X, p.Y, 0.0 });
                try { outer.Curve = BlockPlacer.MatchOutline(Doc, outer.Flat); }
                catch (Exception ex) { Fault.Note("LayRun — a hatch loop's own curve was not found", ex); }
            }
            // CurveLoop can return null, and under three points there is no area.
            if (outer == null || outer.Flat.Count < 3) return null;
            var na = new NewArea { Outer = outer };
            foreach (var h in f.Holes)
            {
                try { var l = CurveLoop(w.IdOf(h)); if (l != null) na.Holes.Add(l); }
                catch (Exception ex) { Fault.Note("LayRun — a hole the walk found was not read", ex); }
            }
            return na;
        }

        /// <summary>A curve in the drawing as a loop that keeps the curve's id.</summary>
        private NewLoop CurveLoop(ObjectId id)
        {
            // A null or erased id gives no loop rather than throwing.
            if (id.IsNull || id.IsErased) return null;
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                var lp = cv == null ? null : LoopOf(cv);
                tr.Commit();
                // The id is set only on a loop of three points or more.
                if (lp == null || lp.Flat.Count < 3) return null;
                lp.Curve = id;
                return lp;
            }
        }

        /// <summary>A boundary traced at the seed with HPBOUND set to 1, the old value put back whatever happens; each traced curve is read as a loop and disposed.</summary>
        private List<NewLoop> TraceLoops(Point3d seed, out string why)
        {
            why = null;
            List<Curve> curves = null;
            object hp = null;
            try
            {
                // If reading HPBOUND fails, hp stays null and the restore below is skipped.
                try { hp = Application.GetSystemVariable("HPBOUND"); } catch { }
                try { Application.SetSystemVariable("HPBOUND", 1); } catch { }
                // A null result from Trace is a failure; its reason is reworded by TraceFailed.
                if (ClickInsideRead.Trace(Ed, seed, out string why0, out curves) == null) { why = LayingNewArea.TraceFailed(why0); return null; }
            }
            finally { if (hp != null) try { Application.SetSystemVariable("HPBOUND", hp); } catch (Exception ex) { Fault.Note("LayRun — HPBOUND not restored", ex); } }

            var outs = new List<NewLoop>();
            // Each traced curve is disposed, even when reading it fails.
            foreach (var cv in curves)
            {
                try { var l = LoopOf(cv); if (l != null && l.Flat.Count >= 3) outs.Add(l); }
                catch (Exception ex) { Fault.Note("LayRun — a traced loop was not read", ex); }
                finally { try { cv.Dispose(); } catch { } }
            }
            return outs;
        }

        /// <summary>Pick Outlines: the closed curve at a click, as a readable area for Draw New — no hatch.</summary>
        private NewArea PickOutline(Point3d wcs, double tolUnits, out string why)
        {
            why = null;
            try
            {
                using (var tr = Db.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(Db.CurrentSpaceId, OpenMode.ForRead);
                    var curveCls = RXObject.GetClass(typeof(Curve));
                    var best = ObjectId.Null;
                    double bestD = double.MaxValue;
                    foreach (ObjectId id in ms)
                    {
                        // Checking the class before opening skips non-curves without a GetObject.
                        if (id.IsErased || id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(curveCls)) continue;
                        var cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
                        // Open curves are skipped, and circles count as closed whatever Closed
                        // says.
                        if (cv == null || (!cv.Closed && !(cv is Circle))) continue;
                        if (!SafeExtents.TryGet(cv, out var box)) continue;
                        // The box, widened by the tolerance, is a cheap filter before the
                        // closest-point call.
                        if (wcs.X < box.MinPoint.X - tolUnits || wcs.X > box.MaxPoint.X + tolUnits ||
                            wcs.Y < box.MinPoint.Y - tolUnits || wcs.Y > box.MaxPoint.Y + tolUnits) continue;
                        double d;
                        try
                        {
                            // The probe takes the curve's start Z, so the distance is measured in
                            // the XY plane only.
                            var cp = cv.GetClosestPointTo(new Point3d(wcs.X, wcs.Y, cv.StartPoint.Z), false);
                            d = Math.Sqrt((cp.X - wcs.X) * (cp.X - wcs.X) + (cp.Y - wcs.Y) * (cp.Y - wcs.Y));
                        }
                        catch { continue; }
                        // The nearest curve within the tolerance wins, and a tie keeps the earlier
                        // one. With a tolerance of 0.5, curves at 0.3 and 0.2 give the 0.2 one.
                        if (d <= tolUnits && d < bestD) { bestD = d; best = id; }
                    }
                    var area = best.IsNull ? null : OutlineOf(tr, best);
                    tr.Commit();
                    // No hit and an unreadable outline give the same message.
                    if (area == null) why = "That is not a closed outline: click on a closed polyline, circle, ellipse or spline, or Click Inside · Draw It.";
                    return area;
                }
            }
            catch (Exception ex) { Fault.Note("LayRun — Pick Outlines", ex); why = "That is not a closed outline: click on a closed polyline, circle, ellipse or spline, or Click Inside · Draw It."; return null; }
        }

        /// <summary>The outline flattened from a picked curve, plus the closed curves lying inside it as its holes.</summary>
        private NewArea OutlineOf(Transaction tr, ObjectId id)
        {
            var cv = tr.GetObject(id, OpenMode.ForRead) as Curve;
            if (cv == null || (!cv.Closed && !(cv is Circle))) return null;
            var outer = LoopOf(cv);
            if (outer == null || outer.Flat.Count < 3) return null;
            outer.Curve = id;
            if (!SafeExtents.TryGet(cv, out var ob)) return null;
            var na = new NewArea { Outer = outer };
            // Holes are sought in the block that owns the picked curve, else in the current space.
            var btr = tr.GetObject(cv.OwnerId.IsNull ? Db.CurrentSpaceId : cv.OwnerId, OpenMode.ForRead) as BlockTableRecord;
            var curveCls = RXObject.GetClass(typeof(Curve));
            var raw = new List<NewLoop>();
            if (btr != null)
                foreach (ObjectId other in btr)
                {
                    if (other == id || other.IsErased || other.ObjectClass == null || !other.ObjectClass.IsDerivedFrom(curveCls)) continue;
                    var oc = tr.GetObject(other, OpenMode.ForRead) as Curve;
                    if (oc == null || (!oc.Closed && !(oc is Circle))) continue;
                    if (!SafeExtents.TryGet(oc, out var oe)) continue;
                    // The extents check is a quick filter; LoopInside makes the exact test.
                    if (oe.MinPoint.X < ob.MinPoint.X || oe.MinPoint.Y < ob.MinPoint.Y ||
                        oe.MaxPoint.X > ob.MaxPoint.X || oe.MaxPoint.Y > ob.MaxPoint.Y) continue;
                    var loop = LoopOf(oc);
                    if (loop == null || loop.Flat.Count < 3) continue;
                    if (!FillArea.LoopInside(loop.Flat, outer.Flat)) continue;
                    loop.Curve = other;
                    raw.Add(loop);
                }
            // only the outermost loops inside the outline are its holes
            foreach (var l in raw) if (!raw.Any(m => !ReferenceEquals(m, l) && FillArea.LoopInside(l.Flat, m.Flat))) na.Holes.Add(l);
            return na;
        }

        private static NewLoop LoopOf(Curve c)
        {
            var nl = new NewLoop();
            var flat = new List<Point2d>();
            // Flat holds the flattened points used for the geometry, while Verts keep the
            // drawing's own vertices.
            BlockPlacer.FlattenClosedCurve(c, flat);
            nl.Flat = flat.Select(p => new LayPt(p.X, p.Y)).ToList();
            if (c is Autodesk.AutoCAD.DatabaseServices.Polyline poly)
            {
                // Polyline vertices keep their bulges as x, y, bulge, and a bulge that cannot be
                // read counts as 0.
                for (int i = 0; i < poly.NumberOfVertices; i++)
                {
                    var v = poly.GetPoint2dAt(i);
                    double b = 0; try { b = poly.GetBulgeAt(i); } catch { }
                    nl.Verts.Add(new[] { v.X, v.Y, b });
                }
                try { nl.Elevation = poly.Elevation; } catch { }
            }
            else
            {
                // Other curves reuse their flattened points with zero bulge and take the start
                // point's Z as elevation.
                foreach (var p in nl.Flat) nl.Verts.Add(new[] { p.X, p.Y, 0.0 });
                try { nl.Elevation = c.StartPoint.Z; } catch { }
            }
            return nl;
        }

        // ----------- Draw It: the outline clicked by hand, three corners at least
        internal void DrawItBegins() { _drawPts.Clear(); ClearDrawGhost(); }

        internal void DrawItClick(Point3d wcs)
        {
            // Each click adds a corner and redraws the ghost; the flash counts them, for example
            // "1 corner", then "2 corners".
            _drawPts.Add(wcs);
            ShowDrawGhost();
            _flash = _drawPts.Count + (_drawPts.Count == 1 ? " corner" : " corners") + " · Enter closes the outline";
        }

        /// <summary>Three corners or more become a new outline, added as any other new area.</summary>
        internal void EndDrawIt()
        {
            ClearDrawGhost();
            // Fewer than three corners clears the clicks and adds no area.
            if (_drawPts.Count < 3) { _flash = "Draw It needs three corners at least: no area."; _drawPts.Clear(); return; }
            var nl = new NewLoop();
            foreach (var p in _drawPts) { nl.Verts.Add(new[] { p.X, p.Y, 0.0 }); nl.Flat.Add(new LayPt(p.X, p.Y)); }
            // The loop takes the first click's Z as its elevation.
            nl.Elevation = _drawPts[0].Z;
            _drawPts.Clear();
            // Collinear or repeated corners enclose zero area and are refused; the clicks were
            // already cleared above.
            if (Math.Abs(FillEngine.SignedArea(nl.Flat)) < 1e-9) { _flash = "Draw It needs three corners at least: no area."; return; }
            // A drawn outline is paved as the run's item, so without PaveId nothing is added.
            if (string.IsNullOrEmpty(PaveId)) { _flash = "This run has no item to pave a new outline as: pick one with the What picture."; return; }
            AddNew(new NewArea { Outer = nl, Drawn = true });
        }

        /// <summary>
        /// Dropping the ghost and the corners together keeps a later Draw It from starting with
        /// stale clicks.
        /// </summary>
        internal void LetGoDrawIt() { ClearDrawGhost(); _drawPts.Clear(); _flash = "Draw It let go: no area"; }
        private void ShowDrawGhost()
        {
            ClearDrawGhost();
            // One point draws nothing; from two on, the clicked corners show as an open polyline.
            if (_drawPts.Count < 2) return;
            try
            {
                var mgr = TransientManager.CurrentTransientManager;
                var line = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                for (int i = 0; i < _drawPts.Count; i++) line.AddVertexAt(i, new Point2d(_drawPts[i].X, _drawPts[i].Y), 0, 0, 0);
                line.ColorIndex = 4;
                mgr.AddTransient(line, TransientDrawingMode.DirectShortTerm, 128, new IntegerCollection());
                // The ghost is kept so ClearDrawGhost can erase it later.
                _drawGhost.Add(line);
            }
            catch (Exception ex) { Fault.Note("LayRun — Draw It's ghost", ex); }
        }

        private void ClearDrawGhost()
        {
            // With no ghost held there is nothing to erase, and the transient manager is not
            // touched.
            if (_drawGhost.Count == 0) return;
            try
            {
                var mgr = TransientManager.CurrentTransientManager;
                var none = new IntegerCollection();
                foreach (var e in _drawGhost) TransientGraveyard.EraseAndBury(mgr, e, none);
            }
            catch (Exception ex) { Fault.Note("LayRun — Draw It's ghost did not clear", ex); }
            // The list is emptied even when erasing threw, so a failed clear is not tried again.
            _drawGhost.Clear();
        }
    }
}
