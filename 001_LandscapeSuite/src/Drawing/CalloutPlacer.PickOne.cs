/*
 * Resolves a single pick or click into one tagging target and then writes a callout for it, either
 * automatically or by hand. Resolve tries candidates in a fixed order (block, then run, then
 * hatch), lets the lock and TagRuns decide among them, and gathers the plant id, name, variant,
 * handle and arrow point into a OneTarget. AutoOne sends blocks to the block placer and sends runs
 * and hatches through the tidy engine. ManualOne drives a jig through the landing steps.
 * TagRunsAtOnce builds run targets in one read pass and then feeds each one to AutoOne. Each read
 * runs under the read lock inside its own committed transaction, and each hatch tag must be
 * stamped with its hatch's handle or it is erased.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Annotation;
using LandscapeSuite.Annotation.Tidy;
using LandscapeSuite.Core;
using AcColors = Autodesk.AutoCAD.Colors;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace LandscapeSuite.Drawing;

/// <summary>
/// Tags the ONE thing you pick: a planting block, a run or a hatch bed.
/// The tag is placed either automatically or by hand. Untagged runs can
/// also be tagged all at once.
/// </summary>

public static partial class CalloutPlacer
{
    // A picked object must be Suite work. It is resolved to its whole item.
    // The first candidate is the block under the pick: a direct hit, else the
    // nearest centre within the plant's own radius or the pick radius. The
    // next is a run in the pick box. The last is the hatch bed around the
    // point. Each candidate is taken only where the lock allows it.
    private static OneTarget Resolve(Document doc, ObjectId picked, Point3d pickW,
                                     List<OnePlant> plants, TagRuns.TagOne st, bool auto)
    {
        Editor ed = doc.Editor;
        // pickR has two uses: it is a minimum reach when matching plants, and it is the half-size
        // of the run pick box; a value of zero or less skips the run search.
        double pickR = PickRadius();
        // At most one of these is set by the direct hit; the later searches fill in only those
        // still null.
        ObjectId blockPick = ObjectId.Null, runPick = ObjectId.Null, hatchPick = ObjectId.Null;
        try
        {
            using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // A direct hit counts only when ReadPlant accepts the entity as Suite work; any
                // other entity type leaves all three candidates null.
                if (tr.GetObject(picked, OpenMode.ForRead) is Entity pe &&
                    ReadPlant(pe, out _, out _))
                {
                    if (pe is BlockReference) blockPick = picked;
                    else if (pe is Hatch) hatchPick = picked;
                    else if (pe is Curve) runPick = picked;
                }
                tr.Commit();
            }
        }
        catch { }

        // no block hit directly: the nearest plant whose reach covers the pick
        if (blockPick.IsNull && plants != null)
        {
            // Keeps the closest qualifying plant, measured in plan only, with Z ignored.
            double best = double.MaxValue;
            foreach (OnePlant p in plants)
            {
                double d = System.Math.Sqrt(
                    (p.Info.P.X - pickW.X) * (p.Info.P.X - pickW.X) +
                    (p.Info.P.Y - pickW.Y) * (p.Info.P.Y - pickW.Y));
                // A plant qualifies when the pick lies within the larger of its own radius and
                // pickR. Example: a plant at (10,0) with R 2, pickR 0.5 and a pick at (11,0) gives
                // d = 1 ≤ 2, so it qualifies.
                if (d <= System.Math.Max(p.R, pickR) && d < best)
                {
                    best = d;
                    blockPick = p.Id;
                }
            }
        }

        // A block blocks the later searches only when the lock also allows blocks; under a Run or
        // Hatch lock, the search moves on.
        bool blockPicked = !blockPick.IsNull && (st.Lock == LandscapeSuite.Core.TagRuns.Kind.None ||
                                                 st.Lock == LandscapeSuite.Core.TagRuns.Kind.Block);
        // The crossing-window run search runs only when no usable block was found, no run was hit
        // directly, and the lock permits runs.
        if (!blockPicked && runPick.IsNull && pickR > 0 &&
            (st.Lock == LandscapeSuite.Core.TagRuns.Kind.None || st.Lock == LandscapeSuite.Core.TagRuns.Kind.Run))
            runPick = RunNear(doc, pickW, pickR);
        bool runPicked = !runPick.IsNull && (st.Lock == LandscapeSuite.Core.TagRuns.Kind.None ||
                                             st.Lock == LandscapeSuite.Core.TagRuns.Kind.Run);
        // The hatch search is the last resort, used only when neither an allowed block nor an
        // allowed run exists.
        if (!blockPicked && !runPicked && hatchPick.IsNull &&
            (st.Lock == LandscapeSuite.Core.TagRuns.Kind.None || st.Lock == LandscapeSuite.Core.TagRuns.Kind.Hatch))
            hatchPick = HatchAt(doc, pickW);

        // The final kind comes from which candidates exist plus the lock; None means the pick is
        // refused.
        LandscapeSuite.Core.TagRuns.Kind chosen = TagRuns.Resolve(
            !blockPick.IsNull, !runPick.IsNull, !hatchPick.IsNull, st.Lock);
        if (chosen == LandscapeSuite.Core.TagRuns.Kind.None)
        {
            // Refused receives the same four inputs as Resolve, so the message explains that exact
            // refusal.
            ed.WriteMessage("\n" + Brand.LinePrefix + " " + TagRuns.Refused(
                !blockPick.IsNull, !runPick.IsNull, !hatchPick.IsNull, st.Lock) + "\n");
            return null;
        }
        // The default arm covers Hatch, because None has already returned above.
        ObjectId target = chosen switch
        {
            LandscapeSuite.Core.TagRuns.Kind.Run => runPick,
            LandscapeSuite.Core.TagRuns.Kind.Block => blockPick,
            _ => hatchPick,
        };

        // The second read fills in the details of the one chosen entity only.
        OneTarget tg = new OneTarget { Kind = chosen, Id = target };
        try
        {
            using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // A target that is not an Entity throws here and ends up in the catch, which
                // returns null.
                Entity ent = (Entity)tr.GetObject(target, OpenMode.ForRead);
                ReadPlant(ent, out string pid, out string pname);
                tg.Pid = pid; tg.Pname = pname;
                tg.Vkey = VariantOf(ent);
                tg.Handle = ent.Handle.ToString();
                // Arrow point by kind: a block uses its own point, a hatch uses the pick itself,
                // and a run uses either its middle or the nearest point on it.
                if (chosen == LandscapeSuite.Core.TagRuns.Kind.Block)
                    tg.Arrow = EntityPoint(ent);
                else if (chosen == LandscapeSuite.Core.TagRuns.Kind.Hatch)
                {
                    tg.Arrow = pickW;
                    // For a hatch, the area and the suffix listing its plants are read in the same
                    // transaction as the hatch.
                    tg.Area = HatchAreaM2((Hatch)ent, doc.Database, tr);
                    tg.BedSfx = BedPlantsSuffix((Hatch)ent, tr);    // the plants it carries
                }
                else
                {
                    Curve crv = (Curve)ent;
                    tg.LenM = CurveLengthM(crv, doc.Database);
                    tg.HedgePlants = HedgeStamp.Plants(crv);          // -1 = not a hedge
                    // automatic: on the middle of the run; picked: the point
                    // on the curve nearest the pick
                    tg.Arrow = auto ? RunMiddle(crv, ent) : crv.GetClosestPointTo(pickW, false);
                }
                tr.Commit();
            }
        }
        catch (System.Exception ex)
        {
            // Any read failure is logged under this label and produces no target.
            Fault.Note("CalloutPlacer.TagOneAny — reading the target", ex);
            return null;
        }
        // If ReadPlant left no plant id, the entity is not Suite work and nothing is tagged.
        if (tg.Pid == null)
        { ed.WriteMessage("\n" + Brand.LinePrefix + " Not a Suite-placed item — skipped.\n"); return null; }
        return tg;
    }

    // the middle along a flat polyline, bulges included; any other curve
    // falls back to the entity's own point
    private static Point3d RunMiddle(Curve crv, Entity ent)
    {
        // Only a polyline with at least two vertices whose normal is world Z is measured; anything
        // else takes the entity point.
        if (crv is Polyline pl && pl.NumberOfVertices >= 2 &&
            pl.Normal.IsEqualTo(Vector3d.ZAxis))
        {
            try
            {
                // Copies the vertices and bulges into plain arrays so that MiddleAlong can walk
                // arcs as well as straight segments.
                int n = pl.NumberOfVertices;
                double[] px = new double[n], py = new double[n], bg = new double[n];
                for (int i = 0; i < n; i++)
                {
                    Point2d q = pl.GetPoint2dAt(i);
                    px[i] = q.X; py[i] = q.Y; bg[i] = pl.GetBulgeAt(i);
                }
                // When MiddleAlong reports failure, control falls through to the entity point; the
                // Z value comes from the polyline's elevation.
                if (TagRuns.MiddleAlong(px, py, bg, pl.Closed, out double mx, out double my))
                    return new Point3d(mx, my, pl.Elevation);
            }
            catch { }
        }
        // This is also where control lands when the vertex read throws.
        return EntityPoint(ent);
    }

    // the smallest Suite hatch whose loops hold the picked point
    private static ObjectId HatchAt(Document doc, Point3d pickW)
    {
        // best and bestArea track the smallest enclosing hatch found so far; Null comes back when
        // none encloses the point.
        ObjectId best = ObjectId.Null;
        double bestArea = double.MaxValue;
        Point2d p = new Point2d(pickW.X, pickW.Y);
        try
        {
            using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in ModelSpaceRead(doc.Database, tr))
                {
                    // The DXF name filter skips non-hatches without opening them.
                    if (id.ObjectClass.DxfName != "HATCH") continue;
                    Hatch h;
                    try { h = tr.GetObject(id, OpenMode.ForRead) as Hatch; }
                    catch { continue; }
                    // Hatches that are not Suite work, or that have no readable extents, are
                    // skipped.
                    if (h == null || !ReadPlant(h, out _, out _) ||
                        !SafeExtents.TryGet(h, out Extents3d e)) continue;
                    // A cheap rejection by bounding box runs before the costlier loop test.
                    if (p.X < e.MinPoint.X || p.X > e.MaxPoint.X ||
                        p.Y < e.MinPoint.Y || p.Y > e.MaxPoint.Y) continue;
                    // Size is compared by bounding-box area, not by the true hatch area; a box of
                    // 4 by 3 scores 12.
                    double a = (e.MaxPoint.X - e.MinPoint.X) * (e.MaxPoint.Y - e.MinPoint.Y);
                    // Only a strictly smaller box can replace the current best, so among equal
                    // sizes the first one found is kept.
                    if (a >= bestArea) continue;
                    HatchRegion src = null;
                    try { src = LooseHatchSource.Build(h); } catch { src = null; }
                    if (src == null) continue;
                    // Counts how many loops contain the point. An odd count means inside: a point
                    // in an outer loop and in an island loop gives 2, so it is outside.
                    int cross = 0;
                    foreach (Point2d[] lp in src.Loops)
                        if (Geo.PtInPoly(p, lp)) cross++;
                    if (cross % 2 == 1) { best = id; bestArea = a; }
                }
                tr.Commit();
            }
        }
        catch (System.Exception ex) { Fault.Note("CalloutPlacer.HatchAt", ex); }
        return best;
    }

    // the first Suite-stamped run (a curve, not a hatch) in the pick box
    // around the click; nothing found → null
    private static ObjectId RunNear(Document doc, Point3d pickW, double r)
    {
        try
        {
            // The crossing window is built in current UCS coordinates, so the world pick is moved
            // into the UCS first.
            Matrix3d w2c = doc.Editor.CurrentUserCoordinateSystem;
            Point3d c = pickW.TransformBy(w2c.Inverse());
            // A square of side 2r around the click. Example: r 0.5 at (10,5) gives corners
            // (9.5,4.5) and (10.5,5.5).
            PromptSelectionResult psr = doc.Editor.SelectCrossingWindow(
                new Point3d(c.X - r, c.Y - r, c.Z), new Point3d(c.X + r, c.Y + r, c.Z));
            // An empty or failed selection yields Null, which lets the hatch search run.
            if (psr.Status != PromptStatus.OK || psr.Value == null)
                return ObjectId.Null;
            using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in psr.Value.GetObjectIds())
                {
                    Entity e;
                    try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; }
                    catch { continue; }
                    // Keeps curves only; hatches are left to HatchAt.
                    if (e == null || !(e is Curve) || e is Hatch) continue;
                    // The first Suite-stamped curve in selection order wins; there is no
                    // comparison by distance.
                    if (ReadPlant(e, out _, out _))
                    {
                        // The transaction is committed before the early return, matching the
                        // normal exit path.
                        tr.Commit();
                        return id;
                    }
                }
                tr.Commit();
            }
        }
        catch { }
        return ObjectId.Null;
    }

    // whether the block is already tagged: it is a valid block and the
    // untagged scan leaves nothing
    private static bool AlreadyTagged(Document doc, ObjectId blockId)
    {
        try
        {
            using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The untagged scan is limited to this one block; totalValid counts how many of
                // the scoped blocks the scan accepted.
                List<ObjectId> untagged = UntaggedBlockIds(doc.Database, tr,
                    new HashSet<ObjectId> { blockId },
                    out int totalValid, out _, true);
                tr.Commit();
                // True only when the block was accepted and the scan left nothing untagged; a
                // rejected block counts as not tagged.
                return totalValid > 0 && untagged.Count == 0;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Places one tag automatically. A block goes through the block placer;
    /// a run or a hatch goes through the tidy engine with the existing tags
    /// and the plants as obstacles. A hatch tag that cannot be stamped as
    /// its hatch's is removed again.
    /// </summary>
    private static async Task<OneLaid> AutoOne(Document doc, Database db, OneTarget tg,
        string code, string qty, List<OnePlant> plants)
    {
        Editor ed = doc.Editor;
        // The variant key is turned into the species class string passed to both placers.
        string speciesClass = CountEngine.VariantSlug(tg.Vkey);
        if (tg.Kind == LandscapeSuite.Core.TagRuns.Kind.Block)
        {
            BlockTagPlacer.OneResult one = await BlockTagPlacer.PlaceOne(doc, db, tg.Id, code, qty,
                                                                         tg.Pid, tg.Pname, speciesClass, false);
            // Each block failure path prints its own message and returns null, so callers only
            // need to test for null.
            if (one.Stop != null)
            { ed.WriteMessage("\n" + Brand.LinePrefix + " " + one.Stop + "\n"); return null; }
            if (one.AlreadyTagged)
            { ed.WriteMessage("\n" + Brand.LinePrefix + " " + TagRuns.AlreadyTagged(code, tg.Pname) + "\n"); return null; }
            // A null id with Unstamped set means the tag was drawn and then removed because it
            // could not be stamped.
            if (one.Id.IsNull)
            {
                ed.WriteMessage(one.Unstamped
                    ? "\n" + Brand.LinePrefix + " the tag on " + tg.Pname +
                      " was drawn but could NOT be marked as ours, so it was removed — " +
                      tg.Pname + " is still untagged.\n"
                    : "\n" + Brand.LinePrefix + " couldn't place a tag on " + tg.Pname + ".\n");
                return null;
            }
            // An amber result records its Past and Under values first; the marking pass then runs
            // after the record is written.
            if (TagRuns.Amber(one.Past, one.Under))
                TagLr1.Stamp(doc, new List<TagLr1.Amber> {
                    new TagLr1.Amber { Id = one.Id, Hatch = false, Past = one.Past, Under = one.Under } });
            if (TagRuns.Amber(one.Past, one.Under))
                MarkAmberAdd(doc, one.Id);
            // Clashing from the block placer becomes NoRoom, which callers use to stamp the tag.
            return new OneLaid { Id = one.Id, NoRoom = one.Clashing, Limits = one.Limits };
        }

        // Runs and hatches share this engine path; the session supplies the frame origin and the
        // bubble geometry.
        ComputedTagSession sess = BeginComputedTags(doc, db);
        BlockTagPlan.MetersPerUnit(db);
        LandscapeSuite.Annotation.LeaderLadder.Geometry geo = HatchTagLadder.Geo(sess, TidyBridge.UnitsOf(db).K);
        TidyUnits tu = TidyBridge.UnitsOf(db);
        TidyOptions to = TidyBridge.Options(true, sess, geo,
                                            tu, () => BlockTagPlan.UserPressedEsc());
        // The engine works in a frame whose origin is the session's X and Y; the arrow is moved
        // into it here and back out through Candidate.
        TidyBridge.Frame fr = new TidyBridge.Frame(sess.X, sess.Y);
        TidyInput inp = new TidyInput { K = tu.K, M = tu.M, O = to };
        Pt ap = fr.To(tg.Arrow);
        // A single point target with id "one" and radius 0; the result is found again below by
        // that same id.
        inp.Targets.Add(new TidyTarget {
            Id = "one", Code = tg.Pid, Kind = TidyKind.Block,
            X = ap.X, Y = ap.Y, R = 0 });
        // The site bounds come from this one target and the options.
        inp.Bounds = TidyBridge.Site(inp.Targets, to);
        List<double[]> fixB = new List<double[]>();
        List<Point3d> fixP = new List<Point3d>();
        List<Point3d[]> fixL = new List<Point3d[]>();
        // Existing tags become fixed obstacles, so the new tag avoids them rather than moving
        // them.
        ExistingTagObstacles(db, sess, fixB, fixP, fixL, null);
        List<BlockInfo> onePlants = new List<BlockInfo>();
        // The plants to keep clear of are passed as their BlockInfo records.
        if (plants != null) foreach (OnePlant pp in plants) onePlants.Add(pp.Info);
        TidyBridge.Obstacles(inp, fr, onePlants, fixB, fixL, null);

        TidyResult res = TidyEngine.Run(inp);
        // A safety stop message from the bridge ends the placement before anything is drawn.
        string stop = TidyBridge.SafetyStop(res, inp, db);
        if (stop != null) { ed.WriteMessage("\n" + Brand.LinePrefix + " " + stop + "\n"); return null; }
        TidyTag tt = null;
        foreach (TidyTag x in res.Tags) if (x.Id == "one") { tt = x; break; }
        // A stopped run, or one without the "one" tag, has no placement to use.
        if (res.Stopped || tt == null)
        {
            ed.WriteMessage("\n" + Brand.LinePrefix + " The engine found no place for that tag.\n");
            return null;
        }
        // Converts the engine's tag back into an angle, length, side, bubble attachment and
        // landing in drawing terms.
        var cand = TidyBridge.Candidate(fr, tt, geo, res.Layout);   // the engine's ONE geometry
        if (cand == null) { ed.WriteMessage("\n" + Brand.LinePrefix + " The engine found no place for that tag.\n"); return null; }
        ObjectId id = await PlaceComputedTag(doc, db, sess,
                                             tg.Arrow, cand.AngleRad, cand.Length,
                                             code, qty, tg.Pid, tg.Pname,
                                             cand.Side, speciesClass, cand.BubbleAttach, cand.Landing);
        if (id.IsNull)
        { ed.WriteMessage("\n" + Brand.LinePrefix + " couldn't place a tag on " + tg.Pname + ".\n"); return null; }
        // The hatch stamp is tried at most twice; the second call happens only when the first
        // returns false.
        if (tg.Kind == LandscapeSuite.Core.TagRuns.Kind.Hatch &&
            !HatchTagAll.StampTag(doc, id, tg.Pid, tg.Handle)
            && !HatchTagAll.StampTag(doc, id, tg.Pid, tg.Handle))
        {
            // stamped neither time: erase the tag rather than leave it unmarked
            try
            {
                // The erase needs a document write lock and its own transaction, since the
                // placement has already been committed.
                using (doc.LockDocument())
                using (Transaction tr2 = db.TransactionManager.StartTransaction())
                {
                    Entity ee = tr2.GetObject(id, OpenMode.ForWrite) as Entity;
                    if (ee != null && !ee.IsErased) ee.Erase();
                    tr2.Commit();
                }
            }
            catch { }
            ed.WriteMessage("\n" + Brand.LinePrefix + " the tag on " + tg.Pname +
                            " could NOT be marked as its hatch's, so it was removed.\n");
            return null;
        }
        // Amber results are recorded as hatch-kind findings and then marked together with the
        // existing ones.
        if (TagRuns.Amber(tt.Past, tt.Under))
        {
            TagLr1.Stamp(doc, new List<TagLr1.Amber> {
                new TagLr1.Amber { Id = id, Hatch = true, Past = tt.Past, Under = tt.Under } });
            MarkAmberAdd(doc, id);
        }
        // NoRoom is the inverse of the engine's Clear flag; Limits is rendered in the drawing's
        // units.
        return new OneLaid { Id = id, NoRoom = !tt.Clear,
                             Limits = TidyBridge.LimitsLine(res.Limits, tu) };
    }

    // marks the current amber findings plus the tag just written
    private static void MarkAmberAdd(Document doc, ObjectId id)
    {
        try
        {
            List<ObjectId> bad = new List<ObjectId>();
            // Collects the current scan findings; the new tag is added only if the scan did not
            // already list it.
            foreach (TagLr1.Finding x in TagLr1.Scan(doc)) bad.Add(x.Id);
            if (!bad.Contains(id)) bad.Add(id);   // the tag just written
            // Any failure during the scan or the marking is swallowed, so the tag that was laid
            // stays in place.
            MarkAmber(doc, bad);
        }
        catch { }
    }

    /// <summary>
    /// Places the tag by hand: drags pick the landing's start and end, then
    /// the tag is written in one undo group. Esc drops the tag.
    /// </summary>

    private static async Task<bool> ManualOne(Document doc, Database db, OneTarget tg,
        string code, string qty)
    {
        Editor ed = doc.Editor;
        // up maps UCS to world and p2u maps world to UCS; both the arrow and each dragged point
        // are moved into UCS for the state machine.
        Matrix3d up = ed.CurrentUserCoordinateSystem;              // UCS → world
        Matrix3d p2u = up.Inverse();                               // world → UCS
        ComputedTagSession sess = BeginComputedTags(doc, db);
        double bhw = BubbleHalfWFor(sess, code, qty);
        double textHW = 0, textDy = 0;          // the bubble's text half-height and its vertical offset
        // If the bubble geometry cannot be read, the jig draws with a zero text half-height and a
        // zero offset.
        try { var bb = TidyBridge.BubbleOf(sess); textHW = bb.HH; textDy = bb.Dy; } catch { textHW = 0; textDy = 0; }
        // The value passed is 5% of the text height with a floor of 1e-6; a text height of 2.5
        // gives 0.125.
        TagRuns.ManualTag st = new TagRuns.ManualTag(System.Math.Max(sess.TextH * 0.05, 1e-6));
        Point3d disp = tg.Arrow.TransformBy(p2u);
        st.Arrow(disp.X, disp.Y);
        // Each pass drags whichever landing point the state is waiting for, until the state
        // reaches Done.
        while (st.At != TagRuns.ManualTag.Step.Done)
        {
            bool landStart = st.At == TagRuns.ManualTag.Step.LandingStart;
            CalloutPlacer.ManualTagJig jig = new CalloutPlacer.ManualTagJig(
                st, tg.Arrow, landStart,
                up, bhw, textHW, textDy,
                "\n" + Brand.LinePrefix + " " + st.Prompt());
            // Any drag status other than OK counts as Esc; no undo group is open yet, so nothing
            // is written.
            if (ed.Drag(jig).Status != PromptStatus.OK)
            {
                st.Esc();                       // Esc: nothing written for this item
                ed.WriteMessage("\n" + Brand.LinePrefix +
                                " *Cancel* · that tag is dropped; Tag One goes on.\n");
                return false;
            }
            Point3d w = jig.Point.TransformBy(p2u);
            // A refusal is printed and the loop prompts again for whatever step the state is now
            // at.
            string refusal = landStart ? st.LandingStart(w.X, w.Y)
                                       : st.LandingEnd(w.X, w.Y);
            if (refusal != null) ed.WriteMessage("\n" + Brand.LinePrefix + " " + refusal + "\n");
        }
        // The undo group opens only after every point is chosen; the finally block closes it on
        // every return path after this line.
        bool grpM = await LandscapeSuite.Core.UndoGroup.Open(ed);
        try
        {
            // The angle, length, side and landing come from the state machine, and the bubble
            // half-width is the one computed up front.
            ObjectId id = await PlaceComputedTag(doc, db, sess,
                                                 tg.Arrow, st.Angle(), st.Length(),
                                                 code, qty, tg.Pid, tg.Pname, st.Side,
                                                 CountEngine.VariantSlug(tg.Vkey), bhw, st.Landing);
            if (id.IsNull)
            { ed.WriteMessage("\n" + Brand.LinePrefix + " couldn't place a tag on " + tg.Pname + ".\n"); return false; }
            // Same rule as the automatic path: two stamp attempts, then erase the tag and report
            // it.
            if (tg.Kind == LandscapeSuite.Core.TagRuns.Kind.Hatch &&
                !HatchTagAll.StampTag( doc, id, tg.Pid, tg.Handle)
                && !HatchTagAll.StampTag(doc, id, tg.Pid, tg.Handle)) {
                // stamped neither time: erase the tag rather than leave it unmarked
                try {
                    using (doc.LockDocument())
                    using (Transaction tr2 = db.TransactionManager.StartTransaction())
                    {
                        Entity ee = tr2.GetObject(id, OpenMode.ForWrite) as Entity;
                        if (ee != null && !ee.IsErased) ee.Erase();
                        tr2.Commit();
                    }
                }
                catch { }
                ed.WriteMessage("\n" + Brand.LinePrefix + " the tag on " + tg.Pname + 
                                " could NOT be marked as its hatch's, so it was removed.\n");
                return false;
            }

            // the same line a bulk pass writes
            double jobPerUnit = 1;
            // If reading fails, the job units per cell default to 1 and the waste factor defaults
            // to 0, so the summary line is still printed.
            try { jobPerUnit = CountEngine.JobPerUnitOf(db); }
            catch { jobPerUnit = 1; }
            double wasteF = 0;
            try { wasteF = LandscapeSuite.Core.Ink.FactorOf(db); }
            catch { wasteF = 0; }
            ed.WriteMessage("\n" + Brand.LinePrefix + " " + TagRuns.TaggedByHand(
                code, st.Landing, AnnoSettings.CellUnitName(), jobPerUnit, wasteF) + "\n");
            // The state advances only after a successful write.
            st.Next();
            return true;
        }
        finally { await LandscapeSuite.Core.UndoGroup.Close(ed, grpM); }
    }

    /// <summary>
    /// Tags every untagged run at once through the automatic pass.
    /// <c>scope</c> limits it to those runs (null = all). The tags on hedges
    /// are also added to <c>hedgeTags</c>. <c>openGroup</c> runs once before
    /// the first write. Returns the tags laid.
    /// </summary>

    internal static async Task<List<ObjectId>> TagRunsAtOnce(Document doc, Database db,
                                                  HashSet<ObjectId> scope = null, 
                                                  List<ObjectId> hedgeTags = null, 
                                                  Func<Task> openGroup = null)
    {
        List<ObjectId> laid = new List<ObjectId>();
        List<OneTarget> targets = new List<OneTarget>();
        // Every target is gathered in one read pass before anything is written.
        using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in UntaggedRunIds(db, tr))
            {
                // A non-null scope keeps only the runs it contains.
                if (scope != null && !scope.Contains(id)) continue;
                Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                Curve c  = e as Curve;
                // Entities that are not curves, or that have no plant id, are skipped.
                if (c == null || !ReadPlant(e, out string pid, out string pname) ||
                    string.IsNullOrEmpty(pid)) continue;   // a run always has one (guard)
                targets.Add(new OneTarget { Kind = LandscapeSuite.Core.TagRuns.Kind.Run,
                                            Id = id, Pid = pid, Pname = pname,
                                            Vkey = VariantOf(e), Handle = e.Handle.ToString(),
                                            LenM = CurveLengthM(c, db),
                                            Arrow = RunMiddle(c, e), HedgePlants = HedgeStamp.Plants(c) });
            }
            tr.Commit();
        }
        // With nothing to tag, openGroup is never called and an empty list is returned.
        if (targets.Count == 0) return laid;
        if (openGroup != null) await openGroup();
        // The context and the plant obstacles are loaded once and shared by every target.
        Ctx ctx = LoadCtx();
        List<OnePlant> plants = OnePlants(doc);     // the blocks to keep clear of
        foreach (OneTarget tg in targets)
        {
            string codeStr = CodeOnly(ctx, tg.Pid, tg.Pname, tg.Vkey);
            // a hedge's quantity comes from its plants; any other run falls
            // back to the instance quantity by its length
            string qty = TagRuns.HedgeQty(tg.HedgePlants, ShowsQty(ctx, tg.Pid))
                      ?? InstanceQty(ctx, tg.Pid, false, 0, true,
                                     tg.LenM, "");
            // A null result means AutoOne has already printed why, so that run is skipped.
            OneLaid r = await AutoOne(doc, db, tg, codeStr, qty, plants);
            if (r != null)
            {
                // A tag placed without enough room is stamped on its own right away.
                if (r.NoRoom) TagRoom.Stamp(doc, new List<ObjectId> { r.Id });
                laid.Add(r.Id);
                // A HedgePlants value of -1 marks a run that is not a hedge; a value of 0 or more
                // adds the tag to hedgeTags when that list was given.
                if (tg.HedgePlants >= 0) hedgeTags?.Add(r.Id);
            }
        }

        return laid;
    }
}
