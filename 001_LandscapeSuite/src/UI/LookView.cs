/*
 * Draws one ribbon item as a small WPF element and keeps it in step with the item. Setting the
 * DataContext hands the item to Take, which builds the element through Build and then paints it.
 * Build keeps the parts that Paint later retexts and recolours (_text, _box, _shell, _image), and
 * the item's PropertyChanged drives Paint only while the view is loaded. Picture-style items are
 * not updated in place: Paint rebuilds them whole through Rich on every change. Presses go through
 * the item's CommandHandler, guarded by the item's enabled state and CanExecute, and failures are
 * logged through Core.Fault.Note rather than thrown.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Windows;
using WpfImage = System.Windows.Controls.Image;
using PanelPicture = LandscapeSuite.Core.Placing.PanelPicture;
using PicDot = LandscapeSuite.Core.Placing.PicDot;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// PlacingLook — one palette item drawn as a small WPF element, painted from the item's
    /// own strings and repainted whenever the item changes. A click is routed through the
    /// item's own command handler, so the panel never re-derives what the command does.
    /// </summary>
    internal sealed class LookView : Border
    {
        /// <summary>
        /// The item being drawn, or null when the DataContext is not a RibbonItem; the press
        /// handlers read this field when the press happens, not when the element was built.
        /// </summary>
        private RibbonItem _item;
        /// <summary>
        /// Whether Changed is attached to _item.PropertyChanged, so Hook never attaches twice or
        /// detaches a handler that was never attached.
        /// </summary>
        private bool _hooked;
        /// <summary>
        /// Pointer-over state shared by the hover handlers and Paint. It outlives a rebuild, so a
        /// plan cell rebuilt under the pointer starts out lit.
        /// </summary>
        private bool _over;

        /// <summary>
        /// Parts kept from Build so Paint can update them in place; which ones are set depends on
        /// the item kind. Take clears all four before each build, so no part of the previous item's
        /// element is touched.
        /// </summary>
        private TextBlock _text;
        private TextBox _box;
        private Border _shell;
        private WpfImage _image;

        public LookView()
        {
            // A transparent rather than null background makes the whole border hit-testable, so
            // hover and clicks also register over empty space.
            Background = Brushes.Transparent;
            SnapsToDevicePixels = true;
            // A DataContext that is not a RibbonItem arrives as null and clears the view.
            DataContextChanged += (s, e) => Take(e.NewValue as RibbonItem);
            // Hooking and repainting on load picks up any change missed while the view was
            // unloaded and unsubscribed.
            Loaded += (a, b) => { Hook(true); Paint(); };
            // Detaching on unload stops the item's event from holding on to this view.
            Unloaded += (a, b) => Hook(false);
        }

        private void Hook(bool on)
        {
            // Does nothing when there is no item or the subscription is already in the requested
            // state; for example, two Loaded events in a row attach the handler only once.
            if (_item == null || on == _hooked) return;

            if (on) _item.PropertyChanged += Changed;
            else _item.PropertyChanged -= Changed;
            _hooked = on;
        }

        private void Take(RibbonItem item)
        {
            // The old item must be detached before _item is replaced; after the swap, Hook(false)
            // would act on the new item instead.
            Hook(false);

            _item = item;
            _text = null;
            _box = null;
            _shell = null;
            _image = null;

            // The old element is dropped before building, so a failed build leaves the view empty
            // instead of showing the previous item.
            Child = null;
            if (item == null) return;

            try
            {
                // A throw from Build is logged and leaves Child null; Paint below still runs under
                // its own catch.
                Child = Build(item);
            }
            catch (Exception exc)
            {
                Core.Fault.Note("PlacingLook — an item was not drawn", exc);
            }

            // An unloaded view is subscribed later by its Loaded handler, so only a loaded view
            // subscribes here.
            if (IsLoaded) Hook(true);

            Paint();
        }

        private void Changed(object s, PropertyChangedEventArgs e)
        {
            // PropertyChanged may be raised off the UI thread. In that case the repaint is queued
            // asynchronously to this view's dispatcher; on the UI thread it runs at once.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(Paint));
                return;
            }

            Paint();
        }

        /// <summary>
        /// Returns the item's usable width, or NaN to mean no width was set: zero, negative, NaN
        /// and infinite widths all map to NaN. For example, 60 gives 60 and 0 gives NaN. Callers
        /// test with double.IsNaN and fall back to a fixed size.
        /// </summary>
        private static double W(RibbonItem it)
        {
            double w = it.Width;
            return w > 0 && !double.IsNaN(w) && !double.IsInfinity(w) ? w : double.NaN;
        }

        /// <summary>
        /// Base caption used by every item here: Segoe UI at the given size and weight, centred
        /// vertically. Callers set the text, colour, trimming and margins.
        /// </summary>
        private static TextBlock Words(double size, FontWeight weight)
        {
            return new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = size,
                FontWeight = weight,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// A stroked glyph from path data, drawn unstretched at a fixed pixel size and centred.
        /// </summary>
        private static Path Glyph(string data, Brush ink, double px, double thick)
        {
            // With Stretch.None the path's own coordinates are pixels inside the px-square box;
            // the tick drawn for the act item reaches 13,12 inside a 16-pixel box.
            return new Path
            {
                Data = Geometry.Parse(data),
                Stroke = ink,
                StrokeThickness = thick,
                Width = px,
                Height = px,
                Stretch = Stretch.None,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
        }

        // -------------------------------------------------- the rich items

        private static bool IsRich(RibbonItem it)
        {
            // Rich items are rebuilt whole by Rich on every paint. An LsWay counts only when its
            // Pic flag is set; otherwise it is a text segment built by Build and updated by Paint.
            return it is LsChooser || it is LsPlan || it is LsSlot || it is LsStrip
                   || it is LsWay && ((LsWay)it).Pic;
        }

        private static Brush Hex(string hex)
        {
            // Parses a colour string into a brush and freezes it, which makes it immutable and
            // usable across threads. Each call makes a new brush, so every rebuild allocates its
            // brushes again.
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// One panel picture: a field in the box colour, the fill bands, the panel's strokes
        /// (in the lit ink when on) and the letter dots. A key with no picture gives a tiny
        /// empty canvas.
        /// </summary>
        internal static FrameworkElement Picture(string key, LookInk ink, bool on)
        {
            // Looks the picture up by key; when that gives null, the 4 by 4 placeholder below
            // stands in for it.
            PanelPicture pic = Core.Placing.PathPanels.Picture(key);
            if (pic == null)
                return new Canvas { Width = 4, Height = 4 };

            // The canvas takes the picture's own size and clips to it, so strokes running past its
            // edges are cut off.
            var card = new Canvas
            {
                Width = pic.W,
                Height = pic.H,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = ink.BoxBg,
                ClipToBounds = true,
            };

            // Each band is five numbers: the two end points, then the stroke thickness. All bands
            // are drawn in one fixed colour.
            foreach (double[] bd in pic.Bands)
            {
                card.Children.Add(new Line
                {
                    X1 = bd[0],
                    Y1 = bd[1],
                    X2 = bd[2],
                    Y2 = bd[3],
                    StrokeThickness = bd[4],
                    Stroke = Hex("#557CC48A"),
                });
            }

            // Each line is four numbers, its two end points, drawn with a fixed 2-pixel stroke; on
            // switches the stroke to the lit ink.
            foreach (double[] ln in pic.Lines)
            {
                card.Children.Add(new Line
                {
                    X1 = ln[0],
                    Y1 = ln[1],
                    X2 = ln[2],
                    Y2 = ln[3],
                    StrokeThickness = 2.0,
                    Stroke = on ? ink.OnInk : ink.Key,
                });
            }

            foreach (PicDot dot in pic.Dots)
            {
                // Clamps the letter into the four-entry ink tables: -1 uses entry 0, and 7 uses
                // entry 3.
                int lt = System.Math.Max(0, System.Math.Min(3, dot.Letter));

                // The ring weight comes from the raw letter, not the clamped one, so a negative
                // letter is drawn in entry 0's colours with a thinner 0.6 ring.
                var el = new Ellipse
                {
                    Width = 2 * dot.R,
                    Height = 2 * dot.R,
                    Fill = Hex(PlacingLook.LetterFill[lt]),
                    Stroke = Hex(PlacingLook.LetterLine[lt]),
                    StrokeThickness = dot.Letter >= 0 ? 1.0 : 0.6,
                };
                // Canvas positions are top-left corners, so the centre is shifted by the radius; a
                // dot centred at 10,10 with R 3 is placed at 7,7 and spans 6 pixels.
                Canvas.SetLeft(el, dot.X - dot.R);
                Canvas.SetTop(el, dot.Y - dot.R);
                card.Children.Add(el);
            }

            return card;
        }

        /// <summary>
        /// Builds a rich item's whole element. It is called from Build and again from every Paint,
        /// so each handler and captured colour belongs to a single build. Each kind routes its
        /// press through the shared press action below.
        /// </summary>
        private FrameworkElement Rich(RibbonItem it, LookInk ink)
        {
            // Null for items that are not commands; the press action then does nothing.
            var cmd = it as RibbonCommandItem;

            // The item's own route for a press: the enabled guard, then the command handler.
            Action<object> press = (arg) =>
            {
                // The enabled state is read from the view's current item at press time, so a press
                // on an item that has since been disabled is dropped.
                if (_item == null || !_item.IsEnabled || cmd == null || cmd.CommandHandler == null)
                    return;

                try
                {
                    // CanExecute is asked with the same argument that Execute receives. Any
                    // exception from the handler is logged and not rethrown into the input event.
                    if (cmd.CommandHandler.CanExecute(arg)) cmd.CommandHandler.Execute(arg);
                }
                catch (Exception exc)
                {
                    Core.Fault.Note("PlacingLook — a press on a picture", exc);
                }
            };

            var choose = it as LsChooser;
            if (choose != null)
            {
                // The picture chooser: a wrap of picture-over-words cells, then an optional
                // line beneath; a click on a live cell presses with that cell's index.
                var panel = new StackPanel {Margin = new Thickness(0, 2, 2, 0)};
                // ChooserWidth sizes the wrap for the requested number of columns of CellW cells,
                // so the cells break into rows at that count; the note below reuses the same
                // width.
                var row = new WrapPanel {Width = PlacingLook.ChooserWidth(choose.Columns, choose.CellW)};

                for (int c = 0; c < choose.Words.Length; c++)
                {
                    // A per-iteration copy: the click closure must capture this cell's index,
                    // because c itself has reached Words.Length by the time any click happens.
                    int me = c;
                    // A lit cell takes the lit inks. A cell that is not live is dimmed to 0.45,
                    // shows an arrow cursor and ignores clicks, but keeps its tooltip.
                    bool lit = choose.IsLit(c);
                    bool live = choose.IsLive(c);

                    Brush fill, line, fg;
                    // Called as a framed segment, not a way, and never hovered, so chooser cells
                    // always take SegInks' framed resting or lit colours.
                    SegInks(ink, lit, live, false, false, out fill, out line, out fg);

                    var word = Words(10.5, FontWeights.Normal);
                    word.Text = choose.Words[c];
                    word.Foreground = fg;
                    word.HorizontalAlignment = HorizontalAlignment.Center;
                    word.TextWrapping = TextWrapping.Wrap;
                    word.TextAlignment = TextAlignment.Center;
                    // TWO lines, held: one line left the longest name ("Agricultural land") a
                    // clipped stub, and a single "Drumlin" left two cells a different height.
                    word.MaxHeight = 28;
                    word.TextTrimming = TextTrimming.CharacterEllipsis;
                    // With a 12.5-pixel line height, the 28-pixel cap holds two lines; any further
                    // text is trimmed with an ellipsis.
                    word.LineHeight = 12.5;

                    var face = new StackPanel();
                    // Pictures may be shorter than Words; a missing entry passes null and draws
                    // the small empty canvas. The picture's strokes are lit only when the cell is
                    // both lit and live.
                    face.Children.Add(Picture(c < choose.Pictures.Length ? choose.Pictures[c] : null,
                                              ink, lit && live));
                    face.Children.Add(word);

                    // Tips may also be shorter than Words; a cell with no tip of its own shows its
                    // word as the tooltip.
                    var cell = new Border
                    {
                        Width = choose.CellW,
                        CornerRadius = new CornerRadius(2),
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(2, 3, 2, 1),
                        Margin = new Thickness(0, 0, 2, 2),
                        Background = fill,
                        BorderBrush = line,
                        Child = face,
                        Cursor = live ? Cursors.Hand : Cursors.Arrow,
                        Opacity = live ? 1.0 : 0.45,
                        ToolTip = c < choose.Tips.Length ? choose.Tips[c] : choose.Words[c],
                    };

                    // The DOWN is swallowed here; the UP does the press, so no frame above it
                    // takes the press again.
                    cell.MouseLeftButtonDown += (s, e) => e.Handled = true;
                    cell.MouseLeftButtonUp += (s, e) =>
                    {
                        e.Handled = true;
                        // The press argument is the cell's index, whereas the other rich items
                        // pass the command item itself.
                        if (live) press(me);
                    };
                    row.Children.Add(cell);
                }

                panel.Children.Add(row);

                if (!string.IsNullOrEmpty(choose.Line))
                {
                    // The line beneath the wrap, in the coordinate green, one line trimmed to
                    // the wrap's own width so the panel closes on a straight edge.
                    var note = Words(11, FontWeights.Normal);
                    note.Text = choose.Line;
                    note.Foreground = ink.Green;
                    note.TextWrapping = TextWrapping.NoWrap;
                    note.TextTrimming = TextTrimming.CharacterEllipsis;
                    note.MaxHeight = 16;
                    note.Width = PlacingLook.ChooserWidth(choose.Columns, choose.CellW);
                    note.ToolTip = choose.LineTip ?? choose.Line;
                    panel.Children.Add(note);
                }

                return panel;
            }

            // A plan cell: picture OVER two lines of words, in a hover-lit frame.
            var plan = it as LsPlan;
            if (plan != null)
            {
                var panel = new StackPanel {VerticalAlignment = VerticalAlignment.Center};

                // Plan pictures are always drawn unlit.
                panel.Children.Add(Picture(plan.Picture, ink, false));

                var top = Words(11, FontWeights.Normal);
                top.Text = it.Text ?? "";
                // The Amber flag recolours both lines together: the top line replaces the plain
                // ink and the bottom line replaces the key ink.
                top.Foreground = plan.Amber ? ink.Amber : ink.Ink;
                top.HorizontalAlignment = HorizontalAlignment.Center;
                top.TextTrimming = TextTrimming.CharacterEllipsis;
                top.Margin = new Thickness(2, 3, 2, 0);
                panel.Children.Add(top);

                var bottom = Words(10.5, FontWeights.Normal);
                bottom.Text = plan.Line2 ?? "";
                bottom.Foreground = plan.Amber ? ink.Amber : ink.Key;
                bottom.HorizontalAlignment = HorizontalAlignment.Center;
                bottom.TextTrimming = TextTrimming.CharacterEllipsis;
                panel.Children.Add(bottom);

                // Width is the item's width less 4 (104 gives 100), with 100 also as the default.
                // The initial colours follow _over, so a cell rebuilt by Paint under the pointer
                // stays lit.
                var cell = new Border
                {
                    Width = !double.IsNaN(W(it)) ? W(it) - 4 : 100,
                    Height = 66,                           // the ribbon row's own 66 px
                    CornerRadius = new CornerRadius(2),
                    BorderThickness = new Thickness(1),
                    Child = panel,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 4, 4, 4),
                    Background = _over ? ink.Hover : ink.SegBg,
                    BorderBrush = _over ? ink.OnLine : ink.FrameLine,
                };

                // Hover recolours this cell directly and records _over without calling Paint; the
                // record only matters when a later Paint rebuilds the cell.
                cell.MouseEnter += (a, b) =>
                {
                    _over = true;
                    cell.Background = ink.Hover;
                    cell.BorderBrush = ink.OnLine;
                };
                cell.MouseLeave += (a, b) =>
                {
                    _over = false;
                    cell.Background = ink.SegBg;
                    cell.BorderBrush = ink.FrameLine;
                };

                cell.MouseLeftButtonDown += (s, e) => e.Handled = true;
                cell.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    // Passes the command item as the argument, the same argument Pressable passes
                    // for plain items.
                    press(cmd);
                };

                return cell;
            }

            // One letter with its own words and picture: the ribbon image at a small cell
            // size, or else a dot in the letter's fill.
            var slot = it as LsSlot;
            if (slot != null)
            {
                var panel = new StackPanel {Orientation = Orientation.Horizontal};

                // Image takes precedence over LargeImage when both are set.
                var pic = ((RibbonItem)slot).Image ?? ((RibbonItem)slot).LargeImage;
                FrameworkElement art;
                if (pic != null)
                {
                    art = new WpfImage {Source = pic, Width = 22, Height = 22, Stretch = Stretch.Uniform};
                }
                else
                {
                    var dot = new Ellipse {Width = 20, Height = 20};
                    // Image is already null inside this branch, so the fill comes down to this: a
                    // non-negative letter with a name takes that letter's fill, clamped into 0..3,
                    // and anything else takes the box colour.
                    dot.Fill = slot.Letter >= 0 && ((RibbonItem)slot).Image == null
                               && !string.IsNullOrEmpty(slot.Name)
                        ? Hex(PlacingLook.LetterFill[System.Math.Max(0, System.Math.Min(3, slot.Letter))])
                        : ink.BoxBg;
                    dot.Stroke = ink.BoxLine;
                    art = dot;
                }
                art.Margin = new Thickness(2, 0, 6, 0);
                art.VerticalAlignment = VerticalAlignment.Center;
                panel.Children.Add(art);

                var words = new StackPanel {VerticalAlignment = VerticalAlignment.Center};

                var top = Words(10.5, FontWeights.SemiBold);
                top.Text = ((RibbonItem)slot).Text ?? "";
                top.Foreground = ink.Ink;
                words.Children.Add(top);

                if (!string.IsNullOrEmpty(slot.Name))
                {
                    var bottom = Words(9.5, FontWeights.Normal);
                    bottom.Text = slot.Name;
                    bottom.Foreground = ink.Key;
                    bottom.TextTrimming = TextTrimming.CharacterEllipsis;
                    bottom.MaxWidth = 120;
                    words.Children.Add(bottom);
                }

                panel.Children.Add(words);

                // Named or not, the slot is framed as a press; an unnamed one wears the key line.
                bool bare = string.IsNullOrEmpty(slot.Name);
                var b = new Border
                {
                    CornerRadius = new CornerRadius(2),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(2, 1, 8, 1),
                    Margin = new Thickness(0, 1, 4, 1),
                    Background = ink.StepBg,
                    BorderBrush = ink.OnLine,
                    Child = panel,
                    Cursor = Cursors.Hand,
                };

                if (bare) b.BorderBrush = ink.Key;

                b.MouseLeftButtonDown += (s, e) => e.Handled = true;
                b.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    press(cmd);
                };

                return b;
            }

            // A way of level or alignment as a picture: the way's own icon, with its words
            // beneath when asked for.
            var way = it as LsWay;
            if (way != null && way.Pic)
            {
                // on means the way is checked, that is, in force; live is the item's enabled
                // state.
                bool on = way.IsChecked;
                bool live = it.IsEnabled;

                Brush fill, line, fg;
                // Passed as a way, so an unchecked, live way rests with a transparent fill and no
                // frame.
                SegInks(ink, on, live, true, false, out fill, out line, out fg);

                var content = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };

                // The icon is drawn in the lit ink when the way is checked and in the glyph ink
                // otherwise, at the way's own pixel size.
                var mark = ProjectItemsWindow.WayIcon(way.Kind, way.Key, on ? ink.OnInk : ink.Glyph, way.IconPx);
                mark.HorizontalAlignment = HorizontalAlignment.Center;
                content.Children.Add(mark);

                if (way.Words)
                {
                    var cap = Words(10, on ? FontWeights.SemiBold : FontWeights.Normal);
                    cap.Text = it.Text ?? "";
                    cap.Foreground = fg;
                    cap.HorizontalAlignment = HorizontalAlignment.Center;
                    cap.Margin = new Thickness(0, 3, 0, 0);
                    cap.TextTrimming = TextTrimming.CharacterEllipsis;
                    content.Children.Add(cap);
                }

                // Width is the item's width less 2 (42 gives 40), with 40 as the default. The
                // 8-pixel top and bottom margins centre the 50-pixel cell in the 66-pixel ribbon
                // row.
                var b = new Border
                {
                    Width = !double.IsNaN(W(it)) ? W(it) - 2 : 40,
                    Height = 50,
                    CornerRadius = new CornerRadius(2),
                    BorderThickness = new Thickness(1),
                    Child = content,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 8, 2, 8),
                    Background = fill,
                    BorderBrush = line,
                };

                // Hover lights only a way that is live and not already in force.
                Brush offBg = fill;
                // The resting colours are captured once, because on and live are fixed for this
                // build. MouseLeave restores them even when hover changed nothing.
                Brush offLine = line;
                b.MouseEnter += (a, c) =>
                {
                    // A checked or disabled way keeps its colours under the pointer.
                    if (!on & live)
                    {
                        b.Background = ink.Hover;
                        b.BorderBrush = ink.FrameLine;
                    }
                };
                b.MouseLeave += (a, c) =>
                {
                    b.Background = offBg;
                    b.BorderBrush = offLine;
                };

                b.MouseLeftButtonDown += (s, e) => e.Handled = true;
                b.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    press(cmd);
                };

                return b;
            }

            // The pictured STRIP: one ringed letter per entry in the four letter inks, then "…".
            var strip = it as LsStrip;
            if (strip != null)
            {
                var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

                foreach (int l in strip.Letters)
                {
                    // Out-of-range entries clamp into 0..3, the same way the picture dots do.
                    int lt = System.Math.Max(0, System.Math.Min(3, l));

                    var cell = new Grid {Width = 16, Height = 16, Margin = new Thickness(0, 0, 3, 0)};
                    cell.Children.Add(new Ellipse
                    {
                        Fill = Hex(PlacingLook.LetterFill[lt]),
                        Stroke = Hex(PlacingLook.LetterLine[lt]),
                        StrokeThickness = 1.0,
                    });
                    var tag = Words(9.5, FontWeights.Bold);
                    // 65 is the character 'A', so indices 0 to 3 label the rings A to D; for
                    // example, an entry of 9 clamps to 3 and shows D.
                    tag.Text = ((char)(65 + lt)).ToString();
                    tag.Foreground = Brushes.Black;
                    tag.HorizontalAlignment = HorizontalAlignment.Center;
                    cell.Children.Add(tag);
                    panel.Children.Add(cell);
                }

                var dots = Words(10.5, FontWeights.Normal);
                dots.Text = "…";
                dots.Foreground = ink.Key;
                panel.Children.Add(dots);

                return panel;
            }

            // A rich type that none of the branches above handles falls back to an empty caption.
            return Words(11, FontWeights.Normal);
        }

        /// <summary>
        /// Builds the element once per item, testing the item type in order; the first matching
        /// branch wins, so a pictured way is handled by Rich and never reaches the segment branch.
        /// </summary>
        private FrameworkElement Build(RibbonItem it)
        {
            // Inks are resolved per item; Paint repeats the same lookup, so colours on a repaint
            // follow the item.
            var ink = LookInk.For(it);

            // Rich items keep none of the cached parts; Paint rebuilds them instead of updating
            // them in place.
            if (IsRich(it)) return Rich(it, ink);

            if (it is LsKey || it is LsText || it is LsLive)
            {
                var tt = it as LsText;
                var strong = tt != null && tt.Strong;
                var mono = tt != null && tt.Mono;

                _text = Words(it is LsLive && ((LsLive)it).Line == 0 || strong ? 12 : 11,
                              strong ? FontWeights.SemiBold : FontWeights.Normal);
                if (mono)
                {
                    _text.FontFamily = new FontFamily("Consolas");
                    _text.FontSize = 11;
                }
                _text.TextTrimming = TextTrimming.CharacterEllipsis;
                _text.Margin = new Thickness(0, 0, 4, 0);

                double kw = W(it);
                // Without a usable item width, the caption sizes itself to its text.
                if (!double.IsNaN(kw)) _text.Width = kw;

                return _text;
            }

            if (it is LsSeg || it is LsWay || it is LsStep)
            {
                // seg is true only for a way, so ways get the 26-pixel shell and plain segments
                // and steps get the 19-pixel one.
                bool seg = it is LsWay;       // the chrome's own chrome: way yes, step no
                // Steps get a 22-pixel minimum width and tighter 4-pixel side padding.
                bool step = it is LsStep;

                _text = Words(10.5, FontWeights.Normal);
                _text.HorizontalAlignment = HorizontalAlignment.Center;

                _shell = new Border
                {
                    Height = seg ? 26 : 19,
                    MinWidth = step ? 22 : 0,
                    CornerRadius = new CornerRadius(2),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(step ? 4 : 6, 0, step ? 4 : 6, 0),
                    Margin = new Thickness(0, 1, 2, 1),
                    Child = _text,
                    Cursor = Cursors.Hand,
                };

                double sw = W(it);
                if (!double.IsNaN(sw)) _shell.Width = sw;

                // No colours are set here; Paint fills them from the item's checked state, enabled
                // state and hover.
                Pressable(_shell);
                return _shell;
            }

            if (it is LsBox)
            {
                _box = Hn.Number(new TextBox
                {
                    Height = 19,
                    FontSize = 11,
                    TextAlignment = TextAlignment.Right,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(3, 0, 3, 0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Background = ink.BoxBg,
                    BorderBrush = ink.BoxLine,
                    Foreground = ink.Ink,
                    CaretBrush = ink.Ink,
                    Margin = new Thickness(0, 1, 3, 1),
                });

                // PlacingPanel.Box's editor model: the whole value is selected on focus.
                _box.GotKeyboardFocus += (a, b) => _box.SelectAll();

                double bw = W(it);
                // Without a usable item width, the box defaults to 52 pixels.
                _box.Width = double.IsNaN(bw) ? 52 : bw;
                return _box;
            }

            if (it is LsCombo)
            {
                LsCombo cb = (LsCombo)it;

                // Only the current choice's caption changes on repaint; the caret glyph is built
                // once.
                _text = Words(11, FontWeights.Normal);
                if (cb.Mono)
                {
                    _text.FontFamily = new FontFamily("Consolas");
                    _text.FontSize = 10.5;
                }
                _text.TextTrimming = TextTrimming.CharacterEllipsis;

                var caret = Words(10, FontWeights.Normal);
                caret.Text = "▾";
                caret.Foreground = ink.Ink;
                caret.Margin = new Thickness(4, 0, 0, 0);

                var row = new DockPanel {LastChildFill = true};
                // The caret is added first and docked right, so the caption fills the remaining
                // space and is trimmed before the caret is pushed out.
                DockPanel.SetDock(caret, Dock.Right);
                row.Children.Add(caret);
                row.Children.Add(_text);

                _shell = new Border
                {
                    Height = 19,
                    CornerRadius = new CornerRadius(2),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(6, 0, 5, 0),
                    Margin = new Thickness(0, 1, 0, 1),
                    Child = row,
                    Cursor = Cursors.Hand,
                    Background = ink.BoxBg,
                    BorderBrush = ink.BoxLine,
                };

                double cw = W(it);
                // Without a usable item width, the list defaults to 118 pixels.
                _shell.Width = double.IsNaN(cw) ? 118 : cw;

                // The list opens on button up, and the event is marked handled so enclosing
                // elements do not act on it as well.
                _shell.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    OpenList(cb);
                };

                // The ink is looked up again on each hover, rather than taken from the ink
                // captured by Build.
                _shell.MouseEnter += (a, b) => _shell.BorderBrush = LookInk.For(cb).OnLine;
                _shell.MouseLeave += (a, b) => _shell.BorderBrush = LookInk.For(cb).BoxLine;

                return _shell;
            }

            if (it is LsPic)
            {
                // Square side: the item's width less 4, but at least 24, otherwise 44. For
                // example, 60 gives 56 and 20 gives 24.
                double side = !double.IsNaN(W(it)) ? System.Math.Max(24, W(it) - 4) : 44;
                bool photo = ((LsPic)it).Photo;

                // Photos fill the square and crop, with a 1-pixel inset; other images fit whole
                // with a 4-pixel inset. Paint reapplies both settings on every repaint.
                _image = new WpfImage
                {
                    Stretch = photo ? Stretch.UniformToFill : Stretch.Uniform,
                    Margin = new Thickness(photo ? 1 : 4),
                };

                _shell = new Border
                {
                    Width = side,
                    Height = side,
                    BorderThickness = new Thickness(1),
                    Background = ink.FrameBg,
                    BorderBrush = ink.FrameLine,
                    Child = _image,
                    Margin = new Thickness(0, 0, 4, 0),
                    Cursor = Cursors.Hand,
                    ClipToBounds = true,
                };

                Pressable(_shell);
                return _shell;
            }

            if (it is LsAct || it is LsCancel || it is LsDrop)
            {
                bool act = it is LsAct;
                bool drop = it is LsDrop;

                // The act item gets a semi-bold 11.5 caption; cancel and drop get a normal-weight
                // 11.
                _text = Words(act ? 11.5 : 11, act ? FontWeights.SemiBold : FontWeights.Normal);
                _text.TextWrapping = TextWrapping.Wrap;
                _text.TextAlignment = TextAlignment.Center;
                _text.HorizontalAlignment = HorizontalAlignment.Center;

                var stack = new StackPanel {VerticalAlignment = VerticalAlignment.Center};

                // The icon depends on the kind: a tick in the lit ink for act, the three-ring mark
                // for drop, and a cross in the glyph ink for cancel.
                if (act) stack.Children.Add(Glyph("M3,8 L7,12 L13,4", ink.OnInk, 16, 1.6));
                else if (drop) stack.Children.Add(MixMark(ink));
                else stack.Children.Add(Glyph("M4,4 L12,12 M12,4 L4,12", ink.Glyph, 16, 1.4));

                _text.Margin = new Thickness(4, 4, 4, 0);
                stack.Children.Add(_text);

                // Width is the item's width less 4, otherwise 104, 92 or 64 for act, drop or
                // cancel respectively.
                _shell = new Border
                {
                    Width = !double.IsNaN(W(it)) ? W(it) - 4 : (act ? 104 : drop ? 92 : 64),
                    Height = 66,                         // the ribbon's own large-cell height
                    CornerRadius = new CornerRadius(2),
                    BorderThickness = new Thickness(1),
                    Child = stack,
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 4, 4, 4),
                };

                Pressable(_shell);
                return _shell;
            }

            // Any other item type is drawn as a plain caption, which Paint keeps texted in the
            // plain ink.
            _text = Words(11, FontWeights.Normal);
            return _text;
        }

        /// <summary>The drop item's mark: three small rings, the second dashed, the third filled.</summary>
        private static FrameworkElement MixMark(LookInk ink)
        {
            var c = new Canvas {Width = 22, Height = 22, HorizontalAlignment = HorizontalAlignment.Center};

            // Places one 7-pixel ring with its top-left corner at x,y; fill paints it solid in the
            // glyph ink, and dash breaks its outline.
            Action<double, double, bool, bool> dot = (x, y, fill, dash) =>
            {
                var e = new Ellipse {Width = 7, Height = 7, Stroke = ink.Glyph, StrokeThickness = 1, Fill = fill ? ink.Glyph : null};
                if (dash) e.StrokeDashArray = new DoubleCollection(new[] {1.5, 1.0});
                Canvas.SetLeft(e, x);
                Canvas.SetTop(e, y);
                c.Children.Add(e);
            };
            // Two rings sit side by side at the top, and the filled ring is centred below them at
            // 7.5, between 3 and 12, all inside the 22-pixel canvas.
            dot(3, 4, false, false);
            dot(12, 4, false, true);
            dot(7.5, 12, true, false);

            return c;
        }

        /// <summary>
        /// Wires hover and press for the plain framed items: segments, ways, steps, pictures, act,
        /// cancel and drop.
        /// </summary>
        private void Pressable(Border b)
        {
            // Hover sets _over and repaints, so Paint chooses the hover colours for each item
            // kind.
            b.MouseEnter += (a, c) =>
            {
                _over = true;
                Paint();
            };
            b.MouseLeave += (a, d) =>
            {
                _over = false;
                Paint();
            };
            // The down press is swallowed and the up press acts, just as for the rich items.
            b.MouseLeftButtonDown += (s, e) => e.Handled = true;
            b.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;

                var cmd = _item as RibbonCommandItem;
                // The item and its handler are read at press time; a disabled item, a non-command
                // item or one without a handler ignores the click.
                if (_item == null || !_item.IsEnabled || cmd == null || cmd.CommandHandler == null) return;

                try
                {
                    // The command item itself is the argument to both CanExecute and Execute.
                    if (cmd.CommandHandler.CanExecute(cmd)) cmd.CommandHandler.Execute(cmd);
                }
                catch (Exception exc)
                {
                    Core.Fault.Note("PlacingLook — a press on the tab", exc);
                }
            };
        }

        /// <summary>
        /// The list's dropdown as a ContextMenu in the look's own menu colours. The rows are
        /// fresh MenuItems, not the list's RibbonButtons, and a pick sets the list's Current
        /// from the row's own Click; a change made while the list is open is read at the next
        /// open.
        /// </summary>
        private void OpenList(LsCombo cb)
        {
            try
            {
                // A disabled list opens nothing.
                if (!cb.IsEnabled) return;

                // The Opening callback runs before the rows are read, so it can refresh the list's
                // items for this opening.
                if (cb.Opening != null) cb.Opening();

                LookInk ink = LookInk.For(cb);

                var menu = new ContextMenu
                {
                    PlacementTarget = _shell,
                    Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                    Background = ink.MenuBg,
                    Foreground = ink.MenuInk,
                    MaxHeight = 420,
                };

                // The items are snapshotted with ToList, and only RibbonButtons become rows; any
                // other item is skipped.
                foreach (RibbonButton mi in ((RibbonList)cb).Items.OfType<RibbonButton>().ToList())
                {
                    RibbonButton btn = mi;

                    // The row whose button is the list's current one is shown checked.
                    var row = new MenuItem
                    {
                        Header = btn.Text,
                        Foreground = ink.MenuInk,
                        Background = ink.MenuBg,
                        IsChecked = ((RibbonList)cb).Current == btn,
                    };
                    if (btn.ToolTip != null) row.ToolTip = btn.ToolTip;

                    row.Click += (a, b) =>
                    {
                        try
                        {
                            // Picking the row that is already current makes no assignment, so the
                            // list sees no change for it.
                            if (!object.ReferenceEquals(((RibbonList)cb).Current, btn))
                                ((RibbonList)cb).Current = btn;
                        }
                        catch (Exception exc)
                        {
                            Core.Fault.Note("PlacingLook — a row picked in a list", exc);
                        }
                    };

                    menu.Items.Add(row);
                }

                // A list with nothing in it would open onto a void: leave it unopened instead.
                if (menu.Items.Count == 0) return;

                // The menu is built anew for each opening and shown below the list's shell.
                menu.IsOpen = true;
            }
            catch (Exception exc)
            {
                Core.Fault.Note("PlacingLook — a list did not open", exc);
            }
        }

        // -------------------------------------------------- folding the chrome's own

        /// <summary>
        /// The segmented control's inks: way segments are frameless unless hovered, step
        /// segments carry their own frame. In force and live, a segment wears the lit fill,
        /// ink and line; in force on a disabled item it keeps its resting fill with the key line.
        /// </summary>
        internal static void SegInks(LookInk ink, bool on, bool live, bool way, bool over,
                                     out Brush bg, out Brush line, out Brush fg)
        {
            // In force but disabled, no lit colours are used: a way shows the plain ink on
            // transparent, and a framed segment shows its resting ink and fill, both with the key
            // line. Hover is ignored in this case.
            if (on && !live)
            {
                fg = way ? ink.Ink : ink.SegInk;
                bg = way ? Brushes.Transparent : ink.SegBg;
                line = ink.Key;
                return;
            }

            // Otherwise, a segment in force takes the lit set whatever the hover state.
            fg = on ? ink.OnInk : way ? ink.Ink : ink.SegInk;

            // Not in force: a way stays transparent until hovered, and a framed segment takes the
            // hover fill or its resting fill. For example, a way that is off and hovered gets the
            // hover fill with the frame line.
            bg = on ? ink.OnBg
                 : way ? (over ? ink.Hover : Brushes.Transparent)
                 : over ? ink.Hover : ink.SegBg;

            // A framed segment's line does not change on hover.
            line = on ? ink.OnLine
                   : way ? (over ? ink.FrameLine : Brushes.Transparent)
                   : ink.SegLine;
        }

        // -------------------------------------------------- painting

        private void Paint()
        {
            RibbonItem it = _item;
            // There is nothing to paint before an item arrives or after it has been cleared.
            if (it == null) return;

            try
            {
                LookInk ink = LookInk.For(it);

                // Here on is the enabled state, not the checked state. A disabled item is dimmed
                // to 0.45 and stops taking hits entirely, which also stops its hover repaints.
                bool on = it.IsEnabled;
                Opacity = on ? 1.0 : 0.45;
                IsHitTestVisible = on;
                // The item's tooltip is reapplied on every paint.
                ToolTip = it.ToolTip;

                if (IsRich(it))
                {
                    // A picture's name is shown over it — PlacingLook's own tip suppression.
                    if (it is LsChooser) ToolTip = null;

                    // Rich items are rebuilt whole on each change, so their lit and hover looks
                    // come from the fresh build.
                    Child = Rich(it, ink);
                    return;
                }

                string text = it.Text ?? "";

                // Each branch below updates only the parts that Build kept for that kind of item.
                if (it is LsKey)
                {
                    _text.Text = text;
                    _text.Foreground = ink.Key;
                }
                else if (it is LsText)
                {
                    _text.Text = text;

                    // A leading ▲ turns the text amber; this check comes before the Soft flag is
                    // considered.
                    _text.Foreground = text.StartsWith("▲", StringComparison.Ordinal) ? ink.Amber
                                       : ((LsText)it).Soft ? ink.Soft
                                       : ink.Ink;
                }
                else if (it is LsLive)
                {
                    int line = ((LsLive)it).Line;

                    _text.Text = text;
                    _text.Foreground = text.StartsWith("▲", StringComparison.Ordinal) ? ink.Amber
                                       : line == 1 ? ink.Key
                                       : line == 0 ? ink.Green
                                       : ink.Soft;
                }
                else if (it is LsSeg || it is LsWay)
                {
                    // Both kinds are toggle buttons; only a checked way gets the semi-bold
                    // caption.
                    bool check = ((RibbonToggleButton)it).IsChecked;
                    bool way = it is LsWay;

                    _text.Text = text;
                    _text.FontWeight = check && way ? FontWeights.SemiBold : FontWeights.Normal;

                    Brush bg, line, fg;
                    // The enabled state serves as live and _over as hover.
                    SegInks(ink, check, on, way, _over, out bg, out line, out fg);

                    _text.Foreground = fg;
                    _shell.Background = bg;
                    _shell.BorderBrush = line;
                }
                else if (it is LsStep)
                {
                    _text.Text = text;
                    _text.Foreground = ink.Ink;
                    _shell.Background = _over ? ink.Hover : ink.StepBg;
                    _shell.BorderBrush = ink.StepLine;
                }
                else if (it is LsBox)
                {
                    // PlacingPanel.Box's sync rule: never under a held focus, never a rewrite
                    // of equal text — the caret and selection survive every refresh.
                    string value = ((RibbonTextBox)it).TextValue ?? "";

                    if (!_box.IsKeyboardFocusWithin && _box.Text != value) _box.Text = value;
                }
                else if (it is LsCombo)
                {
                    var cur = ((RibbonList)it).Current as RibbonButton;

                    // With no current pick, the caption is empty.
                    _text.Text = cur != null ? cur.Text ?? "" : "";
                    _text.Foreground = ink.Ink;
                }
                else if (it is LsPic)
                {
                    // LargeImage takes precedence over Image here, the reverse of the order used
                    // for slot pictures.
                    ImageSource pic = ((RibbonButton)it).LargeImage ?? ((RibbonButton)it).Image;
                    // The source is reassigned only when the reference changes, so the same image
                    // is not set again.
                    if (!ReferenceEquals(_image.Source, pic)) _image.Source = pic;

                    bool photo = ((LsPic)it).Photo;
                    _image.Stretch = photo ? Stretch.UniformToFill : Stretch.Uniform;
                    _image.Margin = new Thickness(photo ? 1 : 4);

                    // Only the border shows hover; the frame's fill stays as Build set it.
                    _shell.BorderBrush = _over ? ink.OnLine : ink.FrameLine;
                }
                else if (it is LsAct)
                {
                    _text.Text = text;
                    _text.Foreground = ink.OnInk;
                    _shell.Background = ink.OnBg;
                    // The act cell always keeps the lit fill; hover only switches its border to
                    // the lit ink.
                    _shell.BorderBrush = _over ? ink.OnInk : ink.OnLine;
                }
                else if (it is LsCancel || it is LsDrop)
                {
                    _text.Text = text;
                    // A drop caption turns amber on a leading ▲ and uses the key ink otherwise; a
                    // cancel caption uses the plain ink.
                    _text.Foreground = it is LsDrop ? (text.StartsWith("▲", StringComparison.Ordinal)
                                                      ? ink.Amber : ink.Key)
                                                   : ink.Ink;
                    // Cancel and drop cells show no fill or frame until the pointer is over them.
                    _shell.Background = _over ? ink.Hover : Brushes.Transparent;
                    _shell.BorderBrush = _over ? ink.FrameLine : Brushes.Transparent;
                }
                else if (_text != null)
                {
                    _text.Text = text;
                    _text.Foreground = ink.Ink;
                }
            }
            catch (Exception exc)
            {
                // Any exception while painting is logged, and the view keeps whatever it already
                // shows.
                Core.Fault.Note("PlacingLook — an item was not painted", exc);
            }
        }
    }
}
