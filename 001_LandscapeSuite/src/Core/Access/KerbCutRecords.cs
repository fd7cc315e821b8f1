using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>A kerb cut as drawn and how its type was chosen - the access state on a design. Site holds
    /// where the cut sits and its direction, Cells the body settings. SurfaceKey and TactileKey carry the
    /// chosen items; FlaredKey and TransitionKey the kerb items.</summary>
    public sealed class KerbCutRecord
    {
        public const string Dict = "LS_KERBCUT";

        public string Id = "", Name = "", JobId = "", Place = "";
        public KerbCutSite Site = new KerbCutSite();
        public KerbCutCells Cells = new KerbCutCells();
        public string SurfaceKey = "", SurfaceName = "", TactileKey = "", TactileName = "";
        /// <summary>The mm per drawing unit the takeoff lengths are scaled by.</summary>
        public double MmPerUnit = 1;
        /// <summary>The flared and transition kerb item names - carried so the takeoff can put same-named lines
        /// together even before one is priced.</summary>
        public string FlaredKey = "", FlaredName = "", TransitionKey = "", TransitionName = "";

        /// <summary>The kerb line this cut split, by handle, and its layer.</summary>
        public string KerbHandle = "", KerbLayer = "";
        /// <summary>True when this cut was split out of a run rather than drawn alone.</summary>
        public bool Split = false;
        /// <summary>The raw pick of each end of the cut; reads back as zero from a record that lacks them.</summary>
        public LayPt GapA, GapB;

        public string ToJson()
        {
            // Every field goes through Str or Num, each of which writes a trailing comma, so
            // mm_per_unit is written last and by hand to close the object without one.
            var sb = new StringBuilder("{");
            Str(sb, "id", Id); Str(sb, "name", Name); Str(sb, "job", JobId); Str(sb, "place", Place);
            Num(sb, "at_x", Site.At.X); Num(sb, "at_y", Site.At.Y);
            Num(sb, "dir_x", Site.Dir.X); Num(sb, "dir_y", Site.Dir.Y);
            Num(sb, "side", Site.Side); Num(sb, "footway", Site.FootwayMm); Num(sb, "kerb", Site.KerbMm);
            Num(sb, "bend", Site.BendMm);
            Str(sb, "kind", KerbCutKinds.Code(Cells.Kind));
            Num(sb, "w", Cells.RampW); Num(sb, "w_min", Cells.WMin);
            Num(sb, "slope", Cells.RampSlope); Num(sb, "flare_slope", Cells.FlareSlope);
            Num(sb, "lip", Cells.LipMm); Num(sb, "tactile", Cells.TactileD); Num(sb, "behind", Cells.Behind);
            Num(sb, "low_slope", Cells.LoweredSlope);
            Str(sb, "surface", SurfaceKey); Str(sb, "surface_name", SurfaceName);
            Str(sb, "tactile_item", TactileKey); Str(sb, "tactile_name", TactileName);
            Str(sb, "flared", FlaredKey); Str(sb, "flared_name", FlaredName);
            Str(sb, "transition", TransitionKey); Str(sb, "transition_name", TransitionName);
            // Split is stored as "1" or blank, and FromJson treats only "1" as true.
            Str(sb, "kerb_handle", KerbHandle); Str(sb, "kerb_layer", KerbLayer); Str(sb, "split", Split ? "1" : "");
            Num(sb, "gap_ax", GapA.X); Num(sb, "gap_ay", GapA.Y);
            Num(sb, "gap_bx", GapB.X); Num(sb, "gap_by", GapB.Y);
            Json.Str(sb, "mm_per_unit");
            // The "R" format with the invariant culture keeps the number round-tripping exactly
            // and keeps the decimal point out of locale control.
            sb.Append(':').Append(MmPerUnit.ToString("R", Inv));
            sb.Append('}');
            return sb.ToString();
        }

        public static KerbCutRecord FromJson(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                // Any exception while parsing or reading is noted and turns into null, the same
                // result as blank text.
                var n = Json.Parse(text);
                if (n == null || n.Props == null) return null;
                var rec = new KerbCutRecord
                {
                    Id = T(n, "id"), Name = T(n, "name"), JobId = T(n, "job"), Place = T(n, "place"),
                    SurfaceKey = T(n, "surface"), SurfaceName = T(n, "surface_name"),
                    TactileKey = T(n, "tactile_item"), TactileName = T(n, "tactile_name"),
                    MmPerUnit = D(n, "mm_per_unit", 1),
                    FlaredKey = T(n, "flared"), FlaredName = T(n, "flared_name"),
                    TransitionKey = T(n, "transition"), TransitionName = T(n, "transition_name"),
                    KerbHandle = T(n, "kerb_handle"), KerbLayer = T(n, "kerb_layer"),
                    Split = T(n, "split") == "1",
                    GapA = new LayPt(D(n, "gap_ax", 0), D(n, "gap_ay", 0)),
                    GapB = new LayPt(D(n, "gap_bx", 0), D(n, "gap_by", 0)),
                };
                rec.Site = new KerbCutSite
                {
                    At = new LayPt(D(n, "at_x", 0), D(n, "at_y", 0)),
                    Dir = new LayPt(D(n, "dir_x", 1), D(n, "dir_y", 0)),
                    Side = D(n, "side", 1) < 0 ? -1 : 1,
                    FootwayMm = D(n, "footway", 3000), KerbMm = D(n, "kerb", 150),
                    BendMm = D(n, "bend", 0),
                };
                var c = new KerbCutCells();
                // A missing or unknown kind falls back to TwoFlares; each other cell keeps the
                // default of a new KerbCutCells when its key is absent or not a number.
                c.Kind = KerbCutKinds.Parse(T(n, "kind"), KerbCutKind.TwoFlares);
                c.RampW = D(n, "w", c.RampW); c.WMin = D(n, "w_min", c.WMin);
                c.RampSlope = D(n, "slope", c.RampSlope); c.FlareSlope = D(n, "flare_slope", c.FlareSlope);
                c.LipMm = D(n, "lip", c.LipMm); c.TactileD = D(n, "tactile", c.TactileD);
                c.Behind = D(n, "behind", c.Behind); c.LoweredSlope = D(n, "low_slope", c.LoweredSlope);
                rec.Cells = c;
                // A record without an id is discarded, since an id is what drawn objects use to
                // find their cut.
                return string.IsNullOrEmpty(rec.Id) ? null : rec;
            }
            catch (Exception ex) { Fault.Note("KerbCutRecord.FromJson — an unreadable record", ex); return null; }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static void Str(StringBuilder sb, string k, string v)
        { Json.Str(sb, k); sb.Append(':'); Json.Str(sb, v ?? ""); sb.Append(','); }
        private static void Num(StringBuilder sb, string k, double v)
        { Json.Str(sb, k); sb.Append(':').Append(v.ToString("R", Inv)).Append(','); }
        private static string T(Json.Node n, string k) { var c = n[k]; return c == null || c.Text == null ? "" : c.Text; }
        private static double D(Json.Node n, string k, double dflt = 0)
        {
            // Numbers that cannot be read fall back to the default, just as missing keys do.
            var c = n[k]; double d; return c != null && c.Text != null
                && double.TryParse(c.Text, NumberStyles.Float, Inv, out d) ? d : dflt;
        }

        /// <summary>The next free KC-n among the given names.</summary>
        public static string NextName(ICollection<string> used)
        {
            // The loop only ends on a name not in used, so it always returns; a null set gives
            // KC-1.
            for (int n = 1; ; n++)
                if (used == null || !used.Contains("KC-" + n)) return "KC-" + n;
        }
    }

    /// <summary>The words that tie a drawn object back to its kerb cut, stamped onto the object as plain
    /// strings and read back by Parse.</summary>
    public static class KerbCutIdentity
    {
        public const string AppName = "LS_KERBCUT";

        /// <summary>The words one drawn object carries: the kerb cut id, its role and, when given, the job.</summary>
        public static List<string> Words(string id, string role, string jobId)
        {
            // The words carry prefixes so Parse can read them back in any order.
            var w = new List<string> { "KC:" + id, "R:" + role };
            if (!string.IsNullOrEmpty(jobId)) w.Add("J:" + jobId);
            return w;
        }

        /// <summary>The kerb cut id read off a drawn object's words, or null. <paramref name="role"/> is set to
        /// the "R:" word, or blank when there is none.</summary>
        public static string Parse(IEnumerable<string> words, out string role)
        {
            role = "";
            string id = null;
            if (words == null) return null;
            foreach (var w in words)
            {
                if (string.IsNullOrEmpty(w)) continue;
                // When several KC: words appear, the last one wins; the same goes for R:.
                if (w.StartsWith("KC:", StringComparison.Ordinal)) id = w.Substring(3);
                else if (w.StartsWith("R:", StringComparison.Ordinal)) role = w.Substring(2);
            }
            // A KC: word with an empty id counts as no id at all.
            return string.IsNullOrEmpty(id) ? null : id;
        }
    }
}
