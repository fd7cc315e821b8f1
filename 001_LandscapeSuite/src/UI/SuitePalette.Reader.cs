using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using static LandscapeSuite.Core.ScheduleBuilder;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // The pane's own total: how many rows are selected and what they add up
        // to. It asks only its own pane — the ListBox or the open dialog's table.
        internal void PaintSelectionTotal(ScheduleType type)
        {
            try {
                TextBlock lbl;
                if (!_paneSel.TryGetValue(type, out lbl) || lbl == null) return;
                var qtys = new List<string>();
                Action<string> add = qty => qtys.Add(qty);
                if (CurrentPaneView() == PaneView.Reader) {
                    ListBox lb;
                    if (_readerList.TryGetValue(type, out lb) && lb != null) {
                        // Only ReaderItem entries count; selected section headers are skipped.
                        foreach (var it in lb.SelectedItems) if (it is ReaderItem ri) add(ri.Qty);
                    }
                }
                else {
                    KeyValuePair<System.Windows.Window, DataGrid> pr;
                    if (_openTables.TryGetValue(type, out pr) && pr.Value != null) {
                        foreach (var it in pr.Value.SelectedItems)
                            if (it is System.Collections.Generic.IDictionary<string, object> row
                                && (!row.TryGetValue("__struct", out var ul) || ul == null))
                                add(row.TryGetValue("qty", out var q) ? q as string : null);
                    }
                }
                lbl.Text = SelectionTotalText(qtys);
            }
            catch { }
        }

        // The line's words for a selection's rows' quantities: the row count,
        // the counted items (a bare number or a count word) as "no.", and every
        // other unit summed to one decimal; "" (hidden) when nothing counted.
        // Thousands commas are dropped before the number is read. A row that
        // itself says "a · b" counts a then b.
        internal static string SelectionTotalText(IEnumerable<string> qtys)
        {
            var inv = CultureInfo.InvariantCulture;
            int rows = 0;
            double total = 0;
            var units = new List<string>();
            var sums = new Dictionary<string, double>(StringComparer.Ordinal);
            if (qtys != null)
                foreach (var q in qtys) {
                    // A null or empty quantity is not a row: three selected rows where one has no
                    // quantity read "2 selected".
                    if (string.IsNullOrEmpty(q)) continue;
                    rows++;
                    // "12 · 3.5 m²" counts 12 as no. and 3.5 to m²; the separator needs its
                    // spaces, so a bare "·" does not split.
                    foreach (var part in q.Split(new string[] { " · " }, StringSplitOptions.RemoveEmptyEntries)) {
                        // Commas are taken as thousands marks only, so "1,250" reads 1250; a
                        // decimal comma would be lost.
                        var p = part.Trim().Replace(",", "");
                        if (p.Length == 0) continue;
                        int sp = p.IndexOf(' ');
                        string numPart = sp < 0 ? p : p.Substring(0, sp);
                        // Everything after the first space is the unit, so "4.5 lin m" sums under
                        // "lin m".
                        string unit = sp < 0 ? "" : p.Substring(sp + 1).Trim();
                        double v;
                        // A part whose number does not parse still counts its row but adds to no
                        // sum.
                        if (!double.TryParse(numPart, NumberStyles.Float, inv, out v)) continue;
                        if (unit.Length == 0 || TableFace.IsCountWord(unit)) { total += v; continue; }
                        // units keeps first-seen order so the line lists units in the order the
                        // rows met them; sums is ordinal, so "m2" and "M2" stay apart.
                        if (!sums.ContainsKey(unit)) { sums[unit] = 0; units.Add(unit); }
                        sums[unit] += v;
                    }
                }
            // Nothing counted returns "", which hides the line.
            if (rows == 0) return "";
            string s = rows + " selected";
            // Counts print without decimals, so 2.5 no. would show as 3; a zero total is left off.
            if (total > 0) s += "  ·  " + total.ToString("N0", inv) + " no.";
            foreach (var u in units) if (sums[u] > 0) s += "  ·  " + sums[u].ToString("N1", inv) + " " + u;
            return s;
        }

        // The switch between the schedule's views: Grid for checking, Sheet as
        // it will print, Reader for reading. A press sets the one view and
        // repaints the pane, or else the open table.
        private Border BuildPaneSwitch(DataGrid grid, ScheduleType type)
        {
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                      VerticalAlignment = System.Windows.VerticalAlignment.Center };
            void view(PaneView v, string label, string tip)
            {
                var b = new Button { Content = label, Tag = v, Height = 22, Padding = new Thickness(9, 0, 9, 0),
                    Margin = new Thickness(2, 0, 0, 0), FontSize = 11.5, Cursor = System.Windows.Input.Cursors.Hand,
                    BorderThickness = new Thickness(1), Background = System.Windows.Media.Brushes.Transparent,
                    BorderBrush = System.Windows.Media.Brushes.Transparent,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0xE6, 0xE6)), ToolTip = tip };
                // Copies captured for the click handler, taken per button.
                var fv = v; var fType = type;
                b.Click += (s, e) => { SetPaneView(fv);
                    // A grid still bound to a schedule repaints in place; otherwise the type's
                    // open table is refreshed.
                    if (_gridSched.TryGetValue(grid, out var sc) && sc != null) PaintPaneBody(grid, sc);
                    else RefreshOpenTable(fType); };
                sp.Children.Add(b);
            }
            view(PaneView.Grid, "Grid", "The table, for checking — the only view you can run your eye down a column in. The picture, the code and the name stay put while the rest scrolls.");
            view(PaneView.Sheet, "Sheet", "The schedule as it will print, with the columns and look kept for it (Columns ▾ · Look ▾ on the Placing · Table tab). It opens Fit Width; Ctrl + Wheel zooms.");
            view(PaneView.Reader, "Reader", "One item per block, every ticked property a labelled chip. Nothing is ever off-screen sideways, however many columns you tick.");
            var border = new Border { Child = sp, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Kept per grid so the switch can later be found from the grid.
            _paneBtns[grid] = border;
            return border;
        }

        // The print spec the Sheet view lays out: the column set and the look
        // kept in the settings for this schedule's table, over the whole project.
        private TableSpec SchedulePrintSpec(ScheduleType t)
        {
            var avail = ScheduleBuilder.AvailableColumns(t, CountCats()) ?? new List<Column>();
            var keys = new List<string>();
            foreach (var c in avail) keys.Add(c.Key);
            // A setting that throws reads as null, so the defaults apply instead of the view
            // failing.
            Func<string, string> setting = k => {
                try { return LandscapeSuite.Data.Db.GetSetting(k); }
                catch { return null; }
            };
            var cols = TableRules.Columns(setting(TableRules.ColumnsKey(t, TableAs.Table)), keys,
                TableRules.TableDefault(t, keys, ScheduleBuilder.DefaultSelection(t, avail)));
            // The table's own text height wins; the older general height is the fallback, then 2.5
            // mm.
            string text = setting("sched_tbl_text") ?? setting("sched_text_ht");
            double mm;
            var look = new TableLook {
                TextMm = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out mm) ? TableRules.SnapText(mm) : 2.5,
                Fit = TableRules.FitOf(setting("sched_symbol_fit")),
                Total = setting("sched_tbl_total") != "0" };
            return new TableSpec { Type = t, As = TableAs.Table, Scope = TableScope.Project, Cols = cols, Look = look };
        }

        // The Sheet view: the printed table as it will print — SchedulePrintSpec
        // rebuilds the kept columns and look, SheetFrom lays it out over the
        // whole project and TablePaper paints it. It sits in a scroll view with
        // the zoom bar below; when the paper cannot be built the view says so
        // and has no bar.
        private UIElement BuildSheet(Schedule sch)
        {
            var stack = new StackPanel { Margin = new Thickness(14), HorizontalAlignment = HorizontalAlignment.Left };
            var note = new TextBlock {
                Text = "As it prints: the columns and look kept for this schedule (Columns ▾ · Look ▾ on the Placing · Table tab), the whole project. Find and folded sections do not cut a printed table.",
                FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10) };
            stack.Children.Add(note);
            FrameworkElement paper = null;
            try {
                paper = TablePaper.PaperOf(SheetFrom(
                    SchedulePrintSpec(sch.Type), true,
                    null, SchedRows()),
                    null, PaperImages.Inked);
                paper.HorizontalAlignment = HorizontalAlignment.Left;
                stack.Children.Add(paper);
            } catch (Exception ex) {
                LandscapeSuite.Core.Fault.Note("SuitePalette - the Sheet view could not be built", ex);
                stack.Children.Add(new TextBlock { FontSize = 11.5, Foreground = Hn.Br(this, "HnInk2"), TextWrapping = TextWrapping.Wrap,
                    Text = "The printed table could not be built — the fault log has why. Grid and Reader still show it." });
            }
            var sv = new ScrollViewer { Content = stack,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = Hn.Br(this, "HnSunken") };
            // With no paper there is nothing to zoom, so no bar.
            if (paper == null) return sv;
            var shell = new DockPanel { LastChildFill = true };
            var bar = SheetZoomBar(sv, stack, note, paper);
            // The bar is added first and docked bottom so the scroll view fills the rest as the
            // last child.
            DockPanel.SetDock(bar, Dock.Bottom);
            shell.Children.Add(bar);
            shell.Children.Add(sv);
            return shell;
        }

        // The Sheet view's zoom bar: smaller, the percent, larger, Fit Width and
        // 100 %. The scale is kept between sessions; Fit follows the view's
        // width, and Ctrl + Wheel steps the scale about the cursor.
        private Border SheetZoomBar(ScrollViewer sv, StackPanel stack, TextBlock note, FrameworkElement paper)
        {
            double kForZoom; bool fit = SheetZoom.Kept(out kForZoom);
            // While Fit is kept, k is only a placeholder until the first apply sets it from the
            // view's width.
            double k = fit ? 1.0 : kForZoom, kFit = 1.0;
            var pct = Hn.Number(new TextBlock { MinWidth = 46, TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, FontSize = 11, Foreground = Hn.Br(this, "HnInk2"),
                ToolTip = "The table's size on screen: 100 % is its printed size." });
            Button fitBtn = null;
            Action apply = () => { try {
                // The measure is the paper's own, taken at scale 1.
                paper.LayoutTransform = System.Windows.Media.Transform.Identity;
                paper.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                double pw = paper.DesiredSize.Width;
                kFit = SheetZoom.Fit(pw, sv.ActualWidth, 46);
                double kEff = fit ? kFit : k;
                // Storing the fit scale in k means a notch from Fit steps from where the view is,
                // not from the kept value.
                k = kEff;  // the paper falls with the width, rises back when room returns
                paper.LayoutTransform = new System.Windows.Media.ScaleTransform(kEff, kEff);
                // The note wraps to the paper's drawn width but never narrower than 240, so a tiny
                // zoom leaves it readable.
                note.MaxWidth = Math.Max(240.0, pw * kEff);
                pct.Text = SheetZoom.Percent(kEff);
                if (fitBtn != null) fitBtn.FontWeight = fit ? FontWeights.SemiBold : FontWeights.Normal;
            } catch (Exception fe) { LandscapeSuite.Core.Fault.Note("Schedules — the Sheet view's zoom", fe); } };
            Action<bool, double, System.Nullable<System.Windows.Point>> zoomTo = (toFit, z, at) => { try {
                // The point under the cursor (or the view's middle) stays put
                // across the new scale.
                double kOldZ = k > 0 ? k : 1.0;
                System.Windows.Point pf = at ?? new System.Windows.Point(sv.ViewportWidth / 2.0, sv.ViewportHeight / 2.0);
                var pz = paper.TranslatePoint(new System.Windows.Point(0, 0), stack);
                double paperLeft = pz.X + stack.Margin.Left;
                double paperTop = pz.Y + stack.Margin.Top;
                // The point under the cursor in paper units at the old scale, with the paper's
                // left edge and the stack's margin taken off; dividing by the old scale lets the
                // new scale be applied afresh.
                double ex = (sv.HorizontalOffset + pf.X - paperLeft) / kOldZ;
                double ey = (sv.VerticalOffset + pf.Y - paperTop) / kOldZ;
                fit = toFit;
                k = z;
                apply();
                // The scroll extent must already reflect the new scale, or ScrollTo clamps the
                // offset against the old, smaller extent.
                sv.UpdateLayout();
                // The offsets are re-derived from the point's position in unscaled paper units: at
                // k 1.0 a point 300 px into the paper, zoomed to 1.5, lands 450 px in, so the
                // offset moves by 150 minus nothing else and the point stays under the cursor.
                sv.ScrollToHorizontalOffset(Math.Max(0, ex * k + paperLeft - pf.X));
                sv.ScrollToVerticalOffset(Math.Max(0, ey * k + paperTop - pf.Y));
                SheetZoom.Keep(fit, k);
                } catch (Exception ez) { LandscapeSuite.Core.Fault.Note("Schedules — the Sheet view's zoom", ez); } };
            // A notch steps the scale; a step that crosses the fit lands on Fit.
            Action<bool, System.Nullable<System.Windows.Point>> notch = (up, at) => {
                double to = SheetZoom.Next(k, up);
                // A step that would pass the fit scale snaps to Fit instead, so the user can
                // always land exactly on it by wheel.
                if (SheetZoom.BackToFit(to, kFit, up)) zoomTo(true, kFit, at);
                else zoomTo(false, to, at);
            };
            Func<string, string, Action, Button> flat = (text, tip, act) => {
                var b = new Button { Content = text, Height = 20, MinWidth = 24, Padding = new Thickness(7, 0, 7, 0),
                    FontSize = 11, Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = tip };
                if (TryFindResource("HnToolBtn") is System.Windows.Style flatSt) b.Style = flatSt;  // the suite's flat button
                b.Click += (s, e) => { e.Handled = true; act(); };
                return b;
            };
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                       HorizontalAlignment = HorizontalAlignment.Right };
            row.Children.Add(flat("−", "Smaller (Ctrl + Wheel down).", () => notch(false, null)));
            row.Children.Add(pct);
            row.Children.Add(flat("+", "Larger (Ctrl + Wheel up).", () => notch(true, null)));
            fitBtn = flat("Fit Width", "The whole table width in the pane.", () => zoomTo(true, kFit, null));
            fitBtn.Margin = new Thickness(10, 0, 0, 0);
            row.Children.Add(fitBtn);
            row.Children.Add(flat("100 %", "The table at its printed size on the screen.", () => zoomTo(false, 1.0, null)));
            sv.SetValue(Hn.CtrlWheelScalesProperty, true);
            sv.PreviewMouseWheel += (s, e) => {
                if (e.Handled || e.Delta == 0) return;
                if ((System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == 0) return;
                // Handled here in Preview so the ScrollViewer does not also scroll the content on
                // a Ctrl notch.
                e.Handled = true;
                notch(e.Delta > 0, e.GetPosition(sv));
            };
            // Fit is the whole width in the pane: it follows the view as it
            // widens and narrows.
            sv.SizeChanged += (s, e) => {
                // Sub-pixel width jitter is ignored so layout passes do not loop through apply;
                // outside Fit a resize leaves the scale alone.
                if (fit && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5) apply();
            };
            // The first apply runs before the view has a width; Loaded applies again once
            // ActualWidth is real.
            sv.Loaded += (s, e) => apply();
            apply();
            return new Border { Child = row,
                                Padding = new Thickness(8, 3, 8, 3),
                                BorderThickness = new Thickness(0, 1, 0, 0),
                                BorderBrush = Hn.Br(this, "HnDivider"),
                                Background = Hn.Br(this, "HnWindow") };
        }

        // The Reader view: one item per block, every property the designer
        // ticked a labelled chip, the symbol and photo as thumbnails, the row's
        // delta its stripe. Section rows head each band; the merged subline
        // rows are skipped.
        private UIElement BuildReader(Schedule sch)
        {
            var items = new List<object>();
            // Rows come with folded sections honoured; each band becomes a header, its chevron
            // showing whether it is folded.
            foreach (var row in PaneRows(sch, true, out _, out _)) {
                if (row is PaneBand b) {
                    items.Add(new ReaderSection { Text = b.Name, Tally = b.Tally,
                        Chevron = b.Folded ? "▶" : "▼" });
                    continue;
                }
                // Merged subline rows belong to the item above and would appear twice as cards.
                if (((IDictionary<string, Cell>)row).ContainsKey("__subline")) continue;
                items.Add(BuildReaderItem((IDictionary<string, Cell>)row, sch));
            }
            var list = new ListBox {
                ItemsSource = items, SelectionMode = SelectionMode.Extended,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x2B, 0x2B, 0x2B)),
                BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Pixel);
            // Item scrolling stays on, in pixel steps, so the list keeps
            // virtualizing; there is no sideways scroll.
            ScrollViewer.SetCanContentScroll(list, true);
            // Disabled, not hidden, so cards wrap to the pane's width instead of running off
            // sideways.
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            // The DataTemplates and the item style come from CntPanel's resources.
            try {
                var res = CntPanel != null ? CntPanel.Resources : null;
                if (res != null) {
                    list.Resources["ReaderSectionTpl"] = res["ReaderSectionTpl"];
                    list.Resources["ReaderItemTpl"] = res["ReaderItemTpl"];
                    list.ItemContainerStyle = res["ReaderRow"] as Style;
                }
            } catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette - the reader's templates were not found", ex); }
            // The selector picks between the section and item templates copied in above; if those
            // were not found the items fall back to default rendering.
            list.ItemTemplateSelector = new ReaderTemplates();
            // A click on a section row folds or unfolds that section in the
            // pane's state and repaints the open table.
            var t = sch.Type;
            list.PreviewMouseLeftButtonDown += (s, e) => {
                if (!(e.OriginalSource is DependencyObject d)) return;
                if (!(ItemsControl.ContainerFromElement(list, d) is ListBoxItem li)) return;
                if (!(li.DataContext is ReaderSection sec)) return;
                // Handled so the section row is never selected and so adds nothing to the total.
                e.Handled = true;
                var st = PaneStateOf(t);
                // Remove returns false when the section was open, so one call toggles; sections
                // are keyed by their text, so two with the same name fold together.
                if (!st.Folded.Remove(sec.Text)) st.Folded.Add(sec.Text);
                RefreshOpenTable(t);
            };
            list.SelectionChanged += (s, e) => PaintSelectionTotal(t);
            // The last reader built for a type is the one PaintSelectionTotal reads.
            _readerList[t] = list;
            return list;
        }

        private ReaderItem BuildReaderItem(IDictionary<string, Cell> row, Schedule sch)
        {
            var it = new ReaderItem();
            string Txt(string k) => row.TryGetValue(k, out var c) && c != null ? (c.Text ?? "") : "";
            it.Name = Txt("name");
            // The botanical name stands in when a row has no common name.
            if (it.Name.Length == 0) it.Name = Txt("botanical_name");
            it.Code = Txt("code");
            it.Qty = Txt("qty");
            it.Photo = PickThumb(row, sch, CellKind.Photo);
            it.Symbol = PickThumb(row, sch, CellKind.Symbol);
            string key = RowKey(row, sch.Type);
            Mark m = MarkFor(key, RowValue(row));
            it.Delta = DeltaText(key, it.Qty, m, row, sch);
            // The delta brush is only seen when the delta text shows; an unmarked row with a delta
            // takes the changed colour.
            it.DeltaBrush = m == Mark.Added ? StripeAdded : StripeChanged;
            it.DeltaVis = string.IsNullOrEmpty(it.Delta) ? Visibility.Collapsed : Visibility.Visible;
            it.Stripe = m == Mark.Changed ? StripeChanged : (m == Mark.Added ? StripeAdded : StripeNone);
            // Every other ticked property is a chip, in the schedule's column
            // order, labelled with the column's header.
            foreach (var c in sch.Columns) {
                if (c.Kind != CellKind.Text) continue;
                string k = c.Key;
                // These four are shown in the card's head, so they are not repeated as chips;
                // empty values make no chip.
                if (k == "name" || k == "botanical_name" || k == "code" || k == "qty") continue;
                string v = Txt(k);
                if (v.Length == 0) continue;
                string label = ScheduleBuilder.Head(c.Header, sch.HeaderCase);
                it.Chips.Add(new ReaderChip { Label = label, Value = v });
            }
            return it;
        }
    }
}
