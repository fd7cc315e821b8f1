using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Data;

// Pure helpers the manager keeps no view state for, kept apart from the form so every rule that is
// mostly arithmetic is checked without the dialog.
namespace LandscapeSuite.Core
{
    // The save/discard rule of the Info page, kept apart from the form so it is checked without it.
    // The form lists what has been typed but not saved, and the foot words what was last saved.
    public sealed class InfoSaveRule
    {
        private readonly List<string> _changed = new List<string>();
        public IList<string> Changed { get { return _changed.AsReadOnly(); } }
        // The words the last save took, and what undoes that save.
        public string Said;
        public System.Action Undo;
        public int Count { get { return _changed.Count; } }

        public void Touched(string what, bool on)
        {
            if (string.IsNullOrEmpty(what)) return;
            // A field is listed once however often it is touched, and in the order first touched,
            // which is the order the foot lists them.
            if (on) { if (!_changed.Contains(what)) _changed.Add(what); }
            else _changed.Remove(what);
        }
        // What a successful save does to the foot: words about the save that worked, and the
        // one thing that undoes it.
        public void Act(string said, System.Action undo) { Said = said; Undo = undo; }
        // Put Back: runs the undo of the save just written, once.
        public bool PutBack()
        {
            var undo = Undo;
            if (undo == null) return false;
            // Cleared before running, so a second Put Back, or one from inside the undo itself,
            // does nothing.
            Undo = null;
            undo();
            // The foot reports the put-back even though the list of unsaved changes is left as it
            // was.
            Said = "Put back · saved";
            return true;
        }

        // A save that worked: nothing is left unsaved and there is nothing to put back.
        public void Saved(string said)
        {
            _changed.Clear();
            Said = said;
            Undo = null;
        }

        /// <summary>
        /// Clear drops the unsaved list but keeps the last save's words and its undo, unlike Saved.
        /// </summary>
        public void Clear() { _changed.Clear(); }

        // The foot's words: the last save, then what is not saved yet, else the idle words.
        public string Foot(string idle)
        {
            var words = new List<string>();
            if (!string.IsNullOrEmpty(Said)) words.Add(Said);
            if (_changed.Count > 0) words.Add(_changed.Count.ToString() + " not saved · " + string.Join(", ", _changed.ToArray()));
            // The idle words show only when there is neither a save to report nor anything
            // unsaved.
            if (words.Count == 0) words.Add(idle ?? "Everything is saved");
            return string.Join(" · ", words.ToArray());
        }

