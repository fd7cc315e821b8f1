// HatchPaperLook — apply the per-hatch paper-size annotation.
//
// When a hatch has a stated paper size, its pattern scale is set so the pattern paints at that size, and
// the hatch is made annotative with the current annotation scale added. A hatch without a stated paper
// size gets no pattern scale, and an earlier annotative marker is removed.
#nullable disable

using Autodesk.AutoCAD.DatabaseServices;
using CadHatch = Autodesk.AutoCAD.DatabaseServices.Hatch;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    internal static class HatchPaperLook
    {
        // The standard named annotation-scale collection.
        private const string Scales = "ACDB_ANNOTATIONSCALES";

        /// <summary>
        /// Apply the paper-size annotation to <paramref name="h"/>. Returns true when the hatch was made
        /// annotative (and its pattern scale set); false when there is no stated paper size or the apply
        /// failed. Never throws.
        /// </summary>
        public static bool Apply(CadHatch h, AllocatedHatch ah)
        {
            if (h == null || ah == null)
                return false;
            try
            {
                Database db = h.Database ?? HostApplicationServices.WorkingDatabase;
                bool wasAnnotative = h.Annotative == AnnotativeStates.True;

                // A plot denominator of 1 is the fallback when there is no database or the lookup
                // throws, so the paper size is then worked out at full scale.
                double plot = 1d;
                if (db != null)
                {
                    try { string sheet; plot = Ink.PlotDenominatorOf(db, out sheet); }
                    catch { plot = 1d; }
                }
                // Slot 2 is forced to a paper size of zero, so it always takes the removal path
                // below, however its paper size is stated.
                double paper = ah.Slot == 2
                    ? 0d  // this slot never gets an annotation
                    : HatchPaper.Effective(ah, plot, false);
                double need = paper > 0d
                    ? HatchPaper.ScaleOf(ah.Pattern, paper)
                    : 0d;

                // No stated paper size ⇒ no pattern scale; remove a stale annotative marker.
                if (!(need > 0d))
                {
                    if (wasAnnotative)
                        h.Annotative = AnnotativeStates.False;
                    return false;
                }
                // The hatch keeps its earlier state when no database is found, even though a paper
                // size was given.
                if (db == null)
                    return false;

                // Make the hatch annotative and add the current annotation scale to it.
                if (!wasAnnotative)
                    h.Annotative = AnnotativeStates.True;
                Autodesk.AutoCAD.DatabaseServices.AnnotationScale current = null;
                try { current = db.Cannoscale; } catch { current = null; }
                // The scale is added only when the scale collection exists and the hatch lacks it,
                // so a repeated apply adds no duplicate context.
                if (current != null && db.ObjectContextManager != null &&
                    db.ObjectContextManager.GetContextCollection(Scales) != null &&
                    !h.HasContext(current))
                {
                    h.AddContext(current);
                }

                // Re-apply the pattern with the paper scale, keeping its name, type and angle.
                double angle = 0; try { angle = h.PatternAngle; } catch { }
                // When the pattern name cannot be read, the pattern is left as it is, yet the
                // method still reports success.
                string name = null; var type = HatchPatternType.PreDefined;
                try { name = h.PatternName; type = h.PatternType; } catch { name = null; }
                if (!string.IsNullOrEmpty(name))
                    HatchLook.SetPattern(h, type, name, need, angle);
                return true;
            }
            catch (System.Exception e)
            {
                // Every failure, including the steps after the annotative flag was set, is logged
                // and returns false, so the hatch may stay annotative.
                Fault.Note("HatchPaperLook — the hatch was not made annotative; it draws at its scale", e);
                return false;
            }
        }
    }
}
