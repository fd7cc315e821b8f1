using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// Where a crossing is laid — a frame anchored where the path's own
    /// centreline crosses the aisle. Lengths in <b>millimetres</b>.
    /// </summary>
    public sealed class CrossingSite
    {
        /// <summary>
        /// Where the path's centreline crosses the aisle. The frame below
        /// anchors here: along is along the aisle, across is across it.
        /// </summary>
        public LayPt A;

        /// <summary>The path's own direction where it crosses the aisle.</summary>
        public LayPt PathDir;

        /// <summary>The aisle's direction at that point.</summary>
        public LayPt Dir = new LayPt(1, 0);

        /// <summary>Which way off the aisle: -1 / +1, the sign of the across test.</summary>
        public int Side = 1;

        /// <summary>The aisle's width between its kerbs where the crossing is.</summary>
        public double AisleMm = 6000;

        public CrossingSite Copy()
        {
            return (CrossingSite)MemberwiseClone();
        }

        /// <summary>Along is along the aisle.</summary>
        public LayPt U
        {
            get
            {
                var l = Dir.Length;
                return l > 1e-12 ? new LayPt(Dir.X / l, Dir.Y / l) : new LayPt(1, 0);
            }
        }

        /// <summary>Across is the way the crossing runs — across the aisle.</summary>
        public LayPt V
        {
            get
            {
                var u = U;
                // Side flips across so V points to the chosen side of the aisle; U and V stay a
                // right-handed pair only when Side is positive.
                return new LayPt(-u.Y * (Side < 0 ? -1 : 1), u.X * (Side < 0 ? -1 : 1));
            }
        }

        /// <summary>A local point (along, across) mapped to a world point.</summary>
        public LayPt ToWorld(double u, double v)
        {
            var uu = U; var vv = V;
            // Local X is along the aisle, local Y across it, from A.
            return new LayPt(A.X + uu.X * u + vv.X * v, A.Y + uu.Y * u + vv.Y * v);
        }

        /// <summary>A local point mapped to a world point.</summary>
        public LayPt ToWorld(LayPt l)
        {
            return ToWorld(l.X, l.Y);
        }

        /// <summary>A world point mapped to this frame's local (along, across).</summary>
        public LayPt ToLocal(LayPt w)
        {
            var d = w - A;
            return new LayPt(d.Dot(U), d.Dot(V));
        }

        /// <summary>
        /// The path's walk across the aisle, in this frame — the unit vector
        /// of <see cref="PathDir"/>, folded so its across part is never
        /// negative, and normalised. Square where no walk is known.
        /// </summary>
        public LayPt PathLocal
        {
            get
            {
                var l = PathDir.Length;
                // No known walk direction reads as square: straight across.
                if (l < 1e-9) return new LayPt(0, 1);
                var k = new LayPt(PathDir.Dot(U) / l, PathDir.Dot(V) / l);
                // The sign is folded so a path drawn either way gives the same walk, with across
                // never negative.
                if (k.Y < 0) k *= -1;
                var kl = k.Length;
                return kl < 1e-9 ? new LayPt(0, 1) : new LayPt(k.X / kl, k.Y / kl);
            }
        }

        /// <summary>The path's skew off facing traffic, in degrees: 0 square.</summary>
        public double SkewDeg
        {
            get
            {
                var w = PathLocal;
                // The along part is taken as its absolute value, so leaning either way gives the
                // same skew, 0 to 90 degrees.
                return Math.Atan2(Math.Abs(w.X), w.Y) * 180.0 / Math.PI;
            }
        }
    }

    /// <summary>
    /// One laid piece of the crossing: its LOCAL outline (along, across,
    /// millimetres) with the matching world loop.
    /// </summary>
    public sealed class CrossingPiece
    {
        /// <summary><c>band</c> / <c>bar</c> / <c>dash</c> / <c>table</c> / <c>ramp</c> / <c>surface</c> / <c>tactile</c>.</summary>
        public string Role = "";

        public List<LayPt> Local = new List<LayPt>();
        public List<LayPt> Pts = new List<LayPt>();
    }

    /// <summary>What laying a crossing decided — the numbers and the loops.</summary>
    public sealed class CrossingResult
    {
        public CrossingSite Site;
        public CrossingCells Cells;
        public int Bars;
        public int Dashes;
        public double PaintMm;   // zebra: the bars' length together, lines: both lines together
        public double PaintM2;
        public double TableM2;   // the table surface, incl. its ramps
        public double SurfaceM2; // the paved part
        public double TactileM2;
        public double RunMm;     // the path's length across the aisle
        public double OpeningMm; // the band's width along the aisle
        public List<CrossingPiece> Pieces = new List<CrossingPiece>();

        /// <summary>fits / few / skew / none — see <see cref="CrossingEngine.Line"/> for the refusals.</summary>
        public string Verdict = "none";

        /// <summary>The crossing fits as laid.</summary>
        public bool Fits
        {
            get { return Verdict == "fits"; }
        }
    }

    /// <summary>
    /// Where a pedestrian crossing's parts run — a pure engine, no picks, no
    /// CAD: the path's own centreline crosses the aisle, and every piece is
    /// laid along a band that leans with the path's skew.
    /// <list type="bullet">
    /// <item><b>Zebra</b> — bars across the aisle, inside the band.</item>
    /// <item><b>Painted Lines</b> — two lines along the path's sides, in dashes.</item>
    /// <item><b>Raised Table</b> — the table across the aisle with a ramp each
    /// side, tactile at both ends.</item>
    /// <item><b>Flush</b> — the paved band, tactile at both ends.</item>
    /// </list>
    /// </summary>
    public static class CrossingEngine
    {
        /// <summary>How far off square the path may lie to the aisle.</summary>
        public const double MaxSkewDeg = 45;

        public static CrossingResult Lay(CrossingSite site, CrossingCells c)
        {
            // Missing site or cells fall back to defaults, so the result always holds both.
            var r = new CrossingResult { Site = site ?? new CrossingSite(), Cells = c ?? new CrossingCells() };
            site = r.Site; c = r.Cells;
            var L = site.AisleMm;
            var W = c.WidthMm;
            // The negated tests also catch NaN widths.
            if (!(L > 0) || !(W > 0))
            {
                r.Verdict = "none"; return r;
            }
            // Checked before dividing by cosA: at most 45 degrees keeps cosA at about 0.707 or
            // more.
            if (site.SkewDeg > MaxSkewDeg + 1e-6)
            {
                r.Verdict = "skew"; return r;
            }
            var w = site.PathLocal;               // the walk across the aisle: across over along ≥ 0
            var cosA = w.Y;                       // cos of the skew off square: 1 square
            // E.g. a 30 degree skew gives w = (0.5, 0.866) and m of about 0.577 along per unit
            // across.
            var m = w.X / cosA;                   // the along shift per across = how far a line leans
            // The walked width measured along the aisle widens as the path skews: 2400 at 30
            // degrees opens about 2771.
            var half = W / (2 * cosA);            // the band's half-width along the aisle
            r.RunMm = L / cosA;                   // the run of path the band lies under

            // How far the band has leant at a given across.
            Func<double, double> lean = v => m * v;
            r.OpeningMm = 2 * half;
            // The band is always laid, even for an end crossing.
            Add(r, "band", Quad(lean(0) - half, lean(0) + half, 0, L, m));

            // A crossing with an end lays only the band, whatever its type.
            if (CrossingCells.EndOf(c.End).Length > 0)
            {
                r.Verdict = "fits";
                return r;
            }

            switch (c.Type)
            {
                case CrossingType.Zebra:
                {
                    var bar = Math.Max(1.0, c.BarMm);
                    var gap = Math.Max(0.0, c.BarGapMm);
                    // Bars fit across the aisle counting one gap fewer than bars: a 6000 aisle
                    // with 500 bars and 500 gaps takes floor(6500/1000) = 6 bars; the epsilon
                    // keeps an exact fit from rounding down.
                    var n = (int)Math.Floor((L + gap) / (bar + gap) + 1e-9);
                    var span = n * bar + Math.Max(0, n - 1) * gap;
                    // The bars are centred, leaving equal margins at both kerbs.
                    var start = (L - span) / 2;
                    for (var i = 0; i < n; i++)
                    {
                        var a = start + i * (bar + gap);
                        Add(r, "bar", Quad(lean(a) - half, lean(a) + half, a, a + bar, m));
                    }
                    r.Bars = n;
                    // Each bar is as long as the band's opening along the aisle.
                    r.PaintMm = n * 2 * half;
                    r.PaintM2 = n * bar * 2 * half / 1e6;
                    break;
                }
                case CrossingType.PaintedLines:
                {
                    var line = Math.Max(1.0, c.LineMm);
                    var dash = c.DashMm;
                    var gap = Math.Max(0.0, c.DashGapMm);
                    var run = r.RunMm;
                    int n;
                    double dLen;
                    // A dash that is unset or no shorter than the run becomes one solid line the
                    // whole run long.
                    if (!(dash > 0) || dash >= run)
                    {
                        n = 1; dLen = run; gap = 0;
                    }
                    else
                    {
                        n = (int)Math.Floor((run + gap) / (dash + gap) + 1e-9);
                        dLen = dash;
                    }
                    var span = n * dLen + Math.Max(0, n - 1) * gap;
                    var start = (run - span) / 2;
                    var vhat = new LayPt(w.Y, -w.X);  // across the path
                    foreach (var side in new[] { -1.0, 1.0 })
                    {
                        // Each line sits inside the walked width, its outer edge on the band's
                        // edge.
                        var t0 = side * (W / 2 - line / 2);
                        for (var i = 0; i < n; i++)
                        {
                            var a = start + i * (dLen + gap);
                            var b = a + dLen;
                            // Dashes run along the path itself, not across the aisle, so they
                            // follow the skew directly.
                            var p0 = w * a + vhat * t0;    // along the run
                            var p1 = w * b + vhat * t0;
                            var h = vhat * (line / 2);
                            Add(r, "dash", new List<LayPt> { p0 - h, p1 - h, p1 + h, p0 + h });
                        }
                    }
                    r.Dashes = 2 * n;
                    r.PaintMm = 2 * n * dLen;          // the two lines together, linear length laid
                    r.PaintM2 = r.PaintMm * line / 1e6;
                    break;
                }
                case CrossingType.RaisedTable:
                {
                    var ramp = Math.Max(0.0, c.RampMm);
                    Add(r, "table", Quad(lean(0) - half, lean(0) + half, 0, L, m));
                    if (ramp > 0)
                    {
                        // Ramps lie along the aisle either side of the table, leaning with it.
                        Add(r, "ramp", Quad(lean(0) - half - ramp, lean(0) - half, 0, L, m));
                        Add(r, "ramp", Quad(lean(0) + half, lean(0) + half + ramp, 0, L, m));
                    }
                    Add(r, "surface", Quad(lean(0) - half - ramp, lean(0) + half + ramp, 0, L, m));
                    // The table area includes both ramps: (opening + 2 × ramp) × aisle, e.g. (2400
                    // + 3000) × 6000 gives 32.4 m².
                    r.TableM2 = (2 * half + 2 * ramp) * L / 1e6;
                    r.SurfaceM2 = r.TableM2;
                    Tactile(r, c, half, L, m);
                    break;
                }
                case CrossingType.FlushPaved:
                {
                    Add(r, "surface", Quad(lean(0) - half, lean(0) + half, 0, L, m));
                    r.SurfaceM2 = 2 * half * L / 1e6;
                    Tactile(r, c, half, L, m);
                    break;
                }
            }
            // A zebra of fewer than 2 bars is reported as too narrow; other types always fit once
            // laid.
            r.Verdict = (c.Type == CrossingType.Zebra && r.Bars < 2) ? "few" : "fits";
            return r;
        }

        private static void Tactile(CrossingResult r, CrossingCells c, double hw, double aw, double m)
        {
            if (!c.Tactile || !(c.TactileMm > 0)) return;
            var d = c.TactileMm;
            // Tactile strips lie outside the aisle: one from -d to 0 across, the other past the
            // far kerb from the aisle's width to the aisle's width plus d, each shifted by the
            // lean.
            Add(r, "tactile", Quad(m * -d - hw, m * -d + hw, -d, 0, m));
            Add(r, "tactile", Quad(m * aw - hw, m * aw + hw, aw, aw + d, m));
            // Two strips, each the band's opening by the depth: 2400 by 600 gives 2.88 m²
            // together.
            r.TactileM2 = 2 * (2 * hw) * d / 1e6;
        }

        /// <summary>
        /// A quadrilateral spanning <paramref name="u0"/>–<paramref name="u1"/> at
        /// <paramref name="v0"/>, shifted <paramref name="t"/> per unit of across
        /// at <paramref name="v1"/>.
        /// </summary>
        private static List<LayPt> Quad(double u0, double u1, double v0, double v1, double t)
        {
            // The far side shifts by t × dv, so a band stays parallel to the path's lean.
            var dv = v1 - v0;
            return new List<LayPt>
            {
                new LayPt(u0, v0), new LayPt(u1, v0), new LayPt(u1 + t * dv, v1), new LayPt(u0 + t * dv, v1),
            };
        }

        private static void Add(CrossingResult r, string role, List<LayPt> local)
        {
            var p = new CrossingPiece { Role = role, Local = local };
            // The world loop is mapped from the local one, in the same order.
            foreach (var l in local) p.Pts.Add(r.Site.ToWorld(l));
            r.Pieces.Add(p);
        }

        /// <summary>The answer's line — what the verdict is and what was laid.</summary>
        public static string Line(CrossingResult r, Func<double, string> len)
        {
            Func<double, string> m2 = v => v.ToString("0.0#", CultureInfo.InvariantCulture) + " m²";
            if (r == null) return "";
            var c = r.Cells; var site = r.Site;
            if (r.Verdict == "none") return "Nothing to lay. The aisle or the crossing has no width.";
            if (r.Verdict == "skew")
                return "Too skewed. The path crosses the aisle " + Math.Round(site.SkewDeg) + "° off square; a crossing is laid at most " + MaxSkewDeg + "° off square.";
            // End crossings report no quantities; only their band is laid.
            if (c.End == CrossingCells.EndKerbCut)
                return "Fits. Kerb Cut: the path comes down by a kerb cut at the island's end, two ramps beside it, and crosses the " + len(site.AisleMm) + " aisle, " + len(c.WidthMm) + " wide.";
            if (c.End == CrossingCells.EndCutThrough)
                return "Fits. Cut Through: the island cut at aisle level where the path leaves it, the kerb returned along the cut; the " + len(site.AisleMm) + " aisle crossed " + len(c.WidthMm) + " wide.";
            var head = (r.Verdict == "few" ? "Too narrow. " : "Fits. ") + CrossingTypes.Word(c.Type)
                + " " + len(c.WidthMm) + " across a " + len(site.AisleMm) + " aisle";
            // Skews under half a degree read as square.
            if (site.SkewDeg > 0.5) head += " (" + Math.Round(site.SkewDeg) + "° off square)";
            switch (c.Type)
            {
                case CrossingType.Zebra:
                    return head + ": " + r.Bars + " bars × " + len(c.BarMm) + " · paint " + len(r.PaintMm) + " (" + m2(r.PaintM2) + ", " + c.Paint.ToLowerInvariant() + ")"
                        + (r.Verdict == "few" ? " — the aisle takes fewer than 2 bars" : "");
                case CrossingType.PaintedLines:
                    return head + ": 2 lines × " + len(r.RunMm) + " · " + r.Dashes + " dashes · paint " + len(r.PaintMm) + " (" + m2(r.PaintM2) + ", " + c.Paint.ToLowerInvariant() + ")";
                case CrossingType.RaisedTable:
                    return head + ": table " + m2(r.TableM2) + " (ramps " + len(c.RampMm) + " each side, " + len(c.HeightMm) + " high)"
                        + (r.TactileM2 > 0 ? " · tactile " + m2(r.TactileM2) : " · no tactile");
                default:
                    return head + ": paved " + m2(r.SurfaceM2) + (r.TactileM2 > 0 ? " · tactile " + m2(r.TactileM2) : " · no tactile");
            }
        }
    }
}