        // The Save button's caption, counting the changes once there is more than one.
        public string SaveWord
        {
            // One change or none still reads just "Save"; three read "Save 3 Changes".
            get { return _changed.Count <= 1 ? "Save" : "Save " + _changed.Count.ToString() + " Changes"; }
        }
    }
    // The sheet number's part chips, split from the form so they are checked without it.
    public static class NumberParts
    {
        public sealed class Part
        {
            public string Key;     // the field id; "text" or "sep" for a fixed text part
            public string Label;   // what the part says in this project
            public string Text;    // the part's value
            public bool Fixed;     // the part is not typed here
            public bool Sep;       // a one-character separator between parts
        }
        // The cards' labels
        public static string LabelOf(string field)
        {
            switch ((field ?? "").ToLowerInvariant())
            {
                case "no": return "Project Number";
                case "originator": return "Originator";
                case "discipline": return "Discipline";
                case "client": return "Client Code";
                case "site": return "Site";
                case "volume": return "Volume";
                case "code": return "Project Code";
                case "category": return "Category";
                case "sequence": return "Sheet";
                // A sheet's level, beside its number, so a number shared by two levels can say which it is
                case "level": return "Level";
                case "stage": return "Stage";
                case "cut": return "Cut";
                // A key plan's zone letter
                case "zone": return "Zone";
                case "drawing": return "Area";
                case "date": return "Date";
                case "text": return "Fixed Text";
                case "plan": return "Plan Name";
                case "number": return "Sheet Number";
                default: return "Fixed Text";
            }
        }
        // The other name a card goes by, or null when it has none.
        public static string NameOf(string field)
        {
            switch ((field ?? "").ToLowerInvariant())
            {
                case "originator": return "Consultant";
                case "discipline": return "Type";
                case "client": return "Client";
                case "site": return "Location";
                case "volume": return "Part";
                default: return null;
            }
        }
        // The hover words for each part; unknown keys print nothing
        public static string Help(string key)
        {
            switch ((key ?? "").ToLowerInvariant())
            {
                case "no": return "The office's own number for the project, as it is filed: usually the year and a serial (2505, the 5th of 2025).";
                case "originator": return "The company whose drawing it is. Printed in every sheet number; the name prints on the title block.";
                case "discipline": return "What the drawing is about, not who made it. We only draw landscape: one value, whatever this project calls it.";
                case "client": return "The client's short code, only when their convention asks for it.";
                case "site": return "Only when one project is built in more than one place. One place, however big: leave it.";
                case "volume": return "When one big site is split into parts with their own sheets. One part: leave it.";
                case "code": return "The short name the suite knows the project by. Change it from the code beside the name.";
                case "category": return "From each sheet's own category: its digit from this project's category table.";
                case "sequence": return "Each sheet's running number, given as the sheet joins and kept once issued.";
                case "level": return "The floor the sheet shows: the default prints unless the sheet's row says otherwise.";
                case "stage": return "The stage the project is in, as a code from this project's stage table.";
                case "cut": return "The sheet's rectangle on the key plan: a position, never typed.";
                case "zone": return "The zone letter of the sheet's cut, when the key plan has zones.";
                case "drawing": return "The part of the site the drawing file covers, typed once per drawing.";
                case "date": return "The issue date of the sheet, filled at the issue.";
                case "text": return "Fixed in the pattern: every sheet prints it. Change the Pattern… opens Set Up the Set ▸ The Numbers.";
                default: return "";
            }
        }

        // The pieces a pattern names, in its order: a project-field piece reads its typed code, falling
        // back to the caller when none is typed; fixed text is text, and the rest come from the caller
        public static List<Part> Build(IList<SheetSet.Seg> title, IDictionary<string, string> codes, Func<SheetSet.Seg, string> other)
        {
            var p = new List<Part>();
            if (title == null) return p;
            foreach (var s in title)
            {
                if (s == null) continue;
                if (s.K == "text")
                {
                    // A single non-alphanumeric character is a separator; "DRW", "DRG" or "DWG" reads
                    // as a Document and the rest as fixed text
                    var t = s.V ?? "";
                    // Empty fixed text adds no part, keeping Join free of empty chips.
                    if (t.Length == 0) continue;
                    // Only one character that is neither letter nor digit is a separator, so "-"
                    // is a separator but "--" or "A" is fixed text.
                    if (t.Length == 1 && !char.IsLetterOrDigit(t[0])) p.Add(new Part { Key = "sep", Label = "", Text = t, Fixed = true, Sep = true });
                    else { var up = t.Trim().ToUpperInvariant(); p.Add(new Part { Key = "text", Label = up == "DRW" || up == "DRG" || up == "DWG" ? "Document" : "Fixed Text", Text = t, Fixed = true }); }
                }
                else if (s.K == "project")
                {
                    // A project segment naming no field is read as the project code.
                    var f = (s.F ?? "code").ToLowerInvariant();
                    string v = null;
                    // Only a typed field is looked up in codes; "code" always comes from the
                    // caller, and is Fixed, so it is never typed on the form.
                    if (f != "code" && codes != null) codes.TryGetValue(f, out v);
                    // An empty typed value also falls back to the caller, so a blank code never
                    // prints as a gap.
                    if (f == "code" || string.IsNullOrEmpty(v)) v = other == null ? "" : (other(s) ?? "");
                    p.Add(new Part { Key = f, Label = LabelOf(f), Text = v, Fixed = f == "code" });
                }
                else p.Add(new Part { Key = s.K, Label = LabelOf(s.K), Text = other == null ? "" : (other(s) ?? ""), Fixed = true });
            }
            return p;
        }
        // The number the parts make: every part's text in order, separators included
        public static string Join(IList<Part> parts)
        {
            var b = new System.Text.StringBuilder();
            if (parts != null) foreach (var p in parts) b.Append(p.Text ?? "");
            return b.ToString();
        }
        // The project fields that are typed per project
        public static readonly string[] Typed = { "no", "originator", "discipline", "client", "site", "volume" };

