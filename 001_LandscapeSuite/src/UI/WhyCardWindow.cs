/*
 * Builds a fixed-size, borderless card that explains one finding of a sheet and offers buttons to
 * act on it. The public constructor chains to the private one, which lays out the title bar, the
 * picture strip with its caption and page controls, the explanation text, the button row and the
 * footer. It then stores the plan source and the picture callback and shows plan 0. ShowPlan asks
 * the plan source for the plan at an index and refills the strip, caption and page controls, which
 * also call ShowPlan and wrap around. A button runs its action and closes the card, while a click
 * on a picture passes the current plan to the callback and leaves the card open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The card of the detector's list: the sheet pictures, what the finding is and what it breaks, and the presses.
    /// A press does its work and closes the card.
    /// </summary>
    internal sealed class WhyCardWindow : Window
    {
        /// <summary>
        /// The card keeps this size because SizeToContent is Manual, so longer texts are cut with
        /// an ellipsis or a height cap instead of growing the window.
        /// </summary>
        public const double CardW = 640, CardH = 330;

        /// <summary>The picture's width and height.</summary>
        public const double PicW = 196, PicH = 96;

        /// <summary>
        /// Passes null for both pictures, so the private constructor leaves the strip empty for
        /// ShowPlan to fill.
        /// </summary>
        public WhyCardWindow(ResourceDictionary kit, SheetRow row,
            Func<int, WhyPlan> plans, IList<Press> presses, string foot, Action<WhyPlan> pressed, string where = null)
            : this(kit, row, (PaperPicture)null, (PaperPicture)null, presses, foot, where)
        {
            // These must be set before ShowPlan(0): with _plans still null it returns at once and
            // the card opens with no pictures.
            _plans = plans; _pressed = pressed;
            ShowPlan(0);
        }

        /// <summary>
        /// Maps a page index to a plan. It may return null or throw, and ShowPlan treats both the
        /// same way.
        /// </summary>
        private Func<int, WhyPlan> _plans;
        /// <summary>
        /// Gets the shown plan when a picture is clicked. While it is null no picture is made
        /// clickable.
        /// </summary>
        private Action<WhyPlan> _pressed;
        /// <summary>
        /// The last plan shown. The page buttons read its Index and Count when clicked rather than
        /// capturing them, so each click steps from the page on screen.
        /// </summary>
        private WhyPlan _plan;

        private void ShowPlan(int index)
        {
            WhyPlan p = null;
            // A throwing plan source is noted and handled as if it had returned null.
            try { p = _plans != null ? _plans(index) : null; }
            catch (System.Exception ex) { Fault.Note("WhyCardWindow — the pictures", ex); }
            if (p == null || p.Shots.Count == 0) return;       // a pile with nothing to say keeps the page it had

            _plan = p;
            // The strip is cleared only after a usable plan arrived, so a failed page change
            // leaves the old pictures in place.
            _pics.Children.Clear();
            foreach (WhyShot shot in p.Shots.Take(3))               // the card's strip fits three at its scale
                _pics.Children.Add(Pic(shot.Pic, shot.Label, p.HasFocus && _pressed != null));
            _caption.Text = p.Caption ?? "";
            _nav.Children.Clear();
            if (p.Count > 1)                                        // two or more details: walk them one at a time
            {
                var prev = Hn.ToolBtn(this, "‹", "The one before", null,
                    () => ShowPlan((_plan.Index - 1 + _plan.Count) % _plan.Count));
                var next = Hn.ToolBtn(this, "›", "The next", null,
                    () => ShowPlan((_plan.Index + 1) % _plan.Count));
                // Index is zero-based and the label is one-based, so Index 2 of Count 5 reads "3
                // of 5". The invariant culture fixes the digits.
                _nav.Children.Add(new TextBlock { Text = (p.Index + 1).ToString(CultureInfo.InvariantCulture) + " of " + p.Count.ToString(CultureInfo.InvariantCulture),
                    FontSize = 10.5, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) });
                _nav.Children.Add(prev);
                _nav.Children.Add(next);
            }
            // else _nav holds nothing: the caption stands alone, and no page number says one of one
        }
        /// <summary>
        /// The private constructor places these three fields in the layout, and ShowPlan later
        /// refills them.
        /// </summary>
        private readonly StackPanel _pics = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        private readonly TextBlock _caption = new TextBlock { FontSize = 10.5,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
        private readonly StackPanel _nav = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center };

        /// <summary>
        /// Builds the whole card. The picture arguments are used only when at least one is
        /// non-null.
        /// </summary>
        private WhyCardWindow(ResourceDictionary kit, SheetRow row, PaperPicture truePic, PaperPicture bigPic,
            IList<Press> presses, string foot, string where = null)
        {
            if (kit != null) Resources = kit;
            Title = "Why? " + (row == null ? "" : row.Word);
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
            SizeToContent = SizeToContent.Manual; Width = CardW; Height = CardH;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 12;
            Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");
            BorderBrush = Hn.Br(this, "HnEdge"); BorderThickness = new Thickness(1);
            // Attaches the card to the host's main window by handle. A failure is ignored, so the
            // card still opens, only without an owner.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = AcApp.MainWindow.Handle; } catch { }

            // Order matters here: the bar is docked on top and the footer at the bottom, and the
            // last child added fills what is left.
            var grid = new DockPanel { LastChildFill = true };
            var bar = new Border { Height = 30, Background = Hn.Br(this, "HnWindow"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) };
            var titleRow = new DockPanel { LastChildFill = true, Margin = new Thickness(10, 0, 4, 0) };
            var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // An explicit location text wins over one built from the row by Where.
            right.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(where) ? Where(row) : where, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11,
                Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, MaxWidth = 380 });
            var x = Hn.ToolBtn(this, "×", "Close the card (Esc)", null, () => Close());
            x.Margin = new Thickness(6, 0, 0, 0); right.Children.Add(x);
            DockPanel.SetDock(right, System.Windows.Controls.Dock.Right);
            titleRow.Children.Add(right);
            titleRow.Children.Add(new TextBlock { Text = "Why? " + (row == null ? "" : row.Word), FontWeight = FontWeights.SemiBold, FontSize = 13,
                VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            bar.Child = titleRow;
            // Dragging starts anywhere on the bar except on a button such as the close one.
            // DragMove throws when the left button is no longer down, and that case is swallowed.
            bar.MouseLeftButtonDown += (s, e) => { if (!(e.OriginalSource is Button)) { try { DragMove(); } catch { } } };
            DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top); grid.Children.Add(bar);

            var foot2 = new Border { Height = 26, Background = Hn.Br(this, "HnStatus"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0) };
            foot2.Child = new TextBlock { Text = foot ?? "", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
            DockPanel.SetDock(foot2, System.Windows.Controls.Dock.Bottom);
            grid.Children.Add(foot2);

            var body = new DockPanel { LastChildFill = true, Margin = new Thickness(10, 8, 10, 4) };
            var picCol = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
            _pics.VerticalAlignment = System.Windows.VerticalAlignment.Top;             // an equal line's gap is the pictures' own margin
            picCol.Children.Add(_pics);
            var capRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 1, 0, 2) };
            // The page controls are docked right and added before the caption, so the caption
            // fills the rest of the row and trims instead of pushing them off.
            DockPanel.SetDock(_nav, System.Windows.Controls.Dock.Right);
            capRow.Children.Add(_nav);
            _caption.Foreground = Hn.Br(this, "HnInk2");                      // ShowPlan lays the first pile into the strip
            capRow.Children.Add(_caption);
            picCol.Children.Add(capRow);
            // A card built with its own pictures shows them unclickable, with fixed labels.
            if (truePic != null || bigPic != null)
            {
                _pics.Children.Add(Pic(truePic, "True Size", false));              // the record card keeps its own two pictures
                _pics.Children.Add(Pic(bigPic, "×8", false));
            }
            DockPanel.SetDock(picCol, System.Windows.Controls.Dock.Top);
            body.Children.Add(picCol);

            var sc = new StackPanel();
            // the sentence reads big and in the family, the detail right under it smaller, its cover where a first glance stops
            sc.Children.Add(new TextBlock { Text = row == null ? "" : row.Sentence, TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold, FontSize = 12, Margin = new Thickness(0, 0, 0, 2) });
            // The need is capitalised by HealthPlan.Cap and later ends with a full stop. With no
            // row or no need it adds nothing.
            string fix = row == null || string.IsNullOrEmpty(row.Need) ? "" : HealthPlan.Cap(row.Need);
            // The detail is capped at 30 units high with a word ellipsis. The tooltip carries the
            // untrimmed plain sentence, the need and the formula from Math8 on separate lines.
            sc.Children.Add(new TextBlock { Text = Plain(row) + (fix.Length > 0 ? " " + fix + "." : ""),
                TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, "HnInk2"), FontSize = 11,
                MaxHeight = 30, TextTrimming = TextTrimming.WordEllipsis,
                ToolTip = Plain(row) + "\n" + fix + "\n" + Math8(row) });
            body.Children.Add(sc);

            // the presses under it; each one does its work and closes the card
            var dock = new DockPanel { LastChildFill = true };
            // The button row is docked at the bottom before the body is added, so the body takes
            // the space above it.
            var side = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(10, 0, 10, 8) };
            if (presses != null) foreach (var p in presses)
            {
                // Each button's handler holds its own press.
                var pr = p;
                // A press marked Primary gets the primary button style and the others the plain
                // one. Both go through Pressed.
                Button b = pr.Primary ? Hn.Primary(this, pr.Words, () => Pressed(pr))
                                      : Hn.Btn(this, pr.Words, () => Pressed(pr));
                b.Margin = new Thickness(0, 0, 6, 4); b.ToolTip = pr.Tip; side.Children.Add(b);
            }
            DockPanel.SetDock(side, System.Windows.Controls.Dock.Bottom); dock.Children.Add(side);
            dock.Children.Add(body);
            grid.Children.Add(dock);
            Content = grid;

            // PreviewKeyDown tunnels from the window first, so Escape closes the card even when a
            // focused button would take the key. Marking it handled stops it there.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
        }

        /// <summary>A press under the card: its words, its tip, whether it is the primary one, and what it does.</summary>
        public sealed class Press
        {
            /// <summary>
            /// Primary chooses the button style. Act may be null, and then the button only closes
            /// the card.
            /// </summary>
            public bool Primary;
            public Action Act;
            public string Words = "", Tip = "";
        }

        /// <summary>
        /// A throwing action is noted and the card still closes.
        /// </summary>
        private void Pressed(Press p)
        {
            try { if (p.Act != null) p.Act(); } catch (System.Exception ex) { Fault.Note("WhyCardWindow — a press", ex); }
            Close();                                                // back to the work: the next finding or Ctrl+Z
        }

        /// <summary>
        /// A framed PicW by PicH view with a trimmed caption under it. A null picture leaves the
        /// view empty but keeps the frame and the caption.
        /// </summary>
        private UIElement Pic(PaperPicture pic, string caption, bool pressable)
        {
            var box = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            var view = new PaperView { Width = PicW, Height = PicH, ShowBar = false };
            // Shows the picture with an empty list of marks.
            if (pic != null) view.Show(pic, new List<PaperMark>(), new LandscapeSuite.Core.Lay.LayPt(0, 0), 0, "");
            var frame = new Border { BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Child = view };
            if (pressable)
            {
                frame.Cursor = Cursors.Hand; frame.ToolTip = "A press takes the sheet there (one Ctrl+Z at most).";
                // Hands over the plan on screen at click time and leaves the card open.
                frame.MouseLeftButtonUp += (s, e) => { try { if (_pressed != null && _plan != null) _pressed(_plan); } catch (System.Exception ex) { Fault.Note("WhyCardWindow — a picture pressed", ex); } };
            }
            box.Children.Add(frame);
            box.Children.Add(new TextBlock { Text = caption, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                Margin = new Thickness(0, 1, 0, 0), MaxWidth = PicW, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            return box;
        }

        /// <summary>
        /// Joins the parts with " · ". For example Look "Plan", Sheet "L-101", Viewport "VP1", Den
        /// 250 and Xref "Base" give "Plan · L-101 · VP1 · 1:250 · in Base".
        /// </summary>
        private static string Where(SheetRow r)
        {
            if (r == null) return "";
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(r.Look)) parts.Add(r.Look);
            parts.Add(r.Sheet);
            if (!string.IsNullOrEmpty(r.Viewport)) parts.Add(r.Viewport);
            // A scale appears only when Den is above 1. Below 10 it keeps two decimals (2.5 gives
            // "1:2.5") and above that one (12.34 gives "1:12.3").
            if (r.Den > 1) parts.Add("1:" + r.Den.ToString(r.Den < 10 ? "0.##" : "0.#", CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(r.Xref)) parts.Add("in " + r.Xref);
            return string.Join(" · ", parts.ToArray());
        }

        /// Each row's sentence for a reader who is not in the code's head.
        public static string Plain(SheetRow r)
        {
            if (r == null) return "";
            // One fixed sentence for each kind. Kinds not listed give "", and then the detail line
            // shows only the need.
            switch (r.Kind)
            {
                case SheetKind.Touching: return "Two tags touch on paper: nothing between their bubbles.";
                case SheetKind.TooClose: return "Two tags are nearer than your Gap Between Tags: on paper they read as one.";
                case SheetKind.LeaderTooLong: return "A leader runs past your Leader Length To: the eye loses which thing it names.";
                case SheetKind.SmallText: return "A text prints smaller than ISO 3098's smallest lettering: the holes of e, 8 and a fill with ink.";
                case SheetKind.GreyHatch:
                    // Laid separates paving drawn tile by tile at true size from an ordinary hatch
                    // pattern, and each gets its own sentence.
                    return r.Laid
                        ? "A paving laid at true size draws every real joint. At this scale the real tiles are small on paper, so the joints print dense: that is the paving as it will be built, not a pattern to scale."
                        : "A hatch's lines are so close on paper, or so much of the paper is inked, that they print as a grey smear: the pattern will not read.";
                case SheetKind.SizedForAnotherScale: return "Tags sized for the drawing's own scale print too big or too small in a viewport at another scale.";
                case SheetKind.ThinLine: return "A line finer than the pen prints is lost on the print.";
                case SheetKind.TextOverHatch: return "A text standing on a hatch's ink with no mask: the letters and the lines run into each other.";
                case SheetKind.SmallSymbol: return "A symbol under 2 mm on paper reads as a dot.";
                case SheetKind.SmallDashes: return "Dashes too small on paper print as a solid line: the linetype is lost.";
                case SheetKind.NearWhite: return "A colour the plot style screens nearly to white is lost on a print or a copy.";
                case SheetKind.XrefMissing: return "An xref the viewport looks at is not found or not loaded: it prints nothing there.";
                case SheetKind.OffScale: return "A viewport not at a standard scale: someone turned the wheel inside it.";
                case SheetKind.NotLocked: return "An unlocked viewport changes its scale at one wheel turn inside it.";
                case SheetKind.AnnoScale: return "The viewport's annotation scale is not its scale: its annotative things print at the wrong size.";
                case SheetKind.TextOverText: return "Two texts lie on each other on paper: neither reads.";
                case SheetKind.PlotStyle: return "The page setup does not print with the office's plot style table: greys and pens print otherwise.";
                case SheetKind.PrintsNothing: return "A viewport that prints nothing leaves an empty box on the sheet.";
                case SheetKind.Overlap: return "Two viewports of the sheet print the same part of the model over each other.";
                case SheetKind.AskEnlargement: return "A viewport finer than the drawing's scale may be an enlargement; the suite does not guess it.";
                default: return "";
            }
        }

        /// The maths behind the finding, for the tooltip.
        private static string Math8(SheetRow r)
        {
            // A null row and kinds without a formula give "", which leaves the tooltip's last line
            // blank.
            if (r == null) return "";
            switch (r.Kind)
            {
                case SheetKind.GreyHatch:
                    // The scale note is added only when Den is above 1, with one decimal, so Den
                    // 200 appends " (1:200)".
                    if (r.Laid)
                        return "On paper a real tile is its size ÷ the scale" + (r.Den > 1 ? " (1:" + r.Den.ToString("0.#", CultureInfo.InvariantCulture) + ")" : "") +
                               ". Scaling the hatch would change the tile size, the pieces and the Cutting List.";
                    return "On paper a pattern's lines lie (their spacing ÷ the scale) apart; under the limit, or half the paper inked, they merge.";
                case SheetKind.SmallText:
                    // For example a 2.5-unit text at 1 mm a unit and 1:100 prints 2.5 × 1 ÷ 100 =
                    // 0.025 mm high.
                    return "Height on paper = its height × mm a unit ÷ the scale" + (r.Den > 1 ? " (1:" + r.Den.ToString("0.#", CultureInfo.InvariantCulture) + ")" : "") + ".";
                case SheetKind.SizedForAnotherScale:
                    return "Printed size = Tag Settings' size × the drawing's scale ÷ the viewport's.";
                case SheetKind.Touching:
                case SheetKind.TooClose:
                    return "A gap on paper = the gap in the drawing ÷ the viewport's scale: one tag judged twice can read on one sheet and not the other.";
                default: return "";
            }
        }
    }
}
