using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    // The tag's own repairs: members and lines that follow a replaced or moved plant, orphan
    // lines retired, a drifted arrow put back, the census of things tagged twice, and the
    // obstacles every standing tag makes.
    public static partial class CalloutPlacer
    {
        /// <summary>Two item ids are the same item (case aside, blank never matches).</summary>
        private static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static List<string> MapHandles(List<string> had, Dictionary<string, string> oldToNew, out bool changed)
        {
            changed = false;
            var l = new List<string>(had.Count);
            foreach (string h in had)
            {
                string nw;
                if (h != null && oldToNew.TryGetValue(h, out nw) && !string.IsNullOrEmpty(nw)) { l.Add(nw); changed = true; }
                else l.Add(h);
            }
            return l;
        }

        /// <summary>The count tags and count lines that name a replaced plant (old handle to new)
        /// name its replacement instead. Returns how many tags followed. vanishIsNews logs each
        /// one (the replaced item's name and id) for the journal.</summary>
        internal static int FollowReplaced(Database db, Transaction tr, Dictionary<string, string> oldToNew,
            string pid, string name, bool vanishIsNews)
        {
            if (db == null || tr == null || oldToNew == null || oldToNew.Count == 0) return 0;
            int followed = 0;
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.IsErased) continue;
                bool changed;
                var ml = e as MLeader;
                if (ml != null && IsCountTag(ml))
                {
                    List<string> mapped = MapHandles(ReadTagMembers(ml), oldToNew, out changed);
                    if (!changed) continue;
                    ml.UpgradeOpen();
                    StampTagMembers(ml, db, tr, mapped);
                    followed++;
                    if (vanishIsNews) AnnoLog.Line("follow › a count tag of " + (name ?? pid ?? "?") + " now names the replaced plant(s)");
                    continue;
                }
                var pl = e as Polyline;
                string tagH; List<string> members;
                if (pl != null && ReadGroup(pl, out tagH, out members))
                {
                    List<string> mapped = MapHandles(members, oldToNew, out changed);
                    if (!changed) continue;
                    pl.UpgradeOpen();
                    StampGroup(pl, db, tr, tagH, mapped);
                }
            }
            return followed;
        }

        /// <summary>Erases the count lines whose own tag is gone; returns how many.</summary>
        private static int SweepOrphanSpines(Document doc, Database db)
        {
            int n = 0;
            try
            {
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    n = RemoveOrphanedTagLines(db, tr, null);
                    tr.Commit();
                }
            }
            catch (Exception ex) { Fault.Note("CalloutPlacer.SweepOrphanSpines", ex); }
            return n;
        }

        /// <summary>Erases the group lines (count spines and clump wires) whose own tag is gone —
        /// of those given by handle, or of all when none are given. Returns how many.</summary>
        internal static int RemoveOrphanedTagLines(Database db, Transaction tr, ICollection<string> handles)
        {
            int n = 0;
            var only = handles == null || handles.Count == 0 ? null : new HashSet<string>(handles, StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                Polyline pl;
                try { pl = tr.GetObject(id, OpenMode.ForRead) as Polyline; } catch { continue; }
                if (pl == null || pl.IsErased) continue;
                if (only != null && !only.Contains(pl.Handle.ToString())) continue;
                string tagH; List<string> members;
                bool spine = ReadGroup(pl, out tagH, out members);
                if (!spine)
                {
                    if (!IsClumpWire(pl)) continue;
                    tagH = WireTagHandle(pl);
                }
                ObjectId tid;
                bool alive = false;
                if (!string.IsNullOrEmpty(tagH) && TryHandle(db, tagH, out tid))
                {
                    try { var t = tr.GetObject(tid, OpenMode.ForRead, true) as Entity; alive = t != null && !t.IsErased; } catch { }
                }
                if (alive) continue;
                pl.UpgradeOpen();
                pl.Erase();
                n++;
            }
            return n;
        }

        /// <summary>Redraws every count tag's group line in the current connector style; returns
        /// how many lines were drawn anew.</summary>
        internal static int RestyleWires(Database db, Transaction tr, Ctx ctx)
        {
            int n = 0;
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                MLeader ml;
                try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; } catch { continue; }
                if (ml == null || ml.IsErased || !IsCountTag(ml)) continue;
                List<string> members = ReadTagMembers(ml);
                if (members.Count < 2) continue;
                if (!EnsureWire(db, tr, ctx, id, members).IsNull) n++;
            }
            return n;
        }

        /// <summary>A tag that names the wrong item follows the item under it: its identity and its
        /// code are written for that item; its quantity and its place are kept. False when nothing
        /// changed.</summary>
        private static bool FollowItem(Database db, Transaction tr, Ctx ctx, Kit kit, MLeader tag, string pid, string name)
        {
            if (tag == null || string.IsNullOrEmpty(pid)) return false;
            string had, hadName;
            ReadCallout(tag, out had, out hadName);
            string slug = ReadCalloutVSlug(tag);
            string code = ResolveJobCode(ctx, pid, slug) ?? BlankCode;
            string worn = null;
            try { worn = ReadCodeAttr(tag, tr); } catch { }
            if (Same(had, pid) && string.Equals(worn ?? "", code == BlankCode ? "" : code, StringComparison.Ordinal)) return false;
            if (!tag.IsWriteEnabled) tag.UpgradeOpen();
            string qty = null;
            try { qty = ReadQtyAttr(tag, tr); } catch { }
            SetAttrs(tag, tr, kit, code, qty ?? "");
            StampCallout(tag, db, tr, pid, name ?? pid, ReadCalloutQty(tag), ReadCalloutArrow(tag), slug);
            return true;
        }

        /// <summary>Writes the code into a tag's bubble in place (its quantity kept).</summary>
        private static bool SetCodeAttrInPlace(MLeader ml, Transaction tr, string code)
        {
            if (ml == null || ml.ContentType != ContentType.BlockContent || ml.BlockContentId.IsNull) return false;
            var bt = tr.GetObject(ml.BlockContentId, OpenMode.ForRead) as BlockTableRecord;
            ObjectId id = RoleAttdef(bt, tr, "code");
            if (id.IsNull || !SetOneAttr(ml, tr, id, code)) return false;
            string qty = null;
            try { qty = ReadQtyAttr(ml, tr); } catch { }
            WornPrime(ml.ObjectId, code, qty);
            return true;
        }

        /// <summary>A count tag whose member list was lost takes its members back from its clump
        /// line: each line vertex that stands on a plant of the tag's item. Returns how many were
        /// found; whyNot says why none were.</summary>
        private static int RecoverClumpMembers(Database db, Transaction tr, Ctx ctx, Kit kit, MLeader tag, out string whyNot)
        {
            whyNot = null;
            string pid, name;
            if (!ReadCallout(tag, out pid, out name) || string.IsNullOrEmpty(pid)) { whyNot = "the tag names no item"; return 0; }
            string key = tag.Handle.ToString();
            var verts = new List<Point3d>();
            foreach (ObjectId wid in ModelSpaceRead(db, tr))
            {
                Polyline wire;
                try { wire = tr.GetObject(wid, OpenMode.ForRead) as Polyline; } catch { continue; }
                if (wire == null || wire.IsErased || !IsClumpWire(wire)) continue;
                if (!string.Equals(WireTagHandle(wire), key, StringComparison.OrdinalIgnoreCase)) continue;
                for (int i = 0; i < wire.NumberOfVertices; i++) verts.Add(wire.GetPoint3dAt(i));
            }
            if (verts.Count == 0) { whyNot = "it has no line to read its members from"; return 0; }
            var found = new List<string>();
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                BlockReference br;
                try { br = tr.GetObject(id, OpenMode.ForRead) as BlockReference; } catch { continue; }
                string ppid, pname;
                if (br == null || br.IsErased || !ReadPlant(br, out ppid, out pname) || !Same(ppid, pid)) continue;
                HashSet<long> cell = BuildCells(new List<InstAt> { new InstAt { P = br.Position } });
                if (verts.Any(v => CellHit(cell, v))) found.Add(br.Handle.ToString());
            }
            if (found.Count == 0) { whyNot = "no plant of its item stands on its line"; return 0; }
            if (!tag.IsWriteEnabled) tag.UpgradeOpen();
            StampTagMembers(tag, db, tr, found);
            return found.Count;
        }

        /// <summary>A count line whose members moved follows them: each vertex goes to its member
        /// where it stands now. Returns how many moved; wire is the line as it now runs.</summary>
        private static int ReconcileSpineDrift(Database db, Transaction tr, Ctx ctx, ObjectId spineId, out Point3d[] wire)
        {
            wire = null;
            var pl = tr.GetObject(spineId, OpenMode.ForRead) as Polyline;
            string tagH; List<string> members;
            if (pl == null || pl.IsErased || !ReadGroup(pl, out tagH, out members)) return 0;
            var now = new List<Point3d>();
            foreach (string m in members) { Point3d? p = MemberPos(db, tr, m); if (p.HasValue) now.Add(p.Value); }
            int moved = 0;
            if (now.Count == members.Count && now.Count == pl.NumberOfVertices)
            {
                for (int i = 0; i < now.Count; i++)
                {
                    Point3d v = pl.GetPoint3dAt(i);
                    if (CellHit(BuildCells(new List<InstAt> { new InstAt { P = now[i] } }), v)) continue;
                    if (!pl.IsWriteEnabled) pl.UpgradeOpen();
                    pl.SetPointAt(i, new Point2d(now[i].X, now[i].Y));
                    moved++;
                }
            }
            else if (now.Count >= 2)
            {
                // The line no longer has a vertex per member: it is laid again through them.
                pl.UpgradeOpen();
                List<Point3d> chain = ChainPoints(now);
                while (pl.NumberOfVertices > 0) pl.RemoveVertexAt(pl.NumberOfVertices - 1);
                for (int i = 0; i < chain.Count; i++) pl.AddVertexAt(i, new Point2d(chain[i].X, chain[i].Y), 0, 0, 0);
                moved = Math.Abs(members.Count - now.Count) + 1;
            }
            wire = new Point3d[pl.NumberOfVertices];
            for (int i = 0; i < wire.Length; i++) wire[i] = pl.GetPoint3dAt(i);
            return moved;
        }

        /// <summary>Puts a drifted tag's arrow back: on its area (the area's centre when the arrow
        /// left it), on its own plant, or on the nearest member of its clump. at is the new arrow,
        /// onMember true when it went to a clump member; said tells what was done.</summary>
        private static bool PutBackOne(Document doc, Database db, Transaction tr, Kit kit, Ctx ctx, MLeader tag,
            bool isArea, string item, out Point3d? at, out bool onMember, out string said)
        {
            at = null; onMember = false; said = null;
            Point3d? arrow = TagArrow(tag);
            Point3d? to = null;
            ObjectId sid;
            if (isArea)
            {
                string h = HatchTagAll.TaggedHatchHandle(tag);
                if (string.IsNullOrEmpty(h) || !TryHandle(db, h, out sid)) { said = "its area is gone"; return false; }
                var hz = tr.GetObject(sid, OpenMode.ForRead) as Hatch;
                HatchRegion reg = hz == null ? null : LooseHatchSource.Build(hz);
                if (reg == null) { said = "its area could not be read"; return false; }
                if (arrow.HasValue && reg.Contains(new Point2d(arrow.Value.X, arrow.Value.Y))) { said = "its arrow is on its area"; return false; }
                to = new Point3d((reg.MinX + reg.MaxX) / 2, (reg.MinY + reg.MaxY) / 2, 0);
                said = "its arrow was put back on its area";
            }
            else
            {
                List<string> members = ReadTagMembers(tag);
                if (members.Count > 0)
                {
                    double best = double.MaxValue;
                    foreach (string m in members)
                    {
                        Point3d? p = MemberPos(db, tr, m);
                        if (!p.HasValue) continue;
                        double d = arrow.HasValue ? p.Value.DistanceTo(arrow.Value) : 0;
                        if (d < best) { best = d; to = p; }
                    }
                    onMember = to.HasValue;
                    said = "its arrow was put back on a member of its clump";
                }
                else
                {
                    string own = BlockTagPlacer.OwnerHandle(tag);
                    Point3d? p = string.IsNullOrEmpty(own) ? null : MemberPos(db, tr, own);
                    to = p;
                    said = "its arrow was put back on its plant";
                }
            }
            if (!to.HasValue) { said = "nothing of its own stands to put it back on"; return false; }
            if (!tag.IsWriteEnabled) tag.UpgradeOpen();
            foreach (int li in tag.GetLeaderIndexes())
                foreach (int ln in tag.GetLeaderLineIndexes(li))
                    if (tag.VerticesCount(ln) > 0) tag.SetVertex(ln, 0, to.Value);
            string pid, name;
            if (ReadCallout(tag, out pid, out name) && pid != null)
                StampCallout(tag, db, tr, pid, name, ReadCalloutQty(tag), to.Value, ReadCalloutVSlug(tag));
            at = to;
            return true;
        }

        /// <summary>The points the members of the standing count lines stand on join the tag points.
        /// rollFail says what could not be read (null when all was).</summary>
        private static void AddCountGroupMemberPoints(Database db, Transaction tr, List<Point3d> tags, out string rollFail)
        {
            rollFail = null;
            int lost = 0;
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                try
                {
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    string tagH; List<string> members;
                    if (pl == null || pl.IsErased || !ReadGroup(pl, out tagH, out members) || !CountTagAlive(db, tr, tagH)) continue;
                    foreach (string m in members) { Point3d? p = MemberPos(db, tr, m); if (p.HasValue) tags.Add(p.Value); }
                }
                catch { lost++; }
            }
            if (lost > 0) rollFail = lost + " count line(s) could not be read";
        }

        /// <summary>The things a tag names (its plant, its members, its area) that stand in the drawing.</summary>
        internal static List<ObjectId> TargetsOf(Database db, Transaction tr, MLeader ml)
        {
            var l = new List<ObjectId>();
            var hs = new List<string>();
            string own = BlockTagPlacer.OwnerHandle(ml);
            if (!string.IsNullOrEmpty(own)) hs.Add(own);
            hs.AddRange(ReadTagMembers(ml));
            string h = HatchTagAll.TaggedHatchHandle(ml);
            if (!string.IsNullOrEmpty(h)) hs.Add(h);
            foreach (string s in hs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                ObjectId id;
                if (!TryHandle(db, s, out id)) continue;
                try { var e = tr.GetObject(id, OpenMode.ForRead, true) as Entity; if (e != null && !e.IsErased) l.Add(id); } catch { }
            }
            return l;
        }

        /// <summary>Every standing tag's bubble ({x0, y0, x1, y1}) and leader segments, whoever laid it.</summary>
        internal static void EveryTagObstacle(Database db, Transaction tr, List<double[]> boxes, List<double[]> lines)
        {
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                MLeader ml;
                try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; } catch { continue; }
                if (ml == null || ml.IsErased) continue;
                double[] r = RealBubRect(ml);
                if (r == null)
                {
                    Extents3d ext;
                    if (SafeExtents.TryGet(ml, out ext)) r = new[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y };
                }
                if (r != null && boxes != null) boxes.Add(r);
                if (lines == null) continue;
                try
                {
                    foreach (int li in ml.GetLeaderIndexes())
                        foreach (int ln in ml.GetLeaderLineIndexes(li))
                        {
                            int nv = ml.VerticesCount(ln);
                            for (int k = 0; k + 1 < nv; k++)
                            {
                                Point3d a = ml.GetVertex(ln, k), b = ml.GetVertex(ln, k + 1);
                                lines.Add(new[] { a.X, a.Y, b.X, b.Y });
                            }
                        }
                }
                catch { }
            }
        }

        // ---- the census of things tagged twice ---------------------------------------------

        /// <summary>Every suite tag as the census reads it (its handle, the things it names, the
        /// spot it was laid at), with the things (key to shape, domain and name), the tag each
        /// thing's own tag records (thing to tag), and each tag's id.</summary>
        internal static List<TwiceTag> TwiceRead(Database db, Transaction tr, out Dictionary<string, TwiceThing> things,
            out Dictionary<string, string> recorded, out Dictionary<string, ObjectId> ids)
        {
            things = new Dictionary<string, TwiceThing>(StringComparer.OrdinalIgnoreCase);
            recorded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ids = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            var tags = new List<TwiceTag>();
            var domains = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                MLeader ml;
                try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; } catch { continue; }
                if (ml == null || ml.IsErased) continue;
                string pid, name;
                bool callout = ReadCallout(ml, out pid, out name);
                bool area = IsAreaTag(ml);
                if (!callout && !area) continue;
                string handle = ml.Handle.ToString();
                var t = new TwiceTag { Handle = handle };
                Point3d? o = ReadCalloutOrigin(ml);
                if (o.HasValue) t.Spots = o.Value.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + o.Value.Y.ToString("0.###", CultureInfo.InvariantCulture);
                string shape = area ? "area" : (IsBedTag(ml) ? "bed" : "block");
                var named = new List<string>();
                string own = area ? HatchTagAll.TaggedHatchHandle(ml) : BlockTagPlacer.OwnerHandle(ml);
                if (!string.IsNullOrEmpty(own))
                {
                    named.Add(own);
                    string first;
                    if (!recorded.TryGetValue(own, out first) || TagTwice.Age(handle) < TagTwice.Age(first)) recorded[own] = handle;
                }
                named.AddRange(ReadTagMembers(ml));
                string dom;
                if (pid != null && !domains.TryGetValue(pid, out dom))
                {
                    dom = "";
                    try { var bd = Data.Db.GetJobBlock(pid); if (bd != null) dom = bd.Domain ?? ""; } catch { }
                    domains[pid] = dom;
                }
                foreach (string k in named.Where(x => !string.IsNullOrEmpty(x)))
                {
                    t.Things.Add(k);
                    if (!things.ContainsKey(k))
                        things[k] = new TwiceThing { Key = k, Shape = shape, Domain = pid != null ? domains[pid] : "", Name = name ?? pid ?? "" };
                }
                ids[handle] = id;
                tags.Add(t);
            }
            return tags;
        }

        /// <summary>The tags that are copies (the later of two naming the same things); empty
        /// when the census cannot be read.</summary>
        private static HashSet<string> TwiceCopiesOrEmpty(Database db, Transaction tr)
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Dictionary<string, TwiceThing> things; Dictionary<string, string> recorded; Dictionary<string, ObjectId> ids;
                foreach (TwiceLine ln in TagTwice.Find(TwiceRead(db, tr, out things, out recorded, out ids), recorded, null))
                    foreach (string c in ln.Copies) s.Add(c);
            }
            catch (Exception ex) { Fault.Note("CalloutPlacer.TwiceCopiesOrEmpty", ex); }
            return s;
        }

        // ---- the unit the tags read in -------------------------------------------------------

        /// <summary>Re-measures the active drawing's area tags in the project's unit, when that is
        /// still the unit given (the door was offered for). Returns the tags rewritten, -1 when
        /// nothing was done.</summary>
        public static int FixUnitNow(string unit)
        {
            string now = ThumbnailService.ProjectUnitName();
            if (string.IsNullOrEmpty(unit) || !string.Equals(now, unit, StringComparison.OrdinalIgnoreCase))
            {
                Fault.Act("tags › re-measure stood down: the project's unit is now " + (now ?? "unread") + ", not " + (unit ?? "none"));
                return -1;
            }
            return RefreshHatchTagAreas(null);
        }
    }
}
