/*
 * Builds the pieces of the numbering-rules window: draggable boxes for the parts of a sheet
 * number, the revision-letter tab and the issue-name tab. BlockEl turns one RulesFace.Block into
 * either a separator glyph or a box-and-caption column. Its context menu removes the block's
 * segments from L, and dragging one column onto another carries the block's indexes as a "blk:"
 * string to RulesFace.MoveBlock; both edits then call Render to rebuild. RevTab and NamesTab fill
 * a StackPanel with Section blocks of Choice cards, each previewing a sample sheet under one
 * Naming value and setting one Naming field when picked. All of them read the shared _set, _ctx
 * and _start state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.SheetSet;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public sealed partial class NumbersRulesWindow
    {
        // One box of the number as it reads. Drag it along to put it somewhere.
        private UIElement BlockEl(List<Seg> L, RulesFace.Block bl, List<RulesFace.Block> all)
        {
            // Separators are plain text with no drop target, menu or hover; a Gone separator is
            // greyed and struck through.
            if (bl.Sep)
            {
                var sep = new TextBlock
                {
                    Text = bl.Value, FontFamily = new FontFamily("Consolas"), FontSize = 16,
                    FontWeight = FontWeights.Bold, Height = 38, Padding = new Thickness(0, 8, 0, 0),
                    Margin = new Thickness(1, 0, 1, 0),
                    Foreground = Hn.Br(this, bl.Gone ? "HnInk3" : "HnInk2")
                };
                if (bl.Gone) sep.TextDecorations = TextDecorations.Strikethrough;
                return sep;
            }
            // The transparent brush, unlike a null background, lets the whole column, gaps
            // included, receive mouse and drop hits.
            var col = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 4), AllowDrop = true, Background = Brushes.Transparent,
                Cursor = bl.Empty ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.SizeAll
            };
            // A hole must say it is a hole: a dashed empty box under a clean title.
            var box = new Border
            {
                Height = 38, MinWidth = 40, Padding = new Thickness(7, 0, 7, 0), CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1), Background = bl.Empty ? Brushes.Transparent : Hn.Br(this, "HnSunken"),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x5E, 0x5E, 0x5E)),
                Child = new TextBlock
                {
                    Text = bl.Empty ? RulesFace.EmptyBox(bl.Name) : bl.Value,
                    VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                    FontFamily = bl.Empty ? FontFamily : new FontFamily("Consolas"),
                    FontSize = bl.Empty ? 12.5 : 17, FontWeight = bl.Empty ? FontWeights.Normal : FontWeights.Bold,
                    Foreground = bl.Empty ? Hn.Br(this, "HnInk3") : Brushes.White
                }
            };
            // An empty block loses its solid border and sits in the same Grid cell as a dashed
            // rectangle, so the rectangle stretches to the box's size.
            if (bl.Empty)
            {
                box.BorderThickness = new Thickness(0);
                var g = new Grid();
                g.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Stroke = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A)), StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 3, 2 }, RadiusX = 3, RadiusY = 3
                });
                g.Children.Add(box);
                col.Children.Add(g);
            }
            else col.Children.Add(box);
            col.Children.Add(new TextBlock
            {
                Text = bl.Empty ? RulesFace.EmptyUnder(bl.Name) : bl.Name, FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk2"), TextWrapping = TextWrapping.Wrap, MaxWidth = 76,
                TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
            });
            col.ToolTip = bl.Empty ? bl.Name + " has nothing to print on this sheet: it is left out of the number with its dash" : bl.Name;
            AutomationProperties.SetName(col, bl.Name);

            // Hovering outlines the box in the selection colour and reports to Hover under the
            // "parts" key; leaving restores the grey edge and calls Unhover.
            col.MouseEnter += (s, e) =>
            {
                box.BorderBrush = Hn.Br(this, "HnSelEdge");
                Hover(null, "parts", "Hovering " + bl.Name + ": the number and the tab light.");
            };
            col.MouseLeave += (s, e) =>
            {
                box.BorderBrush = new SolidColorBrush(Color.FromRgb(0x5E, 0x5E, 0x5E));
                Unhover();
            };

            // Indexes are resolved to Seg objects once, before any removal, so the menu loop
            // passes the objects rather than positions in L.
            var segs = bl.Idx.Select(i => L[i]).ToList();
            var m = new ContextMenu();
            var rm = new MenuItem { Header = "Take It Out" };
            DropMenu.On(rm, () => { foreach (var g in segs) SheetSet.RemovePart(L, g); Render(); });
            m.Items.Add(rm);
            col.ContextMenu = m;
            // If dark styling throws, the menu still works with the default look.
            try { DarkMenu.Apply(m, this); } catch { }

            // down and pressed are per-column locals shared by the press, move and release
            // handlers below.
            Point down = default;
            var pressed = false;
            col.PreviewMouseLeftButtonDown += (s, e) => { down = e.GetPosition(this); pressed = true; };
            col.PreviewMouseMove += (s, e) =>
            {
                if (!pressed || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
                var p = e.GetPosition(this);
                // A drag starts only once the pointer has moved 6 px or more on either axis;
                // moving 5 px right and 3 px down still counts as a click.
                if (Math.Abs(p.X - down.X) < 6 && Math.Abs(p.Y - down.Y) < 6) return;
                // pressed is cleared before DoDragDrop so moves during the drag loop cannot start
                // a second drag.
                pressed = false;
                try
                {
                    // Idx [3, 4] becomes "blk:3,4"; invariant culture keeps the digits parseable
                    // by the Drop handler.
                    DragDrop.DoDragDrop(col,
                        "blk:" + string.Join(",", bl.Idx.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray()),
                        DragDropEffects.Move);
                }
                catch (Exception ex) { Fault.Note("NumbersRulesWindow — drag a part", ex); }
            };
            col.PreviewMouseLeftButtonUp += (s, e) => pressed = false;
            col.Drop += (s, e) =>
            {
                // Strings without the "blk:" prefix are ignored. An unparseable entry maps to -1
                // and is filtered out, so "blk:3,x" moves only index 3. The target is this block's
                // first index, and the view redraws only when MoveBlock returns true.
                var src = e.Data.GetData(DataFormats.StringFormat) as string;
                if (src == null || !src.StartsWith("blk:", StringComparison.Ordinal)) return;
                var ss = src.Substring(4).Split(',').Select(x => { int v; return int.TryParse(x, out v) ? v : -1; })
                    .Where(v => v >= 0).ToList();
                if (RulesFace.MoveBlock(L, ss, bl.Idx[0])) { ClearHover(); Render(); }
            };
            return col;
        }

        // Revision moves, shown on the sheets as they are — not invented ones.
        private void RevTab(StackPanel sp)
        {
            // going is the first sheet whose letter rises automatically and already has a letter,
            // otherwise any auto-rising sheet. waiting is the first other sheet that does not
            // rise, otherwise any other sheet. Nulls are dropped, so an empty set gives no
            // examples and a one-sheet set gives one.
            var going = _set.FirstOrDefault(x => LetterStateOf(x).AutoUp && LetterStateOf(x).Now.Length > 0)
                        ?? _set.FirstOrDefault(x => LetterStateOf(x).AutoUp);
            var waiting = _set.FirstOrDefault(x => x != going && !LetterStateOf(x).AutoUp)
                          ?? _set.FirstOrDefault(x => x != going);
            var two = new[] { going, waiting }.Where(x => x != null).ToList();

            // For a given Naming, each example row gets a caption ("first issue" when it has no
            // letter yet, "changed" when auto-rising, else "did not") and a corner preview. A
            // failing NumberFor leaves the number blank.
            Func<Naming, UIElement> strips = nm =>
            {
                var v = new StackPanel();
                foreach (var sh in two)
                {
                    var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 2) };
                    var t = LetterStateOf(sh);
                    var why = new TextBlock
                    {
                        Text = KeyWord(sh, _ctx) + " " + (t.Now.Length == 0 ? "first issue" : (t.AutoUp ? "changed" : "did not")),
                        FontSize = 9.5, Foreground = Hn.Br(this, "HnInk2"), Width = 78, VerticalAlignment = VerticalAlignment.Center
                    };
                    DockPanel.SetDock(why, Dock.Left);
                    row.Children.Add(why);
                    var num = ""; try { num = Short(SheetSet.NumberFor(sh, _ctx)); } catch { num = ""; }
                    row.Children.Add(MiniCorner(num, NextUnder(sh, nm), false, true));
                    v.Children.Add(row);
                }
                if (two.Count == 0) v.Children.Add(new TextBlock { Text = "no sheets yet", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });
                return v;
            };
            // Two copies of the current naming with Letters forced to each value, so both cards
            // preview their outcome whatever is now chosen.
            var own = SheetSet.CopyNaming(_ctx.Nm); own.Letters = "own";
            var setw = SheetSet.CopyNaming(_ctx.Nm); setw.Letters = "set";
            var setMode = _ctx.Nm.Letters == "set";
            var body = new StackPanel();
            body.Children.Add(Row(2,
                Choice(NumbersAndRevisions.LetterWords[0], strips(own), !setMode, (nm, kp) => nm.Letters = "own",
                    "letters", "Hovering Each Sheet Its Own: a sheet goes up only when it changed."),
                Choice(NumbersAndRevisions.LetterWords[1] + " Letter", strips(setw), setMode, (nm, kp) => nm.Letters = "set",
                    "letters", "Hovering The Whole Set One Letter: every sheet goes up together.")));
            // The count line uses _ctx.Nm while hovering and _start otherwise, set against NmNow.
            body.Children.Add(CountLine(() => RulesFace.LetterLine(LetterRows(Hovering ? _ctx.Nm : _start, NmNow)), "rev"));
            Section(sp, "Letters", "letters", body);

            // The one sheet every tab-word card hangs off its actual number.
            var live = ShownOrSample();
            string num2 = "";
            try { num2 = Short(SheetSet.NumberFor(live, _ctx)); } catch { num2 = ""; }
            var nxt = NextUnder(live, _ctx.Nm);

            var cards = new List<UIElement>();
            for (int i = 0; i < NumbersAndRevisions.PrintedKeys.Length; i++)
            {
                var key = NumbersAndRevisions.PrintedKeys[i];
                var card = new StackPanel();
                // Key "C" joins the number and the next letter with a dash and shows no separate
                // letter; every other key puts the letter in the corner's own slot.
                if (key == "C")
                    card.Children.Add(MiniCorner(num2 + "-" + nxt, null, true, false));
                else
                    card.Children.Add(MiniCorner(num2, nxt, false, true));
                // Key "B" also previews the tab renamed to number_letter.
                card.Children.Add(MiniTab(key == "B" ? num2 + "_" + nxt : num2, key == "B"));
                // words[i] and the hover texts pair with PrintedKeys by position, so the two must
                // keep the same order.
                var words = new[] { "Beside", "On the Tab Too", "Inside" };
                cards.Add(Choice(words[i],
                    card, SheetSet.RevTabOf(_ctx.Nm.RevTab) == key, (nm, kp) => nm.RevTab = key,
                    "printed", "Hovering " + words[i] + ": " + (i == 2 ? "the DRAWING NO. carries the letter." : i == 1 ? "the layout tab reads …_" + nxt + "." : "the REV box carries the letter.")));
            }
            var bodyA = new StackPanel();
            bodyA.Children.Add(Row(3, cards.ToArray()));
            // Counts issued sheets for the note, reading "tab" at exactly 1 and "tabs" otherwise.
            var issued = _set.Count(SheetSet.IsIssued);
            bodyA.Children.Add(Line(NumbersAndRevisions.PrintedWords[1] + " renames " + issued + " " + (issued == 1 ? "tab" : "tabs") + " now (the issued), every other at its first issue", "HnInk3", 11));
            Section(sp, "Where the Letter Prints", "printed", bodyA);

            var cons = new List<UIElement>();
            for (int i = 0; i < NumbersAndRevisions.ConKeys.Length; i++)
            {
                var key = NumbersAndRevisions.ConKeys[i];
                var card = new StackPanel();
                card.Children.Add(new TextBlock { Text = "first construction issue", FontSize = 9.5, Foreground = Hn.Br(this, "HnInk2") });
                // The "letters" card previews the sample's next letter, or "A" when it has none;
                // every other key previews "00".
                card.Children.Add(MiniCorner(num2, key == "letters" ? Print(LetterStateOf(live).Next.Length > 0 ? LetterStateOf(live).Next : "A") : "00", false, true));
                // A card is on when "is the stored value letters" matches "is this key letters",
                // so a stored value other than "letters" marks each card whose key isn't
                // "letters".
                var on = (_ctx.Nm.IssueFirstCon == "letters") == (key == "letters");
                cons.Add(Choice(NumbersAndRevisions.ConWords[i] == "Carry On the Letters" ? "Carry On" : NumbersAndRevisions.ConWords[i], card, on,
                    (nm, kp) => nm.IssueFirstCon = key, "construction", NumbersAndRevisions.ConSheets(key)));
            }
            var bodyB = new StackPanel();
            bodyB.Children.Add(Row(2, cons.ToArray()));
            bodyB.Children.Add(Line("Reaches all " + _set.Count + " at the first construction issue", "HnInk3", 11));
            Section(sp, "The First Construction Issue", "construction", bodyB);
        }

        // The issue's name: the floor's three ready names, and what one's own is
        // built by, put together under it so the two read as one.
        private void NamesTab(StackPanel sp)
        {
            // ready is the index of the current pattern among the ready picks; a negative value
            // means a custom pattern is in use.
            var own = RulesNow();
            var ready = IssueNamePicks.ReadyOf(_ctx.Nm.IssuePattern);
            var cards = new List<UIElement>();
            // At most three cards are made, fewer if Ready is shorter.
            for (int i = 0; i < IssueNamePicks.Ready.Length && i < 3; i++)
            {
                // k is copied because a for loop's variable is shared across iterations; without
                // the copy every click handler would see the final i.
                var k = i;
                // Each card's title is the name built from the current rules with only the pattern
                // swapped for the pick's.
                var r = WithPattern(own, IssueNamePicks.Ready[k][1]);
                var word = new TextBlock
                {
                    Text = Facts(r).Name, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                    Foreground = Brushes.White, MaxWidth = 130
                };
                cards.Add(Choice(NumbersAndRevisions.NameCards[k], word, ready == k,
                    (nm, kp) => nm.IssuePattern = IssueNamePicks.StoreFor(k), "name",
                    "Hovering " + NumbersAndRevisions.NameCards[k] + ": the PDF's name."));
            }
            var body = new StackPanel();
            body.Children.Add(Row(3, cards.ToArray()));
            var line = new DockPanel { LastChildFill = true };
            // With a custom pattern, the button is drawn as primary and the custom name it
            // produces is shown beside it.
            var btn = ready < 0 ? Hn.Primary(this, "Make My Own…", OpenOwn) : Hn.BtnSmall(this, "Make My Own…", OpenOwn);
            DockPanel.SetDock(btn, Dock.Left); line.Children.Add(btn);
            if (ready < 0) line.Children.Add(new TextBlock { Text = "  " + Facts(own).Name, VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis });
            body.Children.Add(line);
            Section(sp, "The Issue's Name", "called", body);
        }
    }
}
