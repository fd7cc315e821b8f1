namespace LandscapeSuite.Core.Lay;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// TRUE TILES — a laid area's surface drawn at the size the tiles lay at, any
/// bond, into a picture in pixels (top-left origin).
///
/// Every tile and every joint comes out of LayCount and LayRender on the
/// bond's own plane. Pure logic: nothing here touches a drawing.
/// </summary>
public sealed class TileColour
{
    public string Hex;
    public int    Share;
}

public sealed class TileLook
{
    public LaySpec              Spec;
    public double               Angle;          // the bond's own turn
    public bool                 Grey;
    public List<TileColour> Colours = new();
}

/// <summary>
/// One drawn picture: its scale, the tiles with their colour slots, and the
/// joint lines, all in pixels.
/// </summary>
public sealed class TilePic
{
    public double                     Scale;        // mm -> pixels of the drawing
    public bool                       Capped;
    public string                     CapWords = "";
    public readonly List<double[]>    Tiles = new(); // [x0,y0, x1,y1, …]: the corners of one tile
    public readonly List<int>         ColourOf = new(); // per tile: its colour slot
    public readonly List<double[]>    Joints = new();   // [x0,y0, x1,y1]
}

public static class TrueTiles
{
    /// <summary>Courses shown in a cell and in a window.</summary>
    public const int    CellCourses   = 3;
    public const int    WindowCourses = 4;
    /// <summary>
    /// These caps bound the work of one picture; hitting either one marks it Capped.
    /// </summary>
    public const int    TileCap       = 2500;
    public const int    SegCap        = 4000;

    /// <summary>The frame's shape.</summary>
    public const double FrameW = 16, FrameH = 10;
    /// <summary>
    /// 256 × 160 keeps the frame's 16:10 shape.
    /// </summary>
    public const int    PicW   = 256, PicH = 160;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Grey => "#8A8A86";

    // ── The size at which the courses lay ────────────────────────────────

    /// <summary>The spacing between courses, in millimetres.</summary>
    public static double CourseMm(LaySpec s)
    {
        if (s == null) return 0;
        var m = LayPattern.Module(s);
        if (s.IsSet)
        {
            // a set repeats over its repeat cell: the square root of that
            // cell's area, over three courses.
            LayPt u, v;
            LayPattern.RepeatRects(s, out u, out v);
            // The repeat cell's area is |u × v|; its square root over three gives one third of the
            // cell's side.
            return Math.Sqrt(Math.Abs(u.Cross(v))) / 3;
        }
        switch (s.Bond)
        {
            case LayBond.Herring:  case LayBond.DHerring:
                return m.U * 1.4;
            case LayBond.Basket:
                return m.A;
            default:                                 // running, stack: one tile's width
                return m.B;
        }
    }

    /// <summary>Pixels per millimetre for a frame: the chosen courses fill its height,
    /// and one tile takes no more than 90% of its width. 0 when there is nothing to scale.</summary>
    public static double Scale(LaySpec s, double frameW, double frameH, int courses)
    {
        if (s == null || !(frameW > 0) || !(frameH > 0)) return 0;
        var cm = CourseMm(s);
        if (!(cm > 0)) return 0;
        // Fewer than one course counts as one, so the divisor never reaches zero.
        double k = frameH / (Math.Max(1, courses) * cm);
        double tile = Math.Max(s.L, s.W) + s.EffGap;
        // Long side plus gap caps the scale, so even a tall course leaves one tile at most 90% of
        // the frame width.
        if (tile > 0) k = Math.Min(k, 0.9 * frameW / tile);
        return k;
    }

    // ── Colours ──────────────────────────────────────────────────────────

    /// <summary>The tones of a slot, read from a FRESH VariantColours read of
    /// the item's colours: hexed tones in order, then the share of each. An
    /// empty read is grey.</summary>
    public static List<TileColour> ColoursFor(List<ItemColour> itemColours,
                                              string slot, out bool grey)
    {
        var cols = LandscapeSuite.Core.Presentation.PresPaving
                       .ColoursOf(VariantColours.Of(itemColours ?? new List<ItemColour>(), slot ?? ""),
                                  out grey);
        var outs = new List<TileColour>();
        // A grey read gives one grey tone at the full share, whatever the colours held.
        if (grey) { outs.Add(new TileColour { Hex = Grey, Share = 100 }); return outs; }
        var mix = LayMix.Start(cols.Select(p => p.Id ?? "").ToList(), null);
        for (int i = 0; i < cols.Count; i++)
            outs.Add(new TileColour { Hex = cols[i].Hex, Share = i < mix.Count ? mix[i].Share : 0 });
        // A single tone always takes the whole share, whatever the mix gave it.
        if (outs.Count == 1) outs[0].Share = 100;
        return outs;
    }

