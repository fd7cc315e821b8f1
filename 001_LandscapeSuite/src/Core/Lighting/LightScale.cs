using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Lighting
{
    // Lights drawn for another scale: the test, its Problems row and the Redraw answer.
    public static class LightScale
    {
        public const string Producer = "sizes";
        /// <summary>
        /// The Redraw button's door word, and the prefix of each row's key.
        /// </summary>
        public const string KeyScale = "sizes:lightscale";   // the editor's one resync door word
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static string Den(double d) { return "1:" + Math.Round(d).ToString("0", Inv); }
        private static string N(int n) { return n.ToString(Inv); }
        private static string Cap(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }

        // The drawing unit in words; any other unit says its mm.
        private static string UnitWord(double mmPerUnit)
        {
            // Metres and the imperial units get looser tolerances because their values are larger
            // or fractional.
            if (Math.Abs(mmPerUnit - 1000) < 1e-6) return "metres";
            if (Math.Abs(mmPerUnit - 1) < 1e-9) return "millimetres";
            if (Math.Abs(mmPerUnit - 10) < 1e-9) return "centimetres";
            if (Math.Abs(mmPerUnit - 25.4) < 1e-6) return "inches";
            if (Math.Abs(mmPerUnit - 304.8) < 1e-6) return "feet";
            return mmPerUnit.ToString("0.###", Inv) + " mm to the unit";
        }

        // THE TEST'S ONE WORD: the stamp's own scale against the drawing now, with the change
        // in the drawing's terms. null = it fits (within rounding).
        public static string StaleWhy(LightStamp s, double denNow, double mmPerUnitNow, double markMmNow,
            double bodyWNow, double bodyDNow)
        {
            // No stamp means the light predates stamping and is always stale.
            if (s == null) return "drawn before light sizes followed the scale";
            // Tests run in order and the first difference found is the one reported; scale is
            // compared relative to its size.
            if (Math.Abs(s.Den - denNow) > 1e-6 * Math.Max(1, denNow))
                return "drawn for " + Den(s.Den) + ", the drawing is " + Den(denNow);
            if (Math.Abs(s.MmPerUnit - mmPerUnitNow) > 1e-9 * Math.Max(1, mmPerUnitNow))
                return "drawn in " + UnitWord(s.MmPerUnit) + ", the drawing is in " + UnitWord(mmPerUnitNow);
            if (Math.Abs(s.MarkMm - markMmNow) > 1e-6)
                return "its mark drawn at " + LightInk.Size(s.MarkMm) + " mm, its shelf now says " + LightInk.Size(markMmNow) + " mm";
            // Body sizes differ only when more than half a mm apart, so rounding of the stored
            // sizes never flags a light.
            if (Math.Abs(s.BodyW - bodyWNow) > 0.5 || Math.Abs(s.BodyD - bodyDNow) > 0.5)
                return "its body changed on the Code card";
            return null;
        }

        // ONE Problems row for the staleness: Redraw redraws each light for the drawing's
        // scale and rewrites its stamp; Leave It keeps them. The row's lines are its codes.
        public static Problem Row(string path, double denNow, IList<LightStale> stale)
        {
            // Null means no row, so an empty list adds nothing to Problems.
            if (stale == null || stale.Count == 0) return null;
            int n = stale.Sum(s => s.Placed);
            // The row's headline uses only the first code's reason; each line keeps its own.
            var why = Cap(stale[0].Why);
            var handles = string.Join(",", stale.SelectMany(s => s.Handles).Where(h => !string.IsNullOrEmpty(h)).ToArray());
            return new Problem
            {
                Producer = Producer, Family = "style",
                Key = "sizes:lightscale:" + path + ":" + Math.Round(denNow).ToString("0", Inv),
                Sev = Severity.Decide, Rank = 50, Icon = "≡",
                Subject = "Light Sizes Out of Date",
                What = n == 1 ? "1 light" : N(n) + " lights",
                Text = "Light Sizes Out of Date · " + (n == 1 ? "1 light" : N(n) + " lights") + " — " + why + ". Redraw draws " +
                    (stale.Count == 1 ? "its code's block" : "their codes' blocks") + " for the drawing as it stands: the marks at their size on paper, the bodies and beams true where they read; nothing moves, a light you scaled by hand keeps its scale, the count is the same, one Ctrl+Z (LSLIGHTSCALE). Leave It keeps them as drawn.",
                Fix = "Redraw", FixWord = "Redraw", FixDoor = KeyScale,
                Go = "Show", Door = "sizes:lightscaleshow:" + handles,
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File,
                Times = n,
                Lines = stale.Select(s => new ProblemLine
                {
                    Text = (s.ItemName + " " + s.Code).Trim() + " · " + N(s.Placed) + (s.Placed == 1 ? " light" : " lights"),
                    Detail = Cap(s.Why), Word = "Show",
                    Door = "sizes:lightscaleshow:" + string.Join(",", s.Handles.ToArray())
                }).ToList()
            };
        }

        // THE BUTTON'S ANSWER, in the page's own voice: what changed, and what to look at
        // if nothing did. notes words what the guards left alone.
        public static string RedrawLine(int codes, int lights, int runs, double den, List<string> notes)
        {
            string left;
            // Codes and strips both zero means nothing was redrawn, whatever the light count says.
            if (codes == 0 && runs == 0)
                left = "Every light here is already drawn for " + Den(den) + ".";
            else
            {
                var parts = new List<string>();
                if (codes > 0) parts.Add(N(codes) + (codes == 1 ? " code" : " codes") + " (" + N(lights) + (lights == 1 ? " light" : " lights") + ")");
                if (runs > 0) parts.Add(N(runs) + (runs == 1 ? " strip" : " strips"));
                left = string.Join(" and ", parts.ToArray()) + " redrawn for " + Den(den) +
                    " — nothing moved, the count is the same (Ctrl+Z puts them back).";
            }
            if (notes != null && notes.Count > 0)
                left += " Left as drawn: " + string.Join("; ", notes.ToArray()) + ".";
            return left;
        }

        // A unit word's mm to the unit, 0 when the word isn't a length.
        public static double MmPer(string unit)
        {
            switch ((unit ?? "").Trim().ToLowerInvariant())
            {
                case "mm": return 1;
                case "cm": return 10;
                case "m": return 1000;
                case "in": return 25.4;
                case "ft": return 304.8;
                default: return 0;
            }
        }

        // A throw from an unstamped code: read in the project's unit when it names one,
        // else a number up to 60 is metres and a larger one millimetres.
        public static double OldThrowToMm(double bare, string projectUnit)
        {
            if (!(bare > 0)) return 0;
            double per = MmPer(projectUnit);
            if (per > 0) return bare * per;
            // Without a named unit, 60 or less is taken as metres: 12 becomes 12000 mm, while 150
            // stays 150 mm.
            return bare <= 60 ? bare * 1000 : bare;
        }

        // The cone as its stamp word: 'deg@throwmm', 'none' when there is no beam.
        public static string ConeStampMm(double deg, double throwMm)
        {
            // Zero, negative or NaN in either value means no beam.
            if (!(deg > 0) || !(throwMm > 0)) return "none";
            return deg.ToString("0.###", Inv) + "@" + throwMm.ToString("0.###", Inv) + "mm";
        }

        // Whether a cone stamp still names this cone. A stamp without 'mm' holds its throw
        // in drawing units and is read through mmPerUnit.
        public static bool ConeSame(string stamp, double deg, double throwMm, double mmPerUnit)
        {
            if (string.IsNullOrEmpty(stamp)) return false;
            bool noCone = !(deg > 0) || !(throwMm > 0);
            if (stamp == "none") return noCone;
            if (noCone) return false;
            int at = stamp.IndexOf('@');
            if (at <= 0) return false;
            bool inMm = stamp.EndsWith("mm", StringComparison.Ordinal);
            // With 'mm' the last two characters are dropped from the throw, so "30@5000mm" gives
            // 5000.
            string tail = inMm ? stamp.Substring(at + 1, stamp.Length - at - 3) : stamp.Substring(at + 1);
            double d, t;
            if (!double.TryParse(stamp.Substring(0, at), NumberStyles.Float, Inv, out d) ||
                !double.TryParse(tail, NumberStyles.Float, Inv, out t)) return false;
            // A throw without 'mm' was in drawing units; a unit of zero or less counts as 1.
            if (!inMm) t *= mmPerUnit > 0 ? mmPerUnit : 1;
            // Angles must match within a thousandth; throws within 0.001 mm or a millionth of the
            // throw, whichever is larger.
            return Math.Abs(d - deg) < 0.001 && Math.Abs(t - throwMm) <= Math.Max(0.001, 1e-6 * throwMm);
        }
    }
}
