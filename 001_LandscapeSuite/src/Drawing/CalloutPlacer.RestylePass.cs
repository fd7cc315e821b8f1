/*
 * Re-applies the current callout style to each multileader in model space that reads as a callout,
 * within the caller's transaction, while keeping the tag's drawn shape. The pass may first redraw
 * group lines, then moves bed tags with their beds, then indexes every plant entity by name and by
 * handle. It compares the geometry fingerprint stored in the drawing with the current one to
 * decide which tag kinds must be re-laid. Each callout is judged against its nearest plant: it may
 * be nudged onto it, left and counted as stranded, or relinked to a rebuilt plant. Its style,
 * arrow, layer and attributes are then rewritten and its captured vertices, doglegs and block
 * position are put back. Counters, id lists and the relay queue are fields of RestyleRun, so other
 * members read the results after Pass returns.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        private sealed partial class RestyleRun
        {
            internal void Pass(Document doc, Transaction tr)
            {
                Database db = doc.Database;
                // The base kit supplies the text height Th, the bubble block, its scale and the
                // style; per-plant kits are derived from it later through ForItem, and most
                // distances below are multiples of Th.
                Kit k = BuildKit(db, tr, ctx.P);

                BlockTableRecord ms = ModelSpace(db, tr);
                // Group lines among the restyled callouts, redrawn only when asked for.
                int restyled = wires ? RestyleWires(db, tr, ctx) : 0;
                // Logging sits in its own empty catch, so a logging failure cannot abort the pass.
                if (restyled > 0) { try { AnnoLog.Line("restyle › " + restyled + " group line(s) redrawn in the new connector style"); } catch { } }
                // Bed tags move with the bed.
                try { int synced = SyncBedTags(db, tr, k, ctx); if (synced > 0) { try { AnnoLog.Line("restyle › " + synced + " bed tag(s) follow their bed"); } catch { } } }
                catch (Exception ex) { Core.Fault.Note("CalloutPlacer.RestyleAll — the bed tags", ex); }

                // Where each plant is now, by name and by handle.
                var plants = new List<Point3d>();
                // Lookups by plant name ignore case. For each name, the list of points here and
                // the list of handles in callHandles are filled in step, so index i of one matches
                // index i of the other.
                var callPlants = new Dictionary<string, List<Point3d>>(StringComparer.OrdinalIgnoreCase);
                var callHandles = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                // Keyed by handle and holding the plant's name and point; unlike the name maps, it
                // also takes plants with an empty name.
                var ownerById = new Dictionary<string, KeyValuePair<string, Point3d>>(StringComparer.OrdinalIgnoreCase);
                var rsCallouts = new List<ObjectId>();
                foreach (ObjectId id in ms)
                {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    // Callouts are only collected here and processed after the scan, so every
                    // plant position is known before any tag is judged.
                    if (e is MLeader) { rsCallouts.Add(id); continue; }
                    string pk, pf;
                    if (!ReadPlant(e, out pk, out pf)) continue;
                    Point3d pp = EntityPoint(e);
                    plants.Add(pp);
                    string pk2 = pk ?? ""; string pHand = null;
                    try { pHand = e.Handle.ToString(); } catch { pHand = null; }
                    if (!string.IsNullOrEmpty(pHand)) ownerById[pHand] = new KeyValuePair<string, Point3d>(pk2, pp);
                    // Unnamed plants still count as candidates in plants and ownerById, but they
                    // cannot be matched by name.
                    if (pk2.Length == 0) continue;
                    List<Point3d> list;
                    if (!callPlants.TryGetValue(pk2, out list)) callPlants[pk2] = list = new List<Point3d>();
                    list.Add(pp);
                    List<string> lh;
                    if (!callHandles.TryGetValue(pk2, out lh)) callHandles[pk2] = lh = new List<string>();
                    // An empty string is pushed when the handle could not be read, to keep this
                    // list aligned index for index with the point list.
                    lh.Add(pHand ?? "");
                }
                // Two distances, both in drawing units.
                double sheetK = Math.Max(k.Th * 0.6, 0.0001);
                // sheetK is 0.6 Th, floored at 0.0001. moveDwg falls back to 4 Th when the kit
                // gives none; with Th 2.5 that is 1.5 and 10 drawing units.
                double moveDwg = k.MoveDwg > 1e-9 ? k.MoveDwg : k.Th * 4.0;
                string gFp = GeoFingerprint(ctx.P, k);
                // A null result means no fingerprint is stored yet, so geoChanged stays false and
                // a first run re-lays nothing by kind.
                string geoLastFp = ReadFpKey(db, tr, GeoFpXrecKey);
                // Compared without the landing part; the legacy key is also honoured.
                geoChanged = geoLastFp != null && !string.Equals(Core.AuditRules.GeoSansLanding(geoLastFp), Core.AuditRules.GeoSansLanding(gFp), StringComparison.Ordinal)
                    && !string.Equals(Core.AuditRules.GeoSansLanding(geoLastFp), Core.AuditRules.GeoSansLanding(GeoFingerprintLegacy(ctx.P, k)), StringComparison.Ordinal);
                // Without a geometry change the set is empty, so the kind test further down never
                // matches.
                relayKinds = geoChanged ? Core.BubbleKinds.RelayKinds(geoLastFp, gFp)
                    : new HashSet<string>(StringComparer.Ordinal);
                // relayFpWritten is set only after the write succeeds.
                try { WriteFpKey(db, tr, GeoFpXrecKey, gFp); relayFpWritten = gFp; }
                catch (Exception ex)
                { AnnoLog.Line("fingerprint NOT written — " + ex.Message + " · this drawing will keep reading as styled with older preferences"); }

                relayDog = RealDogleg(db, k);
                relayLen0 = Math.Max(k.Th * 0.05, 1e-9);
                // Default bubble half-width is 2.4 Th; the measured block width below can only
                // raise it.
                relayBhw = k.Th * 2.4;
                try
                {
                    // Width is taken from the bubble block's non-text entities, halved and scaled
                    // by BlockScale. With an extent of 10, a scale of 0.5 and Th 2.5, the measured
                    // value is 2.5, so the default 6 is kept.
                    var bubble = tr.GetObject(k.Bubble, OpenMode.ForRead) as BlockTableRecord;
                    if (bubble != null)
                    {
                        var ext = new Extents3d();
                        bool any = false;
                        foreach (ObjectId id in bubble)
                        {
                            Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            Extents3d x;
                            if (e != null && !SafeExtents.IsText(e) && SafeExtents.TryGet(e, out x)) { try { ext.AddExtents(x); any = true; } catch { } }
                        }
                        if (any) relayBhw = Math.Max(relayBhw, (ext.MaxPoint.X - ext.MinPoint.X) / 2.0 * k.BlockScale);
                    }
                }
                catch { }

                // The arrow size is never below 0.2 Th, whatever the preference converts to
                // through InkMm.
                double arrowMm = Math.Max(k.Th * 0.2, InkMm(db, ctx.P.ArrowMm));
                ObjectId tipId = ObjectId.Null; bool tipOk = false;
                // tipOk stays false when ArrowFor throws or fails; the arrow symbol is then left
                // as it is.
                try { tipOk = ArrowFor(db, tr, ctx.P.Arrow, out tipId); } catch { }
                double landGap = k.Th * 0.4;

                foreach (ObjectId id in rsCallouts)
                {
                    MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                    string plant, label;
                    if (ml == null || !ReadCallout(ml, out plant, out label)) continue;
                    string vslug = ReadCalloutVSlug(ml);
                    Point3d? cpos = ReadCalloutArrow(ml);
                    string qty = ReadCalloutQty(ml);
                    if (QtyCarriesUnit(qty)) anyUnitQty = true;
                    bool isCountTag = IsCountTag(ml);
                    bool isCmYes = false;
                    // Tags carrying this xdata take their quantity from a measured area and skip
                    // the position check.
                    try { isCmYes = ml.GetXDataForApplication("LSUITE_HTAG") != null; }
                    catch { }
                    if (isCmYes && !string.IsNullOrEmpty(qty))
                    { string m2 = MeasuredAreaQty(db, tr, ml); if (!string.IsNullOrEmpty(m2)) qty = m2; }
                    Point3d? rsMoveTo = null;
                    bool rsArrowOnly = false;
                    string restyleId = null;
                    Point3d? rsPlaceAt = null;
                    // Position is judged only for tags that are neither count tags nor area tags,
                    // that have an arrow point, and when at least one plant exists.
                    if (!isCountTag && !isCmYes && cpos.HasValue && plants.Count > 0)
                    {
                        // The bed's own plants when the tag names one, else every plant.
                        List<Point3d> bedPlants = null;
                        bool nameKept = !string.IsNullOrEmpty(plant) && callPlants.TryGetValue(plant, out bedPlants) && bedPlants != null && bedPlants.Count > 0;
                        List<Point3d> untried = nameKept ? bedPlants : plants;
                        List<string> bedHandles = null;
                        if (nameKept) callHandles.TryGetValue(plant, out bedHandles);
                        string ownerId = null;
                        try { ownerId = BlockTagPlacer.OwnerHandle(ml); } catch { ownerId = null; }
                        KeyValuePair<string, Point3d> owner;
                        // True only when the tag's owner handle resolves to a plant whose name
                        // matches the tag's plant name, ignoring case.
                        bool selfTagged = !string.IsNullOrEmpty(ownerId) && ownerById.TryGetValue(ownerId, out owner) && string.Equals(owner.Key ?? "", plant ?? "", StringComparison.OrdinalIgnoreCase);
                        Point3d? foot = null;
                        // The foot is the first vertex of the first leader line; if it cannot be
                        // read, the foot distances stay at MaxValue.
                        try { foot = ml.GetFirstVertex(FirstLeaderLine(ml)); } catch { foot = null; }
                        double best = double.MaxValue, bestJ = double.MaxValue;
                        Point3d chosen = cpos.Value, chosenJ = cpos.Value;
                        int bi = -1, bj = -1;
                        // One scan finds the nearest plant to the arrow point (best, bi) and to
                        // the foot (bestJ, bj); the strict comparison keeps the first of equal
                        // distances.
                        for (int pi = 0; pi < untried.Count; pi++)
                        {
                            var pp = untried[pi];
                            double d = Core.AuditRules.PlanDistance(pp.X, pp.Y, cpos.Value.X, cpos.Value.Y);
                            if (d < best) { best = d; chosen = pp; bi = pi; }
                            if (foot.HasValue)
                            { double dj = Core.AuditRules.PlanDistance(pp.X, pp.Y, foot.Value.X, foot.Value.Y);
                              if (dj < bestJ) { bestJ = dj; chosenJ = pp; bj = pi; } }
                        }
                        var restyleAct = Core.TagsSection.RestyleActFor(Core.AuditRules.RestyleVerdict(selfTagged, nameKept, best, bestJ, sheetK, moveDwg));
                        // The foot measurement is used only when it is strictly nearer than the
                        // arrow measurement.
                        bool judgedByFoot = bestJ < best;
                        if (restyleAct == Core.TagsSection.RestyleAct.Nudge)
                        {
                            // Move toward the nearer of the two points the verdict measured.
                            var onDrawn = judgedByFoot && foot.HasValue ? foot.Value : cpos.Value;
                            var onPlant = judgedByFoot ? chosenJ : chosen;
                            // The whole tag shifts by the gap between the measured point and its
                            // plant. With the arrow at (10,10), the foot at (12,10) and the foot's
                            // plant at (13,11), the shift is (1,1), so rsMoveTo is (11,11) and
                            // rsPlaceAt is (13,11).
                            rsMoveTo = cpos.Value + new Vector3d(onPlant.X - onDrawn.X, onPlant.Y - onDrawn.Y, 0.0);
                            rsPlaceAt = new Point3d(onPlant.X, onPlant.Y, cpos.Value.Z);
                        }
                        else if (restyleAct == Core.TagsSection.RestyleAct.LeaveAndSay)
                        {
                            // A stranded tag is not moved; it is still restyled below and also
                            // counted and listed.
                            rsArrowOnly = true;
                        }
                        // Indices refer to untried, which is the bed's own list when nameKept, so
                        // they also index bedHandles.
                        int repart = judgedByFoot ? bj : bi;
                        if (nameKept && bedHandles != null && repart >= 0 && repart < bedHandles.Count
                            && Core.AuditRules.RestyleRepoint(!string.IsNullOrEmpty(ownerId), selfTagged, Math.Min(best, bestJ), sheetK)) { restyleId = bedHandles[repart]; if (!rsPlaceAt.HasValue) rsPlaceAt = new Point3d(untried[repart].X, untried[repart].Y, cpos.Value.Z); }
                    }

                    // Opened for write even when the tag sits on a locked layer.
                    MLeader ml7 = (MLeader)tr.GetObject(id, OpenMode.ForWrite, false, true);
                    if (rsArrowOnly) { ++stranded; strandedIds.Add(id); try { AnnoLog.Line("restyle: tag for " + (label ?? plant) + " points at nothing — left where it is (TG10); Project Health lists it"); } catch { } }
                    try
                    {
                        // After the move, cpos becomes the plant point when one was chosen, and
                        // StampCallout later records that point.
                        if (rsMoveTo.HasValue) { Vector3d mv = rsMoveTo.Value - cpos.Value; ml7.TransformBy(Matrix3d.Displacement(mv)); cpos = rsPlaceAt ?? rsMoveTo; ++moved; movedIds.Add(id); }
                        // The tag now names the plant its leader points at.
                        if (!string.IsNullOrEmpty(restyleId))
                        {
                            // cpos takes the plant point only when SetOwner reports that the link
                            // changed.
                            try { if (BlockTagPlacer.SetOwner(ml7, db, tr, restyleId)) { if (rsPlaceAt.HasValue) cpos = rsPlaceAt; AnnoLog.Line("restyle: tag for " + (label ?? plant) + " named a plant that was rebuilt; it now names " + restyleId + ", the plant its leader ends on"); } }
                            catch (Exception ex) { Core.Fault.Note("CalloutRefresh.RestyleAll — a tag's plant link", ex); }
                        }

                        // The tag's shape, captured as data before the style is re-applied.
                        var relayLines = new List<KeyValuePair<int, List<Point3d>>>();
                        var relayDogs = new List<KeyValuePair<int, Vector3d>>();
                        Point3d relayPos = Point3d.Origin; bool relayPosOk = false;
                        ObjectId relaySrc = ObjectId.Null; double relayBlk = 1.0;
                        try { relaySrc = ml7.BlockContentId; } catch { }
                        // The old block scale is kept only for the change log below.
                        try { Scale3d sc = ml7.BlockScale; relayBlk = Math.Abs(sc.X); } catch { }
                        try
                        {
                            foreach (int ri in ml7.GetLeaderIndexes())
                            {
                                try { relayDogs.Add(new KeyValuePair<int, Vector3d>(ri, ml7.GetDogleg(ri))); } catch { }
                                foreach (int rlx in ml7.GetLeaderLineIndexes(ri))
                                {
                                    var rpts = new List<Point3d>();
                                    // The vertex count is read once at the start of the loop; a
                                    // vertex that cannot be read is dropped from the captured
                                    // line.
                                    for (int rp = ml7.VerticesCount(rlx), rj = 0; rj < rp; rj++)
                                        try { rpts.Add(ml7.GetVertex(rlx, rj)); } catch { }
                                    relayLines.Add(new KeyValuePair<int, List<Point3d>>(rlx, rpts));
                                }
                            }
                            // relayPosOk ends up true only if the index enumeration and the
                            // position read did not throw, because per-item failures are swallowed
                            // inside the loop.
                            relayPos = ml7.BlockPosition;
                            relayPosOk = true;
                        }
                        catch { }
                        double rotation = 0.0;
                        try { rotation = ml7.BlockRotation; } catch { }
                        bool landingReset = false;
                        // The tag's own landing is read before the style change and restored
                        // afterwards when it is positive.
                        double ownLanding = OwnLanding(ml7);
                        // The gap is forced to 0.4 Th; a difference above 1e-6 marks the tag for
                        // re-laying.
                        try { if (Math.Abs(ml7.LandingGap - landGap) > 1e-6) { ml7.LandingGap = landGap; landingReset = true; } } catch { }

                        Kit own = k.ForItem(plant);
                        if (!own.Style.IsNull) ml7.MLeaderStyle = own.Style;
                        ml7.ContentType = ContentType.BlockContent;
                        ml7.BlockContentId = own.Bubble;
                        ml7.BlockScale = new Scale3d(own.BlockScale);
                        var ownLayer = TagLayerId(db, tr, k, plant);
                        if (!ownLayer.IsNull) ml7.LayerId = ownLayer;
                        // A null tip is applied only when the preference names no arrow, so an
                        // arrow that cannot be found does not clear the current one.
                        try { if (tipOk) { if (!tipId.IsNull || (ctx.P.Arrow ?? "") == "") ml7.ArrowSymbolId = tipId; } } catch { }
                        try { ml7.ArrowSize = arrowMm; } catch { }
                        string newCode = CodeForRewrite(ctx, plant, label, vslug, ReadCodeAttr(ml7, tr));
                        SetAttrs(ml7, tr, k, newCode, qty ?? "");
                        // Rotation is written back after the attributes are rewritten.
                        try { ml7.BlockRotation = rotation; } catch { }

                        // Put the captured shape back.
                        try
                        {
                            // Vertices are written back by their captured index, and each failed
                            // write is skipped alone.
                            foreach (var line in relayLines)
                                for (int vi = 0; vi < line.Value.Count; vi++)
                                    try { ml7.SetVertex(line.Key, vi, line.Value[vi]); } catch { }
                            foreach (var dog in relayDogs)
                                try { ml7.SetDogleg(dog.Key, dog.Value); } catch { }
                            if (ownLanding > 0.0) SetOwnLanding(ml7, ownLanding);
                            // The block position is restored last, after the vertices, doglegs and
                            // landing.
                            if (relayPosOk) { try { ml7.BlockPosition = relayPos; } catch { } }
                        }
                        catch { }

                        try
                        {
                            Point3d posNow = ml7.BlockPosition;
                            double movedBy = relayPosOk ? (posNow - relayPos).Length : 0.0;
                            bool resized = Math.Abs(relayBlk - own.BlockScale) > 1e-9;
                            // Movement is logged above 0.02 Th (0.05 for Th 2.5), or on any scale
                            // change.
                            if (movedBy > k.Th * 0.02 || resized)
                                AnnoLog.Line("restyle " + (label ?? plant) + ": moved " + movedBy.ToString("0.###") + " · resized " + (resized ? "YES" : "no") + " (scale " + relayBlk.ToString("0.#####") + " → " + own.BlockScale.ToString("0.#####") + ") · sameBlockDef " + (relaySrc == own.Bubble ? "yes" : "NO") + " · textH " + k.Th.ToString("0.####"));
                        }
                        catch { }
                        StampCallout(ml7, db, tr, plant, label, qty, cpos, vslug);
                        try { ml7.RecordGraphicsModified(true); } catch { }
                        // The new code and quantity are passed on together with the tag's id.
                        WornPrime(ml7.ObjectId, newCode, qty ?? "");

                        // A tag whose kind's geometry changed, or whose landing was reset, is queued for re-laying.
                        if (((geoChanged && relayKinds.Contains(Core.BubbleKinds.KindOfItem(plant))) || landingReset) && relayPosOk)
                        {
                            try
                            {
                                // The base kit uses the measured relayBhw; other styles compute
                                // their half-width once, from a 2.4 Th floor and the kit outline
                                // width, and cache it by style name.
                                double bhw = relayBhw;
                                if (!ReferenceEquals(own, k) && !relayBhwOf.TryGetValue(own.StyleNameUsed, out bhw))
                                {
                                    bhw = k.Th * 2.4;
                                    double[] outline = KitOutline(tr, own, true);
                                    if (outline != null) bhw = Math.Max(bhw, (outline[2] - outline[0]) / 2.0);
                                    relayBhwOf[own.StyleNameUsed] = bhw;
                                }
                                // Only the first leader line with vertices is queued: its first
                                // vertex is the arrow, its last is the bend, and the first dogleg
                                // gives the direction.
                                foreach (var line in relayLines)
                                {
                                    if (line.Value.Count > 0)
                                    {
                                        var pts = line.Value;
                                        relays.Add(new RelayTag { Bhw = bhw, Id = id, Arrow = pts[0], Bend = pts[pts.Count - 1], DogDir = relayDogs.Count > 0 ? relayDogs[0].Value : new Vector3d(), Pos = relayPos, Dog = ownLanding, Name = label ?? plant });
                                        break;
                                    }
                                }
                            }
                            catch { }
                        }
                        // Counted for stranded tags as well, since they are restyled too.
                        ++updated;
                    }
                    catch (Exception ex)
                    { ++failedTags; AnnoLog.Line("restyle FAILED for " + (label ?? plant) + " — " + ex.Message + " (this tag was NOT put right)"); }
                }
                UngroupCallouts(db, tr);
                // A pass with any failed tag leaves the stored code fingerprint unchanged.
                if (failedTags == 0)
                {
                    try { WriteFp(db, tr, CodeFingerprint(db, tr, ctx)); } catch { }
                }
                // Moved tags are left selected so the user can see them.
                try { if (movedIds.Count > 0) doc.Editor.SetImpliedSelection(movedIds.ToArray()); } catch { }
                try { doc.TransactionManager.QueueForGraphicsFlush(); } catch { }
                Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
            }
        }

        public enum CodeVerdict
        {
            NoAnswer,
            InLine,
            Stale,
        }

        public enum TagOneKind
        {
            Block,
            Hatch,
            Run,
        }
    }
}
