/*
 * Keeps the draft area holes of a laying run in step with its shapes. It also reads and caches the
 * tiles a shape's With key names, builds and memoizes the rings plan of a ringed shape, and fills
 * the facts shown for the picked shape. Shape cuts come from a ShapePlan and are matched to areas
 * by index and to shapes by position. Hole sets are always rebuilt as the base holes plus the
 * going loops plus the shape holes, and are handed to LayingShapes.SetHoles. Tile facts and ring
 * plans are cached in _fillFacts and _ringMemo, so repeated reads of the same key do no new work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Drawing.Laying
{
    internal sealed partial class LayRunSession
    {
        /// <summary>hands each shape input the band's loop that walls in its hole, so the shape carries the ring
        /// the band draws round it. The draft's holes are set for the read and put back after. Off the band or on
        /// any trouble nothing is handed and false comes back.</summary>
        internal bool Ringed(ShapePlan plan, IList<ShapeArea> areas, IList<ShapeIn> input,
            IList<IList<LayPt>> goingMm)
        {
            if (Draft == null || plan == null || !Run.Band.HasBand) return false;
            bool grew = false;
            try
            {
                // Syncs the draft first, so the holes set below rest on the run's current state
                // and not on a stale draft.
                SyncDraft();
                for (int i = 0; i < areas.Count; i++)
                {
                    PlanArea pa = Draft.Area(areas[i].Handle);
                    if (pa == null) continue;
                    // Takes copies of the holes and arc runs, cloning each arc array, so that the
                    // temporary SetHoles below can be undone for this area.
                    List<List<LayPt>> oldHoles = pa.Holes.Select(h => h.Select(p => p).ToList()).ToList<List<LayPt>>();
                    List<List<int[]>> oldArcs = pa.HoleArcs.Select(h => h == null
                        ? new List<int[]>() : h.Select(x => (int[])x.Clone()).ToList()).ToList<List<int[]>>();
                    var added = new List<KeyValuePair<List<LayPt>, List<int[]>>>();
                    // src[k] holds the plan.Shapes index that produced added[k]; it is later used
                    // as an index into input, so input must follow the same order as plan.Shapes.
                    var src = new List<int>();
                    for (int s = 0; s < plan.Shapes.Count; s++)
                    {
                        if (plan.Shapes[s].Refused != null) continue;
                        List<List<LayPt>> holes;
                        if (!plan.Shapes[s].Holes.TryGetValue(i, out holes)) continue;
                        foreach (List<LayPt> path in holes)
                        {
                            // Each hole path is densified together with the shape's arcs at 0.6,
                            // and the dense loop and its arc runs are kept as a pair for SetHoles.
                            BulgeLoop bl = LayShapes.Bulged(path, plan.Shapes[s].Arcs, 0.6);
                            added.Add(new KeyValuePair<List<LayPt>, List<int[]>>(bl.Dense, bl.Runs));
                            src.Add(s);
                        }
                    }
                    // An area that no shape cuts is left alone, so its draft holes are never
                    // changed.
                    if (added.Count == 0) continue;
                    var plain = BaseHoles(areas[i].Handle);
                    LayingShapes.SetHoles(Draft, areas[i].Handle, plain.Key, plain.Value, goingMm, added);
                    // The band's loops are read from the live draft while the shape holes are in
                    // place; a null result becomes an empty list, so no ring is found.
                    var all = BorderFields.Loops(Draft.Live, areas[i].Handle) ?? new List<IList<LayPt>>();
                    // The saved holes and arcs go back in and Draft.Changed is raised, so the
                    // temporary holes exist only for the loop read above.
                    pa.Holes.Clear();
                    pa.Holes.AddRange(oldHoles);
                    pa.HoleArcs.Clear();
                    pa.HoleArcs.AddRange(oldArcs);
                    Draft.Changed();
                    for (int j = 0; j < added.Count; j++)
                    {
                        List<LayPt> cut = added[j].Key;
                        LayPt want = LayMath.Centroid(cut);
                        double mine = Math.Abs(LayMath.Area(cut));
                        // The ring is the smallest band loop after the first that has at least
                        // three points, holds the cut's centroid and is more than 0.1% larger than
                        // the cut. For a cut of 1,000,000 mm² the loop must exceed 1,001,000 mm²,
                        // which keeps the cut's own outline out.
                        IList<LayPt> wall = all.Skip(1).Where(l => l != null && l.Count >= 3
                            && LayMath.Inside(l, want) && Math.Abs(LayMath.Area(l)) > mine * (1 + 1e-3))
                            .OrderBy(l => Math.Abs(LayMath.Area(l))).FirstOrDefault();
                        // A cut with no enclosing loop, or with a source index past the end of
                        // input, gives its shape no ring.
                        if (wall == null || src[j] >= input.Count) continue;
                        input[src[j]].Ring = wall.ToList();
                        grew = true;
                    }
                }
            }
            catch (Exception ex) { Core.Fault.Note("LayRun — the rings round the shapes were not read; their thin bits are judged at the shapes", ex); return false; }
            return grew;
        }

        /// <summary>
        /// Rebuilds the draft holes of every run area from the preview plan, so the band sees each
        /// shape's holes before anything is written.
        /// </summary>
        internal void SyncDraftHoles()
        {
            if (Draft == null) return;
            try
            {
                ShapePlan ps = ShapePreview();
                IList<IList<LayPt>> going = GoingMm(true);
                foreach (string h in Run.Areas)
                {
                    if (Draft.Area(h) == null) continue;
                    var plain = BaseHoles(h);
                    var extra = new List<KeyValuePair<List<LayPt>, List<int[]>>>();
                    // Shape holes are keyed by the area's position in _shapeAreas, so a handle
                    // missing from that list gets only its base holes and the going loops.
                    int ai = _shapeAreas.IndexOf(h);
                    if (ps != null && ai >= 0)
                        foreach (ShapeCut sc in ps.Shapes)
                        {
                            List<List<LayPt>> holes;
                            if (sc.Refused != null || !sc.Holes.TryGetValue(ai, out holes)) continue;
                            foreach (List<LayPt> path in holes)
                            {
                                BulgeLoop bl = LayShapes.Bulged(path, sc.Arcs, 0.6);
                                extra.Add(new KeyValuePair<List<LayPt>, List<int[]>>(bl.Dense, bl.Runs));
                            }
                        }
                    // Called for every area with a draft entry, even one with no shape holes, so
                    // holes from earlier shapes are cleared.
                    LayingShapes.SetHoles(Draft, h, plain.Key, plain.Value, going, extra);
                }
            }
            catch (Exception ex) { Core.Fault.Note("LayRun — the band did not learn the shapes' holes", ex); }
        }

        /// <summary>
        /// Applies a written outcome: each area gets its base holes, the outcome's gone loops and
        /// the holes the outcome recorded for that handle, or none.
        /// </summary>
        internal void DraftTakes(ShapeWriter.Outcome o)
        {
            if (Draft == null || o == null) return;
            foreach (string h in Run.Areas)
            {
                if (Draft.Area(h) == null) continue;
                var plain = BaseHoles(h);
                List<KeyValuePair<List<LayPt>, List<int[]>>> added;
                if (!o.Holes.TryGetValue(h, out added))
                    added = new List<KeyValuePair<List<LayPt>, List<int[]>>>();
                LayingShapes.SetHoles(Draft, h, plain.Key, plain.Value, o.Gone, added);
            }
        }

        /// <summary>
        /// Returns the tile facts only for a shape filled with another tile and naming a With key.
        /// </summary>
        internal LayFacts FillFacts(LayShapeValues s)
        {
            if (s == null || s.Fill != ShapeFill.AnotherTile || string.IsNullOrEmpty(s.With)) return null;
            LayFacts f;
            // A failed read is stored as null under its key, so the same key is not read again and
            // stays null after that.
            if (_fillFacts.TryGetValue(s.With, out f)) return f;
            try { string blockId, vk; ShapeWriter.SplitWith(s.With, out blockId, out vk); f = LaySource.For(blockId, vk); }
            catch (Exception ex) { Core.Fault.Note("LayRun — the shape's tile was not read", ex); f = null; }
            _fillFacts[s.With] = f;
            return f;
        }

        /// <summary>
        /// The spec of FillFacts, null whenever FillFacts gives no facts.
        /// </summary>
        internal LaySpec FillSpec(LayShapeValues s)
        {
            LayFacts f = FillFacts(s);
            return f == null ? null : f.Spec;
        }

        /// <summary>
        /// Fills the picked shape's part of the run facts; the preview plan overrides the drawn
        /// figures wherever it holds a cut for the shape.
        /// </summary>
        private void ShapeFacts(LayingFacts f)
        {
            f.ShapesNotBuilt = false;
            f.ShapeEngine = true;
            f.ShapesInRun = Run.Shapes.Count;
            ShapePlan ps = ShapePreview();
            LayShapeValues sh = LayingShapes.Picked(Run);
            f.FieldLaid = ps != null && _shapeLaid;
            if (sh != null)
            {
                f.ShapeTitle = sh.Name;
                f.ShapeWith = sh.WithName ?? "";
                f.ShapeRemoving = sh.Removing;
                f.ShapePlaced = sh.Placed;
                f.ShapeRefused = sh.Refused;
                // The drawn loop is converted to millimetres and its area divided by 1e6 into m².
                // A 2000 × 3000 mm loop gives 6,000,000 mm², which is 6 m². Fewer than three
                // points gives 0.
                f.ShapeM2 = sh.Loop.Count < 3 ? 0 : Math.Abs(LayMath.Area(LayShapes.ToMm(sh.Loop, MmPerU))) / 1e6;
                // The pick's position in _shapeIn is taken as its position in the preview's Shapes
                // list.
                int ix = _shapeIn.IndexOf(sh);
                if (ps != null && ix >= 0 && ix < ps.Shapes.Count)
                {
                    ShapeCut sc = ps.Shapes[ix];
                    f.ShapeM2 = sc.AreaMm2 / 1e6;                   // what fell, not the whole pick
                    f.ShapeGiven = sc.Given;
                    f.ShapeLifted = sc.Lifted;
                    f.ShapeNamed = sc.Named.Count;
                }
                if (sh.Fill == ShapeFill.Rings) RingFacts(f, sh);
                f.ShapeMoved = sh.MovedSinceLaid;
            }
        }

        /// <summary>the tile spec a With key names, read once and held by the key; null when none is named
        /// or the tile could not be read</summary>
        internal LaySpec SpecOf(string withKey)
        {
            // Unlike FillFacts, this reads any non-empty key whatever the shape's fill is, and
            // shares the same cache.
            if (string.IsNullOrEmpty(withKey)) return null;
            LayFacts f;
            if (!_fillFacts.TryGetValue(withKey, out f))
            {
                try { string b, v; ShapeWriter.SplitWith(withKey, out b, out v); f = LaySource.For(b, v); }
                catch (Exception ex) { Core.Fault.Note("LayRun — a ring's tile was not read", ex); f = null; }
                _fillFacts[withKey] = f;
            }
            return f == null ? null : f.Spec;
        }

        /// <summary>
        /// Convenience overload for callers that need only the plan and not the joints or base
        /// loop.
        /// </summary>
        internal RingsPlan RingPlanOf(LayShapeValues s)
        {
            List<List<LayPt[]>> joints; List<LayPt> baseOut;
            return RingPlanOf(s, out joints, out baseOut);
        }

        /// <summary>the rings plan of a ringed shape, with its joint corners and its base loop in millimetres;
        /// a shape moved since laid is read where its planned cut sits</summary>
        internal RingsPlan RingPlanOf(LayShapeValues s, out List<List<LayPt[]>> joints, out List<LayPt> baseMm)
        {
            // Both outs are set to null first, so callers get nulls on every early return and on
            // failure.
            joints = null; baseMm = null;
            if (s == null || s.Fill != ShapeFill.Rings) return null;
            try
            {
                // the page's own shape, in drawing millimetres
                List<LayPt> loop = LayShapes.ToMm(s.Drawn.Count >= 3 ? s.Drawn : s.Loop, MmPerU);
                // Only arc arrays with at least three values are kept, read as centre x, centre y
                // and radius, each scaled to millimetres.
                var arcs = (s.Arcs ?? new List<double[]>()).Where(a => a != null && a.Length >= 3)
                    .Select(a => new ShapeArc(new LayPt(a[0] * MmPerU, a[1] * MmPerU), a[2] * MmPerU)).ToList<ShapeArc>();
                // a moved shape takes the planned cut's offset, its arcs and its outline
                List<IList<LayPt>> cutRings = null;
                // This reads the stored _shapePlan, not ShapePreview, so a missing or refused cut
                // leaves the shape on its own drawn loop and arcs.
                ShapePlan ps = _shapePlan;
                int bix = _shapeIn.IndexOf(s);
                if (ps != null && bix >= 0 && bix < ps.Shapes.Count && ps.Shapes[bix].Refused == null
                    && ps.Shapes[bix].Outline.Count > 0)
                {
                    ShapeCut sc = ps.Shapes[bix];
                    if (sc.Moved.X != 0 || sc.Moved.Y != 0)
                        loop = loop.Select(p => p + sc.Moved).ToList<LayPt>();
                    arcs = sc.Arcs.ToList<ShapeArc>();
                    cutRings = sc.Outline.Cast<IList<LayPt>>().ToList<IList<LayPt>>();
                }
                // SpecOf is passed so that each ring's tile is read through the shared cache.
                List<RingIn> input = LayingRings.Inputs(s, SpecOf, CurveRule.ByUnit);
                // the memo key: the corners, the arcs, the cut's outline and each ring's item, courses, lay and tile
                string rk = string.Join(" ", loop.Select(p => R(p.X) + "," + R(p.Y)))
                    + "|" + string.Join(";", arcs.Select(a => R(a.C.X) + "," + R(a.C.Y) + "," + R(a.R)))
                    + "|" + (cutRings == null ? "-" : string.Join("/", cutRings.Select(l => l.Count + ":"
                        + string.Join(" ", l.Select(p => R(p.X) + "," + R(p.Y))))))
                    + "|" + string.Join(";", input.Select(x => x.With + "," + x.Courses + "," + (x.Lay.HasValue ? x.Lay.Value.ToString() : "")
                        + "," + (x.Spec == null ? "" : LayHatch.TileWord(x.Spec))));
                RingMemo memo;
                // The plan is rebuilt only when the shape has no memo or its key has changed. The
                // joints and base handed out are the memo's own lists.
                if (!_ringMemo.TryGetValue(s, out memo) || memo.Key != rk)
                {
                    List<LayPt> baseLoop; ShapeArc middle;
                    RingsPlan pl = ShapeRings.PlanOn(loop, cutRings, arcs, input, out baseLoop, out middle);
                    memo = new RingMemo { Key = rk, Plan = pl, Base = baseLoop, Joints = ShapeRings.Joints(pl) };
                    _ringMemo[s] = memo;
                }
                joints = memo.Joints; baseMm = memo.Base; return memo.Plan;
            }
            catch (Exception ex) { Core.Fault.Note("LayRun — the rings were not laid in memory", ex); return null; }
        }

        /// <summary>the facts a With key names (SpecOf reads them; they are held by the same key)</summary>
        internal LayFacts FactsOf(string withKey)
        {
            if (string.IsNullOrEmpty(withKey)) return null;
            SpecOf(withKey);
            LayFacts f;
            return _fillFacts.TryGetValue(withKey, out f) ? f : null;
        }

        /// <summary>
        /// Writes the ring lines, each ring's lay flag (1 for stretcher, otherwise 0) and a line
        /// for the middle left inside the rings.
        /// </summary>
        private void RingFacts(LayingFacts f, LayShapeValues s)
        {
            RingsPlan rp = RingPlanOf(s);
            f.ShapeRingsLine = LayingRings.Summary(s, rp);
            if (rp == null) return;
            foreach (RingOut ro in rp.Rings)
            {
                f.ShapeRingLines.Add(ShapeRings.Words(ro));
                f.ShapeRingLay.Add(ro.Lay == BorderLay.Stretcher ? 1 : 0);
            }
            // An empty middle means the rings fill the shape, so no area or count follows.
            if (rp.Middle.Count == 0) { f.ShapeMiddleLine = "the last ring runs to the centre"; return; }
            string am = (rp.MiddleMm2 / 1e6).ToString("0.00", Inv) + " m²";
            if (s.Middle == ShapeFill.Planting)
                f.ShapeMiddleLine = am + " · " + LayingMotifs.BedWords(s, rp.MiddleMm2 / 1e6);
            else if (s.Middle != ShapeFill.AnotherTile)
                f.ShapeMiddleLine = am + (s.Middle == ShapeFill.LeftEmpty ? " left empty" : "");
            else
            {
                LaySpec sp = SpecOf(s.With);
                // With no readable tile, or one whose module does not fit, the line asks for a
                // tile instead of counting.
                if (sp == null || !LayPattern.Module(sp).Fits) { f.ShapeMiddleLine = am + " · pick its tile (Middle)"; return; }
                var loops = rp.Middle.Cast<IList<LayPt>>().ToList<IList<LayPt>>();
                // Tiles are counted over every middle loop from an origin centred on the first
                // loop. Cut pieces and slivers are added together into the cut figure.
                LayCountResult c = LayCount.CountLoops(loops, sp,
                    new LayPlace(LayCount.CentredOrigin(loops[0], sp, 0), 0), false, null);
                f.ShapeMiddleLine = am + " · " + c.Full.ToString("N0", Inv) + " whole + " + (c.Cut + c.Slivers).ToString("N0", Inv) + " cut";
            }
        }

        private void PickRingWith(int i)
        {
            LayShapeValues sh = LayingShapes.Picked(Run);
            // Only a ringed shape that is not being removed, with an index inside its ring list,
            // can have a ring item picked.
            if (sh == null || sh.Removing || sh.Fill != ShapeFill.Rings || i < 0 || i >= sh.RingList.Count) return;
            if (LayingHooks.PickBand == null)
            { LayRun.Say(Ed, "Project Items is not open in this session: the ring's item can't be picked now."); return; }
            // The hook calls back later, so the lambda checks Live before it touches the session.
            // Rings are shown counting from 1.
            LayingHooks.PickBand("Ring " + (i + 1).ToString(Inv), (bid, vk, nm) =>
            {
                if (!Live) return;
                string k = BorderItem.KeyOf(bid, vk);
                // The item is read through SpecOf before it is set, so a variant with no size is
                // refused with a message and the ring keeps its old item.
                if (SpecOf(k) == null)
                { _flash = (nm ?? "That item") + " has no size: a ring needs a variant with a size"; Refresh(false); return; }
                if (!LayingRings.SetWith(Run, i, k, nm)) return;
                // sh.Placed is read when the callback runs, and a placed shape is told that Lay
                // will lay it again.
                _flash = "ring " + (i + 1).ToString(Inv) + " is " + (nm ?? "the picked item") + (sh.Placed ? ": Lay lays it again" : "");
                Refresh(false);
            });
        }
    }
}
