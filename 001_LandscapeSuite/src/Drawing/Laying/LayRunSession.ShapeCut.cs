using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Input;

using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Drawing.Laying
{
    /// <summary>Shape picking and the in-memory shape cut of the lay session: the pick of a
    ///  shape's item, the shape plan behind the ghost, and the small shared sums.</summary>
    internal sealed partial class LayRunSession
    {
        private void PickWith()
        {
            // The picked item's own run first; where it has none, the shape's item is picked.
            if (PickWithOwn()) return;
            var s = LayingShapes.Picked(Run);
            if (s == null || s.Removing || s.Fill == ShapeFill.LeftEmpty) return;
            if (LayingHooks.PickBand == null) { LayRun.Say(Ed, "Project Items is not open in this session: the shape's item can't be picked now."); return; }
            LayingHooks.PickBand("the Shape", (blockId, vk, name) =>
            {
                if (!Live) return;
                if (!LayingShapes.SetWith(Run, BorderItem.KeyOf(blockId, vk), name)) return;
                var picked = LayingShapes.Picked(Run);
                // The flash mentions a re-cut only for a shape already placed and since changed.
                _flash = (picked == null ? "the shape" : picked.Name ?? "the shape") + " is filled with " + (name ?? "the picked item") + (picked != null && picked.Changed ? ": Lay cuts it again" : "");
                Refresh(false);
            });
        }

        /// <summary>Invariant, round-trip text of a number — the exact compare the
        ///  preview key uses.</summary>
        private static string R(double v) { return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>A shape is cut while it is not yet placed, or once placed and since
        ///  changed, unless it is being removed.</summary>
        private static bool Cuts(LayShapeValues x) { return !x.Placed || (x.Changed && !x.Removing); }

        /// <summary>The outlines, in millimetres, of the placed shapes that are going: those
        ///  being removed and those changed since placing (for show, only the changed ones
        ///  that were not refused).</summary>
        private List<IList<LayPt>> GoingMm(bool forShow = false)
        {
            // A shape's drawn line loop is preferred when it has at least three points. Otherwise
            // its loop is used, and loops still under three points are dropped.
            return Run.Shapes.Where(x => x.Placed && (x.Removing || (x.Changed && (!forShow || x.Refused == null))))
                .Select(x => x.LineLoop.Count >= 3 ? x.LineLoop : x.Loop)
                .Where(l => l.Count >= 3)
                .Select(l => LayShapes.ToMm(l, MmPerU))
                .ToList<IList<LayPt>>();
        }

        /// <summary>The loops without those matching a going shape's outline; the first loop
        ///  always stays.</summary>
        private static List<IList<LayPt>> WithoutGoing(IList<IList<LayPt>> loops, List<IList<LayPt>> going)
        {
            var kept = new List<IList<LayPt>>();
            if (loops == null) return kept;
            for (int i = 0; i < loops.Count; i++)
            {
                var l = loops[i];
                // Index 0 is the outer loop and is always kept, even when it matches a going
                // outline, so the area never loses its boundary. The tolerance of 1 is in
                // millimetres.
                if (i <= 0 || !going.Any(g => LayShapes.SameOutline(l, g, 1d))) kept.Add(l);
            }
            return kept;
        }

        /// <summary>The shapes cut in memory against the floor the preview shows, so the ghost
        ///  and the finish lay the same outline. Kept between draws while nothing it reads has
        ///  changed; null when there is nothing to cut or the cut failed.</summary>
        internal ShapePlan ShapePreview()
        {
            try
            {
                var floor = Run.CurrentFloor.Select(TargetOf)
                    .Where(t => t != null && t.Loops != null && t.Loops.Count > 0).ToList();
                var going = GoingMm(false);
                // A shape is cut only when its centroid, in millimetres, lies inside some floor
                // area's outer loop. A shape straddling an edge follows its centroid.
                var cutting = Run.Shapes.Where(x => Cuts(x) && x.Drawn.Count >= 3 && floor.Any(a => InFloorArea(a, LayMath.Centroid(LayShapes.ToMm(x.Drawn, MmPerU))))).ToList();
                if (floor.Count == 0 || (cutting.Count == 0 && going.Count == 0))
                {
                    // With nothing to cut, the cache and the area list are cleared too, so Shaped
                    // finds no index and adds no holes.
                    _shapePlan = null;
                    _shapeFor = null;
                    _shapeAreas.Clear();
                    return null;
                }

                // The hatch the finish lays, chosen the same way; without it the shapes walk
                // the area's own loops.
                LaySpec spec = null;
                LayPlace? place = null;
                var target = FloorTarget();
                LayPlace now;
                // Only a true-size, non-follow field with a placing gives a hatch. Otherwise spec
                // stays null and the shapes are cut against the area's own loops, as the key's
                // "hatch" word marks.
                if (Run.TrueSize && target != null && target.Facts != null && target.Facts.Spec != null
                    && !LayFieldValues.IsFollow(Run.Field.Direction) && PlaceNow(out now))
                {
                    spec = LayPlacer.Override(target.Facts.Spec, LayRunWriter.ChoiceOf(LayingWrite.ChoiceOf(Run, MmPerU)));
                    // Best cuts takes precedence when it finds a placing; otherwise the current
                    // placing is used.
                    var best = Run.Field.Start == LayStart.BestCuts ? BestPlace() : null;
                    place = best ?? now;
                }

                // The cache key gathers everything the cut reads: floor ids, hatch word and
                // placing, each cut shape's fill, wholes and exact outline, and the going
                // outlines. Any change among these forces a fresh cut, and an equal key returns
                // the kept plan.
                var key = string.Join(",", Run.CurrentFloor) + "|" +
                    (spec != null ? LayHatch.TileWord(spec) + "|" + R(place.Value.O.X) + "," + R(place.Value.O.Y) + "," + R(place.Value.AngleDeg) : "hatch") + "|" +
                    string.Join(";", cutting.Select(x => x.Fill + ":" + x.LiftWholeTiles + ":" + string.Join(" ", x.Drawn.Select(p => R(p.X) + "," + R(p.Y))))) + "|" +
                    string.Join(";", going.Select(g => g.Count + ":" + R(g[0].X)));
                if (Run.Band.HasBand && Draft != null)
                {
                    // The draft is synced before its lays are signed, so the band part of the key
                    // reflects the current run and not the previous draw.
                    SyncDraft();
                    key += "|band:" + string.Join("/", Draft.Lays.Select(l => l.Signature()));
                }
                // Returning the kept plan skips the refusal and loop write-back below. Those
                // values were already set when this key was first cut.
                if (key == _shapeFor) return _shapePlan;

                bool band = Run.Band.HasBand && Draft != null;
                var areas = floor.Select(a =>
                {
                    var handle = a.HandleText;
                    var field = band ? BandFieldMm(handle, going) : null;
                    return new ShapeArea { Handle = handle, Loops = field ?? WithoutGoing(a.Loops, going) };
                }).ToList();
                // Shapes not yet placed have no laid line, so their entry is null. This keeps
                // lines index-aligned with ins.
                var lines = cutting.Select(x => x.Placed ? LayShapes.ToMm(x.LineLoop.Count >= 3 ? x.LineLoop : x.Loop, MmPerU) : null)
                    .ToList<IList<LayPt>>();
                var ins = cutting.Select(x => new ShapeIn
                {
                    Id = x.Id,
                    Name = x.Name,
                    Fill = x.Fill,
                    LiftWhole = x.LiftWholeTiles,
                    Loop = LayShapes.ToMm(x.Drawn, MmPerU),
                    Arcs = (x.Arcs ?? new List<double[]>()).Where(a => a != null && a.Length >= 3)
                        .Select(a => new ShapeArc(new LayPt(a[0] * MmPerU, a[1] * MmPerU), a[2] * MmPerU)).ToList()
                }).ToList();
                LayingMotifs.AsPlaced(ins, cutting);
                var plan = LayShapes.CutKeeping(areas, ins, lines, spec, place, false);
                // With a band, the first cut can change the ring the band leaves. When Ringed
                // reports that, the same inputs are cut a second time so the shapes settle against
                // the ring they made.
                if (band && spec != null && Ringed(plan, areas, ins, going))
                    plan = LayShapes.CutKeeping(areas, ins, lines, spec, place, false);

                // plan.Shapes is read in the same order as cutting, one entry per cut shape. A
                // plan with fewer shapes than cutting would throw here, and the catch below then
                // drops the cache.
                for (int r = 0; r < cutting.Count; r++)
                {
                    var cut = plan.Shapes[r];
                    cutting[r].Refused = cut.Refused;
                    if (cut.Refused == null && cut.Outline.Count > 0)
                        cutting[r].Loop = LayShapes.ToUnits(cut.Outline.OrderByDescending(l => Math.Abs(LayMath.Area(l))).First(), MmPerU);
                }
                _shapePlan = plan;
                _shapeFor = key;
                _shapeIn = cutting;
                _shapeAreas = areas.Select(a => a.Handle).ToList();
                _shapeLaid = spec != null && place.HasValue;
                return plan;
            }
            catch (Exception ex)
            {
                Fault.Note("LayRun — the shapes were not cut in memory; the ghost shows them as drawn", ex);
                // _shapeAreas is not cleared here, but with a null plan Shaped and ShapedFloor add
                // no holes anyway.
                _shapePlan = null;
                _shapeFor = null;
                return null;
            }
        }

        /// <summary>A compare key for the shape program: each shape's fill, wholes and
        ///  outline, exactly (<see cref="R"/>), or the id of a shape being removed.</summary>
        private string ShapesKey() => string.Join(";",
            Run.Shapes.Where(x => !x.Placed || x.Removing || x.Changed).Select(x =>
                !x.Placed || !x.Removing
                    ? (x.Placed ? "C" + x.Id + ":" : "") + x.Fill + ":" + x.LiftWholeTiles + ":" + string.Join(" ", x.Drawn.Select(p => R(p.X) + "," + R(p.Y)))
                    : "R" + x.Id));

        /// <summary>Whether a point in millimetres lies inside the outer loop of a floor area.</summary>
        private static bool InFloorArea(LayPlacer.Target a, LayPt mm)
        {
            var outer = LayPlacer.Outer(a.Loops);
            return outer != null && LayMath.Inside(outer, mm);
        }

        /// <summary>The loops of one area for the ghost: the area's loops without the going
        ///  shapes' outlines, plus the holes the shape plan cuts in that area.</summary>
        internal List<IList<LayPt>> Shaped(string handle, IList<IList<LayPt>> loopsMm)
        {
            var plan = ShapePreview();
            var going = GoingMm(true); var outer = WithoutGoing(loopsMm, going);
            // The index matches the hole keys because _shapeAreas keeps the same order as the
            // areas passed to the cut.
            int i = _shapeAreas.IndexOf(handle);
            if (plan != null && i >= 0)
                foreach (var s in plan.Shapes)
                {
                    List<List<LayPt>> byLoop;
                    if (s.Refused == null && s.Holes.TryGetValue(i, out byLoop)) outer.AddRange(byLoop);
                }
            return outer;
        }

        /// <summary>The whole floor's loops without the going shapes' outlines, plus every
        ///  hole the shape plan cuts.</summary>
        internal List<IList<LayPt>> ShapedFloor(IList<IList<LayPt>> floorLoopsMm)
        {
            var plan = ShapePreview();
            var outer = WithoutGoing(floorLoopsMm, GoingMm(true));
            if (plan != null)
                foreach (var s in plan.Shapes)
                    if (s.Refused == null)
                        foreach (var byLoop in s.Holes.Values) outer.AddRange(byLoop);
            return outer;
        }

        /// <summary>One area's untouched holes and hole arcs, copied from the draft once and
        ///  kept, so every later step starts from the same base and never cuts the previous
        ///  step's holes a second time.</summary>
        private KeyValuePair<List<List<LayPt>>, List<List<int[]>>> BaseHoles(string id)
        {
            KeyValuePair<List<List<LayPt>>, List<List<int[]>>> kept;
            // The first copy is kept for the session, so later draft holes, which already carry
            // cut shapes, never become the base.
            if (_baseHoles.TryGetValue(id, out kept)) return kept;
            var pa = Draft != null ? Draft.Area(id) : null;
            kept = new KeyValuePair<List<List<LayPt>>, List<List<int[]>>>(
                pa == null ? new List<List<LayPt>>() : pa.Holes.Select(h => h.Select(p => p).ToList()).ToList(),
                pa == null ? new List<List<int[]>>() : pa.HoleArcs.Select(h => h == null ? new List<int[]>() : h.Select(a => (int[])a.Clone()).ToList()).ToList());
            _baseHoles[id] = kept;
            return kept;
        }

        /// <summary>The field loops of one area once the band is laid around the going shapes:
        ///  the area's base holes plus the going are set on the draft, the field's loops are
        ///  read back, and the area's holes are then restored. Null when nothing is read or
        ///  the read fails.</summary>
        internal List<IList<LayPt>> BandFieldMm(string id, IList<IList<LayPt>> goingMm)
        {
            if (Draft == null || Draft.Area(id) == null) return null;
            try
            {
                SyncDraft();
                var pa = Draft.Area(id);
                // These snapshots are deep copies, with arcs cloned, because SetHoles rewrites the
                // same lists that are restored below.
                var holesSnap = pa.Holes.Select(h => h.Select(p => p).ToList()).ToList();
                var arcsSnap = pa.HoleArcs.Select(h => h == null ? new List<int[]>() : h.Select(a => (int[])a.Clone()).ToList()).ToList();
                var kept = BaseHoles(id);
                // Going shapes are set as holes over the base holes only, and the band then lays
                // around them.
                LayingShapes.SetHoles(Draft, id, kept.Key, kept.Value, goingMm, null, 1d);
                var loops = BorderFields.Loops(Draft.Live, id);
                // Points are copied out before the holes are restored, so the read loops do not
                // change when the draft resets.
                var read = loops == null ? null : loops.Where(l => l != null && l.Count >= 3).Select(l => l.Select(p => p).ToList()).ToList<IList<LayPt>>();
                // Hand the area its own holes back, so the draft stays as it was drawn.
                pa.Holes.Clear(); pa.Holes.AddRange(holesSnap);
                pa.HoleArcs.Clear(); pa.HoleArcs.AddRange(arcsSnap);
                // Draft.Changed is raised after the restore so the draft updates to its own holes
                // again.
                Draft.Changed();
                return read != null && read.Count > 0 ? read : null;
            }
            catch (Exception ex) { Fault.Note("LayRun — the field the band leaves was not read; the shapes are judged on the area's own", ex); return null; }
        }
    }
}
