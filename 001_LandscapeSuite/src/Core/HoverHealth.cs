using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The checker's answer, worn by the cursor. Not a second opinion: the same <see cref="Problem"/>
    /// the pane lists with its own Go, Fix, Reveal, Mute and Check again (two opinions invite two
    /// answers; this is the &quot;one answer, many places&quot; the See what's wrong note picked).
    /// <para>
    /// What is under the card is already lit by its own colour (Show's phase, the last act's
    /// guesses), so the card says what is wrong and what to do, and says HOW the thing is wrong
    /// only where the colour cannot: the rim ring always means &quot;the checker has words for
    /// this&quot;, and the band of colour under it carries where the words came from, not a second
    /// palette to memorise. A stale guess keeps its own dimming for the same reason: a card that
    /// also grayed out would be arguing with itself about the same cue.
    /// </para>
    /// <para>
    /// Error, then Guess, then Heads up: one problem per thing, and what is certain outranks a
    /// guess (the rank is <see cref="Problem.Rank"/>, the same 0 outrank 1 that settled which
    /// key fires). The whole What and How are there, not the first line of them: the
    /// window wraps, its height switches to one that holds them.
    /// </para>
    /// <para>
    /// Which problems a thing HAS is not this file's to decide: <see cref="Checker.FoundUnder"/>
    /// asks the checker itself (its instances, its handles). This file decides which of those
    /// the cursor is ABOUT, which is the part near its test: a drawing leg naming the thing's
    /// handle, or among a template's confirmed problems the leg this drawing names by path.
    /// </para>
    /// <para>
    /// No AutoCAD and no charting library here: every decision the one acceptance test pins is
    /// ordering, wording and targets, and that is what runs under dotnet test.
    /// </para>
    /// </summary>
    public static class HoverHealth
    {
        /// <summary>
        /// The problems the panel lists, in its order (Error, then Guess, then Heads up): one for
        /// a hint, all of them for a full report. Null-safe.
        /// </summary>
        public static List<Problem> Rows(IList<Problem> found)
        {
            // Null input gives an empty list, never null, so Band and its callers can test Count
            // without a null check.
            if (found == null) return new List<Problem>();
            // Null entries are dropped before sorting. Severity orders first, by the enum's
            // integer value, then Rank breaks ties. Because OrderBy is stable, problems equal on
            // both keep the order the checker gave them.
            return found.Where(p => p != null).OrderBy(p => (int)p.Sev).ThenBy(p => p.Rank).ToList();
        }

        /// <summary>
        /// The band's named parts, or null when there is no problem to show.
        /// The text is what is wrong with the first problem, then its fix word (or its fix, or its
        /// Go) with trailing ellipsis, dots and arrows struck off; More counts the rest.
        /// </summary>
        public static HoverBand Band(IList<Problem> found)
        {
            // Only the top row is worded. The rest are counted into More, so a band with three
            // problems reads as the first one plus 2.
            var rows = Rows(found);
            if (rows.Count == 0) return null;
            var head = rows[0];
            string next;
            // What wins over Text, and an all-blank What falls through to Text. When both are
            // missing the text starts empty rather than null.
            if (!string.IsNullOrWhiteSpace(head.What)) next = head.What.Trim();
            else next = (head.Text ?? "").Trim();
            // The first non-blank of FixWord, Fix and Go is used. When none is set the separator
            // and fix word are left off entirely.
            string fixWord = !string.IsNullOrWhiteSpace(head.FixWord) ? head.FixWord
                             : (!string.IsNullOrWhiteSpace(head.Fix) ? head.Fix
                             : (!string.IsNullOrWhiteSpace(head.Go) ? head.Go : ""));
            // Only trailing ellipsis, dots, arrows and spaces are stripped; a leading or inner one
            // stays. For example, with What "Gap too wide" and FixWord "Close…", Text is "Gap too
            // wide · Close".
            string ext = next + (fixWord.Length > 0 ? " · " + fixWord.Trim().TrimEnd('…', '.', '▸', ' ') : "");
            return new HoverBand { Text = ext, Sev = head.Sev, More = rows.Count - 1 };
        }

        /// <summary>
        /// Whether a problem's drawing leg is about the item the cursor showed.
        /// Path equal is not enough: <see cref="Checker.AddInstanceProblem"/> gives an instance's
        /// OWN row the instance's Path, and one drawing's two areas are one path: path alone would
        /// stamp both areas' cards with what is wrong with the fenced one, the two-sources-answering
        /// the card exists to prevent. The handle decides among a drawing's things; the path is
        /// only how one drawing is one drawing.
        /// </summary>
        public static bool NamesHandle(DeltaLeg leg, string docPath, string handle)
        {
            // An empty handle never matches, so a thing with no handle can only be reached through
            // Walk's item or run branches.
            if (leg == null || leg.Handles == null || string.IsNullOrEmpty(handle)) return false;
            // The path check comes first because one drawing's areas share a path. The handle is
            // what tells them apart.
            if (!SamePath(leg.Path, docPath)) return false;
            foreach (var h in leg.Handles)
                if (string.Equals(h, handle, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // The same test Checker.PathSame uses, but local: that helper is private, and what matters
        // here is exactly what AddInstanceProblem writes (the instance's Path, verbatim) against
        // what the document reports, Windows-insensitive the way a path is.
        public static bool SamePath(string a, string b)
        {
            // An empty path on either side never counts as the same drawing. This keeps a leg with
            // no path from matching every document.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // This cheap test runs first: slashes are unified, the ends are trimmed, and case is
            // ignored. Only when it fails does the full normalisation run.
            if (string.Equals(a.Replace('/', '\\').Trim(), b.Replace('/', '\\').Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            // Any exception from normalising, such as a malformed path, is read as "not the same",
            // never as a crash of the hover.
            try { return string.Equals(DrawingPath.Normalize(a), DrawingPath.Normalize(b), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// The problems the cursor's thing is about, in the panel's own order: every problem whose
        /// drawing leg NAMES this handle; and, when the thing has no instance of its own here, the
        /// problem the checker describes as drawn by this drawing. Duplicates collapse to the one
        /// problem: its parts are listed once.
        /// </summary>
        public static List<Problem> About(IEnumerable<Problem> all, string docPath, string handle, string itemId, string variantKey)
        { return About(all, docPath, handle, itemId, variantKey, null); }

        /// <summary>
        /// About, plus the count problems keyed by a run: a problem whose key starts with
        /// &quot;run:&quot; and one of <paramref name="runIds"/>, on this drawing or on no path at all.
        /// </summary>
        public static List<Problem> About(IEnumerable<Problem> all, string docPath, string handle, string itemId, string variantKey, ICollection<string> runIds)
        {
            // Matches are gathered in the order the walk finds them, not sorted. Rows puts them in
            // panel order when the card needs it.
            var acc = new List<Problem>();
            if (all == null) return acc;
            // A null variant key becomes "" so the Ordinal comparison in Walk can match a problem
            // whose VariantKey is also empty.
            foreach (var p in all) Walk(p, docPath, handle, itemId, variantKey ?? "", runIds, acc, 0);
            return acc;
        }

        /// <summary>
        /// This is a depth-first walk over a problem and its Parts. The first matching level is
        /// taken and its children are not searched.
        /// </summary>
        static void Walk(Problem p, string docPath, string handle, string itemId, string vk, ICollection<string> runIds, List<Problem> o, int depth)
        {
            // The walk stops below depth 3, so a problem reaches at most four levels: the root and
            // three nested Parts. This also bounds the recursion if Parts ever refers back to an
            // ancestor.
            if (p == null || depth > 3) return;
            // The handle test runs first. The item and run tests below only run while hit is still
            // false.
            bool hit = false;
            if (p.Drawings != null)
                foreach (var leg in p.Drawings)
                    if (NamesHandle(leg, docPath, handle)) { hit = true; break; }

            // Placeholder, and the older project's template's unfilled slot: of the same drawing is
            // the target the checker does not give a handle.
            //
            // The anchor is the ITEM, not the (item,variant) pair: a problem with an empty
            // VariantKey answers for any of the item's slots.
            if (!hit && !string.IsNullOrEmpty(p.Family) && p.Family != "untagged" && !string.IsNullOrEmpty(itemId)
                && string.Equals(p.ItemId, itemId, StringComparison.Ordinal)
                && (string.IsNullOrEmpty(p.VariantKey) || string.Equals(p.VariantKey, vk, StringComparison.Ordinal)))
            {
                // Only the first leg on this drawing is looked at. If that leg names handles, the
                // handle test above already had its chance, so this branch adds nothing.
                var here = p.Drawings?.FirstOrDefault(l => l != null && SamePath(l.Path, docPath));
                // A null Handles list and an empty one count the same: the checker gave this
                // drawing no handle for the problem.
                if (here != null && (here.Handles == null || here.Handles.Count == 0)) hit = true;
            }

            // The run's count rows: same drawing (or none named), and a key that starts with one of
            // the thing's run ids.
            if (!hit && runIds != null && runIds.Count > 0 && !string.IsNullOrEmpty(p.Key)
                && p.Key.StartsWith("run:", StringComparison.Ordinal)
                && (string.IsNullOrEmpty(p.Path) || SamePath(p.Path, docPath)))
                foreach (var runId in runIds)
                    if (!string.IsNullOrEmpty(runId) && p.Key.StartsWith("run:" + runId + ":", StringComparison.OrdinalIgnoreCase)) { hit = true; break; }

            // Contains uses reference equality unless Problem overrides Equals. A problem reached
            // twice through different parents is listed once, and a matching parent's Parts are
            // not walked.
            if (hit) { if (!o.Contains(p)) o.Add(p); return; }
            // Recursion only goes down through problems that did not match themselves, so a parent
            // and its own part are never both listed.
            if (p.Parts != null) foreach (var q in p.Parts) Walk(q, docPath, handle, itemId, vk, runIds, o, depth + 1);
        }
    }

    /// <summary>
    /// The card's look, read and written by both windows exactly as the Health level's were
    /// (matching words, so both read the same settings).
    /// </summary>
    public static class HoverLook
    {
        /// <summary>
        /// The opacity is clamped to 0 to 1 before scaling. For example, 0.5 gives 128 (127.5
        /// rounded to even), 1.2 gives 255 and -1 gives 0.
        /// </summary>
        public static byte Alpha(double opacity)
        {
            return (byte)Math.Round(Math.Max(0.0, Math.Min(1.0, opacity)) * 255.0);
        }

        /// <summary>The chip's words: this checker's badge, then what is waiting.</summary>
        public static string Chip(string name, int count)
        {
            var n = (name ?? "").Trim();
            if (n.Length == 0) n = "Run";
            // The invariant culture keeps the count free of locale digit grouping. A count of zero
            // or below shows the badge alone, for example "Run" rather than "Run · 0".
            return count <= 0 ? n : n + " · " + count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Where the chip and the code card READ THEIR CODE FROM: a thing of the open project reads
    /// its code from the open project's catalogue, a thing of another project from that
    /// project's own, and the card says which. Nothing in AutoCAD and no chart library here:
    /// what this file decides is the ordering and the words, which is what the acceptance test pins.
    /// </summary>
    /// <summary>
    /// The codes a project carries, by item and variant slug, plus its typed Settings rows
    /// ("codeov_&lt;itemId&gt;_v&lt;slug&gt;").
    /// </summary>
    public sealed class ProjectCodes
    {
        public const string TypedPrefix = "codeov_";

        /// <summary>
        /// Keys have the form "itemId|slug". Ordinal comparison makes item ids and slugs
        /// case-sensitive here.
        /// </summary>
        readonly Dictionary<string, string> _bySlug = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keeps each item's distinct slugs so LoneSlug can tell whether an item has exactly one
        /// variant.
        /// </summary>
        readonly Dictionary<string, List<string>> _slugs = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        readonly Dictionary<string, string> _typed = new Dictionary<string, string>(StringComparer.Ordinal);
        public string ProjectId = "";
        public string Label = "";
        public int Count { get { return _bySlug.Count; } }

        /// <summary>
        /// A project's code for an item and variant; a retired row, a row without an item or
        /// without a code adds nothing.
        /// </summary>
        public void Add(string itemId, string variantKey, string code, bool retired)
        {
            // A retired row is ignored entirely, so it can never shadow a live code at the same
            // slug.
            if (retired || string.IsNullOrEmpty(itemId) || string.IsNullOrWhiteSpace(code)) return;
            AddBySlug(itemId, CountEngine.VariantSlug(variantKey ?? ""), code);
        }

        public void AddBySlug(string itemId, string slug, string code)
        {
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrWhiteSpace(code)) return;
            slug = slug ?? "";
            // The last write for the same item and slug wins. Codes are stored trimmed.
            _bySlug[itemId + "|" + slug] = code.Trim();
            List<string> two;
            if (!_slugs.TryGetValue(itemId, out two)) { two = new List<string>(); _slugs[itemId] = two; }
            // A repeated slug is not added twice, so the count LoneSlug relies on stays the number
            // of distinct variants.
            if (!two.Contains(slug)) two.Add(slug);
        }

        /// <summary>
        /// The value of a Settings key. Only a "codeov_" key is a code, and a key without a
        /// value is nothing to add.
        /// </summary>
        public void AddSetting(string key, string value)
        {
            // Keys are matched case-sensitively against "codeov_". A key in a different case is
            // ignored.
            if (string.IsNullOrEmpty(key) || !key.StartsWith(TypedPrefix, StringComparison.Ordinal)) return;
            if (string.IsNullOrWhiteSpace(value)) return;
            _typed[key] = value.Trim();
        }

        /// <summary>
        /// An empty slug gives the bare "codeov_&lt;itemId&gt;" key with no "_v" part. For example,
        /// item "A12" with slug "red" gives "codeov_A12_vred".
        /// </summary>
        public static string TypedKey(string itemId, string slug)
        { return TypedPrefix + itemId + (string.IsNullOrEmpty(slug) ? "" : "_v" + slug); }

        internal bool TryTyped(string itemId, string slug, out string code)
        { return _typed.TryGetValue(TypedKey(itemId, slug), out code) && !string.IsNullOrEmpty(code); }
        internal bool TryGiven(string itemId, string slug, out string code)
        { return _bySlug.TryGetValue(itemId + "|" + slug, out code) && !string.IsNullOrEmpty(code); }
        /// <summary>
        /// Returns null both for an unknown item and for an item with two or more slugs. Resolve
        /// only uses it when the single slug is unambiguous.
        /// </summary>
        internal string LoneSlug(string itemId) { List<string> two; return _slugs.TryGetValue(itemId, out two) && two.Count == 1 ? two[0] : null; }
    }

    /// <summary>Where a hover card's code came from, carried to the card so the palette can LABEL it.</summary>
    public enum HoverCodeFrom
    {
        None,
        OpenProject,
        OwnProject,
    }

    public sealed class HoverCodeChoice
    {
        public HoverCodeFrom From;
        public string ProjectId;
        public string Line = "";
    }

    public static class HoverCodeSource
    {
        /// <summary>
        /// What the live-hover detail pane's message says when the thing under the cursor is the
        /// open project's own but that project ships no code for it.
        /// </summary>
        public const string NotOnListLine = "Not on this project's list";

        /// <summary>
        /// What the live-hover detail pane's message says when the open project's custom-codes
        /// catalogue file cannot be read (locked by another process, permission removed, or in
        /// use): the pane says the catalogue is not readable and keeps the card.
        /// </summary>
        public const string UnreadLine = "This project's file could not be read · only the drawing is shown";

        /// <summary>
        /// The hover pane should ASK only when a project is open: with nothing open every window's
        /// answer is empty, so the resident never opens a drawing to find that out.
        /// </summary>
        public static bool ProjectOpen(string openJob)
        {
            // A whitespace-only job name counts as no project open.
            return !string.IsNullOrWhiteSpace(openJob);
        }

        /// <summary>
        /// The project whose file the hover pane should PEEK this sample, when the thing under the
        /// cursor comes from a project other than the one that is open: that project, WITHOUT adding
        /// it to the add-in's drawing list. No peek when nothing is open (<see cref="ProjectOpen"/>
        /// says so, and the resident never asks then) or when the thing is the open project's own;
        /// null. Pure, no AutoCAD: this is the gate the provider calls before its peek.
        /// </summary>
        public static string PeekJob(string thingJob, string drawingJob, string openJob)
        {
            if (!ProjectOpen(openJob)) return null;
            var open = openJob.Trim();
            // With the open project passed as the last fallback, a thing with no job of its own
            // and no drawing job resolves to the open project. In that case there is no peek.
            var job = JobOf(thingJob, drawingJob, open);
            // The comparison is Ordinal, so job names differing only in case count as different
            // projects and trigger a peek.
            return !string.Equals(job ?? "", open, StringComparison.Ordinal) ? job : null;
        }

        /// <summary>"From project ‹label›" for a peeked project's own QtoPanel block.</summary>
        public static string FromLine(string label)
        { return "From project " + LabelOrAnother(label); }

        /// <summary>
        /// "From project ‹label› · its file is not found, so no code": the line a choice carries
        /// when the thing's own project's file could not be read.
        /// </summary>
        public static string NotFoundLine(string label)
        { return "From project " + LabelOrAnother(label) + " · its file is not found, so no code"; }

        static string LabelOrAnother(string label)
        {
            var l = (label ?? "").Trim();
            // A blank label reads as "not in this library", so the line never names an empty
            // project.
            return l.Length > 0 ? l : "not in this library";
        }

        /// <summary>
        /// Precedence is the thing's own job, then the drawing's, then the open project. The first
        /// non-blank one is returned, trimmed.
        /// </summary>
        public static string JobOf(string thingJob, string drawingJob, string openJob)
        {
            if (!string.IsNullOrWhiteSpace(thingJob)) return thingJob.Trim();
            if (!string.IsNullOrWhiteSpace(drawingJob)) return drawingJob.Trim();
            if (!string.IsNullOrWhiteSpace(openJob)) return openJob.Trim();
            return null;
        }

        /// <summary>
        /// Where the code comes from. <paramref name="ownLabel"/> is a project that is NOT the one
        /// open, so when the thing's own library does not ship the code the card says so by naming
        /// it: the card never shows a code of a different project than the thing's own and never
        /// stays silent about it.
        /// </summary>
        public static HoverCodeChoice Choose(string thingJob, string drawingJob, string openJob, bool ownReadable, string ownLabel)
        {
            // With no project open, the choice has no ProjectId and no Line, so CardLine returns
            // "".
            if (!ProjectOpen(openJob)) return new HoverCodeChoice { From = HoverCodeFrom.None };
            var open = openJob.Trim();
            var job = JobOf(thingJob, drawingJob, open);
            // The open project's own thing carries no Line. CardLine works out its wording from
            // fileRead and hasCopy.
            if (string.Equals(job, open, StringComparison.Ordinal)) return new HoverCodeChoice { From = HoverCodeFrom.OpenProject, ProjectId = job };
            if (ownReadable) return new HoverCodeChoice { From = HoverCodeFrom.OwnProject, ProjectId = job, Line = FromLine(ownLabel) };
            // From is None but ProjectId is kept. CardLine relies on that to tell "another
            // project's file missing" apart from "nothing open".
            return new HoverCodeChoice { From = HoverCodeFrom.None, ProjectId = job, Line = NotFoundLine(ownLabel) };
        }

        /// <summary>
        /// The detail LINE the card shows for the choice: no code is not a blank card, it
        /// SAYS why, because a silent code is exactly what the card exists to prevent lying about.
        /// When the file was unreadable and the choice came from another project, the line (see
        /// <see cref="NotFoundDetailsLine"/>) says that project's file was not found, so the card
        /// stays on the drawing's own numbers rather than the catalogue's.
        /// </summary>
        public static string CardLine(HoverCodeChoice c, bool fileRead, bool hasCopy, string label)
        {
            // A null choice gives an empty line, the same as a choice made with nothing open.
            if (c == null) return "";
            switch (c.From)
            {
                case HoverCodeFrom.OpenProject:
                    // The catalogue IS the project this drawing is from, so it reads the thing's
                    // own code. The only empty case left is the open project shipping no code for
                    // this type: say so rather than sitting silent where a code was expected.
                    if (!fileRead) return UnreadLine;
                    // An empty string here means a code is there to copy, so no extra line is
                    // needed.
                    return hasCopy ? "" : NotOnListLine;
                case HoverCodeFrom.OwnProject:
                    if (!fileRead) return NotFoundDetailsLine(label);
                    // When the file was read but holds no code for this item, the line still names
                    // the thing's own project, so the card never goes blank.
                    return hasCopy ? (c.Line ?? "") : FromLine(label) + " · not on its list";
                default:
                    // Only a choice that named a project explains itself. A None choice from an
                    // unopened session stays empty.
                    if (!string.IsNullOrEmpty(c.ProjectId)) return NotFoundDetailsLine(label);
                    return "";
            }
        }

        /// <summary>
        /// "From project ‹label› · its file is not found, so only the drawing is shown":
        /// the detail line a thing under the cursor gets when ITS project's custom-codes catalogue
        /// could not be opened, so the card keeps the drawing's own numbers and SAYS why rather
        /// than sitting silent.
        /// </summary>
        public static string NotFoundDetailsLine(string label)
        { return "From project " + LabelOrAnother(label) + " · its file is not found, so only the drawing is shown"; }

        /// <summary>Whether the card shows the Copy block: something to copy exists.</summary>
        public static bool ShowsCopy(HoverCodeChoice c, bool fileRead, bool hasCopy)
        { return c != null && c.From != HoverCodeFrom.None && fileRead && hasCopy; }

        /// <summary>One entry per (project, item).</summary>
        public static string CacheKey(string projectId, string itemId)
        { return projectId + "\u0001" + itemId; }

        /// <summary>
        /// The custom code <paramref name="itemId"/> carries, as the project catalogued it: the
        /// typed block for the given slug, then the code given to that slug; then the same two for
        /// the item's only slug when it has exactly one; then the typed block and the given code
        /// with no slug at all. Null when none holds a code.
        /// </summary>
        public static string Resolve(ProjectCodes codes, string itemId, string slug)
        {
            // Typed Settings rows win over catalogue rows at every level. The fallback goes from
            // the requested slug, to the item's only slug, to no slug.
            if (codes == null || string.IsNullOrEmpty(itemId)) return null;
            string code;
            if (!string.IsNullOrEmpty(slug))
            {
                if (codes.TryTyped(itemId, slug, out code)) return code;
                if (codes.TryGiven(itemId, slug, out code)) return code;
            }
            // The lone slug is tried even after a requested slug missed. For example, a request
            // for "red" on an item catalogued only as "blue" returns blue's code.
            var lone = codes.LoneSlug(itemId);
            if (lone != null)
            {
                if (codes.TryTyped(itemId, lone, out code)) return code;
                if (codes.TryGiven(itemId, lone, out code)) return code;
            }
            // Last resort: the slugless rows, typed before given.
            if (codes.TryTyped(itemId, "", out code)) return code;
            if (codes.TryGiven(itemId, "", out code)) return code;
            return null;
        }
    }

    /// <summary>
    /// The hovering gate (CTRL floor and the delay option), as PURE decisions. No AutoCAD type
    /// appears here: the gates that consult AutoCAD (what is in front, what is under the cursor,
    /// whether a command is running) ask their own questions and then feed the answers here, so
    /// every rule in this file holds with nothing responding at all.
    /// </summary>
    public static class HoverGate
    {
        /// <summary>How long the pointer must have stopped before the card will show.</summary>
        public const double DefaultDelay = 3.0;

        /// <summary>The window, in milliseconds since the cursor was last seen, that <see cref="MayShow"/> measures against.</summary>
        public const int QuietMs = 300;

        /// <summary>The user_settings key: the "CTRL preview key instead" tick (DTAG-only).</summary>
        public const string CtrlKey = "hover_ctrl";

        /// <summary>The user_settings key: the "Highlight under the cursor" / "Cover under the cursor" tick (DTAG-only).</summary>
        public const string LitKey = "hover_lit";

        /// <summary>
        /// The hover card shows only when AutoCAD's drawing is the window in front, and only when
        /// the cursor has not moved since it was last seen, or was last seen less than
        /// <see cref="QuietMs"/> ago.
        /// </summary>
        public static bool MayShow(bool autocadInFront, bool cursorMovedSinceSeen, double msSinceSeen)
        {
            // The quiet window only matters once the cursor has moved. A cursor that has not moved
            // always passes, whatever msSinceSeen is.
            return autocadInFront && (!cursorMovedSinceSeen || msSinceSeen < QuietMs);
        }

        /// <summary>
        /// The suite's card stays while the CURSOR is on any of the suite's windows, so its
        /// buttons stay clickable. Test the cursor directly: keyboard focus goes elsewhere the
        /// instant a window's own button is clicked, which is not the question the keep-open
        /// gate asks.
        /// </summary>
        public static bool SuiteWindowHolds(bool cursorOverIt)
        {
            return cursorOverIt;
        }

        /// <summary>
        /// Whether the resident may read what is under the cursor as it stands. A command running
        /// owns the document until it ends: the resident holds the card still until the command
        /// is over. And an open transaction (another add-in's work in progress) is not the
        /// cursor's neighborhood at all, so the card waits until it is closed.
        /// </summary>
        public static bool MayReadDrawing(string commandInProgress, bool transactionOpen)
        {
            // A whitespace-only command name counts as a running command, because only null or ""
            // pass.
            return string.IsNullOrEmpty(commandInProgress) && !transactionOpen;
        }

        public static bool TryParseDelay(string text, out double seconds)
        {
            // seconds is set to the default even when parsing fails, so callers that ignore the
            // result still get 3.0.
            seconds = DefaultDelay;
            // A decimal comma is turned into a point before the invariant parse. For example,
            // "1,5s" reads as 1.5.
            var t = (text ?? "").Trim().Replace(',', '.');
            // A "s" suffix at the end of the text is dropped.
            if (t.EndsWith("s", StringComparison.OrdinalIgnoreCase)) t = t.Substring(0, t.Length - 1).Trim();
            double v;
            if (!double.TryParse(t, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out v)) return false;
            // Only 0 to 30 seconds is accepted. Infinity is already outside that range, and NaN is
            // rejected explicitly.
            if (double.IsNaN(v) || v < 0 || v > 30) return false;
            seconds = v;
            return true;
        }

        /// <summary>The delay the user's note holds, or the default when it holds none yet.</summary>
        public static double ParseDelay(string stored)
        {
            double v;
            return TryParseDelay(stored, out v) ? v : DefaultDelay;
        }

        public static string FormatDelay(double seconds)
        {
            // Shows at most one decimal. For example, 2.0 gives "2" and 1.25 gives "1.2" or "1.3"
            // depending on rounding. A stored value may therefore not round-trip exactly.
            return seconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A tick's own note: default on. A note the user has NEVER touched is not a "0",
        /// it is no answer at all: it takes the default. A "0" gets false. Pure, like the rest of
        /// this file.
        /// </summary>
        public static bool TickOn(string stored)
        {
            // Only a stored "0" turns a tick off. Null, empty or any other text reads as on.
            return (stored ?? "").Trim() != "0";
        }

        /// <summary>What the card shows: the CTRL floor, the tick on and the key held.</summary>
        public static bool CtrlShows(bool ctrlTick, bool ctrlHeld)
        {
            return ctrlTick && ctrlHeld;
        }
    }
}
