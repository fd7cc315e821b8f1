// Stand-in for the AutoCAD API: the dimension family. Each dimension keeps its defining points,
// measures from them, and draws itself (dimension and extension lines and its text) into an
// anonymous block of its database, as the host does, read through DimBlockId.
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Dimension
    {
        internal Point3d[] _p;          // the defining points, named by each kind of dimension
        Point3d? _textPos;
        [NonSerialized] ObjectId _block;
        [NonSerialized] string _drawn;  // what the block was drawn from

        internal Dimension(int points) { _p = new Point3d[points]; }
        protected Dimension() : this(0) { }

        public string DimensionText { get; set; } = "";
        public ObjectId DimensionStyle { get; set; }
        public string DimensionStyleName => Symbols.NameOf(DimensionStyle) ?? "";
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double TextRotation { get; set; }
        public Point3d TextPosition { get => _textPos ?? DefaultTextPosition; set => _textPos = value; }

        /// <summary>What the dimension measures (a length in drawing units, or an angle in radians).</summary>
        public virtual double Measurement => 0;
        internal virtual bool IsAngular => false;
        internal virtual string Prefix => "";
        internal virtual Point3d DefaultTextPosition => _p.Length > 0 ? _p[_p.Length - 1] : Point3d.Origin;
        /// <summary>The dimension's lines (pairs of points) as it draws them.</summary>
        internal virtual List<Point3d[]> Lines() => new List<Point3d[]>();

        internal override void OnDatabaseDefaults(Database db) { if (db != null) DimensionStyle = db.Dimstyle; }

        DimStyleTableRecord Style => Symbols.Open(DimensionStyle) as DimStyleTableRecord;

        /// <summary>The text shown: the measurement as the style formats it, put where "&lt;&gt;" stands
        /// in DimensionText (an empty DimensionText shows the measurement alone).</summary>
        internal string ShownText()
        {
            var st = Style;
            int dec = st != null ? st.Dimdec : 2;
            // The stub formats the value with fixed decimals in the invariant culture and takes
            // the precision from Dimdec even for angles. AutoCAD also applies the style's unit
            // format, zero suppression, decimal separator and DIMPOST text, and it takes the
            // precision of angles from DIMADEC.
            string m = IsAngular ? (Measurement * 180 / Math.PI).ToString("F" + dec, CultureInfo.InvariantCulture) + "%%d"
                                 : Prefix + (Measurement * (st != null ? st.Dimlfac : 1)).ToString("F" + dec, CultureInfo.InvariantCulture);
            string t = DimensionText ?? "";
            return t.Length == 0 ? m : t.Replace("<>", m);
        }

        /// <summary>The anonymous block the dimension is drawn in, made again whenever the dimension changed.</summary>
        public ObjectId DimBlockId
        {
            get
            {
                var db = Database;
                if (db == null) return _block;
                string now = Signature();
                if (!_block.IsNull && !_block.IsErased && now == _drawn) return _block;
                var bt = (BlockTable)db.BlockTableId.Target;
                BlockTableRecord btr;
                if (_block.IsNull || _block.IsErased)
                {
                    btr = new BlockTableRecord { Name = "*D" };
                    bt.Add(btr);
                    _block = btr.ObjectId;
                }
                else
                {
                    btr = (BlockTableRecord)_block.Target;
                    foreach (ObjectId id in btr) id.Target.Erase();
                }
                // The stub's block gets only the lines from Lines() and one MText, all on layer 0.
                // A block that AutoCAD draws for a dimension also holds arrowheads and definition
                // points on the Defpoints layer.
                foreach (var l in Lines())
                {
                    var line = new Line(l[0], l[1]) { Normal = Normal };
                    line.SetPropertiesFrom(this); line.LayerId = db.LayerZero; line.ColorIndex = 0;
                    btr.AppendEntity(line);
                }
                var st = Style;
                // A Dimscale of 0 is taken as 1 here, whereas in AutoCAD a DIMSCALE of 0 scales
                // the dimension by the paper space viewport.
                double h = (st != null ? st.Dimtxt * (st.Dimscale > 0 ? st.Dimscale : 1) : 2.5);
                var text = new MText { Contents = ShownText(), TextHeight = h, Location = TextPosition, Attachment = AttachmentPoint.MiddleCenter, Normal = Normal, Rotation = TextRotation };
                text.SetPropertiesFrom(this); text.LayerId = db.LayerZero; text.ColorIndex = 0;
                if (st != null) text.TextStyleId = st.Dimtxsty;
                btr.AppendEntity(text);
                _drawn = now;
                return _block;
            }
        }
        string Signature()
        {
            var s = new System.Text.StringBuilder();
            foreach (var p in _p) s.Append(p).Append(';');
            s.Append(TextPosition).Append(ShownText()).Append(DimensionStyle).Append(Normal).Append(TextRotation).Append(Layer);
            return s.ToString();
        }

        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            foreach (var l in Lines()) ps.Add(new LinePiece(l[0], l[1]));
            ps.Add(new LinePiece(TextPosition, TextPosition));
            return ps;
        }
        public override void Explode(DBObjectCollection entitySet)
        {
            var btr = Symbols.Open(DimBlockId) as BlockTableRecord;
            if (btr != null) { foreach (ObjectId id in btr) if (Symbols.Open(id) is Entity e) entitySet.Add((Entity)e.Clone()); return; }
            foreach (var l in Lines()) { var line = new Line(l[0], l[1]); line.SetPropertiesFrom(this); entitySet.Add(line); }
            var t = new MText { Contents = ShownText(), Location = TextPosition, Attachment = AttachmentPoint.MiddleCenter, Normal = Normal };
            t.SetPropertiesFrom(this); entitySet.Add(t);
        }
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            for (int i = 0; i < _p.Length; i++) _p[i] = _p[i].TransformBy(transform);
            if (_textPos.HasValue) _textPos = _textPos.Value.TransformBy(transform);
            var n2 = Carry(Normal, transform);
            TextRotation = CarryAngle(TextRotation, Normal, n2, transform);
            OnTransformed(transform, n2);
            Normal = n2;
        }
        internal virtual void OnTransformed(Matrix3d transform, Vector3d newNormal) { }

        internal static double Angle3(Point3d c, Point3d a, Point3d b)
        {
            Vector3d u = a - c, v = b - c;
            return u.Length == 0 || v.Length == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, u.DotProduct(v) / (u.Length * v.Length))));
        }
        internal static Point3d Mid(Point3d a, Point3d b) => a + (b - a) * 0.5;
    }

    /// <summary>A linear dimension measured along a set angle.</summary>
    public partial class RotatedDimension
    {
        public RotatedDimension() : base(3) { }
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle) : base(3)
        { Rotation = rotation; _p[0] = line1Point; _p[1] = line2Point; _p[2] = dimensionLinePoint; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public double Rotation { get; set; }
        public Point3d XLine1Point { get => _p[0]; set => _p[0] = value; }
        public Point3d XLine2Point { get => _p[1]; set => _p[1] = value; }
        public Point3d DimLinePoint { get => _p[2]; set => _p[2] = value; }
        Vector3d Dir => Geo.OcsX(Normal) * Math.Cos(Rotation) + Geo.OcsY(Normal) * Math.Sin(Rotation);
        Point3d Foot(Point3d p) => DimLinePoint + Dir * (p - DimLinePoint).DotProduct(Dir);
        public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(Dir));
        internal override Point3d DefaultTextPosition => Mid(Foot(XLine1Point), Foot(XLine2Point));
        internal override List<Point3d[]> Lines() => new List<Point3d[]>
            { new[] { Foot(XLine1Point), Foot(XLine2Point) }, new[] { XLine1Point, Foot(XLine1Point) }, new[] { XLine2Point, Foot(XLine2Point) } };
        internal override void OnTransformed(Matrix3d transform, Vector3d newNormal) => Rotation = CarryAngle(Rotation, Normal, newNormal, transform);
    }

    /// <summary>A linear dimension measured along the line between its points.</summary>
    public partial class AlignedDimension
    {
        public AlignedDimension() : base(3) { }
        public AlignedDimension(Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle) : base(3)
        { _p[0] = line1Point; _p[1] = line2Point; _p[2] = dimensionLinePoint; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public Point3d XLine1Point { get => _p[0]; set => _p[0] = value; }
        public Point3d XLine2Point { get => _p[1]; set => _p[1] = value; }
        public Point3d DimLinePoint { get => _p[2]; set => _p[2] = value; }
        Vector3d Across { get { var d = (XLine2Point - XLine1Point).GetNormal(); return Normal.GetNormal().CrossProduct(d); } }
        Point3d Off(Point3d p) => p + Across * (DimLinePoint - XLine1Point).DotProduct(Across);
        public override double Measurement => XLine1Point.DistanceTo(XLine2Point);
        internal override Point3d DefaultTextPosition => Mid(Off(XLine1Point), Off(XLine2Point));
        internal override List<Point3d[]> Lines() => new List<Point3d[]>
            { new[] { Off(XLine1Point), Off(XLine2Point) }, new[] { XLine1Point, Off(XLine1Point) }, new[] { XLine2Point, Off(XLine2Point) } };
    }

    /// <summary>The radius of an arc or circle, from its centre to a point on it.</summary>
    public partial class RadialDimension
    {
        public RadialDimension() : base(2) { }
        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle) : base(2)
        { _p[0] = center; _p[1] = chordPoint; LeaderLength = leaderLength; DimensionText = dimensionText; DimensionStyle = dimensionStyle; }
        public Point3d Center { get => _p[0]; set => _p[0] = value; }
        public Point3d ChordPoint { get => _p[1]; set => _p[1] = value; }
        public double LeaderLength { get; set; }
        public override double Measurement => Center.DistanceTo(ChordPoint);
        internal override string Prefix => "R";
        internal override Point3d DefaultTextPosition => ChordPoint + (ChordPoint - Center).GetNormal() * LeaderLength;
        internal override List<Point3d[]> Lines() => new List<Point3d[]> { new[] { Center, DefaultTextPosition } };
    }

    /// <summary>A radius shown with a jogged line, for a centre too far off to draw to.</summary>
    public partial class RadialDimensionLarge
    {
        public RadialDimensionLarge() : base(4) { }
        public Point3d Center { get => _p[0]; set => _p[0] = value; }
        public Point3d ChordPoint { get => _p[1]; set => _p[1] = value; }
        public Point3d OverrideCenter { get => _p[2]; set => _p[2] = value; }
        public Point3d JogPoint { get => _p[3]; set => _p[3] = value; }
        public override double Measurement => Center.DistanceTo(ChordPoint);
        internal override string Prefix => "R";
        internal override Point3d DefaultTextPosition => ChordPoint;
        internal override List<Point3d[]> Lines() => new List<Point3d[]> { new[] { OverrideCenter, JogPoint }, new[] { JogPoint, ChordPoint } };
    }

    /// <summary>A diameter, across from one point on the circle to the opposite one.</summary>
    public partial class DiametricDimension
    {
        public DiametricDimension() : base(2) { }
        public Point3d ChordPoint { get => _p[0]; set => _p[0] = value; }
        public Point3d FarChordPoint { get => _p[1]; set => _p[1] = value; }
        public override double Measurement => ChordPoint.DistanceTo(FarChordPoint);
        internal override string Prefix => "%%c";
        internal override Point3d DefaultTextPosition => Mid(ChordPoint, FarChordPoint);
        internal override List<Point3d[]> Lines() => new List<Point3d[]> { new[] { ChordPoint, FarChordPoint } };
    }

    /// <summary>The X or Y distance of a point from an origin, written at the end of a leader.</summary>
    public partial class OrdinateDimension
    {
        public OrdinateDimension() : base(3) { }
        public Point3d Origin { get => _p[0]; set => _p[0] = value; }
        public Point3d DefiningPoint { get => _p[1]; set => _p[1] = value; }
        public Point3d LeaderEndPoint { get => _p[2]; set => _p[2] = value; }
        public bool UsingXAxis { get; set; } = true;
        public override double Measurement => Math.Abs(UsingXAxis ? DefiningPoint.X - Origin.X : DefiningPoint.Y - Origin.Y);
        internal override List<Point3d[]> Lines() => new List<Point3d[]> { new[] { DefiningPoint, LeaderEndPoint } };
    }

    /// <summary>The length of an arc, between two points on it about its centre.</summary>
    public partial class ArcDimension
    {
        public ArcDimension() : base(4) { }
        public Point3d CenterPoint { get => _p[0]; set => _p[0] = value; }
        public Point3d XLine1Point { get => _p[1]; set => _p[1] = value; }
        public Point3d XLine2Point { get => _p[2]; set => _p[2] = value; }
        public Point3d ArcPoint { get => _p[3]; set => _p[3] = value; }
        public override double Measurement => CenterPoint.DistanceTo(XLine1Point) * Angle3(CenterPoint, XLine1Point, XLine2Point);
        internal override List<Point3d[]> Lines() => new List<Point3d[]> { new[] { XLine1Point, ArcPoint }, new[] { ArcPoint, XLine2Point } };
    }

    /// <summary>The angle at a centre between two points.</summary>
    public partial class Point3AngularDimension
    {
        public Point3AngularDimension() : base(4) { }
        public Point3d CenterPoint { get => _p[0]; set => _p[0] = value; }
        public Point3d XLine1Point { get => _p[1]; set => _p[1] = value; }
        public Point3d XLine2Point { get => _p[2]; set => _p[2] = value; }
        public Point3d ArcPoint { get => _p[3]; set => _p[3] = value; }
        public override double Measurement => Angle3(CenterPoint, XLine1Point, XLine2Point);
        internal override bool IsAngular => true;
        internal override List<Point3d[]> Lines() => new List<Point3d[]> { new[] { CenterPoint, XLine1Point }, new[] { CenterPoint, XLine2Point } };
    }

    /// <summary>The angle between two lines.</summary>
    public partial class LineAngularDimension2
    {
        public LineAngularDimension2() : base(5) { }
        public Point3d XLine1Start { get => _p[0]; set => _p[0] = value; }
        public Point3d XLine1End { get => _p[1]; set => _p[1] = value; }
        public Point3d XLine2Start { get => _p[2]; set => _p[2] = value; }
        public Point3d XLine2End { get => _p[3]; set => _p[3] = value; }
        public Point3d ArcPoint { get => _p[4]; set => _p[4] = value; }
        public override double Measurement
        {
            get
            {
                Vector3d u = XLine1End - XLine1Start, v = XLine2End - XLine2Start;
                return u.Length == 0 || v.Length == 0 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, u.DotProduct(v) / (u.Length * v.Length))));
            }
        }
        internal override bool IsAngular => true;
        internal override List<Point3d[]> Lines() => new List<Point3d[]> { new[] { XLine1Start, XLine1End }, new[] { XLine2Start, XLine2End } };
    }
}
