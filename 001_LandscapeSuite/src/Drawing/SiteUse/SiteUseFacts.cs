using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.Drawing.Parts;
using LandscapeSuite.Core.SiteElements;

namespace LandscapeSuite.Drawing.SiteUse
{
    // SiteUseFacts — the drawing's placed things, reduced to the facts RULES checks.
    //
    // It reads ONE transaction, so the figures, the usages and the walks all see the same drawing.
    //
    // Every read is wrapped on its own: a fact that could not be read is not there, so a check that
    // needs it does not run — and never reports over a drawing it could not see.
    public static class SiteUseFacts
    {
        public static SiteUseRead Now(bool zonesOver, bool site) { return Now(Application.DocumentManager.MdiActiveDocument, zonesOver, site); }

        public static SiteUseRead Now(Document doc, bool zonesOver, bool site, bool walk = false)
        {
            try
            {
                if (doc == null) return null;
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var read = Read(doc.Database, tr, zonesOver, site, walk);
                    tr.Commit();
                    return read;
                }
            }
            catch (System.Exception ex) { Fault.Note("SiteUseFacts.Now — the drawing was not read", ex); return null; }
        }

        // Whether the usage ids carry any of the given usages.
        static bool Wears(List<string> ids, params string[] any) { return ids != null && any.Any(ids.Contains); }

