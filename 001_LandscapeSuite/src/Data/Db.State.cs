using System;
using System.Collections.Generic;
using System.IO;

namespace LandscapeSuite.Data
{
    /// <summary>
    /// The locks Db's parts take and the state they keep between calls: caches, memos of what was
    /// already done for a project, and the flags that gate writes.
    /// </summary>
    public static partial class Db
    {
        // ---------------- locks ----------------

        /// <summary>Guards the settings caches (_settings, _projSet, _projUnsaved).</summary>
        private static readonly object SettingsLock = new object();
        /// <summary>Guards the block props cache.</summary>
        private static readonly object PropsLock = new object();
        /// <summary>Guards the project's own field overrides cache.</summary>
        private static readonly object OverLock = new object();
        /// <summary>Guards the project's copies of library items (ids, props, descriptions, symbols).</summary>
        private static readonly object CopyLock = new object();
        /// <summary>Guards the pass that makes the project's copies.</summary>
        private static readonly object CopyGate = new object();
        /// <summary>Guards the stored-picture to full-path map.</summary>
        private static readonly object PicLock = new object();
        /// <summary>Guards the missing-project notices and their listeners.</summary>
        private static readonly object GateLock = new object();
        /// <summary>Guards the project's own columns and values.</summary>
        private static readonly object OwnLock = new object();
        /// <summary>Guards the library-root answer.</summary>
        private static readonly object LibLock = new object();
        /// <summary>Guards the one-file and unpacked memos of the projects.</summary>
        private static readonly object OneFileLock = new object();
        /// <summary>Guards the live-owner memo of the work copies' lock files.</summary>
        private static readonly object OwnerGate = new object();
        /// <summary>Guards EnsureCreated's one-time set-up.</summary>
        private static readonly object ReadyLock = new object();
        /// <summary>Guards the per-AutoCAD current project.</summary>
        private static readonly object SessionGate = new object();
        /// <summary>Guards the projects' facts cache.</summary>
        private static readonly object FactsLock = new object();
        /// <summary>Guards the callout blocks cache.</summary>
        private static readonly object CobLock = new object();
        /// <summary>Guards the hatch twins map.</summary>
        private static readonly object TwinsLock = new object();
        /// <summary>Guards the office layer-kinds map.</summary>
        private static readonly object KindsLock = new object();
        /// <summary>Guards the build-mark memo and the once-a-minute reading notice.</summary>
        private static readonly object HomeMarkGate = new object();
        /// <summary>Guards the freshly-made schema record.</summary>
        private static readonly object SchemaFreshLock = new object();
        /// <summary>Guards picking a free name in Unsent.</summary>
        private static readonly object KeepAsideGate = new object();

        // ---------------- root and set-up ----------------

        private static string _root;
        private static volatile bool _ready;
        private static string _readyRoot;
        /// <summary>0 until read; 1 when the test root knob was set at start, 2 when not.</summary>
        private static int _knobAtStart;
        private static int _jobScanStarted;
        private static string _libAsked, _libUse;

        /// <summary>Raised with the root on every EnsureCreated while the test root knob is on.</summary>
        internal static Action<string> TestRootTouched;
        /// <summary>Set by the project scan when a held lock stopped it, so one more pass is made.</summary>
        private static volatile bool ReconcileLostToLock;

        // ---------------- settings ----------------

        private static Dictionary<string, string> _settings;
        private static Dictionary<string, string> _projSet;
        private static string _projSetPid, _projSetFile;
        private static DateTime _projSetFailedAt = DateTime.MinValue;
        /// <summary>Per project: settings written while the project file could not be, laid over its own.</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> _projUnsaved =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        private static int _settingWrites;
        private static string _probePid;
        private static bool _probeHome, _probeOk;
        private static DateTime _probeAt;
        /// <summary>The current project per AutoCAD session (SessionKey).</summary>
        private static readonly Dictionary<string, string> _sessionProject = new Dictionary<string, string>(StringComparer.Ordinal);
        private static bool _startClear;
        /// <summary>True while CopyLibraryPrefixesToProject runs on a new project, so adopting prefixes waits.</summary>
        private static bool AdoptPrefixesOff;

