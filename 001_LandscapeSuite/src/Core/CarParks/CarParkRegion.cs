/*
 * Holds a parking region as an outer ring plus hole rings, and a rotated frame for moving points
 * between world coordinates and local placement coordinates. Loops hands the outer ring and then
 * every hole to the even-odd span scans in CarParkGeom, and Contains and DistToEdge test points
 * against the same rings. To and Transposed build a new region from mapped rings, so the
 * constructor recomputes the bounding box each time.
 */
using System;
using System.Collections.Generic;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>Working region: an outer boundary with holes (islands), plus the
    /// bounding box of the outer boundary.</summary>
    public sealed class CarParkRegion
    {
        public readonly List<LayPt> Outer;
        public readonly List<List<LayPt>> Holes;
        public readonly double X0, Y0, X1, Y1;

        public CarParkRegion(IList<LayPt> outer, IList<IList<LayPt>> holes = null)
        {
            // The rings are copied, so later changes to the caller's lists do not reach the
            // region.
            Outer = new List<LayPt>(outer);
            Holes = new List<List<LayPt>>();
            if (holes != null)
                foreach (var h in holes)
                    if (h != null && h.Count >= 3) Holes.Add(new List<LayPt>(h));
            // The box covers the outer ring only; if Outer is empty, X0 stays above X1 and
            // Contains rejects every point.
            double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
            foreach (var p in Outer)
            {
                if (p.X < mnx) mnx = p.X; if (p.Y < mny) mny = p.Y;
                if (p.X > mxx) mxx = p.X; if (p.Y > mxy) mxy = p.Y;
            }
            X0 = mnx; Y0 = mny; X1 = mxx; Y1 = mxy;
        }

        public IEnumerable<List<LayPt>> Loops()
        {
            yield return Outer;
            foreach (var h in Holes) yield return h;
        }

        public bool Contains(LayPt p)
        {
            // The cheap box test runs before the ray-casting tests; a point inside any hole counts
            // as outside.
            if (p.X < X0 || p.X > X1 || p.Y < Y0 || p.Y > Y1) return false;
            if (!CarParkGeom.InPoly(p, Outer)) return false;
            foreach (var h in Holes) if (CarParkGeom.InPoly(p, h)) return false;
            return true;
        }

        public double DistToEdge(LayPt p)
        {
            var best = double.MaxValue;
            foreach (var loop in Loops())
                for (int i = 0, j = loop.Count - 1; i < loop.Count; j = i++)
                {
                    var d = CarParkGeom.SegDist(p, loop[j], loop[i]);
                    if (d < best) best = d;
                }
            // With no edges in any loop, this stays double.MaxValue.
            return best;
        }

        public CarParkRegion To(CarParkFrame f)
        {
            var holes = new List<IList<LayPt>>();
            foreach (var h in Holes) holes.Add(f.ToFrame(h));
            return new CarParkRegion(f.ToFrame(Outer), holes);
        }

        /// <summary>
        /// Swapping X and Y mirrors each ring and reverses its winding; the even-odd span scan and
        /// InPoly give the same inside result for either winding.
        /// </summary>
        public CarParkRegion Transposed()
        {
            Func<IList<LayPt>, List<LayPt>> map = l =>
            {
                var o = new List<LayPt>(l.Count);
                foreach (var p in l) o.Add(new LayPt(p.Y, p.X));
                return o;
            };
            var holes = new List<IList<LayPt>>();
            foreach (var h in Holes) holes.Add(map(h));
            return new CarParkRegion(map(Outer), holes);
        }
    }

    /// <summary>Rotated placement frame: local X runs along the module (parking) axis,
    /// local Y is the in/out axis. Rows live at constant local-Y bands.</summary>
    public struct CarParkFrame
    {
        public LayPt Centre;
        public double AngleDeg;
        const double Rad = CarParkGeom.Rad;
        /// <summary>
        /// The cosine and sine are computed once in the constructor and reused by every mapping.
        /// </summary>
        private readonly double _c, _s;

        public CarParkFrame(LayPt centre, double angleDeg)
        {
            Centre = centre;
            AngleDeg = angleDeg;
            _c = Math.Cos(angleDeg * Rad);
            _s = Math.Sin(angleDeg * Rad);
        }

        /// <summary>
        /// ToFrame undoes the rotation that ToWorld applies. At 90 degrees, a world offset of (1,0)
        /// maps to (0,-1), and ToWorld maps it back to (1,0).
        /// </summary>
        public LayPt ToFrame(LayPt w)
        {
            double dx = w.X - Centre.X, dy = w.Y - Centre.Y;
            return new LayPt(dx * _c + dy * _s, -dx * _s + dy * _c);
        }

        public LayPt ToWorld(LayPt f)
        {
            return new LayPt(Centre.X + f.X * _c - f.Y * _s,
                             Centre.Y + f.X * _s + f.Y * _c);
        }

        public LayPt DirToFrame(LayPt d) => new LayPt(d.X * _c + d.Y * _s, -d.X * _s + d.Y * _c);
        public LayPt DirToWorld(LayPt d) => new LayPt(d.X * _c - d.Y * _s, d.X * _s + d.Y * _c);

        public List<LayPt> ToFrame(IList<LayPt> w) { var o = new List<LayPt>(w.Count); foreach (var p in w) o.Add(ToFrame(p)); return o; }
        public List<LayPt> ToWorld(IList<LayPt> f) { var o = new List<LayPt>(f.Count); foreach (var p in f) o.Add(ToWorld(p)); return o; }
    }
}
