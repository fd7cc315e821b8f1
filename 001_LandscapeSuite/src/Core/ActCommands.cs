using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Access;
using LandscapeSuite.Drawing.Planters;
using LandscapeSuite.Core.Comments;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The acts, queued. Each is a command of its own that does its test first, then goes into
    /// the queue behind whatever is running — so a double-press finds button and keyboard
    /// standing in one line and finishes them one after the other, rather than arguing.
    /// </summary>
    public static partial class ActCommands
    {
        public const string Crossing = "LSCROSSING";
        public const string KerbCut = "LSKERBCUT";
        public const string Planter = "LSPLANTER";
        public const string RampFits = "LSRAMPFITS";
        public const string Ramp = "LSRAMP";
        public const string Steps = "LSSTEPS";
        public const string AccessLed = "LSACCLED";
        public const string AccessRelay = "LSACCRELAY";
        public const string Assign = "LSASSIGN";
        public const string Unassign = "LSUNASSIGN";
        public const string ChangeTo = "LSCHANGETO";
        /// <summary>What the three borrow. Not drawn by this file (a REGEN erases it), so they
        /// reach the act as the typed entry.</summary>
        public static Action AssignTyped, UnassignTyped, ChangeToTyped;
        public const string WireRunCmd = "LSWIRERUN";
        public const string ShowItCmd = "LSSHOWIT";
        /// <summary>
        /// Holds at most one pending view, for one document, until LSSHOWIT takes it. It is guarded
        /// by Gate wherever it is read or written here.
        /// </summary>
        static PendingView _showView;
        public const string KeyPlanPath = "LSKEYPLANPATH";
        public const string KeyPlanDraw = "LSKEYPLANDRAW";
        public const string KeyPlanFit = "LSKEYPLANFIT";
        public const string LightBeams = "LSLIGHTBEAMS";
        public const string BedTagBox = "LSBEDTAGBOX";
        public const string BedTagLeader = "LSBEDTAGLEADER";
        public const string BlockUpdate = "LSBLOCKUPDATE";
        public const string BlockKeep = "LSBLOCKKEEP";
        public const string BlockTidy = "LSBLOCKTIDY";
        public const string BlockPutBack = "LSBLOCKPUTBACK";
        public const string BlockKeepEdit = "LSBLOCKKEEPEDIT";
        public const string BorderRelay = "LSBORDERRELAY";
        public const string BorderLetGo = "LSBORDERLETGO";
        public const string BuildUpSection = "LSBUILDUPSECTION";
        public const string CarPark = "LSCARPARK";
        public const string CarParkTypeBrowser = "LSCARPARKTYPES";
        public const string CarParkApplyType = "LSCARPARKAPPLYTYPE";
        public const string CarParkTypeSave = "LSCARPARKTYPESAVE";
        public const string CarParkRelayCmd = "LSCARPARKRELAY";
        public const string CarParkBayType = "LSCARPARKBAYTYPE";
        public const string CarParkSelect = "LSCARPARKSELECT";
        public const string CodeProfile = "LSCODEPROFILE";
        public const string CarParkRow = "LSCARPARKROW";
        public const string CarParkWalk = "LSCARPARKWALK";
        public const string CommentKeepCmd = "LSCOMMENTKEEP";
        public static string LastKept;
        public static int LastHeld;
        public const string CommentSnapCmd = "LSCOMMENT";
        public const string CommentsCmd = "LSCOMMENTS";
        public const string CommentGoCmd = "LSCOMMENTGO";
        public const string CommentPinsCmd = "LSCOMMENTPINS";
        public const string CommentSheetCmd = "LSCOMMENTSHEET";
        public const string CommentBindCmd = "LSCOMMENTBIND";
        public const string CommentUnbindCmd = "LSCOMMENTUNBIND";
        public const string CommentLayersCmd = "LSCOMMENTLAYERS";
        public const string AskJobCmd = "LSASKJOB";
        public const string HandOverCmd = "LSHANDOVER";
        /// <summary>
        /// Opens the comments from the palette's radio — which line of the Job bundle col_files.txt
        /// reads first. There is no keyboard form: the button is how a man chooses a column.
        /// </summary>
        public static Action<int> TypedComments;
        public static System.Func<CommentDraft, Tuple<int, string>> CommentCard;
        /// <summary>
        /// Comment > Hand Over: the name is typed into the palette's little box (the palette
        /// stands open while a command runs, so a question box over it would quarrel with it),
        /// then this drops the sheet's comments into where they are addressed to — or, with no
        /// name, offers a chooser. Nothing to build, nothing to learn from.
        /// </summary>
        public static string HandOverTo;
        // Comment > Ask / Answer: the question's asker and room are read off the drawing, so a
        // reply needs to be told only what the man read in the job's word list — and this is
        // how a command typed at a prompt is handed across (as HandOverTo is).
        public const string AskAnswerCmd = "LSASKANSWER";
        public const string AskBackCmd = "LSASKBACK";
        public static string AnswerTo;
        public static string AnswerWord;
        public static int AnswerMinutes;
        public static string AnswerWhat;
        public static string BackPath;
        public const string CoordTag = "LSCOORDTAG";
        public const string CoordUpdate = "LSCOORDUPDATE";
        public const string CoordKeep = "LSCOORDKEEP";
        public const string CoordRemove = "LSCOORDREMOVE";
        public const string SetOutBase = "LSSETOUTBASE";
        public const string CoordSysAll = "LSCOORDSYSTEM";
        public const string CoordSysKeep = "LSCOORDSYSKEEP";
        public const string FixRow = "LSFIXROW";
        public const string GroupFix = "LSGROUPFIX";
        public const string NameIt = "LSNAMEIT";
        public const string FixAll = "LSFIXALL";
        public const string Unit = "LSUNIT";
        public const string TagHeal = "LSTAGHEAL";
        public const string Restyle = "LSRESTYLE";
        public const string Change = "LSCHANGE";
        public const string ChangeVar = "LSCHANGEVAR";
        public const string Variant = "LSVARIANT";
        public const string VarSave = "LSVARSAVE";
        public const string LightMarks = "LSLIGHTMARKS";
        public const string DwgProps = "LSDWGPROPS";
        public const string PresLook = "LSPRESLOOK";
        public const string LibLook = "LSLIBLOOK";
        public const string PlantHatch = "LSPLANTHATCH";
        public const string Lay = "LSLAY";
        public const string LayPieces = "LSLAYPIECES";
        public const string Border = "LSBORDER";
        public const string TableInsert = "LSTABLEINSERT";
        public const string TableUpdate = "LSTABLEUPDATE";
        public const string Recode = "LSRECODE";
        public const string PlantSymbol = "LSPLANTSYMBOL";
        /// <summary>
        /// Plant Symbol's job, handed over: the job to read is already the open form's, so the
        /// door is not asked again; a read already under way is waited on.
        /// All three need the Symbols Workbook, which does not open without it — so LSTABLEPUT
        /// names it, as the workbook's own door does.
        /// </summary>
        public static Action TypedTableInsert, TypedTableUpdate;
        /// <summary>0 unknown · 1 the workbook's own macros on · 2 off (the DLL is writing it).</summary>
        static int _automatic = 0;
        /// <summary>
        /// Declared here, not set anywhere in this part.
        /// </summary>
        static System.Windows.Threading.DispatcherTimer _waitTimer;
        /// <summary>How long a card waits for another read to finish. Thirty seconds was not
        /// enough more than once: a big file plus the recode's long plant-codes list stretches
        /// the read past it, and a card is the one act that cannot be redone by hand — you cannot
        /// type it the way you can type a size. Two minutes is still far short of a man's patience.</summary>
        public const double WaitSeconds = 120;
        public const string DivideShape = "LSDIVIDESHAPE";
        public const string AskDwgCmd = "LSASKDWG";
        public const string AskDwgCloseCmd = "LSASKDWGCLOSE";
        public const string AskDwgReopenCmd = "LSASKDWGREOPEN";
        public static string AskDwgPath, CloseAskPath, ReopenPath;
        public const string FenceSet = "LSFENCESET";
        public const string FenceCard = "LSFENCECARD";
        public const string TrunkMove = "LSTRUNKMOVE";
        public const string Detail = "LSDETAIL";
        public const string FixExtend = "LSFIXEXTEND";
        public const string FixKeep = "LSFIXKEEP";
        public const string FixChange = "LSFIXCHANGE";
        public const string SizePolyCmd = "LSSIZEPOLY";
        public const string CloseGaps = "LSCLOSEGAPS";
        public const string CodeLetGo = "LSCODELETGO";
        public const string CodePutBack = "LSCODEPUTBACK";
        public const string HatchSquare = "LSHATCHSQUARE";
        public const string SiteFrameCmd = "LSSITEFRAME";
        public const string AdoptRun = "LSRUNADOPT";
        public const string RunFollow = "LSRUNFOLLOW";
        public const string RunKeep = "LSRUNKEEP";
        public const string RunLetGo = "LSRUNLETGO";
        public const string RunFlip = "LSRUNFLIP";
        public const string RunPiece = "LSRUNPIECE";
        public const string RunUpgrade = "LSRUNUPGRADE";
        public const string RunRedraw = "LSRUNREDRAW";
        public const string RunSave = "LSRUNSAVE";
        public const string RunSection = "LSRUNSECTION";
        /// <summary>The two edits the Lines-and-Layers window offers full reach to: one whole run
        /// to one end, one stretch of one run cut out. A window button presses these typed, the
        /// way it presses the other borrowed forms — the act's own gate refuses a write it was
        /// not asked for.</summary>
        public static Action TypedRunFlip, TypedRunPiece, TypedRunSection;
        public const string LayerFix = "LSLAYERFIX";
        public const string LayerPut = "LSLAYERPUT";
        public const string LayerMerge = "LSLAYERMERGE";
        public const string LayerPurge = "LSLAYERPURGE";
        public const string LayerShow = "LSLAYERSHOW";
        public const string PenTest = "LSPENTEST";
        public const string PageSetup = "LSPAGESETUP";
        public const string SheetLook = "LSSHEETLOOK";
        public const string AnnoFix = "LSANNOFIX";
        public const string StandardFix = "LSSTANDARDFIX";
        public static Action TypedLayerFix, TypedPenTest;
        public const string LayWindow = "LSLAYWINDOW";
        public const string BorderWindow = "LSBORDERWINDOW";
        public const string LightScale = "LSLIGHTSCALE";
        public const string LightMark = "LSLIGHTMARK";
        public const string Mark = "LSMARK";
        public const string MarkFollow = "LSMARKFOLLOW";
        public const string UcsWindowCmd = "LSUCS";
        public const string UcsSetCmd = "LSUCSSET";
        public const string UcsHealCmd = "LSUCSHEAL";
        public const string UcsTakeCmd = "LSUCSTAKE";
        public const string UcsKeepCmd = "LSUCSKEEP";
        /// <summary>
        /// Take UCS's second half. Escape cancels a command outright, so the pick at the prompt
        /// cannot be waited on in the button's own handler without strangling it — the pick goes
        /// through here instead, and the next <see cref="CmdUcsTopTyped"/> (the palette's fifth
        /// button, LSUCSTOP) is the answer it was waiting for. It does not walk.
        /// </summary>
        internal static string PendingUcsPick;
        public const string PaperScale = "LSPAPERSCALE";
        public const string PaperText = "LSPAPERTEXT";
        public const string PaperRelay = "LSPAPERRELAY";
        public const string PaperMask = "LSPAPERMASK";
        public const string PaperLts = "LSPAPERLTS";
        public const string VpLock = "LSVPLOCK";
        public const string VpScale = "LSVPSCALE";
        public const string VpAnno = "LSVPANNO";
        public const string VpFreeze = "LSVPFREEZE";
        public const string VpOn = "LSVPON";
        public const string PieceFollow = "LSPIECEFOLLOW";
        /// <summary>
        /// A name already chosen — in the palette's Placing window, where there is nowhere to put
        /// the command's own invitation. Drawn by this file like the rest: a REGEN would erase a
        /// run command's own marks, so the run reaches here typed.
        /// </summary>
        public static Action<string> PlacingTyped;
        public const string MakeSet = "LSMAKESET";
        /// <summary>A compound's name, known already (the palette asks it first): this act must
        /// never ask it again — the latch was lost, and asking a button's word again is a prompt
        /// nobody sees.</summary>
        public static Action MakeSetTyped;
        public const string AccDoor = "LSACCDOOR";
        public const string Routes = "LSROUTES";
        public const string RelayRun = "LSRELAYRUN";
        public const string SetOutPoints = "LSSOP";
        public const string SetOutRenumber = "LSSORENUMBER";
        public const string SetOutShowsCmd = "LSSOSHOWS";
        public const string SetOutFollowPts = "LSSOFOLLOW";
        public const string SetOutTakeOut = "LSSOTAKEOUT";
        public const string SetOutEdge = "LSSOEDGE";
        public const string SetOutDim = "LSSETOUTDIM";
        public const string SetOutFollow = "LSSETOUTFOLLOW";
        public const string SetOutKeep = "LSSETOUTKEEP";
        public const string SetOutWin = "LSSETOUT";
        public const string SetOutLook = "LSSETOUTLOOK";
        /// <summary>
        /// This is a state name with spaces, not a command; it is not used as a command name in
        /// this part.
        /// </summary>
        public const string SetOutLookState = "LS Setting Out";
        public const string ShapeGrid = "LSSHAPEGRID";
        public const string ShapeKeep = "LSSHAPEKEEP";
        public const string XrefRelative = "LSXREFRELATIVE";
        public const string Snap = "LSSNAP";
        public const string SnapList = "LSSNAPSHOTS";
        public const string SnapRestore = "LSRESTORE";
        public const string MakeSheets = "LSMAKESHEETS";
        public const string RevClouds = "LSREVCLOUDS";
        /// <summary>Snapshot, Restore and the sheet run reach here typed: each of them runs behind
        /// a dialog or a question box, and those cannot open from under Design Line's keyboard
        /// hook (an input the platform reads as the dialog's own is corrupted mid-prompt).</summary>
        public static Action TypedSnap, TypedSnapList, TypedSnapRestore, TypedMakeSheets;

        // The Sheets tab's four buttons, typed: each door opens its own dialog. With no door set
        // the queue serves the command.
        [CommandMethod(Snap)]
        public static void CmdSnap() => SheetDoor(Snap, TypedSnap);
        [CommandMethod(SnapList)]
        public static void CmdSnapList() => SheetDoor(SnapList, TypedSnapList);
        [CommandMethod(SnapRestore)]
        public static void CmdSnapRestore() => SheetDoor(SnapRestore, TypedSnapRestore);
        [CommandMethod(MakeSheets)]
        public static void CmdMakeSheets() => SheetDoor(MakeSheets, TypedMakeSheets);

        static void SheetDoor(string command, Action door)
        {
            if (door == null) { Execute(command); return; }
            try { door(); } catch (System.Exception ex) { Fault.Note("ActCommands." + command, ex); }
        }

        // Propose the Clouds: the palette's batch queues it in each drawing.
        [CommandMethod(RevClouds)]
        public static void CmdRevClouds() => Execute(RevClouds);

        // Make the Paths Relative: queued by a sheet file's door, or typed in the drawing in front.
        [CommandMethod(XrefRelative)]
        public static void CmdXrefRelative()
        {
            bool queued;
            lock (Gate) queued = _queued.ContainsKey(XrefRelative);
            if (queued) { Execute(XrefRelative); return; }
            Typed(XrefRelative, () => SheetFileActs.MakeRelative());
        }

        public const string SiteBoundary = "LSSITEBOUNDARY";
        public const string SiteBuilding = "LSSITEBUILDING";
        public const string TablePut = "LSTABLEPUT";
        public const string TagClashCmd = "LSTAGCLASH";
        public const string TagCard = "LSTAGCARD";
        public const string TagWhat = "LSTAGWHAT";
        public const string TagBack = "LSTAGBACK";
        public const string Card = "LSCARD";
        public const string TagOriginRemove = "LSTAGORIGINREMOVE";
        public const string TagCheck = "LSTAGCHECK";
        public const string TagPlace = "LSTAGPLACE";
        public const string TagOne = "LSTAGONE";
        public const string TagAll = "LSTAGALL";
        public const string TagSel = "LSTAGSEL";
        public const string TagGroup = "LSTAGGROUP";
        public const string TagMirrorX = "LSTAGMIRRORX";
        public const string TagMirrorY = "LSTAGMIRRORY";

        // tags placed from the ribbon: the LSW* queue reads the model's own picks, and a tag's
        // candidates are the model's texts — so a pick under a window would be redrawn away at the
        // first redraw after the move. The picks are frozen here once, before the window opens,
        // and every later read (start and resume) uses the same frozen set.
        static ObjectId[] _ribbonPick; static string _ribbonPickDoc;
        // substitute for a removed tag where a staff bed sat against one side (repeats stop there)
        public const string TagTwiceRemove = "LSTAGTWICEREMOVE";
        public const string TileEdit = "LSTILEEDIT";
        public const string TileRead = "LSTILESTEPREAD";
        public const string TileSave = "LSTILESTEPSAVE";
        public const string TileTidy = "LSTILETIDY";
        public const string TileRoomStep = "LSTILESTEPROOM";
        public const string TileDoneStep = "LSTILESTEPDONE";
        static bool _tileReadSent;
        public const string TitleBlock = "LSTITLEBLOCK";
        public const string TbPut = "LSTBPUT";
        public const string TbUpdate = "LSTBUPDATE";
        public const string TbWriteThem = "LSTBWRITETHEM";
        public const string TbImport = "LSTBIMPORT";
        public const string TbFrame = "LSTBFRAME";
        public const string TbFrameLoad = "LSTBFRAMELOAD";
        public static Action TypedTitleBlock, TypedTbImport;
        public const string SizeStamp = "LSSIZESTAMP";
        public const string SizeFollow = "LSSIZEFOLLOW";
        public const string SizeKeep = "LSSIZEKEEP";
        /// <summary>Save This Size: hold what was read off the drawing in hand; nothing is chosen.</summary>
        public const string ThisOneSave = "LSTHISONESAVE";
        /// <summary>Place Saved Size: read the saved record off the host book (never $JOB/_pd.xlsx) and replay it on THIS tag.</summary>
        public const string ThisOneHost = "LSTHISONEHOST";
        public const string SizePutBack = "LSSIZEPUTBACK";
        public const string SizeKeepAs = "LSSIZEKEEPAS";
        public const string DrawingIdCmd = "LSDRAWINGID";
        public const string PreviewTidyCmd = "LSPREVIEWTIDY";

        // Site layouts: the one of the title block is the job's own; these declare where the
        // scope check reads THE LAYOUT'S areas (usable/occupied — one of the pair per house, the
        // visual software's "Site usage" grammar): the first by typed text.
        public const string UsageAllocate = "LSUSAGE";
        public const string UsageZone = "LSZONE";
        public const string UsageCard = "LSUSAGECARD";
        public const string UsageUnder = "LSZONEUNDER";
        public const string SiteUseShow = "LSSITEUSESHOW";
        public const string UsagePlan = "LSUSAGEPLAN";
        public const string UsageSheet = "LSUSAGESHEET";
        // Walkway / path strip builder.
        public const string Walkway = "LSWALKWAY";
        public const string WalkwayEditCmd = "LSWALKWAYEDIT";
        public const string WalkwaySave = "LSWALKWAYSAVE";
        public const string WalkwayTypesCmd = "LSWALKWAYTYPES";

        [CommandMethod(Crossing, CommandFlags.UsePickSet)]
        public static void CmdCrossing()
        {
            bool running;
            // Only the check for a queued Crossing is done under Gate. The lock is released before
            // Execute, so the queue's own handling is not run while holding it.
            lock (Gate)
            {
                running = _queued.ContainsKey(Crossing);
            }
            // A Crossing already queued means this press joins that queue through Execute, rather
            // than starting a second placer alongside it.
            if (running)
            {
                Execute(Crossing);
                return;
            }
            // Inside and Current mark this command as the one running. Other code (RunView above)
            // reads Inside to draw at once instead of posting LSSHOWIT.
            Inside = true;
            Current = Crossing;
            try
            {
                CrossingPlacer.Typed();
            }
            catch (System.Exception exc)
            {
                // Any failure is recorded and reported on the command line, and the command then
                // ends normally. The exception does not reach the platform.
                Fault.Note("ActCommands.LSCROSSING", exc);
                try
                {
                    // Reporting is itself guarded. No active document, or a failing editor write,
                    // must not throw out of the catch and skip the finally.
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument;
                    if (doc != null)
                        doc.Editor.WriteMessage(
                            "\n" + Brand.LinePrefix + " " + Crossing + " stopped: " + exc.Message + "\n");
                }
                catch { }
            }
            finally
            {
                // Always reset, on success or failure, so a later RunView does not think it is
                // still inside this command.
                Inside = false;
                Current = null;
            }
        }

        [CommandMethod(Planter, CommandFlags.Modal)]
        public static void CmdPlanter()
        {
            CarParkRun(Planter, PlanterDraw.Typed, false);
        }

        [CommandMethod(RampFits, CommandFlags.UsePickSet)]
        public static void CmdRampFits() => CarParkRun(RampFits, LandscapeSuite.Drawing.Access.RampFits.Typed, false);

        [CommandMethod(Ramp, CommandFlags.UsePickSet)]
        public static void CmdRamp() => CarParkRun(Ramp, RampPlacer.Typed, false);

        [CommandMethod(Steps, CommandFlags.UsePickSet)]
        public static void CmdSteps() => CarParkRun(Steps, StepsPlacer.Typed, false);

        [CommandMethod(AccessLed, CommandFlags.UsePickSet)]
        public static void CmdAccessLed() => CarParkRun(AccessLed, LandscapeSuite.Drawing.Access.AccessLed.Typed, false);

        [CommandMethod(AccessRelay, CommandFlags.UsePickSet)]
        public static void CmdAccessRelay() => CarParkRun(AccessRelay, LandscapeSuite.Drawing.Access.AccessRelay.Typed, false);

        [CommandMethod(KerbCut, CommandFlags.UsePickSet)]
        public static void CmdKerbCut()
        {
            // Same shape as Crossing: a queued Kerb Cut is handed to Execute, otherwise the placer
            // runs here directly.
            bool running;
            lock (Gate)
            {
                running = _queued.ContainsKey(KerbCut);
            }
            if (running)
            {
                Execute(KerbCut);
                return;
            }
            Inside = true;
            Current = KerbCut;
            try
            {
                KerbCutPlacer.Typed();
            }
            catch (System.Exception exc)
            {
                Fault.Note("ActCommands.LSKERBCUT", exc);
                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument;
                    if (doc != null)
                        doc.Editor.WriteMessage(
                            "\n" + Brand.LinePrefix + " " + KerbCut + " stopped: " + exc.Message + "\n");
                }
                catch { }
            }
            finally
            {
                Inside = false;
                Current = null;
            }
        }

        [CommandMethod(Assign, CommandFlags.UsePickSet)]
        public static void CmdAssign()
        {
            // Only Assign checks the queue first. Change To and Unassign go straight to AssignAct.
            bool running;
            lock (Gate)
            {
                running = _queued.ContainsKey(Assign);
            }
            if (running)
            {
                Execute(Assign);
                return;
            }
            // The action is passed as a getter, not a value. It is read when the act runs, so
            // whatever AssignTyped holds at that moment is used.
            AssignAct(Assign, "Assign To", () => AssignTyped);
        }

        [CommandMethod(ChangeTo, CommandFlags.UsePickSet)]
        public static void CmdChangeTo() => AssignAct(ChangeTo, "Change To", () => ChangeToTyped);

        [CommandMethod(Unassign, CommandFlags.UsePickSet)]
        public static void CmdUnassign() => AssignAct(Unassign, "Unassign", () => UnassignTyped);

        static void AssignAct(string command, string door, Func<Action> act)
        {
            // Both refusals come before Inside is set. A refused command returns with the flags
            // untouched and never reaches the try block.
            if (DrawingLock.Refuse(command)) return;
            if (DrawingRole.RefuseHere(command, DrawingRole.IsModelAct(command))) return;
            Inside = true;
            Current = command;
            try
            {
                PluginEntry.EnsurePalette();
                // Returning here from inside the try still runs the finally, so Inside and Current
                // are reset when no job is chosen.
                if (!PluginEntry.RequireJob(door)) return;
                var fn = act();
                // A null action (nothing has set the field yet) simply does nothing. The command
                // still ends cleanly.
                if (fn != null) fn();
            }
            catch (System.Exception exc)
            {
                // The command name is part of the note's key, so the three acts that share this
                // method are told apart in the record.
                Fault.Note("ActCommands." + command, exc);
                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application
                        .DocumentManager.MdiActiveDocument;
                    if (doc != null)
                        doc.Editor.WriteMessage(
                            "\n" + Brand.LinePrefix + " " + command + " stopped: " + exc.Message + "\n");
                }
                catch { }
            }
            finally
            {
                Inside = false;
                Current = null;
            }
        }

        [CommandMethod(WireRunCmd)]
        public static void CmdWireRun() => Execute(WireRunCmd);

        // LSSHOWIT draws a finished act's view, alone. It exists because a modal background
        // catches a provisional window's visual tree when the callback returns to its drag loop —
        // so the acts that draw from a dialog post LSSHOWIT (above every act now running) and end
        // as the document's only command; the draw then begins on a quiet drawing.
        [CommandMethod(ShowItCmd)]
        public static void CmdShowIt()
        {
            Action view = null;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            lock (Gate)
            {
                // Take the view only when it was stored for this same document. A view pending for
                // another drawing stays in the slot.
                if (_showView != null && ReferenceEquals(_showView.Doc, doc)) view = _showView.Act;
                // The slot is emptied under the lock. A second LSSHOWIT, or a repeated press, then
                // finds nothing and returns without drawing twice.
                if (view != null) _showView = null;          // only the command with a pending view takes it
            }
            // No pending view: the command is a no-op, which is what a stray or repeated LSSHOWIT
            // gets.
            if (view == null) return;
            Inside = true;
            Current = ShowItCmd;
            try { view(); }
            catch (System.Exception exc) { Fault.Note("ActCommands.LSSHOWIT", exc); }
            finally { Inside = false; Current = null; }
        }

        /// <summary>
        /// Draws an act's finished view in its own command rather than behind a dialog, where
        /// the provisional window cannot draw (see <see cref="CmdShowIt"/>). Already inside a
        /// top-level one: draws now.
        /// </summary>
        public static void RunView(Autodesk.AutoCAD.ApplicationServices.Document doc, Action act)
        {
            if (act == null) return;
            // Already inside one of these commands: the drawing is in a command's hands, so draw
            // directly instead of posting another command.
            if (Inside) { act(); return; }
            if (doc == null) doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no document to send to, or with a modal state open, nothing can be queued, so
            // the act draws at once.
            if (doc == null || ModalNow) { act(); return; }
            // Here the act is dropped, neither run nor stored. The shown code relies on the
            // running command to pick the view up again itself.
            if (CommandRunning()) return;     // the deferred choose-again finds it running itself
            // There is a single slot. A second RunView before LSSHOWIT runs replaces the first
            // view, so only the newer one is drawn.
            lock (Gate) { _showView = new PendingView { Doc = doc, Act = act }; }
            // The pending view is stored before the command is sent, so LSSHOWIT finds it when it
            // runs. If the send throws, the slot is cleared and the act is not run.
            try { QueuedCommand.Mark(); doc.SendStringToExecute("_." + ShowItCmd + " ", true, false, true); }
            catch (System.Exception exc)
            {
                // Clear the slot only if it still holds this act. A later RunView may already have
                // put its own view there, and that one must stay.
                lock (Gate) { if (_showView != null && _showView.Act == act) _showView = null; }
                Fault.Note("ActCommands.RunView — " + ShowItCmd + " was not sent; the view stays", exc);
            }
        }

        public static void RunView(Action act) => RunView(null, act);

        /// <summary>
        /// Is a command actually running on the document the user is in — by reading it, not by
        /// guessing? This is the arbiter for the deferred invitation re-ask: true means the act is
        /// genuinely mid-command and the re-ask must stand back; false means the command has ended.
        /// An unreadable CMDACTIVE counts as not running.
        /// </summary>
        static bool CommandRunning()
        {
            // CMDACTIVE is a bit mask, so any non-zero value counts as running. A read that throws
            // counts as not running, so RunView goes on to queue the view.
            try { return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")) != 0; }
            catch { return false; }
        }

        [CommandMethod(KeyPlanPath)]
        public static void CmdKeyPlanPath() => Execute(KeyPlanPath);

        [CommandMethod(ActCommands.KeyPlanDraw)]
        public static void CmdKeyPlanDraw() => Execute(ActCommands.KeyPlanDraw);

        [CommandMethod(KeyPlanFit)]
        public static void CmdKeyPlanFit() => Execute(KeyPlanFit);

        [CommandMethod(LightBeams)]
        public static void CmdLightBeams() => Execute(LightBeams);

        [CommandMethod(BedTagBox, CommandFlags.UsePickSet)]
        public static void CmdBedTagBox()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The tags are read before the job and lock checks. A cancelled pick (null) leaves
                // without asking for a job.
                var picked = TagsForAct(doc, "of the bed to turn into a box");
                if (picked == null) return;
                if (!PluginEntry.RequireJob("Turn Into a Box")) return;
                // The drawing lock is checked last, just before the write, after the pick and the
                // job.
                if (DrawingLock.Refuse("turn a bed's tags into a box")) return;
                string note = LandscapeSuite.Drawing.BedTagTurn.ToBox(doc, picked);
                doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + note + "\n");
            }
            catch (System.Exception exc) { Fault.Note(BedTagBox, exc); }
        }

        [CommandMethod(BedTagLeader, CommandFlags.UsePickSet)]
        public static async void CmdBedTagLeader()
        {
            System.Func<System.Threading.Tasks.Task> again;
            // If a later run is waiting for this command, that run is taken and awaited instead of
            // starting a new pick. The method is async void, so nothing outside waits on it.
            if (TakeLater(BedTagLeader, out again)) { await RunLater(BedTagLeader, again); return; }
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                var picked = TagsForAct(doc, "of the bed to turn into leaders");
                if (picked == null) return;
                if (!PluginEntry.RequireJob("Turn Into a Leader")) return;
                if (DrawingLock.Refuse("turn a bed's box into leaders")) return;
                List<string> beds; int enclosed;
                // The beds are read in a transaction of their own, committed before the leader
                // work is handed to Later. The IDs in beds are the only thing carried across.
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    beds = LandscapeSuite.Drawing.BedTagTurn.BedsOf(doc.Database, tr, picked, out enclosed);
                    tr.Commit();
                }
                // No beds means the picked tags belong to nothing the suite drew. The user gets
                // told why and nothing is changed.
                if (beds.Count == 0)
                {
                    doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " Turn Into a Leader: "
                        + "that tag is not a bed's — only a bed the suite drew (Fill an Area, a bed drawn as plants) has a box to turn." + "\n");
                    return;
                }
                // The conversion is deferred through Later under this command's name, not run
                // here. It captures doc and beds as they are at this point.
                Later(BedTagLeader, () => LandscapeSuite.Drawing.BedTagTurn.ToLeaderHere(doc, beds));
            }
            catch (System.Exception exc) { Fault.Note(BedTagLeader, exc); }
        }

        [CommandMethod(BlockPutBack, CommandFlags.Modal)]
        public static void CmdBlockPutBack()
        {
            bool running;
            // Block Put Back, Update and Tidy share one order: a queued run goes to Execute before
            // the drawing lock is asked. Only a fresh run is refused by the lock.
            lock (Gate) { running = _queued.ContainsKey(BlockPutBack); }
            if (running) { Execute(BlockPutBack); return; }
            if (DrawingLock.Refuse(BlockPutBack)) return;
            Inside = true;
            Current = BlockPutBack;
            // The second argument is passed as null here, as it is for UpdateThem below.
            try { LandscapeSuite.Drawing.PlacementDefinitions.PutBack(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, null); }
            catch (System.Exception exc) { Stopped(BlockPutBack, exc); }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod(BlockKeepEdit, CommandFlags.Modal)]
        public static void CmdBlockKeepEdit() => Execute(BlockKeepEdit);

        [CommandMethod(BlockUpdate, CommandFlags.Modal)]
        public static void CmdBlockUpdate()
        {
            bool running;
            lock (Gate) { running = _queued.ContainsKey(BlockUpdate); }
            if (running) { Execute(BlockUpdate); return; }
            if (DrawingLock.Refuse(BlockUpdate)) return;
            Inside = true;
            Current = BlockUpdate;
            try { LandscapeSuite.Drawing.PlacementDefinitions.UpdateThem(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, null); }
            catch (System.Exception exc) { Stopped(BlockUpdate, exc); }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod(BlockKeep, CommandFlags.Modal)]
        public static void CmdBlockKeep() => Execute(BlockKeep);

        [CommandMethod(BlockTidy, CommandFlags.Modal)]
        public static void CmdBlockTidy()
        {
            bool running;
            lock (Gate) { running = _queued.ContainsKey(BlockTidy); }
            if (running) { Execute(BlockTidy); return; }
            if (DrawingLock.Refuse(BlockTidy)) return;
            Inside = true;
            Current = BlockTidy;
            try { LandscapeSuite.Drawing.PlacementDefinitions.Tidy(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument); }
            catch (System.Exception exc) { Stopped(BlockTidy, exc); }
            finally { Inside = false; Current = null; }
        }

        [CommandMethod(BorderRelay)]
        public static void CmdBorderRelay() => Execute(BorderRelay);

        [CommandMethod(BorderLetGo)]
        public static void CmdBorderLetGo() => Execute(BorderLetGo);
    }
}
