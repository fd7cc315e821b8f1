using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The drawing-level findings for the annotation standard: "your drawing's styles differ
    /// from the office's". No geometry and no CAD type lives here; the hosts that hold a drawing
    /// read its styles and hand the reads in.
    /// </summary>
    public static class AnnoHealth
    {
        /// <summary>Row key for the drawing-level finding.</summary>
        public const string Key = "layers:anno";

        /// <summary>The decision key Light lights one drawing's off-standard annotation with, plus its path.</summary>
        public const string ShowDoor = "layers:annoshow:";

        /// <summary>
        /// One drawing's findings against the standard — null when its styles hold the standard
        /// (no missing style, no fonts or heights out of the standard).
        /// </summary>
        public static Problem Row(string path, IList<string> drift)
        {
            // No path or no drift gives no finding, so a drawing that holds the standard shows no
            // row.
            if (string.IsNullOrEmpty(path) || drift == null || drift.Count == 0) return null;

            string nm;
            // A path that GetFileNameWithoutExtension rejects falls back to the whole path as the
            // shown name.
            try { nm = Path.GetFileNameWithoutExtension(path); }
            catch { nm = path; }
            int n = drift.Count;
            var row = LayerHealth.Row("layers:anno:" + path, "style", nm,
                AnnoStandard.RowWhat, AnnoStandard.RowFix, "layers:anno:" + path, path);
            // Four drift reads are named, then "+ n more"; the full list still goes into Lines
            // below.
            row.Text = nm + " · " + n + (n == 1 ? " annotation style differs" : " annotation styles differ")
                + " from the standard: " + string.Join("; ", drift.Take(4).ToArray()) + (n > 4 ? "; + " + (n - 4) + " more" : "")
                + ". " + AnnoStandard.RowFix + " writes the text, dimension, leader and table styles and the line types only — nothing moves; "
                + "one Ctrl+Z (LSANNOFIX).";
            row.Lines = drift.Select(l => new ProblemLine { Text = l }).ToList();
            // The door carries the path after ShowDoor so Light can tell which drawing to light.
            row.Door = ShowDoor + path;
            return row;
        }
    }
}
