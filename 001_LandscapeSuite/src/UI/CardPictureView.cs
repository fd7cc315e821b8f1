/*
 * Paints a card's picture on screen, or into a still bitmap through the same painting code. Light
 * stores the keys to light and repaints, and OnRender draws the background and then paints the
 * picture. Paint scales everything once, walks the parts in order and dims the unlit ones whenever
 * any key lights the picture. Shape draws each shape with its own brushes, pen, opacity and
 * circular clip. Every push onto the drawing context is popped in a finally block, so the
 * context's stack stays balanced even when drawing throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteElements;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Paints a card's picture (<see cref="CardPic"/>) at a scale: its parts' shapes in
    /// order; with keys lit, the parts they light show their outlines and dimensions in
    /// the lit ink while the others dim.
    /// </summary>
    internal sealed class CardPictureView : FrameworkElement
    {
        private readonly CardPic _pic;
        private readonly double _k;
        /// <summary>
        /// Null, or keys with no empty entries; each render reads it.
        /// </summary>
        private List<string> _lit;
        private Brush _background;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public CardPictureView(CardPic pic, double width, double height, double scale)
        {
            _pic = pic;
            // A zero or negative scale falls back to 1, so the picture is drawn in its own units
            // rather than vanishing.
            _k = scale > 0 ? scale : 1;
            Width = width;
            Height = height;
            ClipToBounds = true;
            SnapsToDevicePixels = true;
        }

        public Brush Background
        {
            get { return _background; }
            // The background is drawn in OnRender, so a new one needs a repaint.
            set { _background = value; InvalidateVisual(); }
        }

        /// <summary>Light the parts these keys name; null puts the picture back unlit.</summary>
        public void Light(IEnumerable<string> keys)
        {
            // An empty list, after filtering, paints unlit just like null, because Paint needs at
            // least one key.
            _lit = keys == null ? null : keys.Where(k => !string.IsNullOrEmpty(k)).ToList();
            InvalidateVisual();
        }

        /// <summary>The picture as a still image, fitted into width × height.</summary>
        public static ImageSource Still(CardPic pic, double width, double height)
        {
            // The negated tests also turn away NaN sizes.
            if (pic == null || !(width > 0) || !(height > 0)) return null;
            // The smaller of the two ratios fits the whole picture, leaving spare room in the
            // other direction.
            double k = Math.Min(width / CardPic.Width, height / CardPic.Height);
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen()) Paint(dc, pic, k, null);
            // The bitmap is rounded up to whole pixels, so a width of 100.4 gives 101; at 96 dpi
            // one unit is one pixel.
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(width), (int)Math.Ceiling(height), 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            bmp.Freeze();
            return bmp;
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_background != null) dc.DrawRectangle(_background, null, new Rect(0, 0, ActualWidth, ActualHeight));
            if (_pic == null) return;
            try { Paint(dc, _pic, _k, _lit); }
            catch (Exception ex) { Fault.Note("CardPictureView.OnRender", ex); }
        }

        private static void Paint(DrawingContext dc, CardPic pic, double k, List<string> lit)
        {
            // Dimming and outlines apply only when some key lights this picture; otherwise it
            // paints as if unlit.
            bool any = lit != null && lit.Count > 0 && pic.Lights(lit);
            // The scale is applied once, so every shape's coordinates stay in picture units.
            dc.PushTransform(new ScaleTransform(k, k));
            try
            {
                foreach (PicPart part in pic.Parts)
                {
                    bool on = any && part.Lights(lit);
                    // Unlit parts draw at 45% opacity; the finally block pops it only when it was
                    // pushed.
                    if (any && !on) dc.PushOpacity(0.45);
                    try
                    {
                        foreach (PicShape s in part.Shapes)
                        {
                            // The outline shapes show only on a lit part.
                            if (s.Ol && !on) continue;
                            Shape(dc, s, on);
                        }
                    }
                    finally { if (any && !on) dc.Pop(); }
                }
            }
            finally { dc.Pop(); }
        }

        private static Brush Br(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            // A colour that does not parse gives null, which draws no fill or no stroke.
            try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
            catch { return null; }
        }

        private static void Shape(DrawingContext dc, PicShape s, bool lit)
        {
            // Dimension shapes take the lit ink only on a lit part.
            string strokeHex = s.Dm && lit ? PicKit.Lit : s.Stroke;
            Brush fill = Br(s.Fill);
            Brush stroke = Br(strokeHex);
            Pen pen = null;
            if (stroke != null && s.Sw > 0)
            {
                pen = new Pen(stroke, s.Sw);
                if (s.Dash != null && s.Dash.Length > 0)
                    pen.DashStyle = new DashStyle(s.Dash.Select(d => d / s.Sw), 0);
                pen.Freeze();
            }
            bool op = s.Opacity < 1;
            if (op) dc.PushOpacity(Math.Max(0, s.Opacity));
            bool clip = s.Clip != null && s.Clip.Length >= 3;
            // The clip's three numbers are a circle's centre x and y and its radius.
            if (clip) dc.PushClip(new EllipseGeometry(new Point(s.Clip[0], s.Clip[1]), s.Clip[2], s.Clip[2]));
            try
            {
                switch (s.Kind)
                {
                    case PicKind.Rect:
                        dc.DrawRectangle(fill, pen, new Rect(s.X, s.Y, Math.Max(0, s.W), Math.Max(0, s.H)));
                        break;
                    case PicKind.Line:
                        if (pen != null) dc.DrawLine(pen, new Point(s.X, s.Y), new Point(s.X2, s.Y2));
                        break;
                    case PicKind.Ellipse:
                        // W and H are used here as the ellipse's radii about the point X, Y.
                        dc.DrawEllipse(fill, pen, new Point(s.X, s.Y), s.W, s.H);
                        break;
                    case PicKind.Path:
                        if (s.Pts == null || s.Pts.Count == 0) break;
                        var g = new StreamGeometry();
                        using (var ctx = g.Open())
                        {
                            // The figure is filled only when there is a fill brush; each following
                            // point adds a stroked straight segment.
                            ctx.BeginFigure(new Point(s.Pts[0][0], s.Pts[0][1]), fill != null, s.Closed);
                            for (int i = 1; i < s.Pts.Count; i++) ctx.LineTo(new Point(s.Pts[i][0], s.Pts[i][1]), true, false);
                        }
                        g.Freeze();
                        dc.DrawGeometry(fill, pen, g);
                        break;
                    case PicKind.Text:
                        if (string.IsNullOrEmpty(s.Text)) break;
                        double size = s.Cls == "sm" ? 9.5 : s.Cls == "dt" ? 10 : 11;
                        // A shape's own fill wins; otherwise lit text takes the lit ink, dimension
                        // or "dt" text the dim ink, and the rest the plain text ink.
                        string ink = s.Fill ?? (lit ? PicKit.LitT : s.Dm || s.Cls == "dt" ? PicKit.Dim : PicKit.Txt);
                        var ft = new FormattedText(s.Text, Inv, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size,
                                                   Br(ink) ?? Brushes.Gray, 1.0);
                        // With X at 100 and text 40 wide, "end" starts the text at 60 and "middle"
                        // starts it at 80.
                        double x = s.Anchor == "end" ? s.X - ft.Width : s.Anchor == "middle" ? s.X - ft.Width / 2 : s.X;
                        // Y is the text's baseline, as the pictures place it.
                        dc.DrawText(ft, new Point(x, s.Y - ft.Baseline));
                        break;
                }
            }
            finally
            {
                // The clip was pushed after the opacity, so it is popped first.
                if (clip) dc.Pop();
                if (op) dc.Pop();
            }
        }
    }
}
