/*
 * Holds the rules and preview drawings for a window that sets how tags look. Four numeric rows
 * (quantity decimals, arrowhead size, connector size and your own text size) are read through Get
 * and changed through Set. The changes come from nudges, slider drags, typed entries or Reset, and
 * nudges and typed entries are checked against the row's LookRow bounds. A guide key, produced
 * from a row id by KeyOf, picks the guide sentence and the title and note pair. Build, BuildBed
 * and BuildCoord turn the state and that key into a LookDiagram: subjects are drawn into
 * AnatScenes in millimetres on paper, measured, laid out and scaled to fit the frame. TagGeo
 * places each item tag's point, bend, landing and bubble, and DrawTag draws it, painting the parts
 * the pointed row sets in the lit colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using LandscapeSuite.Annotation;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // The "How tags look" settings: the rows the window nudges, the guide and title words,
    // and the preview drawings of the tags (item tags, a bed, the coordinate tags).
    internal static class TagLook
    {
        public const double TrackFloor = 0.5;
        public const string BedPlantsWord = "Hatched Beds Say ×Plants";
        public const string MainPageName = "Item Tags";
        public const string CoordPageName = "Coordinate Tags";
        public const string TopNote = "How tags look · Placement Settings keeps where they go";
        /// <summary>
        /// Layout constants in preview pixels. FrameM is the margin on each side of the frame, and
        /// FrameCap is the largest scale allowed in pixels per paper millimetre. LabPx is the
        /// height kept under a subject for its caption, and GapPx is the gap between subjects. Each
        /// is divided by the current scale to become millimetres.
        /// </summary>
        const double FrameM = 14;
        const double FrameCap = 7;
        const double LabPx = 14;
        const double GapPx = 10;
        /// <summary>
        /// FrameW is the width used when a frame width of 50 or less, or NaN, is passed in. PrintPx
        /// is the pixels per millimetre for the coordinate page's "about print size" copy, which
        /// the caption gives as roughly 3.8.
        /// </summary>
        public const double FrameW = 296;
        public const double PrintPx = 3.78;

        /// <summary>
        /// Every number here is formatted and parsed in the invariant culture, so the decimal mark
        /// is always a point whatever the user's locale; typed entries also have a comma turned
        /// into a point before parsing.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The arrowheads the chooser offers, its words first and the block name second
        public static readonly string[][] Arrows =
        {
            new[] { "Closed Filled",        "" },
            new[] { "Closed Blank",         "_CLOSEDBLANK" },
            new[] { "Closed",               "_CLOSED" },
            new[] { "Dot",                  "_DOT" },
            new[] { "Dot Small",            "_DOTSMALL" },
            new[] { "Architectural Tick",   "_ARCHTICK" },
            new[] { "Oblique",              "_OBLIQUE" },
            new[] { "Open",                 "_OPEN" },
            new[] { "Open 30",              "_OPEN30" },
            new[] { "Right Angle (Open 90)","_OPEN90" },
            new[] { "Origin Indicator",     "_ORIGIN" },
            new[] { "Origin Indicator 2",   "_ORIGIN2" },
            new[] { "Box Filled",           "_BOXFILLED" },
            new[] { "None",                 "_NONE" },
        };

        // The seven group connector shapes, key first and the words second
        public static readonly string[][] Wires =
        {
            new[] { "straight", "Straight Line" },
            new[] { "scallop",  "Scallop Line" },
            new[] { "pointy",   "Random Pointy Line" },
            new[] { "cloud",    "Cloud Line" },
            new[] { "spline",   "Spline" },
            new[] { "polyarc",  "Poly Arc Line" },
            new[] { "rcloud",   "Random Cloud Line" },
        };

        /// <summary>
        /// Looks for the entry whose block name equals the given one, with null treated as the
        /// empty block name. The empty name and any unknown name both come back as "Closed Filled",
        /// and "_DOT" gives "Dot".
        /// </summary>
        public static string ArrowName(string block)
        {
            foreach (var c in Arrows) if (c[1] == (block ?? "")) return c[0];
            return "Closed Filled";
        }
        /// <summary>
        /// An unknown key is returned as it came, so it still shows as text; a null key gives the
        /// empty string.
        /// </summary>
        public static string WireName(string key)
        {
            foreach (var c in Wires) if (c[0] == key) return c[1];
            return key ?? "";
        }
        /// <summary>
        /// These four shapes are built from repeated bumps or spikes whose spacing follows the
        /// connector size. Straight, spline and poly arc ignore that size in WireCmds, which is why
        /// the title note says their size draws nothing.
        /// </summary>
        static bool Bumpy(string k) => k == "scallop" || k == "cloud" || k == "rcloud" || k == "pointy";

        /// <summary>
        /// Step is the nudge increment, and Min and Max bound nudges and typed values. AboveZero
        /// makes 0 itself invalid, so arrowheads, connectors and your own size must be strictly
        /// positive. Words is spliced into the note shown when a typed value is refused.
        /// </summary>
        public static readonly LookRow[] Rows =
        {
            new LookRow { Id="dp",      G="dp",    Name="Quantity Decimals", Step=1,   Min=0,   Max=4,    Dp=0, Words="0 to 4" },
            new LookRow { Id="arrowMm", G="arrow", Name="Arrowhead size",    Step=0.5, Min=0, AboveZero=true, Max=50,   Dp=2, Words="a number of mm above 0 and at most 50" },
            new LookRow { Id="wireMm",  G="wire",  Name="Connector size",    Step=0.5, Min=0,  AboveZero=true, Max=1000000, Dp=2, Words="any number of mm above 0" },
            new LookRow { Id="own",     G="size",  Name="Your own size",     Step=0.1,   Min=0, AboveZero=true, Max=1000000, Dp=2, Words="any number of mm above 0" },
        };

        // every name the guide can say
        public static readonly string[] GuideKeys =
        {
            "picture", "content", "size", "arrow", "dp", "wire", "bed", "bedplants",
            "bubble", "manage",
            "coord", "coordReads", "coordBubble", "coordLines", "coordDec", "coordSize",
            "kind", "reset", "cancel", "save",
        };

        /// <summary>
        /// Builds the slider for a row with a fixed 0 to 10 range, steps of 0.5 and ticks every 2,
        /// whatever the row's own Max is. An id with no row still gets a track, using the id itself
        /// in place of the row's name.
        /// </summary>
        public static PlaceTrack Track(string id)
        {
            LookRow r = Row(id);
            var t = new PlaceTrack();
            t.Id = id;
            t.G = r != null ? r.G : id;
            // one knob: the track moves it and the text box types it
            t.Keys = new[] { id };
            t.Names = new[] { r != null ? r.Name : id };
            t.Min = 0;
            t.Max = 10;
            t.Step = 0.5;
            t.Big = 2;
            t.Ticks = new double[] { 0, 2, 4, 6, 8, 10 };
            return t;
        }
        /// <summary>
        /// Linear search by Id. It returns null for an unknown id, and every caller here checks for
        /// that before using a field.
        /// </summary>
        public static LookRow Row(string id)
        {
            foreach (var r in Rows) if (r.Id == id) return r;
            return null;
        }
        /// <summary>
        /// An unknown id reads as 0. "own" reads SizeNow rather than OwnMm, so nudges and the
        /// slider start from the size in effect even while your own size is off.
        /// </summary>
        public static double Get(TagLookState s, string id)
        {
            switch (id)
            {
                case "dp":      return s.Dp;
                case "arrowMm": return s.ArrowMm;
                case "wireMm":  return s.WireMm;
                case "own":     return s.SizeNow;
            }
            return 0;
        }
        /// <summary>
        /// Quantity decimals are rounded away from zero, so 2.5 becomes 3 and 1.5 becomes 2.
        /// Writing "own" also switches your own size on. Unknown ids are ignored.
        /// </summary>
        static void Set(TagLookState s, string id, double v)
        {
            switch (id)
            {
                case "dp":      s.Dp = (int)Math.Round(v, MidpointRounding.AwayFromZero); break;
                case "arrowMm": s.ArrowMm = v; break;
                case "wireMm":  s.WireMm = v; break;
                case "own":     s.Own = true; s.OwnMm = v; break;
            }
        }
        /// <summary>
        /// Rounds to at most four decimals and drops trailing zeros. For example 2.50004 gives
        /// "2.5" and 3 gives "3".
        /// </summary>
        public static string Trim0(double v)
        {
            double r = Math.Round(v * 10000) / 10000;
            return r.ToString("0.####", Inv);
        }
        /// <summary>
        /// Uses the row's decimal count, clamped to 0 through 6, or 2 for an unknown id. For the
        /// arrowhead row (2 decimals), 3.456 shows as "3.46" and 3.0 as "3".
        /// </summary>
        public static string Fmt(string id, double v)
        {
            LookRow r = Row(id);
            int dp = r != null ? r.Dp : 2;
            return Math.Round(v, Math.Max(0, Math.Min(6, dp)), MidpointRounding.AwayFromZero).ToString("0.######", Inv);
        }
        /// <summary>
        /// With your own size off, its text box shows empty rather than the size in effect.
        /// </summary>
        public static string Shown(TagLookState s, string id)
        {
            if (id == "own") return s.Own ? Fmt("own", s.OwnMm) : "";
            return Fmt(id, Get(s, id));
        }

        // One nudge of a row up or down by its increment, kept inside its bounds
        public static bool StepBy(TagLookState s, string id, int dir, out string note)
        {
            note = null;
            LookRow r = Row(id);
            if (r == null) return false;
            // Rounding to three decimals removes float drift. Stepping your own size by 0.1 from
            // 2.5 gives exactly 2.6, so repeated nudges never land just below a bound.
            double v = Math.Round((Get(s, id) + dir * r.Step) * 1000) / 1000;
            // An above-zero row refuses to reach 0. An arrowhead at 0.5 nudged down gives 0, sets
            // the note and leaves the state unchanged. Other rows stop at Min, so decimals at 0
            // nudged down to -1 are refused.
            if (r.AboveZero)
            {
                if (v <= 0) { note = "That is the least it takes: it must stay above 0."; return false; }
            }
            else if (v < r.Min) { note = "That is the least it takes."; return false; }
            // Decimals at 4 nudged up give 5, which is over Max and refused. Connector and own
            // sizes allow up to 1000000.
            if (v > r.Max) { note = "That is the most it takes."; return false; }
            Set(s, id, v);
            return true;
        }
        /// <summary>
        /// Clamps to between 0 and hi, snaps to the nearest half, then lifts anything below 0.5 up
        /// to 0.5. Math.Round rounds exact halves to even, so 3.25 becomes 6.5 half-steps, then 6,
        /// then 3.0, while 3.3 becomes 3.5 and 0.1 becomes 0.5. It returns false, setting nothing,
        /// when the snapped value already equals the current one. Row Min and Max are not applied
        /// here, only hi.
        /// </summary>
        public static bool TrackTo(TagLookState s, string id, double v, double hi)
        {
            v = Math.Round(Math.Max(0, Math.Min(hi, v)) / 0.5) * 0.5;
            if (v < 0.5) v = 0.5;
            v = Math.Round(v * 1000) / 1000;
            if (Math.Abs(v - Get(s, id)) < 1e-9) return false;
            Set(s, id, v);
            return true;
        }

        // A typed value: a bad entry answers with the row's name and the value it keeps,
        // a blank Your Own size turns it off.
        public static bool Typed(TagLookState s, string id, string raw, out string note, out string shown)
        {
            note = null;
            LookRow r = Row(id);
            raw = (raw ?? "").Trim();
            // A blank entry for your own size switches it off and clears it. The return value is
            // true only if it was on before, which tells the caller whether anything changed.
            if (id == "own" && raw.Length == 0)
            {
                bool was = s.Own;
                s.Own = false; s.OwnMm = 0;
                shown = "";
                return was;
            }
            // Records the value shown before the entry, so a refused entry can put the text box
            // back and quote what is kept.
            string was2 = Shown(s, id);
            shown = was2;
            if (r == null) return false;
            double v;
            // Every test must pass: the entry is not empty, it parses after a comma becomes a
            // point, it is not NaN or infinite, it is above 0 or at least Min as the row needs,
            // and it is at most Max. For the arrowhead row "0" fails, "50" passes and "50.1"
            // fails.
            bool ok = raw.Length > 0
                && double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, Inv, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v)
                && (r.AboveZero ? v > 0 : v >= r.Min) && v <= r.Max;
            // The decimals row also has to pass CalloutPrefsWindow.QtyDpOk on the raw text after
            // the range check.
            if (ok && id == "dp") ok = CalloutPrefsWindow.QtyDpOk(raw, out _);
            if (!ok)
            {
                // For example, "abc" for the arrowhead at 3 mm produces "Arrowhead size takes a
                // number of mm above 0 and at most 50; “abc” is not one, so it stays 3." Your own
                // size instead quotes the size in effect, in mm.
                string stays = id == "own" ? "the size stays " + Trim0(s.SizeNow) + " mm" : "it stays " + was2;
                note = raw.Length > 0
                    ? r.Name + " takes " + r.Words + "; “" + raw + "” is not one, so " + stays + "."
                    : r.Name + " is empty, so " + stays + ".";
                return false;
            }
            // The value is parsed again because v is not definitely assigned after the
            // short-circuited chain. The text already parsed there, so this parse succeeds.
            double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, Inv, out v);
            // Rows shown with no decimals take a whole number, so "2.6" for decimals becomes 3.
            if (r.Dp == 0) v = Math.Round(v, MidpointRounding.AwayFromZero);
            // Reports a change when the value differs. Your own size also counts as changed when
            // it was off, since Set switches it on even if the typed size equals the one in
            // effect.
            bool moved = Math.Abs(v - Get(s, id)) >= 1e-12 || (id == "own" && !s.Own);
            Set(s, id, v);
            shown = Fmt(id, v);
            return moved;
        }
        // a half-typed Your Own size joins the preview at once
        public static void LiveOwn(TagLookState s, string raw)
        {
            // Runs while your own size is still being typed. Any positive, finite number switches
            // it on at once, and anything else (empty, unparsable, zero, negative or NaN) switches
            // it off. No upper bound is checked here, unlike Typed.
            raw = (raw ?? "").Trim();
            double v;
            if (raw.Length > 0 && double.TryParse(raw.Replace(',', '.'), NumberStyles.Float, Inv, out v)
                && v > 0 && !double.IsInfinity(v)) { s.Own = true; s.OwnMm = v; }
            else { s.Own = false; s.OwnMm = 0; }
        }
        public static void Reset(TagLookState s)
        {
            // Puts back the starting values the guide's Reset sentence lists. Fields not assigned
            // here, such as the bubble, the bed plants switch and the coordinate settings, keep
            // their values.
            s.Qty = false; s.Iso = 2.5; s.Own = false; s.OwnMm = 0;
            s.Arrow = ""; s.ArrowMm = 3; s.Dp = 1;
            s.Wire = "straight"; s.WireMm = 4;
            s.Bed = BedLook.Leader;
        }

        public static double NearestIso(double mm)
        {
            // Finds the closest entry in Ink.IsoSizes. The strict comparison keeps the earlier
            // size on a tie, and an empty series leaves the result at 2.5.
            double best = 2.5, gap = double.MaxValue;
            foreach (double iso in LandscapeSuite.Core.Ink.IsoSizes)
            {
                double d = Math.Abs(iso - mm);
                if (d < gap) { gap = d; best = iso; }
            }
            return best;
        }
        /// <summary>
        /// Exact membership would fail on float noise, so any size within a millionth of a series
        /// value counts as on the series.
        /// </summary>
        public static bool OnIsoSeries(double mm)
        {
            foreach (double iso in LandscapeSuite.Core.Ink.IsoSizes)
                if (Math.Abs(iso - mm) < 1e-6) return true;
            return false;
        }

        // The scale a text height takes, so the CODE prints at textMm through the bubble's
        // own measured code cap; a shape without one scales by its bounds' height instead
        public static double BubbleScale(CalloutLibrary.BubbleShape sh, double textMm)
        {
            // With no shape the text height is returned as the scale. With a measured CODE height
            // the scale is text over cap, so a cap of 2.5 drawing units at 3.5 mm gives 1.4.
            if (sh == null) return textMm;
            if (sh.HasCode && sh.CodeH > 1e-9) return textMm / sh.CodeH;
            // A shape without a CODE anchor uses its height, or 0.4 of its width if that is
            // larger, as if the code were 1/2.4 of it. A shape 10 tall and 30 wide gives h 12, so
            // 3.5 mm scales by 3.5 × 2.4 / 12 = 0.7.
            double h = Math.Max(sh.MaxY - sh.MinY, (sh.MaxX - sh.MinX) * 0.4);
            return h > 1e-6 ? textMm * 2.4 / h : textMm;
        }

        /// <summary>
        /// Builds an opaque colour from its three bytes.
        /// </summary>
        static Color C(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

        /// <summary>
        /// Moves a point m times along d; with a unit d, m is a distance.
        /// </summary>
        static Point Add(Point a, Vector d, double m) => new Point(a.X + d.X * m, a.Y + d.Y * m);
        /// <summary>
        /// A zero vector comes back as zero rather than dividing by zero.
        /// </summary>
        static Vector Unit(Vector v)
        {
            double m = Math.Sqrt(v.X * v.X + v.Y * v.Y);
            if (m <= 0) m = 1;
            return new Vector(v.X / m, v.Y / m);
        }
        /// <summary>
        /// Measures the text once at size 100 and scales linearly. A width of 55 at 100 becomes
        /// 1.375 at size 2.5. Null text measures as empty.
        /// </summary>
        static double Width(string s, Typeface f, double size)
        {
            var ft = new FormattedText(s ?? "", Inv, System.Windows.FlowDirection.LeftToRight, f, 100, Brushes.White);
            return ft.WidthIncludingTrailingWhitespace / 100 * size;
        }

        // The group connector's path commands: 0 move, 1 line, 2 arc, 3 quadratic curve
        internal static List<double[]> WireCmds(string kind, Point[] p, double size, double splineLift)
        {
            // A floor on the bump size keeps dist over size finite. The bump count is clamped to
            // 200 per leg anyway.
            if (size < 0.05) size = 0.05;
            // Every path starts with a move to the first point, so p must hold at least one point.
            // Each later point adds one leg.
            var cmds = new List<double[]> { new[] { 0.0, p[0].X, p[0].Y } };
            // A fixed-seed xorshift generator, restarted on each call, so the random pointy and
            // random cloud shapes come out identical at every redraw. Each draw returns a fraction
            // in [0, 1) in steps of 0.00001.
            uint seed = 2463534242;
            Func<double> r = () => { seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5; return (seed % 100000) / 100000.0; };
            for (int i = 1; i < p.Length; i++)
            {
                Point a = p[i - 1], b = p[i];
                double dx = b.X - a.X, dy = b.Y - a.Y, dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist < 1e-6) dist = 1e-6;
                // Turning the leg's direction a quarter turn gives the side the spikes go out to.
                double nx = -dy / dist, ny = dx / dist;             // the leg's normal, unit
                // A spline leg is a quadratic curve whose control point is the leg's midpoint
                // moved up (smaller y) by splineLift.
                if (kind == "spline")
                    cmds.Add(new[] { 3.0, (a.X + b.X) / 2, (a.Y + b.Y) / 2 - splineLift, b.X, b.Y });
                else if (kind == "polyarc")
                    cmds.Add(new[] { 2.0, dist / 2, dist / 2, 0, i % 2 == 1 ? 1.0 : 0, b.X, b.Y });
                else if (!Bumpy(kind))
                    cmds.Add(new[] { 1.0, b.X, b.Y });
                else
                {
                    // Bumps are about one size long. A leg of 7.6 at size 4 gives n = 2 and du =
                    // 3.8, and a leg shorter than half a size still gets one bump.
                    int n = (int)Math.Round(dist / size); if (n < 1) n = 1; if (n > 200) n = 200;
                    double du = dist / n;
                    for (int k = 1; k <= n; k++)
                    {
                        double t = (double)k / n;       // the leg's own fraction
                        double bx = a.X + dx * t, by = a.Y + dy * t;
                        // Each pointy step goes out to a spike at its middle, offset along the
                        // normal by 0.5 to 1.5 times the size, alternating side on even and odd
                        // steps, then comes back to the leg at the step's end.
                        if (kind == "pointy")
                        {
                            double tPrev = (double)(k - 1) / n;
                            double amp = size * (0.5 + r()) * (k % 2 == 0 ? -1 : 1);
                            cmds.Add(new[] { 1.0, a.X + dx * (tPrev + t) / 2 + nx * amp, a.Y + dy * (tPrev + t) / 2 + ny * amp });
                            cmds.Add(new[] { 1.0, bx, by });
                        }
                        else
                        {
                            // The bump depth is a fraction of the step: scallop 0.9, cloud 0.75,
                            // and random cloud a random value from 0.55 to 1.1.
                            double rel = kind == "scallop" ? 0.9 : kind == "cloud" ? 0.75 : 0.55 + r() * 0.55;
                            // rr is the radius of a circle through a chord du long with a bulge of
                            // half. For du 3.8 and rel 0.9, half is 1.71 and rr = (3.61 + 2.9241)
                            // / 3.42 ≈ 1.91.
                            double half = rel * du / 2, rr = (du * du / 4 + half * half) / (2 * half);
                            // The arc command is laid out as kind, two radii, two flags, and the
                            // end x and y. The first flag is set only when rel exceeds 1, which
                            // happens only with random clouds. CopyScaled relies on this layout.
                            cmds.Add(new[] { 2.0, rr, rr, rel > 1 ? 1.0 : 0, 1.0, bx, by });
                        }
                    }
                }
            }
            return cmds;
        }
        // The plant's canopy: a closed outline of n arcs, each bulging out between its end points
        static List<double[]> CanopyCmds(double cx, double cy, double R, int n)
        {
            // The chord between neighbouring points is 2R·sin(π/n), and each arc's radius is 0.6
            // of that chord. This stays above half the chord, so an arc always fits. For R 6 and n
            // 10, the chord is about 3.71 and the radius about 2.22.
            double bulge = 2 * R * Math.Sin(Math.PI / n) * 0.6;
            var cmds = new List<double[]>();
            // Starts at the top (angle −π/2) and runs to i = n, whose point equals the first. That
            // closes the outline with n arcs after the opening move.
            for (int i = 0; i <= n; i++)
            {
                double ang = -Math.PI / 2 + i * 2 * Math.PI / n;
                double px = cx + R * Math.Cos(ang), py = cy + R * Math.Sin(ang);
                cmds.Add(i == 0 ? new[] { 0.0, px, py }
                                : new[] { 2.0, bulge, bulge, 0.0, 1.0, px, py });
            }
            return cmds;
        }

        internal static string PvKind(TagLookState s)
        {
            // A null state or any kind other than the three named gives "softscape".
            string k = s == null ? null : s.PreviewKind;
            return k == "hardscape" || k == "lighting" || k == "furniture" ? k : "softscape";
        }
        /// <summary>
        /// Hardscape and furniture previews have two subjects, and the others three. Build picks
        /// its layouts from this count.
        /// </summary>
        public static int SubjectCount(string kind) => kind == "hardscape" || kind == "furniture" ? 2 : 3;

        // One subject of the preview and its tag, per product
        static Lab Vig(int i, AnatScene sc, TagLookState s, Point o, Lit L)
        {
            // Build calls this twice for each subject: once at the origin in a scene of its own to
            // measure it, and once at its place in the shared scene.
            switch (PvKind(s))
            {
                case "hardscape": return VigHard(i, sc, s, o, L);
                case "lighting":  return VigLight(i, sc, s, o, L);
                case "furniture": return VigFurn(i, sc, s, o, L);
                default:          return VigSoft(i, sc, s, o, L);
            }
        }

        /// <summary>
        /// Every coordinate page key starts with "coord", compared ordinally; null is not a
        /// coordinate key.
        /// </summary>
        public static bool IsCoord(string k) => k != null && k.StartsWith("coord", StringComparison.Ordinal);

        public static string Guide(TagLookState s, string key, string extra)
        {
            // Extra text, when given, goes before the row's words with a single space.
            string g = KeyOf(key), w = Words(s, g);
            return string.IsNullOrEmpty(extra) ? w : extra + " " + w;
        }

        // what a row does, in the guide's words
        static string Words(TagLookState s, string g)
        {
            // Most keys have fixed words. The decimals sentence embeds the sample area at the
            // current decimals, and Save adds the tagged count only when it is positive.
            switch (g)
            {
                case "size":    return "Size on Paper · ISO 3098: how tall the CODE prints on the sheet, in mm, at any scale. The quantity prints the same size, and the bubble is drawn to match: its CODE is the ruler. Your own size turns amber.";
                case "arrow":   return "Arrowhead: the mark at the tip of every leader, one of AutoCAD’s own fourteen, and its size in mm on paper, above 0 and at most 50. Drag the slider, use the arrow keys (0.5 mm a step) or type it.";
                case "dp":      return "Quantity Decimals: how many decimals a quantity prints with on this project’s tags, 0 to 4; at " + s.Dp.ToString(Inv) + ", 46.52 m² prints as " + QtyArea(s.Dp) + ". Only the printed text is rounded; a count stays whole.";
                case "wire":    return "Group Connector: the line through a clump of the same plant to its one tag, and the size of its bumps or spikes in mm on paper (Straight Line, Spline and Poly Arc Line have none). Its points stay on the plants.";
                case "kind":    return "This window keeps how a tag looks: what it says, how big it prints, its arrowhead, the group line and the bubble. Where a tag goes (leader, landing, angle, the gap round it) is kept in Placement Settings.";
                case "bed":     return "A Bed Is Tagged: how Tag All tags a bed the suite drew. One Leader: one tag per item with its count (SH-01 ×16). One Box: one box beside the bed listing every item. Right-click a bed’s tag to turn that bed only.";
                case "bedplants": return "Hatched Beds Say ×Plants: lit, the tag of a plant drawn as an area (with Code + Quantity) says its plants after its m², GR-01 · 18.2 m² · ×146, each bed counted on its own; off, its m² alone, as today. Save restyles the tags.";
                case "content": return "Content: what the bubble says. Code prints the code alone; Code + Quantity adds the quantity under it (blocks ×N, hatches m², runs m). A bubble with no QTY attribute dims Code + Quantity.";
                case "bubble":  return BubbleWords(s);
                case "manage":  return "Bubble Library… opens the library beside this window: bring a bubble in from a file or the drawing, map its CODE and QTY (or its Easting and Northing), rename or remove one.";
                case "reset":   return "Reset puts every row back to the suite’s starting value: Code, 2.5 mm, Closed Filled at 3 mm, 1 decimal, Straight Line at 4 mm, One Leader for a bed. The bubble stays. Nothing is kept until Save.";
                case "cancel":  return "Cancel closes the window and keeps what was saved, the bubble too.";
                case "save":    return "Save keeps these for this project and restyles every tag in this drawing to them" + (s.Tagged > 0 ? " (" + s.Tagged.ToString(Inv) + " tagged)" : "") + ", then closes. A drawing that is not the project’s keeps its tags as they are.";
                case "coord":   return "Coordinate Tags (LSCOORDTAG): a point’s own numbers in a bubble of their own, never the item tags’. Save keeps these for this project and restyles the coordinate tags in this drawing, each from its own point, leaders kept.";
                case "coordReads": return "Reads In: which numbers this drawing’s coordinate tags read (World, a Survey Base or a site UCS), a fact of the drawing kept on it. Change… runs LSSETOUTBASE; the card reads again when it ends.";
                case "coordLines": return "Lines: how the two numbers are written, E- / N- or E= / N=, picked by their picture. A drawing that reads a site UCS always prints X= / Y=, so the other two stand dim.";
                case "coordDec": return "Decimals: how many a coordinate prints with, 0 to 6, the zeros kept, the same on every tag. In metres, 4 decimals is 0.1 mm.";
                case "coordSize": return "Size on Paper · ISO 3098: how tall a coordinate prints on the sheet, in mm, at any scale; the bubble is drawn to match. A size off the series, like the 2 mm your hand tags print, is your own and turns amber.";
                case "coordBubble": return "Bubble: the coordinate tags’ own bubble, the Easting over the Northing: the suite’s Plain Box, or one mapped in the Bubble Library. The item tags’ bubbles are never used for them.";
            }
            // Keys with no words of their own, such as "picture", describe the preview for the
            // product being shown.
            switch (PvKind(s))
            {
                case "hardscape": return "The drawing is Hardscape’s own tags, not your plan: a paving area and a kerb run, at one scale in mm on paper, so text, arrowhead and bubble keep their true sizes. The row under the pointer lights its part.";
                case "lighting":  return "The drawing is Lighting’s own tags, not your plan: a fitting, an LED strip run and a group of 3, at one scale in mm on paper, so text, arrowhead and bubble keep their true sizes. The row under the pointer lights its part.";
                case "furniture": return "The drawing is Furniture’s own tags, not your plan: a bench and a row of 5 bollards, at one scale in mm on paper, so text, arrowhead and bubble keep their true sizes. The row under the pointer lights its part.";
                default:          return "The drawing is three tags, not your plan: a plant’s, an area’s and a group’s, at one scale in mm on paper, so text, arrowhead and bubble keep their true sizes against each other. The row under the pointer lights its part.";
            }
        }
        // the Reads In card's words: title, system, detail, button, and whether it is known
        internal static string[] ReadsCard(bool read, bool open, LandscapeSuite.Core.SetOut.CoordSystem sys, string systemName, string from, double mmPerUnit)
        {
            // The unit word falls back to 1000 mm per unit when the drawing's value is not
            // positive.
            string unit = LandscapeSuite.Core.SetOut.CoordFormat.UnitWord(mmPerUnit > 0 ? mmPerUnit : 1000);
            string sysWords = string.IsNullOrEmpty(systemName) ? "The Drawing's Own X, Y" : systemName;
            // The card is title, system, detail, button text, and "1" or "0" for whether the
            // system is known. The tests run in order: nothing could be read, then no drawing is
            // open, then no system is chosen yet.
            if (!read) return new[] { "Not Chosen Yet", "no drawing could be asked", "asked at the first coordinate tag", "Choose…", "0" };
            if (!open) return new[] { "No Drawing Open", "nothing to read", "asked at a drawing’s first coordinate tag", "Choose…", "0" };
            if (sys == null) return new[] { "Not Chosen Yet", "in this drawing", "asked at its first coordinate tag", "Choose…", "1" };
            switch (sys.Kind)
            {
                case LandscapeSuite.Core.SetOut.ReadsIn.Base:
                {
                    // An empty source adds nothing. A source starting with "this project" is
                    // credited to the project's row, and any other source to the drawing's CGEOCS.
                    string src = string.IsNullOrEmpty(from) ? ""
                        : from.StartsWith("this project", StringComparison.Ordinal) ? " (the project’s row)"
                        : " (this drawing’s CGEOCS)";
                    return new[] { "Survey Base", sysWords + src, "E, N from one point and its turn · " + unit, "Change…", "1" };
                }
                case LandscapeSuite.Core.SetOut.ReadsIn.Ucs:
                    return new[] { sys.Words(), "a site UCS", "x, y in that UCS · printed X= / Y=, never E / N", "Change…", "1" };
                default:
                    return new[] { "World", sysWords, "E = X, N = Y · " + unit + " · kept on this drawing", "Change…", "1" };
            }
        }
        // what the picked bubble prints with
        internal static string BubbleWords(TagLookState s)
        {
            // The warning shows only when a kind is picked, Code + Quantity is on, and
            // BubbleKinds.PrintsQty says that kind's bubble still prints no quantity; otherwise
            // the general words show.
            if (s != null && s.BubbleKind != null && !BubbleKinds.PrintsQty(s.Qty, s.BubbleHasQty) && s.Qty)
                return s.BubbleKind + " wears " + (s.BubbleName ?? "Plain Box")
                    + ", which has no QTY: its tags print the code alone, even with Code + Quantity. The Default gives it back.";
            return "Bubble: the Default is what every kind wears unless it has its own (an amber dot). Pick a kind, then its bubble; The Default gives it back. A bubble with no QTY prints the code alone for that kind.";
        }

        // The guide key a row speaks for: a nudged part answers its section's page
        public static string KeyOf(string key)
        {
            // Row ids map to their section, so "arrowMm" gives "arrow" and "own" gives "size". A
            // key in GuideKeys passes through as it is, and an empty or unknown key becomes
            // "picture".
            if (string.IsNullOrEmpty(key)) return "picture";
            switch (key)
            {
                case "dp":       return "dp";
                case "arrowMm":  return "arrow";
                case "wireMm":   return "wire";
                case "own":      return "size";
            }
            foreach (string g in GuideKeys) if (g == key) return key;
            return "picture";
        }

        public static string SizeSub(TagLookState s)
        {
            // The size text uses SizeNow, the size in effect, followed by what s.Paper.OfModel
            // says of it.
            double m = s.SizeNow;
            return "prints " + Trim0(m) + " mm tall · " + s.Paper.OfModel(m);
        }

        public static string[] TitleNote(TagLookState s, string key)
        {
            // Returns the title and the note, in that order. The tests run from content through
            // the coordinate keys, and anything left falls to the per-product titles at the end.
            string g = KeyOf(key);
            double t = s.SizeNow;
            if (g == "content")
            {
                // With Code + Quantity on a bubble that has QTY, the note quotes the sample area
                // at the current decimals.
                if (s.BubbleHasQty)
                    return s.Qty
                        ? new[] { "Content · Code + Quantity", "Under the code: the plant’s 1, the area’s " + QtyArea(s.Dp) + ", the group’s count." }
                        : new[] { "Content · Code", "The code alone: the quantity is dropped, the group’s count too." };
                return new[] { "Content · " + (s.Qty ? "Code + Quantity" : "Code"), (s.BubbleName ?? "This bubble") + " has no QTY attribute, so its tags print the code alone." };
            }
            if (g == "size")
                return new[] { "Size on Paper · " + Trim0(t) + " mm" + (s.Own ? " · Your Own" : ""),
                    "The CODE prints " + Trim0(t) + " mm tall: " + s.Paper.OfModel(t) + ". The bubble is drawn to match it." };
            if (g == "arrow")
                return new[] { "Arrowhead · " + ArrowName(s.Arrow) + (s.Arrow == "_NONE" ? "" : " · " + Trim0(s.ArrowMm) + " mm"),
                    s.Arrow == "_NONE" ? "None: every leader ends plain." : "At the tip of every leader: " + s.Paper.OfModel(s.ArrowMm) + "." };
            if (g == "dp")
                return new[] { "Quantity Decimals · " + s.Dp.ToString(Inv), "46.52 m² prints as " + QtyArea(s.Dp) + ". A count stays whole; the full number stays underneath." };
            if (g == "wire")
                return new[] { "Group Connector · " + WireName(s.Wire) + " · " + Trim0(s.WireMm) + " mm",
                    Bumpy(s.Wire) ? "The line through the clump, plant to plant; its bumps " + Trim0(s.WireMm) + " mm on paper."
                                  : "The line through the clump. " + WireName(s.Wire) + " has no bumps, so its size draws nothing." };
            if (g == "bed")
            {
                if (s.Bed != BedLook.Box) return new[] { "A Bed Is Tagged · One Leader", "One tag per item in the bed, SH-01 ×16, its one leader to a plant at the bed’s edge." };
                return new[] { "A Bed Is Tagged · One Box", "One box beside the bed: every item in it, its symbol and its count, one leader to the bed." };
            }
            if (g == "bedplants")
            {
                if (!s.BedPlants) return new[] { "Hatched Beds Say ×Plants · Off", "GR-01 · 18.2 m²: the bed’s area alone, as today." };
                return new[] { "Hatched Beds Say ×Plants · On", "GR-01 · 18.2 m² · ×146: the bed’s own plants, as the schedule counts that bed. No Plants per m²: no ×." };
            }
            if (g == "bubble" || g == "manage")
            {
                if (s.BubbleKind == null)
                    return s.BubbleName == null
                        ? new[] { "Bubble · The Default, Plain Box", "With no bubble picked, every kind on the Default draws a plain box." }
                        : new[] { "Bubble · The Default, " + s.BubbleName, "Every kind wears it unless it has its own: its CODE as tall as the size, its QTY where it sits." };
                return new[] { "Bubble · " + s.BubbleKind + " Wears " + (s.BubbleName ?? "Plain Box"),
                    "Shown on " + s.BubbleKind + "’s own tags while its tile is picked or pointed at; at rest Softscape’s three wear the Default, " + (s.DefaultName ?? "Plain Box") + "." };
            }
            if (IsCoord(g))
            {
                string e, no; CoordLines(s, out e, out no);
                switch (g)
                {
                    case "coordReads":
                        return new[] { "Reads In · " + (s.CoReadsWords ?? "World"),
                            "The numbers are the drawing's own: World, a Survey Base or a site UCS, kept on the drawing; LSSETOUTBASE asks again." };
                    case "coordBubble":
                        return new[] { "Coordinate Bubble · " + (s.CoBubbleName ?? "Plain Box"),
                            "The Easting over the Northing in a bubble of its own, never the item tags'." };
                    case "coordLines":
                        // The first two characters of each line are its prefix, as in CoordRuns,
                        // so "E-" and "N-" head the title.
                        return new[] { "Lines · " + e.Substring(0, 2) + " · " + no.Substring(0, 2),
                            e + " over " + no + (s.CoReads == LandscapeSuite.Core.SetOut.ReadsIn.Ucs
                                ? "; a site UCS always reads X= · Y=." : "; a site UCS reads X= · Y=.") };
                    case "coordDec":
                        return new[] { "Coordinate Decimals · " + s.CoDecimals.ToString(Inv),
                            e + ": the zeros kept, the same number of decimals on every tag." };
                    case "coordSize":
                        return new[] {
                            "Coordinate Size on Paper · " + Trim0(s.CoInk) + " mm",
                            "The Easting prints " + Trim0(s.CoInk) + " mm tall: " + s.Paper.OfModel(s.CoInk) + ". The bubble is drawn to match it." };
                    default:
                        return new[] { CoordPageName, "A point’s own numbers, " + e + " over " + no + ", drawn big; the other way dim under it. The arrowhead is the Item Tags’ (" + ArrowName(s.Arrow) + ")." };
                }
            }
            switch (PvKind(s))
            {
                case "hardscape": return new[] { "Hardscape’s Two Tags", "A paving area and a kerb run, at one scale. Point at a row to light what it sets." };
                case "lighting":  return new[] { "Lighting’s Three Tags",  "A fitting, an LED strip run and a group of 3, at one scale. Point at a row to light what it sets." };
                case "furniture": return new[] { "Furniture’s Two Tags",   "A bench and a row of 5 bollards, at one scale. Point at a row to light what it sets." };
                default:          return new[] { "Three Tags", "A plant’s, an area’s and a group’s, at one scale. Point at a row to light what it sets." };
            }
        }
        static string QtyArea(int dp)
        {
            double v = 46.52;
            // Formats the fixed sample 46.52 with dp decimals: 0 gives "47 m²", 1 gives "46.5 m²"
            // and 3 gives "46.520 m²".
            return v.ToString(dp <= 0 ? "0" : "0." + new string('0', dp), Inv) + " m²";
        }

        // The two lines a coordinate tag prints, with the picked prefixes and decimals
        internal static void CoordLines(TagLookState s, out string east, out string north)
        {
            string pe, pn;
            // CoordFormat chooses the two prefixes from where the drawing reads and the picked
            // prefix. The numbers are fixed samples that CoordFormat.Number writes with the chosen
            // decimals.
            LandscapeSuite.Core.SetOut.CoordFormat.Prefixes(s.CoReads, s.CoPrefix, out pe, out pn);
            east = pe + LandscapeSuite.Core.SetOut.CoordFormat.Number(666306.4425, s.CoDecimals);
            north = pn + LandscapeSuite.Core.SetOut.CoordFormat.Number(2760269.5554, s.CoDecimals);
        }

        // Which parts of each subject a row lights
        static Lit LitFor(TagLookState s, string k)
        {
            // The lambda sets the same part list on all three subjects. A key not listed leaves
            // every list empty and the wire off, so Lit.Parts is true and the first subject shows
            // its part names.
            var L = new Lit();
            Action<string[]> all = a => { L.Plant = a; L.Area = a; L.Group = a; };
            // Content lights the divider and quantity only when both Code + Quantity and the
            // bubble's QTY apply; otherwise just the code lights.
            if (k == "content") all(s.Qty && s.BubbleHasQty ? new[] { "split", "qty" } : new[] { "code" });
            else if (k == "size") { all(new[] { "code", "qty" }); L.Plant = new[] { "code", "qty", "dim" }; }
            else if (k == "arrow") all(new[] { "arrow" });
            else if (k == "coordReads") L.Coord = new[] { "int", "dec" };
            else if (k == "coordBubble") L.Coord = new[] { "bubble" };
            else if (k == "coordLines") L.Coord = new[] { "prefix" };
            else if (k == "coordDec") L.Coord = new[] { "dec" };
            else if (k == "coordSize") L.Coord = new[] { "prefix", "int", "dec", "dim" };
            else if (k == "dp") L.Area = new[] { "qty" };
            else if (k == "wire") L.Wire = true;
            else if (k == "bubble" || k == "manage") all(new[] { "bubble", "split" });
            return L;
        }

        // The fallback ring's radius, fitted round the code (and the quantity under it)
        static double BubR(double wc, double wq, double th, bool q)
        {
            // With no quantity, the ring must reach the corners of the code's box (half its width
            // across, half the text height down) plus a padding of 0.35 of the height, and be at
            // least 1.05 heights. For height 2.5 and code width 10, that is 0.875 + √(25 + 1.5625)
            // ≈ 6.03.
            double pad = 0.35 * th, half = Math.Max(wc, wq) / 2;
            if (!q) return Math.Max(1.05 * th, pad + Math.Sqrt(half * half + th * th / 4));
            // With a quantity, the radius is the larger root of 0.75r² − b·r + c = 0, at least
            // 1.55 heights. For height 2.5 and widths 10 and 8, b = 3 and c ≈ −25.80, giving (3 +
            // √86.39) / 1.5 ≈ 8.20.
            double b = 2 * pad + th / 2, c = pad * pad - th * th / 4 - half * half;
            return Math.Max(1.55 * th, (b + Math.Sqrt(b * b - 3 * c)) / 1.5);
        }

        // The coordinate tag: the point's mark, its leader and landing, and the bubble with
        // the Easting over the Northing; SIZE is how tall the Easting prints
        static void DrawCoordTag(AnatScene sc, TagLookState s, Point P, string[] lit, bool dim = false)
        {
            // A dimmed tag lights nothing and draws its ink, bubble and text in the dim colour.
            Func<string, bool> isLit = q => !dim && Array.Exists(lit, l => l == q);
            Color inkC = dim ? KDim : KInk, bubC = dim ? KDim : KBub, codeC = dim ? KDim : KCode;
            // A coordinate size that is not positive falls back to 2 mm.
            double fs = s.CoInk > 0 ? s.CoInk : 2.0;
            double mk = 0.7;
            sc.C(P, mk, inkC, 1.2);
            // The point's cross reaches 1.6 mark sizes either side of the point.
            sc.L(new Point(P.X - 1.6 * mk, P.Y), new Point(P.X + 1.6 * mk, P.Y), inkC, 1.2);
            sc.L(new Point(P.X, P.Y - 1.6 * mk), new Point(P.X, P.Y + 1.6 * mk), inkC, 1.2);
            string e, no;
            CoordLines(s, out e, out no);
            double tfs = fs / 0.64;      // the cap is 0.64·size, so this is the mono with cap = fs
            double wE = Width(e, MonoBold, tfs), wN = Width(no, MonoBold, tfs);
            CalloutLibrary.BubbleShape sh = s.CoShape;
            // A mapped shape is used only if it has any content and a width and height above zero;
            // otherwise the fallback box is drawn.
            bool whole = sh != null && sh.Any && sh.MaxX - sh.MinX > 1e-6 && sh.MaxY - sh.MinY > 1e-6;
            double scale = whole ? BubbleScale(sh, fs) : 1;
            double hw, hh;
            if (whole)
            {
                hw = (sh.MaxX - sh.MinX) / 2 * scale; hh = (sh.MaxY - sh.MinY) / 2 * scale;
            }
            else
            {
                // The fallback box is at least 6.4 sizes wide on each side, or half the longer
                // line plus 0.4 size, and 1.6 sizes high on each side. At 2 mm that is 3.2 mm
                // above and below the centre, with the two lines centred 1.6 mm each side of the
                // middle.
                hw = Math.Max(6.4 * fs, Math.Max(wE, wN) / 2 + 0.4 * fs);
                hh = 1.6 * fs;
            }
            double ma = Math.Max(fs, 8);            // the arrowhead stays visible at any size
            Vector d45 = new Vector(Math.Sqrt(0.5), -Math.Sqrt(0.5));
            // The bend sits 45° up and to the right, one mark size plus the arrowhead allowance
            // from the point. The landing runs LandMm to the right, and the bubble's centre is
            // half a bubble width beyond it.
            Point B = Add(P, d45, mk + ma), Land = new Point(B.X + s.LandMm, B.Y), Cg = new Point(Land.X + hw, Land.Y);
            sc.L(P, B, inkC, 1.3, null, 1, true);
            sc.L(B, Land, inkC, 1.3, null, 1, true);
            // The direction runs from the bend to the point, so the head points at the point.
            ArrowHead(sc, s.Arrow, P, Unit(P - B), s.ArrowMm, isLit("arrow") ? KLit : inkC, isLit("arrow") ? 2.2 : 1.3);
            Color edge = isLit("bubble") ? KLit : bubC;
            double we = isLit("bubble") ? 2.2 : 1.4;
            // The bubble's full extent is added to the bounds, so measuring the scene includes it.
            sc.Bound(Cg.X - hw, Cg.Y - hh); sc.Bound(Cg.X + hw, Cg.Y + hh);
            double sizeBase;
            if (whole)
            {
                // the measured shape, its CODE and QTY at the attribute anchors
                double sx = (sh.MinX + sh.MaxX) / 2,
                       sy = (sh.MinY + sh.MaxY) / 2;
                foreach (double[] sg in sh.Segs)
                    sc.L(new Point(Cg.X + (sg[0] - sx) * scale, Cg.Y - (sg[1] - sy) * scale),
                         new Point(Cg.X + (sg[2] - sx) * scale, Cg.Y - (sg[3] - sy) * scale), edge, we, null, 1, true);
                // Without a CODE or QTY anchor, the Easting goes 0.8 sizes above the centre and
                // the Northing 0.8 below.
                Point cp = sh.HasCode ? new Point(Cg.X + (sh.CodeX - sx) * scale, Cg.Y - (sh.CodeY - sy) * scale) : new Point(Cg.X, Cg.Y - 0.8 * fs);
                Point qp = sh.HasQty ? new Point(Cg.X + (sh.QtyX - sx) * scale, Cg.Y - (sh.QtyY - sy) * scale) : new Point(Cg.X, Cg.Y + 0.8 * fs);
                bool isL = isLit("prefix") || isLit("int") || isLit("dec");
                int codeHa = sh.HasCode ? sh.CodeHA : 0;
                double codeWf = sh.HasCode && sh.CodeWf > 0 ? sh.CodeWf : 1;
                Attr(sc, e, cp, fs, codeHa, sh.HasCode ? sh.CodeVA : 1, codeWf, isL ? KLit : codeC);
                Attr(sc, no, qp, fs, sh.HasQty ? sh.QtyHA : 0, sh.HasQty ? sh.QtyVA : 1,
                     sh.HasQty && sh.QtyWf > 0 ? sh.QtyWf : 1, isL ? KLit : codeC);
                // This repeats Attr's baseline rule (anchor at the cap top, the middle or the
                // baseline), so the size mark sits on the Easting's real baseline.
                sizeBase = sh.HasCode ? (sh.CodeVA == 2 ? cp.Y + fs
                         : sh.CodeVA == 1 ? cp.Y + fs / 2 : cp.Y) : Cg.Y - 0.8 * fs + fs / 2;
                if (isLit("dim"))
                {
                    // The right end of the Easting depends on its alignment: left-aligned text
                    // ends one width right of the anchor, right-aligned text ends at it, and
                    // centred text half a width right.
                    double wEw = Width(e, ArialFace, fs / 0.716) * codeWf;
                    double right = codeHa < 0 ? cp.X + wEw : codeHa > 0 ? cp.X : cp.X + wEw / 2;
                    SizeMark(sc, right, Cg.X + hw, sizeBase, fs, 1, Cg.X, Land.X);
                }
                return;
            }
            sc.P(new[] { new Point(Cg.X - hw, Cg.Y - hh), new Point(Cg.X + hw, Cg.Y - hh), new Point(Cg.X + hw, Cg.Y + hh), new Point(Cg.X - hw, Cg.Y + hh) },
                edge, we, KPaper, true);
            sc.L(new Point(Cg.X - hw, Cg.Y), new Point(Cg.X + hw, Cg.Y), edge, we);
            // The Easting is centred 0.8 sizes above the divider. Adding half a size to get the
            // baseline centres its cap height there.
            sizeBase = Cg.Y - 0.8 * fs + fs / 2;
            double northBase = Cg.Y + 0.8 * fs + fs / 2;
            // Each line is centred by starting half its mono width left of the bubble's centre.
            CoordRuns(sc, e, Cg.X - wE / 2, sizeBase, tfs, isLit, codeC);
            CoordRuns(sc, no, Cg.X - wN / 2, northBase, tfs, isLit, codeC);
            if (isLit("dim"))
                SizeMark(sc, Cg.X + wE / 2, Cg.X + hw, sizeBase, fs, 1, Cg.X, Land.X);
        }
        // one coordinate line in the mono, its prefix, integer digits and decimals as their
        // own runs so each can be lit apart
        static void CoordRuns(AnatScene sc, string line, double x0, double baseline, double fs, Func<string, bool> on, Color ink)
        {
            // A line such as "E-666306.44" splits into "E-", "666306" and ".44". A line with no
            // decimal point has an empty fraction, and its digits then also light for "dec", so
            // Decimals set to 0 still lights something.
            string prefix = line.Length >= 2 ? line.Substring(0, 2) : line;
            string rest = line.Length >= 2 ? line.Substring(2) : "";
            int dot = rest.IndexOf('.');
            string digits = dot < 0 ? rest : rest.Substring(0, dot);
            string frac = dot < 0 ? "" : rest.Substring(dot);
            double x = x0;
            foreach (string[] run in new[] { new[] { prefix, "prefix" }, new[] { digits, "int" }, new[] { frac, frac.Length > 0 ? "dec" : "int" } })
            {
                if (string.IsNullOrEmpty(run[0])) continue;
                bool lit = on(run[1]) || (run[1] == "int" && frac.Length == 0 && on("dec"));
                sc.T(new Point(x, baseline), run[0], lit ? KLit : ink, 11, fs, "start", true).Face = "mono";
                // Each run starts where the previous one ended, measured in the same font and
                // size, so the three runs read as one line.
                x += Width(run[0], MonoBold, fs);
            }
        }

        // One subject's box at a scale, its caption under it included
        static void BoxAt(VBox b, double s)
        {
            // The caption's pixel width becomes Lw/s millimetres, centred on its anchor, and the
            // box widens to hold it. At s = 4 a 60 px caption reaches 7.5 mm each side. The
            // caption's height of LabPx/s is added below its anchor.
            b.X0 = Math.Min(b.Bx0, b.L.X - b.Lw / 2 / s);
            b.X1 = Math.Max(b.Bx1, b.L.X + b.Lw / 2 / s);
            b.Y0 = b.By0;
            b.Y1 = Math.Max(b.By1, b.L.Y + LabPx / s);
        }

        /// <summary>
        /// A caption's anchor and text, returned by each subject's drawing method.
        /// </summary>
        private sealed class Lab { public double X, Y; public string S; }
        /// <summary>
        /// Bx0 to By1 bound the subject's drawing alone, while X0 to Y1 also hold its caption at
        /// the scale last given to BoxAt. Lw is the caption's width in pixels.
        /// </summary>
        private sealed class VBox { public double X0, Y0, X1, Y1, Bx0, By0, Bx1, By1, Lw; public Lab L; }
        /// <summary>
        /// The part names lit on each subject and on the coordinate tag, plus whether the group
        /// connector is lit.
        /// </summary>
        private sealed class Lit
        {
            public bool Wire;
            /// <summary>
            /// True when nothing at all is lit. That is when the first subject names its parts.
            /// </summary>
            public bool Parts => Plant.Length == 0 && Area.Length == 0 && Group.Length == 0 && Coord.Length == 0 && !Wire;
            public string[] Plant = new string[0];
            public string[] Area = new string[0];
            public string[] Group = new string[0];
            public string[] Coord = new string[0];
        }

        // The ways the subjects can be laid out in rows
        static readonly int[][][] Arrange = {
            new[] { new[] { 0 }, new[] { 1 }, new[] { 2 } },     // stack
            new[] { new[] { 0, 1 }, new[] { 2 } },               // 2 over 1
            new[] { new[] { 0 }, new[] { 1, 2 } },               // 1 over 2
            new[] { new[] { 0, 2 }, new[] { 1 } },               // 2 over 1, staggered
            new[] { new[] { 0, 1, 2 } },                         // one row
        };
        /// <summary>
        /// The two-subject layouts: one above the other, or side by side.
        /// </summary>
        static readonly int[][][] Arrange2 = {
            new[] { new[] { 0 }, new[] { 1 } }, // stack
            new[] { new[] { 0, 1 } }  // one row
        };

        // The item tags' preview: every subject measured into its own scene first, then the
        // layout that gives the largest scale, centred in the frame
        public static LookDiagram Build(TagLookState s, string key, double frameW, double frameH)
        {
            // Coordinate keys and the bed key have their own pages, so they leave before the item
            // tag defaults apply.
            string g = KeyOf(key);
            if (IsCoord(g)) return BuildCoord(s, g, frameW, frameH);
            if (g == "bed") return BuildBed(s, frameW, frameH);
            // The negated test also catches NaN, which a plain comparison would let through.
            if (!(frameW > 50)) frameW = FrameW;
            if (!(frameH > 50)) frameH = 300;
            Lit L = LitFor(s, g);
            int n = SubjectCount(PvKind(s));
            var boxes = new VBox[n];
            // Measuring pass: each subject is drawn at the origin into a scene of its own, and the
            // scene's bounds and caption width are kept.
            for (int i = 0; i < n; i++)
            {
                var one = new AnatScene();
                Lab lab = Vig(i, one, s, new Point(0, 0), L);
                boxes[i] = new VBox { Bx0 = one.X0, By0 = one.Y0, Bx1 = one.X1, By1 = one.Y1, L = lab, Lw = Width(lab.S, UiFace, 10) };
            }
            double best = -1;
            int[][] pick = null;
            foreach (int[][] arr in n == 2 ? Arrange2 : Arrange)
            {
                // Captions are sized in pixels, so each box's size in millimetres depends on the
                // scale, and the scale depends on the box sizes. Four passes, starting from 3.5,
                // let k settle: a wide caption at 3.5 widens the row, k drops, and the caption
                // takes more millimetres on the next pass.
                double k = 3.5;
                for (int pass = 0; pass < 4; pass++)
                {
                    double gap = GapPx / k, w = 0, h = 0;
                    foreach (int[] row in arr)
                    {
                        double rw = 0, rh = 0;
                        for (int j = 0; j < row.Length; j++)
                        {
                            VBox b = boxes[row[j]];
                            BoxAt(b, k);
                            rw += b.X1 - b.X0 + (j > 0 ? gap : 0);
                            rh = Math.Max(rh, b.Y1 - b.Y0);
                        }
                        w = Math.Max(w, rw);
                        h += rh;
                    }
                    // Rows are separated by gaps too, one fewer than the rows.
                    h += gap * (arr.Length - 1);
                    // The scale is the largest that fits both the frame width and height inside
                    // the margins, capped at FrameCap.
                    k = Math.Min(FrameCap, Math.Min((frameW - 2 * FrameM) / w, (frameH - 2 * FrameM) / h));
                }
                // Only a strictly larger scale replaces the current pick, so on a tie the earlier
                // layout (the stack comes first) is kept.
                if (pick == null || k > best + 1e-6) { best = k; pick = arr; }
            }
            // The boxes are sized again at the chosen scale, since the last layout tried left them
            // at its own scale.
            double S = best, gapS = GapPx / S, y = 0, wide = 0;
            var rows = new List<double[]>();
            foreach (int[] row in pick)
            {
                double rw = 0, rh = 0;
                for (int j = 0; j < row.Length; j++)
                {
                    VBox b = boxes[row[j]];
                    BoxAt(b, S);
                    rw += b.X1 - b.X0 + (j > 0 ? gapS : 0);
                    rh = Math.Max(rh, b.Y1 - b.Y0);
                }
                wide = Math.Max(wide, rw);
                rows.Add(new[] { rw, rh });
            }
            var scene = new AnatScene();
            var labs = new List<Lab>();
            for (int r = 0; r < pick.Length; r++)
            {
                // Each row is centred in the widest row's width.
                double x = (wide - rows[r][0]) / 2;
                foreach (int idx in pick[r])
                {
                    VBox b = boxes[idx];
                    // The origin puts the subject's box with its left edge at x and its bottom on
                    // the row's bottom, so subjects in a row share a base. The subject is drawn
                    // again, this time into the shared scene.
                    labs.Add(Vig(idx, scene, s, new Point(x - b.X0, y + rows[r][1] - b.Y1), L));
                    x += b.X1 - b.X0 + gapS;
                }
                y += rows[r][1] + gapS;
            }
            // Captions are added after every drawing, with their anchors already placed by the
            // second pass.
            foreach (Lab lab in labs)
                scene.T(new Point(lab.X, lab.Y), lab.S, KTxt, 10, 0, "middle", false, false, 0, 11);
            // The loop added a gap after the last row, which is taken off here.
            double tall = y - gapS;
            string[] tn = TitleNote(s, g);
            return new LookDiagram
            {
                Scene = scene, S = S, Ox = (frameW - wide * S) / 2, Oy = (frameH - tall * S) / 2, FrameW = frameW, FrameH = frameH,
                Title = tn[0], Note = tn[1],
                Caption = "At one scale, in mm on paper: 1 mm = " + (Math.Round(S * 10) / 10).ToString("0.#", Inv) + " px. The leader and the landing as Placement Settings has them."
            };
        }

        // One bed the suite drew: its shrubs and ground cover, tagged one leader per item or in one box
        public static LookDiagram BuildBed(TagLookState s, double frameW, double frameH)
        {
            if (!(frameW > 50)) frameW = FrameW;
            if (!(frameH > 50)) frameH = 300;
            var sc = new AnatScene();
            // The bed's outline in fixed paper millimetres, slightly irregular, roughly 34 wide
            // and 20 tall.
            Point[] outline = { new Point(0, 2.5), new Point(11, 0), new Point(25, 0.6), new Point(33, 5), new Point(32, 16.5), new Point(19, 20), new Point(5, 19), new Point(-1.5, 11.5) };
            sc.P(outline, KEdge, 1.2, KPlant, true);
            var shrubs = new List<Point>();
            var cover = new List<Point>();
            // Four rows of four shrubs 3.5 mm apart, with odd rows shifted 1 mm, give the 16 the
            // tag counts.
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    shrubs.Add(new Point(3.2 + c * 3.5 + r % 2 * 1.0, 4.4 + r * 3.5));
            // A 3 by 3 block of ground cover to the right gives the count of 9.
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                    cover.Add(new Point(20 + c * 3.6, 5.6 + r * 4));
            foreach (Point p in shrubs)
            {
                sc.C(p, 1.45, KInk, 1, KShrub);
                sc.C(p, 0.25, null, 1, KInk);
            }
            foreach (Point p in cover)
                sc.C(p, 0.95, KInk, 1, KShrub);
            string[] lit = { "bubble", "code", "qty" };
            double t = s.SizeNow;
            if (s.Bed == BedLook.Box)
            {
                // The box grows with the text size. At 2.5 mm each row is 5.5 mm high and the box
                // is 18 mm wide, with a symbol and a line of text per item.
                double rowH = 2.2 * t, boxW = 7.2 * t, x = 39, y = 1;
                Point[] box = { new Point(x, y), new Point(x + boxW, y), new Point(x + boxW, y + 2 * rowH), new Point(x, y + 2 * rowH) };
                sc.P(box, KLit, 2.2, KPaper, true);
                sc.L(new Point(x, y + rowH), new Point(x + boxW, y + rowH), KLit, 1.2);
                sc.C(new Point(x + 0.9 * t, y + rowH / 2), 0.55 * t, KInk, 1, KShrub);
                sc.T(new Point(x + 1.8 * t, y + rowH / 2), "SH-01 ×16", KLitT, 11, t, "start", true, true);
                sc.C(new Point(x + 0.9 * t, y + 1.5 * rowH), 0.38 * t, KInk, 1, KShrub);
                sc.T(new Point(x + 1.8 * t, y + 1.5 * rowH), "GC-03 ×9", KLitT, 11, t, "start", true, true);
                // The leader runs from the box's left edge at its divider to a point inside the
                // bed.
                sc.L(new Point(x, y + rowH), new Point(32.6, 9), KLit, 2.2, null, 1, true);
            }
            else
            {
                // The count should show in One Leader mode even when Content is Code, so Qty is
                // forced on while the two tags are drawn. The finally block puts it back even if
                // drawing throws.
                bool was = s.Qty;
                s.Qty = true;
                try
                {
                    // The first shrub's tag goes left (side −1), because that shrub sits near the
                    // bed's left edge, and the third ground cover's tag goes right.
                    DrawTag(sc, s, TagGeo(s, shrubs[0], 1.45, -1, "SH-01", "×16"), lit);
                    DrawTag(sc, s, TagGeo(s, cover[2], 0.95, 1, "GC-03", "×9"), lit);
                }
                finally
                {
                    s.Qty = was;
                }
            }
            sc.T(new Point(16, 20.5), "a bed: 16 SH-01 · 9 GC-03", KTxt, 10, 0, "middle", false, false, 0, 11);
            // Six extra millimetres of height keep room for the caption under the bed.
            double w = sc.X1 - sc.X0, h = sc.Y1 - sc.Y0 + 6;
            double k = Math.Min(FrameCap, Math.Min((frameW - 2 * FrameM) / w, (frameH - 2 * FrameM) / h));
            string[] tn = TitleNote(s, "bed");
            return new LookDiagram
            {
                Scene = sc, S = k, Ox = (frameW - w * k) / 2 - sc.X0 * k, Oy = (frameH - h * k) / 2 - sc.Y0 * k, FrameW = frameW, FrameH = frameH,
                Title = tn[0], Note = tn[1],
                Caption = "One bed the suite drew, in mm on paper: 1 mm = " + (Math.Round(k * 10) / 10).ToString("0.#", Inv) + " px."
            };
        }

        // The coordinate tags' page: the point as this project prints it, the other way dim
        // under it, a 10 mm bar, and the tag again at about print size
        public static LookDiagram BuildCoord(TagLookState s, string key, double frameW, double frameH)
        {
            string g = KeyOf(key);
            // Any key that is not a coordinate key shows the page's general view.
            if (!IsCoord(g)) g = "coord";
            if (!(frameW > 50)) frameW = FrameW;
            // The coordinate page stacks three drawings and a bar, so its default height is taller
            // than the item tag page's 300.
            if (!(frameH > 50)) frameH = 528;
            Lit L = LitFor(s, g);
            string[] none = new string[0];
            // The comparison tag is the same state written the other way. A UCS drawing's tag is
            // compared with World readings, and otherwise the E= and E- prefixes swap.
            TagLookState other = s.Copy();
            if (s.CoReads == LandscapeSuite.Core.SetOut.ReadsIn.Ucs)
                other.CoReads = LandscapeSuite.Core.SetOut.ReadsIn.World;
            else
                other.CoPrefix = LandscapeSuite.Core.SetOut.CoordFormat.NormalPrefix(s.CoPrefix) == "E=" ? "E-" : "E=";
            // Four drawings of the same point: the lit one, the dimmed comparison, a plain one for
            // the print size copy, and one with the size mark, used only to measure how far right
            // the mark reaches.
            var main = new AnatScene();
            DrawCoordTag(main, s, new Point(0, 0), L.Coord);
            var dimmed = new AnatScene();
            DrawCoordTag(dimmed, other, new Point(0, 0), none, true);
            var print = new AnatScene();
            DrawCoordTag(print, s, new Point(0, 0), none);
            var ruled = new AnatScene();
            DrawCoordTag(ruled, s, new Point(0, 0), new[] { "dim" });
            // The width covers the lit, dimmed and size-marked tags, so the mark's label stays
            // inside the frame.
            double right = Math.Max(Math.Max(main.X1, dimmed.X1), ruled.X1);
            double left = Math.Min(main.X0, dimmed.X0);
            double wide = right - left;
            // The scale is capped at 9 pixels per millimetre, and a width under 1 counts as 1 so a
            // tiny drawing never divides into a huge scale.
            double S = Math.Min(9, (frameW - 2 * FrameM) / Math.Max(1, wide));
            // The layout below is worked out in pixels from the top and converted with mm, because
            // the scene itself is in millimetres.
            Func<double, double> mm = px => px / S;
            double x0 = (frameW - wide * S) / 2;
            var scene = new AnatScene();
            string e, no, e2, no2;
            CoordLines(s, out e, out no);
            CoordLines(other, out e2, out no2);
            bool ucs = s.CoReads == LandscapeSuite.Core.SetOut.ReadsIn.Ucs;
            // Each heading sits 12 px above the drawing it names.
            double y = 40;
            scene.T(new Point(mm(frameW / 2), mm(y - 12)), e.Substring(0, 2) + " · " + no.Substring(0, 2) + (ucs ? " · as this drawing prints (a site UCS)" : " · as this project prints"), KLitT, 11, 0, "middle", true);
            // At scale 1, each drawing is shifted so its left edge meets the centred x0 and its
            // top the current y.
            CopyScaled(scene, main, 1, mm(x0) - left, mm(y) - main.Y0);
            // The next block starts below this drawing's height in pixels, plus 46 px for the next
            // heading.
            y += (main.Y1 - main.Y0) * S + 46;
            scene.T(new Point(mm(frameW / 2), mm(y - 12)), e2.Substring(0, 2) + " · " + no2.Substring(0, 2) + " · the other way, for comparing", KTxt, 11, 0, "middle", false);
            CopyScaled(scene, dimmed, 1, mm(x0) - left, mm(y) - dimmed.Y0);
            y += (dimmed.Y1 - dimmed.Y0) * S + 34;
            // A bar 10 paper millimetres long with 4 px ticks at each end, sized by the same scale
            // as the tags so it measures them.
            double bx = mm(x0) - left, by = mm(y), tick = mm(4);
            scene.L(new Point(bx, by), new Point(bx + 10, by), KTxt, 1.4);
            scene.L(new Point(bx, by - tick), new Point(bx, by + tick), KTxt, 1);
            scene.L(new Point(bx + 10, by - tick), new Point(bx + 10, by + tick), KTxt, 1);
            scene.T(new Point(bx + 10, by), "10 mm on paper", KTxt, 11, 0, "start", false, false, 8, 4);
            y += 34;
            scene.T(new Point(mm(14), mm(y)), "About print size (1 mm ≈ 3.8 px):", KTxt, 11, 0, "start", false);
            y += 14;
            // The copy is scaled by PrintPx/S, so once the frame applies S it shows PrintPx pixels
            // per millimetre. At S = 6, k is 0.63.
            double k = PrintPx / S;
            CopyScaled(scene, print, k, mm(28) - print.X0 * k, mm(y) - print.Y0 * k);
            string[] tn = TitleNote(s, g);
            return new LookDiagram
            {
                Scene = scene, S = S, Ox = 0, Oy = 0, FrameW = frameW, FrameH = frameH,
                Title = tn[0], Note = tn[1],
                Caption = "One point, big: 1 mm = " + (Math.Round(S * 10) / 10).ToString("0.#", Inv) + " px; under it at about print size."
            };
        }

        // Moves a scene's drawing into another, scaled by k and shifted
        static void CopyScaled(AnatScene dst, AnatScene src, double k, double dx, double dy)
        {
            // The source's operations are changed in place and then added to the destination, so
            // they belong to both scenes afterward.
            Func<Point, Point> at = p => new Point(p.X * k + dx, p.Y * k + dy);
            foreach (AnatOp op in src.Ops)
            {
                op.A = at(op.A);
                op.B = at(op.B);
                if (op.Pts != null)
                    for (int i = 0; i < op.Pts.Length; i++) op.Pts[i] = at(op.Pts[i]);
                // Sizes flagged as pixels keep their radius, while millimetre radii scale. Text
                // size and width always scale.
                if (!op.Px) op.R *= k;
                op.Fsmm *= k;
                op.Wmm *= k;
                // Path commands follow WireCmds' layout: an arc scales its two radii and moves its
                // end point, a quadratic moves its control point and end, and a move or line moves
                // its one point.
                if (op.Cmds != null)
                {
                    foreach (double[] c in op.Cmds)
                    {
                        // Entries too short to hold a point are left as they are.
                        if (c == null || c.Length < 3) continue;
                        int kind = (int)c[0];
                        if (kind == 2 && c.Length >= 7)
                        {
                            c[1] *= k; c[2] *= k;
                            c[5] = c[5] * k + dx; c[6] = c[6] * k + dy;
                        }
                        else if (kind == 3 && c.Length >= 5)
                        {
                            c[1] = c[1] * k + dx; c[2] = c[2] * k + dy;
                            c[3] = c[3] * k + dx; c[4] = c[4] * k + dy;
                        }
                        else
                        {
                            c[1] = c[1] * k + dx; c[2] = c[2] * k + dy;
                        }
                    }
                }
                dst.Ops.Add(op);
            }
            // Each size mark record is the centre x, the bubble half width, the landing x, the
            // mark's x and its side. The x values are moved, the half width is only scaled, and
            // the side is kept.
            foreach (double[] m in src.Marks)
                dst.Marks.Add(new[] { m[0] * k + dx, m[1] * k, m[2] * k + dx, m[3] * k + dx, m[4] });
            // The destination's bounds grow by the source's moved bounds.
            dst.Bound(src.X0 * k + dx, src.Y0 * k + dy);
            dst.Bound(src.X1 * k + dx, src.Y1 * k + dy);
        }

        // Room round the first subject's tag for its size mark and part names
        static void FirstRoom(AnatScene sc, Geo g, Point P, double r, bool names)
        {
            // To the right, the bounds make room for a size mark 1.6 beyond the bubble's edge and
            // its 7.5 label. To the left, when names show, they make room for the "arrow" name 5.5
            // beyond the subject. Above the bubble, they make room for the "bubble" name.
            double hw = g.Block ? g.Hw : g.R, hh = g.Block ? g.Hh : g.R;
            sc.Bound(g.Cc.X + hw + 1.6 + 7.5, g.Cc.Y);
            if (names) sc.Bound(P.X - r - 5.5, P.Y);
            sc.Bound(g.Cc.X, g.Cc.Y - hh - 3);
        }
        static string QtyOf(double v, string unit, int dp)
        {
            // Writes v with dp decimals and the unit after a space, so 42.5 with 2 decimals and
            // "m²" gives "42.50 m²".
            return v.ToString(dp <= 0 ? "0" : "0." + new string('0', dp), Inv) + " " + unit;
        }
        static void Fitting(AnatScene sc, Point p, double r)
        {
            sc.C(p, r, KInk, 1.2);
            // The two diagonals end at 0.7r along each axis, which puts them about on the radius,
            // since 0.7·√2 ≈ 0.99.
            sc.L(new Point(p.X - r * 0.7, p.Y - r * 0.7), new Point(p.X + r * 0.7, p.Y + r * 0.7), KInk, 1);
            sc.L(new Point(p.X - r * 0.7, p.Y + r * 0.7), new Point(p.X + r * 0.7, p.Y - r * 0.7), KInk, 1);
        }
        static void GroupLine(AnatScene sc, TagLookState s, Point[] pts, double lift, Lit L)
        {
            // The connector thickens and takes the lit colour when the Connector row is pointed
            // at.
            sc.D(WireCmds(s.Wire, pts, s.WireMm, lift), L.Wire ? KLit : KInk, L.Wire ? 2.2 : 1.2, null, false, true);
        }
        // The lit parts of one subject: the decimals light only the measured quantities
        static string[] LitOf(Lit L, int i, bool measured, bool group)
        {
            // Decimals light only the area quantity, and that affects only measured quantities
            // (areas and runs). When only that is lit, counted subjects light nothing, and
            // measured ones take the area's parts whatever their position.
            if (Array.IndexOf(L.Area, "qty") >= 0 && Array.IndexOf(L.Plant, "qty") < 0)
                return measured ? L.Area : new string[0];
            // Otherwise the first subject takes the plant's parts, and the others take the group's
            // or the area's.
            if (i == 0) return L.Plant;
            return group ? L.Group : L.Area;
        }

        // Hardscape: a paving area and a kerb run
        static Lab VigHard(int i, AnatScene sc, TagLookState s, Point o, Lit L)
        {
            if (i == 0)
            {
                Point c = o;
                // The paving is a 22 by 14 mm rectangle centred on the origin.
                double x0 = c.X - 11, x1 = c.X + 11, y0 = c.Y - 7, y1 = c.Y + 7;
                sc.P(new[] { new Point(x0, y0), new Point(x1, y0), new Point(x1, y1), new Point(x0, y1) }, KEdge, 1, null, true);
                int course = 0;
                // Courses are 1.5 mm deep, with joints every 3 mm that shift by 1.5 mm on
                // alternate courses.
                for (double y = y0; y < y1 - 1e-9; y += 1.5, course++)
                {
                    double yn = Math.Min(y + 1.5, y1);
                    if (y > y0 + 1e-9) sc.L(new Point(x0, y), new Point(x1, y), KDim, 1);
                    for (double x = x0 - 1.5 + course % 2 * 1.5; x < x1; x += 3)
                        if (x > x0 + 1e-9) sc.L(new Point(x, y), new Point(x, yn), KDim, 1);
                }
                // The tag points at the paving's centre with no radius, so the leader starts at
                // the centre itself.
                Geo g = TagGeo(s, c, 0, 1, "PV-02", QtyOf(42.5, "m²", s.Dp));
                DrawTag(sc, s, g, LitOf(L, 0, true, false));
                FirstRoom(sc, g, c, 0, false);
                return new Lab { X = c.X, Y = y1 + 1, S = "a paving area · 42.5 m²" };
            }
            Point k = o;
            // The kerb is two parallel slanted edges 0.6 mm apart, with bounds set by hand to
            // enclose both.
            sc.L(new Point(k.X - 13, k.Y + 3), new Point(k.X + 13, k.Y - 3), KInk, 1.2);
            sc.L(new Point(k.X - 13, k.Y + 3.6), new Point(k.X + 13, k.Y - 2.4), KInk, 1.2);
            sc.Bound(k.X - 13, k.Y - 3.6);
            sc.Bound(k.X + 13, k.Y + 3.6);
            DrawTag(sc, s, TagGeo(s, new Point(k.X, k.Y + 0.3), 0, 1, "KB-01", QtyOf(18.6, "m", s.Dp)), LitOf(L, 1, true, false));
            return new Lab { X = k.X, Y = k.Y + 3.6, S = "a kerb run · 18.6 m" };
        }
        // Lighting: a fitting, an LED strip run and a group of 3
        static Lab VigLight(int i, AnatScene sc, TagLookState s, Point o, Lit L)
        {
            if (i == 0)
            {
                Point c = o;
                double r = 1.6;
                Fitting(sc, c, r);
                sc.Bound(c.X - r, c.Y - r);
                sc.Bound(c.X + r, c.Y + r);
                // The leader starts beyond the fitting's radius of 1.6, and the quantity is the
                // count 1.
                Geo g = TagGeo(s, c, r, 1, "LT-01", "1");
                DrawTag(sc, s, g, LitOf(L, 0, false, false));
                if (L.Parts) PartNames(sc, g);
                FirstRoom(sc, g, c, 6, true);
                return new Lab { X = c.X, Y = c.Y + r + 0.4, S = "a fitting · ×1" };
            }
            if (i == 1)
            {
                Point c = o;
                // The LED strip is a long slanted dashed stroke with a measured run as its
                // quantity.
                sc.L(new Point(c.X - 13, c.Y + 2), new Point(c.X + 13, c.Y - 2), KInk, 1.6, new double[] { 5, 2 });
                sc.Bound(c.X - 13, c.Y - 2.4);
                sc.Bound(c.X + 13, c.Y + 2.4);
                DrawTag(sc, s, TagGeo(s, c, 0, 1, "LT-04", QtyOf(12.4, "m", s.Dp)), LitOf(L, 1, true, false));
                return new Lab { X = c.X, Y = c.Y + 2.4, S = "an LED strip run · 12.4 m" };
            }
            // The group's three fittings lie on a shallow bend, joined by the connector and tagged
            // at the last one with the count 3.
            Point[] pts = { new Point(o.X, o.Y), new Point(o.X + 6, o.Y + 2), new Point(o.X + 12, o.Y) };
            GroupLine(sc, s, pts, 1.4, L);
            foreach (Point p in pts) Fitting(sc, p, 1.4);
            DrawTag(sc, s, TagGeo(s, pts[2], 1.4, 1, "LT-02", "3"), LitOf(L, 2, false, true));
            return new Lab { X = pts[1].X, Y = pts[1].Y + 1.4 + 0.4, S = "a group of 3 · ×3" };
        }
        // Furniture: a bench and a row of 5 bollards
        static Lab VigFurn(int i, AnatScene sc, TagLookState s, Point o, Lit L)
        {
            if (i == 0)
            {
                Point c = o;
                // The bench is a 10 by 2.8 mm rectangle with a second edge near its top.
                sc.P(new[] { new Point(c.X - 5, c.Y - 1.4), new Point(c.X + 5, c.Y - 1.4), new Point(c.X + 5, c.Y + 1.4), new Point(c.X - 5, c.Y + 1.4) }, KInk, 1.2, null, true);
                sc.L(new Point(c.X - 5, c.Y - 0.6), new Point(c.X + 5, c.Y - 0.6), KInk, 1);
                Geo g = TagGeo(s, c, 1.4, 1, "BN-01", "1");
                DrawTag(sc, s, g, LitOf(L, 0, false, false));
                if (L.Parts) PartNames(sc, g);
                FirstRoom(sc, g, c, 6, true);
                return new Lab { X = c.X, Y = c.Y + 1.8, S = "a bench · ×1" };
            }
            var pts = new Point[5];
            // Five bollards 4 mm apart on one line, tagged at the last one.
            for (int k = 0; k < 5; k++) pts[k] = new Point(o.X + 4 * k, o.Y);
            GroupLine(sc, s, pts, 0.8, L);
            foreach (Point p in pts)
            {
                sc.C(p, 0.8, KInk, 1.2, KShrub);
                sc.C(p, 0.25, null, 1, KInk);
            }
            DrawTag(sc, s, TagGeo(s, pts[4], 0.8, 1, "BD-01", "5"), LitOf(L, 1, false, true));
            return new Lab { X = pts[2].X, Y = pts[2].Y + 1.2, S = "a row of 5 bollards · ×5" };
        }
        // Softscape: a plant with its canopy, an area with a dashed edge, and a group of 3
        static Lab VigSoft(int i, AnatScene sc, TagLookState s, Point o, Lit L)
        {
            if (i == 0)
            {
                Point c = o;
                double R = 6;
                // The canopy is ten bulging arcs round a 6 mm radius, with bounds padded 0.8 mm
                // for the bulges.
                sc.D(CanopyCmds(c.X, c.Y, R, 10), KInk, 1.2, KPlant, true, false);
                sc.Bound(c.X - R - 0.8, c.Y - R - 0.8);
                sc.Bound(c.X + R + 0.8, c.Y + R + 0.8);
                sc.C(c, 0.45, null, 1, KInk);
                Geo g = TagGeo(s, c, R, 1, "TR-01", "1");
                DrawTag(sc, s, g, L.Plant);
                if (L.Parts) PartNames(sc, g);
                FirstRoom(sc, g, c, R, true);
                return new Lab { X = c.X, Y = c.Y + R + 0.8, S = "a plant" };
            }
            if (i == 1)
            {
                Point c = o;
                Point[] edge = { new Point(c.X - 11, c.Y - 7), new Point(c.X + 11, c.Y - 7), new Point(c.X + 11, c.Y + 7), new Point(c.X - 11, c.Y + 7) };
                sc.P(edge, KEdge, 1, null, true, true);
                // The area's quantity is the sample area at the current decimals, so the decimals
                // row visibly changes it.
                DrawTag(sc, s, TagGeo(s, c, 0, 1, "GR-02", QtyArea(s.Dp)), L.Area);
                return new Lab { X = c.X, Y = c.Y + 8, S = "an area" };
            }
            // Three shrubs of radius 2.25 on a shallow zigzag, with the connector's spline lift
            // matching that radius.
            Point[] pts = { new Point(o.X, o.Y), new Point(o.X + 7, o.Y + 3), new Point(o.X + 14, o.Y - 0.5) };
            double r = 2.25;
            GroupLine(sc, s, pts, 2.25, L);
            foreach (Point p in pts)
            {
                sc.C(p, r, KInk, 1.2, KShrub);
                sc.C(p, 0.35, null, 1, KInk);
            }
            DrawTag(sc, s, TagGeo(s, pts[2], r, 1, "SH-03", "3"), L.Group);
            return new Lab { X = pts[1].X, Y = pts[1].Y + r + 0.5, S = "a group of 3" };
        }
        // The tag's parts named round it, when no row is lit
        static void PartNames(AnatScene sc, Geo g)
        {
            // "arrow" sits 6 mm left of the arrow point with a dashed pointer to it, "leader" at
            // the leader's middle, "landing" at the landing's middle, and "bubble" above the
            // bubble's top.
            Point a = new Point(g.P.X - 6, g.P.Y);
            sc.T(a, "arrow", KTxt, 11, 0, "end", false, false, -6, 4);
            sc.L(a, g.P, KDim, 1, new double[] { 2, 2 });
            sc.Bound(a.X - 5.5, a.Y);
            sc.T(new Point((g.P.X + g.B.X) / 2, (g.P.Y + g.B.Y) / 2), "leader", KTxt, 11, 0, "start", false, false, 7, 10);
            sc.T(new Point((g.B.X + g.L1.X) / 2, g.B.Y), "landing", KTxt, 11, 0, "middle", false, false, -4, -6);
            double top = g.Block ? g.Hh : g.R;
            sc.T(new Point(g.Cc.X, g.Cc.Y - top), "bubble", KTxt, 11, 0, "middle", false, false, 0, -6);
            sc.Bound(g.Cc.X, g.Cc.Y - top - 3);
        }

        // The preview's colours and faces
        static readonly Color KInk   = TagAnatomy.Ink;
        static readonly Color KDim   = TagAnatomy.Dim;
        static readonly Color KLit   = TagAnatomy.Lit;
        static readonly Color KTxt   = TagAnatomy.Txt;
        static readonly Color KLitT  = TagAnatomy.LitT;      // the lit part's text colour
        static readonly Color KBub   = TagAnatomy.Bub;
        static readonly Color KCode  = TagAnatomy.CodeInk;
        static readonly Color KPaper = TagAnatomy.Paper;
        static readonly Color KEdge  = TagAnatomy.AreaEdge;
        /// <summary>
        /// The planted ground's tint uses a low alpha, so the fill stays faint under the ink.
        /// </summary>
        static readonly Color KPlant = Color.FromArgb(0x12, 0x7d, 0x87, 0x92);      // the planted ground's tint
        static readonly Color KShrub = C(0x25, 0x2c, 0x35);
        /// <summary>
        /// Three faces: mono fallback text is measured in MonoBold, mapped attributes in Arial, and
        /// captions in the user interface face.
        /// </summary>
        static readonly Typeface MonoBold = new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        static readonly Typeface ArialFace = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        static readonly Typeface UiFace = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        // One tag's geometry: the arrow point, the leader's bend, the landing's end, and the
        // bubble - a mapped shape scaled so its CODE prints Size tall, else a fitted ring
        private sealed class Geo
        {
            /// <summary>
            /// P is the arrow point, B the leader's bend, L1 the landing's end, Cc the bubble's
            /// centre, and Cp and Qp the CODE and QTY anchors of a mapped shape.
            /// </summary>
            public Point P, B, L1, Cc, Cp, Qp;
            /// <summary>
            /// Th is the CODE cap height in mm, Fs the font size that gives it, K the shape's
            /// scale, R the ring's radius (or the larger half side of a shape), Hw and Hh the
            /// shape's half sides, and Wc the code's drawn width.
            /// </summary>
            public double CodeWf = 1, QtyWf = 1, R, Hw, Hh, Th, Fs, K, Wc;
            public bool Q, Block, HasQp;
            public string Code, Qty;
            public int CodeHA, CodeVA, QtyHA, QtyVA, Side = 1; // -1 for a tag to the left: the size mark rides the other way
        }

        static Geo TagGeo(TagLookState s, Point P, double r, int side, string code, string qty)
        {
            double t = s.SizeNow;          // CODE cap height: the slider
            double ma = Math.Max(t, 8);     // the arrowhead stays visible at any size
            // The leader goes out at 45°, up and to the side's direction, so side −1 mirrors the
            // whole tag to the left.
            Vector d45 = new Vector(side * Math.Sqrt(0.5), -Math.Sqrt(0.5));
            // The bend is r plus the arrowhead allowance from the point, so the leader starts
            // outside a subject of radius r and keeps at least 8 mm before the bend.
            Point B = Add(P, d45, r + ma), L1 = new Point(B.X + side * s.LandMm, B.Y);
            var geo = new Geo { P = P, B = B, L1 = L1, Th = t, Code = code, Qty = qty, Side = side >= 0 ? 1 : -1 };
            var sh = s.Shape;
            if (sh != null && sh.Any)
            {
                // the bubble's own segments scaled so the CODE prints Size tall, centred on its own box
                double k = BubbleScale(sh, t), sx = (sh.MinX + sh.MaxX) / 2, sy = (sh.MinY + sh.MaxY) / 2;
                double hw = (sh.MaxX - sh.MinX) / 2 * k, hh = (sh.MaxY - sh.MinY) / 2 * k;
                // A shape that collapses to a line or a point falls back to the ring.
                if (hw > 1e-3 && hh > 1e-3)
                {
                    geo.Block = true; geo.K = k; geo.Hw = hw; geo.Hh = hh; geo.R = Math.Max(hw, hh);
                    geo.Fs = t / 0.716;                   // Arial cap ratio
                    // The bubble's centre sits half the shape's width beyond the landing, on the
                    // tag's side.
                    geo.Cc = new Point(L1.X + side * hw, L1.Y);
                    // The quantity prints only when Code + Quantity is on and the shape has a QTY
                    // anchor.
                    geo.Q = s.Qty && sh.HasQty;
                    geo.Cp = sh.HasCode ? new Point(geo.Cc.X + (sh.CodeX - sx) * k, geo.Cc.Y - (sh.CodeY - sy) * k) : geo.Cc;
                    geo.CodeHA = sh.HasCode ? sh.CodeHA : 0; geo.CodeVA = sh.HasCode ? sh.CodeVA : 1;
                    geo.CodeWf = sh.HasCode && sh.CodeWf > 0 ? sh.CodeWf : 1;
                    if (geo.Q)
                    {
                        geo.HasQp = true;
                        geo.Qp = new Point(geo.Cc.X + (sh.QtyX - sx) * k, geo.Cc.Y - (sh.QtyY - sy) * k);
                        geo.QtyHA = sh.QtyHA; geo.QtyVA = sh.QtyVA; geo.QtyWf = sh.QtyWf > 0 ? sh.QtyWf : 1;
                    }
                    // A shape with a CODE anchor draws its code in Arial with the shape's width
                    // factor, and one without draws it in the mono at the cap ratio 0.64. Wc is
                    // measured the same way as the text is drawn.
                    geo.Wc = Width(code, sh.HasCode ? ArialFace : MonoBold, sh.HasCode ? geo.Fs : t / 0.64) * geo.CodeWf;
                    return geo;
                }
            }
            // The fallback: a ring, CODE above the QTY
            geo.Fs = t / 0.64;
            // The fallback ring prints the quantity when Code + Quantity is on and the picked
            // bubble has QTY.
            geo.Q = s.Qty && s.BubbleHasQty;
            geo.Wc = Width(code, MonoBold, geo.Fs);
            double wq = geo.Q ? Width(qty, MonoBold, geo.Fs) : 0;
            geo.R = BubR(geo.Wc, wq, t, geo.Q);
            // The ring's centre sits one radius beyond the landing, so the ring touches the
            // landing's end.
            geo.Cc = new Point(L1.X + side * geo.R, L1.Y);
            return geo;
        }
        // An attribute in Arial at its anchor, with its alignment and width factor
        static void Attr(AnatScene sc, string text, Point at, double th, int ha, int va, double wf, Color ink)
        {
            // A vertical alignment of 2 puts the baseline one cap height below the anchor, 1 puts
            // it half a cap below (centring the cap), and anything else puts it on the anchor.
            // Horizontal alignment below 0 starts at the anchor, above 0 ends there, and 0 centres
            // on it.
            double y = va == 2 ? at.Y + th : va == 1 ? at.Y + th / 2 : at.Y;
            // The font size is the cap height over Arial's cap ratio, so a 2.5 mm cap asks for
            // about 3.49.
            var t = sc.T(new Point(at.X, y), text, ink, 11, th / 0.716, ha < 0 ? "start" : ha > 0 ? "end" : "middle", false);
            t.Face = "arial";
            t.Wf = wf;
        }

        // The size mark beside the text: two dashed lines at its baseline and cap, a bar
        // between them with ticks, and the size in mm
        static void SizeMark(AnatScene sc, double xText, double xEdge, double baseline, double th, int side, double cx, double landX)
        {
            int s = side >= 0 ? 1 : -1;
            // The bar stands 1.6 mm beyond the bubble's edge on the tag's side, reaching from the
            // baseline up one cap height.
            double xr = xEdge + s * 1.6, yTop = baseline - th;
            double h = 0.45;
            double[] dash = { 2, 2 };
            // Dashed extension lines run from just past the text's end to just past the bar, at
            // the baseline and at the cap.
            sc.L(new Point(xText + s * 0.4, baseline), new Point(xr + s * 0.8, baseline), KLit, 1, dash);
            sc.L(new Point(xText + s * 0.4, yTop), new Point(xr + s * 0.8, yTop), KLit, 1, dash);
            sc.L(new Point(xr, baseline), new Point(xr, yTop), KLit, 1.4);
            // Short diagonal ticks, 0.45 each way, mark where the bar meets the baseline and the
            // cap.
            sc.L(new Point(xr - h, baseline + h), new Point(xr + h, baseline - h), KLit, 1.4);
            sc.L(new Point(xr - h, yTop + h), new Point(xr + h, yTop - h), KLit, 1.4);
            sc.T(new Point(xr, baseline - th / 2), Trim0(th) + " mm", KLit, 11, 0, s > 0 ? "start" : "end", true, false, s * 6, 4);
            // Room is kept for the size label beside the bar.
            sc.Bound(xr + s * 7.5, baseline);
            // Each mark is also recorded for the frame: the bubble centre, the half width to the
            // edge, the landing's x, the bar's x and the side.
            sc.Marks.Add(new[] { cx, Math.Abs(xEdge - cx), landX, xr, (double)s });
        }

        // One tag: the leader, the landing, the arrowhead and the bubble with its text;
        // every lit part in the lit colour
        static void DrawTag(AnatScene sc, TagLookState s, Geo g, string[] lit)
        {
            Func<string, bool> isLit = q => Array.Exists(lit, l => l == q);
            sc.L(g.P, g.B, KInk, 1.3, null, 1, true);
            sc.L(g.B, g.L1, KInk, 1.3, null, 1, true);
            // The head points along the leader from the bend to the point, and thickens with the
            // lit colour for the Arrowhead row.
            ArrowHead(sc, s.Arrow, g.P, Unit(g.P - g.B), s.ArrowMm, isLit("arrow") ? KLit : KInk, isLit("arrow") ? 2.2 : 1.3);
            Color edge = isLit("bubble") ? KLit : KBub;
            double we = isLit("bubble") ? 2.2 : 1.4;
            Color color = isLit("code") ? KLit : KCode;
            Color qtyc = isLit("qty") ? KLit : KCode;
            if (g.Block)
            {
                // the bubble's own segments, y flipped, the code and qty at their anchors
                var go = s.Shape;
                double sx = (go.MinX + go.MaxX) / 2, sy = (go.MinY + go.MaxY) / 2;
                // The bubble's full extent is added to the bounds, because the segments alone come
                // from the shape and the measuring pass needs the whole box.
                sc.Bound(g.Cc.X - g.Hw, g.Cc.Y - g.Hh); sc.Bound(g.Cc.X + g.Hw, g.Cc.Y + g.Hh);
                foreach (double[] sg in go.Segs)
                    sc.L(new Point(g.Cc.X + (sg[0] - sx) * g.K, g.Cc.Y - (sg[1] - sy) * g.K),
                         new Point(g.Cc.X + (sg[2] - sx) * g.K, g.Cc.Y - (sg[3] - sy) * g.K), edge, we, null, 1, true);
                // a bubble without a CODE anchor prints the code centred in the mono
                if (go.HasCode) Attr(sc, g.Code, g.Cp, g.Th, g.CodeHA, g.CodeVA, g.CodeWf, color);
                else sc.T(new Point(g.Cc.X, g.Cc.Y + g.Th / 2), g.Code, color, 11, g.Th / 0.640, "middle", true
                    ).Face = "mono";
                if (g.HasQp) Attr(sc, g.Qty, g.Qp, g.Th, g.QtyHA, g.QtyVA, g.QtyWf, qtyc);
                if (isLit("dim"))
                {
                    // The code's left edge follows its alignment: left-aligned starts at the
                    // anchor, right-aligned ends there, and centred straddles it.
                    double codeL = !go.HasCode ? g.Cc.X - g.Wc / 2
                        : g.CodeHA < 0 ? g.Cp.X : g.CodeHA > 0 ? g.Cp.X - g.Wc : g.Cp.X - g.Wc / 2;
                    // The mark starts at the code's end on the tag's side and stands past the
                    // bubble's edge on that side. Its baseline is found by the same rule Attr
                    // uses, or half a cap below the centre when the code is centred without an
                    // anchor.
                    SizeMark(sc, !go.HasCode ? g.Cc.X + g.Side * g.Wc / 2 : g.Side > 0 ? codeL + g.Wc : codeL, g.Cc.X + g.Side * g.Hw, !go.HasCode ? g.Cc.Y + g.Th / 2 : g.CodeVA == 2 ? g.Cp.Y + g.Th : g.CodeVA == 1 ? g.Cp.Y + g.Th / 2 : g.Cp.Y, g.Th, g.Side, g.Cc.X, g.L1.X);
                }
                return;
            }
            // The fallback ring is centred on Cc with radius R and a paper fill under it.
            sc.C(g.Cc, g.R, edge, we, KPaper);
            if (g.Q)
            {
                // With a quantity, a divider crosses the ring at its centre. It lights on its own
                // for Content, and follows the bubble otherwise.
                sc.L(new Point(g.Cc.X - g.R, g.Cc.Y), new Point(g.Cc.X + g.R, g.Cc.Y), isLit("split") ? KLit : edge, isLit("split") ? 2.2 : we);
                // The code is centred half a radius above the divider and the quantity half a
                // radius below, each baseline half a cap under its centre.
                sc.T(new Point(g.Cc.X, g.Cc.Y - g.R / 2 + g.Th / 2), g.Code, color, 11, g.Fs, "middle", true).Face = "mono";
                sc.T(new Point(g.Cc.X, g.Cc.Y + g.R / 2 + g.Th / 2), g.Qty, qtyc, 11, g.Fs, "middle", true).Face = "mono";
            }
            else
                sc.T(new Point(g.Cc.X, g.Cc.Y + g.Th / 2), g.Code, color, 11, g.Fs, "middle", true).Face = "mono";
            if (isLit("dim"))
            {
                // The size mark measures the code, so its baseline is the upper line's when a
                // quantity shows, and the centred line's otherwise.
                double top = g.Q ? g.Cc.Y - g.R / 2 + g.Th / 2 : g.Cc.Y + g.Th / 2;
                SizeMark(sc, g.Cc.X + g.Side * g.Wc / 2, g.Cc.X + g.Side * g.R, top, g.Th, g.Side, g.Cc.X, g.L1.X);
            }
        }

        // A tag's arrowhead at tip, pointing along direction d (a unit vector), A long
        static void ArrowHead(AnatScene sc, string kind, Point tip, Vector d, double A, Color col, double w)
        {
            // "_NONE" draws nothing. The empty block name, Closed Filled, matches no test until
            // the filled shape at the end.
            if (kind == "_NONE") return;
            Vector n = new Vector(-d.Y, d.X);
            if (kind == "_DOT" || kind == "_DOTSMALL")
            {
                // The dot kinds pass the tip with half of A, or a quarter of A for Dot Small, with
                // col given as the last colour.
                sc.C(tip, kind == "_DOTSMALL" ? A * 0.25 : A * 0.5, null, 1, col);
                return;
            }
            if (kind == "_ORIGIN" || kind == "_ORIGIN2")
            {
                // The origin kinds pass the tip with half of A, and Origin Indicator 2 adds a
                // second at a quarter of A.
                sc.C(tip, A * 0.5, col, w);
                if (kind == "_ORIGIN2") sc.C(tip, A * 0.25, col, w);
                return;
            }
            if (kind == "_ARCHTICK" || kind == "_OBLIQUE")
            {
                double hh = A * 0.5;
                // The tick direction is halfway between the leader and its normal, scaled by 1/√2
                // to stay a unit vector. The tick is A long, centred on the tip, and the
                // architectural tick is 0.7 heavier.
                Vector o = new Vector((d.X + n.X) * 0.7071, (d.Y + n.Y) * 0.7071);
                sc.L(Add(tip, o, -hh), Add(tip, o, hh), col, kind == "_ARCHTICK" ? w + 0.7 : w);
                return;
            }
            if (kind == "_BOXFILLED")
            {
                // A square centred on the tip, 0.8·A on a side.
                double hb = A * 0.4;
                sc.P(new[] { new Point(tip.X - hb, tip.Y - hb), new Point(tip.X + hb, tip.Y - hb), new Point(tip.X + hb, tip.Y + hb), new Point(tip.X - hb, tip.Y + hb) }, null, 1, col, true);
                return;
            }
            // The head's base is A back from the tip along the leader.
            Point b = Add(tip, d, -A);
            if (kind == "_OPEN" || kind == "_OPEN30" || kind == "_OPEN90")
            {
                Point baseP = kind == "_OPEN90" ? Add(tip, d, -A * 0.7) : b;
                // The half widths at A = 3 are 0.8 for Open and about 1.3 for Open 30. Open 90
                // uses 2.1 with its base 2.1 back, so each arm is at 45° and they meet at a right
                // angle.
                double wid = kind == "_OPEN30" ? A * 0.27 * 1.6 : kind == "_OPEN90" ? A * 0.7 : (A / 6) * 1.6;
                sc.P(new[] { Add(baseP, n, wid), tip, Add(baseP, n, -wid) }, col, w);
                return;
            }
            // The closed kinds use a half width of 1.4·A/6, or 0.7 at A = 3, and run tip, base,
            // base. The filled kind passes col a second time where Closed Blank and Closed pass
            // null. Closed alone also gets a stroke across its base.
            double half = (A / 6) * 1.4;
            bool closed = kind == "_CLOSEDBLANK" || kind == "_CLOSED";
            sc.P(new[] { tip, Add(b, n, half), Add(b, n, -half) }, col, w - 0.1, closed ? (Color?)null : col, true);
            if (kind == "_CLOSED")
                sc.L(Add(b, n, half), Add(b, n, -half), col, w - 0.1);
        }
    }
}