        public static SiteUseRead Read(Database db, Transaction tr, bool zonesOver, bool site, bool walk = false)
        {
            var PathUsages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var read = new SiteUseRead();

            // The drawing's unit, read once and kept on the READ — so a parameter in metres checks
            // against metres and a millimetre one against millimetres. A drawing with no number
            // reads as one.
            double mmPerU = 1;
            try { mmPerU = LandscapeSuite.Core.ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1; }
            // A negative, zero or NaN unit would flip or blow up every length divided by it below;
            // the negated test also catches NaN, which fails every comparison.
            if (!(mmPerU > 0)) mmPerU = 1;
            read.MmPerU = mmPerU;
            read.Facts.MmPerU = mmPerU;
            // The drawing's own distance word — carried on the read so a wording never defaults to
            // feet or inches on a build whose drawings are metres. A drawing with no word reads as
            // metres, which is this suite's working unit.
            try { read.Unit = LandscapeSuite.Core.ThumbnailService.UnitShortOf(db) ?? "m"; } catch { read.Unit = "m"; }
            // For example, a drawing in metres has mmPerU of 1000, so dToU is 0.001 and a 2500 mm
            // read length becomes 2.5 drawing units.
            var dToU = 1 / mmPerU;   // a read length's millimetres, back into the drawing's own numbers

            // The site, read ONCE for the whole run.
            if (site) try { read.Site = SiteRead.Read(db, tr); } catch (System.Exception ex) { Fault.Note("SiteUseFacts — the site figures' read", ex); }

            // Read ONCE for the whole pass.
            List<Category> cats = null;
            try { cats = Db.GetCategoriesFlat(); } catch (System.Exception ex) { Fault.Note("SiteUseFacts — the categories", ex); }

            var defs = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            Func<string, BlockDef> defOf = id =>
            {
                if (string.IsNullOrEmpty(id)) return null;
                BlockDef d;
                // A failed or empty lookup is cached as null too, so a missing definition is asked
                // for once and then skipped for every other placement of it.
                if (!defs.TryGetValue(id, out d)) { try { d = Db.BlockJobFirst(id); } catch { d = null; } defs[id] = d; }
                return d;
            };

            // A planting item's crown diameter by its id — the project's own plant list, read ONCE.
            Dictionary<string, double> crownMm = null;
            Func<string, double> crownOf = itemId =>
            {
                // The plant list is built on first use only. If it fails, an empty map stands in,
                // so every crown then reads as 0 instead of retrying per piece.
                if (crownMm == null) { try { crownMm = CarParkDress.Plants().ToDictionary(p => p.Id, p => p.CrownMm, StringComparer.Ordinal); } catch (System.Exception ex) { Fault.Note("SiteUseFacts — the project's plants' crowns", ex); crownMm = new Dictionary<string, double>(); } }
                // A null item id looks up the empty key rather than throwing. An unknown id gives
                // 0, which the caller treats as no crown.
                double v; return crownMm.TryGetValue(itemId ?? "", out v) ? v : 0;
            };

            // The block sizes a rest-stop piece is read from — fetched ONCE per item, never per
            // placement (a landscape stair has hundreds).
            var sizes = new Dictionary<string, List<BlockSize>>(StringComparer.Ordinal);
            Func<string, string, int> SeatsOf = (itemId, vk) =>
            {
                try
                {
                    List<BlockSize> ss;
                    // A null answer is cached as an empty list, so an item with no sizes is not
                    // fetched again and matches no placement.
                    if (!sizes.TryGetValue(itemId, out ss)) { ss = Db.GetBlockSizes(itemId) ?? new List<BlockSize>(); sizes[itemId] = ss; }
                    bool wild;
                    var sz = FurnitureList.SizeOfPlacement(ss, vk, out wild);
                    return sz == null ? 0 : FurnitureShapes.SeatsOf(sz);
                }
                catch (System.Exception ex) { Fault.Note("SiteUseFacts — a piece's seats", ex); return 0; }
            };

            Func<string, UsageWear> Wear = id =>
            {
                UsageWear w;
                // Every usage id gets its tally created on first sight, so a usage seen only on
                // markers or unplanted entities still shows up in Worn.
                if (!read.Worn.TryGetValue(id, out w)) { w = new UsageWear(); read.Worn[id] = w; }
                return w;
            };

            var hatches = new List<KeyValuePair<string, Hatch>>();   // item id + hatch, for the zone per-plant pass

            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            {
                string dxf;
                // Only the class name is read first. An entity is opened only if it is a hatch, an
                // insert or a lightweight polyline.
                try { dxf = id.ObjectClass.DxfName; } catch { continue; }
                if (dxf != "HATCH" && dxf != "INSERT" && dxf != "LWPOLYLINE") continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null || e.IsErased) continue;
                try
                {
            var usages = UsageStamp.Read(e);
                    string plantItem, plantLabel;
                    bool planted = CountEngine.PlantIdentity(e, out plantItem, out plantLabel) && !string.IsNullOrEmpty(plantItem);
                    if (e is Hatch h)
                    {
                        // The service-yard hatch is collected before the planted test, so its
                        // surface joins the walk's path usages whether planted or not.
                        if (usages.Contains(global::LandscapeSuite.Core.SiteUse.SiteUseChecks.Ids.ServiceYard)) PathUsages.Add(h.Handle.ToString());   // the SERVICE YARD's surface
                        // An unplanted hatch counts only as Other on its usages and never becomes
                        // a place or feeds the per-plant pass.
                        if (!planted)
                        {
                            foreach (var u in usages) Wear(u).Other++;
                            continue;
                        }
                        foreach (var u in usages) Wear(u).Areas++;
                        // The per-plant pass keys on the label, not the item id, and a missing
                        // label groups under the empty string.
                        if (zonesOver) hatches.Add(new KeyValuePair<string, Hatch>(plantLabel ?? "", h));
                        if (Wears(usages, global::LandscapeSuite.Core.SiteUse.SiteUseChecks.Ids.FireRoute, global::LandscapeSuite.Core.SiteUse.SiteUseChecks.Ids.SeatingArea, global::LandscapeSuite.Core.SiteUse.SiteUseChecks.Ids.PlaySurface)
                            || Wears(usages, WorkingZones.PathUsages))
                        {
                            var loops = SiteLoops.OfHatch(h, dToU);
                            // A hatch whose loops could not be read is still counted in Areas but
                            // adds no place.
                            if (loops.Count == 0) continue;
                            var shape = new SiteShape();
                            shape.Loops.AddRange(loops);
                            read.Facts.Places.Add(new CheckPlace { Handle = h.Handle.ToString(), Label = plantLabel ?? "", Usages = usages, Shape = shape });
                        }
                        continue;
                    }
                    if (e is BlockReference br)
                    {
                        // Markers are tested before the planted check, so a marker never counts as
                        // a piece even when it also carries a plant identity.
                        var mark = MarkerCommand.RecordOf(br);              // a checker's marker is drawn like a piece — but it is NOT a piece
                        if (mark != null) { if (!string.IsNullOrEmpty(mark.UsageId)) Wear(mark.UsageId).Other++; continue; }
                        if (!planted)
                        {
                            foreach (var u in usages) Wear(u).Other++;
                            continue;
                        }
                        foreach (var u in usages) Wear(u).Pieces++;
                        var def = defOf(plantItem);
                        // A placement with no definition has already been counted in Pieces but
                        // adds no check piece.
                        if (def == null) continue;
                        var dom = Domain.Of(def, cats);
                        var shelf = Domain.SubName(def.CategoryId, cats) ?? "";
                        var cp = new CheckPiece
                        {
                            Handle = br.Handle.ToString(),
                            Name = def.Name ?? plantLabel ?? "",
                            Shelf = shelf, Domain = dom,
                            At = new LandscapeSuite.Core.Lay.LayPt(br.Position.X, br.Position.Y),
                            Usages = usages
                        };
                        // Only bollards, play pieces, and pieces carrying at least one usage are
                        // kept. Any other plain piece is dropped before its extents are read.
                        if (!SiteUseChecks.IsBollard(cp) && !SiteUseChecks.IsPlay(cp) && usages.Count == 0) continue;

                        // What the piece OCCUPIES — its narrowest planar dimension is its clear width, and
                        // its own outline is what a restriction band might come to touch.
                        try
                        {
                            var ext = br.GeometricExtents;
                            // The narrower side of the axis-aligned extents stands for the clear
                            // width. For example, extents 1.8 by 0.6 give a Diameter of 0.6. An
                            // unreadable extent leaves Diameter and Footprint unset.
                            cp.Diameter = Math.Max(0, Math.Min(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y));
                            cp.Footprint = new System.Collections.Generic.List<LandscapeSuite.Core.Lay.LayPt>
                            {
                                new LandscapeSuite.Core.Lay.LayPt(ext.MinPoint.X, ext.MinPoint.Y),
                                new LandscapeSuite.Core.Lay.LayPt(ext.MaxPoint.X, ext.MinPoint.Y),
                                new LandscapeSuite.Core.Lay.LayPt(ext.MaxPoint.X, ext.MaxPoint.Y),
                                new LandscapeSuite.Core.Lay.LayPt(ext.MinPoint.X, ext.MaxPoint.Y)
                            };
                        }
                        catch { }

                        // This runs after the box footprint is set, so a play piece whose
                        // construction gives an outline of 3 or more points replaces the box with
                        // that outline.
                        if (SiteUseChecks.IsPlay(cp)) PlayFacts(cp, br, plantItem, sizes);   // its drop and what it catches — read once

                        if (dom == "furn" && Wears(usages, global::LandscapeSuite.Core.SiteUse.SiteUseChecks.Ids.RestStop, global::LandscapeSuite.Core.SiteUse.SiteUseChecks.Ids.Social))
                        {
                            var vk = ""; try { vk = CountEngine.VariantKey(CountEngine.PlacementTags(br)) ?? ""; } catch { vk = ""; }
                            cp.Seats = SeatsOf(plantItem, vk);
                        }
                        if (dom == "soft" && Wears(usages, global::LandscapeSuite.Core.SiteUse.SiteUseChecks.Ids.Screening))
                        {
                            var cd = crownOf(plantItem);
                            // Crowns are held in millimetres. For example, 4000 mm in a metre
                            // drawing (1000 mm per unit) becomes 4.
                            cp.Crown = cd > 0 ? cd / mmPerU : 0;        // the crown, in the drawing's own units
                        }

                        read.Facts.Pieces.Add(cp);
                        continue;
                    }
                    if (e is Polyline pl)
                    {
                        if (UsageZones.IsZone(pl))
                        {
                            var loop = SiteLoops.OfPolyline(pl, dToU);
                            // Fewer than three points cannot enclose an area, so such a zone is
                            // left out entirely, with no tally and no place.
                            if (loop.Count < 3) continue;
                            var area = Math.Abs(SiteFigures.Shoelace(loop));
                            // Every usage on the zone gets the zone's whole area. One zone
                            // carrying two usages adds its area to both.
                            foreach (var u in usages) { var w = Wear(u); w.Zones += 1; w.ZoneArea += area; }
                            read.Facts.Places.Add(new CheckPlace
                            {
                                Handle = pl.Handle.ToString(), Zone = true, Usages = usages,
                                Shape = new SiteShape(loop), Width = UsageZones.Narrowest(loop)
                            });
                        }
                        else
                        {
                            foreach (var u in usages) Wear(u).Other++;
                        }
                        continue;
                    }
                }
                catch (System.Exception ex) { Fault.Note("SiteUseFacts — " + dxf + " " + id.Handle + " was left out", ex); }
            }

