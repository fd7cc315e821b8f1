/*
 * Reports near-miss gaps between open ends of selected curves, without changing the drawing. Run
 * prompts for a selection and a largest gap, collects both ends of each open curve, and drops ends
 * that coincide with another end. It then pairs each remaining end greedily with its nearest
 * unpaired neighbour within the limit. Each pair is logged in millimetres at its midpoint, and the
 * curves carrying pairs become the implied selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Find Gaps: the open ends of the selected linework that almost meet another end — the gaps
    /// that keep an area from closing. Each is written to the log with its size and place, and the
    /// lines that carry one are left selected. Nothing in the drawing is changed.
    /// </summary>
    public static class GapFinder
    {
        /// <summary>
        /// One end of a selected curve: the curve's id and the end point.
        /// </summary>
        private struct End
        {
            public ObjectId Id;
            public Point3d At;
        }

        public static void Run(Action<string> log)
        {
            // A null log turns every message into a no-op.
            Action<string> say = log ?? (s => { });
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { say("find gaps › open a drawing first."); return; }
            Editor ed = doc.Editor;

            // Focus moves to the drawing view before prompting; if that fails, the failure is
            // ignored.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            PromptSelectionResult sel = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\n" + Brand.LinePrefix + " Select the linework to look for gaps in (lines / arcs / polylines): ",
            });
            if (sel.Status != PromptStatus.OK) { say("find gaps › nothing selected."); return; }

            // The largest gap worth reporting: about 100 mm in the drawing's unit by default.
            double mmPerUnit = 1.0;
            // The default limit is 100 mm in drawing units: with 1000 mm per unit it offers 0.1;
            // an unreadable or non-positive scale falls back to 1.
            try { mmPerUnit = ThumbnailService.MmPerUnitOf(doc.Database); } catch { }
            if (mmPerUnit <= 0) mmPerUnit = 1.0;
            PromptDistanceOptions dopts = new PromptDistanceOptions("\n" + Brand.LinePrefix + " Largest gap to look for")
            {
                DefaultValue = 100.0 / mmPerUnit,
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false,
            };
            PromptDoubleResult dr = ed.GetDistance(dopts);
            if (dr.Status != PromptStatus.OK) { say("find gaps › cancelled."); return; }
            double most = dr.Value;
            // Ends within this distance count as the same point: a largest gap of 100 gives
            // 0.0001, and the floor of 1e-9 keeps tiny limits from reaching zero.
            double touch = Math.Max(most * 1e-6, 1e-9);

            var ends = new List<End>();
            using (UndoGroup.ReadLock(doc))
            using (Transaction tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (ObjectId id in sel.Value.GetObjectIds())
                {
                    Curve c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                    // A closed curve has no ends to leave open.
                    if (c == null || c.Closed) continue;
                    try
                    {
                        ends.Add(new End { Id = id, At = c.StartPoint });
                        ends.Add(new End { Id = id, At = c.EndPoint });
                    }
                    catch { }
                }
                tr.Commit();
            }

            // An end that meets another end is joined; the rest are open.
            var open = new List<End>();
            // Every end is compared with every other end, including the other end of its own
            // curve, so a curve whose two ends touch leaves no open end.
            for (int i = 0; i < ends.Count; i++)
            {
                bool met = false;
                for (int j = 0; j < ends.Count && !met; j++)
                    if (j != i && ends[i].At.DistanceTo(ends[j].At) <= touch) met = true;
                if (!met) open.Add(ends[i]);
            }

            // Each open end paired with the nearest other open end within reach, each pair once.
            var used = new HashSet<int>();
            var carriers = new HashSet<ObjectId>();
            int found = 0;
            // The earliest unpaired end takes its nearest unpaired partner within the limit, and
            // on a tie the first one found wins. The two ends of one curve may pair, so a nearly
            // closed outline reports its own gap.
            for (int i = 0; i < open.Count; i++)
            {
                if (used.Contains(i)) continue;
                int best = -1; double bestD = double.MaxValue;
                for (int j = 0; j < open.Count; j++)
                {
                    if (j == i || used.Contains(j)) continue;
                    double d = open[i].At.DistanceTo(open[j].At);
                    if (d <= most && d < bestD) { best = j; bestD = d; }
                }
                if (best < 0) continue;
                used.Add(i); used.Add(best);
                found++;
                carriers.Add(open[i].Id); carriers.Add(open[best].Id);
                // The midpoint is where the log places the gap; the size is turned back into
                // millimetres with mmPerUnit.
                Point3d mid = open[i].At + (open[best].At - open[i].At) * 0.5;
                say("find gaps › a gap of " + (bestD * mmPerUnit).ToString("0.#", CultureInfo.InvariantCulture) + " mm at "
                    + mid.X.ToString("0.###", CultureInfo.InvariantCulture) + ", " + mid.Y.ToString("0.###", CultureInfo.InvariantCulture));
            }
            // Open ends left unpaired appear as "with nothing near" in either summary.
            int loose = open.Count - used.Count;

            if (found == 0)
                say("find gaps › no gap up to " + (most * mmPerUnit).ToString("0.#", CultureInfo.InvariantCulture) + " mm in the "
                    + sel.Value.Count + " selected" + (loose > 0 ? " · " + loose + " open end" + (loose == 1 ? "" : "s") + " with nothing near" : "") + ".");
            else
                say("find gaps › " + found + " gap" + (found == 1 ? "" : "s") + " found; the lines carrying them are selected"
                    + (loose > 0 ? " · " + loose + " open end" + (loose == 1 ? "" : "s") + " with nothing near" : "") + ".");
            // Only the curves carrying a gap are left selected; if setting the selection fails,
            // the failure is ignored.
            try { if (carriers.Count > 0) ed.SetImpliedSelection(new List<ObjectId>(carriers).ToArray()); } catch { }
        }
    }
}
