using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // The Issue command's half that writes the revision into the drawings: which of the picked
    // drawings it can write, how, and which ones it could not reach, so nobody assumes the list
    // was the whole issue.
    public static class IssueWrites
    {
        // State of each drawing: "closed" is the normal case — written, saved and left closed.
        // "open" is a drawing already open in the drawing the user has in front of them —
        // written too, undone with one Ctrl+Z, saved and left open. An open drawing that is
        // not here comes back "elsewhere", which a command cannot reach.
        public const string Closed = "closed", OpenHere = "open", Elsewhere = "elsewhere", Missing = "missing";

        // One target per drawing of the picked sheets that carries the set, with its state and
        // how many of the picked sheets it holds. A state that cannot be read counts as elsewhere.
        public static List<Target> Targets(IEnumerable<ProjectSheet> picked,
            IEnumerable<string> carrying, Func<string, string> stateOf)
        {
            var list = new List<Target>();
            // Blank entries are dropped up front so a null or empty carrying path can never be
            // matched against a sheet.
            var paths = (carrying ?? new string[0]).Where(c => !string.IsNullOrEmpty(c)).ToList();
            foreach (ProjectSheet s in picked ?? new ProjectSheet[0])
            {
                if (s == null || string.IsNullOrEmpty(s.Path)) continue;
                // A picked sheet whose drawing is not among the carrying paths is skipped
                // entirely, so it never becomes a target and never counts.
                if (!paths.Any(c => XrefPaths.SamePath(c, s.Path))) continue; // blank on this set
                // Several picked sheets can live in one drawing; they share one target, and each
                // adds one to its Sheets count.
                Target t = list.FirstOrDefault(x => XrefPaths.SamePath(x.Path, s.Path));
                if (t == null)
                {
                    // A null stateOf, or one that returns null, leaves the drawing closed; only a
                    // throw turns it to elsewhere.
                    string state = Closed;
                    try { state = stateOf == null ? Closed : stateOf(s.Path) ?? Closed; }
                    catch { state = Elsewhere; }
                    t = new Target { Path = s.Path, State = state };
                    list.Add(t);
                }
                // Counted after the lookup or creation, so a new target starts at one sheet rather
                // than zero.
                t.Sheets++;
            }
            return list;
        }

        public sealed class Target
        {
            public string Path = "", State = Closed;
            public int Sheets;
            public string Name { get { return System.IO.Path.GetFileNameWithoutExtension(Path ?? "") ?? ""; } }
            /// <summary>
            /// Missing and elsewhere are the two states that cannot be written; any other string a
            /// stateOf returns is not writable either.
            /// </summary>
            public bool Writable { get { return State == Closed || State == OpenHere; } }
        }

        // Writable targets, the drawing in front of the user first: it is the one at hand, and
        // the others follow one after another with their names on the command line.
        public static List<string> Writable(List<Target> targets)
        {
            var list = new List<string>();
            if (targets == null) return list;
            // Two passes keep the open drawing ahead of every closed one while each group keeps
            // its picked order.
            foreach (Target t in targets) if (t.State == OpenHere) list.Add(t.Path);
            foreach (Target t in targets) if (t.State == Closed) list.Add(t.Path);
            return list;
        }

        // The line that says what goes into the title blocks: how many sheets of how many
        // writable drawings, and how they are written — or, with none writable, what waits.
        public static string TitleBlocksLine(List<Target> targets, string letter)
        {
            if (targets == null || targets.Count == 0) return "";
            List<Target> go = targets.Where(t => t.Writable).ToList();
            int sheets = go.Sum(t => t.Sheets);
            string it = What(letter);
            // With targets but none writable, the line is only the waiting note, with no sheet
            // count.
            if (go.Count == 0) return "none can be written now — " + Waiting(targets);
            // Three wordings: all open here, a mix, or all closed. In the mix, the open drawing is
            // the one left open.
            string how = go.All(t => t.State == OpenHere)
                ? "each written in place (one Ctrl+Z), saved and left open"
                : go.Any(t => t.State == OpenHere)
                    ? "each opened in front of you, written (one Ctrl+Z), saved and closed; "
                        + "one open here is written, saved and left open"
                    : "each opened in front of you, written (one Ctrl+Z), saved and closed";
            // For example, two closed drawings holding three sheets with letter "e" read "Rev E,
            // its date, its row and this issue's names into 3 sheets of 2 drawings — each opened
            // in front of you…".
            return it + ", its date, its row and this issue's names into "
                + sheets + " sheet" + (sheets == 1 ? "" : "s") + " of "
                + go.Count + " drawing" + (go.Count == 1 ? "" : "s") + " — " + how;
        }

        // The drawings nothing can write now, each with its reason, and the command that
        // fills them in later.
        public static string Waiting(List<Target> targets)
        {
            if (targets == null) return "";
            var waits = new List<string>();
            foreach (Target t in targets)
                if (!t.Writable)
                    waits.Add(t.Name + (t.State == Missing ? " is missing" : " is open in another session"));
            if (waits.Count == 0) return "";
            // Two waits read "A is missing · B is open in another session — they take the
            // letter…".
            return string.Join(" · ", waits.ToArray()) + " — "
                + (waits.Count == 1 ? "it takes" : "they take")
                + " the letter, its date and its row at the next LSTBUPDATE "
                + "(Before It Goes ▸ Fill Them)";
        }

        // The receipt's tail: what goes into how many drawings, and an honest pointer at any
        // it could not write this time.
        public static string ReceiptTail(List<Target> targets, string letter)
        {
            if (targets == null || targets.Count == 0) return "";
            List<Target> go = targets.Where(t => t.Writable).ToList();
            string s = "";
            // With nothing writable the tail holds only the waiting note, still led by " · ".
            if (go.Count > 0)
            {
                string what = What(letter);
                s = " · " + what + " goes into the title blocks of " + go.Count + " drawing"
                    + (go.Count == 1 ? "" : "s") + " now, one after another (the command line says each)";
            }
            string w = Waiting(targets);
            if (w.Length > 0) s += " · " + w;
            return s;
        }

        // The pages of a PDF to keep: those not from a target drawing, and those from a drawing
        // whose write landed. Every page left out is named in `left` with the reason.
        public static List<IssuePdf.Page> PagesWritten(List<IssuePdf.Page> pages,
            List<Target> targets, IDictionary<string, int> written, IList<string> notes,
            List<string> left)
        {
            var list = new List<IssuePdf.Page>();
            if (pages == null) return list;
            foreach (IssuePdf.Page p in pages)
            {
                if (p == null) continue;
                Target t = null;
                if (targets != null)
                    foreach (Target x in targets)
                        if (x != null && SameFile(x.Path, p.Path)) { t = x; break; }
                // A page from no target drawing is always kept; only pages tied to a target whose
                // write did not land are dropped.
                if (t == null || WriteLanded(t, written, notes)) list.Add(p);
                else if (left != null)
                    left.Add((string.IsNullOrWhiteSpace(p.Title) ? p.Layout : p.Title)
                        + " — its title block was not written");
            }
            return list;
        }

        // Whether a drawing's issue sits in its title blocks: it is writable, `written` holds a
        // count of zero or more for it, and no note says its save did not finish.
        private static bool WriteLanded(Target t, IDictionary<string, int> written,
            IList<string> notes)
        {
            if (t == null || !t.Writable || written == null) return false;
            // MinValue marks "no entry"; any count of zero or more counts as written, so zero
            // means the write ran and found nothing to change.
            int n = int.MinValue;
            foreach (KeyValuePair<string, int> f in written)
                if (SameFile(f.Key, t.Path)) { n = f.Value; break; }
            if (n < 0) return false;
            // The match rests on the wording of a save-failure note that begins with the file
            // name, extension included; a note worded otherwise will not stop the page.
            string save = Path.GetFileName(t.Path ?? "") + " — the save did not finish";
            if (notes != null)
                foreach (string note in notes)
                    if (note != null && note.StartsWith(save, StringComparison.OrdinalIgnoreCase))
                        return false;
            return true;
        }

        // Same drawing whatever the two spellings — full paths or relative ones — so a booklet
        // page names the drawing the pick went to and nothing else.
        private static bool SameFile(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // GetFullPath resolves relative spellings against the current directory; when it
            // throws, the raw strings are compared instead.
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
                StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }

        // The line once the issue has been written: how many drawings took it, and the notes
        // of those that did not.
        public static string Summary(string letter, int written, int total, IList<string> notes)
        {
            string it = What(letter);
            // Total sets the plural, so "1 of 2 drawings" and "1 of 1 drawing".
            string s = it + " written into the title blocks of " + written + " of " + total
                + " drawing" + (total == 1 ? "" : "s");
            if (notes != null && notes.Count > 0)
                s += " · not written: " + string.Join("; ", notes.ToArray())
                    + " — each takes it at its next LSTBUPDATE";
            return s + ".";
        }

        // What an issue hands the record: the letter it wrote, its purpose, how many sheets it
        // covers and whether it was the full set.
        public static string RecordWhy(string letter, string purpose, int sheets, bool partial, string note)
        {
            // The letter is trimmed and upper-cased here even when What would not call it a
            // letter.
            string s = "Written by Issue · Rev " + (letter ?? "").Trim().ToUpperInvariant()
                + (string.IsNullOrEmpty(purpose) ? "" : " · " + purpose)
                + " · " + sheets + " sheet" + (sheets == 1 ? "" : "s")
                + (partial ? " · partial" : " · the full set");
            if (!string.IsNullOrWhiteSpace(note)) s += " · " + note.Trim();
            return s;
        }

        // The same, for an issue the user named themselves: `sheets` is how many of the set
        // went out.
        public static string RecordWhyOwn(string name, string purpose, int sheets, int setCount, string note)
        {
            string s = "Written by Issue · " + (name ?? "").Trim()
                + (string.IsNullOrEmpty(purpose) ? "" : " · " + purpose)
                + " · " + sheets + " of " + setCount + " sheet" + (setCount == 1 ? "" : "s");
            if (!string.IsNullOrWhiteSpace(note)) s += " · " + note.Trim();
            return s;
        }

        // The letter, as a drawing's title block should read it — "Rev E", or for anything the
        // alphabet does not cover, the letter alone.
        public static string What(string letter)
        {
            string up = (letter ?? "").Trim();
            if (up.Length == 0) return "the letter";
            // A string IsLetter refuses keeps the case the user typed; only a recognised letter is
            // upper-cased behind "Rev ".
            return SheetRevs.IsLetter(up.ToUpperInvariant()) ? "Rev " + up.ToUpperInvariant() : up;
        }

        // The drawings the revision did not reach, written the way a reader says them (no
        // extension) and worded to match the truth: one is "is not opened", several "are not
        // opened", and with none there is nothing to say.
        public static string NotOpened(IEnumerable<ProjectSheet> picked,
            IEnumerable<ProjectSheet> goingUp)
        {
            var names = new List<string>();
            var up = goingUp == null ? new List<ProjectSheet>()
                : goingUp.Where(x => x != null && !string.IsNullOrEmpty(x.Path)).ToList();
            foreach (ProjectSheet s in picked ?? new ProjectSheet[0])
            {
                if (s == null || string.IsNullOrEmpty(s.Path)) continue;
                if (up.Any(u => XrefPaths.SamePath(u.Path, s.Path))) continue;
                string n = Path.GetFileNameWithoutExtension(s.Path);
                // Two sheets of one drawing give its name once.
                if (!names.Contains(n)) names.Add(n);
            }
            if (names.Count == 0) return "";
            return string.Join(" · ", names.ToArray()) + (names.Count == 1 ? " is" : " are")
                + " not opened";
        }

        // A drawing's state for the write: missing when the file is not there, open here when
        // the drawing in front of the user is it, elsewhere when something else holds the
        // file, closed otherwise.
        public static string StateOf(string path, Func<string, bool> openHere)
        {
            // A missing file wins over every other state, so openHere is never asked about it.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Missing;
            // A throwing openHere is treated as "not open here" and the check goes on to the file
            // lock.
            try { if (openHere != null && openHere(path)) return OpenHere; } catch { }
            // A failure to learn whether the file is held reads as elsewhere, so an unreadable
            // drawing is never written.
            try { return SafeDwg.HeldElsewhere(path) ? Elsewhere : Closed; }
            catch { return Elsewhere; }
        }

    }
}
