/*
 * Moves the schedule list panel out of the palette into a separate WPF window, where a single
 * table pane can open beside it, and puts the panel back when that window closes.
 * ShowScheduleWindow detaches the panel, remembers its old parent and wraps it in the three-column
 * grid from BuildScheduleSplit. ShowTablePane and HideTablePane widen or narrow the window around
 * that grid, and ReturnSchedulePanel reverses the whole move. RenderCompactCore rebuilds each
 * visible schedule type, reusing cached builds and cached view models. ReconcileItems then edits
 * the bound collection in place, so the list keeps its scroll position across refreshes.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Exception = System.Exception;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// Lift the schedules out of the palette and put them in a window of its own. The panel itself keeps
        /// every name it always had — CntGrid, CntPanel, Cnt* — so the count engine just drives a different
        /// window. If the window is already open it is restored and brought forward instead.
        /// </summary>
        internal void ShowScheduleWindow()
        {
            try
            {
                // A non-null _schedWin means a window is already up. ReturnSchedulePanel sets it
                // back to null, so a closed window is never reused and the next call builds a
                // fresh one.
                if (_schedWin != null)
                {
                    if (_schedWin.WindowState == WindowState.Minimized) _schedWin.WindowState = WindowState.Normal;
                    _schedWin.Activate();
                    return;
                }

                var panel = CntPanel;
                if (panel == null) { Log("schedule › the panel is missing."); return; }
                // The old parent is kept so ReturnSchedulePanel can put the panel back. A WPF
                // element can have only one parent, so it has to leave the palette before the new
                // grid can take it.
                _schedHome = panel.Parent as Panel;
                if (_schedHome != null) _schedHome.Children.Remove(panel);

                // In the palette the panel sits collapsed with padding (ReturnSchedulePanel sets
                // both). Here it must be visible and flush so it fills the grid's first column.
                panel.Visibility = Visibility.Visible;
                panel.Margin     = new Thickness(0);

                // MinWidth and MaxWidth both equal SchedShutWidth, so the window can't be widened
                // until ShowTablePane lifts the limits. If a theme brush key is missing, fixed
                // dark and light colours are used instead.
                _schedWin = new Window
                {
                    Title  = "Schedules" + JobSuffix(),
                    Width  = SchedShutWidth,
                    Height = 620,
                    MinWidth  = SchedShutWidth,
                    MaxWidth  = SchedShutWidth,
                    MinHeight = 320,
                    Background = TryFindResource("HnWindow") as Brush ?? new SolidColorBrush(Color.FromRgb(47, 47, 47)),
                    Foreground = TryFindResource("HnInk")    as Brush ?? new SolidColorBrush(Color.FromRgb(230, 230, 230)),
                    Content = BuildScheduleSplit(panel),
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    ShowInTaskbar = false
                };
                // The separate window doesn't inherit resources from the palette's visual tree.
                // Merging the palette's dictionary lets its styles and brushes resolve inside the
                // window too.
                try { _schedWin.Resources.MergedDictionaries.Add(Resources); } catch (Exception e) { Fault.Note("schedule window — the theme", e); }

                try
                {
                    var wa = SystemParameters.WorkArea;
                    _schedWin.Left = wa.Left + 12;
                    // Centres the 620-pixel height in the work area, clamped so the top never goes
                    // above it. Example: a work area at top 0 and 1040 high gives Top 210. One
                    // only 600 high gives (600-620)/2 = -10, so Math.Max keeps Top at 0.
                    _schedWin.Top  = Math.Max(wa.Top, wa.Top + (wa.Height - 620) / 2);
                }
                catch { }

                try
                {
                    // Making AutoCAD's main window the owner keeps this window in front of it and
                    // minimizes it along with it, as owned windows do.
                    new System.Windows.Interop.WindowInteropHelper(_schedWin).Owner =
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
                }
                catch { }

                _schedWin.Closing += (s, e) =>
                {
                    // First X shuts the open table instead of the window.
                    if (!TablePaneIsOpen || _schedForceClose) return;
                    // Cancelling keeps the window open. _openTables is cleared before
                    // RenderCompact so each header's TableOn comes out false. _schedForceClose
                    // lets other code skip this step and close at once.
                    e.Cancel = true;
                    _openTables.Clear();
                    HideTablePane();
                    RenderCompact();
                    SchedFoot("Shut the table · press Close again to close the window");
                };
                // Closed fires whichever way the window finally closes, so the panel always goes
                // back to the palette.
                _schedWin.Closed += (s, e) => ReturnSchedulePanel();

                WindowPlaceHook.Mark(_schedWin);
                _schedWin.Show();
                try { LiveCount.SetVisible(true); } catch { }
                // This must run before the footer is built: it sets _schedDrawings, which the Live
                // wording below reads.
                PaintScheduleWhere();
                _sinceFresh = true;
                RefreshSchedulesNow();
                PaintPick();

                // Picks one of three footers. Example: with Live ticked and _schedDrawings = 1 it
                // reads "Live · its one drawing, as you draw". With 3 it uses "all " plus
                // DrawingsWord(3).
                string foot;
                if (Db.GetCurrentProject() == null) foot = "No project is open — there is nothing to count";
                else if (LiveTick == null || !LiveTick.IsChecked.GetValueOrDefault()) foot = "Held · Count Again for new numbers";
                else foot = "Live · " + (_schedDrawings == 1 ? "its one drawing" : "all " + DrawingsWord(_schedDrawings)) + ", as you draw";
                SchedFoot(foot);
            }
            catch (Exception e)
            {
                Log("schedule › the window did not open — " + e.Message);
                Fault.Note("SuitePalette — the schedule window did not open", e);
                // The panel may already be detached from the palette when the failure happens.
                // Returning it here also resets _schedWin, so the next attempt starts clean.
                ReturnSchedulePanel();
                try
                {
                    System.Windows.MessageBox.Show(
                        "The schedule window did not open.\n\n" + e.Message,
                        Core.Brand.Product, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                catch { }
            }
        }

        /// <summary>
        /// The schedule window takes the schedules list out of the palette as it is, and makes room
        /// beside it. The room is the table pane, and it only exists while a table is open — with nothing
        /// open this window is exactly the palette's own list.
        /// </summary>
        private FrameworkElement BuildScheduleSplit(Panel listPanel)
        {
            // Column 0 holds the list at the fixed SchedRail width. Columns 1 and 2 hold the grip
            // and the table host, and both start at zero width, so with no table open only the
            // list shows.
            _schedSplit = new Grid();
            _schedSplit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SchedRail) });
            _schedSplit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            _schedSplit.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0) });
            Grid.SetColumn(listPanel, 0);
            _schedSplit.Children.Add(listPanel);

            // A 5-pixel divider, shown and hidden together with the table host.
            _schedGrip = new Border
            {
                Width = 5,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment   = VerticalAlignment.Stretch,
                Background = new SolidColorBrush(Color.FromRgb(33, 33, 33)),
                Visibility = Visibility.Collapsed
            };
            Grid.SetColumn(_schedGrip, 1);
            _schedSplit.Children.Add(_schedGrip);

            _schedTableHost = new ContentControl { Visibility = Visibility.Collapsed };
            Grid.SetColumn(_schedTableHost, 2);
            _schedSplit.Children.Add(_schedTableHost);
            return _schedSplit;
        }

        /// <summary>
        /// Opens the single beside-pane. If no table was open before, the window grows into one rather
        /// than shrinking the schedules to make room.
        /// </summary>
        internal void ShowTablePane(ScheduleBuilder.ScheduleType type, UIElement content)
        {
            if (_schedSplit == null || _schedTableHost == null) return;
            // This is read before anything changes, so the window is resized only the first time a
            // table opens. Swapping one table for another leaves the window size alone.
            bool wasOpen = _schedTableHost.Visibility == Visibility.Visible;
            _schedTableHost.Content = content;
            _schedTableHost.Visibility = Visibility.Visible;
            _schedGrip.Visibility = Visibility.Visible;
            _schedSplit.ColumnDefinitions[1].Width = new GridLength(5);
            // The star width gives the table all the space left after the rail and the 5-pixel
            // grip.
            _schedSplit.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            if (!wasOpen && _schedWin != null)
            {
                // The width lock set at open is lifted, and a floor of 680 is set so the list and
                // the table both fit.
                _schedWin.MaxWidth = double.PositiveInfinity;
                _schedWin.MinWidth = 680;
                if (_schedWin.WindowState == WindowState.Maximized)
                {
                    // Restore and maximize again so the lifted width limits take effect.
                    try
                    {
                        _schedWin.WindowState = WindowState.Normal;
                        _schedWin.WindowState = WindowState.Maximized;
                    }
                    catch { }
                }
                else if (_schedWin.Width < 1099)
                {
                    // Only windows narrower than 1099 grow to SchedOpenWidth; a window the user
                    // has already made wider keeps its size.
                    _schedWin.Width = SchedOpenWidth;
                    try
                    {
                        var wa = SystemParameters.WorkArea;
                        // If the wider window would run past the right edge of the work area, it
                        // moves left, but never past the left edge. Example: work area 0 to 1920,
                        // Left 1000 and Width 1200 gives 2200 > 1920, so Left becomes max(0, 720)
                        // = 720.
                        if (_schedWin.Left + _schedWin.Width > wa.Right)
                            _schedWin.Left = Math.Max(wa.Left, wa.Right - _schedWin.Width);
                    }
                    catch { }
                }
            }
        }

        internal void HideTablePane()
        {
            if (_schedSplit == null || _schedTableHost == null) return;
            // Returns if the pane is already shut, so a repeated call doesn't force the window
            // back to the narrow width.
            if (_schedTableHost.Visibility != Visibility.Visible) return;
            // Clearing Content releases the table element before the host is collapsed.
            _schedTableHost.Content = null;
            _schedTableHost.Visibility = Visibility.Collapsed;
            _schedGrip.Visibility = Visibility.Collapsed;
            _schedSplit.ColumnDefinitions[1].Width = new GridLength(0);
            _schedSplit.ColumnDefinitions[2].Width = new GridLength(0);
            if (_schedWin != null)
            {
                // Restore first: the narrow width is asked for again, and that does nothing while the
                // window is maximized.
                if (_schedWin.WindowState == WindowState.Maximized)
                {
                    try { _schedWin.WindowState = WindowState.Normal; } catch { }
                }
                // Min and Max are set before Width, so the window snaps back to the locked narrow
                // width it had before any table was opened.
                _schedWin.MinWidth = SchedShutWidth;
                _schedWin.MaxWidth = SchedShutWidth;
                _schedWin.Width    = SchedShutWidth;
            }
        }

        /// <summary>
        /// True when the beside-pane holds a schedule's table. <see cref="HideTablePane"/> is the one
        /// place that closes it, and it collapses the host and zeroes the column together.
        /// </summary>
        internal bool TablePaneIsOpen
        {
            get { return _schedTableHost != null && _schedTableHost.Visibility == Visibility.Visible; }
        }

        /// <summary>
        /// Paints the strip above the list: project code, status dot, active drawing name and
        /// linear unit. It also sets _schedDrawings, which the footer and the "None on the
        /// project's" note read, and updates the window title.
        /// </summary>
        internal void PaintScheduleWhere()
        {
            try
            {
                if (SchedWhereText == null) return;
                var p = Db.GetCurrentProject();

                if (SchedWhereJob != null)
                    SchedWhereJob.Text = p != null && !string.IsNullOrEmpty(p.Code) ? p.Code : "no project";
                if (SchedWhereDot != null)
                    SchedWhereDot.Fill = new SolidColorBrush(p != null ? Color.FromRgb(111, 174, 114) : Color.FromRgb(94, 94, 94));

                var parts = new List<string>();
                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // The drawing's name gets a "not counted" note when it is locked here or
                    // belongs to another job, as DrawingLock and JobCount report.
                    if (doc != null && !string.IsNullOrEmpty(doc.Name))
                        parts.Add(System.IO.Path.GetFileName(doc.Name) + ((DrawingLock.LockedHere() || JobCount.ActiveDrawingIsForeign()) ? " — not the project's drawing, not counted" : ""));
                }
                catch { }

                // A schedule counts the project, and the project is the drawings registered to it.
                _schedDrawings = 0;
                // _schedDrawings was reset to 0 just before this, so with no project, or a failed
                // lookup, it stays 0. A failed lookup on an open project reads "0 Drawings".
                if (p != null)
                    try { _schedDrawings = Db.GetProjectDrawings(p.Id).Count; } catch { }
                if (SchedScopeText != null)
                    SchedScopeText.Text = p == null
                        ? "No Project Open"
                        : "Whole Project  ·  " + _schedDrawings + (_schedDrawings == 1 ? " Drawing" : " Drawings");

                // The unit a number is counted in is part of the count.
                try { parts.Add(CountEngine.LinUnit()); } catch { }

                // The strip shows whichever of the drawing name and the unit were gathered. If
                // neither was, the text is empty.
                SchedWhereText.Text = string.Join("  ·  ", parts.ToArray());

                PaintScheduleNoUnit();

                // The title is rebuilt here so it follows project changes while the window stays
                // open.
                if (_schedWin != null) _schedWin.Title = "Schedules" + JobSuffix();
            }
            catch (Exception e)
            {
                Fault.Note("SuitePalette - the schedule strip was not painted", e);
            }
        }

        /// <summary>
        /// The unit set to No Unit, as a line for the schedule's own strip. Collapsed when there is no
        /// such line or no project is open.
        /// </summary>
        private void PaintScheduleNoUnit()
        {
            try
            {
                if (SchedNoUnitStrip == null) return;
                // With no project open the line is null, so the strip collapses. It also collapses
                // when BillUnits.NoUnitScheduleLine returns null.
                string line = Db.GetCurrentProject() == null ? null : BillUnits.NoUnitScheduleLine();
                SchedNoUnitStrip.Visibility = line == null ? Visibility.Collapsed : Visibility.Visible;
                // The tooltip carries the same text as the strip.
                if (SchedNoUnitText != null) { SchedNoUnitText.Text = line ?? ""; SchedNoUnitText.ToolTip = line; }
            }
            catch (Exception e) { Fault.Note("SuitePalette — the schedule's no-unit line was not painted", e); }
        }

        /// <summary>
        /// Opens Project Info on its Units page, and repaints the no-unit line afterwards.
        /// </summary>
        private void SchedNoUnitSet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // AfterProjectInfoChanged runs only when Open returns true. The repaint below runs
                // in every case, even after an exception.
                if (ProjectInfoWindow.Open(null, 3)) AfterProjectInfoChanged();
            }
            catch (Exception ex) { Fault.Note("SuitePalette — Set It did not open Project Info", ex); }
            PaintScheduleNoUnit();
        }

        /// <summary>
        /// Reverses ShowScheduleWindow. It is called from Closed and from that method's failure
        /// path, where the panel may still be in the palette; the Contains checks stop it being
        /// removed or added twice.
        /// </summary>
        private void ReturnSchedulePanel()
        {
            var win = _schedWin;
            // _schedWin is cleared first, so a new window can open even if the rest of this method
            // fails.
            _schedWin = null;
            try
            {
                var panel = CntPanel;
                if (_schedSplit != null && panel != null && _schedSplit.Children.Contains(panel))
                    _schedSplit.Children.Remove(panel);
                if (_schedTableHost != null) _schedTableHost.Content = null;
                _schedSplit = null;
                _schedTableHost = null;
                _schedGrip = null;
                _openTables.Clear();
                // Clears the closed window's content so it no longer holds the split grid.
                if (win != null) win.Content = null;
                // The panel is appended to its old parent, collapsed again, with the palette
                // margins CellPad on three sides and 6 at the bottom.
                if (panel != null && _schedHome != null && !_schedHome.Children.Contains(panel))
                {
                    panel.Visibility = Visibility.Collapsed;
                    panel.Margin = new Thickness(CellPad, CellPad, CellPad, 6);
                    _schedHome.Children.Add(panel);
                }
            }
            catch (Exception e) { Fault.Note("SuitePalette — the schedule panel was not put back", e); }

            // The search text is cleared when the panel goes back.
            try { if (SchedFindBox != null && SchedFindBox.Text.Length > 0) SchedFindBox.Text = ""; }
            catch { }

            // Matches LiveCount.SetVisible(true) in ShowScheduleWindow.
            try { LiveCount.SetVisible(false); } catch { }
        }
        // ---------------- The schedule list ----------------

        /// <summary>
        /// The boundary for a failed build: the fault is noted and the empty note says what happened,
        /// so the user sees a message instead of a blank list.
        /// </summary>
        private void RenderCompact()
        {
            try { RenderCompactCore(); }
            catch (Exception e)
            {
                Fault.Note("SuitePalette — the schedule could not be built", e);
                try
                {
                    if (SchedEmptyText != null)
                    {
                        // The same text block that explains an empty list shows the error. A later
                        // PaintEmptyNote call with items present collapses it again.
                        SchedEmptyText.Text = "This schedule could not be built.\n\n" + e.Message
                            + "\n\nThe details are in the fault log. Nothing in the drawing or the library has been changed.";
                        SchedEmptyText.Visibility = Visibility.Visible;
                    }
                    Log("schedule › could not be built — " + e.Message);
                }
                catch { }
            }
        }

        private void RenderCompactCore()
        {
            if (SchedList == null) return;
            // The list's ItemsSource is bound once, to the collection that is then changed item by item.
            // Assigning it again would discard the viewport, so a refresh would put the schedule back
            // at the top.
            if (!ReferenceEquals(SchedList.ItemsSource, _schedItems)) SchedList.ItemsSource = _schedItems;
            // Times the whole render; the result goes to _renderMs at the end.
            var clock = Stopwatch.StartNew();
            // These collections are filled across every type in this pass, so they are emptied
            // once before the loop, not per type.
            _removedSinceLook.Clear();
            _changes.Clear();
            _swappedNext.Clear();
            _raw.Clear();
            _seenRows.Clear();
            _seenQty.Clear();
            // Must run before FillRow, which looks up each row's code Δ through CodeDeltaOf.
            ReadCodeDeltas();
            var desired = new List<SchedItemVM>();
            _railHits = 0;

            foreach (var type in VisibleScheduleTypes())
            {
                var order = LoadColumnOrder(type);
                var cs = CaseFor(type);
                _schedCase = cs;
                // The saved column order as one string, or "" when none is saved, so it can be
                // compared with the cached build. Example: ["name","qty"] becomes "name,qty".
                var oKey = order == null ? "" : string.Join(",", order.ToArray());

                BuiltSchedule cached;
                ScheduleBuilder.Schedule sch;
                // A schedule is rebuilt only when the count, the column order or the casing changed.
                if (_builtOf.TryGetValue(type, out cached) && cached != null
                    && ReferenceEquals(cached.CountRef, SchedRows()) && cached.Order == oKey && cached.Case == cs)
                {
                    // The count is compared by reference, so SchedRows() must keep returning the
                    // same object until the count changes. A new count object forces a rebuild
                    // even if its contents are equal.
                    sch = cached.Sched;
                }
                else
                {
                    // Built under the world UCS, whatever UCS the user holds.
                    using (new ThumbnailService.WorldUcsScope())
                    {
                        sch = ScheduleBuilder.Build(type, SchedRows(), CountBlocks(), CountCats(), order,
                            true, false);
                    }
                    _builtOf[type] = new BuiltSchedule { CountRef = SchedRows(), Order = oKey, Case = cs, Sched = sch };
                }

                // Any stored value other than "0", including none at all, leaves the schedule
                // expanded.
                var open = Db.GetSetting(SchedOpenKey(type)) != "0";

                SchedHeaderVM head;
                // Headers are cached per type, so the same object stays in _schedItems and
                // ReconcileItems can keep it in place instead of recreating it.
                if (!_headOf.TryGetValue(type, out head)) { head = new SchedHeaderVM { Section = type }; _headOf[type] = head; }
                head.IsOpen  = open;
                head.Text    = HeaderText(type, open);
                head.Count   = sch.TotalShort;
                head.GroupText = GroupLabel(type);
                // The table button is lit only when the pane is open and this type is among the
                // open tables.
                head.TableOn = TablePaneIsOpen && _openTables.ContainsKey(type);
                head.GroupTip = "What order this schedule's sections come in. Display only — no codes move and no tags change."
                    + (type == ScheduleBuilder.ScheduleType.Hardscape
                        ? "\n\nIt also says how Hardscape is cut into those sections — by material category or by application — with the door to change it, since that cut numbers the codes and belongs to the Codes window."
                        : "");
                desired.Add(head);

                List<SchedRowVM> existing;
                _rowsOf.TryGetValue(type, out existing);
                // Indexes last render's row view models for this type by key, using ordinal
                // comparison. Reusing them keeps their identity, so their list containers survive.
                var byKey = new Dictionary<string, SchedRowVM>(StringComparer.Ordinal);
                if (existing != null) foreach (var v in existing) byKey[v.Key] = v;

                var rows = new List<SchedRowVM>();
                var secItems = new List<SchedItemVM>();
                var seenHere = new HashSet<string>(StringComparer.Ordinal);
                string curSection = null;
                SchedSectionVM curSecVM = null;
                // A non-empty rail query turns on filtering for this type's rows.
                bool inFilter = _railQ.Length > 0;
                SchedSectionVM pendingSec = null;
                int hits = 0;
                int secKinds = 0;
                int secPieces = 0;
                // Writes the count label of the section just finished. It counts only rows added
                // to secItems, so while filtering only matches count. Example: 3 kinds and 12
                // pieces gives "3 kinds  ·  12 no."; 1 kind and 0 pieces gives "1 kind". At 10
                // kinds or 100 pieces it switches to the short form, so 12 and 150 gives "12  ·
                // 150".
                Action flushSection = () =>
                {
                    if (curSecVM == null) return;
                    // Summed from the rows' parsed pieces — never from formatted qty text.
                    curSecVM.Count = secKinds < 10 && secPieces < 100
                        ? secKinds + (secKinds == 1 ? " kind" : " kinds") + (secPieces > 0 ? "  ·  " + secPieces + " no." : "")
                        : secKinds + (secPieces > 0 ? "  ·  " + secPieces : "");
                    curSecVM = null;
                };

                foreach (var r in sch.Rows)
                {
                    ScheduleBuilder.Cell c;
                    // A row carrying "__section" is a section heading: it closes the previous
                    // section and resets the counters.
                    if (r.TryGetValue("__section", out c))
                    {
                        flushSection();
                        curSection = c == null ? "" : (c.Text ?? "");
                        secKinds = 0;
                        secPieces = 0;
                        curSecVM = SectionVM(type, curSection);
                        curSecVM.Text = ScheduleBuilder.Head(curSection, ScheduleBuilder.Casing.Title);
                        curSecVM.Count = "";
                        // While filtering, a section is only added once a row under it matches.
                        if (inFilter) pendingSec = curSecVM;
                        else secItems.Add(curSecVM);
                        continue;
                    }
                    // Header rows from the builder have no place in the compact list.
                    if (r.ContainsKey("__header")) continue;

                    var key = RowKey(r, type);
                    // The key and its legacy form are both recorded, so an acknowledged row stored
                    // under the older key isn't reported as removed below.
                    seenHere.Add(key);
                    var oldKey = SinceLines.LegacyKey(key);
                    if (oldKey != null) seenHere.Add(oldKey);
                    var curVal = RowValue(r);
                    ScheduleBuilder.Cell qCell;
                    var qty = r.TryGetValue("qty", out qCell) && qCell != null ? (qCell.Text ?? "") : "";

                    // Every row is recorded here, whether or not it matches the filter.
                    _seenRows[key] = curVal;
                    _seenQty[key]  = qty;

                    SchedRowVM vm;
                    // A new view model is made only for a key the previous render didn't have.
                    if (!byKey.TryGetValue(key, out vm)) vm = new SchedRowVM { Key = key, Section = type };
                    vm.SecName = curSecVM != null ? curSecVM.Text : null;

                    var mark = MarkFor(key, curVal);
                    FillRow(vm, r, sch, qty, mark);
                    // A row gets a change entry only when MarkFor gives it a mark other than None.
                    if (mark != Mark.None) NoteChange(type, key, r, sch, qty, mark, vm);
                    // rows holds every row, while secItems holds only the shown ones. So
                    // rows.Count measures the whole schedule and hits measures the filtered view.
                    rows.Add(vm);

                    if (!inFilter || RailHit(r))
                    {
                        // A held section heading is added just before its first matching row, so a
                        // section with no matches never appears.
                        if (pendingSec != null) { secItems.Add(pendingSec); pendingSec = null; }
                        hits++;
                        secItems.Add(vm);
                        secKinds++;
                        int p;
                        // Pieces are added only when PieceCount can parse the quantity text.
                        if (PieceCount(qty, out p)) secPieces += p;
                    }
                }
                flushSection();

                _rowsOf[type] = rows;
                _railHits += hits;
                // The Sections button is hidden for the Unregistered type and for an empty
                // schedule. The table button is hidden only for an empty one.
                head.GroupVis = type == ScheduleBuilder.ScheduleType.Unregistered || rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                head.TableVis = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

                if (open)
                {
                    // An open schedule shows its sections and rows only if it has rows and, while
                    // filtering, at least one match. Otherwise it shows a note. Example: 5 rows
                    // and the query "oak" with no hits gives "No match for “oak”"; 0 rows gives
                    // the "None on the project’s" line.
                    if (rows.Count > 0 && (!inFilter || hits > 0))
                    {
                        desired.AddRange(secItems);
                    }
                    else
                    {
                        SchedNoteVM note;
                        // The note is cached per type for the same reason as the header: a stable
                        // object for ReconcileItems.
                        if (!_noteOf.TryGetValue(type, out note)) { note = new SchedNoteVM { Section = type }; _noteOf[type] = note; }
                        note.Text = (rows.Count > 0 ? "   No match for “" + _railQ + "”" : "   None on the project’s " + DrawingsWord(_schedDrawings));
                        desired.Add(note);
                    }
                }

                // Rows acknowledged earlier that this type no longer has are reported as removed.
                if (_ackRows != null) foreach (var kv in _ackRows)
                {
                    // Acknowledged keys hold the type number before the first '|'. Only keys for
                    // this type are reported; the rest are skipped.
                    if (seenHere.Contains(kv.Key)) continue;
                    var parts = kv.Key.Split(new[] { '|' });
                    int ot;
                    if (!int.TryParse(parts[0], out ot) || ot != (int)type) continue;
                    var name = ScheduleBuilder.CellOfRowValue(kv.Value, "name");
                    // The display name comes from the stored row's "name" cell, or else the key's
                    // second part, or else "?".
                    if (name.Length == 0) name = parts.Length > 1 ? parts[1] : "?";
                    // The removed-names list keeps each name once, though NoteGone is still called
                    // for each key.
                    if (!_removedSinceLook.Contains(name)) _removedSinceLook.Add(name);
                    NoteGone(type, kv.Key, kv.Value, name);
                }

                // Runs after this type's rows and removals have been noted.
                PairSwaps(type, sch);
            }

            PaintSince();
            // Every visible type adds a header, so the list is empty only when no schedule type is
            // visible.
            if (desired.Count == 0)
            {
                if (_emptyVM == null)
                    _emptyVM = new SchedNoteVM { Text = "   Every schedule is unticked — use Showing ▾" };
                desired.Add(_emptyVM);
            }
            // The collection is reconciled first, so the filter label, selection and pick painting
            // all work on the items now in the list.
            ReconcileItems(desired);
            PaintFilterLabel();
            PaintEmptyNote(desired.Count);
            ApplySelection();
            PaintPick();
            FirstLookIsTheBaseline();
            _renderMs = clock.Elapsed.TotalMilliseconds;

            // The sticky header needs the list laid out, so it is updated once layout has run.
            Dispatcher.BeginInvoke(new Action(UpdateStickyHeader), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Says why the list is empty — no project, nothing registered, or nothing the library knows.
        /// </summary>
        private void PaintEmptyNote(int shown)
        {
            try
            {
                // Picks the reason from the project and how many drawings it has registered,
                // counting them here rather than reading _schedDrawings.
                if (SchedEmptyText == null) return;
                if (shown > 0)
                {
                    SchedEmptyText.Visibility = Visibility.Collapsed;
                    return;
                }

                string text;
                var p = Db.GetCurrentProject();
                if (p == null)
                {
                    text = "No project is open.\n\nA schedule is a project’s, so there is nothing to count until one is.";
                }
                else
                {
                    int drawings = 0;
                    try { drawings = Db.GetProjectDrawings(p.Id).Count; } catch { }
                    text = drawings == 0
                        ? "Nothing registered on " + p.Code + " yet.\n\nThe schedule counts the whole project — every drawing in its register. A drawing you have open but have not registered is not counted, which is why this is empty rather than wrong."
                        : "Nothing to count on " + p.Code + ".\n\nIts " + drawings + " registered drawing(s) hold no items the library knows. Place something, or register the drawing you are working in.";
                }
                SchedEmptyText.Text = text;
                SchedEmptyText.Visibility = Visibility.Visible;
            }
            catch { }
        }

        /// <summary>
        /// Brings the bound collection to the desired list by removing, moving and inserting items,
        /// so the list keeps its scroll position and containers.
        /// </summary>
        private void ReconcileItems(List<SchedItemVM> desired)
        {
            // Three passes: drop unwanted items, then move or insert each desired item into its
            // place, then trim the tail. Example: current [A,B,C] and desired [C,A,D]. B is
            // removed, giving [A,C]. C moves from 1 to 0, giving [C,A]. A already matches. D is
            // inserted, giving [C,A,D].
            var wanted = new HashSet<SchedItemVM>(desired);
            // Walks backwards so RemoveAt doesn't shift the items still to be checked.
            for (int i = _schedItems.Count - 1; i >= 0; i--)
                if (!wanted.Contains(_schedItems[i])) _schedItems.RemoveAt(i);

            for (int i = 0; i < desired.Count; i++)
            {
                var item = desired[i];
                if (i < _schedItems.Count && ReferenceEquals(_schedItems[i], item)) continue;
                int at = -1;
                // The search starts at i because every position before it already matches.
                for (int j = i; j < _schedItems.Count; j++)
                {
                    if (ReferenceEquals(_schedItems[j], item)) { at = j; break; }
                }
                if (at >= 0) _schedItems.Move(at, i);
                else _schedItems.Insert(i, item);
            }

            while (_schedItems.Count > desired.Count) _schedItems.RemoveAt(_schedItems.Count - 1);
        }

        /// <summary>
        /// Copies one built row into its view model. The cell helper returns "" for a missing key,
        /// a null cell or null text.
        /// </summary>
        private void FillRow(SchedRowVM vm, IDictionary<string, ScheduleBuilder.Cell> r, ScheduleBuilder.Schedule sch, string qty, Mark mark)
        {
            vm.Row = r;
            Func<string, string> cell = k =>
            {
                ScheduleBuilder.Cell found;
                if (!r.TryGetValue(k, out found) || found == null) return "";
                return found.Text ?? "";
            };

            vm.Thumb = RowThumb(r, sch);
            vm.Name = cell("name");
            vm.Omitted = Core.Codes.OmittedSchedule.IsOmitted(r);
            string code = cell("code");
            string rest = SubtitleFor(r, sch);
            vm.SubCode = code;
            // The separator goes in only when both code and the rest are non-empty. Example:
            // "P-01" and "Quercus" give "P-01  ·  Quercus"; an empty code gives just "Quercus".
            vm.SubRest = rest.Length > 0 ? (code.Length > 0 ? "  ·  " : "") + rest : "";
            vm.Sub = code + vm.SubRest;
            vm.Lines = string.Join("\n", ScheduleBuilder.LineWords(r).ToArray());
            vm.Qty = qty;
            vm.Delta = DeltaText(vm.Key, qty, mark, r, sch);
            // An added row's delta uses the added colour; every other mark uses the changed
            // colour.
            vm.DeltaBrush = mark == Mark.Added ? StripeAdded : StripeChanged;
            switch (mark)
            {
                case Mark.Changed: vm.Stripe = StripeChanged; break;
                case Mark.Added:   vm.Stripe = StripeAdded;   break;
                default:           vm.Stripe = StripeNone;    break;
            }

            // The code Δ is looked up by the row's "__block" cell, ignoring case.
            var delta = CodeDeltaOf(cell("__block"));
            vm.ConflictTip = delta == null ? null : DeltaChip.Tip(delta);
            vm.ConflictKey = delta == null ? null : delta.Key;
        }

        /// <summary>
        /// Collects the code Δ findings by item, preferring an item-wide finding over a variant's.
        /// </summary>
        private void ReadCodeDeltas()
        {
            var byItem = new Dictionary<string, Problem>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var finding in DeltaFindings())
                {
                    if (finding == null || finding.Family != "code" || string.IsNullOrEmpty(finding.ItemId)) continue;
                    Problem have;
                    // An entry is replaced only if there is none yet, or if the kept one is
                    // variant-specific and the new one is item-wide. Example: a variant finding
                    // then an item-wide one ends with the item-wide one. Between two variant
                    // findings, the first one stays.
                    if (!byItem.TryGetValue(finding.ItemId, out have)
                        || (!string.IsNullOrEmpty(have.VariantKey) && string.IsNullOrEmpty(finding.VariantKey)))
                        byItem[finding.ItemId] = finding;
                }
            }
            catch (Exception e)
            {
                Fault.Note("SuitePalette — the code Δ was not read for the schedule", e);
            }
            // This is assigned even after an exception, so findings read before the failure are
            // still used.
            _codeDeltaByItem = byItem;
        }

        private Problem CodeDeltaOf(string itemKey)
        {
            if (string.IsNullOrEmpty(itemKey) || _codeDeltaByItem == null) return null;
            Problem found;
            return _codeDeltaByItem.TryGetValue(itemKey, out found) ? found : null;
        }

        private void SchedGridCodeDelta_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                var fe = sender as FrameworkElement;
                var row = fe == null ? null : fe.DataContext as IDictionary<string, object>;
                object value;
                // The key comes from the row's "__ckey" entry. Marking the event handled stops the
                // click from reaching the row under it.
                var key = row != null && row.TryGetValue("__ckey", out value) ? value as string : null;
                if (string.IsNullOrEmpty(key)) return;
                e.Handled = true;
                ShowHealthFor(key);
            }
            catch (Exception ex)
            {
                Log("Δ › " + ex.Message);
            }
        }

        private ImageSource RowThumb(IDictionary<string, ScheduleBuilder.Cell> r, ScheduleBuilder.Schedule sch)
        {
            // The symbol image is preferred; the photo is used only when no symbol thumbnail
            // loads.
            return PickThumb(r, sch, ScheduleBuilder.CellKind.Symbol) ?? PickThumb(r, sch, ScheduleBuilder.CellKind.Photo);
        }

        private ImageSource PickThumb(IDictionary<string, ScheduleBuilder.Cell> r, ScheduleBuilder.Schedule sch, ScheduleBuilder.CellKind want)
        {
            foreach (var col in sch.Columns)
            {
                ScheduleBuilder.Cell c;
                if (col.Kind != want || !r.TryGetValue(col.Key, out c) || c == null || !c.IsImage) continue;
                // The screen-sized image is preferred over the full image path.
                var path = c.ScreenImagePath ?? c.ImagePath;
                if (string.IsNullOrEmpty(path)) continue;

                ImageSource img;
                // Results are cached by path, including null ones, so a path that fails to load
                // isn't tried again on each render.
                if (!_rowThumbs.TryGetValue(path, out img))
                {
                    img = LoadThumb(path);
                    // A frozen image can't change afterwards, so WPF can share it across rows and
                    // threads.
                    if (img != null && img.CanFreeze) img.Freeze();
                    _rowThumbs[path] = img;
                }
                if (img != null) return img;
            }
            return null;
        }

        private static string HeaderText(ScheduleBuilder.ScheduleType type, bool open)
        {
            return (open ? "▼  " : "▶  ") + ScheduleBuilder.TypeName(type);
        }

        private static string GroupLabel(ScheduleBuilder.ScheduleType type)
        {
            return "Sections ▾";
        }

        private SchedSectionVM SectionVM(ScheduleBuilder.ScheduleType type, string name)
        {
            // The type number is part of the key, so sections with the same name under different
            // schedule types get separate view models.
            var key = ((int)type) + "\u0001" + name;
            SchedSectionVM vm;
            if (!_secOf.TryGetValue(key, out vm))
            {
                vm = new SchedSectionVM { Section = type, SecName = name };
                _secOf[key] = vm;
            }
            return vm;
        }
    }
}
