using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core
{
    // A colourway of an item — the colour a plant, a pot or a material comes in — and the
    // helpers that read, write and add to an item's list of them, kept as a JSON array in
    // the item's "colours" prop.
    public sealed class ItemColour
    {
        public string Id, Name, Hex, Code;
    }

    public static class ItemColours
    {
        // The prop an item's colour list lives in — a JSON array.
        public const string Prop = "colours";

        // #RRGGBB, upper-cased, or null when the string is not one. Three-digit forms read too,
        // but are written out in full.
        public static string NormHex(string s)
        {
            if (s == null) return null;
            string h = s.Trim().TrimStart('#');
            // "#abc" becomes "AABBCC", each digit doubled.
            if (h.Length == 3)
                h = new string(new[] { h[0], h[0], h[1], h[1], h[2], h[2] });
            if (h.Length != 6) return null;
            int n;
            // TryParse also confirms all six characters are hex digits; the parsed value itself is
            // not used.
            if (!int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n))
                return null;
            return "#" + h.ToUpperInvariant();
        }

        // Initials for the code of a colour: the first two letters of a one-word name, the
        // first letters of up to three words otherwise, "C" for none.
        public static string Initials(string name)
        {
            // The separators split words; then any other punctuation inside a word is stripped,
            // and a word left empty is dropped.
            var words = (name ?? "").Split(new[] { ' ', '-', '_', '/', '.' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray())).Where(w => w.Length > 0).ToList();
            if (words.Count == 0) return "C";
            // "Sage" gives "SA"; a one-letter word gives that letter alone.
            if (words.Count == 1) return words[0].Substring(0, Math.Min(2, words[0].Length)).ToUpperInvariant();
            // "Dark Slate Grey Blue" gives "DSG"; the fourth word is ignored.
            return new string(words.Take(3).Select(w => char.ToUpperInvariant(w[0])).ToArray());
        }

        // Letters and digits only, upper-cased, cut to four characters.
        public static string CleanCode(string s)
        {
            string x = new string((s ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            return x.Length > 4 ? x.Substring(0, 4) : x;
        }

        public static List<ItemColour> Of(IDictionary<string, string> props)
        {
            string raw = null;
            if (props != null) props.TryGetValue(Prop, out raw);
            return Parse(raw);
        }

        public static List<ItemColour> Parse(string json)
        {
            var list = new List<ItemColour>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            try
            {
                Json.Node root = Json.Parse(json);
                // Anything but an array at the top gives an empty list rather than a fault.
                if (root == null || root.Kind != Json.Kind.Arr || root.Items == null) return list;
                foreach (Json.Node n in root.Items)
                {
                    if (n == null || n.Kind != Json.Kind.Obj) continue;
                    string hex = NormHex(n["hex"] == null ? null : n["hex"].AsString);
                    // An entry without a readable colour is dropped, so every colour read has a
                    // valid upper-case hex.
                    if (hex == null) continue;
                    string name = (n["name"] == null ? null : n["name"].AsString) ?? "";
                    string code = CleanCode(n["code"] == null ? null : n["code"].AsString);
                    list.Add(new ItemColour {
                        Id = (n["id"] == null ? null : n["id"].AsString) ?? NewId(),
                        Name = name.Trim().Length == 0 ? hex : name.Trim(),
                        Hex = hex,
                        Code = code.Length == 0 ? Initials(name) : code });
                }
            }
            catch (Exception ex)
            {
                // A parse failure is noted, and the colours read before it are still returned.
                Fault.Note("ItemColours — the item's colour list did not read", ex);
            }
            return list;
        }

        public static string Write(IEnumerable<ItemColour> list)
        {
            var s = new StringBuilder("[");
            bool first = true;
            foreach (ItemColour c in list ?? Enumerable.Empty<ItemColour>())
            {
                // Colours with unreadable hex are left out of the written JSON, matching what
                // Parse would drop.
                if (c == null || NormHex(c.Hex) == null) continue;
                if (!first) s.Append(',');
                first = false;
                s.Append('{');
                Json.Prop(s, "id", string.IsNullOrEmpty(c.Id) ? NewId() : c.Id, true);
                Json.Prop(s, "name", (c.Name ?? "").Trim(), true);
                Json.Prop(s, "hex", NormHex(c.Hex), true);
                Json.Prop(s, "code", CleanCode(c.Code).Length == 0 ? Initials(c.Name) : CleanCode(c.Code), false);
                s.Append('}');
            }
            return s.Append(']').ToString();
        }

        // Add a colour to the list. Returns the refusal, else null; the colour added comes
        // back too.
        public static string Add(List<ItemColour> list, string name, string hex, out ItemColour added)
        {
            added = null;
            string h = NormHex(hex);
            if (h == null) return "That is not a colour — pick one, or type it as #RRGGBB.";
            // Comparison is against the stored Hex as is, so it finds a duplicate only when the
            // list holds normalised hex.
            ItemColour have = list.FirstOrDefault(c => string.Equals(c.Hex, h, StringComparison.OrdinalIgnoreCase));
            if (have != null) return "This item already comes in that colour (" + have.Name + ").";
            string nm = (name ?? "").Trim();
            if (nm.Length == 0) return "Give the colour its name — the schedule and the variant say it.";
            if (list.Any(c => string.Equals(c.Name, nm, StringComparison.OrdinalIgnoreCase)))
                return "There is already a colour called " + nm + " — give this one another name.";
            // The code is made unique only here; colours read by Parse can share codes.
            added = new ItemColour { Id = NewId(), Name = nm, Hex = h, Code = UniqueCode(list, Initials(nm)) };
            list.Add(added);
            return null;
        }

        // A code that no colour in the list already carries — the initials take a number to
        // break the tie.
        public static string UniqueCode(IEnumerable<ItemColour> list, string want)
        {
            var taken = new HashSet<string>(
                (list ?? Enumerable.Empty<ItemColour>()).Select(c => c.Code ?? ""), StringComparer.OrdinalIgnoreCase);
            string w = CleanCode(want);
            if (w.Length == 0) w = "C";
            if (!taken.Contains(w)) return w;
            for (int i = 2; i < 100; i++)
            {
                // Three characters of the initials plus the number keep the code within four
                // characters: "SA" taken gives "SA2", then "SA3"; "ABCD" gives "ABC2".
                string cand = CleanCode(w.Substring(0, Math.Min(3, w.Length)) + i.ToString(CultureInfo.InvariantCulture));
                if (!taken.Contains(cand)) return cand;
            }
            // With 2 to 99 all taken, the wanted code comes back even though it is taken.
            return w;
        }

        private static string NewId()
        {
            // Twelve hex characters of a new GUID.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        // A stock palette of stone colours, each a name and its hex.
        public static readonly string[][] Stones = new[] {
            new[] { "Black", "#1E1F21" }, new[] { "Charcoal", "#3B3D40" }, new[] { "Dark Grey", "#56595D" },
            new[] { "Mid Grey", "#8A8A86" }, new[] { "Light Grey", "#B7B7B2" }, new[] { "Silver", "#CFD0CC" },
            new[] { "White", "#EDEBE5" }, new[] { "Cream", "#E7DCC3" }, new[] { "Beige", "#D2BD98" },
            new[] { "Sand", "#C9A978" }, new[] { "Buff", "#B58E5E" }, new[] { "Yellow", "#D1AE55" },
            new[] { "Terracotta", "#B5643F" }, new[] { "Red", "#8E3B2E" }, new[] { "Brown", "#6B4A33" },
            new[] { "Green Grey", "#6F7A6A" } };
    }
}
