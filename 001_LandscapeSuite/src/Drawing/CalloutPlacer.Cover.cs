/*
 * Counts, for each item key, how the plants placed in model space are covered by callouts and area
 * tags. One pass over model space sorts entities into tags, count spines, clump wires and
 * placements, and builds claim sets from them. Each placement then lands in exactly one bucket,
 * tried in a fixed order: frozen, overlay, group, area, direct, or missed. When a suspect list is
 * given, a final pass over the tags reports those whose target is gone, names another item, or has
 * drifted from their arrow. Instances and tag arrows are compared by grid cell keys at a pitch of
 * Tol, not by exact points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    // The coverage read: every placement in model space judged against the tags that claim it,
    // per item key, with the tags that look wrong and the group evidence gathered on the way.
    public static partial class CalloutPlacer
    {
        /// <summary>The cells the instances stand in (at a pitch of Tol).</summary>
        private static HashSet<long> BuildCells(List<InstAt> insts)
        {
            var s = new HashSet<long>();
            // A null list gives an empty set, so every CellHit against it fails. Points that share
            // a cell collapse into one key.
            if (insts != null) foreach (InstAt r in insts) s.Add(CellKey(r.P.X, r.P.Y));
            return s;
        }

        /// <summary>The nearest instance of the item within reach of p that none of the line's
        /// other points already stands on; null when there is none.</summary>
        private static Point3d? FreeCandidate(List<InstAt> insts, string pid, Point3d p, double reach, List<Point3d> taken)
        {
            // Writing !(reach > 0) instead of reach <= 0 also rejects a NaN reach.
            if (insts == null || string.IsNullOrEmpty(pid) || !(reach > 0)) return null;
            // The line's own points become cells, so an instance in the same cell as any of them
            // counts as already taken.
            var used = BuildCells(taken == null ? null : taken.Select(t => new InstAt { P = t }).ToList());
            Point3d? best = null; double bestD = double.MaxValue;
            foreach (InstAt r in insts)
            {
                if (!string.Equals(r.Pid, pid, StringComparison.OrdinalIgnoreCase)) continue;
                if (CellHit(used, r.P)) continue;
                double d = new Point2d(r.P.X, r.P.Y).GetDistanceTo(new Point2d(p.X, p.Y));
                // The strict < keeps the first instance met when two lie at the same distance.
                if (d <= reach && d < bestD) { bestD = d; best = r.P; }
            }
            return best;
        }

        private static Point3d? TagArrow(MLeader ml)
        {
            // The callout's stored arrow wins. Otherwise the first vertex of the first leader line
            // that has vertices stands in. Any read failure falls through to null.
            Point3d? a = ReadCalloutArrow(ml);
            if (a.HasValue) return a;
            try
            {
                foreach (int li in ml.GetLeaderIndexes())
                    foreach (int ln in ml.GetLeaderLineIndexes(li))
                        if (ml.VerticesCount(ln) > 0) return ml.GetVertex(ln, 0);
            }
            catch { }
            return null;
        }

        private static void Suspect(List<SuspectTag> outList, SuspectTag s)
        {
            if (outList == null) return;
            // Once the list holds SuspectListCap entries, later suspects are not stored; a single
            // SusMore entry counts them instead. With a cap of 3, the fourth suspect adds that
            // entry with N = 1 and the fifth raises N to 2, so the list ends with 4 entries.
            if (outList.Count >= SuspectListCap)
            {
                SuspectTag more = outList.FirstOrDefault(x => x.Why == SusMore);
                if (more == null) outList.Add(new SuspectTag { Why = SusMore, N = 1, Note = "over " + SuspectListCap + " flagged" });
                else more.N++;
                return;
            }
            outList.Add(s);
        }

        /// <summary>Coverage per item key (keyOf turns a placement and its item id into the key it
        /// counts under; null keeps the item id). Tags that look wrong go to suspectsOut; the
        /// placements, tags, count spines and group lines read go to evidence.</summary>
        private static Dictionary<string, CoverCounts> CoverageIn(Database db, Transaction tr,
            Func<Entity, string, string> keyOf, List<SuspectTag> suspectsOut, GroupEvidence evidence)
        {
            var counts = new Dictionary<string, CoverCounts>(StringComparer.OrdinalIgnoreCase);
            var hidden = new Dictionary<ObjectId, bool>();
            var insts = new List<InstAt>();
            var places = new List<KeyValuePair<Entity, string>>();     // placement, its item id
            var tags = new List<TagAt>();
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // handles a count group claims
            var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);     // handles a tag names as its own
            var areaTagged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var spineTags = new List<KeyValuePair<string, List<string>>>();
            // evidence.Inst is the same list object that the loop fills, so the evidence sees
            // every block instance found below.
            if (evidence != null) evidence.Inst = insts;

            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.IsErased) continue;
                var ml = e as MLeader;
                if (ml != null)
                {
                    string pid, name;
                    bool callout = ReadCallout(ml, out pid, out name);
                    bool area = IsAreaTag(ml);
                    // MLeaders that are neither callouts nor area tags are skipped entirely and
                    // never become placements.
                    if (!callout && !area) continue;
                    if (evidence != null) evidence.Tags++;
                    var t = new TagAt { Id = id, Pid = pid, Name = name, Slug = ReadCalloutVSlug(ml), IsHatchTag = area };
                    try { t.Handle = ml.Handle.ToString(); } catch { }
                    Point3d? arrow = TagArrow(ml);
                    if (arrow.HasValue) { t.P = arrow.Value; t.HasPoint = true; }
                    // Owner is kept as "" rather than null, so the later IsNullOrEmpty checks
                    // treat a missing owner and a failed read alike.
                    try { t.Owner = BlockTagPlacer.OwnerHandle(ml) ?? ""; } catch { t.Owner = ""; }
                    if (area)
                    {
                        try { t.Hatch = HatchTagAll.TaggedHatchHandle(ml); } catch { t.Hatch = null; }
                        if (!string.IsNullOrEmpty(t.Hatch)) areaTagged.Add(t.Hatch);
                    }
                    // Count tags add their members to the claimed set, and other tags add their
                    // owner to the owned set. A count tag's owner therefore never makes a
                    // placement Direct.
                    if (IsCountTag(ml)) foreach (string m in ReadTagMembers(ml)) claimed.Add(m);
                    else if (!string.IsNullOrEmpty(t.Owner)) owned.Add(t.Owner);
                    tags.Add(t);
                    continue;
                }
                var pl = e as Polyline;
                if (pl != null)
                {
                    string tagH; List<string> members;
                    // Spine members are held until the loop ends, because whether their count tag
                    // still stands is checked only then.
                    if (ReadGroup(pl, out tagH, out members))
                    {
                        if (evidence != null) evidence.Spines.Add(id);
                        spineTags.Add(new KeyValuePair<string, List<string>>(tagH, members));
                        continue;
                    }
                    // Clump wires are only recorded as evidence. Like spines, they never count as
                    // placements.
                    if (IsClumpWire(pl)) { if (evidence != null) evidence.Wires.Add(id); continue; }
                }
                string ppid, pname;
                // Hatches and curves that carry a plant id are placements too, but only block
                // references become instances below. Instances alone feed FreeCandidate and the
                // unowned-tag check.
                if (!ReadPlant(e, out ppid, out pname) || string.IsNullOrEmpty(ppid)) continue;
                places.Add(new KeyValuePair<Entity, string>(e, ppid));
                if (e is BlockReference)
                    insts.Add(new InstAt { P = ((BlockReference)e).Position, Pid = ppid, Name = pname, Id = id });
            }
            // A spine claims its members while the count tag it serves stands.
            foreach (var kv in spineTags)
                if (CountTagAlive(db, tr, kv.Key)) foreach (string m in kv.Value) claimed.Add(m);

            // Only non-area tags with a readable arrow give tip cells. An area tag's arrow never
            // marks a block as tagged.
            HashSet<long> tipCells = BuildCells(tags.Where(t => t.HasPoint && !t.IsHatchTag).Select(t => new InstAt { P = t.P }).ToList());
            var byHandle = new Dictionary<string, KeyValuePair<Entity, string>>(StringComparer.OrdinalIgnoreCase);
            // Keyed by handle, so a later placement with the same handle string replaces the
            // earlier one.
            foreach (var pe in places) { try { byHandle[pe.Key.Handle.ToString()] = pe; } catch { } }

            foreach (var pe in places)
            {
                Entity e = pe.Key;
                string key = keyOf != null ? keyOf(e, pe.Value) : pe.Value;
                CoverCounts c = Bump(counts, key);
                string h = e.Handle.ToString();
                // The checks from here run in order and each ends with continue. A placement on a
                // hidden layer is therefore Frozen, even if a tag also claims it.
                if (HiddenLayer(tr, e.LayerId, hidden)) { c.Frozen++; continue; }
                var hz = e as Hatch;
                if (hz != null && CountEngine.IsOverlayTop(hz)) { c.Overlay++; continue; }
                if (claimed.Contains(h)) { c.Group++; continue; }
                if (hz != null)
                {
                    // A hatch counts as Area when an area tag points at it or a tag names it as
                    // owner. Otherwise it is missed and counted among MissedAreas.
                    if (areaTagged.Contains(h) || owned.Contains(h)) c.Area++;
                    else { c.Missed++; c.MissedAreas++; }
                    continue;
                }
                var br = e as BlockReference;
                // A block counts as Direct when a tag owns it or any non-area tag's arrow falls in
                // the cell of its insertion point.
                if (owned.Contains(h) || (br != null && CellHit(tipCells, br.Position))) { c.Direct++; continue; }
                if (e is Curve && !(e is BlockReference))
                {
                    bool onRun = false;
                    foreach (TagAt t in tags)
                    {
                        if (!t.HasPoint || t.IsHatchTag) continue;
                        // A curve run counts as tagged when some non-area tag arrow lies within
                        // ten times Tol of it. For example, with Tol 0.5 that reach is 5 drawing
                        // units. A curve that fails GetClosestPointTo is treated as not reached.
                        try { var cv = (Curve)e; if (cv.GetClosestPointTo(t.P, false).DistanceTo(t.P) <= Tol * 10) { onRun = true; break; } } catch { }
                    }
                    if (onRun) { c.Direct++; continue; }
                    c.Missed++; c.MissedRuns++;
                    continue;
                }
                // Anything left over is missed, whatever its entity type, and is counted under
                // MissedBlocks.
                c.Missed++; c.MissedBlocks++;
            }

            // Counts are already final here; the suspect pass only reads the tags.
            if (suspectsOut == null) return counts;
            foreach (TagAt t in tags)
            {
                if (t.IsHatchTag)
                {
                    if (string.IsNullOrEmpty(t.Hatch)) continue;
                    ObjectId hid;
                    // An area tag whose hatch handle no longer resolves is reported with
                    // TargetGone set.
                    if (!TryHandle(db, t.Hatch, out hid))
                    { Suspect(suspectsOut, new SuspectTag { Why = SusUnresolvable, TagId = t.Id, TagPid = t.Pid, TagName = t.Name, IsArea = true, HasPoint = t.HasPoint, X = t.P.X, Y = t.P.Y, Note = "its area " + t.Hatch + " is not in this drawing", TargetGone = true, ByHandle = true }); continue; }
                    KeyValuePair<Entity, string> on;
                    // A mismatch needs the hatch to be a known placement and the tag to name an
                    // item. A tag with a blank item id is never reported as a mismatch.
                    if (byHandle.TryGetValue(t.Hatch, out on) && !string.IsNullOrEmpty(t.Pid) && !string.Equals(on.Value, t.Pid, StringComparison.OrdinalIgnoreCase))
                    {
                        string onName; string onPid; ReadPlant(on.Key, out onPid, out onName);
                        var s = new SuspectTag { Why = SusMismatch, TagId = t.Id, TagPid = t.Pid, TagSlug = t.Slug, TagName = t.Name, OnPid = on.Value, OnName = onName, IsArea = true, HasPoint = t.HasPoint, X = t.P.X, Y = t.P.Y, ByHandle = true };
                        s.OnIds.Add(on.Key.ObjectId);
                        Suspect(suspectsOut, s);
                    }
                    continue;
                }
                if (!string.IsNullOrEmpty(t.Owner))
                {
                    KeyValuePair<Entity, string> on;
                    // The owner handle is not among the placements. TryHandle then tells apart a
                    // handle that is gone from one that resolves to something that is not a
                    // placement, and only the note and TargetGone differ.
                    if (!byHandle.TryGetValue(t.Owner, out on))
                    {
                        ObjectId oid;
                        bool gone = !TryHandle(db, t.Owner, out oid);
                        Suspect(suspectsOut, new SuspectTag { Why = SusUnresolvable, TagId = t.Id, TagPid = t.Pid, TagSlug = t.Slug, TagName = t.Name, HasPoint = t.HasPoint, X = t.P.X, Y = t.P.Y, ByHandle = true, TargetGone = gone, Note = "the plant it names (" + t.Owner + ") " + (gone ? "is not in this drawing" : "is not a placement") });
                        continue;
                    }
                    string onPid2, onName2; ReadPlant(on.Key, out onPid2, out onName2);
                    if (!string.IsNullOrEmpty(t.Pid) && !string.Equals(on.Value, t.Pid, StringComparison.OrdinalIgnoreCase))
                    {
                        var s = new SuspectTag { Why = SusMismatch, TagId = t.Id, TagPid = t.Pid, TagSlug = t.Slug, TagName = t.Name, OnPid = on.Value, OnName = onName2, HasPoint = t.HasPoint, X = t.P.X, Y = t.P.Y, ByHandle = true };
                        s.OnIds.Add(on.Key.ObjectId);
                        Suspect(suspectsOut, s);
                        continue;
                    }
                    var br = on.Key as BlockReference;
                    // The cell of the owner's insertion point is compared with the arrow's cell.
                    // The adrift suspect carries the owner's handle and position so the tag can be
                    // pointed back at it.
                    if (br != null && t.HasPoint && !CellHit(BuildCells(new List<InstAt> { new InstAt { P = br.Position } }), t.P))
                    {
                        var s = new SuspectTag { Why = SusAdrift, TagId = t.Id, TagPid = t.Pid, TagSlug = t.Slug, TagName = t.Name, OnPid = on.Value, OnName = onName2, HasPoint = true, X = t.P.X, Y = t.P.Y, ByHandle = true, RelinkHandle = t.Owner, RelinkX = br.Position.X, RelinkY = br.Position.Y, Note = "its arrow no longer reaches the plant it was taken from" };
                        s.OnIds.Add(on.Key.ObjectId);
                        Suspect(suspectsOut, s);
                    }
                    continue;
                }
                // A tag with no owner: judged by what its arrow sits on.
                if (!t.HasPoint || string.IsNullOrEmpty(t.Pid)) continue;
                // Collects every instance whose cell holds the arrow. This may be several plants
                // that stand together.
                var under = insts.Where(r => CellHit(BuildCells(new List<InstAt> { r }), t.P)).ToList();
                // An arrow on open ground is left unjudged.
                if (under.Count == 0) continue;
                // A single instance of the tag's own item among those under the arrow clears the
                // tag.
                if (under.Any(r => string.Equals(r.Pid, t.Pid, StringComparison.OrdinalIgnoreCase))) continue;
                // The first instance under the arrow gives the reported item, and all of them are
                // attached as OnIds.
                var ms = new SuspectTag { Why = SusMismatch, TagId = t.Id, TagPid = t.Pid, TagSlug = t.Slug, TagName = t.Name, OnPid = under[0].Pid, OnName = under[0].Name, HasPoint = true, X = t.P.X, Y = t.P.Y };
                foreach (InstAt r in under) ms.OnIds.Add(r.Id);
                Suspect(suspectsOut, ms);
            }
            return counts;
        }
    }
}
