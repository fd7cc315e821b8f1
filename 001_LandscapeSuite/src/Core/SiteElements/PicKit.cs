/*
 * Builds lists of vector shapes for drawing landscape elements. Small factories make single
 * shapes, the dimension and arrow helpers combine a few, and the material builders fill a box with
 * many shapes to suggest brick, stone, gabion, concrete, steel, timber, tiles, soil or gravel.
 * Each builder takes a seed and makes every random choice from its own Rng, so the same arguments
 * give the same shapes in the same order. Most builders lay a ground rectangle first and add
 * detail over it, relying on list order for stacking. Clip stamps one box onto shapes that have no
 * clip, and Body uses it to confine a material before adding an unclipped outline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The vector picture of a landscape element.
    /// 
    /// A picture is a list of shapes — rect, line, path, ellipse, text. The material builders below
    /// (courses, rubble, gabion, concrete, corten, timber, tiles, soil, gravel) fill a box with such
    /// shapes from a seeded generator, so the same seed always draws the same picture.
    /// </summary>
    public sealed class PicKit
    {
        /// <summary>
        /// Every hex parse and number format here uses this, so the output does not depend on the
        /// machine's culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Palettes that Rng.Pick chooses from per unit; each must be non-empty.
        /// </summary>
        public static readonly string[] BrickC = new[] { "#a35a3b", "#9a5235", "#ac6444", "#94502f", "#a85e3e" };
        public static readonly string[] BlockC = new[] { "#9b9d9c", "#a3a5a3", "#929493", "#a9aaa8" };
        public static readonly string[] StoneC = new[] { "#8f8676", "#9b917f", "#80786b", "#a59c89", "#877e6f" };
        public static readonly string[] GabC = new[] { "#7c7870", "#8a857b", "#6e6a63", "#96918a", "#75716a" };
        public static readonly string[] EngC = new[] { "#3e4652", "#454d59", "#384049", "#4a5260" };
        public static readonly Dictionary<string, string> MatColour = new Dictionary<string, string>
        {
            { "brick", "#a35a3b" },
            { "block", "#9b9d9c" },
            { "stone", "#8f8676" },
            { "gabion", "#7c7870" },
            { "concrete", "#7f8388" },
            { "corten", "#8f4a26" },
            { "timber", "#8c6a43" },
        };
        public static readonly string[] TimbC = new[] { "#8c6a43", "#94714a", "#83623d", "#9a7750" };
        public const string Lit = "#8FC1FF", LitT = "#CFE0F4", Ink = "#8D97A3", Txt = "#9AA3AD", Dim = "#6f7883";

        /// <summary>Rectangle shape. Negative size clamps to zero.</summary>
        public static PicShape R(double x, double y, double w, double h, string fill, string st = null, double sw = 1)
            => new PicShape { Kind = PicKind.Rect, X = x, Y = y, W = Math.Max(0, w), H = Math.Max(0, h), Fill = fill, Stroke = st, Sw = sw };

        /// <summary>Straight two-point line shape.</summary>
        public static PicShape Ln(double x1, double y1, double x2, double y2, string st, double sw = 1)
            => new PicShape { Kind = PicKind.Line, X = x1, Y = y1, X2 = x2, Y2 = y2, Stroke = st, Sw = sw };

        /// <summary>Polygon shape from vertex pairs. Closed by default.</summary>
        public static PicShape Poly(IEnumerable<double[]> pts, string fill, string st = null, double sw = 1, bool closed = true)
            => new PicShape { Kind = PicKind.Path, Pts = pts.ToList(), Fill = fill, Stroke = st, Sw = sw, Closed = closed };

        /// <summary>Ellipse shape.</summary>
        public static PicShape El(double x, double y, double rx, double ry, string fill, string st = null, double sw = 1)
            => new PicShape { Kind = PicKind.Ellipse, X = x, Y = y, W = rx, H = ry, Fill = fill, Stroke = st, Sw = sw };

        /// <summary>Text shape.</summary>
        public static PicShape Tx(double x, double y, string t, string cls, string anchor = "start")
            => new PicShape { Kind = PicKind.Text, X = x, Y = y, Text = t ?? "", Cls = cls ?? "lb", Anchor = anchor ?? "start" };

        /// <summary>Outline drawn just outside a box.</summary>
        public static PicShape OL(double x, double y, double w, double h)
        {
            // The box grows by 1.5 on each side, so a box 10 wide gives an outline 13 wide
            // starting 1.5 to the left. It is drawn with a stroke of 2 and marked as an outline.
            PicShape o = R(x - 1.5, y - 1.5, w + 3, h + 3, null, Lit, 2);
            o.Ol = true;
            return o;
        }

        /// <summary>Dashed outline of a box.</summary>
        public static PicShape Ghost(double x, double y, double w, double h)
        {
            PicShape o = R(x, y, w, h, null, Lit, 1.4);
            o.Ol = true;
            // The dash pattern is three on, two off; GhostLine uses the same pattern.
            o.Dash = new[] { 3.0, 2.0 };
            return o;
        }

        /// <summary>Dashed outline line.</summary>
        public static PicShape GhostLine(double x1, double y1, double x2, double y2)
        {
            PicShape o = Ln(x1, y1, x2, y2, Lit, 1.6);
            o.Ol = true;
            o.Dash = new[] { 3.0, 2.0 };
            return o;
        }

        private static PicShape Dm(PicShape s)
        {
            // Marks a shape as dimension work. DimV and DimH mark only their lines this way and
            // leave their labels unmarked.
            s.Dm = true;
            return s;
        }

        /// <summary>Vertical dimension with end ticks and a label to the left or right ("r").</summary>
        public static List<PicShape> DimV(double x, double y1, double y2, string label, string side = "l")
            => new List<PicShape>
            {
                Dm(Ln(x, y1, x, y2, Dim)),
                Dm(Ln(x - 4, y1, x + 4, y1, Dim)),
                Dm(Ln(x - 4, y2, x + 4, y2, Dim)),
                Tx(side == "r" ? x + 6 : x - 6, (y1 + y2) / 2 + 4, label, "dt", side == "r" ? "start" : "end"),
            };

        /// <summary>Horizontal dimension with end ticks and a label above or below.</summary>
        public static List<PicShape> DimH(double y, double x1, double x2, string label, bool up = true)
            => new List<PicShape>
            {
                Dm(Ln(x1, y, x2, y, Dim)),
                Dm(Ln(x1, y - 4, x1, y + 4, Dim)),
                Dm(Ln(x2, y - 4, x2, y + 4, Dim)),
                Tx((x1 + x2) / 2, up ? y - 5 : y + 13, label, "dt", "middle"),
            };

        /// <summary>Lighten (k &gt; 0) or darken (k &lt; 0) a #rrggbb colour.</summary>
        public static string Shade(string hex, double k)
        {
            // Only the first six hex digits are read. A leading '#' is optional, any digits after
            // the sixth are dropped and not carried into the result, and fewer than six digits
            // throws.
            int rgb = int.Parse(hex.TrimStart('#').Substring(0, 6), NumberStyles.HexNumber, Inv);
            // Each channel is scaled by 1 + k, rounded, and clamped to 0..255. With k = 0.25 a
            // channel of 128 becomes 160; with k = -0.06 it becomes 120.
            Func<int, int> channel = v => Math.Max(0, Math.Min(255, (int)Math.Round(v * (1 + k), MidpointRounding.AwayFromZero)));
            // The shift binds tighter than &, so rgb >> 8 & 255 reads the middle byte.
            return "#" + channel(rgb >> 16).ToString("x2", Inv) + channel(rgb >> 8 & 255).ToString("x2", Inv) + channel(rgb & 255).ToString("x2", Inv);
        }

        /// <summary>Clip every shape that has no clip of its own to the box.</summary>
        private static List<PicShape> Clip(double x, double y, double w, double h, List<PicShape> inner)
        {
            // A single array instance is shared by every shape clipped in this call. Negative
            // sizes clamp to zero, as in R.
            double[] box = new[] { x, y, Math.Max(0, w), Math.Max(0, h) };
            foreach (PicShape s in inner)
                if (s.Clip == null) s.Clip = box;
            return inner;
        }

        /// <summary>Weathering steel: a rust base with light and dark spots.</summary>
        public static List<PicShape> Corten(double x, double y, double w, double h, double K, long seed)
        {
            Rng rng = new Rng(seed);
            List<PicShape> o = new List<PicShape> { R(x, y, w, h, "#8f4a26") };
            // The spot count scales with area and has no upper cap: an 80 × 50 box gives 100
            // spots.
            int count = (int)Math.Round(w * h / 40, MidpointRounding.AwayFromZero);
            for (int i = 0; i < count; i++)
            {
                double cx = x + rng.Next() * w;
                double cy = y + rng.Next() * h;
                double r = 1 + rng.Next() * 4;
                // Each spot takes draws in a fixed order: x, y, radius, colour, then opacity.
                // Reordering them changes every later spot for the same seed.
                PicShape spot = El(cx, cy, r, r, rng.Next() < 0.5 ? "#b1622f" : "#5f2b12");
                spot.Opacity = 0.25 + rng.Next() * 0.35;
                o.Add(spot);
            }
            return o;
        }

        /// <summary>Timber boards, stacked from the top; cut shows growth rings, else grain lines.</summary>
        public static List<PicShape> Timber(double x, double y, double w, double h, double K, long seed, bool cut)
        {
            Rng rng = new Rng(seed);
            // Board depth and gap are fractions of K with floors of 2 and 1, so the loop still
            // steps forward and ends at tiny scales.
            double board = Math.Max(2, 0.145 * K);
            double gap = Math.Max(1, 0.006 * K);
            // The dark ground shows through the gaps between boards.
            List<PicShape> o = new List<PicShape> { R(x, y, w, h, "#3a2c1d") };
            double top = y + h;
            // Boards run from y + h towards y until one lies fully past y, so the last board may
            // overhang the box; Body's clip trims it.
            while (top > y - board)
            {
                o.Add(R(x, top - board, w, board, rng.Pick(TimbC)));
                if (cut)
                {
                    double cx = x + w / 2;
                    double cy = top - board / 2;
                    // Draws three concentric ellipses per board, each a larger multiple of the
                    // base radii, with a small sideways jitter.
                    for (int i = 1; i < 4; i++)
                        o.Add(El(cx + (rng.Next() - 0.5) * 3, cy + board * 0.3, w * 0.14 * i, board * 0.16 * i, null, "#6a4f31", 0.7));
                }
                else
                {
                    // Draws three grain lines at quarter depths of the board, each an open
                    // four-point polyline with a slight wave.
                    for (int j = 0; j < 3; j++)
                    {
                        double gy = top - board * (0.25 + 0.25 * j) + (rng.Next() - 0.5) * 2;
                        o.Add(Poly(new[] { new[] { x, gy }, new[] { x + w * 0.3, gy - 1 }, new[] { x + w * 0.6, gy + 1 }, new[] { x + w, gy } }, null, "#6a4f31", 0.7, false));
                    }
                }
                top -= board + gap;
            }
            return o;
        }

        /// <summary>Paving units in section with a bedding strip below.</summary>
        public static List<PicShape> Paving(double x, double y, double w, double h, double K, long seed)
        {
            Rng rng = new Rng(seed);
            // Units are 0.3 of K apart, at least 4, with a joint of 1 split evenly between
            // neighbours.
            double pitch = Math.Max(4, 0.3 * K);
            double joint = 1;
            List<PicShape> o = new List<PicShape>();
            double px = x;
            while (px < x + w)
            {
                // Each unit's tone varies by up to ±6% through Shade.
                o.Add(R(px + joint / 2, y, pitch - joint, h, Shade("#a9a49a", (rng.Next() - 0.5) * 0.12)));
                px += pitch;
            }
            // The units are clipped before the bed is added. The bed lies beyond y + h, 0.03 of K
            // deep, so it gets its own clip box instead.
            Clip(x, y, w, h, o);
            PicShape bed = R(x, y + h, w, 0.03 * K, "#6d6a62");
            bed.Clip = new[] { x, y + h, Math.Max(0, w), 0.03 * K };
            o.Add(bed);
            return o;
        }

        /// <summary>Line with a filled arrowhead at the end point.</summary>
        public static List<PicShape> Arrow(double x1, double y1, double x2, double y2, string col)
        {
            // The head is two points set back 5 units from the tip at 0.45 radians either side of
            // the line direction, forming a filled triangle. A zero-length line gives angle 0, so
            // the head points along +x.
            double ang = Math.Atan2(y2 - y1, x2 - x1);
            double head = 5;
            List<PicShape> o = new List<PicShape>();
            o.Add(Ln(x1, y1, x2, y2, col, 1.2));
            o.Add(Poly(new[]
            {
                new[] { x2, y2 },
                new[] { x2 - head * Math.Cos(ang - 0.45), y2 - head * Math.Sin(ang - 0.45) },
                new[] { x2 - head * Math.Cos(ang + 0.45), y2 - head * Math.Sin(ang + 0.45) },
            }, col));
            return o;
        }

        /// <summary>Soft light glow: a faint halo and a brighter core.</summary>
        public static List<PicShape> Glow(double x, double y, double rx, double ry)
        {
            PicShape halo = El(x, y, rx, ry, "#ffd77a");
            halo.Opacity = 0.28;
            PicShape core = El(x, y, rx * 0.45, ry * 0.45, "#ffe9a8");
            core.Opacity = 0.6;
            // The halo comes first so that the smaller, more opaque core is drawn over it.
            return new List<PicShape> { halo, core };
        }

        /// <summary>Coursed masonry: courses of height ch and units of length ul, half-bond; cut shows the
        /// section through the wall.</summary>
        public static List<PicShape> Courses(double x, double y, double w, double h, double K, double ch, double ul, string mort, string[] cols, long seed, bool cut)
        {
            Rng rng = new Rng(seed);
            // The joint is 1% of K with a floor of 1. Each unit is inset by half a joint on every
            // side, so neighbours leave one full joint of mortar ground between them.
            double joint = Math.Max(1, 0.01 * K);
            List<PicShape> o = new List<PicShape> { R(x, y, w, h, mort) };
            int row = 0;
            double top = y + h;
            // Courses run from y + h towards y until one passes y entirely, so the last course may
            // be partial and relies on clipping.
            while (top > y - ch)
            {
                if (cut)
                {
                    // In section, even courses show one full-width unit and odd courses show two
                    // half-width units.
                    if (row % 2 == 0)
                    {
                        o.Add(R(x + joint / 2, top - ch + joint / 2, w - joint, ch - joint, rng.Pick(cols)));
                    }
                    else
                    {
                        o.Add(R(x + joint / 2, top - ch + joint / 2, w / 2 - joint, ch - joint, rng.Pick(cols)));
                        o.Add(R(x + w / 2 + joint / 2, top - ch + joint / 2, w / 2 - joint, ch - joint, rng.Pick(cols)));
                    }
                }
                else
                {
                    // Precedence makes this (row % 2) * ul / 2, so odd courses start half a unit
                    // before x. With ul = 45 they start at x - 22.5, which gives half bond.
                    double offset = row % 2 * ul / 2;
                    for (double ux = x - offset; ux < x + w; ux += ul)
                        o.Add(R(ux + joint / 2, top - ch + joint / 2, ul - joint, ch - joint, rng.Pick(cols)));
                }
                top -= ch;
                row++;
            }
            return o;
        }

        /// <summary>Random rubble stone in rough rows on a mortar ground.</summary>
        public static List<PicShape> Rubble(double x, double y, double w, double h, double K, long seed, string[] cols, string mort)
        {
            Rng rng = new Rng(seed);
            double joint = Math.Max(1.2, 0.012 * K);
            double top = y + h;
            List<PicShape> o = new List<PicShape> { R(x, y, w, h, mort) };
            int guard = 0;
            int steps = 0;
            // guard counts row iterations and steps counts unit iterations. They cap the work at
            // 400 rows and 4000 steps in total, whatever K is, including K = 0.
            while (top > y - 2 && guard++ < 400)
            {
                // Row height is 7–16% of K. The row start is pulled up to 10% of K before x, so
                // stones reach the edge at x.
                double rowH = (0.07 + rng.Next() * 0.09) * K;
                double sx = x - rng.Next() * 0.1 * K;
                while (sx < x + w && steps++ < 4000)
                {
                    double stoneW = (0.11 + rng.Next() * 0.22) * K;
                    double half = joint / 2;
                    // Jitter is relative to the row height, so taller rows get rougher edges. Each
                    // call uses one draw.
                    Func<double> jitter = () => (rng.Next() - 0.5) * 0.22 * rowH;
                    List<double[]> pts = new List<double[]>();
                    // Eight points walk round the stone: three along one edge, a bulge at
                    // mid-height on the far side, three along the opposite edge, and a bulge at
                    // mid-height on the near side. Each point is inset by half a joint.
                    pts.Add(new[] { sx + half, top - half + jitter() * 0.3 });
                    pts.Add(new[] { sx + stoneW * 0.5, top - half + jitter() * 0.4 });
                    pts.Add(new[] { sx + stoneW - half, top - half + jitter() * 0.3 });
                    double right = jitter() * 0.4;
                    pts.Add(new[] { sx + stoneW - half + right, top - rowH / 2 });
                    pts.Add(new[] { sx + stoneW - half, top - rowH + half + jitter() * 0.3 });
                    pts.Add(new[] { sx + stoneW * 0.45, top - rowH + half + jitter() * 0.4 });
                    pts.Add(new[] { sx + half, top - rowH + half + jitter() * 0.3 });
                    double left = jitter() * 0.4;
                    pts.Add(new[] { sx + half + left, top - rowH / 2 });
                    o.Add(Poly(pts, rng.Pick(cols), "#00000033", 0.6));
                    // Stones abut exactly, so the visible joint comes only from the half-joint
                    // insets.
                    sx += stoneW;
                }
                top -= rowH;
            }
            return o;
        }

        /// <summary>Gabion basket: packed stones behind a wire mesh and a frame.</summary>
        public static List<PicShape> Gabion(double x, double y, double w, double h, double K, long seed)
        {
            Rng rng = new Rng(seed);
            // Stone size is 7.5% of K. Rows step by 0.78 of a stone, so ellipses overlap between
            // rows and the dark ground shows only in the gaps.
            double stone = 0.075 * K;
            List<PicShape> o = new List<PicShape> { R(x, y, w, h, "#2b2d2f") };
            for (double sy = y + h - stone * 0.45; sy > y - stone; sy -= stone * 0.78)
            {
                double sx = x + rng.Next() * stone * 0.5;
                // Each row runs one stone past the far edge so that edge is covered.
                while (sx < x + w + stone)
                {
                    double rx = stone * (0.36 + rng.Next() * 0.2);
                    double ry = stone * (0.26 + rng.Next() * 0.14);
                    o.Add(El(sx, sy, rx, ry, rng.Pick(GabC), "#00000055", 0.6));
                    sx += stone * (0.75 + rng.Next() * 0.35);
                }
            }
            // Mesh lines are spaced every 10% of K in both directions. The 0.1 tolerance keeps the
            // line at the far edge despite rounding in the repeated additions.
            double mesh = 0.1 * K;
            double mx = x;
            while (mx <= x + w + 0.1)
            {
                o.Add(Ln(mx, y, mx, y + h, "#cfd4d8", 0.9));
                mx += mesh;
            }
            double my = y + h;
            while (my >= y - 0.1)
            {
                o.Add(Ln(x, my, x + w, my, "#cfd4d8", 0.9));
                my -= mesh;
            }
            // The frame stroke goes last so it sits over the stones and the mesh.
            o.Add(R(x, y, w, h, null, "#e3e7ea", 1.6));
            return o;
        }

        /// <summary>Concrete: a base colour with aggregate speckle and small triangles.</summary>
        public static List<PicShape> Concrete(double x, double y, double w, double h, double K, long seed, string bas = null)
        {
            Rng rng = new Rng(seed);
            // The speckle count is area / 26, capped at 900; a 100 × 52 box gives 200 specks.
            int count = (int)Math.Min(900, Math.Round(w * h / 26, MidpointRounding.AwayFromZero));
            List<PicShape> o = new List<PicShape> { R(x, y, w, h, bas ?? "#7f8388") };
            for (int i = 0; i < count; i++)
            {
                double cx = x + rng.Next() * w;
                double cy = y + rng.Next() * h;
                double r = 0.5 + rng.Next() * 1.3;
                o.Add(El(cx, cy, r, r, rng.Next() < 0.5 ? "#a6aaae" : "#606468"));
            }
            // Comparing against count / 9 as a double rounds up: 200 specks give 23 triangles, and
            // 0 specks give none.
            for (int i = 0; i < count / 9d; i++)
            {
                double px = x + rng.Next() * w;
                double py = y + rng.Next() * h;
                double s = 1.5 + rng.Next() * 2.2;
                o.Add(Poly(new[] { new[] { px, py }, new[] { px + s, py + s * 1.4 }, new[] { px - s, py + s * 1.4 } }, null, "#5d6165", 0.7));
            }
            return o;
        }

        /// <summary>Tiles of tw x th metres in a colour varied per tile, with a light speckle.</summary>
        public static List<PicShape> Tiles(double x, double y, double w, double h, double K, double tw, double th, string col, long seed, bool cut)
        {
            Rng rng = new Rng(seed);
            double joint = Math.Max(0.8, 0.005 * K);
            // Tile sizes in metres become drawing units through K. A floor of 2 keeps a tiny K
            // from stalling the loops.
            double rowH = Math.Max(2, th * K);
            double tileW = Math.Max(2, tw * K);
            List<PicShape> o = new List<PicShape> { R(x, y, w, h, "#4a4a48") };
            for (double top = y + h; top > y - rowH; top -= rowH)
            {
                if (cut)
                {
                    // A cut shows each course as one continuous strip rather than as separate
                    // tiles.
                    o.Add(R(x, top - rowH + joint / 2, w, rowH - joint, Shade(col, (rng.Next() - 0.5) * 0.12)));
                }
                else
                {
                    double tx = x;
                    while (tx < x + w)
                    {
                        o.Add(R(tx + joint / 2, top - rowH + joint / 2, tileW - joint, rowH - joint, Shade(col, (rng.Next() - 0.5) * 0.12)));
                        tx += tileW;
                    }
                }
            }
            // The speckle pass comes after all tiles, so its draws follow the tile-shading draws
            // in the seeded sequence.
            int count = (int)Math.Round(w * h / 22, MidpointRounding.AwayFromZero);
            for (int i = 0; i < count; i++)
            {
                double cx = x + rng.Next() * w;
                double cy = y + rng.Next() * h;
                double r = 0.5 + rng.Next() * 0.6;
                o.Add(El(cx, cy, r, r, rng.Next() < 0.5 ? "#ffffff30" : "#00000035"));
            }
            return o;
        }

        /// <summary>The body of a wall in a material, clipped to its box and outlined.</summary>
        public static List<PicShape> Body(string mat, double x, double y, double w, double h, double K, long seed, bool cut)
        {
            List<PicShape> fill;
            // Unknown or null materials fall through to concrete with its default base colour.
            switch (mat)
            {
                case "brick":
                    // Brick courses are 0.075 of K high with units 0.225 of K long; block uses
                    // 0.225 and 0.45.
                    fill = Courses(x, y, w, h, K, 0.075 * K, 0.225 * K, "#7a7166", BrickC, seed, cut);
                    break;
                case "block":
                    fill = Courses(x, y, w, h, K, 0.225 * K, 0.45 * K, "#6b6d6c", BlockC, seed, cut);
                    break;
                case "stone":
                    fill = Rubble(x, y, w, h, K, seed, StoneC, "#5c574f");
                    break;
                case "gabion":
                    fill = Gabion(x, y, w, h, K, seed);
                    break;
                case "corten":
                    fill = Corten(x, y, w, h, K, seed);
                    break;
                case "timber":
                    fill = Timber(x, y, w, h, K, seed, cut);
                    break;
                default:
                    fill = Concrete(x, y, w, h, K, seed);
                    break;
            }
            // Clip runs before the outline is added, so the outline stays unclipped and draws
            // whole over the fill.
            List<PicShape> o = Clip(x, y, w, h, fill);
            o.Add(R(x, y, w, h, null, "#d8dde2"));
            return o;
        }

        /// <summary>Soil: dark ground with light and dark crumbs.</summary>
        public static List<PicShape> Soil(double x, double y, double w, double h, long seed)
        {
            Rng rng = new Rng(seed);
            List<PicShape> o = new List<PicShape> { R(x, y, w, h, "#4e3c2a") };
            // There is one crumb per 30 square units, and the double comparison rounds the count
            // up.
            for (int i = 0; i < w * h / 30d; i++)
            {
                double cx = x + rng.Next() * w;
                double cy = y + rng.Next() * h;
                double r = 0.6 + rng.Next();
                o.Add(El(cx, cy, r, r, rng.Next() < 0.5 ? "#6f583f" : "#3c2d1f"));
            }
            return Clip(x, y, w, h, o);
        }

        /// <summary>Earth hatch: diagonal lines across the box.</summary>
        public static List<PicShape> Earth(double x, double y, double w, double h)
        {
            List<PicShape> o = new List<PicShape>();
            // The lines run at 45°, so a horizontal step of 9√2 places them 9 apart measured
            // square to the lines. Starting at x - h lets lines that enter through the side still
            // cross the box.
            double step = 9 * Math.Sqrt(2);
            double lx = x - h;
            while (lx < x + w)
            {
                o.Add(Ln(lx, y + h, lx + h, y, "#5d5a52"));
                lx += step;
            }
            return Clip(x, y, w, h, o);
        }

        /// <summary>Gravel: rows of small pebbles on a dark ground.</summary>
        public static List<PicShape> Gravel(double x, double y, double w, double h, long seed)
        {
            Rng rng = new Rng(seed);
            List<PicShape> o = new List<PicShape> { R(x, y, w, h, "#3b3b38") };
            // Rows are 4.5 apart starting 3 in from y. Each row gets a random start offset of up
            // to 3, and pebbles are spaced 5–7 apart.
            for (double gy = y + 3; gy < y + h; gy += 4.5)
            {
                double gx = x + rng.Next() * 3;
                while (gx < x + w)
                {
                    double r = 1.6 + rng.Next() * 1.2;
                    o.Add(El(gx, gy, r, r, "#8e8b84", "#55534e", 0.5));
                    gx += 5 + rng.Next() * 2;
                }
            }
            return Clip(x, y, w, h, o);
        }

        /// <summary>Light and dark dots scattered over a box.</summary>
        public static List<PicShape> Speckle(double x, double y, double w, double h, long seed)
        {
            Rng rng = new Rng(seed);
            List<PicShape> o = new List<PicShape>();
            // Places one dot per 10 square units. Unlike the other fills, the dots are not
            // clipped.
            for (int i = 0; i < w * h / 10d; i++)
            {
                double cx = x + rng.Next() * w;
                double cy = y + rng.Next() * h;
                o.Add(El(cx, cy, 0.6, 0.6, rng.Next() < 0.5 ? "#ffffff40" : "#00000040"));
            }
            return o;
        }

        /// <summary>Culture-independent number with up to three decimals.</summary>
        public static string F(double v)
        {
            // Invariant culture gives '.' as the decimal point; 1.23456 becomes "1.235" and 2.0
            // becomes "2".
            return v.ToString("0.###", Inv);
        }

        /// <summary>Seeded Park–Miller generator, so a picture is the same each time it is drawn.</summary>
        public sealed class Rng
        {
            /// <summary>
            /// Stays between 1 and 2147483646 once constructed.
            /// </summary>
            private long _s;

            public Rng(long seed)
            {
                // The remainder keeps the sign of the seed, so zero or negative seeds are lifted
                // into range: seed 0 gives 2147483646 and seed -5 gives 2147483641.
                _s = seed % 2147483647L;
                if (_s <= 0) _s += 2147483646L;
            }

            public double Next()
            {
                // The product stays below 2^46, well inside long. A nonzero state times 16807
                // modulo the prime 2147483647 never reaches zero.
                _s = _s * 16807L % 2147483647L;
                // Maps the state range 1..2147483646 onto 0 up to just under 1, so Next never
                // returns 1.
                return (_s - 1) / 2147483646d;
            }

            public T Pick<T>(T[] a)
            {
                // Because Next is below 1, the index stays under a.Length. An empty array throws.
                return a[(int)Math.Floor(Next() * a.Length)];
            }
        }
    }
}
