using System;
using System.Windows;
using System.Windows.Input;

namespace LandscapeSuite.UI
{
    // A floating panel for Plants Spacing Tool. Type any number of metres and the
    // ghost follows.
    public partial class SpacingToolWindow : Window
    {
        private readonly Action<double> _onChanged;
        private double _val;

        public SpacingToolWindow(double initialMeters, Action<double> onChanged)
        {
            InitializeComponent();
            _onChanged = onChanged;
            // Zero or a negative starting spacing would make a panel with nothing to place, so it
            // opens at one metre instead.
            _val = initialMeters > 0 ? initialMeters : 1.0;
            try
            {
                // Owned by the drawing program's main window, so the panel stays above it and
                // minimises with it. If that window cannot be reached, the panel still opens, only
                // without an owner.
                var h = new System.Windows.Interop.WindowInteropHelper(this);
                h.Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }
            ShowVal();

            // Opens in the corner of the work area rather than over the viewport, and is
            // pulled fully onto the screen once its real width is known.
            try
            {
                // A first guess before the real width is known. ContentRendered moves it again so
                // the right edge sits 8 units inside the work area.
                Left = System.Windows.SystemParameters.WorkArea.Right - 388;
                Top = System.Windows.SystemParameters.WorkArea.Top + 150;
                ContentRendered += (a, b) =>
                {
                    try { Left = System.Windows.SystemParameters.WorkArea.Right - ActualWidth - 8; }
                    catch (Exception ex) { Core.Fault.Note("SpacingToolWindow — the panel was not pulled onto the screen", ex); }
                };
            }
            catch { }

            // Someone who types a spacing is working out where things should go — the ghost
            // follows the typing without Enter.
            ValBox.TextChanged += ValBox_TextChanged;

            // Width is built from every caption each control can show, measured, before the
            // window opens.
            NeverGrow.Hold(this, () =>
            {
                // These visibilities are read inside the callback, so they reflect whatever
                // EnableFill or EnableEven has switched on by the time the width is measured.
                bool filling = FillBox.Visibility == System.Windows.Visibility.Visible;
                bool evening = EvenTick.Visibility == System.Windows.Visibility.Visible;
                NeverGrow.Wide(MinusCap, "closer", "one fewer");
                NeverGrow.Wide(PlusCap, "wider", "one more");
                if (filling)
                {
                    NeverGrow.Wide(TitleLine, Head("Fill by Density"));
                    NeverGrow.Wide(ValCap, "Canopy Ø · Set by the Tick, Not Typed", "Metres Apart (From the Density)");
                }
                else
                {
                    NeverGrow.Wide(TitleLine, Head("Evened to Fit the Run"), Head("Exactly as Typed"));
                    NeverGrow.Wide(ValCap, "Metres Apart · Counts as You Type", "Metres Apart (Follows the Count)");
                }
                if (evening)
                    NeverGrow.Text(ModeNote,
                        "The last one lands on the end of the path, so only whole counts fit: + adds a copy and the gaps close up.",
                        "Your spacing is kept exactly; whatever is left over at the end stays left over.");
                if (filling)
                {
                    NeverGrow.Text(TouchNote,
                        "Spacing is the canopy diameter, so the canopies sit exactly touching and the area holds the most plants that fit. The density is not typed any more — the readout says what it became.",
                        "Off: the spacing comes from the density, and the canopies sit apart by whatever that works out to.");
                    NeverGrow.Text(BoundNote,
                        "Only the centre has to be inside, so canopies overhang the outline — the count matches the density.",
                        "Every canopy stays inside the outline, so the edges thin out and the count lands under the density target.");
                }
                // Reserves height for 8 readout lines in fill mode and 6 otherwise, so a long
                // readout does not make the window grow.
                NeverGrow.Text(Readout, filling ? 8 : 6);
            });
        }

