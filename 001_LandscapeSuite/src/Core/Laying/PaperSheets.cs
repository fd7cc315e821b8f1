using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// One Layout viewport frame: its paper size, its patch of model in
    /// paper mm around (0, 0), its scale, its tab, its Layout name and its
    /// media.
    /// </summary>
    public sealed class SheetView
    {
        public double PaperW, PaperH;

        // Paper mm around (0, 0).
        public IList<Core.Lay.LayPt> Model;
        public double Den;  // 0 = no custom scale

        // The tab's own number.
        public int Tab;

        // The NAME says which sheet, and the MEDIA says what it is drawn on.
        public string Layout = "";
        public string Media = "";
    }

    public static class PaperSheets
    {
        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        // How far a paper's sides may be off a known size, in mm, and
        // still be named by it.
        private const double TolPaperWord = 3;

        /// <summary>
        /// Which viewport a point falls within - the lowest Tab when two
        /// frames overlap. <paramref name="p"/> and every
        /// <see cref="SheetView.Model"/> polygon are in paper mm around
        /// model (0, 0).
        /// </summary>
        public static SheetView Find(IList<SheetView> views, Core.Lay.LayPt p)
        {
            if (views == null) return null;
            SheetView hit = null;
            foreach (var v in views)
            {
                if (v == null || v.Model == null || v.Model.Count < 3) continue;
                if (!Core.Lay.LayMath.Inside(v.Model, p)) continue;
                // Overlaps resolve to the lowest Tab whatever order the views come in; an equal
                // Tab keeps the first.
                if (hit == null || v.Tab < hit.Tab) hit = v;
            }
            return hit;
        }

        // The papers known by size, in mm, short side first.
        private static readonly KeyValuePair<string, double[]>[] Known =
        {
            new KeyValuePair<string, double[]>("A0", new double[]{ 841, 1189 }),
            new KeyValuePair<string, double[]>("A1", new double[]{ 594,  841 }),
            new KeyValuePair<string, double[]>("A2", new double[]{ 420,  594 }),
            new KeyValuePair<string, double[]>("A3", new double[]{ 297,  420 }),
            new KeyValuePair<string, double[]>("A4", new double[]{ 210,  297 }),
            new KeyValuePair<string, double[]>("B1", new double[]{ 707, 1000 }),
            new KeyValuePair<string, double[]>("ANSI A", new double[]{ 215.9, 279.4 }),
            new KeyValuePair<string, double[]>("ANSI B", new double[]{ 279.4, 431.8 }),
            new KeyValuePair<string, double[]>("ANSI C", new double[]{ 431.8, 558.8 }),
            new KeyValuePair<string, double[]>("ANSI D", new double[]{ 558.8, 863.6 }),
            new KeyValuePair<string, double[]>("ANSI E", new double[]{ 863.6, 1117.6 }),
            // Architecture's own measure is inches, not millimetres: 24 :
            // 36 in IS 609.6 x 914.4 mm.
            new KeyValuePair<string, double[]>("ARCH D", new double[]{ 609.6, 914.4 }),
        };

        public static string PaperName(string media, double wMm, double hMm)
        {
            // Underscores become spaces so "ANSI_B" reads like "ANSI B".
            string m = (media ?? "").Replace('_', ' ');
            // A name with its number attached - "A4-210x297mm" - is the paper's own, and better
            // than anything measured from its size.
            var named = Regex.Match(m, @"(?<![A-Za-z0-9])([AB][0-4])(?![0-9])");
            // The lookarounds keep a letter or digit before, or a digit after, from matching:
            // "A4-210x297mm" gives A4, "A10" and "BA4" give nothing here.
            if (named.Success) return named.Groups[1].Value.ToUpperInvariant();
            var ansi = Regex.Match(m, @"ANSI\s*([A-E])(?![a-z])", RegexOptions.IgnoreCase);
            if (ansi.Success) return "ANSI " + ansi.Groups[1].Value.ToUpperInvariant();
            var arch = Regex.Match(m, @"ARCH\s*([A-E]1?)(?![a-z])", RegexOptions.IgnoreCase);
            if (arch.Success) return "ARCH " + arch.Groups[1].Value.ToUpperInvariant();

            // Compare shorter side against shorter, long against long - a
            // landscape Layout is the same paper as its portrait twin.
            double lo = Math.Min(wMm, hMm), hi = Math.Max(wMm, hMm);
            foreach (var k in Known)
                if (Math.Abs(lo - k.Value[0]) <= TolPaperWord && Math.Abs(hi - k.Value[1]) <= TolPaperWord)
                    return k.Key;
            // An unnamed size prints long side first, rounded to whole mm: 500 x 700 gives "700 ×
            // 500"; a zero or negative side gives "".
            return lo > 0 ? hi.ToString("0", Inv) + " × " + lo.ToString("0", Inv) : "";
        }

        /// <summary>"Layout (A1)", or the Layout alone where the paper has no name.</summary>
        public static string Words(SheetView v)
        {
            if (v == null) return "No Sheet Yet";
            string paper = PaperName(v.Media, v.PaperW, v.PaperH);
            return string.IsNullOrEmpty(paper)
                ? v.Layout
                : v.Layout + " (" + paper + ")";
        }

        /// <summary>
        /// Where a Layout's patch lies in MODEL: the four corners of the
        /// paper at <paramref name="customScale"/> around
        /// <paramref name="viewCentreDcs"/>, turned by
        /// <paramref name="twistRad"/> backwards and moved to
        /// <paramref name="target"/>. Four corners rather than a box, so a
        /// turned view is not read bigger than it is.
        /// </summary>
        public static List<Core.Lay.LayPt> ModelPatch(Core.Lay.LayPt viewCentreDcs,
                                                        Core.Lay.LayPt target,
                                                        double paperW, double paperH,
                                                        double customScale, double twistRad)
        {
            var ring = new List<Core.Lay.LayPt>();
            // A zero, negative or NaN scale gives an empty ring, never a division by it.
            if (!(customScale > 0)) return ring;
            // Half the paper in model units: an 841 mm side at scale 0.01 spans 84100 units, so
            // 42050 each way.
            double hw = paperW / customScale / 2, hh = paperH / customScale / 2;

            // The view's twist, undone.
            double c = Math.Cos(-twistRad), s = Math.Sin(-twistRad);

            foreach (var dcs in new[]{ new Core.Lay.LayPt(-hw, -hh), new Core.Lay.LayPt(hw, -hh),
                                       new Core.Lay.LayPt(hw, hh), new Core.Lay.LayPt(-hw, hh) })
            {
                // Corners are offset from the view centre before the turn, so the patch turns
                // around the model origin and then is moved to target.
                double px = viewCentreDcs.X + dcs.X, py = viewCentreDcs.Y + dcs.Y;
                ring.Add(new Core.Lay.LayPt(target.X + px * c - py * s,
                                            target.Y + px * s + py * c));
            }
            return ring;
        }
    }
}
