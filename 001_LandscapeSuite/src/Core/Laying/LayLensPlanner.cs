/*
 * Draws a magnifier ("loupe") onto a layout picture, showing a zoomed view of one spot of the
 * current area inside a circle docked at a screen corner. Paint chooses the spot in one of three
 * ways: the section at an edge under the cursor, a live spot at the cursor, or one of the scene's
 * listed spots picked by a step index. It then fills the circle through Field, which clips each
 * layer to a circular aperture and maps it into the lens. Rim, Ring, Chip and Done finish the
 * circle, its target marker, the button row and the picture's lens fields. Drawing is rationed by
 * a segment budget counted from the picture's segment count on entry.
 */
namespace LandscapeSuite.Core.Laying
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LandscapeSuite.Core.Lay;

    public static class LayLensPlanner
    {
        /// <summary>
        /// Total segment budget for one lens. Field content may use Cap - Frame = 610 segments
        /// beyond those already in the picture.
        /// </summary>
        public const int Cap = 700;

        /// <summary>
        /// Part of Cap left over after the field content is drawn.
        /// </summary>
        const int Frame = 90;

        public static LayPicture Plan(LayCanvasScene sc, LayViewNow v, LensState st, GhostLevel level)
        {
            LayPicture p = new LayPicture();
            Paint(p, sc, v, st, level);
            return p;
        }

        /// <summary>
        /// Returns without drawing when any guard fails: null inputs, a non-positive scale, loupe
        /// off, an area that is not true size, or an outer field loop with fewer than three points.
        /// </summary>
        public static void Paint(LayPicture p, LayCanvasScene sc, LayViewNow v, LensState st, GhostLevel level)
        {
            if (p == null || sc == null || v == null || v.PxPerUnit <= 0 || v.Corners == null) return;
            if (!sc.Loupe) return;
            LayCanvasArea a = sc.CurrentArea;
            if (a == null || a.Spec == null || !a.TrueSize || a.Field.Count == 0 || a.Field[0] == null || a.Field[0].Count < 3) return;
            st = st ?? new LensState();
            double upp = v.UnitsPerPx;
            // Segment count on entry. The field budget is measured from here, so segments already
            // in the picture do not use it up.
            int baseSegs = p.Segments;

            EdgeHit panel = null;
            if (st.Cursor != null)
            {
                panel = LayEdgePick.Pick(st.Cursor.Value, a.Outline, upp, 8);
            }
            bool edgeGlass = panel != null && panel.Kind == EdgeHitKind.Edge && sc.Section != null && sc.Section.Layers.Count > 0;
            // LayLens.Size is shared static state. A section view needs at least size M, so the
            // size is raised for this call and put back in the finally block, even on an early
            // return.
            LensSize savedSize = LayLens.Size;
            if (edgeGlass && LayLens.Size == LensSize.S) LayLens.Size = LensSize.M;
            try
            {
            // Outline loops are thinned and converted to screen pixels so that Dodge can test
            // which dock corner would cover the area.
            List<IList<LayPt>> loopsPx = (from l in a.Outline
                                          where l != null && l.Count >= 2
                                          select (IList<LayPt>)LayPicturePlanner.Thin(l, 256, upp, true).Select(q => LayViewFrame.FrameToScreen(v, q)).ToList()).ToList();
            st.Corner = LayLens.Dodge(st.Corner, v, at => LayLens.Covered(at, loopsPx));
            LayPt corner = LayLens.DockPx(st.Corner, v);
            // Converts the dock corner's pixel offset into frame units along the view's right and
            // up axes. This gives the lens centre L in the same space as the geometry.
            LayPt L = v.Centre + v.Right * (corner.X * upp) + v.Up * (corner.Y * upp);
            double r = LayLens.RadiusPx * upp;

            LensSpot spot = null;
            int i = 0;
            int n = 0;
            bool live = false;
            if (st.Cursor != null)
            {
                if (edgeGlass)
                {
                    p.Poly(LayInk.LensBack, LayPicturePlanner.Circle(L, r, 48), true, true);
                    string sec = LensSection.Paint(p, sc.Section, panel, a, L, r, v, Cap - Frame);
                    Rim(p, sc, L, r);
                    LayPt waist = panel.At;
                    Ring(p, v, L, r, waist);
                    Chip(p, v, L, sec, 0, false, true);
                    Done(p, L, r, waist, 1, "the section at an edge", LensSpotKind.Edge);
                    return;
                }
                // The cursor gives a live spot only when it is inside the area or on an edge or
                // corner of it. Otherwise the lens falls back to the listed spots.
                if (panel != null && (panel.Kind == EdgeHitKind.Inside || panel.Kind == EdgeHitKind.Edge || panel.Kind == EdgeHitKind.Corner))
                {
                    spot = new LensSpot { Kind = LensSpotKind.Cursor, At = st.Cursor.Value, Words = LayLens.SizeWords(a.Spec, a.MmPerUnit) };
                    live = true;
                    n = 1;
                }
            }
            if (spot == null)
            {
                List<LensSpot> spots = LayLens.SpotsFor(sc);
                n = spots.Count;
                if (n == 0) return;
                // LensStep is wrapped into 0..n-1, so stepping past either end cycles through the
                // spots.
                i = LayLens.Wrap(sc.LensStep, n);
                spot = spots[i];
            }

            double mag = LayLens.Mag(a.Spec, a.MmPerUnit, v.PxPerUnit, level, out string why);
            // At band corners the zoom is set so that about three band depths span the lens. For
            // example, a 5 px deep band on screen with a 150 px lens gives 150/15 = 10, kept
            // within 1..2000.
            if (spot.Kind == LensSpotKind.BandCorner && sc.Band != null && sc.Band.DepthMm > 0)
            {
                double onScreen = sc.Band.DepthMm / a.MmPerUnit * v.PxPerUnit;
                mag = Math.Max(1, Math.Min(2000, LayLens.SizePx / (3 * onScreen)));
                why = "three band depths across";
            }
            LayPt at = spot.At;
            if (spot.Kind == LensSpotKind.Dim)
            {
                // For dimension spots the view centre moves toward the outer field's centroid by
                // 0.45*r/mag raw units. After magnification that is 45% of the lens radius, so
                // more of the interior shows. The length check avoids dividing by zero when the
                // spot is at the centroid.
                LayPt toward = LayMath.Centroid(a.Field[0]) - spot.At;
                double len = toward.Length;
                if (len > 1e-12) at = spot.At + toward * (0.45 * r / mag / len);
            }

            // The background disc is drawn first, so field layers, rim, ring and chips paint over
            // it in that order.
            p.Poly(LayInk.LensBack, LayPicturePlanner.Circle(L, r, 48), true, true);
            Field(p, sc, a, v, at, mag, L, r, baseSegs + Cap - Frame);
            Rim(p, sc, L, r);
            Ring(p, v, L, r, spot.At);
            // Listed spots get a step label from i and n. A live cursor spot shows its size words
            // as they are.
            string words = live ? spot.Words : LayLens.Stepped(i, n, spot.Words);
            Chip(p, v, L, words, n, !live && n > 1, true);
            Done(p, L, r, at, mag, why, spot.Kind);
            }
            finally { LayLens.Size = savedSize; }
        }

        static void Done(LayPicture p, LayPt L, double r, LayPt at, double mag, string why, LensSpotKind kind)
        {
            p.LoupeCentre = L;
            p.LoupeRadius = r;
            p.LensAt = at;
            p.LensMag = mag;
            p.LensWhy = why;
            p.LensKind = kind;
        }

        /// <summary>
        /// Draws each layer clipped to a circle of radius r/mag around `at`, scaled by mag about L.
        /// The layers are: outer tint, holes, cut strips or followed pieces, band, joints or ghost
        /// lines, shapes, outline and start edge. Each add is checked against `until`, so once the
        /// budget runs out the later layers are partly or wholly left out.
        /// </summary>
        static void Field(LayPicture p, LayCanvasScene sc, LayCanvasArea a, LayViewNow v, LayPt at, double mag, LayPt L, double r, int until)
        {
            double rawR = r / mag;
            List<LayPt> aperture = LayPicturePlanner.Circle(at, rawR, 40);
            System.Func<LayPt, LayPt> map = q => L + (q - at) * mag;
            System.Func<int, bool> fits = cost => p.Segments + cost <= until;
            System.Func<IList<LayPt>, LayPt[]> loop = q => q.Select(map).ToArray();

            // The outer loop is thinned at the magnified pixel size, so detail that would be
            // invisible in the lens is dropped before clipping. The aperture polygon is a circle
            // and therefore convex, as ClipConvex needs.
            List<LayPt> polyPath = LayMath.ClipConvex(LayPicturePlanner.Thin(a.Field[0], 4000, v.UnitsPerPx / mag, true), aperture);
            if (polyPath.Count >= 3 && fits(polyPath.Count)) p.Poly(LayInk.LensTint, loop(polyPath), true, true);

            // Loops after the first are painted in the background ink, which knocks holes out of
            // the outer tint.
            for (int i = 1; i < a.Field.Count; i++)
            {
                IList<LayPt> board = a.Field[i];
                if (board == null || board.Count < 3 || !LayPicturePlanner.Touches(board, aperture)) continue;
                List<LayPt> c = LayMath.ClipConvex(board, aperture);
                if (c.Count < 3 || !fits(c.Count)) continue;
                p.Poly(LayInk.LensBack, loop(c), true, true);
            }

            double thin = 3 * v.UnitsPerPx / mag;
            if (a.Followed == null && a.Strips != null)
            {
                foreach (LayStripPiece sp in a.Strips)
                {
                    if (sp.Tile == null || sp.Tile.Length < 3 || !LayPicturePlanner.Touches(sp.Tile, aperture)) continue;
                    bool low, auth;
                    List<LayPt> shape = LayPicturePlanner.StripShape(sp.Tile, a.Field, a.Place, thin, out low, out auth);
                    if (!auth || shape == null || shape.Count < 3) continue;
                    List<LayPt> c = LayMath.ClipConvex(shape, aperture);
                    // The extra 2 segments reserve room for the sliver's two cross diagonals.
                    if (c.Count < 3 || !fits(c.Count + 2)) continue;
                    p.Poly(sp.Sliver ? LayInk.LensSliver : LayInk.LensCut, loop(c), true, true);
                    // A four-point sliver gets an X through its corners (0 to 2 and 1 to 3). The
                    // cross uses the unclipped shape, and Seg clips each diagonal on its own.
                    if (sp.Sliver && shape.Count == 4)
                    {
                        Seg(p, LayInk.LensSliverCross, shape[0], shape[2], aperture, map);
                        Seg(p, LayInk.LensSliverCross, shape[1], shape[3], aperture, map);
                    }
                }
            }

            if (a.FollowedKinds != null)
            {
                foreach (KeyValuePair<LayPt[], int> fp in a.FollowedKinds)
                {
                    LayPt[] q = fp.Key;
                    if (q == null || q.Length < 3 || !LayPicturePlanner.Touches(q, aperture)) continue;
                    List<LayPt> c = LayMath.ClipConvex(q, aperture);
                    if (c.Count < 3 || !fits(c.Count + 2)) continue;
                    // Kind 2 is drawn as sliver, kind 3 as taper, and any other kind as a cut
                    // piece.
                    p.Poly(fp.Value == 2 ? LayInk.LensSliver : fp.Value == 3 ? LayInk.LensTaper : LayInk.LensCut,
                        loop(c), true, true);
                    if (fp.Value == 2 && q.Length == 4)
                    {
                        Seg(p, LayInk.LensSliverCross, q[0], q[2], aperture, map);
                        Seg(p, LayInk.LensSliverCross, q[1], q[3], aperture, map);
                    }
                }
            }

            if (sc.Band != null)
            {
                for (int i = 0; i < sc.Band.Pieces.Count; i++)
                {
                    LayPt[] band = sc.Band.Pieces[i];
                    if (band == null || band.Length < 3 || !LayPicturePlanner.Touches(band, aperture)) continue;
                    // Pieces with no matching Kinds entry count as kind 0 and take band ink.
                    int kind = i < sc.Band.Kinds.Count ? sc.Band.Kinds[i] : 0;
                    List<LayPt> c = LayMath.ClipConvex(band, aperture);
                    // The cost counts the clipped fill plus one segment per band edge, because
                    // each edge is stroked separately below.
                    if (c.Count < 3 || !fits(c.Count + band.Length)) continue;
                    p.Poly(kind == 2 ? LayInk.LensSliver : kind == 1 ? LayInk.LensCut : LayInk.LensBand,
                        loop(c), true, true);
                    for (int k = 0; k < band.Length; k++)
                        Seg(p, LayInk.LensBandEdge, band[k], band[(k + 1) % band.Length], aperture, map);
                }
            }

            if (a.Followed != null)
            {
                foreach (LayPt[] joint in a.Followed)
                {
                    if (joint == null || joint.Length < 2 || !LayPicturePlanner.Touches(joint, aperture)) continue;
                    for (int k = 0; k + 1 < joint.Length; k++)
                    {
                        if (!fits(1)) break;
                        Seg(p, LayInk.LensJoint, joint[k], joint[k + 1], aperture, map);
                    }
                }
            }
            else
            {
                // For unfollowed areas, ghost lines are planned for a view covering just the
                // aperture's bounding square, at the magnified pixels-per-unit. This lets the
                // ghost density suit the zoom.
                GhostView field = new GhostView
                {
                    Corners = new[]
                    {
                        at + new LayPt(-rawR, -rawR), at + new LayPt(rawR, -rawR),
                        at + new LayPt(rawR, rawR), at + new LayPt(-rawR, rawR)
                    },
                    PxPerUnit = v.PxPerUnit * mag
                };
                GhostPlan gp = LayGhostRule.Plan(a.Spec, a.Field, a.Place, a.MmPerUnit, field);
                if (gp != null && gp.Level != GhostLevel.Off)
                {
                    LayInk ink = gp.Level == GhostLevel.Tiles ? LayInk.LensTint : LayInk.LensShape;
                    foreach (LayPt[] s in gp.Segments)
                    {
                        // Running out of budget here marks the whole picture as capped.
                        if (!fits(1)) { p.Capped = true; break; }
                        Seg(p, ink, s[0], s[1], aperture, map);
                    }
                }
            }

            // Shape loops, ring joints and pieces are stroked edge by edge. The fits check in each
            // loop condition stops a loop as soon as one more segment would exceed the budget.
            foreach (LayCanvasShape sh in sc.Shapes)
            {
                if (sh.Loop == null || sh.Loop.Count < 2 || !LayPicturePlanner.Touches(sh.Loop, aperture)) continue;
                for (int i = 0; i < sh.Loop.Count && fits(1); i++)
                    Seg(p, LayInk.LensShape, sh.Loop[i], sh.Loop[(i + 1) % sh.Loop.Count], aperture, map);
                foreach (LayCanvasRing ring in sh.Rings)
                    foreach (LayPt[] joint in ring.Joints)
                    {
                        if (joint == null || joint.Length < 2 || !LayPicturePlanner.Touches(joint, aperture)) continue;
                        for (int i = 0; i + 1 < joint.Length && fits(1); i++)
                            Seg(p, LayInk.LensJoint, joint[i], joint[i + 1], aperture, map);
                    }
                foreach (IList<LayPt> piece in sh.Pieces)
                {
                    if (piece == null || piece.Count < 3 || !LayPicturePlanner.Touches(piece, aperture)) continue;
                    for (int i = 0; i < piece.Count && fits(1); i++)
                        Seg(p, LayInk.LensJoint, piece[i], piece[(i + 1) % piece.Count], aperture, map);
                }
            }

            foreach (IList<LayPt> board in a.Outline)
            {
                if (board == null || board.Count < 2) continue;
                for (int i = 0; i < board.Count && fits(1); i++)
                    Seg(p, LayInk.LensEdge, board[i], board[(i + 1) % board.Count], aperture, map);
            }
            // The start edge is highlighted only for unfollowed areas, and only when its index
            // points to a valid vertex of the outer loop. The modulo closes the loop at the last
            // vertex.
            if (a.Followed == null && a.StartEdge >= 0 && a.Field[0].Count > a.StartEdge)
            {
                IList<LayPt> outer = a.Field[0];
                Seg(p, LayInk.LensStart, outer[a.StartEdge], outer[(a.StartEdge + 1) % outer.Count], aperture, map);
            }
        }

        /// <summary>
        /// Clips segment a-b to the region and draws the mapped piece. A segment entirely outside
        /// the region adds nothing.
        /// </summary>
        static void Seg(LayPicture p, LayInk ink, LayPt a, LayPt b, IList<LayPt> region, Func<LayPt, LayPt> map)
        {
            LayPt ca, cb;
            if (!LayGhostRule.ClipConvex(a, b, region, out ca, out cb)) return;
            p.Line(ink, map(ca), map(cb));
        }

        static void Rim(LayPicture p, LayCanvasScene sc, LayPt L, double r)
        {
            // In piece mode the rim uses the start-edge ink instead of the usual rim ink.
            p.Poly(sc.Part == LayPart.Piece ? LayInk.LensStart : LayInk.LensRim, LayPicturePlanner.Circle(L, r, 48), true, false);
        }

        /// <summary>
        /// Marks the target with a 7 px circle and a 1.6 px dot, but only when it lies inside the
        /// view. When the target sits more than 12 px beyond the lens rim, a dashed leader is drawn
        /// from the rim to 8 px short of it.
        /// </summary>
        public static void Ring(LayPicture p, LayViewNow v, LayPt L, double r, LayPt at)
        {
            double upp = v.UnitsPerPx;
            if (!LayMath.Inside(v.Corners, at)) return;
            p.Poly(LayInk.LensRing, LayPicturePlanner.Circle(at, 7 * upp, 16), true, false);
            p.Poly(LayInk.LensRing, LayPicturePlanner.Circle(at, 1.6 * upp, 8), true, true);
            LayPt d = at - L;
            double so = d.Length;
            if (so <= r + 12 * upp) return;
            LayPt u = d * (1.0 / so);
            LayPt edge = L + u * r;
            double gap = (at - u * (8 * upp) - edge).Length;
            double lead = 3 * upp;
            // Dashes are 3 px on and 3 px off. For a 300 px gap that is 50 dashes; above 40, each
            // dash is stretched to gap/80 = 3.75 px, so 40 dashes still fill the whole gap.
            int maxDash = (int)Math.Floor(gap / (2 * lead));
            if (maxDash > 40) { lead = gap / 80; maxDash = 40; }
            for (int i = 0; i < maxDash; i++) p.Line(LayInk.LensLeader, edge + u * (2 * i * lead), edge + u * ((2 * i + 1) * lead));
        }

        /// <summary>
        /// Estimates label width at 7.3 px per character plus 16 px padding. For example, "abc"
        /// gives 37.9 px.
        /// </summary>
        public static double CellPx(string words) { return (words ?? "").Length * 7.3 + 16; }

        /// <summary>
        /// Lays out a row of boxes above the lens: size, optional prev, the words chip, optional
        /// next, and an optional print button. The words chip is centred over the lens
        /// horizontally. Each box is painted, labelled and registered in p.Chips under a key used
        /// for hit tests.
        /// </summary>
        public static void Chip(LayPicture p, LayViewNow v, LayPt L, string words, int n, bool steps, bool door = false)
        {
            words = LayLens.Text(words ?? "");
            if (words.Length == 0) return;
            double upp = v.UnitsPerPx;
            double h = 20;
            double gap = 3;
            double step = 20;
            double cell = CellPx(words);
            double sizeW = step;
            double printW = door ? CellPx("As It Prints ›") : 0;
            var parts = new List<KeyValuePair<string, double>>();
            parts.Add(new KeyValuePair<string, double>("size", sizeW));
            if (steps) parts.Add(new KeyValuePair<string, double>("prev", step));
            parts.Add(new KeyValuePair<string, double>("chip", cell));
            if (steps) parts.Add(new KeyValuePair<string, double>("next", step));
            if (door) parts.Add(new KeyValuePair<string, double>("door", printW));
            // Total row width is the sum of the box widths plus one 3 px gap between each pair of
            // neighbours.
            double total = parts.Sum(x => x.Value) + gap * (parts.Count - 1);
            double before = 0;
            foreach (KeyValuePair<string, double> part in parts)
            {
                if (part.Key == "chip") break;
                before += part.Value + gap;
            }
            LayPt spot = LayViewFrame.FrameToScreen(v, L);
            // `before` is the width left of the chip, so `first` is the row's left edge that
            // centres the chip on the lens.
            double first = spot.X - (before + cell / 2);
            double lo = -v.ScreenW / 2 + 4;
            double hi = v.ScreenW / 2 - 4;
            if (v.ScreenW > 0)
            {
                // The right clamp runs first and the left clamp second. A row wider than the
                // screen therefore stays pinned 4 px from the left edge. A zero screen width skips
                // clamping.
                if (first + total > hi) first = hi - total;
                if (first < lo) first = lo;
            }
            // The row centre sits half a box height plus 6 px beyond the lens radius, so the boxes
            // clear the rim.
            double dy = LayLens.RadiusPx + 6 + h / 2;
            double dx = first - spot.X;
            foreach (KeyValuePair<string, double> part in parts)
            {
                LayPt c = v.Offset(L, dx + part.Value / 2, -dy);
                double w = part.Value;
                LayPt[] box = Box(v, c, w, part.Key == "chip" || part.Key == "door" ? h : step);
                p.Poly(LayInk.ChipBack, box, true, true);
                p.Poly(LayInk.ChipRim, box, true, false);
                string label;
                string key;
                switch (part.Key)
                {
                    case "size": label = LayLens.SizeWord(LayLens.Size); key = "lens:chip"; break;
                    case "prev": label = "<"; key = "lens:prev"; break;
                    case "next": label = ">"; key = "lens:next"; break;
                    case "door": label = LayLens.Text("As It Prints ›"); key = "lens:print"; break;
                    default: label = words; key = "lens:chip"; break;
                }
                // Wide boxes left-align their text 8 px in from the edge. The 20 px button boxes
                // nudge their single glyph left of centre by 3.65 px.
                double x = part.Key == "chip" || part.Key == "door" ? -w / 2 + 8 : -3.65;
                p.Label(LayInk.ChipText, v.Offset(c, x, -4.8), 12 * upp, label);
                p.Chips.Add(new LayChipBox { Key = key, Quad = box });
                dx += w + gap;
            }
        }

        /// <summary>
        /// Builds a w-by-h quad centred on c, using pixel offsets through v.Offset so the box stays
        /// the same size on screen at any zoom.
        /// </summary>
        static LayPt[] Box(LayViewNow v, LayPt c, double w, double h)
        {
            return new[]
            {
                v.Offset(c, -w / 2, -h / 2), v.Offset(c, w / 2, -h / 2),
                v.Offset(c, w / 2, h / 2), v.Offset(c, -w / 2, h / 2)
            };
        }
    }
}
