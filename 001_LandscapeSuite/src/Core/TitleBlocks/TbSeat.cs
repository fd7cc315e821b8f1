using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.TitleBlocks
{
    /// <summary>What the sitting means, measured: Arial's own widths as one table,
    /// used to test whether a box's words fit.</summary>
    public static class TbSeat
    {
        /// <summary>
        /// Line centres sit 1.6 heights apart, so two lines at 2.5 mm need 2.5 + 4 = 6.5 mm.
        /// </summary>
        public const double Pitch = 1.6;              // a Lines ▸ Spacing of exactly 1.6

        // Arial advances as fractions of an em.
        static readonly Dictionary<char, double> Em = BuildEm();
        static Dictionary<char, double> BuildEm()
        {
            var a = new Dictionary<char, double>();
            var upper = new double[] { 0.667, 0.667, 0.722, 0.722, 0.667, 0.611, 0.778, 0.722, 0.278, 0.500,
                0.667, 0.556, 0.833, 0.722, 0.778, 0.667, 0.778, 0.722, 0.667, 0.611, 0.722, 0.667, 0.944, 0.667,
                0.667, 0.611 };
            var lower = new double[] { 0.556, 0.556, 0.500, 0.556, 0.556, 0.278, 0.556, 0.556, 0.222, 0.222,
                0.500, 0.222, 0.833, 0.556, 0.556, 0.556, 0.556, 0.333, 0.500, 0.278, 0.556, 0.500, 0.722, 0.500,
                0.500, 0.500 };
            for (int i = 0; i < 26; i++) { a["ABCDEFGHIJKLMNOPQRSTUVWXYZ"[i]] = upper[i]; a["abcdefghijklmnopqrstuvwxyz"[i]] = lower[i]; }
            for (char d = '0'; d <= '9'; d++) a[d] = 0.556;
            foreach (var c in " .,:;'!|") a[c] = 0.278;
            foreach (var c in "-()[]/") a[c] = 0.333;
            a['·'] = 0.278; a['&'] = 0.667; a['+'] = 0.584; a['×'] = 0.584; a['°'] = 0.400; a['"'] = 0.355;
            return a;
        }

        public static double ArialMm(string text, double heightMm)
        {
            double em = 0;
            foreach (var c in text ?? "")
                em += Em.TryGetValue(c, out double w) ? w : 0.556;
            // Dividing by 0.716 treats the text height as the capital height, not the em: 10
            // digits at 2.5 mm give 5.56 × 2.5 / 0.716 ≈ 19.4 mm.
            return em * heightMm / 0.716;
        }

        /// <summary>Place the text in the box and return what it would cover, whether it
        /// fits, and why not.</summary>
        // The sitting is four distances, left/right/top/bottom, and the attachment point
        // picks which edges the text is measured from.
        public static TbSeated Place(double x, double y, double w, double h,
            TbSit sit, string text, double height, Func<string, double, double> widthMm = null)
        {
            sit = sit ?? new TbSit();
            var measure = widthMm ?? ArialMm;
            var wf = sit.Width > 0 ? sit.Width : 1;
            // The width factor scales every measurement, including those made while wrapping and
            // shrinking.
            Func<string, double, double> wid = (s, ht) => measure(s, ht) * wf;

            // Attach is 1..9, one more than the clamped alignment.
            var r = new TbSeated { Attach = Math.Max(0, Math.Min(8, sit.Align)) + 1 };
            string s0 = (text ?? "").Trim();
            if (sit.Caps) s0 = s0.ToUpperInvariant();
            // A positive height passed in overrides the box's own height.
            double hh = height > 0 ? height : sit.Height;
            double roomW = w - sit.L - sit.R, room = h - sit.T - sit.B;      // what's left inside the box's own edges
            r.Room = roomW; r.Height = hh;
            var lines = new List<string> { s0 };
            // With no room, the text is anchored unwrapped and the fit checks are skipped.
            if (roomW <= 0 || room <= 0)
            { r.Fits = false; r.Why = "the distance from the edge leaves no room"; r.Lines = lines;
              Anchor(r, x, y, w, h, sit, hh); return r; }

            // The 1e-6 tolerance lets text exactly as wide as the room count as fitting.
            var two = wid(s0, hh) > roomW + 1e-6;                            // too wide for one line?
            if (two)
            {
                var wrapped = Wrap(s0, hh, roomW, wid);
                r.Needs = wrapped.Count;
                switch (sit.Past)
                {
                    case TbSit.PastTwo:
                        lines = wrapped;
                        // Three or more lines fail but are still returned, so the caller can show
                        // them.
                        if (wrapped.Count > 2) { r.Fits = false; r.Why = "needs " + wrapped.Count + " lines at " + TbFace.Num(hh, "0.#") + " mm"; }
                        else if (wrapped.Any(l => wid(l, hh) > roomW + 1e-6)) { r.Fits = false; r.Why = "one word is wider than the box"; }
                        break;
                    case TbSit.PastSmaller:
                        double small = 0;                                       // step down the ladder until one fits
                        // Only ladder steps below the current height are tried, largest first; the
                        // result stays one line.
                        foreach (var step in TbSit.Ladder.Where(l => l < hh - 1e-6).OrderByDescending(l => l))
                            if (wid(s0, step) <= roomW + 1e-6) { small = step; break; }
                        if (small > 0) hh = small;
                        else { r.Fits = false; r.Why = "past its width even at " + TbFace.Num(TbSit.Ladder[0], "0.#") + " mm"; hh = TbSit.Ladder[0]; }
                        break;
                    default:                                                    // Stop The Issue: says what does not fit, changes nothing
                        r.Fits = false; r.Why = "past its width: it stops the issue"; break;
                }
            }
            r.Height = hh; r.Lines = lines;
            double need = hh + Pitch * hh * (lines.Count - 1);
            // A width failure already set stays the reason; the height test only adds one when
            // everything else fitted.
            if (r.Fits && need > room + 1e-6) { r.Fits = false; r.Why = "taller than its box"; }
            r.Used = lines.Count == 0 ? 0 : lines.Max(l => wid(l, hh));
            Anchor(r, x, y, w, h, sit, hh);
            return r;
        }

        public static TbSeated Place(TbTaught box, string text, double height = 0,
            Func<string, double, double> widthMm = null)
            => Place(box.X, box.Y, box.W, box.H, box.Sit, text, height, widthMm);

        // Where each line's centre lands, and the attachment point itself.
        private static void Anchor(TbSeated r, double x, double y, double w, double h,
            TbSit sit, double hh)
        {
            int a = r.Attach - 1, col = a % 3, row = a / 3;
            double room = w - sit.L - sit.R, rows = h - sit.T - sit.B;
            r.X = col == 0 ? x + sit.L : col == 1 ? x + sit.L + room / 2 : x + w - sit.R;
            r.Y = row == 0 ? y + sit.T : row == 1 ? y + sit.T + rows / 2 : y + h - sit.B;
            int n = Math.Max(1, r.Lines.Count);
            double block = hh + Pitch * hh * (n - 1);
            // The text is stacked from the attachment row, so centred text is spread evenly above
            // and below the middle.
            double top = row == 0 ? y + sit.T : row == 1 ? y + sit.T + (rows - block) / 2 : y + h - sit.B - block;
            r.LineX.Clear(); r.LineY.Clear();
            for (int i = 0; i < n; i++)
            { r.LineX.Add(r.X); r.LineY.Add(top + i * Pitch * hh + hh / 2); }   // 1.6 × hh apart
        }

        /// <summary>Break at spaces so each line fits (measured through the caller's
        /// width function, scale folded in).</summary>
        public static List<string> Wrap(string words, double hh, double room, Func<string, double, double> wid)
        {
            var lines = new List<string>();
            string cur = "";
            foreach (var word in (words ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string t = cur.Length == 0 ? word : cur + " " + word;
                // A single word longer than the room still takes a line of its own; Place reports
                // it.
                if (cur.Length > 0 && wid(t, hh) > room + 1e-6) { lines.Add(cur); cur = word; }
                else cur = t;
            }
            if (cur.Length > 0) lines.Add(cur);
            // Empty or blank input gives one empty line, never an empty list.
            if (lines.Count == 0) lines.Add("");
            return lines;
        }
    }

    /// <summary>The result of one sitting: this box's words, at its size, against the
    /// box's own measurements.</summary>
    public sealed class TbSeated
    {
        public List<string> Lines = new List<string>();
        public List<double> LineX = new List<double>();            // where each line's centre lands, paper mm
        public List<double> LineY = new List<double>();
        public double X, Y, Height;                                // the attachment point, and the size it came to
        public int Attach;
        public double Used;                                // how wide the longest line is, mm
        public double Room;                                 // the width left inside the edges, mm
        public bool Fits = true;
        public string Why = "";
        /// <summary>
        /// For two-line text this may exceed the lines kept; with a smaller height it is the count
        /// at the original height.
        /// </summary>
        public int Needs = 1;                              // how many lines this wants, whether or not they fit
    }
}
