/*
 * Lays LED runs along access grooves in one command. It gathers groove polylines from the
 * pickfirst set or a fresh selection, including grooves drawn inside hardscape Variant blocks. It
 * then takes the last-used Lighting style or asks for one from the project palette. It clones each
 * groove into model space inside one document transaction, stamps the clone as a Lighting run, and
 * reports the total length. The static _xf list, filled by Grooves, must stay index-aligned with
 * the groove list that the lay loop walks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing.Access
{
    /// <summary>A lighting run laid along a ramp's (or its flight of steps') GROOVE.
    /// Items have no pick prompt, so the two-step reads: select the linework that is the
    /// groove, then the Lighting item to run along it; Enter takes the last-run style.
    /// The run is stamped with the groove's id and counted in metres under Lighting.</summary>
    public static class AccessLed
    {
        /// <summary>
        /// LastLed is the settings key holding the last run style as "defId|variantKey".
        /// </summary>
        private const string Cmd = "LSACCLED", LastLed = "pj_acc_last_led";

        public static void Typed()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor; var db = doc.Database;
            if (DrawingLock.Refuse(Cmd)) return;
            // a GROOVE already chosen (selection first, like LSPRIME) — else pick linework
            var grooves = new List<ObjectId>();
            // A failing or empty pickfirst read falls back to an empty list, which leads to the
            // picking prompt below.
            try { var imp = ed.SelectImplied(); if (imp.Status == PromptStatus.OK && imp.Value != null) grooves = Grooves(db, imp.Value.GetObjectIds()); }
            catch { grooves = new List<ObjectId>(); }
            if (grooves.Count == 0)
            {
                // Only polylines and block inserts pass the filter; Grooves then keeps only those
                // that are, or contain, a groove.
                var f = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,INSERT") });
                var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nPick the groove(s) of a ramp or a flight of steps (on " + AccessDraw.LayerGroove + "): " }, f);
                if (sel.Status != PromptStatus.OK) return;
                grooves = Grooves(db, sel.Value.GetObjectIds());
            }
            // The pickfirst set is cleared once it has been read; a failure here is ignored.
            try { ed.SetImpliedSelection(new ObjectId[0]); } catch { }
            // Reached when the selection held no groove-role polyline with an id, either directly
            // or inside an id-stamped block.
            if (grooves.Count == 0)
            {
                AccessPlace.Say(ed, Cmd, "no groove picked — a groove is drawn when the ramp's or the flight's variant has one (Groove: Nosing, Riser or Rail).");
                return;
            }
            BlockDef def = null; string key = ""; CategorySymbol sym = null;
            try
            {
                // The stored style is read back and split at the first bar.
                string lastStyle = Data.Db.GetSetting(LastLed) ?? "";
                int bar = lastStyle.IndexOf('|');
                // The bar must sit past index 0, so an empty id is skipped. "A|B" gives definition
                // id "A" and variant key "B". The style is dropped when that item no longer has a
                // linear symbol.
                if (bar > 0) { def = Data.Db.BlockJobFirst(lastStyle.Substring(0, bar)); key = lastStyle.Substring(bar + 1); sym = def != null ? RunStyle(def) : null; if (sym == null) def = null; }
            }
            catch { def = null; }
            if (def != null)
            {
                var same = new PromptKeywordOptions("\nLED along the groove: " + def.Name + " [Lay/Item] <Lay>: ") { AppendKeywordsToMessage = false };
                same.Keywords.Add("Lay"); same.Keywords.Add("Item"); same.AllowNone = true;
                // Only Cancel stops here. Enter (None) and "Lay" keep the remembered style, and
                // only "Item" forces a fresh pick.
                var r0 = ed.GetKeywords(same);
                if (r0.Status == PromptStatus.Cancel) { AccessPlace.Say(ed, Cmd, "nothing laid."); return; }
                if (r0.Status == PromptStatus.OK && r0.StringResult == "Item") def = null;
            }
            if (def == null)
            {
                var pal = PluginEntry.View;
                if (pal == null) { AccessPlace.Say(ed, Cmd, "the project's items cannot be read here (the suite's engine is not running) — open Project Items once, then LSACCLED again."); return; }
                bool any = false;
                // Items whose domain is empty or "light" (case-insensitive) count, but only when
                // they have a linear symbol. A read failure leaves any false.
                try { any = Data.Db.GetJobBlocks().Any(b => b != null && (string.IsNullOrEmpty(b.Domain) || string.Equals(b.Domain, "light", StringComparison.OrdinalIgnoreCase)) && RunStyle(b) != null); }
                catch { }
                if (!any) { AccessPlace.Say(ed, Cmd, "no Lighting item on this project has its line style yet (an LED run is drawn with one) — place it once from Project Items (its line style is asked there), then LSACCLED again."); return; }
                // The filter lambda lets the palette offer only items that RunStyle accepts.
                var picked = pal.PickFromProject("light", "LED Along the Groove",
                    "The LED strip along the groove (AP6): a Lighting item drawn as a line, counted in metres under Lighting — the hardscape item knows only its groove.",
                    "", "Use This LED", null, (d, k) => RunStyle(d) != null);
                if (picked == null) { AccessPlace.Say(ed, Cmd, "nothing laid."); return; }
                // The jobs-table copy of the item is preferred when one exists; otherwise the
                // palette's own item is used.
                def = Data.Db.BlockJobFirst(picked.Item1.Id) ?? picked.Item1;
                key = picked.Item2 ?? "";
                sym = RunStyle(def);
            }
            // the chosen LED's variant, stamped like any lay
            try
            {
                var vars = Data.Db.GetLightVariants(def.Id) ?? new List<LightVariant>();
                // The variant is found by comparing CountEngine.LightVariantKey with the stored
                // key. With no match, the variant id is cleared and the item is laid without one.
                var hitr = vars.FirstOrDefault(x2 => x2 != null && CountEngine.LightVariantKey(x2) == key);
                if (hitr != null) { def.PlacementLightVariantId = hitr.Id; def.PlacementSize = hitr.Code;
                    def.PlacementApp = hitr.Label ?? ""; def.PlacementPattern = ""; def.PlacementFinish = ""; }
                else def.PlacementLightVariantId = null; // style not in the register
            }
            catch (System.Exception ex) { Core.Fault.Note("AccessLed — the LED's code (drawn as itself)", ex); }
            // If the category mapping throws, the layer falls back to L-LITE.
            string layer; try { layer = LayerState.MappedLayerOr(def, Data.Db.GetCategoriesFlat(), "Runs", "L-LITE"); }
            catch { layer = "L-LITE"; }
            try { LinearPlacer.EnsureAppearance(db, sym); } catch { }
            var moves = new LayerMoveFailures();
            // dwg sums run lengths in drawing units, made counts the runs, and madeIds holds the
            // groove ids used later to name the ramps.
            double dwg = 0; int made = 0;
            var madeIds = new HashSet<string>();
            // A false return from RunInDocument, or a lay that made nothing, ends with the same
            // message.
            if (!CommandBridge.RunInDocument((d, tr) =>
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(d.Database), OpenMode.ForWrite);
                LinearPlacer.PrepareRuns(d.Database, tr, layer);
                AccessDraw.EnsureApp(d.Database, tr);
                for (int gi = 0; gi < grooves.Count; gi++)
                {
                    var gid = grooves[gi];
                    // A groove id that does not open as a polyline is skipped, and its _xf slot is
                    // skipped with it because gi still advances.
                    var gp = tr.GetObject(gid, OpenMode.ForRead) as Polyline; if (gp == null) continue;
                    string ramp = AccessDraw.IdOf(gp);
                    // The groove is cloned, so the groove itself (or the block definition holding
                    // it) is not written.
                    var run = (Polyline)gp.Clone();
                    // A groove inside a Variant block is in block coordinates, so the block's
                    // transform moves the clone into world space. A direct groove has a null entry
                    // and is left where it is.
                    if (gi < _xf.Count && _xf[gi].HasValue) run.TransformBy(_xf[gi].Value); // a hardscape variant's groove: its place in world
                    run.ConstantWidth = 0;
                    ms.AppendEntity(run); tr.AddNewlyCreatedDBObject(run, true);
                    // The clone carries only the LS_ACCESS app name while StampRun runs.
                    // Afterwards it is re-stamped with the access XData: the groove's id, the role
                    // "led" and the job id.
                    run.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LS_ACCESS"));
                    LinearPlacer.StampRun(d.Database, tr, run, def, sym, layer, moves);
                    run.XData = AccessDraw.XData(ramp, "led", RampPlacer.JobId());
                    // Lengths add up as the loop runs; for example, runs of 4 and 6 drawing units
                    // give dwg = 10.
                    dwg += LinearPlacer.CurveLength(run);
                    madeIds.Add(ramp); made++;
                }
            })
            || made == 0) { AccessPlace.Say(ed, Cmd, "no LED run was laid — the drawing refused the change (nothing was kept)."); return; }
            // The choice is remembered only while a project id is current, in the same "id|key"
            // form that is read back above.
            try { if (Data.Db.CurrentProjectId().Length > 0) Data.Db.SetSettingIfChanged(LastLed, def.Id + "|" + key); } catch { }
            var names = new List<string>();
            // Ramp names are found by matching the access records' ids against madeIds; any
            // failure just leaves the generic wording.
            try { using (var tr = db.TransactionManager.StartTransaction())
            { foreach (var a in AccessDraw.ReadAll(db, tr)) if (madeIds.Contains(a.Id)) names.Add(a.Name); tr.Commit(); } }
            catch { /* names optional */ }
            // The drawing-unit total is scaled by the drawing's per-unit factor before BillUnits
            // formats it.
            double jobLen = dwg * CountEngine.JobPerUnitOf(db);
            AccessPlace.Say(ed, Cmd, "LED along " + (names.Count > 0 ? string.Join(", ", names) + "'s groove" : "the groove") + ": "
                + made + " run" + (made == 1 ? "" : "s") + ", " + LandscapeSuite.Core.BillUnits.Said(LandscapeSuite.Core.BillUnits.Len(jobLen), "0.##", LandscapeSuite.Core.BillUnits.LenWord()) + " of " + def.Name
                + (string.IsNullOrEmpty(def.PlacementSize) ? "" : " (" + def.PlacementSize + ")")
                + " on " + layer + " — counted under Lighting. Its own Ctrl+Z (the ramp's lay is another).");
            // Runs that could not be moved onto their mapped layer are reported separately.
            if (moves.Any) AccessPlace.Say(ed, Cmd, moves.Sentence("run", "runs"));
        }

        /// <summary>Grooves in the selection — a direct polyline is the groove itself; a
        /// hardscape Variant block draws it inside the block (read only), and the run is
        /// then laid from the groove moved by the block's transform.</summary>
        private static readonly List<Matrix3d?> _xf = new List<Matrix3d?>();
        /// <summary>
        /// Grooves fills _xf in step with its result: null for a direct polyline, and the block
        /// transform for each groove found inside a block. Index gi in the lay loop therefore reads
        /// the matching transform.
        /// </summary>
        private static List<ObjectId> Grooves(Database db, IEnumerable<ObjectId> ids)
        {
            // The list is cleared on each call, so only the last call's transforms remain, and
            // they match the list returned here.
            _xf.Clear();
            var o = new List<ObjectId>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    if (id.IsNull || id.IsErased) continue;
                    var e = tr.GetObject(id, OpenMode.ForRead);
                    // A direct polyline needs both the groove role and a non-empty id.
                    if (e is Polyline && AccessDraw.RoleOf(e) == "groove" && AccessDraw.IdOf(e).Length > 0) { o.Add(id); _xf.Add(null); }
                    var br = e as BlockReference;
                    // For a block, the id is required on the reference, and each groove-role
                    // polyline inside its definition is taken whatever that polyline's own id is.
                    if (br != null && AccessDraw.IdOf(br).Length > 0)
                    {
                        var sub = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (sub != null) foreach (var sid in sub)
                            { var se = tr.GetObject(sid, OpenMode.ForRead); if (se is Polyline && AccessDraw.RoleOf(se) == "groove") { o.Add(sid); _xf.Add(br.BlockTransform); } }
                    }
                }
                tr.Commit();
            }
            return o;
        }

        private static CategorySymbol RunStyle(BlockDef def)
        {
            try
            {
                if (def == null) return null;
                // a placed Lighting item carries its own overrides — its own jobs-table copy
                BlockDef placed = Data.Db.BlockJobFirst(def.Id);
                // The placed jobs-table copy's SymbolId wins when it is non-empty; otherwise the
                // item's own SymbolId is used.
                string symId = placed != null && !string.IsNullOrEmpty(placed.SymbolId) ? placed.SymbolId : def.SymbolId;
                if (string.IsNullOrEmpty(symId)) return null;
                var s = Data.Db.GetCategorySymbol(symId);
                // Only a linear symbol can draw a run, so any other symbol, or any failure, gives
                // null.
                return s != null && s.IsLinear ? s : null;
            }
            catch { return null; }
        }
    }
}
