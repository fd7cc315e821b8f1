using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// The sheets' entries: the scale, the paper and the drawings each sheet layout
    /// shows, with the rows read on it, and the words the chooser pages, the status
    /// line and the fixes say about them. Pure: no drawing, no form.
    /// </summary>
    public static class SheetIndex
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Every sheet a result found in the drawing, in tab order.
        /// <paramref name="asOf"/> and <paramref name="open"/> stamp the
        /// reading: as of this save, or as it stands while the sheet is open.</summary>
        public static List<SheetEntry> FromResult(string file, SheetResult res, DateTime asOf, bool open)
        {
            var list = new List<SheetEntry>();
            // With no result, or a result that read no sheet info, the list is empty rather than
            // null.
            if (res == null || !res.HasInfo) return list;
            // Entries come out in tab order, whatever order Info was filled in.
            foreach (var si in res.Info.OrderBy(i => i.Tab))
            {
                var e = new SheetEntry
                {
                    File = file ?? res.Path ?? "",
                    Layout = si.Name ?? "",
                    Den = si.Den,
                    Paper = si.Paper ?? "",
                    PaperW = si.PaperW,
                    PaperH = si.PaperH,
                    AsOf = asOf,
                    Open = open,
                };
                foreach (var sh in si.Shows)
                {
                    // Patches are copied into a new list, so later changes to the SheetShows do
                    // not reach the entry. Shows with an empty path are skipped.
                    if (!string.IsNullOrEmpty(sh.Path))
                        e.Shows[sh.Path] = new List<LayPt[]>(sh.Patches);
                }
                // This uses Of, so grey rows are included in the entry's rows.
                e.Rows = res.Of(si.Name).ToList();
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// One entry per sheet layout, over its facts as the model reads them rather than
        /// over a result: the scale and the drawings each sheet shows, in the order the
        /// layouts are given, with the rows a kept result holds for it.
        /// </summary>
        public static List<SheetEntry> FromFacts(string file, IList<string> sheetLayouts, Func<string, string> scaleOf, IList<string> shows, SheetResult kept, DateTime asOf)
        {
            var list = new List<SheetEntry>();
            if (sheetLayouts == null) return list;
            foreach (var lay in sheetLayouts)
            {
                // Blank layout names are skipped rather than producing a nameless entry.
                if (string.IsNullOrWhiteSpace(lay)) continue;
                var e = new SheetEntry
                {
                    File = file ?? "",
                    Layout = lay,
                    AsOf = asOf,
                };
                string sc;
                // A failing or missing scale lookup is treated as no scale, which DenOf turns into
                // 0. One bad layout therefore does not stop the list.
                try { sc = scaleOf != null ? scaleOf(lay) : null; } catch { sc = null; }
                e.Den = DenOf(sc);
                // Every entry gets the same set of shown drawings, each with no patches, because
                // the facts give no per-sheet outline. Duplicate and empty names are skipped.
                if (shows != null)
                    foreach (var vp in shows)
                        if (!string.IsNullOrEmpty(vp) && !e.Shows.ContainsKey(vp))
                            e.Shows[vp] = new List<LayPt[]>();
                // Without a kept result the entry keeps its own default rows.
                if (kept != null) e.Rows = kept.Of(lay).ToList();
                list.Add(e);
            }
            return list;
        }

        /// <summary>
        /// The denominator a sheet's scale shows its ratio at - 10 for 1:10,
        /// 100 for 1:100, 500 for 1:500 - or 0 when what it shows is not one: blank, the
        /// feet-and-inches engineering scale, or anything else.
        /// </summary>
        public static double DenOf(string scale)
        {
            if (string.IsNullOrWhiteSpace(scale)) return 0;
            // Only digits and dots are accepted on either side, so signs, spaces inside a number
            // and feet-and-inches forms all fail to match and give 0.
            var m = Regex.Match(scale, @"^\s*([0-9.]+)\s*:\s*([0-9.]+)\s*$");
            double a, b;
            if (!m.Success
                || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, Inv, out a)
                || !double.TryParse(m.Groups[2].Value, NumberStyles.Float, Inv, out b)
                || a <= 0) return 0;
            // The result is right over left, so "1:50" gives 50 and "2:100" also gives 50. "10:1"
            // gives 0.1.
            return b / a;
        }

        /// <summary>Each entry carries the number and title its layout's own register
        /// gives, which is what the band calls the sheet.</summary>
        public static void Name(IEnumerable<SheetEntry> entries, Func<string, string, string[]> register)
        {
            if (entries == null || register == null) return;
            foreach (var e in entries)
            {
                // Nothing comes back when the drawing has not been read, and a blank
                // number or title leaves the entry's own standing.
                string[] nt = null;
                // A throwing register is treated the same as one that returns nothing, so one bad
                // drawing does not stop the naming of the rest.
                try { nt = register(e.File, e.Layout); } catch { nt = null; }
                if (nt == null) continue;
                // Slot 0 holds the number and slot 1 the title. A shorter array sets only what it
                // holds.
                if (nt.Length > 0 && !string.IsNullOrWhiteSpace(nt[0])) e.Number = nt[0].Trim();
                if (nt.Length > 1 && !string.IsNullOrWhiteSpace(nt[1])) e.Title = nt[1].Trim();
            }
        }

        /// <summary>
        /// The entries the project's set of sheets names, whose drawing the listing holds
        /// and which are sheet files. With no listing, every entry stands.
        /// </summary>
        public static List<SheetEntry> InTheSet(IEnumerable<SheetEntry> all, IEnumerable<ProjectSheet> set, ICollection<string> listed, Func<string, bool> isSheetFile)
        {
            var result = (all ?? Enumerable.Empty<SheetEntry>()).Where(e => e != null).ToList();
            // A null listing means no filtering at all, not an empty result. An empty listing, by
            // contrast, keeps nothing.
            if (listed == null) return result;
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in set ?? Enumerable.Empty<ProjectSheet>())
                if (p != null && !string.IsNullOrWhiteSpace(p.Path)) keys.Add(SetKey(p.Path, p.Layout));
            // Named by the set, listed, and a sheet file. The last clause is what cuts off
            // a sheet this drawing shows but does not own.
            var kept = new List<SheetEntry>();
            foreach (var e in result)
            {
                if (string.IsNullOrEmpty(e.File)) continue;
                // The key is built the same way as for the set, so file spelling and layout case
                // do not decide membership.
                if (!keys.Contains(SetKey(e.File, e.Layout))) continue;
                if (!DrawingPath.AnySame(listed, e.File)) continue;
                bool s;
                // The sheet-file test may throw. A throw counts as "not a sheet file", and a
                // missing test keeps nothing.
                try { s = isSheetFile != null && isSheetFile(e.File); } catch { s = false; }
                if (s) kept.Add(e);
            }
            return kept;
        }

        /// <summary>A sheet's identity for the set: the drawing and which of its layouts,
        /// not the layout's case.</summary>
        private static string SetKey(string file, string layout)
        {
            // The layout is trimmed and upper-cased, and the file goes through DrawingPath.Key
            // when that gives a value. The bar separates the two parts, so "A|B" keys stay
            // distinct.
            return (DrawingPath.Key(file) ?? file ?? "").ToUpperInvariant() + "|" + (layout ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>The entries in drawing order: by label, then by file, then by layout.</summary>
        public static List<SheetEntry> Ordered(IEnumerable<SheetEntry> entries)
        {
            var list = (entries ?? Enumerable.Empty<SheetEntry>()).Where(e => e != null).ToList();
            list.Sort(delegate(SheetEntry a, SheetEntry b)
            {
                // Label comes first, then file, then layout. The ordinal file compare only breaks
                // ties between equal labels, which keeps the sort deterministic.
                int c = Natural(a.Label, b.Label);
                if (c != 0) return c;
                c = string.Compare(a.File, b.File, StringComparison.OrdinalIgnoreCase);
                return c != 0 ? c : Natural(a.Layout, b.Layout);
            });
            return list;
        }

        /// <summary>Drawing order, which is not alphabetical order: 2 comes before 10,
        /// so a run of digits is read as the number it is.</summary>
        public static int Natural(string a, string b)
        {
            a = a ?? "";
            b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int s = i, t = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are stripped, so "007" and "7" compare as equal numbers. An
                    // all-zero run becomes empty and sorts lowest.
                    string na = a.Substring(s, i - s).TrimStart('0');
                    string nb = b.Substring(t, j - t).TrimStart('0');
                    // A longer digit run is the bigger number, so "10" sorts after "9" without
                    // parsing. Runs of any length therefore cannot overflow.
                    if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                    int c0 = string.CompareOrdinal(na, nb);
                    if (c0 != 0) return c0;
                }
                else
                {
                    // Letters compare case-insensitively, one character at a time.
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++;
                    j++;
                }
            }
            // When one string is a prefix of the other, the shorter one sorts first. For example
            // "A1" sorts before "A1b".
            return (a.Length - i).CompareTo(b.Length - j);
        }

        /// <summary>The work's own drawing as the list headers name it.</summary>
        public static string Short(string path) { return HealthPlan.Sheet(path); }
        /// <summary>The work's path without its extension: the first line names the
        /// drawing rather than its file.</summary>
        public static string Whole(string path) { return HealthPlan.NoExt(path); }

        /// <summary>The drawing open with the work: the sheets that show it, then one row for
        /// the project's own sheets. The page the checker opens as.</summary>
        public static ChooserPage ForDrawing(string work, IEnumerable<SheetEntry> all)
        {
            var page = new ChooserPage();
            string whole = Whole(work), sh = Short(work);
            var ordered = Ordered(all);
            var shown = ordered.Where(e => e.ShowsFile(work)).ToList();
            // This counts every sheet in the project with something to look at, not only the
            // sheets that show this drawing.
            int look = ordered.Count(e => e.Count > 0);
            page.Head = whole + " · " + (shown.Count == 0
                ? "On No Sheet Yet"
                : "Shown on " + shown.Count.ToString(Inv) + (shown.Count == 1 ? " Sheet" : " Sheets"));

            foreach (var e in shown)
                page.Rows.Add(RowOf(e, work, sh, false));
            // The project's own sheets behind one row.
            page.Rows.Add(new ChooserRow
            {
                AllRow = true,
                Kind = SheetChip.All,
                Line1 = "All Sheets of the Project",
                Line2 = AllLine(ordered.Count, look),
                Chip = ordered.Count.ToString(Inv) + " ›",
            });

            // When no sheet shows the drawing, the page returns early with the make action. Picked
            // is left at its default and is not computed.
            if (shown.Count == 0)
            {
                page.NoSheet = true;
                page.Body = "No sheet shows " + whole + " yet.\nAs It Prints judges sheets: once a sheet file shows " + sh
                    + " through its xref, that sheet is judged at its own scale.";
                page.Act = "Make the Sheet Files…";
                page.Foot = "Make the Sheet Files… opens LSMAKESHEETS on " + sh + "'s cuts.";
                return page;
            }

            // Which row the cursor rests on: the first sheet carrying something to look at,
            // else the first listed.
            int on = page.Rows.FindIndex(delegate(ChooserRow r) { return !r.AllRow && r.Kind == SheetChip.Look; });
            page.Picked = on >= 0 ? on : 0;
            page.Act = ActWords(page);
            page.Foot = "The blue on each picture is " + sh + "'s part of that sheet. A double-click opens.";
            return page;
        }

        /// <summary>The project's own sheets, one line each. What the sheets show of this
        /// drawing is shown too, and back goes to this drawing's own sheets.</summary>
        public static ChooserPage AllSheets(string project, string work, IEnumerable<SheetEntry> all)
        {
            var page = new ChooserPage { Back = true };
            string sh = Short(work);
            var ordered = Ordered(all);
            int shows = ordered.Count(e => e.ShowsFile(work));
            int look = ordered.Count(e => e.Count > 0);
            page.Head = "All Sheets of " + (string.IsNullOrWhiteSpace(project) ? "the Project" : project.Trim())
                + " · " + ordered.Count.ToString(Inv);
            foreach (var e in ordered)
                page.Rows.Add(RowOf(e, work, sh, true));
            // The first sheet with something to look at; else the first of them.
            int fix = page.Rows.FindIndex(delegate(ChooserRow r) { return r.Kind == SheetChip.Look; });
            // This page has no project row, so an empty page picks -1. ActWords then reads that as
            // "Open".
            page.Picked = page.Rows.Count == 0 ? -1 : (fix >= 0 ? fix : 0);
            page.Act = ActWords(page);
            page.Foot = ordered.Count.ToString(Inv) + (ordered.Count == 1 ? " sheet · " : " sheets · ") + look.ToString(Inv)
                + " to look at · ‹ goes back to " + sh + "'s " + shows.ToString(Inv) + ".";
            if (ordered.Count == 0) page.Body = "The project has no sheet yet: a sheet is a layout that carries the title block.";
            return page;
        }

        /// <summary>What Enter names on the page it stands on.</summary>
        public static string ActWords(ChooserPage page)
        {
            if (page == null) return "Open";
            // The make action applies only on the drawing's own page. The all-sheets page with
            // Back set falls through to Open.
            if (page.NoSheet && !page.Back) return "Make the Sheet Files…";
            // A pick out of range, or the project row, names no sheet, so the plain "Open" is
            // used.
            if (page.Picked < 0 || page.Picked >= page.Rows.Count || page.Rows[page.Picked].AllRow)
                return "Open";
            return "Open " + page.Rows[page.Picked].E.Label;
        }

        private static string AllLine(int sheets, int look)
        {
            if (sheets == 0) return "No sheet in the project yet";
            return sheets.ToString(Inv) + (sheets == 1 ? " sheet" : " sheets") + " · "
                + (look == 0 ? "every one reads" : look.ToString(Inv) + " with something to look at");
        }

        /// <summary>One sheet row: its band, its words and its chip. <paramref name="allPage"/>
        /// adds the one fact the project page alone needs, whether the sheet shows the drawing.</summary>
        public static ChooserRow RowOf(SheetEntry e, string work, string sh, bool allPage)
        {
            var r = new ChooserRow
            {
                E = e,
                Count = e.Count,
                InThis = e.CountIn(work),
                ShowsThis = e.ShowsFile(work),
            };
            r.Line1 = e.Label + (string.IsNullOrWhiteSpace(e.Title) ? "" : " · " + e.Title);
            r.Patches = r.ShowsThis ? e.PatchesOf(work) : new List<LayPt[]>();

            var act = new List<string>();
            // Below 1:10 up to two decimals are shown, and above it one. For example, a
            // denominator of 2.5 prints "1:2.5" and 100 prints "1:100".
            if (e.Den > 0) act.Add("1:" + e.Den.ToString(e.Den < 10 ? "0.##" : "0.#", Inv));
            if (!string.IsNullOrWhiteSpace(e.Paper)) act.Add(e.Paper);
            // A sheet not yet read gets no count words, since its count carries no finding yet.
            if (!e.Read)
            {
                r.Kind = SheetChip.NotRead;
                r.Chip = "Not Read Yet";
                act.Add("never read since As It Prints judges sheets · opening it reads it");
                if (allPage && r.ShowsThis) act.Add("shows " + sh);
            }
            else
            {
                r.Kind = r.Count > 0 ? SheetChip.Look : SheetChip.Reads;
                r.Chip = r.Count > 0 ? r.Count.ToString(Inv) + " to Look At" : "Reads";
                // On the project page the count words are shown only for sheets that show this
                // drawing. On the drawing's own page every row shows them.
                if (!allPage || r.ShowsThis)
                {
                    if (r.Count == 0) act.Add("reads on paper");
                    else if (r.Count == 1) act.Add(r.InThis == 1 ? "it is in " + sh : "it is not in " + sh);
                    else act.Add((r.InThis == 0 ? "none" : r.InThis.ToString(Inv)) + " of the " + r.Count.ToString(Inv)
                        + (r.InThis == 1 ? " is" : " are") + " in " + sh);
                }
                act.Add(AsOfWords(e));
                if (allPage && r.ShowsThis) act.Add("shows " + sh);
            }
            r.Line2 = string.Join(" · ", act.ToArray());
            return r;
        }

        /// <summary>How current a reading is: as it stands while the sheet is open, else as
        /// of its save.</summary>
        public static string AsOfWords(SheetEntry e)
        {
            if (e == null) return "";
            if (e.Open) return "open here, as it stands";
            // A default date means the save time is unknown, so no time is shown.
            if (e.AsOf == default(DateTime)) return "as of its last save";
            // Today's saves show only the time, and older ones add day and month. The invariant
            // culture keeps month names in English.
            return "as of its save " + (e.AsOf.Date == DateTime.Today
                ? e.AsOf.ToString("HH:mm", Inv)
                : e.AsOf.ToString("d MMM HH:mm", Inv));
        }

        /// <summary>The Laying group's status line: how many sheets show this drawing and
        /// what they hold to look at.</summary>
        public static string StatusWords(string work, IEnumerable<SheetEntry> all)
        {
            string sh = Short(work);
            var shown = (all ?? Enumerable.Empty<SheetEntry>()).Where(e => e != null && e.ShowsFile(work)).ToList();
            if (shown.Count == 0) return "As It Prints · " + sh + " on No Sheet Yet";
            // Counts from every sheet showing the drawing are summed. The total may include
            // findings that lie in other drawings.
            int count = shown.Sum(e => e.Count);
            return "As It Prints · " + sh + " on " + shown.Count.ToString(Inv) + (shown.Count == 1 ? " Sheet" : " Sheets")
                + " · " + (count == 0 ? "All Read" : count.ToString(Inv) + " to Look At ›");
        }

        /// <summary>The words the sheet opens with: what this drawing's sheet reads of it came to.
        /// The work's name, never the external reference's own .dwg file name.</summary>
        public static string OpenedWords(string sheetLabel, string work, int count, int inThis)
        {
            string sh = Short(work);
            string said = count == 0
                ? "it reads on paper"
                : count.ToString(Inv) + " to look at, " + (count == 1
                    ? (inThis == 1 ? "it is in " + sh : "it is not in " + sh)
                    : (inThis == 0 ? "none" : inThis.ToString(Inv)) + " of them in " + sh);
            return "As It Prints: " + sheetLabel + " opened from " + Whole(work) + " · " + said + ".";
        }

        /// <summary>Is this finding fixed on the sheet's own paper.</summary>
        public static bool OnOwnPaper(SheetRow row) { return row != null && (row.SheetCheck || row.Viewport == "Its Paper"); }

        /// <summary>Where a fix goes: the file it names, and failing that the drawing it was read
        /// off.</summary>
        public static string FixFile(SheetRow row, string judged) { return (row != null && !string.IsNullOrEmpty(row.FixIn)) ? row.FixIn : (judged ?? ""); }

        /// <summary>The row's place, in the user's words: on its own paper, named that way, or in
        /// the drawing the fix goes into.</summary>
        public static string WhereWords(SheetRow row, string judged)
        {
            if (row == null) return "";
            // A paper finding is only called "own paper" when the fix also stays in the judged
            // file. Otherwise it is named by the fix's file.
            if (OnOwnPaper(row) && DrawingPath.Same(FixFile(row, judged), judged)) return "on " + row.Sheet + "'s own paper";
            return "in " + Short(FixFile(row, judged));
        }

        /// <summary>The second line of a listed row: its place, what it measures, and the first
        /// fix said through the single table.</summary>
        public static string ListLineTwo(SheetRow row, string judged)
        {
            if (row == null) return "";
            var p = new List<string> { WhereWords(row, judged) };
            // Measure is left out when it only repeats the sheet name on a paper row, which would
            // say the place twice.
            if (!string.IsNullOrEmpty(row.Measure) && !(OnOwnPaper(row) && row.Measure == row.Sheet)) p.Add(row.Measure);
            // Only the first fix is worded, since Fixes is kept in the order the fixes would be
            // tried.
            if (row.Fixes.Count > 0) p.Add(SheetFixes.Words(row.Fixes[0], row));
            return string.Join(" · ", p.ToArray());
        }

        /// <summary>Whether the fix goes into another file than the judged one.</summary>
        public static bool FixElsewhere(SheetRow row, string judged) { return row != null && !string.IsNullOrEmpty(judged) && !DrawingPath.Same(FixFile(row, judged), judged); }

        /// <summary>The name the fix leaves behind on a card, where the fix goes into another
        /// file: the sheet's own name for itself if it holds one, then that sheet's scale, then
        /// the file the answer was written into. Null when the fix is here.</summary>
        public static string CardWhere(SheetRow row, string judged)
        {
            if (!FixElsewhere(row, judged)) return null;
            // The sheet's own words are preferred, with the layout name as the fallback.
            var p = new List<string> { string.IsNullOrEmpty(row.SheetWords) ? row.Sheet : row.SheetWords };
            // Unlike RowOf this needs a denominator above 1, so a 1:1 scale or a fractional one is
            // left off the card.
            if (row.Den > 1) p.Add("1:" + row.Den.ToString(row.Den < 10 ? "0.##" : "0.#", Inv));
            p.Add("in " + Whole(FixFile(row, judged)));
            return string.Join(" · ", p.ToArray());
        }

        /// <summary>The words a fix speaks once it has gone through: where it went, when the sheet
        /// will next read it, and how to be brought back to the sheet afterwards.</summary>
        public static string FixedWords(string fixIn, string sheet, string backCommand)
        {
            return "Fixed in " + Short(fixIn) + " · " + sheet + " shows it at its next reload · Back to " + sheet + " › " + backCommand;
        }
    }
}
