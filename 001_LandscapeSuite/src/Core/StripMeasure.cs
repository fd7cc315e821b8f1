/*
 * Turns linear count rows such as coping, kerbs, edging and bands into lengths. IsStripRow decides
 * which rows qualify. Measure takes a length from area divided by unit width, or from the traced
 * outline length, then adds the row's extra length. BandBilledLength passes that length through
 * BillUnits. CourseWord names a band's lay, and Write/Read store a length and lay as "length;lay".
 * The three delegates at the end do the size and unit lookups; they are replaceable, and any
 * exception inside them yields zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static class StripMeasure
    {
        public const string BandPart = "band";
        public const string Stretcher = "Stretcher Course";
        public const string Soldier = "Soldier Course";
        public const string Band = "Band";
        public const double SmallUnitMm = 200.0;
        public const double EvenTolerance = 0.15;

        /// <summary>
        /// A count key carries its part after a \x02 separator. PartOfKey and KeyWithoutPart split
        /// at the last one, so "k\x02band" gives "band" and "k".
        /// </summary>
        public static string PartSuffix(string part)
            => string.IsNullOrEmpty(part) ? "" : "\x02" + part;

        public static string PartOfKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            int i = key.LastIndexOf('\x02');
            return i < 0 ? "" : key.Substring(i + 1);
        }

        /// <summary>A count's key with its part suffix taken off.</summary>
        public static string KeyWithoutPart(string key)
        {
            if (string.IsNullOrEmpty(key)) return key ?? "";
            int i = key.LastIndexOf('\x02');
            return i < 0 ? key : key.Substring(0, i);
        }

        public static string CourseWord(
            IEnumerable<string> lays, double l, double w)
        {
            double small = Math.Min(l, w), big = Math.Max(l, w);
            // A missing size, or a near-square unit whose sides differ by at most 1% of the longer
            // one (200 by 199), can't show a course direction.
            if (!(small > 0.0) || Math.Abs(big - small) <= 0.01 * big) return Band;
            string w1 = null;
            if (lays != null)
                foreach (var lay in lays)
                {
                    string x = (lay ?? "").Trim().ToLowerInvariant();
                    if (x.Length == 0) continue;
                    // "unit" is resolved by the long side: 200 mm counts as soldier, 215 mm as
                    // stretcher.
                    if (x == "unit") x = big <= SmallUnitMm ? "soldier" : "stretcher";
                    // Blank lays are ignored. Any other word, or a mix of soldier and stretcher,
                    // falls back to Band.
                    if (x != "soldier" && x != "stretcher") return Band;
                    if (w1 == null) w1 = x;
                    else if (w1 != x) return Band;
                }
            return w1 == null ? Band : w1 == "soldier" ? Soldier : Stretcher;
        }

        public static string JoinLay(string a, string b)
        {
            if (string.IsNullOrEmpty(a)) return b ?? "";
            // Differing non-empty lays join as "mixed", and an empty side takes the other.
            return string.IsNullOrEmpty(b) || a == b ? a : "mixed";
        }

        public static double LengthFromOutline(double area, double perimeter)
        {
            // Treats the outline as a rectangle with L+W = P/2 and L·W = A and takes the larger
            // root. For P=22 and A=10: w=5.5, d=30.25−10=20.25, so L=5.5+4.5=10. When d ≤ 0 (a
            // square, or more area than the perimeter allows), P/4 is returned.
            if (!(perimeter > 0.0)) return 0.0;
            double w = perimeter / 4.0;
            double d = w * w - Math.Max(0.0, area);
            return d > 0.0 ? w + Math.Sqrt(d) : w;
        }

        public static double LoopLength(
            IList<double[]> pts, IList<double> bulges, bool closed)
        {
            if (pts == null || pts.Count < 2) return 0.0;
            double len = 0.0;
            // An open path has one segment fewer than its points. A closed one wraps back to the
            // first point.
            int n = closed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < n; i++)
            {
                double[] a = pts[i], b = pts[(i + 1) % pts.Count];
                double ch = Math.Sqrt((b[0] - a[0]) * (b[0] - a[0]) + (b[1] - a[1]) * (b[1] - a[1]));
                double bu = bulges != null && i < bulges.Count ? bulges[i] : 0.0;
                // Near-zero bulges and zero-length chords count as straight.
                if (Math.Abs(bu) < 1e-9 || ch < 1e-12) { len += ch; continue; }
                // The bulge is tan(θ/4), and arc length is chord·θ/(2·sin(θ/2)). Bulge 1 with
                // chord 2 gives θ=π and length π, a half circle.
                double th = 4.0 * Math.Atan(Math.Abs(bu));
                len += ch * th / (2.0 * Math.Sin(th / 2.0));
            }
            return len;
        }

        public static double RowLength(
            double area, double outlineLength, double width, bool band, out bool approx)
        {
            approx = false;
            if (!(area > 0.0)) return 0.0;
            if (!band && width > 0.0)
            {
                // Area over width gives the length. It is flagged approximate when it differs from
                // the outline length by more than 15% of the larger: area 3, width 0.3 gives 10,
                // and against outline 12 the gap 2 exceeds 1.8.
                double from = area / width;
                if (outlineLength > 0.0
                    && Math.Abs(from - outlineLength) > EvenTolerance * Math.Max(from, outlineLength))
                    approx = true;
                return from;
            }
            // Bands, and rows without a usable width, use the outline length, or 0 if there is
            // none.
            return outlineLength > 0.0 ? outlineLength : 0.0;
        }

        public static bool IsStripApplication(string application)
        {
            string a = (application ?? "").Trim().ToLowerInvariant();
            if (a.Length == 0) return false;
            // Substring match, so "kerbstone" or "brick header" qualify.
            foreach (string w in new[] { "coping", "kerb", "curb", "edging", "edge restraint", "header", BandPart })
                if (a.Contains(w)) return true;
            return false;
        }

        public static bool IsStripRow(string part, string application, double area)
        {
            if (!(area > 0.0)) return false;
            return part == BandPart || IsStripApplication(application);
        }

        public static bool IsStripRow(CountRow cr)
        {
            if (cr == null || !(cr.AreaM2 > 0.0)) return false;
            if (cr.Part == BandPart) return true;
            // The hard kind decides first: Runs are always strips, Flights, Loose and Poured never
            // are, and any other kind falls back to the application words.
            string kind = string.IsNullOrEmpty(cr.Id) ? "" : HardKind.OfVariant(cr.Id, CountEngine.VariantKey(cr.Variant));
            if (kind == "Runs") return true;
            if (kind == "Flights" || kind == "Loose" || kind == "Poured") return false;
            return IsStripApplication(ApplicationOf(cr.Variant));
        }

        public static string ApplicationOf(Dictionary<string, string> variant)
        {
            string a = null;
            if (variant != null) variant.TryGetValue("application", out a);
            return a ?? "";
        }

        public static bool Measure(CountRow cr, out double length, out bool approx)
        {
            length = 0.0; approx = false;
            if (cr == null || !IsStripRow(cr)) return false;
            double width = 0.0; double jpm = 0.0;
            if (cr.Part != BandPart && !string.IsNullOrEmpty(cr.Id))
            {
                width = WidthMmOf == null ? 0.0 : WidthMmOf(cr.Id, CountEngine.VariantKey(cr.Variant));
                jpm = JobPerMm == null ? 0.0 : JobPerMm();
            }
            // The unit's shorter side in mm times drawing units per mm. It stays zero for bands or
            // when either lookup gives 0, and then RowLength uses the outline length.
            double skeleton = width > 0.0 && jpm > 0.0 ? width * jpm : 0.0;
            double L = RowLength(cr.AreaM2, cr.StripLengthM, skeleton, cr.Part == BandPart, out approx);
            // With no positive length, the approximate flag is cleared along with the result.
            if (!(L > 0.0)) { approx = false; return false; }
            // A negative extra length is ignored rather than subtracted.
            length = L + Math.Max(0.0, cr.LengthM);
            return true;
        }

        public static bool BandBilledLength(CountRow cr, out double metres)
        {
            metres = 0.0;
            if (cr == null || cr.Part != BandPart) return false;
            double l; bool approx;
            if (!Measure(cr, out l, out approx) || !(l > 0.0)) return false;
            metres = BillUnits.Len(l);
            return metres > 0.0;
        }

        public static string CourseWordOf(CountRow cr)
        {
            if (cr == null || cr.Part != BandPart) return null;
            string vk = CountEngine.VariantKey(cr.Variant);
            double[] z = string.IsNullOrEmpty(vk) || string.IsNullOrEmpty(cr.Id) || SizeMmOf == null
                ? null : SizeMmOf(cr.Id, vk);
            // The single BandLay is judged against the variant's size. With no size, zeros make
            // CourseWord return Band.
            return CourseWord(new[] { cr.BandLay }, z == null ? 0.0 : z[0], z == null ? 0.0 : z[1]);
        }

        public static string PatternWord(CountRow cr, string variantPattern)
            => CourseWordOf(cr) ?? variantPattern;

        public static string Write(double length, string lay)
        {
            if (!(length > 0.0) && string.IsNullOrEmpty(lay)) return "";
            // "R" round-trips the double, so 12.5 with "soldier" gives "12.5;soldier". A lay with
            // no length writes "0;lay".
            return (length > 0.0 ? length.ToString("R", Inv) : "0") + ";" + lay;
        }

        public static void Read(string text, out double length, out string lay)
        {
            length = 0.0; lay = "";
            if (string.IsNullOrEmpty(text)) return;
            int s = text.IndexOf(';');
            // An unparsable number leaves the length at 0. The lay is everything after the first
            // ';'.
            double.TryParse(s < 0 ? text : text.Substring(0, s),
                NumberStyles.Float, Inv, out length);
            if (s >= 0) lay = text.Substring(s + 1);
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns the shorter side of the variant's size in mm, or 0 when it is unknown.
        /// </summary>
        public static Func<string, string, double> WidthMmOf = (id, vk) =>
        {
            try
            {
                double l, w;
                return Db.SizeOfVariant(id, vk, out l, out w) ? Math.Min(l, w) : 0.0;
            }
            catch { return 0.0; }
        };

        public static Func<double> JobPerMm = () =>
        {
            try
            {
                // Without a project unit name this returns 0, which turns off the width-based
                // length.
                if (string.IsNullOrEmpty(ThumbnailService.ProjectUnitName())) return 0.0;
                double m = CountEngine.MetersPer(CountEngine.LinUnit());
                // MetersPer gives metres per drawing unit, so mm drawings give 0.001/0.001 = 1 and
                // metre drawings 0.001.
                return m > 0.0 ? 0.001 / m : 0.0;
            }
            catch { return 0.0; }
        };

        public static Func<string, string, double[]> SizeMmOf = (id, vk) =>
        {
            try
            {
                double l, w;
                // An unknown size gives two zeros rather than null.
                return Db.SizeOfVariant(id, vk, out l, out w) ? new[] { l, w } : new double[2];
            }
            catch { return new double[2]; }
        };
    }
}
