/*
 * Reads the current space of an AutoCAD drawing for a click-inside fill, opening objects for read
 * only and committing each transaction unchanged. Walk makes one pass that keeps the hatch loops
 * and closed curves whose flattened outline holds the click, has ClickInside.Outer pick the
 * outermost, then flattens the curves boxed inside it and has HolesOf choose its holes. Trace runs
 * the editor's boundary tracer round a seed, and HolesIn finds the holes inside such an outline
 * the same way. Load counts the visible entities in the view's box by kind. Walk, HolesIn and Load
 * share the per-transaction layer cache of Seen and stop on a clock or Esc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using LandscapeSuite.Core;
using Lay = LandscapeSuite.Core.Lay;
using Laying = LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Click Inside, read-only, on the current space. It only ever opens entities for read: it finds
    /// the loop round a click and the loops inside it, traces a boundary and counts what is in view.
    /// </summary>
    internal static class ClickInsideRead
    {
        /// <summary>
        /// Decides whether a curve can bound a region, and so be a candidate loop for Walk and
        /// HolesIn. Null, lines, arcs, rays and xlines are refused outright; a Closed curve or any
        /// circle is accepted without looking at its ends.
        /// </summary>
        private static bool IsLoop(Autodesk.AutoCAD.DatabaseServices.Curve c)
        {
            if (c == null || c is Autodesk.AutoCAD.DatabaseServices.Line
                || c is Autodesk.AutoCAD.DatabaseServices.Arc
                || c is Autodesk.AutoCAD.DatabaseServices.Ray
                || c is Autodesk.AutoCAD.DatabaseServices.Xline)
            {
                return false;                                    // not a region
            }
            if (c.Closed || c is Autodesk.AutoCAD.DatabaseServices.Circle) return true;
            // A curve with no Closed flag still counts as shut when its ends agree.
            try
            {
                double gap = c.StartPoint.DistanceTo(c.EndPoint);
                // The tolerance is 1e-9 scaled by the start point's distance from the origin,
                // never below 1e-9. Example: a start at (1000, 0, 0) allows a gap of 1e-6, so ends
                // 5e-7 apart count as shut; a start at (0.5, 0) still allows only 1e-9. Any
                // exception reading the points means not a loop.
                return gap <= 1e-9 * Math.Max(1.0, c.StartPoint.GetAsVector().Length);
            }
            catch { return false; }
        }

        /// <summary>True once Esc has been pressed.</summary>
        private static bool Esc()
        {
            // A failure asking the host for the break state reads as no Esc, so a walk then runs
            // on until its clock stops it.
            try { return Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.UserBreak(); }
            catch { return false; }
        }

        /// <summary>
        /// Flattens a closed curve to 2D points through BlockPlacer and carries them over as LayPt;
        /// the Z of every point is lost, so Walk records each loop's elevation apart in zOf.
        /// </summary>
        private static List<Lay.LayPt> Flat(Autodesk.AutoCAD.DatabaseServices.Curve c)
        {
            var pts = new List<Autodesk.AutoCAD.Geometry.Point2d>();
            BlockPlacer.FlattenClosedCurve(c, pts);
            return pts.Select(p => new Lay.LayPt(p.X, p.Y)).ToList();
        }

        /// <summary>Whether the layer draws at all: off hides it and freeze removes it.</summary>
        private static bool Seen(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId layerId,
            Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, bool> cache)
        {
            bool ok;
            // Each layer is opened at most once per transaction; later entities on it cost only a
            // dictionary lookup.
            if (cache.TryGetValue(layerId, out ok)) return ok;
            try
            {
                var layer = tr.GetObject(layerId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                            as Autodesk.AutoCAD.DatabaseServices.LayerTableRecord;
                // An id that opens as something other than a layer record counts as seen, and so
                // does any failure opening it, so an unreadable layer never hides its entities.
                ok = layer == null || (!layer.IsOff && !layer.IsFrozen);
            }
            catch { ok = true; }
            cache[layerId] = ok;
            return ok;
        }

        /// <summary>One walk of the current space finds the loops round the click, the outermost of
        /// them and the closed curves inside it that stand as its holes.
        /// <paramref name="budgetMs"/> ends the walk when it has spent that long.</summary>
        internal static Walked Walk(Autodesk.AutoCAD.DatabaseServices.Database db,
            Autodesk.AutoCAD.Geometry.Point3d wcs, int budgetMs = 2000)
        {
            // Walked starts with Find null, so a walk that stops, fails or finds no outer loop
            // hands back no find.
            Walked r = new Walked();
            Stopwatch sw = Stopwatch.StartNew();
            List<Core.Laying.InsideLoop> loops = new List<Core.Laying.InsideLoop>();
            // boxed keeps every candidate closed curve's id and extents, click or no click, for
            // the hole pass after the outer loop is chosen. Hatches never enter it, so here a
            // hatch loop can be the outer loop but never a hole.
            List<KeyValuePair<Autodesk.AutoCAD.DatabaseServices.ObjectId, Autodesk.AutoCAD.DatabaseServices.Extents3d>> boxed =
                new List<KeyValuePair<Autodesk.AutoCAD.DatabaseServices.ObjectId, Autodesk.AutoCAD.DatabaseServices.Extents3d>>();
            // flat caches flattened curves by handle, so the hole pass reuses any curve already
            // flattened in the main pass.
            Dictionary<long, Core.Laying.InsideLoop> flat = new Dictionary<long, Core.Laying.InsideLoop>();
            // The Z each loop was drawn at, by handle.
            Dictionary<long, double> zOf = new Dictionary<long, double>();
            // Only X and Y of the click are used: every test below is done in plan.
            double x = wcs.X, y = wcs.Y;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                        tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    Autodesk.AutoCAD.Runtime.RXClass cur =
                        Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve));
                    var seen = new Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, bool>();

                    int n = 0;
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                    {
                        // The clock and Esc are checked only when the low seven bits of the count
                        // are zero, that is on the 128th, 256th and later objects, so the host is
                        // not asked on every entity.
                        if (((++n) & 127) == 0)
                        {
                            if (sw.ElapsedMilliseconds > budgetMs) { r.Stopped = true; break; }
                            if (Esc()) { r.Stopped = true; r.Esc = true; break; }
                        }
                        if (id.IsErased || id.ObjectClass == null) continue;
                        // Hatches are picked out by DXF name; every other kind must derive from
                        // Curve, tested on the id's class before opening, so text, blocks and the
                        // like are skipped without a GetObject.
                        bool hatch = id.ObjectClass.DxfName == "HATCH";
                        if (!hatch && !id.ObjectClass.IsDerivedFrom(cur)) continue;
                        var ent = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                  as Autodesk.AutoCAD.DatabaseServices.Entity;
                        if (ent == null || !ent.Visible || !Seen(tr, ent.LayerId, seen)) continue;  // off or frozen: not on screen either
                        // Hatches skip IsLoop because their loops come from LayHatch below, not
                        // from the entity read as a curve.
                        if (!hatch && !IsLoop(ent as Autodesk.AutoCAD.DatabaseServices.Curve)) continue;
                        Autodesk.AutoCAD.DatabaseServices.Extents3d e;
                        if (!SafeExtents.TryGet(ent, out e)) continue;
                        // Read counts every visible closed curve or hatch that gave extents,
                        // whether or not the click is in its box; the log line and Why report it.
                        r.Read++;
                        long h = id.Handle.Value;
                        // The box test is inclusive: a click exactly on an edge of the extents
                        // still hits.
                        bool hits = x >= e.MinPoint.X && x <= e.MaxPoint.X && y >= e.MinPoint.Y && y <= e.MaxPoint.Y;

                        if (hatch)
                        {
                            // A hatch is only read when the click is in its box; its loops are
                            // never kept for the hole pass, so a miss needs nothing stored.
                            if (!hits) continue;
                            var fill = (Autodesk.AutoCAD.DatabaseServices.Hatch)ent;
                            List<IList<Lay.LayPt>> parts;
                            // Each boundary loop of the hatch comes back as its own point list; a
                            // hatch that LayHatch cannot read is passed over rather than ending
                            // the walk.
                            try { parts = LayHatch.Loops(fill, 1d, null); }
                            catch { continue; }
                            if (parts == null) continue;
                            for (int k = 0; k < parts.Count; k++)
                            {
                                // All loops of one hatch are stored under its handle h in r.Ids
                                // and zOf, so whichever of them wins maps back to the same hatch
                                // and elevation; a failed elevation read gives 0.
                                Core.Laying.InsideLoop m = Core.Laying.ClickInside.Make(h, Core.Laying.InsideKind.HatchLoop, parts[k], k);
                                if (m == null || !Core.Laying.ClickInside.Holds(m, x, y)) continue;
                                loops.Add(m);
                                r.Ids[h] = id;
                                try { zOf[h] = fill.Elevation; }
                                catch { zOf[h] = 0d; }
                            }
                            continue;
                        }

                        // Only a loop the click is inside can win, so only a plain one the click is
                        // inside is flattened here. The walk still takes its box, so a loop inside
                        // the winner can be read later.
                        boxed.Add(new KeyValuePair<Autodesk.AutoCAD.DatabaseServices.ObjectId, Autodesk.AutoCAD.DatabaseServices.Extents3d>(id, e));
                        // A curve whose box misses the click stays only in boxed and is flattened
                        // later only if it lies inside the chosen outer loop's box.
                        if (!hits) continue;
                        var c = (Autodesk.AutoCAD.DatabaseServices.Curve)ent;
                        Core.Laying.InsideLoop l = Core.Laying.ClickInside.Make(h, Core.Laying.InsideKind.Curve,
                            Flat(c), 0);
                        if (l == null) continue;
                        // The flattened loop and its id are stored before the Holds test, so a
                        // curve whose box holds the click but whose outline does not is reused,
                        // not flattened again, if it turns out to lie inside the winner.
                        flat[h] = l; r.Ids[h] = id;
                        // A lightweight polyline carries its Z as Elevation; any other curve takes
                        // the Z of its start point, and a failure gives 0.
                        try { zOf[h] = c is Autodesk.AutoCAD.DatabaseServices.Polyline lw ? lw.Elevation : c.StartPoint.Z; }
                        catch { zOf[h] = 0d; }
                        if (!Core.Laying.ClickInside.Holds(l, x, y)) continue;
                        loops.Add(l);
                    }

                    // The outer loop is chosen only when Stopped is false, so a walk cut short by
                    // its clock or Esc gives no find at all.
                    if (!r.Stopped)
                    {
                        // With no loop holding the click there is nothing to choose from; when
                        // Outer gives null, Find stays null and Curves stays empty.
                        Core.Laying.InsideLoop best = Core.Laying.ClickInside.Outer(loops, x, y);
                        if (best != null)
                        {
                            // Only the loops inside the chosen one's box can be its holes; one
                            // already flattened above is not flattened again.
                            foreach (KeyValuePair<Autodesk.AutoCAD.DatabaseServices.ObjectId, Autodesk.AutoCAD.DatabaseServices.Extents3d> p in boxed)
                            {
                                Autodesk.AutoCAD.DatabaseServices.Extents3d pe = p.Value;
                                // Edges count as inside: extents that touch the outer box still
                                // pass, while any that cross it are dropped.
                                if (pe.MinPoint.X < best.MinX || pe.MaxPoint.X > best.MaxX
                                    || pe.MinPoint.Y < best.MinY || pe.MaxPoint.Y > best.MaxY) continue;
                                long ph = p.Key.Handle.Value;
                                Core.Laying.InsideLoop lp;
                                if (!flat.TryGetValue(ph, out lp))
                                {
                                    // A candidate that no longer opens as a curve, or that Make
                                    // refuses, is dropped.
                                    var c = tr.GetObject(p.Key, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                            as Autodesk.AutoCAD.DatabaseServices.Curve;
                                    lp = c == null ? null : Core.Laying.ClickInside.Make(ph, Core.Laying.InsideKind.Curve, Flat(c), 0);
                                    if (lp == null) continue;
                                    flat[ph] = lp;
                                }
                                r.Ids[ph] = p.Key;
                                // r.Curves keeps every candidate in the box, not only the holes
                                // HolesOf picks from it, so the caller sees both.
                                r.Curves.Add(lp);
                            }
                            r.Find = new Core.Laying.InsideFind
                            {
                                Outer = best,
                                Holes = Core.Laying.ClickInside.HolesOf(best, r.Curves, x, y),
                            };
                            double z;
                            // The elevation is looked up by the winner's key; if none was
                            // recorded, OuterElevation keeps its default of 0.
                            if (zOf.TryGetValue(best.Key, out z)) r.OuterElevation = z;
                        }
                    }
                    // Nothing was opened for write, so committing leaves the drawing unchanged.
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("Click Inside — the walk round the click", ex); r.Find = null; }
            // Any exception inside the walk drops the find but keeps Read, Stopped and Esc as far
            // as they got, and Ms is still set.
            r.Ms = sw.ElapsedMilliseconds;
            // A stopped walk logs whether Esc or the clock stopped it and how far it got;
            // otherwise ClickInside.LogLine describes the find, the count read and the time.
            HatchTagLog.Line(r.Stopped
                ? "click inside › the walk stopped (" + (r.Esc ? "Esc" : "its clock") + ") after " + r.Read + " read in " + r.Ms + " ms"
                : Core.Laying.ClickInside.LogLine("the suite's walk", r.Find, r.Read, r.Ms));
            return r;
        }

        /// <summary>The closed curves inside a traced outline that stand as its holes, each with the
        /// entity it came off.</summary>
        internal static List<KeyValuePair<Autodesk.AutoCAD.DatabaseServices.ObjectId, Core.Laying.InsideLoop>> HolesIn(
            Autodesk.AutoCAD.DatabaseServices.Database db,
            IList<Lay.LayPt> outline, Autodesk.AutoCAD.Geometry.Point3d wcs)
        {
            var made = new List<KeyValuePair<Autodesk.AutoCAD.DatabaseServices.ObjectId, Core.Laying.InsideLoop>>();
            // The traced outline becomes the outer loop for HolesOf under key -1, which is never
            // entered in ids since it came off no entity; an outline Make refuses gives an empty
            // list.
            Core.Laying.InsideLoop box = Core.Laying.ClickInside.Make(-1, Core.Laying.InsideKind.HatchLoop, outline, 0);
            if (box == null) return made;
            var stop = Stopwatch.StartNew();
            try
            {
                var loops = new List<Core.Laying.InsideLoop>();
                var ids = new Dictionary<long, Autodesk.AutoCAD.DatabaseServices.ObjectId>();
                using (var tx = db.TransactionManager.StartTransaction())
                {
                    var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                        tx.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    Autodesk.AutoCAD.Runtime.RXClass cur =
                        Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve));
                    var seen = new Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, bool>();
                    int n = 0;
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                    {
                        // Same check as Walk on every 128th object, against a fixed two-second
                        // clock; here stopping only ends the scan, and holes are still chosen from
                        // the curves gathered so far.
                        if (((++n) & 127) == 0 && (stop.ElapsedMilliseconds > 2000 || Esc())) break;
                        // Only curves are read, so hatches inside the outline are never offered as
                        // holes.
                        if (id.IsErased || id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(cur)) continue;
                        var c = tx.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                as Autodesk.AutoCAD.DatabaseServices.Curve;
                        Autodesk.AutoCAD.DatabaseServices.Extents3d e;
                        if (c == null || !c.Visible || !IsLoop(c) || !Seen(tx, c.LayerId, seen)
                            || !SafeExtents.TryGet(c, out e)) continue;
                        // Curves whose extents leave the outline's box, edges counting as inside,
                        // are skipped before any flattening.
                        if (e.MinPoint.X < box.MinX || e.MaxPoint.X > box.MaxX
                            || e.MinPoint.Y < box.MinY || e.MaxPoint.Y > box.MaxY) continue;
                        Core.Laying.InsideLoop l = Core.Laying.ClickInside.Make(id.Handle.Value,
                            Core.Laying.InsideKind.Curve, Flat(c), 0);
                        if (l == null) continue;
                        loops.Add(l);
                        // ids maps each loop's key back to its entity, so every hole HolesOf
                        // returns can be paired with its ObjectId below.
                        ids[l.Key] = id;
                    }
                    tx.Commit();
                }
                foreach (Core.Laying.InsideLoop h in Core.Laying.ClickInside.HolesOf(box, loops, wcs.X, wcs.Y))
                    made.Add(new KeyValuePair<Autodesk.AutoCAD.DatabaseServices.ObjectId, Core.Laying.InsideLoop>(ids[h.Key], h));
            }
            catch (Exception ex) { Fault.Note("Click Inside — the holes inside the traced outline", ex); }
            // After a failure the list holds whatever was paired before it, so the caller gets an
            // empty or partial list, never null.
            return made;
        }

        // The view's box in WCS, from the four corners of the screen.
        private static bool ViewBox(Autodesk.AutoCAD.EditorInput.Editor ed,
            out double x0, out double y0, out double x1, out double y1)
        {
            // The box starts inverted so the first corner sets it; if no corner is transformed,
            // the final test fails.
            x0 = y0 = double.MaxValue; x1 = y1 = double.MinValue;
            try
            {
                // Corners are built in DCS round the view's centre, then moved one by one into WCS
                // with the matrix below.
                using (var v = ed.GetCurrentView())
                {
                    // DCS to WCS: the view's twist, its target and the plane of its direction.
                    Autodesk.AutoCAD.Geometry.Matrix3d sw =
                          Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(-v.ViewTwist, v.ViewDirection, v.Target)
                          * Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(v.Target - Autodesk.AutoCAD.Geometry.Point3d.Origin)
                          * Autodesk.AutoCAD.Geometry.Matrix3d.PlaneToWorld(v.ViewDirection);
                    // Example: centre (50, 30), width 100 and height 60 give DCS corners (0, 0) to
                    // (100, 60); in a plan view with no twist and the target at the origin the
                    // matrix is the identity, so the WCS box is the same.
                    double hw = v.Width / 2, hh = v.Height / 2;
                    var corner = new[] {
                        new Autodesk.AutoCAD.Geometry.Point3d(v.CenterPoint.X - hw, v.CenterPoint.Y - hh, 0),
                        new Autodesk.AutoCAD.Geometry.Point3d(v.CenterPoint.X + hw, v.CenterPoint.Y - hh, 0),
                        new Autodesk.AutoCAD.Geometry.Point3d(v.CenterPoint.X + hw, v.CenterPoint.Y + hh, 0),
                        new Autodesk.AutoCAD.Geometry.Point3d(v.CenterPoint.X - hw, v.CenterPoint.Y + hh, 0),
                    };
                    foreach (Autodesk.AutoCAD.Geometry.Point3d p in corner)
                    {
                        // With a twisted view the result is the axis-aligned box round the rotated
                        // screen, so it takes in more than the screen shows.
                        Autodesk.AutoCAD.Geometry.Point3d w = p.TransformBy(sw);
                        x0 = Math.Min(x0, w.X); y0 = Math.Min(y0, w.Y);
                        x1 = Math.Max(x1, w.X); y1 = Math.Max(y1, w.Y);
                    }
                }
                // A box of zero width or height reports failure, as does any exception; Load then
                // counts without any view test.
                return x1 > x0 && y1 > y0;
            }
            catch (Exception ex) { Fault.Note("Click Inside — the view's box", ex); return false; }
        }

        /// <summary>The entities a block definition holds, nested blocks followed four deep, capped
        /// at 500.</summary>
        private static int Pieces(Autodesk.AutoCAD.DatabaseServices.Transaction tr,
            Autodesk.AutoCAD.DatabaseServices.ObjectId btrId,
            Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, int> cache, int depth)
        {
            int known;
            // A definition already counted returns its cached total, so a block inserted many
            // times is read only once.
            if (cache.TryGetValue(btrId, out known)) return known;
            cache[btrId] = 500;   // guards a definition that nests itself
            int n = 0;
            try
            {
                var btr = tr.GetObject(btrId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                          as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                if (btr != null)
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in btr)
                    {
                        n++;
                        // Each entity counts one, an INSERT included; a nested insert also adds
                        // its definition's total while depth is below 4. Example: 10 entities, one
                        // of them an insert of a 20-entity definition, give 30.
                        if (depth < 4 && id.ObjectClass != null && id.ObjectClass.DxfName == "INSERT")
                        {
                            var br = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                     as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                            if (br != null) n += Pieces(tr, br.BlockTableRecord, cache, depth + 1);
                        }
                        // The count stops at 500; a read failure also reports 500.
                        if (n >= 500) { n = 500; break; }
                    }
            }
            catch { n = 500; }
            // The finished total replaces the 500 placeholder set above.
            cache[btrId] = n;
            return n;
        }

        /// <summary>True when the block is one of the suite's plants: the first string of its
        /// LS_PLANT XData names the softscape domain.</summary>
        private static bool IsPlant(Autodesk.AutoCAD.DatabaseServices.DBObject o)
        {
            Autodesk.AutoCAD.DatabaseServices.ResultBuffer buf;
            try
            {
                buf = o.GetXDataForApplication("LS_PLANT");
                if (buf == null) return false;
                // Only the first string value, group code 1000, decides; values with other codes
                // before it are skipped, and a buffer with no string, or any exception, means not
                // a plant.
                foreach (var tv in buf)
                    if (tv.TypeCode == 1000)
                        return string.Equals(
                            TagLayers.DomainOf(tv.Value as string), "Softscape",
                            StringComparison.OrdinalIgnoreCase);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Counts what is on and in view in the current space, with nothing written.
        /// </summary>
        internal static Core.Laying.InsideLoad Load(Autodesk.AutoCAD.EditorInput.Editor ed, Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            Core.Laying.InsideLoad r = new Core.Laying.InsideLoad();
            // When the view's box cannot be had, inView is false and every visible entity counts,
            // on screen or not.
            double x0, y0, x1, y1; bool inView = ViewBox(ed, out x0, out y0, out x1, out y1);
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)
                        tr.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    var seen = new Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, bool>();
                    // Pieces are worked out once per block definition.
                    var pieces = new Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, int>();
                    int n = 0;
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in ms)
                    {
                        // The clock and Esc are checked every 256 objects.
                        if ((++n) % 256 == 0)
                        {
                            // The counts reached so far stay as they are, partial, with 6000 added
                            // to Lines on top.
                            if (sw.ElapsedMilliseconds > 2000 || Esc())
                            { r.Lines += 6000; break; }                  // cut short: counted as heavy
                        }
                        if (id.IsErased || id.ObjectClass == null) continue;
                        var ent = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                  as Autodesk.AutoCAD.DatabaseServices.Entity;
                        // Invisible entities and those on off or frozen layers are skipped, each
                        // layer read once through the Seen cache.
                        if (ent == null || !ent.Visible || !Seen(tr, ent.LayerId, seen)) continue;
                        string dxf = id.ObjectClass.DxfName;
                        var br = ent as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                        if (br != null)
                        {
                            // A block counts when its insertion point is in view.
                            Autodesk.AutoCAD.Geometry.Point3d at = br.Position;
                            // Bounds are inclusive, so an insertion point on the view's edge
                            // counts; a block whose geometry shows but whose insertion point is
                            // off screen is not counted.
                            if (inView && (at.X < x0 || at.X > x1 || at.Y < y0 || at.Y > y1)) continue;
                            if (IsPlant(br)) r.Plants++; else r.Blocks++;
                            // Every counted block adds its definition's pieces, so ten inserts of
                            // a 30-piece definition add 300 while the definition is read once.
                            r.BlockPieces += Pieces(tr, br.BlockTableRecord, pieces, 0);
                            continue;
                        }
                        // Anything else counts by kind when its box touches the view: leaders as
                        // tags, hatches, text and dimensions, the rest as lines.
                        Autodesk.AutoCAD.DatabaseServices.Extents3d e;
                        // An entity with no extents is not counted under any kind.
                        if (!SafeExtents.TryGet(ent, out e)) continue;
                        // An overlap test: an entity counts when any part of its box touches the
                        // view, however far beyond it the box reaches.
                        if (inView && (e.MaxPoint.X < x0 || e.MinPoint.X > x1
                            || e.MaxPoint.Y < y0 || e.MinPoint.Y > y1)) continue;
                        // Dimensions count as texts by DXF name or by type, whichever matches.
                        if (dxf == "MULTILEADER" || dxf == "LEADER") r.Tags++;
                        else if (dxf == "HATCH") r.Hatches++;
                        else if (dxf == "TEXT" || dxf == "MTEXT" || dxf == "DIMENSION" || ent is Autodesk.AutoCAD.DatabaseServices.Dimension)
                            r.Texts++;
                        else r.Lines++;
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("Click Inside — what is in view was not counted", ex); }
            HatchTagLog.Line("click inside › in view: " + r.Plants + " plants · " + r.Blocks + " blocks (" + r.BlockPieces
                + " pieces) · " + r.Tags + " tags · " + r.Hatches + " hatches · "
                + r.Lines + " lines · " + r.Texts + " texts, weight " + r.Weight + " in " + sw.ElapsedMilliseconds + " ms");
            return r;
        }

        /// <summary>
        /// Traces the boundary round the seed with the editor's own tracer, with nothing written.
        /// Gives back the flattened loops and the curves they came off, or null with the reason when
        /// the tracer threw.
        /// </summary>
        internal static List<List<Lay.LayPt>> Trace(Autodesk.AutoCAD.EditorInput.Editor ed,
            Autodesk.AutoCAD.Geometry.Point3d seed, out string why,
            out List<Autodesk.AutoCAD.DatabaseServices.Curve> curves)
        {
            why = null;
            curves = new List<Autodesk.AutoCAD.DatabaseServices.Curve>();
            Autodesk.AutoCAD.DatabaseServices.DBObjectCollection objs;
            // The false argument turns off island detection, so the tracer returns only the
            // boundary round the seed; a throwing tracer gives null with its message in why, and
            // curves is already an empty list.
            try { objs = ed.TraceBoundary(seed, false); }
            catch (Exception ex) { Fault.Note("Click Inside — TraceBoundary threw", ex); why = ex.Message; return null; }
            var loops = new List<List<Lay.LayPt>>();
            // A null collection gives an empty list, not null, so null means only that the tracer
            // threw.
            if (objs != null)
                foreach (Autodesk.AutoCAD.DatabaseServices.DBObject o in objs)
                {
                    var c = o as Autodesk.AutoCAD.DatabaseServices.Curve;
                    // Every object the tracer returns that is not handed back is disposed here.
                    if (c == null) { try { o.Dispose(); } catch { } continue; }
                    try
                    {
                        List<Lay.LayPt> pts = Flat(c);
                        // A loop needs at least three points to enclose anything; loops[i] and
                        // curves[i] are added together, so they stay paired, and the kept curves
                        // are the caller's to dispose.
                        if (pts.Count >= 3) { loops.Add(pts); curves.Add(c); continue; }
                    }
                    catch (Exception ex) { Fault.Note("Click Inside — a traced loop was not read", ex); }
                    try { o.Dispose(); } catch { }
                }
            return loops;
        }

        /// <summary>What the walk round the click gave back, and how far it got.</summary>
        internal sealed class Walked
        {
            /// <summary>
            /// Set only when the walk ran to its end and chose an outer loop; r.Curves likewise
            /// fills only then, with every candidate inside that loop's box.
            /// </summary>
            public Core.Laying.InsideFind Find;
            public bool Stopped;

            /// <summary>True when Esc is what stopped the walk, which says why there is no outside.</summary>
            public bool Esc;
            /// <summary>
            /// Read and Ms go into the log line; Read also goes into Why.
            /// </summary>
            public int Read;
            public long Ms;

            /// <summary>The Z the outermost loop was drawn at.</summary>
            public double OuterElevation;

            /// <summary>Which drawn loop a chosen one came off, when one came off a drawn loop.</summary>
            public Autodesk.AutoCAD.DatabaseServices.ObjectId IdOf(Core.Laying.InsideLoop l)
            {
                Autodesk.AutoCAD.DatabaseServices.ObjectId id;
                // A null loop, or a key Ids does not hold, gives ObjectId.Null. All loops of one
                // hatch share one handle in Ids, so they give the same id.
                return l != null && Ids.TryGetValue(l.Key, out id) ? id : Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            }

            /// <summary>Why the walk stopped, or null when it ran to its end.</summary>
            public string Why
            {
                // Built on each read from Esc and Read, so it follows the flags as they stand.
                get { return Stopped ? Core.Laying.ClickInside.WalkStopped(Esc, Read) : null; }
            }

            /// <summary>The entity each loop came off, keyed by its handle.</summary>
            public readonly Dictionary<long, Autodesk.AutoCAD.DatabaseServices.ObjectId> Ids =
                new Dictionary<long, Autodesk.AutoCAD.DatabaseServices.ObjectId>();

            /// <summary>The closed curves inside the outermost loop's box.</summary>
            public readonly List<Core.Laying.InsideLoop> Curves = new List<Core.Laying.InsideLoop>();
        }
    }
}
