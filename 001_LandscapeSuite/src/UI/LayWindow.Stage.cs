using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The Lay window's picture: plan and screen, the fit and the wheel, and one Draw of the
    /// lit lay over the other lays; and the small rows its groups are built from.
    /// </summary>
    public partial class LayWindow
    {
        #region plan and screen

        // The view basis turns a plan point into the view; _ox and _oy are the view coordinates of
        // the stage's top-left corner and _k is pixels per plan unit, as the pan in Stage_Move reads them.
        private LayPt ToV(LayPt p) { return new LayPt(p.X * _vx.X + p.Y * _vy.X, p.X * _vx.Y + p.Y * _vy.Y); }

        /// <summary>A view vector or point back in the plan: the inverse of ToV.</summary>
        private LayPt FromV(LayPt v)
        {
            return new LayPt((_vy.Y * v.X - _vy.X * v.Y) / _vdet, (-_vx.Y * v.X + _vx.X * v.Y) / _vdet);
        }

        private LayPt Vw(Point s) { return new LayPt(s.X / _k + _ox, _oy - s.Y / _k); }

        /// <summary>A plan point on the stage; screen Y grows downward.</summary>
        private Point S(LayPt p) { var v = ToV(p); return new Point((v.X - _ox) * _k, (_oy - v.Y) * _k); }

        /// <summary>A stage point in the plan.</summary>
        private LayPt W(Point s) { return FromV(Vw(s)); }

        /// <summary>Every lay's areas in view, with a 6 % margin; waits for the stage to have a size.</summary>
        private void Fit()
        {
            double w = Stage.ActualWidth, h = Stage.ActualHeight;
            var pts = new List<LayPt>();
            foreach (var p in _picks)
                foreach (var a in p.Lay.Areas)
                    if (a.Loops != null)
                        foreach (var loop in a.Loops) pts.AddRange(loop.Select(ToV));
            if (pts.Count == 0 && _loops != null) foreach (var loop in _loops) pts.AddRange(loop.Select(ToV));
            if (w <= 0 || h <= 0 || pts.Count == 0) return;
            double x0, y0, x1, y1; LayMath.Bounds(pts, out x0, out y0, out x1, out y1);
            double pw = Math.Max(1, x1 - x0), ph = Math.Max(1, y1 - y0), pad = 0.06;
            _k = Math.Min(w / (pw * (1 + 2 * pad)), h / (ph * (1 + 2 * pad)));
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            _ox = cx - w / (2 * _k); _oy = cy + h / (2 * _k);
            _fitted = true;
        }

        /// <summary>The plan box the stage shows.</summary>
        private void ViewBox(out double x0, out double y0, out double x1, out double y1)
        {
            double w = Stage.ActualWidth, h = Stage.ActualHeight;
            LayMath.Bounds(new[] { W(new Point(0, 0)), W(new Point(w, 0)), W(new Point(w, h)), W(new Point(0, h)) },
                out x0, out y0, out x1, out y1);
        }

        private void Stage_Wheel(object sender, MouseWheelEventArgs e)
        {
            var at = e.GetPosition(Stage); var p = Vw(at);
            // One notch zooms by 1.2 about the pointer: the plan point under it stays under it.
            double f = e.Delta > 0 ? 1.2 : 1 / 1.2; _k *= f;
            _ox = p.X - at.X / _k; _oy = p.Y + at.Y / _k;
            e.Handled = true;
            Draw();
        }

        /// <summary>The closed loops as one even-odd geometry on the stage, holes open.</summary>
        private StreamGeometry Polys(IEnumerable<IList<LayPt>> polys)
        {
            var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var ctx = g.Open())
                foreach (var poly in polys)
                {
                    if (poly == null || poly.Count < 2) continue;
                    ctx.BeginFigure(S(poly[0]), true, true);
                    for (int i = 1; i < poly.Count; i++) ctx.LineTo(S(poly[i]), true, false);
                }
            g.Freeze();
            return g;
        }

        private StreamGeometry Segs(IEnumerable<LayPt[]> segs)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
                foreach (var s in segs) { ctx.BeginFigure(S(s[0]), false, false); ctx.LineTo(S(s[1]), true, false); }
            g.Freeze();
            return g;
        }

        /// <summary>The By Hand handle on the stage: 60 px from the mark, along the courses.</summary>
        private Point Handle()
        {
            Point mark = S(MarkPoint());
            double a = _place.AngleDeg * Math.PI / 180.0;
            LayPt v = ToV(new LayPt(Math.Cos(a), Math.Sin(a)));
            double len = Math.Sqrt(v.X * v.X + v.Y * v.Y);
            if (len < 1e-12) return mark;
            return new Point(mark.X + 60.0 * v.X / len, mark.Y - 60.0 * v.Y / len);
        }

        /// <summary>The lay whose areas hold the plan point (a hole is outside), or -1.</summary>
        private int LayAt(LayPt w)
        {
            for (int i = 0; i < _picks.Count; i++)
                foreach (var a in _picks[i].Lay.Areas)
                {
                    if (a.Loops == null || a.Loops.Count == 0) continue;
                    int n = 0;
                    foreach (var loop in a.Loops) if (LayMath.Inside(loop, w)) n++;
                    if ((n & 1) == 1) return i;
                }
            return -1;
        }

        #endregion

        #region the picture

        /// <summary>
        /// One picture: the other lays dim, then the lit area as the choice lays it — its fill
        /// or colours, the cut pieces when Show Cuts is on, the joints in view, the outline, the
        /// start edge, the mark and the By Hand handle.
        /// </summary>
        private void Draw()
        {
            Stage.Children.Clear();
            if (!_fitted) Fit();
            if (!_fitted) return;
            try
            {
                for (int i = 0; i < _picks.Count; i++)
                {
                    if (i == _cur) continue;
                    foreach (var a in _picks[i].Lay.Areas)
                        if (a.Loops != null && a.Loops.Count > 0)
                            Stage.Children.Add(new Path { Data = Polys(a.Loops), Fill = PTone, Stroke = B("#5E5E5E"), StrokeThickness = 1, IsHitTestVisible = false });
                }
                if (_loops == null || _loops.Count == 0 || _outer == null || _outer.Count < 2)
                {
                    StageHint.Text = "the area's boundary could not be read whole";
                    return;
                }
                Geometry area = Polys(_loops);
                Stage.Children.Add(new Path { Data = area, Fill = PArea, IsHitTestVisible = false });
                if (_as == "true" && _refusal == null && _spec != null && _dir == "follow")
                {
                    DrawFollow(area);
                    return;
                }
                if (_as == "true" && _refusal == null && _spec != null && _fams != null)
                {
                    bool filled = DrawPrints(area) || DrawColours(area);
                    if (_cuts && !filled && _c != null)
                    {
                        if (_c.CutTiles != null && _c.CutTiles.Count > 0)
                            Stage.Children.Add(new Path { Data = Polys(_c.CutTiles.Cast<IList<LayPt>>()), Fill = PCut, Clip = area, IsHitTestVisible = false });
                        if (_c.SliverTiles != null && _c.SliverTiles.Count > 0)
                            Stage.Children.Add(new Path { Data = Polys(_c.SliverTiles.Cast<IList<LayPt>>()), Fill = PSl, Clip = area, IsHitTestVisible = false });
                    }
                    DrawJoints(area);
                }
                else if (_as == "hatch")
                    Stage.Children.Add(new Path { Data = area, Fill = PTone, IsHitTestVisible = false });
                foreach (var h in _loops)
                    if (!ReferenceEquals(h, _outer))
                        Stage.Children.Add(new Path { Data = Polys(new[] { h }), Fill = _as == "true" ? null : PPit, Stroke = B("#6FAE72"), StrokeThickness = 1, IsHitTestVisible = false });
                Stage.Children.Add(new Path { Data = Polys(new[] { _outer }), Stroke = PEdge, StrokeThickness = 1.4, IsHitTestVisible = false });
                if (_as != "true" || _refusal != null || _spec == null)
                {
                    StageHint.Text = (_as == "hatch" ? "as Hatch: H1 " + (_h1 ?? "—") + " · " : "") + "wheel to zoom · drag to pan";
                    return;
                }
                // The blue edge: the clicked one, or the longest while none is clicked.
                if (_start == "edge" || _dir == "edge")
                {
                    int e = _edge >= 0 && _edge < _outer.Count ? _edge : LayCount.LongestEdge(_outer);
                    if (e >= 0 && e < _outer.Count)
                        Stage.Children.Add(new Path { Data = Segs(new[] { new[] { _outer[e], _outer[(e + 1) % _outer.Count] } }), Stroke = PPick, StrokeThickness = 3.5, IsHitTestVisible = false });
                }
                Point mark = S(MarkPoint());
                if (_dir == "hand")
                {
                    Point hd = Handle();
                    Stage.Children.Add(new System.Windows.Shapes.Line { X1 = mark.X, Y1 = mark.Y, X2 = hd.X, Y2 = hd.Y, Stroke = PPick, StrokeThickness = 2, IsHitTestVisible = false });
                    var knob = new Ellipse { Width = 12, Height = 12, Fill = PPick, Stroke = Brushes.White, StrokeThickness = 1, IsHitTestVisible = false };
                    Canvas.SetLeft(knob, hd.X - 6); Canvas.SetTop(knob, hd.Y - 6);
                    Stage.Children.Add(knob);
                }
                var dot = new Ellipse { Width = 8, Height = 8, Fill = PPt, IsHitTestVisible = false };
                Canvas.SetLeft(dot, mark.X - 4); Canvas.SetTop(dot, mark.Y - 4);
                Stage.Children.Add(dot);
                StageHint.Text = (_dir == "hand" ? "drag the blue handle to turn the courses · "
                                 : _start == "hand" ? "drag the lay to move it · "
                                 : _start == "point" ? "click a point for a tile corner · "
                                 : _start == "edge" || _dir == "edge" ? "click an edge to start from it · " : "")
                                 + (_counting ? "counting — Esc stops · " : "")
                                 + "wheel to zoom · drag to pan";
            }
            catch (Exception ex) { Fault.Note("LayWindow.Draw", ex); }
        }

        /// <summary>The lay's joints over the part of the area in view, clipped to the area.</summary>
        private void DrawJoints(Geometry area)
        {
            if (_fams == null || _fams.Count == 0) return;
            double x0, y0, x1, y1; ViewBox(out x0, out y0, out x1, out y1);
            double bx0, by0, bx1, by1; LayMath.Bounds(_outer, out bx0, out by0, out bx1, out by1);
            x0 = Math.Max(x0, bx0); y0 = Math.Max(y0, by0); x1 = Math.Min(x1, bx1); y1 = Math.Min(y1, by1);
            if (x1 <= x0 || y1 <= y0) return;
            bool capped;
            var raw = LayRender.Segments(_fams, x0, y0, x1, y1, _place, 1.0, 30000, out capped);
            // Past the cap the joints are too fine to tell apart at this zoom: the area shows plain.
            if (capped) return;
            var cut = new List<LayPt[]>(raw.Count);
            ClipAll(raw, cut);
            if (cut.Count > 0) Stage.Children.Add(new Path { Data = Segs(cut), Stroke = PLine, StrokeThickness = 0.7, IsHitTestVisible = false });
        }

        #endregion

        #region the rows

        private TextBlock Hint(string text, bool amber)
        {
            var t = Hn.Hint(this, text);
            if (amber) t.Foreground = Hn.Br(this, "HnAmber");
            return t;
        }

        /// <summary>A segmented picker, three to a row.</summary>
        private Grid Seg3(string[] labels, int sel, Action<int> pick) { return SegN(labels, sel, 3, pick); }

        /// <summary>A number with − and + stepping by <paramref name="step"/>, and its unit; a typed value is kept on Enter or leaving the box.</summary>
        private UIElement Stepper(double value, double step, string unit, Action<double> set)
        {
            return StepRow(value.ToString("0.###", Inv), unit, v => set(value + v * step), t =>
            {
                double v;
                if (!double.TryParse(t.Trim().TrimEnd('°').Trim(), NumberStyles.Float, Inv, out v)) return false;
                if (Math.Abs(v - value) > 1e-9) set(v);
                return true;
            });
        }

        /// <summary>A size in millimetres, shown and typed in the drawing's unit, stepping by half a millimetre.</summary>
        private UIElement SizeStepper(double mm, Action<double> set)
        {
            return StepRow(MadeUnits.Box(mm), MadeUnits.Word(), v => set(mm + v * 0.5), t =>
            {
                double v;
                if (!MadeUnits.Parse(t, out v) || !(v > 0)) return false;
                if (Math.Abs(v - mm) > 1e-9) set(v);
                return true;
            });
        }

        private UIElement StepRow(string shown, string unit, Action<int> stepBy, Func<string, bool> typed)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            Func<string, Button> btn = t => new Button
            {
                Content = t, Width = 20, Height = 20, Padding = new Thickness(0), MinWidth = 0,
                Style = (Style)FindResource("HnBtnSmall"),
            };
            var dn = btn("−"); var up = btn("+");
            var box = Hn.Number(new TextBox
            {
                Text = shown, Width = 56, Height = 20, Margin = new Thickness(3, 0, 3, 0), FontSize = 11,
                TextAlignment = TextAlignment.Right, Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"),
                BorderBrush = Hn.Br(this, "HnEdge"),
            });
            Action commit = () =>
            {
                if ((box.Text ?? "").Trim() == shown) return;
                // A value that does not read puts the shown one back and changes nothing.
                if (!typed(box.Text ?? "")) box.Text = shown;
            };
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) { commit(); e.Handled = true; } };
            box.LostKeyboardFocus += (s, e) => commit();
            dn.Click += (s, e) => stepBy(-1);
            up.Click += (s, e) => stepBy(1);
            row.Children.Add(dn); row.Children.Add(box); row.Children.Add(up);
            if (!string.IsNullOrEmpty(unit))
                row.Children.Add(new TextBlock { Text = unit, FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
            return row;
        }

        #endregion
    }
}
