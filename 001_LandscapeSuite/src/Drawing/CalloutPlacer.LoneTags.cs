/*
 * Audits the callout multileaders in model space and the group lines around them, turning each
 * problem into a TagFault for the health report. CheckLoneTags first gathers group evidence: the
 * tag handles that spines record, and every spine and wire vertex. It then walks every MLeader and
 * sends it down one of four paths: bed boxes go to BoxFault, tags with a member list are checked
 * against those members, count tags with no group are reported, and all other tags have their code
 * and quantity compared with the project's values. FromSuspect and NameTheAct turn suspects from
 * the reconcile pass into faults that carry repair advice. CheckClump and OrphanWire judge clump
 * wires from the wire side, and TagHeights measures drawn tag heights. All reads use the caller's
 * transaction, except TagHeights, which opens its own transaction under a read lock.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using LandscapeSuite.Core;
using LandscapeSuite.Annotation;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        // Every callout in model space that is not a bed box: a tag with a member list is checked
        // against its members, a count tag whose group line is gone is reported, and the rest are
        // compared with the code and quantity the project decided.
        private static void CheckLoneTags(Database db, Transaction tr, GroupEvidence ev, TagHealth h)
        {
            // Spine tag handles are compared ignoring case. Any tag whose arrow lands on one of
            // the collected vertices will later count as grouped.
            var groupTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var vertices = new List<Point3d>();
            foreach (ObjectId spineId in ev.Spines)
            {
                try
                {
                    var spine = tr.GetObject(spineId, OpenMode.ForRead) as Polyline;
                    if (spine == null) continue;
                    string tagHandle; List<string> spineMembers;
                    // A spine adds to groupTags only when ReadGroup succeeds and names a non-empty
                    // handle, but its vertices are collected in every case.
                    if (ReadGroup(spine, out tagHandle, out spineMembers) && !string.IsNullOrEmpty(tagHandle))
                        groupTags.Add(tagHandle);
                    for (int i = 0; i < spine.NumberOfVertices; i++) vertices.Add(spine.GetPoint3dAt(i));
                }
                catch { }
            }
            foreach (ObjectId wireId in ev.Wires)
            {
                try
                {
                    var wire = tr.GetObject(wireId, OpenMode.ForRead) as Polyline;
                    if (wire == null) continue;
                    for (int i = 0; i < wire.NumberOfVertices; i++) vertices.Add(wire.GetPoint3dAt(i));
                }
                catch { }
            }

            Ctx ctx = null;
            // If LoadCtx fails, ctx stays null. That only switches off the code-rewrite comparison
            // further down; every other check still runs.
            try { ctx = LoadCtx(false); } catch { }

            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                MLeader ml;
                // Ids that cannot be opened, or that are not multileaders, are passed over
                // silently.
                try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; } catch { continue; }
                if (ml == null || ml.IsErased) continue;

                BedTagLaw.Stamp stamp = null;
                try { stamp = ReadBedStamp(ml); } catch { stamp = null; }
                // Bed boxes are judged only by BoxFault and never reach the callout branches. An
                // exception in BoxFault is noted, and the loop moves on to the next entity.
                if (stamp != null && stamp.IsBox)
                {
                    try
                    {
                        TagFault boxFault = BoxFault(db, tr, ctx, id, ml, stamp);
                        if (boxFault != null) AddCapped(h, boxFault);
                    }
                    catch (System.Exception ex) { Fault.Note("CalloutPlacer.CheckLoneTags — a bed box", ex); }
                    continue;
                }

                string pid, name;
                // A multileader that ReadCallout does not recognise is not audited at all.
                if (!ReadCallout(ml, out pid, out name)) continue;

                bool isHatchTag = false;
                try { isHatchTag = ml.GetXDataForApplication("LSUITE_HTAG") != null; } catch { }
                Point3d? arrow = ReadCalloutArrow(ml);
                bool onVertex = false;
                if (arrow.HasValue)
                {
                    // The match is tested per axis, so it accepts any vertex inside a square of
                    // half-width Tol around the arrow, not a circle.
                    foreach (Point3d v in vertices)
                    {
                        if (Math.Abs(arrow.Value.X - v.X) < Tol && Math.Abs(arrow.Value.Y - v.Y) < Tol)
                        {
                            onVertex = true;
                            break;
                        }
                    }
                }
                string handle = null;
                try { handle = ml.Handle.ToString(); } catch { }
                // && binds tighter than ||, so this reads as onVertex, or a known handle that some
                // spine names.
                bool grouped = onVertex || handle != null && groupTags.Contains(handle);
                string qtyAttr = null;
                try { qtyAttr = ReadQtyAttr(ml, tr); } catch { }
                string calloutQty = ReadCalloutQty(ml);
                List<string> members = ReadTagMembers(ml);

                // Exactly one of three branches runs: tags with a member list, count tags left
                // with no group, and every other tag.
                if (members.Count > 0)
                {
                    var present = new List<string>();
                    var presentAt = new List<Point3d>();
                    foreach (string member in members)
                    {
                        // Members that MemberPos cannot locate drop out. present and presentAt
                        // stay index-aligned for the members that were found.
                        Point3d? at = MemberPos(db, tr, member);
                        if (at.HasValue) { present.Add(member); presentAt.Add(at.Value); }
                    }
                    int said;
                    // The stated count comes from the quantity attribute first, then from the
                    // callout quantity. -1 can never equal present.Count, so an unreadable count
                    // always makes the tag not whole.
                    if (!ParseCount(qtyAttr, out said) && !ParseCount(calloutQty, out said)) said = -1;
                    bool pictured = IsBedTag(ml) || WirePicturesIt(db, tr, id, presentAt);
                    bool whole = present.Count == members.Count && said == present.Count;
                    // Take 3 members recorded, 3 present and "×3" stated: the tag is whole and is
                    // skipped if its line pictures it, if only the wire's style is stale, or if it
                    // has no wire. With 4 recorded and 3 present, it falls through as a miscount.
                    if (whole && (pictured || WireOnlyStyleStale(db, tr, id, presentAt) || WireCountFor(db, tr, id) == 0))
                        continue;

                    // Whether the clump may heal itself depends on AuditRules and the present and
                    // recorded counts. ClumpFix carries the same answer.
                    bool heal = AuditRules.MayAutoHealClump(false, present.Count, members.Count);
                    var cf = new TagFault
                    {
                        TagId = id, IsCount = true, IsClump = true, N = 1,
                        Kind = whole ? FaultFollow : FaultMiscount,
                        AutoHeal = heal, ClumpFix = heal
                    };
                    // Item falls back from name to pid to the code attribute, and finally to an
                    // empty string.
                    cf.Item = !string.IsNullOrEmpty(name) ? name
                        : !string.IsNullOrEmpty(pid) ? pid : ReadCodeAttr(ml, tr) ?? "";
                    // Says reads "×4" when a count parsed; otherwise it shows the raw attribute,
                    // or "?" when that is null.
                    cf.Says = said >= 0 ? "×" + said : qtyAttr ?? "?";
                    // Example: 1 present gives "1 plant in its group", and 2 gives "2 plants in
                    // its group".
                    cf.Truth = present.Count + " plant" + (present.Count == 1 ? "" : "s") + " in its group";
                    cf.CanRepair = false;
                    cf.Say = whole
                        ? "clump · its line no longer pictures its members"
                        : "clump · says " + cf.Says + " · " + present.Count + " present";
                    cf.Note = "the clump is the list of members this tag carries — " + members.Count
                        + " recorded, " + present.Count + " still in the drawing. The line is only its"
                        + " picture and is redrawn from them; deleting the TAG is what dissolves a clump";
                    cf.TagHandle = handle ?? "";
                    // In this branch the point comes only from the arrow; there is no TagFacts
                    // fallback as in the other branches.
                    if (arrow.HasValue) { cf.HasPoint = true; cf.X = arrow.Value.X; cf.Y = arrow.Value.Y; }
                    AddCapped(h, cf);
                }
                else if (GrouplessCountTag(ml, tr, groupTags, vertices))
                {
                    var lf = new TagFault
                    {
                        TagId = id, IsCount = true, Kind = FaultLineGone,
                        Item = name ?? pid ?? "", N = 1, AutoHeal = true, GroupGone = true
                    };
                    // ?? binds tighter than ?:, so an empty quantity attribute falls to
                    // calloutQty, and then to "?" when that is null.
                    lf.Says = !string.IsNullOrEmpty(qtyAttr) ? qtyAttr : calloutQty ?? "?";
                    lf.Truth = "its group line is gone";
                    lf.CanRepair = false;
                    lf.Say = "×" + lf.Says + " count tag — the line that made it a group is gone";
                    lf.Note = "no spine names this tag and no group line's vertex sits under its arrow — the"
                        + " wire IS the group, so this number has no members. The line is redrawn from the"
                        + " members the tag records when it can be; otherwise delete the tag yourself, or"
                        + " re-tag the plants";
                    lf.TagHandle = handle ?? "";
                    // When the arrow cannot be read, the tag's point from TagFacts is used
                    // instead, if it has one.
                    if (arrow.HasValue) { lf.HasPoint = true; lf.X = arrow.Value.X; lf.Y = arrow.Value.Y; }
                    else
                    {
                        string th; bool hp; Point3d cp;
                        TagFacts(tr, id, out th, out hp, out cp);
                        if (hp) { lf.HasPoint = true; lf.X = cp.X; lf.Y = cp.Y; }
                    }
                    AddCapped(h, lf);
                }
                else
                {
                    // Grouped and count tags skip the quantity check, because their number belongs
                    // to the group; the code check below still applies to them.
                    bool counted = grouped || IsCountTag(ml);
                    string healCode = null;
                    string healQty = null;
                    string code = null;
                    try { code = ReadCodeAttr(ml, tr); } catch { }
                    // A code rewrite is proposed only when the project context loaded and the tag
                    // carries a code. The comparison is ordinal, so a change of letter case alone
                    // counts as a difference.
                    if (ctx != null && !string.IsNullOrEmpty(code))
                    {
                        string vslug = ReadCalloutVSlug(ml);
                        string rewrite = null;
                        try { rewrite = CodeForRewrite(ctx, pid, name, vslug, code); } catch { }
                        if (!string.IsNullOrEmpty(rewrite) && !string.Equals(rewrite, code, StringComparison.Ordinal))
                            healCode = rewrite;
                    }
                    // Only tags that are not counted and that print a quantity get their quantity
                    // checked. The expected value starts out as the callout's recorded quantity.
                    if (!counted && !string.IsNullOrEmpty(qtyAttr))
                    {
                        string truth = calloutQty;
                        if (isHatchTag)
                        {
                            // A hatch that cannot report its area ends this tag with a can't-tell
                            // fault. Any code rewrite worked out above is dropped for it.
                            if (BadHatchOf(db, tr, ml))
                            {
                                var bf = new TagFault
                                {
                                    TagId = id, Kind = FaultCantTell, IsArea = true, N = 1,
                                    Item = name ?? pid ?? "", Says = qtyAttr ?? "", Truth = "an ESTIMATE",
                                    Say = "its hatch cannot state its own area — the quantity is an estimate",
                                    Note = "the hatch this tag names reports no area (h.Area fails; the Properties"
                                        + " palette shows no Area row). Every number derived from it — this tag, its"
                                        + " schedule row, its BOQ line — is an estimate off sampled boundary loops."
                                        + " Re-create the hatch and every surface agrees exactly; until then the suite"
                                        + " leaves its numbers alone",
                                    CanRepair = false, BadHatch = true
                                };
                                bf.TagHandle = handle ?? "";
                                string th; bool hp; Point3d cp;
                                TagFacts(tr, id, out th, out hp, out cp);
                                if (hp) { bf.HasPoint = true; bf.X = cp.X; bf.Y = cp.Y; }
                                AddCapped(h, bf);
                                continue;
                            }
                            // A measured hatch area replaces the recorded quantity as the value to
                            // compare against, whenever it is non-empty.
                            string measured = MeasuredAreaQty(db, tr, ml);
                            if (!string.IsNullOrEmpty(measured)) truth = measured;
                        }
                        else if (string.IsNullOrEmpty(truth) && !string.IsNullOrEmpty(BlockTagPlacer.OwnerHandle(ml)))
                        {
                            truth = "1";
                        }
                        // SameQty decides equality, so a value that differs only in how it is
                        // written can still pass.
                        if (!string.IsNullOrEmpty(truth) && !SameQty(qtyAttr, truth)) healQty = truth;
                    }
                    // A code change and a quantity change are reported together as one text fault
                    // that carries both heal values.
                    if (healCode != null || healQty != null)
                    {
                        var tf = new TagFault
                        {
                            TagId = id, Kind = FaultText, Item = name ?? pid ?? "", N = 1, IsArea = isHatchTag,
                            AutoHeal = true, TextHeal = true, HealCode = healCode, HealQty = healQty,
                            CanRepair = false
                        };
                        var parts = new List<string>();
                        if (healCode != null) parts.Add("code \"" + code + "\" → \"" + healCode + "\"");
                        if (healQty != null) parts.Add("quantity " + qtyAttr + " → " + healQty);
                        // Says shows the old code whenever the code changes, and the printed
                        // quantity only when the quantity alone differs.
                        tf.Says = healCode != null ? code : qtyAttr;
                        // The specific print-versus-record wording is used only for a
                        // quantity-only change. Any code change gets the general wording.
                        if (healQty != null && healCode == null)
                            tf.Truth = isHatchTag
                                ? "the tag prints " + qtyAttr + "; the hatch measures " + healQty
                                : "the tag prints " + qtyAttr + "; its record says " + healQty;
                        else
                            tf.Truth = "the tag's text differs from what the project decided";
                        tf.Say = "text differs · " + string.Join(" · ", parts.ToArray());
                        tf.Note = "the code comes from the project map and a tag's quantity from its own record"
                            + " — every writer in the suite updates the bubble and the record together, so a"
                            + " difference is a hand edit. It is put back, so the drawing and the schedule"
                            + " cannot disagree";
                        tf.TagHandle = handle ?? "";
                        string th; bool hp; Point3d cp;
                        TagFacts(tr, id, out th, out hp, out cp);
                        if (hp) { tf.HasPoint = true; tf.X = cp.X; tf.Y = cp.Y; }
                        AddCapped(h, tf);
                    }
                }
            }
        }

        // A suspect tag from the reconcile pass turned into a fault the audit can list.
        private static TagFault FromSuspect(Transaction tr, SuspectTag s)
        {
            // Identity and position are copied from the suspect. TagFacts always supplies the
            // handle, but its point is used only when the suspect recorded none.
            var f = new TagFault
            {
                TagId = s.TagId, IsArea = s.IsArea, IsCount = s.IsCount, Item = s.TagName ?? "",
                Note = s.Note ?? "", HasPoint = s.HasPoint, X = s.X, Y = s.Y
            };
            foreach (ObjectId on in s.OnIds) f.OnIds.Add(on);
            string th; bool hp; Point3d cp;
            TagFacts(tr, s.TagId, out th, out hp, out cp);
            f.TagHandle = th;
            if (!f.HasPoint && hp) { f.HasPoint = true; f.X = cp.X; f.Y = cp.Y; }

            // The worn text falls back to the tag name, then to "a tag". A missing target name
            // reads "a different item".
            string worn = !string.IsNullOrEmpty(s.Worn) ? s.Worn
                : !string.IsNullOrEmpty(s.TagName) ? s.TagName : "a tag";
            string onName = string.IsNullOrEmpty(s.OnName) ? "a different item" : s.OnName;
            f.Says = worn;

            // The branch is chosen by s.Why. "mismatch" starts out as a hand-correction fault with
            // its own kind string.
            if (s.Why == "mismatch")
            {
                f.Kind = "mismatch";
                f.Truth = "sits on " + onName;
                f.Say = "says " + worn + " · sits on " + onName;
                f.RepairSays = "nothing in the suite can put this right by itself — the tag or the block under it has to be corrected by hand";
                // Only a mismatch found by handle, with the target pid known, is upgraded to an
                // item fault that can heal itself and that re-stamps item and code from the
                // target.
                if (s.ByHandle && !string.IsNullOrEmpty(s.OnPid))
                {
                    f.Kind = FaultItem;
                    f.AutoHeal = true;
                    f.ItemFix = true;
                    f.FixPid = s.OnPid;
                    f.FixName = s.OnName;
                    f.CanRepair = true;
                    f.RepairSays = "the tag names this by handle — it follows: item and code re-stamped, quantity and position kept";
                }
            }
            else if (s.Why == SusAdrift)
            {
                f.Truth = "its arrow has left " + onName;
                f.Say = "says " + worn + " · its arrow is no longer on " + onName;
                // Drift faults heal themselves but leave CanRepair at the TagFault default.
                f.AutoHeal = true;
                f.DriftFix = true;
                f.Kind = FaultDrift;
            }
            else if (s.Why == "relink")
            {
                f.Kind = "relink";
                f.Truth = "its plant was rebuilt; the leader ends on " + onName;
                f.Say = "says " + worn + " · names a plant that was rebuilt · its leader ends on " + onName;
                f.AutoHeal = true;
                f.RelinkFix = true;
                f.CanRepair = true;
                // The relink target's handle and position are carried through so the heal can
                // re-point the tag's link and record.
                f.RelinkHandle = s.RelinkHandle;
                f.RelinkX = s.RelinkX;
                f.RelinkY = s.RelinkY;
                f.RepairSays = "the tag follows the plant its leader ends on — its link and its record, nothing moves";
            }
            else if (s.Why == SusUnresolvable)
            {
                // Unresolvable count tags are can't-tell faults, and the rest are orphans.
                // TargetGone is set only for orphans.
                f.Kind = s.IsCount ? FaultCantTell : FaultOrphan;
                f.Truth = s.IsCount ? "could not be told" : "nothing of ours is under it";
                f.Say = "says " + worn + " · " + f.Truth;
                f.TargetGone = !s.IsCount && s.TargetGone;
            }
            else if (s.Why == SusAmbiguous)
            {
                f.Kind = FaultCantTell;
                f.Truth = "two or more instances sit at this point";
                f.Say = "says " + worn + " · " + f.Truth;
            }
            else
            {
                // Any reason not matched above becomes can't-tell, with the raw reason in
                // parentheses, or "?" when it is null.
                f.Kind = FaultCantTell;
                f.Truth = "could not be told";
                f.Say = "says " + worn + " · could not be told (" + (s.Why ?? "?") + ")";
            }
            // Only orphans get NameTheAct's repair advice.
            if (f.Kind == FaultOrphan) NameTheAct(f, s);
            return f;
        }

        // Which act, if any, puts an orphaned tag right.
        private static void NameTheAct(TagFault f, SuspectTag s)
        {
            // The order of the checks matters: a count tag gets the re-total advice even if it is
            // also an area tag or has no point.
            if (s.IsCount)
            {
                f.Repair = "Retotal";
                f.CanRepair = false;
                f.RepairSays = "the restyle deliberately leaves count tags alone — the group owns this one. The group re-total (the Group Re-Totals rule, or Health's Fix) is the act that speaks for it";
                return;
            }
            if (s.IsArea)
            {
                // The area and no-point cases leave Repair as it was and only mark the fault as
                // not repairable.
                f.CanRepair = false;
                f.RepairSays = "the restyle deliberately leaves AREA tags alone (their arrow sits inside the area, so the nudge misread every one of them) — re-run ▨ Tag all hatches, or drag it back";
                return;
            }
            if (!s.HasPoint)
            {
                f.CanRepair = false;
                f.RepairSays = "the restyle cannot reach it: it reconciles against the arrow point a tag recorded, and this one recorded none";
                return;
            }
            // Only a non-count, non-area orphan with a recorded point is sent to RestyleAll.
            f.Repair = "RestyleAll";
            f.CanRepair = true;
            f.RepairSays = "⚙ Tag preferences → Save (it restyles every tag) puts a tag back on its instance when one is within the move radius — and LEAVES it where it is when nothing is; Project Health's Remove Them asks, then erases it";
        }

        // The drawn height of each faulted tag, by its id.
        private static Dictionary<ObjectId, double> TagHeights(Document doc, List<TagFault> faults)
        {
            var heights = new Dictionary<ObjectId, double>();
            // Null inputs give an empty map, and so does a failure before any tag is read.
            if (doc == null || faults == null) return heights;
            try
            {
                // The reads run under the document's read lock, in a transaction of their own that
                // is committed after reading.
                using (UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (TagFault f in faults)
                    {
                        // Null faults, null ids and ids already measured are skipped, so a tag
                        // listed by several faults is measured only once.
                        if (f == null || f.TagId.IsNull || heights.ContainsKey(f.TagId)) continue;
                        try
                        {
                            var ml = tr.GetObject(f.TagId, OpenMode.ForRead) as MLeader;
                            if (ml == null || ml.IsErased) continue;
                            double[] rect = RealTagRect(ml);
                            if (rect == null || rect.Length < 4) continue;
                            // The height is the fourth value of RealTagRect minus the second; for
                            // example, 2 and 4.5 give 2.5. Non-positive or unreadable heights
                            // leave the tag out of the map.
                            double height = rect[3] - rect[1];
                            if (height > 0) heights[f.TagId] = height;
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.TagHeights", ex); }
            return heights;
        }

        /// <summary>
        /// Reports a clump wire whose ×N bubble is gone, naming the item by the first vertex that
        /// has an instance on it.
        /// </summary>
        private static CalloutPlacer.TagFault OrphanWire(Database db, Transaction tr,
            ObjectId wireId, List<InstAt> insts)
        {
            Polyline pl = null;
            try { pl = tr.GetObject(wireId, OpenMode.ForRead) as Polyline; } catch { }
            // An unreadable or erased wire, or one with fewer than two vertices, yields no fault.
            if (pl == null || pl.IsErased) return null;
            var pts = new List<Point3d>();
            try { for (int i = 0; i < pl.NumberOfVertices; i++) pts.Add(pl.GetPoint3dAt(i)); }
            catch { return null; }
            if (pts.Count < 2) return null;
            // a bubble under a vertex means the clump still has its tag: only a clump whose
            // BUBBLE was erased is reported here.
            ObjectId bubbleId;
            if (FindClumpBubble(db, tr, pts, out bubbleId, pl) != null) return null;
            string item = null;
            if (insts != null)
            {
                // Vertices are scanned in wire order, and the first instance within Tol on both
                // axes names the item, preferring its name over its pid.
                foreach (Point3d p in pts)
                {
                    foreach (InstAt inst in insts)
                    {
                        if (Math.Abs(inst.P.X - p.X) >= Tol) continue;
                        if (Math.Abs(inst.P.Y - p.Y) >= Tol) continue;
                        item = !string.IsNullOrEmpty(inst.Name) ? inst.Name : inst.Pid;
                        break;
                    }
                    if (item != null) break;
                }
            }
            // The fault is placed at the wire's first vertex, and its TagHandle is the wire's own
            // handle, because no tag remains.
            var f = new TagFault
            {
                SpineId = wireId, IsCount = true, IsClump = true, N = 1,
                Kind = FaultWireOrphan, Item = item ?? "",
                Says = "a group line",
                Truth = "no tag of its own",
                Say = "group line · through " + pts.Count + " points · no tag of its own",
                Note = "a clump's line whose own ×N tag is gone — the plants on it read as untagged",
                CanRepair = false, HasPoint = true, X = pts[0].X, Y = pts[0].Y
            };
            try { f.TagHandle = pl.Handle.ToString(); } catch { }
            f.OnIds.Add(wireId);
            return f;
        }

        // One clump wire against its ×N tag: counts the wire's vertices that still carry a plant;
        // when the missing members moved nearby it reports a follow, otherwise a miscount.
        private static CalloutPlacer.TagFault CheckClump(Database db, Transaction tr,
            ObjectId wireId, InstGrid grid, List<InstAt> insts, double moveR)
        {
            Polyline pl = null;
            try { pl = tr.GetObject(wireId, OpenMode.ForRead) as Polyline; } catch { }
            if (pl == null || pl.IsErased) return null;
            var pts = new List<Point3d>();
            try { for (int i = 0; i < pl.NumberOfVertices; i++) pts.Add(pl.GetPoint3dAt(i)); }
            catch { return null; }
            if (pts.Count < 2) return null;

            ObjectId bubbleId;
            MLeader od = FindClumpBubble(db, tr, pts, out bubbleId, pl);
            if (od == null) return null;               // a plain operator line, not ours
            if (ReadTagMembers(od).Count > 0) return null; // a tag with a member list is checked by the lone-tag audit

            string qty = null;
            try { qty = ReadQtyAttr(od, tr); } catch { }
            int n;
            // The stated count is read from the quantity attribute, then from the callout
            // quantity. If neither parses, the wire is not judged.
            if (!ParseCount(qty, out n) && !ParseCount(ReadCalloutQty(od), out n)) return null;

            // Without an instance grid there is nothing to count against, so no fault is raised.
            HashSet<long> cells = grid == null ? null : grid.Cells;
            if (cells == null) return null;
            int present = 0;
            // Each vertex whose grid cell holds an instance counts once, so a repeated vertex is
            // counted each time it appears. For example, "×5" with 4 hits goes on to be checked.
            foreach (Point3d p in pts) { if (CellHit(cells, p)) present++; }
            if (present == n) return null;

            // drift-follow: the number is right but a member stepped off, so the wire still runs
            // through where it used to stand.
            string item;
            // Drift is considered only when the tag claims more than are present. ReadCallout
            // overwrites qty with its first output, and that value is then passed to
            // FreeCandidate.
            if (n > present && insts != null && ReadCallout(od, out qty, out item) && !string.IsNullOrEmpty(qty))
            {
                int free = 0;
                foreach (Point3d p in pts)
                {
                    if (CellHit(cells, p)) continue;
                    // Each empty vertex that has a free candidate instance within moveR counts as
                    // a member that moved.
                    if (FreeCandidate(insts, qty, p, moveR, pts).HasValue) free++;
                }
                // Example: with ×5 stated and 3 present, 2 free candidates give a follow fault.
                // With only 1, the counts don't add up and the wire falls through to a miscount.
                if (free > 0 && present + free == n)
                {
                    var f = new TagFault
                    {
                        TagId = bubbleId, SpineId = wireId, IsCount = true, IsClump = true, N = 1,
                        Kind = FaultFollow, AutoHeal = true, WireDrift = true, Says = "×" + n,
                        Truth = "a member moved",
                        Say = "clump · a member moved — its line follows",
                        Note = "the ×" + n + " is right; " + free + " member(s) moved and the"
                            + " line still runs through where they used to stand",
                        CanRepair = false
                    };
                    string th; bool hp; Point3d cp;
                    TagFacts(tr, bubbleId, out th, out hp, out cp);
                    f.TagHandle = th;
                    if (hp) { f.HasPoint = true; f.X = cp.X; f.Y = cp.Y; }
                    else { f.HasPoint = true; f.X = pts[0].X; f.Y = pts[0].Y; }
                    f.OnIds.Add(wireId);
                    return f;
                }
            }

            // Every remaining mismatch is a miscount, including more plants present than the tag
            // states.
            var fm = new TagFault
            {
                TagId = bubbleId, SpineId = wireId, IsCount = true, N = 1,
                Kind = FaultMiscount, Says = "×" + n, Truth = present + " present"
            };
            string h2; bool h3; Point3d p2;
            TagFacts(tr, bubbleId, out h2, out h3, out p2);
            fm.TagHandle = h2;
            // If the bubble has no readable point, the fault is placed at the wire's first vertex.
            if (h3) { fm.HasPoint = true; fm.X = p2.X; fm.Y = p2.Y; }
            else { fm.HasPoint = true; fm.X = pts[0].X; fm.Y = pts[0].Y; }
            fm.OnIds.Add(wireId);
            fm.Say = "clump · says ×" + n + " · " + present + " present";
            fm.Note = "this is an automatic clump (🏷 Tag all made it), so its members are the"
                + " points its wire is threaded through — " + pts.Count + " of them, " + present
                + " still with a plant on them";
            fm.CanRepair = false;
            fm.Repair = "";
            fm.AutoHeal = true;          // a settle recounts it in place
            fm.IsClump = true;
            fm.RepairSays = "a clump has no handle list to re-total by hand — the settle heals it"
                + " from its wire, or Tag All rebuilds the clump from the plants that are actually there";
            return fm;
        }

        /// <summary>
        /// True when any string value (type code 1000) in the suite's xdata equals CLUMPWIRE,
        /// ignoring case. A missing record or a read error gives false.
        /// </summary>
        internal static bool IsClumpWire(Entity ent)
        {
            try
            {
                var rb = ent.GetXDataForApplication(BlockTagPlacer.AppName);
                if (rb == null) return false;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != 1000) continue;
                    if ("CLUMPWIRE".Equals(tv.Value as string, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }
    }
}
