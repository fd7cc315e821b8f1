using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Placing;
using static LandscapeSuite.Core.PlantBeds;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The plant-bed side's view of the drawing — Core's pieces stay free of
    /// the DWG types, so every read of a hatch as a bed goes through here.
    ///
    /// The drawing's size question — square feet against square metres —
    /// is answered here: <see cref="MetresPerUnit"/> is the one place the
    /// drawing's unit conversion is asked. Where the drawing reports no unit
    /// at all the conversion is 1 and the metre area keeps the DWG number's
    /// own unit squared.
    /// </summary>
    public static class PlantBedRead
    {
        /// <summary>The crown's rows per (hatch handle, area, crown), cached
        /// so repeated reads skip the loop layout; guarded by
        /// <see cref="_gate"/>. A failed layout is cached as -1.</summary>
        private static readonly Dictionary<string, int> _touch
            = new Dictionary<string, int>(StringComparer.Ordinal);
        private static readonly object _gate = new object();

        /// <summary>How many metres one drawing unit is; 1 when the drawing
        /// says nothing or the lookup fails.</summary>
        public static double MetresPerUnit(Database db)
        {
            if (db == null) return 1;
            double mpu;
            try
            {
                // The negated test also turns a NaN factor into 1, as a plain mpu <= 0 would not.
                if (!PlantDensity.ProjectMetersPerUnit(db, out mpu) || !(mpu > 0)) mpu = 1;
            }
            catch { mpu = 1; }
            return mpu;
        }

        /// <summary>A hatch's bed dimensions: area in square metres, and the
        /// crown's rows where the item has a touching crown
        /// (TouchingCrown > 0) and the rows lay out in the loops as drawn.
        /// null when there is no hatch.</summary>
        public static Bed Of(Hatch h, Transaction tr, string itemId, double rawArea)
        {
            if (h == null) return null;
            return Of(h, tr, itemId, rawArea, MetresPerUnit(h.Database));
        }

        /// <summary>As <see cref="Of(Hatch, Transaction, string, double)"/>,
        /// the drawing's metres per unit already asked. null for a
        /// non-positive area; a non-positive factor counts as 1. The crown
        /// is left unset when no rows lay out.</summary>
        public static Bed Of(Hatch h, Transaction tr, string itemId, double rawArea, double mpu)
        {
            if (h == null || !(rawArea > 0)) return null;
            // The negated test also catches NaN, so area never comes out NaN from the factor.
            if (!(mpu > 0)) mpu = 1;
            // Area scales by the square of the factor: 100 square feet at 0.3048 m per unit gives
            // 100 × 0.0929 ≈ 9.29 m².
            Bed b = new Bed { M2 = rawArea * mpu * mpu };
            double crownM = 0;
            // An item whose facts cannot be read counts as having no touching crown.
            try { crownM = PlantBeds.FactsOf(itemId).TouchingCrown; }
            catch { crownM = 0; }
            if (crownM > 0)
            {
                int rows = TouchRows(h, rawArea, crownM, mpu);
                // Only a non-negative row count sets both crown and rows; on -1 the bed keeps its
                // area with the crown unset.
                if (rows >= 0) { b.Crown = crownM; b.Touch = rows; }
            }
            return b;
        }

        /// <summary>A bed located by its hatch's handle text (hexadecimal);
        /// itemId comes back too. null when the handle does not resolve to a
        /// live hatch bed or the read fails.</summary>
        public static Bed OfHandle(Database db, string handle, out string itemId)
        {
            itemId = null;
            if (db == null || string.IsNullOrEmpty(handle)) return null;
            try
            {
                // Non-hexadecimal text or an overflowing handle throws here and lands in the catch
                // as null.
                ObjectId id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0);
                // An erased or unresolved handle yields no bed rather than a read of a dead
                // object.
                if (id.IsNull || id.IsErased) return null;
                using (OpenCloseTransaction oc = db.TransactionManager.StartOpenCloseTransaction())
                {
                    Bed b = OfHatch(oc.GetObject(id, OpenMode.ForRead) as Hatch, oc, out itemId);
                    oc.Commit();
                    return b;
                }
            }
            catch { return null; }
        }

        /// <summary>A hatch's bed, read through its item key and its area.
        /// null when the hatch is erased or carries no item key.</summary>
        public static Bed OfHatch(Hatch h, Transaction tr, out string itemId)
        {
            itemId = null;
            if (h == null || h.IsErased) return null;
            itemId = CountEngine.ItemKeyFromXData(h);
            if (itemId == null) return null;
            return Of(h, tr, itemId, CountEngine.HatchArea(h, tr));
        }

        /// <summary>The count over a placed hatch; an empty count when the
        /// hatch is no bed.</summary>
        public static Count CountOf(Hatch h, Transaction tr)
        {
            string itemId;
            Bed b = OfHatch(h, tr, out itemId);
            return b == null ? new Count() : PlantBeds.ForBed(itemId, b);
        }

        /// <summary>The crown's rows for this hatch, or -1 when they do not
        /// lay out. A defect in hatch data must not take the count down, so
        /// failures are noted and come back as -1.</summary>
        static int TouchRows(Hatch h, double rawArea, double crownM, double mpu)
        {
            // The round-trip 'R' format keeps the numbers in the key exact.
            string key;
            try
            {
                // The key holds handle, raw area and crown but not the factor, so a changed
                // drawing unit for the same hatch reuses the rows laid out under the old one.
                key = string.Concat(h.Handle.ToString(), "|",
                    rawArea.ToString("R", CultureInfo.InvariantCulture), "|",
                    crownM.ToString("R", CultureInfo.InvariantCulture));
            }
            catch { key = null; }
            // With no key the layout still runs but is neither looked up nor stored.
            if (key != null)
            {
                lock (_gate)
                {
                    int hit;
                    // A cached -1 is returned as well, so a bed that failed to lay out is not
                    // tried again until the cache is cleared.
                    if (_touch.TryGetValue(key, out hit)) return hit;
                }
            }
            int rows = -1;
            try
            {
                List<HatchPlacer.LoopCopy> loops;
                if (HatchPlacer.ExtractLoops(h, out loops))
                {
                    List<List<LayPt>> polys = new List<List<LayPt>>();
                    foreach (HatchPlacer.LoopCopy lp in loops)
                    {
                        List<LayPt> w = BedConvert.Walk(lp.Pts, lp.Bulges);
                        // Fewer than three walked points encloses no area, so such a loop is left
                        // out of the nesting.
                        if (w.Count >= 3) polys.Add(w);
                    }
                    // loops are sorted into outers and holes by nesting
                    FillArea fa = BedConvert.ByNesting(polys);
                    // Without an outer loop there is nothing to fill and rows stays -1.
                    if (fa.Outers.Count > 0)
                        rows = PlantBeds.TouchRows(fa, crownM / mpu, PlantBeds.FrameOf(fa, 0));
                }
            }
            catch (Exception ex)
            {
                Fault.Note("PlantBedRead — a touching bed's rows were not laid out", ex);
                rows = -1;
            }
            if (key != null)
            {
                lock (_gate)
                {
                    // Clearing everything past 20000 entries drops hits for live beds too; they
                    // are simply laid out again on their next read.
                    if (_touch.Count > 20000) _touch.Clear(); // keeps the cache bounded
                    // Written outside the first lock, so two threads missing the same key may both
                    // lay out; the later write wins with the same value.
                    _touch[key] = rows;
                }
            }
            return rows;
        }
    }
}
