using System;
using System.Collections.Generic;
using System.Data.Common;
using LandscapeSuite.Core;
using Microsoft.Data.Sqlite;

namespace LandscapeSuite.Data
{
public static partial class Db
{
    private const string BurntKey = "pj_burnt_revs";

    /// <summary>
    /// Returns null without writing when the project id or the letter is missing. The stage is read
    /// at issue time, so the record keeps the stage the project was in when it was issued.
    /// </summary>
    public static string AddRevision(string projectId, string rev, string date,
        string description, string by, string kind = "full", string purpose = "",
        int issueNo = 0, string issueName = "")
    {
        if (string.IsNullOrEmpty(projectId) || string.IsNullOrWhiteSpace(rev)) return null;
        EnsureCreated();
        string id = System.Guid.NewGuid().ToString();
        // A blank date means today. Any other date is stored as given, trimmed and unchecked.
        string d = string.IsNullOrWhiteSpace(date) ? Iso.Today() : date.Trim();
        // The response is due 14 days from now, not from the issue date. Back-dating an issue does
        // not move its due date back.
        using (SqliteConnection con = Open())
            ExecParam(con,
                @"INSERT INTO project_revisions
                                 (id,project_id,rev,date,description,by_who,stage,
                                  kind,purpose,response_due,response_received,outcome,
                                  issue_no,issue_name)
                               VALUES($i,$p,$r,$d,$s,$b,$g,$k,$u,$rd,'','',$no,$nm);",
                "$no", issueNo.ToString(System.Globalization.CultureInfo.InvariantCulture),
                "$nm", issueName ?? "",
                "$i", id, "$p", projectId, "$r", rev.Trim(), "$d", d, "$s",
                description ?? "", "$b", by ?? "", "$g", CurrentStage(projectId),
                "$k", string.IsNullOrWhiteSpace(kind) ? "full" : kind,
                "$u", purpose ?? "",
                "$rd", Iso.Day(System.DateTime.Now.AddDays(14)));
        // Only an "own" issue that has a name is logged under that name. Every other kind is
        // logged as "Rev X".
        string label = string.Equals(kind, "own", System.StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(issueName) ? issueName : "Rev " + rev.Trim();
        TouchProject(projectId, "issued " + label);
        // the issue number now belongs to the record
        if (issueNo > 0) NoteIssueNumber(issueNo);
        return id;
    }

    /// <summary>What the client said about this issue.</summary>
    public static void SetRevisionResponse(string revisionId, string received, string outcome)
    {
        if (string.IsNullOrEmpty(revisionId)) return;
        EnsureCreated();
        using (SqliteConnection con = Open())
            ExecParam(con, @"UPDATE project_revisions
                               SET response_received=$r, outcome=$o WHERE id=$i;",
                "$r", received ?? "", "$o", outcome ?? "", "$i", revisionId);
    }

    /// <summary>The first full (not partial) revision in the list.</summary>
    public static ProjectRevision LatestFull(List<ProjectRevision> revs)
    {
        // This goes by list order alone. It returns the first non-partial entry, whatever its
        // letter or date, and null when every entry is partial or the list is empty.
        if (revs == null) return null;
        foreach (ProjectRevision r in revs)
            if (r != null && !r.IsPartial) return r;
        return null;
    }

    /// <summary>
    /// What this issue said — taken AT the issue, not a year later.
    /// Replaces whatever was stored for the issue (an issue that
    /// covered fewer blocks than the last one must not leave the
    /// older blocks' rows behind).
    /// </summary>
    public static void SaveIssueSnapshot(string revisionId, List<SnapRow> rows)
    {
        // A null list writes nothing. An empty list clears the issue's stored snapshot.
        if (string.IsNullOrEmpty(revisionId) || rows == null) return;
        EnsureCreated();
        using (SqliteConnection con = Open())
        {
            bool txOpen = false;
            // IMMEDIATE takes the write lock before the delete. The delete and the inserts then
            // land together or not at all, and no reader sees the issue half-replaced.
            Exec(con, "BEGIN IMMEDIATE;");
            try
            {
                // Old rows go first, so keys missing from this issue don't survive from an earlier
                // save.
                ExecParam(con, "DELETE FROM issue_snapshots WHERE revision_id=$r;",
                    "$r", revisionId);
                foreach (SnapRow it in rows)
                {
                    // Rows without a key are dropped, because the key is half of the row's unique
                    // identity.
                    if (it == null || string.IsNullOrEmpty(it.Key)) continue;
                    // If a key appears twice in the list, ON CONFLICT makes the later row win
                    // instead of failing the transaction.
                    ExecParam(con,
                        @"INSERT INTO issue_snapshots
                                         (revision_id,item_key,label,qty,unit,
                                          block_id,variant_id,code,rate)
                                       VALUES($r,$k,$l,$q,$u,$b,$vi,$c,$rt)
                                       ON CONFLICT(revision_id,item_key) DO UPDATE SET
                                         label=$l, qty=$q, unit=$u,
                                         block_id=$b, variant_id=$vi, code=$c, rate=$rt;",
                        "$r", revisionId, "$k", it.Key, "$l", it.Label ?? it.Key,
                        "$q", it.Qty.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        "$u", it.Unit ?? "", "$b", it.BlockId ?? "",
                        "$vi", it.VariantId ?? "", "$c", it.Code ?? "",
                        "$rt", it.Rate.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                Exec(con, "COMMIT;");
                // This flag is set only after COMMIT succeeds. Any exception before that reaches
                // the finally block with it still false, and the transaction is rolled back.
                txOpen = true;
            }
            finally
            {
                // A rollback error is swallowed so that it does not hide the original exception,
                // which still propagates.
                if (!txOpen) { try { Exec(con, "ROLLBACK;"); } catch { } }
            }
        }
    }

    /// <summary>What an issue said. Empty when there was no snapshot.</summary>
    public static Dictionary<string, SnapRow> GetIssueSnapshot(string revisionId)
    {
        // Keys compare ordinally, matching the exact text stored in item_key.
        var map = new Dictionary<string, SnapRow>(System.StringComparer.Ordinal);
        if (string.IsNullOrEmpty(revisionId)) return map;
        EnsureCreated();
        using (SqliteConnection con = Open())
        using (var cmd = con.CreateCommand())
        {
            cmd.CommandText = @"SELECT item_key,label,qty,unit,
                                           COALESCE(block_id,''),COALESCE(variant_id,''),
                                           COALESCE(code,''),COALESCE(rate,0)
                                    FROM issue_snapshots WHERE revision_id=$r;";
            cmd.Parameters.AddWithValue("$r", revisionId);
            using (SqliteDataReader r = cmd.ExecuteReader())
                while (r.Read())
                    map[r.GetString(0)] = new SnapRow
                    {
                        Key = r.GetString(0), Label = S(r, 1),
                        Qty = r.IsDBNull(2) ? 0.0 : r.GetDouble(2),
                        Unit = S(r, 3), BlockId = S(r, 4), VariantId = S(r, 5),
                        Code = S(r, 6), Rate = r.IsDBNull(7) ? 0.0 : r.GetDouble(7),
                    };
        }
        return map;
    }

    // ------------------------------------------------------------------
    // Revision ledger

    /// <summary>
    /// Withdraw one issue. Its letter goes into the burn pool first, so it
    /// is never handed out again. Sheets that carried the issue and kept
    /// what they showed before it go back to that (rev, stage, status,
    /// issue date); the others fall back to the highest earlier letter,
    /// or to In progress when there is none. The issue and its snapshot
    /// are deleted. Returns how many sheet rows changed.
    /// </summary>
    public static int WithdrawRevision(string projectId, string id, string rev)
    {
        // the letter is burned whatever happens next
        BurnRevLetter(projectId, rev);

        if (string.IsNullOrEmpty(id)) return 0;
        EnsureCreated();

        // An empty newTop means no earlier letter exists. Sheets then drop to no rev and "In
        // progress".
        string newTop = "";
        if (string.IsNullOrEmpty(rev))
        {
            /* no letter: nothing earlier to fall back to */
        }
        else
        {
            // Letters are compared by RevValue. Withdrawing C while A and B remain gives newTop
            // "B". A two-letter rev such as AA is judged as a whole, above Z.
            int rl = RevValue(rev);
            int best = 0;
            foreach (ProjectRevision r in GetRevisions(projectId))
            {
                if (r.Id == id || string.IsNullOrEmpty(r.Rev)) continue;
                int x = RevValue(r.Rev);
                // This keeps the highest letter below the withdrawn one. 0 stands for none found
                // yet.
                if (x < rl && x > best)
                {
                    best = x;
                    newTop = RevLetters(x);
                }
            }
        }

        using (SqliteConnection con = Open())
        {
            int sets = 0;
            using (var cmd = con.CreateCommand())
            {
                // back to what the sheet showed before this issue
                cmd.CommandText = @"UPDATE project_sheets
                                        SET rev=prev_rev, rev_stage=prev_rev_stage,
                                            status=prev_status,
                                            issued=COALESCE(prev_issued,''),
                                            issued_number='', issued_title='',
                                            prev_rev=NULL, prev_status=NULL, prev_issued=NULL, prev_rev_stage=NULL
                                        WHERE project_id=$p AND rev=$old
                                          AND prev_rev IS NOT NULL;";
                cmd.Parameters.AddWithValue("$p", projectId ?? "");
                cmd.Parameters.AddWithValue("$old", rev ?? "");
                sets = cmd.ExecuteNonQuery();
            }
            // This pass sees only rows still at the old letter with no snapshot. Sheets restored
            // by the first pass now have prev_rev NULL, so they are caught here only if their
            // restored rev equals the withdrawn letter.
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = @"UPDATE project_sheets
                                        SET rev=$new, status=$st, issued=''
                                        WHERE project_id=$p AND rev=$old
                                          AND prev_rev IS NULL;";
                cmd.Parameters.AddWithValue("$new", newTop);
                cmd.Parameters.AddWithValue("$st", newTop.Length > 0 ? "Issued" : "In progress");
                cmd.Parameters.AddWithValue("$p", projectId ?? "");
                cmd.Parameters.AddWithValue("$old", rev ?? "");
                sets += cmd.ExecuteNonQuery();
            }
            // Sheets are reverted before the issue row and its snapshot are deleted. The returned
            // count covers sheet rows only.
            ExecParam(con, "DELETE FROM project_revisions WHERE id=$i;", "$i", id);
            ExecParam(con, "DELETE FROM issue_snapshots WHERE revision_id=$i;", "$i", id);
            return sets;
        }
    }

    // ------------------------------------------------------------------
    // The revision letters — a letter is never given twice in one project,
    // and once burned it never comes back. The burn pool is what stops a
    // withdrawn letter from being served again.

    /// <summary>Next free letter: after the project's highest issued/held
    /// letter AND every burned letter.</summary>
    public static string NextRev(string projectId)
    {
        // The value is the highest letter among the project's issues and its burned letters. With
        // A and B issued and C burned, the next letter is D. With none at all, top is 0 and the
        // result is "A".
        int top = 0;
        foreach (ProjectRevision r in GetRevisions(projectId))
        {
            if (string.IsNullOrEmpty(r.Rev)) continue;
            // Letters are compared by RevValue, so Z (26) is below AA (27). Plain string order
            // would put "AA" before "Z".
            int v = RevValue(r.Rev);
            if (v > top) top = v;
        }
        foreach (string ltr in BurntRevLetters(projectId))
        {
            int v = RevValue(ltr);
            if (v > top) top = v;
        }
        return RevLetters(top + 1);
    }

    /// <summary>
    /// The burned letters for THIS project. They are kept in a setting
    /// that belongs to the project in scope, so any other project gets
    /// an empty list.
    /// </summary>
    public static List<string> BurntRevLetters(string projectId)
    {
        var list = new List<string>();
        try
        {
            // The pool is a single global setting that belongs to the project in scope. For any
            // other project, or a null one, the answer is empty rather than that project's
            // letters.
            if (string.IsNullOrEmpty(projectId) ||
                !string.Equals(projectId, ScopeId(), StringComparison.Ordinal))
                return list;
            string raw = GetSetting(BurntKey) ?? "";
            // Tokens are trimmed and upper-cased on the way in, so "c" and " C" count as the same
            // letter.
            foreach (string tok in raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (tok.Trim().Length > 0) list.Add(tok.Trim().ToUpperInvariant());
        }
        catch (Exception e) { Fault.Note("Db.BurntRevLetters", e); }
        return list;
    }

    /// <summary>Burn a letter into the pool (upper-cased, deduped). Only
    /// for the project in scope — another project's letter can never be
    /// recorded under this one.</summary>
    public static void BurnRevLetter(string projectId, string rev)
    {
        try
        {
            // Outside the scope project, nothing is written. Such a letter is therefore not held
            // back by NextRev.
            if (string.IsNullOrWhiteSpace(rev) || string.IsNullOrEmpty(projectId) ||
                !string.Equals(projectId, ScopeId(), StringComparison.Ordinal)) return;
            // This is a read-modify-write of the whole comma list. Duplicates are skipped, so
            // burning the same letter twice leaves one entry.
            var cur = BurntRevLetters(projectId);
            string u = rev.Trim().ToUpperInvariant();
            if (cur.Contains(u)) return;
            cur.Add(u);
            SetSetting(BurntKey, string.Join(",", cur.ToArray()));
        }
        catch (Exception e) { Fault.Note("Db.BurnRevLetter", e); }
    }

    /// <summary>The value of a letter: A=1 … Z=26 … AA=27.
    /// Reading stops at the first non-letter; empty → 0.</summary>
    private static int RevValue(string rev)
    {
        int v = 0;
        // The value is bijective base 26. "AB" gives 1×26 + 2 = 28. "B2" stops at the digit and
        // gives 2. A null rev would throw here, and callers skip empty revs first.
        string s = rev.Trim();
        for (int i = 0; i < s.Length; i++)
        {
            char c = char.ToUpperInvariant(s[i]);
            if (c < 'A' || c > 'Z') break;
            v = v * 26 + (c - 'A' + 1);
        }
        return v;
    }

    /// <summary>
    /// This is the inverse of RevValue. For 27: v becomes 26, 26 % 26 is 0 so the last character is
    /// 'A', and v becomes 1. Then v becomes 0, giving 'A' again, for "AA". For 0 or a negative
    /// value it returns "A".
    /// </summary>
    private static string RevLetters(int v)
    {
        string s = "";
        // The decrement before each digit is what makes the system bijective. There is no zero
        // digit, so 26 is "Z", not "A@" or "A0".
        while (v > 0) { v--; s = (char)('A' + v % 26) + s; v /= 26; }
        return s.Length > 0 ? s : "A";
    }

    // ------------------------------------------------------------------
    // Sheet register

    /// <summary>The working sheet list — sheets with status 'out' are
    /// left out.</summary>
    public static List<ProjectSheet> GetSheets(string projectId)
    {
        // This is the working list. Sheets marked 'out' are hidden, and so are sheets that
        // OnlySheetFiles filters away.
        return GetSheetsCore(projectId, false);
    }

    /// <summary>Every sheet ever created for the project — including
    /// withdrawn ones — for the ledger and number reservation.</summary>
    public static List<ProjectSheet> GetSheetsAll(string projectId)
    {
        return GetSheetsCore(projectId, true);
    }

    private static List<ProjectSheet> GetSheetsCore(string projectId, bool withOut)
    {
        EnsureCreated();
        var list = new List<ProjectSheet>();
        if (string.IsNullOrEmpty(projectId)) return list;
        using (SqliteConnection con = Open())
        using (var cmd = con.CreateCommand())
        {
            // NULL columns fall back to defaults: cut 0, title_own off, and title_pattern on. A
            // NULL title_pattern therefore reads as true.
            cmd.CommandText = @"SELECT id,path,layout,number,title,discipline,scale,
                                           rev,status,issued,sort,
                                           COALESCE(cut,0),COALESCE(title_own,0),
                                           COALESCE(issued_number,''),COALESCE(issued_title,''),
                                           COALESCE(level,''),COALESCE(title_pattern,1),
                                           rev_stage
                                    FROM project_sheets WHERE project_id=$p" +
                (withOut ? "" : " AND COALESCE(status,'')<>'out'") +
                @"
                                    ORDER BY sort, number, layout;";
            cmd.Parameters.AddWithValue("$p", projectId);
            using (SqliteDataReader r = cmd.ExecuteReader())
                while (r.Read())
                    list.Add(new ProjectSheet
                    {
                        Id = S(r, 0), Path = S(r, 1), Layout = S(r, 2), Number = S(r, 3),
                        Title = S(r, 4), Discipline = S(r, 5), Scale = S(r, 6),
                        Rev = S(r, 7), Status = S(r, 8), Issued = S(r, 9),
                        Sort = r.IsDBNull(10) ? 0 : r.GetInt32(10),
                        Cut = r.IsDBNull(11) ? 0 : (int)r.GetInt64(11),
                        TitleOwn = !r.IsDBNull(12) && r.GetInt64(12) != 0,
                        IssuedNumber = S(r, 13), IssuedTitle = S(r, 14), Level = S(r, 15),
                        TitlePattern = r.IsDBNull(16) || r.GetInt64(16) != 0,
                        RevStage = r.IsDBNull(17) ? null : r.GetString(17)
                    });
        }
        // Even the full ledger list passes through the work-drawing filter.
        return OnlySheetFiles(projectId, list);
    }

    /// <summary>
    /// Drop sheets whose path is a WORK DRAWING rather than a sheet file,
    /// using the project's registered drawings and the drawing-role check.
    /// Only for the project in scope; any other project's list is returned
    /// as it is.
    /// </summary>
    private static List<ProjectSheet> OnlySheetFiles(string projectId, List<ProjectSheet> list)
    {
        if (list == null || list.Count == 0) return list;
        try
        {
            // Other projects' drawing lists are not read here, so their sheets stay unfiltered.
            if (!string.Equals(projectId, ScopeId(), StringComparison.Ordinal))
                return list;
            List<string> dwgs = new List<string>();
            foreach (ProjectDrawing d in GetProjectDrawings(projectId))
                if (d != null && !string.IsNullOrEmpty(d.Path)) dwgs.Add(d.Path);
            // On success, sheets whose path is a registered work drawing are dropped.
            return SheetSet.OnlySheetFiles(list, dwgs, DrawingRole.IsSheet);
        }
        catch (Exception ex)
        {
            // a BROKEN work-drawing list means the unfiltered list,
            // never an empty sheet set — and the failure is noted
            Fault.Note("Db.GetSheets — the work drawings' layouts were not left out", ex);
            return list;
        }
    }

    /// <summary>Register a LAYOUT of a drawing as its own sheet. One
    /// sheet per layout — the same layout can't be added twice.</summary>
    public static bool AddSheet(string projectId, string path, string layout,
        string number, string title)
    {
        // A sheet with no path or layout is refused. The return is false both for that and for a
        // duplicate.
        if (string.IsNullOrEmpty(projectId) || string.IsNullOrWhiteSpace(path) ||
            string.IsNullOrWhiteSpace(layout)) return false;
        EnsureCreated();
        using (SqliteConnection con = Open())
        {
            using (var chk = con.CreateCommand())
            {
                // Path and layout are matched exactly, so a path that differs only in case or
                // slashes counts as a new sheet.
                chk.CommandText = @"SELECT 1 FROM project_sheets
                                        WHERE project_id=$p AND path=$f AND layout=$l LIMIT 1;";
                chk.Parameters.AddWithValue("$p", projectId);
                chk.Parameters.AddWithValue("$f", path);
                chk.Parameters.AddWithValue("$l", layout);
                if (chk.ExecuteScalar() != null) return false;
            }
            // The new sheet is placed at the end of the visible list. Hidden sheets are not
            // counted, so its sort value can equal one already held by a hidden sheet.
            int order = GetSheets(projectId).Count;
            ExecParam(con, @"INSERT INTO project_sheets
                                 (id,project_id,path,layout,number,title,discipline,scale,
                                  rev,status,issued,sort)
                               VALUES($i,$p,$f,$l,$n,$t,'','','','In progress','',$o);",
                "$i", Guid.NewGuid().ToString(), "$p", projectId, "$f", path,
                "$l", layout, "$n", number ?? "", "$t", title ?? layout,
                "$o", order.ToString());
            return true;
        }
    }

    /// <summary>Point an existing sheet at its drawing's CURRENT layout
    /// name, after the layout it was registered under was renamed.</summary>
    public static void RenameSheetLayout(string sheetId, string layout)
    {
        // Only the layout name changes. Path, number and issue data stay with the sheet id.
        if (string.IsNullOrEmpty(sheetId) || string.IsNullOrWhiteSpace(layout)) return;
        EnsureCreated();
        using (SqliteConnection con = Open())
            ExecParam(con, "UPDATE project_sheets SET layout=$l WHERE id=$i;",
                "$l", layout.Trim(), "$i", sheetId);
    }

    /// <summary>Save number / title / discipline / scale / status / order
    /// for one sheet (the register's grid and run-order copy).</summary>
    public static void UpdateSheet(ProjectSheet s)
    {
        // Every listed column is overwritten from the object, so a field the caller left null is
        // stored as empty.
        if (s == null || string.IsNullOrEmpty(s.Id)) return;
        EnsureCreated();
        using (SqliteConnection con = Open())
            ExecParam(con, @"UPDATE project_sheets SET
                                 number=$n, title=$t, discipline=$d, scale=$sc,
                                 rev=$r, status=$st, issued=$is, sort=$o,
                                 cut=$cut, title_own=$own, level=$lv, title_pattern=$tp
                               WHERE id=$i;",
                "$n", s.Number ?? "", "$t", s.Title ?? "", "$d", s.Discipline ?? "",
                "$sc", s.Scale ?? "", "$r", s.Rev ?? "", "$st", s.Status ?? "",
                "$is", s.Issued ?? "", "$o", s.Sort.ToString(),
                "$cut", s.Cut.ToString(),
                "$own", s.TitleOwn ? "1" : "0",
                "$lv", s.Level ?? "",
                "$tp", s.TitlePattern ? "1" : "0",
                "$i", s.Id);
    }

    public static void RemoveSheet(string id)
    {
        // The row is deleted outright. Hiding a sheet from the working list is done by status
        // 'out' instead.
        if (string.IsNullOrEmpty(id)) return;
        EnsureCreated();
        using (SqliteConnection con = Open())
            ExecParam(con, "DELETE FROM project_sheets WHERE id=$i;", "$i", id);
    }

    /// <summary>Record the sheet number a sheet was ISSUED under — the
    /// ledger of what each was issued as, apart from its current number.</summary>
    public static void SetIssuedNumber(string sheetId, string issuedNumber)
    {
        if (string.IsNullOrEmpty(sheetId)) return;
        EnsureCreated();
        using (SqliteConnection con = Open())
            ExecParam(con, "UPDATE project_sheets SET issued_number=$n WHERE id=$i;",
                "$n", issuedNumber ?? "", "$i", sheetId);
    }

    /// <summary>
    /// Stamp a set of sheets with an issue: the displayed Rev becomes the
    /// issue's letter, the issue date is today's, and the number and title
    /// the sheet was issued under are recorded. Returns how many non-empty
    /// ids were stamped.
    /// </summary>
    public static int IssueSheets(IList<string> sheetIds, string rev, string status)
    {
        // Each id runs as its own statement with no transaction. A failure part-way leaves the
        // earlier sheets stamped.
        if (sheetIds == null || sheetIds.Count == 0) return 0;
        EnsureCreated();
        // the date the copy HOLDS is today, never the issue record's own date
        string heldDate = Iso.Today();
        // n counts non-empty ids, including ids that match no row.
        int n = 0;
        using (SqliteConnection con = Open())
        {
            foreach (string id in sheetIds)
            {
                if (string.IsNullOrEmpty(id)) continue;
                // snapshot the standing revision before overwriting it:
                // WithdrawRevision restores from these columns, so the
                // sheet goes back to what it showed before this issue
                ExecParam(con,
                    @"UPDATE project_sheets
                                   SET prev_rev=COALESCE(rev,''),
                                       prev_status=COALESCE(status,''),
                                       prev_issued=COALESCE(issued,''),
                                       rev=$r, issued=$d, status=$s,
                                       issued_number=COALESCE(number,''),
                                       issued_title=COALESCE(title,'')
                                   WHERE id=$i;",
                    "$r", rev ?? "", "$d", heldDate,
                    "$s", string.IsNullOrWhiteSpace(status) ? "Issued" : status,
                    "$i", id);
                n++;
            }
        }
        return n;
    }

    // ------------------------------------------------------------------
    // Project drawings — the drawings that belong to a project, each its
    // own entity (path + title + category + identity).

    /// <summary>The drawings registered with the project, ordered by
    /// category, title and path. Empty for no project.</summary>
    public static List<ProjectDrawing> GetProjectDrawings(string projectId)
    {
        EnsureCreated();
        var list = new List<ProjectDrawing>();
        if (string.IsNullOrEmpty(projectId)) return list;
        using (SqliteConnection con = Open())
        {
            // The drawing_id column is probed with a zero-row query. Databases without it still
            // load, with DrawingId empty.
            bool hasDid = true;
            try { using (var t = con.CreateCommand()) { t.CommandText = "SELECT drawing_id FROM project_drawings LIMIT 0;"; t.ExecuteNonQuery(); } }
            catch { hasDid = false; }
            using (var cmd = con.CreateCommand())
            {
                cmd.CommandText = hasDid
                    ? @"SELECT path,title,added,COALESCE(category,''),COALESCE(drawing_id,'')
                            FROM project_drawings
                            WHERE project_id=$p
                            ORDER BY COALESCE(category,''), title, path;"
                    : @"SELECT path,title,added,COALESCE(category,''),''
                            FROM project_drawings
                            WHERE project_id=$p
                            ORDER BY COALESCE(category,''), title, path;";
                cmd.Parameters.AddWithValue("$p", projectId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        list.Add(new ProjectDrawing
                        {
                            ProjectId = projectId,
                            Path = S(r, 0), Title = S(r, 1), Added = S(r, 2), Category = S(r, 3),
                            DrawingId = S(r, 4)
                        });
            }
        }
        return list;
    }

    /// <summary>Register a drawing with the project (path + title), stamped
    /// with today's date. Duplicates for the same project+path are updated
    /// in place rather than added again.</summary>
    public static void AddProjectDrawing(string projectId, string path, string title)
    {
        AddProjectDrawing(projectId, path, title, null);
    }

    /// <summary>Register with the drawing's identity so a rename doesn't
    /// make it a second drawing. drawingId null/invalid ⟹ mint one (new
    /// rows) or keep the row's existing one (re-register by path).</summary>
    public static void AddProjectDrawing(string projectId, string path, string title,
        string drawingId)
    {
        if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(path)) return;
        EnsureCreated();
        // An invalid or missing id becomes null here and then behaves as if none was given.
        string did = DrawingId.Clean(drawingId);
        using (SqliteConnection con = Open())
        {
            bool hasDid = true;
            try { using (var t = con.CreateCommand()) { t.CommandText = "SELECT drawing_id FROM project_drawings LIMIT 0;"; t.ExecuteNonQuery(); } }
            catch { hasDid = false; }
            // When no id is given, $g is ''. A re-registered path then keeps its stored id, or
            // takes the freshly minted $i only if it had none. A given id always replaces the
            // stored one. The added date is set on first insert only.
            if (hasDid)
                ExecParam(con, @"INSERT INTO project_drawings(project_id,path,title,added,drawing_id)
                                   VALUES($p,$f,$t,$d,$i)
                                   ON CONFLICT(project_id,path) DO UPDATE SET title=$t,
                                       drawing_id=CASE WHEN $g='' THEN COALESCE(NULLIF(drawing_id,''),$i) ELSE $g END;",
                    "$p", projectId, "$f", path, "$t", title ?? "",
                    "$d", Iso.Today(), "$i", did ?? DrawingId.New(), "$g", did ?? "");
            else
                ExecParam(con, @"INSERT INTO project_drawings(project_id,path,title,added)
                                   VALUES($p,$f,$t,$d)
                                   ON CONFLICT(project_id,path) DO UPDATE SET title=$t;",
                    "$p", projectId, "$f", path, "$t", title ?? "",
                    "$d", Iso.Today());
        }
        // The project is touched even when the row was only updated in place.
        TouchProject(projectId, "register");
    }

    public static void SetDrawingCategory(string projectId, string path, string category)
    {
        // A path that is not registered matches no row and changes nothing.
        if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(path)) return;
        EnsureCreated();
        using (SqliteConnection con = Open())
            ExecParam(con, @"UPDATE project_drawings SET category=$c
                               WHERE project_id=$p AND path=$f;",
                "$c", category ?? "", "$p", projectId, "$f", path);
    }

    /// <summary>Distinct category names across a project's drawings, sorted
    /// case-insensitively — feeds the register's group dropdown.</summary>
    public static List<string> GetDrawingCategories(string projectId)
    {
        var list = new List<string>();
        // The duplicate check is case-sensitive, while sorting is not. "Plans" and "plans" both
        // appear side by side.
        foreach (ProjectDrawing d in GetProjectDrawings(projectId))
            if (!string.IsNullOrWhiteSpace(d.Category) && !list.Contains(d.Category))
                list.Add(d.Category);
        list.Sort(StringComparer.OrdinalIgnoreCase);
        return list;
    }

    // ------------------------------------------------------------------
    // One drawing per project. A drawing that already lives in project A
    // may not be added to project B.

    public static bool ProjectListsDrawing(string projectId, string path)
    {
        string why;
        return ProjectListsDrawing(projectId, path, out why);
    }

    /// <summary>Whether the project's register lists the drawing. When the
    /// register could not be read, uncheckedNote holds the reason.</summary>
    public static bool ProjectListsDrawing(string projectId, string path, out string uncheckedNote)
    {
        // Null note with false means a clean "no". A set note means the register went unread.
        uncheckedNote = null;
        if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(path)) return false;
        EnsureCreated();
        try
        {
            using (SqliteConnection con = OpenForProject(projectId))
            using (var cmd = con.CreateCommand())
            {
                // A case-insensitive exact match is the quick path.
                cmd.CommandText = @"SELECT COUNT(*) FROM project_drawings
                                        WHERE project_id=$p AND path=$f COLLATE NOCASE;";
                cmd.Parameters.AddWithValue("$p", projectId);
                cmd.Parameters.AddWithValue("$f", path);
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) return true;
                // backstop: register paths drift with slashes/case
                cmd.CommandText = "SELECT path FROM project_drawings WHERE project_id=$p;";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("$p", projectId);
                using (SqliteDataReader r = cmd.ExecuteReader())
                    while (r.Read())
                        if (DrawingPath.Same(r.IsDBNull(0) ? null : r.GetString(0), path))
                            return true;
                return false;
            }
        }
        // a register that could not be READ must never read as
        // "this drawing is not in it" — the caller needs to know the
        // question went unanswered, not that the answer was no
        catch (Exception ex)
        {
            Fault.Note("Db.ProjectListsDrawing — a register could not be read, " +
                "so the one-project guard has NOT cleared this drawing for " + projectId, ex);
            uncheckedNote = ex.Message;
            // False with the note set must be read as "unknown", not "absent".
            return false;
        }
    }

