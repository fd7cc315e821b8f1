/*
 * Turns a harvested plant-guide export into library cards. The export is a folder holding
 * all.json, a photos folder and a pdf folder. Folder finds the harvest and Read parses each record
 * into a Record with cleaned text and the photographs and PDF that exist on disk. Plan looks only
 * at cards on the direct child shelves of the top-level Softscape category and matches each record
 * by stored id, normalized name, binomial or synonym. For each record it builds a Proposal: blanks
 * to fill on a matched card, a new card, or a reason to leave it out. Plan writes nothing; Apply
 * takes its list, files photographs, writes the cards and returns a summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public static class AubImport
    {
        public const string SourceName = "AUB Landscape Online Plant Guide";
        public const string Site = "https://landscapeplants.aub.edu.lb";
        public const string Prefix = "aub_";

        /// <summary>
        /// When set and non-empty, Folder returns this as it stands, without checking that it holds
        /// all.json.
        /// </summary>
        public static string FolderOverride;

        /// <summary>
        /// Tries the candidate folders in order and returns the first that contains all.json. When
        /// none does, it returns the first candidate (the inbox's AUB folder), so callers still get
        /// a path, and Read then finds no file and returns an empty list.
        /// </summary>
        public static string Folder {
            get
            {
                if (!string.IsNullOrEmpty(FolderOverride)) return FolderOverride;
                string Root = Db.LibraryRoot;
                var Try = new List<string>();
                Try.Add(Path.Combine(ThisPc.Inbox, "AUB"));
                Try.Add(Path.Combine(Path.Combine(ThisPc.Inbox, "plants"), "aub"));
                Try.Add(Path.Combine(Path.Combine(Path.Combine(Root, "Imports"), "plants"), "aub"));
                Try.Add(Path.Combine(Path.Combine(Root, "Harvest"), "AUB"));
                // For a library root such as "D:\Lib\", the trim gives "D:\Lib", its parent is
                // "D:\", and "D:\Harvest\AUB" is added. The catch keeps a path that
                // GetDirectoryName rejects from ending the search; a root with no parent adds
                // nothing.
                try
                {
                    // A harvest may also sit one step above the library folder.
                    string Above = Path.GetDirectoryName(Root.TrimEnd('\\', '/'));
                    if (!string.IsNullOrEmpty(Above)) Try.Add(Path.Combine(Path.Combine(Above, "Harvest"), "AUB"));
                }
                catch { }
                foreach (string T in Try)
                {
                    // An error while probing one candidate is swallowed, so that candidate is
                    // skipped and the search goes on to the next.
                    try { if (File.Exists(Path.Combine(T, "all.json"))) return T; }
                    catch { }
                }
                return Try[0];
            }
        }

        /// <summary>
        /// Recomputed on each read, so it follows changes to FolderOverride and to which folder
        /// currently holds all.json.
        /// </summary>
        public static string AllFile { get { return Path.Combine(Folder, "all.json"); } }

        // ---------------------------------------------------------------------------- the file

        /// <summary>One record: the Text fields exactly as AUB's all.json names them, plus the photographs
        /// the harvest saved.</summary>
        public sealed class Record
        {
            /// <summary>
            /// Taken from PlantId, trimmed; Read drops records whose id is empty.
            /// </summary>
            public string Id;
            /// <summary>
            /// The scientific name with whitespace runs collapsed and passed through
            /// PlantFields.FixName; Read drops records whose name comes out empty.
            /// </summary>
            public string Name;
            /// <summary>
            /// Keyed by the JSON property name, ordinal. Only non-empty values are kept, booleans
            /// as "Yes"/"No", arrays only for Images.
            /// </summary>
            public Dictionary<string, string> Text;
            /// <summary>
            /// Holds a kind only when its HasImage flag is "Yes" and the file
            /// photos/&lt;Id&gt;_&lt;Kind&gt;.jpg exists.
            /// </summary>
            public Dictionary<string, string> Photos;          // photo kind -> file
            /// <summary>
            /// Null unless pdf/&lt;Id&gt;.pdf exists.
            /// </summary>
            public string Pdf;
            /// <summary>
            /// Returns "" for a missing field or a null Text, so callers can compare with "Yes" or
            /// test Length without null checks.
            /// </summary>
            public string Get(string field) { string V; return Text != null && Text.TryGetValue(field, out V) ? V : ""; }
        }

        /// <summary>Every record AUB's harvest wrote, in the order it wrote them.</summary>
        public static List<Record> Read(string folder)
        {
            // The result is empty when all.json is missing, fails to parse (the fault is logged)
            // or is not a JSON array. Entries that are not objects are skipped.
            var Out = new List<Record>();
            string All = Path.Combine(folder, "all.json");
            if (!File.Exists(All)) return Out;
            Json.Node Root;
            try { Root = Json.Parse(File.ReadAllText(All, Encoding.UTF8)); }
            catch (Exception R) { Fault.Note("AubImport — all.json does not parse", R); return Out; }
            if (Root == null || Root.Kind != Json.Kind.Arr || Root.Items == null) return Out;

            string Photos = Path.Combine(folder, "photos");
            string Pdfs = Path.Combine(folder, "pdf");
            foreach (Json.Node Item in Root.Items)
            {
                if (Item == null || Item.Props == null) continue;
                var R = new Record();
                R.Id = Str(Item, "PlantId");
                // Whitespace runs collapse before FixName, so "Olea   europaea " arrives as "Olea
                // europaea".
                R.Name = PlantFields.FixName(Regex.Replace(Str(Item, "ScientificName"), @"\s+", " ").Trim());
                if (R.Id.Length == 0 || R.Name.Length == 0) continue;

                // Ordinal keys keep the field names exactly as the file spells them, which
                // Verbatim and NotVerbatim rely on.
                R.Text = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var P in Item.Props)
                {
                    Json.Node V = P.Value;
                    if (V == null || V.Kind == Json.Kind.Null) continue;
                    string Text;
                    if (V.Kind == Json.Kind.Bool)
                    {
                        // Booleans become "Yes"/"No", the words the photo flags below and
                        // CardFields' DroughtTolerant test compare against.
                        R.Text[P.Key] = V.Text == "true" ? "Yes" : "No";
                        continue;
                    }
                    else if (V.Kind == Json.Kind.Arr)
                    {
                        // The credits column: every Key/Value the page runs, in the order AUB gave them.
                        if (P.Key == "Images") R.Text["Images"] = Credits(V);
                        // Every array other than Images is dropped entirely, and Images becomes
                        // one credits line.
                        continue;
                    }
                    else Text = (V.Text ?? "").Trim();
                    if (Text.Length == 0) continue;

                    // HTML becomes newline-separated lines. Plain text has every whitespace run,
                    // newlines included, collapsed to one space.
                    Text = IsHtml(Text) ? HtmlText(Text) : Regex.Replace(Text, @"\s+", " ");
                    // The cleaned text goes through FixText, told whether the record's name is a
                    // corrected one. A value that fixes down to blank is not stored.
                    Text = PlantFields.FixText(Text, PlantFields.IsCorrectedName(R.Name));
                    if (Text.Trim().Length == 0) continue;
                    R.Text[P.Key] = Text;
                }

                R.Photos = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each kind needs both the "Yes" flag and the file. Id "123" with kind "Leaf"
                // looks for photos/123_Leaf.jpg. A missing file or an error while checking leaves
                // that kind out.
                foreach (string Kind in new[] { "Plant", "Leaf", "Flower", "Fruit", "Bark", "Other" })
                {
                    if (R.Get("HasImage" + Kind) != "Yes") continue;
                    string File_ = Path.Combine(Photos, R.Id + "_" + Kind + ".jpg");
                    try { if (System.IO.File.Exists(File_)) R.Photos[Kind] = File_; } catch { }
                }
                string Pdf = Path.Combine(Pdfs, R.Id + ".pdf");
                try { if (System.IO.File.Exists(Pdf)) R.Pdf = Pdf; } catch { }
                Out.Add(R);
            }
            return Out;
        }

        /// <summary>
        /// Treats a null lookup and a JSON null alike as "", and trims everything else.
        /// </summary>
        private static string Str(Json.Node N, string key)
        {
            Json.Node V = N[key];
            return V != null && V.Kind != Json.Kind.Null ? (V.Text ?? "").Trim() : "";
        }

        /// <summary>
        /// Joins each entry's Key and Value as "Key: Value" with " · " between entries, collapsing
        /// whitespace in the value. [{Key:"Plant", Value:"A  B"}, {Key:"Leaf", Value:""}] gives
        /// "Plant: A B": the second entry is skipped because its value is empty.
        /// </summary>
        private static string Credits(Json.Node Arr)
        {
            var S = new StringBuilder();
            if (Arr.Items == null) return "";
            foreach (Json.Node C in Arr.Items)
            {
                if (C == null || C.Props == null) continue;
                string K = Str(C, "Key");
                string V = Regex.Replace(Str(C, "Value"), @"\s+", " ");
                if (K.Length == 0 || V.Length == 0) continue;
                if (S.Length > 0) S.Append(" · ");
                S.Append(K).Append(": ").Append(V);
            }
            return S.ToString();
        }

        // --------------------------------------------------------------------------------- text

        /// <summary>True when the text is HTML (a paragraph, a list, a link), false when it is plain.
        /// "<5" is not a tag.</summary>
        public static bool IsHtml(string s)
        {
            // A tag needs a letter, "/" or "!" right after "<", so "<5 m" stays plain. An entity
            // such as "&amp;" or "&#160;" also counts as HTML.
            return !string.IsNullOrEmpty(s) && Regex.IsMatch(s, @"<[a-zA-Z/!]|&[#\w]+;");
        }

        /// <summary>The text of an HTML fragment, with the tags gone and the entities decoded.</summary>
        public static string HtmlText(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            // Line-ending tags become newlines before the other tags are stripped, so paragraphs
            // and list items stay separate lines. Entities are decoded only after stripping, so an
            // encoded "&lt;b&gt;" survives as the literal text "<b>".
            string T = Regex.Replace(html, @"<\s*(br|/p|/li|/div|/h\d)\s*/?>", "\n", RegexOptions.IgnoreCase);
            T = Regex.Replace(T, @"<[^>]+>", "");
            T = WebUtility.HtmlDecode(T).Replace('\u00A0', ' ');
            var Lines = new List<string>();
            // "<p>Dry&nbsp;soil</p><p></p><ul><li>Sun</li></ul>" becomes "Dry soil\n\nSun\n"
            // before this loop; blank lines are then dropped, giving "Dry soil\nSun".
            foreach (string Line in T.Split('\n'))
            {
                string L = Regex.Replace(Line, @"[ \t\r]+", " ").Trim();
                if (L.Length > 0) Lines.Add(L);
            }
            return string.Join("\n", Lines.ToArray());
        }

        // --------------------------------------------------------------------------------- names

        /// <summary>The name as a key: lower case, no punctuation, no hybrid mark, no authors.</summary>
        public static string Norm(string name)
        {
            // The hybrid sign and quotes become spaces, then any other character that is not a
            // letter, digit, dot or hyphen does too. Words are trimmed of dots and hyphens, a lone
            // "x" is dropped, and "sp"/"spp" become "species". "Citrus x limon" gives "citrus
            // limon"; "Ficus sp." and "Ficus spp." both give "ficus species".
            string S = (name ?? "").ToLowerInvariant().Replace('×', ' ');
            S = Regex.Replace(S, @"[""'‘’“”`]", " ");
            S = Regex.Replace(S, @"[^\p{L}\p{N}\.\-\s]", " ");
            var Out = new List<string>();
            foreach (string W in S.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string P = W.Trim('.', '-');
                if (P.Length == 0 || P == "x") continue;
                if (P == "sp" || P == "spp") P = "species";
                Out.Add(P);
            }
            return string.Join(" ", Out.ToArray());
        }

        /// <summary>
        /// The first two words of the normalized name, or the whole of it when there are fewer:
        /// "Olea europaea 'Picual'" gives "olea europaea", and "Olea" gives "olea".
        /// </summary>
        public static string Binomial(string name)
        {
            string N = Norm(name);
            string[] W = N.Split(' ');
            return W.Length >= 2 ? W[0] + " " + W[1] : N;
        }

        /// <summary>
        /// True when the normalized name has one or two words: "Olea europaea" and "Ficus sp." are
        /// plain, "Olea europaea 'Picual'" is not. An empty name is never plain.
        /// </summary>
        public static bool IsPlainBinomial(string name)
        {
            string N = Norm(name);
            return N.Length > 0 && N == Binomial(name);
        }

        // --------------------------------------------------------------------------------- ranges

        /// <summary>AUB's ranges are a string of comma-separated readings like
        /// "2 - 5 m, More than 5m". They go into the card's numbers while the words stay on the card
        /// too — the book's line and AUB's reading of it, side by side.
        /// A single reading fills the minimum and the maximum alike.</summary>
        public static bool Range(string text, out string min, out string max, out bool open)
        {
            // The outputs are reset on every call, so a caller reusing its variables never sees
            // the previous reading.
            min = "";
            max = "";
            open = false;
            if (string.IsNullOrWhiteSpace(text)) return false;

            double? Lo = null, Hi = null;
            bool Any = false;
            // Each comma-separated reading widens one running minimum and maximum. "2 - 5 m, More
            // than 5m" gives Lo 2 and Hi 5 from the first reading; the second is open, so Lo stays
            // 2 and open becomes true. The result is min "2" and max "". The hyphen is never read
            // as a minus sign.
            foreach (string Group in text.Split(','))
            {
                string G = Group.Trim();
                if (G.Length == 0) continue;
                // A "cm" anywhere in a reading scales all its numbers to metres: "50 cm" gives 0.5
                // for both min and max. "5cm" matches too, since only a preceding letter stops it.
                double Unit = Regex.IsMatch(G, @"(?<![a-zA-Z])cm\b", RegexOptions.IgnoreCase) ? 0.01 : 1.0;
                var Numbers = new List<double>();
                foreach (var M in Regex.Matches(G, @"\d+(?:\.\d+)?"))
                {
                    double D;
                    if (double.TryParse(((System.Text.RegularExpressions.Match)M).Value, NumberStyles.Float, CultureInfo.InvariantCulture, out D))
                        Numbers.Add(D * Unit);
                }
                // A reading with no digits is skipped. If no reading has a number, the method
                // returns false with both outputs empty.
                if (Numbers.Count == 0) continue;
                Any = true;
                // "Less/under/below" and "over/more/above" are recognised only at the start of a
                // reading, and only its first number is used. "Less than 1 m" sets only the
                // maximum, giving min "" and max "1".
                bool Under = Regex.IsMatch(G, @"^\s*(less|under|below)\b", RegexOptions.IgnoreCase);
                bool Over = Regex.IsMatch(G, @"^\s*(over|more|above)\b", RegexOptions.IgnoreCase);
                if (Under) Hi = Hi.HasValue ? Math.Max(Hi.Value, Numbers[0]) : Numbers[0];
                else if (Over) { Lo = Lo.HasValue ? Math.Min(Lo.Value, Numbers[0]) : Numbers[0]; open = true; }
                else if (Numbers.Count >= 2)
                {
                    Lo = Lo.HasValue ? Math.Min(Lo.Value, Numbers[0]) : Numbers[0];
                    Hi = Hi.HasValue ? Math.Max(Hi.Value, Numbers[1]) : Numbers[1];
                }
                else
                {
                    Lo = Lo.HasValue ? Math.Min(Lo.Value, Numbers[0]) : Numbers[0];
                    Hi = Hi.HasValue ? Math.Max(Hi.Value, Numbers[0]) : Numbers[0];
                }
            }
            if (!Any) return false;
            if (Lo.HasValue) min = Lo.Value.ToString("0.###", CultureInfo.InvariantCulture);
            // One open reading drops the maximum for the whole text, because its upper end is
            // unknown.
            if (Hi.HasValue && !open) max = Hi.Value.ToString("0.###", CultureInfo.InvariantCulture);
            return true;
        }

        // ------------------------------------------------------------------------------ shelf rule

        /// <summary>The shelf a new plant goes on, decided by AUB's plant form: succulents and cacti
        /// first, then the first form given, with the usages and the life cycle deciding grasses and
        /// herbaceous plants. A form without a rule of its own is returned as AUB writes it.</summary>
        public static string ShelfNameFor(Record r)
        {
            // A form containing "Succulent" or "Cactus" wins wherever it appears: "Shrub,
            // Succulent" goes to "Cacti & Succulents". Otherwise only the first form decides.
            // Returns null when no form is given, which Plan reports as having no plant form.
            var Types = PlantFields.Split(r.Get("TypeOfPlants").Replace(" / ", "/"));
            if (Types.Count == 0) return null;
            foreach (string T in Types)
                if (T.IndexOf("Succulent", StringComparison.OrdinalIgnoreCase) >= 0 || T.IndexOf("Cactus", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "Cacti & Succulents";
            string First = Types[0];
            string Usages = r.Get("Usages");
            switch (First.ToLowerInvariant())
            {
                case "tree": return "Tree";
                case "shrub": return "Shrubs";
                case "palm": return "Palms";
                case "vine": return "Climbers";
                // A grass used for sports fields goes to "Lawn"; every other grass goes to
                // "Ornamental Grass".
                case "grass": return Usages.IndexOf("Sports Field", StringComparison.OrdinalIgnoreCase) >= 0 ? "Lawn" : "Ornamental Grass";
                case "herbaceous":
                    // A ground-cover usage wins over the life cycle. Otherwise an annual or
                    // biennial is "Seasonal" and anything else "Herbaceous", which Plan sends to
                    // Perennials when there is no Herbaceous shelf.
                    if (Regex.IsMatch(Usages, @"\bground\s*cover\b", RegexOptions.IgnoreCase)) return "Groundcover";
                    string Life = r.Get("LifeCycle");
                    return Life.IndexOf("Annual", StringComparison.OrdinalIgnoreCase) >= 0
                        || Life.IndexOf("Biennial", StringComparison.OrdinalIgnoreCase) >= 0 ? "Seasonal" : "Herbaceous";
                case "bulb": return "Seasonal";
                // Returned as written, so Plan finds a shelf only if PlantImport.ShelfFor
                // recognises that word among the Softscape shelves.
                default: return First;
            }
        }

        // ------------------------------------------------------------------------------- colours

        /// <summary>A word AUB uses for colour, as a hex colour. An unknown word is no
        /// swatch rather than a wrong one.</summary>
        public static string ColourOf(string kind, string word)
        {
            // The word is trimmed and lower-cased before the lookup, and the kind is compared
            // exactly. Only "blue" (for "leaf") and "yellow" (for "flower") change with the kind.
            // An empty or unknown word gives null.
            string W = (word ?? "").Trim().ToLowerInvariant();
            if (W.Length == 0) return null;
            switch (W)
            {
                case "blue": return kind == "leaf" ? "#21bfbd" : "#217ebf";
                case "blue/blue-green": case "blue-green": return "#21bfbd";
                case "brown": return "#706429";
                case "green": return "#78ad61";
                case "purple": return "#832e91";
                case "red": return "#bf292a";
                case "silver": return "#c1c1c1";
                case "variegated": return "#dcd75b";
                case "yellow": return kind == "flower" ? "#ebec95" : "#e8e727";
                case "orange": return "#e58e24";
                case "pink": return "#e0a5cb";
                case "white": case "creamy": case "white/creamy": case "white / creamy": return "#fff8ec";
                case "black": return "#404040";
                case "gray": case "grey": return "#999999";
                case "bronze": return "#8a5a2b";
                case "burgundy": return "#6b1e2e";
                default: return null;
            }
        }

        // ---------------------------------------------------------------------- the verbatim card

        /// <summary>Every value AUB gave, under an "aub_" key that cannot collide with a book field,
        /// plus the record's id, name, page address and PDF.</summary>
        public static Dictionary<string, string> Verbatim(Record r)
        {
            // Case-insensitive keys, like the card properties Plan compares them against. Fields
            // in NotVerbatim and blank values are skipped; every other field becomes "aub_" plus
            // its JSON name, with RequiredLight passed through Light.
            var P = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var KV in r.Text)
            {
                if (NotVerbatim.Contains(KV.Key) || string.IsNullOrWhiteSpace(KV.Value)) continue;
                if (KV.Key == "RequiredLight") P[Prefix + KV.Key] = Light(KV.Value);
                else P[Prefix + KV.Key] = KV.Value;
            }
            // Written after the loop, so these four keys are set even when the record had no other
            // fields. The page address is built from the record's id.
            P["aub_id"] = r.Id;
            P["aub_name"] = r.Name;
            P["aub_url"] = Site + "/plant?id=" + r.Id;
            if (r.Pdf != null) P["aub_pdf"] = r.Pdf;
            return P;
        }

        /// <summary>
        /// Splits the light reading with PlantFields.Split, turns "Full" into "Full Sun" and "Part"
        /// into "Partial Sun" (any case), keeps other words, and joins the list again.
        /// </summary>
        public static string Light(string api)
        {
            var Out = new List<string>();
            foreach (string V in PlantFields.Split(api))
            {
                if (string.Equals(V, "Full", StringComparison.OrdinalIgnoreCase)) Out.Add("Full Sun");
                else if (string.Equals(V, "Part", StringComparison.OrdinalIgnoreCase)) Out.Add("Partial Sun");
                else Out.Add(V);
            }
            return PlantFields.Join(Out);
        }

        // ------------------------------------------------------------------------------- the card

        /// <summary>The card's fields, in the book's vocabulary, taken only where AUB has the words.</summary>
        public static Dictionary<string, string> CardFields(Record r, List<string> stamp)
        {
            // Add skips blank values, so a field missing from the record leaves its key absent.
            // This is what lets Plan fill only where the record actually has words.
            var P = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Add(P, stamp, "common_name", r.Get("CommonEnglishName"));
            Add(P, stamp, "arabic_name", r.Get("CommonArabicName"));
            Add(P, stamp, "synonym", r.Get("Synonyms"));
            Add(P, stamp, "form", r.Get("PlantShapes"));
            Add(P, stamp, "growth_rate", r.Get("GrowthRate"));
            Add(P, stamp, "sun", Light(r.Get("RequiredLight")));
            Add(P, stamp, "water_category", r.Get("RequiredWater"));
            Add(P, stamp, "soil", r.Get("RequiredSoil"));
            Add(P, stamp, "salinity", r.Get("SaltTolerance"));
            string Drought = r.Get("DroughtTolerant");
            // Only an exact "Yes" or "No" sets drought. The stamp records the source reading
            // because the card's word differs from the record's.
            if (Drought == "Yes") Add(P, stamp, "drought", "Tolerant", "DroughtTolerant = Yes");
            else if (Drought == "No") Add(P, stamp, "drought", "Intolerant", "DroughtTolerant = No");
            Add(P, stamp, "habitat", r.Get("NativeOrigin"));
            Add(P, stamp, "design_use", r.Get("Introduction"));

            string Seasons = r.Get("FlowerSeasons");
            // "Spring, Summer" becomes months 3 to 8 written by PlantFields.MonthsText, and the
            // stamp keeps "Spring, Summer" as the source.
            if (Seasons.Length > 0) Add(P, stamp, "bloom_months", SeasonMonths(Seasons), Seasons);

            // Range resets min, max and open on each call, so spread values never inherit the
            // height's.
            string min, max; bool open;
            string Height = r.Get("PlantHeightRanges");
            if (Range(Height, out min, out max, out open))
            {
                if (min.Length > 0) Add(P, stamp, "mature_height_min_m", min, Height);
                if (max.Length > 0) Add(P, stamp, "mature_height_m", max, Height);
                // An open range has no maximum, so the original wording goes to height_text. "More
                // than 5m" gives mature_height_min_m "5" and height_text "More than 5m", with no
                // mature_height_m.
                if (open) Add(P, stamp, "height_text", Height);
            }
            string Spread = r.Get("PlantSpreadRanges");
            if (Range(Spread, out min, out max, out open))
            {
                if (min.Length > 0) Add(P, stamp, "mature_spread_min_m", min, Spread);
                if (max.Length > 0) Add(P, stamp, "mature_spread_m", max, Spread);
                if (open) Add(P, stamp, "spread_text", Spread);
            }
            return P;
        }

        public static string SeasonMonths(string seasons)
        {
            // A set, so overlapping seasons such as "Year round, Spring" do not repeat months.
            // Winter spans the year's end as 12, 1 and 2. Unknown words add nothing, and
            // MonthsText then receives an empty set.
            var S = new HashSet<int>();
            foreach (string Season in PlantFields.Split(seasons))
            {
                switch (Season.Trim().ToLowerInvariant())
                {
                    case "spring": S.Add(3); S.Add(4); S.Add(5); break;
                    case "summer": S.Add(6); S.Add(7); S.Add(8); break;
                    case "autumn": case "fall": S.Add(9); S.Add(10); S.Add(11); break;
                    case "winter": S.Add(12); S.Add(1); S.Add(2); break;
                    case "year round": case "all year":
                        for (int M = 1; M <= 12; M++) S.Add(M);
                        break;
                }
            }
            return PlantFields.MonthsText(S);
        }

        private static void Add(Dictionary<string, string> p, List<string> stamp, string key, string value) { Add(p, stamp, key, value, null); }

        /// <summary>
        /// Trims the value and logs the key to the stamp, with the source text when the value was
        /// derived: "mature_height_m ← \"2 - 5 m\"". Plan matches these entries by key to build
        /// aub_fills.
        /// </summary>
        private static void Add(Dictionary<string, string> p, List<string> stamp, string key, string value, string readFrom)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            p[key] = value.Trim();
            if (stamp != null) stamp.Add(readFrom == null ? key : key + " ← \"" + readFrom + "\"");
        }

        // ------------------------------------------------------------------------------ photographs

        /// <summary>Slot 0 is the plant's own picture, slot 1 the leaf, slot 2 the flower. Slot 3 is
        /// fruit, and is given to the bark, then to the other picture, only when AUB has no fruit
        /// picture.</summary>
        private static string SlotPhoto(Record r, int slot, out string kind)
        {
            // Callers pass slots 0 to 3. Slot 3 takes the first of Fruit, Bark and Other that the
            // record has; each other slot has only its one kind. kind reports which kind was
            // found, so FilePhotos can name the file after it; both are null when the record has
            // none.
            kind = null;
            string Order = slot == 3 ? "Fruit,Bark,Other" : SlotKinds[slot];
            foreach (string Wanted in Order.Split(','))
            {
                string File_;
                if (r.Photos.TryGetValue(Wanted, out File_)) { kind = Wanted; return File_; }
            }
            return null;
        }

        // -------------------------------------------------------------------------------- a plan

        /// <summary>Reads AUB's file, matches every record against the softscaping cards, and plans.
        /// Touches nothing.</summary>
        public static List<Proposal> Plan()
        {
            // The plan is empty when there are no records or no top-level category named
            // Softscape. Only shelves directly under Softscape count, so cards on deeper shelves
            // are neither matched nor chosen for new plants.
            var Out = new List<Proposal>();
            List<Record> Records = Read(Folder);
            if (Records.Count == 0) return Out;

            var Cats = Db.Library.Categories();
            Category Softscape = null;
            foreach (var C in Cats) if (C.ParentId == null && string.Equals(C.Name, "Softscape", StringComparison.OrdinalIgnoreCase)) { Softscape = C; break; }
            if (Softscape == null) return Out;
            var Groups = new List<Category>();
            foreach (var C in Cats) if (C.ParentId == Softscape.Id) Groups.Add(C);

            var ById = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            var ByName = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            var ByBinomial = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            var BySynonym = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
            Dictionary<string, string> Ids = null, Syns = null;
            // A failure here is logged and leaves the dictionary null. Matching by stored id or by
            // card synonym is then skipped instead of stopping the plan.
            try { Ids = Db.GetPropForAllBlocks("aub_id"); }
            catch (Exception FErr) { Fault.Note("AubImport — the ids already imported", FErr); }
            try { Syns = Db.GetPropForAllBlocks("synonym"); }
            catch (Exception FErr) { Fault.Note("AubImport — the cards' synonyms", FErr); }
            var Cards = new List<BlockDef>();
            foreach (BlockDef B in Db.GetAllBlocks())
            {
                bool Soft = false;
                foreach (Category G in Groups) if (B.CategoryId == G.Id) { Soft = true; break; }
                if (!Soft) continue;
                Cards.Add(B);
                string Id;
                // For every index, the first card met under a key keeps it, so the order
                // GetAllBlocks returns settles ties between cards.
                if (Ids != null && Ids.TryGetValue(B.Id, out Id) && !string.IsNullOrWhiteSpace(Id) && !ById.ContainsKey(Id.Trim())) ById[Id.Trim()] = B;
                string N = Norm(B.Name);
                if (N.Length > 0 && !ByName.ContainsKey(N)) ByName[N] = B;
                // A page reference at the end of a card's name ("(p. 41)") does not keep the card from
                // standing for its plain binomial.
                bool Plain = IsPlainBinomial(System.Text.RegularExpressions.Regex.Replace(B.Name ?? "", @"\s*\(p\.\s*\d+\)\s*$", ""));
                string Bi = Binomial(B.Name);
                if (Plain && Bi.Length > 0 && !ByBinomial.ContainsKey(Bi)) ByBinomial[Bi] = B;
                string Syn;
                // Synonyms are indexed only for plain cards, and only synonyms whose binomial has
                // two words. A genus alone never stands for a card.
                if (Plain && Syns != null && Syns.TryGetValue(B.Id, out Syn))
                    foreach (string S in PlantFields.Split(Syn))
                    {
                        string SB = Binomial(S);
                        if (SB.Length > 0 && SB.IndexOf(' ') > 0 && !BySynonym.ContainsKey(SB)) BySynonym[SB] = B;
                    }
            }

            // Sorting puts records of one binomial together, with the plain species first and then
            // ordinal name order. This decides which of two records with the same normalized name
            // counts as the first: "Ficus sp." comes before "Ficus spp.".
            Records.Sort(delegate(Record A, Record C) {
                int By = string.Compare(Binomial(A.Name), Binomial(C.Name), StringComparison.Ordinal);
                if (By != 0) return By;
                // Under one binomial, the plain species comes before its cultivars and varieties.
                bool PlainA = IsPlainBinomial(A.Name), PlainC = IsPlainBinomial(C.Name);
                if (PlainA != PlainC) return PlainA ? -1 : 1;
                return string.Compare(A.Name, C.Name, StringComparison.Ordinal);
            });
            var TakenNames = new Dictionary<string, Record>(StringComparer.Ordinal);
            var QueuedNew = new HashSet<string>(StringComparer.Ordinal);
            foreach (Record Record_ in Records)
            {
                var Pr = new Proposal { Rec = Record_, Name = Record_.Name };
                string Key = Norm(Record_.Name);

                // Two records with one normalized name cannot both be written onto one card.
                Record First;
                // The later record gets a blocked proposal, so it still shows in the plan and is
                // counted as left out, but nothing is written for it.
                if (TakenNames.TryGetValue(Key, out First))
                {
                    Pr.Blocked = "the same name again in AUB — the first record is used";
                    Out.Add(Pr);
                    continue;
                }
                TakenNames[Key] = Record_;
                BlockDef Mine = null;
                // Matching tries the stored id, then the full normalized name. Only a plain
                // species then goes on to try the card binomials, the cards' synonyms, and last
                // its own synonyms against card names and binomials. A cultivar therefore matches
                // only by id or by its exact name.
                if (ById.TryGetValue(Record_.Id, out Mine)) Pr.MatchedBy = "AUB id";
                else if (ByName.TryGetValue(Key, out Mine)) Pr.MatchedBy = "name";
                else if (IsPlainBinomial(Record_.Name))
                {
                    string B = Binomial(Record_.Name);
                    if (ByBinomial.TryGetValue(B, out Mine)) Pr.MatchedBy = "binomial";
                    else if (BySynonym.TryGetValue(B, out Mine)) Pr.MatchedBy = "synonym";
                    else
                    {
                        foreach (string S in PlantFields.Split(Record_.Get("Synonyms")))
                        {
                            string SB = Binomial(S);
                            if (SB.IndexOf(' ') >= 0 && (ByName.TryGetValue(Norm(S), out Mine) || ByBinomial.TryGetValue(SB, out Mine))) { Pr.MatchedBy = "synonym"; break; }
                            // Cleared after each miss, so a loop that ends without a break leaves
                            // no card behind.
                            Mine = null;
                        }
                    }
                }

                // Card and verbatim fields are built for every record. A matched card takes only
                // what fits its blanks; a new card takes all of them.
                var Stamp = new List<string>();
                Dictionary<string, string> Card = CardFields(Record_, Stamp);
                Dictionary<string, string> Verbatim_ = Verbatim(Record_);

                if (Mine != null)
                {
                    Pr.BlockId = Mine.Id;
                    Pr.Existing = Mine;
                    Pr.ShelfId = Mine.CategoryId;
                    foreach (Category G in Groups) if (G.Id == Mine.CategoryId) { Pr.ShelfName = G.Name; break; }

                    // What the card reads right now.
                    var MineProps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // If the card's current values cannot be read, the record is blocked, so
                    // nothing is written onto a card whose blanks are unknown.
                    try { foreach (var KV in Db.GetBlockProps(Mine.Id)) MineProps[KV.Key] = KV.Value; }
                    catch (Exception FErr) { Fault.Note("AubImport — reading " + Mine.Name, FErr); Pr.Blocked = "the card \"" + Mine.Name + "\" could not be read — nothing is written to it"; Out.Add(Pr); continue; }

                    Pr.Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var Filled = new List<string>();
                    // Height and spread are each filled as a group, and only when all three of the
                    // group's keys are blank. A card with any book height keeps it and gets no
                    // partial numbers from the record.
                    bool NoHeight = Blank(MineProps, "mature_height_min_m") && Blank(MineProps, "mature_height_m") && Blank(MineProps, "height_text");
                    bool NoSpread = Blank(MineProps, "mature_spread_min_m") && Blank(MineProps, "mature_spread_m") && Blank(MineProps, "spread_text");

                    foreach (var KV in Card)
                    {
                        string Field = KV.Key;
                        // A card that already has any height or spread value skips all of that
                        // group's fields, minimum, maximum and text alike.
                        if (Field.StartsWith("mature_height", StringComparison.Ordinal) || Field == "height_text") { if (!NoHeight) continue; }
                        else if (Field.StartsWith("mature_spread", StringComparison.Ordinal) || Field == "spread_text") { if (!NoSpread) continue; }
                        else if (Field == "design_use")
                        {
                            // A card the book already wrote a design note onto keeps it: AUB's description
                            // is then set aside in the card's remarks (added only when remarks is empty),
                            // not written over the book's.
                            if (!Blank(MineProps, "design_use"))
                            {
                                // An identical design note is left alone. A different one keeps
                                // the book's text and offers the record's description as remarks
                                // instead.
                                if (Same(MineProps, "design_use", KV.Value)) continue;
                                if (Blank(MineProps, "remarks") && !Same(MineProps, "remarks", KV.Value))
                                {
                                    Pr.Props["remarks"] = KV.Value;
                                    Filled.Add("remarks ← Introduction");
                                }
                                continue;
                            }
                        }
                        else if (!Blank(MineProps, Field)) continue;

                        // Any other field reaches this point only when the card's value for it is
                        // blank.
                        Pr.Props[Field] = KV.Value;
                        // Picks the stamp entry for this field: the bare key, or the key followed
                        // by a space and its source. The space keeps "sun" from matching an entry
                        // such as "sunlight ← …".
                        foreach (string S in Stamp)
                            if (S == Field || S.StartsWith(Field + " ", StringComparison.Ordinal)) { Filled.Add(S); break; }
                    }

                    // Verbatim keys fill blanks. A non-blank one is replaced only when the card
                    // still holds HTML that differs from the record's cleaned text. Verbatim keys
                    // do not count toward Fills.
                    foreach (var KV in Verbatim_)
                    {
                        if (Blank(MineProps, KV.Key)) Pr.Props[KV.Key] = KV.Value;
                        else
                        {
                            string MineText;
                            // A reading the card still holds as HTML is replaced by the file's current text.
                            if (MineProps.TryGetValue(KV.Key, out MineText) && IsHtml(MineText) && !string.Equals(MineText, KV.Value, StringComparison.Ordinal))
                                Pr.Props[KV.Key] = KV.Value;
                        }
                    }

                    // New entries are appended to any aub_fills the card already has: "sun" plus
                    // "soil, mature_height_m ← \"2 - 5 m\"" gives "sun, soil, mature_height_m ←
                    // \"2 - 5 m\"".
                    if (Filled.Count > 0)
                    {
                        string Existing;
                        string All = string.Join(", ", Filled.ToArray());
                        Pr.Props["aub_fills"] = MineProps.TryGetValue("aub_fills", out Existing) && !string.IsNullOrWhiteSpace(Existing)
                            ? Existing + ", " + All : All;
                    }
                    Pr.Fills = Filled.Count;

                    // Only slots the card does not already use are offered. If the slots cannot be
                    // read, every slot with a photograph is offered, and Apply re-reads the slots
                    // and still fills only free ones.
                    Dictionary<int, string> Slots = null;
                    try { Slots = Db.GetBlockPhotoSlots(Mine.Id); }
                    catch (Exception FErr) { Fault.Note("AubImport — the slots of " + Mine.Name, FErr); }
                    Pr.Slots = new Dictionary<int, string>();
                    for (int Slot = 0; Slot < SlotKinds.Length; Slot++)
                        if (Slots == null || !Slots.ContainsKey(Slot))
                        {
                            string Photo, Kind;
                            Photo = SlotPhoto(Record_, Slot, out Kind);
                            if (Photo != null) Pr.Slots[Slot] = Photo;
                        }
                }
                else
                {
                    // A new card's shelf comes from the plant form. A record whose form has no
                    // matching shelf is blocked with the form named in the reason.
                    string Shelf = ShelfNameFor(Record_);
                    Category ShelfCat = Shelf == null ? null : PlantImport.ShelfFor(Shelf, Groups);
                    // Without a Herbaceous shelf, herbaceous plants go on the Perennials shelf.
                    if (ShelfCat == null && Shelf == "Herbaceous") ShelfCat = PlantImport.ShelfFor("Perennials", Groups);
                    if (ShelfCat == null) { Pr.Blocked = Shelf == null ? "AUB gives no plant form" : "no shelf named \"" + Shelf + "\" for AUB's form \"" + Record_.Get("TypeOfPlants") + "\""; Out.Add(Pr); continue; }
                    // New cards are keyed by shelf and normalized name; a second record on the
                    // same key is left out like a duplicate name.
                    if (!QueuedNew.Add(ShelfCat.Id + "|" + Key)) { Pr.Blocked = "the same name again in AUB — the first record is used"; Out.Add(Pr); continue; }

                    Pr.ShelfId = ShelfCat.Id;
                    Pr.ShelfName = ShelfCat.Name;
                    Pr.Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Splits on the first space only: "Olea europaea 'Picual'" gives genus "Olea"
                    // and species "europaea 'Picual'". A one-word name leaves species "".
                    string[] Parts = Record_.Name.Split(new[] { ' ' }, 2);
                    Pr.Props["genus"] = Parts[0];
                    Pr.Props["species"] = Parts.Length > 1 ? Parts[1] : "";
                    Pr.Props["botanical_name"] = Record_.Name;
                    // Card fields first, then the "aub_" fields. Region, source and aub_fills are
                    // set last, so they hold whatever came before.
                    foreach (KeyValuePair<string, string> KV in Card) Pr.Props[KV.Key] = KV.Value;
                    foreach (KeyValuePair<string, string> KV in Verbatim_) Pr.Props[KV.Key] = KV.Value;
                    Pr.Props["region"] = "Levant (AUB)";
                    Pr.Props["source"] = SourceName;
                    Pr.Props["aub_fills"] = "the card was made from AUB";

                    Pr.Slots = new Dictionary<int, string>();
                    // A new card is offered every slot for which the record has a photograph.
                    for (int Slot = 0; Slot < SlotKinds.Length; Slot++)
                    {
                        string Photo, Kind;
                        Photo = SlotPhoto(Record_, Slot, out Kind);
                        if (Photo != null) Pr.Slots[Slot] = Photo;
                    }
                }
                Out.Add(Pr);
            }
            return Out;
        }

        /// <summary>
        /// Missing, empty and whitespace-only values all count as blank.
        /// </summary>
        private static bool Blank(Dictionary<string, string> mine, string key) { string V; return !mine.TryGetValue(key, out V) || string.IsNullOrWhiteSpace(V); }
        /// <summary>
        /// Compares trimmed values ordinally, so differences in case or inner spacing count as
        /// different. A missing key is never the same.
        /// </summary>
        private static bool Same(Dictionary<string, string> mine, string key, string value) { string V; return mine.TryGetValue(key, out V) && string.Equals((V ?? "").Trim(), (value ?? "").Trim(), StringComparison.Ordinal); }

        public static bool HasWork(Proposal p)
        {
            // A blocked proposal never has work. A new card always has work, and a matched card
            // has work only when it has fields or photographs to write.
            if (p.Blocked != null) return false;
            if (p.BlockId == null) return true;
            return (p.Props != null && p.Props.Count > 0) || (p.Slots != null && p.Slots.Count > 0);
        }

        // --------------------------------------------------------------------------------- applying

        /// <summary>Files the photographs beside the library and creates or completes the cards, with
        /// one backup first when asked. Returns a summary of what was done.</summary>
        public static string Apply(List<Proposal> plan, bool backupFirst)
        {
            // A failed backup is logged and the import goes on without one; the summary then
            // carries no backup line.
            string Backup = null;
            if (backupFirst)
            {
                try { Backup = Db.BackupBeforeCleanup("aub-import"); }
                catch (Exception E) { Fault.Note("AubImport — backup", E); }
            }

            int Created = 0, Completed = 0, Untouched = 0, Blocked = 0, Photos = 0, Fields = 0, Failed = 0;
            var Shelves = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (Proposal Pr in plan)
            {
                // Each proposal is written inside its own try, so one failure is counted and
                // logged and the rest continue. Writes already made for that proposal, such as its
                // fields before a photo step throws, stay.
                if (Pr.Blocked != null) { Blocked++; continue; }
                try
                {
                    if (Pr.BlockId == null)
                    {
                        // Photographs are filed before the card is created, so the copy in slot 0,
                        // when there is one, becomes the card's main photograph at creation.
                        Dictionary<int, string> Files = FilePhotos(Pr);
                        string NoImg_;
                        Files.TryGetValue(0, out NoImg_);
                        string Id = Db.CreateDataCard(Pr.ShelfId, Pr.Name, "", "plant", NoImg_, Pr.Props);
                        if (Files.Count > 0) { Db.SetBlockPhotoSlots(Id, Files); Photos += Files.Count; }
                        Created++;
                        int So;
                        Shelves.TryGetValue(Pr.ShelfName ?? "", out So);
                        Shelves[Pr.ShelfName ?? ""] = So + 1;
                    }
                    else if (HasWork(Pr))
                    {
                        if (Pr.Props != null && Pr.Props.Count > 0) Db.SetBlockProps(Pr.BlockId, Pr.Props);
                        if (Pr.Slots != null && Pr.Slots.Count > 0)
                        {
                            Dictionary<int, string> Files = FilePhotos(Pr);
                            // Slots are read again at apply time and only slots still free are
                            // added, so a slot filled since the plan was made is kept.
                            Dictionary<int, string> Have = Db.GetBlockPhotoSlots(Pr.BlockId);
                            // A card that already has any slot or a main photograph keeps its main
                            // photograph. Only a card with no picture at all gets slot 0 as its
                            // main one.
                            bool Legacy = Have.Count > 0 || (Pr.Existing != null && !string.IsNullOrEmpty(Pr.Existing.PhotoPath));
                            foreach (KeyValuePair<int, string> KV in Files)
                                if (!Have.ContainsKey(KV.Key)) Have[KV.Key] = KV.Value;
                            Db.SetBlockPhotoSlots(Pr.BlockId, Have);
                            string First;
                            if (!Legacy && Have.TryGetValue(0, out First)) Db.SetBlockPhoto(Pr.BlockId, First);
                            Photos += Files.Count;
                        }
                        Fields += Pr.Fills;
                        Completed++;
                    }
                    else Untouched++;
                }
                catch (Exception E) { Failed++; Fault.Note("AubImport — " + Pr.Name, E); }
            }
            // Called once after every proposal, and any error from it is ignored.
            try { Db.LibraryChanged(); } catch { }

            // Each shelf that received new cards becomes "Shelf count", for example "Tree 3",
            // sorted by name.
            var Names = new List<string>();
            foreach (var KV in Shelves) Names.Add(KV.Key + " " + KV.Value);
            Names.Sort(StringComparer.OrdinalIgnoreCase);

            var M = new StringBuilder();
            // Two new cards, one on Shrubs and one on Tree, plus one completed card with three
            // fields read "2 plants added … (Shrubs 1 · Tree 1) · 1 of your card filled where
            // blank, 3 fields."
            M.Append(Created).Append(" plant").Append(Created == 1 ? "" : "s").Append(" added from AUB on the Levant (AUB) region");
            if (Names.Count > 0) M.Append(" (").Append(string.Join(" · ", Names.ToArray())).Append(")");
            if (Completed > 0) M.Append(" · ").Append(Completed).Append(" of your card").Append(Completed == 1 ? "" : "s").Append(" filled where blank, ").Append(Fields).Append(" field").Append(Fields == 1 ? "" : "s");
            if (Untouched > 0) M.Append(" · ").Append(Untouched).Append(" already complete");
            if (Photos > 0) M.Append(" · ").Append(Photos).Append(" photographs");
            if (Blocked > 0) M.Append(" · ").Append(Blocked).Append(" left out");
            if (Failed > 0) M.Append(" · ").Append(Failed).Append(" could not be written (see the fault log)");
            M.Append('.');
            if (Backup != null) M.Append("\nBackup: ").Append(Path.GetFileName(Backup));
            M.Append("\n\nEvery value is AUB's words; a range read into numbers says so on the card (aub_fills). The book's cards keep the book's words — AUB filled blanks only.");
            return M.ToString();
        }

        private static string PhotoDir(Proposal p)
        {
            // The library's Photos/Softscape folder, with a sub-folder named after the sanitized
            // shelf ("Plants" when there is none), passed to LibraryHome.PhotoDir together with
            // the category name.
            return LibraryHome.PhotoDir("Softscape", Path.Combine(Path.Combine(Path.Combine(Db.LibraryRoot, "Photos"), "Softscape"), BlockHarvester.Sanitize(p.ShelfName ?? "Plants")));
        }

        private static Dictionary<int, string> FilePhotos(Proposal p)
        {
            // Returns slot number to filed path. After a failure the error is logged and only the
            // slots filed before it are returned.
            var Out = new Dictionary<int, string>();
            if (p.Slots == null || p.Slots.Count == 0) return Out;
            try
            {
                string Root = PhotoDir(p);
                Directory.CreateDirectory(Root);
                string Base = BlockHarvester.Sanitize(p.Name);
                foreach (KeyValuePair<int, string> KV in p.Slots)
                {
                    string Src = KV.Value;
                    string Kind;
                    // The kind is looked up again so a slot 3 filled from bark is filed as
                    // "…_aub_bark.jpg". SlotKinds names the file only when no kind is found.
                    SlotPhoto(p.Rec, KV.Key, out Kind);
                    string Dest = Path.Combine(Root, Base + "_aub_" + (Kind ?? SlotKinds[KV.Key]).ToLowerInvariant() + Path.GetExtension(Src));
                    // A photograph already filed is kept as it is.
                    if (!System.IO.File.Exists(Dest)) System.IO.File.Copy(Src, Dest);
                    Out[KV.Key] = Dest;
                }
            }
            catch (Exception E) { Fault.Note("AubImport — filing photographs for " + p.Name, E); }
            return Out;
        }

        // -------------------------------------------------------------------------- constants

        /// <summary>Every all.json field and the label it is shown under.</summary>
        public static readonly string[,] Labels = new string[,]
        {
            { "Family", "Family" },
            { "Pronounciation", "Pronunciation" },
            { "CommonFrenchName", "French name" },
            { "Varieties", "Varieties" },
            { "NativeOrigin", "Distribution Origin" },
            { "TypeOfPlants", "Plant Form" },
            { "PlantShapes", "Canopy Shape" },
            { "PlantHeightRanges", "Maximum Height at Maturity" },
            { "PlantSpreadRanges", "Maximum Spread at Maturity" },
            { "TimeToFullGrowth", "Age at Maturity" },
            { "GrowthRate", "Growth Rate" },
            { "LeafPersistance", "Leaf Habit" },
            { "LifeCycle", "Life Cycle" },
            { "LifeSpan", "Life Span (years)" },
            { "CanopySymmetry", "Canopy Symmetry" },
            { "CanopyDensity", "Canopy Density" },
            { "CanopyTexture", "Canopy Texture" },
            { "TrunkEstheticValues", "Trunk Showiness" },
            { "TrunkNumbers", "Trunk Number" },
            { "TrunkHasCrownshaft", "Trunk Has Crownshaft" },
            { "TrunkBreakage", "Trunk Breakage" },
            { "Littering", "Plant Produces Litter" },
            { "SurfaceRooting", "Plant Has Invasive Root" },
            { "Toxicity", "Plant is Toxic" },
            { "InvasivePotential", "Plant is Invasive" },
            { "PestsDiseaseSusceptibility", "Susceptibility to Pests and Diseases" },
            { "Pests", "Pests" },
            { "Diseases", "Diseases" },
            { "PruningRequirement", "Pruning Requirements" },
            { "LeafType", "Leaf Type" },
            { "LeafArrangement", "Leaf Arrangement" },
            { "LeafShape", "Leaf Shape" },
            { "LeafMargins", "Leaf Margin" },
            { "LeafVenation", "Leaf Venation" },
            { "LeafTextures", "Leaf Texture" },
            { "LeafLength", "Leaf Length (cm)" },
            { "GrowingSeasonColors", "Leaf Color" },
            { "ChanginSeasonColors", "Leaf Color, Changing Season" },
            { "LeafScent", "Leaf Scent" },
            { "LeafScents", "Leaf Scents" },
            { "FlowerColors", "Flower Color" },
            { "FlowerSeasons", "Flower Seasons" },
            { "FlowerType", "Flower Type" },
            { "FlowerSizeRange", "Flower Size (cm)" },
            { "FlowerScent", "Flower Scent" },
            { "FlowerScents", "Flower Scents" },
            { "FlowerSexuality", "Flower Sexuality" },
            { "FlowerShowiness", "Showy Flowers" },
            { "FruitColors", "Fruit Color" },
            { "FruitSeasons", "Fruit Seasons" },
            { "FruitType", "Fruit Type" },
            { "FruitSizeRanges", "Fruit Size (cm)" },
            { "FruitShowiness", "Showy Fruit" },
            { "EdibleParts", "Edible Parts" },
            { "RequiredLight", "Light Requirement" },
            { "RequiredWater", "Water Requirement" },
            { "SaltTolerance", "Water Quality (Salt) Tolerance" },
            { "RequiredSoil", "Soil" },
            { "RequiredSoilPh", "Soil pH" },
            { "DroughtTolerant", "Drought Tolerant" },
            { "FrostTolerant", "Frost Tolerant" },
            { "HeatTolerant", "Heat Tolerant" },
            { "ValidHardinessZones", "Hardiness Zones" },
            { "ValidHeatZones", "Heat Zones" },
            { "Usages", "Landscape Use" },
            { "Propagations", "Propagation" },
            { "GrassType", "Grass Type" },
            { "MowingHeight", "Mowing Height" },
            { "MowingRequirements", "Mowing Requirements" },
            { "CompanionPlants", "Companion Plants" },
            { "Notes", "Notes" },
            { "Synonyms", "Synonyms" },
            { "Images", "Photo credits" }
        };

        /// <summary>The fields that are not carried to the card under an "aub_" key: the record's
        /// bookkeeping, its photo flags, and the common names the card holds in fields of its own.</summary>
        private static readonly HashSet<string> NotVerbatim = new HashSet<string>(StringComparer.Ordinal)
            {
                "PlantId", "ScientificName", "Published", "EditedBy", "ApprovedBy", "LastModified",
                "InternalNote", "LightRequirements", "HasImagePlant", "HasImageLeaf", "HasImageFlower",
                "HasImageFruit", "HasImageBark", "HasImageOther", "CommonEnglishName", "CommonArabicName"
            };

        /// <summary>
        /// The array index is the slot number, and its length sets how many slots Plan offers.
        /// SlotPhoto widens slot 3 to Bark and Other.
        /// </summary>
        private static readonly string[] SlotKinds = { "Plant", "Leaf", "Flower", "Fruit" };

        // --------------------------------------------------------------------------- one decision

        public sealed class Proposal
        {
            /// <summary>
            /// The record behind the proposal; FilePhotos uses it to find each slot's photo kind
            /// again.
            /// </summary>
            public Record Rec;
            public string Name;
            public string ShelfId, ShelfName;
            /// <summary>
            /// Null for a new card; otherwise the matched card's id, which Apply writes to.
            /// </summary>
            public string BlockId;
            /// <summary>
            /// The matched card as it was at plan time. Apply uses its main photograph path to
            /// decide whether slot 0 becomes the main picture.
            /// </summary>
            public BlockDef Existing;
            /// <summary>
            /// Which index made the match ("AUB id", "name", "binomial" or "synonym"), or null for
            /// a new card.
            /// </summary>
            public string MatchedBy;
            /// <summary>
            /// For a new card, every field of the card; for a matched card, only the blanks to fill
            /// and the "aub_" values to set.
            /// </summary>
            public Dictionary<string, string> Props;
            /// <summary>
            /// Slot number to source photograph in the harvest's photos folder. FilePhotos copies
            /// them into the library before they reach a card.
            /// </summary>
            public Dictionary<int, string> Slots;
            /// <summary>
            /// When non-null, the reason the record is left out. Apply then counts it as left out
            /// and writes nothing.
            /// </summary>
            public string Blocked;
            /// <summary>
            /// How many book fields, remarks included, are filled on a matched card. Apply adds
            /// these to the summary's field count.
            /// </summary>
            public int Fills;
        }
    }
}
