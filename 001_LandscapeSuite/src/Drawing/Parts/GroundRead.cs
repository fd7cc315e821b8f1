using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.SiteUse;

namespace LandscapeSuite.Drawing.Parts
{
    /// <summary>
    /// The ground the suite laid in Model: every area hatch placed from a hard or soft item, with
    /// its loops in drawing units and the layers of its variant's build-up, the surface first —
    /// what a fixed piece standing there is founded in (Footings.At).
    /// </summary>
    public static class GroundRead
    {
        public static List<GroundArea> Areas(Database db, Transaction tr)
        {
            var areas = new List<GroundArea>();
            if (db == null || tr == null) return areas;
            double mmPerU = 1;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { }
            if (mmPerU <= 0) mmPerU = 1;
            // Arcs are walked in chords no further than 5 mm off the curve.
            double sagitta = 5.0 / mmPerU;

            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Item reads are kept per item and variant for the pass.
            var domains = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var stacks = new Dictionary<string, List<GroundLayer>>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Hatch h;
                try { h = tr.GetObject(id, OpenMode.ForRead) as Hatch; } catch { continue; }
                if (h == null) continue;
                string itemId, name;
                if (!CountEngine.PlantIdentity(h, out itemId, out name)) continue;

                string dom;
                if (!domains.TryGetValue(itemId, out dom))
                {
                    try { dom = Domain.Of(Db.BlockJobFirst(itemId)) ?? ""; } catch { dom = ""; }
                    domains[itemId] = dom;
                }
                // Only the ground itself: hard paving, and soft beds.
                if (dom != Domain.Hard && dom != Domain.Soft) continue;

                Dictionary<string, string> tags = CountEngine.PlacementTags(h);
                string variantKey = CountEngine.VariantKey(tags);
                string stackKey = itemId + "|" + variantKey;
                List<GroundLayer> layers;
                if (!stacks.TryGetValue(stackKey, out layers))
                {
                    layers = LayersOf(itemId, variantKey);
                    stacks[stackKey] = layers;
                }

                var a = new GroundArea
                {
                    Paved = dom == Domain.Hard,
                    Where = string.IsNullOrEmpty(name) ? itemId : name,
                    Handle = h.Handle.ToString(),
                };
                string finish;
                if (tags.TryGetValue("finish", out finish) && !string.IsNullOrEmpty(finish))
                    a.Soft = PresPaving.FinishOf(finish).Soft;
                foreach (GroundLayer l in layers) a.Layers.Add(new GroundLayer(l.Name, l.Mm, l.Concrete));
                try
                {
                    foreach (List<LayPt> loop in SiteLoops.OfHatch(h, sagitta))
                        if (loop != null && loop.Count >= 3) a.Loops.Add(loop);
                }
                catch (Exception ex) { Fault.Note("GroundRead — an area's loops were not read (" + a.Where + ")", ex); }
                if (a.Loops.Count == 0) continue;
                a.Seal();
                areas.Add(a);
            }
            return areas;
        }

        /// <summary>The variant's first build-up as ground layers, the surface first; membranes,
        /// which take no depth, are left out.</summary>
        private static List<GroundLayer> LayersOf(string itemId, string variantKey)
        {
            var o = new List<GroundLayer>();
            try
            {
                foreach (VariantBuildUp b in Db.GetVariantBuildUps(itemId, variantKey ?? "") ?? new List<VariantBuildUp>())
                {
                    if (b == null || b.Layers == null || b.Layers.Count == 0) continue;
                    foreach (BuildUpLayer l in b.Layers)
                    {
                        if (l == null || l.IsMembrane) continue;
                        o.Add(new GroundLayer(l.Name ?? "", l.ThicknessMm, Footings.IsConcrete(l.Name, l.Function)));
                    }
                    break;
                }
            }
            catch (Exception ex) { Fault.Note("GroundRead — the build-up of " + itemId + " was not read", ex); }
            return o;
        }
    }
}
