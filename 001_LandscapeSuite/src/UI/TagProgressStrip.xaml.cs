using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LandscapeSuite.UI
{
    /// <summary>The place a Tag All is in. Its face is set from TagProgress — this only moves it.</summary>
    public partial class TagProgressStrip : Window
    {
        private readonly DispatcherTimer _slide;
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

        public TagProgressStrip() : this("Tag All") { }
        public TagProgressStrip(string runName)
        {
            InitializeComponent();
            Topmost = true;
            RunName.Text = string.IsNullOrEmpty(runName) ? "Tag All" : runName;
            Title = RunName.Text;
            // The words always say what a count is — a lone 0 means nothing on its own.
            KOk.Text = "— Fit"; KAm.Text = "— Past Limits"; KRd.Text = "— Clashing";
            _slide = new DispatcherTimer(DispatcherPriority.Render, Dispatcher) { Interval = TimeSpan.FromMilliseconds(40) };
            _slide.Tick += (s, e) => Slide();
            _slide.Start();
            Closed += (s, e) => { try { _slide.Stop(); } catch { } };
            NeverGrow.Hold(this);
        }

        // The block in each bar glides while that bar is finding — until done, or until told not to.
        private bool _findP, _findH;
        private void Slide()
        {
            // The remainder of the clock over 1.6 s, scaled to 0..1; 0.8 s into a cycle gives u =
            // 0.5.
            var u = (_clock.Elapsed.TotalSeconds % 1.6) / 1.6;      // one full glide every 1.6 s
            // Folds u into a triangle wave: 0 to 1 over the first half, back to 0 over the second,
            // with no jump at the wrap.
            var t = u < 0.5 ? u * 2 : 2 - u * 2;                    // there and back
            if (_findP) Block(SegP, FillP, t);
            if (_findH) Block(SegH, FillH, t);
        }
        private static void Block(Border seg, Rectangle fill, double k)
        {
            // The glider is 30% of the inner width (the 2 is the border), never under 4; an
            // 80-wide bar gives a 23.4 block.
            var w = Math.Max(4, (seg.Width - 2) * 0.30);
            // k = 0 puts the block at the left edge and k = 1 at the right; the Max keeps the
            // margin from going negative on a narrow bar.
            fill.Width = w; fill.Margin = new Thickness(k * Math.Max(0, seg.Width - 2 - w), 0, 0, 0);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            TagProgress.CancelPressed = true;
            CancelBtn.IsEnabled = false; FinishBtn.IsEnabled = false;
            // Reading already in progress is let finish, so the text says what survives rather
            // than promising an immediate stop.
            Txt.Text = TagProgress.IsRead ? "Stopping after this drawing — every drawing read so far is kept" : "Cancelling…";
        }
        private void Close_Click(object sender, RoutedEventArgs e) { TagProgress.DismissEnded(); }

        /// <summary>The work has stopped — say what is in the drawing now, and give two ways out.</summary>
        internal void ShowEnded(string head, System.Collections.Generic.IList<TagProgress.EndDoor> doors)
        {
            // Clearing both flags stops the timer from moving the fills, though the timer itself
            // keeps ticking until Closed.
            _findP = _findH = false;
            Bars.Visibility = Visibility.Collapsed;
            Legend.Visibility = Visibility.Collapsed; LeftTxt.Visibility = Visibility.Collapsed;
            FinishBtn.Visibility = Visibility.Collapsed; CancelBtn.Visibility = Visibility.Collapsed;
            Txt.Visibility = Visibility.Collapsed;
            DoorsTxt.Inlines.Clear();
            if (!string.IsNullOrEmpty(head)) DoorsTxt.Inlines.Add(new Run(head));
            var linkBrush = Frozen(0x8F, 0xB4, 0xDC);
            // A null list is treated as empty, and null entries are skipped, so only the head text
            // remains.
            foreach (var d in (doors ?? new System.Collections.Generic.List<TagProgress.EndDoor>()))
            {
                if (d == null) continue;
                if (DoorsTxt.Inlines.Count > 0) DoorsTxt.Inlines.Add(new Run(" · "));
                // Each door is its own control — this line is a window that can close itself,
                // and somebody's keystrokes are going to be typed at it.
                var link = new Hyperlink(new Run(d.Words ?? "")) { Foreground = linkBrush, ToolTip = d.Tip, Cursor = System.Windows.Input.Cursors.Hand };
                // Copied into a local so each handler keeps its own door.
                var door = d;
                // A failing door is logged and swallowed so one bad report cannot take the strip
                // down.
                link.Click += (a, b) => { try { if (door.Press != null) door.Press(); } catch (Exception ex) { LandscapeSuite.Core.Fault.Note("TagProgressStrip — a report door", ex); } };
                DoorsTxt.Inlines.Add(link);
            }
            DoorsTxt.Visibility = Visibility.Visible;
            CloseBtn.Visibility = Visibility.Visible;
            // Escape already stops this drawing while it works — after Close has taken its
            // button, it has to take that away too.
            KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) TagProgress.DismissEnded(); };
        }

        private void Finish_Click(object sender, RoutedEventArgs e)
        {
            // While a plant is being drawn the cut-off is only noticed after it has gone in —
            // so the button says what it now means, and takes effect at the next tag.
            if (_drawing && TagProgress.DrawStops) { TagProgress.StopDrawing = true; FinishBtn.IsEnabled = false; Txt.Text = "Finish Now: stopping at the next tag · what is drawn stays"; return; }
            TagProgress.FinishPressed = true; FinishBtn.IsEnabled = false;
            Txt.Text = TagProgress.QuickFinding ? "Finish Now: stopping · what was not reached is left untagged" : "Finishing — drawing what it has…";
        }
        private bool _drawing;
        internal void DrawingNow(bool drawing)
        {
            _drawing = drawing;
            // While drawing, Finish stays live only if drawing can be stopped and neither stop nor
            // cancel is pending; otherwise it is live until Finish or Cancel is pressed.
            FinishBtn.IsEnabled = drawing
                ? TagProgress.DrawStops && !TagProgress.StopDrawing && !TagProgress.CancelPressed
                : !TagProgress.FinishPressed && !TagProgress.CancelPressed;
        }

        // The sentence belongs beside the ribbon it counts — Revit reads its own along the
        // status bar, AutoCAD has none and this strip comes up on top of it otherwise.
        internal void Seat(IntPtr acad)
        {
            try
            {
                RECT r; if (acad == IntPtr.Zero || !GetWindowRect(acad, out r)) return;
                double px = 1, py = 1;
                var src = System.Windows.PresentationSource.FromVisual(this);
                // Converts device pixels to WPF units; at 150% scaling M11 is about 0.667, so a
                // 1920-pixel edge becomes 1280.
                if (src != null && src.CompositionTarget != null) { px = src.CompositionTarget.TransformFromDevice.M11; py = src.CompositionTarget.TransformFromDevice.M22; }
                // Seat the strip entirely ON the ribbon. Anything taller than the space left
                // under the ribbon has to give way to it — the strip gave in by eight of its
                // pixels and covered the top of the Font and Layer fields, their dropdown arrows
                // among them, so the commands that spell new text could not be reached by mouse.
                double left = r.L * px, right = r.R * px, bottom = r.B * py;
                // Fills the host width less 8 units each side, but never narrower than 480.
                Width = Math.Max(480, right - left - 16);
                Left = left + 8;
                // Sits 58 units above the host's bottom edge, with the strip's own height taken
                // off so its lower edge lands there.
                Top = bottom - Height - 58;
            }
            catch { }
        }

        internal void Paint(TagProgress.State s)
        {
            Txt.Text = s.Line ?? "";
            var vis = s.Plain ? Visibility.Collapsed : Visibility.Visible;
            Legend.Visibility = vis; FinishBtn.Visibility = vis;
            // Esc stops a drawing — so a strip that has lost its buttons says how to leave it.
            if (s.Plain) CancelBtn.ToolTip = "Esc too — stops after the drawing being read; every drawing read so far is kept";
            KOk.Text = s.Ok + " Fit"; KAm.Text = s.Amber + " Past Limits"; KRd.Text = s.Red + " Clashing";
            LeftTxt.Text = s.LeftText ?? "";

            int pc = Math.Max(0, s.Plants), hc = Math.Max(0, s.Hatches);
            // Splits 160 units between the bars by count, clamped to 12..148 so neither vanishes;
            // 30 plants and 10 hatches give 120 and 40. No work at all splits evenly at 80.
            double segP = s.Single ? 160 : (pc + hc == 0 ? 80 : Math.Max(12, Math.Min(148, 160.0 * pc / (pc + hc))));
            SegP.Width = segP; SegH.Width = 160 - segP;
            SegH.Visibility = s.Single ? Visibility.Collapsed : Visibility.Visible;
            SegP.ToolTip = s.WordP; SegH.ToolTip = s.WordH;
            _findP = s.PlantsFinding; _findH = s.HatchesFinding;
            // Only a bar not finding is set from its fill ratio, clamped to 0..1; a finding bar is
            // left to the timer.
            if (!_findP) { FillP.Margin = new Thickness(0); FillP.Width = Math.Max(0, Math.Min(1, s.PlantsFill)) * (SegP.Width - 2); }
            if (!_findH) { FillH.Margin = new Thickness(0); FillH.Width = Math.Max(0, Math.Min(1, s.HatchesFill)) * (SegH.Width - 2); }
            FillP.Fill = s.PlantsFinding ? Finding : Drawn;
            FillH.Fill = s.HatchesFinding ? Finding : Drawn;
        }

        // Bars of a file are frozen: built once, shared thereafter.
        private static readonly System.Windows.Media.Brush Finding = Frozen(0x2F, 0x5C, 0x8F), Drawn = Frozen(0x48, 0x80, 0xBC);
        /// <summary>
        /// A frozen brush can no longer change, which lets one instance be shared by every strip.
        /// </summary>
        private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
        { var x = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b)); x.Freeze(); return x; }

        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
    }
}
