using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LandscapeSuite.Core.Tables
{
    /// <summary>
    /// How this placed table differs from what the model would draw now.
    /// </summary>
    public sealed class TableDiff
    {
        public int RowsChanged;
        public int Quantities;       // how many of those were a quantity
        public List<string> Lines = new List<string>();
        public List<KeyValuePair<string, string>> Marks = new List<KeyValuePair<string, string>>();

        // Data columns differ, so the drawing was made from another view —
        // placed under a new name, or remade.  Not "healed": the two shapes
        // can say different things, so joining them would lie.
        public bool Columns;

        // The model's own words shifted since it was placed —
        // "the client changed the title" — without the columns moving.
        public bool Headings;

        // Any = "it changed" — Quantities among RowsChanged for the words.
        // Has to make true for Columns and Headings too: the check and the
        // command short-circuit on it, so a diff that by rows alone has
        // nothing to say names no shape at all and repaints none.
        public bool Any { get { return RowsChanged > 0 || Columns || Headings; } }

        /// <summary>Names the differences: "2 rows changed, 1 a quantity".</summary>
        public string Words()
        {
            return TableRules.ChangeWords(RowsChanged, Quantities, Columns || Headings);
        }

        public static TableDiff Of(TableImage placed, TableImage fresh, bool legacy = false)
        {
            TableDiff d = new TableDiff();
            if (placed == null || fresh == null) return d;

            // Legacy drawings kept the old loose comparison so Find still heals
            // them: a strict compare would call each one "changed" on the
            // first check.
            Func<string, string, bool> same = legacy ? new Func<string, string, bool>(LegacySame) : SameText;
            if (!legacy)
            {
                if (!SameList(placed.ColKeys, fresh.ColKeys))
                { d.Columns = true; d.Lines.Add("columns changed"); }
                else if (!SameText(placed.Title, fresh.Title) || !SameList(placed.ColHeads, fresh.ColHeads))
                { d.Headings = true; d.Lines.Add("headings changed"); }
            }

            // Keyed on the row key, never on rendered text.  A key seen twice
            // gets its own numbered entry rather than overwriting the first.
            Dictionary<string, ImageRow> was = Keyed(placed, legacy), now = Keyed(fresh, legacy);
            // Diffs are counted against the fresh image's quantity column; -1 when it has none, so
            // no change is ever counted as a quantity.
            int qty = fresh.ColKeys.IndexOf("qty");

            // Only rows the two images share are compared, and only on columns both
            // have — otherwise one column renamed in the model reads as every row
            // in the schedule having changed.
            foreach (var pair in now)
            {
                ImageRow p;
                // A key with no placed row counts as a changed row, marked "New", and has no cells
                // to compare.
                if (!was.TryGetValue(pair.Key, out p)) { d.RowsChanged++; d.Lines.Add(Show(pair.Value.Key) + " new row"); d.Marks.Add(new KeyValuePair<string,string>(pair.Value.Key ?? "", "New")); continue; }

                bool any = false, qtyDiff = false;
                string qLine = null;
                var cells = new List<string>();
                for (int c = 0; c < fresh.ColKeys.Count; c++)
                {
                    // Columns are matched by key, not position, so a column moved within the table
                    // still compares against its own cells.
                    int q = placed.ColKeys.IndexOf(fresh.ColKeys[c]);
                    if (q < 0) continue;
                    // A row shorter than the column list yields null here, and a null side is
                    // skipped rather than counted as a change.
                    string a = q < p.Cells.Count ? p.Cells[q] : null, b = c < pair.Value.Cells.Count ? pair.Value.Cells[c] : null;
                    if (a == null || b == null || same(a, b)) continue;
                    any = true;
                    // Only the quantity column's line is kept apart, so the list reads quantity
                    // first, then the other cells of the row.
                    if (c == qty) { qtyDiff = true; qLine = Show(pair.Value.Key) + " " + Arrow(a, b); }
                    else cells.Add(Show(pair.Value.Key) + " " + (c < fresh.ColHeads.Count ? fresh.ColHeads[c] : fresh.ColKeys[c]) + ": " + TableRules.PlainText(a) + " → " + TableRules.PlainText(b));
                }

                if (!any) continue;
                d.RowsChanged++;
                if (qtyDiff)
                {
                    d.Quantities++;
                    d.Lines.Add(qLine);
                    // The mark is signed only when both quantities parse with the same unit;
                    // otherwise it falls back to "Changed".
                    d.Marks.Add(new KeyValuePair<string,string>(pair.Value.Key ?? "", QtyMark(p, pair.Value, placed, fresh)));
                }
                else
                    d.Marks.Add(new KeyValuePair<string,string>(pair.Value.Key ?? "", "Changed"));
                d.Lines.AddRange(cells);
            }
            // Placed keys missing now count as changed rows but get no mark, since the fresh table
            // has no row to carry one.
            foreach (var pair in was)
                if (!now.ContainsKey(pair.Key)) { d.RowsChanged++; d.Lines.Add(Show(pair.Value.Key) + " gone"); }
            return d;
        }

        private static string Show(string key) { return string.IsNullOrEmpty(key) ? "a row" : key; }

        // Formatting works on plain text: the placed cell may be middot-joined.
        // When both sides end in the same unit and neither is middot-joined,
        // the unit is written once.
        internal static string Arrow(string a, string b)
        {
            string pa = TableRules.PlainText(a), pb = TableRules.PlainText(b);
            int i = pa.LastIndexOf(' '), j = pb.LastIndexOf(' ');
            // Example: "12 m²" to "15 m²" gives "12 → 15 m²"; a middot-joined cell keeps both
            // sides whole.
            if (i > 0 && j > 0 && pa.IndexOf('\u00b7') < 0 && pb.IndexOf('\u00b7') < 0
                && string.Equals(pa.Substring(i), pb.Substring(j), StringComparison.Ordinal))
                return pa.Substring(0, i) + " → " + pb;
            return pa + " → " + pb;
        }

        /// <summary>Signed, when the number leads the two cells.</summary>
        private static string QtyMark(ImageRow was, ImageRow now, TableImage placed, TableImage fresh)
        {
            try
            {
                string a = TableRules.PlainText(placed.QtyOf(was) ?? "");
                string b = TableRules.PlainText(fresh.QtyOf(now) ?? "");
                double x, y; string u1, u2;
                if (Lead(a, out x, out u1) && Lead(b, out y, out u2) && u1 == u2)
                {
                    // Example: 12 m² placed and 9 m² now gives d = -3, shown as "−3 m²"; a count
                    // word drops the unit.
                    double d = y - x; string m = TableRules.FmtNumber(Math.Abs(d), TableFace.IsCountWord(u1));
                    return (d >= 0 ? "+" : "−") + m + (TableFace.IsCountWord(u1) ? "" : " " + u1);
                }
            }
            catch (System.Exception) { }
            return "Changed";
        }

        private static bool Lead(string s, out double v, out string unit)
        {
            v = 0; unit = "";
            // A middot-joined cell holds more than one figure, so no single leading number is read
            // from it.
            if (string.IsNullOrEmpty(s) || s.IndexOf('\u00b7') >= 0) return false;
            int sp = s.IndexOf(' ');
            string num = sp < 0 ? s : s.Substring(0, sp);
            unit = sp < 0 ? "" : s.Substring(sp + 1).Trim();
            // Thousands commas are dropped and the invariant culture is used, so "1,250" reads as
            // 1250 on any machine.
            return double.TryParse(num.Replace(",", ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        private static Dictionary<string, ImageRow> Keyed(TableImage img, bool loose)
        {
            var d = new Dictionary<string, ImageRow>(StringComparer.Ordinal);
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ImageRow r in img.Rows)
            {
                if (r == null || r.Kind != 'd') continue;    // bands and totals are not data rows
                string k = loose ? Loose(r.Key) : (r.Key ?? "");
                // n is 0 the first time a key is seen; later copies become "key#2", "key#3" in
                // order of appearance.
                int n; seen.TryGetValue(k, out n);
                seen[k] = n + 1;
                // Numbering follows row order, so two duplicates swapping places compare each
                // against the other.
                d[n == 0 ? k : k + "#" + (n + 1)] = r;
            }
            return d;
        }

        // Stored values are plain text after the build, but the placed image may
        // carry a middot join and a spaced run.
        internal static bool SameText(string a, string b)
        {
            return string.Equals(TableRules.PlainText(a), TableRules.PlainText(b), StringComparison.Ordinal);
        }

        // The old compare: drops case, commas, "no." and repeated spacing.
        internal static bool LegacySame(string a, string b)
        {
            return string.Equals(Loose(a), Loose(b), StringComparison.Ordinal);
        }

        private static string Loose(string s)
        {
            string t = TableRules.PlainText(s).ToLowerInvariant().Replace(",", "").Replace(" no.", "");
            // A trailing "no." with no space before it is also dropped, so "12no." and "12" read
            // the same.
            if (t.EndsWith("no.")) t = t.Substring(0, t.Length - 3);
            var sb = new StringBuilder(); bool space = false;
            foreach (char c in t)
            {
                if (char.IsWhiteSpace(c)) { if (!space) sb.Append(' '); space = true; }
                else { sb.Append(c); space = false; }
            }
            return sb.ToString().Trim();
        }

        private static bool SameList(List<string> a, List<string> b)
        {
            // Two null lists are equal; one null and one empty are not.
            if (a == null || b == null) return object.ReferenceEquals(a, b);
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (!string.Equals(a[i], b[i], StringComparison.Ordinal)) return false;
            return true;
        }
    }
}
