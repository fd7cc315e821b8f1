/*
 * Registers the AutoCAD commands for annotation marks, named coordinate systems, paper space,
 * access, hosted pieces, placing and section marks, and routes each one into the class's shared
 * run helpers. Several commands first check, under the Gate lock, whether the palette has queued
 * them. A queued command goes to Execute. Otherwise the command checks the drawing lock and runs
 * inline, with the shared Inside and Current flags set for the run and cleared in a finally block.
 * The LSUCS path reads the current UCS, shows a modal window whose Add callback prompts on the
 * command line and saves to the project, then, after the window closes, applies renames and sets
 * the chosen UCS current.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace LandscapeSuite.Core
{
    public static partial class ActCommands
    {
        /// <summary>
        /// Sets Inside and Current for the length of the run and clears them in finally, even when
        /// go throws, so a failed run never leaves them set. An exception is recorded under
        /// "ActCommands." plus name and echoed briefly on the command line.
        /// </summary>
        static void Fallback(string name, string current, System.Action go)
        {
            Inside = true; Current = current;
            try { go(); }
            catch (System.Exception ex) { Fault.Note("ActCommands." + name, ex);
                // Reporting can itself fail, for example with no active document; that failure is
                // swallowed so the catch block never throws out of the command.
                try { var d = Application.DocumentManager.MdiActiveDocument;
                    if (d != null) d.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + name + " stopped: " + ex.Message + "\n"); } catch { } }
            finally { Inside = false; Current = null; }
        }

        #region Annotation

        /// <summary>
        /// The key LightScale and a fallback that redraws light ink definitions for the active
        /// document go to QueuedOr; the document is passed as found, even if null.
        /// </summary>
        [CommandMethod("LSLIGHTSCALE", CommandFlags.Modal)]
        public static void CmdLightScale() => QueuedOr(LightScale, () =>
            { var d = Application.DocumentManager.MdiActiveDocument; LightInkDefs.Redraw(d); });

        [CommandMethod("LSLIGHTMARK", CommandFlags.Modal)]
        public static void CmdLightMark() => Execute(LightMark);

        /// <summary>
        /// The job check comes before anything else, and UsePickSet lets a preselection reach the
        /// typed marker command.
        /// </summary>
        [CommandMethod("LSMARK", CommandFlags.UsePickSet)]
        public static void CmdMark()
        {
            // Without an open job the command ends here and nothing is recorded.
            if (!PluginEntry.RequireJob("Mark a Point From Another Drawing")) { return; }
            UsageRun(Mark, Drawing.SiteUse.MarkerCommand.Typed);
        }

        [CommandMethod("LSMARKFOLLOW", CommandFlags.Modal)]
        public static void CmdMarkFollow()
        {
            bool queued;
            // _queued is read under Gate so the check is consistent with whatever adds entries. A
            // queued run goes to Execute; a typed one checks the drawing lock, then runs Follow
            // directly.
            lock (Gate) { queued = _queued.ContainsKey(MarkFollow); }
            if (queued) { Execute(MarkFollow); return; }
            if (DrawingLock.Refuse(MarkFollow)) { return; }
            UsageRun(MarkFollow, () => Drawing.SiteUse.MarkerCommand.Follow(Application.DocumentManager.MdiActiveDocument));
        }

        #endregion

        #region Coordinate systems

        /// <summary>The command line's own record of a run.</summary>
        static void UcsSay(Autodesk.AutoCAD.EditorInput.Editor ed, string s)
        {
            // A failure writing to the command line is swallowed, so a status message never stops
            // a UCS command.
            try { ed.WriteMessage("\n" + Brand.LinePrefix + " " + s + "\n"); } catch { }
        }

        [CommandMethod("LSUCS", CommandFlags.Modal)]
        public static void CmdUcsWindow()
        {
            // Any exception in the window's life, including from the callbacks, ends in Stopped
            // under UcsWindowCmd.
            try
            {
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob("Coordinate Systems")) { return; }
                var doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) { return; }
                var ed = doc.Editor;
                string note = "Each is written into every project drawing as it opens: the ViewCube's menu and UCSMAN list them.";
                double oX, oY, a; string curName;
                // The current UCS is read once to seed the window; only its angle and name are
                // passed on, and the origin is discarded.
                NamedUcsDraw.Current(doc, out oX, out oY, out a, out curName);
                // The palette view's resources are used when a palette view exists, otherwise
                // null.
                var win = new NamedUcsWindow(PluginEntry.View != null ? PluginEntry.View.Resources : null,
                    a, curName, note);
                // The callback returns the text the window shows. The project save comes first: if
                // it fails, the error is returned and the drawing is untouched. Only then is the
                // record written into this drawing, and the reply says whether that write landed.
                win.Add = pick =>
                {
                    // Picked on the drawing, then saved to the project and written into this drawing.
                    NamedUcs u;
                    // StartUserInteraction hides the modal window while the editor prompts, and
                    // disposing it brings the window back, even when the picking returns null.
                    using (ed.StartUserInteraction(win)) { u = AddAtCommandLine(doc, pick); }
                    if (u == null) { return "Nothing added."; }
                    string err;
                    if (!Db.NamedUcsSave(u, out err)) { return err; }
                    bool live = WriteIntoFront(doc, new[] { u });
                    var done = "\"" + u.Name + "\" added" + (live ? " and written into this drawing."
                        : ": project drawings take it as they open.");
                    UcsSay(ed, done);
                    return done;
                };
                // Read live each time the window asks.
                win.CurrentAngle = () =>
                {
                    double cox, coy, ca2; string cn;
                    // Origin and name are discarded; only the angle goes back to the window.
                    NamedUcsDraw.Current(doc, out cox, out coy, out ca2, out cn);
                    return ca2;
                };
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModalWindow(
                    Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Handle, win, false);
                // The ribbon's UCS name list is refreshed from the project after the window
                // closes. A failure here is ignored, and the renames and Set Current still follow.
                try { UI.RibbonTab.SetUcsNames(Db.NamedUcsList().Select(x => x.Name).ToList()); } catch { }
                // Renames made in the window: this drawing's own copy follows each one.
                foreach (var kv in win.Renamed) { RenameFollows(doc, kv.Key, kv.Value); }
                // Set Current last: turning the view is what the user asked, and one Ctrl+Z puts it back.
                if (win.Chosen == NamedUcsWindow.Pick.SetCurrent && win.Picked != null
                    && NamedUcsDraw.SetCurrent(doc, win.Picked))
                {
                    // Reported only when SetCurrent returns true; a refused or failed set stays
                    // silent.
                    UcsSay(ed, "UCS \"" + win.Picked.Name + "\" is current, the view turned to it. One Ctrl+Z puts it back.");
                }
            }
            catch (System.Exception ex) { Stopped(UcsWindowCmd, ex); }
        }

        /// <summary>
        /// Asks on the command line, as AutoCAD's own UCS does: the points, then the name.
        /// Null when abandoned.
        /// </summary>
        static NamedUcs AddAtCommandLine(Document doc, NamedUcsWindow.Pick how)
        {
            // Returns null on Escape at any prompt, on a refused construction (with why echoed),
            // or after five rejected names.
            var ed = doc.Editor;
            // tW maps points picked in the current UCS into world coordinates.
            var tW = ed.CurrentUserCoordinateSystem;
            string why = null;
            NamedUcs u = null;
            // No prompts here: the current UCS's origin and its X and Z axes, already in world
            // terms, go to FromAxes, which may return null and set why.
            if (how == NamedUcsWindow.Pick.TakeCurrent)
            {
                var cs = tW.CoordinateSystem3d;
                u = NamedUcsMath.FromAxes(cs.Origin.X, cs.Origin.Y, cs.Origin.Z,
                    cs.Xaxis.X, cs.Xaxis.Y, cs.Xaxis.Z, cs.Zaxis.X, cs.Zaxis.Y, cs.Zaxis.Z, out why);
            }
            else if (how == NamedUcsWindow.Pick.ThreeClicks)
            {
                // AutoCAD's 3-point way: picked in the current UCS, stored in world coordinates.
                var o1 = Pt(ed, "\n" + Brand.LinePrefix + " Click the new UCS's origin: ", null);
                if (o1 == null) { return null; }
                var p1X = Pt(ed, "\n" + Brand.LinePrefix + " Click a point on its +X axis: ", o1);
                if (p1X == null) { return null; }
                var p2X = Pt(ed, "\n" + Brand.LinePrefix + " Click a point on its +Y side: ", o1);
                if (p2X == null) { return null; }
                // All three picks are moved to world. FromThreeClicks takes the origin's Z but
                // only X and Y of the two axis points.
                var o = o1.Value.TransformBy(tW);
                var p = p1X.Value.TransformBy(tW);
                var y = p2X.Value.TransformBy(tW);
                u = NamedUcsMath.FromThreeClicks(o.X, o.Y, o.Z, p.X, p.Y, y.X, y.Y, out why);
            }
            else if (how == NamedUcsWindow.Pick.OriginAngle) // asked in the current UCS, stored in world like every other
            {
                var oP = Pt(ed, "\n" + Brand.LinePrefix + " Origin (in the current UCS): ", null);
                if (oP == null) { return null; }
                var aD = new PromptDoubleOptions("\n" + Brand.LinePrefix
                    + " The X axis's angle in degrees, from the current UCS's X, anticlockwise <0>: ")
                { AllowNone = true, DefaultValue = 0, UseDefaultValue = true };
                var ad = ed.GetDouble(aD);
                // Escape or cancel abandons; Enter gives status None and takes the default of 0
                // degrees.
                if (ad.Status != PromptStatus.OK && ad.Status != PromptStatus.None) { return null; }
                double deg = ad.Status == PromptStatus.OK ? ad.Value : 0;
                var cs = tW.CoordinateSystem3d;
                // A tilted current UCS has no single base angle: say so rather than build a wrong one.
                if (System.Math.Abs(cs.Zaxis.Z - 1) > 1e-9)
                {
                    UcsSay(ed, "The current UCS is tilted out of plan: go to a plan UCS first.");
                    return null;
                }
                // The current X axis's world angle, in radians. An X axis of (0,1,0) gives
                // Atan2(1,0) = π/2.
                double baseAngle = System.Math.Atan2(cs.Xaxis.Y, cs.Xaxis.X);
                // Because the UCS is plan, the world Z is the picked Z plus the origin's Z. X and
                // Y are passed unconverted, with the current origin and baseAngle alongside.
                u = NamedUcsMath.FromOriginAndAngle(cs.Origin.X, cs.Origin.Y, baseAngle,
                    oP.Value.X, oP.Value.Y, oP.Value.Z + cs.Origin.Z, deg);
            }
            // Reached with u null only when a construction refused; the message is echoed only if
            // why was set.
            if (u == null)
            {
                if (why != null) { UcsSay(ed, why); }
                return null;
            }
            // The existing names are taken once, before the name prompts, and each typed name is
            // checked against that list.
            var have = Db.NamedUcsList().Select(x => x.Name).ToList();
            // At most five tries. After five rejected names the picked UCS is dropped and null is
            // returned. Any non-OK status, such as Escape, leaves at once.
            for (int i = 0; i < 5; i++)
            {
                var po = new PromptStringOptions("\n" + Brand.LinePrefix + " Its name: ") { AllowSpaces = true };
                var ns = ed.GetString(po);
                if (ns.Status != PromptStatus.OK) { return null; }
                var np = NamedUcsMath.NameProblem(ns.StringResult, have, null);
                // NameProblem is given the untrimmed text, while the stored name is trimmed.
                if (np == null) { u.Name = ns.StringResult.Trim(); return u; }
                UcsSay(ed, np);   // and ask again; Escape leaves
            }
            return null;
        }

        /// <summary>
        /// Returns the point as GetPoint gives it, in the current UCS, or null on any non-OK
        /// status. A base point makes the prompt draw its rubber band from there.
        /// </summary>
        static System.Nullable<Point3d> Pt(Autodesk.AutoCAD.EditorInput.Editor ed, string msg,
            System.Nullable<Point3d> basePt)
        {
            var o = new PromptPointOptions(msg);
            if (basePt != null) { o.UseBasePoint = true; o.BasePoint = basePt.Value; }
            var r = ed.GetPoint(o);
            return r.Status == PromptStatus.OK ? r.Value : (System.Nullable<Point3d>)null;
        }

        /// <summary>
        /// Writes new records into this drawing through the shared write path.
        /// Returns whether they landed in this drawing.
        /// </summary>
        static bool WriteIntoFront(Document doc, System.Collections.Generic.IList<NamedUcs> list)
        {
            // Nothing is written, and false is returned, when there is no document, the list is
            // null or empty, the drawing is locked here, or no project is current. Otherwise the
            // result of RunInDocument is returned.
            if (doc == null || list == null || list.Count == 0 || DrawingLock.LockedHere()
                || Db.GetCurrentProject() == null) { return false; }
            return CommandBridge.RunInDocument((d, tr) =>
            {
                // Every record is put in the one transaction RunInDocument supplies.
                foreach (var u in list) { NamedUcsDraw.Put(d.Database, tr, u); }
            });
        }

        /// <summary>Called after a rename in the window: this drawing's own record and coordinate tags follow.</summary>
        static void RenameFollows(Document doc, string oldName, string newName)
        {
            try
            {
                // Its health mark follows the name first, whatever else this then does.
                NamedUcsHealth.RememberRename(oldName, newName);
                // The record is looked up by its new name. If the project lacks it, there is no
                // document, or the drawing is locked here, only the health mark has moved.
                var u = Db.NamedUcsByName(newName);
                if (u == null || doc == null || DrawingLock.LockedHere()) { return; }
                // act and tags are filled inside the lambda. If it does not run, they keep Nothing
                // and 0, and the message reads as a plain rename.
                NamedUcsMath.RenameAct act = NamedUcsMath.RenameAct.Nothing;
                int tags = 0;
                CommandBridge.RunInDocument((d, tr) =>
                {
                    // The UCS record and any coordinate tag keyed to it.
                    act = NamedUcsDraw.Rename(d.Database, tr, oldName, u);
                    tags = CoordTagRename.Follow(d.Database, tr, oldName, newName);
                });
                // With one tag the message ends "; 1 coordinate tag now read it by its new name";
                // with three it reads "tags". A clash says the drawing keeps its old record.
                string here = (act == NamedUcsMath.RenameAct.Clash
                    ? " in the project; this drawing already has its own \"" + newName + "\", so its old record stays"
                    : " here too")
                    + (tags > 0 ? "; " + tags + " coordinate tag" + (tags == 1 ? "" : "s") + " now read it by its new name" : "");
                UcsSay(doc.Editor, "UCS \"" + oldName + "\" is now \"" + newName + "\"" + here + ".");
            }
            catch (System.Exception ex) { Fault.Note("ActCommands.RenameFollows — " + oldName, ex); }
        }

        [CommandMethod("LSUCSSET", CommandFlags.Modal)]
        public static void CmdUcsSet()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { return; }
            var ed = doc.Editor;
            try
            {
                // A pending name is used once and cleared before anything else, so a later run
                // prompts again. When it is null, the user is asked.
                string typedName = PendingUcsPick; PendingUcsPick = null;
                var list = Db.NamedUcsList();
                NamedUcs target;
                if (typedName == null)
                {
                    // The prompt offers World and lists the project's names joined by " · ", or
                    // points to LSUCS when there are none.
                    var po = new PromptStringOptions("\n" + Brand.LinePrefix
                        + " The UCS to set (World"
                        + (list.Count == 0 ? "; the project has no named UCS yet, LSUCS adds one"
                            : ", or one of: " + string.Join(" · ", list.Select(x => x.Name).ToArray()))
                        + "): ") { AllowSpaces = true };
                    var ps = ed.GetString(po);
                    // Escape or cancel ends the command silently.
                    if (ps.Status != PromptStatus.OK) { return; }
                    typedName = ps.StringResult.Trim();
                }
                target = null;
                // An empty name or "World" in any case leaves target null, which is what
                // SetCurrent is given for World. Named lookup takes the first case-insensitive
                // match.
                if (typedName.Length > 0 && !string.Equals(typedName, "World", System.StringComparison.OrdinalIgnoreCase))
                {
                    target = list.FirstOrDefault(x => string.Equals(x.Name, typedName, System.StringComparison.OrdinalIgnoreCase));
                    if (target == null) { UcsSay(ed, "The project has no UCS \"" + typedName + "\"."); return; }
                    // The drawing lock is checked only for a named UCS; setting World skips it.
                    if (DrawingLock.Refuse(UcsSetCmd)) { return; }
                }
                if (NamedUcsDraw.SetCurrent(doc, target))
                {
                    UcsSay(ed, (target == null ? "World" : "UCS \"" + target.Name + "\"")
                        + " is current, the view turned to it. One Ctrl+Z puts it back.");
                }
            }
            catch (System.Exception ex) { Stopped(UcsSetCmd, ex); }
        }

        [CommandMethod("LSUCSHEAL")]
        public static void CmdUcsHeal()
        {
            // The heal runs only through Execute, under UcsHealCmd.
            Execute(UcsHealCmd);
        }

        /// <summary>LSUCSTAKE: the drawings take the project's named UCSs (NamedUcsHealth.TakeTheProjects).</summary>
        [CommandMethod("LSUCSTAKE")]
        public static void CmdUcsTake()
        {
            // A queued run goes under UcsTakeCmd; otherwise the active document goes to
            // TakeTheProjects.
            QueuedOr(UcsTakeCmd, () => NamedUcsHealth.TakeTheProjects(Application.DocumentManager.MdiActiveDocument));
        }

        /// <summary>LSUCSKEEP: the drawings keep their own (NamedUcsHealth.KeepTheDrawings).</summary>
        [CommandMethod("LSUCSKEEP")]
        public static void CmdUcsKeep()
        {
            // The same route as LSUCSTAKE, with KeepTheDrawings and UcsKeepCmd.
            QueuedOr(UcsKeepCmd, () => NamedUcsHealth.KeepTheDrawings(Application.DocumentManager.MdiActiveDocument));
        }

        #endregion

        #region Paper space layouts

        /// <summary>
        /// Each paper space and viewport command hands its own key to Execute and adds nothing
        /// else.
        /// </summary>
        [CommandMethod("LSPAPERSCALE")] public static void CmdPaperScale() => Execute(PaperScale);
        [CommandMethod("LSPAPERTEXT")] public static void CmdPaperText() => Execute(PaperText);
        [CommandMethod("LSPAPERRELAY")] public static void CmdPaperRelay() => Execute(PaperRelay);
        [CommandMethod("LSPAPERMASK")] public static void CmdPaperMask() => Execute(PaperMask);
        [CommandMethod("LSPAPERLTS")] public static void CmdPaperLts() => Execute(PaperLts);
        [CommandMethod("LSVPLOCK")] public static void CmdVpLock() => Execute(VpLock);
        [CommandMethod("LSVPSCALE")] public static void CmdVpScale() => Execute(VpScale);
        [CommandMethod("LSVPANNO")] public static void CmdVpAnno() => Execute(VpAnno);
        [CommandMethod("LSVPFREEZE")] public static void CmdVpFreeze() => Execute(VpFreeze);
        [CommandMethod("LSVPON")] public static void CmdVpOn() => Execute(VpOn);

        #endregion

        #region Utilities

        #region Access

        /// <summary>
        /// LSEDGE goes through Placing with its command name, like the placing commands below.
        /// </summary>
        [CommandMethod("LSEDGE")] public static void CmdEdge() => Placing("LSEDGE");

        /// <summary>
        /// UsePickSet lets a preselection reach the typed entrance placer.
        /// </summary>
        [CommandMethod("LSACCDOOR", CommandFlags.UsePickSet)]
        public static void CmdAccDoor() => CarParkRun(AccDoor, Drawing.Access.EntrancePlacer.Typed, false);

        [CommandMethod("LSROUTES")] public static void CmdRoutes() => CarParkRun(Routes, Drawing.Access.RouteShow.Typed, false);

        [CommandMethod("LSRELAYRUN", CommandFlags.UsePickSet)]
        public static void CmdRelayRun()
        {
            bool queued;
            lock (Gate) { queued = _queued.ContainsKey(RelayRun); }
            if (queued) { Execute(RelayRun); return; }
            if (DrawingLock.Refuse(RelayRun)) { return; }
            // The same queued, lock and inline order as LSMARKFOLLOW, with RelayRun passed as both
            // the reported name and Current.
            Fallback(RelayRun, RelayRun, () => RunRecords.Typed());
        }

        #endregion

        #region Hosted pieces

        [CommandMethod("LSPIECEFOLLOW", CommandFlags.Modal)]
        public static void CmdPieceFollow()
        {
            bool queued;
            lock (Gate) { queued = _queued.ContainsKey(PieceFollow); }
            if (queued) { Execute(PieceFollow); return; }
            if (DrawingLock.Refuse(PieceFollow)) { return; }
            // A typed run follows all hosted pieces inside Fallback, so failures are recorded and
            // the flags are cleared.
            Fallback(PieceFollow, PieceFollow, () => HostedPieces.FollowAll());
        }
        #endregion

        #region Placing

        /// <summary>Runs a Placing way's command from the palette with the chosen type.</summary>
        public static void RunWay(string wayId, Core.Placing.PlacingType type)
        {
            // An unknown way id returns silently. A known one runs under its own command name with
            // the chosen type.
            var w = Core.Placing.PlacingWays.Of(wayId);
            if (w == null) { return; }
            Run(w.Command, () => PlacingRun.Run(w.Id, type));
        }

        [CommandMethod("LSPLACE", CommandFlags.Modal)] public static void CmdPlace() => Placing("LSPLACE");
        [CommandMethod("LSALONG", CommandFlags.Modal)] public static void CmdAlong() => Placing("LSALONG");
        [CommandMethod("LSFILL", CommandFlags.Modal)] public static void CmdFill() => Placing("LSFILL");
        [CommandMethod("LSCLUMP", CommandFlags.Modal)] public static void CmdClump() => Placing("LSCLUMP");
        [CommandMethod("LSONWALL", CommandFlags.Modal)] public static void CmdOnWall() => Placing("LSONWALL");

        /// <summary>
        /// The next type if one is waiting; otherwise the prompt for THIS way's types.
        /// On the palette's own (queued) turn: its run.
        /// </summary>
        static void Placing(string command)
        {
            // Order matters: a queued palette run goes to Execute before anything else. Only a
            // typed run meets the lookup, the drawing lock and the drawing-role refusal.
            bool queued;
            lock (Gate) { queued = _queued.ContainsKey(command); }
            if (queued) { Execute(command); return; }
            var w = Core.Placing.PlacingWays.OfCommand(command);
            if (w == null) { return; }
            if (DrawingLock.Refuse(command)) { return; }
            if (DrawingRole.RefuseHere(command, DrawingRole.IsModelAct(command))) { return; }
            // The flags are set only after every refusal, so an early return above leaves them
            // untouched.
            Inside = true; Current = command;
            try
            {
                // A type waiting for this way is taken and run without prompting. The return still
                // passes through finally, which clears the flags.
                var remembered = PlacingRun.TakeNext(w.Id);
                if (remembered != null) { PlacingRun.Run(w.Id, remembered); return; }
                PluginEntry.EnsurePalette();
                if (!PluginEntry.RequireJob(w.Name)) { return; }
                // With no type prompt available, the user is told to open a project instead.
                if (PlacingTyped != null) { PlacingTyped(w.Id); }    // PROMPT for the type (THIS way's)
                else { var d = Application.DocumentManager.MdiActiveDocument; if (d != null) d.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + command + ": open a project first (Projects on the ribbon).\n"); }
            }
            catch (System.Exception ex) { Fault.Note("ActCommands." + command, ex);
                try { var d = Application.DocumentManager.MdiActiveDocument;
                    if (d != null) d.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + command + " stopped: " + ex.Message + "\n"); } catch { } }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod("LSHEDGE", CommandFlags.Modal)] public static void CmdHedge() => Placing("LSHEDGE");

        /// <summary>Make a Set; RunWithJob also names Change To.</summary>
        [CommandMethod("LSMAKESET", CommandFlags.UsePickSet)] public static void CmdMakeSet() => RunWithJob(MakeSet, () => MakeSetTyped);

        /// <summary>
        /// act is a factory, called only after the lock, role and job checks pass. A null action it
        /// returns does nothing.
        /// </summary>
        static void RunWithJob(string command, System.Func<System.Action> act)
        {
            if (DrawingLock.Refuse(command)) { return; }
            if (DrawingRole.RefuseHere(command, DrawingRole.IsModelAct(command))) { return; }
            Inside = true; Current = command;
            try
            {
                PluginEntry.EnsurePalette();
                // The job label is "Make a Set" only for MakeSet and "Change To" for any other
                // command.
                if (!PluginEntry.RequireJob(command == MakeSet ? "Make a Set" : "Change To")) { return; }
                var a = act(); if (a != null) { a(); }
            }
            catch (System.Exception ex) { Fault.Note("ActCommands." + command, ex);
                try { var d = Application.DocumentManager.MdiActiveDocument;
                    if (d != null) d.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + command + " stopped: " + ex.Message + "\n"); } catch { } }
            finally { Inside = false; Current = null; }
        }

        #endregion

        #region Section marks

        [CommandMethod("LSSECTIONMARK", CommandFlags.Modal)]
        public static void CmdSectionMark()
        {
            // The job check comes before QueuedOr, so even a queued run needs an open job.
            if (!PluginEntry.RequireJob("Section Mark")) { return; }
            QueuedOr("LSSECTIONMARK", () => SectionMarkDraw.Place(Application.DocumentManager.MdiActiveDocument));
        }

        [CommandMethod("LSSECTIONBLOCK", CommandFlags.Modal)]
        public static void CmdSectionBlock()
        {
            // Unlike the mark and Drawn On commands, no job is required here.
            QueuedOr("LSSECTIONBLOCK", () => SectionMarkDraw.SetOfficeBlock(Application.DocumentManager.MdiActiveDocument));
        }

        [CommandMethod("LSSECTIONDRAWNON", CommandFlags.Modal)]
        public static void CmdSectionDrawnOn()
        {
            if (!PluginEntry.RequireJob("Drawn On")) { return; }
            QueuedOr("LSSECTIONDRAWNON", () => SectionDrawnOn.Run(Application.DocumentManager.MdiActiveDocument));
        }

        /// <summary>
        /// Turning is available only through Execute, under the literal command name.
        /// </summary>
        [CommandMethod("LSSECTIONTURN")] public static void CmdSectionTurn() => Execute("LSSECTIONTURN");

        #endregion

        #endregion
    }
}
