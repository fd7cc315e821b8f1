using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Drawing.Walkways
{
    /// <summary>An edging line's own identity — the same item extended data as a hatch,
    /// written onto its own pline.</summary>
    public static partial class WalkwayDraw
    {
        /// <summary>THE EDGE LINE — the item's extended data written direct onto the
        /// pline, then the walkway's identity.</summary>
        private static void ItemIdent(Transaction tr, Database db, Polyline pl, BorderItem it,
            string wid, string role, string cp, string job)
        {
            try
            {
                HatchPlacer.EnsureRegApp(db, tr);
                string sz, pat, sys, mat;
                CountEngine.SplitVariantKey(it.VariantKey, out sz, out pat, out sys, out mat);
                string vid = null; try { vid = Data.Db.VariantIdFor(it.BlockId, it.VariantKey); } catch { }
                // The item data comes first. The walkway tag is written after it under its own
                // app, so both sets of data stay on the line.
                pl.XData = HatchPlacer.IdentityXData(it.BlockId, it.Name, sz, pat, sys, mat, 0, null, vid, null);
                pl.XData = WalkwayIdentity.XData(wid, role, cp, job);
            }
            catch (System.Exception ex)
            {
                Fault.Note("WalkwayDraw — an edging line was not given its item (it is not counted)", ex);
            }
        }
    }
}
