using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Never-shrink sizing for windows and their text. Every sizing call here ratchets up: an
    /// element is given the room its content measures at, and floors are only ever raised.
    ///
    /// Heights and widths come from measuring the content itself, not from numbers written
    /// beside the wording, so a change of wording or font cannot cut content off.
    /// Hold(), Freeze(), Text(...), Wide(...) and Pages(...) ask the content the window already
    /// holds instead of quoting it.
    /// </summary>
    public static class NeverGrow
    {
        /// <summary>
        /// Declare the window's growth budget once: when the window is loaded, layout is settled,
        /// <paramref name="reserve"/> is run and layout is settled again. When the content is first
        /// rendered, the window's size is frozen (see <see cref="Freeze"/>).
        /// </summary>
        public static void Hold(Window w, Action reserve = null)
        {
            if (w == null) return;
            RoutedEventHandler loaded = null;
            loaded = delegate
            {
                // Unhooked at once, so the reserve runs on the first Loaded only; a window shown
                // again does not repeat it.
                w.Loaded -= loaded;
                // With no reserve there is nothing to settle; the ContentRendered freeze below
                // still applies.
                if (reserve == null) return;
                try
                {
                    // Layout is settled first so the reserve reads real slots and actual sizes,
                    // then again so the floors it raised are applied before the first render.
                    w.UpdateLayout();
                    reserve();
                    w.UpdateLayout();
                }
                catch (Exception ex) { Fault.Note("NeverGrow.Hold — " + w.GetType().Name, ex); }
            };
            w.Loaded += loaded;
            EventHandler rendered = null;
            // Freezing on the first render only keeps the size reached after the reserve; later
            // content changes then cannot resize the window.
            rendered = delegate { w.ContentRendered -= rendered; Freeze(w); };
            w.ContentRendered += rendered;
        }

        /// <summary>
        /// Stop a window sizing itself to its content and keep the size it has rendered at, on the
        /// axes it was sizing to content.
        /// </summary>
        public static void Freeze(Window w)
        {
            if (w == null) return;
            try
            {
                SizeToContent sc = w.SizeToContent;
                // A window already sized by hand keeps its size; there is nothing to freeze.
                if (sc == SizeToContent.Manual) return;
                double h = w.ActualHeight, width = w.ActualWidth;
                // A size that is zero, NaN or infinite means the window has not been laid out yet;
                // writing it would set a bogus Width or Height.
                if (!(h > 0) || !(width > 0) || double.IsInfinity(h) || double.IsInfinity(width)) return;
                // SizeToContent is switched off before Width and Height are written, because WPF
                // ignores a set size on an axis still sized to content.
                w.SizeToContent = SizeToContent.Manual;
                if (sc == SizeToContent.Width || sc == SizeToContent.WidthAndHeight) w.Width = width;
                if (sc == SizeToContent.Height || sc == SizeToContent.WidthAndHeight) w.Height = h;
            }
            catch (Exception ex) { Fault.Note("NeverGrow.Freeze — " + w.GetType().Name, ex); }
        }

        /// <summary>
        /// Height for a text element:
        /// <para>The element is given the height the tallest of its own text and
        /// <paramref name="texts"/> asks for at the width it is laid out at.</para>
        /// <para>A <see cref="ScrollViewer"/> parent is sized from that same measurement instead,
        /// including the line's margin and the viewer's padding.</para>
        /// <para>When the element has no width to measure at, one line of its text is used.</para>
        /// </summary>
        public static void Text(TextBlock line, params string[] texts)
        {
            Text(line, 0, (IEnumerable<string>)texts);
        }

        public static void Text(TextBlock line, IEnumerable<string> texts)
        {
            Text(line, 0, texts);
        }

        /// <summary>
        /// As the above, and never shorter than <paramref name="lines"/> lines of text in
        /// <paramref name="line"/>'s own font — measured, not assumed.
        /// </summary>
        public static void Text(TextBlock line, int lines, params string[] texts)
        {
            Text(line, lines, (IEnumerable<string>)texts);
        }

        public static void Text(TextBlock line, int lines, IEnumerable<string> texts)
        {
            if (line == null) return;
            try
            {
                ScrollViewer host = line.Parent as ScrollViewer;
                // A collapsed element takes no room in layout; hidden, it keeps its room while
                // staying out of sight.
                if (line.Visibility == Visibility.Collapsed) line.Visibility = Visibility.Hidden;
                if (host != null && host.Visibility == Visibility.Collapsed) host.Visibility = Visibility.Hidden;
                // Settled before reading slots, or widths from before the visibility change would
                // be measured.
                Settle(line);

                // The width the text is actually laid out at; without one, a single line of its
                // text is the measure.
                double width = RoomWidth(line);
                double need = 0;
                if (width > 0)
                {
                    need = TextHeight(line, line.Text, width);
                    if (texts != null)
                        foreach (string t in texts) need = Math.Max(need, TextHeight(line, t, width));
                }
                else need = LinesHeight(line, 1);
                if (lines > 0) need = Math.Max(need, LinesHeight(line, lines));
                // Nothing measurable, such as no font height, leaves the current height alone
                // rather than setting zero.
                if (!(need > 0)) return;
                // Rounded up so fractional heights never round down in layout; e.g. 37.24 becomes
                // 38.
                need = Math.Ceiling(need);
                if (host != null)
                {
                    // A scroll viewer claims what its CONTENT asks for, plus its own inset: asked
                    // for the bare height of what it holds, it is handed less than that and the
                    // content inside clips.
                    host.Height = need + line.Margin.Top + line.Margin.Bottom + host.Padding.Top + host.Padding.Bottom;
                }
                else line.Height = need;
            }
            catch (Exception ex) { Fault.Note("NeverGrow.Text — " + line.Name, ex); }
        }

        /// <summary>
        /// Never-shrink WIDTH for a label: never less than its own widest unwrapped text, here or
        /// to come, capped at its <see cref="FrameworkElement.MaxWidth"/>. The width is ratcheted
        /// on <see cref="FrameworkElement.MinWidth"/> and never lowered.
        /// </summary>
        public static void Wide(TextBlock line, params string[] texts)
        {
            if (line == null) return;
            try
            {
                double need = TextWidth(line, line.Text);
                if (texts != null)
                    foreach (string t in texts) need = Math.Max(need, TextWidth(line, t));
                // An infinite MaxWidth means no cap; e.g. text at 260 with MaxWidth 200 gives a
                // floor of 200, and the text wraps or trims there.
                if (!double.IsInfinity(line.MaxWidth)) need = Math.Min(need, line.MaxWidth);
                // MinWidth only goes up, so texts measured earlier keep their room.
                line.MinWidth = Math.Max(line.MinWidth, Math.Ceiling(need));
            }
            catch (Exception ex) { Fault.Note("NeverGrow.Wide — " + line.Name, ex); }
        }

        /// <summary>The height <paramref name="text"/> needs rendered in <paramref name="like"/>'s own font at <paramref name="width"/>.</summary>
        public static double TextHeight(TextBlock like, string text, double width)
        {
            TextBlock probe = Probe(like, text);
            // No usable width means measure unbounded, giving the height of the text on its
            // unwrapped lines.
            probe.Measure(new Size(width > 0 ? width : double.PositiveInfinity, double.PositiveInfinity));
            return probe.DesiredSize.Height;
        }

        /// <summary>The width <paramref name="text"/> needs UNWRAPPED, in <paramref name="like"/>'s own font — a NoWrap probe, so its desired
        /// width is the text's own line and no wrap height can leak in.</summary>
        public static double TextWidth(TextBlock like, string text)
        {
            TextBlock probe = Probe(like, text);
            probe.TextWrapping = TextWrapping.NoWrap;
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return probe.DesiredSize.Width;
        }

        /// <summary>The height <paramref name="lines"/> unwrapped lines of text come to in <paramref name="like"/>'s own font.
        /// Measured, not remembered: a remembered estimate is a liar the moment the font changes.</summary>
        public static double LinesHeight(TextBlock like, int lines)
        {
            // At least one row, so zero or negative counts still measure one line's height.
            string[] rows = new string[Math.Max(1, lines)];
            // A letter with a descender and a tall capital gives the full height of a line.
            for (int i = 0; i < rows.Length; i++) rows[i] = "Xg";
            TextBlock probe = Probe(like, string.Join("\n", rows));
            // Off so no row can wrap and each row counts exactly one line.
            probe.TextWrapping = TextWrapping.NoWrap;
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return probe.DesiredSize.Height;
        }

        // A throwaway TextBlock standing in for `like`: every property that decides the laid-out
        // size, none that only affects how it renders.
        private static TextBlock Probe(TextBlock like, string text)
        {
            return new TextBlock
            {
                Text = text ?? "",
                FontFamily = like.FontFamily, FontSize = like.FontSize, FontStyle = like.FontStyle,
                FontWeight = like.FontWeight, FontStretch = like.FontStretch,
                TextWrapping = like.TextWrapping, TextTrimming = like.TextTrimming,
                LineHeight = like.LineHeight, LineStackingStrategy = like.LineStackingStrategy,
                Padding = like.Padding
            };
        }

        // The width the line is laid out at: its own Width, else the room its scroll viewer or
        // layout slot gives it, less its margin and capped at its MaxWidth.
        private static double RoomWidth(TextBlock line)
        {
            // A Width that is set wins; NaN means auto and falls through to the layout.
            if (!double.IsNaN(line.Width) && line.Width > 0) return line.Width;
            double room;
            ScrollViewer host = line.Parent as ScrollViewer;
            // ViewportWidth is zero before the viewer is laid out, so the actual width less
            // padding stands in.
            if (host != null) room = host.ViewportWidth > 0 ? host.ViewportWidth : host.ActualWidth - host.Padding.Left - host.Padding.Right;
            else
            {
                // The SLOT: a line the parent laid narrower than the window already has its room
                // decided, and measuring as if it were wider reserves too little height.
                room = LayoutInformation.GetLayoutSlot(line).Width;
            }
            // Can come out zero or negative before layout; callers then fall back to one line.
            room -= line.Margin.Left + line.Margin.Right;
            if (!double.IsInfinity(line.MaxWidth)) room = Math.Min(room, line.MaxWidth);
            return room;
        }

        /// <summary>
        /// Give every page in <paramref name="pages"/> ONE height — the tallest, each measured at
        /// the widest layout slot among them — so switching between them changes what is on the
        /// glass and not the window.
        /// <para>The height is RATCHETED on <see cref="FrameworkElement.MinHeight"/>, never set
        /// lower than it was.</para>
        /// </summary>
        public static void Pages(params FrameworkElement[] pages)
        {
            if (pages == null || pages.Length == 0) return;
            try
            {
                double width = 0;
                foreach (FrameworkElement p in pages)
                {
                    if (p == null) continue;
                    Settle(p);
                    Rect slot = LayoutInformation.GetLayoutSlot(p);
                    // The widest slot is used so no page is measured narrower than any of them
                    // could be shown, which would over-reserve height from extra wrapping.
                    if (slot.Width > width) width = slot.Width;
                }
                // No page has been laid out yet; without a width there is nothing sound to measure
                // at.
                if (!(width > 0)) return;
                double tallest = 0;
                foreach (FrameworkElement p in pages) if (p != null) tallest = Math.Max(tallest, HeightAt(p, width));
                tallest = Math.Ceiling(tallest);
                // Every page gets the same floor, so switching pages does not change the window's
                // height.
                foreach (FrameworkElement p in pages) if (p != null) p.MinHeight = Math.Max(p.MinHeight, tallest);
            }
            catch (Exception ex) { Fault.Note("NeverGrow.Pages", ex); }
        }

        /// <summary>
        /// Reserve an element's own growth budget by MEASURING, not by declaring: switch
        /// <paramref name="host"/>'s content through every state in <paramref name="count"/> —
        /// calling <paramref name="show"/> with each — and leave it the TALLEST its own measurement
        /// asked for, then hand the switch back to <paramref name="restore"/>. Every state is
        /// measured at the host's layout slot width, or at its actual width plus margin when it has
        /// no slot yet. The result is ratcheted on <see cref="FrameworkElement.MinHeight"/>.
        /// </summary>
        public static void Tallest(FrameworkElement host, int count, Action<int> show, Action restore)
        {
            Tallest(host, 0, count, show, restore);
        }

        /// <summary>
        /// As <see cref="Tallest(FrameworkElement, int, Action{int}, Action)"/>, measuring every
        /// state at <paramref name="width"/> instead of the host's own slot when it is positive.
        /// </summary>
        public static void Tallest(FrameworkElement host, double width, int count, Action<int> show, Action restore)
        {
            if (host == null || show == null || count <= 0) return;
            double height = 0;
            try
            {
                if (!(width > 0))
                {
                    Settle(host);
                    width = LayoutInformation.GetLayoutSlot(host).Width;
                    // Before layout gives a slot, ActualWidth plus the margin stands in, since
                    // slot widths include the margin.
                    if (!(width > 0)) width = host.ActualWidth + host.Margin.Left + host.Margin.Right;
                }
                if (!(width > 0)) return;
                // The state shown now counts too.
                height = HeightAt(host, width);
                for (int i = 0; i < count; i++)
                {
                    // One state that fails to show is noted and skipped; the walk goes on with the
                    // others and its height is not counted.
                    try { show(i); }
                    catch (Exception ex) { Fault.Note("NeverGrow.Tallest — state " + i, ex); continue; }
                    height = Math.Max(height, HeightAt(host, width));
                }
            }
            catch (Exception ex) { Fault.Note("NeverGrow.Tallest", ex); }
            finally
            {
                // Restore runs in the finally, so the switch is handed back even when measuring
                // throws part way.
                if (restore != null)
                    try { restore(); }
                    catch (Exception ex) { Fault.Note("NeverGrow.Tallest — restore", ex); }
            }
            // The tallest height this walk observed, ratcheted on the host's floor once. Floors
            // only ask for MORE.
            if (height > 0) host.MinHeight = Math.Max(host.MinHeight, Math.Ceiling(height));
        }

        // The height `e` asks for at `width`, with its own MinHeight lifted for the measure and
        // less its vertical margin. A collapsed element is made visible only for the measure.
        private static double HeightAt(FrameworkElement e, double width)
        {
            Visibility was = e.Visibility;
            // Measure returns nothing for a collapsed element, so it is made Visible for the
            // measure only and put back in the finally below, even when Measure throws.
            if (was == Visibility.Collapsed) e.Visibility = Visibility.Visible;
            try
            {
                double floor = e.MinHeight;
                // MinHeight is lifted so the measure reports what the content asks for, not the
                // floor an earlier pass ratcheted on; otherwise the old floor would feed back in
                // and heights could never reflect smaller content.
                e.MinHeight = 0;
                try
                {
                    e.Measure(new Size(width, double.PositiveInfinity));
                    // DesiredSize includes the margin, so it is taken off here; e.g. a desired 120
                    // with margins 6 and 4 gives 110.
                    return Math.Max(0, e.DesiredSize.Height - e.Margin.Top - e.Margin.Bottom);
                }
                finally { e.MinHeight = floor; }
            }
            finally
            {
                if (was == Visibility.Collapsed) e.Visibility = was;
            }
        }

        /// <summary>Settle pending layout on the element's own window, or on the element itself
        /// when it has no window, so widths and heights are read as they will be laid out.</summary>
        private static void Settle(FrameworkElement e)
        {
            try
            {
                Window own = Window.GetWindow(e);
                if (own != null) own.UpdateLayout();
                else e.UpdateLayout();
            }
            catch { }
        }
    }
}