        // ---------------- caches ----------------

        private static Dictionary<string, Dictionary<string, string>> _propsCache;
        private static Dictionary<string, Dictionary<string, string>> _overCache;
        private static List<OwnColumn> _ownColsCache;
        private static Dictionary<string, Dictionary<string, string>> _ownValsCache;
        private static Dictionary<string, string> _kinds;
        private static int _kindsAt;
        private static Dictionary<string, string> _twins;
        private static readonly Dictionary<string, string> _picMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool _picSaid;
        private static readonly Dictionary<string, JobFacts> _facts = new Dictionary<string, JobFacts>(StringComparer.Ordinal);
        private static readonly Dictionary<string, DateTime> _layerFactsReadAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static List<CalloutBlock> _cob;
        private static string _cobFor, _cobMadeFor;
        private static DateTime _cobAt;
        private static int _libStamp, _cardStamp, _nameStamp;

        // ---------------- the project's copies of library items ----------------

        /// <summary>Above zero while Db itself reads or writes the project's copies.</summary>
        private static int _jobCopyDepth;
        private static int _copyGen;
        private static string _copyPid;
        private static HashSet<string> _copyIds;
        private static Dictionary<string, Dictionary<string, string>> _copyProps;
        private static Dictionary<string, string> _copyDesc;
        private static Dictionary<string, CategorySymbol> _copySyms;
        private static bool _copiesBusy;
        private static string _copiesEnsuredFor;
        private static int _switchHoldsCopiesPass;

        // ---------------- once per project ----------------

        private static string _codeHistMadeFor, _frontMadeFor, _latelyMadeFor, _namedUcsMadeFor, _tilePrevMadeFor;
        private static bool _tbShelfMade;
        private static readonly Dictionary<string, bool> _oneFile = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly HashSet<string> _unpacked = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _packSeen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _saidOnce = new HashSet<string>(StringComparer.Ordinal);

        // ---------------- the project's home, work copy and other seats ----------------

        private static HomeSeen _homeSeen;
        /// <summary>How long (ticks) a home seen there is trusted without looking again.</summary>
        private static readonly long HomeSeenFor = TimeSpan.FromSeconds(5).Ticks;
        private static string _homeMarkPath, _homeMark;
        private static long _homeMarkTicks, _homeMarkSize;
        private static DateTime _readingSaidAt = DateTime.MinValue;
        private static string[] _attachHit;
        private static string[] _refreshOwed;
        private static HomeHeldInfo _held;
        private static ServerAwayInfo _away;
        private static string _selfOwner;
        private static readonly Dictionary<string, KeyValuePair<bool, DateTime>> _aliveSeen =
            new Dictionary<string, KeyValuePair<bool, DateTime>>(StringComparer.Ordinal);
        private static readonly Dictionary<string, FileStream> _heldLocks = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
        /// <summary>An empty lock file younger than this is taken to be still being written by its maker.</summary>
        private static readonly TimeSpan EmptyLockOwnedFor = TimeSpan.FromSeconds(10);
        /// <summary>How long a write-back waits for a held home before it keeps the work for later.</summary>
        private const int HeldBudgetMs = 4000;
        /// <summary>How long a write waits on a database another seat keeps busy.</summary>
        private static readonly TimeSpan BusyRetryFor = TimeSpan.FromSeconds(5);
        private static string _otherAcadWhy;

        private static string _schemaFreshPath;
        private static long _schemaFreshLen, _schemaFreshTicks;

        // ---------------- a missing project ----------------

        private static MissingProject _missingPending;
        private static bool _missingRaising;
        private static Action<MissingProject> _missingHandlers;
        private static readonly List<MissingProject> _missingUndelivered = new List<MissingProject>();
        private static readonly HashSet<string> _fileMissingSaid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _missingSaid = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ---------------- minting ----------------

        /// <summary>Above zero inside a MintScope: a new project file may be made.</summary>
        private static int _mintDepth;
    }
}
