using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Drawing;
using PlacingKinds = LandscapeSuite.Core.Placing.PlacingKinds;
namespace LandscapeSuite.UI
{
    // Place Landscape Items rides WayPane. These are the ribbon's bones: the frame (What | Where |
    // Spacing | Live | Finish) made of LsPics and LsTexts, and the paths that put the panel's
    // answers onto that frame.
    public static partial class PlacingRibbon
    {
        // A spacer that takes up the room a panel doesn't use, put ahead of the panel's first break.
        static void Fill(Autodesk.Windows.RibbonPanel pn, double room)
        {
            if (room < 0.5)
            {
                return;
            }
            var items = pn.Source.Items;
            int at = 0;
            while (at < items.Count && !(items[at] is RibbonPanelBreak))
            {
                at++;
            }
            items.Insert(at, new LsSpacer { Text = "", Width = room, ShowText = false });
        }

        // The tab's panels by title, where each starts and how wide it is on the tab as the ribbon is
        // laying it out right now, and where the tab ends. Each panel's width is read off the panel,
        // with the 12 and the 2px the ribbon keeps around it.
        internal static Dictionary<string, double[]> Placed(Autodesk.Windows.RibbonTab tab)
        {
            var o = new Dictionary<string, double[]>();
            if (tab == null)
            {
                return o;
            }
            double at = 0;
            foreach (Autodesk.Windows.RibbonPanel pn in tab.Panels)
            {
                double w = PanelWidth(pn) + 12 + 2;
                string t = pn.Source != null ? pn.Source.Title : "";
                if (!o.ContainsKey(t))
                {
                    o[t] = new[] { at, w };
                }
                at += w;
            }
            o["(end)"] = new[] { at, 0 };
            return o;
        }

        // ---------- Where ---------------------------------------------------------------------------
        static void BuildPlace(RibbonPanelSource src, WayPane p)
        {
            var r1 = new RibbonRowPanel();
            r1.Items.Add(Key("Where", 64));
            _where = Segs(r1, PlacingTab.WhereWords, i => _pane.PickWhere(PlacingTab.WhereOrder[i]));
            r1.Items.Add(new RibbonRowBreak());
            if (p.FromPointNow)
            {
                PointRows(r1, p, 64);
                src.Items.Add(r1);
                return;
            }
            _chainKey = Key("Along", 64);
            r1.Items.Add(_chainKey);
            _chain = TextBox(56, "Chainage along the line", t => _pane.TypeLength(t, true, v => _pane.PlaceV.SetChainage(v)));
            r1.Items.Add(_chain.Item);
            _chainAlong = Small("along");
            r1.Items.Add(_chainAlong);
            _off = TextBox(48, "Offset off the line", t => _pane.TypeLength(t, true, v => _pane.PlaceV.SetOffset(v)));
            r1.Items.Add(_off.Item);
            _chainOff = Small("off · " + p.Unit);
            r1.Items.Add(_chainOff);
            r1.Items.Add(new RibbonRowBreak());
            _dotsKey = Key("Dots", 64);
            r1.Items.Add(_dotsKey);
            _dots = Segs(r1, PlacingTab.DotsWords, i => _pane.PickDots(i == 1));
            TurnEachCells(r1, out _turnEachKey, out _turnEach, 0);
            src.Items.Add(r1);
        }

        // Turn Each's words and its cells, all wearing the one tip that says how it goes.
        static void TurnEachCells(RibbonRowPanel row, out RibbonLabel key, out Seg seg, double keyWidth)
        {
            key = Key("Turn Each", keyWidth);
            key.ToolTip = "On: after each click it turns with the mouse; a second click (or Enter) sets its angle. "
                + "Off: one click places it, square to the UCS (or as the last one turned). Kept for this item on this project.";
            row.Items.Add(key);
            seg = Segs(row, PlaceTurn.TurnEachWords, i => _pane.PickTurnEach(i == 1));
            foreach (var c in seg.Cells)
            {
                c.ToolTip = "On: after each click it turns with the mouse; a second click (or Enter) sets its angle. "
                    + "Off: one click places it, square to the UCS (or as the last one turned). Kept for this item on this project.";
            }
        }

