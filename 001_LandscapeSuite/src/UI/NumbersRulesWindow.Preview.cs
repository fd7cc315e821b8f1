/*
 * Builds the preview side of the numbers rules window. It has a sheet picker with stepping and a
 * search popup, a scaled paper outline, a title-block corner, a layout tab strip, a PDF file name
 * line and a full list page comparing each sheet today with the current choice. ShowSheet and
 * SeeAll only set the shared view state (_showId, _hoverShow, _list, _listKind) and call
 * RenderRight, which rebuilds the view from that state. Parts whose tag or part name is in _lit
 * ("title", "status", "scale", "num", "rev", "tab", "pdf") get a heavier highlighted border. Most
 * SheetSet calls sit in try/catch with blank or plain fallbacks, so a rule that throws still
 * leaves a preview that can be drawn.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Ctx = LandscapeSuite.Core.SheetSet.Ctx;
using Naming = LandscapeSuite.Core.SheetSet.Naming;
using KeyPlan = LandscapeSuite.Core.SheetSet.KeyPlan;
using Facts = LandscapeSuite.Core.IssueName.Facts;

namespace LandscapeSuite.UI
{
    public sealed partial class NumbersRulesWindow : Window
    {
        /// <summary>
        /// Lays out one 26-high DockPanel row. The right-docked items are added first, so they line
        /// up from the right edge as position text, then ›, then ‹. "Showing" docks left, and the
        /// text box is added last so LastChildFill lets it take the space in between.
        /// </summary>
        private UIElement Picker()
        {
            var bar = new DockPanel { LastChildFill = true, Height = 26 };
            var shown = Shown();
            // IndexOf gives -1 when the shown sheet is not in _set; clamping to 0 makes the
            // position read as the first sheet instead of failing.
            int ix = Math.Max(0, _set.IndexOf(shown));
            var pos = TrimmedText(RulesFace.Of(ix, _set.Count), 11, "HnInk2");
            pos.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            pos.Margin = new Thickness(6, 0, 0, 0);
            pos.MinWidth = 46;
            DockPanel.SetDock(pos, Dock.Right);
            var next = Hn.BtnSmall(this, "›", () => Step(+1));
            next.Width = 24; next.ToolTip = "The next sheet";
            var prev = Hn.BtnSmall(this, "‹", () => Step(-1));
            prev.Width = 24; prev.Margin = new Thickness(4, 0, 2, 0); prev.ToolTip = "The sheet before";
            DockPanel.SetDock(next, Dock.Right);
            DockPanel.SetDock(prev, Dock.Right);
            bar.Children.Add(pos);
            bar.Children.Add(next);
            bar.Children.Add(prev);
            var lab = TrimmedText("Showing", 11, "HnInk2");
            lab.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            lab.Margin = new Thickness(0, 0, 5, 0);
            DockPanel.SetDock(lab, Dock.Left);
            bar.Children.Add(lab);
            var ctxP = CtxOf(NmNow, KpNow);
            // The box starts with the key word, title and a ▾ mark. On focus the whole text is
            // selected, so the first key typed replaces it with a search.
            var box = new TextBox
            {
                Text = KeyWord(shown, ctxP) + " · " + TitleOf(shown, ctxP)
                       + "  ▾",
                Height = 24,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 12,
                Background = Hn.Br(this, "HnSunken"),
                Foreground = Hn.Br(this, "HnInk"),
                BorderBrush = Hn.Br(this, "HnEdge"),
                ToolTip = "Type a number, a title or a word like “hard”"
            };
            AutomationProperties.SetName(box, "Showing");
            // StaysOpen false closes the popup on a click outside it. The popup is put in the
            // returned Grid beside the bar so it belongs to the window's tree.
            var pop = new Popup
            {
                PlacementTarget = box, Placement = PlacementMode.Bottom,
                StaysOpen = false, AllowsTransparency = false
            };
            var list = new StackPanel { Background = Hn.Br(this, "HnPanel"), Width = 330 };
            pop.Child = new Border
            {
                Child = new ScrollViewer { Content = list, MaxHeight = 260,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                BorderBrush = Hn.Br(this, "HnSelEdge"), BorderThickness = new Thickness(1)
            };
            // Rebuilds the popup list on every call from freshly built rows, so matches follow the
            // latest rule choices. At most 60 matches are shown, followed by a status line.
            Action<string> fill = delegate(string typed)
            {
                list.Children.Clear();
                var rows = NumberRows(_ctx, CtxOf(NmNow, KpNow));
                var found = RulesFace.Find(rows, typed);
                foreach (var row in found.Take(60))
                {
                    // Copied into a local so each row's click handler keeps its own sheet.
                    var r = row;
                    var line = new DockPanel { LastChildFill = true,
                        Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
                    var key = TrimmedText(row.Key, 11.5, "HnInk");
                    key.Width = 52; key.FontWeight = FontWeights.SemiBold;
                    DockPanel.SetDock(key, Dock.Left);
                    line.Children.Add(key);
                    // The "changes" tag docks right and appears only for rows whose number differs
                    // under the current choice.
                    if (row.Changes)
                    {
                        var ch = TrimmedText("changes", 10.5, "HnSelInk");
                        DockPanel.SetDock(ch, Dock.Right);
                        line.Children.Add(ch);
                    }
                    // The title is added last so it fills the width left between the key and the
                    // optional tag.
                    line.Children.Add(TrimmedText(row.Title, 11.5, "HnInk"));
                    var item = new Border { Child = line,
                        Padding = new Thickness(8, 4, 8, 4),
                        BorderBrush = Hn.Br(this, "HnRowLine"),
                        BorderThickness = new Thickness(0, 0, 0, 1) };
                    item.MouseEnter += delegate { item.Background = Hn.Br(this, "HnSel"); };
                    item.MouseLeave += delegate { item.Background = Brushes.Transparent; };
                    item.MouseLeftButtonUp += delegate
                    {
                        // The popup is closed before ShowSheet, since ShowSheet rebuilds the view
                        // around it.
                        pop.IsOpen = false;
                        ShowSheet(r.Id);
                    };
                    list.Children.Add(item);
                }
                // An empty or all-space search shows only the total, e.g. 40 rows gives "40 sheets
                // · type to find". Otherwise FindLine reports the found count against the total.
                var tail = TrimmedText(typed.Trim().Length > 0
                    ? RulesFace.FindLine(found.Count, rows.Count, typed)
                      + " · type a number, a title or a word like “hard”"
                    : rows.Count + " sheets · type to find", 10.5, "HnInk3");
                tail.Margin = new Thickness(8, 4, 8, 4);
                list.Children.Add(tail);
            };
            // Entering the box selects everything and opens the full, unfiltered list.
            box.GotKeyboardFocus += delegate
            {
                box.SelectAll();
                fill("");
                pop.IsOpen = true;
            };
            // A click on a box that already has focus raises no new focus event, so the list is
            // reopened here after StaysOpen has closed it.
            box.PreviewMouseLeftButtonUp += delegate
            {
                if (!pop.IsOpen)
                {
                    fill("");
                    pop.IsOpen = true;
                }
            };
            box.TextChanged += delegate
            {
                // The focus check keeps text set by code from filtering or opening the popup; only
                // typing does.
                if (box.IsKeyboardFocused)
                {
                    fill(box.Text ?? "");
                    pop.IsOpen = true;
                }
            };
            // Enter jumps to the first match, as the list shows it. The key is marked handled, and
            // with no match the popup just closes and the shown sheet stays.
            box.KeyDown += delegate(object o, KeyEventArgs e)
            {
                if (e.Key != Key.Return) return;
                e.Handled = true;
                var rows = NumberRows(_ctx, CtxOf(NmNow, KpNow));
                var hit = RulesFace.Find(rows, box.Text).FirstOrDefault();
                pop.IsOpen = false;
                if (hit != null) ShowSheet(hit.Id);
            };
            bar.Children.Add(box);
            return new Grid { Children = { bar, pop } };
        }

        /// <summary>
        /// Moves through _set with wrap-around. With 5 sheets, stepping +1 from index 4 gives
        /// (4+1+5)%5 = 0, and -1 from index 0 gives (0-1+5)%5 = 4. Adding Count keeps the dividend
        /// non-negative, because C# % keeps the sign of the dividend. This holds for steps no
        /// larger than the count.
        /// </summary>
        private void Step(int by)
        {
            // An empty set returns early; the modulo below would otherwise divide by zero.
            if (_set.Count == 0) return;
            int ix = Math.Max(0, _set.IndexOf(Shown()));
            ix = (ix + by + _set.Count) % _set.Count;
            ShowSheet(_set[ix].Id);
        }

        /// <summary>
        /// Switching sheets also drops any hover preview and leaves list mode, so RenderRight draws
        /// the chosen sheet itself.
        /// </summary>
        internal void ShowSheet(string id)
        {
            _showId = id;
            _hoverShow = null;
            _list = false;
            RenderRight();
        }


        /// <summary>
        /// Draws the sheet, picture box and frame as rectangles scaled to fit the canvas.
        /// SheetParts gives width and height at 0–1, the frame x, y, w, h at 2–5 and the picture
        /// box at 6–9. All are in the same units, and the code scales them by one factor z.
        /// </summary>
        private void DrawPaper(Canvas c, KeyPlan k, bool litPaper, bool litFrame)
        {
            var part = SetMade.SheetParts(k);
            double W = part[0], H = part[1];
            // Non-positive sheet sizes return before the division below could give an infinite or
            // negative scale.
            if (W <= 0 || H <= 0) return;
            // Fits the whole sheet inside the canvas less 4 px each side, then centres it. For a
            // 408×300 canvas and a 420×297 sheet, z = min(400/420, 292/297) ≈ 0.952, X = 4 and Y ≈
            // 8.6.
            double z = Math.Min((c.Width - 8) / W, (c.Height - 8) / H);
            double X = (c.Width - W * z) / 2;
            double Y = (c.Height - H * z) / 2;
            Func<double, double, double, double, System.Windows.Shapes.Rectangle> box =
            delegate(double x, double y, double w, double h)
            {
                var r = new System.Windows.Shapes.Rectangle
                { Width = Math.Max(0, w * z), Height = Math.Max(0, h * z), IsHitTestVisible = false };
                Canvas.SetLeft(r, X + x * z);
                Canvas.SetTop(r, Y + y * z);
                c.Children.Add(r);
                return r;
            };
            var page = box(0, 0, W, H);
            page.Fill = Brushes.White;
            page.Stroke = litPaper ? NumbersRulesPaper.LitEdge : Brushes.Black;
            page.StrokeThickness = litPaper ? 2.5 : 0.8;
            var edge = NumbersRulesPaper.Edge;
            // The picture box is drawn only when it would be wider than 4 px on screen. Its lowest
            // 22% is shaded as a band: for y = 10 and h = 100, the band starts at 88 and is 22
            // high.
            if (part[8] * z > 4)
            {
                var pic = box(part[6], part[7], part[8], part[9]);
                pic.Stroke = edge; pic.StrokeThickness = 0.6;
                var cloud = box(part[6], part[7] + part[9] * 0.78, part[8], part[9] * 0.22);
                cloud.Fill = new SolidColorBrush(Color.FromArgb(48, 0x2F, 0x6F, 0xB0));
                cloud.Stroke = NumbersRulesPaper.LitEdge; cloud.StrokeThickness = 1;
            }
            // The dashed frame is drawn last so it lies over the page and the picture box. When
            // lit it is thicker and lightly filled.
            var frame = box(part[2], part[3], part[4], part[5]);
            frame.Stroke = litFrame ? NumbersRulesPaper.LitEdge : edge;
            frame.StrokeThickness = litFrame ? 2.0 : 0.8;
            frame.StrokeDashArray = new DoubleCollection { 4, 2 };
            if (litFrame) frame.Fill = new SolidColorBrush(Color.FromArgb(40, 0x48, 0x80, 0xBC));
        }

        /// <summary>
        /// Builds the title-block corner as three bordered rows: title, status with scale, and
        /// drawing number with revision. Each cell is tagged with its part name so it can be lit.
        /// </summary>
        private UIElement Corner(ProjectSheet s, Ctx c)
        {
            var ru = RulesOf(c.Nm);
            string title = TitleOf(s, c);
            try
            {
                // A non-empty set title takes the place of the sheet title. A throw here is
                // ignored and keeps the sheet title.
                string set = SheetSet.TitleFor(s, c);
                if (set.Length > 0) title = set;
            }
            catch { }
            string status = "", scale = "", num = "", rev = "";
            // A code-style rule shows an example status code built from the purpose and _f.SetRev;
            // otherwise status words are shown. Any failure leaves the status blank.
            try { status = ru.Code ? NumbersAndRevisions.StatusExample(ru, _purpose, _f.SetRev) : NumbersAndRevisions.StatusWords(ru, _purpose); }
            catch { status = ""; }
            // The scale is rounded to a whole number, e.g. 250.4 gives "1:250 @ " followed by the
            // paper.
            scale = "1:" + c.Kp.Scale.ToString("0") + " @ " + c.Kp.Paper;
            string under = NextUnder(s, c.Nm);
            // The drawing number is built from the sheet's number, the next value from NextUnder
            // and the context, and is blank if that throws.
            try { num = SheetSet.InsideNumber(SheetSet.NumberFor(s, c), under, c); }
            catch { num = ""; }
            // When RevTab is "C" the revision cell stays blank; otherwise it shows the same next
            // value used for the number.
            rev = c.Nm.RevTab == "C" ? "" : under;
            var stack = new StackPanel();
            stack.Children.Add(Cell("DRAWING TITLE", (title ?? "").ToUpperInvariant(), "title", 0, false, 13));
            var rowS = new Grid();
            rowS.ColumnDefinitions.Add(new ColumnDefinition());
            rowS.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            rowS.Children.Add(Cell("STATUS", status, "status", 0, false, 12));
            var sc = Cell("SCALE", scale, "scale", 0, false, 12);
            Grid.SetColumn(sc, 1);
            rowS.Children.Add(sc);
            stack.Children.Add(new Border
            {
                Child = rowS, BorderBrush = NumbersRulesPaper.Ink,
                BorderThickness = new Thickness(0, 1, 0, 0)
            });
            var rowN = new Grid();
            rowN.ColumnDefinitions.Add(new ColumnDefinition());
            rowN.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            rowN.Children.Add(Cell("DRAWING NO.", num, "num", 0, true, 13));
            var re = Cell("REV", rev, "rev", 0, true, 16);
            Grid.SetColumn(re, 1);
            rowN.Children.Add(re);
            stack.Children.Add(new Border
            {
                Child = rowN, BorderBrush = NumbersRulesPaper.Ink,
                BorderThickness = new Thickness(0, 1, 0, 0)
            });
            return new Border
            {
                Child = stack, Background = Brushes.White,
                BorderBrush = NumbersRulesPaper.Ink, BorderThickness = new Thickness(2)
            };
        }

        /// <summary>
        /// Makes one labelled cell: a small label over a bold value that trims with an ellipsis and
        /// has a tooltip holding the full value. Mono switches the value to Consolas.
        /// </summary>
        private Border Cell(string label, string value, string part, double width,
            bool mono, double size)
        {
            bool lit = _lit.Contains(part);
            var st = new StackPanel();
            st.Children.Add(new TextBlock { Text = label, FontSize = 8.5,
                Foreground = NumbersRulesPaper.Label });
            // An empty value is shown as a single space so the cell keeps its line height.
            st.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(value) ? " " : value,
                FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = NumbersRulesPaper.Ink,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontFamily = mono ? new FontFamily("Consolas") : this.FontFamily,
                ToolTip = value });
            var cell = new Border
            {
                Child = st, Padding = new Thickness(6, 2, 6, 3),
                BorderBrush = NumbersRulesPaper.Ink, BorderThickness = new Thickness(0, 0, 1, 0),
                Tag = part
            };
            // A lit cell gets the lit background and a 3-wide lit border on every side in place of
            // the plain right divider.
            if (lit)
            {
                cell.Background = NumbersRulesPaper.LitBg;
                cell.BorderBrush = NumbersRulesPaper.LitEdge;
                cell.BorderThickness = new Thickness(3);
            }
            // A width of zero or less leaves the cell to size itself, as every call in this file
            // does.
            if (width > 0) cell.Width = width;
            return cell;
        }

        /// <summary>
        /// Imitates a layout tab strip: "Model", the previous sheet's tab when there is one, the
        /// current sheet's tab in mono and a "+" tab.
        /// </summary>
        private UIElement LayoutTabs(ProjectSheet s, Ctx c)
        {
            var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 0), Height = 22 };
            Func<string, bool, bool, Border> tab = delegate(string t, bool cur, bool mono)
            {
                return new Border
                {
                    Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 2, 0),
                    BorderBrush = Hn.Br(this, "HnEdge"),
                    BorderThickness = new Thickness(1, 1, 1, 0),
                    Background = Hn.Br(this, cur ? "HnPanel" : "HnStrip"),
                    Child = new TextBlock { Text = t, FontSize = 11,
                        FontFamily = mono ? new FontFamily("Consolas") : this.FontFamily,
                        Foreground = Hn.Br(this, cur ? "HnInk" : "HnInk2") }
                };
            };
            bar.Children.Add(tab("Model", false, false));
            int ix = _set.IndexOf(s);
            // The previous tab is shown only from the second sheet on; index 0 and a sheet missing
            // from _set (-1) both skip it, as does a throw from TabFor.
            if (ix > 0)
            {
                try { bar.Children.Add(tab(SheetSet.TabFor(_set[ix - 1], c), false, true)); }
                catch { }
            }
            string cur0 = "";
            // When the revision sits on the tab, the tab reads number_next; otherwise the tab name
            // comes from the rule. A throw falls back to the layout name.
            try { cur0 = SheetSet.RevOnTab(c) ? NumberWithNext(s, c) : SheetSet.TabFor(s, c); }
            catch { cur0 = s.Layout ?? ""; }
            // An empty result falls back to the layout name, or "Layout1" when that is null.
            var me = tab(cur0.Length > 0 ? cur0 : (s.Layout ?? "Layout1"), true, true);
            me.Tag = "tab";
            if (_lit.Contains("tab"))
            {
                me.BorderBrush = Hn.Br(this, "HnSelEdge");
                me.BorderThickness = new Thickness(2);
            }
            bar.Children.Add(me);
            bar.Children.Add(tab("+", false, false));
            return new Border
            {
                Child = bar, BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
        }

        /// <summary>
        /// Joins the number and the next value with an underscore, e.g. "L-101" and "B" give
        /// "L-101_B". If either part is empty, the number is returned alone.
        /// </summary>
        private string NumberWithNext(ProjectSheet s, Ctx c)
        {
            string num = SheetSet.NumberFor(s, c);
            string under = NextUnder(s, c.Nm);
            if (num.Length <= 0 || under.Length <= 0) return num;
            return num + "_" + under;
        }

        private UIElement Pdf(Ctx c)
        {
            var st = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 6, 0, 0) };
            st.Children.Add(new Border
            {
                Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 6, 0),
                Background = new SolidColorBrush(Color.FromRgb(0xC8, 0x10, 0x2E)),
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new TextBlock { Text = "PDF", FontSize = 9, FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White }
            });
            // The name is built from the job word, the issue name and today's date, so it changes
            // with the current date.
            Facts wf = Facts(RulesOf(c.Nm));
            string name;
            try
            {
                name = IssuePdf.FileNameOf(IssueName.JobWord(_p),
                    wf.Name + (wf.Purpose.Length > 0 && !wf.Name.Contains(wf.Purpose)
                               && IssueNamePicks.ReadyOf(c.Nm.IssuePattern) != 0 ? " · " + wf.Purpose : ""),
                    DateTime.Now);
            }
            catch { name = wf.Name + ".pdf"; }
            // Long names are cut with an ellipsis at 366 wide; the tooltip holds the full name.
            var nm = new TextBlock { Text = name, FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5, Foreground = Hn.Br(this, "HnInk"),
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = name, MaxWidth = 366 };
            st.Children.Add(nm);
            var border = new Border { Child = st, Padding = new Thickness(2), Tag = "pdf" };
            if (_lit.Contains("pdf"))
            {
                border.BorderBrush = Hn.Br(this, "HnSelEdge");
                border.BorderThickness = new Thickness(2);
            }
            return border;
        }

        internal void SeeAll(string kind)
        {
            // Any kind other than "rev" opens the number list.
            _listKind = kind == "rev" ? "rev" : "num";
            _list = true;
            RenderRight();
        }

        /// <summary>
        /// Builds the full list page: a back button with counts, a column hint, then grouped rows
        /// in a scroll area that fills the rest of the 490-high panel.
        /// </summary>
        private UIElement ListPage()
        {
            bool rev = _listKind == "rev";
            // While hovering, the hover context is the first context compared; otherwise it is
            // built from _start and _kpSaved. The second context is always the current choice.
            var shown = Hovering ? _ctx.Nm : _start;
            var now = NmNow;
            var rows = rev ? LetterRows(shown, now) : NumberRows(Hovering ? _ctx : CtxOf(_start, _kpSaved), CtxOf(NmNow, KpNow));
            // Revision rows count as changed by Differs and number rows by Changes; every other
            // row counts as kept.
            int changed = rev ? rows.Count(r => r.Differs) : rows.Count(r => r.Changes);
            int kept = rows.Count - changed;
            var grid = new DockPanel { LastChildFill = true, Height = 490 };
            var head = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };
            var back = Hn.BtnSmall(this, "‹ Back to the Sheet", () => { _list = false; RenderRight(); });
            DockPanel.SetDock(back, Dock.Left);
            head.Children.Add(back);
            var hd = TrimmedText(RulesFace.ListHead(rows.Count, changed, kept), 12, "HnInk");
            hd.Margin = new Thickness(8, 0, 0, 0);
            hd.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            head.Children.Add(hd);
            DockPanel.SetDock(head, Dock.Top);
            grid.Children.Add(head);
            var colh = TrimmedText(rev
                ? "Sheet · Number · Next letter: today → with this choice"
                : "Sheet · Number today → with this choice",
                10, "HnInk3");
            colh.Margin = new Thickness(4, 0, 0, 2);
            DockPanel.SetDock(colh, Dock.Top);
            grid.Children.Add(colh);
            var group = new StackPanel();
            // Each group gets a header with its key and row count, followed by its rows.
            foreach (var g in RulesFace.Groups(rows))
            {
                group.Children.Add(new Border
                {
                    Background = Hn.Br(this, "HnPanel"),
                    Padding = new Thickness(6, 3, 6, 3),
                    Child = TrimmedText(g.Key + "   " + g.Value.Count, 10.5, "HnInk2")
                });
                foreach (var r in g.Value) group.Children.Add(ListRow(r, rev));
            }
            var scroll = new ScrollViewer { Content = group,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = Hn.Br(this, "HnSunken") };
            grid.Children.Add(scroll);
            return grid;
        }

        /// <summary>
        /// Lays out one row in four columns: key (44), today's value (150), arrow (14) and the
        /// result filling the rest. The row is tinted when it differs and shows its sheet on click.
        /// </summary>
        private UIElement ListRow(RulesFace.Row r, bool rev)
        {
            var line = new Grid { Height = 21, Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rev ? 150 : 150) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            line.ColumnDefinitions.Add(new ColumnDefinition());
            // Which flag marks a row as differing depends on the list kind, and that flag sets the
            // text colour and the row tint below.
            bool differs = rev ? r.Differs : r.Changes;
            var key = TrimmedText(r.Key, 10.5, "HnInk2");
            key.FontWeight = FontWeights.SemiBold;
            key.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            line.Children.Add(key);
            // In the number list an empty Today value falls back to Before, so the column is never
            // blank while a prior value exists.
            var now = TrimmedText(rev ? r.Today : (r.Today.Length > 0 ? r.Today : r.Before), 10.5,
                differs ? "HnInk" : "HnInk3");
            now.FontFamily = new FontFamily("Consolas");
            now.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(now, 1);
            line.Children.Add(now);
            var arrow = TrimmedText(rev ? "" : "→", 10.5, "HnInk3");
            arrow.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(arrow, 2);
            line.Children.Add(arrow);
            FrameworkElement tail;
            // Revision rows show the letter before, then the letter after in bold, then the reason
            // in small text.
            if (rev)
            {
                var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Children = { TrimmedText(r.Before + " → ", 10.5, "HnInk2") } };
                var nxt = TrimmedText(r.After, 10.5, differs ? "HnSelInk" : "HnInk2");
                nxt.FontWeight = FontWeights.Bold;
                sp.Children.Add(nxt);
                sp.Children.Add(TrimmedText("   " + r.Why, 10, "HnInk3"));
                tail = sp;
            }
            else
            {
                // A non-empty mark is shown in amber after "the same". Otherwise the new number
                // appears when Differs is set, or "the same" when it is not.
                string mk = RulesFace.Mark(r);
                var t = (mk.Length > 0)
                    ? TrimmedText("the same   " + mk, 10, "HnAmber")
                    : TrimmedText(r.Differs ? r.After : "the same", 10.5,
                         differs ? "HnSelInk" : "HnInk3");
                if (mk.Length == 0) t.FontFamily = new FontFamily("Consolas");
                tail = t;
            }
            tail.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(tail, 3);
            line.Children.Add(tail);
            var row = new Border { Child = line, Padding = new Thickness(4, 0, 4, 0),
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                ToolTip = r.Title };
            if (differs)
                row.Background = new SolidColorBrush(Color.FromArgb(48, 0x2F, 0x5C, 0x8F));
            // Clicking a row goes through ShowSheet, which also leaves list mode, so the chosen
            // sheet's preview replaces the list.
            row.MouseLeftButtonUp += delegate { ShowSheet(r.Id); };
            return row;
        }
    }
}
