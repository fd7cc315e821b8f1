/*
 * Handles the lay preview and its dialog: a press on the stage either switches the shown pick,
 * starts a pan, move or turn drag, or sets a follow, point or edge choice at once. Stage_Down
 * writes _dragFrom and _dragMode, Stage_Move reads them to shift the view or the placement, and
 * Stage_Up clears them and recomputes only after a placement edit. Lay gathers the choice of every
 * pick, and Close returns none. The nested classes keep per-stage recompute timings, clip segments
 * to the area's loops with a coarse cell grid before any exact clip, and hold each pick's own
 * settings while another pick is shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Lay Out Area — the picture of the lay, the picks and their choices. Dragging on the
    /// picture pans it, moves the lay or turns it; Lay returns every pick's choice.
    /// </summary>
    public partial class LayWindow
    {
        private static readonly Brush FTaper = B("#3C4A63");
        private static readonly Brush FFit = B("#2F4A52");
        private static readonly Brush FSaw = B("#E0A83A");
        private static readonly Brush FOff = B("#6A6A6A");

        /// <summary>
        /// Used by Lag.Line, so its numbers and thousands separators print the same whatever the
        /// user's locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The preview's own palette — dark.</summary>
        private static readonly Brush PArea = B("#2B2B2B");
        private static readonly Brush PLine = B("#9A9A9A");
        private static readonly Brush PCut = B("#4A3F2A");
        private static readonly Brush PSl = B("#6A3029");
        private static readonly Brush PEdge = B("#B0B0B0");
        private static readonly Brush PPick = B("#4880BC");
        private static readonly Brush PPt = B("#E07B6B");
        private static readonly Brush PPit = B("#2F4032");
        private static readonly Brush PTone = B("#3B3428");

        #region the stage — clicks and drags

        /// <summary>
        /// Only one press can act: switching picks, a follow click, a point or an edge choice each
        /// return without capturing the mouse, and every other press captures it for a drag.
        /// </summary>
        private void Stage_Down(object sender, MouseButtonEventArgs e)
        {
            Point at = e.GetPosition(Stage);
            // A click can switch to another pick only when more than one lay was picked.
            if (_picks.Count > 1)
            {
                LayPt w = W(at);
                int hit = LayAt(w);
                // Even-odd rule over all loops, holes included: a point inside the outer loop and
                // inside one hole counts 2, so it is outside the area.
                int inLoops = 0;
                foreach (var loop in _loops)
                    if (LayMath.Inside(loop, w)) inLoops++;
                bool inside = (inLoops & 1) == 1;
                // A click on another lay switches to it only when it falls outside the current
                // area, so clicks on the current area still reach the drag and choice code below.
                if (hit >= 0 && !inside)
                {
                    Switch(hit);
                    return;
                }
            }

            // Pan is the default drag; the branches below replace it or cancel it.
            _dragFrom = at;
            _dragMode = "pan";
            // In follow mode a click that FollowClick takes (an edge or a corner) starts no drag.
            if (_as == "true" && _refusal == null && _dir == "follow" && FollowClick(at))
            {
                _dragMode = null;
                return;
            }

            // Placement edits need a true-size lay with no refusal, families loaded and a count
            // that exists, is running, was stopped or was estimated.
            if (_as == "true" && _refusal == null && _fams != null && (_c != null || _counting || _stopped || _estimated))
            {
                // A press within 12 px of the handle turns the lay and keeps the current origin as
                // the pivot; elsewhere the start mode decides.
                if (_dir == "hand" && (at - Handle()).Length < 12.0)
                {
                    _dragMode = "rot";
                    _pivot = _place.O;
                }
                else if (_start == "hand")
                {
                    _dragMode = "move";
                    _dragOrigin = _place.O;
                }
                else if (_start == "point")
                {
                    _point = W(at);
                    _dragMode = null;
                    Recompute();
                    return;
                }
                else if (_start == "edge" || _dir == "edge")
                {
                    // When no edge lies within 8 px, the press falls through to a captured pan.
                    int edge = NearEdge(at);
                    if (edge >= 0)
                    {
                        _edge = edge;
                        _dragMode = null;
                        Recompute();
                        return;
                    }
                }
            }
            // Capture keeps move and release events coming to the stage even when the pointer
            // leaves it mid-drag.
            Stage.CaptureMouse();
        }

        /// <summary>The outer edge within 8 px of the click, or -1.</summary>
        private int NearEdge(Point at)
        {
            // Projects the click onto each edge in screen space and clamps t to [0,1], so the
            // closest point stays on the segment; for an edge (0,0)-(100,0) and a click at (50,5),
            // t is 0.5 and the distance 5 is under 8, so that edge wins.
            int best = -1;
            // The start value is the 8 px limit; the test is strict, so of two equally near edges
            // the first one stays.
            double bestDist = 8.0;
            for (int i = 0; i < _outer.Count; i++)
            {
                Point a = S(_outer[i]);
                Vector d = S(_outer[(i + 1) % _outer.Count]) - a;
                double len2 = d.X * d.X + d.Y * d.Y;
                // Edges shorter than 1 px on screen are skipped, which also keeps the division
                // below away from zero.
                if (len2 < 1.0) continue;
                double t = Math.Max(0.0, Math.Min(1.0, ((at.X - a.X) * d.X + (at.Y - a.Y) * d.Y) / len2));
                double dist = (at - (a + d * t)).Length;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }
            return best;
        }

        private void Stage_Move(object sender, MouseEventArgs e)
        {
            if (!_dragFrom.HasValue || _dragMode == null) return;
            Point at = e.GetPosition(Stage);

            if (_dragMode == "pan")
            {
                // Screen pixels become drawing units through the scale _k, and Y flips because
                // screen Y grows downward; dragging 20 px right at _k = 2 lowers _ox by 10, so the
                // picture follows the pointer.
                Vector d = at - _dragFrom.Value;
                _ox -= d.X / _k;
                _oy += d.Y / _k;
                // The anchor moves with each event, so each pan step adds only the latest
                // increment.
                _dragFrom = at;
                Draw();
                return;
            }
            if (_dragMode == "move")
            {
                // Unlike pan, the anchor stays at the press, so the point is always the drag
                // origin plus the whole offset since the press.
                Vector d = at - _dragFrom.Value;
                LayPt m = FromV(new LayPt(d.X / _k, -d.Y / _k));
                _point = new LayPt(_dragOrigin.X + m.X, _dragOrigin.Y + m.Y);
                RequestDragRecompute();
                return;
            }
            if (_dragMode == "rot")
            {
                Point mark = S(MarkPoint());
                LayPt v = FromV(new LayPt(at.X - mark.X, -(at.Y - mark.Y)));
                // The angle comes from the pointer's direction around the mark, less the signed
                // bond angle, and is rounded to half degrees: 37.3° gives Round(74.6)/2 = 37.5°.
                _angle = Math.Round((Math.Atan2(v.Y, v.X) * 180.0 / Math.PI - _usign * BondDeg) * 2.0) / 2.0;
                RequestDragRecompute();
            }
        }

        private void Stage_Up(object sender, MouseButtonEventArgs e)
        {
            // Read before the mode is cleared below.
            bool edited = _dragMode == "move" || _dragMode == "rot";
            // A turn made under Best Cuts keeps the placement it ended on in _released.
            if (_dragMode == "rot" && _start == "best" && _pivot.HasValue)
                _released = _place;
            _dragFrom = null;
            _dragMode = null;
            _pivot = null;
            Stage.ReleaseMouseCapture();
            // A pan changes only the view, so only a move or a turn recomputes.
            if (edited) Recompute();
        }

        #endregion

        #region the guide line

        /// <summary>
        /// Any key not listed, including null, shows the pattern file text; the direction and
        /// colour lines depend on the current state at the time of the call.
        /// </summary>
        private void ShowGuide(string key)
        {
            switch (key)
            {
                case "as":
                    Guide("Lay As", "Hatch is the project's H1 and H2, as today · True Size is the real tile alone: it takes H1's place and the H2 goes");
                    return;
                case "tile":
                case "alloc":
                    Guide(key == "alloc" ? "The Project's Hatches" : "Tile",
                        key == "alloc"
                            ? "H1 and H2 come from the project's allocation for the variant; this window only chooses how the area is laid"
                            : "the variant's size row gives the tile and its laying pattern the bond · Fix the Variant… changes them and comes back");
                    return;
                case "joint":
                    Guide("Joint", "One Line: the tiles touch, one line between them · Two Lines: a gap you choose, drawn as two lines (it reads at 1:20)");
                    return;
                case "dir":
                    Guide("Direction", _dir == "follow"
                        ? "Follow the Edges: the pieces run along the edges by the five rules; click an edge to follow it or not, a corner to swap which leg runs"
                        : "which way the courses run, read in your current UCS; the picture turns as the drawing does");
                    return;
                case "start":
                    Guide("Start", "where the lay starts — kept on the hatch, so a re-lay repeats it · Best Cuts keeps the fewest slivers, By Hand where you let go");
                    return;
                case "areas":
                    Guide("The Areas", "the blue row is the lay you are setting · touching areas of one variant are One Floor: one grid, the joints run through the seam");
                    return;
                case "colour":
                    Guide("Colour", _mix == null
                        ? "the variant is one colour: every tile is it"
                        : "how many of each colour and how they spread, for this area · the shares always make 100 · each tile is one colour");
                    return;
                case "laidon":
                    Guide("Laid On", "which of the variant's build-ups this area is laid on — On Grade, Over Slab … · kept on the area through every re-lay; the schedule keeps one code and counts nothing from it");
                    return;
                case "border":
                    Guide("Its Border", "the border is laid first and the field moves in to its inner line · the Border window opens and comes back here");
                    return;
                default:
                    Guide("The Pattern File", "the .PAT the suite writes for this tile, bond and joint, in millimetres; a missing file is rebuilt from its name");
                    return;
            }
        }

        private void Guide(string title, string line)
        {
            GuideLine.Text = title + " · " + line;
            // The tooltip holds the full text, so a line cut short by the window can still be
            // read.
            GuideLine.ToolTip = GuideLine.Text;
        }

        private static bool IsPat(string a, string b)
        {
            // A null first argument counts as empty; only the first argument is trimmed, and case
            // is ignored.
            return string.Equals((a ?? "").Trim(), b, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Lay and Close

        private void Lay_Click(object sender, RoutedEventArgs e)
        {
            LayPlacer.Choice choice = Choice();
            // A true-size two-line joint with no gap of its own takes the current gap.
            if (choice.TrueSize && choice.Joint == "two" && !choice.Gap.HasValue)
                choice.Gap = GapNow;
            // Under Best Cuts with a best placement known, the found place is kept in the choice.
            if (choice.TrueSize && choice.Start == "best" && _bestKnown)
                choice.Place = _place;
            // The running job is cancelled before the result is stored and saved.
            CancelJob();
            Result = choice;
            Save();
            Results = new List<LayPlacer.Choice>();
            // Results holds one choice per pick, in pick order; the shown pick gives its edited
            // choice, and the others give the choices they kept.
            for (int i = 0; i < _picks.Count; i++)
                Results.Add(i == _cur ? choice : ChoiceOf(_picks[i]));
            Hn.EndDialog(this, true);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Result becomes null and the dialog ends with false; Results is left as it was.
            Result = null;
            Hn.EndDialog(this, false);
        }

        #endregion

        #region the lag line

        /// <summary>Where a window spends its recompute time, by stage (place / count / best cuts / groups /
        /// draw / report / guide), summed over N recomputes. Kept lightweight: one GetTimestamp per stage.</summary>
        private sealed class Lag
        {
            /// <summary>
            /// Milliseconds summed per stage across N recomputes; Line prints the sums as they are,
            /// not averages.
            /// </summary>
            public double Place, Count, Best, Groups, Draw, Report, Guide, Total;
            public int N;
            public static long Now() { return Stopwatch.GetTimestamp(); }
            /// <summary>
            /// Converts timestamp ticks to milliseconds: with a frequency of 10,000,000 a
            /// difference of 25,000 ticks gives 2.5 ms.
            /// </summary>
            public static double Ms(long a, long b) { return (b - a) * 1000.0 / Stopwatch.Frequency; }
            public string Line(double est)
            {
                return string.Format(Inv,
                    "{0} recompute(s), ~{1:N0} tiles · place {2:0} · count {3:0} · best cuts {4:0} · groups {5:0} · draw {6:0} · report {7:0} · guide {8:0} · total {9:0} ms",
                    N, est, Place, Count, Best, Groups, Draw, Report, Guide, Total);
            }
        }

        #endregion

        #region clipping lines to the area

        /// <summary>
        /// A coarse grid over the loops: a short segment whose cells are all inside or all outside
        /// is answered at once; one touching an edge cell falls back to the exact clip.
        /// </summary>
        private sealed class ClipGrid
        {
            /// <summary>
            /// Grid origin at the loops' lower-left corner, and the cell width and height in
            /// drawing units.
            /// </summary>
            private readonly double _x0, _y0, _cw, _ch;
            private readonly int _nx, _ny;
            private readonly sbyte[] _cell;   // 1 inside, -1 outside, 0 on an edge
            private readonly IList<IList<LayPt>> _loops;

            public ClipGrid(IList<IList<LayPt>> loops)
            {
                _loops = loops;
                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                int count = 0;
                foreach (var loop in loops)
                {
                    foreach (var p in loop)
                    {
                        minX = Math.Min(minX, p.X);
                        minY = Math.Min(minY, p.Y);
                        maxX = Math.Max(maxX, p.X);
                        maxY = Math.Max(maxY, p.Y);
                        count++;
                    }
                }
                // A floor of 1e-6 keeps a flat or single-point set of loops from giving zero-size
                // cells.
                double width = Math.Max(1e-6, maxX - minX);
                double height = Math.Max(1e-6, maxY - minY);
                // Cells per side are 16 times the whole part of the square root of the vertex
                // count, clamped to 16–256: 100 vertices give 160, 5 give 2 × 16 = 32.
                int n = Math.Max(16, Math.Min(256, (int)Math.Sqrt(Math.Max(1, count)) * 16));
                _nx = n;
                _ny = n;
                // Cells a hair wider than width/n put the maximum coordinate in cell n-1, not n.
                _cw = width / n * 1.0000001;
                _ch = height / n * 1.0000001;
                _x0 = minX;
                _y0 = minY;
                _cell = new sbyte[n * n];

                // First pass: every cell near a loop edge is set to 2, padded by one cell on each
                // side.
                foreach (var loop in loops)
                {
                    for (int i = 0; i < loop.Count; i++)
                    {
                        LayPt a = loop[i];
                        LayPt b = loop[(i + 1) % loop.Count];
                        int cx0 = Cx(Math.Min(a.X, b.X)) - 1;
                        int cx1 = Cx(Math.Max(a.X, b.X)) + 1;
                        int cy0 = Cy(Math.Min(a.Y, b.Y)) - 1;
                        int cy1 = Cy(Math.Max(a.Y, b.Y)) + 1;
                        double dx = b.X - a.X, dy = b.Y - a.Y;
                        // Samples about every half cell along the edge, so no crossed cell is
                        // skipped.
                        int steps = (int)Math.Ceiling(Math.Sqrt(dx * dx + dy * dy) / (0.5 * Math.Min(_cw, _ch)));
                        // A small padded box (16 cells or fewer) or a very short edge marks its
                        // whole box; a longer edge marks a 3×3 block around each sample.
                        if ((long)(cx1 - cx0 + 1) * (cy1 - cy0 + 1) <= 16L || steps < 2)
                        {
                            Mark(cx0, cx1, cy0, cy1);
                        }
                        else
                        {
                            for (int s = 0; s <= steps; s++)
                            {
                                double t = (double)s / steps;
                                int cx = Cx(a.X + dx * t);
                                int cy = Cy(a.Y + dy * t);
                                Mark(cx - 1, cx + 1, cy - 1, cy + 1);
                            }
                        }
                    }
                }

                // Second pass: marked cells become 0, and each other cell takes the even-odd
                // answer at its centre, 1 inside or -1 outside.
                for (int y = 0; y < _ny; y++)
                {
                    for (int x = 0; x < _nx; x++)
                    {
                        int i = y * _nx + x;
                        if (_cell[i] == 2)
                        {
                            _cell[i] = 0;
                            continue;
                        }
                        var centre = new LayPt(_x0 + (x + 0.5) * _cw, _y0 + (y + 0.5) * _ch);
                        int hits = 0;
                        foreach (var loop in loops)
                            if (LayMath.Inside(loop, centre)) hits++;
                        _cell[i] = (sbyte)((hits & 1) == 1 ? 1 : -1);
                    }
                }
            }

            private void Mark(int cx0, int cx1, int cy0, int cy1)
            {
                // Clamps to the grid, since the one-cell padding and Cx/Cy can reach beyond it.
                cx0 = Math.Max(0, cx0);
                cy0 = Math.Max(0, cy0);
                cx1 = Math.Min(_nx - 1, cx1);
                cy1 = Math.Min(_ny - 1, cy1);
                for (int y = cy0; y <= cy1; y++)
                    for (int x = cx0; x <= cx1; x++)
                        _cell[y * _nx + x] = 2;
            }

            /// <summary>
            /// Cell indices may be negative or at least n for points beyond the loops; callers
            /// clamp or test.
            /// </summary>
            private int Cx(double x) { return (int)Math.Floor((x - _x0) / _cw); }
            private int Cy(double y) { return (int)Math.Floor((y - _y0) / _ch); }

            public void Clip(LayPt a, LayPt b, List<LayPt[]> into)
            {
                int x0 = Cx(Math.Min(a.X, b.X));
                int x1 = Cx(Math.Max(a.X, b.X));
                int y0 = Cy(Math.Min(a.Y, b.Y));
                int y1 = Cy(Math.Max(a.Y, b.Y));
                // A segment whose box lies wholly beyond the grid is outside every loop and adds
                // nothing.
                if (x1 < 0 || y1 < 0 || x0 >= _nx || y0 >= _ny) return;

                // Fast path only for a box wholly inside the grid that spans 9 cells or fewer.
                if (x0 >= 0 && y0 >= 0 && x1 < _nx && y1 < _ny && (x1 - x0 + 1) * (y1 - y0 + 1) <= 9)
                {
                    sbyte first = _cell[y0 * _nx + x0];
                    // An edge cell (0) rules out the fast answer from the start.
                    bool same = first != 0;
                    for (int y = y0; y <= y1 && same; y++)
                        for (int x = x0; x <= x1 && same; x++)
                            if (_cell[y * _nx + x] != first) same = false;
                    if (same)
                    {
                        // All cells inside: the whole segment is kept; all outside: it is dropped.
                        if (first == 1) into.Add(new[] { a, b });
                        return;
                    }
                }
                // Everything else goes to the exact clip against the loops.
                LayMath.ClipSegment(a, b, _loops, into);
            }
        }

        #endregion

        #region the picks

        /// <summary>One picked lay with the choices it keeps while another pick is shown.</summary>
        private sealed class Pick
        {
            public LayPlacer.Lay Lay;
            public string JointOwn;
            public string LaidNote;
            public double? GapOwn;
            public double Angle;
            public LayPt? Point;
            public LayPlace? Place;
            public bool BestKnown;
            public LayCountResult Count;
            public LayMixChoice Mix;
            public string LaidOn;
            public FollowChoice Follow;
            public Pick PartOf;
            /// <summary>
            /// A new pick starts as True Size, direction "0", starting at an edge, with no edge
            /// chosen (-1, as NearEdge gives for none).
            /// </summary>
            public string As = "true";
            public string Dir = "0";
            public string Start = "edge";
            public int Edge = -1;
            /// <summary>A hatch today, set to True Size: the pass lays it.</summary>
            public bool HatchChosen { get { return As == "true" && !Lay.Floor.Laid; } }
            /// <summary>Laid at true size today, set to Hatch: the pass puts it back.</summary>
            public bool TrueChosen { get { return As == "hatch" && Lay.Floor.Laid; } }
            public bool TrueSize { get { return As == "true"; } }
            /// <summary>The pass has something to do with it: a true-size lay its variant can give, or a laid area going back.</summary>
            public bool CanLay { get { return As == "hatch" ? Lay.Floor.Laid : Lay.Floor.Facts != null && Lay.Floor.Facts.CanLay; } }
            /// <summary>A hatch needs no count; a true-size lay has its pieces counted.</summary>
            public bool HasCounts { get { return As != "true" || Count != null; } }
        }

        #endregion
    }
}
