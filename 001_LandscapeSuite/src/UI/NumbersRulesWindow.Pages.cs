/*
 * Builds the rules window's pages as WPF elements in code. TabPage picks a page builder by tab
 * index, and each builder fills a StackPanel from shared pieces: Section headers, Choice cards
 * laid out by Row, CountLine, Line, Link, Mono, and the MiniCorner and MiniTab drawings. Choice
 * cards change _kp (and get _ctx.Nm) through their apply delegate, then call Render to rebuild the
 * page. CountLine registers a refresh closure in _live so its text can be re-read without
 * rebuilding. The paper and scale page ends with the frame those choices imply and, when _kp
 * differs from _kpSaved, how the cut count would change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.NumbersAndRevisions;
using static LandscapeSuite.Core.SheetSet;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The rules' pages: which page each tab shows, the pieces every page is
    /// built from (sections, cards, lines, links), and the paper and scale page.
    /// </summary>
    public sealed partial class NumbersRulesWindow
    {
        /// <summary>
        /// Tab 2 and any index not listed fall through to NumberTab. Index 6 is the one PaperTab's
        /// title block link asks ShowTab for.
        /// </summary>
        UIElement TabPage(int tab)
        {
            var sp = new StackPanel();
            switch (tab)
            {
                case 0: PaperTab(sp); break;
                case 1: CutTab(sp); break;
                case 3: RevTab(sp); break;
                case 4: NamesTab(sp); break;
                case 5: StatusTab(sp); break;
                case 6: TbTab(sp); break;
                case 7: OfficeTab(sp); break;
                default: NumberTab(sp); break;
            }
            // The horizontal scroll bar is disabled so the page is held to the viewer's width,
            // which lets wrapping text and UniformGrid rows fit the window instead of growing
            // sideways.
            return new ScrollViewer { Content = sp, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        }

        /// <summary>
        /// A null officeRow skips the DifferOn check, so the header is plain. A null content adds
        /// only the header.
        /// </summary>
        void Section(Panel into, string title, string officeRow, UIElement content)
        {
            // A non-null result means this section's setting differs from the Office's; the code
            // below uses its Row and Office.
            var d = officeRow == null ? null : DifferOn(officeRow);

            // LastChildFill means the title, added last, takes whatever width the docked pieces
            // leave.
            var mast = new DockPanel { LastChildFill = true, MinHeight = 21, Margin = new Thickness(0, 6, 0, 4) };

            // Right-docked children stack inward in the order they are added, so the button sits
            // at the far right and the Office text just left of it.
            if (d != null)
            {
                // Takes the Office's value for this row and then rebuilds the page with Render, so
                // the amber header goes away once the two agree.
                var take = Hn.BtnSmall(this, "Take the Office's", () =>
                {
                    TakeOffice(d.Row);
                    Render();
                });
                take.Height = 20;
                take.Margin = new Thickness(6, 0, 0, 0);
                DockPanel.SetDock(take, Dock.Right);
                mast.Children.Add(take);

                // Trimmed at 210 wide; the tooltip holds the Office's full value.
                var says = new TextBlock
                {
                    Text = RulesFace.OfficeSays(d.Office),
                    FontSize = 11,
                    Foreground = Hn.Br(this, "HnAmber"),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 210,
                    ToolTip = d.Office,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                DockPanel.SetDock(says, Dock.Right);
                mast.Children.Add(says);

                // A thin amber bar on the left marks the differing section. It is docked Left
                // right after being added, through its index in Children.
                mast.Children.Add(new Border
                {
                    Width = 3, Height = 16, Background = Hn.Br(this, "HnAmber"),
                    Margin = new Thickness(0, 0, 6, 0), HorizontalAlignment = HorizontalAlignment.Left
                });
                DockPanel.SetDock(mast.Children[mast.Children.Count - 1], Dock.Left);
            }

            // The title turns amber together with the bar when the setting differs from the
            // Office's.
            mast.Children.Add(new TextBlock
            {
                Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Hn.Br(this, d != null ? "HnAmber" : "HnInk")
            });
            into.Children.Add(mast);

            if (content != null) into.Children.Add(content);
        }

        /// <summary>
        /// A radio card: a light and a name, under an optional picture. The whole
        /// card is the button, and hovering one previews it.
        /// </summary>
        Button Choice(string name, UIElement pic, bool on,
            Action<Naming, KeyPlan> apply, string lights, string note)
        {
            // A template built in code replaces the default button chrome. Its Border takes
            // Background and BorderBrush by TemplateBinding, so setting b.BorderBrush in the hover
            // handlers below repaints the card.
            var t = new ControlTemplate(typeof(Button));
            var tb = new FrameworkElementFactory(typeof(Border));
            tb.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            tb.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            tb.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            tb.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
            tb.SetValue(Border.PaddingProperty, new Thickness(7, 6, 7, 7));
            tb.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            t.VisualTree = tb;

            var body = new StackPanel();
            if (pic != null)
            {
                // Only a FrameworkElement can be centred and spaced here; any other UIElement is
                // added as it is.
                var fe = pic as FrameworkElement;
                if (fe != null) { fe.HorizontalAlignment = HorizontalAlignment.Center; fe.Margin = new Thickness(0, 0, 0, 5); }
                body.Children.Add(pic);
            }

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // The radio light: a selected card gets a thick white ring over the selection fill, an
            // unselected one a thin grey ring.
            row.Children.Add(new Ellipse
            {
                Width = 11, Height = 11, Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Stroke = on ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A)),
                StrokeThickness = on ? 3 : 1,
                Fill = Hn.Br(this, on ? "HnSel" : "HnSunken")
            });
            row.Children.Add(new TextBlock
            {
                Text = name, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = on ? Brushes.White : Hn.Br(this, "HnInk"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            body.Children.Add(row);

            var b = new Button
            {
                Template = t, Content = body, Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 6, 6),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = Hn.Br(this, on ? "HnSel" : "HnSunken"),
                BorderBrush = Hn.Br(this, on ? "HnSelEdge" : "HnEdge"),
                ToolTip = note
            };
            AutomationProperties.SetName(b, name);
            // The lights string is kept on the button's Tag as well as being passed to Hover.
            b.Tag = lights;

            // A selected card keeps its selection edge on hover; only unselected cards get the
            // blue hover edge. Hover previews the card's apply with its lights and note.
            b.MouseEnter += (s, e) =>
            {
                if (!on) b.BorderBrush = new SolidColorBrush(Color.FromRgb(0x7F, 0xA3, 0xC9));
                Hover(apply, lights, note);
            };
            b.MouseLeave += (s, e) =>
            {
                if (!on) b.BorderBrush = Hn.Br(this, "HnEdge");
                Unhover();
            };
            // An exception from apply is recorded with the card's name and not rethrown, so
            // ClearHover and Render still run and the page is rebuilt after every click.
            b.Click += (s, e) =>
            {
                try { if (apply != null) apply(_ctx.Nm, _kp); }
                catch (Exception ex) { Fault.Note("NumbersRulesWindow — " + name, ex); }
                ClearHover();
                Render();
            };
            return b;
        }

        /// <summary>
        /// Rows = 0 lets the grid derive the row count from the number of cards, e.g. 6 cards in 4
        /// columns make 2 rows with equal cell widths.
        /// </summary>
        static UniformGrid Row(int columns, params UIElement[] cards)
        {
            var g = new UniformGrid { Rows = 0, Columns = columns };
            foreach (var c in cards) g.Children.Add(c);
            return g;
        }

        /// <summary>
        /// A line whose text is read again on every refresh, with a "See All"
        /// link when a kind is given and there are sheets. It knows nothing of
        /// which page is up.
        /// </summary>
        UIElement CountLine(Func<string> text, string kind)
        {
            // The See All link is docked right before the text is added, so the text fills what
            // remains.
            var grid = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 2, 0, 4) };

            // No link when kind is null or the set has no sheets.
            if (kind != null && _set.Count > 0)
            {
                var link = new TextBlock
                {
                    Text = RulesFace.SeeAll(_set.Count), FontSize = 11.5,
                    FontWeight = FontWeights.SemiBold, Cursor = System.Windows.Input.Cursors.Hand,
                    Foreground = Hn.Br(this, "HnSelInk"), Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                // Handled stops the click from also reaching elements under the link.
                link.MouseLeftButtonUp += (s, e) => { e.Handled = true; SeeAll(kind); };
                AutomationProperties.SetName(link, "See All");
                DockPanel.SetDock(link, Dock.Right);
                grid.Children.Add(link);
            }

            var t = new TextBlock
            {
                FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Foreground = Hn.Br(this, "HnInk2")
            };
            // Re-reads text() and picks the ink by Hovering, so one closure serves both the first
            // paint and later refreshes from _live.
            Action refresh = () =>
            {
                t.Text = text();
                t.Foreground = Hn.Br(this, Hovering ? "HnSelInk" : "HnInk2");
            };
            refresh();
            // The closure stays in _live and keeps the TextBlock reachable from it.
            _live.Add(refresh);
            grid.Children.Add(t);

            return new Border
            {
                Child = grid,
                BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(7, 1, 0, 1)
            };
        }

        TextBlock Line(string text, string brush = "HnInk2", double size = 11.5)
        {
            return new TextBlock
            {
                Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap,
                Foreground = Hn.Br(this, brush), Margin = new Thickness(0, 2, 0, 4)
            };
        }

        TextBlock Link(string text, Action act)
        {
            var t = new TextBlock
            {
                Text = text, FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = Hn.Br(this, "HnSelInk"),
                VerticalAlignment = VerticalAlignment.Center
            };
            t.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                try { act(); } catch (Exception ex) { Fault.Note("NumbersRulesWindow — " + text, ex); }
            };
            AutomationProperties.SetName(t, text);
            return t;
        }

        /// <summary>
        /// A null text is shown as an empty string; long text is trimmed with an ellipsis rather
        /// than wrapped.
        /// </summary>
        TextBlock Mono(string text, double size, string brush = "HnInk")
        {
            return new TextBlock
            {
                Text = text ?? "", FontFamily = new FontFamily("Consolas"), FontSize = size,
                Foreground = Hn.Br(this, brush), TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>The title-block corner, drawn: a number and, beside it, the revision when there is one.</summary>
        UIElement MiniCorner(string number, string rev, bool litNumber, bool litRev)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };

            // The edge flag marks the revision cell: a left rule dividing it from the number, at
            // least 22 wide and bold. The number cell has none of these.
            Func<string, bool, bool, Border> cell = (t, lit, edge) => new Border
            {
                Padding = new Thickness(4, 2, 4, 2),
                BorderBrush = NumbersRulesPaper.Ink, BorderThickness = new Thickness(edge ? 1 : 0, 0, 0, 0),
                MinWidth = edge ? 22 : 0,
                Background = lit ? NumbersRulesPaper.LitBg : Brushes.Transparent,
                Child = new TextBlock
                {
                    Text = t, FontFamily = new FontFamily("Consolas"), FontSize = 10,
                    FontWeight = edge ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = NumbersRulesPaper.Ink, TextAlignment = TextAlignment.Center
                }
            };

            row.Children.Add(cell(number, litNumber, false));
            // With no revision only the number cell is drawn.
            if (rev != null) row.Children.Add(cell(rev, litRev, true));

            return new Border
            {
                Child = row, Background = Brushes.White,
                BorderBrush = NumbersRulesPaper.Ink, BorderThickness = new Thickness(1)
            };
        }

        /// <summary>One sheet's tab, drawn as a small dark box with its text, edged brighter when lit.</summary>
        UIElement MiniTab(string text, bool lit)
        {
            // The lit tab gets a 2-wide selection edge, an unlit one a 1-wide grey edge, on the
            // same dark box.
            var blk = new Border
            {
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 3, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(0x3B, 0x3B, 0x3B)),
                BorderBrush = lit ? Hn.Br(this, "HnSelEdge") : new SolidColorBrush(Color.FromRgb(0x5A, 0x5A, 0x5A)),
                BorderThickness = new Thickness(lit ? 2 : 1),
                Child = new TextBlock
                {
                    Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 9.5,
                    Foreground = Hn.Br(this, "HnInk")
                }
            };
            return blk;
        }

        /// <summary>The sheet the pages have to show something on when there is none yet.</summary>
        ProjectSheet ShownOrSample()
        {
            // Falls back to Sample only when Shown returns null.
            return Shown() ?? Sample();
        }

        // ---------- PAPER & SCALE ----------

        void PaperTab(StackPanel sp)
        {
            var ps = new List<UIElement>();
            foreach (string p in SetMade.Papers)
            {
                // Copied into a local so each card's apply lambda keeps its own paper name.
                string pp = p;
                // Sheets is read at the same index as Papers, so the two arrays have to stay
                // parallel. If a name appears twice, IndexOf gives the first one's size.
                int k = Array.IndexOf(SetMade.Papers, pp);
                double w = SetMade.Sheets[k][0];
                double h = SetMade.Sheets[k][1];
                bool port = SetMade.Portrait(_kp);
                // One factor for both sides of every paper, so the thumbnails keep the papers'
                // proportions relative to each other inside the 50×46 box.
                const double fit = 0.03700588730025231;
                // In portrait, width and height are swapped so the thumbnail is drawn turned.
                var sheet = new Border
                {
                    Width = (port ? h : w) * fit, Height = (port ? w : h) * fit,
                    Background = Brushes.White, BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(0.8),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var box = new Grid { Height = 46, Width = 50 };
                box.Children.Add(sheet);
                // Applying keeps the orientation and scale already on the KeyPlan passed in and
                // changes only the paper.
                ps.Add(Choice(pp, box, _kp.Paper == pp,
                    (nm, kp) => SetMade.SetPaper(kp, pp, SetMade.Portrait(kp), kp.Scale),
                    "paper", "Hovering " + pp + ": the paper and the SCALE box show what it would print."));
            }
            Section(sp, "Paper", null, Row(4, ps.ToArray()));

            var turn = new List<UIElement>();
            foreach (string o in new[] { "Landscape", "Portrait" })
            {
                // The card is selected when its orientation matches the one SetMade.Portrait reads
                // from _kp. Applying keeps the current paper and scale.
                bool port = o == "Portrait";
                var page = new Border
                {
                    Width = port ? 22 : 32, Height = port ? 32 : 22,
                    Background = Brushes.White, BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(0.8)
                };
                turn.Add(Choice(o, page, SetMade.Portrait(_kp) == port,
                    (nm, kp) => SetMade.SetPaper(kp, kp.Paper, port, kp.Scale),
                    "turned", "Hovering " + o + ": the paper turns."));
            }
            // Two empty placeholders fill the four-column row, so the two orientation cards come
            // out the same width as the paper cards above.
            turn.Add(new Border());
            turn.Add(new Border());
            Section(sp, "Turned", null, Row(4, turn.ToArray()));

            var sc = new List<UIElement>();
            foreach (double r in RulesFace.ScaleCards(_kp.Scale))
            {
                double s = r;
                // The ratio is formatted with no decimals, e.g. 50 gives "1:50" and 12.4 gives
                // "1:12".
                string label = "1:" + s.ToString("0");
                var face = new StackPanel();
                face.Children.Add(new TextBlock
                {
                    Text = label, FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold,
                    FontSize = 18, Foreground = Brushes.White
                });
                face.Children.Add(new TextBlock
                {
                    Text = RulesFace.ScaleWords(s), FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk2"), HorizontalAlignment = HorizontalAlignment.Center
                });
                // A card is selected when its ratio is within 0.01 of _kp.Scale, not on exact
                // double equality.
                sc.Add(Choice(label, face, Math.Abs(_kp.Scale - s) < 0.01,
                    (nm, kp) => kp.Scale = s,
                    "scale", "Hovering " + label + ": the SCALE box shows what it would print."));
            }
            Section(sp, "Scale", null, Row(4, sc.ToArray()));

            // The frame these three were chosen against; the Title Block page owns it.
            double[] f = PaperFrame.Of(_kp.Paper, SetMade.Portrait(_kp), out string whose);
            var latest = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // When PaperFrame.Of gives no frame, the line falls back to the frame size stored on
            // _kp.
            latest.Children.Add(Line(RulesFace.FrameLine(whose, f != null ? f[0] : _kp.FrameW, f != null ? f[1] : _kp.FrameH) + " · ", "HnInk2", 11.5));
            // Tab 6 is the Title Block page, which TabPage builds with TbTab.
            latest.Children.Add(Link("from The Title Block ›", () => ShowTab(6)));
            sp.Children.Add(latest);

            // Shown only while the current KeyPlan differs from the saved one.
            if (KpChanged(_kp, _kpSaved))
            {
                int was = SheetSet.CutCount(_kpSaved);
                int now = was;
                // The count after comes from cutting a refitted plan. If refitting or counting
                // throws, now stays equal to was, so the line reads as unchanged.
                try { now = SheetSet.CutCount(SetMade.Refit(_kp)); }
                catch (Exception ex) { Fault.Note("NumbersRulesWindow — the cut after", ex); }
                // Amber only when the cut count would change, e.g. 12 before and 14 after; equal
                // counts use the normal ink.
                sp.Children.Add(Line(SetMade.RecutWords(was, now, 0), was != now ? "HnAmber" : "HnInk2", 11.5));
            }
        }
    }
}
