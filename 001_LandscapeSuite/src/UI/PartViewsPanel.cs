using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The part pictured, its three drawings side by side at one common scale, each with a bar scale under it. On the plan every
    /// corner carries a dot that says whether it is mitred or has one leg running to the end.
    /// </summary>
    internal static class PartViewsPanel
    {
        private static Brush Br(string hex)
        {
            // Freezing lets one brush be shared by every panel this static class builds. A frozen
            // brush can also be used from any thread.
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }
        private static readonly Brush Ink   = Br("#D6D6D6");
        private static readonly Brush Dim   = Br("#8A8A8A");
        private static readonly Brush Cut   = Br("#F2F2F2");
        private static readonly Brush Blue  = Br("#5FA8FF");
        private static readonly Brush Amber = Br("#E3A43A");
        private static readonly Brush Back  = Br("#1E1E1E");
        private static readonly Brush Edge  = Br("#3A3A3A");
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        public static UIElement Build(PartLayout lay, PartLevel level, double width, double height, Action<int> onCorner)
        {
            var root = new Grid { Width = width, Height = height, Background = Back };
            if (lay == null || lay.Geom == null || lay.Geom.Empty)
            {
                root.Children.Add(new TextBlock
                {
                    Text = lay == null ? "No size picked." : (string.IsNullOrEmpty(lay.Note) ? "Its shape draws nothing." : lay.Note),
                    Foreground = Dim, FontSize = 11, Margin = new Thickness(10),
                    TextWrapping = TextWrapping.Wrap,
                });
                return root;
            }

            PartView[] views = { PartView.Plan, PartView.Front, PartView.Section };
            var strokes = views.Select(v => PartViews.Draw(lay, v, level)).ToList();

            // One scale for all three, so nothing looks bigger because it is closer.
            var bounds = new List<double[]>();
            foreach (var sl in strokes)
            {
                if (!PartViews.Extents(sl, out double x0, out double y0, out double x1, out double y1))
                { x0 = y0 = 0; x1 = y1 = 1; }
                // Each entry is x0, y0, width, height. The width and height are floored at 1, so a
                // flat or empty view cannot make the scale divide by zero.
                bounds.Add(new[] { x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0) });
            }
            double padX = width - 20 - 28;           // room for the two dividers between
            double padY = height - 20 - 16 - 16;     // and above, for the view's caption
            double totalW = bounds.Sum(b => b[2]);
            double maxH = bounds.Max(b => b[3]);
            // Views sit side by side, so their widths add up but only the tallest height counts.
            // For example, widths 2000+1000+500 into 700 px give 0.2 px/mm, and a 1000 mm height
            // into 400 px gives 0.4 px/mm, so 0.2 is used.
            double k = Math.Min(padX / totalW, padY / maxH);
            // The negated test also catches NaN, which a zero or negative drawing area can
            // produce. In that case a tiny positive scale is used instead.
            if (!(k > 0)) k = 0.01;

            var canvas = new Canvas { Width = width, Height = height, ClipToBounds = true };
            double left = 10;
            for (int i = 0; i < 3; i++)
            {
                var bd = bounds[i];
                double w = bd[2] * k, top = 26;
                string name = views[i] == PartView.Plan ? "Plan"
                    : (views[i] == PartView.Front ? (lay.Path != null && !lay.Path.IsStraight ? "Front, Unrolled" : "Front") : "Section");

                var caption = new TextBlock { Text = name, Foreground = Dim, FontSize = 10.5 };
                Canvas.SetLeft(caption, left); Canvas.SetTop(caption, 8);
                canvas.Children.Add(caption);

                Func<double, double, Point> Q = (x, y) =>
                    new Point(left + (x - bd[0]) * k, top + (bd[1] + bd[3] - y) * k);   // plan y is away from us, so it goes up

                foreach (var s in strokes[i]) canvas.Children.Add(Draw(s, Q, k));

                // On the plan, each corner gets a dot: mitred, or one leg running on to the end; a click changes it.
                if (views[i] == PartView.Plan && lay.Path != null && lay.Cons != null && !lay.NoParts)
                {
                    foreach (var c in lay.Path.Corners)
                    {
                        // Only the position along the path is used here. The two ignored outputs
                        // are not needed to place the dot.
                        lay.Path.At(c.S, out double cx, out double cy, out _, out _);
                        var pt = Q(cx, cy);
                        // A corner listed in CornerRun has one leg running on (amber). Any other
                        // corner is mitred (blue).
                        bool onto = lay.Cons.CornerRun.Contains(c.Number);
                        var dot = new Ellipse
                        {
                            Width = 12, Height = 12,
                            Stroke = onto ? Amber : Blue, StrokeThickness = 1.5,
                            Fill = Brushes.Transparent,
                            ToolTip = "Corner " + c.Number + " · " + (onto ? "one leg runs to the end" : "mitred")
                                + (onCorner == null ? "" : " · a click changes it"),
                        };
                        // The dot is 12 px across, so shifting it by 6 centres it on the corner
                        // point.
                        Canvas.SetLeft(dot, pt.X - 6); Canvas.SetTop(dot, pt.Y - 6);
                        if (onCorner != null)
                        {
                            // The number is copied into a local so that each handler keeps its own
                            // corner.
                            int n = c.Number;
                            dot.Cursor = Cursors.Hand;
                            // Handled stops the click from also reaching the elements underneath.
                            dot.MouseLeftButtonDown += (_, e) => { e.Handled = true; onCorner(n); };
                        }
                        canvas.Children.Add(dot);
                    }
                }

                // The bar scale under this view, once, at a round size.
                double bar = NiceBar(bd[2] / 3.0);
                // The bar sits 6 px below the bottom of this view's drawing.
                double by = top + bd[3] * k + 6;
                var bl = new Line { X1 = left, X2 = left + bar * k, Y1 = by, Y2 = by, Stroke = Dim, StrokeThickness = 2 };
                canvas.Children.Add(bl);
                var bt = new TextBlock { Text = MadeUnits.Said(bar), Foreground = Dim, FontSize = 9.5 };
                Canvas.SetLeft(bt, left + bar * k + 4); Canvas.SetTop(bt, by - 7);
                canvas.Children.Add(bt);

                // The 14 px gap holds the divider, which is drawn 7 px back at its middle.
                left += w + 14;
                if (i < 2)
                {
                    var flop = new Line { X1 = left - 7, X2 = left - 7, Y1 = 10, Y2 = height - 10, Stroke = Edge, StrokeThickness = 1 };
                    canvas.Children.Add(flop);
                }
            }
            root.Children.Add(canvas);

            if (lay.NoParts)
                root.Children.Add(new TextBlock
                {
                    Text = "No parts yet: the outline with its heights",
                    Foreground = Amber, FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 6, 10, 0),
                });
            return root;
        }

        /// <summary>
        /// This rounds up to 1, 2 or 5 times a power of ten. For example, 730 gives 1000 and 140
        /// gives 200. Anything not positive, NaN included, gives 100.
        /// </summary>
        private static double NiceBar(double mm)
        {
            if (!(mm > 0)) return 100;
            double mag = Math.Pow(10, Math.Floor(Math.Log10(mm)));
            foreach (var d in new[] { 1, 2, 5, 10 }) if (d * mag >= mm) return d * mag;
            return 10 * mag;
        }

        private static System.Windows.Shapes.Shape Draw(PartStroke s, Func<double, double, Point> P, double k)
        {
            var pts = new List<ShapePt>(s.Pts);
            // The first node is appended again so a closed stroke is drawn all the way round. A
            // single point is left as it is.
            if (s.Closed && pts.Count > 1) pts.Add(pts[0]);          // close the run back to its first node
            var runPts = FurnitureShapes.SamplePath(pts);
            var l = new Polyline
            {
                Stroke = s.Access ? Blue : (s.ScreenOnly ? Dim : (s.Cut ? Cut : (s.Outline ? Dim : Ink))),
                StrokeThickness = s.Cut ? 1.4 : (s.Outline ? 0.8 : 1.0),
                StrokeLineJoin = PenLineJoin.Round,
            };
            if (s.Dashed) l.StrokeDashArray = new DoubleCollection { 4, 3 };
            foreach (var p in runPts) l.Points.Add(P(p.X, p.Y));
            if (s.Cut && s.Closed)  // a cut face is hatched
                l.Fill = new DrawingBrush
                {
                    TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 6, 6),
                    ViewportUnits = BrushMappingMode.Absolute,
                    Drawing = new GeometryDrawing(null, new Pen(Dim, 0.6), Geometry.Parse("M0,6 L6,0")),
                };
            return l;
        }
    }

    /// <summary>
    /// Reads an AutoCAD hatch pattern (.pat) and turns its line families into world-space line segments.
    /// </summary>
    internal static class PatHatch
    {
        internal class Family
        {
            public double Angle, X, Y, DX, DY; public double[] Dashes;
        }
        /// <summary>
        /// Names are matched ignoring case, both here and in the built-in and per-file maps.
        /// </summary>
        private static readonly Dictionary<string, List<Family>> _byName = new Dictionary<string, List<Family>>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, List<Family>> _builtIn;        // every family in every built-in .pat, read once until Forget
        private static readonly object _lock = new object();

        /// <summary>The built-in .pat files to read, in order. The default is AutoCAD's own <c>acadiso.pat</c> then <c>acad.pat</c>,
        /// found through the support path; a host may replace it.</summary>
        internal static Func<IList<string>> BuiltInFiles = DefaultBuiltInFiles;

        /// <summary>Folders searched after the built-in files for a pattern they do not hold: the imported hatches, then the
        /// program's own patterns. Each pattern there lives in its own file named after it.</summary>
        internal static Func<IList<string>> PatternDirs = DefaultPatternDirs;

        private static IList<string> DefaultBuiltInFiles()
        {
            var got = new List<string>();
            foreach (string f in new[] { "acadiso.pat", "acad.pat" })
            {
                try
                {
                    string path = FindOnSupportPath(f);
                    // A file that cannot be found, or a host without AutoCAD, just leaves that
                    // file out.
                    if (!string.IsNullOrEmpty(path) && File.Exists(path)) got.Add(path);
                }
                catch { }
            }
            return got;
        }
        // JIT in its own method, so a host without AutoCAD stops here and never loads the AutoCAD type this line names.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string FindOnSupportPath(string file)
        {
            var db = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
            return Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.FindFile(file, db, Autodesk.AutoCAD.DatabaseServices.FindFileHint.Default);
        }
        private static IList<string> DefaultPatternDirs()
        {
            var got = new List<string>();
            // Each folder is read on its own, so one that throws does not hide the other.
            try { got.Add(LandscapeSuite.Core.HatchImporter.HatchesDir); } catch { }
            try { got.Add(LandscapeSuite.Data.Db.PatternsDir); } catch { }
            return got;
        }

        /// <summary>How many .pat files this process has read.</summary>
        internal static int FilesRead { get { return _filesRead; } }
        private static int _filesRead;

        /// <summary>The families of a named pattern, or null when we do not have that pattern. The built-in files are searched
        /// first, then a file of that name in each of the pattern folders. Every answer, a missing pattern too, is remembered, so a
        /// name is looked up only once until <see cref="Forget"/>.</summary>
        internal static List<Family> FamiliesOf(string pattern)
        {
            string name = (pattern ?? "").Trim();
            if (name.Length == 0) return null;
            lock (_lock)
            {
                List<Family> hit;
                // The cache holds null for missing names too, so TryGetValue alone decides whether
                // the name was asked before.
                if (_byName.TryGetValue(name, out hit)) return hit;          // a pattern not known is asked once, not once per hatch

                // The built-in files are read once, on the first ask, while the lock is held. They
                // stay cached until Forget.
                if (_builtIn == null)
                {
                    var all = new Dictionary<string, List<Family>>(StringComparer.OrdinalIgnoreCase);
                    IList<string> builtIn = null;
                    try { builtIn = BuiltInFiles == null ? null : BuiltInFiles(); } catch { builtIn = null; }
                    foreach (string path in builtIn ?? new string[0]) ReadFileInto(all, path);
                    _builtIn = all;
                }

                if (!_builtIn.TryGetValue(name, out hit)) hit = null;
                // The folder search runs only for names that are valid file names. A name with a
                // separator or other bad character cannot reach outside the folders.
                if (hit == null && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0)
                {
                    IList<string> dirs = null;
                    try { dirs = PatternDirs == null ? null : PatternDirs(); } catch { dirs = null; }
                    foreach (string dir in dirs ?? new string[0])
                    {
                        if (string.IsNullOrEmpty(dir)) continue;
                        string path;
                        try { path = System.IO.Path.Combine(dir, name + ".pat"); if (!File.Exists(path)) continue; }
                        catch { continue; }
                        var onDisk = new Dictionary<string, List<Family>>(StringComparer.OrdinalIgnoreCase);
                        ReadFileInto(onDisk, path);
                        // A file counts only if it defines a pattern of the same name. The search
                        // continues with the next folder otherwise.
                        if (onDisk.TryGetValue(name, out hit) && hit != null) break;
                        hit = null;
                    }
                }
                _byName[name] = hit;                                          // null is remembered too
                return hit;
            }
        }

        private static void ReadFileInto(Dictionary<string, List<Family>> map, string file)
        {
            List<string> lines;
            try { lines = new List<string>(File.ReadAllLines(file)); }
            catch { return; }
            // The count goes up only for files that were actually read, not for ones that failed
            // to open.
            System.Threading.Interlocked.Increment(ref _filesRead);
            ReadInto(map, lines);
        }

        /// <summary>Reads .pat lines into a map, keeping every family under its pattern name. A name already in the map keeps its
        /// first definition.</summary>
        internal static void ReadInto(Dictionary<string, List<Family>> map, IEnumerable<string> lines)
        {
            string current = null;
            foreach (string raw0 in lines ?? new string[0])
            {
                string raw = (raw0 ?? "").Trim();
                if (raw.Length == 0 || raw[0] == ';') continue;
                if (raw[0] == '*')
                {
                    // The header is "*NAME, description". Only the text before the first comma is
                    // the name.
                    string head = raw.Substring(1);
                    int c = head.IndexOf(',');
                    current = (c >= 0 ? head.Substring(0, c) : head).Trim();
                    // Lines under a skipped header fall through to the next check and are dropped,
                    // because current is null.
                    if (current.Length == 0 || map.ContainsKey(current)) { current = null; continue; }   // a repeat, and the first one is the real one
                    map[current] = new List<Family>();
                    continue;
                }
                // Family lines that come before any header are ignored.
                if (current == null) continue;
                Family f = ParseFamily(raw);
                if (f != null) map[current].Add(f);
            }
        }

        private static Family ParseFamily(string s)
        {
            // A family line is "angle, x, y, dx, dy" followed by optional dash lengths. Fewer than
            // five fields means the line is not a family.
            string[] t = s.Split(',');
            if (t.Length < 5) return null;
            if (!Dbl(t[0], out double angle) || !Dbl(t[1], out double x) || !Dbl(t[2], out double y) ||
                !Dbl(t[3], out double dx) || !Dbl(t[4], out double dy)) return null;
            double[] dashes = null;
            if (t.Length > 5)
            {
                var d = new List<double>();
                // Dash entries that do not parse are dropped without a message. They do not make
                // the whole family invalid.
                for (int i = 5; i < t.Length; i++) if (Dbl(t[i], out double v)) d.Add(v);
                if (d.Count > 0) dashes = d.ToArray();
            }
            return new Family { Angle = angle, X = x, Y = y, DX = dx, DY = dy, Dashes = dashes };
        }
        private static bool Dbl(string s, out double v)
        { return double.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v); }

        /// <summary>
        /// The base pattern period, in the pattern's own units: the smallest non-zero row spacing (DY) of any family.
        /// 0 when the pattern is unknown or has no row spacing.
        /// </summary>
        internal static double PeriodOf(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return 0;
            List<Family> fams;
            try { fams = FamiliesOf(pattern); } catch { return 0; }
            if (fams == null || fams.Count == 0) return 0;
            double best = 0;
            foreach (var f in fams)
            {
                // Families with no row spacing, such as dots on one line, do not count toward the
                // period.
                double a = Math.Abs(f.DY); if (a <= 1e-6) continue;
                if (best == 0 || a < best) best = a;
            }
            return best;
        }

        /// <summary>
        /// Decode a pattern into its motif description: its period, its repeat and whether it has a shaped motif.
        /// Null when the pattern is unknown or has no families.
        /// </summary>
        internal static LandscapeSuite.Core.HatchPaper.Shape ShapeOf(string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern)) return null;
            List<Family> fams;
            try { fams = FamiliesOf(pattern); } catch { return null; }
            if (fams == null || fams.Count == 0) return null;

            double period = PeriodOf(pattern);
            double repeat = 0; bool wiggle = fams.Count >= 3;
            foreach (var f in fams)
            {
                repeat = Math.Max(repeat, Math.Abs(f.DY));
                if (f.Dashes != null && f.Dashes.Length > 0)
                {
                    double len = 0;
                    foreach (double d in f.Dashes) len += Math.Abs(d);
                    // A dash run adds to the repeat only when it holds at least one positive dash.
                    // A run made only of gaps and dots leaves it unchanged.
                    if (!f.Dashes.All(d => Math.Abs(d) < 1e-9 || d < 0)) repeat = Math.Max(repeat, len);
                    if (f.Dashes.Length >= 4) wiggle = true;    // a scalloped block has its own dash rhythm
                }
            }
            // When there are no rows and no dash length, the repeat falls back to the period.
            if (!(repeat > 1e-12)) repeat = period;
            // With more than one family, a dash run much longer than its row spacing also counts as a motif.
            foreach (var f in fams)
                if (f.Dashes != null && f.Dashes.Length >= 2 && Math.Abs(f.DY) > 1e-12)
                {
                    double len = 0; foreach (double d in f.Dashes) len += Math.Abs(d);
                    // For example, dashes totalling 30 over a row spacing of 10 are more than 1.5
                    // times the spacing, so with two or more families the pattern is marked as a
                    // motif.
                    if (fams.Count >= 2 && len > 1.5 * Math.Abs(f.DY)) wiggle = true;
                }
            // A pattern without a motif repeats at its period, unless the period is zero.
            if (!wiggle) repeat = period > 0 ? period : repeat;
            return new LandscapeSuite.Core.HatchPaper.Shape { Period = period, Repeat = repeat, Motif = wiggle };
        }

        /// <summary>
        /// One drawable render item: a line-list geometry in screen space, plus an optional per-item dash array.
        /// Style and color are NOT baked here — the caller applies them.
        /// </summary>
        internal class Drawn { public System.Windows.Media.Geometry Geometry; public System.Windows.Media.DoubleCollection Dashes; }

        /// <summary>
        /// Build a drawable PAT render of the area: one item per family, its lines in SCREEN space with its own dash array.
        /// The caller applies style and color and clips the geometry to the area.
        ///
        /// Returns null when there is nothing to draw (no pattern, an unknown pattern or a degenerate area).
        /// </summary>
        internal static System.Collections.Generic.List<Drawn> Build(string pattern, double scale, double extraAngleDeg, double w, double h, double mmPerPx)
        {
            if (string.IsNullOrWhiteSpace(pattern) || w <= 1 || h <= 1) return null;
            System.Collections.Generic.List<Family> fams;
            try { fams = FamiliesOf(pattern); } catch { return null; }
            if (fams == null || fams.Count == 0) return null;

            if (scale <= 0) scale = 1;
            if (mmPerPx <= 0) mmPerPx = 1;
            // For example, scale 2 at 0.5 mm/px gives u = 4, so one pattern unit is 4 px.
            double u = scale / mmPerPx;                       // drawing units -> screen px

            var items = new System.Collections.Generic.List<Drawn>();
            foreach (var f in fams)
            {
                double ang = (f.Angle + extraAngleDeg) * Math.PI / 180.0;
                double cA = Math.Cos(ang), sA = Math.Sin(ang);
                double spacing = Math.Abs(f.DY) * u;
                // Rows closer than 0.8 px are spread to 0.8 px, so very fine patterns stay
                // bounded.
                if (spacing < 0.8) spacing = 0.8;
                double proj = Math.Abs(w * sA) + Math.Abs(h * cA);          // span needed along the stack direction (-sin, cos)
                // This is enough rows to cover the area's projection, plus one spare at each end.
                int count = (int)Math.Ceiling(proj / spacing) + 2;
                // The row count is capped at 600. The spacing is widened to match, so the area
                // stays covered, only less densely.
                if (count > 600) { spacing = proj / 600.0; count = 602; }
                var g = new System.Windows.Media.GeometryGroup();
                // Each line reaches past the area's projection along the line by two spacings.
                // This leaves no short ends inside the area after clipping.
                double reach = (Math.Abs(w * cA) + Math.Abs(h * sA)) / 2.0 + spacing * 2 + Math.Abs(f.DX * u) * (count / 2);   // half-length of each line, clipped visually to the area
                // The lines are stacked about the middle of the area, shifted by the family's base point.
                double offx = w / 2.0 + f.X * u, offy = h / 2.0 + f.Y * u;
                double dxs = f.DX * u;
                for (int k = -count / 2; k <= count / 2; k++)
                {
                    double px = -sA * (k * spacing) + cA * (k * dxs);
                    double py =  cA * (k * spacing) + sA * (k * dxs);
                    double cx = offx + px, cy = offy + py;
                    g.Children.Add(new System.Windows.Media.LineGeometry(
                        new System.Windows.Point(cx - cA * reach, cy - sA * reach),
                        new System.Windows.Point(cx + cA * reach, cy + sA * reach)));
                }
                System.Windows.Media.DoubleCollection dc = null;
                // Dashes become screen pixels, at least 0.05 px. An odd count is padded with the
                // first value, so the array stays in on/off pairs.
                if (f.Dashes != null && f.Dashes.Length > 0) { var dd = new System.Windows.Media.DoubleCollection(); foreach (double d in f.Dashes) { double seg = Math.Abs(d) * u; if (seg < 0.05) seg = 0.05; dd.Add(seg); } if (dd.Count % 2 == 1) dd.Add(dd[0]); dc = dd; }
                items.Add(new Drawn { Geometry = g, Dashes = dc });
            }
            return items;
        }

        /// <summary>Drops every cached pattern, so the next ask reads the files again.</summary>
        internal static void Forget()
        {
            // The next FamiliesOf rereads the built-in files and the folders.
            lock (_lock) { _builtIn = null; _byName.Clear(); }
        }

        /// <summary>The pattern's families as the lay rule takes them, base point included; an empty list when the pattern
        /// is unknown.</summary>
        internal static System.Collections.Generic.List<LandscapeSuite.Core.Lay.PatFamily> LayFamilies(string pattern)
        {
            var got = new System.Collections.Generic.List<LandscapeSuite.Core.Lay.PatFamily>();
            if (string.IsNullOrWhiteSpace(pattern)) return got;
            System.Collections.Generic.List<Family> fams;
            try { fams = FamiliesOf(pattern); if (fams == null) return got; }
            catch { return got; }
            foreach (var f in fams)
                got.Add(new LandscapeSuite.Core.Lay.PatFamily(f.Angle, f.X, f.Y, f.DX, f.DY, f.Dashes ?? new double[0]));
            return got;
        }

        /// <summary>The pattern's lines in DOCUMENT coordinates, anchored at a document origin (the hatch origin) and clipped
        /// to a <paramref name="w"/> by <paramref name="h"/> area. Returns segment endpoints as <c>[x1,y1,x2,y2]</c>; a zero-length
        /// dash comes back as a dot. <c>capped</c> tells the caller that the row count or the segment count reached the cap and
        /// the walk stopped early.</summary>
        internal static System.Collections.Generic.List<double[]> Segments(string pattern, double scale, double angleDeg,
                                                                           double w, double h, int cap, double ox, double oy, out bool capped)
        {
            capped = false;
            if (string.IsNullOrWhiteSpace(pattern) || w <= 0 || h <= 0) return null;
            System.Collections.Generic.List<Family> fams;
            try { fams = FamiliesOf(pattern); } catch { return null; }
            if (fams == null) return null;
            if (scale <= 0) scale = 1;
            // A cap of zero or less means 4000.
            if (cap <= 0) cap = 4000;
            var segs = new System.Collections.Generic.List<double[]>();
            // area corners, pattern-relative (the pattern is infinite; the area is a box)
            double[][] corn = { new double[]{0, 0}, new double[]{w, 0}, new double[]{w, h}, new double[]{0, h} };
            foreach (var f in fams)
            {
                double ang = (f.Angle + angleDeg) * Math.PI / 180.0;
                double cA = Math.Cos(ang), sA = Math.Sin(ang);
                // rows stack along (-sin, cos), the same stacking direction as Build
                double px0 = -sA, py0 = cA, spacing = f.DY * scale, step = f.DX * scale;
                if (Math.Abs(spacing) < 1e-9) continue;
                // pattern origin (scaled, rotated)
                double qx = ox + (f.X * Math.Cos(angleDeg * Math.PI / 180.0) - f.Y * Math.Sin(angleDeg * Math.PI / 180.0)) * scale;
                double qy = oy + (f.X * Math.Sin(angleDeg * Math.PI / 180.0) + f.Y * Math.Cos(angleDeg * Math.PI / 180.0)) * scale;
                // row index range covering the area
                double mn = double.MaxValue, mx = double.MinValue;
                for (int c = 0; c < 4; c++)
                {
                    double t = (corn[c][0] - qx) * px0 + (corn[c][1] - qy) * py0; // project on row-normal
                    if (t < mn) mn = t; if (t > mx) mx = t;
                }
                double absSp = Math.Abs(spacing);
                // The row range covers the projection of the four corners, with one spare row on
                // each side.
                long lo = (long)Math.Floor(mn / absSp) - 1, hi = (long)Math.Ceiling(mx / absSp) + 1;
                // When one family needs more rows than the cap, the walk stops. Segments already
                // gathered are still returned.
                if (hi - lo > cap) { capped = true; return segs; }   // too dense
                double sgn = spacing < 0 ? -1 : 1;   // direction rows march, sign only
                // total dash-pattern length (zero when the pattern is solid)
                double patLen = 0;
                if (f.Dashes != null) for (int di = 0; di < f.Dashes.Length; di++) patLen += Math.Abs(f.Dashes[di]) * scale;
                for (long k = lo; k <= hi; k++)
                {
                    // Multiplying by the sign makes row times spacing equal k times the absolute
                    // spacing. A negative spacing only flips which way DX shifts each row.
                    double row = k * sgn;
                    // each row moves by DX along the lines and by DY across them
                    double rx0 = qx + row * (step * cA + spacing * px0), ry0 = qy + row * (step * sA + spacing * py0);
                    // the row line's extent over the area, along its own direction (cos, sin)
                    double mn2 = double.MaxValue, mx2 = double.MinValue;
                    for (int c = 0; c < 4; c++)
                    {
                        double t = (corn[c][0] - rx0) * cA + (corn[c][1] - ry0) * sA; // along-line projection
                        if (t < mn2) mn2 = t; if (t > mx2) mx2 = t;
                    }
                    // A solid family is one plain segment per row.
                    if (f.Dashes == null || patLen < 1e-9)
                    {
                        if (!AddClipped(segs, rx0, ry0, cA, sA, mn2, mx2, w, h, cap)) { capped = true; return segs; }
                        continue;
                    }
                    // The dash walk starts on a whole multiple of the run length from the row's
                    // base. This keeps every dash in phase with the pattern origin.
                    double start = Math.Floor(mn2 / patLen) * patLen;
                    // This is a rough count of dash entries left in the row. Rows far beyond the
                    // cap stop here, before the loop starts.
                    if ((mx2 - start) / patLen * f.Dashes.Length > cap * 4) { capped = true; return segs; }
                    for (double t = start; t < mx2; t += patLen)
                    {
                        double cursor = t;
                        foreach (double d in f.Dashes)
                        {
                            double len = d * scale;
                            // A negative length is a gap and is skipped. A zero length is a dot.
                            // Only dashes that overlap the row's extent over the area are clipped
                            // and stored.
                            if (len >= 0 && cursor + len >= mn2 && cursor <= mx2 && !AddClipped(segs, rx0, ry0, cA, sA, cursor, cursor + len, w, h, cap)) { capped = true; return segs; }
                            cursor += Math.Abs(len);
                        }
                    }
                }
            }
            return segs;
        }

        /// <summary>Clips segment [s0,s1] of the row line (base px,py, axis cA,cyAxis) to [0,w]×[0,h] and stores endpoints. Returns false once capped.</summary>
        private static bool AddClipped(System.Collections.Generic.List<double[]> segs, double px, double py, double cA, double cyAxis,
                                       double s0, double s1, double w, double h, int cap)
        {
            double ax = px + cA * s0, ay = py + cyAxis * s0, bx = px + cA * s1, by = py + cyAxis * s1;
            // Dots are tested point-in-box and do not go through the clip below.
            if (s1 - s0 < 1e-12)
            {   // a zero-length dash is a dot: kept when its point lies in the area
                if (ax < 0 || ax > w || ay < 0 || ay > h) return true;
                if (segs.Count >= cap) return false;
                segs.Add(new[] { ax, ay, ax, ay });
                return true;
            }
            // The segment is trimmed to the parameter range [t0, t1] that lies inside all four
            // edges of the box.
            double t0 = 0, t1 = 1, dx = bx - ax, dy = by - ay;
            double[] p = { -dx, dx, -dy, dy }, q = { ax, w - ax, ay, h - ay };
            for (int i = 0; i < 4; i++)
            {
                // A segment parallel to an edge is either wholly outside it and dropped, or that
                // edge puts no limit on it.
                if (Math.Abs(p[i]) < 1e-15) { if (q[i] < 0) return true; continue; }
                double r = q[i] / p[i];
                // Entering edges raise t0 and leaving edges lower t1. If the range becomes empty,
                // the segment misses the box and is dropped.
                if (p[i] < 0) { if (r > t1) return true; if (r > t0) t0 = r; }
                else { if (r < t0) return true; if (r < t1) t1 = r; }
            }
            if (segs.Count >= cap) return false;
            segs.Add(new[] { ax + dx * t0, ay + dy * t0, ax + dx * t1, ay + dy * t1 });
            return true;
        }
    }
}
