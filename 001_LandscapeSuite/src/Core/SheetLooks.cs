using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>A sheet look names every plot group once, the way a page does. Lighting
    /// carries its tags and its cones together; only work on the beam layers gives them
    /// their own row. A layer that belongs to no user group keeps its drawn colour, so an
    /// elevation, a scale bar, a sheet's own furniture are never forced one way or the other.</summary>
    public static class SheetLooks
    {
        /// <summary>
        /// Every look holds a state for each of these names, and Starters fills them in this order.
        /// A row renamed here no longer matches looks saved under the old name.
        /// </summary>
        public static readonly string[] Groups = { "Softscape", "Softscape Tags", "Hardscape",
            "Hardscape Tags", "Lighting", "Lighting Tags and Cones", "Furniture", "Furniture Tags",
            "Tables", "Theirs (LS-B-*)" };

        public const string Prefix = "pj_sheetlook_";   // this project's own — used next, then set aside
        public const string OnPrefix = "pj_sheetlookon_"; // which look a drawing carries — any project's own record
        public const string OfficePrefix = "lp_sheetlook_"; // the office's own — reused from project to project

        /// <summary>The colour grid letter (S/H/G) as the dot the grid shows.</summary>
        public static string Dot(char c) { return c == 'H' ? "○" : c == 'G' ? "◐" : "●"; }
        /// <summary>…and as the word the same cell shows — so the colour is never the only reading.</summary>
        public static string Word(char c) { return c == 'H' ? "Hidden" : c == 'G' ? "Grey" : "Shown"; }
        /// <summary>Clicking a cell: shown → grey → hidden → shown.</summary>
        public static char Next(char c) { return c == 'S' ? 'G' : c == 'G' ? 'H' : 'S'; }

        /// <summary>Which row of the look a layer belongs to under the table's own rule —
        /// Lighting, Hardscape, Softscape, Furniture; a table stays as printed and is judged
        /// in its own row. Null is a layer no row owns.</summary>
        public static string GroupOf(string layer, string pageGroup, string tagDomain, bool plot)
        {
            // A null layer becomes empty, so the beam check below never sees null.
            string l = (layer ?? "").Trim();
            // The plot test comes first, so an unplotted beam layer still gets no row.
            if (!plot) return null;                             // not plotted — the look has nothing to say
            // This is checked before the tag domain, so a beam layer's own domain never decides
            // its row.
            if (BeamLayers.IsBeamLayer(l)) return "Lighting Tags and Cones"; // owns its tags and its cones
            if (!string.IsNullOrEmpty(tagDomain))
                return tagDomain == "Lighting" ? "Lighting Tags and Cones" : tagDomain + " Tags";
            switch (pageGroup)
            {
                case "Softscape": case "Hardscape": case "Lighting": case "Furniture": return pageGroup;
                case "Tables and Markers": return "Tables";     // tables have a row of their own, beside markers
                case "Theirs":    return "Theirs (LS-B-*)";
                default:          return null;                  // a layer no category owns — the look has nothing to say
            }
        }

        /// <summary>The starters already set, so a designer need not build the same three from
        /// nothing: Planting, Hardscape, Lighting. They are offered inside the dialog and saved
        /// only when kept — before then they are a proposal, not a look that exists.</summary>
        public static List<SheetLook> Starters()
        {
            // A group named in neither list is grey. The shown list is checked before the hidden
            // one, so a name in both would be shown.
            Func<string, string[], string[], SheetLook> mk = (name, shown, hidden) =>
            {
                SheetLook l = new SheetLook { Name = name };
                foreach (string g in Groups)
                    l.States[g] = shown.Contains(g) ? 'S' : hidden.Contains(g) ? 'H' : 'G'; // grey = not named
                return l;
            };
            return new List<SheetLook>
            {
                mk("Planting",  new[] { "Softscape", "Softscape Tags", "Tables" },
                                new[] { "Hardscape Tags", "Lighting Tags and Cones", "Furniture Tags" }),
                mk("Hardscape", new[] { "Hardscape", "Hardscape Tags", "Tables" },
                                new[] { "Softscape Tags", "Lighting Tags and Cones", "Furniture Tags" }),
                mk("Lighting",  new[] { "Lighting", "Lighting Tags and Cones", "Tables" },
                                new[] { "Softscape Tags", "Hardscape Tags", "Furniture Tags" })
            };
        }
        public static List<SheetLook> Load(out bool starters)
        {
            // This is set true only on the office fallback below, even when the office has saved
            // looks of its own.
            starters = false;
            List<SheetLook> all = new List<SheetLook>();
            try
            {
                foreach (string k in Db.SettingKeysWithPrefix(Prefix))
                {
                    string txt = Db.GetSetting(k);
                    // The look's name is the key with the prefix cut off. Empty records are
                    // skipped, not loaded as blank looks.
                    if (!string.IsNullOrEmpty(txt)) all.Add(SheetLook.Unpack(k.Substring(Prefix.Length), txt));
                }
            }
            catch (Exception ex) { Fault.Note("SheetLooks.Load — the project's looks were not read", ex); }
            // A failed read leaves the list empty too, so it also falls back to the office looks.
            if (all.Count == 0) { starters = true; return LoadOffice(); }   // nothing saved yet — not for this project, and not in the office before it
            // The names are sorted by ordinal comparison, ignoring case.
            return all.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>The looks the office keeps — reused on a new or standalone plan, and the
        /// ones a project borrows before it has any of its own.</summary>
        public static List<SheetLook> LoadOffice()
        {
            List<SheetLook> all = new List<SheetLook>();
            try
            {
                foreach (string k in Db.SettingKeysWithPrefix(OfficePrefix))
                {
                    string txt = Db.GetSetting(k);
                    if (!string.IsNullOrEmpty(txt)) all.Add(SheetLook.Unpack(k.Substring(OfficePrefix.Length), txt));
                }
            }
            catch (Exception ex) { Fault.Note("SheetLooks.LoadOffice — the office's looks were not read", ex); }
            // With nothing in the office, the starters are returned but not saved.
            if (all.Count == 0) return Starters();
            return all.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Keep a look in the office, so the next project finds it already — and a
        /// standalone plan too.</summary>
        public static void SaveOffice(SheetLook l)
        {
            if (l == null || string.IsNullOrWhiteSpace(l.Name)) return;
            // The name is trimmed in the key, so " Planting" and "Planting" write the same record.
            Db.SetSetting(OfficePrefix + l.Name.Trim(), l.Pack());
        }

        /// <summary>True when a project's look is not the office's look of the same name — a
        /// look the office does not know at all counts.</summary>
        public static bool Differs(SheetLook project, IEnumerable<SheetLook> office)
        {
            if (project == null) return false;
            SheetLook o = office == null ? null
                : office.FirstOrDefault(x => string.Equals(x.Name, project.Name, StringComparison.OrdinalIgnoreCase));
            // The packed texts are compared exactly, so any difference in what Pack writes counts
            // as differing.
            return o == null || !string.Equals(o.Pack(), project.Pack(), StringComparison.Ordinal);
        }
        public static void Save(SheetLook l)
        {
            if (l == null || string.IsNullOrWhiteSpace(l.Name)) return;
            // The name is trimmed here as in SaveOffice, so Remove with the same name finds it.
            Db.SetSetting(Prefix + l.Name.Trim(), l.Pack());
        }
        public static void Remove(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            // This trims the same way as Save, so a name with spaces removes the record Save
            // wrote.
            Db.DropSetting(Prefix + name.Trim());
        }

        /// <summary>The record of which look a layout currently carries, keyed by the
        /// drawing's full path.</summary>
        public static string OnKey(string path, string layout)
        {
            // A path with no key gives an empty string, so all such layouts share the prefix and
            // differ only by layout name.
            string p = DrawingPath.Key(path) ?? "";
            return OnPrefix + p + "|" + layout;
        }
        /// <summary>How many records name this look — so a designer knows whether deleting
        /// it will strip another layout, not just her own.</summary>
        public static int UsedOn(string look)
        {
            int n = 0;
            // A read failure returns the count reached so far. Names are matched ignoring case.
            try { foreach (string k in Db.SettingKeysWithPrefix(OnPrefix))
                    if (string.Equals(Db.GetSetting(k), look, StringComparison.OrdinalIgnoreCase)) n++; } catch { }
            return n;
        }
        /// <summary>The name the plot state carries in the drawing.</summary>
        public static string StateName(string look) { return "LS " + (look ?? "").Trim(); }
    }
}