        // Turn Each's cell and whether it's live; when it isn't, the cells say why.
        static void SayTurnEach(WayPane p, RibbonLabel key, Seg seg, string deadTip)
        {
            if (seg == null)
            {
                return;
            }
            seg.On(p.TurnEachNow != false ? 1 : 0);
            bool live = p.TurnEachLive;
            seg.Live(live);
            if (key != null)
            {
                key.IsEnabled = live;
            }
            string driedTip = live || deadTip == null
                ? "On: after each click it turns with the mouse; a second click (or Enter) sets its angle. "
                    + "Off: one click places it, square to the UCS (or as the last one turned). Kept for this item on this project."
                : deadTip;
            foreach (var c in seg.Cells)
            {
                c.ToolTip = driedTip;
            }
        }

        // Spacing · Count, and Cursor when asked for; the cells come back in that order.
        static Seg CountSwitch(RibbonRowPanel m, bool cursor = false)
        {
            var sp = Toggle(PlacingTab.SpacingModeWords[0], 0, "Spacing: type how far apart; the count follows.", () => _pane.PickSpacingMode(false), false);
            var ct = Toggle(PlacingTab.SpacingModeWords[1], 0, "Count: type how many, and the spacing follows the length (Fit Ends: both ends taken, L ÷ (n − 1)).", () => _pane.PickSpacingMode(true), false);
            var cs = cursor ? Toggle(PlacingTab.SpacingModeWords[2], 0, "Cursor: move along the path and the run follows, from its start to the cursor, at the spacing; the click places what the ghost shows. Laid From Start.", () => _pane.PickCursorMode(), false) : null;
            m.Items.Add(sp);
            m.Items.Add(ct);
            if (cs != null)
            {
                m.Items.Add(cs);
            }
            m.Items.Add(new RibbonRowBreak());
            return new Seg { Cells = cs != null ? new[] { sp, ct, cs } : new[] { sp, ct } };
        }

        static void BuildSpacing(RibbonPanelSource src, WayPane p)
        {
            var m = new RibbonRowPanel();
            _mode = CountSwitch(m, true);
            _minus = Plain("−", 24, "Closer", () => { if (_pane.ByCount) _pane.StepCountN(-1); else _pane.StepPath(-1); });
            m.Items.Add(_minus);
            _spacing = TextBox(58, "Spacing", t => _pane.ByCount ? _pane.TypeCount(t) : _pane.TypePathSpacing(t));
            _spacing.Item.KeyTip = "S";
            m.Items.Add(_spacing.Item);
            _plus = Plain("+", 24, "Wider", () => { if (_pane.ByCount) _pane.StepCountN(1); else _pane.StepPath(1); });
            m.Items.Add(_plus);
            // Spacings to pick from, rebuilt when the list opens.
            _pills = Combo(PillsWidth, "", "Spacings to pick from: the plant's growth (5 Years, 10 Years, Full Spread) and what you usually use.");
            OnOpen(_pills, () => { if (_pane != null) { _pillsFor = null; Pills(_pane); } });
            _pills.CurrentChanged += (s, e) =>
            {
                if (_quiet)
                {
                    return;
                }
                try
                {
                    var b = _pills.Current as RibbonButton;
                    var offer = b == null ? null : b.Tag as SpacingOffer;
                    if (_pane != null && offer != null)
                    {
                        _pane.PickOffer(offer);
                    }
                }
                catch (System.Exception ex)
                {
                    Fault.Note("PlacingRibbon — a spacing picked on the tab", ex);
                }
                Focus();
            };
            m.Items.Add(_pills);
            m.Items.Add(new RibbonRowBreak());
            _caption = Caption(p == null ? "" : p.Unit, p == null || p.CountOffered, true);
            m.Items.Add(_caption);
            src.Items.Add(m);
        }

        // ---------- the three lines the run gives back ---------------------------------------------
        static void BuildLive(RibbonPanelSource src, WayPane p)
        {
            var r = new RibbonRowPanel();
            bool mature = p != null && !PlacingRoads.IsRoad(p.Type) && KindOf(p) == "plant";
            _liveW = FrameLiveWidth;
            for (int l = 0; l < 3; l++)
            {
                if (l > 0)
                {
                    r.Items.Add(new RibbonRowBreak());
                }
                _live[l] = new LsLive { Text = "", Width = _liveW, Line = l };
                if (l < 2 || !mature)
                {
                    r.Items.Add(_live[l]);
                }
            }
            src.Items.Add(r);
            if (!mature)
            {
                return;
            }
            // How full the ghost is drawn; each press steps to the next age.
            var step = Plain("Ghost · " + GhostAges.Names[0], GhostStepWidth, null,
                () => _pane.PickGhost((_ghostNow + 1) % GhostAges.Names.Length));
            r.Items.Add(step);
            _ghostStep = step;
            _later.Add(delegate(WayPane x)
            {
                _ghostNow = Math.Max(0, Math.Min(GhostAges.Names.Length - 1, x.GhostStage));
                step.Text = "Ghost · " + GhostAges.Names[_ghostNow];
                step.IsEnabled = x.GhostGrows;
                step.ToolTip = "The ghost is drawn at " + GhostAges.Names[_ghostNow]
                    + ": each press steps Mature → Now → 5 Years (Tab too). " + x.GhostTip;
            });
        }

