/*
 * Builds the vector pictures for a fence card: a front view of one bay or a plan of two fixed
 * stretches turning a corner, plus a small icon for each fence kind. Of picks the view, sets the
 * title and note, and hands the card to Bay or Plan. Each of those returns PicPart groups built
 * through G, whose space-separated keys tie a group to the card words it shows. Shapes come from
 * PicKit, and Bay works in drawing units where y grows downward from the top. The finish choice
 * picks the fill colour through Fin and the wording through FinWords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The fence's picture layouts for the Cards page: the run round a corner from above, with its
    /// posts and its panels, and one bay across the ground line. Each label answers a word this card fills in.
    /// </summary>
    public static class FencePicture
    {
        // the two stretches drawn in the plan, in mm
        public const double Run1 = 9100;
        public const double Run2 = 6400;

        /// <summary>
        /// Maps each fence_finish choice to a fill colour; Colour falls back to the "powder" entry
        /// for a choice not listed here.
        /// </summary>
        public static readonly Dictionary<string, string> Fin = new Dictionary<string, string>
            { { "galv", "#b9bec2" }, { "powder", "#59626b" }, { "paint", "#3f6b4f" }, { "stain", "#7a5a3a" }, { "natural", "#a8865c" } };
        /// <summary>
        /// Human wording for the same finish keys; FinishWord shows an unlisted choice as its raw
        /// stored text.
        /// </summary>
        private static readonly Dictionary<string, string> FinWords = new Dictionary<string, string>
            { { "galv", "galvanised" }, { "powder", "powder coated" }, { "paint", "painted" }, { "stain", "stained" }, { "natural", "natural" } };

        private static PicPart G(string keys, IEnumerable<PicShape> shapes)
        {
            // A null key string becomes "", and repeated spaces are dropped, so G("", …) gives a
            // part with an empty key array.
            var p = new PicPart { Keys = (keys ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) };
            p.Shapes.AddRange(shapes);
            return p;
        }

        private static string Box(double mm) => MadeUnits.Box(mm);

        private static string Colour(FenceCard f)
        {
            string c;
            return Fin.TryGetValue(f.Choice("fence_finish"), out c) ? c : Fin["powder"];
        }

        private static string FinishWord(FenceCard f)
        {
            string w;
            return FinWords.TryGetValue(f.Choice("fence_finish"), out w) ? w : f.Choice("fence_finish");
        }

        // keep drawn rail ends, filling and that kind of line inside the panel
        private static List<PicShape> Clipped(double x, double y, double w, double h, List<PicShape> s)
        {
            // A negative width or height is clamped to 0, and the one array is shared by every
            // shape that takes it.
            var c = new[] { x, y, Math.Max(0, w), Math.Max(0, h) };
            // Shapes that already carry a clip keep it; the list is changed in place and returned,
            // so callers can add it straight on.
            foreach (var p in s) if (p.Clip == null) p.Clip = c;
            return s;
        }

        public static CardPic Of(FenceCard f, bool plan)
        {
            var cp = new CardPic();
            // A null card gives an empty picture rather than throwing.
            if (f == null) return cp;
            string un = MadeUnits.Word();
            string kind = SiteVals.Word(FenceVals.Kinds, FenceVals.KindWords, f.Kind);
            cp.Title = kind + " · " + Box(f.H) + " " + un + " high · posts at most " + Box(f.Spacing) + " " + un;
            string colour = f.Stored("fence_colour");
            // The elevation note names either the base plate and bolt count or the footing size,
            // then the finish, with the colour added only when one is stored.
            cp.Note = (f.Plate ? "every post on a base plate " + Box(f.PlateW) + " " + un + ", " + f.Bolts + " bolts" : "every post on a footing " + Box(f.FootW) + " × " + Box(f.FootW) + " × " + Box(f.FootD) + " " + un)
                + " · " + FinishWord(f) + (colour.Length > 0 ? " " + colour : "");
            if (plan)
            {
                // The plan replaces the note entirely, so the fixing text appears only on the bay
                // view; the title is kept in both.
                cp.Note = "Plan: two stretches round a corner · " + (f.LastCut ? "whole panels, the last one cut" : "equal panels per stretch");
                cp.Parts.AddRange(Plan(f));
            }
            else cp.Parts.AddRange(Bay(f));
            return cp;
        }

        private static List<PicPart> Bay(FenceCard f)
        {
            var list = new List<PicPart>();
            // Millimetres become metres, with floors so a zero or tiny value still draws: height
            // at least 0.1 m, bay at least 0.3 m, post at least 0.02 m.
            double hm = Math.Max(.1, f.H / 1000d), bm = Math.Max(.3, f.Spacing / 1000d), pm = Math.Max(.02, f.Post / 1000d);
            double fw = f.FootW / 1000d, fd = f.FootD / 1000d, pl = f.PlateW / 1000d;
            string col = Colour(f);
            // Depth drawn below ground: the 0.12 m concrete pad under a plate, otherwise the full
            // footing depth.
            double below = f.Plate ? 0.12 : fd;
            // k is drawing units per metre, the smallest of 130 and the fits for height and width.
            // Example: H 1800, spacing 2400, footing 600 gives 250/2.55 ≈ 98.0 and 280/2.6 ≈
            // 107.7, so k ≈ 98.0.
            double k = Math.Min(130, Math.Min(250 / (hm + below + 0.15), 280 / (bm + 0.20)));
            // top is the ground line's y, so for the example above it is 34 + 1.8 × 98.0 ≈ 210.5,
            // and x1 ≈ 34 + 2.4 × 98.0 ≈ 269.3.
            double yg = 34, top = yg + hm * k, x0 = 34, x1 = x0 + bm * k, pw = Math.Max(4, pm * k);
            var earth = new List<PicShape>();
            // Earth fills from the ground line down past the deepest fixing by 16 units.
            earth.AddRange(PicKit.Earth(10, top, 340, below * k + 16));
            earth.Add(PicKit.Ln(10, top, 350, top, "#b9b2a4", 1.4));
            list.Add(G("", earth));                                                   // the ground line

            var cedge = new List<PicShape>();
            foreach (double x in new[] { x0, x1 })
            {
                // The footing is centred on the post and starts 2 units above the ground line so
                // it meets the post without a gap.
                if (!f.Plate)
                { cedge.AddRange(PicKit.Body("concrete", x - fw * k / 2, top - 2, fw * k, fd * k, k * 1.5, (long)Math.Round(x), true)); cedge.Add(PicKit.OL(x - fw * k / 2, top - 2, fw * k, fd * k)); }
                else
                {
                    // With a plate, a fixed 0.6 m × 0.12 m pad replaces the footing.
                    cedge.AddRange(PicKit.Body("concrete", x - 0.30 * k, top, 0.6 * k, 0.12 * k, k, 5, true));
                    cedge.Add(PicKit.R(x - pl * k / 2, top - 3, pl * k, 3, col, "#e6e6e6", 0.6));              // base plate ON the pad
                    cedge.Add(PicKit.OL(x - pl * k / 2, top - 3, pl * k, 3));
                    // The two bolts sit at x − pl·k/3 and x + pl·k/3, symmetric about the post.
                    for (int b = 0; b < 2; b++) cedge.Add(PicKit.R(x - pl * k / 3 + b * pl * k / 1.5 - 1, top - 6, 2, 0.08 * k, "#d9dde0", null, 1));   // anchor bolts
                }
            }
            // Footing dimensions are drawn once, at the right post only: width beneath it, depth
            // to its right.
            if (!f.Plate) list.Add(G("fix foot", Enumerable.Concat(Enumerable.Concat(cedge, PicKit.DimH(top + fd * k + 10, x1 - fw * k / 2, x1 + fw * k / 2, Box(f.FootW), false)), PicKit.DimV(x1 + fw * k / 2 + 8, top, top + fd * k - 2, Box(f.FootD), "r"))));
            else list.Add(G("fix plate", Enumerable.Concat(cedge, new[] { PicKit.Tx(x1 + 12, top + 10, f.Bolts + " bolts a plate", "sm", "start") })));

            // s0 and s1 are the inner faces of the two posts; every infill below is laid between
            // them.
            double s0 = x0 + pw / 2, s1 = x1 - pw / 2;

            // the body between the posts
            var body = new List<PicShape>();
            // Kinds not named here, including "railings", fall to the default bars with spear
            // tops.
            switch (f.Kind)
            {
                case "bowtop":
                    double rhs = 0.12 * k;
                    // Bars every 0.12 m, starting 8 units in from the left face and stopping 4
                    // short of the right.
                    for (double x = s0 + 8; x < s1 - 4; x += rhs) body.Add(PicKit.R(x - 1.2, top - (hm - 0.12) * k, 2.4, (hm - 0.16) * k, col, "#dfe3e6", 0.4));
                    for (double cx = s0; cx < s1 - 2; cx += rhs * 2)                  // one arch over every two bars
                    {
                        // Each arch spans two bar spacings; Math.Min cuts the last one at the
                        // right face, so it can be narrower.
                        double hx0 = Math.Min(s1, cx + 2 * rhs), xc = (cx + hx0) / 2, rr = (hx0 - cx) / 2, ty = top - (hm - 0.14) * k;
                        var arch = new List<double[]>();
                        // Eleven points trace a half ellipse whose rise is 0.9 of one bar spacing,
                        // drawn upward from ty.
                        for (int t = 0; t <= 10; t++) { double a = Math.PI * t / 10; arch.Add(new double[] { xc - rr * Math.Cos(a), ty - Math.Sin(a) * rhs * 0.9 }); }
                        body.Add(PicKit.Poly(arch, null, col, 2.4, false));
                    }
                    break;
                // Post-and-rail has no infill; its look comes from the rails drawn below.
                case "postrail": break;
                case "palisade":
                    // Pales every 0.13 m, each 8 units wide with a point rising 4 units above the
                    // fence height.
                    for (double x = s0 + 4; x < s1 - 8; x += 0.13 * k)
                        body.Add(PicKit.Poly(new[] { new[] { x, top - 0.05 * k }, new[] { x, top - (hm - 0.06) * k }, new[] { x + 2, top - hm * k + 2 }, new[] { x + 4, top - hm * k - 4 }, new[] { x + 6, top - hm * k + 2 }, new[] { x + 8, top - (hm - 0.06) * k }, new[] { x + 8, top - 0.05 * k } }, col, "#dfe3e6", 0.5, true));
                    break;
                case "weldmesh":
                    // A frame, then vertical wires every 0.05 m and horizontals every 0.2 m,
                    // stepping up from the ground side.
                    body.Add(PicKit.R(s0, top - (hm - 0.05) * k, s1 - s0, (hm - 0.1) * k, null, col, 2));
                    for (double x = s0; x <= s1; x += 0.05 * k)
                        body.Add(PicKit.Ln(x, top - (hm - 0.05) * k, x, top - 0.05 * k, col, 1));
                    for (double y = top - 0.05 * k; y >= top - (hm - 0.05) * k; y -= 0.20 * k)
                        body.Add(PicKit.Ln(s0, y, s1, y, col, 1.2));
                    break;
                case "closeboard":
                    body.Add(PicKit.R(s0, top - 0.15 * k, s1 - s0, 0.15 * k, "#7f8388", null, 1));
                    // Boards are 0.1 m wide on 0.085 m centres, so neighbours overlap by 0.015 m;
                    // (x·7 % 10 − 5)/60 shifts each board's shade by at most about ±0.083.
                    for (double x = s0; x < s1; x += 0.085 * k)
                        body.Add(PicKit.R(x, top - (hm - 0.03) * k, 0.1 * k, (hm - 0.18) * k, PicKit.Shade(col, (((x * 7) % 10) - 5) / 60d), "#3a2c1d", 0.6));
                    break;
                case "chainlink":
                    // y0 is the mesh top and y1 its bottom; diagonals start one mesh height left
                    // of s0 so the crossing lines also cover the left end.
                    double mh = 0.05 * k, y0 = top - (hm - 0.05) * k, y1 = top - 0.03 * k;
                    var g = new List<PicShape>();
                    for (double x = s0 - (y1 - y0); x < s1; x += mh)
                    { g.Add(PicKit.Ln(x, y1, x + (y1 - y0), y0, col, 0.8)); g.Add(PicKit.Ln(x + (y1 - y0), y1, x, y0, col, 0.8)); }
                    // The crossing lines run past the mesh rectangle, and Clipped confines them to
                    // it.
                    body.AddRange(Clipped(s0, y0, s1 - s0, y1 - y0, g));
                    body.Add(PicKit.Ln(s0, y0, s1, y0, col, 2));
                    break;
                default:
                    for (double x = s0 + 8; x < s1 - 4; x += 0.12 * k)
                    {
                        body.Add(PicKit.R(x - 1.2, top - (hm - 0.02) * k, 2.4, (hm - 0.06) * k, col, "#dfe3e6", 0.4));
                        body.Add(PicKit.Poly(new[] { new[] { x - 3, top - (hm - 0.02) * k }, new[] { x, top - hm * k - 6 }, new[] { x + 3, top - (hm - 0.02) * k } }, col, "#dfe3e6", 0.4, true));
                    }
                    break;
            }
            // One outline around the whole infill area, reaching 6 units above the fence top to
            // take in spear points.
            body.Add(PicKit.OL(s0, top - hm * k - 6, s1 - s0, hm * k + 6));
            list.Add(G("panel kind panels last", body));

            // the rails and the posts
            var rails = new List<PicShape>();
            double upper = top - 0.12 * k, lower = top - (hm - 0.10) * k;
            int n = f.Rails;
            // Post-and-rail draws at least two rails, from 0.25 m above ground to 0.15 m under the
            // top, overhanging each post by 10 units.
            if (f.Kind == "postrail")
                for (int i = 0, m = Math.Max(2, n); i < m; i++)
                { double y = top - (0.25 + i * (hm - 0.4) / Math.Max(1, m - 1)) * k; rails.Add(PicKit.R(x0 - 10, y - 0.05 * k, x1 - x0 + 20, 0.1 * k, col, "#3a2c1d", 0.6)); }
            else
                for (int i = 0; i < n; i++) { double y = n == 1 ? lower : upper + (lower - upper) * i / (n - 1); rails.Add(PicKit.R(x0, y - 0.025 * k, x1 - x0, 0.05 * k, col, "#dfe3e6", 0.5)); }
            // With zero rails on other kinds the list stays empty and no rails part is added.
            if (rails.Count > 0) { rails.Add(PicKit.OL(x0, lower - 0.03 * k, x1 - x0, upper - lower + 0.06 * k)); list.Add(G("rails railsItem", rails)); }

            var posts = new List<PicShape>();
            // A third post one bay to the right is drawn only if it lands at x ≤ 352; plate posts
            // stop 3 units above ground on the plate, footing posts reach 0.08 m above the footing
            // bottom.
            foreach (double x in new[] { x0, x1, x1 + bm * k }) { if (x > 352) continue; double bot = f.Plate ? top - 3 : top + (fd - 0.08) * k, cap = top - (hm + 0.03) * k; posts.Add(PicKit.R(x - pw / 2, cap, pw, bot - cap, col, "#eef1f3", 0.8)); posts.Add(PicKit.R(x - pw / 2, cap - 3, pw, 3, "#e6e6e6", null, 1)); posts.Add(PicKit.OL(x - pw / 2, cap, pw, bot - cap)); }
            posts.Add(PicKit.Tx(x1 + pw / 2 + 4, top - (hm - 0.10) * k, Box(f.Post) + " sq", "sm", "start"));
            list.Add(G("post postsItem", posts));

            // The spacing dimension is passed x0 − 18 = 16 as its y, placing it across the top of
            // the picture.
            list.Add(G("pc", PicKit.DimH(x0 - 18, x0, x1, Box(f.Spacing) + " at most", true)));
            // The height dimension sits 0.6 m right of the right post, capped at 345, and at 345
            // whenever x1 + 0.45·k reaches 340.
            list.Add(G("h", PicKit.DimV(x1 + 0.45 * k < 340 ? Math.Min(345, x1 + 0.6 * k) : 345, top - hm * k, top, Box(f.H), "l")));
            // Trim drops the leading space when no colour is stored; the swatch beside the words
            // uses the finish colour.
            var note = new List<PicShape> { PicKit.Tx(296, 298, (f.Stored("fence_colour") + " " + FinishWord(f)).Trim(), "sm", "end"), PicKit.R(300, 287, 14, 12, col, "#e6e6e6", 0.6) };
            list.Add(G("finish colour", note));
            return list;
        }

        private static List<PicPart> Plan(FenceCard f)
        {
            var list = new List<PicPart>();
            // Plan scale is 26 units per metre; x1 marks the end of the 9.1 m first stretch, where
            // the second turns down.
            const double s = 26, y = 80, x0 = 26, x1 = x0 + 9.1 * s;
            // Posts are drawn at twice the plan scale, at least 4 units, so they stay visible.
            double pw = Math.Max(4, f.Post / 1000d * s * 2);
            var posts = new List<PicShape>();
            var pans = new List<PicShape>();
            var last = new List<PicShape>();
            // Lays one stretch of panels, using the widths f.Panels returns for the length:
            // horizontally from x0 when down is false, downward from x1 when it is true.
            Action<double, bool> run = delegate(double len, bool down)
            {
                var pn = f.Panels(len);
                double at0 = 0;
                for (int i = 0; i < pn.Count; i++)
                {
                    double a = at0 / 1000 * s, b = (at0 + pn[i]) / 1000 * s;
                    // A panel counts as cut only with LastCut on, in the last slot and more than 1
                    // mm short of the spacing, so an exact last panel draws as whole.
                    bool cut = f.LastCut && i == pn.Count - 1 && pn[i] < f.Spacing - 1;
                    if (!down)
                    {
                        if (cut)
                        {
                            last.Add(PicKit.Ln(x0 + a, y, x0 + b, y, "#8FC1FF", 4));
                            last.Add(PicKit.Tx(x0 + (a + b) / 2, y - 10, "cut " + Box(pn[i]), "sm", "middle"));
                        }
                        else pans.Add(PicKit.Ln(x0 + a, y, x0 + b, y, "#c8ced3", 2.4));
                        // Each panel gets a post at its start; the first stretch's end post is
                        // drawn by the second stretch's opening post at x1.
                        posts.Add(PicKit.R(x0 + a - pw / 2, y - pw / 2, pw, pw, "#e6e6e6", null, 1));
                    }
                    else
                    {
                        if (cut)
                        {
                            last.Add(PicKit.Ln(x1, y + a, x1, y + b, "#8FC1FF", 4));
                            last.Add(PicKit.Tx(x1 + 8, y + (a + b) / 2, "cut " + Box(pn[i]), "sm", "start"));
                        }
                        else pans.Add(PicKit.Ln(x1, y + a, x1, y + b, "#c8ced3", 2.4));
                        posts.Add(PicKit.R(x1 - pw / 2, y + a - pw / 2, pw, pw, "#e6e6e6", null, 1));
                    }
                    at0 += pn[i];
                }
            };
            // Horizontal stretch first, then the downward one.
            run(Run1, false);
            run(Run2, true);
            // The closing post at the end of the 6.4 m stretch, which no panel start supplies.
            posts.Add(PicKit.R(x1 - pw / 2, y + 6.4 * s - pw / 2, pw, pw, "#e6e6e6", null, 1));
            list.Add(G("panel panels", pans));
            // The "last" group exists only when a cut panel was drawn.
            if (last.Count > 0) list.Add(G("last", last));
            list.Add(G("post pc", posts));
            var pnl = f.Panels(Run1);
            var note = new List<PicShape>
            {
                PicKit.Tx(x0, y + s, f.LastCut ? "whole panels of " + Box(f.Spacing) + ", the last cut" : pnl.Count + " equal panels of " + Box(pnl.Count == 0 ? 0 : pnl[0]), "sm", "start"),
                PicKit.Ln(x0, y - s, x1, y - s, "#6f7883", 1),
                PicKit.Tx((x0 + x1) / 2, y - 31, Box(Run1) + " " + MadeUnits.Word() + " stretch", "sm", "middle")
            };
            list.Add(G("", note));
            list.Add(G("gate", new[] { PicKit.Tx(x0, y + 210, "＋ A Gate for This Fence… (from the shelf) opens the run for it", "sm", "start") }));
            return list;
        }

        /// <summary>The little look of each kind, for its button.</summary>
        public static CardPic Icon(string kind, double w = 46, double h = 24)
        {
            // One colour for posts, wires and outlines, with a few kinds adding fixed timber or
            // metal fills.
            string post = "#c8ced3";
            var s = new List<PicShape>();
            // Posts sit 4 units in from each edge of the w × h icon.
            double l = 4, r = w - 4;
            s.Add(PicKit.Ln(l, 2, l, h - 1, post, 2.5));
            s.Add(PicKit.Ln(r, 2, r, h - 1, post, 2.5));
            switch (kind)
            {
                case "weldmesh":
                    for (double x = l + 2; x < r; x += 3) s.Add(PicKit.Ln(x, 4, x, h - 2, post, 0.5));
                    for (double y = 4; y < h - 1; y += 6) s.Add(PicKit.Ln(l + 2, y, r - 1, y, post, 0.8));
                    break;
                case "chainlink":
                    var ch = new List<PicShape>();
                    // Diagonals start 20 units left so the crossings fill the left end, then are
                    // clipped between the posts.
                    for (double x = l - 20; x < r; x += 5)
                    { ch.Add(PicKit.Ln(x, h - 2, x + 20, 4, post, 0.5)); ch.Add(PicKit.Ln(x + 20, h - 2, x, 4, post, 0.5)); }
                    s.AddRange(Clipped(l, 0, r - l, h, ch));
                    break;
                case "closeboard":
                    for (double x = l + 2; x < r - 3; x += 4) s.Add(PicKit.R(x, 3, 4, h - 5, "#8c6a43", "#3a2c1d", 0.5));
                    break;
                case "palisade":
                    for (double x = l + 3; x < r - 3; x += 5.5)
                        s.Add(PicKit.Poly(new[] { new[] { x, h - 2 }, new[] { x, 6 }, new[] { x + 2, 2 }, new[] { x + 4, 6 }, new[] { x + 4, h - 2 } }, "#59626b", post, 0.6, true));
                    break;
                case "bowtop":
                    for (double x = l + 4; x < r - 1; x += 4.5) s.Add(PicKit.Ln(x, 8, x, h - 2, post, 1));
                    // Arches 9 units wide, each traced with seven points, rising 4.5 units above y
                    // 8.
                    for (double cx = l + 1; cx < r - 8; cx += 9)
                    {
                        var arch = new List<double[]>();
                        for (int t = 0; t <= 6; t++) { double a = Math.PI * t / 6; arch.Add(new double[] { cx + 4.5 - 4.5 * Math.Cos(a), 8 - 4.5 * Math.Sin(a) }); }
                        s.Add(PicKit.Poly(arch, null, post, 1, false));
                    }
                    break;
                case "postrail":
                    s.Add(PicKit.R(1, 7, w - 2, 3, "#8c6a43", null, 1));
                    s.Add(PicKit.R(1, 15, w - 2, 3, "#8c6a43", null, 1));
                    break;
                default:
                    for (double x = l + 4; x < r - 1; x += 5) s.Add(PicKit.Ln(x, 3, x, h - 2, post, 1));
                    break;
            }
            // Top and bottom rails go on every kind except weldmesh, chainlink and postrail.
            if (kind != "weldmesh" && kind != "chainlink" && kind != "postrail")
            { s.Add(PicKit.Ln(l, h - 5, r, h - 5, post, 1.4)); s.Add(PicKit.Ln(l, 8, r, 8, post, 1.4)); }
            var p = new CardPic();
            // The icon is a single part with no keys.
            p.Parts.Add(new PicPart { Shapes = s });
            return p;
        }
    }
}
