using System;
using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The site frame a drawing's hatches are measured from — a named UCS at a bearing — and the
    /// judgement of a bed whose pattern lines were built from another UCS. Pure: the reading of
    /// the drawing is Drawing.SiteFrame's and Drawing.HatchSiteHealth's.
    /// </summary>
    public static class HatchSite
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Lines within this many degrees of the site count as on it.</summary>
        public const double OffTolDeg = 0.05;

        // What is kept for a drawing that was asked and has no site.
        const string NoneText = "none";

        /// <summary>A site frame: the UCS's name and its X axis's bearing from World, degrees.</summary>
        public sealed class Frame
        {
            public string Name = "";
            public double Deg;

            public Frame() { }
            public Frame(string name, double deg) { Name = name ?? ""; Deg = deg; }
        }

        /// <summary>One bed's pattern as read: the pattern angle, the first definition line's
        /// angle and its .pat family's angle, degrees. A solid or true-size bed is not judged.</summary>
        public sealed class Bed
        {
            public string Handle;
            public string Name;
            public bool Solid;
            public bool LaidTrueSize;
            public double PatternAngleDeg;
            public double FirstLineDeg = double.NaN;
            public double FamilyDeg;
        }

        /// <summary>A bearing of the vector (x, y), degrees in [0, 360).</summary>
        public static double DegOf(double x, double y)
        {
            if (Math.Abs(x) < 1e-15 && Math.Abs(y) < 1e-15) return 0;
            double d = Math.Atan2(y, x) * 180.0 / Math.PI;
            d %= 360.0;
            if (d < 0) d += 360.0;
            return d >= 360.0 - 1e-12 ? 0 : d;
        }

        // An angle folded into (-90, 90]: a line and its reverse run the same way.
        static double Fold(double deg)
        {
            double d = deg % 180.0;
            if (d <= -90.0) d += 180.0;
            if (d > 90.0) d -= 180.0;
            return d;
        }

        /// <summary>How far a bed's lines run off the site: the first line less its family and the
        /// pattern angle leaves the UCS it was built from, less the site's bearing.</summary>
        public static double OffDeg(double firstLineDeg, double patternAngleDeg, double familyDeg, double siteDeg)
        {
            double fam = double.IsNaN(familyDeg) ? 0 : familyDeg;
            return Fold(firstLineDeg - fam - patternAngleDeg - siteDeg);
        }

        public static bool IsOff(double offDeg)
        {
            return !double.IsNaN(offDeg) && Math.Abs(offDeg) > OffTolDeg;
        }

        /// <summary>The beds whose lines run off the site, with the degrees each is off by.</summary>
        public static List<KeyValuePair<Bed, double>> OffBeds(IEnumerable<Bed> beds, Frame site)
        {
            var off = new List<KeyValuePair<Bed, double>>();
            if (beds == null || site == null) return off;
            foreach (var b in beds)
            {
                if (b == null || b.Solid || b.LaidTrueSize || double.IsNaN(b.FirstLineDeg)) continue;
                double d = OffDeg(b.FirstLineDeg, b.PatternAngleDeg, b.FamilyDeg, site.Deg);
                if (IsOff(d)) off.Add(new KeyValuePair<Bed, double>(b, d));
            }
            return off;
        }

        /// <summary>Whether a frame is worth offering: a named UCS, not World, at an angle.</summary>
        public static bool WorthAsking(string name, double deg)
        {
            string n = (name ?? "").Trim().Trim('*');
            if (n.Length == 0 || string.Equals(n, "World", StringComparison.OrdinalIgnoreCase)) return false;
            double d = DegOf(Math.Cos(deg * Math.PI / 180.0), Math.Sin(deg * Math.PI / 180.0));
            return Math.Min(d, 360.0 - d) > OffTolDeg;
        }

        /// <summary>Whether two frames' axes (any run of numbers) are the same, to a hair.</summary>
        public static bool SameAxes(double[] a, double[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (Math.Abs(a[i] - b[i]) > 1e-9) return false;
            return true;
        }

        #region Kept text

        /// <summary>What is kept for a drawing: the frame as "ucs|name|deg", or "none" when the drawing
        /// was asked and keeps no site.</summary>
        public static string Text(Frame f)
        {
            if (f == null || string.IsNullOrWhiteSpace(f.Name)) return NoneText;
            return "ucs|" + f.Name.Replace("|", "") + "|" + f.Deg.ToString("R", Inv);
        }

        /// <summary>The frame kept text stands for; null for none, nothing or text that will not read.</summary>
        public static Frame Parse(string text)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0 || t == NoneText) return null;
            string[] p = t.Split('|');
            double d;
            if (p.Length != 3 || p[0] != "ucs" || p[1].Trim().Length == 0
                || !double.TryParse(p[2], NumberStyles.Float, Inv, out d)) return null;
            return new Frame(p[1], d);
        }

        /// <summary>Whether a drawing has been asked (anything at all is kept).</summary>
        public static bool Asked(string kept)
        {
            return !string.IsNullOrWhiteSpace(kept);
        }

        #endregion

        #region Words

        static string Deg(double d) { return Math.Round(d, 2).ToString("0.##", Inv) + "°"; }

        /// <summary>The frame as its Drawings card shows it.</summary>
        public static string CardWords(Frame f)
        {
            if (f == null) return "none — hatches follow the current UCS";
            return "UCS \"" + f.Name + "\" at " + Deg(f.Deg);
        }

        public static string Question(Frame offer)
        {
            if (offer == null) return "This drawing's site frame is not known.";
            return "This drawing's site looks to be UCS \"" + offer.Name + "\", turned " + Deg(offer.Deg)
                + " from World. Measure its hatches from it?";
        }

        public static string Row(int n)
        {
            return n + (n == 1 ? " bed's lines run" : " beds' lines run") + " off the site";
        }

        public static string What(Frame site, int n)
        {
            return n + (n == 1 ? " bed" : " beds") + " built from another UCS than the site (" + CardWords(site) + ")";
        }

        public static string Line(string name, double offDeg)
        {
            return (string.IsNullOrEmpty(name) ? "A bed" : name) + " · " + Deg(Math.Abs(offDeg)) + " off the site";
        }

        public static string SquareStart(int total)
        {
            return "turning " + total + (total == 1 ? " bed" : " beds") + " square to the site…";
        }

        public static string SquareSaid(int turned, int failed, int still, int total, bool stopped, Frame site)
        {
            var parts = new List<string>();
            parts.Add(turned + " of " + total + (total == 1 ? " bed" : " beds") + " turned square to " + CardWords(site));
            if (failed > 0) parts.Add(failed + " could not be rebuilt");
            if (still > 0) parts.Add(still + " still " + (still == 1 ? "reads" : "read") + " off");
            if (stopped) parts.Add("stopped before the end; the beds turned stay turned");
            parts.Add("one Ctrl+Z puts them back");
            return string.Join(" · ", parts) + ".";
        }

        #endregion

        #region Doors

        public static string ShowDoor(string handle) { return "hsite:show|" + (handle ?? ""); }

        /// <summary>"hsite:act|data" read into its act and its data; false for any other door.</summary>
        public static bool ReadDoor(string door, out string act, out string data)
        {
            act = null; data = null;
            if (string.IsNullOrEmpty(door) || !door.StartsWith("hsite:", StringComparison.Ordinal)) return false;
            string rest = door.Substring(6);
            int bar = rest.IndexOf('|');
            act = bar < 0 ? rest : rest.Substring(0, bar);
            data = bar < 0 ? "" : rest.Substring(bar + 1);
            return act.Length > 0;
        }

        #endregion
    }
}
