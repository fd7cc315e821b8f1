using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using UnitsValue = Autodesk.AutoCAD.DatabaseServices.UnitsValue;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// How a hatch pattern comes out — read BEFORE anything is drawn, and shared by every screen
    /// that shows one:
    ///   - SOLID / GR_*                           → the pattern is a FILL
    ///   - named pattern, and lines come out      → draw the lines
    ///   - lines finer than can be drawn          → say that, with the gap
    ///   - nothing lands inside the patch         → say that, with the gap or the patch size
    ///   - no .pat on this PC defines it          → say that
    /// </summary>
    static class HatchPicture
    {
        internal enum Kind
        {
            Lines,     // the pattern's own lines
            Solid,     // SOLID, or a pattern with no line families — a fill, drawn as one
            Gradient,  // GR_* read as a tint of its own colour
            Sparse,    // too little of it landed inside the patch at this scale
            Dense,     // the lines are finer than can be drawn at this size
            Missing    // no pattern chosen, or no .pat on this PC defines the name
        }

        internal class Result
        {
            public Kind Kind;
            public List<double[]> Segs;     // drawing units, local, bottom-left origin
            public string Why;
        }

        static readonly string[] GradientNames =
        {
            "LINEAR", "CYLINDER", "INVCYLINDER", "SPHERICAL", "INVSPHERICAL",
            "HEMISPHERICAL", "INVHEMISPHERICAL", "CURVED", "INVCURVED"
        };

        // The line run of one pattern, as the thumbnails produce it; replaceable.
        internal static Func<string, double, double, double, double, int, double, double,
            List<double[]>> Acad = DefaultAcad;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static List<double[]> DefaultAcad(string p, double s, double a, double w, double h, int cap,
            double ox, double oy)
        {
            return ThumbnailService.HatchSegments(p, s, a, w, h, cap, ox, oy, true);
        }

        internal static bool IsSolid(string p)
        {
            return string.Equals((p ?? "").Trim(), "SOLID", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool IsGradient(string p)
        {
            var n = (p ?? "").Trim();
            // Both the prefixed and the bare name count, so "GR_LINEAR" and "LINEAR" are both read
            // as gradients.
            if (n.StartsWith("GR_", StringComparison.OrdinalIgnoreCase)) n = n.Substring(3);
            foreach (var g in GradientNames)
                if (string.Equals(n, g, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // Width and height in drawing units; scale and origin as stored. Returns what it found.
        internal static Result Read(string pattern, double scale, double angleDeg,
            double w, double h, int cap, double originX, double originY, Func<double, string> len)
        {
            var R = new Result { Kind = Kind.Lines };
            var p = (pattern ?? "").Trim();
            // A zero or negative scale is read as 1, so both resolvers and the period never see a
            // non-positive scale.
            if (scale <= 0) scale = 1;
            // Without a formatter, lengths are printed as bare invariant-culture numbers with up
            // to three decimals and no unit.
            if (len == null) len = v => v.ToString("0.###", CultureInfo.InvariantCulture);
            if (p.Length == 0)
            {
                R.Kind = Kind.Missing;
                R.Why  = "no hatch chosen yet";
                return R;
            }
            if (IsSolid(p)) { R.Kind = Kind.Solid; R.Segs = new List<double[]>(); return R; }
            if (IsGradient(p)) { R.Kind = Kind.Gradient; R.Segs = new List<double[]>(); return R; }

            List<double[]> segs = null;
            // Any exception from the replaceable resolver is treated like an empty result, so the
            // pattern's own parse still gets a chance.
            try { segs = Acad == null ? null : Acad(p, scale, angleDeg, w, h, cap, originX, originY); }
            catch { segs = null; }

            bool dense = false;
            if (segs == null || segs.Count == 0)
            {
                // Nothing from the first resolver: fall back to the pattern's own parse, and take
                // it when it yields lines or reports that it is too dense.
                bool d;
                List<double[]> mine = null;
                try { mine = PatHatch.Segments(p, scale, angleDeg, w, h, cap, originX, originY, out d); }
                catch { mine = null; d = false; }
                // The fallback replaces the first resolver's result only when it yields more
                // segments or reports itself too dense; when the first resolver returned an empty
                // list and the fallback also finds nothing, the empty list stays and the pattern
                // is treated as drawable but empty rather than missing.
                if (mine != null && ((segs == null || mine.Count > segs.Count) || d))
                { segs = mine; dense = d; }
            }
            else dense = segs.Count >= cap;
            double period = 0;
            // PeriodOf is scaled here, so the gap quoted in the messages is in drawing units at
            // the current scale. A failure leaves it at 0, which removes the gap from every
            // message.
            try { period = PatHatch.PeriodOf(p) * scale; } catch { period = 0; }

            // Null here means neither resolver produced anything, as opposed to an empty list,
            // which means the pattern is known but landed nothing in the patch.
            if (segs == null)
            {
                R.Kind = Kind.Missing;
                R.Why  = p + " · can't draw this pattern: no .pat on this PC defines it";
                return R;
            }
            R.Segs = segs;
            // Dense is decided before the inside count, so a capped run is reported as too fine
            // even if most of its segments fall inside the patch. The gap is only quoted when the
            // period could be read.
            if (dense) { R.Kind = Kind.Dense; R.Why = p + " · too fine to draw at this size" + (period > 0 ? ": its lines are " + len(period) + " apart" : ""); return R; }
            if (segs.Count == 0)
            {
                // No segments at all. A pattern with NO line families is a fill pattern — SOLID.
                List<PatHatch.Family> fams = null;
                try { fams = PatHatch.FamiliesOf(p); } catch { fams = null; }
                // Only an explicit empty family list makes this a fill. If the families cannot be
                // read (null), the empty result falls through to the Sparse or Dense test below.
                if (fams != null && fams.Count == 0)
                {
                    R.Kind = Kind.Solid;
                    return R;
                }
            }
            // Inside at least a few times over, or the pattern is too fine or too coarse for the patch.
            if (CountInside(segs, w, h) < 2)
            {
                var smallest = Math.Min(w, h);
                // Finer than one fiftieth of the short side reads as too fine. For a 1000 × 1600
                // patch that threshold is 20, so a period of 15 is Dense and a period of 40 is
                // Sparse.
                if (period > 0 && period < smallest / 50)
                {
                    R.Kind = Kind.Dense;
                    R.Why  = p + " · too fine to draw at this size: its lines are " + len(period) + " apart";
                }
                else
                {
                    R.Kind = Kind.Sparse;
                    R.Why  = p + (period > 0
                        ? " · its lines are " + len(period) + " apart at this scale, wider than this " + len(smallest) + " patch"
                        : " · draws nothing inside this " + len(smallest) + " patch at this scale");
                }
            }
            return R;
        }

        internal static int CountInside(List<double[]> segs, double w, double h)
        {
            if (segs == null) return 0;
            // A segment whose midpoint lies within 0.2 % of the longer side from any edge is not
            // counted, so lines that only graze the border do not count as inside. For a 1600-wide
            // patch that margin is 3.2.
            var edge = Math.Max(w, h) * 0.002;
            int n = 0;
            foreach (var t in segs)
            {
                // Only the midpoint is tested, so a long segment that crosses the patch but has
                // its midpoint outside is not counted.
                var mx = (t[0] + t[2]) / 2;
                var my = (t[1] + t[3]) / 2;
                if (mx > edge && mx < w - edge && my > edge && my < h - edge) n++;
            }
            return n;
        }

    }

    /// <summary>Drawing units, named and shown correctly. The number stored is the same either
    /// way; what the label says is the unit it is in.</summary>
    static class HatchScale
    {
        public static double MmPerU = 1.0;
        public static string UnitName = "mm";
        public static bool UnitKnown = true; // false when neither the drawing nor the project declares one
        // Why the unit shown might not be the one the drawing declares — surfaced in the dialog.
        public static string Mismatch;

        public const string Format = "0.0000";

        public static void ReadDrawingUnit()
        {
            MmPerU    = ThumbnailService.MmPerDrawingUnit();
            UnitKnown = true;
            Mismatch  = null;
            string declared = null;                       // what the drawing says it is
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Only these five INSUNITS values are named. Any other value leaves declared null
                // and falls through to the project's unit or the plain "unit".
                if (doc != null) switch (doc.Database.Insunits)
                {
                    case UnitsValue.Millimeters: declared = "mm"; break;
                    case UnitsValue.Centimeters: declared = "cm"; break;
                    case UnitsValue.Meters:      declared = "m";  break;
                    case UnitsValue.Inches:      declared = "in"; break;
                    case UnitsValue.Feet:        declared = "ft"; break;
                }
            }
            catch { }
            var project = ThumbnailService.ProjectUnitName();   // the project's configured unit
            bool ownOn = false;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                ownOn = doc != null && ThumbnailService.UnitOwnOn(doc.Database);
            }
            catch { }
            // The project's unit is shown unless the drawing keeps its own; with neither, the
            // drawing's declared unit, else a plain "unit".
            if (project != null && !ownOn)
            {
                // The project's unit is the reference — show in it.
                UnitName = project;
                if (declared != null && declared != project) Mismatch = "ℹ the project's unit (" + project + ") — this drawing declares " + declared + "; Properties can make it keep its own";
            }
            else if (ownOn && declared != null)
            {
                // The drawing keeps its own unit.
                UnitName = declared;
                if (project != null && project != declared) Mismatch = "ℹ this drawing keeps its own unit (" + declared + ") — the project uses " + project;
            }
            else if (declared != null) UnitName = declared;
            else if (project != null) UnitName = project;
            else { UnitName = "unit"; UnitKnown = false; }
        }

        public static string Len(double mm)
        {
            var u = mm / MmPerU;
            // Finer decimals as the unit gets larger.
            var fmt = MmPerU >= 1000 ? "0.####" : MmPerU >= 100 ? "0.###" : MmPerU >= 10 ? "0.##" : "0.#";
            return u.ToString(fmt, CultureInfo.InvariantCulture);
        }
        // mm <-> the unit the drawing is shown in
        public static double FromLen(double v) { return v * MmPerU; }
        // mm <-> the unit you type in (no unit suffix — use when the input takes bare numbers)
        public static double ToU(double storedMm){ return storedMm / MmPerU; }
        public static double FromU(double shown) { return shown * MmPerU; }
        public static string Text(double storedMm) { return ToU(storedMm).ToString(Format, CultureInfo.InvariantCulture); }
        // Allocation FACTOR: hatch scale, tile height/width and gradient scale are converted by the
        // factor the hatch renderer uses, 1 when it reports none.
        public static double AllocMmPerU
        {
            get
            {
                var m = ThumbnailService.HatchRenderMmPerUnit();
                return m > 0 ? m : 1.0;
            }
        }
        public static double AllocFromU(double units) { return units * AllocMmPerU; }
        public static double AllocToU(double mm) { return mm / AllocMmPerU; }
        public static string AllocText(double storedMm)
        {
            var a = AllocMmPerU;
            var f = a >= 1000 ? "0.####" : a >= 100 ? "0.###" : a >= 10 ? "0.##" : "0.#";
            return (storedMm / a).ToString(f, CultureInfo.InvariantCulture);
        }
        // What clicking an arrow changes by, in the unit the field is showing — finer for small
        // values, coarser for working lengths.
        public static double Step(double shown)
        {
            var a = Math.Abs(shown);
            if (a <  0.002) return 0.0001;
            if (a <  0.02)  return 0.001;
            if (a <  0.1)   return 0.01;
            if (a <  1)     return 0.05;
            if (a < 10)     return 0.5;
            if (a < 100)    return 5;
            return 50;
        }

        // From OFF the step grid a click lands on the nearer grid line in the direction asked;
        // from ON it is the clean step. Never below zero.
        public static double Next(double shown, bool grow)
        {
            var step  = Step(shown);
            // Rounding to six places first stops float noise, such as 2.9999999 steps, from being
            // treated as off the grid.
            var units = Math.Round(shown / step, 6);
            // From 0.73 with step 0.05, growing gives 0.75 and shrinking gives 0.70. From exactly
            // 0.75, growing gives 0.80.
            var next  = grow ? (Math.Floor(units) + 1) * step : (Math.Ceiling(units) - 1) * step;
            // Shrinking never goes below zero. Any result at or under zero is clamped to 0.
            return next <= 0 ? 0 : Math.Round(next, 6);
        }
    }

    /// <summary>
    /// The preview: each allocated layer is read through HatchPicture and drawn on a box sized by
    /// BoxShortMm and Ratio, with whatever could not be drawn said on the patch itself. When
    /// interactive, Ctrl + wheel scales the first layer's pattern, dragging moves its origin and a
    /// double-click resets the origin.
    /// </summary>
    class HatchStage : Grid
    {
        const int Cap = 6000;
        // The largest scale the wheel stores.
        internal const double MaxStoredScale = 100000.0;

        // ---- what the caller hands in ---------------------------------------------------
        // How a caption reads a millimetre, and the unit name it carries; when unset, the
        // drawing's unit from HatchScale.
        public double CaptionMmPerU;
        public string CaptionUnit;
        double _boxW, _boxH;

        string LenC(double mm)
        {
            var mpu = CaptionMmPerU > 0 ? CaptionMmPerU : HatchScale.MmPerU;
            if (mpu <= 0) mpu = 1.0;
            var f = mpu >= 1000 ? "0.####" : mpu >= 100 ? "0.###" : mpu >= 10 ? "0.##" : "0.#";
            return (mm / mpu).ToString(f, CultureInfo.InvariantCulture);
        }
        internal static Action ReadUnit = HatchScale.ReadDrawingUnit;

        public bool ScalesOnCtrlWheel => Interactive && Layers.Count > 0;
        public event Action Changed;

        readonly Canvas _canvas = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
        readonly TextBlock _note = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(155, 152, 145)), FontSize = 9.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        public bool Quiet { get { return _note.Visibility != Visibility.Visible; } set { _note.Visibility = value ? Visibility.Collapsed : Visibility.Visible; } }
        public double BoxShortMm = 1000;       // short side of the box, mm — what the caller is asking for
        public double Ratio = 1.6;             // long side ÷ short side
        public List<Layer> Layers = new List<Layer>();
        internal readonly List<HatchPicture.Result> Found = new List<HatchPicture.Result>();
        public bool Interactive = true;        // false = just show it, don't take hits
        double _pxPerMm = 1;                   // drawing px per box-mm

        public HatchStage()
        {
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Children.Add(_canvas);
            Grid.SetRow(_note, 1);
            Children.Add(_note);

            _canvas.SizeChanged += (a, b) => Redraw();
            Hn.CtrlWheel(_canvas, Wheel);
            _canvas.MouseLeftButtonDown += Down; _canvas.MouseMove += Move; _canvas.MouseLeftButtonUp += Up;
        }

        public void Redraw()
        {
            try { RedrawCore(); }
            catch (Exception ex)
            {
                try { _note.Text = "preview failed — " + ex.Message; } catch { }
            }
        }
        void RedrawCore()
        {
            ReadUnit?.Invoke();
            _canvas.ToolTip = ScalesOnCtrlWheel ? "Ctrl + Wheel: Scale" : null;
            _canvas.Children.Clear();
            _ink.Clear();
            var cw = _canvas.ActualWidth; var ch = _canvas.ActualHeight;
            // A canvas smaller than 20 px on either side is left blank; the margins below would
            // leave no room to draw in.
            if (cw < 20 || ch < 20) return;

            if (Layers.Count == 0) { _note.Text = "no hatch allocated yet."; return; }

            _boxH = Math.Max(1, BoxShortMm);
            _boxW = _boxH * Math.Max(0.1, Ratio);

            // Fit the box, leaving a margin and room for the caption below it.
            _pxPerMm = Math.Min((cw - 20) / _boxW, (ch - 20 - 18) / _boxH);
            if (_pxPerMm <= 0) return;
            _drawW = _boxW * _pxPerMm;
            _drawH = _boxH * _pxPerMm;
            _originPx = (cw - _drawW) / 2;
            _topPx    = Math.Max(10, (ch - 18 - _drawH) / 2);

            // The surface itself, so the gap a pattern leaves is visible as what it is.
            _canvas.Children.Add(Place(new Rectangle { Width = _drawW, Height = _drawH, Fill = new SolidColorBrush(Color.FromRgb(30, 34, 38)) }, _originPx, _topPx));
            Found.Clear();
            var names = new List<string>();
            foreach (var L in Layers)
            {
                // Found and _ink get one entry per layer, including empty ones, so their indices
                // always line up with Layers.
                if (string.IsNullOrEmpty(L.Pattern))            // a gap keeps its place
                { _ink.Add(null); Found.Add(null); continue; }
                var shape = DrawLayer(L);
                _ink.Add(shape);
                // DrawLayer always appends exactly one result, so the last entry belongs to this
                // layer.
                var r = Found.Count > 0 ? Found[Found.Count - 1] : null;
                if (r != null && r.Why != null) names.Add(r.Why);
            }
            // The outline is added after every layer, so it stays on top of fills and lines.
            _canvas.Children.Add(Place(new Rectangle { Width = _drawW, Height = _drawH, Stroke = new SolidColorBrush(Color.FromRgb(232, 230, 225)), StrokeThickness = 1.4, Fill = null }, _originPx, _topPx));

            // Whatever a layer could not draw as lines is said right on the patch, where it can
            // be seen (the status line is easy to miss).
            var missing = names.Count;
            if (missing > 0) Say(string.Join("\n", names));

            // A caption rather than a ruler — there are no tick marks, and the rectangle above
            // would cover them anyway.
            DimLine(_originPx, _originPx + _drawW, _topPx + _drawH + 14, LenC(_boxW) + " " + (CaptionUnit ?? HatchScale.UnitName));

            _note.Text =
                "showing " + LenC(_boxW) + " × " + LenC(_boxH) + " " + (CaptionUnit ?? (HatchScale.UnitName + " of the drawing")) + (HatchScale.UnitKnown ? "" : "  ·  this drawing has no unit set (INSUNITS) — read 1 unit = 1 mm") + (HatchScale.Mismatch != null ? "  ·  " + HatchScale.Mismatch : "") +
                (Interactive ? "\nCtrl + wheel to scale the pattern · drag to move it · double-click to reset" : "\nthe two hatches as they will be drawn — tune them on their own tabs");
        }

        void Say(string text)
        {
            var tb = new TextBlock { Text = text, FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(232, 176, 74)), MaxWidth = Math.Max(60, _drawW - 24) };
            var b  = new Border { Background = new SolidColorBrush(Color.FromArgb(216, 30, 34, 38)), Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(2), Child = tb, IsHitTestVisible = false };
            b.Measure(new Size(_drawW, _drawH));
            var sz = b.DesiredSize;
            _canvas.Children.Add(Place(b, _originPx + Math.Max(0, (_drawW - sz.Width) / 2), _topPx + Math.Max(0, (_drawH - sz.Height) / 2)));
        }

        void DimLine(double x0, double x1, double y, string text)
        {
            var col = new SolidColorBrush(Color.FromRgb(155, 152, 145));
            _canvas.Children.Add(new Line { X1 = x0, X2 = x1, Y1 = y, Y2 = y, Stroke = col, StrokeThickness = 0.8 });
            foreach (var x in new[] { x0, x1 })
                _canvas.Children.Add(new Line { X1 = x, X2 = x, Y1 = y - 4, Y2 = y + 4, Stroke = col, StrokeThickness = 0.8 });
            var tb = new TextBlock { Text = text, Foreground = col, FontSize = 9.5, Background = new SolidColorBrush(Color.FromRgb(30, 30, 30)), Padding = new Thickness(3, 0, 3, 0) };
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _canvas.Children.Add(Place(tb, Math.Max(0, (x0 + x1) / 2 - tb.DesiredSize.Width / 2), y - tb.DesiredSize.Height / 2));
        }

        UIElement Place(UIElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); return e; }

        // The pattern's ink in the layer's saved colour; no saved colour, ByLayer or ByBlock
        // gives the default pale grey.
        static Brush InkOf(string spec)
        {
            var grey = new SolidColorBrush(Color.FromRgb(216, 213, 206));
            if (string.IsNullOrWhiteSpace(spec)) return grey;
            try
            {
                var cl = HatchImporter.SpecToColor(spec);
                if (cl == null || cl.IsByLayer || cl.IsByBlock) return grey;
                var dc = cl.ColorValue;
                return new SolidColorBrush(Color.FromRgb(dc.R, dc.G, dc.B));
            }
            catch { return grey; }
        }

        // One layer, at its transparency (capped at 90 %):
        //   solid/gradient → a filled patch
        //   too fine       → a faint fill
        //   otherwise      → the pattern's own lines
        Path DrawLayer(Layer L)
        {
            var scale = L.Scale > 0 ? L.Scale : 1;
            var r = HatchPicture.Read(L.Pattern, scale, L.Angle, _boxW, _boxH, Cap, L.OriginX, L.OriginY, mm => LenC(mm) + " " + (CaptionUnit ?? HatchScale.UnitName));
            Found.Add(r);

            var patch = new Canvas { Width = _drawW, Height = _drawH, ClipToBounds = true, IsHitTestVisible = false };
            var tint  = InkOf(L.Color);
            // Transparency is clamped to 0–90, so opacity stays between 1.0 and 0.1 and a layer
            // never disappears completely. A value of 40 gives 0.6.
            double op = 1.0 - (Math.Max(0, Math.Min(90, L.Transparency)) / 100.0);

            if (r.Kind == HatchPicture.Kind.Solid || r.Kind == HatchPicture.Kind.Gradient)
            {
                Brush fill = tint;
                if (r.Kind == HatchPicture.Kind.Gradient)
                {
                    var c0 = tint is SolidColorBrush sb ? sb.Color : Color.FromRgb(216, 213, 206);
                    // A gradient is shown as its colour fading to an alpha of 48 from left to
                    // right; it does not copy the gradient's real shape.
                    fill = new LinearGradientBrush(c0, Color.FromArgb(48, c0.R, c0.G, c0.B), 0);
                }
                patch.Children.Add(new Rectangle { Width = _drawW, Height = _drawH, Fill = fill, Opacity = op });
                _canvas.Children.Add(Place(patch, _originPx, _topPx));
                return null;
            }

            if (r.Kind == HatchPicture.Kind.Dense)
            {
                // Too-fine patterns get a fill at 35 % of the layer opacity, standing in for lines
                // too close together to draw.
                patch.Children.Add(new Rectangle { Width = _drawW, Height = _drawH, Fill = tint, Opacity = 0.35 * op });
                _canvas.Children.Add(Place(patch, _originPx, _topPx));
                return null;
            }

            if (r.Segs == null || r.Segs.Count == 0) return null;
            var geom = new GeometryGroup();
            foreach (var t in r.Segs)
            {
                // The segments use a bottom-left origin in box units, while the canvas y axis
                // points down, so y is flipped against the drawn height.
                var p1 = new Point(t[0] * _pxPerMm, _drawH - t[1] * _pxPerMm);
                var p2 = new Point(t[2] * _pxPerMm, _drawH - t[3] * _pxPerMm);
                // A segment that collapsed to a point is drawn as a dot.
                if (Math.Abs(p1.X - p2.X) < 0.6 && Math.Abs(p1.Y - p2.Y) < 0.6)
                    geom.Children.Add(new EllipseGeometry(p1, 1.2, 1.2));
                else
                    geom.Children.Add(new LineGeometry(p1, p2));
            }
            var path = new Path { Data = geom, Stroke = tint, Fill = tint, StrokeThickness = 0.9, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, Opacity = op };
            patch.Children.Add(path);
            _canvas.Children.Add(Place(patch, _originPx, _topPx));
            return path;
        }

        double _originPx, _topPx, _drawW, _drawH;

        // ---- scaling, moving -------------------------------------------------------

        HatchStage.Layer Active { get { return (!Interactive || Layers.Count <= 0) ? null : Layers[0]; } }

        bool Wheel(bool up, MouseWheelEventArgs e)
        {
            var L = Active;
            if (L == null || string.IsNullOrEmpty(L.Pattern)) return false;
            // The wheel's smallest scale step is 0.0001 of the shown unit, converted to stored mm,
            // with 1e-6 as the fallback when that comes out at or under zero.
            var m = HatchScale.FromU(0.0001); if (m <= 0) m = 1e-6;   // the smallest step the wheel takes
            L.Scale = Hn.ScaleStep(L.Scale > 0 ? L.Scale : 1, up, m > 0 ? m : 0.0001, MaxStoredScale);
            Redraw(); Changed?.Invoke(); return true;
        }

        void Down(object s, MouseButtonEventArgs e)
        {
            var L = Active; if (L == null) return;
            // A double-click puts the origin back to 0,0 and does not start a drag.
            if (e.ClickCount >= 2) { L.OriginX = L.OriginY = 0; Redraw(); Changed?.Invoke(); return; }
            _from = e.GetPosition(_canvas); _ox = L.OriginX; _oy = L.OriginY; _dragging = true; _moved = false;
            _canvas.CaptureMouse(); _canvas.Cursor = Cursors.SizeAll;
        }
        void Move(object s, MouseEventArgs e)
        {
            var L = Active; if (!_dragging || L == null) return;
            var p = e.GetPosition(_canvas);
            var dx = p.X - _from.X; var dy = p.Y - _from.Y;
            // Moves under 3 px from the press point are ignored until the first real move, so a
            // plain click does not shift the origin.
            if (!_moved && Math.Abs(dx) < 3 && Math.Abs(dy) < 3) return;
            _moved = true;
            // The drag is applied to the origin saved at the press, not added step by step, so
            // skipped renders lose nothing. Screen y points down, so the y change is subtracted.
            L.OriginX = _ox + dx / _pxPerMm;
            L.OriginY = _oy - dy / _pxPerMm;
            // Re-rendering is throttled while dragging; Up() performs the final render.
            var now = Environment.TickCount;
            // TickCount differences stay correct across wrap-around because the subtraction is
            // done in int.
            if (now - _lastRender < RenderThrottleMs) return;
            _lastRender = now;
            Redraw();
        }
        void Up(object s, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false; _canvas.ReleaseMouseCapture(); _canvas.Cursor = null;
            // Up always redraws, so the last throttled position is shown even when no Changed
            // event follows.
            Redraw();
            if (!_moved) return;          // a plain click is not a change
            Changed?.Invoke();
        }
        Point _from; double _ox, _oy;
        bool _dragging, _moved;
        int _lastRender;                      // TickCount of the last mid-drag re-render
        const int RenderThrottleMs = 90;      // ≈ one render per 90 ms while dragging
        readonly List<Path> _ink = new List<Path>();

        public class Layer
        {
            public string Name;
            public string Pattern;
            public double Scale;
            public double Angle;
            public string Color;
            public int Transparency;
            public double OriginX;
            public double OriginY;
        }
    }
}
