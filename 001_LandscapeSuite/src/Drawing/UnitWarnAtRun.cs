using System;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The unit warning a run gives as it starts: when the drawing's own unit label is missing or
    /// differs from the project's, the whole line is written on the command line once per drawing,
    /// and the short words are handed back for the run's pane.
    /// </summary>
    public static class UnitWarnAtRun
    {
        public static string Say(Document doc)
        {
            string whole;
            return Say(doc, out whole);
        }

        /// <returns>The short words (null when the units agree); <paramref name="whole"/> gets the
        /// whole line (null likewise).</returns>
        public static string Say(Document doc, out string whole)
        {
            whole = null;
            if (doc == null) return null;
            string drawingUnit, projectUnit;
            try
            {
                drawingUnit = UnitLabel.Of(doc.Database);
                projectUnit = ThumbnailService.ProjectUnitName();
            }
            catch (Exception ex) { Fault.Note("UnitWarnAtRun — the units were not read", ex); return null; }
            whole = UnitWarn.Line(drawingUnit, projectUnit);
            if (whole == null) return null;
            // Only the first run in a drawing writes the line; the pane's short words stay every time.
            string key = doc.Database.Filename;
            if (string.IsNullOrEmpty(key)) key = doc.Name ?? "";
            if (UnitWarn.FirstTime(key, drawingUnit, projectUnit))
            {
                try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + whole + "\n"); }
                catch { }
            }
            return UnitWarn.Short(drawingUnit, projectUnit);
        }
    }
}
