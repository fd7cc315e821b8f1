/*
 * Places block references in the active drawing in three ways: a clump laid from a panel's values,
 * repeated single inserts, and a run of inserts along a picked curve. Each way shows a ghost that
 * follows the cursor and commits the accepted inserts in a transaction of its own. PanelClump
 * links the panel to its ghost through the values' Changed event and rebuilds the cluster from a
 * fixed seed on every change. It writes a FillRecord of the clump in the same transaction as its
 * inserts. The two public loops lock the document and resolve the drawing's units, asking for them
 * when unset. They ensure the block definition and layer before placing, and DropSeed can supply a
 * point or curve so the loop runs once without prompting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing {
    /// <summary>Places placing-type blocks: single click, clump, or along a path.</summary>
    public static partial class BlockPlacer {
        /// <summary>
        /// Counts PanelClump calls and goes into each clump's seed, so two clumps started within
        /// the same millisecond tick still get different seeds.
        /// </summary>
        private static int _clumpClicks;
        /// <summary>
        /// Holds the live title for the path ghost; PlaceAlongPath sets it just before
        /// RunLiveArray, and ThreadStatic gives each thread its own copy.
        /// </summary>
        [ThreadStatic]
        private static string _liveTitle;
        private static bool _owedHooked;
        private static bool _owedIdle;
        private static bool _owedRetry;
        private static System.Windows.Threading.DispatcherTimer _owedTimer;

        internal static Dictionary<string, string> LastRehome = new Dictionary<string, string>();

        internal static HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> ChangeOnly = new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>();

        internal const string KwArea = "PArea";
        internal const string KwRedo = "PRedo";
        public const string PieceApp = "LS_PIECE";

        /// <summary>Lays one clump from the panel's values: the ghost follows the cursor, a click commits
        /// every member in one transaction and records the clump.</summary>
        internal static PlacingOutcome PanelClump(Document doc, WayPane panel, PlacingType t, Prepared pr, ClumpValues v, int before) {
            var outc = new PlacingOutcome();
            var ed = doc.Editor;
            panel.ClumpCount(before);
            // Mixes the tick count with the click counter and masks off the sign bit, so the seed
            // stays non-negative even when TickCount is negative or the arithmetic wraps. Example:
            // TickCount 1000 on the first call gives 31000 + 7919 = 38919.
            int seed = (Environment.TickCount * 31 + (++_clumpClicks) * 7919) & int.MaxValue;
            var jig = new ClumpJig(pr, t, ed) { RotDeg = WayStart(ed, "clump") };
            // Slot 0 is always the panel's own prepared type; slot m must match label m from
            // ClumpArrange.Assign, because the commit loop matches points to members by that
            // index.
            var members = new List<Prepared> { pr };
            var memberNames = new List<string> { pr.Disp };
            string leftOut = null;
            // Per-part counts for a mix, in part order, or an empty list for a single kind;
            // ClumpArrange.Assign uses them to split the offsets among the members.
            Func<List<int>> counts = () => v.IsMix ? v.Parts.Select(q => q.Count).ToList() : new List<int>();
            // Trims the lists back to slot 0 and prepares parts 2..n again. A part that cannot be
            // prepared still adds a null slot, so the indices stay aligned with the labels.
            Action prepareMembers = () => {                               // Parts 2..n
                members.RemoveRange(1, members.Count - 1);
                memberNames.RemoveRange(1, memberNames.Count - 1);
                leftOut = null;
                if (!v.IsMix) return;
                foreach (var part in v.Parts.Skip(1)) {
                    var m = PrepareMember(doc, part.Key, pr.Unit);
                    members.Add(m.P);
                    memberNames.Add(m.T?.Name ?? part.Key);
                    // Each failing part overwrites leftOut, so only the last part's reason shows,
                    // reworded from fill to clump.
                    if (m.P == null && m.Why != null) leftOut = m.Why.Replace("left out of the fill", "left out of the clump");
                }
            };
            prepareMembers();
            // Snapshot of the mix's part keys; lay compares against it so members are prepared
            // again only when the keys change.
            string mixKey = v.IsMix ? string.Join(",", v.Parts.Select(q => q.Key).ToArray()) : "";
            Action<string> onChanged = null;
            GhostGrowth grow = null;
            // Keep-clear rings are drawn by the ghost only when there is something to keep clear
            // of; Done runs in the finally on every exit.
            var clear = PlacingKeepClear.For(doc, panel, t, pr);
            if (clear.Any) jig.Marks = pts => clear.Rings(pts, 0);
            try {
                grow = new GhostGrowth(true);
                jig.Grow = () => grow.Factor(t);
                jig.Members = members; // each kind shows its own drawn shape

                Action say = () => {
                    double spanM = FillEngine.Footprint(jig.Offsets, pr.GhostR * 2); // what the cluster covers, drawn
                    var sb = new System.Text.StringBuilder();
                    sb.Append("A clump of ").Append(v.Count);
                    // IndexOf returns -1 for an unknown arrangement, and Math.Max(0, ...) then
                    // falls back to the first name instead of throwing.
                    if (v.IsMix) sb.Append(" (").Append(string.Join(" + ", v.Parts.Select(q => q.Count.ToString(CultureInfo.InvariantCulture)).ToArray())).Append(", ")
                        .Append(ClumpArrange.Names[Math.Max(0, Array.IndexOf(ClumpArrange.All, v.Arrange))]).Append(")");
                    sb.Append(" · ").Append(FillEngine.ClumpShapeNames[Math.Max(0, Array.IndexOf(FillEngine.ClumpShapes, v.Shape))])
                      .Append(" · ").Append(PlacingWords.Len(v.SpacingMm / 1000.0 / pr.MPerU, pr.Unit)).Append(" apart")
                      .Append("\nØ ").Append(PlacingWords.Len(spanM, pr.Unit)).Append(" across · seed ").Append(seed);
                    if (before > 0) sb.Append("\n").Append(before).Append(" placed in the clumps before this one");
                    if (leftOut != null) sb.Append("\n").Append(leftOut);
                    panel.SetReadout(sb.ToString(), leftOut != null, grow.Words(t, pr.Unit));
                };

                // One authority for how the current cluster sits: a change of keys prepares the members again;
                // geometry-only changes never prepare.
                Action lay = () => {
                    // Recomputed from the current parts each time, so adding, removing or swapping
                    // a part triggers preparation while count, spacing or shape changes only
                    // re-lay.
                    string key = v.IsMix ? string.Join(",", v.Parts.Select(q => q.Key).ToArray()) : "";
                    if (key != mixKey) { mixKey = key; prepareMembers(); }                                // never opens a transaction
                    var offs = FillEngine.Clump(v.Count, v.SpacingMm / 1000.0 / pr.MPerU, v.Shape, seed); // same seed = same cluster
                    // Labels are assigned from the same offsets and seed, so a re-lay with
                    // unchanged values gives the same member for each point.
                    jig.Labels = ClumpArrange.Assign(offs, counts(), v.Arrange, seed);
                    jig.Offsets = offs; // the ghost just changed
                    say();
                };
                lay();
                // After the first lay, so grow ticks only refresh the readout over a cluster that
                // already exists.
                grow.Stepped = () => say(); // the readout ticks with the silhouette

                // a value changed on the panel while the ghost is live: lay the cluster again and redraw
                onChanged = _ => {
                    try { lay(); GhostGrowth.Nudge(); }
                    catch (Exception ex) { Fault.Note("PanelClump — the panel's value did not reach the ghost", ex); }
                };
                v.Changed += onChanged;

                panel.SetFoot("Click to Lay a Clump · Tab: Ghost Age", false);
                Focus();
                // Blocks until a click, a keyword or Esc; the handler is removed at once and set
                // to null so panel edits no longer reach the finished jig and the finally does not
                // remove it twice.
                var r = ed.Drag(jig);
                v.Changed -= onChanged; onChanged = null;
                if (r.Status == PromptStatus.Keyword) {
                    // The PAct keyword returns an empty outcome; any other keyword is handed back
                    // to the caller through outc.Keyword.
                    if (r.StringResult != "PAct") { outc.Keyword = r.StringResult; return outc; }
                    return outc;
                }
                if (r.Status != PromptStatus.OK) { outc.Cancelled = true; return outc; }

                // Snapshots the jig's last position, offsets and labels. Missing labels become an
                // empty array, which sends every point to member 0 below.
                Point3d at = jig.At;
                var offsNow = jig.Offsets;
                int[] labels = jig.Labels ?? new int[0];
                var rec = new FillRecord();

                using (Transaction t2 = doc.Database.TransactionManager.StartTransaction()) {
                    for (int m = 0; m < members.Count; m++) {
                        // A member that could not be prepared places nothing, so its share of the
                        // points is dropped from the inserts.
                        if (members[m] == null) continue;
                        // Labels are used only when their count matches the offsets; otherwise
                        // every point is treated as member 0. Example: with labels 0,1,0,1,0
                        // member 1 gets points 1 and 3.
                        var pos = offsNow.Select((p, i) => new { p, i }).Where(q => (labels.Length == offsNow.Count ? labels[q.i] : 0) == m)
                                         .Select(q => new Point3d(at.X + q.p.X, at.Y + q.p.Y, at.Z)).ToList();
                        if (pos.Count > 0) outc.Placed += InsertKeep(t2, doc.Database, members[m], pos, rec.Plants, jig.RotDeg);
                    }
                    // Values are stored as invariant-culture strings; a mix is stored as key:count
                    // pairs joined by semicolons, with its arrangement.
                    rec["kind"] = "clump"; rec["type"] = t.Key;
                    if (v.IsMix) { rec["mix"] = string.Join(";", v.Parts.Select(q => q.Key + ":" + q.Count.ToString(CultureInfo.InvariantCulture)).ToArray()); rec["arrange"] = v.Arrange; }
                    rec["count"] = v.Count.ToString(CultureInfo.InvariantCulture); rec["shape"] = v.Shape;
                    rec["spacing_mm"] = FillRecord.Num(v.SpacingMm);
                    rec["seed"] = seed.ToString(CultureInfo.InvariantCulture); rec["centre"] = FillRecord.Num(at.X) + "," + FillRecord.Num(at.Y);
                    // The record is written inside the same transaction as the inserts, so both
                    // commit together.
                    rec.Write(doc.Database, t2);
                    t2.Commit();
                }

                // A failed screen refresh is ignored, since the clump is already committed.
                try { ed.UpdateScreen(); } catch { }
                // All offsets are reported to the keep-clear helper, including those of left-out
                // members that were not inserted.
                clear.Placed(offsNow.Select(p => new Point3d(at.X + p.X, at.Y + p.Y, at.Z)).ToList());
                ed.WriteMessage("\n" + Brand.LinePrefix + " A clump of {0} × {1} (seed {2}) · its own Ctrl+Z.\n",
                    outc.Placed, v.IsMix ? string.Join(" + ", memberNames.Select((nm, i) => (i < v.Parts.Count ? v.Parts[i].Count.ToString(CultureInfo.InvariantCulture) + " " : "") + nm).ToArray()) : pr.Disp, seed);
                return outc;
            }
            finally {
                // Only still set if Drag or the setup threw before the normal unsubscribe.
                if (onChanged != null) v.Changed -= onChanged;
                grow?.Dispose();
                clear.Done();
            }
        }

        // Meters per unit for a unit name.
        private static double MetersPer(string unit) => CountEngine.MetersPer(unit);

        /// <summary>The drawing's unit, as short name only (used for unit conversion).
        /// If the drawing has none, asks for it and sets INSUNITS.</summary>
        private static string DrawingUnits(Database db, Editor ed) {
            // A unitless drawing is treated the same as one with no unit, so the prompt below runs
            // for both.
            string u = ThumbnailService.UnitShortOf(db);
            if (u == "unitless") u = null; // treat as unset below
            if (u != null) return u;
            var pko = new PromptKeywordOptions("\n" + Brand.LinePrefix + " This drawing has NO insertion units set. What is it drawn in?");
            pko.Keywords.Add("Millimeters");
            pko.Keywords.Add("Centimeters");
            pko.Keywords.Add("Meters");
            string k0 = ThumbnailService.ProjectUnitName(); // the project's unit as the default
            // Any project unit other than mm or cm makes Meters the default answer.
            pko.Keywords.Default = k0 == "mm" ? "Millimeters" : (k0 == "cm" ? "Centimeters" : "Meters");
            var r = ed.GetKeywords(pko);
            // Null tells the callers the prompt was cancelled; they then place nothing and return
            // 0.
            if (r.Status != PromptStatus.OK) return null;
            string chosen = r.StringResult == "Millimeters" ? "mm" : (r.StringResult == "Centimeters" ? "cm" : "m");
            // Writes INSUNITS to the database; both callers hold the document lock at this point.
            db.Insunits = chosen == "mm" ? UnitsValue.Millimeters : (chosen == "cm" ? UnitsValue.Centimeters : UnitsValue.Meters);
            ed.WriteMessage("\n" + Brand.LinePrefix + " Drawing INSUNITS set to {0}.\n", chosen);
            return chosen;
        }

        /// <summary>Loop: pick insert point → drop. Loops until Esc. Returns placed count.</summary>
        public static int PlaceLoop(BlockDef def, string insertLayer, string unitOverride = null) =>
            PlaceLoop(def, insertLayer, unitOverride, 0);

        /// <summary>As PlaceLoop, but sized so the symbol spans spreadMeters across (0 = the block's own units).</summary>
        public static int PlaceLoop(BlockDef def, string insertLayer, string unitOverride, double spreadMeters) =>
            PlaceLoop(def, insertLayer, unitOverride, spreadMeters, null);

        /// <summary>As PlaceLoop, but names the thing in messages and in its identity data.</summary>
        public static int PlaceLoop(BlockDef def, string insertLayer, string unitOverride, double spreadMeters, string displayName) {
            // The display name falls back to the definition's name for messages and identity data.
            string disp = displayName ?? def.Name;
            var doc = Acad.DocumentManager.MdiActiveDocument;
            if (doc == null) {
                Acad.ShowAlertDialog("Open a drawing first.");
                return 0;
            }
            var ed = doc.Editor;
            int placed = 0;
            try {
                // Focus failures are ignored; placing works without them.
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }   // keyboard to the canvas
                using (doc.LockDocument()) {
                    string dunits = DrawingUnits(doc.Database, ed);
                    if (dunits == null) return 0; // prompt cancelled
                    // The caller's unit override wins over the definition's; scale starts as
                    // drawing units per block unit.
                    string bunits = unitOverride ?? def.Units;  // override wins; fall back to def
                    double scale = 1.0;                         // drawing units per block unit
                    if (bunits != null && bunits != "unitless") {
                        scale = UnitScale.Factor(bunits, dunits);
                    } else if (spreadMeters <= 0) {
                        // 1:1: assume as-is
                        ed.WriteMessage("\n" + Brand.LinePrefix + " Note: placing at 1:1 drawing units (" + (bunits == "unitless" ? "unitless" : "no units") + ").\n");
                    }
                    // Multiplies by the spread in the block's metres per unit, or the drawing's
                    // when the block has none. Example: block in m, spread 1.5 m gives factor 1.5
                    // on top of the unit conversion.
                    if (spreadMeters > 0) {                     // size it so it spans the spread distance
                        double mpd = (bunits != null && bunits != "unitless") ? MetersPer(bunits) : MetersPer(dunits);
                        scale *= spreadMeters / mpd;
                    }
                    // When the layer report says not to go on, nothing is placed.
                    if (!SayLayerState(ed, doc.Database, insertLayer)) {
                        return 0;
                    }
 
                    // Ensure the block definition is in the drawing.
                    string expectSym = def.SymbolId;
                    ObjectId defId; bool imported;
                    ObjectId layerId;
                    // Definition and layer are ensured and committed before the insert loop, so
                    // they stay in the drawing even when every insert is Esc'd.
                    using (Transaction tdef = doc.Database.TransactionManager.StartTransaction()) {
                        defId = EnsureBlockDef(doc.Database, tdef, def, null, out imported);
                        layerId = LayerState.Ensure(doc.Database, tdef, insertLayer, 0); // nothing drawn on a ledger slot goes to layer 0
                        tdef.Commit();
                    }
                    if (defId.IsNull) {
                        ed.WriteMessage("\n" + Brand.LinePrefix + " " + SourceMissingWords(def) + "\n");
                        return 0;
                    }
 
                    // Without an override, size from the definition's own units.
                    // Then name what shows.
                    if (unitOverride == null && !string.Equals(def.Units, bunits, StringComparison.Ordinal)) scale = PlacementScale(def.Units, dunits, spreadMeters);
                    SayDrawingsLook(ed, disp, imported, expectSym, def.SymbolId);
 
                    if (spreadMeters > 0) { // check the geometry's span against the Ø1 standard
                        double geomSpan = DefSpan(doc.Database, defId, null);
                        ThumbnailService.LogLine("place", disp + " spread=" + spreadMeters + "m scale=" + scale + " defSpan=" + geomSpan.ToString("0.###") + " units=" + (bunits ?? "?") + " dwg=" + dunits);
                        // Spans from 0.8 to 1.25 pass; a span of 0 or less is not checked.
                        // Example: a span of 1.3 draws the warning.
                        if (geomSpan > 0 && (geomSpan > 1.25 || geomSpan < 0.8))
                            ed.WriteMessage("\n" + Brand.LinePrefix + " WARNING: this symbol's geometry spans {0:0.###} (the standard is Ø1) — placements will be off. Remove and re-add the symbol in ◈ Symbols to re-standardize it.\n", geomSpan);
                    }
                    ed.WriteMessage("\n" + Brand.LinePrefix + " Placing {0}  (block {1} · drawing {2} · scale {3:0.###}). Esc to finish.\n", disp, bunits ?? "?", dunits, scale);
 
                    // a pending drop seed places once, without the interactive prompt
                    bool seeded = DropSeed.TakePoint(out var seedPt);
                    do {
                        bool isDone = false;
                        // Each insert gets its own transaction, committed only when accepted, so
                        // an Esc leaves earlier inserts in place.
                        using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
                            var bdef = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
                            var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite, false, true);
                            // Starts at the origin; the seed or the jig sets the real position
                            // before the reference is appended.
                            var br = new BlockReference(Point3d.Origin, defId) { ScaleFactors = new Scale3d(scale) };
                            // Sets the reference's orientation to match the current UCS before
                            // placing.
                            UcsPlace.SquareToUcs(br, ed); // honour the design UCS
                            if (!layerId.IsNull) br.LayerId = layerId; // the thing goes on its layer
                            bool ok;
                            if (seeded) { br.Position = seedPt; ok = true; }
                            else {
                                // live jig: block ghost tracks the cursor
                                var jig = new BlockRefJig(br, disp);
                                var state = ed.Drag(jig);
                                ok = state.Status == PromptStatus.OK;
                            }
                            if (ok) {                                   // commit only when accepted
                                space.AppendEntity(br);
                                tr.AddNewlyCreatedDBObject(br, true);
                                // Attributes and XData are set only after the reference is in the
                                // database; the registered application is ensured first so the
                                // XData can name it.
                                FillAttributes(tr, bdef, br, def, null);
                                HatchPlacer.EnsureRegApp(doc.Database, tr);
                                br.XData = HatchPlacer.IdentityXData(def.Id, disp, def.PlacementSize, def.PlacementApp, def.PlacementPattern, def.PlacementFinish, -1, def.SymbolId, HatchPlacer.VariantIdOf(def), null); // identity
                                tr.Commit();
                                placed++;
                                isDone = true;
                            } else {
                                br.Dispose();                           // Esc-aborted insert
                            }
                        }
                        // Only an accepted insert keeps the loop going; Esc ends it.
                        if (!isDone) break;                             // Esc → done
                        ed.UpdateScreen();
                    } while (!seeded);                                   // seeded → exactly one
                }
            } catch (Exception ex) {
                // Any exception ends placing with a message; inserts already committed stay, and
                // their count is still returned.
                ed.WriteMessage("\n" + Brand.LinePrefix + " Place failed: {0}\n", ex.Message);
            }
            if (placed > 0) ed.WriteMessage("\n" + Brand.LinePrefix + " {0} × {1} placed.\n", placed, disp);
            return placed;
        }

        /// <summary>Place blocks along a path — you pick a line, polyline or arc, set the spacing live,
        /// and blocks go along it; picks again until Esc.</summary>
        public static int PlaceAlongPath(BlockDef def, string insertLayer, string unitOverride, double spreadMeters, string displayName) {
            string disp = displayName ?? def.Name;
            var doc = Acad.DocumentManager.MdiActiveDocument;
            if (doc == null) {
                Acad.ShowAlertDialog("Open a drawing first.");
                return 0;
            }
            var ed = doc.Editor;
            int placed = 0;
            try {
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                using (doc.LockDocument()) {
                    string dunits = DrawingUnits(doc.Database, ed);
                    if (dunits == null) return 0;
                    string bunits = unitOverride ?? def.Units;
                    double scale = 1.0;
                    // Same unit and spread scaling as PlaceLoop, without the 1:1 note.
                    if (bunits != null && bunits != "unitless")
                        scale = UnitScale.Factor(bunits, dunits);
                    if (spreadMeters > 0) {
                        double mpd = (bunits != null && bunits != "unitless") ? MetersPer(bunits) : MetersPer(dunits);
                        scale *= spreadMeters / mpd;
                    }
                    if (!SayLayerState(ed, doc.Database, insertLayer)) {
                        return 0;
                    }
                    string expectSym = def.SymbolId;
                    ObjectId defId; bool imported;
                    ObjectId layerId;
                    using (Transaction tdef = doc.Database.TransactionManager.StartTransaction()) {
                        defId = EnsureBlockDef(doc.Database, tdef, def, null, out imported);
                        layerId = LayerState.Ensure(doc.Database, tdef, insertLayer, 0); // nothing drawn on a ledger slot goes to layer 0
                        tdef.Commit();
                    }
                    if (defId.IsNull) {
                        ed.WriteMessage("\n" + Brand.LinePrefix + " " + SourceMissingWords(def) + "\n");
                        return 0;
                    }
                    // As in PlaceLoop, recomputed only when ensuring the definition has left
                    // def.Units different from the units read before it.
                    if (unitOverride == null && !string.Equals(def.Units, bunits, StringComparison.Ordinal)) scale = PlacementScale(def.Units, dunits, spreadMeters);
                    SayDrawingsLook(ed, disp, imported, expectSym, def.SymbolId);

                    // Path spacing works in drawing units converted through the drawing's own
                    // metres per unit, not the block's.
                    double mpuPath = MetersPer(dunits);                                  // drawing units → metres
                    // Radius in drawing units: from the spread when given, else half the
                    // definition's span at the placement scale. Example: spread 0.6 m in a mm
                    // drawing gives 300.
                    double blockR = spreadMeters > 0 ? spreadMeters / mpuPath / 2.0 : DefSpan(doc.Database, defId, null) * scale / 2.0;  // dia ÷ 2 — radius always
                    // A zero or negative radius, such as from a definition with no measurable
                    // span, falls back to 0.5 units.
                    if (blockR <= 0) blockR = 0.5;
                    // Diameter in drawing units, passed to RunLiveArray as the symbol's span; 600
                    // for the 0.6 m example.
                    double defSpanM = spreadMeters > 0 ? spreadMeters / mpuPath : blockR * 2.0;

                    ed.WriteMessage("\n" + Brand.LinePrefix + " {0} ALONG PATH — pick a path to run along. Esc to finish.\n", disp);
                    // A waiting seed curve is run once with no pick, since done is set on the
                    // first pass.
                    bool seeded = DropSeed.TakeCurve(out var seedCurve); // memory: repeat the last path
                    bool done = false;
                    while (!done) {
                        ObjectId curveId;
                        if (seeded) { curveId = seedCurve; done = true; }
                        else {
                            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                            var pko = new PromptEntityOptions("\n" + Brand.LinePrefix + " Select the PATH (line / polyline / arc)  [Esc = finish]: ");
                            pko.SetRejectMessage("\nPick a line, polyline or arc.");
                            // Accepts any Curve-derived entity, not only the line, polyline and
                            // arc named in the prompt.
                            pko.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve), false);
                            var per = ed.GetEntity(pko);
                            // Esc or any other non-OK result ends the picking loop.
                            if (per.Status != PromptStatus.OK) break;
                            curveId = per.ObjectId;
                        }
                        // clone the path so the ghost has a template of its own
                        Autodesk.AutoCAD.DatabaseServices.Curve tmpl = null;
                        // The clone is made inside a read transaction and is not added to the
                        // database; the finally disposes it.
                        using (Transaction tt = doc.Database.TransactionManager.StartTransaction()) {
                            var cv = tt.GetObject(curveId, OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Curve;
                            if (cv != null) {
                                try { tmpl = cv.Clone() as Autodesk.AutoCAD.DatabaseServices.Curve; } catch { }
                            }
                            tt.Commit();
                        }
                        // A path that cannot be read or cloned is skipped and another pick is
                        // asked for; with a seed curve the loop ends here.
                        if (tmpl == null) { ed.WriteMessage("\nCan't use that path — skipped.\n"); continue; }
                        try {
                            // Set before the live array runs, on this thread.
                            _liveTitle = "Along a Path · " + disp;
                            // Returns the points to place, the spacing in metres and an optional
                            // message; an empty point list means nothing was laid and the next
                            // pick starts.
                            RunLiveArray(doc, ed, tmpl, 0, blockR, defSpanM, mpuPath, false, false,
                                out var pts, out double s1, out var layMsg);
                            if (pts.Count == 0) continue;
                            // All points from one run commit together in a single transaction.
                            using (Transaction tr = doc.Database.TransactionManager.StartTransaction()) {
                                var bdef = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
                                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite, false, true);
                                HatchPlacer.EnsureRegApp(doc.Database, tr);
                                foreach (var P in pts) {
                                    var br = new BlockReference(P, defId) { ScaleFactors = new Scale3d(scale) };
                                    UcsPlace.SquareToUcs(br, ed); // honour the design UCS
                                    if (!layerId.IsNull) br.LayerId = layerId; // instance layer
                                    space.AppendEntity(br);
                                    tr.AddNewlyCreatedDBObject(br, true);
                                    FillAttributes(tr, bdef, br, def, null);
                                    br.XData = HatchPlacer.IdentityXData(def.Id, disp, def.PlacementSize, def.PlacementApp, def.PlacementPattern, def.PlacementFinish, -1, def.SymbolId, HatchPlacer.VariantIdOf(def), null); // identity
                                    placed++;
                                }
                                tr.Commit();
                            }
                            ed.UpdateScreen();
                            // The live array's own message is shown when it gives one; otherwise
                            // the spacing in metres.
                            ed.WriteMessage("\n" + Brand.LinePrefix + " + {0} × {1} ({2}).\n", pts.Count, disp,
                                layMsg ?? ("spacing " + s1.ToString("0.##") + " m"));
                        } finally {
                            // Runs on every exit from the try, including the continue for an empty
                            // run.
                            try { tmpl.Dispose(); } catch { }
                        }
                    }
                }
            } catch (Exception ex) {
                ed.WriteMessage("\n" + Brand.LinePrefix + " Path place failed: {0}\n", ex.Message);
            }
            if (placed > 0) ed.WriteMessage("\n" + Brand.LinePrefix + " {0} × {1} placed along path.\n", placed, disp);
            return placed;
        }
    }
}
