/*
 * Draws a retaining wall or seat as a CardPic, in one of two forms taken from a WallCard: a
 * cross-section with a head-on view of one face beside it, or a plan of an L-shaped run. FaceOf
 * reads each face's cladding or finish once, and Skin turns that look into shapes, both in the
 * section and in the face view. Every drawing step builds shapes with PicKit, flattens them with S
 * and wraps them with G into keyed parts, appended to pic.Parts in drawing order. The section's
 * sizes all come from one scale, K, in drawing units per metre, and y grows downward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// The section and the plan of a retaining wall or a seat, drawn from its card.
    /// </summary>
    public static class WallPicture
    {
        /// <summary>
        /// Caller-supplied wording, which Of replaces with an empty instance when null. CladA and
        /// CladB become FaceOf's cladWords, and Coping overrides the card's coping name in the note
        /// and in the coping colour.
        /// </summary>
        public sealed class Looks
        {
            public string CladA = "";      // the card's own words
            public string CladB = "";
            public string Coping = "";
            public string SeatTop = "";
            public Looks() { }
        }

        /// <summary>
        /// Splits keys on spaces and drops empty entries, so "coping seat" gives two keys and null
        /// or "" gives none. The shapes keep their order.
        /// </summary>
        static PicPart G(string keys, IEnumerable<PicShape> shapes)
        {
            var part = new PicPart { Keys = (keys ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) };
            part.Shapes.AddRange(shapes);
            return part;
        }

        /// <summary>
        /// Flattens single shapes and shape sequences into one list, keeping their order. Anything
        /// else, null included, is skipped because it matches neither pattern.
        /// </summary>
        static List<PicShape> S(params object[] items)
        {
            var outP = new List<PicShape>();
            foreach (var x in items)
            {
                if (x is PicShape p) outP.Add(p);
                else if (x is IEnumerable<PicShape> e) outP.AddRange(e);
            }
            return outP;
        }

        /// <summary>
        /// Takes metres and hands millimetres to MadeUnits.Box.
        /// </summary>
        static string Box(double m) { return MadeUnits.Box(m * 1000d); }

        /// <summary>One face's look, read off the card: a clad look, or the wall's finish
        /// for whatever is not. Shared by the section, the plan and the face view.</summary>
        public static FaceLook FaceOf(WallCard w, string which, string cladWords)
        {
            // Any value of which other than "A" reads face B. The skin thickness is held in
            // millimetres on the card and kept here in metres.
            var c = which == "A" ? w.CladA : w.CladB;
            var finish = w.Choice(which == "A" ? "wall_face_a" : "wall_face_b");
            var f = new FaceLook { Finish = finish, SkinM = (which == "A" ? w.SkinA : w.SkinB) / 1000d };
            if (c.Set)
            {
                f.Clad = true;
                // Only the size and colour parts of the variant key are used. The sizes are sorted
                // largest first, so numbers 300 and 600 give TileW 0.6 and TileH 0.3. A single 450
                // gives 0.45 by 0.3, a single 200 gives 0.2 by 0.2, and with no numbers the
                // FaceLook tile defaults stay.
                CountEngine.SplitVariantKey(c.VariantKey ?? "", out string szPart, out _, out _, out string colPart);
                var nums = SiteCard.SizeNums(szPart).OrderByDescending(x => x).ToList();
                if (nums.Count >= 2) { f.TileW = nums[0] / 1000d; f.TileH = nums[1] / 1000d; }
                else if (nums.Count == 1)
                {
                    f.TileW = nums[0] / 1000d;
                    f.TileH = Math.Min(0.3, nums[0] / 1000d);
                }
                // The colour is taken from the caller's words joined with the variant's colour
                // part. Words falls back to "clad" when the caller gave nothing.
                f.Colour = FaceLook.ColourOf(cladWords + " " + colPart);
                f.Words = (cladWords ?? "").Length > 0 ? cladWords : "clad";
            }
            else f.Words = SiteVals.Word(WallVals.Finishes, WallVals.FinishWords, finish).ToLowerInvariant();
            return f;
        }

        /// <summary>The cladding skin, or a plain face wearing its finish. Shared by both faces and the face view.</summary>
        internal static List<PicShape> Skin(FaceLook f, double x, double y, double w, double h, double K, long seed, bool cut)
        {
            // Tiles are clipped to the face rectangle. The edge rectangle is added last so it is
            // drawn over the tile joints.
            if (f.Clad)
            {
                var tiles = PicKit.Tiles(x, y, w, h, K, f.TileW, f.TileH, f.Colour, seed, cut);
                var cl = new double[] { x, y, w, h };
                foreach (var t in tiles) t.Clip = cl;
                tiles.Add(PicKit.R(x, y, w, h, null, "#e8ecef", 0.8));                          // the finish's own edge, above its joints
                return tiles;
            }
            // Render is a base fill plus one dot for every 6 square drawing units, so a 60 by 120
            // face gets 1200 dots, placed from an Rng built on the caller's seed and clipped to
            // the face.
            if (f.Finish == "render")
            {
                var rg = new PicKit.Rng(seed);
                var s = new List<PicShape> { PicKit.R(x, y, w, h, "#cfc6b6") };
                for (int i = 0; i < w * h / 6d; i++)
                    s.Add(PicKit.El(x + rg.Next() * w, y + rg.Next() * h, 0.5, 0.5, "#a89f8f", null, 1d));
                var cl = new double[] { x, y, w, h };
                foreach (var p in s) p.Clip = cl;
                return s;
            }
            // Paint is one flat fill. Any other unclad finish returns no shapes, so whatever the
            // caller drew underneath shows.
            if (f.Finish == "paint") return new List<PicShape> { PicKit.R(x, y, w, h, "#e3dccb") };
            return new List<PicShape>();                                            // board, stone: the body is it
        }

        /// <summary>The cap and the seat read as different things: a precast coping is
        /// concrete grey, a stone coping is stone colour.</summary>
        internal static string CopingColour(string words)
        {
            // Concrete or precast wording wins outright. Otherwise a ColourOf result of #9a9a94 is
            // swapped for #aaa398, and any other result is kept.
            var low = (words ?? "").ToLowerInvariant();
            if (low.Contains("concrete") || low.Contains("precast")) return "#9a9d9f";
            var c = FaceLook.ColourOf(words);
            return c == "#9a9a94" ? "#aaa398" : c;
        }

        /// <summary>
        /// A null card gives an empty picture. With plan set, the title is kept, the note is
        /// replaced and Plan draws everything else.
        /// </summary>
        public static CardPic Of(WallCard w, bool plan, Looks looks = null)
        {
            looks = looks ?? new Looks();
            var pic = new CardPic();
            if (w == null) return pic;

            var fa = FaceOf(w, "A", looks.CladA);
            var fb = FaceOf(w, "B", looks.CladB);
            var built = w.BuiltOf;
            var builtW = SiteVals.Word(WallVals.Builds, WallVals.BuildWords, built);
            var hasCoping = w.TopKind == "coping";
            var seat = w.Seat;
            var retains = w.Retaining;
            var dpc = w.Dpc;

            var hM = w.H / 1000d;
            var tM = w.T / 1000d;
            var soilM = 0.15;
            var foot = w.FootingD / 1000d;
            var footW = w.FootingW / 1000d;
            var skinA = fa.SkinM;
            var skinB = fb.SkinM;
            // With no positive coping width on the card, the coping covers thickness plus both
            // skins plus 0.05 m. For example, T 215 with skins 0.02 and 0 gives 0.285 m. The top
            // thickness is at least 0.02 m for a coping or a chosen seat top, 0.05 m for a seat
            // without one, and 0 otherwise; the 0.01 m setback exists only under a coping.
            var copW = hasCoping ? (w.Coping != null && w.Coping.W > 0d ? w.Coping.W / 1000d : tM + skinA + skinB + 0.05) : 0d;
            var topT = hasCoping ? Math.Max(0.02, w.TopT / 1000d) : (seat ? (w.SeatTop.Set ? Math.Max(0.02, w.SeatTopT / 1000d) : 0.05) : 0d);
            var setback = hasCoping ? 0.01 : 0d;
            var soilH = w.SoilH / 1000d;

            pic.Title = builtW + " · " + Box(tM) + " × " + Box(hM) + " " + MadeUnits.Word() + (retains ? " · retains " + Box(soilH) : "");
            pic.Note = "Face A " + fa.Words + " · Face B " + fb.Words + (hasCoping ? " · coping " + ((looks.Coping ?? "").Length > 0 ? looks.Coping : (w.Coping != null ? w.Coping.Name : "")) : (seat ? " · seat top" : " · no coping"));

            if (plan)
            {
                pic.Note = "Plan: a run with a corner and an open end · " + (w.JointsEvery > 0d ? "joints every " + MadeUnits.Words(w.JointsEvery) : "no movement joints");
                Plan(pic, w, fa, copW);
                return pic;
            }

            var o = pic.Parts;
            // Fits wall height, a 0.15 m soil allowance, footing depth and 0.08 m into 248 units,
            // capped at 215. For example, h 1.0 and footing 0.3 give 248/1.53 ≈ 162.1, while h 0.5
            // and footing 0.2 give 266.7, which is capped to 215.
            var K = Math.Min(215d, 248d / (hM + soilM + foot + 0.08));
            var x0 = 30d;
            // yTop is the ground line, since the wall's top lies at yTop − hM·K (botY). gy is the
            // section's horizontal centre, not a y value.
            var yTop = x0 + hM * K;
            var gy = 92d;
            var bx0 = gy - tM * K / 2d;
            var bx1 = gy + tM * K / 2d;
            // The body's top sits below the wall top by the cap thickness plus setback. With a DPC
            // it drops 2.5 units more, which leaves room for the 2.5-unit DPC strip drawn above
            // it.
            var exTop = yTop - (hM - topT - setback) * K + (dpc ? 2.5 : 0d);
            // Retained soil is kept at least 0.05 m below the wall top.
            var soilTop = yTop - Math.Min(soilH, hM - 0.05) * K;
            var baseY = yTop + soilM * K;
            var fY = baseY + foot * K;
            var exL = bx0 - skinA * K;
            var exR = bx1 + skinB * K;

            // The earth band and ground lines stop at the outer faces, so the wall stands clear of
            // them.
            o.Add(G("base", S(PicKit.Earth(6, yTop, 184, fY + 10 - yTop), PicKit.Ln(6, yTop, exL, yTop, "#b9b2a4", 1.4), PicKit.Ln(exR, yTop, 190, yTop, "#b9b2a4", 1.4))));

            List<PicShape> soilDims = null;
            if (retains)
            {
                // Soil sits on face A's side only when Retains is "a"; any other value puts it on
                // B's side. Its dimension is held back and added at the end, so it lies over the
                // rest of the drawing.
                var onA = w.Retains == "a";
                var sX = onA ? 6d : exR;
                var sR = onA ? exL : 190d;
                o.Add(G("soil", S(PicKit.Soil(sX, soilTop, sR - sX, yTop - soilTop, 7), PicKit.Earth(sX, soilTop, sR - sX, yTop - soilTop), PicKit.Ln(sX, soilTop, sR, soilTop, "#b9b2a4", 1.4), PicKit.OL(sX, soilTop, sR - sX, yTop - soilTop))));
                soilDims = PicKit.DimV(onA ? 12 : 184, soilTop, yTop, Box(soilH), onA ? "r" : "l");
                var drX = onA ? exL - 0.30 * K : exR;
                // The drain is a 0.30 m gravel strip against the retained face, with a pipe near
                // its base. Without a drain, a translucent dark box covers the strip instead of
                // removing it.
                var drain = S(PicKit.Gravel(drX, soilTop + 0.08 * K, 0.30 * K, baseY - soilTop - 0.08 * K, 3), PicKit.El(drX + 0.15 * K, baseY - 0.06 * K, 0.05 * K, 0.05 * K, "#2b2f33", "#e6e6e6", 1.2));
                drain.Add(Ol(PicKit.El(drX + 0.15 * K, baseY - 0.06 * K, 0.05 * K, 0.05 * K, null, "#8FC1FF", 2)));
                if (!w.Drain) drain.Add(PicKit.R(drX, soilTop, 0.30 * K, baseY - soilTop, "#1f262cbb"));
                o.Add(G("drain", drain));
                // The membrane line runs 1.5 units outside the retained face. The ghost drawn when
                // there is no membrane still carries the "memb" key.
                var memX = onA ? exL - 1.5 : exR + 1.5;
                if (w.Membrane)
                {
                    var tape = PicKit.Ln(memX, baseY, memX, soilTop, "#e2c35c", 1);
                    tape.Dash = new double[] { 5, 3 };
                    o.Add(G("memb", S(PicKit.Ln(memX, baseY, memX, soilTop, "#111111", 3), tape, Ol(PicKit.Ln(memX, baseY, memX, soilTop, "#8FC1FF", 4)))));
                }
                else
                    o.Add(G("memb", S(PicKit.GhostLine(memX, baseY, memX, soilTop))));
                // The weep band is 0.04 m high and runs from 0.075 m to 0.115 m above ground. Its
                // arrow points out of the open face and falls 4 units.
                var weepY = yTop - 0.075 * K - 0.04 * K;
                if (w.Weeps)
                {
                    var fromX = onA ? exR + 2 : exL - 2;
                    var toX = onA ? exR + 16 : exL - 16;
                    o.Add(G("weeps", S(PicKit.R(exL, weepY, exR - exL, 0.04 * K, "#15191c", "#e6e6e6", 0.8), PicKit.OL(exL, weepY, exR - exL, 0.04 * K), Arrow(fromX, weepY + 0.02 * K, toX, weepY + 0.02 * K + 4, "#7fb7e6"))));
                }
                else o.Add(G("weeps", S(PicKit.Ghost(exL, weepY, exR - exL, 0.04 * K)))); // no weeps: gated off
            }

            // The footing is centred on gy, with a width dimension below it and a depth dimension
            // to its right.
            o.Add(G("foot", S(PicKit.Body("concrete", gy - footW * K / 2, baseY, footW * K, foot * K, K, 11, true), PicKit.OL(gy - footW * K / 2, baseY, footW * K, foot * K), PicKit.DimH(fY + 11, gy - footW * K / 2, gy + footW * K / 2, Box(footW), false), PicKit.DimV(gy + footW * K / 2 + 8, baseY, fY, Box(foot), "r"))));
            // The body runs from exTop down to baseY, below ground, to meet the footing.
            o.Add(G("mat", S(PicKit.Body(built, bx0, exTop, bx1 - bx0, baseY - exTop, K, 21, true), PicKit.OL(bx0, exTop, bx1 - bx0, baseY - exTop))));
            // Skins reach 0.05 m below ground. With no skin, a thin 4-unit flagged bar marks the
            // body edge instead.
            if (skinA > 0d)
                o.Add(G("faceA", S(Skin(fa, exL, exTop, skinA * K, yTop - exTop + 0.05 * K, K, 31, true), PicKit.OL(exL, exTop, skinA * K, yTop - exTop + 0.05 * K))));
            else
                o.Add(G("faceA", S(Ol(PicKit.R(bx0 - 2, exTop, 4, yTop - exTop, null, "#8FC1FF", 2)))));
            if (skinB > 0d)
                o.Add(G("faceB", S(Skin(fb, bx1, exTop, skinB * K, yTop - exTop + 0.05 * K, K, 41, true), PicKit.OL(bx1, exTop, skinB * K, yTop - exTop + 0.05 * K))));
            else
                o.Add(G("faceB", S(Ol(PicKit.R(bx1 - 2, exTop, 4, yTop - exTop, null, "#8FC1FF", 2)))));
            o.Add(G("", S(PicKit.Tx(exL - 4, yTop - 8, "A", "fa", "end"), PicKit.Tx(exR + 4, yTop - 8, "B", "fa", "start"))));

            // The base DPC sits 0.15 m above ground. BaseSection's gy and baseY parameters receive
            // the ground line and this level.
            var baseDpcTop = yTop - 0.15 * K;
            o.Add(G("basedpc", BaseSection(w.BaseKind, bx0, bx1, exL, exR, yTop, baseDpcTop, K)));
            // topY undoes the DPC offset, giving the DPC's top where the cap starts. botY is the
            // wall's top.
            var topY = exTop - (dpc ? 2.5 : 0d);
            var botY = yTop - hM * K;
            if (dpc) o.Add(G("dpc", S(PicKit.R(exL, exTop - 2.5, exR - exL, 2.5, "#0d0d0d", "#c9c9c9", 0.6), PicKit.OL(exL, exTop - 2.5, exR - exL, 2.5))));
            else o.Add(G("dpc", S(PicKit.GhostLine(exL, exTop - 1.5, exR, exTop - 1.5))));

            // Built from the caller's coping words and the card's coping name. It is shared by the
            // section's coping and the face view's coping.
            var copingCol = CopingColour((looks.Coping ?? "") + " " + (w.Coping != null ? w.Coping.Name : ""));
            if (hasCoping)
            {
                var copX0 = gy - copW * K / 2;
                var copX1 = gy + copW * K / 2;
                var copTop = topY - setback * K;
                // The coping outline sits on the setback strip. A flagged copy of the same outline
                // is drawn over it, and the width dimension sits 8 units above the wall top.
                var col = CopingShape(w, copX0, copX1, copTop, topT * K, K);
                var drip = PicKit.Poly(col, null, "#8FC1FF", 2, true); drip.Ol = true;
                o.Add(G("coping", S(PicKit.R(exL, copTop, exR - exL, setback * K, "#b4ab9b", null, 1), PicKit.Poly(col, copingCol, "#eef0f2", 0.9, true), drip, PicKit.DimH(botY - 8, copX0, copX1, Box(copW) + " coping", true))));
            }
            else if (seat)
            {
                // The seat is four boards across thickness plus skins plus 0.08 m. Each board is
                // inset 0.5 and drawn 1 unit narrower so gaps show. Without a chosen seat top, the
                // boards become dashed, unfilled flagged outlines.
                var capW = tM + skinA + skinB + 0.08;
                var capX0 = gy - capW * K / 2;
                var timber = new List<PicShape>();
                for (int i = 0; i < 4; i++)
                    timber.Add(PicKit.R(capX0 + i * capW * K / 4 + 0.5, botY, capW * K / 4 - 1, topT * K, "#9a7750", "#5d452b", 0.6));
                if (!w.SeatTop.Set) foreach (var t in timber) { t.Fill = null; t.Stroke = "#8FC1FF"; t.Ol = true; t.Dash = new double[] { 3, 2 }; }
                timber.Add(PicKit.OL(capX0, botY, capW * K, topT * K));
                o.Add(G("seat", timber));
            }
            else o.Add(G("coping seat", S(PicKit.Ghost(gy - (tM + skinA + skinB + 0.05) * K / 2, botY - 0.05 * K, (tM + skinA + skinB + 0.05) * K, 0.05 * K))));

            // The height dimension sits 14 units left of the widest of the footing, the wall and,
            // under a coping, the larger of the coping width and thickness + 0.1.
            o.Add(G("h", PicKit.DimV(gy - Math.Max(footW, hasCoping ? Math.Max(copW, tM + 0.1) : tM) * K / 2 - 14, botY, yTop, Box(hM), "l")));
            o.Add(G("t", PicKit.DimH(baseY - 0.06 * K, bx0, bx1, Box(tM), false)));

            // the open face, seen head on
            var onA2 = w.Retains != "a";
            var faceIsA = onA2;
            var endFace = faceIsA ? fa : fb;
            // The face view always spans x 210 to 352, so exDepth is 142 units whatever the wall's
            // length.
            var ex0 = 210d;
            var exWidth = 352d;
            var exDepth = exWidth - ex0;
            o.Add(G("", S(PicKit.Tx(ex0, x0 - 14, faceIsA ? "Face A, seen" : "Face B, seen · A holds soil", "cap", "start"))));
            o.Add(G("base", S(PicKit.Earth(ex0 - 4, yTop, exDepth + 8, fY + 10 - yTop), PicKit.Ln(ex0 - 4, yTop, exWidth + 4, yTop, "#b9b2a4", 1.4))));
            // The footing is drawn dashed and starts 0.15 m left of the view.
            var endFoot = PicKit.R(ex0 - 0.15 * K, baseY, exDepth + 0.15 * K, foot * K, null, "#aeb4ba", 1d);
            endFoot.Dash = new double[] { 4, 3 };
            o.Add(G("foot", S(endFoot, PicKit.OL(ex0 - 0.15 * K, baseY, exDepth + 0.15 * K, foot * K))));
            List<PicShape> endBody;
            // A clad face draws uncut tiles. An unclad one draws the material with its finish over
            // it, except board, which swaps in a concrete body with a line every 0.1 m up from the
            // ground.
            if (endFace.Clad)
                endBody = Skin(endFace, ex0, exTop, exDepth, yTop - exTop, K, 51, false);
            else
            {
                endBody = PicKit.Body(built, ex0, exTop, exDepth, yTop - exTop, K, 61, false);
                if (endFace.Finish == "paint") { var pt = PicKit.R(ex0, exTop, exDepth, yTop - exTop, "#e3dccb"); pt.Opacity = 0.86; endBody.Add(pt); }
                if (endFace.Finish == "render") endBody.AddRange(Skin(new FaceLook { Finish = "render" }, ex0, exTop, exDepth, yTop - exTop, K, 71, false));
                if (endFace.Finish == "board") { endBody = PicKit.Body("concrete", ex0, exTop, exDepth, yTop - exTop, K, 81, false); for (double yy = yTop; yy > exTop; yy -= 0.1 * K) endBody.Add(PicKit.Ln(ex0, yy, exWidth, yy, "#00000055", 1)); }
            }
            endBody.Add(PicKit.OL(ex0, exTop, exDepth, yTop - exTop));
            // An unclad face also carries "mat", because its material is what shows.
            o.Add(G((faceIsA ? "faceA" : "faceB") + (endFace.Clad ? "" : " mat"), endBody));
            // The end strip always uses face A's skin, or 0.02 m without one, and is at least 3
            // units wide. For example, K 160 with no skin gives 3.2.
            var endStrip = Math.Max(3, (skinA > 0d ? skinA : 0.02) * K);
            // Clad ends reuse the face's look, or render when the face is unclad. Bare ends get a
            // translucent shade.
            var endOn = w.EndsClad ? Skin(endFace.Clad ? endFace : new FaceLook { Finish = "render" }, ex0, exTop, endStrip, yTop - exTop, K, 91, true) : S(PicKit.R(ex0, exTop, endStrip, yTop - exTop, "#00000030"));
            o.Add(G("ends", S(endOn, PicKit.OL(ex0, exTop, endStrip, yTop - exTop), PicKit.Tx(ex0 + 2, yTop + 26, "open end", "sm", "start"))));
            // A single sample joint is placed 70% across the view.
            var jX = ex0 + exDepth * 0.7;
            if (w.JointsEvery > 0d)
                o.Add(G("joints", S(PicKit.R(jX - 1.5, exTop, 3, yTop - exTop, "#141414"), PicKit.OL(jX - 1.5, exTop, 3, yTop - exTop), PicKit.Tx(jX, yTop + 13, "joint · every " + MadeUnits.Box(w.JointsEvery), "sm", "middle"))));
            else o.Add(G("joints", S(PicKit.GhostLine(jX, exTop, jX, yTop), Ol(PicKit.Tx(jX, yTop + 13, "no joints", "sm", "middle")))));

            // Weep holes sit at least 4 units apart. For example, WeepEvery 900 with K 160 spaces
            // them 144 apart from x 242, so only one fits before 352.
            if (retains && w.Weeps) { var wp = new List<PicShape>(); for (double xx = ex0 + 0.2 * K; xx < exWidth; xx += Math.Max(4, w.WeepEvery / 1000d * K)) wp.Add(PicKit.R(xx - 0.02 * K, yTop - 0.115 * K, 0.04 * K, 0.04 * K, "#101010", "#d0d0d0", 0.6)); o.Add(G("weeps", wp)); }

            // Engineering-brick courses are drawn only on an unclad face. Behind cladding they
            // become a ghost with a note.
            o.Add(G("basedpc", BaseFace(w.BaseKind, endFace.Clad, ex0, exWidth, yTop, yTop - 0.15 * K, K)));

            if (dpc) o.Add(G("dpc", S(PicKit.R(ex0, exTop - 2.5, exDepth, 2.5, "#0d0d0d", "#c9c9c9", 0.6), PicKit.OL(ex0, exTop - 2.5, exDepth, 2.5))));
            if (hasCoping)
            {
                // For example, a 0.285 m coping on a 0.215 m wall overhangs 0.035 m each side. The
                // cap reaches that far left of the view, from the wall top down to the setback
                // line.
                var ex = (copW - tM) / 2 * K; // the coping's overhang
                o.Add(G("coping", S(PicKit.R(ex0 - ex, botY, exDepth + ex, topY - setback * K - botY, copingCol, "#eef0f2", 0.9), PicKit.Ln(ex0 - ex + 3, topY - setback * K + 1.5, exWidth, topY - setback * K + 1.5, "#00000088"), PicKit.Speckle(ex0 - ex, botY, exDepth + ex, topY - setback * K - botY, 5), PicKit.OL(ex0 - ex, botY, exDepth + ex, topY - setback * K - botY))));
            }
            else if (seat && w.SeatTop.Set)
                o.Add(G("seat", S(PicKit.R(ex0 - 0.04 * K, botY, exDepth + 0.04 * K, topT * K, "#9a7750", "#5d452b", 0.8), PicKit.OL(ex0 - 0.04 * K, botY, exDepth + 0.04 * K, topT * K))));
            // Added last so the soil dimension lies on top.
            if (soilDims != null) o.Add(G("soil", soilDims));
            return pic;
        }

        /// <summary>
        /// Sets the flag on the same shape and returns it, so it can be used inline.
        /// </summary>
        static PicShape Ol(PicShape s) { s.Ol = true; return s; }

        /// <summary>
        /// The head is a filled triangle with 5-unit sides set 0.45 rad either side of the line,
        /// pointing back from the tip.
        /// </summary>
        static List<PicShape> Arrow(double x1, double y1, double x2, double y2, string col)
        {
            var a = Math.Atan2(y2 - y1, x2 - x1);
            var h = 5.0;
            return S(PicKit.Ln(x1, y1, x2, y2, col, 1.2),
                PicKit.Poly(new[] { new[] { x2, y2 }, new[] { x2 - h * Math.Cos(a - 0.45), y2 - h * Math.Sin(a - 0.45) }, new[] { x2 - h * Math.Cos(a + 0.45), y2 - h * Math.Sin(a + 0.45) } }, col, null, 1, true));
        }

        /// <summary>The coping's outline: its own section scaled to the width, or a plain weathered cap.</summary>
        static List<double[]> CopingShape(WallCard w, double x0, double x1, double yb, double t, double K)
        {
            // The spec outline is scaled uniformly by drawn width over spec width, with y flipped
            // upward from yb. An outline of fewer than 3 points falls back to the plain cap.
            if (w.Coping != null && w.Coping.Spec != null && w.Coping.Spec.W > 0d)
            {
                var s = w.Coping.Spec;
                var sx = (x1 - x0) / s.W;
                var pts = CopingSection.Outline(s).Select(p => new[] { x0 + p.X * sx, yb - p.Y * sx }).ToList();
                if (pts.Count >= 3) return pts;
            }
            // The plain cap rises to 72% of t at x0 and full t at x1, so its top slopes. For
            // example, t 10 gives yb − 7.2 and yb − 10.
            var top = yb - t;
            var drip = yb - t * 0.72;
            var outP = new List<double[]>();
            outP.Add(new[] { x0, yb });
            outP.Add(new[] { x0, drip });
            outP.Add(new[] { x1, top });
            outP.Add(new[] { x1, yb });
            return outP;
        }

        static List<PicShape> BaseSection(string kind, double bx0, double bx1, double xa, double xb, double gy, double baseY, double K)
        {
            // A dark mortar fill spans the body between the two levels, with one full unit on top
            // and two half units below. Joints are at least 1 unit, and colours are picked from
            // PicKit.EngC with an Rng seeded 13.
            if (kind == "bricks")
            {
                var h = (gy - baseY) / 2;
                var mm = Math.Max(1, 0.010 * K);
                var rg = new PicKit.Rng(13);
                var s = S(PicKit.R(bx0, baseY, bx1 - bx0, gy - baseY, "#2c3036"),
                    PicKit.R(bx0 + mm / 2, gy - h + mm / 2, bx1 - bx0 - mm, h - mm, rg.Pick(PicKit.EngC)),
                    PicKit.R(bx0 + mm / 2, baseY + mm / 2, (bx1 - bx0) / 2 - mm, h - mm, rg.Pick(PicKit.EngC)),
                    PicKit.R((bx0 + bx1) / 2 + mm / 2, baseY + mm / 2, (bx1 - bx0) / 2 - mm, h - mm, rg.Pick(PicKit.EngC)));
                s.Add(PicKit.OL(bx0, baseY, bx1 - bx0, gy - baseY));
                return s;
            }
            // A sheet is a 2.5-unit strip centred on the DPC level across both skins. Any other
            // kind gives a ghost line.
            if (kind == "sheet") return S(PicKit.R(xa, baseY - 1.25, xb - xa, 2.5, "#0d0d0d", "#c9c9c9", 0.6), PicKit.OL(xa, baseY - 1.25, xb - xa, 2.5));
            return S(PicKit.GhostLine(xa, baseY, xb, baseY));
        }

        static List<PicShape> BaseFace(string kind, bool clad, double ex0, double ex1, double gy, double baseY, double K)
        {
            // Courses are half the band high and 0.225 m long, clipped to the band and labelled.
            var w = ex1 - ex0;
            if (kind == "bricks" && !clad)
            {
                var bs = PicKit.Courses(ex0, baseY, w, gy - baseY, K, (gy - baseY) / 2, 0.225 * K, "#2c3036", PicKit.EngC, 17, false);
                var cl = new double[] { ex0, baseY, w, gy - baseY };
                foreach (var b in bs) b.Clip = cl;
                bs.Add(PicKit.OL(ex0, baseY, w, gy - baseY));
                bs.Add(PicKit.Tx(ex1, baseY - 4, "DPC bricks", "sm", "end"));
                return bs;
            }
            if (kind == "sheet") return S(PicKit.R(ex0, baseY - 1.25, w, 2.5, "#0d0d0d", "#c9c9c9", 0.6), PicKit.OL(ex0, baseY - 1.25, w, 2.5), PicKit.Tx(ex1, baseY - 4, "DPC " + MadeUnits.Box(150) + " up", "sm", "end"));
            if (kind == "bricks") return S(PicKit.Ghost(ex0, baseY, w, gy - baseY), Ol(PicKit.Tx(ex1, baseY - 4, "DPC bricks behind the cladding", "sm", "end")));
            return S(PicKit.GhostLine(ex0, baseY, ex1, baseY), Ol(PicKit.Tx(ex1, baseY - 4, "no DPC at its base", "sm", "end")));
        }

        /// <summary>The wall and its run in plan: a run with a corner, its footing, the top
        /// (coping or seat), the body, Face A's cladding, soil behind a retaining wall, the open
        /// end, a joint every JointsEvery, weeps along a retaining run and the run's length.</summary>
        static void Plan(CardPic pic, WallCard w, FaceLook fa, double copW)
        {
            // Plan uses a fixed 38 units per metre. The first leg runs along y 80 from x 30 to
            // 290, and the second runs down x 290 from y 80 to 270.
            var o = pic.Parts;
            var pK = 38d;
            var wM = w.T / 1000d * pK;
            var x0 = 30d;
            var seg1 = 290d;            // the first leg, flat across the eye
            var seg2 = 270d;            // the second leg, running down
            var footX = w.FootingW / 1000d * pK;
            var skinA = fa.SkinM;
            var retains = w.Retaining;

            // the footing, dashed
            var foot1 = PicKit.R(x0 - (footX - wM) / 2, 80 - footX / 2, seg1 - x0 + footX / 2 + (footX - wM) / 2, footX, null, "#aeb4ba", 1);
            // Both footing rectangles are centred on their leg's line and are as wide as the
            // card's footing.
            foot1.Dash = new double[] { 4, 3 };
            var foot2 = PicKit.R(seg1 - footX / 2, 80 - footX / 2, footX, seg2 - 80 + footX / 2, null, "#aeb4ba", 1);
            foot2.Dash = new double[] { 4, 3 };
            o.Add(G("foot", S(foot1, foot2)));

            // The top band is as wide as the coping, or the wall plus 2 units a side for a seat.
            if (w.TopKind == "coping")
            {
                var cw = copW * pK;
                o.Add(G("coping", S(PicKit.R(x0, 80 - cw / 2, seg1 - x0 + cw / 2, cw, "#aaa39833", "#cfc8bc"), PicKit.R(seg1 - cw / 2, 80 - cw / 2, cw, seg2 - 80 + cw / 2, "#aaa39833", "#cfc8bc"))));
            }
            else if (w.Seat)
            {
                o.Add(G("seat", S(PicKit.R(x0, 80 - wM / 2 - 2, seg1 - x0 + wM / 2 + 2, wM + 4, "#9a775055", "#9a7750"), PicKit.R(seg1 - wM / 2 - 2, 80 - wM / 2 - 2, wM + 4, seg2 - 80 + wM / 2 + 2, "#9a775055", "#9a7750"))));
            }
            else o.Add(G("coping seat", S(PicKit.Ghost(x0, 80 - wM / 2 - 3, seg1 - x0 + wM / 2 + 3, wM + 6))));

            // Material texture is drawn at 2.2 times the plan scale.
            var body1 = PicKit.Body(w.BuiltOf, x0, 80 - wM / 2, seg1 - x0 + wM / 2, wM, pK * 2.2, 3, false);
            var body2 = PicKit.Body(w.BuiltOf, seg1 - wM / 2, 80 + wM / 2, wM, seg2 - 80 - wM / 2, pK * 2.2, 4, false);
            o.Add(G("mat t", S(body1, body2, PicKit.OL(x0, 80 - wM / 2, seg1 - x0 + wM / 2, wM), PicKit.OL(seg1 - wM / 2, 80 + wM / 2, wM, seg2 - 80 - wM / 2))));

            var facA = fa.Clad ? fa.Colour : "#cfc6b6"; // no cladding samples in plan: the card colour
            // Face A lies above the first leg and right of the second, using its clad colour or
            // #cfc6b6. Face B is marked only along the first leg.
            if (skinA > 0d)
                o.Add(G("faceA", S(PicKit.R(x0, 80 - wM / 2 - skinA * pK - 1, seg1 - x0 + wM / 2 + skinA * pK, skinA * pK + 1, facA), PicKit.R(seg1 + wM / 2, 80 - wM / 2 - skinA * pK, skinA * pK + 1, seg2 - 80 + wM / 2 + skinA * pK, facA))));
            else o.Add(G("faceA", S(PicKit.GhostLine(x0, 80 - wM / 2 - 1, seg1 + wM / 2, 80 - wM / 2 - 1))));
            o.Add(G("faceB", S(PicKit.GhostLine(x0, 80 + wM / 2 + 1, seg1 - wM / 2, 80 + wM / 2 + 1))));
            o.Add(G("", S(PicKit.Tx(x0 + 60, 80 - wM / 2 - 10, "Face A", "sm", "start"), PicKit.Tx(x0 + 60, 80 + wM / 2 + 18, "Face B", "sm", "start"))));

            if (retains)
            {
                // The soil strip lies on the retained side of the first leg and stops 40 units
                // short of the corner.
                var onA = w.Retains == "a";
                o.Add(G("soil", S(PicKit.R(x0, onA ? 80 - wM / 2 - 38 : 80 + wM / 2 + 4, seg1 - x0 - 40, 34, "#4e3c2a88"), PicKit.Tx(x0 + 6, onA ? 80 - wM / 2 - 26 : 80 + wM / 2 + 26, "soil held", "sm", "start"))));
            }

            // The open end is at x0, filled with face A's colour when the ends are clad.
            o.Add(G("ends", S(PicKit.R(x0 - 3, 80 - wM / 2 - 2, 4, wM + 4, w.EndsClad ? facA : "#ffffff22", "#d8dde2", 0.6), PicKit.OL(x0 - 3, 80 - wM / 2 - 2, 4, wM + 4), PicKit.Tx(x0 - 2, 80 + wM / 2 + 34, w.EndsClad ? "open end, clad" : "open end, bare", "sm", "start"))));

            // a joint is a gap across the run, every JointsEvery along both legs
            var runM = (seg1 - x0) / pK + (seg2 - 80) / pK;
            // For example, the run is 260/38 + 190/38 ≈ 6.84 + 5.00 = 11.84 m, and JointsEvery is
            // in millimetres.
            var jM = w.JointsEvery / 1000d;
            if (jM > 0d)
            {
                var ds = new List<PicShape>();
                // Each multiple of jM below the run gets a joint. For example, jM 5 puts one at
                // 190 units on the first leg (x 220), and one at 380 units, past 260, on the
                // second leg at y 80 + 120 = 200.
                for (double d = jM; d < runM; d += jM)
                {
                    if (d * pK <= seg1 - x0) ds.Add(PicKit.R(x0 + d * pK - 1.5, 80 - wM / 2 - 3, 3, wM + 6, "#111111", "#8FC1FF"));
                    else ds.Add(PicKit.R(seg1 - wM / 2 - 3, 80 + d * pK - (seg1 - x0) - 1.5, wM + 6, 3, "#111111", "#8FC1FF"));
                }
                o.Add(G("joints", ds));
            }
            else o.Add(G("joints", S(Ol(PicKit.Tx(x0 + 120, 80 - wM / 2 - 10, "no movement joints", "sm", "start")))));

            if (retains && w.Weeps)
            {
                var wt = new List<PicShape>();
                var onA = w.Retains == "a";
                // Weeps run only along the first leg, on the side away from the soil, at least 4
                // units apart.
                for (double d = x0 + 10; d < seg1; d += Math.Max(4, w.WeepEvery / 1000d * pK))
                    wt.Add(PicKit.El(d, onA ? 80 + wM / 2 + 4 : 80 - wM / 2 - 4, 2, 2, "#7fb7e6"));
                o.Add(G("weeps", wt));
            }

            // Labels only the first leg. 260/38 m is 6842.1 mm, shown through BillUnits with two
            // decimals in invariant culture. Dm is cleared on each shape and its text is set
            // small.
            var dd = PicKit.DimH(seg2 + 18, x0, seg1 + wM / 2, BillUnits.LenFromMm((seg1 - x0) / pK * 1000).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " " + BillUnits.LenWord() + " run", false);
            foreach (var d in dd) { d.Dm = false; if (d.Kind == PicKind.Text) d.Cls = "sm"; }
            o.Add(G("", dd));
        }
    }
}
