using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // The Mixed Shelf line.
    //
    // A Surfaces shelf is one thing at every step: its variants are pavings.
    // When the same item also has variants that are Runs (a kerb) or Flights
    // (a step) on that shelf, the shelf is reported as a Decide row.
    //
    // The cure is offered as a door (sub-command "mixedshelf:give:<shelf>"):
    // the project file is copied onto Before a Change first, then each variant
    // takes its own kind: the kerb a Run, the step a Flight. Nothing drawn is
    // re-stamped.
    public static class MixedShelfHealth
    {
        public const string Producer = "mixedshelf";
        public const string KeyPrefix = "mixedshelf:";
        // The shelf id follows the prefix; the caller slices. The door word is a
        // sub-command, so OnAction routes it before it reaches the shelf lookup.
        public const string DoorPrefix = "mixedshelf:give:";

        public const string GiveWord = "Give Each Variant Its Kind";
        // Older names for the same wording, kept as aliases for anything that imports this type.
        public const string RunsWord = GiveWord;
        public const string FlightsWord = GiveWord;
        public const string OpenTip = "The item stays one item: each of these variants takes its own kind (a kerb a Run, a step a Flight), with its own card, its own ways and its own count and code (KE-, ST-). The project file is copied onto Before a Change first; nothing drawn is re-stamped. A step drawn with Lay as paving then gets its own row, Flight Drawn as Paving.";

        static string S(int n, string one, string many) => n + " " + (n == 1 ? one : many);

        public static List<Problem> Rows(IList<Db.MixedVariant> notes, System.Func<string, string> shelfName,
            System.Func<string, string> itemName) => Rows(notes, shelfName, itemName, null);

        // The sentence behind a mixed item. `itemKeys` is the item's declared vocabulary
        // (Db.GetDeclaredVariants): it names the surface types the item is made of, so the line reads
        // "1 Concrete Flag variant among its Concrete Pavings" rather than the generic "among its
        // pavings". `itemKeys` stays optional for old callers; with no vocabulary the generic sentence
        // is the answer.
        public static List<Problem> Rows(IList<Db.MixedVariant> notes, System.Func<string, string> shelfName,
            System.Func<string, string> itemName, System.Func<string, IList<string>> itemKeys)
        {
            var rows = new List<Problem>();
            if (notes == null) return rows;
            // Notes without a shelf id are dropped; each remaining shelf yields at most one
            // Problem.
            foreach (var group in notes.Where(n => n != null && !string.IsNullOrEmpty(n.ShelfId)).GroupBy(n => n.ShelfId))
            {
                var runs = group.Where(n => HardKind.IsRunWord(HardKind.KeyWord(n.VariantKey))).ToList();
                var flights = group.Where(n => HardKind.IsFlightWord(HardKind.KeyWord(n.VariantKey))).ToList();
                // A shelf whose noted variants are neither Runs nor Flights gets no row here.
                if (runs.Count == 0 && flights.Count == 0) continue;   // only by-name / blank markers here: a Decide card owns that
                var shelf = SafeName(shelfName, group.Key);
                // An empty or failing name lookup still gives a readable subject.
                if (shelf.Length == 0) shelf = "a hardscape shelf";
                var words = new List<string>();
                if (runs.Count > 0) words.Add(S(runs.Count, "Run", "Runs"));
                if (flights.Count > 0) words.Add(S(flights.Count, "Flight", "Flights"));
                // A shelf mixing both kinds cannot be one kind, so the healing wording is the only
                // one that leads anywhere. The door stays one per shelf.
                var word = runs.Count > 0 ? GiveWord : FlightsWord;
                var lines = new List<ProblemLine>();
                // Runs come before Flights in each item's list; a null item id groups with the
                // empty id and reads "an item".
                foreach (var item in runs.Concat(flights).GroupBy(n => n.ItemId ?? ""))
                {
                    var label = SafeName(itemName, item.Key);
                    if (label.Length == 0) label = "an item";
                    // The line names what each variant is, counted per word.
                    lines.Add(new ProblemLine
                    {
                        Text = label + ": " + ItemWords(item.Select(n => HardKind.KeyWord(n.VariantKey)), Keys(itemKeys, item.Key)),
                        Detail = "the item stays one item; each variant takes its own kind",
                        Word = word,
                        Door = DoorPrefix + group.Key,
                        Tip = OpenTip
                    });
                }
                var findings = new Problem
                {
                    Producer = Producer, Family = "setup", Key = KeyPrefix + group.Key,
                    Sev = Severity.Decide, Rank = 56, Icon = "◐",
                    Subject = "Mixed Shelf: " + string.Join(" · ", words.ToArray()) + " Among Pavings",
                    What = shelf, Fix = word, FixWord = word, FixDoor = DoorPrefix + group.Key,
                    Locates = Locates.Nowhere, DataOnly = true, Tip = OpenTip, Lines = lines
                };
                // The tail of this text repeats OpenTip word for word; a change to one wording
                // leaves the other as it was.
                findings.Text = shelf + " stays a Surfaces shelf, so "
                    + string.Join(" and ", lines.Select(l => l.Text).ToArray())
                    + " — they draw by their Placed As word today; given their kinds they get their own card, count and code. The item stays one item: each of these variants takes its own kind (a kerb a Run, a step a Flight), with its own card, its own ways and its own count and code (KE-, ST-). The project file is copied onto Before a Change first; nothing drawn is re-stamped. A step drawn with Lay as paving then gets its own row, Flight Drawn as Paving.";
                rows.Add(findings);
            }
            return rows;
        }

        // "1 Concrete Flag variant and 2 Step variants among its X and Y": the noted words counted
        // case-insensitively, then the item's declared surface words (Runs and Flights left out).
        // With no surface words the sentence ends "among its pavings".
        public static string ItemWords(System.Collections.Generic.IEnumerable<string> notedWords, IList<string> allKeys)
        {
            var pair = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>>();
            foreach (var w in notedWords ?? System.Linq.Enumerable.Empty<string>())
            {
                var word = (w ?? "").Trim();
                // Counting is case-insensitive while keeping first-seen order, which a plain
                // dictionary would not promise.
                var found = pair.FindIndex(c => System.String.Equals(c.Key, word, System.StringComparison.OrdinalIgnoreCase));
                if (found < 0) pair.Add(new System.Collections.Generic.KeyValuePair<string, int>(word, 1));
                else pair[found] = new System.Collections.Generic.KeyValuePair<string, int>(pair[found].Key,
                    pair[found].Value + 1);
            }
            var noted = pair.Select(c => c.Value + " " + c.Key + (c.Value == 1 ? " variant" : " variants"))
                .ToList();
            // Declared words are de-duplicated case-insensitively; empty words, Runs and Flights
            // never appear among the surfaces.
            var surfaceWords = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(allKeys ?? new System.Collections.Generic.List<string>(),
                    HardKind.KeyWord),
                    w => w.Length > 0 && !HardKind.IsRunWord(w) && !HardKind.IsFlightWord(w)),
                System.StringComparer.OrdinalIgnoreCase));
            // With no noted words the sentence begins with " among its".
            return string.Join(" and ", noted.ToArray()) + " among its "
                + (surfaceWords.Count > 0 ? string.Join(" and ", surfaceWords.ToArray()) : "pavings");
        }

        static System.Collections.Generic.IList<string> Keys(System.Func<string, System.Collections.Generic.IList<string>> f, string itemId)
        {
            if (f == null || string.IsNullOrEmpty(itemId)) return null;
            // A failing vocabulary lookup falls back to the generic "pavings" ending rather than
            // dropping the row.
            try { return f(itemId); } catch { return null; }
        }

        static string SafeName(System.Func<string, string> f, string id)
        {
            if (f == null || string.IsNullOrEmpty(id)) return "";
            // Names are trimmed, so a whitespace-only name counts as empty and takes the caller's
            // fallback.
            try { return (f(id) ?? "").Trim(); } catch { return ""; }
        }

        // Reads the live notes. Skips when the base is not ready.
        public static void Problems(ProblemList list)
        {
            if (list == null || !Db.IsReady) return;
            var notes = Db.MixedShelfNotes();
            // Only the count is checked, so a null from MixedShelfNotes would throw here.
            if (notes.Count == 0) return;
            foreach (var p in Rows(notes,
                id => { var c = HardKind.Shelf(id); return c == null ? "" : c.Name; },
                id => { try { var d = Db.ItemInScope(id); return d == null ? "" : d.Name; } catch { return ""; } },
                id => { try { return Db.GetDeclaredVariants(id); } catch { return null; } }))
                list.Add(p);
        }

        // The door word dispatches a sub-command; everything after the prefix is the shelf id.
        public static string ShelfOfDoor(string door)
        {
            if (string.IsNullOrEmpty(door) || !door.StartsWith(DoorPrefix, System.StringComparison.Ordinal)) return null;
            // Example: "mixedshelf:give:S12" gives "S12"; the bare prefix gives an empty id, not
            // null.
            return door.Substring(DoorPrefix.Length);
        }
    }
}
