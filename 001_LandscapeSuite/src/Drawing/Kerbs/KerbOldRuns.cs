/*
 * Finds lines, arcs and polylines that carry a run item but no run id, reports them to Health as
 * one group, and rebuilds them as kerb runs. Rows finds them with IsOld and gives each one doors
 * keyed by its handle. Door turns such a door into a call to Upgrade. Upgrade gathers the
 * candidates in one read-only transaction, asks each run's side outside any transaction, then
 * rewrites each run through UpgradeOne in its own document transaction. HisLines, LineRefusal and
 * AssignLines serve Assign To: they filter picked plain curves, refuse non-run variants, and chain
 * the lines so each chain is laid as one kerb run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using App = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// KerbOldRuns.cs: runs drawn the old way, as plain lines carrying a run item
// but never laid as kerb runs. A line's width is centred on it, so its back
// never shows. Health lists them, Upgrade asks each run its side once, and
// Assign To turns picked lines into kerb runs.
namespace LandscapeSuite.Drawing.Kerbs
{
    public static class KerbOldRuns
    {
        /// <summary>True when this entity is an old-style run: a line, arc or
        /// polyline carrying an item whose variant is a run, with no run id of
        /// its own, and not a hedge.</summary>
        internal static bool IsOld(DBObject o, out string itemId, out string itemName, out string variantKey)
        {
            string none = null;
            // All three outs are cleared first, so an entity rejected by the type check reports
            // nulls.
            variantKey = null;
            itemId = itemName = none;
            var c = o as Curve;
            // Only these three curve types qualify; splines, ellipses and other curves are
            // rejected here.
            if (c == null || !(c is Polyline) && !(c is Line) && !(c is Arc)) return false;
            try
            {
                if (!CountEngine.PlantIdentity(c, out itemId, out itemName) || string.IsNullOrEmpty(itemId))
                    return false;
                variantKey = CountEngine.VariantKey(CountEngine.PlacementTags(c));
                if (!PlacingRoads.IsRun(itemId, variantKey)) return false;
                // A run id means the curve is already a kerb run, so it is not old.
                if (KerbRun.RunIdOf(c).Length > 0) return false;
                // A non-negative hedge count marks a hedge, which is excluded.
                if (HedgeStamp.Plants(c) >= 0) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>Health's findings: the drawing's old-style runs, grouped.
        /// One group collects every such line, whatever the block; Upgrade All
        /// takes them all.</summary>
        internal static List<Problem> Rows(Database db, Transaction tr, string path)
        {
            var rows = new List<Problem>();
            var old = new List<Tuple<string, string>>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                string dx;
                // Reading the class can throw, and such ids are skipped. The DXF name filter
                // avoids opening entities that cannot qualify.
                try { dx = id.ObjectClass.DxfName; } catch { continue; }
                if (dx != "LWPOLYLINE" && dx != "LINE" && dx != "ARC") continue;
                var e = tr.GetObject(id, OpenMode.ForRead);
                // A run without a name is listed as "A Run".
                if (IsOld(e, out _, out var name, out _))
                    old.Add(Tuple.Create(((Autodesk.AutoCAD.DatabaseServices.Entity)e).Handle.ToString(), name ?? "A Run"));
            }
            // With nothing found, no group is added and the list comes back empty.
            if (old.Count == 0) return rows;
            var p = KerbHealth.Row("old", Severity.Know, KerbAssign.OldWords(old.Count),
                "Runs Drawn the Old Way", old.Count == 1 ? "1 run drawn as a line type" : old.Count + " runs drawn as a line type",
                path, "Upgrade All", "kerb:upgradeall");
            // Each listed line carries "kerb:upgrade:" or "kerb:show:" plus its handle, which Door
            // reads back as the third part.
            p.Lines = old.Select(h => new ProblemLine { Text = h.Item2,
                Detail = "a line type, its width centred on the line",
                Word = "Upgrade", Door = "kerb:upgrade:" + h.Item1,
                Tip = "asks its side once; one Ctrl+Z",
                Word2 = "Show", Door2 = "kerb:show:" + h.Item1 }).ToList();
            rows.Add(p);
            return rows;
        }

        /// <summary>A Health word: kerb:upgrade:H (one run) or kerb:upgradeall
        /// (all of them).</summary>
        internal static void Door(string[] parts)
        {
            // With a third part, as in kerb:upgrade:2A3, only that handle is upgraded. With two
            // parts (kerb:upgradeall), the null list means every old run.
            var one = parts.Length > 2 ? new List<string> { parts[2] } : null;
            ActCommands.Run("LSRUNUPGRADE", () => Upgrade(one));
        }

        /// <summary>Upgrade old-style runs to kerb runs: each asks its side (its
        /// line is selected while it is asked), then is rewritten as the face
        /// half a width toward the road and laid as a kerb run.</summary>
        public static int Upgrade(IList<string> handles)
        {
            var doc = App.DocumentManager.MdiActiveDocument;
            // With no active document, nothing is asked and 0 is returned.
            if (doc == null) return 0;
            var ed = doc.Editor;
            var db = doc.Database;
            var ids = new List<Tuple<ObjectId, string, string, string>>();
            // Candidates are collected and this transaction is committed before any prompt, so no
            // transaction stays open while the user answers. Each rewrite later gets its own
            // transaction.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                {
                    if (id.IsErased) continue;
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || !IsOld(e, out var item, out var name, out var vk)) continue;
                    // Handles are matched as strings, ignoring case. A null list lets every old
                    // run through.
                    if (handles != null && !handles.Contains(e.Handle.ToString(), StringComparer.OrdinalIgnoreCase)) continue;
                    ids.Add(Tuple.Create(id, item, name, vk));
                }
                tr.Commit();
            }
            int done = 0;
            foreach (var r in ids)
            {
                // The run is selected so the user can see which line is being asked about. A
                // failure there is ignored and the prompt still shows.
                try { ed.SetImpliedSelection(new ObjectId[] { r.Item1 }); } catch { }
                var ask = new PromptKeywordOptions("\n" + Brand.LinePrefix + " Upgrade " + r.Item3
                    + " — its back (away from the road) is on its [Left/Right] (Esc skips it): ");
                ask.AppendKeywordsToMessage = false;
                // Pressing Enter takes Left.
                ask.Keywords.Add("Left"); ask.Keywords.Add("Right"); ask.Keywords.Default = "Left";
                var res = ed.GetKeywords(ask);
                // The selection is cleared before the answer is checked, so a skipped run does not
                // stay selected.
                try { ed.SetImpliedSelection(new ObjectId[0]); } catch { }
                // Esc skips only this run; the loop goes on to the next one.
                if (res.Status != PromptStatus.OK) continue;
                // Left gives +1 and Right gives −1.
                int side = res.StringResult == "Right" ? -1 : 1; // as KerbRun.LayNew's sign
                bool ok = false;
                // ok is set inside the lambda, so done counts only runs whose rewrite returned
                // true.
                CommandBridge.RunInDocument((d, tr) => { ok = UpgradeOne(d.Database, tr, r.Item1, r.Item2, r.Item4, side); });
                if (ok) done++;
            }
            HostedRuns.Say(ed, "Upgrade · " + done + (done == 1 ? " run is" : " runs are")
                + " laid as kerb runs now: the face half a width toward the road, the pieces from the family."
                + " One Ctrl+Z takes it back.");
            return done;
        }

        /// <summary>One run's rewrite, inside the caller's transaction. The old
        /// line goes; a polyline at the face takes its place and is laid as a
        /// kerb run.</summary>
        private static bool UpgradeOne(Database db, Transaction tr, ObjectId id, string itemId, string vk, int side)
        {
            // The curve is opened for write because it is either rewritten in place or erased.
            var line = tr.GetObject(id, OpenMode.ForWrite) as Curve;
            var def = Db.BlockJobFirst(itemId);
            // A missing block definition or a non-curve leaves the drawing untouched and returns
            // false.
            if (line == null || def == null) return false;
            string kind;
            var spec = KerbSpec.Of(itemId, vk, Db.VariantValsOf(itemId, vk, out kind));
            // For example, a drawing in metres gives 1000, so a 50 mm shift becomes 0.05 units. A
            // non-positive factor is treated as 1, that is, units taken as millimetres.
            double mmPerU = ThumbnailService.MmPerUnitOf(db); if (mmPerU <= 0) mmPerU = 1;
            // The offset goes the opposite way to the back side, toward the road. If the result is
            // not a polyline, the run is not upgraded.
            var poly = KerbDetail.Offset(line, KerbAssign.FaceShiftMm(spec.W.Value) / mmPerU, -side) as Polyline;
            if (poly == null) return false;
            var keep = line as Polyline;
            // An existing polyline keeps its identity: the offset geometry is written into it, and
            // the temporary polyline, never added to the database, is disposed.
            if (keep != null) { HostedRuns.Rewrite(keep, poly); poly.Dispose(); }
            else
            {
                // A line or arc is replaced by a new polyline in the same owner block. It copies
                // the line's properties and xdata, so the item identity moves across before the
                // line is erased.
                poly.SetPropertiesFrom(line);
                ((BlockTableRecord)tr.GetObject(line.OwnerId, OpenMode.ForWrite)).AppendEntity(poly);
                tr.AddNewlyCreatedDBObject(poly, true);
                try { poly.XData = line.XData; } catch { }
                line.Erase();
                keep = poly;
            }
            // The constant width is cleared and the linetype set to ByLayer, so the old centred
            // width no longer draws. Failures here are ignored.
            try { keep.ConstantWidth = 0; keep.LinetypeId = db.ByLayerLinetype; } catch { }
            var ask = new KerbEdgeRun.Ask { Item = def, VariantKey = vk, Layer = keep.Layer, Spec = spec };
            // The side sign passed here is the one asked in Upgrade, with no host and the "path"
            // way.
            return KerbRun.LayNew(db, tr, keep, ask, host: null, "path", side);
        }

        /// <summary>Assign To's line offer: the picked lines, arcs and polylines
        /// that carry no item and are not already kerb runs.</summary>
        public static List<ObjectId> HisLines(Database db, Transaction tr, IEnumerable<ObjectId> ids)
        {
            var r = new List<ObjectId>();
            // A null id list gives an empty result.
            foreach (var id in ids ?? Enumerable.Empty<ObjectId>())
            {
                if (id.IsNull || id.IsErased) continue;
                var c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (c == null || !(c is Polyline || c is Line || c is Arc)) continue;
                // Curves that already carry an item are left out; those belong to Upgrade or are
                // placed items.
                if (CountEngine.PlantIdentity(c, out var itemId, out _) && !string.IsNullOrEmpty(itemId)) continue;
                if (KerbRun.RunIdOf(c).Length > 0) continue;
                r.Add(id);
            }
            return r;
        }

        /// <summary>null when def+vk may BE runs; otherwise the one sentence
        /// that says why it may not.</summary>
        public static string LineRefusal(BlockDef def, string vk)
        {
            // A missing def or empty variant key is not refused here.
            if (def == null || string.IsNullOrEmpty(vk)) return null;
            if (PlacingRoads.IsRun(def.Id, vk)) return null;
            return def.Name + " " + ProjectItemsWords(vk) + " is not a run: lines become a Kerb, Edging, Channel, Fence or Wall variant (its card's Application).";
        }

        private static string ProjectItemsWords(string vk)
        {
            string k, f, d, depth;
            // Only the k, f and depth parts are shown, joined with " · " and with blanks dropped;
            // the d part is left out.
            CountEngine.SplitVariantKey(vk, out k, out f, out d, out depth);
            return string.Join(" · ", new[] { k, f, depth }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        /// <summary>Assign To on lines: each chain of the picked lines becomes
        /// one kerb run, and the lines found a kerb's width behind the others
        /// are their backs — asked once whether to erase them, since the suite
        /// draws the back itself.</summary>
        public static int AssignLines(Document doc, IList<ObjectId> lines, BlockDef def, string vk,
            Func<BlockDef, string> layerFor)
        {
            var ed = doc.Editor;
            var db = doc.Database;
            // An empty pick or a missing def returns 0 before any prompt.
            if (lines == null || lines.Count == 0 || def == null) return 0;
            var mixed = LineRefusal(def, vk);
            if (mixed != null) { HostedRuns.Say(ed, "Assign To · " + mixed); return 0; }
            // A null variant key becomes an empty pick.
            var pick = new PlacingType { ItemId = def.Id, Name = def.Name, Pick = vk ?? "" };
            string kind;
            var spec = KerbSpec.Of(pick.ItemId, pick.Pick, Db.VariantValsOf(pick.ItemId, pick.Pick, out kind));
            double mmPerU = ThumbnailService.MmPerUnitOf(db); if (mmPerU <= 0) mmPerU = 1;
            var pts = new List<KerbLine>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // LineOf is given mmPerU, and the vertices are later divided by it, so chain
                // points are held in millimetres.
                foreach (var id in lines) pts.Add(KerbRun.LineOf(tr.GetObject(id, OpenMode.ForRead) as Curve, mmPerU));
                tr.Commit();
            }
            // Chains groups the lines using the kerb width. Each chain lists its source line
            // indexes in From, and Back is the index of the line found behind it, or −1.
            var chains = KerbAssign.Chains(pts, spec.W.Value);
            int withBack = chains.Count(c => c.Back >= 0);
            bool eraseBacks = false;
            if (withBack > 0)
            {
                var q = new PromptKeywordOptions("\n" + Brand.LinePrefix + " " + withBack + (withBack == 1 ? " line lies" : " lines lie")
                    + " a kerb's width behind the others: " + (withBack == 1 ? "it is the kerb's back" : "they are the kerbs' backs")
                    + " (never a run). The suite draws the back itself — [Erase/Keep] them: ");
                q.AppendKeywordsToMessage = false;
                q.Keywords.Add("Erase"); q.Keywords.Add("Keep"); q.Keywords.Default = "Erase";
                var r = ed.GetKeywords(q);
                // Esc here cancels the whole assign before anything is changed.
                if (r.Status != PromptStatus.OK) return 0;
                eraseBacks = r.StringResult == "Erase";
            }
            int made = 0;
            string layer = null;
            // If layerFor fails or returns nothing, each run takes the layer of its new polyline.
            try { layer = layerFor != null ? layerFor(def) : null; } catch { layer = null; }
            CommandBridge.RunInDocument((d, tr) =>
            {
                // New runs go into the current space, not always model space.
                var ms = (BlockTableRecord)tr.GetObject(d.Database.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var c in chains)
                {
                    var poly = new Polyline();
                    poly.SetDatabaseDefaults(d.Database);
                    // Bulge i shapes the segment that starts at vertex i. The last vertex, and any
                    // vertex without a bulge, gets 0.
                    for (int i = 0; i < c.Line.Pts.Count; i++)
                        poly.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(
                            c.Line.Pts[i].X / mmPerU, c.Line.Pts[i].Y / mmPerU),
                            i < c.Line.Bulges.Count && i < c.Line.Pts.Count - 1 ? c.Line.Bulges[i] : 0, 0, 0);
                    // The chain's first source line gives the layer and the elevation, taken from
                    // its start point's Z.
                    var src = tr.GetObject(lines[c.From[0]], OpenMode.ForRead) as Entity;
                    if (src != null) { poly.Layer = src.Layer; try { poly.Elevation = ((Curve)src).StartPoint.Z; } catch { } }
                    ms.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);
                    foreach (var i in c.From) tr.GetObject(lines[i], OpenMode.ForWrite).Erase();
                    if (c.Back >= 0 && eraseBacks)
                    {
                        // The back is opened even if erased, because another chain may already
                        // have erased the same line.
                        var back = tr.GetObject(lines[c.Back], OpenMode.ForWrite, true);
                        if (!back.IsErased) back.Erase();
                    }
                    var ask = new KerbEdgeRun.Ask { Item = def, VariantKey = pick.Pick,
                        Layer = string.IsNullOrEmpty(layer) ? poly.Layer : layer, Spec = spec };
                    // A chain with a back line uses its found side. Without one the side is +1,
                    // which the closing message calls left.
                    if (KerbRun.LayNew(d.Database, tr, poly, ask, host: null, way: "path",
                        side: c.Back >= 0 ? c.BackSide : 1)) made++;
                }
            });
            // The message reports the runs made against all picked lines and tells how the back
            // lines were handled.
            HostedRuns.Say(ed, "Assign To · " + made + (made == 1 ? " kerb run" : " kerb runs") + " of " + pick.Name
                + " from " + lines.Count + " line(s)"
                + (withBack > 0 ? " · " + withBack + (eraseBacks ? " back line(s) erased (the suite draws the back)" : " back line(s) kept as plain lines") : " · no back found: each run's back is on its left — Flip Side (LSRUNFLIP) turns one")
                + " · one Ctrl+Z takes it back.");
            return made;
        }
    }
}
