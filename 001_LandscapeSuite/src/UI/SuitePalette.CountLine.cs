/*
 * Builds the palette's count and schedule readouts and runs their controls: the totals line, the
 * irrigation strip, the Live/Held toggle, each schedule's section menu, the shown-schedules
 * filter, the find box and the one-line foot message. Count Again takes one LiveCount reading into
 * _lastCount, then refreshes the totals, the slab, every open table, coverage and the delta map
 * from it. Switches live in Db settings, where only "0" means off, so a missing setting reads as
 * on. The foot's text is shared state: SchedFoot records it in _schedSaid, and SchedUndoWait can
 * swap in the undo notice and later restore it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Parts;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LandscapeSuite.Drawing;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : System.Windows.Controls.UserControl
    {
        // The count's totals line: kinds, numbers, sizes and unregistered
        // rows, with the project's codes in its tooltip.
        private void UpdateCountSummary()
        {
            // SchedRows may return null; the empty list then makes every sum zero, so the line
            // reads "0 kinds · 0 no.".
            var rows = SchedRows() ?? (new List<CountRow>());
            var qty = rows.Sum(r => r.Qty);
            var hect = BillUnits.Area(rows.Sum(r => r.AreaM2));
            var km = BillUnits.Len(rows.Sum(r => r.LengthM));
            // Unregistered items are counted by quantity, not by rows: two unregistered rows of 3
            // and 5 give "8 unregistered".
            var unreg = rows.Where(r => !r.Registered).Sum(r => r.Qty);

            // Invariant culture keeps the separators fixed whatever the machine's locale: 12345
            // with "N0" is always "12,345".
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            // How long the last count and its rendering took.
            long ms = 0; try { ms = LiveCount.LastMs; } catch { }
            double total = ms + _renderMs;

            string keptTip = "";

            // The project's codes, kept and withdrawn, for the tooltip.
            try
            {
                var cc = Db.GetProjectCodes();
                if (cc.Count > 0)
                {
                    var withdrawn = cc.FindAll(a => a.Retired);
                    int kept = cc.Count - withdrawn.Count;
                    keptTip = (kept > 0 ? " · " + kept + " codes kept" : "")
                        + (withdrawn.Count > 0 ? " · " + withdrawn.Count + " withdrawn" : "");
                    string tip = cc.Count + " code(s) belong to this project and are reused — adding a material never renumbers one already drawn.";
                    if (withdrawn.Count > 0)
                    {
                        var names = new List<string>(); int shown = 0;
                        // At most six withdrawn codes are named; with 9 withdrawn, six names are
                        // followed by "… and 3 more".
                        foreach (var a in withdrawn) { if (shown == 6) break; names.Add(a.Code + (string.IsNullOrEmpty(a.ItemName) ? "" : " (" + a.ItemName + ")")); shown++; }
                        tip += "\n\nWithdrawn — their numbers stay reserved, so the gaps are deliberate:\n" + string.Join("\n", names) + (withdrawn.Count > names.Count ? "\n… and " + (withdrawn.Count - names.Count) + " more" : "");
                    }
                    CntSummary.ToolTip = tip;
                }
                else CntSummary.ToolTip = null;
            }
            catch { }

            // Whether the last count had trouble — a notice, not an error.
            string trouble = "";
            // Reading Trouble is guarded, so a failure only leaves the doubt line empty.
            try { trouble = LiveCount.Trouble ?? ""; } catch { }

            // If any sized row is one BillUnits.Shows rejects, both the area and the length
            // figures become a dash instead of a number, while their unit words stay.
            var hasSizeless = rows.Any(r => (r.AreaM2 > 0 || r.LengthM > 0) && !BillUnits.Shows(r));

            // Area and length parts drop out when their totals are zero: one row of 12 with no
            // sizes reads "1 kind · 12 no.".
            CntSummary.Text =
                rows.Count + (rows.Count == 1 ? " kind · " : " kinds · ") +
                qty.ToString("N0", inv) + " no." +
                (hect > 0 ? " · " + (hasSizeless ? "—" : hect.ToString("N1", inv)) + " " + BillUnits.AreaWord() : "") +
                (km > 0 ? " · " + (hasSizeless ? "—" : km.ToString("N1", inv)) + " " + BillUnits.LenWord() : "") +
                (unreg > 0 ? " · " + unreg.ToString("N0", inv) + " unregistered" : "");

            // Without an open project, the whole text built above is replaced; the tooltip set
            // earlier is kept.
            if (!CountEngineProject.ProjectOpenNow())
                CntSummary.Text = "No project open: nothing here is counted as a project's item. Open a project to count it.";

            if (keptTip.Length > 0 && CntSummary.ToolTip is string t) CntSummary.ToolTip = keptTip.TrimStart(' ', '·') + Environment.NewLine + Environment.NewLine + t;

            // The doubt: a line of its own, empty when there is nothing to say.
            if (CntDoubt != null)
            {
                // An empty trouble string clears both the text and the tooltip, so the doubt line
                // takes no room.
                CntDoubt.Text = trouble.Length > 0 ? "⚠ " + trouble : "";
                CntDoubt.ToolTip = trouble.Length > 0 ? trouble : null;
            }
            if (CntMs != null)
                CntMs.Text = total >= 150 ? total.ToString("0", inv) + " ms" : "";

            // The irrigation line: the drawing's watering, under the totals.
            UpdateIrrigationLine(rows);
        }

        // The Live tick, as it was last remembered.
        private void RestoreLiveTick()
        {
            try
            {
                // A missing setting is not "0", so Live starts on until it has been turned off and
                // remembered.
                bool on = Db.GetSetting(LiveKey) != "0";
                // IsChecked is set only when it differs from the remembered value, so an unchanged
                // tick is not touched.
                if (LiveTick != null && LiveTick.IsChecked != on) LiveTick.IsChecked = on;
                // The corner is painted even when the tick did not change, so it always matches
                // the tick.
                PaintLiveButton();
            }
            catch (Exception ex) { Fault.Note("SuitePalette.RestoreLiveTick", ex); }
        }

        private void LiveTick_Changed(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool; only true counts as on, so an indeterminate tick is
            // treated as off.
            bool on = LiveTick.IsChecked == true;
            try
            {
                // Remembered only while a project is open, and only when it changed.
                var nv = on ? "1" : "0"; var cur = Db.GetSetting(LiveKey) ?? "";
                // With no current project nothing is stored, and an unchanged value is not written
                // again.
                if (Db.GetCurrentProject() != null && !string.Equals(cur, nv, StringComparison.Ordinal))
                    Db.SetSetting(LiveKey, nv);
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the Live tick was not remembered", ex); }
            // Painting comes after the try, so the corner follows the tick even when saving
            // failed.
            PaintLiveButton();
            // Ticking it back on recounts and refreshes the schedules.
            if (on) SchedRefresh_Click(null, null);
            // A null sender means the call came from code rather than the tick, so no foot message
            // is written then.
            if (sender != null && ScheduleIsOut)
                SchedFoot(on ? "Live · the schedules follow the drawing" : "Held · Count Again or Live for new numbers");
        }

        // The Live corner: a green dot and "Live" when on, a hollow dot and
        // "Held" when off.
        private void PaintLiveButton()
        {
            try
            {
                bool on = LiveTick != null && LiveTick.IsChecked == true;
                if (LiveWord != null) LiveWord.Text = on ? "Live" : "Held";
                if (LiveDot != null)
                {
                    LiveDot.Fill = on ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6F, 0xAE, 0x72)) : System.Windows.Media.Brushes.Transparent;
                    LiveDot.Stroke = on ? null : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x82, 0x82, 0x82));
                    // On, the dot is filled, has no outline and is 7 wide; off, it is transparent
                    // with a grey outline and 6 wide.
                    LiveDot.Width = LiveDot.Height = on ? 7 : 6;
                }
            }
            catch { }
        }

        // Count Again: recount, then rebuild the board and every open table.
        private void SchedRefresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The cached built schedules and job rows are cleared before the single reading,
                // so nothing below renders from the previous count.
                LiveCount.MarkSuspect();
                _builtOf.Clear(); _schedJobRows = null;
                // One reading feeds the board and every opened table.
                _lastCount = LiveCount.Rows();
                UpdateCountSummary(); RenderAllSchedules(true);
                // Looping over a copy of the keys keeps the loop valid even if _openTables changes
                // while a table refreshes.
                foreach (var t in new List<ScheduleBuilder.ScheduleType>(_openTables.Keys))
                    RefreshOpenTable(t);
                RefreshCoverage(true);
                RefreshDeltaMap(true);
                // Only a real click writes this foot line; calls from code pass a null sender.
                if (sender != null) SchedFoot("Recounted every drawing from scratch just now");
            }
            catch { }
        }

        // A head's menu: opens the section menu for that head's schedule.
        private void SchedHeadGroup_Click(object sender, RoutedEventArgs e)
        {
            // Marking the click handled stops it from reaching any enclosing element's handler.
            e.Handled = true;
            var fe = sender as System.Windows.FrameworkElement;
            var hvm = fe != null ? fe.DataContext as SchedHeaderVM : null;
            // Without a header view model, the menu opens for the schedule type whose value is 1.
            _groupMenuType = (ScheduleBuilder.ScheduleType)(hvm != null ? (int)hvm.Section : 1);
            // Passing the head on as sender anchors the menu at that head.
            SchedGroup_Click(sender, e);
        }

        private void SchedGroup_Click(object sender, RoutedEventArgs e)
        {
            var anchor = sender as UIElement;
            var cm = new ContextMenu();
            var so = new MenuItem()
            {
                Header = "⇅  Section Order…",
                ToolTip = "Choose which section comes first: starts Insert Table on this schedule, Sections ▾ on its Placing · Table tab. It prints that way in the drawing, Excel and CSV alike; no codes move and no tags change."
            };
            // The handler reads _groupMenuType when it is clicked, not when the menu was built.
            so.Click += (s, a) => OpenSectionOrder(_groupMenuType);
            // ShowOnDisabled lets the disabled item still show why it cannot be used.
            if (!SectionsCounted(_groupMenuType)) { so.IsEnabled = false; so.ToolTip = "Nothing of this schedule is counted in this drawing yet, so it has no sections to order."; System.Windows.Controls.ToolTipService.SetShowOnDisabled(so, true); }
            cm.Items.Add(so);
            if (_groupMenuType == ScheduleBuilder.ScheduleType.Hardscape)
            {
                // Hardscape is cut by its heads; its item opens the Codes window.
                cm.Items.Add(new Separator());
                var hg = new MenuItem()
                {
                    Header = "Sections: " + string.Join(" · ", Libraries.Heads("hard")) + " · Codes…",
                    ToolTip = "The Hardscape schedule is cut by its heads, an empty one hidden; the codes keep their own style. Opens the Codes window on Hardscape — nothing changes here."
                };
                hg.Click += (s, a) => OpenCodesWindow("hard", false);
                cm.Items.Add(hg);
                // Itemize Every Run: each run on its own row, behind a tick.
                var ie = new MenuItem()
                {
                    Header = "Itemize Every Run",
                    IsCheckable = true,
                    IsChecked = ScheduleBuilder.ItemizeRuns(),
                    ToolTip = "Lists each kerb, edging, channel, fence and wall run on its row with its Mark, its drawing, its length and its two ends (E, N), in the window, the table and Excel. Off, a row is its variant's total only. No code moves and no tag changes."
                };
                // Without a project the switch has nowhere to be kept, so the item is disabled
                // with a tooltip saying so.
                if (Db.GetCurrentProject() == null) { ie.IsEnabled = false; ie.ToolTip = "No project open: Itemize Every Run is the project's own switch."; System.Windows.Controls.ToolTipService.SetShowOnDisabled(ie, true); }
                ie.Click += (s, a) =>
                {
                    try
                    {
                        // A checkable MenuItem flips IsChecked before raising Click, so this reads
                        // the new state.
                        bool on = ((MenuItem)s).IsChecked;
                        ScheduleBuilder.SetItemizeRuns(on);
                        // The schedules are rebuilt at once so the new row layout shows without a
                        // recount.
                        RefreshSchedulesNow();
                        SchedFoot(on ? "Itemize Every Run is on: each run listed with its Mark and ends" : "Itemize Every Run is off: each variant is one row");
                    }
                    catch (Exception ex) { Log("itemize every run › " + ex.Message); }
                };
                cm.Items.Add(ie);
            }
            if (_groupMenuType == ScheduleBuilder.ScheduleType.SiteFurniture)
            {
                // Itemize Every Piece: each piece with its set-out mark, behind
                // a tick, the same as Hardscape's Itemize Every Run.
                cm.Items.Add(new Separator());
                var ip = new MenuItem()
                {
                    Header = "Itemize Every Piece",
                    IsCheckable = true,
                    IsChecked = ScheduleBuilder.ItemizePieces(),
                    ToolTip = "Lists each piece of site furniture on its row with its Mark — its set-out number, which never changes by itself — its drawing, where it stands (E, N) and the way it faces, in the window, the table and Excel. Pieces not set out yet say so, with Number Them (LSSOP). No code moves and no tag changes."
                };
                // Like Itemize Every Run, this switch belongs to the project and is disabled
                // without one.
                if (Db.GetCurrentProject() == null) { ip.IsEnabled = false; ip.ToolTip = "No project open: Itemize Every Piece is the project's own switch."; System.Windows.Controls.ToolTipService.SetShowOnDisabled(ip, true); }
                ip.Click += (s, a) =>
                {
                    try
                    {
                        bool on = ((MenuItem)s).IsChecked;
                        ScheduleBuilder.SetItemizePieces(on);
                        RefreshSchedulesNow();
                        SchedFoot(on ? "Itemize Every Piece is on: each piece listed with its set-out number (pieces not set out: Number Them, LSSOP)" : "Itemize Every Piece is off: each size is one row");
                    }
                    catch (Exception ex) { Log("itemize every piece › " + ex.Message); }
                };
                cm.Items.Add(ip);
                var sp = new MenuItem()
                {
                    Header = "Show Its Parts",
                    IsCheckable = true,
                    IsChecked = PartLines.ShowParts(),
                    ToolTip = "Each set lists its children under its row (a planter's benches, a table's seats); off, each set is one row."
                };
                if (Db.GetCurrentProject() == null) { sp.IsEnabled = false; sp.ToolTip = "No project open: Show Its Parts is the project's own switch."; System.Windows.Controls.ToolTipService.SetShowOnDisabled(sp, true); }
                sp.Click += (s, a) =>
                {
                    try
                    {
                        bool on = ((MenuItem)s).IsChecked;
                        PartLines.SetShowParts(on);
                        RefreshSchedulesNow();
                        SchedFoot(on ? "Show Its Parts is on: each set lists its children under its row" : "Show Its Parts is off: each set is one row");
                    }
                    catch (Exception ex) { Log("show its parts › " + ex.Message); }
                };
                cm.Items.Add(sp);
                var num = new MenuItem()
                {
                    Header = "Number Them (LSSOP)".Replace(" (LSSOP)", "…"),
                    ToolTip = "Gives the pieces not set out yet their set-out numbers (LSSOP): a number never changes by itself."
                };
                num.Click += (s, a) =>
                {
                    try
                    {
                        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                        // The command is sent only when there is an active document and
                        // QueuedCommand.Marked() returns true.
                        if (doc != null && QueuedCommand.Marked())
                            doc.SendStringToExecute("\x03\x03_.LSSOP ", true, false, true);
                    }
                    catch (Exception ex) { Log("number them › " + ex.Message); }
                };
                cm.Items.Add(num);
            }
            // Dark, like the palette's other menus.
            DarkMenu.Apply(cm, this);
            // With a null anchor the menu still opens, just without a placement target.
            cm.PlacementTarget = anchor; cm.IsOpen = true;
        }

        // Section Order…: starts Insert Table on that schedule, where the
        // order of its sections is chosen.
        private void OpenSectionOrder(ScheduleBuilder.ScheduleType type)
        {
            try
            {
                // Checked again at run time, since what is counted may have changed after the menu
                // was built.
                if (!SectionsCounted(type))
                {
                    Log("section order › nothing of " + ScheduleBuilder.TypeName(type) + " is counted in this drawing yet, so it has no sections to order.");
                    return;
                }
                TableRun.StartOn(type);
            }
            catch (Exception ex) { Log("section order › " + ex.Message); }
        }

        // Whether the schedule has any counted sections to order.
        private bool SectionsCounted(ScheduleBuilder.ScheduleType type)
        {
            BuiltSchedule bs;
            // This is false after Count Again clears _builtOf, until that type's schedule is
            // stored there again.
            return _builtOf.TryGetValue(type, out bs) && bs != null && bs.Sched != null && bs.Sched.Sections.Count > 0;
        }

        // Which schedules the slab shows, one tick each, and Show All.
        private void SchedFilter_Click(object sender, RoutedEventArgs e)
        {
            var cm = new ContextMenu();
            foreach (var type in ScheduleBuilder.InOrder())
            {
                var t = type;
                BuiltSchedule bs;
                // The short total is empty for a schedule that has not been built yet.
                var k = _builtOf.TryGetValue(t, out bs) && bs != null && bs.Sched != null ? bs.Sched.TotalShort : "";
                var mi = new MenuItem()
                {
                    Header = ScheduleBuilder.TypeName(t),
                    // The schedule's short total, right-aligned where a shortcut would sit.
                    InputGestureText = k,
                    IsCheckable = true,
                    StaysOpenOnClick = true,
                    IsChecked = Db.GetSetting(SchedShownKey(t)) != "0"
                };
                // Each tick is saved at once, then the slab and the filter label are repainted.
                mi.Click += (s, a) => { Db.SetSetting(SchedShownKey(t), ((MenuItem)s).IsChecked ? "1" : "0"); RenderAllSchedules(); PaintFilterLabel(); };
                cm.Items.Add(mi);
            }
            cm.Items.Add(new Separator());
            {
                var show = new MenuItem() { Header = "Show All" };
                show.Click += (s, a) =>
                {
                    // Show All sets every enum value, including any that ScheduleBuilder.InOrder
                    // does not list in the menu.
                    foreach (ScheduleBuilder.ScheduleType t in Enum.GetValues(typeof(ScheduleBuilder.ScheduleType)))
                        Db.SetSetting(SchedShownKey(t), "1");
                    RenderAllSchedules(); PaintFilterLabel();
                };
                cm.Items.Add(show);
            }
            DarkMenu.Apply(cm, this); cm.PlacementTarget = SchedFilterBtn; cm.IsOpen = true;
        }

        // The filter's own label: how many of the schedules it lets through.
        internal void PaintFilterLabel()
        {
            try
            {
                if (SchedFilterBtn == null) return;
                int n = 0, all = 0;
                foreach (ScheduleBuilder.ScheduleType t in Enum.GetValues(typeof(ScheduleBuilder.ScheduleType)))
                {
                    all++;
                    // Counting runs over every enum value: with 5 of 6 shown, the button reads
                    // "Showing 5 of 6  ▾".
                    if (Db.GetSetting(SchedShownKey(t)) != "0") n++;
                }
                SchedFilterBtn.Content = n == all ? "Showing All  ▾" : "Showing " + n + " of " + all + "  ▾";
            }
            catch { }
        }

        // The case a schedule's titles are written in, by its owner's setting.
        private LandscapeSuite.Core.ScheduleBuilder.Casing CaseFor(LandscapeSuite.Core.ScheduleBuilder.ScheduleType type)
        {
            // IsHardLike is tested first, so every hard-like type takes the "hard" owner; an
            // unmatched type gets an empty owner.
            var owner = LandscapeSuite.Core.ScheduleBuilder.IsHardLike(type) ? "hard"
                : type == LandscapeSuite.Core.ScheduleBuilder.ScheduleType.SiteFurniture ? "furn"
                : type == LandscapeSuite.Core.ScheduleBuilder.ScheduleType.Lighting ? "light"
                : type == LandscapeSuite.Core.ScheduleBuilder.ScheduleType.Softscape ? "soft" : "";
            // Only an exact "upper" setting gives Upper; anything else, including a missing
            // setting, gives Title case.
            return LandscapeSuite.Core.PlantCode.Setting(owner, "sched_case") == "upper"
                ? LandscapeSuite.Core.ScheduleBuilder.Casing.Upper
                : LandscapeSuite.Core.ScheduleBuilder.Casing.Title;
        }

        // Which grid the actions act on: an opened table wins over the slab.
        private DataGrid SchedGrid { get { return _activeGrid ?? SchedGridProto; } }

        // A drawing's own thumbnail, when its file exists.
        private System.Windows.Media.ImageSource ThumbFor(string path)
        {
            // LoadThumb is called only for a non-empty path to a file that exists; otherwise there
            // is no thumbnail.
            return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : LoadThumb(path);
        }

        // The irrigation line: the watering the counted rows need.
        private void UpdateIrrigationLine(List<LandscapeSuite.Core.CountRow> rows)
        {
            if (IrrigationLine == null) return;
            try
            {
                // The XAML tooltip is captured once and kept as "" when absent, so it can be
                // restored after a warning tooltip.
                if (_irrigTipDefault == null) _irrigTipDefault = IrrigationLine.ToolTip ?? "";
                var w = LandscapeSuite.Core.WaterNeed.Compute(rows);
                string s = LandscapeSuite.Core.WaterNeed.InfoLine(w);
                IrrigationLine.Text = s.Length > 0 ? "💧 " + s : "";
                // An empty info line hides the whole strip rather than showing a bare drop.
                IrrigationStrip.Visibility = s.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                // What the rates cannot cover is said at the line.
                if (w != null && w.UngroupedNames.Count > 0)
                    IrrigationLine.ToolTip = w.AreaNote + "\nUngrouped — no rate for their shelf, or no mature height: "
                        + string.Join(", ", w.UngroupedNames) + "\nClick for the rates.";
                else IrrigationLine.ToolTip = _irrigTipDefault;
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the irrigation line", ex); IrrigationStrip.Visibility = Visibility.Collapsed; }
        }

        // A click on the line opens the rates window.
        private void IrrigationLine_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var win = new WaterNeedWindow(true);
                // The line is recomputed from fresh rows only when the rates window closes with a
                // true result.
                if (win.ShowDialog() == true) UpdateIrrigationLine(SchedRows());
            }
            catch (Exception ex) { Log("water need › " + ex.Message); }
        }

        private static string DrawingsWord(int n)
        {
            // n is used as given: 1 gives "1 drawing", 0 or 3 give "0 drawings" or "3 drawings".
            return n + (n == 1 ? " drawing" : " drawings");
        }

        internal void SchedFoot(string text)
        {
            // The slab's foot line: the last lasting thing said.
            _schedSaid = text; _schedUndoWait = false;
            try
            {
                if (SchedFootText != null)
                {
                    SchedFootText.Text = text ?? "";
                    SchedFootText.ToolTip = text;
                    // FindResource throws when the brush key is missing; the catch leaves the text
                    // already set.
                    SchedFootText.Foreground = (System.Windows.Media.Brush)this.FindResource("HnInk2");
                }
            }
            catch { }
        }

        // Undo's wait: the foot says the numbers follow the next command;
        // the last said line comes back when the wait ends.
        internal void SchedUndoWait(bool on)
        {
            try
            {
                if (SchedFootText == null) return;
                if (on)
                {
                    // A second "on" changes nothing, so the notice is not written twice.
                    if (_schedUndoWait) return;
                    _schedUndoWait = true;
                    var vow = "Undone: the numbers follow at your next command (so REDO stays possible).";
                    SchedFootText.Text = vow;
                    SchedFootText.ToolTip = vow;
                    SchedFootText.Foreground = (System.Windows.Media.Brush)this.FindResource("HnInk3");
                }
                else if (_schedUndoWait)
                {
                    // "Off" restores the last recorded line only if the wait is still showing;
                    // SchedFoot during the wait has already ended it.
                    _schedUndoWait = false;
                    SchedFootText.Text = _schedSaid ?? "";
                    SchedFootText.ToolTip = _schedSaid;
                    SchedFootText.Foreground = (System.Windows.Media.Brush)this.FindResource("HnInk2");
                }
            }
            catch { }
        }

        // The redo guard changed: tell Project Items and the schedules'
        // foot, on the UI thread.
        private void OnRedoGuardChanged()
        {
            try
            {
                // The action is queued on the palette's dispatcher and not awaited, so the
                // caller's thread never touches the controls.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Armed is read when the queued action runs, so it reflects the guard at that
                    // moment.
                    bool on = RedoGuard.Armed;
                    // Each target has its own try, so a failure in Project Items still lets the
                    // schedules' foot update.
                    try { if (_items != null && _items.IsLoaded) _items.SayUndoWait(on); }
                    catch (Exception ex) { Fault.Note("SuitePalette — Project Items' undo line", ex); }
                    try { if (ScheduleIsOut) SchedUndoWait(on); }
                    catch (Exception ex) { Fault.Note("SuitePalette — the Schedules undo line", ex); }
                }));
            }
            catch { }
        }

        // Runs an act and puts what it said in the foot, or the silent
        // line when it said nothing.
        private void SayAfter(Action act, string silent)
        {
            // Clearing _lastSaid first means only what is written during act is picked up below.
            _lastSaid = null;
            try { act(); }
            catch (Exception ex) { Fault.Note("Schedules — an act", ex); SchedFoot("That did not work — " + ex.Message); return; }
            string s = _lastSaid;

            if (string.IsNullOrEmpty(s))
            {
                if (!string.IsNullOrEmpty(silent)) SchedFoot(silent);
                return;
            }
            int mid = s.IndexOf(" › ", StringComparison.Ordinal); // the log's module prefix, not the row's own words
            // The prefix is removed only when " › " starts within the first 24 characters:
            // "itemize every run › done" becomes "done", then "Done".
            if (mid >= 0 && mid < 24) s = s.Substring(mid + 3);
            if (s.Length > 0) s = char.ToUpperInvariant(s[0]) + s.Substring(1);
            SchedFoot(s);
        }

        private bool RailHit(IDictionary<string, ScheduleBuilder.Cell> r)
        {
            // An empty query lets every row through.
            if (_railQ.Length == 0) return true;
            try
            {
                ScheduleBuilder.Cell c;
                // The name, botanical name, common name and code cells are joined, with missing or
                // null cells adding nothing, and searched as one string.
                var hay = (r.TryGetValue("name", out c) && c != null ? c.Text : "") + " " + (r.TryGetValue("botanical_name", out c) && c != null ? c.Text : "")
                        + " " + (r.TryGetValue("common_name", out c) && c != null ? c.Text : "") + " " + (r.TryGetValue("code", out c) && c != null ? c.Text : "");
                // Matching is a case-insensitive substring test: "OAK" finds "Quercus robur
                // (English oak)".
                return hay.IndexOf(_railQ, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return true; }
        }

        private void SchedFind_Changed(object sender, TextChangedEventArgs e)
        {
            string q = SchedFindBox != null ? (SchedFindBox.Text ?? "").Trim() : "";
            // The hint and clear button follow the raw text, so a box holding only spaces hides
            // the hint even though the trimmed query is empty.
            bool has = SchedFindBox != null && !string.IsNullOrEmpty(SchedFindBox.Text);
            if (SchedFindHint != null) SchedFindHint.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            if (SchedFindClear != null) SchedFindClear.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            // An unchanged trimmed query, such as after typing a trailing space, skips the
            // re-render.
            if (string.Equals(q, _railQ, StringComparison.Ordinal)) return;
            _railQ = q;
            // The find applies to every schedule, and clears any chip.
            foreach (ScheduleBuilder.ScheduleType t in Enum.GetValues(typeof(ScheduleBuilder.ScheduleType)))
            {
                var p = PaneStateOf(t); 
                p.Q = q; 
                // Clearing each pane's chip leaves the find text as the only row filter.
                p.Chip = ""; // one filter at a time
            }
            RenderCompact();
            foreach (ScheduleBuilder.ScheduleType t in new List<ScheduleBuilder.ScheduleType>(_openTables.Keys)) RefreshOpenTable(t);
            // _railHits is read after the slab and every open table are re-rendered: one hit for
            // "oak" reads "1 row matches “oak”".
            SchedFoot(q.Length == 0 ? "Showing every row again" : _railHits == 0 ? "No row matches “" + q + "”" : _railHits + (_railHits == 1 ? " row matches “" : " rows match “") + q + "”" + (TablePaneIsOpen ? " · the table is cut too" : ""));
        }

        private void SchedFind_Key(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape is taken only when there is text to clear, so in an empty box it passes on;
            // clearing the text runs SchedFind_Changed.
            if (e.Key == System.Windows.Input.Key.Escape && SchedFindBox != null && SchedFindBox.Text.Length > 0) { e.Handled = true; SchedFindBox.Text = ""; }
        }

        private void SchedFindClear_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Focus goes back to the box so typing can resume at once.
            if (SchedFindBox != null) { SchedFindBox.Text = ""; SchedFindBox.Focus(); }
        }
    }
}
