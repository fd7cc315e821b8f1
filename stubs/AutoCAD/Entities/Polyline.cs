// Stand-in for the AutoCAD API: the lightweight Polyline. Vertices are 2d points in the plane of
// the normal (its object coordinate system) at the polyline's elevation; each vertex carries the
// bulge (tan of a quarter of the arc's sweep, negative when clockwise) and the widths of the
// segment that starts there. The parameter runs 0, 1, 2, ... at the vertices.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Polyline
    {
        internal sealed class Vertex
        {
            public Point2d Pt; public double Bulge, StartWidth, EndWidth;
            public Vertex Copy() => (Vertex)MemberwiseClone();
        }
        internal List<Vertex> _v = new List<Vertex>();
        bool _closed;

        public Polyline() { }
        public Polyline(int vertices) { _v.Capacity = Math.Max(0, vertices); }

        public new bool Closed { get => _closed; set => _closed = value; }
        internal override bool IsClosedCurve => _closed;
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public bool Plinegen { get; set; }
        public int NumberOfVertices => _v.Count;
        public double Length => Geo.Length(Pieces());
        internal override Vector3d PlaneNormal => Normal;

        /// <summary>The width of every segment; setting it makes all segments that wide.</summary>
        public double ConstantWidth
        {
            // The getter reads only the first vertex's start width, so it returns a number even
            // when the segments have different widths, and 0 when there are no vertices. AutoCAD's
            // ConstantWidth raises an error when the width is not constant.
            get => _v.Count == 0 ? 0 : _v[0].StartWidth;
            set { foreach (var v in _v) { v.StartWidth = value; v.EndWidth = value; } }
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > _v.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            _v.Insert(index, new Vertex { Pt = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }
        public void RemoveVertexAt(int index) { Check(index); _v.RemoveAt(index); }
        public void SetPointAt(int index, Point2d pt) { Check(index); _v[index].Pt = pt; }
        public void SetBulgeAt(int index, double bulge) { Check(index); _v[index].Bulge = bulge; }
        public double GetBulgeAt(int index) { Check(index); return _v[index].Bulge; }
        public Point2d GetPoint2dAt(int index) { Check(index); return _v[index].Pt; }
        public Point3d GetPoint3dAt(int index) { Check(index); return Geo.OcsToWcs(_v[index].Pt.X, _v[index].Pt.Y, Elevation, Normal); }
        void Check(int index) { if (index < 0 || index >= _v.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex); }

        int SegmentCount => _v.Count < 2 ? 0 : _closed ? _v.Count : _v.Count - 1;
        Point2d Next(int index) => _v[(index + 1) % _v.Count].Pt;

        /// <summary>Arc for a curved segment, Line for a straight one, Point/Empty at the end of an open polyline.</summary>
        public SegmentType GetSegmentType(int index)
        {
            Check(index);
            if (index >= SegmentCount) return _v.Count == 1 ? SegmentType.Point : SegmentType.Empty;
            if (_v[index].Pt.GetDistanceTo(Next(index)) < 1e-12) return SegmentType.Coincident;
            return _v[index].Bulge != 0 ? SegmentType.Arc : SegmentType.Line;
        }
        public LineSegment2d GetLineSegment2dAt(int index)
        {
            if (GetSegmentType(index) != SegmentType.Line) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            return new LineSegment2d(_v[index].Pt, Next(index));
        }
        public CircularArc2d GetArcSegment2dAt(int index)
        {
            if (GetSegmentType(index) != SegmentType.Arc) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            return new CircularArc2d(_v[index].Pt, Next(index), _v[index].Bulge, false);
        }
        public CircularArc3d GetArcSegmentAt(int index)
        {
            if (GetSegmentType(index) != SegmentType.Arc) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            var a = (ArcPiece)Segment(index);
            return new CircularArc3d(a.Start, a.At(0.5), a.End);
        }

        Piece Segment(int i)
        {
            var p = Geo.Segment(_v[i].Pt, Next(i), _v[i].Bulge, Elevation, Normal);
            p.P0 = i; p.K = 1;
            return p;
        }
        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            int n = SegmentCount;
            for (int i = 0; i < n; i++) ps.Add(Segment(i));
            if (n == 0 && _v.Count == 1) { var p = GetPoint3dAt(0); ps.Add(new LinePiece(p, p) { F1 = 0 }); }
            return ps;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var pts = new List<Point3d>();
            for (int i = 0; i < _v.Count; i++) pts.Add(GetPoint3dAt(i).TransformBy(transform));
            double s = ScaleIn(Normal, transform);
            Normal = Carry(Normal, transform);
            bool mirror = Geo.Det(transform) < 0;
            for (int i = 0; i < _v.Count; i++)
            {
                var o = Geo.WcsToOcs(pts[i], Normal);
                var v = _v[i];
                v.Pt = new Point2d(o.X, o.Y); v.StartWidth *= s; v.EndWidth *= s;
                if (mirror) v.Bulge = -v.Bulge;
                if (i == 0) Elevation = o.Z;
            }
            if (_v.Count == 0) Elevation = Geo.WcsToOcs(Geo.OcsToWcs(0, 0, Elevation, Normal), Normal).Z;
        }

        /// <summary>The polyline's lines and arcs, each with the polyline's properties.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < SegmentCount; i++)
            {
                Entity e;
                var p = Segment(i);
                if (p is ArcPiece a)
                {
                    double s = Geo.AngleInOcs(a.Start - a.C, Normal), t = Geo.AngleInOcs(a.End - a.C, Normal);
                    e = a.Sweep > 0 ? new Arc(a.C, Normal, a.R, s, t) : new Arc(a.C, Normal, a.R, t, s);
                    ((Arc)e).Thickness = Thickness;
                }
                else e = new Line(p.Start, p.End) { Normal = Normal, Thickness = Thickness };
                e.SetPropertiesFrom(this);
                entitySet.Add(e);
            }
        }

        /// <summary>The polyline offset sideways: a positive distance goes to the right of the
        /// direction of travel (outwards on a counterclockwise loop). Each segment is moved and the
        /// neighbours are trimmed or extended to meet.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist) => new DBObjectCollection { Offset(offsetDist) };

        /// <summary>
        /// Always builds exactly one polyline and does not trim loops where the offset crosses
        /// itself. AutoCAD's GetOffsetCurves can split such an offset and return several curves.
        /// </summary>
        Polyline Offset(double d)
        {
            // the segments that have length, moved sideways in the OCS
            var segs = new List<Seg2>();
            int n = SegmentCount;
            for (int i = 0; i < n; i++)
            {
                Point2d a = _v[i].Pt, b = Next(i);
                if (a.GetDistanceTo(b) < 1e-12) continue;
                var s = Seg2.Of(a, b, _v[i].Bulge).Moved(d);
                if (s == null) continue;
                s.Sw = _v[i].StartWidth; s.Ew = _v[i].EndWidth;
                segs.Add(s);
            }
            if (segs.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidOffset);
            int m = segs.Count;
            // where each pair of neighbours meet
            var starts = new Point2d[m]; var ends = new Point2d[m];
            for (int i = 0; i < m; i++) { starts[i] = segs[i].A; ends[i] = segs[i].B; }
            for (int i = 0; i < m; i++)
            {
                int j = i + 1;
                if (j == m) { if (!_closed) break; j = 0; }
                var meet = Seg2.Meet(segs[i], segs[j], segs[i].B, segs[j].A);
                if (meet.HasValue) { ends[i] = meet.Value; starts[j] = meet.Value; }
            }
            var pl = new Polyline();
            pl.SetPropertiesFrom(this);
            pl.Normal = Normal; pl.Elevation = Elevation; pl.Thickness = Thickness; pl.Plinegen = Plinegen; pl._closed = _closed;
            for (int i = 0; i < m; i++)
            {
                var s = segs[i];
                pl._v.Add(new Vertex { Pt = starts[i], Bulge = s.BulgeBetween(starts[i], ends[i]), StartWidth = s.Sw, EndWidth = s.Ew });
                // an open polyline, or a gap the neighbours left, keeps the end point as its own vertex
                bool last = i == m - 1;
                var nextStart = last ? (_closed ? starts[0] : ends[i]) : starts[i + 1];
                if (last && !_closed) pl._v.Add(new Vertex { Pt = ends[i], StartWidth = s.Ew, EndWidth = s.Ew });
                else if (ends[i].GetDistanceTo(nextStart) > 1e-9) pl._v.Add(new Vertex { Pt = ends[i], StartWidth = s.Ew, EndWidth = s.Ew });
            }
            return pl;
        }

        /// <summary>A straight or circular segment in the plane, for offsets.</summary>
        sealed class Seg2
        {
            public Point2d A, B; public bool IsArc; public Point2d C; public double R; public bool Ccw; public double Sw, Ew;
            public static Seg2 Of(Point2d a, Point2d b, double bulge)
            {
                if (bulge == 0) return new Seg2 { A = a, B = b };
                var arc = (ArcPiece)Geo.Segment(a, b, bulge, 0, Vector3d.ZAxis);
                return new Seg2 { A = a, B = b, IsArc = true, C = new Point2d(arc.C.X, arc.C.Y), R = arc.R, Ccw = bulge > 0 };
            }
            /// <summary>Moved to the right by d; null when an arc shrinks to nothing.</summary>
            public Seg2 Moved(double d)
            {
                if (!IsArc)
                {
                    var t = (B - A).GetNormal(); var r = new Vector2d(t.Y, -t.X) * d;
                    return new Seg2 { A = A + r, B = B + r };
                }
                double r2 = Ccw ? R + d : R - d;
                if (r2 <= 1e-12) return null;
                return new Seg2 { IsArc = true, C = C, R = r2, Ccw = Ccw, A = C + (A - C).GetNormal() * r2, B = C + (B - C).GetNormal() * r2 };
            }
            public double BulgeBetween(Point2d a, Point2d b)
            {
                if (!IsArc) return 0;
                double s = Geo.Norm(Math.Atan2(b.Y - C.Y, b.X - C.X) - Math.Atan2(a.Y - C.Y, a.X - C.X));
                if (!Ccw) s = Geo.Norm(-s);
                return Math.Tan(s / 4) * (Ccw ? 1 : -1);
            }
            /// <summary>Where the two segments (taken as whole lines and circles) meet nearest to the
            /// gap between them; null when they do not meet.</summary>
            public static Point2d? Meet(Seg2 p, Seg2 q, Point2d endP, Point2d startQ)
            {
                var cands = new List<Point2d>();
                if (!p.IsArc && !q.IsArc)
                {
                    Vector2d u = p.B - p.A, v = q.B - q.A; double den = u.X * v.Y - u.Y * v.X;
                    if (Math.Abs(den) < 1e-12 * u.Length * v.Length) return endP.GetDistanceTo(startQ) < 1e-9 ? endP : (Point2d?)null;
                    var w = q.A - p.A; double t = (w.X * v.Y - w.Y * v.X) / den;
                    return p.A + u * t;
                }
                if (p.IsArc && q.IsArc) cands.AddRange(Circles(p.C, p.R, q.C, q.R));
                else { var l = p.IsArc ? q : p; var c = p.IsArc ? p : q; cands.AddRange(LineCircle(l.A, l.B, c.C, c.R)); }
                Point2d? best = null; double bd = double.MaxValue;
                var mid = new Point2d((endP.X + startQ.X) / 2, (endP.Y + startQ.Y) / 2);
                foreach (var c in cands) { double dd = c.GetDistanceTo(mid); if (dd < bd) { bd = dd; best = c; } }
                return best;
            }
            static IEnumerable<Point2d> LineCircle(Point2d a, Point2d b, Point2d c, double r)
            {
                var d = b - a; var f = a - c;
                double A = d.X * d.X + d.Y * d.Y, B = 2 * (f.X * d.X + f.Y * d.Y), C = f.X * f.X + f.Y * f.Y - r * r, disc = B * B - 4 * A * C;
                if (A == 0 || disc < 0) yield break;
                double s = Math.Sqrt(disc);
                yield return a + d * ((-B - s) / (2 * A));
                yield return a + d * ((-B + s) / (2 * A));
            }
            static IEnumerable<Point2d> Circles(Point2d c1, double r1, Point2d c2, double r2)
            {
                double dx = c2.X - c1.X, dy = c2.Y - c1.Y, d = Math.Sqrt(dx * dx + dy * dy);
                if (d < 1e-12 || d > r1 + r2 || d < Math.Abs(r1 - r2)) yield break;
                double x = (d * d + r1 * r1 - r2 * r2) / (2 * d), h = Math.Sqrt(Math.Max(0, r1 * r1 - x * x));
                double mx = c1.X + dx * x / d, my = c1.Y + dy * x / d;
                yield return new Point2d(mx - dy * h / d, my + dx * h / d);
                yield return new Point2d(mx + dy * h / d, my - dx * h / d);
            }
        }
    }
}