    /// <summary>The project CODE that already holds this drawing, or null
    /// when none does (or its register could not be read).</summary>
    public static string ProjectOwningDrawing(string path, string excludeProjectId)
    {
        string why;
        return ProjectOwningDrawing(path, excludeProjectId, out why);
    }

    public static string ProjectOwningDrawing(string path, string excludeProjectId, out string uncheckedNote)
    {
        uncheckedNote = null;
        // This returns the first project found to hold the drawing. Projects not reached before
        // that are never checked.
        if (string.IsNullOrEmpty(path)) return null;
        var unread = new System.Collections.Generic.List<string>();
        foreach (Project p in GetProjects())
        {
            if (p == null || p.Id == excludeProjectId) continue;
            // a project whose file is gone can't be read: it is reported
            // as unchecked, never counted as not holding the drawing
            string deadFile = ProjectFileOf(p.Id);
            // A project with a recorded file that no longer exists is reported as unread without
            // opening it.
            if (!string.IsNullOrEmpty(deadFile) && !System.IO.File.Exists(deadFile))
            { unread.Add(p.Code); continue; }
            string why;
            if (ProjectListsDrawing(p.Id, path, out why)) return p.Code;
            if (why != null) unread.Add(p.Code);
        }
        if (unread.Count > 0) uncheckedNote = string.Join(", ", unread.ToArray());
        return null;
    }

