/*
 * Maps an item's domain, own look and drawn-as kind to one of seven change kinds, and turns a
 * kind, domain or placed measure into the titles, hints and row words shown to the user. KindOf
 * chooses the kind, and the other kind-based methods branch on that result. Every method is static
 * and keeps no state beyond constants. The domains tested are "soft", "hard", "light" and "furn";
 * any other domain falls to generic wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Change what an item on this project is, one of seven ways. Variants,
    /// codes and sizes pick one of the item's own children; the two pickers
    /// pick anything in the library.
    /// </summary>
    internal static class ChangeItemKinds
    {
        public const string Symbol = "symbol";
        public const string Hatch = "hatch";
        public const string Variants = "variants";
        public const string Codes = "codes";
        public const string Sizes = "sizes";
        public const string PickSymbol = "pick-symbol";
        public const string PickHatch = "pick-hatch";

        public static readonly string[] All =
        {
            Symbol, Hatch, Variants, Codes, Sizes, PickSymbol, PickHatch,
        };

        public const double Width = 920, Height = 600;

        public const string NewWords = "new on this project · from the library";

        /// <summary>
        /// Domain comes before the item's own look, and the look before drawnAs. A "hard" item is
        /// Variants whatever it draws as, while a "soft" item with neither a block nor a hatch look
        /// of its own and drawnAs "hatch" becomes PickHatch; any other drawnAs gives PickSymbol.
        /// </summary>
        public static string KindOf(string domain, string ownLook, string drawnAs)
        {
            if (domain == "hard") return Variants;
            if (domain == "light") return Codes;
            if (domain == "furn") return Sizes;
            if (ownLook == "block") return Symbol;
            if (ownLook == Hatch) return Hatch;
            return drawnAs == Hatch ? PickHatch : PickSymbol;
        }

        public static bool IsPicker(string kind)
        {
            return kind == PickSymbol || kind == PickHatch;
        }

        public static bool PicksALook(string kind)
        {
            return kind == Variants || kind == Codes || kind == Sizes;
        }

        /// <summary>
        /// Symbol offers the keep choice only when the item does not draw as a hatch. Hatch and the
        /// three child-picking kinds never offer it, and both pickers always do.
        /// </summary>
        public static bool HasKeepChoice(string kind, string drawnAs)
        {
            if (kind == Symbol) return drawnAs != Hatch;
            return IsPicker(kind);
        }

        public static string RightTitle(string kind, string name)
        {
            string head = kind == Variants ? "Its Variants" :
                kind == Codes ? "Its Codes" :
                kind == Sizes ? "Its Sizes" :
                kind == PickSymbol ? "Pick Its Symbol" :
                kind == PickHatch ? "Pick Its Hatch" : "What It Draws As";
            return name + " · " + head;
        }

        public static string Hint(string kind, string name)
        {
            // The default branch covers PickSymbol and any unknown kind; a null name reads as
            // "It".
            switch (kind)
            {
                case Symbol: return "What they will draw as: its own symbol.";
                case Hatch: return "What they will draw as: its own hatch, over the same areas.";
                case Variants: return "Pick the variant they become. The picture is its hatch as it prints.";
                case Codes: return "Pick the code they become. The picture is the code's mark.";
                case Sizes: return "Pick the size they become. The plan its block draws, the seat edge amber.";
                case PickHatch: return (name ?? "It") + " has no hatch yet: pick it here. It becomes its hatch on this project, in the same act.";
                default: return (name ?? "It") + " has no symbol yet: pick it here. It becomes its symbol on this project, in the same act.";
            }
        }

        public static string OwnTileWords(string kind)
        {
            return kind == Hatch ? "Its Hatch" : "Its Symbol";
        }

        public static string Question(string domain, bool nameIt)
        {
            return nameIt ? " as which item on this project?" :
                " to which " + Noun(domain) + " on this project?";
        }

        public static string Noun(string domain)
        {
            return domain == "soft" ? "plant" :
                domain == "hard" ? "variant" :
                domain == "light" ? "fitting code" :
                domain == "furn" ? "piece and size" : "item";
        }

        public static string FindHint(string domain)
        {
            return domain == "soft"
                ? "Find by name, common name or code"
                : domain == "light" || domain == "furn"
                    ? "Find by name, code or maker"
                    : "Find by name or code";
        }

        public static string ListHead(string domainName)
        {
            return "On This Project · " + domainName;
        }

        /// <summary>
        /// Soft items are worded by their own look and ignore the child count. Other domains count
        /// children with a noun chosen by domain, unknown ones using "variant": light with 1 gives
        /// "1 code", furn with 0 gives "no sizes yet", and hard with 3 gives "3 variants".
        /// </summary>
        public static string RowWord(string domain, string ownLook, int children)
        {
            if (domain == "soft")
                return ownLook == "block" ? "draws as symbols"
                    : ownLook == Hatch ? "draws as an area" : "nothing to draw with yet";
            string noun = domain == "light" ? "code" :
                domain == "furn" ? "size" : "variant";
            return children == 0 ? "no " + noun + "s yet"
                : children + " " + noun + (children == 1 ? "" : "s");
        }

        /// <summary>
        /// The placed measure becomes words by its shape: an area ends in ²,
        /// a run ends in a length unit, anything else counts symbols.
        /// </summary>
        public static string DrawnWords(string placed)
        {
            string m = (placed ?? "").Trim();
            // Trimming first lets padded text such as " not drawn " match, so null, blank and "not
            // drawn" all give the same words.
            if (m.Length == 0 || m == "not drawn") return "nothing drawn yet";
            if (m.EndsWith("²", StringComparison.Ordinal))
                return "drawn as an area · " + m;
            // Units are matched with their leading space, so "40 m" and "40 mm" read as runs,
            // while a bare count such as "7" falls through to symbols.
            foreach (string unit in new[] { " m", " mm", " cm", " ft", " in" })
                if (m.EndsWith(unit, StringComparison.Ordinal))
                    return "drawn as a run · " + m;
            return "drawn as symbols · " + m;
        }

        /// <summary>
        /// The crossed-out line when what an item draws as and the look's
        /// kind disagree. Null when they agree or when either is unknown.
        /// </summary>
        public static string CrossedWords(string drawnAs, string lookKind)
        {
            if (string.IsNullOrEmpty(drawnAs) || string.IsNullOrEmpty(lookKind) ||
                drawnAs == lookKind) return null;
            // Once the two disagree, only the look kind picks the text; drawnAs counts only in the
            // agreement test.
            return lookKind == Hatch
                ? "draws as an area: it can't take a block"
                : "draws as symbols: it can't take a hatch";
        }

        public static string KeepTitle(string kind)
        {
            return kind == PickHatch ? "Keep the Hatch They Wear" : "Keep the Symbol They Wear";
        }

        public static string SwapTitle(string kind)
        {
            // Every kind but the two pickers, unknown kinds included, gets the own-symbol title.
            return kind == PickHatch ? "Use the Hatch Picked Above" :
                kind == PickSymbol ? "Use the Symbol Picked Above" : "Use the Item's Own Symbol";
        }

        /// <summary>
        /// Put the just-picked entry first, then the rest in their own order,
        /// leaving out nulls and any other entry with the picked one's id.
        /// A null pick leaves the order as it stands.
        /// </summary>
        public static List<T> NewcomerFirst<T>(IEnumerable<T> items, T got,
            Func<T, string> id)
        {
            // With items whose ids are "A", "b" and "C" and a pick whose id is "B", the result is
            // the pick, then A, then C. The id match ignores case, so "b" is dropped.
            List<T> arranged = new List<T>();
            if (got != null) arranged.Add(got);
            string keep = got == null ? null : id(got);
            // A null sequence yields only the pick, or an empty list when the pick is null too.
            foreach (T one in items ?? Enumerable.Empty<T>())
            {
                if (one == null) continue;
                // When the pick's id is null nothing is filtered, so an entry matching the pick
                // stays alongside it.
                if (keep == null ||
                    !string.Equals(id(one), keep, StringComparison.OrdinalIgnoreCase))
                    arranged.Add(one);
            }
            return arranged;
        }
    }
}
