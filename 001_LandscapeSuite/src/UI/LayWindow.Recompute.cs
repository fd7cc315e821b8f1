/*
 * Builds the list of lays as clickable cards, lets the user split a lay into its areas, join lays
 * of the same key, or copy one lay's direction and start to all others, and runs the redraw that
 * places, counts or refuses the opened lay. The picks in _picks, with _cur indexing the opened
 * one, are the shared state. Each editing action calls Save() before it changes _picks, then
 * Load(_cur) and Recompute(). Recompute clears earlier results, cancels any running count and then
 * takes one of four paths: refuse, place with estimated numbers, count on the window's thread, or
 * count off it. After that it draws, writes the report and adds its timings to _lag. Counts run
 * off the window's thread carry a job id, and a result is dropped when _jobId has moved on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Drawing;
using Wf = System.Windows.Forms;

namespace LandscapeSuite.UI
{
    public partial class LayWindow : Window
    {
        // the area list and the ONE lay's settings
        private void BuildAreas()
        {
            // Stores the opened lay's current edits into its Pick first, so the cards below read
            // the latest settings.
            Save();
            var col = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            // idx is a fresh copy for each pass, so each card's click handler switches to its own
            // index and not to the loop's final value of i.
            for (int i = 0; i < _picks.Count; i++) { int idx = i;
                var p = _picks[i]; var lay = p.Lay;
                bool cur = i == _cur;
                var inner = new StackPanel();
                var head = new DockPanel { LastChildFill = true };
                if (lay.Areas.Count > 1)   // a lay can hold several areas laid together; say so
                {
                    var one = new Border { BorderBrush = B("#6A87A8"), BorderThickness = new Thickness(1), Padding = new Thickness(5, 0, 5, 0), Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Top,
                        Child = new TextBlock { Text = "One Floor", FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = B("#CFE0F2") } };
                    DockPanel.SetDock(one, Dock.Right); head.Children.Add(one);
                }
                head.Children.Add(new TextBlock { Text = lay.Names(), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = cur ? Brushes.White : Hn.Br(this, "HnInk") });
                inner.Children.Add(head);
                inner.Children.Add(new TextBlock { Text = RowLine(p), FontSize = 10.5, Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = cur ? B("#D6E4F3") : Hn.Br(this, "HnInk3") });
                if (lay.Added.Count > 0)   // a hatch laid together with this area: shown, and moved with it
                    inner.Children.Add(new TextBlock { Text = "+ " + string.Join(", ", lay.Added.Select(x => x.Name)) + ": laid with it", FontSize = 10.5, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap, Foreground = cur ? B("#E6EEF7") : Hn.Br(this, "HnInk2") });
                if (cur)
                {
                    // Other picks with the same Lay.Key as the opened one; k keeps each one's
                    // index in _picks for JoinLay. Example: keys [A, B, A] with _cur 0 give one
                    // entry with k = 2.
                    var joinable = _picks.Select((x, k) => new { x, k }).Where(z => z.k != i && z.x.Lay.Key == lay.Key).ToList();
                    if (lay.Areas.Count > 1 || joinable.Count > 0)
                    {
                        var acts = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
                        if (lay.Areas.Count > 1)
                        {
                            var b = Hn.Btn(this, "Lay Separately", () => SplitLay());
                            b.Margin = new Thickness(0, 0, 4, 0); acts.Children.Add(b);
                        }
                        if (joinable.Count > 0)
                        {
                            var cb = new ComboBox { MinWidth = 150, Height = 22, FontSize = 11, Style = TryFind("HnCombo") as Style };
                            cb.Items.Add("Join Another Area…");
                            foreach (var o in joinable) cb.Items.Add(o.x.Lay.Names());
                            cb.SelectedIndex = 0;
                            // Item 0 is the prompt, so item n maps to joinable[n - 1]; leaving the
                            // prompt selected joins nothing.
                            cb.SelectionChanged += (s, e) => { if (cb.SelectedIndex > 0) JoinLay(joinable[cb.SelectedIndex - 1].k); };
                            acts.Children.Add(cb);
                        }
                        inner.Children.Add(acts);
                    }
                }
                var card = new Border { Background = cur ? Hn.Br(this, "HnSel") : Hn.Br(this, "HnSunken"),
                    BorderBrush = cur ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1),
                    Padding = new Thickness(6, 4, 6, 5), Margin = new Thickness(0, 0, 0, 3), Child = inner,
                    Cursor = cur ? Cursors.Arrow : Cursors.Hand, ToolTip = cur ? null : "Set " + lay.Names() };
                // Only cards that are not current switch on click; a failure is recorded through
                // Core.Fault rather than thrown out of the mouse handler.
                if (!cur) card.MouseLeftButtonUp += (s, e) => { try { Switch(idx); } catch (Exception ex) { Core.Fault.Note("LayWindow — a lay was not switched to", ex); } };
                col.Children.Add(card);
            }
            var left = Stack(col, Hint(WhyText(), false));
            if (_picks.Count > 1)   // with more than one lay, offer the same direction and start for all
            {
                var all = Hn.Btn(this, "Same Direction and Start for All", () => SameForAll());
                all.Margin = new Thickness(6, 0, 6, 8); all.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; left.Children.Add(all);
            }
            // Example header: _nAreas 5 with two picks reads "5 areas · 2 lays"; a single pick
            // reads "1 lay".
            Groups.Children.Add(Grp("areas", "The Areas", _nAreas + " areas · " + _picks.Count + (_picks.Count == 1 ? " lay" : " lays"), null, left, false));
            // the settings below belong to the opened lay
            var cap = new TextBlock { FontSize = 11, Foreground = Hn.Br(this, "HnInk2"), TextWrapping = TextWrapping.Wrap };
            cap.Inlines.Add(new Run("Settings for "));
            // Reads _picks[_cur], so _cur must index an existing pick when this runs.
            cap.Inlines.Add(new Bold(new Run(_picks[_cur].Lay.Names()) { Foreground = System.Windows.Media.Brushes.White }));
            Groups.Children.Add(new Border { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(8, 5, 8, 5), Background = Hn.Br(this, "HnSunken"),
                BorderBrush = Hn.Br(this, "HnSelEdge"), BorderThickness = new Thickness(3, 1, 1, 1), Child = cap });
        }

        /// <summary>
        /// Returns null when the lookup throws, so "as Style" leaves the combo box with its default
        /// style.
        /// </summary>
        private object TryFind(string key) { try { return FindResource(key); } catch { return null; } }

        // one lay takes apart into its areas, each its own lay with the same settings
        private void SplitLay()
        {
            // Save() first, so the parts built below copy the settings as they are now edited.
            Save(); var p = _picks[_cur]; var lay = p.Lay;
            // A lay with a single area has nothing to take apart.
            if (lay.Areas.Count < 2) return;
            var part = new List<Pick>();
            foreach (var z in lay.Areas)
            {
                // Each part is marked Split and keeps the lay's H1 and H2.
                var one = new LayPlacer.Lay { Split = true, H1 = lay.H1, H2 = lay.H2 };
                one.Areas.Add(z);
                if (lay.Added.Contains(z)) one.Added.Add(z);   // a hatch laid with it leaves with it
                // Each part gets the pick's own settings, with Edge reset to -1 and its own
                // Mix.Copy() result in place of the shared Mix; Place and Count stay unset, so
                // Recompute works them out again.
                part.Add(new Pick { Lay = one, As = p.As, JointOwn = p.JointOwn, GapOwn = p.GapOwn,
                    Dir = p.Dir, Angle = p.Angle, Start = p.Start, Point = p.Point, Edge = -1,
                    Mix = p.Mix != null ? p.Mix.Copy() : null, LaidOn = p.LaidOn });
            }
            // The parts take the original's place in order, so the first area becomes the opened
            // lay. Example: [X, L(a,b,c), Y] with _cur 1 becomes [X, a, b, c, Y], and _cur 1 now
            // points at a.
            _picks.RemoveAt(_cur); _picks.InsertRange(_cur, part);
            // _lit set to "areas" makes the guide shown after the redraw point at the areas group.
            Load(_cur); _lit = "areas"; Recompute();
        }

        // another lay of the same pattern joins the opened one: one lay holding both lays' areas
        private void JoinLay(int k)
        {
            // Ignores an index outside _picks and any attempt to join the opened lay to itself.
            if (k < 0 || k >= _picks.Count || k == _cur) return;
            Save();
            var a = _picks[_cur]; var b = _picks[k];
            // Only lays with the same key may join; otherwise nothing changes beyond the Save()
            // above.
            if (b.Lay.Key != a.Lay.Key) return;
            // The joined lay takes FromFloor, H1 and H2 from the opened lay; the other lay's
            // values for these are dropped.
            var lay = new LayPlacer.Lay { FromFloor = a.Lay.FromFloor, H1 = a.Lay.H1, H2 = a.Lay.H2 };
            lay.Areas.AddRange(a.Lay.Areas); lay.Areas.AddRange(b.Lay.Areas);
            lay.Added.AddRange(a.Lay.Added); lay.Added.AddRange(b.Lay.Added);
            // Clears the cached placement, count, Best Cuts flag and edge, because they belonged
            // to the smaller lay.
            a.Lay = lay; a.Place = null; a.Count = null; a.BestKnown = false; a.Edge = -1;
            _picks.RemoveAt(k);
            // Example: _cur 3 and k 1; after the removal the opened pick sits at index 2.
            if (k < _cur) _cur--;       // the opened one is still the one opened
            Load(_cur); _lit = "areas"; Recompute();
        }

        // every lay's direction and starting point becomes the opened one's; joint and gap stay each lay's own
        private void SameForAll()
        {
            // The source pick is matched by reference, so only that one object is skipped.
            Save(); var src = _picks[_cur];
            foreach (var p in _picks)
                if (!ReferenceEquals(p, src))
                {
                    p.Dir = src.Dir; p.Angle = src.Angle; p.Start = src.Start; p.Edge = -1; p.LaidNote = null;
                    // A point is carried over only for the "point" and "hand" starts; for any
                    // other start it is cleared.
                    p.Point = src.Start == "point" || src.Start == "hand" ? src.Point : null; p.Place = null;
                    // Each changed pick loses its placement and count, so they are worked out
                    // again when it is opened.
                    p.Count = null; p.BestKnown = false;
                }
            Recompute();
        }
        /// <summary>
        /// Falls back to 1,000,000 lines when HpMaxLines throws.
        /// </summary>
        private static double Limit() { try { return LayPlacer.HpMaxLines(); } catch { return 1000000; } }

        // "x,y" as one point
        private static bool TryPt(string s, out LayPt p)
        {
            // Assigned first because an out parameter must be set on every return path, including
            // the failing ones.
            p = new LayPt(0, 0);
            if (string.IsNullOrEmpty(s)) return false;
            var a = s.Split(',');
            double x, y;
            // Needs exactly two comma-separated parts, each read as a float with Inv: "12.5,-3"
            // succeeds, while "1,2,3" and "1;2" fail.
            if (a.Length != 2 || !double.TryParse(a[0], System.Globalization.NumberStyles.Float, Inv, out x) || !double.TryParse(a[1], System.Globalization.NumberStyles.Float, Inv, out y)) return false;
            p = new LayPt(x, y); return true;
        }
        /// <summary>
        /// Rounds to one decimal and drops a trailing zero: 3.14 gives "3.1" and 2.0 gives "2".
        /// </summary>
        private static string N(double v) { return Math.Round(v, 1).ToString("0.#", Inv); }
        private static string Size(LaySpec s) { return MadeUnits.Set(s.L, s.W); }
        // how far Best Cuts moved the start from where it was, and what that saved
        private string MovedWords(LayPlace from, int slivers, int before)
        {
            // The distance between the two origins; a move under 0.5 counts as no move.
            double mv = (_place.O - from.O).Length;
            if (mv < 0.5) return "Best Cuts kept the start where you turned it";
            // With before at -1 (the value the background count passes) no comparison is given.
            // Example: slivers 1 and before 4 give ": 1 sliver instead of 4".
            return "Best Cuts moved the start " + MadeUnits.Said(mv) + (before >= 0 ? ": " + slivers + " sliver" + (slivers == 1 ? "" : "s") + " instead of " + before : ", to the fewest slivers");
        }
        // the marked point: the outline's centre when centred, else the placement's origin
        private LayPt MarkPoint()
        {
            // Uses the placement origin unless the start is "centred" and there is an outline to
            // take the bounds of.
            if (_start != "centred" || _outer == null || _outer.Count == 0) return _place.O;
            double xl, yl, xh, yh; LayMath.Bounds(_outer, out xl, out yl, out xh, out yh);
            return new LayPt((xl + xh) / 2, (yl + yh) / 2);
        }
        private double BondDeg { get { return _t.Facts == null ? 0 : _t.Facts.BondAngle; } }
        // the courses' angle as read in the UCS
        private double UcsAngleNow() { return LayFrame.Norm180(LayFrame.ToUcs(_ucs, _usign, _place.AngleDeg - _usign * BondDeg)); }
        private double FrameDirNow() { return _place.AngleDeg - _usign * BondDeg; }
        /// <summary>
        /// A rounded value under 0.05 in size, or one that reaches 360, prints as "0"; for example
        /// 359.96 rounds to 360 and becomes 0.
        /// </summary>
        private static string A1(double a) { var r = Math.Round(a, 1); if (Math.Abs(r) < 0.05 || r >= 360) r = 0; return r.ToString("0.#", Inv); }
        private string AngleWords()
        {
            string ucs = A1(UcsAngleNow()), frame = A1(LayFrame.Norm360(_place.AngleDeg));
            // The two angles are compared as formatted text, so the hatch angle appears only when
            // it reads differently.
            return "Courses at " + ucs + "° in your UCS" + (ucs == frame ? "" : " (hatch angle " + frame + "°)");
        }
        private static string UcsWords(double ucsDeg, double sign)   // the UCS in plain words
        {
            // A negative sign always reads as "from below", whatever the angle.
            if (sign < 0) return "a UCS seen from below";
            double u = LayFrame.Norm180(ucsDeg);
            return Math.Abs(u) < 0.05 ? "World" : "a UCS turned " + A1(u) + "°";
        }

        private LayPlacer.Choice Choice()
        {
            // While dragging to rotate a Best Cuts lay with a pivot set, the start is given as
            // "point" at the pivot.
            bool rot = _dragMode == "rot" && _pivot != null && _start == "best";
            return new LayPlacer.Choice {
                TrueSize = _as == "true",
                Dir = _dir, DirValue = _angle,
                Start = rot ? "point" : _start, Point = rot ? _pivot : _point,   // the pivot holds still while the angle turns
                Joint = _jointOwn, Gap = _gapOwn,
                Edge = _edge, Mix = _mix != null ? _mix.Copy() : null, LaidOn = _laidOn,
                Follow = _dir == "follow" ? _follow.Copy() : null };
        }

        private LaySpec Facts { get { return _t.Facts == null ? null : _t.Facts.Spec; } }
        /// <summary>
        /// A joint set on the lay wins; otherwise "two" only when the facts say TwoLines, and "one"
        /// in every other case, including no facts.
        /// </summary>
        private string JointNow { get { return _jointOwn ?? (Facts != null && Facts.Joint == LayJoint.TwoLines ? "two" : "one"); } }
        /// <summary>
        /// Falls back to 3 when there is no gap set on the lay and no positive gap in the facts.
        /// </summary>
        private double GapNow { get { return _gapOwn ?? (Facts != null && Facts.Gap > 0 ? Facts.Gap : 3); } }
        private string BondNow { get { return Facts == null ? "RUN2" : LayPattern.BondCode(Facts.Bond); } }

        // one redraw: the settings are placed, counted or refused, then the sheets, the drawing and the report; each step is timed
        private void Recompute()
        {
            long tr = Lag.Now();
            // When Following is true, placement runs without a count, and the toolbar, groups,
            // guide and LagSay are skipped.
            bool was = Following;
            CancelJob(); CancelBest();   // a redraw supersedes any count still running
            _stopped = false; _bestKnown = false; _estimated = false;
            _refusal = null; _c = null; _fams = null; _best = null;
            // The previous placement is kept as prev so a Best Cuts result can say how far it
            // moved the start.
            var prev = _released; _released = null; _movedNote = null;
            if (_as == "true")
            {
                // With no spec, the refusal text comes from the facts, or a fixed sentence when
                // there are no facts.
                if (_t.Facts == null || _t.Facts.Spec == null) _refusal = _t.Facts != null ? _t.Facts.Refusal : "The variant could not be read.";
                else if (_loops.Count == 0) _refusal = "The area's boundary could not be read whole.";
                else
                {
                    var c = Choice();
                    // A two-line joint with no gap of its own gets GapNow.
                    if (c.Joint == "two" && c.Gap == null) c.Gap = GapNow;
                    _spec = LayPlacer.Override(Facts, c);
                    // Override returns null when the settings do not fit the variant; the misfit
                    // sentence becomes the refusal.
                    if (_spec == null) _refusal = LaySource.MisfitSentence(Facts);
                    else
                    {
                        _fams = LayPattern.Families(_spec);
                        if (_dir == "follow") RecomputeFollow();
                        else
                        {
                        // estimates the pieces this floor will have, without laying one
                        _estPieces = LayCount.EstimatePieces(_spec, AreaM2() * 1e6);
                        double lines = LayPlacer.Lines(_loops, _spec);
                        double lineLimit = Limit();
                        _lineShare = lineLimit > 0 ? lines / lineLimit : 0;
                        // Example: with a limit of 1,000,000, 850,000 lines pass the 80 % mark and
                        // are refused.
                        if (lines > 0.8 * lineLimit)
                            _refusal = string.Format(Inv, "About {0:N0} tiles on {1:N0} m² — about {2:N0} lines, past 80 % of what AutoCAD draws in one hatch. Past it AutoCAD fills the area solid, so it is not laid at true size: it stays a Hatch. Lay a smaller part, or keep it as a Hatch.", _estPieces, AreaM2(), lines);
                        else if (_estPieces > 5000000 || LayCount.CountsFromArea(_spec))
                        {
                            // a floor too big to count: only placed, its numbers estimated
                            _estimated = true;
                            // Placed only; no count runs, and _estimated marks the numbers as
                            // estimates.
                            _place = LayPlacer.PlaceFor(_t, _spec, c, _ucs, _usign);
                        }
                        else if (was) { long o = Lag.Now(); _place = LayPlacer.PlaceFor(_t, _spec, c, _ucs, _usign); _lag.Place += Lag.Ms(o, Lag.Now()); }
                        else if (_estPieces > 60000 || (_start == "best" && _estPieces > BestSyncPieces))
                        {
                            // Above 60,000 pieces, or Best Cuts above BestSyncPieces, the count
                            // moves off the window's thread.
                            CountInBackground(c, prev);
                        }
                        else
                        {
                            long q0 = Lag.Now();
                            _place = LayPlacer.PlaceFor(_t, _spec, c, _ucs, _usign);
                            // Best Cuts counts as worked out only on this synchronous path.
                            _bestKnown = _start == "best";
                            long q1 = Lag.Now(); _lag.Place += Lag.Ms(q0, q1);
                            _c = LayCount.CountLoops(_loops, _spec, _place, true, null);
                            // Counts the old placement too, so the note can compare the sliver
                            // counts before and after.
                            if (prev != null && _start == "best") { var before = LayCount.CountLoops(_loops, _spec, prev.Value, false, null); _movedNote = MovedWords(prev.Value, _c.Slivers, before.Slivers); }
                            long q2 = Lag.Now(); _lag.Count += Lag.Ms(q1, q2);
                            _big = _estPieces > 60000;
                            // Compares with Best Cuts only when the user picked another start and
                            // the floor is not big.
                            if (_start != "best" && !_big) CompareBest();
                            _lag.Best += Lag.Ms(q2, Lag.Now());
                        }
                    } }
                }
            }
            long la = Lag.Now();
            // Rebuilds the toolbar and groups only outside Following.
            if (!was) { BuildToolbar(); BuildGroups(); }
            long lb = Lag.Now(); _lag.Groups += Lag.Ms(la, lb);
            Draw();
            long lc = Lag.Now(); _lag.Draw += Lag.Ms(lb, lc);
            WriteReport();
            long ld = Lag.Now(); _lag.Report += Lag.Ms(lc, ld);
            if (!was) ShowGuide(_lit);
            _lag.Guide += Lag.Ms(ld, Lag.Now());
            _lag.Total += Lag.Ms(tr, Lag.Now()); _lag.N++;   // the measured cost, top to bottom
            if (!was) LagSay();
        }
        private void CancelJob()
        {
            // Raising _jobId makes any answer still pending from an older job drop, even if Cancel
            // throws; exceptions from Cancel are swallowed.
            var was = _job; _job = null; _counting = false; _jobId++;
            if (was != null) { try { was.Cancel(); } catch { } }
        }

        // a big floor is counted off the window's thread; a newer job's id makes an older answer drop
        private void CountInBackground(LayPlacer.Choice c, LayPlace? released = null)
        {
            // id is read after CancelJob has raised _jobId, so this job's answer matches only
            // until the next cancel.
            CancelJob(); var cts = new System.Threading.CancellationTokenSource(); _job = cts; var id = _jobId; _counting = true;
            // Copies the fields into locals so that later changes on the window's thread do not
            // reach the running count.
            var t = _t; var loops = _loops; var spec = _spec; double ucs = _ucs, usign = _usign;   // everything the count needs, by value
            // A provisional choice: a Best Cuts start is shown from the edge until the real count
            // returns.
            var nb = new LayPlacer.Choice { TrueSize = c.TrueSize, Dir = c.Dir, DirValue = c.DirValue,
                Start = c.Start == "best" ? "edge" : c.Start, Point = c.Point, Joint = c.Joint, Gap = c.Gap, Edge = c.Edge };   // the picture meanwhile starts at the EDGE
            _place = LayPlacer.PlaceFor(t, spec, nb, ucs, usign);
            System.Threading.Tasks.Task.Run(() =>
            {
                LayPlace place = default(LayPlace); LayCountResult cnt = null;
                try {
                    // StopWhen checks the token while counting; the using block disposes the hook
                    // when the work ends.
                    using (LayCount.StopWhen(() => cts.IsCancellationRequested))
                    {
                        place = LayPlacer.PlaceFor(t, spec, c, ucs, usign);
                        // Skips the count when cancellation came during placement, which leaves
                        // cnt null.
                        if (!cts.IsCancellationRequested) cnt = LayCount.CountLoops(loops, spec, place, true, null);
                    }
                } catch (Exception e) { Core.Fault.Note("LayWindow — the count off the window's thread", e); }
                // A null count, whether cancelled or failed, marks the job stopped on the window's
                // thread, but only if no newer job has started.
                if (cnt == null) { try { Dispatcher.BeginInvoke(new Action(() => { if (id != _jobId) return; _counting = false; _job = null; _stopped = true; Draw(); WriteReport(); }), System.Array.Empty<object>()); } catch { } return; }
                try { Dispatcher.BeginInvoke(new Action(() => {
                    // A newer job has started since this one, so this answer is dropped.
                    if (id != _jobId) return;
                    _counting = false; _job = null;
                    if (cnt.Stopped) { _stopped = true; }   // told to stop: the answer so far draws, unconfirmed
                    else { _place = place; _c = cnt; _big = true; _best = null; _bestKnown = c.Start == "best";
                        // Passes -1 as before, so the note states the move without a sliver
                        // comparison.
                        if (released != null && c.Start == "best") _movedNote = MovedWords(released.Value, cnt.Slivers, -1); }
                    Draw(); WriteReport();
                    }), System.Array.Empty<object>()); } catch { }
            });
        }
        // stops the background count; what it has draws, unconfirmed
        private void StopCount()
        {
            // Does nothing when no background count is running.
            if (!_counting) return;
            CancelJob(); _stopped = true;
            Draw(); WriteReport();
        }

        private double AreaM2()
        {
            // a loop inside an odd number of others is a hole
            double a = 0; if (_loops.Count == 0) return 0;
            for (int i = 0; i < _loops.Count; i++)
            {
                // Tests only the first point of loop i. Example: an outer loop (n = 0) adds, a
                // hole inside it (n = 1) subtracts, and an island in that hole (n = 2) adds again.
                int n = 0; for (int j = 0; j < _loops.Count; j++) if (j != i && LayMath.Inside(_loops[j], _loops[i][0])) n++;
                a += ((n & 1) == 0 ? 1 : -1) * Math.Abs(LayMath.Area(_loops[i]));
            }
            // The loop areas are in mm², so dividing by 1e6 gives m²; Recompute multiplies back by
            // 1e6 for EstimatePieces.
            return a / 1e6;     // m²
        }

        private void WriteReport()
        {
            _curBlocked = false;
            try
            {
                WriteReportOne();
                PartButtons();
            }
            finally
            {
                // Runs in finally, so the multi-area footer is still written when WriteReportOne
                // or PartButtons throws.
                if (_nAreas > 1) MultiFoot();
            }
        }

        // a lay set to Best Cuts whose floor is too big for its Best Cuts to have been worked out
        private static bool BestCutsUnworked(Pick p)
        {
            // Only a true-size, non-follow Best Cuts lay whose Best Cuts placement is not already
            // known can be unworked.
            if (p == null || p.As != "true" || p.Dir == "follow" || p.Start != "best" || (p.BestKnown && p.Place != null)) return false;
            try
            {
                var spec = p.Lay != null && p.Lay.Floor != null && p.Lay.Floor.Facts != null ? p.Lay.Floor.Facts.Spec : null;
                var loops = p.Lay != null && p.Lay.Floor != null ? p.Lay.Floor.Loops : null;
                if (spec == null || loops == null || loops.Count == 0) return false;
                var c = new LayPlacer.Choice { TrueSize = true, Dir = p.Dir, DirValue = p.Angle, Start = p.Start, Point = p.Point,
                    Joint = p.JointOwn, Gap = p.GapOwn, Edge = p.Edge, Mix = p.Mix != null ? p.Mix.Copy() : null };
                // Uses the same gap default of 3 as GapNow.
                if (c.Joint == "two" && c.Gap == null) c.Gap = spec.Gap > 0 ? spec.Gap : 3;
                var s = LayPlacer.Override(spec, c);
                if (s == null) return false;
                double est = LayCount.EstimatePieces(s, LayCount.AreaMm2(loops));
                // True only between 60,000 and 5,000,000 estimated pieces: Recompute estimates
                // anything above that range and counts most floors below it on the window's
                // thread.
                return est > 60000 && est <= 5000000;
            }
            catch (Exception ex) { Core.Fault.Note("LayWindow — a lay's Best Cuts size", ex); return true; }
        }

        // each area's share of a floor laid as one, every tile counted once
        private string FloorShares()
        {
            // Empty for a single area, for no spec, or for a floor above 60,000 estimated pieces.
            if (_count < 2 || _spec == null || _estPieces > 60000) return "";
            try
            {
                var lay = _picks[_cur].Lay;
                var counts = LayCount.CountFloor(LayPlacer.AreaLoops(lay), _spec, _place);
                var parts = new List<string>();
                for (int i = 0; i < lay.Areas.Count; i++)
                    parts.Add((lay.Areas[i].Name ?? "an area") + " " + counts[1 + i].Pieces.ToString("N0", Inv));
                return "\none floor · each tile once: " + string.Join("  |  ", parts);
            }
            catch (Exception ex) { Core.Fault.Note("LayWindow — a floor's shares", ex); return ""; }
        }
    }
}
