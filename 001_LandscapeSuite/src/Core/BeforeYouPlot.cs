/*
 * Checks each layout's plot setup against the office's plot style table and turns the layouts that
 * fail into one health row for a drawing. Judge builds a layout's complaint, or null when it has
 * none. Row runs Judge over every layout not already judged and builds one Problem with a line per
 * failing layout, each line carrying its own page-setup and paper-view doors. SheetsJudged builds
 * the set of already-judged names that Row skips, using Judged to match them. Word gives the same
 * judgement for a single named layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Core
{
    public static class BeforeYouPlot
    {
        /// <summary>
        /// Prefix of the row's main door; Row appends the drawing path, a bar and the first failing
        /// layout's name.
        /// </summary>
        public const string DoorTab = "layers:tab:";

        /// <summary>
        /// Returns null when nothing is found, otherwise one sentence of complaints; e.g. an empty
        /// table with plot styles off gives "Layout A plots with no plot style table, plot styles
        /// off".
        /// </summary>
        public static string Judge(LayoutFact lo, string officeCtb)
        {
            if (lo == null) return null;
            var bad = new List<string>();
            string ss = (lo.StyleSheet ?? "").Trim();
            bool office = string.Equals(ss, officeCtb ?? "", StringComparison.OrdinalIgnoreCase);
            bool named = string.Equals(ss, "LS-Presentation.ctb",
                                       StringComparison.OrdinalIgnoreCase);
            // The empty-table check comes first, so an empty sheet is reported even when officeCtb
            // is also empty or null.
            if (ss.Length == 0) bad.Add("plots with no plot style table");
            else if (!office && !named) bad.Add("plots with " + ss);
            if (!lo.PlotStyles) bad.Add("plot styles off");
            // The count is spelled with its noun: 1 gives "1 table set to Colour print black with
            // X", 3 gives "3 tables …".
            if (lo.ColourTables > 0 && LandscapeSuite.Core.Tables.TableFace.CtbPrintsBlack(ss))
                bad.Add(lo.ColourTables + (lo.ColourTables == 1 ? " table" : " tables")
                        + " set to Colour print black with " + ss);
            return bad.Count == 0 ? null
                : "Layout " + lo.Name + " " + string.Join(", ", bad.ToArray());
        }

        public static Problem Row(DrawingLayers d, string officeCtb)
        {
            // With no judged sheets, every layout is checked.
            return Row(d, officeCtb, null);
        }

        // Sheets that have been judged already are left out of the row.
        public static Problem Row(DrawingLayers d, string officeCtb,
                                  ICollection<string> judgedSheets)
        {
            if (d == null || d.Layouts == null) return null;
            // Null layouts and judged sheets are skipped; each layout is judged once and its
            // complaint is kept beside it for the lines below.
            var hits = d.Layouts.Where(l => l != null && !Judged(judgedSheets, l.Name))
                                .Select(l => new { L = l, W = Judge(l, officeCtb) })
                                .Where(x => x.W != null).ToList();
            if (hits.Count == 0) return null;
            string name;
            // If the path is rejected by the file-name call, the raw path is shown instead.
            try { name = System.IO.Path.GetFileNameWithoutExtension(d.Path ?? ""); }
            catch { name = d.Path ?? ""; }
            // The row's page-setup door targets only the first failing layout; the per-layout
            // lines below carry the rest.
            var p = LayerHealth.Row("layers:plot:" + d.Path, "setup",
                name, hits.Count + (hits.Count == 1 ? " layout plots" : " layouts plot")
                + " otherwise than the office",
                "Set the Page Setup", "layers:page:" + d.Path + "|" + hits[0].L.Name, d.Path);
            // Joins every complaint with "; ", so two failing layouts read as "name · Layout A …;
            // Layout B … · the office's is X."
            p.Text = name + " · " + string.Join("; ", hits.Select(x => x.W).ToArray())
                + " · the office's is " + officeCtb
                + ". Set the Page Setup puts the office's table on it with plot styles on; one Ctrl+Z (LSPAGESETUP).";
            p.Door = DoorTab + d.Path + "|" + hits[0].L.Name;
            p.Lines = hits.Select(x => new ProblemLine {
                Text = x.W, Word = "Set the Page Setup", Door = "layers:page:" + d.Path + "|" + x.L.Name,
                Tip = "This layout to " + officeCtb + ", plot styles on",
                // The second fix opens the sheet itself as it prints (LSLENS).
                Word2 = "See It on Paper",
                Door2 = Laying.PaperDoors.ForSheet(d.Path, x.L.Name),
                Tip2 = "This layout with As It Prints on: what will not read marked on the sheet itself, before you plot (LSLENS)."
            }).ToList();
            return p;
        }

        // Whether the layout is among the judged sheets, case-insensitively on the sheet's name.
        public static bool Judged(ICollection<string> judgedSheets, string layout)
        {
            // A null collection or an empty layout name always counts as not judged.
            if (judgedSheets == null || string.IsNullOrEmpty(layout)) return false;
            foreach (var s in judgedSheets)
                if (string.Equals(s, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // The sheets a result has judged: its named sheets and the names in its sheet
        // infos, case-insensitively.
        public static HashSet<string> SheetsJudged(SheetResult res)
        {
            if (res == null) return null;
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in res.Sheets)
                if (!string.IsNullOrEmpty(n) && n != "Not on Any Sheet" && n != "No Sheet Yet") s.Add(n);
            foreach (var inf in res.Info)
                if (inf != null && !string.IsNullOrEmpty(inf.Name)) s.Add(inf.Name);
            return s;
        }

        /// <summary>
        /// A layout missing from the drawing reaches Judge as null and gives null, as does a layout
        /// with nothing wrong.
        /// </summary>
        public static string Word(DrawingLayers d, string layout, string officeCtb)
        {
            if (d == null || d.Layouts == null || string.IsNullOrEmpty(layout)) return null;
            string j = Judge(
                d.Layouts.FirstOrDefault(l => l != null &&
                    string.Equals(l.Name, layout, StringComparison.OrdinalIgnoreCase)),
                officeCtb);
            return j == null ? null : "Before you plot: " + j + " — the office's is " + officeCtb
                + " (Health ▸ Set the Page Setup, LSPAGESETUP). See it on paper first: LSLENS.";
        }
    }
}
