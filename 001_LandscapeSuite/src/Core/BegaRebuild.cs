/*
 * Sets up the shared luminaire rebuild engine for the BEGA brand and exposes its paths, planning,
 * file-row reading and apply steps as static pass-throughs. One engine instance is built when the
 * class loads. It gets file names, the group-to-category table and three callbacks: a card key
 * taken from code digits, a family-row mapper and a code-row mapper. Both mappers read columns
 * through the `at` accessor the engine supplies, and the code mapper also gets the row's family,
 * which may be null. Plan produces proposals, and Apply takes those proposals plus a confirmation
 * flag.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using LandscapeSuite.Data;
namespace LandscapeSuite.Core {
    // BEGA rebuild recipe for the shared luminaire rebuild engine: family and code tables
    // are read from bega-families.tsv / bega-codes.tsv and mapped onto the catalogue.
    public static class BegaRebuild {
        public const string Brand = "BEGA";
        public const string FamiliesFile = "bega-families.tsv";
        public const string CodesFile = "bega-codes.tsv";

        // Every output category BEGA's lines are sold as.
        static readonly string[,] GroupCat = {
            {"outdoor-luminaires/wall-luminaires", "Wall-mounted"},
            {"outdoor-luminaires/recessed-wall-luminaires", "Wall-mounted"},
            {"indoor-luminaires/wall-luminaires", "Wall-mounted"},
            {"outdoor-luminaires/ceiling-luminaires", "Downlight"},
            {"outdoor-luminaires/recessed-ceiling-luminaires", "Downlight"},
            {"indoor-luminaires/ceiling-luminaires", "Downlight"},
            {"outdoor-luminaires/bollards", "Bollard Lights"},
            {"outdoor-luminaires/garden-luminaires", "Garden & path"},
            {"outdoor-luminaires/floodlights", "Floodlight"},
            {"outdoor-luminaires/in-ground-luminaires", "Uplights"},
            {"solutions/fanoos-collection", "Feature"},
            {"solutions/collection-boom", "Feature"},
        };

        // A card's key is the leading digits of the first usable code (spaces, no-break and
        // narrow no-break spaces skipped), at least four of them.
        static string BegaCardSlug(BlockDef b, List<LightVariant> rows){
            // Null rows and rows with an empty code are skipped, and the first row that yields
            // enough digits wins. For example, "84 123 K" gives "84123", while "12K3" stops at 'K'
            // with only "12", so the next row is tried.
            foreach (var l in rows) { var c = l == null ? null : l.Code; if (string.IsNullOrEmpty(c)) continue;
                var sb = new System.Text.StringBuilder(); var t = c.Trim(); for (int i = 0; i < t.Length; i++){ char ch = t[i];
                    if (char.IsDigit(ch)) sb.Append(ch);
                    else if (ch == ' ' || ch == '\u00A0' || ch == '\u202F') { /* separator */ }
                    else break; }
                if (sb.Length >= 4) return sb.ToString(); }
            // Null is returned when no row yields four digits, which includes an empty list.
            return null;
        }
        /// <summary>
        /// "3000" becomes "3000K" and "3000k" is kept as is. A trimmed value containing a space,
        /// such as "2700 - 3000", comes back unchanged. Null or empty input gives "".
        /// </summary>
        static string Kelvin(string s){
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            if (s.Length == 0 || s.IndexOf(' ') >= 0) return s;
            return s.EndsWith("K", StringComparison.OrdinalIgnoreCase) ? s : s + "K";
        }
        /// <summary>
        /// The designation wins when present. Example with no designation: heading "&lt;b&gt;Wall
        /// luminaire&lt;/b&gt;, IP65" turns into "Wall luminaire , IP65", is cut at the comma
        /// (index 15) to "Wall luminaire", and num "33741" then gives "Wall luminaire 33741".
        /// </summary>
        static string ProductName(string designation, string heading, string num){
            string name = (designation ?? "").Trim();
            if (name.Length == 0) {                       // a bare code also sells under its table heading
                name = Plain(heading);
                int cut = name.IndexOfAny(new[] {',', '.', ';'});
                // A separator at index 8 or earlier is ignored, so the whole heading is kept.
                if (cut > 8) name = name.Substring(0, cut).Trim();
                if (name.Length > 60) name = name.Substring(0, 60).TrimEnd() + "…";
            }
            if (name.Length == 0) name = "BEGA luminaire";
            return (num ?? "").Trim().Length > 0 ? name + " " + num.Trim() : name;
        }
        // BEGA's headings carry HTML fragments. Strip the tags and decode the common entities
        // so the name column carries the luminaire type and nothing else.
        static string Plain(string s){
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder(s.Length); bool intag = false;
            foreach (char ch in s) {
                // Each '<' is replaced by a space so that words on either side of a tag stay
                // apart. An unmatched '<' drops everything after it.
                if (ch == '<') { intag = true; sb.Append(' '); } else if (ch == '>') intag = false; else if (!intag) sb.Append(ch);
            }
            // Splitting on whitespace with empty entries removed collapses runs of spaces,
            // including decoded &nbsp;, and trims both ends.
            return string.Join(" ", sb.ToString().Replace("&amp;", "&").Replace("&nbsp;", " ").Replace("&quot;", "\"").Replace("&#39;", "'")
                .Split(new[] {' ', '\t', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries));
        }
        /// <summary>
        /// The "label" column feeds Label and Series and is also the number appended to the product
        /// name.
        /// </summary>
        static readonly LuminaireRebuild E = new LuminaireRebuild(new LuminaireRebuild.Maker {
            Brand = Brand, TagKey = "bega", FamiliesFile = FamiliesFile, CodesFile = CodesFile, PhotosDir = "bega-photos", BackupLabel = "bega-rebuild", ReportTitle = "Rebuild BEGA from its own catalogue", FallbackCat = "Other", KeepCategory = false, GroupCat = GroupCat, CardSlug = BegaCardSlug,
            ReadFamily = at => new LuminaireRebuild.Fam {
                Slug = at("slug"), Url = at("url"), Name = ProductName(at("designation"), at("name"), at("label")),
                Label = at("label"), Group = at("group"), Series = at("label"), Ip = at("ip"), Ik = at("ik"),
                Image = at("image_url"), Sheet = at("datasheet_url"),
            },
            ReadCode = (at, f) => {
                // The height column is held in `deep`. Parts are ordered width, height, depth, and
                // empty ones are dropped: "120", "80", "" gives "120 × 80 mm", and all empty gives
                // "".
                string w = at("dim_width_mm"), deep = at("dim_height_mm"), dp = at("dim_depth_mm");
                var dl = new List<string>(); if (w.Length > 0) dl.Add(w); if (deep.Length > 0) dl.Add(deep); if (dp.Length > 0) dl.Add(dp);
                string dims = dl.Count > 0 ? string.Join(" × ", dl.ToArray()) + " mm" : "";
                // The lamp power only appears in Notes when the column is non-empty.
                string lamp = at("max_lamp_power_w");
                // The out-of-production note needs is_legacy to be exactly "yes". SourceUrl and
                // PageUrl both take the family URL, or "" when there is no family.
                return new LightVariant {
                    Code = at("code"), Label = at("light_distribution"), Wattage = LuminaireRebuild.Unit(at("connected_wattage_w"), "W"),
                    Lumen = LuminaireRebuild.Unit(at("luminaire_lumen"), "lm"), Cct = Kelvin(at("colour_temperature_k")), Cri = at("cri"),
                    Beam = at("beam_angle"), Ip = at("ip"), Ik = at("ik"), Dims = dims, Materials = at("material"),
                    Finish = at("product_finish"), Mounting = at("mounting_type"),
                    Notes = LuminaireRebuild.Join(new[] {at("designation"), at("light_source_type"),
                        lamp.Length > 0 ? "lamp " + LuminaireRebuild.Unit(lamp, "W") : "",
                        LuminaireRebuild.Unit(at("weight_kg"), "kg"),
                        at("is_legacy") == "yes" ? "out of production" : ""}),
                    CadUrl = at("dwg_url"), DatasheetUrl = at("datasheet_url"), IesUrl = at("ies_url"),
                    SourceUrl = f == null ? "" : f.Url, PageUrl = f == null ? "" : f.Url,
                };
            },
        });
        /// <summary>
        /// These members delegate directly to the single engine instance, so any behaviour change
        /// belongs in the Maker settings above.
        /// </summary>
        public static string FamiliesPath { get { return E.FamiliesPath; } }
        public static string CodesPath { get { return E.CodesPath; } }
        public static List<LuminaireRebuild.Proposal> Plan() { return E.Plan(); }
        public static Dictionary<string, LightVariant> FileRows() { return E.FileRows(); }
        public static string Apply(List<LuminaireRebuild.Proposal> plan, bool confirmed) { return E.Apply(plan, confirmed); }
    }
}
