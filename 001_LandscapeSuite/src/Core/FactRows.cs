using System.Collections.Generic;
using System.Globalization;

namespace LandscapeSuite.Core
{
    // Fact rows (layers, layouts) compared by their own cells.
    public static class FactRows
    {
        // The columns a layer row carries.
        public static readonly string[] LayerColumns = new string[]
        {
            "name", "color", "linetype", "weight", "description", "plot",
            "off", "frozen", "locked", "xref", "things", "tags", "items", "kinds", "current",
            "reads", "styles"
        };

        // The columns a layout row carries.
        public static readonly string[] LayoutColumns = new string[]
        {
            "name", "style_sheet", "plot_styles", "transparency"
        };

        public static string Sig(IDictionary<string, object> row, string[] columns)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in columns)
            {
                object v = null;
                if (row != null) row.TryGetValue(c, out v);
                // Invariant culture keeps numbers and dates from rendering differently between
                // machines.
                var s = v == null || v is System.DBNull ? "\u0000null" : System.Convert.ToString(v, CultureInfo.InvariantCulture);
                // List cells are tab-joined; their entries are sorted so that order does not matter.
                if (c == "items" || c == "kinds" || c == "styles")
                {
                    if (s.IndexOf('\t') >= 0)
                    {
                        var parts = s.Split('\t');
                        System.Array.Sort(parts, System.StringComparer.Ordinal);
                        s = string.Join("\t", parts);
                    }
                }
                sb.Append(s.Replace('\u0001', ' ')).Append('\u0001');
            }
            return sb.ToString();
        }

        // Order-independent comparison: the same rows may arrive in a different sequence with nothing changed.
        public static bool Same(IEnumerable<IDictionary<string, object>> had,
            IEnumerable<IDictionary<string, object>> now, string[] columns)
        {
            var a = new List<string>();
            var b = new List<string>();
            if (had != null) foreach (var r in had) a.Add(Sig(r, columns));
            if (now != null) foreach (var r in now) b.Add(Sig(r, columns));
            // Differing counts fail at once; with equal counts, sorting both lists pairs rows up
            // regardless of their arrival order.
            if (a.Count != b.Count) return false;
            // Ordinal sorting gives both lists the same order no matter the culture; duplicates
            // must match in number too.
            a.Sort((x, y) => string.Compare(x, y, System.StringComparison.Ordinal));
            b.Sort((x, y) => string.Compare(x, y, System.StringComparison.Ordinal));
            for (int i = 0; i < a.Count; i++)
                if (!string.Equals(a[i], b[i], System.StringComparison.Ordinal)) return false;
            return true;
        }
    }
}
