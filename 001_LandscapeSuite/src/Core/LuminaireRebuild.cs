using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The shared engine behind each maker's luminaire rebuild: the maker's two tables (its
    /// families and its codes, tab-separated with a header row, found in the inbox) are read
    /// through the maker's own column readers, each family is matched to the library card of
    /// that brand that carries it, and the card's light variants are rewritten from the codes,
    /// keeping the ids of the codes it already had. Plan says what would change; Apply changes
    /// it, after a backup, and leaves a written report.
    /// </summary>
    public sealed class LuminaireRebuild
    {
        /// <summary>What differs per maker.</summary>
        public sealed class Maker
        {
            public string Brand = "", TagKey = "";
            public string FamiliesFile = "", CodesFile = "";
            public string PhotosDir = "", BackupLabel = "", ReportTitle = "";
            /// <summary>The category a family falls under when no group names one.</summary>
            public string FallbackCat = "";
            /// <summary>A card keeps the category it has rather than the group's.</summary>
            public bool KeepCategory;
            /// <summary>The maker's groups → the library's categories, largest match first.</summary>
            public string[,] GroupCat;
            /// <summary>The family slug a card carries, read from its card and its rows; null when
            /// it carries none.</summary>
            public Func<BlockDef, List<LightVariant>, string> CardSlug;
            /// <summary>A family from one row of the families table; null drops it.</summary>
            public Func<Func<string, string>, Fam> ReadFamily;
            /// <summary>A light variant from one row of the codes table and its family; null
            /// refuses the code.</summary>
            public Func<Func<string, string>, Fam, LightVariant> ReadCode;
        }

        /// <summary>One of the maker's families.</summary>
        public sealed class Fam
        {
            public string Slug = "", Url = "", Name = "", Label = "", Group = "", Series = "";
            public string Ip = "", Ik = "", Image = "", Sheet = "";
        }

        /// <summary>What the rebuild would do to one family.</summary>
        public sealed class Proposal
        {
            public Fam Family;
            /// <summary>The card that carries the family; null when no card does.</summary>
            public BlockDef Card;
            /// <summary>The category the family falls under.</summary>
            public string Category = "";
            public List<LightVariant> Rows = new List<LightVariant>();
            /// <summary>The codes the card has now, by code.</summary>
            public List<string> Before = new List<string>();
            public string Words = "";
            public bool HasWork { get { return Card != null && Rows.Count > 0; } }
        }

        private readonly Maker _maker;

        public LuminaireRebuild(Maker maker)
        {
            _maker = maker ?? new Maker();
        }

        /// <summary>A maker whose tables carry the plain column names (key-families.tsv, key-codes.tsv):
        /// the LEDflex and QLT rebuilds read theirs this way.</summary>
        public static LuminaireRebuild PlainTables(string brand, string key)
        {
            return new LuminaireRebuild(new Maker
            {
                Brand = brand, TagKey = key,
                FamiliesFile = key + "-families.tsv", CodesFile = key + "-codes.tsv",
                PhotosDir = key + "-photos", BackupLabel = key + "-rebuild",
                ReportTitle = "Rebuild " + brand + " from its own catalogue",
                FallbackCat = "Other", KeepCategory = true,

                ReadFamily = at => new Fam
                {
                    Slug = at("slug"), Url = at("url"), Name = at("name"), Label = at("label"),
                    Group = at("group"), Series = at("series"), Ip = at("ip"), Ik = at("ik"),
                    Image = at("image"), Sheet = at("datasheet"),
                },

                ReadCode = (at, f) => new LightVariant
                {
                    Code = at("code"), Label = at("label"),
                    Wattage = Unit(at("wattage"), "W"), Lumen = Unit(at("lumen"), "lm"),
                    Cct = at("cct"), Cri = at("cri"), Beam = at("beam"),
                    Ip = at("ip").Length > 0 ? at("ip") : (f == null ? "" : f.Ip),
                    Ik = at("ik").Length > 0 ? at("ik") : (f == null ? "" : f.Ik),
                    Dims = at("dims"), Materials = at("material"), Finish = at("finish"), Mounting = at("mounting"),
                    Notes = Join(at("light_source"), Unit(at("weight"), "kg")),
                    CadUrl = at("cad"), DatasheetUrl = at("datasheet").Length > 0 ? at("datasheet") : (f == null ? "" : f.Sheet),
                    IesUrl = at("ies"), SourceUrl = f == null ? "" : f.Url, PageUrl = f == null ? "" : f.Url,
                },
            });
        }

        public string FamiliesPath { get { return ThisPc.InboxFind(Db.LibraryRoot, _maker.FamiliesFile); } }
        public string CodesPath { get { return ThisPc.InboxFind(Db.LibraryRoot, _maker.CodesFile); } }

        /// <summary>A number with its unit: "12" and "W" give "12 W"; blank stays blank, and a
        /// value that already ends in the unit is kept.</summary>
        public static string Unit(string value, string unit)
        {
            string v = (value ?? "").Trim();
            if (v.Length == 0) return "";
            if (string.IsNullOrEmpty(unit) || v.EndsWith(unit, StringComparison.OrdinalIgnoreCase)) return v;
            return v + " " + unit;
        }

        /// <summary>The non-blank parts, joined with " · ".</summary>
        public static string Join(params string[] parts)
        {
            return string.Join(" · ", (parts ?? new string[0]).Select(p => (p ?? "").Trim()).Where(p => p.Length > 0).ToArray());
        }

        /// <summary>The rows of a tab-separated table, each as a column reader.</summary>
        private static List<Func<string, string>> Table(string path)
        {
            var rows = new List<Func<string, string>>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return rows;
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            if (lines.Length == 0) return rows;
            string[] head = lines[0].Split('\t').Select(h => h.Trim().TrimStart('\uFEFF').ToLowerInvariant()).ToArray();
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0) continue;
                string[] cells = lines[i].Split('\t');
                rows.Add(col =>
                {
                    int k = Array.IndexOf(head, (col ?? "").ToLowerInvariant());
                    return k >= 0 && k < cells.Length ? cells[k].Trim() : "";
                });
            }
            return rows;
        }

        /// <summary>The maker's families, by slug.</summary>
        private Dictionary<string, Fam> Families()
        {
            var fams = new Dictionary<string, Fam>(StringComparer.OrdinalIgnoreCase);
            if (_maker.ReadFamily == null) return fams;
            foreach (var at in Table(FamiliesPath))
            {
                Fam f = _maker.ReadFamily(at);
                if (f == null || string.IsNullOrEmpty(f.Slug) || fams.ContainsKey(f.Slug)) continue;
                fams[f.Slug] = f;
            }
            return fams;
        }

        /// <summary>The family slug a code row names.</summary>
        private static string FamilyOf(Func<string, string> at)
        {
            foreach (string col in new[] { "family_slug", "family", "slug" })
            {
                string s = at(col);
                if (s.Length > 0) return s;
            }
            return "";
        }

        /// <summary>Every code in the maker's file, with the family it belongs to.</summary>
        private List<KeyValuePair<string, LightVariant>> Codes(Dictionary<string, Fam> fams)
        {
            var list = new List<KeyValuePair<string, LightVariant>>();
            if (_maker.ReadCode == null) return list;
            foreach (var at in Table(CodesPath))
            {
                string slug = FamilyOf(at);
                Fam f;
                fams.TryGetValue(slug, out f);
                LightVariant lv = _maker.ReadCode(at, f);
                if (lv == null || string.IsNullOrWhiteSpace(lv.Code)) continue;
                list.Add(new KeyValuePair<string, LightVariant>(f != null ? f.Slug : slug, lv));
            }
            return list;
        }

        /// <summary>Every code the maker's file gives, by code; the first row of a code wins.</summary>
        public Dictionary<string, LightVariant> FileRows()
        {
            var rows = new Dictionary<string, LightVariant>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in Codes(Families()))
            {
                string code = kv.Value.Code.Trim();
                if (!rows.ContainsKey(code)) rows[code] = kv.Value;
            }
            return rows;
        }

        /// <summary>The library category a maker's group falls under: the longest key the group
        /// holds, else the maker's fallback.</summary>
        private string CategoryOf(string group)
        {
            string g = (group ?? "").Trim();
            string best = null; int bestLen = -1;
            if (_maker.GroupCat != null && g.Length > 0)
                for (int i = 0; i < _maker.GroupCat.GetLength(0); i++)
                {
                    string key = _maker.GroupCat[i, 0] ?? "";
                    if (key.Length > bestLen && g.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    { best = _maker.GroupCat[i, 1]; bestLen = key.Length; }
                }
            return best ?? _maker.FallbackCat ?? "";
        }

        /// <summary>The library's cards of this brand, each with the family slug it carries.</summary>
        private Dictionary<string, BlockDef> Cards()
        {
            var cards = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            var specs = Db.GetLightCardSpecs();
            foreach (BlockDef b in Db.GetAllBlocks())
            {
                Dictionary<string, string> f;
                if (b == null || !specs.TryGetValue(b.Id ?? "", out f)) continue;
                string brand;
                if (!(f.TryGetValue("brand", out brand) || f.TryGetValue("manufacturer", out brand))) continue;
                if (!string.Equals((brand ?? "").Trim(), _maker.Brand, StringComparison.OrdinalIgnoreCase)) continue;
                List<LightVariant> rows = Db.GetLightVariants(b.Id) ?? new List<LightVariant>();
                string slug = _maker.CardSlug != null ? _maker.CardSlug(b, rows) : null;
                string fam;
                if (string.IsNullOrEmpty(slug) && f.TryGetValue("family", out fam)) slug = (fam ?? "").Trim();
                if (string.IsNullOrEmpty(slug)) slug = (b.Name ?? "").Trim();
                if (slug.Length > 0 && !cards.ContainsKey(slug)) cards[slug] = b;
            }
            return cards;
        }

        /// <summary>What the rebuild would do, family by family.</summary>
        public List<Proposal> Plan()
        {
            var plan = new List<Proposal>();
            var fams = Families();
            var bySlug = Codes(fams).GroupBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                                    .ToDictionary(g => g.Key, g => g.Select(kv => kv.Value).ToList(), StringComparer.OrdinalIgnoreCase);
            var cards = Cards();
            foreach (Fam f in fams.Values)
            {
                var p = new Proposal { Family = f, Category = CategoryOf(f.Group) };
                List<LightVariant> rows;
                if (bySlug.TryGetValue(f.Slug, out rows)) p.Rows = rows;
                BlockDef card;
                if (cards.TryGetValue(f.Slug, out card) || cards.TryGetValue(f.Name ?? "", out card)) p.Card = card;
                if (p.Card != null)
                {
                    p.Before = (Db.GetLightVariants(p.Card.Id) ?? new List<LightVariant>()).Select(v => v.Code ?? "").ToList();
                    var now = new HashSet<string>(p.Before, StringComparer.OrdinalIgnoreCase);
                    int added = p.Rows.Count(r => !now.Contains(r.Code ?? ""));
                    p.Words = f.Name + " → " + p.Card.Name + ": " + p.Rows.Count + " code" + (p.Rows.Count == 1 ? "" : "s")
                        + (added > 0 ? ", " + added + " new" : "") + (_maker.KeepCategory ? "" : " · " + p.Category);
                }
                else
                    p.Words = f.Name + ": no " + _maker.Brand + " card carries it (" + p.Rows.Count + " code" + (p.Rows.Count == 1 ? "" : "s") + ", " + p.Category + ")";
                plan.Add(p);
            }
            // Codes whose family the families table does not hold are said, not filed.
            foreach (var kv in bySlug.Where(kv => !fams.ContainsKey(kv.Key)))
                plan.Add(new Proposal { Family = new Fam { Slug = kv.Key, Name = kv.Key }, Rows = kv.Value, Category = _maker.FallbackCat,
                    Words = kv.Value.Count + " code" + (kv.Value.Count == 1 ? "" : "s") + " under \"" + kv.Key + "\", a family the file does not list: refused" });
            return plan;
        }

        /// <summary>Rewrites the cards' light variants as planned. Unconfirmed, it only says
        /// what it would do. Returns the report's words.</summary>
        public string Apply(List<Proposal> plan, bool confirmed)
        {
            var work = (plan ?? new List<Proposal>()).Where(p => p != null && p.HasWork).ToList();
            var sb = new StringBuilder();
            sb.AppendLine(_maker.ReportTitle);
            if (work.Count == 0) { sb.AppendLine("Nothing to rebuild: no " + _maker.Brand + " card carries a family in the file."); return sb.ToString(); }
            if (!confirmed)
            {
                foreach (var p in work) sb.AppendLine("would rebuild " + p.Words);
                return sb.ToString();
            }
            string backup = Db.BackupBeforeCleanup(_maker.BackupLabel);
            if (backup == null) return _maker.ReportTitle + ": no backup could be made, so nothing was changed.";
            int updated = 0, added = 0, removed = 0;
            foreach (var p in work)
            {
                foreach (var r in p.Rows) r.BlockId = p.Card.Id;
                var res = Db.ReplaceLightVariantsKeepingIds(p.Card.Id, p.Rows, true);
                updated += res.Updated; added += res.Added; removed += res.Removed;
                sb.AppendLine(p.Words + " — " + res.Updated + " updated, " + res.Added + " added" + (res.KeptGone > 0 ? ", " + res.KeptGone + " no longer listed kept" : ""));
            }
            sb.AppendLine(work.Count + " card" + (work.Count == 1 ? "" : "s") + " rebuilt: " + updated + " codes updated, " + added + " added, " + removed + " removed. Backup: " + backup);
            string body = sb.ToString();
            Db.WriteLightingCleanupReport(backup, _maker.ReportTitle, body);
            return body;
        }
    }
}