            // EACH PLANT WITHIN ITS ZONE — for each zone, the hard area of every planted hatch that
            // falls inside it, summed per plant and listed largest first on the zone's first usage.
            if (zonesOver && hatches.Count > 0)
            {
                // Only zones with at least one usage are visited, because the result is filed
                // under the zone's first usage.
                foreach (var zone in read.Facts.Places.Where(x => x.Zone && x.Usages.Count > 0))
                {
                    var perItem = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    // Only the zone's first loop is used, both for the quick bounds test and as
                    // the plot being measured.
                    double zx0 = zone.Shape.Loops[0].Min(q => q.X), zx1 = zone.Shape.Loops[0].Max(q => q.X);
                    double zy0 = zone.Shape.Loops[0].Min(q => q.Y), zy1 = zone.Shape.Loops[0].Max(q => q.Y);
                    foreach (var kv in hatches)
                    {
                        try
                        {
                            var ext = kv.Value.GeometricExtents;
                            // This is a cheap bounding-box rejection before any loop is built. A
                            // hatch whose extents do not overlap the zone's box is skipped.
                            if (ext.MinPoint.X > zx1 || ext.MaxPoint.X < zx0 || ext.MinPoint.Y > zy1 || ext.MaxPoint.Y < zy0) continue;
                            var loops = SiteLoops.OfHatch(kv.Value, dToU);
                            if (loops.Count == 0) continue;
                            var plot = new SiteShape();
                            plot.Loops.AddRange(loops);
                            var inputs = new SiteInput { Plot = new SiteShape(zone.Shape.Loops[0]) };
                            // The hatch is passed as a hard area, so the measured Hard value is
                            // the part of the hatch inside the zone.
                            inputs.Areas.Add(new SiteArea { Shape = plot, Soft = false });   // hard only — a surface's share of its own plants is what IS
                            var hard = SiteFigures.Measure(inputs).Hard;
                            if (hard <= 0) continue;
                            double have; perItem.TryGetValue(kv.Key, out have);
                            perItem[kv.Key] = have + hard;
                        }
                        catch { }
                    }
                    var w = Wear(zone.Usages[0]);
                    // Entries are appended in order of descending area. A zone that shares its
                    // first usage with another zone adds to the same Over list.
                    foreach (var kvp in perItem.OrderByDescending(x => x.Value)) w.Over.Add(kvp);
                }
            }

