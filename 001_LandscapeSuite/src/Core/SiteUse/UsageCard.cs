using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.SiteUse
{
    /// <summary>The usage card's logic: the catalogue's groups, the kinds a pool offers, the two-letter code check and a usage's rule rows. Nothing here reaches AutoCAD.</summary>
    public static class UsageCard
    {
        /// <summary>The catalogue's groups, zones first.</summary>
        public const string GroupZones = "Zones", GroupAreas = "Areas", GroupFurn = "Site Furniture", GroupLight = "Lighting";
        /// <summary>
        /// The order the groups show in on the card.
        /// </summary>
        public static readonly string[] Groups = new[] { GroupZones, GroupAreas, GroupFurn, GroupLight };

        /// <summary>A pool's word on the card; "" for an unknown pool.</summary>
        public static string PoolWord(string pool) =>
            pool == "hs" ? "Hardscape" : pool == "ss" ? "Softscape"
            : pool == "sf" ? GroupFurn : pool == "lt" ? GroupLight : "";

        /// <summary>A usage's catalogue group — a usage offered to a Usage Zone is a zone, whatever its pool; else its pool's group.</summary>
        public static string Group(Usage u)
        {
            // A null usage falls in Areas rather than throwing.
            if (u == null) return GroupAreas;
            // The zone test runs before the pool test, so a furniture or softscape usage offered
            // to a Usage Zone still lands in Zones.
            if (u.OfferedToKind("Usage Zone")) return GroupZones;
            // Any pool other than sf and lt, unknown pools included, groups as Areas.
            return u.Pool == "sf" ? GroupFurn : u.Pool == "lt" ? GroupLight : GroupAreas;
        }

        /// <summary>The kind a usage card names — a zone usage when it is offered to a Usage Zone, else its pool's word, lowercased.</summary>
        public static string Kind(Usage u) =>
            u == null ? "" : u.OfferedToKind("Usage Zone") ? "a zone usage"
            : "a " + PoolWord(u.Pool).ToLowerInvariant() + " usage";

        /// <summary>The kinds a pool's usages are offered to, each once: for hardscape the seed's order first, then the seed's usages, then the library's. Usage Zone is never listed.</summary>
        public static List<string> KindsOfPool(string pool, IEnumerable<Usage> list)
        {
            var o = new List<string>();
            void Add(IEnumerable<string> ks)
            {
                foreach (string k in ks)
                {
                    string t = (k ?? "").Trim();
                    // Duplicates are found with UsageKinds.Matches rather than plain equality, and
                    // the first spelling seen is the one kept.
                    if (t.Length > 0 && t != "Usage Zone" && !o.Any(x => UsageKinds.Matches(x, t))) o.Add(t);
                }
            }
            // Only hardscape has a fixed order, so its kinds lead in that order.
            if (pool == "hs") Add(UsageSeed.HardKindsOrder);
            Add(UsageSeed.All().Where(u => u.Pool == pool).SelectMany(u => u.OfferedTo));
            // A null OfferedTo list counts as empty.
            if (list != null) Add(list.Where(u => u != null && u.Pool == pool).SelectMany(u => u.OfferedTo ?? new List<string>()));
            return o;
        }

        /// <summary>The code as typed, trimmed and uppercased.</summary>
        public static string Norm(string code) => (code ?? "").Trim().ToUpperInvariant();

        /// <summary>Up to two free codes: the name's first letter with each later letter, then the first letter with A to Z. <paramref name="taken"/> the codes already in use.</summary>
        public static List<string> Suggest(string name, ICollection<string> taken)
        {
            var w = new List<string>();
            // Only A to Z survive; digits, spaces and accented letters drop out. For example "Rest
            // Stop" becomes "RESTSTOP".
            string letters = new string((name ?? "").ToUpperInvariant().Where(ch => ch >= 'A' && ch <= 'Z').ToArray());
            if (letters.Length > 0)
            {
                // Pairs the first letter with each later one, skipping taken codes and repeats.
                // For "Rest Stop" with RE taken, this gives RS and RT.
                for (int i = 1; i < letters.Length && w.Count < 2; i++) { string c = letters[0].ToString() + letters[i]; if (!taken.Contains(c) && !w.Contains(c)) w.Add(c); }
            }
            // A name with no letters falls back to 'A', which tries AA, AB and so on.
            char first = letters.Length > 0 ? letters[0] : 'A';
            // Fills only what the first pass left, so the result holds fewer than two codes when
            // all 26 pairs are taken.
            for (char l = 'A'; l <= 'Z' && w.Count < 2; l++) { string c = first.ToString() + l; if (!taken.Contains(c) && !w.Contains(c)) w.Add(c); }
            return w;
        }

        /// <summary>One verdict of the code check — free, taken by a usage, or not two letters A to Z.</summary>
        public sealed class CodeCheck
        {
            public bool Ok;
            public string Word = "", TakenBy = "";
            public List<string> Try = new List<string>();   // the free suggestions
        }

        /// <summary>Checks a two-letter code against the other usages of its pool. <paramref name="selfId"/> the usage being edited, so its own code is no collision; <paramref name="name"/> the usage's name, the source of the suggestions.</summary>
        public static CodeCheck CheckCode(string code, string pool, IEnumerable<Usage> list, string selfId, string name = null)
        {
            string c = Norm(code);
            var chk = new CodeCheck();
            // The edited usage is left out by id, so saving it again keeps its own code; null
            // usages are skipped.
            var others = (list ?? Enumerable.Empty<Usage>()).Where(u => u != null && u.Pool == pool && u.Id != selfId).ToList();
            // Codes compare after Norm, so " ab" and "AB" collide; empty codes reserve nothing.
            var taken = new HashSet<string>(others.Select(u => Norm(u.Code)).Where(x => x.Length > 0), StringComparer.Ordinal);
            // The format is checked before any collision, and a malformed code still gets
            // suggestions.
            if (c.Length != 2 || !c.All(ch => ch >= 'A' && ch <= 'Z'))
            {
                chk.Word = c.Length == 0 ? "two letters, unique in " + PoolWord(pool) : "two letters, A to Z — " + c + " is not";
                chk.Try = Suggest(name, taken);
                return chk;
            }
            // Only the first usage holding the code is named.
            var hit = others.FirstOrDefault(u => Norm(u.Code) == c);
            if (hit != null)
            {
                chk.TakenBy = hit.Name;
                chk.Try = Suggest(name, taken);
                chk.Word = "taken by " + hit.Name + (chk.Try.Count > 0 ? " — try " + string.Join(" or ", chk.Try) : "");
                return chk;
            }
            chk.Ok = true;
            chk.Word = "✓ free in " + PoolWord(pool);
            return chk;
        }

        /// <summary>One rule row of a usage card.</summary>
        public sealed class RuleRow { public string Label = "", Value = "", Hint = ""; public string Key = ""; }       // Key: the profile key the row shows; "" for a fixed rule

        /// <summary>The count of rows that show a profile key.</summary>
        public static int Tiles(List<RuleRow> rows) => (rows ?? new List<RuleRow>()).Count(x => x.Key.Length > 0);

        /// <summary>A usage's rule rows: one per dial it carries, read from <paramref name="r"/> (the defaults when null), then its fixed rules.</summary>
        public static List<RuleRow> Rules(string usageId, SiteUseRules r, Func<double, string> lenMm)
        {
            // The default length format is metres with two decimals in invariant culture, so 1500
            // mm shows as "1.50 m".
            r = r ?? new SiteUseRules(); lenMm = lenMm ?? (mm => (mm / 1000.0).ToString("0.00", Inv) + " m");
            // A fraction shows as a percentage with up to two decimals: 0.9 gives "90 %" and 0.255
            // gives "25.5 %".
            string Frac(double v) => Math.Round(v * 100, 2).ToString("0.##", Inv) + " %";
            var rows = new List<RuleRow>();
            // Rows follow the order of the usage's key list; a key with no case below adds no row.
            foreach (string key in SiteUseRules.KeysOfUsage(usageId))
                switch (key)
                {
                    case "su_fire_w":
                        rows.Add(new RuleRow { Key = key, Label = "Least Width",      Value = lenMm(r.FireWidthMm), Hint = "the narrowest the zone may be" }); break;
                    case "su_fire_r":
                        rows.Add(new RuleRow { Key = key, Label = "Inner Radius",     Value = lenMm(r.FireRadiusMm), Hint = "the tightest inside edge of a turn" }); break;
                    case "su_seat_m2":
                        rows.Add(new RuleRow { Key = key, Label = "A Seat, Every",    Value = r.SeatEveryM2.ToString("0.0", Inv) + " m²", Hint = "of a Seating Area, the wanted seats rounded up" }); break;
                    case "su_legroom":
                        rows.Add(new RuleRow { Key = key, Label = "Bench Legroom",    Value = lenMm(r.LegroomMm), Hint = "in front of the seat, never printed" }); break;
                    case "screen_setback":
                        rows.Add(new RuleRow { Key = key, Label = "Screen Depth",     Value = lenMm(r.ScreenDepthMm), Hint = "inside the street boundary" }); break;
                    case "su_screen_cover":
                        rows.Add(new RuleRow { Key = key, Label = "Covered at Least", Value = Frac(r.ScreenCover), Hint = "of the frontage, crowns at maturity" }); break;
                    case "su_play":
                        rows.Add(new RuleRow { Key = key, Label = "Play Impact Area", Value = r.PlayOn ? "On" : "Off", Hint = "its own check, off unless turned on" }); break;
                    case "su_play_margin":
                        rows.Add(new RuleRow { Key = key, Label = "Impact Margin",    Value = lenMm(r.PlayMarginMm), Hint = "beyond ⅔ of the fall height" }); break;
                    case "su_bin_walk":
                        rows.Add(new RuleRow { Key = key, Label = "A Bin Within",     Value = lenMm(r.BinWalkMm), Hint = "walked, of each Rest Stop, Entrance and Bus Stop" }); break;
                    case "su_walk_clear":
                        rows.Add(new RuleRow { Key = key, Label = "Walk, Clear Past", Value = lenMm(r.WalkClearMm), Hint = "an obstacle: the walk keeps half of it off furniture" }); break;
                }
            // Fixed rules leave Key as "", so Tiles does not count them; at most one is added.
            if (usageId == SiteUseChecks.Ids.FireRoute)
                rows.Add(new RuleRow { Label = "Bollards Across It", Value = "removable only", Hint = "a fixed one raises a Health row" });
            else if (usageId == SiteUseChecks.Ids.Removable)
                rows.Add(new RuleRow { Label = "In a Fire Route", Value = "allowed", Hint = "taken on your word, the fixing not checked" });
            else if (usageId == SiteUseChecks.Ids.SeatingArea)
                rows.Add(new RuleRow { Label = "Seats Counted", Value = "Rest Stop · Social Seating", Hint = "pieces inside it, each its size's seats" });
            else if (usageId == SiteUseChecks.Ids.RestStop || usageId == SiteUseChecks.Ids.Social)
                rows.Add(new RuleRow { Label = "Counted In", Value = "a Seating Area", Hint = "its seats from its size" });
            else if (usageId == SiteUseChecks.Ids.Screening)
                rows.Add(new RuleRow { Label = "Counts Along", Value = "a street frontage", Hint = "its crown at maturity, inside the depth" });
            return rows;
        }
        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark, whatever the machine's culture.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    }
}
