/*
 * Builds a small note card in code and shows it without taking focus from AutoCAD. The constructor
 * lays out a title strip with a close button, a body with one or two wrapped texts and an optional
 * row of action buttons. Once the window handle exists, it adds the no-activate and tool-window
 * styles, places the card at the bottom right of AutoCAD's main window and installs the
 * mouse-activation hook. ShowNow sets a deadline from NoteRules.LifeOf and starts a one-second
 * timer that closes the card once the deadline passes. Shorten can only move that deadline
 * earlier, and closing stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>The notes surface: an owned, borderless, non-activating
    /// window at the bottom right of AutoCAD, carrying inline buttons.
    /// WS_EX_NOACTIVATE and a WM_MOUSEACTIVATE hook answering NOACTIVATE
    /// keep a click from taking the foreground from AutoCAD. It closes
    /// when a button acts or its life ends.</summary>
    internal sealed class SeatNoteCard : Window
    {
        /// <summary>
        /// Fixed width in device-independent units that Place also subtracts from the right edge: a
        /// right edge at 1920 gives Left = 1920 − 340 − 18 = 1562.
        /// </summary>
        public const double CardW = 340;
        readonly DispatcherTimer _timer;
        /// <summary>
        /// UTC deadline, set only by ShowNow. A Shorten made before ShowNow is overwritten when
        /// ShowNow sets the deadline.
        /// </summary>
        DateTime _until;
        internal readonly Notice Notice;
        /// <summary>
        /// Set by CloseQuiet before it calls Close, so the flag is already true while Closed
        /// handlers run; the close button and link buttons leave it false.
        /// </summary>
        internal bool Quiet;

        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        /// <summary>
        /// Standard Win32 values: the extended-style index, the no-activate and tool-window style
        /// bits, the mouse-activation message and its no-activate answer.
        /// </summary>
        const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000,
                  WS_EX_TOOLWINDOW = 0x00000080,
                  WM_MOUSEACTIVATE = 0x0021, MA_NOACTIVATE = 3;
        struct RECT { public int Left, Top, Right, Bottom; }

        internal SeatNoteCard(ResourceDictionary kit, Notice notice, string title, string text,
                              string text2, IList<KeyValuePair<string, Action>> links)
        {
            Notice = notice;
            if (kit != null) Resources = kit;
            Title = title ?? Brand.Product;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // Together with Focusable = false, this keeps Show from moving activation or keyboard
            // focus to the card.
            ShowActivated = false;
            Focusable = false;
            Topmost = false;
            Width = CardW;
            // Only the height follows the content, so Place has to read ActualHeight after a
            // layout pass.
            SizeToContent = SizeToContent.Height;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            Background = Hn.Br(this, "HnWindow");
            Foreground = Hn.Br(this, "HnInk");
            BorderBrush = Hn.Br(this, "HnEdge2");
            BorderThickness = new Thickness(1);
            // If AutoCAD's main window cannot be reached, the error is swallowed and the card is
            // shown without an owner.
            try { new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }

            var panel = new StackPanel();
            var chrome = new DockPanel { Height = 26, Background = Hn.Br(this, "HnStrip"), LastChildFill = true };
            var close = new Button
            {
                Content = "\u2715", Width = 26, Height = 22, Focusable = false,
                Style = (Style)FindResource("HnBtnSmall"),
                Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = notice != null && notice.Answers ? "Close the note (the Projects and Drawings windows keep the answers)" : "Close the note"
            };
            close.Click += (s, e) => { Close(); };
            DockPanel.SetDock(close, Dock.Right);
            chrome.Children.Add(close);
            chrome.Children.Add(new TextBlock
            {
                Text = "ⓘ  " + Title, Foreground = Hn.Br(this, "HnInk2"),
                FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 8, 0), TextTrimming = TextTrimming.CharacterEllipsis
            });
            panel.Children.Add(chrome);

            var body = new StackPanel { Margin = new Thickness(12, 8, 12, 10) };
            body.Children.Add(new TextBlock
            {
                Text = text ?? "", TextWrapping = TextWrapping.Wrap,
                Foreground = Hn.Br(this, "HnInk")
            });
            if (!string.IsNullOrEmpty(text2))
                body.Children.Add(new TextBlock
                {
                    Text = text2, TextWrapping = TextWrapping.Wrap, FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(0, 3, 0, 0)
                });
            // Each pair becomes one button whose label is the key and whose click runs the value.
            // The first button gets the primary style.
            if (links != null && links.Count > 0)
            {
                var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                bool first = true;
                foreach (var ln in links)
                {
                    var act = ln.Value;
                    var word = ln.Key;
                    var b = new Button
                    {
                        Content = word, Focusable = false, Height = 22,
                        Padding = new Thickness(9, 0, 9, 0), Margin = new Thickness(0, 0, 6, 0),
                        Style = (Style)FindResource(first ? "HnPrimary" : "HnBtnSmall")
                    };
                    b.Click += (s, e) =>
                    {
                        // The card closes before the action runs, so it is gone even if the action
                        // throws. A failure is recorded through Fault.Note under the button's
                        // label.
                        Close();
                        try { if (act != null) act(); }
                        catch (Exception ex) { Fault.Note("SeatNoteCard — " + word, ex); }
                    };
                    row.Children.Add(b);
                    first = false;
                }
                body.Children.Add(row);
            }
            panel.Children.Add(body);
            Content = panel;
            NeverGrow.Hold(this);

            // SourceInitialized is the first point where the window handle exists, which
            // SetWindowLong, GetWindowRect-based placement and the message hook all need.
            SourceInitialized += (s, e) =>
            {
                NoActivate();
                Place();
                try { HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)
                          .AddHook(NoMouseActivate); }
                catch { }
            };
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) =>
            {
                // The deadline is checked only on ticks, so the card can close up to about a
                // second after it.
                if (DateTime.UtcNow >= _until) { try { Close(); } catch { } }
            };
            Closed += (s, e) => _timer.Stop();
        }

        internal void ShowNow()
        {
            _until = DateTime.UtcNow + NoteRules.LifeOf(Notice);
            Show();
            _timer.Start();
        }

        /// <summary>Never ride past the given time: the end only ever
        /// moves earlier.</summary>
        internal void Shorten(TimeSpan left)
        {
            // With 30 seconds left, Shorten(10 s) moves the deadline to 10 seconds from now, and a
            // later Shorten(60 s) leaves it there.
            DateTime t = DateTime.UtcNow + left;
            if (t < _until) _until = t;
        }

        /// <summary>The one quiet dismissal: marks the card Quiet, then
        /// closes it.</summary>
        internal void CloseQuiet()
        {
            Quiet = true;
            try { Close(); } catch { }
        }

        void NoActivate()
        {
            try
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                // The new bits are ORed into the current extended style, so the styles WPF already
                // set are kept.
                SetWindowLong(h, GWL_EXSTYLE,
                              GetWindowLong(h, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            }
            catch { }
        }

        /// <summary>Refuse activation at the mouse's own answer, upstream of
        /// WS_EX_NOACTIVATE.</summary>
        static IntPtr NoMouseActivate(IntPtr hwnd, int msg, IntPtr wParam,
                                      IntPtr lParam, ref bool handled)
        {
            if (msg == WM_MOUSEACTIVATE)
            {
                // Marking the message handled stops WPF's default processing, so the window is
                // never activated by a click.
                handled = true;
                return new IntPtr(MA_NOACTIVATE);
            }
            // Every other message goes on to normal processing, because handled stays false.
            return IntPtr.Zero;
        }

        void Place()
        {
            try
            {
                double br, bb;
                RECT r;
                PresentationSource src = PresentationSource.FromVisual(this);
                // If there is no composition target yet or GetWindowRect fails, the card is placed
                // against the screen work area instead.
                if (src != null && src.CompositionTarget != null
                    && GetWindowRect(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, out r))
                {
                    // GetWindowRect returns device pixels, and this converts them to WPF units: at
                    // 150% scaling, 2880 pixels becomes 1920.
                    Point bottomRight = src.CompositionTarget.TransformFromDevice.Transform(
                        new Point(r.Right, r.Bottom));
                    br = bottomRight.X;
                    bb = bottomRight.Y;
                }
                else
                {
                    Rect work = SystemParameters.WorkArea;
                    br = work.Right;
                    bb = work.Bottom;
                }
                // The layout pass makes ActualHeight reflect the content. If the height is still
                // 0, 120 is used.
                UpdateLayout();
                double h = ActualHeight > 0 ? ActualHeight : 120;
                Left = br - CardW - 18;
                // A bottom at 1080 with a 100-unit card gives Top = 1080 − 64 − 100 = 916.
                Top = bb - 64 - h;                               // clear of AutoCAD's status bar
            }
            catch
            {
                // On any exception, the card uses a fixed offset of 200 from the work area's
                // bottom, whatever its height.
                Rect work = SystemParameters.WorkArea;
                Left = work.Right - CardW - 18;
                Top = work.Bottom - 200;
            }
        }

        /// <summary>
        /// Static readonly, so it holds whatever NoteRules.StateLasts was when this class was first
        /// initialized.
        /// </summary>
        internal static readonly TimeSpan Lasts = NoteRules.StateLasts;
        internal static readonly TimeSpan WhileOthersWait = TimeSpan.FromSeconds(20);
    }
}
