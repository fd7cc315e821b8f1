using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Walkways;
using LandscapeSuite.Drawing.Access;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.Drawing.Walkways
{
    /// <summary>The joints hatch — one leg's surface whose joints fall where the plan put them.</summary>
    public static partial class WalkwayDraw
    {
        /// <summary>A hatch of one leg drawn with a pattern built from the plan's joints.
        /// Null when no pattern can be built or written, and the caller hatches the leg
        /// the plain way.</summary>
        private static Hatch JointsHatch(Database db, Transaction tr, BlockTableRecord owner,
            List<LayPt> outline, List<double> bulges, List<LayPt[]> joints, double mmPerU, double z)
        {
            Hatch h = null;
            try
            {
                // The joints are already in plan mm, and the families are built from the origin at
                // (0,0), which matches the hatch Origin set below.
                List<PatFamily> fams = BandPattern.Families(joints, new LayPt(0, 0));
                if (fams.Count == 0) return null;
                // The pattern is named by its own text, so a definition is never written over.
                string key = BandPattern.Name(fams);
                // A pattern that cannot be written gives null, so the leg falls back to the plain
                // hatch.
                if (!PatternCache.Band(key, BandPattern.Text(key, fams))) return null;
                // On the paving layer.
                h = CarParkDraw.Fresh(db, tr, owner, Pave, z);
                using (LayHatch.OcsUcs(db, new[] { 0.0, 0.0, 1 }))
                {
                    // The scale is set both before and after SetHatchPattern, because setting the
                    // pattern can reset it.
                    h.PatternScale = 1.0 / mmPerU;
                    h.SetHatchPattern(HatchPatternType.CustomDefined, key);
                    h.PatternScale = 1.0 / mmPerU;
                    h.PatternAngle = 0;
                    h.Origin = new Point2d(0, 0);
                    // A boundary that fails is erased straight away, so no hatch without a
                    // boundary is left in the owner.
                    if (!CarParkDraw.Loop(h, outline, mmPerU, bulges)) { h.Erase(); return null; }
                    try { h.EvaluateHatch(true); }
                    catch (System.Exception ex) { Fault.Note("WalkwayDraw — a curve's units did not evaluate", ex); }
                }
                return h;
            }
            catch (System.Exception ex)
            {
                Fault.Note("WalkwayDraw — a curve was not laid at true size (drawn as its hatch)", ex);
                // Any hatch that was half made is erased, so it is not counted by mistake.
                try { if (h != null && !h.IsErased) h.Erase(); } catch { }
                return null;
            }
        }

    }
}
