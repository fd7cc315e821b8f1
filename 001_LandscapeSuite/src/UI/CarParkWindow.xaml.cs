/*
 * Shows one car park's outline on a zoomable, pannable canvas, lays every way the site allows on a
 * background task, and lets the user pick a layout and adjust the lay's choices before handing the
 * pick back through LayIt. Each choice lives in a field. Spec() folds those fields into a copy of
 * the base spec, Key() turns that into a cache key, and Recompute() either reuses a cached result
 * or starts a cancellable lay whose continuation is marshalled back to the dispatcher. Select()
 * then picks the layout to show from that result and measures its shade and dead-end cost once per
 * layout. Paint() rebuilds the side groups, redraws the stage and refreshes the bottom lines, in
 * that order. A version counter makes any lay result that arrives after a newer request, or after
 * the window closes, be cached but not shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Core;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing.CarParks;

namespace LandscapeSuite.UI
{
    /// <summary>The whole design of a car park in one window: the outline as a stage you can zoom
    /// and pan, every layout the site allows with its count and its shade, the choices the lay is
    /// run with, every value drawn from the Code Profile, and nothing drawn until Lay It hands the
    /// chosen way back through <see cref="LayIt"/>. The lay itself runs off the UI thread.</summary>
    public partial class CarParkWindow : Window
    {
        /// <summary>
        /// Parses a hex colour into a solid brush and freezes it, so the brush is immutable and one
        /// instance can be shared by every path that uses it.
        /// </summary>
        static Brush Fz(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        // The stage's ink on its dark field: grey paving, light lines, the lit group blue, the islands
        // and trees green, the warnings amber.
        static readonly Brush SArea = Fz("#2B2B2B"), SEdge = Fz("#B0B0B0"), SPave = Fz("#3A3A3A");
        /// <summary>
        /// The paving colour while the Aisles or Zones group is lit or hovered.
        /// </summary>
        static readonly Brush SPaveLit = Fz("#2F4A66");
        static readonly Brush SLine = Fz("#C9CFD6"), SLit = Fz("#4880BC"), SIsl = Fz("#2F4032");
        static readonly Brush SGreen = Fz("#6FAE72"), SAmber = Fz("#D3A03F");
        /// <summary>
        /// These eight-digit forms carry the alpha first, so these fills are translucent and the
        /// paving and markings show through the special bays and zones.
        /// </summary>
        static readonly Brush SAcc = Fz("#385B8CFF"), SZone = Fz("#1F5B8CFF"), SEv = Fz("#334FA06A"), SFam = Fz("#33B08A4A");
        static readonly Brush STree = Fz("#1A6FAE72"), SSight = Fz("#7FA3CC"), SGrey = Fz("#7E8791"), SDoor = Fz("#E6E6E6");
        // The roles that are bays.
        static readonly HashSet<string> Bayish = new HashSet<string> { "bay", "ev", "fam", "acc" };
        /// <summary>
        /// Every number written into the UI or into the cache key goes through the invariant
        /// culture, so the key text does not change with the user's regional settings.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The view
        double _ox, _oy, _k = 1;
        /// <summary>
        /// Set by Fit. Fit runs only once, on the first size change with a real width, so later
        /// resizes keep the user's zoom and pan.
        /// </summary>
        bool _fitted;
        /// <summary>
        /// -1 means Auto for each of these. An angle of -1 lets the result's kept layout stand, and
        /// an accessible count of -1 lets the lay place as many as it needs.
        /// </summary>
        int _angle = -1, _every = -1, _acc = -1;             // -1 Auto
        /// <summary>
        /// The name of a way picked from the gallery or the Zones list, or empty. Select clears it
        /// when no way in the current result that fits has that name.
        /// </summary>
        string _force = "";
        string _kind = "Planting";                           // how every island that can is laid
        string _treeId = "", _treeName = "";                 // the selected species and what was used for it
        string _lone = "Painted";                            // an island under the least, with no bay beside it
        string _edges = "None";                              // the aisles along a wall or the outline, kerbed or painted
        string _middle = "Divider";                          // the middle of a two-way bend
        /// <summary>
        /// The marks the user has toggled. CarParkScreens.Flags reduces them to one flag per site
        /// edge for drawing and for the cache key.
        /// </summary>
        List<LayPt> _screens = new List<LayPt>();            // the edges the drawing asks a continuous screen of
        /// <summary>
        /// _dragFrom is null while no button is down. _downAt is the press point used for the click
        /// threshold, and _dragged tells a pan from a click when the button comes up.
        /// </summary>
        Point? _dragFrom; Point _downAt; bool _dragged;

        /// <summary>
        /// A private copy of the caller's spec. Spec() copies it again for every lay, so the
        /// window's choices never touch it.
        /// </summary>
        readonly CarParkSpec _base;
        /// <summary>
        /// Replaced when the Code Profile window closes, and read by every lay, label and drawing
        /// step.
        /// </summary>
        CarParkProfile _profile;
        string _profileWhy;
        readonly string _unit;
        /// <summary>
        /// Millimetres per drawing unit for Len. Any value that is not positive becomes 1.
        /// </summary>
        readonly double _mmPerU;
        /// <summary>
        /// Null for a new car park. This decides the title, the heading and the Lay button's text.
        /// </summary>
        readonly CarParkRecord _rec;
        /// <summary>Hands the chosen way back to the command that lays it.</summary>
        public Action<CarParkResult, CarParkEdits> LayIt;

        // The lay: off the UI thread, every way at once, cached by the spec it was laid with.
        int _ev, _fam;
        /// <summary>
        /// Zero or less means the profile's crown is used. It feeds both the tree circles and the
        /// shade measurement.
        /// </summary>
        double _crown;                         // the species' crown, over the profile's when set
        double _strip;                        // the strip between the rows, 0 none
        int _stripEvery;                      // 0 all, else one between every n rows
        /// <summary>
        /// The result being shown. It is null before the first lay returns, and after a lay fails.
        /// </summary>
        CarParkResult _res;
        /// <summary>
        /// Keyed by Key(spec). It holds every finished lay of this window, including lays that were
        /// superseded before they finished.
        /// </summary>
        readonly Dictionary<string, CarParkResult> _cache = new Dictionary<string, CarParkResult>();
        /// <summary>
        /// The crown each layout's shade was last measured with, keyed by the layout object itself,
        /// so an unchanged crown skips the measurement.
        /// </summary>
        readonly Dictionary<CarParkLayout, double> _shadeAt = new Dictionary<CarParkLayout, double>();
        /// <summary>
        /// The dead-end counts per layout object, worked out once by Select.
        /// </summary>
        readonly Dictionary<CarParkLayout, CarParkEdits> _deadOf = new Dictionary<CarParkLayout, CarParkEdits>();
        CarParkEdits _dead = new CarParkEdits();
        /// <summary>
        /// The layout on the stage. It is null when nothing fits, when the lay failed, or before
        /// the first lay.
        /// </summary>
        CarParkLayout _sel;
        string _err = "";
        /// <summary>
        /// The generation counter. Every Recompute and the Closed handler increment it, and a
        /// continuation shows its result only if the counter still holds the value taken when its
        /// lay began.
        /// </summary>
        int _ver;
        /// <summary>
        /// _laying means a result is awaited for the current choices. _busy means a lay task is
        /// running. _pending means a newer Recompute asked for a lay while one was running.
        /// </summary>
        bool _laying, _busy, _pending;
        /// <summary>
        /// How long the last shown lay took, in milliseconds, shown in the stage hint.
        /// </summary>
        long _ms;
        /// <summary>
        /// The token source of the running lay, cancelled when a newer request arrives or the
        /// window closes.
        /// </summary>
        CancellationTokenSource _cts;

        // The groups: the one lit, the one pointed at, the ones folded.
        string _lit = "layouts";
        /// <summary>
        /// The group under the pointer. While it is not empty it overrides _lit for what lights on
        /// the stage and what the guide line says.
        /// </summary>
        string _hover = "";
        /// <summary>
        /// The Zones group starts folded. Other groups unfold by default, since TryGetValue leaves
        /// false for a missing key.
        /// </summary>
        readonly Dictionary<string, bool> _fold = new Dictionary<string, bool> { { "zones", true } };

        public CarParkWindow(CarParkSpec spec, CarParkProfile profile, string profileWhy, string unit,
                             double mmPerU, CarParkRecord rec, CarParkEdits edits)
        {
            InitializeComponent();
            // An owner that cannot be set is skipped, and the window then opens unowned.
            try { SetOwner(); } catch { }
            Hn.FitScreen(this);

            // The outline, holes and door come only from this copy, and every later spec is copied
            // from it.
            _base = spec.Copy();
            _profile = profile ?? new CarParkProfile();
            _profileWhy = profileWhy ?? "";
            _unit = string.IsNullOrEmpty(unit) ? "mm" : unit;
            _mmPerU = mmPerU > 0 ? mmPerU : 1;
            _rec = rec;
            // An empty island kind becomes Planting, matching the field's default.
            _angle = spec.Angle; _every = spec.IslandsEvery; _kind = string.IsNullOrEmpty(spec.IslandKind) ? "Planting" : spec.IslandKind;
            _acc = spec.Accessible; _ev = spec.Ev; _fam = spec.Family; _force = spec.Force ?? "";
            _strip = spec.StripMm; _stripEvery = Math.Max(0, spec.StripEvery);
            // Any lone-island value other than "None" is treated as Painted.
            _lone = spec.LoneIsland == "None" ? "None" : "Painted";
            _edges = string.IsNullOrEmpty(spec.AisleEdges) ? "None" : spec.AisleEdges;
            _middle = string.IsNullOrEmpty(spec.BendMiddle) ? "Divider" : spec.BendMiddle;
            // Saved edits bring back the tree species and its crown. Without edits, _crown stays 0
            // and the profile's crown is used.
            if (edits != null) { _treeId = edits.TreeId; _treeName = edits.TreeName; _crown = edits.CrownMm; }
            // Saved edits' screens win when there are any. Otherwise the spec's screens are used,
            // or none. Either way the list is copied, so toggling never alters the source.
            _screens = new List<LayPt>(edits != null && edits.Screens.Count > 0 ? edits.Screens : (spec.Screens ?? new List<LayPt>()));

            UnitText.Text = _unit;
            Title = rec != null ? "Car Park · " + rec.Name : "Car Park";
            // A new car park shows its site area, for example "A New Car Park · 2,500 m² inside
            // the outline".
            NameText.Text = rec != null ? "" + rec.Name + " · laid " + rec.Layout : "A New Car Park · " + Area() + " inside the outline";
            LayBtn.Content = rec != null ? "Lay the Car Park Again" : "Lay the Car Park";
            Toolbar();

            // The stage is fitted once it first has a width, and redrawn on every resize.
            Stage.SizeChanged += (s, e) => { if (!_fitted && Stage.ActualWidth > 0) Fit();  DrawStage(); };
            Stage.MouseWheel += Stage_Wheel; Hn.SetOwnsWheel(Stage, true);
            // Both buttons start a press, so either can pan. Only a left click without a drag
            // inspects a piece in Stage_Up.
            Stage.MouseLeftButtonDown += Stage_Down; Stage.MouseRightButtonDown += Stage_Down;
            Stage.MouseMove += Stage_Move;
            Stage.MouseLeftButtonUp += Stage_Up; Stage.MouseRightButtonUp += Stage_Up;
            // Bumping the version makes any continuation still in flight return without painting a
            // closed window, and the cancel asks the running lay to stop.
            Closed += (s, e) => { _ver++; try { if (_cts != null) _cts.Cancel(); } catch { } };
            // The first lay starts only after every handler is attached, so its result can paint
            // the stage.
            Recompute();
        }

        // The window is owned by AutoCAD's main window, so it stays above the editor.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void SetOwner()
        {
            // NoInlining keeps the AutoCAD call in its own method, so a failure to reach AutoCAD's
            // main window surfaces at the call inside the constructor's try.
            new System.Windows.Interop.WindowInteropHelper(this).Owner = AcadApp.MainWindow.Handle;
        }
        // Coordinates
        Point S(LayPt p) { return new Point((p.X - _ox) * _k, (_oy - p.Y) * _k); }          // drawing → screen
        /// <summary>
        /// The exact inverse of S. Wheel zoom and click hit-testing rely on this to map the cursor
        /// back into the drawing.
        /// </summary>
        LayPt W(Point s) { return new LayPt(s.X / _k + _ox, _oy - s.Y / _k); }              // screen → drawing
        /// <summary>
        /// Divides the outline's area by 1,000,000, so a site of 2,500,000,000 comes out as "2,500
        /// m²".
        /// </summary>
        string Area() { return Math.Round(CarParkGeom.Area(_base.Site) / 1000000).ToString("#,0", Inv) + " m²"; }
        string Len(double mm, bool unit = true) { return CarParkPlacer.Len(mm, _mmPerU, _unit, unit); }
        /// <summary>
        /// A share from 0 to 1 rounded to whole percent, for example 0.234 becomes "23 %".
        /// </summary>
        static string Pct(double v) { return Math.Round(v * 100).ToString(Inv) + " %"; }

        // The toolbar: the Code Profile the lay is run with.
        void Toolbar()
        {
            ToolRight.Children.Clear();
            // "yours" counts the profile's overridden values and "to fill" its unconfirmed keys.
            // Either count turns the button amber below.
            int yours = _profile.Overridden.Count, toFill = _profile.UnconfirmedKeys.Count();
            string text = "Code Profile: " + _profile.Name + (yours > 0 ? " · " + yours + " yours" : "") + (toFill > 0 ? " · " + toFill + " to fill" : "") + " ▾";
            var btn = Hn.ToolBtn(this, text, "the numbers this car park is laid with — open the Code Profile" + (_profileWhy.Length > 0 ? " (" + _profileWhy + ")" : ""), null, () =>
            {
                var w = new CodeProfileWindow { Owner = this };
                w.Closed += (s, e) =>
                {
                    string why;
                    // The profile is resolved again after its window closes, since the user may
                    // have changed values there.
                    _profile = CarParkProfile.Resolve(out why);
                    _profileWhy = why ?? "";
                    // Cached lays, shade and dead-end counts all depend on the profile, so all
                    // three caches are emptied before the toolbar is rebuilt and the lay is run
                    // again.
                    _cache.Clear(); _shadeAt.Clear(); _deadOf.Clear();
                    Toolbar();
                    Recompute();
                };
                w.Show();
            });
            if (yours > 0 || toFill > 0) btn.Foreground = Hn.Br(this, "HnAmber");
            ToolRight.Children.Add(btn);
        }

        void Fit()
        {
            // Fits the site together with the paved entry points, so an entrance reaching past the
            // outline stays in view. A zero-sized stage or an empty site leaves the view unfitted.
            double w = Stage.ActualWidth, h = Stage.ActualHeight;
            if (w <= 0 || h <= 0 || _base.Site.Count == 0) return;
            var pts = new List<LayPt>(_base.Site);
            List<LayPt> fill, pavedPts; CarParkLive.Entry(_base, _profile, out fill, out pavedPts);
            pts.AddRange(pavedPts);
            double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            // A width or height of at least 1 avoids dividing by zero on a degenerate box, and a
            // pad of 0.06 leaves 6 % of the box on each side.
            double bw = Math.Max(1, x1 - x0), bh = Math.Max(1, y1 - y0), pad = 0.06;
            // Takes the tighter of the two scales. Example: an 800 × 600 stage and a 40000 × 20000
            // box give 800 / 44800 ≈ 0.0179 against 600 / 22400 ≈ 0.0268, so _k is 0.0179.
            _k = Math.Min(w / (bw * (1 + 2 * pad)), h / (bh * (1 + 2 * pad)));
            double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            // Places the origin so the box's centre lands at the stage's centre.
            _ox = cx - w / (2 * _k); _oy = cy + h / (2 * _k);
            _fitted = true;
        }

        StreamGeometry Polys(IEnumerable<IList<LayPt>> polys, bool closed = true)
        {
            // Even-odd filling means any figure lying inside another in the same geometry is cut
            // out of it rather than filled twice.
            var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var c = g.Open())
                foreach (var p in polys)
                {
                    // Null figures and single points are skipped. Two points suffice here, so open
                    // two-point lines such as screen edges can be drawn.
                    if (p == null || p.Count < 2) continue;
                    // The same flag both fills and closes the figure, so open geometries draw as
                    // lines only.
                    c.BeginFigure(S(p[0]), closed, closed);
                    for (int i = 1; i < p.Count; i++) c.LineTo(S(p[i]), true, false);
                }
            g.Freeze(); return g;
        }

        StreamGeometry Rounded(IEnumerable<CarParkShape> shapes)
        {
            // Each shape adds its outline and then each of its holes as figures of one geometry,
            // so even-odd filling cuts the holes out.
            var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var c = g.Open())
                foreach (var s in shapes)
                    foreach (var a in new List<CarParkIslandBlock.Rounded> { s.Outline }.Concat(s.Holes))
                    {
                        if (a == null || a.Pts.Count < 2) continue;
                        int n = a.Pts.Count; c.BeginFigure(S(a.Pts[0]), s.Closed, s.Closed);
                        for (int i = 0; i < n; i++)
                        {
                            // An open shape has no closing segment, so the loop stops before the
                            // last vertex wraps to the first.
                            if (i == n - 1 && !s.Closed) break;
                            // On a closed shape's last segment, B wraps to the first point.
                            LayPt A = a.Pts[i], B = a.Pts[(i + 1) % n];
                            // A vertex without a bulge entry is treated as a straight segment.
                            double bg = i < a.Bulges.Count ? a.Bulges[i] : 0;
                            // A straight closing segment is left to the figure's closed flag, so
                            // LineTo runs only for the segments before the last.
                            if (Math.Abs(bg) < 1e-9) { if (i < n - 1) c.LineTo(S(B), true, false); }
                            else
                            {
                                // bulge = tan(sweep/4); the radius on screen takes the zoom
                                double sweep = 4 * Math.Atan(bg), rMm = CarParkGeom.Dist(A, B) / (2 * Math.Sin(Math.Abs(sweep) / 2));
                                double rPx = rMm * _k;
                                // The large-arc flag is set once the sweep passes half a turn.
                                // Because S flips y, the sense of the arc flips too, so a positive
                                // bulge is drawn Clockwise on screen.
                                c.ArcTo(S(B), new Size(rPx, rPx), 0, Math.Abs(sweep) > Math.PI, bg > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
                            }
                        }
                    }
            g.Freeze(); return g;
        }

        void Add(Geometry g, Brush fill, Brush stroke, double w, bool dash = false)
        {
            // Paths ignore hit-testing so the stage itself receives every mouse event. Because
            // paths are added in order, each later call draws over the earlier ones.
            var p = new Path { Data = g, Fill = fill, Stroke = stroke, StrokeThickness = w, IsHitTestVisible = false };
            if (dash) p.StrokeDashArray = new DoubleCollection { 5, 3 };
            Stage.Children.Add(p);
        }

        // Drawing

        void DrawStage()
        {
            // The stage is rebuilt from nothing on every call, so the order of the Add calls below
            // is the stacking order.
            Stage.Children.Clear();
            // Nothing is drawn until Fit has set the scale.
            if (!_fitted) return;
            // The hovered group wins over the lit one for what lights up.
            string onlyScreen = _hover.Length > 0 ? _hover : _lit;
            Add(Polys(new[] { _base.Site }), SArea, null, 0);
            foreach (var h in _base.Holes) Add(Polys(new[] { h }), Fz("#1F1F1F"), SGrey, 1);
            // The paved ground of the entrance, under the lot.
            List<LayPt> ring, pavedPts; CarParkLive.Entry(_base, _profile, out ring, out pavedPts);
            if (pavedPts.Count > 2) Add(Polys(new[] { pavedPts }), SPave, SGrey, 0.8);
            if (_sel != null)
            {
                var pieces = _sel.Pieces;                                  // local, for the lambdas below
                // Takes the quads of one role from the selected layout's pieces.
                Func<string, IEnumerable<IList<LayPt>>> q = r => pieces.Where(x => x.Role == r).Select(x => x.Q);
                bool showFlow = onlyScreen == "flow", showIslands = onlyScreen == "islands", showBays = onlyScreen == "bays";
                bool showSpecial = onlyScreen == "special", showZones = onlyScreen == "zones";
                // The rounded shapes, filleted by the profile's island_fillet (1000 when unset).
                var detail = CarParkPreview.Shapes(_sel, _profile["island_fillet"] >= 0 ? _profile["island_fillet"] : 1000);
                // The paving, lit while Aisles or Zones is pointed at.
                Add(Rounded(detail.Where(x => x.Role == "pave")), showFlow || showZones ? SPaveLit : SPave, null, 0);
                // The raised kerb strips and dividers.
                Add(Polys(q("kerbstrip").Concat(q("divider"))), SGrey, null, 0);
                // The painted strips.
                Add(Polys(q("paintstrip")), SLine, null, 0);
                Add(Polys(q("gore")), null, SLine, 0.6);
                Add(Polys(q("midline"), false), null, SLine, 0.8, true);
                // Turn areas take an amber, heavier dashed edge while Aisles is shown.
                Add(Polys(q("turn")), SPave, showFlow ? SAmber : SGrey, showFlow ? 1.4 : 0.6, true);
                Add(Rounded(detail.Where(x => x.Role == "island")), SIsl, showIslands ? SLit : SGreen, showIslands ? 1.6 : 0.8);
                Add(Rounded(detail.Where(x => x.Role == "offer")), SIsl, SAmber, 1.0, true);
                Add(Rounded(detail.Where(x => x.Role == "stripe")), null, SLine, 0.6);
                Add(Polys(q("acc")), SAcc, null, 0);
                Add(Polys(q("zone")), SZone, null, 0);
                Add(Polys(q("ev")), SEv, null, 0);
                Add(Polys(q("fam")), SFam, null, 0);
                // Each bay's marking, three sides, its entrance open.
                var bayQuads = pieces.Where(x => Bayish.Contains(x.Role) && x.Q.Count == 4)
                                     .Select(x => new List<LayPt> { x.Q[0], x.Q[3], x.Q[2], x.Q[1] });
                Add(Polys(bayQuads, false), null, showBays ? SLit : SLine, showBays ? 1.3 : 0.7);
                // The special bays keep their strokes; a zone's edge row lights while Zones is on.
                if (showSpecial) Add(Polys(pieces.Where(x => x.Role == "acc" || x.Role == "ev" || x.Role == "fam").Select(x => x.Q)), null, SLit, 1.6);
                // The edge rows of a zones layout, lit while Zones is pointed at.
                if (showZones && _sel.Family == "zones")
                {
                    // Edge rows are matched to pieces by row id.
                    var edge = new HashSet<string>(_sel.EdgeRows.Select(r => r.Id));
                    Add(Polys(pieces.Where(x => Bayish.Contains(x.Role) && edge.Contains(x.Row)).Select(x => x.Q)), null, SLit, 1.4);
                }
                // The trees, to scale: the species' crown, else the profile's.
                double hCrown = (_crown > 0 ? _crown : _profile["crown"]) / 2;
                var trees = new GeometryGroup();
                foreach (var p in _sel.Trees) { Point a = S(p); trees.Children.Add(new EllipseGeometry(a, hCrown * _k, hCrown * _k)); }
                trees.Freeze();
                Add(trees, showIslands ? Fz("#2A6FAE72") : STree, SGreen, showIslands ? 1 : 0.5);
                // The flow arrows, each with its head.
                var arrows = new StreamGeometry();
                using (var c = arrows.Open())
                    foreach (var a in _sel.Arrows)
                    {
                        // Each arrow's shaft runs 1500 drawing units either side of its point
                        // along its angle. The head's two barbs start 600 back and 600 to each
                        // side and meet at the tip.
                        double al = 1500, cs = Math.Cos(a.AngleRad), sn = Math.Sin(a.AngleRad);
                        // Rotates a local offset (u along the arrow, v across it) by the arrow's
                        // angle, then moves it to the arrow's point.
                        Func<double, double, LayPt> RP = (u, v) => new LayPt(a.At.X + u * cs - v * sn, a.At.Y + u * sn + v * cs);
                        c.BeginFigure(S(RP(-al, 0)), false, false); c.LineTo(S(RP(al, 0)), true, false);
                        c.BeginFigure(S(RP(al * 0.4, al * 0.4)), false, false); c.LineTo(S(RP(al, 0)), true, false);
                        c.LineTo(S(RP(al * 0.4, -al * 0.4)), true, false);
                    }
                arrows.Freeze();
                Add(arrows, null, showFlow ? SLit : SGrey, showFlow ? 1.4 : 0.9);
                // Dead ends are ringed only while Aisles is shown, and at a fixed 18 px whatever
                // the zoom.
                if (showFlow)                                               // each dead end, ringed
                    foreach (var d in CarParkLive.DeadEnds(_sel))
                    {
                        Point p = S(d);
                        var ring2 = new Ellipse { Width = 18, Height = 18, Stroke = SAmber, StrokeThickness = 1.6, IsHitTestVisible = false };
                        // The ring is offset by half its size so its centre sits on the point.
                        Canvas.SetLeft((UIElement)ring2, p.X - 9); Canvas.SetTop((UIElement)ring2, p.Y - 9);
                        Stage.Children.Add(ring2);
                    }
                foreach (var b in _sel.Bends.Where(x => x.Tight))           // the bends the site gives no more room
                {
                    // Bend points are held in the layout's frame, so they are turned into world
                    // points before S maps them to the screen.
                    Point p = S(_sel.Frame.ToWorld(b.At));
                    var ring2 = new Ellipse { Width = 22, Height = 22, Stroke = SAmber, StrokeThickness = 1.8, IsHitTestVisible = false, ToolTip = b.Name };
                    Canvas.SetLeft((UIElement)ring2, p.X - 11); Canvas.SetTop((UIElement)ring2, p.Y - 11);
                    Stage.Children.Add(ring2);
                }
            }
            // The entrance's own triangle, on top, in its own colour.
            if (ring.Count == 3) Add(Polys(new[] { ring }), null, SSight, 1, true);
            // The outline is drawn a second time, unfilled, so its edge sits over everything drawn
            // since.
            Add(Polys(new[] { _base.Site }), null, SEdge, 1.4);                 // the outline, on top
            // The screens the drawing asks for, each its whole edge in the stage's own green.
            bool[] on = CarParkScreens.Flags(_base.Site, _screens);
            var lines = new List<IList<LayPt>>();
            for (int i = 0; i < _base.Site.Count && i < on.Length; i++)
                if (on[i]) lines.Add(new List<LayPt> { _base.Site[i], _base.Site[(i + 1) % _base.Site.Count] });
            // Screen edges light while Screen is shown and stay green otherwise, at 3 px so they
            // stand out from the outline.
            if (lines.Count > 0) Add(Polys(lines, false), null, (onlyScreen == "screen") ? SLit : SGreen, 3);
            if (_base.Door != null)                                             // the door
            {
                Point d = S(_base.Door.Value);
                // drawn as a small filled square
                var sq = new Rectangle { Width = 8, Height = 8, Fill = SDoor, IsHitTestVisible = false };
                Canvas.SetLeft((UIElement)sq, d.X - 4); Canvas.SetTop((UIElement)sq, d.Y - 4);
                Stage.Children.Add(sq);
            }
            // Once no lay is running and no layout is selected, the reason is centred on the
            // stage: the lay's error if there is one, otherwise the result's refusal.
            if (_sel == null && !_laying)
            {
                var note = new Border { Background = Hn.Br(this, "HnPanel"), BorderBrush = Hn.Br(this, "HnDelta"),
                    BorderThickness = new Thickness(1), Padding = new Thickness(12, 8, 12, 8),
                    MaxWidth = Math.Max(200, Stage.ActualWidth * 0.7),
                    Child = new TextBlock { Text = "Nothing fits: " + (_err.Length > 0 ? _err : (_res != null ? _res.Refusal : "")),
                        TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, "HnInk"), FontSize = 12 } };
                // Measuring first fills DesiredSize, which the centring below needs. The note is
                // kept at least 8 px from the stage's edges.
                note.Measure(new Size(note.MaxWidth, double.PositiveInfinity));
                Canvas.SetLeft((UIElement)note, Math.Max(8, (Stage.ActualWidth - note.DesiredSize.Width) / 2));
                Canvas.SetTop((UIElement)note, Math.Max(8, (Stage.ActualHeight - note.DesiredSize.Height) / 2));
                Stage.Children.Add(note);
            }
        }

        /// <summary>A small picture of one layout for the gallery: the site, its paved ways, its
        /// islands and its bays.</summary>
        FrameworkElement Thumb(CarParkLayout L, double w, double h)
        {
            // A thumbnail has its own scale, fitted to the site alone with a 3 px margin, so it
            // does not depend on the stage's zoom.
            var c = new Canvas { Width = w, Height = h, ClipToBounds = true };
            if (L == null || _base.Site.Count == 0) return c;
            double x0 = _base.Site.Min(p => p.X), x1 = _base.Site.Max(p => p.X), y0 = _base.Site.Min(p => p.Y), y1 = _base.Site.Max(p => p.Y);
            // Example: a 112 × 60 tile and a 40000 × 20000 site give 106 / 40000 = 0.00265 against
            // 54 / 20000 = 0.0027, so k is 0.00265.
            double k = Math.Min((w - 6) / Math.Max(1, x1 - x0), (h - 6) / Math.Max(1, y1 - y0)),
                ox = (x0 + x1) / 2 - w / (2 * k), oy = (y0 + y1) / 2 + h / (2 * k);
            Func<LayPt, Point> S2 = p => new Point((p.X - ox) * k, (oy - p.Y) * k);
            Func<IEnumerable<IList<LayPt>>, Geometry> g = polys =>
            {
                var sg = new StreamGeometry();
                using (var sc = sg.Open())
                    foreach (var p in polys)
                    {
                        // Thumbnail polygons need at least three points and are always closed and
                        // filled.
                        if (p == null || p.Count < 3) continue;
                        sc.BeginFigure(S2(p[0]), true, true);
                        for (int i = 1; i < p.Count; i++) sc.LineTo(S2(p[i]), true, false);
                    }
                sg.Freeze(); return sg;
            };
            c.Children.Add(new System.Windows.Shapes.Path { Data = g(new[] { _base.Site }), Fill = SArea, Stroke = SGrey, StrokeThickness = 0.6 });
            // the aisles and ways, then the islands, then the bays.
            c.Children.Add(new System.Windows.Shapes.Path { Data = g(L.Pieces.Where(x => x.Role == "aisle" || x.Role == "entry" || x.Role == "ring").Select(x => x.Q)), Fill = SPave });
            c.Children.Add(new System.Windows.Shapes.Path { Data = g(L.Pieces.Where(x => x.Role == "island" || x.Role == "end" || x.Role == "offer" || x.Role == "strip").Select(x => x.Q)), Fill = SGreen });
            c.Children.Add(new System.Windows.Shapes.Path { Data = g(L.Pieces.Where(x => Bayish.Contains(x.Role)).Select(x => x.Q)), Fill = Fz("#8A9099") });
            return c;
        }

        // Mouse

        void Stage_Wheel(object sender, MouseWheelEventArgs e)
        {
            // Zooms about the cursor. The drawing point under the cursor is held while _k changes
            // by a factor of 1.2, then the origin is solved so that point is still under the
            // cursor.
            var at = e.GetPosition(Stage); var w = W(at);
            // Example: _k 0.02 becomes 0.024 on a wheel up and about 0.0167 on a wheel down.
            _k *= e.Delta > 0 ? 1.2 : 1 / 1.2;
            _ox = w.X - at.X / _k; _oy = w.Y + at.Y / _k;
            DrawStage(); e.Handled = true;
        }

        void Stage_Down(object sender, MouseButtonEventArgs e)
        {
            // Capturing the mouse keeps move and up events coming while the pointer leaves the
            // stage mid-drag.
            _dragFrom = e.GetPosition(Stage); _downAt = _dragFrom.Value; _dragged = false; Stage.CaptureMouse();
        }

        void Stage_Move(object sender, MouseEventArgs e)
        {
            if (_dragFrom == null) return;
            var p = e.GetPosition(Stage); var d = p - _dragFrom.Value;
            // Panning starts only once the pointer has moved 4 px or more in x plus y, so a move
            // of (2, 1) from the press is still a click.
            if (!_dragged && Math.Abs(p.X - _downAt.X) + Math.Abs(p.Y - _downAt.Y) < 4) return;
            _dragged = true;
            // Dragging right moves the origin left in the drawing. The y term adds because screen
            // y runs down.
            _ox -= d.X / _k; _oy += d.Y / _k; _dragFrom = p;
            DrawStage();
        }

        void Stage_Up(object sender, MouseButtonEventArgs e)
        {
            Stage.ReleaseMouseCapture();
            bool click = !_dragged; _dragFrom = null;
            // Only a left click that never became a drag, with a layout on the stage, inspects a
            // piece.
            if (!click || _sel == null || e.ChangedButton != MouseButton.Left) return;
            var w = W(e.GetPosition(Stage));
            // Takes the first bay or island-like piece whose quad holds the clicked point. Aisles
            // and paving are not inspected.
            var hit = _sel.Pieces.FirstOrDefault(x => (Bayish.Contains(x.Role) || x.Role == "island" || x.Role == "offer" || x.Role == "strip" || x.Role == "end") && CarParkGeom.InPoly(w, x.Q));
            // A miss puts back the lit group's guide text.
            if (hit == null) { ShowGuide(_lit); return; }
            // Counts only the bays in the hit piece's row, whatever their kind.
            int count = _sel.Pieces.Count(x => x.Row == hit.Row && Bayish.Contains(x.Role));
            var what = hit.Role == "acc" ? "Accessible" : hit.Role == "ev" ? "EV" : hit.Role == "fam" ? "Family" : hit.Role == "bay" ? "Standard" : "an island";
            GuideLine.Text = (string.IsNullOrEmpty(hit.Id) ? "" : hit.Id + " · ") + what
                + (string.IsNullOrEmpty(hit.Row) ? "" : " · in " + hit.Row + " (" + count + " bays)")
                + " · once laid, right-click it in the drawing ▸ Bay Type to change it";
        }

        // The lay

        CarParkSpec Spec()
        {
            // The lay is always run with Auto angle and no forced way, so one lay holds every way,
            // and picking a layout or an angle never needs a new lay. The choice is only written
            // in by Lay_Click.
            var s = _base.Copy();
            s.Angle = -1; s.Force = "";
            s.IslandsEvery = _every; s.IslandKind = _kind;
            s.Accessible = _acc; s.Ev = _ev; s.Family = _fam;
            // With no strip, the every-n value is written as 0, so an unused setting cannot split
            // the cache.
            s.StripMm = _strip; s.StripEvery = _strip > 0 ? _stripEvery : 0;
            s.AisleEdges = _edges; s.BendMiddle = _middle; s.LoneIsland = _lone;
            // A copy, so later toggles cannot change a spec already handed to a lay.
            s.Screens = new List<LayPt>(_screens);
            return s;
        }

        string Key(CarParkSpec s)
        {
            // Holds every field Spec() sets from the window, plus the profile as JSON. Screens
            // enter as per-edge flags, so two marks on the same edge share one entry. The "R"
            // format keeps the strip width exact, so nearby widths stay distinct.
            return string.Join(" ", CarParkScreens.Flags(s.Site, s.Screens).Select(f => f ? "1" : "0"))
                + "|" + s.IslandsEvery.ToString(Inv) + "|" + s.StripMm.ToString("R", Inv) + "|" + s.StripEvery.ToString(Inv)
                + "|" + s.AisleEdges + "|" + s.BendMiddle + "|" + s.IslandKind
                + "|" + s.Accessible.ToString(Inv) + "|" + s.Ev.ToString(Inv) + "|" + s.Family.ToString(Inv)
                + "|" + s.LoneIsland + "|" + _profile.ToJson();
        }

        void Recompute()
        {
            // Builds the spec from the current choices and its key before looking in the cache.
            var spec = Spec();
            string key = Key(spec);
            CarParkResult known;
            // On a hit, the version is still bumped, so a lay still running for older choices will
            // not replace this result when it returns.
            if (_cache.TryGetValue(key, out known))
            {
                _ver++;
                _res = known; _laying = false; _err = "";
                Select(); Paint();
                return;
            }
            // This lay's generation, captured for the continuation to compare against.
            int ver = ++_ver;
            _laying = true;
            // Paints straight away so the groups and lines show "laying" while the task runs.
            Paint();
            // One lay runs at a time. A newer request marks itself pending and cancels the running
            // one, and the continuation then calls Recompute again, which reads whatever the
            // fields hold by then.
            if (_busy)
            {
                _pending = true;
                try { if (_cts != null) _cts.Cancel(); } catch { }
                return;
            }
            _busy = true; _pending = false;
            // The profile is captured here so the task keeps using it even if _profile is replaced
            // mid-lay.
            var prof = _profile;
            var sw = Stopwatch.StartNew();
            // Each lay has its own token source. It is stored so a later request or the window's
            // closing can cancel it.
            var cts = _cts = new CancellationTokenSource();
            var ct = cts.Token;
            // The lay runs on the thread pool. Its continuation runs off the UI thread and only
            // posts the handling to the dispatcher, which then touches the window's fields.
            Task.Run(() => CarParkLive.Lay(spec, prof, ct), ct).ContinueWith(t =>
            {
                long ms = sw.ElapsedMilliseconds;
                try
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _busy = false;
                        // The task's aggregate is unwrapped to its base exception, so an
                        // OperationCanceledException thrown inside the lay counts as a cancel and
                        // not as a fault.
                        System.Exception fault = t.IsFaulted && t.Exception != null ? t.Exception.GetBaseException() : null;
                        bool cancelled = t.IsCanceled || fault is OperationCanceledException;
                        if (cancelled) fault = null;
                        else if (t.IsFaulted) Fault.Note("CarParkWindow — the lay failed", fault);
                        else if (t.Result != null) _cache[key] = t.Result;
                        // A pending request restarts before the version check, and only while the
                        // window is still loaded.
                        if (_pending && IsLoaded) { _pending = false; Recompute(); return; }
                        // A superseded or cancelled lay stops here, leaving _laying set for the
                        // lay that replaces it.
                        if (ver != _ver || cancelled) return;
                        _laying = false; _ms = ms; _err = "";
                        // A fault clears the result, so the groups and lines show the error text.
                        if (t.IsFaulted) { _err = fault != null ? fault.Message : "the lay failed"; _res = null; }
                        else _res = t.Result;
                        Select(); Paint();
                    }));
                }
                catch { }
            });
        }

        void Select()
        {
            // Cleared first, so a missing result or a result with no kept layout leaves nothing
            // selected.
            _sel = null;
            if (_res == null || _res.Kept == null) return;
            CarParkWay way = null;
            // A forced name must match a way that fits in the current result.
            if (_force.Length > 0) way = _res.Ways.FirstOrDefault(x => x.Ok && x.Name == _force);
            if (way == null) _force = "";
            if (way == null && _angle != -1)
                way = _res.Ways.Where(x => x.Ok && x.Layout != null && x.Layout.Angle == _angle)
                               .OrderByDescending(x => x.Bays).ThenByDescending(x => x.Shade).FirstOrDefault();
            // With no forced or angled pick, the result's own kept layout is shown.
            _sel = way != null ? way.Layout : _res.Kept;
            double crown = _crown > 0 ? _crown : _profile["crown"];
            double measuredAt;
            // The shade is measured again only when this layout has not been measured yet, was
            // measured with another crown, or still holds a negative shade. A failed measurement
            // is noted and not recorded.
            if (!_shadeAt.TryGetValue(_sel, out measuredAt) || Math.Abs(measuredAt - crown) > 1e-6 || _sel.Shade < 0)
            {
                try { CarParkLive.Shade(_res, _sel, crown); _shadeAt[_sel] = crown; }
                catch (System.Exception x) { Fault.Note("CarParkWindow — the shade was not measured", x); }
            }
            // Dead-end costs are worked out once per layout object. A failure is noted, and the
            // empty edits are still stored so it is not tried again.
            if (!_deadOf.TryGetValue(_sel, out _dead))
            {
                _dead = new CarParkEdits();
                try { CarParkLive.DeadEndCost(_dead, Spec(), _profile, _sel); }
                catch (System.Exception x) { Fault.Note("CarParkWindow — the dead ends' other way was not counted", x); }
                _deadOf[_sel] = _dead;
            }
        }

        void Paint()
        {
            // Groups are built before the lines because Lines ends with ShowGuide, which sets the
            // guide text last.
            BuildGroups();
            DrawStage();
            Lines();
        }

        // The bottom lines

        void Lines()
        {
            Brush ok = Hn.Br(this, "HnInk");
            CountLine.Foreground = ok; ShadeLine.Foreground = ok;
            // While a lay runs with nothing yet to show, the lines say so. A layout kept from
            // before still shows its counts.
            if (_laying && _sel == null)
            {
                CountLine.Text = "laying every way the site allows…"; CountLine.Foreground = Hn.Br(this, "HnInk3");
                ShadeLine.Text = "";
            }
            else if (_err.Length > 0)
            { CountLine.Text = "the lay failed: " + _err; CountLine.Foreground = Hn.Br(this, "HnDelta"); ShadeLine.Text = ""; }
            else if (_sel == null)
            {
                // The refusal comes from the result. With no result at all, only the prefix is
                // shown.
                CountLine.Text = "nothing fits — " + (_res != null ? _res.Refusal : "");
                CountLine.Foreground = Hn.Br(this, "HnDelta");
                ShadeLine.Text = "nothing will be drawn; change the outline or the entry and run LSCARPARK again";
            }
            else
            {
                // The counts of the selected layout. Family, skipped bays and corner turns appear
                // only when above zero.
                var c = _sel.C;
                CountLine.Text = c.All.ToString("#,0", Inv) + " bays · " + c.Std + " Standard · " + c.Acc + " Accessible · "
                    + c.Ev + " EV" + (c.Fam > 0 ? " · " + c.Fam + " Family" : "") + "  ·  "
                    + c.Islands + " islands" + (c.Skipped > 0 ? " · " + c.Skipped + " skipped on a bend" : "")
                    + (c.TurnBays > 0 ? " · the turns at the corners −" + c.TurnBays : "") + " · line paint " + Len(c.LineMm, true);
                // Shade at or over the profile's shade_share counts as met. A negative shade,
                // which means not measured, is shown as 0 %.
                double target = _profile["shade_share"]; bool met = _sel.Shade >= target;
                ShadeLine.Text = "Shade at maturity " + Pct(Math.Max(0, _sel.Shade)) + " of " + Math.Round(_sel.PavedM2).ToString("#,0", Inv)
                    + " m² paved · the profile asks " + Pct(target) + (met ? "  ✓" : " · nothing is planted yet: the islands are empty beds, the shade is what you plant");
                ShadeLine.Foreground = Hn.Br(this, met ? "HnOk" : "HnAmber");
            }
            // Lay needs a selected layout, no lay in progress, and a LayIt handler to call.
            LayBtn.IsEnabled = _sel != null && !_laying && LayIt != null;
            LayBtn.ToolTip = _sel == null ? (_laying ? "laying…" : "nothing fits — nothing to lay") : null;
            // Lets the tooltip explain why the button is disabled.
            ToolTipService.SetShowOnDisabled(LayBtn, true);
            var head = _rec != null ? _rec.Name : "A new car park";
            FootLine.Text = _sel == null ? head + " · " + (_laying ? "laying…" : "nothing fits")
                : head + " · " + _sel.Name + " · " + _sel.C.All + " bays"
                + (_force.Length == 0 && _angle == -1 && !string.IsNullOrEmpty(_res.RunnerUp) ? " (" + (_res.Margin >= 0 ? "+" : "") + _res.Margin + " over " + _res.RunnerUp + ")" : " · your pick")
                + (_sel.StripNote.Length > 0 ? " · " + _sel.StripNote : "")
                + " · nothing is drawn until " + LayBtn.Content;
            // Red when nothing fits, amber when the profile has overrides or the layout carries a
            // strip note, green otherwise.
            FootDot.Fill = Hn.Br(this, _sel == null ? "HnDelta" : (_profile.Overridden.Count > 0 || _sel.StripNote.Length > 0 ? "HnAmber" : "HnOk"));
            StageHint.Text = (_res != null && !_laying ? _res.Tried + " layouts laid in " + _ms + " ms · " : (_laying ? "laying… · " : ""))
                + "wheel to zoom · drag to pan · click a bay";
            ShowGuide(_hover.Length > 0 ? _hover : _lit);
        }

        // Laying it
        void Lay_Click(object sender, RoutedEventArgs e)
        {
            // Guards again, since the button's state may lag the fields.
            if (_sel == null || LayIt == null) return;
            try
            {
                var spec = Spec();
                // The chosen way and angle are written into the spec only here, so the laying
                // command reproduces the pick and not the automatic best.
                spec.Force = _sel.Name; spec.Angle = _angle;
                var result = new CarParkResult { Spec = spec, Profile = _profile, Site = _res.Site, Kept = _sel, Tried = _res.Tried };
                // Each way is copied, with Kept marking only the way whose layout object is the
                // one selected.
                foreach (var w in _res.Ways) result.Ways.Add(new CarParkWay { Name = w.Name, Family = w.Family, Why = w.Why, Bays = w.Bays, Shade = w.Shade, Ok = w.Ok, Kept = ReferenceEquals(w.Layout, _sel), Layout = w.Layout });
                // The runner-up: the first other way of another family, else any other way that fits.
                CarParkWay best = result.Ways.FirstOrDefault(x => x.Ok && !x.Kept && x.Family != _sel.Family) ?? result.Ways.FirstOrDefault(x => x.Ok && !x.Kept);
                // Example: 120 bays kept against a runner-up of 112 gives a margin of 8. A margin
                // can be negative when the pick has fewer bays.
                if (best != null) { result.RunnerUp = best.Name; result.Margin = _sel.C.All - best.Bays; }
                var edits = new CarParkEdits { TreeId = _treeId, TreeName = _treeName, CrownMm = _crown };
                edits.Screens.AddRange(_screens);
                LayIt(result, edits);
                // The window closes only after LayIt returns. If either throws, it stays open with
                // the message in the foot line.
                Close();
            }
            catch (System.Exception x) { Fault.Note("CarParkWindow — Lay the Car Park", x); FootLine.Text = "not laid: " + x.Message; }
        }

        void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        // The groups

        void BuildGroups()
        {
            // Keeps the scroll position, since the groups are rebuilt from nothing on every Paint.
            double offset = 0;
            var scroll = Groups.Parent as ScrollViewer;
            if (scroll != null) offset = scroll.VerticalOffset;
            Groups.Children.Clear();
            // Without a result or a selection, a hint explains why. While laying, or with no
            // result, the rebuild stops here; when nothing fits, the Layouts and Zones groups can
            // still follow.
            if (_res == null || _sel == null)
            {
                Groups.Children.Add(Hn.Hint(this, _laying ? "laying every way the site allows…"
                    : _err.Length > 0 ? "the lay failed: " + _err : "nothing fits: " + (_res != null ? _res.Refusal : "")));
                if (_res == null || _laying) return;
            }
            // The gallery shows only when some way fits. Zones shows whenever any zones way was
            // tried, refused ones included.
            if (_res != null && _res.Ways.Any(w => w.Ok)) Groups.Children.Add(LayoutsGroup());
            if (_res != null && _res.Ways.Any(w => w.Family == "zones")) Groups.Children.Add(ZonesGroup());
            if (_sel != null)
            {
                Groups.Children.Add(BaysGroup());
                Groups.Children.Add(AislesGroup());
                Groups.Children.Add(IslandsGroup());
                Groups.Children.Add(ScreenGroup());
                Groups.Children.Add(SpecialGroup());
            }
            if (scroll != null) scroll.ScrollToVerticalOffset(offset);
        }

        Border Grp(string key, string title, string count, string tone, UIElement body)
        {
            bool folded;
            _fold.TryGetValue(key, out folded);
            // The lit group is always shown unfolded, whatever its saved fold state.
            if (_lit == key) folded = false;
            // Folding is remembered per key, so it survives the rebuild on every Paint.
            var g = Hn.Group(this, title, count, tone, body, _lit == key, folded, f => { _fold[key] = f; });
            g.PreviewMouseLeftButtonDown += (s, e) =>
            {
                // The preview event runs before the group's own controls handle the click, so any
                // click inside lights the group first. Only the headers are recoloured, without a
                // rebuild.
                if (_lit != key) { _lit = key; Relight(); DrawStage(); ShowGuide(key); }
            };
            // Pointing at a group lights its part of the stage until the pointer leaves, then the
            // lit group's part returns.
            g.MouseEnter += (s, e) => { _hover = key; ShowGuide(key); DrawStage(); };
            g.MouseLeave += (s, e) => { _hover = ""; ShowGuide(_lit); DrawStage(); };
            // The key is kept on the border so Relight can find the lit group.
            g.Tag = key;
            return g;
        }

        void Relight()
        {
            // Relies on each group being a Border whose child StackPanel has its header Border
            // first. A group of any other shape is skipped.
            foreach (var g in Groups.Children.OfType<Border>())
            {
                var body = g.Child as StackPanel;
                if (body == null || body.Children.Count == 0) continue;
                var header = body.Children[0] as Border;
                if (header != null) header.Background = g.Tag as string == _lit ? Hn.Br(this, "HnHeadLit") : Hn.Br(this, "HnHeader");
            }
        }

        TextBlock Line(string text, string tone = null, double top = 5)
        {
            return new TextBlock { Text = text, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, top, 8, 0), Foreground = Hn.Br(this, tone ?? "HnInk3") };
        }

        static StackPanel Stack(params UIElement[] items)
        {
            var s = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Null items are skipped, so callers can pass optional lines.
            foreach (var i in items) if (i != null) s.Children.Add(i);
            return s;
        }

        Border LayoutsGroup()
        {
            // Ways that fit, most bays first.
            var ok = _res.Ways.Where(w => w.Ok && w.Layout != null).OrderByDescending(w => w.Bays).ToList();
            // The four largest are shown. The selected layout, when not among them, takes the
            // fourth tile.
            var shown = ok.Take(4).ToList();
            var mine = ok.FirstOrDefault(w => ReferenceEquals(w.Layout, _sel));
            // Example: with six ways fitting and the fifth selected, the tiles are the first three
            // and the fifth.
            if (mine != null && !shown.Contains(mine)) { if (shown.Count == 4) shown[3] = mine; else shown.Add(mine); }
            var grid = new Grid { Margin = new Thickness(6, 6, 6, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Two columns, and rows enough for the tiles: 3 or 4 tiles take 2 rows.
            for (int r = 0; r < (shown.Count + 1) / 2; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < shown.Count; i++)
            {
                var w = shown[i];
                bool sel = ReferenceEquals(w.Layout, _sel);
                var tile = new StackPanel();
                tile.Children.Add(new Border { Height = 62, Background = Hn.Br(this, "HnShot"), Child = Thumb(w.Layout, 112, 60) });
                tile.Children.Add(new TextBlock { Text = w.Name, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(1, 3, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk"), ToolTip = w.Name + " — " + w.Why });
                tile.Children.Add(Hn.Number(new TextBlock { Text = w.Bays + " bays" + (w.Shade >= 0 ? " · " + Pct(w.Shade) : ""), FontSize = 10.5,
                    Margin = new Thickness(1, 0, 0, 0), Foreground = Hn.Br(this, sel ? "HnSelInk" : "HnInk3") }));
                // Tiles in the right column sit 3 px from their neighbour. Tiles whose index is
                // below count − 2 get 4 px below them.
                var card = new Border { Margin = new Thickness(i % 2 == 1 ? 3 : 0, 0, 0, i < shown.Count - 2 ? 4 : 0), Padding = new Thickness(3),
                    Cursor = Cursors.Hand, Background = Hn.Br(this, sel ? "HnSel" : "HnSunken"), BorderBrush = Hn.Br(this, sel ? "HnSelEdge" : "HnEdge"),
                    BorderThickness = new Thickness(1), Child = tile };
                // The name is copied into a local so each tile's lambda keeps its own way.
                string name = w.Name;
                // Picking a tile forces that way and drops any fixed angle. The current result
                // already holds every way, so only Select and Paint run, with no new lay.
                card.MouseLeftButtonUp += (s, e) => { _force = name; _angle = -1; _lit = "layouts"; Select(); Paint(); };
                Grid.SetRow(card, i / 2); Grid.SetColumn(card, i % 2);
                grid.Children.Add(card);
            }
            var kept = _res.Kept;
            string note;
            // When the user's pick differs from the kept layout, the note shows the bay
            // difference. Example: 112 against 120 reads "(-8)".
            if (!ReferenceEquals(_sel, kept))
                note = "Yours: " + _sel.Name + " · the most is " + kept.Name + ", " + kept.C.All + " bays (" + (_sel.C.All - kept.C.All) + ").";
            else if (kept.Family == "zones")
            {
                // Zones are compared against the best one-way lot, the first "one" family way in
                // bay order.
                var one = ok.FirstOrDefault(w => w.Family == "one");
                note = "Kept: zones, " + (one != null ? (kept.C.All - one.Bays) + " bays more than the best one-way lot (" + one.Name + ", " + one.Bays + ")." : "no one-way lot fits.");
            }
            else
                note = "Kept: " + kept.Name + (string.IsNullOrEmpty(_res.RunnerUp) ? "." : ", " + _res.Margin + " more than " + _res.RunnerUp + ".") + " One way wins here: no zones.";
            return Grp("layouts", "Layouts", ok.Count + " laid · " + _sel.C.All + " kept", null, Stack(grid, Line(note, "HnInk2")));
        }

        Border ZonesGroup()
        {
            var list = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Every zones way is listed. Only those that fit are clickable, and refused ones show
            // why.
            foreach (var w in _res.Ways.Where(x => x.Family == "zones"))
            {
                bool sel = w.Layout != null && ReferenceEquals(w.Layout, _sel);
                var row = new DockPanel { Margin = new Thickness(8, 4, 8, 0), Cursor = w.Ok ? Cursors.Hand : Cursors.Arrow, Background = Brushes.Transparent };
                var bays = Hn.Number(new TextBlock { Text = w.Ok ? w.Bays.ToString(Inv) : "refused", FontSize = 10.5,
                    Foreground = Hn.Br(this, sel ? "HnOk" : w.Ok ? "HnInk3" : "HnAmber"), VerticalAlignment = VerticalAlignment.Top });
                DockPanel.SetDock(bays, Dock.Right);
                row.Children.Add(bays);
                var dot = new Ellipse { Width = 6, Height = 6, Margin = new Thickness(0, 5, 6, 0), VerticalAlignment = VerticalAlignment.Top,
                    Fill = Hn.Br(this, sel ? "HnOk" : w.Ok ? "HnInkOff" : "HnAmber") };
                DockPanel.SetDock(dot, Dock.Left);
                row.Children.Add(dot);
                row.Children.Add(new TextBlock { Text = w.Name + (w.Ok ? "" : " — " + w.Why), FontSize = 10.5, TextWrapping = TextWrapping.Wrap,
                    Foreground = Hn.Br(this, sel ? "HnInk" : "HnInk3") });
                if (w.Ok)
                {
                    string name = w.Name;
                    row.MouseLeftButtonUp += (s, e) => { _force = name; _angle = -1; _lit = "zones"; Select(); Paint(); };
                }
                list.Children.Add(row);
            }
            list.Children.Add(Line("a row round each edge, fanned on its bends behind a two-way aisle; the middle laid every way · zones are kept only when they beat every one-way lot"));
            return Grp("zones", "Zones", _res.Tried + " ways tried", null, list);
        }

        Border BaysGroup()
        {
            // Finds which segment to light. A forced way lights its own angle's segment and Auto
            // lights Best. Example: with the angles listed as 90, 60, 45, a fixed 60 lights index
            // 2. An angle not in the list gives -1 + 1, which lights Best.
            int at = _force.Length > 0 ? 1 + Array.IndexOf(CarParkSpec.Angles, _sel.Angle)
                : _angle == -1 ? 0 : 1 + Array.IndexOf(CarParkSpec.Angles, _angle);
            var seg = Hn.Seg(this, new[] { "Best", "90°", "60°", "45°" }, at, i =>
            {
                // Index 0 returns to Auto. Any other index fixes the matching angle, and Select
                // picks from the current result without a new lay.
                _angle = i == 0 ? -1 : CarParkSpec.Angles[i - 1];
                _force = ""; _lit = "bays";
                Select(); Paint();
            });
            // Only overridden bay sizes get an amber line, each with its reason or "no reason
            // given".
            bool wide = _profile.Overridden.ContainsKey("bay_w"), deep = _profile.Overridden.ContainsKey("bay_l");
            var body = Stack(seg);
            if (wide || deep)
                foreach (var k in new[] { "bay_w", "bay_l" })
                    if (_profile.Overridden.ContainsKey(k))
                        body.Children.Add(Line((k == "bay_w" ? "width " : "length ") + Len(_profile[k], false) + " (overridden: "
                            + (string.IsNullOrEmpty(_profile.Overridden[k]) ? "no reason given" : _profile.Overridden[k]) + ")", "HnAmber"));
            body.Children.Add(Line(_sel.Family == "zones" ? "from the Code Profile · each zone lays them its own way (Zones)"
                : "from the Code Profile · on a bend they fan, never under " + Len(_profile.BayW, true)));
            string count = Len(_profile.BayW, false) + " × " + Len(_profile.BayL, false) + (wide || deep ? " · yours" : "");
            return Grp("bays", "Bays", count, wide || deep ? "amber" : null, body);
        }

        Border AislesGroup()
        {
            // A layout at 90° or more counts as two-way.
            bool twoWay = _sel.Angle >= 90;
            var seg = Hn.Seg(this, new[] { "Two-Way", "One-Way" }, twoWay ? 0 : 1, i =>
            {
                // Two-Way fixes 90°. One-Way keeps 45° when that is the current angle, otherwise
                // 60°.
                _angle = i == 0 ? 90 : _sel != null && _sel.Angle == 45 ? 45 : 60;
                _force = ""; _lit = "flow";
                Select(); Paint();
            });
            var body = Stack(seg, Line(twoWay ? "the profile's aisle for 90°, " + Len(_profile.Aisle(90), true) + ", both ways"
                : "the profile's one-way aisle for " + _sel.Angle + "°, " + Len(_profile.Aisle(_sel.Angle), true)));
            var dead = _dead;
            // One-way layouts report no dead ends. Two-way ones read the cost counted by Select.
            if (!twoWay) body.Children.Add(Line("Dead Ends: none — a one-way aisle never ends dead.", null, 6));
            else if (dead.DeadN == 0) body.Children.Add(Line("Dead Ends: none — every aisle meets another at both ends.", null, 6));
            else
            {
                string keptEnd = _sel.Loop ? "Loop" : "Turning Head";
                body.Children.Add(Line("Dead Ends: " + dead.DeadN + " · two-way", "HnAmber", 6));
                // A Loop cost below zero means the loop does not fit.
                body.Children.Add(Line("Turning Head −" + dead.DeadHead + " bays · Loop " + (dead.DeadLoop >= 0 ? "−" + dead.DeadLoop + " bays" : "does not fit")
                    + ": the engine keeps the " + keptEnd + ". Switch it on the drawing: right-click ▸ Dead Ends."));
            }
            // The stored edge choice picks the lit segment. A value not in the list falls back to
            // the first.
            var edges = Hn.Seg(this, new[] { "None", "Raised Kerb Strips", "Painted Strips" }, Math.Max(0, Array.IndexOf(CarParkAisles.EdgeChoices, _edges)), i =>
            {
                _edges = CarParkAisles.EdgeChoices[i];
                _lit = "flow";
                // Edges change the spec and its key, so this runs a new lay rather than a plain
                // reselect.
                Recompute();
            });
            var table = Hn.Table(this, 70);
            table.Margin = new Thickness(6, 8, 6, 0);
            Hn.RowCell(this, table, "Edges", edges);
            body.Children.Add(table);
            if (_edges == "Raised")
                body.Children.Add(Line("a raised kerb strip " + Len(_profile["aisle_kerb"], true) + " only where an aisle runs along the outline or a wall, and on both sides of the entry — never along a row of bays or beside an island; a turn along the outline " + Len(_profile["bend_kerb_out"], true) + " outside"));
            else if (_edges == "Painted")
                body.Children.Add(Line("a painted strip " + Len(_profile["aisle_paint"], true) + " only where a straight aisle runs along the outline or a wall, and on both sides of the entry — every bay front stays open, an island keeps its own kerb; a turn along the outline takes a raised strip, never paint"));
            // The bend-middle choice appears only when the layout has a widened two-way bend.
            if (_sel.Bends.Any(b => b.TwoWay && b.Widened))
            {
                var middle = Hn.Seg(this, new[] { "Raised Divider", "Painted Line", "Planted Island" }, Math.Max(0, Array.IndexOf(CarParkAisles.MiddleChoices, _middle)), i =>
                {
                    _middle = CarParkAisles.MiddleChoices[i];
                    _lit = "flow";
                    Recompute();
                });
                var mid = Hn.Table(this, 70);
                mid.Margin = new Thickness(6, 6, 6, 0);
                Hn.RowCell(this, mid, "Bend Middle", middle);
                body.Children.Add(mid);
                // An Island middle takes its width from CarParkAisles.MiddleW with the current
                // spec, which the text ties to the between-rows strip.
                body.Children.Add(Line(_middle == "Line" ? "a painted line between the two directions"
                    : _middle == "Island" ? "a planting bed " + Len(CarParkAisles.MiddleW(Spec(), _profile), true) + " wide (the Between the Rows strip's width) — plant it with the suite's tools"
                    : "a raised divider " + Len(_profile["bend_divider"], true) + " wide between the two directions (a kerb)"));
            }
            int bends = _sel.Bends.Count, widened = _sel.Bends.Count(b => b.Widened);
            var tight = _sel.Bends.Where(b => b.Tight).ToList();
            // The widened width comes from the two-way or one-way bend value, according to the
            // layout's aisle type.
            if (bends > 0)
                body.Children.Add(Line(bends + " bend" + (bends == 1 ? "" : "s") + ": " + widened + " widened to " + Len(_profile[twoWay ? "bend_2w" : "bend_1w"], true)
                    + ", the inner edge never under R " + Len(_profile["bend_r_in"], true) + AisleCost(), null, 6));
            // At most four tight bends are listed.
            foreach (var b in tight.Take(4))
                body.Children.Add(Line(CarParkAisles.Words(b, v => Len(v, false)) + " — the site gives no more room (" + b.Kind + "); a Health row names it", "HnAmber"));
            string count = (twoWay ? Len(_profile.Aisle(90), true) : Len(_profile.Aisle(_sel.Angle), true))
                + (twoWay && dead.DeadN > 0 ? " · " + dead.DeadN + " dead end" + (dead.DeadN == 1 ? "" : "s") : "");
            return Grp("flow", "Aisles", count, tight.Count > 0 ? "amber" : null, body);
        }

        string AisleCost()
        {
            // The comparison reads only the cache. It shows a bay cost only if the same choices
            // with no edges have already been laid in this window, and it never starts a lay.
            if (_edges == "None" || _sel == null) return "";
            var spec = Spec();
            spec.AisleEdges = "None";
            CarParkResult bare;
            if (_cache.TryGetValue(Key(spec), out bare) && bare.Kept != null)
            {
                // Example: 116 bays with strips against 120 without gives "they cost 4 bays". No
                // cost line is added when the strips cost nothing.
                int cost = bare.Kept.C.All - _sel.C.All;
                return " · with the strips " + _sel.C.All + " bays against " + bare.Kept.C.All + " with none"
                    + (cost > 0 ? " — they cost " + cost + " bay" + (cost == 1 ? "" : "s") : "");
            }
            return "";
        }

        Border IslandsGroup()
        {
            var kinds = new[] { "Planting", "Paving", "Painted" };
            // Each island kind changes the spec, so choosing one runs a new lay.
            var kind = Hn.Seg(this, kinds, Math.Max(0, Array.IndexOf(kinds, _kind)), i => { _kind = kinds[i]; _lit = "islands"; Recompute(); });
            var table = Hn.Table(this, 70);
            table.Margin = new Thickness(6, 6, 6, 0);
            // Auto every-n shows the profile's value, so the steppers start from the number on
            // screen.
            int every = _every >= 0 ? _every : _profile.IslandEvery;
            // Zero reads "none". The steppers clamp to the range 0 to 40, and each step fixes the
            // value, leaving Auto.
            Hn.RowCell(this, table, "Every", Stepper(every == 0 ? "none" : every + " bays",
                () => { _every = Math.Max(0, every - 1); _lit = "islands"; Recompute(); },
                () => { _every = Math.Min(40, every + 1); _lit = "islands"; Recompute(); }));
            var lone = Hn.Seg(this, new[] { "Painted", "No Island" }, _lone == "None" ? 1 : 0, i =>
            {
                _lone = i == 1 ? "None" : "Painted";
                _lit = "islands";
                Recompute();
            });
            // The tooltip's minimum island falls back to 1500 × 2500 when the profile's values are
            // not positive.
            lone.ToolTip = "an island under the least (" + Len(_profile["island_min"] > 0 ? _profile["island_min"] : 1500, false) + " × "
                + Len(_profile["island_min_l"] > 0 ? _profile["island_min_l"] : 2500, false)
                + ") with no bay beside it: Painted — paving, its outline painted; No Island — plain paving, nothing drawn";
            Hn.RowCell(this, table, "Lone", lone);
            // The strip width comes from the profile's strip_w, or 1500 when that is not positive.
            double stripW = _profile["strip_w"] > 0 ? _profile["strip_w"] : 1500;
            var between = Hn.Seg(this, new[] { "None", "Strip" }, _strip > 0 ? 1 : 0, i => { _strip = i == 1 ? stripW : 0; _lit = "islands"; Recompute(); });
            var strips = Hn.Table(this, 70);
            strips.Margin = new Thickness(6, 6, 6, 0);
            Hn.RowCell(this, strips, "Between", between);
            if (_strip > 0)
            {
                // Every N starts at 2 and keeps the last value of 2 or more when switched back on.
                int everyN = _stripEvery >= 2 ? _stripEvery : 2;
                var which = Hn.Seg(this, new[] { "All", "Every N" }, _stripEvery >= 2 ? 1 : 0, i => { _stripEvery = i == 1 ? everyN : 0; _lit = "islands"; Recompute(); });
                Hn.RowCell(this, strips, "Strip", which);
                if (_stripEvery >= 2)
                    Hn.RowCell(this, strips, "Every N", Stepper(_stripEvery.ToString(Inv),
                        () => { _stripEvery = Math.Max(2, _stripEvery - 1); _lit = "islands"; Recompute(); },
                        () => { _stripEvery = Math.Min(20, _stripEvery + 1); _lit = "islands"; Recompute(); }));
            }
            // The effective strip width from the spec. When it differs from the asked width by
            // more than 0.5, it was read from the island type's inner path.
            double eff = Spec().StripEff;
            if (_strip > 0 && Math.Abs(eff - _strip) > 0.5)
                Hn.RowCell(this, strips, "Width", new TextBlock { Text = Len(eff, true) + " · read from its path inside (" + _kind + " type)", FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk"),
                    ToolTip = "the strip's type has A Path Inside: the path's width and the bumper kept clear each side (Edit Type ▸ Path Inside)" });
            else if (_strip > 0)
                Hn.RowCell(this, strips, "Width", new TextBlock { Text = Len(_strip, true) + (_profile.Unconfirmed("strip_w") ? " · yours to fill" : ""), FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, _profile.Unconfirmed("strip_w") ? "HnAmber" : "HnInk"),
                    ToolTip = "the Code Profile's strip_w" });
            var body = Stack(kind, table, strips, Line(_kind == "Planting"
                ? "an empty planting bed in each island: plant it with the suite's tools; the shade is read from what you plant"
                : "a " + _kind.ToLowerInvariant() + " island shades nothing"));
            // Shows the bay cost of the strips, or, until a strip-free lay is cached, what the
            // strips add to each module.
            if (_strip > 0) body.Children.Add(Line(StripCost(), "HnAmber"));
            if (_sel.C.LonePainted > 0)
                body.Children.Add(Line(_sel.C.LonePainted + " lone island" + (_sel.C.LonePainted == 1 ? "" : "s") + " under the least: painted paving, the outline painted"));
            return Grp("islands", "Islands", _sel.C.Islands.ToString(Inv), null, body);
        }

        string StripCost()
        {
            var spec = Spec();
            // Both strip fields are cleared to form the strip-free key, so the cached comparison
            // matches what Spec() writes with no strip.
            spec.StripMm = 0; spec.StripEvery = 0;
            CarParkResult bare;
            if (_cache.TryGetValue(Key(spec), out bare) && bare.Kept != null && _sel != null)
            {
                // Example: 110 bays with strips against 118 without gives "they cost 8 bays". A
                // zero or lower difference reads "they cost nothing".
                int cost = bare.Kept.C.All - _sel.C.All;
                return "strips between the rows: " + _sel.C.All + " bays against " + bare.Kept.C.All + " with none"
                    + (cost > 0 ? " — they cost " + cost + " bay" + (cost == 1 ? "" : "s") : " — they cost nothing") + Shared();
            }
            return "a " + Len(_strip, true) + " strip between every two rows head to head: each such module is that much wider";
        }

        string Shared()
        {
            // Adds to the strip line only when the layout's strip is more than 0.5 wider than the
            // effective width. Example: 1800 against 1500 reports 300 more each.
            if (_sel == null || !(_sel.StripW > 0)) return "";
            double eff = Spec().StripEff;
            if (!(_sel.StripW > eff + 0.5)) return "";
            return " · each strip " + Len(_sel.StripW, true) + ": " + Len(_sel.StripW - eff, true) + " more each, the depth left over shared (a path stays in its middle)";
        }

        FrameworkElement Stepper(string value, Action less, Action more)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var minus = Hn.BtnSmall(this, "−", less);
            // The buttons are pinned to 22 px with no padding, so the stepper stays narrow in a
            // table cell.
            minus.MinWidth = 0; minus.Width = 22; minus.Padding = new Thickness(0);
            var plus = Hn.BtnSmall(this, "+", more);
            plus.MinWidth = 0; plus.Width = 22; plus.Padding = new Thickness(0);
            row.Children.Add(minus);
            row.Children.Add(Hn.Number(new TextBlock { Text = value, Width = 70, TextAlignment = TextAlignment.Center, FontSize = 11,
                Foreground = Hn.Br(this, "HnInk"), VerticalAlignment = VerticalAlignment.Center }));
            row.Children.Add(plus);
            return row;
        }

        static string TitleWords(string s)
        {
            // Capitalises the first letter and every letter after a space or hyphen. Example:
            // "north-east edge" becomes "North-East Edge", and null becomes an empty string.
            var chars = (s ?? "").ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (i == 0 || chars[i - 1] == ' ' || chars[i - 1] == '-') chars[i] = char.ToUpperInvariant(chars[i]);
            return new string(chars);
        }

        Border ScreenGroup()
        {
            var site = _base.Site;
            // Each side is a run of site edges, given by its first and last vertex indices.
            var sides = CarParkScreens.Sides(site);
            bool[] on = CarParkScreens.Flags(site, _screens);
            var pills = new WrapPanel { Margin = new Thickness(6, 6, 6, 0) };
            int screened = 0;
            for (int s = 0; s < sides.Count; s++)
            {
                double len = 0;
                bool any = false;
                // Walks from the side's first vertex, edge by edge with wrap, adding each edge's
                // length and marking the side screened if any of its edges is. The counter bounds
                // the walk at one trip round the outline plus one step.
                for (int i = sides[s][0], n = 0; n <= site.Count; n++, i = (i + 1) % site.Count)
                {
                    len += CarParkGeom.Dist(site[i], site[(i + 1) % site.Count]);
                    any |= on[i];
                    if (i == sides[s][1]) break;
                }
                if (any) screened++;
                // Copied into a local so each pill's lambda keeps its own side.
                int side = s;
                string name = CarParkScreens.SideName(site, s);
                var pill = Hn.Pill(this, TitleWords(name.Replace("the ", "")) + " · " + Len(len, true), any, () =>
                {
                    // Toggles the side through its mark, then lays again, since screens change the
                    // spec.
                    CarParkScreens.Toggle(site, _screens, CarParkScreens.MarkOf(site, side));
                    _lit = "screen";
                    Recompute();
                });
                pill.Margin = new Thickness(0, 0, 4, 4);
                pill.ToolTip = any ? name + " needs a screen: click to lay bays to its line" : name + ": click if it faces a street and needs a screen";
                pills.Children.Add(pill);
            }
            var body = Stack(pills,
                Line(screened == 0 ? "no edge needs a screen: every edge lays bays to its line — tick an edge that faces a street"
                    : "a ticked edge keeps the profile's " + Len(_profile.Setback, true) + " as a screen island (plant it or pave it, like any island), joined to the islands it touches; every other edge lays bays to its line"),
                Line("on the drawing: right-click the car park ▸ Needs a Screen marks the edge nearest the click"));
            return Grp("screen", "Screen", screened == 0 ? "none" : screened + (screened == 1 ? " edge" : " edges"), null, body);
        }

        Border SpecialGroup()
        {
            var table = Hn.Table(this, 90);
            table.Margin = new Thickness(6, 6, 6, 0);
            // Placed and needed accessible counts come from the selected layout.
            int placed = _sel.AccPlaced, need = _sel.AccNeed;
            // In Auto the stepper shows "Auto" with the placed count. The first step from Auto
            // starts from the placed count, so one press fixes placed − 1 or placed + 1.
            Hn.RowCell(this, table, "Accessible", Stepper(_acc < 0 ? "Auto · " + placed : placed.ToString(Inv),
                () => { _acc = Math.Max(0, (_acc < 0 ? placed : _acc) - 1); _lit = "special"; Recompute(); },
                () => { _acc = (_acc < 0 ? placed : _acc) + 1; _lit = "special"; Recompute(); }));
            // EV and family counts cannot go below zero, and have no upper limit here.
            Hn.RowCell(this, table, "EV", Stepper(_ev.ToString(Inv),
                () => { _ev = Math.Max(0, _ev - 1); _lit = "special"; Recompute(); },
                () => { _ev++; _lit = "special"; Recompute(); }));
            Hn.RowCell(this, table, "Family", Stepper(_fam.ToString(Inv),
                () => { _fam = Math.Max(0, _fam - 1); _lit = "special"; Recompute(); },
                () => { _fam++; _lit = "special"; Recompute(); }));
            string near = _base.Door.HasValue ? "door" : "entry";
            // Green when the placed accessible count meets the need, amber otherwise.
            var body = Stack(table, Line("needs " + need + " · " + Pct(_profile["acc_share"]) + " of the bays · nearest the " + near, placed >= need ? "HnOk" : "HnAmber"));
            // A fixed count under the need is reported, and so is a fixed count the rows could not
            // hold.
            if (_acc >= 0 && _acc < need)
                body.Children.Add(Line("yours: " + _acc + ", under the profile's " + need + " — Health will list Too Few Accessible Bays until it is back to " + need, "HnAmber"));
            if (_acc >= 0 && placed < _acc)
                body.Children.Add(Line("you asked for " + _acc + "; " + placed + " fit in the rows nearest the " + near, "HnAmber"));
            if (_acc >= 0)
            {
                // Back to Auto sets the count to -1 and lays again.
                var auto = Hn.Pill(this, "Back to Auto", false, () => { _acc = -1; _lit = "special"; Recompute(); });
                auto.Margin = new Thickness(8, 6, 0, 0);
                auto.HorizontalAlignment = HorizontalAlignment.Left;
                body.Children.Add(auto);
            }
            // The group's count is all special bays of the selected layout. It turns amber when
            // too few accessible bays are placed.
            return Grp("special", "Special Bays", (_sel.C.Acc + _sel.C.Ev + _sel.C.Fam).ToString(Inv), placed < need ? "amber" : null, body);
        }

        void ShowGuide(string key)
        {
            // With no layout there is nothing to explain but the stage's controls.
            if (_sel == null) { GuideLine.Text = "wheel to zoom · drag to pan"; return; }
            switch (key)
            {
                case "layouts":
                    GuideLine.Text = _sel.Name + ": " + _sel.Way;
                    return;
                case "zones":
                    GuideLine.Text = "Zones: a row round each edge behind a two-way ring aisle, fanned on its bends; the middle laid every way";
                    return;
                case "bays":
                    GuideLine.Text = "Bays " + Len(_profile.BayW, false) + " × " + Len(_profile.BayL, true) + " (" + _profile.Name + ") · on a bend they fan, holding "
                        + Len(_profile.BayW, true) + " at the narrow end, never opening past " + Len(_profile.BayWMax, true);
                    return;
                case "flow":
                    GuideLine.Text = "two-way aisles " + Len(_profile.Aisle(90), true) + " for 90° bays; one-way " + Len(_profile.Aisle(60), true) + " for 60°, "
                        + Len(_profile.Aisle(45), true) + " for 45° · a dead end keeps a turning head";
                    return;
                case "islands":
                    // Reads the user's every-n when set, otherwise the profile's.
                    GuideLine.Text = "an island every " + (_every >= 0 ? _every : _profile.IslandEvery)
                        + " bays, never last in a row · islands that touch are one bed · planting is yours: an island is an empty bed";
                    return;
                case "screen":
                    GuideLine.Text = "the screen only where an edge faces a street: " + Len(_profile.Setback, true)
                        + " kept there as an island · every leftover is a bay, an aisle or an island, never bare paving";
                    return;
                case "special":
                    GuideLine.Text = "the accessible bays nearest the " + (_base.Door.HasValue ? "door" : "entry") + ", a " + Len(_profile["acc_zone"], true)
                        + " zone shared by two; EV and Family the nearest after them";
                    return;
                default:
                    GuideLine.Text = "wheel to zoom · drag to pan · point at a group: its part of the picture lights";
                    return;
            }
        }
    }
}
