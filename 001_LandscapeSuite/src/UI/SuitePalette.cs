/*
 * Routes the typed Assign To, Change To and Unassign commands, plus access-link "doors", to
 * handlers on this palette. Each verb first gathers what to act on: the context menu's pending
 * ids, then the implied selection, then a filtered prompt. The chosen objects are surveyed with
 * AssignEngine inside short read transactions that are committed without writing. Only after the
 * user answers a dialog does the change run through CommandBridge, inside an UndoGroup lock. The
 * outcome is reported to the AutoCAD command line through Cmd and to the palette log through Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : System.Windows.Controls.UserControl
    {
        private static EveryAsk _every;
        /// <summary>
        /// Set only while PickAndAct is acting on every placement of one item (from PickedOf and
        /// that item's handles), and reset to null in PickAndAct's finally block. Otherwise it is
        /// null.
        /// </summary>
        private HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> _everyPicked;
        private int _actCount;
        private string _actDetail;
        private StatusSink _bakOut;
        internal const double BoardTextMm = 3.5;
        private BoqWindow _boq;
        private CalloutPrefsWindow _tagPrefs;
        private Dictionary<string, LandscapeSuite.Drawing.CalloutPlacer.CoverCounts> _deltaCov;
        private const double CovHandoverSeconds = 5d;
        private LandscapeSuite.Core.ClosedRows.ReadRun _closedRun;
        private LandscapeSuite.Core.CodeUndo.Snap _codeUndo;
        private List<LandscapeSuite.Core.Problem> _deltaLast;
        private List<string> _unitBatch;
        private int _unitBatchAt;
        private bool _unitBatchCancel;
        private int _unitBatchDone;
        private int _unitBatchSkipped;
        private string _unitBatchBack;
        private DateTime _unitBatchStarted;
        private List<string> _unitBatchNotes;
        private bool _unitBatchEscHooked;
        private int _unitBatchPhase;
        private DateTime _unitBatchWaitUntil;
        private DateTime _unitBatchHardUntil;
        private bool _unitBatchWasOpen;
        internal const string AssignHatchRowKey = "delta:assignhat:";
        private static HashSet<string> _nativePatterns;
        private static bool _nativePatternsAsked;
        private int _deltaUnread;
        private bool _deltaRanClean;
        private int _jobAdrift;
        private int _jobSuspect;
        private string _lastDeltaSig;
        internal const string CodeClashMark = "tag code stale";
        private IntPtr _deltaDb;
        private long _deltaAt;
        private long _cleanUpTo;
        private static bool _tagFactsBackfillRunning;
        private bool _resolvePlants;
        private bool _healthActInstalled;
        private bool _healthActOwed;
        private Func<Autodesk.AutoCAD.ApplicationServices.Document, string, int> _batchAct;
        private Action<string> _batchPrep;
        private string _batchCommand;
        private Func<int, string> _batchSay;
        private bool _batchZeroIsNothing;
        private const string HiddenJobsKey = "hidden_jobs";
        private const string RecentProjKey = "recent_projects";
        private bool _schedAfterSwitchPending;
        private string _wrongJobStamp;
        private bool _lockLogged;
        private bool _wasLocked;
        private string _wrongJobTwin;
        private string _wrongJobExportKind;
        private string _wrongJobKind;
        private string _wrongJobFor;
        private LandscapeSuite.Core.VerdictFacts _wrongJobFacts;
        private string _wrongJobRegOwner;
        private int _thumbVer;
        private int _deltaVer;
        private int _placedVer;
        private bool _reloading;
        private Dictionary<string, LandscapeSuite.Data.Category> _catByIdCache;
        private bool _tidyAsked;
        private string _libLineSaid;
        private bool _adoptLightRuns;
        internal static int LastRunsRestyled;
        private static LandscapeSuite.Core.ProjectDrawings _drawingsNow;
        private const char MuteSep = '\u001F';
        private bool _countHeld;
        private static int _checksRan;
        private static int _checksFailed;
        private static LandscapeSuite.Core.ProjectDrawings _closedFacts;
        private static List<string> _closedListed;
        private LandscapeSuite.Core.ProblemList _problems;
        private HashSet<string> _tagFixOnly;
        private LandscapeSuite.Drawing.CalloutPlacer.TagHealth _tagHealth;
        private string _tagHealthDoc;
        private string _tagHealthSkippedDoc;
        private string _settleNeedsSig;
        internal const double SettleHealthHeartbeatSec = 60d;
        private string _tagRefreshRearm;
        private string _tagHealthSig;
        private const char GroupSep = '\u0003';
        private const char FieldSep = '\u0002';
        private const string TagGroupCacheVersion = "v3";
        private System.Windows.Threading.DispatcherTimer _tagHealthTrail;
        private int _tagHealthMs;
        private bool _tagForceQueued;
        private List<LandscapeSuite.Core.CountRow> _placingRows;
        private PresentationWindow _pres;
        private PresentationSettingsWindow _presSet;
        private PresentationPaletteWindow _presPal;
        private StyleEditorWindow _presStyle;
        private ProjectHealthWindow _health;
        internal DateTime DeltaLastRead;
        internal int DeltaCouldNotRead;
        internal bool DeltaNoDrawingOpen;
        private bool _healthReadyHooked;
        private bool _healthIdleHooked;
        private ProjectItemsWindow _items;
        private bool _itemsDirty;
        private bool _itemsIdleHooked;
        private LandscapeSuite.Core.Placing.PlacingType _runOpensOn;
        private string _runOpensWay;
        private bool _picturesSaid;
        private List<LandscapeSuite.Core.CountRow> _schedJobRows;
        private LandscapeSuite.Core.ScheduleBuilder.Schedule _lastSchedule;
        private LandscapeSuite.Core.ScheduleBuilder.Casing _schedCase;
        private System.Windows.Threading.DispatcherTimer _settleHeld;
        private const double HeldQuietSeconds = 1.5;
        private const string LiveKey = "sched_live";
        private System.Windows.Controls.DataGrid _activeGrid;
        private object _irrigTipDefault;
        private int _railHits;
        private int _schedDrawings;
        private string _schedSaid;
        private bool _schedUndoWait;
        internal const string InsertThisTableWords = "Insert This Table ›";
        private bool _schedRightOnHeader;
        private List<LandscapeSuite.Core.CountRow> _prefsRows;
        private System.Windows.Window _schedWin;
        private bool _schedForceClose;
        private System.Windows.Controls.Panel _schedHome;
        private System.Windows.Controls.Grid _schedSplit;
        private System.Windows.Controls.ContentControl _schedTableHost;
        private System.Windows.Controls.Border _schedGrip;
        private const double SchedRail = 400d;
        private const double SchedShutWidth = 420d;
        private const double SchedOpenWidth = 1100d;
        internal const double SchedImageCol = 78d;
        internal const double SchedImageCell = 58d;
        internal const double SchedGridRowH = 66d;
        private SchedNoteVM _emptyVM;
        private double _renderMs;
        private IDictionary<string, LandscapeSuite.Core.ScheduleBuilder.Cell> _compactPick;
        private LandscapeSuite.Core.ScheduleBuilder.ScheduleType _compactType;
        private Dictionary<string, string> _ackRows;
        private Dictionary<string, string> _ackQty;
        internal const string MarksKey = "watch.RingOnOpen";
        private const string AckRowsKey = "pj_schedack_rows";
        private const string AckQtyKey = "pj_schedack_qty";
        /// <summary>
        /// AckFs and AckRs are the ASCII unit-separator and record-separator control characters;
        /// AckFs has the same value as MuteSep.
        /// </summary>
        private const char AckFs = '\u001F';
        private const char AckRs = '\u001E';
        private string _ackProjectId;
        private string _selectedKey;
        private SchedRowVM _selectedRow;
        private System.Windows.Controls.ScrollViewer _schedSV;
        private bool _stickyHasType;
        private LandscapeSuite.Core.ScheduleBuilder.ScheduleType _stickyType;
        private const double CellPad = 10d;
        private bool _schedRetagBusy;
        private const string AckAtKey = "pj_schedack_at";
        private const string AckSeenKey = "pj_schedack_seen";
        private const string SinceOpenKey = "sched_since_open";
        private const char SeenSep = '\u001D';
        private const string FoundOnOpening = "found when the list opened";
        private const string FoundOnSwitch = "found on a sheet switch";
        private DateTime? _ackAt;
        private bool _sinceSeenDirty;
        private bool _sinceNoDrawing;
        private string _pickedChange;
        private const string PaneViewKey = "sched_pane_view";
        private PaneView? _paneViewFailSaid;
        private bool _bindIdleArmed;
        internal static string TookBackSaid;
        private SendReportWindow _sendReport;
        private SettingsWindow _settings;
        private DrawingsWindow _drawingsWin;
        private string _sheetRowsSaid;
        private string _lastSaid;
        private const int UnsaidMax = 20;
        private StatusSink _pjOut;
        private System.Windows.Controls.TextBlock _depsOut;
        private string _tblDoc;
        private System.Windows.Threading.DispatcherTimer _tblTrail;
        private TableStripWindow _strip;
        private LandscapeSuite.Core.Tables.StripState _stripState;
        private LandscapeSuite.Drawing.TablePlacer.Geom _stripGeom;
        private Autodesk.AutoCAD.ApplicationServices.Document _stripDoc;
        private string _stripRepick;
        private bool _stripRegrip;
        private bool _stripCheckOwed;
        private int _stripAgain;
        private string _lr1Sig;
        internal static Func<Autodesk.AutoCAD.ApplicationServices.Document, string, int> IssueExtra;
        private bool _batchOpenOnly;
        private bool _batchLeaveOpen;
        private bool _batchSaveOnly;
        private bool _batchSaveOpen;
        private bool _batchNoSnap;
        private Action<int, int, List<string>> _batchThen;
        internal const string TypePropsLikeThis = "tp1:like";
        internal const string UnitMismatchSubject = "Drawing Not in the Project's Unit";

        /// <summary>
        /// A door string that starts with "access:card:" opens a plant card; every other value,
        /// null included, is passed unchanged to AccessHealth.Door.
        /// </summary>
        private void AccessDoor(string door)
        {
            // The ordinal prefix test is case-sensitive, so a string like "Access:card:x" does not
            // match here and falls through to AccessHealth.
            if (door != null && door.StartsWith("access:card:", StringComparison.Ordinal))
            {
                // For example "access:card:p12" gives the id "p12", which is matched against the
                // job blocks' ids ignoring case.
                var id = door.Substring("access:card:".Length);
                BlockDef b = null;
                // If reading the job's blocks throws, the fault is noted and b stays null, so the
                // user sees the same "not on this project's list" line as for an unknown id.
                try
                { b = System.Linq.Enumerable.FirstOrDefault(Db.GetJobBlocks(), d => d != null && string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase)); }
                catch (Exception ex) { Fault.Note("SuitePalette.AccessDoor — the project's plants were not read", ex); }
                if (b == null) { Log("access › that plant is not on this project's list any more."); return; }
                // Opens the found plant's sheet at the Job tier; the other arguments are left null
                // or false.
                ShowPlantSheet(b, null, false, null, PlantCardWindow.Tier.Job);
                return;
            }
            LandscapeSuite.Core.Access.AccessHealth.Door(door);
        }

        /// <summary>
        /// Hooks the three typed commands to this palette instance. Each call overwrites the
        /// ActCommands delegates, so the instance that called this most recently is the one that
        /// handles them.
        /// </summary>
        internal void InstallAssign()
        {
            LandscapeSuite.Core.ActCommands.AssignTyped = () => AssignNow();
            LandscapeSuite.Core.ActCommands.ChangeToTyped = () => ChangeToNow();
            LandscapeSuite.Core.ActCommands.UnassignTyped = () => UnassignNow();
        }

        /// <summary>
        /// Finds what to unassign and counts how much of it Assign To actually assigned. It then
        /// asks which remembered names or hatch styles the project should forget, undoes the
        /// assignment in one undo group, and reports a summary of what changed.
        /// </summary>
        private void UnassignNow()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // Unlike AssignPicked, this uses its own lookup order so that the prompt can be
            // limited to blocks and hatches and can carry Unassign's wording.
            var ids = LandscapeSuite.Drawing.HatchContextMenu.TakePending(doc);
            if (ids == null || ids.Length == 0)
            {
                try
                {
                    var sel = doc.Editor.SelectImplied();
                    if (sel.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                        && sel.Value != null && sel.Value.Count > 0)
                        ids = sel.Value.GetObjectIds();
                }
                catch { }
            }
            // The prompt is reached only when neither the context menu nor the implied selection
            // supplied any ids.
            if (ids == null || ids.Length == 0) ids = AskSelection(doc, "Unassign — select what Assign To assigned", "INSERT,HATCH");
            if (ids == null || ids.Length == 0) { Cmd(doc, "Nothing selected — nothing unassigned."); return; }

            int how, notIt;
            var forgetItems = new System.Collections.Generic.List<string>();
            var forgetHatches = new System.Collections.Generic.List<string>();
            // This transaction only reads. It counts the assigned objects (notIt receives the
            // picked objects that were not assigned) and collects the names and hatch keys the
            // project remembers for them, then commits before any dialog is shown.
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                how = LandscapeSuite.Drawing.AssignEngine.CountAssigned(tr, ids, out notIt);
                LandscapeSuite.Drawing.AssignEngine.RememberedOf(tr, ids, forgetItems, forgetHatches);
                tr.Commit();
                if (how == 0)
                {
                    // The picked count is shown in brackets only when notIt is above zero.
                    // Returning inside the using still disposes the committed transaction.
                    Cmd(doc, "Unassign — none of these was assigned by Assign To" + (notIt > 0 ? " (" + notIt + " picked)" : "") + ": the suite's own are changed with Change To…. Nothing changed.");
                    return;
                }
            }

            // Each forget line added to q.Forget gets a matching action in forgetApply and
            // matching wording in forgetWhat. They are appended together, so the i-th tick in
            // q.Ticked drives the i-th action.
            var q = new UnassignQuestion { Count = how, NotAssigned = notIt };
            var forgetApply = new List<Action>();
            var forgetWhat = new List<string>();
            foreach (var want in forgetItems)
            {
                var item = Db.AssignedItemForName(want);
                // A remembered name that no longer maps to an item is skipped and never offered as
                // a question.
                if (string.IsNullOrEmpty(item)) continue;
                var d = SafeJobItem(item);
                q.Forget.Add(AssignRules.ForgetWords(want, d == null ? (string)null : d.Name));
                // The name is copied into a local so that each deferred action clears its own
                // entry.
                var w = want;
                forgetApply.Add(() => Db.RememberAssignedName(w, null));
                forgetWhat.Add(w);
            }
            foreach (var hk in forgetHatches)
            {
                // The second out value from the hatch lookup is discarded; only the item id
                // decides whether the hatch is offered for forgetting.
                var item = Db.AssignedItemForHatch(hk, out _);
                if (string.IsNullOrEmpty(item)) continue;
                var d = SafeJobItem(item);
                // SafeJobItem can return null, in which case ForgetWords is given a null item
                // name.
                q.Forget.Add(AssignRules.ForgetWords(AssignRules.HatchKeyWords(hk), d == null ? (string)null : d.Name));
                var h = hk;
                forgetApply.Add(() => Db.RememberAssignedHatch(h, null, null));
                forgetWhat.Add("hatches drawn " + AssignRules.HatchKeyWords(hk));
            }

            // Cancelling here leaves both the drawing and the remembered names untouched, because
            // nothing has been written yet.
            if (!UnassignAsk.Ask(Resources, q)) { Cmd(doc, "Unassign — cancelled, nothing changed."); return; }

            LandscapeSuite.Drawing.AssignEngine.UnassignResult r = null;
            // The unassign and the DressFollows step run inside one ActLock group, which matches
            // the "One Ctrl+Z" promised in the closing message.
            using (UndoGroup.ActLock(doc))
            {
                // r is set only from inside the callback. If the callback never runs, r stays null
                // and the method returns below without a message.
                CommandBridge.RunInDocument((d, tr) => r = LandscapeSuite.Drawing.AssignEngine.Unassign(d.Database, tr, ids));
                DressFollows("unassign");
            }
            if (r == null) return;

            // Only non-zero counts are reported. For example, InPlace=2 and PutBack=1 gives "2
            // lost the item; 1 put back as the block it was".
            var bits = new List<string>();
            if (r.InPlace > 0) bits.Add(r.InPlace + " lost the item");
            if (r.PutBack > 0) bits.Add(r.PutBack + " put back as " + (r.PutBack == 1 ? "the block it was" : "the blocks they were"));
            if (r.Restyled > 0) bits.Add(r.Restyled + " given " + (r.Restyled == 1 ? "its" : "their") + " own hatch back");
            if (r.DefGone > 0) bits.Add(r.DefGone + " left as the item: " + (r.DefGone == 1 ? "its" : "their") + " block's definition is no longer in this drawing (purged)");
            if (r.Failed > 0) bits.Add(r.Failed + " left (a locked layer)");
            var quitted = new List<string>();
            // Forgetting happens only when something was actually unassigned, and only for ticked
            // rows. The loop stops at the shorter of the two lists, so a short Ticked array cannot
            // run past it.
            if (r.Total > 0)
                for (int i = 0; i < forgetApply.Count && i < q.Ticked.Length; i++)
                    if (q.Ticked[i])
                        try { forgetApply[i](); quitted.Add(forgetWhat[i]); } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("Unassign — the name was not forgotten", ex); }
            if (quitted.Count > 0) bits.Add("this project no longer remembers " + string.Join(", ", quitted) + " (Health stops asking)");
            Cmd(doc, "Unassign — " + (bits.Count == 0 ? "nothing changed" : string.Join("; ", bits)) + ". One Ctrl+Z.");
            Log("unassign › " + string.Join("; ", bits) + ".");
            // Follow-up work after an assignment runs only when at least one object changed.
            if (r.Total > 0) AfterAssign();
        }

        /// <summary>
        /// Returns null for an empty id and also when the lookup throws, so callers only need to
        /// check for null.
        /// </summary>
        private static BlockDef SafeJobItem(string itemId)
        {
            try { return string.IsNullOrEmpty(itemId) ? null : Db.BlockJobFirst(itemId); }
            catch { return null; }
        }

        /// <summary>The two verbs' selections: what the context menu handed over
        /// first; else the implied selection; else a prompt with the verb's
        /// words.</summary>
        private static Autodesk.AutoCAD.DatabaseServices.ObjectId[] AssignPicked(
            Autodesk.AutoCAD.ApplicationServices.Document doc, bool changeDoor)
        {
            var pending = LandscapeSuite.Drawing.HatchContextMenu.TakePending(doc);
            if (pending != null && pending.Length > 0) return pending;
            try
            {
                var sel = doc.Editor.SelectImplied();
                if (sel.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK
                    && sel.Value != null && sel.Value.Count > 0)
                    return sel.Value.GetObjectIds();
            }
            catch { }
            // Change To accepts only block references and hatches. Assign To also accepts
            // polylines, lines and arcs, so that kerb lines can be picked.
            return AskSelection(doc,
                changeDoor ? "Change To — select the suite's blocks or hatches"
                           : "Assign To — select your blocks, hatches or kerb lines",
                changeDoor ? "INSERT,HATCH" : "INSERT,HATCH,LWPOLYLINE,LINE,ARC");
        }

        /// <summary>
        /// Prompts for a selection filtered on DXF group code 0, the entity type. The dxf argument
        /// is a comma-separated type list such as "INSERT,HATCH". Returns null on cancel or any
        /// status other than OK.
        /// </summary>
        private static Autodesk.AutoCAD.DatabaseServices.ObjectId[] AskSelection(
            Autodesk.AutoCAD.ApplicationServices.Document doc, string words, string dxf)
        {
            var opts = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions
            { MessageForAdding = "\n" + Brand.LinePrefix + " " + words + ": " };
            var res = doc.Editor.GetSelection(opts,
                new Autodesk.AutoCAD.EditorInput.SelectionFilter(new[]
                { new Autodesk.AutoCAD.DatabaseServices.TypedValue(0, dxf) }));
            if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK || res.Value == null)
                return null;
            return res.Value.GetObjectIds();
        }

        /// <summary>
        /// Writes one line to the command line, framed by newlines and prefixed with the brand
        /// prefix. Any exception is swallowed, so reporting can never abort the caller.
        /// </summary>
        private static void Cmd(Autodesk.AutoCAD.ApplicationServices.Document doc, string line)
        {
            try { doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + line + "\n"); }
            catch { }
        }

        /// <summary>
        /// Surveys the picked ids. When the survey is not refused and identifies something (one of
        /// ours, a name, or a hatch with a key), it also collects every object of the same name
        /// into allOf, with lockedAll receiving the locked count. Otherwise allOf is empty and
        /// lockedAll is 0.
        /// </summary>
        private static LandscapeSuite.Drawing.AssignEngine.Survey ReadPick(
            Autodesk.AutoCAD.ApplicationServices.Document doc,
            IEnumerable<Autodesk.AutoCAD.DatabaseServices.ObjectId> ids,
            out List<Autodesk.AutoCAD.DatabaseServices.ObjectId> allOf, out int lockedAll)
        {
            allOf = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            lockedAll = 0;
            var db = doc.Database;
            LandscapeSuite.Drawing.AssignEngine.Survey s;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                s = LandscapeSuite.Drawing.AssignEngine.Read(db, tr, ids);
                // A hatch qualifies for the all-of-name search only when it has a hatch key; a
                // keyless hatch with no name is surveyed but not expanded.
                if (s.Refusal == null && (s.IsOurs || s.Name != null || (s.Kind == "hatch" && s.HatchKey != null)))
                    allOf = LandscapeSuite.Drawing.AssignEngine.AllOfName(db, tr, s, out lockedAll);
                tr.Commit();
            }
            return s;
        }

        private void AssignNow()
        {
            PickAndAct(false);
        }

        private void ChangeToNow()
        {
            PickAndAct(true);
        }

        /// <summary>
        /// Shared path for Assign To (changeDoor false) and Change To (true). It works out the ids,
        /// splits off kerb lines for Assign To, and surveys what is left. If the pick suits the
        /// other verb, it offers that verb instead. It then acts either part by part or on a single
        /// part through AssignOrReplace.
        /// </summary>
        private void PickAndAct(bool changeDoor)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var verb = changeDoor ? "Change To" : "Assign To";
            // Only Change To checks for an item pre-picked for "every placement". When one exists,
            // every placement of it in this drawing replaces the user's selection.
            var every = changeDoor ? TakeEveryPrePick(doc) : null;
            var ids = every != null ? EveryOneOf(doc, every) : AssignPicked(doc, changeDoor);
            // If the pre-picked item has no placements in this drawing, the reason is written both
            // to the command line and to the items window.
            if (every != null && (ids == null || ids.Length == 0))
            {
                Cmd(doc, "Change To — " + every.Name + " isn't placed in this drawing: nothing changed.");
                ItemsSay(every.Name + " isn't placed in the drawing in front of you — Change To changes the drawing in front.", true);
                return;
            }
            if (ids == null || ids.Length == 0) { Cmd(doc, "Nothing selected — nothing changed."); return; }

            // Assign To handles plain lines separately: the ones KerbOldRuns recognises are
            // assigned as kerb runs through their own dialog, whatever is chosen there.
            if (!changeDoor)
            {
                List<Autodesk.AutoCAD.DatabaseServices.ObjectId> lines;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    lines = LandscapeSuite.Drawing.Kerbs.KerbOldRuns.HisLines(doc.Database, tr, ids);
                    tr.Commit();
                }
                if (lines.Count > 0)
                {
                    var item = AssignLinesWindow(lines.Count, out var vk);
                    if (item == null)
                        Cmd(doc, "Assign To — the " + lines.Count + (lines.Count == 1 ? " line was" : " lines were") + " left as they are.");
                    else
                    {
                        int runs = LandscapeSuite.Drawing.Kerbs.KerbOldRuns.AssignLines(doc, lines, item, vk, d => LayerFor(d, "Runs"));
                        Log("assign › " + runs + " run(s) of " + item.Name + " from " + lines.Count + " line(s).");
                    }
                    // The recognised lines leave the pick whether or not an item was chosen for
                    // them. For example, 5 picked objects with 2 lines leave 3 for the normal
                    // path.
                    ids = ids.Where(id => !lines.Contains(id)).ToArray();
                    // When the pick held only lines, coverage is refreshed and nothing more is
                    // done.
                    if (ids.Length == 0) { RefreshCoverage(true); return; }
                }
            }

            LandscapeSuite.Drawing.AssignEngine.Survey s;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                s = LandscapeSuite.Drawing.AssignEngine.Read(doc.Database, tr, ids);
                tr.Commit();
            }
            // A survey with neither our objects nor foreign ones can only be refused, and its
            // refusal text is shown as it stands.
            if (s.Ours.Count == 0 && s.Foreign.Count == 0)
            {
                Cmd(doc, verb + " — " + s.Refusal);
                Log((changeDoor ? "change to › " : "assign › ") + s.Refusal);
                return;
            }

            var parts = PartsOf(s);
            bool orphans = s.IsOrphans;
            // Orphans count as "nothing foreign" and never as "nothing of ours", so an orphan pick
            // goes to the Change To side of the wrong-verb check.
            bool noForeign = s.Foreign.Count == 0 || orphans;
            bool noOurs = s.Ours.Count == 0 && !orphans;
            // The wrong-verb offer appears when Change To finds nothing of ours or Assign To finds
            // nothing foreign. It is skipped when acting on every placement, because that set was
            // chosen by item.
            if (every == null && ((changeDoor && noOurs) || (!changeDoor && noForeign)))
            {
                bool isHatch = s.Kind == "hatch";
                // For orphans the name is the orphan name. When nothing is foreign, the item name
                // is used only if exactly one item is involved. Otherwise the foreign name is
                // used.
                string name = orphans ? s.OrphanName
                    : noForeign ? (s.OursItems.Count == 1 ? s.OursItemName : null)
                    : s.Name;
                int count = orphans ? s.Orphans.Count : noForeign ? s.Ours.Count : s.Foreign.Count;
                // If the user declines the offer, the method stops here; accepting lets it
                // continue below.
                if (!OfferOtherDoor(doc, AssignRules.WrongDoorWords(changeDoor, count, name, isHatch)))
                {
                    Cmd(doc, verb + " — nothing changed.");
                    return;
                }
            }

            // _everyPicked holds the pre-picked handles only for the duration of the act; the
            // finally block clears it even after an early return or an exception.
            _everyPicked = every != null ? PickedOf(doc, every.Handles) : null;
            try
            {
                // A pick spanning more than one part is handed to ActOnParts as a whole, and the
                // single-part path below is skipped.
                if (parts.Count > 1) { ActOnParts(doc, parts); return; }
                // The single part is surveyed again on its own ids so that the all-of-name set and
                // the locked count belong to that part alone.
                var survey = ReadPick(doc, parts[0].Ids, out var allOf, out var lockedAll);
                if (survey.Refusal != null)
                {
                    // An orphan refusal is labelled as Change To; any other refusal takes the
                    // part's own verb.
                    Cmd(doc, (survey.IsOrphans ? "Change To" : parts[0].Part.Act) + " — " + survey.Refusal);
                    Log((survey.IsOurs ? "change to › " : "assign › ") + survey.Refusal);
                    return;
                }
                AssignOrReplace(doc, survey, allOf, lockedAll, null, null, 2, null, true, null, null, null);
            }
            finally { _everyPicked = null; }
        }

        /// <summary>
        /// Asks which hard-domain item the given number of lines should become. Returns null on
        /// cancel, on no choice, or when GuardGuest rejects the choice. vk is always a non-null
        /// string, "" unless the dialog supplies one.
        /// </summary>
        private BlockDef AssignLinesWindow(int lines, out string vk)
        {
            vk = "";
            var ask = new AssignAsk
            {
                Act = "assign",
                What = lines == 1 ? "1 Line" : lines + " Lines",
                DrawnAs = "line",
                Selection = lines,
                AllOfName = 0,
                Pick = 2,
                DomainOpen = false,
                TheirsWords = "your lines",
                Refuse = LandscapeSuite.Drawing.Kerbs.KerbOldRuns.LineRefusal
            };
            // The dialog opens on the first top-level category whose name maps to the "hard"
            // domain. If there is none, the label falls back to the word "hard".
            var hardRoot = _cats.FirstOrDefault(c => c != null && string.IsNullOrEmpty(c.ParentId) && Domain.FromRoot(c.Name) == "hard");
            var win = new ChangeItemWindow(ask, (BlockDef)null, _cats, "hard", hardRoot != null ? hardRoot.Name : "hard");
            // The library and new-variant requests are handled by this palette while the dialog
            // stays open; the library handler receives this window.
            win.FromLibraryRequested = f => BringInForChange(f, win);
            win.NewVariantRequested = d => OpenJobItemCard(d, DispOf(d), null, true, null, false, true, null);
            if (win.ShowDialog() != true || win.Chosen == null) return null;
            // The chosen item is passed through GuardGuest, and a null result is treated like a
            // cancel.
            var chosen = GuardGuest(win.Chosen);
            if (chosen == null) return null;
            vk = win.ChosenVk ?? "";
            return chosen;
        }
    }
}
