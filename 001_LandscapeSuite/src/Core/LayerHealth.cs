using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // One item per open landscape drawing and finding: its layers drawn otherwise than the project's own office standard or
    // empty and not in it (LSLAYERFIX), things drawn on layer 0 (LSLAYERPUT), and billed things on frozen layers (LSLAYERSHOW).
    // A warning, not a failure: the work in the drawing is still right.
    //
    // Read from a drawing's own facts every health pass, so it writes nothing back. The drawing judged: the latest live facts
    // while it has any, else the last live ones, else the snapshot.
    public static class LayerHealth
    {
        public const string Producer = "layers";
        public const string KeyDrift = Producer + ":drift";
        public const string KeyZero = Producer + ":zero";
        public const string KeyFrozen = Producer + ":frozen";
        public const string KeyPlot = Producer + ":plot";
        public const string KeyRead = Producer + ":read";
        public const string KeyNoStd = Producer + ":nostd";

        public static DrawingLayers PickActive(DrawingLayers live, DrawingLayers lastLive, DrawingLayers snapshot)
        {
            // The first non-null wins: live, then last live, then the snapshot; all null gives
            // null.
            return live != null ? live : (lastLive != null ? lastLive : snapshot);
        }

        private static string S(int n, string one, string many) { return n.ToString() + " " + (n == 1 ? one : many); }

        private static string Dwg(string path)
        {
            // GetFileNameWithoutExtension throws on invalid path characters under .NET Framework,
            // so the raw path is shown instead.
            try { return System.IO.Path.GetFileNameWithoutExtension(path ?? ""); }
            catch { return path ?? ""; }
        }

        public static List<Problem> Rows(IList<DrawingLayers> drawings, IList<StandardLayer> standard, ICollection<string> named, Func<string, string> nameOf)
        {
            return Rows(drawings, standard, named, nameOf, "the office standard");
        }

        // standardWords: what the project's office standard is called in line words; "the office standard" when unknown.
        public static List<Problem> Rows(IList<DrawingLayers> drawings, IList<StandardLayer> standard, ICollection<string> named, Func<string, string> nameOf, string standardWords)
        {
            List<Problem> list = new List<Problem>();
            if (drawings == null) return list;
            foreach (DrawingLayers want in drawings)
            {
                // A drawing with no path is skipped, because the path makes every key and door
                // unique.
                if (want == null || string.IsNullOrEmpty(want.Path)) continue;
                string dwg = Dwg(want.Path);

                LayerDrift.Plan drift = LayerDrift.PlanFor(want, standard, named);
                if (!drift.Nothing)
                {
                    Problem r = Row(KeyDrift + ":" + want.Path, "style", dwg, LayerDrift.Summary(drift, standard, standardWords), "Bring to Standard", "layers:fix:" + want.Path, want.Path);
                    r.Text = dwg + " · " + LayerDrift.Story(drift, standard, standardWords);
                    r.Lines = LayerDrift.Lines(drift, standard).Select(l => new ProblemLine { Text = l }).ToList();
                    list.Add(r);
                }

                LayerFact zero = want.Find("0");
                // Only billed things count; an unbilled thing on layer 0 raises no row.
                if (zero != null && zero.Billed > 0)
                {
                    string items = ItemsWords(zero, nameOf);
                    Problem r = Row(KeyZero + ":" + want.Path, "fault", dwg, S(zero.Billed, "thing", "things") + " on layer 0", "Put Them on Their Layer", "layers:put:" + want.Path, want.Path);
                    r.Text = dwg + " · " + S(zero.Billed, "thing", "things") + " on layer 0: " + items + ". Put Them on Their Layer moves each to the layer its kind and category say; one Ctrl+Z (LSLAYERPUT).";
                    list.Add(r);
                }

                // Unbilled things on a frozen layer are left out, since only the count-and-bill
                // mismatch is reported.
                List<LayerFact> frozen = want.Layers.Where(l => l != null && l.Frozen && l.Billed > 0).ToList();
                if (frozen.Count > 0)
                {
                    int n = frozen.Sum(l => l.Billed);
                    string names = string.Join(", ", frozen.Select(l => l.Name).ToArray());
                    Problem r = Row(KeyFrozen + ":" + want.Path, "style", dwg, S(n, "thing", "things") + " on a frozen layer, counted and billed", "Show the Hidden Ones", "layers:thaw:" + want.Path, want.Path);
                    r.Text = dwg + " · " + S(n, "thing", "things") + " on a frozen layer " + (n == 1 ? "is" : "are") + " counted and billed (" + names + (frozen.Count == 1 ? " is" : " are") + " frozen). Freezing is a view; the money does not move with it. Show the Hidden Ones thaws them; one Ctrl+Z (LSLAYERSHOW).";
                    list.Add(r);
                }
            }
            return list;
        }

        public static Problem NoStandardNote(string path, string projectCode)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string sub = Dwg(path);
            string proj = string.IsNullOrWhiteSpace(projectCode) ? "the project" : projectCode.Trim();
            string what = "Layers not judged: " + proj + " has no office standard yet";
            Problem r = Row(KeyNoStd + ":" + path, "style", sub, what, null, null, path);
            r.Sev = Severity.Know;
            // This row is a Know note with no Fix, only the import door.
            r.Fix = r.FixWord = null;                 // "Import the Office Standard…" is the one door (no Fix to leave dead)
            r.Go = "Import the Office Standard…";
            r.Door = "layers:import:" + path;
            r.Text = what + ", so a layer's colour, weight and linetype have nothing to differ from. The Standard ▸ Import From the Office .dwt… brings one in, and this line goes.";
            return r;
        }

        // The items on a layer, most first: "3 Green_Ash, 1 Hornbeam, + 4 more". nameOf adds each thing's own words.
        public static string ItemsWords(LayerFact f, Func<string, string> nameOf)
        {
            if (f == null) return "";
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, int> p in f.Items.OrderByDescending(x => x.Value).Take(4))
            {
                string nm = null;
                // A throwing nameOf falls back to the raw key, so one bad name cannot stop the
                // health pass.
                try { nm = nameOf == null ? null : nameOf(p.Key); } catch { nm = null; }
                parts.Add(p.Value.ToString() + " " + (string.IsNullOrEmpty(nm) ? p.Key : nm));
            }
            if (f.Items.Count > 4) parts.Add("+ " + (f.Items.Count - 4).ToString() + " more");
            return string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Every layer row starts as a Decide at rank 55 with a Show door on the file; callers
        /// change Sev and Fix after it is built.
        /// </summary>
        internal static Problem Row(string key, string family, string subject, string what, string fix, string fixDoor, string path)
        {
            return new Problem
            {
                Producer = Producer, Family = family, Key = key, Sev = Severity.Decide, Rank = 55,
                Icon = "≡", Subject = subject, What = what,
                Fix = fix, FixDoor = fixDoor, FixWord = fix, Go = "Show", Door = "layers:show:" + path, Path = path, Locates = Locates.File,
            };
        }
    }
}
