/*
 * The palette keeps two cached views in step with the drawing: a per-key tally of the current
 * job's placed counts, and a delta map of changes in closed drawings. RefreshJobPlaced merges job
 * count rows into a dictionary and bumps _placedVer only when SamePlaced finds a real difference;
 * JobChip turns one row into a short badge. NoteRunAct and DeltaOnSettle share _deltaDb, _deltaAt
 * and _cleanUpTo: a placing run records the change number it ended at, and the settle pass skips
 * its re-walk while the drawing still sits at that number. EnsureTagDeltaBackfill handles one
 * closed project drawing per idle event, then marks a per-project setting done and refreshes the
 * map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using WinForms = System.Windows.Forms;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : System.Windows.Controls.UserControl
    {
        void RefreshJobPlaced()
        {
            // Refresh the current-job numbers at most every 2s, and only count it as a change when the numbers actually CHANGED.
            // Latch the coalescing clock
            if ((DateTime.Now - _jobPlacedStamp).TotalSeconds < 2.0) return;
            // The stamp is set before any work, so a refresh that throws still waits the full 2
            // seconds before trying again.
            _jobPlacedStamp = DateTime.Now;
            // Keys compare case-insensitively, so rows keyed "Tree" and "tree" merge into one
            // entry.
            Dictionary<string, CountRow> m = new Dictionary<string, CountRow>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The ?? only covers a null result; an exception jumps to the catch, and whatever
                // rows were merged before it are still stored.
                var rows = JobCount.Rows()
                           ?? _lastCount;
                if (rows != null)
                    foreach (CountRow r in rows)
                    {
                        // The key is Key, else Name, else ""; rows with neither all merge under
                        // the empty key.
                        string kk = !string.IsNullOrEmpty(r.Key)
                                    ? r.Key : r.Name ?? "";
                        CountRow dd;
                        // The first row for a key is copied into a new CountRow, so the later
                        // additions never change the source rows; Name and Id come from that first
                        // row.
                        if (!m.TryGetValue(kk, out dd))
                            m[kk] = new CountRow
                            {
                                Name = r.Name, Id = r.Id,
                                Qty = r.Qty, AreaM2 = r.AreaM2, LengthM = r.LengthM
                            };
                        else
                        {
                            // For example, two rows keyed "A" with Qty 2 and 3 leave one entry
                            // with Qty 5, and their areas and lengths are summed the same way.
                            dd.Qty += r.Qty;
                            dd.AreaM2 += r.AreaM2;
                            dd.LengthM += r.LengthM;
                        }
                    }
            }
            catch
            {
            }
            // Bump the version only when the placed numbers actually change, so an identical refresh doesn't repaint the current job row.
            if (!SamePlaced(_jobPlaced, m))
                _placedVer++;
            // The new dictionary replaces the old one even when nothing changed; only the version
            // bump is conditional.
            _jobPlaced = m;
        }

        /// <summary>
        /// Two nulls are equal and one null is not. With equal counts, and every key of a found in
        /// b, the key sets match. Qty must match exactly, while area and length may differ by up to
        /// 0.0005, so 12.3000 and 12.3004 m² count as the same.
        /// </summary>
        static bool SamePlaced(
            Dictionary<string, CountRow> a,
            Dictionary<string, CountRow> b)
        {
            if (a == null || b == null) return ReferenceEquals(a, b);
            if (a.Count != b.Count) return false;
            foreach (KeyValuePair<string, CountRow> kv in a)
            {
                CountRow o;
                if (!b.TryGetValue(kv.Key, out o) || o == null
                    || kv.Value == null)
                    return false;
                if (o.Qty != kv.Value.Qty
                    || Math.Abs(o.AreaM2 - kv.Value.AreaM2) > 0.0005
                    || Math.Abs(o.LengthM - kv.Value.LengthM) > 0.0005)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Qty wins over area, and area wins over length, with 0.005 as the floor for both
        /// measures. A row with Qty 0 and AreaM2 40.2 gives "📍 " plus the converted area rounded to
        /// a whole number and the area word, or "—" in place of the number when BillUnits.Shows is
        /// false. Rows below every threshold give "".
        /// </summary>
        static string JobChip(CountRow r)
        {
            if (r == null) return "";
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            if (r.Qty > 0) return "📍 " + r.Qty;
            var au = r.AreaM2;
            bool shows = BillUnits.Shows(r);
            if (au > 0.005)
                return "📍 " + (shows ? BillUnits.Area(au).ToString("0", ic)
                                      : "—") + " "
                       + BillUnits.AreaWord();
            double lm = r.LengthM;
            if (lm > 0.005)
                return "📍 " + (shows ? BillUnits.Len(lm).ToString("0", ic)
                                      : "—") + " "
                       + BillUnits.LenWord();
            return "";
        }

        void RepaintDeltaBadges()
        {
            try
            {
                // Failures are swallowed so the settle pass carries on to LoadHealth.
                ProjectItemsRefresh();
            }
            catch
            {
            }
        }

        // After a library placing run: remember how far the drawing's changes are only the run's own, so the settle pass can skip the re-walk.
        void NoteRunAct(bool libraryMoved)
        {
            try
            {
                Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument;
                // With no document, a library change, or a database other than the one last
                // walked, nothing can be trusted, so the clean mark is cleared.
                if (doc == null || libraryMoved
                    || (IntPtr) doc.Database.UnmanagedObject != _deltaDb)
                {
                    _cleanUpTo = 0;
                    return;
                }
                long cs = PlacingRun.CommandStartChange;
                long ch = DrawingChange.Of(doc.Database);
                // A run counts as clean when it started at the last walked change or at the
                // previous clean mark, which chains back-to-back runs. With _deltaAt 40, a run
                // from 40 to 47 sets _cleanUpTo to 47, and a following run from 47 to 52 moves it
                // to 52.
                bool clean = cs != 0 && (cs == _deltaAt || cs == _cleanUpTo);
                _cleanUpTo = clean && ch != 0 ? ch : 0;
            }
            catch
            {
                _cleanUpTo = 0;
            }
        }

        // Idle-fired after the drawing settles: re-walk closed drawings whose file changed.
        void DeltaOnSettle()
        {
            // Nothing on screen observes the drawing-side index: skip rather than pull open files for nobody.
            if (!ScheduleIsOut && _items == null && _health == null) return;
            Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument; }
            catch { doc = null; }
            long ch = doc != null
                ? DrawingChange.Of(doc.Database) : 0;
            // Only the run's own placements changed this drawing since the last walk: accept them as verified and skip the re-walk.
            if (ch != 0 && _cleanUpTo != 0 && ch == _cleanUpTo
                && (IntPtr) doc.Database.UnmanagedObject == _deltaDb)
            {
                // The run's end point becomes the new walked point, just as if a walk had happened
                // there.
                _deltaAt = ch;
                _cleanUpTo = 0;
                using (Perf.Watch("Δ on settle skipped · only the run's own placements"))
                {
                }
                return;
            }
            // The version is snapshotted here, so only a refresh that actually bumps _deltaVer
            // triggers the repaint below.
            int ver = _deltaVer;
            using (Perf.Watch("Δ on settle"))
                try { RefreshDeltaMap(false); } catch { }
            try
            {
                if (doc != null)
                {
                    // These record which database was walked and up to which change, for
                    // NoteRunAct and the next settle pass to compare against.
                    _deltaDb = (IntPtr) doc.Database.UnmanagedObject;
                    _deltaAt = DrawingChange.Of(doc.Database);
                    _cleanUpTo = 0;
                }
            }
            catch
            {
                // A zero _deltaAt can never equal a run's nonzero start, so the next run cannot be
                // taken as clean through it.
                _deltaAt = 0;
            }
            // Only a FINISHED result (bumped version) repaints — gating on "raced & empty" turned into a per-second redraw loop on a job with nothing cached.
            if (_deltaVer != ver)
            {
                RepaintDeltaBadges();
                if (_health != null)
                    try { LoadHealth(); } catch { }
            }
        }

        // One-time per project (version-keyed setting): acknowledge each closed drawing's current signature so the walk doesn't re-read it until it is really edited.
        void EnsureTagDeltaBackfill()
        {
            try
            {
                // This stops a second idle handler from starting while one is still working
                // through its list.
                if (_tagFactsBackfillRunning) return;
                Project backfillProj = Db.GetCurrentProject();
                if (backfillProj == null) return;
                string doneKey = "tagdelta_backfill_v4_" + backfillProj.Id;
                // A stored "1" means this project's backfill already finished.
                if (Db.GetSetting(doneKey) == "1") return;
                var open = DrawingScanner.OpenDocPaths();
                List<string> paths = new List<string>();
                foreach (ProjectDrawing pd in Db.GetProjectDrawings(
                             backfillProj.Id))
                {
                    if (pd == null || string.IsNullOrEmpty(pd.Path)
                        || !File.Exists(pd.Path)) continue;
                    string full;
                    // The full path is used only to match against the open documents; the original
                    // path is what gets queued.
                    try { full = Path.GetFullPath(pd.Path); }
                    catch { full = pd.Path; }
                    if (!open.Contains(full)) paths.Add(pd.Path);
                }
                // With no closed drawings, the backfill is marked done at once and no handler is
                // attached.
                if (paths.Count == 0)
                {
                    Db.SetSetting(doneKey, "1");
                    return;
                }
                _tagFactsBackfillRunning = true;
                // One closed drawing per idle pass, skipped while a command is running.
                int i = 0;
                // The handler is declared as null first so the lambda can refer to itself when it
                // unsubscribes.
                EventHandler tick = null;
                tick = (s, ev) =>
                {
                    try
                    {
                        Document d0 = null;
                        try
                        {
                            d0 = Autodesk.AutoCAD.ApplicationServices.Core.Application
                                .DocumentManager.MdiActiveDocument;
                            // This returns without advancing i, so the same drawing is tried again
                            // on the next idle event.
                            if (d0 != null
                                && !string.IsNullOrEmpty(d0.CommandInProgress))
                                return;
                        }
                        catch { }
                        if (i < paths.Count)
                        {
                            string bp = paths[i++];
                            try
                            {
                                DrawingScanner.AcknowledgeOwnWrite(
                                    bp, CountBlocks(), CountCats());
                            }
                            catch { }
                            return;
                        }
                        // After the last path, the handler detaches itself, clears the flag, marks
                        // the setting done, logs the count and refreshes the map.
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= tick;
                        _tagFactsBackfillRunning = false;
                        Db.SetSetting(doneKey, "1");
                        Log("Δ tags › facts read from " + paths.Count
                            + " closed drawing(s) — one-time backfill done.");
                        RefreshDeltaMap(true);
                    }
                    catch
                    {
                        // The done setting is not written here, so the next call rebuilds the list
                        // and starts again from the first drawing.
                        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= tick; } catch { }
                        _tagFactsBackfillRunning = false;
                    }
                };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += tick;
            }
            catch
            {
            }
        }
    }
}
