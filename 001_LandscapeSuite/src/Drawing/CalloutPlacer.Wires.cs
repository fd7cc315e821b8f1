using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Annotation;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>
        /// The picked tags, the members each tag names, and every clump wire
        /// tied to one of those tags — each id once, picks first.
        /// </summary>
        internal static List<ObjectId> TagAndMembersIds(Document doc, IEnumerable<ObjectId> tagIds)
        {
            var ids = new List<ObjectId>();
            var seen = new HashSet<ObjectId>();
            if (doc == null || tagIds == null) return ids;
            try
            {
                var db = doc.Database;
                using (UndoGroup.ReadLock(doc))
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var tagKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ObjectId tagId in tagIds)
                    {
                        // Null ids and repeats are skipped. The `seen` set is shared with the
                        // member and wire passes, so an id a user picked keeps its place among the
                        // picks and is not added again later.
                        if (tagId.IsNull || !seen.Add(tagId)) continue;
                        ids.Add(tagId);
                        var tag = tr.GetObject(tagId, OpenMode.ForRead) as Entity;
                        if (tag == null || tag.IsErased) continue;
                        // Wires store the tag's handle as hex text, so the key is that same text,
                        // matched without regard to case.
                        tagKeys.Add(tag.Handle.ToString());
                        foreach (string member in ReadTagMembers(tag))
                        {
                            ObjectId mid;
                            // A member handle that is not valid hex, or that no longer resolves in
                            // the drawing, is dropped without notice.
                            if (TryHandle(db, member, out mid) && seen.Add(mid)) ids.Add(mid);
                        }
                    }
                    // When no picked tag could be read, the ModelSpace walk is skipped and only
                    // the raw picks come back.
                    if (tagKeys.Count > 0)
                    {
                        foreach (ObjectId wid in ModelSpaceRead(db, tr))
                        {
                            Polyline wire;
                            // An id that will not open is passed over, so one bad object does not
                            // end the walk.
                            try { wire = tr.GetObject(wid, OpenMode.ForRead) as Polyline; }
                            catch { continue; }
                            if (wire == null || wire.IsErased || !IsClumpWire(wire)) continue;
                            string key = WireTagHandle(wire);
                            if (!string.IsNullOrEmpty(key) && tagKeys.Contains(key) && seen.Add(wid))
                                ids.Add(wid);
                        }
                    }
                    // Nothing is written here, but committing ends the transaction normally rather
                    // than aborting it.
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                // On a fault, whatever was collected before it is still returned.
                Fault.Note("CalloutPlacer.TagAndMembersIds", ex);
            }
            return ids;
        }

        /// <summary>
        /// The wire a recorded move holds for one tag and, when that move's
        /// line is gone, the members it names as well.
        /// </summary>
        internal static List<ObjectId> WireMoveIds(Document doc, string tagHandle)
        {
            var ids = new List<ObjectId>();
            foreach (var move in WireMovesLive(doc))
            {
                if (!string.Equals(move.TagHandle, tagHandle, StringComparison.OrdinalIgnoreCase)) continue;
                // A move whose wire is gone still gets its members listed below when its line is
                // gone.
                if (!move.WireId.IsNull) ids.Add(move.WireId);
                if (move.LineGone)
                {
                    foreach (string member in move.Members)
                    {
                        ObjectId mid;
                        if (TryHandle(doc.Database, member, out mid)) ids.Add(mid);
                    }
                }
                // Only the first recorded move for this tag is used, even if several match.
                break;
            }
            return ids;
        }

        #region The wire's own style, told back

        /// <summary>
        /// A style's key as its words — for the toolbox button, the drag
        /// cursor and what is said to the user. The key itself stays what
        /// goes into the wire and the click count; a user is never handed
        /// internal words.
        /// </summary>
        internal static string WireStyleWord(string key)
        {
            // Each style row holds its key at [0] and its words at [1].
            foreach (var s in WireStyles)
                if (string.Equals(s[0], key, StringComparison.OrdinalIgnoreCase)) return s[1];
            // An unknown key is handed back as it is, and a null key becomes the empty string.
            return key ?? "";
        }

        /// <summary>
        /// Whether the tag's one wire still runs through the given points under
        /// some style — so that at most its style differs from the toolbox.
        /// </summary>
        internal static bool WireOnlyStyleStale(Database db, Transaction tr, ObjectId tagId, List<Point3d> pts)
        {
            // Fewer than two points cannot make a wire, so there is nothing to compare.
            if (pts == null || pts.Count < 2) return false;
            string key;
            try { key = tr.GetObject(tagId, OpenMode.ForRead).Handle.ToString(); }
            catch { return false; }
            var wires = 0;
            string fp = null;
            foreach (ObjectId wid in ModelSpaceRead(db, tr))
            {
                Polyline wire;
                try { wire = tr.GetObject(wid, OpenMode.ForRead) as Polyline; }
                catch { continue; }
                if (wire == null || wire.IsErased || !IsClumpWire(wire)) continue;
                if (!string.Equals(WireTagHandle(wire), key, StringComparison.OrdinalIgnoreCase)) continue;
                wires++;
                // A second wire means the tag does not have exactly one wire, so the walk stops at
                // once.
                if (wires > 1) return false;
                fp = WireAnchorFp(wire);
            }
            if (wires != 1 || fp == null) return false;
            foreach (var s in WireStyles)
            {
                // The wire's fingerprint is tried against every style in three point orders: as
                // computed by AnchorFp, taken in the given order, and chained into run order. A
                // match under any of them means only the style can differ.
                if (string.Equals(fp, AnchorFp(pts, s[0]), StringComparison.Ordinal)) return true;
                if (string.Equals(fp, AnchorFpInOrder(pts, s[0]), StringComparison.Ordinal)
                    || string.Equals(fp, AnchorFpInOrder(ChainPoints(pts), s[0]), StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the wire's shape and the style chosen in the toolbox are the
        /// same thing.
        /// </summary>
        internal static bool WirePicturesIt(Database db, Transaction tr, ObjectId tagId, List<Point3d> pts)
        {
            // With fewer than two points, or an unreadable tag, the wire is taken to match, so
            // nothing is redrawn.
            if (pts == null || pts.Count < 2) return true;
            string key = null;
            try { key = tr.GetObject(tagId, OpenMode.ForRead).Handle.ToString(); }
            catch { return true; }
            // The fingerprint is built for the toolbox style as it stands now, not for the style
            // the wire was drawn in.
            string wanted = AnchorFp(pts, LoadPrefs().WireStyle);
            var wires = 0;
            var same = false;
            foreach (ObjectId wid in ModelSpaceRead(db, tr))
            {
                Polyline wire;
                try { wire = tr.GetObject(wid, OpenMode.ForRead) as Polyline; }
                catch { continue; }
                if (wire == null || wire.IsErased || !IsClumpWire(wire)) continue;
                if (!string.Equals(WireTagHandle(wire), key, StringComparison.OrdinalIgnoreCase)) continue;
                wires++;
                if (wires > 1) return false;
                // Only the last (and only) wire's match counts, because a second wire has already
                // returned false.
                same = string.Equals(WireAnchorFp(wire), wanted, StringComparison.Ordinal);
            }
            return wires == 1 && same;
        }

        #endregion

        #region Wires, erasing, reading

        /// <summary>
        /// Every wire a tag is tied to, wherever the tag wound up — found by
        /// the tag handle each clump wire carries.
        /// </summary>
        internal static int WireCountFor(Database db, Transaction tr, ObjectId tagId)
        {
            string key;
            try { key = tr.GetObject(tagId, OpenMode.ForRead).Handle.ToString(); }
            catch { return 0; }
            var n = 0;
            foreach (ObjectId wid in ModelSpaceRead(db, tr))
            {
                Polyline wire;
                // Opened without erased objects (false), so an erased id throws and is skipped.
                try { wire = tr.GetObject(wid, OpenMode.ForRead, false) as Polyline; }
                catch { continue; }
                if (wire == null || wire.IsErased || !IsClumpWire(wire)) continue;
                if (!string.Equals(WireTagHandle(wire), key, StringComparison.OrdinalIgnoreCase)) continue;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Erases every wire tied to one tag, wherever that tag is. Collected
        /// before erasing, so the walk and the erase never collide.
        /// </summary>
        internal static int EraseWiresFor(Database db, Transaction tr, ObjectId tagId)
        {
            var n = 0;
            string key = null;
            try { key = tr.GetObject(tagId, OpenMode.ForRead).Handle.ToString(); }
            catch { return 0; }
            // Ids are gathered first and erased afterwards, so the ModelSpace walk never sees an
            // object change under it.
            var doomed = new List<ObjectId>();
            foreach (ObjectId wid in ModelSpaceRead(db, tr))
            {
                Polyline wire;
                try { wire = tr.GetObject(wid, OpenMode.ForRead, false) as Polyline; }
                catch { continue; }
                if (wire == null || wire.IsErased || !IsClumpWire(wire)) continue;
                if (!string.Equals(WireTagHandle(wire), key, StringComparison.OrdinalIgnoreCase)) continue;
                doomed.Add(wid);
            }
            foreach (var wid in doomed)
            {
                // Wires are opened for write even on locked layers (the final true). A wire that
                // still fails is skipped and not counted, so the result is the number actually
                // erased.
                try { tr.GetObject(wid, OpenMode.ForWrite, false, true).Erase(); n++; } catch { }
            }
            return n;
        }

        /// <summary>
        /// The tag a clump wire belongs to, read off the wire's own XData —
        /// the third string field holds the tag's handle. Null if there is none.
        /// </summary>
        internal static string WireTagHandle(Entity wire)
        {
            try
            {
                var rb = wire.GetXDataForApplication(BlockTagPlacer.AppName);
                if (rb == null) return null;
                int n = 0;
                foreach (var tv in rb)
                {
                    // The 1001 application-name entry is not a 1000 string, so it does not count
                    // toward the three.
                    if (tv.TypeCode != 1000) continue;
                    // The third 1000 string (index 2) is the tag handle. A wire with fewer strings
                    // yields null.
                    if (n == 2) return tv.Value as string;
                    n++;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Sorts wire points into their run's order, whatever order they came in
        /// as, by the shortest chain through them. On its own failure the points
        /// are used as given.
        /// </summary>
        internal static List<Point3d> ChainPoints(List<Point3d> pts)
        {
            // Two points or fewer have only one run, so they are returned as given. Null is passed
            // back as null.
            if (pts == null || pts.Count <= 2) return pts;
            try
            {
                var blocks = new List<BlockInfo>(pts.Count);
                for (int i = 0; i < pts.Count; i++)
                    blocks.Add(new BlockInfo { P = new Point2d(pts[i].X, pts[i].Y), Owner = i.ToString(CultureInfo.InvariantCulture) });
                var chain = ClumpBuilder.ShortestChain(blocks);
                // A chain that lost or added points is not trusted, and the stored order is kept.
                if (chain == null || chain.Count != pts.Count) return pts;

                var ordered = new List<Point3d>(pts.Count);
                foreach (var b in chain)
                    ordered.Add(pts[int.Parse(b.Owner, CultureInfo.InvariantCulture)]);
                return ordered;
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.ChainPoints — drawn in the stored order", ex);
                return pts;
            }
        }

        /// <summary>
        /// Draws the leader wire in the current setting — straight, bracket or
        /// curve — stamps it with its tag, and returns the wire.
        /// </summary>
        internal static ObjectId DrawWire(Database db, Transaction tr, Ctx ctx,
                                          ObjectId tagId, List<Point3d> pts)
        {
            try
            {
                if (pts == null || pts.Count < 2) return ObjectId.Null;
                // Drawn in the run's own order (ChainPoints), so a bracket is a
                // zigzag and not a twitch, whatever order the points came in.
                pts = ChainPoints(pts);

                // With no context or prefs, the wire is drawn straight.
                var style = ctx != null && ctx.P != null ? ctx.P.WireStyle : "straight";
                // A width that is unset, zero or negative falls back to 4 mm.
                double nib = ctx != null && ctx.P != null && ctx.P.WireMm > 0
                             ? ctx.P.WireMm : 4.0;
                double ink = InkMm(db, nib);

                List<Point2d> sv; List<double> sb;
                BuildWireShape(pts, style, ink, out sv, out sb);
                // A shape with fewer than two vertices cannot make a polyline, so nothing is
                // drawn.
                if (sv.Count < 2) return ObjectId.Null;

                var poly = new Polyline(sv.Count);
                for (int k = 0; k < sv.Count; k++)
                    poly.AddVertexAt(k, sv[k],
                        k < sb.Count ? sb[k] : 0.0, 0, 0);
                var layer = LayerState.EnsureQuiet(db, tr, BlockTagPlacer.WireLayer);
                // If the wire layer could not be made, the polyline stays on the current layer.
                if (!layer.IsNull) poly.LayerId = layer;
                var ms = ModelSpace(db, tr);
                ms.AppendEntity(poly);
                tr.AddNewlyCreatedDBObject(poly, true);

                // If the tag will not open, the wire is still stamped with a null tag key. Later
                // lookups by tag handle will then not find it.
                string tagKey = null;
                try { tagKey = tr.GetObject(tagId, OpenMode.ForRead).Handle.ToString(); }
                catch { }
                // The fingerprint is taken from the chained points, the same order the shape was
                // built from.
                StampWireOnly(poly, db, tr, tagKey, AnchorFp(pts, style));
                return poly.ObjectId;
            }
            catch (Exception ex)
            {
                Fault.Note("CalloutPlacer.DrawWire", ex);
                return ObjectId.Null;
            }
        }

        // ---- internals ----

        /// <summary>
        /// Turns a count tag back into a plain tag: its group XDATA is cut
        /// down to the bare group name.
        /// </summary>
        private static void UnmarkCountTag(Entity ent, Database db, Transaction tr)
        {
            try
            {
                if (!IsCountTag(ent)) return;
                // Its clump claim goes with it.
                ForgetBedClaims();
                EnsureRegApp(db, tr, GroupAppName);
                // Assigning a buffer that holds only the application name replaces this entity's
                // data for that one application. Other applications' XData on the entity stay as
                // they are.
                ent.XData = new ResultBuffer(new TypedValue(1001, GroupAppName));
            }
            catch { }
        }

        private static bool IsCountTag(Entity ent)
        {
            try
            {
                // A tag counts as a count tag when any 1000 string under the group application is
                // exactly "TAG", with case mattering.
                var rb = ent.GetXDataForApplication(GroupAppName);
                if (rb == null) return false;
                foreach (var tv in rb)
                    if (tv.TypeCode == 1000 && (tv.Value as string) == "TAG") return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks ModelSpace for clump wires (CLUMPWIRE in the app XDATA) and
        /// adds their points to the pool if any of them sits on one of the
        /// arrows. What could not be read is told back in failure.
        /// </summary>
        private static void AddClumpWirePoints(Database db, Transaction tr, BlockTableRecord ms,
                                               List<Point3d> pts, Point3d[] arrows, out string failure)
        {
            failure = null;
            string walkFault = null;
            int unreadable = 0;
            int noVertices = 0;
            try
            {
                string app = BlockTagPlacer.AppName;
                foreach (ObjectId wid in ms)
                {
                    // This open is not guarded on its own. A throw here ends the whole walk and is
                    // reported as the walk stopping early.
                    var wire = tr.GetObject(wid, OpenMode.ForRead) as Polyline;
                    if (wire == null) continue;
                    bool isWire = false;
                    try
                    {
                        var rb = wire.GetXDataForApplication(app);
                        // A polyline without this application's XData is not a wire. It is skipped
                        // without counting as unreadable.
                        if (rb == null) continue;
                        foreach (var tv in rb)
                        {
                            if (tv.TypeCode == 1000
                                && "CLUMPWIRE".Equals(tv.Value as string, StringComparison.OrdinalIgnoreCase))
                            {
                                isWire = true;
                                break;
                            }
                        }
                    }
                    catch
                    {
                        unreadable++;
                        continue;
                    }
                    if (!isWire) continue;

                    var verts = new List<Point3d>();
                    try
                    {
                        for (int k = 0; k < wire.NumberOfVertices; k++)
                            verts.Add(wire.GetPoint3dAt(k));
                    }
                    catch { noVertices++; }
                    if (verts.Count == 0) continue;

                    bool touches = false;
                    foreach (var v in verts)
                    {
                        foreach (var a in arrows)
                        {
                            // Only X and Y are compared, each within Tol, so a wire at a different
                            // elevation still touches.
                            if (Math.Abs(a.X - v.X) < Tol && Math.Abs(a.Y - v.Y) < Tol)
                            {
                                touches = true;
                                break;
                            }
                        }
                        if (touches) break;
                    }
                    // All vertices of a touching wire are added, not just the one on the arrow.
                    // Repeats across wires are not removed.
                    if (touches) pts.AddRange(verts);
                }
            }
            catch (Exception ex)
            {
                walkFault = "the walk of the v2 clump wires stopped early (" + ex.Message + ")";
            }
            // When everything read cleanly, failure stays null.
            if (walkFault == null && unreadable == 0 && noVertices == 0) return;

            var parts = new List<string>();
            if (walkFault != null) parts.Add(walkFault);
            if (unreadable > 0) parts.Add(unreadable + " polyline(s) would not say whether they are clump wires");
            if (noVertices > 0) parts.Add(noVertices + " clump wire(s) would not give up their vertices");
            // For example: "2 polyline(s) would not say whether they are clump wires; 1 clump
            // wire(s) would not give up their vertices".
            failure = string.Join("; ", parts.ToArray());
        }

        /// <summary>Finds the object a hex handle names in the drawing.</summary>
        internal static bool TryHandle(Database db, string hex, out ObjectId id)
        {
            id = ObjectId.Null;
            try
            {
                // The text is parsed as base 16. Null, empty or non-hex text lands in the catch
                // and returns false with a null id.
                long v = Convert.ToInt64(hex, 16);
                return db.TryGetObjectId(new Handle(v), out id);
            }
            catch { return false; }
        }

        /// <summary>Returns plant id + name from an entity's LS_PLANT XDATA.</summary>
        private static bool ReadPlant(Entity ent, out string id, out string name)
        {
            id = null; name = null;
            try
            {
                var rb = ent.GetXDataForApplication("LS_PLANT");
                if (rb == null) return false;
                foreach (var tv in rb)
                {
                    if (tv.TypeCode != 1000) continue;
                    // The first 1000 string is the id and the second is the name. Any later
                    // strings are ignored.
                    if (id == null) id = tv.Value as string;
                    else { name = tv.Value as string; break; }
                }
                // A record with no strings at all gives false.
                return id != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// The plant a callout names, read off the callout's own LS_CALLOUT
        /// record. True whenever the record is there.
        /// </summary>
        private static bool ReadCallout(Entity ent, out string id, out string name)
        {
            id = null; name = null;
            try
            {
                var rb = ent.GetXDataForApplication("LS_CALLOUT");
                if (rb == null) return false;
                foreach (var tv in rb)
                {
                    if (tv.TypeCode != 1000) continue;
                    if (id == null) id = tv.Value as string;
                    else { name = tv.Value as string; break; }
                }
                // True even when the record holds no strings, leaving id and name null.
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the quantity string off a LS_CALLOUT record — the value stored
        /// with a "Q:" prefix. Returns null if no quantity was found.
        /// </summary>
        private static string ReadCalloutQty(Entity ent)
        {
            try
            {
                var rb = ent.GetXDataForApplication("LS_CALLOUT");
                if (rb == null) return null;
                foreach (var tv in rb)
                {
                    if (tv.TypeCode != 1000) continue;
                    string s = tv.Value as string;
                    // Only the first "Q:" string counts. "Q:12" gives "12", and "Q:" gives the
                    // empty string, not null.
                    if (s != null && s.StartsWith("Q:"))
                        return s.Substring(2);
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>Writes/refreshes the callout block's app XDATA identity
        /// plus the Q: quantity, the V: style, the arrow endpoint and the O:
        /// origin (the point the block was first placed at).</summary>
        internal static void StampCallout(Entity ent, Database db, Transaction tr,
                                          string pid, string pname, string qty = null,
                                          Point3d? arrow = null, string vslug = null)
        {
            // The application must be registered before XData under its name can be set.
            EnsureRegApp(db, tr);

            var list = new List<TypedValue>
            {

                new TypedValue(1001, "LS_CALLOUT"),
                new TypedValue(1000, pid ?? ""),
                new TypedValue(1000, pname ?? "")
            };
            if (qty != null)
                list.Add(new TypedValue(1000, "Q:" + qty));
            // The style this callout is drawn under.
            if (!string.IsNullOrEmpty(vslug))
                list.Add(new TypedValue(1000, "V:" + vslug));
            if (arrow.HasValue)
                list.Add(new TypedValue(1011, arrow.Value));
            // O: the click point — preserved across re-stamps, else taken
            // from this call's arrow.
            Point3d? origin = ReadCalloutOrigin(ent);
            // On a first stamp without an arrow, no O: entry is written.
            if (origin == null) origin = arrow;
            if (origin != null)
                list.Add(new TypedValue(1000,
                    "O:" + origin.Value.X.ToString("0.####", CultureInfo.InvariantCulture)
                    + "," + origin.Value.Y.ToString("0.####", CultureInfo.InvariantCulture)));

            // The whole LS_CALLOUT record is replaced, so anything not rebuilt above, such as a V:
            // left off this call, is gone.
            XDataGuard.Set(ent, new ResultBuffer(list.ToArray()), "a callout's identity");
            TagOriginStamp.Fresh(ent, db, tr);
        }

        /// <summary>Reads the O: origin off a callout's XDATA, or null.</summary>
        internal static Point3d? ReadCalloutOrigin(Entity ent)
        {
            try
            {
                var rb = ent.GetXDataForApplication("LS_CALLOUT");
                if (rb == null) return null;
                foreach (var tv in rb)
                {
                    if (tv.TypeCode != 1000) continue;
                    string s = tv.Value as string;
                    if (s == null || !s.StartsWith("O:")) continue;
                    // "O:12.5,3" gives (12.5, 3, 0). Z is not stored and always comes back as 0.
                    string[] parts = s.Substring(2).Split(',');
                    double x, y;
                    // A malformed O: entry is skipped and the search goes on to later strings.
                    if (parts.Length == 2
                        && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                        return new Point3d(x, y, 0);
                }
            }
            catch { }
            return null;
        }

        #endregion
    }
}
