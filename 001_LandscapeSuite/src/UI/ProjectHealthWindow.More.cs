using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Button = System.Windows.Controls.Button;

namespace LandscapeSuite.UI
{
    public partial class ProjectHealthWindow : Window
    {
        // A problem's More menu: the row's other answers, each with its line,
        // then Keep as a Comment where that is offered.
        private Button MoreButton(HealthRow r, List<RowAct> list, List<int> more, bool comment)
        {
            // Falls back to the plain button style when the small one is not among the resources,
            // and to no style when neither is.
            var b = new Button { Content = "More ▾", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Br(Ink2Hex), ToolTip = "The row's other answers, each with what it does.", Style = (TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn")) as Style };
            b.Height = RowH;
            b.FontSize = 11.5;
            b.Padding = new Thickness(8, 0, 8, 0);
            // The click is marked handled so it does not also reach the row beneath and trigger
            // that row's own press.
            b.Click += delegate(object s, RoutedEventArgs e)
            {
                e.Handled = true;
                Safe("more", () =>
                {
                    var dd = new System.Windows.Controls.ContextMenu();
                    // Each act wears the same short line its chip shows; a disabled
                    // one still tells why in its tip.
                    foreach (var i in more)
                    {
                        var a = list[i];
                        var mi = new MenuItem { Header = MoreHeader(a.Word, HealthRowFold.Line(a.Line, a.Tip, a.Look)), IsEnabled = a.Enabled };
                        if (!a.Enabled && !string.IsNullOrEmpty(a.Tip))
                        {
                            mi.ToolTip = HealthRowFold.Plain(a.Tip);
                            // A disabled menu item shows no tip by default; this lets the reason
                            // it is disabled still appear on hover.
                            System.Windows.Controls.ToolTipService.SetShowOnDisabled(mi, true);
                        }
                        // Copies the loop variable so each menu item's handler presses its own act
                        // rather than whichever one the loop reached last.
                        var work = a;
                        // Tag is set just before the press so the press reads this act's info from
                        // the button rather than from an earlier act's.
                        DropMenu.On(dd, mi, () => { b.Tag = Info(r, work); Press(b, work.Door, new List<string> { r.P.Key }); });
                        dd.Items.Add(mi);
                    }
                    if (comment)
                    {
                        var kc = new MenuItem { Header = MoreHeader("Keep as a Comment…", "write it as a comment; the comment holds the row") };
                        // Keep as a Comment reuses the standalone button's click, so the menu and
                        // the row build the comment card one way.
                        DropMenu.On(dd, kc, () => KeepIt(r).RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
                        dd.Items.Add(kc);
                    }
                    // Keeps the open menu reachable after the handler returns.
                    _lastMore = dd;
                    DropMenu.Open(dd, b, this);
                });
            };
            return b;
        }
        // A row of the More menu: the word in full, one line beneath it.
        private UIElement MoreHeader(string word, string line)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };
            sp.Children.Add(new TextBlock { Text = word, FontSize = 12, Foreground = Br(InkHex) });
            if (!string.IsNullOrEmpty(line))
                sp.Children.Add(new TextBlock { Text = line, FontSize = 10.5, Foreground = Br(Ink3Hex), Margin = new Thickness(0, 1, 0, 0) });
            return sp;
        }

        // The key cell: the drawing's sheet, or a dash for the project's own data;
        // its tip says whether the drawing is open or how old its reading is.
        private Border KeyCell(HealthRow r)
        {
            // An empty path marks the project's own data, not a drawing; the cell shows a dash and
            // no open state or age.
            bool own = string.IsNullOrEmpty(r.Path);
            var b = new Border { Background = Br("#2B2B2B"), BorderBrush = Br("#2E2E2E"), BorderThickness = new Thickness(0, 0, 1, 0) };
            b.Child = new TextBlock
            {
                Text = own ? "—" : HealthPlan.Sheet(r.Path),
                FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11,
                FontWeight = FontWeights.SemiBold, Foreground = Br(own ? Ink3Hex : InkHex),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            b.ToolTip = own ? "The project's own data — no drawing touched"
                      : r.Path + (IsOpen(r.Path) ? " · open" : " · " + AgeOf(r.Path));
            Grid.SetColumn(b, 0);
            return b;
        }

        // A picture slot: the swap pair when the problem has one; otherwise the
        // first picture found among the decided tile, the item's own picture and
        // the drawn tiles; else the drawing category's coloured mark.
        private FrameworkElement Picture(HealthRow r, double size)
        {
            var p = r.P;
            // A swap pair takes the whole slot; the larger form is used from 60 units up.
            if (HasSwap(p))
                return SwapPictures(p, size, size >= 60);
            string picture = null, onPick = null;
            // The decided tile wins over the other sources; its label, or else its style, becomes
            // the hover caption.
            if (p.Decided != null && Exists(p.Decided.Picture)) { picture = p.Decided.Picture; onPick = p.Decided.Label ?? p.Decided.Style; }
            // The item lookup is an outside callback; a throw is noted and the search moves on to
            // the drawn tiles rather than losing the row.
            if (picture == null && !string.IsNullOrEmpty(p.ItemId) && PictureOf != null)
                try { var iq = PictureOf(p.ItemId); if (Exists(iq)) { picture = iq; } }
                catch (Exception ex) { Fault.Note("ProjectHealthWindow — an item's picture", ex); }
            if (picture == null && p.Drawn != null)
                foreach (var t in p.Drawn)
                    if (t != null && Exists(t.Picture)) { picture = t.Picture; onPick = t.Label ?? t.Style; break; }
            var frame = new Border { Width = size, Height = size, Background = Br("#1D1D1D"), BorderBrush = Br("#4E4E4E"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center };
            if (picture != null)
            {
                try
                {
                    var src = global::LandscapeSuite.Core.ImageCache.Get(picture, 96);
                    // A null image falls through to the category mark or placeholder below, as a
                    // failed load does.
                    if (src != null)
                    {
                        var img = new Image { Source = src, Stretch = Stretch.Uniform, Margin = new Thickness(1) };
                        System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                        frame.Child = img;
                        // Hover: the picture at full size beside the cursor
                        ThumbPeek.Attach(frame, picture, onPick ?? HealthPlan.Sentence(p, r.Path), HealthPlan.Sheet(r.Path));
                        return frame;
                    }
                }
                catch (Exception ex) { Fault.Note("ProjectHealthWindow — a row's picture", ex); }
            }
            // The drawing's own category mark, in the category's colour.
            if (!string.IsNullOrEmpty(r.Path) && string.IsNullOrEmpty(p.ItemId))
            {
                var cat = SafeCat(r.Path);
                if (cat != null)
                {
                    // The category is read as a pair: its colour first, then its name.
                    frame.Background = Br(cat[0]);
                    frame.BorderBrush = Br("#212121");
                    frame.ToolTip = cat[1];
                    frame.Child = new TextBlock { Text = Initials(cat[1]), FontSize = 9.5, FontWeight = FontWeights.SemiBold, Foreground = Br("#1A1A1A"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                    return frame;
                }
                // A drawing whose own name matches no drawing category.
                frame.Child = new TextBlock { Text = "▤", FontSize = 12, Foreground = Br(Ink3Hex), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                frame.ToolTip = "This drawing's name matches no drawing category";
                return frame;
            }
            // Reached with no path (the project's own data) or with an item that has no picture.
            frame.Child = new TextBlock { Text = string.IsNullOrEmpty(r.Path) ? "≡" : "?", FontSize = 12, Foreground = Br(Ink3Hex), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            frame.ToolTip = string.IsNullOrEmpty(r.Path) ? "The project's own data" : "No picture";
            return frame;
        }

        // The category mark's caption: the initials of its first two words, or
        // the first two letters of a single word.
        private static string Initials(string name)
        {
            var parts = (name ?? "").Split(new[] { ' ', '/', '-' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty or separator-only name gives an empty caption.
            if (parts.Length == 0) return "";
            // A single word keeps its own case; two words are uppercased. "Soft landscape" gives
            // "SL", "Trees" gives "Tr".
            if (parts.Length == 1) return parts[0].Length <= 2 ? parts[0] : parts[0].Substring(0, 2);
            return (parts[0].Substring(0, 1) + parts[1].Substring(0, 1)).ToUpperInvariant();
        }
        // A file check that never throws.
        private static bool Exists(string path)
        {
            // A malformed path makes File.Exists return false or throw; both count as missing.
            try { return !string.IsNullOrEmpty(path) && System.IO.File.Exists(path); } catch { return false; }
        }

        // One sub-line under the headline. A problem's own SubLine wins;
        // otherwise the reading's age, then why the leg cannot be fixed, the two
        // answers, the main action's line or the consequence, then whether the
        // row can be left and whether it was read from the last save.
        private string SubLine(HealthRow r)
        {
            var p = r.P;
            // A problem's own sub-line replaces everything below, including the age and silence
            // notes.
            if (p != null && !string.IsNullOrEmpty(p.SubLine)) return p.SubLine;
            var bits = new List<string>();
            if (!string.IsNullOrEmpty(r.Path) && !IsOpen(r.Path))
                bits.Add(HealthPlan.AgeWords((r.Leg != null && r.Leg.AsOf != default(DateTime)) ? r.Leg.AsOf : AsOfOn(r.Path, _rows), DateTime.Now));
            var lg = r.Leg;
            // Reached only when the leg's reason blocks the fix that applies to its state: fixing
            // in place when open, opening to fix when closed.
            if (lg != null && !string.IsNullOrEmpty(lg.Why) && (lg.IsOpen ? !lg.CanFix : !lg.CanOpenFix))
                bits.Add(lg.Why == "fix the unit first" ? "Waits for " + HealthPlan.Sheet(r.Path) + "'s unit (Set the Drawing's Unit, above)"
                                                        : HealthPlan.Cap(lg.Why.TrimEnd('.')));
            else if (TwoAnswers(r) is string two)
                bits.Add(two);
            else if (p.Kind == "notlisted")
                bits.Add("Add it in Project Items, or change them to an item the project has");
            else if (MainLine(p) is string ml)
                bits.Add(ml);
            else if (lg != null && !string.IsNullOrEmpty(lg.Consequence))
                bits.Add(HealthPlan.Cap(lg.Consequence.TrimEnd('.')));
            else if (!string.IsNullOrEmpty(p.Consequence))
                bits.Add(HealthPlan.Cap(p.Consequence.TrimEnd('.')));
            // Silence is only offered where it is allowed.
            if (!p.Muteable)
                bits.Add(p.CouldNotRun
                    ? "A check that could not run cannot be left — it must never read as clean"
                    : "It stops the issue, so it cannot be left");
            // An open drawing read from its last save is flagged, because its reading may differ
            // from what is on screen.
            if (!string.IsNullOrEmpty(r.Path) && IsOpen(r.Path) && ReadFromSave(r.Path))
                bits.Add("Read from its last save — the drawing was busy when Health looked");
            // Bits are joined with " · "; an empty list gives an empty line.
            return string.Join(" · ", bits.ToArray());
        }

        // The main action's word with its own line, when the main word is one of
        // the problem's named actions and that action has a line; null otherwise.
        internal static string MainLine(Problem p)
        {
            if (p == null || string.IsNullOrEmpty(p.MainWord)) return null;
            // The main word is matched against the re-lay word first, then the two fix words; an
            // unmatched word gives null.
            var line = p.MainWord == p.ReLayWord ? p.ReLayLine
                     : p.MainWord == p.FixWord ? p.FixLine
                     : p.MainWord == p.Fix2Word ? p.Fix2Line
                     : null;
            return string.IsNullOrEmpty(line) ? null : p.MainWord + " " + line;
        }

        // The two verdicts of a style row with one other side: Redraw changes
        // this drawing, Make Theirs changes the project's choice.
        private string TwoAnswers(HealthRow r)
        {
            var p = r.P;
            // Only style rows, not name assignments, with a leg and exactly one disagreeing drawn
            // tile of known state get the two-way explanation.
            if (p.Family != "style" || p.Kind == "assignname" || r.Leg == null || TheirsTile(r) == null) return null;
            return "Redraw changes the " + r.Count + " in " + HealthPlan.Sheet(r.Path) + " · Make Theirs changes the project's choice, then the other drawings differ";
        }
        // The one drawn tile that disagrees, and only when there is exactly one
        // and its state is known.
        private static DeltaTile TheirsTile(HealthRow r)
        {
            var p = r.P;
            if (p.Drawn == null) return null;
            DeltaTile other = null;
            foreach (var t in p.Drawn)
                if (t != null && !t.Agrees) { if (other != null) return null; other = t; }
            return other != null && !other.NotKnown ? other : null;
        }

        // A note row: words that could not be checked, with the row's look
        // actions and, unless a comment holds it, Leave It and Keep as a Comment.
        private Border NoteRow(HealthRow r, bool first)
        {
            var p = r.P;
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The key cell's own background is cleared so note rows stay flat.
            var key = KeyCell(r); key.Background = System.Windows.Media.Brushes.Transparent;
            g.Children.Add(key);
            var sentence = HealthPlan.Sentence(p, r.Path);
            var txt = new TextBlock { Text = r.Hold != null ? r.Hold.Sentence(sentence) : sentence, FontSize = 11, Foreground = Br(Ink3Hex), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 4, 10, 4) };
            if (!string.IsNullOrEmpty(p.Tip)) txt.ToolTip = p.Tip;
            Grid.SetColumn(txt, 1); g.Children.Add(txt);
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // A row held by a comment shows the comment's chip before its actions.
            if (r.Hold != null) actions.Children.Add(HoldChip(r.Hold));
            foreach (var a in RowActs(r))
            {
                if (r.Hold != null && (a.Look || !r.Hold.Acts)) continue;      // a held row keeps only its non-look acts, and only when the comment allows them
                // Acts that are not look acts appear only on problems that allow note actions.
                if (!a.Look && !p.NoteAct) continue;
                var act = Act(a.Word, a.Door, new List<string> { p.Key }, false, a.Enabled, a.Tip);
                // Note-row presses are tagged as look presses, whatever the act.
                act.Tag = new PressInfo { Id = r.Id, Word = a.Word, Sentence = HealthPlan.Sentence(p, r.Path), Path = r.Path, Look = true };
                actions.Children.Add(act);
            }
            if (r.Hold != null)
                actions.Children.Add(OpenHeld(r.Hold));
            else
            {
                // Leave It needs both silencing allowed and not barred by NoLeave.
                if (p.Muteable && !p.NoLeave) actions.Children.Add(LeaveIt(r));
                // Keep as a Comment appears only when the comment rules allow it and a handler is
                // attached.
                if (HealthComment.Offered(ManySeats.On, p.Muteable, p.NoLeave) && KeepAsComment != null)
                    actions.Children.Add(KeepIt(r));
            }
            Grid.SetColumn(actions, 2); g.Children.Add(actions);
            // The first row has no top rule so the list does not start with a double line.
            return new Border { MinHeight = 22, BorderBrush = Br("#2E2E2E"), BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0), Child = g };
        }

        // The comment's chip at a row's right, in the comment's colour.
        private Border HoldChip(HealthComment.Hold h)
        {
            // A done comment uses the back colour for its border and text; every other state uses
            // the comment colour.
            bool isBack = h.State == CommentState.Done;
            return new Border
            {
                Height = LineH, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(6, 0, 0, 0),
                CornerRadius = new CornerRadius(2), Background = Br("#2E2838"),
                BorderBrush = Br(isBack ? BackHex : CommentHex), BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = h.Tip,
                Child = new TextBlock { Text = h.Chip, FontSize = 11, Foreground = Br(isBack ? BackHex : CommentHex), VerticalAlignment = VerticalAlignment.Center }
            };
        }
        // Opens the comment that holds the row.
        private Button OpenHeld(HealthComment.Hold h)
        {
            var b = new Button { Content = h.Open, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Br(Ink2Hex), ToolTip = "Opens " + h.No + " in Comments: its words, its spot and what happened to it." };
            b.Style = (TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn")) as Style;
            b.Height = RowH;
            b.FontSize = 11.5;
            b.Padding = new Thickness(8, 0, 8, 0);
            // The number is captured now so the click opens the comment this button was built for.
            int no = h.Number;
            b.Click += delegate(object s, RoutedEventArgs e)
            {
                e.Handled = true;
                Safe("open the comment", () => { OpenComment?.Invoke(no); Foot(h.Open + ": Comments opens on it", true); });
            };
            return b;
        }
        // The row's way of saying itself as a comment: the card opens with the
        // row's words, its drawing and, where the row can show it, a snap.
        private Button KeepIt(HealthRow r)
        {
            var p = r.P;
            var words = HealthPlan.Sentence(p, r.Path);
            var b = new Button { Content = "Keep as a Comment…", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Br(Ink2Hex), ToolTip = "Opens the Comment card with this row's words, its spot and a snap. Kept, the comment holds this row: it stays here with the comment's chip on every seat, not counted while the comment is open." };
            b.Style = (TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn")) as Style;
            b.Height = RowH;
            b.FontSize = 11.5;
            b.Padding = new Thickness(8, 0, 8, 0);
            b.Click += delegate(object s, RoutedEventArgs e)
            {
                e.Handled = true;
                Safe("keep as a comment", () =>
                {
                    // The snap comes from the row's first enabled Show action.
                    string snap = null;
                    foreach (var a in RowActs(r))
                        if (a.Look && a.Enabled && a.Word == "Show" && !string.IsNullOrEmpty(a.Door)) { snap = a.Door; break; }
                    // Null path and key become empty strings so the pending card never carries
                    // nulls.
                    var path = r.Path ?? "";
                    // The pending card is set before the handler runs, since the handler reads it
                    // from there.
                    HealthComment.Next = new HealthComment.Pending
                    { Key = p.Key ?? "", Words = words, Path = path, Sheet = string.IsNullOrEmpty(r.Path) ? "" : HealthPlan.Sheet(r.Path) };
                    Foot("Keep as a Comment: the card opens with this row's words" + (snap != null ? ", its spot and a snap" : ""), true);
                    KeepAsComment?.Invoke(snap);
                });
            };
            return b;
        }
        // Silences this row by its key; during a walk the next problem is
        // remembered so the walk goes on from there.
        private Button LeaveIt(HealthRow r)
        {
            var p = r.P;
            var words = HealthPlan.Sentence(p, r.Path);
            var b = new Button { Content = "Leave It", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = Br(Ink2Hex), ToolTip = "Leaves it as it is: it goes to the Silenced list and stops being counted. Still true — it comes back if the finding changes, or with Hear It Again." };
            b.Style = (TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn")) as Style;
            b.Height = RowH;
            b.FontSize = 11.5;
            b.Padding = new Thickness(8, 0, 8, 0);
            b.Click += delegate(object s, RoutedEventArgs e)
            {
                e.Handled = true;
                Safe("leave it", () => { LeftFoot(p, words);
                    // The next walk id is taken before silencing, because silencing can rebuild
                    // the list and drop this row; past the last row it becomes null.
                    if (_walking) _walkId = _walkAt + 1 < _walkList.Count ? _walkList[_walkAt + 1].Id : null;
                    // The drawing's sheet is added to the silenced text so entries from different
                    // drawings can be told apart.
                    MuteCheck?.Invoke(p.Key, words + (string.IsNullOrEmpty(r.Path) ? "" : " (" + HealthPlan.Sheet(r.Path) + ")")); });
            };
            return b;
        }

        // The foot's message after a row was left, held so it stays in view.
        private void LeftFoot(Problem p, string words)
        {
            Foot(HealthRowFold.LeftLine(HealthRowFold.ItemOf(p, words)), true,
                HealthRowFold.Plain(words) + " — in the Silenced list; Hear It Again brings it back");
            // Held so a later refresh does not replace the message at once.
            _footHeld = true;
        }

        private TextBlock GreyLine(string text, bool top) => new TextBlock { Text = text, FontSize = 11, Foreground = Br(Ink2Hex), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(54, top ? 6 : 4, 12, 6) };

        // ── The Silenced list: each left check, with Hear It Again ────────
        private FrameworkElement PaintMutedLevel()
        {
            var outer = new StackPanel();
            var list = new StackPanel();
            bool first = true;
            foreach (var m in _muted)
            {
                var row = new DockPanel { Margin = new Thickness(12, 6, 12, 6) };
                // Copied so each Hear It Again button restores its own entry.
                var key = m.Key;
                var hear = new Button { Content = "Hear It Again", VerticalAlignment = VerticalAlignment.Center, Style = (TryFindResource("HnBtnSmall") ?? TryFindResource("HnBtn")) as Style };
                hear.Click += delegate(object snd, RoutedEventArgs ev)
                {
                    // The foot is set and held before unmuting, so it survives the repaint that
                    // unmuting may start.
                    Safe("unmute", () => { Foot("Heard again: " + m.Text, true); _footHeld = true; UnmuteCheck?.Invoke(key); });
                };
                DockPanel.SetDock(hear, Dock.Right);
                row.Children.Add(hear);
                var words = new StackPanel();
                words.Children.Add(new TextBlock { Text = m.Text ?? "", FontSize = 12, Foreground = Br(Ink2Hex), TextWrapping = TextWrapping.Wrap });
                words.Children.Add(new TextBlock { Text = "Left " + m.When, FontSize = 10.5, Foreground = Br(Ink3Hex) });
                row.Children.Add(words);
                list.Children.Add(new Border { BorderBrush = Br("#2E2E2E"), BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0), Child = row });
                first = false;
            }
            // An empty list still shows a line so the group is never blank.
            if (_muted.Count == 0) list.Children.Add(new TextBlock { Text = "Nothing is left as it is.", FontSize = 12, Foreground = Br(Ink2Hex), Margin = new Thickness(12) });
            outer.Children.Add(GroupShell(MutedKey, "Left As They Are", null, _muted.Count + " · still true — only the message is off", list, false,
                Small("Back to the List", "Back to the list.", delegate { _showMuted = false; PaintBody(); })));
            return outer;
        }

        // Normalized for the equality tests. Unresolvable input passes through:
        // Full never throws.
        private static string Full(string path)
        {
            // The job and silenced keys are not paths and must stay as they are, since GetFullPath
            // would turn them into paths under the working folder.
            if (path == JobKey || path == MutedKey) return path;
            // A path that cannot be resolved compares as given; null becomes empty.
            try { return System.IO.Path.GetFullPath(path); } catch { return path ?? ""; }
        }

        private static bool Same(string a, string b)
        {
            // Empty paths never match, not even each other, so rows with no drawing never group
            // together.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Paths compare by full form without regard to case, so relative and mixed-case names
            // of one file match.
            return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
        }

        // Every drawing a problem speaks of.
        internal static List<string> PathsOf(Problem p) => HealthPlan.PathsOf(p);

        private static bool OnPath(Problem p, string path)
        {
            foreach (var x in PathsOf(p)) if (Same(x, path)) return true;
            return false;
        }

        // The file name part of a drawing path.
        private static string FileOf(string path) => HealthPlan.FileName(path);

        // The family a problem belongs to.
        internal static string FamilyOf(Problem p) => HealthPlan.FamilyOf(p);

        // The codes door a problem answers to: the file named after
        // "codestyle:" first, then any key term naming a file, else the
        // general codes door.
        internal static string CodesDoor(Problem p)
        {
            // A null problem or key gives the general door.
            var k = p?.Key ?? "";
            string[] files = { "soft", "hard", "light", "furn" };
            // A "codestyle:" key must name the file exactly; otherwise each part split on ':', '|'
            // and '/' is tried. "x|hard" gives "dcodes:hard".
            if (k.StartsWith("codestyle:", StringComparison.Ordinal))
            {
                var t = k.Substring("codestyle:".Length);
                foreach (var f in files) if (string.Equals(t, f, StringComparison.OrdinalIgnoreCase)) return "dcodes:" + f;
            }
            foreach (var x in k.Split(':', '|', '/'))
                foreach (var f in files)
                    if (string.Equals(x, f, StringComparison.OrdinalIgnoreCase)) return "dcodes:" + f;
            return "dcodes";
        }

        private bool IsOpen(string path)
        {
            // The project's own data and the job key count as open, so no age or last-save note is
            // shown for them.
            if (string.IsNullOrEmpty(path) || path == JobKey) return true;
            return AnyOpen(path, _rows) || (_facts.ActivePath != null && Same(_facts.ActivePath, path));
        }

        private string AgeOf(string path) => HealthPlan.AgeWords(AsOfOn(path, _rows), DateTime.Now);

        // The notes that speak about one drawing, compared by full path.
        private List<HealthNote> NotesOf(string path)
        {
            var all = new List<HealthNote>();
            // The job key has no notes of its own.
            if (path == JobKey || _facts == null || _facts.Notes == null) return all;
            foreach (var n in _facts.Notes)
                if (n != null && !string.IsNullOrEmpty(n.Text) && Same(n.Path, path)) all.Add(n);
            return all;
        }

        // Each note wearing its drawing's name, filtered by the find text.
        private Border ByActNotes()
        {
            if (_facts == null || _facts.Notes == null) return null;
            var shell = new StackPanel();
            bool first = true;
            foreach (var n in _facts.Notes)
            {
                // Notes with no text or no drawing are skipped, since there is nothing to show or
                // no sheet to name.
                if (n == null || string.IsNullOrEmpty(n.Text) || string.IsNullOrEmpty(n.Path)) continue;
                var whole = HealthPlan.SheetName(n.Path) + " · " + n.Text;
                // A note is kept when the find text matches its sheet-and-text line or its file
                // name; an empty find keeps every note.
                if (!string.IsNullOrEmpty(_find) && whole.IndexOf(_find, StringComparison.OrdinalIgnoreCase) < 0
                    && HealthPlan.FileName(n.Path).IndexOf(_find, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var line = NoteLine(n, n.Path, whole);
                // The first line drops its border so the framed list does not start with a double
                // rule.
                if (first) line.BorderThickness = new Thickness(0);
                first = false;
                shell.Children.Add(line);
            }
            // Null when nothing matches, so no empty frame is drawn.
            return shell.Children.Count > 0 ? new Border { BorderBrush = Br("#212121"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 4), Child = shell } : null;
        }

        private Border NoteLine(HealthNote n, string path) { return NoteLine(n, path, null); }
    }
}
