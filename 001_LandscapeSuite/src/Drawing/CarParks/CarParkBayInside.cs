using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Lay;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Drawing.CarParks
{
    /// <summary>What was locked inside a bay: where each hatch's seed went and
    /// what it must be — the angle of its run and the place it starts (its
    /// origin) — so the hatch is drawn in its own place, perpendicular to its
    /// own joints, not in the car park's. Surface first, then band.</summary>
    public sealed class BayInsideHatch
    {
        /// <summary>"border" runs the band along the head / ring; "surface"
        /// lays the paving across the bay area that remains.</summary>
        public string Role = "";
        public BorderItem Item;
        public List<List<LayPt>> Loops = new List<List<LayPt>>();
        public double Space, Scale = 1, AngleRad;
        public LayPt? Origin;
        /// <summary>The pattern compiled from the band's own pieces for a
        /// true-size band; the hatch is then laid at angle 0 from the origin
        /// at scale 1. Null otherwise, which keeps the paving's own pattern
        /// and the design's own AngleRad / Origin / Scale.</summary>
        public string UnitsPattern;
        public string UnitsText;
    }

    /// <summary>A car park bay's abutting-paving band carried as the run of
    /// its group rather than derived by the bay for itself, so a group's band
    /// is laid and priced once. The outlines are in the origin frame.</summary>
    public sealed class BayBandRun
    {
        /// <summary>The place the band's paving is measured from.</summary>
        public LayPt Origin;

        /// <summary>The band's outline: along the head, the head strip; around,
        /// the ring.</summary>
        public List<LayPt> Ring;

        /// <summary>The field's outline in the same frame: the part of the bay
        /// the surface covers.</summary>
        public List<LayPt> Field;

        /// <summary>The band's edge line along the head. Null where there is
        /// none.</summary>
        public List<LayPt> Edge;

        /// <summary>True for a band around the bay, false for one along its
        /// head.</summary>
        public bool Around;

        /// <summary>The bay's whole band, pieced, every outline its own.
        /// Null for a run not yet laid.</summary>
        public List<List<LayPt>> Bands;

        /// <summary>The bay's surface edge lines, pieced. Null for a run
        /// not yet laid.</summary>
        public List<List<LayPt>> Edges;

        /// <summary>The run's own cut list, every piece its own outline, in the
        /// origin frame. Null where nothing is laid.</summary>
        public List<BorderPiece> Pieces;

        /// <summary>The run seen through a block insert's transform: every
        /// outline is moved to the shape's origin and its rotation undone, so
        /// what is laid inside the block lands where the bay is.</summary>
        public BayBandRun Local(CarParkBayBlock.Shape s)
        {
            if (s == null) return null;
            // The shape's rotation is undone by rotating through -Rot about the shape's origin;
            // each coordinate is then passed through R.
            double c = Math.Cos(-s.Rot), sn = Math.Sin(-s.Rot);
            Func<LayPt, LayPt> L = delegate (LayPt p)
            {
                LayPt d = p - s.Origin;
                return new LayPt(CarParkBayBlock.R(d.X * c - d.Y * sn),
                    CarParkBayBlock.R(d.X * sn + d.Y * c));
            };
            BayBandRun local = new BayBandRun { Origin = L(Origin), Around = Around };
            if (Ring != null) local.Ring = Ring.Select(L).ToList();
            if (Field != null) local.Field = Field.Select(L).ToList();
            if (Edge != null) local.Edge = Edge.Select(L).ToList();
            // Each outline is copied point by point, so the local run shares no lists with this
            // one.
            if (Bands != null) local.Bands = Bands.Select(b => b.Select(L).ToList()).ToList();
            if (Edges != null) local.Edges = Edges.Select(b => b.Select(L).ToList()).ToList();
            if (Pieces != null)
                local.Pieces = Pieces.Select(p => new BorderPiece
                {
                    Poly = p.Poly?.Select(L).ToList(), Kind = p.Kind, Ratio = p.Ratio,
                    Edge = p.Edge, Course = p.Course
                }).ToList();
            return local;
        }

        /// <summary>A comparable reading of the run: where it starts, its ring,
        /// its field when it runs around, and a short hash of its pieces, every
        /// point to two decimals, so two runs laid alike read alike.</summary>
        public string Word()
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            Func<LayPt, string> P = delegate (LayPt p)
            {
                // Two decimals with the invariant culture, so the text does not depend on the
                // machine locale and tiny float noise does not split runs that are alike.
                return p.X.ToString("0.##", inv) + "," + p.Y.ToString("0.##", inv);
            };
            System.Text.StringBuilder s = new System.Text.StringBuilder("o=" + P(Origin));
            if (Ring != null) s.Append("/r=").Append(string.Join(" ",
                Ring.Select(P).ToArray()));
            // The field is part of the reading only for a run around the bay.
            if (Around == true && Field != null) s.Append("/f=").Append(string.Join(" ",
                Field.Select(P).ToArray()));
            // The pieces are read as their count plus a short hash of every outline, which keeps
            // the reading short; pieces without an outline are left out of the hash.
            if (Pieces != null) s.Append("/u=").Append(Pieces.Count).Append(":")
                .Append(CarParkBayBlock.ShortHash(string.Join(" ",
                    Pieces.Where(p => p.Poly != null).Select(delegate (BorderPiece p)
                    {
                        return string.Join("_", p.Poly.Select(P).ToArray());
                    }).ToArray())));
            return s.ToString();
        }
    }

    /// <summary>What a bay holds inside its footprint. Draw turns a Plan
    /// into the display, the Plan is the thing CarParkBayBlock re-reads.</summary>
    public sealed class BayInsidePlan
    {
        public bool HasBand => Hatches.Any(h => h.Role == "border");
        public List<BayInsideHatch> Hatches = new List<BayInsideHatch>();
        /// <summary>The band did not fit, with the reason the auditor reads.</summary>
        public string BandWhy = "";
        public List<LayPt> Stop;
        public CarParkStopSize StopSize;
        /// <summary>The band's quantities: the mm of band laid, the plan area
        /// of its hatch and, for a true-size band, the count of its pieces.</summary>
        public double BandRunMm;
        public double BandAreaMm2;
        public int BandUnits;
        /// <summary>The bay's surface edge line along its band.</summary>
        public List<LayPt> BandEdge;
        public bool BandEdgeClosed;
        /// <summary>The rest of the bay's surface edge lines handed down by
        /// a group run. Empty where the run has no more than one.</summary>
        public List<List<LayPt>> MoreEdges = new List<List<LayPt>>();
    }

    /// <summary>The locked contents of a car park bay: the surface is the bay
    /// area that remains, the band runs along the bay's head or around it,
    /// and a wheel stop is set where the bay type asks for one.</summary>
    public static class CarParkBayInside
    {
        /// <summary>The hatch spacing and origin for a bay's paving, one line
        /// spanning the whole bay with room to spare.</summary>
        public static void PickPattern(IList<LayPt> abcd,
            out double space, out LayPt origin)
        {
            double x1, y1, x2, y2;
            CarParkGeom.Box(abcd, out x1, out y1, out x2, out y2);
            // The box diagonal plus 1000 is longer than any line across the bay; for a 2500 by
            // 5000 box it is about 5590 + 1000 = 6590.
            double run = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) + 1000;
            // Spacing of twice the run means that only one hatch line can cross the bay.
            space = 2 * run;
            // The origin sits one run below the box, so that single line falls well clear of the
            // bay's corner.
            origin = new LayPt(x1, y1 - run);
        }

        /// <summary>The paving's hatch scale, 1 where it has none.</summary>
        public static double ScaleOf(BorderItem it)
        {
            // Zero, negative and NaN scales all fall back to 1, because the test is written as
            // "not greater than zero".
            if (it == null || !(it.HatchScale > 0)) return 1;
            return it.HatchScale;
        }

        /// <summary>Plan the band and the surface from the recipe. ABCD is the
        /// bay's own (knuckle box order), however the bay is oriented.</summary>
        public static BayInsidePlan Plan(IList<LayPt> abcd, CarParkType t,
            BorderItem surf, BorderItem band, CarParkStopSize stop,
            BayBandRun bandRun = null)
        {
            BayInsidePlan p = new BayInsidePlan();
            // Without four corners or a type the plan is empty: no hatches and no reason.
            if (abcd == null || abcd.Count < 4 || t == null) return p;
            // A group run measures the band from its own origin, so the pieces line up across the
            // group; a lone bay measures from D.
            LayPt bandOrigin = bandRun != null ? bandRun.Origin : abcd[3];
            double ang = CarParkBaySurface.RunAngle(abcd);
            if (surf != null)
            {
                // A group's field is used for a head band, or for a run that goes around;
                // otherwise the bay works out its own field.
                List<LayPt> ring = bandRun != null && bandRun.Field != null &&
                    (t.Border == "Head" || bandRun.Around)
                    ? new List<LayPt>(bandRun.Field)
                    : CarParkBaySurface.Field(abcd, t, band);
                if (ring != null && ring.Count >= 3)
                    p.Hatches.Add(new BayInsideHatch { Role = "surface", Item = surf,
                        Loops = { ring }, Scale = ScaleOf(surf), AngleRad = ang,
                        Origin = new LayPt(abcd[3].X, abcd[3].Y) });
            }

            if (t.Border == "Head" || t.Border == "Around")
            {
                if (band != null)
                {
                    BorderSpec spec = CarParkBorderPlan.SpecOf(band, t);
                    if (spec == null)
                        p.BandWhy = "its paving has no size";
                    else
                    {
                        // The band is always planned on the bay's own corners, even when a group
                        // run supplies the outlines, because the reason, the field and the run
                        // length come from this plan.
                        List<LayPt> sq = new List<LayPt>(abcd);
                        CarParkBorderResult res = t.Border == "Head"
                            ? CarParkBorderPlan.Along(
                                new List<IList<LayPt>> { sq }, spec)
                            : CarParkBorderPlan.Around(sq, spec);
                        List<List<LayPt>> loops = null;
                        if (res.Why != "")
                            // A band that does not fit is refused, not clipped:
                            // clipping would fit silently and put a part slab
                            // where the finding now is.
                            p.BandWhy = res.Why;
                        else if (t.Border == "Head")
                        {
                            // A bay whose run is handed down by its group rides
                            // the group's head strip; otherwise the bay lays its
                            // own head.
                            if (bandRun != null && bandRun.Ring != null)
                            {
                                loops = new List<List<LayPt>>
                                    { Wound(new List<LayPt>(bandRun.Ring), true) };
                                // The head run is the length D to C of this bay, not the length of
                                // the group strip.
                                p.BandRunMm = CarParkGeom.Dist(abcd[3], abcd[2]);
                                p.BandEdge = bandRun.Edge != null
                                    ? new List<LayPt>(bandRun.Edge) : null;
                                p.BandEdgeClosed = false;
                            }
                            else if (res.Fields.Count > 0 && res.Fields[0] != null)
                            {
                                // A verbatim bay: its own head, its own joints.
                                List<LayPt> hd = res.Fields[0];
                                loops = new List<List<LayPt>>
                                    { Wound(new List<LayPt>
                                        { hd[3], hd[2], abcd[2], abcd[3] }, true) };
                                p.BandRunMm = CarParkGeom.Dist(abcd[3], abcd[2]);
                                // The edge line runs along the inner side of the
                                // band; its other sides need no line of their own.
                                p.BandEdge = new List<LayPt> { hd[3], hd[2] };
                                p.BandEdgeClosed = false;
                            }
                        }
                        else
                        {
                            // Around: the band is the bay's whole outline less
                            // the field inside it.
                            loops = new List<List<LayPt>>
                                { Wound(new List<LayPt>(abcd), true) };
                            if (bandRun != null && bandRun.Around && bandRun.Bands != null
                                && bandRun.Bands.Count > 0)
                            {
                                // A joining bay takes the run's own pieces, so a
                                // row's joints are one plan and not built again.
                                // Its surface edge lines come along in the same
                                // state, so that paving is not billed twice.
                                loops = bandRun.Bands
                                    .Select(b => Wound(new List<LayPt>(b), true)).ToList();
                                if (bandRun.Edges != null && bandRun.Edges.Count > 0)
                                {
                                    p.BandEdge = new List<LayPt>(bandRun.Edges[0]);
                                    p.BandEdgeClosed = false;
                                    p.MoreEdges = bandRun.Edges.Skip(1)
                                        .Select(e => new List<LayPt>(e)).ToList();
                                }
                            }
                            else if (bandRun != null && bandRun.Around && bandRun.Field != null
                                && bandRun.Field.Count >= 3)
                            {
                                // A run handed down without pieces: its field is
                                // the hole in the band.
                                loops.Add(Wound(new List<LayPt>(bandRun.Field), false));
                                p.BandEdge = new List<LayPt>(bandRun.Field);
                                p.BandEdgeClosed = true;
                            }
                            else if (res.Fields.Count > 0 && res.Fields[0] != null
                                && res.Fields[0].Count >= 3)
                            {
                                loops.Add(Wound(new List<LayPt>(res.Fields[0]), false));
                                p.BandEdge = new List<LayPt>(res.Fields[0]);
                                p.BandEdgeClosed = true;
                            }
                            // An around band always takes the run length from this bay's own plan,
                            // even where a group run supplies the pieces.
                            p.BandRunMm = res.RunMm;
                        }
                        if (loops != null)
                        {
                            BayInsideHatch bh = new BayInsideHatch { Role = "border",
                                Item = band, Loops = loops, Scale = ScaleOf(band),
                                AngleRad = ang,
                                Origin = bandOrigin };
                            if (t.TrueSize)
                            {
                                // The units are the run's own pieces. A piece
                                // handed down from a group run counts only where
                                // it lies on this bay.
                                List<BorderPiece> pieces = bandRun != null && bandRun.Pieces != null
                                    ? bandRun.Pieces : res.Pieces;
                                p.BandUnits = pieces
                                    .Count(x => x.Poly != null && x.Poly.Count >= 3
                                    && (pieces == res.Pieces || CarParkGeom.InPoly(
                                        CarParkGeom.Centroid(x.Poly), abcd)));
                                // The pieces' joints compiled into one pattern, laid
                                // from the origin at angle 0 and scale 1.
                                List<PatFamily> fam = BandPattern.Families(BandPattern.Joints(
                                    pieces.Where(x => x.Poly != null && x.Poly.Count >= 3),
                                    loops.Cast<IList<LayPt>>(), 1), new LayPt(0, 0));
                                // If no pattern family comes out, the hatch keeps the paving's own
                                // pattern, angle, origin and scale.
                                if (fam.Count > 0)
                                {
                                    bh.UnitsPattern = BandPattern.Name(fam);
                                    bh.UnitsText = BandPattern.Text(bh.UnitsPattern, fam);
                                    bh.AngleRad = 0;
                                    bh.Origin = new LayPt(0, 0);
                                    bh.Scale = 1;
                                }
                            }
                            p.Hatches.Add(bh);
                            // The loops' signed areas are summed, so the clockwise hole is
                            // subtracted from the anticlockwise outline. For example, 12.5 m² less
                            // a 9 m² field gives 3.5 m².
                            p.BandAreaMm2 = Math.Abs(loops.Sum(l => CarParkGeom.SignedArea(l)));
                        }
                    }
                }
            }

            if (t.Stop)
            {
                // Without a given size, the stop falls back to the size StopSizeOf gives for no
                // input.
                p.StopSize = stop ?? CarParkTypes.StopSizeOf(null, 0, 0, null);
                p.Stop = CarParkTypes.StopQuad(abcd, t.StopMm, p.StopSize.L, p.StopSize.W);
            }
            return p;
        }

        private static List<LayPt> Wound(List<LayPt> l, bool anticlockwise)
        {
            // The loop is reversed in place, so callers pass it a copy, and the caller's own list
            // is left unchanged.
            if ((CarParkGeom.SignedArea(l) > 0) != anticlockwise) l.Reverse();
            return l;
        }
    }
}