            // The car parks lent their street frontages — each one's checks need the drawing's own
            // unit, so the screen segments are converted back off the shape here, once.
            try
            {
                foreach (var rec in CarParkRecord.ReadAll(db, tr))
                {
                    var ed = CarParkRelay.ReadEdits(db, tr, rec.Id);
                    // A car park needs edits with screens and a site of at least three corners, or
                    // it adds no frontage.
                    if (ed == null || ed.Screens.Count == 0 || rec.Spec == null || rec.Spec.Site.Count < 3) continue;
                    var shape = rec.Spec.Site;
                    var flags = CarParkScreens.Flags(shape, ed.Screens);
                    // The car park's own unit wins, and the drawing's unit is used only when the
                    // record gives none.
                    var k = rec.MmPerUnit > 0 ? rec.MmPerUnit : mmPerU;
                    var f = new global::LandscapeSuite.Core.SiteUse.CheckFrontage { Name = rec.Name ?? "", Handle = rec.FrameHandle ?? "" };
                    for (var i = 0; i < shape.Count; i++)
                    {
                        // Edge i runs from corner i to corner i+1, wrapping to corner 0. Flags
                        // beyond the flag array count as unflagged.
                        if (i >= flags.Length || !flags[i]) continue;
                        var a = shape[i]; var b = shape[(i + 1) % shape.Count];
                        f.Segments.Add(new[] { new LandscapeSuite.Core.Lay.LayPt(a.X / k, a.Y / k), new LandscapeSuite.Core.Lay.LayPt(b.X / k, b.Y / k) });
                    }
                    f.Throat = (ed.Cross ?? new List<LandscapeSuite.Core.Lay.LayPt>()).Select(q => new LandscapeSuite.Core.Lay.LayPt(q.X / k, q.Y / k)).ToList();
                    // A profile without a screen setback reads as depth 0 instead of failing the
                    // whole frontage.
                    double depth = 0; try { depth = rec.Profile()["screen_setback"]; } catch { depth = 0; }
                    f.Depth = depth / k;
                    // A frontage with no flagged edge is not added.
                    if (f.Segments.Count > 0) read.Facts.Frontages.Add(f);
                }
            }
            catch (System.Exception ex) { Fault.Note("SiteUseFacts — the car parks' street frontages", ex); }

