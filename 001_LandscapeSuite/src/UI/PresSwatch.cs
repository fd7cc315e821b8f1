/*
 * Draws the preview swatches for the Presentation Look dialog onto WPF canvases from the style
 * settings in a PresRecord. Scene composes a small plan: paper, ground, paving, a bed, lawn, a
 * shrub, ground-cover spots, a tree and an accent mark. Crown layers a single plant symbol in a
 * fixed order: shadow, silhouette, canopy detail, interior, edge, centre. RowStrip and KnobStrip
 * split a canvas into cells and draw each cell from a Clone of the record, changed by Set or
 * SetKnob, then ring the current choice. Each drawing method clears its canvas first and adds
 * shapes back to front, because later children paint over earlier ones.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core.Presentation;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Options+ — the swatches drawn for the Presentation Look dialog.
    /// </summary>
    public static class PresSwatch
    {
        /// <summary>
        /// Base colour strings passed as the word argument to the record's tone methods (LeafTone,
        /// PaveTone, BloomTone), one for each kind of planting.
        /// </summary>
        private const string LeafWord = "#3f7a3a", ShrubWord = "#5a8d3c", GcWord = "#7a9e4a", LawnWord = "#6a9a3c", SandWord = "#cbb894", FlowerWord = "#d8607a";

        /// <summary>
        /// Any exception from BrushConverter, such as for an unparsable colour string, yields Gray,
        /// so a bad colour in a record still draws instead of failing the swatch.
        /// </summary>
        public static Brush B(string hex) { try { return (Brush)new System.Windows.Media.BrushConverter().ConvertFromString(hex); } catch { return Brushes.Gray; } }

        // A small plan scene for the hero swatch.
        public static void Scene(Canvas cv, PresRecord r, double w, double h)
        {
            // Clearing first means a redraw after an option change replaces the scene instead of
            // stacking new shapes on top of the old ones.
            cv.Children.Clear(); cv.Width = w; cv.Height = h;
            // A "none" fill paints plantings in the paper colour so only line work shows; most
            // fills below test this flag.
            bool none = r.Fill == "none";
            // Sizes scale against a 360-wide reference: w = 180 gives u = 0.5, so the shrub radius
            // 26 * u is 13.
            double u = w / 360.0;
            // Paper first, then the ground over the lower 45%; the lawn drawn later covers the
            // upper 55%.
            Rect(cv, 0, 0, w, h, r.Paper, null, 0);
            Rect(cv, 0, h * .55, w, h * .45, none ? r.Paper : r.Ground, null, 0);
            // paved court bottom-right
            Rect(cv, w * .55, h * .60, w * .45, h * .40, none ? r.Paper : r.PaveTone(SandWord), r.Line, .6 * u);
            // a garden bed
            Rect(cv, w * .05, h * .62, w * .42, h * .30,
                none || r.BedTone == "none" ? r.Paper : r.BedTone == "soft" ? PresPalette.Mix(r.Bed, r.Ground, .5) : r.Bed, r.Line, .5 * u);
            // lawn over the upper band
            Rect(cv, 0, 0, w, h * .55, none ? r.Paper : r.LeafTone(LawnWord, "lawn"), null, 0);
            // A fixed pseudo-random scatter over the lawn band: for i = 3, (3 * 37) % 97 = 14, so
            // x = 14/97 of the width. Dots are also drawn when the fill is "none", so the lawn
            // still reads without colour.
            if (r.LawnTex == "dots" || none)
                for (int i = 0; i < 40; i++) Dot(cv, (i * 37 % 97) / 97.0 * w, (i * 53 % 89) / 89.0 * h * .5, .9 * u, r.Line);
            // Tufts use the same scatter with other multipliers; each tuft is a short stroke
            // ending 2u right of and 4u above its start.
            if (r.LawnTex == "tufts")
                for (int i = 0; i < 22; i++) Stroke(cv, (i * 41 % 97) / 97.0 * w, (i * 59 % 89) / 89.0 * h * .5, (i * 41 % 97) / 97.0 * w + 2 * u, (i * 59 % 89) / 89.0 * h * .5 - 4 * u, r.Line, .6 * u);

            // a shrub mass (odd form) with its shadow and interior shapes
            Crown(cv, r, w * .72, h * .40, 26 * u, "shrub", ShrubWord, 1);
            // small spheres/circles bed
            if (r.Small == "circles" && !none)
                for (int i = 0; i < 12; i++) Dot(cv, w * .12 + (i % 6) * 13 * u, h * .70 + (i / 6) * 13 * u, 5 * u, r.LeafTone(GcWord, "gc"));
            else
                for (int i = 0; i < 12; i++) { double sx = w * .12 + (i % 6) * 13 * u, sy = h * .70 + (i / 6) * 13 * u; Ring(cv, sx, sy, 5 * u, r.Line, .5 * u); Dot(cv, sx, sy, 1 * u, r.Line); }
            // a round crown (tree)
            Crown(cv, r, w * .33, h * .36, 58 * u, "round", LeafWord, 1);
            // a free mark
            Dot(cv, w * .86, h * .82, 3.5 * u, r.Accent); Ring(cv, w * .86, h * .82, 7 * u, r.Accent, .8 * u);
        }

        /// <summary>One plant crown: shadow → silhouette → canopy detail → tree interior → edge → centre.</summary>
        public static void Crown(Canvas cv, PresRecord r, double cx, double cy, double R, string form, string word, double k)
        {
            // With a "none" fill the crown takes the paper colour, and an outline is forced later
            // even when no edge style is set.
            bool none = r.Fill == "none";
            // The shadow offset is down and to the right, since canvas y grows downward. For R =
            // 26 and k = 1 this gives dx = 11.7 and dy = 7.8.
            double dx = R * .45 * k, dy = R * .30 * k;
            // SHADOW flavour (under it all)
            if (r.ShadowKind == "soft")
                for (int i = 3; i >= 1; i--) Ellipse(cv, cx + dx, cy + dy, R * (1 + i * .06), R * (1 + i * .06), r.Shadow, .10);
            else if (r.ShadowKind == "hard") Ellipse(cv, cx + dx, cy + dy, R, R, r.Shadow, .45);
            else if (r.ShadowKind == "hatched")
                for (int i = -6; i <= 6; i++) Stroke(cv, cx + dx + i * R / 6.0 - R * .5, cy + dy + R * .5, cx + dx + i * R / 6.0 + R * .5, cy + dy - R * .5, r.Line, .5, cx + dx, cy + dy, R);

            // the form's outline (Core.PresForms)
            string fill = none ? r.Paper : r.LeafTone(word, form);
            // PresForms returns the outline as unit-scale points; Outline scales them by R and
            // flips Y.
            var geom = PresForms.Get(form, r.Wobble, r.Scallop, r.Outline == "circle");
            var pts = geom.Outline;
            // The polygon is kept so the "wash" fill can replace its Fill after it has been added.
            Polygon poly;
            // For the loose crown, rmax is the distance of the farthest outline point from the
            // origin in unit coordinates. The envelope circle sits just outside that point, at
            // 1.02 times rmax.
            if (r.Fill == "loose" && !none)
            {
                // the loose hand-drawn crown: one circle just around the outline,
                // enveloped with more wobble and drawn slightly off-centre.
                double rmax = 0; foreach (var q in pts) rmax = Math.Max(rmax, Math.Sqrt(q.X * q.X + q.Y * q.Y));
                // The envelope keeps the outline's point count. Math.Max keeps a wobble of at
                // least 0.05 even when the record's Wobble is zero.
                var loose = PresForms.Envelope(new double[][] { new[] { 0.0, 0.0, rmax * 1.02 } }, pts.Length, Math.Max(0.05, r.Wobble * 1.4), 29);
                // Shifting the centre by 5% and 4% of R and drawing at 0.9 opacity gives the
                // off-centre, hand-drawn look.
                poly = Outline(cv, loose, cx + R * 0.05, cy + R * 0.04, R, fill, null, 0, .9);
            }
            else poly = Outline(cv, pts, cx, cy, R, fill, null, 0, 1);
            // a radial wash for the "wash" fill
            if (r.Fill == "wash" && !none)
                poly.Fill = new RadialGradientBrush(ToColor(PresPalette.Mix(fill, r.Paper, .35)), ToColor(PresPalette.Shade(fill, .85))) { GradientOrigin = new System.Windows.Point(.35, .35), Center = new System.Windows.Point(.45, .45), RadiusX = .7, RadiusY = .7 };

            // CANOPY DETAIL
            if (r.Half && !none)
            {
                // darker flip on one side: a clipped shadow silhouette
                var d = new System.Windows.Shapes.Path();
                // Both arcs join the same top and bottom points on the vertical line x = cx -
                // 0.2R. The outgoing arc has radius R and the return arc a horizontal radius of
                // 0.9R, so the closed shape is the thin crescent between them. F keeps the numbers
                // in invariant format for Geometry.Parse.
                d.Data = System.Windows.Media.Geometry.Parse("M " + F(cx - R * .2) + "," + F(cy - R * .98) + " A " + F(R) + "," + F(R) + " 0 0 1 " + F(cx - R * .2) + "," + F(cy + R * .98) + " A " + F(R * .9) + "," + F(R) + " 0 0 0 " + F(cx - R * .2) + "," + F(cy - R * .98) + " Z");
                // The crescent is painted in the shadow colour at low opacity so the crown shows
                // through.
                d.Fill = B(r.Shadow); d.Opacity = .18; cv.Children.Add(d);
            }
            // Splotches are five darker ellipses at 72° steps, each 0.55R from the centre, with
            // the ring rotated by 0.6 rad.
            if (r.Splotch && !none)
                for (int s = 0; s < 5; s++)
                {
                    double a = s / 5.0 * Math.PI * 2 + .6, rr = R * .55;
                    Ellipse(cv, cx + rr * Math.Cos(a), cy + rr * Math.Sin(a), R * .22, R * .20, PresPalette.Shade(fill, .82), .7);
                }
            // "branches" draws six limbs, each a main stroke plus one twig.
            if (r.Inside == "branches")
                for (int b = 0; b < 6; b++)
                {
                    // The limb angles are spaced 60° apart and offset by 0.3 rad, so no limb lies
                    // exactly horizontal.
                    double a = b / 6.0 * Math.PI * 2 + .3;
                    // Main limb from the centre to 0.85R. Its width is LwBranch * 4 with a floor
                    // of 0.5; LwBranch 0.13 gives 0.52.
                    Stroke(cv, cx, cy, cx + R * .85 * Math.Cos(a), cy + R * .85 * Math.Sin(a), none ? r.Line : PresPalette.Mix(r.Line, r.Ground, .25), Math.Max(.5, r.LwBranch * 4));
                    // The twig starts halfway along the limb and ends 0.45 rad further round. Its
                    // width is LwBranch * 2.5 with a floor of 0.4; LwBranch 0.13 gives 0.325,
                    // which is raised to 0.4.
                    Stroke(cv, cx + R * .50 * Math.Cos(a), cy + R * .50 * Math.Sin(a), cx + R * .85 * Math.Cos(a + .45), cy + R * .85 * Math.Sin(a + .45), none ? r.Line : PresPalette.Mix(r.Line, r.Ground, .25), Math.Max(.4, r.LwBranch * 2.5));
                }
            // "spokes" draws eight radial lines from the centre.
            if (r.Inside == "spokes")
                for (int b = 0; b < 8; b++)
                {
                    // (b % 3) * 0.12 shifts the angles unevenly, so the spokes don't look
                    // machine-spaced.
                    double a = b / 8.0 * Math.PI * 2 + .2 + (b % 3) * .12;
                    // Spoke lengths alternate between 1.12R and 1.26R, so every spoke reaches past
                    // the crown's edge.
                    double e2 = R * (1.12 + (b % 2) * .14);
                    // Spoke width is LwBranch * 4 with a floor of 0.7.
                    Stroke(cv, cx, cy, cx + e2 * Math.Cos(a), cy + e2 * Math.Sin(a), r.Line, Math.Max(.7, r.LwBranch * 4));
                }
            // "lobes" adds a single inner ring at 0.62R.
            if (r.Inside == "lobes") Ring(cv, cx, cy, R * .62, r.Line, .6);
            // "scribble" draws nine parallel diagonals, clipped to a circle of radius 0.7R whose
            // centre is 0.3R right of the crown centre.
            if (r.Inside == "scribble")
                for (int i = -4; i <= 4; i++) Stroke(cv, cx + R * .15 + i * R / 5.0 - R * .35, cy + R * .4, cx + R * .15 + i * R / 5.0 + R * .35, cy - R * .4, r.Line, .45, cx + R * .3, cy, R * .7);

            // EDGE
            if (r.Edge == "thin") Outline(cv, pts, cx, cy, R, null, none ? r.Line : PresPalette.Shade(fill, r.EdgeK), Math.Max(.6, r.LwEdge * 4), 1);
            else if (r.Edge == "thick") Outline(cv, pts, cx, cy, R, null, r.Line, Math.Max(1, r.LwEdge * 5), 1);
            else if (none) Outline(cv, pts, cx, cy, R, null, r.Line, 1, 1);

            // CENTRE
            if (r.Centre == "plus") { Stroke(cv, cx - R * .12, cy, cx + R * .12, cy, r.Line, 1); Stroke(cv, cx, cy - R * .12, cx, cy + R * .12, r.Line, 1); }
            else if (r.Centre == "dot") Dot(cv, cx, cy, R * .06, r.Line);
        }

        // One strip, one sample per option across it; the current option
        // gets the accent ring.
        public static void RowStrip(Canvas cv, PresRecord r, string row, string[] opts, int cur, string kind, double w, double h)
        {
            // Clearing first lets the strip be redrawn in place.
            cv.Children.Clear(); cv.Width = w; cv.Height = h;
            // The paper backdrop covers the whole strip before the cells are drawn.
            Rect(cv, 0, 0, w, h, r.Paper, null, 0);
            // With an empty opts array the cell width is infinite, but the loop never runs, so
            // only the paper shows.
            int n = opts.Length; double cell = w / n;
            for (int i = 0; i < n; i++)
            {
                // Each cell draws from a clone changed by one option, so the caller's record is
                // never altered.
                var v = r.Clone(); Set(v, row, opts[i]);
                // For example, w = 300 with 5 options gives cell = 60; with h = 80, R = min(18,
                // 24) = 18.
                double cx = cell * i + cell / 2, cy = h * .46, R = Math.Min(cell * .30, h * .30);
                // The bed tone follows the same rule as Scene, except that "none" shows the ground
                // colour rather than the paper.
                if (kind == "bed")
                {
                    Rect(cv, cx - cell * .38, cy - h * .28, cell * .76, h * .56, v.BedTone == "none" ? v.Ground : v.BedTone == "soft" ? PresPalette.Mix(v.Bed, v.Ground, .5) : v.Bed, v.Line, .5);
                }
                else if (kind == "lawn")
                {
                    // The lawn patch covers 76% of the cell width and 56% of the strip height
                    // around the cell centre.
                    Rect(cv, cx - cell * .38, cy - h * .28, cell * .76, h * .56, v.LeafTone(LawnWord, "lawn"), null, 0);
                    // This is the Scene dot scatter, confined to 68% of the cell width and 48% of
                    // the height, with 24 dots.
                    if (v.LawnTex == "dots") for (int j = 0; j < 24; j++) Dot(cv, cx - cell * .34 + (j * 37 % 97) / 97.0 * cell * .68, cy - h * .24 + (j * 53 % 89) / 89.0 * h * .48, .9, v.Line);
                    // The tufts use fixed 2 by 4 pixel strokes, since this strip has no u scale.
                    if (v.LawnTex == "tufts") for (int j = 0; j < 14; j++) { double a = cx - cell * .34 + (j * 41 % 97) / 97.0 * cell * .68, b = cy - h * .24 + (j * 59 % 89) / 89.0 * h * .48; Stroke(cv, a, b, a + 2, b - 4, v.Line, .6); }
                }
                else if (kind == "gc")
                {
                    // Ground cover is drawn as a 3×3 grid spaced 14 px around the cell centre, as
                    // filled dots or as ring-and-dot marks.
                    for (int j = 0; j < 9; j++) { double gx = cx - 14 + (j % 3) * 14, gy = cy - 14 + (j / 3) * 14; if (v.Small == "circles") Dot(cv, gx, gy, 5.5, v.LeafTone(GcWord, "gc")); else { Ring(cv, gx, gy, 5.5, v.Line, .5); Dot(cv, gx, gy, 1, v.Line); } }
                }
                else if (kind == "line")
                {
                    // The stroke thickness comes from the option name; any unlisted option, such
                    // as the default pen, gets 1.1.
                    double t = opts[i] == "fine" ? .6 : opts[i] == "heavy" ? 1.8 : opts[i] == "marker" ? 2.8 : 1.1;
                    // "fine" lightens the line colour 35% toward the paper; all other options
                    // darken it to 0.75.
                    string col = opts[i] == "fine" ? PresPalette.Mix(v.Line, v.Paper, .35) : PresPalette.Shade(v.Line, .75);
                    // A round outline plus a rule 1.3R below the centre show the chosen weight on
                    // both a curve and a straight line.
                    Outline(cv, PresForms.Get("round", v.Wobble, v.Scallop, v.Outline == "circle").Outline, cx, cy, R, null, col, t, 1);
                    Stroke(cv, cx - R, cy + R * 1.3, cx + R, cy + R * 1.3, col, t);
                }
                else if (kind == "labels")
                {
                    // The crown is shifted 10 px left to make room for the label at its upper
                    // right.
                    Crown(cv, v, cx - 10, cy, R * .8, "round", LeafWord, 1);
                    // "none" draws no label; any option not listed below falls through to the full
                    // plant name.
                    if (opts[i] == "none") { }
                    else if (opts[i] == "bubbles") { Ring(cv, cx + R * .9, cy - R * .8, 7, v.Text, .8); Text(cv, cx + R * .9, cy - R * .8, "TR", 6, v.Text); }
                    else if (opts[i] == "codes") Text(cv, cx + R * .9, cy - R * .8, "TR-01", 6.5, v.Text);
                    else if (opts[i] == "leaders") { Stroke(cv, cx - 10, cy, cx + R * 1.1, cy - R * .9, v.Text, .6); Text(cv, cx + R * 1.4, cy - R * .9, "Ficus", 6.5, v.Text); }
                    else Text(cv, cx + R * .9, cy - R * .8, "Ficus nitida", 6.5, v.Text);
                }
                else // leaf / shrub — one canopy
                    Crown(cv, v, cx, cy, R, kind == "shrub" ? "shrub" : "round", kind == "shrub" ? ShrubWord : LeafWord, 1);

                // Tc capitalises the caption; the current option's caption is drawn in the accent
                // colour.
                Text(cv, cx, h - 9, Tc(opts[i]), 9.5, i == cur ? r.Accent : PresPalette.Mix(r.Text, r.Paper, .25));
                if (i == cur) // the recorded one
                {
                    // The ring is inset 3 px on each side and 2 px from top and bottom, so the
                    // rings of neighbouring cells never touch.
                    var ring = new System.Windows.Shapes.Rectangle { Width = cell - 6, Height = h - 4, Stroke = B(r.Accent), StrokeThickness = 1.2, Fill = Brushes.Transparent, RadiusX = 3, RadiusY = 3 };
                    Canvas.SetLeft(ring, cell * i + 3); Canvas.SetTop(ring, 2); cv.Children.Add(ring);
                }
            }
        }

        // One knob's row: five values across it, the one nearest the current
        // value ringed, the plate changing along that one knob.
        public static void KnobStrip(Canvas cv, PresRecord r, string knob, double lo, double hi, double cur, double w, double h)
        {
            // Clearing first replaces any previous strip.
            cv.Children.Clear(); cv.Width = w; cv.Height = h;
            Rect(cv, 0, 0, w, h, r.Paper, null, 0);
            // Five cells show samples at lo, then quarter steps, up to hi.
            double cell = w / 5.0;
            // Finds the sample nearest to cur; strict < keeps the lower index on ties. With lo =
            // 0, hi = 1 and cur = 0.6, the distances are 0.1 to 0.5 and 0.15 to 0.75, so cell 2 is
            // ringed.
            int cury = 0; for (int i = 0; i < 5; i++) if (Math.Abs(lo + (hi - lo) * i / 4.0 - cur) < Math.Abs(lo + (hi - lo) * cury / 4.0 - cur)) cury = i;
            for (int i = 0; i < 5; i++)
            {
                var v = r.Clone();
                // val must match the sample formula used to pick cury above.
                double val = lo + (hi - lo) * i / 4.0;
                // SetKnob changes only the clone, so each cell differs from the record in this one
                // knob alone.
                v.SetKnob(knob, val);
                double cx = cell * i + cell / 2, cy = h * .46, R = Math.Min(cell * .30, h * .30);
                // bloomMix adds flowers over a round crown.
                if (knob == "bloomMix")
                {
                    // The crown is drawn first so the flowers sit on top of it.
                    Crown(cv, v, cx, cy, R, "round", LeafWord, 1);
                    if (v.Fill != "none")
                        for (int j = 0; j < 7; j++)
                        {
                            // Seven blooms cycle through radii of 0.25R, 0.45R and 0.65R. Their
                            // opacity is val * 0.9 clamped to the range 0.1 to 1, so even a zero
                            // mix shows faint flowers.
                            double a = j / 7.0 * Math.PI * 2 + .4, rr = R * (.25 + (j % 3) * .2);
                            Ellipse(cv, cx + rr * Math.Cos(a), cy + rr * Math.Sin(a), R * .14, R * .13, v.BloomTone(FlowerWord), Math.Max(.1, Math.Min(1, val * .9)));
                        }
                }
                else Crown(cv, v, cx, cy, R, "round", LeafWord, 1);
                // Invariant "0.##" formatting keeps the label locale-independent: 0.25 prints as
                // "0.25" and 1 as "1".
                Text(cv, cx, h - 9, val.ToString("0.##", CultureInfo.InvariantCulture), 9.5, i == cury ? r.Accent : PresPalette.Mix(r.Text, r.Paper, .25));
                // This is the same inset accent ring as RowStrip, placed on the nearest sample.
                if (i == cury) { var ring = new System.Windows.Shapes.Rectangle { Width = cell - 6, Height = h - 4, Stroke = B(r.Accent), StrokeThickness = 1.2, Fill = Brushes.Transparent, RadiusX = 3, RadiusY = 3 }; Canvas.SetLeft(ring, cell * i + 3); Canvas.SetTop(ring, 2); cv.Children.Add(ring); }
            }
        }

        /// <summary>
        /// Maps a row name and option string onto the record. Unknown rows leave it unchanged,
        /// toggle rows become true only for "on", and numeric rows parse through D.
        /// </summary>
        public static void Set(PresRecord v, string row, string opt)
        {
            switch (row)
            {
                // "pen" is a preset and sets the line quality and all three line widths at once.
                case "pen": SetPen(v, opt); break;
                case "outline": v.Outline = opt; break;
                case "fill": v.Fill = opt; break;
                case "edge": v.Edge = opt; break;
                case "inside": v.Inside = opt; break;
                case "centre": v.Centre = opt; break;
                case "small": v.Small = opt; break;
                case "shadow": v.ShadowKind = opt; break;
                case "labels": v.Labels = opt; break;
                case "bed": v.BedTone = opt; break;
                case "lawnTex": v.LawnTex = opt; break;
                case "line": v.LineQuality = opt; break;
                case "splotch": v.Splotch = opt == "on"; break;
                case "half": v.Half = opt == "on"; break;
                case "scallop": v.Scallop = opt == "on"; break;
                case "wobble": v.Wobble = D(opt); break;
                case "lw.edge": v.LwEdge = D(opt); break;
                case "lw.branch": v.LwBranch = D(opt); break;
                case "lw.centre": v.LwCentre = D(opt); break;
            }
        }

        /// <summary>
        /// Each preset fixes LineQuality and three line widths; any unrecognised name gets the
        /// default pen.
        /// </summary>
        public static void SetPen(PresRecord v, string pen)
        {
            switch (pen)
            {
                // The "graphite" quality with LwEdge 0.09 is what PenOf reads back as "fine".
                case "fine": v.LineQuality = "graphite"; v.LwEdge = .09; v.LwCentre = .13; v.LwBranch = .09; break;
                case "heavy": v.LineQuality = "pen"; v.LwEdge = .35; v.LwCentre = .30; v.LwBranch = .18; break;
                case "marker": v.LineQuality = "marker"; v.LwEdge = .50; v.LwCentre = .40; v.LwBranch = .30; break;
                default: v.LineQuality = "pen"; v.LwEdge = .18; v.LwCentre = .18; v.LwBranch = .13; break;
            }
        }

        /// <summary>
        /// Inverts SetPen by testing in order: marker, heavy, fine, then normal. The thresholds
        /// fall between the presets' LwEdge values (0.09, 0.18, 0.35, 0.50), so each preset reads
        /// back as itself; for example, heavy's 0.35 passes the 0.28 test.
        /// </summary>
        public static string PenOf(PresRecord r)
        {
            // Marker is tested first because its 0.50 edge would also pass the heavy threshold.
            if (r.LineQuality == "marker" || r.LwEdge >= .45) return "marker";
            if (r.LwEdge >= .28) return "heavy";
            if (r.LineQuality == "graphite" && r.LwEdge <= .12) return "fine";
            return "normal";
        }

        /// <summary>
        /// Parses with the invariant culture so "0.5" reads the same in every locale; text that
        /// fails to parse gives 0.
        /// </summary>
        private static double D(string s) { double r; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : 0; }

        /// <summary>
        /// Capitalises only the first character, so "tufts" becomes "Tufts". Text starting with "."
        /// or a digit, such as ".2", is left as it is.
        /// </summary>
        public static string Tc(string s)
            => string.IsNullOrEmpty(s) ? "" : (s.StartsWith(".") || char.IsDigit(s[0])) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        /// <summary>
        /// Invariant formatting puts "." in the numbers built into the path string, so they don't
        /// clash with its "," separators under any locale.
        /// </summary>
        private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        /// <summary>
        /// Builds an opaque Color from the first three channel values that PresPalette.Rgb returns.
        /// </summary>
        public static System.Windows.Media.Color ToColor(string hex) { var c = PresPalette.Rgb(hex); return System.Windows.Media.Color.FromRgb((byte)c[0], (byte)c[1], (byte)c[2]); }

        /// <summary>
        /// Widths and heights are clamped at zero because WPF rejects negative sizes.
        /// </summary>
        private static void Rect(Canvas cv, double x, double y, double w, double h, string fill, string stroke, double sw)
        {
            var r = new System.Windows.Shapes.Rectangle { Width = Math.Max(0, w), Height = Math.Max(0, h), Fill = fill == null ? Brushes.Transparent : B(fill), Stroke = stroke == null ? null : B(stroke), StrokeThickness = sw };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y); cv.Children.Add(r);
        }
        /// <summary>
        /// Returns the shape so callers can adjust it after it is placed; it is positioned by its
        /// centre.
        /// </summary>
        private static Ellipse Ellipse(Canvas cv, double cx, double cy, double rx, double ry, string fill, double opacity)
        {
            var e = new Ellipse { Width = rx * 2, Height = ry * 2, Fill = B(fill), Opacity = opacity };
            Canvas.SetLeft(e, cx - rx); Canvas.SetTop(e, cy - ry); cv.Children.Add(e); return e;
        }
        private static void Dot(Canvas cv, double cx, double cy, double r, string fill) => Ellipse(cv, cx, cy, r, r, fill, 1);
        /// <summary>
        /// Unit outline points are scaled by R and Y is negated, since canvas y grows downward; a
        /// point at Y = 1 lands R above the centre.
        /// </summary>
        private static Polygon Outline(Canvas cv, Pt[] pts, double cx, double cy, double R, string fill, string stroke, double sw, double opacity)
        {
            var p = new Polygon { Fill = fill == null ? Brushes.Transparent : B(fill), Stroke = stroke == null ? null : B(stroke), StrokeThickness = sw, Opacity = opacity, StrokeLineJoin = PenLineJoin.Round };
            foreach (var q in pts) p.Points.Add(new System.Windows.Point(cx + q.X * R, cy - q.Y * R));
            cv.Children.Add(p); return p;
        }
        private static void Ring(Canvas cv, double cx, double cy, double r, string stroke, double sw)
        {
            var e = new Ellipse { Width = r * 2, Height = r * 2, Stroke = B(stroke), StrokeThickness = sw, Fill = Brushes.Transparent };
            Canvas.SetLeft(e, cx - r); Canvas.SetTop(e, cy - r); cv.Children.Add(e);
        }
        private static void Stroke(Canvas cv, double x1, double y1, double x2, double y2, string stroke, double sw)
            => cv.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = B(stroke), StrokeThickness = sw });
        /// <summary>
        /// The clip circle is in canvas coordinates, so hatch and scribble lines end at a round
        /// boundary instead of at their own endpoints.
        /// </summary>
        private static void Stroke(Canvas cv, double x1, double y1, double x2, double y2, string stroke, double sw, double ccx, double ccy, double cr)
        {
            var l = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = B(stroke), StrokeThickness = sw };
            l.Clip = new EllipseGeometry(new System.Windows.Point(ccx, ccy), cr, cr);
            cv.Children.Add(l);
        }
        /// <summary>
        /// Measuring against a large bound yields the natural text size, which is then used to
        /// centre the block on (cx, cy).
        /// </summary>
        private static void Text(Canvas cv, double cx, double cy, string s, double size, string color)
        {
            var t = new TextBlock { Text = s, FontSize = size, Foreground = B(color), FontFamily = new System.Windows.Media.FontFamily("Segoe UI") };
            t.Measure(new System.Windows.Size(999, 999));
            Canvas.SetLeft(t, cx - t.DesiredSize.Width / 2); Canvas.SetTop(t, cy - t.DesiredSize.Height / 2);
            cv.Children.Add(t);
        }
    }
}
