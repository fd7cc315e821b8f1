/*
 * Builds the lower part of a type's properties window: a shelf strip of chips that reopen the
 * window on a neighbouring type, and the rows of a site card set out under their group headings.
 * Each row becomes a control chosen by its kind: number boxes, pairs, whole counts, free words,
 * drop lists, segmented choices or picture tiles. These controls write into the shared _draft and
 * then call Build, with _sticky set to the field that acted. An amber dot marks numbers that
 * differ from what the card works out without them. Picking a wall or planter top also sets its
 * seat and coping part, drawing on the project's coping types, which are listed once and cached.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using Orientation = System.Windows.Controls.Orientation;

namespace LandscapeSuite.UI
{
    // The shelf strip and the rows of a site card.
    public partial class TypePropertiesWindow : Window
    {
        // The shelf: this type and up to three of its neighbours, each opening its own card.
        private UIElement ShelfStrip()
        {
            DockPanel row = new DockPanel { LastChildFill = true };
            var tiles = new UniformGrid { Rows = 1 };
            // && binds tighter than ||, so this reads (IsCoping && !IsSite) || (a Channel card
            // with a family): either case labels the strip as the family rather than the shelf.
            bool itsFamily = IsCoping && !IsSite || _siteCard == "Channel" && _family != null;
            row.Children.Add(new TextBlock { Text = itsFamily ? "Its Family" : "On Its Shelf", FontSize = 11, Foreground = B("HnInk3"),
                Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center });
            // Library mode wins over family mode, which wins over the ordinary shelf.
            List<StripType> lib = _lib ? LibraryShelfTypes().ToList() : itsFamily ? FamilyTypes().ToList() : ShelfTypes().ToList();
            // The open type (matched on both Id and variant key) is taken first, at most once,
            // then the others, and four in all are kept. With six types and the open one fifth,
            // the kept ones are the open one and the first three others.
            List<StripType> showing = lib.Where(x => x.Def.Id == _def.Id && x.Key == _vk).Take(1)
                .Concat(lib.Where(x => x.Def.Id != _def.Id || x.Key != _vk)).Take(4).ToList();
            // Walking lib and keeping only the kept ones preserves the shelf's own order, so the
            // open chip keeps its place instead of jumping to the front.
            foreach (StripType t in lib.Where(showing.Contains))
            {
                // The click handler below reads this local, not the loop variable.
                StripType mine = t;
                bool open = t.Def.Id == _def.Id && t.Key == _vk;
                TextBlock tx = new TextBlock { FontSize = 11, Foreground = open ? B("HnSelInk") : B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis };
                tx.Inlines.Add(new Run(t.Name + " "));
                if (!_lib)
                tx.Inlines.Add(new Run(string.IsNullOrEmpty(t.Code) ? "—" : t.Code) {
                    FontFamily = new FontFamily("Consolas"), FontSize = 10.5, Foreground = open ? B("HnSelDim") : B("HnSelDim") });
                Border chip = new Border {
                    Child = tx, Margin = new Thickness(0, 0, 4, 0), Padding = new Thickness(6, 2, 6, 2),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2),
                    BorderBrush = open ? B("HnSelEdge") : B("HnEdge2"), Background = open ? B("HnSel") : B("HnStrip"),
                    VerticalAlignment = VerticalAlignment.Center, ToolTip = t.Name + " · " + ProjectItemsWindow.VariantWords(t.Key) };
                // The open type's own chip gets no hand cursor and no click, since it is already
                // showing.
                if (!open) {
                    chip.Cursor = System.Windows.Input.Cursors.Hand;
                    chip.MouseLeftButtonUp += (o, e) => {
                        // Switching is refused while the draft holds unsaved changes; the message
                        // names the target by its code, or by its name when the code is empty.
                        if (_draft.Changed) { Say("Save or give back the changes first: then " +
                            (string.IsNullOrEmpty(mine.Code) ? mine.Name : mine.Code) + " opens.", true); return; }
                        // Owner is read before Close so the next window opens under the same
                        // owner; the shelf then reopens through the library path with _libSaved,
                        // or the ordinary path with the variant key and _onSaved.
                        Window owner = Owner;
                        Close();
                        if (_lib) OpenLibrary(owner, mine.Def, _libSaved);
                        else Open(owner, mine.Def, mine.Key, _onSaved);
                    };
                }
                tiles.Children.Add(chip);
            }
            if (_siteCard == "Fence")
            {
                // Fence cards alone get the gate button.
                Button gate = Hn.BtnSmall(this, "＋ A Gate for This Fence…", AddGate);
                gate.Height = 20;
                gate.Margin = new Thickness(2, 0, 0, 0);
                gate.ToolTip = "A gate is its own type on this fence's shelf, clicked onto the run: the fence opens round it and counts it. Makes one 1200 wide at the fence's height and opens its Gate Card.";
                gate.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(gate, Dock.Right);
                // Inserting at index 0 keeps the tiles as the last child, so LastChildFill gives
                // them the room left after the label and the right-docked button.
                row.Children.Insert(0, gate);
            }
            // One column per chip, with at least one so an empty shelf still lays out; MaxWidth
            // allows 160 per chip, so three chips share at most 480 and stay left-aligned.
            tiles.Columns = Math.Max(1, tiles.Children.Count);
            tiles.HorizontalAlignment = HorizontalAlignment.Left;
            tiles.MaxWidth = 160 * Math.Max(1, tiles.Children.Count);
            row.Children.Add(tiles);
            // The fixed 30 height with ClipToBounds keeps the strip one line high however long the
            // chip text is.
            return new Border { Height = 30, BorderBrush = B("HnPicEdge"), BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 5, 0, 0), ClipToBounds = true, Child = row };
        }

        // One run of a site card's rows, under the divider of its heading.
        private UIElement LookGroup(SiteCard card, CardGroup g)
        {
            StackPanel body = new StackPanel();
            Grid grid = NewGrid();
            // Rows whose label CardFrame.Refused rejects are left out entirely.
            foreach (CardRow r in g.Rows)
                if (!CardFrame.Refused(r.Label))
                {
                    // A tiles row cannot sit in the label/control grid, so the grid built so far
                    // is flushed into the body, the tile band follows, and a fresh grid takes the
                    // rows after it, keeping the declared order.
                    if (r.Tiles) { if (grid.Children.Count > 0) { body.Children.Add(grid); grid = NewGrid(); } body.Children.Add(TilesRow(card, r)); }
                    else AddRow(grid, card, r);
                }
            // The last grid is added only when it holds rows, so a group ending in tiles leaves no
            // empty grid behind.
            if (grid.Children.Count > 0) body.Children.Add(grid);
            // Notes follow all the rows, each a wrapped line in the dim ink.
            foreach (string n in g.Notes)
                body.Children.Add(new TextBlock { Text = n, FontSize = 11, Foreground = B("HnInk3"),
                    Margin = new Thickness(8, 5, 8, 5), TextWrapping = TextWrapping.Wrap });
            return Frame.Group(g.Title, g.Sub, body, false);
        }

        private Grid NewGrid()
        {
            return Frame.NewGrid();
        }

        // One declared row: its dot, its control and, when it has one, its amber note beneath.
        private void AddRow(Grid grid, SiteCard card, CardRow r)
        {
            // Dot returns null when nothing in the row is typed over, so the row then shows no
            // dot.
            Frame.Row(grid, r.Field, r.Label, r.Tip, Dot(card, r), Control(card, r));
            if (!string.IsNullOrEmpty(r.Amber))
                AmberRow(grid, r);
        }

        private void AmberRow(Grid grid, CardRow r)
        {
            // A null ActKeys becomes an empty array so the index check in the callback stays
            // valid.
            string[] keys = r.ActKeys ?? new string[0];
            // Action words are passed only when there is at least one; otherwise null.
            Border warn = Hn.Warn(this, r.Amber, "warn", (r.ActWords != null && r.ActWords.Length > 0) ? r.ActWords : null,
                i => { if (i >= 0 && i < keys.Length) RowAct(r, keys[i]); });
            warn.Margin = new Thickness(6, 3, 6, 4);
            Frame.Span(grid, r.Field, warn);
        }

        // The picture tiles of a row: a click picks the tile's value.
        private UIElement TilesRow(SiteCard card, CardRow r)
        {
            // The tile whose value equals the card's current choice, as an exact string match, is
            // drawn selected.
            string chosen = card.Choice(r.Field);
            Grid cells = new Grid { Margin = new Thickness(0) };
            // Equal star columns give every tile the same width whatever its caption.
            for (int i = 0; i < r.Values.Length; i++)
                cells.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < r.Values.Length; i++)
            {
                string v = r.Values[i]; bool sel = v == chosen;
                StackPanel tile = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                bool fm = r.Field == "fence_kind";
                // The picture is chosen by the row's field: channel kind, channel load and planter
                // shape have their own icons, and any other field falls back to a plain body
                // drawing of the value.
                CardPic pic = r.Field == "chan_kind" ? ChannelPicture.Icon(v)
                    : r.Field == "chan_load" ? ChannelPicture.LoadIcon(v)
                    : r.Field == "pn_shape" ? PlanterPicture.Icon(v)
                    : new CardPic { Parts = { new PicPart { Shapes = PicKit.Body(v, 0, 0, 58, 26, v == "block" ? 70 : v == "brick" ? 140 : 160, 3, false) } } };
                // Fence kinds are drawn with the fence icon at 46 by 24; all others use the
                // picture above at 58 by 26.
                tile.Children.Add(fm ? new CardPictureView(FencePicture.Icon(v, 46, 24), 46, 24, 1) : new CardPictureView(pic, 58, 26, 1));
                // More than five tiles drop the caption to 10 pt so the captions fit.
                tile.Children.Add(new TextBlock { Text = r.Words[i], FontSize = r.Values.Length > 5 ? 10 : 11, HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = sel ? B("HnSelInk") : B("HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
                // Only the first tile has no left gap.
                Button tileBtn = new Button { Content = tile, Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0), Padding = new Thickness(2, 3, 2, 2),
                    Style = (Style)FindResource("HnBtnSmall"), MinWidth = 0, Height = double.NaN,
                    Background = sel ? B("HnSel") : B("HnStrip"), BorderBrush = sel ? B("HnSelEdge") : B("HnEdge2"), ToolTip = r.Words[i] };
                tileBtn.Click += (o, e) => {
                    _sticky = r.Field;
                    // The pick goes straight to SiteCards.Choose, not through this class's Choose,
                    // so tile rows never take the wall or planter top handling.
                    SiteCards.Choose(_draft, card, r.Field, v);
                    Build();
                };
                Grid.SetColumn(tileBtn, i);
                cells.Children.Add(tileBtn);
            }
            Border band = new Border { Padding = new Thickness(6, 5, 6, 5), Background = B("HnSunken"), Child = cells };
            Rectangle bar = Frame.LitBar();
            // The band and the lit bar share one grid cell so the bar lies over the band; the
            // wrapper is hooked under the row's field, together with the bar.
            Grid layered = new Grid();
            layered.Children.Add(band); layered.Children.Add(bar);
            Border hooked = new Border { Child = layered };
            Frame.Hook(r.Field, new CardRowCells { Key = hooked, Bar = bar });
            return hooked;
        }

        // The amber dot that says where the number came from, and a click gives it back.
        private UIElement Dot(SiteCard card, CardRow r)
        {
            // Only fields whose stored value differs from their base count; with none, the row
            // gets no dot.
            List<string> over = TypedOver(card, r);
            if (over.Count == 0) return null;
            Ellipse dot = new Ellipse();
            dot.Width = 7; dot.Height = 7; dot.Fill = B("HnAmber");
            dot.Cursor = System.Windows.Input.Cursors.Hand;
            dot.VerticalAlignment = VerticalAlignment.Center;
            dot.Margin = new Thickness(4, 0, 0, 0);
            // The tooltip names the source of the first typed field and lists the base values of
            // all of them joined by ×, so a typed-over pair might read as two boxed values, say
            // 600 × 300.
            dot.ToolTip = "Typed over: " + Whence(card, over[0]) + " " + string.Join(" × ", over.Select(f => MadeUnits.Box(Base(card, f))).ToArray()) + " · click to give it back";
            dot.MouseLeftButtonUp += (o, e) => {
                // Every typed-over field in the row is given back at once, not just the first.
                foreach (string f in over) _draft.GiveBack(f);
                _sticky = r.Field;
                // Marking the click handled stops the mouse-up from reaching the elements beneath
                // the dot.
                e.Handled = true;
                Build();
            };
            return dot;
        }

        // Every field a row types: the number, the pair, the quantity beside it.
        private static IEnumerable<string> NumFields(CardRow r)
        {
            // A Number row yields its field, a Pair both of its fields, and any row with an inline
            // box also yields that inline field, so a Count row with an inline yields just the
            // inline.
            if (r.Kind == SiteRowKind.Number) yield return r.Field;
            if (r.Kind == SiteRowKind.Pair) { yield return r.Field; yield return r.Field2; }
            if (!string.IsNullOrEmpty(r.Inline)) yield return r.Inline;
        }

        private List<string> TypedOver(SiteCard card, CardRow r)
        {
            List<string> over = new List<string>();
            foreach (string f in NumFields(r))
                if (card.Stored(f).Length > 0 && Math.Abs(card.Num(f).Value - Base(card, f)) > 1e-6) over.Add(f);
            return over;
        }

        private double Base(SiteCard card, string field)
        {
            // The base is the card rebuilt from the draft's current values with this field left
            // out, that is, the value the card would reach without the typed number.
            Dictionary<string, string> now = _draft.Now(); now.Remove(field);
            return CardOver(now).Num(field).Value;
        }
        private string Whence(SiteCard card, string field)
        {
            Dictionary<string, string> now = _draft.Now(); now.Remove(field);
            // When the rebuilt value has no source word, "its own" is shown.
            return SiteCards.SourceWord(CardOver(now).Num(field)) ?? "its own";
        }

        // The row's own control, by its kind, and the inline box beside it.
        private UIElement Control(SiteCard card, CardRow r)
        {
            StackPanel cell = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            switch (r.Kind)
            {
                case SiteRowKind.Number:
                    Num(cell, card, r, r.Field, r.Unit);
                    break;
                case SiteRowKind.Pair:
                    // In a pair the first box gets no unit; only the second box shows it, after
                    // the × sign.
                    Num(cell, card, r, r.Field, null);
                    cell.Children.Add(Small("×", 3));
                    Num(cell, card, r, r.Field2, r.Unit);
                    break;
                case SiteRowKind.Choice:
                    if (r.Drop)
                    {
                        System.Windows.Controls.ComboBox combo = new System.Windows.Controls.ComboBox
                        {
                            Height = 20, FontSize = 11.5, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = r.Tip
                        };
                        combo.MinWidth = 150;
                        combo.MaxWidth = 236;
                        foreach (string w in r.Words) combo.Items.Add(w);
                        string cur = card.Choice(r.Field);
                        // The drop list shows the words but matches on the values, by position.
                        int sel = Array.IndexOf(r.Values, cur);
                        // A current value that is not among the row's values is appended as an
                        // extra item so it still shows; its index then lies past the end of
                        // Values.
                        if (sel < 0 && !string.IsNullOrEmpty(cur)) { combo.Items.Add(cur); sel = combo.Items.Count - 1; }
                        // An empty or unknown current value with nothing appended falls back to
                        // the first item.
                        sel = Math.Max(0, sel);
                        combo.SelectedIndex = sel;
                        if (_draft.IsTyped(r.Field)) combo.Foreground = B("HnAmber");
                        combo.SelectionChanged += (o, e) => {
                            int i = combo.SelectedIndex;
                            // Ignores a cleared selection, a re-pick of the starting item, and the
                            // appended extra item, which has no value to choose.
                            if (i < 0 || i == sel || i >= r.Values.Length) return;
                            _sticky = r.Field;
                            Choose(card, r, r.Values[i]);
                            // The rebuild is posted to the dispatcher rather than run inside the
                            // SelectionChanged handler of the combo it is about to replace.
                            Dispatcher.BeginInvoke(new Action(Build));
                        };
                        cell.Children.Add(combo);
                    }
                    else
                    {
                        // An unknown choice falls back to the first segment.
                        int sel = Math.Max(0, Array.IndexOf(r.Values, card.Choice(r.Field)));
                        System.Windows.Controls.Grid group = Hn.Seg(this, r.Words, sel, i => { _sticky = r.Field; Choose(card, r, r.Values[i]); Build(); });
                        group.Margin = new Thickness(0);
                        group.HorizontalAlignment = HorizontalAlignment.Left;
                        if (_draft.IsTyped(r.Field)) group.ToolTip = "Changed, not saved";
                        cell.Children.Add(group);
                    }
                    break;
                case SiteRowKind.List:
                    cell.Children.Add(List(card, r));
                    // The part button is added only when the row names one.
                    if (r.Button.Length > 0) cell.Children.Add(PartButton(card, r));
                    break;
                case SiteRowKind.Count:
                    CountBox(cell, card, r, r.Field, r.Unit);
                    break;
                case SiteRowKind.Words:
                    cell.Children.Add(WordsBox(card, r));
                    break;
            }
            // The inline box, with its optional leading words, follows whatever control the row's
            // kind gave.
            if (!string.IsNullOrEmpty(r.Inline))
            {
                if (r.InlinePre.Length > 0) cell.Children.Add(Small(r.InlinePre, 5));
                if (r.InlineCount) CountBox(cell, card, r, r.Inline, r.InlineUnit); else Num(cell, card, r, r.Inline, r.InlineUnit);
            }
            return cell;
        }

        // A whole count, started from the row's own start.
        private void CountBox(StackPanel cell, SiteCard card, CardRow r, string field, string unit)
        {
            // When the start does not parse as a whole number, start stays 0.
            int start; Int32.TryParse(card.StartChoice(field), NumberStyles.Integer, CultureInfo.InvariantCulture, out start);
            TypeRowState st = SiteCards.CountState(_draft, card, field, start);
            System.Windows.Controls.TextBox box = null; string had = st.Text;
            // box is still null while Hn.Box runs, hence the null checks in the callback.
            box = Hn.Box(this, st.Text, t => {
                // Text that is not accepted as a count leaves the colour and the foot as they
                // were.
                if (!SiteCards.CountInto(_draft, field, t)) return;
                if (box != null) box.Foreground = _draft.IsTyped(field) ? B("HnAmber") : B("HnSelInk");
                FootLook();
            });
            box.Width = 40; box.Height = 20; box.TextAlignment = TextAlignment.Right; box.FontSize = 12;
            box.Foreground = st.Amber ? B("HnAmber") : B("HnSelInk");
            box.ToolTip = card.Label(field) + ": a whole number.";
            // Losing focus rebuilds only when the text differs from what was shown at build time;
            // Return always rebuilds.
            box.LostFocus += (o, e) => { if (box.Text != had) { _sticky = r.Field; Build(); } };
            box.KeyDown += (o, e) => { if (e.Key == Key.Return) { _sticky = r.Field; e.Handled = true; Build(); } };
            cell.Children.Add(box);
            if (!string.IsNullOrEmpty(unit)) cell.Children.Add(Small(unit, 5));
        }

        // Words with no list to pick them from, kept as typed.
        private UIElement WordsBox(SiteCard card, CardRow r)
        {
            // The box starts from the stored words, not from a computed state.
            System.Windows.Controls.TextBox box = null; string had = card.Stored(r.Field);
            box = Hn.Box(this, had, t => {
                // Unlike the count and number boxes, every edit is written and recoloured, with no
                // check on the result.
                SiteCards.WordsInto(_draft, r.Field, t);
                if (box != null) box.Foreground = _draft.IsTyped(r.Field) ? B("HnAmber") : B("HnSelInk");
                FootLook();
            });
            box.Width = 150; box.Height = 20; box.FontSize = 11.5;
            box.Foreground = _draft.IsTyped(r.Field) ? B("HnAmber") : B("HnSelInk");
            box.ToolTip = r.Tip;
            // Only losing focus rebuilds here; Return has no handler of its own.
            box.LostFocus += (o, e) => { if (box.Text != had) { _sticky = r.Field; Build(); } };
            return box;
        }

        private TextBlock Small(string t, double gap)
        {
            return new TextBlock { Text = t, FontSize = 11, Foreground = B("HnInk3"), Margin = new Thickness(gap, 0, gap, 0),
                VerticalAlignment = VerticalAlignment.Center };
        }

        private void Num(StackPanel cell, SiteCard card, CardRow r, string field, string unit)
        {
            // The state supplies both the shown text and whether it starts amber.
            TypeRowState st = SiteCards.State(_draft, card, field);
            System.Windows.Controls.TextBox box = null; string had = st.Text;
            box = Hn.Box(this, st.Text, t => {
                if (!SiteCards.TypeInto(_draft, card, field, t)) return;
                if (box != null) box.Foreground = _draft.IsTyped(field) ? B("HnAmber") : B("HnSelInk");
                FootLook();
            });
            // The box is ten wider in imperial units.
            box.Width = MadeUnits.Imperial() ? 64 : 54; box.Height = 20; Hn.Number(box);
            box.FontSize = 12; box.TextAlignment = TextAlignment.Right;
            box.Foreground = st.Amber ? B("HnAmber") : B("HnSelInk");
            box.ToolTip = card.Label(field) + ": typed in any unit (" + Example() + "), kept in mm.";
            box.LostFocus += (o, e) => { if (box.Text != had) { _sticky = r.Field; Build(); } };
            box.KeyDown += (o, e) => { if (e.Key == Key.Return) { _sticky = r.Field; e.Handled = true; Build(); } };
            cell.Children.Add(box);
            // In imperial units the unit caption has "ft-in" removed and is trimmed.
            if (!string.IsNullOrEmpty(unit)) cell.Children.Add(Small(MadeUnits.Imperial() ? unit.Replace("ft-in", "").Trim() : unit, 5));
        }

        // A pick on a row; the top of a wall or planter also sets its seat and its coping.
        private void Choose(SiteCard card, CardRow r, string v)
        {
            bool pnTop = r.Field == "pn_top";
            // Only wall_top and pn_top get the seat and coping handling; every other field is
            // chosen as it is.
            if (r.Field != "wall_top" && !pnTop) { SiteCards.Choose(_draft, card, r.Field, v); return; }
            RunPart cop = RunParts.PartOf(card.Vals, "coping");
            string seatField = pnTop ? "pn_seat" : "wall_seat";
            // A coping already set is remembered before anything changes, so that picking a top
            // again later can restore it.
            if (cop.Set) _lastCoping = cop;
            // The seat choice sets the seat field to yes and leaves the coping alone.
            if (v == "seat") { SiteCards.Choose(_draft, card, seatField, "yes"); return; }
            SiteCards.Choose(_draft, card, seatField, "no");
            // Any other top clears the seat; "none" also clears the coping part.
            if (v == "none") { SiteCards.SetPart(_draft, "coping", "", ""); return; }
            // An existing coping is kept as it is.
            if (cop.Set) return;
            // Otherwise the remembered coping is used, or else the first coping type in the
            // project.
            RunPart pick = _lastCoping ?? ProjectParts("coping").Select(x => new RunPart { ItemId = x.Def.Id, VariantKey = x.Key }).FirstOrDefault();
            // When neither exists, the coping picker is opened, posted to the dispatcher so it
            // runs after this pick completes.
            if (pick != null && pick.Set) SiteCards.SetPart(_draft, "coping", pick.ItemId, pick.VariantKey);
            else Dispatcher.BeginInvoke(new Action(() => SitePickPart("coping", "Coping")));
        }

        private static bool FenceRole(string role) { return role == "post" || role == "infill" || role == "rail"; }

        // The coping paving and wall cladding types this project holds, each once.
        private List<StripType> ProjectParts(string role)
        {
            // Any role other than "coping" is treated as cladding; each list is built once and
            // then served from its cache.
            bool cop = role == "coping";
            if (cop && _copings != null) return _copings;
            if (!cop && _claddings != null) return _claddings;
            List<StripType> found = new List<StripType>();
            try
            {
                // Either a null Types delegate or a null result gives an empty walk.
                foreach (PlacingType pt in (PlacingRun.Types != null ? PlacingRun.Types() : null) ?? new List<PlacingType>())
                {
                    // Entries with no item or pick are skipped, as is this window's own type.
                    if (pt == null || string.IsNullOrEmpty(pt.ItemId) || string.IsNullOrEmpty(pt.Pick) || pt.ItemId == _def.Id) continue;
                    // The same item and variant pair is listed only once.
                    if (found.Any(x => x.Def.Id == pt.ItemId && x.Key == pt.Pick)) continue;
                    BlockDef def = Db.BlockJobFirst(pt.ItemId);
                    if (def == null) continue;
                    // Copings are types whose application CopingProps takes; claddings are
                    // hard-road types that HardKind counts as a surface.
                    bool ok = cop ? CopingProps.Takes(ApplicationOf(def, pt.Pick))
                        : pt.Road == "hard" && HardKind.IsSurface(pt.ItemId, pt.Pick);
                    if (ok) found.Add(new StripType { Def = def, Key = pt.Pick, Code = pt.Code ?? "", Name = def.Name });
                }
            }
            catch (Exception fault) { Fault.Note("TypePropertiesWindow — the project's " + (cop ? "copings" : "claddings") + " were not listed", fault); }
            // The list is cached even when listing failed part way, so whatever was found by then
            // is what later calls return.
            if (cop) _copings = found; else _claddings = found;
            return found;
        }
    }
}
