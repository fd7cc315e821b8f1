using LandscapeSuite.Core.Lay;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>
    /// A 2D affine map (rotation, uniform scale, optional mirror and a move) that carries paper items from the
    /// space they were drawn in into model space.
    /// </summary>
    public struct Xf2
    {
        public double A, B, C, D, Tx, Ty;

        public static Xf2 Identity { get { return new Xf2 { A = 1, D = 1 }; } }

        public LayPt Apply(LayPt p)
        {
            return new LayPt(A * p.X + B * p.Y + Tx, C * p.X + D * p.Y + Ty);
        }

        /// <summary>The uniform scale factor.</summary>
        public double Scale { get { return Math.Sqrt(Math.Abs(A * D - B * C)); } }

        /// <summary>The rotation it applies, in radians.</summary>
        public double TurnRad { get { return Math.Atan2(C, A); } }

        public bool Mirrored { get { return A * D - B * C < 0; } }

        /// <summary>This after <paramref name="inner"/>: a(i(x)).</summary>
        public Xf2 Then(Xf2 inner)
        {
            // Multiplying this map's matrix by inner's and carrying inner's move through this map
            // gives x → this(inner(x)). Swapping the order yields a different map.
            return new Xf2
            {
                A = A * inner.A + B * inner.C, B = A * inner.B + B * inner.D,
                C = C * inner.A + D * inner.C, D = C * inner.B + D * inner.D,
                Tx = A * inner.Tx + B * inner.Ty + Tx,
                Ty = C * inner.Tx + D * inner.Ty + Ty
            };
        }

        public Xf2 Inverse()
        {
            double det = A * D - B * C;
            // A near-singular map has no usable inverse, so the identity is returned rather than
            // values blown up by dividing by almost zero. Callers get no signal that this
            // happened.
            if (Math.Abs(det) < 1e-18) return Identity;
            // Inverse of the 2x2 part is the adjugate over the determinant. The move is then
            // -R⁻¹·T, so inverse.Then(this) maps every point back onto itself.
            Xf2 r = new Xf2 { A = D / det, B = -B / det, C = -C / det, D = A / det };
            r.Tx = -(r.A * Tx + r.B * Ty);
            r.Ty = -(r.C * Tx + r.D * Ty);
            return r;
        }
    }

    public static class PaperXform
    {
        /// <summary>
        /// A run's layer for the paper item it brought: a plan's layer carries the xref it came in on
        /// -- "scheme7|BMP-HAW01". A layer without an xref, layer "0" or a layer already carrying one is kept as is.
        /// </summary>
        public static string HostLayer(string xref, string layer)
        {
            // Layer "0" and layers already holding '|' are never prefixed. This keeps a second
            // carry from stacking another xref name onto the layer.
            if (string.IsNullOrEmpty(xref) || string.IsNullOrEmpty(layer) || layer == "0" || layer.IndexOf('|') >= 0)
                return layer ?? "";
            return xref + "|" + layer;
        }

        /// <summary>
        /// A paper item through a model transform: a swing, a scale and a move with the code. The item keeps its
        /// own angle -- a reflection mirrors its hatch angles -- so the transform is rotation plus scale and
        /// optionally a mirror, never a shear. Its source is stamped with the insert it came in on. Returns null
        /// if there is no item.
        /// </summary>
        public static PaperPrim Carry(PaperPrim p, Xf2 m, string xref, string insertHandle)
        {
            if (p == null) return null;
            double s = m.Scale;
            // Rotations, hatch angles and text angles are kept in degrees, so the turn is
            // converted once here.
            double turn = m.TurnRad * 180.0 / Math.PI;   // the rotation it applies, in degrees
            PaperPrim q = new PaperPrim
            {
                Kind = p.Kind, Closed = p.Closed, WeightMm = p.WeightMm, Rgb = p.Rgb,
                Height = p.Height * s, RotDeg = p.RotDeg + turn,
                Face = p.Face, WidthFactor = p.WidthFactor, ObliqueRad = p.ObliqueRad,
                Text = p.Text, Order = p.Order, Mask = p.Mask,
                Font = p.Font, Shx = p.Shx,
                Layer = HostLayer(xref, p.Layer),
                HAlign = p.HAlign, VAlign = p.VAlign, ByOwnLines = p.ByOwnLines,
                LtShapes = p.LtShapes,
                Pattern = p.Pattern, ItemId = p.ItemId, Item = p.Item, PatScale = p.PatScale * s, Laid = p.Laid,
                TileL = p.TileL, TileW = p.TileW, Masked = p.Masked, SmallRunH = p.SmallRunH * s, AnnoScales = p.AnnoScales, AnnoPaperH = p.AnnoPaperH, InDimension = p.InDimension,
                Foreign = p.Foreign
            };
            // A carried item keeps the xref it already names; otherwise it takes the one it came in on.
            q.Xref = string.IsNullOrEmpty(p.Xref) ? (xref ?? "") : p.Xref;
            // The first carry remembers the original source; later carries keep it.
            q.XSource = string.IsNullOrEmpty(p.XSource) ? p.Source : p.XSource;
            // The item's original midpoint: its drawn extents' centre on the first carry, kept thereafter.
            q.XMid = string.IsNullOrEmpty(p.XSource)
                ? new LayPt((p.X0 + p.X1) / 2.0, (p.Y0 + p.Y1) / 2.0)
                : p.XMid;
            // This must come after XSource has taken p.Source, because Source is overwritten with
            // the insert handle here.
            q.Source = insertHandle ?? "";
            q.Nested = true;
            // A text's original midpoint is its insertion point, not the centre of its extents. It
            // is set only on the first carry, since a later carry finds XSource already set and
            // keeps the stored XMid.
            if (p.Kind == PaperKind.Text) q.XMid = string.IsNullOrEmpty(p.XSource) ? p.At : p.XMid;
            q.At = m.Apply(p.At);
            if (p.Pts != null) q.Pts = p.Pts.Select(m.Apply).ToArray();
            if (p.Loops != null) q.Loops = p.Loops.Select(l => (IList<LayPt>)l.Select(m.Apply).ToList()).ToList();
            // Dash lengths, pattern scale, heights and family spacing scale by s. Text and tile
            // sizes are copied unchanged.
            if (p.Dashes != null) q.Dashes = p.Dashes.Select(d => d * s).ToArray();
            if (p.Families != null)
                q.Families = p.Families.Select(f =>
                {
                    LayPt o = m.Apply(new LayPt(f.X0, f.Y0));
                    // A reflection reverses the sense of angles, so a mirrored map negates the
                    // family angle before the turn is added. Hatch lines then stay parallel to the
                    // mirrored outline.
                    double ang = (m.Mirrored ? -f.Angle : f.Angle) + turn;
                    return new PatFamily(ang, o.X, o.Y, f.Dx * s, f.Dy * s, (f.Dashes ?? new double[0]).Select(d => d * s).ToArray());
                }).ToList();
            return q.Boxed();
        }

        /// <summary>
        /// A tag through the same transform as what it tags: the quad, the segments and the arrow all move
        /// together; the gap, the corridor and the rest ride along.
        /// </summary>
        public static TagSpacing.Tag Carry(TagSpacing.Tag t, Xf2 m, string xref)
        {
            if (t == null) return null;
            Func<double, double, double[]> carryPt = (x, y) =>
            {
                LayPt p = m.Apply(new LayPt(x, y));
                return new[] { p.X, p.Y };
            };
            double[] q = null;
            // A quad with fewer than 8 numbers cannot give four corners, so it is dropped to null
            // instead of being carried in part.
            if (t.Quad != null && t.Quad.Length >= 8)
            {
                q = new double[8];
                for (int i = 0; i < 4; i++)
                {
                    double[] pt = carryPt(t.Quad[2 * i], t.Quad[2 * i + 1]);
                    q[2 * i] = pt[0]; q[2 * i + 1] = pt[1];
                }
            }
            var segs = new List<double[]>();
            if (t.Segs != null)
                foreach (double[] sg in t.Segs)
                {
                    // Each segment is read as x0, y0, x1, y1, so it must hold at least 4 values.
                    double[] a = carryPt(sg[0], sg[1]), b = carryPt(sg[2], sg[3]);
                    segs.Add(new[] { a[0], a[1], b[0], b[1] });
                }
            double[] c = carryPt(t.Ax, t.Ay);
            return new TagSpacing.Tag
            {
                Key = t.Key, Handle = t.Handle, Name = t.Name, Quad = q, Segs = segs, FromArrow = t.FromArrow,
                Ax = c[0], Ay = c[1], HasArrow = t.HasArrow, Gap = t.Gap, Corridor = t.Corridor, NoRoom = t.NoRoom,
                LongLeader = t.LongLeader, LongWords = t.LongWords, Stack = t.Stack,
                Layer = HostLayer(xref, t.Layer),
                Area = t.Area
            };
        }
    }

    /// <summary>
    /// A shape's move since it was laid: the record of where its line was put down, read against the line now.
    /// </summary>
    public sealed class ShapeMove
    {
        /// <summary>Where its line was put down, mm.</summary>
        public LayPt Then;
        /// <summary>Its centroid now, mm.</summary>
        public LayPt Now;
        /// <summary>The displacement, mm.</summary>
        public LayPt D;
        /// <summary>The turn about its centre, degrees (0 if it did not).</summary>
        public double TurnDeg;
        public bool Resized;

        /// <summary>
        /// These thresholds (0.5 mm, 0.05°) match the ones Words uses. A move that counts as Any
        /// therefore never reads "as laid" unless only Resized is set.
        /// </summary>
        public bool Any { get { return D.Length > 0.5 || Math.Abs(TurnDeg) > 0.05 || Resized; } }

        /// <summary>
        /// Its move since the laying (mm): the centroid (displacement), the first vertex measured around it (turn)
        /// and the area (resize).
        /// </summary>
        public static ShapeMove Of(ShapeRecord rec, IList<LayPt> lineMm, LayPt firstMm)
        {
            // At least three vertices are needed for a centroid and an area. Without a recorded
            // laying point there is nothing to compare against, so null is returned.
            if (rec == null || !rec.LineAt.HasValue || lineMm == null || lineMm.Count < 3) return null;
            ShapeMove m = new ShapeMove { Then = rec.LineAt.Value, Now = LayMath.Centroid(lineMm) };
            m.D = m.Now - m.Then;
            if (rec.LineFirst.HasValue)
            {
                LayPt a = rec.LineFirst.Value - m.Then, b = firstMm - m.Now;
                // Offsets of 1 mm or less give a direction too unreliable to measure a turn from,
                // so TurnDeg stays 0.
                if (a.Length > 1 && b.Length > 1)
                {
                    // Signed angle from the first vertex's offset then to its offset now.
                    // Atan2(cross, dot) gives -180..180 degrees, positive for an anticlockwise
                    // turn. For example, a = (1,0) and b = (0,1) give 90.
                    double t = Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y) * 180.0 / Math.PI;
                    // Round-off turns below 1e-9 degrees are snapped to exactly 0.
                    m.TurnDeg = Math.Abs(t) < 1e-9 ? 0 : t;
                }
            }
            double area = Math.Abs(LayMath.Area(lineMm));
            // A resize means an area change of more than 0.5 % of the recorded area. For example,
            // with 2,000,000 mm2 recorded, the area must change by more than 10,000 mm2. A record
            // with no area (0 or less) is never counted as resized.
            m.Resized = rec.LineMm2 > 0 && Math.Abs(area - rec.LineMm2) > 0.005 * rec.LineMm2;
            return m;
        }

        /// <summary>Carry a point with the reported move and turn.</summary>
        public LayPt Apply(LayPt p)
        {
            double t = TurnDeg * Math.PI / 180.0, c = Math.Cos(t), s = Math.Sin(t);
            LayPt o = p - Then;
            // The point is turned about the old centroid and then placed relative to the new one.
            // Resizing is not applied.
            return Now + new LayPt(o.X * c - o.Y * s, o.X * s + o.Y * c);
        }

        /// <summary>Its move as words: metres along and across its own field when a field axis is known, a turn, a resize.</summary>
        public string Words(Func<double, string> len, double? fieldAngleDeg, string field)
        {
            List<string> w = new List<string>();
            if (D.Length > 0.5)
            {
                if (fieldAngleDeg.HasValue)
                {
                    // Rotating the displacement by minus the field angle expresses it in the
                    // field's own axes. For example, a field at 90° with D = (0, 300) gives 300
                    // along and 0 across.
                    double a = -fieldAngleDeg.Value * Math.PI / 180.0;
                    double al = D.X * Math.Cos(a) - D.Y * Math.Sin(a), ac = D.X * Math.Sin(a) + D.Y * Math.Cos(a);
                    w.Add("moved " + len(Math.Abs(al)) + " along, " + len(Math.Abs(ac)) + " across" + (string.IsNullOrEmpty(field) ? "" : " " + field));
                }
                else w.Add("moved " + len(D.Length));
            }
            if (Math.Abs(TurnDeg) > 0.05) w.Add("turned " + Math.Abs(TurnDeg).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "°");
            if (Resized) w.Add("resized");
            return w.Count == 0 ? "as laid" : string.Join(", ", w.ToArray());
        }
    }

    /// <summary>
    /// One shape's reading: its move against the line now, its rings, and its area past its field.
    /// </summary>
    public sealed class ShapeState
    {
        /// <summary>Its stable id.</summary>
        public string Id = "";
        /// <summary>Its kept name -- the row's words.</summary>
        public string Name = "";
        /// <summary>Its parent field.</summary>
        public string Field = "";
        public bool HasRings;
        public ShapeMove Move;
        public string MoveWords;
        public bool GridFits;
        /// <summary>Mm2 past its own field.</summary>
        public double OutsideMm2;
        /// <summary>Its area now, mm2.</summary>
        public double ShapeMm2;
        public Func<double, string> Area;
        /// <summary>How many tiles are cut round it now, and how many were when laid. Negative when its field is not laid.</summary>
        public int CutNow = -1;
        public int CutThen = -1;
    }

    /// <summary>
    /// The shapes' problem rows: a laid shape whose own line moved after the field was laid -- put on the grid,
    /// re-lay or keep (one Ctrl+Z each) -- and a shape with part of its area outside its field, where the part
    /// outside is not cut.
    /// </summary>
    public static class ShapeRows
    {
        public const string Producer = "shapes";
        public const string KeyMoved = "shapes:moved";
        public const string KeyOutside = "shapes:outside";
        public const string MovedTitle = "Shape Moved Since Laid";
        public const string OutsideTitle = "Shape Outside Its Field";
        public const string Grid = "Put It on the Grid";
        public const string ReLay = "Re-Lay";
        public const string Keep = "Keep As Is";
        public const string Show = "Show";
        public const string RingsStay = "Its rings stay where they were laid (a ring is laid for its place and cannot be tied to the line): Re-Lay lays them round the line where it stands";

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>More than 100 mm2, and more than a thousandth of its area, outside its field.</summary>
        public static bool IsOutside(ShapeState s)
        {
            // The threshold is the larger of 100 mm2 and 0.1 % of the shape's area. For example, a
            // 5,000,000 mm2 shape needs more than 5,000 mm2 outside its field.
            return s != null && s.OutsideMm2 > Math.Max(100.0, 0.001 * s.ShapeMm2);
        }

        public static string Who(ShapeState s)
        {
            return (string.IsNullOrEmpty(s.Name) ? "A shape" : s.Name) + (string.IsNullOrEmpty(s.Field) ? "" : " in " + s.Field);
        }

        public static ProblemLine MovedLine(ShapeState s)
        {
            // A negative CutNow means the field is not laid, and the tile count sentence is
            // replaced by that statement. CutThen is shown only when it is known.
            string now = s.CutNow < 0 ? "its field is not laid: no tiles to cut" : s.CutNow + (s.CutNow == 1 ? " tile is" : " tiles are") + " now cut round it" + (s.CutThen >= 0 ? " (" + s.CutThen + " when laid)" : "");
            return new ProblemLine
            {
                Text = Who(s) + " " + (s.MoveWords ?? "moved") + " since it was laid",
                Detail = now + ". "
                    + (s.HasRings ? RingsStay + ". " : "")
                    + (s.GridFits ? "The pit rule puts it back on the grid" + (s.HasRings ? ", its rings with it" : "")
                                  + "; " : "")
                    + "Re-Lay cuts it again where it stands; Keep As Is leaves it.",
                Word = s.GridFits ? Grid : ReLay, Door = (s.GridFits ? "shapes:grid:" : "shapes:relay:") + s.Id,
                Tip = s.GridFits
                    ? "moves it onto the field's grid by the pit rule, its hole and fill with it: one Ctrl+Z"
                    : "opens the laying run on its field, the shape picked: Lay cuts it where it stands, one Ctrl+Z",
                Word2 = s.GridFits ? ReLay : Keep, Door2 = (s.GridFits ? "shapes:relay:" : "shapes:keep:") + s.Id,
                Tip2 = s.GridFits
                    ? "opens the laying run on its field, the shape picked: Lay cuts it where it stands, one Ctrl+Z"
                    : "its line as it stands is the shape now; the row goes until it moves again: one Ctrl+Z",
                Word3 = s.GridFits ? Keep : Show, Door3 = (s.GridFits ? "shapes:keep:" : "shapes:show:") + s.Id,
                Tip3 = s.GridFits
                    ? "its line as it stands is the shape now; the row goes until it moves again: one Ctrl+Z"
                    : "selects its line and fits the view: nothing changes"
            };
        }

        public static List<Problem> Rows(string path, IList<ShapeState> shapes)
        {
            List<Problem> rows = new List<Problem>();
            if (shapes == null) return rows;
            // Null entries and shapes without a measured move are skipped. IsOutside also rejects
            // null, so the outside list skips them too.
            List<ShapeState> moved = shapes.Where(s => s != null && s.Move != null && s.Move.Any).ToList();
            if (moved.Count > 0)
            {
                string sentence = moved.Count == 1
                    ? "1 shape's line moved after the field was cut round it"
                    : moved.Count + " shapes' lines moved after the field was cut round them";
                Problem p = Row(KeyMoved, Severity.Decide,
                    "Shape Moved Since Laid · " + moved.Count.ToString(Inv) + " — " + sentence + ". The field never"
                        + " moves by itself: each one is yours to put on the grid, re-lay or keep (one Ctrl+Z each).",
                    MovedTitle, sentence, path);
                p.Lines = moved.Select(MovedLine).ToList();
                p.Go = Show; p.Door = "shapes:showall:moved";
                // With a single shape, the row offers that line's own actions directly.
                if (moved.Count == 1)
                {
                    ProblemLine ln = p.Lines[0];
                    p.Fix = ln.Word; p.FixDoor = ln.Door; p.FixWord = ln.Word;
                    p.Fix2Word = ln.Word2; p.Fix2Door = ln.Door2; p.Fix2Tip = ln.Tip2;
                }
                p.Times = moved.Count;
                rows.Add(p);
            }
            List<ShapeState> outside = shapes.Where(IsOutside).ToList();
            if (outside.Count > 0)
            {
                string sentence = outside.Count == 1 ? "1 shape lies partly outside its field" : outside.Count + " shapes lie partly outside their fields";
                Problem p = Row(KeyOutside, Severity.Know,
                    "Shape Outside Its Field · " + outside.Count.ToString(Inv) + " — " + sentence + ": the part outside is not cut.",
                    OutsideTitle, sentence, path);
                p.Lines = outside.Select(s => new ProblemLine
                {
                    Text = (string.IsNullOrEmpty(s.Name) ? "A shape" : s.Name) + " lies " + (s.Area != null ? s.Area(s.OutsideMm2) : (s.OutsideMm2 / 1e6).ToString("0.00", Inv) + " m²") + " outside " + (string.IsNullOrEmpty(s.Field) ? "its field" : s.Field),
                    Detail = "the part outside is not cut",
                    Word = Show, Door = "shapes:show:" + s.Id,
                    Tip = "selects its line and fits the view: nothing changes"
                }).ToList();
                p.Times = outside.Count;
                rows.Add(p);
            }
            return rows;
        }

        static Problem Row(string key, Severity sev, string text, string subject, string what, string path)
        {
            return new Problem
            {
                Producer = Producer, Family = "fault", Key = key + ":" + path, Sev = sev, Rank = 46,
                Icon = sev == Severity.Know ? "ℹ" : "⚠", Text = text, Subject = subject, What = what,
                Path = path, Locates = string.IsNullOrEmpty(path) ? Locates.Nowhere : Locates.File
            };
        }
    }
}
