using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A rectangle in one shared plane (device pixels; see <see cref="HoverPlace"/>).
    /// </summary>
    public struct HoverBox
    {
        public double X0, Y0, X1, Y1;

        public HoverBox(double x0, double y0, double x1, double y1)
        {
            // The corners are sorted, so a box built with corners in either order always has X0 ≤
            // X1 and Y0 ≤ Y1.
            X0 = System.Math.Min(x0, x1); Y0 = System.Math.Min(y0, y1);
            X1 = System.Math.Max(x0, x1); Y1 = System.Math.Max(y0, y1);
        }

        public static HoverBox At(double left, double top, double w, double h)
        { return new HoverBox(left, top, left + w, top + h); }

        public double Width { get { return X1 - X0; } }
        public double Height { get { return Y1 - Y0; } }
        public HoverBox Grow(double by) { return new HoverBox(X0 - by, Y0 - by, X1 + by, Y1 + by); }

        /// <summary>
        /// The inequalities are strict, so boxes that only share an edge do not overlap. A card may
        /// sit flush against an avoided box.
        /// </summary>
        public bool Overlaps(HoverBox o)
        { return X0 < o.X1 && o.X0 < X1 && Y0 < o.Y1 && o.Y0 < Y1; }

        /// <summary>The shared area with <paramref name="o"/>, 0 when they only touch or are apart.</summary>
        public double Shared(HoverBox o)
        {
            double w = System.Math.Min(X1, o.X1) - System.Math.Max(X0, o.X0);
            double h = System.Math.Min(Y1, o.Y1) - System.Math.Max(Y0, o.Y0);
            // A negative width or height means the boxes are apart. It is clamped to 0 so the
            // areas summed in Covered never cancel out.
            return w > 0 && h > 0 ? w * h : 0;
        }

        public override string ToString()
        { return "[" + X0 + "," + Y0 + " – " + X1 + "," + Y1 + "]"; }
    }

    /// <summary>
    /// The answer to "where does the card go".
    /// </summary>
    public sealed class HoverSpot
    {
        /// <summary>Top-left, in the caller's own units: the caller gave everything for one shared plane.</summary>
        public double Left, Top;

        /// <summary>Which side won. The tail must meet the same edge.</summary>
        public HoverSide Side;

        /// <summary>Whether the card clears the things the user lit (the primary rule).</summary>
        public bool ClearOfLit;

        /// <summary>Whether it clears the things the cursor covers (the secondary rule).</summary>
        public bool ClearOfHovered;

        public override string ToString()
        {
            return Side + " (" + Left + ", " + Top + ") lit " + (ClearOfLit ? "clear" : "covered") + " · hovered " + (ClearOfHovered ? "clear" : "covered");
        }
    }

    /// <summary>
    /// Where the card goes: the spot that keeps the picture. The lit things (items,
    /// gaps, guesses) outrank what the cursor covers.
    /// <para>
    /// This class knows rectangles. It does not know AutoCAD, the provider, or a screen: the
    /// caller hands it the card and the rectangles (corners may run either way), and the one
    /// thing the caller must arrange is that every rectangle is in one shared plane.
    /// </para>
    /// </summary>
    public static class HoverPlace
    {
        public const double Gap = 16;
        public const double MaxReach = 120;
        public const double Margin = 8;

        /// <summary>
        /// Sides are tried in this fixed order, and the first one that fits wins. The order
        /// therefore decides between equally good spots.
        /// </summary>
        static readonly HoverSide[] Order = { HoverSide.Right, HoverSide.Left, HoverSide.Below, HoverSide.Above };

        public static HoverSpot Choose(double cx, double cy, double w, double h, HoverBox screen,
                                       IList<HoverBox> hovered, IList<HoverBox> lit)
        { return Choose(cx, cy, w, h, screen, hovered, lit, null); }

        /// <summary>
        /// Choose, plus <paramref name="windows"/>: the other windows to keep clear of. They join
        /// the LIT tier's avoidance, without the margin the lit and hovered boxes get.
        /// </summary>
        public static HoverSpot Choose(double cx, double cy, double w, double h, HoverBox screen,
                                       IList<HoverBox> hovered, IList<HoverBox> lit, IList<HoverBox> windows)
        {
            // Hovered and lit boxes are grown by Margin before any test. Boxes with NaN or
            // infinite corners are dropped there.
            var hov = Grown(hovered);
            var lits = Grown(lit);
            // Windows join the lit tier without the margin. They count toward ClearOfLit and
            // toward the lit cost in the fallbacks.
            if (windows != null) foreach (var extra in windows) lits.Add(extra);
            var all = new List<HoverBox>(hov.Count + lits.Count);
            all.AddRange(hov);
            all.AddRange(lits);
            // First pass: try to clear everything. Second pass: clear only the lit tier and
            // windows, letting the card cover what is hovered.
            foreach (var avoid in new[] { all, lits })
            {
                // An empty lit tier skips the second pass, because it would only repeat a pass
                // that already failed.
                if (avoid.Count == 0 && !ReferenceEquals(avoid, all)) continue;
                foreach (var side in Order)
                {
                    double l, t;
                    if (Slide(side, cx, cy, w, h, screen, avoid, out l, out t))
                        return Spot(side, l, t, w, h, hov, lits);
                }
            }
            // Third tier: clear the hovered boxes and accept the least lit area covered. An
            // earlier side wins a tie, because the improvement must be more than 1e-9.
            if (hov.Count > 0)
            {
                HoverSpot best = null;
                double bestCost = double.MaxValue;
                foreach (var side in Order)
                {
                    double l, t;
                    if (!Slide(side, cx, cy, w, h, screen, hov, out l, out t)) continue;
                    var cost = Covered(HoverBox.At(l, t, w, h), lits);
                    if (cost < bestCost - 1e-9) { bestCost = cost; best = Spot(side, l, t, w, h, hov, lits); }
                }
                if (best != null) return best;
            }
            // Last resort: no sliding at all. Each side's starting spot is scored by lit area
            // covered, then hovered area covered. This always returns a spot, even when the card
            // is larger than the screen.
            HoverSpot norm = null;
            double lo = double.MaxValue, ho = double.MaxValue;
            foreach (var side in Order)
            {
                double l, t;
                Start(side, cx, cy, w, h, screen, out l, out t);
                var c = HoverBox.At(l, t, w, h);
                var oLit = Covered(c, lits);
                var oHov = Covered(c, hov);
                if (oLit < lo - 1e-9 || (System.Math.Abs(oLit - lo) <= 1e-9 && oHov < ho - 1e-9))
                { lo = oLit; ho = oHov; norm = Spot(side, l, t, w, h, hov, lits); }
            }
            return norm;
        }

        // --- the device-pixel door -------------------------------------------------------------
        //
        // The card's size is in DIPs, while the screen, hovered, lit and window boxes and the
        // cursor arrive in device pixels: every one of them is divided by the per-axis scale
        // before the one Choose, so the card box and the boxes it avoids share one space.
        /// <summary>
        /// One Choose from a device-pixel answer: the cursor and every box divide by the
        /// per-axis scale (clamped by <see cref="Scale"/>).
        /// </summary>
        public static HoverSpot FromDevice(double px, double py, double scaleX, double scaleY,
            double w, double h, HoverBox screenPx, IList<HoverBox> hovPx, IList<HoverBox> litPx,
            IList<HoverBox> windowsPx)
        {
            // An out-of-range scale falls back to 1.0, so a bad DPI reading gives pixel-sized
            // placement instead of a division by zero or NaN.
            var sx = Scale(scaleX);
            var sy = Scale(scaleY);
            // The card's w and h are not scaled; they are already in DIPs. The returned Left and
            // Top are therefore in DIPs too.
            return Choose(px / sx, py / sy, w, h, Dips(screenPx, sx, sy),
                Dips(hovPx, sx, sy), Dips(litPx, sx, sy), Dips(windowsPx, sx, sy));
        }

        /// <summary>
        /// A per-axis scale, or 1.0 when it is outside 0.5 to 4 or not a number.
        /// </summary>
        public static double Scale(double s)
        { return s >= 0.5 && s <= 4.0 && !double.IsNaN(s) ? s : 1.0; }

        static HoverBox Dips(HoverBox b, double sx, double sy)
        { return new HoverBox(b.X0 / sx, b.Y0 / sy, b.X1 / sx, b.Y1 / sy); }

        static List<HoverBox> Dips(IList<HoverBox> px, double sx, double sy)
        {
            var o = new List<HoverBox>(px == null ? 0 : px.Count);
            if (px != null) foreach (var b in px) o.Add(Dips(b, sx, sy));
            return o;
        }

        static List<HoverBox> Grown(IList<HoverBox> boxes)
        {
            var o = new List<HoverBox>();
            if (boxes == null) return o;
            foreach (var b in boxes)
            {
                if (double.IsNaN(b.X0) || double.IsNaN(b.Y0) || double.IsNaN(b.X1) || double.IsNaN(b.Y1)
                    || double.IsInfinity(b.X0) || double.IsInfinity(b.Y0)
                    || double.IsInfinity(b.X1) || double.IsInfinity(b.Y1)) continue;
                o.Add(b.Grow(Margin));
            }
            return o;
        }

        static HoverSpot Spot(HoverSide side, double l, double t, double w, double h,
                              List<HoverBox> hov, List<HoverBox> lit)
        {
            var c = HoverBox.At(l, t, w, h);
            return new HoverSpot { Side = side, Left = l, Top = t,
                                   ClearOfLit = !Hits(c, lit), ClearOfHovered = !Hits(c, hov) };
        }

        static bool Hits(HoverBox card, List<HoverBox> boxes)
        {
            foreach (var b in boxes) if (card.Overlaps(b)) return true;
            return false;
        }

        static double Covered(HoverBox card, List<HoverBox> boxes)
        {
            double sum = 0;
            foreach (var b in boxes) sum += card.Shared(b);
            return sum;
        }

        static double Clamp(double v, double size, double lo, double hi)
        {
            // The high edge is applied before the low one. A card larger than the range ends up
            // pinned to lo, not hi.
            if (v + size > hi) v = hi - size;
            if (v < lo) v = lo;
            return v;
        }

        static void Start(HoverSide side, double cx, double cy, double w, double h, HoverBox s,
                          out double l, out double t)
        {
            if (side == HoverSide.Right)
            {
                l = cx + Gap; t = cy + Gap;
                // On the right and left sides the card flips above the cursor when it would run
                // off the bottom.
                if (t + h > s.Y1) t = cy - Gap - h;
                t = Clamp(t, h, s.Y0, s.Y1); l = Clamp(l, w, s.X0, s.X1);
                return;
            }
            if (side == HoverSide.Left)
            {
                l = cx - Gap - w; t = cy + Gap;
                if (t + h > s.Y1) t = cy - Gap - h;
                t = Clamp(t, h, s.Y0, s.Y1); l = Clamp(l, w, s.X0, s.X1);
                return;
            }
            if (side == HoverSide.Below)
            {
                l = Clamp(cx - w / 2, w, s.X0, s.X1);
                t = Clamp(cy + Gap, h, s.Y0, s.Y1);
                return;
            }
            l = Clamp(cx - w / 2, w, s.X0, s.X1);
            t = Clamp(cy - Gap - h, h, s.Y0, s.Y1);
        }

        static bool Slide(HoverSide side, double cx, double cy, double w, double h, HoverBox s,
                          List<HoverBox> avoid, out double l, out double t)
        {
            if (side == HoverSide.Right) l = cx + Gap;
            else if (side == HoverSide.Left) l = cx - Gap - w;
            else l = Clamp(cx - w / 2, w, s.X0, s.X1);
            if (side == HoverSide.Below) t = cy + Gap;
            else if (side == HoverSide.Above) t = cy - Gap - h;
            else
            {
                t = cy + Gap;
                if (t + h > s.Y1) t = cy - Gap - h;
                t = Clamp(t, h, s.Y0, s.Y1);
            }
            // A card larger than the screen on either axis cannot slide. Only the final fallback
            // places it.
            if (w > s.Width + 1e-9 || h > s.Height + 1e-9) return false;
            // There are at most avoid.Count + 1 passes. Each push moves past at least one box, so
            // this bounds the loop even when pushes chain across boxes.
            for (int pass = 0; pass <= avoid.Count; pass++)
            {
                // A push that drives the card off the screen ends this side. The next side in
                // Order is tried instead.
                if (!Inside(l, t, w, h, s)) return false;
                var card = HoverBox.At(l, t, w, h);
                bool hit = false;
                double push = 0;
                foreach (var b in avoid)
                {
                    if (!card.Overlaps(b)) continue;
                    if (!hit)
                    {
                        // The push takes the farthest edge among all boxes hit, in the slide's
                        // direction. Max applies for Right and Below, Min for Left and Above, so
                        // one pass clears all of them at once.
                        push = Edge(side, b);
                        hit = true;
                    }
                    else
                    {
                        var e = Edge(side, b);
                        if (side == HoverSide.Right || side == HoverSide.Below)
                             push = System.Math.Max(push, e);
                        else push = System.Math.Min(push, e);
                    }
                }
                if (!hit) return true;
                if (side == HoverSide.Right) l = push;
                else if (side == HoverSide.Left) l = push - w;
                else if (side == HoverSide.Below) t = push;
                else t = push - h;
                // A slide that moves the card more than MaxReach (120) past its start is given up.
                // For example, on the Right side, l beyond cx + 136 fails.
                if (TooFar(side, cx, cy, w, h, l, t)) return false;
            }
            return false;
        }

        static bool TooFar(HoverSide side, double cx, double cy, double w, double h, double l, double t)
        {
            if (side == HoverSide.Right) return l > cx + Gap + MaxReach + 1e-9;
            if (side == HoverSide.Left) return l + w < cx - Gap - MaxReach - 1e-9;
            if (side == HoverSide.Below) return t > cy + Gap + MaxReach + 1e-9;
            return t + h < cy - Gap - MaxReach - 1e-9;
        }

        static double Edge(HoverSide side, HoverBox b)
        {
            if (side == HoverSide.Right) return b.X1;
            if (side == HoverSide.Left) return b.X0;
            if (side == HoverSide.Below) return b.Y1;
            return b.Y0;
        }

        static bool Inside(double l, double t, double w, double h, HoverBox s)
        {
            return l >= s.X0 - 1e-9 && t >= s.Y0 - 1e-9 && l + w <= s.X1 + 1e-9 && t + h <= s.Y1 + 1e-9;
        }
    }

    /// <summary>
    /// Why the card is not there. A card that leaves must SAY why, once per change, or it
    /// reads as broken.
    /// </summary>
    public enum HoverQuietWhy
    {
        NotInFront,
        CursorOff,
        UndoHolds,
        CommandRunning,
        TransactionOpen,
        NoProject,
        Unread,
        Rehooked,
        /// <summary>A Show is lit in this drawing: the card shows, and the light waits for Esc
        /// or for the next Show.</summary>
        ShowUp,
        /// <summary>What an act changed is lit in this drawing: the card shows, and the light
        /// waits for Esc or the next command.</summary>
        ChangedUp,
        /// <summary>The cursor is over one of the suite's windows.</summary>
        WindowOver,
    }

    /// <summary>
    /// One say-so per change of reason, recorded as pure words. The provider asks the AutoCAD
    /// questions (is AutoCAD the window in front, what is under the cursor, is a command
    /// running), feeds the answer in, and passes the one line <see cref="Quiet"/> returns (or
    /// null) on; a reason already said for a drawing is not said again until
    /// <see cref="Answered"/> clears the record.
    /// </summary>
    public sealed class HoverQuiet
    {
        /// <summary>
        /// Keys are the drawing path plus the reason, compared case-insensitively, so the same path
        /// in a different case is not said twice.
        /// </summary>
        readonly HashSet<string> _said = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keeps the reasons in the order they were first said, across all drawings, so Answered
        /// can list them.
        /// </summary>
        readonly List<HoverQuietWhy> _since = new List<HoverQuietWhy>();

        public static string Words(HoverQuietWhy why)
        {
            switch (why)
            {
                // Each quiet reason reads as a whole phrase, in the same voice as the report.
                case HoverQuietWhy.NotInFront: return "AutoCAD's drawing is not the window in front";
                case HoverQuietWhy.CursorOff: return "the cursor is not on the drawing";
                case HoverQuietWhy.UndoHolds: return "after an undo the suite holds still until the next command (REDO stays possible)";
                case HoverQuietWhy.CommandRunning: return "a command is running";
                case HoverQuietWhy.TransactionOpen: return "a transaction is open on the drawing";
                case HoverQuietWhy.NoProject: return "no project is open";
                case HoverQuietWhy.Unread: return "the thing under the cursor could not be read";
                case HoverQuietWhy.Rehooked: return "the drawing in front changed without AutoCAD saying so: the hover now follows it";
                case HoverQuietWhy.ShowUp: return "a Show is lit in this drawing: the card shows, its light waits for Esc or the next Show";
                case HoverQuietWhy.ChangedUp: return "what an act changed is lit in this drawing: the card shows, its light waits for Esc or the next command";
                case HoverQuietWhy.WindowOver: return "the cursor is over one of the suite's windows";
                default: return why.ToString();
            }
        }

        /// <summary>
        /// The line to explain a change to quiet, or null when this reason was already said
        /// for this drawing (the detector re-asks every sample; a held reason must not repeat).
        /// The drawing name is read from the path so the line shows WHICH drawing.
        /// </summary>
        public string Quiet(string drawing, HoverQuietWhy why, string detail)
        {
            var key = (drawing ?? "") + "\u0001" + why.ToString();
            // HashSet.Add returns false for a reason already said for this drawing. That is what
            // makes each reason print once until Answered clears it.
            if (!_said.Add(key)) return null;
            if (!_since.Contains(why)) _since.Add(why);
            return "hover quiet · " + Short(drawing) + " · " + Words(why)
                + (string.IsNullOrEmpty(detail) ? "" : ": " + detail);
        }

        /// <summary>
        /// The line when the card answers again (after a quiet period), consuming the record so
        /// a later quiet says its own reason; null when there was no quiet to answer.
        /// </summary>
        public string Answered(string drawing)
        {
            // Answered only clears after some quiet was recorded. Calling it while the card was
            // never quiet says nothing.
            if (_said.Count == 0) return null;
            var why = new List<string>();
            foreach (var w in _since) why.Add(Words(w));
            // Both records are cleared for every drawing at once, not just the one named. Any
            // reason can then be said again.
            _said.Clear();
            _since.Clear();
            return "hover answers again · " + Short(drawing) + " · was: " + string.Join("; ", why.ToArray());
        }

        static string Short(string drawing)
        {
            if (string.IsNullOrEmpty(drawing)) return "(no drawing)";
            // GetFileNameWithoutExtension can throw on invalid path characters under .NET
            // Framework. In that case the raw text is shown instead.
            try { return System.IO.Path.GetFileNameWithoutExtension(drawing); }
            catch { return drawing; }
        }

        /// <summary>
        /// Whether the hover card must be re-hooked onto the drawing in front: live AND the
        /// front's drawing is known AND that drawing is not the one currently watched. Pure, like
        /// the rest of this file: the AutoCAD reads are the caller's, fed here as booleans.
        /// </summary>
        public static bool MustRehook(bool live, bool frontKnown, bool watchingFront)
        {
            return live && frontKnown && !watchingFront;
        }
    }
}
