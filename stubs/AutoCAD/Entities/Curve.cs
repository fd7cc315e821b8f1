// Stand-in for the AutoCAD API: Curve, the base of lines, arcs, circles, polylines, ... Every
// query is answered on the pieces the curve reads as (see Pieces.cs); the parameter is the one
// each curve type defines (distance on a line, angle on an arc, vertex index on a polyline).
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Curve
    {
        internal override List<Piece> Pieces() => new List<Piece>();

        List<Piece> Walk()
        {
            var ps = Pieces();
            if (ps.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.DegenerateGeometry);
            return ps;
        }
        double Slack(List<Piece> ps) { double l = 0; foreach (var p in ps) if (!p.IsInfinite) l += p.Length; return 1e-8 * Math.Max(1, l); }

        public virtual Point3d StartPoint { get => Walk()[0].Start; set => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get { var ps = Walk(); return ps[ps.Count - 1].End; } set => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable); }
        public virtual double StartParam => Walk()[0].P0;
        public virtual double EndParam { get { var ps = Walk(); return ps[ps.Count - 1].P1; } }
        /// <summary>Whether the curve comes back to its start (a polyline says so by its flag).</summary>
        internal virtual bool IsClosedCurve => false;
        public bool Closed => IsClosedCurve;
        /// <summary>The normal of the plane the curve lies in.</summary>
        internal virtual Vector3d PlaneNormal => Vector3d.ZAxis;

        /// <summary>The area a closed curve encloses (an open curve is closed by the chord back to its start).</summary>
        public virtual double Area => Geo.Area(Walk());

        public Plane GetPlane() => new Plane(StartPoint, PlaneNormal);

        public virtual Point3d GetPointAtParameter(double value)
        {
            var ps = Walk();
            CheckParam(ps, value);
            return Geo.PointAtParam(ps, value);
        }
        public virtual double GetParameterAtPoint(Point3d point)
        {
            var ps = Walk();
            var p = Geo.Closest(ps, point, false, out double f);
            if (p.At(f).DistanceTo(point) > Slack(ps)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            return p.ParamAt(f);
        }
        public virtual double GetDistanceAtParameter(double value)
        {
            var ps = Walk();
            CheckParam(ps, value);
            return Geo.DistAtParam(ps, value);
        }
        public virtual double GetParameterAtDistance(double dist)
        {
            var ps = Walk();
            double len = Geo.Length(ps);
            if (dist < -Slack(ps) || (!double.IsInfinity(len) && dist > len + Slack(ps))) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            return Geo.ParamAtDist(ps, Math.Max(0, double.IsInfinity(len) ? dist : Math.Min(len, dist)));
        }
        public Point3d GetPointAtDist(double value) => GetPointAtParameter(Clip(GetParameterAtDistance(value)));
        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(Clip(GetParameterAtPoint(point)));

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            var p = Geo.Closest(Walk(), givenPoint, extend, out double f);
            return p.At(f);
        }
        /// <summary>The point nearest to the given one as seen along a direction (e.g. in plan along Z).</summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend)
        {
            var p = Geo.Closest(Walk(), givenPoint, extend, out double f, direction);
            return p.At(f);
        }

        public Vector3d GetFirstDerivative(double value)
        {
            var ps = Walk();
            CheckParam(ps, value);
            return Geo.DerivAtParam(ps, value);
        }
        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));

        public virtual DBObjectCollection GetOffsetCurves(double offsetDist) => throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);
        /// <summary>An offset in the plane of the given normal: the plain offset, sided as that normal sees it.</summary>
        public DBObjectCollection GetOffsetCurvesGivenPlaneNormal(Vector3d planeNormal, double offsetDist)
        {
            double s = PlaneNormal.DotProduct(planeNormal) < 0 ? -1 : 1;
            return GetOffsetCurves(offsetDist * s);
        }

        void CheckParam(List<Piece> ps, double value)
        {
            double p0 = ps[0].P0, p1 = ps[ps.Count - 1].P1, eps = 1e-9 * Math.Max(1, Math.Abs(p1 - p0));
            if (double.IsInfinity(p1 - p0)) return;
            if (value < p0 - eps || value > p1 + eps) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
        }
        double Clip(double param)
        {
            var ps = Walk();
            double p0 = ps[0].P0, p1 = ps[ps.Count - 1].P1;
            return double.IsInfinity(p1 - p0) ? param : Math.Max(p0, Math.Min(p1, param));
        }
    }
}
