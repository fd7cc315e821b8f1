using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    // The data structures under the Anatomy's pictures: a list of things-to-draw, in mm, with the
    // y axis pointing up as in the drawing.
    internal sealed class AnatOp
    {
        public AnatKind Kind;
        public Point A, B;           // Line ends; Circle centre in A; Text at A
        public Point[] Pts;          // Poly vertices, in order
        public bool Closed;
        public double R;             // Circle radius; Arc radius
        public double A0, A1;        // Arc: start and end angles
        public bool Px;              // Circle radius is in screen px, not mm
        /// <summary>
        /// A null colour leaves out that layer. An op with neither stroke nor fill still counts in
        /// the bounds.
        /// </summary>
        public Color? St = null;     // stroke; null = no stroke
        public Color? Fill = null;   // fill;   null = no fill
        public bool Hatched;
        public double W = 1.3;       // stroke width, mm
        public double Wmm;
        public double Op = 1d;       // element opacity, 0..1
        public double[] Dash;        // stroke dash pattern
        public double Fs = 11d;      // text size in screen px
        public double Fsmm;
        public string An = "middle"; // text anchor: start | middle | end
        public bool Bold;
        public bool Mid;
        public bool Cap;             // line: round caps
        public double Dx, Dy;        // offset in mm
        public string Face;          // font family
        public string S;             // text
        public List<double[]> Cmds;  // Path: each entry is a command code followed by its coordinates
        public bool RoundJoin;       // Path: round joins
        public double Wf = 1d;
    }
    internal sealed class AnatScene
    {
        public string Title = "One Tag";
        public string Note = "";
        public readonly List<AnatOp> Ops = new List<AnatOp>();
        /// <summary>
        /// These start inverted at ±1e9 so the first point added sets both ends. A scene with no
        /// inked ops keeps X0 greater than X1.
        /// </summary>
        public double X0 = 1e9, Y0 = 1e9, X1 = -1e9, Y1 = -1e9;   // ink bounds, mm, y-up
        /// <summary>
        /// Bounds take only the listed points. Stroke width and the Dx/Dy offsets are not added.
        /// </summary>
        private void Grow(double x, double y) { if (x < X0) X0 = x; if (x > X1) X1 = x; if (y < Y0) Y0 = y; if (y > Y1) Y1 = y; }

        public AnatOp L(Point a, Point b, Color? st, double w = 1.3, double[] dash = null, double op = 1d, bool cap = false, double dx = 0, double dy = 0) { var o = new AnatOp { Kind = AnatKind.Line, A = a, B = b, St = st, W = w, Dash = dash, Op = op, Cap = cap, Dx = dx, Dy = dy }; Ops.Add(o); Grow(a.X, a.Y); Grow(b.X, b.Y); return o; }
        /// <summary>
        /// A radius in screen pixels has no size in mm, so only the centre widens the bounds.
        /// </summary>
        public AnatOp C(Point c, double r, Color? st, double w = 1.3, Color? fill = null, bool px = false, double[] dash = null, double op = 1d, double dx = 0, double dy = 0) { var o = new AnatOp { Kind = AnatKind.Circle, A = c, R = r, St = st, W = w, Fill = fill, Px = px, Dash = dash, Op = op, Dx = dx, Dy = dy }; Ops.Add(o); double pad = px ? 0 : r; Grow(c.X - pad, c.Y - pad); Grow(c.X + pad, c.Y + pad); return o; }
        public AnatOp P(Point[] pts, Color? st, double w = 1.3, Color? fill = null, bool closed = false, bool hatched = false, double wmm = 0, double op = 1d, bool cap = false) { var o = new AnatOp { Kind = AnatKind.Poly, Pts = pts, St = st, W = w, Fill = fill, Closed = closed, Hatched = hatched, Wmm = wmm, Op = op, Cap = cap }; Ops.Add(o); foreach (var p in pts) Grow(p.X, p.Y); return o; }
        /// <summary>
        /// The whole circle is bounded, whatever the angles, so a short arc can leave empty margin.
        /// </summary>
        public AnatOp Arc(Point c, double r, double a0, double a1, Color? st, double w = 1.3) { var o = new AnatOp { Kind = AnatKind.Arc, A = c, R = r, A0 = a0, A1 = a1, St = st, W = w }; Ops.Add(o); Grow(c.X - r, c.Y - r); Grow(c.X + r, c.Y + r); return o; }
        /// <summary>
        /// Text never widens the bounds, because its extent in mm is unknown here. Bound can
        /// reserve room for it by hand.
        /// </summary>
        public AnatOp T(Point p, string s, Color? fill = null, double fs = 11d, double fsmm = 0, string an = "middle", bool bold = false, bool mid = false, double dx = 0, double dy = 0) { var o = new AnatOp { Kind = AnatKind.Text, A = p, S = s, Fill = fill ?? TagAnatomy.Txt, Fs = fs, Fsmm = fsmm, An = an, Bold = bold, Mid = mid, Dx = dx, Dy = dy }; Ops.Add(o); return o; }
        /// <summary>
        /// Code 2 bounds only its end point (5,6) and code 3 bounds both its pairs. Any other code
        /// bounds just (1,2), so the remaining points of a command never count. Entries that are
        /// null or shorter than 3 are skipped.
        /// </summary>
        public AnatOp D(List<double[]> cmds, Color? st, double w = 1.3, Color? fill = null, bool closed = false, bool roundJoin = false) { var o = new AnatOp { Kind = AnatKind.Path, Cmds = cmds, St = st, W = w, Fill = fill, Closed = closed, RoundJoin = roundJoin }; Ops.Add(o); foreach (var c in cmds) { if (c == null || c.Length < 3) continue; int k = (int)c[0]; if (k == 2 && c.Length >= 7) Grow(c[5], c[6]); else if (k == 3 && c.Length >= 5) { Grow(c[1], c[2]); Grow(c[3], c[4]); } else Grow(c[1], c[2]); } return o; }
        public void Bound(double x, double y) { Grow(x, y); }

        public readonly List<double[]> Marks = new List<double[]>();

        public List<string> Texts() { var t = new List<string>(); foreach (var o in Ops) if (o.Kind == AnatKind.Text) t.Add(o.S); return t; }
    }
}
