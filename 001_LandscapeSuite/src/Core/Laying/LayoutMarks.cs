using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    // ═══════════════════════════════════════════════════════════════════
    //  LayoutMarks — the Checker's findings LIT UP on the laid layout.
    //
    //  Every finding already knows where it is: SheetRow.At is a model
    //  point, SheetRow.Handles are the base-drawing drops that carry it,
    //  and the viewport's own view is the transform back out. This class
    //  carries that location onto the PAPER as marks: rims, lines, rings
    //  and boxes painted over the layout, so a click on a result picks the
    //  thing on the sheet it describes and a click on the thing picks its
    //  result.
    // ═══════════════════════════════════════════════════════════════════

    public static class LayoutMarks
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// A layout the suite made itself.
        public static bool IsSuiteApp(string app)
        {
            if (string.IsNullOrEmpty(app)) return false;
            return app.StartsWith("LS_", StringComparison.OrdinalIgnoreCase) ||
                   app.StartsWith("LSUITE_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The sheets that carry results, with their counts — the status line.</summary>
        public static List<KeyValuePair<string, int>> SheetCounts(SheetResult res)
        {
            var outList = new List<KeyValuePair<string, int>>();
            if (res == null) return outList;
            foreach (string sheet in res.Sheets)
            {
                // These two buckets hold findings with no real sheet, so they never count toward
                // the status line.
                if (sheet == "Not on Any Sheet" || sheet == "No Sheet Yet") continue;
                int n = res.CountOf(sheet);
                if (n > 0) outList.Add(new KeyValuePair<string, int>(sheet, n));
            }
            return outList;
        }

        /// How many results one suite sheet carries.
        public static int TabCount(SheetResult res, string tabTitle)
        {
            if (res == null || string.IsNullOrWhiteSpace(tabTitle)) return 0;
            return res.CountOf(tabTitle.Trim());
        }

        public static string FirstSheet(SheetResult res)
        {
            var counts = SheetCounts(res);
            // Null when no sheet carries a result.
            return counts.Count > 0 ? counts[0].Key : null;
        }

        /// <summary>The status line: how many results the suite sheets carry, on
        /// how many sheets, and the first of them. Null when no sheet carries one.</summary>
        public static string StatusWords(SheetResult res)
        {
            var counts = SheetCounts(res);
            if (counts.Count == 0)
            {
                return null;
            }

            // The total counts only the sheets kept by SheetCounts, not the skipped buckets.
            int shown = counts.Sum(kv => kv.Value);
            string sheet = counts[0].Key;
            return "As It Prints · " + shown.ToString(Inv) + " on " + counts.Count.ToString(Inv) +
                   (counts.Count == 1 ? " Sheet" : " Sheets") + " › " + sheet;
        }

        /// <summary>
        /// Every result that belongs on THIS sheet, placed against the sheet's own
        /// print transform.</summary>
        public static List<PrintMark> For(SheetRead read, SheetResult res, string sheet)
        {
            var outList = new List<PrintMark>();
            if (read == null || res == null || string.IsNullOrEmpty(sheet))
            {
                return outList;
            }
            // Sheet names match without case; the first layout of that name wins.
            var lo = read.Layouts.FirstOrDefault(l => string.Equals(l.Name, sheet, StringComparison.OrdinalIgnoreCase));
            if (lo == null)
            {
                return outList;
            }

            // The source maps cover what a viewport can reach: the model space
            // and every paper primitive of this sheet.
            var bySource = Sources(read.Model);
            // Built once per sheet and shared by every row, instead of rebuilt per row.
            var paperBySource = Sources(lo.Paper);
            foreach (var row in res.Of(sheet))
            {
                if (row == null)
                {
                    continue;
                }
                var m = Of(read, lo, row, bySource, paperBySource);
                if (m != null)
                {
                    outList.Add(m);
                }
            }
            return outList;
        }

        static Dictionary<string, List<PaperPrim>> Sources(IEnumerable<PaperPrim> prims)
        {
            // Keys are matched without case, the same as the handle sets built from rows.
            var by = new Dictionary<string, List<PaperPrim>>(StringComparer.OrdinalIgnoreCase);
            if (prims == null)
            {
                return by;
            }
            foreach (var p in prims)
            {
                if (p == null)
                {
                    continue;
                }
                // Every path that can resolve an object is a key.
                foreach (string key in new[] { p.Source, p.OwnHandle, p.XSource })
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    List<PaperPrim> list;
                    if (!by.TryGetValue(key, out list))
                    {
                        by[key] = list = new List<PaperPrim>();
                    }
                    // One primitive can carry the same key under two of its paths; checking only
                    // the last entry keeps it from being listed twice under that key, since its
                    // entries under one key are always added back to back.
                    if (list.Count == 0 || !ReferenceEquals(list[list.Count - 1], p))
                    {
                        list.Add(p);
                    }
                }
            }
            return by;
        }

        static bool TagKind(SheetKind k)
        {
            return k == SheetKind.Touching || k == SheetKind.TooClose ||
                   k == SheetKind.LeaderTooLong || k == SheetKind.SizedForAnotherScale;
        }

        /// <summary>One result's mark on one sheet.</summary>
        public static PrintMark Of(SheetRead read, SheetLayout lo, SheetRow row,
            Dictionary<string, List<PaperPrim>> bySource = null, Dictionary<string, List<PaperPrim>> paperBySource = null)
        {
            if (read == null || lo == null || row == null) return null;
            double unit = lo.MmPerPaperUnit > 0 ? lo.MmPerPaperUnit : 1.0;
            var vp = row.Viewport == "Its Paper" ? null
                : lo.Vps.FirstOrDefault(v => v != null && v.Handle == row.VpHandle);
            // A model-space drop reaches the print through its viewport; a
            // paper-space drop is already in paper units and needs no viewport.
            bool papers = row.Viewport == "Its Paper";
            // Null when a model-space drop names a viewport the layout lacks; then no shape is
            // built and only the corner disc is placed. The viewport's own scale wins, and the
            // sheet's unit stands in when it is not positive.
            Func<LayPt, LayPt> P = papers ? (Func<LayPt, LayPt>)(q => q)
                : vp == null ? (Func<LayPt, LayPt>)null
                : (q => vp.ToPaper(q) * (1.0 / (vp.MmPerPaperUnit > 0 ? vp.MmPerPaperUnit : unit)));

            var m = new PrintMark
            {
                Number = row.Number,
                Kind = row.Kind,
                Row = row,
                Red = row.Red && !row.Grey,
                Grey = row.Grey || row.SheetCheck,
                Title = row.Number.ToString(Inv) + " · " + row.Word + (string.IsNullOrEmpty(row.Look) ? "" : " · " + row.Look),
                Caption = SheetJudge.Caption(row),
            };

            if (P != null)
            {
                if (TagKind(row.Kind))
                {
                    Tags(read, row, vp, P, m);
                }
                else if (row.Kind == SheetKind.GreyHatch)
                {
                    Hatches(row, P, m);
                }
                else if (row.Kind == SheetKind.SmallSymbol)
                {
                    Symbols(read, row, P, m);
                }
                else if (row.SheetCheck)
                {
                    // A finding of the sheet check itself: the viewport's crop
                    // frame is the mark.
                    if (vp != null && vp.Clip.Count >= 3)
                    {
                        m.Boxes.Add(Box(vp.Clip.Select(c => c * (1.0 / (vp.MmPerPaperUnit > 0 ? vp.MmPerPaperUnit : unit))).ToList()));
                    }
                }
                else
                {
                    // A paper-space drop is found among the paper's primitives,
                    // a model-space drop among the model's.
                    Things(row, papers ? paperBySource : bySource, P, m);
                }
                if (m.Empty)
                {
                    // A mark that found nothing still shows where the finding is: its spots, or
                    // the row's point when it has none.
                    foreach (var sp in (row.Spots.Count > 0 ? row.Spots : new List<LayPt> { row.At }))
                    {
                        m.Places.Add(P(sp));
                    }
                }
            }
            // Bound must run after every builder, as the disc and the click box come from the
            // bound.
            Bound(m);

            // Nothing placed: the disc sits near the paper's corner.
            if (!m.HasBox)
            {
                double ph = lo.PaperH > 0 ? lo.PaperH : 297.0;
                // Disc 6 mm in from the left and 6 mm below the top edge, in paper units. With an
                // A4 height of 297 and 1 mm per unit it sits at (6, 291).
                m.DiscAt = new LayPt(6.0 / unit, (ph - 6.0) / unit);
                m.X0 = m.X1 = m.DiscAt.X;
                m.Y0 = m.Y1 = m.DiscAt.Y;
            }
            else
            {
                // X0 is the left and Y1 the top of the bound, so the disc hangs on the top-left
                // corner of the mark.
                m.DiscAt = new LayPt(m.X0, m.Y1); // left end of the thing's top edge
            }
            return m;
        }

        // ── Mark builders ───────────────────────────────────────────────

        static void Tags(SheetRead read, SheetRow row, SheetVp vp,
            Func<LayPt, LayPt> P, PrintMark m)
        {
            var mine = new HashSet<string>(row.Handles.Concat(row.XHandles), StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < read.Tags.Count; i++)
            {
                var t = read.Tags[i];
                if (t == null || string.IsNullOrEmpty(t.Handle) || !mine.Contains(t.Handle)) continue;
                LayPt anchor;
                bool ringed = t.Quad != null && t.Quad.Length >= 8;
                if (ringed)
                {
                    // The ring's centre is the mean of the quad's four corners, taken in model
                    // space so the viewport's Shows test sees model points.
                    anchor = new LayPt((t.Quad[0] + t.Quad[2] + t.Quad[4] + t.Quad[6]) / 4.0,
                                       (t.Quad[1] + t.Quad[3] + t.Quad[5] + t.Quad[7]) / 4.0);
                }
                else
                {
                    // A tag with no quad and no arrow has nowhere to be marked and is skipped.
                    if (!t.HasArrow) continue;
                    anchor = new LayPt(t.Ax, t.Ay);
                }
                // Only what the viewport shows.
                if (vp != null && !vp.Shows(anchor))
                {
                    continue;
                }
                if (ringed)
                {
                    var c = P(anchor);
                    double r = 0;
                    for (int e = 0; e < 4; e++)
                    {
                        // The radius is the farthest projected corner from the centre, so the ring
                        // covers the whole quad even when the viewport scales or turns it.
                        r = Math.Max(r, (P(new LayPt(t.Quad[2 * e], t.Quad[2 * e + 1])) - c).Length);
                    }
                    if (r > 0) m.Rings.Add(new[] { c.X, c.Y, r });
                }
                foreach (var sg in t.Segs)
                {
                    if (sg != null && sg.Length >= 4 && m.Lines.Count < MaxShapes)
                    {
                        m.Lines.Add(new[] { P(new LayPt(sg[0], sg[1])), P(new LayPt(sg[2], sg[3])) });
                    }
                }
                // A ringed tag is marked by its ring, so only an unringed tag adds its arrow
                // point.
                if (!ringed) m.Places.Add(P(anchor));
            }
            // The row's own spots.
            if (row.Kind == SheetKind.Touching || row.Kind == SheetKind.TooClose)
            {
                foreach (var sp in row.Spots) m.Places.Add(P(sp));
            }
        }

        static void Hatches(SheetRow row, Func<LayPt, LayPt> P, PrintMark m)
        {
            if (row.Loops == null) return;
            foreach (var l in row.Loops)
            {
                if (l == null || l.Length < 3 || m.Rims.Count >= MaxShapes) continue;
                m.Rims.Add(l.Select(P).ToArray());
            }
        }

        static void Symbols(SheetRead read, SheetRow row, Func<LayPt, LayPt> P, PrintMark m)
        {
            var mine = new HashSet<string>(row.Handles, StringComparer.OrdinalIgnoreCase);
            foreach (var sy in read.Symbols)
            {
                if (sy == null || sy.Corners == null || sy.Corners.Length < 4 ||
                    string.IsNullOrEmpty(sy.Handle) || !mine.Contains(sy.Handle)) continue;
                var pts = sy.Corners.Select(P).ToArray();
                var c = new LayPt(pts.Average(x => x.X), pts.Average(x => x.Y));
                // A symbol whose corners project to a single point gives radius 0 and no ring.
                double r = pts.Max(x => (x - c).Length);
                if (r > 0 && m.Rings.Count < MaxShapes) m.Rings.Add(new[] { c.X, c.Y, r });
            }
        }

        static void Things(SheetRow row, Dictionary<string, List<PaperPrim>> bySource,
            Func<LayPt, LayPt> P, PrintMark m)
        {
            if (bySource == null) return;
            var seen = new HashSet<PaperPrim>();
            bool textOnly = row.Kind == SheetKind.SmallText || row.Kind == SheetKind.TextOverHatch
                || row.Kind == SheetKind.TextOverText;
            bool lineOnly = row.Kind == SheetKind.ThinLine || row.Kind == SheetKind.SmallDashes;
            // The row's own layer, when it names one, keeps only the primitives
            // on that layer.
            var withLook = row.Kind == SheetKind.TextOverText ? null : RowLayer(row);
            foreach (var handle in row.Handles.Concat(row.XHandles))
            {
                List<PaperPrim> got;
                if (string.IsNullOrEmpty(handle) || !bySource.TryGetValue(handle, out got)) continue;
                foreach (var p in got)
                {
                    // Masks and foreign primitives are not the row's drawing.
                    if (p == null || p.Mask || p.Foreign || !seen.Add(p)) continue;
                    if (textOnly && p.Kind != PaperKind.Text) continue;
                    if (lineOnly && p.Kind != PaperKind.Line) continue;
                    if (withLook != null && !string.Equals(p.Layer ?? "", withLook, StringComparison.OrdinalIgnoreCase)) continue;
                    // The cap counts rims, lines and boxes together; rings and places are not
                    // counted.
                    if (m.Rims.Count + m.Lines.Count + m.Boxes.Count >= MaxShapes) return;
                    if (p.Kind == PaperKind.Hatch && p.Loops != null)
                    {
                        foreach (var loop in p.Loops)
                        {
                            if (loop != null && loop.Count >= 3) m.Rims.Add(loop.Select(P).ToArray());
                        }
                    }
                    else if (p.Kind == PaperKind.Line && p.Pts != null && p.Pts.Length >= 2)
                    {
                        var pts = p.Pts.Select(P).ToList();
                        // A closed line repeats its first point so the open-line hit test also
                        // reaches the closing edge.
                        if (p.Closed) pts.Add(pts[0]);
                        m.Lines.Add(pts.ToArray());
                    }
                    else
                    {
                        // Text, circles, arcs mark by their bounds — what matters is
                        // that the eye is drawn to their whereabouts.
                        m.Boxes.Add(new[] { P(new LayPt(p.X0, p.Y0)), P(new LayPt(p.X1, p.Y0)),
                                            P(new LayPt(p.X1, p.Y1)), P(new LayPt(p.X0, p.Y1)) });
                    }
                }
            }
        }

        /// <summary>The layer a row's OWN finding lives on — the look it reported.
        /// Null for the rows that name no single layer.</summary>
        static string RowLayer(SheetRow row)
        {
            switch (row.Kind)
            {
                case SheetKind.SmallText:
                case SheetKind.ThinLine:
                case SheetKind.TextOverHatch:
                case SheetKind.SmallDashes:
                case SheetKind.NearWhite:
                    return string.IsNullOrEmpty(row.Look) ? null : row.Look;
                default:
                    return null;
            }
        }

        static LayPt[] Box(IList<LayPt> pts)
        {
            double x0, y0, x1, y1;
            LayMath.Bounds(pts, out x0, out y0, out x1, out y1);
            return new[] { new LayPt(x0, y0), new LayPt(x1, y0), new LayPt(x1, y1), new LayPt(x0, y1) };
        }

        static void Bound(PrintMark m)
        {
            // Starting from MaxValue and MinValue leaves x1 below x0 when nothing grew the bound,
            // which is how HasBox comes out false.
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            Action<LayPt> grow = p =>
            {
                if (p.X < x0) x0 = p.X;
                if (p.X > x1) x1 = p.X;
                if (p.Y < y0) y0 = p.Y;
                if (p.Y > y1) y1 = p.Y;
            };
            foreach (var r in m.Rims) foreach (var p in r) grow(p);
            foreach (var l in m.Lines) foreach (var p in l) grow(p);
            foreach (var b in m.Boxes) foreach (var p in b) grow(p);
            foreach (var g in m.Rings)
            {
                // A ring grows the bound by its full square, centre plus and minus the radius.
                grow(new LayPt(g[0] - g[2], g[1] - g[2])); grow(new LayPt(g[0] + g[2], g[1] + g[2]));
            }
            foreach (var p in m.Places) grow(p);
            m.HasBox = x1 >= x0 && y1 >= y0;
            if (m.HasBox) { m.X0 = x0; m.Y0 = y0; m.X1 = x1; m.Y1 = y1; }
        }

        // ── Search: what lies under a click on the paper ────────────────

        /// <summary>The mark under a click on paper: a disc first, then rings,
        /// boxes, rims, lines and places within the tolerance. The most recent
        /// mark is preferred.
        ///
        /// <para>A ring or box no larger than maxInside picks anywhere inside it;
        /// a larger one only near its outline.</para></summary>
        public static PrintMark Hit(IList<PrintMark> marks, LayPt p, double tol, double disc,
            Func<PrintMark, LayPt> discAt = null, double maxInside = double.MaxValue)
        {
            if (marks == null || marks.Count == 0)
            {
                return null;
            }
            // Discs first, newest on top.
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                var m = marks[i];
                // The caller may supply its own disc positions, for example the nudged ones from
                // Discs; otherwise the mark's own DiscAt is used.
                if (m != null && (discAt != null ? discAt(m) : m.DiscAt) is LayPt dAt && (dAt - p).Length <= disc)
                {
                    return m;
                }
            }
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                var m = marks[i];
                if (m == null) continue;
                // The tolerance extends the box: a segment run along the box's
                // own edge measures just outside the exact bound.
                if (m.HasBox && (p.X < m.X0 - tol || p.X > m.X1 + tol || p.Y < m.Y0 - tol || p.Y > m.Y1 + tol)) continue;
                foreach (var g in m.Rings)
                {
                    var c = new LayPt(g[0], g[1]);
                    double d = (c - p).Length;
                    // Small rings pick anywhere inside (plus tol); a ring wider than maxInside
                    // picks only within tol of its circle. A ring of radius 5 with maxInside 8 is
                    // 10 wide, so only its outline counts.
                    if (2.0 * g[2] <= maxInside ? d <= g[2] + tol : Math.Abs(d - g[2]) <= tol)
                    {
                        return m;
                    }
                }
                foreach (var b in m.Boxes)
                {
                    if (b == null || b.Length < 3) continue;
                    double x0, y0, x1, y1;
                    LayMath.Bounds(b, out x0, out y0, out x1, out y1);
                    // && binds tighter than ||, so the outline test applies to every box and the
                    // inside test only to small ones.
                    if (Math.Max(x1 - x0, y1 - y0) <= maxInside && LayMath.Inside(b, p) || NearLoop(b, true, p, tol))
                    {
                        return m;
                    }
                }
                foreach (var l in m.Rims) if (NearLoop(l, true, p, tol)) return m;
                foreach (var l in m.Lines) if (NearLoop(l, false, p, tol)) return m;
                foreach (var pl in m.Places)
                {
                    double d = (pl - p).Length;
                    // A place takes at least 0.7 of the disc radius, so a bare point is not harder
                    // to hit than tol allows.
                    if (d <= Math.Max(tol, disc * 0.7)) return m;
                }
            }
            return null;
        }

        static bool NearLoop(LayPt[] l, bool closed, LayPt p, double tol)
        {
            if (l == null || l.Length < 2) return false;
            int n = closed ? l.Length : l.Length - 1;
            for (int i = 0; i < n; i++)
            {
                // The modulo closes the loop back to the first point only when closed sets n to
                // the full length.
                double d = SegDist(l[i], l[(i + 1) % l.Length], p);
                if (d <= tol) return true;
            }
            return false;
        }

        public static double SegDist(LayPt a, LayPt b, LayPt p)
        {
            var ab = b - a;
            double l2 = ab.Dot(ab);
            // A segment shorter than about 1e-12 is treated as a point so the division below never
            // runs on zero.
            if (l2 < 1e-24) return (p - a).Length;
            // t is clamped to 0–1 so the nearest point stays on the segment and not its extension.
            double t = Math.Max(0, Math.Min(1, (p - a).Dot(ab) / l2));
            return (p - (a + ab * t)).Length;
        }

        // ── Disc geometry ───────────────────────────────────────────────

        /// <summary>
        /// Disc centres: each at its mark's place, offset on screen and nudged
        /// apart so two never hide one another.
        /// </summary>
        public static Dictionary<PrintMark, LayPt> Discs(IList<PrintMark> marks,
            Func<LayPt, LayPt> toPx, Func<LayPt, LayPt> fromPx, double offPx, double minPx)
        {
            var dict = new Dictionary<PrintMark, LayPt>();
            var placed = new List<LayPt>();
            if (marks == null) return dict;
            foreach (var m in marks)
            {
                if (m == null) continue;
                // Discs are placed in screen pixels, offset left by offPx and by offPx on Y, so
                // their spacing holds at any zoom.
                var c = toPx(m.DiscAt) + new LayPt(-offPx, offPx);
                int guard = 0;
                while (placed.Any(q => (q - c).Length < minPx) && guard++ < 40) c += new LayPt(minPx, 0);
                // Placement follows list order, so earlier marks keep their spot and later ones
                // move.
                placed.Add(c);
                dict[m] = fromPx(c);
            }
            return dict;
        }

        /// <summary>
        /// Caps the shapes one mark builds so a huge finding cannot flood the overlay.
        /// </summary>
        public const int MaxShapes = 4000;
    }

    public sealed class LayStroke
    {
        public LayInk Ink;
        public LayPt[] Pts;
        public bool Closed, Filled;
        public int Rgb = -1;
        public int Segments
        {
            // A closed or filled stroke has one more segment than an open one: 4 points give 4
            // edges closed, 3 open.
            get { return Pts != null && Pts.Length >= 2 ? ((Closed || Filled) ? Pts.Length : Pts.Length - 1) : 0; }
        }
    }

    public sealed class LayLabel
    {
        public LayInk Ink;
        public LayPt At;
        public double Height;
        public object Face;
        public double ObliqueRad;
        public double WidthFactor = 1;
        public string Text = "";
        public double TurnDeg;
        public int Rgb = -1;
    }

    /// <summary>A quad with the key it shows under.</summary>
    public sealed class LayChipBox { public string Key = ""; public LayPt[] Quad; }
}
