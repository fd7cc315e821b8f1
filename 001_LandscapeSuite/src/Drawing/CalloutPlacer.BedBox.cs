using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Annotation;
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;
using BlockTagPlacer = LandscapeSuite.Annotation.BlockTagPlacer;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // ---- The bed text box --------------------------------------------------
        //
        // One callout per bed, holding a row for each kind of plant in the bed
        // that no other tag already counts, with its count. The box is placed
        // clear of the bed's bounds and of the other tags and plant blocks
        // round it, with its leader to one of the bed's unclaimed plants.
        internal static ObjectId LayBedBox(Database db, Transaction tr, Kit kit, Ctx ctx,
            string bed, double ang, ICollection<ObjectId> skip, out bool clear)
        {
            clear = false;
            FillRecord f = BedRecord(db, tr, bed);
            if (f == null) return ObjectId.Null;

            Dictionary<string, BlockReference> reps;
            HashSet<string> tagged = BedClaims(db, tr, skip);
            List<BedTagLaw.BoxRow> rows = BoxRowsOf(db, tr, ctx, f, tagged, out reps);
            if (rows.Count == 0) return ObjectId.Null;

            // RewriteBox uses the same sizes, Th * 2.2 for text height and Th for the gap, so a
            // redrawn box matches a laid one. For example, Th = 2.5 gives tH = 5.5 and gap = 2.5.
            // Change both places together.
            double tH = kit.Th * 2.2, gap = kit.Th;
            double bw, bh;
            BedTagLaw.BoxSize(rows, tH, gap, out bw, out bh);

            // The bed's live plants and its outline give the bounds; only the
            // plants no other tag claims can carry the box's leader.
            HashSet<string> live = new HashSet<string>(BedAlive(db, tr, f).Select(kv => kv.Key),
                StringComparer.OrdinalIgnoreCase);

            List<BedTagLaw.P> pts = new List<BedTagLaw.P>();
            // The bounds start inverted and only become a real rectangle once grow has seen a
            // point. The pts check below returns before they are used whenever no unclaimed plant
            // was found.
            double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
            Action<BedTagLaw.P> grow = p =>
            {
                bx0 = Math.Min(bx0, p.X); by0 = Math.Min(by0, p.Y);
                bx1 = Math.Max(bx1, p.X); by1 = Math.Max(by1, p.Y);
            };
            foreach (string h in live)
            {
                ObjectId pid;
                if (!TryHandle(db, h, out pid)) continue;
                BlockReference br = tr.GetObject(pid, OpenMode.ForRead) as BlockReference;
                if (br == null) continue;
                BedTagLaw.P p = ToLocal(br.Position.X, br.Position.Y, ang);
                grow(p);
                // Claimed plants still widen the bounds, so the box stays clear of them. They
                // never carry the leader, because another tag already counts them.
                if (!tagged.Contains(h)) pts.Add(p);
            }
            foreach (List<LandscapeSuite.Core.Lay.LayPt> l in f.Outers)
                foreach (LandscapeSuite.Core.Lay.LayPt q in l) grow(ToLocal(q.X, q.Y, ang));

            // Without an unclaimed plant there is nothing for the leader to point at, so no box is
            // placed.
            if (pts.Count == 0) return ObjectId.Null;
            // The bed's outlines in local space; the leader's anchors are the
            // unclaimed plants picked against them.
            var outers = f.Outers.Where(l => l != null && l.Count >= 2)
                .Select(l => l.Select(q => ToLocal(q.X, q.Y, ang)).ToArray()).ToList();
            BedTagLaw.Rect bounds = new BedTagLaw.Rect(bx0, by0, bx1, by1);
            var spots = BedTagLaw.EdgeAnchors(pts, outers, 0).Select(i => pts[i]).ToList();

            // Only obstacles within this margin of the bed's bounds are gathered. The margin is
            // twice the box's width plus height, plus four text heights. For example, bw = 40, bh
            // = 20 and tH = 5.5 give 120 + 22 = 142 on every side.
            BedTagLaw.Rect fence = new BedTagLaw.Rect(
                bounds.X0 - ((bw + bh) * 2 + tH * 4), bounds.Y0 - ((bw + bh) * 2 + tH * 4),
                bounds.X1 + ((bw + bh) * 2 + tH * 4), bounds.Y1 + ((bw + bh) * 2 + tH * 4));
            var hits = new List<BedTagLaw.Rect>();
            var segs = new List<BedTagLaw.Seg>();
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                if (skip != null && skip.Contains(id)) continue;
                // Objects that cannot be opened are skipped rather than failing the whole
                // placement.
                Entity e; try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.IsErased) continue;
                MLeader ox = e as MLeader;
                if (ox != null)
                {
                    // Another callout: its content's rectangle and each of its
                    // leader lines, vertex to vertex and on to its content, are
                    // in the box's way.
                    try
                    {
                        double[] w = RealTagRect(ox);
                        if (w != null)
                        {
                            BedTagLaw.Rect hr = LocalRect(w, ang);
                            if (hr.Hits(fence)) hits.Add(hr);
                        }
                        foreach (int a in ox.GetLeaderIndexes())
                            foreach (int li in ox.GetLeaderLineIndexes(a))
                            {
                                int n = ox.VerticesCount(li);
                                if (n < 1) continue;
                                Point3d prev = ox.GetVertex(li, 0);
                                // The loop runs to v == n so that the last segment joins the final
                                // vertex to the content's position. The leader's run into its
                                // content then counts as an obstacle too.
                                for (int v = 1; v <= n; v++)
                                {
                                    Point3d cur = v < n ? ox.GetVertex(li, v) : ox.BlockPosition;
                                    BedTagLaw.P L = ToLocal(prev.X, prev.Y, ang);
                                    BedTagLaw.P Q = ToLocal(cur.X, cur.Y, ang);
                                    segs.Add(new BedTagLaw.Seg(L.X, L.Y, Q.X, Q.Y));
                                    prev = cur;
                                }
                            }
                    }
                    catch { }
                    continue;
                }
                BlockReference brf = e as BlockReference;
                if (brf == null) continue;
                string defn; if (!HatchPlacer.TryReadBlockId(brf, out defn)) continue;
                // The bed's own live plants are already inside the bounds, so they are not added
                // again as obstacles.
                if (live.Contains(brf.Handle.ToString())) continue;
                // A plant block outside this bed: its dressed outline, or its
                // extents when it has none.
                double[] ow = LandscapeSuite.Annotation.BlockOutline.WorldRectIfDressed(brf, tr);
                if (ow == null)
                {
                    Extents3d ext;
                    if (!SafeExtents.TryGet(brf, out ext)) continue;
                    ow = new[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y };
                }
                BedTagLaw.Rect r = LocalRect(ow, ang);
                if (r.Hits(fence)) hits.Add(r);
            }

            BedTagLaw.Spot rd = BedTagLaw.BoxSpot(bounds, bw, bh, tH, hits, segs, spots);
            // rd.Plant indexes spots. A negative value means no anchor could take the leader, and
            // nothing is drawn.
            if (rd == null || rd.Plant < 0) return ObjectId.Null;
            clear = rd.Clear;

            // bw and bh are overwritten here with the size of the block as actually drawn.
            ObjectId labelId = DrawBoxBlock(db, tr, bed, rows, reps, tH, gap, out bw, out bh);
            BlockTableRecord ms = ModelSpace(db, tr);
            MLeader ml = new MLeader();
            ml.SetDatabaseDefaults(db);
            if (!kit.Style.IsNull) ml.MLeaderStyle = kit.Style;
            ml.ContentType = ContentType.BlockContent;
            ml.BlockContentId = labelId;
            // These properties are set where the API allows. A throw leaves the style's or
            // database default in place.
            try { ml.BlockScale = new Scale3d(1); } catch { }
            try { ml.BlockConnectionType = BlockConnectionType.ConnectExtents; } catch { }
            Point3d stem = ToWorld(spots[rd.Plant].X, spots[rd.Plant].Y, ang);
            ml.AddLeaderLine(stem);
            ml.BlockPosition = ToWorld(rd.X, rd.Y, ang);
            try { ml.BlockRotation = ang; } catch { }

            // The callout's layer follows the kind of the first row.
            string skind = rows[0].Pid;
            ObjectId lay = TagLayerId(db, tr, kit, skind);
            if (!lay.IsNull) ml.LayerId = lay;

            ms.AppendEntity(ml);
            tr.AddNewlyCreatedDBObject(ml, true);
            StampBed(ml, db, tr, new BedTagLaw.Stamp { Bed = bed, Look = BedLook.Box,
                Shown = BedTagLaw.BoxShown(rows) });
            // Cached sizes are dropped because the content block has just been redrawn and the old
            // measurements no longer hold.
            ForgetBubbleSizes();   // the block has been drawn afresh
            return ml.ObjectId;
        }

        internal static bool RewriteBox(Database db, Transaction tr, Kit kit, Ctx ctx,
            MLeader ml, BedTagLaw.Stamp s)
        {
            FillRecord f = BedRecord(db, tr, s.Bed);
            Dictionary<string, BlockReference> reps = null;
            List<BedTagLaw.BoxRow> rows = f == null ? new List<BedTagLaw.BoxRow>()
                : BoxRowsOf(db, tr, ctx, f, ClaimsFor(db, tr), out reps);
            // When nothing is left to list, the box is erased. This still counts as handled, so
            // true is returned.
            if (rows.Count == 0) { ml.Erase(); return true; }
            double bw, bh;
            ObjectId labelId = DrawBoxBlock(db, tr, s.Bed, rows, reps, kit.Th * 2.2, kit.Th, out bw, out bh);
            // The content id is assigned only when it differs, so an unchanged block is not
            // written to the callout again.
            if (ml.BlockContentId != labelId) ml.BlockContentId = labelId;
            // The stamp is refreshed so that BoxFault compares against what is now shown. Position
            // and leader are left untouched.
            StampBed(ml, db, tr, new BedTagLaw.Stamp { Bed = s.Bed, Look = BedLook.Box,
                Shown = BedTagLaw.BoxShown(rows) });
            try { ml.RecordGraphicsModified(true); } catch { }
            ForgetBubbleSizes();
            return true;
        }

        internal static TagFault BoxFault(Database db, Transaction tr, Ctx codes, ObjectId id, MLeader ml, BedTagLaw.Stamp s)
        {
            // Only bed boxes with a stamp and a code context are checked. Anything else yields no
            // fault.
            if (ml == null || s == null || !s.IsBox || codes == null) return null;
            FillRecord f = BedRecord(db, tr, s.Bed);
            Dictionary<string, BlockReference> reps;
            List<BedTagLaw.BoxRow> rows = f == null ? new List<BedTagLaw.BoxRow>()
                : BoxRowsOf(db, tr, codes, f, ClaimsFor(db, tr), out reps);
            string now = BedTagLaw.BoxShown(rows);
            // The box is stale only when the current rows render to a different Shown string. A
            // missing stamp string counts as empty.
            if (string.Equals(now, s.Shown ?? "", StringComparison.Ordinal)) return null;

            // said is the total the stamp recorded, and left is the total the bed holds now. These
            // two numbers form the fault's message.
            int said = BedTagLaw.ShownTotal(s.Shown);
            int left = 0;
            foreach (BedTagLaw.BoxRow rr in rows) left += rr.Count;
            var fault = new TagFault
            {
                TagId = id, IsCount = true, Kind = FaultMiscount, BoxFix = true, AutoHeal = true,
                N = 1, Item = "bed box", Says = "×" + said,
                Truth = rows.Count == 0 ? "no plant left in its bed" : left + " plant" + (left == 1 ? "" : "s") + " in its bed",
                CanRepair = false
            };
            fault.Say = "bed box · says ×" + said + " · "
                + (rows.Count == 0 ? "its bed has no plant left" : left + " in its bed now");
            fault.Note = "a bed's box lists the plants its bed holds (Fill an Area's or a bed drawn as plants' own record), less the plants another tag counts; it is redrawn from the bed, where it stands and its leader kept";
            try { fault.TagHandle = ml.Handle.ToString(); } catch { fault.TagHandle = ""; }
            // A callout without a readable position gives a fault with no point.
            try { Point3d p = ml.BlockPosition; fault.HasPoint = true; fault.X = p.X; fault.Y = p.Y; } catch { }
            return fault;
        }

        // Every tag of a bed: its boxes, the other callouts stamped with the
        // bed, and the unstamped callouts whose owner plant lies in the bed.
        internal static void BedTagsOf(Database db, Transaction tr, string bed, out List<ObjectId> boxes,
            out List<ObjectId> leaders, out List<ObjectId> own)
        {
            boxes = new List<ObjectId>();
            leaders = new List<ObjectId>();
            own = new List<ObjectId>();
            FillRecord f = BedRecord(db, tr, bed);
            // Plant handles are matched without regard to case, while bed names are matched
            // ordinally below.
            var fromBed = new HashSet<string>(f == null ? (IEnumerable<string>)new string[0]
                : BedAlive(db, tr, f).Select(kv => kv.Key), StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                if (!IsMLeaderId(id)) continue;
                MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                if (ml == null || ml.IsErased) continue;
                BedTagLaw.Stamp s = ReadBedStamp(ml);
                if (s.IsBed)
                {
                    if (string.Equals(s.Bed, bed, StringComparison.Ordinal))
                    { if (s.IsBox) boxes.Add(id); else leaders.Add(id); }
                    continue;
                }
                // An unstamped callout, not an area tag and not over several
                // plants: the bed's own when its owner plant is in the bed.
                string t, shown;
                if (!ReadCallout(ml, out t, out shown) || IsAreaTag(ml)) continue;
                // Callouts that list several plants belong to no single owner, so they are left
                // out.
                if (ReadTagMembers(ml).Count > 0) continue;
                string oh = null;
                try { oh = BlockTagPlacer.OwnerHandle(ml); } catch { oh = null; }
                // An unstamped callout belongs to the bed only through its owner plant being among
                // the bed's live plants.
                if (!string.IsNullOrEmpty(oh) && fromBed.Contains(oh)) own.Add(id);
            }
        }

        internal static string BedOfTag(Database db, Transaction tr, MLeader ml, Dictionary<string, string> bedOf)
        {
            BedTagLaw.Stamp s = ReadBedStamp(ml);
            if (s.IsBed) return s.Bed;
            string oh = null;
            try { oh = BlockTagPlacer.OwnerHandle(ml); } catch { oh = null; }
            string bed;
            // The result is null when the tag has no stamp, no owner, or an owner outside bedOf.
            return string.IsNullOrEmpty(oh) || bedOf == null || !bedOf.TryGetValue(oh, out bed) ? null : bed;
        }

        // After plants are copied, the bed records follow them: each plant a
        // record names that the copy map maps to a live object is swapped for
        // that object, and the record is written afresh. Returns how many
        // plants were swapped.
        internal static int BedRecordsFollow(Database db, Transaction tr, Dictionary<string, string> oldToNew)
        {
            if (db == null || tr == null || oldToNew == null || oldToNew.Count == 0) return 0;
            int changed = 0;
            try
            {
                foreach (FillRecord f in FillRecord.All(db, tr))
                {
                    bool any = false;
                    for (int i = 0; i < f.Plants.Count; i++)
                    {
                        string h;
                        try { h = f.Plants[i].Handle.ToString(); } catch { continue; }
                        string to;
                        ObjectId nid;
                        // A plant is swapped only when the map names a new handle that resolves to
                        // a non-null object. Unmapped plants keep their entry.
                        if (!oldToNew.TryGetValue(h, out to) || !TryHandle(db, to, out nid) || nid.IsNull) continue;
                        f.Plants[i] = nid;
                        any = true;
                        changed++;
                    }
                    if (!any) continue;
                    // The record is removed and written again under the same name, so the new
                    // plant list replaces the old one.
                    FillRecord.Remove(db, tr, f.Name);
                    f.Write(db, tr);
                }
            }
            catch (Exception e) { Core.Fault.Note("CalloutPlacer.BedRecordsFollow", e); }
            return changed;
        }

        // The menu's "Check for a clash": every tag in the drawing judged
        // against the spacing rules, shown, and summed up in one line.
        public static string CheckForClash(Document doc)
        {
            // Both caches are cleared so that the check measures the drawing as it stands now.
            ForgetBubbleSizes();   // the drawing is re-read
            ForgetSpacingQuads();
            SpacingRead rd = JudgeSpacing(doc, null, true);
            ShowSpacing(doc, rd);
            return TagSpacing.CheckLine(rd.Verdict);
        }

        // Judge the drawing's tags against its spacing rules. With `measure`
        // the tags are measured as they are read; with `focus` the given tags
        // are measured first and only they are judged, against all the others.
        internal static SpacingRead JudgeSpacing(Document doc, ICollection<ObjectId> focus, bool measure)
        {
            SpacingRead rd;
            // With a focus, only those tags are measured first. The read that follows then does no
            // measuring of its own.
            if (measure && focus != null)
            {
                MeasureForSpacing(doc, focus);
                rd = ReadSpacing(doc, false);
            }
            else rd = ReadSpacing(doc, measure);
            HashSet<int> fidx = null;
            if (focus != null)
            {
                var fset = new HashSet<ObjectId>(focus);
                fidx = new HashSet<int>();
                // fidx holds positions in rd.Ids, the same order as rd.Tags, which is what Judge
                // expects.
                for (int i = 0; i < rd.Ids.Count; i++)
                    if (fset.Contains(rd.Ids[i])) fidx.Add(i);
            }
            // If judging throws, the fault is noted and the read is returned with whatever verdict
            // it already had.
            try { rd.Verdict = TagSpacing.Judge(rd.Tags, rd.Rules, fidx); }
            catch (Exception e) { Core.Fault.Note("CalloutPlacer.JudgeSpacing", e); }
            return rd;
        }

        // The coordinate-plan run's tags judged under its spacing rules: only
        // the tags that have a drawing object and no room of their own are
        // judged, each against all of the run's tags. When there is none, the
        // verdict is that of no tags and the read is left empty.
        internal static SpacingRead JudgeCoordTags(TidyInput inp, IList<TidyTag> laid,
            IDictionary<string, ObjectId> idOf)
        {
            var rd = new SpacingRead();
            if (inp == null || laid == null || idOf == null) return rd;
            try
            {
                TagSpacing.Rules rules;
                List<string> names;
                List<TagSpacing.Tag> traw = Core.SetOut.CoordPlan.SpacingTags(inp, laid, out rules, out names);
                var fidx = new HashSet<int>();
                for (int i = 0; i < traw.Count; i++)
                {
                    ObjectId oid = ObjectId.Null;
                    // A tag without a name, or with a name not in idOf, keeps a null id and is
                    // never judged.
                    if (names[i] != null) idOf.TryGetValue(names[i], out oid);
                    rd.Tags.Add(traw[i]);
                    rd.Ids.Add(oid);
                    // Only tags with a drawing object and no room of their own are judged. All
                    // tags stay in rd.Tags as the background they are judged against.
                    if (!oid.IsNull && traw[i].NoRoom) fidx.Add(i);
                }
                rd.Rules = rules;
                // With nothing to judge, the verdict is that of an empty tag list rather than one
                // over all tags.
                rd.Verdict = fidx.Count == 0
                    ? TagSpacing.Judge(new List<TagSpacing.Tag>(), rd.Rules, null)
                    : TagSpacing.Judge(rd.Tags, rd.Rules, fidx);
                // The read is emptied so that callers see no tags when none was judged.
                if (fidx.Count == 0) { rd.Tags.Clear(); rd.Ids.Clear(); }
            }
            catch (Exception e) { Core.Fault.Note("CalloutPlacer.JudgeCoordTags", e); }
            return rd;
        }
    }
}
