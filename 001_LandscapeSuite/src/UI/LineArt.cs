/*
 * Reads the line styles kept in the Linetypes folder and draws them as small swatches, and draws
 * furniture shapes as preview pictures and palette cards. LineArt rereads every .lin file on each
 * call to All or Find: each line starting with "*" becomes one style, and the line right after it
 * supplies the dash values. MadeShapeView turns a shape's geometry into WPF shapes on a Canvas,
 * with y flipped so that model up is screen up. Picture chooses what to show: a symbol image
 * first, then the made block's geometry, then the size's own generated shape. CardTile puts that
 * picture above two text lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // The named styles of the Linetypes folder, read from its .lin files line by line, so a style's name is the line's,
    // never its file's (one .lin file may hold many styles), and the pieces of a style drawn as a small swatch.
    internal static class LineArt
    {
        /// <summary>
        /// One style as read from a .lin file: its name, its cleaned description, and the pattern
        /// values from the A line that follows it.
        /// </summary>
        public class Pat
        {
            /// <summary>
            /// File holds only the file name, not its folder; HasText is set as soon as one
            /// bracketed piece is met.
            /// </summary>
            public string Name; public string Desc; public bool HasText; public string File;   // the DESCRIPTION is the style's label
            public string Label { get { return string.IsNullOrEmpty(Desc) ? Name : Desc; } }   // where it has none, the name does
            /// <summary>
            /// A positive dash is drawn as a bar, zero as a dot and a negative value as a gap;
            /// Texts holds the letters between the first pair of quotes in a bracket, or "·" when
            /// there are none.
            /// </summary>
            public List<double> Dashes = new List<double>(); public List<string> Texts = new List<string>();
            /// <summary>
            /// Each entry is Dashes.Count at the moment the bracket was read, so a text belongs to
            /// the dash that follows it. For "0.5,-0.2,["GAS",X],-0.25", Dashes is [0.5,-0.2,-0.25]
            /// and TextAt is [2], so GAS is drawn inside the -0.25 gap.
            /// </summary>
            public List<int> TextAt = new List<int>();              // where, in the dash order, each TEXT piece falls
        }

        /// <summary>
        /// Read anew on each use, so All always scans the folder HatchImporter currently names.
        /// </summary>
        public static string Dir { get { return HatchImporter.LinetypesDir; } }

        // The styles, and why there are none: a missing folder and an unreadable one are two different troubles,
        // so the note says which.
        public static List<Pat> All(out string note) { note = null; var o = new List<Pat>();
            try
            {
                if (!Directory.Exists(Dir)) { note = "The Linetypes folder is missing — ⤓ Import style… creates it."; return o; }
                // Styles from every file go into one list in the order GetFiles returns, and
                // duplicates are kept. ParseFile catches its own errors, so a bad file drops only
                // its own styles, and this catch is reached only by folder errors. An empty folder
                // gives an empty list with no note.
                foreach (var f in Directory.GetFiles(Dir, "*.lin")) ParseFile(f, o);
            }
            catch (Exception ex) { Core.Fault.Note("LineArt.All — the style list is empty", ex); note = "Could not read the Linetypes folder — " + ex.Message; }
            return o; }
        /// <summary>
        /// For callers that do not show why the list is empty.
        /// </summary>
        public static List<Pat> All() { string n; return All(out n); }
        public static Pat Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Rereads the whole folder on each call. The first style whose name matches, ignoring
            // case, wins, so with the same name in two files the earlier file in GetFiles order
            // decides.
            try { foreach (var p in All()) if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p; }
            catch (Exception ex) { Core.Fault.Note("LineArt.Find(" + name + ")", ex); }
            return null;
        }
        private static void ParseFile(string path, List<Pat> into)
        {
            try
            {
                // The file name is stored on each style so the style can be traced back to its
                // file.
                string file = System.IO.Path.GetFileName(path); var lines = File.ReadAllLines(path);
                // Lines are trimmed before testing, so an indented "*" still begins a style.
                for (int i = 0; i < lines.Length; i++) { var t = lines[i].Trim();
                    if (t.StartsWith("*"))
                    { var p = new Pat { File = file };
                        // The "*" is always at index 0, so c > 0 whenever the line holds a comma;
                        // without one, the whole rest of the line is the name and the description
                        // is empty.
                        int c = t.IndexOf(',');
                        p.Name = (c > 0 ? t.Substring(1, c - 1) : t.Substring(1)).Trim();     // the line's name, never the file's — one .lin file holds many linetypes
                        p.Desc = c > 0 ? t.Substring(c + 1).Trim() : "";
                        // keep the description to its text: the field ends where a run of blanks begins
                        int sep = p.Desc.IndexOf("  ", StringComparison.Ordinal); if (sep > 0) p.Desc = p.Desc.Substring(0, sep).Trim();
                        // For example "Dashed __ __ __" has no double blank, but the regex matches
                        // " __ __ __" and leaves "Dashed".
                        var rep = Regex.Match(p.Desc, @"\s[.\s_\-]+$"); if (rep.Success) p.Desc = p.Desc.Substring(0, rep.Index).Trim();   // a trailing drawn pattern of dots, dashes or underscores is not part of the label
                        // Only the line directly below the name is read as the pattern. If it does
                        // not begin with "A,", the style keeps no dashes but is still offered.
                        if (i + 1 < lines.Length) { var di = lines[i + 1].Trim();
                            if (di.StartsWith("A,", StringComparison.OrdinalIgnoreCase))
                            foreach (var tok in SplitTop(di.Substring(2)))
                                { double v; if (tok.StartsWith("[")) { p.HasText = true; p.TextAt.Add(p.Dashes.Count); int q = tok.IndexOf('"'); int r = q < 0 ? -1 : tok.IndexOf('"', q + 1); p.Texts.Add(r > q + 1 ? tok.Substring(q + 1, r - q - 1) : "·"); } else if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) p.Dashes.Add(v); } }
                        // Added even with an empty pattern; Swatch then draws nothing for it.
                        into.Add(p); } } }
            catch (Exception ex) { Core.Fault.Note("LineArt.ParseFile(" + path + ") — its styles are not offered", ex); }
        }
        /// <summary>
        /// Splits at commas outside square brackets and trims each piece. "0.5,[\"A\",S=.1],-0.2"
        /// gives three pieces, the middle one whole. A stray "]" cannot push the depth below zero.
        /// </summary>
        public static List<string> SplitTop(string s) { var o = new List<string>(); if (string.IsNullOrEmpty(s)) return o;
            int depth = 0, from = 0;
            for (int i = 0; i < s.Length; i++) { char c = s[i]; if (c == '[') depth++; else if (c == ']') depth = Math.Max(0, depth - 1); else if (c == ',' && depth == 0) { o.Add(s.Substring(from, i - from).Trim()); from = i + 1; } }
            // A trailing comma adds no empty last piece, while two commas in a row do add one.
            if (from < s.Length) o.Add(s.Substring(from).Trim());
            return o; }

        // the pattern, drawn three times over: dash, dot, and TEXT where the source has the letters
        public static Canvas Swatch(Pat p, double width, double height)
        {
            // The canvas keeps the requested size even when nothing is drawn on it.
            var cv = new Canvas { Width = width, Height = height };
            if (p == null) return cv;
            try
            {   double total = p.Dashes.Sum(d => Math.Max(Math.Abs(d), 0.02)); if (total <= 0) total = 1;
                // Scales three repeats of the pattern into the width less 4 px at each side.
                // Dashes [0.5,-0.25] at width 200 give k = 192 / 2.25 ≈ 85.3, a 42.7 px bar and a
                // 21.3 px gap. The 1.5 px and 3 px minimums below can make the drawn run longer
                // than this.
                double k = (width - 8) / Math.Max(total * 3, 0.001);
                var brush = new SolidColorBrush(Color.FromRgb(211, 160, 63));
                // The font size steps with the swatch height: 15 from 100 px up, 9.5 from 30 px,
                // otherwise 8.5.
                double tf = height >= 100 ? 15 : (height >= 30 ? 9.5 : 8.5), cy = height / 2;
                double x = 4;
                for (int rep = 0; rep < 3; rep++)
                {   int d = -1;
                    // d restarts on each repeat, so TextAt indices match in all three repeats.
                    foreach (double dash in p.Dashes) { d++; double len = Math.Abs(dash) * k;
                        if (dash > 0) { var seg = new Rectangle { Width = Math.Max(len, 1.5), Height = 2, Fill = brush }; Canvas.SetLeft(seg, x); Canvas.SetTop(seg, cy - 1); cv.Children.Add(seg); x += Math.Max(len, 1.5); }
                        else if (dash == 0) { var dot = new Ellipse { Width = 3, Height = 3, Fill = brush }; Canvas.SetLeft(dot, x); Canvas.SetTop(dot, cy - 1.5); cv.Children.Add(dot); x += 3; }
                        else { int ti = p.TextAt.IndexOf(d); if (ti >= 0 && ti < p.Texts.Count) {
                                // Each letter is assumed to be 0.62 em wide. A 20 px gap with
                                // "GAS" gives 19 / 1.86 ≈ 10.2, which the size cap lowers to 9.5
                                // for a mid-size swatch; the size never goes below 4.
                                string letters = p.Texts[ti]; double tfit = Math.Min(tf, Math.Max(4, (len - 1) / Math.Max(letters.Length * 0.62, 0.62)));
                                var label = new TextBlock { Text = letters, FontSize = tfit, FontWeight = FontWeights.SemiBold, Foreground = brush };
                                // The text is centred in its gap when it fits, otherwise it starts
                                // at the gap's left edge.
                                double wd = letters.Length * tfit * 0.62; Canvas.SetLeft(label, x + Math.Max(0, (len - wd) / 2)); Canvas.SetTop(label, cy - tfit * 0.75); cv.Children.Add(label); }
                            // Every gap moves x by at least 1 px, whether or not it carries text.
                            x += Math.Max(len, 1); } } }
            }
            catch { }
            // If drawing throws, the pieces already added stay on the returned canvas.
            return cv;
        }
    }

    // Shapes, drawn: the outline in its proportion, the inner lines, the joints, the seat band, the origin's cross,
    // and optionally the width and depth dimensions in the given unit.
    internal static class MadeShapeView
    {
        // the geometry the size's own spec describes
        public static ShapeGeom GeomOf(Data.BlockSize s) { var sp = FurnitureShapes.ReadSpec(s); return sp == null ? null : FurnitureShapes.Geometry(sp); }
        /// <summary>
        /// Any failure, a missing made block or a block without geometry falls back to the size's
        /// own spec; the reason is not used.
        /// </summary>
        public static ShapeGeom MadeGeomOf(Data.BlockSize s)               // the BLOCK's geometry when its made block drew THIS size
        {
            try { string reason; var mb = FurnitureShapes.MadeFor(s, out reason); if (mb != null && mb.Geom != null) return mb.Geom; } catch (Exception ex) { Core.Fault.Note("MadeShapeView.MadeGeomOf — the made block", ex); }
            return GeomOf(s);
        }

        // The shape's preview picture: the size's symbol picture where it has one, otherwise the made block's geometry,
        // otherwise the size's own generated shape.
        public static UIElement Picture(FrameworkElement o, Data.BlockDef b, Data.BlockSize z, double w, double h, double k, double pad, double seatWidth, bool dims, string unit, bool project = true)
        {
            // look stays null when there is neither a block nor a size, or when the lookup throws.
            Core.Types.SizeLook look = null; if (b != null || z != null) try { look = Core.Types.SizePictures.For(b, z, false, project, true); } catch (Exception ex) { Core.Fault.Note("MadeShapeView.Picture — the size's look", ex); }
            // A symbol image is used only when the cache returns a source; otherwise drawing falls
            // through to geometry.
            if (look != null && look.IsSymbol && !string.IsNullOrEmpty(look.Png)) { var src = Core.ImageCache.Get(look.Png, 256); if (src != null)
                { var sv = new Canvas { Width = w, Height = h, Background = Hn.Br(o, "HnSunken"), ClipToBounds = true };
                    // The image is inset by pad / 2 at each side, and Uniform keeps its
                    // proportions.
                    var img = new Image { Source = src, Width = Math.Max(1, w - pad), Height = Math.Max(1, h - pad), Stretch = System.Windows.Media.Stretch.Uniform }; Canvas.SetLeft(img, pad / 2); Canvas.SetTop(img, pad / 2); sv.Children.Add(img); return sv; } }
            var g = look != null && look.Made != null && look.Made.Geom != null ? look.Made.Geom : GeomOf(z);
            return Draw(o, g, w, h, k, pad, seatWidth, dims, unit);
        }
        // A scale that fits every one of the shapes, so none is cut; 0 when there is nothing to fit.
        public static double FitScale(System.Collections.Generic.IEnumerable<ShapeGeom> gs, double w, double h, double pad)
        {   double k = double.MaxValue;
            // Each shape's fit is the tighter of width and height, and sizes below 1 count as 1.
            // With w 120, h 62 and pad 8, a 100×40 shape gives 1.12 and a 50×80 shape gives 0.675,
            // so 0.675 is returned.
            foreach (var g in gs ?? Enumerable.Empty<ShapeGeom>()) if (g != null && !g.Empty) k = Math.Min(k, Math.Min((w - pad) / Math.Max(g.W, 1), (h - pad) / Math.Max(g.H, 1)));
            // A result of 0 makes Draw fit each shape on its own.
            return k == double.MaxValue ? 0 : k;
        }
        public static Canvas Draw(FrameworkElement o, ShapeGeom g, double w, double h, double k, double pad,
            double seatWidth, bool dims, string unit)
        {
            var cv = new Canvas { Width = w, Height = h, Background = Hn.Br(o, "HnSunken"), ClipToBounds = true };
            // null and Empty get different messages, so a missing shape can be told apart from one
            // that cannot be drawn.
            if (g == null || g.Empty) { var msg = new System.Windows.Controls.TextBlock { Text = g == null ? "no shape yet" : "cannot be drawn", FontSize = 10, Foreground = Hn.Br(o, "HnInk3"), Width = w, TextAlignment = System.Windows.TextAlignment.Center }; Canvas.SetTop(msg, h / 2 - 7); cv.Children.Add(msg); return cv; }
            // Reserves 30 px for the dimension lines at the bottom and right.
            double m = dims ? 30 : 0;
            // Only a self-computed scale subtracts the dimension margin; a caller's k is used as
            // given.
            if (k <= 0) k = Math.Min((w - pad - m) / Math.Max(g.W, 1), (h - pad - m) / Math.Max(g.H, 1));
            // A canvas no larger than pad plus margin leaves only the background.
            if (k <= 0) return cv;
            // The model origin, not the outline's centre, sits at the canvas centre, moved 15 px
            // up and left when dimensions are shown.
            double cx = w / 2 - (dims ? m / 2 : 0), cy = h / 2 - (dims ? m / 2 : 0);
            // Screen y grows downward, so model y is negated.
            Func<double, double, Point> map = (x, y) => new Point(cx + x * k, cy - y * k);
            // outline FILLED (the solid part) with the holes cut out of it; the whole outline stroked on top
            var outG = new PathGeometry { FillRule = FillRule.EvenOdd };
            // With even-odd filling, each hole's figure cuts its area out of the filled outline.
            outG.Figures.Add(MadeShapeView.Figure(g.Outline, map, k)); foreach (var hl in g.Holes) outG.Figures.Add(MadeShapeView.Figure(hl, map, k));
            cv.Children.Add(new System.Windows.Shapes.Path { Data = outG, Fill = Hn.Br(o, "HnPanel"), Stroke = Hn.Br(o, "HnInk"), StrokeThickness = 1.0 });
            // the inner lines
            foreach (var l in g.Kids)
            { if (l == null || l.Pts.Count < 2) continue; var gl = new PathGeometry(); gl.Figures.Add(MadeShapeView.Figure(l, map, k)); cv.Children.Add(new System.Windows.Shapes.Path { Data = gl, Stroke = Hn.Br(o, "HnInk2"), StrokeThickness = 0.8 }); }
            // the joints, each a single line
            foreach (var jt in g.Joints)
            { var a = map(jt[0].X, jt[0].Y); var b = map(jt[1].X, jt[1].Y); cv.Children.Add(new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = Hn.Br(o, "HnInk2"), StrokeThickness = 0.7 }); }
            // Seat lines are stroked only; IsFilled is cleared even for closed loops, and the
            // stroke width comes from seatWidth.
            foreach (var l in g.Seat) { if (l.Pts.Count < 2) continue; var seg = new PathGeometry(); seg.Figures.Add(MadeShapeView.Figure(l, map, k)); seg.Figures[0].IsFilled = false;
                cv.Children.Add(new System.Windows.Shapes.Path { Data = seg, Stroke = Hn.Br(o, "HnAmber"), StrokeThickness = seatWidth, StrokeLineJoin = PenLineJoin.Round }); }
            // the ORIGIN's cross
            var origin = map(0, 0); double r = Math.Max(2.5, Math.Min(5, Math.Min(g.W, g.H) * k * 0.15));
            cv.Children.Add(new Line { X1 = origin.X - r, Y1 = origin.Y, X2 = origin.X + r, Y2 = origin.Y, Stroke = Hn.Br(o, "HnInk3"), StrokeThickness = 0.8 });
            cv.Children.Add(new Line { X1 = origin.X, Y1 = origin.Y - r, X2 = origin.X, Y2 = origin.Y + r, Stroke = Hn.Br(o, "HnInk3"), StrokeThickness = 0.8 });
            if (dims)
            {   FurnitureShapes.Bounds(g.Outline, out double minX, out double minY, out double maxX, out double maxY);
                // Because of the y flip, maxY maps to the top of the screen, so tl is the top-left
                // corner.
                var tl = map(minX, maxY); var br = map(maxX, minY);
                var dim = Hn.Br(o, "HnSelInk");
                // The width line runs 12 px below the drawing's lower edge, with 3 px ticks at
                // each end.
                double below = Math.Max(tl.Y, br.Y) + 12;
                cv.Children.Add(new Line { X1 = tl.X, Y1 = below, X2 = br.X, Y2 = below, Stroke = dim, StrokeThickness = 0.8 });
                cv.Children.Add(new Line { X1 = tl.X, Y1 = below - 3, X2 = tl.X, Y2 = below + 3, Stroke = dim, StrokeThickness = 0.8 });
                cv.Children.Add(new Line { X1 = br.X, Y1 = below - 3, X2 = br.X, Y2 = below + 3, Stroke = dim, StrokeThickness = 0.8 });
                var wt = new System.Windows.Controls.TextBlock { Text = FurnitureShapes.Show(g.W, unit), FontSize = 9, Foreground = dim };
                // The label starts 12 px left of the line's midpoint so that it sits about
                // centred.
                System.Windows.Controls.Canvas.SetLeft(wt, (tl.X + br.X) / 2 - 12); System.Windows.Controls.Canvas.SetTop(wt, below + 1); cv.Children.Add(wt);
                // the depth, on the right of the drawing
                double yT = Math.Min(tl.Y, br.Y), yB = Math.Max(tl.Y, br.Y);
                // 12 px to the right of the drawing's right edge.
                double left = Math.Max(tl.X, br.X) + 12;            // the right edge
                cv.Children.Add(new Line { X1 = left, Y1 = yT, X2 = left, Y2 = yB, Stroke = dim, StrokeThickness = 0.8 });
                cv.Children.Add(new Line { X1 = left - 3, Y1 = yT, X2 = left + 3, Y2 = yT, Stroke = dim, StrokeThickness = 0.8 });
                cv.Children.Add(new Line { X1 = left - 3, Y1 = yB, X2 = left + 3, Y2 = yB, Stroke = dim, StrokeThickness = 0.8 });
                var ht = new System.Windows.Controls.TextBlock { Text = FurnitureShapes.Show(g.H, unit), FontSize = 9, Foreground = dim };
                System.Windows.Controls.Canvas.SetLeft(ht, left + 4); System.Windows.Controls.Canvas.SetTop(ht, (yT + yB) / 2 - 7); cv.Children.Add(ht);
            }
            return cv;
        }

        // One picture card, as every palette page lays it out — the PICTURE, then the drawing's two names. Built once
        // here instead of once per page.
        public static Border CardTile(FrameworkElement o, Data.BlockSize z, double k, bool on, bool dim, string l1, string l2, string unit, Action click, Action open,
            Data.BlockDef b = null, bool project = true)
        {
            var cs = new StackPanel();
            var pic = new Border { Width = 120, Height = 62, BorderBrush = on ? Hn.Br(o, "HnSelEdge") : null, BorderThickness = new Thickness(on ? 1 : 0) };
            // The card picture is 120×62 with 8 px padding, a 1.8 px seat stroke and no
            // dimensions.
            pic.Child = MadeShapeView.Picture(o, b, z, 120, 62, k, 8, 1.8, false, unit, project);
            cs.Children.Add(pic);
            // A selected card uses fixed dark text colours instead of theme brushes.
            cs.Children.Add(new System.Windows.Controls.TextBlock { Text = l1 ?? "", FontSize = 10.5, Margin = new Thickness(0, 3, 0, 0), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Foreground = on ? new SolidColorBrush(Color.FromRgb(20, 38, 59)) : Hn.Br(o, "HnInk"), ToolTip = l1 });
            cs.Children.Add(new System.Windows.Controls.TextBlock { Text = l2 ?? "", FontSize = 9.5, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis, Foreground = on ? new SolidColorBrush(Color.FromRgb(46, 66, 88)) : Hn.Br(o, "HnInk3"), ToolTip = l2 });
            var card = new Border { Width = 130, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(4), Background = on ? Hn.Br(o, "HnSelDim") : Hn.Br(o, "HnSunken"),
                BorderBrush = on ? Hn.Br(o, "HnSelEdge") : Hn.Br(o, "HnEdge"), BorderThickness = new Thickness(on ? 2 : 1), Cursor = System.Windows.Input.Cursors.Hand, Child = cs, Opacity = dim ? 0.5 : 1 };
            // The first press of a double-click arrives with ClickCount 1, so click runs before
            // open. A double-click is always marked handled; a single click is marked handled only
            // when click is set, otherwise the event keeps bubbling.
            card.MouseLeftButtonDown += (s, e) => { if (e.ClickCount >= 2) { e.Handled = true; if (open != null) open(); } else if (click != null) { e.Handled = true; click(); } };
            return card;
        }

        /// <summary>
        /// The loop must hold at least one point, because its first point is read unguarded.
        /// </summary>
        public static PathFigure Figure(ShapeLoop l, Func<double, double, Point> map, double k)
        {
            // Open loops are not filled, so inner lines and seat lines draw as strokes only.
            var fig = new PathFigure { StartPoint = map(l.Pts[0].X, l.Pts[0].Y), IsClosed = l.Closed, IsFilled = l.Closed };
            int n = l.Pts.Count;
            // A closed loop also gets the edge from the last point back to the first, through the
            // modulo.
            for (int i = 0; i < (l.Closed ? n : n - 1); i++)
            {
                var a = l.Pts[i]; var b = l.Pts[(i + 1) % n];
                // ArcOf decides whether an edge is an arc. Its radius is scaled by k, a sweep
                // larger than π sets the large-arc flag, and the sweep's sign picks the direction.
                if (FurnitureShapes.ArcOf(a, b, out _, out _, out double rr, out _, out double sweep))
                    fig.Segments.Add(new ArcSegment(map(b.X, b.Y), new Size(rr * k, rr * k), 0, Math.Abs(sweep) > Math.PI, sweep > 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise, true));
                else fig.Segments.Add(new LineSegment(map(b.X, b.Y), true));
            }
            return fig;
        }
    }
}
