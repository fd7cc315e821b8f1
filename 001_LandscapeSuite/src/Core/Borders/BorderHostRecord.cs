using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;

namespace LandscapeSuite.Core.Borders
{
    /// <summary>
    /// What a kerb conversion leaves behind for the border it ran along.
    /// The record is written as plain tab-separated text.  It holds:
    /// <list type="bullet">
    /// <item>which border the run belongs to, by id;</item>
    /// <item>the host the run was converted beside, and the print it
    /// stood on, so a later check can tell a missing or moved host;</item>
    /// <item>the outline, holes and band it was made between;</item>
    /// <item>its length, piece count and lay.</item>
    /// </list>
    /// </summary>
    public sealed class BorderHostRecord
    {
        public const string DictKey = "LS_BORDERHOST";

        /// <summary>The host the run was converted beside.  It is empty
        /// when the run stands alone.</summary>
        public string Host = "";
        public const string Curve = "curve";
        public const string Hatch = "hatch";
        public const string Bed = "bed";
        public string Kind = "";

        /// <summary>The print the run stood on when it was converted
        /// (see <see cref="PrintOf"/>).</summary>
        public string Print = "";

        /// <summary>The band's print name when converted.</summary>
        public string Area = "";

        public string BorderId;
        public string Name = "";
        public string Shape = "";
        public List<string> Holes = new List<string>();
        public List<string> Band = new List<string>();

        /// <summary>The course's length in metres when converted.</summary>
        public double LengthM;

        /// <summary>How many pieces the conversion drew.</summary>
        public int Pieces;

        public DraftLay Lay;

        public bool Hosted { get { return !string.IsNullOrEmpty(Host); } }

        /// <summary>A run with no host is always fine.  Otherwise it is
        /// missing when <paramref name="hostFound"/> is false.  It is
        /// moved when the print differs from <paramref name="printNow"/>.
        /// </summary>
        public HostVerdict Judge(bool hostFound, string printNow)
        {
            if (!Hosted) return HostVerdict.Fine;
            if (!hostFound) return HostVerdict.Missing;
            return string.Equals(Print ?? "", printNow ?? "", StringComparison.Ordinal)
                ? HostVerdict.Fine : HostVerdict.Moved;
        }

        /// <summary>The words a run's report uses for where it
        /// stood.</summary>
        public string Words(string band)
        {
            return (string.IsNullOrEmpty(band) ? "the band" : band)
                 + " round " + (string.IsNullOrEmpty(Name) ? "its outline" : Name);
        }

        // --- The serialised record ---------------------------------

        static string E(string s) { return Uri.EscapeDataString(s ?? ""); }
        /// <summary>
        /// A malformed escape keeps the raw text instead of throwing, so a damaged record still
        /// loads.
        /// </summary>
        static string U(string s) { try { return Uri.UnescapeDataString(s ?? ""); } catch { return s ?? ""; } }

        static string Set(IEnumerable<string> xs)
        {
            // Each item is escaped first, so commas inside names cannot split a set on reading.
            return string.Join(",", (xs ?? Enumerable.Empty<string>()).Select(E));
        }

        static IEnumerable<string> Unset(string s)
        {
            return string.IsNullOrEmpty(s) ? Enumerable.Empty<string>()
                                           : s.Split(',').Select(U);
        }

        public string ToText()
        {
            var sb = new System.Text.StringBuilder();
            Action<string, string> kv = (k, v) => sb.Append(k).Append('\t').Append(v ?? "").Append('\n');
            // The "v" line is what Parse needs to see; text without it is not a record.
            kv("v", "1");
            kv("id", E(BorderId));
            kv("host", E(Host));
            kv("kind", E(Kind));
            kv("print", E(Print));
            kv("area", E(Area));
            kv("name", E(Name));
            kv("shape", E(Shape));
            kv("holes", Set(Holes));
            kv("band", Set(Band));
            // The round-trip format with the invariant culture reads back to the same double on
            // any locale.
            kv("len", LengthM.ToString("R", CultureInfo.InvariantCulture));
            kv("pcs", Pieces.ToString(CultureInfo.InvariantCulture));
            kv("lay", BorderRecord.LayText(Lay));
            return sb.ToString();
        }

        /// <summary>Returns null when the text holds no record.</summary>
        public static BorderHostRecord Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            var r = new BorderHostRecord();
            bool any = false;
            foreach (var line in text.Split('\n'))
            {
                var tab = line.IndexOf('\t');
                if (tab < 0) continue;
                var k = line.Substring(0, tab);
                var v = line.Substring(tab + 1);
                switch (k)
                {
                    case "v": any = true; break;
                    // An empty id reads back as null, matching a BorderId that was never set.
                    case "id": r.BorderId = v.Length == 0 ? null : U(v); break;
                    case "host": r.Host = U(v); break;
                    case "kind": r.Kind = U(v); break;
                    case "print": r.Print = U(v); break;
                    case "area": r.Area = U(v); break;
                    case "name": r.Name = U(v); break;
                    case "shape": r.Shape = U(v); break;
                    case "holes": r.Holes.AddRange(Unset(v)); break;
                    case "band": r.Band.AddRange(Unset(v)); break;
                    // An unreadable length or count is skipped and the field keeps its default of
                    // zero.
                    case "len": if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) continue; r.LengthM = d; break;
                    case "pcs": if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) continue; r.Pieces = n; break;
                    case "lay": r.Lay = BorderRecord.ParseLay(v); break;
                }
            }
            return any ? r : null;
        }

        /// <summary>The print a run stood on: the host's print followed
        /// by each non-null hole print, separated by '|'.</summary>
        public static string PrintOf(string hostPrint, IEnumerable<string> holePrints)
        {
            // Null hole prints are dropped; with none left the result is the host print alone,
            // without a trailing bar.
            var hp = (holePrints ?? Enumerable.Empty<string>()).Where(x => x != null).ToList();
            return hostPrint + (hp.Count > 0 ? "|" + string.Join("|", hp) : "");
        }
    }
}
