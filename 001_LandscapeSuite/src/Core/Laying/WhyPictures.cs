/*
 * Builds the pictures for a warning's "Why?" card from a sheet read and one warning row. Plan
 * first resolves a context: the matching layout, then either the layout's own paper or a viewport
 * (the named one, one showing the spot, or the model), each mapped to picture millimetres. It then
 * dispatches on the row's kind to a builder. The builder picks the row's pair, tag, text, hatch or
 * thing by the clamped index, sets the focus box and caption, and adds a true-size shot and an
 * enlarged shot. Every shot paints the scene faded toward white, repaints the subject on top in a
 * warning colour, and adds measuring marks in panel pixels through PxOf.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    ///  The "Why?" card's pictures. Each shows the thing itself at true size and enlarged, with
    ///  the gap or measure the warning is about. The sheet around it is drawn faded toward white,
    ///  through the viewport that shows the spot.
    /// </summary>
    public static class WhyPictures
    {
        /// <summary>
        /// Panel size and the three mark colours. Colours are packed as 0xRRGGBB, the layout Fade
        /// unpacks them by.
        /// </summary>
        public const double W = 196, H = 96;
        public const int Amber = 0xD3A03F, Red = 0xE0533D, Ink = 0x1A1A1A;
        /// <summary>
        /// The share of each channel's distance to white that Fade closes. At 0.74 a channel of 0
        /// becomes round(255 × 0.74) = 189, and 255 stays 255.
        /// </summary>
        public const double FadeShare = 0.74;
        /// <summary>
        /// Upper width for background lines in enlarged shots, and the pen for the ink bar's limit
        /// mark.
        /// </summary>
        public const double FadedPenPx = 1.2;

        /// <summary>
        /// Splits the colour into red, green and blue, moves each channel toward 255 by FadeShare,
        /// and repacks it. For example, a channel of 100 becomes round(100 + 155 × 0.74) = 215.
        /// </summary>
        public static int Fade(int rgb)
        {
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            Func<int, int> f = c => (int)Math.Round(c + (255 - c) * FadeShare);
            return (f(r) << 16) | (f(g) << 8) | f(b);
        }

        /// <summary>
        /// Two decimals below ten and one from ten up, always in invariant culture, with trailing
        /// zeros dropped. So 2.456 gives "2.46 mm", 12.34 gives "12.3 mm" and 3.0 gives "3 mm".
        /// </summary>
        public static string Mm(double v) => v.ToString(v < 10 ? "0.##" : "0.#", Inv) + " mm";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The least enlargement whose spot is still <paramref name="wMm"/>×<paramref name="hMm"/>
        /// inside the panel — 35%, so the figures around it stay around it — clamped to something readable.</summary>
        public static double FitStep(double wMm, double hMm, double unitsPerMm, double wPx, double hPx)
        {
            // Written as !(x > 0), so zero, negative and NaN scales all fall back to a step of 8.
            if (!(unitsPerMm > 0)) return 8;
            // A spot with no positive width and no positive height has nothing to fit, so it also
            // gets 8.
            if (!(wMm > 1e-9) && !(hMm > 1e-9)) return 8;
            // The step at which the spot's width plus 35% fills the panel width. With wMm 10, 3.78
            // units per mm and a 196 px panel, that is 196 / (10 × 3.78 × 1.35) ≈ 3.84. A side
            // that is zero gives MaxValue and so does not limit the step.
            double byW = wMm > 1e-9 ? wPx / (wMm * unitsPerMm * 1.35) : double.MaxValue;
            double byH = hMm > 1e-9 ? hPx / (hMm * unitsPerMm * 1.35) : double.MaxValue;
            // The tighter of the two sides wins, then the result is held between ×1.5 and ×40.
            return Math.Max(1.5, Math.Min(40, Math.Min(byW, byH)));
        }

        /// <summary>"×4.5" below ten, "×12" from ten up.</summary>
        public static string StepWords(double s) => "×" + (s < 10 ? Math.Round(s, 1) : Math.Round(s)).ToString(Inv);

        /// <summary>How close two gestures come — their edges when both are edges, else their vertices.</summary>
        public static double Nearest(IList<LayPt> a, IList<LayPt> b, out LayPt pa, out LayPt pb)
        {
            // The fallback pair is the two first vertices, or the origin for an empty list. These
            // are what pa and pb report when the lists are too short to have edges.
            LayPt ra = a.Count > 0 ? a[0] : new LayPt(0, 0), rb = b.Count > 0 ? b[0] : new LayPt(0, 0);
            pa = ra; pb = rb;
            // With fewer than two points on either side there are no edges, so the distance is
            // simply the one between the first points.
            if (a.Count < 2 || b.Count < 2) { pa = ra; pb = rb; return (pa - pb).Length; }
            double best = double.MaxValue;
            // For each vertex of p, this projects onto every edge of q, including the closing edge
            // from the last point back to the first, and keeps the nearest hit. The swap flag
            // keeps ra on a's side and rb on b's side when the roles are reversed.
            Action<IList<LayPt>, IList<LayPt>, bool> x = (p, q, swap) =>
            {
                foreach (LayPt v in p)
                    for (int i = 0; i < q.Count; i++)
                    {
                        LayPt e0 = q[i], e = q[(i + 1) % q.Count] - e0;
                        double t = e.Dot(e);
                        // u is the projection parameter held within [0,1], and an edge with
                        // squared length below 1e-24 counts as its start point. For v = (1,1), e0
                        // = (0,0) and e = (2,0): t = 4, u = 2/4 = 0.5, pt = (1,0), d = 1.
                        double u = t < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (v - e0).Dot(e) / t));
                        LayPt pt = e0 + e * u;
                        double d = (v - pt).Length;
                        if (d < best)
                        {
                            best = d;
                            if (swap) { rb = v; ra = pt; } else { ra = v; rb = pt; }
                        }
                    }
            };
            // Both directions are run, because the nearest approach of two non-crossing outlines
            // lies at a vertex of one against an edge of the other.
            x(a, b, false); x(b, a, true);
            pa = ra; pb = rb;
            // When either outline has three or more points and contains a vertex of the other, the
            // distance is reported as 0. pa and pb still hold the nearest edge points found above.
            if ((a.Count >= 3 && b.Any(v => LayMath.Inside(a, v))) ||
                (b.Count >= 3 && a.Any(v => LayMath.Inside(b, v)))) return 0;
            return best;
        }

        /// <summary>
        /// Returns an empty plan for missing input. index selects which of the row's items is
        /// shown, and the builders clamp it to their list.
        /// </summary>
        public static WhyPlan Plan(WhyInput a, int index)
        {
            var plan = new WhyPlan();
            if (a == null || a.Read == null || a.Row == null) return plan;
            try
            {
                var c = Context(a);
                if (c == null) return plan;
                // The layer's turn is stored in radians, and the plan carries it in degrees.
                plan.TurnDeg = c.Layer.TurnRad * 180 / Math.PI;
                plan.Through = c.Through;
                // Touching and TooClose both go to Pairs, which hands over to Singles when no
                // reported pair involves the row's tags.
                switch (a.Row.Kind)
                {
                    case SheetKind.Touching:
                    case SheetKind.TooClose:          Pairs(c, plan, index); break;
                    case SheetKind.LeaderTooLong:
                    case SheetKind.SizedForAnotherScale: Singles(c, plan, index); break;
                    case SheetKind.GreyHatch:         Hatch(c, plan); break;
                    case SheetKind.SmallText:         Texts(c, plan, index); break;
                    default:
                        // The warnings over other laid things name their things by the row's
                        // handles; a check of the sheet as a whole gets the plain spot.
                        if (a.Row.SheetCheck) Plain(c, plan); else Things(c, plan, index);
                        break;
                }
                // A builder that returns early leaves no shots, so the card falls back to the
                // plain spot rather than staying empty.
                if (plan.Shots.Count == 0) Plain(c, plan);
            }
            catch (Exception ex) { Fault.Note("WhyPictures — the card's pictures", ex); }
            return plan;
        }

        // The sheet's setting — the layout and the viewport that shows the spot, mapped to the
        // picture's millimetres, with that viewport's frozen layers; or, for the laid paper, the
        // paper itself.
        static Ctx Context(WhyInput a)
        {
            SheetRead read = a.Read; SheetRow row = a.Row;
            // Upm defaults to 96 / 25.4 ≈ 3.78 when the input gives no positive units per mm.
            var c = new Ctx { A = a, Row = row, Upm = a.UnitsPerMm > 0 ? a.UnitsPerMm : 96.0 / 25.4 };
            // The layout is matched by name, ignoring case. It stays null when none matches, and
            // the later steps then use the model.
            c.Lo = read.Layouts.FirstOrDefault(l => string.Equals(l.Name, row.Sheet, StringComparison.OrdinalIgnoreCase));
            // This paper branch applies only when a layout was found. Here Vp stays null, and the
            // later checks on Vp skip their viewport tests.
            if (c.Lo != null && row.Viewport == "Its Paper")
            {
                // The laid paper: the scene is the paper itself, indexed in its own units.
                c.OnPaper = true;
                c.Layer = new PaperLayer
                {
                    Index = new PaperIndex(c.Lo.Paper, 170.0 / Math.Max(1e-9, c.Lo.MmPerPaperUnit)),
                    MmPerUnit = c.Lo.MmPerPaperUnit, Model = false
                };
                // On paper, Ppu is the layout's millimetres per paper unit. The builders multiply
                // drawing heights and spacings by it to get paper millimetres.
                c.Ppu = c.Lo.MmPerPaperUnit;
                return c;
            }
            // The viewport the row names; else the first plan viewport at a custom scale whose
            // clip shows the spot; else the model at the drawing's scale.
            c.Vp = c.Lo?.Vps.FirstOrDefault(v => v != null && v.Handle == row.VpHandle);
            if (c.Vp == null && c.Lo != null)
            {
                // The fallback requires a viewport that is on, a plan view, at a positive custom
                // scale, with a clip of at least three points that contains the row's spot.
                c.Vp = c.Lo.Vps.FirstOrDefault(v => v != null && v.On && v.Plan && v.CustomScale > 0
                    && v.Clip.Count >= 3 && v.Shows(row.At));
                if (c.Vp != null) c.Through = "the viewport that shows its spot (" + c.Vp.Label + ")";
            }
            // Through stays empty when the row named its own viewport. It is filled only for the
            // two fallbacks, so the card can say which view it used.
            if (c.Vp == null) { c.Vp = SheetJudge.ModelVp(read); c.Through = "the model at the drawing's scale (no viewport shows it)"; }
            PaperLayer vl = c.Vp.Layer2;
            // The model's own index when the read built one; else one over the whole model,
            // its cells 170 mm of paper at the drawing's scale.
            PaperIndex idx = a.ModelIndex ??
                new PaperIndex(read.Model, 170.0 * (read.ModelDen > 0 ? read.ModelDen : 100.0) /
                    Math.Max(1e-9, read.Mm));
            // This takes the viewport layer's mapping and frozen layers but swaps in the model
            // index, so the whole model is searched through that viewport's view.
            c.Layer = new PaperLayer
            {
                Index = idx, MmPerUnit = vl.MmPerUnit, TurnRad = vl.TurnRad,
                Origin = vl.Origin, PaperAt = vl.PaperAt, Frozen = vl.Frozen
            };
            c.Ppu = vl.MmPerUnit;
            return c;
        }

        // The layer's settings over just these primitives.
        static PaperLayer With(PaperLayer l, IList<PaperPrim> prims) => new PaperLayer
        {
            Index = new PaperIndex(prims, l.Index != null ? l.Index.Cell : 170),
            MmPerUnit = l.MmPerUnit, TurnRad = l.TurnRad, Origin = l.Origin,
            PaperAt = l.PaperAt, Frozen = l.Frozen, Model = l.Model
        };

        // One picture at one centre and one step: the scene faded, without leaveOut, and the
        // subject drawn over it in the given colour (-1 keeps its own).
        static PaperPicture Shot(Ctx c, LayPt look, double step, IList<PaperPrim> subject,
                                 ICollection<PaperPrim> leaveOut, int colour)
        {
            var a = c.A;
            // The builders pass the subject as leaveOut, so the faded scene does not draw the
            // subject a second time beneath its coloured copy. An empty or null leaveOut skips
            // nothing.
            HashSet<PaperPrim> skip = leaveOut != null && leaveOut.Count > 0
                ? new HashSet<PaperPrim>(leaveOut) : null;
            PaperPicture pic = PaperPaint.Plan(new List<PaperLayer> { c.Layer }, look,
                a.W, a.H, c.Upm, step, a.Cache, 20000,
                skip == null ? (Func<PaperPrim, bool>)null : p => skip.Contains(p));
            // The background — the sheet's own colours, faded into white; enlarged, its lines
            // are no heavier than the faded pen.
            foreach (PaperItem it in pic.Items)
            {
                it.Rgb = Fade(it.Rgb);
                // Only enlarged shots (step above 1.01) get this cap, so a thick line magnified
                // does not swamp the picture. True-size shots keep their widths.
                if (step > 1.01 && it.Kind == PaperItemKind.Line && it.WidthPx > FadedPenPx)
                    it.WidthPx = FadedPenPx;
            }
            if (subject != null && subject.Count > 0)
            {
                // The subject is painted as its own layer at the same centre and step, so its
                // items land exactly over the faded scene.
                var twin = new List<PaperLayer> { With(c.Layer, subject) };
                var hot = PaperPaint.Plan(twin, look, a.W, a.H, c.Upm, step, a.Cache, 20000);
                foreach (PaperItem it in hot.Items)
                {
                    if (colour >= 0) it.Rgb = colour;
                    // Subject lines are held between 1 px and 2.5 px when enlarged, or 1.6 px at
                    // true size. A 4 px line at ×3 becomes 2.5, and a 0.5 px line becomes 1.
                    if (it.Kind == PaperItemKind.Line) it.WidthPx = Math.Max(1, Math.Min(it.WidthPx, step > 1.01 ? 2.5 : 1.6));
                    // Subject items are appended after the faded items, following them in the
                    // picture's item list.
                    pic.Items.Add(it);
                }
            }
            return pic;
        }

        /// <summary>
        /// Maps a paper-millimetre point to panel pixels. look sits at the panel centre, k is
        /// pixels per millimetre, and y is flipped downward. With a 196×96 panel and k = 15.12, a
        /// point 1 mm right of and 1 mm above look lands at (113.12, 32.88).
        /// </summary>
        static Func<LayPt, LayPt> PxOf(WhyInput a, LayPt look, double k) => q =>
            new LayPt((q.X - look.X) * k + a.W / 2, a.H / 2 - (q.Y - look.Y) * k);

        static void Line(PaperPicture p, LayPt a, LayPt b, double w, int rgb)
            => p.Items.Add(new PaperItem { Kind = PaperItemKind.Line, Pts = new[] { a, b }, WidthPx = w, Rgb = rgb });
        static void Words(PaperPicture p, LayPt at, string s, int rgb, double px = 9)
            => p.Items.Add(new PaperItem { Kind = PaperItemKind.Text, At = at, HeightPx = px, Text = s, Rgb = rgb, Font = "Segoe UI" });
        /// <summary>
        /// The pattern starts at a and repeats every dash plus gap, with the last dash cut at the
        /// end. A 12 px run at 3/2 gives dashes over 0–3, 5–8 and 10–12. A zero-length run draws
        /// nothing.
        /// </summary>
        static void Dashed(PaperPicture p, LayPt a, LayPt b, double w, int rgb, double dashPx = 3, double gapPx = 2)
        {
            LayPt d = b - a;
            double len = d.Length;
            if (len < 1e-9) return;
            LayPt u = d * (1 / len);
            for (double t = 0; t < len; t += dashPx + gapPx)
                Line(p, a + u * t, a + u * Math.Min(len, t + dashPx), w, rgb);
        }
        /// <summary>
        /// The loops are already in paper millimetres and px maps them to pixels. Loops with fewer
        /// than three points are skipped.
        /// </summary>
        static void Rims(PaperPicture p, IEnumerable<LayPt[]> loopsMm, Func<LayPt, LayPt> px, int rgb, double w)
        {
            foreach (var loop in loopsMm)
                if (loop != null && loop.Length >= 3)
                    p.Items.Add(new PaperItem
                    {
                        Kind = PaperItemKind.Line, Pts = loop.Select(px).ToArray(),
                        Closed = true, WidthPx = w, Rgb = rgb
                    });
        }

        /// <summary>
        /// Returns the primitives whose Source, XSource or OwnHandle is among the handles, ignoring
        /// case and dropping empty handles. The pool is the layout's paper in the paper context,
        /// otherwise the model.
        /// </summary>
        static List<PaperPrim> BySource(Ctx c, IEnumerable<string> handles)
        {
            var want = new HashSet<string>(handles.Where(h => !string.IsNullOrEmpty(h)), StringComparer.OrdinalIgnoreCase);
            return (c.OnPaper ? c.Lo.Paper : c.A.Read.Model)
                .Where(p => p != null && ((p.Source != null && want.Contains(p.Source)) ||
                    (p.XSource != null && p.XSource.Length > 0 && want.Contains(p.XSource)) ||
                    (p.OwnHandle != null && p.OwnHandle.Length > 0 && want.Contains(p.OwnHandle))))
                .ToList();
        }

        /// <summary>
        /// All four corners of each primitive's box go through ToPaper, because a turned viewport
        /// rotates the box. Returns false with zeros when there are no primitives, and callers then
        /// give up or use another source.
        /// </summary>
        static bool BoxMm(Ctx c, IEnumerable<PaperPrim> prims, out double x0, out double y0, out double x1, out double y1)
        {
            var pts = new List<LayPt>();
            foreach (PaperPrim p in prims)
            {
                pts.Add(c.Layer.ToPaper(new LayPt(p.X0, p.Y0)));
                pts.Add(c.Layer.ToPaper(new LayPt(p.X1, p.Y0)));
                pts.Add(c.Layer.ToPaper(new LayPt(p.X1, p.Y1)));
                pts.Add(c.Layer.ToPaper(new LayPt(p.X0, p.Y1)));
            }
            if (pts.Count == 0) { x0 = y0 = x1 = y1 = 0; return false; }
            LayMath.Bounds(pts, out x0, out y0, out x1, out y1);
            return true;
        }

        /// <summary>
        /// Sets the plan's focus centre and size from a paper-millimetre box.
        /// </summary>
        static void Focus(WhyPlan plan, double x0, double y0, double x1, double y1)
        {
            plan.FocusMm = new LayPt((x0 + x1) / 2, (y0 + y1) / 2);
            plan.FocusWmm = x1 - x0;
            plan.FocusHmm = y1 - y0;
            plan.HasFocus = true;
        }

        // The tags the row names by handle, where the viewport's clip shows them.
        static List<int> TagIdx(Ctx c)
        {
            SheetRead read = c.A.Read; SheetRow row = c.Row;
            var wanted = new HashSet<string>(row.Handles.Concat(row.XHandles), StringComparer.OrdinalIgnoreCase);
            var idx = new List<int>();
            for (int t = 0; t < read.Tags.Count; t++)
            {
                TagSpacing.Tag tag = read.Tags[t];
                if (tag == null || string.IsNullOrEmpty(tag.Handle) || !wanted.Contains(tag.Handle)) continue;
                LayPt at;
                if (tag.Quad != null && tag.Quad.Length >= 8)
                    at = new LayPt((tag.Quad[0] + tag.Quad[2] + tag.Quad[4] + tag.Quad[6]) / 4,
                                   (tag.Quad[1] + tag.Quad[3] + tag.Quad[5] + tag.Quad[7]) / 4);
                else if (tag.HasArrow) at = new LayPt(tag.Ax, tag.Ay);
                else continue;
                if (c.Lo != null && c.Vp != null && c.Vp.Clip.Count >= 3 && !c.Vp.Shows(at)) continue;
                idx.Add(t);
            }
            return idx;
        }
        /// <summary>
        /// Returns the four quad corners in paper millimetres, or an empty list when the quad is
        /// missing. Pairs uses the corners for the tag's size and centroid.
        /// </summary>
        static List<LayPt> QuadMm(Ctx c, TagSpacing.Tag t)
        {
            var q = new List<LayPt>();
            if (t.Quad == null || t.Quad.Length < 8) return q;
            for (int k = 0; k < 4; k++) q.Add(c.Layer.ToPaper(new LayPt(t.Quad[2 * k], t.Quad[2 * k + 1])));
            return q;
        }

        // The set the spacing is judged over: every tag the viewport shows, not on a layer it
        // freezes, and not drawn at a scale more than a quarter off the viewport's — in the
        // read's order.
        static List<int> JudgedIdx(Ctx c)
        {
            SheetRead read = c.A.Read;
            var idx = new List<int>();
            for (int t = 0; t < read.Tags.Count; t++)
            {
                TagSpacing.Tag tag = read.Tags[t];
                if (tag == null) continue;
                LayPt q;
                if (tag.Quad != null && tag.Quad.Length >= 8)
                    q = new LayPt((tag.Quad[0] + tag.Quad[2] + tag.Quad[4] + tag.Quad[6]) / 4,
                                  (tag.Quad[1] + tag.Quad[3] + tag.Quad[5] + tag.Quad[7]) / 4);
                else if (tag.HasArrow) q = new LayPt(tag.Ax, tag.Ay);
                else continue;
                bool noVp = c.Lo == null;
                if (!noVp && c.Vp != null && !c.Vp.Shows(q)) continue;
                string lay = t < read.TagLayers.Count ? (read.TagLayers[t] ?? "") : "";
                if (!noVp && c.Vp != null && c.Vp.Frozen.Contains(lay)) continue;
                // A tag without its own positive scale denominator takes the model's.
                double pd = t < read.TagDen.Count && read.TagDen[t] > 0 ? read.TagDen[t] : read.ModelDen;
                // A tag at 1:200 in a 1:100 viewport gives |200/100 − 1| = 1 and is left out. One
                // at 1:120 gives 0.2 and is kept.
                if (!noVp && c.Vp != null && pd > 0 && c.Vp.Den > 0 && Math.Abs(pd / c.Vp.Den - 1) > 0.25) continue;
                idx.Add(t);
            }
            return idx;
        }

        // Tags too close or touching — the pairs the judgment reports that involve the row's
        // tags, nearest first: at true size and enlarged to the gap.
        static void Pairs(Ctx c, WhyPlan plan, int index)
        {
            SheetRead read = c.A.Read;
            var mine = new HashSet<int>(TagIdx(c));
            List<int> idx = JudgedIdx(c);
            // There must be at least one of the row's tags and something to judge them among, or
            // nothing is drawn here.
            if (mine.Count == 0 || idx.Count == 0) return;
            double denom = c.Lo != null && c.Vp != null && c.Vp.Den > 0 ? c.Vp.Den
                         : (read.ModelDen > 0 ? read.ModelDen : 100);
            // The judgment's scale is the denominator divided by read.Mm, or by 1 when read.Mm is
            // not positive. The verdict's pairs refer to positions in idx, so they are mapped back
            // to read.Tags indices next.
            TagSpacing.Verdict v = SheetJudge.JudgeTags(read, idx, denom / (read.Mm > 0 ? read.Mm : 1));
            bool touch = c.Row.Kind == SheetKind.Touching;
            // Only the touching or too-close pairs with one of the row's tags on either side are
            // kept.
            var pairs = (touch ? v.Touch : v.Close)
                .Select(p => new { P = p, A = idx[p.A], B = idx[p.B] })
                .Where(p => mine.Contains(p.A) || mine.Contains(p.B)).ToList();
            pairs = pairs.OrderBy(p => p.P.Mm).ToList();
            // When none of the reported pairs involves the row's tags, the tags are shown on their
            // own instead.
            if (pairs.Count == 0) { Singles(c, plan, index); return; }
            // The index is clamped into range, so 5 with three pairs shows pair 3, and a negative
            // index shows pair 1.
            int k = Math.Max(0, Math.Min(pairs.Count - 1, index));
            plan.Index = k; plan.Count = pairs.Count;
            TagSpacing.Tag ta = read.Tags[pairs[k].A], tb = read.Tags[pairs[k].B];
            var subject = BySource(c, new[] { ta.Handle, tb.Handle });
            double x0, y0, x1, y1;
            List<LayPt> qa = QuadMm(c, ta), qb = QuadMm(c, tb);
            // The focus box comes from the two tags' primitives, else from their quads. With
            // neither, Pairs returns without shots and Plan draws the plain spot.
            if (!BoxMm(c, subject, out x0, out y0, out x1, out y1))
            {
                List<LayPt> both = qa.Concat(qb).ToList();
                if (both.Count == 0) return;
                LayMath.Bounds(both, out x0, out y0, out x1, out y1);
            }
            Focus(plan, x0, y0, x1, y1);
            int colour = touch ? Red : Amber;
            // The gap's two ends when the verdict measured them, else its single point for both.
            // That leaves a zero chord, which the corridor code below handles.
            LayPt a = pairs[k].P.HasEnds
                ? c.Layer.ToPaper(new LayPt(pairs[k].P.P0X, pairs[k].P.P0Y))
                : c.Layer.ToPaper(new LayPt(pairs[k].P.X, pairs[k].P.Y));
            LayPt b = pairs[k].P.HasEnds
                ? c.Layer.ToPaper(new LayPt(pairs[k].P.P1X, pairs[k].P.P1Y))
                : a;
            double gapMm = touch ? 0 : pairs[k].P.Mm;
            // The limit shown is the pair's own limit, halved when a leader runs by a bubble, or
            // the read's tag gap when the pair carries none.
            double want = pairs[k].P.LimitMm > 0
                ? (pairs[k].P.Why == TagSpacing.Reason.LeaderByBubble ? pairs[k].P.LimitMm / 2 : pairs[k].P.LimitMm)
                : read.TagGapMm;
            string asked = pairs[k].P.Why == TagSpacing.Reason.LeaderByBubble
                ? "a leader " + Mm(gapMm) + " from a bubble"
                : pairs[k].P.Why == TagSpacing.Reason.LeaderByLeader
                    ? "leaders " + Mm(gapMm) + " apart" : Mm(gapMm) + " apart";
            string lim = pairs[k].P.Why == TagSpacing.Reason.LeaderByBubble ||
                         pairs[k].P.Why == TagSpacing.Reason.LeaderByLeader
                ? "the Leader Corridor asks " : "Gap Between Tags asks ";
            // For example: "Pair 2 of 3 · 1.2 mm apart · Gap Between Tags asks 2 mm".
            plan.Caption = "Pair " + (k + 1) + " of " + pairs.Count + " · " +
                (touch ? "touching" : asked) + " · " + lim + Mm(want);
            LayPt mid = new LayPt((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            // The tag's size is the longer of its two quad sides from corner 0, or 3 mm for a tag
            // without a quad.
            double meas = qa.Count >= 4
                ? Math.Max((qa[1] - qa[0]).Length, (qa[3] - qa[0]).Length) : 3.0;
            // The fitted width is the largest of 2.2 × the tag size, 2.4 × the limit and 1.6 × the
            // chord; the height is 1.4 × the tag size, at least 2. With size 3, limit 2 and chord
            // 1 that is 6.6 × 4.2 mm. At 3.78 px/mm in a 196×96 panel, byW ≈ 5.82 and byH ≈ 4.48,
            // so the step is ×4.48.
            double s = FitStep(Math.Max(Math.Max(meas * 2.2, want * 2.4), (b - a).Length * 1.6),
                               Math.Max(meas * 1.4, 2.0), c.Upm, c.A.W, c.A.H);
            // The centre moves to the middle of the gap, replacing the box centre that Focus set.
            plan.FocusMm = mid; plan.FocusWmm = Math.Max(plan.FocusWmm, 0); plan.HasFocus = true;
            foreach (double step in new[] { 1.0, s })
            {
                PaperPicture pic = Shot(c, mid, step, subject, subject, colour);
                Func<LayPt, LayPt> px = PxOf(c.A, mid, c.Upm * step);
                // Gap ends in panel pixels for this step. They are recomputed per shot because the
                // scale changes.
                LayPt pa = px(a), pbx = px(b);
                if (!touch)
                {
                    Line(pic, pa, pbx, 1, Ink);          // the gap the figure by the pair is measured over
                    // A short crossbar at each end of the gap line.
                    Tick(pic, pa, pbx); Tick(pic, pbx, pa);
                }
                // The corridor to keep ORTHOGONAL TO THE CHORD, not to either segment: a touch has
                // no gap line (its endpoints coincide or nearly so). Fall back to the two tags'
                // centroids (the ends are corners of the glyph quads, for text tags).
                LayPt along = (b - a);
                double clen = along.Length;
                if (clen < 1e-9 && qa.Count >= 3 && qb.Count >= 3)
                {
                    along = LayMath.Centroid(qb) - LayMath.Centroid(qa);
                    clen = along.Length;
                }
                if (clen > 1e-9 && want > 0)
                {
                    LayPt cu = along * (1 / clen), cn = new LayPt(-cu.Y, cu.X);   // along the pair; ⊥ the pair
                    // g0 lies the limit's distance from the first end along the chord. The dashed
                    // bar across it, as long as the tag's size, shows where the limit falls.
                    LayPt g0 = a + cu * want;
                    Dashed(pic, px(g0 + cn * (meas / 2)), px(g0 - cn * (meas / 2)), 1, colour, 3, 2);
                }
                // The gap figure sits at the panel's bottom-left corner, 4 px in from each edge.
                Words(pic, new LayPt(4, c.A.H - 4), touch ? "Touching" : Mm(gapMm) + " · needs " + Mm(want), Ink, 9);
                plan.Shots.Add(new WhyShot { Pic = pic, Label = step <= 1.01 ? "True Size" : StepWords(step) + " · the gap" });
            }
        }

        /// <summary>
        /// Draws a 6 px crossbar, 3 px to either side, perpendicular to the direction toward the
        /// other point. Coincident points draw nothing.
        /// </summary>
        static void Tick(PaperPicture p, LayPt at, LayPt toward)
        {
            LayPt d = toward - at;
            double len = d.Length;
            if (len < 1e-9) return;
            LayPt n = new LayPt(-d.Y / len, d.X / len) * 3;
            Line(p, at + n, at - n, 1, Ink);
        }

        // A leader too long, or a tag sized for another scale: the row's tags, one at a time,
        // longest leader first — at true size and enlarged.
        static void Singles(Ctx c, WhyPlan plan, int index)
        {
            SheetRead read = c.A.Read;
            // Only the row's tags that are visible in the viewport are candidates.
            List<int> list = TagIdx(c);
            if (list.Count == 0) return;
            // A too-long leader: those the judgment flags among them, when any.
            if (c.Row.Kind == SheetKind.LeaderTooLong)
            {
                double denom = c.Vp != null && c.Vp.Den > 0 ? c.Vp.Den : (read.ModelDen > 0 ? read.ModelDen : 100);
                TagSpacing.Verdict v = SheetJudge.JudgeTags(read, list, denom / (read.Mm > 0 ? read.Mm : 1));
                var tooLong = new List<int>();
                // The verdict's TooLong flags are read by position in list, with a bounds check.
                // When nothing is flagged the full list is kept on the next line.
                for (int k = 0; k < list.Count; k++)
                    if (k < v.TooLong.Length && v.TooLong[k]) tooLong.Add(list[k]);
                if (tooLong.Count > 0) list = tooLong;
            }
            // A tag's leader length is the sum of its segments in paper millimetres. Each segment
            // is four numbers (x0, y0, x1, y1), and shorter or null entries are skipped.
            double Measure(int i)
            {
                double sum = 0;
                foreach (double[] s in read.Tags[i].Segs)
                    if (s != null && s.Length >= 4)
                        sum += (c.Layer.ToPaper(new LayPt(s[2], s[3])) - c.Layer.ToPaper(new LayPt(s[0], s[1]))).Length;
                return sum;
            }
            // Longest leader first. OrderByDescending is stable, so equal lengths keep the read's
            // order.
            list = list.OrderByDescending(Measure).ToList();
            int k0 = Math.Max(0, Math.Min(list.Count - 1, index));
            plan.Index = k0; plan.Count = list.Count;
            TagSpacing.Tag t = read.Tags[list[k0]];
            var subject = BySource(c, new[] { t.Handle });
            double x0, y0, x1, y1;
            // With no primitives to box, Singles returns without shots and the plain spot is shown
            // instead.
            if (!BoxMm(c, subject, out x0, out y0, out x1, out y1)) return;
            Focus(plan, x0, y0, x1, y1);
            double leader = Measure(list[k0]);
            plan.Caption = "Tag " + (k0 + 1) + " of " + list.Count +
                (c.Row.Kind == SheetKind.LeaderTooLong ? " · its leader " + Mm(leader) : "");
            double spot = FitStep(x1 - x0, y1 - y0, c.Upm, c.A.W, c.A.H);
            foreach (double s in new[] { 1.0, spot })
            {
                PaperPicture pic = Shot(c, plan.FocusMm, s, subject, subject, Amber);
                if (c.Row.Kind == SheetKind.LeaderTooLong)
                    Words(pic, new LayPt(4, c.A.H - 4), "Leader " + Mm(leader), Ink, 9);
                // The enlarged label names the leader or the tag, depending on the row's kind.
                plan.Shots.Add(new WhyShot { Pic = pic, Label = s <= 1.01 ? "True Size" : StepWords(s) + (c.Row.Kind == SheetKind.LeaderTooLong ? " · the leader" : " · the tag") });
            }
        }

        // Grey hatch — the pieces as they print, with their ink and line spacing (InkRule.Grey)
        // against the limits; then after the row's scale fix; then enlarged to the line spacing.
        static void Hatch(Ctx c, WhyPlan plan)
        {
            SheetRead read = c.A.Read;
            SheetRow row = c.Row;
            List<PaperPrim> pool = c.OnPaper ? c.Lo.Paper : read.Model;
            var handles = new HashSet<string>(row.Handles, StringComparer.OrdinalIgnoreCase);
            // A piece is taken when it is a hatch with families and either is not nested and has
            // its Source among the row's handles, or matches the row by SameLook.
            var pieces = pool.Where(p => p != null && p.Kind == PaperKind.Hatch && p.Families != null &&
                (!p.Nested && p.Source != null && handles.Contains(p.Source) || SameLook(p, row, c))).ToList();
            if (pieces.Count == 0) return;
            LayPt anchor = c.Layer.ToPaper(row.At);
            // The piece whose first loop contains the row's spot is preferred, then the one with
            // the largest box area.
            PaperPrim piece = pieces.OrderBy(p => LayMath.Inside(p.Loops[0], row.At) ? 0 : 1)
                .ThenByDescending(p => (p.X1 - p.X0) * (p.Y1 - p.Y0)).First();
            double bx0, by0, bx1, by1;
            BoxMm(c, new[] { piece }, out bx0, out by0, out bx1, out by1);
            Focus(plan, bx0, by0, bx1, by1);
            // The centre is the row's spot when it lies in the chosen piece, else the centre of
            // that piece's box.
            LayPt look = LayMath.Inside(piece.Loops[0], row.At) ? anchor : plan.FocusMm;
            // Limits come from the input, or the defaults for the viewport's sheet type, or the
            // plan type when there is no viewport.
            PaperLimits lim = c.A.Limits ?? PaperLimits.Default((SheetType)(c.Vp != null ? (int)c.Vp.Type : (int)SheetType.Plan));
            // Ppu is passed to InkRule.Grey as its weight argument. The piece's line weight falls
            // back to 0.18 mm when unset, and the results come back in apart and inkNow.
            double weightPx = c.Ppu, apart, inkNow;
            InkRule.Grey(piece.Families, weightPx, piece.WeightMm > 0 ? piece.WeightMm : 0.18,
                lim.GreyMm, lim.InkPct, out apart, out inkNow);
            // Every outline of every matched piece is mapped to paper millimetres once, and all
            // three shots reuse them.
            var loops = pieces.SelectMany(p => p.Loops.Where(l => l != null && l.Count >= 3)
                .Select(l => l.Select(c.Layer.ToPaper).ToArray())).ToList();
            // Shot one: the pieces as they print, their rims, and the ink bar.
            PaperPicture pic = Shot(c, look, 1.0, pieces, pieces, -1);
            Rims(pic, loops, PxOf(c.A, look, c.Upm), Amber, 1.6);
            InkBar(pic, c.A, inkNow, lim, apart);
            plan.Shots.Add(new WhyShot { Pic = pic, Label = "As It Prints" });
            // Shot two: after the row's scale fix, every family scaled by the row's figure.
            if (row.Value > 1 + 1e-9 && row.Fixes.Contains("scale"))
            {
                // Scaled shares Loops with its source, which is how the next call finds the eased
                // copy of the chosen piece by reference.
                var eased = pieces.Select(p => Scaled(p, row.Value)).ToList();
                // The scaled pieces are drawn while the originals are left out of the faded scene,
                // so only the eased pattern shows.
                PaperPicture pic2 = Shot(c, look, 1.0, eased, pieces, -1);
                Rims(pic2, loops, PxOf(c.A, look, c.Upm), Amber, 1.6);
                double apart2, ink2;
                InkRule.Grey(eased.First(p => ReferenceEquals(p.Loops, piece.Loops)).Families,
                    weightPx, piece.WeightMm > 0 ? piece.WeightMm : 0.18, lim.GreyMm, lim.InkPct, out apart2, out ink2);
                InkBar(pic2, c.A, ink2, lim, apart2);
                plan.Shots.Add(new WhyShot { Pic = pic2, Label = "After Scale It to Read ×" + row.Value.ToString(row.Value < 10 ? "0.##" : "0.#", Inv) });
            }
            // Shot three: enlarged until the piece's closest lines stand apart.
            double minGap = piece.Families.Select(f => Math.Abs(f.Dy) * c.Ppu).Where(d => d > 1e-6).DefaultIfEmpty(0.5).Min();
            // The step at which five of those spacings fill the panel height, held between 1.5 and
            // 40. With H 96, 3.78 px/mm and 0.5 mm, 96 / (3.78 × 0.5 × 5) ≈ 10.2.
            double look3 = Math.Max(1.5, Math.Min(40, c.A.H / (c.Upm * minGap * 5)));
            PaperPicture pic3 = Shot(c, look, look3, pieces, pieces, -1);
            Rims(pic3, loops, PxOf(c.A, look, c.Upm * look3), Amber, 2);
            Words(pic3, new LayPt(4, c.A.H - 4), Mm(apart) + " apart · needs " + Mm(lim.GreyMm), Ink, 9);
            plan.Shots.Add(new WhyShot { Pic = pic3, Label = "Enlarged " + StepWords(look3) });
            plan.Caption = row.Look + " · " + Math.Round(inkNow * 100) + " % ink · lines " + Mm(apart) + " apart";
        }

        /// <summary>
        /// Foreign pieces never match, and a row with neither an item id nor a look matches
        /// nothing. An item id is compared with the piece's id; only without one is the row's look
        /// compared with the item name. A clipped viewport must also have the piece in its window.
        /// </summary>
        static bool SameLook(PaperPrim p, SheetRow row, Ctx c)
        {
            if (p.Foreign || (string.IsNullOrEmpty(row.ItemId) && string.IsNullOrEmpty(row.Look))) return false;
            if (!string.IsNullOrEmpty(row.ItemId))
            {
                if (!string.Equals(p.ItemId ?? "", row.ItemId, StringComparison.OrdinalIgnoreCase)) return false;
            }
            else if (!string.Equals(p.Item ?? "", row.Look, StringComparison.OrdinalIgnoreCase)) return false;
            return c.Vp == null || c.Vp.Clip.Count < 3 || SheetJudge.InWindow(c.Vp, p);
        }

        // The piece with every family, and its pattern scale, scaled by f.
        public static PaperPrim Scaled(PaperPrim p, double f) => new PaperPrim
        {
            Kind = p.Kind, Loops = p.Loops, Families = InkRule.Scaled(p.Families, f), WeightMm = p.WeightMm,
            Rgb = p.Rgb, Layer = p.Layer, Order = p.Order, Pattern = p.Pattern, PatScale = p.PatScale * f,
            ItemId = p.ItemId, Item = p.Item, Source = p.Source, Laid = p.Laid,
            X0 = p.X0, Y0 = p.Y0, X1 = p.X1, Y1 = p.Y1
        };

        // The ink bar: the hatch's ink share against its limit, with the line spacing and what it needs.
        static void InkBar(PaperPicture p, WhyInput a, double ink, PaperLimits lim, double apart)
        {
            // A 60×5 px bar whose top sits 14 px above the panel's bottom, at the left edge.
            double x = 4, y = a.H - 14, w = 60, h = 5;
            p.Items.Add(new PaperItem { Kind = PaperItemKind.Fill, Closed = true, Rgb = 0xF2F2F2,
                Pts = new[] { new LayPt(x, y), new LayPt(x + w, y), new LayPt(x + w, y + h), new LayPt(x, y + h) } });
            // The filled share is held within [0,1], so ink above 100% still fills only the bar.
            double f = Math.Max(0, Math.Min(1, ink));
            // The ink is compared as a percentage: ink 0.30 against a 25% limit gives 30 ≥ 25, and
            // the fill then takes Amber.
            bool ok = ink * 100 >= lim.InkPct - 1e-9;
            if (f > 0) p.Items.Add(new PaperItem { Kind = PaperItemKind.Fill, Closed = true, Rgb = ok ? Amber : 0x7A8A6A,
                Pts = new[] { new LayPt(x, y), new LayPt(x + w * f, y), new LayPt(x + w * f, y + h), new LayPt(x, y + h) } });
            p.Items.Add(new PaperItem { Kind = PaperItemKind.Line, Closed = true, WidthPx = 0.8, Rgb = Ink,
                Pts = new[] { new LayPt(x, y), new LayPt(x + w, y), new LayPt(x + w, y + h), new LayPt(x, y + h) } });
            // The limit mark sits at InkPct / 100 of the width, so 25% gives x = 4 + 15 = 19,
            // extending 2 px past the bar on each side.
            double lim_x = x + w * Math.Max(0, Math.Min(1, lim.InkPct / 100));
            Line(p, new LayPt(lim_x, y - 2), new LayPt(lim_x, y + h + 2), FadedPenPx, Ink);
            Words(p, new LayPt(x + w + 4, y + h), Math.Round(ink * 100) + " % ink · limit " + Math.Round(lim.InkPct) + " %", Ink, 8.5);
            // A zero or negative spacing is worded as no line gap.
            Words(p, new LayPt(x, y - 3), (apart > 0 ? "Lines " + Mm(apart) + " apart" : "No line gap") + " · needs " + Mm(lim.GreyMm), Ink, 8.5);
        }

        // Small text — the text itself, through the drawing's settings; the sheet's corresponding content.
        static void Texts(Ctx c, WhyPlan plan, int index)
        {
            SheetRow row = c.Row;
            // Keeps the row's texts that are not foreign and, when the row names a look, lie on a
            // layer of that name.
            var ordered = BySource(c, row.Handles.Concat(row.XHandles))
                .Where(p => p.Kind == PaperKind.Text && !p.Foreign &&
                    (string.IsNullOrEmpty(row.Look) || string.Equals(p.Layer ?? "", row.Look, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (ordered.Count == 0) return;
            int k = Math.Max(0, Math.Min(ordered.Count - 1, index));
            plan.Index = k; plan.Count = ordered.Count;
            PaperPrim tp = ordered[k];
            double x0, y0, x1, y1;
            BoxMm(c, new[] { tp }, out x0, out y0, out x1, out y1);
            Focus(plan, x0, y0, x1, y1);
            // The height on paper — the smallest run's, when it is smaller than the text's.
            double hM = ((tp.SmallRunH > 0 && tp.SmallRunH < tp.Height) ? tp.SmallRunH : tp.Height) * c.Ppu;
            PaperLimits lim = c.A.Limits ?? PaperLimits.Default((SheetType)(c.Vp != null ? (int)c.Vp.Type : (int)SheetType.Plan));
            plan.Caption = "Text " + (k + 1) + " of " + ordered.Count + " · " + Mm(hM) + " high · needs " + Mm(lim.TextMm);
            double step = FitStep(x1 - x0, y1 - y0, c.Upm, c.A.W, c.A.H);
            var subject = new List<PaperPrim> { tp };
            foreach (double s in new[] { 1.0, step })
            {
                PaperPicture pic = Shot(c, plan.FocusMm, s, subject, subject, Amber);
                if (s > 1.01)
                {
                    Func<LayPt, LayPt> px = PxOf(c.A, plan.FocusMm, c.Upm * s);
                    // A height bracket at the box's right edge, hM tall and centred on the focus
                    // line, shifted 4 px right so it clears the text.
                    LayPt top = px(new LayPt(x1, plan.FocusMm.Y - hM / 2)), bot = px(new LayPt(x1, plan.FocusMm.Y + hM / 2));
                    LayPt off = new LayPt(4, 0);
                    Line(pic, top + off, bot + off, 1, Ink);
                    Tick(pic, top + off, bot + off); Tick(pic, bot + off, top + off);
                }
                Words(pic, new LayPt(4, c.A.H - 4), Mm(hM) + " · needs " + Mm(lim.TextMm), Ink, 9);
                plan.Shots.Add(new WhyShot { Pic = pic, Label = s <= 1.01 ? "True Size" : StepWords(s) + " · the text" });
            }
            // The row's fix, tried: the same text at the row's height.
            if (row.Fixes.Contains("text25") && row.Value > 0 && tp.Height > 0)
            {
                var eased = new PaperPrim
                {
                    Kind = PaperKind.Text, At = tp.At, Height = row.Value, RotDeg = tp.RotDeg,
                    Text = tp.Text, Rgb = tp.Rgb, Font = tp.Font, Shx = tp.Shx, WidthFactor = tp.WidthFactor,
                    ObliqueRad = tp.ObliqueRad, HAlign = tp.HAlign, VAlign = tp.VAlign,
                    Layer = tp.Layer, Order = tp.Order, Face = tp.Face
                }.Boxed();
                var sh = new List<PaperPrim> { eased };
                var pic2 = Shot(c, plan.FocusMm, 1.0, sh, subject, Amber);
                Words(pic2, new LayPt(4, c.A.H - 4), "2.5 mm", Ink, 9);
                plan.Shots.Add(new WhyShot { Pic = pic2, Label = "After Make Them 2.5 mm" });
            }
        }

        // The warnings over other laid things — too thick, off the lattice, a line the box misses,
        // shapes that differ: each of the row's things, one at a time — their measures printed (the
        // weight, the step): at the drawing's real size, and enlarged until it is legible.
        static void Things(Ctx c, WhyPlan plan, int index)
        {
            SheetRow row = c.Row;
            var pieces = BySource(c, row.Handles.Concat(row.XHandles))
                .Where(p => !p.Foreign && !p.Mask).ToList();
            if (pieces.Count == 0) return;
            // Group by source (or, for a shape that differs, its partner): each of those is one.
            var groups = pieces.GroupBy(p => (p.XSource != null && p.XSource.Length > 0 ? p.XSource : p.Source) ?? "").ToList();
            int k = Math.Max(0, Math.Min(groups.Count - 1, index));
            plan.Index = k; plan.Count = groups.Count;
            List<PaperPrim> subject = groups[k].ToList();
            double x0, y0, x1, y1;
            if (!BoxMm(c, subject, out x0, out y0, out x1, out y1)) return;
            Focus(plan, x0, y0, x1, y1);
            // The row's word, the position among the groups, and the row's measure when it has
            // one.
            plan.Caption = row.Word + " · " + (k + 1) + " of " + groups.Count + (string.IsNullOrEmpty(row.Measure) ? "" : " · " + row.Measure);
            double step = FitStep(x1 - x0, y1 - y0, c.Upm, c.A.W, c.A.H);
            foreach (double s in new[] { 1.0, step })
            {
                PaperPicture pic = Shot(c, plan.FocusMm, s, subject, subject, Amber);
                if (!string.IsNullOrEmpty(row.Measure)) Words(pic, new LayPt(4, c.A.H - 4), row.Measure, Ink, 9);
                plan.Shots.Add(new WhyShot { Pic = pic, Label = s <= 1.01 ? "True Size" : StepWords(s) });
            }
        }

        // No judgeable shape, but the row is where it is — the spot, enlarged, at two steps.
        static void Plain(Ctx c, WhyPlan plan)
        {
            // Clears any shots a builder added, then centres on the row's spot with a zero-size
            // focus. It paints the plain scene, unfaded and with no subject, at ×1 and ×4.
            plan.Shots.Clear();
            LayPt look = c.Layer.ToPaper(c.Row.At);
            plan.FocusMm = look; plan.HasFocus = true; plan.FocusWmm = plan.FocusHmm = 0;
            foreach (double step in new[] { 1.0, 4.0 })
            {
                PaperPicture pic = PaperPaint.Plan(new List<PaperLayer> { c.Layer }, look, c.A.W, c.A.H, c.Upm, step, c.A.Cache, 20000);
                plan.Shots.Add(new WhyShot { Pic = pic, Label = step <= 1.01 ? "True Size" : StepWords(step) });
            }
        }

        /// <summary>
        /// The resolved setting for one card. Lo may be null, Vp is null only on the laid paper,
        /// Upm is the panel's pixels per millimetre at step 1, and Ppu is paper millimetres per
        /// drawing unit.
        /// </summary>
        sealed class Ctx
        {
            public WhyInput A;
            public SheetRow Row;
            public PaperLayer Layer;
            public SheetVp Vp;
            public SheetLayout Lo;
            public double Upm, Ppu;
            public bool OnPaper;
            public string Through = "";
        }
    }
}
