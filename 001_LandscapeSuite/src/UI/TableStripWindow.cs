/*
 * Shows a borderless strip of buttons above a placed table; it does not take focus when shown and
 * is owned by the host's main window. Plain buttons call Press, which hands the button's key to
 * Pressed. Drop buttons call Open, which asks ListFor for that key's items and shows them as a
 * menu; a menu item passes the key and its zero-based index to Picked. Fill sets each button's
 * state and tooltip from a StripState, and PlaceAt keeps the strip inside a given area. Each
 * callback runs inside a catch that reports to Fault.Note, so a failing handler does not escape
 * the click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Tables;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.UI
{
    // The strip above a placed table: it names the table and offers moving the picked column left or right,
    // leaving it out, adding a column, the sections' order, the table's look and Send To. What a press or a
    // pick does is the caller's, through Pressed and Picked; the lists come from ListFor.
    internal sealed class TableStripWindow : Window
    {
        /// <summary>
        /// The strip's height; the row inside it is two less to leave room for the one-pixel border
        /// at top and bottom, and PlaceAt uses this value as the height before the window has been
        /// laid out.
        /// </summary>
        public const double StripH = 34;
        public const double HeadW = 236;

        /// <summary>
        /// A null result or an empty list means Open shows no menu.
        /// </summary>
        public Func<string, IList<string>> ListFor;   // key -> items
        public Action<string> Pressed;
        public Action<string, int> Picked;

        private readonly TextBlock _head;
        private readonly Button _left, _right, _leave, _add, _sections, _look, _send;

        /// <summary>
        /// The keys given to Pressed, ListFor and Picked, one per button.
        /// </summary>
        public const string KLeft = "left", KRight = "right", KLeave = "leave", KAdd = "add", KSections = "sections", KLook = "look", KSend = "send";

        public TableStripWindow(ResourceDictionary kit)
        {
            // Hn.Br and the HnBtnSmall lookup in Cell read these resources, so they must be set
            // before any of the parts below are built.
            if (kit != null) Resources = kit;
            Title = "Table"; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; ShowActivated = false; Topmost = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 11.5;
            Background = Hn.Br(this, "HnWindow"); Foreground = Hn.Br(this, "HnInk");
            BorderBrush = Hn.Br(this, "HnEdge2"); BorderThickness = new Thickness(1);
            // Ownership ties the strip to the host's main window; if the handle cannot be had, the
            // strip still opens without an owner.
            try { new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }

            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Height = StripH - 2, Margin = new Thickness(6, 0, 6, 0) };
            _head = new TextBlock { Width = HeadW, FontWeight = FontWeights.SemiBold, Foreground = Hn.Br(this, "HnSelInk"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            row.Children.Add(_head);
            row.Children.Add(Sep());
            _left  = Cell("‹", 26, () => Press(KLeft), false);
            _right = Cell("›", 26, () => Press(KRight), false);
            _leave = Cell("✕ Leave Out", 0, () => Press(KLeave), false);
            row.Children.Add(_left); row.Children.Add(_right); row.Children.Add(_leave);
            row.Children.Add(Sep());
            // A drop button gets no action from Cell; its own Click handler opens the list for its
            // key instead.
            _add      = Cell("＋ Column ▾", 0, null, true);   _add.Click      += (s, e) => Open(_add, KAdd);
            _sections = Cell("Sections ▾", 0, null, true);   _sections.Click += (s, e) => Open(_sections, KSections);
            _look     = Cell("Look ▾", 0, null, true);       _look.Click     += (s, e) => Open(_look, KLook);
            _send     = Cell("Send To ▾", 0, null, true);    _send.Click     += (s, e) => Open(_send, KSend);
            row.Children.Add(_add); row.Children.Add(_sections); row.Children.Add(_look); row.Children.Add(_send);
            Content = row;
            NeverGrow.Hold(this, null);
        }

        private UIElement Sep()
        {
            return new Border { Width = 1, Height = 22, Margin = new Thickness(6, 0, 6, 0), Background = Hn.Br(this, "HnEdge2"), VerticalAlignment = VerticalAlignment.Center };
        }

        private Button Cell(string text, double w, Action act, bool drop)
        {
            // Focusable false keeps keyboard focus where it was when a strip button is pressed.
            var b = new Button { Content = text, Style = (Style)FindResource("HnBtnSmall"), Height = 22, Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(8, 0, 8, 0), Focusable = false, VerticalAlignment = VerticalAlignment.Center };
            if (w > 0) b.Width = w;
            // A failing action is reported under the button's own text and is not rethrown.
            if (act != null) b.Click += (s, e) => { try { act(); } catch (Exception ex) { Fault.Note("TableStrip — " + text, ex); } };
            // Fill gives disabled buttons their reason as a tooltip, so tooltips must show while a
            // button is disabled.
            ToolTipService.SetShowOnDisabled(b, true);
            return b;
        }

        private void Press(string key)
        {
            try { if (Pressed != null) Pressed(key); } catch (Exception ex) { Fault.Note("TableStrip — a press", ex); }
        }

        private void Open(Button at, string key)
        {
            try
            {
                IList<string> items = ListFor != null ? ListFor(key) : null;
                if (items == null || items.Count == 0) return;
                var m = new ContextMenu { PlacementTarget = at, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
                for (int i = 0; i < items.Count; i++)
                {
                    // Each click handler captures its own copy of the index; capturing the shared
                    // loop variable would hand every handler items.Count.
                    int row = i;
                    var mi = new MenuItem { Header = items[i] };
                    mi.Click += (s, e) => { try { if (Picked != null) Picked(key, row); } catch (Exception ex) { Fault.Note("TableStrip — a row picked", ex); } };
                    m.Items.Add(mi);
                }
                DarkMenu.Apply(m, this);
                m.IsOpen = true;
            }
            catch (Exception ex) { Fault.Note("TableStrip — a list", ex); }
        }

        // The strip's view of the table under the last click; null = nothing to show here.
        public void Fill(StripState s)
        {
            // A null state leaves whatever the strip showed before.
            if (s == null) return;
            _head.Text = s.Head;
            // For example, HandEdits = 2 adds " · 2 cells changed by hand …", and a string from
            // SourceOf for the picked column is added after it.
            _head.ToolTip = s.Head + (s.HandEdits > 0 ? " · " + s.HandEdits + (s.HandEdits == 1 ? " cell" : " cells") + " changed by hand (named before any change writes over them)" : "")
                            + (ShippedColumns.SourceOf(s.Picked, s.HeaderOf(s.Picked)) is string src ? " · " + src : "");
            string why = s.WhyNoColumn;
            _left.IsEnabled = s.CanLeft; _right.IsEnabled = s.CanRight; _leave.IsEnabled = s.CanLeaveOut;
            // A non-null WhyNoColumn replaces the tooltips of all three column buttons, because it
            // explains why none of them applies.
            _left.ToolTip  = why ?? (s.CanLeft  ? "Move " + s.HeaderOf(s.Picked) + " one place left · one Ctrl+Z"  : "It is the first column");
            _right.ToolTip = why ?? (s.CanRight ? "Move " + s.HeaderOf(s.Picked) + " one place right · one Ctrl+Z" : "It is the last column");
            _leave.ToolTip = why ?? "Leave " + s.HeaderOf(s.Picked) + " out of this table · one Ctrl+Z";
            // Add is enabled only when Addable returns at least one column.
            bool add = s.Addable().Count > 0; _add.IsEnabled = add;
            _add.ToolTip = add ? "A column this table does not show; it goes in before Qty · one Ctrl+Z" : "Every column of this schedule is on the table";
            _sections.ToolTip = "The sections' order (every table of this schedule follows): a pick moves one up";
            _look.ToolTip     = "Text, pictures and the Total row of this table";
            _send.ToolTip     = "This table to an Excel workbook, CSV files, or the clipboard as text";
        }

        public void PlaceAt(Point at, Rect area)
        {
            // Before the first layout ActualWidth is 0, so the width falls back to Width, unless
            // Width is NaN (auto size), and then to 640.
            double w = ActualWidth > 0 ? ActualWidth : (Width > 0 && !double.IsNaN(Width) ? Width : 640);
            double h = ActualHeight > 0 ? ActualHeight : StripH;
            double left = at.X, top = at.Y;
            if (!area.IsEmpty && area.Width > 0)
            {
                // This clamps the strip 4 px inside the area. For example, with Left 0, Right
                // 1000, w 600 and at.X 700, Min gives 396 and Max keeps 396. When w is wider than
                // the area, Max wins and the strip starts at area.Left + 4.
                left = Math.Max(area.Left + 4, Math.Min(left, area.Right - w - 4));
                top  = Math.Max(area.Top  + 4, Math.Min(top,  area.Bottom - h - 4));
            }
            Left = left; Top = top;
        }
    }
}
