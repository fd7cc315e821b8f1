using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Will It Read. Names the thing that will not read once plotted — judged in millimetres on
    /// paper at the drawing's plot scale, never in project units.
    ///
    /// Hatch joints are judged by their ink share against the limit; a text height under 1.8mm
    /// on paper is set too small to read once plotted.
    /// </summary>
    public static class WillItRead
    {
        public sealed class Finding
        {
            public string Layer = "";
            public string What = "";     // joints | text
            public double Value;
            public string Words = "";    // what the pass says about this finding
        }

        /// <summary>Pure, one layer at one drawing's scale. <paramref name="den"/> is the plot
        /// scale denominator (40 for 1:40, 480 for 1:480).</summary>
        public static List<Finding> Judge(LayerFact f, double den, double inkLimit = 25)
        {
            var found = new List<Finding>();
            // A zero or negative scale, or a layer that does not plot, gives no findings rather
            // than a division by zero.
            if (f == null || den <= 0 || !f.Plot) return found;
            var pen = PenMath.PenOf(f.Weight);

            if (f.HatchGroundMm > 0)
            {
                var ink = PenMath.InkPct(f.HatchGroundMm, den, pen);
                // A NaN ink share is skipped, and the 1e-9 margin keeps a share exactly at the
                // limit from being flagged by rounding.
                if (!double.IsNaN(ink) && ink > inkLimit + 1e-9)
                    found.Add(new Finding
                    {
                        Layer = f.Name, What = "joints", Value = ink,
                        Words = f.Name + " joints " + PenMath.Pct(ink) + " % ink (" + PenMath.InkWord(ink, inkLimit) + ")",
                    });
            }
            if (f.TextGroundMm > 0)
            {
                // Ground millimetres over the denominator give paper millimetres: 60 mm of text at
                // 1:40 is 1.5 mm, under 1.8.
                var onPaper = f.TextGroundMm / den;
                if (!PenMath.TextReads(onPaper))
                    found.Add(new Finding
                    {
                        Layer = f.Name, What = "text", Value = onPaper,
                        Words = f.Name + " text " + onPaper.ToString("0.0#", CultureInfo.InvariantCulture)
                              + " mm on paper (under 1.8)",
                    });
            }
            return found;
        }

        /// <summary>Over a drawing's layers. Xref layers and look layers are not judged.</summary>
        public static List<Finding> Judge(DrawingLayers d, double inkLimit = 25)
        {
            var found = new List<Finding>();
            if (d == null) return found;
            foreach (var f in d.Layers)
                if (f != null && !f.Xref && !LayerGroups.IsLook(f.Name))
                    found.AddRange(Judge(f, d.Den, inkLimit));
            return found;
        }

        /// <summary>The problem row for the findings of one drawing. Null when nothing was
        /// found.</summary>
        public static Problem Row(DrawingLayers d, List<Finding> found)
        {
            if (d == null || found == null || found.Count == 0) return null;
            string name;
            try { name = Path.GetFileNameWithoutExtension(d.Path ?? ""); }
            catch { name = d.Path ?? ""; }
            var scale = "1:" + d.Den.ToString("0.##", CultureInfo.InvariantCulture);
            // The key carries the drawing path, so each drawing gets its own row; the count picks
            // singular or plural.
            var p = LayerHealth.Row("layers:read:" + d.Path, "setup", name,
                found.Count + (found.Count == 1 ? " thing does" : " things do") + " not read at " + scale,
                null, null, d.Path);
            p.Go = "Open Pens and Ink";
            p.Door = "layers:pens:" + d.Path;
            p.Text = name + " · " + scale + " · "
                + string.Join("; ", found.Select(x => x.Words).ToArray())
                + ". Will It Read judges each layer at this drawing's plot scale, by the limits The Standard ▸ Pens and Ink holds.";
            return p;
        }
    }
}
