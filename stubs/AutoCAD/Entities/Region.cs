// Stand-in for the AutoCAD API: Region, a flat area bounded by closed loops. The loops are kept as
// polygons in the region's plane (arcs walked as short chords) and the boolean operations run
// through the Clipper2 polygon library.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Clipper2Lib;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Region
    {
        const int Precision = 8;
        List<List<Point2d>> _loops = new List<List<Point2d>>();   // in the OCS of the normal, at the elevation
        double _elevation;

        public Region() { }

        public Vector3d Normal { get; private set; } = Vector3d.ZAxis;
        public bool IsNull => _loops.Count == 0;
        public double Area => Math.Abs(Clipper.Area(Paths()));

        /// <summary>One region for each closed loop the curves make: a closed curve alone, or open
        /// curves joined end to end.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var result = new DBObjectCollection();
            var open = new List<List<Piece>>();
            foreach (DBObject o in curveSegments)
            {
                var c = o as Curve;
                if (c == null) throw new Runtime.Exception(Runtime.ErrorStatus.NotAnEntity, "Regions are made from curves.");
                var ps = c.Pieces();
                if (ps.Count == 0) continue;
                if (c.Closed || ps[0].Start.DistanceTo(ps[ps.Count - 1].End) < 1e-9) result.Add(FromLoop(ps, c.PlaneNormal, c));
                else open.Add(ps);
            }
            // open curves chained end to end; a chain that comes back to its start makes a region
            foreach (var chain in Geo.Chains(open))
                if (chain[0].Start.DistanceTo(chain[chain.Count - 1].End) <= 1e-8) result.Add(FromLoop(chain, Vector3d.ZAxis, null));
            return result;
        }

        static Region FromLoop(List<Piece> ps, Vector3d normal, Entity look)
        {
            // a region lies in its curve's plane facing up (a curve whose normal points down gives an
            // up-facing region), so regions made in one plane meet in the same coordinates
            var r = new Region { Normal = normal.Z < 0 ? -normal.GetNormal() : normal.GetNormal() };
            if (look != null) r.SetPropertiesFrom(look);
            var pts = new List<Point2d>();
            foreach (var p in ps)
            {
                int n = p is ArcPiece a ? Chords(a) : 1;
                for (int i = 0; i < n; i++)
                {
                    var o = Geo.WcsToOcs(p.At(p.F0 + (p.F1 - p.F0) * i / n), r.Normal);
                    pts.Add(new Point2d(o.X, o.Y)); r._elevation = o.Z;
                }
            }
            r._loops.Add(pts);
            r.SetPaths(Clipper.BooleanOp(ClipType.Union, r.Paths(), new PathsD(), FillRule.NonZero, Precision));
            return r;
        }
        // enough chords that none strays more than a hundred-thousandth of the radius from the arc
        static int Chords(ArcPiece a) => Math.Max(4, (int)Math.Ceiling(Math.Abs(a.Sweep * (a.F1 - a.F0)) / (2 * Math.Acos(1 - 1e-5))));

        PathsD Paths()
        {
            var r = new PathsD();
            foreach (var l in _loops) { var p = new PathD(); foreach (var q in l) p.Add(new PointD(q.X, q.Y)); r.Add(p); }
            return r;
        }
        void SetPaths(PathsD paths)
        {
            _loops = new List<List<Point2d>>();
            foreach (var p in paths) { var l = new List<Point2d>(); foreach (var q in p) l.Add(new Point2d(q.x, q.y)); if (l.Count >= 3) _loops.Add(l); }
        }

        /// <summary>Unites, intersects or subtracts the other region into this one; the other is left empty.</summary>
        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            AssertWriteEnabled();
            var type = operation == BooleanOperationType.BoolUnite ? ClipType.Union
                     : operation == BooleanOperationType.BoolIntersect ? ClipType.Intersection : ClipType.Difference;
            if (IsNull && operation == BooleanOperationType.BoolUnite) { Normal = otherRegion.Normal; _elevation = otherRegion._elevation; }
            SetPaths(Clipper.BooleanOp(type, Paths(), otherRegion.Paths(), FillRule.NonZero, Precision));
            otherRegion._loops = new List<List<Point2d>>();
        }

        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            foreach (var l in _loops)
                for (int i = 0; i < l.Count; i++)
                {
                    Point2d a = l[i], b = l[(i + 1) % l.Count];
                    ps.Add(new LinePiece(Geo.OcsToWcs(a.X, a.Y, _elevation, Normal), Geo.OcsToWcs(b.X, b.Y, _elevation, Normal)));
                }
            return ps;
        }

        /// <summary>The boundary edges, as lines.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var p in Pieces())
            {
                var l = new Line(p.Start, p.End) { Normal = Normal };
                l.SetPropertiesFrom(this);
                entitySet.Add(l);
            }
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var n2 = Carry(Normal, transform);
            double z = _elevation;
            var loops = new List<List<Point2d>>();
            foreach (var l in _loops)
            {
                var m = new List<Point2d>();
                foreach (var q in l)
                {
                    var o = Geo.WcsToOcs(Geo.OcsToWcs(q.X, q.Y, _elevation, Normal).TransformBy(transform), n2);
                    m.Add(new Point2d(o.X, o.Y)); z = o.Z;
                }
                loops.Add(m);
            }
            _loops = loops; _elevation = z; Normal = n2;
        }
    }
}
