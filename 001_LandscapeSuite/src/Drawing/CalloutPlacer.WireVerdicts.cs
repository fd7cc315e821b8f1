/*
 * Works out which style each multi-plant group line was drawn in, then reports lines that no
 * longer agree with their group tag. WireVerdicts pairs each group tag that has two or more
 * members with its one line in model space, matching the line's anchor fingerprint against each
 * entry of WireStyles. WornWireStyles, StaleWireIds and WireMoves build on those verdicts.
 * WireMoves checks whether the line's vertices still stand on the tag's member plants, and whether
 * they reach untagged plants or other items. WireMoveSay and WireMoveAltWord turn each move into
 * text, and ApplyWireMove either redraws the line or regroups the tag. The "Live" wrappers open a
 * read lock and a transaction of their own.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>
        /// Every group tag that has exactly one group line, with the style the
        /// line was drawn in (Worn) when its anchors match one of WireStyles.
        /// OldForm marks a line laid by the older in-order anchoring.
        /// </summary>
        internal static List<WireVerdict> WireVerdicts(Database db, Transaction tr)
        {
            // Only tags whose line could be fingerprinted and whose members all resolve get a
            // verdict. A verdict with Worn left null still means "one line, style not recognised".
            var verdicts = new List<WireVerdict>();
            BlockTableRecord ms = ModelSpaceRead(db, tr);
            // Tag handle to the anchor fingerprint of the first group line found for that tag.
            // Handles match without regard to case.
            var anchors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Tag handle to the ObjectId of the same first line, so a verdict can point at the
            // line it judged.
            var wires = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            // Tag handles that have two or more group lines. These get no verdict at all, because
            // there is no single line to judge.
            var doubled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // First pass, over group lines only. The tag pass below looks up each line by handle,
            // so this pass has to finish first.
            foreach (ObjectId id in ms)
            {
                Polyline pl;
                try { pl = tr.GetObject(id, OpenMode.ForRead) as Polyline; }
                catch { continue; }
                // Entities that fail to open, are not polylines, are erased or are not group lines
                // are passed over silently.
                if (pl == null || pl.IsErased || !IsClumpWire(pl))
                {
                    continue;
                }
                // The handle of the tag this line serves. Lines with no tag handle cannot be
                // paired, so they are dropped.
                string handle = WireTagHandle(pl);
                if (string.IsNullOrEmpty(handle))
                {
                    continue;
                }
                // A second line for a handle marks it doubled. The first anchor stays in the map,
                // but the doubled check at the tag pass stops it from being used. A third line
                // just re-adds the handle to the set.
                if (anchors.ContainsKey(handle))
                {
                    doubled.Add(handle);
                }
                else
                {
                    // The fingerprint is stored as it comes, even when null. A null anchor is
                    // rejected later, at the tag pass.
                    anchors[handle] = WireAnchorFp(pl);
                    wires[handle] = id;
                }
            }

            // Second pass, over tags. Each one is judged against the line found for its handle.
            foreach (ObjectId id in ms)
            {
                MLeader ldr;
                try { ldr = tr.GetObject(id, OpenMode.ForRead) as MLeader; }
                catch { continue; }
                if (ldr == null || ldr.IsErased)
                {
                    continue;
                }
                List<string> members = ReadTagMembers(ldr);
                // Only tags with at least two members are groups. A single-member tag has no group
                // line.
                if (members == null || members.Count < 2)
                {
                    continue;
                }
                var pts = new List<Point3d>();
                foreach (string mem in members)
                {
                    Point3d? pt = MemberPos(db, tr, mem);
                    if (pt != null)
                    {
                        pts.Add(pt.Value);
                    }
                }
                // If any member fails to resolve to a position, the tag is skipped. A fingerprint
                // built from fewer points could not match the line as laid.
                if (pts.Count != members.Count)
                {
                    continue;
                }
                string tagHandle;
                try { tagHandle = ldr.Handle.ToString(); }
                catch { continue; }
                string anchor;
                // The tag must have exactly one line, not doubled and present in the map, and that
                // line must have a non-null fingerprint.
                if (doubled.Contains(tagHandle) || !anchors.TryGetValue(tagHandle, out anchor) || anchor == null)
                {
                    continue;
                }
                var v = new WireVerdict { TagId = id, Pts = pts, WireId = wires[tagHandle] };
                // Styles are tried in WireStyles order, and the first match wins. Within each
                // style, the current fingerprint is checked before the older in-order forms.
                foreach (string[] style in WireStyles)
                {
                    if (string.Equals(anchor, AnchorFp(pts, style[0]), StringComparison.Ordinal))
                    {
                        v.Worn = style[0];
                        break;
                    }
                    // The older form is accepted with the points in tag order, or with them
                    // reordered by ChainPoints. Either match sets OldForm, so StaleWireIds will
                    // treat the line as needing a redraw even when its style is current.
                    if (string.Equals(anchor, AnchorFpInOrder(pts, style[0]), StringComparison.Ordinal)
                        || string.Equals(anchor, AnchorFpInOrder(ChainPoints(pts), style[0]), StringComparison.Ordinal))
                    {
                        v.Worn = style[0];
                        v.OldForm = true;
                        break;
                    }
                }
                // The verdict is added whether or not a style matched. Callers test Worn for null.
                verdicts.Add(v);
            }
            return verdicts;
        }

        /// <summary>
        /// "style:count" for each style worn by at least one group line, in the
        /// order of WireStyles, space-joined; null when no line wears one.
        /// </summary>
        internal static string WornWireStyles(Database db, Transaction tr)
        {
            // Style name to the number of lines wearing it. Names are compared ordinally, the same
            // way the fingerprints are matched.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (WireVerdict v in WireVerdicts(db, tr))
            {
                if (v.Worn == null)
                {
                    continue;
                }
                int n;
                // TryGetValue leaves n at 0 when the style is not yet in the map, so the first
                // line sets the count to 1.
                counts.TryGetValue(v.Worn, out n);
                counts[v.Worn] = n + 1;
            }
            // Null rather than an empty string, so callers can tell that no line wears any known
            // style.
            if (counts.Count == 0)
            {
                return null;
            }
            var parts = new List<string>();
            // The output follows WireStyles order, not count order. For example, if two lines wear
            // the second style and one wears the first, the first style is written first, as
            // "first:1 second:2".
            foreach (string[] style in WireStyles)
            {
                int n;
                if (counts.TryGetValue(style[0], out n) && n > 0)
                {
                    parts.Add(style[0] + ":" + n.ToString());
                }
            }
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Read-only wrapper around WornWireStyles. Any failure, including a null document, gives
        /// null, the same result as "no worn styles".
        /// </summary>
        internal static string WornWireStylesLive(Document doc)
        {
            if (doc == null)
            {
                return null;
            }
            try
            {
                // The read lock is taken before the transaction starts and released after it ends.
                // The using blocks enforce that nesting.
                using (UndoGroup.ReadLock(doc))
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        string worn = WornWireStyles(doc.Database, tr);
                        // The transaction only reads, and commit ends it normally before the
                        // result is returned.
                        tr.Commit();
                        return worn;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The group lines drawn in a style other than the current one (or in
        /// the older form), ready to be redrawn.
        /// </summary>
        internal static List<ObjectId> StaleWireIds(Document doc, string current)
        {
            // An empty list is returned for a null document and after a failure, so callers never
            // get null.
            var ids = new List<ObjectId>();
            if (doc == null)
            {
                return ids;
            }
            try
            {
                using (UndoGroup.ReadLock(doc))
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // Tag handles, not line ids, are gathered first. Verdicts name tags, and
                        // lines are found again from their tag handle below.
                        var stale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (WireVerdict v in WireVerdicts(doc.Database, tr))
                        {
                            // Lines whose style matched nothing are not listed. There is no known
                            // style to compare them with.
                            if (v.Worn == null)
                            {
                                continue;
                            }
                            // A null current style counts as "straight". A line in the current
                            // style stays only if it is in the current form; an OldForm line is
                            // still listed as stale.
                            if (string.Equals(v.Worn, current ?? "straight", StringComparison.Ordinal) && !v.OldForm)
                            {
                                continue;
                            }
                            // A tag that fails to open is left out, and the rest of the list is
                            // still built.
                            try { stale.Add(tr.GetObject(v.TagId, OpenMode.ForRead).Handle.ToString()); }
                            catch { }
                        }
                        // The model space scan is skipped when no tag is stale.
                        if (stale.Count > 0)
                        {
                            foreach (ObjectId id in ModelSpaceRead(doc.Database, tr))
                            {
                                Polyline pl;
                                try { pl = tr.GetObject(id, OpenMode.ForRead) as Polyline; }
                                catch { continue; }
                                if (pl == null || pl.IsErased || !IsClumpWire(pl))
                                {
                                    continue;
                                }
                                string handle = WireTagHandle(pl);
                                // Every group line whose tag handle is stale is listed. A verdict
                                // exists only for tags with a single line, so in practice this is
                                // that one line.
                                if (!string.IsNullOrEmpty(handle) && stale.Contains(handle))
                                {
                                    ids.Add(id);
                                }
                            }
                        }
                        tr.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is noted, and the ids gathered before it are still returned.
                Fault.Note("CalloutPlacer.StaleWireIds", ex);
            }
            return ids;
        }

        /// <summary>
        /// Every callout tag whose item is of one of the given kinds; all of
        /// them when no kinds are given.
        /// </summary>
        internal static List<ObjectId> TagIdsOfKinds(Document doc, ICollection<string> kinds)
        {
            var ids = new List<ObjectId>();
            if (doc == null)
            {
                return ids;
            }
            // A null or empty kind set means no filtering: every readable callout tag is returned.
            bool all = kinds == null || kinds.Count == 0;
            try
            {
                using (UndoGroup.ReadLock(doc))
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        foreach (ObjectId id in ModelSpaceRead(doc.Database, tr))
                        {
                            MLeader ldr;
                            try { ldr = tr.GetObject(id, OpenMode.ForRead) as MLeader; }
                            catch { continue; }
                            string pid;
                            string pname;
                            // Only leaders that ReadCallout accepts count as callout tags. pid
                            // identifies the item the tag names.
                            if (ldr == null || ldr.IsErased || !ReadCallout(ldr, out pid, out pname))
                            {
                                continue;
                            }
                            // An item with no known kind is looked up as the empty string, so it
                            // matches only if kinds contains "". The comparison uses the
                            // collection's own comparer.
                            if (!all && !kinds.Contains(BubbleKinds.KindOfItem(pid) ?? ""))
                            {
                                continue;
                            }
                            ids.Add(id);
                        }
                        tr.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.TagIdsOfKinds", ex);
            }
            return ids;
        }

        // How near a line vertex must be to a plant to stand on it: half the
        // wire's printed width, never less than Tol.
        private static double WireOnTol(Database db)
        {
            // The width used when the preferences give no positive WireMm, or fail to load.
            double mm = 4.0;
            try
            {
                Prefs prefs = LoadPrefs();
                if (prefs != null && prefs.WireMm > 0)
                {
                    mm = prefs.WireMm;
                }
            }
            catch { }
            double half = 0;
            // Half of InkMm's result for that width. If InkMm throws, half stays 0.
            try { half = InkMm(db, mm) * 0.5; }
            catch { half = 0; }
            // Tol is the floor. For example, if InkMm returns 3.0, half is 1.5; if Tol is larger
            // than 1.5, Tol is used.
            return half > Tol ? half : Tol;
        }

        /// <summary>
        /// One group line measured against the tag it serves, plus every group
        /// tag whose line is gone. Pure reading, no writes. A line that still
        /// agrees with its tag is not listed at all: WireMoves only ever returns
        /// lines that have something to say.
        /// </summary>
        internal static List<WireMove> WireMoves(Database db, Transaction tr, bool withReach)
        {
            // Every early exit inside the try, and any failure, leaves this list holding the moves
            // found so far.
            var moves = new List<WireMove>();
            try
            {
                List<WireVerdict> current = WireVerdicts(db, tr);
                // With no verdicts there is nothing to measure, so the reach work is skipped. The
                // deleted-line scan below still runs, so tags that lost their lines are reported.
                if (current.Count == 0)
                {
                    withReach = false;
                }
                // The radius within which a point stands on a vertex, used for both the landing
                // test and the reach test. Distances are measured in X and Y only; Z is ignored.
                double on = WireOnTol(db);

                // The roll call, by handle.
                var tags = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
                // Untagged plant blocks, keyed by handle. They feed only the reach test, so they
                // are gathered only when withReach is on.
                if (withReach)
                {
                    int _u; string _a;
                    try
                    {
                        // The counts and note from UntaggedBlockIds are not used here. A failure
                        // in this call is noted, and the remaining checks run without those
                        // blocks.
                        foreach (ObjectId blk in UntaggedBlockIds(db, tr, null, out _u, out _a, true))
                        {
                            try { tags[tr.GetObject(blk, OpenMode.ForRead).Handle.ToString()] = blk; }
                            catch { }
                        }
                    }
                    catch (Exception ex) { Fault.Note("CalloutPlacer.WireMoves — the roll call", ex); }
                }

                // Every plant block in model space, tagged or not. These are used only when a
                // vertex reaches no untagged block.
                var plants = new List<BlockReference>();
                if (withReach)
                {
                    foreach (ObjectId bid in ModelSpaceRead(db, tr))
                    {
                        BlockReference br;
                        try { br = tr.GetObject(bid, OpenMode.ForRead) as BlockReference; }
                        catch { continue; }
                        if (br == null || br.IsErased)
                        {
                            continue;
                        }
                        string pid;
                        string pname;
                        if (ReadPlant(br, out pid, out pname))
                        {
                            plants.Add(br);
                        }
                    }
                }

                foreach (WireVerdict v in current)
                {
                    // Lines in an unrecognised style, and verdicts without a line id, are not
                    // measured.
                    if (v.Worn == null || v.WireId.IsNull)
                    {
                        continue;
                    }
                    MLeader ldr;
                    Polyline pl;
                    try
                    {
                        ldr = tr.GetObject(v.TagId, OpenMode.ForRead) as MLeader;
                        pl = tr.GetObject(v.WireId, OpenMode.ForRead) as Polyline;
                    }
                    catch
                    {
                        continue;
                    }
                    if (ldr == null || pl == null || pl.IsErased)
                    {
                        continue;
                    }
                    List<string> members = ReadTagMembers(ldr);
                    if (members == null || members.Count < 2)
                    {
                        continue;
                    }
                    // The line's vertices are read in order. A read failure, or fewer than two
                    // vertices, skips the line.
                    var verts = new List<Point3d>();
                    try { for (int i = 0; i < pl.NumberOfVertices; i++) verts.Add(pl.GetPoint3dAt(i)); }
                    catch { continue; }
                    if (verts.Count < 2)
                    {
                        continue;
                    }

                    // Each WireMove is filled in below and kept only if it finds something to
                    // report.
                    var m = new WireMove { TagId = v.TagId, WireId = v.WireId };
                    try { m.TagHandle = ldr.Handle.ToString(); } catch { continue; }
                    string z; string w;
                    // Pid and Pname are set only when the tag reads as a callout. Otherwise they
                    // stay unset, and the reach test compares against that.
                    if (ReadCallout(ldr, out z, out w))
                    {
                        m.Pid = z; m.Pname = w;
                    }

                    // Marks the vertices that some member stands on. The reach test looks only at
                    // the other vertices.
                    var landed = new bool[verts.Count];
                    foreach (string mem in members)
                    {
                        Point3d? pt = MemberPos(db, tr, mem);
                        if (pt == null)
                        {
                            continue;
                        }
                        m.Members.Add(mem);
                        m.Pts.Add(pt.Value);
                        bool lands = false;
                        for (int i = 0; i < verts.Count; i++)
                        {
                            double dx = verts[i].X - pt.Value.X;
                            double dy = verts[i].Y - pt.Value.Y;
                            // Every vertex within the radius is marked, not just the first. One
                            // member can account for several vertices.
                            if (dx * dx + dy * dy <= on * on)
                            {
                                lands = true;
                                landed[i] = true;
                            }
                        }
                        // A member near no vertex has left the line. Its handle always goes into
                        // Left, but its id goes into LeftIds only when TryHandle resolves it, so
                        // the two lists can differ in length.
                        if (!lands)
                        {
                            m.Left.Add(mem);
                            ObjectId bid;
                            if (TryHandle(db, mem, out bid))
                            {
                                m.LeftIds.Add(bid);
                            }
                        }
                    }
                    // Drops the line if some member no longer resolves to a position. Members and
                    // Pts must line up one to one with the tag's member list.
                    if (m.Members.Count != members.Count)
                    {
                        continue;
                    }

                    if (withReach)
                    {
                        // Once an untagged block is counted at one vertex, it is not counted again
                        // at later vertices.
                        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < verts.Count; i++)
                        {
                            if (landed[i])
                            {
                                continue;
                            }
                            // Records the claimed count before this vertex, to tell whether any
                            // untagged block was near it.
                            int before = claimed.Count;
                            foreach (KeyValuePair<string, ObjectId> t in tags)
                            {
                                if (claimed.Contains(t.Key))
                                {
                                    continue;
                                }
                                BlockReference br;
                                try { br = tr.GetObject(t.Value, OpenMode.ForRead) as BlockReference; }
                                catch { continue; }
                                if (br == null || br.IsErased)
                                {
                                    continue;
                                }
                                double dx = br.Position.X - verts[i].X;
                                double dy = br.Position.Y - verts[i].Y;
                                if (dx * dx + dy * dy > on * on)
                                {
                                    continue;
                                }
                                claimed.Add(t.Key);
                                string cid;
                                string cname;
                                // A nearby untagged block of the tag's own item is one the line
                                // could join. Any other nearby untagged block, including one
                                // ReadPlant rejects, counts as another item.
                                if (ReadPlant(br, out cid, out cname) && Same(cid, m.Pid))
                                {
                                    m.Reach.Add(t.Key);
                                    m.ReachIds.Add(t.Value);
                                }
                                else
                                {
                                    m.OtherItem++;
                                }
                            }
                            // A vertex that reached at least one untagged block is fully
                            // explained, so the plant scan below is skipped for it.
                            if (claimed.Count > before)
                            {
                                continue;
                            }
                            foreach (BlockReference br in plants)
                            {
                                double dx = br.Position.X - verts[i].X;
                                double dy = br.Position.Y - verts[i].Y;
                                if (dx * dx + dy * dy > on * on)
                                {
                                    continue;
                                }
                                string cid;
                                string cname;
                                if (!ReadPlant(br, out cid, out cname))
                                {
                                    continue;
                                }
                                // The tag's own members are passed over, so only plants outside
                                // the group count as already tagged. The handle comparison is
                                // case-sensitive.
                                if (m.Members.Contains(br.Handle.ToString()))
                                {
                                    continue;
                                }
                                // At most one already-tagged plant is counted per vertex. The name
                                // kept is the first one found, falling back to its item id.
                                m.Tagged++;
                                if (m.TaggedName == null)
                                {
                                    m.TaggedName = cname ?? cid;
                                }
                                break;
                            }
                        }
                    }

                    // Lines that still agree with their tag are left out of the result.
                    if (m.Left.Count > 0 || m.Reach.Count > 0 || m.OtherItem > 0 || m.Tagged > 0)
                    {
                        moves.Add(m);
                    }
                }

                // A group tag whose line is gone. Bed tags are left out.
                var lived = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The handles of every group line still in model space, including tags with more
                // than one line. Any tag served by at least one line is not reported as lost.
                foreach (ObjectId bid in ModelSpaceRead(db, tr))
                {
                    Polyline pl;
                    try { pl = tr.GetObject(bid, OpenMode.ForRead) as Polyline; }
                    catch { continue; }
                    if (pl == null || pl.IsErased || !IsClumpWire(pl))
                    {
                        continue;
                    }
                    string hnd = WireTagHandle(pl);
                    if (!string.IsNullOrEmpty(hnd))
                    {
                        lived.Add(hnd);
                    }
                }
                foreach (ObjectId bid in ModelSpaceRead(db, tr))
                {
                    MLeader ldr;
                    try { ldr = tr.GetObject(bid, OpenMode.ForRead) as MLeader; }
                    catch { continue; }
                    // Bed tags are skipped here, even when they have members and no line.
                    if (ldr == null || ldr.IsErased || IsBedTag(ldr))
                    {
                        continue;
                    }
                    List<string> members = ReadTagMembers(ldr);
                    if (members == null || members.Count < 2)
                    {
                        continue;
                    }
                    string tagHandle;
                    try { tagHandle = ldr.Handle.ToString(); }
                    catch { continue; }
                    if (lived.Contains(tagHandle))
                    {
                        continue;
                    }
                    // A lost-line move has no WireId, Left or Reach. Members and Pts come straight
                    // from the tag's members, so the line can be redrawn through them.
                    var m = new WireMove { TagId = bid, LineGone = true };
                    try { m.TagHandle = ldr.Handle.ToString(); } catch { continue; }
                    string z; string w;
                    if (ReadCallout(ldr, out z, out w))
                    {
                        m.Pid = z; m.Pname = w;
                    }
                    foreach (string mem in members)
                    {
                        Point3d? pt = MemberPos(db, tr, mem);
                        if (pt == null)
                        {
                            continue;
                        }
                        m.Members.Add(mem);
                        m.Pts.Add(pt.Value);
                    }
                    // A lost line is reported only if every member still resolves. Otherwise there
                    // are no points to redraw through.
                    if (m.Members.Count == members.Count)
                    {
                        moves.Add(m);
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.WireMoves", ex);
            }
            return moves;
        }

        internal static List<WireMove> WireMovesLive(Document doc)
        {
            if (doc == null)
            {
                return new List<WireMove>();
            }
            try
            {
                using (UndoGroup.ReadLock(doc))
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // The live form always turns on the reach test, so the returned moves
                        // carry Reach, OtherItem and Tagged.
                        List<WireMove> moves = WireMoves(doc.Database, tr, true);
                        tr.Commit();
                        return moves;
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.WireMovesLive", ex);
                return new List<WireMove>();
            }
        }

        /// <summary>Group lines that left a plant or are gone.</summary>
        internal static int WireMovedCount(Database db, Transaction tr)
        {
            int count = 0;
            // Runs without the reach test, so only Left and LineGone can be set. It also skips the
            // roll call and plant scan.
            foreach (WireMove m in WireMoves(db, tr, false))
            {
                if (m.Left.Count > 0 || m.LineGone)
                {
                    count++;
                }
            }
            return count;
        }

        internal static string WireMoveSay(WireMove m)
        {
            if (m == null)
            {
                return "";
            }
            var parts = new List<string>();
            // A lost line gets this message alone, since nothing else was measured for it.
            if (m.LineGone)
            {
                return "group line deleted · the tag still says ×" + m.Members.Count.ToString();
            }
            if (m.Left.Count > 0)
            {
                // For example, 5 members with 2 left gives "group line left 2 of 5". With all 5
                // left, it gives "group line moved off all 5 of its plants".
                parts.Add(m.Left.Count >= m.Members.Count
                    ? "group line moved off all " + m.Members.Count.ToString() + " of its plants"
                    : "group line left " + m.Left.Count.ToString() + " of " + m.Members.Count.ToString());
            }
            if (m.Reach.Count > 0)
            {
                parts.Add("group line reaches " + m.Reach.Count.ToString() + " untagged "
                    + (string.IsNullOrEmpty(m.Pname) ? "of the same item" : m.Pname));
            }
            if (m.OtherItem > 0)
            {
                parts.Add("stands on " + m.OtherItem.ToString() + " of another item");
            }
            if (m.Tagged > 0)
            {
                // Picks singular or plural from Tagged. For example, 1 gives "lands on a <name>
                // that already has a tag", and 3 gives "lands on 3 <name> that already have a
                // tag".
                parts.Add("lands on " + (m.Tagged == 1 ? "a " : m.Tagged.ToString() + " ")
                    + (string.IsNullOrEmpty(m.TaggedName) ? "plant" : m.TaggedName)
                    + " that already " + (m.Tagged == 1 ? "has" : "have") + " a tag");
            }
            // Joins the findings with " · ". A move with nothing set gives an empty string.
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// The word for the regrouping answer to a moved line, with its tip;
        /// null when only redrawing the line makes sense.
        /// </summary>
        internal static string WireMoveAltWord(WireMove m, out string tip)
        {
            // tip stays null whenever the method returns null.
            tip = null;
            if (m == null)
            {
                return null;
            }
            if (m.LineGone)
            {
                tip = "The group ends: the tag becomes a plain tag on its own plant, the other "
                    + (m.Members.Count - 1).ToString() + " read as untagged. One undo. Nothing is saved.";
                return "Dissolve";
            }
            // Release applies only when some members, but not all, have left. A line off all its
            // plants has no group to keep, so it falls back to redrawing unless untagged plants
            // can join.
            bool release = m.Left.Count > 0 && m.Left.Count < m.Members.Count;
            bool join = m.Reach.Count > 0;
            if (!release && !join)
            {
                return null;
            }
            // The member count after regrouping. For example, 5 members with 2 left and 1
            // reachable gives 5 − 2 + 1 = 4, the word "Release & Join", and a tip naming ×4.
            int count = m.Members.Count - (release ? m.Left.Count : 0) + (join ? m.Reach.Count : 0);
            string word = release && join ? "Release & Join" : release ? "Release" : "Join";
            tip = (release
                    ? m.Left.Count.ToString() + " plant" + (m.Left.Count == 1 ? "" : "s")
                        + " leave" + (m.Left.Count == 1 ? "s" : "") + " the group"
                    : "")
                + (release && join ? ", " : "")
                + (join ? m.Reach.Count.ToString() + " join" + (m.Reach.Count == 1 ? "s" : "") + " it" : "")
                + ": the tag says ×" + count.ToString() + " and the line is re-laid through "
                + count.ToString() + ". One undo. Nothing is saved.";
            // Below two members the tag stops being a group, so the tip is replaced. The word
            // stays as chosen: 2 members with 1 left gives "Release".
            if (count < 2)
            {
                tip = "The group ends: the tag becomes a plain tag on the one plant left. One undo. Nothing is saved.";
            }
            return word;
        }

        /// <summary>
        /// Answers one moved line: redraw it through the tag's plants, or (alt)
        /// regroup the tag to the plants the line actually stands on. Returns the
        /// members the tag ends with, or -1.
        /// </summary>
        internal static int ApplyWireMove(Database db, Transaction tr, Ctx ctx, string tagHandle, bool alt)
        {
            try
            {
                // Moves are measured again inside the caller's transaction, so the action works on
                // the drawing as it is now.
                WireMove move = null;
                foreach (WireMove m in WireMoves(db, tr, true))
                {
                    if (string.Equals(m.TagHandle, tagHandle, StringComparison.OrdinalIgnoreCase))
                    {
                        move = m;
                        break;
                    }
                }
                // -1 when the tag has no move, for example when its line now agrees with it.
                if (move == null)
                {
                    return -1;
                }
                // Redraw: any lines for the tag are erased first, then one is drawn through every
                // member position. This also restores a lost line.
                if (!alt)
                {
                    EraseWiresFor(db, tr, move.TagId);
                    DrawWire(db, tr, ctx, move.TagId, move.Pts);
                    return move.Members.Count;
                }

                var keep = new List<string>();
                // Dissolving a lost-line group keeps a single member: the one whose position lies
                // within Tol of the tag's arrow in X and Y.
                if (move.LineGone)
                {
                    var read = tr.GetObject(move.TagId, OpenMode.ForRead) as MLeader;
                    Point3d? arrow = read == null ? (Point3d?)null : ReadCalloutArrow(read);
                    // Falls back to the first member when the arrow cannot be read or matches no
                    // member.
                    int at = 0;
                    if (arrow != null)
                    {
                        for (int i = 0; i < move.Pts.Count; i++)
                        {
                            if (Math.Abs(move.Pts[i].X - arrow.Value.X) < Tol
                                && Math.Abs(move.Pts[i].Y - arrow.Value.Y) < Tol)
                            {
                                at = i;
                                break;
                            }
                        }
                    }
                    keep.Add(move.Members[at]);
                }
                else
                {
                    // Left members are dropped only under the same partial-release rule used by
                    // WireMoveAltWord. When all members have left, all are kept.
                    bool release = move.Left.Count > 0 && move.Left.Count < move.Members.Count;
                    foreach (string mem in move.Members)
                    {
                        if (!release || !move.Left.Contains(mem))
                        {
                            keep.Add(mem);
                        }
                    }
                    // Reachable plants are added after the kept members, with duplicates skipped,
                    // so the original member order comes first.
                    foreach (string mem in move.Reach)
                    {
                        if (!keep.Contains(mem))
                        {
                            keep.Add(mem);
                        }
                    }
                }

                // The tag is opened for write only after the kept list is complete, so nothing is
                // written when the move cannot be found.
                var ldr = tr.GetObject(move.TagId, OpenMode.ForWrite) as MLeader;
                if (ldr == null)
                {
                    return -1;
                }
                // The kit is built from ctx.P and handed to RewriteClump, which rewrites the tag
                // for the kept members.
                Kit kit = BuildKit(db, tr, ctx.P);
                RewriteClump(db, tr, kit, ctx, move.TagId, ldr, keep);
                // The count returned is the kept list's count, which can be 1 when the group is
                // dissolved.
                return keep.Count;
            }
            catch (Exception ex)
            {
                // Any failure, including during the rewrite, is noted and reported as -1.
                Fault.Note("CalloutPlacer.ApplyWireMove", ex);
                return -1;
            }
        }
    }
}
