using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Exception = System.Exception;

namespace LandscapeSuite
{
    /// <summary>
    /// The suite's entry point in AutoCAD: wires its seams at load, tidies up
    /// at close, and defines the commands the ribbon and the command line use.
    /// </summary>
    public class PluginEntry : IExtensionApplication
    {
        /// <summary>
        /// The palette, once it exists. One place holds it, so the places that
        /// ask do not each ask for their own.
        /// </summary>
        internal static UI.SuitePalette View;

        // accoreconsole loads this same bundle, runs every InitializeCompletely,
        // and closes. A modeless window in there is left open and the console
        // never returns to the prompt. The commands still load there — the
        // test runner drives the suite headless that way.
        internal static readonly bool Headless = IsHeadless();

        /// <summary>
        /// This is worked out once, into a static readonly field. Every other check reads the
        /// cached value, so the process name is only looked up once per load.
        /// </summary>
        private static bool IsHeadless()
        {
            try
            {
                // The match ignores case and looks only at the process name with no extension. Any
                // other host counts as interactive.
                return string.Equals(
                    System.Diagnostics.Process.GetCurrentProcess().ProcessName,
                    "accoreconsole",
                    System.StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public void Initialize()
        {
            // The resolver goes in before any other suite type is touched. Types named below may
            // live in assemblies that only load once it is in place.
            Core.AssemblyResolver.Install();

            // This PC moves its copy once, at load, before anything below asks
            // where a folder is.
            Core.ThisPc.MoveOutcome pcMove = null;
            // A failed move leaves pcMove null. NoteFor below is then asked about null, and its
            // answer decides whether anything is logged.
            try { pcMove = Core.ThisPc.MoveAtLoad(); } catch { }

            // Before anything below can fail: so that if it does, the failure
            // is written down.
            try { Core.Fault.Install(); } catch { /* never in the way of start-up */ }
            try
            {
                // why is only non-null when there is something worth logging. pcMove.Why is then
                // read as the message of the IOException, so the fault log holds both texts.
                string why = Core.ThisPc.NoteFor(pcMove);
                // The IOException is built here and never thrown. It only gives Fault.Note an
                // exception to carry the move's reason.
                if (why != null) Core.Fault.Note(why, new System.IO.IOException(pcMove.Why));
            }
            catch { }

            // Work on a copy of the database, except in the headless console.
            Data.Db.WorkOnCopy = !Headless;

            // Licence first.
            if (!Headless)
            {
                // A licence gate that fails to start is logged, and start-up carries on. The rest
                // of Initialize does not depend on it.
                try { UI.LicenceGate.Install(); }
                catch (Exception ex)
                {
                    Core.Fault.Note("PluginEntry — the licence gate did not start", ex);
                }
            }

            try { Drawing.AutoFixHooks.Install(); } catch { }

            // The mouse wheel goes to what the cursor is on.
            try { UI.Hn.WheelFollowsCursorEverywhere(); } catch { }

            // This is a seam. Core looks up drawn tiles through this delegate, and the data tier
            // fills it in here.
            Core.Lay.DrawnTile.Resolve = Data.Db.DrawnTileByBase;

            // Laying asks the canvas for layers and blocks; the drawing tier
            // supplies it.
            Core.Laying.LayingCanvas.Make = () => new Drawing.Laying.LayCanvas();

            // The command-line spine's doors into the windows. Wired once, here,
            // where the suite's own windows are already reachable; the spine
            // carries a door and knows nothing of what it opens.
            Core.ActCommands.TypedTableInsert = StartTableRun;
            Core.ActCommands.TypedRunFlip = Drawing.Kerbs.KerbRun.TypedFlip;
            Core.ActCommands.TypedRunPiece = Drawing.Kerbs.KerbRun.TypedPiece;
            Core.ActCommands.TypedRunSection = Drawing.Kerbs.KerbSectionDraw.Typed;
            // The palette is ensured first, because View is null until then and RequireJob's
            // Projects window needs it.
            Core.ActCommands.TypedTableUpdate = () =>
            {
                EnsurePalette();
                // The check is View != null, not RequireJob alone. A project can be open while the
                // migration gate keeps the palette from being built.
                if (RequireJob("Update Tables", opensWindow: false) && View != null) View.TablesUpdateHere();
            };
            Core.ActCommands.TypedLayerFix = () => UI.LayerActsUi.AskAndBring(null);
            Core.ActCommands.TypedPenTest = () => UI.LayerActsUi.PenTest(null);
            Core.ActCommands.TypedTitleBlock = () =>
            {
                EnsurePalette();
                if (RequireJob("The Title Block")) UI.TeachBlockWindow.OpenForCurrent();
            };
            Core.ActCommands.TypedTbImport = () =>
            {
                EnsurePalette();
                if (!RequireJob("Bring In a Title Block")) return;

                // Which way in is the user's to choose. The file is the default;
                // the block route is for the frame already sitting in this drawing.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                bool fromBlock = false;
                if (doc != null)
                {
                    var opts = new PromptKeywordOptions(
                        $"\n{Core.Brand.LinePrefix} Bring in a title block from [File/Block] <File>: ");
                    opts.Keywords.Add("File");
                    opts.Keywords.Add("Block");
                    opts.Keywords.Default = "File";
                    opts.AllowNone = true;
                    opts.AppendKeywordsToMessage = false;
                    var res = doc.Editor.GetKeywords(opts);
                    // Esc ends the command here with nothing opened. An empty Enter (allowed by
                    // AllowNone) or any status other than OK falls through and takes the File
                    // route.
                    if (res.Status == PromptStatus.Cancel) return;
                    // Only an explicit Block keyword picks the block route, so every other answer
                    // leaves fromBlock false and the file is the default.
                    fromBlock = res.Status == PromptStatus.OK && res.StringResult == "Block";
                }
                UI.TeachBlockWindow.OpenAndBringIn(fromBlock);
            };

            // The drawings' doors into the palette.
            Core.DrawingRole.AskOpenWork = (line, work) =>
            {
                EnsurePalette();
                // With no palette, the answer is false, which means the work is not opened.
                return View != null && View.AskOpenWork(line, work);
            };
            Core.DrawingRole.OpenDrawing = (path) =>
            {
                EnsurePalette();
                if (View != null) View.OpenProjectDrawing(path);
            };
            UI.DrawingsWindow.SheetFileDoor = (door) =>
            {
                EnsurePalette();
                if (View != null) View.SheetFileDoor(door);
            };

            // The snapshot doors.
            Core.ActCommands.TypedSnap = () =>
            {
                EnsurePalette();
                if (RequireJob("Take a Snapshot"))
                    UI.SnapshotUi.Take(View == null ? null : View.Resources);
            };
            Core.ActCommands.TypedSnapList = () =>
            {
                EnsurePalette();
                if (RequireJob("Snapshots"))
                    UI.SnapshotUi.Open(View == null ? null : View.Resources, null, false);
            };
            Core.ActCommands.TypedSnapRestore = () =>
            {
                EnsurePalette();
                if (RequireJob("Restore"))
                    UI.SnapshotUi.Open(View == null ? null : View.Resources, null,
                                        restoreFirst: true);
            };

            // What changed on a sheet since its last issue, from three sources.
            Core.SheetSet.WordsChange = Core.TitleBlocks.TbIssued.ChangedSince;
            Core.SheetSet.CutChange = Core.IssueFiles.ForSince;
            Core.SheetSet.LookChange = Core.CutLook.Change;

            // The draw lives in the AutoCAD tier, so it cannot ride a static
            // wired up from the core; here, where both tiers are one program,
            // the seam fills.
            Core.CutLook.OpenDrawing = Drawing.CutLookReader.Live;
            // If printing the letter in the project's style throws, the raw Rev is returned. A
            // missing RevStage is passed on as an empty string.
            Core.SheetSet.LetterOf = (x) =>
            {
                // The naming is loaded again on every call, so a change in the rev style shows up
                // in the next letter without a restart.
                try { return Core.SheetRevs.Print(x.Rev, x.RevStage ?? "", Core.SheetSet.LoadNaming().RevStyle); }
                catch { return x.Rev; }
            };
            // The clouds' thread: over the project's own method it gives that
            // project's letter; with its own letters it asks each sheet's code.
            Drawing.RevClouds.NextLetter = (s) =>
            {
                try
                {
                    // Every failure in this lambda, whether the project lookup, loading the rev
                    // rules or printing, gives the letter "X".
                    string pid = Data.Db.CurrentProjectId();
                    var rc = Core.SheetRevs.Load(pid);
                    // With OwnLetters set, the sheet's own run decides the next letter. Otherwise
                    // the set-wide next letter is worked out as though s were the only sheet, then
                    // printed in the project's code and style.
                    if (rc.OwnLetters) return rc.PrintNext(s);
                    return Core.SheetRevs.Print(
                        UI.SheetOps.NextSetLetter(pid, new System.Collections.Generic.List<Data.ProjectSheet> { s }),
                        rc.CodeNow, rc.Style);
                }
                catch { return "X"; }
            };
            Core.ActCommands.TypedMakeSheets = () =>
            {
                EnsurePalette();
                if (RequireJob("Make the Sheet Files"))
                    UI.SnapshotUi.MakeSheets(View == null ? null : View.Resources);
            };

            // The welcome.
            try
            {
                // The welcome goes out in headless runs too. There is no active document there, so
                // Say gets a null editor.
                Core.Brand.Say(
                    Application.DocumentManager.MdiActiveDocument?.Editor,
                    $"{BuildInfo.Stamp} loaded. The {Core.Brand.TabMain} ribbon tab is the way in.");
            }
            catch { }

            // Everything below reads AutoCAD's own database, registers a ribbon
            // and writes to the command line. An accoreconsole verify has none
            // of those, so the headless process is left as a test host.
            if (Headless) return;

            // The theme every window asks for by key.
            try { UI.AppTheme.Install(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.AppTheme", ex); }

            // Each guard below has its own try. One that fails is logged and does not stop the
            // ones after it.
            try { UI.PressGuard.Arm(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.PressGuard", ex); }

            try { UI.OwnerCloseGuard.Arm(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.OwnerCloseGuard", ex); }

            // A window mostly off its screen is brought onto it.
            try { UI.WindowPlaceHook.Arm(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.WindowPlaceHook", ex); }

            try { UI.QuitGuard.Install(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.QuitGuard", ex); }

            try { Core.NativePreviewGate.Install(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.NativePreviewGate", ex); }

            // Closing documents are watched from the first ask.
            try { Core.Quiescence.Install(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.Quiescence — closing drawings are watched from the first ask instead", ex); }

            // The tagger's engine runs report their progress.
            try { Annotation.Tidy.TidyEngine.Watch = UI.TagProgress.EngineRun; }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.TagProgress", ex); }

            // Pointing the support-search path at the shared Patterns library.
            try { Core.HatchImporter.EnsureSupportPath(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.EnsureSupportPath", ex); }

            try { Core.AcadPatterns.TidyAtLoad(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.AcadPatterns", ex); }

            // The suite's entries on the right-click menus.
            try { Drawing.HatchContextMenu.Register(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.HatchContextMenu", ex); }
            try { Drawing.TableContextMenu.Register(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.TableContextMenu", ex); }
            try { Drawing.SectionDrawnOn.Register(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.SectionDrawnOn", ex); }
            try { Drawing.TagContextMenu.Register(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.TagContextMenu", ex); }
            try { Drawing.CarParks.CarParkContextMenu.Ensure(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.CarParkContextMenu", ex); }

            // The ribbon tabs.
            try { UI.RibbonTab.Install(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.RibbonTab", ex); }
            // The painter is given a predicate rather than a value, so it sees View change later
            // in the session.
            try { UI.TabPainter.Install(() => View != null); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.TabPainter", ex); }
            try { Drawing.Laying.SheetWatch.Install(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.SheetWatch", ex); }
            try { Drawing.SheetVpOn.Install(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.SheetVpOn", ex); }
            // The engine is warmed on the first Idle tick with a drawing open,
            // so no first click pays for it.
            try { WarmEngineOnIdle(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.WarmEngineOnIdle", ex); }
            // The start-time backup is scheduled here. The matching backup on exit runs first
            // thing in Terminate.
            try { Core.BackupService.ScheduleLibraryBackup(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.ScheduleLibraryBackup", ex); }

            // The tray's Open Card message arrives here as an id and a verb.
            try
            {
                Core.DoubleClickHook.Install();
                // The id and the verb are captured by the posted action, so the card opened later
                // is the one that was clicked.
                Core.DoubleClickHook.OnOpenCard = (id, vk) =>
                {
                    // Post rather than call inline: the double-click arrives
                    // mid-message, and driving the palette there can block.
                    try
                    {
                        // CurrentDispatcher belongs to the thread that raised the double-click.
                        // The action then runs on that thread's dispatcher, after the current
                        // message has been handled.
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                            new System.Action(() =>
                            {
                                // This action runs later, outside the outer try, so it needs its
                                // own catch. Otherwise an exception here would surface on the
                                // dispatcher.
                                try
                                {
                                    EnsurePalette();
                                    if (View != null) View.OpenCardById(id, vk);
                                }
                                catch (Exception ex)
                                {
                                    Core.Fault.Note("PluginEntry.DoubleClick — the card did not open", ex);
                                }
                            }));
                    }
                    catch (Exception ex)
                    {
                        Core.Fault.Note("PluginEntry.DoubleClick — not posted", ex);
                    }
                };
            }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.DoubleClickHook", ex); }
        }

        public void Terminate()
        {
            // Headless hosts skip the backup, the write-back and the claim release. None of those
            // were set up for them: WorkOnCopy is false and Initialize returned early.
            if (Headless)
            {
                // A test host leaves no footprint beyond closing its fault log.
                try { Core.Fault.Shutdown(); } catch { }
                return;
            }
            // Backup before anything else shuts: closing AutoCAD is the exit.
            try { Core.BackupService.AutoOnExit(); } catch { }

            // A project left open at quit is ended ("AutoCAD closing").
            try
            {
                var p = Data.Db.GetCurrentProject();
                // The true passed here is part of ending work at quit. If EndWork throws, the
                // fault text records that the copy stays on this PC.
                if (p != null) Data.Db.EndWork(p.Id, "AutoCAD closing", true);
            }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.Terminate — the project was not written back; its copy stays on this PC and is sent next time", ex); }
            // Release the claim on the current project.
            try { Core.ProjectClaim.ReleaseCurrent(); } catch { }
            try { Drawing.HatchContextMenu.Unregister(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.Unregister", ex); }
            try { Drawing.TagContextMenu.Unregister(); } catch { }
            // The fault log closes last, so that faults from the shutdown steps above can still be
            // written down.
            try { Core.Fault.Shutdown(); } catch { }
        }

        /// <summary>
        /// NoUndoMarker keeps these commands out of the drawing's undo history, since opening a
        /// window changes no drawing data.
        /// </summary>
        [CommandMethod("LSUITE", CommandFlags.NoUndoMarker)]
        public static void ShowPalette()
        {
            // The quiet door. The palette is retired; the work is the ribbon.
            EnsurePalette();
            try { UI.RibbonTab.Activate(); } catch { }
            try
            {
                var ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage(
                    $"\n{Core.Brand.LinePrefix} The palette is retired. " +
                    $"Everything is on two ribbon tabs — {Core.Brand.TabMain}: the Projects button, " +
                    $"the libraries, the project's windows, Tags, Tables, Test; {Core.Brand.TabSheets}: " +
                    $"the set, As It Prints, The Standard, Setting Out, BOQ, Send To, Presentation.\n");
            }
            catch { }
        }

        /// <summary>
        /// The start-up warm-up. Waits on Idle until a drawing is up; then
        /// opens the palette once, logs how long that took, and installs the
        /// plot styles into AutoCAD.
        /// </summary>
        private static void WarmEngineOnIdle()
        {
            // warm is declared before it is assigned so the handler can refer to itself and detach
            // from Idle.
            EventHandler warm = null;
            warm = (s, e) =>
            {
                // Gate on a real document only.
                try { if (Application.DocumentManager.MdiActiveDocument == null) return; }
                catch { return; }

                // Detach FIRST so a slow/throwing warm step is never retried
                // on every later Idle tick.
                try { Application.Idle -= warm; } catch { }

                // Idle can tick again before the detach above takes effect, and a door may already
                // have built the palette. Either way, once View exists there is nothing left to
                // warm, and the timing would not measure a cold start.
                if (View != null) return;   // already past the first drawing

                var sw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    EnsurePalette();
                }
                catch (Exception ex)
                {
                    Core.Fault.Note("PluginEntry — the engine did not warm up on idle", ex);
                    return;
                }
                sw.Stop();

                // The time covers EnsurePalette only. It is taken after the catch, so a failed
                // warm-up logs a fault and never logs a time.
                long warmMs = sw.ElapsedMilliseconds;
                // Warmth is proven in the log, never inferred from the code.
                if (View != null)
                    try { Core.Fault.Act($"startup › engine ready in {warmMs} ms, before any door was pressed"); }
                    catch { }

                // facts: true has the painter read the facts again even if it sees nothing new. View has
                // just gone from null to set, and the painter's predicate from Install reads that.
                try { UI.TabPainter.Kick("engine ready", facts: true); } catch { }

                try
                {
                    // The CTBs into Plot Styles.
                    string ctb = Core.CtbInstall.Run();
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (ctb != null && doc != null) Core.Brand.Say(doc.Editor, ctb);
                }
                catch (Exception ex)
                {
                    Core.Fault.Note("PluginEntry — the CTBs were not put in Plot Styles", ex);
                }
            };
            // This is attached once at load. The handler removes itself on the first Idle that
            // finds a document.
            Application.Idle += warm;
        }

        /// <summary>
        /// When a door cannot run because no project is open, says so on the
        /// command line and opens the Projects window, with the door's command
        /// to resume where there is one.
        /// </summary>
        /// <param name="door">Where the user was headed, in words: "the bill",
        /// "Update Tags". It goes into the sentence that points the way.</param>
        /// <returns>True when a project is open and the door may run.</returns>
        internal static bool RequireJob(string door)
            { return RequireJob(door, true); }

        /// <summary>
        /// opensWindow false is for doors that run straight on the command line, such as Update
        /// Tags and Insert Table. They skip the DrawingLock warning, which only matters when a
        /// window is about to open over the drawing.
        /// </summary>
        internal static bool RequireJob(string door, bool opensWindow)
        {
            try
            {
                // If the project lookup throws, this is treated as no project open. The door is
                // refused and the Projects window is offered, rather than letting the error escape
                // into the command.
                if (Data.Db.GetCurrentProject() != null)
                {
                    if (opensWindow) LandscapeSuite.Core.DrawingLock.Warn(door);
                    return true;
                }
            }
            catch { }

            string why = $"{door} needs a project — none is open. Open one below.";
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                doc?.Editor?.WriteMessage($"\n{Core.Brand.LinePrefix} {why}\n");
            }
            catch { }

            // The Projects window opens, with the command that was asked for
            // to resume once a project is open.
            try
            {
                // If View is null (the migration gate held it back, or it failed to build), only
                // the line above reaches the user. The method still returns false.
                if (View != null) View.ShowJobsWindow(door, ResumeCommandOf(door));
            }
            catch (Exception ex)
            {
                Core.Fault.Note("PluginEntry.RequireJob — the Projects window did not open", ex);
            }
            return false;
        }

        /// <summary>
        /// The door text must match a case word for word, including the ▸ and the – characters. Any
        /// other text, or null, gives null, and the Projects window then opens with nothing to
        /// resume.
        /// </summary>
        private static string ResumeCommandOf(string door)
        {
            // The command each door resumes with once a project is open.
            switch (door ?? "")
            {
                case "Project Health":   return "LSHEALTH";
                case "Schedules":        return "LSSCHEDULE";
                case "Drawings":         return "LSDRAWINGS";
                case "Sheets":           return "LSSHEETS";
                case "Project Info":     return "LSPROJECTINFO";
                case "Project Items":    return "LSITEMS";
                case "Presentation":     return "LSPRESENT";
                case "Presentation Settings": return "LSPRESSET";
                case "Placement Settings": return "LSTAGPLACE";
                // Two door names share one command here. "The Bill" and "BOQ" both resume LSBOQ,
                // just as the Codes pair and the Tables pair each resume one command.
                case "The Bill":
                case "BOQ":              return "LSBOQ";
                case "Codes":
                case "Code Rules":       return "LSCODES";
                case "Issues":           return "LSISSUES";
                case "Renumber":         return "LSRENUMBER";
                case "Set Up the Set ▸ The Numbers": return "LSNAMING";
                // Every single-tag door, including the Runs and Hatches variants, resumes the same
                // LSTAGONE command.
                case "Tag":              return "LSTAGONE";
                case "Tag One":          return "LSTAGONE";
                case "Tag One Runs":
                case "Tag One Hatches":  return "LSTAGONE";
                case "Tag All":          return "LSTAGALL";
                case "Tag Selected":     return "LSTAGSEL";
                case "Group Tag":        return "LSTAGGROUP";
                case "Mirror Left–Right": return "LSTAGMIRRORX";
                case "Mirror Up–Down":   return "LSTAGMIRRORY";
                case "Tag Settings":     return "LSTAGSETTING";
                case "Update Tags":      return "LSTAGUPDATE";
                case "Tables":
                case "Insert Table":     return "LSTABLEINSERT";
                // The table insert run calls RequireJob with "Insert Table", and so do some
                // windows with other door names. Each door only resumes if its exact words appear
                // here.
                case "Export":          return "LSSENDEXCEL";
                default:                 return null;
            }
        }


        /// <summary>
        /// EnsurePalette: if no palette has been created this session, build
        /// it and install its hooks. One per session — never recreated.
        /// </summary>
        internal static void EnsurePalette()
        {
            // This runs again on every door, not just at load. A command can arrive before
            // Initialize has run its own Install, and the call is expected to be harmless when
            // repeated.
            Core.AssemblyResolver.Install();

            // A pending migration may hold the palette back.
            if (!UI.MigrationGate.MayOpen()) return;

            // One palette per session. Everything below, including clearing the chosen project,
            // happens only on the first successful call.
            if (View != null) return;

            // A new session starts with no project chosen.
            try { Data.Db.StartWithNoProject(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry — clearing the project on start", ex); }

            // View is assigned before the hooks are installed, so a failing hook is only logged.
            // The palette still counts as made and is not built again.
            View = new UI.SuitePalette();
            try { View.InstallPlacing(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry — the Placing Panel's hooks", ex); }
            try { View.InstallAssign(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry — Assign to Item's hooks", ex); }
        }

        /// <summary>
        /// LSTEST opens The Test Window.
        /// </summary>
        [CommandMethod("LSTEST", CommandFlags.NoUndoMarker)]
        public static void ShowTest()
        {
            // A frozen user has no business with the test window.
            if (Core.Frozen.Refuse("LSTEST")) return;
            EnsurePalette();
            try { if (View != null) UI.TestWindow.Open(View); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSTEST - the test window did not open", ex); }
        }

        /// <summary>Opens the Jobs window.</summary>
        [CommandMethod("LSJOBS", CommandFlags.NoUndoMarker)]
        public static void ShowJobs()
        {
            EnsurePalette();
            try { if (View != null) View.ShowJobsWindow(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSJOBS - the Projects window did not open", ex); }
        }

        /// <summary>Opens the Project Items window.</summary>
        [CommandMethod("LSITEMS", CommandFlags.NoUndoMarker)]
        public static void ShowProjectItems()
        {
            EnsurePalette();
            // Here the check comes after EnsurePalette, so that the Projects window RequireJob
            // opens has a palette to open from.
            if (!RequireJob("Project Items")) return;
            try { if (View != null) View.ShowProjectItems(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSITEMS — the window did not open", ex); }
        }

        /// <summary>Opens the Soft library window.</summary>
        [CommandMethod("LSLIBSOFT", CommandFlags.NoUndoMarker)]
        public static void ShowSoftLibrary() { ShowLibrary("soft"); }
        [CommandMethod("LSLIBHARD", CommandFlags.NoUndoMarker)]
        public static void ShowHardLibrary() { ShowLibrary("hard"); }
        [CommandMethod("LSLIBSITE", CommandFlags.NoUndoMarker)]
        public static void ShowSiteLibrary() { ShowLibrary("site"); }
        [CommandMethod("LSLIBLIGHT", CommandFlags.NoUndoMarker)]
        public static void ShowLightLibrary() { ShowLibrary("light"); }
        [CommandMethod("LSLIBFURN", CommandFlags.NoUndoMarker)]
        public static void ShowFurnLibrary() { ShowLibrary("furn"); }

        /// <summary>
        /// Opens the window for one of the five library roots —
        /// Soft, Hard, Site, Light or Furniture.
        /// </summary>
        private static void ShowLibrary(string rootPrefix)
        {
            EnsurePalette();
            try { if (View != null) View.ShowLibrary(rootPrefix); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry — the " + rootPrefix + " library did not open", ex); }
        }

        [CommandMethod("LSSHEETNUMBER", CommandFlags.NoUndoMarker)]
        public static void ShowSheetNumber()
        {
            EnsurePalette();
            // Reads the open project — a modal box without one is dead text.
            if (!RequireJob("Numbers and Revisions")) return;
            // The project is read again here, after RequireJob. The window receives the same
            // current project that the check just found.
            try { UI.NumbersRulesWindow.Open(Data.Db.GetCurrentProject(), "number"); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.LSSHEETNUMBER - the window did not open", ex); }
        }

        /// <summary>Opens the Rules window.</summary>
        [CommandMethod("LSRULES", CommandFlags.NoUndoMarker)]
        public static void ShowRules()
        {
            EnsurePalette();
            // Shows the open project's own rules — without one there is nothing to show.
            if (!RequireJob("Rules")) return;
            try { UI.NumbersRulesWindow.Open(Data.Db.GetCurrentProject(), "number"); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.LSRULES - the window did not open", ex); }
        }

        /// <summary>Opens the Code rules window.</summary>
        [CommandMethod("LSCODES", CommandFlags.NoUndoMarker)]
        public static void ShowCodes()
        {
            EnsurePalette();
            // The project's own codes — no project, nothing to show.
            if (!RequireJob("Codes")) return;
            try { if (View != null) View.OpenCodesWindow(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.LSCODES - the window did not open", ex); }
        }

        /// <summary>Opens the Code rules window on the defaults.</summary>
        [CommandMethod("LSCODEDEFAULTS", CommandFlags.NoUndoMarker)]
        public static void ShowCodeDefaults()
        {
            EnsurePalette();
            try { if (View != null) View.OpenCodesWindow(null, libraryDefaults: true); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.LSCODEDEFAULTS - the window did not open", ex); }
        }

        /// <summary>Opens the Edit Lists window.</summary>
        [CommandMethod("LSEDITLISTS", CommandFlags.NoUndoMarker)]
        public static void ShowEditLists()
        {
            EnsurePalette();
            try { UI.EditListsWindow.OpenAlone(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.LSEDITLISTS - the window did not open", ex); }
        }

        /// <summary>Opens the tag Symbol Manager.</summary>
        [CommandMethod("LSSYMBOLS", CommandFlags.NoUndoMarker)]
        public static void ShowSymbols()
        {
            EnsurePalette();
            try { if (View != null) View.OpenSymbolManager(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.LSSYMBOLS - the window did not open", ex); }
        }

        /// <summary>Opens the Tag preferences window, saved per project.</summary>
        [CommandMethod("LSTAGSETTING", CommandFlags.NoUndoMarker)]
        public static void ShowTagPrefs()
        {
            EnsurePalette();
            // The preferences are saved per project — without one there is
            // nothing to set them on.
            if (!RequireJob("Tag Settings")) return;
            try { if (View != null) View.OpenTagPrefs(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.LSTAGSETTING - the window did not open", ex); }
        }

        [CommandMethod("LSSCHEDULE", CommandFlags.NoUndoMarker)]
        public static void ShowSchedule()
        {
            EnsurePalette();
            // Tagging and the quantities belong to one project's drawings.
            if (!RequireJob("Schedules")) return;
            try { if (View != null) View.ShowScheduleWindow(); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry.LSSCHEDULE - the window did not open", ex); }
        }

        /// <summary>The table run, through the command line.</summary>
        internal static void StartTableRun()
        {
            EnsurePalette();
            // A table is built from one project's schedules — without a
            // project there is nothing to build from.
            if (RequireJob("Insert Table", opensWindow: false)) RunTableRun();
        }

        internal static void RunTableRun()
        {
            try
            {
                // WireTableRun only runs when a palette exists. The typed run still starts without
                // one.
                if (View != null) View.WireTableRun();
                Drawing.TableRun.Typed();
            }
            catch (Exception ex) { Core.Fault.Note("PluginEntry — Insert Table did not start", ex); }
        }

        /// <summary>Opens Send To with a way out already chosen.</summary>
        [CommandMethod("LSSENDEXCEL", CommandFlags.NoUndoMarker)]
        public static void SendExcel()
        {
            EnsurePalette();
            if (RequireJob("Send To Excel")) OpenSendTo(Core.Tables.WayOut.Excel);
        }

        [CommandMethod("LSSENDCSV", CommandFlags.NoUndoMarker)]
        public static void SendCsv()
        {
            EnsurePalette();
            if (RequireJob("Send To CSV")) OpenSendTo(Core.Tables.WayOut.Csv);
        }

        [CommandMethod("LSSENDCOPY", CommandFlags.NoUndoMarker)]
        public static void SendCopy()
        {
            EnsurePalette();
            if (RequireJob("Copy as Text")) OpenSendTo(Core.Tables.WayOut.Copy);
        }

        internal static void OpenSendTo(Core.Tables.WayOut way)
        {
            try { if (View != null) View.OpenSendTo(way, null); }
            catch (Exception ex) { Core.Fault.Note("PluginEntry — Send To did not open", ex); }
        }

        [CommandMethod("LSPROJECTINFO", CommandFlags.NoUndoMarker)]
        public static void ShowProjectInfo()
        {
            EnsurePalette();
            if (!RequireJob("Project Info")) return;
            try
            {
                // Open returns true when the info was changed. Only then is the palette told, so a
                // cancelled window refreshes nothing.
                if (UI.ProjectInfoWindow.Open(null) && View != null)
                {
                    View.AfterProjectInfoChanged();
                }
            }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSPROJECTINFO - the project info window did not open", ex); }
        }

        /// <summary>Opens the read-only Project Health report.</summary>
        [CommandMethod("LSHEALTH", CommandFlags.NoUndoMarker)]
        public static void ShowHealth()
        {
            EnsurePalette();
            // The report reads one project — without one it has nothing to say.
            if (!RequireJob("Project Health")) return;
            // No palette means the migration gate or a failed build held it back. The user is told
            // on the command line instead of being met with silence.
            if (View == null)
            {
                SayFront(HealthNotOpened(null));
                return;
            }
            try { View.ShowProjectHealth(); }
            catch (Exception ex)
            {
                Core.Fault.Note("PluginEntry.LSHEALTH - the health window did not open", ex);
                // The exception's message goes into the prompt line. HealthNotOpened drops a
                // trailing full stop so the sentence does not end with two.
                SayFront(HealthNotOpened(ex.Message));
            }
        }

        /// <summary>
        /// The prompt's words for a health check that could not open.
        /// </summary>
        internal static string HealthNotOpened(string why)
        {
            // Null or empty gives the general "not ready" line, so a palette that is simply
            // missing is reported without a reason.
            return !string.IsNullOrEmpty(why)
                ? "Project Health did not open: " + why.TrimEnd('.') + ". What Went Wrong has the details."
                : "Project Health did not open: the suite is not ready (its database check stopped it). Open it again from the ribbon.";
        }

        static void SayFront(string text)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // With no document there is nowhere to write, and the text is dropped.
                if (doc != null) Core.Brand.Say(doc.Editor, text);
            }
            catch { }
        }

        /// <summary>Opens the Bill of Quantities report.</summary>
        [CommandMethod("LSBOQ", CommandFlags.NoUndoMarker)]
        public static void ShowBoq()
        {
            EnsurePalette();
            if (!RequireJob("BOQ")) return;
            try { if (View != null) View.ShowBoq(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSBOQ - the bill did not open", ex); }
        }

        /// <summary>Opens the Drawings window.</summary>
        [CommandMethod("LSDRAWINGS", CommandFlags.NoUndoMarker)]
        public static void ShowDrawings()
        {
            EnsurePalette();
            // A ledger of this project's drawings has nothing to say without one.
            if (!RequireJob("Drawings")) return;
            try { if (View != null) View.ShowDrawings(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSDRAWINGS - the drawings window did not open", ex); }
        }

        /// <summary>The Standard: this drawing's layers, named in the project's own words.</summary>
        [CommandMethod("LSLAYERS", CommandFlags.NoUndoMarker)]
        public static void ShowLayers()
        {
            EnsurePalette();
            // Opens without a project: the layers are the drawing's.
            try { if (View != null) View.ShowLayers(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSLAYERS - The Standard did not open", ex); }
        }

        /// <summary>The Standard, opened from its own door.</summary>
        [CommandMethod("LSSTANDARD", CommandFlags.NoUndoMarker)]
        public static void ShowStandard()
        {
            EnsurePalette();
            try { if (View != null) View.ShowStandard(0, null); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSSTANDARD - The Standard did not open", ex); }
        }

        /// <summary>Opens the Sheets window.</summary>
        [CommandMethod("LSSHEETS", CommandFlags.NoUndoMarker)]
        public static void ShowSheets()
        {
            EnsurePalette();
            // The set and the letters it runs on belong to one project.
            if (!RequireJob("Sheets")) return;
            try { if (View != null) View.ShowSheets(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSSHEETS - the sheets window did not open", ex); }
        }

        /// <summary>Opens the Issues window (the project's change log).</summary>
        [CommandMethod("LSISSUES", CommandFlags.NoUndoMarker)]
        public static void ShowIssues()
        {
            EnsurePalette();
            if (!RequireJob("Issues")) return;
            try
            {
                string why = UI.HistoryWindow.OpenForCurrent();
                if (!string.IsNullOrEmpty(why))
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    doc?.Editor.WriteMessage($"\n{Core.Brand.LinePrefix} {why}\n");
                }
            }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSISSUES - the issues window did not open", ex); }
        }

        /// <summary>Opens Close the Gaps in the Codes.</summary>
        [CommandMethod("LSRENUMBER", CommandFlags.NoUndoMarker)]
        public static void ShowRenumber()
        {
            EnsurePalette();
            if (!RequireJob("Renumber")) return;
            try { UI.SuitePalette.RenumberFromCommand(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSRENUMBER - Close the Gaps in the Codes did not open", ex); }
        }

        /// <summary>Opens the name convention window.</summary>
        [CommandMethod("LSNAMING", CommandFlags.NoUndoMarker)]
        public static void ShowNaming()
        {
            EnsurePalette();
            // The name convention belongs to the open project.
            if (!RequireJob("Set Up the Set ▸ The Numbers")) return;
            try { UI.SetUpTheSetWindow.OpenForCurrent(2); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSNAMING - the name convention window did not open", ex); }
        }

        /// <summary>Opens the Settings window.</summary>
        [CommandMethod("LSSETTINGS", CommandFlags.NoUndoMarker)]
        public static void ShowSettings()
        {
            EnsurePalette();
            try { if (View != null) View.ShowSettings(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSSETTINGS - the settings window did not open", ex); }
        }

        /// <summary>Account and Licence. No project required.</summary>
        [CommandMethod("LSACCOUNT", CommandFlags.NoUndoMarker)]
        public static void ShowAccount()
        {
            // There is no EnsurePalette and no project check here, so Account opens even when the
            // palette cannot be built. The resources are then null.
            try
            {
                UI.LicenceWindows.Account(View != null ? View.Resources : null);
            }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSACCOUNT - the Account window did not open", ex); }
        }

        /// <summary>About — the suite's own titles.</summary>
        [CommandMethod("LSABOUT", CommandFlags.NoUndoMarker)]
        public static void ShowAbout()
        {
            EnsurePalette();
            try { UI.AboutWindow.Open(View != null ? View.Resources : null); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSABOUT - the About window did not open", ex); }
        }

        /// <summary>Opens the Presentation Settings window.</summary>
        [CommandMethod("LSPRESSET", CommandFlags.NoUndoMarker)]
        public static void ShowPresentationSettings()
        {
            // The frozen check runs first, before any palette is built or project is required.
            if (Core.Frozen.Refuse("LSPRESSET")) return;
            EnsurePalette();
            // Its buttons only work with a project open.
            if (!RequireJob("Presentation Settings")) return;
            try { if (View != null) View.ShowPresentationSettings(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSPRESSET - the Presentation Settings window did not open", ex); }
        }

        /// <summary>Opens the Presentation window.</summary>
        [CommandMethod("LSPRESENT", CommandFlags.NoUndoMarker)]
        public static void ShowPresentation()
        {
            if (Core.Frozen.Refuse("LSPRESENT")) return;
            EnsurePalette();
            // The presentation works the open project's drawings.
            if (!RequireJob("Presentation")) return;
            try { if (View != null) View.ShowPresentation(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSPRESENT - the Presentation window did not open", ex); }
        }

        /// <summary>
        /// Opens the Presentation Palette.
        /// </summary>
        [CommandMethod("LSPRESPALETTE", CommandFlags.NoUndoMarker)]
        public static void ShowPresentationPalette()
        {
            if (Core.Frozen.Refuse("LSPRESPALETTE")) return;
            EnsurePalette();
            try { if (View != null) View.ShowPresentationPalette(); }
            catch (Exception ex)
            { Core.Fault.Note("PluginEntry.LSPRESPALETTE - the Presentation Palette did not open", ex); }
        }

        /// <summary>What has gone wrong, written down. With the palette it
        /// opens the send-report window; without it, a report is built and
        /// shown in Explorer.
        /// </summary>
        [CommandMethod("LSCRASH", CommandFlags.NoUndoMarker)]
        public static void CrashReport()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument?.Editor;
            try
            {
                EnsurePalette();
                if (View != null) View.ShowSendReport();
                else
                {
                    // The palette cannot exist where the suite refuses to
                    // start, which is exactly when a report is wanted.
                    string why;
                    // Build returns null on failure and gives the reason through why. An unknown
                    // reason shows as "unknown".
                    string path = Core.FaultReport.Build(out why);
                    if (path == null)
                    {
                        ed?.WriteMessage($"\n{Core.Brand.LinePrefix} could not write a report: "
                            + (why ?? "unknown") + "\n");
                        return;
                    }
                    Core.FaultReport.Reveal(path);
                    // Distinct and Count are this session's totals from the fault log, read after
                    // the report was written.
                    ed?.WriteMessage($"\n{Core.Brand.LinePrefix} report written and shown in Explorer:\n  {path}\n  ({Core.Fault.Distinct} distinct fault(s), {Core.Fault.Count} total, this session)\n");
                }
            }
            catch (Exception ex)
            {
                Core.Fault.Note("PluginEntry.LSCRASH", ex);
                ed?.WriteMessage($"\n{Core.Brand.LinePrefix} report: {ex.Message}\n");
            }
        }

        /// <summary>
        /// LSCRASHFOLDER — the folder the reports are written to.
        /// </summary>
        [CommandMethod("LSCRASHFOLDER", CommandFlags.NoUndoMarker)]
        public static void CrashFolder()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument?.Editor;
            string f = Core.Fault.Folder;
            // A null Folder means no writable place was found, so there is nothing to reveal.
            if (f == null)
            {
                ed?.WriteMessage($"\n{Core.Brand.LinePrefix} nowhere on this machine was writable, so nothing has been recorded.\n");
                return;
            }
            Core.FaultReport.Reveal(f);
            ed?.WriteMessage($"\n{Core.Brand.LinePrefix} crash reports: {f}\n");
        }

        /// <summary>Update Tags (a direct tag pass with progress).</summary>
        [CommandMethod("LSTAGUPDATE")]
        public static void UpdateTags()
        {
            EnsurePalette();
            if (!RequireJob("Update Tags", opensWindow: false)) return;
            // A project being open is not enough. A drawing lock refuses the pass, and Refuse is
            // trusted to tell the user why.
            if (Core.DrawingLock.Refuse("Update Tags")) return;
            // The origin is stamped before the pass, so the tag run records which command started
            // it.
            Core.TagOrigin.Door("LSTAGUPDATE");
            try
            {
                // The null-conditional call means a missing palette silently skips the pass after
                // all the checks have passed.
                View?.UpdateTagsGuarded();
            }
            catch (Exception ex)
            {
                Core.Fault.Note("PluginEntry.LSTAGUPDATE", ex);
                var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage($"\n{Core.Brand.LinePrefix} update tags: {ex.Message}\n");
            }
        }
    }
}
