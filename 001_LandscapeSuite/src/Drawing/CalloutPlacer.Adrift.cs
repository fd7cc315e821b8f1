using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;
using Kind = LandscapeSuite.Core.TagRuns.Kind;
using TagOne = LandscapeSuite.Core.TagRuns.TagOne;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>The code a tag carries — its written face on the current drawing is what must come back,
        /// not what was read from the plant.</summary>
        private static string WornCode(Transaction tr, ObjectId id)
        {
            // A tag that will not open, is not an MLeader, or has no code attribute yields "".
            try { var ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; return ml == null ? "" : (ReadCodeAttr(ml, tr) ?? ""); }
            catch { return ""; }
        }

        /// <summary>
        /// Adrift: the tags whose arrows no longer reach the plant they were taken from, gathered by the
        /// coverage read and each paired with the first of its plants that still stands. This read leaves
        /// the drawing untouched.
        /// </summary>
        public static AdriftRoll FindAdrift(Database db, Transaction tr)
        {
            var roll = new AdriftRoll();
            // Failed is set and Ran stays false, so callers can tell a failed read from an empty
            // one.
            if (db is null || tr is null) { roll.Failed = "there is no drawing to read"; return roll; }
            var sus = new List<SuspectTag>();
            try { CoverageIn(db, tr, null, sus); }
            catch (System.Exception exG) { roll.Failed = exG.Message; return roll; }
            foreach (var s in sus)
            {
                if (s is null) continue;
                // Suspects that could not be judged, or the overflow entry, add their N to
                // Unjudged and never enter the roll.
                if (s.Why == "unjudged" || s.Why == SusMore) { roll.Unjudged += s.N; continue; }
                // Count-only suspects and anything not adrift are skipped.
                if (s.Why != SusAdrift || s.IsCount) continue;
                if (s.TagId.IsNull)                             // a tag identified only by text (rare) — counted, never moved
                    roll.Unjudged++;
                else
                {
                    var at = new AdriftTag { TagId = s.TagId, IsArea = s.IsArea, Note = s.Note ?? "" };
                    foreach (ObjectId id in s.OnIds)
                        if (!id.IsNull)
                        {
                            try
                            {
                                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                if (e is null || e.IsErased) continue;
                                at.SubjectId = id; at.SubjectHandle = e.Handle.ToString();
                                // The subject's own type can set IsArea or IsBlock on top of what
                                // the suspect said.
                                if (e is Hatch) at.IsArea = true; else if (e is BlockReference) at.IsBlock = true;
                            }
                            catch { }
                            // The first subject that opens and is not erased wins. Later ones are
                            // not read.
                            if (!at.SubjectId.IsNull) break;
                        }
                    // An adrift tag whose plants are all gone or unreadable is dropped without
                    // being counted.
                    if (!at.SubjectId.IsNull) roll.Tags.Add(at);
                }
            }
            // Ran is true only once the coverage read completed. An empty Tags list then means
            // nothing is adrift.
            roll.Ran = true;
            return roll;
        }

        /// <summary>
        /// Erase the tags the department chose. Returns how many came away, how many were condemned, and
        /// why the answer is not all, so the one result screen under the sweep can report the whole errand
        /// as one sentence. One write transaction, committed only when every tag came away. A tag that will
        /// not open is counted, not erased, and then nothing is deleted.
        /// </summary>
        public static bool RemoveTags(Document doc, ICollection<ObjectId> ids, out int erased, out int condemned, out string why)
        {
            // condemned is the count asked for. A null or empty collection returns true with
            // nothing opened.
            erased = 0; condemned = ids == null ? 0 : ids.Count; why = null;
            if (condemned == 0) return true;
            if (doc is null) { why = "there is no drawing open"; return false; }
            int n = 0, failed = 0; string firstWhy = null;
            try
            {
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        try
                        {
                            if (id.IsNull) { failed++; if (firstWhy == null) firstWhy = "one of them was not an object"; continue; }
                            // The third argument lets an already-erased tag open, so it counts as
                            // erased instead of failing the whole batch.
                            var e = tr.GetObject(id, OpenMode.ForWrite, true) as Entity;
                            if (e is null) { failed++; if (firstWhy == null) firstWhy = "one of them is not an entity"; continue; }
                            // A tag that was already erased is still counted in n, because the
                            // goal is that it is gone.
                            if (!e.IsErased) e.Erase();
                            n++;
                        }
                        catch (System.Exception exR) { failed++; if (firstWhy == null) firstWhy = exR.Message; }
                    }
                    // Both checks are needed: failed counts the tags that threw or would not open,
                    // and n != condemned also catches a short count. Returning here without Commit
                    // disposes the transaction, so the erasures already made are rolled back.
                    if (failed > 0 || n != condemned)
                    {
                        // When something threw, failed is reported; otherwise the gap between
                        // asked and erased is reported.
                        why = (failed > 0 ? failed : condemned - n) + " of " + condemned + " tag(s) would not erase"
                            + (firstWhy != null ? " (" + firstWhy + ")" : "") + " — nothing was deleted";
                        return false;
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception exM)
            { why = "the removal could not be carried out (" + exM.Message + ") — nothing was deleted"; return false; }
            // erased is set only after the commit, so callers see zero on every false return.
            erased = n;
            return true;
        }

        public static string PackSuspect(SuspectTag s)
        {
            var inv = CultureInfo.InvariantCulture;
            // The field order is fixed (Why, OnPid, OnName, X, Y, Worn, TagName, Note) because
            // UnpackSuspect reads by index. Clean keeps a '|' inside a field from shifting the
            // later fields. For example, X 12.34567 packs as "12.346".
            return string.Join("|", new[] { Clean(s.Why), Clean(s.OnPid), Clean(s.OnName),
                s.HasPoint ? s.X.ToString("0.###", inv) : "", s.HasPoint ? s.Y.ToString("0.###", inv) : "",
                Clean(s.Worn), Clean(s.TagName), Clean(s.Note) });
        }

        public static SuspectTag UnpackSuspect(string itemKey, string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            var f = value.Split('|');
            // Fewer than eight fields means the value is not one of ours, and null is returned.
            // Extra fields are ignored.
            if (f.Length < 8) return null;
            var s = new SuspectTag
            {
                Why = f[0], OnPid = f[1], OnName = f[2], Worn = f[5], TagName = f[6], Note = f[7]
            };
            double x, y;
            if (double.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            { s.X = x; s.Y = y; s.HasPoint = true; }
            string tagPid, tagSlug;
            // TagPid and TagSlug stay unset when the item key does not split.
            if (SplitCodeKey(itemKey, out tagPid, out tagSlug)) { s.TagPid = tagPid; s.TagSlug = tagSlug; }
            return s;
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Line breaks are flattened as well, so a packed value stays on one line.
            return s.Replace('|', '/').Replace('\r', ' ').Replace('\n', ' ');
        }

        private static CoverCounts Bump(Dictionary<string, CoverCounts> map, string key)
        {
            CoverCounts c;
            // A null key shares its counts with the empty key.
            if (!map.TryGetValue(key ?? "", out c)) { c = new CoverCounts(); map[key ?? ""] = c; }
            return c;
        }

        /// <summary>Is an arrowhead tip in, or right beside, any of its plant's cells?</summary>
        private static bool CellHit(HashSet<long> cells, Point3d p)
        {
            // The 3×3 neighbourhood lets a tip just across a cell border still hit. A tip up to
            // one Tol pitch outside the plant's own cells counts as in.
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                    if (cells.Contains(CellKey(p.X + dx * Tol, p.Y + dy * Tol))) return true;
            return false;
        }

        /// <summary>Frozen or switched-off layer? Each layer is read once and kept in the cache.</summary>
        private static bool HiddenLayer(Transaction tr, ObjectId layerId, Dictionary<ObjectId, bool> cache)
        {
            bool hidden;
            // Failures are cached too, as not hidden, so a bad layer is tried only once.
            if (cache.TryGetValue(layerId, out hidden)) return hidden;
            hidden = false;
            try { var ltr = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord; if (ltr != null) hidden = ltr.IsFrozen || ltr.IsOff; }
            catch { }
            cache[layerId] = hidden; return hidden;
        }

        /// <summary>Placed and tagged counts over the whole drawing.</summary>
        public static bool Coverage(out int placed, out int tagged)
        {
            return Coverage(out placed, out tagged, null);
        }

        public static bool Coverage(out int placed, out int tagged, Func<string, bool> keepItem)
        {
            placed = 0; tagged = 0;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) return false;
            try
            {
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The counts come back per key, and the filter is applied to each key below
                    // rather than per entity.
                    Dictionary<string, CoverCounts> m = keepItem != null
                        ? CoverageIn(doc.Database, tr, delegate(Entity e, string key) { return key; })
                        : CoverageIn(doc.Database, tr, null);
                    // Only reads happen here. Committing ends the transaction normally.
                    tr.Commit();
                    foreach (var kv in m)
                        if (keepItem is null || keepItem(kv.Key))
                        { placed += kv.Value.Placed; tagged += kv.Value.Covered; }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>The spatial hash cell a point falls in, at a pitch of Tol.</summary>
        private static long CellKey(double x, double y)
        {
            // Floor, not truncation, keeps negative coordinates in their own cell. For example, x
            // = -0.5·Tol gives xi = -1, not 0, which would share a cell with +0.5·Tol.
            long xi = (long)Math.Floor(x / Tol), yi = (long)Math.Floor(y / Tol);
            return (xi * 73856093L) ^ (yi * 19349663L);
        }

        /// <summary>
        /// Tag One: the untagged plants of the kinds the icons choose are lit, and each plant, hatch or run
        /// picked gets its tag — laid for you, or placed by hand in manual mode — until Esc. Each laid tag
        /// goes under its own undo group. When tags were made, their spacing is judged and shown, and one
        /// line tells how many were placed.
        /// </summary>
        public static void TagOneAny(Kind locked, System.Action onDone = null)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc is null) { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog("Open a drawing first."); Done(onDone); return; }
            // Only one Tag One sitting runs at a time. onDone is still called so the caller is not
            // left waiting.
            if (IsBusy)
            {
                try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " finish the current tag command first.\n"); }
                catch { }
                if (onDone != null) { try { onDone(); } catch { } }
                return;
            }
            // Focus goes to the drawing so the picks that follow land in it. A failure here is
            // ignored.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.ExecuteInCommandContextAsync(
                async delegate(object o)
            {
                IsBusy = true;
                Editor ed = doc.Editor; Database db = doc.Database;
                var st = new TagOne(locked);                       // the icons claimed this kind before climbing in
                var laidIds = new List<ObjectId>();     // every tag this sitting laid
                int made = 0; SpacingRead spacing = null;
                try
                {
                    var ctx = LoadCtx();
                    List<OnePlant> plants = OnePlants(doc);                         // blocks only
                    GlowReset();
                    Glow(doc, st);                                              // the pilot light follows each icon as it is picked
                    ed.WriteMessage("\n" + Brand.LinePrefix + " TAG ONE — click a plant, a hatch or a run: its tag is laid for you. M places by hand (three clicks), A goes back; Blocks, Hatches or Runs lock the kind. Esc to finish.\n");
                    for (;;)
                    {
                        var peo = new PromptEntityOptions("");
                        peo.SetMessageAndKeywords("\n" + Brand.LinePrefix + " " + st.Line(), string.Join(" ", st.Keywords()));
                        // AllowNone lets Enter end the sitting like Esc does.
                        peo.AllowNone = true;
                        PromptEntityResult per = ed.GetEntity(peo);
                        if (per.Status == PromptStatus.Keyword)
                        {
                            // The lock is compared before and after so the glow is redone only
                            // when a keyword changed the kind.
                            Kind before = st.Lock;
                            string echo = st.OnKeyword(per.StringResult);
                            if (echo != null) ed.WriteMessage("\n" + Brand.LinePrefix + " " + echo + "\n");
                            if (st.Lock != before) Glow(doc, st);                   // Blocks / Hatches / Runs set the light themselves — re-read it per kind now
                            continue;
                        }
                        // None, Cancel or Error ends the loop. The cleanup below still runs.
                        if (per.Status != PromptStatus.OK) break;
                        // PickedPoint is in the current UCS. The plant geometry is in world
                        // coordinates.
                        var wcsP = per.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
                        OneTarget tg = Resolve(doc, per.ObjectId, wcsP, plants, st, !st.Manual);
                        if (tg is null) continue;                               // something else
                        string code = CodeOnly(ctx, tg.Pid, tg.Pname, tg.Vkey);
                        // A run's quantity comes from its hedge plants; anything else falls back to the instance quantity.
                        string qtyTake = tg.Kind == Kind.Run ? TagRuns.HedgeQty(tg.HedgePlants, ShowsQty(ctx, tg.Pid)) : null;
                        string qty = qtyTake ?? InstanceQty(ctx, tg.Pid, tg.Kind == Kind.Hatch, tg.Area, tg.Kind == Kind.Run, tg.LenM, tg.BedSfx);
                        // A block already tagged is named, not tagged again.
                        if (tg.Kind == Kind.Block && AlreadyTagged(doc, tg.Id))
                        { ed.WriteMessage("\n" + Brand.LinePrefix + " " + TagRuns.AlreadyTagged(code, tg.Pname) + "\n"); continue; }
                        if (!st.Manual)
                        {
                            // The flag from Open is handed back to Close. The finally closes the
                            // group even when AutoOne throws.
                            bool undoClosed = await UndoGroup.Open(ed);
                            OneLaid one = null;
                            try
                            {
                                one = await AutoOne(doc, db, tg, code, qty, plants);
                                if (one != null)
                                {
                                    made++;
                                    if (one.NoRoom) TagRoom.Stamp(doc, new List<ObjectId> { one.Id });
                                    MeasureForSpacing(doc, new[] { one.Id });
                                    laidIds.Add(one.Id);
                                    ed.WriteMessage("\n" + Brand.LinePrefix + " " + TagRuns.TaggedOne(code, tg.Pname, tg.Kind, one.NoRoom, TagRuns.OneTagLimits(one.Limits)) + "\n");
                                }
                            }
                            finally { await UndoGroup.Close(ed, undoClosed); }
                            // GlowDone runs only for a tag actually laid. A failed pick stays lit.
                            if (one != null) GlowDone(tg.Id);            // the arrow is laid and the mark erased by this command — the light is owed to neither again
                        }
                        else if (await ManualOne(doc, db, tg, code, qty)) { made++; GlowDone(tg.Id); }
                    }
                }
                catch (System.Exception exT)
                { try { ed.WriteMessage("\n" + Brand.LinePrefix + " Tag One stopped: {0}\n", exT.Message); } catch { } Fault.Note("CalloutPlacer.TagOneAny", exT); }
                finally
                { Lights.ClearTagOne(); GlowReset(); if (laidIds.Count > 0) { try { spacing = JudgeSpacing(doc, laidIds, false); ShowSpacing(doc, spacing); } catch { } } }
                // The summary line appears only when at least one tag was made.
                if (made > 0)
                {
                    // The spacing counts are shown only when the judgement ran and gave a verdict.
                    string sp = spacing != null && spacing.Verdict != null ? TagSpacing.Counts(spacing.Verdict.TouchingCount, spacing.Verdict.TooCloseCount, spacing.Verdict.TooLongCount) : null;
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Tag One: " + made + " tag" + (made == 1 ? "" : "s") + " placed" + (sp != null ? " · " + sp + " · Esc clears the marks" : "") + ".\n");
                }
                Done(onDone);
            }, null);
        }

        /// <summary>Forgets every kind's glow set and which kinds are lit.</summary>
        private static void GlowReset() { _glowSets.Clear(); _glowLit.Clear(); }

        /// <summary>Lights or drops each kind's untagged plants so the glow follows what the icons now ask for.</summary>
        private static void Glow(Document doc, TagOne st)
        {
            try
            {
                foreach (Kind gk in new[] { Kind.Block, Kind.Hatch, Kind.Run })
                {
                    bool want = st.Glows(gk);
                    // _glowLit stops a kind that is already lit from being sent to the lights
                    // again, or one that is dark from being turned off twice.
                    if (want && !_glowLit.Contains(gk)) { Lights.TagOne(doc, GlowSetOf(doc, gk)); _glowLit.Add(gk); }
                    else if (!want && _glowLit.Contains(gk)) { Lights.TagOneOff(GlowSetOf(doc, gk)); _glowLit.Remove(gk); }
                }
            }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.TagOneAny — the glow", ex); }
        }

        /// <summary>Each kind's list of untagged plants, read once and kept for Tag One's own readings; GlowDone forgets a tagged one of them.</summary>
        private static List<ObjectId> GlowSetOf(Document doc, Kind k)
        {
            List<ObjectId> ids;
            // Each set is read from the drawing once per sitting. GlowReset forgets them, and
            // GlowDone trims them.
            if (_glowSets.TryGetValue(k, out ids)) return ids;
            ids = new List<ObjectId>();
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                if (k == Kind.Block) { int total; string whyNot; ids.AddRange(UntaggedBlockIds(doc.Database, tr, null, out total, out whyNot, true)); }
                else if (k == Kind.Hatch) { int checkedH, concrete; string reason; ids.AddRange(HatchTagAll.UntaggedHatchIds(doc.Database, tr, out checkedH, out concrete, out reason)); }
                else ids.AddRange(UntaggedRunIds(doc.Database, tr));
                tr.Commit();
            }
            _glowSets[k] = ids;
            return ids;
        }

        /// <summary>A tagged plant's mark goes out, and the plant leaves every kind's glow set.</summary>
        private static void GlowDone(ObjectId id)
        {
            Lights.TagOneDone(id);
            // Every kind's set is trimmed, because the id is only removed from whichever set holds
            // it.
            foreach (var ids in _glowSets.Values) ids.Remove(id);
        }

        /// <summary>
        /// The untagged runs that still open as curves.
        /// </summary>
        internal static List<ObjectId> UntaggedRunIdsFor(Database db, Transaction tr)
        {
            List<ObjectId> all = UntaggedRunIds(db, tr);
            List<ObjectId> runs = new List<ObjectId>();
            foreach (ObjectId id in all)
            { try { if (tr.GetObject(id, OpenMode.ForRead) is Curve) runs.Add(id); } catch { } }
            return runs;
        }

        /// <summary>
        /// How many plants a run's curve carries, by its hedge stamp; -1 when it is not a curve or will not open.
        /// </summary>
        internal static int HedgePlantsOf(Transaction tr, ObjectId id)
        {
            // -1 separates "not a curve or unreadable" from a real count of zero.
            try { Curve c = tr.GetObject(id, OpenMode.ForRead) as Curve; return c is null ? -1 : HedgeStamp.Plants(c); }
            catch { return -1; }
        }

        /// <summary>
        /// The plant-carrying curves (hatches aside) that no tag's arrow tip comes within reach of; the
        /// reach is six tenths of the tag text height.
        /// </summary>
        private static List<ObjectId> UntaggedRunIds(Database db, Transaction tr)
        {
            List<ObjectId> ids = new List<ObjectId>();
            try
            {
                // With tag text 2.5 high, the reach is 1.5. The 1e-6 lets a tip lying exactly at
                // that distance still count.
                double h = TextHeightDwg(db, LoadPrefs()) * 0.6 + 1e-6;
                BlockTableRecord ms = ModelSpaceRead(db, tr);
                // There are two passes because every tip must be known before any curve is judged.
                // A run's tag can come after the run in model space.
                List<Point3d> xs = new List<Point3d>();                      // the drawn tags: their arrow tips…
                var pend = new List<KeyValuePair<ObjectId, Curve>>();        // …and the curves that might be runs
                foreach (ObjectId id in ms)
                {
                    // reads past a corrupt entry: one bad entry must not kill the whole sitting's glow
                    Entity e;
                    try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                    if (e is null) continue;
                    var ml = e as MLeader;
                    if (ml != null) { var tip = ReadCalloutArrow(ml); if (tip.HasValue) xs.Add(tip.Value); continue; }
                    var c = e as Curve;
                    // Hatches are left to the hatch read, so a hatch never glows as a run.
                    if (c is null || e is Hatch) continue;
                    string ppid, pslug;
                    if (ReadPlant(e, out ppid, out pslug)) pend.Add(new KeyValuePair<ObjectId, Curve>(id, c));
                }
                foreach (var w in pend)
                {
                    bool tagged = false;
                    foreach (Point3d tip in xs)
                        try { if (w.Value.GetClosestPointTo(tip, false).DistanceTo(tip) <= h) { tagged = true; break; } }
                        catch { }
                    // A curve whose distance test throws for every tip counts as untagged.
                    if (!tagged) ids.Add(w.Key);
                }
            }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.UntaggedRunIds", ex); }
            return ids;
        }

        /// <summary>Every plant block's footprint, read once — a block that fails to open is left out. The hull comes first, the bounding box only where the hull cannot be had.</summary>
        private static List<OnePlant> OnePlants(Document doc)
        {
            var plants = new List<OnePlant>();
            try
            {
                BlockOutline.ClearCache();      // every nested block is re-read from the live drawing
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ModelSpaceRead(doc.Database, tr))
                    {
                        BlockReference br;
                        // Each entry is read on its own, so one bad entry is skipped instead of
                        // ending the whole read.
                        try { br = tr.GetObject(id, OpenMode.ForRead) as BlockReference; } catch { continue; }   // one corrupt entry must not kill the others' plants
                        string ppid, pslug;
                        if (br is null || !ReadPlant(br, out ppid, out pslug)) continue;
                        Point2d[] hull = null;
                        try { hull = BlockOutline.WorldHull(br, tr); } catch { hull = null; }
                        BlockInfo info = new BlockInfo { P = new Point2d(br.Position.X, br.Position.Y), Owner = br.Handle.ToString(), Pid = ppid, Hull = hull };
                        Extents3d ext;
                        // The extents rectangle is only filled when the hull is missing. If both
                        // fail, the plant is kept with neither.
                        if (hull is null && SafeExtents.TryGet(br, out ext)) info.Rect = new[] { ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y };
                        plants.Add(new OnePlant { Id = id, Info = info, R = TidyBridge.RadiusOf(info) });
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex) { Fault.Note("CalloutPlacer.OnePlants", ex); }
            // On an error, the plants read so far are still returned.
            return plants;
        }

        /// <summary>
        /// The pick box's reach in drawing units (<c>PICKBOX</c> is in pixels, never counted below three).
        /// </summary>
        private static double PickRadius()
        {
            try
            {
                double px = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("PICKBOX"));
                double viewSize = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE"));
                var screen = (Point2d)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
                // For example, PICKBOX 5, VIEWSIZE 100 and a screen 500 pixels high give 5 × 100 /
                // 500 = 1 drawing unit. A PICKBOX of 2 is counted as 3.
                if (screen.Y > 1.0 && viewSize > 0.0) return Math.Max(px, 3.0) * viewSize / screen.Y;
            }
            catch { }
            // Zero is returned when the screen height or view size is unusable, or a variable
            // cannot be read.
            return 0.0;
        }
    }
}
