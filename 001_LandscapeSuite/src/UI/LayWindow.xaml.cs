/*
 * Turns clicks on the previewed follow pattern into corner and edge settings, and limits
 * recomputes during a drag to one posted call at a time. It runs the Best Cuts comparison on a
 * worker thread, discarding stale answers by job id and caching finished ones by a key built from
 * the pattern, size, angle, origin and patch. Raw lay segments are clipped through a grid cached
 * per patch object. It also builds the Colour group's controls and the Drawing/Presentation
 * switch. Each colour edit changes `_mix` in place and then calls MixChanged, which rebuilds the
 * groups, draws, rewrites the report and shows the colour guide, in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>The Lay conversation: a window, not a palette.</summary>
    public partial class LayWindow : Window
    {
        /// <summary>
        /// A click on the previewed pattern: settle which corner, which edge.
        /// Corners by their ends, edges by their marks.
        ///
        /// A corner of a graph pattern with more than one option cycles through
        /// them; any other corner toggles between its two settings. An edge
        /// toggles its own mark.
        /// </summary>
        private bool FollowClick(System.Windows.Point at)
        {
            // Reads `_fl` once; with no pattern the click is not consumed and false goes back to
            // the caller.
            var f = _fl;
            if (f == null) return false;
            // A corner counts as hit within 9 units of `S(c.At)`, and corners are tried before
            // edges. The first corner in list order that is in range wins, so of two overlapping
            // corners the earlier one takes the click.
            const double hit = 9;
            foreach (var c in f.Corners)
            {
                if ((S(c.At) - at).Length > hit) continue;
                // The `Swapped` line toggles membership: `Remove` returns false when the key was
                // absent, and only then is it added. Two clicks on the same corner therefore leave
                // `Swapped` as it was.
                if (f.Mode == LandscapeSuite.Core.Follow.FollowMode.Graph && c.Options > 1)
                    _follow.Cycle(c);                      // left → right → left
                else if (!_follow.Swapped.Remove(c.Key))   // parallelogram: the two settings
                    _follow.Swapped.Add(c.Key);
                // Marks "dir" as the lit group and recomputes; returning true tells the caller
                // this click was used.
                _lit = "dir";
                Recompute();
                return true;
            }
            // Searches every segment of every edge for the one nearest the click. `hd` starts at 8
            // and shrinks to each closer hit, so the result is the closest segment under 8 units,
            // or null.
            LandscapeSuite.Core.Follow.FollowEdge hiEdge = null;
            double hd = 8;
            for (int i = 0; i < f.Edges.Count; i++)
            {
                var pts = f.Edges[i].Pts;
                for (int j = 0; j + 1 < pts.Count; j++)
                {
                    var a = S(pts[j]);
                    var d = S(pts[j + 1]) - a;
                    double l2 = d.X * d.X + d.Y * d.Y;
                    // `t` is the click's projection onto the segment, clamped to 0..1. A
                    // near-zero-length segment uses `t = 0`, which measures to its start point.
                    // Example: a=(0,0), d=(10,0), at=(4,3) gives t=0.4, nearest point (4,0),
                    // distance 3, which is under 8 and becomes the candidate.
                    double t = l2 < 1e-9 ? 0
                        : Math.Max(
                            0,
                            Math.Min(
                                1,
                                ((at.X - a.X) * d.X + (at.Y - a.Y) * d.Y) / l2
                            )
                        );
                    var dd = at - (a + (d * t));
                    double dist = dd.Length;
                    if (dist < hd)
                    {
                        hd = dist;
                        hiEdge = f.Edges[i];
                    }
                }
            }
            // In graph mode a nearby edge does not consume the click, so false lets the caller
            // handle it.
            if (hiEdge == null || f.Mode == LandscapeSuite.Core.Follow.FollowMode.Graph)
                return false;  // graph patterns: see "Edge start"
            // Same remove-or-add toggle as for corners, keyed by the edge's `Key`.
            if (!_follow.Toggled.Remove(hiEdge.Key)) _follow.Toggled.Add(hiEdge.Key);
            _follow.AllEdges = false;  // the marks themselves now decide the give
            _lit = "dir";
            Recompute();
            return true;
        }

        internal string LastTiming { get; private set; }
        /// <summary>
        /// Does nothing when `_lag` holds no samples. Otherwise it keeps the line in `LastTiming`
        /// and reports it through `Fault.Act`, ignoring any failure there. It then starts a fresh
        /// `Lag`, so the next report counts only new samples.
        /// </summary>
        private void LagSay()
        {
            if (_lag.N == 0) return;
            LastTiming = _lag.Line(_estPieces);
            try { Fault.Act("Lay window timing · " + LastTiming); } catch { /* probe only */ }
            _lag = new Lag();
        }

        /// <summary>
        /// True only while a move or rotate drag is active; the posted drag recompute checks this
        /// before running.
        /// </summary>
        private bool Following { get { return _dragMode == "move" || _dragMode == "rot"; } }

        /// <summary>
        /// Follow the drag at its own pace: however many mouse moves arrive, one
        /// recompute is posted at background priority, and it runs only if a
        /// drag is still in hand.
        /// </summary>
        private void RequestDragRecompute()
        {
            // `_dragPending` limits posting to one callback at a time. The callback clears the
            // flag before checking `Following`, so a move arriving after it runs can post again.
            // If `BeginInvoke` throws, the flag is reset and the recompute runs at once instead.
            if (_dragPending) return;
            _dragPending = true;
            try
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => { _dragPending = false; if (Following) Recompute(); }));
            }
            catch { _dragPending = false; Recompute(); }
        }
        // Whichever answer is coming back belongs at the corner now on screen.
        private void CancelBest()
        {
            // After this, `_bestJobId` no longer matches any running job's captured id, so a late
            // answer returns at the id check in CompareBest. The old token's `Cancel` failure is
            // ignored.
            var old = _bestJob;
            _bestJob = null;
            _bestPending = false;
            _bestJobId++;       // any answer still coming back belongs elsewhere now
            if (old != null) { try { old.Cancel(); } catch { /* already gone */ } }
        }
        /// <summary>
        /// Cache key for CompareBest. Sizes, angle and origin use the "R" round-trip format so
        /// distinct doubles give distinct keys. The patch is identified by the object identity hash
        /// of `_loops`, so a new loops list gives a new key even with equal contents.
        /// </summary>
        private string BestKey()
        {
            return LayPattern.PatName(_spec)
                + "|" + _spec.L.ToString("R", Inv) + "x" + _spec.W.ToString("R", Inv)
                + "|" + _place.AngleDeg.ToString("R", Inv)
                + "|" + _place.O.X.ToString("R", Inv) + "," + _place.O.Y.ToString("R", Inv)
                + "|" + RuntimeHelpers.GetHashCode(_loops).ToString();
        }
        /// <summary>
        /// Always cancels the running job first. On a cache hit `_best` is set synchronously, and
        /// no report is written from here.
        /// </summary>
        private void CompareBest()
        {
            CancelBest();
            string key = BestKey();
            if (_bestSeen.TryGetValue(key, out LayCount.SolveResult hit))
            { _best = hit; return; }  // this exact corner was computed: from the record

            // Records the new token and the id it runs under before starting; `_bestPending` stays
            // true until the answer is applied or superseded.
            var cts = new System.Threading.CancellationTokenSource();
            _bestJob = cts;
            int id = _bestJobId;
            _bestPending = true;
            // Captures the fields now, so the worker solves the corner that was asked for even if
            // the fields change meanwhile.
            var loops = _loops; var spec = _spec; var place = _place;  // the corner asked for
            Task.Run(() =>
            {
                LayCount.SolveResult res = null;
                try
                {
                    // `StopWhen` is given the cancellation check for the length of the solve. An
                    // exception is noted and leaves `res` null.
                    using (LayCount.StopWhen(() => cts.IsCancellationRequested))
                        res = LayCount.SolveLoops(loops, spec, place, 6);
                }
                catch (Exception ex) { Fault.Note("LayWindow — the Best Cuts comparison off the window's thread", ex); }
                // A cancelled job posts nothing back to the window.
                if (cts.IsCancellationRequested) return;
                try
                {
                    Dispatcher.BeginInvoke((Action)(() =>
                    {
                        // Back on the window's thread, answers from superseded jobs are dropped. A
                        // null result clears the pending state but keeps the previous `_best`.
                        if (id != _bestJobId) return;   // superseded
                        _bestPending = false; _bestJob = null;
                        if (res == null) return;
                        // The cache is cleared wholesale once it passes 64 entries, so it holds at
                        // most 65 before the next insert empties it.
                        if (_bestSeen.Count > 64) _bestSeen.Clear();
                        _bestSeen[key] = res; _best = res;
                        WriteReport();
                    }));
                }
                catch { /* the window closed while it ran */ }
            });
        }

        // The clipping grid is built once for the patch and reused while the
        // patch stands.
        private ClipGrid Clipper()
        {
            // Rebuilds when there is no grid or `_loops` is a different object (a reference test,
            // not content). A failed build leaves both fields null, so the next call tries again.
            if (_clip == null || !ReferenceEquals(_clipFor, _loops))
                try { _clip = new ClipGrid(_loops); _clipFor = _loops; }
                catch (Exception ex) { Fault.Note("LayWindow — the clipping grid", ex); _clip = null; _clipFor = null; }
            return _clip;   // null: ClipAll's proven walk
        }

        /// <summary>One place a raw lay becomes placed strokes: the grid when it
        /// has the patch, the link's own walk when it does not.</summary>
        private void ClipAll(List<LayPt[]> raw, List<LayPt[]> into)
        {
            // Each raw entry uses only `s[0]` and `s[1]` as a segment's ends. Results are appended
            // to `into`, so the caller owns clearing it.
            var g = Clipper();
            if (g != null) foreach (var s in raw) g.Clip(s[0], s[1], into);
            else foreach (var s in raw) LayMath.ClipSegment(s[0], s[1], _loops, into);
        }

        // ==========================================================
        // Colour — a Mix is the sanctioned multi-colour mode (not Sets)
        // ==========================================================

        // ================= Design choices: Prints As, shares, mix =================

        // ---- cards and the mix ----

        /// <summary>The colours the chosen variant carries, in table order; empty
        /// when the variant carries none.</summary>
        private List<ItemColour> Colours { get { return _t != null && _t.Colours != null ? _t.Colours : new List<ItemColour>(); } }

        /// <summary>A fresh Mix for the target's colours, from its record when it
        /// is already laid. Null when there are not two colours to mix.</summary>
        private static LayMixChoice StartMix(LayPlacer.Target t)
        {
            // Fewer than two colours gives null, which ColourGroup shows as the single-colour
            // case. The record's mix seeds the start only when the target is laid and has a
            // record.
            if (t == null || t.Colours == null || t.Colours.Count < 2) return null;
            return LayMix.StartFor(
                t.Colours.Select(c => c.Id).ToList(),
                t.Laid && t.Record != null ? t.Record.Mix : null);
        }

        /// <summary>
        /// Order matters: `_lit` is set before BuildGroups, and the drawing and report follow the
        /// rebuilt controls.
        /// </summary>
        private void MixChanged() { _lit = "colour"; BuildGroups(); Draw(); WriteReport(); ShowGuide("colour"); }

        /// <summary>
        /// Any failure in normalising, converting or the cast to `SolidColorBrush` returns
        /// `fallback`. Freezing makes the brush read-only so it can be shared.
        /// </summary>
        private static System.Windows.Media.Brush Hex(string hex, System.Windows.Media.Brush fallback)
        {
            try
            {
                var b = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter()
                    .ConvertFromString(ItemColours.NormHex(hex) ?? "");
                b.Freeze();
                return b;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// A 14×14 swatch; a colour that will not parse shows gray.
        /// </summary>
        private Border Swatch(string hex)
        {
            return new Border
            {
                Width= 14, Height= 14, Background= Hex(hex, System.Windows.Media.Brushes.Gray),
                BorderBrush= System.Windows.Media.Brushes.Black, BorderThickness= new Thickness(1), Margin= new Thickness(0, 0, 6, 0),
                VerticalAlignment= System.Windows.VerticalAlignment.Center,
            };
        }

        private Border ColourGroup()
        {
            // `Colours` returns a fresh empty list when the variant has none, so adding to it
            // changes nothing stored.
            var colours = Colours;
            var body = new StackPanel();
            // Without a mix, or with under two colours, only the first colour is shown, locked,
            // with no share controls.
            if (_mix == null || colours.Count < 2)
            {
                var only = colours[0];   // one colour only: nothing to spread
                body.Children.Add(MemRow(only.Hex, only.Name, new TextBlock { Text = "🔒", FontSize = 11,
                    Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center }));
                body.Children.Add(Hint("one colour · from the variant · nothing to spread", false));
                return Grp("colour", "Colour", "One Colour", null, body, false);
            }

            // Three or more colours turn on the per-share locks and the "lock the ones you set"
            // hint. Rows stop at the shorter of the colours and the shares.
            bool three = colours.Count >= 3;
            var mem = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
            for (int k = 0; k < colours.Count && k < _mix.Shares.Count; k++)
                mem.Children.Add(MemRow(colours[k].Hex, colours[k].Name, ShareCtl(k, three)));
            body.Children.Add(mem);
            var tally = new DockPanel { Margin = new Thickness(6, 5, 6, 0), LastChildFill = false };
            // The tally shows whether shares are even, plus their sum followed by "%".
            bool even = IsEven(_mix.Shares);
            tally.Children.Add(new TextBlock { Text = even ? "even shares" : "this area’s own shares",
                FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var pct = Hn.Number(new TextBlock { Text = _mix.Shares.Sum(m => m.Share) + " %",
                FontSize = 11, Foreground = Hn.Br(this, "HnOk"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            DockPanel.SetDock(pct, Dock.Right);
            tally.Children.Add(pct);
            if (!even)   // offered only when it would change something
            {
                var even1 = Hn.Btn(this, "↺ Even", () =>
                {
                    var m = _mix.Shares.Select(x => x.Id).ToList();
                    // Replaces every share with a fresh even set over the same ids, so locks are
                    // dropped too.
                    _mix.Shares = LayMix.Start(m, null);   // Start deals even shares
                    MixChanged();
                });
                even1.Height = 20; even1.MinWidth = 0; even1.Padding = new Thickness(6, 0, 6, 0);
                even1.Margin = new Thickness(0, 0, 8, 0); even1.FontSize = 10.5;
                DockPanel.SetDock(even1, Dock.Right);
                tally.Children.Add(even1);
            }
            body.Children.Add(tally);
            body.Children.Add(Hint("colours from the variant 🔒 · " + (three
                ? "type a share; lock the ones you set, the others make up 100"
                : "type a share; the other is what is left"), false));

            body.Children.Add(SubLab("Spread"));
            // By Size needs the sizes to be a set of at least two.
            bool hasSz = _spec != null && _spec.IsSet && _spec.Sizes != null && _spec.Sizes.Length >= 2;
            bool bySizeOn = hasSz && _mix.Spread == "bysize";
            int spSel = bySizeOn ? LayMix.Spreads.Length
                : System.Array.IndexOf(LayMix.Spreads, LayMix.NormSpread(_mix.Spread));
            body.Children.Add(SegN(hasSz ? LayingMix.SetSpreadNames : LayMix.SpreadNames,
                                   spSel, 2, i =>
            {
                _mix.Spread = i < LayMix.Spreads.Length ? LayMix.Spreads[i] : "bysize";
                MixChanged();
            }));
            if (bySizeOn)
            {
                var sz = new StackPanel { Margin = new Thickness(6, 6, 6, 0) };
                // Picker labels are limited to the colours that have a share, with "?" for a
                // missing name.
                var names = colours.Take(_mix.Shares.Count).Select(c => c.Name ?? "?").ToArray();
                // At most four sizes get a row. The swatch index is clamped to the last colour, so
                // an out-of-range size colour still draws.
                for (int s = 0; s < _spec.Sizes.Length && s < 4; s++)
                {
                    int ss = s;
                    sz.Children.Add(MemRow(
                        colours[Math.Min(LayMix.SizeColourIndex(_mix, s), colours.Count - 1)].Hex,
                        SizeSets.ShortWords(new double[][] { _spec.Sizes[s] }),
                        SegN(names, LayMix.SizeColourIndex(_mix, s), names.Length, k =>
                        { LayMix.SetSizeColour(_mix, ss, k, _spec.Sizes.Length); MixChanged(); })));
                }
                body.Children.Add(sz);
                body.Children.Add(Hint("By Size: every piece of a size in its colour · the counts follow the sizes", false));
            }
            if (_mix.Spread == "fade" || _mix.Spread == "bands")  // direction applies to these only
                body.Children.Add(Seg3(LayMix.DirNames,
                    Array.IndexOf(LayMix.Dirs, LayMix.NormDir(_mix.Dir)),
                    i => { _mix.Dir = LayMix.Dirs[i]; MixChanged(); }));
            if (_mix.Spread == "bands")     // band width applies to bands only
            {
                var bg = Hn.Table(this, 70);
                // The band stepper's value is rounded and held to 1..20 tiles; for example, 3.6
                // becomes 4 and 25 becomes 20.
                Hn.RowCell(this, bg, "Band", Stepper(_mix.Band, 1, "tiles", v =>
                {
                    _mix.Band = Math.Max(1, Math.Min(20, (int)Math.Round(v))); MixChanged();
                }));
                body.Children.Add(Pad(bg));
            }

            body.Children.Add(SubLab("Prints As"));
            var pr = new WrapPanel { Margin = new Thickness(6, 4, 6, 0) };
            // One chip per colour as `PrintsAs.Resolve` pairs it with the stored setting, showing
            // its sample and its words.
            foreach (var kv in PrintsAs.Resolve(colours, PrintsStored))
            {
                var chip = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 3) };
                chip.Children.Add(PrintsAsLook.Sample(kv.Value));
                chip.Children.Add(new TextBlock { Text = (kv.Key.Name ?? "?") + " " + PrintsAs.Words(kv.Value),
                    FontSize = 10.5, Margin = new Thickness(5, 0, 0, 0),
                    Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                pr.Children.Add(chip);
            }
            body.Children.Add(pr);
            body.Children.Add(Hint("from the variant · change it on the variant's card · the Drawing view shows it", false));

            var seedRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(6, 6, 6, 8) };
            // Shuffle replaces the seed with `LayMix.NextSeed` of the current one, and the row
            // shows the seed as "#" followed by the number.
            var shuf = Hn.Btn(this, "↻ Shuffle", () => { _mix.Seed = NextSeed(_mix.Seed); MixChanged(); });
            shuf.Height = 20; shuf.MinWidth = 0; shuf.Padding = new Thickness(8, 0, 8, 0); shuf.FontSize = 10.5;
            seedRow.Children.Add(shuf);
            seedRow.Children.Add(new TextBlock { Text = "#" + _mix.Seed.ToString(Inv),
                Margin = new Thickness(8, 0, 0, 0), FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            body.Children.Add(seedRow);
            return Grp("colour", "Colour", "A Mix · " + colours.Count + " colours", null, body, false);
        }

        private static int NextSeed(int s) { return LayMix.NextSeed(s); }

        private static bool IsEven(List<MixShare> m) { return LayMix.IsEven(m); }

        /// <summary>A colour's table swatch, name, and trailing control.</summary>
        private Border MemRow(string hex, string name, System.Windows.UIElement right)
        {
            // Children are added in dock order: the swatch on the left, the optional control on
            // the right, and the name last so `LastChildFill` gives it the remaining width.
            var row = new DockPanel { LastChildFill = true };
            var sw = Swatch(hex);
            DockPanel.SetDock(sw, Dock.Left);
            row.Children.Add(sw);
            if (right != null) { DockPanel.SetDock(right, Dock.Right); row.Children.Add(right); }
            row.Children.Add(new TextBlock { Text = name ?? "?", Foreground= System.Windows.Media.Brushes.White,
                VerticalAlignment= System.Windows.VerticalAlignment.Center, TextTrimming= System.Windows.TextTrimming.CharacterEllipsis });
            return new Border
            {
                Background = Hn.Br(this, "HnSunken"), BorderBrush = Hn.Br(this, "HnEdge"),
                BorderThickness = new Thickness(1), Padding = new Thickness(5, 3, 5, 3), MinHeight= 26,
                Margin = new Thickness(0, 0, 0, 3), Child = row,
            };
        }

        /// <summary>A share's readable box with −/+ beside it and, for a three-
        /// way mix, its lock as a padlock.</summary>
        private System.Windows.UIElement ShareCtl(int k, bool three)
        {
            // `m` is captured by the handlers below. A share counts as locked only in a three-way
            // mix, and a locked share disables its box and its −/+ buttons.
            var m = _mix.Shares[k];
            bool locked = three && m.Locked;
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = System.Windows.VerticalAlignment.Center };
            if (three)
            {
                var lk = new Button
                {
                    Content = locked ? "🔒" : "🔓", Width = 20, Height = 18, Padding = new Thickness(0), FontSize = 10,
                    MinWidth = 0, Style = (Style)this.FindResource("HnBtnSmall"), Opacity = locked ? 1 : 0.55,
                    Margin = new Thickness(0, 0, 4, 0), Background = locked ? B("#3A3325") : System.Windows.Media.Brushes.Transparent,
                    BorderBrush = locked ? Hn.Br(this, "HnAmber") : System.Windows.Media.Brushes.Transparent,
                    ToolTip = locked ? "Locked: the other shares move" : "Lock this share",
                };
                // Flips the share's lock and rebuilds, so the padlock and the enabled state are
                // redrawn from the new value.
                lk.Click += (s, e) => { m.Locked = !m.Locked; MixChanged(); };
                row.Children.Add(lk);
            }
            Func<string, Button> step = t => new Button
            {
                Content = t, Width = 18, Height = 18, Padding = new Thickness(0), MinWidth = 0,
                Style = (Style)FindResource("HnBtnSmall"), IsEnabled = !locked,
            };
            var dn = step("−"); var up = step("+");
            var box = Hn.Number(new TextBox
            {
                Text= m.Share.ToString(Inv), Width= 32, Height= 18, Margin= new Thickness(3, 0, 1, 0),
                FontSize= 11, TextAlignment= System.Windows.TextAlignment.Right, Padding= new Thickness(0, 0, 3, 0), IsEnabled= !locked,
                Background = Hn.Br(this, "HnSunken"), Foreground = locked ? Hn.Br(this, "HnAmber") : System.Windows.Media.Brushes.White,
                BorderBrush = Hn.Br(this, "HnEdge"),
            });
            // Parsing trims spaces and a trailing "%". Unreadable text restores the current share,
            // and an unchanged value rebuilds nothing.
            Action commit = () =>
            {
                if (!int.TryParse(box.Text.Trim().TrimEnd('%'), NumberStyles.Integer, Inv, out int v))
                { box.Text = m.Share.ToString(Inv); return; }
                if (v == m.Share) return;
                LayMix.SetShare(_mix.Shares, k, v); MixChanged();
            };
            // Return commits and marks the key handled; leaving the box also commits, so either
            // path applies a typed share.
            box.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { commit(); e.Handled = true; } };
            box.LostKeyboardFocus += (s, e) => commit();
            // −/+ steps by 5 through `LayMix.SetShare`, the same path a typed value takes.
            dn.Click += (s, e) => { LayMix.SetShare(_mix.Shares, k, m.Share - 5); MixChanged(); };
            up.Click += (s, e) => { LayMix.SetShare(_mix.Shares, k, m.Share + 5); MixChanged(); };
            row.Children.Add(dn); row.Children.Add(box);
            row.Children.Add(new TextBlock { Text = "%", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 3, 0) });
            row.Children.Add(up);
            return row;
        }

        /// <summary>The small labelled section inside the Colour group.</summary>
        private TextBlock SubLab(string text)
        {
            return new TextBlock { Text = text.ToUpperInvariant(), FontSize = 10.5,
                Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(8, 8, 8, 0) };
        }

        /// <summary>A compact segmented picker, <paramref name="cols"/> to a row.</summary>
        private System.Windows.Controls.Grid SegN(string[] labels, int sel, int cols, Action<int> pick)
        {
            // Columns share the width equally. The row count rounds up, so 5 labels in 2 columns
            // make 3 rows.
            var grid = new System.Windows.Controls.Grid { Margin = new Thickness(6, 6, 6, 0) };
            for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
                { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            int rows = (labels.Length + cols - 1) / cols;
            for (int r = 0; r < rows; r++) grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            for (int i = 0; i < labels.Length; i++)
            {
                // Only the label at `sel` is highlighted. Left and top gaps are left out for the
                // first column and the first row.
                int idx = i; bool on = i == sel;
                var b = new Button
                {
                    Content = labels[i], Height = 20, FontSize = 10.5, Style = (Style)FindResource("HnBtnSmall"),
                    MinWidth = 0, Padding = new Thickness(3, 0, 3, 0), Margin = new Thickness(i % cols == 0 ? 0 : 3, i >= cols ? 3 : 0, 0, 0),
                    Background = on ? Hn.Br(this, "HnSel") : Hn.Br(this, "HnSunken"),
                    BorderBrush = on ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnEdge"),
                    Foreground = on ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk2"),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                };
                // `pick` gets the index captured per button; exceptions are noted so a bad pick
                // does not escape the click handler.
                b.Click += (s, e) =>
                {
                    try { pick(idx); }
                    catch (Exception ex) { Fault.Note("LayWindow.SegN", ex); }  // a throw here would otherwise die silently inside a button
                };
                System.Windows.Controls.Grid.SetColumn(b, i % cols);
                System.Windows.Controls.Grid.SetRow(b, i / cols);
                grid.Children.Add(b);
            }
            return grid;
        }

        /// <summary>The drawing's Drawing|Presentation switch, pinned over the
        /// stage's corner; shows only when the variant has a Prints As at all.</summary>
        private void BuildViewSeg()
        {
            // Two buttons whose `Tag` holds the view key that PaintViewSeg compares with `_view`.
            var wrap = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            foreach (var pair in new[] { new[] { "draw", "Drawing" }, new[] { "pres", "Presentation" } })
            {
                string key = pair[0];
                var b = new Button
                {
                    Content = pair[1], Height = 20, FontSize = 10.5, MinWidth = 0,
                    Padding = new Thickness(8, 0, 8, 0), Style = (Style)FindResource("HnBtnSmall"), Tag = key,
                };
                b.Click += (s, e) => { _view = key; PaintViewSeg(); Draw(); WriteReport(); };
                wrap.Children.Add(b);
            }
            _viewSeg = new Border
            {
                Child = wrap, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 6, 0),
            };
            // The switch is added only when the stage's child is a Grid. Otherwise `_viewSeg`
            // exists but is not placed on the stage.
            if (StageBox.Child is System.Windows.Controls.Grid root) root.Children.Add(_viewSeg);
            PaintViewSeg();
        }

        private void PaintViewSeg()
        {
            // Nothing to paint before BuildViewSeg has run.
            if (_viewSeg == null) return;
            foreach (var b in ((StackPanel)_viewSeg.Child).Children.OfType<Button>())
            {
                bool on = (string)b.Tag == _view;
                b.Background = on ? Hn.Br(this, "HnSel") : Hn.Br(this, "HnSunken");
                b.BorderBrush = on ? Hn.Br(this, "HnSelEdge") : Hn.Br(this, "HnEdge");
                b.Foreground = on ? Hn.Br(this, "HnSelInk") : Hn.Br(this, "HnInk2");
            }
            // Shown only when `_as` is "true" and the variant has colours; otherwise it is
            // collapsed.
            _viewSeg.Visibility = _as == "true" && Colours.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }
}
