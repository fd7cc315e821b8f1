using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>Bind the comments waiting on the active drawing when it is open
        /// to write here; a wait whose comments are gone is set aside. Returns whether
        /// a bind was sent.</summary>
        bool BindWaitFront()
        {
            // Binding waits until the palette is quiet, so the bind command is not pushed into the
            // drawing while other work is going on.
            if (!ManySeats.On || !Quiet()) return false;
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // A read-only drawing cannot take the bind, so the wait stays until the drawing is
            // open to write.
            if (doc == null || doc.IsReadOnly) return false;
            string path = DrawingPath.Saved(doc.Name);
            if (path == null) return false;
            string pid = Db.CurrentProjectId();
            BindWait.Entry e = BindWait.OnDrawing(pid, path);
            if (e == null) return false;

            List<Comment> comments = WaitingComments(pid, e);
            // A wait whose comments are all gone, deleted or no longer on this drawing, is removed
            // so it is not tried again on every tick.
            if (comments.Count == 0)
            {
                BindWait.Remove(pid, path);
                return false;
            }
            Drawing.CommentBind.Next = comments;
            // A wait with no letter binds under "X".
            Drawing.CommentBind.NextLetter = string.IsNullOrEmpty(e.Letter) ? "X" : e.Letter;
            Log("comments › " + System.IO.Path.GetFileNameWithoutExtension(path) + " is free: binding "
              + string.Join(", ", System.Linq.Enumerable.ToArray(
                  System.Linq.Enumerable.Select(comments, delegate(Comment c) { return c.No; })))
              + " (waited since " + e.WhenUtc.ToLocalTime().ToString("HH:mm") + ").");
            SendToDrawing("LSCOMMENTBIND");
            return true;
        }

        /// <summary>The job's comments the wait is for.</summary>
        static List<Comment> WaitingComments(string pid, BindWait.Entry w)
        {
            string file = Db.ProjectFileOf(pid);
            // A job with no project file has no comments, so the wait reads as empty and
            // BindWaitFront removes it.
            if (string.IsNullOrEmpty(file)) return new List<Comment>();
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(CommentStore.ReadAll(file),
                delegate(Comment c) { return w.Numbers.Contains(c.Number)
                    && c.OnDrawing(w.Drawing, DrawingPath.Same); }));
        }

        /// <summary>On the dock's timer: mark the waits whose drawings are free — not
        /// open here, on disk, and not held by another seat — and, when quiet, bind
        /// the one on the active drawing.</summary>
        void BindWaitLook()
        {
            if (!ManySeats.On) return;
            string pid = Db.CurrentProjectId();
            if (string.IsNullOrEmpty(pid)) return;
            BindWait.MarkFree(pid, delegate(string path)
            {
                // A drawing counts as free only when all three hold: it is not open in this
                // session, the file exists, and no other seat holds it.
                return Core.DrawingFactsReader.OpenDocFor(path) == null
                    && System.IO.File.Exists(path) && !SafeDwg.HeldElsewhere(path);
            });
            if (Quiet()) BindWaitFront();
        }


        /// <summary>The job asks from a poll: a card for a new ask and for each
        /// reminder, the notes no longer true closed, and the notes for what the
        /// other seat answered.</summary>
        void AskNotes(SeatLook.Result r)
        {
            if (r == null) return;
            string title = Brand.Product + " · " + r.Code;

            if (r.NewAsks.Count > 0)
            {
                SeatAsk.Ask a = r.NewAsks[0];
                // This counts the asks from other seats still waiting for an answer, which can
                // include the ask on the card. The card shows "(+N more)" as more - 1: with more =
                // 3 it shows "(+2 more asked)".
                int more = 0;
                foreach (SeatAsk.Ask x in r.Asks)
                    if (!Seat.IsMe(x.SeatId) && !JobAsk.NotNowGiven(x)) more++;
                string line = JobAsk.NoteWords(a, r.Code);
                Log("seat › " + line + " Hand It Over: LSHANDOVER · In 10 Minutes or Not Now: LSASKANSWER.");
                AskCard(title, r.Code, a, line + " You have it open."
                    + (more > 1 ? " (+" + (more - 1) + " more asked)" : ""),
                    "Hand It Over writes your work back first.", false);
                // A new ask clears the took-back line, so an older took-back message is not left
                // standing next to a live ask.
                TookBackSaid = null;
            }
            foreach (SeatAsk.Answer ans in r.Reminders)
            {
                SeatAsk.Ask a = System.Linq.Enumerable.FirstOrDefault(r.Asks,
                    delegate(SeatAsk.Ask x) { return x.SeatId == ans.Asker && x.Utc == ans.AskUtc; });
                // A reminder whose ask is no longer in the list, because it was taken back, gets
                // no card.
                if (a == null) continue;
                string said = JobAskDoor.ReminderWords(a.Name, r.Code);
                Log("seat › " + said + ". " + JobAskDoor.SaidWords(ans) + " Hand It Over: LSHANDOVER.");
                AskCard(title, r.Code, a, said, JobAskDoor.SaidWords(ans) + " Hand It Over writes your work back first.", true);
            }
            if (r.TookBack.Count > 0)
            {
                TookBackSaid = JobAskDoor.TookBackWords(r.TookBack[0].Name, SeatClock.Now);
                Log("seat › " + TookBackSaid);
            }
            // The notes that have stopped being true: the ask was taken back or answered.
            foreach (string tag in NoteHome.Tags())
            {
                // Tags starting with "dwg+" belong to drawing asks, and DrawingAskNotes closes
                // those. Skipping them here keeps a job poll from closing drawing cards it cannot
                // see.
                if (tag.StartsWith("dwg+", StringComparison.Ordinal)) continue;   // the drawing forms' own
                bool reminder = tag.EndsWith("|remind", StringComparison.Ordinal);
                // A reminder card's tag is the ask key plus "|remind", so stripping that suffix
                // gives the key the live ask is matched on. A tag "A1|remind" is looked up as
                // "A1".
                string key = reminder ? tag.Substring(0, tag.Length - "|remind".Length) : tag;
                SeatAsk.Ask live = System.Linq.Enumerable.FirstOrDefault(r.Asks,
                    delegate(SeatAsk.Ask x) { return x.Key == key; });
                // A reminder is never closed for being answered, because a reminder exists only
                // after a Later answer. Only a missing ask or a Not Now closes it.
                bool answered = !reminder && live != null && System.Linq.Enumerable.Any(r.Said,
                    delegate(SeatAsk.Answer s) { return s.Asker == live.SeatId && s.AskUtc == live.Utc; });
                if (live == null || answered || JobAsk.NotNowGiven(live)) NoteHome.CloseTagged(tag);
            }

            string sub = NoteHome.ProjectSubject(r.Code);
            // Notes built with "gone" stay only while a job reading exists; once JobAskDoor.Now()
            // is null they are swept.
            System.Func<bool> gone = delegate { return JobAskDoor.Now() != null; };
            if (r.NotNow != null)
            {
                Log("seat › " + JobAskDoor.NotNowNote(r.NotNow) + " " + JobAskDoor.NotNowNote2(r.Code));
                NoteHome.Say(sub, title, JobAskDoor.NotNowNote(r.NotNow), JobAskDoor.NotNowNote2(r.Code),
                    "Ask Again", delegate { SendToDrawing("LSASKJOB"); },
                    delegate { JobAskDoor.Reading n = JobAskDoor.Now(); return n != null && n.PaneAsks; });
            }
            else if (r.NewAnswer != null && r.NewAnswer.IsLater)
            {
                var a = r.NewAnswer;
                Log("seat › " + JobAskDoor.LaterNote(a) + " " + JobAskDoor.LaterNote2(a, r.Code));
                NoteHome.Say(sub, title, JobAskDoor.LaterNote(a), JobAskDoor.LaterNote2(a, r.Code),
                    null, null, gone);
            }
            if (r.NewAway && r.HolderAway != null)
            {
                string said = JobAskDoor.AwayNote(r.HolderAway.Name, r.HolderAway.Beat);
                Log("seat › " + said + " Take It Over is on the Projects window.");
                NoteHome.Say(sub, title, said, JobAskDoor.AwayNote2(r.Code), "Open Projects",
                    delegate
                    {
                        try { ShowJobsWindow(); }
                        catch (Exception ex) { Fault.Note("SuitePalette — Projects from the away note", ex); }
                    },
                    delegate { JobAskDoor.Reading n = JobAskDoor.Now(); return n != null && n.Away; });
            }
            if (!string.IsNullOrEmpty(r.HolderNow))
            {
                string said = JobAskDoor.HolderNowNote(r.HolderNow, r.Code);
                Log("seat › " + said);
                NoteHome.Say(sub, title, said, "", null, null, gone);
            }
        }

        /// <summary>An ask as a note card: Hand It Over, Later, and — on the first
        /// ask — Not Now. The card stands while no job is being read.</summary>
        /// <param name="text">The question itself.</param>
        /// <param name="text2">The line under it.</param>
        /// <param name="reminder">True when this is the ask back after a Later.</param>
        void AskCard(string title, string code, SeatAsk.Ask a, string text, string text2, bool reminder)
        {
            string seat = a.SeatId;
            var acts = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Action>>
            {
                new System.Collections.Generic.KeyValuePair<string, System.Action>("Hand It Over", delegate
                    { ActCommands.HandOverTo = seat; SendToDrawing("LSHANDOVER"); }),
                new System.Collections.Generic.KeyValuePair<string, System.Action>(reminder ? JobAskDoor.LaterWords(5) : JobAskDoor.LaterWords(10), delegate
                    { AnswerAsk(seat, "later", reminder ? 5 : 10); }),
            };
            // Not Now is offered only on the first ask, so a reminder can be put off with Later or
            // handed over, but not dismissed.
            if (!reminder)
                acts.Add(new System.Collections.Generic.KeyValuePair<string, System.Action>("Not Now", delegate
                    { AnswerAsk(seat, "notnow", 0); }));
            // The card's tag is the ask key, plus "|remind" on a reminder. The stale-note sweep in
            // AskNotes depends on this exact form.
            NoteHome.Ask(Resources, NoteHome.ProjectSubject(code), a.Key + (reminder ? "|remind" : ""),
                title, text, text2, acts, delegate { return !Db.ReadingJob; });
        }

        /// <summary>A note's answer: sent into the active drawing as LSASKANSWER,
        /// or written here when no drawing is open.</summary>
        /// <param name="minutes">How long a Later keeps the ask out of sight.</param>
        /// <param name="what">The ask's drawing, when there is one.</param>
        internal void AnswerAsk(string seat, string word, int minutes, string what = null)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document doc =
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document there is nothing to carry a command, so the answer is
                // written straight into the job here. The "what" argument then decides between a
                // drawing ask and a job ask.
                if (doc == null)
                {
                    // No drawing to send it through: the answer is written here.
                    bool drawn;
                    string said = DrawingAsk.IsDrawing(what)
                        ? DrawingAsk.Answer(Db.CurrentProjectId(), what, seat, word, minutes, out drawn)
                        : JobAsk.Answer(Db.CurrentProjectId(), seat, word, minutes, out drawn);
                    Log("seat › " + said);
                    JobsWindow.RefreshIfOpen();
                    return;
                }
                // All four ActCommands fields are set before the command is sent, because the
                // command reads them when it runs, not now.
                ActCommands.AnswerTo = seat;
                ActCommands.AnswerWord = word;
                ActCommands.AnswerMinutes = minutes;
                ActCommands.AnswerWhat = what;
                // The queued command is marked before it is sent, so the mark is already in place
                // when the command arrives.
                QueuedCommand.Mark();
                // The leading apostrophe runs the command transparently, so it can go in even
                // while another command is active; the answer's details travel through ActCommands
                // because the command string carries only the command name.
                doc.SendStringToExecute("'_.LSASKANSWER ", true, false, true);
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the answer to an ask was not sent", ex);
            }
        }

        // =====================================================================
        // Asks at a drawing.
        // =====================================================================

        /// <summary>Wire the drawing asks up: which drawings are held here, the
        /// refusal with an ask on it, the tabs' ◇, and the refresh when a document
        /// becomes current.</summary>
        void StartDrawingAsks()
        {
            try
            {
                DrawingAsk.HeldHere = delegate
                {
                    var open = new System.Collections.Generic.List<string>();
                    foreach (Autodesk.AutoCAD.ApplicationServices.Document d
                        in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                    {
                        bool ro;
                        // A document whose read-only state cannot be read is treated as read-only,
                        // so it is not claimed as held here.
                        try { ro = d.IsReadOnly; } catch { ro = true; }
                        if (ro) continue;
                        string p = DrawingPath.Saved(d.Name);
                        if (!string.IsNullOrEmpty(p)) open.Add(p);
                    }
                    return open;
                };

                // The refusal a drawing lock sends when an ask can go out.
                DrawingLock.DrawingAskAlert = RefusalWithDrawingAsk;

                // The door each tab's ◇ opens.
                TabPainter.AsksDoor = delegate(string path)
                {
                    try { ShowDrawingAsk(path); }
                    catch (Exception ex) { Fault.Note("SuitePalette — the tab's ◇", ex); }
                };

                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .DocumentBecameCurrent += delegate(object sender,
                        Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
                {
                    // Each step is guarded separately, so a failure in the status pane does not
                    // stop the note sweep.
                    try { if (ManySeats.On) ReadingStatusPane.Update(); } catch { }
                    try { NoteHome.Sweep(); } catch { }
                };
            }
            catch (Exception ex) { Fault.Note("SuitePalette.StartSeats4", ex); }
        }


        /// <summary>The fixed face of a drawing's note.</summary>
        static string DwgTitle(string path)
        {
            return Brand.Product + " · " + DrawingAsk.NameOf(path);
        }

        /// <summary>Whether the drawing is open here to write.</summary>
        static bool OpenToWriteHere(string path)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document d = DrawingFactsReader.OpenDocFor(path);
                return d != null && !d.IsReadOnly;
            }
            catch { return false; }
        }

        /// <summary>Whether another seat still holds the drawing.</summary>
        static System.Func<bool> StillHeldElsewhere(string path)
        {
            return delegate { return DrawingAsk.Now(path) != null; };
        }

        /// <summary>Does the ask at the drawing still stand?</summary>
        static System.Func<bool> StillAsks(string path)
        {
            return delegate
            {
                DrawingAsk.Reading now = DrawingAsk.Now(path);
                return now != null && now.Asks;
            };
        }

        /// <summary>Whether the drawing is free and not yet open here to write.</summary>
        static System.Func<bool> StillFree(string path)
        {
            // The "free" note stays up until the drawing is either taken by a seat or reopened to
            // write here, so after the reopen it clears itself.
            return delegate { return DrawingAsk.Now(path) == null && !OpenToWriteHere(path); };
        }

        /// <summary>The drawing asks from a poll: log and card for each new ask and
        /// reminder, the notes no longer true closed, the tabs' ◇ marked, and the
        /// notes for what the other seat told.</summary>
        void DrawingAskNotes(SeatLook.Result r)
        {
            if (r == null) return;
            bool prompted = r.DwgNewAsks.Count > 0 || r.DwgTold.Count > 0
                         || r.DwgTookBack.Count > 0 || r.DwgReminders.Count > 0;

            foreach (DrawingAsk.Seen s in r.DwgNewAsks)
            {
                Log("seat › " + DrawingAsk.NoteWords(s.Ask, s.Path)
                  + " Save and Close It: LSASKDWGCLOSE"
                  + " · In 10 Minutes or Not Now: LSASKANSWER.");
                DwgAskCard(s, false);
            }
            foreach (DrawingAsk.Seen s in r.DwgReminders)
            {
                string line = JobAskDoor.ReminderWords(s.Ask.Name, DrawingAsk.ShortOf(s.Path));
                Log("seat › " + line + ". " + JobAskDoor.SaidWords(s.Answer) + " Save and Close It: LSASKDWGCLOSE.");
                DwgAskCard(s, true);
            }
            foreach (DrawingAsk.Seen s in r.DwgTookBack)
                Log("seat › " + DrawingAsk.TookBackWords(s.Ask.Name, s.Path, SeatClock.Now));

            // The notes that have stopped being true.
            foreach (string tag in NoteHome.Tags())
            {
                // This is the mirror of the job-side sweep: only "dwg+" tags are looked at here,
                // and job-ask tags are left to AskNotes.
                if (!tag.StartsWith("dwg+", StringComparison.Ordinal)) continue;
                bool reminder = tag.EndsWith("|remind", StringComparison.Ordinal);
                string key = reminder ? tag.Substring(0, tag.Length - "|remind".Length) : tag;
                DrawingAsk.Seen live = r.DwgWaiting.FirstOrDefault(x => x.Ask.Key == key);
                // A reminder is kept even though it already has an answer (the Later), so
                // "answered" only closes the first card.
                bool answered = !reminder && live != null && live.Answer != null;
                if (live == null || answered || DrawingAsk.NotNowGiven(live.Ask))
                    NoteHome.CloseTagged(tag);
            }

            // The tabs' ◇ — every drawing a seat is asked for, by the drawing's path.
            try
            {
                // The map is keyed by path with case ignored, so two asks for the same drawing
                // written with different case share one ◇ mark on one tab.
                var marks = new System.Collections.Generic.Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);
                foreach (System.Linq.IGrouping<string, DrawingAsk.Seen> g
                    in r.DwgWaiting.GroupBy(x => x.Path, StringComparer.OrdinalIgnoreCase))
                    marks[g.Key] = DrawingAsk.TabWords(g.Select(x => x.Ask.Name));
                TabPainter.SetAskMarks(marks);
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the tabs' ◇", ex); }

            // What the other seat told.
            foreach (DrawingAsk.Told t in r.DwgTold)
            {
                string path = t.Path;
                string title = DwgTitle(path);
                string name = DrawingAsk.ShortOf(path);
                string subject = NoteHome.DrawingSubject(path);
                switch (t.Kind)
                {
                    case "free":
                        Log("seat › " + DrawingAsk.FreeNote(t) + " " + DrawingAsk.FreeNote2(t)
                          + " " + DrawingAsk.FreeLink(t) + ": LSASKDWGREOPEN.");
                        NoteHome.Say(subject, title, DrawingAsk.FreeNote(t), DrawingAsk.FreeNote2(t),
                            DrawingAsk.FreeLink(t), () => ReopenToWrite(path), StillFree(path));
                        break;
                    case "notnow":
                        Log("seat › " + JobAskDoor.NotNowNote(t.Answer) + " " + JobAskDoor.NotNowNote2(name));
                        NoteHome.Say(subject, title, JobAskDoor.NotNowNote(t.Answer),
                            JobAskDoor.NotNowNote2(name), "Ask Again", () =>
                            {
                                ActCommands.AskDwgPath = path;
                                SendToDrawing("LSASKDWG");
                            }, StillAsks(path));
                        break;
                    case "later":
                        Log("seat › " + JobAskDoor.LaterNote(t.Answer) + " " + JobAskDoor.LaterNote2(t.Answer, name));
                        NoteHome.Say(subject, title, JobAskDoor.LaterNote(t.Answer),
                            JobAskDoor.LaterNote2(t.Answer, name), null, null, StillHeldElsewhere(path));
                        break;
                    case "away":
                        Log("seat › " + JobAskDoor.AwayNote(t.HolderName, t.AwaySince)
                          + " " + DrawingAsk.AwayNote2(t.HolderName, path));
                        NoteHome.Say(subject, title, JobAskDoor.AwayNote(t.HolderName, t.AwaySince),
                            DrawingAsk.AwayNote2(t.HolderName, path), null, null, StillHeldElsewhere(path));
                        break;
                    case "holder":
                        Log("seat › " + JobAskDoor.HolderNowNote(t.HolderName, name));
                        NoteHome.Say(subject, title, JobAskDoor.HolderNowNote(t.HolderName, name), "",
                            null, null, StillHeldElsewhere(path));
                        break;
                    case "gone":
                        Log("seat › " + DrawingAsk.GoneNote(path));
                        NoteHome.Say(subject, title, DrawingAsk.GoneNote(path), "", null, null);
                        break;
                }
            }

            // The Drawings window is refreshed only when this poll brought something new, not on
            // every poll.
            if (prompted)
                try { DrawingsWindow.SeatsChanged(); }
                catch (Exception ex) { Fault.Note("SuitePalette — Drawings after the asks", ex); }
        }

        /// <summary>An ask at a drawing as a note card: Save and Close It, Later,
        /// and — on the first ask — Not Now.</summary>
        void DwgAskCard(DrawingAsk.Seen s, bool reminder)
        {
            string seat = s.Ask.SeatId;
            string what = s.Ask.What;
            string path = s.Path;
            var acts = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Action>>
            {
                new System.Collections.Generic.KeyValuePair<string, System.Action>("Save and Close It",
                    delegate { SaveAndCloseOnAsk(path); }),
                new System.Collections.Generic.KeyValuePair<string, System.Action>(reminder ? JobAskDoor.LaterWords(5) : JobAskDoor.LaterWords(10),
                    delegate { AnswerAsk(seat, "later", reminder ? 5 : 10, what); }),
            };
            if (!reminder)
                acts.Add(new System.Collections.Generic.KeyValuePair<string, System.Action>("Not Now",
                    delegate { AnswerAsk(seat, "notnow", 0, what); }));
            NoteHome.Ask(Resources, NoteHome.DrawingSubject(path), s.Ask.Key + (reminder ? "|remind" : ""),
                DwgTitle(path),
                reminder ? (JobAskDoor.ReminderWords(s.Ask.Name, DrawingAsk.ShortOf(path))) : DrawingAsk.NoteWords(s.Ask, path),
                reminder ? (JobAskDoor.SaidWords(s.Answer) + " " + DrawingAsk.NoteWords2(path)) : DrawingAsk.NoteWords2(path),
                acts, () => OpenToWriteHere(path));
        }

        /// <summary>From the ◇ on a tab: the same card, opened.</summary>
        void ShowDrawingAsk(string path)
        {
            SeatLook.Result r = SeatLook.Last;
            if (r == null) return;
            // The card is rebuilt from the last poll, so a ◇ clicked before any poll, or after the
            // ask is gone, does nothing.
            DrawingAsk.Seen s = r.DwgWaiting.FirstOrDefault(x => DrawingPath.Same(x.Path, path));
            // The card always opens as a first ask, with Not Now offered, even when the poll last
            // showed it as a reminder.
            if (s != null) DwgAskCard(s, false);
        }

        /// <summary>Save and Close on an ask: LSASKDWGCLOSE, sent into the drawing
        /// itself when it is still open to write here.</summary>
        void SaveAndCloseOnAsk(string path)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document d = DrawingFactsReader.OpenDocFor(path);
                // The drawing may have been closed or reopened read-only since the card appeared,
                // so it is checked again at the moment of the click.
                if (d == null || d.IsReadOnly)
                {
                    Log("seat › " + DrawingAsk.ShortOf(path)
                      + " is not open to write here any more: nothing was closed.");
                    return;
                }
                ActCommands.CloseAskPath = path;
                QueuedCommand.Mark();
                // The two Ctrl+C characters cancel any command already running in that drawing, so
                // the close command starts from an empty prompt instead of being read as input to
                // something half done.
                d.SendStringToExecute("\x03\x03_.LSASKDWGCLOSE ", true, false, true);
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
                catch { }
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — Save and Close It was not sent", ex);
            }
        }

        /// <summary>Reopen the drawing to write: through the active drawing as
        /// LSASKDWGREOPEN when there is one; otherwise opened here unless something
        /// stands in the way.</summary>
        void ReopenToWrite(string path)
        {
            try
            {
                // When a drawing is active, the reopen goes through a command in that drawing;
                // only with no document open is the file opened straight from here, after checking
                // for a reason not to.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager
                    .MdiActiveDocument != null)
                {
                    ActCommands.ReopenPath = path;
                    SendToDrawing("LSASKDWGREOPEN");
                    return;
                }
                string pf = Db.ProjectFileOf(Db.CurrentProjectId());
                string why = DrawingAsk.ReopenWhy(path, DrawingAsk.HolderOf(path,
                    string.IsNullOrEmpty(pf) ? null : People.ReadAll(pf)));
                // When something blocks the reopen, the reason is logged and nothing is opened.
                if (why != null) { Log("seat › " + why); return; }
                Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, path, false);
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — Reopen to Write", ex);
                Log("seat › " + DrawingAsk.ShortOf(path) + " did not open: " + ex.Message);
            }
        }

        /// <summary>A drawing opened read-only because another seat holds it: the
        /// holder's words in the log, or, when an ask can be sent, a note with the
        /// ask on it.</summary>
        void OpenedHeldElsewhere(string path, string line)
        {
            try
            {
                DrawingAsk.Reading n = DrawingAsk.Now(path);
                if (n == null) return;
                if (!n.Asks)
                {
                    Log("seat › " + DrawingAsk.CardWords(n) + ".");
                    return;
                }
                Log("seat › " + n.Ask + ": LSASKDWG.");
                NoteHome.Say(NoteHome.DrawingSubject(path), DwgTitle(path), line,
                    "Meanwhile you read it; " + n.HolderFirst + " can save and close it for you.",
                    n.Ask, () =>
                    {
                        ActCommands.AskDwgPath = path;
                        SendToDrawing("LSASKDWG");
                    }, StillAsks(path));
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette — the ask at a read-only open", ex);
            }
        }

        /// <summary>The refusal with the ask on it: when the ask is chosen, it goes
        /// out for the drawing.</summary>
        void RefusalWithDrawingAsk(string text, string askWord, string path)
        {
            var a = new AskWindow(Resources, Brand.Product, null, askWord);
            a.Para(text);
            a.Stay.Content = "Not Now";
            SnapshotUi.OwnByAutoCad(a);
            // Closing the dialog, or choosing Not Now, sends no ask.
            if (a.ShowDialog() != true) return;
            bool sentNow;
            string line = DrawingAsk.AskFor(Db.CurrentProjectId(), path, out sentNow);
            Log("seat › " + line);
            try
            {
                DrawingsWindow.SeatsChanged();
                ReadingStatusPane.Update();
            }
            catch { }
        }


        // =====================================================================
        // THE SEND-A-REPORT WINDOW — Help › Send a Report.
        // =====================================================================

        // One open at a time.

        internal void ShowSendReport()
        {
            try
            {
                // Only one Send a Report window is open at a time; a second request brings the
                // open one forward.
                if (this._sendReport != null) { this._sendReport.Activate(); return; }
                var w = new SendReportWindow();
                this._sendReport = w;
                w.Closed += delegate
                {
                    // The field is cleared only if it still points to this window, so a late
                    // Closed event from an old window cannot clear a newer one.
                    if (object.ReferenceEquals(this._sendReport, w)) this._sendReport = null;
                };
                w.Show();
            }
            catch (System.Exception ex)
            {
                Fault.Note("SuitePalette — the Send a Report window did not open", ex);
                Log("report › " + ex.Message);
            }
        }
    }
}
