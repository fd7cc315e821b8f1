/*
 * Starts a laying run in the active AutoCAD drawing from several entry points: tile presses for a
 * border or a whole pavement, typed commands, and areas handed over with a door or a press. Each
 * entry first records what to lay through LayingDoors. It then calls Run directly if a matching
 * command is already executing, runs it under ActCommands if no command is active, or queues the
 * command string to the editor. Run takes the recorded route back, checks the lock, project and
 * unit, and keeps only handed-over ids that are still live in this drawing. It then opens a
 * LayRunSession and publishes it in Now while the loop runs. The finally block clears Now and
 * closes the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing.Laying {
    public static class LayRun {
        /// <summary>
        /// Set by Run just before the session loop starts and cleared in its finally block. While
        /// it is non-null, StartBorder, OpenOn, OnLaidAreas and Pave return without recording a
        /// route.
        /// </summary>
        internal static LayRunSession Now;
        public static void Border(Database db, string itemId, string variantKey, string name) {
            StartBorder(db, itemId, variantKey, name, null);
        }

        /// <summary>
        /// The ids are copied into a new list, so later changes to the caller's list do not reach
        /// the recorded route. A null list stays null, so Run will prompt for areas.
        /// </summary>
        public static void BorderOn(Database db, IList<ObjectId> ids) {
            StartBorder(db, null, null, null, ids == null ? null : new List<ObjectId>(ids));
        }

        private static void StartBorder(Database db, string itemId, string vk, string name, List<ObjectId> ids) {
            if (db == null) {
                return;
            }
            // While a run is open, nothing is recorded and the user is told to finish that Lay
            // first. The message is best-effort, and a failure to write it is ignored.
            if (Now != null) {
                try {
                    Document d = Application.DocumentManager.MdiActiveDocument;
                    if (d != null) {
                        Say(d.Editor, "a Lay is open: press Lay or Esc there first, then Border again.");
                    }
                } catch {
                }
                return;
            }
            // The route is recorded before any dispatch, so Run finds it however it is reached. If
            // LSLAY or LSBORDER is already executing, Run is called inside that command.
            LayingDoors.NextBorder(db, itemId, vk, name, ids);
            if (ActCommands.Inside && (ActCommands.Current == "LSLAY" || ActCommands.Current == "LSBORDER")) {
                Run();
                return;
            }
            if (!ActCommands.Inside) {
                ActCommands.Run("LSBORDER", Run);
                return;
            }
            // Inside some other command, LSBORDER is queued only when QueuedCommand.Marked()
            // returns true. Otherwise the recorded route simply waits for a later Run.
            try {
                Document d = Application.DocumentManager.MdiActiveDocument;
                if (d != null && QueuedCommand.Marked()) {
                    d.SendStringToExecute("_.LSBORDER ", true, false, true);
                }
            } catch (Exception ex) {
                Fault.Note("LayRun.Border — LSBORDER was not sent", ex);
            }
        }

        public static void BorderTyped() {
            Document d = Application.DocumentManager.MdiActiveDocument;
            if (d == null) {
                return;
            }
            // A route that is already waiting, such as one recorded by StartBorder before it
            // queued LSBORDER, takes precedence over the pickfirst set.
            if (!LayingDoors.Waiting) {
                LayingDoors.NextBorder(d.Database, null, null, null, PickFirst(d.Editor));
            }
            Run();
        }

        /// <summary>
        /// Returns the implied selection and then clears it, so the same objects are not picked up
        /// again. Returns null when there is no selection or reading fails, which leads Run to
        /// prompt.
        /// </summary>
        private static List<ObjectId> PickFirst(Editor ed) {
            try {
                PromptSelectionResult psr = ed.SelectImplied();
                if (psr.Status == PromptStatus.OK && psr.Value != null) {
                    List<ObjectId> e = psr.Value.GetObjectIds().ToList();
                    try {
                        ed.SetImpliedSelection(new ObjectId[0]);
                    } catch {
                    }
                    return e;
                }
            } catch (Exception ex) {
                Fault.Note("LayRun — the pickfirst set was not read", ex);
            }
            return null;
        }

        public static void Typed(LayDoor door) {
            Document d = Application.DocumentManager.MdiActiveDocument;
            if (d == null) {
                return;
            }
            if (!LayingDoors.Waiting) {
                LayingDoors.Next(door, d.Database, null);
            }
            Run();
        }

        public static void OpenOn(Database db, IList<ObjectId> ids, LayDoor door) {
            // An empty or null id list, or an open run, drops the request entirely. Unlike
            // StartBorder, being inside any command is enough to call Run directly.
            if (db == null || ids == null || ids.Count == 0 || Now != null) {
                return;
            }
            if (door == LayDoor.Border) {
                LayingDoors.NextBorder(db, null, null, null, new List<ObjectId>(ids));
                if (ActCommands.Inside) {
                    Run();
                } else {
                    ActCommands.Run("LSBORDER", Run);
                }
                return;
            }
            LayingDoors.Next(door, db, new List<ObjectId>(ids));
            if (ActCommands.Inside) {
                Run();
                return;
            }
            ActCommands.Run("LSLAY", Run);
        }

        public static void OnLaidAreas(Database db, IList<ObjectId> ids, LayPress press) {
            if (db == null || ids == null || ids.Count == 0 || Now != null) {
                return;
            }
            // Only a laid-area route carries the press, which Run later takes with TakePress and
            // hands to the session as Pending.
            LayingDoors.NextLaidArea(db, new List<ObjectId>(ids), press);
            if (ActCommands.Inside) {
                Run();
                return;
            }
            ActCommands.Run("LSLAY", Run);
        }

        public static void Run() {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) {
                return;
            }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            object pre;
            // The route's handed ids come back through pre. The pave is taken only for a new-area
            // route and the press only for a laid-area route. All of this happens before the lock,
            // project and unit checks can return early.
            LayDoorRoute route = LayingDoors.Take(db, out pre, SameDrawing.IsAny);
            LayPave fuse = route.NewArea ? LayingDoors.TakePave() : null;
            LayPress press = route.Door == LayDoor.LaidArea ? LayingDoors.TakePress() : null;
            if (DrawingLock.Refuse("LSLAY")) {
                return;
            }
            string noProject = NoProject(db);
            if (noProject != null) {
                Say(ed, noProject);
                return;
            }
            if (ThumbnailService.UnitShortOf(db) == null) {
                Say(ed, "this drawing has no unit, and neither does the project — a tile cannot be laid at true size in an unknown unit. Set the project's unit in Project Info ▸ How It Is Drawn, or its own in Drawings ▸ this drawing ▸ Set Up Once ▸ Unit.");
                return;
            }
            string uw;
            // unitWarn and the fuller text in uw are stored on the session so the loop can show
            // them.
            string unitWarn = UnitWarnAtRun.Say(doc, out uw);

            List<ObjectId> givenAll = pre as List<ObjectId>;
            // handed is -1 when no ids came with the route, otherwise the count before filtering.
            // For example, if 5 are handed and 2 have since been erased, the message reads "2 of
            // the 5 areas picked are gone … laying the other 3."
            int handed = givenAll == null ? -1 : givenAll.Count;
            if (givenAll != null) {
                // still HERE, of this drawing: what was picked can be erased, or another drawing's
                // by then — never a placer pointed across
                givenAll = givenAll.Where(i => !i.IsNull && !i.IsErased && SameDrawing.Is(i.Database, db)).ToList();
            }
            // A laid-area run never prompts for areas. Without surviving handed areas it logs the
            // reason and stops.
            if (route.Door == LayDoor.LaidArea) {
                if (givenAll == null || givenAll.Count == 0) {
                    Fault.Act("LSLAY › the Laid Area tab's areas did not arrive: "
                        + (handed < 0
                            ? (LayingDoors.LastTake == LayingDoors.TakeWas.OtherDrawing ? "handed over for another drawing" : "none handed over (taken before)")
                            : handed + " handed over, none still in this drawing"));
                    Say(ed, "the areas picked are no longer in this drawing (erased, or another drawing's) — nothing laid. Pick them again.");
                    return;
                }
                if (givenAll.Count < handed) {
                    Say(ed, (handed - givenAll.Count) + " of the " + handed + " areas picked "
                        + ((handed - givenAll.Count) == 1 ? "is" : "are") + " gone (erased, or another drawing's) — laying the other " + givenAll.Count + ".");
                }
            }

            List<ObjectId> ids;
            // Sources in order: a border-only run takes what was handed, or an empty list. A
            // pavement run starts empty. Otherwise the surviving handed ids are used, and only
            // then the user is asked to select.
            if (route.BorderOnly) {
                ids = givenAll ?? new List<ObjectId>();
            } else if (fuse != null) {
                // the Pavements tab's door arrives with the design to make, not with areas to lay:
                // start empty, and the design is spread after the rail is up
                ids = new List<ObjectId>();
            } else if (givenAll != null && givenAll.Count > 0) {
                ids = givenAll;
            } else {
                ids = LayPlacer.Pick(ed, route.Part == LayPart.Band
                    ? "\nSelect the hardscape areas to border: "
                    : "\nSelect the hardscape areas to lay: ");
            }
            // An empty selection ends the run silently. Pavement and border-only runs still open a
            // session with no areas.
            if (ids.Count == 0 && fuse == null && !route.BorderOnly) {
                return;
            }
            // When the session cannot open (null), Now stays null and the hooks never fire.
            LayRunSession s = route.BorderOnly ? LayRunSession.OpenBorder(doc, ids, route, fuse) : LayRunSession.Open(doc, ids, route, fuse);
            if (s == null) {
                return;
            }
            s.Pending = press;
            s.UnitWords = unitWarn;
            s.UnitWhole = uw;
            // Now is set before the RunStarted hook and the loop, so entries made from inside the
            // loop see an open run. A failing hook is logged and does not stop the run.
            Now = s;
            try {
                if (LayingHooks.RunStarted != null) {
                    LayingHooks.RunStarted();
                }
            } catch (Exception sx) {
                Fault.Note("LayRun — Project Items did not step aside", sx);
            }
            try {
                // Only a pavement run that is not border-only begins by taking the design to
                // spread.
                if (fuse != null && !route.BorderOnly) {
                    s.TakeDrop();
                }

                s.Loop();
            } finally {
                Now = null;
                s.Close();
                try {
                    if (LayingHooks.RunEnded != null) {
                        LayingHooks.RunEnded();
                    }
                } catch (Exception ex) {
                    Fault.Note("LayRun — Project Items did not come back", ex);
                }
            }
        }

        /// <summary>
        /// Returns null when a project is current, or when the check itself fails so the run goes
        /// on. Otherwise it returns the words for a missing project, naming the project that the
        /// drawing's stamp points to when that project is listed.
        /// </summary>
        private static string NoProject(Database db) {
            try {
                if (Data.Db.GetCurrentProject() != null) {
                    return null;
                }
                string stamp = null;              // the CALLING drawing's stamp, not the ambient
                try {                             // project's row
                    stamp = ProjectStamp.ReadInCommand(db);
                } catch {
                }
                string named = null;              // the project that stamp names, where it is known
                if (!string.IsNullOrEmpty(stamp)) {
                    foreach (Data.Project p in Data.Db.GetProjects()) {
                        if (p != null && p.Id == stamp) {
                            // The project's code is preferred, and its name is used when the code
                            // is empty.
                            named = string.IsNullOrEmpty(p.Code) ? p.Name : p.Code;
                            break;
                        }
                    }
                }
                return LayingDoors.NoProjectWords(named);
            } catch (Exception ex) {
                Fault.Note("LayRun — whether a project is open was not read; the run goes on", ex);
                return null;
            }
        }

        /// <summary>
        /// Writes one prefixed line to the command line. Any failure to write is swallowed, so
        /// messages never end a run.
        /// </summary>
        internal static void Say(Editor ed, string s) {
            try {
                ed.WriteMessage("\n" + Brand.LinePrefix + " LSLAY › " + s);
            } catch {
            }
        }

        /// <summary>Whole-pavement laying from a Project Items tile press: the pavement door is
        /// opened and LSLAY is run, or sent when another command is running.</summary>
        public static void Pave(Database db, string itemId, string variantKey, string name) {
            // A pavement needs an item id. Without one, or without a database, nothing is
            // recorded.
            if (db == null || string.IsNullOrEmpty(itemId)) {
                return;
            }
            if (Now != null) {
                try {
                    Document open = Application.DocumentManager.MdiActiveDocument;
                    if (open != null) {
                        Say(open.Editor, "a Lay is open: press Lay or Esc there first, then Lay again.");
                    }
                } catch {
                }
                return;
            }
            LayingDoors.NextPave(db, itemId, variantKey, name);
            // Unlike the border path, Run is called directly only when LSLAY itself is the command
            // executing.
            if (ActCommands.Inside && ActCommands.Current == "LSLAY") {
                Run();
                return;
            }
            if (!ActCommands.Inside) {
                ActCommands.Run("LSLAY", Run);
                return;
            }
            try {
                Document d = Application.DocumentManager.MdiActiveDocument;
                if (d != null && QueuedCommand.Marked()) {
                    d.SendStringToExecute("_.LSLAY ", true, false, true);
                }
            } catch (Exception ex) {
                Fault.Note("LayRun.Pave — LSLAY was not sent", ex);
            }
        }
    }
}
