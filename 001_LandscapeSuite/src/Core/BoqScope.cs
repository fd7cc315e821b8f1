using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The supply/install scope of bill-of-quantities lines: an item's stored selection, the lead its
    /// lines read, and the shape a selection gives an item's lines.
    /// </summary>
    public static class BoqScope
    {
        public enum Part { Whole, Supply, Install }

        /// <summary>
        /// The scope a line's lead says: "Supply and install" / "Supply" / "Install" — no neutral middle.
        /// Stored per item under <c>boq_scope_&lt;item id&gt;</c>.
        /// </summary>
        public enum Scope { Both, Supply, Install }

        public static readonly Scope[] All = { Scope.Both, Scope.Supply, Scope.Install };

        /// <summary>Store key (pure).</summary>
        public static string SettingKey(string itemId) { return SettingPrefix + itemId; }
        /// <summary>The store key prefix.</summary>
        public const string SettingPrefix = "boq_scope_";

        /// <summary>Parse the stored word (pure); garbage and blank read <c>Both</c>.</summary>
        public static Scope Parse(string stored)
        {
            // Trimmed and lower-cased so " Supply " and "SUPPLY" both parse; anything unknown,
            // including null, becomes Both.
            var s = (stored ?? "").Trim().ToLowerInvariant();
            if (s == "supply") return Scope.Supply;
            if (s == "install") return Scope.Install;
            return Scope.Both;
        }
        /// <summary>Store word (pure).</summary>
        public static string Store(Scope s) { return s == Scope.Install ? "install" : s == Scope.Supply ? "supply" : "both"; }
        /// <summary>Button words (pure).</summary>
        public static string Word(Scope s) { return s == Scope.Install ? "Install Only" : s == Scope.Supply ? "Supply Only" : "Supply and Install"; }
        /// <summary>The paste lead (pure) — no neutral middle.</summary>
        public static string Lead(Scope s) { return s == Scope.Install ? "Install" : s == Scope.Supply ? "Supply" : "Supply and install"; }

        /// <summary>
        /// A BOQ line's written part (pure) — read <i>off Words</i>: a line whose Words start with
        /// "Supply" is the supply part; "Planting", "Laying" and a "Footing Concrete" line are the install
        /// part; anything else is WHOLE.
        /// </summary>
        public static Part PartOf(PlantBeds.BoqLine l)
        {
            // A null line or null Words reads as Whole.
            string words = (l == null ? null : l.Words) ?? "";
            // Ordinal and case-sensitive: "supply ..." in lower case is not a supply part.
            if (words.StartsWith("Supply", StringComparison.Ordinal)) return Part.Supply;   // supply estimate + supply-only line ("Supply " + head)
            // Exact match only; "Planting trees" would read Whole.
            if (words == "Planting" || words == "Laying") return Part.Install;             // install act
            if (words.StartsWith("Footing Concrete", StringComparison.Ordinal)) return Part.Install; // install act
            return Part.Whole;      // standard: the sum tail
        }

        /// <summary>One line shaped for the sheet or paste — pure; Lead is the scope phrase set before it (empty where the line's Words already say its part).</summary>
        public sealed class Shaped { public PlantBeds.BoqLine Line; public string Lead = ""; }

        /// <summary>
        /// The selection's shape of an item's lines (pure): in a range that holds supply or install parts,
        /// those lines stand as they are and a line whose part the selection excludes is shed; every other
        /// line takes the selection's lead. When nothing is left, every line stands with the selection's
        /// lead.
        /// </summary>
        public static List<Shaped> Apply(IList<PlantBeds.BoqLine> lines, Scope scope)
        {
            var outList = new List<Shaped>();
            if (lines == null || lines.Count == 0) return outList;
            // Only when at least one line has its own part are parts shed; a list of only whole
            // lines never sheds anything.
            bool mixed = lines.Any(l => PartOf(l) != Part.Whole);
            foreach (var l in lines)
            {
                var part = PartOf(l);
                if (mixed && part != Part.Whole)                 // its own part's line, with its qty/price/area
                {
                    // Both keeps both parts; Supply drops install parts and Install drops supply
                    // parts.
                    if ((scope == Scope.Supply && part == Part.Install) || (scope == Scope.Install && part == Part.Supply)) continue; // shed
                    outList.Add(new Shaped { Line = l }); // lead already true in Words
                }
                else                  // a whole line: the selection's lead stands before it
                    outList.Add(new Shaped { Line = l, Lead = Lead(scope) });
            }
            // When the selection sheds every line, all lines are restored with the lead so the
            // item never vanishes from the bill.
            if (outList.Count == 0)   // nothing in scope: every line stands with the selection's lead
                foreach (var l in lines) outList.Add(new Shaped { Line = l, Lead = Lead(scope) });
            return outList;
        }

        /// <summary>The description text (pure) — lead + name, then " — " and the spec when there is one.</summary>
        public static string Description(string lead, string name, string spec)
        {
            string n = (name ?? "").Trim();
            // An empty name leaves just the lead; an empty lead leaves just the name. Example:
            // "Supply" + "Bench" gives "Supply Bench".
            string head = string.IsNullOrEmpty(lead) ? n : (n.Length > 0 ? lead + " " + n : lead);
            // A blank or whitespace spec adds no dash.
            return !string.IsNullOrWhiteSpace(spec) ? head + " — " + spec.Trim() : head;
        }

        /// <summary>
        /// The supply spec for a furniture line (pure) — maker and code "or equivalent", size (or its
        /// label), materials and finish, capacity, then the fixing, joined by "; ". An unfilled field
        /// contributes nothing; no size gives an empty spec.
        /// </summary>
        public static string FurnitureSpec(string maker, LandscapeSuite.Data.BlockSize size)
        {
            // No size row means no spec, even when a maker is known.
            if (size == null) return "";
            var parts = new List<string>();
            string brand = (maker ?? "").Trim(), code = (size.Code ?? "").Trim();
            // Either part may be empty; trimming keeps a lone maker or a lone code without stray
            // spaces.
            string model = (brand + " " + code).Trim();
            if (model.Length > 0) parts.Add(model + " or equivalent");
            string dims = FurnitureSizes.DimsWords(size);
            if (dims.Length > 0) parts.Add(dims);
            else { string label = FurnitureSizes.LabelOf(size); if (label.Length > 0) parts.Add(label); }
            string[] mat = new[] { (size.Materials ?? "").Trim(), (size.Finish ?? "").Trim() }.Where(x => x.Length > 0).ToArray();
            if (mat.Length > 0) parts.Add(string.Join(", ", mat));
            string capacity = (size.Capacity ?? "").Trim(); if (capacity.Length > 0) parts.Add(capacity);
            string fixing = (size.Fixing ?? "").Trim(); if (fixing.Length > 0) parts.Add(fixing);
            return string.Join("; ", parts.ToArray());
        }

        /// <summary>
        /// The size row whose key matches the row's variant key (case-insensitive), if EXACTLY one does
        /// (pure); an ambiguous claim is NO claim.
        /// </summary>
        public static LandscapeSuite.Data.BlockSize SizeOfRow(IList<LandscapeSuite.Data.BlockSize> sizes, string rowVariantKey)
        {
            if (sizes == null || string.IsNullOrEmpty(rowVariantKey)) return null;
            // Rows are matched through FurnitureSizes.KeyOf, and null rows are skipped.
            var ofRow = sizes.Where(s => s != null && string.Equals(FurnitureSizes.KeyOf(s), rowVariantKey, StringComparison.OrdinalIgnoreCase)).ToList();
            // Two or more matches give null, just like no match, so a duplicate key never picks an
            // arbitrary row.
            return ofRow.Count == 1 ? ofRow[0] : null;
        }
    }
}
