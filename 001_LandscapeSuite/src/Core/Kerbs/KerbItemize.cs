using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Kerbs
{
    /// <summary>
    /// Itemizing a kerb's runs in the schedule: the "Every Run" column lists each run laid of the
    /// row's variant, by its drawing and its length. A row carries its runs packed in one string
    /// (RunsEvery): runs apart by U+0003, each its drawing then its length in metres, '|' between.
    /// </summary>
    public static class KerbItemize
    {
        /// <summary>The table column's key.</summary>
        public const string ColumnKey = "runs";
        private const char Sep = '\u0003';
        private const char F = '|';
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static List<KeyValuePair<string, double>> Read(string text)
        {
            var runs = new List<KeyValuePair<string, double>>();
            if (string.IsNullOrEmpty(text)) return runs;
            foreach (string item in text.Split(Sep))
            {
                int at = item.LastIndexOf(F);
                double m;
                // An entry with no length that parses is skipped rather than guessed at.
                if (at < 0 || !double.TryParse(item.Substring(at + 1), NumberStyles.Float, Inv, out m)) continue;
                runs.Add(new KeyValuePair<string, double>(item.Substring(0, at), m));
            }
            return runs;
        }

        private static string Write(IEnumerable<KeyValuePair<string, double>> runs)
        {
            return string.Join(Sep.ToString(), runs.Select(r => (r.Key ?? "").Replace(F, ' ').Replace(Sep, ' ') + F + r.Value.ToString("R", Inv)).ToArray());
        }

        /// <summary>The runs with every length multiplied by k (a change of unit).</summary>
        public static string Scaled(string text, double k)
        {
            return Write(Read(text).Select(r => new KeyValuePair<string, double>(r.Key, r.Value * k)));
        }

        /// <summary>The column's cell: one line per run, numbered under the row's code, longest
        /// first within a drawing.</summary>
        public static string Cell(string code, string text, string lenWord, double lenFactor)
        {
            var runs = Read(text);
            if (runs.Count == 0) return "";
            double f = lenFactor > 0 ? lenFactor : 1;
            string head = string.IsNullOrWhiteSpace(code) ? "Run" : code.Trim();
            var lines = new List<string>();
            int n = 0;
            foreach (var r in runs.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).ThenByDescending(x => x.Value))
            {
                n++;
                lines.Add(head + "-" + n.ToString(Inv) + " · " + (string.IsNullOrEmpty(r.Key) ? "This Drawing" : r.Key)
                    + " · " + (r.Value * f).ToString("#,##0.00", Inv) + " " + (lenWord ?? "m"));
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>Adds or removes the column in a selection: after the count when on and
        /// available, never twice.</summary>
        public static List<string> Columns(List<string> selected, bool on, bool available)
        {
            var r = (selected ?? new List<string>()).Where(k => !string.Equals(k, ColumnKey, StringComparison.Ordinal)).ToList();
            if (!on || !available) return r;
            int i = r.IndexOf("qty");
            r.Insert(i < 0 ? r.Count : i + 1, ColumnKey);
            return r;
        }
    }
}
