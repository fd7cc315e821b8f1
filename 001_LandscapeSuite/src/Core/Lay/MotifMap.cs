/*
 * Keeps a pair of strings, "with" and a name, for each layer, with layer keys that ignore case.
 * Label falls back to the layer itself when there is no name. ToText escapes every part with
 * LayMotif.Esc, so '=', ',' and ';' inside values cannot break the format, and Parse reverses it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Lay
{
    // Layer → (with, name) map of a motif, case-insensitive on the layer.
    //  Stored as text: "V:1|layer=with,name;layer=with,name".
    public sealed class MotifMap
    {
        private readonly Dictionary<string, KeyValuePair<string, string>> _m =
            new Dictionary<string, KeyValuePair<string, string>>(StringComparer.OrdinalIgnoreCase);

        public MotifMap()
        {
        }

        public int Count
        {
            get { return _m.Count; }
        }

        public IEnumerable<string> Layers
        {
            get { return _m.Keys; }
        }

        public bool Has(string layer)
        {
            return layer != null && _m.ContainsKey(layer);
        }

        public string With(string layer)
        {
            KeyValuePair<string, string> entry;
            if (layer == null || !_m.TryGetValue(layer, out entry)) return null;
            return entry.Key;
        }

        public string Name(string layer)
        {
            KeyValuePair<string, string> entry;
            if (layer == null || !_m.TryGetValue(layer, out entry)) return null;
            return entry.Value;
        }

        public void Set(string layer, string with, string name)
        {
            // A null or empty layer is ignored; null values are stored as "".
            if (string.IsNullOrEmpty(layer)) return;
            // Setting a layer that differs only in case replaces the value but keeps the key
            // spelling first stored.
            _m[layer] = new KeyValuePair<string, string>(with ?? "", name ?? "");
        }

        public string Label(string layer)
        {
            string name = Name(layer);
            if (string.IsNullOrEmpty(name)) return layer ?? "";
            return name;
        }

        public List<string> Unmapped(IEnumerable<string> layers)
        {
            return (layers ?? Enumerable.Empty<string>()).Where(l => !Has(l)).ToList();
        }

        public MotifMap Copy()
        {
            MotifMap copy = new MotifMap();
            foreach (KeyValuePair<string, KeyValuePair<string, string>> kv in _m)
                copy._m[kv.Key] = kv.Value;
            return copy;
        }

        public string ToText()
        {
            // Keys are sorted so the same map always gives the same text: layer "Red", with "A",
            // name "B,1" gives "V:1|Red=A,B%2C1".
            return "V:1|" + string.Join(";", _m
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kv => LayMotif.Esc(kv.Key) + "=" + LayMotif.Esc(kv.Value.Key) + "," + LayMotif.Esc(kv.Value.Value)));
        }

        public static MotifMap Parse(string text)
        {
            MotifMap map = new MotifMap();
            // Any "V:" prefix is accepted; the number after it is not checked. Text without '|'
            // gives an empty map.
            if (string.IsNullOrEmpty(text) || !text.StartsWith("V:", StringComparison.Ordinal)) return map;
            int bar = text.IndexOf('|');
            if (bar < 0) return map;
            foreach (string item in text.Substring(bar + 1).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = item.IndexOf('=');
                // Items with no '=' or an empty layer are skipped.
                if (eq <= 0) continue;
                string rest = item.Substring(eq + 1);
                // The first raw comma splits "with" from the name, since escaped commas are %2C.
                // With no comma, the name is "".
                int comma = rest.IndexOf(',');
                map.Set(LayMotif.Unesc(item.Substring(0, eq)),
                        LayMotif.Unesc(comma < 0 ? rest : rest.Substring(0, comma)),
                        comma < 0 ? "" : LayMotif.Unesc(rest.Substring(comma + 1)));
            }
            return map;
        }
    }
}
