// Stand-in for the AutoCAD API: Hatch with its loops (polyline loops of bulge vertices, or loops of
// 2d curves), pattern (read from the .pat files the host finds), gradient and associativity. The
// loops lie in the hatch's plane (its normal and elevation). The area counts loops nested an even
// number of times as filled and the others as holes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; set; }
        public double Bulge { get; set; }
    }

    /// <summary>The vertices of a polyline loop (an untyped collection underneath, typed at its edges).</summary>
    public partial class BulgeVertexCollection
    {
        public BulgeVertexCollection() { }
        public BulgeVertex this[int index] { get => (BulgeVertex)List[index]; set => List[index] = value; }
        public int Add(BulgeVertex value) => List.Add(value);
    }

    public partial class HatchLoop
    {
        public HatchLoop() { }
        public HatchLoop(HatchLoopTypes loopType) { LoopType = loopType; }

        public HatchLoopTypes LoopType { get; set; }
        public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
        /// <summary>The vertices of a polyline loop (empty for a loop of curves).</summary>
        public BulgeVertexCollection Polyline { get; set; } = new BulgeVertexCollection();
        /// <summary>The edges of a loop of curves (empty for a polyline loop).</summary>
        public Curve2dCollection Curves { get; set; } = new Curve2dCollection();

        internal HatchLoop Copy()
        {
            var l = new HatchLoop(LoopType);
            foreach (BulgeVertex v in Polyline) l.Polyline.Add(new BulgeVertex(v.Vertex, v.Bulge));
            foreach (var c in Curves) l.Curves.Add(c);
            return l;
        }

        /// <summary>The loop as pieces in the plane of normal n at elevation z.</summary>
        internal List<Piece> Pieces(double z, Vector3d n)
        {
            var ps = new List<Piece>();
            if (IsPolyline || Polyline.Count > 0)
            {
                int c = Polyline.Count;
                for (int i = 0; i < c; i++)
                {
                    var a = Polyline[i]; var b = Polyline[(i + 1) % c];
                    if (a.Vertex.GetDistanceTo(b.Vertex) < 1e-12) continue;
                    ps.Add(Geo.Segment(a.Vertex, b.Vertex, a.Bulge, z, n));
                }
                return ps;
            }
            foreach (var cv in Curves)
            {
                if (cv is LineSegment2d l) ps.Add(new LinePiece(Geo.OcsToWcs(l.StartPoint.X, l.StartPoint.Y, z, n), Geo.OcsToWcs(l.EndPoint.X, l.EndPoint.Y, z, n)));
                else if (cv is CircularArc2d a)
                {
                    double s = a.IsClockWise ? -1 : 1, r0 = Math.Atan2(a.ReferenceVector.Y, a.ReferenceVector.X);
                    ps.Add(new ArcPiece(Geo.OcsToWcs(a.Center.X, a.Center.Y, z, n), Geo.OcsX(n), Geo.OcsY(n), a.Radius,
                        r0 + s * a.StartAngle, s * (a.EndAngle - a.StartAngle)));
                }
                else
                {
                    var pts = cv.GetSamplePoints(64);
                    for (int i = 0; i + 1 < pts.Length; i++)
                        ps.Add(new LinePiece(Geo.OcsToWcs(pts[i].X, pts[i].Y, z, n), Geo.OcsToWcs(pts[i + 1].X, pts[i + 1].Y, z, n)));
                }
            }
            return ps;
        }
    }

    /// <summary>One family of parallel pattern lines as the hatch lays it (scaled and turned).</summary>
    public partial class PatternDefinition
    {
        readonly double[] _dashes;
        internal PatternDefinition(double angle, double baseX, double baseY, double offsetX, double offsetY, double[] dashes)
        { Angle = angle; BaseX = baseX; BaseY = baseY; OffsetX = offsetX; OffsetY = offsetY; _dashes = dashes; }
        public double Angle { get; }
        public double BaseX { get; }
        public double BaseY { get; }
        public double OffsetX { get; }
        public double OffsetY { get; }
        public DoubleCollection GetDashes() => new DoubleCollection(_dashes);
    }

    public partial class Hatch
    {
        readonly List<HatchLoop> _loops = new List<HatchLoop>();
        readonly List<List<ObjectId>> _assoc = new List<List<ObjectId>>();
        GradientColor[] _gradientColors = new GradientColor[0];

        public Hatch() { }

        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public string PatternName { get; private set; } = "";
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public double PatternSpace { get; set; } = 1;
        public bool PatternDouble { get; set; }
        public Point2d Origin { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public bool Associative { get; set; }
        public HatchStyle HatchStyle { get; set; } = HatchStyle.Normal;
        public HatchObjectType HatchObjectType { get; set; } = HatchObjectType.HatchObject;
        public bool IsGradient => HatchObjectType == HatchObjectType.GradientObject;
        public bool IsSolidFill => !IsGradient && string.Equals(PatternName, "SOLID", StringComparison.OrdinalIgnoreCase);
        public Color BackgroundColor { get; set; } = Color.FromColorIndex(ColorMethod.None, 257);
        public bool GradientOneColorMode { get; set; }
        public GradientPatternType GradientType { get; private set; }
        public string GradientName { get; private set; } = "";

        public void SetHatchPattern(HatchPatternType patType, string patName)
        {
            PatternType = patType; PatternName = patName ?? "";
            _builtTurn = UcsTurn();
            if (patType != HatchPatternType.UserDefined && !IsSolidFill && Families() == null)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Pattern " + patName + " was not found.");
        }
        public void SetGradient(GradientPatternType gradientType, string gradientName)
        {
            HatchObjectType = HatchObjectType.GradientObject; GradientType = gradientType; GradientName = gradientName ?? "";
        }
        public void SetGradientColors(GradientColor[] value) => _gradientColors = (GradientColor[])value.Clone();

        // ---- loops ----
        public int NumberOfLoops => Loops.Count;
        public HatchLoop GetLoopAt(int loopIndex) { CheckLoop(loopIndex); return Loops[loopIndex].Copy(); }
        public HatchLoopTypes LoopTypeAt(int loopIndex) { CheckLoop(loopIndex); return _loops[loopIndex].LoopType; }
        public void RemoveLoopAt(int loopIndex) { CheckLoop(loopIndex); _loops.RemoveAt(loopIndex); _assoc.RemoveAt(loopIndex); }
        void CheckLoop(int i) { if (i < 0 || i >= _loops.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex); }

        public void AppendLoop(HatchLoop loop) { _loops.Add(loop.Copy()); _assoc.Add(new List<ObjectId>()); }

        /// <summary>A polyline loop from vertices and their bulges (the loop type given as its flag bits or as the enum).</summary>
        public void AppendLoop(int loopType, Point2dCollection vertices, DoubleCollection bulges) => AppendLoop((HatchLoopTypes)loopType, vertices, bulges);
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            var l = new HatchLoop(loopType | HatchLoopTypes.Polyline);
            for (int i = 0; i < vertices.Count; i++) l.Polyline.Add(new BulgeVertex(vertices[i], i < bulges.Count ? bulges[i] : 0));
            _loops.Add(l); _assoc.Add(new List<ObjectId>());
        }

        /// <summary>A loop from boundary entities: one polyline gives a polyline loop, other curves
        /// give a loop of their edges (in the hatch's plane). An associative hatch remembers them.</summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            var given = new List<ObjectId>();
            foreach (ObjectId id in dbObjIds) given.Add(id);
            _loops.Add(LoopFrom(loopType, given));
            // an associative hatch keeps its boundaries (and so stands among their reactors)
            _assoc.Add(Associative ? given : new List<ObjectId>());
        }

        HatchLoop LoopFrom(HatchLoopTypes loopType, List<ObjectId> ids)
        {
            var curves = new List<Curve>();
            foreach (var id in ids)
            {
                var c = Symbols.Open(id) as Curve;
                if (c == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "A hatch boundary must be made of curves.");
                curves.Add(c);
            }
            HatchLoop loop;
            if (curves.Count == 1 && curves[0] is Polyline pl)
            {
                loop = new HatchLoop(loopType | HatchLoopTypes.Polyline);
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    var p = Geo.WcsToOcs(pl.GetPoint3dAt(i), Normal);
                    // a polyline seen from the other side runs its arcs the other way round
                    double b = pl.GetBulgeAt(i) * (pl.Normal.DotProduct(Normal) < 0 ? -1 : 1);
                    loop.Polyline.Add(new BulgeVertex(new Point2d(p.X, p.Y), b));
                }
            }
            else
            {
                loop = new HatchLoop(loopType & ~HatchLoopTypes.Polyline);
                // the edges in order round the loop, each running on from the one before
                var runs = new List<List<Piece>>();
                foreach (var c in curves) { var ps = c.Pieces(); if (ps.Count > 0) runs.Add(ps); }
                foreach (var chain in Geo.Chains(runs, 1e-6))
                    foreach (var piece in chain) loop.Curves.Add(Edge(piece, Normal));
            }
            if (curves.Count > 0) Elevation = Geo.WcsToOcs(curves[0].StartPoint, Normal).Z;
            return loop;
        }

        /// <summary>The loops as they stand: an associative hatch's loops follow their boundaries (a loop
        /// whose boundary is gone keeps its last shape).</summary>
        List<HatchLoop> Loops
        {
            get
            {
                if (!Associative) return _loops;
                for (int i = 0; i < _loops.Count; i++)
                {
                    var ids = _assoc[i];
                    if (ids.Count == 0 || ids.Exists(id => id.IsErased)) continue;
                    try { _loops[i] = LoopFrom(_loops[i].LoopType, ids); } catch (Runtime.Exception) { }
                }
                return _loops;
            }
        }

        /// <summary>A piece as an edge of a curve loop, in the plane of normal n.</summary>
        static Curve2d Edge(Piece p, Vector3d n)
        {
            Point2d To2d(Point3d q) { var o = Geo.WcsToOcs(q, n); return new Point2d(o.X, o.Y); }
            if (p is ArcPiece a)
            {
                var c = To2d(a.C);
                // the arc as this plane sees it: counterclockwise when its normal agrees
                bool flip = a.N.DotProduct(n) < 0;
                bool cw = (a.Sweep < 0) != flip;
                double sa = Math.Atan2(To2d(a.Start).Y - c.Y, To2d(a.Start).X - c.X);
                double sweep = Math.Abs(a.Sweep * (a.F1 - a.F0));
                return cw ? new CircularArc2d(c, a.R, -sa, -sa + sweep, new Vector2d(1, 0), true)
                          : new CircularArc2d(c, a.R, sa, sa + sweep, new Vector2d(1, 0), false);
            }
            return new LineSegment2d(To2d(p.Start), To2d(p.End));
        }

        // ---- associativity ----
        public ObjectIdCollection GetAssociatedObjectIds()
        {
            var r = new ObjectIdCollection();
            foreach (var ids in _assoc) foreach (var id in ids) r.Add(id);
            return r;
        }
        public ObjectIdCollection GetAssociatedObjectIdsAt(int loopIndex) { CheckLoop(loopIndex); return new ObjectIdCollection(_assoc[loopIndex].ToArray()); }
        public void RemoveAssociatedObjectIds() { foreach (var ids in _assoc) ids.Clear(); Associative = false; }

        /// <summary>Works out the hatch over its loops (the stand-in lays the pattern when asked, in
        /// Explode): here every loop of edges must close on itself.</summary>
        public void EvaluateHatch(bool underEstimateNumLines)
        {
            if (Loops.Count == 0) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The hatch has no loops.");
            foreach (var l in _loops)
            {
                if (l.IsPolyline || l.Curves.Count == 0) continue;
                var ps = l.Pieces(Elevation, Normal);
                double size = 0; foreach (var p in ps) size += p.Length;
                var gap = ps[0].Start.DistanceTo(ps[ps.Count - 1].End);
                for (int i = 0; i + 1 < ps.Count; i++) gap = Math.Max(gap, ps[i].End.DistanceTo(ps[i + 1].Start));
                if (gap > 1e-6 * Math.Max(1, size)) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "A hatch boundary does not close.");
            }
        }

        // ---- area and geometry ----
        List<List<Piece>> LoopPieces()
        {
            var r = new List<List<Piece>>();
            foreach (var l in Loops) { var ps = l.Pieces(Elevation, Normal); if (ps.Count > 0) r.Add(ps); }
            return r;
        }
        internal override List<Piece> Pieces()
        {
            var all = new List<Piece>();
            foreach (var l in LoopPieces()) all.AddRange(l);
            return all;
        }

        /// <summary>The filled area: each loop counts once, added when nested an even number of times
        /// in the others, taken away when odd.</summary>
        public double Area
        {
            get
            {
                var loops = LoopPieces(); double a = 0;
                for (int i = 0; i < loops.Count; i++)
                {
                    int depth = 0;
                    var probe = loops[i][0].At((loops[i][0].F0 + loops[i][0].F1) / 2);
                    for (int j = 0; j < loops.Count; j++) if (j != i && Geo.Inside(InPlane(loops[j]), ToPlane(probe))) depth++;
                    if (HatchStyle == HatchStyle.Ignore) depth = 0;
                    a += (depth % 2 == 0 ? 1 : -1) * Geo.Area(loops[i]);
                }
                return Math.Abs(a);
            }
        }
        // loops are tested for nesting in the hatch's own plane
        List<Piece> InPlane(List<Piece> ps) => new List<Piece>(PiecesTo(ps, Normal));
        Point3d ToPlane(Point3d p) => Geo.WcsToOcs(p, Normal);

        /// <summary>Moves the hatch; moved on its own, an associative hatch lets go of its boundaries.</summary>
        public override void TransformBy(Matrix3d transform)
        {
            AssertWriteEnabled();
            if (Associative) RemoveAssociatedObjectIds();
            var n2 = Carry(Normal, transform);
            double s = ScaleIn(Normal, transform);
            bool mirror = Geo.Det(transform) < 0;
            double z2 = Geo.WcsToOcs(Geo.OcsToWcs(0, 0, Elevation, Normal).TransformBy(transform), n2).Z;
            Point2d Move(Point2d p)
            {
                var o = Geo.WcsToOcs(Geo.OcsToWcs(p.X, p.Y, Elevation, Normal).TransformBy(transform), n2);
                z2 = o.Z; return new Point2d(o.X, o.Y);
            }
            foreach (var l in _loops)
            {
                var ps = l.Curves.Count > 0 ? l.Pieces(Elevation, Normal) : null;
                foreach (BulgeVertex v in l.Polyline) { v.Vertex = Move(v.Vertex); if (mirror) v.Bulge = -v.Bulge; }
                if (ps == null) continue;
                l.Curves.Clear();
                foreach (var p in ps) { var t = p.Transformed(transform); l.Curves.Add(Edge(t, n2)); z2 = Geo.WcsToOcs(t.Start, n2).Z; }
            }
            PatternAngle = Geo.Norm(CarryAngle(PatternAngle, Normal, n2, transform));
            PatternScale *= s; PatternSpace *= s;
            var origin = Geo.WcsToOcs(Geo.OcsToWcs(Origin.X, Origin.Y, Elevation, Normal).TransformBy(transform), n2);
            Origin = new Point2d(origin.X, origin.Y);
            Normal = n2; Elevation = z2;
        }

        // ---- the pattern ----
        // As in AutoCAD, the pattern's lines are laid from the UCS current when SetHatchPattern runs: PatternAngle
        // is measured from that UCS's X axis, which lies at this bearing in the hatch's own plane.
        double _builtTurn;
        double UcsTurn()
        {
            var doc = ApplicationServices.Core.Application.DocumentManager.GetDocument(Database ?? HostApplicationServices.WorkingDatabase);
            if (doc == null) return 0;
            Vector3d x = doc.Editor.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis;
            return x.IsParallelTo(Normal) ? 0 : Geo.AngleInOcs(x, Normal);
        }
        public int NumberOfPatternDefinitions => (Families() ?? new List<PatternDefinition>()).Count;
        public PatternDefinition GetPatternDefinitionAt(int index)
        {
            var f = Families() ?? new List<PatternDefinition>();
            if (index < 0 || index >= f.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidIndex);
            return f[index];
        }

        /// <summary>The pattern's line families, turned by PatternAngle from the UCS they were built in and scaled; null when a
        /// named pattern cannot be found in a .pat file.</summary>
        List<PatternDefinition> Families()
        {
            var r = new List<PatternDefinition>();
            if (IsSolidFill || IsGradient) return r;
            if (PatternType == HatchPatternType.UserDefined)
            {
                double sp = PatternSpace;
                double turn = PatternAngle + _builtTurn;
                foreach (var a in PatternDouble ? new[] { turn, turn + Math.PI / 2 } : new[] { turn })
                    r.Add(new PatternDefinition(a, 0, 0, -Math.Sin(a) * sp, Math.Cos(a) * sp, new double[0]));
                return r;
            }
            var lines = PatLines(PatternType, PatternName, Database);
            if (lines == null) return null;
            double at = PatternAngle + _builtTurn, c = Math.Cos(at), s = Math.Sin(at), k = PatternScale;
            foreach (var l in lines)
            {
                // angle, x, y, dx (along the line), dy (across), dashes...
                double a = l[0] * Math.PI / 180, la = a + at;
                double bx = (l[1] * c - l[2] * s) * k, by = (l[1] * s + l[2] * c) * k;
                double ox = (l[3] * Math.Cos(la) - l[4] * Math.Sin(la)) * k, oy = (l[3] * Math.Sin(la) + l[4] * Math.Cos(la)) * k;
                var dashes = new double[l.Length - 5];
                for (int i = 5; i < l.Length; i++) dashes[i - 5] = l[i] * k;
                r.Add(new PatternDefinition(la, bx, by, ox, oy, dashes));
            }
            return r;
        }

        /// <summary>The lines of a named pattern: a custom one from NAME.pat, a predefined one from the
        /// host's own pattern files (acadiso.pat, acad.pat), found through the host's file search. Null
        /// when the pattern is not there. Where the host has no pattern files of its own, a predefined
        /// name is taken with no lines, unless it names a custom pattern file.</summary>
        static List<double[]> PatLines(HatchPatternType type, string name, Database db)
        {
            db = db ?? HostApplicationServices.WorkingDatabase;
            var custom = HostApplicationServices.Find(name + ".pat", db, FindFileHint.PatternFile);
            if (type == HatchPatternType.CustomDefined) return custom == null ? null : ReadPat(custom, name);
            bool anyFile = false;
            foreach (var f in new[] { "acadiso.pat", "acad.pat" })
            {
                var path = HostApplicationServices.Find(f, db, FindFileHint.PatternFile);
                if (path == null) continue;
                anyFile = true;
                var lines = ReadPat(path, name);
                if (lines != null) return lines;
            }
            return anyFile || custom != null ? null : new List<double[]>();
        }
        static readonly Dictionary<string, List<double[]>> _patCache = new Dictionary<string, List<double[]>>();
        internal static List<double[]> ReadPat(string path, string name)
        {
            string key = path + "|" + name.ToUpperInvariant() + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            lock (_patCache) if (_patCache.TryGetValue(key, out var known)) return known;
            List<double[]> r = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw; int sc = line.IndexOf(';'); if (sc >= 0) line = line.Substring(0, sc);
                line = line.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith("*"))
                {
                    if (r != null) break;
                    var head = line.Substring(1); int comma = head.IndexOf(',');
                    if (string.Equals((comma >= 0 ? head.Substring(0, comma) : head).Trim(), name, StringComparison.OrdinalIgnoreCase)) r = new List<double[]>();
                    continue;
                }
                if (r == null) continue;
                var parts = line.Split(',');
                var v = new List<double>();
                foreach (var p in parts) if (double.TryParse(p.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) v.Add(d);
                while (v.Count < 5) v.Add(0);
                r.Add(v.ToArray());
            }
            lock (_patCache) _patCache[key] = r;
            return r;
        }

        /// <summary>The pattern's lines clipped to the loops, as lines (and points for its dots); a solid
        /// fill or a gradient gives nothing.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var fams = Families();
            if (fams == null || fams.Count == 0) return;
            var loops = LoopPieces();
            if (loops.Count == 0) return;
            // everything is worked in the hatch's plane: OCS coordinates at the elevation
            var flat = new List<Piece>();
            foreach (var l in loops) foreach (var p in Geo.InPlan(new List<Piece>(PiecesTo(l, Normal)))) flat.Add(p);
            var ext = Geo.Extents(flat);
            double x0 = ext.MinPoint.X, y0 = ext.MinPoint.Y, x1 = ext.MaxPoint.X, y1 = ext.MaxPoint.Y;
            int made = 0;
            foreach (var f in fams)
            {
                double dx = Math.Cos(f.Angle), dy = Math.Sin(f.Angle);
                double ox = f.OffsetX, oy = f.OffsetY, across = -ox * dy + oy * dx;
                if (Math.Abs(across) < 1e-12) continue;
                double bx = Origin.X + f.BaseX, by = Origin.Y + f.BaseY;
                // the rows that can cross the loops' box
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var c in new[] { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x0, y1 }, new[] { x1, y1 } })
                {
                    double t = (-(c[0] - bx) * dy + (c[1] - by) * dx) / across;
                    lo = Math.Min(lo, t); hi = Math.Max(hi, t);
                }
                var dashes = f.GetDashes();
                for (long k = (long)Math.Floor(lo); k <= (long)Math.Ceiling(hi) && made < 200000; k++)
                {
                    double px = bx + k * ox, py = by + k * oy;
                    var row = new LinePiece(new Point3d(px, py, 0), new Vector3d(dx, dy, 0), double.NegativeInfinity, double.PositiveInfinity);
                    var ts = new List<double>();
                    foreach (var p in flat) foreach (var h in Geo.Intersect(row, p)) ts.Add((h.X - px) * dx + (h.Y - py) * dy);
                    ts.Sort();
                    for (int i = 0; i + 1 < ts.Count; i += 2)
                        foreach (var seg in Dashed(ts[i], ts[i + 1], dashes))
                        {
                            var a = Geo.OcsToWcs(px + dx * seg[0], py + dy * seg[0], Elevation, Normal);
                            var b = Geo.OcsToWcs(px + dx * seg[1], py + dy * seg[1], Elevation, Normal);
                            // a dot of the pattern comes out as a point, a dash as a line
                            Entity e = seg[1] - seg[0] < 1e-12 ? (Entity)new DBPoint(a) { Normal = Normal } : new Line(a, b) { Normal = Normal };
                            e.SetPropertiesFrom(this);
                            entitySet.Add(e); made++;
                        }
                }
            }
        }
        /// <summary>Pieces carried into the OCS of normal n.</summary>
        static IEnumerable<Piece> PiecesTo(List<Piece> ps, Vector3d n)
        {
            var m = Geo.ToOcs(n);
            foreach (var p in ps) yield return p.Transformed(m);
        }
        /// <summary>The drawn parts of the stretch [a, b] of a row, for a dash list (positive = drawn,
        /// negative = gap, zero = a dot) that starts at 0 on the row.</summary>
        static IEnumerable<double[]> Dashed(double a, double b, DoubleCollection dashes)
        {
            if (dashes.Count == 0) { yield return new[] { a, b }; yield break; }
            double period = 0; foreach (var d in dashes) period += Math.Abs(d);
            if (period < 1e-12) { yield return new[] { a, b }; yield break; }
            double t = Math.Floor(a / period) * period;
            while (t < b)
            {
                foreach (var d in dashes)
                {
                    double e = t + Math.Abs(d);
                    if (d >= 0)
                    {
                        double s0 = Math.Max(a, t), s1 = Math.Min(b, d == 0 ? t : e);
                        if (s1 >= s0 && (d > 0 ? s1 > s0 : true)) yield return new[] { s0, d == 0 ? s0 : s1 };
                    }
                    t = e;
                    if (t >= b) break;
                }
            }
        }
    }
}
