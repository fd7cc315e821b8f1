using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // Checks the library's light variants against the makers' own files: every variant code of a card
    // whose brand has a file is looked up there and its fields compared; codes the file lacks, and codes
    // only the file has, are reported too.
    public static class SourceCheck
    {
        public sealed class Finding
        {
            public string Brand, Card, Code, Field, Ours, Theirs, Kind;
            public string Line
            {
                get
                {
                    // Here Code holds a count of codes, not a single code.
                    if (Kind == "missing here") return Brand + " · " + Card + " — the file has " + Code + " and the library does not";
                    if (Kind == "not published") return Brand + " · " + Card + " — " + Code + " is not in the maker's file";
                    // Any other kind, "differs" in practice, reads as a field-by-field
                    // disagreement.
                    return Brand + " · " + Card + " · " + Code + " — " + Field + ": we say \"" + Ours + "\", the maker says \"" + Theirs + "\"";
                }
            }
        }

        // One maker's file as read, keyed by variant code
        private sealed class Source
        {
            public string Brand, File;
            /// <summary>
            /// Codes match ignoring case, so "ab1" in the library finds "AB1" in the maker's file.
            /// </summary>
            public Dictionary<string, LightVariant> ByCode = new Dictionary<string, LightVariant>(StringComparer.OrdinalIgnoreCase);
        }

        // label shown, and the key a variant's value is read by
        private static readonly string[,] Fields = new string[,]
        {
            { "IP", "ip" }, { "IK", "ik" }, { "wattage", "wattage" }, { "lumen", "lumen" },
            { "CCT", "cct" }, { "CRI", "cri" }, { "mounting", "mounting" }, { "datasheet", "datasheet" },
        };

        private static string Of(LightVariant v, string key)
        {
            if (v == null) return "";
            switch (key)
            {
                case "ip": return v.Ip ?? ""; case "ik": return v.Ik ?? ""; case "wattage": return v.Wattage ?? "";
                case "lumen": return v.Lumen ?? ""; case "cct": return v.Cct ?? ""; case "cri": return v.Cri ?? "";
                case "mounting": return v.Mounting ?? ""; case "datasheet": return v.DatasheetUrl ?? "";
                default: return "";
            }
        }

        // Equal when the two read the same once spacing and case are ignored, or when each holds exactly
        // one number and the numbers agree — 54.00 and 54 are not a discrepancy.
        private static bool Same(string a, string b)
        {
            if (Flat(a) == Flat(b)) return true;
            string na = Num(a);
            return na.Length > 0 && na == Num(b);
        }
        private static string Num(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var runs = new List<string>();
            var cur = new StringBuilder();
            foreach (char c in s)
            {
                // A dot only continues a run of digits; a leading dot is dropped, so ".5" reads as
                // 5.
                if (char.IsDigit(c) || (c == '.' && cur.Length > 0)) cur.Append(c);
                else if (cur.Length > 0) { runs.Add(cur.ToString()); cur.Length = 0; }
            }
            if (cur.Length > 0) runs.Add(cur.ToString());
            // Zero numbers or several (e.g. "3000/4000") give no number, and Same falls back to
            // the flattened text.
            if (runs.Count != 1) return "";
            string n = runs[0].TrimEnd('.');
            // Trailing zeros are stripped only after a dot: "54.00" gives "54", but "540" stays
            // "540".
            if (n.IndexOf('.') >= 0) n = n.TrimEnd('0').TrimEnd('.');
            return n;
        }

        private static string Flat(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(s.Length);
            foreach (char c in s)
                if (!char.IsWhiteSpace(c) && c != '\x202f' && c != '\xa0') b.Append(char.ToLowerInvariant(c));
            return b.ToString();
        }

        // Compares the library against every maker's file on hand
        public static List<Finding> Plan()
        {
            var findings = new List<Finding>();
            List<Source> sources;
            try { sources = Sources(); } catch (Exception e) { Fault.Note("SourceCheck — the makers' files could not be read", e); return findings; }
            if (sources.Count == 0) return findings;   // nothing on hand, so nothing is claimed

            List<BlockDef> cards;
            Dictionary<string, Dictionary<string, string>> spec;
            Dictionary<string, List<LightVariant>> ours;
            try { cards = Db.GetAllBlocks(); spec = Db.GetLightCardSpecs(); ours = Db.AllLightVariantsByCard(); }
            catch (Exception e) { Fault.Note("SourceCheck — the library could not be read", e); return findings; }

            foreach (Source src in sources)
            {
                // The codes the library carries for this maker, gathered so the reverse count
                // below can find the codes only the maker has.
                var markedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (BlockDef b in cards)
                {
                    if (b == null || string.IsNullOrEmpty(b.Id)) continue;
                    Dictionary<string, string> row;
                    if (!spec.TryGetValue(b.Id, out row)) continue;
                    string brand;
                    // A card belongs to this maker only by its spec's brand, trimmed and ignoring
                    // case.
                    if (!row.TryGetValue("brand", out brand) || !string.Equals((brand ?? "").Trim(), src.Brand, StringComparison.OrdinalIgnoreCase)) continue;
                    List<LightVariant> list;
                    if (!ours.TryGetValue(b.Id, out list) || list == null) continue;
                    foreach (LightVariant v in list)
                    {
                        var code = (v == null ? "" : v.Code ?? "").Trim();
                        if (code.Length == 0) continue;
                        markedCodes.Add(code);
                        LightVariant f;
                        if (!src.ByCode.TryGetValue(code, out f))
                            findings.Add(new Finding { Brand = src.Brand, Card = b.Name, Code = code, Kind = "not published" });
                        else
                            for (int i = 0; i < Fields.GetLength(0); i++)
                            {
                                string label = Fields[i, 0], key = Fields[i, 1];
                                string o = Of(v, key), t = Of(f, key);
                                if (t.Length == 0) continue;       // the maker does not say where we do
                                if (Same(o, t)) continue;
                                findings.Add(new Finding { Brand = src.Brand, Card = b.Name, Code = code, Field = label, Ours = o.Length == 0 ? "(blank)" : o, Theirs = t, Kind = "differs" });
                            }
                    }
                }

                // … and the other way — a maker's code no card of ours carries. Summarised as a count,
                // not listed.
                int unmarked = 0;
                // A code that a card of another brand carries still counts as unmarked here, since
                // markedCodes is filled per maker.
                foreach (var kv in src.ByCode) if (!markedCodes.Contains(kv.Key)) unmarked++;
                if (unmarked > 0)
                    findings.Add(new Finding { Brand = src.Brand, Card = "(the whole maker)", Code = unmarked + " code" + (unmarked == 1 ? "" : "s"), Kind = "missing here" });
            }
            return findings;
        }

        // Said in the pane when nothing is found, so absence of findings is readable as the absence of
        // something that ran
        public static string Coverage()
        {
            try
            {
                var s = Sources();
                if (s.Count == 0) return "No maker's file is in Imports yet, so there is nothing to check against.";
                var names = new List<string>();
                foreach (Source src in s) names.Add(src.Brand + " (" + src.ByCode.Count + ")");
                // Each maker is listed with the number of codes its file gave.
                return "Checked against " + string.Join(", ", names.ToArray()) + ". A maker with no file cannot be checked and is not guessed at.";
            }
            catch { return ""; }
        }

        // Where the makers' files are looked for
        private static string ImportsDir
            {
                get
                {
                    return ThisPc.InboxFind(Db.LibraryRoot);
                }
            }

            private static List<Source> Sources()
        {
            var all = new List<Source>();
            // A maker whose rows are empty or throw is left out, so Coverage never names it.
            Add(all, "Thorn", ThornRebuild.FileRows);
            Add(all, "We-ef", WeefRebuild.FileRows);
            Add(all, "LEDflex", LedflexRebuild.FileRows);
            Add(all, "QLT", QltRebuild.FileRows);
            Add(all, "BEGA", BegaRebuild.FileRows);
            return all;
        }

        private static void Add(List<Source> into, string brand, Func<Dictionary<string, LightVariant>> rows)
        {
            try
            {
                var found = rows();
                if (found == null || found.Count == 0) return;
                var s = new Source { Brand = brand, File = brand };
                // The rows are copied into the case-insensitive dictionary; if two keys differ
                // only by case, the later one wins.
                foreach (var kv in found) s.ByCode[kv.Key] = kv.Value;
                into.Add(s);
            }
            catch (Exception e) { Fault.Note("SourceCheck — " + brand + "'s file could not be read", e); }
        }
    }
}