    /// <summary>The look a laid area asks for, or null when nothing honest can be drawn.
    /// <paramref name="facts"/> must be FRESH (<see cref="LayFacts.Of"/> never caches).</summary>
    public static TileLook LookOf(LayFacts facts, List<TileColour> colours, bool grey)
    {
        if (facts == null || !facts.CanLay || facts.Spec == null) return null;
        if (!(facts.Spec.L > 0) || !(facts.Spec.W > 0)) return null;
        var look = new TileLook { Spec = facts.Spec, Angle = facts.BondAngle, Grey = grey };
        if (colours != null) look.Colours.AddRange(colours.Where(c => c != null && ItemColours.NormHex(c.Hex) != null));
        // With no usable hex the look falls back to grey, even when grey was passed as false.
        if (look.Colours.Count == 0) { look.Colours.Add(new TileColour { Hex = Grey, Share = 100 }); look.Grey = true; }
        return look;
    }

    /// <summary>Everything the picture is drawn from. A key that misses any of it draws
    /// again; one that matches what is on screen does not. Colours count only when
    /// not drawn in ink.</summary>
    public static string CacheKey(TileLook look, bool ink, int w, int h, int courses)
        => CacheKey(look, ink, w, h, courses, null);
    public static string CacheKey(TileLook look, bool ink, int w, int h, int courses, string style)
    {
        if (look == null || look.Spec == null) return "";
        var sp = look.Spec;
        // "tt2" heads the key, so keys built another way never match these ones.
        var sb = new System.Text.StringBuilder("tt2");
        sb.Append('|').Append(LayPattern.BondCode(sp.Bond));
        sb.Append('|').Append(N(sp.L)).Append('x').Append(N(sp.W));
        sb.Append('|').Append(sp.Joint == LayJoint.TwoLines ? "two" : "one");
        sb.Append('|').Append(N(sp.EffGap));
        sb.Append('|').Append(sp.Drawn ?? "");
        sb.Append('|').Append(N(look.Angle));
        // Ink pictures ignore colours, so a change of colour alone does not redraw them.
        if (!ink)
            foreach (var c in look.Colours)
                sb.Append('|').Append(ItemColours.NormHex(c.Hex) ?? "").Append(':').Append(c.Share.ToString(Inv));
        sb.Append('|').Append(ink ? "ink" : "colour").Append('|').Append(w.ToString(Inv)).Append('x').Append(h.ToString(Inv));
        sb.Append('|').Append(courses.ToString(Inv));
        if (!string.IsNullOrEmpty(style)) sb.Append('|').Append(style);
        // FNV-1a over the UTF-16 code units, so the key is the same in every process.
        ulong fnv = 14695981039346656037UL;
        var proposalKey = sb.ToString();
        // string.GetHashCode is not used here because it can differ between processes; the loop is
        // the same as Signature but without the separators.
        for (int i = 0; i < proposalKey.Length; i++) { fnv ^= proposalKey[i]; fnv *= 1099511628211UL; }
        return fnv.ToString("x16", Inv);
    }
    /// <summary>
    /// Four decimals keep float noise from forcing a new key while real changes still make one.
    /// </summary>
    private static string N(double v) => Math.Round(v, 4).ToString("0.####", Inv);

    // ── The drawing ──────────────────────────────────────────────────────

    /// <summary>
    /// Everything one frame shows, at the scale <see cref="Scale"/> picks for
    /// the frame and courses. `w/h` is the frame in pixels (0,0 top-left).
    /// <paramref name="withTiles"/>: also draw the tiles, not only the joints.
    /// </summary>
    public static TilePic Draw(TileLook look, double w, double h, int courses,
                               bool withTiles, int tileCap = TileCap, int segCap = SegCap)
    {
        if (look == null || look.Spec == null || !(w > 0) || !(h > 0)) return new TilePic();
        return DrawAt(look, w, h, Scale(look.Spec, w, h, courses), withTiles, tileCap, segCap);
    }

