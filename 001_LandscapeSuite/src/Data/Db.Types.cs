/*
 * Data shapes that the Db partial class and its callers pass around: rows for projects, stages,
 * revisions, plant codes, layers and library items, records for writing a project back to its
 * home, and containers for job snapshots. Most types are plain field bags. A few work out values
 * when read, such as elapsed stage time, days a revision has waited or is overdue, and row totals.
 * Library passes catalogue reads on to Db methods and opens its own connection only for hatches.
 * StartProbe asks Windows about the current process, and MintGate keeps a nesting count on a
 * shared Db counter while a scope is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        internal sealed class HealedRow
        {
            public string Id, Who, Path, Rule, What, Handles, State;
            public DateTime At;
        }

        public sealed class HomeHeldInfo
        {
            public DateTime SinceUtc;
            public DateTime AgainUtc;
            public string Pid = "", Code = "", Home = "", Line = "";
        }

        public sealed class ProjectHomeHeldException : InvalidOperationException
        {
            public string Path { get; private set; }
            public ProjectHomeHeldException(string path)
                : base(Db.HeldLine(path) + ": " + path
                    + " is held by another program and this PC holds no copy of it yet. Nothing was read or written.")
            { Path = path; }
        }

        /// <summary>
        /// One side of an item comparison. Found records whether the item was there at all, so
        /// empty fields can be told apart from an absent item. Props ignores key case, so "Height"
        /// and "height" are one property.
        /// </summary>
        private sealed class ItemSide
        {
            public bool Found;
            public string Name = "";
            public string Description = "";
            public string CategoryId = "";
            public Dictionary<string, string> Props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public List<string> Photos = new List<string>();
            public List<string> Sizes = new List<string>();
            public List<string> SizeIds = new List<string>();
        }

        public sealed class MoveRefs
        {
            /// <summary>
            /// The readonly lists and maps are filled in place, never replaced. ItemFiles and
            /// Values use ordinal keys, so ids that differ only in case are kept as separate
            /// entries.
            /// </summary>
            public readonly List<Category> Categories = new List<Category>();
            public readonly List<KeyValuePair<string, string>> Items = new List<KeyValuePair<string, string>>();
            public readonly Dictionary<string, List<string>> ItemFiles = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            public readonly List<KeyValuePair<string, string>> Symbols = new List<KeyValuePair<string, string>>();
            public readonly Dictionary<string, int> Values = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        public sealed class RewriteCount
        {
            public int Rows;
            public int WereAbsolute;
            /// <summary>
            /// NewValues ignores case, so values differing only in letter case count once. For
            /// example, "A1" and "a1" leave one entry.
            /// </summary>
            public readonly HashSet<string> NewValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public sealed class LightRowsResult
        {
            public int Updated, Added, Removed, KeptGone;
        }

        public class OwnColumn
        {
            public string Domain, Key, Label, Unit;
            public int Sort;
            /// <summary>
            /// Label and Unit joined for a column heading. Label "Depth" with Unit "mm" gives
            /// "Depth (mm)". With no Unit, a null Label gives "". With a Unit but a null Label, the
            /// null concatenates as empty, giving " (mm)".
            /// </summary>
            public string Header() => string.IsNullOrEmpty(Unit) ? (Label ?? "") : Label + " (" + Unit + ")";
        }

        public class CleanerProfile
        {
            public string Id, Name, Consultant, Mappings, Options;
        }

        public class CodeAssignment
        {
            public string BlockId { get; set; }
            public string VariantKey { get; set; }
            public string VariantId { get; set; }
            public string Code { get; set; }
            public string ItemName { get; set; }
            public string AssignedUtc { get; set; }
            public string AssignedBy { get; set; }
            public string AssignedRev { get; set; }
            public string RetiredUtc { get; set; }
            /// <summary>
            /// Worked out from RetiredUtc on each read. Any non-empty timestamp marks the code as
            /// retired, and null or "" marks it as live.
            /// </summary>
            public bool Retired => !string.IsNullOrEmpty(RetiredUtc);
        }

        public sealed class PathKeyPlace
        {
            public string Census, Store, Key;
            /// <summary>
            /// Joins the three parts with " · ", for example "a · b · c". Null parts concatenate as
            /// empty.
            /// </summary>
            public override string ToString() => Census + " · " + Store + " · " + Key;
        }

        public class JobFacts
        {
            public string Stage = "", TouchedUtc = "", TouchedBy = "", Rev = "", Health = "", HealthWords = "";
            public int Sheets, Drawings, Items;
            /// <summary>
            /// Only code inside the assembly can set or read FileStamp. The public fields all start
            /// as "" and the counts as zero.
            /// </summary>
            internal string FileStamp;
        }

        public sealed class MissingProject
        {
            public string KeptCopy;
            public bool Dropped;
            public bool Say;
            public string Id = "", Code = "", Path = "", Line = "";
        }

        private sealed class HomeSeen
        {
            public string Path;
            public long Ticks;
        }

        public sealed class MissingFile
        {
            public string BlockId, Name, What, SymbolId;
        }

        public sealed class MissingCopy
        {
            public string BlockId, Name;
            public bool InLibrary;
        }

        public static class Library
        {
            /// <summary>
            /// Each member forwards to the matching Db reader, so callers outside Db get one
            /// grouped entry point for catalogue reads.
            /// </summary>
            public static List<BlockDef> Blocks() => Db.GetAllBlocks();
            public static List<Category> Categories() => Db.LibraryCategories();
            public static BlockDef Item(string blockId) => Db.LibraryItem(blockId);
            public static Dictionary<string, string> Props(string blockId) => Db.GetBlockProps(blockId);
            public static List<BlockSize> Sizes(string blockId) => Db.LibraryBlockSizes(blockId);
            public static List<LightVariant> LightVariants(string blockId) => Db.GetLibraryLightVariants(blockId);
            public static List<AllocatedHatch> Hatches(string blockId, string variantKey)
            {
                // An empty block id returns the new empty list at once, before the database is
                // created or opened. A null variant key is passed on as "", so null and empty read
                // the same tier.
                var list = new List<AllocatedHatch>();
                if (string.IsNullOrEmpty(blockId)) return list;
                // EnsureCreated runs before Open so the database exists when the connection reads
                // the hatch tier. ReadHatchTier gets a null second argument here and adds its rows
                // to list.
                EnsureCreated();
                using (var cn = Open()) ReadHatchTier(cn, null, blockId, variantKey ?? "", list);
                return list;
            }
            public static CategorySymbol Symbol(string symbolId) => Db.LibrarySymbolRow(symbolId);
            /// <summary>One library setting, or null when the key is empty or absent.</summary>
            public static string Setting(string key)
            {
                if (string.IsNullOrEmpty(key)) return null;
                EnsureCreated();
                // SettingsLocked is called only while SettingsLock is held. The lookup is
                // case-exact only as far as the returned dictionary's comparer makes it.
                lock (SettingsLock) { string v; return SettingsLocked().TryGetValue(key, out v) ? v : null; }
            }
            /// <summary>The full path of the file a block row reads from.</summary>
            public static string Source(BlockDef def)
            {
                // A null row, or one with no relative source path, gives null rather than a path.
                // Otherwise the relative path is resolved through LibraryHome.Full.
                return def == null || string.IsNullOrEmpty(def.SourceRelPath)
                    ? null : LandscapeSuite.Core.LibraryHome.Full(def.SourceRelPath);
            }
            /// <summary>A catalogue row's per-item site values.</summary>
            public static Dictionary<string, string> SiteVals(string blockId)
                => Db.LibrarySiteVals(blockId);
        }

        public sealed class JobSnapshot
        {
            public string ProjectId { get; internal set; }
            public string BlockId { get; internal set; }
            /// <summary>The variant key the rows were saved under. Null for an item's own
            /// takeoff, which wears no variant.</summary>
            public string VariantKey { get; internal set; }
            /// <summary>
            /// IsItem is derived from VariantKey being null. An empty-string key therefore counts
            /// as a variant, not as an item.
            /// </summary>
            public bool IsItem { get { return VariantKey == null; } }
            /// <summary>
            /// Adds up the value rows of every SnapRows group on each read. Groups of 3 and 4 rows
            /// give 7, and no groups give 0.
            /// </summary>
            public int RowCount { get { int n = 0; foreach (var g in Rows) n += g.Values.Count; return n; } }
            public int FileCount { get { return Files.Count; } }

            /// <summary>
            /// Rows and Files are readonly lists, filled and read only from inside the assembly.
            /// RowCount and FileCount are the public view of their sizes.
            /// </summary>
            internal readonly List<SnapRows> Rows = new List<SnapRows>();
            internal readonly List<SnapFile> Files = new List<SnapFile>();
            internal readonly List<string> OwnLines = new List<string>();
            internal bool OnList, WasOff;
            internal string ItemDir;
        }

        internal sealed class SnapRows
        {
            /// <summary>
            /// One table's saved rows. Where and Args keep the filter the rows were picked by. Each
            /// object array in Values lines up, position by position, with Columns.
            /// </summary>
            public string Table;
            public string Where;
            public string[] Args;
            public readonly List<string> Columns = new List<string>();
            public readonly List<object[]> Values = new List<object[]>();
        }

        internal sealed class SnapFile
        {
            public string Rel;
            public byte[] Bytes;
        }

        public sealed class RePathTable
        {
            public string Census;
            public string Table;
            public string Column;
            public string Select;
            public string ClearTarget;
            public string Move;
        }

        private sealed class SetOp { public string From, To, Value; }

        public enum HomeLook { Fine, Unreachable, Gone }

        public sealed class HomeFacts
        {
            public bool FileThere;
            public bool FolderListed;
            public bool FileListed;
            public HomeError FolderError;
            public bool RootAnswers;
            public bool AncestorLacksNext;
        }

        public sealed class ServerAwayInfo
        {
            public System.DateTime SinceUtc;
            public string Pid = "";
            public string Code = "";
            public string Home = "";
            public string Line = "";
        }

        public sealed class SheetLetter
        {
            public string Id = "";
            public string Letter = "";
            public string Code = "";
        }

        public sealed class MixedVariant
        {
            public string ShelfId = "";
            public string ItemId = "";
            public string VariantKey = "";
        }

        public sealed class VariantKindNote
        {
            public string ItemId = "";
            public string VariantKey = "";
            public string Kind = "";
        }

        internal sealed class SitePlan
        {
            /// <summary>
            /// Empty looks only at MoveShelves and MoveItems. A plan with entries in MakeShelves
            /// alone still reports Empty as true.
            /// </summary>
            public bool Empty { get { return MoveShelves.Count == 0 && MoveItems.Count == 0; } }
            /// <summary>
            /// MoveShelves and MoveItems use ordinal keys, so ids are matched case-sensitively.
            /// </summary>
            public readonly Dictionary<string, LandscapeSuite.Core.Libraries.SiteShelf> MoveShelves =
                new Dictionary<string, LandscapeSuite.Core.Libraries.SiteShelf>(StringComparer.Ordinal);
            public readonly List<LandscapeSuite.Core.Libraries.SiteShelf> MakeShelves =
                new List<LandscapeSuite.Core.Libraries.SiteShelf>();
            public readonly Dictionary<string, string> MoveItems = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public sealed class BedRule
        {
            public double DepthMm;
            public string ItemId = "";
            public string VariantKey = "";
        }

        public sealed class WriteBackOutcome
        {
            public WriteBackResult Result;
            public string Said;
            public long ServerVersion;
            public string KeptAt;
            /// <summary>
            /// NewBase starts at -1 and NewSync at int.MinValue rather than zero, so a stored zero
            /// can be told apart from a field nobody set.
            /// </summary>
            public long NewBase = -1;
            public int NewSync = int.MinValue;
            public bool Folded;
        }

        public sealed class WorkState
        {
            public string Pid;
            public string Code;
            public string Home;
            public string Local;
            public long Base;
            public int Synced;
            public bool Fold;
            public string Mark;
            /// <summary>
            /// RaiseOk starts true and every other field starts at its type's default.
            /// </summary>
            public bool RaiseOk = true;
        }

        public sealed class FileFacts
        {
            public bool Read;
            public string ProjectId;
            public long Size;
            public Dictionary<string, long> Rows = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Cleared = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Adds up all per-table row counts on each read. Tables of 10 and 5 rows give 15.
            /// Table names ignore case, so one table cannot be counted twice under two spellings.
            /// </summary>
            public long KeyRows { get { long n = 0; foreach (long k in Rows.Values) n += k; return n; } }
        }

        public sealed class RefusedWrite
        {
            public string KeptAt;
            public DateTime WhenUtc;
            public int Counter;
            public string Pid = "";
            public string Code = "";
            public string Why = "";
        }

        public sealed class CopyDestinationHeldException : InvalidOperationException
        {
            public string Path { get; private set; }
            /// <summary>
            /// The message starts with the bare file name, then the full path. A null path gives an
            /// empty name and empty parentheses. The inner exception is kept so the underlying I/O
            /// failure stays visible.
            /// </summary>
            public CopyDestinationHeldException(string path, Exception inner)
                : base(System.IO.Path.GetFileName(path ?? "") + " on this PC (" + path
                    + ") is in use by another program — another AutoCAD on this PC may have it open."
                    + " The project file itself was not touched.", inner)
            { Path = path; }
        }

        public sealed class NeverMintException : InvalidOperationException
        {
            /// <summary>
            /// The reason is placed inside a fixed sentence. A reason of "no project" reads
            /// "Nothing was made: no project."
            /// </summary>
            public NeverMintException(string why)
                : base("Nothing was made: " + why + ".")
            { }
        }

        /// <summary>
        /// Construction raises the shared _mintDepth counter and Dispose lowers it. Nested gates
        /// stack, so two open gates leave a depth of 2. The decrement stops at zero, so an extra
        /// Dispose cannot push the count negative.
        /// </summary>
        private sealed class MintGate : IDisposable
        {
            public MintGate() { _mintDepth++; }
            public void Dispose() { if (_mintDepth > 0) _mintDepth--; }
        }

        // ------------------------------------------------------------------
        // Processes that must never mint a plant code
        // ------------------------------------------------------------------
        //
        // Both checks fail OPEN: when a question cannot be answered the
        // probe answers false.
        internal static class StartProbe
        {
            private const int UoiFlags = 1;          // UOI_FLAGS
            private const int WsfVisible = 1;        // WSF_VISIBLE
            private const int ScConnect = 0x0001;    // SC_MANAGER_CONNECT
            private const int ServiceQueryStatus = 0x0004;

            /// <summary>
            /// Field order and pointer width must match what the native call writes. The struct
            /// size is passed as the buffer length, so adding or reordering fields would break the
            /// read.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct ProcessBasicInformation
            {
                // The six pointer-sized fields NtQueryInformationProcess
                // writes for class 0; only the last is read.
                public IntPtr ExitStatus, PebBaseAddress, AffinityMask,
                    BasePriority, UniqueProcessId, InheritedFromUniqueProcessId;
            }

            /// <summary>
            /// Mirrors the native service-status-with-process record. Only dwProcessId is read, but
            /// every field must stay, in this order, for the size and offsets to match.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct ServiceStatusProcess
            {
                public int dwServiceType, dwCurrentState, dwControlsAccepted,
                    dwWin32ExitCode, dwServiceSpecificExitCode, dwCheckPoint,
                    dwWaitHint, dwProcessId, dwServiceFlags;
            }

            /// <summary>
            /// Mirrors the native user-object flags record. Only dwFlags is read.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            private struct UserObjectFlags
            {
                public int fInherit, fReserved, dwFlags;
            }

            [DllImport("user32.dll", SetLastError = true)]
            private static extern IntPtr GetProcessWindowStation();
            [DllImport("user32.dll", SetLastError = true)]
            private static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex,
                ref UserObjectFlags pvInfo, int nLength, out int lpnLengthNeeded);
            [DllImport("ntdll.dll")]
            private static extern int NtQueryInformationProcess(IntPtr process,
                int infoClass, ref ProcessBasicInformation info, int size, out int returnLength);
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern IntPtr OpenSCManager(string machine, string database, int access);
            [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern IntPtr OpenService(IntPtr scm, string name, int access);
            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool QueryServiceStatusEx(IntPtr svc, int infoLevel,
                ref ServiceStatusProcess status, int size, out int needed);
            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool CloseServiceHandle(IntPtr h);

            // True when this process's parent is the DcomLaunch service's process.
            internal static bool ParentIsComLauncher()
            {
                try
                {
                    // A parent id of zero or less, which ParentPid returns when the query fails,
                    // is taken as "no". This keeps a failed lookup from matching a failed service
                    // lookup that also returns zero.
                    int parent = ParentPid();
                    if (parent <= 0) return false;
                    // ServicePid returns 0 when the service cannot be opened or queried. The
                    // launcher > 0 test then makes the whole answer false.
                    int launcher = ServicePid("DcomLaunch");
                    return launcher > 0 && parent == launcher;
                }
                catch { return false; }
            }

            // True when the process's window station is not visible.
            internal static bool NonInteractiveStation()
            {
                try
                {
                    // A zero station handle or a failed flags query gives false, so the station
                    // counts as interactive unless Windows clearly reports it hidden.
                    var ws = GetProcessWindowStation();
                    if (ws == IntPtr.Zero) return false;
                    var fl = new UserObjectFlags();
                    int need;
                    if (!GetUserObjectInformation(ws, UoiFlags, ref fl,
                            System.Runtime.InteropServices.Marshal.SizeOf(typeof(UserObjectFlags)),
                            out need)) return false;
                    // True only when the visible bit is clear in dwFlags. For example, flags of 0
                    // give true and flags of 1 give false.
                    return (fl.dwFlags & WsfVisible) == 0;
                }
                catch { return false; }
            }

            private static int ParentPid()
            {
                var pbi = new ProcessBasicInformation();
                int need;
                // Queries information class 0 for the current process. Any nonzero status returned
                // by the call makes the method return 0. The Process object is disposed once the
                // call is done.
                using (var me = System.Diagnostics.Process.GetCurrentProcess())
                    if (NtQueryInformationProcess(me.Handle, 0, ref pbi,
                            System.Runtime.InteropServices.Marshal.SizeOf(typeof(ProcessBasicInformation)),
                            out need) != 0)
                        return 0;
                // The parent id arrives as a pointer-sized value and is narrowed to int through
                // Int64.
                return (int)(pbi.InheritedFromUniqueProcessId).ToInt64();
            }

            private static int ServicePid(string name)
            {
                IntPtr scm = IntPtr.Zero, svc = IntPtr.Zero;
                try
                {
                    // Connect rights are enough to open the manager. The service is then opened
                    // only for status queries. A zero handle at either step returns 0.
                    scm = OpenSCManager(null, null, ScConnect);
                    if (scm == IntPtr.Zero) return 0;
                    svc = OpenService(scm, name, ServiceQueryStatus);
                    if (svc == IntPtr.Zero) return 0;
                    var st = new ServiceStatusProcess();
                    int need;
                    if (!QueryServiceStatusEx(svc, 0 /*SC_STATUS_PROCESS_INFO*/, ref st,
                            System.Runtime.InteropServices.Marshal.SizeOf(typeof(ServiceStatusProcess)),
                            out need)) return 0;
                    return st.dwProcessId;
                }
                finally
                {
                    // Handles are closed in reverse order of opening, and only those that were
                    // actually opened. This runs on every exit path, including the early returns.
                    if (svc != IntPtr.Zero) CloseServiceHandle(svc);
                    if (scm != IntPtr.Zero) CloseServiceHandle(scm);
                }
            }
        }

        /// <summary>
        /// Callback shape for code work that gets an open connection and the current UTC time as a
        /// string.
        /// </summary>
        private delegate void CodeAct(SqliteConnection c, string nowUtc);

        public enum HomeError { None, Denied, Network, NotFound, Other }

        public enum WriteBackResult { Nothing, Written, Busy, Newer, Reading, NoCopy, Failed, HomeMissing, OlderBuild, NotNow, ServerAway, Refused }
    }

    public sealed class GapResult
    {
        public bool Ok;
        public int Closed;
        public string Blocked = "";
        public string Line = "";
        public readonly List<LandscapeSuite.Core.Codes.Slide> Slides = new List<LandscapeSuite.Core.Codes.Slide>();
        public readonly List<string> HealthLines = new List<string>();
    }

    public sealed class CodeHistoryRow
    {
        /// <summary>
        /// Built from BlockId and VariantKey through PlantCode.CodeKey each time it is read, so it
        /// always follows the current field values.
        /// </summary>
        public string Key { get { return LandscapeSuite.Core.PlantCode.CodeKey(BlockId, VariantKey); } }
        public string Id = "";
        public string BlockId = "";
        public string VariantKey = "";
        public string ItemName = "";
        public string Kind = "";
        public string OldCode = "";
        public string NewCode = "";
        public string Rev = "";
        public string AtUtc = "";
        public string By = "";
    }

    public sealed class OmittedRow
    {
        public string BlockId = "";
        public string VariantKey = "";
        public string ItemName = "";
        public string Code = "";
        public string IssuedRev = "";
        public string OmittedIn = "";
        public string Library = "";
        public string Words = "";
    }

    public class Project
    {
        public string Id, Code, Name, Client, Location, Status, Consultant, Type, Started, Notes;
    }

    public class ProjectStage
    {
        public string Stage { get; set; }
        public int Sort { get; set; }
        public string Started { get; set; }
        public string Completed { get; set; }
        public string Note { get; set; }
        public string Elapsed
        {
            get
            {
                DateTime start, end;
                // Dates are parsed with the invariant culture. An unparseable Started gives "". An
                // unparseable or empty Completed counts as still running, measured up to today's
                // local date.
                if (!DateTime.TryParse(Started, CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) return "";
                if (!DateTime.TryParse(Completed, CultureInfo.InvariantCulture, DateTimeStyles.None, out end)) end = DateTime.Now;
                // Only the date parts are compared, so time of day is ignored. Integer division
                // then picks the unit. For example, 10 days give "10d", 20 give "2w", 69 give
                // "9w", and 100 give "3mo". An end date before the start gives "".
                int days = (int)(end.Date - start.Date).TotalDays;
                if (days < 0) return "";
                if (days < 14) return days + "d";
                if (days < 70) return (days / 7) + "w";
                return (days / 30) + "mo";
            }
        }
    }

    public class ProjectRevision
    {
        public string Id { get; set; }
        public string Rev { get; set; }
        public string Date { get; set; }
        public string Description { get; set; }
        public string By { get; set; }
        public string Stage { get; set; }
        public string Kind { get; set; }
        public string Purpose { get; set; }
        public string ResponseDue { get; set; }
        public string ResponseReceived { get; set; }
        public string Outcome { get; set; }
        public string ReplyDir { get; set; }
        public int IssueNo { get; set; }
        public string IssueName { get; set; }
        public bool IsOwn => string.Equals(Kind, "own", StringComparison.OrdinalIgnoreCase);
        public string Label
        {
            get
            {
                if (string.IsNullOrEmpty(IssueName)) return "Rev " + Rev;
                string shortName = LandscapeSuite.Core.IssueName.Short(IssueName);
                // With an issue name, the shortened name is used. If the revision is its own kind,
                // or the short name already ends in "Rev " plus the trimmed Rev, it is returned
                // alone. Otherwise " · Rev " and Rev are added. For example, a short name "X Rev
                // B" with Rev "B" stays "X Rev B", while "X" becomes "X · Rev B".
                if (IsOwn || shortName.EndsWith("Rev " + (Rev ?? "").Trim(), StringComparison.Ordinal)) return shortName;
                return shortName + " · Rev " + Rev;
            }
        }
        public bool IsPartial => string.Equals(Kind, "partial", StringComparison.OrdinalIgnoreCase);
        public string KindTag => IsPartial ? "partial" : "";
        public int WaitingDays
        {
            get
            {
                // Returns -1 once a response is in, when no due date is set, or when the issue
                // Date will not parse. Otherwise it counts whole days from the issue date to
                // today. An issue made three days ago gives 3.
                if (!string.IsNullOrWhiteSpace(ResponseReceived)) return -1;
                if (string.IsNullOrWhiteSpace(ResponseDue)) return -1;
                DateTime issued;
                if (!DateTime.TryParse(Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out issued)) return -1;
                return (int)(DateTime.Now.Date - issued.Date).TotalDays;
            }
        }
        public int OverdueDays
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ResponseReceived)) return -1;
                if (string.IsNullOrWhiteSpace(ResponseDue)) return -1;
                DateTime due;
                if (!DateTime.TryParse(ResponseDue, CultureInfo.InvariantCulture, DateTimeStyles.None, out due)) return -1;
                // Counts days past the due date. A due date of today or later gives -1 rather than
                // 0 or a negative number, so only late revisions show a positive count. A due date
                // two days back gives 2.
                int days = (int)(DateTime.Now.Date - due.Date).TotalDays;
                return days <= 0 ? -1 : days;
            }
        }
        public string ResponseLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ResponseReceived))
                    return (string.IsNullOrWhiteSpace(Outcome) ? "responded" : Outcome) + " · " + ResponseReceived;
                int waiting = WaitingDays;
                return waiting >= 0 ? "awaiting response, " + waiting + "d" : "";
            }
        }
    }

    public class SnapRow
    {
        public string Key { get; set; }
        public string Label { get; set; }
        public double Qty { get; set; }
        public string Unit { get; set; }
        public string BlockId { get; set; }
        public string VariantId { get; set; }
        public string Code { get; set; }
        public double Rate { get; set; }
    }

    public class BoqRate
    {
        public string ItemKey { get; set; }
        public double Rate { get; set; }
        public string Unit { get; set; }
        public string Note { get; set; }
        public string Updated { get; set; }
    }

    public sealed class FrontRecordRow
    {
        public long Size;
        public string Path = "";
        public string Mtime = "";
        public string At = "";
        public string Source = "";
        public string Rows = "";
        public string Cannot = "";
    }

    public sealed class LatelyRow
    {
        public string Id, At, Who, Kind, Words;
    }

    public class LayerKindRow
    {
        public string Domain = "";
        public string Kind = "";
        /// <summary>
        /// Context starts as "Plan" while the other fields start empty.
        /// </summary>
        public string Context = "Plan";
        public string Layer = "";
    }

    public class StandardLayer
    {
        public bool Locked;
        public bool Frozen;
        public bool Off;
        public int Transparency;
        public int Sort;
        public bool Described => !string.IsNullOrWhiteSpace(Description);
        public string Name = "";
        public string Description = "";
        public string Color = "";
        public string Linetype = "";
        public string Lineweight = "";
        /// <summary>
        /// Plot starts true and the other flags start false, so a new layer plots unless told
        /// otherwise.
        /// </summary>
        public bool Plot = true;
    }

    public class LayerStandardInfo
    {
        public int Layers;
        public int Described;
        public string Source = "";
        public string Imported = "";
        /// <summary>
        /// Insunits and Measurement start at -1, not 0, so "not read" stays distinct from a real
        /// zero setting.
        /// </summary>
        public int Insunits = -1;
        public int Measurement = -1;
        public string CurrentLayer = "";
        public List<string> Faults = new List<string>();
    }
}
