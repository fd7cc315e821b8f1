/*
 * Draws the lay picker's small preview pictures on WPF Canvases: a tile laid at true scale in its
 * pattern, thumbnails of reference and drafted patterns, and a tile's bare proportions. Lay and
 * Pattern fold a padded world window into the pattern's local frame with FrameBox, ask
 * LayCount.Tiles for tile outlines, and pack them into one frozen StreamGeometry with Y flipped so
 * world-up is screen-up. Lay can also fill the tiles with one brush or a seeded random mixture,
 * box a tile with its dimensions, add a scale bar and return a caption. A tile that does not fit
 * its pattern is crossed out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.UI
{
    /// <summary>The quick pictures of the lay picker. Immediate mode on a Canvas.</summary>
    internal static class VariantPics
    {
        /// <summary>
        /// Frozen brushes are read-only, so these two are shared by every picture this class draws.
        /// </summary>
        static readonly System.Windows.Media.Brush PInk = B("#111111"), PBlue = B("#4880BC");
        /// <summary>
        /// Each call builds and freezes a new brush. Eight-digit hex such as "#AA111111" carries
        /// alpha first.
        /// </summary>
        static Brush B(string hex) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex); b.Freeze(); return b; }
        static string N(double v) => VariantRules.N(v);

        /// <summary>The corners of a world window folded into the pattern's own frame, and the box they span — the laying is local, so the flood must be local, and only the pattern's direction may turn the window.</summary>
        internal static void FrameBox(LayPlace place, double x0, double y0, double x1, double y1, out double fx0, out double fy0, out double fx1, out double fy1)
        {
            // Starting the minima at MaxValue and the maxima at MinValue lets the first corner set
            // all four bounds.
            fx0 = fy0 = double.MaxValue; fx1 = fy1 = double.MinValue;
            // All four corners are needed because a turned frame turns the rectangle. A 10 × 10
            // window turned 45° spans about 14.14 on each local axis, which two opposite corners
            // alone would not show.
            foreach (var w in new[] { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1) })
            {
                var c = place.ToLocal(w);
                fx0 = Math.Min(fx0, c.X); fy0 = Math.Min(fy0, c.Y); fx1 = Math.Max(fx1, c.X); fy1 = Math.Max(fy1, c.Y);
            }
        }

        /// <summary>The line that says what a picture is still waiting for — drawn, so the picture is not blank behind it.</summary>
        internal static void Say(FrameworkElement res, Canvas stage, string text, bool pres)
        {
            var t = new TextBlock
            {
                Text = text, FontSize = 13,
                Foreground = pres ? Hn.Br(res, "HnAmber") : B("#B07A1A"),
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = Math.Max(80, stage.ActualWidth - 24)
            };
            // Measuring at MaxWidth with unbounded height gives the wrapped size, which the
            // centring below needs. On a stage narrower than 80 the left edge goes negative.
            t.Measure(new Size(t.MaxWidth, double.PositiveInfinity));
            Canvas.SetLeft(t, (stage.ActualWidth - t.DesiredSize.Width) / 2);
            Canvas.SetTop(t, (stage.ActualHeight - t.DesiredSize.Height) / 2);
            stage.Children.Add(t);
        }

        static void Label(Canvas stage, string text, double x, double y, double rot, bool pres)
        {
            var t = new TextBlock
            {
                Text = text, FontSize = 11,
                Foreground = pres ? B("#F4F1EA") : PInk,
                Background = pres ? B("#AA111111") : B("#CCFFFFFF"),
                Padding = new Thickness(2, 0, 2, 0)
            };
            // Unbounded measuring gives the label's natural one-line size, so (x, y) can be its
            // centre.
            t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var sz = t.DesiredSize;
            // Turning about the label's own centre keeps that centre at (x, y). A rot of -90 makes
            // the text read upward.
            if (rot != 0) t.RenderTransform = new RotateTransform(rot, sz.Width / 2, sz.Height / 2);
            Canvas.SetLeft(t, x - sz.Width / 2);
            Canvas.SetTop(t, y - sz.Height / 2);
            stage.Children.Add(t);
        }

        /// <summary>A tile in the sitting it really has — the tile repeated in its true size and angle; as printed, one rectangle like every role's; presenting, in the mixture and the true colour.</summary>
        internal static string Lay(FrameworkElement res, Canvas stage, double l, double w, PatternFact p, bool pres, Brush face, IList<Brush> mix, LaySpec given = null)
        {
            double W = stage.ActualWidth, H = stage.ActualHeight;
            // The negated comparisons also reject NaN sides. Nothing is drawn and the caption is
            // empty.
            if (W <= 0 || H <= 0 || !(l > 0) || !(w > 0)) return "";
            // The world window is nine times the longer side, clamped to 400–9000, and 0.52 of
            // that tall. Taking the larger ratio covers the stage and crops rather than
            // letterboxing. For a 600 × 300 tile on a 540 × 300 stage: span 5400, height 2808, s =
            // max(0.1, 0.1068) = 0.1068.
            double longest = Math.Max(l, w), span = Math.Max(400, Math.Min(9000, longest * 9)), scale = span * 0.52, s = Math.Max(W / span, H / scale);
            // These offsets centre the cropped overflow and go negative when the window is larger
            // than the stage.
            double ox = (W - span * s) / 2, oy = (H - scale * s) / 2;
            Func<LayPt, Point> q = v => new Point(ox + v.X * s, oy + (scale - v.Y) * s);
            var place = new LayPlace(new LayPt(span * 0.07, scale * 0.1), p?.Angle ?? 0);
            LaySpec sp = null;
            // An explicitly given spec wins. Otherwise one is built from the pattern's bond code,
            // and with neither, sp stays null.
            if (given != null)
                sp = given;
            else if (p != null && !string.IsNullOrEmpty(p.Bond))
                sp = LaySource.SpecFromBondCode(p.Bond, l, w, "one", 0);
            var fits = true;
            string msg;
            List<LayPt[]> parts;
            if (p == null)
            {
                // With no pattern, one tile is centred in the window and unturned. For 600 × 300
                // in 5400 × 2808 its corner sits at (2400, 1254).
                var u = span / 2 - l / 2; var v = scale / 2 - w / 2;
                place = new LayPlace(new LayPt(u, v), 0);
                sp = new LaySpec(LayBond.Stack, l, w, LayJoint.OneLine, 0);
                parts = new List<LayPt[]> { new[] { new LayPt(u, v), new LayPt(u + l, v), new LayPt(u + l, v + w), new LayPt(u, v + w) } };
                msg = "the tile alone · no laying pattern yet";
            }
            else
            {
                // A pattern without a usable spec falls back to a plain stack and drops the
                // pattern's angle.
                if (sp == null)
                {
                    sp = new LaySpec(LayBond.Stack, l, w, LayJoint.OneLine, 0);
                    place = new LayPlace(place.O, 0);
                    msg = p.Name + " has no true-size lay — its areas stay a Hatch";
                }
                else
                {
                    // Fits drives the faded fill, the cross-out, the dimension box and the caption
                    // below.
                    fits = LayPattern.Module(sp).Fits;
                    msg = LayPattern.PatName(sp);
                }
                try
                {
                    // The window is padded by a tenth on every side so tiles crossing the stage
                    // edge are still produced.
                    FrameBox(place, -span * 0.1, -scale * 0.1, span * 1.1, scale * 1.1, out var fx0, out var fy0, out var fx1, out var fy1);
                    parts = LayCount.Tiles(sp, fx0, fy0, fx1, fy1, place);
                }
                catch (Exception ex) { Fault.Note("VariantPics — the lay was not drawn", ex); parts = new List<LayPt[]>(); }
                // The cap bounds the geometry's size when the tile is small against the window.
                if (parts.Count > 6000) parts = parts.Take(6000).ToList();
            }
            // One geometry serves both the single-colour fill and the outline drawn over it.
            var pathG = new StreamGeometry();
            using (var ctx = pathG.Open())
            {
                foreach (var pr in parts)
                {
                    // Each outline is a filled, closed figure whose edges are stroked, with no
                    // smooth joins.
                    ctx.BeginFigure(q(pr[0]), true, true);
                    for (var i = 1; i < pr.Length; i++) ctx.LineTo(q(pr[i]), true, false);
                }
            }
            pathG.Freeze();
            if (pres && mix != null && mix.Count >= 2)
            {
                // The fixed seed gives every tile the same mixture colour on each redraw. A null
                // entry in the mixture is filled grey.
                var rnd = new Random(1234);
                var groups = mix.Select(_ => new List<LayPt[]>()).ToList();
                foreach (var pr in parts) groups[rnd.Next(mix.Count)].Add(pr);
                for (var g = 0; g < groups.Count; g++)
                {
                    var gg = new StreamGeometry();
                    using (var ctx = gg.Open())
                    {
                        foreach (var pr in groups[g])
                        {
                            ctx.BeginFigure(q(pr[0]), true, true);
                            for (var i = 1; i < pr.Length; i++) ctx.LineTo(q(pr[i]), true, false);
                        }
                    }
                    gg.Freeze();
                    // Tiles of a pattern that can't lay the tile are faded to 0.35 opacity.
                    stage.Children.Add(new Path { Data = gg, Fill = mix[g] ?? B("#8C8C8C"), Opacity = fits ? 1 : .35 });
                }
            }
            else if (pres)
                stage.Children.Add(new Path { Data = pathG, Fill = face ?? B("#6E6A64"), Opacity = fits ? 1 : .35 });
            // The outline goes on after any fill so the joints stay visible in both modes.
            stage.Children.Add(new Path { Data = pathG, Stroke = pres ? B("#0E0E0E") : PInk, StrokeThickness = 1 });
            if (!fits)
            {
                // The corner-to-corner cross spans the whole stage.
                stage.Children.Add(new Path
                {
                    Data = Geometry.Parse("M0,0 L" + N(W) + "," + N(H) + " M" + N(W) + ",0 L0," + N(H)),
                    Stroke = Hn.Br(res, "HnDelta"), StrokeThickness = 2, Opacity = .8
                });
            }
            // The dimension box appears only for a fitting, unturned laying and a tile longer than
            // a fortieth of the window. At span 9000, l must exceed 225.
            if (fits && Math.Abs(place.AngleDeg) < 1e-9 && l > span / 40)
            {
                // The box starts at the pattern origin, shifted right by w for the herring bond.
                var bx0 = place.O.X + (sp.Bond == LayBond.Herring ? w : 0);
                var by0 = place.O.Y;
                // a is the tile's upper-left and b its lower-right on screen. Abs and Min keep the
                // rectangle valid whatever order the flip leaves them in.
                var a = q(new LayPt(bx0, by0 + w)); var b = q(new LayPt(bx0 + l, by0));
                var rect = new Rectangle { Width = Math.Abs(b.X - a.X), Height = Math.Abs(b.Y - a.Y), Stroke = PBlue, StrokeThickness = 2.4 };
                Canvas.SetLeft(rect, Math.Min(a.X, b.X)); Canvas.SetTop(rect, Math.Min(a.Y, b.Y));
                stage.Children.Add(rect);
                // Length goes above the box and width to its left, turned to read upward.
                Label(stage, MadeUnits.Said(l), (a.X + b.X) / 2, Math.Min(a.Y, b.Y) - 9, 0, pres);
                Label(stage, MadeUnits.Said(w), Math.Min(a.X, b.X) - 9, (a.Y + b.Y) / 2, -90, pres);
            }
            // Bar length steps with the window: 1000 above 3000, 500 above 1200, otherwise 100.
            double scaleMM = span > 3000 ? 1000 : span > 1200 ? 500 : 100;
            var scaleAt = q(new LayPt(span * 0.72, scale * 0.08));
            var len = scaleMM * s;
            var bar = new Rectangle { Width = len, Height = Math.Max(3, scale * 0.018 * s), Fill = pres ? B("#F4F1EA") : PInk };
            Canvas.SetLeft(bar, scaleAt.X); Canvas.SetTop(bar, scaleAt.Y);
            stage.Children.Add(bar);
            Label(stage, MadeUnits.Said(scaleMM), scaleAt.X + len / 2, scaleAt.Y - 9, 0, pres);
            // The caption reports mode and either the failure to fit or the window size in metres
            // with the lay message.
            return (pres ? "Presentation · " : "as printed · ")
                + (!fits ? (p == null ? "" : p.Name) + " can't lay this tile"
                         : "true size · " + N(span / 1000.0) + " × " + N(scale / 1000.0) + " m · " + msg);
        }

        /// <summary>A reference pattern's byte in 120 × 58 — a patch five times the larger tile across, laid in the pattern's bond at its true angle, and crossed out when the tile does not fit it.</summary>
        internal static Canvas Pattern(FrameworkElement res, PatternFact q, double l, double w, double cw = 120, double chh = 58)
        {
            var cv = new Canvas { Width = cw, Height = chh, Background = Brushes.White, ClipToBounds = true };
            if (q == null || !(l > 0) || !(w > 0)) return cv;
            // The patch is five times the larger side, at least 300, and its height follows the
            // canvas aspect so s maps width exactly.
            var span = Math.Max(300, Math.Max(l, w) * 5);
            var scale = span * chh / cw;
            var s = cw / span;
            // The DRAWN bond, in any letter case, takes the drafted-strokes path instead.
            if (string.Equals(q.Bond, "DRAWN", StringComparison.OrdinalIgnoreCase))
                return DrawnPattern(q, cv, cw, chh);
            var sp = string.IsNullOrEmpty(q.Bond) ? new LaySpec(LayBond.Stack, l, w, LayJoint.OneLine, 0)
                                                  : LaySource.SpecFromBondCode(q.Bond, l, w, "one", 0);
            // A named size set replaces the spec with that set's own bond and example sizes.
            var kind = SizeSets.KindOf(q.Name);
            if (kind != SetKind.None)
                sp = LaySource.SpecForSet(SizeSets.BondCodeOf(kind), SizeSets.Example(kind, l, w), "one", 0);
            // Without a spec the thumbnail stays blank white.
            if (sp == null) return cv;
            List<LayPt[]> parts;
            try
            {
                // The pattern's angle is used only when it has a bond code.
                var place = new LayPlace(new LayPt(span * .05, scale * .04), string.IsNullOrEmpty(q.Bond) ? 0d : q.Angle);
                FrameBox(place, -span * .1, -scale * .1, span * 1.1, scale * 1.1, out var fx0, out var fy0, out var fx1, out var fy1);
                parts = LayCount.Tiles(sp, fx0, fy0, fx1, fy1, place);
            }
            catch { parts = new List<LayPt[]>(); }
            // The thumbnail's cap is half that of the large picture.
            if (parts.Count > 3000) parts = parts.Take(3000).ToList();
            var g = new StreamGeometry();
            using (var ctx = g.Open())
                foreach (var pr in parts)
                {
                    // Figures are unfilled here. Only the stroke shows, mapped with the Y flip and
                    // no offset.
                    ctx.BeginFigure(new Point(pr[0].X * s, (scale - pr[0].Y) * s), false, true);
                    for (var i = 1; i < pr.Length; i++) ctx.LineTo(new Point(pr[i].X * s, (scale - pr[i].Y) * s), true, false);
                }
            g.Freeze();
            cv.Children.Add(new Path { Data = g, Stroke = PInk, StrokeThickness = .8 });
            // The cross-out asks VariantRules, not the module's Fits used by Lay.
            if (!VariantRules.Fits(q, l, w))
                cv.Children.Add(new Path
                {
                    Data = Geometry.Parse("M0,0 L" + N(cw) + "," + N(chh) + " M" + N(cw) + ",0 L0," + N(chh)),
                    Stroke = Hn.Br(res, "HnDelta"), StrokeThickness = 2, Opacity = .8
                });
            return cv;
        }

        /// <summary>A DRAWN pattern's byte in 120 × 58: its own drafted strokes over a patch four times the larger side of its cell, unturned.</summary>
        static Canvas DrawnPattern(PatternFact q, Canvas cv, double cw, double chh)
        {
            try
            {
                // A pattern missing from the database, or without drawn pieces, leaves the
                // thumbnail blank.
                var lp = Data.Db.LayingPatternByName(q.Name);
                var pieces = lp == null ? null : Data.Db.DrawnPiecesFor(lp.Id);
                if (pieces == null) return cv;
                // The pieces are registered before DrawnTile.For is asked for a stack spec
                // carrying their PatBase. A null or not-Ok result leaves the canvas blank.
                DrawnTile.Register(pieces);
                var db = DrawnTile.For(new LaySpec(LayBond.Stack, pieces.W, pieces.H, LayJoint.OneLine, 0) { Drawn = pieces.PatBase });
                if (db == null || !db.Ok) return cv;
                // No minimum here, unlike Pattern: the patch is four times the cell's larger side.
                var span = Math.Max(pieces.W, pieces.H) * 4;
                var scale = span * chh / cw;
                var s = cw / span;
                var segs = LayRender.Segments(db.Families, 0, 0, span, scale,
                    new LayPlace(new LayPt(0, 0), 0), 1, 4000, out _);
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                    foreach (var sg in segs)
                    {
                        // Each segment is a separate open, unfilled two-point figure.
                        ctx.BeginFigure(new Point(sg[0].X * s, (scale - sg[0].Y) * s), false, false);
                        ctx.LineTo(new Point(sg[1].X * s, (scale - sg[1].Y) * s), true, false);
                    }
                g.Freeze();
                cv.Children.Add(new Path { Data = g, Stroke = PInk, StrokeThickness = .8 });
            }
            catch (Exception ex) { Fault.Note("VariantPics — a drawn laying pattern was not drawn", ex); }
            return cv;
        }

        /// <summary>A tile's own proportions in 120 × 58 — the two sides in miniature, scaled against the biggest tile, not a count, not a bond.</summary>
        internal static Canvas Size(double l, double w, double big, Brush fill, Brush ground, double cw = 120, double chh = 58)
        {
            var cv = new Canvas { Width = cw, Height = chh, Background = ground, ClipToBounds = true };
            if (!(l > 0) || !(w > 0)) return cv;
            // The tile is scaled against big inside 16 and 12 margins, and Max(big, 1) avoids
            // dividing by zero. For big 1200: min(104/1200, 46/1200) = 0.0383, so a 600 × 300 tile
            // draws 23 × 11.5.
            var k = Math.Min((cw - 16) / Math.Max(big, 1), (chh - 12) / Math.Max(big, 1));
            // The minimum sizes keep very small tiles visible.
            var rw = Math.Max(2, l * k); var rh = Math.Max(1.5, w * k);
            var r = new Rectangle { Width = rw, Height = rh, Fill = fill, Stroke = B("#0E0E0E"), StrokeThickness = 1 };
            Canvas.SetLeft(r, (cw - rw) / 2); Canvas.SetTop(r, (chh - rh) / 2);
            cv.Children.Add(r);
            return cv;
        }
    }
}
