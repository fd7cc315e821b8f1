/*
 * Predicts and places computed tags, which are leaders that carry an item code and quantity inside
 * a bubble, for a planning session. It works out what a bubble will read and how wide it will be,
 * draws one leader at a planned angle and length, adopts it as a tag, and then sets its final
 * geometry. It also gathers the bubble rectangles, arrow tips and leader segments of existing tags
 * so planning can avoid them, and builds a hover index that maps entity handles to the tags naming
 * them. Every session method casts the session's C to a Ctx and its K to a Kit. The session's X/Y
 * axes, Dogleg, BubbleHalfW/H and its KindHalfW cache are the geometry these methods share.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // The bubble's half-width widened to fit the displayed code and quantity, never narrower
        // than the session's own bubble.
        public static double BubbleHalfWFor(
            CalloutPlacer.ComputedTagSession s, string code, string qty)
        {
            // A null session yields a zero width rather than throwing; any failure while measuring
            // falls back to the session's own half-width.
            if (s == null) return 0;
            try
            {
                // With nothing to display, the session's bubble width stands unchanged.
                if (string.IsNullOrEmpty(code) && string.IsNullOrEmpty(qty)) return s.BubbleHalfW;
                // The attribute text height is used when it is meaningfully positive (above 1e-9);
                // otherwise the session's general text height is used.
                double th = s.AttTextH > 1e-9 ? s.AttTextH : s.TextH;
                double w = LandscapeSuite.Annotation.TextMetrics.WidestOf(
                    s.AttStyle, th, new[] { code, qty }) * 0.5;
                // A padding of half the text height is added beyond the text's half-width.
                double footW = s.TextH * 0.5;
                // Example: widest text 4.0 gives w = 2.0; TextH 1.0 gives footW = 0.5; 2.5 against
                // a session half-width of 3.0 returns 3.0, while a widest text of 6.0 would return
                // 3.5.
                return Math.Max(s.BubbleHalfW, w + footW);
            }
            catch { return s.BubbleHalfW; }
        }

        public static string ComputedCode(
            CalloutPlacer.ComputedTagSession s, string pid, string pname, string vk = null)
        {
            // Unlike BubbleHalfWFor, there is no null guard here, and a session whose C is not a
            // Ctx fails the cast.
            return CodeOnly((CalloutPlacer.Ctx)s.C, pid, pname, vk);
        }

        /// <summary>
        /// The quantity one bubble would read, before the placement draws it.
        /// </summary>
        public static string ComputedQty(
            CalloutPlacer.ComputedTagSession s, string pid, double areaM2)
        {
            // Makes the same InstanceQty call as the overload below, but passes no bed-plants
            // suffix (null).
            return InstanceQty((CalloutPlacer.Ctx)s.C, pid, true, areaM2, false, 0, null);
        }

        public static string ComputedQty(
            CalloutPlacer.ComputedTagSession s, string pid, double areaM2,
            Database db, string hatchHandle)
        {
            // The suffix comes from BedPlantsSuffix, which reads it from the drawing for the given
            // hatch handle.
            return InstanceQty((CalloutPlacer.Ctx)s.C, pid, true, areaM2, false, 0, BedPlantsSuffix(db, hatchHandle));
        }

        /// <summary>
        /// A count tag's number: the plain count on a code+quantity tag, empty on any other template.
        /// </summary>
        public static string ComputedCountQty(CalloutPlacer.ComputedTagSession s, string pid, int count)
        {
            CalloutPlacer.Ctx c = (CalloutPlacer.Ctx)s.C;
            string tplKind = c.P.Template;
            string perItem;
            // A per-item template entry for this id overrides the preferences' template; a null id
            // keeps the preferences' template.
            if (pid != null && c.Tpl.TryGetValue(pid, out perItem)) tplKind = perItem;
            // Only a code+quantity tag carries a count face.
            if (tplKind != "codeqty") return "";
            // Formats with the invariant culture so the number does not depend on the current
            // culture's settings.
            return count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---- From the plan: place ONE of those tags with computed leader geometry -------------
        public static async Task<ObjectId> PlaceComputedTag(
            Document doc, Database db, CalloutPlacer.ComputedTagSession s,
            Point3d arrow, double angleRad, double len, string code, string qty, string pid,
            string pname, double sideOverride = 0, string vslug = null, double bubbleHalfW = 0,
            double landing = 0)
        {
            CalloutPlacer.Ctx c = (CalloutPlacer.Ctx)s.C;
            CalloutPlacer.Kit k = (CalloutPlacer.Kit)s.K;
            // The instance's landing length; 0 = the session's dogleg.
            double dog = landing > 0 ? landing : s.Dogleg;
            // The bubble's attach half-width: the instance override, else the session's.
            double bhwUse = bubbleHalfW > 0 ? bubbleHalfW : s.BubbleHalfW;
            // The id's own kit: the bubble kind chosen for this item.
            CalloutPlacer.Kit kk = k.ForItem(pid);
            // Once per-kind kits exist, the attach width comes from the measured kind rather than
            // from the session or caller values chosen above.
            if (k.ByKind != null && k.ByKind.Count > 0)
            {
                // The kind worn by this leader and its measured width are one identity. Reuse it; do
                // not approximate from the KitHalfW floor.
                double kw;
                // Measured widths are cached on the session by style name, so each style is
                // measured at most once per session.
                if (!s.KindHalfW.TryGetValue(kk.StyleNameUsed, out kw))
                {
                    // KitHalfW opens its own transaction and falls back to the session half-width
                    // when the outline cannot be read.
                    kw = KitHalfW(db, kk, s.BubbleHalfW);
                    s.KindHalfW[kk.StyleNameUsed] = kw;
                }
                // Example: measured kw 3.2 with session width 3.0; a caller width of 3.5 exceeds
                // 3.0 and gives max(3.2, 3.5) = 3.5, while a caller width of 0 gives 3.2.
                bhwUse = bubbleHalfW > s.BubbleHalfW + 1e-9
                    ? Math.Max(kw, bubbleHalfW) // spill width routed through its exact measured kind
                    : kw;
            }
            // The bubble side: the override when given, else the leader's direction.
            double side = sideOverride > 0 ? 1 : (sideOverride < 0 ? -1 : (Math.Cos(angleRad) >= 0 ? 1 : -1));
            // The landing point is built from the arrow, angle, length, session axes, landing
            // length and side, and is handed to RunNativeMLeader with the item's style name.
            Point3d pLand = FeedLanding(arrow, angleRad, len, s.X, s.Y, dog, side);
            ObjectId mlId = await RunNativeMLeader(doc, db, arrow, c.P, pLand, k.ForItem(pid).StyleNameUsed);
            // A null id means no leader was drawn; it is passed back unchanged and nothing is
            // adopted.
            if (mlId.IsNull) return mlId;
            // A throw while adopting the drawn leader retires that un-adopted leader and answers
            // no leader, so one refusal drops ONE leader.
            try
            {
                AdoptCallout(db, mlId, k, code, qty, pid, pname, arrow, vslug);
            }
            catch (System.Exception adoptFail)
            {
                HatchTagLog.Line("  ADOPT FAILED for " + code + " — " + adoptFail.Message
                    + "; the leader has been removed");
                try
                {
                    using (Transaction utr = db.TransactionManager.StartTransaction())
                    {
                        // The final argument opens the object even if it is already erased, which
                        // is why IsErased is checked before erasing.
                        Entity loose = utr.GetObject(mlId, OpenMode.ForWrite, false, true) as Entity;
                        if (loose != null && !loose.IsErased) loose.Erase();
                        // Without the commit, disposing the transaction would roll back the erase
                        // and leave the leader in the drawing.
                        utr.Commit();
                    }
                }
                catch { }
                // Callers receive ObjectId.Null both for a draw that produced nothing and for a
                // failed adoption.
                return ObjectId.Null;
            }

            // The geometry is set only after adoption succeeded, using the same side and landing
            // length as the landing point and the attach width chosen above.
            SetLeaderAngle(db, mlId, arrow, angleRad, len, side, s.X, s.Y, dog, bhwUse);

            // When AutoCAD drew the leader off the planned numbers, the placement log says so
            // beside the draw.
            if (LastDrawNote != null)
            {
                // LastDrawNote is read straight after SetLeaderAngle, so the note logged belongs
                // to this leader's draw.
                HatchTagLog.Line("  AutoCAD drew " + code + "'s leader off its own numbers: " + LastDrawNote);
            }
            return mlId;
        }

        // ---- From the plan: a candidate placement's bubble centre (heart-centred) --------------
        public static Point3d ComputedBubbleCentre(
            CalloutPlacer.ComputedTagSession s, Point3d arrow, double angleRad, double len,
            double sideOverride = 0)
        {
            // The centre is predicted from the session's Dogleg and BubbleHalfW only, not from the
            // per-instance landing or width that PlaceComputedTag accepts.
            double cs = Math.Cos(angleRad), sn = Math.Sin(angleRad);
            double side = sideOverride > 0 ? 1 : (sideOverride < 0 ? -1 : (cs >= 0 ? 1 : -1));
            // Example: arrow (0,0), angle 0, len 10, X = (1,0,0), Y = (0,1,0) gives an elbow at
            // (10,0); with Dogleg 2 and half-width 3 the centre is (15,0).
            Point3d pElbow = arrow + s.X * (cs * len) + s.Y * (sn * len);
            // At angle π, the cosine is −1, so side is −1; the elbow is (−10,0) and the centre is
            // (−15,0), on the side the leader points to.
            return pElbow + s.X * (side * (s.Dogleg + s.BubbleHalfW));
        }

        // ---- Interactive (Tag Areas): same tag, but let the leader be dragged -----------------
        public static async Task<ObjectId> PlaceComputedTagInteractive(
            Document doc, Database db, CalloutPlacer.ComputedTagSession s, Point3d arrow,
            string code, string qty, string pid, string pname, string vslug = null)
        {
            CalloutPlacer.Ctx c = (CalloutPlacer.Ctx)s.C;
            CalloutPlacer.Kit k = (CalloutPlacer.Kit)s.K;
            // A null landing point is passed here, and no SetLeaderAngle follows, so the drawn
            // leader keeps the geometry from the interactive draw.
            ObjectId mlId = await RunNativeMLeader(doc, db, arrow, c.P, null,
                k.ForItem(pid).StyleNameUsed);
            if (mlId.IsNull) return mlId;
            // Unlike PlaceComputedTag, adoption is not wrapped, so its exception reaches the
            // caller.
            AdoptCallout(db, mlId, k, code, qty, pid, pname, arrow, vslug);
            return mlId;
        }

        // ---- Every existing callout → its real bubble rect, arrow tip(s) and leader segments ---
        /// <summary>
        /// Gathers the existing tags' bubbles and arrow tips; an incomplete walk is traced to the log.
        /// </summary>
        public static void ExistingTagObstacles(
            Database db, CalloutPlacer.ComputedTagSession s,
            List<double[]> rects, List<Point3d> arrows)
        {
            string why;
            // This overload gathers no leader segments (null list) and applies no skip filter.
            ExistingTagObstacles(db, s, rects, arrows, null, null, out why);
            ObstacleTrace(why);
        }

        private static void ObstacleTrace(string why)
        {
            // A null reason means the walk was complete, so nothing is logged.
            if (why == null) return;
            // Logging failures are swallowed so the trace can never interrupt planning.
            try { LandscapeSuite.Annotation.AnnoLog.Line(
                "  existing-tag obstacles INCOMPLETE (" + why + ") — "
                + "planning went ahead against a PARTIAL picture of the drawing"); }
            catch { }
        }

        /// <summary>
        /// Gathers the existing tags' bubbles, arrow tips and leader segments; an incomplete walk is
        /// traced to the log.
        /// </summary>
        /// <param name="skip">Entities to leave out of the obstacles — ApplyComputedPlan passes one
        /// that recognises a tag its own plan is about to delete, so planning does not route around
        /// a bubble that is going away.</param>
        public static void ExistingTagObstacles(
        Database db, CalloutPlacer.ComputedTagSession s,
        List<double[]> rects, List<Point3d> arrows, List<Point3d[]> leaders,
        Func<MLeader, bool> skip=null)
        {
            string why;
            // Same walk as the overload below; the reason for a partial walk goes to the log
            // instead of back to the caller.
            ExistingTagObstacles(db, s, rects, arrows, leaders, skip, out why);
            ObstacleTrace(why);
        }

        /// <param name="failure">Why the obstacle picture is partial; null when the walk was complete.</param>
        /// <param name="skip">Entities to leave out of the obstacles — ApplyComputedPlan passes one
        /// that recognises a tag its own plan is about to delete, so planning does not route around
        /// a bubble that is going away.</param>
        public static void ExistingTagObstacles(
            Database db, CalloutPlacer.ComputedTagSession s,
            List<double[]> rects, List<Point3d> arrows, List<Point3d[]> leaders,
            Func<MLeader, bool> skip, out string failure)
        {
            // Failure starts null and is set only at the end, from the collected reasons.
            failure = null;
            string ffail = null;
            // Every tag the walk could not read out is counted.
            int unreadRects = 0, unreadLeaders = 0;
            List<string> fparts;
            try
            {
            // The model space is read only; the caller's lists are filled in place and never
            // cleared first.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                    bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Anything that is not an MLeader is skipped before any tag check.
                    MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                    if (ml == null) continue;
                    string iid, iname;
                    // A tag is any leader that reads as a tag.
                    if (!ReadCallout(ml, out iid, out iname)) continue;
                    // Tags the caller is about to delete are no obstacles.
                    if (skip != null) { bool sk; try { sk = skip(ml); } catch { sk = false; } if (sk) continue; }
                    // A failed bubble read is counted, but the tag's arrow and leader segments are
                    // still gathered.
                    try
                    {
                        // Each rect entry is laid out as minX, minY, maxX, maxY, the same layout
                        // the fallback below builds.
                        double[] rr = RealBubRect(ml);
                        if (rr != null) rects.Add(rr);
                        else
                        {
                            // Fallback: the session's bubble half-size around the block position.
                            Point3d p = ml.BlockPosition;
                            // Example: block position (10,5) with half-sizes 3 × 1 gives [7, 4,
                            // 13, 6].
                            rects.Add(new double[] { p.X - s.BubbleHalfW, p.Y - s.BubbleHalfH,
                                                    p.X + s.BubbleHalfW, p.Y + s.BubbleHalfH });
                        }
                    }
                    catch { unreadRects++; }
                    // This read sits outside the per-tag try, so a throw here ends the whole walk
                    // through the outer catch.
                    Point3d? ar = ReadCalloutArrow(ml);
                    if (ar != null) arrows.Add(ar.Value);
                    // Segments are gathered only when a list is supplied.
                    if (leaders != null)
                    {
                        try
                        {
                            Point3d bc = ml.BlockPosition;
                            // Consecutive vertices of every leader line become segments, and a
                            // final segment joins the last vertex to the block position; vertices
                            // A, B, C give [A,B], [B,C], [C,block].
                            int[] ia = ml.GetLeaderIndexes();
                            foreach (int i in ia)
                            {
                                foreach (int slIdx in ml.GetLeaderLineIndexes(i))
                                {
                                    int vc = ml.VerticesCount(slIdx);
                                    // A line with fewer than two vertices adds nothing, not even
                                    // the closing segment to the block.
                                    if (vc < 2) continue;
                                    Point3d prev = ml.GetVertex(slIdx, 0);
                                    for (int v = 1; v < vc; v++)
                                    {
                                        Point3d nx = ml.GetVertex(slIdx, v);
                                        leaders.Add(new Point3d[] { prev, nx });
                                        prev = nx;
                                    }
                                    leaders.Add(new Point3d[] { prev, bc });
                                }
                            }
                        }
                        catch { unreadLeaders++; }
                    }
                }
                // Committing a read-only transaction ends it without changing the drawing.
                tr.Commit();
            }
            }
            catch (System.Exception ex)
            {
                // Whatever was added before the failure stays in the caller's lists, so they hold
                // a partial picture.
                ffail = "the walk of the existing tags stopped early (" + ex.Message
                    + "), so an unknown part of the drawing was never read";
            }
            // A complete walk leaves failure null.
            if (ffail == null && unreadRects == 0 && unreadLeaders == 0) return;
            fparts = new List<string>();
            if (ffail != null) fparts.Add(ffail);
            if (unreadRects > 0)
                fparts.Add(unreadRects + " existing tag(s) contributed no bubble");
            if (unreadLeaders > 0)
                fparts.Add(unreadLeaders + " existing tag(s) contributed no leader");
            // Example: an early stop plus two unread bubbles yields the stop text, "; ", then "2
            // existing tag(s) contributed no bubble".
            failure = string.Join("; ", fparts.ToArray());
        }

        // ---- Re-angle an existing computed tag in place (a "drag-equivalent" LD step) ----------
        /// <param name="sideOverride">The settled bubble side (+1 right / -1 left); 0 keeps the
        /// side the leader's direction gives.</param>
        public static void ReAngleComputedTag(Database db, CalloutPlacer.ComputedTagSession s,
                                                           ObjectId id, Point3d arrow, double angleRad,
                                                           double len, double sideOverride = 0,
                                                           double bubbleAttach = 0)
        {
            double cs = Math.Cos(angleRad);
            // The side rule matches PlaceComputedTag: an explicit override wins, otherwise a
            // non-negative cosine puts the bubble on the right.
            double side = sideOverride > 0 ? 1 : (sideOverride < 0 ? -1 : (cs >= 0 ? 1 : -1));
            // The landing length is always the session's Dogleg; only the attach width can be
            // overridden.
            SetLeaderAngle(db, id, arrow, angleRad, len, side, s.X, s.Y,
                s.Dogleg, bubbleAttach > 0 ? bubbleAttach : s.BubbleHalfW);
        }

        // ---- A computed tag's ACTUAL bubble rect (attach block bbox or circle ±R) ---------------
        // Without a readable bubble rect, the session's half-size around the block position stands.
        public static double[] ComputedBubbleRealRect(
            Database db, CalloutPlacer.ComputedTagSession s, ObjectId id, double bubbleHalfW = 0)
        {
            // Any exception, including a bad id, returns null.
            try{
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                // A non-leader id returns null after ending the transaction.
                if (ml == null) { tr.Commit(); return null; }
                double[] rr = RealBubRect(ml);
                // The block position is read before the commit so the fallback can still use it.
                Point3d p = ml.BlockPosition;
                tr.Commit();
                if (rr != null) return rr;
                // The fallback uses the caller's half-width when positive and always the session's
                // half-height.
                double hw = bubbleHalfW > 0 ? bubbleHalfW : s.BubbleHalfW;
                return new double[] { p.X - hw, p.Y - s.BubbleHalfH,
                                     p.X + hw, p.Y + s.BubbleHalfH };
            }}catch{return null;}
        }

        private static bool IsLeaderId(ObjectId id)
        {
            try
            {
                // The class is checked by its DXF name without opening the object; any failure
                // counts as not a leader.
                return !id.IsNull && id.ObjectClass != null && id.ObjectClass.DxfName == "MULTILEADER";
            }
            catch { return false; }
        }

        // ---- Hover: which tag names the entity under the cursor --------------------------------
        internal static CalloutPlacer.HoverTagIndex HoverTags(Database db, Transaction tr)
        {
            CalloutPlacer.HoverTagIndex ix = new CalloutPlacer.HoverTagIndex();
            // Missing inputs give an empty index instead of an exception.
            if (db == null || tr == null) return ix;
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                // The cheap class test runs before opening, so only multileaders are opened.
                if (!IsLeaderId(id)) continue;
                MLeader ml;
                // An object that cannot be opened is skipped.
                try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; }
                catch { continue; }
                if (ml == null || ml.IsErased) continue;
                string iid, iname;
                bool isCallout = ReadCallout(ml, out iid, out iname);
                bool isArea = false;
                try { isArea = IsAreaTag(ml); } catch { isArea = false; }
                // Both callouts and area tags count; any other leader is ignored.
                if (!isCallout && !isArea) continue;
                ix.Tags++;
                string tagHandle = ml.Handle.ToString();
                string q = ReadCalloutQty(ml);
                // A quantity is recorded only when the tag carries a non-empty one.
                if (!string.IsNullOrEmpty(q)) ix.Qty[tagHandle] = q;
                bool named = false;
                try
                {
                    // An owner entity's handle maps to this tag; when several tags name the same
                    // handle, the last one walked wins.
                    string owner = LandscapeSuite.Annotation.BlockTagPlacer.OwnerHandle((Entity)ml);
                    if (!string.IsNullOrEmpty(owner))
                    {
                        ix.ByHandle[owner] = tagHandle;
                        named = true;
                    }
                }
                catch { }
                try
                {
                    // Only area tags map their hatch; an area tag without a readable hatch handle
                    // counts as unnamed, but a throw here counts nothing.
                    string hatch = HatchTagAll.TaggedHatchHandle(ml);
                    if (isArea && !string.IsNullOrEmpty(hatch))
                    {
                        ix.ByHandle[hatch] = tagHandle;
                        named = true;
                    }
                    else if (isArea) ix.AreaTagsUnnamed++;
                }
                catch { }
                // Every listed member handle maps to this tag as well.
                foreach (string member in ReadTagMembers(ml))
                {
                    ix.ByHandle[member] = tagHandle;
                    named = true;
                }
                // A tag that names nothing is found by its arrow tip.
                if (!named)
                {
                    // Tip matching is the last resort, used only for tags that named no handle at
                    // all.
                    Point3d? tip = ReadCalloutArrow(ml);
                    if (tip.HasValue)
                        ix.Arrows.Add(new KeyValuePair<Point3d, string>(tip.Value, tagHandle));
                }
            }
            return ix;
        }

        internal static string HoverTagOf(CalloutPlacer.HoverTagIndex ix, Entity ent, double tol)
        {
            if (ix == null || ent == null) return null;
            string tag;
            // A direct handle match wins; otherwise only a block reference can match, by its
            // insertion point.
            if (ix.ByHandle.TryGetValue(ent.Handle.ToString(), out tag)) return tag;
            BlockReference br = ent as BlockReference;
            if (br == null) return null;
            Point3d pos = br.Position;
            foreach (KeyValuePair<Point3d, string> tip in ix.Arrows)
            {
                // The tolerance is tested on X and Y separately (a square box); with tol 0.5, tip
                // (10,10) matches position (10.4, 9.7).
                if (Math.Abs(tip.Key.X - pos.X) <= tol && Math.Abs(tip.Key.Y - pos.Y) <= tol)
                    return tip.Value;
            }
            return null;
        }

        internal static bool HoverTagRead(MLeader ml, out string itemId, out string itemName,
                                          out string qty, out string vslug, out List<string> names)
        {
            // Every output is reset first, so a false return leaves nulls and an empty list.
            itemId = null;
            itemName = null;
            qty = null;
            vslug = null;
            names = new List<string>();
            if (ml == null) return false;
            bool isCallout = ReadCallout(ml, out itemId, out itemName);
            bool isArea = false;
            try { isArea = IsAreaTag(ml); } catch { isArea = false; }
            if (!isCallout && !isArea) return false;
            qty = ReadCalloutQty(ml);
            vslug = ReadCalloutVSlug(ml);
            // Member handles are added once each, in order.
            foreach (string member in ReadTagMembers(ml))
            {
                if (!names.Contains(member)) names.Add(member);
            }
            // Unlike HoverTags, which records every source, names are taken from the first source
            // that yields any: members, then the area tag's hatch, then the owner.
            if (names.Count == 0)
            {
                try
                {
                    string hatch = HatchTagAll.TaggedHatchHandle(ml);
                    if (isArea && !string.IsNullOrEmpty(hatch)) names.Add(hatch);
                }
                catch { }
            }
            if (names.Count == 0)
            {
                try
                {
                    string owner = LandscapeSuite.Annotation.BlockTagPlacer.OwnerHandle((Entity)ml);
                    if (!string.IsNullOrEmpty(owner)) names.Add(owner);
                }
                catch { }
            }
            return true;
        }

        // The code a tag currently wears, or null when none is recorded.
        internal static string HoverWornCode(ObjectId tagId)
        {
            try
            {
                // The worn-code table is shared state, so it is read under its lock.
                lock (_wornGate)
                {
                    Dictionary<string, string> triads;
                    string code;
                    // A blank code or the "∅" marker counts as no code; a real code is returned
                    // trimmed.
                    if (_worn.TryGetValue(tagId, out triads) && triads.TryGetValue("code", out code)
                        && !string.IsNullOrWhiteSpace(code) && code != "∅")
                        return code.Trim();
                }
            }
            catch { }
            return null;
        }

        internal static ObjectId HoverIdOf(Database db, string handle)
        {
            ObjectId id;
            // An empty handle or one that does not resolve gives ObjectId.Null.
            if (string.IsNullOrEmpty(handle) || !TryHandle(db, handle, out id)) return ObjectId.Null;
            return id;
        }

        // ---- Bubble kinds: one leader style per chosen bubble ---------------------------------
        internal static string KindStyleName(string bubbleId)
        {
            // An empty id and "plain" share one fixed style name.
            if (string.IsNullOrEmpty(bubbleId) || bubbleId == "plain") return "LS_CALLOUT_PLAIN";
            // Example: "ab-cd-ef-gh-ij" loses its hyphens to "abcdefghij", is cut to 8 characters
            // and upper-cased, giving LS_CALLOUT_ABCDEFGH; ids that agree in their first eight
            // such characters share a name.
            string compact = bubbleId.Replace("-", "");
            return "LS_CALLOUT_" + (compact.Length > 8 ? compact.Substring(0, 8) : compact).ToUpperInvariant();
        }

        private static void BuildKindKits(Database db, Transaction tr, CalloutPlacer.Prefs p, double th,
                                          CalloutPlacer.Kit kit, Dictionary<string, BubbleKinds.Choice> choices)
        {
            // Without choices, no per-kind kits are built and ByKind is left as it was.
            if (choices == null) return;
            BubbleKinds.Choice dflt;
            // The empty key holds the default choice; if it is absent, dflt stays null.
            choices.TryGetValue("", out dflt);
            // Kinds that choose the same bubble share one kit.
            Dictionary<string, CalloutPlacer.Kit> built =
                new Dictionary<string, CalloutPlacer.Kit>(StringComparer.Ordinal);
            foreach (string kind in BubbleKinds.Kinds)
            {
                BubbleKinds.Choice ch;
                // A kind with no choice, or one that Differs reports as the same as the default,
                // gets no entry of its own.
                if (!choices.TryGetValue(kind, out ch) || !BubbleKinds.Differs(ch, dflt)) continue;
                CalloutPlacer.Kit variant;
                // Kits are cached by choice id, so kinds choosing the same bubble share one
                // object.
                if (!built.TryGetValue(ch.Id, out variant))
                {
                    try
                    {
                        ObjectId bubble, aux1, aux2;
                        double blockScale;
                        MakeBubble(db, tr, p, th, ch.Block, out bubble, out aux1, out aux2, out blockScale);
                        // A bubble that could not be made gives this kind no entry and is not
                        // cached, so a later kind with the same id tries again.
                        if (bubble.IsNull) continue;
                        string styleName = KindStyleName(ch.Id);
                        ObjectId style = EnsureStyle(db, tr, p, th, bubble, blockScale, styleName);
                        // The variant is derived from the base kit with the new bubble, style,
                        // scale and style name.
                        variant = kit.Variant(bubble, aux1, aux2, style, blockScale, styleName, ch.Id);
                    }
                    catch (System.Exception ex)
                    {
                        // The failure is noted and the kind gets no entry; nothing is cached, so a
                        // later kind with the same id retries.
                        Fault.Note("CalloutPlacer.BuildKindKits — " + kind + " wears the Default", ex);
                        continue;
                    }
                    built[ch.Id] = variant;
                }
                // ByKind is created only when some kind differs, which keeps it null in runs where
                // every kind wears the default.
                if (kit.ByKind == null)
                    kit.ByKind = new Dictionary<string, CalloutPlacer.Kit>(StringComparer.Ordinal);
                kit.ByKind[kind] = variant;
            }
        }

        // A block definition's extents, optionally without its text.
        private static double[] DefExtents(Transaction tr, ObjectId btrId, bool lineworkOnly = false)
        {
            try
            {
                // Extents are the union of the definition's entities in block coordinates; a
                // non-block id gives null.
                BlockTableRecord btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                if (btr == null) return null;
                Extents3d ext = new Extents3d();
                bool any = false;
                foreach (ObjectId eid in btr)
                {
                    Entity ent = tr.GetObject(eid, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    // With lineworkOnly set, text is left out so only the drawn outline counts.
                    if (lineworkOnly && SafeExtents.IsText(ent)) continue;
                    Extents3d e;
                    // Entities without readable extents are skipped rather than failing the whole
                    // definition.
                    if (!SafeExtents.TryGet(ent, out e)) continue;
                    try
                    {
                        ext.AddExtents(e);
                        any = true;
                    }
                    catch { }
                }
                // A definition where nothing contributed returns null, not a zero-sized box.
                return any ? new double[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y } : null;
            }
            catch { return null; }
        }

        private static double[] KitOutline(Transaction tr, CalloutPlacer.Kit k, bool lineworkOnly = false)
        {
            double[] ext = DefExtents(tr, k.Bubble, lineworkOnly);
            if (ext == null) return null;
            // Scaling is about the block's origin; example: extents [−1, −0.5, 1, 0.5] at scale 2
            // give [−2, −1, 2, 1].
            return new double[] { ext[0] * k.BlockScale, ext[1] * k.BlockScale,
                                  ext[2] * k.BlockScale, ext[3] * k.BlockScale };
        }

        // The union of the default outline with every other kit the run wears.
        private static double[] RunOutline(Transaction tr, CalloutPlacer.Kit kit, double[] dflt)
        {
            // With no variants, the default outline is returned as the same array; otherwise it is
            // cloned so the union never changes the caller's array.
            if (kit == null || kit.ByKind == null || kit.ByKind.Count == 0) return dflt;
            double[] outline = dflt == null ? null : (double[])dflt.Clone();
            foreach (CalloutPlacer.Kit worn in kit.Worn())
            {
                // The base kit is skipped because its outline is the default passed in.
                if (ReferenceEquals(worn, kit)) continue;
                double[] o = KitOutline(tr, worn, false);
                if (o == null) continue;
                // When there is no default, the first kit outline, a fresh array, becomes the
                // running union.
                if (outline == null) outline = o;
                else
                {
                    outline[0] = Math.Min(outline[0], o[0]);
                    outline[1] = Math.Min(outline[1], o[1]);
                    outline[2] = Math.Max(outline[2], o[2]);
                    outline[3] = Math.Max(outline[3], o[3]);
                }
            }
            return outline;
        }

        private static double KitHalfW(Database db, CalloutPlacer.Kit k, double fallback)
        {
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    double[] o = KitOutline(tr, k, false);
                    tr.Commit();
                    // Example: Th 1.0 with an outline 5 wide gives max(2.4, 2.5) = 2.5; an outline
                    // 4 wide gives the floor of 2.4; an unreadable outline gives the fallback.
                    return o == null ? fallback : Math.Max(k.Th * 2.4, (o[2] - o[0]) / 2);
                }
            }
            catch { return fallback; }
        }
    }
}
