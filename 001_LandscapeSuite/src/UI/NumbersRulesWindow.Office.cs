/*
 * Builds three tabs of the rules window and a small owned pop-up. Each tab fills the StackPanel it
 * is given with Section blocks. Clicks change the project's naming in _ctx.Nm, the picked template
 * in _tpl, or the frame mode, and then call Render. Hovering a row sets _lit and _note and calls
 * RenderRight, but only while Hovering is false, so a held hover is not overwritten. The office's
 * rules are compared against this project's through Differs and OfficeRules, and rows that differ
 * are marked in amber.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.IssueName;
using static LandscapeSuite.Core.NumbersAndRevisions;
using static LandscapeSuite.Core.SheetSet;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The ONE RULES window.
    ///
    /// Every gap between what this PROJECT is set to and what the OFFICE holds is shown
    /// HERE, the matching rule on the wall lights up, and a gap is created ONLY by a click.
    /// </summary>
    public sealed partial class NumbersRulesWindow : Window
    {
        /// <summary>The STATUS tab: the wall's status column and the ISO code.</summary>
        void StatusTab(StackPanel sp)
        {
            // The FORM and the code follow the OFFICE in every rule, so the mark is the
            // set's own form against the office's.
            Rules c = RulesNow();
            // OfficeRules() can return null, so an empty Rules stands in and the office
            // comparisons below always have an object to read.
            Rules office = OfficeRules() ?? new Rules();

            StackPanel wall = new StackPanel();
            // One wall row per entry in Purposes: the purpose name sits in column 0, its status
            // words in column 1 and a drop arrow in column 2.
            foreach (string[] p in Purposes)
            {
                string purpose = p[0];
                // The row for the current purpose is matched without regard to case and is drawn
                // semi-bold in the selected ink; other rows get a hover hint to switch to them.
                bool mine = string.Equals(purpose, _purpose, StringComparison.OrdinalIgnoreCase);
                string words = NumbersAndRevisions.StatusWords(c, purpose);

                Grid r = new Grid { MinHeight = 28, Background = System.Windows.Media.Brushes.Transparent };
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(128) });
                r.ColumnDefinitions.Add(new ColumnDefinition());
                r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                Button key = new Button { Content = purpose, Template = Flat(), Cursor = System.Windows.Input.Cursors.Hand,
                    Background = System.Windows.Media.Brushes.Transparent, BorderBrush = System.Windows.Media.Brushes.Transparent,
                    Padding = new Thickness(2, 0, 2, 0), FontWeight = mine ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = Hn.Br(this, mine ? "HnSelInk" : "HnInk2"), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = NumbersAndRevisions.NextIssueHover(purpose) + (mine ? "" : " · press to make it so") };
                // The click redraws only when TakePurpose reports a change. Any exception is noted
                // through Fault.Note so it does not escape the click handler.
                key.Click += (a, b) => { try
                {
                    if (TakePurpose(purpose)) Render();
                } catch (Exception e) { Fault.Note("NumbersRulesWindow — the next issue's status", e); } };
                r.Children.Add(key);

                // The word is drawn as the status box DRAWS it - black on white.
                bool hasOwn = _ctx.Nm.IssueStatus.ContainsKey(purpose);
                // Amber and a 2-pixel border appear only when the project has its own entry for
                // this purpose and its words differ, by an exact ordinal match, from the office's.
                // With no own entry the row keeps the plain 1-pixel edge.
                bool unlike = hasOwn && !string.Equals(words, NumbersAndRevisions.StatusWords(office, purpose), StringComparison.Ordinal);
                Border word = new Border { Background = System.Windows.Media.Brushes.White,
                    BorderBrush = unlike ? Hn.Br(this, "HnAmber") : NumbersRulesPaper.Edge, BorderThickness = new Thickness(unlike ? 2 : 1),
                    Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 2, 6, 2),
                    Child = new TextBlock { Text = words, FontSize = 12, FontWeight = FontWeights.SemiBold,
                        Foreground = NumbersRulesPaper.Ink, TextTrimming = TextTrimming.CharacterEllipsis },
                    ToolTip = "the office: " + NumbersAndRevisions.StatusWords(office, purpose) };
                Grid.SetColumn(word, 1);
                r.Children.Add(word);

                // Each ready form becomes a menu entry whose action keeps that form for this
                // purpose against the office rules. The lambda captures the row's purpose and
                // form, so each entry writes its own pair.
                var forms = RulesFace.StatusForms(purpose)
                    .Select(f => new KeyValuePair<string, Action<Naming>>(f,
                        nm => NumbersAndRevisions.KeepStatusWords(nm, purpose, f, office))).ToList();
                // Drop is given an empty label, and its content is then replaced by the arrow
                // glyph and narrowed to 24 so it fits the 28-wide third column.
                Button arrow = Drop("", forms, "status"); arrow.Content = "▾"; arrow.Width = 24;
                arrow.ToolTip = "Ready forms · Type My Own Words…";
                Grid.SetColumn(arrow, 2);
                r.Children.Add(arrow);

                // Entering a row lights the status rules and writes a note; leaving clears both to
                // an empty array and empty text. Both are skipped while Hovering is set.
                r.MouseEnter += (a, b) => { if (!Hovering) { _lit = RulesFace.Lights("status");
                    _note = "Hovering " + purpose + ": the STATUS box."; RenderRight(); } };
                r.MouseLeave += (a, b) => { if (!Hovering) { _lit = new string[0]; _note = "";
                    RenderRight(); } };
                wall.Children.Add(new Border { Child = r,
                    BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1) });
            }
            TextBlock made = Link("Type My Own Words…", OpenWords);
            made.Margin = new Thickness(0, 4, 0, 0); made.FontSize = 11.5;
            wall.Children.Add(made);
            // The section is flagged "status" only when Differs lists a row keyed "status";
            // otherwise null is passed and no flag is shown.
            Section(sp, "The Words in the STATUS Box", Differs().Any(d => d.Row == "status") ? "status" : null, wall);

            WrapPanel isoRow = new WrapPanel();
            isoRow.Children.Add(new TextBlock { Text = "Add the ISO code  ", VerticalAlignment = VerticalAlignment.Center });
            // Segment index 0 is Off and 1 is On; the starting index comes from the current rules'
            // Code.
            Grid iso = Hn.Seg(this, new[] { "Off", "On" }, c.Code ? 1 : 0, i =>
            {
                bool on = i == 1;
                // An empty string is stored when the choice matches the office and an office
                // exists, so the project follows the office. Otherwise an explicit "on" or "off"
                // is stored. Example: with office Code true, picking On stores "" and picking Off
                // stores "off". With _office null the value is always explicit.
                _ctx.Nm.IssueCode = on == office.Code && _office != null ? "" : (on ? "on" : "off");
                ClearHover(); Render();
            });
            iso.Width = 84;
            iso.ToolTip = "ISO 19650: S3, S2, S4; construction A1, then A2";
            iso.MouseEnter += (a, b) => { if (!Hovering) { _lit = RulesFace.Lights("iso");
                _note = "The STATUS box with and without the code."; RenderRight(); } };
            iso.MouseLeave += (a, b) => { if (!Hovering) { _lit = new string[0]; _note = "";
                RenderRight(); } };
            isoRow.Children.Add(iso);
            // The two rule objects differ only in Code, so the two printed examples show the
            // code's effect for the current purpose and set revision side by side.
            Rules camOff = WithPattern(c, c.Pattern); camOff.Code = false;
            Rules camOn = WithPattern(c, c.Pattern); camOn.Code = true;
            isoRow.Children.Add(new TextBlock { Text = "   off · prints " + NumbersAndRevisions.StatusExample(camOff, _purpose, _f.SetRev)
                + " ;  on · " + NumbersAndRevisions.StatusExample(camOn, _purpose, _f.SetRev),
                FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            Section(sp, "The ISO Code", Differs().Any(d => d.Row == "code") ? "code" : null, isoRow);

            // Closing link row to the Standard view. It does nothing when PluginEntry.View is
            // null.
            WrapPanel come = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            come.Children.Add(Line("The office's status words live in The Standard · ", "HnInk2", 11.5));
            come.Children.Add(Link("Open The Standard ›", () =>
            {
                if (PluginEntry.View != null) PluginEntry.View.ShowStandard(3, null);
            }));
            sp.Children.Add(come);
        }

        /// <summary>The TITLE BLOCK tab: the office block, the template new sheet files start from, and their frame.</summary>
        void TbTab(StackPanel sp)
        {
            // The current office block's name. A null template, a null name or any exception
            // leaves it empty, which shows the amber "No office block taught yet" text below.
            string current = "";
            try { Core.TitleBlocks.TbTemplate t = Core.TitleBlocks.TbStore.Current(); if (t != null) current = t.Name ?? ""; }
            catch { current = ""; }

            // THE OFFICE ROW: the office's ONE title block.
            DockPanel office = new DockPanel { LastChildFill = true };
            // Docked right before the sheet icon is docked left, so the text added last fills the
            // space between them.
            Button teach = Hn.Btn(this, "Teach the Office Block…", () => { TeachBlockWindow.Open(_p); });
            teach.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(teach, Dock.Right);
            office.Children.Add(teach);
            Border sheetRec = new Border { Width = 40, Height = 52, Background = System.Windows.Media.Brushes.White,
                BorderBrush = NumbersRulesPaper.Ink, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0) };
            StackPanel lines = new StackPanel();
            // Five 10-high bands with grey bottom rules draw a small sheet picture inside the 40
            // by 52 frame.
            for (int i = 0; i < 5; i++) lines.Children.Add(new Border { Height = 10, BorderBrush = NumbersRulesPaper.Grey,
                BorderThickness = new Thickness(0, 0, 0, 1) });
            sheetRec.Child = lines;
            DockPanel.SetDock(sheetRec, Dock.Left);
            office.Children.Add(sheetRec);
            office.Children.Add(new TextBlock { Text = current.Length > 0 ? current + "\nthe block every sheet wears"
                : "No office block taught yet", FontSize = 12, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Hn.Br(this, current.Length > 0 ? "HnInk" : "HnAmber") });
            Section(sp, "The Office Block", null, office);

            // Shows only the file name of _tpl, or "Not set yet" when _tpl is empty. It turns
            // amber when _tpl differs, ignoring case, from _tplSaved.
            Border tag = new Border { Background = Hn.Br(this, "HnWindow"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1), Padding = new Thickness(8, 2, 8, 2),
                Child = new TextBlock { Text = _tpl.Length > 0 ? System.IO.Path.GetFileName(_tpl) : "Not set yet",
                    FontSize = 12, Foreground = Hn.Br(this, string.Equals(_tpl, _tplSaved, StringComparison.OrdinalIgnoreCase) ? "HnInk" : "HnAmber"),
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 170 } };
            Border ghost = new Border { BorderBrush = Hn.Br(this, "HnInk3"), BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 2, 8, 2),
                Child = new TextBlock { Text = "pick a .dwt", FontSize = 12, Foreground = Hn.Br(this, "HnInk3") } };
            // The template chip counts as chosen whenever a template path is set, and its tooltip
            // then carries the full path.
            Button chip = Choice("The Office's Template", tag, _tpl.Length > 0, null, "frame",
                _tpl.Length > 0 ? _tpl : "New sheet files start from the office's template");
            Button dots = Choice("Another File…", ghost, false, null, null, "Pick the template new sheet files start from");
            dots.Click += (a, b) =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog { Title = "The office template new sheet files start from",
                    Filter = "AutoCAD templates (*.dwt)|*.dwt", Multiselect = false };
                // The file dialog opens in the current template's folder, or at the library root
                // when that gives null.
                DialogStart.At(dlg, DialogStart.FolderOf(_tpl) ?? DialogStart.LibraryRoot());
                // Only a confirmed pick changes _tpl, and then the window is rendered again; a
                // cancel leaves everything as it was.
                if (dlg.ShowDialog(this) == true) { _tpl = dlg.FileName; Render(); }
            };
            Section(sp, "New Sheet Files Start From", null, Row(2, chip, dots));

            bool shared = false;
            // If the shared-frame check throws, the tab shows the frame as per-sheet.
            try { shared = Core.TitleBlocks.TbFrame.Shared(); } catch { shared = false; }
            // Draws a page with a strip down its right edge. The strip is lit when sh is true, so
            // the two choices differ only in that strip.
            Func<bool, UIElement> card = sh =>
            {
                Grid g = new Grid { Width = 66, Height = 44 };
                g.Children.Add(new Border { Background = System.Windows.Media.Brushes.White, BorderBrush = NumbersRulesPaper.Ink, BorderThickness = new Thickness(1) });
                Border b = new Border { Width = 14, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 3, 3),
                    BorderBrush = sh ? NumbersRulesPaper.LitEdge : NumbersRulesPaper.Ink, BorderThickness = new Thickness(1),
                    Background = sh ? NumbersRulesPaper.LitBg : System.Windows.Media.Brushes.Transparent };
                g.Children.Add(b);
                return g;
            };
            Button own = Choice("Each Sheet Its Own", card(false), !shared, null, "tb",
                "Hovering Each Sheet Its Own: the title strip, the suite's block in every sheet.");
            Button whole = Choice("A Shared Frame", card(true), shared, null, "tb",
                "A Shared Frame: one frame file the sheets attach; each sheet writes only its own boxes.");
            // Both buttons hand the choice to FrameWay.Switch with this window and project, then
            // call Render whatever the switch did.
            own.Click += (a, b) => { FrameWay.Switch(this, _p, false); Render(); };
            whole.Click += (a, b) => { FrameWay.Switch(this, _p, true); Render(); };
            StackPanel frame = new StackPanel();
            frame.Children.Add(Row(2, own, whole));
            frame.Children.Add(Line("A change here is asked first and saved at once: the frame file is written, the sheets follow.",
                "HnInk3", 11));
            Section(sp, "The Frame", null, frame);
        }

        /// <summary>The OFFICE tab: a project's rules against the office's, and the other way round.</summary>
        void OfficeTab(StackPanel sp)
        {
            // The project is labelled by its code, or by its name when the code is null or empty.
            string set = string.IsNullOrEmpty(_p.Code) ? _p.Name : _p.Code;
            // Without an office standard only a prompt is shown. Otherwise each differing rule
            // gets an amber card.
            if (_office == null)
                Section(sp, "No Office Standard Yet", null, Line("New projects start from the office's rules once there are some. Make these the office's below.", "HnInk2", 11.5));
            else
            {
                var diffs = Differs();
                StackPanel rows = new StackPanel();
                if (diffs.Count == 0) rows.Children.Add(Line(set + " follows the office in every rule ✓", "HnOk", 11.5));
                foreach (Differ d in diffs)
                {
                    // The lambdas below capture row, so each card's buttons act on that card's
                    // rule key.
                    Differ row = d;
                    StackPanel r = new StackPanel();
                    // BOTH the office's OWN words and this set's.
                    r.Children.Add(new TextBlock { Text = RulesFace.OfficeRowName(row.Row), FontSize = 12.5,
                        FontWeight = FontWeights.SemiBold });
                    TextBlock now = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = Hn.Br(this, "HnAmber") };
                    now.Inlines.Add(new System.Windows.Documents.Run(set + " · "));
                    // The project's words are worked out from both the project's naming and the
                    // office's, and are shown in bold white after the set label.
                    now.Inlines.Add(new System.Windows.Documents.Run(
                        RulesFace.ProjectWords(row.Row, _ctx.Nm, _office.Nm)) { FontWeight = FontWeights.SemiBold,
                        Foreground = System.Windows.Media.Brushes.White });
                    r.Children.Add(now);
                    TextBlock was = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = Hn.Br(this, "HnInk2") };
                    was.Inlines.Add(new System.Windows.Documents.Run("the office · "));
                    was.Inlines.Add(new System.Windows.Documents.Run(row.Office) { FontWeight = FontWeights.SemiBold,
                        Foreground = Hn.Br(this, "HnInk") });
                    r.Children.Add(was);
                    StackPanel move = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                    // Takes the office's value for this one rule, then renders again.
                    move.Children.Add(Hn.BtnSmall(this, "Take the Office's", () => { TakeOffice(row.Row); Render(); }));
                    // The link text is the tab title that OfficeRowTab picks for this rule, and
                    // clicking it opens that tab.
                    TextBlock peek = Link("  " + RulesFace.Tabs[RulesFace.OfficeRowTab(row.Row)] + " ›",
                        () => ShowTab(RulesFace.OfficeRowTab(row.Row)));
                    peek.FontSize = 11.5; move.Children.Add(peek);
                    r.Children.Add(move);
                    rows.Children.Add(new Border { Child = r, Background = Hn.Br(this, "HnSunken"),
                        BorderBrush = Hn.Br(this, "HnAmber"), BorderThickness = new Thickness(3, 1, 1, 1),
                        Padding = new Thickness(10, 7, 10, 7), Margin = new Thickness(0, 0, 0, 6) });
                }
                // The take-all button appears only when at least one rule differs.
                if (diffs.Count > 0)
                {
                    // The ONE way BACK: every rule to the office's in one act.
                    Button all = Hn.Btn(this, "Take All of the Office's", TakeAllOffice); all.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    rows.Children.Add(all);
                }
                // The heading carries the count. Example: with 3 differing rules it reads "<set>
                // Differs From the Office in 3"; with none it reads "<set> Is the Same as the
                // Office".
                Section(sp, diffs.Count == 0 ? set + " Is the Same as the Office" : set + " Differs From the Office in " + diffs.Count, null, rows);
            }

            // The other direction: THIS set's rules become the OFFICE's.
            StackPanel make = new StackPanel();
            // Offered whether or not an office standard exists; the button calls MakeOffice.
            make.Children.Add(Line(set + "'s rules become the office's. New projects start from them; " + set + " stays as it is.", "HnInk2", 11.5));
            Button mk = Hn.Btn(this, "Make Office Standard…", MakeOffice); mk.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            make.Children.Add(mk);
            Section(sp, "The Other Way Round", null, make);

            WrapPanel come = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            come.Children.Add(Line("The office's rules live in The Standard · ", "HnInk2", 11.5));
            come.Children.Add(Link("Open The Standard ›", () =>
            {
                if (PluginEntry.View != null) PluginEntry.View.ShowStandard(3, null);
            }));
            sp.Children.Add(come);
        }

        /// <summary>
        /// Plain holder of one flag and four strings; the strings start empty rather than null.
        /// </summary>
        sealed class LetterState
        {
            public bool AutoUp;
            public string Now = "";
            public string NowPrint = "";
            public string Next = "";
            public string Why = "";
        }
    }

    /// <summary>
    /// A small pop-up owned by another window: a fixed size, centred on its owner, its
    /// content built by the caller and drawn again on <see cref="Redraw"/>.
    /// </summary>
    internal sealed class NumbersRulesPop : Window
    {
        /// <summary>
        /// The caller's builder, run again on every Redraw to produce fresh content for _host.
        /// </summary>
        readonly Func<UIElement> _build;
        readonly Border _host = new Border { Padding = new Thickness(16, 14, 16, 10) };
        internal NumbersRulesPop(Window owner, string title, double w, double h, Func<UIElement> build)
        {
            // The pop-up takes the owner's resource dictionary, so resource lookups from this
            // window see the owner's entries.
            Owner = owner; _build = build; Resources = owner.Resources; Title = title;
            Width = w; Height = h;
            ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 12;
            Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");
            DockPanel d = new DockPanel { LastChildFill = true };
            // Done closes the pop-up through Hn.CloseQuietly and is docked at the bottom before
            // _host is added, so _host fills the rest.
            Button done = Hn.Primary(this, "Done", () => Hn.CloseQuietly(this));
            done.MinWidth = 76; done.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; done.Margin = new Thickness(0, 8, 16, 10);
            DockPanel.SetDock(done, Dock.Bottom);
            d.Children.Add(done);
            d.Children.Add(_host);
            Content = d;
            // Drawn once here, so the content is present before the pop-up is first shown.
            Redraw();
        }
        /// <summary>
        /// If the builder throws, the error is noted and a hint with its message takes the
        /// content's place, so the pop-up stays usable.
        /// </summary>
        internal void Redraw() { try { _host.Child = _build(); } catch (Exception e) { Fault.Note("NrnPop.Redraw", e); _host.Child = Hn.Hint(this, "Not drawn: " + e.Message); } }
    }
}
