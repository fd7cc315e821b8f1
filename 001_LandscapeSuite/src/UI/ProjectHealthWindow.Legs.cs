/*
 * Builds the per-leg parts of the project health window: each leg's item rows and detail table,
 * the style strip with its picture tiles, the before-and-after symbol pictures, and the buttons
 * that act on a leg. Every button is made through Act with a door string of the form
 * prefix:key|path, and LegActs picks which doors a leg gets from whether its drawing is open and
 * from the problem's Kind and Family. SetBatch is the one method that changes window state: it
 * stores the readers' state in _batch and greys or restores the Recheck button and every group
 * button to match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public partial class ProjectHealthWindow : Window
    {
        /// <summary>Records the drawings' readers' state AND shows it: the Recheck button greys and
        /// carries the reason (a greyed button with no reason reads as broken), and the group
        /// buttons grey with the same line.</summary>
        internal void SetBatch(string state)
        {
            // The state is stored before any control is touched, so _batch is set even if updating
            // the buttons throws and the catch below swallows the exception.
            _batch = state;
            try
            {
                // A null or empty state means nothing is running; any other text both disables the
                // buttons and becomes their tooltip.
                bool shown = !string.IsNullOrEmpty(state);
                RecheckBtn.IsEnabled = !shown;
                RecheckBtn.ToolTip = shown
                    ? (object)state
                    : "Reads every drawing up to date (the open ones live, a closed one from its file when it changed), then runs every check. "
                      + "Shift + Read All Drawings Again reads every one from its file, changed or not.";
                // WPF hides tooltips on disabled controls by default; this lets the reason appear
                // while the button is greyed.
                ToolTipService.SetShowOnDisabled(RecheckBtn, true);
                foreach (var b in _groupActs)
                    if (b != null)
                    {
                        if (shown)
                        {
                            // While greyed, a group button's own tooltip is parked in its Tag so
                            // that clearing the state can put it back; a Tag holding any
                            // non-string object is left alone.
                            if (b.Tag == null || b.Tag is string) b.Tag = b.ToolTip;
                            b.IsEnabled = false;
                            b.ToolTip = state;
                            ToolTipService.SetShowOnDisabled(b, true);
                        }
                        else if (!b.IsEnabled)
                        {
                            // Only buttons that are currently greyed are re-enabled, and the
                            // parked tooltip comes back only when the Tag holds a string.
                            b.IsEnabled = true;
                            if (b.Tag is string old) { b.ToolTip = old; b.Tag = null; }
                        }
                    }
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectHealthWindow.SetBatch", ex); }
        }

        // A leg's items: a name, a value and a side note per row.
        private Grid LegItems(DeltaLeg leg)
        {
            // Three auto-width columns: the item's name, its value in Consolas, and its side note
            // aligned right.
            var g = new Grid { Margin = new Thickness(0, 4, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
            for (int i = 0; i < 3; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            int r = 0;
            foreach (var it in leg.Items)
            {
                // Null items and items with fewer than three entries are skipped without taking a
                // row, so r counts only the rows actually drawn.
                if (it == null || it.Length < 3) continue;
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var k = new TextBlock { Text = it[0], FontSize = 11.5, Foreground = Br(Ink2Hex), Margin = new Thickness(0, 1, 18, 1) };
                var v = new TextBlock { Text = it[1], FontSize = 11.5, FontFamily = new FontFamily("Consolas"), Foreground = Br(InkHex), Margin = new Thickness(0, 1, 18, 1) };
                var s = new TextBlock { Text = it[2], FontSize = 11.5, FontFamily = new FontFamily("Consolas"), Foreground = Br(Ink3Hex), Margin = new Thickness(0, 1, 0, 1), HorizontalAlignment = HorizontalAlignment.Right };
                Grid.SetRow(k, r); Grid.SetRow(v, r); Grid.SetRow(s, r);
                Grid.SetColumn(k, 0); Grid.SetColumn(v, 1); Grid.SetColumn(s, 2);
                // r advances only after a row is filled, keeping each TextBlock on the grid row it
                // was just given.
                g.Children.Add(k); g.Children.Add(v); g.Children.Add(s); r++;
            }
            return g;
        }

        /// <summary>
        /// Upper-cases only the first character; null or empty input gives an empty string.
        /// </summary>
        private static string Cap(string s) => (!string.IsNullOrEmpty(s)) ? (char.ToUpperInvariant(s[0]) + s.Substring(1)) : "";

        /// <summary>
        /// Wrapped paragraph capped at 620 wide, with line height five points above the font size
        /// (11.5 gives 16.5).
        /// </summary>
        private TextBlock Para(string text, string ink, double size) => new TextBlock {
            Text = text, FontSize = size, LineHeight = size + 5, Foreground = Br(ink),
            TextWrapping = TextWrapping.Wrap, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 4, 0, 4)
        };

        private Grid DetailTable(List<string[]> detail)
        {
            // Four columns: the key, the drawn value, an arrow, and the value it should be.
            var g = new Grid { Margin = new Thickness(0, 6, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
            for (int i = 0; i < 4; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            int r = 0;
            foreach (var d in detail)
            {
                // Null or empty rows are skipped; every other row takes a fixed 19-point height.
                if (d == null || d.Length == 0) continue;
                g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(19) });
                var key = Cell(d[0] ?? "", 0, Ink3Hex, false); key.Margin = new Thickness(0, 0, 16, 0);
                Grid.SetRow(key, r); g.Children.Add(key);
                // Rows with three or more entries read key, drawn → target; any entries past the
                // third are ignored.
                if (d.Length >= 3)
                {
                    var drawn = Cell(d[1] ?? "", 1, Ink2Hex, true); drawn.Margin = new Thickness(0, 0, 8, 0);
                    var arrow = Cell("→", 2, InkOffHex, true); arrow.Margin = new Thickness(0, 0, 8, 0);
                    var tby = Cell(d[2] ?? "", 3, InkHex, true);
                    Grid.SetRow(drawn, r); Grid.SetRow(arrow, r); Grid.SetRow(tby, r);
                    g.Children.Add(drawn); g.Children.Add(arrow); g.Children.Add(tby);
                }
                else if (d.Length == 2)
                {
                    // A two-entry row has a single value, spanned across the three value columns
                    // so it is not squeezed into the drawn column; a one-entry row shows only its
                    // key.
                    var v = Cell(d[1] ?? "", 1, InkHex, true); Grid.SetRow(v, r); Grid.SetColumnSpan(v, 3); g.Children.Add(v);
                }
                r++;
            }
            return g;
        }

        private TextBlock Cell(string text, int col, string ink, bool mono)
        {
            // Every cell is vertically centred so mono and proportional text line up within the
            // fixed-height row.
            var t = new TextBlock { Text = text, FontSize = 11.5, Foreground = Br(ink), VerticalAlignment = VerticalAlignment.Center };
            if (mono) t.FontFamily = new FontFamily("Consolas");
            Grid.SetColumn(t, col); return t;
        }

        // One leg's action bar: an open drawing gets Show and its fixes, a closed one gets the
        // Open & ... doors.
        private void LegActs(StackPanel acts, Problem p, DeltaLeg leg, List<string> keys)
        {
            // The default tooltip for a fix when neither the leg nor the problem supplies its own.
            const string oneUndo = "One undo. Nothing is saved.";
            // An empty Why becomes null, so a disabled button whose leg gives no reason has no
            // tooltip at all.
            string why = string.IsNullOrEmpty(leg.Why) ? null : leg.Why;
            // A closed drawing gets only Open & ... buttons; each of the three branches below
            // returns, so none of the open-drawing buttons are added for it.
            if (!leg.IsOpen)
            {
                // Two doors chained in one string: open the leg's drawing, then show the problem
                // in it, e.g. key k1 and path P give dopenthen:P|dshow:k1|P.
                acts.Children.Add(Big("Open & Show", "dopenthen:" + leg.Path + "|dshow:" + p.Key + "|" + leg.Path, keys, false, true, OpenShowTip));
                // When UnitTwoAnswers holds, the closed leg gets two unit answers, the first
                // routed through OpenFixDoor and the second through HealthPlan.OpenThen with a
                // dfix2 door, and nothing else.
                if (UnitTwoAnswers(p))
                {
                    acts.Children.Add(Big(HealthPlan.OpenWord(p.FixWord), OpenFixDoor(p, leg), keys, false, true,
                        "Opens it, writes the project's unit as its label and re-measures its tags; no geometry moves."));
                    acts.Children.Add(Big(HealthPlan.OpenWord(p.Fix2Word), HealthPlan.OpenThen(leg.Path, "dfix2:" + p.Key + "|" + leg.Path), keys, false, true,
                        p.Fix2Tip ?? "Says what the drawing's size means read both ways and lights it. Nothing is rescaled."));
                    return;
                }
                if (p.Kind == "unread")
                {
                    // An unread problem first gets the bring-it-in button, whose word, door,
                    // enabled state and tip all come from BringItInAct; a null door becomes empty.
                    var bring = BringItInAct(p);
                    acts.Children.Add(Big(bring.Word, bring.Door ?? "", keys, false, bring.Enabled, bring.Tip));
                    acts.Children.Add(Big(HealthPlan.OpenWord(p.FixWord ?? "Name It"), OpenFixDoor(p, leg), keys, false, leg.CanOpenFix,
                        leg.CanOpenFix ? "Opens it, then the one Change Item window on them; they keep their places, one Ctrl+Z." : why));
                    return;
                }
                // The general closed case: one Open & Fix, worded Open & Assign for assignname,
                // enabled only when the leg can be fixed from closed.
                acts.Children.Add(Big(p.Kind == "assignname" ? "Open & Assign" : "Open & Fix", OpenFixDoor(p, leg), keys, false, leg.CanOpenFix,
                    leg.CanOpenFix ? "Opens it, fixes it, and leaves it open for you to look and save." : why));
                return;
            }

            // From here the drawing is open: Show is built once and placed either last (lay) or
            // first (every other kind).
            var show = LineAct("Show", "dshow:" + p.Key + "|" + leg.Path, keys, false, leg.CanShow, leg.CanShow ? ShowTip : why);
            // Tips fall back in order: the leg's consequence or the problem's Fix2Tip, then the
            // one-undo line; a leg that cannot be fixed shows its Why instead.
            string fixTip = leg.CanFix ? (leg.Consequence ?? oneUndo) : why;
            string fix2Tip = leg.CanFix ? (p.Fix2Tip ?? oneUndo) : why;
            string fix2Door = "dfix2:" + p.Key + "|" + leg.Path;

            // A lay problem gets an optional re-lay button, then keep and re-lay-and-edit, and
            // ends with Show; it returns so the general Fix2 step below does not add a second
            // re-lay button.
            if (p.Kind == "lay")
            {
                if (!string.IsNullOrEmpty(p.ReLayWord))
                    acts.Children.Add(Big(p.ReLayWord, "drelay:" + p.Key + "|" + leg.Path, keys, false, leg.CanFix,
                        leg.CanFix ? (p.ReLayTip ?? oneUndo) : why));
                acts.Children.Add(Big(p.FixWord ?? "Keep As Edited", FixDoor(p, leg), keys, false, leg.CanFix, fixTip));
                acts.Children.Add(Big(p.Fix2Word ?? "Re-Lay & Edit", fix2Door, keys, false, leg.CanFix, fix2Tip));
                acts.Children.Add(show);
                return;
            }

            acts.Children.Add(show);
            // notlisted gets Project Items, always enabled, and a Change To… button that uses the
            // ordinary fix door.
            if (p.Kind == "notlisted")
            {
                acts.Children.Add(Big("Project Items", "ditems:" + p.Key + "|" + leg.Path, keys, false, true,
                    "Opens Project Items — add it there from the Library; this row clears by itself."));
                acts.Children.Add(Big("Change To…", FixDoor(p, leg), keys, false, leg.CanFix,
                    "Replace the placed things with an item already on the project."));
            }
            else if (p.Kind == "unread")
            {
                var bring = BringItInAct(p);
                acts.Children.Add(Big(bring.Word, bring.Door ?? "", keys, false, bring.Enabled, bring.Tip));
                acts.Children.Add(Big(p.FixWord ?? "Name It", FixDoor(p, leg), keys, false, leg.CanFix, fixTip));
            }
            else if (p.Sev != Severity.Know || leg.CanFix)
            {
                // The unread family labels its fix Name It by default; every other family falls
                // back to Fix.
                string word = p.Family == "unread" ? (p.FixWord ?? "Name It") : (p.FixWord ?? "Fix");
                acts.Children.Add(Big(word, FixDoor(p, leg), keys, false, leg.CanFix, fixTip));
            }
            // A second fix is added whenever the problem names one, except for unread, which
            // already has its two buttons.
            if (!string.IsNullOrEmpty(p.Fix2Word) && p.Kind != "unread")
                acts.Children.Add(Big(p.Fix2Word, fix2Door, keys, false, leg.CanFix, fix2Tip));
        }

        // One leg's action bar — shared between the mark card and the drawing page, so the drawing
        // page can offer Show per leg without reimplementing doors.
        internal StackPanel LegActsPanel(Problem p, DeltaLeg leg)
        {
            // Laid out horizontally, so the buttons sit in one row as on the mark card.
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            // The keys list holds only this problem's key, so the door acts on this problem alone.
            LegActs(panel, p, leg, new List<string> { p.Key });
            return panel;
        }

        private static string FixDoor(Problem p, DeltaLeg leg)
        {
            // The unit family's door carries only the path, no problem key; unread uses dname;
            // everything else uses dfix, e.g. key k1 and path P give dfix:k1|P.
            if (p.Family == "unit") return "dunit:" + leg.Path;
            if (p.Family == "unread") return "dname:" + p.Key + "|" + leg.Path;
            return "dfix:" + p.Key + "|" + leg.Path;
        }

        private static string OpenFixDoor(Problem p, DeltaLeg leg)
        {
            // Outside the unit family this returns dopen, which opens the drawing and then fixes
            // it.
            if (p.Family == "unit") return "dunit:" + leg.Path;
            return "dopen:" + p.Key + "|" + leg.Path;
        }

        // The project's decided style, then every style the drawing wears, each as a tile.
        private WrapPanel Strip(Problem p)
        {
            var strip = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 6) };
            // agree sums the counts of the drawn tiles that agree; e.g. agreeing tiles with counts
            // 3 and 2 label the project tile "the project's · 5 agree".
            int agree = 0;
            if (p.Drawn != null)
                foreach (var t in p.Drawn)
                    if (t != null && t.Agrees) agree += t.Count;
            // When no drawn tile agrees, the decided tile's own Count is shown instead; if that is
            // also zero the label drops the count part.
            if (agree == 0 && p.Decided != null) agree = p.Decided.Count;
            if (p.Decided != null)
                strip.Children.Add(Tile(p.Decided, "the project's" + (agree > 0 ? " · " + agree + " agree" : ""), true));
            else
                strip.Children.Add(EmptyTile());
            strip.Children.Add(new TextBlock { Text = "drawn as", FontSize = 10.5, Foreground = Br(Ink3Hex),
                                               Margin = new Thickness(0, 26, 10, 0), VerticalAlignment = VerticalAlignment.Top });
            // differ counts the disagreeing tiles, not their uses; it must be known before the
            // loop below so Use This can depend on it.
            int differ = 0;
            if (p.Drawn != null)
                foreach (var t in p.Drawn)
                    if (t != null && !t.Agrees) differ++;
            if (p.Drawn != null)
                foreach (var t in p.Drawn)
                {
                    if (t == null) continue;
                    strip.Children.Add(Tile(t, "×" + t.Count, t.Agrees));
                    // Use This appears only for the style family, on a disagreeing tile whose
                    // style is known, and only when at least two tiles disagree; with one
                    // differing tile no Use This is added.
                    if (p.Family == "style" && !t.Agrees && !t.NotKnown && differ > 1)
                        strip.Children.Add(UseThis(p, t));
                }
            return strip;
        }

        // One drawn style as a tile with what it looks like (its Picture).
        private StackPanel Tile(DeltaTile t, string sub, bool green)
        {
            // The column is a little wider than the 84-point box so the label below has room.
            var col = new StackPanel { MinWidth = 86, Margin = new Thickness(0, 0, 12, 0) };
            var box = new Border { Width = 84, Height = 62, HorizontalAlignment = HorizontalAlignment.Center, Background = Br("#1D1D1D") };
            // An agreeing or decided tile gets a 2-point green border; any other tile gets a
            // 1-point grey one.
            box.BorderBrush = green ? Br(OkHex) : Br("#4E4E4E");
            box.BorderThickness = new Thickness(green ? 2 : 1);
            box.CornerRadius = new CornerRadius(2);
            // Tooltip is label · note when there is a note, otherwise the label or, failing that,
            // the style name.
            box.ToolTip = !string.IsNullOrEmpty(t.Note) ? t.Label + " · " + t.Note : (t.Label ?? t.Style);
            box.Cursor = Cursors.Arrow;
            ImageSource src = null;
            // The file is checked first, and any failure while loading is passed to Fault.Note, so
            // a missing or unreadable picture falls back to the no picture text instead of
            // breaking the strip.
            try { if (!string.IsNullOrEmpty(t.Picture) && File.Exists(t.Picture)) src = ImageCache.Get(t.Picture, 160); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectHealthWindow — a tile's picture", ex); }
            if (src != null)
            {
                var img = new Image { Source = src, Stretch = Stretch.Uniform, Margin = new Thickness(2) };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                box.Child = img;
                // The larger preview on hover is attached only when a picture actually loaded.
                ThumbPeek.Attach(box, t.Picture, t.Label ?? t.Style, sub);
            }
            else
                box.Child = new TextBlock { Text = "no picture", FontSize = 9.5, Foreground = Br(InkOffHex), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(box);
            // The label is trimmed with an ellipsis at 120 wide; the full style name stays in its
            // tooltip.
            col.Children.Add(new TextBlock { Text = !string.IsNullOrEmpty(t.Label) ? t.Label : (t.Style ?? ""), FontFamily = new FontFamily("Consolas"), FontSize = 10.5, Foreground = green ? Br("#BFE6C9") : Br(InkHex),
                                             HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0), MaxWidth = 120, TextTrimming = TextTrimming.CharacterEllipsis,
                                             ToolTip = t.Style });
            if (!string.IsNullOrEmpty(t.Note))
                col.Children.Add(new TextBlock { Text = t.Note, FontFamily = new FontFamily("Consolas"), FontSize = 10, Foreground = Br(Ink2Hex),
                                                 HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 150, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            // sub carries the count or the project's agree line; null shows as an empty line so
            // tiles keep the same height.
            col.Children.Add(new TextBlock { Text = sub ?? "", FontSize = 9.5, Foreground = Br(Ink3Hex), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 0) });
            return col;
        }

        // A row pictures a symbol change when it has both what it was and what it is now.
        internal static bool HasSwap(Problem p) => p != null && p.WasTile != null && p.NowTile != null;

        // Each picture carries its own label, under it — named for what it IS.
        private FrameworkElement SwapPictures(Problem p, double size, bool named) =>
            new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Children = {
                SwapOne(p.WasTile, size, named, false),
                new TextBlock { Text = "→", FontSize = named ? 16 : 11, Foreground = Br(Ink3Hex),
                                VerticalAlignment = named ? VerticalAlignment.Top : VerticalAlignment.Center,
                                Margin = named ? new Thickness(6, size / 2 - 11, 6, 0) : new Thickness(3, 0, 3, 0) },
                SwapOne(p.NowTile, size, named, true) } };

        private FrameworkElement SwapOne(DeltaTile t, double size, bool named, bool now)
        {
            FrameworkElement box;
            ImageSource src = null;
            try
            {
                // Pictures above 40 points ask ImageCache for 160, smaller ones for 96.
                if (!string.IsNullOrEmpty(t.Picture) && File.Exists(t.Picture))
                    src = ImageCache.Get(t.Picture, size > 40 ? 160 : 96);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectHealthWindow — a symbol picture", ex); }
            if (src != null)
            {
                var img = new Image { Source = src, Stretch = Stretch.Uniform, Margin = new Thickness(1) };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                var frame = new Border { Width = size, Height = size, Background = Br("#1D1D1D"),
                    BorderBrush = now ? Br(OkHex) : Br("#4E4E4E"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), Child = img };
                ThumbPeek.Attach(frame, t.Picture, t.Label, t.Note);
                box = frame;
            }
            else
            {
                // No picture on record: a dashed hollow sits where the picture would be.
                box = new Grid { Width = size, Height = size, ToolTip = t.Label + (string.IsNullOrEmpty(t.Note) ? "" : " · " + t.Note),
                    Children = { new Rectangle { Stroke = Br(Ink3Hex), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 }, Fill = Br("#1D1D1D") },
                        new TextBlock { Text = size >= 40 ? (now ? "no picture" : "the old look") : "?", FontSize = size >= 40 ? 9.5 : 10,
                            Foreground = Br(InkOffHex), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2) } } };
            }
            // Unnamed pictures are returned bare; a hollow without a tooltip falls back to the
            // label.
            if (!named) { if (box.ToolTip == null && src == null) box.ToolTip = t.Label; return box; }
            // The column is at least 150 wide, or size + 60 when that is wider, so the wrapped
            // label is not narrower than its picture.
            var col = new StackPanel { MaxWidth = Math.Max(size + 60, 150) };
            box.HorizontalAlignment = HorizontalAlignment.Center;
            col.Children.Add(box);
            col.Children.Add(new TextBlock { Text = t.Label ?? "", FontSize = 11, Foreground = now ? Br("#BFE6C9") : Br(InkHex),
                HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0) });
            return col;
        }

        // The hollow tile shown when the project has decided nothing.
        private StackPanel EmptyTile()
        {
            // Same 86-wide column and 84 by 62 box as Tile, so the empty tile lines up with the
            // drawn tiles beside it.
            var col = new StackPanel { MinWidth = 86, Margin = new Thickness(0, 0, 12, 0) };
            var box = new Grid { Width = 84, Height = 62, HorizontalAlignment = HorizontalAlignment.Center };
            // A dashed outline, matching the hollow drawn for a missing picture.
            box.Children.Add(new Rectangle { Stroke = Br(Ink3Hex), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 }, Fill = Br("#1D1D1D") });
            box.Children.Add(new TextBlock { Text = "—", FontSize = 14, Foreground = Br(InkOffHex), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            col.Children.Add(box);
            col.Children.Add(new TextBlock { Text = "—", FontFamily = new FontFamily("Consolas"), FontSize = 10.5, Foreground = Br(InkHex), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
            col.Children.Add(new TextBlock { Text = "Nothing Decided", FontSize = 9.5, Foreground = Br(Ink3Hex), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 0) });
            return col;
        }

        // The second button: a different sight, same fix. The label says which it makes the project
        // draw with — the drawn tile IS the mark, so the words carry the consequence.
        private Button UseThis(Problem p, DeltaTile t)
        {
            // The door joins the problem key with the tile's style name, e.g. key k1 and style S
            // give duse:k1|S.
            var b = Act("Use This", "duse:" + p.Key + "|" + t.Style, new List<string> { p.Key }, false, true,
                        "This changes the project's decision, not the drawing: " + (t.Label ?? t.Style)
                        + " becomes what this project draws with — the library is untouched. It asks first.");
            // The negative left margin pulls the button toward the tile before it.
            b.Margin = new Thickness(-6, 22, 12, 0); // level with the "drawn as" label's own line
            b.VerticalAlignment = VerticalAlignment.Top;
            return b;
        }

        // Why a row cannot be left.
        private static string Refusal(Problem p) => p.CouldNotRun
            ? "A check that failed cannot be left — a broken check must never read as a clean project."
            : "This one stops an issue going out, so it cannot be left.";

        // A door's go-word as a button label: the arrow dropped, in Title Case.
        private static string Label(string go)
        {
            // Strips every ▸ and trims, so "▸ open the drawing" becomes "open the drawing" and
            // then "Open the Drawing".
            string t = (go ?? "").Replace("▸", "").Trim();
            // A null, empty or arrow-only go-word gives Open.
            if (t.Length == 0) return "Open";
            // Title case — not Cap: Cap upcases only the first word.
            string[] w = t.Split(' ');
            for (int i = 0; i < w.Length; i++)
            {
                string s = w[i];
                if (s.Length == 0) continue;
                // The first word is always capitalised, even when it is a minor word; later minor
                // words stay as written.
                bool minor = i > 0 && (s == "the" || s == "a" || s == "an" || s == "of" || s == "to" || s == "on" || s == "in" || s == "and");
                // Only the first letter is raised; the rest of each word is left as it was, and
                // empty pieces from double spaces are kept so the join gives back the same
                // spacing.
                if (!minor) w[i] = char.ToUpperInvariant(s[0]) + s.Substring(1);
            }
            return string.Join(" ", w);
        }

        // A big button: taller and wider than a row's own.
        private Button Big(string text, string door, List<string> keys, bool primary, bool enabled, string tip)
        {
            // The primary argument is passed to Act as false.
            var b = Act(text, door, keys, false, enabled, tip);
            // Fixed 28-point height and 12-point font, with an 8-point gap to the next button in
            // the bar.
            b.Height = 28; b.FontSize = 12; b.Padding = new Thickness(14, 0, 14, 0); b.Margin = new Thickness(0, 0, 8, 0);
            return b;
        }

        // A row's own buttons — the size of its text.
        private Button LineAct(string text, string door, List<string> keys, bool primary, bool enabled, string tip)
        {
            var b = Act(text, door, keys, primary, enabled, tip);
            // Height follows LineH so the button matches the height of its row's text.
            b.Height = LineH; b.FontSize = 10.5; b.Padding = new Thickness(8, 0, 8, 0);
            return b;
        }
    }
}
