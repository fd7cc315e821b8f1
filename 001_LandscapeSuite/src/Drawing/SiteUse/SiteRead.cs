using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>
    /// SiteRead — the drawing read into what the Site Figures are measured from: the plot and the
    /// buildings picked (SitePicks), the suite's areas (soft or hard, permeable by their build-up,
    /// with the usage they wear or their role names), the plants' crowns and the usage zones, all
    /// in the drawing's own unit. A thing that cannot be read is left out and said in Notes.
    /// </summary>
    public static class SiteRead
    {
        /// <summary>The active drawing's reading; null when there is no drawing or it was not read.</summary>
        public static SiteReading Now()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var r = Read(doc.Database, tr);
                tr.Commit();
                return r;
            }
        }

        /// <summary>One reading of the drawing, inside the caller's transaction.</summary>
        public static SiteReading Read(Database db, Transaction tr)
        {
            var r = new SiteReading();
            double mmPerU = 1;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1; }
            if (!(mmPerU > 0)) mmPerU = 1;
            r.MmPerU = mmPerU;
            try { r.Unit = ThumbnailService.UnitShortOf(db) ?? "m"; } catch { r.Unit = "m"; }
            // Curves are cut into chords that stray no more than a millimetre.
            double sag = 1 / mmPerU;

            // THE PLOT AND THE BUILDINGS, as picked.
            foreach (SitePick p in SitePicks.Read(db, tr, sag))
            {
                if (p.Loop == null || p.Loop.Count < 3) continue;
                if (p.Kind == SitePicks.KindBuilding)
                {
                    r.Buildings++;
                    if (p.Snapshot) r.BuildingsSnapshot++;
                    if (p.Gone) r.Notes.Add("A building outline is gone from the drawing: its recorded outline is measured.");
                    r.Input.Buildings.Add(new SiteShape(p.Loop));
                    continue;
                }
                // The plot is the first pick kept; SetPlot keeps only one.
                if (r.HasPlot) continue;
                r.HasPlot = true; r.PlotSnapshot = p.Snapshot; r.PlotGone = p.Gone;
                if (p.Gone) r.Notes.Add("The Site Boundary's outline is gone from the drawing: its recorded outline is measured (pick it again with LSSITEBOUNDARY).");
                r.Input.Plot = new SiteShape(p.Loop);
            }

            List<Category> cats = null;
            try { cats = Db.GetCategoriesFlat(); } catch (Exception ex) { Fault.Note("SiteRead — the categories", ex); }
            var defs = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            Func<string, BlockDef> defOf = id =>
            {
                BlockDef d;
                if (!defs.TryGetValue(id, out d)) { try { d = Db.BlockJobFirst(id); } catch { d = null; } defs[id] = d; }
                return d;
            };
            // Whether a hard surface lets water through, by its item and variant, asked once each.
            var perm = new Dictionary<string, bool>(StringComparer.Ordinal);
            Func<string, string, bool> permeable = (itemId, vk) =>
            {
                bool v; string k = itemId + "\u0001" + vk;
                if (!perm.TryGetValue(k, out v))
                {
                    try { v = SiteFacts.Permeable(Db.GetVariantLayers(itemId, vk), Db.FindBuildUpMaterial); } catch { v = false; }
                    perm[k] = v;
                }
                return v;
            };
            Dictionary<string, double> crownMm = null;
            Func<string, double> crownOf = itemId =>
            {
                if (crownMm == null)
                {
                    try { crownMm = CarParkDress.Plants().GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First().CrownMm, StringComparer.Ordinal); }
                    catch (Exception ex) { Fault.Note("SiteRead — the project's plants' crowns", ex); crownMm = new Dictionary<string, double>(); }
                }
                double v; return crownMm.TryGetValue(itemId ?? "", out v) ? v : 0;
            };

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                string dxf;
                try { dxf = id.ObjectClass.DxfName; } catch { continue; }
                if (dxf != "HATCH" && dxf != "INSERT" && dxf != "LWPOLYLINE") continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.IsErased) continue;
                try
                {
                    List<string> usages = UsageStamp.Read(e);
                    string itemId, label;
                    bool placed = CountEngine.PlantIdentity(e, out itemId, out label) && !string.IsNullOrEmpty(itemId);
                    var pl = e as Polyline;
                    if (pl != null)
                    {
                        if (!UsageZones.IsZone(pl)) continue;
                        var loop = SiteLoops.OfPolyline(pl, sag);
                        if (loop.Count < 3) continue;
                        r.Zones++;
                        r.Input.Zones.Add(new SiteZone { Shape = new SiteShape(loop), UsageId = usages.FirstOrDefault() ?? "", Key = pl.Handle.ToString() });
                        continue;
                    }
                    var h = e as Hatch;
                    if (h != null)
                    {
                        // A car park's surface names its usage by the role it was drawn for.
                        CarParkIdentity.Tag tag = CarParkIdentity.Read(h);
                        string role = tag == null ? "" : SiteFacts.RoleUsage(tag.Role);
                        if (!placed && role.Length == 0) continue;
                        if (placed)
                        {
                            // An overlay's top is never counted, so it is no area of its own.
                            bool mine; int slot = CountEngine.OverlaySlot(h, out mine);
                            if (slot == 1 || slot == 2) continue;
                        }
                        var loops = SiteLoops.OfHatch(h, sag);
                        if (loops.Count == 0) { r.Notes.Add("A hatch (" + h.Handle + ") could not be read: it is left out of the figures."); continue; }
                        var a = new SiteArea { Shape = new SiteShape(loops.ToArray()), UsageId = usages.FirstOrDefault() ?? "", RoleUsageId = role, Key = h.Handle.ToString(), RoleOnly = !placed };
                        if (placed)
                        {
                            var def = defOf(itemId);
                            a.Soft = def != null && Domain.Of(def, cats) == "soft";
                            if (!a.Soft)
                            {
                                string vk = ""; try { vk = CountEngine.VariantKey(CountEngine.PlacementTags(h)) ?? ""; } catch { vk = ""; }
                                a.Permeable = permeable(itemId, vk);
                            }
                            r.Areas++;
                        }
                        r.Input.Areas.Add(a);
                        continue;
                    }
                    var br = e as BlockReference;
                    if (br == null || !placed || MarkerCommand.RecordOf(br) != null) continue;
                    foreach (var u in usages) { int n; r.Worn.TryGetValue(u, out n); r.Worn[u] = n + 1; }
                    var pdef = defOf(itemId);
                    if (pdef == null || Domain.Of(pdef, cats) != "soft") continue;
                    // A plant's crown, held in millimetres, in the drawing's own unit.
                    r.Plants++;
                    double cd = crownOf(itemId);
                    if (cd > 0) r.Input.Crowns.Add(new SiteCrown(br.Position.X, br.Position.Y, cd / mmPerU));
                    else r.PlantsNoCrown++;
                }
                catch (Exception ex) { Fault.Note("SiteRead — " + dxf + " " + id.Handle + " was left out", ex); r.Notes.Add("A " + dxf.ToLowerInvariant() + " (" + id.Handle + ") could not be read: it is left out of the figures."); }
            }
            return r;
        }
    }
}
