/*
 * Builds the site-element form of the Properties window: a Section/Plan toggle with its drawing on
 * the left, and on the right the Type's name, This One, each attribute group of the card, the
 * worked-out values and a Used By row. Every edit goes into _draft through SiteCards helpers.
 * Choices, give-backs and part changes then call Build() to redraw the whole form from the card
 * and the draft. Typed text calls only FootSite(), and number boxes wait for LostFocus before
 * rebuilding, so a box is not replaced while it is being typed in. Parts are picked in the Project
 * Items window and come back through a callback that is run on this window's dispatcher, and
 * _wallCoping is cleared then so the coping is read again.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The site-element form of Properties: the Type's name, This One when there
    /// is one, the element's own Section or Plan, its Attributes group by group,
    /// what its Size worked out (never typed), and the runs or planters that use it.
    /// </summary>
    public partial class TypePropertiesWindow : Window
    {
        void BuildSite()
        {
            // Look mode hands the whole form to BuildLook. A missing card returns before the hosts
            // are cleared, so whatever was shown stays.
            if (IsLook) { BuildLook(); return; }
            var card = CardNow();
            if (card == null) return;
            string code = Code(_vk);
            // The code is prefixed only when there is one. A code "A1" gives "A1 <name> ·
            // <summary>"; an empty code gives "<name> · <summary>".
            NameText.Text = (string.IsNullOrEmpty(code) ? "" : code + " ") +
                SiteDoors.NameOf(_def.Name, card.Stored("type_name"), _vk) + " · " + card.Summary;
            // Both hosts are emptied on every build, and everything below appends in order, so the
            // order of the Add calls is the order on screen.
            LeftHost.Children.Clear(); RightHost.Children.Clear();
            // Index 1 is Plan. The starting segment follows _plan, and picking one sets _plan and
            // redraws the whole form.
            var tog = Hn.Seg(this, new[] { "Section", "Plan" },
                _plan ? 1 : 0, i => { _plan = i == 1; Build(); });
            tog.Margin = new Thickness(0, 0, 0, 6);
            LeftHost.Children.Add(tog);
            RightHost.Children.Add(NameGroup(card));
            // Only one drawing is shown at a time, the plan or the section, depending on _plan.
            LeftHost.Children.Add(_plan
                ? Hn.Group(this, "Its Plan", "a run of it on plan", null, SitePlan(card))
                : Hn.Group(this, "Its Section", "drawn in " + MadeUnits.Word(), null, SiteSection(card, code)));
            LeftHost.Children.Add(SiteStrip());

            // Site Attributes body
            if (_thisOne != null) { try { RightHost.Children.Add(_thisOne.Build()); } catch (Exception ex) { Fault.Note("TypePropertiesWindow — This One is not shown", ex); } }
            // Each card group becomes one titled group. Its rows fill a two-column table, and its
            // warnings and notes are stacked under the table.
            foreach (CardGroup grp in card.Groups())
            {
                var t = Hn.Table(this, 118);
                var body = new StackPanel();
                foreach (CardRow r in grp.Rows)
                    switch (r.Kind)
                    {
                        case SiteRowKind.Choice:
                            if (r.Tiles)
                            {
                                // A big row's cells: the choice's own word is in
                                // the group's right-hand head cell, set over both
                                // columns, so the tiles show at full width.
                                UIElement tiles = SiteTiles(card, r);
                                // The head row goes into the current table, and that table is then
                                // closed into the body. A fresh table is started for the rows that
                                // follow, so the tiles sit between the two tables and not inside
                                // either.
                                Hn.RowCell(this, t, r.Label, SiteChoiceHead(card, r));
                                body.Children.Add(t);
                                t = Hn.Table(this, 118);
                                body.Children.Add(tiles);
                            }
                            else Hn.RowCell(this, t, r.Label, SiteChoiceCell(card, r));
                            break;
                        case SiteRowKind.Part:
                            Hn.RowCell(this, t, r.Label, SitePartCell(card, r));
                            break;
                        // A pair is two boxes on one line. The first shows "×" as its unit and no
                        // source chip (tail false). The second carries the unit word, but in
                        // imperial units no word is passed.
                        case SiteRowKind.Pair:
                            var pr = new StackPanel { Orientation = Orientation.Horizontal };
                            SiteBox(pr, card, r.Field, "×", false);
                            SiteBox(pr, card, r.Field2, MadeUnits.Imperial() ? "" : MadeUnits.Word(), true);
                            Hn.RowCell(this, t, r.Label, pr);
                            break;
                        case SiteRowKind.Count:
                            Hn.RowCell(this, t, r.Label, SiteCountCell(card, r));
                            break;
                        case SiteRowKind.Words:
                            Hn.RowCell(this, t, r.Label, SiteWordsCell(card, r));
                            break;
                        // Any other row kind is treated as a single measured number, with the
                        // row's own unit.
                        default:
                            var num = new StackPanel { Orientation = Orientation.Horizontal };
                            SiteBox(num, card, r.Field, r.Unit, true);
                            Hn.RowCell(this, t, r.Label, num);
                            break;
                    }
                // The table still open, which is the only table when there are no tile rows,
                // closes the rows before the warnings and notes.
                body.Children.Add(t);
                foreach (string w in grp.Warnings)
                {
                    var wb = Hn.Warn(this, w, "warn", null, null); wb.Margin = new Thickness(0, 4, 0, 0); body.Children.Add(wb);
                }
                foreach (string nt in grp.Notes)
                {
                    var h2 = Hn.Hint(this, nt); h2.Margin = new Thickness(6, 4, 6, 2); body.Children.Add(h2);
                }
                RightHost.Children.Add(Hn.Group(this, grp.Title, grp.Sub, null, body));
            }
            var wb2 = Hn.Table(this, 118);
            // Each key/value pair the card works out becomes one row. Nothing here can be typed.
            foreach (var kv in card.WorkedOut())
                Hn.Row(this, wb2, kv.Key, kv.Value, true, null);
            RightHost.Children.Add(Hn.Group(this, "Worked Out", "never typed", null, wb2));

            var ug = Hn.Table(this, 118);
            var chk = new DockPanel { LastChildFill = true };
            // The button lights planters for a planter type and runs otherwise. It is enabled only
            // while RunsDrawn() reports at least one.
            var show = Hn.BtnSmall(this, "Show", IsPlanter ? (Action)ShowPlanters : ShowRuns);
            show.ToolTip = "Light every " + (IsPlanter ? "planter" : "run") + " of it in the drawing in front (never selected; Esc clears)";
            show.IsEnabled = RunsDrawn() > 0;
            DockPanel.SetDock(show, Dock.Right);
            chk.Children.Add(show);
            // The planter count is taken only for planters. The wording follows it: 1 gives "1
            // planter" and 0 gives "0 planters".
            int pl = IsPlanter ? PlantersDrawn() : 0;
            chk.Children.Add(Hn.Value(this, IsPlanter ? pl + (pl == 1 ? " planter" : " planters") + " in the drawing in front" : UsedByWords()));
            Hn.RowCell(this, ug, IsPlanter ? "Planters" : "Runs", chk);
            RightHost.Children.Add(Hn.Group(this, "Used By",
                IsPlanter ? pl + (pl == 1 ? " planter" : " planters") + " in this drawing" : UsedByCount(), null, ug));
            // FootSite runs last so the foot matches the draft that was just drawn. It is also run
            // after each typed edit.
            FootSite();
        }

        UIElement NameGroup(SiteCard card)
        {
            var t = Hn.Table(this, 118);
            var field = new StackPanel { Orientation = Orientation.Horizontal };
            // Typed text goes straight into the draft under "type_name" and refreshes only the
            // foot, with no rebuild, so the box keeps its caret. The box is kept in _nameBox so
            // that RenameOnOpen can reach it later.
            _nameBox = Hn.Box(this, card.Stored("type_name"), t2 =>
            {
                SiteCards.WordsInto(_draft, "type_name", t2);
                FootSite();
            });
            _nameBox.Width = 220;
            // Amber marks a name typed in the draft but not yet saved.
            if (_draft.IsTyped("type_name")) _nameBox.Foreground = B("HnAmber");
            _nameBox.ToolTip = SiteDoors.NameTip(_def.Name);
            field.Children.Add(_nameBox);
            Hn.RowCell(this, t, "Name", field);
            // "Give It Another Name" selects this box.
            if (_focusName)
            {
                var box = _nameBox;
                // Focus is queued at Input priority, behind the pending layout work, so the new
                // box is in the tree before Focus and SelectAll run. Failures are ignored.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { box.Focus(); box.SelectAll(); } catch { }
                }), DispatcherPriority.Input);
            }
            return Hn.Group(this, "The Type", "its name; its size key stays", null, t);
        }

        /// <summary>Give It Another Name, opened on this one: the name box
        /// takes the focus with its text selected, and the line is said.</summary>
        internal void RenameOnOpen(string line)
        {
            // The flag is set first, so any Build that follows focuses and selects the name box as
            // NameGroup runs.
            _focusName = true;
            try
            {
                // A minimized window is restored before Activate so the name box can actually take
                // the focus. Errors here are swallowed.
                if (WindowState == WindowState.Minimized)
                    WindowState = WindowState.Normal;
                Activate();
            }
            catch { }
            // In Look mode on a site element, the form is rebuilt and the line is said, without
            // reaching for _nameBox.
            if (IsLook && IsSite) { Build(); Say(line ?? "", false); return; }
            // Otherwise the box already built gets the focus with its text selected, if there is
            // one; the line is said either way.
            if (_nameBox != null)
            {
                var box = _nameBox;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { box.Focus(); box.SelectAll(); } catch { }
                }), DispatcherPriority.Input);
            }
            Say(line ?? "", false);
        }

        /// <summary>One measured Attribute's box: a number typed in any unit,
        /// kept in mm. "tail" is false for the first box of a pair, which
        /// shows no source chip.</summary>
        void SiteBox(StackPanel cell, SiteCard card, string field, string unit, bool tail)
        {
            // The row state supplies the box text, whether it shows amber, its source chip and
            // whether it can be given back.
            TypeRowState st = SiteCards.State(_draft, card, field);
            // The box is declared before the handler is created so the handler can recolour it.
            TextBox box = null;
            box = Hn.NumBox(this, st.Text, t =>
            {
                // Text that TypeInto does not accept leaves both the draft and the colour as they
                // were.
                if (!SiteCards.TypeInto(_draft, card, field, t)) return;
                if (box != null) box.Foreground = _draft.IsTyped(field) ? B("HnAmber") : B("HnInk");
                FootSite();
            });
            // Imperial boxes are 64 wide and metric ones 56.
            box.Width = MadeUnits.Imperial() ? 64 : 56;
            box.ToolTip = card.Label(field) + ": typed in any unit (" + Example() + "), kept in mm.";
            if (st.Amber) box.Foreground = B("HnAmber");
            box.LostFocus += (s, ev) => Build();   // masked decimals: display what parsed
            cell.Children.Add(box);
            if (!string.IsNullOrEmpty(unit))
                cell.Children.Add(new TextBlock { Text = MadeUnits.Imperial() ? unit.Replace("ft-in", "").Trim() : unit,
                    Margin = new Thickness(6, 0, 6, 0), FontSize = 11, Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            // The source chip goes only on tail boxes, so a pair shows one chip, after its second
            // box.
            if (st.Source != null && tail) { var ch = Hn.Chip(this, st.Source); ch.Margin = new Thickness(4, 0, 0, 0); cell.Children.Add(ch); }
            if (st.GiveBack)
            {
                // Giving back removes the field's draft value and rebuilds, so the box shows the
                // Size's value or the start value again.
                var gb = Hn.BtnSmall(this, "↺", () => { _draft.GiveBack(field); Build(); });
                gb.Margin = new Thickness(4, 0, 0, 0); gb.ToolTip = "Give it back to its Size's or the start value";
                cell.Children.Add(gb);
            }
        }

        /// <summary>A whole-number Attribute's box, started from the card's
        /// start choice.</summary>
        UIElement SiteCountCell(SiteCard card, CardRow r)
        {
            var cell = new StackPanel { Orientation = Orientation.Horizontal };
            // The start choice is parsed as an invariant integer. A missing or unparsable value
            // leaves v at 0, and "3" gives 3.
            int v = 0; int.TryParse(card.StartChoice(r.Field), NumberStyles.Integer, Inv, out v);
            TypeRowState st = SiteCards.CountState(_draft, card, r.Field, v);
            TextBox box = null;
            box = Hn.NumBox(this, st.Text, t =>
            {
                // CountInto decides what counts as a whole number. Rejected text changes neither
                // the draft nor the colour.
                if (!SiteCards.CountInto(_draft, r.Field, t)) return;
                if (box != null) box.Foreground = _draft.IsTyped(r.Field) ? B("HnAmber") : B("HnInk");
                FootSite();
            });
            // The box is 40 wide. As with the measured boxes, it rebuilds only when it loses
            // focus.
            box.Width = 40;
            if (st.Amber) box.Foreground = B("HnAmber");
            box.LostFocus += (s, ev) => Build();
            cell.Children.Add(box);
            if (!string.IsNullOrEmpty(r.Unit))
                cell.Children.Add(new TextBlock { Text = r.Unit, Margin = new Thickness(6, 0, 6, 0), FontSize = 11,
                    Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            // Unlike a measured box, a count box always shows its source chip when there is one,
            // since it has no pair partner.
            if (st.Source != null) { var ch = Hn.Chip(this, st.Source); ch.Margin = new Thickness(4, 0, 0, 0); cell.Children.Add(ch); }
            if (st.GiveBack)
            {
                var gb = Hn.BtnSmall(this, "↺", () => { _draft.GiveBack(r.Field); Build(); });
                gb.Margin = new Thickness(4, 0, 0, 0); cell.Children.Add(gb);
            }
            return cell;
        }

        /// <summary>The free-text <see cref="SiteRowKind.Words"/> cell: the
        /// card's stored text, amber once typed.</summary>
        UIElement SiteWordsCell(SiteCard card, CardRow r)
        {
            var cell = new StackPanel { Orientation = Orientation.Horizontal };
            // Every keystroke is stored in the draft and only the foot is refreshed, so the box is
            // not rebuilt while typing.
            var box = Hn.Box(this, card.Stored(r.Field), t => { SiteCards.WordsInto(_draft, r.Field, t); FootSite(); });
            box.Width = 150;
            if (_draft.IsTyped(r.Field)) box.Foreground = B("HnAmber");
            box.ToolTip = r.Tip;
            cell.Children.Add(box);
            return cell;
        }

        /// <summary>A Choice cell: up to four values of at most 40 characters
        /// in all as a row of segments, else a combo; then its tail.</summary>
        UIElement SiteChoiceCell(SiteCard card, CardRow r)
        {
            // own comes back from the card with the current value, and it decides which tail
            // follows the choice.
            bool own; string cur = card.Choice(r.Field, out own);
            var cell = new StackPanel { Orientation = Orientation.Horizontal };
            // A value that is not in the list gives IndexOf -1, which is clamped to 0, so the
            // first option shows as chosen.
            int i = Math.Max(0, Array.IndexOf(r.Values, cur));
            // Three words of 8 letters (24 characters in all) show as segments. Five values, or
            // four words adding up to 41 characters, fall to the combo.
            if (r.Values.Length <= 4 && r.Words.Sum(x => (x ?? "").Length) <= 40)
            {
                // Segment positions map to r.Values by index, so Words and Values must be in the
                // same order.
                var sg = Hn.Seg(this, r.Words, i, ix => { SiteCards.Choose(_draft, card, r.Field, r.Values[ix]); Build(); });
                sg.ToolTip = r.Tip;
                cell.Children.Add(sg);
            }
            else
            {
                var combo = new ComboBox { Width = 170, Height = 22, FontSize = 11.5, ToolTip = r.Tip };
                foreach (string w in r.Words) combo.Items.Add(w);
                combo.SelectedIndex = i;
                if (_draft.IsTyped(r.Field)) combo.Foreground = B("HnAmber");
                combo.SelectionChanged += (s, ev) =>
                {
                    // An index of -1, meaning nothing is selected, is ignored so no value is
                    // chosen from it.
                    if (combo.SelectedIndex < 0) return;
                    SiteCards.Choose(_draft, card, r.Field, r.Values[combo.SelectedIndex]);
                    Build();
                };
                cell.Children.Add(combo);
            }
            SiteChoiceTail(cell, r.Field, own);
            return cell;
        }

        /// <summary>After a Choice: an amber dot while changed and not saved;
        /// then a "to start with" chip where the value is not its own, else a
        /// button that gives it back.</summary>
        void SiteChoiceTail(StackPanel cell, string field, bool own)
        {
            if (_draft.IsTyped(field))
            {
                cell.Children.Add(new TextBlock { Text = "•", Foreground = B("HnAmber"),
                    Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "Changed, not saved" });
            }
            // A value that is not the Type's own gets the "to start with" chip and no give-back
            // button. Only an own value can be given back.
            if (!own) { var ch0 = Hn.Chip(this, "to start with"); ch0.Margin = new Thickness(6, 0, 0, 0); cell.Children.Add(ch0); return; }
            var gb = Hn.BtnSmall(this, "↺", () => { _draft.GiveBack(field); Build(); });
            gb.Margin = new Thickness(4, 0, 0, 0); gb.ToolTip = "Give it back to the start value";
            cell.Children.Add(gb);
        }

        /// <summary>A big Choice row's head cell: the value's own word, over
        /// the row's tiles below.</summary>
        UIElement SiteChoiceHead(SiteCard card, CardRow r)
        {
            bool own; string cur = card.Choice(r.Field, out own);
            var cell = new StackPanel { Orientation = Orientation.Horizontal };
            // The head shows the chosen value's word, looked up through the value and word lists.
            cell.Children.Add(new TextBlock { Text = SiteVals.Word(r.Values, r.Words, cur), FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center, Foreground = _draft.IsTyped(r.Field) ? B("HnAmber") : B("HnInk") });
            SiteChoiceTail(cell, r.Field, own);
            return cell;
        }

        /// <summary>A grid of tiles, up to six a row, the chosen one marked.
        /// For what a body is built of, each tile also carries a small picture.</summary>
        UIElement SiteTiles(SiteCard card, CardRow r)
        {
            string cur = card.Choice(r.Field);
            // Only the fields "wall_of" and "pn_of" get tiles with pictures; other tile rows get
            // padding instead.
            bool body = r.Field == "wall_of" || r.Field == "pn_of";
            var row = new System.Windows.Controls.Primitives.UniformGrid
                {
                    Columns = Math.Min(6, Math.Max(1, r.Values.Length)),
                    Margin = new Thickness(6, 2, 6, 4)
                };
            for (int i = 0; i < r.Values.Length; i++)
            {
                // v is declared inside the loop, so each tile's click handler captures its own
                // value.
                string v = r.Values[i];
                bool sel = v == cur;
                var tile = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                if (body)
                {
                    var pic = new Canvas { Width = 44, Height = 28 };
                    BodyGlyph(pic, v, 4, 4, 36, 20);
                    tile.Children.Add(pic);
                }
                else tile.Margin = new Thickness(0, 4, 0, 4);
                tile.Children.Add(new TextBlock { Text = r.Words[i], FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = sel ? B("HnSelInk") : B("HnInk2") });
                var box = new Border { Child = tile, Margin = new Thickness(2), Padding = new Thickness(2), BorderThickness = new Thickness(1),
                    BorderBrush = sel ? B("HnSelEdge") : B("HnEdge"), Background = sel ? B("HnSel") : B("HnSunken"), Cursor = Cursors.Hand, ToolTip = r.Words[i] };
                // A click chooses the tile's value and rebuilds, which moves the mark to the new
                // tile.
                box.MouseLeftButtonUp += (s, ev) => { SiteCards.Choose(_draft, card, r.Field, v); Build(); };
                row.Children.Add(box);
            }
            return row;
        }

        /// <summary>A small picture of what a body is built of, on the tile's canvas.</summary>
        void BodyGlyph(Canvas c, string builtOf, double x, double y, double w, double h)
        {
            // The face rectangle is drawn at x,y, and the line helper shifts every stroke by the
            // same x,y, so each case below works in the face's own width and height.
            var edge = B("HnInk3");
            var face = new Rectangle { Width = w, Height = h, Fill = B("HnShot"), Stroke = B("HnInk2"), StrokeThickness = .8 };
            Canvas.SetLeft(face, x); Canvas.SetTop(face, y);
            c.Children.Add(face);
            Action<double, double, double, double> line = (x0, y0, x1, y1) =>
                c.Children.Add(new Line { X1 = x + x0, Y1 = y + y0, X2 = x + x1, Y2 = y + y1, Stroke = edge, StrokeThickness = .6 });
            switch (builtOf)
            {
                case "block":
                    // Two lines give three courses, with one joint per course at w/2 and w/4 by
                    // turns. With w = 36 the joints fall at 18 and 9.
                    for (int i = 1; i < 3; i++) line(0, h * i / 3, w, h * i / 3);
                    for (int row = 0; row < 3; row++)
                    {
                        double off = row % 2 == 0 ? w / 2 : w / 4;
                        line(off, h * row / 3, off, h * (row + 1) / 3);
                    }
                    break;
                case "stone":
                    line(0, h * 0.4, w * 0.5, h * 0.35); line(w * 0.5, h * 0.35, w, h * 0.5);
                    line(w * 0.3, 0, w * 0.35, h * 0.38); line(w * 0.7, h * 0.42, w * 0.65, h);
                    line(0, h * 0.75, w * 0.4, h * 0.7);
                    break;
                case "gabion":
                    // Each of the five steps draws two crossing diagonals over one sixth of the
                    // width, which makes a row of crosses.
                    for (int i = 1; i < 6; i++) { line(w * i / 6, 0, w * (i - 1) / 6, h); line(w * (i - 1) / 6, 0, w * i / 6, h); }
                    break;
                case "corten":
                    // Only the fill changes for this material; no lines are drawn.
                    face.Fill = new SolidColorBrush(Color.FromRgb(154, 85, 48));
                    break;
                case "timber":
                    for (int i = 1; i < 3; i++) line(0, h * i / 3, w, h * i / 3);
                    break;
                case "concrete":
                    for (int i = 0; i < 7; i++)
                    {
                        var dot = new Ellipse { Width = 1.6, Height = 1.6, Fill = edge };
                        // Seven dots are spread by stepping modulo the inner size. With w = 36 and
                        // h = 20, dot 3 sits at x+4, y+8.
                        Canvas.SetLeft(dot, x + 3 + (i * 11) % (w - 4)); Canvas.SetTop(dot, y + 3 + (i * 7) % (h - 4));
                        c.Children.Add(dot);
                    }
                    break;
                default:
                    // Any other value gets four courses with joints at w/3 and 2w/3 by turns.
                    for (int i = 1; i < 4; i++) line(0, h * i / 4, w, h * i / 4);
                    for (int row = 0; row < 4; row++)
                    {
                        double off = row % 2 == 0 ? w / 3 : w * 2 / 3;
                        line(off, h * row / 4, off, h * (row + 1) / 4);
                    }
                    break;
            }
        }

        /// <summary>A part's slot: what is set there (its variant code and item
        /// name), Change… to pick one in Project Items, and Clear. A coping also
        /// shows its overhang and opens its own window.</summary>
        UIElement SitePartCell(SiteCard card, CardRow r)
        {
            // The slot for this role is read from the card's values, and p.Set tells whether an
            // item is in it.
            RunPart p = RunParts.PartOf(card.Vals, r.Role);
            var cell = new DockPanel { LastChildFill = true };
            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            var change = Hn.BtnSmall(this, "Change…", () => SitePickPart(r.Role, r.Label));
            change.ToolTip = r.Tip;
            actions.Children.Add(change);
            if (p.Set)
            {
                // Clearing stores an empty item and variant for the role and then rebuilds.
                var clear = Hn.BtnSmall(this, "Clear", () => { SiteCards.SetPart(_draft, r.Role, "", ""); Build(); });
                clear.Margin = new Thickness(4, 0, 0, 0);
                actions.Children.Add(clear);
            }
            DockPanel.SetDock(actions, Dock.Right);
            cell.Children.Add(actions);
            string text;
            if (p.Set)
            {
                BlockDef part = Db.BlockJobFirst(p.ItemId);
                // An error while reading the variant code is treated as having no code.
                string code = null; try { code = part == null ? null : VariantCode.Of(part, p.VariantKey); } catch { code = null; }
                // An item id that Db no longer finds shows as "not on the project", with no
                // Properties button.
                text = (string.IsNullOrEmpty(code) ? "" : code + " · ") + (part == null ? "not on the project" : part.Name);
                if (r.Role == "coping" && part != null)
                {
                    // The coping's overhang, as read
                    var cd = card as WallCard;
                    CopingRead read = cd == null ? null : cd.Coping;
                    // The overhang is shown only for a wall card whose coping read has a width
                    // above zero.
                    if (read != null && read.W > 0) text += " · " + MadeUnits.Box(read.Overhang) + " over each side";
                    var prop = Hn.BtnSmall(this, "Coping Properties…",
                        () => OpenPart(part, p.VariantKey));
                    prop.Margin = new Thickness(4, 0, 0, 0);
                    prop.ToolTip = "The coping's own window: weathering, overhang, drips, LED (the same window a coping run opens)";
                    // The button is inserted at index 0, so it stands before Change… and Clear.
                    actions.Children.Insert(0, prop);
                }
            }
            else
                text = r.Role == "coping" ? "none: no coping"
                    : r.Role == "clad_a" || r.Role == "clad_b" ? "none: its finish below"
                    : "none yet";
            cell.Children.Add(new TextBlock { Text = text, FontWeight = p.Set ? FontWeights.SemiBold : FontWeights.Normal,
                FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = _draft.IsTyped("part_" + r.Role) ? B("HnAmber") : p.Set ? B("HnInk") : B("HnInk3"),
                ToolTip = text });
            return cell;
        }

        /// <summary>A part's own window; when it comes back the coping is read
        /// again and the form rebuilt.</summary>
        void OpenPart(BlockDef d, string vk)
        {
            try
            {
                if (d == null) return;
                if (!Takes(d, vk)) { Say(d.Name + " has no window of its own yet.", true); return; }
                // When the part's window comes back, the cached coping read is dropped so the
                // rebuild reads the overhang again.
                Open(this, d, vk, () => { _wallCoping = null; Build(); });
            }
            catch (Exception ex)
            {
                // Any failure is noted and also said to the user, with the exception's message.
                Fault.Note("TypePropertiesWindow — a part's window did not open", ex);
                Say("It did not open: " + ex.Message, true);
            }
        }

        /// <summary>Asks the open Project Items window for the part (an item
        /// and one of its variants); what comes back is set on this Type.</summary>
        void SitePickPart(string role, string label)
        {
            var pick = PartsWindow.PickInItems;
            // A null hook means no Project Items window is there to ask, so the user is told and
            // nothing else happens.
            if (pick == null) { Say("Pick the " + label.ToLowerInvariant() + " in Project Items: it is not open here.", true); return; }
            try
            {
                pick(label, _def.Name + " · " + ProjectItemsWindow.VariantWords(_vk), (id, vk, name) =>
                {
                    try
                    {
                        // The pick is handled on this window's dispatcher whatever calls back. A
                        // pick arriving after this window has closed is dropped by the IsLoaded
                        // check.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (!IsLoaded) return;
                            // The ids are compared ordinally, so only the exact same item id is
                            // refused as its own part.
                            if (string.Equals(id, _def.Id, StringComparison.Ordinal))
                            { Say("A run cannot be its own part: pick another item for the " + label.ToLowerInvariant() + ".", true); return; }
                            SiteCards.SetPart(_draft, role, id, vk);
                            // The coping read is cleared before Build so a newly picked coping's
                            // overhang is read fresh.
                            _wallCoping = null;
                            Build();
                            string code = null; try { BlockDef gb = Db.BlockJobFirst(id); code = gb == null ? null : VariantCode.Of(gb, vk); } catch { code = null; }
                            Say(PartPick.Came(label, (string.IsNullOrEmpty(code) ? "" : code + " · ") + name), true);
                            try { Activate(); } catch { }
                        }));
                    }
                    catch (Exception ex) { Fault.Note("TypePropertiesWindow — the part picked in Project Items did not come back", ex); }
                });
                // This instruction is said as soon as the request is made. The message about the
                // part that came back replaces it later.
                Say("Pick the " + label.ToLowerInvariant() + " in Project Items: an item and one of its variants, then Use as the " + label + ".", true);
            }
            catch (Exception ex)
            {
                Fault.Note("TypePropertiesWindow — Project Items did not open for the part", ex);
                Say("Project Items did not open: " + ex.Message, true);
            }
        }
    }
}