        // One of the three lines, cut to fit its cell: the whole line if it fits at the size it's
        // drawn in (12pt on the first, 11pt on the other two), else the longest cut that does, else
        // the word-count cut (34 characters on the first, 38 on the others).
        static string LiveCut(string s, int line)
        {
            string cut = PlacingTab.Cut(s, line == 0 ? 34 : 38);
            double width = _liveW - 4;
            double size = line == 0 ? 12 : 11;
            try
            {
                Func<string, double> w = t => new System.Windows.Media.FormattedText(t, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface("Segoe UI"), size, System.Windows.Media.Brushes.Black, 1).WidthIncludingTrailingWhitespace;
                string line0 = PlacingTab.NoOrphans(s);
                if (w(line0) <= width)
                {
                    return line0;
                }
                for (int k = line0.Length - 1; k > 1; k--)
                {
                    string cand = PlacingTab.Cut(line0, k);
                    if (w(cand) <= width)
                    {
                        return cand;
                    }
                }
            }
            catch
            {
                // Fall back on the word-count cut below.
            }
            return cut;
        }

        // What the run's three lines and their tips say now, in one place.
        internal static PlacingTab.LiveView LiveOf(WayPane p)
        {
            return PlacingTab.UnitSaid(PlacingTab.PanelsLive(PlacingTab.LiveOf(
                    p.WayId, p.Type, p.Count, p.LastReadout, p.LastWarn, p.LastExtra,
                    p.FootText, p.PlaceHintNow, p.PlaceV.Where == PlaceWhere.Click,
                    p.FootAmber, p.ClearWords, p.FromPointNow, p.Unit),
                p.WayId, PlacingKinds.Of(p.Type), p.Count, p.PathLiveLine,
                p.HedgeLengthMm > 0 ? HedgeMath.LiveLine(p.HedgeLengthMm, p.HedgeV) : null,
                p.WayId == "fill" ? p.WaterLine : null, p.WaterAmber, p.ClearWords,
                p.HasPiece && p.CountOffered ? p.PieceHintWords : null), p.UnitWords, p.UnitWhole);
        }

        static LsText Caption(string unit, bool modes, bool usual = false)
        {
            double width = PlacingWords.SpacingCaptions(unit, modes).Max(c => PlacingLook.TextWidth(c));
            if (usual)
            {
                width = Math.Max(width, PlacingLook.TextWidth(PlacingTab.WithUsual(PlacingWords.SpacingCaption(unit, false), PlacingWords.SpacingBox(99999, unit))));
            }
            return new LsText { Text = PlacingWords.SpacingCaption(unit, false), Soft = true, Sized = true, Width = width };
        }
        // A line's words nothing wraps across, a tip that can say more than a window holds so a cut
        // line can still be read whole, and the line hidden when it's empty.
        static void SayLine(RibbonLabel l, string words, string tip)
        {
            if (l == null)
            {
                return;
            }
            words = PlacingTab.NoOrphans(words);
            Text(l, words);
            l.ToolTip = string.IsNullOrEmpty(words) ? null : (tip ?? words);
            if (l.IsVisible != words.Length > 0)
            {
                l.IsVisible = words.Length > 0;
            }
        }

        // The Ghost button's words as the tab draws them right now ("Ghost · Now"), or null when
        // there is no such button.
        internal static string GhostStepText
        {
            get { return _ghostStep == null ? null : _ghostStep.Text; }
        }

        // The Ghost button's ladder, Mature first (GhostAges.Names).
        internal static string[] GhostWords
        {
            get { return GhostAges.Names; }
        }