    /// <summary>
    /// Take a drawing out of every OTHER project's register, keeping the
    /// one given. Returns the displaced project CODES; a register that
    /// could not be READ, or still lists the drawing afterwards, lands in
    /// unread — said, never counted as displaced.
    /// </summary>
    public static List<string> LeaveOtherProjects(string keepProjectId, string path,
        out string unread)
    {
        unread = null;
        List<string> moved = new List<string>();
        if (string.IsNullOrEmpty(path)) return moved;
        EnsureCreated();
        List<string> unseen = new List<string>();
        foreach (Project p in GetProjects())
        {
            // The kept project is skipped by id. A null keep id skips none.
            if (p == null || p.Id == keepProjectId) continue;
            List<string> held = new List<string>();
            try
            // the register's ACTUAL text, never the drawing's current path:
            // a record is removed by what it STILL names
            {
                using (SqliteConnection con = OpenForProject(p.Id))
                using (var cmd = con.CreateCommand())
                {
                    cmd.CommandText = "SELECT path FROM project_drawings WHERE project_id=$p;";
                    cmd.Parameters.AddWithValue("$p", p.Id);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            string rp = r.IsDBNull(0) ? null : r.GetString(0);
                            // Every stored spelling that matches is collected, so variant rows for
                            // one file are all removed.
                            if (DrawingPath.Same(rp, path)) held.Add(rp);
                        }
                }
            }
            catch (Exception ex) { Fault.Note("Db.LeaveOtherProjects — " + p.Code, ex); unseen.Add(p.Code); continue; }
            // A register that doesn't list the drawing counts as neither moved nor unread.
            if (held.Count == 0) continue;
            // a register that still lists the drawing after the removal is
            // reported, never counted as taken off
            foreach (string hp in held) RemoveProjectDrawing(p.Id, hp);
            // The check is repeated after removal, so success is what the register now shows, not
            // what the delete reported.
            if (ProjectListsDrawing(p.Id, path)) unseen.Add(p.Code);
            else moved.Add(p.Code);
        }
        if (unseen.Count > 0) unread = string.Join(", ", unseen.ToArray());
        return moved;
    }

