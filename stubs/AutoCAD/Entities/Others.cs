// Stand-in for the AutoCAD API: the less used entities (2d solid, raster image and wipeout, OLE
// frame, paper-space viewport, tolerance frame, leader, spline, old-style 2d and 3d polylines).
// Each keeps what it is given and reads as its outline for extents and intersections.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A filled triangle or quadrilateral; corners 0-1-3-2 run round its edge.</summary>
    public partial class Solid
    {
        readonly Point3d[] _pts = new Point3d[4];
        public Solid() { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) : this(pointer1, pointer2, pointer3, pointer3) { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _pts[0] = pointer1; _pts[1] = pointer2; _pts[2] = pointer3; _pts[3] = pointer4; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Thickness { get; set; }
        public Point3d GetPointAt(short index) { Check(index); return _pts[index]; }
        public void SetPointAt(short index, Point3d value) { Check(index); AssertWriteEnabled(); _pts[index] = value; }
        static void Check(int i) { if (i < 0 || i > 3) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex); }
        internal override List<Piece> Pieces() => new List<Piece>
            { new LinePiece(_pts[0], _pts[1]), new LinePiece(_pts[1], _pts[3]), new LinePiece(_pts[3], _pts[2]), new LinePiece(_pts[2], _pts[0]) };
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            for (int i = 0; i < 4; i++) _pts[i] = _pts[i].TransformBy(transform);
            Normal = Carry(Normal, transform);
        }
    }

    /// <summary>A picture placed by its lower-left corner and two edge vectors.</summary>
    public partial class RasterImage
    {
        public RasterImage() { }
        public ObjectId ImageDefId { get; set; }
        public CoordinateSystem3d Orientation { get; set; } = new CoordinateSystem3d(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public bool ShowImage { get; set; } = true;
        public bool ImageTransparency { get; set; }

        /// <summary>Ties the image to its definition (the definition's reactor list learns of it).</summary>
        public void AssociateRasterDef(RasterImageDef imageDef)
        {
            AssertWriteEnabled();
            ImageDefId = imageDef.ObjectId;
            if (!ObjectId.IsNull) imageDef.AddPersistentReactor(ObjectId);
        }

        List<Point3d> Frame()
        {
            var o = Orientation;
            return new List<Point3d> { o.Origin, o.Origin + o.Xaxis, o.Origin + o.Xaxis + o.Yaxis, o.Origin + o.Yaxis };
        }

        /// <summary>The outline as a closed run of points (the last repeats the first).</summary>
        public Point3dCollection GetVertices()
        {
            // The outline is always the whole image frame, because this stub keeps no clip
            // boundary. AutoCAD instead returns the clip boundary's vertices when the image is
            // clipped.
            var r = new Point3dCollection();
            foreach (var p in Frame()) r.Add(p);
            r.Add(Orientation.Origin);
            return r;
        }
        internal override List<Piece> Pieces()
        {
            var v = GetVertices(); var ps = new List<Piece>();
            for (int i = 0; i + 1 < v.Count; i++) ps.Add(new LinePiece(v[i], v[i + 1]));
            return ps;
        }
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var o = Orientation;
            Orientation = new CoordinateSystem3d(o.Origin.TransformBy(transform), o.Xaxis.TransformBy(transform), o.Yaxis.TransformBy(transform));
        }
    }

    /// <summary>A mask: a frame that hides what lies under it.</summary>
    public partial class Wipeout
    {
        public Wipeout() { }
    }

    public partial class Ole2Frame
    {
        public Ole2Frame() { }
        public Rectangle3d Position { get; set; }
        internal override List<Piece> Pieces()
        {
            var r = Position;
            return new List<Piece> { new LinePiece(r.LowerLeft, r.LowerRight), new LinePiece(r.LowerRight, r.UpperRight), new LinePiece(r.UpperRight, r.UpperLeft), new LinePiece(r.UpperLeft, r.LowerLeft) };
        }
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var r = Position;
            Position = new Rectangle3d(r.UpperLeft.TransformBy(transform), r.UpperRight.TransformBy(transform), r.LowerLeft.TransformBy(transform), r.LowerRight.TransformBy(transform));
        }
    }

    /// <summary>A paper-space window onto model space: its box on paper and the view it shows.</summary>
    public partial class Viewport
    {
        List<ObjectId> _frozen = new List<ObjectId>();
        public Viewport() { }
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; } = 1;
        public double Height { get; set; } = 1;
        public Point2d ViewCenter { get; set; }
        public Point3d ViewTarget { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewHeight { get; set; } = 1;
        public double TwistAngle { get; set; }
        /// <summary>Off when made, as in the host, until it is turned on.</summary>
        public bool On { get; set; }
        public bool Locked { get; set; }
        public bool PerspectiveOn { get; set; }
        public bool NonRectClipOn { get; set; }
        public ObjectId NonRectClipEntityId { get; set; }
        public ObjectId UcsId { get; private set; }
        public AnnotationScale AnnotationScale { get; set; }

        /// <summary>Paper units per model unit: the box's height over the height of the view.</summary>
        public double CustomScale
        {
            get => ViewHeight > 0 ? Height / ViewHeight : 1;
            set { if (value > 0) ViewHeight = Height / value; }
        }

        /// <summary>The viewport's number in its layout (1 is the layout's own paper viewport); -1 when
        /// it is not in a layout or is off.</summary>
        public int Number
        {
            get
            {
                var btr = Symbols.Open(OwnerId) as BlockTableRecord;
                if (btr == null || !On) return -1;
                int n = 0;
                foreach (ObjectId id in btr)
                    if (Symbols.Open(id) is Viewport v) { n++; if (ReferenceEquals(v, this)) return n; }
                return -1;
            }
        }

        public void FreezeLayersInViewport(IEnumerator layerIds)
        {
            AssertWriteEnabled();
            while (layerIds.MoveNext()) if (layerIds.Current is ObjectId id && !_frozen.Contains(id)) _frozen.Add(id);
        }
        public void ThawLayersInViewport(IEnumerator layerIds)
        {
            AssertWriteEnabled();
            while (layerIds.MoveNext()) if (layerIds.Current is ObjectId id) _frozen.Remove(id);
        }
        public bool IsLayerFrozenInViewport(ObjectId layerId) => _frozen.Contains(layerId);
        public ObjectIdCollection GetFrozenLayers()
        {
            var r = new ObjectIdCollection();
            foreach (var id in _frozen) if (!id.IsErased) r.Add(id);
            return r;
        }
        public void SetUcs(ObjectId ucsId) { AssertWriteEnabled(); UcsId = ucsId; }

        internal override List<Piece> Pieces()
        {
            var x = new Vector3d(Width / 2, 0, 0); var y = new Vector3d(0, Height / 2, 0);
            Point3d a = CenterPoint - x - y, b = CenterPoint + x - y, c = CenterPoint + x + y, d = CenterPoint - x + y;
            return new List<Piece> { new LinePiece(a, b), new LinePiece(b, c), new LinePiece(c, d), new LinePiece(d, a) };
        }
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            double s = ScaleIn(Vector3d.ZAxis, transform);
            CenterPoint = CenterPoint.TransformBy(transform); Width *= s; Height *= s;
        }
    }

    /// <summary>A geometric tolerance frame: its text (with the frame codes) at a point.</summary>
    public partial class FeatureControlFrame
    {
        public FeatureControlFrame() { }
        public string Text { get; set; } = "";
        public Point3d Location { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public ObjectId DimensionStyle { get; set; }
        /// <summary>
        /// The frame reads as a single point at Location, so its extents have no size and it meets
        /// other curves only at that point. In AutoCAD the extents take in the drawn boxes and text
        /// of the frame.
        /// </summary>
        internal override List<Piece> Pieces() => new List<Piece> { new LinePiece(Location, Location) };
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            Location = Location.TransformBy(transform); Direction = Direction.TransformBy(transform).GetNormal(); Normal = Carry(Normal, transform);
        }
    }

    /// <summary>An old-style leader: a run of vertices from the arrow to the note.</summary>
    public partial class Leader
    {
        List<Point3d> _v = new List<Point3d>();
        public Leader() { }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        internal override Vector3d PlaneNormal => Normal;
        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            for (int i = 0; i + 1 < _v.Count; i++) ps.Add(new LinePiece(_v[i], _v[i + 1]) { P0 = i });
            if (_v.Count == 1) ps.Add(new LinePiece(_v[0], _v[0]) { F1 = 0 });
            return ps;
        }
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            for (int i = 0; i < _v.Count; i++) _v[i] = _v[i].TransformBy(transform);
            Normal = Carry(Normal, transform);
        }
    }

    /// <summary>A NURBS curve: control points, knots, weights and degree; walked as short chords.</summary>
    public partial class Spline
    {
        List<Point3d> _ctrl = new List<Point3d>();
        List<double> _knots = new List<double>(), _weights = new List<double>();
        int _degree = 3;

        public Spline() { }
        internal override bool IsClosedCurve => _ctrl.Count > 2 && _ctrl[0].IsEqualTo(_ctrl[_ctrl.Count - 1]);

        /// <summary>The point at knot value u (de Boor's algorithm, weighted when rational).</summary>
        Point3d At(double u)
        {
            int p = _degree, n = _ctrl.Count;
            if (n == 0) return Point3d.Origin;
            if (_knots.Count != n + p + 1) return _ctrl[Math.Min(n - 1, Math.Max(0, (int)Math.Round(u)))];
            int k = p;
            while (k < n - 1 && u >= _knots[k + 1]) k++;
            var d = new double[p + 1][];
            for (int j = 0; j <= p; j++)
            {
                var c = _ctrl[j + k - p]; double w = _weights.Count == n ? _weights[j + k - p] : 1;
                d[j] = new[] { c.X * w, c.Y * w, c.Z * w, w };
            }
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double den = _knots[j + 1 + k - r] - _knots[j + k - p];
                    double a = den == 0 ? 0 : (u - _knots[j + k - p]) / den;
                    for (int q = 0; q < 4; q++) d[j][q] = (1 - a) * d[j - 1][q] + a * d[j][q];
                }
            var e = d[p]; double ww = e[3] == 0 ? 1 : e[3];
            return new Point3d(e[0] / ww, e[1] / ww, e[2] / ww);
        }
        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            int n = _ctrl.Count, p = _degree;
            if (n < 2) return ps;
            double u0 = _knots.Count == n + p + 1 ? _knots[p] : 0, u1 = _knots.Count == n + p + 1 ? _knots[n] : n - 1;
            // The curve is walked as chords, 16 for each control-point span and never fewer than
            // 16 in all. For example, 5 control points give 64 chords. Lengths, areas, extents and
            // intersections therefore come from the chords and fall slightly inside the true
            // curve, which AutoCAD measures on the curve itself.
            int steps = Math.Max(16, (n - 1) * 16);
            for (int i = 0; i < steps; i++)
            {
                double a = u0 + (u1 - u0) * i / steps, b = u0 + (u1 - u0) * (i + 1) / steps;
                ps.Add(new LinePiece(At(a), At(b)) { P0 = a, K = b - a });
            }
            return ps;
        }
        public override Point3d GetPointAtParameter(double value) => At(value);
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            for (int i = 0; i < _ctrl.Count; i++) _ctrl[i] = _ctrl[i].TransformBy(transform);
        }
    }

    /// <summary>An old-style 2d polyline: vertices with bulges in the plane of its normal.</summary>
    public partial class Polyline2d
    {
        List<Point2d> _pts = new List<Point2d>();
        List<double> _bulges = new List<double>();
        bool _closed;
        public Polyline2d() { }
        public new bool Closed { get => _closed; set { AssertWriteEnabled(); _closed = value; } }
        internal override bool IsClosedCurve => _closed;
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        internal override Vector3d PlaneNormal => Normal;
        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            int n = _pts.Count, segs = n < 2 ? 0 : _closed ? n : n - 1;
            for (int i = 0; i < segs; i++) { var p = Geo.Segment(_pts[i], _pts[(i + 1) % n], _bulges[i], Elevation, Normal); p.P0 = i; ps.Add(p); }
            return ps;
        }
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            var n2 = Carry(Normal, transform); bool mirror = Geo.Det(transform) < 0;
            for (int i = 0; i < _pts.Count; i++)
            {
                var o = Geo.WcsToOcs(Geo.OcsToWcs(_pts[i].X, _pts[i].Y, Elevation, Normal).TransformBy(transform), n2);
                _pts[i] = new Point2d(o.X, o.Y); if (mirror) _bulges[i] = -_bulges[i];
                if (i == 0) Elevation = o.Z;
            }
            Normal = n2;
        }
    }

    /// <summary>A 3d polyline: straight segments between 3d vertices.</summary>
    public partial class Polyline3d
    {
        List<Point3d> _pts = new List<Point3d>();
        bool _closed;
        public Polyline3d() { }
        public new bool Closed { get => _closed; set { AssertWriteEnabled(); _closed = value; } }
        internal override bool IsClosedCurve => _closed;
        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            int n = _pts.Count, segs = n < 2 ? 0 : _closed ? n : n - 1;
            for (int i = 0; i < segs; i++) ps.Add(new LinePiece(_pts[i], _pts[(i + 1) % n]) { P0 = i });
            return ps;
        }
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            for (int i = 0; i < _pts.Count; i++) _pts[i] = _pts[i].TransformBy(transform);
        }
    }
}
