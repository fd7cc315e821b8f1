/*
 * Builds the project's bill by merging stored per-drawing snapshot counts with live scans of the
 * active drawing and of other open registered drawings, and starts a throttled rescan for
 * registered drawings never counted. The same part shows startup warnings read from database
 * flags, opens a card picker limited to the project's items of one domain, and runs the settle
 * passes that follow a drawing change. When a suite run or open transaction holds the settle, a
 * half-second timer waits for a quiet spell, then runs the held passes one per idle dispatch.
 * Shared fields (_lastCount, _schedJobRows and the stamps) link counting, schedules and cache
 * clearing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using LandscapeSuite.Data;
using LandscapeSuite.Core;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // The project's bill: the snapshot rows of its registered drawings, the live count of the
        // active drawing, and a live scan of every open registered drawing whose snapshot cannot stand.
        private List<Core.CountRow> RegisterBillRows(Project p)
        {
            // Any failure in building the bill returns _lastCount, the previous count, so callers
            // always get rows back instead of an exception.
            try
            {
                // JobCount.ForeignBlanksBill decides from the number of registered drawings and
                // whether the active drawing is foreign; when it says so, the bill is empty.
                if (Core.JobCount.ForeignBlanksBill(Db.GetProjectDrawings(p.Id).Count,
                    Core.JobCount.ActiveDrawingIsForeign()))
                    return new List<Core.CountRow>();
                // No register rows yet: the open drawing's own stamp says which project it belongs to.
                try
                {
                    var ad = AcadApp.DocumentManager.MdiActiveDocument;
                    // This check runs only when no drawing is registered. A missing or unreadable
                    // stamp is compared as an empty string, and a stamp that differs from the
                    // project id blanks the bill.
                    if (ad != null && Db.GetProjectDrawings(p.Id).Count == 0)
                    {
                        string adStamp = null;
                        // A failed read leaves adStamp null, and it is then handled the same as a
                        // drawing with no stamp.
                        try { adStamp = ProjectStamp.Read(ad.Database); } catch { }
                        if (!string.Equals(adStamp ?? "", p.Id, StringComparison.Ordinal))
                            return new List<Core.CountRow>();
                    }
                }
                catch { }
                // Re-read after the checks above; with nothing registered, the bill is the active
                // drawing's live count alone.
                List<ProjectDrawing> pds = Db.GetProjectDrawings(p.Id);
                if (pds.Count == 0)
                    return Core.LiveCount.Rows(); // …nothing is registered to count against.
                // liveLive stays null when no active document could be read, which turns off every
                // comparison against the active drawing below. It becomes an empty string when the
                // active drawing has no saved path.
                string liveLive = null;
                try
                {
                    var live = AcadApp.DocumentManager.MdiActiveDocument;
                    if (live != null)
                    {
                        string lp = DrawingPath.Saved(live.Name);
                        liveLive = lp != null ? BillKey(lp) : "";
                    }
                }
                catch { }
                // Keys are compared case-insensitively throughout, so the same file under
                // different casing counts as one drawing.
                var registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool liveRegistered = false;
                foreach (var pd in pds)
                    if (!string.IsNullOrEmpty(pd.Path))
                    {
                        // Registered rows with an empty path are skipped, both here and in the
                        // unread list below.
                        registered.Add(BillKey(pd.Path));
                        if (liveLive != null && string.Equals(BillKey(pd.Path), liveLive, StringComparison.OrdinalIgnoreCase)) liveRegistered = true;
                    }
                var snaps = new List<DrawingCountRow>();
                var fromSnap = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Open drawings with unsaved work; their snapshots are out of date, so they are
                // left out of the snapshot rows.
                var drew = DirtyOpenPaths();
                // Snapshots of all drawings are read and filtered to the registered keys. Every
                // registered key that has a snapshot goes into fromSnap, even when the row is
                // skipped, so that drawing is never treated as unread.
                foreach (var s in Db.GetDrawingCounts(null))
                {
                    string k = BillKey(s.Path);
                    if (registered.Contains(k))
                    {
                        fromSnap.Add(k);
                        // the active drawing is counted live, never from its snapshot
                        if (liveLive != null && liveRegistered && string.Equals(k, liveLive, StringComparison.OrdinalIgnoreCase)) continue;
                        // a drawing with unsaved work cannot stand on its snapshot
                        if (!drew.Contains(k)) snaps.Add(s);
                    }
                }

                // Open drawings by their saved path.
                var openRaw = new Dictionary<string, Autodesk.AutoCAD.ApplicationServices.Document>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    // Drawings that have no saved path get no key and cannot join the bill as open
                    // drawings. A later document with the same key replaces an earlier one.
                    foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in AcadApp.DocumentManager)
                    {
                        string saved = DrawingPath.Saved(doc.Name);
                        if (!string.IsNullOrEmpty(saved)) openRaw[BillKey(saved)] = doc;
                    }
                }
                catch { }

                // Registered drawings that are neither snapshotted, active nor open: never counted.
                var unread = new List<string>();
                // A registered drawing is unread only when it has no snapshot, is not the active
                // drawing and is not open.
                foreach (var pd in pds)
                {
                    if (string.IsNullOrEmpty(pd.Path)) continue;
                    string pk = BillKey(pd.Path);
                    if (fromSnap.Contains(pk)) continue;
                    if (liveLive != null && string.Equals(pk, liveLive, StringComparison.OrdinalIgnoreCase)) continue;
                    if (openRaw.ContainsKey(pk)) continue;
                    unread.Add(pd.Path);
                }
                // Each is tried once per file state, so an unchanged file is not read again and again.
                int missing = 0;
                // A path is fresh when it has never been tried, or when its last-write time
                // differs from the time it was last tried at. Example: tried at a 10:00 write
                // time, it is skipped; saved again at 10:05, it is fresh again.
                var fresh = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
                foreach (string path in unread)
                {
                    DateTime stamp;
                    // A file that is missing or cannot be stamped gets DateTime.MinValue. It is
                    // counted as missing, and it is still fresh the first time it is seen.
                    try { stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
                    catch { stamp = DateTime.MinValue; }
                    if (stamp == DateTime.MinValue) missing++;
                    DateTime tried;
                    if (!_unreadTried.TryGetValue(BillKey(path), out tried) || tried != stamp)
                    {
                        fresh[BillKey(path)] = stamp;
                    }
                }
                // _unreadTried is updated only when the throttle lets the rescan run. A file that
                // turns fresh inside the 20-second window stays fresh and is read on a later pass.
                if (fresh.Count > 0 && (DateTime.Now - _unreadScanAt).TotalSeconds > 20)
                {
                    // The tried stamps are recorded before the rescan, so a file whose rescan
                    // throws is not retried until its write time changes.
                    _unreadScanAt = DateTime.Now;
                    foreach (var f in fresh) _unreadTried[f.Key] = f.Value;
                    try
                    {
                        // The rescan covers the whole project. Afterwards the snapshots are read
                        // again, and rows for registered drawings that had no snapshot before are
                        // added, except the active drawing.
                        DrawingScanner.RescanProject(p.Id, CountBlocks(), CountCats(), false);
                        Log("project › read " + fresh.Count + " registered drawing(s) that had never been counted" + (missing > 0 ? " (" + missing + " missing from disk: not counted until it is back)" : "") + ".");
                        foreach (var s in Db.GetDrawingCounts(null))
                        {
                            string k = BillKey(s.Path);
                            // fromSnap is not updated here, so this second pass only adds rows
                            // that were not already taken in the first pass.
                            if (!registered.Contains(k) || fromSnap.Contains(k)) continue;
                            if (liveLive != null && liveRegistered && string.Equals(k, liveLive, StringComparison.OrdinalIgnoreCase)) continue;
                            snaps.Add(s);
                        }
                    }
                    catch (Exception ax) { Log("project › " + ax.Message); }
                }

                // Each source gives one list of rows, and the lists are combined only at the end
                // by MergeCounts.
                var merge = new List<List<Core.CountRow>>();
                if (snaps.Count > 0)
                    merge.Add(DrawingScanner.FromSnapshotRows(snaps, CountBlocks(), CountCats()));
                if (liveRegistered)                                        // the drawing being worked on now: its count is ALWAYS a recount, never its snapshot
                {
                    var liveRows = Core.LiveCount.Rows();
                    // An empty live count adds nothing, and a null one is skipped.
                    if (liveRows != null && liveRows.Count > 0) merge.Add(liveRows);
                }
                foreach (var open in openRaw)
                {
                    string key = open.Key;
                    // The active drawing was counted live above, so it is skipped here to avoid
                    // counting it twice.
                    if (liveLive != null && string.Equals(key, liveLive, StringComparison.OrdinalIgnoreCase)) continue;
                    // AuditRules.WalkOpenDrawingLive decides, from whether the drawing has a
                    // snapshot and whether it has unsaved work, if this open drawing must be
                    // scanned live.
                    if (!Core.AuditRules.WalkOpenDrawingLive(fromSnap.Contains(key), drew.Contains(key))) continue;
                    if (!registered.Contains(key)) continue;   // has to be one of the project's drawings
                    try
                    {
                        // The read lock is held for the whole scan. If one drawing fails, the
                        // failure is noted and only that drawing is left out.
                        using (Core.UndoGroup.ReadLock(open.Value))
                            merge.Add(Core.CountEngine.ScanDatabase(open.Value.Database, CountBlocks(), CountCats()));
                    }
                    catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.RegisterBillRows - an open drawing left out of the bill", ex); }
                }
                return CountEngine.MergeCounts(merge);
            }
            catch { return _lastCount; }
        }

        /// <summary>Says that the library was not where it was pointed and fell back to Documents.</summary>
        private void SayIfLibraryMoved()
        {
            // Every startup notice below swallows its own failures, so a notice can never stop the
            // palette from starting.
            try
            {
                string note = Db.LibraryMoved;
                // Db.LibraryMoved holds the text of the note, and an empty value means there is
                // nothing to say.
                if (string.IsNullOrEmpty(note)) return;
                RestStatus("LIBRARY NOT FOUND · using Documents · net48 · AutoCAD 2020-2024");
                Log("startup › " + note);
                System.Windows.MessageBox.Show(note, Core.Brand.Product + " — library folder",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Logs the pictures note once for each palette instance: _picturesSaid is set before
        /// logging, so the note is not repeated even when later calls find the flag again.
        /// </summary>
        private void SayIfPicturesRerooted()
        {
            try
            {
                if (_picturesSaid) return;
                if (string.IsNullOrEmpty(Db.PicturesRerooted)) return;
                _picturesSaid = true;
                Log("pictures › this library was made on another PC — the pictures are being read from" +
                    " this machine's copy. Nothing was rewritten.");
            }
            catch { }
        }

        private void SayIfHalfMigrated()
        {
            try
            {
                int stoppedAt = Db.MigrationStoppedAt;
                // A positive value is the version at which the upgrade stopped; zero or less means
                // no upgrade was left unfinished.
                if (stoppedAt <= 0) return;
                RestStatus("UPGRADE UNFINISHED · stopped at v" + stoppedAt + " · net48 · AutoCAD 2020-2024");
                Log("startup › the database upgrade STOPPED at v" + stoppedAt + " — "
                    + (Db.MigrationStoppedWhy ?? "no reason recorded") + ". Restart AutoCAD to retry it.");
            }
            catch { }
        }

        private void SayIfOlderBuild()
        {
            try
            {
                // A positive SchemaAhead means the database was last used by a newer build. This
                // method only tells the user, through the status line, the log and a modal
                // warning.
                if (Db.SchemaAhead <= 0) return;
                string text = "This database was last used by a NEWER build of the suite (schema "
                    + Db.SchemaAhead + "; this build knows " + 144 + ").\n\n"
                    + "THIS BUILD WILL NOT WRITE TO IT. You can open, browse, count and export as usual — "
                    + "everything that only READS still works — but saving is refused, and nothing has been "
                    + "downgraded: the recorded version is left where it is.\n\n"
                    + "Why: this build does not contain the newer rules, so anything it rewrote (tags, codes, "
                    + "schedules) it would rewrite the OLD way and silently undo the work done on the other machine.\n\n"
                    + "Update the build on THIS machine to the same one as the other seat, and it goes back to "
                    + "normal.";
                RestStatus("OLDER BUILD · READ-ONLY · schema " + Db.SchemaAhead
                    + " > " + 144 + " · net48 · AutoCAD 2020-2024");
                Log("startup › THIS IS THE OLDER BUILD — database schema " + Db.SchemaAhead
                    + ", this build knows " + 144 + ". Writing is refused until this machine is updated.");
                System.Windows.MessageBox.Show(text, Core.Brand.Product + " — older build (read-only)",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            catch { }
        }

        // ─── Pick an item FROM THE PROJECT ────────────────────────────────
        /// <summary>Opens the project's own job items of one domain in the card picker, each with the
        /// looks it can be chosen by. Returns the chosen job and its key for the caller to stamp;
        /// null = cancelled or nothing chosen.</summary>
        internal Tuple<Data.BlockDef, string> PickFromProject(string domain, string title, string head,
            string from, string verb, System.Windows.Window owner,
            Func<Data.BlockDef, string, bool> keep = null)
        {
            // Any failure while building or showing the picker is noted and returns null, the same
            // as a cancel.
            try
            {
                var jobs = new List<Data.BlockDef>();
                try
                {
                    // Reading items that fails partway is noted, and the picker still opens with
                    // whatever was collected.
                    foreach (var b in Db.GetJobBlocks())
                    {
                        if (b == null) continue;
                        // An item with no stored domain gets one derived from its block and the
                        // palette's categories.
                        string bDomain = !string.IsNullOrEmpty(b.Domain) ? b.Domain : Core.Domain.Of(b, _cats);
                        if (string.Equals(bDomain, domain, StringComparison.OrdinalIgnoreCase)) jobs.Add(b);
                    }
                }
                catch (System.Exception ex) { Core.Fault.Note("SuitePalette.PickFromProject — the project's items were not read", ex); }
                // The code context and the placed-by-key map are loaded once and reused for every
                // item's looks while the picker is open.
                object ctx = LoadCodeCtxQuiet();
                Dictionary<string, KeyValuePair<double, string>> placed = PlacedByKey();
                Func<Data.BlockDef, List<PlantCardPickerWindow.Look>> looksFor = d =>
                {
                    var ls = LooksFor(domain, d, ctx, placed);
                    // When a keep filter is given, only the looks it accepts for that item and key
                    // are offered.
                    return keep != null ? ls.Where(l => keep(d, l.Key)).ToList() : ls;
                };
                var dlg = new PlantCardPickerWindow(title, head, from ?? "", jobs, looksFor, verb);
                // Setting the owner is best effort; the dialog still shows if that fails.
                if (owner != null) try { dlg.Owner = owner; } catch { }
                // A dialog that is closed, cancelled or confirmed with nothing chosen returns
                // null. A missing chosen key is returned as an empty string.
                if (!(dlg.ShowDialog() ?? false) || dlg.Chosen == null) return null;
                return Tuple.Create(dlg.Chosen, dlg.ChosenKey ?? "");
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.PickFromProject", ex); return null; }
        }

        /// <summary>
        /// These helpers pass straight through to ItemLooks, which supplies the looks each item can
        /// be chosen by.
        /// </summary>
        private static object LoadCodeCtxQuiet() { return ItemLooks.CodeCtx(); }

        private static Dictionary<string, KeyValuePair<double, string>> PlacedByKey()
        {
            return ItemLooks.PlacedByKey();
        }

        private List<PlantCardPickerWindow.Look> LooksFor(string domain, Data.BlockDef d, object ctx,
            Dictionary<string, KeyValuePair<double, string>> placed)
        {
            return ItemLooks.Of(domain, d, ctx, placed);
        }
        // ─── Scheduling: drawing changes ──────────────────────────────────
        // ONE cache-invalidation list for the schedule builder's job cache, so every change path
        // clears the same things.
        private void InvalidateJobCaches()
        {
            // A null row list and MinValue stamps make SchedRows and the other stamped caches
            // rebuild on their next use.
            _schedJobRows = null;
            _schedJobStamp = DateTime.MinValue;
            _jobPlacedStamp = DateTime.MinValue;
            _deltaStamp = DateTime.MinValue;         // the next switch asks the database afresh
            if (_conflicts != null) _conflicts.Clear();
            _deltaUnread = 0;
            _tagHealth = null;
            _tagHealthSkippedDoc = null;
            // Each collection clear is wrapped separately, so one failure does not stop the
            // remaining resets.
            try { _tagDeltaHealth.Clear(); } catch { }
            try { _tagDeltaDetail.Clear(); } catch { }
            try { TablesForgetFindings(); } catch { }       // the pages' reports ride the same invalidation
            _problems = null;       // the problems count is recomputed on next settle
        }

        // The count every schedule is made FROM, cached for two seconds.
        private List<Core.CountRow> SchedRows()
        {
            // Example: calls at 0 s and 1.5 s share one count, and a call at 2 s rebuilds it. A
            // null bill falls back to _lastCount.
            if (_schedJobRows == null || (DateTime.Now - _schedJobStamp).TotalSeconds >= 2)
            { _schedJobRows = Core.JobCount.BillRows() ?? _lastCount; _schedJobStamp = DateTime.Now; }
            return _schedJobRows;
        }
        private void ReloadCasePref()
        {
            // Casing follows the last schedule's type when there is one. Otherwise the stored
            // setting decides: only "upper" gives upper case, and any other or missing value gives
            // title case.
            _schedCase = _lastSchedule != null ? CaseFor(_lastSchedule.Type) : (Db.GetSetting("sched_case") == "upper" ? Core.ScheduleBuilder.Casing.Upper : Core.ScheduleBuilder.Casing.Title);
            if (_lastSchedule != null)
                RenderSchedule(_lastSchedule);
        }

        private void RunCount(bool selection)
        {
            // The whole-drawing count uses the live feed instead of a fresh scan.
            if (!selection)
            {
                _lastCount = Core.LiveCount.Rows();
                UpdateCountSummary();
                RefreshCoverage(manual: true);   // a Re-check
                return;
            }
            Log("count › scanning selection…");
            _lastCount = CountEngine.Scan(true, CountBlocks(), CountCats());
            // Example: rows of quantity 3 and 4 give "2 kinds · 7 no.". Area and length are
            // formatted with one decimal in the invariant culture (12.34 shows as 12.3) and are
            // left out when they are zero.
            int nos = _lastCount.Sum(r => r.Qty);
            double totalM2 = Core.BillUnits.Area(_lastCount.Sum(r => r.AreaM2));
            double totalLen = Core.BillUnits.Len(_lastCount.Sum(r => r.LengthM));
            // Items not registered are summed by quantity, not by kind.
            int unregistered = _lastCount.Where(r => !r.Registered).Sum(r => r.Qty);
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            CntSummary.Text = _lastCount.Count + (_lastCount.Count == 1 ? " kind · " : " kinds · ") + nos + " no."
                + (totalM2 > 0 ? " · " + totalM2.ToString("0.#", ci) + " " + Core.BillUnits.AreaWord() : "")
                + (totalLen > 0 ? " · " + totalLen.ToString("0.#", ci) + " " + Core.BillUnits.LenWord() : "")
                + (unregistered > 0 ? " · " + unregistered + " unregistered" : "")
                + " — now pick a schedule type";
            // With no project open, the summary text is replaced but _lastCount keeps the
            // selection's rows.
            if (!Core.CountEngineProject.ProjectOpenNow())
                CntSummary.Text = "No project open: nothing here is counted as a project's item. Open a project to count it.";
            Log("count › " + CntSummary.Text);
            UpdateIrrigationLine(_lastCount);
            RefreshCoverage(manual: true);            // a Re-check
        }

        // ─── Settling after a drawing change ──────────────────────────────
        // While a suite run or a transaction is open, the settle passes wait; the held passes then
        // run one at a time at idle.
        private void OnDrawingSettled()
        {
            try
            {
                // Work from another thread is re-posted to the palette's dispatcher and handled
                // there.
                if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)OnDrawingSettled); return; }
                // While a suite run or transaction holds the settle, nothing runs now; the held
                // passes run later through HoldSettle.
                if (RunHoldsSettle()) { HoldSettle(); return; }
                // While the redo guard holds, the live count is asked to settle after the guard
                // instead.
                if (Core.RedoGuard.Holds()) { Core.LiveCount.SettleAfterTheGuard(); return; }
                // All passes run inside one automatic-acts scope and in this fixed order. A throw
                // from any pass ends the remaining passes, and the fault is noted.
                using (Core.ActCommands.AutomaticActs())
                {
                    DeltaOnSettle();
                    TablesOnSettle();
                    LandscapeSuite.Drawing.CoordHealth.OnSettle();
                    LandscapeSuite.Drawing.SetOut.SetOutHealth.OnSettle();
                    LandscapeSuite.Drawing.LayerHealthLive.OnSettle();
                    LandscapeSuite.Drawing.BlockNamesHealth.OnSettle();
                    LandscapeSuite.Drawing.Types.SizeHealth.OnSettle();
                    LandscapeSuite.Drawing.SectionMarkDraw.OnSettle();
                    Core.NamedUcsHealth.OnSettle();
                    LandscapeSuite.Drawing.TitleBlockFollow.OnSettle();
                    TagHealthOnSettle();
                    ProjectItemsRefresh();
                    PresFollowOnSettle();
                }
            }
            catch (Exception ex) { Core.Fault.Note("SuitePalette.OnDrawingSettled", ex); }
        }

        private static bool RunHoldsSettle()
        {
            if (Core.Quiescence.SuiteRunOn()) return true;
            // If the transaction state cannot be read, the settle counts as held, so an error
            // makes it wait instead of running.
            try { return Core.Quiescence.TransactionOpen(AcadApp.DocumentManager.MdiActiveDocument); }
            catch { return true; }
        }

        // Polls until nothing has held the settle for HeldQuietSeconds, then releases it.
        private void HoldSettle()
        {
            // Only one hold timer exists at a time; further calls while it runs do nothing.
            if (_settleHeld != null) return;
            DateTime offSince = DateTime.MinValue;
            _settleHeld = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(500) };
            _settleHeld.Tick += (s, e) =>
            {
                // Quiet must last without a break: any held tick resets the start of the quiet
                // spell, and the first quiet tick only records it.
                if (RunHoldsSettle()) { offSince = DateTime.MinValue; return; }
                if (offSince == DateTime.MinValue) { offSince = DateTime.UtcNow; return; }
                // Example: if quiet starts at 0 s, the settle is released at the first 500 ms tick
                // at least HeldQuietSeconds later.
                if ((DateTime.UtcNow - offSince).TotalSeconds < HeldQuietSeconds) return;
                _settleHeld.Stop();
                _settleHeld = null;
                ReleaseHeldSettle();
            };
            _settleHeld.Start();
        }

        private void ReleaseHeldSettle()
        {
            // The held release runs these five passes, fewer than a direct settle does.
            var steps = new List<KeyValuePair<string, Action>>
            {
                new KeyValuePair<string, Action>("Δ", DeltaOnSettle),
                new KeyValuePair<string, Action>("tables", TablesOnSettle),
                new KeyValuePair<string, Action>("tags and health", TagHealthOnSettle),
                new KeyValuePair<string, Action>("project items", ProjectItemsRefresh),
                new KeyValuePair<string, Action>("look", PresFollowOnSettle),
            };
            Action<int> next = null;
            next = i =>
            {
                if (i >= steps.Count) return;
                // If the settle is held again partway through, a new hold starts and the remaining
                // steps are dropped. The next release begins again from the first step.
                if (RunHoldsSettle()) { HoldSettle(); return; }
                if (Core.RedoGuard.Holds()) { Core.LiveCount.SettleAfterTheGuard(); return; }
                try
                {
                    using (Core.ActCommands.AutomaticActs())
                        steps[i].Value();
                }
                catch (Exception ex) { Core.Fault.Note("SuitePalette — the held settle pass '" + steps[i].Key + "' did not run", ex); }
                // Each step is queued at application-idle priority, so the passes run one per idle
                // moment instead of all in one block.
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() => next(i + 1)));
            };
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() => next(0)));
        }

        // Every open table re-renders when the counts change.
        private void OnLiveCountChanged()
        {
            try
            {
                if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)OnLiveCountChanged); return; }   // marshal onto the palette's thread
                // Nothing refreshes while the count panel is hidden or the live tick is off; a
                // missing LiveTick does not block the refresh.
                if (CntPanel.Visibility != System.Windows.Visibility.Visible) return;
                if (LiveTick != null && !(LiveTick.IsChecked ?? false)) return;   // STATE, not Visibility
                _lastCount = Core.LiveCount.Rows();
                bool sw = Core.LiveCount.SwitchedDoc;
                // The document-switch flag is read and cleared, and _sinceNoDrawing holds it only
                // while all schedules re-render.
                Core.LiveCount.SwitchedDoc = false; _sinceNoDrawing = sw;
                RenderAllSchedules(); _sinceNoDrawing = false;
                UpdateCountSummary();
                PaintScheduleWhere();
                // The keys are copied first, so the loop never enumerates the dictionary itself
                // while the tables refresh.
                foreach (var st in new List<Core.ScheduleBuilder.ScheduleType>(_openTables.Keys)) RefreshOpenTable(st); // an open schedule shows the live feed
            }
            catch { }
        }
    }
}