        static void BuildFinish(RibbonPanelSource src)
        {
            // Finish presses the run's act.
            var finish = new LsAct
            {
                Text = "Finish", ShowText = true, ShowImage = true, Size = RibbonItemSize.Large,
                Width = ActCellWidth,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                LargeImage = Glyph(Check, 32), Image = Glyph(Check, 16),
                KeyTip = "F"
            };
            finish.CommandHandler = new Press(o => { if (_pane != null) _pane.PressAct(); });
            _act = finish;
            src.Items.Add(_act);
            // Cancel ends the run and takes the run's work back — PlacingRun's Cancel.
            var cancel = new LsCancel
            {
                Text = "Cancel", ShowText = true, ShowImage = true, Size = RibbonItemSize.Large,
                Width = ActCellWidth,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                LargeImage = Glyph(Cross, 32), Image = Glyph(Cross, 16),
                KeyTip = "C", ToolTip = "Cancel: ends the run and takes back everything it placed, in one undo. "
                    + "The ghost goes, the tab goes, Project Items unrolls."
            };
            cancel.CommandHandler = new Press(o => PlacingRun.CancelRun());
            _cancel = cancel;
            src.Items.Add(_cancel);
        }

        // ---------- every refresh ------------------------------------------------------------------
        // Answers that fit the frame: the picture, the ways, Where and its fields, the Spacing window,
        // the three run lines and Finish. The collapsed panels read the panel answers through
        // PanelAnswer.
        static void Refresh(WayPane p)
        {
            _quiet = true;
            try
            {
                var type = p.Type;
                int mn = MixCount(p);
                if (_pic != null)
                {
                    bool pic;
                    var img = WhatImage(type, out pic);
                    if (img != null && _pic.LargeImage != (object)img)
                    {
                        _pic.Photo = pic;
                        _pic.LargeImage = img;
                        _pic.Image = img;
                    }
                }
                string code = mn > 1
                    ? MixWords.Codes(p.MixLines.Select(m => m.Code))
                    : PlacingTab.WhatLine(type);
                // PlacingFrame's What fit rule.
                string[] what = PlacingFrame.WhatLines(PlacingTab.WhatName(type, mn), code,
                    PlacingFrame.Placed(p.Count),
                    s => PlacingLook.TextWidth(s, true), WhatTextWidth);
                Text(_item, what[0]);
                Text(_pick, what[1]);
                Text(_state, what[2]);
                // The hover says what's going in, and for a mix, what the mix is and how to add to it.
                string hover = mn > 1
                    ? PlacingTab.WhatMix(mn) + " · " + MixWords.Codes(p.MixLines.Select(m => m.Code))
                        + "\nAnother item: Open on Project Items' bar, pick it, and the run carries on with it."
                    : PlacingTab.WhatHover(type);
                if (_item != null)
                {
                    _item.ToolTip = hover;
                }
                if (_pick != null)
                {
                    _pick.ToolTip = hover;
                }
                if (_state != null)
                {
                    _state.ToolTip = hover;
                }
                if (_pic != null)
                {
                    _pic.ToolTip = hover;
                }
                // The way in use is the one checked.
                foreach (var kv in _ways)
                {
                    bool c = string.Equals(kv.Key, p.WayId, StringComparison.OrdinalIgnoreCase);
                    if (kv.Value.IsChecked != c)
                    {
                        kv.Value.IsChecked = c;
                    }
                }
                // Where, and the fields that go with it: From Line's chainage and offset, At Points'
                // dots, and Turn Each.
                if (_where != null)
                {
                    var pv = p.PlaceV;
                    _where.On(PlacingTab.WhereCell(pv.Where));
                    bool line = pv.Where == PlaceWhere.FromLine;
                    bool pts = pv.Where == PlaceWhere.AtPoints;
                    if (_chain != null)
                    {
                        _chain.Say(FurnitureShapes.Show(pv.ChainageMm, p.Unit));
                        _off.Say(FurnitureShapes.Show(pv.OffsetMm, p.Unit));
                        foreach (var it in new RibbonItem[] { _chainKey, _chain.Item, _chainAlong, _off.Item, _chainOff })
                        {
                            it.IsEnabled = line;
                        }
                        _dots.On(pv.RemoveDots != false ? 1 : 0);
                        _dots.Live(pts);
                        _dotsKey.IsEnabled = pts;
                    }
                    SayTurnEach(p, _turnEachKey, _turnEach, "Turn Each works when you place at the click (Where · Click).");
                }
                if (_spacing != null)
                {
                    var vw = p.PathV;
                    bool byCount = p.ByCount;
                    bool cur = vw.ByCursor && p.WayId == "path";
                    _mode.On(cur ? 2 : (byCount ? 1 : 0));
                    _spacing.Say(p.SpacingBoxWords);
                    _spacing.Item.ToolTip = byCount ? "How many pieces a row" : "Spacing";
                    string used = p.UsualWords;
                    SayLine(_caption, PlacingTab.WithUsual(p.SpacingCaptionWords, p.UsualShort),
                        p.SpacingCaptionTip + (used.Length > 0 ? "\n" + used : ""));
                    bool kept = vw.Even && p.WayId == "path" && !cur;
                    // The buttons' tips follow what the box holds: a count, or a spacing.
                    _minus.ToolTip = byCount ? "One Fewer" : (kept ? "Closer · one piece more" : "Closer");
                    _plus.ToolTip = byCount ? "One More" : (kept ? "Wider · one piece fewer" : "Wider");
                    Pills(p);
                    // The offered spacings are off while the box holds a count.
                    if (_pills.IsEnabled == byCount)
                    {
                        _pills.IsEnabled = !byCount;
                    }
                }
                if (_live[0] != null)
                {
                    // The same picture the tab runs on: the three lines and the hints.
                    var lv = LiveOf(p);
                    for (int l = 0; l < 3; l++)
                    {
                        Text(_live[l], LiveCut(lv.Lines[l], l));
                        _live[l].ToolTip = lv.Tips[l];
                    }
                }
                if (_act != null)
                {
                    // "Finish" over the count placed.
                    string fact = "Finish" + Environment.NewLine
                        + PlacingFrame.Placed(PlacingFrame.CountIn(p.ActWords, p.Count));
                    if (_act.Text != fact)
                    {
                        _act.Text = fact;
                    }
                    _act.IsEnabled = p.ActLive;
                    _act.ToolTip = p.ActTip;
                }
                RefreshWays(p);
                // A collapsed panel, or one that says its answer, wears the answer as its title.
                foreach (var kv in _panelOf)
                {
                    if (kv.Key.IsCollapsed || PlacingTab.SaysItsAnswer(kv.Value))
                    {
                        SayAnswer(kv.Key);
                    }
                }
            }
            finally
            {
                _quiet = false;
            }
        }

