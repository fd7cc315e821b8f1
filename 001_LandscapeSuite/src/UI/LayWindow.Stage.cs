using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.UI
{
    // The stage: the area seen through the view basis, fitted, zoomed and panned, and drawn —
    // its tiles as they lay, its edge, the start mark and the hand's handle.
    public partial class LayWindow
    {
        private const double FitMargin = 16, HandlePx = 40;

        // World to the view's own axes, and back.
        private LayPt ToV(LayPt p) { return new LayPt(p.X * _vx.X + p.Y * _vx.Y, p.X * _vy.X + p.Y * _vy.Y); }
        private LayPt FromV(LayPt v) { return new LayPt(_vx.X * v.X + _vy.X * v.Y, _vx.Y * v.X + _vy.Y * v.Y); }

        /// <summary>A world point on the stage.</summary>
        private Point S(LayPt p)
        {
            LayPt v = ToV(p);
            return new Point((v.X - _ox) * _k, (_oy - v.Y) * _k);
        }

        /// <summary>A stage point in the world.</summary>
        private LayPt W(Point s)
        {
            return FromV(new LayPt(s.X / _k + _ox, _oy - s.Y / _k));
        }

        /// <summary>The whole area in the stage, centred.</summary>
        private void Fit()
        {
            if (Stage == null || _outer == null || _outer.Count == 0) return;
            double w = Stage.ActualWidth, h = Stage.ActualHeight;
            if (!(w > 2 * FitMargin) || !(h > 2 * FitMargin)) return;
            var vs = _outer.Select(ToV).ToList();
            double x0 = vs.Min(p => p.X), x1 = vs.Max(p => p.X), y0 = vs.Min(p => p.Y), y1 = vs.Max(p => p.Y);
            double bw = Math.Max(1e-9, x1 - x0), bh = Math.Max(1e-9, y1 - y0);
            _k = Math.Min((w - 2 * FitMargin) / bw, (h - 2 * FitMargin) / bh);
            _ox = x0 - (w / _k - bw) / 2;
            _oy = y1 + (h / _k - bh) / 2;
            _fitted = true;
        }

        /// <summary>The wheel zooms about the pointer.</summary>
        private void Stage_Wheel(object sender, MouseWheelEventArgs e)
        {
            Point at = e.GetPosition(Stage);
            LayPt before = ToV(W(at));
            double f = Math.Pow(1.2, e.Delta / 120.0);
            _k = Math.Max(1e-6, Math.Min(1e6, _k * f));
            // The view point under the pointer stays under it.
            _ox = before.X - at.X / _k;
            _oy = before.Y + at.Y / _k;
            e.Handled = true;
            Draw();
        }

        /// <summary>Closed outlines as one geometry on the stage; holes read as holes.</summary>
        private Geometry Polys(IEnumerable<IList<LayPt>> loops)
        {
            var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var c = g.Open())
            {
                foreach (var l in loops ?? Enumerable.Empty<IList<LayPt>>())
                {
                    if (l == null || l.Count < 2) continue;
                    c.BeginFigure(S(l[0]), true, true);
                    for (int i = 1; i < l.Count; i++) c.LineTo(S(l[i]), true, false);
                }
            }
            g.Freeze();
            return g;
        }

        /// <summary>Where the hand's turning handle sits: out from the start mark along the lay's angle.</summary>
        private Point Handle()
        {
            Point m = S(MarkPoint());
            double a = (_angle + _usign * BondDeg) * Math.PI / 180.0;
            LayPt v = ToV(new LayPt(Math.Cos(a), Math.Sin(a)));
            double len = Math.Sqrt(v.X * v.X + v.Y * v.Y);
            if (len < 1e-12) return m;
            return new Point(m.X + v.X / len * HandlePx, m.Y - v.Y / len * HandlePx);
        }

        /// <summary>The lay whose area holds the world point; -1 outside them all.</summary>
        private int LayAt(LayPt w)
        {
            for (int i = 0; i < _picks.Count; i++)
            {
                var lay = _picks[i].Lay;
                if (lay == null) continue;
                foreach (var t in lay.Areas)
                    if (t != null && t.Loops != null && t.Loops.Count > 0 && Inside(t.Loops[0], w)) return i;
            }
            return -1;
        }

        private static bool Inside(IList<LayPt> poly, LayPt p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>Draw the stage afresh.</summary>
        private void Draw()
        {
            if (Stage == null) return;
            Stage.Children.Clear();
            if (_outer == null || _outer.Count < 3)
            {
                if (StageHint != null) StageHint.Text = _refusal ?? "the area's boundary is not read";
                return;
            }
            if (!_fitted) Fit();
            Geometry area = Polys(_loops.Cast<IList<LayPt>>());
            Stage.Children.Add(new Path { Data = area, Fill = PArea });
            if (_dir == "follow") { DrawFollow(area); return; }
            bool mixed = DrawColours(area) || DrawPrints(area);
            if (_c != null && _as == "true" && _cuts && !mixed)
            {
                if (_c.CutTiles != null && _c.CutTiles.Count > 0)
                    Stage.Children.Add(new Path { Data = Polys(_c.CutTiles.Cast<IList<LayPt>>()), Fill = PCut, Stroke = PLine, StrokeThickness = 0.7, Clip = area });
                if (_c.SliverTiles != null && _c.SliverTiles.Count > 0)
                    Stage.Children.Add(new Path { Data = Polys(_c.SliverTiles.Cast<IList<LayPt>>()), Fill = PSl, Stroke = PLine, StrokeThickness = 0.7, Clip = area });
            }
            foreach (var h in _loops)
                if (!ReferenceEquals(h, _outer))
                    Stage.Children.Add(new Path { Data = Polys(new[] { (IList<LayPt>)h }), Stroke = B("#6FAE72"), StrokeThickness = 1 });
            Stage.Children.Add(new Path { Data = Polys(new[] { (IList<LayPt>)_outer }), Stroke = PEdge, StrokeThickness = 1.4 });
            if (_as == "true")
            {
                Point m = S(MarkPoint());
                var mark = new Ellipse { Width = 10, Height = 10, Stroke = PPt, StrokeThickness = 2, Fill = PArea };
                Canvas.SetLeft(mark, m.X - 5); Canvas.SetTop(mark, m.Y - 5);
                Stage.Children.Add(mark);
                if (_dir == "hand")
                {
                    Point hp = Handle();
                    Stage.Children.Add(new Line { X1 = m.X, Y1 = m.Y, X2 = hp.X, Y2 = hp.Y, Stroke = PPick, StrokeThickness = 1.5 });
                    var knob = new Ellipse { Width = 12, Height = 12, Fill = PPick };
                    Canvas.SetLeft(knob, hp.X - 6); Canvas.SetTop(knob, hp.Y - 6);
                    Stage.Children.Add(knob);
                }
            }
            if (StageHint != null)
                StageHint.Text = (_as == "true" ? (_dir == "hand" ? "drag the blue knob to turn · " : "") + "drag the mark to move the start · " : "")
                                 + "wheel to zoom · drag to pan";
        }

        /// <summary>A quiet line under a row, amber when it warns.</summary>
        private TextBlock Hint(string text, bool amber)
        {
            return new TextBlock { Text = text ?? "", FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4),
                Foreground = amber ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnInk3") };
        }

        /// <summary>A row of choices, one lit.</summary>
        private UIElement Seg3(string[] labels, int selected, Action<int> pick)
        {
            return Hn.Seg(this, labels, selected, pick);
        }

        /// <summary>A number with − and + beside it, stepping by <paramref name="step"/>; a typed number is taken on Enter.</summary>
        private UIElement Stepper(double value, double step, string unit, Action<double> set)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var box = Hn.Box(this, value.ToString("0.##", CultureInfo.InvariantCulture), null);
            box.Width = 60;
            Action<double> put = v => { if (set != null) set(v); };
            var minus = Hn.BtnSmall(this, "−", () => put(value - step));
            var plus = Hn.BtnSmall(this, "+", () => put(value + step));
            box.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Enter) return;
                double v;
                if (double.TryParse((box.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) put(v);
                else box.Text = value.ToString("0.##", CultureInfo.InvariantCulture);
            };
            row.Children.Add(minus);
            row.Children.Add(box);
            row.Children.Add(plus);
            row.Children.Add(new TextBlock { Text = unit ?? "", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Foreground = Hn.Br(this, "HnInk3") });
            return row;
        }

        /// <summary>A size in mm, stepped by half a millimetre.</summary>
        private UIElement SizeStepper(double mm, Action<double> set)
        {
            return Stepper(mm, 0.5, "mm", set);
        }
    }
}
