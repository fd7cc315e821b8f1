/*
 * Stores a coordinate tag's anchor, point and printed easting/northing as a list of prefixed text
 * words, reads them back, and judges whether a tag still prints its point. Encode and Decode
 * round-trip a CoordStampData. Judge compares the stored data with a freshly measured point and
 * freshly formatted strings to pick a CoordVerdict, and Why turns that verdict into a sentence.
 * OwnFormat reads a tag's own prefix and decimals back from its printed easting. Restyled rebuilds
 * the printed strings in a chosen coordinate system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace LandscapeSuite.Core.SetOut
{
    /// <summary>
    /// One tag's state: X, Y, Z is the point the tag was made for and East/North the text it
    /// prints. When Kept is set, KX, KY with KEast/KNorth hold a second point-and-text pair that
    /// Judge also accepts as current.
    /// </summary>
    public sealed class CoordStampData
    {
        public string Anchor = ""; public char Kind = 'S';
        public double X, Y, Z;
        public string Sys = "W", East = "", North = "";
        public bool Kept;
        public double KX, KY;
        public string KEast = "", KNorth = "";
    }

    public static class CoordStamp
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public const string App = "LS_COORDTAG", NoteApp = "LS_COORDNOTE", StyleName = "LS_COORDTAG";

        public static bool LooksLikeCoordBubble(string blockName)
        { return !string.IsNullOrEmpty(blockName) && blockName.StartsWith("LS_COORD_", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Round-trip format in invariant culture, so Decode parses back exactly the same double
        /// whatever the machine's locale.
        /// </summary>
        static string R(double v) { return v.ToString("R", Inv); }

        public static List<string> Encode(CoordStampData d)
        {
            var outp = new List<string>();
            if (d == null) return outp;
            // CO: goes first because Decode ignores every word before the first CO: word.
            outp.Add("CO:" + d.Anchor);
            outp.Add("K:" + d.Kind);
            outp.Add("AT:" + R(d.X) + "," + R(d.Y) + "," + R(d.Z));
            outp.Add("SYS:" + (d.Sys ?? "W"));
            outp.Add("E:" + d.East);
            outp.Add("N:" + d.North);
            // The kept pair goes into one word as x,y|east|north. It is left out when Kept is
            // false, so Decode leaves Kept false too.
            if (d.Kept) outp.Add("KEPT:" + R(d.KX) + "," + R(d.KY) + "|" + d.KEast + "|" + d.KNorth);
            return outp;
        }

        public static CoordStampData Decode(IEnumerable<string> words)
        {
            if (words == null) return null;
            // Stays null until a CO: word is seen, so a list with no CO: word decodes to null
            // rather than to an empty record.
            CoordStampData d = null;
            foreach (string raw in words)
            {
                if (raw == null) continue;
                if (raw.StartsWith("CO:", StringComparison.Ordinal))
                {
                    // A later CO: word only replaces Anchor on the same record; fields already
                    // read are kept.
                    if (d == null) d = new CoordStampData();
                    d.Anchor = raw.Substring(3);
                    continue;
                }
                if (d == null) continue;
                if (raw.StartsWith("K:", StringComparison.Ordinal) && raw.Length > 2) d.Kind = raw[2];
                else if (raw.StartsWith("AT:", StringComparison.Ordinal))
                {
                    string[] t = raw.Substring(3).Split(',');
                    // z starts at 0, and TryParse also writes 0 on failure, so "AT:1,2" or an
                    // unparseable third part gives Z = 0. If X or Y fails to parse, none of the
                    // three fields change.
                    double x, y; double z = 0;
                    if (t.Length >= 2 && double.TryParse(t[0], NumberStyles.Float, Inv, out x)
                        && double.TryParse(t[1], NumberStyles.Float, Inv, out y))
                    { if (t.Length >= 3) double.TryParse(t[2], NumberStyles.Float, Inv, out z); d.X = x; d.Y = y; d.Z = z; }
                }
                else if (raw.StartsWith("SYS:", StringComparison.Ordinal)) d.Sys = raw.Substring(4);
                else if (raw.StartsWith("E:", StringComparison.Ordinal)) d.East = raw.Substring(2);
                else if (raw.StartsWith("N:", StringComparison.Ordinal)) d.North = raw.Substring(2);
                else if (raw.StartsWith("KEPT:", StringComparison.Ordinal))
                {
                    string[] t = raw.Substring(5).Split('|');
                    string[] xy = t[0].Split(',');
                    double x, y;
                    // All three pipe parts and both numbers are needed; otherwise Kept and the
                    // kept fields keep their prior values.
                    if (t.Length >= 3 && xy.Length >= 2
                        && double.TryParse(xy[0], NumberStyles.Float, Inv, out x)
                        && double.TryParse(xy[1], NumberStyles.Float, Inv, out y))
                    { d.Kept = true; d.KX = x; d.KY = y; d.KEast = t[1]; d.KNorth = t[2]; }
                }
            }
            return d;
        }

        public static CoordVerdict Judge(CoordStampData d, bool found, double x, double y,
                                         string east, string north, double tol)
        {
            if (d == null) return CoordVerdict.Fresh;
            // A kept pair counts as current when the measured point is within tol of KX, KY (or
            // the tag has no anchor) and both measured strings equal the kept ones. Any mismatch
            // falls through to the ordinary checks below.
            if (d.Kept)
            {
                double dx = x - d.KX, dy = y - d.KY;
                // tol is floored at 1e-12, so a zero or negative tolerance still accepts an exact
                // match.
                if (Math.Sqrt(dx * dx + dy * dy) <= Math.Max(tol, 1e-12) || string.IsNullOrEmpty(d.Anchor))
                    if (string.Equals(east ?? "", d.KEast ?? "", StringComparison.Ordinal)
                        && string.Equals(north ?? "", d.KNorth ?? "", StringComparison.Ordinal))
                        return CoordVerdict.Fresh;
            }
            // Tags with no anchor or of kind 'S' count as world tags: their point is never checked
            // for being found or moved, only their text.
            bool world = string.IsNullOrEmpty(d.Anchor) || d.Kind == 'S';
            if (!world && !found) return CoordVerdict.Gone;
            if (!world)
            {
                double dx = x - d.X, dy = y - d.Y;
                if (Math.Sqrt(dx * dx + dy * dy) > Math.Max(tol, 1e-12)) return CoordVerdict.Moved;
            }
            // Null strings compare as empty, so a null measured easting matches a stored empty
            // one.
            if (!string.Equals(east ?? "", d.East ?? "", StringComparison.Ordinal)
                || !string.Equals(north ?? "", d.North ?? "", StringComparison.Ordinal))
                return CoordVerdict.Reads;
            return CoordVerdict.Fresh;
        }

        public static void OwnFormat(CoordStampData d, string fallbackPrefix, int fallbackDecimals,
                                     out string prefix, out int decimals)
        {
            // Starts from the fallback prefix and the fallback decimals clamped to 0..6. These are
            // returned unchanged when the printed easting is shorter than three characters or its
            // number does not parse.
            prefix = CoordFormat.NormalPrefix(fallbackPrefix);
            decimals = Math.Max(0, Math.Min(6, fallbackDecimals));
            string e = d == null ? "" : (d.East ?? "");
            if (e.Length < 3) return;
            if (e.StartsWith("E=", StringComparison.Ordinal)) prefix = "E=";
            else if (e.StartsWith("E-", StringComparison.Ordinal)) prefix = "E-";
            // The first two characters are dropped even when the prefix matched neither E= nor E-.
            // Example: "E=123.45" gives prefix "E=", number "123.45" with the dot at 3, so
            // decimals = 6 - 3 - 1 = 2.
            string num = e.Substring(2);
            double ignore;
            if (!double.TryParse(num, NumberStyles.Float, Inv, out ignore)) return;
            int dot = num.IndexOf('.');
            decimals = dot < 0 ? 0 : Math.Max(0, Math.Min(6, num.Length - dot - 1));
        }

        public static CoordStampData Restyled(CoordStampData d, CoordSystem own, string prefix, int decimals)
        {
            if (d == null) return null;
            // The system falls back from the one passed in, to the tag's stored system, to world.
            // The copy stores the chosen system's encoding, so the restyled tag decodes in that
            // system.
            CoordSystem sys = own ?? CoordSystem.Parse(d.Sys) ?? CoordSystem.World();
            var n = new CoordStampData
            {
                Anchor = d.Anchor, Kind = d.Kind, X = d.X, Y = d.Y, Z = d.Z,
                Sys = sys.Encode(), Kept = d.Kept, KX = d.KX, KY = d.KY, KEast = d.KEast, KNorth = d.KNorth
            };
            string e, no;
            CoordFormat.Lines(sys, d.X, d.Y, prefix, decimals, out e, out no);
            n.East = e; n.North = no;
            // Kept text is reformatted with the same system, prefix and decimals as the main text.
            // When Kept is false, the kept fields are copied as they were.
            if (d.Kept)
            {
                CoordFormat.Lines(sys, d.KX, d.KY, prefix, decimals, out e, out no);
                n.KEast = e; n.KNorth = no;
            }
            return n;
        }

        public static double Tolerance(int decimals)
        {
            int d = Math.Max(0, Math.Min(6, decimals));
            // Half a unit in the last printed place, with decimals clamped to 0..6 first. Example:
            // 3 decimals gives 0.5 × 10^-3 = 0.0005.
            return 0.5 * Math.Pow(10, -d);
        }

        public static string Compass(double dx, double dy)
        {
            // A zero or near-zero offset has no direction and gives an empty word.
            if (Math.Abs(dx) < 1e-12 && Math.Abs(dy) < 1e-12) return "";
            double ang = Math.Atan2(dy, dx) * 180 / Math.PI;
            if (ang < 0) ang += 360;
            string[] names = { "east", "north-east", "north", "north-west", "west", "south-west", "south", "south-east" };
            // Each name covers 45 degrees centred on its direction. Adding 22.5 shifts the
            // boundaries, and % 8 folds the top sector back to east. Example: 45° gives
            // floor(67.5/45) = 1, north-east; 350° gives floor(372.5/45) = 8, then 0, east.
            int i = (int)Math.Floor((ang + 22.5) / 45) % 8;
            return names[i];
        }

        public static string Why(CoordVerdict v, CoordStampData d, double x, double y,
                                 string east, string north, double mmPerUnit)
        {
            if (d == null) return "";
            switch (v)
            {
                case CoordVerdict.Moved:
                    // Distance and direction run from the tagged point to the current one.
                    double dx = x - d.X, dy = y - d.Y;
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    return "Its point moved " + dist.ToString("0.000", Inv) + " " + CoordFormat.UnitShort(mmPerUnit)
                        + " " + Compass(dx, dy) + " since it was tagged: it reads " + d.East
                        + ", the point is now " + east + ".";
                case CoordVerdict.Reads:
                    return "Its point stands; the numbers now read " + east + " · " + north + " (it prints "
                        + d.East + " · " + d.North + ").";
                case CoordVerdict.Gone:
                    return "Its point is gone; the tag still prints " + d.East + " · " + d.North + ".";
            }
            return "";
        }

        public static string OutOfDateHead(int n)
        { return "Coordinate Tags Out of Date · " + n + " on this drawing"; }

        public static string GoneHead(int n)
        { return "Tags Pointing at Nothing · " + n; }

        public static string Updated(int n, int notes)
        {
            // Zero tags and zero notes get their own sentence. Otherwise the tag part is dropped
            // when n is 0 and the note part when notes is 0. Example: n = 2, notes = 1 gives "2
            // coordinate tags now print their point · the coordinates note follows".
            if (n == 0 && notes == 0) return "every coordinate tag already prints its point.";
            string pick = n == 0 ? "" : n + " coordinate tag" + (n == 1 ? "" : "s") + " now print" +
                (n == 1 ? "s" : "") + " " + (n == 1 ? "its" : "their") + " point";
            if (notes > 0) pick += (pick.Length > 0 ? " · " : "") + "the coordinates note follows";
            return pick + " — one Ctrl+Z takes it back.";
        }
    }
}
