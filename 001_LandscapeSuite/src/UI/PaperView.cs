using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// A sheet as it prints: the paper, a <see cref="PaperPicture"/>'s ready-to-draw items (in
    /// the view's own pixels, the look point at the centre), the problems' marks placed from
    /// their paper mm, and a bar along the foot saying what is shown.
    /// </summary>
    internal sealed class PaperView : FrameworkElement
    {
        public const double BarH = 18;

        private PaperPicture _pic;
        private List<PaperMark> _marks = new List<PaperMark>();
        private LayPt _look = new LayPt(0, 0);
        private int _picked = -1;
        private string _bar = "";

        /// <summary>Whether the foot bar is drawn.</summary>
        public bool ShowBar = true;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public PaperView() { ClipToBounds = true; SnapsToDevicePixels = true; }

        /// <summary>Show the picture, its marks (paper mm, seen from <paramref name="look"/>),
        /// the mark at <paramref name="picked"/> ringed, and the bar's words.</summary>
        public void Show(PaperPicture pic, List<PaperMark> marks, LayPt look, int picked, string bar)
        {
            _pic = pic;
            _marks = marks ?? new List<PaperMark>();
            _look = look;
            _picked = picked;
            _bar = bar ?? "";
            InvalidateVisual();
        }

        static Brush Rgb(int rgb)
        {
            var b = new SolidColorBrush(Color.FromRgb((byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF)));
            b.Freeze();
            return b;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Before layout, ActualWidth is 0, so an explicit Width stands in. An unset Width is
            // NaN and counts as 0.
            double w = ActualWidth > 0 ? ActualWidth : (double.IsNaN(Width) ? 0 : Width);
            double h = ActualHeight > 0 ? ActualHeight : (double.IsNaN(Height) ? 0 : Height);
            // Written as !(w > 1) so that a NaN size also stops here, as well as any size of a
            // pixel or less.
            if (!(w > 1) || !(h > 1)) return;
            // The sheet is painted white before the picture check, so a view with no picture still
            // shows blank paper.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            if (_pic == null) return;
            try
            {
                foreach (PaperItem it in _pic.Items) Item(dc, it);
                Marks(dc, w, h);
                if (ShowBar)
                {
                    // With bar "Bed 3" and a capped picture, this reads "Bed 3 · more than the
                    // picture holds: zoom in". An empty bar gives the warning alone, with no
                    // leading separator.
                    string words = _bar + (_pic.Capped ? (_bar.Length > 0 ? " · " : "") + "more than the picture holds: zoom in" : "");
                    // The bar covers the bottom BarH pixels over whatever the items drew there.
                    dc.DrawRectangle(Rgb(0x1F1F1F), null, new Rect(0, h - BarH, w, BarH));
                    if (words.Length > 0)
                        dc.DrawText(new FormattedText(words, Inv, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10.5,
                                                      Rgb(0xD0D0D0), 1.0), new Point(6, h - BarH + 2));
                }
            }
            catch (Exception ex) { Fault.Note("PaperView.OnRender", ex); }
        }

        static void Item(DrawingContext dc, PaperItem it)
        {
            switch (it.Kind)
            {
                case PaperItemKind.Line:
                case PaperItemKind.Fill:
                    if (it.Pts == null || it.Pts.Length < 2) return;
                    var g = new StreamGeometry();
                    bool fill = it.Kind == PaperItemKind.Fill;
                    using (var ctx = g.Open())
                    {
                        // A fill is always filled and closed. A line closes only when its item
                        // says Closed.
                        ctx.BeginFigure(new Point(it.Pts[0].X, it.Pts[0].Y), fill, it.Closed || fill);
                        for (int i = 1; i < it.Pts.Length; i++) ctx.LineTo(new Point(it.Pts[i].X, it.Pts[i].Y), true, false);
                    }
                    g.Freeze();
                    if (fill) dc.DrawGeometry(Rgb(it.Rgb), null, g);
                    else
                    {
                        // A width of zero or less draws at 1 px, and any width is floored at 0.3
                        // px so a hairline still shows.
                        var pen = new Pen(Rgb(it.Rgb), Math.Max(0.3, it.WidthPx > 0 ? it.WidthPx : 1));
                        pen.Freeze();
                        dc.DrawGeometry(null, pen, g);
                    }
                    return;
                case PaperItemKind.Text:
                    // The negated >= also drops a NaN height, not just letters too small to read.
                    if (string.IsNullOrEmpty(it.Text) || !(it.HeightPx >= PaperPaint.MinTextPx)) return;
                    var face = new Typeface(new FontFamily(string.IsNullOrEmpty(it.Font) ? "Segoe UI" : it.Font), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
                    // HeightPx is the letters' height; the em is a little taller.
                    var ft = new FormattedText(it.Text, Inv, FlowDirection.LeftToRight, face, it.HeightPx / 0.716, Rgb(it.Rgb), 1.0);
                    double wf = it.WidthFactor > 0 ? it.WidthFactor : 1;
                    // HAlign 0 is left, 1 is centre and 2 is right. The shift is in stretched
                    // pixels, because the width factor widens the drawn text.
                    double dx = it.HAlign == 1 ? -ft.Width * wf / 2 : it.HAlign == 2 ? -ft.Width * wf : 0;
                    // VAlign 0 puts the baseline on the point, 1 puts the bottom there, 2 the
                    // middle and 3 the top.
                    double dy = it.VAlign == 1 ? -ft.Height : it.VAlign == 2 ? -ft.Height / 2 : it.VAlign == 3 ? 0 : -ft.Baseline;
                    // The pushes apply innermost first: the text is stretched, then turned about
                    // its anchor, then moved to At. The angle is negated because screen y runs
                    // downward.
                    dc.PushTransform(new TranslateTransform(it.At.X, it.At.Y));
                    dc.PushTransform(new RotateTransform(-it.TurnDeg));
                    dc.PushTransform(new ScaleTransform(wf, 1));
                    // The x shift is divided by wf because it is drawn inside the scale that
                    // multiplies it back.
                    dc.DrawText(ft, new Point(dx / wf, dy));
                    // One Pop for each of the three pushes above, so later items draw
                    // untransformed.
                    dc.Pop(); dc.Pop(); dc.Pop();
                    return;
            }
        }

        // A mark in paper mm lands where the picture put that paper point: the look at the centre.
        Point Px(LayPt mm, double w, double h)
        {
            // A picture with no positive scale is drawn at 1 px per mm rather than collapsing to a
            // point.
            double k = _pic.PxPerMm > 0 ? _pic.PxPerMm : 1;
            // Paper y runs up and screen y runs down, hence the flip. Example: look (100, 50), k =
            // 2, view 400×300; mm (110, 60) lands at (220, 130).
            return new Point((mm.X - _look.X) * k + w / 2, h / 2 - (mm.Y - _look.Y) * k);
        }

        void Marks(DrawingContext dc, double w, double h)
        {
            for (int i = 0; i < _marks.Count; i++)
            {
                var m = _marks[i];
                if (m == null) continue;
                Brush ink = m.Red ? Rgb(0xD9342B) : Rgb(0xE8A33A);
                // The picked mark gets a thicker pen as well as the extra ring.
                var pen = new Pen(ink, i == _picked ? 2.5 : 1.5);
                pen.Freeze();
                if (m.LoopsMm != null && m.LoopsMm.Count > 0)
                {
                    // Loops of fewer than three points cannot enclose anything and are skipped.
                    foreach (var loop in m.LoopsMm.Where(l => l != null && l.Length >= 3))
                    {
                        var g = new StreamGeometry();
                        using (var ctx = g.Open())
                        {
                            ctx.BeginFigure(Px(loop[0], w, h), false, true);
                            for (int j = 1; j < loop.Length; j++) ctx.LineTo(Px(loop[j], w, h), true, false);
                        }
                        g.Freeze();
                        dc.DrawGeometry(null, pen, g);
                    }
                }
                var at = Px(m.AtMm, w, h);
                dc.DrawEllipse(null, pen, at, 7, 7);
                if (i == _picked) dc.DrawEllipse(null, pen, at, 11, 11);
                // The number is the 1-based place in the list, so a null entry still uses up its
                // number.
                var num = new FormattedText((i + 1).ToString(Inv), Inv, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, ink, 1.0);
                dc.DrawText(num, new Point(at.X - num.Width / 2, at.Y - num.Height / 2));
            }
        }
    }
}
