/*
 * Draws a channel-drain card as a CardPic, either as a section side view or as a plan, chosen by
 * the flag passed to Of. Section and Plan each build a list of PicParts. G wraps shapes in a part
 * tagged with space-separated keys, and S flattens loose shapes and shape lists into one list.
 * Card sizes are in millimetres; they are turned into metres and then multiplied by a scale to get
 * drawing units. Three static lookup tables turn the grate and load choices into colours, words
 * and emoji. Icon and LoadIcon draw the small card images from a kind or load string alone.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// Section side elevation (dish / slot / flush / grated / kerb, concrete bed
    /// and haunches) or plan with the pipe joining where you click, strip around,
    /// rain, and the units seen along the run.
    /// </summary>
    public static class ChannelPicture
    {
        const string Water = "#7fb7e6";

        /// <summary>
        /// Keys are the chan_grate choices; Grate falls back to the "galv" entry for any other
        /// value.
        /// </summary>
        static Dictionary<string, string> GrateColour = new Dictionary<string, string>
        {
            { "galv", "#c3c8cc" }, { "stainless", "#dfe3e6" }, { "iron", "#4b4f53" }, { "composite", "#5b6b4f" }
        };

        /// <summary>
        /// Same keys as GrateColour; GrateWords falls back to its own literal, which matches the
        /// "galv" entry.
        /// </summary>
        static Dictionary<string, string> GrateLower = new Dictionary<string, string>
        {
            { "galv", "galvanised steel" }, { "stainless", "stainless steel" }, { "iron", "ductile iron" }, { "composite", "composite" }
        };

        /// <summary>
        /// Maps a load class to the emoji drawn in the section's corner; Section draws an empty
        /// string for an unknown class.
        /// </summary>
        static Dictionary<string, string> Emoji = new Dictionary<string, string>
        {
            { "A15", "🚶" }, { "B125", "🚗" }, { "C250", "🚗" }, { "D400", "🚚" }, { "E600", "🏗" }, { "F900", "✈" }
        };

        /// <summary>
        /// Keys are split on spaces with empties dropped, so null or "" gives no keys and "bed
        /// load" gives two.
        /// </summary>
        static PicPart G(string keys, IEnumerable<PicShape> shapes)
        {
            var p = new PicPart { Keys = (keys ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) };
            p.Shapes.AddRange(shapes);
            return p;
        }

        /// <summary>
        /// Takes a mix of single shapes and shape sequences and flattens them in order; anything
        /// else, including null, is skipped.
        /// </summary>
        static List<PicShape> S(params object[] items)
        {
            var l = new List<PicShape>();
            foreach (var o in items)
            {
                if (o is PicShape pi) l.Add(pi);
                else if (o is IEnumerable<PicShape> e) l.AddRange(e);
            }
            return l;
        }

        static string Box(double mm) => MadeUnits.Box(mm);

        /// <summary>
        /// Sets the outline flag and returns the same instance, so it can be nested straight inside
        /// S.
        /// </summary>
        static PicShape Ol(PicShape s)
        {
            s.Ol = true;
            return s;
        }

        /// <summary>
        /// Pairs a flat list of numbers into x,y points; an odd trailing value is dropped, so
        /// Pts(1, 2, 3) gives one point.
        /// </summary>
        static List<double[]> Pts(params double[] xy)
        {
            var l = new List<double[]>();
            for (var i = 0; i + 1 < xy.Length; i += 2)
                l.Add(new[] { xy[i], xy[i + 1] });
            return l;
        }

        static string KindWord(ChannelCard c) => SiteVals.Word(ChannelVals.Kinds, ChannelVals.KindWords, c.Kind);

        /// <summary>The grate's colour.</summary>
        static string Grate(ChannelCard c) => GrateColour.TryGetValue(c.Choice("chan_grate"), out var g) ? g : GrateColour["galv"];

        static string GrateWords(ChannelCard c) => GrateLower.TryGetValue(c.Choice("chan_grate"), out var g) ? g : "galvanised steel";

        /// <summary>
        /// "builtin" becomes "fall", "stepped" stays as it is, and anything else, including unset,
        /// counts as "constant"; Of and Section branch on these three words.
        /// </summary>
        static string FallKind(ChannelCard c)
        {
            var k = c.Choice("chan_fall");
            return k == "builtin" ? "fall" : k == "stepped" ? "stepped" : "constant";
        }

        // ── Titles, texts and pictures ──────────────────────────────────

        /// <summary>The part that changes with the fields on screen.</summary>
        public static string TitleOf(ChannelCard c)
            => c.Load + " · " + Box(c.W) + " × " + Box(c.D) + " " + MadeUnits.Word() + " · " + KindWord(c) + (c.Kind == "dish" ? "" : ", " + GrateWords(c));

        /// <summary>
        /// A null card gives an empty picture with no title or parts. The note is built before the
        /// plan check, so the plan's fixed note replaces it.
        /// </summary>
        public static CardPic Of(ChannelCard c, bool plan)
        {
            var pic = new CardPic();
            if (c == null)
                return pic;
            pic.Title = TitleOf(c);
            var fall = FallKind(c);
            pic.Note = "bedded and haunched " + Box(c.Bed) + " " + MadeUnits.Word() + " · "
                + (fall == "fall" ? "a fall built in" : fall == "stepped" ? "depths in steps" : "one depth all along")
                + " · water out " + (c.Inside ? "through a knock-out" : "at outlet units");
            if (plan)
            {
                pic.Note = "Plan: a 6 m run, its units, where the pipe joins, the ground draining to it";
                pic.Parts.AddRange(Plan(c));
            }
            else
                pic.Parts.AddRange(Section(c));
            return pic;
        }

        /// <summary>The side elevation: the channel in its bed and haunch, the load,
        /// the strip, the rain, and three units seen along the run.</summary>
        static List<PicPart> Section(ChannelCard c)
        {
            var parts = new List<PicPart>();
            // Width and depth are floored at 0.04 m so a zero size still draws a visible channel;
            // the bed has no floor.
            double w = Math.Max(0.04, c.W / 1000.0), d = Math.Max(0.04, c.D / 1000.0);
            double bed = c.Bed / 1000.0;
            // Drawing units per metre: the smaller of a fit to 300 units across and a fit to 128
            // units down, capped at 620. With W = D = Bed = 100 mm, the width fit is 300/0.8 = 375
            // and the height fit is 128/0.31 ≈ 413, so the scale is 375.
            double scale = Math.Min(620.0, Math.Min(300.0 / (w + 2 * bed + 0.5), 128.0 / (d + 0.05 + bed + 0.06)));
            // tk is 0.06 m at scale and serves as the paving depth below; with a scale of 375 it
            // is 22.5 units.
            double bx = 180, cov = 74, tk = 0.06 * scale, cw = w * scale, ch = d * scale;
            // The invert sits 0.03 m below the channel's depth; in the example, 74 + 37.5 + 11.25
            // = 122.75.
            double left = bx - cw / 2, right = bx + cw / 2, invert = cov + ch + 0.03 * scale;
            // The bed extends one bed width beyond each wall and below the invert; in the example,
            // left = 161.25, so bl = 123.75 and bb = 160.25.
            double bl = left - bed * scale, br2 = right + bed * scale, bb = invert + bed * scale;
            string kind = c.Kind;
            // Earth runs from under the paving to 8 units past the bed's bottom.
            parts.Add(G("base", PicKit.Earth(6, cov + tk, 348, bb - cov + 8)));
            // The concrete starts 0.03 m below the underside of the paving.
            double top = cov + tk + 0.03 * scale;
            parts.Add(G("bed load", S(
                PicKit.Body("concrete", bl, top, br2 - bl, bb - top, scale, 13, true), PicKit.OL(bl, top, br2 - bl, bb - top),
                PicKit.DimV(br2 + 8, invert, bb, Box(c.Bed) + " haunch", "r"))));
            if (kind == "dish")
            {
                // A dish has no haunch edging, so the paving runs right up to the channel's edges.
                parts.Add(G("paving", S(
                    PicKit.Paving(6, cov, left - 6, tk, scale, 3), PicKit.Paving(right, cov, 354 - right, tk, scale, 4))));
                var pts = new List<double[]> { new[] { left, cov } };
                for (var i = 1; i <= 12; i++)
                {
                    var f = i / 12.0;
                    pts.Add(new[] { left + cw * f, cov + Math.Sin(Math.PI * f) * ch * 0.25 });
                }
                pts.Add(new[] { right, cov + tk + 4 });
                pts.Add(new[] { left, cov + tk + 4 });
                parts.Add(G("body kind wd", S(PicKit.Poly(pts, "#a9a49a", "#e6e6e6", 0.8, true),
                    Ol(PicKit.R(left, cov - 2, cw, tk + 8, null, "#8FC1FF", 2)))));
            }
            else
            {
                // For the other kinds, the paving stops 0.02 m short of the bed edge, and a flat
                // strip fills the gap from there to each wall.
                parts.Add(G("paving", S(
                    PicKit.Paving(6, cov, bl + 0.02 * scale - 6, tk, scale, 3), PicKit.Paving(br2 - 0.02 * scale, cov, 354 - br2, tk, scale, 4),
                    PicKit.R(bl + 0.02 * scale, cov, left - bl - 0.02 * scale, tk, "#8d8f8e", null, 1), PicKit.R(right, cov, br2 - right - 0.02 * scale, tk, "#8d8f8e", null, 1))));
                // The wall is 0.02 m thick at scale but never under 3 units.
                double wall = Math.Max(3, 0.02 * scale);
                // The outline runs down the outer left wall, along the invert and up the outer
                // right wall, then back down the inside to a floor that dips 2 units at the
                // centre, and up the inner left wall.
                var wallPts = Pts(left, cov, left, invert, right, invert, right, cov, right - wall, cov, right - wall, cov + ch, bx, cov + ch + 2, left + wall, cov + ch, left + wall, cov);
                // The dark fill covers the lower 45% of the inside and is drawn first so the walls
                // cover its edges; the last polygon is the outlined copy.
                parts.Add(G("body wd", S(
                    PicKit.R(left + wall, cov + ch * 0.55, cw - 2 * wall, ch * 0.45, "#24425f", null, 1),
                    PicKit.Poly(wallPts, "#8b9096", "#e6e6e6", 0.8, true),
                    Ol(PicKit.Poly(wallPts, null, "#8FC1FF", 2, true)))));
                var grate = new List<PicShape>();
                // Only a kerb lifts the highlight box and the width dimension, by 0.13 m at scale;
                // other kinds use 0.
                var coke = kind == "kerb" ? 0.13 * scale : 0;
                if (kind == "slot")
                {
                    // The gap is at least 3 units, centred on bx; each side gets an L-shaped lip
                    // with a grey strip on top.
                    var gap = Math.Max(3, 0.012 * scale);
                    grate.Add(PicKit.Poly(Pts(left, cov, bx - gap / 2, cov, bx - gap / 2, cov + 0.07 * scale, bx - gap / 2 - 3, cov + 0.07 * scale, bx - gap / 2 - 3, cov + 3, left, cov + 3), Grate(c), "#e6e6e6", 0.6, true));
                    grate.Add(PicKit.Poly(Pts(right, cov, bx + gap / 2, cov, bx + gap / 2, cov + 0.07 * scale, bx + gap / 2 + 3, cov + 0.07 * scale, bx + gap / 2 + 3, cov + 3, right, cov + 3), Grate(c), "#e6e6e6", 0.6, true));
                    grate.Add(PicKit.R(left, cov, bx - gap / 2 - left, tk - 1, "#8d8f8e", null, 1));
                    grate.Add(PicKit.R(bx + gap / 2, cov, right - bx - gap / 2, tk - 1, "#8d8f8e", null, 1));
                }
                else if (kind == "flush")
                {
                    // One plate spans the width, with a narrow dark slot 0.03 m in from the right
                    // edge.
                    grate.Add(PicKit.R(left + 1, cov, cw - 2, Math.Max(4, 0.012 * scale), Grate(c), "#e6e6e6", 0.6));
                    grate.Add(PicKit.R(right - 0.03 * scale, cov, Math.Max(2, 0.008 * scale), Math.Max(4, 0.012 * scale), "#101418", null, 1));
                }
                else if (kind == "grated")
                {
                    // Bars are at least 5 units apart, from 3 in from the left to 2 short of the
                    // right, so a very narrow channel gets few or none.
                    for (var x = left + 3; x < right - 2; x += Math.Max(5, 0.018 * scale))
                        grate.Add(PicKit.R(x, cov, Math.Max(2, 0.005 * scale), Math.Max(6, 0.025 * scale), Grate(c), "#e6e6e6", 0.4));
                }
                else if (kind == "kerb")
                {
                    var kb = 0.125 * scale;
                    // The kerb profile rises 0.125 m above the surface over the channel and
                    // chamfers down on the right.
                    grate.Add(PicKit.Poly(Pts(left - 2, cov, left - 2, cov - kb, right - 0.05 * scale, cov - kb, right + 2, cov - 0.06 * scale, right + 2, cov, right - 0.03 * scale, cov, right - 0.03 * scale, cov - 0.04 * scale, left + 0.03 * scale, cov - 0.04 * scale, left + 0.03 * scale, cov), "#9a9d9f", "#e6e6e6", 0.8, true));
                }
                // For a kerb, the box starts above the kerb top and its height includes the 0.13 m
                // lift.
                grate.Add(Ol(PicKit.R(left - 3, cov - (kind == "kerb" ? 0.13 * scale : 3) - 3, cw + 6, coke + 0.075 * scale, null, "#8FC1FF", 2)));
                parts.Add(G("kind grate", grate));
                // The width dimension is raised over the kerb by the same lift; the depth is
                // measured on the left, from the surface down by ch.
                parts.Add(G("wd", S(PicKit.DimH(cov - coke - 22, left, right, Box(c.W), true), PicKit.DimV(left - 10, cov, cov + ch, Box(c.D), "l"))));
            }
            var emoji = Emoji.TryGetValue(c.Load, out var e) ? e : "";
            parts.Add(G("load", S(PicKit.Tx(14, 30, emoji, "emo", "start"), PicKit.Tx(40, 26, c.Load, "lb", "start"), PicKit.Tx(40, 40, ChannelVals.Short(c.Load), "sm", "start"))));
            parts.Add(G("strip", S(PicKit.Arrow(30, cov - 8, bl - 6, cov - 4, Water), PicKit.Arrow(330, cov - 8, br2 + 6, cov - 4, Water), PicKit.Tx(330, cov - 16, Box(c.StripW) + " " + MadeUnits.Word() + " wide drains to it", "sm", "end"))));
            var rain = new List<PicShape>();
            for (var k = 0; k < 9; k++)
                rain.Add(PicKit.Ln(200 + k * 16, 14 + k % 3 * 5, 196 + k * 16, 24 + k % 3 * 5, Water, 1.2));
            rain.Add(PicKit.Tx(350, 48, c.Rain.ToString() + " mm an hour", "sm", "end"));
            parts.Add(G("rain", rain));
            // Three units seen along the run.
            var baseline = 228.0;
            // The unit length comes from Spec.L in millimetres, held at 100 mm or more, then
            // converted to metres.
            var runM = Math.Max(100, c.Spec.L.Value) / 1000.0;
            var pieces = 3;
            // span is drawing units per metre, so that three units fill 300 across. With L = 1000
            // mm, the span is 100 and each unit is 98 wide after its 2-unit gap.
            var span = 300.0 / (pieces * runM);
            var x0 = 30.0;
            parts.Add(G("", new PicShape[] { PicKit.Tx(30, baseline - 10, "Seen along the run", "cap", "start") }));
            var fall = FallKind(c);
            var wat = new List<PicShape>();
            for (var i = 0; i < pieces; i++)
            {
                var x1 = x0 + i * runM * span;
                var x2 = x1 + runM * span - 2;
                var invA = 30.0;
                var invB = 30.0;
                // With a fall, each unit drops 8 units from start to end and the next unit starts
                // where the last ended (20–28, 28–36, 36–44). Stepped units are level, and each
                // sits 8 lower than the one before; constant stays at 30.
                if (fall == "fall")
                {
                    invA = 20 + i * 8;
                    invB = 28 + i * 8;
                }
                if (fall == "stepped")
                    invA = invB = 20 + i * 8;
                // Without a knock-out, the third unit is drawn deeper, 52 against 44, as the
                // outlet unit.
                var sump = !c.Inside && i == 2;
                var piece = S(PicKit.R(x1, baseline, x2 - x1, sump ? 52 : 44, "#8b9096", "#e6e6e6", 0.7),
                    PicKit.Poly(Pts(x1 + 3, baseline + 3, x1 + 3, baseline + invA, x2 - 3, baseline + invB, x2 - 3, baseline + 3), "#24425f", null, 1, true));
                if (i == 1)
                    piece.Add(PicKit.OL(x1, baseline, x2 - x1, 44));
                if (sump)
                    piece.Add(PicKit.OL(x1, baseline, x2 - x1, 52));
                // The middle unit carries the length keys and the deeper third unit the outlet
                // keys, so those fields highlight them.
                parts.Add(G(i == 1 ? "len piece w0" : sump ? "leaves piece sump" : "w0", piece));
                wat.Add(PicKit.Ln(x1 + 3, baseline + invA, x2 - 3, baseline + invB, Water, 1.6));
            }
            wat.Add(PicKit.Tx(352, baseline - 4, fall == "fall" ? "invert falls" : fall == "stepped" ? "invert steps" : "invert level", "sm", "end"));
            parts.Add(G("fall", wat));
            // The outlet is at the middle of the second unit for a knock-out, otherwise at the
            // middle of the third; with a span of 100 and runM of 1, that is x = 180 or 280.
            var outlet = c.Inside ? x0 + 1.5 * runM * span : x0 + 2.5 * runM * span;
            parts.Add(G("leaves", S(
                PicKit.R(outlet - 5, baseline + (c.Inside ? 44 : 52), 10, 22, "#3c4a57", "#e6e6e6", 0.7),
                PicKit.OL(outlet - 5.5, baseline + 41.5, 11, 27),
                PicKit.Tx(outlet + 10, baseline + 70, c.Inside ? "pipe through a knock-out" : "outlet unit to the pipe", "sm", "start"))));
            // The length dimension spans the middle unit.
            parts.Add(G("len", PicKit.DimH(baseline - 2, x0 + runM * span, x0 + 2 * runM * span - 2, Box(c.Spec.L.Value), true)));
            return parts;
        }

        /// <summary>The plan: a six-metre run, its units, where the pipe joins,
        /// the ground each side.</summary>
        static List<PicPart> Plan(ChannelCard c)
        {
            var parts = new List<PicPart>();
            // In plan, length is drawing units per metre; the channel is drawn 1.6 times wider
            // than scale, with at least 6 units, so 100 mm gives 8.
            double y = 120, x0 = 24, length = 50, w = Math.Max(6, c.W / 1000.0 * length * 1.6), runM = Math.Max(100, c.Spec.L.Value) / 1000.0;
            // Counts the whole units in 6 m, from 1 to 60; the epsilon keeps an exact fit such as
            // 500 mm from flooring to 11 instead of 12. 700 mm gives 8, because 8.57 is floored.
            var pieces = Math.Max(1, Math.Min(60, (int)Math.Floor(6.0 / runM + 1e-9)));
            // Each side strip is 70 units deep, less half the channel's width.
            var strip = S(
                PicKit.R(x0, y - 70, 6 * length, 70 - w / 2, "#7fb7e622", null, 1), PicKit.R(x0, y + w / 2, 6 * length, 70 - w / 2, "#7fb7e622", null, 1),
                PicKit.Tx(x0 + 4, y - 56, "the ground draining to it, " + Box(c.StripW) + " " + MadeUnits.Word() + " wide", "sm", "start"));
            parts.Add(G("strip", strip));
            var units = new List<PicShape>();
            for (var i = 0; i < pieces; i++)
            {
                units.Add(PicKit.R(x0 + i * runM * length, y - w / 2, runM * length - 1, w, "#8b9096", "#e6e6e6", 0.6));
                // The centre line is drawn thicker for the grated kind.
                units.Add(PicKit.Ln(x0 + i * runM * length + 2, y, x0 + (i + 1) * runM * length - 3, y, "#101418", c.Kind == "grated" ? 3 : 1.4));
            }
            parts.Add(G("len piece w0 kind", units));
            parts.Add(G("piece", S(
                PicKit.R(x0 - 4, y - w / 2, 4, w, "#c3c8cc", null, 1), PicKit.R(x0 + pieces * runM * length, y - w / 2, 4, w, "#c3c8cc", null, 1),
                PicKit.Tx(x0, y + w / 2 + 14, "end cap", "sm", "start"))));
            // A knock-out is placed 3.5 m along whatever the unit count; otherwise the outlet sits
            // at the middle of the last unit.
            var outx = c.Inside ? x0 + 3.5 * length : x0 + (pieces - 1) * runM * length + runM * length / 2;
            parts.Add(G("leaves", S(
                PicKit.El(outx, y, 6, 6, null, Water, 2), PicKit.Ln(outx, y, outx, y + 60, Water, 3),
                PicKit.Tx(outx + 8, y + 56, c.Inside ? "the pipe joins where you click" : "outlet unit", "sm", "start"))));
            return parts;
        }

        // ── The card's own icon and the load's step ─────────────────────

        public static CardPic Icon(string kind)
        {
            // Two paving blocks lie either side of the channel, which spans x 20 to 38 in the
            // icon.
            var p = new List<PicShape> { PicKit.R(4, 9, 16, 4, "#a9a49a", null, 1), PicKit.R(38, 9, 16, 4, "#a9a49a", null, 1) };
            if (kind == "dish")
            {
                var pts = new List<double[]> { new[] { 20.0, 9.0 } };
                // An eight-step half sine, 4.5 units deep.
                for (var i = 1; i <= 8; i++)
                {
                    var f = i / 8.0;
                    pts.Add(new[] { 20 + 18 * f, 9 + Math.Sin(Math.PI * f) * 4.5 });
                }
                pts.Add(new[] { 38.0, 13.0 });
                pts.Add(new[] { 20.0, 13.0 });
                p.Add(PicKit.Poly(pts, "#a9a49a", "#dddddd", 0.5, true));
            }
            else
            {
                // A U body with 2-unit walls and floor.
                p.Add(PicKit.Poly(Pts(20, 9, 20, 23, 38, 23, 38, 9, 36, 9, 36, 21, 22, 21, 22, 9), "#8b9096", null, 1, true));
                if (kind == "slot")
                {
                    p.Add(PicKit.R(20, 9, 8, 2, "#c3c8cc", null, 1));
                    p.Add(PicKit.R(30, 9, 8, 2, "#c3c8cc", null, 1));
                }
                if (kind == "flush")
                    p.Add(PicKit.R(20, 9, 18, 2, "#c3c8cc", null, 1));
                if (kind == "grated")
                    for (double x = 21; x < 37; x += 3)
                        p.Add(PicKit.R(x, 9, 1.4, 3, "#c3c8cc", null, 1));
                if (kind == "kerb")
                    p.Add(PicKit.Poly(Pts(19, 9, 19, 3, 38, 3, 40, 6, 40, 9, 37, 9, 37, 6, 22, 6, 22, 9), "#9a9d9f", null, 1, true));
            }
            // A single part with no keys, so nothing in the icon highlights.
            return new CardPic { Parts = { new PicPart { Shapes = p } } };
        }

        /// <summary>The load class's icon for the card.</summary>
        public static CardPic LoadIcon(string load)
        {
            // A negative rank gives empty text; otherwise the rank indexes ChannelVals.LoadIcon.
            var i = ChannelVals.Rank(load);
            return new CardPic { Parts = { new PicPart { Shapes = new List<PicShape> { PicKit.Tx(29, 17, i < 0 ? "" : ChannelVals.LoadIcon[i], "sm", "middle") } } } };
        }
    }
}