        // The typed fields the parts no longer hold
        public static List<string> Kept(IList<Part> parts)
        {
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys are matched ignoring case, so a part keyed "No" still counts as holding "no".
            if (parts != null) foreach (var p in parts) have.Add(p.Key);
            var keep = new List<string>();
            // Kept keeps Typed's order, so the result is stable whatever order the parts came in.
            foreach (var k in Typed) if (!have.Contains(k)) keep.Add(k);
            return keep;
        }
    }

    // The Info page's stage timeline, split from the form so its working is checked with no
    // database open. Each stage's started/completed stamp decides where the project stands.
    public static class StageLine
    {
        public enum State { Done, Current, Next, Todo }
        public sealed class Station
        {
            public string Name;       // the project's own stage name
            public State State;       // decided by the stage's own dates, never the clock
            public string Dates;      // the dates in words; empty for stages not begun
        }

        private static DateTime? Day(string iso)
        {
            DateTime d;
            // Only an exact yyyy-MM-dd date parses; anything else is null, and Short then shows
            // the text as stored.
            return DateTime.TryParseExact((iso ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
        }

        // The date as the timeline reads it back, done without the culture
        private static string Short(string iso) { var d = Day(iso); return d.HasValue ? d.Value.ToString("d MMM", CultureInfo.InvariantCulture) : (iso ?? ""); }

        // The position a project is standing at: the last stage with a start and no completion, or -1
        // when there is none
        public static int Current(IList<LandscapeSuite.Data.ProjectStage> stages)
        {
            var now = -1;
            if (stages == null) return now;
            for (var i = 0; i < Db.StageNames.Length; i++)
            {
                var s = Of(stages, Db.StageNames[i]);
                // No break: the last underway stage wins, so with stages 1 and 3 both started and
                // not completed the project stands at 3.
                if (s != null && !string.IsNullOrWhiteSpace(s.Started) && string.IsNullOrWhiteSpace(s.Completed)) now = i;
            }
            return now;
        }

        // The stage Move Forward would start: the one after the current one, else the one after the
        // last completed stage, and -1 for a project whose last stage is done
        public static int Next(IList<LandscapeSuite.Data.ProjectStage> stages)
        {
            var now = Current(stages);
            // An underway last stage gives -1, since there is nothing after it to start.
            if (now >= 0) return now + 1 >= Db.StageNames.Length ? -1 : now + 1;
            var done = -1;
            for (var i = 0; i < Db.StageNames.Length; i++)
            {
                var s = Of(stages, Db.StageNames[i]);
                if (s != null && !string.IsNullOrWhiteSpace(s.Completed)) done = i;
            }
            // With no underway stage this steps past the highest completed stage, even when
            // earlier ones are blank; nothing completed gives done = -1, so Next is stage 0.
            return done + 1 >= Db.StageNames.Length ? -1 : done + 1;
        }

        public static LandscapeSuite.Data.ProjectStage Of(IList<LandscapeSuite.Data.ProjectStage> stages, string name)
        {
            if (stages == null) return null;
            foreach (var s in stages) if (s != null && string.Equals(s.Stage, name, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }

        public static List<Station> Build(IList<LandscapeSuite.Data.ProjectStage> stages)
        {
            var now = Current(stages); var next = Next(stages);
            var list = new List<Station>();
            for (var i = 0; i < Db.StageNames.Length; i++)
            {
                var x = Db.StageNames[i];
                var s = Of(stages, x);
                var done = s != null && !string.IsNullOrWhiteSpace(s.Started) && !string.IsNullOrWhiteSpace(s.Completed);
                var st = new Station { Name = x, Dates = "" };
                // A current stage always has a row with a start, so s is not null here; the
                // current test comes first so its "since" wording wins.
                if (i == now) { st.State = State.Current; st.Dates = "since " + Short(s.Started); }
                else if (done) { st.State = State.Done; st.Dates = Short(s.Started) + " – " + Short(s.Completed); }
                else if (i == next) st.State = State.Next;
                else st.State = State.Todo;
                list.Add(st);
            }
            return list;
        }

        // “2 weeks in” against the date a stage began, counted by the day
        public static string In(string startedIso, DateTime today)
        {
            var d = Day(startedIso);
            if (!d.HasValue) return "";
            // Rounding after taking both dates' Date parts keeps whole days, so a start 9 days ago
            // gives "1 week in" and 14 days gives "2 weeks in".
            var days = (int)Math.Round((today.Date - d.Value.Date).TotalDays);
            // A start date in the future also reads "from today" rather than a negative count.
            if (days <= 0) return "from today";
            if (days < 7) return days.ToString() + " day" + (days == 1 ? "" : "s") + " in";
            var weeks = days / 7;
            return weeks.ToString() + " week" + (weeks == 1 ? "" : "s") + " in";
        }

        // The working copy a dialog edits: new rows, so Cancel leaves the project untouched
        public static List<LandscapeSuite.Data.ProjectStage> Copy(IList<LandscapeSuite.Data.ProjectStage> stages)
        {
            var o = new List<LandscapeSuite.Data.ProjectStage>();
            // Nulls become empty strings in the copy, so the dialog's checks and the write see no
            // null dates.
            if (stages != null) foreach (var s in stages) if (s != null) o.Add(new LandscapeSuite.Data.ProjectStage { Stage = s.Stage, Sort = s.Sort, Started = s.Started ?? "", Completed = s.Completed ?? "", Note = s.Note ?? "" });
            return o;
        }

        // Writes every stage row of the project
        public static void Write(string projectId, IList<LandscapeSuite.Data.ProjectStage> stages)
        {
            if (string.IsNullOrEmpty(projectId) || stages == null) return;
            // Every row is written, unchanged ones included, with nulls stored as empty strings.
            foreach (var s in stages) if (s != null) Db.SetStage(projectId, s.Stage, s.Started ?? "", s.Completed ?? "", s.Note ?? "");
        }

        // Move the project to one of the stages, in memory: an underway stage before the new one is
        // finished today, the new one is underway, and an underway stage after it loses its start
        public static void Move(IList<LandscapeSuite.Data.ProjectStage> stages, int to, string today)
        {
            if (stages == null || to < 0 || to >= Db.StageNames.Length) return;
            for (var i = 0; i < Db.StageNames.Length; i++)
            {
                var s = Of(stages, Db.StageNames[i]); if (s == null) continue;
                // Only stages underway are finished; a stage never started stays blank rather than
                // getting a completion date.
                if (i < to) { if (!string.IsNullOrWhiteSpace(s.Started) && string.IsNullOrWhiteSpace(s.Completed)) s.Completed = today; }
                else if (i == to)
                {
                    // An existing start is kept, so moving forward onto a stage that ran before
                    // keeps its first start date.
                    if (string.IsNullOrWhiteSpace(s.Started)) s.Started = today;
                    // Clearing the completion re-opens a stage that was finished, which is what
                    // makes it current.
                    s.Completed = "";
                }
                else if (!string.IsNullOrWhiteSpace(s.Started) && string.IsNullOrWhiteSpace(s.Completed)) s.Started = "";
                // a later stage whose dates are already kept (a finished project) is left exactly as kept
            }
        }

        // Whether Move Back to a stage would change anything: the stage must have a start, and lie
        // before the current one; a project with no current stage moves back to a completed one
        public static bool CanMoveBack(IList<LandscapeSuite.Data.ProjectStage> stages, int i)
        {
            if (i < 0 || i >= Db.StageNames.Length) return false;
            var s = Of(stages, Db.StageNames[i]);
            if (s == null || string.IsNullOrWhiteSpace(s.Started)) return false;
            var now = Current(stages);
            // With nothing underway, only a completed stage can be reopened; a started stage with
            // no completion cannot exist here since it would be current.
            if (now < 0) return !string.IsNullOrWhiteSpace(s.Completed);
            return i < now;
        }
        // Move the project back to an earlier stage in memory: it re-opens and every later stage's
        // dates are cleared
        public static void MoveBack(IList<LandscapeSuite.Data.ProjectStage> stages, int to)
        {
            // The same test as the button, so a call that would change nothing leaves the rows
            // untouched.
            if (!CanMoveBack(stages, to)) return;
            for (var i = to; i < Db.StageNames.Length; i++)
            {
                var s = Of(stages, Db.StageNames[i]); if (s == null) continue;
                // The start is kept, so the stage runs again from when it first started, as
                // BackNote says.
                if (i == to) s.Completed = "";
                else { s.Started = ""; s.Completed = ""; }
            }
        }
        // What Move Back would clear, in words, for the confirmation
        public static string BackClears(IList<LandscapeSuite.Data.ProjectStage> stages, int to)
        {
            var their = new List<string>();
            // Walks from the stage after the target, matching what MoveBack clears; stages never
            // started are not listed.
            for (var i = to + 1; i < Db.StageNames.Length; i++)
            {
                var s = Of(stages, Db.StageNames[i]);
                if (s != null && !string.IsNullOrWhiteSpace(s.Started)) their.Add(string.IsNullOrWhiteSpace(s.Completed) ? s.Stage + "'s start date (" + Short(s.Started) + ")" : s.Stage + "'s dates (" + Short(s.Started) + " – " + Short(s.Completed) + ")");
            }
            if (their.Count == 0) return "";
            // Joins as "A", "A and B", or "A, B and C", with the verb agreeing with the count.
            return (their.Count == 1 ? their[0] : string.Join(", ", their.GetRange(0, their.Count - 1).ToArray()) + " and " + their[their.Count - 1]) + (their.Count == 1 ? " is cleared." : " are cleared.");
        }
        // The note's words when the move walks back: the earlier stage runs again, from where it
        // first started
        public static string BackNote(IList<LandscapeSuite.Data.ProjectStage> stages, int to)
        {
            if (to < 0 || to >= Db.StageNames.Length) return "";
            var s = Of(stages, Db.StageNames[to]);
            var n = Db.StageNames[to];
            var was = s == null || string.IsNullOrWhiteSpace(s.Started) ? "" : " from " + Short(s.Started) + ", as it first started";
            return n + " runs again" + was + ". Put It Back on the foot undoes it while the window is open.";
        }
    }

    // When something happened, in words, kept apart from the dialog so the wording is checked
    // without the window
    public static class LatelyWords
    {
        // “Today” and “Yesterday” where the date IS one of those days, else the date
        public static string When(string at, DateTime now)
        {
            DateTime t;
            if (!DateTime.TryParseExact((at ?? "").Trim(),
                    new[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return at ?? "";
            var inv = CultureInfo.InvariantCulture;
            if (t.Date == now.Date) return "Today " + t.ToString("HH:mm", inv);
            // Yesterday gives no time, unlike Today; a future date falls to the plain date.
            if (t.Date == now.Date.AddDays(-1)) return "Yesterday";
            // The year is added only for other years: "3 Mar" this year, "3 Mar 2024" otherwise.
            return t.Year == now.Year ? t.ToString("d MMM", inv) : t.ToString("d MMM yyyy", inv);
        }
    }

    // What a project still needs typed when it is first opened, kept apart from the form so
    // it is checked without it
    public static class FirstOpen
    {
        public sealed class Fill
        {
            public string Title; // the tab the thing is typed on
            public string Words; // what is to be typed there
            public int Tab;      // which tab of the window that is
        }

        public static System.Collections.Generic.List<Fill> Fills(string unit, string projectNumber, int people)
        {
            var f = new System.Collections.Generic.List<Fill>();
            if (string.IsNullOrWhiteSpace(unit)) f.Add(new Fill { Title = "How It Is Drawn", Words = "the unit first: nothing can be counted without it", Tab = 3 });
            if (string.IsNullOrWhiteSpace(projectNumber)) f.Add(new Fill { Title = "The Sheet Number", Words = "the parts, the number builds as you type", Tab = 1 });
            if (people <= 0) f.Add(new Fill { Title = "Team", Words = "add the people the title block names", Tab = 2 });
            return f;
        }

        // The foot's wording: how many things the project still needs, a missing name included, or
        // null when everything is filled
        public static string Foot(string unit, string projectNumber, int people, string name)
        {
            // A missing name counts toward the total but has no Fill, since it is typed outside
            // the tabs; a blank unit and name give "2 things to fill".
            var open = Fills(unit, projectNumber, people).Count + (string.IsNullOrWhiteSpace(name) ? 1 : 0);
            // Null, not an empty string, means nothing is left, so the caller can tell the two
            // apart.
            return open == 0 ? null : "New project · " + open.ToString() + " thing" + (open == 1 ? "" : "s") + " to fill";
        }
    }

    // The front page's counts of a project's drawings and sheets, kept apart from the dialog so
    // they are checked without it
    public sealed class FrontCounts
    {
        public int Drawings;
        public int Work; // drawings that are not sheet files
        public int SheetFiles; // drawings the caller counts as sheet files
        public int Missing;
        public int Sheets;
        public int Issued;
        public int NeverIssued;
        public string LastIssue = ""; // the latest issue stamp, “” when none
        public int LastIssueSheets;  // the sheets on that stamp

        public static FrontCounts Of(System.Collections.Generic.IList<LandscapeSuite.Data.ProjectDrawing> dwgs, System.Collections.Generic.IList<LandscapeSuite.Data.ProjectSheet> sheets, Func<string, bool> isSheet)
        {
            var n = new FrontCounts();
            if (dwgs != null) foreach (var d in dwgs)
            {
                if (d == null) continue;
                n.Drawings++;
                var sheetFile = false;
                // A failing or missing sheet test counts the drawing as work rather than stopping
                // the count, so Work plus SheetFiles always equals Drawings.
                try { sheetFile = isSheet != null && isSheet(d.Path); }
                catch { sheetFile = false; }
                if (sheetFile) n.SheetFiles++; else n.Work++;
                var gone = false;
                // Missing is read inside a try so a drawing whose check throws is counted as
                // present, not missing.
                try { gone = d.Missing; }
                catch { gone = false; }
                if (gone) n.Missing++;
            }
            if (sheets != null)
            {
                foreach (var s in sheets)
                {
                    if (s == null) continue;
                    n.Sheets++;
                    var at = (s.Issued ?? "").Trim();
                    // Issue stamps are compared as ordinal strings, so "latest" holds only while
                    // stamps share one zero-padded year-first form; "2025-03-10" beats
                    // "2025-03-09", but an unpadded "2025-3-9" would sort after "2025-10-01".
                    if (at.Length > 0) { n.Issued++; if (String.CompareOrdinal(at, n.LastIssue) > 0) n.LastIssue = at; }
                    else n.NeverIssued++;
                }
                // A second pass because the latest stamp is known only after the first; sheets
                // sharing that exact trimmed stamp are counted, so two sheets issued at
                // "2025-03-10" give 2.
                if (n.LastIssue.Length > 0) foreach (var s in sheets)
                    if (s != null && String.Equals((s.Issued ?? "").Trim(), n.LastIssue, StringComparison.Ordinal)) n.LastIssueSheets++;
            }
            return n;
        }
    }
}