    /// <summary>
    /// A very common cause of a "missing" drawing is that it was registered by its full
    /// path and later moved or synced to another drive - the *text* path no longer
    /// resolves, though the file is right there. Re-point that project's own rows
    /// (its register entry and its sheets) at the path the file was actually found
    /// at, so the project is repaired rather than left to acquire a legacy ghost.
    /// </summary>
    public static void RelocateProjectDrawing(string projectId, string oldPath, string newPath)
    {
        if (string.IsNullOrEmpty(projectId) || string.IsNullOrWhiteSpace(oldPath) ||
            string.IsNullOrWhiteSpace(newPath)) return;
        EnsureCreated();
        using (SqliteConnection con = Open())
        {
            // Only rows whose stored path equals oldPath exactly are changed. Other spellings of
            // the same file are left alone.
            ExecParam(con, "UPDATE project_drawings SET path=$n WHERE project_id=$p AND path=$o;",
                "$n", newPath, "$p", projectId, "$o", oldPath);
            ExecParam(con, "UPDATE project_sheets SET path=$n WHERE project_id=$p AND path=$o;",
                "$n", newPath, "$p", projectId, "$o", oldPath);
        }
        TouchProject(projectId, "re-pointed " + System.IO.Path.GetFileName(newPath));
    }

    /// <summary>
    /// Re-point one project's sheets stored under <paramref name="oldPath"/> onto the
    /// drawing file at <paramref name="newPath"/>. The register entry is left as it is.
    /// Returns how many sheet rows were moved.
    /// </summary>
    public static int RepointSheets(string projectId, string oldPath, string newPath)
    {
        if (string.IsNullOrEmpty(projectId) || string.IsNullOrWhiteSpace(oldPath) ||
            string.IsNullOrWhiteSpace(newPath)) return 0;
        EnsureCreated();
        int moved;
        using (SqliteConnection con = Open())
        {
            // Unlike RelocateProjectDrawing, this leaves project_drawings untouched, and it only
            // touches the project when a sheet row actually moved.
            moved = ExecParamCount(con,
                "UPDATE project_sheets SET path=$n WHERE project_id=$p AND path=$o;",
                "$n", newPath, "$p", projectId, "$o", oldPath);
        }
        if (moved > 0)
            TouchProject(projectId, "sheets re-pointed to " + System.IO.Path.GetFileName(newPath));
        return moved;
    }
}
}
