using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // The words every piece of the Sheets home shows. One place, so the toolbar
    // chip and the home are never out of step · and so the lines can be tested
    // without AutoCAD in the way.
    public static class SheetsHome
    {
        // The states a sheet can be in, in words the people who use this
        // trade already know.
        public const string Changed = "chg";
        public const string Issued = "iss";
        public const string Never = "new";
        public const string Missing = "miss";
        public const string NotCut = "gone";
        // On the set, not on the drawing list.
        public const string NotListed = "ghost";
        // Re-cut dropped the sheet's piece: its number shows but the piece is gone. Distinct
        // from NotCut because the remedy is different - Pick Its Piece… reattaches it. A sheet
        // whose file is gone is Missing, not this.
        public const string Lost = "lost";

        // The Sheets home window.
        public const int W = 980;
        public const int H = 660;
        // The sheet map: the tile, the paper inside it, and the card a sheet's map is fitted into.
        public const int TileW = 160;
        public const int TileH = 198;
        public const int PaperW = 146;
        public const int PaperH = 96;
        public const int MapW = 242;
        public const int MapH = 158;

        // The lines, written once. The chip, the empty sheet, the report and the
        // card all read these --- so they all say the same thing the same way.
        public const string NoPlanCut = "No plan cut yet";
        public const string EmptySet = "No sheet in the set yet · sheets live in Sheet files: Make Their Files… makes them from the cut.";
        public const string EmptyFoot = "No sheet in the set yet · sheets live in Sheet files · Make Their Files… makes them";
        public const string MakeOnePiece = "Make Their Files… puts one there";
        public const string LastOutEmptySet = "No sheet in the set has an issue";
        // The name a set that shares the still drawing's cut carries, in the plan boxes, the scoping
        // lines and the reports. One word, so every place that says it says it the same way.
        public const string SharedCut = "The Shared Cut";
        // Re-cut lost a piece · the sheet's number shows on every surface but the piece is gone.
        // The words the chip and every surface that names the state share.
        public const string LostChip = "Lost Its Piece · Pick Its Piece…";
        public const string PickAct = "Pick Its Piece…";
        public const string MatchAct = "Match by Name";

        // True when a re-read found a sheet's drawing file gone. A path nothing
        // wrote down is not a file that is missing · nothing promised it was there.
        public static bool FileNotFound(string path, Func<string, bool> exists)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A null `exists` falls back to File.Exists. Any exception from the check counts as
            // not found rather than escaping to the caller.
            try { return !(exists ?? File.Exists)(path); }
            catch { return true; }
        }

        // Whether the set's drawing lists moved since this look at them. Keyed by path, so a list
        // given in a different order is the same list and is not a reason to re-read the folder.
        public static bool DiskMoved(IDictionary<string, bool> seen, IEnumerable<string> paths, Func<string, bool> exists)
        {
            return DiskMovedWhich(seen, paths, exists) != null;
        }

        // WHICH path the drawing lists moved about, or null when none did · so a refresh can fold
        // or unfold ONLY that one list. `seen` remembers each path's last read; a path it never
        // met does not count. A lookup that throws counts as the file not being there.
        public static string DiskMovedWhich(IDictionary<string, bool> seen, IEnumerable<string> paths, Func<string, bool> exists)
        {
            if (seen == null || paths == null) return null;
            var ex = exists ?? File.Exists;
            var last = new Dictionary<string, bool>(StringComparer.Ordinal);
            // Previous reads are re-keyed the same way as the incoming paths, so a stored path and
            // a given path that differ only in case or form still pair. When two stored paths
            // share a key, the first one met wins.
            foreach (var kv in seen)
            {
                var key = KeyOf(kv.Key);
                if (key != null && !last.ContainsKey(key)) last[key] = kv.Value;
            }
            foreach (var p in paths)
            {
                if (string.IsNullOrEmpty(p)) continue;
                bool was;
                var key = KeyOf(p);
                // A path with no earlier read has nothing to differ from, so it never counts as
                // moved.
                if (key == null || !last.TryGetValue(key, out was)) continue;
                bool now;
                // A lookup that throws reads as "not there", which matches FileNotFound treating a
                // throw as missing.
                try { now = ex(p); } catch { now = false; }
                // Returns the first path whose existence flipped, in the order `paths` gives. A
                // later flip in the same call is not reported.
                if (now != was) return p;
            }
            return null;
        }

        // The key a path is seen and forgotten by · Edit Sheets' own (DrawingPath.Key), so the two
        // never disagree about which file is which. A key that cannot be taken still has to pair
        // with itself, so a question about one comes out the way it went the time before.
        private static string KeyOf(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return DrawingPath.Key(path) ?? path.Trim().ToLowerInvariant(); }
            catch { return path.Trim().ToLowerInvariant(); }
        }

        // True when the sheet owns its drawing file · the same file the registry's own sheet
        // command works on.
        public static bool HasItsOwnFile(string path, Func<string, bool> exists, Func<string, bool> isSheet)
        {
            // A path that is empty or points at no file cannot belong to the sheet, so `isSheet`
            // is never asked about it.
            if (string.IsNullOrEmpty(path) || FileNotFound(path, exists)) return false;
            try { return isSheet != null && isSheet(path); }
            catch { return false; }
        }

        // The state of one sheet, in priority order: its file gone is a problem before anything
        // else; its piece gone from the cut is a problem; then never issued; and only then
        // issued or changed since.
        public static string StateOf(bool fileMissing, bool pieceNotCut, bool everIssued,
                                     bool changedSince)
        {
            // The four-flag form never reports Lost. It passes pieceLost as false.
            return StateOf(fileMissing, false, pieceNotCut, everIssued, changedSince);
        }

        // The state of one sheet · missing (file not at its path), lost (re-cut dropped its
        // piece), not-cut (piece missing from the cut), never, changed or issued.
        public static string StateOf(bool fileMissing, bool pieceLost, bool pieceNotCut, bool everIssued,
                                     bool changedSince)
        {
            // The order is the priority: with every flag set the result is Missing, and
            // Changed/Issued come back only when no problem flag and the never-issued test all
            // pass.
            if (fileMissing) return Missing;
            if (pieceLost) return Lost;
            if (pieceNotCut) return NotCut;
            if (!everIssued) return Never;
            return changedSince ? Changed : Issued;
        }

        public static bool NeedsALook(string state)
        {
            // Changed is not here. It is amber in ChipTone but counts as normal work, so changed
            // sheets land in Groups, not in the needs-a-look rows.
            return state == Missing || state == NotCut || state == NotListed || state == Lost;
        }

        // One sheet's chip · the whole problem or the whole state, in words. `letter` and
        // `next` are the drawing's own revision letters. When the state is Changed and the
        // sheet knows both its cut letter and the next letter, the chip says the update
        // outright: `Rev A · B* · Changed`.
        public static string ChipWords(string state, string letter, string next)
        {
            var l = string.IsNullOrWhiteSpace(letter) ? "" : letter.Trim();
            var n = string.IsNullOrWhiteSpace(next) ? "" : next.Trim();
            // The "Rev A · B* · Changed" form needs both letters after trimming. Otherwise it
            // falls back to the one-letter chip.
            if (state == Changed && l.Length > 0 && n.Length > 0)
                return "Rev " + l + " · " + n + "* · Changed";
            return ChipWords(state, letter);
        }

        public static string ChipWords(string state, string letter)
        {
            var l = string.IsNullOrWhiteSpace(letter) ? "" : letter.Trim();
            switch (state)
            {
                case Changed: return l.Length > 0 ? "Rev " + l + " · Changed Since " + l
                                                  : "Changed Since Its Issue";
                case Issued: return l.Length > 0 ? ("Rev " + l + " · As Issued") : "As Issued";
                case Missing: return "File Not Found";
                case NotCut: return "Its Piece Is Not Cut";
                case Lost: return LostChip;
                case NotListed: return "Not in a Listed Drawing";
                // Never and any unknown state both read "Never Issued".
                default: return "Never Issued";
            }
        }

        // The dot grammar: amber is a problem, the honest jade is as issued, grey is nothing yet.
        public static string ChipTone(string state)
        {
            switch (state)
            {
                case Changed: case Missing: case NotCut: case NotListed: case Lost: return "amb";
                case Issued: return "ok";
                default: return "grey";
            }
        }

        // The strip's tabs: the plans the sheets speak for, or the drawing's plans when no
        // sheet does. Only plans the cut still has a piece for.
        public static List<string> StripPlans(IList<string> office, Func<string, bool> isCut,
                                              IEnumerable<string> sheetPlans,
                                              IEnumerable<string> drawingPlans)
        {
            var sheet = Ranked(office, isCut, sheetPlans);
            // The drawing's plans are used only when no sheet plan survives ranking, not merely
            // when `sheetPlans` is empty.
            return sheet.Count > 0 ? sheet : Ranked(office, isCut, drawingPlans);
        }

        // The tabs a window SHOWS when it is narrower than the tabs want · as many as fit, in
        // the order the caller already ranked them, and the rest one tab · "+N ▾" · that opens
        // the ones left out. The picked tab is never one of the left out: when the pick fell
        // below the cut, it takes the last tab's place. `width` is the tab's width in the
        // window's own units, so the math lives here in a form the tests can run.
        public static List<string> StripShown(IList<string> plans, int picked,
                                              Func<string, double> width, double total,
                                              double pad, out List<string> rest)
        {
            rest = new List<string>();
            var all = plans == null ? new List<string>() : new List<string>(plans);
            if (all.Count == 0) return all;
            for (int n = all.Count; n >= 1; n--)
            {
                var shown = all.Take(n).ToList();
                // When the picked tab sits at or past the cut, it replaces the last shown tab so
                // it stays visible. With five plans, picked 4 and n 3, the shown tabs are plans 0,
                // 1 and 4, and plans 2 and 3 go into the "+2 ▾" tab.
                if (picked >= n && picked < all.Count) shown[n - 1] = all[picked];
                var left = all.Where(p => !shown.Contains(p)).ToList();
                // The "+N ▾" tab takes a cell of its own only when something is left out. Four
                // shown tabs plus a more-tab split the total five ways.
                int cells = n + (left.Count > 0 ? 1 : 0);
                double cell = total / cells;
                double needed = shown.Max(p => width(p));
                if (left.Count > 0) needed = Math.Max(needed, width(MoreWord(left.Count)));
                // Each shown tab gets an equal share, so the widest tab (or the more-tab's own
                // word) plus pad must fit one cell. At n == 1 the loop stops anyway, so the strip
                // always shows at least one tab, even when it overflows.
                if (needed + pad <= cell || n == 1) { rest = left; return shown; }
            }
            // Reached only if the loop never returned, which the n == 1 stop rules out once the
            // list has a tab.
            return all;
        }

        // The word the clipped tabs share · "+3 ▾", one word of legible width.
        public static string MoreWord(int n) { return "+" + n + " ▾"; }

        // The last-out line, when there is a sheet at all: a set with nothing in it has
        // nothing issued, so it does not repeat the empty set's line.
        public static string LastOutFor(int sheetsInSet, string lastOutLine)
        {
            return sheetsInSet > 0 ? (lastOutLine ?? "") : LastOutEmptySet;
        }

        // The office's plans that `plans` names and the cut still has, most named first,
        // ties in the office's own order.
        private static List<string> Ranked(IList<string> office,
            Func<string, bool> isCut, IEnumerable<string> plans)
        {
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (plans != null)
                foreach (var p in plans)
                    if (!string.IsNullOrWhiteSpace(p))
                        seen[p.Trim()] = seen.TryGetValue(p.Trim(), out var c) ? c + 1 : 1;
            var list = new List<string>();
            if (office != null)
                foreach (var p in office)
                    if (!string.IsNullOrWhiteSpace(p) && seen.ContainsKey(p) &&
                        (isCut == null || isCut(p)) &&
                        !list.Exists(x => string.Equals(x, p, StringComparison.OrdinalIgnoreCase)))
                        list.Add(p);
            var order = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < list.Count; i++) order[list[i]] = i;
            // The sort puts the most-named plans first. Ties keep the office order captured just
            // above, since `order` holds each plan's index in the filtered office list.
            return list.OrderByDescending(p => seen[p]).ThenBy(p => order[p]).ToList();
        }

        // What one sheet says about it, for a piece's own chip line: the number, the title
        // and the chip. One function, so the plan window's tabs and the Sheets home card
        // that links to them word a piece the same way.
        public static string PieceWords(string label, Tile t, string plan)
        {
            if (t == null) return label + " has no " + plan + " sheet · " + MakeOnePiece;
            // This assumes Title and Chip are non-null. Tile starts both as "".
            return label + " · " + t.Number + (t.Title.Length > 0 ? " " + t.Title : "") + " · " + t.Chip;
        }

        // How much each state deserves to be looked at FIRST · the one number the summary, the
        // group head and a piece tab are ranked by. A missing file ranks highest, then not-listed,
        // not-cut and lost, then changed-since, then never-issued, and the jade Issued rows last.
        public static int NeedRank(string state)
        {
            switch (state)
            {
                case Missing: return 6;
                // NotListed, NotCut and Lost tie at 5. No state maps to 4, and unknown states get
                // 0.
                case NotListed: case NotCut: case Lost: return 5;
                case Changed: return 3;
                case Never: return 2;
                case Issued: return 1;
                default: return 0;
            }
        }

        // The one sheet a whole piece deserves · what its chip and its piece tab are ranked
        // by: the sheet that needs the most attention, never an average over the sheets.
        public static Tile Neediest(IEnumerable<Tile> onPiece)
        {
            Tile best = null;
            foreach (var t in onPiece ?? Enumerable.Empty<Tile>())
                if (t != null && (best == null || NeedRank(t.State) > NeedRank(best.State)))
                    best = t;
            return best;
        }

        public static string PieceWordsAll(string label, IList<Tile> onPiece)
        {
            var all = (onPiece ?? new List<Tile>()).Where(t => t != null).ToList();
            if (all.Count == 0) return label + " has no sheet · " + MakeOnePiece;
            // The items are listed problems first, so the first line a user reads is the
            // thing to go and do.
            var head = label + " · " + Sheets(all.Count);
            var sb = new System.Text.StringBuilder(head);
            // Problems come first, then by plan case-insensitively, then by number ordinally. An
            // empty number falls back to the layout name.
            foreach (var t in all.OrderByDescending(x => NeedRank(x.State))
                                 .ThenBy(x => x.Plan ?? "", StringComparer.OrdinalIgnoreCase)
                                 .ThenBy(x => x.Number ?? "", StringComparer.Ordinal))
                sb.Append('\n').Append((t.Plan ?? "").Trim()).Append(' ')
                    .Append(t.Number.Length > 0 ? t.Number : (t.S == null ? "" : t.S.Layout ?? ""))
                    .Append(" · ").Append(t.Chip);
            return sb.ToString();
        }

        // The plans whose cut differs from the one most of the plans share, in their own order.
        // Fewer than two plans have nothing to differ from.
        public static List<string> OwnCutPlans(IList<string> plans, Func<string, string> cutOf)
        {
            var front = new List<string>();
            if (plans == null || plans.Count < 2 || cutOf == null) return front;
            var sig = plans.Select(p => cutOf(p) ?? "").ToList();
            // The most common cut signature wins. On a tie, the one seen first in `plans` wins,
            // because IndexOf finds its first occurrence. A null cut counts as "" and forms its
            // own signature.
            var majority = sig.GroupBy(x => x).OrderByDescending(g => g.Count())
                              .ThenBy(g => sig.IndexOf(g.Key)).First().Key;
            for (int i = 0; i < plans.Count; i++)
                if (sig[i] != majority) front.Add(plans[i]);
            return front;
        }

        // A set whose sheet says "File Not Found" is often a set whose drawings moved ---
        // and the sheets know the new file by name alone. Group the missing sheets by their
        // folder and look for the same file name in the lists: that is the relink (same name,
        // different path, a file that exists).
        public sealed class Moved
        {
            public string Folder = "";
            public List<Tile> Tiles = new List<Tile>();
            // missing path → the new path, or null when no list in `listed` has its name.
            public Dictionary<string, string> NewPlace = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Counts only the missing paths that found a new place. Nulls are the ones the lists
            /// did not have.
            /// </summary>
            public int Known => NewPlace.Values.Count(v => v != null);
        }

        public static List<Moved> MovedGroups(IEnumerable<Tile> tiles, IEnumerable<string> listed, Func<string, bool> exists)
        {
            var groups = new List<Moved>();
            var list = (listed ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrEmpty(x)).ToList();
            foreach (var t in tiles ?? Enumerable.Empty<Tile>())
            {
                if (t == null || t.S == null || t.State != Missing || string.IsNullOrEmpty(t.S.Path)) continue;
                string dir = "", name = "";
                try { dir = Path.GetDirectoryName(t.S.Path) ?? ""; name = Path.GetFileName(t.S.Path) ?? ""; }
                catch { dir = ""; name = t.S.FileName ?? ""; }
                var g = groups.Find(x => string.Equals(x.Folder, dir, StringComparison.OrdinalIgnoreCase));
                if (g == null) { g = new Moved { Folder = dir }; groups.Add(g); }
                g.Tiles.Add(t);
                // Two sheets on the same missing file join the group but search once. The first
                // result stands for both.
                if (g.NewPlace.ContainsKey(t.S.Path)) continue;
                string found = null;
                foreach (var p in list)
                {
                    string pn;
                    try { pn = Path.GetFileName(p); } catch { continue; }
                    if (!string.Equals(pn, name, StringComparison.OrdinalIgnoreCase)) continue;
                    // The name must differ as a PATH, and the file the lists now point at must exist.
                    if (string.Equals(DrawingPathKey(p), DrawingPathKey(t.S.Path), StringComparison.OrdinalIgnoreCase)) continue;
                    // A null `exists` accepts every same-named path. A throwing one rejects it.
                    bool ok; try { ok = exists == null || exists(p); } catch { ok = false; }
                    if (!ok) continue;
                    found = p; break;
                }
                g.NewPlace[t.S.Path] = found;
            }
            foreach (var g in groups)
                g.Tiles = g.Tiles.OrderBy(x => x.Number ?? "", StringComparer.Ordinal).ToList();
            return groups;
        }

        // A folder in words: "your Desktop" for the Desktop, the root and the leaf for a long
        // path, the path whole otherwise, and "a folder that is gone" for none.
        public static string FolderWords(string dir)
        {
            var p = (dir ?? "").TrimEnd('\\', '/');
            if (p.Length == 0) return "a folder that is gone";
            string leaf;
            try { leaf = Path.GetFileName(p); } catch { leaf = p; }
            if (string.Equals(leaf, "Desktop", StringComparison.OrdinalIgnoreCase)) return "your Desktop";
            string root; try { root = Path.GetPathRoot(p) ?? ""; } catch { root = ""; }
            // Only paths longer than 36 characters with a readable root are shortened. For
            // example, "C:\Projects\...\Sheets" becomes "C:\…\Sheets".
            return root.Length > 0 && p.Length > 36 ? root + "…\\" + leaf : p;
        }

        // The heading of one group of sheets that look for their drawings on a folder.
        public static string MovedHead(Moved g)
        {
            int n = g == null ? 0 : g.Tiles.Count;
            return (n == 1 ? "1 Sheet Looks for Its Drawing" : n + " Sheets Look for Their Drawings")
                + " on " + FolderWords(g == null ? "" : g.Folder);
        }

        // The one line under a group's title: which files the drawing list has now, where,
        // and how many more it does not have.
        public static string MovedLine(Moved g)
        {
            if (g == null) return "";
            var found = g.NewPlace.Where(kv => kv.Value != null).ToList();
            if (found.Count == 0)
                return "the drawing list has no file of " + (g.NewPlace.Count == 1 ? "that name" : "those names")
                    + " · Find Them… points at where they are now";
            var names = found.Select(kv => ShortName(kv.Key)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var dirs = found.Select(kv => DirOf(kv.Value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Two or more names read "A, B and C are"; one name reads "A is".
            string ns = names.Count == 1 ? names[0] + " is" : string.Join(", ", names.Take(names.Count - 1).ToArray()) + " and " + names[names.Count - 1] + " are";
            // Missing paths with no match. They count files, not sheets, since NewPlace is keyed
            // by path.
            int unseen = g.NewPlace.Count - found.Count;
            return ns + " on the drawing list in " + (dirs.Count == 1 ? FolderWords(dirs[0]) : "other folders")
                + (unseen > 0 ? " · " + unseen + " more not on it" : "");
        }

        private static string DirOf(string p) { try { return Path.GetDirectoryName(p ?? "") ?? ""; } catch { return ""; } }

        // A sheet's own line in that group · the number first (or its layout), then the title,
        // then the file's short name.
        public static string MovedLineOf(Tile t)
        {
            if (t == null || t.S == null) return "";
            return (t.Number.Length > 0 ? t.Number : (t.S.Layout ?? "")) + " " + t.Title + " → " + ShortName(t.S.Path);
        }

        // The drawing code at the front of a file name ("L-103 Construction Details.dwg" → "L-103"),
        // or the name itself when it has no code: the shortest thing that still says which drawing.
        public static string ShortName(string path)
        {
            string s;
            try { s = Path.GetFileNameWithoutExtension(path ?? "") ?? ""; } catch { s = path ?? ""; }
            int at = s.IndexOfAny(new[] { '-', ' ', '_' });
            // A code is the text before the first '-', ' ' or '_'. It must be 1 to 5 characters
            // long and contain a digit. "L-103 Details" gives "L", which has no digit, so the
            // whole name "L-103 Details" is returned.
            return at > 0 && at <= 5 && s.Substring(0, at).Any(char.IsDigit) ? s.Substring(0, at) : s;
        }

        // The line Find Them… gives back: what was repointed, off which folder, onto which.
        public static string PointedLine(int sheets, string from, string to)
        {
            return "Pointed " + Sheets(sheets) + " to " + FolderWords(to) + " · they looked on " + FolderWords(from) + " · saved · no drawing was written";
        }

        // ---- the browse pane's rows -------------------------------------------------
        // The sheets that want a hand: missing files first, then by number.
        public static List<Tile> NeedsLook(IEnumerable<Tile> tiles)
        {
            var need = (tiles ?? Enumerable.Empty<Tile>()).Where(t => t != null && t.NeedsLook).ToList();
            need.Sort((a, b) => {
                // Missing sheets come first. Every other needs-a-look state shares second place,
                // ordered by ByNumber.
                int ma = a.State == Missing ? 0 : 1, mb = b.State == Missing ? 0 : 1;
                return ma != mb ? ma.CompareTo(mb) : ByNumber(a, b);
            });
            return need;
        }

        // Numbered sheets before unnumbered ones, then by number, then by title.
        public static int ByNumber(Tile a, Tile b)
        {
            bool na = string.IsNullOrEmpty(a.Number), nb = string.IsNullOrEmpty(b.Number);
            // Sheets with an empty number sort after all numbered ones.
            if (na != nb) return na ? 1 : -1;
            int c = string.Compare(a.Number, b.Number, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
        }

        // The sheets that need no look, grouped by plan: the plans of `order` first, in that
        // order, then any other plan a sheet speaks for. A plan with no such sheet gets no group.
        public static List<KeyValuePair<string, List<Tile>>> Groups(IEnumerable<Tile> tiles,
                                                                    IEnumerable<string> order)
        {
            var all = (tiles ?? Enumerable.Empty<Tile>()).Where(t => t != null && !t.NeedsLook).ToList();
            var plans = new List<string>();
            if (order != null)
                foreach (var p in order)
                    if (!string.IsNullOrEmpty(p) && !plans.Contains(p, StringComparer.OrdinalIgnoreCase))
                        plans.Add(p);
            foreach (var t in all)
                if (!plans.Contains(t.Plan, StringComparer.OrdinalIgnoreCase)) plans.Add(t.Plan);
            var g = new List<KeyValuePair<string, List<Tile>>>();
            foreach (var plan in plans)
            {
                var list = all.Where(t => string.Equals(t.Plan, plan, StringComparison.OrdinalIgnoreCase)).ToList();
                if (list.Count == 0) continue;
                // The rows go by the NUMBER, whose own order is the sheet set order.
                list.Sort(ByNumber);
                g.Add(new KeyValuePair<string, List<Tile>>(plan, list));
            }
            return g;
        }

        // A group's head: the plan and how many sheets it holds.
        public static string GroupHead(string plan, int n)
        {
            return plan + " · " + Sheets(n);
        }

        // A group's verdict, one line.
        public static string GroupSummary(IEnumerable<Tile> tiles)
        {
            var all = (tiles ?? Enumerable.Empty<Tile>()).ToList();
            int changed = all.Count(t => t.State == Changed), never = all.Count(t => t.State == Never);
            int issued = all.Count(t => t.State == Issued);
            var bits = new List<string>();
            if (changed > 0) bits.Add(changed + " changed since " + SinceWord(all.Where(t => t.State == Changed)));
            if (never > 0) bits.Add(never + " never issued");
            if (issued > 0) bits.Add(issued + " as issued");
            return string.Join(" · ", bits.ToArray());
        }

        // "B" when the whole group says one letter; otherwise "their issue".
        public static string SinceWord(IEnumerable<Tile> changed)
        {
            var letters = new List<string>();
            foreach (var t in changed ?? Enumerable.Empty<Tile>())
                if (!letters.Contains(t.Letter ?? "", StringComparer.OrdinalIgnoreCase)) letters.Add(t.Letter ?? "");
            // Mixed letters, or a lone empty letter, read "their issue".
            return letters.Count == 1 && letters[0].Length > 0 ? letters[0] : "their issue";
        }

        public static string Sheets(int n) { return n + (n == 1 ? " sheet" : " sheets"); }

        // "2 sheets" when every sheet here is needing one, "2 sheets · 10 for the set"
        // when this is one plan out of many: the user should know what the drawing's
        // other plans add up to without having to switch tabs.
        public static string LookCount(int sheets, int setRows)
        {
            if (setRows <= 0) return Sheets(sheets);
            // With no sheets here, only the set count shows, e.g. "10 for the set".
            if (sheets <= 0) return setRows + " for the set";
            return Sheets(sheets) + " · " + setRows + " for the set";
        }

        public static string SheetFileHead(string subject, string what, bool stops)
        {
            var head = (subject ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(what)) head += (head.Length > 0 ? " · " : "") + what.Trim();
            return stops ? head + " · Stops the Issue" : head;
        }

        // The head of an overdue issue: its label, or "The Last Issue" when it has none.
        public static string OverdueHead(string label)
        {
            return (string.IsNullOrWhiteSpace(label) ? "The Last Issue" : label.Trim()) + " · No Response";
        }

        // The days past the date agreed, and the days waiting since it went out, in whole days.
        public static string OverdueLine(int overdue, int waiting)
        {
            return overdue + (overdue == 1 ? " day" : " days") + " past the date agreed"
                + (waiting > 0 ? " · " + waiting + (waiting == 1 ? " day" : " days") + " since it went out" : "");
        }

        // How many sheets Issue would put on an outgoing package.
        public static int IssueCount(IEnumerable<Tile> tiles) { return IssueCount(tiles, true); }
        // The same, with never-issued sheets counted only when `ownLetters` says so.
        public static int IssueCount(IEnumerable<Tile> tiles, bool ownLetters)
        {
            return (tiles ?? Enumerable.Empty<Tile>()).Count(t => GoesOut(t, ownLetters));
        }
        // A changed sheet always goes out; a never-issued one only with `ownLetters`.
        public static bool GoesOut(Tile t, bool ownLetters)
        {
            return t != null
                && (t.State == Changed || (ownLetters && t.State == Never));
        }

        // The Issue button's words.
        public static string IssueWords(int n)
        {
            // Zero or fewer sheets keep the bare "Issue…" label.
            return n <= 0 ? "Issue…" : "Issue " + n + (n == 1 ? " Sheet…" : " Sheets…");
        }

        // The tab's summary line, computed once for the home, the tab label and the card.
        public static string Foot(IEnumerable<Tile> tiles)
        {
            var all = (tiles ?? Enumerable.Empty<Tile>()).ToList();
            if (all.Count == 0) return EmptyFoot;
            string fy = Sheets(all.Count), sp = GroupSummary(all);
            if (sp.Length > 0) fy += " · " + sp;
            int wait = all.Count(t => t.NeedsLook);
            // Here "changed" is counted in the summary but not as needing a look, so the two parts
            // never count the same sheet twice.
            if (wait > 0) fy += " · " + wait + (wait == 1 ? " needs" : " need") + " a look";
            return fy;
        }

        // One sheet, against the home's filter words: the query, whatever its case, has to
        // appear somewhere in the sheet's number, title, chip, plan or layout.
        public static bool Matches(Tile t, string q)
        {
            if (t == null) return false;
            string w = (q ?? "").Trim();
            if (w.Length == 0) return true;
            // Null fields join as empty text, so a match can span a joining space, e.g. "1 Site"
            // across number and title.
            string hay = t.Number + " " + t.Title + " " + t.Chip + " " + t.Plan
                + (t.S != null ? " " + t.S.Layout : "");
            return hay.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        // The head over the sheets that lost their piece.
        public static string LostHead(int n)
        {
            return n + (n == 1 ? " sheet lost its piece" : " sheets lost their piece")
                + " when the site was re-cut";
        }
        // Once at the foot of the window: how many Match by Name can put back, and what
        // is left to Pick Its Piece… on.
        public static string LostLine(int n, int byName)
        {
            if (n <= 0) return "";
            if (byName <= 0) return "No name says its part · Pick Its Piece… on each puts it back on the key plan";
            // `byName` at or above `n` is treated as all of them.
            if (byName >= n) return "Match by Name puts " + (n == 1 ? "it" : "all " + n) + " back on the piece " + (n == 1 ? "its" : "their") + " name says · or Pick Its Piece… on each";
            return "Match by Name puts " + byName + " of " + n + " back on the piece their name says · "
                + "Pick Its Piece… for the other " + (n - byName);
        }
        // One lost sheet's line: its number and title, the piece it was on, the part its
        // name says, and its file.
        public static string LostLineOf(Tile t, string wasOn, string named)
        {
            if (t == null || t.S == null) return "";
            var bits = new List<string>();
            bits.Add(((t.Number.Length > 0 ? t.Number : (t.S.Layout ?? "")) + " " + t.Title).Trim());
            if (!string.IsNullOrEmpty(wasOn)) bits.Add("was on " + wasOn);
            if (!string.IsNullOrEmpty(named)) bits.Add("its name says Part " + named);
            var fn = t.S.FileName ?? "";
            if (fn.Length > 0) bits.Add(fn);
            return string.Join(" · ", bits.ToArray());
        }
        public static string MatchedLine(int n, int left)
        {
            return (n > 0 ? "Put " + n + (n == 1 ? " sheet" : " sheets") + " back on " + (n == 1 ? "its piece" : "their pieces") + " by name · saved" : "No sheet's name says a part the cut has now")
                + (left > 0 ? " · " + left + " still to pick (Pick Its Piece…)" : "");
        }
        // What a look-out row says is the problem.
        public static string LookLine(Tile t)
        {
            if (t == null || t.S == null) return "";
            if (t.State == Missing)
            {
                string dir = "", fn = "";
                try { dir = Path.GetDirectoryName(t.S.Path ?? "") ?? ""; fn = Path.GetFileName(t.S.Path ?? ""); }
                catch { dir = ""; fn = t.S.FileName ?? ""; }
                return "its file " + fn + " is not at " + (dir.Length > 0 ? dir : "its path");
            }
            if (t.State == NotCut)
                return "its piece " + (t.Cut.Length > 0 ? t.Cut : "") + " is no longer cut";
            if (t.State == Lost)
                return "it lost its piece when the site was re-cut · Pick Its Piece…";
            if (t.State == NotListed)
                return "its file " + t.S.FileName + " is not in Drawings · add the file there, or take the sheet out";
            return "";
        }
        // The sheets of the set that live in the same drawing file as `path`.
        public static List<ProjectSheet> SameFile(IEnumerable<ProjectSheet> set, string path)
        {
            var same = new List<ProjectSheet>();
            if (set == null || string.IsNullOrEmpty(path)) return same;
            foreach (var s in set)
                if (s != null && string.Equals(DrawingPathKey(s.Path), DrawingPathKey(path),
                                               StringComparison.OrdinalIgnoreCase)) same.Add(s);
            return same;
        }

        // A path's full form, when the path can be read; the path as given when it cannot.
        private static string DrawingPathKey(string p)
        {
            // A path that cannot be made full is compared as given. Null becomes "".
            try { return string.IsNullOrEmpty(p) ? "" : Path.GetFullPath(p); }
            catch { return p ?? ""; }
        }

        public static string FoundLine(string file, IList<string> numbers)
        {
            var found = numbers == null ? new List<string>() : numbers.Where(x => !string.IsNullOrEmpty(x)).ToList();
            string what = found.Count == 0 ? "its sheets"
                : found.Count == 1 ? found[0]
                : string.Join(", ", found.Take(found.Count - 1).ToArray()) + " and " + found[found.Count - 1];
            return "Found " + file + " · " + what + " back in the set";
        }

        // A sheet's title: the one the user typed here, else Edit Sheets' own, else its layout name.
        public static string TileTitle(ProjectSheet s, SheetSet.Ctx ctx, Func<string, string> typedTitle)
        {
            if (s == null) return "";
            // 1. A title the user typed in this Sheets home.
            try
            {
                var own = typedTitle == null ? null : typedTitle(s.Id);
                if (!string.IsNullOrWhiteSpace(own)) return own.Trim();
            }
            catch { }
            // 2. Edit Sheets' data, in its own words.
            string t = "";
            try { t = TitleCase(SheetSet.TitleFor(s, ctx)); } catch { t = ""; }
            // The layout name is the last fallback and goes through the same cleaning.
            if (t.Length == 0) return TitleCase(s.Layout ?? "");
            return t;
        }

        // A title cleaned of dots and double spaces; an all-caps title is put in title case,
        // leaving words with digits as they are. Anything else stays as typed.
        public static string TitleCase(string title)
        {
            var s = (title ?? "").Trim();
            if (s.Length == 0) return "";
            // This is decided before the dots are removed. A title with no letters at all is never
            // treated as all caps.
            bool allCaps = s.Any(char.IsLetter) && !s.Any(char.IsLower);
            // " · " is replaced first so it leaves one space, not three.
            s = s.Replace(" · ", " ").Replace("·", " ");
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            if (!allCaps) return s;
            var words = s.Split(' ');
            for (int i = 0; i < words.Length; i++)
            {
                var w = words[i];
                // Words with digits, such as "L-103", keep their case.
                if (w.Length == 0 || w.Any(char.IsDigit)) continue;
                words[i] = char.ToUpper(w[0], System.Globalization.CultureInfo.InvariantCulture) + w.Substring(1)
                    .ToLower(System.Globalization.CultureInfo.InvariantCulture);
            }
            return string.Join(" ", words);
        }

        public static string LastOut(string label, string date, string purpose, int sheets)
        {
            // With no label, the date, purpose and count are dropped too.
            if (string.IsNullOrWhiteSpace(label)) return "Nothing issued yet";
            var w = "Last out: " + label.Trim();
            if (!string.IsNullOrWhiteSpace(date)) w += " · " + date.Trim();
            if (!string.IsNullOrWhiteSpace(purpose)) w += " · " + purpose.Trim();
            if (sheets > 0) w += " · " + Sheets(sheets);
            return w;
        }

        // The five statuses the sheet map draws. One place, so the canvas and the tests
        // cannot disagree about what a sheet's state is called.
        public static readonly string[] MapWords = { "Changed Since Its Issue", "Never Issued",
            "As Issued", "File Not Found", "No Sheet" };

        // ----- Sheets home: one sheet as the home shows it.
        public sealed class Tile
        {
            public ProjectSheet S;
            public bool HasFile;      // false when the sheet's own file could not be opened
            public bool Typed;        // the sheet name the user typed is overriding what the drawing knows
            public bool TitleTyped;   // the user typed this sheet's title
            public string Number = "";     // the sheet's number ("E-01"), or "" when it has none
            public string Title = "";      // what the user typed, or what the drawing knows, "" when nobody says
            public string Plan = "";       // the plan this sheet belongs under
            public string State = Never;   // the same words Edit Sheets uses
            public string Letter = "";     // the revision letter it is cut for, when it has one
            public string Chip = "";       // the chip's own words
            public string Cut = "";        // the cut its piece belongs to
            public string OwnTitle = "";   // a sheet's own title fields
            public string NoNumber = "";   // the reason a sheet has no number
            public int NotesShown;         // drawing notes shown
            public int NotesAll;           // drawing notes in all
            /// <summary>
            /// Derived on each read from State, so it cannot drift from NeedsALook.
            /// </summary>
            public bool NeedsLook { get { return SheetsHome.NeedsALook(State); } }
        }
    }
}
