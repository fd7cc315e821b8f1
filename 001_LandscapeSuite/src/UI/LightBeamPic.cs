/*
 * Builds small WPF pictures of a light fitting in its setting. Draw stacks a title row and a note
 * row from LightCardLaw above the canvas that Canvas builds. Canvas picks one drawing per scene,
 * and the branches share helpers: Ground lays the soil strip, Rect places walls, posts and
 * fittings, Cone adds the fading beam triangle, and Word writes small labels. Children are added
 * in order, so later shapes paint over earlier ones. TypePick is separate: an editable combo box
 * with one word per scene that reports the picked or typed text through a callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    /// <summary>The light, drawn where it is aimed. Every picture says which
    /// scene it is, shows the cone's heading and its opening, and writes the
    /// opening and the mounting height next to it.</summary>
    internal static class LightBeamPic
    {
        /// <summary>
        /// ip reaches only the title, while lumen and run reach only the canvas.
        /// </summary>
        internal static FrameworkElement Draw(FrameworkElement o, LightCardLaw.Scene scene, double beamDeg,
                                            string cct, string lumen, string ip, bool run,
                                            double w, double h)
        {
            var box = new StackPanel();
            var title = new TextBlock
            {
                Text = LightCardLaw.SceneTitle(scene, beamDeg, cct, ip), FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(o, "HnSelInk"), Margin = new Thickness(2, 4, 6, 0), TextTrimming = TextTrimming.CharacterEllipsis
            };
            box.Children.Add(title);
            box.Children.Add(new TextBlock
            {
                Text = LightCardLaw.SceneNote(scene), FontSize = 11, Foreground = Hn.Br(o, "HnInk2"),
                Margin = new Thickness(2, 0, 6, 4), TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The canvas gets h - 34 of the height, so the rows and canvas together come to about
            // h; for h = 200 the drawing area is 166 high.
            box.Children.Add(Canvas(o, scene, beamDeg, cct, lumen, run, w, h - 34));
            return box;
        }

        /// <summary>
        /// Directions passed to Cone are degrees on screen axes where y grows downward: 0 points
        /// right, 90 straight down and -90 straight up.
        /// </summary>
        internal static Canvas Canvas(FrameworkElement o, LightCardLaw.Scene scene, double beamDeg,
                                    string cct, string lumen, bool run, double w, double h)
        {
            // ClipToBounds cuts off cones and the ground strip where they run past the edges,
            // which several scenes count on.
            var sv = new Canvas { Width = w, Height = h, ClipToBounds = true, Background = Hn.Br(o, "HnShot") };
            // The colour is read as 0xRRGGBB; for 0x123456 the shifts give R 0x12, G 0x34 and B
            // 0x56, always fully opaque.
            int rgb = LightCardLaw.CctRgb(cct);
            Color light = Color.FromRgb((byte)((rgb >> 16) & 255), (byte)((rgb >> 8) & 255), (byte)(rgb & 255));
            Brush pole = Hn.Br(o, "HnInk3");
            // Clone gives a separate brush, so lowering its opacity to 0.22 leaves pole at full
            // strength although both come from the same key.
            Brush soil = Hn.Br(o, "HnInk3").Clone(); soil.Opacity = 0.22;
            // This leaves 26 at the bottom for the labels written at gy + 6.
            double gy = h - 26;                       // ground line
            // run picks per-metre wording, so a first value of 300 with run gives "300 lm a
            // metre".
            string lum = string.IsNullOrEmpty(LightCardLaw.First(lumen)) ? "" : LightCardLaw.First(lumen) + (run ? " lm a metre" : " lm");
            // Invariant culture keeps a dot as the decimal mark, and "0.#" gives "36°" for 36 and
            // "12.5°" for 12.5.
            string beamW = beamDeg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "°";
            // Bollard, WallWasher and StepLight halve this again, so each of their cones is half
            // as wide as the beam.
            double half = beamDeg / 2;

            switch (scene)
            {
                case LightCardLaw.Scene.Uplight: {
                    Ground(sv, w, gy, soil);
                    double cx = w * 0.36;
                    // The trunk's centre is cx + 48, and so is the crown's (cx - 17 + 65), so the
                    // crown sits centred over the trunk and overlaps its top by 10.
                    Rect(sv, cx + 44, gy - 96, 8, 96, new SolidColorBrush(Color.FromRgb(107, 85, 64)));
                    // the tree's crown
                    var e = new System.Windows.Shapes.Ellipse { Width = 130, Height = 74, Fill = new SolidColorBrush(Color.FromArgb(112, 78, 110, 68)) };
                    System.Windows.Controls.Canvas.SetLeft(e, cx - 17); System.Windows.Controls.Canvas.SetTop(e, gy - 160);
                    sv.Children.Add(e);
                    // Added after the crown so the beam paints over the leaves; -82 tilts it
                    // slightly toward the tree.
                    Cone(sv, cx, gy - 2, -82, half, h * 0.82, light);   // upward
                    Rect(sv, cx - 8, gy - 3, 16, 5, pole);
                    Word(sv, beamW, cx + 8, gy - 70, o);
                    Word(sv, "the tree", cx + 58, gy - 40, o);
                    Word(sv, LightCardLaw.SceneMount(scene), 6, gy + 6, o);
                    Word(sv, lum, w - 70, 8, o);
                    break;
                }
                case LightCardLaw.Scene.Bollard: {
                    Ground(sv, w, gy, soil);
                    double cx = w / 2;
                    // The apex is 8 below the post top at gy - 60, and the cones at 155 and 25
                    // mirror each other about the vertical.
                    Cone(sv, cx, gy - 52, 155, half / 2, w * 0.45, light);    // downward to the left
                    Cone(sv, cx, gy - 52, 25, half / 2, w * 0.45, light);     // and to the right
                    Rect(sv, cx - 6, gy - 60, 12, 60, pole);
                    Word(sv, "0.900", cx + 10, gy - 40, o);
                    Word(sv, "70°", 10, gy - 30, o);
                    Word(sv, "70°", w - 34, gy - 30, o);
                    Word(sv, LightCardLaw.SceneMount(scene), 6, gy + 6, o);
                    Word(sv, lum, w - 70, 8, o);
                    break;
                }
                case LightCardLaw.Scene.WallWasher: {
                    Ground(sv, w, gy, soil);
                    double wall = w * 0.62;
                    // Drawn before the cone so the wash lies over the wall face.
                    Rect(sv, wall, 0, w - wall, gy, soil);                     // the wall
                    // -70 points up and a little toward the wall, from 18 left of its foot.
                    Cone(sv, wall - 18, gy - 6, -70, half / 2, h * 0.9, light);
                    Rect(sv, wall - 26, gy - 8, 18, 8, pole);
                    Word(sv, beamW, wall - 60, gy - 90, o);
                    Word(sv, "0.300", wall - 60, gy + 6, o);
                    Word(sv, LightCardLaw.SceneMount(scene), wall + 6, 8, o);
                    Word(sv, lum, 6, 8, o);
                    break;
                }
                case LightCardLaw.Scene.StepLight: {
                    // The steps split at 35% and 65% of the width into levels at gy, gy - 34 and
                    // gy - 68, closed down to the bottom edge.
                    var tier = new Polygon { Fill = soil, Points = new PointCollection {
                        new Point(0, gy), new Point(w * 0.35, gy), new Point(w * 0.35, gy - 34),
                        new Point(w * 0.65, gy - 34), new Point(w * 0.65, gy - 68), new Point(w, gy - 68), new Point(w, h), new Point(0, h) } };
                    sv.Children.Add(tier);
                    // hy is gy - 60: 26 above the middle tread and 8 below the top tread's level.
                    double cx = w * 0.5, hy = gy - 34 - 26;                   // set back under the tread
                    // The length is a fixed 40, whatever the canvas size.
                    Cone(sv, cx, hy, 90, half / 2, 40, light);
                    Rect(sv, cx - 8, hy - 4, 16, 6, pole);
                    Word(sv, beamW, cx + 12, hy - 2, o);
                    Word(sv, "0.250", cx - 46, hy - 2, o);
                    Word(sv, LightCardLaw.SceneMount(scene), w * 0.36, gy - 30, o);
                    Word(sv, lum, 6, 8, o);
                    break;
                }
                case LightCardLaw.Scene.Underwater: {
                    // There is no ground strip here; the water covers the lower 62% of the canvas.
                    var wat = new System.Windows.Shapes.Rectangle { Width = w, Height = h * 0.62,
                        Fill = new SolidColorBrush(Color.FromArgb(85, 46, 110, 154)) };
                    System.Windows.Controls.Canvas.SetTop(wat, h * 0.38);
                    sv.Children.Add(wat);
                    Rect(sv, 0, h * 0.38, 18, h * 0.62, soil);                 // the basin
                    // The apex sits on the basin's inner edge, 78% of the way down, aimed up and
                    // to the right.
                    Cone(sv, 18, h * 0.78, -25, half, w * 0.8, light);          // shines upward into the water
                    Rect(sv, 14, h * 0.78 - 6, 8, 12, pole);
                    Word(sv, beamW, 60, h * 0.6, o);
                    Word(sv, "water", w - 50, h * 0.42, o);
                    Word(sv, "0.900", 24, h * 0.86, o);
                    Word(sv, LightCardLaw.SceneMount(scene), 24, h * 0.4, o);
                    Word(sv, lum, w - 70, 8, o);
                    break;
                }
                case LightCardLaw.Scene.Pole: {
                    Ground(sv, w, gy, soil);
                    double cx = w / 2, top = 18;
                    // The cone is 25% longer than the post, so its faint tail runs past the ground
                    // line and is clipped.
                    Cone(sv, cx, top + 6, 90, half, (gy - top) * 1.25, light);
                    Rect(sv, cx - 2, top, 4, gy - top, pole);
                    Rect(sv, cx - 14, top, 28, 6, pole);
                    Word(sv, "4.000", cx + 6, gy - 60, o);
                    Word(sv, beamW, cx + 18, top + 10, o);
                    Word(sv, LightCardLaw.SceneMount(scene), 6, gy + 6, o);
                    Word(sv, lum, w - 70, gy + 6, o);
                    break;
                }
                case LightCardLaw.Scene.Linear: {
                    Ground(sv, w, gy, soil);
                    // The stone block spans 8% to 55% of the width and rises 48% of the height
                    // above ground.
                    double sx = w * 0.08, ex = w * 0.55, sy = gy - h * 0.48;
                    Rect(sv, sx, sy + 10, ex - sx, gy - sy - 10, soil);        // the run of stone
                    // The rail reaches from sx - 4 to ex + 18, overhanging the block on both
                    // sides.
                    Rect(sv, sx - 4, sy, ex - sx + 22, 10, pole);              // the rail, high
                    double lx = ex + 2, ly = sy + 13;
                    Cone(sv, lx, ly, 90, half, h * 0.62, light);
                    // This fitting is filled with the light colour itself, not the pole brush.
                    Rect(sv, lx - 8, ly - 3, 16, 5, new SolidColorBrush(light));
                    Word(sv, beamW, lx - 8, ly + 26, o);
                    Word(sv, "a step", sx + 6, sy + 18, o);                    // along the top of a step
                    Word(sv, string.IsNullOrEmpty(lum) ? "" : LightCardLaw.First(lumen) + " lm", w - 64, gy - 34, o);
                    Word(sv, string.IsNullOrEmpty(lum) ? "" : "a metre", w - 64, gy - 22, o);
                    break;
                }
                // Any other scene value also lands here.
                default: { // Spotlight and Floodlight share the wash across the face
                    Ground(sv, w, gy, soil);
                    double cx = w * 0.18, wall = w * 0.78;
                    Rect(sv, wall, 0, w - wall, gy, soil);
                    // -38 aims up and right from 18% across toward the facade, which starts at
                    // 78%.
                    Cone(sv, cx, gy - 10, -38, half, w * 0.8, light);
                    Rect(sv, cx - 6, gy - 14, 14, 8, pole);                    // the fitting
                    Rect(sv, cx - 1, gy - 6, 2, 6, pole);                      // its stem in the ground
                    Word(sv, beamW, cx + 30, gy - 40, o);
                    Word(sv, "the facade", wall + 2, 8, o);
                    Word(sv, "3.300", wall - 40, 30, o);
                    Word(sv, LightCardLaw.SceneMount(scene), 6, gy + 6, o);
                    Word(sv, lum, 6, 8, o);
                    break;
                }
            }

            // the light colour as its own small mark
            Word(sv, "light colour " + (LightCardLaw.First(cct).Length == 0 ? "3000" : LightCardLaw.First(cct)) + " K",
                 w - 118, h - 16, o);
            // The colour label is added after every scene's shapes, so it paints over them; an
            // empty cct shows 3000.
            return sv;
        }

        /// <summary>The fitting type as an editable box as well as a list. Picking
        /// from the list or typing both set the value, and a word that is not in
        /// the list is kept as typed.</summary>
        internal static ComboBox TypePick(FrameworkElement o, string value, Action<string> set)
        {
            var box = new ComboBox { IsEditable = true, Height = 22, Width = 240,
                HorizontalAlignment = HorizontalAlignment.Left, FontSize = 11.5 };
            // One entry per Scene value, in the order of their numeric values.
            foreach (LightCardLaw.Scene s in System.Enum.GetValues(typeof(LightCardLaw.Scene))) box.Items.Add(LightCardLaw.SceneWord(s));
            // Handlers are attached only after this, so setting the start value never calls set;
            // null shows an empty box.
            box.Text = value ?? "";
            // Text is trimmed before it is reported, so "  wall " reaches set as "wall"; with a
            // null set every commit does nothing.
            Action keep = () => { if (set != null) set((box.Text ?? "").Trim()); };
            // A pick copies the item into Text and commits at once; a cleared selection commits
            // nothing.
            box.SelectionChanged += (s2, e2) => { if (box.SelectedItem != null) { box.Text = box.SelectedItem as string; keep(); } };
            // Typed text reaches set only when focus leaves, so a pick followed by leaving reports
            // the same value twice.
            box.LostKeyboardFocus += (s2, e2) => keep();
            return box;
        }

        private static void Cone(Canvas c, double ax, double ay, double dirDeg, double halfDeg, double len, Color light)
        {
            // The half opening is kept within 1 to 89 so the triangle never folds into a line; a
            // 0° beam is drawn 2° wide and a 200° beam 178° wide.
            halfDeg = Math.Max(1, Math.Min(89, halfDeg));
            double a1 = (dirDeg - halfDeg) * Math.PI / 180, a2 = (dirDeg + halfDeg) * Math.PI / 180;
            // The gradient is centred on the apex with radius len, so the light fades with
            // distance: alpha 230 at the apex, 71 at 55% of len, 0 at the far corners.
            var g = new RadialGradientBrush { MappingMode = BrushMappingMode.Absolute,
                Center = new Point(ax, ay), GradientOrigin = new Point(ax, ay), RadiusX = len, RadiusY = len };
            g.GradientStops.Add(new GradientStop(Color.FromArgb(230, light.R, light.G, light.B), 0));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(71, light.R, light.G, light.B), 0.55));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0, light.R, light.G, light.B), 1));
            // The far edge is straight, so its middle lies len times cos(half) from the apex; at
            // half 30 that is 87% of len, where the light is nearly gone.
            c.Children.Add(new Polygon
            {
                Fill = g,
                Points = new PointCollection {
                    new Point(ax, ay),
                    new Point(ax + len * Math.Cos(a1), ay + len * Math.Sin(a1)),
                    new Point(ax + len * Math.Cos(a2), ay + len * Math.Sin(a2)) }
            });
        }

        private static void Ground(Canvas c, double w, double gy, Brush b)
        {
            // No left is set, so the strip starts at x 0; it is 40 deep and runs 14 past the
            // bottom when gy is h - 26.
            var r = new System.Windows.Shapes.Rectangle { Width = w, Height = 40, Fill = b };
            System.Windows.Controls.Canvas.SetTop(r, gy);
            c.Children.Add(r);
        }

        private static void Rect(Canvas c, double x, double y, double w, double h, Brush b)
        {
            // WPF refuses negative sizes, so they become 0; the Linear stone block, h * 0.48 - 10
            // high, hits this when h is under about 21.
            var r = new System.Windows.Shapes.Rectangle { Width = Math.Max(0, w), Height = Math.Max(0, h), Fill = b };
            System.Windows.Controls.Canvas.SetLeft(r, x); System.Windows.Controls.Canvas.SetTop(r, y);
            c.Children.Add(r);
        }

        private static void Word(Canvas c, string text, double x, double y, FrameworkElement o)
        {
            if (string.IsNullOrEmpty(text)) return;                             // nothing to write
            // FontWeight is set after this call returns, so Normal is the weight the label keeps.
            var tb = Hn.Number(new TextBlock { Text = text, FontSize = 9.5, Foreground = Hn.Br(o, "HnInk2") });
            tb.FontWeight = FontWeights.Normal;
            System.Windows.Controls.Canvas.SetLeft(tb, x); System.Windows.Controls.Canvas.SetTop(tb, y);
            c.Children.Add(tb);
        }
    }
}
