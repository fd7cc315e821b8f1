/*
 * Builds a fixed-size WPF canvas picture of one piece of street furniture: a plan stacked above an
 * elevation or section, both at one shared scale, with dimension lines and a white cross at the
 * insertion point. Draw creates the instance and calls Stacked. Stacked gets a per-type Geo from
 * Of, or from Bin when maker is set, fits one pixels-per-millimetre scale into the space left
 * after the margins, and then calls the Geo's Plan, Elev and optional Detail delegates. Every
 * shape passes through Add, which records it, remembers its stroke, and files it under the layer
 * name that Part has set. Light later reads those records to fade the other layers and recolour
 * one. Icon is a separate static helper that builds small list glyphs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.UI
{
    // A picture of what you are about to build: the PLAN above the ELEVATION on one ruler, the +
    // showing where it is inserted, the sized things dimensioned.
    //   Each part is drawn once into a named LAYER. Light() lifts one layer: the other layered
    // shapes go faint and its own strokes take the accent colour.
    //   A read-only drawing — IsHitTestVisible off, so it never takes the mouse. Brushes are frozen.
    internal sealed class AssemblerPic
    {
        /// <summary>
        /// Canvas size in device-independent pixels. Stacked subtracts fixed margins from these, so
        /// changing either one rescales every drawing.
        /// </summary>
        public const double W = 383, H = 326;

        /// <summary>
        /// One drawing's recipe. X and Y are the plan's width and depth in millimetres, and Z is
        /// the elevation's height above the ground line. Stacked uses all of them, with Zb, to pick
        /// the scale.
        /// </summary>
        private sealed class Geo
        {
            /// <summary>
            /// Zb is counted in the scale fit but never placed by Stacked, so it leaves room below
            /// the ground line for whatever Elev draws there. Only the grate sets it.
            /// </summary>
            public double X, Y, Z, Zb;
            /// <summary>
            /// Called with (scale in px per mm, left x, top y) in canvas pixels.
            /// </summary>
            public Action<double, double, double> Plan;
            /// <summary>
            /// Called with (scale, left x, ground-line y). Shapes are drawn upward from that y by
            /// subtracting heights.
            /// </summary>
            public Action<double, double, double> Elev;
            /// <summary>
            /// Called with the pixel position of the detail box's top-left corner. Stacked does not
            /// pass it the scale.
            /// </summary>
            public Action<double, double> Detail;   // the GRATE's detail
            /// <summary>
            /// Stacked also compares Gap with 46 to decide where the elevation caption goes.
            /// </summary>
            public double Top = 34, Gap = 46;       // more canvas where the elevation drops below the plan
            /// <summary>
            /// Short captions printed beside the PLAN and ELEVATION/SECTION headings.
            /// </summary>
            public string Pn = "", En = "";
        }

        /// <summary>
        /// Unit code handed to AssemblerLaw.L for every dimension label.
        /// </summary>
        private readonly string _unit;
        /// <summary>
        /// ClipToBounds cuts off shapes drawn past the edge, such as the cycle rack's bikes, which
        /// reach 500 mm beyond each end of the rack.
        /// </summary>
        private readonly Canvas _c = new Canvas { Width = W, Height = H, ClipToBounds = true };
        public Canvas Canvas { get { return _c; } }

        // layer name -> the shapes drawn into it
        private readonly Dictionary<string, List<FrameworkElement>> _parts =
            new Dictionary<string, List<FrameworkElement>>(StringComparer.Ordinal);
        /// <summary>
        /// Every shape in draw order, layered or not. Light walks this list.
        /// </summary>
        private readonly List<FrameworkElement> _all = new List<FrameworkElement>();
        // what each shape was drawn in — Light() puts it back here, not to "white"
        private readonly Dictionary<FrameworkElement, Brush> _stroke =
            new Dictionary<FrameworkElement, Brush>();
        /// <summary>
        /// Current layer name while a Part is running. Null means the shapes being added are
        /// unlayered: Light never fades them and never lights them.
        /// </summary>
        private string _part;
        /// <summary>
        /// A layer name appears here only once a shape has been added to it. A Part whose draw adds
        /// nothing creates no key.
        /// </summary>
        public IEnumerable<string> Parts { get { return _parts.Keys; } }

        /// <summary>
        /// Private: instances come only from Draw, which always runs Stacked on them.
        /// </summary>
        private AssemblerPic(string unit)
        {
            _unit = unit;
            // the panel, so it does not float on the window
            _c.Background = C("#1F1F1F");
        }

        /// <summary>
        /// Used to format seat numbers, so the digits do not depend on the current culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Accent colour, used both for lit layers and for the maker's tag boxes.
        /// </summary>
        private static readonly Brush Lit = C("#8FC1FF");

        /// <summary>
        /// Parses a hex colour into a frozen brush. Each call builds a new brush, so every Style
        /// call creates its own brushes.
        /// </summary>
        private static Brush C(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }
        /// <summary>
        /// Every dimension label goes through this, in this instance's unit.
        /// </summary>
        private string F(double mm) { return AssemblerLaw.L(mm, _unit); }

        /// <summary>
        /// Maps a short class code to fill, stroke, thickness and dash. A code not in the switch
        /// leaves fill and stroke null and the width at 1.
        /// </summary>
        private void Style(Shape s, string cls)
        {
            Brush fill = null, stroke = null;
            double w = 1;
            DoubleCollection dash = null;
            switch (cls)
            {
                case "tm": fill = C("#5a4630"); stroke = C("#c9a46a"); break;   // timber
                case "mt": fill = C("#3d3d3d"); stroke = C("#b8b8b8"); break;   // painted steel
                case "cc": fill = C("#55595e"); stroke = C("#a7abb0"); break;   // concrete
                case "pv": fill = C("#3a3a3a"); stroke = C("#5c5c5c"); break;   // pavement
                case "gt": fill = C("#2c2c2c"); stroke = C("#b8b8b8"); break;   // the openings
                case "bar": stroke = C("#8f8f8f"); break;
                case "op": fill = C("#141414"); stroke = C("#b8b8b8"); break;   // the open part
                case "hd": stroke = C("#858585"); dash = new DoubleCollection { 4, 3 }; break; // hidden
                case "sk": stroke = C("#D3A03F"); w = 2.4; break;               // a seat's edge
                case "gr": stroke = C("#6e6e6e"); w = 1.2; break;               // the ground
                case "dm": stroke = C("#8d8d8d"); break;
                case "pj": stroke = C("#3c3c3c"); dash = new DoubleCollection { 2, 3 }; break;
                case "ins": stroke = System.Windows.Media.Brushes.White; w = 1.3; break; // + your point
                case "snc": fill = C("#434343"); stroke = C("#d0d0d0"); break;  // a seat number
                case "tag": stroke = Lit; w = 1.4; dash = new DoubleCollection { 6, 4 }; break; // a maker's box
                case "soil": fill = C("#3b3226"); break;                        // planting medium
                case "ol": stroke = C("#cfcfcf"); w = 1.2; break;
                case "ring": stroke = C("#8f8f8f"); w = 1.2; dash = new DoubleCollection { 3, 2 }; break;
                case "mk": stroke = C("#f2f2f2"); break;                        // maker's own lines
                case "slat": stroke = C("#c9a46a"); w = 0.7; break;             // a run of wood slats
                case "band": fill = C("#D3A03F"); break;                        // a band
                case "box": fill = C("#262626"); stroke = C("#3a3a3a"); break;  // a part rendered in isolation
            }
            // Fill and stroke are assigned even when null, which clears them. The dash is set only
            // when given, so other shapes keep solid strokes.
            s.Fill = fill; s.Stroke = stroke; s.StrokeThickness = w;
            if (dash != null) s.StrokeDashArray = dash;
        }

        /// <summary>
        /// Order matters. Callers style a shape before adding it, because the stroke recorded here
        /// is the one Light restores. A shape styled after Add would be put back to the older
        /// brush.
        /// </summary>
        private void Add(FrameworkElement e)
        {
            e.IsHitTestVisible = false;
            _c.Children.Add(e);
            _all.Add(e);
            // TextBlocks are not Shapes, so they have no stored stroke. Light only changes their
            // opacity.
            if (e is Shape sh) _stroke[e] = sh.Stroke;
            if (_part == null) return;
            List<FrameworkElement> l;
            // The first shape in a layer creates that layer's list.
            if (!_parts.TryGetValue(_part, out l)) _parts[_part] = l = new List<FrameworkElement>();
            l.Add(e);
        }

        /// <summary>
        /// Sets the layer for whatever draw adds, and restores the previous name even if draw
        /// throws. Because Add files only under _part, a nested Part would file its shapes under
        /// the inner name alone.
        /// </summary>
        private void Part(string p, Action draw)
        {
            var before = _part; _part = p;
            try { draw(); } finally { _part = before; }
        }

        /// <summary>
        /// A negative size is clamped to zero. For example, a plinth bench shorter than 200 mm
        /// gives a negative width of L − 200, and it draws as an empty rectangle instead of being
        /// rejected by WPF.
        /// </summary>
        private void Rect(double x, double y, double w, double h, string cls)
        {
            var r = new Rectangle { Width = Math.Max(w, 0), Height = Math.Max(h, 0) };
            Style(r, cls);
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y); Add(r);
        }
        /// <summary>
        /// Line position comes from its own coordinates, so no Canvas offsets are needed.
        /// </summary>
        private void Line(double x1, double y1, double x2, double y2, string cls)
        {
            var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
            Style(l, cls); Add(l);
        }
        /// <summary>
        /// The radius is clamped like Rect's sizes, and the centre is turned into the ellipse's
        /// top-left corner.
        /// </summary>
        private void Circ(double cx, double cy, double r, string cls)
        {
            r = Math.Max(r, 0);
            var e = new Ellipse { Width = 2 * r, Height = 2 * r };
            Style(e, cls);
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r); Add(e);
        }
        /// <summary>
        /// A positive width turns the path into a bare outline of that thickness with no fill. The
        /// cycle hoop uses this to draw its tube as a thick stroked centreline.
        /// </summary>
        private void PathOf(Geometry g, string cls, double width = 0)
        {
            var p = new System.Windows.Shapes.Path { Data = g };
            Style(p, cls);
            if (width > 0) { p.StrokeThickness = width; p.Fill = null; }
            Add(p);
        }
        /// <summary>
        /// One quadratic Bézier from (x0,y0) to (x1,y1) pulled toward (cx,cy); close adds the
        /// straight chord back. When both ends share a y, the peak sits halfway between that y and
        /// the control's y. For example, the bin lid with its control 110 mm above the ends peaks
        /// 55 mm above them.
        /// </summary>
        private static Geometry Quad(double x0, double y0, double cx, double cy, double x1, double y1, bool close)
        {
            var f = new PathFigure { StartPoint = new Point(x0, y0), IsClosed = close };
            f.Segments.Add(new QuadraticBezierSegment(new Point(cx, cy), new Point(x1, y1), true));
            var g = new PathGeometry(); g.Figures.Add(f); return g;
        }

        /// <summary>
        /// The class code picks font size, weight and colour; any other code, such as "dt", gets
        /// the grey default. "middle" and "end" shift the text left by half or all of its width,
        /// and any other anchor leaves it left-aligned.
        /// </summary>
        private void Txt(double x, double y, string s, string cls, string anchor = null, bool rotate = false)
        {
            var t = new TextBlock { Text = s ?? "", FontFamily = new FontFamily("Segoe UI") };
            switch (cls)
            {
                case "vt": t.FontSize = 11; t.FontWeight = FontWeights.Bold; t.Foreground = C("#CFE0F4"); break;
                case "vn": t.FontSize = 10.5; t.Foreground = C("#8a8a8a"); break;
                case "sn": t.FontSize = 10.5; t.FontWeight = FontWeights.Bold;
                    t.Foreground = System.Windows.Media.Brushes.White; break;
                case "tg": t.FontSize = 11; t.FontWeight = FontWeights.SemiBold; t.Foreground = Lit; break;
                case "am": t.FontSize = 10.5; t.Foreground = C("#D3A03F"); break;
                default: t.FontSize = 10.5; t.Foreground = C("#a8a8a8"); break;
            }
            // Measuring with unlimited space gives the natural unwrapped size, which the
            // positioning below needs before the text is on the canvas.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double tw = t.DesiredSize.Width, th = t.DesiredSize.Height;
            // The text is rotated −90° about its own centre, so its centre stays at (left + tw/2,
            // top + th/2). Those values work out to (x − 0.3·th, y): the text reads bottom to top,
            // centred on y, just left of x.
            if (rotate)
            {
                t.RenderTransformOrigin = new Point(0.5, 0.5);
                t.RenderTransform = new RotateTransform(-90);
                Canvas.SetLeft(t, x - tw / 2 - th * 0.3);
                Canvas.SetTop(t, y - th / 2);
            }
            else
            {
                // For example, a 60 px wide label anchored "middle" at x = 200 starts at 170.
                double lx = anchor == "middle" ? x - tw / 2 : anchor == "end" ? x - tw : x;
                Canvas.SetLeft(t, lx);
                // y acts as a baseline. At size 10.5 the block's top sits about 11 px above y.
                Canvas.SetTop(t, y - t.FontSize * 1.05);
            }
            Add(t);
        }

        /// <summary>
        /// A line with 8 px end ticks, and the label centred 4 px above it.
        /// </summary>
        private void DimH(double x1, double x2, double y, string lab)
        {
            Line(x1, y, x2, y, "dm");
            Line(x1, y - 4, x1, y + 4, "dm");
            Line(x2, y - 4, x2, y + 4, "dm");
            Txt((x1 + x2) / 2, y - 4, lab, "dt", "middle");
        }
        /// <summary>
        /// The vertical twin of DimH. Its label is rotated and centred on the line's midpoint, just
        /// to its left.
        /// </summary>
        private void DimV(double x, double y1, double y2, string lab)
        {
            Line(x, y1, x, y2, "dm");
            Line(x - 4, y1, x + 4, y1, "dm");
            Line(x - 4, y2, x + 4, y2, "dm");
            Txt(x - 4, (y1 + y2) / 2, lab, "dt", "middle", rotate: true);
        }
        /// <summary>
        /// A 12 px white cross. It is usually drawn outside any Part, so it stays unlayered and is
        /// never faded.
        /// </summary>
        private void Ins(double x, double y)
        {
            Line(x - 6, y, x + 6, y, "ins");
            Line(x, y - 6, x, y + 6, "ins");
        }
        /// <summary>
        /// Gold stem and open chevron built with their own brushes instead of Style. Add still
        /// records the brush, so Light can relight and restore it. The label, if any, sits right of
        /// the tip.
        /// </summary>
        private void ArrowDn(double x, double y, string lab)
        {
            var l = new Line { X1 = x, Y1 = y, X2 = x, Y2 = y + 12, Stroke = C("#D3A03F"), StrokeThickness = 1.6 };
            Add(l);
            var g = new PathGeometry(); var f = new PathFigure { StartPoint = new Point(x - 4, y + 8), IsClosed = false };
            f.Segments.Add(new LineSegment(new Point(x, y + 13), true));
            f.Segments.Add(new LineSegment(new Point(x + 4, y + 8), true));
            g.Figures.Add(f);
            Add(new System.Windows.Shapes.Path { Data = g, Stroke = C("#D3A03F"), StrokeThickness = 1.6 });
            if (!string.IsNullOrEmpty(lab)) Txt(x + 8, y + 13, lab, "am");
        }

        // ---- Light one part in place: the other layered shapes go faint, its own strokes take
        //      the accent colour. An unknown or empty part puts everything back. -----
        public void Light(string part)
        {
            // A null part skips the lookup and leaves lit null.
            List<FrameworkElement> lit = null;
            if (part != null) _parts.TryGetValue(part, out lit);
            // any is false for a null or unknown name, which restores every shape to full opacity
            // and its recorded stroke.
            bool any = lit != null && lit.Count > 0;
            foreach (var e in _all)
            {
                bool mine = any && lit.Contains(e);
                // Membership is found by scanning every layer's list for each shape. Shapes in no
                // layer, such as ground lines, crosses and arrows drawn outside a Part, stay at
                // full opacity.
                bool theirs = _parts.Values.Any(l => l.Contains(e));
                // For example, lighting "seat" on a bench leaves the seat and the ground line at 1
                // and sets the legs, arms and dimensions to 0.30.
                e.Opacity = any && theirs && !mine ? 0.30 : 1;   // faint = another part's layer
                if (e is Shape sh)
                {
                    Brush drawn; _stroke.TryGetValue(e, out drawn);
                    // The stroke comes back from _stroke, not from a default. A shape drawn
                    // without a stroke, such as "soil" or "band", stays strokeless even when lit,
                    // so only its opacity shows the change.
                    sh.Stroke = mine && drawn != null ? Lit : drawn;
                }
            }
        }

        // ---- the entry point ---------------------------------------------
        public static AssemblerPic Draw(string type, AsmNumbers p, bool maker, string unit)
        {
            // The canvas is built here and kept whatever happens below.
            var d = new AssemblerPic(unit);
            // If Stacked throws, the error goes to Fault.Note and the partly drawn canvas is still
            // returned. Whatever was added before the failure stays on screen and in the layers.
            try { d.Stacked(type, p, maker); }
            catch (Exception e) { Fault.Note("AssemblerPic — the drawing", e); }
            return d;
        }

        // ---- The whole drawing, plan over elevation on one ruler ----------
        private void Stacked(string type, AsmNumbers p, bool maker)
        {
            // The maker flag forces the bin drawing whatever type is passed.
            var g = maker ? Bin(p, true) : Of(type, p);
            // The 50 px on the left leaves room for the vertical dimensions drawn to the left of
            // the drawing.
            const double xl = 50, xr = 24;
            double top = g.Top;
            double Gap = g.Gap;
            const double caption = 30, foot = 18;
            // With the defaults, Aw = 383 − 74 = 309 px and Ah = 326 − 34 − 46 − 30 − 18 = 198 px.
            double Aw = W - xl - xr, Ah = H - top - Gap - caption - foot;
            // The smaller of the two fits wins. For example, a bench with L 1800, D 600 and Z 800
            // gives 309/1800 ≈ 0.172 against 198/1400 ≈ 0.141, so S ≈ 0.141 px per mm. The Max
            // with 1 keeps a zero size from dividing by zero.
            double S = Math.Min(Aw / Math.Max(g.X, 1), Ah / Math.Max(g.Y + g.Z + g.Zb, 1));
            // Centres the drawing horizontally in the available width. Plan and elevation share
            // this x, so they line up on one ruler.
            double px = xl + (Aw - g.X * S) / 2;
            double py2 = top;
            // The bottom of the plan.
            double py3 = py2 + g.Y * S;
            double pz0 = py3 + Gap;
            // pz3 is the ground line: the elevation's top edge plus its height. Elev draws upward
            // from it, and anything below it uses the room Zb reserved.
            double pz3 = pz0 + g.Z * S;

            Txt(10, 15, "PLAN", "vt");
            Txt(48, 15, g.Pn, "vn");
            // Dashed projection lines tie the plan's ends to the elevation's, with 4 px clear at
            // each end.
            Line(px, py3 + 4, px, pz0 - 4, "pj");
            Line(px + g.X * S, py3 + 4, px + g.X * S, pz0 - 4, "pj");
            g.Plan(S, px, py2);

            // With the default Gap the caption sits 12 px above the elevation. Any other Gap, such
            // as the bin maker's 66, moves it to 32 px above, so it clears the tag text.
            double gcap = pz0 - (Gap != 46 ? 32 : 12);
            // Only a grate outside maker mode is labelled SECTION, and its note starts further
            // left to follow the shorter word.
            bool canopy = type == "grate" && !maker;   // the grate is shown in section
            Txt(10, gcap, canopy ? "SECTION" : "ELEVATION", "vt");
            Txt(canopy ? 70 : 84, gcap, g.En, "vn");
            g.Elev(S, px, pz3);
            // The detail box sits at a fixed pixel spot near the left edge, 2 px below the
            // elevation's top. It does not follow the scale.
            if (g.Detail != null) g.Detail(6, pz0 + 2);
            // Right-aligned footnote in the bottom-right corner.
            Txt(W - 8, H - 6, "true proportion · " + MadeUnits.Word(), "vn", "end");
        }

        private Geo Of(string type, AsmNumbers p)
        {
            // Any type not listed, including null, falls through to the bench.
            switch (type)
            {
                case "grate": return Grate(p);
                case "bin": return Bin(p, false);
                case "wall": return Wall(p);
                case "boll": return Boll(p);
                case "cyc": return Cyc(p);
                case "plant": return Plant(p);
                case "table": return Table(p);
                default: return Bench(p);
            }
        }

        // ---- Where an arm would be — arms none / at the ends / between seats ---------
        private static List<double> ArmXs(AsmNumbers p, int n)
        {
            // Returns the left edges, in mm, of 50 mm arms. "None" gives none. Any other choice
            // puts arms flush at both ends, and "Between Seats" adds one centred on each seat
            // boundary. For example, L 1800 with 3 seats gives 0, 1750, 575 and 1175.
            var X = new List<double>();
            string arms = p.Pick("arms");
            if (arms == "None") return X;
            X.Add(0); X.Add(p["L"] - 50);
            if (arms == "Between Seats") for (int i = 1; i < n; i++) X.Add(i * p["L"] / n - 25);
            return X;
        }
        // ---- An open leg frame: enough legs for the bench's length ------------------------
        //   150 mm in from each end, no span longer than 1600 mm, evenly spaced.
        private static List<double> FrameXs(AsmNumbers p)
        {
            // rem is the length between the two 150 mm insets.
            double inset = 150, rem = p["L"] - 2 * inset;
            // One span per 1600 mm, rounded up, at least one. The epsilon keeps an exact multiple,
            // such as rem = 1600, from rounding up to an extra span.
            int spans = Math.Max(1, (int)Math.Ceiling(rem / 1600 - 1e-9));
            var X = new List<double>();
            // spans + 1 legs, each 60 mm wide and centred on an even division. For example, L 2000
            // gives rem 1700, 2 spans, and centres at 150, 1000 and 1850.
            for (int i = 0; i <= spans; i++) X.Add(inset + i * rem / spans - 30);
            return X;
        }

        // ---- Bench: a seat on its frame ----------------------------------
        //   Back at the top of the plan, the front at the bottom, the seats numbered from the left.
        private Geo Bench(AsmNumbers p)
        {
            // The seat count drives both the arm positions and the numbered seat circles.
            int n = AssemblerLaw.BenchSeats(p["L"], p["SW"]);
            // A back takes a 60 mm band at the top of the plan, and the seat is drawn below it.
            double bd = p.Pick("back") == "None" ? 0 : 60;
            // Together with the arm top at SH + 200, the drawing's height is the highest of the
            // seat, the back and the arms.
            double level = p.Pick("back") == "None" ? p["SH"] : p["BT"];
            return new Geo
            {
                X = p["L"], Y = p["D"], Z = Math.Max(level, p.Pick("arms") == "None" ? p["SH"] : p["SH"] + 200),
                Pn = "front at the bottom · + insertion",
                En = "seen from the front",
                Plan = (s, x, y) =>
                {
                    double L = p["L"] * s, Dp = p["D"] * s;
                    Part("legs", () =>
                    {
                        if (p.Pick("legs") == "Plinth")
                            Rect(x + 100 * s, y + 60 * s, (p["L"] - 200) * s, (p["D"] - 120) * s, "hd");
                        else if (p.Pick("legs") == "Cantilever")
                            Rect(x + (p["L"] / 2 - 60) * s, y + 40 * s,
                                 120 * s, (p["D"] - 80) * s, "hd");
                        else foreach (var fx in FrameXs(p))
                                Rect(x + fx * s, y + 30 * s, 60 * s,
                                     (p["D"] - 60) * s, "hd");
                    });
                    Part("seat", () =>
                    {
                        // The seat fills the depth below the back band, if there is one.
                        Rect(x, y + bd * s, L, (p["D"] - bd) * s, "tm");
                        // Four lines split the seat into five equal boards.
                        for (int i = 1; i < 5; i++)                       // boards along the run
                        {
                            double sy = y + bd * s + i * (p["D"] - bd) * s / 5;
                            Line(x, sy, x + L, sy, "slat");
                        }
                        Line(x, y + Dp, x + L, y + Dp, "sk");             // the seat's front edge, gold
                    });
                    // The "back" layer exists only when the bench has a back.
                    if (bd > 0) Part("back", () => Rect(x, y, L, bd * s, "tm"));
                    Part("arms", () =>
                    {
                        // Arms run the full depth from the back edge to the front edge.
                        foreach (var ax in ArmXs(p, n)) Rect(x + ax * s, y, 50 * s, Dp, "mt");
                    });
                    Part("sw", () =>
                    {
                        for (int i = 0; i < n; i++)
                        {
                            // Each seat circle is centred on its own equal share of the length,
                            // 30% of the way down the seat.
                            double sx = x + (i + 0.5) * p["L"] / n * s, sy = y + (bd + (p["D"] - bd) * 0.3) * s;
                            Circ(sx, sy, 9, "snc");
                            Txt(sx, sy + 3.8 + 1, (i + 1).ToString(Inv), "sn", "middle");
                        }
                    });
                    Part("len", () => DimH(x, x + L, y - 10, F(p["L"])));
                    Part("dep", () => DimV(x - 12, y, y + Dp, F(p["D"])));
                    // The cross sits mid-length, 68% of the way down the seat depth.
                    Ins(x + L / 2, y + (bd + (p["D"] - bd) * 0.68) * s);
                    // Placed just below the front edge, which is the bottom of the plan.
                    ArrowDn(x + L / 2, y + Dp + 3, "faces the path");
                },
                Elev = (s, x, gy) =>
                {
                    // Legs stop 45 mm below seat height, under the 45 mm seat slab drawn at SH.
                    double L = p["L"] * s, h = (p["SH"] - 45) * s;
                    Line(x - 26, gy, x + L + 26, gy, "gr");                        // ground
                    Part("legs", () =>
                    {
                        if (p.Pick("legs") == "Plinth") Rect(x + 100 * s, gy - h, (p["L"] - 200) * s, h, "cc");
                        else if (p.Pick("legs") == "Cantilever")
                        {
                            Rect(x + (p["L"] / 2 - 60) * s, gy - h, 120 * s, h, "mt");
                            // A cantilever gets a 400 mm by 8 mm foot plate on the ground under
                            // its column.
                            Rect(x + (p["L"] / 2 - 200) * s, gy - 8 * s, 400 * s, 8 * s, "mt");
                        }
                        else foreach (var fx in FrameXs(p))
                                Rect(x + fx * s, gy - h, 60 * s, h, "mt");
                    });
                    Part("seat", () => Rect(x, gy - p["SH"] * s, L, 45 * s, "tm"));
                    if (p.Pick("back") != "None") Part("back", () =>
                    {
                        // Rails are spread evenly from the top rail at BT down to the lowest,
                        // whose underside sits at SH + 90. For example, SH 450, BT 800 and 3 rails
                        // give a step of (800 − 540 − 60)/2 = 100, so the rails' tops are at 800,
                        // 700 and 600 mm.
                        int layers = p.Pick("back") == "High" ? 4 : 3;
                        double top = p["SH"] + 90;
                        for (int i = 0; i < layers; i++)
                        {
                            double bt = p["BT"] - i * ((p["BT"] - top - 60) / (layers - 1));
                            Rect(x, gy - bt * s, L, 60 * s, "tm");
                        }
                        // The back-height dimension sits at x − 30, outside the seat-height one at
                        // x − 12, so the two do not overlap.
                        DimV(x - 30, gy - p["BT"] * s, gy, F(p["BT"]));
                    });
                    Part("arms", () =>
                    {
                        // Each arm runs from SH + 200 down 245 mm, ending at SH − 45, which is the
                        // seat slab's underside.
                        foreach (var ax in ArmXs(p, n)) Rect(x + ax * s, gy - (p["SH"] + 200) * s,
                                                             50 * s, 245 * s, "mt");
                    });
                    Part("sh", () => DimV(x - 12, gy - p["SH"] * s, gy, F(p["SH"])));
                    Part("len", () => DimH(x, x + L, gy + 16, F(p["L"])));
                }
            };
        }

        // ---- Tree grate: the frame, the grate, the rings and the open part on the plan; the
        //      section through the trunk below, and a detail of the frame and grate. --------
        private Geo Grate(AsmNumbers p)
        {
            // R is the outer half-size and r the opening radius. Each removable ring is a fixed 75
            // mm wide.
            double R = p["OD"] / 2, r = p["OP"] / 2, ring = 75;
            bool sq = p.Pick("shape") == "Square";
            // The ring count is rounded, so a fractional value still draws whole rings.
            int nr = (int)Math.Round(p["NR"]);
            return new Geo
            {
                X = p["OD"], Y = p["OD"], Z = 240, Zb = 170,
                Pn = "centred on the tree · + insertion",
                En = "section through the trunk",
                Plan = (s, x, y) =>
                {
                    double cx = x + R * s, cy = y + R * s;
                    // Draws a concentric square or circle of half-size rr, depending on the chosen
                    // shape.
                    Action<double, string> shp = (rr, cls) =>
                    {
                        if (sq) Rect(cx - rr * s, cy - rr * s, 2 * rr * s, 2 * rr * s, cls);
                        else Circ(cx, cy, rr * s, cls);
                    };
                    Part("frame", () => shp(R, "mt"));                             // the frame
                    Part("grate", () =>
                    {
                        shp(R - p["FW"], "gt");                                     // the grate
                        // The bars start outside the outermost ring.
                        double a0 = r + nr * ring;
                        for (int i = 0; i < 48; i++)                               // radial opening bars
                        {
                            double a = i * Math.PI * 2 / 48, cs = Math.Cos(a), sn = Math.Sin(a);
                            // On a square, the bar reaches the edge at half-side divided by the
                            // larger of |cos| and |sin|. At 45° that is about 1.41 × half-side,
                            // which reaches the corner. Both shapes stop 8 mm inside the frame.
                            double L2 = sq
                                ? (R - p["FW"] - 8) / Math.Max(Math.Abs(cs), Math.Abs(sn)) : R - p["FW"] - 8;
                            Line(cx + cs * a0 * s, cy + sn * a0 * s, cx + cs * L2 * s, cy + sn * L2 * s, "bar");
                        }
                    });
                    Part("rings", () =>
                    {
                        for (int i = 1; i <= nr; i++) Circ(cx, cy, (r + i * ring) * s, "ring");
                    });
                    Part("open", () =>
                    {
                        Circ(cx, cy, r * s, "op");                                  // the open part
                        Txt(cx, cy + 18, "Ø" + F(p["OP"]), "dt", "middle");
                    });
                    if (p.Pick("guard") != "None")                                  // the tree guard, where there is one
                        Part("guard", () => Rect(cx - 300 * s, cy - 300 * s, 600 * s, 600 * s, "hd"));
                    // The Ø prefix appears only for a round grate. A square one shows the bare
                    // side length.
                    Part("od", () => DimH(x, x + p["OD"] * s, y - 10, (sq ? "" : "Ø") + F(p["OD"])));
                    Ins(cx, cy);
                },
                Elev = (s, x, gy) =>
                {
                    // Minimum pixel sizes keep thin parts visible at small scales: at least 2 px
                    // for the frame, 2.5 px for the grate and 3 px for the frame's depth.
                    double Wd = p["OD"] * s, fw = Math.Max(p["FW"] * s, 2), t = Math.Max(p["T"] * s, 2.5);
                    double fd = Math.Max(40 * s, 3);                              // frame depth
                    // The paving stubs are fixed 26 × 24 px blocks outside the grate, not scaled.
                    Rect(x - 26, gy, 26, 24, "pv"); Rect(x + Wd, gy, 26, 24, "pv");   // paving
                    // 100 mm of soil is drawn below the frame's depth, spanning the full width.
                    Rect(x, gy + fd, Wd, 100 * s, "soil");
                    Line(x - 26, gy, x, gy, "gr"); Line(x + Wd, gy, x + Wd + 26, gy, "gr");
                    Part("frame", () => { Rect(x, gy, fw, fd, "mt"); Rect(x + Wd - fw, gy, fw, fd, "mt"); });
                    // The grate band runs from the frame's inner edge to the outermost ring. For
                    // example, OD 1200, OP 400, FW 30 and 2 rings give 600 − 200 − 30 − 150 = 220
                    // mm.
                    double gw = (R - r - p["FW"] - nr * ring) * s;                // the grate's own width
                    Part("grate", () => { Rect(x + fw, gy, gw, t, "mt"); Rect(x + Wd - fw - gw, gy, gw, t, "mt"); });
                    Part("rings", () => { for (int i = 0; i < nr; i++)
                        {
                            double tw = ring * s - 1;
                            // Ring i on the left ends at the opening's edge minus i ring widths,
                            // and the right side mirrors it. The −1 and +1 px leave a hairline
                            // between neighbouring rings.
                            Rect(x + (R - r - (i + 1) * ring) * s, gy, tw, t, "gt");
                            Rect(x + (R + r + i * ring) * s + 1, gy, tw, t, "gt");
                        } });
                    // The trunk is drawn at 55% of the opening's radius, inside it, and rises the
                    // 240 mm that Z reserved.
                    double tr = r * 0.55 * s;                                     // the trunk, not the full opening
                    Part("open", () =>
                    {
                        Line(x + Wd / 2 - tr, gy - 2, x + Wd / 2 - tr, gy - 240 * s, "hd");
                        Line(x + Wd / 2 + tr, gy - 2, x + Wd / 2 + tr, gy - 240 * s, "hd");
                        Txt(x + Wd / 2, gy - 240 * s + 10, "trunk", "dt", "middle");
                    });
                    Part("t", () => Txt(x + Wd / 2, gy + 28, "flush with the paving", "dt", "middle"));
                },
                // the frame and the grate at the edge, larger, in a box below the plan
                Detail = (X, Y) =>
                {
                    // A fixed 0.5 px per mm for the detail, independent of S.
                    const double k = 0.5;                                        // the detail's own ruler
                    Rect(X, Y, 100, 74, "box");
                    Txt(X + 6, Y + 13, "DETAIL · 4× larger", "vn");
                    // The detail's own ground line, 30 px below the box's top. The frame's face is
                    // 26 px in.
                    double gy = Y + 30, fx = X + 26;                              // the frame's face, on a paving line
                    Rect(X + 4, gy, fx - X - 4, 24, "pv"); Line(X + 4, gy, fx, gy, "gr");
                    // The frame is an angle: a 4 px wall 40 mm deep, with a 40 mm flange at its
                    // foot.
                    Part("frame", () => { Rect(fx, gy, 4, 40 * k, "mt");
                        Rect(fx, gy + 40 * k - 4, 40 * k, 4, "mt"); });
                    // The grate runs a fixed 66 px from the frame and is drawn T thick at the
                    // detail's scale.
                    Part("grate", () => Rect(fx + 4, gy, 66, p["T"] * k, "mt"));
                    Part("t", () => Txt(X + 6, gy + 38, "grate " + F(p["T"]) + " · frame " + F(p["FW"]), "dt"));
                }
            };
        }

        // ---- Bin: a round bin with its lid (plan + elevation) ----
        //   With the maker's lines, the plan and the front are drawn in the maker's own style
        //   and each is boxed and tagged.
        private Geo Bin(AsmNumbers p, bool mk)
        {
            // A diameter or height of zero or less falls back to 520 and 780 mm.
            double D = p["D"] > 0 ? p["D"] : 520, H = p["H"] > 0 ? p["H"] : 780;
            // The inner lines use the maker's style in maker mode and a plain outline otherwise.
            string inner = mk ? "mk" : "ol";
            return new Geo
            {
                X = D + 80, Y = D + 80, Z = H,
                Top = mk ? 50 : 34, Gap = mk ? 66 : 46,
                Pn = mk ? "the maker’s own lines · + insertion" : "front at the bottom · + insertion",
                En = mk ? "the maker’s front, as drawn" : "seen from the front",
                Plan = (s, x, y) =>
                {
                    double cx = x + (D / 2 + 40) * s, cy = y + (D / 2 + 40) * s, r = D / 2 * s;
                    Part("fix", () =>                                             // the fixing ring
                    {
                        // The fixing ring's radius equals the plan's full half-extent.
                        Circ(cx, cy, (D / 2 + 40) * s, mk ? "mk" : "hd");
                        for (int i = 0; i < 3; i++)                                // the holding-down bolts
                        {
                            // The bolts sit at 90°, 210° and 330°. y is subtracted because the
                            // canvas's y points down, so the first bolt is at the top.
                            double a = Math.PI / 2 + i * 2 * Math.PI / 3;
                            Circ(cx + Math.Cos(a) * (D / 2 + 22) * s, cy - Math.Sin(a) * (D / 2 + 22) * s, 2.5, inner);
                        }
                    });
                    Part("body", () =>
                    {
                        Circ(cx, cy, r, mk ? "mk" : "mt");
                        Circ(cx, cy, r * 0.86, inner);
                        if (mk) { Line(cx - r * 0.6, cy - r * 0.6, cx + r * 0.6, cy + r * 0.6, "mk");
                            Line(cx - r * 0.6, cy + r * 0.6, cx + r * 0.6, cy - r * 0.6, "mk"); }
                    });
                    // The lid panel is 300 mm wide at the front (bottom) of the drum and ends 8 mm
                    // inside the rim.
                    Part("lid", () => Rect(cx - 150 * s, cy + r - 34 * s, 300 * s, 26 * s, inner));  // the front lid
                    if (mk) Part("tagp", () =>
                    {
                        // The tag box sits 6 px outside the plan's full extent.
                        Rect(x - 6, y - 6, (D + 80) * s + 12, (D + 80) * s + 12, "tag");
                        Txt(x - 4, y - 10, "Plan ✓ boxed", "tg");
                    });
                    Part("ins", () => Ins(cx, cy));
                    Part("front", () => ArrowDn(cx, y + (D + 80) * s + 8, "front"));
                    // Outside maker mode only, the diameter dimension spans the drum, not the
                    // fixing ring.
                    if (!mk) Part("d", () => DimH(x + 40 * s, x + (D + 40) * s, y - 10, "Ø" + F(D)));
                },
                Elev = (s, x, gy) =>
                {
                    double X0 = x + 40 * s, w = D * s;
                    // The body ends 20 mm above the ground, where the 20 mm socket, 10 mm wider
                    // each side, takes over: bt + (H − 100)·s = gy − 20·s.
                    double bt = gy - (H - 80) * s;                                // the body top
                    Line(x - 26, gy, x + (D + 80) * s + 26, gy, "gr");
                    Part("body", () =>
                    {
                        Rect(X0, bt, w, (H - 100) * s, mk ? "mk" : "mt");
                        Rect(X0 - 10 * s, gy - 20 * s, w + 20 * s, 20 * s, inner);   // the socket below
                        Line(X0 + w * 0.5, bt + 150 * s, X0 + w * 0.5, gy - 30 * s, "hd"); // the front lid's line
                    });
                    Part("lid", () =>
                    {
                        // The vault rises from the body top, with its control 110 mm above it, so
                        // its crown is 55 mm up.
                        PathOf(Quad(X0, bt, X0 + w / 2, bt - 110 * s, X0 + w, bt, false), mk ? "mk" : "mt");  // vault
                        Rect(X0 + (D / 2 - 150) * s, bt + 20 * s, 300 * s, 100 * s, mk ? "mk" : "op");  // lid panel
                    });
                    if (mk) Part("tagf", () =>
                    {
                        // The front tag box runs from H + 20 mm above the ground, plus 6 px, to 4
                        // px below the ground.
                        Rect(x - 6, gy - (H + 20) * s - 6, (D + 80) * s + 12, (H + 20) * s + 10, "tag");
                        Txt(x - 4, gy - (H + 20) * s - 10, "Front ✓ boxed", "tg");
                    });
                    Part("h", () => DimV(x - 12, gy - H * s, gy, F(H)));
                }
            };
        }

        // ---- Seating wall: a wall and a seat top on it ----
        private Geo Wall(AsmNumbers p)
        {
            // The seat count is used only for the numbered circles, and only when there is a seat.
            int n = AssemblerLaw.BenchSeats(p["L"], p["SW"]);
            string seat = p.Pick("seat");
            return new Geo
            {
                X = p["L"], Y = p["W"], Z = p["SH"],
                Pn = "the seat top on its wall (dashed)",
                En = "seen from the front",
                Plan = (s, x, y) =>
                {
                    // The wall is inset by the overhang OH on both long sides and drawn dashed
                    // beneath the top.
                    Part("wall", () => Rect(x, y + p["OH"] * s, p["L"] * s, (p["W"] - 2 * p["OH"]) * s, "hd"));
                    Part("top", () =>
                    {
                        Rect(x, y, p["L"] * s, p["W"] * s, "tm");
                        // A seat edge marks the front (bottom) unless the seat is "None". "Both
                        // Sides" also marks the back.
                        if (seat != "None") Line(x, y + p["W"] * s, x + p["L"] * s, y + p["W"] * s, "sk");
                        if (seat == "Both Sides") Line(x, y, x + p["L"] * s, y, "sk");
                    });
                    if (seat != "None") Part("sw", () =>
                    {
                        for (int i = 0; i < n; i++)
                        {
                            double sx = x + (i + 0.5) * p["L"] / n * s, sy = y + p["W"] * s / 2;
                            Circ(sx, sy, 8, "snc");
                            Txt(sx, sy + 4.6, (i + 1).ToString(Inv), "sn", "middle");
                        }
                    });
                    Part("len", () => DimH(x, x + p["L"] * s, y - 10, F(p["L"])));
                    Part("w", () => DimV(x - 12, y, y + p["W"] * s, F(p["W"])));
                    // An unlabelled arrow under the front.
                    ArrowDn(x + p["L"] * s / 2, y + p["W"] * s + 3, null);
                },
                Elev = (s, x, gy) =>
                {
                    Line(x - 26, gy, x + p["L"] * s + 26, gy, "gr");
                    // The wall rises to SH − T, so the top of thickness T finishes at seat height.
                    // It is inset by OH at both ends as well.
                    Part("wall", () => Rect(x + p["OH"] * s, gy - (p["SH"] - p["T"]) * s,
                                            (p["L"] - 2 * p["OH"]) * s, (p["SH"] - p["T"]) * s, "cc"));
                    Part("top", () => Rect(x, gy - p["SH"] * s, p["L"] * s, p["T"] * s, "tm"));
                    Part("sh", () => DimV(x - 12, gy - p["SH"] * s, gy, F(p["SH"])));
                    Part("len", () => DimH(x, x + p["L"] * s, gy + 16, F(p["L"])));
                }
            };
        }

        // ---- Bollard: a bollard with its + shown in the plan

        private Geo Boll(AsmNumbers p)
        {
            // A 300 mm square plan box holds the 220 mm base ring with room around it.
            return new Geo
            {
                X = 300, Y = 300, Z = p["H"],
                Pn = "+ insertion at its centre",
                En = "seen from the front",
                Plan = (s, x, y) =>
                {
                    double cx = x + 150 * s, cy = y + 150 * s;
                    Part("base", () => Circ(cx, cy, 110 * s, "hd"));
                    Part("shaft", () =>
                    {
                        if (p.Pick("shape") == "Square") Rect(cx - p["D"] / 2 * s, cy - p["D"] / 2 * s, p["D"] * s, p["D"] * s, "mt");
                        else Circ(cx, cy, p["D"] / 2 * s, "mt");
                    });
                    Part("d", () => DimH(cx - p["D"] / 2 * s, cx + p["D"] / 2 * s, y - 10, "Ø" + F(p["D"])));
                    Ins(cx, cy);
                },
                Elev = (s, x, gy) =>
                {
                    // The shaft stops hd below the height. The head's control point is hd above
                    // it, so the curve's crown lands exactly at H.
                    double cx = x + 150 * s, r = p["D"] / 2 * s, hd = 65;
                    Line(x - 26, gy, x + 300 * s + 26, gy, "gr");
                    Part("base", () => Rect(cx - 110 * s, gy - 50 * s, 220 * s, 50 * s, "mt"));   // the base
                    Part("shaft", () => Rect(cx - r, gy - (p["H"] - hd) * s, 2 * r, (p["H"] - hd) * s, "mt"));
                    Part("head", () => PathOf(Quad(cx - r, gy - (p["H"] - hd) * s, cx, gy - (p["H"] + hd) * s,
                                                   cx + r, gy - (p["H"] - hd) * s, true), "mt"));
                    // A 40 mm band at a fixed 800 mm above the ground, whatever the height.
                    if (p.Pick("band") != "None") Part("band", () => Rect(cx - r, gy - 800 * s, 2 * r, 40 * s, "band"));
                    Part("h", () => DimV(x - 12, gy - p["H"] * s, gy, F(p["H"])));
                }
            };
        }

        // ---- Cycle rack: a hoop, with a parked bike shown dashed on each side

        private Geo Cyc(AsmNumbers p)
        {
            // Y = 600 fits two 120 mm bikes at y and y + 480 with the hoop on the 300 mm centre
            // line.
            return new Geo
            {
                X = p["L"], Y = 600, Z = p["H"],
                Pn = "a bike parks each side (dashed)",
                En = "seen from the side a bike leans on",
                Plan = (s, x, y) =>
                {
                    double cy = y + 300 * s;
                    Part("bikes", () =>
                    {
                        // The bikes run 500 mm past each end of the rack, beyond X, so they can
                        // reach the margins or the clip.
                        Rect(x - 500 * s, y, p["L"] * s + 1000 * s, 120 * s, "hd");
                        Rect(x - 500 * s, y + 480 * s,
                             p["L"] * s + 1000 * s, 120 * s, "hd");
                    });
                    Part("hoop", () =>
                    {
                        Rect(x, cy - p["TD"] / 2 * s, p["L"] * s, p["TD"] * s, "mt");                 // crossbar
                        // The end legs are circles of the tube's radius plus 1 px, so they show
                        // past the crossbar's ends.
                        Circ(x + p["TD"] / 2 * s, cy, p["TD"] / 2 * s + 1, "mt");                     // end legs
                        Circ(x + (p["L"] - p["TD"] / 2) * s, cy, p["TD"] / 2 * s + 1, "mt");
                    });
                    Part("len", () => DimH(x, x + p["L"] * s, y - 10, F(p["L"])));
                    Ins(x + p["L"] * s / 2, cy);
                },
                Elev = (s, x, gy) =>
                {
                    // r is a fixed 200 mm corner radius. The path follows the tube's centreline,
                    // t/2 in from each end.
                    double t = p["TD"] * s, r = 200 * s, L = p["L"] * s, Hh = p["H"] * s;
                    Line(x - 26, gy, x + L + 26, gy, "gr");
                    Part("hoop", () =>
                    {
                        var f = new PathFigure { StartPoint = new Point(x + t / 2, gy), IsClosed = false };
                        f.Segments.Add(new LineSegment(new Point(x + t / 2, gy - Hh + r), true));
                        // Each corner is a quadratic curve whose control is the square corner,
                        // turning from vertical to horizontal over 200 mm.
                        f.Segments.Add(new QuadraticBezierSegment(new Point(x + t / 2, gy - Hh), new Point(x + r, gy - Hh), true));
                        f.Segments.Add(new LineSegment(new Point(x + L - r, gy - Hh), true));
                        f.Segments.Add(new QuadraticBezierSegment(new Point(x + L - t / 2, gy - Hh),
                                                                   new Point(x + L - t / 2, gy - Hh + r), true));
                        f.Segments.Add(new LineSegment(new Point(x + L - t / 2, gy), true));
                        var gg = new PathGeometry(); gg.Figures.Add(f);
                        // The tube is stroked at its own thickness, at least 2 px.
                        PathOf(gg, "mt", Math.Max(t, 2));
                    });
                    Part("h", () => DimV(x - 14, gy - Hh, gy, F(p["H"])));
                }
            };
        }

        // ---- Planter: a square or round shell with its soil ----

        private Geo Plant(AsmNumbers p)
        {
            // The Geo is built before its delegates so Plan can read g.Y. A round planter has Y
            // equal to L, and other shapes use W.
            var g = new Geo { X = p["L"], Y = p.Pick("shape") == "Round" ? p["L"] : p["W"], Z = p["H"],
                Pn = "walls, and the soil inside", En = "seen from the front" };
            g.Plan = (s, x, y) =>
            {
                double Wd = g.Y;
                if (p.Pick("shape") == "Round")
                {
                    double cx = x + p["L"] / 2 * s, cy = y + p["L"] / 2 * s;
                    Part("shell", () => Circ(cx, cy, p["L"] / 2 * s, "cc"));
                    // The soil circle is the shell radius less the wall thickness WT.
                    Part("soil", () => Circ(cx, cy, (p["L"] / 2 - p["WT"]) * s, "soil"));
                }
                else
                {
                    Part("shell", () => Rect(x, y, p["L"] * s, Wd * s, "cc"));
                    // The soil is inset by WT on all four sides.
                    Part("soil", () => Rect(x + p["WT"] * s, y + p["WT"] * s, (p["L"] - 2 * p["WT"]) * s, (Wd - 2 * p["WT"]) * s, "soil"));
                    // The seat-cap lines and the width dimension are drawn only for non-round
                    // planters.
                    if (p.Pick("top") == "Seat Cap")                            // the walls carry a seat cap
                        Part("cap", () => { Line(x, y, x + p["L"] * s, y, "sk"); Line(x, y + Wd * s, x + p["L"] * s, y + Wd * s, "sk"); });
                    Part("w", () => DimV(x - 12, y, y + Wd * s, F(Wd)));
                }
                Part("len", () => DimH(x, x + p["L"] * s, y - 10, F(p["L"])));
                Ins(x + p["L"] * s / 2, y + Wd * s / 2);
            };
            g.Elev = (s, x, gy) =>
            {
                Line(x - 26, gy, x + p["L"] * s + 26, gy, "gr");
                Part("shell", () => Rect(x, gy - p["H"] * s, p["L"] * s, p["H"] * s, "cc"));
                // The soil line is dashed 50 mm below the rim.
                Part("soil", () => Line(x, gy - (p["H"] - 50) * s, x + p["L"] * s, gy - (p["H"] - 50) * s, "hd"));
                Part("h", () => DimV(x - 12, gy - p["H"] * s, gy, F(p["H"])));
            };
            return g;
        }

        // ---- Picnic table: a top with a bench on one or both sides

        private Geo Table(AsmNumbers p)
        {
            // Seats per side. The far side's numbers continue from t + 1.
            int t = AssemblerLaw.BenchSeats(p["L"], p["SW"]);
            // Any choice but "One Side" draws benches on both sides.
            bool both = p.Pick("seats") != "One Side";
            return new Geo
            {
                X = p["L"], Y = p["W"] + 860, Z = p["TH"],
                Pn = "the top and its benches · places numbered",
                En = "seen from a long side",
                Plan = (s, x, y) =>
                {
                    // The top starts 430 mm down, past the first bench and its gap.
                    double ty = y + 430 * s;                                     // the top, past the first bench
                    Part("seats", () =>
                    {
                        Rect(x + 100 * s, y, (p["L"] - 200) * s, 300 * s, "tm");
                        // The far bench starts 130 mm past the top's far edge.
                        if (both) Rect(x + 100 * s, ty + (p["W"] + 130) * s, (p["L"] - 200) * s, 300 * s, "tm");
                    });
                    Part("top", () => Rect(x, ty, p["L"] * s, p["W"] * s, "tm"));
                    Part("sw", () =>
                    {
                        for (int i = 0; i < t; i++)
                        {
                            double sx = x + (i + 0.5) * p["L"] / t * s;
                            // The near numbers sit at the bench's middle, 150 mm down. The far
                            // ones sit W + 280 past the top's start, which is the far bench's
                            // middle.
                            Circ(sx, y + 150 * s, 8, "snc"); Txt(sx, y + 150 * s + 4.6, (i + 1).ToString(Inv), "sn", "middle");
                            if (both) { Circ(sx, ty + (p["W"] + 280) * s, 8, "snc");
                                Txt(sx, ty + (p["W"] + 280) * s + 4.6, (t + i + 1).ToString(Inv), "sn", "middle"); }
                        }
                    });
                    Part("len", () => DimH(x, x + p["L"] * s, y - 10, F(p["L"])));
                    Ins(x + p["L"] * s / 2, ty + p["W"] * s / 2);
                },
                Elev = (s, x, gy) =>
                {
                    Line(x - 26, gy, x + p["L"] * s + 26, gy, "gr");
                    Part("frame", () =>
                    {
                        // Two 60 mm legs, 250 mm in from each end, run up to the underside of the
                        // 40 mm top.
                        Rect(x + 250 * s, gy - (p["TH"] - 40) * s, 60 * s, (p["TH"] - 40) * s, "mt");
                        Rect(x + (p["L"] - 310) * s, gy - (p["TH"] - 40) * s, 60 * s, (p["TH"] - 40) * s, "mt");
                    });
                    // Both benches show as one seat at a fixed 450 mm, 45 mm thick, 100 mm in from
                    // each end.
                    Part("seats", () => Rect(x + 100 * s, gy - 450 * s, (p["L"] - 200) * s, 45 * s, "tm"));
                    Part("top", () => Rect(x, gy - p["TH"] * s, p["L"] * s, 40 * s, "tm"));
                    Part("th", () => DimV(x - 12, gy - p["TH"] * s, gy, F(p["TH"])));
                }
            };
        }

        // ========================================================================
        //   ICONS — a 44×26 drawing of each thing, for a list: a bench as a seat and two legs,
        // a wall with the seat-line dashed on it, and so on.
        // ========================================================================
        public static FrameworkElement Icon(string id, Brush ink)
        {
            // The icons do not go through Add, so they belong to no layer and keep default hit
            // testing. An unknown id returns an empty 44 × 26 canvas.
            var c = new Canvas { Width = 44, Height = 26 };
            // st gives a shape the ink stroke at 1.3 px, adds it to the canvas and leaves its fill
            // unset, so these icons are outlines unless a case fills them itself.
            Func<Shape, Shape> st = sh => { sh.Stroke = ink; sh.StrokeThickness = 1.3; c.Children.Add(sh); return sh; };
            Action<double, double, double, double> box = (x, y, w, h) =>
            {
                var r = new Rectangle { Width = w, Height = h };
                Canvas.SetLeft(r, x); Canvas.SetTop(r, y); st(r);
            };
            Action<double, double, double, double> line = (x1, y1, x2, y2) =>
                st(new System.Windows.Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 });
            Action<double, double, double> circ = (cx, cy, r) =>
            {
                var e = new Ellipse { Width = 2 * r, Height = 2 * r };
                Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r); st(e);
            };
            switch (id)
            {
                case "bench":                                // a seat slab, and the two legs
                    box(3, 7, 38, 12); line(3, 10, 41, 10); line(16, 7, 16, 19); line(29, 7, 29, 19);
                    break;
                case "wall":                                  // a wall, with the seat-line dashed
                    box(2, 8, 40, 8);
                    var d = new Rectangle { Width = 36, Height = 7, StrokeDashArray = new DoubleCollection { 2, 2 } };
                    Canvas.SetLeft(d, 4); Canvas.SetTop(d, 16); st(d);
                    break;
                case "grate":                                 // a tree ring: ring, grate, open core
                    circ(22, 13, 11); circ(22, 13, 4);        // the grate, then the open part
                    line(22, 2, 22, 9); line(22, 17, 22, 24); line(11, 13, 18, 13); line(26, 13, 33, 13);
                    break;
                case "bin":
                    circ(22, 13, 9); circ(22, 13, 6); break;  // the drum, and its lid
                case "boll":                                   // a post in its base ring
                    // The post is filled with ink and added directly, so it has no stroke, unlike
                    // the dashed base ring drawn by st.
                    var post = new Ellipse { Width = 9, Height = 9, Fill = ink };
                    Canvas.SetLeft(post, 17.5); Canvas.SetTop(post, 8.5); c.Children.Add(post);
                    var baseR = new Ellipse { Width = 16, Height = 16, StrokeDashArray = new DoubleCollection { 2, 2 } };
                    Canvas.SetLeft(baseR, 14.0); Canvas.SetTop(baseR, 5.0); st(baseR);
                    break;
                case "cyc":                                    // a hoop
                    var hoop = new PathFigure { StartPoint = new Point(10, 24) };
                    hoop.Segments.Add(new LineSegment(new Point(10, 8), true));
                    hoop.Segments.Add(new QuadraticBezierSegment(new Point(10, 4), new Point(14, 4), true));
                    hoop.Segments.Add(new LineSegment(new Point(30, 4), true));
                    hoop.Segments.Add(new QuadraticBezierSegment(new Point(34, 4), new Point(34, 8), true));
                    hoop.Segments.Add(new LineSegment(new Point(34, 24), true));
                    var hg = new PathGeometry(); hg.Figures.Add(hoop); st(new System.Windows.Shapes.Path { Data = hg });
                    break;
                case "plant":                                  // a container
                    // The soil is an ink fill at 25% opacity, added without a stroke.
                    box(5, 5, 34, 16); var soil = new Rectangle { Width = 28, Height = 10, Fill = ink, Opacity = 0.25 };
                    Canvas.SetLeft(soil, 8); Canvas.SetTop(soil, 8); c.Children.Add(soil); break;
                case "table":                                  // a top and the two bench plates either side of it
                    // Three stacked plates: a bench, the wider top, and another bench.
                    box(8, 1, 28, 5); box(5, 9, 34, 8); box(8, 20, 28, 5); break;
            }
            return c;
        }
    }
}
