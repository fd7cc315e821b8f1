using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The cockpit every dialog is built on: one set of colours, numbers that line up, grips that
    /// move what is there, and a wheel that drives every list.
    /// </summary>
    internal static class Hn
    {
        // ─────────────────────── unsaved changes — one rule, whichever window the user closes ───────────────────────
        /// <summary>
        /// Ask before a window goes and takes unsaved work with it.
        /// Wire it once, after the body is built (see CloseGuard).
        /// </summary>
        public static CloseGuard GuardClose(Window w, string thing, Func<IList<string>> changes,
                                            Func<bool> save, Action thrown = null)
            => CloseGuard.Attach(w, thing, changes, save, thrown);
        /// <summary>
        /// The pointer X where the current drag last applied a change, in the coordinates of the
        /// owning element.
        /// </summary>
        private static double _dragFrom = 0;
        /// <summary>The lists the user has resized, remembered between runs.</summary>
        private const string WidthKey = "colw_";

        private static bool _classWheel;
        public static Brush Br(FrameworkElement o, string key) => (Brush)o.FindResource(key);

        /// <summary>
        /// A brush, some steps lighter on every channel. Only a solid brush can be lightened; any
        /// other brush comes back as it is.
        /// </summary>
        public static Brush Lighter(Brush b, int step)
        {
            SolidColorBrush sb = b as SolidColorBrush;
            // Gradient, image and null brushes come back unchanged.
            if (sb == null) return b;
            Color c = sb.Color;
            // Each channel is capped at 255. Example: (250,10,10) with step 12 becomes
            // (255,22,22).
            Func<byte, byte> up = v => (byte)Math.Min(255, v + step);
            SolidColorBrush br = new SolidColorBrush(Color.FromRgb(up(c.R), up(c.G), up(c.B)));
            // The new brush is frozen, which makes it read-only and usable from any thread.
            br.Freeze();
            return br;
        }
        private static Brush Tone(FrameworkElement o, string tone)
        {
            if (tone == "amber") return Br(o, "HnAmber");
            if (tone == "bad") return Br(o, "HnDelta");
            if (tone == "ok") return Br(o, "HnOk");
            return Br(o, "HnInk3");
        }

        /// <summary>A label on the left of a grid. Quiet.</summary>
        public static TextBlock Label(FrameworkElement o, string text)
            => new TextBlock { Text = text, FontSize = 11.5, Foreground = Br(o, "HnInk2"),
                               VerticalAlignment = VerticalAlignment.Center };

        /// <summary>A value, in full ink, so the user can read back what he typed.</summary>
        public static TextBlock Value(FrameworkElement o, string text)
            => new TextBlock { Text = text, FontSize = 11.5, Foreground = Br(o, "HnInk"),
                               VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };

        /// <summary>Monospace for anything that is a token (code, path, key).</summary>
        public static TextBlock Mono(FrameworkElement o, string text)
        {
            TextBlock t = Value(o, text);
            t.FontFamily = CodeFont;
            t.FontSize = 11.0;
            return t;
        }

        // ------------------------------------------------------------- numbers
        // Proportional digits change width per figure (0 vs 8) and never line up in a column,
        // so every number is tabular and weighted.
        /// <summary>Tabular figures are thin against their label; a figure is what the user came for.</summary>
        private static FontWeight AtLeastSemiBold(FontWeight w)
            => w.ToOpenTypeWeight() < FontWeights.SemiBold.ToOpenTypeWeight() ? FontWeights.SemiBold : w;

        public static readonly FontFamily NumFont = new FontFamily("Segoe UI");
        public static readonly FontFamily CodeFont = new FontFamily("Consolas");

        public static TextBox Number(TextBox b)
        {
            if (b == null) return null;
            b.FontFamily = NumFont;
            // The weight only ever goes up: anything lighter than semibold becomes semibold, and
            // heavier weights stay.
            b.FontWeight = AtLeastSemiBold(b.FontWeight);
            Typography.SetNumeralAlignment(b, FontNumeralAlignment.Tabular);
            b.TextAlignment = TextAlignment.Right;
            return b;
        }
        public static TextBlock Number(TextBlock t)
        {
            if (t == null) return null;
            t.FontFamily = NumFont;
            t.FontWeight = AtLeastSemiBold(t.FontWeight);
            Typography.SetNumeralAlignment(t, FontNumeralAlignment.Tabular);
            return t;
        }
        public static Run Number(Run r)
        {
            if (r == null) return null;
            r.FontFamily = NumFont;
            r.FontWeight = AtLeastSemiBold(r.FontWeight);
            Typography.SetNumeralAlignment(r, FontNumeralAlignment.Tabular);
            return r;
        }
        public static ComboBox Number(ComboBox c)
        {
            if (c == null) return null;
            c.FontFamily = NumFont;
            c.FontWeight = AtLeastSemiBold(c.FontWeight);
            Typography.SetNumeralAlignment(c, FontNumeralAlignment.Tabular);
            c.HorizontalContentAlignment = HorizontalAlignment.Right;
            return c;
        }

        /// <summary>An editable number. Tabular figures so a column of these lines up.</summary>
        public static TextBox NumBox(FrameworkElement o, string text, Action<string> onChanged = null)
            => Number(Box(o, text, onChanged));

        /// <summary>A calm help line under a field. It explains; it does not warn.</summary>
        public static TextBlock Hint(FrameworkElement o, string text)
            => new TextBlock { Text = text, FontSize = 11.0, Foreground = Br(o, "HnInk3"),
                               TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 7, 8, 7) };

        // ------------------------------------------------------------- group
        /// <summary>
        /// A titled group box. The header is heavier and slightly darker than the panel behind it,
        /// so the eye finds the group before it reads the border. Counts are right-aligned.
        ///
        /// <paramref name="loud"/> gives the header the lit band.
        /// </summary>
        public static Border Group(FrameworkElement o, string title, string count, string countTone, UIElement content)
            => Group(o, title, count, countTone, content, false);
        public static Border Group(FrameworkElement o, string title, string count, string countTone,
                                   UIElement content, bool loud)
            => Group(o, title, count, countTone, content, loud, false, null);
        /// <summary>
        /// <paramref name="folded"/> starts the section shut and
        /// <paramref name="onFold"/> learns each toggle, so the choice outlives the window that made it.
        /// </summary>
        public static Border Group(FrameworkElement o, string title, string count, string countTone,
                                   UIElement content, bool loud, bool folded, Action<bool> onFold)
            => Group(o, title, count, countTone, content, loud, folded, onFold, null);
        /// <summary>
        /// <paramref name="headAct"/> puts ONE small button on the right of the header - a section
        /// action such as [+ Add contact]. One only, on purpose: anything more cramps the title.
        /// </summary>
        public static Border Group(FrameworkElement o, string title, string count, string countTone,
                                   UIElement content, bool loud, bool folded, Action<bool> onFold,
                                   UIElement headAct)
            => Box(o, title, count, countTone, content, loud, folded, onFold, headAct, true);

        /// <summary>
        /// The same bordered box <see cref="Group"/> uses, without the fold: the header does not
        /// collapse the body. <paramref name="headAct"/> puts one small control on the right of the header.
        /// </summary>
        public static Border Titled(FrameworkElement o, string title, string count, string countTone,
                                    UIElement content, UIElement headAct = null)
            => Box(o, title, count, countTone, content, false, false, null, headAct, false);

        private static Border Box(FrameworkElement o, string title, string count, string countTone,
                                  UIElement content, bool loud, bool folded, Action<bool> onFold,
                                  UIElement headAct, bool folds)
        {
            // Titled boxes cannot start folded, whatever value is passed in.
            if (!folds) folded = false;
            DockPanel head = new DockPanel { LastChildFill = true, Height = 24 };
            // The action is docked FIRST, so it owns the right edge. It eats its own click -
            // otherwise pressing it would also collapse the section you clicked.
            if (headAct != null)
            {
                Border acted = new Border
                {
                    Child = headAct,
                    Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = Cursors.Arrow
                };
                // The click is marked handled on the wrapper, so it does not bubble to the header
                // and toggle the fold.
                acted.MouseLeftButtonUp += delegate(object s2, MouseButtonEventArgs e2) { e2.Handled = true; };
                DockPanel.SetDock(acted, Dock.Right);
                head.Children.Add(acted);
            }
            TextBlock chev = new TextBlock { Text = folded ? "▶" : "▼", FontSize = 9,
                Width = 13, Foreground = Br(o, "HnInk2"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(chev, Dock.Left);
            // Without folding, the chevron is created but never added to the header.
            if (folds) head.Children.Add(chev);
            head.Children.Add(new TextBlock { Text = title, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = Br(o, "HnInk"), VerticalAlignment = VerticalAlignment.Center });
            if (!String.IsNullOrEmpty(count))
            {
                TextBlock ct = new TextBlock
                {
                    Text = count, FontSize = 11,
                    Foreground = countTone == null ? Br(o, "HnInk3") : Tone(o, countTone),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right, TextAlignment = TextAlignment.Right,
                    // A long count must never widen its own header into sideways scrolling.
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(8, 0, 0, 0),
                    ToolTip = count   // the chip may shorten. Never hide what it cut.
                };
                head.Children.Add(ct);
            }
            else
            {
                // With no count, an empty Border takes the last slot, so the title does not
                // stretch as the fill child.
                head.Children.Add(new Border());
            }
            Border header = new Border
            {
                Background = loud ? Br(o, "HnHeadLit") : Br(o, "HnHeader"),
                BorderBrush = Br(o, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 0, 8, 0),
                Cursor = folds ? Cursors.Hand : Cursors.Arrow,
                Child = head
            };
            ContentControl body = new ContentControl
            {
                Content = content,
                Visibility = folded ? Visibility.Collapsed : Visibility.Visible
            };
            // A folded group has no header underline, so the closed box does not show a line with
            // nothing under it.
            if (folded) header.BorderThickness = new Thickness(0);
            if (folds)
                header.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    bool vis = body.Visibility == Visibility.Visible;
                    body.Visibility = vis ? Visibility.Collapsed : Visibility.Visible;
                    chev.Text = vis ? "▶" : "▼";
                    // The fold state is read from the body's visibility, not stored separately, so
                    // the chevron and the underline always follow the body.
                    header.BorderThickness = new Thickness(0, 0, 0, vis ? 0 : 1);
                    if (onFold != null)
                        try { onFold(vis); }
                        catch (Exception ex) { Fault.Note("Hn.Group fold", ex); }
                };
            return new Border
            {
                Background = Br(o, "HnPanel"), BorderBrush = Br(o, "HnEdge"),
                BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 8),
                Child = new StackPanel { Children = { header, body } }
            };
        }

        // ------------------------------------------------------------- KV grid
        /// <summary>
        /// A two-column key-value grid: 150px key column, value takes the rest.
        /// Build one, then call <see cref="Row"/> for each line and it is done.
        /// </summary>
        public static Grid Table(FrameworkElement o)
            => Table(o, 150);

        /// <summary>
        /// The key-value grid with another width for its label column - for long row names.
        /// Same colours, so no caller builds a private one.
        /// </summary>
        public static Grid Table(FrameworkElement o, double keyWidth)
            => new Grid
        {
            Background = Br(o, "HnSunken"),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(keyWidth) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            }
        };

        /// <summary>
        /// Add one key/value row. Rows are separated with the hairline; an empty value adds no row.
        /// <paramref name="shared"/> greys the value - a fact read from another record.
        /// </summary>
        public static void Row(FrameworkElement o, Grid g, string key, string val, bool shared, string valueTone = null)
        {
            // A null or empty value adds no row at all, not even its key.
            if (String.IsNullOrEmpty(val)) return;
            // The new row goes below all existing rows, so rows appear in call order.
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { MinHeight = 22, Height = GridLength.Auto });

            Border ke = new Border
            {
                Background = Br(o, "HnKeyCell"),
                BorderBrush = Br(o, "HnRowLine"), BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = key, FontSize = 11.5,
                                        Foreground = shared ? Br(o, "HnInkOff") : Br(o, "HnInk2"),
                                        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }
            };
            // A toned value takes its tone; otherwise a shared fact is silver and an own one white.
            Brush vb;
            if (valueTone != null) vb = Tone(o, valueTone);
            else if (shared) vb = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A));   // silver
            else vb = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));               // white
            Border va = new Border
            {
                BorderBrush = Br(o, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = val, FontSize = 11.5,
                    FontWeight = shared ? FontWeights.Normal : FontWeights.SemiBold,
                    Foreground = vb,
                                        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }
            };

            Grid.SetRow(ke, r); Grid.SetColumn(ke, 0);
            Grid.SetRow(va, r); Grid.SetColumn(va, 1);
            g.Children.Add(ke); g.Children.Add(va);
        }
        public static void Row(FrameworkElement o, Grid g, string key, string val)
            => Row(o, g, key, val, false, null);

        /// <summary>
        /// A key-value row whose VALUE is any control rather than text - a launcher button or a
        /// thumbnail beside a link. Same column shape as <see cref="Row"/>, so rows line up.
        /// </summary>
        public static void RowCell(FrameworkElement o, Grid g, string key, UIElement cell)
        {
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { MinHeight = 22, Height = GridLength.Auto });
            Border ke = new Border
            {
                Background = Br(o, "HnKeyCell"),
                BorderBrush = Br(o, "HnRowLine"), BorderThickness = new Thickness(0, 0, 1, 1),
                Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = key, FontSize = 11.5, Foreground = Br(o, "HnInk2"),
                                        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center }
            };
            Border va = new Border
            {
                BorderBrush = Br(o, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(4, 2, 4, 2),
                Child = cell
            };
            Grid.SetRow(ke, r); Grid.SetColumn(ke, 0);
            Grid.SetRow(va, r); Grid.SetColumn(va, 1);
            g.Children.Add(ke); g.Children.Add(va);
        }

        /// <summary>
        /// A link row that opens what it names. A value that is not a web address is refused with
        /// the reason instead of a silent click that goes nowhere.
        /// </summary>
        public static UIElement LinkCell(FrameworkElement o, string url, Action<string> set, Action<string> refuse)
        {
            TextBox box = Box(o, url, text => { if (set != null) set(text); });
            box.ToolTip = url;

            Button act = RowAct(o, "↗", "Open it in the browser.", null, delegate
            {
                string t = (box.Text ?? "").Trim();
                // Only text starting with "http", in any case, is handed to the shell. Anything
                // else is refused with a reason.
                if (!t.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    if (refuse != null) refuse(t.Length == 0
                        ? "There is no link here yet."
                        : "\"" + t + "\" is not a web address.");
                    return;
                }
                try
                {
                    // UseShellExecute makes the system's registered handler open the address.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(t) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Fault.Note("Hn.LinkCell — the link did not open", ex);
                    if (refuse != null) refuse("Could not open it: " + ex.Message);
                }
            });
            DockPanel dp = new DockPanel { };
            DockPanel.SetDock(act, Dock.Right);
            dp.Children.Add(act);
            dp.Children.Add(box);
            return dp;
        }
        // ------------------------------------------------------------- inline edit
        /// <summary>
        /// A one-line cockpit text box wired to a value - the inline editor for table cells and
        /// grids. It commits as the user types (<paramref name="onChanged"/> may write a property
        /// straight onto the model).
        /// </summary>
        public static TextBox Box(FrameworkElement o, string text, Action<string> onChanged = null)
        {
            TextBox t = new TextBox
            {
                Text = text ?? "", FontSize = 11.5,
                MinHeight = 18,
                Background = Br(o, "HnSunken"), Foreground = Br(o, "HnInk"),
                BorderBrush = Br(o, "HnEdge"), BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 1, 4, 1),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            if (onChanged != null)
                t.TextChanged += delegate(object s, TextChangedEventArgs e)
                {
                    // Each keystroke calls onChanged with the full text, and its exceptions are
                    // logged, so a failing model write does not stop typing.
                    try { onChanged(t.Text); }
                    catch (Exception ex) { Fault.Note("Hn.Box changed", ex); }
                };
            return t;
        }

        // ------------------------------------------------------------- list
        /// <summary>
        /// Column spec for the list head and the list rows. Width is fixed except for a star
        /// column, which takes what is left.
        /// </summary>
        public struct Col { public string Head; public double Width; public double Star; public Col(string head, double width) { Head = head; Width = width; Star = 0; } public Col(string head, double width, double star) { Head = head; Width = width; Star = star; } }

        private static void ColDefs(Grid g, Col[] cols)
        {
            foreach (Col c in cols)
                g.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = c.Star > 0 ? new GridLength(c.Star, GridUnitType.Star) : new GridLength(c.Width),
                    MinWidth = c.Star > 0 ? 52 : 0    // a star column keeps a floor
                });
        }

        /// <summary>
        /// The list head with a drag grip on every column but the last.
        /// <paramref name="onResize"/> is offered the pixel drag of a column's right edge - the caller
        /// owns the column specs. <paramref name="onFit"/> is told of a double-click on a grip.
        /// </summary>
        public static Border ListHead(FrameworkElement o, Col[] cols, Action<int, double> onResize, Action<int> onFit)
        {
            Border head = ListHead(o, cols);
            Grid g = (Grid)head.Child;
            // The last column has no grip, because it has no right-hand neighbour to trade width
            // with.
            for (int i = 0; i < cols.Length - 1; i++)
            {
                Border grip = Grip(o, i, onResize, onFit);
                // Each grip shares its column's cell and is right-aligned over the column's right
                // edge.
                Grid.SetColumn(grip, i); g.Children.Add(grip);
            }
            return head;
        }

        /// <summary>The full-height drag handle on one column's right edge.</summary>
        public static Border Grip(FrameworkElement o, int idx, Action<int, double> onResize, Action<int> onFit)
        {
            Border grip = new Border { Width = 7, Background = System.Windows.Media.Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right, Cursor = Cursors.SizeWE,
                ToolTip = "Drag to resize · double-click to fit the widest value" };
            // Double-click FITS, instead of stealing the grip for a drag that does nothing.
            grip.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // A double-click is handled here, before any capture, so the second press of a
                // double-click never starts a drag.
                if (e.ClickCount == 2) { if (onFit != null) { try { onFit(idx); } catch (Exception ex) { Fault.Note("Hn.ListHead fit", ex); } } e.Handled = true; return; }
                // Only one column drags at a time: the static slot records which grip holds the
                // capture and where the pointer started.
                grip.CaptureMouse(); _dragCol = idx; _dragFrom = e.GetPosition(o).X; e.Handled = true;
            };
            grip.MouseMove += delegate(object s, MouseEventArgs e)
            {
                // Another grip's MouseMove, or a move without capture, is ignored.
                if (!grip.IsMouseCaptured || _dragCol != idx) return;
                double x = e.GetPosition(o).X, delta = x - _dragFrom;
                // Moves under 2 pixels are ignored. _dragFrom is not advanced for them, so small
                // moves add up until they reach 2.
                if (Math.Abs(delta) < 2) return;
                _dragFrom = x;
                if (onResize != null) try { onResize(idx, delta); } catch (Exception ex) { Fault.Note("Hn.ListHead resize", ex); }
            };
            grip.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            { grip.ReleaseMouseCapture(); _dragCol = -1; };
            return grip;
        }
        private static int _dragCol = -1;   // a static slot takes one column at a time

        /// <summary>
        /// What a text needs in pixels - for "Fit to content". Measured semibold, with the side
        /// padding a cell spends; a code column is measured in Consolas.
        /// </summary>
        public static double TextWidth(FrameworkElement o, string text, bool mono)
        {
            if (String.IsNullOrEmpty(text)) return 0;
            // Measured in semibold, which is what the headers use. Ordinary values come out
            // slightly wide.
            Typeface tf = new Typeface(mono ? CodeFont : SystemFonts.MessageFontFamily,
                FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            FormattedText ft = new FormattedText(text, CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, tf, mono ? 11 : 11.5, System.Windows.Media.Brushes.White,
                System.Windows.Media.VisualTreeHelper.GetDpi(o).PixelsPerDip);
            // 17 pixels covers the cell's 8-pixel padding on each side, plus one.
            return ft.Width + 17;     // the measured text plus the cell's side padding
        }

        /// <summary>Apply widths a user has set, to the spec an opener builds fresh each time.</summary>
        public static Col[] Widths(string listId, params Col[] cols)
        {
            if (String.IsNullOrEmpty(listId) || cols == null) return cols;
            try
            {
                // Each list has its own setting key, the prefix followed by the list id.
                string stored = Db.GetSetting(WidthKey + listId);
                if (String.IsNullOrWhiteSpace(stored)) return cols;
                foreach (string pair in stored.Split(','))
                {
                    string[] kv = pair.Split(':');
                    int i; double w;
                    // Stored text reads as "index:width" pairs separated by commas, for example
                    // "0:96,1:70". Pairs that do not parse, fall outside the column range, or are
                    // under 18 pixels are skipped.
                    if (kv.Length == 2 && int.TryParse(kv[0], out i)
                        && double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out w)
                        && i >= 0 && i < cols.Length && w >= 18)
                        // An ACTION column is fit to its controls, and a stored width must not shrink
                        // it: the data rows then carry controls the head can no longer span.
                        if (String.IsNullOrEmpty(cols[i].Head) && w < cols[i].Width) continue;
                        else { cols[i].Width = w; cols[i].Star = 0; }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Hn.Widths — the stored column widths are not applied", ex);
            }
            return cols;
        }

        /// <summary>
        /// Remember the fixed columns' widths, by view. Only the Width is saved: the star column
        /// rides on whatever the window offers and is not a chosen number.
        /// </summary>
        public static void SaveWidths(string listId, Col[] cols)
        {
            try
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < cols.Length; i++)
                {
                    // Star columns and widths of zero or less are not written. Example: widths 96,
                    // 70 and a star column save as "0:96,1:70".
                    if (cols[i].Star > 0 || cols[i].Width <= 0) continue;
                    if (sb.Length > 0) sb.Append(',');
                    // The invariant culture and "0.#" keep the decimal point fixed and the text
                    // short, for example 96.25 becomes "96.3". Widths reads the text back in the
                    // same culture.
                    sb.Append(i).Append(':')
                      .Append(cols[i].Width.ToString("0.#", CultureInfo.InvariantCulture));
                }
                Db.SetSetting(WidthKey + listId, sb.ToString());
            }
            catch (Exception ex)
            {
                Fault.Note("Hn.SaveWidths — the column width was not kept", ex);
            }
        }

        /// <summary>
        /// The list head WITH behaviour: drag a grip to take the width, double-click to fit, and either
        /// way the widths are REMEMBERED. <paramref name="rebuild"/> removes and re-adds the rows; a
        /// fit has to redraw too, because the content column takes the space a fixed column frees.
        /// </summary>
        public static Border ListHead(FrameworkElement o, Col[] cols, string listId, Action rebuild, Func<int, double> widest)
        {
            // The spec as it was at build time is cloned, because Col is a struct and cols is
            // edited in place by drags and fits.
            Col[] original = (Col[])cols.Clone();
            Border head = null;
            // The widest a fixed column may stand: what the head leaves once every other column
            // has its width (a star column its floor) and a grip is kept.
            Action<int> fit = delegate(int i)
            {
                try
                {
                    // The head's rendered width is used. Before the first layout it is 0, below
                    // the 60 floor, and the clamp is skipped.
                    double w = head == null ? 0 : head.ActualWidth;
                    if (w < 60) return;
                    double fixedSum = 0;
                    for (int c = 0; c < cols.Length; c++)
                        if (c != i) fixedSum += (cols[c].Star > 0 ? 52 : cols[c].Width);
                    // Example: a head 500 wide with the other columns summing to 300 leaves a room
                    // of 194. A column dragged to 250 is cut back to 194.
                    double room = w - fixedSum - 6;             // 6: its grip, and the edge
                    // The room never goes below 40, so a crowded head still leaves the column
                    // something to show.
                    if (room < 40) room = 40;
                    if (cols[i].Width > room) cols[i].Width = room;
                }
                catch (Exception ex)
                {
                    Fault.Note("Hn.ListHead — the width clamp did not run", ex);
                }
            };
            head = ListHead(o, cols, delegate(int i, double delta)
            {
                // A star column has no stored width of its own, so a drag starts from what it
                // currently occupies, never less than its 52 floor.
                double w = cols[i].Star > 0 ? Math.Max(52, ColActual(o, cols, i)) : cols[i].Width;
                // After a drag, a column is never narrower than 24 and always becomes fixed.
                cols[i].Width = Math.Max(24, w + delta);
                cols[i].Star = 0;
                fit(i);
                // Widths are saved on every applied drag step, not only on release.
                SaveWidths(listId, cols);
                if (rebuild != null) rebuild();
            }, delegate(int i)
            {
                // Fit to the WIDTH OF THE CONTENT - the header text or the widest value, whichever is
                // wider. widest(i) is the PAGE's answer.
                double w = 0;
                if (widest != null) try { w = widest(i); }
                catch (Exception ex) { Fault.Note("Hn.ListHead — the column could not be measured", ex); }
                // When the page reports nothing to fit, the column returns to the spec the head
                // was built with. Star columns get their star back, since they had no width to
                // keep.
                if (w <= 0)
                    // There is nothing to fit it TO: put the column back as it was instead.
                    w = original[i].Star > 0 ? 0 : original[i].Width;   // a STAR column has no width to keep
                if (w <= 0)
                {
                    cols[i].Star = original[i].Star;
                    cols[i].Width = original[i].Width;
                }
                else
                {
                    // The headers are bold: TextWidth() measures bold and adds the side padding
                    // the head cell spends.
                    double hw = TextWidth(o, cols[i].Head, false);
                    // The fitted width is never narrower than the header text itself.
                    if (hw > w) w = hw;
                    cols[i].Width = Math.Max(24, w);
                    cols[i].Star = 0;
                    fit(i);
                }
                SaveWidths(listId, cols);
                if (rebuild != null) rebuild();
            });
            return head;
        }

        /// <summary>
        /// What a star column actually occupies in this layout - its share of the width the fixed
        /// columns leave. 96 when there is no star column or it cannot be measured.
        /// </summary>
        private static double ColActual(FrameworkElement o, Col[] cols, int i)
        {
            try
            {
                double sum = 0, stars = 0;
                for (int c = 0; c < cols.Length; c++)
                    if (cols[c].Star > 0) stars += cols[c].Star; else sum += cols[c].Width;
                // A layout not yet measured has ActualWidth 0, which clamps the fill to 0 rather
                // than going negative.
                double fill = Math.Max(0, o.ActualWidth - sum);
                // Example: head 600, fixed columns 400, two stars of 1 → each star column occupies
                // 100. With no star columns, the answer is 96.
                return stars > 0 ? fill * cols[i].Star / stars : 96;
            }
            catch { return 96; }
        }

        /// <summary>
        /// Centre every header text over its column. Visual only: fit and resize keep working
        /// over the same grips.
        /// </summary>
        public static Border CenterHeads(Border head)
        {
            try
            {
                Grid g = head == null ? null : head.Child as Grid;
                if (g == null) return head;
                foreach (object child in g.Children)
                {
                    Border b = child as Border;
                    TextBlock t = b == null ? null : b.Child as TextBlock;
                    if (t != null) t.TextAlignment = TextAlignment.Center;
                }
            }
            catch (Exception ex) { Fault.Note("Hn.CenterHeads — the header stays as it was", ex); }
            return head;
        }

        public static Border ListHead(FrameworkElement o, Col[] cols)
        {
            Grid g = new Grid();
            ColDefs(g, cols);
            for (int i = 0; i < cols.Length; i++)
            {
                Border b = new Border
                {
                    BorderBrush = Br(o, "HnEdge"),
                    BorderThickness = new Thickness(0, 0, i == cols.Length - 1 ? 0 : 1, 0),
                    Padding = new Thickness(8, 0, 8, 0),
                    Child = new TextBlock { Text = cols[i].Head, FontSize = 11, FontWeight = FontWeights.SemiBold,
                                            Foreground = Br(o, "HnInk2"),
                                            VerticalAlignment = VerticalAlignment.Center }
                };
                Grid.SetColumn(b, i); g.Children.Add(b);
            }
            // The head is a tinted band with an edge beneath, in the page's own header colour.
            return new Border { Height = 21, Background = Br(o, "HnHeader"),
                BorderBrush = Br(o, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1), Child = g };
        }

        /// <summary>A state indicator - a glyph that means something lands in its own fixed column.</summary>
        public static TextBlock State(FrameworkElement o, string glyph, string tone)
            => new TextBlock { Text = glyph ?? "", FontSize = 10, Width = 18, TextAlignment = TextAlignment.Center,
                               Foreground = tone == null ? Br(o, "HnSelDim") : Tone(o, tone),
                               VerticalAlignment = VerticalAlignment.Center };

        /// <summary>A list row: 22px, hairline between, a click anywhere on the row acts.</summary>
        public static Border ListRow(FrameworkElement o, Col[] cols, UIElement[] cells, bool selected, Action onClick)
            => ListRow(o, cols, cells, selected, onClick, false);

        public static Border ListRow(FrameworkElement o, Col[] cols, UIElement[] cells, bool selected,
                                     Action onClick, bool grid)
            => ListRow(o, cols, cells, selected, onClick, grid, null);

        /// <summary>
        /// A row's resting colour follows <paramref name="ground"/> rather than a fixed paper.
        /// Null keeps the page's sunken fill.
        /// </summary>
        public static Border ListRow(FrameworkElement o, Col[] cols, UIElement[] cells, bool selected,
                                     Action onClick, bool grid, Brush ground)
        {
            Grid g = new Grid { MinHeight = 22 };
            ColDefs(g, cols);
            // Extra cells beyond the columns are dropped, and a null cell leaves its column empty.
            for (int i = 0; i < cells.Length && i < cols.Length; i++)
            {
                if (cells[i] == null) continue;
                // A grid row keeps the cell's own height: the cell borders run the full row.
                Border c = new Border { Padding = new Thickness(i == 0 ? 0 : 8, 0, 8, 0), Child = cells[i],
                                        VerticalAlignment = grid ? VerticalAlignment.Stretch : VerticalAlignment.Center };
                if (grid)
                {
                    c.BorderBrush = Br(o, "HnEdge2");
                    c.BorderThickness = new Thickness(0, 0, i == cols.Length - 1 ? 0 : 1, 0);
                    FrameworkElement fe = cells[i] as FrameworkElement;
                    // In a grid row the border stretches to full height, while the content inside
                    // stays centred.
                    if (fe != null) fe.VerticalAlignment = VerticalAlignment.Center;
                }
                Grid.SetColumn(c, i);
                g.Children.Add(c);
            }
            Border row = new Border
            {
                // The row's OWN ground by default; a caller with no ground gets the sunken fill.
                Background = selected ? Br(o, "HnSel") : (ground ?? Br(o, "HnSunken")),
                BorderBrush = grid ? Br(o, "HnEdge2") : Br(o, "HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = g,
                Cursor = onClick != null ? Cursors.Hand : Cursors.Arrow
            };
            // A SELECTED row takes the selection ink (HnSelInk). Amber status text stays amber.
            if (selected)
                foreach (UIElement ui in cells)
                {
                    TextBlock t = ui as TextBlock;
                    // Only solid-colour text that does not match the amber resource is recoloured.
                    // Amber text keeps its colour on a selected row.
                    if (t != null && !(t.Foreground is SolidColorBrush
                        && ((SolidColorBrush)t.Foreground).Color == ((SolidColorBrush)Br(o, "HnAmber")).Color))
                        t.Foreground = Br(o, "HnSelInk");
                }

            if (onClick != null)
            {
                row.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
                {
                    try { onClick(); }
                    catch (Exception ex) { Fault.Note("Hn.ListRow click", ex); }
                };
                // A selected row has no hover, so the selection colour is never replaced by the
                // hover colour.
                if (!selected)
                {
                    // Hover comes from the row's own ground: one step lighter than it, or the row
                    // line colour when the row has no ground of its own.
                    Brush rest = ground ?? Br(o, "HnSunken");
                    // Example: a ground of (40,40,40) lights to (52,52,52) on hover.
                    Brush lit = ground == null ? Br(o, "HnRowLine") : Lighter(ground, 12);
                    // Hover goes back to the resting ground captured here. A background set by
                    // other code is overwritten on the next MouseLeave.
                    row.MouseEnter += delegate(object s, MouseEventArgs e) { row.Background = lit; };
                    // Back to the ground this row is ON, the one MouseEnter started from.
                    row.MouseLeave += delegate(object s, MouseEventArgs e) { row.Background = rest; };
                }
            }
            return row;
        }

        // ------------------------------------------------------------- code list
        /// <summary>The width of an action column holding <paramref name="n"/> row buttons.</summary>
        public static double ActsWidth(int n) => n * 24 + 18;

        /// <summary>
        /// An action column is recognised everywhere by its empty head.
        /// </summary>
        public static Col Acts(int n) => new Col("", ActsWidth(n));

        /// <summary>
        /// The code columns - one source, so the header, the rows and <see cref="FitCodeCols"/>
        /// can never drift into measuring columns they no longer show.
        /// <paramref name="countHead"/> null or empty drops the Count column.
        /// </summary>
        public static Col[] CodeCols(string countHead)
        {
            List<Col> cols = new List<Col> {
                new Col("Product code", 96), new Col("Wattage", 70), new Col("Lumen", 56),
                new Col("Colour temp", 78), new Col("Beam", 48), new Col("IP", 46), new Col("Finish", 0, 1) };
            // The count column is optional and comes before the actions, so the indices 0 to 6 of
            // the first seven columns stay the same as in CodeCell.
            if (!String.IsNullOrEmpty(countHead))
                cols.Add(new Col(countHead, 52));
            cols.Add(Acts(2));
            return cols.ToArray();
        }

        /// <summary>One record's cells, in <see cref="CodeCols"/> order. A missing value
        /// gets a dim dash so an empty cell still reads as one.</summary>
        public static UIElement[] CodeCells(FrameworkElement o, LightVariant v, UIElement count, UIElement acts)
        {
            System.Func<string, TextBlock> c = s =>
            {
                // A blank or whitespace-only value shows a dash, and the value is shown trimmed.
                TextBlock t = Value(o, String.IsNullOrWhiteSpace(s) ? "—" : s.Trim());
                t.FontSize = 10.5;
                t.TextAlignment = TextAlignment.Center;
                t.TextTrimming = TextTrimming.CharacterEllipsis;
                // A value that is missing reads as a dash; one that is there shows in full on hover.
                if (String.IsNullOrWhiteSpace(s)) t.Foreground = Br(o, "HnInk3");
                else t.ToolTip = s.Trim();
                return t;
            };
            List<UIElement> e = new List<UIElement> {
                c(v.Code), c(v.Wattage), c(v.Lumen), c(v.Cct), c(v.Beam), c(v.Ip), c(v.Finish) };
            // The count cell is added only when given, so a list built without a Count head gets
            // as many cells as it has columns.
            if (count != null) e.Add(count);
            e.Add(acts);
            return e.ToArray();
        }

        /// <summary>Fit the fixed code columns to their widest value, between 40 and 260 pixels.</summary>
        public static void FitCodeCols(FrameworkElement o, Col[] cols, System.Collections.Generic.IEnumerable<LightVariant> rows)
        {
            if (cols == null) return;
            try
            {
                for (int i = 0; i < cols.Length; i++)
                {
                    // A star column has no width to write, and an action column is not content.
                    if (String.IsNullOrEmpty(cols[i].Head) || cols[i].Star > 0) continue;
                    double w = TextWidth(o, cols[i].Head, false);
                    foreach (LightVariant v in rows ?? new System.Collections.Generic.List<LightVariant>())
                    {
                        string s = CodeCell(v, i);
                        if (!String.IsNullOrEmpty(s)) w = Math.Max(w, TextWidth(o, s, i == 0));
                    }
                    // Each fixed column fits its widest value plus 8, kept between 40 and 260.
                    // Only column 0, the product code, is measured in the code font.
                    if (w > 0) cols[i].Width = Math.Min(260, Math.Max(40, w + 8));
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Hn.FitCodeCols — the columns keep their designed widths", ex);
            }
        }

        /// <summary>A single column's content width - for ITS drag grip's "fit to content".</summary>
        public static double CodeWidest(FrameworkElement o, Col[] cols,
            System.Collections.Generic.IEnumerable<LightVariant> rows, int i)
        {
            if (cols == null || i < 0 || i >= cols.Length) return 0;
            if (String.IsNullOrEmpty(cols[i].Head)) return 0;       // an ACTION column is not content
            double w = TextWidth(o, cols[i].Head, false);
            foreach (LightVariant v in rows ?? new System.Collections.Generic.List<LightVariant>())
            {
                string s = CodeCell(v, i);
                if (!String.IsNullOrEmpty(s)) w = Math.Max(w, TextWidth(o, s, false));
            }
            // The answer is kept between 40 and 220. Every column is measured in the proportional
            // font here.
            return Math.Min(220, Math.Max(40, w));
        }

        /// <summary>A record's value in that column - mirrors <see cref="CodeCols"/>'s order.</summary>
        public static string CodeCell(LightVariant v, int i)
        {
            if (v == null) return "";
            switch (i)
            {
                case 0: return v.Code;
                case 1: return v.Wattage;
                case 2: return v.Lumen;
                case 3: return v.Cct;
                case 4: return v.Beam;
                case 5: return v.Ip;
                case 6: return v.Finish;
                // Index 7 and above have no record value, whether they hold the count, the
                // actions, or any other column.
                default: return "";          // count, actions
            }
        }

        /// <summary>True when the press started ON a button - so a row's drag or open lets the
        /// button's OWN click run instead of taking it as a press on the row.</summary>
        public static bool OnAct(FrameworkElement row, RoutedEventArgs e)
        {
            DependencyObject d = e == null ? null : e.OriginalSource as DependencyObject;
            // The walk uses the visual parent for visuals and the logical parent otherwise, so it
            // can cross from content elements into the visual tree.
            for (; d != null && d != (DependencyObject)row; d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
                if (d is Button) return true;
            return false;
        }

        // ------------------------------------------------------------- buttons
        /// <summary>A row action button (✎ ↗ ✕) - one look across the app for its hit area and
        /// resting colours. A disabled button carries its reason as its tooltip.</summary>
        public static Button RowAct(FrameworkElement o, string glyph, string tip, string disabledReason, Action act)
        {
            Button b = new Button
            {
                Content = glyph, Width = 22, Height = 20, FontSize = 11.5, Padding = new Thickness(0),
                Background = Br(o, "HnPanel"), BorderBrush = Br(o, "HnEdge2"), BorderThickness = new Thickness(1),
                Foreground = Br(o, "HnInk2"), Margin = new Thickness(1, 0, 1, 0),
                Cursor = Cursors.Hand
            };
            // A disabled button has no hover, click or action wired, and its tooltip shows the
            // reason even though it is disabled.
            if (disabledReason != null)
            {
                b.IsEnabled = false;
                b.ToolTip = disabledReason;
                ToolTipService.SetShowOnDisabled(b, true);
            }
            else
            {
                b.ToolTip = tip;
                // A destructive act (✕ delete, 🗑 remove) lights in the delta colour; anything
                // else in the selection colour.
                bool destructive = glyph == "✕" || glyph == "🗑";
                b.MouseEnter += delegate(object s, MouseEventArgs e)
                {
                    b.Background = Br(o, destructive ? "HnDelta" : "HnSel");
                    b.BorderBrush = Br(o, destructive ? "HnDelta" : "HnSelEdge");
                    b.Foreground = Br(o, "HnSelInk");   // dark ink on the lit button too
                };
                b.MouseLeave += delegate(object s, MouseEventArgs e)
                {
                    b.Background = Br(o, "HnPanel");
                    b.BorderBrush = Br(o, "HnEdge2");
                    b.Foreground = Br(o, "HnInk2");   // the button's own quiet ink back
                };
                b.Click += delegate(object s, RoutedEventArgs e)
                {
                    try { if (act != null) act(); }
                    catch (Exception ex) { Fault.Note("Hn.RowAct " + glyph, ex); }
                };
            }
            return b;
        }

        // ------------------------------------------------------------- warnings
        /// <summary>
        /// One calm warning block: the wash tint of its tone behind ink of that tone, and optional
        /// buttons whose index is reported to <paramref name="onButton"/>.
        /// </summary>
        public static Border Warn(FrameworkElement o, string text, string tone, string[] buttons = null,
                                  Action<int> onButton = null)
        {
            Color wash;
            // Each wash is the tone's colour at alpha 0x1A, about 10 percent, behind text in the
            // full tone.
            if (tone == "bad") wash = Color.FromArgb(0x1A, 0xCB, 0x6A, 0x5E);
            else if (tone == "ok") wash = Color.FromArgb(0x1A, 0x6F, 0xAE, 0x72);
            else wash = Color.FromArgb(0x1A, 0xD3, 0xA0, 0x3F);
            StackPanel body = new StackPanel();
            // A null tone falls back to amber for both the text and the glyph.
            body.Children.Add(new TextBlock { Text = text, FontSize = 10.5,
                Foreground = Tone(o, tone ?? "amber"), TextWrapping = TextWrapping.Wrap });
            if (buttons != null && buttons.Length > 0)
            {
                StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
                for (int i = 0; i < buttons.Length; i++)
                {
                    // The index is copied per iteration, so each button reports its own position,
                    // not the final loop value.
                    int idx = i;
                    Button b = BtnSmall(o, buttons[i], delegate { if (onButton != null) onButton(idx); });
                    b.Margin = new Thickness(0, 0, 6, 0);
                    row.Children.Add(b);
                }
                body.Children.Add(row);
            }
            DockPanel dp = new DockPanel { LastChildFill = true };
            TextBlock glyph = new TextBlock { Text = tone == "ok" ? "✓" : "⚠", FontSize = 11,
                Foreground = Tone(o, tone ?? "amber"), Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(glyph, Dock.Left);
            dp.Children.Add(glyph);
            dp.Children.Add(body);
            return new Border
            {
                Background = new SolidColorBrush(wash), BorderBrush = Br(o, "HnEdge"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 7, 8, 7),
                Child = dp
            };
        }

        /// <summary>A page button, in the shared HnBtn style.</summary>
        public static Button Btn(FrameworkElement o, string text, Action act)
        {
            Button b = new Button { Content = text, Style = (Style)o.FindResource("HnBtn") };
            b.Click += delegate(object s, RoutedEventArgs e)
            { try { if (act != null) act(); } catch (Exception ex) { Fault.Note("Hn.Btn " + text, ex); } };
            return b;
        }

        // Btn, BtnSmall and Primary are one control in three styles (HnBtn, HnBtnSmall, HnPrimary).
        public static Button BtnSmall(FrameworkElement o, string text, Action act)
        { Button b = Btn(o, text, act); b.Style = (Style)o.FindResource("HnBtnSmall"); return b; }

        /// <summary>A PRIMARY button - the one the page wants you to press.</summary>
        public static Button Primary(FrameworkElement o, string text, Action act)
        {
            Button b = Btn(o, text, act);
            b.Style = (Style)o.FindResource("HnPrimary");
            return b;
        }

        /// <summary>
        /// A toolbar command in the HnToolBtn style.
        /// <paramref name="disabledReason"/> set → the button is off and its tooltip says <i>why</i>.
        /// Pass null for an always-live button.
        /// <paramref name="tip"/> is the hover hint; null leaves no tooltip.
        /// </summary>
        public static Button ToolBtn(FrameworkElement o, string text, string tip, string disabledReason, Action act)
        {
            Button b = new Button { Content = text, Style = (Style)o.FindResource("HnToolBtn") };
            if (disabledReason != null)
            {
                b.IsEnabled = false;
                b.ToolTip = disabledReason;
                ToolTipService.SetShowOnDisabled(b, true);
            }
            else
            {
                if (tip != null) b.ToolTip = tip;
                b.Click += delegate(object s, RoutedEventArgs e)
                { try { if (act != null) act(); }
                  catch (Exception ex) { Fault.Note("Hn.ToolBtn " + text, ex); } };
            }
            return b;
        }

        /// <summary>A thin vertical divider between toolbar groups.</summary>
        public static Rectangle VSep(FrameworkElement o)
            => new Rectangle { Width = 1, Height = 16, Margin = new Thickness(4, 0, 4, 0),
                               Fill = Br(o, "HnDivider") };

        // ------------------------------------------------------------- chip / badge
        public static Border Chip(FrameworkElement o, string text, bool mono = false)
        {
            // A small bordered chip on the sunken fill, in quiet ink.
            return new Border
            {
                Height = 18, Padding = new Thickness(7, 0, 7, 0), CornerRadius = new CornerRadius(2),
                Background = Br(o, "HnSunken"), BorderBrush = Br(o, "HnEdge"), BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = text, FontSize = 10.5,
                                        FontFamily = mono ? CodeFont : SystemFonts.MessageFontFamily,
                                        Foreground = Br(o, "HnInk2"), VerticalAlignment = VerticalAlignment.Center }
            };
        }

        // ------------------------------------------------------------- segmented
        /// <summary>
        /// A mutually exclusive picker: controls side by side that belong together, the chosen one
        /// lit in the selection colour and the others left bare.
        /// Returns the grid to place; onPick(index) fires on click.
        /// </summary>
        public static Grid Seg(FrameworkElement o, string[] labels, int selected, Action<int> onPick)
        {
            Grid seg = new Grid { Margin = new Thickness(6, 6, 6, 0) };
            for (int i = 0; i < labels.Length; i++)
                seg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < labels.Length; i++)
            {
                // A selected index outside the labels leaves every button unlit.
                int idx = i; bool on = (i == selected);
                Button b = new Button { Content = labels[i], Height = 20, FontSize = 10.5,
                    Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0),
                    Background = on ? Br(o, "HnSel") : Br(o, "HnSunken"),
                    BorderBrush = on ? Br(o, "HnSelEdge") : Br(o, "HnEdge"),
                    Foreground = on ? Br(o, "HnSelInk") : Br(o, "HnInk2"),
                    Style = (Style)o.FindResource("HnBtnSmall"),
                    MinWidth = 0, Padding = new Thickness(3, 0, 3, 0),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center };
                b.Click += delegate(object s, RoutedEventArgs e)
                {
                    // Only buttons are added to this grid, in label order, so child j is label j.
                    for (int j = 0; j < seg.Children.Count; j++)
                    {
                        Button btn = seg.Children[j] as Button;
                        if (btn != null)
                        {
                            // Every button is recoloured on each click, so exactly one stays lit.
                            bool jOn = (j == idx);
                            btn.Background = jOn ? Br(o, "HnSel") : Br(o, "HnSunken");
                            btn.BorderBrush = jOn ? Br(o, "HnSelEdge") : Br(o, "HnEdge");
                            btn.Foreground = jOn ? Br(o, "HnSelInk") : Br(o, "HnInk2");
                        }
                    }
                    try { if (onPick != null) onPick(idx); }
                    catch (Exception ex) { Fault.Note("Hn.Seg", ex); }
                };
                Grid.SetColumn(b, i); seg.Children.Add(b);
            }
            return seg;
        }

        /// <summary>
        /// A small toggle pill for multi-select filters (Series / Status), lit in the selection
        /// colour when on. A null act makes a pill whose click does nothing.
        /// </summary>
        public static Button Pill(FrameworkElement o, string text, bool on, Action act)
        {
            Button b = new Button { Content = text, Height = 18, FontSize = 10.5, Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 4, 4), MinWidth = 0 };
            b.Background = on ? Br(o, "HnSel") : Br(o, "HnSunken");
            b.BorderBrush = on ? Br(o, "HnSelEdge") : Br(o, "HnEdge");
            b.Foreground = on ? Br(o, "HnSelInk") : Br(o, "HnInk2");
            b.Style = (Style)o.FindResource("HnBtnSmall");
            b.Click += delegate(object s, RoutedEventArgs e)
            { try { if (act != null) act(); }
              catch (Exception ex) { Fault.Note("Hn.Pill", ex); } };
            return b;
        }

        // ------------------------------------------------------------- cone diagram
        /// <summary>
        /// The centre and radius a cone of <paramref name="deg"/> gets on a
        /// <paramref name="w"/> x <paramref name="h"/> canvas. Resolved under BOTH constraints at
        /// once - the room across AND the room for the full fan once it opens out - so a wide cone
        /// never pushes its own tip off the canvas.
        /// </summary>
        public static void ConeFit(double w, double h, double margin, double deg,
                                   out double cx, out double cy, out double r)
        {
            // th is the half-angle in radians. For example, 90 degrees gives th = π/4.
            double th = deg * Math.PI / 360.0;           // half-angle
            // drop is how far the fan reaches behind the centre, as a fraction of r. It is 0 for
            // cones up to 180 degrees. For 270 degrees, drop = -cos(3π/4) ≈ 0.707.
            double drop = Math.Max(0, -Math.Cos(th));    // 0 up to 180 degrees
            // Once the half-angle reaches 90 degrees, the fan needs the full height 2r. Below that
            // it needs 2r·sin(th), with a floor of 0.08 so that a very narrow beam still gets a
            // finite radius.
            double span = th >= Math.PI / 2 ? 1 : Math.Max(0.08, Math.Sin(th));
            // Example: w 200, h 100, margin 10, 90 degrees gives r = min(180/1, 80/(2·0.707)) ≈
            // 56.6. The radius never drops below 8, even on a tiny canvas.
            r = Math.Max(8, Math.Min((w - 2 * margin) / (1 + drop), (h - 2 * margin) / (2 * span)));
            // The centre is shifted right by r·drop, so the part of the fan behind the tip stays
            // inside the canvas. For 90 degrees with r 56.6, cx = (200 - 56.6) / 2 ≈ 71.7.
            cx = (w - r * (1 + drop)) / 2 + r * drop;
            cy = h / 2;
        }

        /// <summary>The cone wedge (edge to edge) as a geometry; a full circle from 359 degrees.</summary>
        public static Geometry ConeGeometry(double cx, double cy, double r, double deg)
        {
            // From 359 degrees up, the two edge points would nearly coincide and the arc would be
            // ambiguous, so a full circle is drawn instead.
            if (deg >= 359)
                return new EllipseGeometry(new Point(cx, cy), r, r);
            double th = deg * Math.PI / 360.0;
            // The wedge is symmetric about the +X axis. Y is subtracted because screen Y grows
            // downward, so point a sits at -th below the axis and point b at +th above it.
            Point a = new Point(cx + Math.Cos(-th) * r, cy - Math.Sin(-th) * r);
            Point b = new Point(cx + Math.Cos(th) * r, cy - Math.Sin(th) * r);
            PathFigure f = new PathFigure { StartPoint = new Point(cx, cy), IsClosed = true };
            f.Segments.Add(new LineSegment(a, true));
            // The large-arc flag is set above 180 degrees. Without it the arc would take the short
            // way and cut the wedge.
            f.Segments.Add(new ArcSegment(b, new Size(r, r), 0, deg > 180, SweepDirection.Counterclockwise, true));
            return new PathGeometry { Figures = { f } };
        }

        // ------------------------------------------------------------- dialogs
        /// <summary>
        /// Size a cockpit dialog from the shared sheet resources and centre it on its owner.
        /// </summary>
        public static void SheetSize(Window w)
        {
            if (w == null) return;
            try
            {
                // Each size resource must be a double. Any missing or mistyped one stops the rest,
                // and the window keeps its XAML size.
                w.Width = (double)w.FindResource("HnSheetW");
                w.Height = (double)w.FindResource("HnSheetH");
                w.MinWidth = (double)w.FindResource("HnSheetMinW");
                w.MinHeight = (double)w.FindResource("HnSheetMinH");
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            catch (Exception ex) { Fault.Note("Hn.SheetSize — the sheet keeps the size its XAML gave it", ex); }
        }

        /// <summary>
        /// Take a built body out of its throwaway window and hand it back. The body and the window
        /// get a Loaded pass as it is detached, and the throwaway window refuses to close from then on.
        /// </summary>
        public static UIElement Absorb(Window w)
        {
            UIElement u = w.Content as UIElement;
            // The content is detached first, because an element can have only one logical parent
            // and must leave the window before it is placed elsewhere.
            w.Content = null;
            // From this point the throwaway window can never close, so its content cannot be torn
            // down through it. The handler stays attached for the window's lifetime.
            w.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { e.Cancel = true; };
            try
            {
                FrameworkElement fe = u as FrameworkElement;
                // The body never gets a real Loaded event from the throwaway window once detached.
                // This raises it by hand, so handlers that wait for Loaded still run.
                if (fe != null) fe.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
                w.RaiseEvent(new RoutedEventArgs(FrameworkElement.LoadedEvent));
            }
            catch (Exception ex) { Fault.Note("Hn.Absorb — the page opens without its Loaded pass", ex); }
            return u;
        }

        /// <summary>
        /// Scroll a named group into view once the page has made it, so the section the user came
        /// for opens on screen instead of scrolled off below.
        /// </summary>
        public static void FocusGroup(Window w, string title)
        {
            if (w == null || String.IsNullOrEmpty(title)) return;
            // At Loaded priority, the page has built and laid out its groups before the search
            // runs.
            w.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(delegate
                {
                    try
                    {
                        FrameworkElement head = FindHeader(w, title);
                        if (head == null) return;
                        // BringIntoView asks every enclosing scroller to show the header.
                        head.BringIntoView();   // scrolls every enclosing ScrollViewer
                    }
                    catch (Exception ex) { Fault.Note("Hn.FocusGroup — the card opens unscrolled", ex); }
                }));
        }

        private static FrameworkElement FindHeader(DependencyObject root, string title)
        {
            if (root == null) return null;
            TextBlock t = root as TextBlock;
            // The first TextBlock whose text matches, ignoring case, wins, depth-first. A value
            // cell with the same text as a title can be found before the header.
            if (t != null && String.Equals(t.Text, title, StringComparison.OrdinalIgnoreCase)) return t;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                FrameworkElement hit = FindHeader(VisualTreeHelper.GetChild(root, i), title);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>
        /// A dialog whose fixed height is taller than the working area keeps its bottom - and so its
        /// save/close row - off-screen. Clamp to the work area, then let the wheel follow the cursor.
        /// </summary>
        public static void FitScreen(Window w)
        {
            if (w == null) return;
            // Without its handle yet (as in its constructor) the window is on no screen: it is fitted
            // to the primary screen now and to its own screen once it has one.
            bool early = new System.Windows.Interop.WindowInteropHelper(w).Handle == IntPtr.Zero;
            if (early) w.SourceInitialized += (s, e) => FitScreen(w);
            try
            {
                Rect wa = SystemParameters.WorkArea;
                if (!early) { var box = WindowPlaceHook.WorkArea(w); wa = new Rect(box.X, box.Y, box.W, box.H); }
                double maxH = wa.Height - 40, maxW = wa.Width - 40;
                // The window is shrunk only when the work area leaves more than 300 by 400 pixels
                // after a 40-pixel margin. On smaller screens the window keeps its size and only
                // the maximum is capped.
                if (maxH > 300 && w.Height > maxH) w.Height = maxH;
                if (maxW > 400 && w.Width > maxW) w.Width = maxW;
                w.MaxHeight = wa.Height;
                w.MaxWidth = wa.Width;
            }
            catch { }
            // The wheel routing is wired even when the sizing above failed.
            WheelFollowsCursor(w);
        }

        // ------------------------------------------------------------- placeholder
        /// <summary>
        /// Greyed placeholder text for an EMPTY, unfocused text box.
        /// The placeholder is DISPLAY ONLY: while unfocused and empty the box shows it italic
        /// and grey, but <see cref="RealText"/> reports "" so callers filter on nothing, not on
        /// the hint; on focus the hint clears to normal ink.
        /// </summary>
        public static void Placeholder(FrameworkElement o, TextBox t, string hint)
        {
            if (t == null) return;
            t.Tag = hint;                                   // the hint text lives in Tag
            // The foreground at wiring time is kept and restored on focus. A foreground changed
            // later is replaced by this one on the next focus.
            Brush ink = t.Foreground;                       // remember the live ink
            Brush off = Br(o, "HnInkOff");
            Action show = delegate
            {                                               // unfocused + empty -> show hint
                // The hint is shown only when the box is unfocused and truly empty. Text already
                // in the box is never replaced.
                if (t.IsKeyboardFocusWithin || (t.Text ?? "").Length > 0) return;
                t.Foreground = off; t.FontStyle = FontStyles.Italic; t.Text = hint;
            };
            Action hide = delegate
            {                                               // showing the hint -> clear on entry
                // The box is cleared only when it shows the hint in italic. Text that merely
                // equals the hint, typed in normal style, stays.
                if (!String.Equals(t.Text, hint, StringComparison.Ordinal)
                    || t.FontStyle != FontStyles.Italic) return;
                t.Text = ""; t.Foreground = ink; t.FontStyle = FontStyles.Normal;
            };
            t.GotKeyboardFocus += delegate { hide(); };
            t.LostKeyboardFocus += delegate { show(); };
            show();                                         // initial state
        }

        /// <summary>
        /// The box's real ENTERED text - "" while only the greyed placeholder is showing.
        /// Search callers test this, not Text, so the hint never counts as a query.
        /// </summary>
        public static string RealText(TextBox t)
        {
            if (t == null) return "";
            string hint = t.Tag as string;
            // The same two tests as hide: hint text in italic means the placeholder is showing, so
            // "" is reported.
            if (hint != null && t.FontStyle == FontStyles.Italic
                && String.Equals(t.Text, hint, StringComparison.Ordinal)) return "";
            return t.Text ?? "";
        }

        // ------------------------------------------------------------- number entry
        /// <summary>
        /// Restrict a box to numeric entry and right-align its figure. Digits, '.' and '-' only;
        /// anything else, typed or pasted, is rejected up front.
        /// </summary>
        public static void NumericOnly(TextBox t)
        {
            if (t == null) return;
            Number(t);   // every number box lines up
            t.PreviewTextInput += delegate(object s, TextCompositionEventArgs e)
            {
                // Each character of the composition is tested, so a multi-character input is
                // refused as a whole if any one character fails.
                string txt = e.Text;
                foreach (char ch in txt)
                    if (!char.IsDigit(ch) && ch != '.' && ch != '-') { e.Handled = true; return; }
            };
            DataObject.AddPastingHandler(t, delegate(object s, DataObjectPastingEventArgs e)
            {
                string p = e.DataObject.GetData(typeof(string)) as string;
                // A paste that carries no string is cancelled as well.
                if (p == null) { e.CancelCommand(); return; }
                foreach (char ch in p)
                    if (!char.IsDigit(ch) && ch != '.' && ch != '-') { e.CancelCommand(); return; }
            });
        }

        // ------------------------------------------------------------- WPF's own readiness, exposed
        // Window keeps its dialog state in three PRIVATE fields: _showingAsDialog (ShowDialog was
        // called), _isClosing (Close has run), _disposed (the HWND is gone). Reading them names
        // the window's real state instead of a page's own copy of it, which goes on believing its
        // window is open after the user closed it with [x].

        private static readonly System.Reflection.FieldInfo _fShowingAsDialog = WindowField("_showingAsDialog");
        /// <summary>
        /// These are read by reflection and may come back null. Every reader treats null as
        /// "unknown", never as false.
        /// </summary>
        private static readonly System.Reflection.FieldInfo _fIsClosing       = WindowField("_isClosing");
        private static readonly System.Reflection.FieldInfo _fDisposed        = WindowField("_disposed");

        private static System.Reflection.FieldInfo WindowField(string name)
        {
            // Any failure to look up a field yields null, and DialogFlagsReadable then reports
            // false.
            try { return typeof(Window).GetField(name, System.Reflection.BindingFlags.Instance
                                                    | System.Reflection.BindingFlags.NonPublic); }
            catch { return null; }
        }

        /// <summary>
        /// The value of a WPF window flag, or null when the field is missing OR unreadable.
        /// </summary>
        private static bool? ReadFlag(System.Reflection.FieldInfo f, Window w)
        {
            if (f == null || w == null) return null;
            // A non-bool or unreadable value becomes null instead of throwing into the caller.
            try { return (bool)f.GetValue(w); }
            catch { return null; }
        }

        /// <summary>
        /// Is the WPF dialog machinery still there to read? False → the caller must fall back to its
        /// own flags rather than conclude that every dialog has closed.
        /// </summary>
        internal static bool DialogFlagsReadable
            => _fShowingAsDialog != null && _fIsClosing != null && _fDisposed != null;

        /// <summary>
        /// Is <paramref name="w"/> still open - not closing, not disposed, and still shown?
        /// </summary>
        internal static bool IsOpen(Window w)
        {
            if (w == null) return false;
            try
            {
                // A window that is closing or already disposed counts as shut even when it is
                // still attached to a presentation source. A flag that cannot be read (null) does
                // not count as shut here; the presentation-source test decides instead.
                if (ReadFlag(_fIsClosing, w) == true || ReadFlag(_fDisposed, w) == true) return false;
                // Once the window's HWND is gone, FromVisual returns null, so this also answers
                // when the private flags are unreadable.
                return System.Windows.PresentationSource.FromVisual(w) != null;   // disposed => null
            }
            catch { return false; }
        }

        internal static bool IsLiveDialog(Window w)
        {
            if (!IsOpen(w)) return false;
            // When the dialog flag cannot be read, an open window is taken to be a live dialog.
            // IsLiveDialogStrict is the variant that answers false in that case.
            return ReadFlag(_fShowingAsDialog, w) ?? true;   // unreadable => let IsOpen() answer
        }

        /// <summary>STRICT form of <see cref="IsLiveDialog"/> - no fallback: an unreadable flag
        /// answers false.</summary>
        internal static bool IsLiveDialogStrict(Window w)
            => IsOpen(w) && (ReadFlag(_fShowingAsDialog, w) ?? false);

        /// <summary>
        /// Answer a dialog through DialogResult when it is shown as one, then close the window if it
        /// is still open. True when the answer was given.
        /// </summary>
        internal static bool EndDialog(this Window w, bool? result)
        {
            // A window that is already closed or closing gets no answer and no second Close.
            if (!IsOpen(w)) return false;
            bool ended = false;
            if (IsLiveDialog(w))
            {
                // Setting DialogResult on a window not shown by ShowDialog throws
                // InvalidOperationException. That case only means no answer was given, so it is
                // not logged.
                try { w.DialogResult = result; ended = true; }
                catch (InvalidOperationException) { ended = false; }
                catch (Exception ex) { Fault.Note("Hn.EndDialog — " + w.GetType().Name + "'s answer was not given", ex); }
            }
            // Setting DialogResult normally closes the dialog already. IsOpen is checked again so
            // Close runs only when the window is still up, for example when it was not a dialog at
            // all.
            if (IsOpen(w)) CloseQuietly(w);
            return ended;
        }

        /// <summary>
        /// Close <paramref name="w"/> only if it is still open, and swallow the
        /// <see cref="InvalidOperationException"/> a window that is already finishing throws.
        /// </summary>
        internal static void CloseQuietly(Window w)
        {
            if (!IsOpen(w)) return;
            try { w.Close(); }
            catch (InvalidOperationException) { /* just finishing - the call returns silently */ }
            catch (Exception ex) { Fault.Note("Hn.CloseQuietly — " + w.GetType().Name + " did not close", ex); }
        }
        public static readonly DependencyProperty OwnsWheelProperty =
            DependencyProperty.RegisterAttached("OwnsWheel", typeof(bool), typeof(Hn),
                new PropertyMetadata(false));

        /// <summary>Mark <paramref name="d"/> as a panel that scrolls ITS OWN contents.</summary>
        public static void SetOwnsWheel(DependencyObject d, bool v) { if (d != null) d.SetValue(OwnsWheelProperty, v); }
        /// <summary>
        /// This reads false for null, so callers can pass any ancestor without checking it.
        /// </summary>
        public static bool GetOwnsWheel(DependencyObject d) => d != null && (bool)d.GetValue(OwnsWheelProperty);

        /// <summary>
        /// Marks a control whose Ctrl+wheel edits its value, so the page does not scroll under it.
        /// </summary>
        public static readonly DependencyProperty CtrlWheelScalesProperty =
            DependencyProperty.RegisterAttached("CtrlWheelScales", typeof(bool), typeof(Hn),
                new PropertyMetadata(false));

        public static bool GetCtrlWheelScales(DependencyObject d) => d != null && (bool)d.GetValue(CtrlWheelScalesProperty);

        /// <summary>
        /// Wire Ctrl+wheel on <paramref name="el"/> to <paramref name="act"/> (up, event); the event
        /// is consumed when the act returns true. A plain wheel is left alone.
        /// </summary>
        public static void CtrlWheel(UIElement el, Func<bool, MouseWheelEventArgs, bool> act)
        {
            if (el == null || act == null) return;
            el.SetValue(CtrlWheelScalesProperty, true);
            el.PreviewMouseWheel += delegate(object s, MouseWheelEventArgs e)
            {
                // An event already handled, or one with no delta, is passed over.
                if (e.Handled || e.Delta == 0) return;
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
                // The act decides whether the event is consumed. An exception from it leaves the
                // wheel event unhandled.
                try { if (act(e.Delta > 0, e)) e.Handled = true; }
                catch { }
            };
            // Adding the hint to the tooltip is idempotent, so wiring the same control twice keeps
            // a single hint line.
            ScaleHint(el as FrameworkElement);
        }

        /// <summary>
        /// The SCALE convention: CTRL+wheel up INCREASES, down DECREASES, as ONE multiply per
        /// detent (x1.25).
        /// </summary>
        public const double ScaleWheelFactor = 1.25;
        public const string ScaleWheelHint = "Ctrl + Wheel: Scale";

        /// <summary>
        /// Ctrl+wheel SCALE on a numeric control: one multiply per detent, CLAMPED to
        /// <paramref name="min"/>/<paramref name="max"/>. At a clamp the gesture still CONSUMES the
        /// event so the scroll behind it never steals it.
        /// </summary>
        public static void CtrlWheelScales(UIElement el, Func<double> get, Action<double> set,
                                           double min, double max)
        {
            if (get == null || set == null) return;
            CtrlWheel(el, delegate(bool up, MouseWheelEventArgs e)
            {
                double cur = get();
                double nv = ScaleStep(cur, up, min, max);
                // A step that changes nothing, as at a clamp, does not call set. The event is
                // still consumed.
                if (Math.Abs(nv - cur) > 1e-12) set(nv);
                // Returning true at a clamp keeps the page from scrolling when the value cannot
                // move further.
                return true;              // consume at the clamps too - never a silent scroll
            });
        }

        /// <summary>
        /// One scale step: current x1.25 (up) or /1.25 (down), clamped. A non-positive current
        /// (zero, NaN, infinity) is treated as 1 - multiplying nothing by 1.25 is still nothing.
        /// The result is rounded to 12 significant digits so the box never shows a figure nobody
        /// typed. Clamping happens on the rounded value.
        /// </summary>
        internal static double ScaleStep(double current, bool up, double min, double max)
        {
            // A minimum of zero or less, or NaN, becomes 1e-9, so a scaled value stays positive. A
            // maximum below the minimum collapses to the minimum.
            if (double.IsNaN(min) || min <= 0) min = 1e-9;       // a field may say 0 - scaling keeps it a number
            if (double.IsNaN(max) || max < min) max = min;
            // For example, a current value of 4 steps up to 5 and down to 3.2. A current value of
            // 0 starts from 1 and steps to 1.25 or 0.8.
            double c = double.IsNaN(current) || double.IsInfinity(current) || current <= 0 ? 1 : current;
            double raw = up ? c * ScaleWheelFactor : c / ScaleWheelFactor;
            // Rounding happens before clamping, so a clamp bound is returned exactly as given.
            double nv = RoundSig(raw, 12);
            if (nv < min) nv = min;
            if (nv > max) nv = max;
            return nv;
        }

        /// <summary>Round to N significant digits - a spin box should never PRINT binary noise.</summary>
        internal static double RoundSig(double v, int digits)
        {
            if (v == 0 || double.IsNaN(v) || double.IsInfinity(v)) return v;
            // mag is the power of ten of the leading digit. For example, for v = 1234.5678 with 3
            // digits, mag = 3, so sh = -1 and the result is 1230.
            int mag = (int)Math.Floor(Math.Log10(Math.Abs(v)));
            int sh = digits - 1 - mag;
            // A shift beyond 22 places would need 10^23 or more as the factor. The value is then
            // returned unrounded.
            if (sh > 22 || sh < -22) return v;                   // beyond double's own precision - leave it
            double f = Math.Pow(10, Math.Abs(sh));
            // A negative shift divides first and multiplies back, so for large magnitudes the
            // result loses its low digits, never its high ones.
            return sh < 0 ? Math.Round(v / f) * f : Math.Round(v * f) / f;
        }

        /// <summary>
        /// Route the wheel inside <paramref name="root"/> to the scroller under the cursor.
        /// </summary>
        public static void WheelFollowsCursor(UIElement root)
        {
            if (root == null) return;
            // Removing the handler before adding it leaves exactly one OnWheel subscription,
            // however many times this is called for the same root.
            root.PreviewMouseWheel -= OnWheel;   // once, however often called
            root.PreviewMouseWheel += OnWheel;
        }

        /// <summary>
        /// Which window classes the suite's own wheel routing may reach: plain Window and the
        /// suite's own types. Any other class - .NET's popup host among them - is left alone.
        /// </summary>
        internal static bool IsSuiteWindowType(Type t)
        {
            if (t == null) return false;
            if (t == typeof(Window)) return true;
            // Any type compiled into the same assembly as Hn counts as the suite's own.
            return t.Assembly == typeof(Hn).Assembly;
        }

        /// <summary>
        /// Do for every window what <see cref="WheelFollowsCursor"/> does for one. One line at
        /// startup. A window that already handled the wheel has Handled set, so this never fights it.
        /// Reachability is bounded by <see cref="IsSuiteWindowType"/>.
        /// </summary>
        public static void WheelFollowsCursorEverywhere()
        {
            // Registering a class handler cannot be undone, and each registration adds another
            // handler. Without this flag, a second call would scroll twice per wheel click.
            if (_classWheel) return;              // once per process - RegisterClassHandler stacks
            _classWheel = true;
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseWheelEvent,
                new MouseWheelEventHandler(delegate(object sender, MouseWheelEventArgs e)
                {
                    // A class the suite does not own never reaches OnWheel.
                    if (sender == null || !IsSuiteWindowType(sender.GetType())) return;
                    OnWheel(sender, e);
                }));
        }

        private static void OnWheel(object sender, MouseWheelEventArgs e)
        {
            try
            {
                // A delta of zero has no direction to scroll, and an event a control already
                // handled is never taken over.
                if (e.Handled || e.Delta == 0) return;
                bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                ScrollViewer sv = WheelTarget(e.OriginalSource as DependencyObject, sender as DependencyObject, e.Delta, ctrl);
                if (sv == null) return;
                // The event is marked handled before scrolling, so neither the inner control nor a
                // later class handler scrolls a second time.
                e.Handled = true;
                // The system's lines per wheel click, and never zero.
                int lines = Math.Max(1, SystemParameters.WheelScrollLines);
                // A lines-per-click setting above 20 falls back to 3 lines. Zero or negative
                // settings became 1 one line earlier.
                if (lines > 20) lines = 3;   // a runaway setting is covered
                for (int i = 0; i < lines; i++)
                {
                    if (e.Delta > 0) sv.LineUp(); else sv.LineDown();
                }
            }
            catch { }
        }

        /// <summary>
        /// The scroller a wheel over <paramref name="from"/> should drive, or null to leave
        /// the event alone.
        /// - inside a popup -> null;
        /// - over a panel that owns its wheel -> null, or the walk stops there when a scroller
        ///   is already below it;
        /// - with nested scrollers, the innermost one that can scroll that way - unless that is
        ///   the scroller right under the cursor, which scrolls on its own.
        /// </summary>
        internal static ScrollViewer WheelTarget(DependencyObject from, DependencyObject root, int delta, bool ctrl = false)
        {
            // Every scroller from the pointer up to the page.
            List<ScrollViewer> chain = new List<ScrollViewer>();
            DependencyObject d = from;
            int guard = 0;
            // The guard caps the climb at 400 ancestors, so a parent chain that loops cannot hang
            // the wheel.
            for (; d != null && guard++ < 400; d = ParentOf(d))
            {
                // A popup's parent chain loops back on itself; the walk stops there.
                if (d is Popup) return null;

                IWheelOwner ow = d as IWheelOwner;
                // With Ctrl held, a control marked CtrlWheelScales is treated as owning the wheel,
                // so the page does not scroll under a Ctrl+wheel edit.
                if ((ow != null && ow.OwnsWheel) || GetOwnsWheel(d) || (ctrl && GetCtrlWheelScales(d)))
                {
                    // An owner above a scroller that was already collected stops the walk but
                    // keeps what is below it. An owner met first, right at the pointer, keeps the
                    // whole event.
                    if (chain.Count > 0) break;
                    return null;
                }
                ScrollViewer cs = d as ScrollViewer;
                if (cs != null) chain.Add(cs);
                // The walk stops at the element that received the event, so scrollers outside this
                // window never join the chain.
                if (object.ReferenceEquals(d, root)) break;
            }
            // With only one scroller, or none, in the chain, WPF's own wheel handling already
            // reaches it, so the event is left alone.
            if (chain.Count < 2) return null;
            // Nested: the innermost one that can actually scroll that way gets it.
            foreach (ScrollViewer sv in chain) if (CanScroll(sv, delta)) return sv == chain[0] ? null : sv;
            return null;
        }

        internal static bool CanScroll(ScrollViewer sv, int delta)
        {
            if (sv == null || sv.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled) return false;
            if (sv.ScrollableHeight <= 0.5) return false;
            // The 0.5 tolerance absorbs fractional offsets. For example, with ScrollableHeight 300
            // and VerticalOffset 299.7, a wheel down counts as already at the bottom.
            return delta > 0 ? sv.VerticalOffset > 0.5 : sv.VerticalOffset < sv.ScrollableHeight - 0.5;
        }

        /// <summary>
        /// Append the scale hint to an element's tip - idempotent, so a control
        /// wired twice keeps a single hint line.
        /// </summary>
        public static void ScaleHint(FrameworkElement fe)
        {
            if (fe == null) return;
            if (fe.ToolTip == null) { fe.ToolTip = ScaleWheelHint; return; }
            string tip = fe.ToolTip as string;
            // A tooltip that is a UI element rather than a string is left untouched.
            if (tip == null) return;                          // a real UI element owns it
            if (tip.Length == 0) { fe.ToolTip = ScaleWheelHint; return; }
            if (tip.IndexOf(ScaleWheelHint, StringComparison.Ordinal) >= 0) return;
            fe.ToolTip = tip + "\n" + ScaleWheelHint;
        }

        /// <summary>
        /// The next ancestor of <paramref name="d"/> - the VISUAL parent for a Visual/Visual3D, and
        /// the LOGICAL parent when there is no visual one.
        /// </summary>
        private static DependencyObject ParentOf(DependencyObject d)
        {
            DependencyObject p = null;
            if (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
            {
                try { p = VisualTreeHelper.GetParent(d); } catch { p = null; }
            }
            if (p == null)
            {
                FrameworkElement fe = d as FrameworkElement;
                if (fe != null) p = fe.Parent;
                else
                {
                    FrameworkContentElement fce = d as FrameworkContentElement;
                    if (fce != null) p = fce.Parent;
                }
            }
            return p;
        }
    }
}
