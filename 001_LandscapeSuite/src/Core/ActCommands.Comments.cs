/*
 * Registers the AutoCAD commands for build-up sections, car parks, comments on Health rows and
 * drawings, binding comments to sheets, and passing the open project between seats. Most commands
 * follow one pattern. First they check under Gate whether _queued holds an entry for the command
 * name; if it does, Execute runs that entry. Otherwise Inside and Current are set while the typed
 * work runs, any exception is logged through Fault.Note and echoed to the editor, and a finally
 * block clears both. The comment and project commands first pass the Seats and Job gates.
 * CommentCard and TypedComments must be assigned before those commands do anything, and
 * CommentDraft.Waiting carries an unfinished comment from one LSCOMMENT or LSCOMMENTKEEP run to
 * the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core.Comments;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.CarParks;
using LandscapeSuite.Data;
using LandscapeSuite.UI;
using AcCore = Autodesk.AutoCAD.ApplicationServices.Core;

namespace LandscapeSuite.Core
{
    public static partial class ActCommands
    {
        [CommandMethod("LSBUILDUPSECTION", CommandFlags.UsePickSet)]
        public static void CmdBuildUpSection()
        {
            bool queued;
            // The queue is only read under the lock; Execute is called after the lock is released,
            // so the queued work never runs while Gate is held.
            lock (Gate) { queued = _queued.ContainsKey(BuildUpSection); }
            if (queued) { Execute(BuildUpSection); return; }
            // Current names the running command only between here and the finally block, which
            // clears it even when the typed work throws.
            Inside = true; Current = BuildUpSection;
            try
            {
                BuildUpSectionDraw.Typed();
            }
            catch (System.Exception e)
            {
                Fault.Note("ActCommands.LSBUILDUPSECTION", e);
                // Any failure while finding the document or writing the message is swallowed, so
                // the command ends quietly after the original exception has been logged.
                try
                {
                    Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSBUILDUPSECTION stopped: " + e.Message + "\n");
                }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod("LSCARPARK", CommandFlags.UsePickSet)]
        public static void CmdCarPark()
        {
            bool queued;
            lock (Gate) { queued = _queued.ContainsKey(CarPark); }
            if (queued) { Execute(CarPark); return; }
            Inside = true; Current = CarPark;
            try
            {
                CarParkPlacer.Typed();
            }
            catch (System.Exception e)
            {
                Fault.Note("ActCommands.LSCARPARK", e);
                try
                {
                    Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSCARPARK stopped: " + e.Message + "\n");
                }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }

        /// <summary>
        /// Shared form of the pattern in CmdBuildUpSection and CmdCarPark. With queuedToo false the
        /// queue is never consulted: LSCARPARKROW passes false, so KerbRowJig.Typed runs even if
        /// _queued holds an entry for CarParkRow.
        /// </summary>
        private static void CarParkRun(string command, Action typed, bool queuedToo)
        {
            if (queuedToo)
            {
                bool queued;
                lock (Gate) { queued = _queued.ContainsKey(command); }
                if (queued) { Execute(command); return; }
            }
            Inside = true; Current = command;
            try { typed.Invoke(); }
            catch (System.Exception e)
            {
                Fault.Note("ActCommands." + command, e);
                try
                {
                    Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + command + " stopped: " + e.Message + "\n");
                }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }

        /// <summary>
        /// Opens a window without setting Inside or Current; a failure is logged only, and nothing
        /// is written to the editor.
        /// </summary>
        private static void CarParkWindow(string command, Action open)
        {
            try { open.Invoke(); }
            catch (System.Exception e) { Fault.Note("ActCommands." + command + " - the window did not open", e); }
        }

        [CommandMethod("LSCARPARKROW", CommandFlags.UsePickSet)]
        public static void CmdCarParkRow()
        {
            CarParkRun(CarParkRow, () => KerbRowJig.Typed(), false);
        }

        [CommandMethod("LSCARPARKWALK", CommandFlags.Modal)]
        public static void CmdCarParkWalk()
        {
            CarParkRun(CarParkWalk, () => WalkwayJig.Typed(), false);
        }

        [CommandMethod("LSCARPARKTYPES")]
        public static void CmdCarParkTypes()
        {
            CarParkWindow(CarParkTypeBrowser, () => UI.BayTypesWindow.Run());
        }

        [CommandMethod("LSCARPARKAPPLYTYPE", CommandFlags.UsePickSet)]
        public static void CmdCarParkApplyType()
        {
            // queuedToo is true here, so a queued entry for CarParkApplyType runs through Execute
            // in place of CarParkTypeApply.Typed.
            CarParkRun(CarParkApplyType, () => CarParkTypeApply.Typed(), true);
        }

        [CommandMethod("LSCARPARKTYPESAVE", CommandFlags.Modal)]
        public static void CmdCarParkTypeSave()
        {
            // Typed with nothing queued, this command does nothing and prints nothing.
            bool queued;
            lock (Gate) { queued = _queued.ContainsKey(CarParkTypeSave); }
            if (queued) Execute(CarParkTypeSave);
        }

        [CommandMethod("LSCARPARKRELAY", CommandFlags.UsePickSet)]
        public static void CmdCarParkRelay()
        {
            CarParkRun(CarParkRelayCmd, () => CarParkRelay.Typed(), true);
        }

        [CommandMethod("LSCARPARKBAYTYPE", CommandFlags.UsePickSet)]
        public static void CmdCarParkBayType()
        {
            CarParkRun(CarParkBayType, () => CarParkContextMenu.BayTypeTyped(), true);
        }

        [CommandMethod("LSCARPARKSELECT", CommandFlags.UsePickSet | CommandFlags.Redraw)]
        public static void CmdCarParkSelect()
        {
            CarParkRun(CarParkSelect, () => CarParkContextMenu.SelectTyped(), true);
        }

        [CommandMethod("LSCODEPROFILE")]
        public static void CmdCodeProfile()
        {
            CarParkWindow(CodeProfile, () => UI.CodeProfileWindow.Open());
        }

        [CommandMethod("LSCOMMENTKEEP", CommandFlags.Modal)]
        public static void CmdCommentKeep()
        {
            // The pending Health row is taken and cleared before the gates. A refused gate
            // therefore still uses it up, and pressing Keep again needs a new HealthComment.Next.
            HealthComment.Pending held = HealthComment.Next; HealthComment.Next = null;
            if (!Seats("Keep as a Comment") || !Job("Keep as a Comment")) return;
            if (held == null) { Line("Keep as a Comment is pressed on a Health row: nothing to keep."); return; }
            if (CommentCard == null) { Line("the suite's engine is not ready yet."); return; }
            // A row already holding a comment is not kept a second time: that comment is shown instead.
            try
            {
                // An empty project file skips the lookup. A read failure is logged, and the keep
                // then goes on as if no comment held the row.
                string file = Db.ProjectFileOf(Db.CurrentProjectId());
                Comment already = string.IsNullOrEmpty(file) ? null : HealthComment.HolderOf(CommentStore.ReadAll(file), held.Key, held.Path);
                // The row's existing comment is reported, and the comments view is opened at that
                // comment's number.
                if (already != null) { Line(HealthComment.HeldWords(already)); if (TypedComments != null) TypedComments.Invoke(already.Number); return; }
            }
            catch (System.Exception e) { Fault.Note("ActCommands.LSCOMMENTKEEP — the comments holding rows were not read", e); }
            Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
            Inside = true;
            Current = CommentKeepCmd;
            try
            {
                CommentSpot spot = null; byte[] image = null;
                // A picture is taken only when the row names no drawing or names the drawing in
                // front. For any other drawing, the spot comes from the path alone and carries no
                // image.
                if (doc != null && (string.IsNullOrEmpty(held.Path) || DrawingPath.Same(doc.Name, held.Path)))
                {
                    CommentSnap.Taken around = CommentSnap.AroundShow(doc);
                    if (around != null) { spot = around.Spot; image = around.Picture; }
                }
                if (spot == null && !string.IsNullOrEmpty(held.Path)) spot = HealthComment.DrawingOnly(held.Path);
                CommentDraft started = HealthComment.Draft(held, spot, image, "");
                // Each pass is one Snap Again round. After 20 rounds the loop ends and the method
                // returns with no message.
                for (int tries = 0; tries < 20; tries++)
                {
                    // LastKept and LastHeld are cleared before every card, so values from an
                    // earlier round or command cannot be read as this card's result.
                    ActCommands.LastKept = null; ActCommands.LastHeld = 0;
                    // The codes are handled as follows: null or 0 ends with nothing kept, 1
                    // finishes, 4 reports and may open the comments view, 3 leaves the draft
                    // waiting, and any other value falls through to Snap Again.
                    Tuple<int, string> r = CommentCard(started);
                    if (r == null || r.Item1 == 0) { Line("nothing kept — the row stays as it was."); return; }
                    if (r.Item1 == 1)
                    {
                        HealthComment.Done(held, ActCommands.LastKept);
                        // The kept line is added only when the card set LastKept; otherwise just
                        // the card's own words are shown.
                        Line(r.Item2 + (string.IsNullOrEmpty(ActCommands.LastKept) ? "" : " " + HealthComment.HoldsLine(ActCommands.LastKept) + "."));
                        try { CommentPins.Refresh(); } catch { }
                        return;
                    }
                    // The comments view opens only when LastHeld is positive; the card's words are
                    // printed either way.
                    if (r.Item1 == 4) { Line(r.Item2); if (TypedComments != null && ActCommands.LastHeld > 0) TypedComments.Invoke(ActCommands.LastHeld); return; }
                    // The next LSCOMMENT picks this draft up from CommentDraft.Waiting and adds
                    // the other drawing's spot to it.
                    if (r.Item1 == 3) { CommentDraft.Waiting = started; Line("the comment is kept on this PC while you snap its other spot: open that drawing and type LSCOMMENT. Once kept, it holds this Health row."); return; }
                    // "Snap it again": the new spot replaces this one, the note stays.
                    if (doc == null) { Line("Snap Again needs a drawing in front."); return; }
                    CommentSnap.Taken again = CommentSnap.Take(doc, null);
                    if (again == null) { Line("nothing kept — the row stays as it was."); return; }
                    // All three lists are cleared together so Spots, Pictures and Pointing stay
                    // index-aligned, with one entry each after the adds below.
                    started.Spots.Clear(); started.Pictures.Clear(); started.Pointing.Clear();
                    started.Spots.Add(again.Spot); started.Pictures.Add(again.Picture); started.Pointing.Add(again.Pointing ?? "");
                }
            }
            catch (System.Exception e) { Fault.Note("ActCommands.LSCOMMENTKEEP", e); Line("Keep as a Comment stopped: " + e.Message); }
            finally { Inside = false; Current = null; }
        }

        // One line in the editor's window, prefixed like every suite message.
        private static void Line(string s)
        {
            // Any failure to reach the editor is swallowed, so a message never stops the caller.
            try { Document d = AcCore.Application.DocumentManager.MdiActiveDocument; if (d != null) Brand.Say(d.Editor, s); }
            catch { }
        }

        private static bool Seats(string what)
        {
            // Returns true when ManySeats.On is set; otherwise it tells the user where to turn it
            // on and returns false.
            if (ManySeats.On) return true;
            Line(what + " is part of Many Seats: Settings ▸ The Program ▸ Many Seats turns it on for this PC.");
            return false;
        }

        private static bool Job(string what)
        {
            Project current = null;
            // A failed read is logged and treated the same as no open project.
            try { current = Data.Db.GetCurrentProject(); }
            catch (System.Exception e) { Fault.Note("ActCommands (the project gate) — the open project was not read", e); }
            if (current == null) { Line(what + " needs a project — none is open."); return false; }
            // An unreachable project server also refuses, with the wording from
            // Db.ServerAwayRefusal.
            if (Db.ServerAway(current.Id)) { Line(Db.ServerAwayRefusal(what)); return false; }
            return true;
        }

        [CommandMethod("LSCOMMENT", CommandFlags.Modal)]
        public static void CmdCommentSnap()
        {
            if (!Seats("Snap a Comment") || !Job("Snap a Comment")) return;
            Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (CommentCard == null) { Line("the suite's engine is not ready yet."); return; }
            // When a draft is waiting, it is reused so the new spot joins the spots taken earlier;
            // otherwise a fresh draft starts.
            CommentDraft waiting = CommentDraft.Waiting ?? new CommentDraft();
            bool open = CommentDraft.Waiting != null;
            Inside = true;
            Current = CommentSnapCmd;
            try
            {
                for (int tries = 0; tries < 20; tries++)
                {
                    // The custom prompt appears only on the first snap of a waiting draft; a null
                    // prompt leaves the default to CommentSnap.Take.
                    CommentSnap.Taken taken = CommentSnap.Take(doc, open ? "A spot for the comment you are writing: drag a frame, Enter for the whole view, or pick a thing" : null);
                    if (taken == null)
                    {
                        // Cancelling a snap leaves CommentDraft.Waiting untouched, so a waiting
                        // draft survives for the next LSCOMMENT.
                        if (open) Line("the comment you are writing is still kept on this PC: LSCOMMENT adds the next spot.");
                        return;
                    }
                    // Snap Again replaces the spot you were seeing.
                    if (tries > 0 && !open && waiting.Spots.Count > 0)
                    {
                        waiting.Spots.RemoveAt(waiting.Spots.Count - 1);
                        if (waiting.Pictures.Count > waiting.Spots.Count) waiting.Pictures.RemoveAt(waiting.Pictures.Count - 1);
                        if (waiting.Pointing.Count > waiting.Spots.Count) waiting.Pointing.RemoveAt(waiting.Pointing.Count - 1);
                    }
                    waiting.Spots.Add(taken.Spot);
                    waiting.Pictures.Add(taken.Picture);
                    waiting.Pointing.Add(taken.Pointing ?? "");
                    // After the first snap the draft is handled like a new one, so the waiting
                    // prompt and the cancel note no longer apply.
                    open = false;
                    Tuple<int, string> r = CommentCard(waiting);
                    // Cancelling the card clears Waiting and discards the whole draft, including
                    // spots taken in other drawings.
                    if (r == null || r.Item1 == 0) { CommentDraft.Waiting = null; Line("nothing kept — the drawing was not touched."); return; }
                    if (r.Item1 == 1) { CommentDraft.Waiting = null; Line(r.Item2); try { CommentPins.Refresh(); } catch { } return; }
                    // The draft is stored with the spot just taken, ready for the next drawing's
                    // LSCOMMENT.
                    if (r.Item1 == 3) { CommentDraft.Waiting = waiting; Line("the comment is kept on this PC while you snap its other spot: open that drawing and type LSCOMMENT."); return; }
                }
            }
            catch (System.Exception e) { Fault.Note("ActCommands.LSCOMMENT", e); Line("Snap a Comment stopped: " + e.Message); }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod("LSCOMMENTS", CommandFlags.Session)]
        public static void CmdComments()
        {
            if (!Seats("Comments") || !Job("Comments")) return;
            if (TypedComments == null) { Line("the suite's engine is not ready yet."); return; }
            // 0 is passed where LSCOMMENTKEEP passes a comment's number.
            try { TypedComments.Invoke(0); }
            catch (System.Exception e) { Fault.Note("ActCommands.LSCOMMENTS", e); }
        }

        [CommandMethod("LSCOMMENTGO", CommandFlags.Session)]
        public static void CmdCommentGo()
        {
            if (!Seats("Go There")) return;
            // Go receives a delegate that locks a document; the line it returns is printed.
            try { Line(CommentGo.Go(d => d.LockDocument())); }
            catch (System.Exception e) { Fault.Note("ActCommands.LSCOMMENTGO", e); Line("Go There stopped: " + e.Message); }
        }

        [CommandMethod("LSCOMMENTPINS", CommandFlags.Modal)]
        public static void CmdCommentPins()
        {
            if (!Seats("Show on the Plan")) return;
            // The toggle belongs to this user only. The message follows the new state even when
            // Refresh fails, because that failure is only logged.
            CommentPins.On = !CommentPins.On;
            try { CommentPins.Refresh(); } catch (System.Exception e) { Fault.Note("ActCommands.LSCOMMENTPINS", e); }
            Line(CommentPins.On ? "the comments are on the plan again (for you)." : "the comments are off the plan, for you only: nobody else's plan changes. LSCOMMENTPINS brings them back.");
        }

        [CommandMethod("LSCOMMENTSHEET", CommandFlags.Modal)]
        public static void CmdCommentSheet()
        {
            if (!Seats("Export the Sheet") || !Job("Export the Sheet")) return;
            try
            {
                Project p = Data.Db.GetCurrentProject();
                string file = Data.Db.ProjectFileOf(p.Id);
                var list = CommentStore.ReadAll(file);
                string err;
                // The project code is preferred for the sheet title; the name is used when the
                // code is empty.
                string path = CommentSheet.Write(file, string.IsNullOrEmpty(p.Code) ? p.Name : p.Code, list, out err);
                Line(path == null
                    ? "the Comment Response Sheet was not written: " + err
                    : "the Comment Response Sheet is written: " + path + " (" + list.Count + " comment" + (list.Count == 1 ? "" : "s") + ").");
            }
            catch (System.Exception e) { Fault.Note("ActCommands.LSCOMMENTSHEET", e); Line("Export the Sheet stopped: " + e.Message); }
        }

        [CommandMethod("LSCOMMENTBIND", CommandFlags.Modal)]
        public static void CmdCommentBind()
        {
            if (!Seats("Bind") || !Job("Bind")) return;
            // When nothing is queued in CommentBind.Next, the user is asked; a cancelled or empty
            // pick ends the command before binding.
            if (CommentBind.Next == null) { if (!TypedBindPick()) return; }
            Typed(CommentBindCmd, () => Line(CommentBind.Bind()));
        }

        // Bind, typed with nothing in hand: the hot comment, this drawing's comments, or
        // those of them that are done and not yet bound here.
        private static bool TypedBindPick()
        {
            Document doc = AcCore.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return false;
            string path = DrawingPath.Saved(doc.Name);
            // Comments are matched by the saved path, so an unsaved drawing cannot be bound.
            if (path == null) { Line("save the drawing first."); return false; }
            var here = CommentStore.ReadAll(Data.Db.ProjectFileOf(Data.Db.CurrentProjectId())).FindAll(c => c.OnDrawing(path, DrawingPath.Same));
            // Of this drawing's comments, only those in the Done state that have no Bound entry
            // for this drawing count.
            var notYet = here.FindAll(c => c.State == CommentState.Done && !c.Bound.Exists(b => DrawingPath.Same(b.Drawing, path)));
            var hot = here.Find(c => c.Number == CommentPins.Hot);

            // The counts come from the lists above. With 5 comments on the sheet and 2 of them
            // done and unbound, the prompt shows "· 5" and "All Done (2)".
            PromptKeywordOptions o = new PromptKeywordOptions("\nBind: This Comment" + (hot != null ? " (" + hot.No + ")" : "") + ", This Sheet (" + Path.GetFileNameWithoutExtension(path) + " · " + here.Count + ") or All Done (" + notYet.Count + ") [Comment/Sheet/All] <Comment>: ");
            o.AppendKeywordsToMessage = false;
            o.Keywords.Add("Comment"); o.Keywords.Add("Sheet"); o.Keywords.Add("All");
            o.Keywords.Default = "Comment"; o.AllowNone = true;
            PromptResult r = doc.Editor.GetKeywords(o);
            // Enter with no keyword gives None and picks the default, Comment; any other status,
            // such as cancel, ends without binding.
            if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK && r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.None) return false;
            string pick = r.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.None ? "Comment" : r.StringResult;

            List<Comment> chosen;
            if (pick == "Sheet") chosen = here;
            else if (pick == "All") chosen = notYet;
            else
            {
                Comment c = hot;
                if (c == null)
                {
                    // The prompt refuses zero and negatives; the user types the bare number, so
                    // C-07 is entered as 7.
                    PromptIntegerOptions ask = new PromptIntegerOptions("\nThe comment's number (C-07 → 7): ");
                    ask.AllowNegative = false; ask.AllowZero = false;
                    PromptIntegerResult pn = doc.Editor.GetInteger(ask);
                    if (pn.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return false;
                    int n = pn.Value;
                    c = here.Find(x => x.Number == n);
                    // A number with no spot in this drawing is reported, and nothing is bound.
                    if (c == null) { Line(Comment.Words(n) + " has no spot in this drawing."); return false; }
                }
                chosen = new List<Comment> { c };
            }
            if (chosen.Count == 0) { Line("nothing to bind here."); return false; }
            CommentBind.Next = chosen;
            // The letter comes from the revision-cloud helper; if that throws, "X" is used
            // instead.
            try { CommentBind.NextLetter = LandscapeSuite.Drawing.RevClouds.NextLetter.Invoke(null); } catch { CommentBind.NextLetter = "X"; }
            return true;
        }

        [CommandMethod("LSCOMMENTUNBIND", CommandFlags.Modal)]
        public static void CmdCommentUnbind()
        {
            if (!Seats("Unbind") || !Job("Unbind")) return;
            if (CommentBind.NextUnbind == null)
            {
                Document doc0 = AcCore.Application.DocumentManager.MdiActiveDocument;
                if (doc0 == null) return;
                PromptKeywordOptions o = new PromptKeywordOptions("\nUnbind: This Comment or This Sheet [Comment/Sheet] <Comment>: ");
                o.AppendKeywordsToMessage = false;
                o.Keywords.Add("Comment"); o.Keywords.Add("Sheet");
                o.Keywords.Default = "Comment"; o.AllowNone = true;
                PromptResult r = doc0.Editor.GetKeywords(o);
                if (r.Status != PromptStatus.OK && r.Status != PromptStatus.None) return;
                // Sheet leaves NextUnbind null, the same state as nothing queued, and Unbind runs
                // with it that way.
                if (r.Status == PromptStatus.OK && r.StringResult == "Sheet") { CommentBind.NextUnbind = null; }
                else
                {
                    int n = CommentPins.Hot;
                    // A Hot value of zero or less counts as no hot comment, so the number is asked
                    // for.
                    if (n <= 0)
                    {
                        PromptIntegerOptions ask = new PromptIntegerOptions("\nThe comment's number (C-07 → 7): ");
                        ask.AllowNegative = false; ask.AllowZero = false;
                        PromptIntegerResult pn = doc0.Editor.GetInteger(ask);
                        if (pn.Status != PromptStatus.OK) return;
                        n = pn.Value;
                    }
                    CommentBind.NextUnbind = new List<int> { n };
                }
            }
        // A queued NextUnbind skips all the prompts above.
        Typed(CommentUnbindCmd, () => Line(CommentBind.Unbind()));
        }

        [CommandMethod("LSCOMMENTLAYERS", CommandFlags.Modal)]
        public static void CmdCommentLayers()
        {
            if (!Seats("Layers as Snapped")) return;
            // Only the Seats gate applies here; no open project is required.
            Typed(CommentLayersCmd, () => Line(CommentGo.LayersAsSnapped()));
        }

        [CommandMethod("LSASKJOB", CommandFlags.Session)]
        public static void CmdAskJob()
        {
            if (!Seats("Ask for the Project") || !Job("Ask for the Project")) return;
            // A failure is logged only, with no line in the editor.
            try { Line(JobAsk.AskFor(Data.Db.CurrentProjectId())); }
            catch (System.Exception e) { Fault.Note("ActCommands.LSASKJOB", e); }
        }

        // Hands the project to the seat named in HandOverTo, or else to the first other seat that asked.
        [CommandMethod("LSHANDOVER", CommandFlags.Session)]
        public static void CmdHandOver()
        {
            if (!Seats("Hand It Over") || !Job("Hand It Over")) return;
            try
            {
                string projectId = Data.Db.CurrentProjectId();
                // HandOverTo is cleared as soon as it is read, so a named seat is used for one
                // hand-over only.
                string who = HandOverTo; HandOverTo = null;
                bool refused;
                if (string.IsNullOrEmpty(who))
                {
                    // This seat's own asks are left out, and the first remaining ask in the order
                    // Read returns them is chosen.
                    var theirs = JobAsk.Read(Data.Db.ProjectFileOf(projectId)).FindAll(a => !Seat.IsMe(a.SeatId));
                    if (theirs.Count == 0) { Line("nobody has asked for the project."); return; }
                    who = theirs[0].SeatId;
                }
                Line(JobAsk.HandOver(projectId, who, out refused));
            }
            catch (System.Exception e) { Fault.Note("ActCommands.LSHANDOVER", e); Line("Hand It Over stopped: " + e.Message); }
        }
    }
}
