using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // The drawings-now read: what is open right now (front + open set)
        // over what is listed and saved (the registered set). Null whenever a
        // fault hid the answer: the gate then filters nothing.
        static ProjectDrawings DrawingsNow(Project p)
        {
            if (p == null)
                return null;
            var registered = new List<string>();
            try
            {
                foreach (var d in Db.GetProjectDrawings(p.Id))
                    if (!string.IsNullOrEmpty(d.Path)) registered.Add(d.Path);
            }
            catch (Exception ex)
            {
                // The drawing list unread: the drawings-now reading is not
                // claimed — nothing is filtered on guesses.
                Fault.Note("SuitePalette.DrawingsNow — the drawing list was not read; nothing is filtered", ex);
                // A null return means no filtering rather than filtering everything.
                return null;
            }
            var ps = new ProjectDrawings();
            try
            {
                var mdi = AcadApp.DocumentManager.MdiActiveDocument;
                if (mdi != null)
                {
                    ps.Front = DrawingPath.Saved(mdi.Name) ?? mdi.Name;
                    ps.FrontLocked = DrawingLock.LockedHere();
                }
                var opens = new List<string>();
                foreach (Document d in AcadApp.DocumentManager)
                {
                    // A document whose name can't be read is skipped, and a null name is kept as
                    // an empty string so the open set still counts it.
                    try { opens.Add(DrawingPath.Saved(d.Name) ?? d.Name ?? ""); } catch { }
                }
                ps.Open = opens;
            }
            catch { }
            // The list is captured as read here. Later changes to the listing need a fresh read.
            ps.Registered = path => DrawingPath.AnySame(registered, path);
            var pid = p.Id;
            // Own-lock states, from the lock record.
            ps.LockedBefore = path => DrawingLock.LockedBefore(pid, path);
            return ps;
        }

        internal static bool IsProjectDrawing(string path)
        {
            // A stored read from BeginDrawingGate is used first. Only without one is the current
            // project read again.
            var now = _drawingsNow ?? DrawingsNow(Db.GetCurrentProject());
            return now != null && now.IsProjectDrawing(path);
        }

        // Compute the drawings-now read up front; a failure clears the stale
        // read.
        static void BeginDrawingGate(Project p)
        {
            try { _drawingsNow = DrawingsNow(p); }
            catch (Exception ex)
            {
                _drawingsNow = null;
                Fault.Note("SuitePalette.BeginDrawingGate", ex);
            }
        }

        // The lockout gate: rows about drawings not in the project are left
        // out; the outside-drawing reason is read only when the front drawing
        // is outside.
        void LockoutGate(Project p, ProblemList list)
        {
            if (p == null || list == null) return;
            var now = _drawingsNow ?? DrawingsNow(p);
            // With no read, every row passes untouched.
            if (now == null) return;
            var gated = HealthGate.Gate(list, now,
                now.FrontIsOutside ? OutsideWhyNow(p, now.Front) : null);
            if (gated > 0)
                Fault.Act("health › " + gated + " row(s) about drawings not in the project left out (the one gate)");
        }

        // Why the front drawing is outside the project: "unlisted" unless the
        // wrong-job verdict for this very drawing says otherwise, with the
        // other project's code and the listed twin it is a copy of.
        OutsideWhy OutsideWhyNow(Project p, string front)
        {
            // The project is named by its code, or by its name when the code is blank.
            var why = new OutsideWhy { Kind = "unlisted", Code = p == null ? null
                : string.IsNullOrWhiteSpace(p.Code) ? p.Name : p.Code };
            try
            {
                // The stored verdict applies only to the drawing it was made for, and an "ok"
                // verdict leaves the drawing "unlisted".
                if (!string.IsNullOrEmpty(_wrongJobFor) && !string.IsNullOrEmpty(front)
                    && DrawingPath.Same(_wrongJobFor, front)
                    && !string.IsNullOrEmpty(_wrongJobKind) && _wrongJobKind != "ok")
                {
                    why.Kind = _wrongJobKind;   // "copy" | "stray"
                    why.Twin = _wrongJobTwin;
                    var vf = _wrongJobFacts;
                    if (vf != null)
                    {
                        // The stamp's project code takes precedence over the registry owner.
                        why.Other = vf.StampProjectCode ?? vf.RegOwner;
                        if (!string.IsNullOrEmpty(vf.IdOfListed))
                            why.Twin = vf.IdOfListed;
                        // The copy's real door, resolved here where the
                        // listing is read.
                        if (why.Kind == "copy" && !string.IsNullOrEmpty(vf.IdOfListed) && p != null)
                            why.RealDoor = RealDoorFor(p.Id, vf.IdOfListed, front);
                    }
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.OutsideWhyNow", ex); }
            return why;
        }

        // A listed drawing's real Open door: its id resolved against this
        // project's listing, then the door through the twin-aware path. Null
        // when the listed drawing can't be found — no door then, never a guess.
        static string RealDoorFor(string projectId, string listedPath, string copyPath)
        {
            string id = null;
            foreach (var ld in Db.ListedDrawings(projectId))
                if (ld != null && DrawingPath.Same(ld.Path, listedPath)) { id = ld.Id; break; }
            // When the listed drawing is missing from this project's listing, there is no door.
            if (string.IsNullOrEmpty(id)) return null;
            return DrawingTwinHealth.RealDoorFor(id, DrawingMoves.ParseTwins(Db.GetSetting("pj_dwgtwin_" + id)), copyPath);
        }

        // The outside-drawing door's "Add This Drawing": once the drawing is
        // active, re-read the wrong-job verdict, ask first (not when another
        // project owns it), run the one add action, then re-read the needs and
        // Health.
        internal void NotInProjectDoor(string door)
        {
            var path = HealthGate.AddPathOf(door);
            var p = Db.GetCurrentProject();
            if (path == null || p == null) return;
            try { WatchOpen(path); } catch { }
            RunWhenActive(path, "add this drawing", () =>
            {
                try
                {
                    // The verdict is re-read now the drawing is active, because the stored one may
                    // belong to another drawing.
                    RefreshWrongJobLock();
                    var name = Path.GetFileNameWithoutExtension(path);
                    var code = string.IsNullOrWhiteSpace(p.Code) ? p.Name : p.Code;
                    var kind = _wrongJobKind ?? "unlisted";
                    // When another project owns the drawing, the add runs without asking.
                    if (kind != "other" && kind != "regowner")
                    {
                        // The listed twin from the facts takes precedence over the stored twin.
                        var twin = _wrongJobFacts != null && !string.IsNullOrEmpty(_wrongJobFacts.IdOfListed)
                            ? _wrongJobFacts.IdOfListed : _wrongJobTwin;
                        var twinName = string.IsNullOrEmpty(twin) ? null : Path.GetFileNameWithoutExtension(twin);
                        var body = (kind == "copy" || kind == "stray") && twinName != null
                            ? "It is a copy of " + twinName + ". It joins " + code + " as a new drawing with its own drawing id, taking "
                              + twinName + "'s role, kind and scale; its counts start now. " + twinName + " stays as it is."
                            : "It is stamped for " + code + " and put on its drawing list. From then on Health judges it, and it is counted and watched as one of "
                              + code + "'s drawings.";
                        if (!Ask.Act(Resources, "Add This Drawing", "Add " + name + " to " + code + "?", body,
                                "Add This Drawing", "Leave It Out", null))
                            return;
                    }
                    WrongJobAdd_Click(null, null);
                }
                catch (Exception ex) { Fault.Note("SuitePalette.NotInProjectDoor", ex); }
                // Needs and Health are re-read even when the add threw, each failing on its own.
                try { RefreshNeeds(p); } catch { }
                try { LoadHealth(); } catch { }
            });
        }

        // Muted problems: comma-separated entries, each key[US label[US date]].
        static List<MuteEntry> ParseMutes()
        {
            var mutes = new List<MuteEntry>();
            try
            {
                foreach (var m in (Db.GetSetting("pj_mutes") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // A row with no separator still gives a key. Label and When stay null when
                    // their parts are missing.
                    var parts = m.Split('\u001F');
                    mutes.Add(new MuteEntry
                    {
                        Key = parts[0],
                        Label = parts.Length > 1 ? parts[1] : null,
                        When = parts.Length > 2 ? parts[2] : null
                    });
                }
            }
            catch { }
            return mutes;
        }

        static List<string> MuteKeys()
        {
            var keys = new List<string>();
            foreach (var m in ParseMutes())
                if (!string.IsNullOrEmpty(m.Key)) keys.Add(m.Key);
            return keys;
        }

        static void WriteMutes(List<MuteEntry> entries)
        {
            var rows = new List<string>();
            foreach (var m in entries)
            {
                if (m == null || string.IsNullOrEmpty(m.Key)) continue;
                var row = m.Key;
                // A mute without a label is written as the bare key with no date. A labelled mute
                // with no date gets today's date, so each saved row has either one part or three.
                if (!string.IsNullOrEmpty(m.Label))
                    row = row + "\u001F" + Clean(m.Label) + "\u001F" + (m.When ?? Iso.Today());
                rows.Add(row);
            }
            Db.SetSetting("pj_mutes", string.Join(",", rows.ToArray()));
        }

        static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Commas separate entries and U+001F separates fields, so both become spaces.
            // Otherwise a label would split its row on the next read.
            return s.Replace(',', ' ').Replace('\u001F', ' ').Trim();
        }

        static Brush Brush(string hex)
        {
            // Text that is not a colour gives gray instead of throwing.
            try { return (Brush)new BrushConverter().ConvertFromString(hex); }
            catch { return Brushes.Gray; }
        }

        void MuteProblemLabelled(string key, string label)
        {
            if (string.IsNullOrEmpty(key)) return;
            var mutes = ParseMutes();
            // A key already muted is left alone, keeping its first label and date.
            foreach (var m in mutes)
                if (m.Key == key) return;
            mutes.Add(new MuteEntry { Key = key, Label = label, When = Iso.Today() });
            // Pruning happens before writing, so watch mutes for deleted files leave the stored
            // setting.
            PruneMuteEntries(mutes);
            WriteMutes(mutes);
        }

        void NeedsExport_Click(object sender, RoutedEventArgs e)
        {
            WriteIssueRecord(null, true, null, null, null);
        }

        // Watch mutes whose file is gone are dropped.
        static void PruneMuteEntries(List<MuteEntry> entries)
        {
            try
            {
                // "watch:" is six characters, so Substring(6) leaves the file path:
                // "watch:C:\site\a.dwg" is checked as "C:\site\a.dwg". Entries without that prefix
                // are never dropped here.
                entries.RemoveAll(m => m != null && m.Key != null && m.Key.StartsWith("watch:")
                    && !File.Exists(m.Key.Substring(6)));
            }
            catch { }
        }

        // The health collect, with its timing reported to the test seam when
        // one listens — including any rescan prep the tick still owes.
        ProblemList CollectProblems(Project p, [CallerMemberName] string trigger = "")
        {
            var timeline = TestSeam.HealthTimeline;
            // When nothing listens, the collect runs with no stopwatch or stack walk.
            if (timeline == null)
                return CollectProblemsCore(p);
            var sw = Stopwatch.StartNew();
            var list = CollectProblemsCore(p);
            sw.Stop();
            var why = trigger;
            try
            {
                // The first two frames are skipped so that the frame added to the note sits above
                // the direct caller that CallerMemberName already gives.
                var frame = new StackTrace(2, false).GetFrame(0);
                if (frame != null && frame.GetMethod() != null)
                    why = why + " < " + frame.GetMethod().Name;
            }
            catch { }
            var prep = _l3HealthPrepMs;
            // The prep time is reset to -1 as soon as it is read, so a rescan's cost is reported
            // with only the next collect. A value of -1 means no prep is owed.
            _l3HealthPrepMs = -1;
            if (prep >= 0)
                why = why + " (rescan + delta pass " + prep + " ms first)";
            // Only a positive prep is added to the total. For example, 40 ms of collecting after
            // 120 ms of prep is reported as 160 ms.
            timeline(why, sw.ElapsedMilliseconds + (prep > 0 ? prep : 0), (IList<Problem>)(list == null ? null : list.All()));
            return list;
        }

        ProblemList CollectProblemsCore(Project p)
        {
            // The per-check times are cleared first so that the note covers this collect only. The
            // same lock guards every read of them.
            lock (_checkMs)
                _checkMs.Clear();
            using (var scope = Perf.Watch("health collect"))
            {
                var list = CollectProblemsAll(p);
                try
                {
                    List<KeyValuePair<string, long>> checks;
                    lock (_checkMs)
                        checks = _checkMs.OrderByDescending(kv => kv.Value).ToList();
                    scope.Items = list == null ? 0 : list.All().Count;
                    scope.Note = (HealthLive.Deferring ? "deferring · " : "")
                        + string.Join(" · ", checks.Take(10).Select(kv => kv.Key + " " + kv.Value).ToArray())
                        + (checks.Count > 10
                            ? " · " + (checks.Count - 10) + " more " + checks.Skip(10).Sum(kv => kv.Value)
                            : "");
                }
                catch { }
                return list;
            }
        }
    }
}
