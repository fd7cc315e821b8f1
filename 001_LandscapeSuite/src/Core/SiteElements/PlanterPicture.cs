/*
 * Draws a planter card as a titled sheet holding either a cross-section or a plan, and also draws
 * a small outline icon for each planter shape. Of sets the title and note, then hands off to
 * Section or Plan, and each of these returns a list of parts. Each part groups its shapes under
 * space-separated keys. Section works out one pixel scale from the box's width, height and depth
 * below ground, then stacks the layers in a fixed order. It measures everything from the ground
 * line, and larger y values lie further down. FaceOf supplies the face's skin thickness, which is
 * added outside the walls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>Any planter, drawn.</summary>
    public static class PlanterPicture
    {
        const string Water = "#7fb7e6";
        /// <summary>
        /// Splits the keys on spaces and drops empty entries, so "drain drainD" gives two keys and
        /// null gives none; the shapes are appended to the new part.
        /// </summary>
        static PicPart G(string keys, IEnumerable<PicShape> shapes) { var g = new PicPart { Keys = (keys ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) }; g.Shapes.AddRange(shapes); return g; }
        /// <summary>
        /// Flattens a mix of single shapes and shape sequences into one list; any item that is
        /// neither, null included, is skipped without error.
        /// </summary>
        static List<PicShape> S(params object[] items) { var l = new List<PicShape>(); foreach (var i in items) { var one = i as PicShape; if (one != null) l.Add(one); else if (i is IEnumerable<PicShape>) l.AddRange((IEnumerable<PicShape>)i); } return l; }
        static string Box(double mm) => MadeUnits.Box(mm);
        /// <summary>
        /// Sets the flag on the same instance and returns it, so a shape can be wrapped inline
        /// inside an S(...) call.
        /// </summary>
        static PicShape Ol(PicShape s) { s.Ol = true; return s; }
        /// <summary>A named finish's tone.</summary>
        static string MatColour(string m) => PicKit.MatColour.TryGetValue(m ?? "", out var c) ? c : "#7f8388";

        /// <summary>The face's tone and texture: a clad face takes its tile size and colour, and a finish only its own skin.</summary>
        static FaceLook FaceOf(PlanterCard p, string cladWords)
        {
            // The finish choice is read before the clad check, so a clad face still carries it.
            var f = new FaceLook { Finish = p.Choice("pn_face") };
            if (p.Clad.Set)
            {
                f.Clad = true;
                // A clad skin is always 40 mm thick, whatever the tile size.
                f.SkinM = 0.04;
                var nums = SiteCard.SizeNums(SizeOfKey(p.Clad.VariantKey));
                // Tile width is the largest number. Tile height is the middle number when there
                // are three or more, otherwise the smaller one, and it is capped at 0.6 m: 600,
                // 300 and 20 give 0.6 by 0.3. With fewer than two numbers the tile size stays at
                // its defaults.
                if (nums.Count >= 2) { f.TileW = nums.Max() / 1000.0; f.TileH = Math.Min(0.6, nums.OrderBy(x => x).ElementAt(nums.Count >= 3 ? 1 : 0) / 1000.0); }
                f.Colour = FaceLook.ColourOf(cladWords);
                // Empty clad words fall back to "clad".
                f.Words = string.IsNullOrEmpty(cladWords) ? "clad" : cladWords;
                return f;
            }
            // Render is 15 mm and paint is 4 mm. Any other finish gives zero, and Section then
            // draws outline markers in place of a skin.
            f.SkinM = f.Finish == "render" ? 0.015 : f.Finish == "paint" ? 0.004 : 0;
            f.Words = SiteVals.Word(WallVals.Finishes, WallVals.FinishWords, f.Finish).ToLowerInvariant();
            return f;
        }

        /// <summary>The size word inside a clad choice's variant key.</summary>
        static string SizeOfKey(string key) { CountEngine.SplitVariantKey(key ?? "", out var a, out _, out _, out _); return a ?? ""; }

        /// <summary>The one title a planter is known by.</summary>
        public static string TitleOf(PlanterCard p)
        {
            // A round box is titled by its diameter; every other shape uses length × width.
            var box = p.Shape == "round" ? "Ø " + Box(p.Dia) : Box(p.L) + " × " + Box(p.Wd);
            // The drain phrase appears only for a positive depth, and any drain other than
            // "gravel" is worded as board.
            var drain = p.DrainD > 0 ? " over " + (p.Drain == "gravel" ? "gravel " : "board ") + Box(p.DrainD) : "";
            return SiteVals.Word(PlanterVals.Builds, PlanterVals.BuildWords, p.BuiltOf) + " · " + box + " × " + Box(p.H) + " " + MadeUnits.Word() + " · soil " + Box(p.SoilInForce) + drain;
        }

        /// <summary>
        /// Any water value not listed reads as "nothing".
        /// </summary>
        static string WaterWords(PlanterCard p) => p.Water == "weeps" ? "weep holes" : p.Water == "outlet" ? "an outlet to the drain" : p.Water == "ground" ? "the ground" : "nothing";

        /// <summary>The whole sheet: a section across the box or its plan.</summary>
        public static CardPic Of(PlanterCard p, bool plan, Looks looks = null)
        {
            var pic = new CardPic();
            // A null card yields an empty sheet with no title or note.
            if (p == null) return pic;
            looks = looks ?? new Looks();
            pic.Title = TitleOf(p);
            pic.Note = (p.OnSlab ? "On a slab" : "Open to the ground") + " · water out by " + WaterWords(p) + (p.Tree.Set ? " · a centre tree" : "");
            if (plan)
            {
                // The plan replaces the note built above for the section.
                pic.Note = "Plan: the box; its inside is an empty bed you plant with the ordinary tools";
                pic.Parts.AddRange(Plan(p));
                return pic;
            }
            pic.Parts.AddRange(Section(p, looks));
            return pic;
        }

        static List<PicPart> Section(PlanterCard p, Looks looks)
        {
            var parts = new List<PicPart>();
            // The clad name from Looks becomes the face's words and colour.
            var f = FaceOf(p, looks.Clad);
            // A seat wins over coping: when Seat is set, the coping is not drawn even if it is
            // chosen.
            bool onSlab = p.OnSlab, seat = p.Seat, coping = !seat && p.CopingPart.Set, tree = p.Tree.Set;
            double m = f.SkinM;
            // The drawn width in metres is the diameter for round, the smaller of length and width
            // for drawn, and the width otherwise, never below 0.3 m.
            double wallM = Math.Max(0.3, (p.Shape == "round" ? p.Dia : p.Shape == "drawn" ? Math.Min(p.L, p.Wd) : p.Wd) / 1000);
            // Floors keep the height at 50 mm or more and the wall at 4 mm or more, so tiny inputs
            // still draw.
            double hM = Math.Max(0.05, p.H / 1000), stM = Math.Max(0.004, p.T / 1000), topSoilM = p.SoilTop / 1000;
            double drainM = p.DrainD / 1000, fromSlabM = p.DugBelow / 1000;
            // Cap thickness is the coping's TopT with a 20 mm minimum, a fixed 50 mm for a seat,
            // or zero.
            double capM = coping ? Math.Max(0.02, p.TopT / 1000) : (seat ? 0.05 : 0);
            // Coping width is its own W when positive, otherwise T plus two overhangs. T 200 with
            // overhang 30 gives 0.26 m, but never less than the wall plus skin plus 40 mm.
            double overM = coping ? Math.Max(stM + m + 0.04, (p.Coping != null && p.Coping.W > 0 ? p.Coping.W : p.T + 2 * p.Overhang) / 1000) : 0;
            // Pixels per metre is the smallest of 150, the width fitting 300 px with 0.5 m spare,
            // and the height fitting below the top margin. For a 1 m wide, 0.5 m tall box on a
            // slab with no tree: 300/1.5 = 200 and 222/0.81 ≈ 274, so the scale is 150.
            double pxPer = Math.Min(150, Math.Min(300 / (wallM + 0.5), (262 - (tree ? 118 : 40)) / (hM + fromSlabM + (onSlab ? 0.25 : 0.15) + 0.06)));
            // topY is the ground line, sitting the height below the top margin, which is 118 px
            // with a tree and 40 px without. Walls are at least 3 px thick, centred on x 180.
            double topY = (tree ? 118 : 40) + hM * pxPer, stPx = Math.Max(3, stM * pxPer), cxp = 180;
            // Outer faces of the structural walls; a face skin is drawn outside these lines.
            double inLo = cxp - wallM * pxPer / 2, inHi = cxp + wallM * pxPer / 2;
            // Inner soil edges, inset from the outer wall lines by the wall thickness and the skin
            // thickness.
            double inl = inLo + stPx + m * pxPer, inr = inHi - stPx - m * pxPer;
            // On a slab the bed rests on the ground line; open to the ground it sits DugBelow plus
            // 60 mm lower.
            double bedTop = onSlab ? topY : topY + fromSlabM * pxPer + 0.06 * pxPer;
            // bottom is the rim line, the height above the ground. mouth is where the walls stop,
            // one cap thickness lower, plus 10 mm under a coping.
            double bottom = topY - hM * pxPer, mouth = bottom + (capM + (coping ? 0.01 : 0)) * pxPer;
            // Paving on both sides stops short of the outer skin, by 8 px on the left and 4 px on
            // the right.
            var baseShapes = S(
                PicKit.Paving(4, topY, inLo - m * pxPer - 8, 0.05 * pxPer, pxPer, 2),
                PicKit.Paving(inHi + m * pxPer + 4, topY, 356 - inHi - m * pxPer - 4, 0.05 * pxPer, pxPer, 3));
            // Earth is drawn only when the box is open to the ground, reaching 0.1 m plus 14 px
            // below the bed.
            if (!onSlab) baseShapes.AddRange(PicKit.Earth(4, topY + 0.05 * pxPer, 352, bedTop - topY + 0.1 * pxPer + 14));
            parts.Add(G("base", baseShapes));
            if (onSlab)
            {
                // A 0.2 m slab runs across the sheet, with a dark strip under the bed's width just
                // above the ground line.
                parts.Add(G("base", S(PicKit.Body("concrete", 4, topY + 0.004 * pxPer, 352, 0.2 * pxPer, pxPer, 9, true), PicKit.R(inl, topY - 3, inr - inl, 3, "#2b2b2b", "#bdbdbd", 0.5), PicKit.OL(4, topY, 352, 0.2 * pxPer), PicKit.Tx(10, topY + 0.2 * pxPer + 12, "the slab (a podium)", "sm", "start"))));
            }
            // The drain layer sits on the bed's base, and its top is aggBottom.
            double aggBottom = bedTop - drainM * pxPer;
            // The soil surface sits SoilTop below the rim.
            double soilStart = bottom + topSoilM * pxPer;
            // Keeps at least 2 px of soil: a drain deeper than the space below the soil surface is
            // cut short at its top.
            if (aggBottom < soilStart + 2) aggBottom = soilStart + 2;
            if (p.Drain == "gravel" && drainM > 0)
            {
                // material in a hole: a field of stones, not one flat block.
                parts.Add(G("drain drainD", S(PicKit.Gravel(inl, aggBottom, inr - inl, drainM * pxPer, 5), PicKit.OL(inl, aggBottom, inr - inl, drainM * pxPer), PicKit.DimV(inr - 10, aggBottom, bedTop, Box(p.DrainD), "l"))));
            }
            // Board drain: a zigzag every 8 px between the drain's top and base. With inl 100 and
            // inr 120, the loop runs at x 100, 108 and 116, putting peaks at 104, 112 and 120.
            if (p.Drain == "board" && drainM > 0)
            {
                // a board over the bed's base.
                var v = new List<double[]> { new double[] { inl, bedTop - 2 } };
                for (double x = inl; x < inr; x += 8) { v.Add(new double[] { x + 4, aggBottom + 2 }); v.Add(new double[] { x + 8, bedTop - 2 }); }
                parts.Add(G("drain drainD", S(PicKit.R(inl, aggBottom, inr - inl, drainM * pxPer, "#232323"), PicKit.Poly(v, null, "#9fb4c4", 1.2, false), PicKit.OL(inl, aggBottom, inr - inl, drainM * pxPer))));
            }
            // Only "none" draws a ghost line; a gravel or board choice with zero depth draws no
            // drain part at all.
            if (p.Drain == "none") parts.Add(G("drain drainD", S(PicKit.GhostLine(inl, aggBottom, inr, aggBottom))));
            // Soil fills from its surface down to the drain's top, and is labelled with
            // SoilInForce.
            parts.Add(G("soil", S(PicKit.Soil(inl, soilStart, inr - inl, aggBottom - soilStart, 7), PicKit.OL(inl, soilStart, inr - inl, aggBottom - soilStart), PicKit.DimV(inl + 14, soilStart, aggBottom, Box(p.SoilInForce), "r"))));
            if (p.HasFabric)
            {
                // The fabric lies on the drain's top, as a dashed line with a wider flagged line
                // under it.
                var fab = PicKit.Ln(inl, aggBottom, inr, aggBottom, "#e9e3c9", 1.6); fab.Dash = new double[] { 6, 3 };
                parts.Add(G("fabric", S(fab, Ol(PicKit.Ln(inl, aggBottom, inr, aggBottom, "#8FC1FF", 4)))));
            }
            else parts.Add(G("fabric", S(PicKit.GhostLine(inl, aggBottom, inr, aggBottom)))); parts.Add(G("soilTop", PicKit.DimV(inr - 4, bottom, soilStart, Box(p.SoilTop), "l")));
            // the bed's own walls.
            var mat = p.BuiltOf;
            // Both legs run from the mouth down to the bed's base, so when the bed is open to the
            // ground they go below the ground line.
            parts.Add(G("mat t", S(
                PicKit.Body(mat, inLo, mouth, stPx, bedTop - mouth, pxPer, 31, true), PicKit.Body(mat, inHi - stPx, mouth, stPx, bedTop - mouth, pxPer, 37, true),
                PicKit.OL(inLo, mouth, stPx, bedTop - mouth), PicKit.OL(inHi - stPx, mouth, stPx, bedTop - mouth))));
            // the clad or painted face outside each leg.
            if (m > 0)
            {
                // The skin covers each leg from the mouth down to the ground line only, never
                // below it.
                parts.Add(G("face", S(
                    WallPicture.Skin(f, inLo - m * pxPer, mouth, m * pxPer, topY - mouth, pxPer, 41, true), WallPicture.Skin(f, inHi, mouth, m * pxPer, topY - mouth, pxPer, 43, true),
                    PicKit.OL(inLo - m * pxPer, mouth, m * pxPer, topY - mouth), PicKit.OL(inHi, mouth, m * pxPer, topY - mouth))));
            }
            else parts.Add(G("face", S(Ol(PicKit.R(inLo - 2, mouth, 3, topY - mouth, null, "#8FC1FF", 2)), Ol(PicKit.R(inHi - 1, mouth, 3, topY - mouth, null, "#8FC1FF", 2)))));
            // the membrane along each wall.
            if (p.HasMembrane)
            {
                var x = new List<PicShape>();
                // on the inside of each wall, from the soil's top down to the bed.
                foreach (var wx in new[] { inLo + stPx + 1.5, inHi - stPx - 1.5 })
                {
                    // Each membrane line is a dashed stroke plus a wider flagged copy, running
                    // from the soil surface to the bed's base.
                    var s = PicKit.Ln(wx, soilStart, wx, bedTop, "#e2c35c", 1.4); s.Dash = new double[] { 5, 3 }; x.Add(s); x.Add(Ol(PicKit.Ln(wx, soilStart, wx, bedTop, "#8FC1FF", 4)));
                }
                // On a slab the membrane also runs under the bed, 1 px above its base.
                if (onSlab) { var bot = PicKit.Ln(inl, bedTop - 1, inr, bedTop - 1, "#e2c35c", 1.4); bot.Dash = new double[] { 5, 3 }; x.Add(bot); }
                parts.Add(G("memb", x));
            }
            else parts.Add(G("memb", S(PicKit.GhostLine(inLo + stPx + 1.5, soilStart, inLo + stPx + 1.5, bedTop), PicKit.GhostLine(inHi - stPx - 1.5, soilStart, inHi - stPx - 1.5, bedTop))));
            if (coping)
            {
                var cop = WallPicture.CopingColour(looks.Coping);
                var x = new List<PicShape>();
                // a sloped blade on each rim.
                foreach (int side in new[] { 0, 1 })
                {
                    // lx is the leg's left edge. inner is the left outer face (inLo) on side 0 and
                    // the right outer face (inHi) on side 1.
                    double lx = side == 0 ? inLo : inHi - stPx, inner = side == 1 ? lx + stPx : lx;
                    // Each blade reaches 20 mm past its outer skin face and runs inward across the
                    // rim by the coping width.
                    double over = overM * pxPer, ox = side == 1 ? inner + m * pxPer - over + 0.02 * pxPer : lx - m * pxPer - 0.02 * pxPer, oy = mouth - 0.01 * pxPer, th = capM * pxPer;
                    // The blade is the full cap thickness at its right end and 72% of it at its
                    // left end, which gives the slope.
                    var blade = new List<double[]> { new[] { ox, oy }, new[] { ox, oy - th * 0.72 }, new[] { ox + over, oy - th }, new[] { ox + over, oy } };
                    // A 10 mm bedding strip over the leg, under the blade.
                    x.Add(PicKit.R(lx, oy, stPx, 0.01 * pxPer, "#b4ab9b"));
                    x.Add(PicKit.Poly(blade, cop, "#eef0f2", 0.8));
                    x.Add(Ol(PicKit.Poly(blade, null, "#8FC1FF", 2)));
                }
                parts.Add(G("coping", x));
            }
            else if (!seat) parts.Add(G("coping", S(PicKit.Ghost(inLo - m * pxPer - 3, bottom - 8, stPx + m * pxPer + 6, 8), PicKit.Ghost(inHi - stPx - 3, bottom - 8, stPx + m * pxPer + 6, 8))));
            if (seat)
            {
                // a plank along each rim.
                var x = new List<PicShape>();
                foreach (double lx in new[] { inLo, inHi - stPx })
                {
                    // The plank is 50 mm thick, hanging down from the rim to fill the gap above
                    // the mouth. It reaches 30 mm past the skin on the outside and past the wall
                    // on the inside.
                    x.Add(PicKit.R(lx - m * pxPer - 0.03 * pxPer, bottom, stPx + m * pxPer + 0.06 * pxPer, 0.05 * pxPer, "#9a7750", "#5d452b", 0.8)); x.Add(PicKit.OL(lx - m * pxPer - 0.03 * pxPer, bottom, stPx + m * pxPer + 0.06 * pxPer, 0.05 * pxPer));
                }
                parts.Add(G("seat", x));
            }
            // the water.
            var wp = new List<PicShape>();
            // Weep holes pass through wall and skin 60 mm above the bed's base and are 35 mm tall;
            // the arrow is drawn on the right side only.
            if (p.Water == "weeps")
            {
                foreach (double x in new[] { inLo - m * pxPer, inHi - stPx })
                {
                    wp.Add(PicKit.R(x, bedTop - 0.06 * pxPer, stPx + m * pxPer, 0.035 * pxPer, "#101418", "#dddddd", 0.6)); wp.Add(PicKit.OL(x, bedTop - 0.06 * pxPer, stPx + m * pxPer, 0.035 * pxPer));
                }
                wp.AddRange(PicKit.Arrow(inHi + m * pxPer + 2, bedTop - 0.045 * pxPer, inHi + m * pxPer + 18, bedTop - 0.02 * pxPer, Water));
            }
            else if (p.Water == "outlet")
            {
                // The outlet pipe drops from the bed's centre: 0.2 m through a slab, or 30 px into
                // the earth, plus 4 px.
                double len = (onSlab ? 0.2 * pxPer : 30) + 4; wp.Add(PicKit.R(cxp - 4, bedTop - 2, 8, len, "#3c4a57", "#e6e6e6", 0.7)); wp.Add(PicKit.OL(cxp - 4, bedTop - 2, 8, len)); wp.Add(PicKit.Tx(cxp + 8, bedTop + 22, "outlet to the drain", "sm", "start"));
            }
            else if (p.Water == "ground")
            {
                // soaking down into the earth.
                wp.AddRange(PicKit.Arrow(cxp - 30, bedTop + 2, cxp - 30, bedTop + 20, Water)); wp.AddRange(PicKit.Arrow(cxp + 30, bedTop + 2, cxp + 30, bedTop + 20, Water));
            }
            else wp.Add(PicKit.Ghost(cxp - 4, bedTop - 2, 8, 20));
            parts.Add(G("water", wp));
            // irrigation: a line along the soil's top, with its emitters.
            string irr = p.Choice("pn_irr");
            // Any irrigation choice other than "none" draws a line with emitters; only "system"
            // adds a label.
            if (irr != "none")
            {
                var x = new List<PicShape> { PicKit.Ln(inl + 4, soilStart + 5, inr - 4, soilStart + 5, "#3b6d93", 1.2) };
                // Emitters start 8 px in and repeat every 14 px. With inl 100 and inr 160 they
                // fall at 108, 122, 136 and 150.
                for (double cx = inl + 8; cx < inr - 4; cx += 14) x.Add(PicKit.El(cx, soilStart + 5, 1.6, 1.6, Water));
                if (irr == "system") x.Add(PicKit.Tx(inr - 4, soilStart + 16, "point to the system", "sm", "end"));
                parts.Add(G("irr", x));
            }
            else parts.Add(G("irr", S(PicKit.GhostLine(inl + 4, soilStart + 5, inr - 4, soilStart + 5))));
            // Coping lights need a coping; when there is none they fall through to the uplight
            // test and then to the ghosts.
            if (p.Led == "coping" & coping) parts.Add(G("led", S(PicKit.Glow(inLo - m * pxPer - 4, mouth + 10, 10, 18), PicKit.Glow(inHi + m * pxPer + 4, mouth + 10, 10, 18))));
            else if (p.Led == "uplight") parts.Add(G("led", S(PicKit.Glow(cxp + 30, soilStart - 30, 12, 34), PicKit.R(cxp + 26, soilStart - 5, 8, 6, "#cfcfcf"))));
            else parts.Add(G("led", S(PicKit.Ghost(inLo - m * pxPer - 9, mouth + 2, 10, 16), PicKit.Ghost(inHi + m * pxPer - 1, mouth + 2, 10, 16))));
            // the tree, or the bed's plants.
            if (tree) parts.Add(G("tree", S(PicKit.R(cxp - 3, soilStart - 70, 6, 72, "#6b5034"), PicKit.El(cxp, soilStart - 92, 42, 42, "#4f7a46", "#7fae73"), PicKit.El(cxp, soilStart + 16, 26, 14, "#5e4a33", "#8a6d4c"), PicKit.OL(cxp - 44, soilStart - 136, 88, 166), PicKit.Tx(cxp + 48, soilStart - 110, string.IsNullOrEmpty(looks.Tree) ? "its centre tree" : looks.Tree, "sm", "start"))));
            else parts.Add(G("plants", S(PicKit.El(cxp - 40, soilStart - 10, 12, 12, "#4f7a4655", "#7fae73", 0.8), PicKit.El(cxp - 10, soilStart - 13, 15, 15, "#4f7a4655", "#7fae73", 0.8), PicKit.El(cxp + 24, soilStart - 9, 11, 11, "#4f7a4655", "#7fae73", 0.8), PicKit.Tx(cxp, soilStart - 34, "you plant the bed inside", "sm", "middle"), PicKit.Ghost(cxp - 44, soilStart - 136, 88, 140))));
            // Only boxes under 150 mm tall get the paving-water note; any choice other than
            // channel or refuses reads "accepted".
            if (p.H < 150) { var pave = p.Choice("pn_pave"); parts.Add(G("pave", S(PicKit.Arrow(20, topY - 6, inLo - 6, topY - 2, Water), PicKit.Tx(20, topY - 12, "paving water: " + (pave == "channel" ? "a channel at its edge" : pave == "refuses" ? "kept out" : "accepted"), "sm", "start")))); }
            // The height dimension sits right of the face, held inside x 352.
            parts.Add(G("h", PicKit.DimV(Math.Min(352, inHi + m * pxPer + 26), bottom, topY, Box(p.H), "r")));
            // the footprint, below the base.
            parts.Add(G("size shape", PicKit.DimH(topY + (onSlab ? 0.2 * pxPer : fromSlabM * pxPer + 0.1 * pxPer) + 22, inLo - m * pxPer, inHi + m * pxPer, (p.Shape == "round" ? "Ø " : "") + Box(wallM * 1000), false)));
            return parts;
        }

        static List<PicPart> Plan(PlanterCard p)
        {
            var parts = new List<PicPart>();
            // Sizes in metres are floored at 0.3 m, and the L leg at 0.1 m.
            double L = Math.Max(0.3, p.L / 1000), W = Math.Max(0.3, p.Wd / 1000), dia = Math.Max(0.3, p.Dia / 1000), legW = Math.Max(0.1, p.LegW / 1000);
            // Scale fits the largest side into 280 px, capped at 90 px per metre. The diameter
            // counts only for round boxes, so a 4 m by 2 m box gets 70.
            double cx = 180, cy = 150, scale = Math.Min(90, 280 / Math.Max(L, Math.Max(W, p.Shape == "round" ? dia : 0)));
            // Wall thickness in pixels is at least 2.
            double st = Math.Max(2, p.T / 1000 * scale);
            string mat = MatColour(p.BuiltOf), soil = "#4e3c2a";
            var shape = new List<PicShape>();
            switch (p.Shape)
            {
                case "round":
                    {
                        double outer = dia * scale / 2;
                        shape.Add(PicKit.El(cx, cy, outer, outer, mat, "#e6e6e6"));
                        // The inner circle keeps a radius of at least 1 px.
                        shape.Add(PicKit.El(cx, cy, Math.Max(1, outer - st), Math.Max(1, outer - st), soil, "#e6e6e6", 0.8)); break;
                    }
                case "l":
                    {
                        // The leg width cannot exceed the smaller outer side.
                        double ow = L * scale, oh = W * scale, lw = Math.Min(Math.Min(ow, oh), legW * scale);
                        double left = cx - ow / 2, top = cy - oh / 2;
                        // Six corners: a full-width arm along the top and a full-height arm down
                        // the left.
                        shape.Add(PicKit.Poly(new[] { new[] { left, top }, new[] { left + ow, top }, new[] { left + ow, top + lw }, new[] { left + lw, top + lw }, new[] { left + lw, top + oh }, new[] { left, top + oh } }, mat, "#e6e6e6"));
                        // The soil outline repeats the six corners inset by the wall thickness.
                        shape.Add(PicKit.Poly(new[] { new[] { left + st, top + st }, new[] { left + ow - st, top + st }, new[] { left + ow - st, top + lw - st }, new[] { left + lw - st, top + lw - st }, new[] { left + lw - st, top + oh - st }, new[] { left + st, top + oh - st } }, soil, "#e6e6e6", 0.8)); break;
                    }
                case "drawn":
                    {
                        // A drawn shape ignores the card's sizes. The points are stretched 1.25
                        // wide and 0.85 tall around the centre.
                        Func<double, double, double[]> lay = (a, r) => new[] { cx + Math.Cos(a) * r * 1.25, cy + Math.Sin(a) * r * 0.85 };
                        var outer = new List<double[]>(); var inner = new List<double[]>();
                        for (int i = 0; i < 24; i++) { double a = 2 * Math.PI * i / 24, r = 100 + 14 * Math.Sin(3 * a) + 8 * Math.Cos(2 * a); outer.Add(lay(a, r)); inner.Add(lay(a, r - 12)); }
                        shape.Add(PicKit.Poly(outer, mat, "#e6e6e6"));
                        shape.Add(PicKit.Poly(inner, soil, "#e6e6e6", 0.8)); break;
                    }
                // Any shape not named above draws as a rectangle.
                default:
                    {
                        double ow = L * scale, oh = W * scale;
                        shape.Add(PicKit.R(cx - ow / 2, cy - oh / 2, ow, oh, mat, "#e6e6e6"));
                        shape.Add(PicKit.R(cx - ow / 2 + st, cy - oh / 2 + st, Math.Max(1, ow - 2 * st), Math.Max(1, oh - 2 * st), soil, "#e6e6e6", 0.8)); break;
                    }
            }
            parts.Add(G("shape size mat", shape));
            // the centre tree.
            if (p.Tree.Set)
            {
                parts.Add(G("tree", S(PicKit.El(cx, cy, 34, 34, "#4f7a4688", "#7fae73"), PicKit.El(cx, cy, 3, 3, "#6b5034"))));
            }
            // A part with no keys holds the caption under the plan.
            parts.Add(G("", S(PicKit.Tx(cx, 290, p.Shape == "drawn" ? "any closed line you draw or pick" : "placed by a click; Turn on the tab", "sm", "middle"))));
            return parts;
        }

        /// <summary>A small outline of a planter in its shape: a box, an L, round or freeform.</summary>
        public static CardPic Icon(string shape)
        {
            // Icons use fixed pixel coordinates centred near (29, 13) and take no sizes from a
            // card.
            var s = new List<PicShape>();
            switch (shape)
            {
                case "round":
                    s.Add(PicKit.El(29, 13, 10, 10, null, "#c8ced3", 2.5));
                    break;
                case "l":
                    s.Add(PicKit.Poly(new[] { new[] { 14.0, 3 }, new[] { 44.0, 3 }, new[] { 44.0, 11 }, new[] { 24.0, 11 }, new[] { 24.0, 24 }, new[] { 14.0, 24 } }, null, "#c8ced3", 2.5));
                    break;
                case "drawn":
                    var z = new List<double[]>();
                    for (int i = 0; i < 16; i++)
                    {
                        // Sixteen points with a three-lobed ripple of 2.5 px, stretched 1.7 wide
                        // and 0.95 tall.
                        double a = 2 * Math.PI * i / 16, r = 10 + 2.5 * Math.Sin(3 * a);
                        z.Add(new[] { 29 + Math.Cos(a) * r * 1.7, 13 + Math.Sin(a) * r * 0.95 });
                    }
                    s.Add(PicKit.Poly(z, null, "#c8ced3", 2.5));
                    break;
                default:
                    s.Add(PicKit.R(9, 5, 40, 16, null, "#c8ced3", 2.5));
                    break;
            }
            // The icon is a single part with no keys.
            return new CardPic { Parts = { new PicPart { Shapes = s } } };
        }

        /// <summary>The names of a planter's coping, cladding and tree.</summary>
        public sealed class Looks { public string Coping = "", Clad = "", Tree = ""; }
    }

    /// <summary>A planter tab's chosen numbers, off the field.</summary>
    public sealed class PlanterTabValues
    {
        public int OutlineSide;
        public int LineSide;
        public double FixedDeg;
        /// <summary>
        /// Way starts as "point" until the tab sets it.
        /// </summary>
        public string Way = "point";
    }
}
