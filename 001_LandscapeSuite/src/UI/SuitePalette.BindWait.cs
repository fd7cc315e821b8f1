/*
 * Connects the palette to the shared-seat and comment machinery. StartSeats runs once to assign
 * delegates on static hooks (SeatLook, WhoIsIn, SafeDwg, DrawingLock, the comment windows) and to
 * subscribe to AutoCAD document events. _frontSince is shared by those hooks: it maps each saved
 * drawing path to the moment it came to the front, and JudgedHere checks that time against
 * _problemsAt. Each look result is queued to the UI thread and handled in OnLooked, which updates
 * counts, pins and notes, lets Health move kept comments to To Check, and repaints Health only
 * when the held-row signature changes. Waiting binds are checked at the next AutoCAD Idle after a
 * drawing opens or activates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

#pragma warning disable CA1416 // this lives in a Windows-only AutoCAD add-in

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        /// <summary>
        /// Assigns every hook and event handler this palette answers. Each hook is a delegate, so
        /// calling this twice would replace the delegates but add the event handlers again; the
        /// whole setup sits in one try so a failure is noted rather than thrown.
        /// </summary>
        private void StartSeats()
        {
            try
            {
                // Reports the active drawing's saved path and when it was first seen in front; no
                // document or an unsaved one gives an empty path and a null time.
                SeatLook.InFront = () =>
                {
                    Document d = Autodesk.AutoCAD.ApplicationServices.Core
                        .Application.DocumentManager.MdiActiveDocument;
                    string path = d == null ? null : DrawingPath.Saved(d.Name);
                    if (path == null) return new KeyValuePair<string, DateTime?>("", null);
                    DateTime since;
                    // Every read and write of _frontSince, here and in the document events and
                    // JudgedHere, takes this lock so the shared map stays consistent.
                    lock (_frontSince)
                    {
                        // A path not yet recorded, such as a drawing opened before this ran, is
                        // stamped now on its first query, so later calls return that same stamp.
                        if (!_frontSince.TryGetValue(path, out since))
                        {
                            since = SeatClock.Now; _frontSince[path] = since;
                        }
                    }
                    return new KeyValuePair<string, DateTime?>(path, since);
                };
                WhoIsIn.OpenHere = p =>
                {
                    // Any exception while finding the document counts as "not open here".
                    try { return DrawingFactsReader.OpenDocFor(p) != null; } catch { return false; }
                };
                WhoIsIn.HoldsHere = p =>
                {
                    try
                    {
                        Document d = DrawingFactsReader.OpenDocFor(p);
                        // Holding means open here and not read-only; an exception counts as not
                        // holding.
                        return d != null && !d.IsReadOnly;
                    }
                    catch { return false; }
                };
                // The people list is read only when many seats are on; otherwise the hook returns
                // null.
                SafeDwg.PeopleNow = () => ManySeats.On
                    ? People.ReadAll(Db.ProjectFileOf(Db.CurrentProjectId()))
                    : null;
                SeatLook.Looked += r =>
                {
                    // BeginInvoke queues OnLooked on the palette's dispatcher and returns at once;
                    // a failure to queue is dropped.
                    try { Dispatcher.BeginInvoke(new Action(() => OnLooked(r))); } catch { }
                };
                // The Looked handler is attached before Start, so any look that Start raises
                // already finds it.
                SeatLook.Start();
                CommentPins.Wire();
                CommentContextMenu.Register();
                CommentPins.OpenCard = n => CommentPinCard.Show(Resources, n);
                ActCommands.TypedComments = n => CommentsWindow.Open(n);
                ActCommands.CommentCard = OpenCommentCard;
                CommentsWindow.Send = SendToDrawing;
                ReadingStatusPane.Say = Log;
                DrawingLock.AskAlert = RefusalWithAsk;
                // A plain lock alert becomes a "lock" note with no link and no action.
                DrawingLock.NoteAlert = t => NoteHome.Say("lock", Brand.Product, t, "",
                    null, null);
                // The refusal's note gains the one button that places the ask.
                DrawingLock.NoteAsk = (t, link, act) => NoteHome.Say("lock", Brand.Product, t, "", link,
                    () => { try { act(); JobsWindow.RefreshIfOpen(); ReadingStatusPane.Update(); }
                            catch (Exception e) { Fault.Note("SuitePalette — the refusal note's ask", e); } });
                StartKeepAsComment();
                StartBindWait();
                StartDrawingAsks();
                // A tab's comment count leads to the project's comments.
                TabPainter.CommentsDoor = path =>
                {
                    try { CommentsWindow.Open(0, path); }
                    catch (Exception e) { Fault.Note("SuitePalette — the tab's comment count", e); }
                };
                // Restamps the front time to now when a saved drawing opens with many seats on, so
                // JudgedHere waits for a Health run after this opening, then logs who else has the
                // drawing.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += (s, e) =>
                {
                    try
                    {
                        if (!ManySeats.On || e.Document == null) return;
                        string path = DrawingPath.Saved(e.Document.Name);
                        if (path == null) return;
                        lock (_frontSince) _frontSince[path] = SeatClock.Now;
                        string pf = Db.ProjectFileOf(Db.CurrentProjectId());
                        WhoIsIn.Fact fact = WhoIsIn.Read(path,
                            string.IsNullOrEmpty(pf) ? null : People.ReadAll(pf));
                        string line = WhoIsIn.OpenedLine(
                            Path.GetFileNameWithoutExtension(path) ?? "", fact);
                        // OpenedLine returns null when there is nothing to say; only a real line
                        // is logged and passed on to OpenedHeldElsewhere.
                        if (line != null) { Log(line); OpenedHeldElsewhere(path, line); }
                    }
                    catch (Exception ex) { Fault.Note("SuitePalette — who has the drawing just opened", ex); }
                };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += (s, e) =>
                {
                    try
                    {
                        string path = e.Document == null ? null : DrawingPath.Saved(e.Document.Name);
                        // Dropping the stamp on close means a reopened drawing is judged from its
                        // new opening, not an old time.
                        if (path != null) lock (_frontSince) _frontSince.Remove(path);
                    }
                    catch { }
                };
            }
            catch (Exception e) { Fault.Note("SuitePalette.StartSeats2", e); }
        }

        /// <summary>
        /// The card for a comment being written: kept, asked again, a spot to add, or held
        /// on a Health row — told back to the command as a number and the line to print.
        /// </summary>
        private Tuple<int, string> OpenCommentCard(CommentDraft draft)
        {
            // Shows the comment card modally and turns its outcome into a code: 1 kept, 2 ask
            // again, 3 add a spot, 4 held on a Health row, 0 closed otherwise or failed.
            try
            {
                CommentWindow w = new CommentWindow(draft);
                SnapshotUi.OwnByAutoCad(w);
                w.ShowDialog();
                switch (w.Result)
                {
                    case CommentWindow.Outcome.Kept:
                        Comment kept = w.Kept;
                        // LastKept gets the comment's number, or null when no comment was
                        // returned.
                        ActCommands.LastKept = kept == null ? null : kept.No;
                        // An immediate look pushes the new comment to counts and pins now; its
                        // failure is ignored.
                        try { SeatLook.Look(); } catch { }
                        // For a comment kept for nobody in particular with one spot on drawing
                        // Site.dwg the line reads "<No> kept for Anyone · Site · everyone on the
                        // project sees it…".
                        return Tuple.Create<int, string>(1, kept.No + " kept for "
                            + (string.IsNullOrEmpty(kept.For) ? "Anyone" : kept.ForName) + " · "
                            + (kept.Spots.Count > 0 ? Path.GetFileNameWithoutExtension(kept.Spots[0].Drawing) + " · " : "")
                            + "everyone on the project sees it within about 10 s · the drawing was not touched.");
                    case CommentWindow.Outcome.Again:
                        return Tuple.Create<int, string>(2, null);
                    case CommentWindow.Outcome.AddSpot:
                        return Tuple.Create<int, string>(3, null);
                    case CommentWindow.Outcome.Held:
                        // LastHeld is 0 when the card returned no held comment.
                        ActCommands.LastHeld = w.Held == null ? 0 : w.Held.Number;
                        try { SeatLook.Look(); } catch { }
                        // Code 4 returns the line HealthComment.HeldWords builds for the held
                        // comment.
                        return Tuple.Create<int, string>(4, LandscapeSuite.Core.Comments.HealthComment.HeldWords(w.Held));
                    default:
                        return Tuple.Create<int, string>(0, null);
                }
            }
            catch (Exception e)
            {
                // Any failure, including one in building the kept line, is noted and reported as
                // code 0.
                Fault.Note("SuitePalette — the comment card", e);
                return Tuple.Create<int, string>(0, null);
            }
        }

        /// <summary>
        /// A refusal that offers the ask: pressed, the ask is placed and its outcome logged.
        /// </summary>
        private void RefusalWithAsk(string text, string askWord)
        {
            // The stay button is relabelled "Not Now"; only a true dialog result places the ask,
            // while false or null returns with nothing done.
            AskWindow w = new AskWindow(Resources, Brand.Product, null, askWord);
            w.Para(text);
            w.Stay.Content = "Not Now";
            SnapshotUi.OwnByAutoCad(w);
            if (!w.ShowDialog().GetValueOrDefault()) return;
            // The ask's outcome text is logged and the jobs window, if open, is refreshed.
            string said = JobAskDoor.AskNow();
            Log("seat › " + said);
            JobsWindow.RefreshIfOpen();
        }

        /// <summary>
        /// Sends a suite command to the active drawing's command line, or handles the one case that
        /// can run without a drawing.
        /// </summary>
        private void SendToDrawing(string cmd)
        {
            try
            {
                Document d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (d == null)
                {
                    // LSCOMMENTGO runs directly with no document and its result is logged; any
                    // other command is only reported as needing a drawing.
                    if (cmd == "LSCOMMENTGO") Log(CommentGo.Go(null));
                    else Log(cmd + " needs a drawing open.");
                    return;
                }
                // Mark is called before the string is queued.
                QueuedCommand.Mark();
                d.SendStringToExecute("\u0003\u0003_." + cmd + " ", true, false, true);
                // Focus goes to the drawing view so the queued command receives input; a failure
                // here is ignored.
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
            catch (Exception e) { Fault.Note("SuitePalette — " + cmd + " was not sent", e); }
        }

        /// <summary>
        /// What a look brought: counts on the ribbon and the tabs, pins, the Comments list,
        /// and a note for any comment that is new for this person.
        /// </summary>
        private void OnLooked(SeatLook.Result r)
        {
            // Each stage has its own try, so a failure in bind checks, kept rows or Health does
            // not stop the counts and notes below.
            if (r == null) return;
            try { ReadingStatusPane.Update(); } catch { }
            try { BindWaitLook(); }
            catch (Exception e) { Fault.Note("SuitePalette — the waiting binds at the look", e); }
            try { SeeKeptRows(r); }
            catch (Exception e) { Fault.Note("SuitePalette — the kept rows at the look", e); }
            try { HoldsAtLook(r); }
            catch (Exception e) { Fault.Note("SuitePalette — Health after the comments changed", e); }
            try
            {
                RibbonTab.SetCommentsCount(r.ForYouCount, r.OpenCount, ManySeats.On);
                // Counts open comments per drawing, case-insensitively, each comment once per
                // drawing: an open comment with spots on A, A and B adds 1 to A and 1 to B.
                Dictionary<string, int> perDrawing = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (Comment c in r.Comments)
                {
                    if (!c.Open) continue;
                    HashSet<string> counted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (CommentSpot spot in c.Spots)
                    {
                        // Spots with no drawing are skipped; a second spot on a drawing already
                        // counted for this comment fails HashSet.Add and is skipped.
                        if (string.IsNullOrEmpty(spot.Drawing) || !counted.Add(spot.Drawing)) continue;
                        int had;
                        // TryGetValue leaves had at 0 for a drawing not yet counted.
                        perDrawing.TryGetValue(spot.Drawing, out had);
                        perDrawing[spot.Drawing] = had + 1;
                    }
                }
                TabPainter.SetCommentCounts(perDrawing);
                CommentPins.Refresh();
                CommentsWindow.Refresh();
                NoteHome.Sweep();
                // One new comment gets a detailed note; a comment in ToCheck has come back, named
                // after the suite when it saw the fix, otherwise after the fixer.
                if (r.NewForYou.Count == 1)
                {
                    Comment m = r.NewForYou[0];
                    bool back = m.State == CommentState.ToCheck;
                    string who = back ? (m.SeenBySuite ? "The suite" : m.FixerName) : m.WriterName;
                    string where = m.Spots.Count > 0 ? Path.GetFileNameWithoutExtension(m.Spots[0].Drawing) : "";
                    int number = m.Number;
                    // The body shows the fixer's response in quotes when there is one, otherwise
                    // the title cut to 60, or 70 for a new comment; the button opens that
                    // comment's number.
                    NoteHome.Say("comments",
                        Brand.Product + " · " + (back ? "a comment comes back to you" : "a comment for you"),
                        who + ", on " + where + ": " + (back
                            ? "fixed · " + (string.IsNullOrEmpty(m.Response) ? m.Title(60) : "\"" + m.Response + "\"")
                            : m.Title(70)),
                        m.No + (back ? " · yours to check" : m.BeforeIssue ? " · must be done before the next issue" : " · To Fix"),
                        "Open " + m.No,
                        () => CommentsWindow.Open(number, null));
                }
                else if (r.NewForYou.Count > 1)
                {
                    // Several new comments get one summary listing at most five numbers, and its
                    // button opens the first of them.
                    NoteHome.Say("comments", Brand.Product + " · comments for you",
                        r.NewForYou.Count.ToString() + " comments are for you on " + r.Code + ".",
                        string.Join(", ", r.NewForYou.Take(5).Select(x => x.No).ToArray()),
                        "Open Comments",
                        () => CommentsWindow.Open(r.NewForYou[0].Number, null));
                }
                AskNotes(r);
                DrawingAskNotes(r);
                // The jobs window is refreshed only when the look carried ask-related news.
                if (r.NewAsks.Count > 0 || r.Asks.Count > 0 || r.TookBack.Count > 0 || r.NotNow != null || r.NewAnswer != null)
                    JobsWindow.RefreshIfOpen();
                // A handover is both logged and noted under the project's subject, with the jobs
                // window refreshed after.
                if (!string.IsNullOrEmpty(r.HandedOverBy))
                {
                    string said = r.HandedOverBy + " handed " + r.Code + " over to you: it is yours to write now (your copy is the newest).";
                    Log("seat › " + said);
                    NoteHome.Say(NoteHome.ProjectSubject(r.Code), Brand.Product + " · " + r.Code, said, "", null, null,
                        () => JobAskDoor.Now() == null);
                    JobsWindow.RefreshIfOpen();
                }
            }
            catch (Exception e) { Fault.Note("SuitePalette.OnLooked", e); }
        }

        /// <summary>
        /// One Health row for the comments that concern this person: to check, to fix,
        /// and how many are waiting on others.
        /// </summary>
        private void CommentHealthProblems(ProblemList list)
        {
            // Builds at most one Health row; nothing is added when many seats are off.
            if (!ManySeats.On) return;
            SeatLook.Result r = SeatLook.Last;
            string pid = Db.CurrentProjectId();
            List<Comment> all;
            // The last look is reused only when it was for the current project; otherwise the
            // store is read, and with no project file the list is empty.
            if (r != null && r.Pid == pid) all = r.Comments;
            else
            {
                string pf = Db.ProjectFileOf(pid);
                all = string.IsNullOrEmpty(pf) ? new List<Comment>() : CommentStore.ReadAll(pf);
            }
            string me = Seat.Id;
            List<Comment> toCheck = all.Where(c => CommentStore.ForYouToCheck(c, me)).ToList();
            List<Comment> toFix = all.Where(c => CommentStore.ForYouToFix(c, me)).ToList();
            // Open comments that are not this seat's count as waiting on others.
            int others = all.Count(c => c.Open && !CommentStore.ForYou(c, me));
            // When there is nothing to check, to fix or waiting, no row is added.
            if (toCheck.Count + toFix.Count + others == 0) return;
            List<string> parts = new List<string>();
            // Each part names at most three comments, e.g. "2 to check (<No>, the suite saw it
            // fixed, <No>, <name> fixed it)"; First falls back to "someone" for an empty name.
            if (toCheck.Count > 0)
                parts.Add(toCheck.Count.ToString() + " to check (" + string.Join(", ", toCheck.Take(3)
                    .Select(c => c.No + (c.SeenBySuite ? ", the suite saw it fixed" : ", " + First(c.FixerName) + " fixed it"))
                    .ToArray()) + ")");
            if (toFix.Count > 0)
                parts.Add(toFix.Count.ToString() + " to fix (" + string.Join(", ", toFix.Take(3)
                    .Select(c => c.No + (c.From == "client" ? ", from the client" : ", from " + First(c.WriterName)))
                    .ToArray()) + ")");
            if (others > 0)
                parts.Add(others.ToString() + " waiting on others");
            // What counts only the comments to check and to fix, while Text also carries the
            // waiting count.
            list.Add(new Problem
            {
                Producer = "comments",
                Key = "comments:people",
                Sev = Severity.Know,
                Rank = 90,
                Icon = "◇",
                Family = "setup",
                Subject = "Comments From People",
                What = (toCheck.Count + toFix.Count).ToString() + " for you",
                Text = "Comments From People — " + string.Join(" · ", parts.ToArray()),
                Fix = "Open Comments",
                FixDoor = "comments:open",
                FixWord = "Open Comments",
                NoteAct = true,
                Locates = LandscapeSuite.Core.Locates.Nowhere
            });
        }

        private void StartKeepAsComment()
        {
            // Opens the given show in the Health window when one is named and a window with a door
            // exists, then always sends LSCOMMENTKEEP, even if that first step failed.
            ProjectHealthWindow.KeepAsComment = show =>
            {
                try
                {
                    ProjectHealthWindow hw = HealthWindow;
                    if (!string.IsNullOrEmpty(show) && hw != null && hw.OpenDoor != null)
                        hw.OpenDoor(show);
                }
                catch (Exception e) { Fault.Note("SuitePalette — Keep as a Comment's Show", e); }
                SendToDrawing("LSCOMMENTKEEP");
            };
            LandscapeSuite.Core.Comments.HealthComment.Kept = (key, no) =>
            {
                // After a row is kept as a comment, AfterHealthChange is queued on the dispatcher;
                // failures both in queueing and in the change are noted separately.
                try { Dispatcher.BeginInvoke(new Action(() => { try { AfterHealthChange(); } catch (Exception e) { Fault.Note("SuitePalette — Health after a row was kept as a comment", e); } })); }
                catch (Exception e) { Fault.Note("SuitePalette — the row kept as a comment", e); }
            };
            ProjectHealthWindow.OpenComment = n =>
            {
                // Opens the comment by number.
                try { CommentsWindow.Open(n); }
                catch (Exception e) { Fault.Note("SuitePalette — Open C-… from Health", e); }
            };
        }

        /// <summary>
        /// The rows the comments hold down for this seat's Health: null when many seats
        /// are off, no project is current, or the read fails.
        /// </summary>
        internal Func<string, string, LandscapeSuite.Core.Comments.HealthComment.Hold> HoldsNow()
        {
            try
            {
                // Null means no holds: many seats off, no current project, or any exception.
                if (!ManySeats.On) return null;
                string pid = Db.CurrentProjectId();
                if (string.IsNullOrEmpty(pid)) return null;
                SeatLook.Result r = SeatLook.Last;
                List<Comment> all;
                // The last look is reused when it is for this project; otherwise the store is
                // read, and a missing or unnamed project file gives a null list.
                if (r != null && r.Pid == pid) all = r.Comments;
                else
                {
                    string pf = Db.ProjectFileOf(pid);
                    all = string.IsNullOrEmpty(pf) || !File.Exists(pf)
                        ? null : CommentStore.ReadAll(pf);
                }
                // HealthComment.Holds builds the delegate from the list and this seat's id.
                return LandscapeSuite.Core.Comments.HealthComment.Holds(all, Seat.Id);
            }
            catch (Exception e) { Fault.Note("SuitePalette — the rows the comments hold", e); return null; }
        }

        /// <summary>
        /// The held set is derived from (number, state, row, row in) — anything else on a
        /// comment moves nothing here.
        /// </summary>
        private static string HoldSig(IEnumerable<Comment> all)
        {
            // Comments with no Row are left out. A comment numbered 7 in state value 2, row "r",
            // row-in "a.dwg" adds "7:2:r|a.dwg;". Order matters, so the same comments in another
            // order give a different signature and one extra repaint.
            StringBuilder sb = new StringBuilder();
            if (all != null) foreach (Comment c in all)
                if (c != null && !string.IsNullOrEmpty(c.Row))
                    sb.Append(c.Number).Append(':').Append((int)c.State).Append(':')
                      .Append(c.Row).Append('|').Append(c.RowIn).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// What a look brought that changes the problem list: the tab's count, and a
        /// Health window that is open. Looks that change nothing held are passed over.
        /// </summary>
        private void HoldsAtLook(SeatLook.Result r)
        {
            string sig = HoldSig(r == null ? null : r.Comments);
            // An unchanged signature ends here, so looks that move nothing held never repaint
            // Health.
            if (sig == _holdSig) return;
            // The signature is saved before the project check, so a look with no project or
            // problem list still counts as seen.
            _holdSig = sig;
            Project p = Db.GetCurrentProject();
            if (p == null || _problems == null) return;
            // Count on the tab; a window already open is painted on the spot.
            CountHealth(_problems);
            // _health non-null means a Health window is open, which is repainted with the
            // recounted list.
            if (_health != null) PaintHealth(p, _problems);
        }

        /// <summary>
        /// An open comment kept on a Health row whose row is gone, where this seat may judge
        /// it, goes to To Check; Done stays a person's.
        /// </summary>
        private void SeeKeptRows(SeatLook.Result r)
        {
            // Moves a kept comment to To Check only after its row has been seen once and then goes
            // missing, and only where this seat may judge the row.
            if (r == null || _problems == null || !ManySeats.On) return;
            List<Problem> rows = _problems.All();
            HashSet<string> muted = null;
            foreach (Comment c in r.Comments)
            {
                // Closed comments and comments not kept on a Health row are skipped.
                if (c == null || !c.Open || string.IsNullOrEmpty(c.Row)) continue;
                if (!JudgedHere(r.Pid, c.RowIn)) continue;
                // The key pairs project id and comment number, written culture-invariant, so the
                // same number in two projects never shares a seen-flag.
                string key = r.Pid + "|" + c.Number.ToString(CultureInfo.InvariantCulture);
                bool found = RowFound(rows, c.Row, c.RowIn);
                // A row still present is remembered in _keptSeen; that memory is what SeesItFixed
                // later uses to tell "gone after being seen" from "never seen".
                if (found) { _keptSeen.Add(key); continue; }
                // The mute set is built lazily, once per look, only when a row is missing.
                if (muted == null)
                    muted = new HashSet<string>(MuteKeys(), StringComparer.Ordinal);
                // The decision is Health's own, in HealthComment.SeesItFixed.
                if (LandscapeSuite.Core.Comments.HealthComment.SeesItFixed(c, found, true, _keptSeen.Contains(key), _checksFailed == 0, muted.Contains(c.Row)))
                {
                    // The seen-flag is cleared so the same comment is not moved twice.
                    _keptSeen.Remove(key);
                    string told = LandscapeSuite.Core.Comments.HealthComment.SeeFixed(r.Home, c, c.Title(80));
                    string iname = string.IsNullOrEmpty(c.RowIn)
                        ? "the project's data" : Path.GetFileNameWithoutExtension(c.RowIn);
                    // A null from SeeFixed is followed by this log line; a non-null result is not
                    // logged here.
                    if (told == null)
                        Log("comments › " + c.No + " goes to To Check: its Health row is gone from " + iname
                            + " (the suite saw it fixed; Done stays a person's).");
                }
            }
        }

        /// <summary>
        /// Whether this seat may judge a row: the project's own data only when the project is
        /// this seat's to write; a drawing only when it is open here for writing, belongs to
        /// the project, and Health ran after it came to the front.
        /// </summary>
        private bool JudgedHere(string pid, string path)
        {
            try
            {
                // An empty path means the project's own data: judged only when the project is
                // claimed by this seat and job writes are not denied.
                if (string.IsNullOrEmpty(path))
                    return ProjectClaim.Read(pid).Mine && !Db.DeniesJobWrites(pid);
                Document d = DrawingFactsReader.OpenDocFor(path);
                // A drawing not open here, or open read-only, is never judged.
                if (d == null || d.IsReadOnly) return false;
                bool inProject = false;
                // The drawing must match one of the project's drawings by DrawingPath.Same.
                foreach (ProjectDrawing pd in Db.GetProjectDrawings(pid))
                {
                    if (pd != null && DrawingPath.Same(pd.Path, path)) { inProject = true; break; }
                }
                if (!inProject) return false;
                // The active drawing is not judged while DrawingLock reports it locked here.
                if (ReferenceEquals(d, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument)
                    && DrawingLock.LockedHere()) return false;
                DateTime since;
                lock (_frontSince)
                {
                    // The stamp is looked up by the document's saved name, or by the given path
                    // when that is null; no stamp gives MinValue, so any Health run qualifies.
                    if (!_frontSince.TryGetValue(DrawingPath.Saved(d.Name) ?? path, out since))
                        since = DateTime.MinValue;
                }
                // Health must have run strictly after the drawing came to the front; a run at the
                // same instant does not count.
                return _problemsAt > since;
            }
            catch { return false; }
        }

        /// <summary>
        /// Keys compare ordinally. With no path, only a row with no paths of its own matches; with
        /// a path, any of the row's paths that DrawingPath.Same accepts matches.
        /// </summary>
        private static bool RowFound(List<Problem> rows, string key, string path)
        {
            foreach (Problem p in rows)
            {
                if (p == null || !string.Equals(p.Key, key, StringComparison.Ordinal)) continue;
                List<string> paths = p.AllPaths();
                if (string.IsNullOrEmpty(path))
                {
                    if (paths.Count == 0) return true;
                    continue;
                }
                foreach (string each in paths)
                    if (DrawingPath.Same(each, path)) return true;
            }
            return false;
        }

        private void StartBindWait()
        {
            // A drawing opened for writing with many seats on schedules the bind check only when
            // BindWait finds something waiting for it in the current project.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += (s, e) =>
            {
                try
                {
                    if (!ManySeats.On || e.Document == null || e.Document.IsReadOnly) return;
                    string path = DrawingPath.Saved(e.Document.Name);
                    if (path != null && BindWait.OnDrawing(Db.CurrentProjectId(), path) != null)
                        BindWaitSoon();
                }
                catch (Exception ex) { Fault.Note("SuitePalette — a waiting bind on opening", ex); }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += (s, e) =>
            {
                // Any activation with many seats on schedules the check; failures are ignored.
                try { if (ManySeats.On) BindWaitSoon(); } catch { }
            };
        }

        private void BindWaitSoon()
        {
            // The flag keeps a single Idle subscription, so several opens or activations before
            // the next Idle collapse into one check.
            if (_bindIdleArmed) return;
            _bindIdleArmed = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += BindWaitIdle;
        }

        private void BindWaitIdle(object sender, EventArgs e)
        {
            // Unsubscribing first makes the handler run once per arming; the flag is cleared
            // before the work so the work itself may arm it again.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= BindWaitIdle;
            _bindIdleArmed = false;
            try { BindWaitFront(); }
            catch (Exception ex) { Fault.Note("SuitePalette — the waiting bind at Idle", ex); }
        }

        private static bool Quiet()
        {
            try
            {
                // CMDACTIVE equal to 0 means no command is running; a failure to read it counts as
                // not quiet.
                return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")) == 0;
            }
            catch { return false; }
        }

        private static string First(string name)
        {
            // An empty short name becomes "someone".
            string n = People.Short(name);
            return n.Length > 0 ? n : "someone";
        }
    }
}
