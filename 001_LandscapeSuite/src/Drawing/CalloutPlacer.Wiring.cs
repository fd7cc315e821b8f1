using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    // A count tag's group line: its anchor fingerprint, its wire-only stamp, the tag's member
    // list rewritten with its ×N, and the bubble's own parts (attributes, the plain bubble, the
    // arrow block, a definition's hash).
    public static partial class CalloutPlacer
    {
        // ---- the anchor fingerprint ----------------------------------------------------------

        private static string Fp(string text)
        {
            using (var sha = SHA1.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(h[i].ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        private static string PtWord(Point3d p)
        {
            return p.X.ToString("0.###", CultureInfo.InvariantCulture) + "," + p.Y.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>A line's anchor fingerprint in the current form: the style and the points it
        /// runs through, whatever order they come in.</summary>
        private static string AnchorFp(List<Point3d> pts, string style)
        {
            var words = (pts ?? new List<Point3d>()).Select(PtWord).ToList();
            words.Sort(StringComparer.Ordinal);
            return Fp("A2|" + (style ?? "straight") + "|" + string.Join(";", words.ToArray()));
        }

        /// <summary>The older form: the points taken in the order given.</summary>
        private static string AnchorFpInOrder(List<Point3d> pts, string style)
        {
            var words = (pts ?? new List<Point3d>()).Select(PtWord).ToArray();
            return Fp("A1|" + (style ?? "straight") + "|" + string.Join(";", words));
        }

        /// <summary>The anchor fingerprint a group line carries (the second word of its wire
        /// mark); null when it carries none.</summary>
        private static string WireAnchorFp(Entity wire)
        {
            try
            {
                var rb = wire.GetXDataForApplication(BlockTagPlacer.AppName);
                if (rb == null) return null;
                int n = 0;
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode != 1000) continue;
                    if (n == 1) { string s = tv.Value as string; return string.IsNullOrEmpty(s) ? null : s; }
                    n++;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Marks a line as the group line of a tag (and its anchor fingerprint, where
        /// given) without a member list of its own.</summary>
        private static void StampWireOnly(Entity ent, Database db, Transaction tr, string tagKey, string anchorFp = null)
        {
            string wapp = BlockTagPlacer.AppName;
            EnsureRegApp(db, tr, wapp);
            if (!ent.IsWriteEnabled) ent.UpgradeOpen();
            ent.XData = new ResultBuffer(
                new TypedValue(1001, wapp), new TypedValue(1000, "CLUMPWIRE"),
                new TypedValue(1000, anchorFp ?? ""), new TypedValue(1000, tagKey ?? ""),
                new TypedValue(1070, (short)1));
        }

        /// <summary>Takes a spine's group record off it (its wire mark stays).</summary>
        private static void StripSpineStamp(Entity ent, Database db, Transaction tr)
        {
            if (ent.GetXDataForApplication(GroupAppName) == null) return;
            EnsureRegApp(db, tr, GroupAppName);
            if (!ent.IsWriteEnabled) ent.UpgradeOpen();
            ent.XData = new ResultBuffer(new TypedValue(1001, GroupAppName));
        }

        /// <summary>Could this id be a polyline (read without opening it)?</summary>
        private static bool MayBePolyline(ObjectId id)
        {
            try
            {
                RXClass c = id.ObjectClass;
                return c == null || c.IsDerivedFrom(RXObject.GetClass(typeof(Polyline)));
            }
            catch { return true; }
        }

        /// <summary>Is the count tag a group line names (by handle) still standing?</summary>
        private static bool CountTagAlive(Database db, Transaction tr, string tagHandle)
        {
            ObjectId id;
            if (string.IsNullOrEmpty(tagHandle) || !TryHandle(db, tagHandle, out id)) return false;
            try
            {
                var e = tr.GetObject(id, OpenMode.ForRead, true) as Entity;
                return e != null && !e.IsErased && IsCountTag(e);
            }
            catch { return false; }
        }

        // ---- a count tag's members -------------------------------------------------------------

        /// <summary>The one group line a count tag keeps through its members: an existing line that
        /// already pictures them stays; otherwise the tag's lines go and one is drawn anew.</summary>
        internal static ObjectId EnsureWire(Database db, Transaction tr, Ctx ctx, ObjectId tagId, List<string> members)
        {
            var pts = new List<Point3d>();
            foreach (string m in members ?? new List<string>())
            {
                Point3d? p = MemberPos(db, tr, m);
                if (p.HasValue) pts.Add(p.Value);
            }
            if (pts.Count < 2) { EraseWiresFor(db, tr, tagId); return ObjectId.Null; }
            if (WireCountFor(db, tr, tagId) == 1 && WirePicturesIt(db, tr, tagId, pts)) return ObjectId.Null;
            EraseWiresFor(db, tr, tagId);
            return DrawWire(db, tr, ctx, tagId, pts);
        }

        /// <summary>A count tag rewritten to the members given: its member list, its ×N (where its
        /// template shows one), its code and its group line. Fewer than two make it a plain tag.</summary>
        private static void RewriteClump(Database db, Transaction tr, Kit kit, Ctx ctx, ObjectId tagId, MLeader ml, List<string> members)
        {
            var keep = new List<string>();
            foreach (string m in members ?? new List<string>())
                if (!string.IsNullOrEmpty(m) && !keep.Contains(m, StringComparer.OrdinalIgnoreCase)) keep.Add(m);
            if (!ml.IsWriteEnabled) ml.UpgradeOpen();
            string pid, name;
            ReadCallout(ml, out pid, out name);
            string slug = ReadCalloutVSlug(ml);
            string worn = null;
            try { worn = ReadCodeAttr(ml, tr); } catch { }
            string code = CodeForRewrite(ctx, pid, name, slug, worn);
            string n = keep.Count.ToString(CultureInfo.InvariantCulture);
            if (keep.Count >= 2)
            {
                StampTagMembers(ml, db, tr, keep);
                EnsureWire(db, tr, ctx, tagId, keep);
            }
            else
            {
                UnmarkCountTag(ml, db, tr);
                EraseWiresFor(db, tr, tagId);
            }
            SetAttrs(ml, tr, kit, code, ShowsQty(ctx, pid) ? n : "");
            if (pid != null) StampCallout(ml, db, tr, pid, name, n, ReadCalloutArrow(ml), slug);
        }

        /// <summary>Takes the members given from every count tag but the ones kept: each such tag
        /// is rewritten to what it still claims.</summary>
        internal static int ReleaseMembersExcept(Database db, Transaction tr, Kit kit, Ctx ctx, ICollection<string> claimed, HashSet<ObjectId> keep)
        {
            int changed = 0;
            if (claimed == null || claimed.Count == 0) return 0;
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                if (keep != null && keep.Contains(id)) continue;
                MLeader ml;
                try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; } catch { continue; }
                if (ml == null || ml.IsErased || !IsCountTag(ml)) continue;
                List<string> had = ReadTagMembers(ml);
                var left = had.Where(m => !claimed.Contains(m)).ToList();
                if (left.Count == had.Count) continue;
                try { RewriteClump(db, tr, kit, ctx, id, ml, left); changed++; }
                catch (System.Exception ex) { Fault.Note("CalloutPlacer.ReleaseMembersExcept — one tag", ex); }
            }
            return changed;
        }

        // ---- the bubble's parts ----------------------------------------------------------------

        /// <summary>A non-constant attribute definition in a block: the one given when it still
        /// stands there, else one with that tag, else a new one at the point and height given.</summary>
        private static ObjectId EnsureAttdef(Database db, Transaction tr, BlockTableRecord btr, ObjectId have,
            string tag, double height, Point3d at)
        {
            if (!have.IsNull)
            {
                try
                {
                    var ad = tr.GetObject(have, OpenMode.ForRead) as AttributeDefinition;
                    if (ad != null && !ad.IsErased && ad.OwnerId == btr.ObjectId) return have;
                }
                catch { }
            }
            foreach (ObjectId id in btr)
            {
                var ad = tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                if (ad != null && !ad.Constant && string.Equals(ad.Tag, tag, StringComparison.OrdinalIgnoreCase)) return id;
            }
            if (!btr.IsWriteEnabled) btr.UpgradeOpen();
            var def = new AttributeDefinition
            {
                Tag = tag,
                Prompt = tag,
                TextString = "",
                Height = height > 0 ? height : 1.0,
                Position = at,
                Justify = AttachmentPoint.MiddleCenter,
                AlignmentPoint = at,
                Invisible = false,
                Constant = false,
            };
            ObjectId made = btr.AppendEntity(def);
            tr.AddNewlyCreatedDBObject(def, true);
            return made;
        }

        /// <summary>The suite's own plain bubble (a box, or a circle for the round shape) with a
        /// CODE line over a QTY line, sized so the code reads at the text height th (the bubble is
        /// placed at scale 1); kept once per shape in the drawing.</summary>
        private static ObjectId EnsureBubble(Database db, Transaction tr, string shape, double th, out ObjectId codeAtt, out ObjectId qtyAtt)
        {
            bool round = string.Equals(shape, "circle", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(shape, "round", StringComparison.OrdinalIgnoreCase);
            double k = th > 0 ? th / 0.5 : 1.0;   // the shape is drawn for a code line 0.5 high
            // One definition per text height: tags already drawn keep their size when the scale changes.
            string name = "LS_BUBBLE_" + (round ? "ROUND" : "RECT") + "_" + Math.Round(th * 1000).ToString(CultureInfo.InvariantCulture);
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord btr;
            if (bt.Has(name))
                btr = (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForWrite);
            else
            {
                bt.UpgradeOpen();
                btr = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
                bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                Entity outline;
                if (round) outline = new Circle(Point3d.Origin, Vector3d.ZAxis, 1.2 * k);
                else
                {
                    var pl = new Polyline(4);
                    pl.AddVertexAt(0, new Point2d(-1.2 * k, -0.8 * k), 0, 0, 0);
                    pl.AddVertexAt(1, new Point2d(1.2 * k, -0.8 * k), 0, 0, 0);
                    pl.AddVertexAt(2, new Point2d(1.2 * k, 0.8 * k), 0, 0, 0);
                    pl.AddVertexAt(3, new Point2d(-1.2 * k, 0.8 * k), 0, 0, 0);
                    pl.Closed = true;
                    outline = pl;
                }
                btr.AppendEntity(outline);
                tr.AddNewlyCreatedDBObject(outline, true);
            }
            codeAtt = EnsureAttdef(db, tr, btr, ObjectId.Null, CodeTag, 0.5 * k, new Point3d(0, 0.3 * k, 0));
            qtyAtt = EnsureAttdef(db, tr, btr, ObjectId.Null, QtyTag, 0.4 * k, new Point3d(0, -0.35 * k, 0));
            return btr.ObjectId;
        }

        /// <summary>The closed filled arrow is the style's own head and needs no block.</summary>
        private static bool IsClosedFilledArrow(string name)
        {
            string n = (name ?? "").Trim().TrimStart('_');
            return n.Length == 0 || n.Equals("ClosedFilled", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The arrowhead block of that name in this drawing, made (a filled triangle one
        /// unit long, pointing along -X) when the drawing lacks it.</summary>
        private static ObjectId ResolveArrow(Database db, string arrowName)
        {
            string name = (arrowName ?? "").Trim();
            if (!name.StartsWith("_", StringComparison.Ordinal)) name = "_" + name;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (bt.Has(name)) { ObjectId had = bt[name]; tr.Commit(); return had; }
                if (bt.Has(arrowName)) { ObjectId had = bt[arrowName]; tr.Commit(); return had; }
                bt.UpgradeOpen();
                var btr = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
                ObjectId id = bt.Add(btr);
                tr.AddNewlyCreatedDBObject(btr, true);
                var head = new Solid(new Point3d(0, 0, 0), new Point3d(-1, 1.0 / 6, 0), new Point3d(-1, -1.0 / 6, 0));
                btr.AppendEntity(head);
                tr.AddNewlyCreatedDBObject(head, true);
                tr.Commit();
                return id;
            }
        }

        /// <summary>The attribute tags whose texts a bubble's hash leaves out: its role lines change
        /// with every tag.</summary>
        private static HashSet<string> HashSkipTags(CalloutBlock cb)
        {
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { CodeTag, QtyTag, EastTag, NorthTag };
            if (cb != null)
                foreach (string t in new[] { cb.CodeAttr, cb.QtyAttr, cb.EastAttr, cb.NorthAttr })
                    if (!string.IsNullOrEmpty(t)) s.Add(t);
            return s;
        }

        /// <summary>A block definition's content as a hash: each entity's kind, layer and extents,
        /// and each attribute definition's tag (and its text unless its tag is skipped), in any
        /// order. Null when it cannot be read.</summary>
        private static string DefHashOf(BlockTableRecord btr, Transaction tr, HashSet<string> skipTags)
        {
            if (btr == null) return null;
            try
            {
                var words = new List<string>();
                foreach (ObjectId id in btr)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased) continue;
                    var w = new StringBuilder(e.GetType().Name).Append('|').Append(e.Layer ?? "");
                    Extents3d ext;
                    if (SafeExtents.TryGet(e, out ext))
                        w.Append('|').Append(PtWord(ext.MinPoint)).Append('|').Append(PtWord(ext.MaxPoint));
                    var ad = e as AttributeDefinition;
                    if (ad != null)
                    {
                        w.Append("|T:").Append(ad.Tag);
                        if (skipTags == null || !skipTags.Contains(ad.Tag)) w.Append("|S:").Append(ad.TextString ?? "");
                    }
                    var tx = e as DBText;
                    if (tx != null && ad == null) w.Append("|S:").Append(tx.TextString ?? "");
                    words.Add(w.ToString());
                }
                words.Sort(StringComparer.Ordinal);
                return Fp(string.Join("\n", words.ToArray()));
            }
            catch { return null; }
        }
    }
}
