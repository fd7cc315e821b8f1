using LandscapeSuite.Core.Lay;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Access
{
    /// <summary>
    /// Local is in the cut's plan frame; Pts holds the same vertices taken to the world by the
    /// site, and Bulges is what the site gives for that local loop, one per vertex.
    /// </summary>
    public sealed class KerbCutPiece
    {
        public string Role = "";                 // lowered | end | ramp | wall | flare | side | tactile
        public List<LayPt> Pts = new List<LayPt>();   // world boundary, closed loop
        public List<LayPt> Local = new List<LayPt>();
        public List<double> Bulges = new List<double>();
    }

    public sealed class KerbCutResult
    {
        public KerbCutKind Kind;
        public KerbCutCells Cells;
        public KerbCutSite Site;

        public double RunMm;              // along the footway
        public double FlareMm;            // one side, out into the street
        public double OpeningMm;          // the cut in the kerb
        public double BehindMm;           // paving left after the ramp
        public double TactileMm;

        public double PavingM2;
        public double TactileM2;

        public bool Fits;
        public bool OfferLowered;

        // The kerb, by what happens to it at each edge of the opening.
        public double FlaredKerbMm;
        public double TransitionKerbMm;

        public List<KerbCutPiece> Pieces = new List<KerbCutPiece>();

        // The paving as loops for a fill, each with its bulges: the surface
        // (ramp, flares and footway) and the tactile band apart from it.
        public List<List<LayPt>> Surface = new List<List<LayPt>>();
        public List<List<LayPt>> Tactile = new List<List<LayPt>>();
        public List<List<double>> SurfaceBulges = new List<List<double>>();
        public List<List<double>> TactileBulges = new List<List<double>>();

        public string Verdict = "fits";
        public List<string> Notes = new List<string>();
        public List<KerbCutKerb> Kerbs = new List<KerbCutKerb>();
        public List<KerbCutMark> Marks = new List<KerbCutMark>();
    }

    /// <summary>
    /// The cutting of the kerb for a ramp.
    ///
    /// A pedestrian crossing has to arrive somewhere, so where the ramp meets the
    /// street the kerb stops being a kerb. Four things can be done with what is
    /// left of it:
    ///
    ///   Parallel   nobody crosses: kerbed on both sides, the opening kept.
    ///   TwoFlares  people walk along the footway across it: flared both ways,
    ///              so the kerb tapers away too.
    ///   ThreeSides the slope comes from three directions, nothing walks across
    ///              it: no kerb edge left on any side.
    ///   Lowered    not at all: the footway comes down to the road.
    ///
    /// All four are the same ramp. They differ only in what becomes of the kerb,
    /// so a site either fits one of them or has to lower itself.
    /// </summary>
    public static class KerbCutEngine
    {
        // A wall each side of the ramp in a Parallel cut.
        public const double WallMm = 150;

        /// <summary>
        /// Lays out one cut in the plan frame, then takes every piece to the world. Negative sizes
        /// count as zero and slopes below 1 are raised to 1, so a bad cell never gives a negative
        /// run.
        /// </summary>
        public static KerbCutResult Lay(KerbCutSite site, KerbCutCells cells)
        {
            site = site ?? new KerbCutSite();
            cells = cells ?? new KerbCutCells();

            KerbCutResult r = new KerbCutResult
            {
                Kind = cells.Kind,
                Cells = cells.Copy(),
                Site = site.Copy()
            };

            double kerb = Math.Max(0, site.KerbMm);
            double foot = Math.Max(0, site.FootwayMm);
            double ramp = Math.Max(0, cells.RampW);
            // Slopes are the n of 1:n, so a run is the height times n. For example, a 125 mm kerb
            // at 12 needs a 1500 mm run.
            double rslope = Math.Max(1, cells.RampSlope);
            double fslope = Math.Max(1, cells.FlareSlope);
            double lslope = Math.Max(1, cells.LoweredSlope);

            // In the plan frame x runs along the kerb, centred on the ramp, and y runs from the
            // kerb line (y = 0) back into the footway.
            double half = ramp / 2;                 // local x runs -half .. half

            // Returns before any piece, area, kerb or mark is made. The verdict is "none", and Of
            // and Marks give empty lists for it.
            if (kerb <= 0 || foot <= 0 || ramp <= 0)
            {
                r.Verdict = "none";
                r.Fits = false;
                r.Notes.Add(kerb <= 0 ? "no kerb height" : foot <= 0 ? "no footway depth" : "no ramp width");
                return r;
            }

            if (cells.Kind == KerbCutKind.Lowered)
            {
                // The footway comes down to the road: run = footway depth, a flare
                // each side of the opening, and no kerb edge left anywhere.
                double flare = kerb * lslope;
                r.RunMm = foot;
                r.FlareMm = flare;
                r.BehindMm = 0;
                r.OpeningMm = ramp + 2 * flare;
                r.TactileMm = Math.Min(Math.Max(0, cells.TactileD), foot);

                Add(r, "lowered", Rect(-half, 0, half, foot));
                Add(r, "end", Rect(-half - flare, 0, -half, foot));
                Add(r, "end", Rect(half, 0, half + flare, foot));
                // The tactile band rides the lowered footway from its edge, cut to
                // the depth of that footway.
                if (r.TactileMm > 0)
                {
                    Add(r, "tactile", Rect(-half, 0, half, r.TactileMm));
                    Loop(r.Tactile, r.TactileBulges, site,
                        Rect(-half, 0, half, r.TactileMm));
                }
                // The footway behind the tactile band, then the flares: all of it
                // is the one surface of this footway.
                Loop(r.Surface, r.SurfaceBulges, site,
                    Rect(-half, r.TactileMm, half, foot));
                Loop(r.Surface, r.SurfaceBulges, site, Rect(-half - flare, 0, -half, foot));
                Loop(r.Surface, r.SurfaceBulges, site, Rect(half, 0, half + flare, foot));

                if (cells.TactileD > foot + 0.5)
                    r.Notes.Add("the tactile band is cut to the footway's depth");
                // Here the run is the footway depth by definition, so only the width can fail.
                // This kind never gives "deep" or "behind".
                r.Fits = ramp >= cells.WMin - 0.5;
                r.Verdict = r.Fits ? "fits" : "narrow";
            }
            else
            {
                // The ramp runs straight down into the road; its run is the kerb
                // height at the ramp's slope. The kinds differ at the sides:
                //
                //   Parallel    a wall each side of the ramp.
                //   TwoFlares   a flare each side, at the flare slope.
                //   ThreeSides  a side slope each side, at the ramp's own slope.
                double run = kerb * rslope;
                r.RunMm = run;
                // This goes negative when the run is longer than the footway is deep. That is the
                // "deep" case below.
                r.BehindMm = foot - run;
                r.TactileMm = Math.Min(Math.Max(0, cells.TactileD), run);

                Add(r, "ramp", Rect(-half, 0, half, run));

                if (cells.Kind == KerbCutKind.Parallel)
                {
                    r.FlareMm = 0;
                    r.OpeningMm = ramp;
                    Add(r, "wall", Rect(-half - WallMm, 0, -half, run));
                    Add(r, "wall", Rect(half, 0, half + WallMm, run));
                }
                else
                {
                    // ThreeSides takes its sides at the ramp's own slope, so each side spreads as
                    // far as the ramp runs.
                    double flare = cells.Kind == KerbCutKind.ThreeSides
                        ? kerb * rslope
                        : kerb * fslope;
                    string frole = cells.Kind == KerbCutKind.ThreeSides ? "side" : "flare";
                    r.FlareMm = flare;
                    r.OpeningMm = ramp + 2 * flare;

                    // Each side is a triangle: from the kerb line beside the ramp edge, back up to
                    // the ramp edge at the end of its run.
                    var fL = new List<LayPt> {
                        new LayPt(-half - flare, 0), new LayPt(-half, 0), new LayPt(-half, run)
                    };
                    var fR = new List<LayPt> {
                        new LayPt(half, 0), new LayPt(half + flare, 0), new LayPt(half, run)
                    };
                    Add(r, frole, fL);
                    Add(r, frole, fR);
                    Loop(r.Surface, r.SurfaceBulges, site, fL);
                    Loop(r.Surface, r.SurfaceBulges, site, fR);
                }

                // The tactile band rides the ramp from the kerb line, cut to its run.
                if (r.TactileMm > 0)
                {
                    Add(r, "tactile", Rect(-half, 0, half, r.TactileMm));
                    Loop(r.Tactile, r.TactileBulges, site, Rect(-half, 0, half, r.TactileMm));
                }

                // This goes to the front, so the ramp's own paving comes before the flares. It is
                // skipped when the tactile band takes the whole run, within 0.5 mm.
                if (run - r.TactileMm > 0.5)
                    Loop(r.Surface, r.SurfaceBulges, site,
                        Rect(-half, r.TactileMm, half, run), first: true);

                if (cells.TactileD > run + 0.5)
                    r.Notes.Add("the tactile band is cut to the ramp's run");

                // Width is tested first, so a narrow site is never offered Lowered even when it is
                // also too deep.
                if (ramp < cells.WMin - 0.5)
                {
                    r.Verdict = "narrow";
                    r.Fits = false;
                }
                else if (r.BehindMm < -0.5)
                {
                    r.Verdict = "deep";
                    r.Fits = false;
                    r.OfferLowered = true;
                }
                else if (r.BehindMm < cells.Behind - 0.5)
                {
                    r.Verdict = "behind";
                    r.Fits = true;
                    r.OfferLowered = true;
                }
                else
                {
                    r.Verdict = "fits";
                    r.Fits = true;
                }
            }

            // Loops are in mm², so dividing by 1e6 gives m². Loop keeps the loop and bulge lists
            // index for index, so [i] pairs hold.
            for (int i = 0; i < r.Surface.Count; i++)
                r.PavingM2 += Area(r.Surface[i], r.SurfaceBulges[i]) / 1e6;
            for (int i = 0; i < r.Tactile.Count; i++)
                r.TactileM2 += Area(r.Tactile[i], r.TactileBulges[i]) / 1e6;

            // This runs after the whole result is filled, because Of and Marks read Kind, Verdict,
            // FlareMm and RunMm from it.
            r.Kerbs = KerbCutKerbs.Of(r);
            foreach (var k in r.Kerbs)
            {
                // Any role other than "flared" is counted as transition.
                if (k.Role == "flared") r.FlaredKerbMm += k.LengthMm;
                else r.TransitionKerbMm += k.LengthMm;
            }

            r.Marks = KerbCutKerbs.Marks(r);
            return r;
        }

        /// <summary>
        /// The kind the site asks for:
        ///
        ///   fits    the kind stands.
        ///   deep    the ramp's run is longer than the footway is deep: the
        ///           footway is lowered instead.
        ///   behind  the ramp fits but leaves too little footway behind it: the
        ///           footway is lowered instead.
        ///   narrow  the ramp is not wide enough; lowering the footway does not
        ///           change that, so the kind stands.
        /// </summary>
        public static KerbCutKind Choose(KerbCutSite site, KerbCutCells cells,
            Func<double, string> len, out string why)
        {
            // Without a formatter, lengths print as whole millimetres, for example "1500 mm".
            if (len == null)
                len = v => v.ToString("0", CultureInfo.InvariantCulture) + " mm";
            KerbCutResult r = Lay(site, cells);

            if (cells.Kind == KerbCutKind.Lowered)
            {
                why = "the profile's kind: the whole footway comes down to the road";
                return KerbCutKind.Lowered;
            }
            if (r.Verdict == "fits")
            {
                why = cells.Kind == KerbCutKind.TwoFlares
                    ? "people walk along the footway across it, so the sides flare"
                    : cells.Kind == KerbCutKind.Parallel
                        ? "nobody walks across the cut: the slope runs straight down, kerbed both sides"
                        : "the slope comes from three directions, no kerb edge left around it";
                return cells.Kind;
            }
            // Both "deep" and "behind" switch to Lowered. The amount left behind is clamped to 0
            // in the text, because a deep run leaves a negative one.
            if (r.Verdict == "deep" || r.Verdict == "behind")
            {
                why = "the footway is " + len(site.FootwayMm) + " deep: " + len(r.RunMm)
                    + " of ramp leaves " + len(Math.Max(0, r.BehindMm)) + " behind it, less than "
                    + len(cells.Behind) + " — the footway is lowered instead";
                return KerbCutKind.Lowered;
            }

            // Narrow keeps the kind, since lowering does not widen anything. Any other verdict
            // ("none") explains itself by its first note, or by nothing.
            why = r.Verdict == "narrow"
                ? "narrower than the least " + len(cells.WMin)
                : (r.Notes.Count > 0 ? r.Notes[0] : "");
            return cells.Kind;
        }

        // --- words, on the way out ---

        public static string Line(KerbCutResult r, Func<double, string> len)
        {
            if (r == null)
                return "";
            if (len == null)
                len = v => v.ToString("0", CultureInfo.InvariantCulture) + " mm";
            CultureInfo ci = CultureInfo.InvariantCulture;

            string tail = "opening " + len(r.OpeningMm) + " of kerb · paving "
                + r.PavingM2.ToString("0.0", ci) + " m² · tactile "
                + r.TactileM2.ToString("0.0", ci) + " m²";
            var s = r.Site;
            var cs = r.Cells;

            string says;
            // "none" returns on its own, with no areas or notes tail.
            switch (r.Verdict)
            {
                case "none":
                    return "Nothing to lay: " + (r.Notes.Count > 0 ? r.Notes[0] : "") + ".";
                case "narrow":
                    says = "Too narrow. The ramp is " + len(cs.RampW)
                        + ", less than the least " + len(cs.WMin);
                    break;
                case "deep":
                    says = "Does not fit. Footway " + len(s.FootwayMm)
                        + ": the ramp needs " + len(r.RunMm) + " — Lowered fits";
                    break;
                case "behind":
                    says = "Too little behind it. Footway " + len(s.FootwayMm) + ": the ramp takes "
                        + len(r.RunMm) + ", " + len(r.BehindMm)
                        + " left to walk behind it, less than " + len(cs.Behind) + " — Lowered fits";
                    break;
                default:
                    if (r.Kind != KerbCutKind.Lowered)
                    {
                        says = "Fits. Footway " + len(s.FootwayMm) + ": the ramp takes "
                            + len(r.RunMm) + ", " + len(r.BehindMm) + " left to walk behind it";
                    }
                    else
                    {
                        says = "Fits. Footway " + len(s.FootwayMm) + " lowered to the road: "
                            + len(r.FlareMm) + " down each side at " + KerbCutCells.Slope(cs.LoweredSlope);
                    }
                    break;
            }

            string notes = r.Notes.Count > 0 ? " · " + string.Join(" · ", r.Notes) : "";
            return says + " · " + tail + notes;
        }

        // --- plan -> world ---

        private static void Add(KerbCutResult r, string role, List<LayPt> local)
        {
            // Pts and Bulges are both derived from the one local list, so they stay vertex for
            // vertex.
            r.Pieces.Add(new KerbCutPiece
            {
                Role = role,
                Local = local,
                Pts = World(r.Site, local),
                Bulges = r.Site.Bulges(local)
            });
        }

        /// <summary>
        /// Add a paving loop to the end of the list, or, with first = true, to
        /// its front.
        /// </summary>
        private static void Loop(List<List<LayPt>> loops, List<List<double>> bulges,
            KerbCutSite s, List<LayPt> local, bool first = false)
        {
            // Both lists take the new entry at the same index, or the loop/bulge pairing used by
            // the area sums would shift.
            if (first)
            {
                loops.Insert(0, World(s, local));
                bulges.Insert(0, s.Bulges(local));
            }
            else
            {
                loops.Add(World(s, local));
                bulges.Add(s.Bulges(local));
            }
        }

        /// <summary>
        /// Area of a polygon whose sides may be arcs, not chords. The segment
        /// between a chord and an arc of radius r over an angle th is
        /// r*r*(th - sin th)/2 — so a curved loop has to add this back or every
        /// curved cut reports a little less paving than it is laid over.
        /// </summary>
        public static double Area(IList<LayPt> p, IList<double> bulges)
        {
            // Shoelace over the chords, plus one circular segment per bulged side. The angle is th
            // = 4·atan|b| and rad = chord / (2·sin(th/2)). For example, b = 1 over a 2 mm chord
            // gives a half circle with th = π and rad = 1, which adds π/2 mm².
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                LayPt A = p[i];
                LayPt B = p[(i + 1) % p.Count];
                a += (A.X * B.Y - B.X * A.Y) / 2;
                // A missing or near-zero bulge is a straight side.
                double b = (bulges != null && i < bulges.Count) ? bulges[i] : 0;
                if (Math.Abs(b) < 1e-12)
                    continue;
                double th = 4 * Math.Atan(Math.Abs(b));
                double rad = CarParks.CarParkGeom.Dist(A, B) / (2 * Math.Sin(th / 2));
                // The bulge's sign decides whether the segment is added to the loop or taken from
                // it.
                a += Math.Sign(b) * rad * rad / 2 * (th - Math.Sin(th));
            }
            // The absolute value makes the result independent of winding direction.
            return Math.Abs(a);
        }

        private static List<LayPt> World(KerbCutSite s, List<LayPt> local)
        {
            List<LayPt> o = new List<LayPt>(local.Count);
            foreach (LayPt p in local)
                o.Add(s.ToWorld(p.X, p.Y));
            return o;
        }

        /// <summary>
        /// Corners go (u0,v0), (u1,v0), (u1,v1), (u0,v1), a single winding with no repeated closing
        /// point.
        /// </summary>
        public static List<LayPt> Rect(double u0, double v0, double u1, double v1)
        {
            return new List<LayPt> { new LayPt(u0, v0), new LayPt(u1, v0), new LayPt(u1, v1), new LayPt(u0, v1) };
        }

        /// <summary>
        /// Chords only: bulges are ignored here.
        /// </summary>
        public static double Area(IList<LayPt> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            {
                LayPt A = p[i];
                LayPt B = p[(i + 1) % p.Count];
                a += A.X * B.Y - B.X * A.Y;
            }
            return Math.Abs(a) / 2;
        }
    }

    /// <summary>
    /// What the cut leaves of the kerb: where the kerb is, how long, and how
    /// high at each end.
    ///
    ///   flared      each side of the opening: the kerb falls from its full
    ///               height to the lip at the ramp's edge.
    ///   transition  across the ramp: the kerb stands at its lip height.
    /// </summary>
    public sealed class KerbCutKerb
    {
        public double FromMm;
        public double ToMm;
        public double HighMm;
        public double LowMm;
        public double LengthMm { get { return ToMm - FromMm; } }
        public string Role = "";                  // flared | transition
        public LayPt LocalA, LocalB;              // the line, in the cut's plan
        public LayPt A, B;                        // the same, in the world
    }

    /// <summary>
    /// The slope notation on the plan: lines from one edge up to a brow and back
    /// down to the other, with the slope written beside them.
    /// </summary>
    public sealed class KerbCutMark
    {
        public LayPt TextLocal;                   // length, maximum slope
        public LayPt TextAt;
        public LayPt Away;                        // pushed from the kerb, outward
        public int Align;
        public List<LayPt> Local = new List<LayPt>();   // the slope lines, plan
        public List<LayPt> Pts = new List<LayPt>();     //                 world
        public string Text = "";
    }

    public static class KerbCutKerbs
    {
        public const double MarkTextMm = 2.5;
        public const double MarkGapMm = 1.5;

        public static List<KerbCutKerb> Of(KerbCutResult r)
        {
            var o = new List<KerbCutKerb>();
            if (r == null || r.Site == null || r.Cells == null || r.Verdict == "none")
                return o;

            double kerb = Math.Max(0, r.Site.KerbMm);
            // The lip cannot stand higher than the kerb.
            double lip = Math.Min(Math.Max(0, r.Cells.LipMm), kerb);
            double half = Math.Max(0, r.Cells.RampW) / 2;
            // A Parallel cut keeps its kerb at full height beside the walls, so it never has a
            // flared stretch.
            double flare = r.Kind == KerbCutKind.Parallel ? 0 : Math.Max(0, r.FlareMm);

            // Each side's kerb falls from its full height to the lip; across the
            // ramp it stands at the lip.
            if (flare > 0.5)
                o.Add(Piece(r, "flared", -half - flare, -half, kerb, lip));

            // The stretch across the ramp is always present, even when the sides are not flared.
            o.Add(Piece(r, "transition", -half, half, lip, lip));

            if (flare > 0.5)
                o.Add(Piece(r, "flared", half, half + flare, lip, kerb));

            return o;
        }

        private static KerbCutKerb Piece(KerbCutResult r, string role,
            double u0, double u1, double z0, double z1)
        {
            // HighMm and LowMm are the heights at the From and To ends, not the larger and
            // smaller. The right-hand flare runs from the lip up to the kerb.
            return new KerbCutKerb
            {
                Role = role,
                FromMm = u0,
                ToMm = u1,
                HighMm = z0,
                LowMm = z1,
                LocalA = new LayPt(u0, 0),
                LocalB = new LayPt(u1, 0),
                A = r.Site.ToWorld(u0, 0),
                B = r.Site.ToWorld(u1, 0)
            };
        }

        /// <summary>
        /// The slope notation: for a ramp, lines from each edge up to a brow on
        /// the centre line at the end of its run, with the ramp's slope beside
        /// them; for a lowered footway, one mark across each flare.
        /// </summary>
        public static List<KerbCutMark> Marks(KerbCutResult r)
        {
            var o = new List<KerbCutMark>();
            if (r == null || r.Site == null || r.Cells == null || r.Verdict == "none")
                return o;

            double half = Math.Max(0, r.Cells.RampW) / 2;

            if (r.Kind == KerbCutKind.Lowered)
            {
                // One mark on each side of the opening, across its flare, at the
                // lowered footway's own slope.
                double run = r.RunMm;
                double flare = r.FlareMm;
                // A flare or run under half a millimetre gives no mark.
                if (flare <= 0.5 || run <= 0.5) return o;
                string s = KerbCutCells.Slope(r.Cells.LoweredSlope);
                // Each mark is drawn from the ramp edge at the kerb, out to the flare's far side
                // at half the run, then back to the ramp edge at the full run. The text sits 35%
                // of the way out.
                o.Add(Mark(r,
                    new LayPt(-half, 0), new LayPt(-half - flare, run / 2), new LayPt(-half, run),
                    new LayPt(-half - flare * 0.35, run / 2), new LayPt(0, 0), 0, s));
                o.Add(Mark(r,
                    new LayPt(half, 0), new LayPt(half + flare, run / 2), new LayPt(half, run),
                    new LayPt(half + flare * 0.35, run / 2), new LayPt(0, 0), 0, s));
                return o;
            }

            double length = r.RunMm;
            if (length <= 0.5 || half <= 0) return o;

            // In a Parallel cut the text is pushed past the wall so it does not sit on it.
            double outer = half + (r.Kind == KerbCutKind.Parallel ? KerbCutEngine.WallMm : 0);
            o.Add(Mark(r,
                new LayPt(-half, 0), new LayPt(0, length), new LayPt(half, 0),
                new LayPt(outer, length / 2), new LayPt(1, 0), -1,
                KerbCutCells.Slope(r.Cells.RampSlope)));
            return o;
        }

        private static KerbCutMark Mark(KerbCutResult r, LayPt a, LayPt apex, LayPt b,
            LayPt text, LayPt away, int align, string s)
        {
            KerbCutMark k = new KerbCutMark { Text = s, Align = align, TextLocal = text, Away = away };
            k.Local.Add(a); k.Local.Add(apex); k.Local.Add(b);
            foreach (LayPt p in k.Local) k.Pts.Add(r.Site.ToWorld(p.X, p.Y));
            k.TextAt = r.Site.ToWorld(text.X, text.Y);
            return k;
        }

        /// <summary>
        /// A short line: how many stretches are flared and how long each is, and
        /// how long the transition is.
        /// </summary>
        public static string Summary(KerbCutResult r, Func<double, string> len)
        {
            if (r == null || r.Kerbs == null || r.Kerbs.Count == 0)
                return "none";
            if (len == null)
                len = v => v.ToString("0", Inv);

            var flared = r.Kerbs.Where(k => k.Role == "flared").ToList();
            var through = r.Kerbs.Where(k => k.Role == "transition").ToList();

            var p = new List<string>();
            if (flared.Count > 0)
            {
                // Lay makes both flares the same length, so the first one stands for every flared
                // stretch.
                string a = "flared " + flared.Count + " × " + len(flared[0].LengthMm);
                p.Add(a);
            }
            if (through.Count > 0)
                p.Add("transition " + len(through.Sum(k => k.LengthMm)));

            return string.Join(" · ", p);
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
