using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Annotation;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A drag track for a placing setting: one handle a key of its PlaceTrack (one handle, or
    /// From · Preferred · To), laid along Min..Max with the track's ticks. Set shows the values;
    /// a handle pressed tells Took, a drag or an arrow key tells Moved (key, the value under the
    /// pointer, whether a drag is still going). The window judges, snaps and stores the value,
    /// then Sets the track again.
    /// </summary>
    internal sealed class PlaceTrackView : FrameworkElement
    {
        private const double Pad = 8, Knob = 6;

        private readonly PlaceTrack _spec;
        private double[] _values;
        private int _held = -1;     // the handle being dragged
        private int _focus;         // the handle the arrow keys move

        public Action<string> Took;
        public Action<string, double, bool> Moved;

        public PlaceTrackView(PlaceTrack spec)
        {
            _spec = spec ?? new PlaceTrack { Keys = new string[0], Names = new string[0], Min = 0, Max = 1, Step = 1, Big = 1 };
            _values = new double[_spec.Keys.Length];
            for (int i = 0; i < _values.Length; i++) _values[i] = _spec.Min;
            Height = 26;
            MinWidth = 120;
            Focusable = true;
            Cursor = Cursors.Hand;
            SnapsToDevicePixels = true;
        }

        /// <summary>Shows the values, one a handle; nothing is reported.</summary>
        public void Set(double[] values)
        {
            if (values == null) return;
            for (int i = 0; i < _values.Length && i < values.Length; i++) _values[i] = values[i];
            ToolTip = Words();
            InvalidateVisual();
        }

        /// <summary>The key of the handle nearest a point on the track (the track's own
        /// coordinates); the track's topic when it has no handles.</summary>
        public string KeyAt(Point p)
        {
            int i = Nearest(p.X);
            return i < 0 ? _spec.G : _spec.Keys[i];
        }

        // The top of the track grows with a value stored above Max, as the window's clamp does.
        private double Top()
        {
            double hi = _spec.Max;
            foreach (double v in _values) hi = Math.Max(hi, v);
            return hi > _spec.Min ? hi : _spec.Min + 1;
        }

        private double XOf(double v)
        {
            double w = Math.Max(1, ActualWidth - 2 * Pad);
            return Pad + (Math.Max(_spec.Min, Math.Min(Top(), v)) - _spec.Min) / (Top() - _spec.Min) * w;
        }

        private double ValueAt(double x)
        {
            double w = Math.Max(1, ActualWidth - 2 * Pad);
            double f = Math.Max(0, Math.Min(1, (x - Pad) / w));
            return _spec.Min + f * (Top() - _spec.Min);
        }

        private int Nearest(double x)
        {
            int best = -1;
            double d = double.MaxValue;
            for (int i = 0; i < _values.Length; i++)
            {
                double e = Math.Abs(XOf(_values[i]) - x);
                // Handles sitting on one spot: the later one wins when moving right of it.
                if (e < d || e == d && x > XOf(_values[i])) { d = e; best = i; }
            }
            return best;
        }

        private string Words()
        {
            var parts = new string[_values.Length];
            for (int i = 0; i < _values.Length; i++)
            {
                string name = _spec.Names != null && i < _spec.Names.Length ? _spec.Names[i] : _spec.Keys[i];
                parts[i] = name + " " + _values[i].ToString("0.##", CultureInfo.InvariantCulture);
            }
            return string.Join(" · ", parts);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double mid = ActualHeight / 2;
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            var rail = new Pen(PwKit.StepEdge, 2);
            dc.DrawLine(rail, new Point(Pad, mid), new Point(Math.Max(Pad, ActualWidth - Pad), mid));

            if (_spec.Ticks != null)
            {
                var tick = new Pen(PwKit.UnitInk, 1);
                foreach (double t in _spec.Ticks)
                    dc.DrawLine(tick, new Point(XOf(t), mid + 4), new Point(XOf(t), mid + 8));
            }

            // With three handles, the span From..To is drawn lit.
            if (_values.Length == 3)
                dc.DrawLine(new Pen(PwKit.Amber, 2), new Point(XOf(_values[0]), mid), new Point(XOf(_values[2]), mid));

            for (int i = 0; i < _values.Length; i++)
            {
                bool lead = _values.Length != 3 || i == 1;
                Brush fill = i == _held || IsKeyboardFocused && i == _focus ? PwKit.White : lead ? PwKit.Amber : PwKit.Key;
                dc.DrawEllipse(fill, new Pen(PwKit.StepBg, 1), new Point(XOf(_values[i]), mid), Knob, Knob);
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            int i = Nearest(e.GetPosition(this).X);
            if (i < 0) return;
            _held = _focus = i;
            Focus();
            CaptureMouse();
            e.Handled = true;
            Took?.Invoke(_spec.Keys[i]);
            Move(i, ValueAt(e.GetPosition(this).X), true);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_held < 0 || !IsMouseCaptured) return;
            Move(_held, ValueAt(e.GetPosition(this).X), true);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_held < 0) return;
            int i = _held;
            _held = -1;
            ReleaseMouseCapture();
            e.Handled = true;
            Move(i, ValueAt(e.GetPosition(this).X), false);
            InvalidateVisual();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            _held = -1;
            InvalidateVisual();
        }

        // Left and Right step the focused handle by the track's step, with Shift by its big
        // step; Tab moves between handles as it moves between controls.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_values.Length == 0 || (e.Key != Key.Left && e.Key != Key.Right)) return;
            _focus = Math.Max(0, Math.Min(_values.Length - 1, _focus));
            double by = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? _spec.Big : _spec.Step;
            Took?.Invoke(_spec.Keys[_focus]);
            Move(_focus, _values[_focus] + (e.Key == Key.Right ? by : -by), false);
            e.Handled = true;
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            InvalidateVisual();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            InvalidateVisual();
        }

        private void Move(int i, double v, bool fast)
        {
            Moved?.Invoke(_spec.Keys[i], v, fast);
        }
    }
}
