using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The consultants-done handout: one folder on disk, everything about a closed-out
    /// project except the drawings themselves.
    ///
    /// Why a folder and not a ZIP: it opens in Explorer where the landscaper already
    /// lives. Drawings are listed, not copied — a copy doubles gigabytes and goes stale.
    ///
    /// Read-only over the app: nothing here writes a setting, a table, or a drawing,
    /// so a failed handoff leaves exactly what was there.
    /// </summary>
    public static class Handover
    {
        /// <summary>
        /// The project's bill with the bed rule applied, for the project the app shows.
        /// Another project, or a rule that fails, keeps the stored counts.
        /// </summary>
        internal static List<CountRow> BedRuleRows(Project p, List<CountRow> counts)
        {
            try
            {
                // The bed rule reads job blocks and categories of the app's current project, so it
                // is only applied when p is that project; otherwise the stored counts go out as
                // they are.
                if (p == null || !string.Equals(Db.CurrentProjectId(), p.Id, StringComparison.Ordinal)) return counts;
                // A null result from the rule falls back to the stored counts, so the bill is
                // never emptied by it.
                return BedMulch.ApplyProject(counts, Db.GetJobBlocks(), Db.GetCategoriesFlat()) ?? counts;
            }
            catch (Exception ex)
            {
                // A failing rule is noted and the export carries on with the mulch as placed,
                // rather than losing the whole handover.
                Fault.Note("Handover — the bed rule was not applied to the bill; the mulch counts as placed", ex);
                return counts;
            }
        }

        public static string Export(Project p, List<CountRow> counts) => Export(p, counts, DateTime.Now);

        /// <summary>
        /// The handover folder's FULL path for this project and moment — the name is the
        /// archive's timestamp, so a test supplies the moment instead of racing the clock.
        /// </summary>
        public static string FolderFor(Project p, DateTime when)
        {
            if (p == null) throw new InvalidOperationException("no project.");
            var mdb = Db.ProjectFileOf(p.Id);
            string set = null;
            // The export folder setting is read only for the current project, since settings come
            // from the open project; any failure falls back to the default root.
            try
            { if (string.Equals(Db.CurrentProjectId(), p.Id, StringComparison.Ordinal)) set = Db.GetSetting("sched_export_dir"); }
            catch { set = null; }
            return Path.Combine(ProjectHomes.Shelf(ProjectHomes.ExportsRoot(mdb, ProjectHomes.Word(p), set), "Handover"),
                ProjectHomes.FolderName(ProjectHomes.Word(p), "Handover", when));
        }

        /// <summary>Clock-explicit core. Returns the folder written.</summary>
        public static string Export(Project p, List<CountRow> counts, DateTime when)
        {
            if (p == null) throw new InvalidOperationException("no project.");

            var dir = FolderFor(p, when);
            // CreateDirectory does nothing if the folder exists, so two exports at the same named
            // moment write into one folder and overwrite its files.
            Directory.CreateDirectory(dir);

            // ── the one-pager ────────────────────────────────────────────
            var sb = new StringBuilder();
            sb.AppendLine(p.Code + " — " + p.Name);
            // The underline is as long as the title, so "P1 — Park" gets nine '=' signs.
            sb.AppendLine(new string('=', (p.Code + " — " + p.Name).Length));
            sb.AppendLine();
            Line(sb, "client", p.Client);
            Line(sb, "consultant", p.Consultant);
            Line(sb, "location", p.Location);
            Line(sb, "type", p.Type);
            Line(sb, "status", p.Status);
            Line(sb, "started", p.Started);
            // Project info is written only while that project is the one the app shows,
            // so a stale cache can never put the last project's stamp in this summary.
            try
            {
                // A failure reading the live project or its info is swallowed, so the summary is
                // still written without those lines.
                var live = Db.GetCurrentProject();
                if (live != null && live.Id == p.Id)
                    foreach (var kv in SheetSet.LoadProjectInfo())
                        Line(sb, kv.Key == "no" ? "project number" : SheetSet.ProjectFieldName(kv.Key) + " code", kv.Value);
            }
            catch { }
            if (!string.IsNullOrWhiteSpace(p.Notes)) { sb.AppendLine(); sb.AppendLine("notes:"); sb.AppendLine("  " + p.Notes); }

            sb.AppendLine();
            sb.AppendLine("stages:");
            foreach (var s in Db.GetStages(p.Id))
                if (!string.IsNullOrWhiteSpace(s.Started))
                    sb.AppendLine("  " + Pad(s.Stage, 18) + s.Started + " → "
                        + (string.IsNullOrWhiteSpace(s.Completed) ? "(open)" : s.Completed));

            var revs = Db.GetRevisions(p.Id);
            sb.AppendLine();
            sb.AppendLine("issues:");
            // Revisions are read once and used for both the summary and revisions.csv, so the two
            // always agree.
            foreach (var r in revs)
                sb.AppendLine("  " + Pad(r.Label + (r.IsPartial ? " (partial)" : ""), 18)
                    + r.Date + "  " + r.Purpose
                    + (string.IsNullOrWhiteSpace(r.Outcome) ? "" : "  → " + r.Outcome + " " + r.ResponseReceived));

            sb.AppendLine();
            sb.AppendLine("drawings (listed, not copied — they live where they live):");
            foreach (var d in Db.GetProjectDrawings(p.Id)) sb.AppendLine("  " + (d.Missing ? "MISSING  " : "") + d.Path);

            sb.AppendLine();
            // The footer stamp uses the real clock, not when, so it can differ from the folder's
            // timestamp, and tests cannot fix it.
            sb.AppendLine("generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + " by " + Brand.Product + ".");
            // The UTF-8 mark is written so Excel and Notepad read the arrow and dash characters
            // correctly.
            File.WriteAllText(Path.Combine(dir, "0_SUMMARY.txt"), sb.ToString(), new UTF8Encoding(true));

            // ── spreadsheets ─────────────────────────────────────────────
            var sheets = Db.GetSheets(p.Id);
            Csv(dir, "sheets", new[] { "Number", "Title", "Scale", "Rev", "Status", "Issued", "Layout", "File" },
                Rows(sheets, s => new[] { s.Number, s.Title, s.Scale, s.Rev, s.Status, s.Issued, s.Layout, s.FileName }));

            Csv(dir, "revisions", new[] { "Rev", "Kind", "Date", "Purpose", "Description", "By", "Stage", "ResponseDue", "ResponseReceived", "Outcome" },
                Rows(revs, r => new[] { r.Rev, r.Kind, r.Date, r.Purpose, r.Description, r.By, r.Stage, r.ResponseDue, r.ResponseReceived, r.Outcome }));

            Csv(dir, "drawings", new[] { "File", "Title", "Category", "Added", "Missing" },
                Rows(Db.GetProjectDrawings(p.Id), d => new[] { d.Path, d.Title, d.Category, d.Added, d.Missing ? "yes" : "" }));

            // ── the bill, with the rates already in it ───────────────────
            if (counts != null && counts.Count > 0)
            {
                // The bed rule is applied only when there is a bill to write; an empty or null
                // counts list means no boq_final.csv at all.
                counts = BedRuleRows(p, counts);
                var rates = Db.GetRates(p.Id);
                var boq = new List<string[]>();
                foreach (var c in counts)
                {
                    // Unregistered rows never reach the bill.
                    if (!c.Registered) continue;
                    foreach (var bl in PlantBeds.BoqLinesFor(c, string.IsNullOrEmpty(c.PlantBeds) ? null : PlantBeds.ForRow(c)))
                    {
                        // The rate key is the row key, then the variant key, then the bed line's
                        // suffix, so each bed line can be priced on its own.
                        var k = c.Key + CountEngine.VariantKey(c.Variant) + bl.KeySuffix;
                        rates.TryGetValue(k, out var r);
                        // A missing rate or a rate of zero or less leaves Rate and Amount blank
                        // rather than writing 0.
                        double rate = r != null ? r.Rate : 0;
                        // Invariant culture keeps '.' as the decimal mark, so a comma from the
                        // local culture cannot split a cell; 2.5 at 12 gives "30".
                        var inv = CultureInfo.InvariantCulture;
                        boq.Add(new[] {
                            string.IsNullOrEmpty(bl.Words) ? c.Name : c.Name + " · " + bl.Words,
                            bl.Unit,
                            bl.Qty.ToString("0.##", inv),
                            rate > 0 ? rate.ToString("0.##", inv) : "",
                            rate > 0 ? (rate * bl.Qty).ToString("0.##", inv) : "",
                            r != null ? r.Note : "",
                        });
                    }
                }
                Csv(dir, "boq_final", new[] { "Item", "Unit", "Qty", "Rate", "Amount", "Note" }, boq);
            }

            return dir;
        }

        private static void Line(StringBuilder sb, string cap, string v)
        {
            // Blank values drop the whole line, so the summary shows only fields that hold
            // something.
            if (!string.IsNullOrWhiteSpace(v)) sb.AppendLine("  " + Pad(cap, 15) + v);
        }

        private static string Pad(string s, int w)
        { s = s ?? ""; return s.Length >= w ? s + "  " : s + new string(' ', w - s.Length); }

        private static List<string[]> Rows<T>(List<T> src, Func<T, string[]> pick)
        {
            var o = new List<string[]>();
            foreach (var x in src) o.Add(pick(x));
            return o;
        }

        // RFC-4180 by hand: a landscape scope can break on a comma, a quote or a
        // newline, and Excel reads that wrongly in three slightly different ways.
        private static void Csv(string dir, string name, string[] heads, List<string[]> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", Escape(heads)));
            foreach (var r in rows) sb.AppendLine(string.Join(",", Escape(r)));
            File.WriteAllText(Path.Combine(dir, name + ".csv"), sb.ToString(), new UTF8Encoding(true));
        }

        private static string[] Escape(string[] cells)
        {
            var o = new string[cells.Length];
            for (int i = 0; i < cells.Length; i++)
            {
                // Every cell passes the export guard before it is quoted.
                var z = ExportSafe.Cell(cells[i]);
                // Only cells holding a comma, quote, CR or LF are quoted, and an inner quote is
                // doubled: a"b becomes "a""b".
                o[i] = z.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? z : "\"" + z.Replace("\"", "\"\"") + "\"";
            }
            return o;
        }
    }
}