        // A panel's title: its answer when it's collapsed or says its answer, else its own title.
        static void SayAnswer(Autodesk.Windows.RibbonPanel panel)
        {
            try
            {
                string title;
                if (panel == null || !_panelOf.TryGetValue(panel, out title) || _pane == null)
                {
                    return;
                }
                string said = PlacingTab.Shown(panel.IsCollapsed
                    || PlacingTab.SaysItsAnswer(title) ? _pane.PanelAnswer(title) : title);
                if (panel.Source != null && panel.Source.Title != said)
                {
                    panel.Source.Title = said;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("PlacingRibbon — a collapsed panel's answer", ex);
            }
        }

        // The path way's offered spacings, rebuilt only when the unit, the spacing, or the list itself
        // changes, so a refresh doesn't churn the combo.
        static void Pills(WayPane p)
        {
            var offers = p.Offers ?? new List<SpacingOffer>();
            string key = string.Join("|", offers.Select(o => o.Name + "=" + o.Mm)) + "|" + p.Unit + "|" + p.PathV.SpacingMm;
            if (key == _pillsFor)
            {
                return;
            }
            _pillsFor = key;
            bool was = _quiet;
            _quiet = true;
            try
            {
                _pills.Items.Clear();
                RibbonButton mine = null;
                foreach (var o in offers)
                {
                    var offer = o;
                    var b = new RibbonButton
                    {
                        Text = o.Text(p.Unit), ShowText = true, ShowImage = false,
                        Tag = o, ToolTip = o.Tip(p.Unit)
                    };
                    b.CommandHandler = new Press(x => { if (_pane != null) _pane.PickOffer(offer); });
                    _pills.Items.Add(b);
                    if (Math.Abs(o.Mm - p.PathV.SpacingMm) < 0.5)
                    {
                        mine = b;
                    }
                }
                _pills.Current = mine;
            }
            finally
            {
                _quiet = was;
            }
        }
    }
}
