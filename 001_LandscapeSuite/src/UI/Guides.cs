/*
 * Holds the help text for each naming field and turns it into WPF elements. Of maps a key,
 * ignoring case, to a Guide record holding a title, a body, example lines and a note. Panel stacks
 * that record into text blocks, fetching brushes through Hn.Br with the element it is given. Tip
 * wraps the same panel in a themed tooltip. Title is a separate helper that title-cases a string.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LandscapeSuite.UI
{
    /// <summary>The field guides — every field's definition, with
    /// examples and a note. One source here, so every panel shows the
    /// same words, and the definitions stay in one place when a
    /// convention changes.</summary>
    internal static class Guides
    {
        /// <summary>
        /// Note is left null for "sep" and "text", and Panel then skips it. Each Ex entry holds a
        /// code and its description, separated by a run of at least three spaces, which Panel
        /// splits into two columns.
        /// </summary>
        public class Guide { public string Title, Body, Note; public string[] Ex; }

        /// <summary>Title Case: every word capitalised, except "the",
        /// "of", "a" and the separators "·" and "—"; the first word is
        /// always capitalised.</summary>
        public static string Title(string s)
        {
            // A null or empty input returns an empty string, not null, so callers can concatenate
            // the result directly.
            if (string.IsNullOrEmpty(s)) return "";
            // The split is on single spaces, so a double space yields an empty entry. That entry
            // is kept and rejoined, which preserves the original spacing.
            var words = s.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                // Empty entries have no first character to index, so they are skipped along with
                // the separators and the small words. The match is case-sensitive, so only the
                // lowercase "the", "of" and "a" stay lowercase.
                if (words[i].Length == 0 || words[i] == "·" || words[i] == "—"
                    || words[i] == "the" || words[i] == "of" || words[i] == "a")
                    continue;
                // Only the first character changes and the rest of the word is kept as given, so
                // "HARDSCAPE" stays all capitals and "plan" becomes "Plan".
                words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
            }
            // The first word is forced to a capital even when the loop skipped it. For example,
            // "the site of a plot" gives "The Site of a Plot": the loop capitalises "site" and
            // "plot" only, and this line then fixes "the". A leading "·" is unchanged because it
            // has no uppercase form.
            if (words.Length > 0 && words[0].Length > 0)
                words[0] = char.ToUpperInvariant(words[0][0]) + words[0].Substring(1);
            return string.Join(" ", words);
        }

        /// <summary>
        /// Returns a new Guide on every call, or null when the key is not one of the cases below.
        /// </summary>
        public static Guide Of(string key)
        {
            // A null key is treated as empty and falls through to null. Lowercasing with the
            // invariant culture lets "Stage", "STAGE" and "stage" reach the same case.
            switch ((key ?? "").ToLowerInvariant())
            {
                case "no": return new Guide {
                    Title = "Project Number",
                    Body = "The office's own number for the project, as it is filed — usually the year and a serial.",
                    Ex = new[]{ "2505    the 5th project of 2025", "25212   the 212th project of 2025" },
                    Note = "Prints first in most conventions." };
                case "client": return new Guide {
                    Title = "Client Code",
                    Body = "The client's short code, as their convention wants it.",
                    Ex = new[]{ "15      a developer", "RAK     a municipality" },
                    Note = "Only when the client's convention asks for it — otherwise leave it." };
                case "originator": return new Guide {
                    Title = "Originator — WHO made the drawing",
                    Body = "The short code of a company. Every company on the project has its own; it never changes with the drawing's subject.",
                    Ex = new[]{ "OKO   your office", "DLT   the services engineer", "ARK   the architect",
                                "4512-OKO-LS-30-001   your hardscape sheet", "4512-ARK-AR-30-001   the architect's, same number" },
                    Note = "One value on every project: your office's code." };
                case "discipline": return new Guide {
                    Title = "Discipline — WHAT the drawing is about",
                    Body = "The subject, not the company. One company can issue several: the services engineer sends ME and EL sheets under the same originator.",
                    Ex = new[]{ "LND or LS   landscape", "AR  ST      architecture · structure", "ME  EL      mechanical · electrical",
                                "4512-DLT-ME-001   the engineer's mechanical sheet", "4512-DLT-EL-001   the electrical — same originator" },
                    Note = "We only draw landscape: one value, whatever this project's convention calls it." };
                case "site": return new Guide {
                    Title = "Site — WHICH PLACE",
                    Body = "Only when one project is built in more than one place: two plots in two cities, two islands. Each place gets a number and its own set of sheets.",
                    Ex = new[]{ "01   the plot in the first city", "02   the plot in the second city",
                                "4512-01-LND-40-001   planting plan, first city", "4512-02-LND-40-001   planting plan, second city" },
                    Note = "One place, however big: leave it — it never prints. Splitting ONE place into parts is the volume." };
                case "volume": return new Guide {
                    Title = "Volume — WHICH PART of one place",
                    Body = "When a big site is split into parts that get their own sheets: a building, a zone, a package.",
                    Ex = new[]{ "00   the whole site — masterplan", "01   hotel 1", "02   hotel 2", "03   the beach club",
                                "4512-01-LND-40-001   hotel 1's planting plan", "4512-02-LND-40-001   hotel 2's — same category, same serial" },
                    Note = "One part: leave it — it never prints. A second city is a site, not a volume." };
                case "code": return new Guide {
                    Title = "Project Code",
                    Body = "The short name the suite knows the project by: on the hub, in file names and exports.",
                    Ex = new[]{ "RIV     Riverside Park", "NEW     a project not named yet" },
                    Note = "The hub's; changed only behind its guard." };
                case "category": return new Guide {
                    Title = "Category",
                    Body = "What the sheet is — its category, printed as the code from this project's table.",
                    Ex = new[]{ "30   Hardscape", "40   Softscape", "90   Details" },
                    Note = "The table is behind Category Codes ▸ — the office's loads in one click." };
                case "sequence": return new Guide {
                    Title = "Serial",
                    Body = "The running number. Restarts where you say, with the digits you say.",
                    Ex = new[]{ "per category    30-01  30-02  ·  40-01  40-02", "over the set    001  002  …  031", "per drawing     01  02 inside each file" },
                    Note = "Given as the sheet joins — the highest of its peers + 1 — and kept once issued." };
                case "level": return new Guide {
                    Title = "Level",
                    Body = "The floor the sheet shows.",
                    Ex = new[]{ "00   ground · the masterplan — the default", "GF   B1   M1   R1   typed on the sheet's row where it differs" },
                    Note = "The default prints for every sheet that says nothing." };
                case "drawing": return new Guide {
                    Title = "Area — the part of the site the DRAWING FILE covers",
                    Body = "A code typed once per DWG.",
                    Ex = new[]{ "KM1  KM2      a road, by kilometre", "NTH  STH      a masterplan, by district", "HP1  BCH      a resort: hotel pool 1, the beach" },
                    Note = "Behind Drawing Codes ▸. A file with no code prints its file name. Unlike volume, it is the file's, not the project's." };
                case "stage": return new Guide {
                    Title = "Stage",
                    Body = "The stage the project is in, as a code from this project's table.",
                    Ex = new[]{ "2  3  5  6  00      Concept · Schematic · Detailed · Tender · Construction", "CD  SC  DD  TD  CO  the same, as letters" },
                    Note = "The stage itself is set in Project Info; the table is behind Stage Codes ▸." };
                case "cut": return new Guide {
                    Title = "Cut",
                    Body = "The sheet's rectangle on the key plan.",
                    Ex = new[]{ "C6   its label on the plan — row C, column 6", "06   or its number within its zone" },
                    Note = "A position, never typed. Plan sheets only." };
                case "zone": return new Guide {
                    Title = "Zone",
                    Body = "The zone letter of the sheet's cut, when the key plan has zones.",
                    Ex = new[]{ "A   B   C" },
                    Note = "Plan sheets only." };
                case "plan": return new Guide {
                    Title = "Plan Name",
                    Body = "The words the sheet's category is called on its title — the category in capitals with PLAN after it, unless the codes table says otherwise.",
                    Ex = new[]{ "HARDSCAPE PLAN · PART A3", "TREES PLAN · PART B2" },
                    Note = "Titles only. A plan that is not cut has its title typed once." };
                // The separator and typed-text guides carry no Note, so their panels end after the
                // examples block.
                case "sep": return new Guide {
                    Title = "Separator",
                    Body = "The character between two parts.",
                    Ex = new[]{ "4512-01     dash", "4512.01     dot", "4512_01     underscore", "30GF01      none — the parts run together" } };
                case "text": return new Guide {
                    Title = "Typed Text",
                    Body = "Fixed letters, the same on every sheet.",
                    Ex = new[]{ "DRG   DRW   “drawing”, as a convention wants it", "LS          a fixed discipline" } };
                case "date": return new Guide {
                    Title = "Date",
                    Body = "The issue date of the sheet.",
                    Ex = new[]{ "2026-09-14" },
                    Note = "Filled at the issue; blank before it." };
            }
            // An unknown or empty key ends here. Panel turns the null into an empty panel rather
            // than throwing.
            return null;
        }

        /// <summary>The panel itself — for a tooltip or a docked side
        /// panel. o is anything in the themed tree, for the brushes.</summary>
        public static UIElement Panel(FrameworkElement o, string key)
        {
            // Panel always returns a non-null element, so a tooltip or side panel can host it
            // without its own null check.
            var g = Of(key);
            // The 300-unit cap makes the wrapped title, body and note blocks break lines instead
            // of widening the tooltip.
            var sp = new StackPanel { MaxWidth = 300 };
            if (g == null) return sp;
            sp.Children.Add(new TextBlock {
                Text = g.Title,
                FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                Foreground = Hn.Br(o, "HnInk"), TextWrapping = TextWrapping.Wrap });
            // The body, the examples and the note are each optional and appear in that fixed order
            // beneath the title.
            if (!string.IsNullOrEmpty(g.Body)) sp.Children.Add(new TextBlock {
                Text = g.Body, FontSize = 11, Foreground = Hn.Br(o, "HnInk2"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,2,0,0) });
            // The examples box is built only when at least one example exists, so an empty array
            // adds no empty dark border.
            if (g.Ex != null && g.Ex.Length > 0)
            {
                var exp = new StackPanel { Margin = new Thickness(0,5,0,0) };
                foreach (var e in g.Ex)
                {
                    // This ordinal search finds the first run of three spaces, which marks where
                    // the code column ends. In "AR  ST      architecture · structure", the two
                    // spaces between AR and ST do not match, so i is 6. The left part is "AR  ST",
                    // and the right part after TrimStart is "architecture · structure".
                    int i = e.IndexOf("   ", StringComparison.Ordinal);
                    // Consolas is monospaced, so padding the code to a fixed character count lines
                    // up the descriptions. NoWrap keeps each example on one row.
                    var line = new TextBlock { FontFamily = new FontFamily("Consolas"),
                        FontSize = 10.5, TextWrapping = TextWrapping.NoWrap };
                    // When i is 0 or -1, such as the date "2026-09-14" with no triple space, the
                    // whole entry goes into one white run with no description column.
                    if (i > 0)
                    {
                        // Padding to 22 characters sets the description column's start. A code of
                        // 22 characters or more pushes its own description further right.
                        line.Inlines.Add(new Run(e.Substring(0, i).PadRight(22))
                            { Foreground = Brushes.White });
                        // Only the code is taken from the left part. The description switches to a
                        // proportional font, so only its starting edge is aligned, not its words.
                        line.Inlines.Add(new Run(e.Substring(i).TrimStart())
                            { Foreground = Hn.Br(o, "HnInk3"),
                              FontFamily = new FontFamily("Segoe UI"), FontSize = 10.5 });
                    }
                    else line.Inlines.Add(new Run(e) { Foreground = Brushes.White });
                    exp.Children.Add(line);
                }
                // The box uses a fixed dark grey fill rather than a theme brush. This matches the
                // fixed white code text above, so the codes read the same under any theme.
                sp.Children.Add(new Border { Child = exp,
                    Background = new SolidColorBrush(Color.FromRgb(42,42,42)),
                    BorderBrush = Hn.Br(o, "HnEdge2"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(6,3,6,3), CornerRadius = new CornerRadius(2) });
            }
            // The note uses the same muted brush key as the descriptions, which ties it visually
            // to the examples above it.
            if (!string.IsNullOrEmpty(g.Note)) sp.Children.Add(new TextBlock {
                Text = g.Note, FontSize = 10.5, Foreground = Hn.Br(o, "HnInk3"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,4,0,0) });
            return sp;
        }

        /// <summary>A themed tooltip carrying the guide — for the
        /// designer, whose context is the canvas, not a panel.</summary>
        public static ToolTip Tip(FrameworkElement o, string key)
        {
            // Each call builds a new tooltip and a new panel, so no element is shared between two
            // hosts. With an unknown key, the tooltip still shows its padding and border around
            // the empty panel.
            return new ToolTip {
                Content = Guides.Panel(o, key),
                Background = Hn.Br(o, "HnPanel"), BorderBrush = Hn.Br(o, "HnEdge2"),
                Foreground = Hn.Br(o, "HnInk"), Padding = new Thickness(10,8,10,8),
                HasDropShadow = true };
        }
    }
}
