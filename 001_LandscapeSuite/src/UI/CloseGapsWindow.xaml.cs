using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Codes;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Close Gaps. For every sheet library, one tab: each prefix's numbered
    /// line, now and after the close — the filled numbers in order, a gap,
    /// a pin, an omitted sheet, a number that slides — and the sheets that
    /// could be put back. The only buttons that change anything are Close
    /// Gaps, Let It Go and Put it back.
    /// </summary>
    public partial class CloseGapsWindow : Window
    {
        /// <summary>Plans of every library. Supplied.</summary>
        internal Func<List<LibraryPlan>> Plans;
        /// <summary>Closes the gaps in the library named. Supplied.</summary>
        internal Func<string, GapResult> CloseGapsAct;
        /// <summary>Numbers one issued code to nothing. Supplied.</summary>
        internal Func<string, GapResult> LetGoAct;
        /// <summary>Puts one issued sheet back at its old number. Supplied.</summary>
        internal Func<string, int, GapResult> PutBackAct;
        /// <summary>The Let It Go plan for one code. Supplied.</summary>
        internal Func<string, LetGoPlan> LetGoPlanOf;
        /// <summary>The sheets a Let It Go would touch. Supplied.</summary>
        internal Func<string, List<SheetCarry>> LetGoSheetsOf;
        public bool Changed { get; private set; }

        /// <summary>
        /// Returning sheets the user chose to leave at their number. Kept
        /// for this window only.
        /// </summary>
        private readonly HashSet<string> _leftAlone =
            new HashSet<string>(StringComparer.Ordinal);

        string _library;
        CloseGapsModel _model;
        string _said;

        private const double ChipW = 34;
        private const double ChipH = 24;
        private const double ChipStep = 37;
        private const double LabelW = 48;
        private const double ArrowH = 24;

        internal CloseGapsWindow(string openOn)
        {
            InitializeComponent();
            _library = openOn;
            try
            {
                // Making AutoCAD the owner keeps the window above it. If the main window cannot be
                // reached, the window opens without an owner.
                new System.Windows.Interop.WindowInteropHelper(this)
                    .Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            }
            catch { }
            // The legend does not depend on the plans, so it is painted once here; the rest is
            // painted on Loaded and after every action.
            PaintLegend();
            Loaded += (a, b) => Repaint();
        }

        /// <summary>Repaint recomputes the model and paints the books.</summary>
        void Repaint()
        {
            List<LibraryPlan> plans = null;
            try { plans = Plans != null ? Plans() : null; }
            catch (Exception ex) { Fault.Note("CloseGapsWindow — the plans could not be read", ex); }
            // The list of plans may be null here, either because no source is set or because
            // reading it threw; the model is still built, so the window paints its empty state.
            _model = CloseGapsModel.From(plans, _library, _leftAlone);
            // The model may settle on a different library than the one asked for, for instance
            // when that name has no plan; keeping its choice means later tab clicks and Close Gaps
            // act on the tab actually shown.
            _library = _model.Library;               // the one the model settled on

            Headline.Text = _model.Headline;
            Headline.ToolTip = _model.Headline;      // the path in full where the width cut it
            PaintTabs();

            Body.Children.Clear();
            foreach (CloseGapsModel.Prefix pr in _model.Prefixes)
                Body.Children.Add(PrefixBlock(pr));
            foreach (CloseGapsModel.Back r in _model.Returning)
                Body.Children.Add(ReturningRow(r));

            Go.Content = _model.Button;
            Go.Visibility = _model.ButtonVisible ? Visibility.Visible
                                                 : Visibility.Collapsed;
            // Enter triggers Close Gaps only while there is work; otherwise the button is
            // collapsed and Enter does nothing.
            Go.IsDefault = _model.ButtonVisible;     // Enter, where there is work
            // With nothing to do, Cancel has nothing to cancel, so it reads as Close; IsCancel
            // keeps Escape working either way.
            CancelBtn.Content = _model.ButtonVisible ? "Cancel" : "Close";
            // A message from the last action stays on the foot across repaints until a tab click
            // clears it; only without one does the model's own foot, or the empty wording, show.
            Foot.Text = _said ?? (_model.Foot.Length > 0 ? _model.Foot
                : (_model.Empty ? "nothing to close" : "nothing to close in this library"));
        }

        void PaintTabs()
        {
            TabRow.Children.Clear();
            foreach (CloseGapsModel.Tab t in _model.Tabs)
            {
                // The copy gives each click handler its own tab rather than sharing the loop
                // variable.
                CloseGapsModel.Tab tab = t;          // stable for the closure
                Button b = new Button
                {
                    Content = t.Text, Height = 24, MinWidth = 0,
                    Padding = new Thickness(14, 0, 14, 0),
                    Margin = new Thickness(0, 0, 4, 0), FontSize = 11,
                    Style = (Style)FindResource("HnBtnSmall"),
                    Background = Hn.Br(this, t.Selected ? "HnSel" : "HnPanel"),
                    BorderBrush = Hn.Br(this, t.Selected ? "HnSelEdge" : "HnEdge2"),
                    Foreground = Hn.Br(this, t.Selected ? "HnSelInk"
                        : (t.HasWork ? "HnInk2" : "HnInk3"))
                };
                // Changing tabs clears the last message, since it spoke of the library being left.
                b.Click += (a, ev) => { _library = tab.Library; _said = null; Repaint(); };
                TabRow.Children.Add(b);
            }
        }

        /// <summary>
        /// One prefix's book: the head with its name and line, then each
        /// numbered line of chips.
        /// </summary>
        UIElement PrefixBlock(CloseGapsModel.Prefix p)
        {
            StackPanel block = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
            DockPanel head = new DockPanel
            { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
            TextBlock count = new TextBlock
            {
                Text = p.Line, FontSize = 11, Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(count, Dock.Right);
            head.Children.Add(count);
            head.Children.Add(new TextBlock
            {
                Text = p.Name, FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk")
            });
            block.Children.Add(head);
            foreach (CloseGapsModel.ChipLine l in p.Lines)
                block.Children.Add(LineCanvas(l));
            return block;
        }

        UIElement LineCanvas(CloseGapsModel.ChipLine l)
        {
            Canvas cv = new Canvas
            {
                // The label column, the chips, and the room the arrows leave
                // above the after row.
                Height = 72, Width = LabelW + 13 * ChipStep,
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            cv.Children.Add(Word("NOW", 0));
            cv.Children.Add(Word("AFTER", LabelW));
            foreach (CloseGapsModel.Chip c in l.Now)
                cv.Children.Add(ChipAt(c, l.First, 0));
            foreach (CloseGapsModel.Chip c in l.After)
                cv.Children.Add(ChipAt(c, l.First, LabelW));
            // The move each slide takes: a faint straight line from the
            // number it holds now to its new home, ending in a small
            // arrowhead at the home.
            Brush move = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(198, 216, 236));
            (move as System.Windows.Media.SolidColorBrush)?.Freeze();
            foreach (KeyValuePair<int, int> mv in l.Arrows)
            {
                // Both ends are the centre of the chip's slot: the start sits one unit below the
                // now row (which ends at ChipH) and the end sits three units above the after row,
                // which starts at LabelW, 48.
                double fromX = X(mv.Key, l.First) + ChipW / 2,
                       toX = X(mv.Value, l.First) + ChipW / 2,
                       fromY = ChipH + 1, toY = ChipH + 21; // out of the now
                                                            // chip, down to the
                                                            // after chip below
                cv.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = fromX, Y1 = fromY, X2 = toX, Y2 = toY,
                    Stroke = move, StrokeThickness = 1.5
                });
                // A small filled arrowhead at the home, pointing down into
                // the after chip it lands at.
                double dx = fromX - toX, dy = fromY - toY, len =
                    Math.Sqrt(dx * dx + dy * dy);
                // A slide whose now and after slots coincide gives a zero-length vector; dividing
                // by it would yield NaN points, so no arrowhead is drawn for it.
                if (len < 0.1) continue;
                // The unit vector points from the home back toward the start, so the two base
                // corners sit 6 units back along the line and 3 units to each side of it, giving a
                // small triangle whose tip is the home.
                dx /= len; dy /= len;
                cv.Children.Add(new System.Windows.Shapes.Polygon
                {
                    Fill = move,
                    Points = new System.Windows.Media.PointCollection
                    {
                        new Point(toX, toY),
                        new Point(toX + dx * 6 - dy * 3, toY + dy * 6 + dx * 3),
                        new Point(toX + dx * 6 + dy * 3, toY + dy * 6 - dx * 3)
                    }
                });
            }
            return cv;
        }

        /// <summary>Left edge of a number's slot. Unclamped.</summary>
        static double X(int number, int first)
        { return LabelW + (number - first) * ChipStep; }

        /// <summary>The NOW / AFTER word, in the label column left of the chips.</summary>
        TextBlock Word(string w, double top)
        {
            TextBlock t = new TextBlock
            {
                Text = w, FontSize = 10, Foreground = Hn.Br(this, "HnInk3")
            };
            Canvas.SetLeft(t, 0);
            Canvas.SetTop(t, top + 5);
            return t;
        }

        UIElement ChipAt(CloseGapsModel.Chip k, int first, double top)
        {
            FrameworkElement fe = Chip(k);
            // X is not clamped, so a number below First, or more than twelve past it, lands
            // outside the 13-slot canvas width; with ChipStep 37, number First+2 sits at 48 + 74 =
            // 122.
            Canvas.SetLeft(fe, X(k.Number, first));
            Canvas.SetTop(fe, top);
            return fe;
        }

        FrameworkElement Chip(CloseGapsModel.Chip k)
        {
            Grid g = new Grid
            {
                Width = ChipW, Height = ChipH, ToolTip = k.Tip
            };
            TextBlock t = new TextBlock
            {
                Text = k.Text, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Brush fill = Hn.Br(this, "HnPanel");
            Brush edge = Hn.Br(this, "HnEdge2");
            Brush ink = Hn.Br(this, "HnInk");
            bool dashed = false;

            switch (k.Look)
            {
                case "Pinned":
                    fill = Amberish();
                    edge = Hn.Br(this, "HnAmber");
                    ink = Hn.Br(this, "HnAmber");
                    t.FontWeight = FontWeights.SemiBold;
                    break;
                case "Omitted":
                    fill = Amberish();
                    edge = Hn.Br(this, "HnAmber");
                    ink = Hn.Br(this, "HnAmber");
                    t.TextDecorations = TextDecorations.Strikethrough;
                    break;
                case "Gap":
                case "Hole":
                    // A hole is pending, so it reads exactly as a gap does
                    // until the close.
                    fill = System.Windows.Media.Brushes.Transparent;
                    edge = Hn.Br(this, "HnInkOff");
                    ink = Hn.Br(this, "HnInkOff");   // a mark, not a word
                    dashed = true;                   // a hole in the run
                    break;
                case "Slides":
                    fill = Hn.Br(this, "HnSel");
                    edge = Hn.Br(this, "HnSelEdge");
                    ink = Hn.Br(this, "HnSelInk");
                    t.FontWeight = FontWeights.SemiBold;
                    break;
            }
            t.Foreground = ink;
            g.Children.Add(new System.Windows.Shapes.Rectangle
            {
                RadiusX = 3, RadiusY = 3, Fill = fill, Stroke = edge,
                StrokeThickness = 1,
                StrokeDashArray = dashed ? new System.Windows.Media.DoubleCollection { 3, 3 } : null
            });
            g.Children.Add(t);
            // Only a chip that offers Let It Go gets a click, and only when the action is
            // supplied, so the legend and the plain chips never open the menu.
            if (k.OffersLetGo && LetGoAct != null)
            {
                g.Cursor = System.Windows.Input.Cursors.Hand;
                g.MouseLeftButtonUp += (a, ev) => OfferLetGo(g, k);
            }
            return g;
        }

        Brush Amberish()
        {
            // The brush is built once and frozen, then shared by every pinned and omitted chip.
            if (_amberish == null)
            {
                System.Windows.Media.SolidColorBrush b = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(74, 63, 44));
                b.Freeze();
                _amberish = b;
            }
            return _amberish;
        }
        Brush _amberish;

        UIElement ReturningRow(CloseGapsModel.Back r)
        {
            DockPanel d = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 2, 0, 6) };
            // Leaves the sheet at its number: it is kept out of this window's
            // returning list from now on. Sits at the right, before the
            // put-back button.
            Button leave = Hn.Btn(this, r.LeaveWord, () =>
            {
                // The key is kept for this window only, so a sheet that was left alone can come
                // back to the list the next time the window opens.
                _leftAlone.Add(r.Key);
                _said = "left at its number";
                Repaint();
            });
            leave.Height = 24; leave.MinWidth = 0;
            leave.Padding = new Thickness(10, 0, 10, 0);
            leave.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(leave, Dock.Right);

            Button b = Hn.Btn(this, r.PutBackWord, () => DoPutBack(r));
            b.Height = 24; b.MinWidth = 0;
            b.Padding = new Thickness(10, 0, 10, 0);
            // The button is still shown when put-back is not possible or not supplied, but
            // disabled, with its reason available on hover.
            if (!r.CanPutBack || PutBackAct == null)
            {
                b.IsEnabled = false;
                b.ToolTip = r.Why.Length > 0 ? r.Why : "Not possible as it stands.";
                // A disabled control shows no tooltip unless this is set.
                System.Windows.Controls.ToolTipService.SetShowOnDisabled(b, true);
            }
            DockPanel.SetDock(b, Dock.Right);
            d.Children.Add(leave);
            d.Children.Add(b);
            d.Children.Add(new TextBlock
            {
                Text = r.Line, FontSize = 11.5, Foreground = Hn.Br(this, "HnInk"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = r.Line
            });
            return d;
        }

        void PaintLegend()
        {
            Legend.Children.Clear();
            Legend.Children.Add(LegendItem(
                new CloseGapsModel.Chip { Text = "03", Look = "Gap" }, "gap, never issued: closed"));
            Legend.Children.Add(LegendItem(
                new CloseGapsModel.Chip { Text = "01", Look = "Pinned" }, "on an issue: stays"));
            Legend.Children.Add(LegendItem(
                new CloseGapsModel.Chip { Text = "04", Look = "Omitted" }, "omitted"));
            Legend.Children.Add(LegendItem(
                new CloseGapsModel.Chip { Text = "05", Look = "Slides" }, "slides down"));
        }

        UIElement LegendItem(CloseGapsModel.Chip k, string words)
        {
            StackPanel sp = new StackPanel
            { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0) };
            FrameworkElement c = Chip(k);
            // Legend chips are drawn narrower than ChipW and have no tooltip, because the sample
            // chips carry no sheet.
            c.Width = 30;
            c.ToolTip = null;
            sp.Children.Add(c);
            sp.Children.Add(new TextBlock
            {
                Text = words, FontSize = 11, Foreground = Hn.Br(this, "HnInk2"),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            return sp;
        }

        void Go_Click(object sender, RoutedEventArgs e)
        {
            // The model has to exist and show work before Close Gaps runs, which also guards
            // against Enter pressed before the first paint.
            if (_model == null || !_model.ButtonVisible || CloseGapsAct == null) return;
            Said(CloseGapsAct(_library));
        }

        /// <summary>
        /// Numbers one issued sheet to nothing, from the chip that carries
        /// the sheet's code. The chip opens a menu with Let It Go alone; a
        /// plan that cannot be carried out shows its reason on the disabled
        /// item.
        /// </summary>
        void OfferLetGo(FrameworkElement at, CloseGapsModel.Chip k)
        {
            LetGoPlan plan = null;
            try { plan = LetGoPlanOf != null ? LetGoPlanOf(k.Code) : null; }
            catch (Exception ex) { Fault.Note("CloseGapsWindow — the Let It Go plan", ex); }
            MenuItem mi = new MenuItem { Header = "Let " + k.Code + " Go…" };
            // A missing plan, whether none was supplied or reading it threw, shows the same
            // disabled item as a blocked plan, and the reason appears on hover.
            if (plan == null || !plan.Ok)
            {
                mi.IsEnabled = false;
                mi.ToolTip = plan != null ? plan.Blocked : "Not possible as it stands.";
                System.Windows.Controls.ToolTipService.SetShowOnDisabled(mi, true);
            }
            else DropMenu.On(mi, () => AskLetGo(plan));
            ContextMenu cm = new ContextMenu
            { PlacementTarget = at, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
              Items = { mi } };
            DropMenu.Watch(cm);
            cm.IsOpen = true;
        }

        void AskLetGo(LetGoPlan plan)
        {
            List<SheetCarry> sheets = null;
            try { sheets = LetGoSheetsOf != null ? LetGoSheetsOf(plan.Code) : null; }
            catch (Exception ex) { Fault.Note("CloseGapsWindow — the sheets for Let It Go", ex); }
            AskQuestion q = CloseGapsModel.LetGoQuestion(plan, sheets);
            // With no question there is nothing to confirm, so the window is left as it is and no
            // message is set.
            if (q == null) return;
            if (!LandscapeSuite.UI.Ask.Act(this, q.Title, q.Sentence, q.Detail,
                q.ActWord, q.KeepWord, q.Foot))
            {
                // Declining still sets a message and repaints, so the foot records that the code
                // was kept.
                _said = plan.Code + " kept"; Repaint(); return;
            }
            Said(LetGoAct(plan.Code));
        }

        void DoPutBack(CloseGapsModel.Back r)
        {
            if (PutBackAct == null) return;
            Said(PutBackAct(r.Key, r.OldNumber));
        }

        void Said(GapResult res)
        {
            // A null result is read as work queued for when AutoCAD is free, not as a failure, so
            // the dot turns the ok colour and Changed is not set.
            if (res == null)
            {
                _said = "it runs when AutoCAD is free";
            }
            else if (!res.Ok)
            {
                // A blocked result without a reason still says that nothing changed, so the foot
                // is never left blank after an action.
                _said = string.IsNullOrEmpty(res.Blocked) ? "nothing was changed" : res.Blocked;
            }
            else
            {
                _said = res.Line;
                // Changed is only ever set here, on a result that reports success, and it is never
                // cleared while the window is open.
                Changed = true;
            }
            FootDot.Fill = Hn.Br(this, res != null && !res.Ok ? "HnAmber" : "HnOk");
            Repaint();
        }

        void Cancel_Click(object sender, RoutedEventArgs e) { Close(); }
    }

    /// <summary>One question: the big word it asks, and what backs it.</summary>
    internal sealed class CloseQuestion
    {
        public string Thing, Names, Hover;
        public string Sentence;
        public IList<string> Changes;
        public bool CanSave;
        public string SaveWord;
    }
}
