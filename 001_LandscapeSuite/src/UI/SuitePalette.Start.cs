/*
 * Sets up the schedule palette's shared state and, in its constructor, connects it to AutoCAD
 * document events, the project database, the project claim and work-copy services, the job
 * counters and several drawing hooks. Most AutoCAD and service callbacks do not act in place: they
 * queue their work on the control's Dispatcher, and the activation handler first re-checks that
 * the drawing it was raised for is still the active one. The fields hold caches, timestamps and
 * lookup maps that the palette's other parts fill and read. The constructor runs in a fixed order:
 * the UI is built, the static doors are set, events are subscribed, the database is prepared and
 * seeded, project claim callbacks are set and started, and then the library, settings, watchers
 * and hooks are loaded. Nearly every step has its own try/catch, so one failing step is logged or
 * ignored and the steps after it still run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Colors = System.Windows.Media.Colors;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// Readonly collections like this one keep a single instance for the palette's whole life.
        /// Their contents change, but the reference never does, so any reference taken to them
        /// stays current.
        /// </summary>
        private readonly System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId> _actIds = new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();

        /// <summary>
        /// This text and the one below start as empty strings rather than null, so string
        /// operations on them need no null check.
        /// </summary>
        private string _liveCoverText = "";

        private string _jobCoverText = "";

        /// <summary>
        /// DateTime.MinValue is earlier than every real timestamp, so a comparison against it reads
        /// as never set until a real time is stored.
        /// </summary>
        private System.DateTime _deltaCovAt = System.DateTime.MinValue;

        /// <summary>
        /// Starts with the label text "Open &amp; Fix All".
        /// </summary>
        private string _unitBatchWhat = "Open & Fix All";

        private int _unitBatchTold = -1;

        /// <summary>
        /// Starts at int.MinValue, the smallest int, so it differs from any ordinary result value
        /// stored later.
        /// </summary>
        private int _unitBatchResult = int.MinValue;

        /// <summary>
        /// The Ordinal comparer matches keys case-sensitively. In the OrdinalIgnoreCase maps
        /// nearby, "A.dwg" and "a.dwg" share one entry; here they would be two separate entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.DateTime> _deltaFixedAt = new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.HashSet<string> _hatchPreviewFailed = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.HashSet<string> _deltaKeysNow = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Keys ignore case, so two spellings that differ only in case map to the same Problem.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, Problem> _untaggedOff = new System.Collections.Generic.Dictionary<string, Problem>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.List<HealthNote> _untaggedNotes = new System.Collections.Generic.List<HealthNote>();

        /// <summary>
        /// This map and the one after it use the default string comparer, which is case-sensitive.
        /// The by-name map below ignores case. None of the three is readonly, so each can be
        /// replaced with a new instance instead of being cleared.
        /// </summary>
        private Dictionary<string, string> _deltaMap = new Dictionary<string, string>();

        private Dictionary<string, string> _deltaCodeMap = new Dictionary<string, string>();

        private Dictionary<string, string> _deltaByName = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        private System.DateTime _deltaStamp = System.DateTime.MinValue;

        private System.Collections.Generic.List<SuitePalette.StyleConflict> _conflicts = new System.Collections.Generic.List<SuitePalette.StyleConflict>();

        /// <summary>
        /// Only the outer keys here ignore case. Each inner dictionary uses whatever comparer it
        /// was created with elsewhere, which may differ.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> _deltaNotListedAt = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, string> _deltaNotListedId = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, string> _deltaLookAlloc = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> _deltaAssignAt = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> _deltaAssignHatchAt = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, int> _deltaUnreadByFile = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, int> _deltaUnreadHeads = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> _deltaUnreadAt = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.Dictionary<string, int> _deltaUnreadKinds = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.Dictionary<string, int> _deltaAgree = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> _deltaInBlock = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> _deltaInArray = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> _deltaInArrayDefs = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>(System.StringComparer.OrdinalIgnoreCase);

        private System.DateTime _deltaReadAt = System.DateTime.MinValue;

        /// <summary>
        /// Internal, so other types in the same assembly can read and change this map and the two
        /// below directly; this class is not the only one managing their contents.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<string, int> _jobTagCount = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        internal readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> _jobTagRows = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

        internal readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>> _jobTagLines = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, string> _symNameCache = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts at -1, a value below any zero-based position or count.
        /// </summary>
        private int _deltaLibAt = -1;

        private System.Collections.Generic.Dictionary<string, LandscapeSuite.Core.CountRow> _jobPlaced = new System.Collections.Generic.Dictionary<string, LandscapeSuite.Core.CountRow>(System.StringComparer.OrdinalIgnoreCase);

        private System.DateTime _jobPlacedStamp = System.DateTime.MinValue;

        private readonly System.Collections.Generic.Dictionary<string, string> _tagDeltaLast = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys are case-sensitive here, and each value is a whole string array, so changing one
        /// array changes what every holder of that entry sees.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<string, string[]> _tagDeltaFix2 = new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.Ordinal);

        internal readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string[]>> _tagDeltaDetail = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string[]>>(System.StringComparer.Ordinal);

        internal readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> _tagDeltaKinds = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>(System.StringComparer.Ordinal);

        internal readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> _tagDeltaHealth = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

        /// <summary>
        /// Outer keys ignore case; each inner key maps to an int array rather than a single number.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int[]>> _tagMissing = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int[]>>(System.StringComparer.OrdinalIgnoreCase);

        internal readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int[]>> _tagMissingShape = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, int[]>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.HashSet<string> _saidDupRoot = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds Document objects themselves, not their names, so membership follows the set's
        /// default equality for Document.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Autodesk.AutoCAD.ApplicationServices.Document> _healthActHooked = new System.Collections.Generic.HashSet<Autodesk.AutoCAD.ApplicationServices.Document>();

        private readonly System.Collections.Generic.Dictionary<string, string> _healthPics = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

        private System.Collections.Generic.Dictionary<string, string[]> _healthCats = new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// WrongJobWhy and WrongJobShort are internal strings starting empty, so readers elsewhere
        /// in the assembly never see null from them at startup.
        /// </summary>
        internal string WrongJobWhy = "";

        internal string WrongJobShort = "";

        private readonly System.Collections.Generic.List<System.Windows.Window> _jobCards = new System.Collections.Generic.List<System.Windows.Window>();

        private readonly System.Collections.Generic.Dictionary<string, LibraryFinderWindow> _libWins = new System.Collections.Generic.Dictionary<string, LibraryFinderWindow>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Window> _libCards = new System.Collections.Generic.Dictionary<string, System.Windows.Window>(System.StringComparer.OrdinalIgnoreCase);

        private Dictionary<string, int> _placedCounts = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        private int _libStampAt = -1;

        private List<BlockDef> _jobCopies = new List<BlockDef>();

        private long _l3HealthPrepMs = -1;

        private System.DateTime _tagHealthAt = System.DateTime.MinValue;

        private readonly System.Collections.Generic.Dictionary<string, LandscapeSuite.Drawing.CalloutPlacer.TagHealth> _tagHealthByDoc = new System.Collections.Generic.Dictionary<string, LandscapeSuite.Drawing.CalloutPlacer.TagHealth>(System.StringComparer.OrdinalIgnoreCase);

        private System.DateTime _settleNeedsAt = System.DateTime.MinValue;

        private readonly System.Collections.Generic.HashSet<string> _unitSweepDone = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.HashSet<string> _unitSweepRefusedSaid = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        internal System.Collections.Generic.List<string> DeltaReadFromSave = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Keyed by pointer-sized IntPtr values rather than path strings, like the dirty set below.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<System.IntPtr, string> _saveHooked = new System.Collections.Generic.Dictionary<System.IntPtr, string>();

        private readonly System.Collections.Generic.HashSet<System.IntPtr> _dirtyDbs = new System.Collections.Generic.HashSet<System.IntPtr>();

        private readonly System.Collections.Generic.HashSet<string> _openRefresh = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        private System.DateTime _unreadScanAt = System.DateTime.MinValue;

        private readonly System.Collections.Generic.Dictionary<string, System.DateTime> _unreadTried = new System.Collections.Generic.Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);

        private List<LandscapeSuite.Core.CountRow> _lastCount = new List<LandscapeSuite.Core.CountRow>();

        private System.DateTime _schedJobStamp = System.DateTime.MinValue;

        /// <summary>
        /// The group menu starts on the Hardscape schedule type.
        /// </summary>
        private LandscapeSuite.Core.ScheduleBuilder.ScheduleType _groupMenuType = LandscapeSuite.Core.ScheduleBuilder.ScheduleType.Hardscape;

        /// <summary>
        /// Keyed by the DataGridColumn and DataGrid instances themselves, so an entry only matches
        /// the exact control object it was stored for.
        /// </summary>
        private readonly Dictionary<DataGridColumn, string> _schedColKey = new Dictionary<DataGridColumn, string>();

        private readonly Dictionary<DataGrid, LandscapeSuite.Core.ScheduleBuilder.Schedule> _gridSched = new Dictionary<DataGrid, LandscapeSuite.Core.ScheduleBuilder.Schedule>();

        private string _railQ = "";

        /// <summary>
        /// ObservableCollection raises change notifications, so a WPF list bound to it updates when
        /// items are added or removed.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<SchedItemVM> _schedItems = new System.Collections.ObjectModel.ObservableCollection<SchedItemVM>();

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, System.Collections.Generic.List<SchedRowVM>> _rowsOf = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, System.Collections.Generic.List<SchedRowVM>>();

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, SchedHeaderVM> _headOf = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, SchedHeaderVM>();

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, SchedNoteVM> _noteOf = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, SchedNoteVM>();

        private readonly Dictionary<string, System.Windows.Media.ImageSource> _rowThumbs = new Dictionary<string, System.Windows.Media.ImageSource>(System.StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, BuiltSchedule> _builtOf = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, BuiltSchedule>();

        private Dictionary<string, LandscapeSuite.Core.Problem> _codeDeltaByItem = new Dictionary<string, LandscapeSuite.Core.Problem>(System.StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, SchedSectionVM> _secOf = new Dictionary<string, SchedSectionVM>(System.StringComparer.Ordinal);

        private readonly Dictionary<string, string> _seenRows = new Dictionary<string, string>(System.StringComparer.Ordinal);

        private readonly Dictionary<string, string> _seenQty = new Dictionary<string, string>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.List<string> _removedSinceLook = new System.Collections.Generic.List<string>();

        private int _ackNameStamp = -1;

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, System.Collections.Generic.KeyValuePair<Window, DataGrid>> _openTables = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, System.Collections.Generic.KeyValuePair<Window, DataGrid>>();

        private readonly Dictionary<DataGrid, TextBlock> _gridTotal = new Dictionary<DataGrid, TextBlock>();

        private readonly Dictionary<DataGrid, TextBlock> _gridFoot = new Dictionary<DataGrid, TextBlock>();

        private readonly System.Collections.Generic.Dictionary<string, string> _sinceSeen = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Starts true; it is the only flag among these fields that begins set.
        /// </summary>
        private bool _sinceFresh = true;

        private readonly System.Collections.Generic.List<SchedChangeVM> _changes = new System.Collections.Generic.List<SchedChangeVM>();

        private readonly System.Collections.Generic.HashSet<string> _swappedKeys = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.HashSet<string> _swappedNext = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.Dictionary<SchedChangeVM, SinceRaw> _raw = new System.Collections.Generic.Dictionary<SchedChangeVM, SinceRaw>();

        private readonly System.Collections.ObjectModel.ObservableCollection<SchedChangeVM> _sinceItems = new System.Collections.ObjectModel.ObservableCollection<SchedChangeVM>();

        private string _sinceSig = "";

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, PaneState> _paneState = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, PaneState>();

        private readonly Dictionary<DataGrid, ContentControl> _paneHost = new Dictionary<DataGrid, ContentControl>();

        private readonly Dictionary<DataGrid, Border> _paneBtns = new Dictionary<DataGrid, Border>();

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, TextBlock> _paneSel = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, TextBlock>();

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, int> _paneShown = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, int>();

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, int> _paneTotal = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, int>();

        private readonly Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, ListBox> _readerList = new Dictionary<LandscapeSuite.Core.ScheduleBuilder.ScheduleType, ListBox>();

        private readonly Dictionary<string, System.DateTime> _frontSince = new Dictionary<string, System.DateTime>(System.StringComparer.OrdinalIgnoreCase);

        private string _holdSig = "";

        private System.DateTime _problemsAt = System.DateTime.MinValue;

        private readonly System.Collections.Generic.HashSet<string> _keptSeen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        private readonly System.Collections.Generic.HashSet<string> _roleLater = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.HashSet<string> _siteLater = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Queue<string> _unsaid = new System.Collections.Generic.Queue<string>();

        private List<LandscapeSuite.Core.CountRow> _tblSheet = new List<LandscapeSuite.Core.CountRow>();

        private List<LandscapeSuite.Core.CountRow> _tblProject = new List<LandscapeSuite.Core.CountRow>();

        /// <summary>
        /// Starts at the construction time, unlike the other timestamps here, which start at
        /// DateTime.MinValue.
        /// </summary>
        private System.DateTime _tblCounted = System.DateTime.Now;

        private readonly System.Collections.Generic.Dictionary<string, LandscapeSuite.UI.SuitePalette.TableFindings> _tblFind = new System.Collections.Generic.Dictionary<string, LandscapeSuite.UI.SuitePalette.TableFindings>(System.StringComparer.OrdinalIgnoreCase);

        private System.DateTime _tblAt = System.DateTime.MinValue;

        private readonly System.Collections.Generic.HashSet<string> _tblAutoTried = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// ObjectId.Null until a real object id is stored.
        /// </summary>
        private ObjectId _stripId = ObjectId.Null;

        private List<string> _stripHand = new List<string>();

        private readonly System.Collections.Generic.HashSet<Autodesk.AutoCAD.ApplicationServices.Document> _stripHooked = new System.Collections.Generic.HashSet<Autodesk.AutoCAD.ApplicationServices.Document>();

        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> _stripSections = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<LandscapeSuite.Drawing.TagLr1.Finding>> _lr1ByDoc = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<LandscapeSuite.Drawing.TagLr1.Finding>>(System.StringComparer.OrdinalIgnoreCase);

        private readonly System.Collections.Generic.Dictionary<string, LandscapeSuite.Drawing.CalloutPlacer.SpacingRead> _spacingByDoc = new System.Collections.Generic.Dictionary<string, LandscapeSuite.Drawing.CalloutPlacer.SpacingRead>(System.StringComparer.OrdinalIgnoreCase);

        private string _spacingSig = "";

        /// <summary>
        /// The category and block lists are not readonly, so each can be swapped for a freshly
        /// loaded list as a whole.
        /// </summary>
        private List<Category> _cats = new List<Category>();

        private List<BlockDef> _blocks = new List<BlockDef>();

        /// <summary>
        /// Builds the palette and wires it into AutoCAD, the database and the background services.
        /// Failures are caught step by step, and most are sent to Fault.Note or the log, so the
        /// palette still opens with whatever parts did start.
        /// </summary>
        public SuitePalette()
        {
            // Runs first so named controls such as LiveTick and CntPanel exist before the later
            // steps read them.
            this.InitializeComponent();
            // These doors are static members, so each newly constructed palette overwrites them
            // and the latest one receives the calls. A null block falls back to the whole-project
            // health view.
            PlantCardWindow.HealthDoor = delegate(LandscapeSuite.Data.BlockDef d)
            {
                if (d != null)
                {
                    this.ShowHealthAt(LandscapeSuite.Core.HealthLanding.OnItem(d.Id));
                    return;
                }
                this.ShowProjectHealth();
            };
            PlantCardWindow.TagLookDoor = delegate
            {
                this.OpenTagPrefs();
            };
            // A tab's drawing path opens health landed on that drawing.
            TabPainter.HealthDoor = delegate(string path)
            {
                this.ShowHealthAt(LandscapeSuite.Core.HealthLanding.OnDrawing(path));
            };
            // One try covers all the subscriptions in this block. A throw while subscribing
            // silently skips the handlers after it.
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += delegate(object s, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
                {
                    try
                    {
                        if (e == null || e.Document == null)
                        {
                            return;
                        }
                        // The database and path are captured now because the queued action runs
                        // later, when another document may already be active.
                        Database actDb = e.Document.Database;
                        string actPath = e.Document.Name;
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            try
                            {
                                Document cur = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                                // Drops a stale activation. For example, if the user switches to
                                // drawing A and then quickly to B, the action queued for A finds
                                // B's database active and returns without doing anything. Any
                                // error while reading the active document also returns early.
                                if (cur == null || cur.Database == null || !cur.Database.Equals(actDb))
                                {
                                    return;
                                }
                            }
                            catch
                            {
                                return;
                            }
                            // The schedule rows and placed stamp are cleared both before and after
                            // syncing the project and loading marks. If those two calls fill them
                            // again, the second reset drops that before RefreshSchedulesNow
                            // rebuilds from the newly synced project.
                            this._schedJobRows = null;
                            this._jobPlacedStamp = System.DateTime.MinValue;
                            this.SyncProjectToDrawing(actDb);
                            this.LoadScheduleMarks(false);
                            this._schedJobRows = null;
                            this._jobPlacedStamp = System.DateTime.MinValue;
                            try
                            {
                                // A failed schedule refresh is swallowed, so the ringing, tag
                                // refresh, lock and role or site prompts below still run for this
                                // activation.
                                this.RefreshSchedulesNow();
                            }
                            catch
                            {
                            }
                            this.RingAndLog(actPath);
                            this.TagAutoRefreshOnActivate(actDb, actPath);
                            this.RefreshWrongJobLock();
                            this.AskRoleSoon(actPath);
                            this.AskSiteSoon(actPath);
                            try
                            {
                                // Needs are only refreshed when a current project exists; a
                                // drawing with no project skips this.
                                Project p = Db.GetCurrentProject();
                                if (p != null)
                                {
                                    this.RefreshNeeds(p);
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                // Health is only refreshed if the health view has already been
                                // created.
                                if (this._health != null)
                                {
                                    this.HealthAfterIdle();
                                }
                            }
                            catch
                            {
                            }
                        }), new object[0]);
                    }
                    catch
                    {
                    }
                };
                // Any project change flags the live count as suspect; errors from that are
                // ignored.
                Db.ProjectChanged += delegate
                {
                    try
                    {
                        LiveCount.MarkSuspect();
                    }
                    catch
                    {
                    }
                };
                Db.ProjectFileMissing += delegate(Db.MissingProject m)
                {
                    try
                    {
                        // The missing-project notice is handled on the UI thread, not inside the
                        // database event.
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            this.ProjectFileWentMissing(m);
                        }), new object[0]);
                    }
                    catch
                    {
                    }
                };
                // The job count rows come from the project's registered drawings. When the project
                // has registered drawings but the active one is not among them, the live count is
                // merged in. For example, 3 registered drawings plus an unregistered active
                // drawing with 5 live rows gives MergeCounts over both lists. With no project at
                // all, only the live rows are used.
                JobCount.RowsProvider = delegate
                {
                    Project p = Db.GetCurrentProject();
                    if (p == null)
                    {
                        return LiveCount.Rows();
                    }
                    List<CountRow> rows = this.RegisterBillRows(p);
                    // With zero registered drawings this check is skipped, so the register rows
                    // are returned alone, even if the active drawing has live items.
                    if (Db.GetProjectDrawings(p.Id).Count > 0 && !ActiveDrawingRegistered(p))
                    {
                        List<CountRow> live = LiveCount.Rows();
                        if (live != null && live.Count > 0)
                        {
                            // Merging only happens when there are live rows; a null or empty live
                            // list leaves the register rows unchanged.
                            rows = CountEngine.MergeCounts(new List<CountRow>[]
                            {
                                rows,
                                live
                            });
                        }
                    }
                    return rows;
                };
                // The bill uses this order: no project gives the live rows; a foreign-drawing
                // verdict gives an empty bill; an empty register gives the live rows; otherwise
                // the register rows are used.
                JobCount.BillRowsProvider = delegate
                {
                    Project p = Db.GetCurrentProject();
                    if (p == null)
                    {
                        return LiveCount.Rows();
                    }
                    int regCount = Db.GetProjectDrawings(p.Id).Count;
                    // The foreign check comes before the empty-register check, so a blanked bill
                    // wins even when no drawings are registered.
                    if (JobCount.ForeignBlanksBill(regCount, JobCount.ActiveDrawingIsForeign()))
                    {
                        return new List<CountRow>();
                    }
                    if (regCount == 0)
                    {
                        return LiveCount.Rows();
                    }
                    return this.RegisterBillRows(p);
                };
                // Count authority is true when the project has any registered drawing, or when it
                // has none but the active drawing is registered. It is false with no project or on
                // any error.
                JobCount.AuthorityProvider = delegate
                {
                    try
                    {
                        Project p = Db.GetCurrentProject();
                        if (p == null)
                        {
                            return false;
                        }
                        if (Db.GetProjectDrawings(p.Id).Count > 0)
                        {
                            return true;
                        }
                        return ActiveDrawingRegistered(p);
                    }
                    catch
                    {
                        return false;
                    }
                };
                ThumbQueue.Drained += delegate
                {
                    try
                    {
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            // The thumbnail version is bumped on the UI thread every time the
                            // queue drains, even when the schedules are hidden.
                            this._thumbVer++;
                            try
                            {
                                // Schedules are only redrawn while the count panel is visible.
                                // When they are hidden, only the version bump above happens.
                                if (this.CntPanel != null && this.CntPanel.Visibility == Visibility.Visible)
                                {
                                    this.RenderAllSchedules();
                                }
                            }
                            catch (Exception ex)
                            {
                                Fault.Note("SuitePalette — the schedules after the pictures landed; the next settle redraws them", ex);
                            }
                        }), new object[0]);
                    }
                    catch
                    {
                    }
                };
                // This is a second, separate activation handler. It only hooks the save snapshot
                // for each newly activated document.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += delegate(object s, Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
                {
                    try
                    {
                        if (e == null || e.Document == null)
                        {
                            return;
                        }
                        this.HookSaveSnapshot(e.Document);
                    }
                    catch
                    {
                    }
                };
                // Activation events are not replayed for a document that was already active when
                // the palette was built, so the current document is hooked here directly.
                try
                {
                    Document actNow = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (actNow != null)
                    {
                        this.HookSaveSnapshot(actNow);
                    }
                }
                catch
                {
                }
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentDestroyed += delegate(object s, Autodesk.AutoCAD.ApplicationServices.DocumentDestroyedEventArgs e)
                {
                    try
                    {
                        // The close is logged at once, before the UI-thread work below is queued.
                        HatchTagLog.Line("close · destroyed (AutoCAD done with it)");
                    }
                    catch
                    {
                    }
                    try
                    {
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            try
                            {
                                // Each refresh after a close is timed under its own Perf.Watch
                                // label. A failed health load is swallowed so it cannot skip the
                                // lock refresh's error note.
                                using (Perf.Watch("drawing closed · lock"))
                                {
                                    this.RefreshWrongJobLock();
                                }
                                try
                                {
                                    using (Perf.Watch("drawing closed · health"))
                                    {
                                        this.LoadHealth();
                                    }
                                }
                                catch
                                {
                                }
                                Db.GetCurrentProject();
                            }
                            catch (Exception ex)
                            {
                                Fault.Note("SuitePalette.DocumentDestroyed", ex);
                            }
                        }), new object[0]);
                    }
                    catch
                    {
                    }
                };
            }
            catch
            {
            }
            // Live count, redo guard and lock-mode subscriptions share one try; a throw here skips
            // the rest of this block only.
            try
            {
                LiveCount.Settled += delegate
                {
                    this.OnLiveCountChanged();
                };
                LiveCount.DrawingSettled += delegate
                {
                    this.OnDrawingSettled();
                };
                RedoGuard.Changed += delegate
                {
                    this.OnRedoGuardChanged();
                };
                // The redo guard hook is installed after its Changed handler is attached.
                RedoGuardHook.Install();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentLockModeChanged += delegate(object s, Autodesk.AutoCAD.ApplicationServices.DocumentLockModeChangedEventArgs e)
                {
                    try
                    {
                        // Every lock-mode change is recorded first, with the document name or null
                        // when there is no document.
                        LockWitness.Saw(e.GlobalCommandName, e.MyCurrentMode.ToString(), (e.Document != null) ? e.Document.Name : null);
                        // The command name is upper-cased and any leading underscores and dots are
                        // stripped, so "_.undo" becomes "UNDO" and "._PLOT" becomes "PLOT". A null
                        // name becomes an empty string.
                        string cmd = (e.GlobalCommandName ?? "").ToUpperInvariant().TrimStart(new char[]
                        {
                            '_',
                            '.'
                        });
                        RedoGuard.Saw(cmd);
                        // Undo and redo in their various forms can change the drawing behind the
                        // counter's back, so the live count is marked suspect.
                        if (cmd == "U" || cmd == "UNDO" || cmd == "REDO" || cmd == "MREDO")
                        {
                            LiveCount.MarkSuspect();
                        }
                        // Plot and publish, in both their dialog and command-line forms, are
                        // passed to the page-setup step with the document.
                        if (cmd == "PLOT" || cmd == "-PLOT" || cmd == "PUBLISH" || cmd == "-PUBLISH")
                        {
                            PageSetupAct.Word(e.Document, cmd);
                        }
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("SuitePalette — DocumentLockModeChanged", ex);
                    }
                };
            }
            catch
            {
            }
            try
            {
                // SQLite native files are preloaded before any database call in this block.
                NativeLoader.PreloadSqlite();
                try
                {
                    // A failed extension migration is ignored, so EnsureCreated still runs.
                    Db.MigrateProjectFileExtensions();
                }
                catch
                {
                }
                Db.EnsureCreated();
                try
                {
                    // OnJobsIndexed is subscribed before the scan starts, so an event raised by
                    // the scan is not missed. Failures in either step are ignored.
                    Db.JobsIndexed += new Action<int>(this.OnJobsIndexed);
                    Db.StartJobScanOnce();
                }
                catch
                {
                }
                string seed = Seeder.Run();
                // Only the exact setting "upper" switches schedule casing; any other value, or
                // none, keeps the default.
                if (Db.GetSetting("sched_case") == "upper")
                {
                    this._schedCase = ScheduleBuilder.Casing.Upper;
                }
                // Success status is set only after creating, migrating and seeding all got this
                // far.
                RestStatus("DB ok · net48 · AutoCAD 2020-2024");
                Log("startup › " + seed);
                // These notices run only when the database work above succeeded. A throw in any of
                // them lands in the catch and sets the failed status even though the database
                // itself was created.
                this.SayIfOlderBuild();
                SayIfHalfMigrated();
                this.SayIfLibraryMoved();
                OfferLibraryTidySoon();
            }
            catch (Exception ex)
            {
                // Any failure in the database block reports DB FAILED and logs only the exception
                // message.
                RestStatus("DB FAILED · net48 · AutoCAD 2020-2024");
                Log("DB init error › " + ex.Message);
            }
            try
            {
                ProjectClaim.Changed += delegate
                {
                    try
                    {
                        // Claim changes are logged on the UI thread, and only when the notice text
                        // is non-empty.
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            string notice = ProjectClaim.Notice();
                            if (!string.IsNullOrEmpty(notice))
                            {
                                Log("seat › " + notice);
                            }
                        }), new object[0]);
                    }
                    catch
                    {
                    }
                };
                // The claim starts before the seats, and both start before the work-copy pulse
                // below.
                ProjectClaim.Start();
                this.StartSeats();
                // Pulse messages always go to the log. Only those flagged as warnings also raise a
                // message box, and a failure to show it is ignored.
                WorkCopyPulse.Tell = delegate(string t, bool warn)
                {
                    Log("project › " + t);
                    if (warn)
                    {
                        try
                        {
                            MessageBox.Show(t, Brand.Product + " — your work was kept, not written back", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        }
                        catch
                        {
                        }
                    }
                };
                WorkCopyPulse.BlipNote = delegate(string title, string line)
                {
                    try
                    {
                        // While the server is away, the note gets a condition that re-reads
                        // ServerAwayNow later, so the note can depend on whether the server is
                        // still away. Otherwise no condition is passed.
                        if (Db.ServerAwayNow != null)
                        {
                            NoteHome.Say("server", title, line, "", null, null, () => Db.ServerAwayNow != null);
                        }
                        else
                        {
                            NoteHome.Say("server", title, line, "", null, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("SuitePalette — the server note was not shown (the command line said it)", ex);
                    }
                };
                WorkCopyPulse.HeldNote = delegate(string title, string line)
                {
                    try
                    {
                        // The held-file note always gets the condition that HomeHeldNow is still
                        // set.
                        NoteHome.Say("held", title, line, "", null, null, () => Db.HomeHeldNow != null);
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("SuitePalette — the held-file note was not shown (the command line said it)", ex);
                    }
                };
                BuildMark.AskRaise = delegate(string code, string homeMark)
                {
                    try
                    {
                        // The Stay button is relabelled "Not Now". The question only counts as yes
                        // when ShowDialog returns true, so closing the window also means no.
                        AskWindow w = new AskWindow(this.Resources, "Save With This Build?", "Not Now keeps your work on this PC's copy; it asks again next session.", "Save");
                        SnapshotUi.OwnByAutoCad(w);
                        if (w.Stay != null)
                        {
                            w.Stay.Content = "Not Now";
                        }
                        w.Para(BuildMark.RaiseQuestion(code, homeMark));
                        return w.ShowDialog() == true;
                    }
                    catch (Exception ex)
                    {
                        // If the dialog fails to show, the answer is false, the same as Not Now.
                        Fault.Note("SuitePalette — the build question was not asked; Not Now", ex);
                    }
                    return false;
                };
                // The pulse starts only after its Tell, BlipNote and HeldNote callbacks and the
                // build question are assigned.
                WorkCopyPulse.Start();
                Project claimProj = Db.GetCurrentProject();
                if (claimProj != null)
                {
                    try
                    {
                        // A failed leftover check is noted, and the claim pulse for the project
                        // still runs after it.
                        Db.CheckLeftover(claimProj.Id);
                    }
                    catch (Exception ex1)
                    {
                        Fault.Note("SuitePalette — the copy left from the last session was not checked", ex1);
                    }
                    ProjectClaim.Pulse(claimProj.Id);
                }
            }
            catch
            {
            }
            try
            {
                // The project pill and library each load in their own try, so a failed pill still
                // lets the library load.
                this.RefreshProjectPill(true);
            }
            catch (Exception exProj)
            {
                Fault.Note("SuitePalette.ctor RefreshProjectPill", exProj);
            }
            try
            {
                this.ReloadLibrary();
            }
            catch (Exception ex2)
            {
                Fault.Note("SuitePalette.ctor ReloadLibrary", ex2);
            }
            try
            {
                HoverInfo.RestoreFromSettings();
            }
            catch
            {
            }
            try
            {
                // Any stored value other than "0", including a missing setting, turns live
                // counting on.
                bool liveOn = Db.GetSetting(LiveKey) != "0";
                // IsChecked is a nullable bool, so a null state also counts as different and is
                // replaced. It is only written when it differs from the setting.
                if (this.LiveTick != null && this.LiveTick.IsChecked != liveOn)
                {
                    this.LiveTick.IsChecked = new bool?(liveOn);
                }
                this.PaintLiveButton();
            }
            catch
            {
            }
            try
            {
                // The watcher gets four callbacks: block and category counts read on demand, log
                // lines sent to the UI thread, and a needs refresh that does nothing without a
                // current project.
                WatchPulse.Start(() => this.CountBlocks(), () => this.CountCats(), delegate(string line)
                {
                    try
                    {
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            Log(line);
                        }), new object[0]);
                    }
                    catch
                    {
                    }
                }, delegate
                {
                    try
                    {
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            try
                            {
                                Project p = Db.GetCurrentProject();
                                if (p == null)
                                {
                                    return;
                                }
                                this.RefreshNeeds(p);
                            }
                            catch (Exception ex)
                            {
                                Fault.Note("SuitePalette.WatchPulse", ex);
                            }
                        }), new object[0]);
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
            try
            {
                // Double-click and the hatch context menu both open a data card through
                // OpenCardById, each queued on the UI thread with the same id and key pair.
                DoubleClickHook.Install();
                DoubleClickHook.OnOpenCard = delegate(string id, string vk)
                {
                    try
                    {
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            this.OpenCardById(id, vk);
                        }), new object[0]);
                    }
                    catch
                    {
                    }
                };
            }
            catch
            {
            }
            try
            {
                // The table strip, Laid Area and Placed Fence hooks each install in their own try,
                // so one failing does not stop the next.
                this.TableStripInstall();
            }
            catch (Exception ex3)
            {
                Fault.Note("SuitePalette — the table strip", ex3);
            }
            try
            {
                LaidAreaWatch.Install();
            }
            catch (Exception ex4)
            {
                Fault.Note("SuitePalette — the Laid Area tab", ex4);
            }
            try
            {
                PlacedFenceWatch.Install();
            }
            catch (Exception ex5)
            {
                Fault.Note("SuitePalette — the Placed Fence tab", ex5);
            }
            try
            {
                HatchContextMenu.OpenDataSheet = delegate(string id, string vk)
                {
                    try
                    {
                        base.Dispatcher.BeginInvoke(new Action(delegate
                        {
                            this.OpenCardById(id, vk);
                        }), new object[0]);
                    }
                    catch
                    {
                    }
                };
            }
            catch
            {
            }
        }
    }
}
