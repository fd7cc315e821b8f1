using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// How the lights look: the colour of each case, the inks of the chip, the sizes of rings
    /// and brackets in screen pixels, when the screen is veiled and when marks give way to a
    /// count, and the words every chip carries. Pure: the drawing of them is Drawing.Lights'.
    /// Colours are {r, g, b}.
    /// </summary>
    public static class LightLook
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static readonly byte[] White = { 255, 255, 255 };
        public static readonly byte[] Violet = { 170, 110, 255 };
        public static readonly byte[] Blue = { 70, 160, 255 };
        public static readonly byte[] Green = { 70, 210, 110 };
        public static readonly byte[] Amber = { 255, 176, 32 };
        public static readonly byte[] Red = { 240, 64, 56 };
        public static readonly byte[] Cyan = { 64, 220, 230 };
        public static readonly byte[] Grey = { 150, 150, 150 };
        /// <summary>The dark line laid under a colour so it reads on any background.</summary>
        public static readonly byte[] Keyline = { 24, 24, 28 };
        public static readonly byte[] ChipInk = { 24, 24, 28 };
        public static readonly byte[] ChipFill = { 250, 250, 244 };
        /// <summary>The veil where the model background cannot be read: AutoCAD's dark grey.</summary>
        public static readonly byte[] VeilDefault = { 33, 40, 48 };

        /// <summary>Below this many pixels a thing cannot be read and is shown as a pin.</summary>
        public const double SmallPx = 12.0;
        /// <summary>Past this many lit things the marks give way to the count chip.</summary>
        public const int MostMarks = 400;

        /// <summary>The colour a case lights in.</summary>
        public static byte[] ColourOf(LightCase c)
        {
            switch (c)
            {
                case LightCase.HoverOthers:
                case LightCase.HoverBed:
                case LightCase.HoverTag:
                case LightCase.TagOneUntagged: return Cyan;
                case LightCase.HoverSelf: return White;
                case LightCase.HoverNotOurs: return Grey;
                case LightCase.Changed:
                case LightCase.HealedShow: return Green;
                case LightCase.SinceYouLooked: return Blue;
                case LightCase.Touching:
                case LightCase.PointsAtNothing:
                case LightCase.AsItPrints: return Red;
                case LightCase.Comment: return Violet;
                default: return Amber;       // the shows, the judged and the stale
            }
        }

        /// <summary>The index colour nearest a case's colour, for its transient ink.</summary>
        public static int AciOf(LightCase c)
        {
            return AciOf(ColourOf(c));
        }

        static int AciOf(byte[] rgb)
        {
            // The seven named index colours (7 is white), grey 8 and orange 30, by distance.
            var named = new[]
            {
                new[] { 1, 255, 0, 0 }, new[] { 2, 255, 255, 0 }, new[] { 3, 0, 255, 0 }, new[] { 4, 0, 255, 255 },
                new[] { 5, 0, 0, 255 }, new[] { 6, 255, 0, 255 }, new[] { 7, 255, 255, 255 }, new[] { 8, 128, 128, 128 },
                new[] { 30, 255, 127, 0 }
            };
            int best = 7; long bestD = long.MaxValue;
            foreach (var n in named)
            {
                long d = Sq(rgb[0] - n[1]) + Sq(rgb[1] - n[2]) + Sq(rgb[2] - n[3]);
                if (d < bestD) { bestD = d; best = n[0]; }
            }
            return best;
        }

        static long Sq(int v) { return (long)v * v; }

        /// <summary>A print mark's disc: red for a fault, grey for one muted, else amber; brighter
        /// under the cursor.</summary>
        public static byte[] PrintColour(bool red, bool grey, bool hover)
        {
            byte[] c = red ? Red : grey ? Grey : Amber;
            if (!hover) return c;
            return new[] { Lift(c[0]), Lift(c[1]), Lift(c[2]) };
        }

        static byte Lift(byte v) { return (byte)Math.Min(255, v + (255 - v) / 2); }

        /// <summary>The number's ink on a print disc.</summary>
        public static byte[] DiscInk(bool red, bool hover)
        {
            return red && !hover ? White : ChipInk;
        }

        #region Sizes

        /// <summary>Model units per screen pixel of a view.</summary>
        public static double UnitsPerPixel(double viewHeight, double screenHeightPx)
        {
            return screenHeightPx > 0 && viewHeight > 0 ? viewHeight / screenHeightPx : 0;
        }

        /// <summary>Whether a thing of this size cannot be read at this zoom.</summary>
        public static bool TooSmall(double sizeUnits, double unitsPerPixel)
        {
            if (!(unitsPerPixel > 0)) return false;
            return sizeUnits / unitsPerPixel < SmallPx;
        }

        /// <summary>A ring's radius: just outside the thing, never under 6 pixels.</summary>
        public static double RingRadius(double r, double unitsPerPixel)
        {
            double pad = 4 * unitsPerPixel;
            return Math.Max(r + pad, 6 * unitsPerPixel);
        }

        /// <summary>A ring's line width in pixels: the picked thing's is heavier.</summary>
        public static double RingWidthPx(bool self)
        {
            return self ? 2.5 : 1.5;
        }

        /// <summary>A chip's width in pixels for its words (the dot and the margins included).</summary>
        public static double ChipWidthPx(string text)
        {
            return 7 * (text ?? "").Length + 26;
        }

        /// <summary>Where a chip sits, in screen pixels from the centre: above the lit box, kept on
        /// the screen; below the box where there is no room above.</summary>
        public static double[] ChipAt(double x0, double y0, double x1, double y1, double w, double screenW, double screenH)
        {
            const double h = 19, gap = 10, margin = 8;
            double x = (x0 + x1) / 2, y = y1 + gap + h / 2;
            if (y + h / 2 > screenH / 2 - margin) y = y0 - gap - h / 2;
            double halfW = screenW / 2 - margin - w / 2, halfH = screenH / 2 - margin - h / 2;
            x = halfW > 0 ? Math.Max(-halfW, Math.Min(halfW, x)) : 0;
            y = halfH > 0 ? Math.Max(-halfH, Math.Min(halfH, y)) : 0;
            return new[] { x, y };
        }

        /// <summary>The box the brackets hug, in pixels: the thing's box grown by 6 px, never under
        /// 16 px a side.</summary>
        public static double[] BracketBox(double x0, double y0, double x1, double y1)
        {
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            double hw = Math.Max((x1 - x0) / 2 + 6, 8), hh = Math.Max((y1 - y0) / 2 + 6, 8);
            return new[] { cx - hw, cy - hh, cx + hw, cy + hh };
        }

        /// <summary>The four corner brackets of a box: each leg x, y of its three points, a quarter
        /// of the shorter side long (at most 14 px).</summary>
        public static List<double[]> BracketLegs(double[] box)
        {
            double x0 = box[0], y0 = box[1], x1 = box[2], y1 = box[3];
            double l = Math.Min(14, Math.Min(x1 - x0, y1 - y0) / 4);
            return new List<double[]>
            {
                new[] { x0, y0 + l, x0, y0, x0 + l, y0 },
                new[] { x1 - l, y0, x1, y0, x1, y0 + l },
                new[] { x1, y1 - l, x1, y1, x1 - l, y1 },
                new[] { x0 + l, y1, x0, y1, x0, y1 - l }
            };
        }

        /// <summary>The dashes along a length (pixels): each {from, to}, dash long then gap.</summary>
        public static List<double[]> Dashes(double length, double dash, double gap)
        {
            var d = new List<double[]>();
            if (!(length > 0) || !(dash > 0)) return d;
            if (gap < 0) gap = 0;
            for (double t = 0; t < length; t += dash + gap)
                d.Add(new[] { t, Math.Min(length, t + dash) });
            return d;
        }

        #endregion

        #region When

        /// <summary>Cases that dim the rest of the screen whatever they light.</summary>
        public static bool AlwaysVeiled(LightCase c)
        {
            return c == LightCase.HealthShow || c == LightCase.MissingTagsShow || c == LightCase.HealedShow;
        }

        /// <summary>Cases that never dim the screen (what follows the cursor, the comments, the
        /// print marks).</summary>
        public static bool NeverVeiled(LightCase c)
        {
            return IsHover(c) || c == LightCase.Comment || c == LightCase.AsItPrints;
        }

        static bool IsHover(LightCase c)
        {
            return c == LightCase.HoverOthers || c == LightCase.HoverSelf || c == LightCase.HoverBed
                || c == LightCase.HoverTag || c == LightCase.HoverNotOurs;
        }

        /// <summary>Whether the screen is veiled: the case asks it, or something lit is too small to
        /// find without it.</summary>
        public static bool Veiled(bool alwaysVeil, int count, bool anyTooSmall)
        {
            return alwaysVeil || (count > 0 && anyTooSmall);
        }

        /// <summary>Whether each lit thing is marked; past MostMarks the count chip says it instead.</summary>
        public static bool Marked(int count, bool anyTooSmall)
        {
            return count <= MostMarks;
        }

        /// <summary>Whether Esc puts out a case's light (not what follows the cursor, the comments or
        /// the print marks, which have their own switch).</summary>
        public static bool EscClears(LightCase c)
        {
            return !NeverVeiled(c);
        }

        /// <summary>A bed lights whole when every plant still in it is lit.</summary>
        public static bool WholeBed(int total, int lit)
        {
            return total > 0 && lit >= total;
        }

        #endregion

        #region Words

        /// <summary>MText control characters escaped, line breaks as paragraphs.</summary>
        public static string MTextSafe(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '{': sb.Append("\\{"); break;
                    case '}': sb.Append("\\}"); break;
                    case '\n': sb.Append("\\P"); break;
                    case '\r': break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        static string N(int n) { return n.ToString(Inv); }

        public static string ShowChip(string words, int n)
        {
            string w = (words ?? "").Trim();
            return w.Length == 0 ? N(n) : w + " · " + N(n);
        }

        public static string ChangedChip(int n, string item)
        {
            return string.IsNullOrEmpty(item) ? N(n) + " Changed in All" : N(n) + " Changed to " + item;
        }

        public static string TagChip(string code, int n, bool wholeBeds)
        {
            string c = string.IsNullOrEmpty(code) ? "This Tag" : code;
            return c + " · " + N(n) + (wholeBeds ? (n == 1 ? " Bed" : " Beds") : (n == 1 ? " Item" : " Items"));
        }

        public static string LikeThisChip(int n)
        {
            return N(n) + " Like This";
        }

        public static string UntaggedChip(int n)
        {
            return N(n) + " Untagged";
        }

        public static string JudgedChip(LightCase c, int n)
        {
            switch (c)
            {
                case LightCase.Touching: return N(n) + (n == 1 ? " Tag Touching" : " Tags Touching");
                case LightCase.PastLimits: return N(n) + " Past the Limits";
                case LightCase.PointsAtNothing: return StrandedChip(n);
                default: return N(n) + " to Look At";
            }
        }

        public static string StrandedChip(int n)
        {
            return N(n) + (n == 1 ? " Tag Points at Nothing" : " Tags Point at Nothing");
        }

        public static string MissingChip(int n)
        {
            return N(n) + " Missing " + (n == 1 ? "Tag" : "Tags");
        }

        /// <summary>The tag problems' chip: each problem's word with its count, most first.</summary>
        public static string TagProblemsChip(IDictionary<string, int> words, int n)
        {
            var parts = new List<string>();
            if (words != null)
                foreach (var kv in words.Where(kv => kv.Value > 0).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal))
                    parts.Add(kv.Value == 1 ? kv.Key : kv.Key + " ×" + N(kv.Value));
            return ShowChip(parts.Count == 0 ? "Tag Problems" : string.Join(" · ", parts), n);
        }

        /// <summary>A mark's word since the last look: "Came", "Went · Oak", "Moved".</summary>
        public static string SinceWord(string what, string name)
        {
            return string.IsNullOrEmpty(name) ? what ?? "" : (what ?? "") + " · " + name;
        }

        public static string SinceChip(int came, int went, int moved)
        {
            var parts = new List<string>();
            if (came > 0) parts.Add(N(came) + " Came");
            if (went > 0) parts.Add(N(went) + " Went");
            if (moved > 0) parts.Add(N(moved) + " Moved");
            return parts.Count == 0 ? "Nothing Since You Looked" : "Since You Looked · " + string.Join(" · ", parts);
        }

        #endregion
    }
}
