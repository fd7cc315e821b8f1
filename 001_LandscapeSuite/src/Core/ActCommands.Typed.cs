/*
 * Command-line entries for the suite's acts, one CommandMethod per command. Most commands first
 * read, under the Gate lock, whether their name is a key in _queued, and if so hand the name to
 * Execute. Otherwise they run an act directly with Inside set true and Current set to the command
 * name, and a finally block resets both. A failing act goes to Fault.Note and, in most commands,
 * also to a "stopped" line on the active document's editor, written inside its own try so the line
 * itself cannot throw out of the command. The helpers TypedOr, Typed, Tables and Bed carry this
 * pattern for many commands, and the three drawing-ask commands each take and clear a one-shot
 * path field before checking Seats and Job.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace LandscapeSuite.Core
{
    public static partial class ActCommands
    {
        [CommandMethod("LSRECODE")]
        public static void CmdRecode()
        {
            // "re-take the project's codes" as one command: every tag that does not yet wear
            // the project's code takes it.

            bool queued; lock (Gate) queued = _queued.ContainsKey(Recode);
            // The queued check is a snapshot taken under Gate and released before Execute runs.
            // When the name is queued, the command returns here, before Inside or Current are
            // touched, so the direct refresh below does not also run.
            if (queued) { Execute(Recode); return; }

            // Inside and Current are set before the try so the finally clears them on every exit,
            // including when AutoRefreshOnOpen throws.
            Inside = true; Current = Recode;
            try
            {
                // The message's wording comes from n. With n = 1 it reads "1 tag took the
                // project's codes.", with n = 3 "3 tags took…", and with n = 0 or below it reports
                // that every tag already wears the code.
                int n = LandscapeSuite.Drawing.CalloutPlacer.AutoRefreshOnOpen();
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no active document the refresh has still run; only the report line is
                // skipped.
                if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSRECODE: " +
                    (n > 0 ? n + " tag" + (n == 1 ? "" : "s") + " took the project's codes."
                           : "every tag already wears the project's code.") + "\n");
            }
            catch (System.Exception ex)
            {
                // The fault is noted first, so it is recorded even if the editor write below
                // fails; that write's own exception is swallowed by the empty catch.
                Fault.Note("ActCommands.LSRECODE", ex);
                try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                      if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSRECODE stopped: " + ex.Message + "\n"); }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }

        // Table Insert / Table Update — the two commands the right-click menu offers a table.
        // Two commands, not one with an answer: which one is asked for is the whole of what
        // the menu says.

        [CommandMethod("LSTABLEINSERT", CommandFlags.Modal)]
        public static void CmdTableInsert() { Tables(TableInsert); }
        [CommandMethod("LSTABLEUPDATE")]
        public static void CmdTableUpdate() { Tables(TableUpdate); }

        /// <summary>
        /// Tables serves both table commands from one name. The check is done without setting
        /// Inside or Current, unlike the other typed commands here.
        /// </summary>
        static void Tables(string command)
        {
            bool queued; lock (Gate) queued = _queued.ContainsKey(command);
            // Only LSTABLEUPDATE defers to Execute when queued. LSTABLEINSERT always goes on to
            // its typed delegate, even when its name is in _queued.
            if (queued && command != TableInsert) { Execute(command); return; }
            // Any name other than TableInsert selects TypedTableUpdate.
            var act = command == TableInsert ? TypedTableInsert : TypedTableUpdate;
            // A null delegate means nothing runs and nothing is said. A throwing one is only noted
            // with a "typed" suffix, with no editor line.
            try { if (act != null) act(); }
            catch (System.Exception ex) { Fault.Note("ActCommands." + command + " — typed", ex); }
        }

        // Lay Pieces through the command line too.
        [CommandMethod("LSLAYPIECES", CommandFlags.UsePickSet)]
        public static void CmdLayPieces() { TypedOr(LayPieces, LandscapeSuite.Drawing.LayPieces.Typed); }

        [CommandMethod("LSBORDER", CommandFlags.UsePickSet)]
        public static void CmdBorder()
        {
            // Same queued-or-direct split as LSRECODE. UsePickSet lets objects selected before the
            // command is typed stay available to BorderTyped.
            bool queued; lock (Gate) queued = _queued.ContainsKey(Border);
            if (queued) { Execute(Border); return; }

            // Set before the try so the finally always clears them.
            Inside = true; Current = Border;
            try { LandscapeSuite.Drawing.Laying.LayRun.BorderTyped(); }
            catch (System.Exception ex)
            {
                // Noted before the editor line, so a failed write still leaves the fault recorded.
                Fault.Note("ActCommands.LSBORDER", ex);
                try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                      if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSBORDER stopped: " + ex.Message + "\n"); }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod("LSLAY", CommandFlags.UsePickSet)]
        public static void CmdLay()
        {
            // A queued LSLAY goes to Execute and returns. Otherwise LayRun.Typed runs below with
            // LayDoor.Typed handed to it.
            bool queued; lock (Gate) queued = _queued.ContainsKey(Lay);
            if (queued) { Execute(Lay); return; }

            // Cleared in the finally on both success and failure.
            Inside = true; Current = Lay;
            try { LandscapeSuite.Drawing.Laying.LayRun.Typed(LandscapeSuite.Core.Laying.LayDoor.Typed); }
            catch (System.Exception ex)
            {
                Fault.Note("ActCommands.LSLAY", ex);
                try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                      if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSLAY stopped: " + ex.Message + "\n"); }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }

        // The menu's little commands, each as its own command.
        [CommandMethod("LSDIVIDESHAPE", CommandFlags.UsePickSet)]
        public static void CmdDivideShape() { Execute(DivideShape); }
        /// <summary>Turn a highlighted shape into a plant bed — you choose plants, then keep or
        /// redraw any that are already there. LSBEDPLANTS / LSBEDAREA are the command-line names
        /// of the right-click menu's answers.</summary>
        [CommandMethod("LSBEDPLANTS", CommandFlags.UsePickSet)]
        public static void CmdBedPlants() { Bed(true); }
        /// <summary>Turn a highlighted plant bed into an area — you choose an area type, then keep
        /// or remove any plants already there.</summary>
        [CommandMethod("LSBEDAREA", CommandFlags.UsePickSet)]
        public static void CmdBedArea() { Bed(false); }
        /// <summary>A bed's borders follow a shape you move or reshape afterwards (what the
        /// right-click menu's answer takes to a command line).</summary>
        [CommandMethod("LSBEDFOLLOW", CommandFlags.Modal)]
        public static void CmdBedFollow()
        {
            // Each check returns early inside the try. Because of that, the finally also runs on
            // those returns and resets Inside and Current even though they were never set here.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // A refusal returns before the palette is ensured or a job is required, so a
                // refused command opens nothing.
                if (DrawingLock.Refuse("LSBEDFOLLOW")) return;
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Draw As", false)) return;
                // Inside and Current are set only after every check has passed, just before the
                // follow run.
                Inside = true; Current = "LSBEDFOLLOW";
                LandscapeSuite.Drawing.BedConvert.RunFollow(doc);
            }
            catch (System.Exception ex)
            {
                // Same two-step report as the other commands: note first, then a best-effort
                // editor line.
                Fault.Note("ActCommands.LSBEDFOLLOW", ex);
                try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                      if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSBEDFOLLOW stopped: " + ex.Message + "\n"); }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }

        /// <summary>
        /// Bed serves both LSBEDPLANTS and LSBEDAREA. toPlants picks the command name used in
        /// refusals and faults, the job label passed to RequireJob, and which BedConvert method
        /// receives the ids.
        /// </summary>
        static void Bed(bool toPlants)
        {
            string name = toPlants ? "LSBEDPLANTS" : "LSBEDAREA";
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (DrawingLock.Refuse(name)) return;
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob(toPlants ? "Draw This Bed As Plants" : "Draw This Bed As an Area", false)) return;
                // Ids left by the right-click menu take precedence. The implied selection is read
                // only when TakePending returns null.
                var pending = LandscapeSuite.Drawing.HatchContextMenu.TakePending(doc);
                if (pending == null)
                {
                    // Typed directly: use the selection.
                    var sel = doc.Editor.SelectImplied();
                    // A cancelled or empty selection leaves pending null, and that null is passed
                    // on to BedConvert unchanged.
                    if (sel.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && sel.Value != null && sel.Value.Count > 0)
                        pending = sel.Value.GetObjectIds();
                }
                // Set after the selection is gathered, so only the conversion itself runs with
                // Inside true.
                Inside = true; Current = name;
                if (toPlants)
                    LandscapeSuite.Drawing.BedConvert.ToPlants(doc, pending);
                else
                    LandscapeSuite.Drawing.BedConvert.ToArea(doc, pending);
            }
            catch (System.Exception ex)
            {
                Fault.Note("ActCommands." + name, ex);
                try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                      if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + name + " stopped: " + ex.Message + "\n"); }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }

        /// <summary>The saved path of the drawing in front — or null, when none is open or
        /// DrawingPath has no saved path for it.</summary>
        static string FrontPath()
        {
            // Any exception, from the document manager or DrawingPath, yields null just as an
            // absent drawing does.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The document's Name is what DrawingPath.Saved resolves to a saved path.
                return doc == null ? null : DrawingPath.Saved(doc.Name);
            }
            catch { return null; }
        }

        // The site draft's three doors — the row's own command names (DrawingAsk's section:
        // Ask for the drawing / Save and Close It / Reopen to Write).
        /// <summary>"Ask for the drawing" — leaves a note asking for the drawing: the row's own
        /// button latches that drawing's path first (AskDwgPath), the typed command reads the
        /// drawing in front.</summary>
        [CommandMethod("LSASKDWG", CommandFlags.Session)]
        public static void CmdAskDwg()
        {
            // The latched path is read and cleared before any check. A refusal by Seats or Job
            // therefore still uses it up, and the next LSASKDWG falls back to the front drawing.
            string typed = AskDwgPath;
            AskDwgPath = null;
            if (!Seats("Ask for the drawing")) return;
            if (!Job("Ask for the drawing")) return;
            try
            {
                // When the row latched no path, the front drawing is used; FrontPath may itself
                // give null, which AskFor then receives.
                if (string.IsNullOrEmpty(typed)) typed = FrontPath();
                // The added flag is not used here. Only the line AskFor returns is written.
                bool added; Line(DrawingAsk.AskFor(LandscapeSuite.Data.Db.CurrentProjectId(), typed, out added));
            }
            catch (System.Exception ex) { Fault.Note("ActCommands.LSASKDWG", ex); Line("the ask was not written: " + ex.Message); }
        }

        /// <summary>"Save and Close It" — saves the drawing and closes it, only when it is the
        /// drawing in front and DrawingAsk allows it; refusals say why and write nothing. The close
        /// rides the queue.</summary>
        [CommandMethod("LSASKDWGCLOSE", CommandFlags.NoUndoMarker)]
        public static void CmdAskDwgClose()
        {
            // Same one-shot latch as LSASKDWG: taken and cleared before Seats and Job can refuse.
            string typed = CloseAskPath; CloseAskPath = null;
            if (!Seats("Save and Close It")) return;
            if (!Job("Save and Close It")) return;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                string path = DrawingPath.Saved(doc.Name);
                // An empty latch means the drawing in front is the one to close.
                if (string.IsNullOrEmpty(typed)) typed = path;   // the row named no path: what is in front
                // Two cases stop here: an unsaved front drawing (no path), or a note that names
                // another file. Example: the note names A.dwg while B.dwg is in front, so Same is
                // false and nothing is closed.
                if (string.IsNullOrEmpty(path) || !DrawingPath.Same(path, typed)) { Line(DrawingAsk.ShortOf(typed) + " is not the drawing in front: nothing was closed (press Save and Close It again on the note)."); return; }
                // MayClose gets the front document's read-only state. A null reason allows the
                // close, and who names the asker when one is known.
                SeatAsk.Ask who; string why = DrawingAsk.MayClose(LandscapeSuite.Data.Db.CurrentProjectId(), typed, doc.IsReadOnly, out who);
                // Any reason is written as is and the command ends with nothing sent.
                if (why != null) { Line(why); return; }
                Line(DrawingAsk.ClosingLine(typed, who));
                // The act log is wrapped alone so a logging failure cannot stop the close. A null
                // asker is logged as "someone".
                try { Fault.Act("seat › Save and Close It on " + DrawingAsk.NameOf(typed) + " (asked by " + (who == null ? "someone" : who.Name) + ")"); } catch { }
                // Mark is called immediately before the close string is sent.
                QueuedCommand.Mark();
                // SendStringToExecute only queues the text on the document's command line, so the
                // save and close run after this command returns. The underscore-dot prefixes call
                // the built-in English commands, and each trailing space ends a command. The three
                // false arguments leave activation, inactive-document wrap-up and echo off.
                doc.SendStringToExecute("_.QSAVE _.CLOSE ", false, false, false);
            }
            catch (System.Exception ex) { Fault.Note("ActCommands.LSASKDWGCLOSE", ex); Line("Save and Close It stopped: " + ex.Message); }
        }

        /// <summary>"Reopen to Write" — only when DrawingAsk finds no reason against it: closes the
        /// read-only document without saving, then reopens the same file writable. Refusals say
        /// why and write nothing.</summary>
        [CommandMethod("LSASKDWGREOPEN", CommandFlags.Session)]
        public static void CmdAskDwgReopen()
        {
            // One-shot latch again, cleared before Seats and Job.
            string typed = ReopenPath; ReopenPath = null;
            if (!Seats("Reopen to Write")) return;
            if (!Job("Reopen to Write")) return;
            try
            {
                if (string.IsNullOrEmpty(typed)) typed = FrontPath();
                // With no project file, HolderOf receives null instead of the people list.
                string file = LandscapeSuite.Data.Db.ProjectFileOf(LandscapeSuite.Data.Db.CurrentProjectId());
                var holder = DrawingAsk.HolderOf(typed, string.IsNullOrEmpty(file) ? null : People.ReadAll(file));
                // ReopenWhy returns null when nothing stands against reopening; otherwise its
                // reason is shown and nothing changes.
                string why = DrawingAsk.ReopenWhy(typed, holder);
                if (why != null) { Line(why); return; }
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                // OpenDocFor finds a document already open here for the path; null means the file
                // is not open in this session.
                var open = DrawingFactsReader.OpenDocFor(typed);
                if (open != null)
                {
                    // An already writable copy ends the command without closing anything.
                    if (!open.IsReadOnly) { Line("you have " + DrawingAsk.ShortOf(typed) + " open to write already."); return; }
                    open.CloseAndDiscard();  // read-only: nothing to save; the file stays as it is
                }
                // The second argument asks for a writable open. The result's IsReadOnly is still
                // checked, because the reopened document can come back read-only, as the message
                // below reports. Session lets this command close and open documents.
                var doc = dm.Open(typed, false);
                if (doc != null && doc.IsReadOnly)
                    Line("someone opened " + DrawingAsk.ShortOf(typed) + " first: it is read-only here again; Drawings says who.");
                else Line(DrawingAsk.ShortOf(typed) + " is open to write here.");
            }
            catch (System.Exception ex) { Fault.Note("ActCommands.LSASKDWGREOPEN", ex); Line("Reopen to Write stopped: " + ex.Message); }
        }

        /// <summary>Right-clicked or selected plants / an area / a feature → "Draw More Like This" —
        /// your plants or area and your trees or features redrawn wherever you draw, at the sizes
        /// already decided.</summary>
        [CommandMethod("LSDRAWMORE", CommandFlags.UsePickSet)]
        public static void CmdDrawMore()
        {
            try
            {
                // Same guard order as the bed commands: document, drawing lock, palette, job.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                if (DrawingLock.Refuse("LSDRAWMORE")) return;
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Draw More Like This", false)) return;
                // Menu ids first, then the implied selection; an empty selection leaves pending
                // null for DrawMoreRun.Typed.
                var pending = LandscapeSuite.Drawing.HatchContextMenu.TakePending(doc);
                if (pending == null)
                {
                    var sel = doc.Editor.SelectImplied();
                    if (sel.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && sel.Value != null && sel.Value.Count > 0)
                        pending = sel.Value.GetObjectIds();
                }
                // Only the draw-more run itself happens with Inside true. The finally also resets
                // on the early returns above.
                Inside = true; Current = "LSDRAWMORE";
                LandscapeSuite.Drawing.DrawMoreRun.Typed(doc, pending);
            }
            catch (System.Exception ex)
            {
                Fault.Note("ActCommands.LSDRAWMORE", ex);
                try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                      if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSDRAWMORE stopped: " + ex.Message + "\n"); }
                catch { }
            }
            finally { Inside = false; Current = null; }
        }
        /// <summary>
        /// These one-line commands go to Execute directly, with no queued check of their own.
        /// </summary>
        [CommandMethod("LSFENCESET", CommandFlags.Modal)]
        public static void CmdFenceSet() { Execute(FenceSet); }
        [CommandMethod("LSFENCECARD",      CommandFlags.Modal)]
        public static void CmdFenceCard() { Execute(FenceCard); }
        [CommandMethod("LSTRUNKMOVE", CommandFlags.Modal)]
        public static void CmdTrunkMove() { Execute(TrunkMove); }

        /// <summary>
        /// The lambda reads the active document when it runs, not when the command starts.
        /// </summary>
        [CommandMethod("LSDETAIL", CommandFlags.Modal)]
        public static void CmdDetail() { QueuedOr(Detail, () => LandscapeSuite.Drawing.Parts.FurnLevelAct.Redraw(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument)); }
        /// <summary>
        /// Extend and Change receive null as their second argument when reached from the command
        /// line.
        /// </summary>
        [CommandMethod("LSFIXEXTEND", CommandFlags.UsePickSet)]
        public static void CmdFixExtend() { QueuedOr(FixExtend, () => LandscapeSuite.Drawing.Parts.FurnFixAct.Extend(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, null)); }
        [CommandMethod("LSFIXKEEP", CommandFlags.Modal)]
        public static void CmdFixKeep() { Execute(FixKeep); }
        [CommandMethod("LSFIXCHANGE", CommandFlags.UsePickSet)]
        public static void CmdFixChange() { QueuedOr(FixChange, () => LandscapeSuite.Drawing.Parts.FurnFixAct.Change(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, null)); }
        /// <summary>
        /// The shape's sizes are not a choice — they are read off the shape, and what is read
        /// is written to the command line.
        /// </summary>
        [CommandMethod("LSSIZEPOLY")]
        public static void CmdSizePoly()
        {
            // LSSIZEPOLY sets neither Inside nor Current and checks no drawing lock. A fault is
            // only noted under SizePolyCmd, with no editor line.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                string said = LandscapeSuite.Drawing.FurniturePolyline.Read(doc);
                // Read's text is echoed only when it is non-empty, so an empty result prints
                // nothing.
                if (!string.IsNullOrEmpty(said))
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + said + "\n");
            }
            catch (System.Exception ex) { Fault.Note(SizePolyCmd, ex); }
        }
        /// <summary>
        /// Plain hand-offs to Execute, like the other one-line commands.
        /// </summary>
        [CommandMethod("LSCLOSEGAPS",      CommandFlags.Modal)]
        public static void CmdCloseGaps() { Execute(CloseGaps); }
        [CommandMethod("LSCODELETGO", CommandFlags.Modal)]
        public static void CmdCodeLetGo() { Execute(CodeLetGo); }
        [CommandMethod("LSCODEPUTBACK", CommandFlags.Modal)]
        public static void CmdCodePutBack() { Execute(CodePutBack); }
        [CommandMethod("LSHATCHSQUARE")]
        public static void CmdHatchSquare() { Execute(HatchSquare); }

        /// <summary>
        /// The site frame of the drawing in front — kept by its file: says what it is now, then
        /// asks for a new one. Beds already drawn keep their lines.
        /// </summary>
        [CommandMethod("LSSITEFRAME", CommandFlags.Modal)]
        public static void CmdSiteFrame()
        {
            try
            {
                // Unlike the bed commands, the palette and job check come before the document
                // check here.
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Site Frame", false)) return;
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                string path = DrawingPath.Saved(doc.Name);
                // The frame is stored against the saved path, so an unsaved drawing stops with a
                // prompt to save.
                if (string.IsNullOrEmpty(path))
                {
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSSITEFRAME: save the drawing first — its site is kept by its file.\n");
                    return;
                }
                // The stored frame is parsed and described before anything is asked, so the user
                // sees the current setting first.
                var kept = HatchSite.Parse(LandscapeSuite.Drawing.SiteFrame.Kept(path));
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " This drawing's site frame: " + HatchSite.CardWords(kept) + ".");
                var current = LandscapeSuite.Drawing.SiteFrame.Current(doc);
                // A current frame that WorthAsking rejects is dropped, so Ask receives null for
                // it.
                if (current != null && !HatchSite.WorthAsking(current.Name, current.Deg)) current = null;
                HatchSite.Frame chosen;
                // A false from Ask means the user declined, and nothing is written.
                if (!LandscapeSuite.UI.SiteFrameAsk.Ask(path, current, true, out chosen))
                {
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " LSSITEFRAME: nothing changed.\n");
                    return;
                }
                // Only the stored frame changes; existing beds are not redrawn, as the closing
                // line tells the user.
                LandscapeSuite.Drawing.SiteFrame.Set(path, chosen);
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " This drawing's site frame is now " + HatchSite.CardWords(chosen) +
                    ". Beds already drawn keep their lines: Health lists any that run off the site.\n");
            }
            catch (System.Exception ex) { Stopped(SiteFrameCmd, ex); }
        }

        // The Ribbon row's buttons want typed answers too.
        [CommandMethod("LSRUNADOPT")]
        public static void CmdAdoptRun() { Execute(AdoptRun); }
        /// <summary>
        /// Ribbon-row commands: plain hand-offs to Execute.
        /// </summary>
        [CommandMethod("LSRUNFOLLOW")]
        public static void CmdRunFollow() { Execute(RunFollow); }
        [CommandMethod("LSRUNKEEP")]
        public static void CmdRunKeep() { Execute(RunKeep); }
        [CommandMethod("LSRUNLETGO")]
        public static void CmdRunLetGo() { Execute(RunLetGo); }
        [CommandMethod("LSRUNUPGRADE")]
        public static void CmdRunUpgrade() { Execute(RunUpgrade); }
        [CommandMethod("LSRUNREDRAW")]
        public static void CmdRunRedraw() { Execute(RunRedraw); }
        [CommandMethod("LSRUNSAVE")]
        public static void CmdRunSave() { Execute(RunSave); }
        /// <summary>
        /// These three pass a typed delegate to TypedOr, which falls back to Execute when the
        /// delegate is null.
        /// </summary>
        [CommandMethod("LSRUNFLIP", CommandFlags.UsePickSet)]
        public static void CmdRunFlip() { TypedOr(RunFlip, TypedRunFlip); }
        [CommandMethod("LSRUNPIECE", CommandFlags.Modal)]
        public static void CmdRunPiece() { TypedOr(RunPiece, TypedRunPiece); }
        [CommandMethod("LSRUNSECTION", CommandFlags.Modal)]
        public static void CmdRunSection() { TypedOr(RunSection, TypedRunSection); }

        // Honest catch, one command's steps at a time.
        static void TypedOr(string command, System.Action typed)
        {
            // TypedOr sends a queued name, or any command with no delegate, to Execute. Only an
            // unqueued command with a delegate runs here.
            bool queued; lock (Gate) queued = _queued.ContainsKey(command);
            if (queued || typed == null) { Execute(command); return; }
            // A lock refusal returns outside the try, so Inside and Current are left as they were.
            if (DrawingLock.Refuse(command)) return;
            // Set just before the delegate runs; the finally clears them whether it succeeds or
            // throws.
            Inside = true; Current = command;
            try { typed(); }
            catch (System.Exception ex) { Fault.Note("ActCommands." + command, ex);
                try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                      if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + command + " stopped: " + ex.Message + "\n"); }
                catch { } }
            finally { Inside = false; Current = null; }
        }
        /// <summary>
        /// Inline queued check, then Typed, which adds the drawing-role check that TypedOr lacks.
        /// </summary>
        [CommandMethod("LSLAYERFIX",   CommandFlags.Modal)]
        public static void CmdLayerFix() { bool q; lock (Gate) q = _queued.ContainsKey(LayerFix); if (q) Execute(LayerFix); else Typed(LayerFix, TypedLayerFix); }
        [CommandMethod("LSPENTEST", CommandFlags.Modal)]
        public static void CmdPenTest() { bool q; lock (Gate) q = _queued.ContainsKey(PenTest); if (q) Execute(PenTest); else Typed(PenTest, TypedPenTest); }
        [CommandMethod("LSLAYERPUT",   CommandFlags.Modal)]
        public static void CmdLayerPut() { Execute(LayerPut); }
        /// <summary>
        /// The layer name is asked at the command line when run directly; a queued LSLAYERMERGE
        /// skips the prompt.
        /// </summary>
        [CommandMethod("LSLAYERMERGE", CommandFlags.Modal)]
        public static void CmdLayerMerge() { bool q; lock (Gate) q = _queued.ContainsKey(LayerMerge); if (q) Execute(LayerMerge); else Typed(LayerMerge, () =>
            {
                // Typed, the layer to merge is asked at the command line; Merge Into asks where it goes.
                var from = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.GetString(
                    new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\n" + Brand.LinePrefix + " The layer to merge: ") { AllowSpaces = true });
                // Only an OK answer merges, with the name trimmed; a cancel ends silently. Merge
                // gets null as its first argument.
                if (from.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK) LandscapeSuite.UI.LayerActsUi.Merge(null, from.StringResult.Trim());
            }); }
        /// <summary>
        /// Typed removal of empty layers passes null for both arguments.
        /// </summary>
        [CommandMethod("LSLAYERPURGE", CommandFlags.Modal)]
        public static void CmdLayerPurge() { bool q; lock (Gate) q = _queued.ContainsKey(LayerPurge); if (q) Execute(LayerPurge); else Typed(LayerPurge, () => LandscapeSuite.UI.LayerActsUi.RemoveEmpty(null, null)); }
        [CommandMethod("LSLAYERSHOW",  CommandFlags.Modal)]
        public static void CmdLayerShow() { Execute(LayerShow); }
        [CommandMethod("LSPAGESETUP",  CommandFlags.Modal)]
        public static void CmdPageSetup() { Execute(PageSetup); }
        [CommandMethod("LSSHEETLOOK",  CommandFlags.Modal)]
        public static void CmdSheetLook() { Execute(ActCommands.SheetLook); }
        /// <summary>
        /// Typed runs BringAll with a null argument when the name is not queued.
        /// </summary>
        [CommandMethod("LSSTANDARDFIX", CommandFlags.Modal)]  // DRAWINGS STANDARD — fence the sheet, the balloons, the boxes
        public static void CmdStandardFix() { bool q; lock (Gate) q = _queued.ContainsKey(StandardFix); if (q) Execute(StandardFix); else Typed(StandardFix, () => LandscapeSuite.UI.LayerActsUi.BringAll(null)); }
        // Notes and balloons carry the standard's mark — the anno styles of the active drawing.
        [CommandMethod("LSANNOFIX", CommandFlags.Modal)]
        public static void CmdAnnoFix() { bool q; lock (Gate) q = _queued.ContainsKey(AnnoFix); if (q) Execute(AnnoFix); else Typed(AnnoFix, () => LandscapeSuite.Drawing.AnnoStandardWriter.BringActive()); }
        /// <summary>Runs a typed command's act now; with no act, the queue serves it.</summary>
        static void Typed(string command, System.Action act)
        {
            // Checks run in order: a null act goes to Execute; otherwise a lock refusal, then a
            // role refusal, each returns before Inside is set.
            if (act == null) { Execute(command); return; }
            if (DrawingLock.Refuse(command)) return;
            // The role check is told whether the command counts as a model act, per
            // DrawingRole.IsModelAct.
            if (DrawingRole.RefuseHere(command, DrawingRole.IsModelAct(command))) return;
            Inside = true; Current = command;
            // A throwing act is noted and reported in the same way as in TypedOr.
            try { act(); }
            catch (System.Exception ex) { Fault.Note("ActCommands." + command, ex);
                try { var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                      if (doc != null) doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + command + " stopped: " + ex.Message + "\n"); }
                catch { } }
            finally { Inside = false; Current = null; }
        }
        /// <summary>
        /// Each window command passes Fallback its own name, a related command name, and a typed
        /// placer call.
        /// </summary>
        [CommandMethod("LSLAYWINDOW",    CommandFlags.UsePickSet)]
        public static void CmdLayWindow() { Fallback(LayWindow, Lay, () => LandscapeSuite.Drawing.LayPlacer.Typed()); }
        [CommandMethod("LSBORDERWINDOW", CommandFlags.UsePickSet)]
        public static void CmdBorderWindow() { Fallback(BorderWindow, Border, () => LandscapeSuite.Drawing.BorderPlacer.Typed()); }
    }
}
