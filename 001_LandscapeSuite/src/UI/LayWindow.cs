/*
 * Handles the window's "follow the edges" direction: it computes a follow lay for the current
 * area, splits it into one plan per leg, builds its option rows, and writes its report and
 * preview. RecomputeFollow clears the cached results and refuses when the estimated piece count is
 * above FollowCap. Otherwise it stores the engine's result in _fl and, if there are parts, queues
 * AutoOpenParts at background priority. That call runs OpenParts(false), which appends one pick
 * per part to _picks, each with PartOf pointing at its parent, and PartButtons then links the legs
 * to each other and back to the parent. Every option control writes into _follow, sets _lit and
 * calls Recompute, so each change rebuilds _fl.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Follow;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class LayWindow : Window
    {
        /// <summary>
        /// Result of the last follow; null until computed, and left null when the estimate is
        /// refused or the engine throws.
        /// </summary>
        Core.Follow.FollowLay _fl;
        private Core.Follow.FollowUnit _followUnit;
        private bool _cutList;
        /// <summary>
        /// Estimated piece count above which RecomputeFollow refuses to follow; an estimate of
        /// 60,001 is refused, 60,000 is not.
        /// </summary>
        const double FollowCap = 60000;

        /// <summary>
        /// Results keep _picks order, so legs come back in the order OpenParts added them, which is
        /// what makes "Next Part" step through them in sequence.
        /// </summary>
        List<Pick> PartsOf(Pick src)
        {
            return _picks.Where(p => p.PartOf == src).ToList();
        }

        /// <summary>
        /// Offers to open a piece's other legs, or to get back to the followed lay one of them came out of.
        /// </summary>
        void PartButtons()
        {
            // No button unless _cur is a valid index and _as holds the string "true".
            if (_cur < 0 || _cur >= _picks.Count || _as != "true")
            {
                return;
            }
            var p = _picks[_cur];
            Button b = null;
            // A parent follow pick offers "See the Legs" only when exactly one leg exists per part
            // and Split is set; if that does not hold, no button is added here.
            if (_dir == "follow" && _fl != null && _fl.Parts.Count > 0 && p.PartOf == null)
            {
                if (PartsOf(p).Count == _fl.Parts.Count && _follow.Split)
                {
                    b = Hn.Btn(this, "See the Legs ▸", () => OpenParts(true));
                }
            }
            else if (p.PartOf != null)
            {
                // On a leg, its siblings are found through the shared parent. For example, with
                // three legs, the third (i = 2) gives i + 1 = 3, which is not below 3, so its
                // button returns to the followed lay.
                var all = PartsOf(p.PartOf);
                var i = all.IndexOf(p);
                b = Hn.Btn(
                    this,
                    i + 1 < all.Count ? "Next Part ▸" : "Back to the Followed Lay ▸",
                    () => Switch(_picks.IndexOf(i + 1 < all.Count ? all[i + 1] : p.PartOf))
                );
            }
            if (b == null)
            {
                return;
            }
            // The button goes into Report's inlines after a line break, so the report text must
            // already be written when this runs.
            b.MinWidth = 0;
            b.Padding = new Thickness(10, 0, 10, 0);
            b.Margin = new Thickness(0, 4, 0, 0);
            Report.Inlines.Add(new LineBreak());
            Report.Inlines.Add(new InlineUIContainer(b));
        }

        /// <summary>
        /// Turns a followed area into a run of plans of its own, one for each leg it breaks into.
        /// </summary>
        void OpenParts(bool show)
        {
            // Takes the pick at _cur without a range check; both callers check _cur first.
            var plan = _picks[_cur];
            var fl = _fl;
            if (fl == null || fl.Parts.Count == 0)
            {
                return;
            }
            var existing = PartsOf(plan);
            // The legs already match the part count and Split is on, so nothing is rebuilt; when
            // showing, this only jumps to the first leg.
            if (existing.Count == fl.Parts.Count && _follow.Split)
            {
                if (show)
                {
                    Switch(_picks.IndexOf(existing[0]));
                }
                return;
            }
            // Legs left over from an earlier split with a different part count are removed, and
            // _nAreas drops with each one so the area count stays in step with _picks.
            foreach (var o in existing)
            {
                _picks.Remove(o);
                _nAreas--;
            }
            // Split is set and saved before the legs are built; the guard above, PartButtons and
            // AutoOpenParts all test it together with the leg count.
            _follow.Split = true;
            Save();
            // Each leg copies every setting of the parent's first area but takes one part polygon
            // as its only loop, and SplitFrom points back at that area. A null name gives "the
            // area · Part 2" for the second leg.
            var t = plan.Lay.Areas[0];
            for (var i = 0; i < fl.Parts.Count; i++)
            {
                var poly = fl.Parts[i];
                var area = new LayPlacer.Target
                {
                    BlockId = t.BlockId,
                    VariantKey = t.VariantKey,
                    Name = (t.Name ?? "the area") + " · Part " + (i + 1),
                    Facts = t.Facts,
                    Loops = new List<IList<LayPt>> { poly },
                    H1Pattern = t.H1Pattern,
                    H1Scale = t.H1Scale,
                    H1Angle = t.H1Angle,
                    H1Origin = t.H1Origin,
                    MmPerU = t.MmPerU,
                    Normal = t.Normal,
                    Colours = t.Colours,
                    SplitFrom = t,
                };
                // Each leg gets its own Lay, flagged Split, which reuses the parent lay's H1 and
                // H2.
                var plan2 = new LayPlacer.Lay { Split = true };
                plan2.Areas.Add(area);
                plan2.H1 = plan.Lay.H1;
                plan2.H2 = plan.Lay.H2;
                var pk = NewPick(plan2);
                // Legs are laid along an edge with the "best" start, on the longest edge of their
                // own polygon.
                pk.Dir = "edge";
                pk.Start = "best";
                pk.Edge = FollowEngine.LongestEdge(poly);
                pk.PartOf = plan;
                _picks.Add(pk);
                _nAreas++;
            }
            _fitted = false;
            if (show)
            {
                // With show, the view moves to the first leg and the foot line explains how to
                // walk through the legs.
                Switch(_picks.IndexOf(PartsOf(plan)[0]));
                FootLine.Text =
                    "Leg 1 of "
                    + fl.Parts.Count
                    + " · Along an Edge on its long side · Next Part ▸ to the next one · one Lay lays them all, one Ctrl+Z";
            }
            else
            {
                // Without show, the current pick stays selected and only a recompute with _lit set
                // to "areas" follows.
                _lit = "areas";
                Recompute();
            }
        }

        void AutoOpenParts()
        {
            // Runs later through the dispatcher, so it checks direction, result, index and _as
            // again before doing anything. Any exception is only noted, which leaves the follow
            // lay unsplit.
            try
            {
                if (_dir != "follow" || _fl == null || _fl.Parts.Count == 0 || _cur < 0 || _cur >= _picks.Count || _as != "true")
                {
                    return;
                }
                var plan = _picks[_cur];
                // A leg is never split again.
                if (plan.PartOf != null)
                {
                    return;
                }
                var made = PartsOf(plan);
                if (made.Count == _fl.Parts.Count && _follow.Split)
                {
                    return;
                }
                OpenParts(false);
            }
            catch (Exception ex)
            {
                Fault.Note("LayWindow — the legs of a split lay were not opened", ex);
            }
        }

        void RecomputeFollow()
        {
            // The old result and the cached _c and _fams are cleared first, so a refusal or a
            // failure leaves nothing stale behind.
            _fl = null;
            _c = null;
            _fams = null;
            _followUnit = FollowCount.UnitOf(_spec);
            // AreaM2 is multiplied by 1.0e6, which converts square metres to square millimetres
            // for the estimate.
            double est = LayCount.EstimatePieces(_spec, AreaM2() * 1.0e6);
            // For example, an estimate of 75,000 sets the refusal "About 75,000 pieces…" and
            // returns with _fl still null.
            if (est > FollowCap)
            {
                _refusal = string.Format(
                    Inv,
                    "About {0:N0} pieces: too many to follow the edges here, piece by piece. Lay a smaller area, or choose another Direction.",
                    est
                );
                return;
            }
            try
            {
                // Arcs are passed only when there is exactly one per loop; otherwise the engine
                // gets null.
                _fl = FollowEngine.Lay(
                    _follow.Input(_loops, _followUnit, _t.Arcs != null && _t.Arcs.Count == _loops.Count ? _t.Arcs : null)
                );
            }
            catch (Exception e)
            {
                // A failed follow is logged, and its message goes into _refusal in place of a
                // result.
                Fault.Note("LayWindow — Follow the Edges", e);
                _refusal = "The edges could not be followed on this area — " + e.Message;
            }
            if (_fl != null && _fl.Parts.Count > 0)
            {
                // The legs are opened afterwards at Background priority rather than inline during
                // the recompute.
                Dispatcher.BeginInvoke(
                    (Action)AutoOpenParts,
                    DispatcherPriority.Background
                );
            }
        }

        bool PatternBends
        {
            // True only for herringbone or basket bonds. It adds the Turning row and the extra
            // hint text.
            get { return _followUnit != null && (_followUnit.Bond == FollowBond.Herring || _followUnit.Bond == FollowBond.Basket); }
        }

        void FollowRows(StackPanel body)
        {
            var g = Hn.Table(this, 70);
            // A null AllEdges counts as not false, so it shows as "All Edges".
            var edges = Seg(
                new[] { "Suggested", "All Edges" },
                _follow.AllEdges != false ? 1 : 0,
                i =>
                {
                    _follow.AllEdges = i == 1;
                    _lit = "dir";
                    Recompute();
                }
            );
            edges.Margin = new Thickness(0);
            Hn.RowCell(this, g, "Edges", edges);
            // In graph mode, corners are labelled as junctions and the curve choices switch from
            // CurveRule to BandCurve.
            var graph = _fl != null && _fl.Mode == FollowMode.Graph;
            if (_fl != null && _fl.Corners.Count > 0)
            {
                Hn.Row(this, g, graph ? "Junctions" : "Corners", graph ? "Laid together for the fewest cuts · click one for its next way" : "One Runs to the End");
            }
            // The selected index is cast straight to the enum, so the label order must match the
            // enum values.
            var curve = graph ? Seg(
                new[] { "A · Whole Wedges", "B · Half Wedges", "C · Curved Cut" },
                (int)_follow.CurveWay,
                i =>
                {
                    _follow.CurveWay = (BandCurve)i;
                    _lit = "dir";
                    Recompute();
                }
            ) : Seg(
                new[] { "By the Unit", "Whole", "Tapered" },
                (int)_follow.Curves,
                i =>
                {
                    _follow.Curves = (CurveRule)i;
                    _lit = "dir";
                    Recompute();
                }
            );
            curve.Margin = new Thickness(0);
            Hn.RowCell(this, g, "Curves", curve);
            if (PatternBends)
            {
                var turn = Seg(
                    new[] { "Turned in Steps", "Cut at the Curves" },
                    (int)_follow.Turning,
                    i =>
                    {
                        _follow.Turning = (FollowTurning)i;
                        _lit = "dir";
                        Recompute();
                    }
                );
                turn.Margin = new Thickness(0);
                Hn.RowCell(this, g, "Turning", turn);
            }
            body.Children.Add(Pad(g));
            // The reset button appears only when there are manual toggles or swaps, and it clears
            // both.
            if (_follow.Toggled.Count > 0 || _follow.Swapped.Count > 0)
            {
                var clear = Hn.Btn(this, "Back to the Suggestion", () =>
                {
                    _follow.Toggled.Clear();
                    _follow.Swapped.Clear();
                    _lit = "dir";
                    Recompute();
                });
                clear.Margin = new Thickness(6, 6, 6, 0);
                clear.HorizontalAlignment = HorizontalAlignment.Left;
                clear.MinWidth = 0;
                clear.Padding = new Thickness(10, 0, 10, 0);
                body.Children.Add(clear);
            }
        }

        /// <summary>
        /// The one way to change which edges are followed, said where the pattern is.
        /// </summary>
        string FollowHint()
        {
            // Each clause is added only when that kind of click does something: corners must
            // exist, and the pattern must bend.
            var s = "click an edge in the preview to follow it or not";
            if (_fl != null && _fl.Corners.Count > 0)
            {
                s += " · click a corner to swap which leg runs to the end";
            }
            if (PatternBends)
            {
                s += " · Turning: herringbone and basketweave past their bending limit";
            }
            return s;
        }

        /// <summary>
        /// One choice, because a follow has only one: where each run begins. Every run starts whole at its
        /// own start and is cut once, at its end, and a closed run starts at its sharpest curve.
        /// </summary>
        Border FollowStartGroup()
        {
            // "start" is set to true only when it is absent, so a value already stored for it is
            // kept.
            if (!_fold.ContainsKey("start"))
            {
                _fold["start"] = true;
            }
            return Grp(
                "start",
                "Start",
                "Each Run's Own",
                null,
                Stack(
                    Hint("following the edges, each run starts whole at its own start and is cut once at its end; a ring starts at its sharpest curve, so its closing cut lands on a straight", false)
                ),
                false
            );
        }

        /// <summary>
        /// The one place to look at the count: in place of the report.
        /// </summary>
        Button CutListBtn()
        {
            // The button is kept in _cutListBtn so the click handler can relabel that same button
            // after toggling _cutList. It then rewrites the report.
            _cutListBtn = Hn.ToolBtn(
                this,
                (_cutList ? "✓ " : "") + "Cutting List",
                "Every size a piece is cut to, most first — shown in place of the report",
                null,
                () =>
                {
                    _cutList = !_cutList;
                    _cutListBtn.Content = (_cutList ? "✓ " : "") + "Cutting List";
                    WriteReport();
                }
            );
            return _cutListBtn;
        }

        /// <summary>What a sized unit is called, said from its own length.</summary>
        static string Takes(FollowUnit u) { return u == null ? "the unit takes" : u.L <= 150 ? "setts take" : u.L <= 300 ? "blocks take" : "flags take"; }

        /// <summary>
        /// With no result or no pieces, it shows the notes (or "nothing to follow"), disables Lay,
        /// marks the pick as blocked and turns the dot amber.
        /// </summary>
        void WriteFollowReport(string area)
        {
            var fl = _fl;
            LayBtn.Content = _t.Laid ? "Lay Again" : "Lay at True Size";
            if (fl == null || fl.Pieces.Count == 0)
            {
                var why = fl == null ? "nothing to follow" : string.Join(" · ", fl.Notes);
                Report.Text = "Nothing is followed yet\n" + why;
                FootLine.Text = "True Size · Follow the Edges · " + area + " · click an edge in the preview to follow it";
                LayBtn.IsEnabled = false;
                _curBlocked = true;
                FootDot.Fill = Hn.Br(this, "HnAmber");
                return;
            }
            // The sliver count feeds the report tail, the foot line and the dot colour.
            int sliver = fl.Count(FollowKind.Sliver);
            if (_cutList)
            {
                var size = FollowCount.RunWords(fl, _unit);
                var rows = FollowCount.CutList(fl, _followUnit);
                // Each cut-list row reads as its key, "×", then a count with thousands separators.
                Report.Text = "Cutting List · run " + size + "\n" + string.Join("\n", rows.Select(kv => kv.Key + " × " + kv.Value.ToString("N0", Inv)));
            }
            else
            {
                Report.Inlines.Add(new Run(FollowCount.Words(fl) + " · run " + FollowCount.RunWords(fl, _unit) + "\n" + string.Join(" · ", fl.Notes)));
                var tail = "";
                if (fl.PastLimit)
                {
                    // Reports the larger of Open and PatternOpen next to the unit's JointMax,
                    // worded by Takes.
                    tail += "\njoints open up to "
                        + MadeUnits.Said(Math.Max(fl.Open, fl.PatternOpen))
                        + " — "
                        + Takes(_followUnit)
                        + " "
                        + _followUnit.JointMax.ToString("0", Inv);
                }
                if (sliver > 0)
                {
                    tail += "\n"
                        + sliver
                        + (sliver == 1 ? " piece is" : " pieces are")
                        + " under a third";
                }
                if (tail.Length > 0)
                {
                    Report.Inlines.Add(new Run(tail) { Foreground = Hn.Br(this, "HnAmber") });
                }
                if (_mix != null && _mix.Shares != null && _mix.Shares.Count > 1 && Colours.Count > 1)
                {
                    var counts = FollowMix.Counts(fl, _followUnit, _mix);
                    var cols = Colours;
                    // The total is at least 1, so empty counts do not divide by zero. Counts of
                    // 300 and 100 give 75.0 % and 25.0 %.
                    var total = Math.Max(1L, counts.Sum());
                    var shares = new List<string>();
                    // The loop stops at whichever is shorter, the counts or the colours.
                    for (var v = 0; v < counts.Length && v < cols.Count; v++)
                    {
                        shares.Add(cols[v].Name + " " + counts[v].ToString("N0", Inv) + " pcs " + (100.0 * counts[v] / total).ToString("0.0", Inv) + " %");
                    }
                    Report.Inlines.Add(new Run("\n" + string.Join(" · ", shares) + " — each piece its colour, one schedule row"));
                }
            }
            FootLine.Text = "True Size · Follow the Edges · " + area + " · " + fl.Pieces.Count.ToString("N0", Inv) + " pieces" + (sliver > 0 ? " · " + sliver + " under a third" : "") + MixFoot();
            LayBtn.IsEnabled = true;
            _curBlocked = false;
            // The dot turns amber when there are slivers or the joints go past the limit, and
            // green otherwise.
            FootDot.Fill = sliver > 0 || fl.PastLimit ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnOk");
        }

        /// <summary>The one piece and each of the sub-parts it carries in Extra.</summary>
        IEnumerable<IList<LayPt>> Parts(FollowPiece p)
        {
            // The main polygon comes first, followed by any extra sub-parts.
            yield return p.Poly;
            if (p.Extra != null)
            {
                foreach (var x in p.Extra)
                {
                    yield return x;
                }
            }
        }

        void DrawFollow(Geometry area)
        {
            var fl = _fl;
            var mixed = false;
            // In "pres" view, each colour's pieces are filled from that colour's hex. idx is
            // indexed by piece position, which is why the Where uses the index overload.
            if (fl != null && _view == "pres" && _mix != null && Colours.Count > 1 && _mix.Shares != null && _mix.Shares.Count > 1)
            {
                var idx = FollowMix.Assign(fl, _followUnit, _mix);
                var cols = Colours;
                for (var v = 0; v < cols.Count && v < _mix.Shares.Count; v++)
                {
                    var parts = fl.Pieces.Where((p, i) => idx[i] == v).SelectMany(Parts).ToList();
                    if (parts.Count > 0)
                    {
                        Stage.Children.Add(new Path { Data = Polys(parts), Fill = Hex(cols[v].Hex, PArea), Clip = area });
                    }
                }
                mixed = true;
            }
            else if (fl != null && _view == "draw" && _mix != null && Colours.Count > 1 && _mix.Shares != null && _mix.Shares.Count > 1)
            {
                // In "draw" view, the fill comes from the resolved print look, and a colour with a
                // null fill is skipped.
                var idx = FollowMix.Assign(fl, _followUnit, _mix);
                var pal = PrintsAs.Resolve(Colours, PrintsStored);
                for (var v = 0; v < pal.Count && v < _mix.Shares.Count; v++)
                {
                    var pd = pal[v];
                    var fill = PrintsAsLook.Fill(pd.Value, 6);
                    if (fill != null)
                    {
                        var parts = fl.Pieces.Where((p, i) => idx[i] == v).SelectMany(Parts).ToList();
                        if (parts.Count > 0)
                        {
                            Stage.Children.Add(new Path { Data = Polys(parts), Fill = fill, Clip = area });
                        }
                    }
                }
                mixed = true;
            }
            if (fl != null)
            {
                // Cut faces are drawn only when no colour mix was drawn. They are drawn in the
                // order Cut, Taper, Fit, Sliver, so later kinds lie on top.
                if (_cuts && !mixed)
                {
                    void Faces(FollowKind k, Brush f)
                    {
                        var on = fl.Pieces.Where(p => p.Kind == k).SelectMany(Parts).ToList();
                        if (on.Count > 0)
                        {
                            Stage.Children.Add(new Path { Data = Polys(on), Fill = f, Clip = area });
                        }
                    }
                    Faces(FollowKind.Cut, PCut);
                    Faces(FollowKind.Taper, FTaper);
                    Faces(FollowKind.Fit, FFit);
                    Faces(FollowKind.Sliver, PSl);
                }
                var pg = _followUnit != null ? _followUnit.Gap : 0;
                // With a gap above zero, joint tiles from FollowJoints are outlined; otherwise the
                // piece outlines are drawn as they are.
                Stage.Children.Add(new Path { Data = Polys(pg > 0 ? FollowJoints.Tiles(fl, _loops, pg, 1.0).Cast<IList<LayPt>>() : fl.Pieces.SelectMany(Parts)), Stroke = PLine, StrokeThickness = 0.7, Clip = area });
                foreach (var s in fl.Saw)
                {
                    // A saw line needs at least two points to draw a segment.
                    if (s == null || s.Count <= 1)
                    {
                        continue;
                    }
                    Stage.Children.Add(new Path { Data = Line(s), Stroke = FSaw, StrokeThickness = 1.6, StrokeDashArray = new DoubleCollection { 5, 3 }, Clip = area });
                }
            }
            // Holes, meaning every loop that is not the outer one, are drawn thin in green before
            // the outer edge.
            foreach (var h in _loops)
            {
                if (!ReferenceEquals(h, _outer))
                {
                    Stage.Children.Add(new Path { Data = Polys(new[] { h }), Stroke = B("#6FAE72"), StrokeThickness = 1 });
                }
            }
            Stage.Children.Add(new Path { Data = Polys(new[] { _outer }), Stroke = PEdge, StrokeThickness = 1.4 });
            if (fl != null)
            {
                foreach (var e in fl.Edges)
                {
                    // Followed edges are drawn solid and 4 wide; the others are dashed and 2 wide.
                    Stage.Children.Add(new Path
                    {
                        Data = Line(e.Pts),
                        Stroke = e.Followed ? PPick : FOff,
                        StrokeThickness = e.Followed ? 4 : 2,
                        StrokeDashArray = e.Followed ? null : new DoubleCollection { 2, 2 },
                    });
                }
                foreach (var c in fl.Corners)
                {
                    var p = S(c.At);
                    // Each corner mark is an 11-pixel square, offset by 5.5 so it centres on the
                    // corner. Swapped corners use the saw brush.
                    var mark = new System.Windows.Shapes.Rectangle { Width = 11, Height = 11, Stroke = c.Swapped ? FSaw : PPick, StrokeThickness = 2, Fill = PArea };
                    Canvas.SetLeft(mark, p.X - 5.5);
                    Canvas.SetTop(mark, p.Y - 5.5);
                    Stage.Children.Add(mark);
                }
            }
            StageHint.Text =
                "click an edge to follow it or not"
                + (fl != null && fl.Corners.Count > 0 ? " · a corner to swap which leg runs" : "")
                + " · wheel to zoom · drag to pan";
        }

        StreamGeometry Line(IList<LayPt> pts)
        {
            // Reads pts[0], so the list needs at least one point. The figure is open and unfilled,
            // and it is frozen before being returned.
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(S(pts[0]), false, false);
                for (var i = 1; i < pts.Count; i++)
                {
                    c.LineTo(S(pts[i]), true, false);
                }
            }
            g.Freeze();
            return g;
        }

        const double SyncPieces = 60000;
        const double BestSyncPieces = 5000;
        CancellationTokenSource _job;
        int _jobId;
        bool _counting;
        bool _stopped;
        bool _bestKnown;
        bool _estimated;
        Core.Lay.LayPlace? _released;
        string _movedNote;
        double _estPieces;
        bool _curBlocked;
        Button _cutListBtn;
        bool _dragPending;
        LayCount.SolveResult _best;
        CancellationTokenSource _bestJob;
        int _bestJobId;
        bool _bestPending;
        ClipGrid _clip;
        object _clipFor;
        LayMixChoice _mix;
        Border _viewSeg;
        const int MixDrawCap = 20000;
        string _mixKey;
        List<LayPt[]> _mixTiles;
        int[] _mixIdx;
        bool _mixOver;
        string _printsStored;
        LayPlacer.Target _t;
        int _count;
        /// <summary>
        /// Readonly, so it is set only during construction.
        /// </summary>
        readonly double _ucs;
        readonly string _unit;
        List<IList<LayPt>> _loops;
        IList<LayPt> _outer;
        string _h1;
        string _h2;
        string _laidOn;
        /// <summary>
        /// Index into _picks; PartButtons and AutoOpenParts check its range before using it.
        /// </summary>
        int _cur;
        /// <summary>
        /// Raised and lowered by OpenParts as legs are added and removed.
        /// </summary>
        int _nAreas;
        string _jointOwn;
        double? _gapOwn;
        double _angle;
        LayPt? _point;
        double _ox;
        double _oy;
        bool _fitted;
        Point? _dragFrom;
        string _dragMode;
        LayPt _dragOrigin;
        LayPt? _pivot;
        LaySpec _spec;
        LayPlace _place;
        LayCountResult _c;
        List<PatFamily> _fams;
        string _refusal;
        bool _big;
        string _laidNote;
        double _lineShare;
        Button _cutsBtn;
        public Func<LayPlacer.Lay, string> BorderOf;
        public Func<LayPlacer.Lay, LayPlacer.Lay> BorderRoundTrip;
        string _borderText;
        object _borderFor;
        List<PatFamily> _h1Fams;
        List<PatFamily> _h2Fams;
    }
}
