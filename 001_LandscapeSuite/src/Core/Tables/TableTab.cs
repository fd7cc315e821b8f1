using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.Core.Tables
{
    public static class TableTab
    {
        public const string TabId = "LS_TABLE_TAB";
        public const string Title = "Placing · Table";
        public const string KeyTip = "PT";

        public const string What = "What";
        public const string Lists = "Lists";
        public const string Look = "Look";
        public const string ItsOwn = "Its Own";
        public const string Live = "Live";
        public const string Finish = "Finish";

        /// <summary>The Look cells' tips.</summary>
        public const string NoTilesTip =
            "Only paving rows have true tiles: the Hardscape table's Symbol is Hatch or True Tiles";
        public const string NoColourTip =
            "Only a Hardscape table's symbols wear their colour";
        public const string ColourOffTip = "The symbols in black ink";
        public const string ColourPaleTip =
            "Each symbol on its variant's colour at 45 %, the joints and hatch lines black";
        public const string ColourFullTip =
            "The true tiles in their colours; a hatch on its colour, its lines in the colour's dark";
        public const string NoLegendTip =
            "Not in a legend: a legend keys symbol, code and name, and these have none";
        public const string LegendTotalTip = "A legend is a key, not a count: it has no Total row";

        /// <summary>The What and Its Own panels' words.</summary>
        public const string NextWord = "Next ›";
        public const string ScheduleDrop = "Schedule ▾";
        public const string BackToDefault = "Back to Default Order";
        public const string HeadingsWord = "Headings…";
        public const string HeadingsTip = "Headings: how names print (Names Print As) is set in the Codes window";

        /// <summary>The text heights as words, in the list's own order.</summary>
        public static string[] TextWords()
        {
            return TableRules.TextHeights.Select(TablesDraft.FmtMm).ToArray();
        }

        public static readonly string[] AsWords = { "Table", "Legend" };      // &sect;15's two words
        public static readonly string[] ListsWords = { "This Sheet", "Whole Project" };
        public static readonly string[] FitWords = { "Margin", "Fill the Cell" };
        public static readonly string[] TotalWords = { "On", "Off" };
        public static readonly string[] SymbolWords = { "Hatch", "True Tiles" };

        public static string ColumnsWord(int n)
        {
            return "Columns · " + n.ToString(CultureInfo.InvariantCulture) + " \u25be"; // "▾"
        }

        /// <summary>The What picture's three lines: the title, how far along the run is, and
        /// what comes next.</summary>
        public static string[] WhatLines(TableRunState s)
        {
            // At returns one count and sets the other through the out parameter. The line prints
            // them in that order, for example "2 of 5 going in".
            int at; int tall = s.At(out at);
            var after = s.After();
            return new[]
            {
                s.Title,
                tall.ToString(CultureInfo.InvariantCulture) + " of " + at.ToString(CultureInfo.InvariantCulture) + " going in",
                after == null ? "The last one"
                    : "Next: " + TableRules.TitleOf(after.Value,
                        TableRules.HasLegend(after.Value) && s.Draft != null && s.Draft.As == TableAs.Legend
                            ? TableAs.Legend : TableAs.Table),
            };
        }

        /// <summary>The Live panel's three lines: a refusal with the rows, or the size on paper,
        /// the rows and a hint.</summary>
        public static LiveLine[] LiveLines(TableRunState s, TableRunFacts f)
        {
            // With no facts, an empty TableRunFacts stands in, so the lines fall back to its
            // defaults and do not fail on null.
            if (f == null) { f = new TableRunFacts(); }
            if (!string.IsNullOrEmpty(f.Refused))
            {
                return new[]
                {
                    new LiveLine(f.Refused, LiveTone.Delta),
                    new LiveLine(RowsWords(s.Current, 0, 0), LiveTone.Plain),
                    new LiveLine("Next › or Esc ends", LiveTone.Hint),
                };
            }
            var size = Mm(f.Wmm) + " × " + Mm(f.Hmm) + " mm on paper";
            // The warning shows only when an SHX font is named and the text holds Arabic. Without
            // both, the ordinary placing hint is shown.
            var hint = !string.IsNullOrEmpty(f.Shx) && f.HasArabic
                ? "LS_TABLE uses " + f.Shx + ": no Arabic" : "Click to place · Esc ends";
            return new[]
            {
                new LiveLine(size, LiveTone.Live),
                new LiveLine(RowsWords(s.Current, f.Rows, f.Sections), LiveTone.Live),
                new LiveLine(hint, !string.IsNullOrEmpty(f.Shx) && f.HasArabic ? LiveTone.Delta : LiveTone.Hint),
            };
        }

        /// <summary>"14 kinds · 4 sections": the row words belong to the schedule type &mdash;
        /// points for Setting Out, rows for Site Figures, blocks for unregistered ones, kinds
        /// for the rest.</summary>
        public static string RowsWords(ScheduleBuilder.ScheduleType t, int rows, int sections)
        {
            string noun;
            switch (t)
            {
                case ScheduleBuilder.ScheduleType.SettingOut: noun = rows == 1 ? " point" : " points"; break;
                case ScheduleBuilder.ScheduleType.SiteFigures: noun = rows == 1 ? " row" : " rows"; break;
                // Unregistered falls into the default case and is told apart here, so it counts
                // blocks while every other type counts kinds.
                default: noun = t == ScheduleBuilder.ScheduleType.Unregistered
                    ? (rows == 1 ? " block" : " blocks") : (rows == 1 ? " kind" : " kinds"); break;
            }
            return rows.ToString(CultureInfo.InvariantCulture) + noun
                + (sections > 0 ? " · " + sections.ToString(CultureInfo.InvariantCulture) + (sections == 1 ? " section" : " sections") : "");
        }

        /// <summary>
        /// Rounds to a whole millimetre before formatting, using the invariant culture so the
        /// result does not depend on the machine's locale.
        /// </summary>
        private static string Mm(double v) { return Math.Round(v, 0).ToString("0", CultureInfo.InvariantCulture); }

        /// <summary>A segmented cell whose segments carry their own actions.</summary>
        private static TabCell SegA(string[] words, int sel, string[] acts, params int[] off)
        {
            var cell = TabCell.Seg(words, sel, off);
            cell.Acts = acts;
            return cell;
        }

        /// <summary>A cell with its action and, when given, its tip.</summary>
        private static TabCell Act(TabCell c, string act, string tip = null)
        {
            c.Act = act;
            if (tip != null) { c.Tip = tip; }
            return c;
        }

        // ---------------------------------------------------------- the figure

        /// <summary>The whole Tables card (&sect;15): six panels &mdash; What, Lists, Look,
        /// Its Own, Live and Finish. <paramref name="f"/> may be null: then the colour cell
        /// keeps its three tips.</summary>
        public static List<TabPanel> Panels(TableRunState s, TableRunFacts f)
        {
            // With no draft, a fresh TablesDraft supplies the default look, so the cells below
            // never read a null draft.
            var d = s.Draft ?? new TablesDraft();
            // The Total cell follows AsNow, the run's current choice. The As segment instead
            // selects from d.As, the draft's value.
            bool legend = s.AsNow == TableAs.Legend;

            // What: what is going in, and Next; on the last schedule Next is greyed and its
            // tip says so.
            var what = new TabPanel { Title = What, Picture = true, PicLines = WhatLines(s) };
            what.Rows.Add(new List<TabCell>
            {
                Act(TabCell.Drop(ScheduleDrop, 96), What, "Another schedule goes on the cursor"),
            });
            var next = Act(TabCell.Btn(NextWord, 96), "Next",
                "The next schedule follows the cursor; this one is not placed");
            var after = s.After();
            if (after == null)
            {
                next.Disabled = true;
                next.Tip = "This is the last one going in";
            }
            what.Rows.Add(new List<TabCell> { next });

            // Lists: table or legend, and this sheet or the whole project.
            var lists = new TabPanel { Title = Lists };
            var asCell = SegA(AsWords, d.As == TableAs.Legend ? 1 : 0, new[] { "AsTable", "AsLegend" },
                TableRules.HasLegend(s.Current) ? new int[0] : new[] { 1 });
            asCell.Tips = new[]
            {
                "The schedule: its columns, section bands and a Total row",
                TableRules.HasLegend(s.Current)
                    ? "A legend keys symbol, code and name; it keeps its own columns" : NoLegendTip,
            };
            lists.Rows.Add(new List<TabCell>
            {
                TabCell.Key("As", 50), asCell,
            });
            var scopeCell = SegA(ListsWords, d.Scope == TableScope.Project ? 1 : 0,
                new[] { "ThisSheet", "WholeProject" }, new int[0]);
            scopeCell.Tips = new[]
            {
                "This drawing only (every run opens on This Sheet)",
                "Every drawing of the project, counted together",
            };
            lists.Rows.Add(new List<TabCell> { TabCell.Key(Lists, 50), scopeCell });

            // Look: the draft's look, and the picture that says what each decides.
            var look = new TabPanel { Title = Look };
            // FindIndex compares the heights within 1e-6, so a stored height that differs only by
            // rounding still selects its segment. A height not in TableRules.TextHeights gives -1,
            // and then no segment is selected.
            var textCell = SegA(TextWords(), Array.FindIndex(TableRules.TextHeights,
                t => Math.Abs(t - d.Look.TextMm) < 1e-6),
                TableRules.TextHeights.Select((t, i) => TableKey.Text(i)).ToArray(), new int[0]);
            textCell.Tip = "Text height, mm on paper";
            look.Rows.Add(new List<TabCell> { TabCell.Key("Text", 60), textCell });
            var colourCell = SegA(TableFace.ColourWords, (int)d.Look.Colour,
                new[] { "ColOff", "ColPale", "ColFull" }, new int[0]);
            colourCell.Tips = new[] { ColourOffTip, ColourPaleTip, ColourFullTip };

            // Colour: only a Hardscape table wears it; a plot style that prints black says so
            // instead of the three tips.
            if (s.Current != ScheduleBuilder.ScheduleType.Hardscape)
            {
                colourCell.Disabled = true;
                colourCell.Tip = NoColourTip;
                colourCell.Tips = null;
            }
            else if (f != null && TableFace.CtbPrintsBlack(f.Ctb))
            {
                colourCell.Tip = TableFace.PrintsBlackWords(f.Ctb);
                colourCell.Tips = null;
            }
            look.Rows.Add(new List<TabCell>
            {
                TabCell.Key("Pictures", 60), SegA(FitWords,
                    d.Look.Fit == PictureFit.Fill ? 1 : 0, new[] { "Margin", "Fill" }, new int[0]),
                TabCell.Gap(8), TabCell.Key("Colour", 56), colourCell,
            });
            // A legend always shows Off, whatever the draft's Total says, because a legend has no
            // Total row. The draft's own value is kept and shows again once the card is switched
            // back to Table.
            var totalCell = SegA(TotalWords, legend || !d.Look.Total ? 1 : 0,
                new[] { "TotalOn", "TotalOff" }, new int[0]);
            if (legend)
            {
                totalCell.Disabled = true;
                totalCell.Tip = LegendTotalTip;
            }

            // Symbol: hatch (allocated) or true tiles (size/bond/joint) in the Symbol column.
            var symbolCell = SegA(SymbolWords, d.Look.TrueTiles ? 1 : 0, new[] { "SymHatch", "SymTiles" }, new int[0]);
            symbolCell.Tips = new[]
            {
                "The Symbol cell shows each paving's allocated hatch, as drawn",
                "The Symbol cell shows each paving's true tiles: its size, bond and joint, at the cell's size",
            };
            // True tiles exist only for Hardscape paving, so any other schedule greys the Symbol
            // cell and shows one tip.
            if (s.Current != ScheduleBuilder.ScheduleType.Hardscape)
            {
                symbolCell.Disabled = true;
                symbolCell.Tip = NoTilesTip;
                symbolCell.Tips = null;
            }

            look.Rows.Add(new List<TabCell>
            {
                TabCell.Key("Total", 60), totalCell,
                TabCell.Gap(8), TabCell.Key("Symbol", 56), symbolCell,
            });

            // Its Own: this schedule's columns, section order and headings.
            var its = new TabPanel { Title = ItsOwn };
            its.Rows.Add(new List<TabCell>
            {
                Act(TabCell.Drop(ColumnsWord(s.ColumnCount), 110), "Cols",
                    "This schedule's columns: a pick ticks one in or out (one you add goes in before Qty)"),
            });
            its.Rows.Add(new List<TabCell>
            {
                Act(TabCell.Drop("Sections ▾", 110), "Sections", "The sections' order: a pick moves one up"),
            });
            its.Rows.Add(new List<TabCell>
            {
                Act(TabCell.Btn(HeadingsWord, 110), "Headings", HeadingsTip),
            });
            // The Live panel is built from the same state and facts. The Finish panel carries the
            // Finish action, has no Cancel and keeps a fixed width.
            return new List<TabPanel> { what, lists, look, its, LivePanel(s, f), new TabPanel { Title = Finish, Act = Finish, Cancel = null, FixedWidth = 71 } };
        }

        /// <summary>The Live panel: the three live lines, with TakeIt off.</summary>
        public static TabPanel LivePanel(TableRunState s, TableRunFacts f)
        {
            var p = LayingTab.LivePanel(LiveLines(s, f));
            // TakeIt is turned off here. The panel itself comes from LayingTab's shared Live
            // panel.
            p.TakeIt = false;
            return p;
        }

        // ----------------------------------------- the section order (editing)

        /// <summary>The section-order rows: one row per section with its marker ("▲" on every
        /// row but the first) and "Back to Default Order" on the last. Empty when no sections
        /// are given.</summary>
        public static List<string> SectionRows(IList<KeyValuePair<string, string>> sections)
        {
            var rows = new List<string>();
            // A null list returns no rows, not even Back to Default Order. An empty but non-null
            // list still returns that one row.
            if (sections == null) { return rows; }
            for (int i = 0; i < sections.Count; i++)
            {
                // The first row gets five spaces in place of the marker, since it cannot move up.
                // The names then line up with the "▲ " rows below it.
                rows.Add((i == 0 ? "     " : "▲ ") + sections[i].Value);
            }
            rows.Add(BackToDefault);
            return rows;
        }

        /// <summary>The sections' custom order after one pick: a section row moves one up; the
        /// "Back to Default Order" row gives null, the signal to unset the custom order.
        /// "changed" is false on a pick that changes nothing.</summary>
        public static List<string> SectionOrderAfter(IList<KeyValuePair<string, string>> sections,
                                                     int row, out bool changed)
        {
            changed = false;
            // A null section list gives null with changed false. The same null from Back to
            // Default Order comes with changed true, so callers must check changed, not the return
            // value, to tell the two apart.
            if (sections == null) { return null; }
            // A row at or past the last section is the Back to Default Order row that SectionRows
            // adds. It returns null with changed true, so the custom order is unset rather than
            // emptied.
            if (row >= sections.Count)
            {
                changed = true;
                return null; // Back to Default Order: unset
            }
            var names = sections.Select(kv => kv.Key).ToList();
            // Row 0 is already first and a negative row has no section. Both return the current
            // order unchanged, with changed left false.
            if (row <= 0) { return names; } // already first: no change
            // Swaps the picked section with the one above it. For example, picking row 2 of [A, B,
            // C] gives [A, C, B]. Only the returned copy changes; the sections list passed in is
            // left as it was.
            var t = names[row]; names[row] = names[row - 1]; names[row - 1] = t;
            changed = true;
            return names;
        }
    }

    // ---------------------------------------------------------------- mixed data

    /// <summary>One column a schedule can show: its key, its header and its cell kind.</summary>
    public sealed class ColDef
    {
        public string Key;                    // "Sect", "Sect 2", "Qty", "Hatch", "X:Type"
        public string Header;                 // the library's own words
        public ScheduleBuilder.CellKind Kind;
    }

    /// <summary>The drawing's facts one schedule menu is built from: the columns available,
    /// the type's default columns, and the kinds and totals for this sheet and the whole
    /// project.</summary>
    public sealed class SchedInfo
    {
        public ScheduleBuilder.ScheduleType Type;
        public int SheetKinds;
        public int ProjectKinds;
        public List<ColDef> Available = new List<ColDef>();
        public List<string> BuilderDefault = new List<string>();
        public List<UnitTotal> SheetTotals = new List<UnitTotal>();
        public List<UnitTotal> ProjectTotals = new List<UnitTotal>();

        public List<UnitTotal> TotalsFor(TableScope s)
        {
            // Any scope other than Project reads the sheet's figures.
            return s == TableScope.Project ? ProjectTotals : SheetTotals;
        }

        public int KindsFor(TableScope s)
        {
            return s == TableScope.Project ? ProjectKinds : SheetKinds;
        }

        /// <summary>The available columns' keys, in order.</summary>
        public List<string> Keys()
        {
            return Available.Select(c => c.Key).ToList();
        }

        /// <summary>The header of a column; the key itself when it is not available.</summary>
        public string HeaderOf(string key)
        {
            foreach (var c in Available)
            {
                // Keys are matched exactly and case-sensitively. The first match wins if a key is
                // listed twice.
                if (c.Key == key) { return c.Header; }
            }
            // An unknown key comes back as its own header, so a column that is no longer available
            // still prints something.
            return key;
        }
    }

    /// <summary>One placed schedule: where it is, its type and spec, the edits pending on it,
    /// and its difference from the data now.</summary>
    public sealed class PlacedTable
    {
        public string Handle;            // the block reference's Handle
        public string Path;
        public ScheduleBuilder.ScheduleType Type;
        public TableAs As;
        public TableScope Scope;
        public string Space = "Model";
        public string Layer = "";
        public string When = "";
        public string By = "";
        public List<string> Cols = new List<string>(); // the table as found
        public TableLook Look = new TableLook();        // the look as found
        public bool Old;
        public bool Fresh;               // placed this session
        public List<string> EditCols;    // the editing session's columns (null: unchanged)
        public TableLook EditLook;       // the editing session's look (null: unchanged)
        public TableDiff Diff = new TableDiff();
        public List<string> Hand = new List<string>();
        public double[] Corners;
        public int Page;
        public int Pages;

        /// <summary>The columns / look the kept table wears right now: the editing session's
        /// pending edit, or the drawing's own.</summary>
        public List<string> ColsNow { get { return EditCols ?? Cols; } }
        public TableLook LookNow { get { return EditLook ?? Look; } }
        /// <summary>The kept table's edit pending: its columns changed, or its look did.</summary>
        public bool LookChanged
        {
            get
            {
                // A null Cols is compared as an empty list. So an edit to an empty column list
                // counts as no change, and an edit that adds columns counts as a change.
                return (EditCols != null && !EditCols.SequenceEqual(Cols ?? new List<string>()))
                    || (EditLook != null && !EditLook.Same(Look));
            }
        }
        /// <summary>What changed since the table was read: the rows changed, plus one if its
        /// columns or headings did.</summary>
        public int Changes { get { return Diff == null ? 0 : Diff.RowsChanged + (Diff.Columns || Diff.Headings ? 1 : 0); } }
        /// <summary>Rows changed, or anything the draft would stamp.</summary>
        public bool Stale { get { return Changes > 0 || LookChanged; } }

        public string Title { get { return TableRules.TitleOf(Type, As); } }

        /// <summary>The spec to rebuild this table with, the pending edits threaded in.</summary>
        public TableSpec Spec()
        {
            return new TableSpec
            {
                Type = Type,
                As = As,
                Scope = Scope,
                Cols = new List<string>(ColsNow ?? new List<string>()),
                // A clone, always: the tab's cells write the look in place, so the spec never
                // shares the held TableLook.
                Look = (LookNow ?? new TableLook()).Copy(),
                Page = Page,
                Pages = Pages,
            };
        }
    }

    /// <summary>The Tables tab's memory for one run: the placed table it reopens, if any, and
    /// the book's type, scope, columns and look.</summary>
    public sealed class TablesCtx
    {
        public PlacedTable Placed;   // null: a fresh table this session
        public ScheduleBuilder.ScheduleType Type;
        public TableAs As;
        public TableScope Scope;
        public List<string> Cols;    // the book's columns (null: the library defaults)
        public TableLook Look;       // the book's look (null: the defaults)

        /// <summary>
        /// Kept is true only when the run reopens a table that is already placed.
        /// </summary>
        public bool Kept { get { return Placed != null; } }
    }
}