    /// <summary>
    /// The drawing itself, at EXACTLY the pixels per millimetre given, placed
    /// at the bond's own angle. Tiles are drawn only for a bond without a
    /// drawn pattern; their colours come from the mix. Tiles and joints stop
    /// at their caps, and a capped picture says so in its CapWords.
    /// </summary>
    public static TilePic DrawAt(TileLook look, double w, double h, double k,
                                 bool withTiles, int tileCap = TileCap, int segCap = SegCap)
    {
        var pic = new TilePic();
        if (look == null || look.Spec == null || !(w > 0) || !(h > 0)) return pic;
        var spec = look.Spec;
        pic.Scale = k;
        if (!(k > 0)) return pic;
        // The frame is turned into millimetres, so tiles and joints work in tile units; pixels
        // come only from sx and sy.
        double cw = w / k, ch = h / k;                     // the frame, in millimetres
        var place = new LayPlace(new LayPt(0, 0), look.Angle);
        Func<LayPt, double> sx = p => p.X * k;
        // Y is flipped because the drawing is y-up and the picture is y-down from its top-left.
        Func<LayPt, double> sy = p => h - p.Y * k;

        if (withTiles && string.IsNullOrEmpty(spec.Drawn))
        {
            // The frame's corners are taken into the bond's turned plane, so the tile search
            // covers the whole rotated frame.
            FrameBox(place, 0, 0, cw, ch, out double fx0, out double fy0, out double fx1, out double fy1);
            var whole = new List<LayPt[]>();
            foreach (var q in LayCount.TilesEnum(spec, fx0, fy0, fx1, fy1, place))
            {
                // a tile is kept when its own box reaches into the frame
                double mnX = q.Min(p => p.X), mxX = q.Max(p => p.X);
                double mnY = q.Min(p => p.Y), mxY = q.Max(p => p.Y);
                // The test is the tile's bounding box against the frame, so a turned tile near a
                // corner can be kept without really touching it.
                if (mxX < 0 || mxY < 0 || mnX > cw || mnY > ch) continue;
                if (whole.Count >= tileCap) { pic.Capped = true; break; }
                whole.Add(q);
            }
            int nc = look.Colours.Count;
            // Without a mix, every tile takes slot 0.
            var col = new int[whole.Count];
            if (nc > 1 && whole.Count > 0)
                col = LayMix.Assign(
                    whole.Select(t => new LayPt(t.Average(p => p.X), t.Average(p => p.Y))).ToList(),
                    look.Colours.Select(c => c.Share).ToList(),
                    "noclump", "lr", 3, 1234, spec.L, spec.W);
            for (int i = 0; i < whole.Count; i++)
            {
                var q = whole[i];
                var d = new double[q.Length * 2];
                for (int j = 0; j < q.Length; j++) { d[2 * j] = sx(q[j]); d[2 * j + 1] = sy(q[j]); }
                pic.Tiles.Add(d);
                pic.ColourOf.Add(i < col.Length ? col[i] : 0);
            }
        }

        try
        {
            bool capped;
            var segs = LayRender.Segments(LayPattern.Families(spec), 0, 0, cw, ch, place, 1, segCap, out capped);
            // The segment list is cut back here as well, in case Segments returns more than
            // segCap.
            if (segs.Count > segCap) { segs.RemoveRange(segCap, segs.Count - segCap); capped = true; }
            if (capped) pic.Capped = true;
            foreach (var ln in segs) pic.Joints.Add(new[] { sx(ln[0]), sy(ln[0]), sx(ln[1]), sy(ln[1]) });
        }
        catch (Exception ex) { Fault.Note("TrueTiles.Draw — the joints were not drawn", ex); }

        if (pic.Capped)
            pic.CapWords = string.Format(Inv, "{0} capped at {1} tiles / {2} joint lines ({3} tiles, {4} lines drawn)",
                LayPattern.PatName(spec), tileCap, segCap, pic.Tiles.Count, pic.Joints.Count);
        return pic;
    }

    // ── Geometry ─────────────────────────────────────────────────────────

