/*
 * Shows a modal dialog that lists the suite's bubbles, one row each, and returns the ones the user
 * ticks. Each row has a checkbox, a swatch from Picture, and the bubble's name and details. Rows
 * already in the library are greyed out, and their boxes are left out of the tracked list. A
 * shared count closure re-labels the Add button and sets its gate whenever an addable box changes.
 * Picture scales each bubble's ring, outline, lines and field text into a small canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // THE SUITE'S BUBBLES — each comes in drawn to the Ink Law,
    // CODE and QTY mapped, white, filed by code under Drawn\Callouts.
    // Rename or remove any afterwards, as your own.
    internal static class SuiteBubblesList
    {
        /// <summary>
        /// Returns null when the dialog is not confirmed, otherwise the ticked addable bubbles in
        /// row order.
        /// </summary>
        public static List<SuiteBubble> Ask(Window owner, IList<SuiteBubbleRow> rows)
        {
            var w = new AskWindow(owner, "The Suite's Bubbles",
                "Each comes in drawn to the Ink Law (the CODE prints at your Size on Paper), CODE and QTY mapped, white, filed by its code under Drawn\\Callouts. Rename or remove any of them afterwards, as your own. Kinds with no bubble picked in the open project take theirs: Softscape Round Split, Hardscape Box Two Rows, Lighting Hexagon Split, Furniture Stadium Split, Coordinates Coordinate Box.",
                "Add");
            var ticks = new List<KeyValuePair<CheckBox, SuiteBubble>>();
            // Declared before the loop so the checkbox handlers can capture it; it is only
            // assigned after every row is built, hence the null checks in the handlers.
            Action count = null;
            foreach (var r in rows)
            {
                var g = new Grid { Margin = new Thickness(0, 2, 0, 2), Height = 44 };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Rows already in stay ticked but disabled, and they are never added to ticks, so
                // they never count and are never returned.
                var cb = new CheckBox { IsChecked = true, VerticalAlignment = VerticalAlignment.Center, IsEnabled = !r.AlreadyIn };
                if (r.AlreadyIn) { cb.Opacity = 0.45; cb.ToolTip = "Already in your Bubble Library" + (string.IsNullOrEmpty(r.InAs) ? "" : " as " + r.InAs); }
                System.Windows.Automation.AutomationProperties.SetName(cb, r.Bubble.Name);
                g.Children.Add(cb);
                var pic = Picture(r.Bubble, 72, 38, Hn.Br(w, "HnInk"));
                Grid.SetColumn(pic, 1);
                g.Children.Add(pic);
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                // The "as" name is added only when it is non-empty and differs from the bubble's
                // own name.
                stack.Children.Add(new TextBlock { Text = r.Bubble.Name + (r.AlreadyIn ? "  · already in" + (string.IsNullOrEmpty(r.InAs) || r.InAs == r.Bubble.Name ? "" : " as " + r.InAs) : ""), FontSize = 12, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = r.AlreadyIn ? Hn.Br(w, "HnInk3") : Hn.Br(w, "HnInk") });
                stack.Children.Add(new TextBlock { Text = r.Bubble.Shows + " · " + r.Bubble.Size, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Hn.Br(w, "HnInk3"), ToolTip = r.Bubble.Shows + " · " + r.Bubble.Size + " · " + r.Bubble.FileName });
                Grid.SetColumn(stack, 2);
                g.Children.Add(stack);
                if (!r.AlreadyIn)
                {
                    cb.Checked += (a, b) => { if (count != null) count(); };
                    cb.Unchecked += (a, b) => { if (count != null) count(); };
                    // Only rows that are not already in take part in counting and selection.
                    ticks.Add(new KeyValuePair<CheckBox, SuiteBubble>(cb, r.Bubble));
                }
                w.Body.Children.Add(g);
            }
            count = () =>
            {
                var n = 0;
                foreach (var t in ticks) if (t.Key.IsChecked == true) n++;
                w.Go.Content = SuiteBubbles.AddWord(n);
                // An empty ticks list means no row was addable, so the message says all are
                // already in rather than asking for a tick.
                w.Gate(n > 0, ticks.Count == 0 ? "Every one of the suite's bubbles is already in your library." : "Tick a bubble to add it.");
            };
            // Sets the starting label and gate; with three addable rows, all ticked by default, n
            // starts at 3.
            count();
            if (w.ShowDialog() != true) return null;
            var taken = new List<SuiteBubble>();
            foreach (var t in ticks) if (t.Key.IsChecked == true) taken.Add(t.Value);
            return taken;
        }

        // THE BUBBLE DRAWN IN LINES, in a swatch — its ring, its outline with
        // its arcs, its lines, and each field's sample text where it prints.
        public static Canvas Picture(SuiteBubble b, double w, double h, System.Windows.Media.Brush ink)
        {
            var c = new Canvas { Width = w, Height = h, ClipToBounds = true, IsHitTestVisible = false };
            // Fits the bubble's W by H into the swatch with a 2-pixel margin on each side; for a
            // 72 by 38 swatch and a 10 by 5 bubble, (72-4)/10 = 6.8 and (38-4)/5 = 6.8, so s =
            // 6.8.
            double s = Math.Min((w - 4) / b.W, (h - 4) / b.H);
            double ox = w / 2, oy = h / 2;
            // Maps bubble coordinates, centred on the origin, to the canvas centre and flips y,
            // because canvas y grows downward.
            Func<double, double, Point> P = (x, y) => new Point(ox + x * s, oy - y * s);
            if (b.CircleR > 0)
            {
                var ring = new System.Windows.Shapes.Ellipse { Width = 2 * b.CircleR * s, Height = 2 * b.CircleR * s, Stroke = ink, StrokeThickness = 1 };
                Canvas.SetLeft(ring, ox - b.CircleR * s);
                Canvas.SetTop(ring, oy - b.CircleR * s);
                c.Children.Add(ring);
            }
            if (b.Outline.Count > 1)
            {
                var fig = new System.Windows.Media.PathFigure { StartPoint = P(b.Outline[0][0], b.Outline[0][1]), IsClosed = true };
                for (int i = 0; i < b.Outline.Count; i++)
                {
                    var pt = b.Outline[i];
                    // The modulo wraps the last point back to the first, so the closing edge also
                    // gets its own line or arc.
                    var nx = b.Outline[(i + 1) % b.Outline.Count];
                    var end = P(nx[0], nx[1]);
                    // A non-zero third value on a point makes the edge to the next point an arc;
                    // only its sign is used, and it picks the sweep direction.
                    if (Math.Abs(pt[2]) > 1e-9)
                    {
                        // The radius is half the chord, so every arc is drawn as a half circle; a
                        // chord from (0,0) to (4,0) at s = 2 gives r = 4 pixels.
                        double r = Math.Sqrt((nx[0] - pt[0]) * (nx[0] - pt[0]) + (nx[1] - pt[1]) * (nx[1] - pt[1])) / 2 * s;
                        fig.Segments.Add(new System.Windows.Media.ArcSegment(end, new Size(r, r), 0, false, pt[2] > 0 ? System.Windows.Media.SweepDirection.Clockwise : System.Windows.Media.SweepDirection.Counterclockwise, true));
                    }
                    else fig.Segments.Add(new System.Windows.Media.LineSegment(end, true));
                }
                var g = new System.Windows.Media.PathGeometry(); g.Figures.Add(fig);
                c.Children.Add(new System.Windows.Shapes.Path { Data = g, Stroke = ink, StrokeThickness = 1 });
            }
            foreach (var ln in b.Lines)
            {
                var p = P(ln[0], ln[1]); var p2 = P(ln[2], ln[3]);
                c.Children.Add(new System.Windows.Shapes.Line { X1 = p.X, Y1 = p.Y, X2 = p2.X, Y2 = p2.Y, Stroke = ink, StrokeThickness = 1 });
            }
            foreach (var a in b.Atts)
            {
                // Falls back to the tag when there is no sample, and never goes below 4; with a.H
                // = 1 and s = 6.8, the size is 6.8/0.716, about 9.5.
                var t = new TextBlock { Text = a.Sample ?? a.Tag, FontFamily = new System.Windows.Media.FontFamily("Arial"), FontSize = Math.Max(4, a.H * s / 0.716), Foreground = ink };
                // Measuring first gives DesiredSize before layout, so the text can be centred on
                // its insertion point.
                t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var p = P(a.X, a.Y);
                Canvas.SetLeft(t, p.X - t.DesiredSize.Width / 2);
                Canvas.SetTop(t, p.Y - t.DesiredSize.Height / 2);
                c.Children.Add(t);
            }
            return c;
        }
    }
}
