using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// As It Prints — the sheet on paper, and under each mark who it is and
    /// whether to look before it prints, so the press's "look here" is not
    /// only a coloured dot.
    ///
    /// A modeless window owned by AutoCAD: it stays up while the plans are
    /// read, and a click on the drawing closes it.  It is refilled from the
    /// drawing every time it opens, so the image is what prints.
    /// </summary>
    internal sealed class AsItPrintsList : Window
    {
        public const double ListW = 440;
        public const double HeadH = 30;
        public const double RowH = 46;
        public const double FootH = 26;
        public const double ThumbW = 56;
        public const double ThumbH = 36;
        /// <summary>
        /// More marks than this scroll rather than grow the window.
        /// </summary>
        public const int RowsShown = 8;

        private static readonly System.Globalization.CultureInfo Inv =
            System.Globalization.CultureInfo.InvariantCulture;

        private readonly System.Windows.Controls.StackPanel _rows = new System.Windows.Controls.StackPanel();
        private readonly System.Windows.Controls.TextBlock _head;
        private readonly System.Windows.Controls.DockPanel _headRight = new System.Windows.Controls.DockPanel();
        private readonly System.Windows.Controls.TextBlock _foot;
        /// <summary>
        /// MaxValue keeps the 400 ms test true until ShowAbove stamps the time: Now minus MaxValue
        /// is negative, so any deactivation before then reactivates instead of closing.
        /// </summary>
        private System.DateTime _opened = System.DateTime.MaxValue;
        private bool _sized;
        private string _judged = "";

        /// <summary>The sheet the marks are marking.</summary>
        public string Sheet { get; private set; } = "";

        /// <summary>A click on a row: take the view to the mark and open its "Why?".</summary>
        public Action<PrintMark> Picked;

        /// <summary>Marks is switched off or on: the view rebuilds the press
        /// images — the bare sheet when the marks are off.</summary>
        public Action<bool> MarksSwitched;

        public AsItPrintsList(System.Windows.ResourceDictionary kit)
        {
            if (kit != null) this.Resources = kit;
            Title = "As It Prints";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.Manual;
            Width = ListW;
            // One row's height until the first Fill sizes it.
            Height = HeadH + RowH + FootH;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            FontSize = 12;
            Background = Hn.Br(this, "HnWindow");
            Foreground = Hn.Br(this, "HnInk");
            BorderBrush = Hn.Br(this, "HnEdge");
            BorderThickness = new Thickness(1);
            try
            {
                // Owning the window under AutoCAD's main window keeps it above AutoCAD; if that
                // fails the window still opens, unowned.
                new System.Windows.Interop.WindowInteropHelper(this).Owner =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }

            var root = new System.Windows.Controls.DockPanel { LastChildFill = true };

            var head = new System.Windows.Controls.Border
            {
                Height = HeadH,
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            var headInner = new System.Windows.Controls.DockPanel { LastChildFill = true,
                Margin = new Thickness(10, 0, 6, 0) };
            // The Marks button rides the title's right edge — one slim button,
            // no toolbar, no border: a property of the list, not a tool.
            System.Windows.Controls.DockPanel.SetDock(_headRight,
                System.Windows.Controls.Dock.Right);
            _headRight.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            headInner.Children.Add(_headRight);
            _head = new System.Windows.Controls.TextBlock
            {
                FontWeight = System.Windows.FontWeights.SemiBold,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            headInner.Children.Add(_head);
            head.Child = headInner;
            System.Windows.Controls.DockPanel.SetDock(head, System.Windows.Controls.Dock.Top);
            root.Children.Add(head);

            var foot = new System.Windows.Controls.Border
            {
                Height = FootH,
                Background = Hn.Br(this, "HnStatus"),
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            _foot = new System.Windows.Controls.TextBlock
            {
                FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk3"),
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            };
            foot.Child = _foot;
            System.Windows.Controls.DockPanel.SetDock(foot, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(foot);

            var scroll = new System.Windows.Controls.ScrollViewer
            {
                Content = _rows,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Focusable = false
            };
            root.Children.Add(scroll);

            Content = root;
            PreviewKeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; } };
            Deactivated += (a, b) =>
            {
                // A deactivation just after opening must not close it.
                if ((System.DateTime.Now - _opened).TotalMilliseconds < 400)
                {
                    // Taking focus back keeps the window up through that early deactivation.
                    try { Activate(); } catch { }
                    return;
                }
                try { Close(); } catch { }
            };
            // No row lights when the mouse leaves the list altogether.
            MouseLeave += (a, b) => Hover(-1);
        }

        /// <summary>Refill from the drawing: the sheet's marks, counted, still to look at.</summary>
        public void Fill(string sheet, string words, int counted,
                         IList<PrintMark> marks, Func<SheetRow, PaperPicture> paint,
                         bool marksOn, string note, string judged = null)
        {
            Sheet = sheet ?? "";
            _judged = judged ?? "";
            // Without words the sheet's name heads the list; the count is written in the invariant
            // culture.
            _head.Text = (string.IsNullOrEmpty(words) ? Sheet : words)
                       + " · " + counted.ToString(Inv) + " to Look At";
            // The printing switch — a property of the list, so no toolbar and
            // no border is drawn around it: one slim button at the title's
            // right edge, calm whether the marks are on or off.
            _headRight.Children.Clear();
            // The handler holds marksOn as it stood at this Fill and asks for the opposite, so the
            // button is rebuilt on every Fill to carry the current state.
            var mb = Hn.Pill(this, marksOn ? "Marks" : "Marks Off", marksOn, () =>
            {
                if (MarksSwitched != null) MarksSwitched(!marksOn);
            });
            mb.Margin = new Thickness(0);
            mb.ToolTip = marksOn
                ? "The marks on the sheet: a press shows the bare sheet, As It Prints still on (kept for this seat)."
                : "The marks are hidden: a press shows them again.";
            _headRight.Children.Add(mb);
            _rows.Children.Clear();
            // Null marks and marks without a Row are dropped here, so the rows shown can be fewer
            // than the caller's counted figure in the title.
            var list = (marks ?? new List<PrintMark>()).Where(m => m != null && m.Row != null).ToList();
            if (list.Count == 0)
                _rows.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Every row of " + Sheet + " reads on paper.",
                    Foreground = Hn.Br(this, "HnInk2"),
                    Margin = new Thickness(10, 14, 10, 0)
                });
            foreach (var m in list)
                _rows.Children.Add(Row(m, paint));
            _foot.Text = string.IsNullOrEmpty(note)
                ? "A row takes the view to its mark and opens its Why?. A click on the drawing closes this."
                : note;
            // Height is set on the first Fill only; later refills keep the size the user first
            // saw, even when the count of rows changes.
            if (!_sized)
            {
                // Shows 1 to RowsShown rows and scrolls past that; the 2 is the window's 1-pixel
                // border top and bottom. Example: 3 marks give 30 + 3·46 + 26 + 2 = 196, none give
                // 104, and 12 give 426.
                Height = HeadH + Math.Max(1, Math.Min(RowsShown, list.Count)) * RowH + FootH + 2;
                _sized = true;
            }
        }

        private UIElement Row(PrintMark m, Func<SheetRow, PaperPicture> paint)
        {
            var r = m.Row;
            var grid = new System.Windows.Controls.Grid
            {
                Height = RowH,
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
                ToolTip = r.Sentence + (string.IsNullOrEmpty(r.Need) ? "" : "\n" + r.Need)
            };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(34) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(ThumbW + 10) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The mark itself: a numbered disc in its own colour
            // (LightLook.PrintColour), outlined dark.
            var disc = new System.Windows.Controls.Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                Background = new System.Windows.Media.SolidColorBrush(DiscColour(m)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(26, 26, 26)),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = m.Number.ToString(Inv), FontSize = 10.5, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        m.Red ? System.Windows.Media.Colors.White
                              : System.Windows.Media.Color.FromRgb(26, 26, 26)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            };
            grid.Children.Add(disc);

            // The sheet's own picture behind the mark.
            var pv = new PaperView { Width = ThumbW, Height = ThumbH, ShowBar = false, IsHitTestVisible = false };
            PaperPicture pic = null;
            // A picture that fails is noted and the row is still added, with an empty frame.
            try { pic = paint == null ? null : paint(r); }
            catch (Exception e) { Fault.Note("AsItPrintsList — a picture was not made", e); }
            // The thumbnail is drawn with no marks of its own; the disc in the first column
            // carries the number.
            if (pic != null) pv.Show(pic, new System.Collections.Generic.List<PaperMark>(), new LandscapeSuite.Core.Lay.LayPt(0, 0), 0, "");
            var frame = new System.Windows.Controls.Border
            {
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1),
                Child = pv,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left
            };
            System.Windows.Controls.Grid.SetColumn(frame, 1);
            grid.Children.Add(frame);

            // Who it is, and how to find it: its word and its Look, then the
            // index's second line with the judge's caption as its tooltip.
            var txt = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0) };
            txt.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = r.Word + (string.IsNullOrEmpty(r.Look) ? "" : " · " + r.Look),
                FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 12,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            txt.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = SheetIndex.ListLineTwo(r, _judged), FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk2"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                ToolTip = SheetJudge.Caption(r)
            });
            System.Windows.Controls.Grid.SetColumn(txt, 2);
            grid.Children.Add(txt);

            var row = new System.Windows.Controls.Border
            {
                Child = grid,
                BorderBrush = Hn.Br(this, "HnRowLine"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            row.MouseEnter += (a, b) => { row.Background = Hn.Br(this, "HnSel"); Hover(m.Number); };
            // Leaving one row does not clear the sheet's light; the next row's MouseEnter or the
            // window's MouseLeave sets it.
            row.MouseLeave += (a, b) => { row.Background = System.Windows.Media.Brushes.Transparent; };
            row.MouseLeftButtonUp += (a, b) =>
            {
                // A failure in Picked is noted here rather than left to escape the mouse handler.
                try { if (Picked != null) Picked(m); }
                catch (Exception e) { Fault.Note("AsItPrintsList — a row", e); }
            };
            return row;
        }

        /// <summary>
        /// The mark in the list lights the sheet's own mark of that number.
        /// -1 means the mouse left the list.
        /// </summary>
        private static void Hover(int number)
        {
            // Lights.PrintsHover can throw with no document open; hovering then lights nothing.
            try { Drawing.Lights.PrintsHover(number); } catch { /* no doc: it does no harm */ }
        }

        /// <summary>The mark's own colour (LightLook.PrintColour).</summary>
        public static System.Windows.Media.Color DiscColour(PrintMark m)
        {
            var c = LightLook.PrintColour(m.Red, m.Grey, false);
            return System.Windows.Media.Color.FromRgb(c[0], c[1], c[2]);
        }

        /// <summary>Open just above the anchor; without one, at the foot of
        /// the work area.  Owned by AutoCAD, so it stays on top while there.</summary>
        public void ShowAbove(FrameworkElement anchor)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            try
            {
                double x, y;
                // PointToScreen throws on an element that is not in a presentation source, so an
                // unloaded or detached anchor falls back to the work area.
                if (anchor != null && anchor.IsLoaded && PresentationSource.FromVisual(anchor) != null)
                {
                    var pt = anchor.PointToScreen(new Point(0, 0));
                    // PointToScreen gives device pixels while Left and Top take device-independent
                    // units. Example: at 150% scaling a device x of 600 becomes 400.
                    var dpi = PresentationSource.FromVisual(anchor).CompositionTarget.TransformFromDevice;
                    var at = dpi.Transform(pt);
                    x = at.X - 66;
                    // Uses the Height set by Fill, so Fill before ShowAbove places the window 8
                    // units clear of the anchor's top.
                    y = at.Y - Height - 8;
                }
                else
                {
                    var work = SystemParameters.WorkArea;
                    x = work.Left + 40;
                    y = work.Bottom - Height - 60;
                }
                var vw = SystemParameters.VirtualScreenWidth;
                // Kept inside 0 to VirtualScreenWidth − Width across the screens; Top is clamped
                // only at 0.
                Left = Math.Max(0, Math.Min(vw - Width, x));
                Top = Math.Max(0, y);
            }
            catch { WindowStartupLocation = WindowStartupLocation.CenterScreen; }
            // Stamped before Show so that the deactivation Show or Activate can set off lands
            // inside the 400 ms grace and does not close the new window.
            _opened = System.DateTime.Now;
            Show();
            try { Activate(); } catch { }
        }
    }
}