    /// <summary>
    /// The part of a polygon (flat x,y pairs) inside the rectangle (0,0)–(w,h),
    /// clipped side by side. Returns null when fewer than three points or no
    /// area are left.
    /// </summary>
    public static double[] CutToBox(double[] poly, double w, double h)
    {
        if (poly == null || poly.Length < 6 || !(w > 0) || !(h > 0)) return null;
        var pts = new List<double[]>();
        // Flat pairs become points; a trailing odd value is ignored.
        for (int i = 0; i + 1 < poly.Length; i += 2) pts.Add(new[] { poly[i], poly[i + 1] });
        // The four sides clip in turn: x ≥ 0, x ≤ w, y ≥ 0, y ≤ h.
        pts = CutSide(pts, 0, 0, true);
        pts = CutSide(pts, 0, w, false);
        pts = CutSide(pts, 1, 0, true);
        pts = CutSide(pts, 1, h, false);
        if (pts.Count < 3) return null;
        double a = 0;                                                   // twice the signed area
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i]; var q = pts[(i + 1) % pts.Count];
            a += p[0] * q[1] - q[0] * p[1];
        }
        // Degenerate pieces, such as slivers left along an edge, are dropped.
        if (Math.Abs(a) / 2 < 1e-9) return null;
        var outp = new double[pts.Count * 2];
        for (int i = 0; i < pts.Count; i++) { outp[2 * i] = pts[i][0]; outp[2 * i + 1] = pts[i][1]; }
        return outp;
    }

    /// <summary>
    /// The part of a segment [x0,y0,x1,y1] inside the rectangle (0,0)–(w,h), or
    /// null (Liang–Barsky).
    /// </summary>
    public static double[] CutLineToBox(double[] s, double w, double h)
    {
        if (s == null || s.Length < 4) return null;
        double x0 = s[0], y0 = s[1], dx = s[2] - s[0], dy = s[3] - s[1];
        double t0 = 0, t1 = 1;
        var p = new[] { -dx, dx, -dy, dy };
        var q = new[] { x0, w - x0, y0, h - y0 };
        for (int i = 0; i < 4; i++)
        {
            // A segment parallel to this edge and outside it has nothing inside the box.
            if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return null; continue; }
            double t = q[i] / p[i];
            if (p[i] < 0) { if (t > t1) return null; if (t > t0) t0 = t; }
            else { if (t < t0) return null; if (t < t1) t1 = t; }
        }
        // Segments that touch the box at only a point are dropped.
        if (t1 - t0 < 1e-12) return null;
        return new[] { x0 + dx * t0, y0 + dy * t0, x0 + dx * t1, y0 + dy * t1 };
    }

    private static List<double[]> CutSide(List<double[]> pts, int ax, double v, bool keepAbove)
    {
        var outp = new List<double[]>();
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            bool ain = keepAbove ? a[ax] >= v : a[ax] <= v;
            bool bin = keepAbove ? b[ax] >= v : b[ax] <= v;
            if (ain) outp.Add(a);
            if (ain != bin)
            {
                // ain != bin guarantees the points differ on this axis, so the division is never
                // zero.
                double f = (v - a[ax]) / (b[ax] - a[ax]);
                var cut = new[] { a[0] + (b[0] - a[0]) * f, a[1] + (b[1] - a[1]) * f };
                cut[ax] = v;                                           // no float dust on the frame edge
                outp.Add(cut);
            }
        }
        return outp;
    }

    /// <summary>The box, in the place's local frame, around the four corners of
    /// the rectangle (x0,y0)–(x1,y1).</summary>
    public static void FrameBox(LayPlace place, double x0, double y0, double x1, double y1,
                                out double fx0, out double fy0, out double fx1, out double fy1)
    {
        // The starting values are always replaced, because the loop visits four corners.
        fx0 = double.MaxValue; fy0 = double.MaxValue; fx1 = double.MinValue; fy1 = double.MinValue;
        foreach (var p in new[] { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1) })
        {
            var l = place.ToLocal(p);
            fx0 = Math.Min(fx0, l.X); fy0 = Math.Min(fy0, l.Y);
            fx1 = Math.Max(fx1, l.X); fy1 = Math.Max(fy1, l.Y);
        }
    }
}
