using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    // The kinds of hardscape. A contractor's list can carry kinds that aren't drawn kinds
    // (sandstone blends, aggregate, travertine), so what they type is matched to a drawn kind
    // by its words, and "" answers when nothing is close.
    public static class HardscapeMaterials
    {
        // The property key a drawn path's material is stored under.
        public const string Prop = "material";

        // Every drawn kind, in a fixed order: readers go by index, so new kinds only ever
        // join at the end.
        public static readonly string[] Drawn = new[]
        {
            "Granite", "Marble", "Basalt", "Limestone",
            "Sandstone", "Concrete", "Porcelain", "Clay Brick",
        };

        // The id of a seeded kind: "hm-", then the name lowercased with spaces to hyphens.
        // "Clay Brick" -> "hm-clay-brick".
        public static string SeedId(string drawn)
            => "hm-" + (drawn ?? "").ToLowerInvariant().Replace(' ', '-');

        // Words that point at a drawn kind without naming it.
        private static readonly string[][] Near = new[]
        {
            new[] { "brick",       "Clay Brick"  },
            new[] { "clay",        "Clay Brick"  },
            new[] { "terracotta",  "Clay Brick"  },
            new[] { "ceramic",     "Porcelain"   },
            new[] { "porcelain",   "Porcelain"   },
            new[] { "travertine",  "Limestone"   },
            new[] { "slate",       "Basalt"      },
            new[] { "quartzite",   "Sandstone"   },
            new[] { "precast",     "Concrete"    },
            new[] { "cement",      "Concrete"    },
            new[] { "terrazzo",    "Concrete"    },
        };

        // The drawn kind closest to what was typed, or "" when none is.
        public static string Nearest(string typed)
        {
            var t = (typed ?? "").Trim();
            if (t.Length == 0) return "";

            // Punctuation and separators split words, so "Slate (grey)" yields "slate" and "grey".
            var words = t.ToLowerInvariant()
                .Split(new[] { ' ', '-', '_', '/', ',', '.', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);

            // A drawn kind named outright, whole or as one of the words.
            foreach (var d in Drawn)
            {
                var one = d.ToLowerInvariant();
                // A whole-text match is tried first, so the exact kind wins before any word test.
                if (string.Equals(t, d, StringComparison.OrdinalIgnoreCase)) return d;
                // A one-word kind must equal a whole word: "granites" does not match "Granite"
                // here.
                if (!one.Contains(" ") && words.Contains(one)) return d;
                // A two-word kind is matched only as the same words in a row, so "clay-brick" or
                // "Clay_Brick" finds "Clay Brick" once split and rejoined with single spaces.
                if (one.Contains(" ") && (" " + string.Join(" ", words) + " ").Contains(" " + one + " ")) return d;
            }

            // Otherwise a known word, matched exactly or, when it has at least five letters,
            // as the start of a longer word; the first entry in the table that matches wins.
            foreach (var p in Near)
            {
                // The five-letter floor keeps short keys like "clay" and "brick" from matching as
                // prefixes: "bricks" still hits "brick", but "clayish" misses "clay".
                if (words.Any(w => w == p[0] ||
                    (w.Length > p[0].Length && w.StartsWith(p[0], StringComparison.Ordinal) && p[0].Length >= 5))) return p[1];
            }
            return "";
        }

        // The drawn kind with this name, ignoring case; "" for one that isn't drawn.
        public static string NormDrawn(string s)
        {
            return Drawn.FirstOrDefault(d => string.Equals(d, (s ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "";
        }

        // The entry whose name is these words, ignoring case and surrounding spaces.
        public static HardscapeMaterial Find(IEnumerable<HardscapeMaterial> list, string words)
        {
            var w = (words ?? "").Trim();
            if (w.Length == 0 || list == null) return null;
            return list.FirstOrDefault(m =>
                m != null && string.Equals((m.Name ?? "").Trim(), w, StringComparison.OrdinalIgnoreCase));
        }

        // A contractor's list as it is seeded: every drawn kind first, then each typed name not
        // already in it, matched to its nearest drawn kind.
        public static System.Collections.Generic.List<HardscapeMaterial> FromTyped(IEnumerable<string> typed)
        {
            var list = new System.Collections.Generic.List<HardscapeMaterial>();
            // Sort runs on without a gap from the drawn kinds into the typed ones: eight drawn
            // kinds take 0 to 7, and the first typed name gets 8.
            int sort = 0;
            foreach (var drawn in Drawn)
                list.Add(new HardscapeMaterial { Id = SeedId(drawn), Name = drawn, DrawnAs = drawn, Sort = sort++ });
            foreach (var s in typed ?? Enumerable.Empty<string>())
            {
                var name = (s ?? "").Trim();
                // A typed name equal to a drawn kind, in any case, is skipped, as is a repeat
                // among the typed names, since each check runs against the list as it grows.
                if (name.Length == 0 || Find(list, name) != null) continue;
                // Typed entries get a fresh random id, unlike seeded ones, so seeding the same
                // names twice gives different ids; DrawnAs may be "" when nothing is near.
                list.Add(new HardscapeMaterial { Id = Guid.NewGuid().ToString("N"), Name = name, DrawnAs = Nearest(name), Sort = sort++ });
            }
            return list;
        }

        // What is wrong with a list being edited, or null when nothing is: every entry needs a
        // name and no name may repeat. A drawn kind may repeat.
        public static string Problem(IEnumerable<HardscapeMaterial> list)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in list ?? Enumerable.Empty<HardscapeMaterial>())
            {
                // A null entry in the list would throw here; only names are checked.
                var name = (item.Name ?? "").Trim();
                if (name.Length == 0) return "An entry has no name yet.";
                // Names compare ignoring case after trimming, so "Granite" and " granite " count
                // as a repeat.
                if (!names.Add(name)) return name + " is in the list twice.";
            }
            return null;
        }
    }
}
