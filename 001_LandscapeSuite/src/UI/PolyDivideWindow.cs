using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    // Divides a closed outline: into parts of equal area, along a drawn cut, or along a picked
    // line. A free window over the drawing, owned by the host's main window; the command does
    // the picking and the window only reports and asks.
    public partial class PolyDivideWindow : Window
    {
        /// <summary>
        /// Equal uses Parts. Manual and Referenced cut along a drawn or picked line, and Parts is
        /// ignored.
        /// </summary>
        public enum DivMode { Equal, Manual, Referenced }

        public DivMode Mode { get; private set; }
        public int Parts { get; private set; }
        /// <summary>
        /// False if the radio button is not built yet.
        /// </summary>
        public bool AlongCursor
        {
            get { return DirCursor != null && DirCursor.IsChecked == true; }
        }

        /// <summary>
        /// Both are set by the command. Handler failures are noted rather than thrown back into the
        /// window.
        /// </summary>
        public Action Changed;                          // the ghost redraws
        public Action<DivMode> ModeRequested;           // the command switches how the shape is read

        private readonly double _areaM2;

        // The run. A failure is noted and the command returns.
        public static void Run(SuitePalette palette)
        {
            try { LandscapeSuite.Drawing.PolyDivider.Run(); }
            catch (Exception ex) { Fault.Note("PolyDivideWindow.Run", ex); }
        }

        public PolyDivideWindow(double areaM2, string what)
        {
            InitializeComponent();
            _areaM2 = areaM2;
            Mode = DivMode.Equal;
            Parts = 2;

            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Application.MainWindow.Handle; }
            catch (Exception ex) { Fault.Note("PolyDivideWindow — opened without an owner", ex); }

            TitleLine.Text = "Divide · " + (string.IsNullOrEmpty(what) ? "The Closed Outline You Picked" : what)
                             + " · " + areaM2.ToString("0.##", CultureInfo.InvariantCulture) + " m²";

            // Segment 0 is Equal, 1 is Draw a Cut, 2 is Pick a Line; the initial index 0 matches
            // Mode = Equal set above.
            WaySeg.Content = Hn.Seg(this, new[] { "Equal Parts", "Draw a Cut", "Pick a Line" }, 0, i =>
            {
                Mode = i == 2 ? DivMode.Referenced : (i == 1 ? DivMode.Manual : DivMode.Equal);
                PaintMode();
                if (ModeRequested != null)
                    try { ModeRequested(Mode); }
                    catch (Exception ex) { Fault.Note("PolyDivideWindow — the way did not switch", ex); }
            });
            PartsBox.Text = Parts.ToString(CultureInfo.InvariantCulture);
            PaintMode();

            // Top right of the work area.
            try
            {
                // Width is the 340 from the XAML. The height is unknown before the first layout
                // because of SizeToContent, so only the top is set.
                Left = SystemParameters.WorkArea.Right - Width - 8;
                Top = SystemParameters.WorkArea.Top + 150;
            }
            catch (Exception ex) { Fault.Note("PolyDivideWindow — placed where WPF puts it", ex); }
            NeverGrow.Hold(this, null);
        }

        private void PaintMode()
        {
            bool equal = Mode == DivMode.Equal;
            PartsGroup.IsEnabled = equal;
            PartsGroup.Opacity = equal ? 1 : 0.45;
            WayHint.Text = equal ? "Parts of equal area, the cuts parallel to each other. Drawn on the shape now."
                                 : (Mode == DivMode.Manual ? "Click the cut's first point, then move: the cut follows the cursor. A second click divides."
                                                           : "Move over a line, polyline or xline that crosses the shape: the cut follows it. A click divides.");
            SetFoot(equal ? "Click in the Drawing to Divide · Esc Leaves the Shape as It Is"
                         : (Mode == DivMode.Manual ? "Click the Cut's First Point · Esc Leaves the Shape as It Is"
                                                  : "Click the Line That Cuts It · Esc Leaves the Shape as It Is"), false);
        }

        // The command tells the window what the ghost is doing — the area of each part, or that
        // the cut does not cross the shape — without walking back into the document.
        public void SetReadout(string text)
        {
            try { Readout.Text = text ?? ""; }
            catch (Exception ex) { Fault.Note("PolyDivideWindow — the readout", ex); }
        }

        public void SetFoot(string text, bool amber)
        {
            try
            {
                Foot.Text = text ?? "";
                FootDot.Fill = Hn.Br(this, amber ? "HnAmber" : "HnOk");
            }
            catch (Exception ex) { Fault.Note("PolyDivideWindow — the foot line", ex); }
        }

        /// <summary>
        /// For example 12.5 m² in 4 parts gives "4 parts · 3.13 m² each". The Max guards a zero
        /// Parts, although SetParts keeps it at 2 or more.
        /// </summary>
        public string EachLine()
        {
            return Parts.ToString() + " parts · "
                 + (_areaM2 / System.Math.Max(1, Parts)).ToString("0.##", CultureInfo.InvariantCulture) + " m² each";
        }

        // ---- number ------------------------------------------------------------

        private void SetParts(int n, bool fromBox)
        {
            // Clamped to 2..200, so a 1 or a 500 becomes 2 or 200.
            n = System.Math.Max(2, System.Math.Min(200, n));
            // A typed value that does not change the count does nothing. A button press always
            // redraws and rewrites the box.
            if (n == Parts && fromBox) return;
            Parts = n;
            // Text typed in the box is not rewritten, so the caret and the digits typed so far are
            // left alone.
            if (!fromBox) PartsBox.Text = n.ToString(CultureInfo.InvariantCulture);
            if (Changed != null)
                try { Changed(); } catch (Exception ex) { Fault.Note("PolyDivideWindow — the ghost did not redraw", ex); }

            // After a button the drawing takes the keyboard back, for the command's prompt.
            if (!fromBox)
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
                catch (Exception ex) { Fault.Note("PolyDivideWindow — focus handoff", ex); }
        }

        private void Minus_Click(object sender, RoutedEventArgs e) { SetParts(Parts - 1, false); }
        private void Plus_Click(object sender, RoutedEventArgs e) { SetParts(Parts + 1, false); }

        // Typed: apply as typed while it parses. Only while the box has focus, so the box's own
        // text being set does not re-enter here and fight the typist.
        private void Parts_Typed(object sender, TextChangedEventArgs e)
        {
            if (PartsBox == null || !PartsBox.IsKeyboardFocusWithin) return;
            int n;
            // Values below 2 are ignored while typing rather than clamped, so a half-typed number
            // does not jump to 2. Values above 200 are clamped by SetParts.
            if (int.TryParse((PartsBox.Text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 2)
                SetParts(n, true);
        }

        private void Parts_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)   { SetParts(Parts + 1, false); e.Handled = true; }
            else if (e.Key == Key.Down) { SetParts(Parts - 1, false); e.Handled = true; }
            else if (e.Key == Key.Return)
            {
                // A half-typed "5" has already applied; put the box back in step with the number.
                PartsBox.Text = Parts.ToString(CultureInfo.InvariantCulture);
                // Redraws and hands focus back to the drawing, like a button press.
                SetParts(Parts, false);
                e.Handled = true;
            }
        }

        // ---- direction ----------------------------------------------------------

        private void Dir_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked="True" in the XAML raises Checked during InitializeComponent, before the
            // window is loaded and before the command hooks up Changed.
            if (!IsLoaded || Changed == null) return;   // the initial check is not a change
            try { Changed(); }
            catch (Exception ex) { Fault.Note("PolyDivideWindow — the ghost did not turn", ex); }
            // Returns focus to the drawing so the command's prompt receives the next click or Esc.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
            catch (Exception ex) { Fault.Note("PolyDivideWindow — focus handoff", ex); }
        }
    }
}
