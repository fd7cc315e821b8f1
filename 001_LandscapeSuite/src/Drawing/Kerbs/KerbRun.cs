using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Drawing.SetOut;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Data;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using BillLine = LandscapeSuite.Core.SiteElements.SiteBillLine;
using Bill = LandscapeSuite.Core.SiteElements.SiteBill;

namespace LandscapeSuite.Drawing.Kerbs
{
    /// <summary>
    /// The along-a-Path shape: draw a line, the fixed kit's kerbs run along it, and
    /// the run stays linked to its line — laid again on it by its own rule, its take-off
    /// carried with it. The dialog picks the kit's family and holds the values for the next run.
    /// </summary>
    public static class KerbRun
    {
        /// <summary>
        /// The name under which every run's link words are stored, on both the face and its
        /// reference.
        /// </summary>
        public const string App = "LS_KRUN";             // the line's link to its run (KRUN:<id>)
        public const string BlockPrefix = "LS-RUN-";    // one anonymous block per run, by id
        private const double FenceVals_StartPost = 80d;
        private static Document _heldDoc;
        private static bool _heldHooked;

        // what the kerb's values have to be, held, for the one-click repeats (Close / Again):
        public sealed class Values { public double OffsetMm = 0; public bool Tapered = false;
            /// <summary>
            /// When true, a closed round uses whole pieces only, and the spares go at the join.
            /// </summary>
            public bool Whole = false;   // the closed round is whole pieces only, the spares at the join
            public bool ButtAll = false; // every junction by a mitred butt
            public bool EdgesAll = false; // lines for every piece's long edges
            public double EdgeOffsetMm = 0; public bool EdgeInside = false; // measured from the face
            public bool LineClosed = false; // the drawn path closed its own loop: the
            // shape rule is asked and folds into the run's guards (the front the person points at)
            public FenceRunVals Fence; // the fence section's bay stance (the run-values row;
            // FenceStart below is its one door — a fence click seeded by it, a non-fence kind cleared)
            public bool GatesAfter;      // the settled run is parted into gates after the boundary
            /// <summary>
            /// -1 or +1. A run's side can also come from its host, a passed value, or a closed
            /// round's winding.
            /// </summary>
            public int Side = 1;      // the run's pose flip side (-1 / +1)
                                         // the upstand in mm: NaN = the family's default
            public double UpstandMm = double.NaN;
            public bool ClosedInside = true;  // a closed round's side, the person's words
            // the run's joint context choice as words — "k×meb" — for Again / Remember
            public string Joints = "";
            public string FenceKey = ""; // the fence card's key under the fence bar ("" = not one)
        }
        /// <summary>
        /// The values a dialog, a gesture and Again share. The methods below treat null as the
        /// defaults, and FenceStart recreates it when it is null.
        /// </summary>
        public static Values Next = new Values();             // the dialog prefills from it
        public static string LastLive = "";        // the placer's context line (PlacingPlanter style)
        public static string LastCurves = "";      // the run's continuation marks, as laid ("T to the plot line")
        public static string LastSide = "";        // where a closed round's kerb back is, when it is one
        public static string LastRunId = "";       // the run just laid (a fence run's gates draw in the placer's window)
        /// <summary>
        /// Held saves that wait for a quiet Idle, for one document only.
        /// </summary>
        private static readonly HeldRedraws _held = new HeldRedraws();
        public static bool IsBusy { get; private set; }   // a shape gesture in hand (not re-entrant)
        // the card's ONE spec line: the store's spec, overridden by the
        // read's pick key when the read could not map the variant id (an empty/unreadable
        // store) — the CARD printing the allocated type is the entry of that variant's value key.
        internal static string KeyNow(string variantId, string wordsKey)
        {
            // Without a variant id the saved key stands as it is. null becomes "", so callers
            // never get null.
            if (string.IsNullOrEmpty(variantId)) return wordsKey ?? "";
            // A failed lookup counts as unresolved, so the saved key is used instead.
            string id; try { id = CountEngine.VariantResolve(variantId); } catch { id = null; }
            return !string.IsNullOrEmpty(id) ? id : (wordsKey ?? "");
        }

        /// <summary>The kit's family of kerbs for the picked key: every variant the
        /// project's item declares or has types for, read from the store — so the corner/end/ramp
        /// derivation and the clipping have the shapes to choose between.</summary>
        public static KerbFamily FamilyOf(string itemId, string pickedKey)
        {
            try
            {
                var bd = Db.BlockJobFirst(itemId); if (bd == null) return null;
                var words = new List<string>();
                // Declared and allocated variants are merged without duplicates, declared ones
                // first. Empty names are skipped.
                foreach (string v in (Db.GetDeclaredVariants(itemId) ?? new List<string>())
                             .Concat(Db.GetAllocatedVariants(itemId) ?? new List<string>()))
                    if (!string.IsNullOrEmpty(v) && !words.Contains(v)) words.Add(v);
                // The picked key is always a member, even when the store lists it nowhere, so the
                // family always has the shape that was asked for.
                if (!string.IsNullOrEmpty(pickedKey) && !words.Contains(pickedKey)) words.Add(pickedKey);
                var ms = new List<KerbMember>();
                foreach (string w in words)
                {
                    string vid;
                    var vals = Db.VariantValsOf(itemId, w, out vid);
                    // A variant whose code cannot be read stays in the family with a null code.
                    string code; try { code = VariantCode.Of(bd, w); } catch { code = null; }
                    ms.Add(KerbMember.Of(itemId, w, vid, code, vals));
                }
                return KerbFamily.Of(ms, pickedKey);
            }
            catch (System.Exception ex) { Fault.Note("KerbRun.FamilyOf — the kerb's family was not read", ex); return null; }
        }


