/*
 * Reads the open project's item codes into rows, each tagged with the card library of its block,
 * and passes them to GapPlan, which decides gaps, slides, let-go and put-back moves. CloseGaps,
 * LetGo and PutBack first build a plan from a fresh read, then apply it through CodeTxn, where
 * every row deletion and renumbering is paired with a HistAdd journal entry inside one
 * transaction. OmittedRows takes the same rows, keeps those GapPlan marks omitted, and matches
 * each to the revision it left the issued set in. The file also reads and writes the construction
 * tag on library sizes. Finally, RootDir resolves and caches the library folder from a pointer
 * file, the documents folder and a few usual places.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Codes;

namespace LandscapeSuite.Data
{
    public static partial class Db
    {
        // THE GAPS — the project's item codes, each paired with the card library its block belongs to.
        // Gap · Put back · the position chips all reason over the SAME rows from this one read.
        public static List<KeyValuePair<string, CodeRow>> GapRowsAll()
        {
            // Left empty and returned as is when the assignments cannot be read, so an unreadable
            // database and a project with no codes both yield an empty list.
            var all = new List<KeyValuePair<string, CodeRow>>();
            var assignments = GetProjectCodesOrNull();
            if (assignments == null) return all;            // the DB could not be read — the caller says so
            var libOf = LibraryOfItems();                   // plant block id → card library

            // LET GO marks: a row whose code was let go is flagged.
            var letGo = new HashSet<string>(StringComparer.Ordinal);
            foreach (var h in CodeHistory())
            {
                // The mark joins the row key and the trimmed old code with a \x03 separator, so it
                // only flags a row that still holds the code it was let go with; a history entry
                // for "T-03 " matches a row now holding "T-03", but not one that has since slid to
                // "T-02".
                if (h.Kind == "letgo") letGo.Add(h.Key + "\x03" + h.OldCode.Trim());
            }

            // TYPED — the user has chosen this variant's code; only a non-empty override counts.
            var typed = new HashSet<string>(StringComparer.Ordinal);
            foreach (var a in assignments)
            {
                // A null variant key becomes "" here, as at the key built below, so both keys
                // agree; an override that is empty or whitespace does not mark the row typed.
                if (a != null && !string.IsNullOrWhiteSpace(GetCodeOverride(a.BlockId, a.VariantKey ?? ""))) typed.Add(PlantCode.CodeKey(a.BlockId, a.VariantKey ?? ""));
            }

            // The first library seen for each code prefix.
            var prefix = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Assignment order decides which library a prefix maps to, because the first hit wins;
            // the case-insensitive comparer makes "t" and "T" the same prefix. The prefix is the
            // first value GapPlan.Split gives back.
            foreach (var a in assignments)
            {
                if (a != null && a.BlockId != null && libOf.TryGetValue(a.BlockId, out var lib)
                    && GapPlan.Split(a.Code, out var p, out _, out _) && !prefix.ContainsKey(p)) prefix[p] = lib;
            }

            foreach (var a in assignments)
            {
                // Rows with no block id or a blank code are dropped here, so no plan, chip or
                // omitted list ever sees them.
                if (a == null || string.IsNullOrEmpty(a.BlockId) || string.IsNullOrWhiteSpace(a.Code)) continue;
                var key = PlantCode.CodeKey(a.BlockId, a.VariantKey ?? "");
                string lib;
                // The block's own library comes first; failing that, the library recorded for the
                // code's prefix; failing both, "". Rows filed under "" are still returned, and
                // GapRows with null or "" picks them out.
                if (!libOf.TryGetValue(a.BlockId, out lib))
                {
                    // Not in the open project: recover the library by the code's prefix.
                    if (!GapPlan.Split(a.Code, out var p, out _, out _) || !prefix.TryGetValue(p, out lib)) lib = "";
                }
                // The code is trimmed when the row is built; the let-go match above and every
                // later comparison work on that trimmed value.
                all.Add(new KeyValuePair<string, CodeRow>(lib ?? "", new CodeRow
                {
                    Key = key, BlockId = a.BlockId, VariantKey = a.VariantKey ?? "",
                    ItemName = a.ItemName ?? "", Code = a.Code.Trim(),
                    Erased = a.Retired, IssuedRev = (a.AssignedRev ?? "").Trim(),
                    LetGo = letGo.Contains(key + "\x03" + a.Code.Trim()),
                    Typed = typed.Contains(key)
                }));
            }
            return all;
        }

        // One library's rows by themselves.
        public static List<CodeRow> GapRows(string library)
        {
            var rows = new List<CodeRow>();
            // Each call reads every row again and filters by exact library id; a null library is
            // treated as "".
            foreach (var kv in GapRowsAll()) if (kv.Key == (library ?? "")) rows.Add(kv.Value);
            return rows;
        }

        // The libraries that have codes. Shipped order first, the rest after by name.
        public static List<string> GapLibraries()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var kv in GapRowsAll()) set.Add(kv.Key);
            var order = new List<string>();
            // Shipped ids are taken out of the set in fixed order, and whatever is left is sorted
            // ordinally after them. For example, {"furn","water","soft","deck"} gives soft, furn,
            // deck, water; a shipped id with no codes is left out.
            foreach (var id in new[] { "soft", "hard", "light", "furn" }) if (set.Remove(id)) order.Add(id);
            var rest = new List<string>(set);
            rest.Sort(StringComparer.Ordinal);
            order.AddRange(rest);
            return order;
        }

        public static LibraryPlan GapPlanFor(string library)
        {
            // Each call reads the rows, the project overrides and the remembered codes again, so
            // plans built one after another can see different data.
            return GapPlan.Build(library, GapLibraryName(library), GapRows(library), ProjectCodeOverrides(), RememberedCodes());
        }

        // Every library's plan together under one read, in GapLibraries order.
        public static List<LibraryPlan> GapPlans()
        {
            // The rows, overrides and remembered codes are read here once and shared by every
            // library's plan, instead of being read again through GapPlanFor for each library.
            var all = GapRowsAll();
            var pids = ProjectCodeOverrides();
            var mems = RememberedCodes();
            var plans = new List<LibraryPlan>();
            foreach (var lib in GapLibraries())
            {
                var rows = new List<CodeRow>();
                foreach (var kv in all) if (kv.Key == lib) rows.Add(kv.Value);
                plans.Add(GapPlan.Build(lib, GapLibraryName(lib), rows, pids, mems));
            }
            return plans;
        }

        // ══════════════ CLOSE THE GAPS ══════════════
        // March the library's codes up so every number is used and none is missing.

        public static GapResult CloseGaps(string library)
        {
            var res = new GapResult();
            var plan = GapPlanFor(library);
            // When the plan has nothing to do, its headline becomes the blocked message and
            // nothing is written; Ok is left unset.
            if (!plan.HasWork) { res.Blocked = plan.Headline; return res; }

            string pid = ScopeId();
            // Anchored to the decided set, not a live re-read.
            var slides = new List<Slide>(plan.AllSlides());
            var closing = new List<CodeRow>(plan.AllClosing());
            if (!CodeTxn(pid, delegate(SqliteConnection c, string now)
            {
                // A release first: the row goes and the release is a journal entry of its own.
                foreach (var r in closing)
                {
                    // Each closed row gets its "closed" journal entry with no revision before the
                    // row is deleted. All closures run before any slide is written.
                    HistAdd(c, pid, r.BlockId, r.VariantKey, r.ItemName, "closed", r.Code, "", "", now);
                    ExecParam(c, "DELETE FROM project_codes WHERE project_id=$p AND block_id=$b AND variant_key=$vk;",
                        "$p", pid, "$b", r.BlockId, "$vk", r.VariantKey ?? "");
                }
                // Close the Gaps records its slides with an empty revision, unlike LetGo, which
                // stamps issued slides with a revision.
                foreach (var s in slides) SlideRow(c, pid, s, "", now);
            }, out res.Blocked)) return res;

            res.Ok = true;
            res.Slides.AddRange(slides);
            res.Closed = plan.Gaps;
            // Worked through: a library named "Soft" with one gap and three slides reads "Soft · 1
            // gap closed · 3 codes slid"; the singular is used only for a count of exactly 1.
            res.Line = plan.LibraryName + " \u00b7 " + plan.Gaps + (plan.Gaps == 1 ? " gap closed" : " gaps closed")
                     + " \u00b7 " + slides.Count + (slides.Count == 1 ? " code slid" : " codes slid");
            TouchProject(pid, res.Line);
            return res;
        }

        // ══════════════ LET GO · SLIDE UP ══════════════
        // Let go of a placed item's code; when the plan releases it, the row is deleted and the codes
        // after it slide up. All writes share one transaction.
        public static LetGoPlan LetGoPlanFor(string code)
        {
            var rows = new List<CodeRow>();
            // The let-go plan is built from every library's rows together, not from one library's.
            foreach (var kv in GapRowsAll()) rows.Add(kv.Value);
            return GapPlan.LetGo(rows, code);
        }

        // The project's sheets that carry a revision, matched against the revision the code was issued in.
        public static List<SheetCarry> LetGoSheets(string code)
        {
            var plan = LetGoPlanFor(code);
            var sheets = new List<SheetCarry>();
            try
            {
                // Only sheets with a non-blank revision are kept, and that revision is trimmed.
                foreach (var sh in GetSheetsAll(ScopeId()))
                {
                    if (sh == null || string.IsNullOrWhiteSpace(sh.Rev)) continue;
                    sheets.Add(new SheetCarry { Number = sh.Number ?? "", Title = sh.Title ?? "", Rev = sh.Rev.Trim() });
                }
            }
            catch (Exception ex) { Fault.Note("Db.LetGoSheets — the sheets could not be read; the question names none", ex); }
            // GapPlan.SheetsCarrying matches the gathered sheets against the revision the code was
            // issued in.
            return GapPlan.SheetsCarrying(plan.IssuedRev, sheets);
        }

        public static GapResult LetGo(string code)
        {
            var res = new GapResult();
            var plan = LetGoPlanFor(code);
            if (!plan.Ok)
            {
                res.Blocked = plan.Blocked;
                return res;
            }
            string pid = ScopeId();
            // The newest issued revision is read before the transaction opens; it later stamps
            // every slid code that had already been issued.
            string lastRev = LastIssuedRev(pid);
            // The row is looked up again by key with a fresh read; if it has disappeared since the
            // plan was built, nothing is written.
            var me = FindRow(plan.Key);
            if (me == null)
            {
                res.Blocked = "No item holds " + plan.Code + ".";
                return res;
            }

            if (!CodeTxn(pid, delegate(SqliteConnection c, string now)
            {
                // A "letgo" entry carrying the row's issued revision is always journaled. Only
                // when the plan releases the code does a "closed" entry follow, and then the row
                // is deleted.
                HistAdd(c, pid, me.BlockId, me.VariantKey, me.ItemName, "letgo", me.Code, "", me.IssuedRev, now);
                if (plan.Releases)
                {
                    HistAdd(c, pid, me.BlockId, me.VariantKey, me.ItemName, "closed", me.Code, "", me.IssuedRev, now);
                    ExecParam(c, "DELETE FROM project_codes WHERE project_id=$p AND block_id=$b AND variant_key=$vk;",
                        "$p", pid, "$b", me.BlockId, "$vk", me.VariantKey ?? "");
                }
                foreach (var sl in plan.Slides)
                    SlideRow(c, pid, sl, sl.WasIssued ? (lastRev.Length > 0 ? lastRev : sl.IssuedRev) : "", now);
            }, out res.Blocked)) return res;

            res.Ok = true;
            res.Slides.AddRange(plan.Slides);
            foreach (var sl in plan.Slides)
                if (sl.WasIssued) res.HealthLines.Add(GapPlan.HealthLine(sl.From, sl.To, lastRev.Length > 0 ? lastRev : sl.IssuedRev));
            // Worked through: releasing "T-03" with two slides reads "T-03 let go · 2 codes slid".
            // Without a release the row keeps its code, and the line says it may slide later.
            res.Line = plan.Code + (plan.Releases
                ? " let go · " + plan.Slides.Count + (plan.Slides.Count == 1 ? " code slid" : " codes slid")
                : " let go · it may slide at the next Close the Gaps");
            TouchProject(pid, res.Line);
            return res;
        }

        // ══════════════ PUT BACK ══════════════
        // Undo a LetGo: fit the released code back at the chosen number.

        public static PutBackPlan PutBackPlanFor(string key, int number)
        {
            var rows = new List<CodeRow>();
            foreach (var kv in GapRowsAll()) rows.Add(kv.Value);
            // Like the let-go plan, the put-back plan is built from every library's rows.
            return GapPlan.PutBack(rows, key, number);
        }

        public static GapResult PutBack(string key, int number)
        {
            var res = new GapResult();
            var plan = PutBackPlanFor(key, number);
            if (!plan.Ok) { res.Blocked = plan.Blocked; return res; }
            string pid = ScopeId();
            // The row is found again by key with a fresh read; if it is gone, nothing is written.
            var me = FindRow(key);
            if (me == null) { res.Blocked = "That item is not placed."; return res; }
            // The returned row's own move is listed first in the result's slides. It is not
            // written through SlideRow; its update and its "putback" entry come at the end of the
            // transaction.
            var sl = new Slide { Key = me.Key, ItemName = me.ItemName, From = plan.From, To = plan.To };

            if (!CodeTxn(pid, delegate(SqliteConnection c, string now)
            {
                // A row the plan absorbs is journaled as closed and deleted first. The plan's
                // slides are written next, and the put-back row takes its new code last.
                if (plan.Absorbs != null)
                {
                    HistAdd(c, pid, plan.Absorbs.BlockId, plan.Absorbs.VariantKey, plan.Absorbs.ItemName, "closed", plan.Absorbs.Code, "", "", now);
                    ExecParam(c, "DELETE FROM project_codes WHERE project_id=$p AND block_id=$b AND variant_key=$vk;",
                        "$p", pid, "$b", plan.Absorbs.BlockId, "$vk", plan.Absorbs.VariantKey ?? "");
                }
                foreach (var s in plan.Slides) SlideRow(c, pid, s, "", now);
                ExecParam(c, "UPDATE project_codes SET code=$c WHERE project_id=$p AND block_id=$b AND variant_key=$vk;",
                    "$c", plan.To, "$p", pid, "$b", me.BlockId, "$vk", me.VariantKey ?? "");
                // The "putback" entry records the old and new code with an empty revision.
                HistAdd(c, pid, me.BlockId, me.VariantKey, me.ItemName, "putback", plan.From, plan.To, "", now);
            }, out res.Blocked)) return res;

            res.Ok = true;
            res.Slides.Add(sl);
            res.Slides.AddRange(plan.Slides);
            // The line names the item when it has a name and its old code otherwise. For example,
            // "Birch put back at T-04 · 1 code slid up".
            res.Line = (string.IsNullOrWhiteSpace(me.ItemName) ? plan.From : me.ItemName.Trim()) + " put back at " + plan.To
                + (plan.Slides.Count == 0 ? "" : " · " + plan.Slides.Count + (plan.Slides.Count == 1 ? " code slid up" : " codes slid up"));
            TouchProject(pid, res.Line);
            return res;
        }

        // ══════════════ OMITTED FROM ISSUE ══════════════
        // Items this project removed but used to issue: each row names the revision that omits it.
        public static List<OmittedRow> OmittedRows()
        {
            var outRows = new List<OmittedRow>();
            // The omitted rows are project-scope; no rows without a project.
            string pid = ScopeId();
            // Without an open project there are no omitted rows, and no revision is read.
            if (string.IsNullOrEmpty(pid)) return outRows;

            bool anyRetired = false;
            // When no retired row carries an assigned revision, the method returns here and skips
            // the revision reads.
            foreach (var a in GetProjectCodes()) if (a != null && a.Retired && !string.IsNullOrWhiteSpace(a.AssignedRev)) { anyRetired = true; break; }
            if (!anyRetired) return outRows;

            List<ProjectRevision> newestFirst;
            string next;
            try { newestFirst = GetRevisions(pid); next = NextRev(pid); }
            catch (Exception ex) { Fault.Note("Db.OmittedRows — the revisions could not be read", ex); newestFirst = new List<ProjectRevision>(); next = ""; }

            // Code key → retire moment for this project
            var retiredAt = new Dictionary<string, string>(StringComparer.Ordinal);
            // A later retired row with the same key overwrites an earlier one; a null retire
            // moment becomes "", which sends OmittedIn to the next revision.
            foreach (var a in GetProjectCodes()) if (a != null && a.Retired) retiredAt[Core.PlantCode.CodeKey(a.BlockId, a.VariantKey ?? "")] = a.RetiredUtc ?? "";

            foreach (var kv in GapRowsAll())
            {
                var row = kv.Value;
                // GapPlan.StateOf decides which rows are omitted; every other state is skipped.
                if (GapPlan.StateOf(row) != ChipState.Omitted) continue;
                string atUtc; retiredAt.TryGetValue(row.Key, out atUtc);
                string rev = OmittedIn(newestFirst, atUtc, next);
                outRows.Add(new OmittedRow { BlockId = row.BlockId, VariantKey = row.VariantKey, ItemName = row.ItemName, Code = row.Code, IssuedRev = row.IssuedRev, OmittedIn = rev, Library = kv.Key, Words = GapPlan.OmittedWords(rev) });
            }
            // The comparison is ordinal, so "T-10" sorts before "T-2".
            outRows.Sort(delegate(OmittedRow a, OmittedRow b) { return string.CompareOrdinal(a.Code, b.Code); });
            return outRows;
        }

        // The revision the item left the issued set in: the oldest issued revision dated on or after
        // the retire moment, else the next revision.
        static string OmittedIn(List<ProjectRevision> newestFirst, string retiredUtc, string next)
        {
            DateTime r;
            // A missing or unparseable retire moment gives the next revision straight away.
            if (string.IsNullOrEmpty(retiredUtc) || !DateTime.TryParse(retiredUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out r)) return next ?? "";
            string first = null;
            // The walk runs newest to oldest and keeps overwriting first, so the last match kept
            // is the oldest qualifying revision. For example, with C, B and A newest first and a
            // retire moment after A's day but no later than B's, the result is B.
            foreach (var x in newestFirst)
            {
                // Own revisions, blank revisions and revisions with an unparseable date are passed
                // over.
                if (x == null || string.IsNullOrWhiteSpace(x.Rev) || x.IsOwn) continue;
                // Only the calendar day is compared, so a revision dated the same day as the
                // retirement still counts.
                DateTime at; if (!DateTime.TryParse(x.Date ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out at) || at.Date < r.Date) continue;
                first = x.Rev.Trim();
            }
            return first ?? next ?? "";
        }

        static CodeRow FindRow(string key)
        {
            // Every call reads all rows again; the first row with an equal key is returned, and
            // null when none has it.
            foreach (var kv in GapRowsAll()) if (kv.Value.Key == key) return kv.Value;
            return null;
        }

        // The newest issued revision, or "" when there is none.
        static string LastIssuedRev(string pid)
        {
            try
            {
                // GetRevisions is read newest first, as OmittedIn also assumes, so the first
                // revision that is not the project's own and has a non-blank revision is the
                // newest issued one.
                foreach (var r in GetRevisions(pid))
                    if (r != null && !string.IsNullOrWhiteSpace(r.Rev) && !r.IsOwn) return r.Rev.Trim();
            }
            catch (Exception ex) { Fault.Note("Db.LastIssuedRev", ex); }
            // "" also results when the revisions cannot be read; the failure is noted and not
            // passed on.
            return "";
        }

        // ── the one write path: every code change runs in one transaction, rolled back on failure ──

        static bool CodeTxn(string pid, CodeAct act, out string blocked)
        {
            blocked = "";
            // Returns false before any database work when no project is open.
            if (string.IsNullOrEmpty(pid)) { blocked = "No project is open: codes are a fact of a project."; return false; }
            EnsureCreated();
            try
            {
                using (var c = Open())
                {
                    // The history table is made ready before BEGIN, so that step is not part of
                    // the rolled-back work.
                    CodeHistEnsure(c, pid);
                    Exec(c, "BEGIN;");
                    // The moment is taken once, so every journal entry written by one action
                    // shares the same timestamp.
                    try { act(c, Iso.Second(DateTime.UtcNow)); Exec(c, "COMMIT;"); }
                    catch { try { Exec(c, "ROLLBACK;"); } catch (Exception rex) { Core.Fault.Note("Db.CodeTxn — the rollback", rex); } throw; }
                }
                return true;
            }
            catch (Exception e)
            {
                Fault.Note("Db.CodeTxn — the codes were not changed", e);
                // The exception message becomes the caller's blocked text, and the method returns
                // false.
                blocked = "The codes were not changed: " + e.Message;
                return false;
            }
        }

        // One slide: the number, then the line in the history — kind slid.
        static void SlideRow(SqliteConnection c, string pid, Slide s, string rev, string now)
        {
            // The key is split back into block id and variant key, so a slide can update the exact
            // project_codes row.
            string blockId, variantKey; SplitKey(s.Key, out blockId, out variantKey);
            ExecParam(c, "UPDATE project_codes SET code=$c WHERE project_id=$p AND block_id=$b AND variant_key=$vk;",
                "$c", s.To, "$p", pid, "$b", blockId, "$vk", variantKey);
            // A "slid" history entry is always written with the update, in the same transaction.
            HistAdd(c, pid, blockId, variantKey, s.ItemName, "slid", s.From, s.To, rev ?? "", now);
        }

        static void SplitKey(string key, out string blockId, out string variantKey)
        {
            key = key ?? "";
            // Without a \x02 the whole key is the block id and the variant key is "". For example,
            // "B7\x02large" splits into "B7" and "large".
            int c = key.IndexOf('\x02');
            blockId = c < 0 ? key : key.Substring(0, c);
            variantKey = c < 0 ? "" : key.Substring(c + 1);
        }

        // One history entry — append only.
        static void HistAdd(SqliteConnection c, string pid, string blockId, string variantKey, string itemName,
                            string kind, string oldCode, string newCode, string rev, string now)
        {
            // Each entry gets a new GUID id. Null text becomes "", both codes are trimmed, and the
            // seat label is recorded as the author.
            ExecParam(c, @"INSERT INTO proj.job_code_history(id,project_id,block_id,variant_key,item_name,kind,old_code,new_code,rev,at_utc,by_seat)
                           VALUES($i,$p,$b,$vk,$nm,$k,$o,$n,$r,$t,$by);",
                "$i", Guid.NewGuid().ToString(), "$p", pid, "$b", blockId ?? "", "$vk", variantKey ?? "", "$nm", itemName ?? "",
                "$k", kind, "$o", (oldCode ?? "").Trim(), "$n", (newCode ?? "").Trim(), "$r", rev ?? "",
                "$t", now, "$by", Seat.Label ?? "");
        }

        // ══════════════════════════════════════════════════════
        // CONSTRUCTION TAGS ON SIZES
        // ══════════════════════════════════════════════════════

        // The construction column, added once; an old library's sizes read as untagged.
        internal static void AddConstructionColumn(SqliteConnection c)
        {
            // ColumnExists guards the ALTER, so calling this again adds nothing.
            if (!ColumnExists(c, "block_sizes", "construction"))
                Exec(c, "ALTER TABLE block_sizes ADD COLUMN construction TEXT;");
        }

        // Size id → construction, in one query.
        internal static Dictionary<string, string> ConstructionsOf(SqliteConnection c, string table, string blockId)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var cmd = c.CreateCommand())
                {
                    // A null blockId reads every row of the table; otherwise only rows of that
                    // block are read. Rows with a null id or a null construction are skipped.
                    cmd.CommandText = "SELECT id, construction FROM " + table + (blockId == null ? "" : " WHERE block_id=$b") + ";";
                    if (blockId != null) cmd.Parameters.AddWithValue("$b", blockId);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            if (!r.IsDBNull(0) && !r.IsDBNull(1)) map[r.GetString(0)] = r.GetString(1);
                }
            }
            catch { /* an old file without the column reads as untagged */ }
            return map;
        }

        internal static void FillConstructions(SqliteConnection c, string table, string blockId, IEnumerable<BlockSize> sizes)
        {
            var map = ConstructionsOf(c, table, blockId);
            foreach (var s in sizes)
            {
                if (s == null) continue;
                string t;
                // A size with a null id, or with no entry in the map, gets "" rather than keeping
                // its old value.
                s.Construction = s.Id != null && map.TryGetValue(s.Id, out t) ? t : "";
            }
        }

        // One size's construction — the project's copy first when asked and a project is open.
        public static string ConstructionOfSize(string sizeId, bool projectFirst = true)
        {
            if (string.IsNullOrEmpty(sizeId)) return "";
            try
            {
                EnsureCreated();
                using (var c = Open())
                {
                    // The project copy is tried only when projectFirst is set and a project is
                    // open. A project size tagged "" returns "" without looking at the library;
                    // only null (absent, or the read failed) falls through.
                    if (projectFirst && ScopeId().Length > 0)
                    {
                        var own = ScalarConstruction(c, "proj.job_block_sizes", sizeId);
                        if (own != null) return own;
                    }
                    return ScalarConstruction(c, "block_sizes", sizeId) ?? "";
                }
            }
            catch (Exception ex) { Fault.Note("Db.ConstructionOfSize", ex); return ""; }
        }

        // Null when the size is not in the table (or the read failed); "" when it is untagged.
        static string ScalarConstruction(SqliteConnection c, string table, string sizeId)
        {
            try
            {
                using (var cmd = c.CreateCommand())
                {
                    cmd.CommandText = "SELECT construction FROM " + table + " WHERE id=$i;";
                    cmd.Parameters.AddWithValue("$i", sizeId);
                    object v = cmd.ExecuteScalar();
                    // A null scalar means no row matched, while DBNull means the row exists with
                    // no construction.
                    if (v == null) return null;
                    return v is DBNull ? "" : v.ToString();
                }
            }
            catch { return null; }
        }

        // Every library size, paired with its card.
        public static List<KeyValuePair<string, BlockSize>> LibrarySizesWithConstruction()
        {
            var list = new List<KeyValuePair<string, BlockSize>>();
            try
            {
                // If the read fails partway, the failure is noted and the sizes gathered so far
                // are returned.
                foreach (var kv in AllBlockSizesByCard())
                    foreach (var s in kv.Value)
                        list.Add(new KeyValuePair<string, BlockSize>(kv.Key, s));
            }
            catch (Exception ex) { Fault.Note("Db.LibrarySizesWithConstruction", ex); }
            return list;
        }

        // Writes the tags in one transaction; returns how many rows changed.
        public static int SetLibraryConstructions(IDictionary<string, string> byId)
        {
            // An empty or null map returns 0 without opening the database.
            if (byId == null || byId.Count == 0) return 0;
            int n = 0;
            try
            {
                EnsureCreated();
                using (var c = Open())
                using (var tx = c.BeginTransaction())
                {
                    foreach (var kv in byId)
                    {
                        using (var cmd = c.CreateCommand())
                        {
                            cmd.Transaction = tx;
                            cmd.CommandText = "UPDATE block_sizes SET construction=$t WHERE id=$i;";
                            cmd.Parameters.AddWithValue("$t", kv.Value ?? "");
                            cmd.Parameters.AddWithValue("$i", kv.Key);
                            // The count adds the rows each update touched, so an id missing from
                            // block_sizes adds 0.
                            n += cmd.ExecuteNonQuery();
                        }
                    }
                    tx.Commit();
                }
                // LibraryChanged runs only after the commit has succeeded.
                LibraryChanged();
            }
            catch (Exception ex)
            {
                Fault.Note("Db.SetLibraryConstructions — the library kept its parts", ex);
                // On failure the transaction is disposed without a commit, so no tag is written,
                // and 0 is returned.
                return 0;
            }
            return n;
        }

        // ══════════════════════════════════════════════════════
        // THE LIBRARY FOLDER
        // ══════════════════════════════════════════════════════

        public static string RootDir
        {
            get
            {
                // The test variable is checked on every read and is never cached. Otherwise the
                // cached _root is used, and ResolveRoot runs only while it is null.
                string test = Environment.GetEnvironmentVariable("LANDSCAPESUITE_TEST_ROOT");
                if (!string.IsNullOrEmpty(test)) return test;
                return _root ?? ResolveRoot();
            }
        }

        static string RootPointerPath { get { return ThisPc.LibraryPointer; } }

        static string RootPointerReadPath { get { return ThisPc.PointerToRead(); } }

        static bool HasDb(string dir)
        {
            try { return LibraryHome.HasDbFile(dir); }
            catch { return false; }
        }

        // A database file that is more than an empty shell: it has a blocks table with at least one row.
        static bool HasRealDb(string dir)
        {
            try
            {
                if (!HasDb(dir)) return false;
                string file = LibraryHome.DbFileIn(dir);
                // A file of 8192 bytes or less counts as a shell without being opened; larger
                // files are opened read-only to check for the blocks table and a row in it.
                if (new FileInfo(file).Length <= 8192L) return false;
                using (var c = new SqliteConnection("Data Source=" + file + ";Mode=ReadOnly"))
                {
                    c.Open();
                    using (var cmd = c.CreateCommand())
                    {
                        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name='blocks');";
                        // A null scalar is treated as 0, so the folder counts as not populated.
                        if (Convert.ToInt64(cmd.ExecuteScalar() ?? (object)0L) == 0L) return false;
                        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM blocks LIMIT 1);";
                        return Convert.ToInt64(cmd.ExecuteScalar() ?? (object)0L) != 0L;
                    }
                }
            }
            catch { return false; }
        }

        // The pointer file first, then the documents folder, then the usual places; a populated
        // library wins over an empty one, and a fresh library is made only when none is found.
        static string ResolveRoot()
        {
            RealProfileGuard.CheckRootResolve();
            // A pointer target that has a database file but no blocks is kept here. It is used
            // only when no populated library turns up anywhere else.
            string pointed = null;
            try
            {
                string pointer = RootPointerReadPath;
                if (pointer != null && File.Exists(pointer))
                {
                    string dir = (File.ReadAllText(pointer) ?? "").Trim();
                    dir = LibraryHome.Follow(dir);
                    if (HasRealDb(dir)) return _root = dir;
                    if (HasDb(dir)) pointed = dir;
                }
            }
            catch { }

            string docs = Path.Combine(UserFolders.Documents, "LandscapeSuite");
            string docsFollowed = LibraryHome.Follow(docs);
            if (HasRealDb(docsFollowed)) { Remember(docsFollowed); return _root = docsFollowed; }

            // The candidates can repeat the documents folder or the fresh library folder, and each
            // one is followed before it is checked.
            foreach (var candidate in Candidates())
            {
                string dir = LibraryHome.Follow(candidate);
                if (HasRealDb(dir)) { Remember(dir); return _root = dir; }
            }

            // Fallbacks run in this order: the pointed shell, a documents shell, an existing
            // fresh-folder database, then a newly made library. If making it fails, the documents
            // folder is returned even without a database.
            if (pointed != null) return _root = pointed;
            if (HasDb(docs)) { Remember(docs); return _root = docs; }

            string fresh = FreshLibraryFolder;
            if (HasDb(fresh)) { Remember(fresh); return _root = fresh; }
            try { LibraryHome.NewLibraryHere(fresh); }
            catch { return _root = docs; }
            return _root = fresh;
        }

        public static string FreshLibraryFolder
        {
            get { return Path.Combine(UserFolders.Documents, "Landscape Suite Library"); }
        }

        static IEnumerable<string> Candidates()
        {
            string home = UserFolders.UserProfile;
            // With no user profile path there are no candidates.
            if (string.IsNullOrEmpty(home)) yield break;
            yield return FreshLibraryFolder;
            yield return Path.Combine(home, "Documents", "LandscapeSuite");
            yield return Path.Combine(home, "OneDrive", "Documents", "LandscapeSuite");
            yield return Path.Combine(home, "OneDrive - Personal", "Documents", "LandscapeSuite");
        }
    }
}
