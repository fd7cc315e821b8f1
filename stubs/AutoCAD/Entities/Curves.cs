// Stand-in for the AutoCAD API: the simple curves (Line, Arc, Circle, Ellipse, Ray, Xline) and the
// point entity. Each keeps what it is given and reads as pieces for the shared curve work.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Line
    {
        Point3d _start, _end;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _start = pointer1; _end = pointer2; }

        public override Point3d StartPoint { get => _start; set { AssertWriteEnabled(); _start = value; } }
        public override Point3d EndPoint { get => _end; set { AssertWriteEnabled(); _end = value; } }
        /// <summary>
        /// Unlike the StartPoint and EndPoint setters here, and unlike AutoCAD, which throws
        /// eNotOpenForWrite, the Normal and Thickness setters make no write check, so they change a
        /// line that is open only for read.
        /// </summary>
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double Length => _start.DistanceTo(_end);
        public double Angle => Geo.AngleInOcs(_end - _start, Normal);
        internal override Vector3d PlaneNormal => Normal;

        // the parameter runs from 0 at the start to the length at the end
        internal override List<Piece> Pieces() => new List<Piece> { new LinePiece(_start, _end) { K = Length > 0 ? Length : 1 } };

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            _start = _start.TransformBy(transform); _end = _end.TransformBy(transform);
            Normal = Carry(Normal, transform);
        }

        /// <summary>A parallel line; a positive distance goes to the right of start→end (seen down the normal).</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            var d = _end - _start;
            if (d.Length < 1e-12) throw new Runtime.Exception(Runtime.ErrorStatus.DegenerateGeometry);
            var side = d.CrossProduct(Normal).GetNormal() * offsetDist;
            var l = new Line(_start + side, _end + side) { Normal = Normal, Thickness = Thickness };
            l.SetPropertiesFrom(this);
            return new DBObjectCollection { l };
        }
    }

    public partial class Arc
    {
        double _start, _end;
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        { Center = center; Normal = normal.GetNormal(); Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }

        /// <summary>
        /// None of the arc's property setters checks that the arc is open for write; AutoCAD throws
        /// eNotOpenForWrite when an entity open only for read is changed.
        /// </summary>
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public double StartAngle { get => _start; set => _start = Geo.Norm(value); }
        public double EndAngle { get => _end; set => _end = Geo.Norm(value); }
        /// <summary>The angle swept counterclockwise (about the normal) from start to end.</summary>
        public double TotalAngle { get { double t = Geo.Norm(_end - _start); return t < 1e-14 ? 2 * Math.PI : t; } }
        public double Length => TotalAngle * Radius;
        internal override Vector3d PlaneNormal => Normal;

        internal override List<Piece> Pieces() =>
            new List<Piece> { new ArcPiece(Center, Geo.OcsX(Normal), Geo.OcsY(Normal), Radius, _start, TotalAngle) { P0 = _start, K = TotalAngle } };

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            Point3d s = StartPoint.TransformBy(transform), e = EndPoint.TransformBy(transform);
            Radius *= ScaleIn(Normal, transform);
            Center = Center.TransformBy(transform);
            Normal = Carry(Normal, transform);
            // a mirror turns the arc round: it then runs from the old end to the old start
            if (Geo.Det(transform) < 0) { var t = s; s = e; e = t; }
            _start = Geo.AngleInOcs(s - Center, Normal); _end = Geo.AngleInOcs(e - Center, Normal);
        }

        /// <summary>A concentric arc; a positive distance goes outwards.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            if (Radius + offsetDist <= 1e-12) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidOffset);
            var a = new Arc(Center, Normal, Radius + offsetDist, _start, _end) { Thickness = Thickness };
            a.SetPropertiesFrom(this);
            return new DBObjectCollection { a };
        }
    }

    public partial class Circle
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal.GetNormal(); Radius = radius; }

        /// <summary>
        /// As with the arc, these setters make no write check, unlike AutoCAD, which refuses
        /// changes to a circle open only for read.
        /// </summary>
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        internal override bool IsClosedCurve => true;
        internal override Vector3d PlaneNormal => Normal;

        internal override List<Piece> Pieces() =>
            new List<Piece> { new ArcPiece(Center, Geo.OcsX(Normal), Geo.OcsY(Normal), Radius, 0, 2 * Math.PI) { K = 2 * Math.PI } };

        public override double Area => Math.PI * Radius * Radius;

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            Radius *= ScaleIn(Normal, transform);
            Center = Center.TransformBy(transform);
            Normal = Carry(Normal, transform);
        }

        /// <summary>A concentric circle; a positive distance goes outwards.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            if (Radius + offsetDist <= 1e-12) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidOffset);
            var c = new Circle(Center, Normal, Radius + offsetDist) { Thickness = Thickness };
            c.SetPropertiesFrom(this);
            return new DBObjectCollection { c };
        }
    }

    public partial class Ellipse
    {
        double _p0, _p1 = 2 * Math.PI;
        public Ellipse() { }
        public Ellipse(Point3d center, Vector3d unitNormal, Vector3d majorAxis, double radiusRatio, double startAngle, double endAngle)
        {
            Center = center; Normal = unitNormal.GetNormal(); MajorAxis = majorAxis; RadiusRatio = radiusRatio;
            StartAngle = startAngle; EndAngle = endAngle;
        }

        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        /// <summary>From the centre to the end of the major axis (its length is the major radius).</summary>
        public Vector3d MajorAxis { get; set; } = Vector3d.XAxis;
        public double RadiusRatio { get; set; } = 1;
        internal Vector3d MinorAxis => Normal.CrossProduct(MajorAxis).GetNormal() * (MajorAxis.Length * RadiusRatio);
        public double MajorRadius => MajorAxis.Length;
        internal override Vector3d PlaneNormal => Normal;

        // angles are measured from the major axis; the parameter is the eccentric angle behind them
        public double StartAngle { get => AngleOf(_p0); set => _p0 = ParamOf(value); }
        public double EndAngle { get => AngleOf(_p1); set { _p1 = ParamOf(value); if (_p1 <= _p0 + 1e-14) _p1 += 2 * Math.PI; } }
        public override double StartParam => _p0;
        public override double EndParam => _p1;
        internal override bool IsClosedCurve => _p1 - _p0 >= 2 * Math.PI - 1e-12;
        double AngleOf(double p) => Geo.Norm(Math.Atan2(RadiusRatio * Math.Sin(p), Math.Cos(p)));
        double ParamOf(double a) => Geo.Norm(Math.Atan2(Math.Sin(a) / RadiusRatio, Math.Cos(a)));
        Point3d At(double p) => Center + MajorAxis * Math.Cos(p) + MinorAxis * Math.Sin(p);

        public override Point3d GetPointAtParameter(double value) => At(value);
        public override double Area => IsClosedCurve ? Math.PI * MajorRadius * MajorRadius * RadiusRatio : base.Area;

        // walked as short chords, each covering an even step of the parameter
        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            // Lengths, distances and parameters at distances therefore come from these chords,
            // about 128 per full turn and at least 8, so they come close to AutoCAD's true ellipse
            // without matching it exactly.
            int n = Math.Max(8, (int)Math.Ceiling((_p1 - _p0) / (2 * Math.PI) * 128));
            for (int i = 0; i < n; i++)
            {
                double a = _p0 + (_p1 - _p0) * i / n, b = _p0 + (_p1 - _p0) * (i + 1) / n;
                ps.Add(new LinePiece(At(a), At(b)) { P0 = a, K = b - a });
            }
            return ps;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var minor = MinorAxis.TransformBy(transform);
            MajorAxis = MajorAxis.TransformBy(transform);
            Center = Center.TransformBy(transform);
            Normal = Carry(Normal, transform);
            if (MajorAxis.Length > 0) RadiusRatio = minor.Length / MajorAxis.Length;
            if (Geo.Det(transform) < 0) { double p0 = _p0; _p0 = Geo.Norm(-_p1); _p1 = _p0 + (_p1 - p0); }
        }
    }

    public partial class Ray
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;

        internal override List<Piece> Pieces() => new List<Piece> { new LinePiece(BasePoint, UnitDir.GetNormal(), 0, double.PositiveInfinity) };
        public override Extents3d GeometricExtents => throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            BasePoint = BasePoint.TransformBy(transform); UnitDir = UnitDir.TransformBy(transform).GetNormal();
        }
    }

    public partial class Xline
    {
        public Point3d BasePoint { get; set; }
        public Vector3d UnitDir { get; set; } = Vector3d.XAxis;

        internal override List<Piece> Pieces() =>
            new List<Piece> { new LinePiece(BasePoint, UnitDir.GetNormal(), double.NegativeInfinity, double.PositiveInfinity) };
        public override Extents3d GeometricExtents => throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            BasePoint = BasePoint.TransformBy(transform); UnitDir = UnitDir.TransformBy(transform).GetNormal();
        }
    }

    public partial class DBPoint
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }

        internal override List<Piece> Pieces() => new List<Piece> { new LinePiece(Position, Position) };
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            Position = Position.TransformBy(transform); Normal = Carry(Normal, transform);
        }
    }
}