        // Come back and place kerbs again (and again) until the person draws no line.
        // the gesture's own undo group per run (the replace pattern): a command boundary
        // stands between the runs, so one Ctrl+Z takes the run just laid, never all of them.
        public static void DrawLoop(KerbEdgeRun.Ask ask, Action<int, double> onDone = null)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || ask == null || ask.Item == null) { onDone?.Invoke(0, 0); return; }
            try { Utils.SetFocusToDwgView(); } catch { }
            Application.DocumentManager.ExecuteInCommandContextAsync(async o =>
            {
                // IsBusy holds the held-save relayer off while the gesture is drawing. The finally
                // below always clears it.
                IsBusy = true;
                var ed = doc.Editor; var db = doc.Database;
                int made = 0; double len = 0;
                try
                {
                    // Cleared at the start, so an earlier closed round never makes this gesture's
                    // runs read as closed. Each path lay sets it again.
                    if (Next != null) Next.LineClosed = false;  // stale unless a path's own settle says so
                    // the layer's own state, once at the front: locked or frozen refuses
                    // the whole line; a read-off-only layer is warned and never a silent false line.
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Along a Path · " + ask.Item.Name
                        + " — draw the kerb's face with PLINE (Enter ends a run, its pieces laid behind it on its side); Esc when you're done.\n");
                    if (!LayerState.Announce(ed, LayerState.Read(db, ask.Layer))) return;
                    while (true)   // one gesture, one line per pull (the shared pattern)
                    {
                        // Each pass opens its own undo group and closes it in finally whether a
                        // run was laid or not. One Ctrl+Z takes back only the last run.
                        bool ug = await UndoGroup.Open(ed);
                        try
                        {
                            var newIds = new List<ObjectId>();
                            // Only Line, Arc and Polyline objects appended while the PLINE is
                            // drawn are taken as faces. The handler is removed in finally, so it
                            // never collects anything drawn after the draw returns.
                            ObjectEventHandler onAppend = (s, e) =>
                            {
                                try { if (e.DBObject is Polyline || e.DBObject is Line || e.DBObject is Arc) newIds.Add(e.DBObject.ObjectId); }
                                catch { }
                            };
                            db.ObjectAppended += onAppend;
                            bool c;
                            try { c = await LinearPlacer.DrawPline(ed); }   // the person's own line, any shape
                            finally { db.ObjectAppended -= onAppend; }
                            // erased again (the p key / ERASE) drops out of the set the run links
                            newIds.RemoveAll(id => id.IsNull || !id.IsValid || id.IsErased);
                            if (newIds.Count > 0)
                            {
                                // one resume (rule 52): every picked face becomes its own run
                                int got = 0; double lenAdded = 0;
                                CommandBridge.RunInDocument((d, tr) =>
                                {
                                    foreach (ObjectId fid in newIds)
                                    {
                                        if (fid.IsNull || fid.IsErased) continue;
                                        var line = tr.GetObject(fid, OpenMode.ForWrite) as Curve;
                                        if (line == null || line.IsErased) continue;
                                        if (LayNew(d.Database, tr, line, ask, null, "path"))
                                        { got++; lenAdded += LinearPlacer.CurveLength(line); }
                                    }
                                });
                                // a fence run asked for gates: they are clicked on it now,
                                // in the same gesture, before the reply.
                                if (got > 0 && Next != null && Next.GatesAfter && Next.Fence != null
                                    && LastRunId.Length > 0)
                                {
                                    // Gates are asked on LastRunId, which is the last face laid in
                                    // this pass. When one draw makes several faces, only that last
                                    // one is offered gates.
                                    try { AddGates(doc, LastRunId); }
                                    catch (System.Exception gx) { Fault.Note("KerbRun.DrawLoop — the gates were not put on", gx); }
                                }
                                if (got > 0)
                                {
                                    // The length is added in drawing units and turned into the
                                    // job's unit before it is totalled.
                                    made += got; len += lenAdded * CountEngine.JobPerUnitOf(db);
                                    PlacingRun.RoadSay(made, len); PlacingRun.RoadSayWords(LastLive);
                                    ed.WriteMessage("\n" + Brand.LinePrefix + " + " + ask.Item.Name + " · " + LastLive
                                        + (LastCurves.Length > 0 ? " · " + LastCurves : "")
                                        + (LastSide.Length > 0 ? " · " + LastSide : "")
                                        + " · total " + BillUnits.Said(BillUnits.Len(len), "0.##", BillUnits.LenWord()) + "\n");
                                }
                                else
                                    ed.WriteMessage("\n" + Brand.LinePrefix + " That line could not be laid as a kerb — it stays as plain linework, not counted.\n");
                                // c reports that the draw ended the whole gesture. The runs just
                                // drawn are still laid first, and the loop stops after them.
                                if (c) break;   // the gesture ends
                            }
                            else break;         // Esc, or nothing drawn: the gesture's over
                        }
                        finally { await UndoGroup.Close(ed, ug); }   // this run alone, laid or not
                    }
                }
                catch (System.Exception ex)
                {
                    Fault.Note("KerbRun.DrawLoop", ex);
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Along a Path stopped: " + ex.Message + "\n");
                }
                finally { IsBusy = false; try { Application.UpdateScreen(); } catch { } }
                // onDone runs after IsBusy is cleared and always gets the totals, including after
                // a fault. An exception from the callback is swallowed, so the command context is
                // not broken.
                try { onDone?.Invoke(made, len); } catch { }
            }, null);
        }


        // one face's whole lay as its OWN run (rule 52): the rule from the held values, the
        // ownership layers, the run's link, the geometry through Build, and the run record.
        internal static bool LayNew(Database db, Transaction tr, Curve face, KerbEdgeRun.Ask ask, RunHost host, string way, int side = 0)
        {
            if (face == null || ask == null || ask.Item == null) return false;
            var spec = ask.Spec ?? KerbSpec.Of(ask.VariantKey, null);
            var v = Next ?? new Values();
            var rule = new KerbRule
            {
                ItemId = ask.Item.Id, ItemName = ask.Item.Name,
                PickedKey = ask.VariantKey ?? "",   // the actual pick
                Way = way ?? "path",
                Side = side != 0 ? side : host != null ? host.Side : v.Side,  // a side handed in, else the host's, else the held one
                OffsetMm = host != null || side != 0 ? 0 : System.Math.Max(0, v.OffsetMm),  // a hosted or sided run takes no edge offset
                Tapered = v.Tapered,
                Whole = v.Whole,
                ButtAll = v.ButtAll,
            };
            // the upstand: the held value, or the kerb's own when none was given
            rule.SetUpstand(0, double.IsNaN(v.UpstandMm) ? spec.Upstand.Value : v.UpstandMm);
            // the fence's bay stance rides the rule when the held values are this fence's;
            // an unhosted run takes its side and offset from the fence's line side.
            if (v.Fence != null && string.Equals(v.FenceKey, FenceTab.KeyOf(ask.Item.Id, ask.VariantKey), System.StringComparison.Ordinal)
                && string.Equals(HardKind.RunSort(ask.Item.Id, ask.VariantKey), "Fence", System.StringComparison.OrdinalIgnoreCase))
            {
                rule.Fence = v.Fence.Clone();
                // An unhosted, unsided fence run takes its side and offset from the fence's line
                // side and post spacing. This overrides what the held values set above, and runs
                // laid on a wall are left as they are.
                if (host == null && side == 0 && rule.Way != "onwall")
                    { int fs; double fo; FenceTab.LineSideOf(rule.Fence.LineSide, PostMmOf(ask.Item.Id, ask.VariantKey), out fs, out fo); rule.Side = fs; rule.OffsetMm = fo; }
            }
            LastSide = "";
            // The closed-round test applies only to an unhosted path run. Hosted and sided runs
            // keep their side and leave LastSide empty.
            if (host == null && side == 0 && rule.Way == "path")   // the front IS the face the person points a path at
            {
                // a closed line is a round: its kerb's back goes on the side the person chose
                double mpu0 = ThumbnailService.MmPerUnitOf(db);
                // The same fallback of 1 mm per unit as elsewhere, so a scale of zero or less
                // never divides or collapses the line.
                if (mpu0 <= 0) mpu0 = 1;
                bool cl = KerbShapeSide.IsShape(LineOf(face, mpu0));
                v.LineClosed = cl;
                if (cl)
                {
                    // the round's side is the PERSON's, defaulting inside
                    rule.Shape = v.ClosedInside ? "in" : "out";
                    LastSide = "its back " + KerbShapeSide.Words(rule.Shape);
                }
            }
            var fails = new LayerMoveFailures();
            LinearPlacer.PrepareRuns(db, tr, ask.Layer);   // an existing run gets its own member layer
            LinearPlacer.StampRun(db, tr, face, ask.Item, null, ask.Layer, fails);
            // A new run id is stamped on the face before Build, so the face carries its link while
            // the pieces are drawn. The record that the settle watches is written only after Build
            // succeeds.
            string runId = Guid.NewGuid().ToString("D");
            SetRunId(db, tr, face, runId, null);
            // build, then the RECORD carries the runId the settle watches
            LandscapeSuite.Core.Kerbs.KerbLaid laid;
            var refId = Build(db, tr, face, rule, runId, ObjectId.Null, out laid);
            // A build that lays nothing writes no record, and the caller counts the face as plain
            // linework.
            if (refId.IsNull) return false;
            WriteRecord(db, tr, face, rule, runId, refId);
            LastLive = LiveOf(rule, laid); LastCurves = string.Join(" · ", laid.CurveWords().ToArray());
            LastRunId = runId;
            return true;
        }

        // THE FENCE SECTION's bar (the seam at its own door): the run-values row
        // runs for the chosen FENCE card only; every fence click is seeded by the last-used
        // stance, a non-fence kind clears it.
        public static FenceRunVals FenceStart(string itemId, string variantKey)
        {
            var v = Next ?? (Next = new Values());
            bool fence;
            try { fence = System.String.Equals(HardKind.RunSort(itemId, variantKey), "Fence", System.StringComparison.OrdinalIgnoreCase); }
            catch { fence = false; }
            // A non-fence pick clears the stance, its key and the gates flag, so the next fence
            // pick starts from its own card.
            if (!fence) { v.Fence = null; v.FenceKey = ""; v.GatesAfter = false; return null; }
            string key = FenceTab.KeyOf(itemId, variantKey);
            // Picking the same fence again keeps the stance the person last set.
            if (v.Fence != null && System.String.Equals(v.FenceKey, key, System.StringComparison.Ordinal)) return v.Fence;
            FenceCard card = null;
            try { string vid; card = FenceCard.Of(variantKey, Db.VariantValsOf(itemId, variantKey, out vid)); }
            catch (System.Exception ex) { Fault.Note("KerbRun.FenceStart — the fence's card was not read (the start values stand)", ex); }
            v.Fence = FenceTab.For(key, card);
            v.FenceKey = key;
            // A new fence always starts without gates after the run.
            v.GatesAfter = false;
            return v.Fence;
        }

        // the fence's GATE mark: the kind's own declared Gate key in the store
        // ("gate:<item>|<key>"), or plain "gate" when the family names no Gate.
        private static string GateMarkOf(KerbRule rule)
        {
            string vk = "";
            try
            {
                foreach (var k in Db.GetDeclaredVariants(rule.ItemId) ?? new System.Collections.Generic.List<string>())
                    if (System.String.Equals(HardKind.KeyWord(k), "Gate", System.StringComparison.OrdinalIgnoreCase))
                    { vk = k; break; }
            }
            catch { vk = ""; }
            // The mark is "gate:<item>|<variant>" when the family declares a variant whose word is
            // Gate, and plain "gate" otherwise.
            return vk.Length > 0 ? "gate:" + rule.ItemId + "|" + vk : "gate";
        }

        // the fence's GATES: the person clicks where each gate goes on the run just
        // laid, and the run is laid again with them. Returns the click count.
        public static int AddGates(Document doc, string runId)
        {
            if (doc == null || string.IsNullOrEmpty(runId)) return 0;
            var ed = doc.Editor; var db = doc.Database;
            RunRecord rec; KerbLine face = null;
            double mpu = ThumbnailService.MmPerUnitOf(db); if (mpu <= 0) mpu = 1;
            using (UndoGroup.ReadLock(doc))
            using (var tr = db.TransactionManager.StartTransaction())
            {
                rec = RunRecords.Read(db, tr, runId);
                if (rec != null)
                {
                    var er = RunRecords.ByHandle(db, rec.EdgeHandle);
                    var cv = (er.IsNull || er.IsErased) ? null : tr.GetObject(er, OpenMode.ForRead) as Curve;
                    face = cv == null ? null : LineOf(cv, mpu);
                }
                tr.Commit();
            }
            if (rec == null || face == null) return 0;
            var chs = new System.Collections.Generic.List<double>();
            while (true)
            {
                var opt = new PromptPointOptions("\n" + Brand.LinePrefix + " Gates · click on the fence where a gate goes ("
                    + chs.Count + " so far), Enter when done: ") { AllowNone = true };
                var res = ed.GetPoint(opt);
                // Any status other than OK, including Enter on an empty prompt (AllowNone), ends
                // the gate clicks. Gates clicked before that are still put on.
                if (res.Status != PromptStatus.OK) break;   // Enter / space / Esc: done with the gates
                // The picked point comes back in UCS, and the face was read in world coordinates,
                // so it is brought to world before measuring.
                var w = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                // A gate's place is stored as a chainage in mm along the face. The world point is
                // scaled by mm per unit before DistAt, because the line is held in mm.
                chs.Add(face.DistAt(new LayPt(w.X * mpu, w.Y * mpu)));
            }
            // With no clicks, the run is not laid again, so no empty undo step is made.
            if (chs.Count == 0) return 0;
            Relay(doc, rec, rule =>
            {
                string mk = GateMarkOf(rule);
                foreach (double c in chs) rule.Hand.Add(new KerbHandPiece { Chainage = c, VariantKey = mk });
                return chs.Count == 1 ? "a gate put on" : chs.Count + " gates put on";
            });
            return chs.Count;
        }

        // the run's live reply: a fence's own words — the count, spacing and posts —
        // when it fitted; every other kind's reply is the laid run's own words.
        internal static string LiveOf(KerbRule rule, LandscapeSuite.Core.Kerbs.KerbLaid laid)
        {
            if (laid == null) return "";
            if ((rule != null && rule.Fence != null)
                || (rule != null && System.String.Equals(HardKind.RunSort(rule.ItemId, rule.PickedKey), "Fence", System.StringComparison.OrdinalIgnoreCase)))
            {
                var fence = FenceTab.LiveWords(laid.Bill);   // picket room + posts + set-out
                // A fence reply that starts with "0 " counts no bays, so it falls back to the laid
                // run's general words.
                if (fence[0].Length > 0 && !fence[0].StartsWith("0 ", System.StringComparison.Ordinal))
                    return fence[0] + (fence[1].Length > 0 ? " · " + fence[1] : "");   // fitted — the ladder reads
            }
            return laid.LiveWords();
        }

        // the PICKED variant's own post spacing: the same VariantValsOf + card read
        // FenceStart uses (80 mm when the card never reads)
        internal static double PostMmOf(string itemId, string variantKey)
        {
            // Any failure reading the card gives the 80 mm start post.
            try { string vk; return FenceCard.Of(variantKey, Db.VariantValsOf(itemId, variantKey, out vk)).Post; }
            catch { return FenceVals_StartPost; }
        }

        // the run's per-run block: the geometry under the rule's own settle, the pieces into the
        // block, one reference to it beside the face — returns the reference's id and the laid run.
        internal static ObjectId Build(Database db, Transaction tr, Curve face,
                                       KerbRule rule, string runId, ObjectId existingRef, out LandscapeSuite.Core.Kerbs.KerbLaid laid)
        {
            laid = null;
            double mmPerU = ThumbnailService.MmPerUnitOf(db); if (mmPerU <= 0) mmPerU = 1;
            // The picked key is refreshed from the stored variant id before the family is read, so
            // a renamed variant still lays. The saved key is used only when the id does not
            // resolve.
            rule.PickedKey = KeyNow(rule.PickedVid, rule.PickedKey);
            var fam = FamilyOf(rule.ItemId, rule.PickedKey);
            // the pick's own variant id: taken from the family when the rule has none yet
            if (fam != null && string.IsNullOrEmpty(rule.PickedVid)) rule.PickedVid =
                fam.Members.Where(m => m.VariantKey == rule.PickedKey).Select(m => m.VariantId).FirstOrDefault() ?? "";
            if (fam == null)
            { Fault.Note("KerbRun.Build — " + rule.ItemName + ": no family to lay (the variant is not on the project)", null); return ObjectId.Null; }
            var line = LineOf(face, mmPerU);
            if (line == null) return ObjectId.Null;
            // a closed round's chosen side decides the run's side
            int shS = KerbShapeSide.SideFor(rule.Shape, line);
            // For a closed round, the chosen inside or outside decides the side from the line's
            // own winding. It overrides any held side, and 0 means the line is not a round.
            if (shS != 0) rule.Side = shS;
            List<KerbTally> lineTotals;
            // the offset: the line the run lays along steps towards the back by that much
            if (rule.OffsetMm > 0)                                // the edge line steps toward the back
            { var off = OffsetLine(face, (rule.OffsetMm / mmPerU), rule.Side, mmPerU); if (off != null) line = off; }
            laid = KerbRunParts.Lay(line, fam, rule, out lineTotals,
                            KerbRunParts.Others(db, tr, runId, mmPerU));   // the other kerbs' pieces + their lines: every junction PAIR worked
            // the run's ledger: the settle's own tally per member variant, every line's counts
            // alongside (the per-run record).
            rule.TakeTally(laid);             // stamps the totals THIS build drew
            // The build's own totals are taken first, then each line's counts are appended, so
            // every variant and its line appear once.
            rule.Tally.AddRange(lineTotals);  // each VARIANT + its line, together, ONCE
            rule.Bill = laid.Bill ?? new System.Collections.Generic.List<BillLine>();   // the run's bill lines + values
            rule.TightMm = LandscapeSuite.Core.Kerbs.KerbBoq.TightMm(laid);           // the shortfall line's mm clear of the next board's pair

            // A run that settles to no pieces returns null before the block table is touched, so
            // no empty block or reference is ever made. The rule's tally and bill lines set above
            // are still filled in.
            if (laid.Pieces.Count == 0) return ObjectId.Null;             // no line: nothing standing on it
            var blks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // The block name is the prefix plus the first 12 characters of the run id, with dashes
            // removed and letters upper-cased. A D-format guid has 32 hex digits once its dashes
            // are gone, so the name is always 7 + 12 = 19 characters. A re-lay of the same run
            // finds the same name again.
            string bname = BlockPrefix + runId.Replace("-", "").Substring(0, 12).ToUpperInvariant();
            BlockTableRecord blk;
            if (blks.Has(bname))
            {
                blk = (BlockTableRecord)tr.GetObject(blks[bname], OpenMode.ForWrite);
                // On a re-lay, the existing definition is emptied rather than replaced. Its id
                // stays the same, so the kept reference points at the redrawn pieces without being
                // recreated.
                foreach (ObjectId id in blk) tr.GetObject(id, OpenMode.ForWrite).Erase();
            }
            else
            {
                blks.UpgradeOpen();
                blk = new BlockTableRecord { Name = bname, Origin = Point3d.Origin,
                    Comments = "Landscape Suite · a kerb run's pieces (" + rule.ItemName + "): laid by its rule, never edited by hand" };
                blks.Add(blk); tr.AddNewlyCreatedDBObject(blk, true);
            }
            // The pieces are drawn at the face's start elevation, because LineOf reads the plan
            // flat.
            double faceZ = 0; try { faceZ = face.StartPoint.Z; } catch { faceZ = 0; }   // PlaceFloor's own pose
            KerbDetail.Draw(db, tr, blk, laid, face, rule, fam.StraightOr(rule.PickedKey).Spec.W.Value, mmPerU, faceZ);   // the detailing: sections + details

            // the one reference, on the face's own layer; a re-lay keeps the existing one
            BlockReference brAll = null;
            // A re-lay passes in its existing reference and keeps it, so the handle the record
            // stores as its one piece stays valid across re-lays. An erased reference counts as
            // none, and a new one is made.
            if (!existingRef.IsNull && !existingRef.IsErased)
                brAll = tr.GetObject(existingRef, OpenMode.ForWrite) as BlockReference;
            if (brAll == null)
            {
                var own = (BlockTableRecord)tr.GetObject(face.OwnerId, OpenMode.ForWrite);
                brAll = new BlockReference(Point3d.Origin, blk.ObjectId) { LayerId = face.LayerId };
                // SetDatabaseDefaults puts the entity on the current layer, so the face's layer is
                // set again afterwards. The reference always sits on the face's own layer.
                brAll.SetDatabaseDefaults(db); brAll.LayerId = face.LayerId;
                own.AppendEntity(brAll); tr.AddNewlyCreatedDBObject(brAll, true);
            }
            else brAll.RecordGraphicsModified(true);   // the kept reference shows the redrawn block
            // Only the reference carries the full card words (tally, cuts, bill). The face carries
            // just the RUN word, written with no rule.
            SetRunId(db, tr, brAll, runId, rule);
            return brAll.ObjectId;
        }


        // the run's record: the rule in Extra, the face's handle and print, and its reference
        // as its one piece (rule 56).
        internal static void WriteRecord(Database db, Transaction tr, Curve face, KerbRule rule,
                                                 string runId, ObjectId refId)
        {
            double mmPerU = ThumbnailService.MmPerUnitOf(db); if (mmPerU <= 0) mmPerU = 1;
            var path = BlockPlacer.PathOf(face);
            // the run's ONE identifying variant for the record name: the PICKED key's own tally
            // code (the straight — "M-40"), else the first piece's
            string code = rule.Tally.Where(t => t.VariantKey == rule.PickedKey).Select(t => t.Code).FirstOrDefault()
                       ?? rule.Tally.Select(t => t.Code).FirstOrDefault() ?? "";
            var rec = new RunRecord
            {
                Id = runId, Kind = "kerb", Extra = rule.ToText(),
                TypeKey = PlacingType.KeyOf(rule.ItemId, ""),
                Name = rule.ItemName + (code.Length > 0 ? " " + code : ""), Side = rule.Side,
                MmPerU = mmPerU,
                EdgeHandle = face.Handle.ToString(),
                EdgePrint = path == null ? "" : path.Fingerprint(1 / mmPerU),
                Pieces = new List<RunRecordPiece> { new RunRecordPiece { Handle = refId.Handle.ToString() } }
            };
            RunRecords.Write(db, tr, rec);
        }


        // the run's link words on its face and on its reference.
        private static void SetRunId(Database db, Transaction tr, DBObject o, string runId,
                                     KerbRule rule = null)
        {
            // the card's facts travel with the run's reference — the item id,
            // the tally + cuts + the bill (ONE reading order across the suite, rule 58,
            // Core/Kerbs/KerbCardWords.cs).
            var words = new List<string> { "RUN:" + runId };
            if (rule != null)
            {
                words.Add("ITEM:" + rule.ItemId);
                foreach (var t in rule.Tally)
                    words.Add("T:" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(t.VariantKey ?? ""))
                        + "|" + t.Code + "|" + t.Whole + "|" + t.Cut
                        + "|" + t.LengthMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                        + "|" + t.ItemId + "|" + t.AreaMm2.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                        + "|" + t.VariantId);     // kind + job + square area
                // The K word holds the picked key (base64), the tightest clear in mm, and the
                // pick's variant id. TightOf reads it back in that order.
                words.Add("K:" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rule.PickedKey ?? ""))
                    + "|" + rule.TightMm.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    + "|" + rule.PickedVid);    // the tightest clear + the pick's landscape code (the residual-waste line's stakes)
                foreach (var t in rule.Tally)
                    foreach (var kv in t.Cuts)
                        words.Add("C:" + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(t.VariantKey ?? ""))
                            + "|" + (kv.Key ?? "").Replace("|", "/") + "|" + kv.Value);
                foreach (var bl in Bill.Merge(rule.Bill))
                    words.Add(Bill.Word(bl));
            }
            SetOut.SetOutStore.SetWords(db, tr, o, App, words, "a kerb run's id");
        }


        public static string RunIdOf(DBObject o)
        {
            foreach (string w in SetOut.SetOutStore.Words(o, App))
                if (w.StartsWith("RUN:", StringComparison.Ordinal)) return w.Substring(4);
            return "";
        }


        // A kerb run's block reference: its item/variant, read through the placer's stamp.
        public static bool CardOf(Transaction tr, DBObject o, out string itemId, out string variantKey)
        {
            itemId = ""; variantKey = "";
            try
            {
                var br = o as BlockReference; if (br == null) return false;
                // the suite's own stamp (the card reading order, rule 58 — Core/Kerbs/KerbCardWords.cs)
                string runId, vid;
                // A reference without readable card words is not a kerb run's card.
                if (!LandscapeSuite.Core.Kerbs.KerbCardWords.Read(SetOut.SetOutStore.Words(br, App), out runId, out itemId, out variantKey, out vid)) return false;
                if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(variantKey))
                {
                    // older runs take it from the run's own record (item + the actual key the shape asked for)
                    var rec = RunRecords.Read(br.Database, tr, runId);
                    var rl = rec == null ? null : LandscapeSuite.Core.Kerbs.KerbRule.Parse(rec.Extra ?? "");
                    // Runs whose reference words lack the item or key fill them from the record's
                    // rule. A value already read is never overwritten.
                    if (rl != null) { if (string.IsNullOrEmpty(itemId)) itemId = rl.ItemId ?? "";
                        if (string.IsNullOrEmpty(variantKey)) variantKey = rl.PickedKey ?? "";
                        if (string.IsNullOrEmpty(vid)) vid = rl.PickedVid ?? ""; }
                }
                variantKey = KeyNow(vid, variantKey);   // the current spec line; the saved key as the unreadable store's fallback
                return !string.IsNullOrEmpty(itemId);
            }
            catch (System.Exception ex) { Fault.Note("KerbRun.CardOf — the run's item was not read; its card does not open", ex); itemId = ""; variantKey = ""; return false; }
        }


        // run id -> kind, for the Count's KIND filter: every open kerb run's kind read ONCE
        // "Kerb" when its rule names none.
        public static Dictionary<string, string> RunSorts(Database db, Transaction tr)
        {
            var d = new Dictionary<string, string>(System.StringComparer.Ordinal);
            try
            {
                foreach (var r in RunRecords.ReadAll(db, tr))
                {
                    if (r == null || r.Kind != "kerb" || string.IsNullOrEmpty(r.Id)) continue;
                    var rule = KerbRule.Parse(r.Extra ?? "");
                    string sort = rule == null ? "" : HardKind.RunSort(rule.ItemId, rule.PickedKey);
                    // Every kerb record is listed. One whose rule is missing or names no kind is
                    // filed as "Kerb".
                    d[r.Id] = sort.Length > 0 ? sort : "Kerb";
                }
            }
            catch (System.Exception ex) { Fault.Note("KerbRun.RunSorts — the runs' records were not read; their faces are read by their layers", ex); }   // never blocks the Count
            return d;
        }


        // reading a run's reference back: its tally, its corner prefs, its picked variant.
        public static List<KerbTally> TallyOf(DBObject br)
        {
            var t = new List<KerbTally>();
            foreach (string w in SetOut.SetOutStore.Words(br, App))
            {
                if (!w.StartsWith("T:", StringComparison.Ordinal)) continue;
                var f = w.Substring(2).Split('|');
                int wh, cu;
                // A T word needs at least five fields with whole and cut counts that parse, or it
                // is skipped. The item, area and variant id fields are optional: words written
                // without them read as "", 0 and "".
                if (f.Length >= 5 && int.TryParse(f[2], out wh) && int.TryParse(f[3], out cu))
                {
                    double L;
                    double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out L);
                    string vk;
                    // A key that is not valid base64 reads as "" for a tally. For a cut word the
                    // whole word is skipped, so a cut is never attached to the wrong tally.
                    try { vk = Encoding.UTF8.GetString(Convert.FromBase64String(f[0])); } catch { vk = ""; }
                    double a = 0; if (f.Length > 6) double.TryParse(f[6], NumberStyles.Float, CultureInfo.InvariantCulture, out a);
                    t.Add(new KerbTally { VariantKey = vk, Code = f[1], Whole = wh, Cut = cu, LengthMm = L,
                        ItemId = f.Length > 5 ? f[5] : "", AreaMm2 = a, VariantId = f.Length > 7 ? f[7] : "" });         // job + square area + landscape code
                }
            }
            // Cuts are read in a second pass, so every tally exists before a cut looks for its
            // owner. A cut attaches to the first tally with the same key, and a cut whose key has
            // no tally is dropped.
            foreach (string w in SetOut.SetOutStore.Words(br, App))   // the chosen lengths
            {
                if (!w.StartsWith("C:", StringComparison.Ordinal)) continue;
                var f = w.Substring(2).Split('|');
                int n;
                if (f.Length >= 3 && int.TryParse(f[2], out n))
                {
                    string vk;
                    try { vk = Encoding.UTF8.GetString(Convert.FromBase64String(f[0])); } catch { continue; }
                    var te = t.FirstOrDefault(x => x.VariantKey == vk);
                    if (te != null) te.Cuts.Add(new KeyValuePair<string, int>(f[1], n));
                }
            }
            // the card's ONE spec line: the saved VariantKey is the fallback for an
            // unreadable store, the store names what the shape asked for.
            foreach (var e in t) e.VariantKey = KeyNow(e.VariantId, e.VariantKey);
            return t;
        }


        // the run's tightest clear to the next board's pair — mm, 0 when open;
        // the face key the shortfall line prices (the calculated piece).
        public static double TightOf(DBObject br, out string faceKey)
        {
            faceKey = "";
            foreach (string w in SetOut.SetOutStore.Words(br, App))
                if (w.StartsWith("K:", StringComparison.Ordinal))
                {
                    var f = w.Substring(2).Split('|');
                    double t;
                    if (f.Length >= 2 && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out t))
                    {
                        try { faceKey = Encoding.UTF8.GetString(Convert.FromBase64String(f[0])); } catch { faceKey = ""; }
                        // The saved key is only the fallback here. When the stored variant id
                        // resolves, it names the face key instead.
                        faceKey = KeyNow(f.Length > 2 ? f[2] : "", faceKey);   // the pick's landscape code survives a picker read
                        return t;
                    }
                }
            return 0;
        }


        // The run's bill lines, read back from its reference's words.
        public static List<BillLine> BillOf(DBObject br)
        {
            var bill = new List<BillLine>();
            if (br == null) return bill;
            foreach (string w in SetOut.SetOutStore.Words(br, App))
            { var l = Bill.FromWord(w); if (l != null) bill.Add(l); }   // unread and guard words skip by themselves
            return bill;
        }


        // the run's pick key from its reference.
        public static string PickOf(DBObject br)
        {
            string runId, itemId, key, vid;
            // A reference whose card words do not read gives "".
            if (br == null || !LandscapeSuite.Core.Kerbs.KerbCardWords.Read(SetOut.SetOutStore.Words(br, App), out runId, out itemId, out key, out vid)) return "";
            return KeyNow(vid, key) ?? "";
        }


        public static string ItemOf(DBObject br)
        {
            foreach (string w in SetOut.SetOutStore.Words(br, App))
                if (w.StartsWith("ITEM:", StringComparison.Ordinal)) return w.Substring(5);
            return "";
        }


        // ---- one run's operations: one command each, one undo each, the same seams ----

        // THE CUT's open runs: the halves drawn out of a cut that landed ON a laid
        // run's line wear its link words (LinearPlacer.SplitCurve), so the run is found from
        // a half; its record reads like a type's, for the caller's tally.
        internal static System.Tuple<KerbRule, KerbFamily> CutRunOf(Database db, Transaction tr, System.Collections.Generic.IList<Polyline> halves)
        {
            if (halves == null) return null;
            foreach (var h in halves)
            {
                string rid = RunIdOf(h);
                if (rid.Length == 0) continue;
                var rec = RunRecords.Read(db, tr, rid);
                if (rec == null || rec.Kind != "kerb") continue;
                // Only the first half with a kerb record is used. The key is refreshed the same
                // way Build does, so the family matches what the relay will lay.
                var rule = KerbRule.Parse(rec.Extra); rule.PickedKey = KeyNow(rule.PickedVid, rule.PickedKey);
                return System.Tuple.Create(rule, FamilyOf(rule.ItemId, rule.PickedKey));
            }
            return null;
        }

        // a run cut in two: the parent run's block and record drop, and each half
        // gets its own run, laid again from the parent's rule.
        internal static System.Collections.Generic.List<string> AfterCut(Database db, Transaction tr,
            System.Collections.Generic.IList<Polyline> halves, System.Collections.Generic.IList<Polyline> cutKerbs)
        {
            var said = new System.Collections.Generic.List<string>();
            // the parent run: any half still wearing its id identifies it
            string rid = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(halves, h => RunIdOf(h)), x => x.Length > 0);
            // Halves with no run id are left for the caller to lay as ordinary linework.
            if (string.IsNullOrEmpty(rid)) return said;   // not one of ours: the halves ride the lay below
            var rec = RunRecords.Read(db, tr, rid);
            if (rec == null || rec.Kind != "kerb") return said;
            var parent = KerbRule.Parse(rec.Extra);
            int relaid; bool handy;
            try
            {
                // the parent's pieces and record drop first, the way the relay's own rebuild does
                var bref = rec.Pieces.Count > 0 ? RunRecords.ByHandle(db, rec.Pieces[0].Handle) : ObjectId.Null;
                if (!bref.IsNull)
                {
                    var el0 = (BlockReference)tr.GetObject(bref, OpenMode.ForWrite);
                    var bid0 = el0.BlockTableRecord; el0.Erase();
                    // The block definition is erased only when no reference to it remains. A
                    // failure here is ignored, so the halves are still laid.
                    try { var bt0 = (BlockTableRecord)tr.GetObject(bid0, OpenMode.ForWrite); if (bt0.GetBlockReferenceIds(true, false).Count == 0) bt0.Erase(); } catch { }
                }
                RunRecords.Delete(db, tr, rid);
            }
            catch (System.Exception ex) { Fault.Note("KerbRun.AfterCut — the old run's block was not taken away", ex); }
            relaid = 0;
            // each half: unhosted (the run IS the shape now)
            handy = parent.Hand.Count > 0 || parent.Butts.Count > 0;
            foreach (var hp in halves)
            {
                if (hp == null || hp.IsErased) continue;
                var rule = new KerbRule
                {
                    ItemId = parent.ItemId, ItemName = parent.ItemName, PickedKey = parent.PickedKey, PickedVid = parent.PickedVid, Way = "path",
                    Side = parent.Side, OffsetMm = parent.OffsetMm, Tapered = parent.Tapered,
                    Upstand = new System.Collections.Generic.List<UpstandStretch>(
                                  System.Linq.Enumerable.Take(parent.Upstand, 1)), Level = parent.Level      // the first stretch's upstand only
                };
                // A stale host stamp is cleared so the half lays as its own unhosted run.
                if (RunHostStamp.Read(hp) != null) RunHostStamp.Clear(db, tr, hp);
                string rid2 = Guid.NewGuid().ToString("D");
                // The half gets a new id before Build, in the same order as LayNew.
                SetRunId(db, tr, hp, rid2, null);   // a half wears its own id BEFORE its geometry exists
                LandscapeSuite.Core.Kerbs.KerbLaid lh;
                var ph = Build(db, tr, hp, rule, rid2, ObjectId.Null, out lh);
                // A half that builds nothing is skipped and is not counted as laid again.
                if (ph.IsNull) continue;
                WriteRecord(db, tr, hp, rule, rid2, ph);
                relaid++;
            }
            // the parent's cut kerbs: each hosted by the half whose ends lie nearest its own
            foreach (var ck in cutKerbs ?? new System.Collections.Generic.List<Polyline>())
            {
                try
                {
                    Polyline host = null; double hb = double.MaxValue;
                    foreach (var hpv in halves)
                    {
                        if (hpv == null || hpv.IsErased) continue;
                        // A cut kerb's host is the half with the smallest of the four end-to-end
                        // distances. Ties go to the earlier half.
                        double dd = System.Math.Min(hpv.StartPoint.DistanceTo(ck.StartPoint), hpv.EndPoint.DistanceTo(ck.StartPoint));
                        dd = System.Math.Min(dd, System.Math.Min(hpv.StartPoint.DistanceTo(ck.EndPoint), hpv.EndPoint.DistanceTo(ck.EndPoint)));
                        if (dd < hb) { hb = dd; host = hpv; }
                    }
                    if (host == null) continue;
                    RunHostStamp.Write(db, tr, ck, new RunHost { Host = host.Handle.ToString(), Print = RunHostStamp.Print(db, host), Kind = "cut" });
                }
                catch (System.Exception kx) { Fault.Note("KerbRun.AfterCut — a cut kerb's host was not kept", kx); }
            }
            said.Add("the kerb run split at the cut: " + relaid + (relaid == 1 ? " half laid again" : " halves laid again")
                + " as runs of their own, whole up to the cut" + (handy ? " (its clicked corners and hand pieces were not carried over: click them again on the half)" : "") + ".");
            return said;
        }

        // every open kerb run of one item and pick (its reference still there).
        public static System.Collections.Generic.List<RunRecord> RunsOf(Database db, Transaction tr, string itemId, string variantKey)
        {
            var runs = new System.Collections.Generic.List<RunRecord>();
            foreach (var r in RunRecords.ReadAll(db, tr))
            {
                if (r.Kind != "kerb") continue;
                var ru = KerbRule.Parse(r.Extra);
                // Both sides are compared after resolving the variant id, so a run saved under an
                // older key still matches its type.
                if (ru.ItemId != itemId || KeyNow(ru.PickedVid, ru.PickedKey) != (variantKey ?? "")) continue;
                // A run is listed only while its reference's handle still resolves.
                if (r.Pieces.Count > 0 && !RunRecords.ByHandle(db, r.Pieces[0].Handle).IsNull) runs.Add(r);
            }
            return runs;
        }

        // the edited type's open kerb runs laid again, for a caller already inside a command
        // (the relays the spec save holds). Returns how many runs of the type were laid again.
        public static int RelayRunsOfInline(string itemId, string variantKey, string why)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrEmpty(itemId)) return 0;
            var recs = new System.Collections.Generic.List<RunRecord>();
            CommandBridge.RunInDocument((d, tr) => recs = RunsOf(d.Database, tr, itemId, variantKey));
            foreach (var rec in recs)
                Relay(doc, rec, rule => why);
            return recs.Count;
        }

        // one save, every open run of the edited type laid again with the parts as saved,
        // as one command.
        public static void RedrawRunsOf(string itemId, string variantKey)
        {
            LandscapeSuite.Core.ActCommands.Run("LSRUNSAVE", () =>
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                using (doc.LockDocument())
                {
                    System.Collections.Generic.List<RunRecord> recs;
                    using (var tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        // The runs are read in a transaction that is committed before the relays
                        // start, because each relay opens its own.
                        recs = RunsOf(doc.Database, tr, itemId, variantKey);
                        tr.Commit();
                    }
                    foreach (var rec in recs)
                        Relay(doc, rec, rule => "its parts as saved");
                    HostedRuns.Say(doc.Editor,
                        "Save · " + recs.Count + (recs.Count == 1 ? " run" : " runs")
                        + " drawn again with the parts as saved · one Ctrl+Z takes it back.");
                }
            });
        }

        // THE WHOLE FAMILY's open runs, ONE redraw, ONE undo: a row of the
        // card grades kinds of runs together, and one row save answers as one grade —
        // each run laid again once, one undo takes the saving back.
        public static void RedrawRunsOfFamily(string itemId,
            System.Collections.Generic.IList<string> variantKeys, string title)
        {
            // Null keys are dropped and duplicates removed with an ordinal comparison, so no run
            // is laid twice in one save.
            var keys = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Where(variantKeys ?? new System.Collections.Generic.List<string>(),
                    k => k != null), System.StringComparer.Ordinal));
            LandscapeSuite.Core.ActCommands.Run("LSRUNSAVE", () =>
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                int laid = 0;
                // All the keys are relaid inside one command, so one undo takes the whole save
                // back.
                foreach (var k in keys)
                    laid += RelayRunsOfInline(itemId, k, (title ?? "its properties") + " as saved");
                HostedRuns.Say(doc.Editor,
                    (title ?? "Kerb Properties") + " saved: " + laid + (laid == 1 ? " run" : " runs")
                    + " drawn again in " + System.IO.Path.GetFileNameWithoutExtension(doc.Name)
                    + " (one Ctrl+Z puts them back).");
            });
        }

        // A FAMILY's save ACROSS types: kerb runs of EVERY type the designer
        // marked, plus the planters wearing ANY of its copings — one row save, one undo.
        public static void RedrawRunsOfTypes(
            System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>> runTypes,
            System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>> planterTypes,
            string title)
        {
            var runs = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                runTypes ?? new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>>(),
                t => !string.IsNullOrEmpty(t.Key)));
            var planters = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                planterTypes ?? new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>>(),
                t => !string.IsNullOrEmpty(t.Key)));
            LandscapeSuite.Core.ActCommands.Run("LSRUNSAVE", () =>
            {
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                int laid = 0;
                foreach (var t in runs)
                    foreach (var k in System.Linq.Enumerable.Distinct(
                        System.Linq.Enumerable.Where(t.Value ?? new System.Collections.Generic.List<string>(), x => x != null),
                        System.StringComparer.Ordinal))
                        laid += RelayRunsOfInline(t.Key, k, (title ?? "its properties") + " as saved");
                foreach (var pt in planters)
                    LandscapeSuite.Drawing.Planters.PlanterDraw.RedrawOfType(pt.Key, pt.Value ?? new System.Collections.Generic.List<string>(), title);
                HostedRuns.Say(doc.Editor,
                    (title ?? "Coping Properties") + " saved: " + laid + (laid == 1 ? " run" : " runs")
                    + (planters.Count > 0 ? " and the planters wearing it" : "")
                    + " drawn again in " + System.IO.Path.GetFileNameWithoutExtension(doc.Name)
                    + " (one Ctrl+Z puts them back).");
            });
        }

        // A PLANTER save's runs — the coping bar.
        public static void HoldPlanterRedraw(string itemId, System.Collections.Generic.IList<string> keys)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            if (!Arm()) return;
            // Planter keys are held only once the arming has succeeded.
            foreach (var k in keys ?? new System.Collections.Generic.List<string>())
                _held.AddPlanter(itemId, k);
        }

        // the held-save machinery's ONE arming (the kerb runs and the coping runs share it).
        private static bool Arm()
        {
            Document doc = null;
            try { doc = Application.DocumentManager.MdiActiveDocument; } catch { doc = null; }
            if (doc == null) return false;
            // A hold from another drawing is dropped. Held saves apply only to the document they
            // were made in.
            if (_heldDoc != null && !ReferenceEquals(_heldDoc, doc)) _held.Clear();
            _heldDoc = doc;
            // The Idle hook is added once, and later holds only add keys.
            if (_heldHooked) return true;
            try { Application.Idle += HeldIdle; _heldHooked = true; }
            catch (System.Exception ex)
            { Fault.Note("KerbRun — the held redraw has no Idle hook; Re-Lay on the runs' Health row draws them", ex); _held.Clear(); return false; }
            return true;
        }

        // a DROP-DOWN save's runs, held: the row's menu already answered and its
        // undo closed, so the runs wait for a QUIET Idle — the next command return — and
        // settle as their own save.
        public static void HoldRedraw(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId)) return;
            Document doc = null;
            try { doc = Application.DocumentManager.MdiActiveDocument; } catch { doc = null; }
            if (doc == null) return;
            if (_heldDoc != null && !ReferenceEquals(_heldDoc, doc)) _held.Clear();
            _heldDoc = doc; _held.AddRun(itemId, variantKey);
            if (_heldHooked) return;
            try { Application.Idle += HeldIdle; _heldHooked = true; }
            catch (System.Exception ex) { Fault.Note("KerbRun — the held redraw has no Idle hook; Re-Lay on the runs' Health row draws them", ex); _held.Clear(); }
        }
        public static int HeldCount { get { return _held.Count; } }

        // THE HELD SAVE's relayer: on a quiet Idle the open runs of every held
        // (item, pick) are laid again as ONE save, then the held coping planters.
        private static void HeldIdle(object sender, System.EventArgs e)
        {
            System.Collections.Generic.List<string> keys;
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.IList<string>>> planters;
            Document doc = null;
            try { doc = Application.DocumentManager.MdiActiveDocument; } catch { doc = null; }
            // The redraw waits while another drawing is active. It only runs in the document it
            // was armed for.
            if (doc == null || !ReferenceEquals(doc, _heldDoc)) return;   // the doc closed under an arming
            string cip;
            // If the command state cannot be read, "?" treats it as busy, so the redraw waits
            // instead of running mid-command.
            try { cip = doc.CommandInProgress ?? ""; } catch { cip = "?"; }
            // Nothing runs while a command, a suite action or a drawing gesture is still in hand.
            // The hook stays on for the next Idle.
            if (cip.Length > 0 || ActCommands.Inside || IsBusy) return;   // a gesture is not done yet
            // The hook is removed and the held set taken before running, so one quiet Idle redraws
            // once. A hold made during the redraw arms again.
            try { Application.Idle -= HeldIdle; } catch { }
            _heldHooked = false;
            _held.Take(out keys, out planters);
            _heldDoc = null;
            if (keys.Count == 0 && planters.Count == 0) return;   // the row's own redraw answered
            try
            {
                LandscapeSuite.Core.ActCommands.Run("LSRUNSAVE", () =>
                {
                    int relaid = 0;
                    using (doc.LockDocument())
                    {
                        foreach (var key in keys)
                        {
                            string[] par = key.Split('\u0001');
                            System.Collections.Generic.List<RunRecord> recs;
                            using (var tr = doc.Database.TransactionManager.StartTransaction())
                            {
                                recs = RunsOf(doc.Database, tr, par[0], par.Length > 1 ? par[1] : "");
                                tr.Commit();
                            }
                            foreach (var rec in recs) { Relay(doc, rec, rule => "its parts as saved"); relaid++; }
                        }
                    }
                    foreach (var pr in planters)     // the held coping pass (same resume)
                        LandscapeSuite.Drawing.Planters.PlanterDraw.RedrawOfType(pr.Key, pr.Value, "Coping Properties");
                    // A single reply covers both the runs and the planters laid again in this
                    // save.
                    HostedRuns.Say(doc.Editor, LandscapeSuite.Core.Kerbs.PartPick.RedrawNow(relaid));
                });
            }
            catch (System.Exception ex) { Fault.Note("KerbRun — the held redraw did not run; Re-Lay on the runs' Health row draws them", ex); }
        }

        // re-lay one run in its own one-undo command (the R / RL shape).
        public static void Relay(Document doc, RunRecord rec, Func<KerbRule, string> change = null)
        {
            if (doc == null || rec == null) return;
            string said = null; bool gone = false;
            CommandBridge.RunInDocument((d, tr) =>
            {
                var db = d.Database;
                var eid = RunRecords.ByHandle(db, rec.EdgeHandle);
                var cv = eid.IsNull ? null : tr.GetObject(eid, OpenMode.ForRead) as Curve;
                // A face that is gone lays nothing and keeps its pieces and record as they are.
                if (cv == null) { gone = true; return; }
                var rule = KerbRule.Parse(rec.Extra);
                // The change runs on the parsed rule before Build, so an edit such as a flip or a
                // hand piece is part of the new lay and is saved in the record.
                if (change != null) said = change(rule);
                var bref = rec.Pieces.Count > 0 ? RunRecords.ByHandle(db, rec.Pieces[0].Handle) : ObjectId.Null;
                LandscapeSuite.Core.Kerbs.KerbLaid lr;
                var now = Build(db, tr, cv, rule, rec.Id, bref, out lr);
                // A failed build leaves the previous block and record in place.
                if (now.IsNull) { said = "it could not be laid again (its family is not on the project)"; return; }
                WriteRecord(db, tr, cv, rule, rec.Id, now);
                // LastLive is set only on success. A failed or gone run replies with the previous
                // value.
                LastLive = LiveOf(rule, lr);   // the fence card's counted reply, never the ladder line
            });
            RunRecords.Say(doc.Editor, gone ? rec.Name + "'s face is gone: nothing to lay it on. Let Go leaves its pieces as they are."
                : rec.Name + " laid again on its face: " + LastLive + (said != null ? " · " + said : "") + " · one Ctrl+Z takes it back.");
        }


        // re-lay a run found by its face inside a transaction the caller holds.
        internal static bool RelayOn(Database db, Transaction tr, Curve face)
        {
            string rid = RunIdOf(face);
            if (rid.Length == 0) return false;
            var rec = RunRecords.Read(db, tr, rid);
            if (rec == null) return false;
            var rule = KerbRule.Parse(rec.Extra);
            var bref = rec.Pieces.Count > 0 ? RunRecords.ByHandle(db, rec.Pieces[0].Handle) : ObjectId.Null;
            LandscapeSuite.Core.Kerbs.KerbLaid lr;
            var now = Build(db, tr, face, rule, rid, bref, out lr);
            if (now.IsNull) return false;
            WriteRecord(db, tr, face, rule, rid, now);
            return true;
        }

        // the line's run found from a pick (its line or its pieces) — null with a line reply
        // when the pick is nobody's run.
        private static RunRecord PickRun(Document doc, string what, out ObjectId picked, out Point3d at)
        {
            picked = ObjectId.Null; at = Point3d.Origin;
            var ed = doc.Editor;
            var o = new PromptEntityOptions("\n" + Brand.LinePrefix + " " + what + " — select a kerb run (its line or its pieces): ");
            o.SetRejectMessage("\nPick a kerb run."); o.AddAllowedClass(typeof(Curve), false); o.AddAllowedClass(typeof(BlockReference), false);
            var r = ed.GetEntity(o);
            if (r.Status != PromptStatus.OK) return null;
            // The picked point is turned from UCS to world, to match the way the face is read.
            picked = r.ObjectId; at = r.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);   // back to GET coordinates
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                string rid = RunIdOf(tr.GetObject(r.ObjectId, OpenMode.ForRead));
                var rec = rid.Length == 0 ? null : RunRecords.Read(doc.Database, tr, rid);
                tr.Commit();
                // The pick is rejected when the object carries no run id or its record is gone.
                if (rec == null) RunRecords.Say(ed, "that is not a kerb run laid by the suite.");
                return rec;
            }
        }

        // "Flip the Side": the run lies the other way about its line.
        public static void TypedFlip()
        {
            var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
            RunRecord rec = PickRun(doc, "Flip Side", out var _, out var _); if (rec == null) return;
            // Flip returns the words of the reply, and the relay saves the flipped side in the
            // record.
            Relay(doc, rec, r => r.Flip());
        }

        // "A Piece by Hand": a turned corner where the piece goes, or a small piece eased up
        // by hand; re-lay keeps it, Let Go hands the run back to the settle.
        public static void TypedPiece()
        {
            var doc = Application.DocumentManager.MdiActiveDocument; if (doc == null) return;
            var ed = doc.Editor;
            RunRecord rec = PickRun(doc, "A Piece by Hand", out var _, out var _); if (rec == null) return;
            var rule = KerbRule.Parse(rec.Extra); rule.PickedKey = KeyNow(rule.PickedVid, rule.PickedKey);
            var fam = FamilyOf(rule.ItemId, rule.PickedKey); if (fam == null) { RunRecords.Say(ed, "its family is not on the project."); return; }
            var po = new PromptPointOptions("\n" + Brand.LinePrefix + " Click on the run where the piece goes, or on a corner to turn it: ");
            var pr = ed.GetPoint(po); if (pr.Status != PromptStatus.OK) return;
            var worldP = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem); var p = worldP;
            double mpu = ThumbnailService.MmPerUnitOf(doc.Database); if (mpu <= 0) mpu = 1;
            KerbLine path; using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var eid = RunRecords.ByHandle(doc.Database, rec.EdgeHandle);
                var cv = (eid.IsNull || eid.IsErased) ? null : tr.GetObject(eid, OpenMode.ForRead) as Curve;
                path = cv == null ? null : LineOf(cv, mpu);
                tr.Commit();
            }
            if (path == null) { RunRecords.Say(ed, "its face is gone."); return; }
            var lp = new LayPt(p.X * mpu, p.Y * mpu);
            double w = fam.StraightOr(rule.PickedKey).Spec.W.Value;   // the long edge, where a blank piece can stand
            // AN END MEET: a pick near the open run's own end steps that end's meeting
            // to the next rule the junction table offers for what it meets.
            LayPt v;
            if (!path.Closed && path.Pts.Count >= 2)
            {
                v = path.Pts[0] - lp;
                // An end counts as picked within max(2 × the straight's width, 300) mm. A 125 mm
                // kerb gets 300 mm, and a 200 mm one gets 400 mm. The start is tested first, so on
                // a run shorter than that reach a pick near both ends always means the start. v is
                // reassigned inside the test so the end's distance is measured from the pick too.
                int endAt = v.Length <= System.Math.Max(2 * w, 300) ? 0
                          : ((v = path.Pts[path.Pts.Count - 1] - lp).Length <= System.Math.Max(2 * w, 300) ? 1 : -1);
                if (endAt >= 0)
                {
                    System.Collections.Generic.List<MeetOther> others;
                    using (var tr2 = doc.Database.TransactionManager.StartTransaction())
                    { others = KerbRunParts.Others(doc.Database, tr2, rec.Id, mpu); tr2.Commit(); }
                    // the measured next meet: the end's junction read by the same table the settle reads
                    string fkE; var fvals = Db.VariantValsOf(rule.ItemId, rule.PickedKey, out fkE);
                    string fhk = System.String.Equals(HardKind.RunSort(rule.ItemId, rule.PickedKey), "Wall", System.StringComparison.OrdinalIgnoreCase) ? SiteRead.Wall(rule.PickedKey, fvals).BuiltOf : "";
                    // The 50 passed here must stay the same as the value the settle uses, so that
                    // a click steps to the junction the settle actually laid. Only a meet found at
                    // the picked end is stepped.
                    var fm = SiteMeet.Find(path, HardKind.RunSort(rule.ItemId, rule.PickedKey), fhk, others, w, 50, rule.Meets)
                        .FirstOrDefault(m => m.End == endAt);
                    if (fm != null)
                    {
                        string next = SiteMeet.Next(fm.Rules, fm.Rule);
                        Relay(doc, rec, r => { r.Meets[endAt] = next; return "its " + (endAt == 0 ? "start" : "end") + " meets " + fm.With.ToLowerInvariant() + ": " + next + " now"; });
                        return;
                    }
                }
            }
            // Corners use the same reach as the ends, and the first vertex within reach wins. The
            // index is copied into ci so that the relay's lambda turns that corner and not the
            // loop's last value.
            for (int i = 0; i < path.Pts.Count; i++) { v = path.Pts[i] - lp; if (v.Length <= System.Math.Max(2 * w, 300)) { int ci = i; Relay(doc, rec, r => "the corner is a " + r.ClickCorner(ci) + " now"); return; } }
            // the keywords: the family's pieces, plus a gate on a fence and an outlet on an
            // inside channel
            bool Fence = System.String.Equals(HardKind.RunSort(rule.ItemId, rule.PickedKey), "Fence", System.StringComparison.OrdinalIgnoreCase);
            bool Chan = false;
            if (System.String.Equals(HardKind.RunSort(rule.ItemId, rule.PickedKey), "Channel", System.StringComparison.OrdinalIgnoreCase))
                try { string ck; Chan = ChannelCard.Of(rule.PickedKey, Db.VariantValsOf(rule.ItemId, rule.PickedKey, out ck)).Inside; }
                catch { Chan = false; }
            var kw = fam.Members.Select(m => Kw(m)).Distinct().ToList();
            // A fence is always offered Gate, even when its family declares no gate piece. The
            // mark then falls back to plain "gate".
            if (Fence && !kw.Contains("Gate")) kw.Add("Gate");   // a gap through a fence's line
            // Outlet is offered only for a Channel whose card reads as inside. An unreadable card
            // means no outlet.
            if (Chan && !kw.Contains("Outlet")) kw.Add("Outlet");   // the outlet's only hand door
            var ko = new PromptKeywordOptions("\n" + Brand.LinePrefix + " What goes there [" + string.Join("/", kw.ToArray()) + "/Upstand]: ");
            foreach (var k in kw) ko.Keywords.Add(k);
            ko.Keywords.Add("Upstand");
            var kr = ed.GetKeywords(ko); if (kr.Status != PromptStatus.OK) return;
            // the pick's chainage along the run's line, measured once
            double chHand = path.DistAt(lp);
            if (kr.StringResult == "Upstand")
            {
                var dop = new PromptDoubleOptions("\n" + Brand.LinePrefix + " The upstand from there on (mm): ");
                // Zero is allowed, so an upstand can be taken down to flush from this chainage on.
                dop.AllowNegative = false; dop.AllowZero = true;
                var dr = ed.GetDouble(dop); if (dr.Status != PromptStatus.OK) return;
                Relay(doc, rec, r => { r.SetUpstand(chHand, dr.Value); return "its upstand " + KerbUnits.Mm(dr.Value) + " from there on"; });
            }
            else if (kr.StringResult == "Gate")   // the run stands back for a gap here
            {
                string vk = "";
                try { foreach (var k in Db.GetDeclaredVariants(rule.ItemId) ?? new System.Collections.Generic.List<string>())
                          if (System.String.Equals(HardKind.KeyWord(k), "Gate", System.StringComparison.OrdinalIgnoreCase)) { vk = k; break; } }
                catch { vk = ""; }
                var mark = vk.Length > 0 ? "gate:" + rule.ItemId + "|" + vk : "gate";
                Relay(doc, rec, r => { r.Hand.Add(new KerbHandPiece { Chainage = chHand, VariantKey = mark }); return "a gate put there"; });
            }
            else if (kr.StringResult == "Outlet" && Chan)   // the connection's hand door
                Relay(doc, rec, r => { r.Hand.Add(new KerbHandPiece { Chainage = chHand, VariantKey = "connection" });
                    return "a connection through a unit's knock-out put there (the water leaves inside the run)"; });
            else
            {
                // The keyword maps back to its member by the same Kw word it was offered under.
                // Gate, Outlet and Upstand are caught by the branches above it.
                var m0 = fam.Members.First(m => Kw(m) == kr.StringResult);
                Relay(doc, rec, r => { r.Hand.Add(new KerbHandPiece { Chainage = chHand, VariantKey = m0.VariantKey }); return m0.Mark + " put there by hand (kept by Re-Lay)"; });
            }
        }

        // the keyword word of a member: its piece word without spaces ("Corner,L", "Rampup")
        private static string Kw(KerbMember m) { return LandscapeSuite.Core.Kerbs.KerbVals.PieceWord(m.Piece).Replace(" ", ""); }


        // A curve's plan line in mm as the settle's line: always flat (the curve's own Z is
        // never read) — a line's two ends, an arc's one bulge, a polyline's vertices and bulges.
        public static KerbLine LineOf(Curve cv, double mmPerU)
        {
            try
            {
                Func<Point3d, LayPt> plan = q => new LayPt(q.X * mmPerU, q.Y * mmPerU);
                var ln = cv as Autodesk.AutoCAD.DatabaseServices.Line;
                // The line's Z is never read. Runs always lay flat in plan.
                if (ln != null) return new KerbLine(new[] { plan(ln.StartPoint), plan(ln.EndPoint) }, null, false);   // ground line, not the line's own elevation
                var arc = cv as Autodesk.AutoCAD.DatabaseServices.Arc;
                if (arc != null)   // the one bulge
                { double d = arc.EndAngle - arc.StartAngle; while (d <= 0) d += 2 * System.Math.PI; return new KerbLine(new[] { plan(arc.StartPoint), plan(arc.EndPoint) }, new[] { System.Math.Tan(d / 4) *
                    (arc.Normal.Z < 0 ? -1 : 1), 0d }, false); }   // a clockwise arc in the plan carries its bulge by its own normal, the way a polyline segment may (plan winding)
                var pl = cv as Polyline;
                // A polyline with fewer than two vertices, or any other curve type, gives null.
                if (pl != null && pl.NumberOfVertices >= 2)
                {
                    // A polyline whose normal points down has its bulges read mirrored in plan, so
                    // every bulge is multiplied by -1 to keep the plan winding. A normal pointing
                    // up multiplies by +1 and leaves the bulges as they are.
                    double s = pl.Normal.Z < 0 ? -1 : 1; var pts = new System.Collections.Generic.List<LayPt>(); var bu = new System.Collections.Generic.List<double>();
                    for (int i = 0; i < pl.NumberOfVertices; i++) { pts.Add(plan(pl.GetPoint3dAt(i))); bu.Add(pl.GetBulgeAt(i) * s); }
                    return new KerbLine(pts, bu, pl.Closed);   // a drawn round's bulges follow its plan winding
                }
            }
            catch (System.Exception ex) { Fault.Note("KerbRun.LineOf", ex); }
            // Reached for curve types the reader does not handle, for example splines and
            // ellipses.
            return null;
        }


        // the Pick's offset: the line the owner lays along, stepped towards the back by the
        // offset (into the edging) — read the face's parallel; null when it won't.
        private static KerbLine OffsetLine(Curve face, double offU, int side, double mmPerU)
        {
            // Whether a positive offset falls on the left or the right depends on the curve's
            // direction, so both signs are tried. The one whose midpoint lies on the run's side
            // wins; when neither does, the result is null and the caller keeps the unshifted line.
            foreach (double off in new[] { offU, -offU })
            {
                DBObjectCollection offs = null;
                try { offs = face.GetOffsetCurves(off); } catch { offs = null; }
                if (offs == null) continue;
                Curve best = null;
                // Only the first curve from each offset is kept. Every extra curve is disposed at
                // once, because the offsets are never added to the database.
                foreach (DBObject d in offs) { var oc = d as Curve; if (best == null && oc != null) best = oc; else d.Dispose(); }
                if (best == null) continue;
                // LineOf copies the points into a new mm line before the finally block disposes
                // the temporary offset curve, so the returned line does not depend on it.
                try { var mid = best.GetPointAtDist(LinearPlacer.CurveLength(best) / 2); if (PlacingHedge.SideOf(face, mid) == side) return LineOf(best, mmPerU); }
                catch { }
                finally { best.Dispose(); }
            }
            return null;
        }
    }
}
