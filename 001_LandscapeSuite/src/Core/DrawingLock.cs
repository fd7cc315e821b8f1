/*
 * Holds one process-wide lock state (reason, detail, twin and path) behind a single gate, and
 * decides whether an editing act is refused and how the user hears of it. Set stores the state and
 * raises Changed. Refuse checks the state against the active document, and when no lock is set it
 * hands over to RefuseForSeat for the multi-seat checks. Warnings over a locked drawing are shown
 * once per normalised path, and seat refusals pick a note or an ask window depending on whether
 * that path and reason pair was seen before. Alert sends text only to Recorder when one is set,
 * and otherwise to the command line and then a note card or an alert dialog.
 */
using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    public static class DrawingLock
    {
        /// <summary>
        /// Gate guards every mutable field below. Each getter also takes it, so a read never sees a
        /// half-written value.
        /// </summary>
        static readonly object Gate = new object();
        static string _why;
        static string _detail;
        static string _twin;
        static string _path;
        static string _lastRefusal;
        /// <summary>
        /// Keys are normalised paths compared without regard to case, so the same drawing written
        /// in different case counts once.
        /// </summary>
        static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a normalised path to the project id it was last recorded as locked for.
        /// LockedBefore reads it.
        /// </summary>
        static readonly Dictionary<string, string> _lockedFor = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are the normalised path, then "|", then the brief reason. When Add returns false,
        /// that pair has already been shown once.
        /// </summary>
        static readonly HashSet<string> _seatWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// UI callbacks. AskAlert gets the refusal text and the ask, NoteAsk also gets an action
        /// that runs the ask, and DrawingAskAlert also gets the keyed drawing path.
        /// </summary>
        public static System.Action<string, string> AskAlert;

        public static System.Action<string, string, System.Action> NoteAsk;
        public static System.Action<string, string, string> DrawingAskAlert;

        /// <summary>
        /// When Recorder is set, Alert writes only to it, and RefuseForSeat skips every note and
        /// ask window.
        /// </summary>
        public static System.Action<string> Recorder;
        public static System.Action<string> NoteAlert;

        public static void MarkWarned(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            // Falls back to the raw path when Normalize returns null.
            lock (Gate) _warned.Add(DrawingPath.Normalize(path) ?? path);
        }

        public static bool WasWarned(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            lock (Gate) return _warned.Contains(DrawingPath.Normalize(path) ?? path);
        }

        public static void ForgetWarnings()
        {
            lock (Gate) _warned.Clear();
        }

        public static void Set(string why, string twin, string path)
        {
            Set(why, null, twin, path);
        }

        public static void Set(string why, string detail, string twin, string path)
        {
            lock (Gate)
            {
                // An empty reason is stored as null, so Locked reads false.
                _why = string.IsNullOrEmpty(why) ? null : why;
                _detail = detail;
                _twin = twin;
                _path = path;
            }
            // The handler is copied and called outside the lock, so a listener may read the
            // properties or call Set. A listener's exception is noted and not passed on.
            var handler = Changed;
            if (handler != null)
            {
                try { handler(path, string.IsNullOrEmpty(why) ? null : why); }
                catch (Exception ex) { Fault.Note("DrawingLock.Changed — a listener threw", ex); }
            }
        }

        public static void Remember(string projectId, string path, bool locked)
        {
            if (string.IsNullOrEmpty(path)) return;
            string key = DrawingPath.Normalize(path) ?? path;
            lock (Gate)
            {
                // Recording a lock without a project id removes the entry, the same as recording
                // that the drawing is unlocked.
                if (locked && !string.IsNullOrEmpty(projectId)) _lockedFor[key] = projectId;
                else _lockedFor.Remove(key);
            }
        }

        public static bool LockedBefore(string projectId, string path)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(projectId)) return false;
            string key = DrawingPath.Normalize(path) ?? path;
            // A match needs the same project id, compared ordinally. The same path locked for
            // another project reads as not locked before.
            lock (Gate)
                return _lockedFor.TryGetValue(key, out string recorded)
                    && string.Equals(recorded, projectId, StringComparison.Ordinal);
        }

        public static void ForgetVerdicts()
        {
            lock (Gate) _lockedFor.Clear();
        }

        public static event Action<string, string> Changed;

        /// <summary>
        /// Clear also raises Changed, with a null path and a null reason.
        /// </summary>
        public static void Clear() { Set(null, null, null, null); }

        public static string Detail { get { lock (Gate) return _detail; } }
        public static string Why { get { lock (Gate) return _why; } }
        public static string Twin { get { lock (Gate) return _twin; } }
        public static string Path { get { lock (Gate) return _path; } }
        public static bool Locked { get { return Why != null; } }

        public static bool LockedHere()
        {
            string why; string path;
            // Both fields are read under one lock so they belong to the same Set call.
            lock (Gate) { why = _why; path = _path; }
            if (why == null) return false;
            try
            {
                var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (d == null) return false;
                // A lock with a recorded path applies only when that drawing is active. An empty
                // path makes it apply to whichever drawing is active.
                if (!string.IsNullOrEmpty(path) && !DrawingPath.Same(d.Name, path))
                    return false;
            }
            catch { }
            // Also reached when the host lookup throws, so an error counts as locked here.
            return true;
        }

        public static string Line(string what, string why)
        {
            string act = ActWords(what);
            string w = (why ?? "").Trim();
            // For example, Line("move tree", "") gives "Move Tree: refused in this drawing:
            // nothing was changed."
            if (w.Length == 0) w = "refused in this drawing: nothing was changed.";
            return act + ": " + w;
        }

        public static string ActWords(string what)
        {
            string w = (what ?? "").Trim();
            if (w.Length == 0) return "This act";
            // Empty runs are dropped, so repeated spaces collapse to a single space in the result.
            var parts = w.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                // Only a lowercase first letter is raised and the rest of the word is kept as it
                // is, so "set iD" becomes "Set ID".
                if (parts[i].Length > 0 && char.IsLower(parts[i][0]))
                    parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            }
            return string.Join(" ", parts);
        }

        public static string LastRefusal { get { lock (Gate) return _lastRefusal; } }

        public static bool Refuse(string what)
        {
            string why; string path;
            lock (Gate) { why = _why; path = _path; }
            // With no lock set, the seat checks alone decide.
            if (why == null) return RefuseForSeat(what);
            try
            {
                var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The act is allowed when a different drawing is active. A missing active document
                // or a failed lookup still refuses.
                if (d != null && !string.IsNullOrEmpty(path) && !DrawingPath.Same(d.Name, path))
                    return false;
            }
            catch { }
            string line = Line(what, why);
            // LastRefusal keeps the bare reason, not the formatted line.
            lock (Gate) _lastRefusal = why;
            try { Fault.Act(line); } catch { }
            Alert(why);
            return true;
        }

        static bool RefuseForSeat(string what)
        {
            string seat = null;
            string path = null;
            // Seat checks run only when ManySeats.On is set.
            if (!ManySeats.On) return false;
            try
            {
                var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (d == null) return false;
                path = d.Name;
                // The job reason for this act is checked first, and the drawing's reason only when
                // that returns null. No reason from either lets the act go on.
                seat = SeatDoor.JobWhy(what) ?? SeatDoor.DrawingWhy(d.Name, d.IsReadOnly);
                if (seat == null) return false;
                lock (Gate) _lastRefusal = seat;
                // The refusal line goes to the command line first, whether or not the pair was
                // already shown.
                try { d.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + Line(what, seat) + "\n"); }
                catch { }
            }
            catch (Exception ex)
            {
                Fault.Note("DrawingLock.RefuseForSeat — the seat's verdict was not read; the act goes on as before", ex);
                return false;
            }
            try { Fault.Act(Line(what, seat)); } catch { }
            bool asked;
            string brief;
            try { brief = SeatDoor.JobWhy() ?? seat; }
            catch { brief = seat; }
            // asked is true when this path and brief pair has been seen before. The first refusal
            // gets a note and repeats get an ask window.
            lock (Gate) asked = !_seatWarned.Add((DrawingPath.Normalize(path) ?? path ?? "") + "|" + brief);
            JobAskDoor.Reading jobRead = null;
            try
            {
                // A job reading is taken only while a job reason exists.
                if (SeatDoor.JobWhy() != null) jobRead = JobAskDoor.Now();
            }
            catch { jobRead = null; }
            var ask = AskAlert;
            DrawingAsk.Reading drawingRead = null;
            string keyedPath = null;
            // A drawing reading is taken only when there is no job reading. Both can end up null.
            if (jobRead == null)
            {
                try
                {
                    keyedPath = DrawingPath.Saved(path);
                    drawingRead = DrawingAsk.Now(keyedPath);
                }
                catch { drawingRead = null; }
            }
            var drawingAsk = DrawingAskAlert;
            var noteAsk = NoteAsk;
            // The first time, a note carrying the ask action is shown, preferring the job over the
            // drawing, otherwise a plain Alert. Later times show the ask window in the same order,
            // otherwise an Alert naming the command that asks.
            if (!asked)
            {
                if (jobRead != null && noteAsk != null && Recorder == null)
                {
                    try { noteAsk(JobAskDoor.RefusalWithAsk(seat, jobRead), jobRead.Ask, () => JobAskDoor.AskNow()); }
                    catch (Exception ex) { Fault.Note("DrawingLock — the refusal's note", ex); }
                }
                else if (drawingRead != null && drawingRead.Asks && noteAsk != null && Recorder == null)
                {
                    // The action is captured and runs later, when the user takes the ask from the
                    // note.
                    string keyed = keyedPath;
                    try
                    {
                        noteAsk(DrawingAsk.RefusalWithAsk(seat, drawingRead), drawingRead.Ask,
                            () => DrawingAsk.AskFor(Data.Db.CurrentProjectId(), keyed, out bool askedOut));
                    }
                    catch (Exception ex) { Fault.Note("DrawingLock — the refusal's note (a drawing)", ex); }
                }
                else Alert(seat);
            }
            else if (jobRead != null && ask != null && Recorder == null)
            {
                try { ask(JobAskDoor.RefusalWithAsk(seat, jobRead), jobRead.Ask); }
                catch (Exception ex) { Fault.Note("DrawingLock — the refusal's ask window", ex); Alert(seat); }
            }
            else if (drawingRead != null && drawingRead.Asks && drawingAsk != null && Recorder == null)
            {
                try { drawingAsk(DrawingAsk.RefusalWithAsk(seat, drawingRead), drawingRead.Ask, keyedPath); }
                catch (Exception ex) { Fault.Note("DrawingLock — the refusal's ask window (a drawing)", ex); Alert(seat); }
            }
            else if (drawingRead != null)
                Alert(DrawingAsk.RefusalWithAsk(seat, drawingRead)
                    + (drawingRead.Asks ? " (LSASKDWG asks.)" : ""));
            else
                Alert(jobRead == null ? seat
                    : JobAskDoor.RefusalWithAsk(seat, jobRead) + " (LSASKJOB asks.)");
            // Once a seat reason is found, the act is refused even if every note or window failed.
            return true;
        }

        public static void Warn(string door)
        {
            string why; string path;
            lock (Gate) { why = _why; path = _path; }
            // Without a lock there is nothing to warn about.
            if (why == null) return;
            try
            {
                var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (d != null && !string.IsNullOrEmpty(path) && !DrawingPath.Same(d.Name, path))
                    return;
            }
            catch { }
            // The warning is shown once per drawing path until ForgetWarnings clears the record.
            if (WasWarned(path)) return;
            MarkWarned(path);
            try { Fault.Act((door ?? "door") + " › opened over a locked drawing — " + why); }
            catch { }
            // With door null, the text ends "The window opens to read. Nothing in it changes this
            // drawing."
            Alert(why + "\n\n" + (door ?? "The window") +
                " opens to read. Nothing in it changes this drawing.");
        }

        public static bool Tell(string sentence, string drawing)
        {
            if (string.IsNullOrEmpty(sentence)) return false;
            try { Fault.Act("place › refused — " + sentence); } catch { }
            // The refusal is logged every time. True is returned only when the alert was actually
            // shown.
            if (WasWarned(drawing)) return false;
            MarkWarned(drawing);
            Alert(sentence);
            return true;
        }

        static void Alert(string text)
        {
            var rec = Recorder;
            if (rec != null)
            {
                try { rec(text); } catch { }
                return;
            }
            try
            {
                var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Each blank-line pair becomes one space, so the text stays on one command line.
                if (d != null)
                    d.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + (text ?? "").Replace("\n\n", " ") + "\n");
            }
            catch { }
            var note = NoteAlert;
            if (note != null)
            {
                try
                {
                    // A note that succeeds ends the alert. A missing or throwing note falls
                    // through to the dialog, which is then shown in addition to the command-line
                    // text.
                    note(text);
                    return;
                }
                catch (Exception ex) { Fault.Note("DrawingLock — the note card", ex); }
            }
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowAlertDialog(Brand.Product + "\n\n" + text); }
            catch { }
        }
    }
}
