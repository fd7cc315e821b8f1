/*
 * Works out what an issue is called, what its status cell says and which transmittal number and
 * set revision it carries, from two inputs: a Rules (name pattern, how construction revisions
 * count, status cells, ISO-code switch) and a Facts (stage, purpose, set rev, numbers, date).
 * Current merges the job's Naming with the office standard, and Plan reads the database and the
 * allocation caches to fill a Facts before the issue exists. Fill then turns the pattern into
 * text. After the revision row is saved, Keep records that issue's facts under its revision id and
 * moves the caches on. Meta and FactsOf read those facts back for history rows.
 */
namespace LandscapeSuite.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Text.RegularExpressions;
    using LandscapeSuite.Data;

    // The issue name. A ProjectRevision carries one free TEXT; what goes in
    // it is built from a pattern kept in Naming, where a construction
    // office's own convention belongs — and so is what the TRANSMITTAL is
    // called:
    //
    //     Tender Revision B     ·     J210-TR-014
    public static class IssueName
    {
        // What an issue is called while Naming says nothing. The short
        // form — "Rev" for "Revision" — is Short's.
        public const string DefaultPattern = "{Stage} Revision {Set Rev}";

        // The status cell while Naming says nothing for a purpose:
        // "FOR APPROVAL · S4".
        public const string DefaultStatus = "{PURPOSE} · {Purpose Code}";

        // The first construction issue's SHEET SET REV.
        public const string Numbers = "numbers";
        /// <summary>
        /// RulesOf sets FirstCon to this only on an exact match and to Numbers otherwise, and
        /// SetRevFor treats anything but this value as counting in numbers.
        /// </summary>
        public const string LettersRun = "letters";

        // ALLOCATION caches, never the truth about history — see Keep.
        // The set revision is counted separately for each stage.
        private const string SetRevHighKey  = "pj_issue_setrev_high_";
        /// <summary>
        /// A single key shared by every stage. Plan hands out its value plus one, and Keep only
        /// ever raises it.
        /// </summary>
        private const string TrHighKey      = "pj_transmittal_high";

        // The meaning of a history row that says nothing itself: SHEET SET
        // REV, stage code, transmittal number and the client reference the
        // issue was raised against. One job-scope setting per revision id —
        // no schema change, and a row that never had one reads as empty.
        private const string MetaKey        = "pj_issue_meta_";

        // The old built-in name — what Make falls back to when no pattern
        // carries "<n>", and so what NameOf gives when a pattern fills to
        // nothing.
        public const string LegacyPattern = "Issue <n>";

        /// <summary>
        /// The six part names Fill's switch recognises. Fill matches them ignoring case and spaces,
        /// so "{SetRev}" and "{set rev}" both fill as Set Rev.
        /// </summary>
        public static readonly string[] Parts = { "Stage", "Purpose", "Purpose Code", "Set Rev", "Number", "Date" };

        /// <summary>
        /// Purpose text paired with its ISO code. "A" is not used as written: CodeFor turns it into
        /// A1, A2… from the set revision.
        /// </summary>
        public static readonly string[][] Purposes =
        {
            new[] { "For Review & Comment", "S3" },
            new[] { "For Information", "S2" },
            new[] { "For Approval", "S4" },
            new[] { "For Construction", "A" },
        };

        /// <summary>
        /// Group 1 is the text between one pair of braces, with no brace inside, so "{Set Rev}"
        /// yields "Set Rev" and "{{x}}" matches only the inner "{x}".
        /// </summary>
        private static readonly Regex PartRx = new Regex(@"\{([^{}]+)\}", RegexOptions.CultureInvariant);

        public static string PurposeCode(string purpose)
        {
            // Trimmed and matched ignoring case, so " for approval " gives "S4". An unknown or
            // null purpose gives "".
            string p = (purpose ?? "").Trim();
            foreach (var row in Purposes)
                if (string.Equals(row[0], p, StringComparison.OrdinalIgnoreCase)) return row[1];
            return "";
        }

        public static Rules RulesOf(SheetSet.Naming nm)
        {
            var r = new Rules();
            if (nm == null) return r;
            // A pattern with no {Part} at all, such as "Issue", is ignored and DefaultPattern
            // stays.
            if (HasPart(nm.IssuePattern)) r.Pattern = nm.IssuePattern.Trim();
            r.FirstCon = nm.IssueFirstCon == LettersRun ? LettersRun : Numbers;
            // Blank cells are skipped, so StatusFor falls back to DefaultStatus for that purpose
            // rather than printing an empty cell.
            foreach (var kv in nm.IssueStatus)
                if (!string.IsNullOrWhiteSpace(kv.Value)) r.Status[kv.Key] = kv.Value;
            // The code is on only for exactly "on". Any other value, including empty, leaves it
            // off.
            r.Code = nm.IssueCode == "on";
            return r;
        }

        // The job's rules, with the office's status cells and ISO code where
        // the job says nothing of its own.
        public static Rules Merge(SheetSet.Naming job, SheetSet.Naming office)
        {
            // The pattern and FirstCon always come from the job alone. The office fills in status
            // cells and the code switch.
            var r = RulesOf(job);
            if (office == null) return r;
            foreach (var kv in office.IssueStatus)
            {
                if (string.IsNullOrWhiteSpace(kv.Value)) continue;
                // An office cell is used only where the job has no entry for that purpose, or a
                // blank one.
                if (job == null || !job.IssueStatus.ContainsKey(kv.Key) || string.IsNullOrWhiteSpace(job.IssueStatus[kv.Key]))
                    r.Status[kv.Key] = kv.Value;
            }
            // A job that says "off" keeps it off. Only an empty or null job setting lets the
            // office decide.
            if (job == null || string.IsNullOrEmpty(job.IssueCode)) r.Code = office.IssueCode == "on";
            return r;
        }

        public static Rules Current()
        {
            try
            {
                SheetSet.OfficeStd office = null;
                // An office standard that fails to load is treated as absent, so the job's own
                // rules still come through.
                try { office = SheetSet.LoadOffice(); } catch { office = null; }
                return Merge(SheetSet.LoadNaming(), office != null ? office.Nm : null);
            }
            catch (Exception ex)
            {
                Fault.Note("IssueName.Current", ex);
                // Any other failure is logged, and the built-in defaults are used.
                return new Rules();
            }
        }

        public static Rules Office()
        {
            try
            {
                var office = SheetSet.LoadOffice();
                // Null means there is no office standard, or it could not be read. This is
                // different from default rules.
                return office == null ? null : RulesOf(office.Nm);
            }
            catch { return null; }
        }

        // What a job's rules carry that the office's don't, a line each.
        public static List<string> Differences(Rules job, Rules office)
        {
            var diff = new List<string>();
            // With either side missing there is nothing to compare, so the list is empty.
            if (job == null || office == null) return diff;
            if (!string.Equals(job.Pattern, office.Pattern, StringComparison.Ordinal)) diff.Add("the name is " + job.Pattern + " (the office's: " + office.Pattern + ")");
            if (job.FirstCon != office.FirstCon) diff.Add("the first construction issue counts in " + (job.FirstCon == LettersRun ? LettersRun : Numbers) + " (the office's: " + (office.FirstCon == LettersRun ? LettersRun : Numbers) + ")");
            foreach (var row in Purposes)
            {
                // StatusFor is compared, not the raw dictionaries, so a blank cell and a missing
                // one both read as DefaultStatus and do not count as different.
                var a = job.StatusFor(row[0]);
                var b = office.StatusFor(row[0]);
                if (!string.Equals(a, b, StringComparison.Ordinal)) diff.Add("the status cell " + row[0] + " is \"" + a + "\" (the office's: \"" + b + "\")");
            }
            if (job.Code != office.Code) diff.Add("the ISO code is " + (job.Code ? "on" : "off") + " (the office's: " + (office.Code ? "on" : "off") + ")");
            return diff;
        }

        public static bool HasPart(string text) { return !string.IsNullOrEmpty(text) && PartRx.IsMatch(text); }

        // Fills each {Part} of a pattern. A part written in capitals alone
        // fills in capitals; a part it does not know is left as written.
        // Separators left dangling at either end by an empty part go.
        public static string Fill(string pattern, Facts f)
        {
            if (string.IsNullOrEmpty(pattern)) return "";
            f = f ?? new Facts();
            string s = PartRx.Replace(pattern, m =>
            {
                string part = m.Groups[1].Value;
                string v;
                // Spaces are removed and the text lowercased before matching, so the same part
                // name can be written in any case or spacing.
                switch (part.Replace(" ", "").ToLowerInvariant())
                {
                    case "stage": v = f.Stage ?? ""; break;
                    case "purpose": v = f.Purpose ?? ""; break;
                    // The code goes through CodeFor, so a For Construction issue at set rev "0"
                    // fills as "A1", not "A".
                    case "purposecode": v = CodeFor(f.PurposeCode, f.SetRev); break;
                    case "setrev": v = f.SetRev ?? ""; break;
                    // Zero or a negative number fills as empty, so the separator trimming below
                    // can drop what it leaves behind.
                    case "number": v = f.Number > 0 ? f.Number.ToString(CultureInfo.InvariantCulture) : ""; break;
                    case "date": v = f.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); break;
                    // An unknown part keeps its braces and text, e.g. "{Client}" stays "{Client}".
                    default: return m.Value;
                }
                // Only letters are weighed, and spaces count for neither. So "{PURPOSE CODE}" is
                // upper-cased, while "{Purpose Code}" is filled as given.
                bool upper = false, lower = false;
                foreach (char ch in part)
                {
                    if (char.IsUpper(ch)) upper = true;
                    else if (char.IsLower(ch)) lower = true;
                }
                return upper && !lower ? v.ToUpperInvariant() : v;
            });
            s = Regex.Replace(s, @"\s{2,}", " ").Trim();
            // Example: "{Stage} · {Set Rev}" with an empty set rev fills to "Tender · ", and this
            // removes the trailing " · " to give "Tender". Separators in the middle are kept.
            s = Regex.Replace(s, @"(\s*[·\-–]\s*)+$", "").Trim();
            s = Regex.Replace(s, @"^(\s*[·\-–]\s*)+", "").Trim();
            return s;
        }

        // "A" — For Construction — counts with the set: A1 for the first.
        public static string CodeFor(string code, string setRev)
        {
            // Any code other than "A" is returned as given, including "".
            if (!string.Equals((code ?? "").Trim(), "A", StringComparison.OrdinalIgnoreCase)) return code ?? "";
            string rev = (setRev ?? "").Trim();
            int n;
            // A numeric set rev counts from one: "0" gives A1 and "2" gives A3.
            if (int.TryParse(rev, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 0)
                return "A" + (n + 1).ToString(CultureInfo.InvariantCulture);
            // A letter is turned into a number by SheetRevs.Value. Anything else, such as an empty
            // rev, falls to the floor of 1, giving A1.
            int v = SheetRevs.IsLetter(rev) ? SheetRevs.Value(rev) : 0;
            return "A" + Math.Max(1, v).ToString(CultureInfo.InvariantCulture);
        }

        public static string Short(string name)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            // Whole words only: "Tender Revision B" becomes "Tender Rev B", while "Revisions" is
            // left as it is.
            return Regex.Replace(name, @"\bRevision\b", "Rev", RegexOptions.CultureInvariant);
        }

        public static string TransmittalOf(string job, int n)
        {
            // "J210" and 14 give "J210-TR-014", and a blank job gives "TR-014". The format pads to
            // three digits but does not cut, so 1000 gives "J210-TR-1000".
            return (string.IsNullOrWhiteSpace(job) ? "TR" : job.Trim() + "-TR") + "-" + n.ToString("000", CultureInfo.InvariantCulture);
        }

        public static bool IsConstruction(string stage, string code)
        {
            // A stage code of exactly "00" marks construction whatever the stage is called.
            if (string.Equals((code ?? "").Trim(), "00", StringComparison.Ordinal)) return true;
            return string.Equals((stage ?? "").Trim(), "Construction", StringComparison.OrdinalIgnoreCase);
        }

        public static string SetRevFor(int index, bool construction, string firstCon)
        {
            if (index < 0) index = 0;
            // Numbers count from zero, so the first construction issue (index 0) is "0" and the
            // next is "1".
            if (construction && firstCon != LettersRun) return index.ToString(CultureInfo.InvariantCulture);
            // The letter run is one-based, so index 0 asks SheetRevs.Letters for its first letter.
            return SheetRevs.Letters(index + 1);
        }

        // How many issues the stage already has — never fewer than the
        // allocation cache says were handed out.
        public static int IndexInStage(IEnumerable<ProjectRevision> revs, string stage, int high)
        {
            int n = 0;
            string want = (stage ?? "").Trim();
            foreach (var r in revs ?? new ProjectRevision[0])
                if (r != null && r.IssueNo > 0 && string.Equals((r.Stage ?? "").Trim(), want, StringComparison.OrdinalIgnoreCase)) n++;
            // Example: Tender shows two issues in history, but the cache says three were handed
            // out, so the index is 3 and no revision is given out twice after a row is removed.
            return Math.Max(n, high);
        }

        public static string NameOf(Rules r, Facts f)
        {
            string name = Fill((r ?? new Rules()).Pattern, f);
            // A pattern that fills to nothing falls back to Make. Number 7 gives "Issue 7".
            return name.Length > 0 ? name : Make(f != null ? f.Number : 0);
        }

        public static string StatusCell(Rules r, Facts f)
        {
            r = r ?? new Rules();
            f = f ?? new Facts();
            string cell = r.StatusFor(f.Purpose);
            // Finds a {Purpose Code} part written with any case or spacing, so the code is not
            // appended a second time.
            bool hasCode = Regex.IsMatch(cell ?? "", @"\{\s*purpose\s*code\s*\}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!r.Code)
            {
                // With the code off, a cell without parts is plain text and is used as is.
                if (!HasPart(cell)) return cell.Trim();
                var bare = new Facts
                {
                    Stage = f.Stage, StageCode = f.StageCode, Purpose = f.Purpose, PurposeCode = "", SetRev = f.SetRev,
                    Job = f.Job, Number = f.Number, Transmittal = f.Transmittal, Date = f.Date, Name = f.Name
                };
                // Filling with a blank purpose code drops the code: the default "{PURPOSE} ·
                // {Purpose Code}" becomes "FOR APPROVAL · ", and Fill trims that to "FOR
                // APPROVAL".
                string s = Fill(cell, bare);
                // If dropping the code empties the cell, for example a cell that is only "{Purpose
                // Code}", the full fill is used instead.
                return s.Length > 0 ? s : Fill(cell, f);
            }
            string text = HasPart(cell) ? Fill(cell, f) : cell.Trim();
            string code = CodeFor(f.PurposeCode, f.SetRev);
            if (hasCode || code.Length == 0) return text;
            // Example: cell "{PURPOSE}", For Construction at set rev "0", code on: "FOR
            // CONSTRUCTION · A1".
            return text.Length > 0 ? text + " · " + code : code;
        }

        private static string StageKey(string stage)
        {
            var b = new StringBuilder();
            // Every character that is not a letter or digit becomes '_', so "Detailed Design" keys
            // as "detailed_design". A blank stage keys as "none".
            foreach (char ch in (stage ?? "").Trim().ToLowerInvariant())
                b.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return b.Length == 0 ? "none" : b.ToString();
        }

        private static int IntSetting(string key)
        {
            try
            {
                int n;
                // A missing, unparsable or unreadable setting counts as 0.
                return int.TryParse(Db.GetSetting(key) ?? "", NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : 0;
            }
            catch { return 0; }
        }

        // What the next issue of a project will be, before it is made.
        public static Facts Plan(string projectId, string purpose, Rules rules = null, string setLetter = null)
        {
            // Date, purpose and code are set before anything that can fail, so even a failed plan
            // can still name the issue.
            var f = new Facts { Purpose = purpose ?? "", PurposeCode = PurposeCode(purpose), Date = DateTime.Today };
            rules = rules ?? Current();
            try
            {
                f.Number = Db.NextIssueNumber(projectId);
                f.Stage = Db.CurrentStage(projectId) ?? "";
                // a stage without a code simply goes without one
                try
                {
                    var codes = SheetSet.LoadNaming().StageCodes;
                    string code;
                    if (codes != null && f.Stage.Length > 0 && codes.TryGetValue(f.Stage, out code)) f.StageCode = code ?? "";
                }
                catch { }
                var p = Db.GetCurrentProject();
                // The job word is filled only when the project being planned is the current one.
                // Otherwise it is blank, and the transmittal reads "TR-…".
                f.Job = p != null && string.Equals(p.Id, projectId, StringComparison.Ordinal) ? JobWord(p) : "";
                // Existing issues in the stage become the new issue's zero-based index: a stage
                // with two issues plans index 2.
                int index = IndexInStage(Db.GetRevisions(projectId), f.Stage, IntSetting(SetRevHighKey + StageKey(f.Stage)));
                // A letter given by the caller overrides the count and is upper-cased.
                f.SetRev = !string.IsNullOrWhiteSpace(setLetter)
                    ? setLetter.Trim().ToUpperInvariant()
                    : SetRevFor(index, IsConstruction(f.Stage, f.StageCode), rules.FirstCon);
                // A negative cached value counts as 0, so the first transmittal is 1.
                f.Transmittal = Math.Max(IntSetting(TrHighKey), 0) + 1;
            }
            catch (Exception ex)
            {
                Fault.Note("IssueName.Plan", ex);
                // After a failure, later fields keep their defaults, and the number is at least 1
                // so the name is never "Issue 0".
                if (f.Number <= 0) f.Number = 1;
            }
            f.Name = NameOf(rules, f);
            return f;
        }

        public static string JobWord(Project p)
        {
            if (p == null) return "";
            // The project's own code wins. Otherwise ProjectHomes.Word supplies the word, and a
            // failure there gives "".
            if (!string.IsNullOrWhiteSpace(p.Code)) return p.Code.Trim();
            try { return ProjectHomes.Word(p); } catch { return ""; }
        }

        // Records what an issue went out with, and moves the allocation
        // caches on past it.
        public static void Keep(string revisionId, Facts f, string clientRef)
        {
            if (string.IsNullOrEmpty(revisionId) || f == null) return;
            try
            {
                var b = new StringBuilder("{");
                // "tr" holds the formatted TransmittalNo, e.g. "J210-TR-014", not the bare number.
                Json.Prop(b, "setrev", f.SetRev ?? "", true);
                Json.Prop(b, "stagecode", f.StageCode ?? "", true);
                Json.Prop(b, "tr", f.TransmittalNo, true);
                Json.Prop(b, "client", (clientRef ?? "").Trim(), false);
                b.Append('}');
                Db.SetSetting(MetaKey + revisionId, b.ToString());

                var p = Db.GetCurrentProject();
                // Counted with no cache floor and after the revision row exists. Example: Tender
                // had two issues, so Plan used index 2; with the new row saved the count is 3,
                // which the next Plan starts from. The count uses the current project's revisions.
                int index = p == null ? 0 : IndexInStage(Db.GetRevisions(p.Id), f.Stage, 0);
                string key = SetRevHighKey + StageKey(f.Stage);
                // The caches only ever go up, so an older or repeated Keep cannot lower them.
                if (index > IntSetting(key)) Db.SetSetting(key, index.ToString(CultureInfo.InvariantCulture));
                if (f.Transmittal > IntSetting(TrHighKey)) Db.SetSetting(TrHighKey, f.Transmittal.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // The metadata may already be written when a cache update fails, so the note names
                // the issue.
                Fault.Note("IssueName.Keep — " + f.Name + " went out, but what it went out with was not kept", ex);
            }
        }

        public static Dictionary<string, string> Meta(string revisionId)
        {
            // All four keys are always present and default to "", so callers can index them
            // without checking.
            var meta = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "setrev", "" }, { "stagecode", "" }, { "tr", "" }, { "client", "" }
            };
            if (string.IsNullOrEmpty(revisionId)) return meta;
            try
            {
                string text = Db.GetSetting(MetaKey + revisionId);
                if (string.IsNullOrWhiteSpace(text)) return meta;
                var root = Json.Parse(text);
                foreach (var key in new[] { "setrev", "stagecode", "tr", "client" })
                {
                    var node = root[key];
                    // Keys missing from the stored text stay "". A parse failure leaves whatever
                    // had been read so far.
                    if (node != null) meta[key] = node.AsString ?? "";
                }
            }
            catch (Exception ex) { Fault.Note("IssueName.Meta", ex); }
            return meta;
        }

        public static Facts FactsOf(ProjectRevision r)
        {
            var f = new Facts();
            if (r == null) return f;
            f.Stage = r.Stage ?? "";
            f.Purpose = r.Purpose ?? "";
            f.PurposeCode = PurposeCode(r.Purpose);
            f.Number = r.IssueNo;
            f.Name = r.IssueName ?? "";
            DateTime d;
            // A date not written exactly as yyyy-MM-dd leaves the Facts default of today.
            if (DateTime.TryParseExact((r.Date ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) f.Date = d;
            var meta = Meta(r.Id);
            f.SetRev = meta["setrev"];
            // Transmittal and Job are not restored here, so TransmittalNo of these facts is "".
            f.StageCode = meta["stagecode"];
            return f;
        }

        public static string TransmittalLine(Facts f, int sheets, string clientRef, bool withPurpose = true)
        {
            if (f == null) return "";
            var b = new StringBuilder();
            if (f.Transmittal > 0) b.Append(f.TransmittalNo).Append(" · ");
            // Example: "J210-TR-014 · Tender Rev B · 12 sheets · For Approval". One sheet drops
            // the "s", and a zero transmittal drops the leading part.
            b.Append(f.ShortName).Append(" · ").Append(sheets).Append(" sheet").Append(sheets == 1 ? "" : "s");
            if (withPurpose && !string.IsNullOrEmpty(f.Purpose)) b.Append(" · ").Append(f.Purpose);
            if (!string.IsNullOrWhiteSpace(clientRef)) b.Append('\n').Append("Client Ref. ").Append(clientRef.Trim());
            return b.ToString();
        }

        public static string RecordLines(Facts f, int sheets, int setCount, string clientRef)
        {
            if (f == null) return "";
            var b = new StringBuilder();
            if (!string.IsNullOrEmpty(f.Purpose))
                b.Append(f.Purpose).Append(f.PurposeCode.Length > 0 ? " (" + f.PurposeCode + ")" : "").Append(" · ");
            // The plural follows the set count, not the issued count: "5 of 12 sheets", but "1 of
            // 1 sheet".
            b.Append(sheets).Append(" of ").Append(setCount).Append(" sheet").Append(setCount == 1 ? "" : "s").Append('\n');
            // A missing transmittal or client reference shows as "—", so the second line always
            // has both fields.
            b.Append("Transmittal ").Append(f.Transmittal > 0 ? f.TransmittalNo : "—")
             .Append(" · Client Ref. ").Append(string.IsNullOrWhiteSpace(clientRef) ? "—" : clientRef.Trim());
            return b.ToString();
        }

        public static string WindowTitle(string name, bool own, bool partial)
        {
            string title = string.IsNullOrWhiteSpace(name) ? "Issue" : name.Trim();
            // When own is false, the title is marked " · Partial" or " · Full Set".
            return own ? title : title + (partial ? " · Partial" : " · Full Set");
        }

        public static string RecordTail(string pdfFile, string note)
        {
            var bits = new List<string>();
            if (!string.IsNullOrWhiteSpace(pdfFile)) bits.Add("PDF " + pdfFile.Trim());
            if (!string.IsNullOrWhiteSpace(note)) bits.Add("Note: " + note.Trim());
            // Empty when there is neither a PDF nor a note, so nothing is appended to the record.
            return bits.Count == 0 ? "" : "Written by Issue · " + string.Join(" · ", bits.ToArray());
        }

        // The naming dialog's preview: this issue, and what a tender and a
        // construction issue would be called after it.
        public static string ExampleLine(Rules rules, Facts f)
        {
            rules = rules ?? new Rules();
            f = f ?? new Facts();
            // Both samples start their stage at index 0 and are numbered after this issue, so the
            // preview shows how FirstCon makes the first construction set rev "0" or a letter.
            var tender = new Facts
            {
                Stage = "Tender", SetRev = SetRevFor(0, false, rules.FirstCon), Purpose = "For Approval", PurposeCode = "S4",
                Number = f.Number + 1, Date = f.Date
            };
            var con = new Facts
            {
                Stage = "Construction", SetRev = SetRevFor(0, true, rules.FirstCon), Purpose = "For Construction", PurposeCode = "A",
                Number = f.Number + 2, Date = f.Date
            };
            return "Issue " + f.Number.ToString(CultureInfo.InvariantCulture) + " will be called: " + f.Name
                + "  ·  short: " + f.ShortName
                + "  ·  later: " + NameOf(rules, tender) + " · " + NameOf(rules, con)
                + (f.Transmittal > 0 ? "  ·  transmittal " + f.TransmittalNo : "")
                + (string.IsNullOrEmpty(f.Stage) ? "  ·  the project has no stage yet" : "");
        }

        public static string Make(int n, string pattern = null)
        {
            // A pattern without "<n>" is ignored: Make(7, "Rev") still gives "Issue 7".
            string p = string.IsNullOrWhiteSpace(pattern) || !pattern.Contains("<n>") ? LegacyPattern : pattern;
            return p.Replace("<n>", n.ToString(CultureInfo.InvariantCulture));
        }

        // Whether a text is an issue's name rather than a bare revision
        // ("Rev B", "B", "—").
        public static bool IsName(string words)
        {
            string w = (words ?? "").Trim();
            if (w.Length == 0 || w == "—") return false;
            // "Rev …" texts are bare revisions, not names.
            if (w.StartsWith("Rev ", StringComparison.OrdinalIgnoreCase)) return false;
            // Only the words before the first '·' are weighed, so "Tender Revision B · S4" judges
            // "Tender Revision B".
            var head = w.Split('·')[0].Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (head.Length == 0) return false;
            // Two or more words make a name. A single word is a name unless SheetRevs.IsLetter
            // takes it for a revision letter.
            return head.Length > 1 || !SheetRevs.IsLetter(head[0]);
        }

        public static string Next(string projectId, string purpose, out int n)
        {
            // Plans with Current rules and no set letter, and returns the planned number through
            // n.
            var f = Plan(projectId, purpose);
            n = f.Number;
            return f.Name;
        }

        // The purpose of the latest revision, else "For Approval".
        public static string Next(string projectId, out int n)
        {
            string purpose = "For Approval";
            try
            {
                var revs = Db.GetRevisions(projectId);
                // The purpose is taken from the first row Db.GetRevisions returns. An empty list,
                // or a failure, keeps "For Approval".
                if (revs.Count > 0 && !string.IsNullOrEmpty(revs[0].Purpose)) purpose = revs[0].Purpose;
            }
            catch { }
            return Next(projectId, purpose, out n);
        }

        /// <summary>
        /// Defaults describe a job with no naming settings: DefaultPattern, numbers for
        /// construction, no status cells and the code off.
        /// </summary>
        public sealed class Rules
        {
            public string Pattern = DefaultPattern;
            public string FirstCon = Numbers;
            /// <summary>
            /// Purpose keys are matched ignoring case, so "for approval" finds the "For Approval"
            /// cell.
            /// </summary>
            public Dictionary<string, string> Status = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public bool Code;

            public string StatusFor(string purpose)
            {
                string s;
                // A null, unknown or blank purpose falls back to DefaultStatus, and the purpose is
                // trimmed before the lookup.
                if (purpose == null || !Status.TryGetValue(purpose.Trim(), out s) || string.IsNullOrWhiteSpace(s)) return DefaultStatus;
                return s;
            }
        }

        /// <summary>
        /// The inputs Fill and the record lines read. Number and Transmittal at 0 mean "none": the
        /// number fills as empty and TransmittalNo is "".
        /// </summary>
        public sealed class Facts
        {
            public string Stage = "";
            public string StageCode = "";
            public string Purpose = "";
            public string PurposeCode = "";
            public string SetRev = "";
            public string Job = "";
            public int Number;
            public int Transmittal;
            public DateTime Date = DateTime.Today;
            public string Name = "";

            /// <summary>
            /// Formatted through TransmittalOf using Job, so facts with a blank job give "TR-nnn".
            /// </summary>
            public string TransmittalNo { get { return Transmittal <= 0 ? "" : TransmittalOf(Job, Transmittal); } }
            public string ShortName { get { return Short(Name); } }
        }
    }
}
