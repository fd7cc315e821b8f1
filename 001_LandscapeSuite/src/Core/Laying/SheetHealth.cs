using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// Print problems become the workbench's own read shapes. A sheet with problems is one card,
    /// and a drawing with problems is one card with its rows behind it.
    /// </summary>
    public static class SheetHealth
    {
        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Front of every row door.</summary>
        public const string RowHead = "paperrow:";
        /// <summary>The fix word for a row that is only shown, not changed.</summary>
        public const string ShowFix = "show";

        public static string SheetKey(string file, string layout)
        {
            // Both parts are lower-cased so the key matches whatever case the file or layout name
            // arrives in. A null part becomes empty and does not throw.
            return "paper:sheet|" + (file ?? "").ToLowerInvariant() + "|" + (layout ?? "").ToLowerInvariant();
        }

        public static string RowDoor(string fix, string file, string key)
        {
            return RowHead + fix + "|" + file + "|" + key;
        }

        /// <summary>
        /// One card per read sheet that has rows, in the order the sheets come off the list.
        /// Unread sheets and sheets with nothing on them get no card.
        /// </summary>
        public static List<Problem> SheetRows(IEnumerable<SheetEntry> entries, string active)
        {
            var list = new List<Problem>();
            foreach (var e in SheetIndex.Ordered(entries))
            {
                // Count is 0 for an unread sheet as well. The Read test is kept so the intent
                // stays plain.
                if (!e.Read || e.Count == 0) continue;   // unread or clean: no card

                int n = e.Count;
                string sentence = (e.Label + (string.IsNullOrWhiteSpace(e.Title) ? "" : " · " + e.Title))
                    + " · " + n.ToString(Inv) + " to Look At on Paper";

                var p = new Problem
                {
                    Producer = "paper", Key = SheetKey(e.File, e.Layout),
                    Sev = Severity.Decide, Rank = 40, Icon = "▭", Family = "setup", Kind = "paper", Sheet = e.Layout,
                    Text = sentence, What = sentence, Path = e.File, Times = n,
                    AsOf = e.Open ? DateTime.MinValue : (e.AsOf == default(DateTime) ? DateTime.Now.AddMinutes(-1) : e.AsOf),
                    Locates = Locates.File, Go = "Show",
                    Door = PaperDoors.ForSheet(e.File, e.Layout),
                    SubLine = e.File + (e.Open ? "" : " · closed"
                        + (e.AsOf == default(DateTime) ? "" : " · saved " + e.AsOf.ToString(e.AsOf.Date == DateTime.Today ? "HH:mm" : "d MMM HH:mm", Inv)))
                        + (e.Open ? " · open" : ""),
                    Consequence = "Opens " + e.Label + " with As It Prints on, at its first mark. Nothing changes.",
                    Lines = new List<ProblemLine>(),
                };
                // Grey rows are skipped here, as they are in Count, so the card's line total
                // agrees with the number in its sentence.
                foreach (var r in e.Rows.Where(x => x != null && !x.Grey).OrderBy(x => x.Number))
                    p.Lines.Add(LineOf(e, r, active));
                list.Add(p);
            }
            return list;
        }

        /// <summary>One line for a row: its words, where it is, and the door that opens its
        /// drawing and shows or fixes it there.</summary>
        public static ProblemLine LineOf(SheetEntry e, SheetRow row, string active)
        {
            string fix = SheetIndex.FixFile(row, e.File);
            // A row counts as "here" only when it sits on its own paper and its fix lands in the
            // sheet's own file. This choice decides between the "'s paper" label and the short
            // name of the other drawing.
            bool here = SheetIndex.OnOwnPaper(row) && DrawingPath.Same(fix, e.File);
            bool ontop = DrawingPath.Same(fix, active);
            // The first fix that is not a door is the one offered. When every fix is a door, or
            // there are none, the row falls back to show-only.
            string first = row.Fixes.FirstOrDefault(f => !SheetFixes.IsDoor(f));
            var l = new ProblemLine
            {
                Disc = row.Number, DiscRed = row.Red,
                Bold = here ? row.Sheet + "'s paper" : SheetIndex.Short(fix),
                Text = row.Sentence ?? "", Path = fix,
                Where = "on " + e.Label + (row.Den > 1 ? " · 1:" + row.Den.ToString(row.Den < 10 ? "0.##" : "0.#", Inv)
                                          : e.Den > 0 ? " · 1:" + e.Den.ToString("0.#", Inv) : ""),
            };
            if (first == null)
            {
                // Nothing to change: the row can only be shown.
                l.Word = ontop ? "Show" : here ? "Open & Show" : "Open & Show in " + SheetIndex.Short(fix);
                // The door opens the fixing drawing first and then runs the row door. ShowFix as
                // the fix word means the row is only lit, never changed.
                l.Door = "dopenthen:" + fix + "|" + RowDoor(ShowFix, e.File, row.Key);
                l.Tip = "Goes to it in " + SheetIndex.Whole(fix) + " and lights it. Nothing changes.";
            }
            else
            {
                string word = SheetFixes.Words(first, row);
                l.Word = here ? (ontop ? word : "Open & " + word)                  // its own paper
                    : ontop ? "Fix"                                               // already open here
                    : "Open & Fix in " + SheetIndex.Short(fix);                   // opens in front
                l.Door = "dopenthen:" + fix + "|" + RowDoor(first, e.File, row.Key);
                // When the fix lands in another drawing, the sheet itself does not update until
                // its next reload. The tip says this so the mark staying visible isn't mistaken
                // for a failed fix.
                l.Tip = (ontop ? "" : "Opens " + SheetIndex.Whole(fix) + " in front, goes to it, then: ") + word + " — one Ctrl+Z there."
                    + (here ? "" : " " + e.Label + " shows it at its next reload.");
            }
            return l;
        }

        /// <summary>
        /// One card per drawing the sheet cards' lines point into, holding copies of those lines
        /// and counting the sheets they came from.
        /// </summary>
        public static List<Problem> ByDrawing(IEnumerable<Problem> sheetRows)
        {
            var drawings = new List<KeyValuePair<string, List<ProblemLine>>>();
            var sheetsOf = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var sp in sheetRows ?? Enumerable.Empty<Problem>())
            {
                // Only cards from this producer are grouped; anything else passed in is ignored.
                if (sp == null || sp.Producer != "paper" || sp.Lines == null) continue;
                foreach (var l in sp.Lines)
                {
                    if (l == null || string.IsNullOrEmpty(l.Path)) continue;
                    // Drawings are matched with DrawingPath.Same rather than a dictionary key, so
                    // paths that Same treats as one file share a card. The first spelling seen
                    // becomes the card's Path and Key.
                    int i = drawings.FindIndex(kv => DrawingPath.Same(kv.Key, l.Path));
                    if (i < 0) { drawings.Add(new KeyValuePair<string, List<ProblemLine>>(l.Path, new List<ProblemLine>())); i = drawings.Count - 1; }
                    // A copy, not the row itself: the sheet card already owns this line.
                    drawings[i].Value.Add(new ProblemLine { Disc = l.Disc, DiscRed = l.DiscRed, Bold = l.Where, Text = l.Text, Path = l.Path, Where = l.Where,
                        Word = l.Word, Door = l.Door, Tip = l.Tip, Enabled = l.Enabled });
                    // The set is keyed by that first spelling. This keeps the lookup in the output
                    // loop in step with the drawings list, so the lookup there always finds an
                    // entry.
                    HashSet<string> s; if (!sheetsOf.TryGetValue(drawings[i].Key, out s)) { sheetsOf[drawings[i].Key] = s = new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
                    // A sheet with several lines into the same drawing is counted once, because
                    // the set holds sheet card keys.
                    s.Add(sp.Key);
                }
            }
            var list = new List<Problem>();
            foreach (var kv in drawings)
            {
                // Here n counts lines and d counts distinct sheets, so "5 on paper, on 2 sheets"
                // means five marks spread across two sheet cards.
                int n = kv.Value.Count, d = sheetsOf[kv.Key].Count;
                string text = SheetIndex.Whole(kv.Key) + " · " + n.ToString(Inv) + " on paper, on " + d.ToString(Inv) + " " + (d == 1 ? "sheet" : "sheets");
                list.Add(new Problem
                {
                    Producer = "paper", Key = "paper:dwg|" + kv.Key.ToLowerInvariant(),
                    Sev = Severity.Decide, Rank = 40, Icon = "▭", Family = "setup", Kind = "paper",
                    Text = text, What = text, Path = kv.Key, Times = n,
                    Locates = Locates.File, Lines = kv.Value,
                    NoLeave = true,
                    SubLine = "Each line is a mark on a sheet; its press opens " + SheetIndex.Short(kv.Key) + " and fixes it there",
                });
            }
            return list;
        }

        /// <summary>"2 sheets have print problems: Layout1 7 · ITEM028 4" — for the context line, or null when nothing reads poorly.</summary>
        public static string SheetsLine(IEnumerable<KeyValuePair<string, int>> counts)
        {
            var bad = (counts ?? Enumerable.Empty<KeyValuePair<string, int>>()).Where(kv => kv.Value > 0).ToList();
            if (bad.Count == 0) return null;
            return bad.Count + (bad.Count == 1 ? " sheet has" : " sheets have") + " print problems: " + string.Join(" · ", bad.Select(kv => kv.Key + " " + kv.Value));
        }

        /// <summary>The plot's sentence for a sheet: what on it will not read on paper, or null
        /// when nothing does.</summary>
        public static string PlotWord(SheetResult res, string sheet)
        {
            if (res == null || string.IsNullOrEmpty(sheet)) return null;
            var rows = res.Of(sheet).Where(r => !r.Grey).ToList();
            if (rows.Count == 0) return null;
            // Sheet-check rows are grouped by viewport and word and shown without a count. Other
            // rows are grouped by their chip word and carry a count, for example "Text 3".
            var names = rows.GroupBy(r => r.SheetCheck ? r.Viewport + " " + r.Word.Replace("Viewport ", "")
                                                       : SheetJudge.ChipWord(r.Kind))
                            .Select(g => g.First().SheetCheck ? g.Key : g.Key + " " + g.Count()).ToList();
            return sheet + " has " + rows.Count + (rows.Count == 1 ? " row" : " rows") + " that will not read on paper: "
                 + string.Join(" · ", names.ToArray()) + ". " + PaperDoors.SeeThemWords
                 + ". The plot goes on: AutoCAD does not let the suite hold PLOT.";
        }

        /// <summary>Per-sheet echo after a publish: how many of the read sheets have print
        /// problems, or null when none do.</summary>
        public static string PublishWord(SheetResult res)
        {
            if (res == null) return null;
            // The two placeholder sheet names are left out of the denominator so that "of N
            // sheets" counts only real sheets.
            var read = res.Sheets.Where(s => s != "Not on Any Sheet" && s != "No Sheet Yet").ToList();
            var bad = res.Counts();
            if (bad.Count == 0) return null;
            return bad.Count + " of " + read.Count + " sheets have print problems: "
                 + string.Join(" · ", bad.Select(kv => kv.Key + " " + kv.Value)) + ". " + PaperDoors.SeeThemWords + ".";
        }
    }

    /// <summary>
    /// One sheet — a drawing's paperspace tab — and the rows found on it. Rows is null while the
    /// sheet has not been read.
    /// </summary>
    public sealed class SheetEntry
    {
        public string File = "", Layout = "";
        public string Number = "", Title = "", Paper = "";
        public double Den, PaperW, PaperH;
        public List<SheetRow> Rows;
        public DateTime AsOf;
        /// <summary>
        /// A sheet counts as read as soon as Rows is non-null, even when Rows is empty. An empty
        /// list therefore means read and clean.
        /// </summary>
        public bool Read { get { return Rows != null; } }
        public bool Open;
        /// <summary>The picture patches per file this sheet shows.</summary>
        public readonly Dictionary<string, List<LandscapeSuite.Core.Lay.LayPt[]>> Shows =
            new Dictionary<string, List<LandscapeSuite.Core.Lay.LayPt[]>>(StringComparer.OrdinalIgnoreCase);
        public int Count
        {
            // Null entries and grey rows never count, so a read sheet holding only grey rows has a
            // Count of 0 and gets no card.
            get { return Rows == null ? 0 : Rows.Count(r => r != null && !r.Grey); }
        }
        /// <summary>Rows whose fix lands in the given drawing; a row without its own FixIn counts
        /// against the sheet's file.</summary>
        public int CountIn(string path)
        {
            return Rows == null ? 0 : Rows.Count(r => r != null && !r.Grey
                && DrawingPath.Same(string.IsNullOrEmpty(r.FixIn) ? File : r.FixIn, path));
        }
        public bool ShowsFile(string path)
        {
            foreach (var k in Shows.Keys) if (DrawingPath.Same(k, path)) return true;
            return false;
        }
        /// <summary>The patches shown for one file, or an empty list when that file is not among them.</summary>
        public List<LandscapeSuite.Core.Lay.LayPt[]> PatchesOf(string path)
        {
            foreach (var kv in Shows) if (DrawingPath.Same(kv.Key, path)) return kv.Value;
            // A new list comes back each time a file is missing, so adding to it changes nothing
            // in Shows.
            return new List<LandscapeSuite.Core.Lay.LayPt[]>();
        }
        /// <summary>The sheet's own number when it has one, else its tab name.</summary>
        public string Label
        {
            // The number is trimmed, and a blank number falls back to the tab name.
            get { return string.IsNullOrWhiteSpace(Number) ? Layout : Number.Trim(); }
        }
        public override string ToString() { return File + " · " + Layout; }
    }

    public sealed class ChooserRow
    {
        public SheetEntry E;
        public SheetChip Kind;
        public int Count;
        public int InThis;
        public bool ShowsThis, AllRow;
        public string Line1 = "", Line2 = "", Chip = "";
        public List<LandscapeSuite.Core.Lay.LayPt[]> Patches = new List<LandscapeSuite.Core.Lay.LayPt[]>();
    }

    public sealed class ChooserPage
    {
        public bool Back, NoSheet;
        public int SheetRows { get { return Rows.Count(r => !r.AllRow); } }
        public string Head = "", Body = "", Foot = "", Act = "";
        public readonly List<ChooserRow> Rows = new List<ChooserRow>();
        public int Picked = -1;
    }

    /// <summary>
    /// The thumbnail's geometry, kept apart from the drawing so it can be tested on its own.
    /// </summary>
    public static class Thumb
    {
        /// <summary>k puts the whole sheet inside the box with at least `margin` on every side; ox/oy
        /// centre it. A sheet of unknown size is taken as 841 × 594.</summary>
        public static void Fit(double paperW, double paperH, double w, double h, double margin,
            out double k, out double ox, out double oy)
        {
            // Unknown or non-positive sizes, including NaN, which fails every comparison, fall
            // back to 841 × 594 so that k is always finite and positive.
            if (!(paperW > 0) || !(paperH > 0)) { paperW = 841; paperH = 594; }
            // The usable area is clamped to at least 1 pixel a side, so a margin larger than the
            // box still gives a tiny positive scale rather than zero or a negative one.
            double cw = Math.Max(1, w - 2 * margin), ch = Math.Max(1, h - 2 * margin);
            // The smaller of the two scales fits both sides. With a 200 × 150 box, margin 10 and
            // an 841 × 594 sheet, cw/paperW is about 0.214 and ch/paperH about 0.219, so k is
            // about 0.214.
            k = Math.Min(cw / paperW, ch / paperH);
            // The offsets centre the sheet in the full box, not in the margin area. In the example
            // above, ox is 10 and oy is about 11.4.
            ox = (w - paperW * k) / 2;
            oy = (h - paperH * k) / 2;
        }

        /// <summary>Sheet millimetres into the thumb's own pixels, Y flipped.</summary>
        public static List<LandscapeSuite.Core.Lay.LayPt> ToPicture(IEnumerable<LandscapeSuite.Core.Lay.LayPt> paperMm,
            double paperH, double k, double ox, double oy)
        {
            var o = new List<LandscapeSuite.Core.Lay.LayPt>();
            if (paperMm == null) return o;
            // Use the same fallback height as Fit, so a point at Y = 0 on an unsized sheet lands
            // on the thumb's bottom edge.
            if (!(paperH > 0)) paperH = 594;
            // Paper Y grows upward and pixel Y grows downward, so Y is measured down from the
            // sheet's top edge before scaling.
            foreach (var p in paperMm) o.Add(new LandscapeSuite.Core.Lay.LayPt(ox + p.X * k, oy + (paperH - p.Y) * k));
            return o;
        }
    }
}