            // The checker's own marks — an entrance, a bus stop, a drop-off — read in their own
            // units, so the spacing and the distances against them are as they appear.
            try { read.Facts.Markers = MarkerCommand.Read(db, tr, mmPerU); }
            catch (System.Exception ex) { Fault.Note("SiteUseFacts — the markers", ex); }

            // The walks are measured only where a walk RULE can invoke them — the rest stop, or a gate
            // or a stop marked. A tool that neither parks fixtures nor marks a gate need do none of
            // these, which keeps every other tool's pass the quick one it was.
            if (walk && (read.Facts.Pieces.Any(p => Wears(p.Usages, global::LandscapeSuite.Core.SiteUse.SiteUseChecks.Ids.RestStop))
                || read.Facts.Markers.Any(m => m.UsageId == MarkerKinds.Entrance || m.UsageId == MarkerKinds.BusStop || m.UsageId == MarkerKinds.DropOff)))
            {
                try
                {
                    // The drawing's ramps and steps, read by their own word so the steepness and
                    // width checks measure the real thing rather than its colour.
                    var access = new System.Collections.Generic.Dictionary<string, AccessRecord>(StringComparer.Ordinal);
                    try
                    {
                        foreach (var rec in LandscapeSuite.Drawing.Access.AccessDraw.ReadAll(db, tr))
                            if (rec != null && !string.IsNullOrEmpty(rec.Id)) access[rec.Id] = rec;
                    }
                    catch (System.Exception ex) { Fault.Note("SiteUseFacts — the ramps and steps were not read", ex); }

                    // The resolved routes and the ramp and step records all come from this same
                    // transaction, so they match the pieces read above.
                    var rs = LandscapeSuite.Drawing.Access.RouteRead.Read(db, tr, mmPerU, LandscapeSuite.Drawing.Access.RouteRead.Items(), access);
                    WalkChecks.Measure(read.Facts, rs, PathUsages, SiteUseRules.Resolve().WalkClearMm);   // the working zones' own surfaces, served or not
                }
                catch (System.Exception ex)
                {
                    Fault.Note("SiteUseFacts — the walks", ex);
                    // The failure is also written into the facts, so a walk rule shows why it has
                    // nothing to report instead of passing silently.
                    read.Facts.WalkSaid.Add("The walks were not measured: " + ex.Message + ".");
                }
            }

            return read;
        }

        // What a play piece's two checks are measured from, read ONCE — its construction's fall
        // and impact depths, and the outline its parts go down into. A piece whose size carries no
        // construction keeps no facts.
        static void PlayFacts(CheckPiece p, BlockReference br, string itemId, Dictionary<string, List<BlockSize>> sizes)
        {
            try
            {
                List<BlockSize> ss;
                if (!sizes.TryGetValue(itemId ?? "", out ss)) { ss = Db.GetBlockSizes(itemId) ?? new List<BlockSize>(); sizes[itemId ?? ""] = ss; }
                var vk = ""; try { vk = CountEngine.VariantKey(CountEngine.PlacementTags(br)) ?? ""; } catch { vk = ""; }
                bool wild;
                var sz = FurnitureList.SizeOfPlacement(ss, vk, out wild);
                if (sz == null || string.IsNullOrEmpty(sz.Construction)) return;
                double fall, impact;
                FurnBill.PlayOf(LandscapeSuite.Core.Parts.Construction.Parse(sz.Construction), out fall, out impact);
                p.FallMm = fall; p.ImpactMm = impact;                // the construction's own depth
                // The outline its parts go down into.
                var outline = FurnPlazaAct.WorldOutline(FurnPlazaAct.LocalOutline(FurnitureShapes.ReadSpec(sz)), br);
                if (outline.Count >= 3) p.Footprint = outline;
            }
            catch (System.Exception ex) { Fault.Note("SiteUseFacts — a play piece's parts were not read", ex); }
        }

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
