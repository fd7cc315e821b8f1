/*
 * Builds the Lay window's report, foot line, toolbar and centre groups from the window's current
 * choices, held in fields such as _as, _dir, _start, _c and _picks. Each control's handler only
 * changes one of those fields, sets _lit to its group key and calls Recompute, so the views here
 * are rebuilt from state each time rather than edited in place. WriteReportOne fills the report
 * and foot line for the selected area, and MultiFoot then adds the several-area label and notes on
 * top of that foot line. Every group goes through Grp, which ties its fold state in _fold and its
 * lit header to a string key. Relight repaints those headers when only _lit changes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Windows = System.Windows;
using Media = System.Windows.Media;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using AcGeom = Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Drawing;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// LSLAY — the Lay window: how an area is laid (as a hatch or at true size), its
    /// direction, start, joint, colour, border and pattern file, with the report and
    /// the foot line.
    /// </summary>
    public partial class LayWindow : Window
    {
        /// <summary>
        /// Sets the Lay button and extends FootLine for a pass over several areas, so it expects
        /// the foot line to be written already. Save runs before any pick is read, so the checks
        /// below see whatever it stores. The button stays off if the current area is blocked, if
        /// any area's Best Cuts is unworked, or if no area can lay.
        /// </summary>
        private void MultiFoot()
        {
            Save();
            bool allHatch = _picks.All(p => p.HatchChosen), allTrue = _picks.All(p => p.TrueChosen);
            // With three areas: all Hatch gives "Lay All 3 Areas", all True Size gives "Back to
            // Hatch, 3 Areas", and a mix gives "Apply to All 3 Areas". With no picks both All
            // checks are true, so the label reads "Lay All", but the Any check below turns the
            // button off.
            LayBtn.Content = allHatch ? "Lay All " + _nAreas + " Areas" : allTrue ? "Back to Hatch, " + _nAreas + " Areas" : "Apply to All " + _nAreas + " Areas";
            // Takes the first area whose Best Cuts start is still open. Its note is added only
            // when that area is not the selected one, because the selected area's own report
            // already says so. It is also added when _cur is out of range.
            Pick blockedPick = _picks.FirstOrDefault(p => BestCutsUnworked(p));
            LayBtn.IsEnabled = !_curBlocked && blockedPick == null && _picks.Any(p => p.CanLay);
            if (blockedPick != null && !_curBlocked
                && (_cur < 0 || _cur >= _picks.Count || !ReferenceEquals(blockedPick, _picks[_cur])))
                FootLine.Text += " · " + (blockedPick.Lay?.Floor?.Name ?? "an area")
                                 + ": Best Cuts is not worked out yet — open it and let it finish, or choose another Start";
            // with several areas the foot also says what the whole pass would lay
            if (_picks.Count > 1 && _picks.All(p => p.HasCounts))
            {
                // Only areas set to True Size add pieces; hatch areas add none. For example, with
                // 1200 and 800 pieces where the 800 area is a hatch, the foot shows 1,200 pieces.
                // This total appears only when every area has a count.
                long pass = _picks.Where(p => p.TrueSize).Sum(p => p.Count.Pieces);
                FootLine.Text += " · all " + _nAreas + " areas: " + pass.ToString("N0", Inv) + " pieces";
            }
        }

        /// <summary>
        /// Branches in order: hatch, refusal, follow the edges, no count yet (mid-drag, estimated,
        /// counting or stopped), and finally a full count. Each branch sets Report, FootLine,
        /// LayBtn and FootDot itself and returns, so a later branch never overwrites an earlier
        /// one.
        /// </summary>
        private void WriteReportOne()
        {
            string area = AreaM2().ToString("0.0", Inv) + " m²";
            // Inlines are cleared first because only the full-count branch builds the report from
            // Runs; the other branches set Text.
            Report.Inlines.Clear();
            Report.Foreground = Hn.Br(this, "HnInk");
            // In a hatch that was laid at true size, the button restores the hatch. In a hatch
            // that never was, the button stays off, and its tooltip says how to get to True Size.
            if (_as == "hatch")
            {
                Report.Text = "Hatch · H1 " + (_h1 ?? "—") + " · H2 " + (_h2 ?? "none") + " · " + area
                              + " · pieces are counted at True Size";
                FootDot.Fill = Hn.Br(this, "HnOk");
                if (_t.Laid)
                {
                    FootLine.Text = "Laid at true size today · Back to Hatch gives it the project's H1 and H2 again";
                    LayBtn.Content = "Back to Hatch"; LayBtn.IsEnabled = true;
                    LayBtn.ToolTip = null;
                }
                else
                {
                    FootLine.Text = "Hatch (H1 · H2) · " + area + " · already a hatch — choose True Size to lay it";
                    LayBtn.Content = "Lay at True Size";
                    LayBtn.IsEnabled = false;
                    LayBtn.ToolTip = "This area is a hatch already. Choose True Size under Lay As to lay it at the real tile.";
                    // WPF shows no tooltip on a disabled control by default; this makes the reason
                    // for the disabled button visible.
                    System.Windows.Controls.ToolTipService.SetShowOnDisabled(LayBtn, true);
                }
                return;
            }
            // Clears the hatch branch's tooltip so it does not stay on the button after the user
            // switches to True Size.
            LayBtn.ToolTip = null;
            if (_refusal != null)
            {
                Report.Text = _refusal;
                FootLine.Text = _refusal;
                LayBtn.Content = _t.Laid ? "Lay Again" : "Lay at True Size";
                // _curBlocked is read by MultiFoot, so a refused area also keeps the several-area
                // button off.
                LayBtn.IsEnabled = false; _curBlocked = true;
                FootDot.Fill = Hn.Br(this, "HnDelta");
                return;
            }
            if (_dir == "follow") { WriteFollowReport(area); return; }
            if (_c == null)
            {
                /* no count yet: the estimate, the amber dot — or, mid-drag, the drag has
                   the floor until we let go */
                string est = _estPieces.ToString("N0", Inv);
                LayBtn.Content = _t.Laid ? "Lay Again" : "Lay at True Size";
                // While dragging, the report shows only the estimate, and the button stays off
                // until release, when the count is taken.
                if (Following) { Report.Text = "≈ " + est + " pieces — counted when you let go\n" + AngleWords() + " · following your hand";
                                 FootLine.Text = "True Size · " + area + " · following your hand · let go to keep it";
                                 LayBtn.IsEnabled = false; FootDot.Fill = Hn.Br(this, "HnAmber"); return; }
                if (_estimated)
                {
                    // The test decides both the text and the dot. Green means the count comes from
                    // the pattern's repeats. Amber means the field was past the one-by-one limit,
                    // and only then does the Best Cuts note apply.
                    bool worked = LayCount.CountsFromArea(_spec);
                    Report.Text = (worked ? "≈ " + est + " pieces, from the area — a drawn laying pattern's pieces are its repeats × its pieces per repeat\n"
                                          : "≈ " + est + " pieces, from the area — past five million tiles they are not counted one by one\n")
                                  + AngleWords() + (_start == "best" && !worked ? " · Best Cuts is not run on a field this big: it lays from its edge" : "");
                    FootLine.Text = "True Size · " + area + " · ≈ " + est + " pieces (from the area)";
                    LayBtn.IsEnabled = true; FootDot.Fill = worked ? Hn.Br(this, "HnOk") : Hn.Br(this, "HnAmber");
                    return;
                }
                // A Best Cuts start whose place is not known yet cannot be laid. Both the button
                // and _curBlocked follow that state, so MultiFoot holds the button too.
                bool bestOpen = _start == "best" && !_bestKnown;
                Report.Text = (_counting ? "Counting about " + est + " pieces… Esc stops the count"
                                         : "About " + est + " pieces — not counted (stopped)")
                              + "\n" + AngleWords() + (bestOpen ? (_counting ? " · Best Cuts is still being worked out" : " · Best Cuts was stopped before it found its place: choose another Start to lay")
                                                                : (_counting ? " · laying does not need the count" : " · Lay at True Size works without the count"));
                // The foot suffix has three states: counting (Esc stops it), stopped with Esc, or
                // simply not counted.
                FootLine.Text = "True Size · " + area + " · about " + est + " pieces" + (_counting ? " · counting — Esc stops" : _stopped ? " · not counted (Esc)" : " · not counted");
                LayBtn.IsEnabled = !bestOpen;
                _curBlocked = bestOpen;
                FootDot.Fill = Hn.Br(this, "HnAmber"); return;
            }
            var c = _c;
            // Example: Smallest 0.0734 gives Math.Round(7.34) = 7 %. Math.Round rounds halves to
            // even, so 0.125 gives 12 %. The smallest clause appears only when at least one piece
            // is cut or a sliver.
            string first = c.Pieces.ToString("N0", Inv) + " pieces · " + c.Full.ToString("N0", Inv) + " whole · " + c.Cut.ToString("N0", Inv) + " cut · " + c.Slivers.ToString("N0", Inv) + (c.Slivers == 1 ? " sliver" : " slivers")
                           + (c.Cut + c.Slivers > 0 ? ", the smallest " + Math.Round(c.Smallest * 100).ToString() + " % of a tile" : "");
            string second = AngleWords() + ", " + StartWords();
            if (_start == "best")
            {
                if (_movedNote != null) second += " · " + _movedNote;
            }
            else if (_best != null)
            {
                var b = _best.BestCount;
                // Counts as the same start when the sliver counts match and both smallest pieces
                // round to the same whole percent. For example, 3 slivers at 0.124 and 3 at 0.118
                // both round to 12 %, so the report says "same start".
                second += b.Slivers == c.Slivers && Math.Round(b.Smallest * 100) == Math.Round(c.Smallest * 100)
                              ? " · Best Cuts gives the same start"
                              : " · Best Cuts would leave " + b.Slivers + (b.Slivers == 1 ? " sliver" : " slivers") + ", the smallest " + Math.Round(b.Smallest * 100) + " %";
            }
            else if (_bestPending) second += " · comparing with Best Cuts…";
            else if (_big) second += " · Best Cuts is not tried on a field this big — choose it under Start";
            // the text colour throughout — amber stays on the dot
            Report.Inlines.Add(new System.Windows.Documents.Run(first + "\n" + second));
            // A share above 0.6 adds an amber line and also turns the dot amber. For example, 0.73
            // reads "73 %".
            if (_lineShare > 0.6)
                Report.Inlines.Add(new System.Windows.Documents.Run(
                    "\nnear the line limit: " + (100 * _lineShare).ToString("0", Inv) + " % of what AutoCAD draws in one hatch — lay it in parts, or with One Line")
                { Foreground = Hn.Br(this, "HnAmber") });
            // the floor composition and, with mixes in the floor, the mix on its own line
            string share = FloorShares() + MixLine();
            // The floor shares and the mix line are added only when there is text, so a plain
            // floor adds no empty run.
            if (share.Length > 0) Report.Inlines.Add(new System.Windows.Documents.Run(share));
            FootLine.Text = "True Size · " + area + " · " + c.Pieces.ToString("N0", Inv) + " pieces · " + c.Slivers.ToString() + (c.Slivers == 1 ? " sliver" : " slivers")
                            + (_count > 1 ? " · one floor of " + _count.ToString() + " areas, one grid" : "") + MixFoot();
            LayBtn.Content = _t.Laid ? "Lay Again" : "Lay at True Size"; LayBtn.IsEnabled = true;
            _curBlocked = false;
            // The dot is amber for any sliver or for a line share over 0.6; otherwise it is green.
            FootDot.Fill = c.Slivers > 0 || _lineShare > 0.6 ? Hn.Br(this, "HnAmber") : Hn.Br(this, "HnOk");
        }

        private string StartWords()
        {
            switch (_start)
            {
                case "point": return "from your point";
                case "centred": return "a tile centred on the area";
                case "best": return "the Best Cuts start";
                case "hand": return "where you let go";
                // Covers "edge" and any other value; a negative _edge reads as the longest edge.
                default: return _edge < 0 ? "from the longest edge" : "from the blue edge";
            }
        }

        /* ---------- the toolbar ---------- */
        private void BuildToolbar()
        {
            // Both panels are emptied so the toolbar can be rebuilt with each call.
            ToolLeft.Children.Clear(); ToolRight.Children.Clear();
            /* Lay As — a segmented Hatch / True Size */
            ToolLeft.Children.Add(new System.Windows.Controls.TextBlock { Text = "Lay As", FontSize = 11, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) });
            // Index 1 is selected only for "true"; any other _as value shows Hatch. Picking a
            // segment lights the "as" guide and recomputes.
            var seg = Hn.Seg(this, new[] { "Hatch", "True Size" }, _as == "true" ? 1 : 0, i =>
                {
                    _as = (i == 1 ? "true" : "hatch");
                    _lit = "as"; Recompute();
                });
            seg.Margin = new Thickness(0); seg.Width = 150; seg.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            seg.ToolTip = "Hatch is the project's H1 and H2, as today · True Size is the real tile alone (its H2 goes)";
            // Hovering shows the Lay As guide, and leaving goes back to the guide of whichever
            // group is lit.
            seg.MouseEnter += (s, e) => ShowGuide("as"); seg.MouseLeave += (s, e) => ShowGuide(_lit);
            ToolLeft.Children.Add(seg);
            ToolLeft.Children.Add(Hn.VSep(this));
            ToolLeft.Children.Add(Hn.ToolBtn(this, "Zoom to Fit", "Show the whole area", null, () => { Fit(); Draw(); }));
            // The button is kept in a field so its own handler can relabel it. Toggling only
            // redraws; it does not recompute.
            _cutsBtn = Hn.ToolBtn(this, (_cuts ? "✓ " : "") + "Show Cuts", "Tint the cut pieces and the slivers", null, () =>
            {
                _cuts = !_cuts; _cutsBtn.Content = (_cuts ? "✓ " : "") + "Show Cuts"; Draw();
            });
            ToolLeft.Children.Add(_cutsBtn);
            if (_dir == "follow" && _as == "true") ToolLeft.Children.Add(CutListBtn());
            // Takes the first area of the selected pick's lay, or _t when there are no picks or no
            // areas. This indexes _picks[_cur] whenever picks exist.
            var floor = _picks.Count > 0 && _picks[_cur].Lay.Areas.Count > 0 ? _picks[_cur].Lay.Areas[0] : _t;
            var colours = Colours;
            /* one colour names itself, several show as a mix */
            string mix = colours.Count == 1 ? colours[0].Name : colours.Count > 1 ? "Mix of " + colours.Count : null;
            Action<string, bool> pill = (text, mono) =>
            {
                // Empty text adds no chip. Every chip after the first gets a left gap, and long
                // text is capped at 220 wide with the full text in its tooltip.
                if (string.IsNullOrEmpty(text)) return;
                var p = Hn.Chip(this, text, mono);
                if (ToolRight.Children.Count > 0) p.Margin = new Thickness(6, 0, 0, 0);
                p.MaxWidth = 220; p.ToolTip = text; ToolRight.Children.Add(p);
            };
            pill((floor == null ? "—" : floor.Name ?? "—") + (mix != null ? " · " + mix : ""), false);
            // Prefers the pattern name from _t's facts and falls back to the bond's name. There is
            // no pattern chip when Facts is null.
            if (Facts != null) pill(_t.Facts != null && !string.IsNullOrEmpty(_t.Facts.PatternName) ? _t.Facts.PatternName : LayPattern.BondName(Facts.Bond), false);
            pill(Facts != null ? Size(Facts) : "—", true);
        }

        /* ---------- centre: groups ---------- */
        private void BuildGroups()
        {
            // The centre is rebuilt from nothing with each call. The area list comes first, and
            // only when there are several areas.
            Groups.Children.Clear();
            if (_nAreas > 1) BuildAreas();

            bool hasSpec = _t.Facts?.Spec != null;

            // In Hatch mode only the allocation and the laid-on group are shown; the tile,
            // direction, joint and other groups are skipped.
            if (_as == "hatch")
            {
                /* Hatch — H1 and H2, exactly as today */
                var h = Hn.Table(this, 70);
                Hn.Row(this, h, "Item", _t.Name ?? "—");
                Hn.Row(this, h, "H1", _h1 ?? "—");
                Hn.Row(this, h, "H2", _h2 ?? "none");
                Groups.Children.Add(Grp("alloc", "The Project's Hatches", "H1 · H2", null,
                    Stack(Pad(h), Hint("the allocation for this variant, exactly as today", false)), false));
                var laid = LaidOnGroup(); if (laid != null) Groups.Children.Add(laid);
                return;
            }

            // A tile whose smaller side is under 20 is suspected of being typed in cm. For L 6 and
            // W 3, the hint proposes the row built from 60 and 30.
            bool minFit = Facts != null && Math.Min(Facts.L, Facts.W) < 20;
            bool misfit = _t.Facts != null && _t.Facts.Misfit;
            // The tile group's tone is "bad" for a misfit or a missing spec and "amber" for a
            // small tile only. A small tile alone does not stop the groups below.
            if (misfit || minFit || !hasSpec)
            {
                // The hint picks the misfit refusal first, then the small-tile advice, then the
                // refusal for a missing spec.
                var stack = Stack(
                    misfit ? Hint(_t.Facts.Refusal, true)
                    : minFit ? Hint(Size(Facts) + " is a very small tile — the size rows are kept in millimetres. "
                                    + "If this size was typed in cm, correct the size row (" + MadeUnits.Set(new[] { Facts.L * 10, Facts.W * 10 }) + ").", true)
                    : Hint(_t.Facts != null ? _t.Facts.Refusal : "the variant could not be read", true));
                var btn = Hn.Btn(this, "Fix the Variant…", FixVariant);
                btn.Margin = new Thickness(6, 6, 6, 8); btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                stack.Children.Add(btn);
                Groups.Children.Add(Grp("tile", "Tile",
                    Facts != null ? Size(Facts) + (misfit ? " — does not fit its bond" : "") : "—",
                    (misfit || !hasSpec) ? "bad" : "amber", stack, loud: true));
            }

            if (!hasSpec || misfit) return;

            /* Direction */
            var dirKeys = new[] { "0", "90", "45", "edge", "custom", "hand", "follow" };
            // dirKeys matches the labels by position, and an unknown _dir gives -1, which selects
            // no segment.
            var dirSel = Array.IndexOf(dirKeys, _dir);
            var dirBody = new StackPanel();
            dirBody.Children.Add(Seg3(new[] { "0°", "90°", "45°", "Along an Edge", "Custom", "By Hand", "Follow the Edges" }, dirSel, i =>
            {
                if (dirKeys[i] == "custom" || dirKeys[i] == "hand")
                {
                    /* custom and by hand start from where the lay is, not from zero —
                       only when a lay is on screen */
                    if (_dir != "custom" && _dir != "hand" && _c != null)
                    {
                        // Entering Custom or By Hand from another direction, with a count on
                        // screen, starts from the current angle rounded to half a degree. For
                        // example, 37.26 becomes Math.Round(74.52) / 2 = 37.5.
                        _angle = dirKeys[i] == "hand" ? Math.Round(FrameDirNow() * 2) / 2 : Math.Round(UcsAngleNow() * 2) / 2;
                    }
                }
                // Any direction change drops the laid note, so the custom hint stops citing the
                // earlier lay.
                _dir = dirKeys[i]; _laidNote = null; _lit = "dir"; Recompute();
            }));
            if (_dir == "custom")
            {
                var at = Hn.Table(this, 70);
                // The typed angle is clamped to ±360, so 400 becomes 360.
                Hn.RowCell(this, at, "Angle", Stepper(_angle, 0.5, "°", v => { _angle = Math.Max(-360, Math.Min(360, v)); _laidNote = null; Recompute(); }));
                dirBody.Children.Add(Pad(at));
            }
            string UcsNow = A1(UcsAngleNow()) + "°", dirWords = UcsNow;
            if (_dir == "follow") FollowRows(dirBody);
            // The hint is shown loud only for Custom while a laid note is present.
            dirBody.Children.Add(Hint(_dir == "edge" ? "courses parallel to the edge in blue · click another edge to change it"
                          : _dir == "custom" ? (_laidNote != null ? _laidNote + " — the same courses, read in your UCS now · " : "") + "any angle you type · 0° is the x axis of your current UCS"
                          : _dir == "hand" ? "drag the blue handle on the preview · now " + UcsNow + " in your UCS"
                          : _dir == "follow" ? FollowHint()
                          : "which way the courses run, in your UCS", _laidNote != null && _dir == "custom"));
            // Follow and Edge show their names, Custom and By Hand show the current UCS angle, and
            // the fixed directions show, for example, "45°".
            string word = _dir == "follow" ? "Follow the Edges" : _dir == "edge" ? "Along an Edge" : _dir == "custom" || _dir == "hand" ? dirWords : _dir + "°";
            Groups.Children.Add(Grp("dir", "Direction", word, null, dirBody));

            /* Start — following the edges has a start group of its own */
            if (_dir == "follow")
            {
                Groups.Children.Add(FollowStartGroup());
            }
            else
            {
                var startKeys = new[] { "edge", "point", "centred", "best", "hand" };
                var startLabels = new[] { "Edge", "Point", "Centred", "Best Cuts", "By Hand" };
                var startWord = _start == "edge" ? "whole courses along the blue edge · click another edge to change it"
                              : _start == "point" ? "click a point in the area: a tile corner lands on it"
                              : _start == "centred" ? "a tile centred on the area"
                              : _start == "best" ? "slid to the fewest slivers"
                              : "drag on the preview: the whole lay follows your hand, the counts follow when you let go";
                // startKeys and startLabels match by position. An unknown _start titles the group
                // "Edge" through Max(0, …) but still selects no segment.
                Groups.Children.Add(Grp("start", "Start", startLabels[System.Math.Max(0, Array.IndexOf(startKeys, _start))], null, Stack(
                    Seg3(startLabels, Array.IndexOf(startKeys, _start), i =>
                    {
                        // Point and By Hand need a point, so without one they start from _place.O.
                        if ((startKeys[i] == "point" || startKeys[i] == "hand") && _point == null) _point = _place.O;
                        _start = startKeys[i]; _lit = "start"; Recompute();
                    }),
                    Hint(startWord, false))));
            }

            /* Joint and its gap */
            bool two = JointNow == "two";
            // && binds before ||, so this is true when the chosen joint differs from the
            // variant's, or when two lines use an own gap off the variant's by more than 1e-9. For
            // example, variant Two Lines gap 3 with an own gap of 5 gives amber.
            bool jCms = _jointOwn != null && _jointOwn != (Facts.Joint == LayJoint.TwoLines ? "two" : "one") || (two && _gapOwn is double go && Math.Abs(go - Facts.Gap) > 1e-9);
            var jb = new StackPanel();
            jb.Children.Add(Seg(new[] { "One Line", "Two Lines" }, two ? 1 : 0,
                i => { _jointOwn = i == 1 ? "two" : "one"; _lit = "joint"; Recompute(); }));
            if (two)
            {
                var jt = Hn.Table(this, 70);
                // The gap is clamped to 0.5–50, and setting a gap also switches the joint to two
                // lines.
                Hn.RowCell(this, jt, "Gap", SizeStepper(GapNow, v => { _jointOwn = "two"; _gapOwn = Math.Max(0.5, Math.Min(50, v)); Recompute(); }));
                // The preset is found by exact match, so a gap of 4 selects no common value.
                var common = Seg(new[] { "2", "3", "5", "10" }, Array.IndexOf(new double[] { 2, 3, 5, 10 }, GapNow),
                    i => { _jointOwn = "two"; _gapOwn = new double[] { 2, 3, 5, 10 }[i]; Recompute(); });
                common.Margin = new Thickness(0);
                Hn.RowCell(this, jt, "Common", common);
                jb.Children.Add(Pad(jt));
            }
            // When the choice differs from the variant, the hint states what the variant says and
            // is loud.
            jb.Children.Add(jCms ? Hint("your choice · the variant says " + (Facts.Joint == LayJoint.TwoLines ? "Two Lines, gap " + MadeUnits.Said(Facts.Gap) : "One Line"), true)
                                 : Hint(two ? "a gap between the tiles, drawn as two lines" : "the tiles touch, one line between them", false));
            Groups.Children.Add(Grp("joint", "Joint", two ? "Two Lines · gap " + MadeUnits.Said(GapNow) : "One Line",
                jCms ? "amber" : null, jb, jCms));

            // The colour group appears only when the variant has colours.
            if (Colours.Count > 0) Groups.Children.Add(ColourGroup());
            Groups.Children.Add(BorderGroup());
            var laidOn = LaidOnGroup(); if (laidOn != null) Groups.Children.Add(laidOn);

            /* the pattern file — folded unless opened */
            if (_spec != null && _dir != "follow")
            {
                // Folded by default only the first time; a later open or close kept in _fold is
                // left alone.
                if (!_fold.ContainsKey("patfile")) _fold["patfile"] = true;
                var pat = new TextBox
                {
                    Text = LayPattern.PatText(_spec), IsReadOnly = true, FontFamily = new Media.FontFamily("Consolas"), FontSize = 10.5,
                    Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk2"), BorderThickness = new Thickness(0),
                    TextWrapping = TextWrapping.NoWrap, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 140,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(6, 6, 6, 0), Padding = new Thickness(4)
                };
                // The count reads "1 family" or, for example, "3 families".
                Groups.Children.Add(Grp("patfile", "The Pattern File", _fams.Count + (_fams.Count == 1 ? " family" : " families"), null,
                    Stack(pat, Hint("written to Hatches\\ in millimetres; the scale follows the drawing's unit", false))));
                // Returning here keeps the follow-the-edges text below from also being added.
                return;
            }
            // Reached with a spec only when following the edges, where the file has no fixed text
            // to show.
            if (_spec != null)
            {
                if (!_fold.ContainsKey("patfile")) _fold["patfile"] = true;
                Groups.Children.Add(Grp("patfile", "The Pattern File", "Its Own Joints", null,
                    Stack(Hint("following the edges, the area wears its own joints, one family per joint, as a band does; the file is written to Hatches when it is laid", false))));
            }
        }

        /// <summary>BorderGroup — the selected area's border, read once per lay, and the button that opens the Border window.</summary>
        private Windows.Controls.Border BorderGroup()
        {
            // The border text is cached per Lay object by reference. It is read again only when
            // the lay changes or _borderFor is reset. A failed read leaves it null, which shows as
            // "None".
            var lay = _picks[_cur].Lay;
            if (!ReferenceEquals(_borderFor, lay))
            {
                _borderFor = lay; _borderText = null;
                try { if (BorderOf != null) _borderText = BorderOf(lay); }
                catch (Exception ex) { Fault.Note("LayWindow — the area's border was not read", ex); }
            }
            bool any = !string.IsNullOrEmpty(_borderText);
            var fieldWrap = new Windows.Controls.StackPanel { Orientation = Windows.Controls.Orientation.Horizontal, Margin = new Thickness(6, 6, 6, 0) };
            // Without a round-trip hook the button is built by ToolBtn with no action; with one,
            // it runs OpenBorder.
            var tbtn = BorderRoundTrip == null ? Hn.ToolBtn(this, any ? "Edit Border…" : "Add a Border…", null, "Opens from the Lay window inside LSLAY", null) : Hn.Btn(this, any ? "Edit Border…" : "Add a Border…", OpenBorder);
            tbtn.MinWidth = 0; tbtn.Padding = new Thickness(10, 0, 10, 0);
            fieldWrap.Children.Add(tbtn);
            var bt = Hn.Table(this, 70);
            Hn.Row(this, bt, "Border", any ? _borderText : "None yet");
            return Grp("border", "Its Border", any ? "Yes" : "None", null, Stack(Pad(bt), fieldWrap, Hint("opens the Border window and comes back", false)));
        }

        /// <summary>OpenBorder — the round trip to the Border window: the host takes the lay in, and the returned lay's areas replace this one's.</summary>
        private void OpenBorder()
        {
            if (BorderRoundTrip == null) return;
            // Any running count and Best Cuts search are stopped, and Save runs, before the lay is
            // handed to the Border window.
            CancelJob(); CancelBest();
            Save();
            Drawing.LayPlacer.Lay backIn = null;
            try { backIn = BorderRoundTrip(_picks[_cur].Lay); }
            catch (Exception ex) { Fault.Note("LayWindow — the Border window from the Lay window", ex); }
            // Clearing the cache makes BorderGroup read the border of whatever lay is now current.
            _borderFor = null;   // the border is read again after a round trip
            // Only a returned lay with areas replaces the pick. A null from a failed or cancelled
            // trip keeps the old lay.
            if (backIn != null && backIn.Areas.Count > 0)
            {
                _picks[_cur].Lay = backIn;
                Load(_cur);
                // The clip and fit are reset before Fit, so the view frames the new field.
                _clip = null; _fitted = false; Fit();
            }
            _lit = "border"; Recompute();
            FootLine.Text = backIn != null
                ? "Back from the Border window · the field now runs to the band's inner line" + (string.IsNullOrEmpty(BorderTextNow()) ? "" : " · " + BorderTextNow())
                : "Back from the Border window · nothing changed";
        }
        private string BorderTextNow() => _borderText;

        /// <summary>FixVariant — opens this tool's own Variant Card for the area's variant, then reads every area's variant again.</summary>
        private void FixVariant()
        {
            var aref = _picks[_cur].Lay.Areas.Count > 0 ? _picks[_cur].Lay.Areas[0] : _t;
            if (aref == null || string.IsNullOrEmpty(aref.BlockId)) return;
            CancelJob(); CancelBest();
            try
            {
                /* the layer job's copy first, the project's last */
                var item = Db.GetJobBlock(aref.BlockId)
                        ?? Db.BlockJobFirst(aref.BlockId);
                if (item == null) { FootLine.Text = "The variant's item is not in this project — nothing to open."; return; }
                // Opened modal and owned by this window, so the re-read below waits until the card
                // closes.
                var dlg = new CardSheetWindow(item, "Hardscape", null, null, false, false, false, aref.VariantKey, false, true, false);
                dlg.Owner = this;
                dlg.ShowDialog();
            }
            catch (Exception ex) { Fault.Note("LayWindow — Fix the Variant", ex); FootLine.Text = "The Variant Card did not open — " + ex.Message; return; }
            /* back from the card: every lay area reads its variant again */
            try
            {
                LayFacts opened = null;
                // Every area of the selected lay is read again. _t takes the last area's facts and
                // keeps its old facts if that last read returned null.
                foreach (var a in _picks[_cur].Lay.Areas)
                {
                    opened = LaySource.For(a.BlockId, a.VariantKey);
                    a.Facts = opened;
                }
                if (opened != null) _t.Facts = opened;
            }
            catch (Exception ex) { Fault.Note("LayWindow — the variant was not read again", ex); }
            SetTitle();
            _lit = "tile"; Recompute();
            // The prefix is added only when the re-read variant can lay and fits its bond.
            if (_t.Facts != null && _t.Facts.CanLay && !_t.Facts.Misfit)
                FootLine.Text = "Variant changed · the lay goes on with it · " + FootLine.Text;
        }

        // ---------- small view helpers ----------
        private Windows.Controls.Border Grp(string key, string title, string count, string tone, System.Windows.UIElement body, bool loud = false)
        {
            // A key missing from _fold gives false, so a group is open unless the user folded it.
            _fold.TryGetValue(key, out var folded); /* open by default */
            // Shown lit when loud or when its key is _lit, and the fold callback stores the user's
            // choice under the key.
            var g = Hn.Group(this, title, count, tone, body, loud || _lit == key, folded, f => _fold[key] = f);
            // A click lights this group through Relight without a Recompute, so the groups are not
            // rebuilt.
            g.PreviewMouseLeftButtonDown += (s, e) => { if (_lit != key) { _lit = key; ShowGuide(key); Relight(); } };
            g.MouseEnter += (s, e) => ShowGuide(key);
            g.MouseLeave += (s, e) => ShowGuide(_lit);
            // Relight matches headers through this Tag.
            g.Tag = key;
            return g;
        }

        private void Relight()
        {
            // Only Border children whose child is a StackPanel with a leading Border header are
            // repainted; other children are left as they are.
            foreach (var g in Groups.Children.OfType<Windows.Controls.Border>())
            {
                /* the group's header is the first child of its panel */
                if (g.Child is Windows.Controls.StackPanel sp && sp.Children.Count > 0
                    && sp.Children[0] is Windows.Controls.Border head)
                    head.Background = g.Tag as string == _lit ? Hn.Br(this, "HnHeadLit") : Hn.Br(this, "HnHeader");
            }
        }

        private static Windows.Controls.StackPanel Stack(params System.Windows.UIElement[] items)
        {
            var s = new Windows.Controls.StackPanel();
            // Null items are skipped, so callers can pass a conditional element as null.
            foreach (var i in items) if (i != null) s.Children.Add(i);
            return s;
        }
        private static Windows.Controls.Border Pad(System.Windows.UIElement e) => new Windows.Controls.Border { Margin = new Thickness(6, 6, 6, 0), Child = e };
        private Windows.Controls.Grid Seg(string[] labels, int sel, Action<int> pick) => Hn.Seg(this, labels, sel, pick);
    }
}
