/*
 * A borderless, modeless list of sheets, sized to its page. Fill draws one ChooserPage (head,
 * optional body, rows, foot) and sets the window's height from its row count. The caller's three
 * hooks decide what a pressed row, the "all" row and the page's act do. The opening page is kept
 * as _own, so the "all" row can swap in another page and Back returns to the first. DropAt places
 * and shows the window and stamps the time. That stamp lets the Deactivated handler take back a
 * focus loss in the first 400 ms; a later loss, Esc, opening a sheet or the act closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// As It Prints — the chooser of sheets: the sheets a work drawing is on (or, through the
    /// "all" row, every sheet of the project), one row each. A row opens its sheet; the page's
    /// act makes the drawing's sheets. A modeless window owned by AutoCAD that closes when it
    /// loses focus or on Esc.
    /// </summary>
    internal sealed class SheetChooser : Window
    {
        /// <summary>
        /// Sizes in device-independent units; Fill adds head, body, rows and foot to get the
        /// window's height.
        /// </summary>
        public const double ChooserW = 420;
        public const double HeadH = 34;
        public const double RowH = 44;
        public const double FootH = 28;
        /// <summary>
        /// At most nine rows count toward the height; any more scroll.
        /// </summary>
        public const int RowsShown = 9;

        private readonly ChooserPage _own;
        private readonly TextBlock _head = new TextBlock();
        private readonly TextBlock _body = new TextBlock();
        private readonly StackPanel _rows = new StackPanel();
        private readonly DockPanel _foot = new DockPanel { LastChildFill = true };
        /// <summary>
        /// Until DropAt stamps it, Now minus MaxValue is negative and so under 400 ms: a
        /// deactivation before then is always taken back and never closes the window.
        /// </summary>
        private DateTime _opened = DateTime.MaxValue;

        /// <summary>The page of every sheet of the project, for the "all" row.</summary>
        public Func<ChooserPage> AllPage;
        /// <summary>A sheet's row pressed: its drawing opens on its layout.</summary>
        public Action<SheetEntry> Open;
        /// <summary>The page's act: make this drawing's sheets.</summary>
        public Action MakeSheets;

        public SheetChooser(ResourceDictionary kit, ChooserPage page)
        {
            // Set before any Hn.Br lookup, so the brushes come from the given kit.
            if (kit != null) Resources = kit;
            // A null page becomes an empty one, so Fill and Back always have a page to draw.
            _own = page ?? new ChooserPage();
            Title = "As It Prints";
            // No frame and no resizing; the width is fixed and Fill sets the height.
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.Manual;
            Width = ChooserW;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 12;
            Background = Hn.Br(this, "HnWindow");
            Foreground = Hn.Br(this, "HnInk");
            BorderBrush = Hn.Br(this, "HnEdge");
            BorderThickness = new Thickness(1);
            try
            {
                // Owned by the AutoCAD main window so it stays above it; on failure it is left
                // unowned.
                new System.Windows.Interop.WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }

            var root = new DockPanel { LastChildFill = true };
            var head = new StackPanel { Margin = new Thickness(10, 6, 10, 6) };
            _head.FontWeight = FontWeights.SemiBold;
            _head.TextTrimming = TextTrimming.CharacterEllipsis;
            _body.FontSize = 10.5;
            _body.TextWrapping = TextWrapping.Wrap;
            _body.Foreground = Hn.Br(this, "HnInk2");
            head.Children.Add(_head);
            head.Children.Add(_body);
            var headBorder = new Border { Child = head, BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1) };
            DockPanel.SetDock(headBorder, Dock.Top);
            root.Children.Add(headBorder);

            var footBorder = new Border { Child = _foot, Height = FootH, Background = Hn.Br(this, "HnStatus"),
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0) };
            DockPanel.SetDock(footBorder, Dock.Bottom);
            root.Children.Add(footBorder);

            // Horizontal scrolling off keeps each row to the window's width, so long lines end in
            // an ellipsis instead of widening the list.
            root.Children.Add(new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false });
            Content = root;

            // Handled in the preview pass, so Esc closes the window whichever child has the focus.
            PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
            Deactivated += (a, b) =>
            {
                // The deactivation that opening itself can set off is taken back.
                if ((DateTime.Now - _opened).TotalMilliseconds < 400) { try { Activate(); } catch { } return; }
                // Any later focus loss closes the chooser; a failing Close is ignored.
                try { Close(); } catch { }
            };
            Fill(_own);
        }

        /// <summary>One page shown: its words, its rows, and its act or its way back.</summary>
        private void Fill(ChooserPage page)
        {
            _head.Text = page.Head ?? "";
            _body.Text = page.Body ?? "";
            // The body is collapsed when empty, matching the 18 that Fill adds to the height only
            // when there is a body.
            _body.Visibility = string.IsNullOrEmpty(page.Body) ? Visibility.Collapsed : Visibility.Visible;
            _rows.Children.Clear();
            // Only the row whose index equals Picked gets the selected background; a Picked
            // outside the rows marks none.
            for (int i = 0; i < page.Rows.Count; i++) _rows.Children.Add(Row(page.Rows[i], i == page.Picked));
            // An empty page shows one line instead, and the height formula still leaves one row's
            // room for it.
            if (page.Rows.Count == 0)
                _rows.Children.Add(new TextBlock { Text = page.NoSheet ? "This drawing is on no sheet yet." : "No sheet to show.",
                    Foreground = Hn.Br(this, "HnInk2"), Margin = new Thickness(10, 12, 10, 12) });

            _foot.Children.Clear();
            // Back wins over the act: a page with a way back shows no act link, and Back always
            // returns to the opening page.
            if (page.Back)
                _foot.Children.Add(Link("‹ Back", () => Fill(_own), Dock.Left));
            else if (!string.IsNullOrEmpty(page.Act) && MakeSheets != null)
                _foot.Children.Add(Link(page.Act, () => { Close(); MakeSheets(); }, Dock.Right));
            // Added last, so it fills the room between whichever link is docked left or right.
            _foot.Children.Add(new TextBlock { Text = page.Foot ?? "", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis });
            // With no body and 3 rows: 34 + 0 + 3 × 44 + 28 + 2 = 196. With 15 rows the rows are
            // capped at 9, giving 460, and the rest scroll. With 0 rows, one row's room is kept.
            Height = HeadH + (string.IsNullOrEmpty(page.Body) ? 0 : 18)
                + Math.Max(1, Math.Min(RowsShown, page.Rows.Count)) * RowH + FootH + 2;
        }

        private UIElement Row(ChooserRow r, bool picked)
        {
            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
            var top = new DockPanel { LastChildFill = true };
            // The chip is docked right before Line1 is added, so Line1 fills what is left and
            // trims.
            if (!string.IsNullOrEmpty(r.Chip))
            {
                var chip = new TextBlock { Text = r.Chip, FontSize = 10.5, Foreground = Hn.Br(this, "HnInk2"),
                    Margin = new Thickness(8, 0, 0, 0) };
                DockPanel.SetDock(chip, Dock.Right);
                top.Children.Add(chip);
            }
            top.Children.Add(new TextBlock { Text = r.Line1 ?? "", FontWeight = r.ShowsThis ? FontWeights.Bold : FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis });
            txt.Children.Add(top);
            txt.Children.Add(new TextBlock { Text = r.Line2 ?? "", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk2"),
                TextTrimming = TextTrimming.CharacterEllipsis });
            var row = new Border
            {
                Child = txt, Height = RowH, Cursor = Cursors.Hand,
                Background = picked ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent,
                BorderBrush = Hn.Br(this, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1)
            };
            row.MouseEnter += (a, b) => row.Background = Hn.Br(this, "HnSel");
            // Leaving the row restores its own state, so the picked row stays marked after hover.
            row.MouseLeave += (a, b) => row.Background = picked ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent;
            row.MouseLeftButtonUp += (a, b) =>
            {
                try
                {
                    // The "all" row swaps the page within the same window; a null from AllPage
                    // leaves the current page showing.
                    if (r.AllRow)
                    {
                        // The whole project's sheets, without leaving the drawing.
                        ChooserPage all = AllPage != null ? AllPage() : null;
                        if (all != null) Fill(all);
                        return;
                    }
                    // A row with no entry, or no Open hook, does nothing, and the window stays
                    // open.
                    if (r.E == null || Open == null) return;
                    // The chooser closes first, then the sheet's drawing opens.
                    Close();
                    Open(r.E);
                }
                catch (Exception e) { Fault.Note("SheetChooser — a row", e); }
            };
            return row;
        }

        private TextBlock Link(string words, Action act, Dock dock)
        {
            var t = new TextBlock { Text = words, Cursor = Cursors.Hand, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk"), Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            // A failing act is noted through Fault, not thrown out of the mouse handler.
            t.MouseLeftButtonUp += (a, b) => { try { act(); } catch (Exception e) { Fault.Note("SheetChooser — " + words, e); } };
            DockPanel.SetDock(t, dock);
            return t;
        }

        /// <summary>Open dropping from the anchor's lower corner; else at the screen point given;
        /// else in the middle of the screen.</summary>
        public void DropAt(FrameworkElement anchor, double? x, double? y)
        {
            // Manual, so the Left and Top set below take effect.
            WindowStartupLocation = WindowStartupLocation.Manual;
            try
            {
                double left, top;
                if (anchor != null && anchor.IsLoaded && PresentationSource.FromVisual(anchor) != null)
                {
                    // PointToScreen gives device pixels; the transform turns them into the units
                    // Left and Top use. At 150% scaling, 300 pixels become 200.
                    var dpi = PresentationSource.FromVisual(anchor).CompositionTarget.TransformFromDevice;
                    var at = dpi.Transform(anchor.PointToScreen(new Point(0, anchor.ActualHeight)));
                    // The window drops from the anchor's lower-left corner, 2 units below it.
                    left = at.X; top = at.Y + 2;
                }
                else if (x.HasValue && y.HasValue)
                {
                    left = x.Value; top = y.Value;
                }
                else
                {
                    var work = SystemParameters.WorkArea;
                    left = work.Left + (work.Width - Width) / 2;
                    top = work.Top + (work.Height - Height) / 2;
                }
                var work2 = SystemParameters.WorkArea;
                // The window is clamped onto the screen. Left stays between 0 and the virtual
                // screen's width minus its own: with 1920 wide and Width 420, a left of 1700
                // becomes 1500. Top stays above the work area's bottom, clear of the taskbar.
                Left = Math.Max(0, Math.Min(SystemParameters.VirtualScreenWidth - Width, left));
                Top = Math.Max(0, Math.Min(work2.Bottom - Height, top));
            }
            catch { WindowStartupLocation = WindowStartupLocation.CenterScreen; }
            // Stamped just before Show, so the 400 ms guard covers the deactivation that Show and
            // Activate can set off.
            _opened = DateTime.Now;
            Show();
            try { Activate(); } catch { }
        }
    }
}
