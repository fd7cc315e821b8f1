using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A project draws only with its own copies of library items. Two problems are reported here.
    ///
    /// MISSING FILE. An item has no copy of its drawing or symbol file in the project, so every
    /// placement of it says "Its drawing file is missing from the project".
    ///
    /// MISSING COPY. An item is on the project's list but its copy is missing, so it counts as
    /// Unregistered.
    ///
    /// It also notes each placed name that the project matched to an item by name or id.
    /// </summary>
    public static class ProjectCopyHealth
    {
        public const string Producer = "copies";
        public const string KeyFiles = "copies:files";
        public const string KeyMissing = "copies:missing";

        /// <summary>
        /// DoorFiles has the same text as KeyFiles, so a row key and a whole-row door cannot be
        /// told apart by string alone; SplitDoor reads both as kind "files" with an empty id.
        /// </summary>
        public const string DoorFiles = "copies:files";
        /// <summary>
        /// Per-item doors end with a colon and then the block id, so SplitDoor splits at the first
        /// colon after "copies:" and the id keeps any later colons.
        /// </summary>
        public const string DoorFile = "copies:file:";
        public const string DoorTake = "copies:take";
        public const string DoorTakeOne = "copies:takeone:";
        public const string FilesWord = "Take Them From the Library";
        public const string TakeWord = "Take Their Copies";

        /// <summary>
        /// Pluralises by count: S(1, "item", "items") gives "1 item" and S(3, "item", "items")
        /// gives "3 items"; zero takes the plural.
        /// </summary>
        static string S(int n, string one, string many) { return n + " " + (n == 1 ? one : many); }

        /// <summary>
        /// Returns at most two rows, missing files first and then missing copies; null inputs count
        /// as empty, and entries with no block id are dropped.
        /// </summary>
        public static List<Problem> Rows(IList<Db.MissingFile> files, IList<Db.MissingCopy> copies)
        {
            var list = new List<Problem>();

            // 1) Missing files first, one line per item.
            var byItem = (files ?? new List<Db.MissingFile>())
                .Where(f => f != null && !string.IsNullOrEmpty(f.BlockId))
                .GroupBy(f => f.BlockId)
                .ToList();
            // One row for the whole set; for one item the What is its name, otherwise a count such
            // as "4 items".
            if (byItem.Count > 0)
            {
                // An item reported twice, once for the drawing and once for the symbol, is one
                // group, so it is counted once.
                string first = byItem.Count == 1 ? byItem[0].First().Name ?? "an item" : null;
                Problem r = Row(KeyFiles, "No Copy of Their File",
                                byItem.Count == 1 ? first : S(byItem.Count, "item", "items"),
                                FilesWord, KeyFiles);
                r.Text = S(byItem.Count, "item has", "items have")
                    + " no copy of their file in this project. A project draws only with its own copy, never the library's live file, so placing "
                    + (byItem.Count == 1 ? "it" : "them")
                    + " says \"Its drawing file is missing from the project\". "
                    + FilesWord + " copies each file into the project once; the items' names, cards and codes stay the project's.";
                // The per-item detail joins the distinct kinds, so an item missing both files
                // reads "its symbol's file · its drawing file missing", in whatever order the rows
                // came.
                r.Lines = byItem.Select(g => new ProblemLine
                {
                    Text = g.First().Name ?? "an item",
                    Detail = string.Join(" · ", g.Select(f => f.What == "symbol" ? "its symbol's file" : "its drawing file").Distinct().ToArray()) + " missing",
                    Word = FilesWord,
                    Door = DoorFile + g.Key,
                    Tip = "Copies the file from the library into this project — nothing else of the item changes"
                }).ToList();
                list.Add(r);
            }

            // 2) Items on the project's list whose copy is missing.
            var gone = (copies ?? new List<Db.MissingCopy>()).Where(c => c != null && !string.IsNullOrEmpty(c.BlockId)).ToList();
            // Items the library no longer has are still listed, because they count as Unregistered
            // either way.
            if (gone.Count > 0)
            {
                // The row-level fix door is null when no item can be taken from the library, and
                // Row then also clears Fix and FixWord, so the row offers no button.
                var fixable = gone.Where(c => c.InLibrary).ToList();
                // With a single item the What is its raw name, which may be null, unlike the
                // missing-file row, which falls back to "an item".
                Problem r = Row(KeyMissing, "On the List, Copy Missing",
                                gone.Count == 1 ? gone[0].Name : S(gone.Count, "item", "items"),
                                TakeWord, fixable.Count == 0 ? null : gone.Count == 1 ? DoorTakeOne + gone[0].BlockId : DoorTake);
                r.Text = gone.Count == 1
                    ? CountEngineProject.MissingCopyWords(gone[0].Name)
                    : S(gone.Count, "item is", "items are") + " on the project's list but their copies are missing, so they count as Unregistered. "
                      + TakeWord + " copies them from the library, as adding them did.";
                r.Lines = gone.Select(c => new ProblemLine
                {
                    Text = c.Name,
                    Detail = c.InLibrary ? "counts as Unregistered" : "counts as Unregistered · the library no longer has it",
                    Word = TakeWord,
                    Door = DoorTakeOne + c.BlockId,
                    Enabled = c.InLibrary,
                    Tip = c.InLibrary ? "Copies the item from the library into this project" : "Not in the library any more: there is nothing to copy"
                }).ToList();
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Both copy rows share severity Decide, rank 55, family "setup" and no location; the
        /// name-match notes use rank 60 with Know.
        /// </summary>
        static Problem Row(string key, string subject, string what, string fix, string door)
        {
            return new Problem
            {
                Producer = Producer,
                Family = "setup",
                Key = key,
                Sev = Severity.Decide,
                Rank = 55,
                Icon = "◐",
                Subject = subject,
                What = what,
                Fix = door == null ? null : fix,
                FixDoor = door,
                FixWord = door == null ? null : fix,
                Locates = Locates.Nowhere
            };
        }

        /// <summary>Producer entry point. Adds nothing when no project is open.</summary>
        public static void Problems(ProblemList list)
        {
            // GetCurrentProject is asked again below inside a try, so a throw there leaves the
            // project name null rather than losing the notes.
            if (list == null || Db.GetCurrentProject() == null) return;
            foreach (var p in Rows(Db.MissingFiles(), Db.MembersWithoutCopy()))
                list.Add(p);
            string project = null;
            try { var proj = Db.GetCurrentProject(); project = proj == null ? null : proj.Name; }
            catch { project = null; }
            foreach (var p in MatchNotes(Db.ProjectNameMatches(),
                         id => { var b = Db.BlockJobFirst(id); return b == null ? null : b.Name; },
                         project))
                list.Add(p);
        }

        /// <summary>
        /// One informational note per placed name the project matched to an item, by id or by
        /// name. A match whose item has no name gets no note.
        /// </summary>
        public static List<Problem> MatchNotes(IEnumerable<Db.NameMatch> matches,
                                               Func<string, string> itemName, string project)
        {
            var list = new List<Problem>();
            if (matches == null) return list;
            foreach (var m in matches)
            {
                // Matches with no item id are skipped, and so are those whose item name lookup
                // gives null or empty.
                if (m == null || string.IsNullOrEmpty(m.ItemId)) continue;
                string nm = itemName == null ? null : itemName(m.ItemId);
                if (string.IsNullOrEmpty(nm)) continue;
                list.Add(new Problem
                {
                    Producer = Producer,
                    Family = "setup",
                    Key = "namematch:" + (m.ById ? "i:" : "n:") + (m.Placed ?? "").ToLowerInvariant(),
                    Sev = Severity.Know,
                    Rank = 60,
                    Icon = "ℹ",
                    ItemId = m.ItemId,
                    Subject = m.Placed,
                    What = NameItRow.MatchedWhat(nm, project, m.ById),
                    Text = NameItRow.MatchedText(m.Placed, nm, project, m.ById)
                });
            }
            return list;
        }

        /// <summary>Inverse of the row doors, or false.</summary>
        public static bool SplitDoor(string door, out string kind, out string itemId)
        {
            kind = itemId = null;
            // The prefix check is ordinal and case-sensitive: "Copies:take" is rejected.
            if (string.IsNullOrEmpty(door) || !door.StartsWith("copies:", StringComparison.Ordinal)) return false;
            string rest = door.Substring("copies:".Length);
            int c = rest.IndexOf(':');
            if (c < 0)
            {
                // The whole-row kinds carry no item.
                kind = rest;
                // Whole-row kinds give an empty id, never null, so callers can tell a parsed
                // whole-row door from a failed parse.
                itemId = "";
                // "copies:" alone, or "copies::x", has an empty kind and returns false.
                return kind.Length > 0;
            }
            kind = rest.Substring(0, c);
            itemId = rest.Substring(c + 1);
            return kind.Length > 0;
        }
    }
}
