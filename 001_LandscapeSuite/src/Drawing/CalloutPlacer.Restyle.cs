/*
 * Keeps the price-tag callouts (MLeaders) in the active drawing in line with the project. It
 * refreshes their job codes, restyles and re-lays them, and re-measures the quantities of
 * hatch-traced tags. Each public entry first checks ProjectStamp.ActiveDrawingIsJobs and stands
 * down if that fails. Writes go through CommandBridge.RunInDocument callbacks. A code fingerprint
 * stored in the drawing lets RefreshCodes skip drawings already recorded as in line. RestyleAll
 * runs its pass, then the deferred re-lay and the coordinate restyle under one ActLock, then hooks
 * a one-shot Idle handler that regenerates the view and lights stranded tags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>
        /// The state one restyle pass shares with the pass itself and with what runs after it.
        /// </summary>
        private sealed partial class RestyleRun
        {
            /// <summary>
            /// Copied from RestyleAll's wires argument before the pass runs.
            /// </summary>
            public bool wires;
            /// <summary>
            /// updated, stranded, moved and failedTags are tallies the pass fills; RestyleAll reads
            /// them after the pass for its messages, its orphans output and its return value.
            /// </summary>
            public int updated;
            public int stranded;
            public int moved;
            public int failedTags;
            /// <summary>
            /// Passed to StampTagUnit after the run when anything was updated, moved or re-laid.
            /// </summary>
            public bool anyUnitQty;
            public Ctx ctx;
            /// <summary>
            /// movedIds and strandedIds start empty for each run; strandedIds is handed to the Idle
            /// handler, which lights those tags.
            /// </summary>
            public List<ObjectId> movedIds;
            public List<ObjectId> strandedIds;
            /// <summary>
            /// Tags queued for re-lay, read only after the pass's transaction has returned.
            /// </summary>
            public List<RelayTag> relays;
            public bool geoChanged;
            public HashSet<string> relayKinds;
            public Dictionary<string, double> relayBhwOf;
            /// <summary>
            /// relayDog and relayBhw are fallbacks, used for a queued tag whose own Dog or Bhw is
            /// not positive.
            /// </summary>
            public double relayDog;
            public double relayBhw;
            /// <summary>
            /// Minimum arrow-to-bend leg length; a queued tag with a shorter leg is skipped rather
            /// than divided by a near-zero length.
            /// </summary>
            public double relayLen0;
            /// <summary>
            /// Logged as the written fingerprint after a re-lay; null is logged as "(not written)".
            /// </summary>
            public string relayFpWritten;
        }

        /// <summary>
        /// Works in two phases: a read-only scan under ReadLock collects the tags whose code
        /// attribute differs from the resolved job code, then one RunInDocument transaction
        /// rewrites them. When onlyItem is null the whole drawing is considered, gated by the
        /// stored fingerprint. Otherwise only that item's tags are written and the counts are
        /// logged. With probeOnly the stale count is returned and nothing is written. Otherwise the
        /// number of tags actually rewritten is returned.
        /// </summary>
        private static int RefreshCodes(string onlyItem, bool probeOnly)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return 0;
            string why;
            if (!LandscapeSuite.Core.ProjectStamp.ActiveDrawingIsJobs(out why))
            {
                LandscapeSuite.Core.Fault.Act("tags › on-open refresh stood down: " + why);
                return 0;
            }
            Ctx c = LoadCtx();
            List<ObjectId> todo = new List<ObjectId>(); int total = 0, staleElsewhere = 0;
            string mineFp = null, haveFp = null;
            try
            {
                using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // Fingerprints are only computed for the whole-drawing case; for a single item
                    // both stay null and the gate after the scan is skipped.
                    if (onlyItem == null) { mineFp = CodeFingerprint(doc.Database, tr, c); haveFp = ReadFp(doc.Database, tr); }
                    BlockTable bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                    {
                        MLeader ml;
                        // An entity that cannot be opened is skipped instead of ending the scan.
                        try { ml = tr.GetObject(id, OpenMode.ForRead) as MLeader; } catch { continue; }
                        // Only leaders that ReadCallout accepts take part; the second out value is
                        // not needed here.
                        if (ml == null || !ReadCallout(ml, out string n, out string _)) continue;
                        string want = ResolveJobCode(c, n, ReadCalloutVSlug(ml));
                        // A callout whose code cannot be resolved is neither counted nor queued.
                        if (string.IsNullOrEmpty(want)) continue;
                        string have = null; try { have = ReadCodeAttr(ml, tr); } catch { }
                        // A missing or unreadable attribute counts as an empty string, so it is
                        // stale whenever a code is wanted; the ordinal compare also treats a case
                        // difference as stale.
                        bool stale = !string.Equals(have ?? "", want, StringComparison.Ordinal);
                        // In single-item mode, other items' stale tags are only counted; that
                        // count later blocks the fingerprint write.
                        if (onlyItem != null && !string.Equals(n, onlyItem, StringComparison.OrdinalIgnoreCase))
                        {
                            if (stale) staleElsewhere++;
                            continue;
                        }
                        total++;
                        if (stale) todo.Add(id);
                    }
                    tr.Commit();
                }
            }
            catch { return 0; }
            if (onlyItem == null)
            {
                if (string.IsNullOrEmpty(mineFp)) return 0;
                // Matching fingerprints end the whole-drawing call with 0, even if the scan queued
                // stale tags.
                if (string.Equals(mineFp, haveFp, StringComparison.Ordinal)) return 0;
            }
            else
            {
                LandscapeSuite.Core.Fault.Act("codes › " + onlyItem + ": " + total + " tag(s) of it, " + todo.Count + " wearing another code"
                    + (staleElsewhere > 0 ? ", " + staleElsewhere + " of other items stale too" : ""));
            }
            if (todo.Count == 0) return 0;
            // A probe reports how many tags would be rewritten without opening any of them for
            // write.
            if (probeOnly) return todo.Count;
            int ok = 0, failed = 0;
            LandscapeSuite.Core.CommandBridge.RunInDocument((d, tr) =>
            {
                Database db = d.Database;
                BuildKit(db, tr, c.P);
                foreach (ObjectId id in todo)
                {
                    string n = null;
                    try
                    {
                        // Opened for write with forceOpenOnLockedLayer true, so tags on locked
                        // layers are still updated.
                        MLeader ml = (MLeader)tr.GetObject(id, OpenMode.ForWrite, false, true);
                        // The code is resolved again inside the write transaction; a tag that no
                        // longer reads as a callout or has no code counts as failed.
                        if (!ReadCallout(ml, out n, out _)) { failed++; continue; }
                        string want = ResolveJobCode(c, n, ReadCalloutVSlug(ml));
                        if (string.IsNullOrEmpty(want)) { failed++; continue; }
                        // A false return from SetCodeAttrInPlace counts as a failure, like an
                        // exception.
                        if (!SetCodeAttrInPlace(ml, tr, want)) { failed++; continue; }
                        try { ml.RecordGraphicsModified(true); } catch { }
                        ok++;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        LandscapeSuite.Annotation.AnnoLog.Line("code refresh FAILED for " + (n ?? "?") + " — " + ex.Message);
                    }
                }
                // The fingerprint is only recorded when something was written, nothing failed and
                // no other item is stale. For example, with onlyItem "X", three stale X tags
                // rewritten and two stale Y tags, staleElsewhere is 2, so the drawing stays
                // unmarked and the next activation tries again.
                if (ok > 0 && failed == 0 && staleElsewhere == 0)
                    try { WriteFp(db, tr, CodeFingerprint(db, tr, c)); } catch { }
                try { d.TransactionManager.QueueForGraphicsFlush(); } catch { }
                Application.UpdateScreen();
            });
            // Failures are reported both to the log and on the command line.
            if (failed > 0)
            {
                LandscapeSuite.Annotation.AnnoLog.Line("code refresh: " + ok + " tag(s) updated, " + failed
                    + " could NOT be — this drawing is NOT recorded as in line with the project, so the next activation will try again");
                try
                {
                    doc.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix
                        + " tag codes: " + ok + " updated, " + failed
                        + " could NOT be updated — those tags still wear an out-of-date code"
                        + ". The drawing has NOT been marked as in line; it will be retried next time you open it.\n");
                }
                catch { }
            }
            // Returns the count rewritten, not the count found stale.
            return ok;
        }

        /// <summary>
        /// Starts from "authored:" plus the shape, which is "rect" when p or its Shape is null. The
        /// chosen bubble stored under the empty key replaces it with that block's ident. Each kind
        /// whose choice Differs from that row choice adds its own entry, and IdentField joins the
        /// base with those entries. Any exception returns whatever ident had been reached.
        /// </summary>
        private static string BubbleIdent(Prefs p)
        {
            string baseIdent = "authored:" + (p?.Shape ?? "rect");
            string ident = baseIdent;
            try
            {
                Dictionary<string, LandscapeSuite.Core.BubbleKinds.Choice> m = Db.ChosenBubblesByKind();
                LandscapeSuite.Core.BubbleKinds.Choice row;
                LandscapeSuite.Core.BubbleKinds.Choice rowChoice = (m.TryGetValue("", out row) ? row : null);
                if (rowChoice?.Block != null) ident = IdentOfBlock(rowChoice.Block);

                Dictionary<string, string> typed = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (string k in LandscapeSuite.Core.BubbleKinds.Kinds)
                {
                    LandscapeSuite.Core.BubbleKinds.Choice c;
                    if (m.TryGetValue(k, out c) && LandscapeSuite.Core.BubbleKinds.Differs(c, rowChoice))
                        typed[k] = c.Block != null ? IdentOfBlock(c.Block) : baseIdent;
                }
                ident = LandscapeSuite.Core.BubbleKinds.IdentField(ident, typed);
            }
            catch { }
            return ident;
        }

        /// <summary>
        /// Id, a bar, then a path: StoredPath for a project copy that has one, otherwise
        /// SourceRelPath.
        /// </summary>
        private static string IdentOfBlock(LandscapeSuite.Data.CalloutBlock cb)
        {
            return cb.Id + "|" + (cb.IsProjectCopy && !string.IsNullOrEmpty(cb.StoredPath) ? cb.StoredPath : cb.SourceRelPath);
        }

        /// <summary>
        /// Joins six fields with bars: landing and arrow sizes to at most four decimals, kit.Th and
        /// BlockScale to at most six, plus the arrow type and the bubble ident. The invariant
        /// culture keeps the decimal point fixed across locales. For example, LandingMm 12.5 gives
        /// "12.5" and 3.0 gives "3". A change in any of these fields changes the string.
        /// </summary>
        private static string GeoFingerprint(Prefs p, Kit kit)
        {
            CultureInfo iv = CultureInfo.InvariantCulture;
            return p.LandingMm.ToString("0.####", iv) + "|" + kit.Th.ToString("0.######", iv) + "|" + kit.BlockScale.ToString("0.######", iv) + "|" + p.Arrow + "|" + p.ArrowMm.ToString("0.####", iv) + "|" + BubbleIdent(p);
        }

        /// <summary>
        /// Same layout as GeoFingerprint, except that the landing and arrow sizes come from
        /// LandingMmEff and ArrowMmEff.
        /// </summary>
        private static string GeoFingerprintLegacy(Prefs p, Kit kit)
        {
            CultureInfo iv = CultureInfo.InvariantCulture;
            return p.LandingMmEff.ToString("0.####", iv) + "|" + kit.Th.ToString("0.######", iv) + "|" + kit.BlockScale.ToString("0.######", iv) + "|" + p.Arrow + "|" + p.ArrowMmEff.ToString("0.####", iv) + "|" + BubbleIdent(p);
        }

        /// <summary>
        /// Re-apply the current style to every price-tag callout in this drawing (reads
        /// each leader's stored name + quantity, then styles it fresh). Returns the count.
        /// </summary>
        public static int RestyleAll(out int orphans)
        {
            // The parameterless form turns on both wires and the coordinate-tag restyle.
            return RestyleAll(out orphans, true, true);
        }

        public static int RestyleAll(out int orphans, bool wires)
        {
            // This overload leaves the coordinate tags alone.
            return RestyleAll(out orphans, wires, false);
        }

        /// <summary>
        /// Runs the pass, then re-lays the queued tags once the pass has returned. With coords it
        /// also restyles the coordinate tags. All of this sits under one ActLock. Afterwards it
        /// hooks an Idle handler, prints what moved or was stranded, reports failures and stamps
        /// the tag unit. Returns the updated count; orphans receives the stranded count.
        /// </summary>
        public static int RestyleAll(out int orphans, bool wires, bool coords)
        {
            RestyleRun run = new RestyleRun();
            run.wires = wires;
            // CoordRestyled and orphans are reset before the refusal check, so a refused run
            // reports zero for both.
            CoordRestyled = 0;
            orphans = 0;

            string restyleWhy;
            if (!LandscapeSuite.Core.ProjectStamp.ActiveDrawingIsJobs(out restyleWhy))
            {
                // RestyleRefused keeps the reason for callers and is cleared to null once the
                // drawing qualifies.
                RestyleRefused = restyleWhy;
                LandscapeSuite.Core.Fault.Act("tags › restyle refused: " + restyleWhy);
                return 0;
            }
            RestyleRefused = null;

            run.updated = 0;
            run.stranded = 0;
            run.moved = 0;
            // The re-lay count is local because the re-lay runs here, after the pass.
            int relayed = 0;
            run.failedTags = 0;
            run.anyUnitQty = false;
            run.ctx = LoadCtx();
            run.movedIds = new List<ObjectId>();
            run.strandedIds = new List<ObjectId>();
            // RE-LAY (the geometry fingerprint), but DEFERRED until the restyle
            // transaction commits: it must read point pairs and ALIGNED points from
            // the committed database, not from the copies this transaction returns.
            run.relays = new List<RelayTag>();
            run.geoChanged = false;
            run.relayKinds = new HashSet<string>(StringComparer.Ordinal);
            run.relayBhwOf = new Dictionary<string, double>(StringComparer.Ordinal);
            run.relayDog = 0;
            run.relayBhw = 0;
            // A millionth of a drawing unit; only legs at least this long are re-laid.
            run.relayLen0 = 0.000001;
            run.relayFpWritten = null;

            // The WHOLE re-style is one undo step - it writes a hundred tags + styles, and each used to be its own undo entry.
            using (LandscapeSuite.Core.UndoGroup.ActLock(Application.DocumentManager.MdiActiveDocument))
            {
                LandscapeSuite.Core.CommandBridge.RunInDocument(run.Pass);
                if (run.relays.Count > 0)
                {
                    // World X and Y are the default; the current UCS axes replace them when a
                    // document is active.
                    Vector3d ux = new Vector3d(1, 0, 0);
                    Vector3d uy = new Vector3d(0, 1, 0);
                    try
                    {
                        Document cur = Application.DocumentManager.MdiActiveDocument;
                        if (cur != null)
                        {
                            CoordinateSystem3d cs = cur.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d;
                            ux = cs.Xaxis;
                            uy = cs.Yaxis;
                        }
                    }
                    catch { }
                    Document relayDoc = Application.DocumentManager.MdiActiveDocument;
                    // Locks the document only when one is active; a null using resource is
                    // allowed.
                    using (relayDoc != null ? relayDoc.LockDocument() : null)
                    {
                        foreach (RelayTag t in run.relays)
                        {
                            try
                            {
                                // The leg runs from the arrow point to the bend; its angle is
                                // measured in the UCS plane. For example, a leg of (0,5,0) with
                                // world axes gives dir (0,1,0) and angle atan2(1,0) = π/2.
                                Vector3d leg = t.Bend - t.Arrow;
                                double len = leg.Length;
                                if (len < run.relayLen0) continue;
                                Vector3d dir = leg / len;
                                double angle = Math.Atan2(dir.DotProduct(uy), dir.DotProduct(ux));
                                double side;
                                // The side follows the sign of DogDir along UCS X. When DogDir is
                                // within 1e-06 of perpendicular to X, the side falls back to
                                // whether the tag position lies right or left of the bend. For
                                // example, DogDir (-1,0,0) gives side -1.
                                if (Math.Abs(t.DogDir.DotProduct(ux)) > 1e-06)
                                    side = t.DogDir.DotProduct(ux) >= 0 ? 1.0 : -1.0;
                                else
                                    side = (t.Pos - t.Bend).DotProduct(ux) >= 0 ? 1.0 : -1.0;
                                if (relayDoc != null)
                                {
                                    // A tag's own Dog and Bhw are used when positive, otherwise
                                    // the run's defaults. Only tags whose SetLeaderAngle call
                                    // returns normally are counted.
                                    SetLeaderAngle(relayDoc.Database, t.Id, t.Arrow, angle, len, side, ux, uy, t.Dog > 0 ? t.Dog : run.relayDog, t.Bhw > 0 ? t.Bhw : run.relayBhw);
                                    relayed++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // One tag's failure is logged and the loop moves on to the next.
                                LandscapeSuite.Annotation.AnnoLog.Line("re-lay FAILED for " + t.Name + " — " + ex.Message);
                            }
                        }
                    }
                    // The drawing name is only looked up for the log when at least one tag was
                    // re-laid.
                    if (relayed > 0)
                    {
                        string dwgName = "(unknown drawing)";
                        try
                        {
                            Document named = Application.DocumentManager.MdiActiveDocument;
                            if (named != null && !string.IsNullOrEmpty(named.Name)) dwgName = Path.GetFileName(named.Name);
                        }
                        catch { }
                        LandscapeSuite.Annotation.AnnoLog.Line("re-lay: " + relayed + " tag(s) re-hung through the placement loop (geometry preferences changed) · " + dwgName
                            + "\n    fingerprint written : " + (run.relayFpWritten ?? "(not written)")
                            + "\n    NOTE: this lives in the DRAWING — it only survives if the drawing is SAVED.");
                    }
                }
                // The coordinate tags get their own transaction inside the same ActLock; a failure
                // there is noted without undoing the restyle.
                if (coords)
                {
                    try
                    {
                        LandscapeSuite.Core.CommandBridge.RunInDocument((doc, tr) =>
                        {
                            CoordRestyled = RestyleCoordTags(doc.Database, tr);
                        });
                    }
                    catch (Exception ex)
                    {
                        LandscapeSuite.Core.Fault.Note("CalloutRefresh.RestyleAll — the coordinate tags were not restyled", ex);
                    }
                }
            }

            {
                // The active document is captured now so the Idle handler can check that it is
                // still the active one. The handler removes itself first, so it runs at most once.
                // It regenerates only if the same document is still active. Stranded tags are lit
                // only when Quiescence reports not busy; otherwise that step is not attempted
                // again.
                Document dAct = Application.DocumentManager.MdiActiveDocument;
                // Null when nothing was stranded, which skips the lighting step.
                List<ObjectId> left = run.strandedIds.Count > 0 ? run.strandedIds : null;
                EventHandler onIdle = null;
                onIdle = (sender, ev) =>
                {
                    try { Application.Idle -= onIdle; } catch { }
                    try
                    {
                        Document ad = Application.DocumentManager.MdiActiveDocument;
                        if (ad == null || !ReferenceEquals(ad, dAct)) return;
                        using (LandscapeSuite.Core.UndoGroup.ReadLock(ad))
                            ad.Editor.Regen();
                    }
                    catch { }
                    if (left != null && !LandscapeSuite.Core.Quiescence.Busy())
                    {
                        try
                        {
                            if (ReferenceEquals(Application.DocumentManager.MdiActiveDocument, dAct))
                                Lights.Flag(dAct, left, LandscapeSuite.Core.LightCase.PointsAtNothing, LandscapeSuite.Core.LightLook.StrandedChip(left.Count));
                        }
                        catch (Exception ex)
                        {
                            LandscapeSuite.Core.Fault.Note("CalloutRefresh — the tags pointing at nothing were not lit", ex);
                        }
                    }
                };
                try { Application.Idle += onIdle; } catch { }
            }

            // Each part is included only when its count is positive; the separator appears only
            // when both are.
            if (run.moved > 0 || run.stranded > 0)
            {
                Document md = Application.DocumentManager.MdiActiveDocument;
                if (md != null)
                    md.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix
                        + " Update: " + (run.moved > 0 ? run.moved + " tag(s) nudged back onto their own instance (selected)" : "")
                        + (run.moved > 0 && run.stranded > 0 ? " · " : "")
                        + (run.stranded > 0 ? run.stranded + " tag(s) point at nothing — left where they are; Project Health lists them (Remove Them asks first)" : "") + ".\n");
            }
            if (run.failedTags > 0)
            {
                LandscapeSuite.Annotation.AnnoLog.Line("restyle: " + run.failedTags + " tag(s) could not be put right — the in-line fingerprint was NOT written, so the on-open pass will look at this drawing again");
                try
                {
                    Document fd = Application.DocumentManager.MdiActiveDocument;
                    if (fd != null)
                        fd.Editor.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix
                            + " Update: {0} tag(s) could NOT be updated — they still carry their old code/look. This drawing has NOT been marked as in line with the project; it will be retried when you next open it. See "
                            + LandscapeSuite.Core.Brand.ThisPcFolder + "\\Logs\\anno.log for which ones.\n", run.failedTags);
                }
                catch { }
            }
            orphans = run.stranded;
            // The tag unit is stamped only when the run changed something: an update, a move or a
            // re-lay.
            if (run.updated > 0 || run.moved > 0 || relayed > 0)
                StampTagUnit(run.anyUnitQty);
            return run.updated;
        }

        /// <summary>
        /// Same as the two-argument RestyleAll with wires on: coordinate tags are not restyled.
        /// </summary>
        public static int UpdateAll(out int orphans)
        {
            return RestyleAll(out orphans, true, false);
        }

        /// <summary>
        /// True only when all of these hold: the project names a unit, and the drawing's INSUNITS
        /// maps to a name other than empty or "unitless". That name must also differ from the
        /// project's, ignoring case, and no acknowledgement must be recorded under the drawing's
        /// name. Any exception yields false.
        /// </summary>
        internal static bool DeclaredUnitDisagrees()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null || doc.Database == null) return false;
                string project = LandscapeSuite.Core.ThumbnailService.ProjectUnitName();
                if (string.IsNullOrEmpty(project)) return false;
                string drawing = LandscapeSuite.Core.BlockHarvester.UnitsShort(doc.Database.Insunits);
                if (string.IsNullOrEmpty(drawing) || drawing == "unitless") return false;
                if (string.Equals(drawing, project, StringComparison.OrdinalIgnoreCase)) return false;
                if (!string.IsNullOrEmpty(doc.Name) && LandscapeSuite.Core.ThumbnailService.UnitAckOn(doc.Name)) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Applies the same tests as DeclaredUnitDisagrees to a given database and path. On a
        /// disagreement it returns the drawing unit's word from UnitsWord instead of true; in every
        /// other case, including an exception, it returns null.
        /// </summary>
        private static string UnitOf(Database db, string path)
        {
            try
            {
                if (db == null) return null;
                string project = LandscapeSuite.Core.ThumbnailService.ProjectUnitName();
                if (string.IsNullOrEmpty(project)) return null;
                string drawing = LandscapeSuite.Core.BlockHarvester.UnitsShort(db.Insunits);
                if (string.IsNullOrEmpty(drawing) || drawing == "unitless") return null;
                if (string.Equals(drawing, project, StringComparison.OrdinalIgnoreCase)) return null;
                if (!string.IsNullOrEmpty(path) && LandscapeSuite.Core.ThumbnailService.UnitAckOn(path)) return null;
                return LandscapeSuite.Core.BlockHarvester.UnitsWord(drawing);
            }
            catch { return null; }
        }

        /// <summary>
        /// Rebuild every HATCH-TRACED callout's quantity from its hatch, written the way a LENGTH callout's quantity is written: the quantity attribute set IN PLACE through the per-tag kit's quantity slot.
        /// </summary>
        public static int RefreshHatchTagAreas()
        {
            // Null covers every hatch-traced callout in the drawing.
            return RefreshHatchTagAreas(null);
        }

        /// <summary>
        /// <paramref name="onlyTags"/> (leader handles) confines the write to those callouts; null means every hatch-traced callout in the drawing.
        /// </summary>
        public static int RefreshHatchTagAreas(ICollection<string> onlyTags)
        {
            // -1 means the re-measure did not run or failed: busy, not a jobs drawing,
            // unacknowledged unit mismatch, or an exception. Otherwise the number of tags
            // rewritten, possibly 0, is returned.
            if (IsBusy) return -1;
            string why;
            if (!LandscapeSuite.Core.ProjectStamp.ActiveDrawingIsJobs(out why))
            {
                LandscapeSuite.Core.Fault.Act("tags › re-measure stood down: " + why);
                return -1;
            }
            if (DeclaredUnitDisagrees()) return -1;
            Document active = Application.DocumentManager.MdiActiveDocument;
            using (LandscapeSuite.Core.UndoGroup.Silent(active == null ? null : active.Database))
            {
                int changed = 0, leftStale = 0;
                bool sawHatchQty = false;
                try
                {
                    Ctx c = LoadCtx(false);
                    LandscapeSuite.Core.CommandBridge.RunInDocument((doc, tr) =>
                    {
                        Database db = doc.Database;
                        // A quick scan for any traced tag ends the callback before the kit is
                        // built.
                        if (!HasHatchTag(db, tr)) return;
                        Kit kit = BuildKit(db, tr, c.P);
                        // A kit without any quantity slot has nowhere to write, so nothing is
                        // changed.
                        if (!kit.AnyQty) return;
                        string unit = LandscapeSuite.Core.BillUnits.UnitOf(db);
                        // Each hatch area is multiplied by the job's area-per-unit and the bill
                        // unit's area factor. For example, a hatch area of 20 with a per-unit of 1
                        // and a factor of 1 gives 20.
                        double perUnit = LandscapeSuite.Core.CountEngine.JobAreaPerUnitOf(db) * LandscapeSuite.Core.BillUnits.AreaFactorIn(unit);
                        string areaWord = LandscapeSuite.Core.BillUnits.AreaWordIn(unit);
                        bool unread = LandscapeSuite.Core.BillUnits.UnreadIn(unit);
                        foreach (ObjectId id in ModelSpace(db, tr))
                        {
                            MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                            if (ml == null || ml.IsErased) continue;
                            bool traced;
                            // Tracing is recognised by LSUITE_HTAG xdata; a leader whose xdata
                            // cannot be read is skipped.
                            try { traced = ml.GetXDataForApplication("LSUITE_HTAG") != null; } catch { continue; }
                            if (!traced) continue;
                            string have = ReadCalloutQty(ml);
                            // A traced tag with no quantity is left without one.
                            if (string.IsNullOrEmpty(have)) continue;
                            // Set for every traced tag whose quantity carries a unit, whether or
                            // not it is rewritten.
                            if (QtyCarriesUnit(have)) sawHatchQty = true;
                            string name, rest;
                            if (!ReadCallout(ml, out name, out rest)) continue;
                            Point3d? arrow = ReadCalloutArrow(ml);
                            string vslug = ReadCalloutVSlug(ml);
                            string hatchHandle = HatchTagAll.TaggedHatchHandle(ml);
                            if (string.IsNullOrEmpty(hatchHandle)) continue;
                            Hatch hatch = null;
                            try
                            {
                                // The stored handle is parsed as hexadecimal; a bad handle or
                                // missing hatch leaves hatch null and skips the tag.
                                ObjectId hid = db.GetObjectId(false, new Handle(Convert.ToInt64(hatchHandle, 16)), 0);
                                hatch = tr.GetObject(hid, OpenMode.ForRead) as Hatch;
                            }
                            catch { }
                            if (hatch == null || hatch.IsErased) continue;
                            double area = LandscapeSuite.Core.CountEngine.HatchArea(hatch, tr) * perUnit;
                            if (area <= 0) continue;
                            // The wanted text is the formatted area plus the bed-plants suffix; an
                            // ordinal match with the current quantity means nothing to write.
                            string want = FmtQty(area, areaWord, unread) + BedPlantsSuffix(hatch, tr);
                            if (string.Equals(want, have, StringComparison.Ordinal)) continue;
                            // A tag outside onlyTags that would change is counted as stale, and
                            // that count later blocks StampTagUnit.
                            if (onlyTags != null && !onlyTags.Contains(ml.Handle.ToString()))
                            {
                                leftStale++;
                                continue;
                            }
                            // Reopened for write with forceOpenOnLockedLayer true, so tags on
                            // locked layers are written too.
                            MLeader w = tr.GetObject(id, OpenMode.ForWrite, false, true) as MLeader;
                            if (w == null) continue;
                            ObjectId qtyAttDef = kit.ForTag(w).QtyAttDef;
                            if (qtyAttDef.IsNull) continue;
                            // The block rotation is saved before the attribute write and put back
                            // after it.
                            double rotation = w.BlockRotation;
                            SetOneAttr(w, tr, qtyAttDef, want);
                            try { w.BlockRotation = rotation; } catch { }
                            // Name, rest, arrow and vslug were read before the write, and are
                            // passed along with the new quantity.
                            StampCallout(w, db, tr, name, rest, want, arrow, vslug);
                            WornPrimeQty(w.ObjectId, want);
                            changed++;
                        }
                    });
                    // The unit stamp is only written when no tag outside the requested set was
                    // left stale; the second argument says whether anything changed.
                    if (leftStale == 0)
                        StampTagUnit(sawHatchQty, changed > 0);
                }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("CalloutPlacer.RefreshHatchTagAreas", ex);
                    return -1;
                }
                return changed;
            }
        }

        /// <summary>
        /// The class check on the ObjectId skips erased ids and non-leaders before any object is
        /// opened. It returns true at the first MLeader carrying LSUITE_HTAG xdata.
        /// </summary>
        private static bool HasHatchTag(Database db, Transaction tr)
        {
            Autodesk.AutoCAD.Runtime.RXClass mlClass = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(MLeader));

            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                if (id.IsErased || !id.ObjectClass.IsDerivedFrom(mlClass)) continue;
                MLeader ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                try { if (ml != null && ml.GetXDataForApplication("LSUITE_HTAG") != null) return true; } catch { }
            }
            return false;
        }
    }
}
