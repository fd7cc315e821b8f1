using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>Primitive-level clip of a paper to a boundary.  Polyline segments are clipped one by
    /// one; fills and hatch loops go through a Clipper intersection; text keeps or drops by its
    /// anchor.</summary>
    public static class PaperClip
    {
        /// <summary>The decimal places the intersection may keep for these points: as many as fit
        /// 4e15 at the largest coordinate, between 0 and 8.</summary>
        public static int Precision(IEnumerable<LayPt> pts)
        {
            double max = 1;
            if (pts != null)
                foreach (LayPt q in pts)
                    max = Math.Max(max, Math.Max(Math.Abs(q.X), Math.Abs(q.Y)));
            // The 4e15 bound keeps the scaled coordinates within the range a double holds exactly.
            // For example, max = 1e6 gives floor(log10(4e9)) = 9, clamped to 8.
            int digits = (int)Math.Floor(Math.Log10(4e15 / max));
            return Math.Max(0, Math.Min(8, digits));
        }

        private static PathD Path(IList<LayPt> l)
        {
            PathD p = new PathD(l.Count);
            foreach (LayPt q in l) p.Add(new PointD(q.X, q.Y));
            return p;
        }

        /// <summary>The intersection's rings of three or more points, as lay points.</summary>
        private static List<IList<LayPt>> Loops(PathsD ps)
        {
            List<IList<LayPt>> o = new List<IList<LayPt>>();
            foreach (PathD p in ps)
                if (p.Count >= 3) o.Add(p.Select(v => new LayPt(v.x, v.y)).ToList());
            return o;
        }

        /// <summary>The intersection of the loops with the bound, under the even-odd rule; empty where
        /// there are no loops or no usable bound.</summary>
        public static List<IList<LayPt>> Intersect(IList<IList<LayPt>> loops, IList<LayPt> boundary)
        {
            // The result is empty, not the untouched loops, when the bound is unusable. Inside
            // therefore checks the bound itself before calling this.
            if (loops == null || boundary == null || boundary.Count < 3)
                return new List<IList<LayPt>>();
            PathsD subj = new PathsD();
            foreach (IList<LayPt> l in loops)
                if (l != null && l.Count >= 3) subj.Add(Path(l));
            PathsD clip = new PathsD();
            clip.Add(Path(boundary));
            // One shared truncation: the clip's precision rule counts ALL points in BOTH sets.
            int prec = Precision(boundary.Concat(loops.Where(l => l != null).SelectMany(l => l)));
            return Loops(Clipper.Intersect(subj, clip, FillRule.EvenOdd, prec));
        }

        /// <summary>Keep what falls inside the bound: lines are cut into open pieces, fills and hatches
        /// are intersected with it, and text is kept only where its anchor lies inside.  Without a
        /// usable bound everything is kept.</summary>
        public static List<PaperPrim> Inside(IList<PaperPrim> prims, IList<LayPt> boundary)
        {
            List<PaperPrim> o = new List<PaperPrim>();
            if (prims == null) return o;
            // Without a usable bound, every primitive is passed through, nulls included, and none
            // is copied.
            if (boundary == null || boundary.Count < 3) { o.AddRange(prims); return o; }
            List<IList<LayPt>> bound = new List<IList<LayPt>> { boundary };
            foreach (PaperPrim q in prims)
            {
                if (q == null) continue;
                switch (q.Kind)
                {
                    case PaperKind.Line:
                        if (q.Pts == null || q.Pts.Length < 2) break;
                        // A closed line also clips its closing segment, from the last point back
                        // to the first.
                        int n = q.Pts.Length, segs = q.Closed ? n : n - 1;
                        List<LayPt[]> pieces = new List<LayPt[]>();
                        for (int i = 0; i < segs; i++)
                            LayMath.ClipSegment(q.Pts[i], q.Pts[(i + 1) % n], bound, pieces);
                        foreach (LayPt[] pc in pieces)
                            // Closed := false: a cut is an open run; sharing the source Closed would
                            // close each piece back to the ORIGINAL's endpoints, re-crossing the bound.
                            o.Add(Like(q, PaperKind.Line, pc, null));
                        break;

                    case PaperKind.Fill:
                        if (q.Pts == null || q.Pts.Length < 3) break;
                        List<IList<LayPt>> one = new List<IList<LayPt>> { q.Pts };
                        // The intersection's rings are regrouped by LayLoops.Fill, and each
                        // resulting loop becomes its own Fill primitive.
                        foreach (LayPt[] l in LayLoops.Fill(Intersect(one, boundary)))
                            if (l != null && l.Length >= 3)
                                o.Add(Like(q, PaperKind.Fill, l, null));
                        break;

                    case PaperKind.Hatch:
                        List<IList<LayPt>> rings = Intersect(q.Loops, boundary);
                        // A hatch that lies wholly outside is dropped. A hatch with null loops
                        // also ends up empty here, because Intersect returns no rings.
                        if (rings.Count <= 0) break;
                        o.Add(Like(q, PaperKind.Hatch, null, rings));
                        break;

                    case PaperKind.Text:
                        // Text is kept whole or dropped by its anchor.
                        if (LayMath.Inside(boundary, q.At)) o.Add(q);
                        break;
                }
            }
            return o;
        }

        private static PaperPrim Like(PaperPrim q, PaperKind kind, LayPt[] pts, List<IList<LayPt>> loops)
        {
            // The copy keeps the source's style and order, sets Closed to false for every kind,
            // and is passed through Boxed.
            return new PaperPrim { Kind = kind, Pts = pts, Loops = loops, Families = q.Families,
                WeightMm = q.WeightMm, Rgb = q.Rgb, Dashes = q.Dashes, Order = q.Order, Mask = q.Mask,
                Layer = q.Layer,
                Closed = false,
                LtTexts = q.LtTexts, LtShapes = q.LtShapes }.Boxed();
        }
    }

    /// <summary>One mark's label request: its size, its words and the anchor points it may be
    /// placed against.</summary>
    public sealed class LabelAsk
    {
        public int Mark;
        public double W, H;
        public string Words = "";
        public List<LayPt> Anchors = new List<LayPt>();
    }

    /// <summary>One placed label.</summary>
    public sealed class LabelPut
    {
        /// <summary>The marks this label stands for; more than one adds a count to the shown words.</summary>
        public readonly List<int> Marks = new List<int>();
        public double X, Y, W, H;
        public LayPt Anchor;
        public string Words = "";
        /// <summary>
        /// For a label standing for three marks the shown words read "Words ×3". With one mark or
        /// none, only the words are shown.
        /// </summary>
        public string Shown { get { return Marks.Count <= 1 ? Words : Words + " ×" + Marks.Count; } }
    }
}
