/*
 * Rebuilds a stored record's surface pieces from its own snapshot, starting from built-in defaults
 * rather than the live profile. NumbersOf overlays the snapshot on the defaults, the spec builders
 * merge the record's picks with its width, and Ramp and Steps rerun the matching engine from the
 * stored ends. Segments turns each fitted piece into an AccessSegment with heights, slope, width
 * and from/to points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.Access
{
    /// <summary>One piece of an Access design's surface, with its heights, slope and width.</summary>
    public sealed class AccessSegment
    {
        public string Role = "";
        public List<LayPt> Pts = new List<LayPt>();
        public double Z0, Z1;   // at this piece's own from/to ends
        public double SlopeN;
        public double WidthMm;
        /// <summary>
        /// Segments clears Wheel only for step flights; ramp pieces and step landings keep it.
        /// </summary>
        public bool Wheel = true;
        /// <summary>
        /// For a flight, From and To are the midpoints of its low and high edges; for any other
        /// piece both are the centroid of Pts.
        /// </summary>
        public LayPt From, To;
    }

    /// <summary>Rebuilds a ramp or steps from a stored record's numbers alone.</summary>
    public static class AccessShapes
    {
        public static AccessNumbers NumbersOf(AccessRecord r)
        {
            // A key missing from the snapshot keeps its default. Every key stays marked as owing a
            // figure, because the indexer does not change those marks.
            AccessNumbers p = AccessProfile.From(null, null);
            if (r == null) return p;
            p.ProfileName = string.IsNullOrEmpty(r.ProfileName) ? p.ProfileName : r.ProfileName;
            foreach (var kv in r.Numbers) p[kv.Key] = kv.Value;
            return p;
        }

        static Dictionary<string, string> ValsOf(AccessRecord r)
        {
            var v = new Dictionary<string, string>(r.Vals ?? new Dictionary<string, string>(), StringComparer.Ordinal);
            // The stored width replaces any width in Vals. The work is done on a copy, so the
            // record's Vals is not changed.
            if (r.WidthMm > 0) v["width"] = r.WidthMm.ToString("R", CultureInfo.InvariantCulture);
            return v;
        }

        public static RampSpec RampSpecOf(AccessRecord r, AccessNumbers n)
        {
            // A null numbers set falls back to the record's own snapshot.
            return RampSpec.Of(ValsOf(r), n ?? NumbersOf(r));
        }
        public static StepsSpec StepsSpecOf(AccessRecord r, AccessNumbers n)
        {
            return StepsSpec.Of(ValsOf(r), n ?? NumbersOf(r));
        }
        public static RampFit Ramp(AccessRecord r, AccessNumbers numbers, Func<double, string> len, out string why)
        {
            why = "";
            // A steps record is refused here with a reason, while Steps below gives null without
            // one.
            if (r == null || r.Kind != AccessRecord.KindRamp) { why = "not a ramp"; return null; }
            var input = new RampInput { A = r.A, B = r.B, ZA = r.ZA, ZB = r.ZB, Spec = RampSpecOf(r, numbers) };
            // Any FitKind other than switchback, including unknown text, is laid as a straight
            // ramp at the stored gradient N.
            RampFit fit = r.FitKind == "switchback"
                ? RampEngine.Switchback(input, r.N, r.Side, len)
                : RampEngine.Straight(input, r.N, len);
            // A returned fit that does not fit says so, never passes.
            if (fit == null) { why = "no ramp at 1:" + RampSpec.N(r.N); return null; }
            if (!fit.Fits) { why = fit.Words; return null; }
            return fit;
        }
        public static StepsFit Steps(AccessRecord r, AccessNumbers numbers, Func<double, string> len)
        {
            if (r == null || r.Kind != AccessRecord.KindSteps) return null;
            return StepsEngine.Lay(new StepsInput { A = r.A, B = r.B, ZA = r.ZA, ZB = r.ZB, Spec = StepsSpecOf(r, numbers), Where = r.Where }, len);
        }

        public static List<AccessSegment> Segments(AccessRecord r)
        {
            var list = new List<AccessSegment>();
            if (r == null) return list;
            AccessNumbers numbers = NumbersOf(r);
            Func<double, string> len = v => v.ToString("0", CultureInfo.InvariantCulture);
            if (r.Kind == AccessRecord.KindRamp)
            {
                string why;
                RampFit fit = Ramp(r, numbers, len, out why);
                // A ramp that no longer fits gives an empty list rather than an error.
                if (fit == null) return list;
                double w = RampSpecOf(r, numbers).W;
                foreach (AccessPiece p in fit.Pieces) list.Add(Seg(p, p.Role, w, true));
                return list;
            }
            StepsFit sf = Steps(r, numbers, len);
            if (sf == null || !sf.Fits) return list;
            double sw = StepsSpecOf(r, numbers).W;
            foreach (AccessPiece p in sf.Pieces)
            {
                // Step flights are renamed steps and marked not wheel-usable, while every other
                // piece keeps its own role.
                bool wheel = p.Role != "flight";
                list.Add(Seg(p, p.Role == "flight" ? "steps" : p.Role, sw, wheel));
            }
            return list;
        }

        static AccessSegment Seg(AccessPiece p, string role, double w, bool wheel)
        {
            LayPt from, to;
            if (p.Role == "flight") { from = (p.LowA + p.LowB) * 0.5; to = (p.HighA + p.HighB) * 0.5; }
            else { from = Centroid(p.Pts); to = from; }
            return new AccessSegment { Role = role, Pts = new List<LayPt>(p.Pts), Z0 = p.Z0, Z1 = p.Z1, SlopeN = p.SlopeN, WidthMm = w, Wheel = wheel, From = from, To = to };
        }

        static LayPt Centroid(List<LayPt> pts)
        {
            // A null or empty point list gives the default LayPt.
            if (pts == null || pts.Count == 0) return new LayPt();
            return new LayPt(pts.Average(q => q.X), pts.Average(q => q.Y));
        }
    }
}
