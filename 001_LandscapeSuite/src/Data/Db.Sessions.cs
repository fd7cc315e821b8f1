/*
 * Tracks per-session state for `Db`: whether a project's server copy can't be reached, which
 * project this AutoCAD session has open, and issue and shelf bookkeeping. Unreachability lives in
 * the shared `_away` field. `HomeLookNow` sets it through `MarkServerAway` when a home path looks
 * unreachable, and `ClearServerAway` drops it; both reset `_homeSeen`. The session project is
 * cached per owner-and-database key in `_sessionProject` under `SessionGate`, filled lazily from
 * the settings row at `CurrentProjectKey`. Issuing sheets saves their old values in `prev_*`
 * columns so `WithdrawOwnIssue` can roll them back, and withdrawn letters are recorded as burnt
 * per sheet. Shelf kinds are read, set, backed up with `VACUUM INTO` and decided from item
 * variants, with mixed shelves stored as tab-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        /// <summary>
        /// Marks a project's home file as unreachable and raises `ServerAwayFound`. A repeat call
        /// for the pid already marked returns at once, so the note and the event happen only on the
        /// first detection; an empty pid does nothing.
        /// </summary>
        internal static void MarkServerAway(string pid, string home, string code)
        {
            if (string.IsNullOrEmpty(pid))
                return;
            // `_away` is read once into a local, so the pid check works on one snapshot even if
            // the field is replaced meanwhile.
            ServerAwayInfo known = _away;
            if (known != null && known.Pid == pid)
                return;
            // `Home` falls back to an empty string and `Code` to the pid, so the fault note and
            // `AwayLine` always get text.
            var info = new ServerAwayInfo
            {
                Pid = pid,
                Home = home ?? "",
                Code = string.IsNullOrEmpty(code) ? pid : code,
                SinceUtc = DateTime.UtcNow
            };
            info.Line = AwayLine(info.Code);
            _away = info;
            // Any remembered home look is dropped with the new mark, so a later `HomeLookNow`
            // doesn't reuse it.
            _homeSeen = null;
            Fault.Note("Db.ServerBlip — " + info.Code + "'s project file at " + info.Home + " cannot be reached (the server is not answering, or access is refused); the project stays open on this PC's copy, the write-back waits, and the server is looked at again quietly. Not a missing file (owner 3 Nov 2026).",
                new IOException("unreachable: " + info.Home));
            try
            {
                // The delegate is copied to a local before the null check, so an unsubscribe
                // between check and call can't lead to invoking null.
                Action<ServerAwayInfo> listeners = ServerAwayFound;
                if (listeners != null)
                    listeners(info);
            }
            catch (Exception ex)
            {
                // A throwing listener is noted and swallowed, so the away mark stays set; handlers
                // after the failing one in the invocation list are not called.
                Fault.Note("Db.ServerAwayFound — a listener failed", ex);
            }
        }

        /// <summary>
        /// Clears the away mark and returns the info that was cleared. A null pid clears whatever
        /// is marked; a non-matching pid, or no mark at all, leaves state alone and returns null.
        /// </summary>
        public static ServerAwayInfo ClearServerAway(string pid)
        {
            ServerAwayInfo known = _away;
            if (known == null || (pid != null && known.Pid != pid))
                return null;
            _away = null;
            _homeSeen = null;
            return known;
        }

        /// <summary>
        /// Counts changes in the local work copy not yet written back: `ChangeCounter(work)` minus
        /// the synced counter stored at `KSync + pid`, e.g. counter 12 and synced 9 give 3.
        /// </summary>
        public static int UnsentChanges(string pid)
        {
            try
            {
                string work = WorkCopyOf(pid);
                // No work copy means nothing to send, so 0.
                if (string.IsNullOrEmpty(work) || !File.Exists(work))
                    return 0;
                int synced;
                // With no stored or parsable synced counter, an exact count is impossible;
                // `WorkHasUnsent` decides between 1 and 0.
                if (!int.TryParse(GetSetting(KSync + pid), NumberStyles.Integer, CultureInfo.InvariantCulture, out synced))
                    return WorkHasUnsent(pid) ? 1 : 0;
                int pending = ChangeCounter(work) - synced;
                // A zero or negative difference still asks `WorkHasUnsent`, so unsent work not
                // reflected in the counter reports as 1 rather than 0.
                return pending > 0 ? pending : (WorkHasUnsent(pid) ? 1 : 0);
            }
            catch (Exception ex)
            {
                // Any failure reports 0 and is noted once instead of surfacing.
                NoteOnce("Db.UnsentChanges — the copy's changes could not be counted", ex);
                return 0;
            }
        }

        /// <summary>
        /// Decides how a project's home path looks. A project already marked away at the same home
        /// (path compared case-insensitively) returns `Unreachable` without touching the disk; a
        /// `HomeThere` hit returns `Fine`.
        /// </summary>
        private static HomeLook HomeLookNow(string pid, string home, string code)
        {
            ServerAwayInfo known = _away;
            if (known != null && known.Pid == pid && string.Equals(known.Home, home, StringComparison.OrdinalIgnoreCase))
                return HomeLook.Unreachable;
            if (HomeThere(home))
                return HomeLook.Fine;
            // `LookAtHome` is asked only after the quick `HomeThere` check fails.
            HomeLook look = LookAtHome(home);
            // A default `HomeLook` result is remembered with its path and UTC ticks in `_homeSeen`
            // before returning.
            if (look == default(HomeLook))
            {
                var seen = new HomeSeen();
                seen.Path = home;
                seen.Ticks = DateTime.UtcNow.Ticks;
                _homeSeen = seen;
                return look;
            }
            // Only `Unreachable` marks the server away, which raises listeners on first detection;
            // other results return with no side effect.
            if (look == HomeLook.Unreachable)
                MarkServerAway(pid, home, code);
            return look;
        }

        /// <summary>
        /// The key is owner, "@", then database path, so one owner on two databases gets two
        /// session projects. A `DbPath` that throws or is null leaves the path part empty, giving
        /// "owner@".
        /// </summary>
        private static string SessionKey()
        {
            string path;
            try
            {
                path = DbPath ?? "";
            }
            catch
            {
                path = "";
            }
            return SelfOwner() + "@" + path;
        }

        /// <summary>
        /// Returns this session's project id, or "" for none. A cached value wins; otherwise the
        /// shared start-up default is read from settings and cached.
        /// </summary>
        internal static string SessionProject(SqliteConnection c)
        {
            // `NoProjectThisSession` forces "" whatever the cache holds.
            if (NoProjectThisSession)
                return "";
            string key = SessionKey();
            string project;
            lock (SessionGate)
            {
                if (_sessionProject.TryGetValue(key, out project))
                    return project ?? "";
            }
            bool sure;
            string shared = SharedStartDefault(c, out sure);
            // An uncertain read is returned but not cached, so the next call tries the database
            // again instead of keeping "" for the whole session.
            if (!sure)
                return shared ?? "";
            lock (SessionGate)
            {
                // The cache is checked again under the lock because another thread may have stored
                // a value while the read ran outside it; the first stored value wins.
                if (_sessionProject.TryGetValue(key, out project))
                    return project ?? "";
                _sessionProject[key] = shared ?? "";
                return shared ?? "";
            }
        }

        /// <summary>
        /// Sets this session's project in the cache (null becomes ""). When `byAct` is true, the id
        /// is also upserted into settings as the next start's shared default.
        /// </summary>
        internal static void SetSessionProject(string id, bool byAct)
        {
            id = id ?? "";
            lock (SessionGate)
            {
                _sessionProject[SessionKey()] = id;
            }
            if (byAct)
            {
                try
                {
                    using (SqliteConnection con = Open())
                    {
                        // The ON CONFLICT upsert keeps a single row per key, whether or not one
                        // existed.
                        ExecParam(con, @"INSERT INTO settings(key,value) VALUES($k,$v)
                                       ON CONFLICT(key) DO UPDATE SET value=$v;",
                            new[] { "$k", CurrentProjectKey, "$v", id });
                    }
                }
                catch (Exception ex)
                {
                    // A failed write only loses the saved default; the in-memory choice above
                    // already stands, and `DropProjSet` still runs.
                    Fault.Note("Db.SetSessionProject — the next start's default project was not written (this AutoCAD's project is set)", ex);
                }
            }
            DropProjSet();
        }

        /// <summary>
        /// Drops cached session projects whose key doesn't start with the owner `SelfOwner` returns
        /// while `TestSelfOwner` is cleared.
        /// </summary>
        internal static void ForgetPlayedSessions()
        {
            string owner;
            Func<string> testOwner = TestSelfOwner;
            try
            {
                // `TestSelfOwner` is nulled only around the `SelfOwner` call and restored in
                // `finally`, even if `SelfOwner` throws.
                TestSelfOwner = null;
                owner = SelfOwner();
            }
            finally
            {
                TestSelfOwner = testOwner;
            }
            lock (SessionGate)
            {
                // The keys are copied into a list first, because removing from a `Dictionary`
                // while enumerating its `Keys` throws.
                foreach (string key in new List<string>(_sessionProject.Keys))
                {
                    // The prefix includes "@" and is compared case-insensitively, so owner "ab"
                    // doesn't keep keys of owner "abc".
                    if (!key.StartsWith(owner + "@", StringComparison.OrdinalIgnoreCase))
                        _sessionProject.Remove(key);
                }
            }
        }

        /// <summary>
        /// Reads the `CurrentProjectKey` setting, using the caller's connection when given,
        /// otherwise a short-lived unpooled connection to `DbPath` with a 3-second timeout. `sure`
        /// stays true for a missing database file, a missing settings table or a successful read;
        /// only other failures clear it.
        /// </summary>
        private static string SharedStartDefault(SqliteConnection c, out bool sure)
        {
            sure = true;
            try
            {
                if (c != null)
                    return RawSettingOn(c, CurrentProjectKey) ?? "";
                string path = DbPath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    return "";
                // The `RealProfileGuard` check runs before the file is opened here, and its
                // refusal is rethrown below rather than read as "no project".
                RealProfileGuard.Check(path, "Db.SessionProject");
                using (var con = new SqliteConnection("Data Source=" + path + ";Default Timeout=3;Pooling=False"))
                {
                    con.Open();
                    return RawSettingOn(con, CurrentProjectKey) ?? "";
                }
            }
            catch (RealProfileGuard.RealProfileRefusedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A settings table that doesn't exist yet is a definite "no project", so `sure`
                // stays true.
                if (Fault.IsNoSettingsTableYet(ex))
                    return "";
                sure = false;
                NoteOnce("Db.SessionProject — the start-up project could not be read; this AutoCAD reads \"no project\" until it can", ex);
                return "";
            }
        }

        /// <summary>
        /// Returns null when there is no row, and also when the stored value isn't text, because of
        /// the `as string` cast.
        /// </summary>
        private static string RawSettingOn(SqliteConnection c, string key)
        {
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT value FROM settings WHERE key=$k;";
                cmd.Parameters.AddWithValue("$k", key);
                return cmd.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// Clears the current project at start-up, only when one is set.
        /// </summary>
        public static void StartWithNoProject()
        {
            if (string.IsNullOrEmpty(GetSetting(CurrentProjectKey)))
                return;
            // While `_startClear` is true, `SwitchIsAnAct` reads false, so the switch made by
            // `SetCurrentProject("")` isn't counted as a user act; the `finally` resets it even if
            // the call throws.
            _startClear = true;
            try
            {
                SetCurrentProject("");
            }
            finally
            {
                _startClear = false;
            }
        }

        private static bool SwitchIsAnAct
        {
            get { return !_startClear; }
        }

        /// <summary>
        /// The next number is one above the highest of the project's revision `IssueNo` values and,
        /// only for the project in scope, the stored high-water mark. With revisions 1, 2, 4 and a
        /// mark of 6 the result is 7; for another project it is 5.
        /// </summary>
        public static int NextIssueNumber(string projectId)
        {
            int high = 0;
            try
            {
                // A failure reading revisions is noted and leaves `high` at what it reached, so
                // with no readable data the result is 1.
                foreach (ProjectRevision rev in GetRevisions(projectId))
                {
                    if (rev.IssueNo > high)
                        high = rev.IssueNo;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.NextIssueNumber", ex);
            }
            try
            {
                // The high-water setting belongs only to the scoped project, so other projects
                // ignore it.
                if (string.Equals(projectId, ScopeId(), StringComparison.Ordinal))
                {
                    int noted;
                    if (int.TryParse(GetSetting(IssueHighKey) ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out noted) && noted > high)
                        high = noted;
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.NextIssueNumber — the high water mark", ex);
            }
            return high + 1;
        }

        /// <summary>
        /// Raises the high-water mark to `n` if it is larger and never lowers it; with no project
        /// in scope it does nothing.
        /// </summary>
        internal static void NoteIssueNumber(int n)
        {
            try
            {
                if (ScopeId().Length == 0)
                    return;
                int noted;
                // A missing or unparsable mark leaves `noted` at 0, since `TryParse` sets its out
                // value to 0 on failure, so any positive `n` is written.
                int.TryParse(GetSetting(IssueHighKey) ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out noted);
                if (n > noted)
                    SetSetting(IssueHighKey, n.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                Fault.Note("Db.NoteIssueNumber", ex);
            }
        }

        /// <summary>
        /// Stamps each valid sheet with the new letter (trimmed, upper-case), stage code, today's
        /// date and status ("Issued" when blank). It first copies the current rev, status, issued
        /// date and stage into the `prev_*` columns, and freezes the current number and title as
        /// issued ones.
        /// </summary>
        public static int IssueSheetsOwn(IList<SheetLetter> sheets, string status)
        {
            if (sheets == null || sheets.Count == 0)
                return 0;
            EnsureCreated();
            string today = Iso.Today();
            int count = 0;
            using (SqliteConnection con = Open())
            {
                foreach (SheetLetter sheet in sheets)
                {
                    // Sheets without an id or letter are skipped and not counted.
                    if (sheet == null || string.IsNullOrEmpty(sheet.Id) || string.IsNullOrWhiteSpace(sheet.Letter))
                        continue;
                    // `prev_rev_stage` is copied without COALESCE, so a null stage stays null in
                    // the saved copy.
                    ExecParam(con, @"UPDATE project_sheets
                                   SET prev_rev=COALESCE(rev,''),
                                       prev_status=COALESCE(status,''),
                                       prev_issued=COALESCE(issued,''),
                                       prev_rev_stage=rev_stage,
                                       rev=$r, rev_stage=$g, issued=$d, status=$s,
                                       issued_number=COALESCE(number,''),
                                       issued_title=COALESCE(title,'')
                                   WHERE id=$i;",
                        new[]
                        {
                            "$r", sheet.Letter.Trim().ToUpperInvariant(),
                            "$g", sheet.Code ?? "",
                            "$d", today,
                            "$s", string.IsNullOrWhiteSpace(status) ? "Issued" : status,
                            "$i", sheet.Id
                        });
                    // The count rises for each sheet sent to the update, not by rows changed, so
                    // an id matching no row still counts.
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Undoes an issue. Every sent letter is burnt first; then sheets are rolled back to their
        /// `prev_*` values, and the revision and its snapshots are deleted. Returns the number of
        /// sheet rows actually restored.
        /// </summary>
        public static int WithdrawOwnIssue(string projectId, string revisionId, IList<SheetLetter> sent)
        {
            if (string.IsNullOrEmpty(revisionId))
                return 0;
            EnsureCreated();
            int restored = 0;
            IList<SheetLetter> letters = sent ?? new List<SheetLetter>();
            // Burning runs in its own pass before the connection opens, and each `BurnSheetLetter`
            // notes its own failures, so the rollback proceeds even if one burn fails.
            foreach (SheetLetter sheet in letters)
            {
                if (sheet != null && !string.IsNullOrEmpty(sheet.Id) && !string.IsNullOrWhiteSpace(sheet.Letter))
                    BurnSheetLetter(sheet.Id, sheet.Code, sheet.Letter);
            }
            using (SqliteConnection con = Open())
            {
                foreach (SheetLetter sheet in letters)
                {
                    if (sheet == null || string.IsNullOrEmpty(sheet.Id))
                        continue;
                    using (SqliteCommand cmd = con.CreateCommand())
                    {
                        // Only rows that have a saved previous rev and still hold the withdrawn
                        // letter roll back, so a sheet reissued since then is left alone. Clearing
                        // `prev_*` means a second withdrawal restores nothing.
                        cmd.CommandText = @"UPDATE project_sheets
                                            SET rev=prev_rev, rev_stage=prev_rev_stage,
                                                status=prev_status,
                                                issued=COALESCE(prev_issued,''),
                                                issued_number='', issued_title='',
                                                prev_rev=NULL, prev_status=NULL, prev_issued=NULL, prev_rev_stage=NULL
                                            WHERE id=$i AND prev_rev IS NOT NULL AND rev=$r;";
                        cmd.Parameters.AddWithValue("$i", sheet.Id);
                        cmd.Parameters.AddWithValue("$r", (sheet.Letter ?? "").Trim().ToUpperInvariant());
                        restored += cmd.ExecuteNonQuery();
                    }
                }
                // The revision and its snapshots are deleted even when no sheet row was restored.
                ExecParam(con, "DELETE FROM project_revisions WHERE id=$i;", new[] { "$i", revisionId });
                ExecParam(con, "DELETE FROM issue_snapshots WHERE revision_id=$i;", new[] { "$i", revisionId });
            }
            TouchProject(projectId, "withdrew an issue");
            return restored;
        }

        /// <summary>
        /// Parses a sheet's burnt list, stored as comma-separated "code:LETTER" entries, into
        /// [code, letter] pairs. "PL:b,C" gives ["PL","B"] and ["","C"]; an entry without a colon
        /// has an empty code.
        /// </summary>
        public static List<string[]> BurntSheetLetters(string sheetId)
        {
            var burnt = new List<string[]>();
            if (string.IsNullOrEmpty(sheetId))
                return burnt;
            try
            {
                foreach (string entry in (GetSetting(BurntSheetKey + sheetId) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Splitting at the last colon keeps the letter as the text after it.
                    int colon = entry.LastIndexOf(':');
                    string code = colon < 0 ? "" : entry.Substring(0, colon).Trim();
                    string letter = (colon < 0 ? entry : entry.Substring(colon + 1)).Trim().ToUpperInvariant();
                    // Entries whose letter is empty after trimming are dropped.
                    if (letter.Length > 0)
                        burnt.Add(new[] { code, letter });
                }
            }
            catch (Exception ex)
            {
                Fault.Note("Db.BurntSheetLetters", ex);
            }
            return burnt;
        }

        /// <summary>
        /// Appends "code:LETTER" to the sheet's burnt list unless the same entry is already there
        /// (compared case-insensitively). It needs a project in scope. Code "S2" with letter " a "
        /// gives "S2:A".
        /// </summary>
        public static void BurnSheetLetter(string sheetId, string code, string letter)
        {
            try
            {
                if (string.IsNullOrEmpty(sheetId) || string.IsNullOrWhiteSpace(letter) || ScopeId().Length == 0)
                    return;
                // Commas and colons in the code become spaces, so the stored list splits back
                // cleanly in `BurntSheetLetters`.
                string entry = (code ?? "").Trim().Replace(",", " ").Replace(":", " ") + ":" + letter.Trim().ToUpperInvariant();
                string existing = GetSetting(BurntSheetKey + sheetId) ?? "";
                foreach (string known in existing.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (string.Equals(known.Trim(), entry, StringComparison.OrdinalIgnoreCase))
                        return;
                }
                SetSetting(BurntSheetKey + sheetId, existing.Length == 0 ? entry : existing + "," + entry);
            }
            catch (Exception ex)
            {
                Fault.Note("Db.BurnSheetLetter", ex);
            }
        }

        /// <summary>
        /// A one-time pass per project, guarded by the "1" marker in project meta unless `force` is
        /// set. It numbers old unnumbered issues and gives each issued sheet a stored stage code.
        /// </summary>
        public static void NumberOldIssuesOnce(string pid, bool force = false)
        {
            if (string.IsNullOrEmpty(pid))
                return;
            try
            {
                if (!force && ProjectMeta(pid, NumberOldIssuesMarker) == "1")
                    return;
                List<ProjectRevision> revisions = GetRevisions(pid);
                var oldestFirst = new List<ProjectRevision>(revisions);
                // The reversed list is walked, so numbers are handed out in the reverse of
                // `GetRevisions`' order.
                oldestFirst.Reverse();
                int high = 0;
                foreach (ProjectRevision rev in oldestFirst)
                {
                    if (rev.IssueNo > high)
                        high = rev.IssueNo;
                }
                int numbered = 0;
                string pattern = "Issue <n>";
                using (SqliteConnection con = Open())
                {
                    foreach (ProjectRevision rev in oldestFirst)
                    {
                        // Only full, non-own revisions without a number get one, continuing above
                        // the highest existing number: existing max 2 and three unnumbered
                        // revisions give 3, 4, 5.
                        if (rev == null || rev.IsPartial || rev.IsOwn || rev.IssueNo > 0)
                            continue;
                        high++;
                        ExecParam(con, "UPDATE project_revisions SET issue_no=$n, issue_name=$nm WHERE id=$i;",
                            new[]
                            {
                                "$n", high.ToString(CultureInfo.InvariantCulture),
                                "$nm", IssueName.Make(high, pattern),
                                "$i", rev.Id
                            });
                        // The in-memory revision objects are kept in step with the rows just
                        // written.
                        rev.IssueNo = high;
                        rev.IssueName = IssueName.Make(high, pattern);
                        numbered++;
                    }
                }
                // The new top number raises the high-water mark so `NextIssueNumber` continues
                // from it.
                if (high > 0)
                    NoteIssueNumber(high);
                Dictionary<string, string> stageCodes;
                try
                {
                    stageCodes = SheetSet.LoadNaming().StageCodes;
                }
                catch
                {
                    // If the naming can't be loaded, every sheet handled below gets an empty stage
                    // code.
                    stageCodes = null;
                }
                int kept = 0;
                foreach (ProjectSheet sheet in GetSheetsAll(pid))
                {
                    // Only sheets with a letter and a null stage are touched. The stage written is
                    // never null, so a later forced run skips them.
                    if (sheet == null || string.IsNullOrWhiteSpace(sheet.Rev) || sheet.RevStage != null)
                        continue;
                    string stage = null;
                    // The stage comes from the first revision, in `GetRevisions`' order, whose
                    // letter matches the sheet's case-insensitively; no match stores "".
                    foreach (ProjectRevision rev in revisions)
                    {
                        if (string.Equals((rev.Rev ?? "").Trim(), sheet.Rev.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            stage = rev.Stage ?? "";
                            break;
                        }
                    }
                    string stageCode = "";
                    string found;
                    if (!string.IsNullOrEmpty(stage) && stageCodes != null && stageCodes.TryGetValue(stage, out found))
                        stageCode = found ?? "";
                    SetSheetRevStage(sheet.Id, stageCode);
                    kept++;
                }
                // The marker is written only after both passes finish. An exception skips it, so
                // the pass runs again on a later call.
                SetProjectMeta(pid, NumberOldIssuesMarker, "1");
                if (numbered > 0 || kept > 0)
                    Fault.Act("project › each sheet keeps its own letter now (D16 B): " + numbered + " old issue(s) numbered Issue 1 … " + high + ", " + kept + " issued sheet(s) keep the letter they printed");
            }
            catch (Exception ex)
            {
                Fault.Note("Db.D16SeedOnce — the old issues were not numbered; tried again next open", ex);
            }
        }

        internal static void SetSheetRevStage(string sheetId, string code)
        {
            if (string.IsNullOrEmpty(sheetId))
                return;
            using (SqliteConnection con = Open())
            {
                ExecParam(con, "UPDATE project_sheets SET rev_stage=$g WHERE id=$i;", new[] { "$g", code ?? "", "$i", sheetId });
            }
        }

        /// <summary>
        /// Overlays normalised `hard_kind` values from the project or main shelf table onto the
        /// given categories by id. Categories with no stored kind keep theirs.
        /// </summary>
        private static void FillShelfKinds(SqliteConnection c, string table, List<Category> list)
        {
            if (list == null || list.Count == 0)
                return;
            try
            {
                var kinds = new Dictionary<string, string>(StringComparer.Ordinal);
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = table == ProjShelves
                        ? "SELECT id, hard_kind FROM proj.job_categories WHERE COALESCE(hard_kind,'')<>'';"
                        : "SELECT id, hard_kind FROM main.categories WHERE COALESCE(hard_kind,'')<>'';";
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0) && !reader.IsDBNull(1))
                                kinds[reader.GetString(0)] = reader.GetString(1);
                        }
                    }
                }
                foreach (Category cat in list)
                {
                    string kind;
                    if (cat != null && cat.Id != null && kinds.TryGetValue(cat.Id, out kind))
                        cat.Kind = HardKind.NormShelfValue(kind);
                }
            }
            catch (Exception ex)
            {
                // A missing table or column is expected and stays silent; other failures are
                // noted.
                if (!NoSuchThing(ex))
                    Fault.Note("Db.FillShelfKinds — the shelves' kinds were not read (" + table + "); every shelf reads Surfaces", ex);
            }
        }

        /// <summary>
        /// Reads the mixed-shelf note from project meta when a project is in scope, otherwise from
        /// global settings; a read failure yields an empty list.
        /// </summary>
        public static List<MixedVariant> MixedShelfNotes()
        {
            string text = null;
            try
            {
                string scope = ScopeId();
                text = scope.Length > 0 ? ProjectMeta(scope, MixedShelfKey) : GetSetting(MixedShelfKey);
            }
            catch (Exception ex)
            {
                Fault.Note("Db.MixedShelfNotes — the mixed shelves' note was not read", ex);
            }
            return ParseMixed(text);
        }

        /// <summary>
        /// Each line holds shelf, item and variant separated by tabs, with a CR tolerated;
        /// "s1\ti9\tk" gives one note. Lines with fewer than three fields or an empty shelf are
        /// skipped, which also drops the empty piece after `MixedText`'s trailing newline.
        /// </summary>
        internal static List<MixedVariant> ParseMixed(string text)
        {
            var notes = new List<MixedVariant>();
            if (string.IsNullOrEmpty(text))
                return notes;
            foreach (string line in text.Split('\n'))
            {
                string[] parts = line.TrimEnd('\r').Split('\t');
                if (parts.Length >= 3 && parts[0].Length != 0)
                    notes.Add(new MixedVariant { ShelfId = parts[0], ItemId = parts[1], VariantKey = parts[2] });
            }
            return notes;
        }

        /// <summary>
        /// Writes notes in the form `ParseMixed` reads, one line per note ending in '\n'.
        /// </summary>
        private static string MixedText(IEnumerable<MixedVariant> notes)
        {
            var sb = new StringBuilder();
            foreach (MixedVariant note in notes)
                sb.Append(note.ShelfId).Append('\t').Append(note.ItemId).Append('\t').Append(note.VariantKey).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Stores the normalised kind on a main shelf, writing NULL when normalisation yields "".
        /// The library change is then signalled and the `HardKind` cache is dropped, so readers see
        /// the new value.
        /// </summary>
        public static void SetShelfKind(string categoryId, string kind)
        {
            if (string.IsNullOrEmpty(categoryId))
                return;
            EnsureCreated();
            string norm = HardKind.NormShelfValue(kind);
            using (SqliteConnection con = Open())
            {
                ExecParam(con, "UPDATE main.categories SET hard_kind=$k WHERE id=$i;", new[] { "$k", norm.Length == 0 ? null : norm, "$i", categoryId });
            }
            LibraryChanged();
            HardKind.Forget();
        }

        /// <summary>
        /// Sets a shelf's kind in the open project's own shelf table. It throws when no project is
        /// open, when job writes are denied, or when the shelf is still absent after
        /// `SeedCategoriesInto` copies it in.
        /// </summary>
        public static void SetProjectShelfKind(string categoryId, string kind)
        {
            if (string.IsNullOrEmpty(categoryId))
                return;
            if (ScopeId().Length == 0)
                throw new InvalidOperationException("a project's own shelf kind needs the project open");
            EnsureCreated();
            if (DeniesJobWrites(ScopeId()))
                throw new InvalidOperationException(ReadingRefusal);
            SeedCategoriesInto(new[] { categoryId });
            string norm = HardKind.NormShelfValue(kind);
            using (SqliteConnection con = Open())
            {
                if (ScalarTextParam(con, "SELECT id FROM proj.job_categories WHERE id=$k;", "$k", categoryId) == null)
                    throw new InvalidOperationException("this project holds no such shelf");
                ExecParam(con, "UPDATE proj.job_categories SET hard_kind=$k WHERE id=$i;", new[] { "$k", norm.Length == 0 ? null : norm, "$i", categoryId });
            }
            LibraryChanged();
            HardKind.Forget();
        }

        /// <summary>
        /// Any ALTER failure is swallowed, including a column that already exists, so repeating the
        /// call is harmless.
        /// </summary>
        private static void AddShelfKindColumn(SqliteConnection c)
        {
            try
            {
                Exec(c, "ALTER TABLE categories ADD COLUMN hard_kind TEXT;");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the main or proj schema with `VACUUM INTO` before shelves take their kinds,
        /// returning the copy's path or null. The folder comes from `BackupShelves` under the
        /// library root, then falls back to `RootDir`, then to a Backups folder beside `DbPath`.
        /// </summary>
        private static string CopyBeforeShelfKinds(SqliteConnection c, string schema, string what, string ext)
        {
            try
            {
                string folder;
                try
                {
                    string root = schema == "main" ? ScalarText(c, "SELECT value FROM settings WHERE key='library_root';") : LibraryRoot;
                    if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                        root = RootDir;
                    folder = BackupShelves.BeforeAChange(root);
                }
                catch
                {
                    folder = null;
                }
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Path.GetDirectoryName(DbPath) ?? ".", "Backups");
                Directory.CreateDirectory(folder);
                string copy = BackupShelves.CopyPath(folder, what, DateTime.Now, ext);
                // An existing copy at this path returns null rather than being overwritten.
                if (File.Exists(copy))
                    return null;
                using (SqliteCommand cmd = c.CreateCommand())
                {
                    cmd.CommandText = schema == "proj" ? "VACUUM proj INTO $p;" : "VACUUM main INTO $p;";
                    cmd.Parameters.AddWithValue("$p", copy);
                    cmd.ExecuteNonQuery();
                }
                // A missing or empty copy counts as no copy.
                if (!File.Exists(copy) || new FileInfo(copy).Length <= 0L)
                    return null;
                try
                {
                    // Pruning old copies is best-effort; its failure doesn't undo the copy just
                    // made.
                    BackupShelves.PruneBeforeAChange(folder, DateTime.Now, 10, 30);
                }
                catch
                {
                }
                return copy;
            }
            catch (Exception ex)
            {
                Fault.Note("Db.CopyBeforeShelfKinds — no copy was made before the shelves took their kinds, so the move waits", ex);
                return null;
            }
        }

        /// <summary>
        /// Any error, including a missing `block_variants` table, reads as no variants.
        /// </summary>
        private static bool LibraryHasVariants(SqliteConnection c)
        {
            try
            {
                return (ScalarText(c, "SELECT COUNT(*) FROM block_variants;") ?? "0") != "0";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads all shelves from the project table, the main table, or the unqualified categories
        /// table for any other `table` value. An empty `parent_id` becomes null; a missing kind
        /// becomes "".
        /// </summary>
        private static List<Category> CategoriesOn(SqliteConnection c, string table)
        {
            var cats = new List<Category>();
            using (SqliteCommand cmd = c.CreateCommand())
            {
                cmd.CommandText = table == ProjShelves
                    ? "SELECT id, parent_id, name, COALESCE(hard_kind,'') FROM proj.job_categories;"
                    : table == MainShelves
                        ? "SELECT id, parent_id, name, COALESCE(hard_kind,'') FROM main.categories;"
                        : "SELECT id, parent_id, name, COALESCE(hard_kind,'') FROM categories;";
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        cats.Add(new Category
                        {
                            Id = reader.GetString(0),
                            ParentId = reader.IsDBNull(1) || reader.GetString(1).Length == 0 ? null : reader.GetString(1),
                            Name = reader.IsDBNull(2) ? "" : reader.GetString(2),
                            Kind = reader.IsDBNull(3) ? "" : reader.GetString(3)
                        });
                    }
                }
            }
            return cats;
        }

        /// <summary>
        /// Decides a kind for each shelf that has no kind yet and a non-empty `HardKind.Of` value,
        /// using the key words of the variants of items on it. Shelves with no variants are decided
        /// from an empty word list. Returns shelf id to kind.
        /// </summary>
        internal static Dictionary<string, string> DecideShelfKinds(List<Category> cats, Dictionary<string, string> itemShelf, Dictionary<string, List<string>> itemVariants, List<MixedVariant> mixed)
        {
            var decided = new Dictionary<string, string>(StringComparer.Ordinal);
            var byShelf = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> item in itemShelf)
            {
                List<string> variants;
                // Items without a shelf or without a variants entry are left out of the grouping.
                if (string.IsNullOrEmpty(item.Value) || !itemVariants.TryGetValue(item.Key, out variants))
                    continue;
                List<KeyValuePair<string, string>> onShelf;
                if (!byShelf.TryGetValue(item.Value, out onShelf))
                    byShelf[item.Value] = onShelf = new List<KeyValuePair<string, string>>();
                foreach (string variant in variants)
                    onShelf.Add(new KeyValuePair<string, string>(item.Key, variant));
            }
            foreach (Category cat in cats)
            {
                if (cat == null || string.IsNullOrEmpty(cat.Id) || HardKind.KindOfShelfValue(cat.Kind).Length > 0 || HardKind.Of(cat.Id, cats).Length == 0)
                    continue;
                List<KeyValuePair<string, string>> shelfVariants;
                byShelf.TryGetValue(cat.Id, out shelfVariants);
                shelfVariants = shelfVariants ?? new List<KeyValuePair<string, string>>();
                bool isMixed;
                string kind = HardKind.KindFromWords(shelfVariants.Select(v => HardKind.KeyWord(v.Value)), out isMixed);
                decided[cat.Id] = kind;
                // For a mixed shelf, only its run and flight variants are added to `mixed`, and
                // only when a list was passed.
                if (isMixed && mixed != null)
                {
                    foreach (KeyValuePair<string, string> pair in shelfVariants)
                    {
                        string word = HardKind.KeyWord(pair.Value);
                        if (HardKind.IsRunWord(word) || HardKind.IsFlightWord(word))
                            mixed.Add(new MixedVariant { ShelfId = cat.Id, ItemId = pair.Key, VariantKey = pair.Value });
                    }
                }
            }
            return decided;
        }
    }
}
