/*
 * Manages the finish names a piece offers, kept as free text. Split turns text into distinct
 * trimmed names. List merges the maker's names, the finishes found on size rows and the user's own
 * names into chips, in that order, keeping the first of any names that differ only in case. AddOwn
 * and RemoveOwn return rewritten own text rather than changing anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    public sealed class FinishChip
    {
        public string Name;
        public bool Yours;
        public override string ToString() => Name + (Yours ? " (yours)" : "");
    }

    public static class FurnitureFinishes
    {
        public const string MakerProp = "finish";
        public const string OwnProp = "finish_own";

        public static List<string> Split(string text)
        {
            var outp = new List<string>();
            if (string.IsNullOrWhiteSpace(text)) return outp;
            foreach (var raw in text.Split(new[] { ',', ';', '·', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Example: " - Oak. " trims to "- Oak.", loses the dot and dash to " Oak", then
                // trims to "Oak".
                string t = raw.Trim().Trim('.', '-').Trim();
                if (t.Length > 0 && !outp.Any(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase)))
                    outp.Add(t);
            }
            return outp;
        }

        public static List<FinishChip> List(string makerText, IEnumerable<BlockSize> sizes, string ownText)
        {
            var outp = new List<FinishChip>();
            Func<string, bool> Has = n => outp.Any(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase));

            HashSet<string> own = new HashSet<string>(Split(ownText), StringComparer.OrdinalIgnoreCase);

            foreach (string n in Split(makerText))
                if (!Has(n)) outp.Add(new FinishChip { Name = n });

            foreach (BlockSize s in sizes ?? Enumerable.Empty<BlockSize>())
            {
                string f = (s == null ? "" : (s.Finish ?? "")).Trim();
                if (f.Length == 0 || Has(f)) continue;
                // A row's finish is marked as the user's only when the own text also names it.
                bool yours = own.Any(o => string.Equals(o, f, StringComparison.OrdinalIgnoreCase));
                outp.Add(new FinishChip { Name = f, Yours = yours });
            }

            // Own names that neither the maker nor any row has supplied are added last, all marked
            // as the user's.
            foreach (string n in Split(ownText))
                if (!Has(n)) outp.Add(new FinishChip { Name = n, Yours = true });

            return outp;
        }

        public static string AddOwn(string ownText, string makerText, IEnumerable<BlockSize> sizes,
            string name, out string why)
        {
            why = null;
            string n = (name ?? "").Trim();
            if (n.Length == 0) { why = "Type the finish's name first."; return null; }
            // Refuses a name that any of the three sources already lists, ignoring case.
            if (List(makerText, sizes, ownText).Any(x => string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase)))
            { why = n + " is already on the list."; return null; }

            var list = Split(ownText);
            list.Add(n);
            // Newlines are one of Split's separators, so the result reads back as the same list.
            return string.Join("\n", list.ToArray());
        }

        public static string RemoveOwn(string ownText, string name)
        {
            var list = Split(ownText)
                .Where(o => !string.Equals(o, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            return string.Join("\n", list.ToArray());
        }

        public static bool IsYours(string ownText, string name)
        {
            string n = (name ?? "").Trim();
            return n.Length > 0 && Split(ownText)
                .Any(o => string.Equals(o, n, StringComparison.OrdinalIgnoreCase));
        }
    }
}
