// Stand-in for the AutoCAD API: MLeader, a multileader. It holds leaders (each with a dogleg
// direction and length) made of leader lines (runs of vertices from the arrow head), and one content:
// an MText or a block (with attribute values by attribute definition). The last vertex of each
// leader line is its landing, which follows the content unless it was set.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class MLeader
    {
        internal sealed class LeaderData { public int Index; public Vector3d Dogleg; public double DoglegLength; public bool DoglegSet; }
        internal sealed class LineData { public int Index, Leader; public List<Point3d> V = new List<Point3d>(); public Point3d? Landing; }
        internal sealed class AttValue { public ObjectId Def; public string Text; }

        List<LeaderData> _leaders = new List<LeaderData>();
        List<LineData> _lines = new List<LineData>();
        List<AttValue> _atts = new List<AttValue>();
        int _nextLeader, _nextLine;   // leaders and leader lines are numbered apart, each from 0
        MText _mtext;
        Point3d _blockPos;
        ObjectId _style;

        public MLeader() { }

        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public ObjectId BlockContentId { get; set; }
        public Point3d BlockPosition { get => _blockPos; set { _blockPos = value; ForgetLandings(); } }
        public double BlockRotation { get; set; }
        public Scale3d BlockScale { get; set; } = new Scale3d(1);
        public Color BlockColor { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        public BlockConnectionType BlockConnectionType { get; set; } = BlockConnectionType.ConnectExtents;
        public double ArrowSize { get; set; } = 4;
        public ObjectId ArrowSymbolId { get; set; }
        public double DoglegLength { get; set; } = 8;
        public bool EnableDogleg { get; set; } = true;
        public bool EnableLanding { get; set; } = true;
        public double LandingGap { get; set; } = 2;
        public double Scale { get; set; } = 1;
        public ObjectId TextStyleId { get; set; }
        public double TextHeight { get; set; } = 4;
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        /// <summary>The style; setting it takes the style's settings over.</summary>
        public ObjectId MLeaderStyle
        {
            get => _style;
            set
            {
                _style = value;
                if (!(Symbols.Open(value) is MLeaderStyle s)) return;
                ContentType = s.ContentType; ArrowSize = s.ArrowSize; ArrowSymbolId = s.ArrowSymbolId;
                if (!s.BlockId.IsNull) BlockContentId = s.BlockId;
                BlockScale = s.BlockScale; BlockConnectionType = s.BlockConnectionType; DoglegLength = s.DoglegLength; EnableDogleg = s.EnableDogleg;
                EnableLanding = s.EnableLanding; LandingGap = s.LandingGap; LeaderLineType = s.LeaderLineType; Scale = s.Scale;
                TextHeight = s.TextHeight; TextStyleId = s.TextStyleId;
            }
        }
        internal override void OnDatabaseDefaults(Database db)
        {
            if (db == null) return;
            if (!db.MLeaderstyle.IsNull) MLeaderStyle = db.MLeaderstyle;
            else TextStyleId = db.Textstyle;
        }

        /// <summary>The text content (a copy; set it to change it).</summary>
        public MText MText
        {
            get => _mtext == null ? null : (MText)_mtext.Clone();
            set { _mtext = value == null ? null : (MText)value.Clone(); ForgetLandings(); }
        }
        public Point3d TextLocation
        {
            get => _mtext?.Location ?? _blockPos;
            set { if (_mtext == null) _mtext = new MText(); _mtext.Location = value; ForgetLandings(); }
        }

        // ---- leaders and leader lines ----
        public int LeaderCount => _leaders.Count;
        /// <summary>
        /// AddLeader is internal in this stub, whereas AutoCAD's MLeader exposes it as a public
        /// method, so code outside this assembly cannot add a leader through it.
        /// </summary>
        internal int AddLeader()
        {
            var l = new LeaderData { Index = _nextLeader++, Dogleg = Vector3d.XAxis, DoglegLength = DoglegLength };
            _leaders.Add(l);
            return l.Index;
        }
        public int AddLeaderLine(int leaderIndex)
        {
            Leader(leaderIndex);
            var ln = new LineData { Index = _nextLine++, Leader = leaderIndex };
            _lines.Add(ln);
            return ln.Index;
        }
        /// <summary>A new leader line starting at the point, on the first leader (made when there is none).</summary>
        public int AddLeaderLine(Point3d point)
        {
            int leader = _leaders.Count > 0 ? _leaders[0].Index : AddLeader();
            int i = AddLeaderLine(leader);
            Line(i).V.Add(point);
            return i;
        }
        public int[] GetLeaderIndexes() { var r = new List<int>(); foreach (var l in _leaders) r.Add(l.Index); return r.ToArray(); }
        public int[] GetLeaderLineIndexes(int leaderIndex)
        {
            Leader(leaderIndex);
            var r = new List<int>(); foreach (var l in _lines) if (l.Leader == leaderIndex) r.Add(l.Index); return r.ToArray();
        }
        LeaderData Leader(int index)
        {
            foreach (var l in _leaders) if (l.Index == index) return l;
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        }
        LineData Line(int index)
        {
            foreach (var l in _lines) if (l.Index == index) return l;
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
        }

        /// <summary>The vertices of a leader line, its landing (the last one) included.</summary>
        public int VerticesCount(int leaderLineIndex) { var l = Line(leaderLineIndex); return l.V.Count + 1; }
        public Point3d GetFirstVertex(int leaderLineIndex) => GetVertex(leaderLineIndex, 0);
        public Point3d GetVertex(int leaderLineIndex, int index)
        {
            var l = Line(leaderLineIndex);
            if (index < 0 || index > l.V.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            return index == l.V.Count ? Landing(l) : l.V[index];
        }
        public void SetVertex(int leaderLineIndex, int index, Point3d position)
        {
            var l = Line(leaderLineIndex);
            if (index < 0 || index > l.V.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            AssertWriteEnabled();
            if (index == l.V.Count) l.Landing = position; else l.V[index] = position;
        }

        public Vector3d GetDogleg(int leaderIndex)
        {
            var l = Leader(leaderIndex);
            if (l.DoglegSet) return l.Dogleg;
            // unless set, the dogleg points from the leader towards the content
            foreach (var ln in _lines)
                if (ln.Leader == leaderIndex && ln.V.Count > 0) return ContentPoint.X >= ln.V[0].X ? Vector3d.XAxis : -Vector3d.XAxis;
            return l.Dogleg;
        }
        public void SetDogleg(int leaderIndex, Vector3d value) { AssertWriteEnabled(); var l = Leader(leaderIndex); l.Dogleg = value.GetNormal(); l.DoglegSet = true; ForgetLandings(); }
        public double GetDoglegLength(int leaderIndex) => Leader(leaderIndex).DoglegLength;
        public void SetDoglegLength(int leaderIndex, double value) { AssertWriteEnabled(); Leader(leaderIndex).DoglegLength = value; ForgetLandings(); }

        Point3d ContentPoint => ContentType == ContentType.BlockContent ? _blockPos : (_mtext?.Location ?? _blockPos);
        /// <summary>Where a leader line meets the content: the landing gap and the dogleg short of it.</summary>
        Point3d Landing(LineData l)
        {
            if (l.Landing.HasValue) return l.Landing.Value;
            var ld = Leader(l.Leader); var d = GetDogleg(l.Leader);
            return ContentPoint - d * (LandingGap + (EnableDogleg ? ld.DoglegLength : 0));
        }
        void ForgetLandings() { foreach (var l in _lines) l.Landing = null; }

        // ---- block attributes ----
        /// <summary>The value of one of the content block's attributes, as an attribute reference
        /// (the definition's own text until a value is set).</summary>
        public AttributeReference GetBlockAttribute(ObjectId attDefId)
        {
            var def = Symbols.Open(attDefId) as AttributeDefinition;
            if (def == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput);
            var r = new AttributeReference();
            r.SetAttributeFromBlock(def, BlockTransform());
            foreach (var a in _atts) if (a.Def == attDefId) r.TextString = a.Text;
            return r;
        }
        public void SetBlockAttribute(ObjectId attDefId, AttributeReference attr)
        {
            AssertWriteEnabled();
            foreach (var a in _atts) if (a.Def == attDefId) { a.Text = attr.TextString; return; }
            _atts.Add(new AttValue { Def = attDefId, Text = attr.TextString });
        }
        Matrix3d BlockTransform()
        {
            var origin = (Symbols.Open(BlockContentId) as BlockTableRecord)?.Origin ?? Point3d.Origin;
            return Matrix3d.Displacement(_blockPos.GetAsVector()) * Matrix3d.Rotation(BlockRotation, Normal, Point3d.Origin)
                * BlockScale.GetMatrix() * Matrix3d.Displacement(Point3d.Origin - origin);
        }

        // ---- geometry ----
        /// <summary>The leader lines (dogleg included) as lines, and the content: its MText, or a
        /// block reference with its attribute values as attribute references.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            foreach (var seg in Segments())
            {
                var l = new Line(seg[0], seg[1]) { Normal = Normal };
                l.SetPropertiesFrom(this);
                entitySet.Add(l);
            }
            if (ContentType == ContentType.MTextContent && _mtext != null)
            {
                var t = (MText)_mtext.Clone(); t.SetPropertiesFrom(this); entitySet.Add(t);
            }
            else if (ContentType == ContentType.BlockContent && !BlockContentId.IsNull)
            {
                var br = new BlockReference(_blockPos, BlockContentId) { Rotation = BlockRotation, ScaleFactors = BlockScale, Normal = Normal };
                br.SetPropertiesFrom(this);
                entitySet.Add(br);
                if (Symbols.Open(BlockContentId) is BlockTableRecord btr)
                    foreach (ObjectId id in btr)
                        if (Symbols.Open(id) is AttributeDefinition def && !def.Constant) entitySet.Add(GetBlockAttribute(id));
            }
        }
        List<Point3d[]> Segments()
        {
            var r = new List<Point3d[]>();
            foreach (var l in _lines)
            {
                var pts = new List<Point3d>(l.V) { Landing(l) };
                for (int i = 0; i + 1 < pts.Count; i++) r.Add(new[] { pts[i], pts[i + 1] });
                if (EnableDogleg && !l.Landing.HasValue)
                {
                    var ld = Leader(l.Leader); var end = pts[pts.Count - 1];
                    r.Add(new[] { end, end + GetDogleg(l.Leader) * ld.DoglegLength });
                }
            }
            return r;
        }
        internal override List<Piece> Pieces()
        {
            var ps = new List<Piece>();
            foreach (var s in Segments()) ps.Add(new LinePiece(s[0], s[1]));
            if (ContentType == ContentType.MTextContent && _mtext != null) ps.AddRange(_mtext.Pieces());
            else if (ContentType == ContentType.BlockContent && !BlockContentId.IsNull)
                ps.AddRange(new BlockReference(_blockPos, BlockContentId) { Rotation = BlockRotation, ScaleFactors = BlockScale, Normal = Normal }.Pieces());
            return ps;
        }

        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            double s = ScaleIn(Normal, transform);
            var n2 = Carry(Normal, transform);
            BlockRotation = CarryAngle(BlockRotation, Normal, n2, transform);
            foreach (var l in _lines)
            {
                for (int i = 0; i < l.V.Count; i++) l.V[i] = l.V[i].TransformBy(transform);
                if (l.Landing.HasValue) l.Landing = l.Landing.Value.TransformBy(transform);
            }
            foreach (var ld in _leaders) { ld.Dogleg = ld.Dogleg.TransformBy(transform).GetNormal(); ld.DoglegLength *= s; }
            _blockPos = _blockPos.TransformBy(transform);
            BlockScale = BlockScale * s;
            if (_mtext != null) _mtext.TransformBy(transform);
            ArrowSize *= s; LandingGap *= s;
            Normal = n2;
        }
    }
}
