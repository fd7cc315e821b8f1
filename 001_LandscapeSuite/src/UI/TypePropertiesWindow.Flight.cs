/*
 * Builds the Type window for a flight of steps or a ramp. BuildFlight empties both hosts, draws a
 * section or a plan on the left according to the Section/Plan tab, and fills the right with a
 * property table, the parts, worked-out figures and the flights that use the type. Every edit is
 * staged into _draft. Segment choices and nosing tiles call Build() at once, so the whole window
 * is redrawn from the draft. Number boxes only call Foot() while typing and rebuild when they lose
 * focus. The pictures scale millimetre values into a fixed 360-pixel canvas, and _plan keeps the
 * chosen tab between rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Type window for a flight or a ramp. Left: its section (elevation)
    /// or its plan, with the <b>Section / Plan</b> tabs above the pictures.
    /// Right: every number box by box (typed wins, a result that is not
    /// typed is shown by source), the parts, what is worked out for the
    /// rise, and which flights use it.
    /// </summary>
    public partial class TypePropertiesWindow : Window
    {
        /// <summary>
        /// Redraws the whole window from the current draft, and every control below rebuilds
        /// through it. The order matters: the left picture is built first, then the rows, then the
        /// Worked Out and Used By groups, and Foot() comes last.
        /// </summary>
        private void BuildFlight()
        {
            string code = Code(_vk);
            // An empty code leaves the title as the bare name; otherwise the code and a space go
            // before it.
            NameText.Text = (string.IsNullOrEmpty(code) ? "" : code + " ") + _def.Name;
            LeftHost.Children.Clear(); RightHost.Children.Clear();

            string datumWord;
            // The rise that both the pictures and the Worked Out table are computed for. datumWord
            // says where it came from, and an empty word switches the Worked Out header to the
            // plain "for a rise of" form.
            double datum = RiseForWorked(out datumWord);
            // Tab index 1 is Plan. Picking a tab stores the choice in _plan and rebuilds, so the
            // left picture follows it.
            var tabs = Hn.Seg(this, new[] { "Section", "Plan" }, _plan ? 1 : 0, i => { _plan = i == 1; Build(); });
            tabs.Margin = new Thickness(0, 0, 0, 6);
            LeftHost.Children.Add(tabs);

            Grid pt; StackPanel crow; Grid use;
            if (IsRampType)
            {
                var rs = RampNow();
                // Works the ramp out at the datum rise; the section and the plan are both drawn
                // from that result.
                var rw = FlightProps.RampAt(rs, datum);
                if (_plan)
                    LeftHost.Children.Add(Hn.Group(this, "Its Plan", "up the page", null, RampPlanPicture(rs, rw)));
                else
                    LeftHost.Children.Add(Hn.Group(this, "Its Section", "a rise of " + MadeUnits.Words(datum),
                        null, RampSectionPicture(rs, rw)));
            }
            else
            {
                var s = StepsNow();
                // Works the flight out at the datum rise, giving the riser count, going, flights
                // and rails sides that the pictures read.
                var w = FlightProps.StepsAt(s, datum);
                if (_plan)
                    LeftHost.Children.Add(Hn.Group(this, "Its Plan", "a flight", null, StepsPlanPicture(s, w)));
                else
                    LeftHost.Children.Add(Hn.Group(this, "Its Section", "a flight", null,
                        StepsSectionPicture(s, w)));
                // Only steps get the nosing detail, and it shows under the picture on both tabs.
                LeftHost.Children.Add(Hn.Group(this, "The Nosing", StepsSpec.NosingWord(s.Nosing), null,
                    NosingDetail(s)));
            }
            _draft.Now();

            // Which rows appear depends on the app and on the current groove position and
            // open-edge setting.
            var rows = FlightProps.Rows(_app, IsRampType ? RampNow().GrooveWhere : StepsNow().GrooveWhere,
                RampNow().OpenEdge);
            // props2 holds a run of tables rather than one. A row that needs a full-width control
            // after it starts a new table through NewTableAfter, which is why pt is reassigned.
            var props2 = new StackPanel();
            pt = Hn.Table(this, 118);
            props2.Children.Add(pt);
            crow = new StackPanel();
            foreach (var row in rows)
            {
                // Rows grouped as "Its Parts" go to the separate parts list and skip the table
                // switch entirely.
                if (row.Group == "Its Parts")
                {
                    crow.Children.Add(ItemRow(row));
                    continue;
                }
                switch (row.Kind)
                {
                    case FlightRowKind.Number:
                        // The riser box gets "at most" after its unit, and longest_flight gets the
                        // ramp's slope such as "at 1:15". Every other number box gets no suffix.
                        Hn.RowCell(this, pt, row.Label,
                            FlightNumber(row.Field, row.Tip,
                                row.Field == "riser" ? "at most"
                                : row.Field == "longest_flight" ? "at " + RampEngine.Slope(FlightProps.RampN(RampNow()))
                                : null));
                        break;
                    case FlightRowKind.Slope:
                        Hn.RowCell(this, pt, row.Label, SlopeCell());
                        break;
                    case FlightRowKind.Rails:
                        Hn.RowCell(this, pt, row.Label, RailsCell());
                        break;
                    case FlightRowKind.Said:
                        {
                            // The rails-from value is stored under a different key for ramps and
                            // steps. It is shown as text with a chip, not as an editable box.
                            string f = IsRampType ? "ramp_rails_from" : "step_rails_from";
                            var s2 = new StackPanel { Orientation = Orientation.Horizontal };
                            s2.Children.Add(new TextBlock
                            {
                                Text = "a rise of " + MadeUnits.Words(Nums()[f]),
                                FontSize = 11.5, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center
                            });
                            var guide = Hn.Chip(this, "the profile's", false);
                            guide.Margin = new Thickness(8, 0, 0, 0);
                            s2.Children.Add(guide);
                            Hn.RowCell(this, pt, row.Label, s2);
                            break;
                        }
                    case FlightRowKind.Nosing:
                        // The nosing name turns amber once a nosing has been typed into the draft;
                        // otherwise it uses the normal ink.
                        Hn.RowCell(this, pt, row.Label, new TextBlock
                        {
                            Text = StepsSpec.NosingWord(StepsNow().Nosing),
                            FontWeight = FontWeights.SemiBold, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                            Foreground = _draft.IsTyped("nosing") ? B("HnAmber") : B("HnInk")
                        });
                        // The nosing tiles go full width below this row, and the rows that follow
                        // continue in a fresh table.
                        pt = NewTableAfter(props2, NosingTiles());
                        break;
                    case FlightRowKind.Led:
                        {
                            var opts = IsRampType ? FlightProps.RampLeds : FlightProps.StepLeds;
                            string cur = IsRampType ? RampNow().GrooveWhere : StepsNow().GrooveWhere;
                            Hn.RowCell(this, pt, row.Label, new TextBlock
                            {
                                Text = FlightProps.LedWord(cur), FontWeight = FontWeights.SemiBold, FontSize = 11.5,
                                VerticalAlignment = VerticalAlignment.Center,
                                Foreground = _draft.IsTyped("groove_where") ? B("HnAmber") : B("HnInk")
                            });
                            // If the current groove position is not among the options, IndexOf
                            // gives -1 and Math.Max selects the first option.
                            var leds = Hn.Seg(this, opts.Select(FlightProps.LedWord).ToArray(),
                                Math.Max(0, Array.IndexOf(opts, cur)),
                                i => { _draft.Stage("groove_where", opts[i]); Build(); });
                            leds.Margin = new Thickness(6, 2, 6, 4);
                            pt = NewTableAfter(props2, leds);
                            break;
                        }
                    case FlightRowKind.OpenEdge:
                        string oe = RampNow().OpenEdge;
                        Hn.RowCell(this, pt, row.Label, Hn.Seg(this,
                            FlightProps.OpenEdges.Select(FlightProps.OpenEdgeWord).ToArray(),
                            Math.Max(0, Array.IndexOf(FlightProps.OpenEdges, oe)),
                            i => { _draft.Stage("open_edge", FlightProps.OpenEdges[i] == "upstand" ? "" : FlightProps.OpenEdges[i]); Build(); }));
                        break;
                    case FlightRowKind.Groove:
                        var gw = new StackPanel { Orientation = Orientation.Horizontal };
                        // Groove width and depth share one cell, as "w × d". Only the depth
                        // carries the unit word and may show a source chip, and in imperial no
                        // unit word is shown.
                        FlightBox(gw, "groove_w", "×", false);
                        FlightBox(gw, "groove_d", MadeUnits.Imperial() ? "" : MadeUnits.Word(), true);
                        Hn.RowCell(this, pt, row.Label, gw);
                        break;
                }
            }
            // The header names the type by its code, or by its name when the code is empty.
            RightHost.Children.Add(Hn.Group(this, IsRampType ? "The Ramp" : "The Flight", "every " + (IsRampType ? "ramp" : "flight") + " of " + (string.IsNullOrEmpty(code) ? _def.Name : code),
                null, props2));
            RightHost.Children.Add(Hn.Group(this, "Its Parts", "items of the project", null, crow));

            // The Worked Out table lists the lines computed at the same datum rise as the picture.
            var wo = Hn.Table(this, 118);
            foreach (var kv in (IsRampType
                ? FlightProps.RampLines(FlightProps.RampAt(RampNow(), datum))
                : FlightProps.StepsLines(FlightProps.StepsAt(StepsNow(), datum))))
                Hn.Row(this, wo, kv.Key, kv.Value, true);
            RightHost.Children.Add(Hn.Group(this, "Worked Out", (datumWord.Length > 0
                ? "for the rise in " + datumWord + ": "
                : "for a rise of ") + MadeUnits.Words(datum), null, wo));

            use = Hn.Table(this, 118);
            Hn.Row(this, use, IsRampType ? "Ramps" : "Flights", FlightUsedByWords(), true);
            RightHost.Children.Add(Hn.Group(this, "Used By", FlightUsedByCount(), null, use));
            // Foot() runs after every group is in place.
            Foot();
        }

        /// <summary>
        /// Adds the control to the host, then a new table of the same column width, and returns
        /// that table so later rows land below the control.
        /// </summary>
        private Grid NewTableAfter(StackPanel host, UIElement between)
        {
            host.Children.Add(between);
            var g = Hn.Table(this, 118);
            host.Children.Add(g);
            return g;
        }

        /// <summary>
        /// The after-words are joined to the metric unit only. In imperial the whole unit string is
        /// empty, so a hint such as "at most" is dropped as well.
        /// </summary>
        private UIElement FlightNumber(string field, string tip, string after)
        {
            var cell = new StackPanel { Orientation = Orientation.Horizontal, ToolTip = tip };
            FlightBox(cell, field, MadeUnits.Imperial() ? "" : MadeUnits.Word() + (string.IsNullOrEmpty(after) ? "" : "  " + after), true);
            return cell;
        }

        /// <summary>
        /// FlightProps.State returns the box's text, whether it is amber, its source and whether it
        /// can be given back. The tail flag decides whether the source chip is drawn after the
        /// unit.
        /// </summary>
        private void FlightBox(StackPanel cell, string field, string unit, bool tail)
        {
            var the = FlightProps.State(_draft, _app, Nums(), field);
            // box is declared before NumBox so the change handler can refer to it. The null check
            // covers a callback that fires before the assignment is done.
            TextBox box = null;
            box = Hn.NumBox(this, the.Text, txt =>
            {
                // Text that TypeInto does not accept is left as typed, with no recolouring and no
                // Foot().
                if (!FlightProps.TypeInto(_draft, field, txt)) return;
                if (box != null) box.Foreground = _draft.IsTyped(field) ? B("HnAmber") : B("HnInk");
                Foot();
            });
            // Imperial boxes are wider, 64 against 56, to fit feet-and-inch text.
            box.Width = MadeUnits.Imperial() ? 64 : 56;
            box.ToolTip = FlightProps.Label(field) + ": typed in any unit (" + Example() + "), kept in mm.";
            if (the.Amber) box.Foreground = B("HnAmber");
            // Losing focus rebuilds the whole window, so derived rows and pictures catch up with
            // the typed value.
            box.LostFocus += (o, e) => Build();
            cell.Children.Add(box);
            if (!string.IsNullOrEmpty(unit))
                cell.Children.Add(new TextBlock
                {
                    Text = unit, Margin = new Thickness(6, 0, 6, 0), FontSize = 11,
                    Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center
                });
            if (the.Source != null && tail)
            {
                var c = Hn.Chip(this, the.Source, false);
                c.Margin = new Thickness(4, 0, 0, 0);
                cell.Children.Add(c);
            }
            // The give-back button appears only when the state allows it. Clicking it removes the
            // typed value from the draft and rebuilds.
            if (the.GiveBack)
            {
                var back = Hn.BtnSmall(this, "↺", () => { _draft.GiveBack(field); Build(); });
                back.Margin = new Thickness(4, 0, 0, 0);
                // For ramps, landing_between and upstand go back to a start value; every other
                // field goes back to the profile's value.
                back.ToolTip = "Give it back to " + (IsRampType && (field == "landing_between" || field == "upstand") ? "the start value" : "the profile's");
                cell.Children.Add(back);
            }
        }

        // The gradient: n of "1:n" ("15" or "1:15"). Empty: every fit of
        // the profile is tried.
        private UIElement SlopeCell()
        {
            // The box shows n only when the gradient comes from a variant. Otherwise it stays
            // empty, meaning every fit of the profile is tried.
            var s = RampNow();
            var box = new StackPanel { Orientation = Orientation.Horizontal };
            box.Children.Add(new TextBlock
            {
                Text = "1 : ", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center
            });
            TextBox g = null;
            g = Hn.NumBox(this, s.Gradient.FromVariant ? RampSpec.N(s.Gradient.Value) : "", txt =>
            {
                if (!FlightProps.TypeInto(_draft, "gradient", txt)) return;
                if (g != null) g.Foreground = _draft.IsTyped("gradient") ? B("HnAmber") : B("HnInk");
                Foot();
            });
            g.Width = 44;
            g.ToolTip = "The gradient, n of 1:n (15 or 1:15). Empty: every fit of the profile is tried.";
            if (_draft.IsTyped("gradient")) g.Foreground = B("HnAmber");
            g.LostFocus += (o, e) => Build();
            box.Children.Add(g);
            // The grey range runs from the gentlest to the steepest slope allowed, both written in
            // 1:n form.
            box.Children.Add(new TextBlock
            {
                Text = RampEngine.Slope(s.Gentle) + " to " + RampEngine.Slope(s.RampMax),
                Margin = new Thickness(8, 0, 6, 0), FontSize = 11, Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The "every fit" chip and the give-back button never show together, since one is for
            // a default gradient and the other for a typed one.
            if (!s.Gradient.FromVariant)
            {
                var c = Hn.Chip(this, "the profile's · every fit", false);
                c.Margin = new Thickness(4, 0, 0, 0);
                box.Children.Add(c);
            }
            else
            {
                var back = Hn.BtnSmall(this, "↺", () => { _draft.GiveBack("gradient"); Build(); });
                back.Margin = new Thickness(4, 0, 0, 0);
                back.ToolTip = "Give it back: every fit of the profile";
                box.Children.Add(back);
            }
            return box;
        }

        // The rails, stored under "rails".
        private UIElement RailsCell()
        {
            string cur;
            // The raw stored value is read, then trimmed, with null treated as empty. A value not
            // found in RailsValues selects the first segment.
            _draft.Now().TryGetValue("rails", out cur);
            int i = Math.Max(0, Array.IndexOf(FlightProps.RailsValues, (cur ?? "").Trim()));
            return Hn.Seg(this, FlightProps.RailsWords, i,
                ix => { _draft.Stage("rails", FlightProps.RailsValues[ix]); Build(); });
        }

        // The nosing as symbol tiles: the square arris, the bullnose's
        // curve, the pencil round, the strip, the inserts as white bullets,
        // the lipped metal nose.
        private UIElement NosingTiles()
        {
            // Tiles sit in three columns. The selected one uses the selection border, background
            // and text colour.
            string cur = StepsNow().Nosing;
            var grid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 3, Margin = new Thickness(6, 2, 6, 4)
            };
            foreach (string nosing in StepsSpec.Nosings)
            {
                string nn = nosing;
                bool sel = nosing == cur;
                var tile = new Canvas { Width = 96, Height = 30 };
                // Each tile draws a tread end at x 18, y 6, 64 long and 14 thick, without a riser.
                DrawNosing(tile, nosing, 18, 6, 64, 14, false);
                var title = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                title.Children.Add(tile);
                title.Children.Add(new TextBlock
                {
                    Text = StepsSpec.NosingWord(nosing).Replace(" 55 mm", ""), FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = sel ? B("HnSelInk") : B("HnInk2")
                });
                var tb = new Border
                {
                    Child = title, Margin = new Thickness(2), Padding = new Thickness(2),
                    BorderThickness = new Thickness(1),
                    BorderBrush = sel ? B("HnSelEdge") : B("HnEdge"),
                    Background = sel ? B("HnSel") : B("HnSunken"),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = StepsSpec.NosingWord(nosing)
                };
                tb.MouseLeftButtonUp += (o, e) =>
                {
                    // Square is stored as an empty string; every other nosing is stored under its
                    // own name. nn is the captured copy for the handler.
                    _draft.Stage("nosing", nn == "square" ? "" : nn);
                    Build();
                };
                grid.Children.Add(tb);
            }
            return grid;
        }

        /// <summary>
        /// Draws one tread seen in section, its nosing end at x. The figure starts at the back top
        /// corner, runs forward to the nose, goes down the front, back along the underside, and
        /// closes.
        /// </summary>
        private void DrawNosing(Canvas c, string nosing, double x, double y, double w, double h, bool riser)
        {
            // A tread end at x (going w, thickness h): where the arris and
            // the nosing show.
            var tread = new System.Windows.Shapes.Path
            {
                Fill = B("HnSel"), Stroke = B("HnInk"), StrokeThickness = 1
            };
            // p sizes the pencil round. For h 14, p is 6.3 and the corner radius is 3.15.
            double p = h * 0.45;
            var g = new System.Windows.Media.StreamGeometry();
            using (var sg = g.Open())
            {
                sg.BeginFigure(new Point(x + w, y), true, true);
                if (nosing == "bullnose")
                {
                    // The bullnose is a half circle of radius h/2 that spans the full thickness.
                    // For h 14 it starts 7 in from x.
                    sg.LineTo(new Point(x + h / 2, y), true, false);
                    sg.ArcTo(new Point(x + h / 2, y + h), new Size(h / 2, h / 2), 0, false,
                        System.Windows.Media.SweepDirection.Counterclockwise, true, false);
                }
                else if (nosing == "pencil")
                {
                    sg.LineTo(new Point(x + p * 0.5, y), true, false);
                    sg.ArcTo(new Point(x, y + p * 0.5), new Size(p * 0.5, p * 0.5), 0, false,
                        System.Windows.Media.SweepDirection.Counterclockwise, true, false);
                    sg.LineTo(new Point(x, y + h), true, false);
                }
                else
                {
                    // Square, strip, insert and metal nosings all share the plain square end;
                    // their marks are drawn over it below.
                    sg.LineTo(new Point(x, y), true, false);
                    sg.LineTo(new Point(x, y + h), true, false);
                }
                sg.LineTo(new Point(x + w, y + h), true, false);
            }
            tread.Data = g;
            c.Children.Add(tread);
            if (riser)
            {
                // The riser, when asked for, hangs below the tread, set back 0.4h from the nose,
                // 0.6h wide with a 2 minimum, and 2h tall.
                var rs = new System.Windows.Shapes.Rectangle
                {
                    Width = Math.Max(2, h * 0.6), Height = h * 2, Fill = B("HnSunken"),
                    Stroke = B("HnInk3"), StrokeThickness = 0.8
                };
                Canvas.SetLeft(rs, x + h * 0.4); Canvas.SetTop(rs, y + h);
                c.Children.Add(rs);
            }
            Brush white = System.Windows.Media.Brushes.WhiteSmoke;
            // The strip is a white band along the top at the nose, about a fifth of the going
            // long.
            if (nosing == "strip")
                Add(c, new System.Windows.Shapes.Rectangle { Width = Math.Max(3, w * 0.22), Height = Math.Max(1.5, h * 0.18), Fill = white }, x, y - 0.5);
            // Inserts are two small white squares just behind the nose, spaced 8% of the going
            // apart.
            if (nosing == "insert")
                for (int k = 0; k < 2; k++)
                    Add(c, new System.Windows.Shapes.Rectangle { Width = Math.Max(1.5, h * 0.18), Height = Math.Max(1.5, h * 0.18), Fill = white },
                        x + w * 0.06 + k * w * 0.08, y + 1);
            // The metal nose is an L-shaped lip drawn over the top and the upper front of the
            // nose.
            if (nosing == "metal")
            {
                var lip = new System.Windows.Shapes.Polyline { Stroke = B("HnInk"), StrokeThickness = 2 };
                lip.Points.Add(new Point(x + w * 0.22, y)); lip.Points.Add(new Point(x, y)); lip.Points.Add(new Point(x, y + h * 0.6));
                c.Children.Add(lip);
            }
        }

        /// <summary>
        /// Places an element at a canvas position and adds it.
        /// </summary>
        private static void Add(Canvas c, FrameworkElement e, double x, double y)
        {
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y); c.Children.Add(e);
        }

        private void Txt(Canvas c, double x, double y, string w, Brush b)
        {
            var t = new TextBlock { Text = w, FontSize = 10.5, Foreground = b };
            Canvas.SetLeft(t, x); Canvas.SetTop(t, y); c.Children.Add(t);
        }

        /// <summary>
        /// A fixed 360-wide canvas of the given height. Anything that scales past its edges is
        /// clipped.
        /// </summary>
        private Canvas Shot(double h)
            => new Canvas { Width = 360, Height = h, Background = B("HnShot"), ClipToBounds = true };

        private UIElement StepsSectionPicture(StepsSpec s, StepsWorked w)
        {
            // At most 14 risers are drawn and at least one, whatever the worked count. The scale
            // still comes from the full rise and the tread extent.
            const int py = 250;
            var c = Shot(py);
            int n = Math.Min(Math.Max(1, w.Risers), 14);
            // Each end landing is drawn at most 1500 long, so the extent is two landings plus all
            // treads.
            double landing = Math.Min(s.Landing.Value, 1500);
            double extent = landing * 2 + w.Treads * w.GoingMm;
            double rise = w.RiseMm;
            // The scale fits the extent into 320 px across and the rise into 170 px up, whichever
            // is tighter. For example, landing 1200 and 10 treads of 300 give an extent of 5400,
            // so 320/5400 ≈ 0.059. A rise of 1650 gives 170/1650 ≈ 0.103, so f ≈ 0.059.
            double f = Math.Min(320.0 / Math.Max(1, extent), 170.0 / Math.Max(1, rise));
            double left = 20, bottom = py - 22;
            var poly = new System.Windows.Shapes.Polygon
            {
                Fill = B("HnSel"), Stroke = B("HnInk"), StrokeThickness = 1
            };
            poly.Points.Add(new Point(left, bottom));
            poly.Points.Add(new Point(left, bottom - 0));
            // The profile starts at the bottom left, runs the lower landing, then climbs one riser
            // and one going per step.
            double x = left + landing * f, topy = bottom;
            poly.Points.Add(new Point(x, topy));
            var risers = new List<Point>();
            for (int i = 0; i < n; i++)
            {
                topy -= w.RiserMm * f;
                poly.Points.Add(new Point(x, topy));
                risers.Add(new Point(x, topy));
                // The last riser is followed by the top landing length instead of a going, so the
                // figure ends on a landing.
                double d = i == n - 1 ? landing : w.GoingMm;
                x += d * f;
                poly.Points.Add(new Point(x, topy));
            }
            poly.Points.Add(new Point(x, bottom));
            c.Children.Add(poly);
            // The nosing depth is 50 mm at scale, at least 3 px. The nosings are drawn at every
            // riser top.
            double nl = Math.Max(3, 50 * f);
            foreach (var q in risers)
                DrawNosing(c, s.Nosing, q.X, q.Y, Math.Max(8, w.GoingMm * f * 0.5), nl, false);
            if (w.RailSides > 0 && risers.Count > 0)
            {
                // The rail runs 900 mm above the nosing line from the first to the last riser and
                // extends 300 mm beyond each end. It is drawn only when there are rails and
                // risers.
                double hp = 900 * f;
                var rails = new System.Windows.Shapes.Polyline
                {
                    Stroke = B("HnSelEdge"), StrokeThickness = 1.4
                };
                rails.Points.Add(new Point(risers[0].X - 300 * f, risers[0].Y - hp));
                foreach (var q in new[] { risers[0], risers[risers.Count - 1] })
                    rails.Points.Add(new Point(q.X, q.Y - hp));
                rails.Points.Add(new Point(risers[risers.Count - 1].X + 300 * f, risers[risers.Count - 1].Y - hp));
                c.Children.Add(rails);
            }
            // Gold dots mark the groove position on each riser, at the nosing or halfway up the
            // riser. "none" draws no dots.
            if (s.GrooveWhere != "none")
                foreach (var q in risers)
                {
                    var dot = new System.Windows.Shapes.Ellipse { Width = 5, Height = 5, Fill = System.Windows.Media.Brushes.Gold };
                    if (s.GrooveWhere == "nosing") Add(c, dot, q.X + 1, q.Y + nl);
                    else if (s.GrooveWhere == "riser") Add(c, dot, q.X - 2, q.Y + w.RiserMm * f / 2);
                }
            Txt(c, 8, 6, w.Risers + " risers × " + MadeUnits.Box(w.RiserMm) + " · going " + MadeUnits.Box(w.GoingMm)
                + " · a rise of " + MadeUnits.Words(w.RiseMm), B("HnInk2"));
            Txt(c, 8, 22, "rails " + FlightProps.RailSidesWord(w.RailSides) + " · " + StepsSpec.NosingWord(s.Nosing),
                B("HnInk3"));
            // The 2R+G figure is green when the worked result says it is within range, and amber
            // otherwise.
            Txt(c, 270, 6, "2R+G = " + MadeUnits.Box(w.TwoRG), w.TwoRGOk ? B("HnOk") : B("HnAmber"));
            return new Border { Padding = new Thickness(6), Child = c };
        }

        private UIElement StepsPlanPicture(StepsSpec s, StepsWorked w)
        {
            const int px = 360, py = 300;
            var c = Shot(py);
            double landing = Math.Min(s.Landing.Value, 1500);
            // Landings between flights count at their full length, while the two end landings are
            // capped at 1500. The scale fits the extent into 240 px up the page and the width into
            // 200 px across.
            double extent = landing * 2 + w.Treads * w.GoingMm + (w.Flights - 1) * s.Landing.Value;
            double f = Math.Min(240.0 / Math.Max(1, extent), 200.0 / Math.Max(1, s.W));
            double wpx = s.W * f;
            double x0 = px / 2 - wpx / 2;
            double y = py - 10;
            // box stacks a rectangle upward from the current y and moves y to its top. The order
            // of calls therefore sets the order up the page.
            Action<double, string> box = (len, role) =>
            {
                var r = new System.Windows.Shapes.Rectangle
                {
                    Width = wpx, Height = Math.Max(1, len * f), Fill = role == "land" ? B("HnSunken") : B("HnSel"),
                    Stroke = B("HnInk"), StrokeThickness = 1
                };
                Add(c, r, x0, y - len * f);
                y -= len * f;
            };
            box(landing, "land");
            double bottomLand = y;
            // Risers are split evenly across flights, rounding up, and each flight draws one tread
            // fewer than its risers. For example, 25 risers in 2 flights gives per 13, then 12
            // treads and 11 treads.
            int per = (int)Math.Ceiling((double)w.Risers / Math.Max(1, w.Flights));
            for (int fl = 0; fl < w.Flights; fl++)
            {
                int head = Math.Max(0, Math.Min(per, w.Risers - fl * per) - 1);
                for (int i = 0; i < head; i++)
                {
                    box(w.GoingMm, "tread");
                    // The line sits on the lower edge of the tread just stacked, its nose. It is 1
                    // px ink for a square nosing and 2 px white for any other.
                    var nos = new System.Windows.Shapes.Line
                    {
                        X1 = x0, X2 = x0 + wpx, Y1 = y + w.GoingMm * f, Y2 = y + w.GoingMm * f,
                        Stroke = s.Nosing == "square" ? B("HnInk") : System.Windows.Media.Brushes.WhiteSmoke,
                        StrokeThickness = s.Nosing == "square" ? 1 : 2
                    };
                    c.Children.Add(nos);
                }
                // A landing of the full landing length goes between flights but not after the last
                // one.
                if (fl + 1 < w.Flights) box(s.Landing.Value, "land");
            }
            double goTop = y;
            box(landing, "land");
            // the way up, then the Up arrow
            var path = new System.Windows.Shapes.Line
            {
                X1 = px / 2, X2 = px / 2, Y1 = bottomLand - 4, Y2 = goTop + 6,
                Stroke = B("HnInk"), StrokeThickness = 1.2
            };
            c.Children.Add(path);
            var head_ = new System.Windows.Shapes.Polygon { Fill = B("HnInk") };
            head_.Points.Add(new Point(px / 2, goTop + 2));
            head_.Points.Add(new Point(px / 2 - 4, goTop + 10));
            head_.Points.Add(new Point(px / 2 + 4, goTop + 10));
            c.Children.Add(head_);
            Txt(c, px / 2 + 6, (bottomLand + goTop) / 2, "UP", B("HnInk"));
            // the rails of the plan, inset from each edge
            double inset = Math.Max(2, s.RailInset * f);
            for (int side = 0; side < w.RailSides && side < 2; side++)
            {
                double rx = side == 0 ? x0 + wpx - inset : x0 + inset;
                c.Children.Add(new System.Windows.Shapes.Line
                {
                    X1 = rx, X2 = rx, Y1 = bottomLand + s.RailOver * f, Y2 = goTop - s.RailOver * f,
                    Stroke = B("HnSelEdge"), StrokeThickness = 1.6
                });
            }
            Txt(c, 8, 6, "The plan: " + w.Treads + " treads × " + MadeUnits.Box(w.GoingMm) + " · " + MadeUnits.Words(s.W)
                + " wide · " + w.Flights + (w.Flights == 1 ? " flight" : " flights"), B("HnInk2"));
            Txt(c, 8, 22, (w.RailSides == 0 ? "no rails" : "blue: rails " + FlightProps.RailSidesWord(w.RailSides))
                + " · " + StepsSpec.NosingWord(s.Nosing) + " nosings", B("HnInk3"));
            return new Border { Padding = new Thickness(6), Child = c };
        }
    }
}
