using System;
using System.Collections.Generic;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    // The spots that guide the Landscape sheets and keep a sheet to its own area: every
    // project drawing's suite furniture with its size, and which plan each size prints at.
    // Shared by the Schedule tab's Guide and the Site tab's Keep safe, so the two ask the
    // same questions of a drawing.
    internal static class SiteSpots
    {
        // why names the reason when there are no spots to use; drawings is how many
        // drawings they came from. Empty when nothing is worth asking.
        public static List<SheetSite.Spot> Read(Project p, System.Collections.Generic.IList<string> plans,
            bool liveOff, out string why, out int drawings)
        {
            why = null;
            drawings = 0;
            double unit = ThumbnailService.ProjectUnitMm();
            // Without a positive unit no spot can be scaled, so nothing is read.
            if (unit <= 0)
            {
                why = "the project has no unit yet, so its drawing cannot be laid at a scale";
                return new List<SheetSite.Spot>();
            }
            var rows = Db.GetProjectDrawings(p.Id) ?? new List<ProjectDrawing>();
            var cat = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var d in rows)
            {
                string key = DrawingPath.Key(d.Path);
                // Keys are the project's drawings; a later row with the same key replaces the
                // category, and a null category becomes empty.
                if (key != null) cat[key] = d.Category ?? "";
            }
            if (cat.Count == 0)
            {
                why = "the project has no drawing on its list yet";
                return new List<SheetSite.Spot>();
            }

            // The drawing in front counts with its live spots in place of its stored ones,
            // unless liveOff says it should not.
            string liveKey = null;
            List<DrawingCountRow> live = null;
            if (!liveOff) try { live = GuideSpots.Live(out liveKey); } catch (Exception ex)
            { Fault.Note("SheetsGuide — the drawing in front", ex); live = null; }
            string frontKey = live != null && liveKey != null ? DrawingPath.Key(liveKey) : null;
            // Live spots count only when the drawing in front is on the project's list; otherwise
            // its stored rows are used like any other.
            if (frontKey == null || !cat.ContainsKey(frontKey)) { live = null; frontKey = null; }
            var rows2 = new List<DrawingCountRow>();
            foreach (var r in Db.GetDrawingCounts(null) ?? new List<DrawingCountRow>())
            {
                string key = DrawingPath.Key(r.Path);
                // The front drawing's stored rows are skipped so its live rows are not counted
                // twice.
                if (key != null && cat.ContainsKey(key) && !string.Equals(key, frontKey, StringComparison.Ordinal))
                    rows2.Add(r);
            }
            if (live != null) rows2.AddRange(live);

            var spots = SheetSite.FromRows(rows2,
                (path, icat) =>
                {
                    // A path with no key looks up the empty key, leaving the category null when it
                    // is not listed.
                    string itemCat; cat.TryGetValue(DrawingPath.Key(path) ?? "", out itemCat);
                    return SheetSite.PlanFor(itemCat, icat, plans);
                }, unit);

            var drawn = new HashSet<string>(StringComparer.Ordinal);
            foreach (var r in rows2)
                if (!string.IsNullOrWhiteSpace(r.Handles)) drawn.Add(DrawingPath.Key(r.Path) ?? "");
            drawings = drawn.Count;
            if (spots.Count == 0) why = "no suite item is drawn in the project's drawings yet";
            return spots;
        }
    }
}
