using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.TitleBlocks
{
    // The title block check: it compares the words printed inside a drawn
    // block with the source of each cell.
    //
    // Resolution, per cell:
    //   a Scale that is not the viewport scale      whoever        Scale
    //   a Rev that is not the sheet's register      whoever        Revision
    //   a date older than the sheet's last issue    whoever        Date
    //   a number that is not the Name Convention's  whoever        Number
    //   a project-level cell that is not in         whoever        Project
    //     Project Info
    //   a cell typed by hand                        whoever        Kept
    //   empty                                       Required only  Blank
    //   a placeholder (XX, TBC, -, ...)             Required only  Placeholder
    //   equal to the cell's own tag or sample word  Required only  Sample
    //
    // "Kept" findings never fill on Take the Source: a hand-typed cell is
    // named and its word stands until the button is pressed.
    public static class TbCheck
    {
        // One finding. Sentence is the one-line phrase behind the mark:
        // "the Date reads '...', older than the sheet's last issue".
        public static List<TbFinding> Judge(TbTemplate t, TbOnSheet on, Dictionary<string, string> expected, string path, string scale, string registerRev, string number, System.Collections.Generic.IList<string> extraPlaceholders)
        {
            // Every finding goes through the add delegate below, so each one carries the same
            // path, layout, tag and found/expected pair.
            List<TbFinding> findings = new List<TbFinding>();
            // No template or no block on the sheet gives an empty list rather than a finding for
            // every cell.
            if (t == null || on == null) return findings;
            // NUMBER-P2 and on must agree on how many lines the panel has.
            int want = 1;
            // Each NUMBER-P key in expected adds a panel line; with no such key want stays 1, and
            // Fields is asked for at least one line.
            foreach (KeyValuePair<string, string> kv in expected)
                if (kv.Key.StartsWith("NUMBER-P", StringComparison.OrdinalIgnoreCase)) want++;
            List<TbField> fields = TbValues.Fields(t, Math.Max(1, want - 1));
            // The built-in placeholders are copied first so the office's extra words only widen
            // the set; the set ignores case, so "tbc" matches "TBC".
            HashSet<string> placeholders = new HashSet<string>(Placeholders, StringComparer.OrdinalIgnoreCase);
            if (extraPlaceholders != null)
                foreach (string e in extraPlaceholders)
                    if (!string.IsNullOrWhiteSpace(e)) placeholders.Add(e.Trim());
            foreach (TbField f in fields)
            {
                TbBrick b = t.Find(f.BrickId);
                if (b == null) continue;
                // A missing tag reads as "" so the emptiness tests below see a blank cell, not a
                // null.
                string now; on.Values.TryGetValue(f.Tag, out now); now = (now ?? "").Trim();
                string want2; expected.TryGetValue(f.Tag, out want2); want2 = (want2 ?? "").Trim();
                // A cell counts as typed by hand only when the sheet keeps a written value for the
                // tag and the printed word differs from it after trimming; with no written record,
                // hand stays false.
                string source; bool hand = on.Written.TryGetValue(f.Tag, out source)
                    && !string.Equals(now, (source ?? "").Trim(), StringComparison.Ordinal);
                System.Func<string, string, bool, TbFinding> add = delegate (string kind, string sentence, bool stops)
                {
                    // CanFill is false for hand-typed cells and for cells with no source value, so
                    // one press never overwrites a hand-typed word or writes an empty one.
                    return new TbFinding
                    {
                        Path = path ?? "", Layout = on.Layout,
                        Tag = f.Tag, Brick = TbBricks.NameOf(b.Kind), Kind = kind,
                        Found = now, Expected = want2,
                        Stops = stops, CanFill = !hand && want2.Length > 0,
                        Sentence = sentence,
                    };
                };
                // Cells the issue writes itself (the date, the Rev and the
                // revision rows): an empty or placeholder one never stops it.
                bool written = b.Kind == "date" || b.Kind == "revLetter" || b.Kind == "revTable";
                // Only the first line of a multi-line cell is judged for Blank, Placeholder and
                // Sample; other lines still meet the value rules above.
                bool first = f.What != "line" || f.Index == 0;
                // The scale rule runs before Required and before the hand test, so a hand-typed
                // wrong scale stops the issue and is not kept.
                if (b.Kind == "scale" && now.Length > 0 && scale != null && scale.Length > 0)
                {
                    // With viewports at several scales, "As Shown" or
                    // "Varies" is accepted.
                    bool multi = scale == "mixed";
                    // For "mixed" the cell's own "mixed" option (default "As Shown") is accepted
                    // as well as "Varies" and "As Shown"; otherwise the cell must equal the
                    // viewport scale, ignoring case and edge spaces.
                    bool ok = multi ? Same(now, b.Option("mixed", "As Shown")) || Same(now, "Varies") || Same(now, "As Shown") : Same(now, scale);
                    if (!ok) { findings.Add(add("Scale", "the Scale reads " + now + ", the viewport prints at " + (multi ? "several scales (As Shown)" : scale), true)); continue; }
                }
                if (b.Kind == "revLetter" && now.Length > 0 && want2.Length > 0
                    && !Same(now, want2) && !hand)
                {
                    findings.Add(add("Revision", "the Revision reads " + now + ", the register says " + want2, false)); continue;
                }
                // A date newer than the last issue, or an exact match, passes; Older flags an
                // unreadable printed date but lets an unreadable source date pass.
                if (b.Kind == "date" && now.Length > 0 && want2.Length > 0 && !Same(now, want2)
                    && !hand && Older(now, want2, t.DatePattern))
                {
                    findings.Add(add("Date", "the Date reads " + now + ", older than the sheet's last issue (" + want2 + ")", false)); continue;
                }
                if (b.Kind == "number" && now.Length > 0 && want2.Length > 0 && !Same(now, want2)
                    && !hand)
                {
                    // Value first, Required second: a wrong number is a
                    // wrong number whatever Required says.
                    findings.Add(add("Number", "the number reads " + now + ", the Name Convention's recipe gives " + want2, true)); continue;
                }
                if ((b.Kind == "projectName" || b.Kind == "client" || b.Kind == "party")
                    && now.Length > 0 && want2.Length > 0 && !Same(now, want2) && !hand)
                {
                    findings.Add(add("Project", TbBricks.NameOf(b.Kind) + " reads \"" + now + "\", Project Info says \"" + want2 + "\"", false)); continue;
                }
                // Reached only when no value rule above fired; a hand-typed cell that matches its
                // source is judged as an ordinary cell below.
                if (hand && now.Length > 0 && !Same(now, want2))
                {
                    findings.Add(add("Kept", TbBricks.NameOf(b.Kind) + " was typed by hand (\"" + now + "\"; its source says \"" + want2 + "\") — kept until Take the Source", false)); continue;
                }
                // Required cells only, and only the first line of a
                // multi-line cell; rev tables and people are not judged here.
                if (!b.Required || !first || b.Kind == "revTable" || b.Kind == "people") continue;
                // Empty or placeholder cells that the issue writes (date, Rev, revision rows) are
                // listed but never stop the issue.
                if (now.Length == 0)
                {
                    // An empty cell the issue writes, with nothing to write
                    // yet, is left to the issue.
                    if (want2.Length == 0 && written) continue;
                    findings.Add(add("Blank", TbBricks.NameOf(b.Kind) + " is empty", !written)); continue;
                }
                if (placeholders.Contains(now))
                {
                    findings.Add(add("Placeholder", TbBricks.NameOf(b.Kind) + " prints the placeholder \"" + now + "\"", !written)); continue;
                }
                // Sample words are the tag, the prompt, the label, the kind's name or its default
                // label; each match ignores case, and an empty candidate never matches.
                if (Same(now, f.Tag) || Same(now, f.Prompt) || Same(now, b.Label) || Same(now, TbBricks.NameOf(b.Kind)) || Same(now, TbBricks.DefaultLabel(b.Kind)))
                    findings.Add(add("Sample", TbBricks.NameOf(b.Kind) + " still prints the template's sample words \"" + now + "\"", !written));
            }
            // The layout tab is renamed by Sheets, so a tab that differs
            // from the sheet's number is a finding.
            if (!string.IsNullOrEmpty(number) && !string.IsNullOrEmpty(on.Layout) && !Same(number, on.Layout))
                findings.Add(new TbFinding
                {
                    Path = path ?? "", Layout = on.Layout, Brick = "Drawing Number", Kind = "Tab",
                    Found = on.Layout, Expected = number, CanFill = false,
                    Sentence = "the layout tab reads " + on.Layout + ", the number is " + number + " (Sheets renames the tab)",
                });
            return findings;
        }

        // Oldest date = now older than want. An unreadable now flags, an
        // unreadable want does not.
        static bool Older(string now, string want, string pattern)
        {
            // The template's own pattern is tried first, then common forms; TryParseExact accepts
            // the first that fits, in the invariant culture.
            string[] f = new string[] {
                string.IsNullOrWhiteSpace(pattern) ? "d MMM yyyy" : pattern,
                "d MMM yyyy", "dd MMM yyyy", "MMM yyyy", "dd.MM.yyyy", "dd/MM/yyyy", "yyyy-MM-dd" };
            DateTime a, b;
            // A printed date that no pattern reads counts as older, so it is flagged rather than
            // passed.
            if (!DateTime.TryParseExact(now, f, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out a)) return true;
            if (!DateTime.TryParseExact(want, f, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out b)) return false;
            // For example, "3 Mar 2024" against "10 Apr 2024" gives true.
            return a < b;
        }

        public sealed class SheetsCheck
        {
            public int Checked;
            public List<TbFinding> Findings = new List<TbFinding>();
            /// <summary>Sheets with no title block of the suite on it.</summary>
            public List<string> Without = new List<string>();
            /// <summary>File paths with at least one finding that one press can fill.</summary>
            public List<string> ToFill = new List<string>();
            // The file paths whose drawing already carries a block of the
            // suite, whatever the words on it.
            public List<string> Carrying = new List<string>();
        }

        // Sheets: one check per sheet of the set, against its own drawing.
        // The sheets whose drawing carries no block of the suite, or could
        // not be read, are returned beside the check.
        public static SheetsCheck Sheets(Project p, TbTemplate t, List<ProjectSheet> sheets, System.Func<string, DrawingFacts> facts)
        {
            SheetsCheck res = new SheetsCheck();
            if (p == null || t == null || sheets == null || facts == null) return res;
            List<string> extra = null;
            try
            {
                // The setting is a comma list; empty items and surrounding spaces are dropped in
                // Judge. A failed read leaves only the built-in placeholders.
                string s = Db.GetSetting("pj_tb_placeholders");
                if (!string.IsNullOrWhiteSpace(s)) extra = new System.Collections.Generic.List<string>(s.Split(new char[] { ',' }));
            }
            catch { extra = null; }
            foreach (ProjectSheet s in sheets)
            {
                if (s == null || string.IsNullOrEmpty(s.Path)) continue;
                // A facts call that throws is treated like an unreadable drawing: the sheet goes
                // to Without and is not counted as checked.
                DrawingFacts f = null; try { f = facts(s.Path); } catch { f = null; }
                if (f == null || f.Error != null) { res.Without.Add(s.Layout + " — its drawing could not be read"); continue; }
                TbOnSheet on = null;
                List<PaperBlock> blocks;
                // Only the first suite block with title-block data on the sheet's layout is
                // judged; further ones are ignored.
                if (f.LayoutBlocks != null && f.LayoutBlocks.TryGetValue(s.Layout ?? "", out blocks))
                    foreach (PaperBlock b in blocks)
                        if (b != null && b.Suite && b.Tb != null) { on = b.Tb; break; }
                if (on == null) { res.Without.Add(s.Layout + " carries no title block of the suite"); continue; }
                // This sheet's drawing carries a block of the suite.
                if (!res.Carrying.Exists(delegate (string pth) { return DrawingFactsReader.SamePath(pth, s.Path); }))
                    res.Carrying.Add(s.Path);
                string scale;
                // A layout with no recorded scale gets "", which turns the scale rule off for that
                // sheet.
                if (f.LayoutScales == null || !f.LayoutScales.TryGetValue(s.Layout ?? "", out scale)) scale = "";
                TbSheetCtx ctx = TbContext.For(p, s, scale);
                Dictionary<string, string> expected = TbValues.For(t, ctx);
                // With no register context the number is "", so the tab rule is skipped.
                string number = ctx.Ctx != null ? SheetSet.NumberFor(s, ctx.Ctx) : "";
                List<TbFinding> l = Judge(t, on, expected, s.Path, scale, s.Rev, number, extra);
                res.Checked++; res.Findings.AddRange(l);
                foreach (TbFinding q in l)
                    if (q.CanFill && !res.ToFill.Exists(delegate (string pth) { return DrawingFactsReader.SamePath(pth, s.Path); })) { res.ToFill.Add(s.Path); break; }
            }
            return res;
        }

        public static bool AnyStops(List<TbFinding> l)
        {
            if (l != null) foreach (TbFinding f in l) if (f.Stops) return true;
            return false;
        }

        // The count line: three kinds of cell, no red verdict.
        public static string Count(List<TbFinding> l)
        {
            int blank = 0, wrong = 0, hand = 0;
            if (l != null)
                foreach (TbFinding f in l)
                {
                    // Kept counts as hand-typed; Blank, Placeholder and Sample count as empty;
                    // every other kind, Tab included, counts as wrong.
                    if (f.Kind == "Kept") hand++;
                    else if (f.Kind == "Blank" || f.Kind == "Placeholder" || f.Kind == "Sample") blank++;
                    else wrong++;
                }
            List<string> parts = new List<string>();
            if (blank > 0) parts.Add(blank + " empty");
            if (wrong > 0) parts.Add(wrong + " wrong");
            if (hand > 0) parts.Add(hand + " typed by hand kept");
            return parts.Count == 0 ? "every cell filled and right" : string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// Two blank or whitespace-only values are never the same, so an empty cell never matches
        /// an empty source.
        /// </summary>
        static bool Same(string a, string b) { return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase) && (a ?? "").Trim().Length > 0; }

        /// <summary>Placeholders a Required cell counts as empty (the office
        /// can name more in the pj_tb_placeholders setting).</summary>
        public static readonly string[] Placeholders = new string[] { "XX", "XXX", "XXXX", "??", "???", "TBC", "TBA", "TBD", "-", "--", "---", "N/A" };

        // The rule table behind the check: a group, a name per rule, one
        // short line of what the rule means, and the reason behind it.
        public static readonly string[][] WhyRules = new string[][] {
            new string[] { "Empty", "Blank", "A Required cell with nothing in it, or only spaces.", "Nothing printed is nothing promised: a reader cannot tell \"not decided\" from \"forgotten\"." },
            new string[] { "Empty", "Placeholder", "XX, XXX, ??, TBC, TBA, -, -- in a Required cell (the office may add its own words).", "A placeholder prints as confidently as a real value and slips through a glance." },
            new string[] { "Empty", "Template sample text", "The words the template shipped with: a tag name, \"DRAWING TITLE\", a sample name.", "Sample text means the cell was never filled for this sheet." },
            new string[] { "Empty", "Optional cells", "Never flagged.", "Only cells the template marks Required are judged (E1 A)." },
            new string[] { "Wrong", "Scale", "The Scale cell differs from the scale of the sheet's largest viewport (1:N). With viewports at several scales, \"As Shown\" or \"Varies\" is accepted.", "A wrong scale on paper is a wrong dimension on site." },
            new string[] { "Wrong", "Date", "The Date cell is older than the sheet's last issue in the register.", "The sheet was re-issued without its date moving." },
            new string[] { "Wrong", "Revision", "The Rev cell, or the newest revision row, differs from the register's letter for this sheet.", "The letter is what everybody reads first; the tab's letter and the cell must agree." },
            new string[] { "Wrong", "Number vs recipe", "The drawing number differs from the Name Convention's recipe for this sheet.", "One recipe feeds the paper, the tab, the file and the register." },
            new string[] { "Wrong", "Number vs tab or file", "The drawing number differs from the layout tab.", "Someone renamed one place and not the others." },
            new string[] { "Wrong", "Project values", "Project name, client or a party differ from Project Info now.", "Project Info changed after the sheet was written (a closed drawing waits for Open & Update)." },
            new string[] { "Kept", "Typed by hand", "A cell that differs from its source because someone typed it: named, never overwritten.", "His word stands until he presses Take the Source." },
            new string[] { "Stops the issue", "What Issue cannot fill", "An empty or placeholder Required cell that Issue does not write (title, number, scale), or a wrong scale or number.", "Date, Rev and the revision row never stop it: Issue writes them (E8 A)." },
        };

        // Why It's Flagged: one plain text file per check. The print side
        // of the rule table above, filled with what the check found
        // (findings null or empty = nothing flagged, but the rules still
        // read out).
        public static string RecordFileName(string code, DateTime when)
        {
            return ProjectHomes.FileName(string.IsNullOrEmpty(code) ? "Project" : code, "Why It's Flagged", when, ".txt");
        }

        public static string Record(string code, string name, DateTime when, List<TbFinding> findings, int sheets)
        {
            StringBuilder r = new StringBuilder();
            r.Append("Why It's Flagged — ").Append((code ?? "").Trim());
            if (!string.IsNullOrEmpty(name)) r.Append(' ').Append(name.Trim());
            r.Append('\n').Append(when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(" · ").Append(sheets).Append(" sheet").Append(sheets == 1 ? "" : "s").Append(" checked\n\n");
            r.Append("The Rules\n");
            foreach (string[] rule in WhyRules)
                r.Append("  · ").Append(rule[0]).Append(" — ").Append(rule[1]).Append(": ").Append(rule[2]).Append(" Why: ").Append(rule[3]).Append('\n');
            r.Append("\nA check compares the words on the sheet with the cell's source (Project Info, the register, the viewport, the recipe). A cell with no source can only be judged empty.\n\n");
            // A null findings list prints like an empty one: the rules are still read out,
            // followed by "Nothing".
            int n = findings == null ? 0 : findings.Count;
            r.Append("What Was Flagged (").Append(n).Append(")\n");
            if (n == 0) r.Append("  Nothing: every Required cell is filled and right.\n");
            else
            {
                List<string> keys = new List<string>();
                // Findings are grouped per file and layout, ignoring case, and groups print in the
                // order first seen.
                Dictionary<string, List<TbFinding>> by = new Dictionary<string, List<TbFinding>>(StringComparer.OrdinalIgnoreCase);
                foreach (TbFinding f in findings)
                {
                    string k = f.Path + "|" + f.Layout;
                    List<TbFinding> list;
                    if (!by.TryGetValue(k, out list)) { list = new List<TbFinding>(); by[k] = list; keys.Add(k); }
                    list.Add(f);
                }
                foreach (string k in keys)
                {
                    List<TbFinding> list = by[k];
                    r.Append("  ").Append(Path.GetFileNameWithoutExtension(list[0].Path ?? "")).Append(" · ").Append(list[0].Layout).Append('\n');
                    foreach (TbFinding f in list)
                        r.Append("    · ").Append(f.Kind).Append(f.Stops ? " (stops the issue)" : "").Append(" — ").Append(f.Sentence).Append(f.CanFill ? " · one press fills it" : "").Append('\n');
                }
            }
            return r.ToString();
        }
    }
}
