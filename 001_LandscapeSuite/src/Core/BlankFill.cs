/*
 * Fills blank finish and colour-temperature cells of lighting variants from tab-separated harvest
 * files, and corrects values where a fix file disagrees. Plan reads every "-fill" and "-fix" file
 * in the inbox folder with Read, compares it with the library's current variants, and keeps only
 * the files that have something to fill or correct. Apply then takes that plan and, once
 * confirmed, backs up the database, writes fills by code and by page, or corrections by code, and
 * returns a report saved beside the backup. Plan must run before Apply, and Apply trusts the
 * plan's maps as they stand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // LSBLANKFILL — fill the empty finish and colour temperature cells of the library's
    // lighting articles from the makers' own harvest files, by article code or by the page
    // a row was read from, and correct values that a maker's own pages contradict.
    //
    // A fill only touches an empty cell; a value already recorded is never overwritten
    // except by a correction file.
    public static class BlankFill
    {
        // Where the makers' harvest files are dropped.
        public static string Folder
        {
            // Resolved again on every access, so Plan always looks in the current inbox.
            get { return ThisPc.InboxFind(Db.LibraryRoot); }
        }

        // What each harvest offers, measured against today's library — and only what is
        // worth offering (something left to fill, or a value worth correcting).
        public static List<Fill> Plan()
        {
            // Every failure below returns this list, empty or partial, and notes the fault instead
            // of throwing.
            var plan = new List<Fill>();
            string[] files;
            try
            {
                if (!Directory.Exists(Folder)) return plan;
                // Fill files and correction files, in that order.
                files = Directory.GetFiles(Folder, "*-fill.tsv")
                    .Concat(Directory.GetFiles(Folder, "*-fix.tsv")).ToArray();
            }
            catch (Exception ex) { Fault.Note("BlankFill.Plan — the imports folder could not be read", ex); return plan; }
            if (files.Length == 0) return plan;

            // The codes and pages whose finish or colour temperature is still blank.
            var haveFinish = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var haveCct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Pages are keyed by the trimmed text of both PageUrl and SourceUrl of any variant
            // with a blank cell.
            var seenFinish = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var seenCct = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // What the library carries now for each code.
            var finish0 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // When several variants share a code, the last one read sets the current value, and
            // the same code can also sit in the blank sets if another variant of it is blank.
            var cct0 = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var kv in Db.AllLightVariantsByCard())
                    foreach (var v in kv.Value ?? new List<LightVariant>())
                        if (v == null) continue;
                        else
                        {
                            bool bf = string.IsNullOrWhiteSpace(v.Finish);
                            bool bc = string.IsNullOrWhiteSpace(v.Cct);
                            if (!string.IsNullOrEmpty(v.Code))
                            {
                                string code = v.Code.Trim();
                                if (bf) haveFinish.Add(code);
                                if (bc) haveCct.Add(code);
                                if (!bf) finish0[code] = v.Finish.Trim();
                                if (!bc) cct0[code] = v.Cct.Trim();
                            }
                            foreach (string page in new[] { v.PageUrl, v.SourceUrl })
                                if (!string.IsNullOrWhiteSpace(page))
                                {
                                    if (bf) seenFinish.Add(page.Trim());
                                    if (bc) seenCct.Add(page.Trim());
                                }
                        }
            }
            catch (Exception ex) { Fault.Note("BlankFill.Plan — the library's articles could not be read", ex); return plan; }

            // Files are taken in name order ignoring case, so the plan's order follows the file
            // names.
            foreach (string f in files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var h = Read(f);
                if (h == null) continue;
                // An offer is what the library still lacks and what this harvest can
                // answer: a fill targets the BLANK cell; a fix targets the disagreement.
                foreach (var kv in h.Finish) if (haveFinish.Contains(kv.Key)) h.FinishReady++;
                foreach (var kv in h.Cct)    if (haveCct.Contains(kv.Key)) h.CctReady++;
                foreach (var kv in h.FinishByUrl) if (seenFinish.Contains(kv.Key)) h.FinishReady++;
                foreach (var kv in h.CctByUrl)    if (seenCct.Contains(kv.Key)) h.CctReady++;
                // A fix counts only codes that already hold a value, and the comparison ignores
                // case, so "White" against "white" is not counted.
                if (h.IsFix)
                {
                    // a value the maker's page states differently from what the library carries
                    foreach (var kv in h.Finish)
                        if (finish0.TryGetValue(kv.Key, out var f0) && !string.Equals(f0, kv.Value.Trim(), StringComparison.OrdinalIgnoreCase))
                            h.FinishFix++;
                    foreach (var kv in h.Cct)
                        if (cct0.TryGetValue(kv.Key, out var c0) && !string.Equals(c0, kv.Value.Trim(), StringComparison.OrdinalIgnoreCase))
                            h.CctFix++;
                }
                // A file that offers nothing is dropped here, so Apply never sees it.
                if (h.FinishReady > 0 || h.CctReady > 0 || h.FinishFix > 0 || h.CctFix > 0) plan.Add(h);
            }
            return plan;
        }

        public static string Apply(List<Fill> plan, bool confirmed)
        {
            // Both guards return before the backup, so an unconfirmed or empty run touches
            // nothing.
            if (!confirmed) return "Nothing was changed — not confirmed.";
            if (plan == null || plan.Count == 0) return "Nothing was changed — there is nothing left to fill.";
            string bak = Db.BackupBeforeCleanup("blank-fill");
            // Without a backup path, no change is written.
            if (string.IsNullOrEmpty(bak)) return "Nothing was changed — the database could not be backed up first, and this pass does not run without one.";
            var names = new StringBuilder();
            int fin = 0, cct = 0, fix = 0;
            foreach (var h in plan)
            {
                if (h == null) continue;
                // A maker that throws is noted and listed as FAILED, and the remaining makers
                // still run.
                try
                {
                    // A fix file's code maps go only through the correction calls, and the
                    // continue skips the fill calls below for it.
                    if (h.IsFix)
                    {
                        int nf = Db.CorrectLightVariants("finish", h.Finish);
                        int nc = Db.CorrectLightVariants("cct", h.Cct);
                        fix += nf + nc;
                        names.AppendLine("   " + h.Maker + " — CORRECTED " + nf + " finish, " + nc + " colour temperature, against the maker's own pages");
                        continue;
                    }
                    // Fills by code run first, then fills by page, and their counts are added
                    // together into one figure for the maker.
                    int f = Db.FillLightVariantBlanks("finish", h.Finish) + Db.FillLightVariantBlanksByPage("finish", h.FinishByUrl);
                    int c = Db.FillLightVariantBlanks("cct", h.Cct) + Db.FillLightVariantBlanksByPage("cct", h.CctByUrl);
                    fin += f; cct += c;
                    names.AppendLine("   " + h.Maker + " — " + f + " finish, " + c + " colour temperature, from " + h.Rows + " harvested rows");
                }
                catch (Exception ex) { Fault.Note("BlankFill.Apply — " + h.Maker, ex); names.AppendLine("   FAILED: " + h.Maker + " — " + ex.Message); }
            }
            // A failure to signal the change is swallowed, because the writes above are already
            // done.
            try { Db.LibraryChanged(); } catch { }
            // Plurals follow the counts: 1 gives "1 finish", 2 gives "2 finishes".
            string line = fin + " finish" + (fin == 1 ? "" : "es")
                        + " · " + cct + " colour temperature" + (cct == 1 ? "" : "s") + " filled";
            if (fix > 0) line += " · " + fix + " cell" + (fix == 1 ? "" : "s") + " CORRECTED";
            string report = line + Environment.NewLine + Environment.NewLine + names
                + Environment.NewLine
                + "Empty cells were filled and nothing that already held a value was "
                + "touched — except where a maker's own pages were re-read against the "
                + "library and disagreed, which is listed above as CORRECTED. No value "
                + "was composed: each one is what the maker prints against that article."
                + Environment.NewLine + "The database as it was before this ran: " + bak;
            // saved beside the backup
            string rep = Db.WriteLightingCleanupReport(bak, "Fill blanks from the makers", report);
            // The report's own path is appended only when writing the report returned one.
            return !string.IsNullOrEmpty(rep) ? report + Environment.NewLine + "This report: " + rep : report;
        }

        // A maker's harvest off disk: its own file name as the maker, and what it carries.
        private static Fill Read(string path)
        {
            try
            {
                var lines = File.ReadAllLines(path);
                // A file needs a header and at least one row.
                if (lines.Length < 2) return null;
                // Header names are matched exactly, including case, and a missing optional column
                // gives index −1, which reads as an empty cell.
                var head = lines[0].Split('\t');
                int iCode = Array.IndexOf(head, "code");
                int iFin = Array.IndexOf(head, "finish");
                int iCct = Array.IndexOf(head, "cct");
                int iUrl = Array.IndexOf(head, "source_url");
                if (iCode < 0) return null;
                string name = Path.GetFileNameWithoutExtension(path);
                // "acme-fix" gives maker "acme" and IsFix true; "acme-fill" gives "acme" and a
                // fill.
                bool fix = name.EndsWith("-fix", StringComparison.OrdinalIgnoreCase);
                if (fix || name.EndsWith("-fill", StringComparison.OrdinalIgnoreCase))
                    name = name.Substring(0, name.LastIndexOf('-'));
                var h = new Fill { Maker = name, Path = path, IsFix = fix };
                for (int i = 1; i < lines.Length; i++)
                {
                    var c = lines[i].Split('\t');
                    Func<int, string> at = x => x >= 0 && x < c.Length ? c[x].Trim() : "";
                    string code = at(iCode), url = at(iUrl), fin = at(iFin), t = at(iCct);
                    // A row needs a code or a value starting with "http" in source_url, otherwise
                    // it is skipped and not counted in Rows.
                    if (code.Length == 0 && !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
                    h.Rows++;
                    if (code.Length > 0)
                    {
                        // Within one file the first value seen for a code wins, and later rows for
                        // that code are ignored.
                        if (fin.Length > 0 && !h.Finish.ContainsKey(code)) h.Finish[code] = fin;
                        if (t.Length > 0 && !h.Cct.ContainsKey(code)) h.Cct[code] = t;
                    }
                    else
                    {
                        // Rows without a code are keyed by their page, again keeping the first
                        // value.
                        if (fin.Length > 0 && !h.FinishByUrl.ContainsKey(url)) h.FinishByUrl[url] = fin;
                        if (t.Length > 0 && !h.CctByUrl.ContainsKey(url)) h.CctByUrl[url] = t;
                    }
                }
                return h;
            }
            catch (Exception ex) { Fault.Note("BlankFill — " + path, ex); return null; }
        }

        /// <summary>
        /// One harvest file: its maps, case-insensitive on code or page, plus the ready and fix
        /// counts that Plan adds.
        /// </summary>
        public sealed class Fill
        {
            public string Maker;
            public string Path;
            public int Rows;
            public int FinishReady, CctReady;
            public bool IsFix; public int FinishFix, CctFix;
            public Dictionary<string, string> Finish = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Cct = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> FinishByUrl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> CctByUrl = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
