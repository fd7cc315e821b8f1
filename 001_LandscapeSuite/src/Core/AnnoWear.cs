using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // What wears the styles down in this project, counted from the drawings' layer facts
    // (Db.GetLayerFacts), never by opening a drawing file. A drawing is counted once: the
    // styles it carries on its layers, or reported as not counted yet.
    // The words and the hover are ours to write: nothing comes from the drawings.
    public static class AnnoWear
    {
        public static string Key(string family, string name)
        {
            // Null parts become empty and both sides are trimmed, so a style keyed with stray
            // spaces still matches; for example ("Hatch ", "Gravel") gives "Hatch|Gravel".
            return (family ?? "").Trim() + "|" + (name ?? "").Trim();
        }

        // A style's key is its family and its name in the drawing; a LINE style is keyed
        // under Linetype and its linetype's name.
        public const string Linetype = "Linetype";

        public static string KeyOf(AnnoStyle a)
        {
            if (a == null) return "";
            if (a.Family == "Line")
                return Key(Linetype, a.Linetype);
            return Key(a.Family, a.DrawingName);
        }

        public sealed class Census
        {
            public bool Project;
            public string Code = "";

            // Every drawing fact the index holds — read once per census, not once per
            // listed drawing.
            public List<DrawingLayers> Facts = new List<DrawingLayers>();

            // Every drawing on the project's list: its own path and its own name.
            public List<KeyValuePair<string, string>> Listed =
                new List<KeyValuePair<string, string>>();
        }

        public sealed class Worn
        {
            // How many things reference the style — across the drawings already counted.
            public int Things;

            // The drawings on the project's list.
            public int Listed;

            // Each counted drawing's name and how many things reference the style on it.
            public List<KeyValuePair<string, int>> ByDrawing =
                new List<KeyValuePair<string, int>>();

            // Listed drawings not counted yet — named, so the count is never mistaken whole.
            public List<string> NotCounted = new List<string>();
        }

        /// <summary>What wears a style, out of a census — matched to each drawing's own facts
        /// by its own path. A drawing without facts, or whose styles were not read, is
        /// reported as not counted yet.</summary>
        public static Worn Of(string key, Census c)
        {
            var w = new Worn();
            if (c == null || string.IsNullOrEmpty(key)) return w;
            w.Listed = c.Listed.Count;
            var facts = new Dictionary<string, DrawingLayers>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in c.Facts)
            {
                // Paths are reduced through DrawingPath.Key and compared without case, so the same
                // drawing written two ways finds one fact; the first fact for a path wins.
                var k = DrawingPath.Key(f == null ? null : f.Path);
                if (k != null && !facts.ContainsKey(k)) facts[k] = f;
            }
            foreach (var d in c.Listed)
            {
                DrawingLayers f;
                var k = DrawingPath.Key(d.Key);
                // A listed drawing with an unusable path, no facts, or styles never read is named
                // as not counted rather than counted as zero.
                if (k == null || !facts.TryGetValue(k, out f) || !f.StylesRead)
                {
                    w.NotCounted.Add(d.Value);
                    continue;
                }
                int n = 0;
                foreach (var lf in f.Layers)
                foreach (var s in lf.Styles)
                    if (string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase))
                        n += s.Value;
                // Drawings where the style carries nothing are left out of the breakdown but still
                // count as counted.
                if (n > 0)
                {
                    w.ByDrawing.Add(new KeyValuePair<string, int>(d.Value, n));
                    w.Things += n;
                }
            }
            // Heaviest drawing first; ties fall back to the drawing name, without case, so the
            // order stays stable.
            w.ByDrawing = w.ByDrawing
                .OrderByDescending(p => p.Value)
                .ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return w;
        }

        /// <summary>What our own index holds: the current project's listed drawings and
        /// every drawing's layer facts.</summary>
        public static Census Read()
        {
            var c = new Census();
            try
            {
                var p = Db.GetCurrentProject();
                if (p == null) return c;
                c.Project = true;
                // The project code is preferred; a blank code falls back to the project name.
                c.Code = !string.IsNullOrWhiteSpace(p.Code) ? p.Code : p.Name ?? "";
                foreach (var row in Db.GetProjectDrawings(p.Id))
                    if (row != null && !string.IsNullOrWhiteSpace(row.Path))
                        c.Listed.Add(new KeyValuePair<string, string>(
                            row.Path, System.IO.Path.GetFileNameWithoutExtension(row.Path)));
                // Facts are read once for every drawing (null filter), then matched per listed
                // drawing in Of.
                c.Facts = Db.GetLayerFacts(null);
            }
            catch (Exception ex) { Fault.Note("AnnoWear.Read — what wears the styles was not read", ex); }
            // On any failure the census comes back partly filled, and Project may still be true
            // with no facts, so every listed drawing then reads as not counted.
            return c;
        }

        /// <summary>The page's own sentence — ours to write, nothing from a drawing.</summary>
        public static string Words(AnnoStyle a, Worn w, Census c)
        {
            if (c == null || !c.Project)
                return "No project is open: a project's drawings say how many wear it.";
            string code = string.IsNullOrWhiteSpace(c.Code) ? "the project" : c.Code.Trim();
            if (w == null || w.Listed == 0)
                return code + " has no drawings on its list yet.";
            // A LINE style is counted under its linetype — the sentence names the linetype.
            var reach = a != null && a.Family == "Line" ? " drawn in " + (a.Linetype ?? "").Trim() : "";
            int at = w.ByDrawing.Count;
            // With nothing found, the sentence counts the drawings actually counted, listed minus
            // not counted, so a figure of three means three drawings were read and none wear the
            // style.
            string s = w.Things == 0
                ? "nothing" + reach + " yet in " + code + "'s "
                  + (w.Listed - w.NotCounted.Count) + ((w.Listed - w.NotCounted.Count) == 1 ? " drawing" : " drawings")
                : w.Things + (w.Things == 1 ? " thing" : " things") + reach + " in " + at + (at == 1 ? " drawing" : " drawings") + " of " + code;
            if (w.NotCounted.Count > 0)
                s += " · " + w.NotCounted.Count + (w.NotCounted.Count == 1 ? " drawing" : " drawings")
                     + " not counted yet";
            return s;
        }

        /// <summary>The hover — the drawings named: how many things each, and which are not
        /// counted yet.</summary>
        public static string Hover(Worn w)
        {
            if (w == null) return "";
            var lines = w.ByDrawing.Select(p => p.Key + " · " + p.Value).ToList();
            if (w.NotCounted.Count > 0)
                lines.Add("Not counted yet (each at its next save): "
                          + string.Join(", ", w.NotCounted.Take(8).ToArray())
                          + (w.NotCounted.Count > 8 ? " …" : ""));
            return string.Join("\n", lines.ToArray());
        }
    }
}
