using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A small floating label that FOLLOWS the mouse pointer — a "tag at the cursor", not a tooltip.
    /// A tooltip shows only by hovering an EXISTING control, but picking in the drawing is not a control.
    /// So a timer follows the cursor and renders its current value in a tiny window.
    ///
    /// Where the mouse is can be swapped through <see cref="CursorSeam"/>; what to show comes from the
    /// function handed to the constructor.
    /// </summary>
    public sealed class CursorTag : Window
    {
        // ── The seam ──────────────────────────────────────────────────────────────────────────────
        /// <summary>Where the mouse is right now, in DIPs on the virtual screen. When null, the tag reads
        /// the Win32 cursor position and converts it to DIPs itself. Reassignable at runtime.</summary>
        internal static Func<Point> CursorSeam;

        // ── Win32 ─────────────────────────────────────────────────────────────────────────────────
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_TRANSPARENT = 0x00000020;   // clicks pass through
        public const int WS_EX_TOOLWINDOW = 0x00000080;    // no taskbar entry
        /// <summary>
        /// Layered goes with AllowsTransparency; without it WS_EX_TRANSPARENT alone does not make
        /// the window click-through.
        /// </summary>
        public const int WS_EX_LAYERED = 0x00080000;
        public const int WS_EX_NOACTIVATE = 0x08000000;    // never take focus from the app underneath

        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT p);
        [DllImport("user32.dll")] private static extern bool IsChild(IntPtr parent, IntPtr child);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr h, int i, int v);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        // The tag sits just off the pointer so it never covers what is being pointed at.
        public const double OffX = 18;
        public const double OffY = 20;

        private readonly TextBlock _text;
        private readonly DispatcherTimer _timer;
        private readonly Func<string> _read;
        private readonly Func<Point, bool> _hideOver;

        public CursorTag(ResourceDictionary kit, Func<string> read, Func<Point, bool> hideOver)
        {
            _read = read;
            _hideOver = hideOver;
            // Only a non-null kit replaces the resources, so Hn.Br lookups below resolve against
            // the catalog when it is given.
            if (kit != null) Resources = kit;

            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            IsHitTestVisible = false;          // redundant with WS_EX_TRANSPARENT, but cheap insurance
            Topmost = false;
            SizeToContent = SizeToContent.Manual;
            MinWidth = 0; MinHeight = 0;       // neutralise the MinWidth/MinHeight a theme may have set
            Title = "At the Cursor";

            _text = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"), FontSize = 11,
                Foreground = Hn.Br(this, "HnInk"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.None,
            };
            Content = new Border
            {
                // A framed face in the application's own ink, so it reads as belonging to it.
                Background = Hn.Br(this, "HnSunken"),
                BorderBrush = Hn.Br(this, "HnDivider"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(6, 1, 6, 2),
                Child = _text,
                IsHitTestVisible = false,
            };

            // The extended styles need a real window handle, which exists only from
            // SourceInitialized on.
            SourceInitialized += (a, b) => NoActivateNoHit();

            // Background priority at 40 ms, about 25 ticks a second, so following the pointer
            // never competes with input or rendering.
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(40) };
            _timer.Tick += (a, b) => Follow();
            // Stopping on close keeps a tick from touching a window that no longer exists.
            Closed += (a, b) => _timer.Stop();
        }

        /// <summary>What the tag currently says — for the headless self-test.</summary>
        public string Line { get { return _text.Text; } }

        /// <summary>Begin following.</summary>
        public void Start() { if (!_timer.IsEnabled) _timer.Start(); Follow(); }
        public void Stop()
        {
            _timer.Stop();
            // Hide on any stop, so a stale label does not survive being switched off.
            try { if (IsVisible) Hide(); } catch { }
        }

        /// <summary>Whether the tag is following — for the headless self-test.</summary>
        public bool Following { get { return _timer.IsEnabled; } }

        // internal, not private: the self checks drive exactly the loop the timer drives.
        internal void Follow()
        {
            try
            {
                // The value is read fresh on every tick, so it stays in step with what is being picked.
                string value = null;
                // A throwing reader counts as "nothing to show" and hides the tag instead of
                // stopping it.
                if (_read != null) { try { value = _read(); } catch { value = null; } }
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (IsVisible) Hide();
                    return;
                }
                // Text and size change only when the value changes, so an unchanged label costs no
                // layout per tick.
                if (_text.Text != value)
                {
                    _text.Text = value;
                    Fit();
                }

                Point pt;
                // With the seam set, the drawing-window check is skipped, so a test point is
                // always shown unless the hide test says otherwise.
                if (CursorSeam != null) pt = CursorSeam();
                else
                {
                    POINT px;
                    // A failed cursor read leaves the tag where it is for this tick.
                    if (!GetCursorPos(out px)) return;
                    // Over another application the tag hides, so it never floats over foreign
                    // windows.
                    if (!OverDrawing(px)) { if (IsVisible) Hide(); return; }
                    pt = ToDips(new Point(px.X, px.Y));
                }

                // Never over another of the application's own windows.
                if (_hideOver != null && _hideOver(pt)) { if (IsVisible) Hide(); return; }

                if (!IsVisible) Show();   // ShowActivated=false: raising it never steals the AutoCAD window

                // The whole virtual screen, so the flip tests in Spot use all monitors; WorkArea
                // only when the virtual width reads zero.
                Rect screen = SystemParameters.VirtualScreenWidth > 0
                    ? new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                               SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)
                    : SystemParameters.WorkArea;
                // The tag's own measure; a fallback size before the first layout.
                double w = ActualWidth > 0 ? ActualWidth : 130;
                // Before the first layout ActualWidth/Height are 0; 130 x 19 stands in so the
                // first placement still flips correctly.
                double h = ActualHeight > 0 ? ActualHeight : 19;

                Point spot = Spot(pt, w, h, screen);
                double x = spot.X, y = spot.Y;

                // Only when it actually moves: the same position needs no update.
                if (System.Math.Abs(Left - x) > 0.5) Left = x;
                if (System.Math.Abs(Top - y) > 0.5) Top = y;
            }
            catch (Exception e) { Fault.Note("CursorTag — the tag did not follow", e); Stop(); }
        }

        /// <summary>Sizes the window to the text plus padding, so the frame hugs the content exactly.</summary>
        private void Fit()
        {
            var fe = Content as FrameworkElement;
            if (fe == null) return;
            // Measured at infinite size so the text is never wrapped or trimmed; rounding up
            // avoids clipping the last pixel.
            fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Width = Math.Ceiling(fe.DesiredSize.Width);
            Height = Math.Ceiling(fe.DesiredSize.Height);
        }

        /// <summary>Converts device pixels to WPF DIPs. Uses the window's own presentation source when there is
        /// one, and falls back to a temporary source before the window exists.</summary>
        private Point ToDips(Point px)
        {
            try
            {
                var src = PresentationSource.FromVisual(this);
                if (src != null && src.CompositionTarget != null)
                    return src.CompositionTarget.TransformFromDevice.Transform(px);

                // A throwaway HwndSource gives the monitor's DPI transform when the tag has no
                // source of its own yet; disposed at once.
                using (var probe = new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters()))
                    return probe.CompositionTarget.TransformFromDevice.Transform(px);
            }
            catch { return px; }
        }

        /// <summary>Styles the window itself: transparent to the mouse, unfocusable, no taskbar entry, and owned
        /// by the AutoCAD main window when that is available.</summary>
        private void NoActivateNoHit()
        {
            try
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                // A failure (no main window yet) leaves the ShowInTaskbar=false fallback in force.
                try { helper.Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
                IntPtr hwnd = helper.Handle;
                int ex = GetWindowLong(hwnd, GWL_EXSTYLE);
                // The existing extended styles are kept and the four flags are OR-ed in.
                SetWindowLong(hwnd, GWL_EXSTYLE, ex | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_LAYERED);
            }
            catch (Exception e) { Fault.Note("CursorTag — the tag's styles were not set", e); }
        }

        /// <summary>The window's current extended styles — for the headless self-test, which must prove the tag is
        /// click-through and focus-proof rather than merely assume it.</summary>
        public int ExStyle
        {
            // Answers 0 when the handle cannot be read, which the self-test sees as no styles set.
            get { try { return GetWindowLong(new System.Windows.Interop.WindowInteropHelper(this).Handle, GWL_EXSTYLE); } catch { return 0; } }
        }

        /// <summary>True when the pointer is over the active document's window or one of its children, not over
        /// another application. Answers true whenever it cannot tell.</summary>
        private static bool OverDrawing(POINT p)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Answering true when unsure keeps the tag showing rather than silently missing.
                if (doc == null || doc.Window == null) return true;   // no drawing → nothing else to gate on
                IntPtr acad = doc.Window.Handle;
                IntPtr under = WindowFromPoint(p);
                if (acad == IntPtr.Zero || under == IntPtr.Zero) return true;
                // Drawing views are child windows of the document window, so the pointer over any
                // of them counts.
                return under == acad || IsChild(acad, under);
            }
            catch { return true; }
        }

        /// <summary>Where to put the tag for a pointer at <paramref name="at"/>: to the left of the pointer by
        /// <see cref="OffX"/> and below it by <see cref="OffY"/>, flipped to the right when it would run off the
        /// left edge and above when it would run off the bottom edge. Pure, no static state.</summary>
        public static Point Spot(Point at, double w, double h, Rect screen)
        {
            // Example: pointer at x 300, width 130 gives 300 - 18 - 130 = 152; at x 100 it would
            // be -48, so it flips to 118.
            double nx = at.X - OffX - w;
            double y = at.Y + OffY;
            if (nx < screen.Left) nx = at.X + OffX;          // would run off the left  — flip
            // Only the left and bottom edges are checked; right and top are not.
            if (y + h > screen.Bottom) y = at.Y - OffY - h;  // would run off the bottom — flip
            return new Point(nx, y);
        }
    }
}
