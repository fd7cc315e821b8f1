using System;
using System.Collections.Generic;
using LandscapeSuite.Data;
using CodeAssignment = LandscapeSuite.Data.Db.CodeAssignment;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Holds every plant code in the project while it is open, and decides what a new one
    /// is, so one code is never thrown away and another never handed out for a second block.
    ///
    /// It is given rather than just queried later, because the records written when a
    /// landscape is placed are written inside a transaction. A single connection cannot be
    /// read while a transaction is open on it, so a lock built across that point would
    /// silently decide against a list that was never read.
    /// </summary>
    public class CodeLock
    {
        /// <summary>Nothing assigned, nothing may be claimed. For the verbs with no plant to code.</summary>
        public static CodeLock Off
        {
            get
            {
                return new CodeLock();
            }
        }

        /// <summary>
        /// Whether this command may claim codes. A command that only reads the project builds
        /// its lock with this false, so that opening one can never change a code.
        /// </summary>
        public bool MayAssign { get; private set; }

        /// <summary>
        /// Set when the project's recorded codes could not be read.
        ///
        /// Builds the lock empty. Commit only ever claims what is not already assigned, and
        /// retires against the codes read as withdrawn, so a lock built empty because a read
        /// failed would write every code as new and withdraw every code before doing it. A
        /// read failure is not a permission to create.
        /// </summary>
        public bool Unreadable { get; private set; }

        private bool _compact;

        private static string _armedFor;

        private CodeLock()
        {
        }

        /// <summary>
        /// Arms the next command that may assign codes, in the current project, to close up
        /// the numbers as it hands them out.
        /// </summary>
        public static void ArmCompact()
        {
            // The arming is remembered against the project open now, so CompactArmed turns false
            // if another project is opened before a command spends it.
            _armedFor = CurrentProjectId();
        }

        /// <summary>
        /// Whether a compaction is armed for the project that is open now. An arming made
        /// against another project does not count.
        /// </summary>
        public static bool CompactArmed
        {
            get
            {
                return _armedFor != null && string.Equals(_armedFor, CurrentProjectId(), StringComparison.Ordinal);
            }
        }

        private static string CurrentProjectId()
        {
            try
            {
                // A missing setting and a failed read both give the empty string, so an arming
                // made with no project open matches any later moment that also has none.
                return Db.GetSetting("current_project") ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// A lock that may not assign, read as if the codes under the given keys had never
        /// been given, and that closes the numbers up as it counts.
        /// </summary>
        public static CodeLock LoadExcept(HashSet<string> dropKeys)
        {
            // Compacts by default and may never assign, so Commit writes nothing from a lock built
            // here.
            return Build(false, dropKeys, true);
        }

        /// <param name="dropKeys">A code assigned to a key here is read as if Offer No Code had never given it.</param>
        /// <param name="compact">Closes the numbers up as the count is built, so a removal hands its number on.</param>
        public static CodeLock LoadExcept(HashSet<string> dropKeys, bool compact)
        {
            return Build(false, dropKeys, compact);
        }

        public static CodeLock Load(bool mayAssign)
        {
            return Build(mayAssign, null, false);
        }

        private static CodeLock Build(bool mayAssign, HashSet<string> dropKeys, bool compact)
        {
            CodeLock c = new CodeLock { MayAssign = mayAssign };
            // An explicit request does not clear the arming, so a later assigning command still
            // spends it.
            if (compact)
            {
                // Asked for by this command, so it is not remembered against a later one.
                c._compact = true;
            }
            else if (mayAssign && CompactArmed)
            {
                // Only a command may spend an arming, and only one that may assign will, because
                // this is the command that might actually offer the work. An enquiry arms for
                // the command it means to issue, not for the one it just ran, and that second
                // command still has to read its own answer before it offers anything.
                c._compact = true;
                _armedFor = null;
            }

            List<CodeAssignment> rows;
            try
            {
                rows = Db.GetProjectCodesOrNull();
            }
            catch (Exception e)
            {
                Fault.Note("CodeLock.Build — the project's assignments could not be read", e);
                rows = null;
            }

            // A null list and an empty list differ: only null marks the lock unreadable and takes
            // away the right to assign.
            if (rows == null)
            {
                // Not the same as a project with nothing assigned. Allowed to write from here
                // could rewrite every stored code, and could withdraw every code that is not in
                // the drawing on the screen, which is most of them while a command is running.
                c.Unreadable = true;
                c.MayAssign = false;
                return c;
            }

            foreach (CodeAssignment row in rows)
            {
                if (row == null) continue;
                // A row with no block or no code can be neither keyed nor counted, so it is
                // skipped before it reaches any map.
                if (string.IsNullOrEmpty(row.BlockId)) continue;
                if (string.IsNullOrWhiteSpace(row.Code)) continue;

                // A missing variant is keyed as the empty string, the same as Assign stores it, so
                // a row read back matches the key it was written under.
                string k = PlantCode.CodeKey(row.BlockId, row.VariantKey ?? "");
                if (dropKeys != null && dropKeys.Contains(k)) continue;

                // A withdrawn code stays the one a place got, so that a landscape later drawn
                // the same way gets it back rather than being handed a second one. It is kept
                // apart from the live codes because it is not to be handed out again while
                // withdrawn.
                c._rows[k] = row;
                // Retired codes are reserved as well, so their numbers stay taken while they wait
                // to be revived.
                c.Reserve(row.Code);

                List<string> keys;
                if (!c._byItem.TryGetValue(row.BlockId, out keys))
                {
                    keys = new List<string>();
                    c._byItem[row.BlockId] = keys;
                }
                keys.Add(k);

                if (row.Retired)
                {
                    c._retired[k] = row;
                }
                else
                {
                    c._assigned[k] = row.Code;
                }
            }

            // Overrides only reserve; they are not keyed, so they never appear in the assigned,
            // retired or withdrawn sets.
            foreach (string ov in Db.ProjectCodeOverrides())
            {
                // Counted against the pool as well as against the codes, since a hand edit is
                // what is on the drawing it was taken from.
                c.Reserve(ov);
            }

            return c;
        }

        private readonly Dictionary<string, string> _assigned = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, CodeAssignment> _rows = new Dictionary<string, CodeAssignment>(StringComparer.Ordinal);

        /// <summary>For each category, the numbers every code in it carries.</summary>
        private readonly Dictionary<string, HashSet<int>> _pool = new Dictionary<string, HashSet<int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every code in the project, compared without regard to case.
        ///
        /// This is what a code is tested against when the owner names one, and it tests every
        /// code rather than only the type's own, so that the same name is not given to two
        /// different plants.
        /// </summary>
        private readonly HashSet<string> _allCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Recorded during this pass, and written by the commit.
        private readonly List<CodeAssignment> _new = new List<CodeAssignment>();
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);

        // Withdrawn codes, by key, that a place returning to the drawing may take back.
        private readonly Dictionary<string, CodeAssignment> _retired = new Dictionary<string, CodeAssignment>(StringComparer.Ordinal);

        // Keys whose withdrawn code is being replaced by a new one. Their old rows are cleared
        // before the fresh ones are recorded.
        private readonly HashSet<string> _replace = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Keys by owning block, so that one code can support a guess made anywhere else about it.</summary>
        private readonly Dictionary<string, List<string>> _byItem = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Whether a code is handed out again when the same block comes back at the scale it
        /// had when that code was given, which is the ordinary case: a drawing run twice
        /// without anything changed, or a block placed from the drawing again after the place
        /// was removed. A code does not change for a view scale. Used where a code is copied
        /// from a record rather than taken from this lock.
        /// </summary>
        public bool TryRevive(string codeKey, Func<string, bool> conformsToday, out string code)
        {
            code = null;
            CodeAssignment r;
            if (codeKey == null) return false;
            if (!_retired.TryGetValue(codeKey, out r)) return false;
            if (r == null) return false;
            // A retired row the rules no longer let return stays retired and yields no code.
            if (!CodeRules.KeepsOnReturn(r, conformsToday)) return false;
            code = r.Code;
            // Moving the key from retired to assigned means a second call for it finds nothing and
            // returns false.
            _retired.Remove(codeKey);
            _assigned[codeKey] = r.Code;
            return true;
        }

        /// <summary>
        /// What the named block is already called, if anything: the earliest code given to it
        /// to have survived, then the earliest retired one the names still name in their own
        /// words. Preferring a retired code only where nothing live is left is what keeps a
        /// block that mends itself from carrying two names at once, and what stops a second
        /// repair being handed a number to itself.
        /// </summary>
        public string ItemCode(string itemId, Func<string, bool> conformsToday)
        {
            List<string> keys;
            if (string.IsNullOrEmpty(itemId) || !_byItem.TryGetValue(itemId, out keys)) return null;

            string best = null;
            string bestAt = null;
            string bestKey = null;

            foreach (string k in keys)
            {
                string code;
                if (!_assigned.TryGetValue(k, out code)) continue;
                if (string.IsNullOrWhiteSpace(code)) continue;

                CodeAssignment row;
                _rows.TryGetValue(k, out row);
                string stamp = row == null ? "" : (row.AssignedUtc ?? "");
                // Earliest stamp wins; a missing stamp is the empty string and so sorts first.
                // Equal stamps fall back to the smaller key, so the choice does not depend on list
                // order.
                if (best == null || string.CompareOrdinal(stamp, bestAt) < 0
                    || (stamp == bestAt && string.CompareOrdinal(k, bestKey) < 0))
                {
                    best = code;
                    bestAt = stamp;
                    bestKey = k;
                }
            }
            // Live codes always beat retired ones; the retired loop runs only when no key had a
            // live code.
            if (best != null) return best;

            foreach (string k in keys)
            {
                CodeAssignment row;
                if (!_retired.TryGetValue(k, out row)) continue;
                if (row == null) continue;
                if (!CodeRules.KeepsOnReturn(row, conformsToday)) continue;

                string stamp = row.AssignedUtc ?? "";
                if (best == null || string.CompareOrdinal(stamp, bestAt) < 0
                    || (stamp == bestAt && string.CompareOrdinal(k, bestKey) < 0))
                {
                    best = row.Code;
                    bestAt = stamp;
                    bestKey = k;
                }
            }
            return best;
        }

        /// <summary>
        /// Counts a code that is already spoken for somewhere, so that it is not handed out
        /// again.
        ///
        /// Nothing about where it belongs is remembered, so nothing else is done with it.
        /// This is for a code that arrives without the key it was minted under: a default
        /// that predates having a key of its own, and a sheet the owner has changed by hand.
        /// Anything that does know the key has TryRevive and Assign for those.
        /// </summary>
        public void Reserve(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return;
            // Codes are trimmed before counting, so " AB-3" and "AB-3" reserve the same entry.
            code = code.Trim();
            _allCodes.Add(code);

            string prefix; int n;
            // A code with no numeric tail still counts as taken by name but holds no number in any
            // pool.
            if (!Split(code, out prefix, out n)) return;

            HashSet<int> set;
            if (!_pool.TryGetValue(prefix, out set))
            {
                set = new HashSet<int>();
                _pool[prefix] = set;
            }
            set.Add(n);
        }

        /// <summary>Whether this code is already the answer for a place, however it was given.</summary>
        public bool TryGet(string codeKey, out string code)
        {
            code = null;
            return codeKey != null && _assigned.TryGetValue(codeKey, out code);
        }

        /// <summary>
        /// Whether a code is in use anywhere in the project. A code is a single string and is
        /// used to find a plant, so two stored codes that agree ignoring case name the same plant.
        /// </summary>
        public bool IsTaken(string code)
        {
            return !string.IsNullOrEmpty(code) && _allCodes.Contains(code.Trim());
        }

        /// <summary>
        /// The next number a code in this category is handed out with, derived from which
        /// ones are taken rather than from a count of codes. A code that is deleted, or that
        /// is owned by a block since removed from the drawing, leaves its number behind, so a
        /// count of the codes still present would begin handing out numbers that are already
        /// spoken for. TryRevive only recovers a code for the place it belongs to, so it
        /// cannot be the whole of this, since two blocks that are alike and placed separately
        /// must not share a code.
        /// </summary>
        public int NextNumber(string prefix)
        {
            HashSet<int> set;
            // A null prefix is pooled under the empty string; the pool compares prefixes ignoring
            // case, so "ab" and "AB" share numbers.
            if (!_pool.TryGetValue(prefix ?? "", out set))
            {
                set = new HashSet<int>();
                _pool[prefix ?? ""] = set;
            }

            int n;
            if (_compact)
            {
                // The lowest number nothing holds, so a removal hands its number on.
                n = 1;
                while (set.Contains(n)) n++;
            }
            else
            {
                n = 0;
                // Starting from 0 means an empty pool gives 1. Numbers are never reused here, even
                // where a gap exists.
                foreach (int t in set) if (t > n) n = t;
                n++;
            }
            // The number is taken at once, so two calls in a row never return the same number,
            // even before Assign records a code.
            set.Add(n);
            return n;
        }

        /// <summary>
        /// Gives a code to a place that has none, keeping which block owns it.
        ///
        /// Nothing is written here. Committing inside the connection's transaction would not
        /// write at all, since the connection cannot be read inside one, and would silently do
        /// nothing. Commit() writes once the transaction has finished.
        /// </summary>
        public void Assign(string codeKey, string blockId, string variantKey, string itemName, string code)
        {
            if (!MayAssign) return;
            if (string.IsNullOrEmpty(codeKey) || string.IsNullOrWhiteSpace(code)) return;
            // A key already assigned keeps its first code; a later Assign for it is ignored, not
            // an overwrite.
            if (_assigned.ContainsKey(codeKey)) return;

            CodeAssignment stale;
            if (_retired.TryGetValue(codeKey, out stale) && stale != null)
            {
                _retired.Remove(codeKey);
                // The comparison is ordinal after trimming, so a code differing only in case
                // counts as a different code and replaces the row.
                if (string.Equals((stale.Code ?? "").Trim(), code.Trim(), StringComparison.Ordinal))
                {
                    // An ordinary return: the same place is handed its own code back. The row
                    // is already on record under this key, so there is nothing to write, only
                    // to stop the clean-up taking it away.
                    _assigned[codeKey] = stale.Code;
                    return;
                }

                // A different code for this key: the withdrawn row is cleared on commit.
                _replace.Add(codeKey);
            }

            _assigned[codeKey] = code;
            // Reserving here keeps the number out of the pool for later NextNumber calls in this
            // pass.
            Reserve(code);
            _new.Add(new CodeAssignment
            {
                BlockId = blockId,
                VariantKey = variantKey ?? "",
                ItemName = itemName ?? "",
                Code = code
            });
        }

        /// <summary>
        /// A plant that is still in the drawing keeps its code and is not withdrawn here,
        /// whatever the stored record showed.
        /// </summary>
        public void MarkSeen(string codeKey)
        {
            if (codeKey != null) _seen.Add(codeKey);
        }

        /// <summary>
        /// Records anything given since the lock was built, and withdraws anything that is no
        /// longer in the drawing.
        ///
        /// Withdrawn codes are retired rather than deleted, so a landscape drawn again later
        /// is given those same codes back and every name still carries the number it had
        /// when the plant was bought.
        /// </summary>
        public int Commit()
        {
            if (!MayAssign) return 0;
            int c = 0;
            try
            {
                if (_replace.Count > 0)
                {
                    List<CodeAssignment> stale = new List<CodeAssignment>();
                    foreach (string k in _replace)
                    {
                        CodeAssignment row;
                        if (_rows.TryGetValue(k, out row) && row != null) stale.Add(row);
                    }
                    // Old rows are cleared before the new ones are recorded, so the replaced key
                    // is not left holding both codes.
                    if (stale.Count > 0) Db.ClearProjectCodes(stale, true);

                    // Replaced keys leave _rows here; the new rows put under the same keys below
                    // are what the retire pass sees.
                    foreach (string k in _replace) _rows.Remove(k);
                    _replace.Clear();
                }

                if (_new.Count > 0)
                {
                    c = Db.RecordProjectCodes(_new);
                    // Settled in this pass, so that the count below no longer treats them as
                    // belonging to a place the drawing no longer holds.
                    foreach (CodeAssignment a in _new)
                    {
                        string k = PlantCode.CodeKey(a.BlockId, a.VariantKey);
                        _rows[k] = a;
                        // New codes count as seen, so the pass below does not withdraw codes this
                        // same commit just wrote.
                        _seen.Add(k);
                    }
                    _new.Clear();
                }

                // Codes whose place is no longer in the drawing are withdrawn rather than
                // deleted, so the code returns if the place comes back, while the numbers
                // already handed out stay that way.
                List<CodeAssignment> withdraw = null;
                List<CodeAssignment> restore = null;
                foreach (KeyValuePair<string, CodeAssignment> kv in _rows)
                {
                    CodeAssignment row = kv.Value;
                    if (row == null) continue;

                    bool inModel = _seen.Contains(kv.Key);
                    // Only a change of state is written: rows already retired and still absent, or
                    // live and present, are left alone.
                    if (!inModel && !row.Retired)
                    {
                        if (withdraw == null) withdraw = new List<CodeAssignment>();
                        withdraw.Add(row);
                    }
                    else if (inModel && row.Retired)
                    {
                        // In the drawing again: returned to use, the number and the word it was
                        // filed under untouched.
                        if (restore == null) restore = new List<CodeAssignment>();
                        restore.Add(row);
                    }
                }
                if (withdraw != null) Db.SetCodeRetired(withdraw, true);
                if (restore != null) Db.SetCodeRetired(restore, false);
            }
            catch (Exception e)
            {
                // The codes just handed out are not written down, so the same numbers could be
                // handed out again to a store that never heard of them. Say so.
                Fault.Note("CodeLock.Commit — the codes just handed out were not all saved", e);
            }
            // The return counts only the rows recorded as new, not those withdrawn or restored;
            // after a failure it may be zero.
            return c;
        }

        public int Count { get { return _assigned.Count; } }

        /// <summary>The codes this lock handed out, for the landscape drawing's own record.</summary>
        public List<CodeAssignment> NewlyAssigned { get { return _new; } }

        /// <summary>Every code in the project, used when the owner proposes one by hand.</summary>
        public IEnumerable<string> AllCodes { get { return _allCodes; } }

        /// <summary>
        /// The recorded codes whose place has not been seen in the drawing, ordered by code.
        /// </summary>
        public List<CodeAssignment> Withdrawn()
        {
            List<CodeAssignment> gone = new List<CodeAssignment>();
            foreach (KeyValuePair<string, CodeAssignment> kv in _rows)
            {
                CodeAssignment row = kv.Value;
                if (row == null) continue;
                if (_seen.Contains(kv.Key)) continue;
                gone.Add(row);
            }
            // The dictionary's own order is whatever the database handed back, which is not
            // stable between one build and the next, so the rows are ordered before the
            // caller runs them.
            gone.Sort((a, b) => string.CompareOrdinal((a.Code ?? ""), (b.Code ?? "")));
            return gone;
        }

        /// <summary>Reads a number off the end of a code without caring what went before it.</summary>
        internal static bool SplitCode(string code, out string prefix, out int n)
        {
            return Split(code, out prefix, out n);
        }

        private static bool Split(string code, out string prefix, out int n)
        {
            prefix = null;
            n = 0;
            if (string.IsNullOrEmpty(code)) return false;

            int dash = code.LastIndexOf('-');
            // A leading dash or a trailing dash gives no prefix or no number. For "AB-C-12" the
            // prefix is "AB-C" and the number is 12.
            if (dash <= 0 || dash == code.Length - 1) return false;
            for (int i = dash + 1; i < code.Length; i++)
            {
                if (!char.IsDigit(code[i])) return false;
            }

            prefix = code.Substring(0, dash);
            // An all-digit tail too large for an int fails here, so the code is kept by name only.
            return int.TryParse(code.Substring(dash + 1), out n);
        }
    }
}
