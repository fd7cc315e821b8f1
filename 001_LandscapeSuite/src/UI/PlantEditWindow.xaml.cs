using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class PlantEditWindow : Window
    {
        /// <summary>
        /// Stands in the ledger for the genus row of a plant that already exists, where
        /// LedgerRowsOf drops the species row and shows this one row instead.
        /// </summary>
        public const string RenameRow = "name";

        // OTHER COLOUR. THIS ROW OF THIS PLANT ONLY.
        private const string CustPrefix = "cust:";

        /// <summary>
        /// Makes the picker id for the Other Colour chooser of a row, so a single _picker string
        /// can mean either a row's plain options picker or its chooser.
        /// </summary>
        private static string CustId(string key) { return CustPrefix + key; }

        /// <summary>
        /// Turns a picker id back into its row key: "cust:abc" gives "abc", while a plain key or
        /// null comes back unchanged.
        /// </summary>
        private static string PickerRow(string picker)
        {
            return picker != null && picker.StartsWith(CustPrefix, StringComparison.Ordinal)
                ? picker.Substring(CustPrefix.Length) : picker;
        }

        /// <summary>
        /// True only while the Other Colour chooser, not the plain options picker, is open for this
        /// row.
        /// </summary>
        private bool CustOpen(string key) { return _picker == CustId(key); }

        // One colour he is making out of his own head.
        private CustState _cust;

        /// <summary>
        /// These controls are made anew on each CustPanel build and then updated in place by
        /// PaintCust, so a drag repaints without rebuilding the panel.
        /// </summary>
        private Image _custWheel;
        private Canvas _custKnobs;
        private Ellipse _custKnob;
        private Ellipse _custThumb;
        private Border _custStrip;
        private Border _custSwatch;
        private TextBlock _custEcho;
        private TextBlock _custHex;
        private TextBlock _custNote;

        private const double WheelSize = 120;

        /// <summary>
        /// The radius at which strength reaches full: 55 px, so the outer 5 px of the 60 px wheel
        /// radius all paint at full strength and still take clicks.
        /// </summary>
        private const double WheelFull = WheelSize / 2 - 5;
        private const double SideWidth = 300;
        private const double ThumbSize = 14;

        /// <summary>
        /// Shown in the note whenever there is no error message to show in its place.
        /// </summary>
        private const string CustHint = "It joins this row of this plant only. Other plants, and this plant's other colour rows, keep the list as it is.";

        private string _doorRow;
        private Dictionary<string, string> _doorWas;
        private HashSet<string> _doorWasChanged;
        private string _doorShelfWas;
        private bool _doorPicker;
        private bool _ownAdding;
        private string _ownAsk;

        private string _lit;
        private Button _backBtn;
        private Button _nextBtn;
        private TextBlock _touchFig;
        private int _psizesAtOpen;
        private bool _sizesDirty;

        private string _shelfId;
        private string _sec;
        /// <summary>
        /// Holds a row key while that row's options picker is open, its CustId while the Other
        /// Colour chooser is open, or null when neither is.
        /// </summary>
        private string _picker;
        private string _msg;
        /// <summary>
        /// Set together with _msg to show that the message reports a problem.
        /// </summary>
        private bool _msgBad;
        private readonly string _unit;
        private BlockSize _single;

        private readonly List<Category> _cats;
        private readonly BlockDef _def;
        private readonly PlantEditDoor _door;

        private string _startFocus;
        private string _startDoor;

        private CardFrame _frame;
        private string _jobName;
        private bool _renaming;
        private StackPanel _railBox;
        private CloseGuard _guard;

        /// <summary>
        /// The Tag and the focus key are the same string, so CustBack can return focus to this
        /// button by that key after Cancel.
        /// </summary>
        private Button OtherColourButton(PlantFields.Field f)
        {
            Button button = new Button
            {
                Style = (Style)FindResource("PeOptDash"),
                Tag = "opt|" + f.Key + "|other",
                Margin = new Thickness(0, 0, 4, 4),
                Content = "＋ Other Colour…",
                Foreground = B("HnInk"),
                BorderBrush = B("HnEdge2"),
                ToolTip = "A colour of your own, on this row of this plant only"
            };
            AutomationName(button, "Other Colour");
            // A failure is logged through Fault.Note rather than thrown, so one bad click does not
            // take down the window.
            button.Click += (s, e) =>
            {
                try { OpenCust(f.Key); }
                catch (Exception ex) { Fault.Note("PlantEditWindow — Other Colour", ex); }
            };
            _focus["opt|" + f.Key + "|other"] = button;
            return button;
        }

        /// <summary>
        /// Always starts from a blank colour and clears any window message; the render then builds
        /// the chooser, and focus goes to its name box.
        /// </summary>
        private void OpenCust(string key)
        {
            _picker = CustId(key);
            _cust = new CustState { Key = key };
            _msg = null;
            Render(false);
            FocusSoon("cname:" + key);
        }

        /// <summary>
        /// Builds the chip for a colour the user made on this row: swatch, name, a "Yours" tag and
        /// a ✕ that takes it off again.
        /// </summary>
        private Border OwnAnswer(PlantFields.Field f, string word)
        {
            // The stored word carries more than the name, so the name is taken out of it for
            // display.
            string name = PlantOwnColour.NameOf(word);
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            // Swatch can return null, and then the chip is shown without it.
            UIElement swatch = Swatch(f, word, 11);
            if (swatch != null) row.Children.Add(swatch);
            row.Children.Add(new TextBlock
            {
                Text = name,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = B("HnAmber")
            });
            row.Children.Add(StateTag("Yours", "stamp"));

            Button remove = new Button
            {
                Content = "✕",
                FontSize = 11,
                Foreground = B("HnInk2"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(5, 0, 3, 0),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Take this colour off this row",
                Tag = "own|" + f.Key + "|" + name
            };
            remove.Template = FlatTemplate();
            AutomationName(remove, "Take " + name + " off this row");
            remove.Click += (s, e) =>
            {
                try { RemoveOwn(f, word); }
                catch (Exception ex) { Fault.Note("PlantEditWindow — a colour of his own was not taken off", ex); }
            };
            row.Children.Add(remove);

            return new Border
            {
                Height = 22,
                Padding = new Thickness(6, 0, 2, 0),
                Margin = new Thickness(0, 0, 5, 2),
                CornerRadius = new CornerRadius(2),
                Background = Hex("#3A3325"),
                BorderBrush = B("HnAmber"),
                BorderThickness = new Thickness(1),
                Child = row,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Yours, on this row of this plant only"
            };
        }

        /// <summary>
        /// Matching ignores case, so "lime" and "Lime" both go, and every copy is removed from the
        /// row's words and from its chosen words alike.
        /// </summary>
        private void RemoveOwn(PlantFields.Field f, string word)
        {
            List<string> on = OnOf(f);
            List<string> words = WordsOf(f);
            on.RemoveAll(x => string.Equals(x, word, StringComparison.OrdinalIgnoreCase));
            words.RemoveAll(x => string.Equals(x, word, StringComparison.OrdinalIgnoreCase));
            // The two lists are joined back into the row's one stored value, and the re-render
            // then shows the chip gone.
            Set(f.Key, PlantEditLayout.JoinWords(words, on));
            Render(false);
            FocusSoon("chg:" + f.Key);
        }

        /// <summary>
        /// Builds the Other Colour chooser for one row: a hue and strength wheel, a lightness
        /// strip, a sample, a name box and Add and Cancel, all reading and writing _cust.
        /// </summary>
        private UIElement CustPanel(PlantFields.Field f)
        {
            // A colour in progress for this same row is kept across re-renders; only a different
            // row starts afresh.
            if (_cust == null || _cust.Key != f.Key)
                _cust = new CustState { Key = f.Key };
            CustState cust = _cust;
            // Forces PaintCust to draw a wheel bitmap into the new Image, because the cached
            // lightness no longer matches any drawn wheel.
            _custWheelFor = -1;

            DockPanel head = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 8) };
            head.Children.Add(new TextBlock
            {
                Text = "Other Colour · " + PlantEditLayout.LabelOf(f.Key),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = B("HnSelInk"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            head.Children.Add(new TextBlock
            {
                Text = "This row of this plant only · Esc closes",
                FontSize = 10.5,
                Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            });

            _custWheel = new Image { Width = WheelSize, Height = WheelSize, Stretch = Stretch.None, IsHitTestVisible = false };
            _custKnob = new Ellipse { Width = 12, Height = 12, Stroke = Brushes.White, StrokeThickness = 2, IsHitTestVisible = false };
            _custKnobs = new Canvas { Width = WheelSize, Height = WheelSize, IsHitTestVisible = false };
            // The black ring is 2 px wider than the white-edged knob and is drawn behind it;
            // PaintCust finds it by its "ring" tag, since no field holds it.
            _custKnobs.Children.Add(new Ellipse
            {
                Width = ThumbSize,
                Height = ThumbSize,
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                IsHitTestVisible = false,
                Tag = "ring"
            });
            _custKnobs.Children.Add(_custKnob);

            Ellipse ring = new Ellipse { Width = WheelSize, Height = WheelSize, Stroke = Hex("#111111"), StrokeThickness = 1, IsHitTestVisible = false };
            Grid wheel = new Grid
            {
                Width = WheelSize,
                Height = WheelSize,
                Background = Brushes.Transparent,
                Cursor = Cursors.Cross,
                Focusable = true,
                FocusVisualStyle = null,
                Tag = "wheel|" + f.Key,
                VerticalAlignment = VerticalAlignment.Top
            };
            wheel.Children.Add(_custWheel);
            wheel.Children.Add(ring);
            wheel.Children.Add(_custKnobs);
            AutomationName(wheel, "Colour Wheel");
            wheel.ToolTip = "Click or drag to pick the colour · the arrow keys turn the hue and the strength";
            // Focus comes first so that the arrow keys work after a click; the capture keeps a
            // drag tracking even when the pointer leaves the wheel, and Handled stops the press
            // from reaching parent elements.
            wheel.MouseLeftButtonDown += (o, e) =>
            {
                wheel.Focus();
                wheel.CaptureMouse();
                WheelAt(wheel, e.GetPosition(wheel));
                e.Handled = true;
            };
            wheel.MouseMove += (o, e) =>
            {
                if (wheel.IsMouseCaptured) WheelAt(wheel, e.GetPosition(wheel));
            };
            wheel.MouseLeftButtonUp += (o, e) =>
            {
                if (wheel.IsMouseCaptured) wheel.ReleaseMouseCapture();
            };
            wheel.GotKeyboardFocus += (o, e) => { ring.Stroke = B("HnAmber"); };
            wheel.LostKeyboardFocus += (o, e) => { ring.Stroke = Hex("#111111"); };
            // Hue wraps around the circle and strength stops at 0 and 100. Any other key returns
            // unhandled, so Tab and similar keys still move focus.
            wheel.KeyDown += (o, e) =>
            {
                if (_cust == null) return;
                // Adding 355 instead of taking off 5 keeps the remainder from going negative: H =
                // 2 gives 357, not -3.
                if (e.Key == Key.Left) _cust.H = (_cust.H + 355) % 360;
                else if (e.Key == Key.Right) _cust.H = (_cust.H + 5) % 360;
                else if (e.Key == Key.Up) _cust.S = Math.Min(100, _cust.S + 5);
                else if (e.Key == Key.Down) _cust.S = Math.Max(0, _cust.S - 5);
                else return;
                e.Handled = true;
                PaintCust();
            };
            _focus["wheel:" + f.Key] = wheel;
            Border wheelBox = new Border { Child = wheel, Margin = new Thickness(0, 0, 16, 6), VerticalAlignment = VerticalAlignment.Top };

            StackPanel side = new StackPanel { Width = SideWidth };
            side.Children.Add(Caption("Lightness"));
            _custStrip = new Border
            {
                Height = 10,
                CornerRadius = new CornerRadius(5),
                BorderBrush = Hex("#111111"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center
            };
            _custThumb = new Ellipse
            {
                Width = ThumbSize,
                Height = ThumbSize,
                Fill = Brushes.White,
                Stroke = Hex("#111111"),
                StrokeThickness = 1,
                IsHitTestVisible = false
            };
            Canvas thumbs = new Canvas { Height = ThumbSize, IsHitTestVisible = false };
            thumbs.Children.Add(_custThumb);
            Grid strip = new Grid
            {
                Height = 18,
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Focusable = true,
                FocusVisualStyle = null,
                Tag = "light|" + f.Key,
                Margin = new Thickness(0, 0, 0, 7)
            };
            strip.Children.Add(_custStrip);
            strip.Children.Add(thumbs);
            AutomationName(strip, "Lightness");
            strip.ToolTip = "Click or drag · the arrow keys make it lighter or darker";
            // Works like the wheel, with focus and capture so that a drag along the strip keeps
            // setting lightness.
            strip.MouseLeftButtonDown += (o, e) =>
            {
                strip.Focus();
                strip.CaptureMouse();
                StripAt(e.GetPosition(strip));
                e.Handled = true;
            };
            strip.MouseMove += (o, e) =>
            {
                if (strip.IsMouseCaptured) StripAt(e.GetPosition(strip));
            };
            strip.MouseLeftButtonUp += (o, e) =>
            {
                if (strip.IsMouseCaptured) strip.ReleaseMouseCapture();
            };
            strip.GotKeyboardFocus += (o, e) => { _custStrip.BorderBrush = B("HnAmber"); };
            strip.LostKeyboardFocus += (o, e) => { _custStrip.BorderBrush = Hex("#111111"); };
            strip.KeyDown += (o, e) =>
            {
                if (_cust == null) return;
                // Arrow keys step lightness by 2 within 10 to 90, the same range the strip covers
                // by pointer.
                if (e.Key == Key.Left || e.Key == Key.Down) _cust.L = Math.Max(10, _cust.L - 2);
                else if (e.Key == Key.Right || e.Key == Key.Up) _cust.L = Math.Min(90, _cust.L + 2);
                else return;
                e.Handled = true;
                PaintCust();
            };
            _focus["light:" + f.Key] = strip;
            side.Children.Add(strip);

            StackPanel sample = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };
            _custSwatch = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(4),
                BorderBrush = Hex("#111111"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 8, 0)
            };
            sample.Children.Add(_custSwatch);
            StackPanel texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _custEcho = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = B("HnSelInk"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 256
            };
            _custHex = new TextBlock { FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = B("HnInk3") };
            texts.Children.Add(_custEcho);
            texts.Children.Add(_custHex);
            sample.Children.Add(texts);
            side.Children.Add(sample);

            side.Children.Add(Caption("Name This Colour"));
            TextBox name = new TextBox
            {
                Style = (Style)FindResource("PeBox"),
                Width = SideWidth,
                Height = 22,
                Text = cust.Name,
                Tag = "cname|" + f.Key
            };
            AutomationName(name, "Name This Colour");
            // Any edit clears the last error, so the note goes back to the hint as soon as the
            // user starts correcting the name.
            name.TextChanged += (o, e) =>
            {
                if (_cust == null) return;
                _cust.Name = name.Text ?? "";
                _cust.Msg = null;
                PaintCust();
            };
            _focus["cname:" + f.Key] = name;
            Grid hinted = WithHint(name, "e.g. Lime Green");
            hinted.HorizontalAlignment = HorizontalAlignment.Left;
            hinted.Margin = new Thickness(0, 0, 0, 4);
            side.Children.Add(hinted);

            _custNote = new TextBlock
            {
                Width = SideWidth,
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 0, 7)
            };
            NeverGrow.Text(_custNote, 2, new[]
            {
                CustHint,
                "Name this colour first: the schedule prints its name.",
                "A name without commas, semicolons, slashes, middle dots or #: they part the row's words.",
                "\"Lime Green Of The Garden\" is already on this row."
            });
            side.Children.Add(_custNote);

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            Button add = Small("Add", CustAdd);
            add.Background = B("HnSel");
            add.BorderBrush = B("HnSelEdge");
            add.Foreground = B("HnSelInk");
            add.Margin = new Thickness(0, 0, 6, 0);
            AutomationName(add, "Add");
            // Copied to a local so the Cancel lambda keeps this row's key even after f is gone.
            string key = f.Key;
            Button cancel = Small("Cancel", () => CustBack(key));
            AutomationName(cancel, "Cancel");
            buttons.Children.Add(add);
            buttons.Children.Add(cancel);
            _focus["cadd:" + f.Key] = add;
            side.Children.Add(buttons);

            WrapPanel body = new WrapPanel();
            body.Children.Add(wheelBox);
            body.Children.Add(side);
            StackPanel panel = new StackPanel();
            panel.Children.Add(head);
            panel.Children.Add(body);
            // When the picker is this row's chooser, focus for the picker lands on the name box.
            _focus["pk:" + CustId(f.Key)] = name;
            // Fills the controls just made with the current colour before the panel is shown.
            PaintCust();

            return new Border
            {
                Background = B("HnKeyCell"),
                BorderBrush = B("HnSelEdge"),
                BorderThickness = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(10, 7, 8, 8),
                Child = panel,
                Tag = "cust|" + f.Key
            };
        }

        private TextBlock Caption(string t)
        {
            return new TextBlock { Text = t, FontSize = 10.5, Foreground = B("HnInk3"), Margin = new Thickness(0, 0, 0, 3) };
        }

        /// <summary>
        /// Turns a point on the wheel into hue and strength, measured from the wheel's centre at
        /// (60, 60).
        /// </summary>
        private void WheelAt(FrameworkElement wheel, Point p)
        {
            if (_cust == null) return;
            double centre = WheelSize / 2;
            double dx = p.X - centre;
            double dy = p.Y - centre;
            _cust.H = PlantOwnColour.HueAt(dx, dy);
            // Strength comes from the distance to the centre, against the full-strength radius.
            _cust.S = PlantOwnColour.StrengthAt(Math.Sqrt(dx * dx + dy * dy), WheelFull);
            PaintCust();
        }

        /// <summary>
        /// Maps the pointer to lightness 10 to 90 along the strip's usable width, less the thumb.
        /// For x = 150: t = (150 - 7) / (300 - 14) = 0.5, so L = 10 + 80 × 0.5 = 50.
        /// </summary>
        private void StripAt(Point p)
        {
            if (_cust == null) return;
            double t = (p.X - ThumbSize / 2) / (SideWidth - ThumbSize);
            // Clamping t keeps a drag past either end at 10 or 90, and rounding keeps L whole.
            _cust.L = Math.Round(10 + 80 * Math.Max(0, Math.Min(1, t)));
            PaintCust();
        }

        /// <summary>
        /// Pushes _cust into every chooser control: the wheel bitmap, the knob, the strip gradient
        /// and thumb, the sample, the hex, the name echo and the note.
        /// </summary>
        private void PaintCust()
        {
            CustState cust = _cust;
            // Returns early when there is no colour or the panel has not been built yet, since the
            // controls would be null.
            if (cust == null || _custWheel == null) return;
            try
            {
                string hex = PlantOwnColour.Hex(cust.H, cust.S, cust.L);
                // The wheel bitmap depends only on lightness, so it is redrawn only when L changes
                // and not on every hue or strength move.
                if (_custWheelFor != cust.L)
                {
                    _custWheel.Source = WheelBitmap(cust.L);
                    _custWheelFor = cust.L;
                }

                // Hue 0 sits at the top and runs clockwise, the same as in WheelBitmap. For S =
                // 50, H = 90: radius = 0.5 × 55 = 27.5, so x = 60 + 27.5 = 87.5 and y = 60, right
                // of centre.
                double radius = cust.S / 100 * WheelFull;
                double angle = cust.H * Math.PI / 180;
                double centre = WheelSize / 2;
                double x = centre + radius * Math.Sin(angle);
                double y = centre - radius * Math.Cos(angle);
                _custKnob.Fill = Hex(hex);
                // Offsets of 6 and half of ThumbSize centre the 12 px knob and the 14 px ring on
                // the same point.
                Canvas.SetLeft(_custKnob, x - 6);
                Canvas.SetTop(_custKnob, y - 6);
                foreach (Ellipse e in _custKnobs.Children.OfType<Ellipse>())
                {
                    if (e.Tag as string == "ring")
                    {
                        Canvas.SetLeft(e, x - ThumbSize / 2);
                        Canvas.SetTop(e, y - ThumbSize / 2);
                    }
                }

                // The strip shows the current hue and strength at lightness 10, 50 and 90, so it
                // always previews what dragging it would give.
                LinearGradientBrush light = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
                light.GradientStops.Add(new GradientStop(ColourOf(PlantOwnColour.Hex(cust.H, cust.S, 10)), 0));
                light.GradientStops.Add(new GradientStop(ColourOf(PlantOwnColour.Hex(cust.H, cust.S, 50)), 0.5));
                light.GradientStops.Add(new GradientStop(ColourOf(PlantOwnColour.Hex(cust.H, cust.S, 90)), 1));
                light.Freeze();
                _custStrip.Background = light;
                // This is the inverse of StripAt: L = 50 puts the thumb's left edge at 143, so its
                // centre lands on x = 150.
                Canvas.SetLeft(_custThumb, (cust.L - 10) / 80 * (SideWidth - ThumbSize));
                Canvas.SetTop(_custThumb, 0);

                _custSwatch.Background = Hex(hex);
                string name = PlantOwnColour.CleanName(cust.Name);
                // With an empty name after cleaning, the echo shows a placeholder in its place.
                _custEcho.Text = name.Length > 0 ? name : "Your Colour";
                _custHex.Text = hex;
                _custNote.Text = cust.Msg ?? CustHint;
                // A message shows in the warning brush; the hint shows in the quiet ink.
                _custNote.Foreground = cust.Msg != null ? B("HnDelta") : B("HnInk3");
            }
            catch (Exception ex)
            {
                // Painting runs inside mouse and key handlers, so a failure is logged rather than
                // thrown.
                Fault.Note("PlantEditWindow — the Other Colour chooser was not repainted", ex);
            }
        }

        /// <summary>
        /// Any string the converter cannot read comes back as gray instead of throwing.
        /// </summary>
        private static Color ColourOf(string hex)
        {
            try { return (Color)ColorConverter.ConvertFromString(hex); }
            catch { return Colors.Gray; }
        }

        /// <summary>
        /// Draws the 120 × 120 wheel at one lightness. Each pixel takes the angle and distance of
        /// its centre from the middle of the bitmap.
        /// </summary>
        private static BitmapSource WheelBitmap(double light)
        {
            int size = (int)WheelSize;
            int[] pixels = new int[size * size];
            double centre = size / 2.0;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Adding 0.5 measures from the pixel's centre, which keeps the circle
                    // symmetric.
                    double dx = x + 0.5 - centre;
                    double dy = y + 0.5 - centre;
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    // Alpha fades across the last pixel of the circle's edge to smooth it, and is
                    // 0 outside, where the pixel stays transparent.
                    double alpha = Math.Max(0, Math.Min(1, centre - dist));
                    if (alpha <= 0) continue;
                    // Atan2(dx, -dy) puts 0° at the top and turns clockwise, matching the knob
                    // placement in PaintCust.
                    double hue = Math.Atan2(dx, -dy) * 180 / Math.PI;
                    if (hue < 0) hue += 360;
                    // Strength grows with distance and stops at 100 once past WheelFull. The bytes
                    // are read as red, green and blue, in that order.
                    byte[] rgb = PlantOwnColour.Rgb(hue, Math.Min(1, dist / WheelFull) * 100, light);
                    int a = (int)Math.Round(alpha * 255);
                    // Packed as alpha, red, green, blue from the high byte down; on a
                    // little-endian machine that lands in memory as the B, G, R, A order that
                    // Bgra32 expects.
                    pixels[y * size + x] = a << 24 | rgb[0] << 16 | rgb[1] << 8 | rgb[2];
                }
            }
            WriteableBitmap bitmap = new WriteableBitmap(size, size, 96, 96, PixelFormats.Bgra32, null);
            // The stride is 4 bytes per pixel across one row.
            bitmap.WritePixels(new Int32Rect(0, 0, size, size), pixels, size * 4, 0);
            // Freezing makes the bitmap read-only and lets WPF share it across threads.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Checks the name against the row's existing words. On a problem it shows the message and
        /// keeps the chooser open; otherwise it adds the colour as a new word, chooses it, and
        /// closes the chooser.
        /// </summary>
        private void CustAdd()
        {
            CustState cust = _cust;
            if (cust == null) return;
            PlantFields.Field field = PlantEditLayout.FieldOf(cust.Key);
            // Without a field for the key there is nothing to add to, and the chooser stays as it
            // is.
            if (field == null) return;
            List<string> words = WordsOf(field);
            List<string> on = OnOf(field);
            string name = PlantOwnColour.CleanName(cust.Name);
            string problem = PlantOwnColour.NameProblem(name, words);
            if (problem != null)
            {
                cust.Msg = problem;
                PaintCust();
                FocusSoon("cname:" + cust.Key);
                return;
            }
            string word = PlantOwnColour.Word(name, PlantOwnColour.Hex(cust.H, cust.S, cust.L));
            words.Add(word);
            // On a row that takes one choice, the new colour replaces whatever was chosen; on a
            // multi-choice row it joins them.
            if (!PlantEditLayout.MultiOf(field)) on.Clear();
            on.Add(word);
            Set(field.Key, PlantEditLayout.JoinWords(words, on));
            string key = cust.Key;
            // Both are cleared before the render, so the rebuilt screen has no picker open and
            // focus can move to the row itself.
            _cust = null;
            _picker = null;
            Render(false);
            FocusSoon("chg:" + key);
        }

        /// <summary>
        /// Cancel drops the colour in progress and goes back to the row's plain options picker,
        /// with focus on the Other Colour button.
        /// </summary>
        private void CustBack(string key)
        {
            _cust = null;
            _picker = key;
            Render(false);
            FocusSoon("opt|" + key + "|other");
        }

        /// <summary>
        /// For tests: sets the colour directly and repaints; does nothing while no chooser is open.
        /// </summary>
        internal void SetOtherColourForTest(double h, double s, double l)
        {
            if (_cust == null) return;
            _cust.H = h;
            _cust.S = s;
            _cust.L = l;
            PaintCust();
        }

        /// <summary>
        /// For tests: the text the chooser's note shows now, or null before any chooser has been
        /// built.
        /// </summary>
        internal string OtherColourNote
        {
            get { return _custNote != null ? _custNote.Text : null; }
        }

        internal string DoorRow
        {
            get { return _doorRow; }
        }

        internal void OpenDoorForTest(string id) { OpenDoor(id); }

        /// <summary>
        /// For tests: closes the open row, passing keep straight to CloseDoor.
        /// </summary>
        internal void BackForTest(bool keep) { CloseDoor(keep); }

        /// <summary>
        /// Gives an empty list when the current screen is not a ledger.
        /// </summary>
        internal List<string> LedgerRowsNow()
        {
            PlantEditLayout.Screen screen = Current();
            if (!IsLedger(screen)) return new List<string>();
            return LedgerRowsOf(screen);
        }

        /// <summary>
        /// For tests: looks for a matching element in what is on screen, then opens each ledger row
        /// in turn and looks again. When it finds one, it returns with that row left open.
        /// </summary>
        internal FrameworkElement RevealForTest(Func<FrameworkElement, bool> match)
        {
            // Layout is updated before each search so that freshly rendered elements are in the
            // tree.
            UpdateLayout();
            FrameworkElement found = Walk(this).OfType<FrameworkElement>().FirstOrDefault(match);
            if (found != null) return found;
            string was = _doorRow;
            foreach (string row in LedgerRowsNow())
            {
                OpenDoor(row);
                UpdateLayout();
                found = Walk(this).OfType<FrameworkElement>().FirstOrDefault(match);
                if (found != null) return found;
            }
            // When nothing matches, the row that was open before, or none, is put back.
            if (was == null) CloseDoor(true);
            else OpenDoor(was);
            return null;
        }

        /// <summary>
        /// Lists a ledger screen's rows, leaving out those that SizeHeld reports.
        /// </summary>
        internal List<string> LedgerRowsOf(PlantEditLayout.Screen scr)
        {
            List<string> rows = new List<string>();
            foreach (string row in RowsFor(scr))
            {
                if (SizeHeld(row)) continue;
                // On the identity screen of an existing plant, genus and species become the one
                // rename row.
                bool renamed = scr.Id == "identity" && !_isNew;
                if (renamed && row == "species") continue;
                rows.Add(renamed && row == "genus" ? RenameRow : row);
            }
            return rows;
        }

        private static bool IsLedger(PlantEditLayout.Screen scr)
        {
            // Every screen except "ess", "photos" and "own" counts as a ledger, and null counts as
            // none.
            return scr != null && scr.Id != "ess" && scr.Id != "photos" && scr.Id != "own";
        }
    }
}