        private void ShowVal()
        {
            // Uses the invariant culture with at most three decimals, so 1.25 shows as "1.25"
            // whatever the locale. Typing parses it back the same way.
            ValBox.Text = _val.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        // What the typed value is costing right now, or why nothing was placed. Empty
        // hides the line — the panel is small enough that a blank readout is wasted height.
        public void SetReadout(string text, bool warn = false)
        {
            try
            {
                if (Readout == null) return;
                // A null or empty text collapses the line rather than leaving it blank. The brush
                // is not reset, so it keeps its last colour until the next call.
                if (string.IsNullOrEmpty(text)) { Readout.Visibility = Visibility.Collapsed; return; }
                Readout.Text = text;
                Readout.Foreground = Hn.Br(this, warn ? "HnAmber" : "HnInk");
                Readout.Visibility = Visibility.Visible;
            }
            catch { }
        }

        private void Apply()
        {
            // The floor of 0.001 m matches the lowest value typing accepts and keeps zero or a
            // negative value from reaching the callback.
            if (_val < 0.001) _val = 0.001;
            ShowVal();
            try { _onChanged?.Invoke(_val); }
            catch { }
            // Whatever this panel is for, it must end where it began: the work.
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        // Evening and spacing are independent settings. Evening is on unless it was
        // switched off, and the choice is remembered in the project database so it
        // outlives the session.
        public static bool EvenSetting
        {
            // A missing or empty setting counts as on. Only a stored "0", or any other value,
            // turns evening off. If the read fails, it falls back to on.
            get { try { string s = Data.Db.GetSetting(EvenKey); return string.IsNullOrEmpty(s) || s == "1"; } catch { return true; } }
            set { try { Data.Db.SetSetting(EvenKey, value ? "1" : "0"); } catch { } }
        }

        private const string EvenKey = "path_even";
        private Action<bool> _onEven;
        private Func<int, double> _onCount;

        public void EnableEven(bool initial, Action<bool> onEven, Func<int, double> onCount)
        {
            _onEven = onEven;
            _onCount = onCount;
            try
            {
                // This assignment can raise Even_Changed before the panel is visible, and that
                // handler has no ready guard. So it may also write the setting and call onEven
                // once.
                EvenTick.IsChecked = initial;
                EvenTick.Visibility = Visibility.Visible;
                SayWhatTheButtonsDo();
            }
            catch { }
        }

        private void Even_Changed(object sender, RoutedEventArgs e)
        {
            bool on = EvenTick.IsChecked == true;
            EvenSetting = on;
            SayWhatTheButtonsDo();
            try { _onEven?.Invoke(on); } catch { }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        // The buttons mean two different things depending on the mode, because in one of
        // them the spacing TYPED is the thing that is kept.
        private void SayWhatTheButtonsDo()
        {
            try
            {
                bool even = EvenTick.IsChecked == true;
                if (MinusCap != null) MinusCap.Text = even ? "one fewer" : "closer";
                if (PlusCap != null) PlusCap.Text = even ? "one more" : "wider";
                if (ValCap != null) ValCap.Text = even ? "Metres Apart (Follows the Count)" : "Metres Apart · Counts as You Type";
                if (TitleLine != null) TitleLine.Text = even ? Head("Evened to Fit the Run") : Head("Exactly as Typed");
                if (ModeNote != null)
                {
                    ModeNote.Visibility = Visibility.Visible;
                    ModeNote.Text = even
                        ? "The last one lands on the end of the path, so only whole counts fit: + adds a copy and the gaps close up."
                        : "Your spacing is kept exactly; whatever is left over at the end stays left over.";
                }
            }
            catch { }
        }

        // ---- fill by density --------------------------------------------

        // The layout, remembered like evening is.
        private const string LatticeKeyName = "fill_lattice";

        // Whether the outline is a limit on the CENTRES (overhang on) or on the whole CANOPY (off).
        private const string OverhangKeyName = "fill_overhang";

        public static LandscapeSuite.Core.PlantDensity.Lattice LatticeSetting
        {
            get
            {
                try { return LandscapeSuite.Core.PlantDensity.ParseLattice(Data.Db.GetSetting(LatticeKeyName)); }
                catch { return Core.PlantDensity.Lattice.Staggered; }
            }
            set { try { Data.Db.SetSetting(LatticeKeyName, global::LandscapeSuite.Core.PlantDensity.LatticeKey(value)); } catch { } }
        }

        public static bool OverhangSetting
        {
            get { try { return Data.Db.GetSetting(OverhangKeyName) == "1"; } catch { return false; } }
            set { try { Data.Db.SetSetting(OverhangKeyName, value ? "1" : "0"); } catch { } }
        }

        // Canopies TOUCH instead: the spacing box becomes the canopy DIAMETER, so the circles sit
        // exactly tangent and the area holds the most that fit.
        private const string TouchKeyName = "fill_touch";

        public static bool TouchSetting
        {
            get { try { return Data.Db.GetSetting(TouchKeyName) == "1"; } catch { return false; } }
            set { try { Data.Db.SetSetting(TouchKeyName, value ? "1" : "0"); } catch { } }
        }

        private Func<Core.PlantDensity.Lattice, double> _onLattice;
        private Action<bool> _onOverhang;
        private Func<bool, double> _onTouch;
        private bool _fillReady;

        // Callbacks that can change the number report it back, so the box shows it:
        //   onLattice  — the lattice changed; returns the spacing that now yields the same number.
        //   onOverhang — the overhang was turned on or off.
        //   onTouch    — touching was turned on or off; returns the spacing to show.
        public void EnableFill(Core.PlantDensity.Lattice lattice, bool overhang, bool touching,
            Func<Core.PlantDensity.Lattice, double> onLattice,
            Action<bool> onOverhang, Func<bool, double> onTouch)
        {
            _onLattice = onLattice;
            _onOverhang = onOverhang;
            _onTouch = onTouch;
            try
            {
                // The handlers are already hooked, so _fillReady holds them off while the
                // pickers are set; the box starts collapsed and is shown here.
                _fillReady = false;
                // Any lattice other than Square selects Staggered, so exactly one of the two
                // pickers always starts checked.
                StaggerPick.IsChecked = lattice != Core.PlantDensity.Lattice.Square;
                SquarePick.IsChecked = lattice == Core.PlantDensity.Lattice.Square;
                OverhangTick.IsChecked = overhang;
                TouchTick.IsChecked = touching;
                FillBox.Visibility = Visibility.Visible;
                if (TitleLine != null) TitleLine.Text = Head("Fill by Density");
                SayWhatTheEdgeDoes();
                SayWhatTouchingDoes();
                _fillReady = true;
            }
            catch { _fillReady = true; }
        }

        private void Touch_Changed(object sender, RoutedEventArgs e)
        {
            if (!_fillReady) return;
            bool on = TouchTick.IsChecked == true;
            TouchSetting = on;
            SayWhatTouchingDoes();
            try
            {
                // The callback's answer is used only when it is positive. Zero or a negative value
                // leaves the box unchanged.
                if (_onTouch != null) { double d = _onTouch(on); if (d > 0) { _val = d; ShowVal(); } }
            }
            catch { }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        // With canopies touching, the box is the DIAMETER the tick just set — not a number to
        // type. Typing there would only work until the next tick moved it, so the box goes
        // read-only and the explanation says why.
        private void SayWhatTouchingDoes()
        {
            try
            {
                bool on = TouchTick != null && TouchTick.IsChecked == true;
                if (ValBox != null)
                {
                    // The colours are swapped along with IsEnabled, so the locked box reads as
                    // set, not typed.
                    ValBox.IsEnabled = !on;
                    ValBox.Background = Hn.Br(this, on ? "HnWindow" : "HnSunken");
                    ValBox.Foreground = Hn.Br(this, on ? "HnInk3" : "HnInk");
                }
                if (MinusBtn != null) MinusBtn.IsEnabled = !on;
                if (PlusBtn != null) PlusBtn.IsEnabled = !on;
                if (ValCap != null)
                    ValCap.Text = on ? "Canopy Ø · Set by the Tick, Not Typed" : "Metres Apart (From the Density)";
                if (TouchNote != null)
                    TouchNote.Text = on
                        ? "Spacing is the canopy diameter, so the canopies sit exactly touching and the area holds the most plants that fit. The density is not typed any more — the readout says what it became."
                        : "Off: the spacing comes from the density, and the canopies sit apart by whatever that works out to.";
            }
            catch { }
        }

        private void Lattice_Changed(object sender, RoutedEventArgs e)
        {
            if (!_fillReady) return;
            // Only Square is tested. Every other state is taken as Staggered.
            var lattice = SquarePick.IsChecked == true ? Core.PlantDensity.Lattice.Square : Core.PlantDensity.Lattice.Staggered;
            LatticeSetting = lattice;
            try
            {
                // Keep the same number of plants: the SPACING moves to suit the new layout,
                // never the count.
                if (_onLattice != null)
                {
                    double s = _onLattice(lattice);
                    // A non-positive result means the callback could not keep the count, and the
                    // box keeps its old spacing.
                    if (s > 0) { _val = s; ShowVal(); }
                }
            }
            catch { }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        private void Overhang_Changed(object sender, RoutedEventArgs e)
        {
            if (!_fillReady) return;
            bool on = OverhangTick.IsChecked == true;
            OverhangSetting = on;
            SayWhatTheEdgeDoes();
            try { _onOverhang?.Invoke(on); } catch { }
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
        }

        private void SayWhatTheEdgeDoes()
        {
            try
            {
                if (BoundNote == null) return;
                // This reads the tick directly. Before the window is loaded, OverhangTick is null,
                // and the catch below swallows the failure.
                BoundNote.Text = OverhangTick.IsChecked == true
                    ? "Only the centre has to be inside, so canopies overhang the outline — the count matches the density."
                    : "Every canopy stays inside the outline, so the edges thin out and the count lands under the density target.";
            }
            catch { }
        }

        // The tool's name at the head of the title line; "Spacing" when unset.
        public string TitleWay { get; set; }

        private string Head(string mode)
        {
            // With no TitleWay it reads "Spacing · mode". Otherwise the trimmed TitleWay goes in
            // front, as in "Hedge · Exactly as Typed".
            return (string.IsNullOrWhiteSpace(TitleWay) ? "Spacing" : TitleWay.Trim()) + " · " + mode;
        }

        // The buttons step by whichever way the controls are showing the number: even
        // spacing follows the count here, so stepping has to follow it too. Exact spacing
        // keeps the simple granularity step.
        private void Step(int dir)
        {
            // Locked while the canopies touch: the box holds the canopy DIAMETER, set by the
            // tick.
            if (TouchTick != null && TouchTick.IsChecked == true) return;
            // In even mode the callback decides the spacing for one more or one fewer plant. If it
            // throws, stepping falls back to the plain step below.
            if (EvenTick.IsChecked == true && _onCount != null)
            {
                try
                {
                    double s = _onCount(dir);
                    // When the count step returns a spacing, only the box is updated and
                    // _onChanged is not called, since the callback has already moved the ghost.
                    if (s > 0) { _val = s; ShowVal(); }
                    try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
                    return;
                }
                catch { }
            }
            // The step grows with the value: 0.05 below 0.5, 0.1 below 2, 0.25 below 10, and 0.5
            // above that. Snapping to the step means 1.23 + 0.1 becomes 1.3, not 1.33.
            double step = _val < 0.5 ? 0.05 : (_val < 2 ? 0.1 : (_val < 10 ? 0.25 : 0.5));
            _val = Math.Max(0.001, Math.Round((_val + dir * step) / step) * step);
            Apply();
        }

        // Step — every button says what it does and puts the ghost on the change.
        private void Minus_Click(object sender, RoutedEventArgs e) => Step(-1);
        private void Plus_Click(object sender, RoutedEventArgs e) => Step(1);

        // Up and Down step like the buttons; Enter takes the typed value.
        private void ValBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Up) { Step(1); e.Handled = true; return; }
            if (e.Key == System.Windows.Input.Key.Down) { Step(-1); e.Handled = true; return; }
            if (e.Key != Key.Return) return;
            // A comma is read as a decimal point, so "1,5" gives 1.5. Zero, negative and
            // unparseable entries are ignored.
            if (double.TryParse((ValBox.Text ?? "").Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) && v > 0)
            { _val = v; Apply(); }
        }

        // The same typed number, before Enter is pressed, so the ghost follows the typing.
        private void ValBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // ShowVal also raises TextChanged. Without this guard, every button step would resend
            // its value through here a second time.
            if (!ValBox.IsKeyboardFocusWithin) return;   // the buttons below set it for us
            if (!double.TryParse((ValBox.Text ?? "").Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double v) || v < 0.001) return;
            // Skips sending the ghost again when the text only changed form, for example "1.50"
            // against 1.5.
            if (Math.Abs(v - _val) < 1e-9) return;
            _val = v;
            try { _onChanged?.Invoke(_val); }
            catch (Exception ex) { Core.Fault.Note("SpacingToolWindow — the typed spacing did not reach the ghost", ex); }
        }
    }
}
