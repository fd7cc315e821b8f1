/*
 * Converts a planted bed between two drawn forms: a hatch over the bed, or one plant block
 * reference per plant, working in both directions inside database transactions. ToPlants reads the
 * picked hatch's loops and sorts them into outlines and islands by nesting. It resolves the plant
 * through the ResolvePlants hook, gets a count from area times density (or from crown spread for
 * Touching plants), lays points, inserts blocks, erases the matching hatches and their tags, and
 * writes a FillRecord that keeps the outline. ToArea rebuilds a hatch from that record and erases
 * the plants. Follow stores a request in static fields and queues FollowCmd. RunFollow accepts the
 * request only in the same drawing within ten seconds, then converts the matching beds one at a
 * time, sharing the say-once set, the bed count and the cancel flag with the converters through
 * static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using RXClass = Autodesk.AutoCAD.Runtime.RXClass;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Beds converted between their two ways of drawing: as an area (a hatch in the plant's look over the
    /// bed) or as plants (one plant block per plant at the bed's count).
    /// </summary>
    public static class BedConvert
    {
        public const string PlantsCmd = "LSBEDPLANTS";
        public const string AreaCmd = "LSBEDAREA";

        /// <summary>
        /// Hook ToPlants calls to fill a PlacingType from its item id and size; a null result or an
        /// exception keeps the partly filled type and the conversion goes on.
        /// </summary>
        public static Func<PlacingType, PlacingType> ResolvePlants;

        /// <summary>
        /// Same kind of hook, called by ToArea instead of ResolvePlants.
        /// </summary>
        public static Func<PlacingType, PlacingType> Resolve;
        /// <summary>
        /// Called after a conversion succeeds, with the resolved type and the number of blocks
        /// drawn; ToArea passes 0. An exception from it is noted and does not undo the conversion.
        /// </summary>
        public static Action<PlacingType, int> Done;
        /// <summary>Density per m² the card does not know; below zero, Cancel.</summary>
        public static Func<string, string, double> AskDensity;

        // per-command dedupe: say each line once
        private static HashSet<string> _saidOnce;
        // how many beds the running follow converts
        private static int _followBeds;
        /// <summary>
        /// Set by ToPlants when AskDensity returns below zero. RunFollow checks it after each bed
        /// to stop the loop, and resets it in its finally block.
        /// </summary>
        private static bool _cancelled;
        /// <summary>
        /// Queued by Follow as a command string; the trailing space sent with it acts as Enter.
        /// </summary>
        public const string FollowCmd = "LSBEDFOLLOW";
        /// <summary>Told when a follow is cancelled and the card's Draw As is put back: item id, and the way it
        /// is put back to, "area" or "plants".</summary>
        public static Action<string, string> FollowCancelled;
        /// <summary>
        /// Request handed from Follow to RunFollow across the queued command; RunFollow clears
        /// _followItem as soon as it reads it, so each request is used at most once.
        /// </summary>
        private static string _followItem, _followDoc;
        /// <summary>
        /// _followPlants true means area to plants. _followCardChanged decides whether the card
        /// change goes into DrawAsUndo.
        /// </summary>
        private static bool _followPlants, _followCardChanged;
        /// <summary>
        /// UTC time of the request; RunFollow treats a request older than ten seconds as stale.
        /// </summary>
        private static DateTime _followAt;

        /// <summary>
        /// Writes one prefixed line to the command line. During a follow, _saidOnce is a set and a
        /// line already shown for an earlier bed is dropped; outside a follow the set is null and
        /// every line is written.
        /// </summary>
        private static void Say(Editor ed, string s)
        {
            // HashSet.Add returns false for a string already present, which is what suppresses the
            // repeat.
            if (_saidOnce != null && !_saidOnce.Add(s)) return;
            ed.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n");
        }

        /// <summary>
        /// Returns the first pending id when one is given (RunFollow passes exactly one bed) and
        /// does not prompt. Otherwise it prompts, and any status other than OK gives ObjectId.Null.
        /// The caller still checks the entity type with an as-cast.
        /// </summary>
        private static ObjectId Picked(Document doc, ObjectId[] pending, bool hatch)
        {
            if (pending != null && pending.Length > 0) return pending[0];
            var opts = new PromptEntityOptions(hatch
                ? "\n" + Brand.LinePrefix + " Pick the planted bed (a plant hatch): "
                : "\n" + Brand.LinePrefix + " Pick a plant of the bed: ");
            opts.SetRejectMessage(hatch ? "\nPick a hatch." : "\nPick a plant block.");
            // exactMatch is true, so only entities of exactly Hatch or BlockReference are
            // accepted, not classes derived from them.
            opts.AddAllowedClass(hatch ? typeof(Hatch) : typeof(BlockReference), true);
            var res = doc.Editor.GetEntity(opts);
            return res.Status == PromptStatus.OK ? res.ObjectId : ObjectId.Null;
        }

        /// <summary>The crown spread of a plant whose spacing mode is Touching, or 0 when it is not. A bed of
        /// such a plant is laid in rows whose crowns just meet, and the count is the plants that form, not area
        /// times density. 0 means the plain area-times-density count.</summary>
        internal static double TouchingCrown(string itemId)
        {
            // Any exception is noted and treated as 0, so the bed falls back to the
            // area-times-density count.
            try
            {
                var props = Db.ItemProps(itemId);
                // No properties, no spacing_mode key, or a mode that is not Touching all give 0.
                if (props == null || !props.TryGetValue("spacing_mode", out var mode) || !PlantDensity.IsTouching(mode)) return 0;
                return PlantDensity.CrownSpread(props, out _);
            }
            catch (Exception ex) { Fault.Note("BedConvert — the plant's crown", ex); return 0; }
        }

        /// <summary>A point strictly inside one loop: the midpoint of the loop's longest edge nudged one
        /// ten-thousandth of its length across it, to whichever side lies inside.</summary>
        internal static LayPt InsidePoint(IList<LayPt> loop)
        {
            // The longest edge is used because its nudge is largest and its midpoint lies farthest
            // from the neighbouring vertices. Example: for the square (0,0),(10,0),(10,10),(0,10)
            // every edge has length 10, and the strict > keeps the first one. That gives mid
            // (5,0), direction (1,0), nudge max(1e-6, 0.001) = 0.001 and probe (5, 0.001), which
            // is inside. Callers pass loops of at least three points.
            int n = loop.Count;
            int from = 0;
            double longest = -1;
            for (int i = 0; i < n; i++)
            {
                double d = (loop[(i + 1) % n] - loop[i]).Length;
                if (d > longest) { longest = d; from = i; }
            }
            LayPt a = loop[from], b = loop[(from + 1) % n];
            LayPt mid = new LayPt((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            double ux = (b.X - a.X) / longest;
            double uy = (b.Y - a.Y) / longest;
            // The 1e-6 floor keeps the offset above zero on very short edges.
            double nudge = Math.Max(1e-6, longest * 1e-4);
            // (-uy, ux) is the left-hand normal of the edge, which points inside on a
            // counter-clockwise loop.
            var probe = new LayPt(mid.X - uy * nudge, mid.Y + ux * nudge);
            // For a clockwise loop the left side falls outside, so the right-hand normal is taken
            // instead.
            if (!FillEngine.PointIn(loop, probe.X, probe.Y))
                probe = new LayPt(mid.X + uy * nudge, mid.Y - ux * nudge);
            return probe;
        }

        /// <summary>How a drawn area's own boundaries say the bed's shape, whatever the drawing order: a loop
        /// lying inside an odd number of the others is an island, any other loop is an outline.</summary>
        internal static FillArea ByNesting(List<List<LayPt>> walks)
        {
            // Each loop's inside point is tested against every other loop. For example, with
            // outline A holding island B, which holds loop C: B lies inside one loop and becomes
            // an island, while C lies inside two and becomes an outline again. ReferenceEquals
            // keeps a loop from counting itself.
            var area = new FillArea();
            foreach (var w in walks)
            {
                var probe = InsidePoint(w);
                bool holed = walks.Count(o => !ReferenceEquals(o, w)
                    && FillEngine.PointIn(o, probe.X, probe.Y)) % 2 == 1;
                if (holed) area.Islands.Add(w);
                else area.Outers.Add(w);
            }
            return area;
        }

        /// <summary>Polyline vertices and bulges as a dense walk of points, arcs included.</summary>
        internal static List<LayPt> Walk(Point2dCollection pts, DoubleCollection bulges)
        {
            // Each vertex is followed by the arc points of its bulge, if any. The last edge wraps
            // back to the first vertex, so the polyline is always treated as closed, and the
            // closing point is not repeated. Missing bulge entries count as straight segments, and
            // a null collection gives an empty walk.
            var r = new List<LayPt>();
            int n = pts == null ? 0 : pts.Count;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                double bg = bulges != null && i < bulges.Count ? bulges[i] : 0;
                r.Add(new LayPt(a.X, a.Y));
                // With a single vertex, a and b are the same point and no arc is made.
                if (Math.Abs(bg) >= 1e-9 && n != 1)
                    r.AddRange(FillEngine.Arc(new LayPt(a.X, a.Y), new LayPt(b.X, b.Y), bg));
            }
            return r;
        }

        /// <summary>Area → plants: the plant hatch of the bed becomes plant blocks at the bed's count; the hatch
        /// goes and the bed's record keeps its outline. The bed's tags go with it.</summary>
        public static bool ToPlants(Document doc, ObjectId[] pending)
        {
            var ed = doc.Editor;
            var db = doc.Database;
            var pick = Picked(doc, pending, true);
            if (pick.IsNull) return false;

            // A drawing without a usable unit stops here with false.
            string unit = BlockPlacer.UnitOfDrawing(doc);
            if (unit == null) return false;
            double mPer = CountEngine.MetersPer(unit);

            string itemId = null, size = null;
            var area = new FillArea();
            double m2 = 0;
            Extents3d ext = new Extents3d();
            // This first transaction only reads, and it is committed in every branch before
            // returning.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var h = tr.GetObject(pick, OpenMode.ForRead) as Hatch;
                if (h == null || !HatchPlacer.TryReadBlockId(h, out itemId))
                {
                    Say(ed, "That is not a placed plant bed: right-click a plant hatch.");
                    tr.Commit();
                    return false;
                }
                var pt = CountEngine.PlacementTags(h);
                // The "dimensions" placement tag carries the size used to resolve the plant type
                // and, later, to pick its look.
                if (pt != null) pt.TryGetValue("dimensions", out size);
                List<HatchPlacer.LoopCopy> loops;
                if (!HatchPlacer.ExtractLoops(h, out loops))
                {
                    Say(ed, "The bed's outline could not be read whole: nothing changed.");
                    tr.Commit();
                    return false;
                }
                var walks = new List<List<LayPt>>();
                foreach (var lp in loops)
                {
                    var w = Walk(lp.Pts, lp.Bulges);
                    // Walks of fewer than three points enclose no area, and InsidePoint needs a
                    // real edge, so they are dropped.
                    if (w.Count >= 3) walks.Add(w);
                }
                var kept = ByNesting(walks);
                area.Outers.AddRange(kept.Outers);
                area.Islands.AddRange(kept.Islands);
                // The hatch's own area is in square drawing units; if reading it throws, the net
                // area of the nested loops is used instead.
                try { m2 = h.Area; } catch { m2 = area.NetArea; }
                // ext stays default when the extents cannot be read. It is used later to find
                // other hatches of the same plant over the same place.
                try { ext = ((Entity)h).GeometricExtents; } catch { }
                tr.Commit();
            }
            if (area.Outers.Count == 0)
            {
                Say(ed, "The bed has no outline to lay plants in: nothing changed.");
                return false;
            }

            var t = new PlacingType { ItemId = itemId, Size = size ?? "", Domain = "soft" };
            try { if (ResolvePlants != null) t = ResolvePlants(t) ?? t; }
            catch (Exception ex) { Fault.Note("BedConvert — the plant was not resolved", ex); }
            // The plant needs a symbol definition to insert, unless it is the generic plant.
            if (t.SymDef == null && !t.Generic)
            {
                Say(ed, (t.Name ?? "This plant") + " has nothing to draw its plants with: nothing changed.");
                return false;
            }
            // Density unknown: ask once. A positive answer is stored; 0 leaves it unknown and
            // falls through to the message below; a negative answer means Cancel, which sets
            // _cancelled so RunFollow stops converting.
            if (!(t.DensityPerM2 > 0) && AskDensity != null)
            {
                double d = 0;
                // The prompt title names the bed count when a follow converts more than one bed.
                string prompt = _followBeds > 1
                    ? "Draw " + _followBeds + " Beds as Plants"
                    : "Draw the Bed as Plants";
                try { d = AskDensity(itemId, prompt); if (d > 0) t.DensityPerM2 = d; }
                catch (Exception ex) { Fault.Note("BedConvert — the plants per m² question", ex); }
                if (d < 0) { _cancelled = true; Say(ed, "Cancelled: nothing changed."); return false; }
            }
            if (!(t.DensityPerM2 > 0))
            {
                bool touchingMode = false;
                // Only chooses the wording: a Touching plant whose crown source has no spread gets
                // its own explanation.
                try { touchingMode = PlantDensity.Resolve(itemId).From == PlantDensity.Source.Crown; } catch { }
                Say(ed, touchingMode
                    ? (t.Name ?? "The plant") + " is planted Touching, but its card has no installation or mature spread: the bed's count is not known, so it is not drawn as plants. Put a spread on the card."
                    : "No plants per m² on " + (t.Name ?? "the plant") + "'s card: the bed's count is not known, so it is not drawn as plants. Put Plants per m² on the card.");
                return false;
            }

            // Drawing-unit area converted to m². Example: 12,000,000 mm² with mPer 0.001 gives 12
            // m².
            double m2nDouble = m2 * mPer * mPer;
            int n = DrawAs.BedCount(m2nDouble, t.DensityPerM2);
            if (n <= 0)
            {
                Say(ed, "The bed holds no plant at its density: nothing changed." + BlockPlacer.FillUnitNote(doc));
                return false;
            }
            // A null preparation ends the conversion with false before anything is written.
            var ready = BlockPlacer.Prepare(doc, t, unit);
            if (ready == null) return false;
            // Plant spacing for the density, converted from metres to drawing units.
            double spacing = PlantDensity.SpacingMetresFor(t.DensityPerM2) / mPer;
            // The largest outline is chosen by absolute signed area, so its winding direction does
            // not matter.
            var ring = area.Outers.OrderByDescending(l => Math.Abs(FillEngine.SignedArea(l))).First();
            double rotation = UcsPlace.RotationOfUcsX(ed);
            // rows follow the largest outline's long edge; without a clear one they keep the UCS's axis
            var rowFrame = FillEngine.LongEdge(ring, rotation);
            // When the long edge gives no clear direction, the UCS axis frames the rows instead.
            if (!rowFrame.Clear) rowFrame = FillEngine.Ucs(rotation, area);

            double touching = TouchingCrown(itemId);
            bool overEdge = false;
            List<LayPt> pts;
            if (touching > 0)
            {
                // Touching beds ignore n. The layout fixes the count, and overEdge reports crowns
                // hanging past the edge; it only counts when at least one point was laid.
                pts = FillTouch.Bed(area, touching / mPer, rowFrame, out overEdge);
                overEdge = overEdge && pts.Count > 0;
                n = pts.Count;
                if (n == 0)
                {
                    Say(ed, (t.Name ?? "The plant") + "'s bed has no inside to plant: nothing changed." + BlockPlacer.FillUnitNote(doc));
                    return false;
                }
            }
            else
            {
                // Up to n points are spread at the density spacing. When fewer fit, the shortfall
                // is reported and the smaller set is drawn.
                pts = FillSpread.Spread(area, n, spacing, rowFrame);
                if (pts.Count < n)
                    Say(ed, "Only " + pts.Count + " of the bed's " + n + " fit its outline at any spacing: " + pts.Count + " drawn.");
            }

            int tagsGone = 0;
            int drawn = 0;
            // Its Plants list is handed to InsertKeep together with the points, so the record
            // written below refers to the inserted blocks.
            var fillRec = new FillRecord();
            var goneTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The blocks are inserted and the hatches erased in one transaction: if anything
                // throws before Commit, disposing the transaction discards all of it.
                drawn = BlockPlacer.InsertKeep(tr, db, ready,
                    pts.Select(BlockPlacer.P3).ToList(),
                    fillRec.Plants, rotation * 180.0 / Math.PI);

                // the picked hatch, and any other hatch of the same plant lying over the same extents
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                RXClass hatchCls = RXClass.GetClass(typeof(Hatch));
                // Only hatches are opened; ObjectClass lets other entities be skipped without
                // opening them.
                foreach (ObjectId id in space)
                {
                    if (id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(hatchCls)) continue;
                    var h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                    if (h == null || !HatchPlacer.TryReadBlockId(h, out var s)
                        || !string.Equals(s, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                    // The picked hatch always goes. Another hatch of the same plant goes only when
                    // both corners of its extents lie within fz of the picked hatch's corners.
                    bool same = id == pick;
                    if (!same)
                    {
                        try
                        {
                            var e = ((Entity)h).GeometricExtents;
                            // The tolerance is one millionth of the picked hatch's width, with a
                            // 1e-6 floor. Example: a width of 10,000 gives fz = 0.01.
                            double fz = Math.Max(1e-6, (ext.MaxPoint.X - ext.MinPoint.X) * 1e-6);
                            same = e.MinPoint.DistanceTo(ext.MinPoint) < fz
                                && e.MaxPoint.DistanceTo(ext.MaxPoint) < fz;
                        }
                        catch { same = false; }
                    }
                    if (!same) continue;
                    // Handles are collected before erasing so TagsGo can find the tags that
                    // pointed at these hatches.
                    goneTags.Add(((DBObject)h).Handle.ToString());
                    ((DBObject)h).UpgradeOpen();
                    ((DBObject)h).Erase();
                }
                tagsGone = TagsGo(db, tr, goneTags);

                // The record marks the bed as converted from an area. ToArea reads "from" to word
                // its message, and "count" stores n, the computed count, while drawn is what
                // InsertKeep reports.
                fillRec["kind"] = "bed";
                fillRec["type"] = t.Key;
                fillRec["from"] = "area";
                if (overEdge) fillRec["over_edge"] = "1";
                fillRec["count"] = n.ToString(CultureInfo.InvariantCulture);
                fillRec["density"] = FillRecord.Num(t.DensityPerM2);
                fillRec["area_m2"] = FillRecord.Num(m2nDouble);
                // The outline and islands are kept so ToArea can hatch the same shape again.
                fillRec.Outers.AddRange(area.Outers);
                fillRec.Islands.AddRange(area.Islands);
                fillRec.Write(db, tr);
                tr.Commit();

                // Messages are written after Commit, so they only report a conversion that was
                // saved.
                if (overEdge)
                    Say(ed, "The bed is narrower than " + (t.Name ?? "the plant") + "'s "
                        + PlantDensity.Fmt(touching) + " m crown: drawn anyway as " + drawn + " × " + (t.Name ?? "plant")
                        + ", the crowns hanging over its edge. Project Health lists it. One Ctrl+Z puts the area back.");
                else if (touching > 0)
                    Say(ed, "The bed is drawn as " + drawn + " × " + (t.Name ?? "plant")
                        + (t.Generic ? " (the generic plant)" : "")
                        + " — Touching: rows whose " + PlantDensity.Fmt(touching) + " m crowns just meet, the count is the plants that touch ("
                        + m2nDouble.ToString("0.##", CultureInfo.InvariantCulture) + " m²). One Ctrl+Z puts the area back.");
                else
                    Say(ed, "The bed is drawn as " + drawn + " × " + (t.Name ?? "plant") + (t.Generic ? " (the generic plant)" : "")
                        + " — the count kept: " + m2nDouble.ToString("0.##", CultureInfo.InvariantCulture) + " m² × "
                        + PlantDensity.Fmt(t.DensityPerM2) + " /m² = " + n + ". One Ctrl+Z puts the area back.");
                if (tagsGone > 0)
                    Say(ed, tagsGone + " tag" + (tagsGone == 1 ? "" : "s") + " of the area went with it; Tag All tags the plants.");
            }
            // Done gets the number of blocks actually drawn.
            try { Done?.Invoke(t, drawn); }
            catch (Exception ex) { Fault.Note("BedConvert — the follow-ups", ex); }
            return true;
        }

        /// <summary>Erases the tags (mleaders) left behind by what just went: one owned by a gone handle whose
        /// members are none or all gone, one with no owner whose members are all gone, and a bed tag with no
        /// members. Returns how many went.</summary>
        internal static int TagsGo(Database db, Transaction tr, HashSet<string> gone)
        {
            // With nothing gone there is nothing to match, and the scan of the space is skipped.
            if (gone == null || gone.Count == 0) return 0;
            int tagsGone = 0;
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            RXClass mlCls = RXClass.GetClass(typeof(MLeader));
            foreach (ObjectId id in space)
            {
                try
                {
                    if (id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(mlCls)) continue;
                    var ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                    // Tags already erased in this transaction are skipped, so none is counted
                    // twice.
                    if (ml == null || ml.IsErased) continue;
                    string owner = "";
                    // The owner comes from the block-tag handle first, and otherwise from the
                    // tagged-hatch handle. A read failure counts as no owner.
                    try { owner = Annotation.BlockTagPlacer.OwnerHandle(ml) ?? ""; } catch { owner = ""; }
                    if (owner.Length == 0)
                    {
                        try { owner = HatchTagAll.TaggedHatchHandle(ml) ?? ""; } catch { owner = ""; }
                    }
                    List<string> members;
                    try { members = CalloutPlacer.ReadTagMembers(ml).Where(x => !string.IsNullOrEmpty(x)).ToList(); }
                    catch { members = new List<string>(); }
                    bool ourBed = owner.Length > 0 && gone.Contains(owner);
                    bool onlyTheBed = members.Count > 0 && members.All(gone.Contains);
                    // Three cases erase the tag. A bed tag with no members goes whatever the gone
                    // set holds. A tag owned by a gone handle goes when it has no members or only
                    // gone ones. An ownerless tag goes when all its members are gone. Example:
                    // owner "2A3" gone with members ["2A3"] goes; an ownerless tag with members
                    // ["2A3","2B0"] where only 2A3 went stays.
                    if ((members.Count == 0 && CalloutPlacer.IsBedTag(ml)) || (ourBed && (members.Count == 0 || onlyTheBed)) || (owner.Length == 0 && onlyTheBed))
                    {
                        ((DBObject)ml).UpgradeOpen();
                        ((DBObject)ml).Erase();
                        tagsGone++;
                    }
                }
                catch (Exception ex) { Fault.Note("BedConvert — a tag did not go with its bed", ex); }
            }
            // A failure on one tag is noted and the scan continues, so the count covers only tags
            // actually erased.
            return tagsGone;
        }

        /// <summary>A catalogue plant's own 'drawing_as' just changed: its beds in this drawing follow. The
        /// converting runs as the queued command FollowCmd; cardChanged records the card's change for undo.</summary>
        public static void Follow(Document doc, string itemId, bool toPlants) => Follow(doc, itemId, toPlants, true);

        /// <summary>
        /// The request lives in static fields rather than in the command string, and the queued
        /// command reads them back. A null document or an empty item id queues nothing.
        /// </summary>
        public static void Follow(Document doc, string itemId, bool toPlants, bool cardChanged)
        {
            if (doc == null || string.IsNullOrEmpty(itemId)) return;
            _followItem = itemId; _followPlants = toPlants;
            _followCardChanged = cardChanged;
            _followDoc = doc.Name; _followAt = DateTime.UtcNow;
            QueuedCommand.Mark();
            // Arguments: activate the document, do not wrap up an inactive one, and do not echo
            // the command.
            doc.SendStringToExecute(FollowCmd + " ", true, false, false);
        }

        /// <summary>Runs as the queued command Follow sends: the followed plant's beds drawn the other way are
        /// converted one by one; a Cancel puts the card's Draw As back.</summary>
        public static void RunFollow(Document doc)
        {
            bool ourQuit = false;

            // The request counts only when the stored drawing name matches this document's,
            // ignoring case, and it is at most ten seconds old.
            string follow = _followItem;
            bool plants = _followPlants;
            bool fresh = follow != null
                && string.Equals(_followDoc, doc.Name, StringComparison.OrdinalIgnoreCase)
                && (DateTime.UtcNow - _followAt).TotalSeconds <= 10;
            // Cleared before any check, so a stale or foreign request is also used up.
            _followItem = null;
            if (!fresh)
            {
                // typed, or asked of another drawing or too long ago: nothing to follow
                Say(doc.Editor, "Draw As is set on a plant's card; its beds in this drawing follow from there.");
                return;
            }
            var db = doc.Database;
            string name = null;
            try { var it = Db.BlockJobFirst(follow); if (it != null) name = it.Name; } catch { }
            bool cardChanged = _followCardChanged;
            // wayBefore is where the card's Draw As goes back to on Cancel; wayAfter is recorded
            // for undo.
            string wayBefore = plants ? "area" : "plants";
            string wayAfter = plants ? "plants" : "area";
            var beds = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                // Converting to plants looks for hatches; converting to an area looks for plant
                // blocks.
                RXClass cls = RXClass.GetClass(plants ? typeof(Hatch) : typeof(BlockReference));
                var seenBeds = new HashSet<string>(StringComparer.Ordinal);
                foreach (ObjectId id in space)
                {
                    if (id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(cls)) continue;
                    var obj = tr.GetObject(id, OpenMode.ForRead);
                    if (!HatchPlacer.TryReadBlockId(obj, out var b) || !string.Equals(b, follow, StringComparison.OrdinalIgnoreCase)) continue;
                    if (plants) beds.Add(id);
                    else
                    {
                        // every plant of a bed holds the same record: one entry per bed
                        var rec = FillRecord.Holding(db, tr, id);
                        // Beds are keyed by record name, so a bed of many plants is added once,
                        // through the first of its plants found in the space.
                        if (rec != null && rec["kind"] == "bed" && seenBeds.Add(rec.Name)) beds.Add(id);
                    }
                }
                tr.Commit();
            }
            if (beds.Count == 0)
            {
                // no bed of this plant drawn the other way: the card's 'drawing_as' is already the way the
                // next placement draws
                if (cardChanged) DrawAsUndo.Append(db, follow, name, wayBefore, wayAfter);
                Say(doc.Editor, plants
                    ? "No bed of this plant is drawn as an area in this drawing: the next placement draws it as plants."
                    : "No bed of this plant is drawn as plants in this drawing: the next placement draws it as an area.");
                return;
            }
            int done = 0;
            // Shared state read by ToPlants and ToArea: say each line once, the bed count for the
            // density prompt, and the cancel flag.
            _saidOnce = new HashSet<string>(StringComparer.Ordinal);
            _followBeds = beds.Count;
            _cancelled = false;
            try
            {
                foreach (ObjectId id in beds)
                {
                    // A bed can already be erased by an earlier conversion in this loop, because
                    // ToPlants also erases other hatches over the same extents.
                    if (id.IsErased) continue;
                    // Each bed is passed as the single pending id, so Picked does not prompt.
                    if (plants ? ToPlants(doc, new[] { id }) : ToArea(doc, new[] { id })) done++;
                    if (_cancelled) break;
                }
            }
            finally { ourQuit = _cancelled; _saidOnce = null; _followBeds = 0; _cancelled = false; }
            // When DrawAs.PutBackOnCancel, given the card change, the cancel and the number
            // converted, returns true, the card is set back to wayBefore, the card is told, and no
            // undo entry is appended.
            if (DrawAs.PutBackOnCancel(cardChanged, ourQuit, done))
            {
                try { DrawAs.Set(follow, wayBefore); }
                catch (Exception ex) { Fault.Note("BedConvert — the card's Draw As was not put back after Cancel", ex); }
                Say(doc.Editor, (name ?? "The plant") + ": " + DrawAs.CancelledLine(wayBefore) + ".");
                try { FollowCancelled?.Invoke(follow, wayBefore); }
                catch (Exception ex) { Fault.Note("BedConvert — the card was not told of the Cancel", ex); }
                return;
            }
            // The undo entry is appended only when the card was not put back.
            if (cardChanged) DrawAsUndo.Append(db, follow, name, wayBefore, wayAfter);
            // A single converted bed already wrote its own line, so the summary is written only
            // for more than one.
            if (done > 1)
                Say(doc.Editor, done + " beds followed the card. One Ctrl+Z puts them all back.");
            else if (done == 0 && !ourQuit)
                Say(doc.Editor, "No bed changed: the lines above say why.");
        }

        /// <summary>Plants → area: one plant's bed back to a hatch in the plant's look over the bed's recorded
        /// outline; the plants, their record and their tags go. A one-plant bed only (a mix of plants stays
        /// plants).</summary>
        public static bool ToArea(Document doc, ObjectId[] pending)
        {
            var ed = doc.Editor;
            var db = doc.Database;
            var pick = Picked(doc, pending, false);
            if (pick.IsNull) return false;

            string unit = BlockPlacer.UnitOfDrawing(doc);
            if (unit == null) return false;
            double mPer = CountEngine.MetersPer(unit);

            // The size comes from the picked plant's placement tags and is later used for the
            // hatch look and its xdata.
            string itemId = null, size = null;
            FillRecord rec = null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var br = tr.GetObject(pick, OpenMode.ForRead) as BlockReference;
                if (br == null || !HatchPlacer.TryReadBlockId(br, out itemId))
                {
                    Say(ed, "That is not a placed plant: right-click a plant of the bed.");
                    tr.Commit();
                    return false;
                }
                var pt = CountEngine.PlacementTags(br);
                if (pt != null) pt.TryGetValue("dimensions", out size);
                rec = FillRecord.Holding(db, tr, pick);
                tr.Commit();
            }
            // A plant with no record, or one whose record holds no outline, cannot be turned back
            // into an area.
            if (rec == null || rec.Outers.Count == 0)
            {
                Say(ed, "This plant was not laid in a bed (a fill or a bed drawn as plants): there is no outline to draw it back as an area.");
                return false;
            }

            var t = new PlacingType { ItemId = itemId, Size = size ?? "", Domain = "soft" };
            try { if (Resolve != null) t = Resolve(t) ?? t; }
            catch (Exception ex) { Fault.Note("BedConvert — the plant was not resolved", ex); }
            // The resolved type must draw as a hatch; otherwise the plant stays as blocks.
            if (!t.IsHatch)
            {
                Say(ed, (t.Name ?? "This plant") + " has no hatch: it draws only as plants. Nothing changed.");
                return false;
            }

            // The area comes from the recorded outline, not from where the blocks stand.
            var area = rec.Area();
            double m2 = area.NetArea * mPer * mPer;
            int n = 0;
            int tagsGone = 0;
            ObjectId bedHatch = ObjectId.Null;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                int mixed = 0;
                // A live plant in the record with another item id makes the bed a mix, and the bed
                // is left as it is.
                foreach (var pid in rec.Plants)
                {
                    if (pid.IsNull || pid.IsErased) continue;
                    // openErased is true so an id erased since the record was written opens
                    // without throwing and is then skipped.
                    var b = tr.GetObject(pid, OpenMode.ForRead, true) as BlockReference;
                    if (b == null || b.IsErased) continue;
                    if (!HatchPlacer.TryReadBlockId(b, out var bid)
                        || !string.Equals(bid, itemId, StringComparison.OrdinalIgnoreCase)) mixed++;
                }
                if (mixed > 0)
                {
                    tr.Commit();
                    Say(ed, "This bed is a mix of plants: it goes back to an area only when one plant fills it. Nothing changed.");
                    return false;
                }
                // The hatch is made before any plant is erased. If it cannot be made, Abort
                // discards the partly built hatch and leaves the plants untouched.
                bedHatch = HatchBed(tr, db, area, t, itemId, size);
                if (bedHatch.IsNull)
                {
                    tr.Abort();
                    Say(ed, "The bed's area could not be hatched with " + (t.Name ?? "its") + " look: nothing changed.");
                    return false;
                }
                var goneTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // n counts the plants actually erased here, which the message and the Touching
                // count below use.
                foreach (var pid in rec.Plants)
                {
                    if (pid.IsNull || pid.IsErased) continue;
                    var b = tr.GetObject(pid, OpenMode.ForWrite, true) as BlockReference;
                    if (b == null || b.IsErased) continue;
                    goneTags.Add(((DBObject)b).Handle.ToString());
                    ((DBObject)b).Erase();
                    n++;
                }
                tagsGone = TagsGo(db, tr, goneTags);
                // The record goes with its plants, so nothing holds the erased ids any more.
                FillRecord.Remove(db, tr, rec.Name);
                tr.Commit();
            }
            if (tagsGone > 0)
                Say(ed, tagsGone + " tag" + (tagsGone == 1 ? "" : "s") + " of the plants went with them; Tag All tags the area.");
            // With a known density, the count is worked out again from the recorded area; without
            // one, back stays 0 and the message says so.
            int back = t.DensityPerM2 > 0 ? DrawAs.BedCount(m2, t.DensityPerM2) : 0;
            // "from" = "area" marks a bed that began as an area, so the count shown is the one
            // kept through both conversions.
            string how = rec["from"] == "area" ? " — the count kept" : "";
            double touching = TouchingCrown(itemId);
            if (touching > 0)
            {
                // drawn Touching: the count is the plants the rows held
                back = n;
                how = " — Touching: the count is the plants that touch";
            }
            Say(ed, "The bed is drawn as an area: " + m2.ToString("0.##", CultureInfo.InvariantCulture) + " m²"
                + (back > 0 ? " × " + PlantDensity.Fmt(t.DensityPerM2) + " /m² = " + back + how + " (" + n + " plants were drawn)"
                   : " (" + n + " plants were drawn; no density on the card)")
                + ". One Ctrl+Z puts the plants back.");
            try { Done?.Invoke(t, 0); } catch (Exception ex) { Fault.Note("BedConvert — the follow-ups", ex); }
            return true;
        }

        /// <summary>A hatch over the area on the plant's layer, in the plant's look, carrying the plant's identity
        /// in its xdata; null when its loops or its look cannot be made.</summary>
        private static ObjectId HatchBed(Transaction tr, Database db, FillArea area, PlacingType t,
            string itemId, string size)
        {
            // The space is opened for write to append the hatch. The hatch is appended and added
            // to the transaction before its loops are set.
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            HatchPlacer.EnsureRegApp(db, tr);
            var h = new Hatch();
            space.AppendEntity(h);
            tr.AddNewlyCreatedDBObject(h, true);
            ((Entity)h).SetDatabaseDefaults(db);
            if (!string.IsNullOrEmpty(t.Layer))
            {
                try
                {
                    // If ensuring the layer or assigning it fails, the error is ignored and the
                    // hatch keeps its default layer.
                    LayerState.Ensure(db, tr, t.Layer, 0);
                    ((Entity)h).Layer = t.Layer;
                }
                catch { }
            }
            // SOLID is only a starting pattern; PlantLook below replaces it with the plant's own
            // look.
            try { h.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); } catch { }
            // The loops are plain point lists with no boundary objects behind them, so the hatch
            // is not associative.
            h.Associative = false;
            try
            {
                foreach (var ring in area.Outers)
                    h.AppendLoop(HatchLoopTypes.External, Loop(ring), Flat(ring.Count));
                foreach (var hole in area.Islands)
                    h.AppendLoop(HatchLoopTypes.Default, Loop(hole), Flat(hole.Count));
            }
            catch (Exception ex)
            {
                // A failed loop erases the half-built hatch and returns Null, and ToArea then
                // aborts the whole transaction.
                Fault.Note("BedConvert — the bed's loops", ex);
                ((DBObject)h).Erase();
                return ObjectId.Null;
            }
            if (!PlantLook(tr, db, h, itemId, size))
            {
                ((DBObject)h).Erase();
                return ObjectId.Null;
            }
            // The hatch is evaluated once the loops and look are both in place.
            HatchLook.Evaluate(h, false);
            // the size the bed was drawn in rides in with it
            string sizeId = null;
            try
            {
                // The size id is looked up from the plant's block sizes; any failure leaves it
                // null, and the xdata is written without it.
                var by = Core.Types.PlantSizePick.For(
                    LandscapeSuite.Data.Db.GetBlockSizes(itemId), size, false);
                sizeId = by == null ? null : by.Id;
            }
            catch { sizeId = null; }
            ((DBObject)h).XData = HatchPlacer.IdentityXData(itemId, t.Name, size, null, null, null, -1, null, sizeId, null);
            return h.ObjectId;
        }

        /// <summary>The bed's hatch look: an allocation look registered for the plant at this size wins, else the
        /// hatch pattern, scale, angle and colour of the plant's catalogue symbol. False when there is none.</summary>
        internal static bool PlantLook(Transaction tr, Database db, Hatch h, string itemId, string size)
        {
            // An allocation look registered for this plant and size variant wins, and nothing else
            // is tried.
            if (HatchPlacer.ApplyAllocationLook(tr, db, h, itemId,
                    CountEngine.VariantKey(size == null ? null : new Dictionary<string, string> { { "dimensions", size } })) != null)
                return true;
            CategorySymbol sym = null;
            try
            {
                var it = LandscapeSuite.Data.Db.BlockJobFirst(itemId);
                if (it != null && !string.IsNullOrEmpty(it.SymbolId))
                    sym = LandscapeSuite.Data.Db.GetCategorySymbol(it.SymbolId);
            }
            catch (Exception ex) { Fault.Note("BedConvert — the hatch it wears", ex); }
            // The fallback needs a catalogue symbol that is a hatch with a named pattern; without
            // one the look fails and HatchBed erases the hatch.
            if (sym == null || !sym.IsHatch || string.IsNullOrEmpty(sym.HatchPattern)) return false;
            // The symbol's angle is stored in degrees and converted to radians for the pattern.
            if (!HatchLook.SetPattern(h, sym.HatchPattern, sym.HatchScale, sym.HatchAngle * Math.PI / 180.0)) return false;
            var col = HatchImporter.SpecToColor(sym.HatchColor);
            // The colour is applied only when the symbol's colour spec converts; otherwise the
            // hatch keeps its current colour.
            if (col != null) ((Entity)h).Color = col;
            return true;
        }

        /// <summary>
        /// Closes the loop by repeating its first point, so an n-point walk becomes n + 1 vertices.
        /// Example: a four-point square gives five.
        /// </summary>
        private static Point2dCollection Loop(List<LayPt> l)
        {
            var c = new Point2dCollection();
            foreach (var p in l) c.Add(new Point2d(p.X, p.Y));
            if (l.Count > 0) c.Add(new Point2d(l[0].X, l[0].Y));
            return c;
        }

        /// <summary>
        /// Makes n + 1 zero bulges to match the n + 1 vertices from Loop. Zeros are right because
        /// Walk has already turned every arc into points.
        /// </summary>
        private static DoubleCollection Flat(int n)
        {
            var b = new DoubleCollection();
            for (int i = 0; i <= n; i++) b.Add(0);
            return b;
        }
    }
}
