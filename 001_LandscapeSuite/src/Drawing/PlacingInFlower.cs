using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing
{
    // The In-Flower line. The palette's bloom words, counted
    // over what the cursor stands over, and the bed's own entities, apart —
    // the same per-entity walk PlacingPlantCount makes, because counting
    // through the placer's block index would keep nothing a quoting renamed.
    internal static class PlacingInFlower
    {
        // What a piece blooms — a SET's members each count on their own,
        // so a border reads through its seeds; anything else that is in
        // the Plant rail blooms as itself. Not every member is a job:
        // a set can carry another set's plant, so each member is asked
        // whether IT is in a Plant rail — a landscape inside a
        // planting costs nothing to forget, and counting its own Plants
        // would call it a planting twice over.
        private static bool IsPlant(string itemId)
        {
            // Only the pool slot decides; "ss" is the plant pool that PlacingKinds.PoolOf gives
            // the "soft" domain. An item that could not be read has an empty pool and so never
            // counts as a plant.
            return PlacingKinds.Of(itemId)[1] == "ss";
        }

        /// <summary>
        /// Null yields an empty list. A set gives one Bloomer per plant member and stops there, so
        /// the set's own item id is never counted on top of its members.
        /// </summary>
        internal static List<Bloomer> Own(PlacingType t)
        {
            var pl = new List<Bloomer>();
            if (t == null) return pl;
            if (PlacingSets.IsSet(t))
            {
                var s = PlacingSets.Of(t);
                if (s != null) foreach (var m in s.Members.Where(x => IsPlant(x.ItemId)))
                        pl.Add(new Bloomer(m.Name, MonthsOf(m.ItemId), false));
                return pl;
            }
            // A piece with no item id blooms nothing and adds no entry.
            if (!string.IsNullOrEmpty(t.ItemId)) pl.Add(new Bloomer(t.Name, MonthsOf(t.ItemId), false));
            return pl;
        }

        private static string Who(IEnumerable<Bloomer> plants)
        {
            // Plants with no bloom months are left out of the text, though they still reach
            // InFlower.Counts. Months are taken as 1..12, so month m indexes Short[m - 1]; a month
            // outside that range would throw here.
            return string.Join("\n", plants.Where(p => p.Months.Count > 0)
                .Select(p => p.Name + (p.AlreadyThere ? " (in the bed)" : "") + ": "
                    + string.Join(", ", p.Months.OrderBy(m => m).Select(m => InFlower.Short[m - 1]).ToArray()))
                .ToArray());
        }

        internal static void Alone(WayPane panel, PlacingType t)
        {
            try
            {
                // The kinds cache is emptied first, so names and pools are read afresh on every
                // call.
                PlacingKinds.Fresh();
                var pl = Own(t);
                panel.SetInFlower(InFlower.Counts(pl), false, Who(pl));
            }
            catch (Exception ex) { Fault.Note("PlacingInFlower.Alone", ex); }
        }

        // The bed — every planting entity standing inside its outline, once
        // per id, added to the run's own (a shrub on run and one already
        // there bloom once, and are said once).
        internal static void Bed(Autodesk.AutoCAD.ApplicationServices.Document doc, WayPane panel,
            PlacingType t, List<Point2d> poly)
        {
            try
            {
                // Fresh comes before Own, because Own reads kinds through the cache that Fresh
                // empties.
                PlacingKinds.Fresh();
                var pl = Own(t);
                // Block ids already counted; ordinal comparison, so ids that differ only in case
                // count as different plants.
                var already = new HashSet<string>(StringComparer.Ordinal);
                if (t != null && PlacingSets.IsSet(t))
                {
                    var s = PlacingSets.Of(t);
                    if (s != null) foreach (var m in s.Members.Where(x => IsPlant(x.ItemId)))
                            already.Add(m.ItemId);
                }
                else if (t != null && !string.IsNullOrEmpty(t.ItemId)) already.Add(t.ItemId);
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (var id in (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId,
                                 OpenMode.ForRead))
                    {
                        try
                        {
                            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            // Only block references and hatches can carry a block id here; every
                            // other entity is passed over.
                            if (!(e is BlockReference) && !(e is Hatch)) continue;
                            string bid;
                            // A second entity with an id already counted is skipped, so each plant
                            // in the bed is listed once.
                            if (!HatchPlacer.TryReadBlockId(e, out bid) || string.IsNullOrEmpty(bid)
                                || already.Contains(bid)) continue;
                            Point3d at;
                            var br = e as BlockReference;
                            if (br != null) at = br.Position;
                            else
                            {
                                // A hatch has no insertion point, so the centre of its extents
                                // stands in for it. A hatch whose extents cannot be read is
                                // skipped.
                                Extents3d h;
                                if (!SafeExtents.TryGet(e, out h)) continue;
                                at = new Point3d((h.MinPoint.X + h.MaxPoint.X) / 2.0,
                                    (h.MinPoint.Y + h.MaxPoint.Y) / 2.0, 0.0);
                            }
                            // The position test comes first because it is cheap; IsPlant may fall
                            // through to a database read on a cache miss.
                            if (!Inside(poly, at.X, at.Y) || !IsPlant(bid)) continue;
                            // An id is marked only once it is both inside the outline and a plant,
                            // so an outside copy never hides an inside one.
                            already.Add(bid);
                            // A rename is a rename — 32 Blocks.
                            pl.Add(new Bloomer(PlacingKinds.Of(bid)[0], MonthsOf(bid), true));
                        }
                        catch { }
                    }
                    // The transaction only read, and committing it closes it without undoing
                    // anything.
                    tr.Commit();
                }
                panel.SetInFlower(InFlower.Counts(pl), true, Who(pl));
            }
            catch (Exception ex) { Fault.Note("PlacingInFlower.Bed", ex); }
        }

        /// <summary>
        /// Even-odd ray cast towards +X. Each edge whose Y span straddles y and meets the ray right
        /// of x flips the result. Example: the square (0,0),(2,0),(2,2),(0,2) and the point (1,1)
        /// cross only the right edge, so the point is inside. Fewer than three vertices always give
        /// false. Edges with equal Y never pass the straddle test, so the division never meets
        /// zero.
        /// </summary>
        internal static bool Inside(IList<Point2d> poly, double x, double y)
        {
            bool inside = false;
            int n = poly.Count, j = n - 1;
            for (int i = 0; i < n; j = i++)
            {
                var pi = poly[i];
                var pj = poly[j];
                if ((pi.Y > y) != (pj.Y > y)
                    && x < (pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X) inside = !inside;
            }
            return inside;
        }
        // The bloom months of an item's media, read where the drawing
        // gets it from.
        internal static Func<string, HashSet<int>> MonthsOf = id =>
        {
            try
            {
                Dictionary<string, string> p = Db.ItemProps(id);
                string v;
                return p != null && p.TryGetValue("bloom_months", out v)
                    ? PlantFields.Months(v) : new HashSet<int>();
            }
            catch { return new HashSet<int>(); }
        };
    }
}
