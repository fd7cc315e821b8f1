/*
 * Collects the palette's health problems and keeps their counts current. Every check runs through
 * Check, which times it and turns a thrown exception into a blocking "could not run" row.
 * CheckLive and CheckFront snapshot the list before a check, so KeepFront can tell which rows that
 * check added. KeepFront stores those rows against the front drawing, swaps in rows kept for
 * drawings behind, and adds rows for closed project drawings. RecollectDrawingFamilies reruns only
 * the drawing families plus waiting or registered live checks, splices their rows into the current
 * list, then CountHealth pushes the totals to the ribbon and tab painter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using System.Windows.Threading;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Data;
using static LandscapeSuite.Drawing.CalloutPlacer;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// Combines the comment-based count with the per-drawing counts kept by FrontRows. Any
        /// exception is swallowed, so a counting failure leaves the previous counts showing rather
        /// than breaking a refresh. _countHeld ends true when tag health has not yet answered for
        /// the front document.
        /// </summary>
        private void CountHealth(ProblemList list) {
            if (list == null) return;
            try {
                var one = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int cotS = HealthComment.Counted(list.All(), HoldsNow(), one);
                string frontKey;
                // Only keys of drawings open right now are passed; frontKey, filled by the same
                // call, is reused in Count below.
                LandscapeSuite.Core.FrontRows.PruneCounts(
                    OpenDrawingChanges(out frontKey).Keys);
                bool tagsJudged;
                bool whole = FrontJudgedWhole(list, out tagsJudged);
                int? hits;
                var counts = LandscapeSuite.Core.FrontRows.Count(
                    LandscapeSuite.Data.Db.CurrentProjectId() ?? "", cotS, one, frontKey,
                    whole, out hits);
                // The ribbon is only updated when Count produced a value; a null leaves the
                // ribbon's existing number.
                if (hits.HasValue) RibbonTab.SetHealthCount(hits.Value);
                TabPainter.SetHealthCounts(counts);
                _countHeld = !tagsJudged;
            } catch { }
        }

        /// <summary>Whether the rows in hand were judged completely enough to let the
        /// count stand.</summary>
        private bool FrontJudgedWhole(LandscapeSuite.Core.ProblemList list,
                out bool tagsAnswered) {
            // Defaults to true so every early return below leaves the count free to stand on tags.
            tagsAnswered = true;
            if (list == null) return false;
            Document active = null;
            try { active = Application.DocumentManager.MdiActiveDocument; }
            catch { active = null; }
            // With no active document there is nothing to wait for, so the rows count as whole; a
            // null list (above) counts as not whole.
            if (active == null) return true;
            string path;
            try { path = active.Name ?? ""; }
            catch { return true; }
            // Tags count as answered when a tag-health result is stored for this document's path,
            // or when this document is the one tag health skipped (compared ignoring case).
            tagsAnswered = _tagHealthByDoc.ContainsKey(path)
                || string.Equals(path, _tagHealthSkippedDoc ?? "",
                    StringComparison.OrdinalIgnoreCase);
            return LandscapeSuite.Core.FrontRows.Whole(list.Waiting.Count, tagsAnswered);
        }

        /// <summary>
        /// A shape test only: 36 characters with hyphens at 8, 13, 18 and 23, so
        /// "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx" passes; the other characters are not checked.
        /// </summary>
        private static bool LooksLikeId(string s) {
            if (s == null || s.Length != 36) return false;
            return s[8] == '-' && s[13] == '-' && s[18] == '-' && s[23] == '-';
        }

        /// <summary>
        /// Wraps the text in double quotes; quotes already inside it are left as they are.
        /// </summary>
        private static string Quote(string v) { return "\"" + v + "\""; }

        /// <summary>
        /// Every call adds to _checksRan whether or not the check throws. On failure, a Blocks row
        /// keyed "err:" plus the name is added with CouldNotRun set; adding it is itself guarded,
        /// so nothing escapes. The elapsed time is recorded in both cases.
        /// </summary>
        private static void Check(ProblemList list, string name, Action run) {
            _checksRan++;
            var watch = Stopwatch.StartNew();
            try {
                run();
            } catch (Exception ex) {
                _checksFailed++;
                try {
                    list.Add(new Problem {
                        Producer = name,
                        Key = "err:" + name,
                        Sev = Severity.Blocks,
                        Rank = 90,
                        Icon = "⛔",
                        Text = "the \"" + name + "\" check could not run — " + ex.Message,
                        CouldNotRun = true
                    });
                } catch { }
            }
            watch.Stop();
            // The timing list is guarded by locking the list itself.
            lock (_checkMs) {
                _checkMs.Add(new KeyValuePair<string, long>(name, watch.ElapsedMilliseconds));
            }
        }

        /// <summary>
        /// Does nothing while RedoGuard holds. Collection runs inside a HealthLive deferral, so
        /// live checks that queue work during it are marked waiting by CheckLive. _problems is only
        /// replaced after the deferral scope is disposed.
        /// </summary>
        private void RefreshNeeds(Project p) {
            if (RedoGuard.Holds()) return;
            HookHealthReady();
            ProblemList collected;
            using (HealthLive.Defer()) {
                collected = CollectProblems(p, "RefreshNeeds");
            }
            _problems = collected;
        }

        /// <summary>
        /// Registers the check by name, so RecollectDrawingFamilies can run it again later. If work
        /// was queued on HealthLive while deferring, the result is partial: its front rows are not
        /// kept as judged and the name goes into Waiting. Otherwise the name is removed from
        /// Waiting.
        /// </summary>
        private static void CheckLive(ProblemList list, Project p, string name,
                Action<Project, ProblemList> run) {
            if (run == null) return;
            lock (_liveChecks) {
                _liveChecks[name] = run;
            }
            long queuedBefore = HealthLive.Queued;
            // The snapshot uses the SameRow comparer, so a new row equal to one already listed is
            // not counted as this check's own.
            var before = new HashSet<Problem>(list.Items(), SameRow.Instance);
            Check(list, name, () => run(p, list));
            KeepFront(list, p, name, before,
                !HealthLive.Deferring || HealthLive.Queued == queuedBefore);
            // Records the rows this check added, so a later rerun can remove exactly these before
            // adding fresh ones.
            list.LiveRows[name] = list.Items()
                .Where(r => r != null && !before.Contains(r)).ToList();
            if (HealthLive.Deferring && HealthLive.Queued != queuedBefore) {
                list.Waiting.Add(name);
                return;
            }
            list.Waiting.Remove(name);
        }

        private static void CheckFront(ProblemList list, Project p, string name, Action run) {
            var before = new HashSet<Problem>(list.Items(), SameRow.Instance);
            Check(list, name, run);
            // Front rows are only kept as judged when Quiescence is not busy.
            KeepFront(list, p, name, before, !Quiescence.Busy());
        }

        /// <summary>
        /// With a front drawing that is not a project drawing, stores a zero change and no rows for
        /// it. Otherwise rows are only stored when judged now, RedoGuard is free and no new row is
        /// a "could not run" row. They are stored with the drawing's change stamp, and the
        /// last-save record is updated. All failures are noted, not thrown.
        /// </summary>
        private static void KeepFront(ProblemList list, Project p, string name,
                HashSet<Problem> before, bool judgedNow) {
            try {
                string frontKey;
                var open = OpenDrawingChanges(out frontKey);
                var rows = list.Items().Where(r => r != null && !before.Contains(r)).ToList();
                string projectId = p != null ? (p.Id ?? "") : "";
                var facts = _drawingsNow;
                // No drawing facts, or no front drawing named, is treated as a project drawing.
                bool frontIsProject = facts == null || string.IsNullOrEmpty(facts.Front)
                    || facts.IsProjectDrawing(facts.Front);
                if (frontKey.Length > 0 && !frontIsProject) {
                    FrontRows.Keep(name, projectId, frontKey, 0L, null);
                } else if (frontKey.Length > 0 && judgedNow && !RedoGuard.Holds()) {
                    if (!rows.Any(r => r.CouldNotRun)) {
                        long change;
                        // If the front key is missing from the open set, change stays 0.
                        open.TryGetValue(frontKey, out change);
                        FrontRows.Keep(name, projectId, frontKey, change, rows);
                        try {
                            ClosedRows.AfterKeep(name, projectId, frontKey, change, rows);
                        } catch (Exception ex) {
                            Fault.Note("CollectProblems — the last-save record (" + name + ")", ex);
                        }
                    }
                }
                // Keys of drawings the new rows mention; closed-drawing rows below are skipped for
                // these, since this check has just judged them.
                var judgedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Problem row in rows) {
                    foreach (string path in row.AllPaths()) {
                        string key = FrontRows.KeyOf(path);
                        if (key.Length > 0) judgedKeys.Add(key);
                    }
                }
                List<Problem> dropped;
                // BehindInstead gives rows kept for drawings behind the front one, plus which of
                // the fresh rows to drop. Drops are matched with SameRow, and each row behind is
                // added as a BehindCopy.
                var behind = FrontRows.BehindInstead(name, projectId, frontKey, open, rows, out dropped);
                if (dropped.Count > 0) {
                    var drop = new HashSet<Problem>(dropped, SameRow.Instance);
                    list.RemoveAll(r => drop.Contains(r));
                }
                foreach (Problem row in behind) list.Add(BehindCopy(row));
                ClosedRows.Know(name);
                if (p != null) {
                    var closed = ClosedListed(p, open);
                    // Meta judges build rows fresh for each closed path, honouring mutes, and each
                    // row is wrapped by OpenFirst. Other checks get their closed-drawing rows from
                    // ClosedRows.For, as of now.
                    if (LandscapeSuite.Drawing.ClosedJudges.IsMeta(name)) {
                        var mutes = MuteKeys();
                        foreach (string path in closed) {
                            if (judgedKeys.Contains(FrontRows.KeyOf(path))) continue;
                            foreach (Problem row in LandscapeSuite.Drawing.ClosedJudges.Meta(name, path, mutes))
                                list.Add(ClosedRows.OpenFirst(row, path, IsDeltaDoor));
                        }
                    } else {
                        foreach (Problem row in ClosedRows.For(name, projectId, closed, judgedKeys,
                                IsDeltaDoor, DateTime.Now))
                            list.Add(row);
                    }
                }
            } catch (Exception ex) {
                Fault.Note("CollectProblems — the drawings behind's kept rows (" + name + ")", ex);
            }
        }

        /// <summary>
        /// Project drawings whose key is not among the open drawings. The result is cached against
        /// the _drawingsNow object by reference, and is reused while that same object stands.
        /// RecollectDrawingFamilies sets _drawingsNow to null, which ends the reuse.
        /// </summary>
        private static List<string> ClosedListed(Project p, IDictionary<string, long> open) {
            var facts = _drawingsNow;
            if (facts != null && ReferenceEquals(facts, _closedFacts) && _closedListed != null)
                return _closedListed;
            var paths = new List<string>();
            if (p != null) {
                try {
                    foreach (ProjectDrawing d in Db.GetProjectDrawings(p.Id)) {
                        if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                        // With no open set given, every registered drawing is listed.
                        if (open == null || !open.ContainsKey(FrontRows.KeyOf(d.Path)))
                            paths.Add(d.Path);
                    }
                } catch (Exception ex) {
                    Fault.Note("CollectProblems — the closed drawings were not listed", ex);
                }
            }
            // Only cached when facts exist, so a null _drawingsNow never serves a cached list.
            if (facts != null) {
                _closedFacts = facts;
                _closedListed = paths;
            }
            return paths;
        }

        /// <summary>
        /// Maps each open document's key to its DrawingChange stamp. Documents with an empty key,
        /// or that throw, are skipped. frontKey stays "" when the active document is not found or
        /// fails.
        /// </summary>
        private static Dictionary<string, long> OpenDrawingChanges(out string frontKey) {
            frontKey = "";
            var changes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            try {
                DocumentCollection docs = Application.DocumentManager;
                Document active = docs.MdiActiveDocument;
                foreach (Document d in docs) {
                    try {
                        string key = FrontRows.KeyOf(d.Name);
                        if (key.Length == 0) continue;
                        changes[key] = DrawingChange.Of(d.Database);
                        if (ReferenceEquals(d, active)) frontKey = key;
                    } catch { }
                }
            } catch { }
            return changes;
        }

        /// <summary>
        /// Copies a row kept for a drawing behind, so that each of its actions opens that drawing
        /// first. For example, path "C:\a.dwg" and door "zoom:X" give "dopenthen:C:\a.dwg|zoom:X".
        /// Empty doors and delta doors are left as they are, and a row with no path at all is
        /// returned as a plain copy.
        /// </summary>
        private static Problem BehindCopy(Problem r) {
            Problem copy = r.Copy();
            string path = r.Path;
            if (string.IsNullOrEmpty(path)) {
                var paths = r.AllPaths();
                if (paths.Count > 0) path = paths[0];
            }
            if (string.IsNullOrEmpty(path)) return copy;
            Func<string, string> behind = d =>
                string.IsNullOrEmpty(d) || IsDeltaDoor(d) ? d : "dopenthen:" + path + "|" + d;
            copy.Door = behind(copy.Door);
            copy.FixDoor = behind(copy.FixDoor);
            copy.Fix2Door = behind(copy.Fix2Door);
            if (copy.Lines != null) {
                foreach (ProblemLine line in copy.Lines) {
                    if (line == null) continue;
                    line.Door = behind(line.Door);
                    line.Door2 = behind(line.Door2);
                    line.Door3 = behind(line.Door3);
                }
            }
            return copy;
        }

        /// <summary>
        /// Without a current list or project, falls back to a full collection. Names are the
        /// drawing families, plus everything waiting, plus every registered live check when
        /// everyLive is set.
        /// </summary>
        private ProblemList RecollectDrawingFamilies(Project p, bool everyLive = false) {
            ProblemList current = _problems;
            if (current == null || p == null) return CollectProblems(p, "HealthReady");
            using (Perf.Scope scope = Perf.Watch(everyLive
                    ? "health live checks after an act" : "health drawing families")) {
                BeginDrawingGate(p);
                int ranBefore = _checksRan;
                int failedBefore = _checksFailed;
                var names = new List<string>(DrawingFamilies);
                foreach (string waiting in current.Waiting) {
                    if (!names.Contains(waiting)) names.Add(waiting);
                }
                if (everyLive) {
                    lock (_liveChecks) {
                        foreach (string live in _liveChecks.Keys) {
                            if (!names.Contains(live)) names.Add(live);
                        }
                    }
                }
                // Rows to replace: every row a drawing family produced, plus the rows recorded in
                // LiveRows for each name. Names with no registered run still lose their rows.
                var gone = new HashSet<Problem>(SameRow.Instance);
                foreach (Problem row in current.Items()) {
                    if (row != null && Array.IndexOf(DrawingFamilies, row.Producer) >= 0)
                        gone.Add(row);
                }
                foreach (string n in names) {
                    List<Problem> liveRows;
                    if (!current.LiveRows.TryGetValue(n, out liveRows)) continue;
                    foreach (Problem row in liveRows) {
                        if (row != null) gone.Add(row);
                    }
                }
                var fresh = new ProblemList(MuteKeys());
                foreach (string n in names) {
                    Action<Project, ProblemList> run;
                    lock (_liveChecks) {
                        _liveChecks.TryGetValue(n, out run);
                    }
                    if (run != null) CheckLive(fresh, p, n, run);
                }
                // Counted before removal below, while the removed rows are still in current.
                int failedGone = current.Items().Count(r => r != null && r.CouldNotRun && gone.Contains(r));
                int failedNow = fresh.Items().Count(r => r != null && r.CouldNotRun);
                // A rerun does not add to the run count. Failures are adjusted instead: with 3
                // failed before, 1 of them among the rows replaced and 2 failing now, the result
                // is 3 − 1 + 2 = 4, never below 0.
                _checksRan = ranBefore;
                _checksFailed = Math.Max(0, failedBefore - failedGone + failedNow);
                current.RemoveAll(r => r != null && gone.Contains(r));
                foreach (Problem row in fresh.Items()) current.Add(row);
                // State for every rerun name is cleared first, then refilled only from what the
                // fresh run reported.
                foreach (string n in names) {
                    current.Waiting.Remove(n);
                    current.LiveRows.Remove(n);
                }
                foreach (string n in fresh.Waiting) current.Waiting.Add(n);
                foreach (var pair in fresh.LiveRows) current.LiveRows[pair.Key] = pair.Value;
                try {
                    LockoutGate(p, current);
                } catch (Exception ex) {
                    Fault.Note("RecollectDrawingFamilies — the one gate", ex);
                }
                // Clearing the facts also ends reuse of the cached closed-drawing list.
                _drawingsNow = null;
                CountHealth(current);
                _problemsAt = SeatClock.Now;
                scope.Items = fresh.Count;
                scope.Note = string.Join(" · ", names.ToArray());
                return current;
            }
        }

        /// <summary>
        /// Joins the row's flags, producer and as-of text with " · "; a blocking row from "Sheets"
        /// gives "blocks the issue · Sheets".
        /// </summary>
        private static string SubLine(Problem p) {
            var parts = new List<string>();
            if (p.BlocksIssue) parts.Add("blocks the issue");
            if (p.CouldNotRun) parts.Add("this check could not run");
            if (!string.IsNullOrEmpty(p.Producer)) parts.Add(p.Producer);
            string asOf = p.AsOfText;
            if (!string.IsNullOrEmpty(asOf)) parts.Add(asOf);
            return string.Join(" · ", parts.ToArray());
        }

        internal void OpenDrawingPropertiesFor(string path) {
            OpenDrawingProperties(path);
        }

        /// <summary>
        /// Finds the register entry whose full path matches, ignoring case; entries whose path
        /// cannot be resolved are skipped. After DrawingsWindow.Open returns, the needs are
        /// collected again, and any error is noted and shown.
        /// </summary>
        private void OpenDrawingProperties(string path) {
            try {
                if (string.IsNullOrEmpty(path)) return;
                Project project = Db.GetCurrentProject();
                if (project == null) return;
                ProjectDrawing found = null;
                foreach (ProjectDrawing d in Db.GetProjectDrawings(project.Id)) {
                    if (d == null || string.IsNullOrEmpty(d.Path)) continue;
                    try {
                        if (string.Equals(Path.GetFullPath(d.Path), Path.GetFullPath(path),
                                StringComparison.OrdinalIgnoreCase)) {
                            found = d;
                            break;
                        }
                    } catch { }
                }
                if (found == null) {
                    MessageBox.Show("That drawing is no longer in this project's register.",
                        Brand.Product, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                DrawingsWindow.Open(project, new Action(AfterSheetChange),
                    new Func<List<CountRow>>(IssueCounts),
                    new Func<List<BlockDef>>(CountBlocks),
                    new Func<List<Category>>(CountCats), found.Path);
                RefreshNeeds(project);
            } catch (Exception ex) {
                Fault.Note("SuitePalette.OpenDrawingProperties", ex);
                MessageBox.Show("Could not open the drawing in Drawings: " + ex.Message,
                    Brand.Product, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
