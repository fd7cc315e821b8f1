using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Auto-place a plant TAG (a balloon + leader) with the leader stepped off the drawn
    /// objects — and ONLY when it would otherwise cross one.
    ///
    /// THE BALLOON NEVER MOVES. It is the suite's signature: it stays "very much where it
    /// was first created", an exact offset from its master (see <see cref="ReapplyCallouts"/>).
    /// What "Land on it" does is report whether the pick point would have sat still. Where a
    /// straight leader would run over a drawn tree, a hedge or a structure, the LEADER BEND
    /// is stepped clear — by small amounts, each bend drawn as its own short straight,
    /// because a smooth spline through added turns is where the trouble starts. No step is
    /// enough -> the leader stays exactly as it was and says so. See
    /// <see cref="LandscapeSuite.Core.CalloutClearance"/>.
    ///
    /// Everything is the drawing's own geometry, read up front with safe code, the rule run
    /// in memory (<see cref="LandscapeSuite.Core.CalloutClearance"/>), and only then is
    /// anything written. A leader the rule cannot free is not moved.
    ///
    /// A "Land on it" tag that lands ON a plant carries that plant to its final place — its
    /// bubble offset is WORLD-fixed inside a block writer that hangs the tag off its
    /// anchor's last placement, so it borrows the anchor's mirror mark. An anchor in a
    /// drawing that is not ours is not moved — the tag is cast along its own mark, where the
    /// drawing is still mirrored (<see cref="TagOriginStamp"/>).
    ///
    /// Findings that differ from "land where the point is" are collected and summarised in
    /// one editor message, never prompted per tag.
    /// </summary>
    public static partial class CalloutPlacer
    {
        /// <summary>
        /// MIRROR SELECTED TAGS — a tag whose leader got out of hand is put right by flipping
        /// IT. Xline, Mirror, OK: the leader swings through the tag to the other side, the
        /// tag keeps its bubble-to-plant offset and stays upright.
        ///
        /// AXIS-LOCKED, NOT IMAGE-SAFE, and the two are different promises — see
        /// <see cref="CoordMirrorer.MirrorAxis"/> for why it must be, read before touching.
        /// </summary>
        public static void MirrorTags(bool horizontal, Action<int> onDone = null)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // The callback gets 0 on this early return, as it does on every other path that
            // mirrors nothing.
            if (doc == null) { Application.ShowAlertDialog("Open a drawing first."); if (onDone != null) onDone(0); return; }
            Editor ed = doc.Editor;
            Database db = doc.Database;

            // A failure to move focus to the drawing view is ignored; the selection still
            // proceeds.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "MULTILEADER") });
            // A PENDING tag is the same command (TagContextMenu.TakePending) — no selection box.
            ObjectId[] pending = TagContextMenu.TakePending(doc);
            if (pending == null)
            {
                PromptSelectionOptions pso = new PromptSelectionOptions();
                pso.MessageForAdding = "\n" + LandscapeSuite.Core.Brand.LinePrefix + " Select the tag(s) to mirror " + (horizontal ? "left–right" : "up–down") + ": ";
                PromptSelectionResult sr = ed.GetSelection(pso, filter);
                if (sr.Status != PromptStatus.OK) { if (onDone != null) onDone(0); return; }
                pending = sr.Value.GetObjectIds();
            }

            // READ each tag's BUBBLE CENTRE before anything moves — it is the mirror's axis
            // point, and it is stamped nowhere: it is WHERE IT IS (the common case), or the
            // origin of the lift arrow when the balloon was moved clear.
            var jobs = new List<KeyValuePair<ObjectId, Point3d>>();
            // Every axis point is taken in a read-only pass before any tag is written, so one
            // tag's mirror cannot shift the point used for the next.
            using (Transaction rt = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in pending)
                {
                    MLeader ml = rt.GetObject(id, OpenMode.ForRead) as MLeader;
                    if (ml == null) continue;
                    // A mtext tag is not mirrored: an mtext is no superset of a block, so
                    // any type test read out the two differently — it was mirrored by this
                    // command and called not a tag at the mirror. "block" keeps the inverse.
                    if (!ReadCallout(ml, out _, out _)) continue;
                    Point3d axisPt; bool got = false;
                    // The lift arrow is tried only when the first vertex cannot be read, and never
                    // in addition to it.
                    try { axisPt = ml.GetFirstVertex(FirstLeaderLine(ml)); got = true; }
                    catch { axisPt = Point3d.Origin; }
                    if (!got)
                    {
                        // THE ARROW, not the balloon-to-plant offset, and never both: a
                        // tag with the offset AND a new arrow would move by twice the
                        // lift.
                        Point3d? lifted = ReadCalloutArrow(ml);
                        if (lifted.HasValue) { axisPt = lifted.Value; got = true; }
                    }
                    // A tag with no readable axis point is dropped silently and is not counted.
                    if (got) jobs.Add(new KeyValuePair<ObjectId, Point3d>(id, axisPt));
                }
                rt.Commit();
            }
            // With no tag left to mirror, onDone still fires with 0, so the caller is always told
            // once on every path.
            if (jobs.Count == 0) { if (onDone != null) onDone(0); return; }

            // The write runs in command context so the document is locked for the edit. All axis
            // points were read earlier, so nothing read here depends on a tag that has already
            // moved.
            Application.DocumentManager.ExecuteInCommandContextAsync(async (o) =>
            {
                int done = 0;
                try
                {
                    // About the TAG's OWN bubble axis with the UCS's own X (horizontal) or
                    // Y — the leader swings to the other side of the tag, the tag stays
                    // upright.
                    CoordinateSystem3d ucs = ed.CurrentUserCoordinateSystem.CoordinateSystem3d;
                    Vector3d axis = horizontal ? ucs.Xaxis : ucs.Yaxis;
                    // A degenerate UCS axis, shorter than 1e-9, would make a plane with no usable
                    // normal. The world X or Y axis is used in its place.
                    if (axis.Length < 1e-9) axis = horizontal ? Vector3d.XAxis : Vector3d.YAxis;

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        foreach (KeyValuePair<ObjectId, Point3d> job in jobs)
                        {
                            try
                            {
                                // ForWrite, also on a locked layer: otherwise the tag
                                // would be refused, and the mirror would be lost
                                // without a word.
                                MLeader ml = tr.GetObject(job.Key, OpenMode.ForWrite, false, true) as MLeader;
                                // A tag erased between the read pass and this write pass is
                                // skipped and not counted in the done total.
                                if (ml == null || ml.IsErased) continue;

                                // Rotation and scale are read before the mirror because the
                                // transform rewrites them. A read that throws leaves the defaults
                                // of 0 and unit scale, which are then written back.
                                double rot = 0; try { rot = ml.BlockRotation; } catch { }
                                Scale3d sc = new Scale3d(1, 1, 1); try { sc = ml.BlockScale; } catch { }

                                // Mirroring about a plane through the tag's own first leader
                                // vertex keeps that point fixed. The plane's normal is the chosen
                                // UCS axis, so "horizontal" reflects along X and the leader swings
                                // to the other side of that point.
                                ml.TransformBy(Matrix3d.Mirroring(new Plane(job.Value, axis)));

                                // THE KNOWN PIECE: the block transform is already in
                                // BlockTransform, so a rotation or scale (barely a tag's
                                // own at all) would double apply. Do NOT touch
                                // BlockTransform to fix it — a wholesale reset returns the
                                // tag to the FIRST placement and loses every correction.
                                try { ml.BlockRotation = rot; } catch { }
                                // A mirror gives the block a negative scale on one axis. Writing
                                // back the absolute values keeps the tag upright, so a stored
                                // scale of (1,-1,1) comes back as (1,1,1).
                                try { ml.BlockScale = new Scale3d(Math.Abs(sc.X), Math.Abs(sc.Y), Math.Abs(sc.Z)); } catch { }

                                try { ml.RecordGraphicsModified(true); } catch { }
                                done++;
                            }
                            catch { }
                        }
                        // The commit covers every tag that succeeded. A tag whose own write threw
                        // is skipped by its inner catch and does not roll back the others.
                        tr.Commit();
                    }
                    await Task.CompletedTask;
                }
                catch (System.Exception mex)
                {
                    ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Mirror failed: {0}\n", mex.Message);
                }
                // onDone is called once with the count, even after a failure, and an exception
                // from the callback is swallowed.
                if (onDone != null) { try { onDone(done); } catch { } }
            }, null);
        }

        // The first leader polyline of a tag — the whole drawn arrow, when the leader
        // arrowheads are OFF (then only the line is drawn).
        private static int FirstLeaderLine(MLeader ml)
        {
            try
            {
                // The first line index of the first leader is returned. A tag with no leader
                // lines, or one that throws, falls back to index 0.
                foreach (int leader in ml.GetLeaderIndexes())
                    foreach (object li in ml.GetLeaderLineIndexes(leader)) return (int)li;
            }
            catch { }
            return 0;
        }

        // ================================================================
        //  THE LOOK AT THE WORDS — the server's shell, nothing more.
        //
        //  One reader of one drawing, used TWICE, and both uses answer the same problem —
        //  a drawing's words knows whether a tag on it belongs, and about WHAT:
        //   • ReapplyCallouts checks a finished tag against the spot it stands in — asked
        //     again after the writers have run, on a tag they cast;
        //   • CalloutDialog checks a tag's spot WHILE it is being chosen — before the
        //     first tag this session, the reasoning the server used to say in private.
        //
        //  The reasoning itself lives in ONE place: LandscapeSuite.Core.TagOrigin. This
        //  side only reads the drawing and holds the facts.
        // ================================================================

        // The shell around TagTwice.Find and TagOrigin.Judge: reads the drawing's
        // tags and our own bubble inserts, collects their facts and returns, per
        // handle, the verdict for every tag the rule finds astray.
        internal static Dictionary<string, string> OriginRead(Database db, Transaction tr,
            LandscapeSuite.Core.OriginHere here, ICollection<string> twiceKept,
            out Dictionary<string, ObjectId> ids)
        {
            // Both maps use case-insensitive handles so the handle strings match the same way in
            // the stamp and twice lookups.
            var read = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ids = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
            if (db == null || tr == null) return read;

            var twice = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Dictionary<string, LandscapeSuite.Core.TwiceThing> things;
                Dictionary<string, string> ownerOf;
                Dictionary<string, ObjectId> idOf;
                // A failure while reading copies leaves "twice" empty, so no tag is flagged as a
                // copy. The run still continues.
                var lines = LandscapeSuite.Core.TagTwice.Find(TwiceRead(db, tr,
                    out things, out ownerOf, out idOf), ownerOf, twiceKept);
                foreach (var ln in lines)
                    foreach (string c in ln.Copies) twice.Add(c);
            }
            catch (Exception inner)
            {
                LandscapeSuite.Core.Fault.Note(
                    "CalloutPlacer.OriginRead — the copies of the old tags were not read", inner);
            }

            // The house's own LAYERS are the extra marker (unmarked but-ours tags on
            // them still count), built per call.
            var tagLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string dom in LandscapeSuite.Core.TagLayers.Domains)
                {
                    string l = LandscapeSuite.Core.TagLayers.LayerFor(dom);
                    if (!string.IsNullOrEmpty(l)) tagLayers.Add(l);
                }
            }
            catch { }

            var facts = new List<LandscapeSuite.Core.OriginFacts>();
            var landPt = new Dictionary<string, Point3d>(StringComparer.OrdinalIgnoreCase);
            var tagHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                Entity e; string cls;
                try
                {
                    // Multileaders are recognised by id before their class is read. Anything that
                    // is neither a multileader nor an INSERT is skipped without being opened.
                    if (IsMLeaderId(id)) { cls = "MULTILEADER"; e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                    else
                    {
                        cls = id.ObjectClass == null ? "" : id.ObjectClass.DxfName;
                        if (cls != "INSERT") continue;
                        e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    }
                }
                catch { continue; }
                if (e == null || e.IsErased) continue;

                string h = e.Handle.ToString();

                if (!(e is MLeader))
                {
                    // A dynamic instance is an INSERT with the OTHER name — its label is
                    // the dynamic block's own name, not the anonymous one's, so the name
                    // is read off the dynamic definition.
                    BlockReference br = e as BlockReference;
                    if (br == null || !IsOurBubbleName(BlockNameOf(br, tr))) continue;
                    // A bubble that carries a plant identity is not filed here.
                    if (IsOurBubbleInsideAnything(br)) continue;
                    facts.Add(new LandscapeSuite.Core.OriginFacts { Handle = h, LooksOurs = true });
                    ids[h] = id;
                    continue;
                }

                MLeader ml = e as MLeader;
                tagHandles.Add(h);
                ids[h] = id;
                var wore = TagOriginStamp.Read(ml);
                var f = new LandscapeSuite.Core.OriginFacts
                {
                    Handle = h,
                    Stamp = wore,
                    TwiceCopy = twice.Contains(h),
                };
                f.SuiteTag = CarriesSuiteStamp(ml);
                // The layer, word and arrow facts are gathered only for tags with no stamp and no
                // suite xdata. Stamped tags are judged on their marks alone.
                if (wore == null && !f.SuiteTag)
                {
                    f.LooksOurs = DressedAsOurs(ml, tr, tagLayers);
                    // The printed-code check runs only when the tag's dress did not already mark
                    // it as ours.
                    if (!f.LooksOurs)
                        f.PrintsOurCode = LandscapeSuite.Core.TagOrigin.PrintsCode(
                            WordsOf(ml, tr), null);
                    // THE ARROW — where it stands decides whether it lands on ours.
                    Point3d arrow;
                    if (ArrowOf(ml, out arrow)) landPt[h] = arrow;
                }
                facts.Add(f);
            }

            // A stamped tag whose anchor is another tag: does that anchor still stand?
            foreach (var f in facts)
                if (f.Stamp != null
                    && !string.Equals(f.Stamp.Own, f.Handle, StringComparison.OrdinalIgnoreCase))
                    f.StampedTagStands = tagHandles.Contains(f.Stamp.Own);

            // Only when some tag has an arrow to test — otherwise skip the boundary
            // collection.
            if (landPt.Count > 0)
            {
                List<Extents3d> boxes = OurBoxes(db, tr);
                foreach (var f in facts)
                {
                    Point3d lp;
                    if (landPt.TryGetValue(f.Handle, out lp))
                        f.LandsOnOurs = boxes.Any(b => Inside(b, lp));
                }
            }

            foreach (var f in facts)
            {
                string stray = LandscapeSuite.Core.TagOrigin.Judge(f, here);
                // Judge returns an empty string for a tag it accepts. Only non-empty verdicts go
                // into the result.
                if (stray.Length > 0) read[f.Handle] = stray;
            }
            return read;
        }

        // THE QUICK FRONT DOOR: the two checks that are needed to refuse BEFORE
        // any mouse pick (appdata + layer owner), without the drawing-wide
        // reads OriginRead makes. Must agree with Judge's rules 1 and 2
        // exactly — they are the same rules, fewer facts.
        internal static LandscapeSuite.Core.OriginFacts OriginQuick(MLeader ml, Transaction tr)
        {
            if (ml == null) return null;
            var f = new LandscapeSuite.Core.OriginFacts();
            try { f.Handle = ml.Handle.ToString(); } catch { f.Handle = ""; }
            f.Stamp = TagOriginStamp.Read(ml);
            f.SuiteTag = CarriesSuiteStamp(ml);
            // This must match OriginRead's handling of StampedTagStands. A live tag that has been
            // moved out of model space does not count as standing.
            if (f.Stamp != null
                && !string.Equals(f.Stamp.Own, f.Handle, StringComparison.OrdinalIgnoreCase))
            {
                // True only when the anchor is a live tag in model space.
                try
                {
                    ObjectId own;
                    Database db = ml.Database;
                    if (db != null && TryHandle(db, f.Stamp.Own, out own)
                        && !own.IsNull && !own.IsErased
                        && IsMLeaderId(own))
                    {
                        MLeader anchor = tr.GetObject(own, OpenMode.ForRead) as MLeader;
                        f.StampedTagStands = anchor != null
                            && !anchor.IsErased
                            && anchor.OwnerId == SymbolUtilityServices.GetBlockModelSpaceId(db);
                    }
                }
                catch { f.StampedTagStands = false; }
            }
            // The same gate as OriginRead: layer and dress are checked only for unmarked tags.
            if (f.Stamp == null && !f.SuiteTag)
            {
                var tagLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (string dom in LandscapeSuite.Core.TagLayers.Domains)
                    {
                        // No leak layer: the leak domain is paint, and "Tag leak" names no
                        // layer (the owner-layer clause skips an empty name).
                        string l = LandscapeSuite.Core.TagLayers.LayerFor(dom);
                        if (!string.IsNullOrEmpty(l)) tagLayers.Add(l);
                    }
                }
                catch { }
                f.LooksOurs = DressedAsOurs(ml, tr, tagLayers);
            }
            return f;
        }

        // THE BALLOON'S OWN WORDS, for the dialog's hover — hovering asks this
        // one tag, once.
        internal static string HoverMTextWords(MLeader ml)
        {
            try
            {
                if (ml != null && ml.ContentType == ContentType.MTextContent && ml.MText != null)
                    return ml.MText.Text ?? "";
            }
            catch { }
            return "";
        }

        // Any of THIS suite's own appids on a drawn leader: the callout's own, the
        // block tag's, the halo tag's, the count group's and the coordinate tag's.
        internal static bool CarriesSuiteStamp(MLeader ml)
        {
            foreach (string app in new[] { "LS_CALLOUT", Annotation.BlockTagPlacer.AppName,
                "LSUITE_HTAG", GroupAppName, "LS_COORDTAG" })
            {
                // A read failure for one appid is ignored and the next appid is tried. The method
                // is true when any of them is present.
                try { if (ml.GetXDataForApplication(app) != null) return true; }
                catch { }
            }
            return false;
        }

        // A tag dressed as ours without a mark: our own leader style, our own
        // bubble block, or one of the house's tag layers. All read-only —
        // callers run on the command's own transaction.
        private static bool DressedAsOurs(MLeader ml, Transaction tr, ICollection<string> tagLayers)
        {
            // "LS_COORDTAG" joins the bubble-builder marks: the restyle retirement
            // only restyles "LS_CALLOUT" tags, so a coord tag would otherwise not
            // count as ours.
            try
            {
                if (!ml.MLeaderStyle.IsNull)
                {
                    MLeaderStyle ms = tr.GetObject(ml.MLeaderStyle, OpenMode.ForRead) as MLeaderStyle;
                    if (ms != null
                        && (string.Equals(ms.Name, "LS_CALLOUT", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(ms.Name, "LS_COORDTAG", StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
            }
            catch { }
            try
            {
                // Only block balloons are checked by block name. An mtext balloon falls through to
                // the layer test.
                if (ml.ContentType == ContentType.BlockContent && !ml.BlockContentId.IsNull)
                {
                    BlockTableRecord bt = tr.GetObject(ml.BlockContentId, OpenMode.ForRead)
                        as BlockTableRecord;
                    // IsOurBubbleName — the same predicate the insert test uses, so
                    // "ours" means one thing in both places.
                    if (bt != null && IsOurBubbleName(bt.Name)) return true;
                }
            }
            catch { }
            // THE HOUSE'S OWN TAG LAYER, for a tag that carries no other mark.
            try
            {
                if (tagLayers != null
                    && tagLayers.Contains(ml.Layer ?? ""))
                    return true;
            }
            catch { }
            return false;
        }

        // Our own bubble blocks by NAME: the bubble-building blocks (LS_COB_*) or a
        // coordinate bubble.
        internal static bool IsOurBubbleName(string name)
        {
            // A null or empty name is never ours.
            return !string.IsNullOrEmpty(name)
                && (name.StartsWith(CobPrefix, StringComparison.OrdinalIgnoreCase)
                    || LandscapeSuite.Core.SetOut.CoordStamp.LooksLikeCoordBubble(name));
        }
        private static string BlockNameOf(BlockReference br, Transaction tr)
        {
            try
            {
                // A dynamic insert's own record is anonymous, so the name is taken from the
                // dynamic definition so that it matches the bubble prefix.
                ObjectId def = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                BlockTableRecord btr = tr.GetObject(def, OpenMode.ForRead) as BlockTableRecord;
                return btr == null ? "" : btr.Name;
            }
            catch { return ""; }
        }
        // True when the bubble insert carries a plant identity of its own.
        private static bool IsOurBubbleInsideAnything(BlockReference br)
        {
            try
            {
                string code, variant;
                return LandscapeSuite.Core.CountEngine.PlantIdentity(br, out code, out variant);
            }
            catch { return false; }
        }

        // The balloon's words, whatever it is built from: an mtext balloon's text,
        // or a block balloon's attributes joined by spaces.
        private static string WordsOf(MLeader ml, Transaction tr)
        {
            try
            {
                if (ml.ContentType == ContentType.MTextContent && ml.MText != null)
                    return ml.MText.Text ?? "";
                if (ml.ContentType == ContentType.BlockContent && !ml.BlockContentId.IsNull)
                {
                    BlockTableRecord bt = tr.GetObject(ml.BlockContentId, OpenMode.ForRead)
                        as BlockTableRecord;
                    if (bt == null) return "";
                    var lines = new List<string>();
                    foreach (ObjectId id in bt)
                    {
                        // Only attribute definitions have a matching attribute on the tag. Other
                        // objects in the block are skipped.
                        if (tr.GetObject(id, OpenMode.ForRead) as AttributeDefinition == null)
                            continue;
                        try
                        {
                            AttributeReference ar = ml.GetBlockAttribute(id);
                            if (ar != null) lines.Add(ar.TextString ?? "");
                        }
                        catch { }
                    }
                    // Attributes are joined in the block's definition order, so two attributes "A"
                    // and "3" read as "A 3".
                    return string.Join(" ", lines.ToArray());
                }
            }
            catch { }
            return "";
        }

        // ---- THE ARROW OF A TAG ----------------------------------------------------
        // The drawn tip of the leader's first leg. False when there is no tip to read.
        private static bool ArrowOf(MLeader ml, out Point3d ap)
        {
            ap = Point3d.Origin;
            // The first vertex of the first leader line is read. A tag with no leader throws, and
            // that gives false.
            try { ap = ml.GetFirstVertex(FirstLeaderLine(ml)); return true; }
            catch { return false; }
        }

        // The extents of our own plants in model space (inserts and hatches that
        // carry a plant identity).
        private static List<Extents3d> OurBoxes(Database db, Transaction tr)
        {
            var list = new List<Extents3d>();
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                string cls;
                try { cls = id.ObjectClass == null ? "" : id.ObjectClass.DxfName; }
                catch { continue; }
                // Plant shapes are looked for only among inserts and hatches. Everything else is
                // skipped before it is opened.
                if (cls != "INSERT" && cls != "HATCH") continue;
                try
                {
                    Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null || ent.IsErased) continue;
                    string ck, cv;
                    if (!LandscapeSuite.Core.CountEngine.PlantIdentity(ent, out ck, out cv)) continue;
                    Extents3d b;
                    // An entity whose extents cannot be read is left out, so a point over it is
                    // never reported as landing on ours.
                    if (LandscapeSuite.Core.SafeExtents.TryGet(ent, out b)) list.Add(b);
                }
                catch { }
            }
            return list;
        }

        private static bool Inside(Extents3d b, Point3d p)
        {
            // Only X and Y are compared, so elevation never stops a point from landing.
            return LandscapeSuite.Core.TagOrigin.Lands(
                b.MinPoint.X, b.MinPoint.Y, b.MaxPoint.X, b.MaxPoint.Y, p.X, p.Y);
        }

        // THE WORDS A TAG'S BALLOON PRINTS, by attdef id — BLOCK balloons only:
        //   "LS_COORDTAG" xdata -> decoded east / north onto the coordinate attdefs;
        //   otherwise the words kept per role ("code", "qty") for this tag.
        // No stamp and no kept words -> empty, and the bubble block's own texts stay.
        // KEY BY ID, not by TAG: tags share attdef tags, and a by-tag pick could
        // show another role's words.
        internal static Dictionary<ObjectId, string> PaperWords(MLeader ml, Transaction tr)
        {
            var map = new Dictionary<ObjectId, string>();
            try
            {
                if (ml == null || tr == null || ml.ContentType != ContentType.BlockContent) return map;
                BlockTableRecord bt = tr.GetObject(ml.BlockContentId, OpenMode.ForRead)
                    as BlockTableRecord;
                if (bt == null) return map;

                List<string> coordWords = ReadCoordWords(ml, "LS_COORDTAG");
                // A coordinate stamp takes priority. Once it is present, any kept role words for
                // the tag are ignored.
                if (coordWords != null && coordWords.Count > 0)
                {
                    LandscapeSuite.Core.SetOut.CoordStampData dec =
                        LandscapeSuite.Core.SetOut.CoordStamp.Decode(coordWords);
                    ObjectId eId, nId;
                    if (dec != null && CoordAttdefs(bt, tr, out eId, out nId))
                    {
                        if (!eId.IsNull) map[eId] = dec.East ?? "";
                        if (!nId.IsNull) map[nId] = dec.North ?? "";
                    }
                    // The map is returned even if decoding fails or no attdef is found. An empty
                    // map leaves the block's own texts in place.
                    return map;  // callout words stay from the bubble block
                }

                // tag-role words kept for this tag; none kept -> the bubble's block texts.
                Dictionary<string, string> w;
                // The kept words are copied under the lock, and the copy is read outside it, so a
                // concurrent update cannot change them mid-read.
                lock (_wornGate)
                {
                    Dictionary<string, string> d;
                    // A tag with no kept entry, or a null one, returns an empty map and keeps its
                    // block texts.
                    if (!_worn.TryGetValue(ml.ObjectId, out d) || d == null) return map;
                    w = new Dictionary<string, string>(d, StringComparer.OrdinalIgnoreCase);
                }
                foreach (string role in new[] { "code", "qty" })
                {
                    string text;
                    if (!w.TryGetValue(role, out text) || text == null) continue;
                    ObjectId id = RoleAttdef(bt, tr, role);
                    // The attdef is resolved per role by id. A role with no attdef in this bubble
                    // block is skipped.
                    if (!id.IsNull) map[id] = CodeAsWritten(text);
                }
            }
            catch (Exception ex)
            {
                // The dialog's bookkeeping (handles, order) proceeds and the bubble
                // falls back to the block's own texts until it is placed again.
                LandscapeSuite.Core.Fault.Note(
                    "CalloutPlacer.PaperWords — a tag's words were not known", ex);
            }
            return map;
        }
    }
}
