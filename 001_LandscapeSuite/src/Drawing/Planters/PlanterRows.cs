/*
 * Turns the drawing's planters into rows for the problems list. The placed planters are walked
 * once and grouped by item id and variant key, so each planter type is judged once against the
 * planting gathered from all of its pieces. Each check that finds something adds a line whose door
 * strings name an action and handles. DeepenDoor and OutletDoor take such a door's parts, find the
 * type again from the handle, write one value on the type and redraw its planters. A type that
 * throws is noted and skipped, and the other types are still judged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Kerbs;

namespace LandscapeSuite.Drawing.Planters
{
    internal static class PlanterRows
    {
        // What the planters' trouble becomes on the PROBLEMS card: soil too shallow for
        // what is planted, no outlet, a tree under its soil minimum, soil load on a slab.
        // Deepen writes the depth on the TYPE, Add an Outlet writes an outlet to drain
        // on it, and both draw the planters again. Counted per planter TYPE.
        private static string Code(BlockDef d, string vk)
                {
                    // Any failure or missing definition gives an empty code, so the label falls
                    // back to the name alone; the Trim below drops the leading space this leaves.
                    try { return d != null ? Core.VariantCode.Of(d, vk) ?? "" : ""; }
                    catch { return ""; }
                }

        /// <summary>
        /// Each of the four lists below becomes at most one row, and a list left empty adds no row.
        /// A failed walk returns the empty list.
        /// </summary>
        internal static List<Problem> Rows(Database db, Transaction tr, string path)
        {
            var rows = new List<Problem>();
            List<PlanterDraw.Placed> all;
            try { all = PlanterDraw.Walk(db, tr); }
            catch (Exception ex) { Fault.Note("PlanterRows — the planters were not read", ex); return rows; }
            if (all.Count == 0) return rows;
            var shallows = new List<ProblemLine>();
            var outlets = new List<ProblemLine>();
            var places = new List<ProblemLine>();
            var loads = new List<ProblemLine>();
            // The control character between the two keys keeps "ab"+"c" apart from "a"+"bc", so
            // two different types cannot share a group.
            foreach (var g in all.GroupBy(p => p.ItemId + "\u0001" + p.Key))
            {
                try
                {
                    var first = g.First();
                    var def = Db.BlockJobFirst(first.ItemId); string label; var vals = Db.VariantValsOf(first.ItemId, first.Key, out label);
                    // The type is read once, with the contents of every placed planter of the type
                    // pooled, so the depth check sees all the planting across its pieces.
                    var all2 = g.SelectMany(p => p.Inside).ToList();
                    var c = PlanterDraw.Read(first.Key, vals, all2);
                    string what = (Code(def, first.Key) + " " + (def == null ? "a planter" : def.Name)).Trim();
                    string many = string.Join(",", g.Select(p => p.Handle).ToArray());
                    // With three planters of the type placed, the detail ends in "3 placed".
                    var ids = g.Count(); string how = ids.ToString() + " placed";
                    double need;
                    // need is filled by the check and is used only when a finding comes back.
                    string f = PlanterChecks.SoilTooShallow(c, all2, out need);
                    // Any one planter's handle stands for the whole type, because TypeOf reads the
                    // item and key back from it. need is written with no decimals in the invariant
                    // culture, so 450.4 becomes "450".
                    if (f != null) shallows.Add(new ProblemLine
                    {
                        Text = what, Detail = f + " · " + how,
                        Word = "Deepen to " + MadeUnits.Box(need),
                        Door = "kerb:pndeep:" + first.Handle + ":" + need.ToString("0", Inv),
                        Tip = "the type's soil " + MadeUnits.Words(need) + "; its planters drawn again (one Ctrl+Z)",
                        Word2 = "Show", Door2 = "kerb:show:" + many, Tip2 = "the planters lit and in view; nothing changes"
                    });
                    f = PlanterChecks.NoOutlet(c);
                    if (f != null) outlets.Add(new ProblemLine
                    {
                        Text = what, Detail = f + " · " + how,
                        Word = "Add an Outlet",
                        Door = "kerb:pnoutlet:" + first.Handle,
                        Tip = "Water Leaves By: Outlet to Drain on the type; its planters drawn again (one Ctrl+Z)",
                        Word2 = "Show", Door2 = "kerb:show:" + many, Tip2 = "the planters lit and in view; nothing changes"
                    });
                    // A tree placed BY HAND that the planter's soil is too shallow for.
                    foreach (var p in g)
                        foreach (var tree in p.Trees)
                        {
                            // Each tree is judged against the type's shared reading, but its Show
                            // door lights only this tree and the planter it sits in.
                            string u = PlanterChecks.TreeUnder(c, tree.Value);
                            if (u != null) places.Add(new ProblemLine
                            {
                                Text = tree.Value.Said + " in " + what, Detail = u,
                                Word = "Show", Door = "kerb:show:" + tree.Key + "," + p.Handle,
                                Tip = "the tree and its planter lit; nothing changes"
                            });
                        }
                    // A planter on a slab puts its wet soil's weight on it.
                    if (c.OnSlab)
                    {
                        // The load is worked out from the first piece's geometry, and it gives one
                        // line per type; the "N ×" prefix tells how many planters carry it.
                        var lay = PlanterDraw.Lay(c, first.Geo);
                        var u = PlanterChecks.SoilLoad(c, lay);
                        if (u != null) loads.Add(new ProblemLine { Text = ids.ToString() + " × " + what, Detail = u, Word = "Show", Door = "kerb:show:" + many });
                    }
                }
                catch (Exception ex) { Fault.Note("PlanterRows — a planter type was not judged", ex); }
            }
            // The "type" noun makes the count read "1 type" or "2 types".
            Add(rows, "pnshallow", "Soil Too Shallow for What Is Planted", shallows, path,
                "a planter type whose soil is under what its own planting asks (its Centre Tree, the shrubs and groundcover inside): the roots run out of soil. Deepen writes the depth on its type.", "type");
            Add(rows, "pnoutlet", "Planter Without an Outlet", outlets, path,
                "a planter type whose water has nowhere to go (Water Leaves By: None): it stands in the soil. Add an Outlet gives it an outlet to the drain.", "type");
            Add(rows, "pntree", "Tree Under Its Soil Minimum", places, path,
                "a tree placed by hand inside a planter whose soil is under a tree's minimum. Move it, or deepen the planter's soil on its card.", "tree");
            // Soil load is informational: it is made with Know rather than Decide, carries the ⓘ
            // icon, and offers only Show.
            if (loads.Count > 0)
            {
                var r = KerbHealth.Row(
                    "pnload", Severity.Know,
                    "a planter on a slab puts its wet soil's weight on it: the structural engineer confirms the podium.",
                    "Soil Load on the Slab",
                    loads.Count == 1 ? "1 planter type" : loads.Count.ToString() + " planter types",
                    path, null, null);
                r.Icon = "ⓘ"; r.Lines = loads;
                rows.Add(r);
            }
            return rows;
        }

        private static void Add(List<Problem> rows, string kind, string title, List<ProblemLine> lines, string path, string why, string noun)
        {
            if (lines.Count == 0) return;
            // With two lines the text reads "title · 2 — why" and the count reads "2 types".
            var p = KerbHealth.Row(kind, Severity.Decide, title + " · " + lines.Count.ToString() + " — " + why, title, lines.Count == 1 ? "1 " + noun : lines.Count.ToString() + " " + noun + "s", path, null, null);
            p.Lines = lines; rows.Add(p);
        }

        // A planter TYPE from its door handle — false when the drawing is gone.
        private static bool TypeOf(string[] parts, out string itemId, out string key)
        {
            // The outs are cleared first, so every early false leaves them empty.
            itemId = ""; key = "";
            if (parts == null || parts.Length < 3) return false;
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) return false;
            var oid = ""; var k = "";
            CommandBridge.RunInDocument((doc, dtr) =>
            {
                // A handle that is not hex returns early with oid still empty, and that reads as
                // false below.
                long v; try { v = Convert.ToInt64(parts[2], 16); } catch { return; }
                ObjectId id;
                // The handle may outlive its object, so a missing or erased object means the
                // drawing is gone.
                if (!doc.Database.TryGetObjectId(new Handle(v), out id) || id.IsErased) return;
                var e = dtr.GetObject(id, OpenMode.ForRead);
                // A handle that now names something other than a planter is refused as well.
                if (!PlanterDraw.Is(e)) return;
                oid = PlanterDraw.ItemOf(e); k = PlanterDraw.KeyOf(e);
            });
            itemId = oid; key = k;
            // Success rests only on a non-empty item id.
            return itemId.Length > 0;
        }

        private static void SetAndRedraw(string[] parts, string field, string value, string title)
        {
            string itemId, key;
            if (!TypeOf(parts, out itemId, out key)) return;
            try
            {
                // A missing variant or a refused write is turned into an exception, so it is noted
                // and echoed on the command line like any other failure. The redraw is then
                // skipped.
                var vid = Db.VariantIdFor(itemId, key) ?? "";
                if (vid.Length == 0 || !Db.SetVariantVal(vid, field, value))
                    throw new InvalidOperationException("no project is open — a type's numbers are the project's");
            }
            catch (Exception ex)
            {
                Fault.Note("PlanterRows — " + title + " was not written", ex);
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + title + " was not written: " + ex.Message + "\n");
                return;
            }
            // The redraw runs only after the value is written, so the planters are drawn from the
            // new number.
            PlanterDraw.RedrawOfType(itemId, new[] { key }, title);
        }

        internal static void DeepenDoor(string[] parts)
        {
            double depth;
            // A door with no fourth part, a number that does not parse, NaN or a depth of zero or
            // less does nothing. The negated test also catches NaN.
            if (parts.Length < 4 || !double.TryParse(parts[3], NumberStyles.Float, Inv, out depth) || !(depth > 0)) return;
            // The depth is stored rounded to whole units, so 449.6 is written as "450".
            SetAndRedraw(parts, "pn_soil", depth.ToString("0", Inv), "Planter Card · Soil Depth " + MadeUnits.Words(depth));
        }

        internal static void OutletDoor(string[] parts)
        {
            SetAndRedraw(parts, "pn_water", "outlet", "Planter Card · Water Leaves By an Outlet to Drain");
        }

        /// <summary>
        /// The depth is written into the door and read back from it in this one culture, so a
        /// comma-decimal locale cannot break the round trip.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
