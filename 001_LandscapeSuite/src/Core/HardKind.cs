using System;
using System.Collections;
using System.Collections.Generic;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    // ============================================================
    // HardKind: what a hardscape shelf's things are billed as.
    //
    //   Surfaces — the default for a hardscape shelf.
    //   Runs     — Kerb, Edging, Channel, Coping, Wall, Fence.
    //   Flights  — Steps, Ramp.
    //   Loose    — e.g. Gravel, Mulch, Bark.
    //   Poured   — e.g. Resin-Bound, Asphalt, Wet Pour, Exposed Aggregate.
    //
    // A shelf that is not under the hardscape root has no kind ("").
    // The shelves and the variants' own kinds are read from the current project and
    // cached until the library stamp or the project changes.
    // ============================================================
    public static class HardKind
    {
        public const string Surfaces = "Surfaces";
        public const string Runs = "Runs";
        public const string Flights = "Flights";
        public const string Loose = "Loose";
        public const string Poured = "Poured";

        public const string ProjectKindTip = "This project's shelf only: your library keeps its own kind.";
        public const string NewVariantsRow = "Kind for New Variants";
        public const string NewVariantsTip =
            "What a new variant on this shelf starts as; you change it on its card (Application). Nothing already made changes. This project's shelf only: your library keeps its own.";
        public const string NewVariantsLibraryTip =
            "What a new variant on this shelf starts as; you change it on its card (Application). Nothing already made changes.";

        private static List<Category> _cats;
        private static Dictionary<string, Category> _byId;
        // Per-item shelf memory and the scope it was read for.
        private static readonly Dictionary<string, string> _itemShelf =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static Dictionary<string, string> _variantKinds;
        private static int _stamp = int.MinValue;
        private static string _scope = null;
        private static readonly object _lock = new object();

        /// <summary>The question asked before a project's shelf changes its kind.</summary>
        public static string ProjectKindAsk(string shelf, string now, string kind, int placed)
        {
            return (shelf ?? "This shelf") + " has " + placed + " placed thing"
                + (placed == 1 ? "" : "s") + ". As a " + Norm(kind) + " shelf "
                + (placed == 1 ? "it is " : "they are ") + CountsAs(kind) + " (as "
                + (Norm(now).Length == 0 ? Surfaces : Norm(now)) + " "
                + (placed == 1 ? "it was " : "they were ") + CountsAs(now) + "). Only this "
                + "project's shelf changes; your library keeps its own, and nothing in a "
                + "drawing changes.";
        }
        public static string ProjectKindSaid(string shelf, string kind)
        {
            return (shelf ?? "The shelf") + " is a " + Norm(kind) + " shelf on this "
                + "project; your library keeps its own.";
        }

        /// <summary>The sentence that says what new variants on a shelf start as.</summary>
        public static string NewVariantsSaid(string shelf, string word)
        {
            return "New variants on " + (string.IsNullOrEmpty(shelf) ? "this shelf" : shelf)
                + " start as " + word + " on this project; nothing already made changes.";
        }

        /// <summary>How things of a kind are billed.</summary>
        public static string CountsAs(string kind)
        {
            switch (Norm(kind))
            {
                case Runs:    return "billed in metres, each run by its pieces";
                case Flights: return "counted in flights, risers and tread metres";
                case Loose:   return "billed in m² and m³";
                case Poured:  return "billed in m²";
                default:      return "billed in m² by their variants";
            }
        }

        /// <summary>Canonical kind, or "" for anything that is not one of the five kinds
        /// (case-insensitive).</summary>
        public static string Norm(string kind)
        {
            string k = (kind ?? "").Trim();
            foreach (string each in All)
            {
                if (string.Equals(each, k, StringComparison.OrdinalIgnoreCase)) return each;
            }
            return "";
        }

        /// <summary>Reads a shelf-level kind value: a kind itself, else the kind its word reads as.</summary>
        public static string KindOfShelfValue(string value)
        {
            string k = Norm(value);
            if (k.Length > 0) return k;
            return WhatIsIt.KindOf(value);
        }

        /// <summary>The canonical spelling of a shelf-level kind value.</summary>
        public static string NormShelfValue(string value)
        {
            string k = Norm(value);
            return k.Length > 0 ? k : WhatIsIt.Canon(value);
        }

        public static bool IsRunWord(string word) { return Has(RunWords, word); }
        public static bool IsFlightWord(string word) { return Has(FlightWords, word); }

        /// <summary>The run words a shelf with no kind still reads as runs.</summary>
        public static readonly string[] OldRunWords = new string[] { "Kerb", "Edging", "Channel", "Fence", "Wall" };

        private static bool Has(string[] list, string word)
        {
            string w = (word ?? "").Trim();
            if (w.Length == 0) return false;
            foreach (string each in list)
                if (string.Equals(each, w, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The kind a hardscape shelf shows and books. Walks Category.ParentId: the first
        /// shelf that has one wins, and a chain that sets none reads Surfaces. A shelf that
        /// is not hardscape at any level, or the hardscape root itself, is no kind.
        /// </summary>
        public static string Of(string categoryId, IList<Category> cats)
        {
            bool own;
            return Of(categoryId, cats, out own);
        }

        /// <summary>Of, and whether a shelf in the chain chose the kind itself. No cats
        /// means "" — never Surfaces.</summary>
        public static string Of(string categoryId, IList<Category> cats, out bool own)
        {
            own = false;
            // No cats or no id gives no kind, so a caller that has not loaded the shelves never
            // sees a false Surfaces.
            if (cats == null || string.IsNullOrEmpty(categoryId)) return "";
            // Duplicate ids keep the first shelf seen; later copies are ignored.
            var byId = new Dictionary<string, Category>(StringComparer.Ordinal);
            foreach (Category c in cats)
                if (c != null && !string.IsNullOrEmpty(c.Id) && !byId.ContainsKey(c.Id)) byId[c.Id] = c;
            Category start;
            if (!byId.TryGetValue(categoryId, out start)) return "";

            // Find the top of the chain and confirm it is the hardscape root.
            Category t = start; int g = 0;
            // The 32-step cap stops a parent cycle from looping forever; a chain that deep is read
            // as if its top were reached.
            while (t != null && !string.IsNullOrEmpty(t.ParentId) && g++ < 32)
            {
                Category up;
                if (!byId.TryGetValue(t.ParentId, out up)) break;   // broken chain: still read what we reached
                t = up;
            }
            // Only a chain whose top is the hardscape root has a kind; every other tree answers
            // "".
            if (t == null || Domain.KnownOrNone(t.Name) != "hard") return "";

            // Walk up from here: the first shelf that chose a kind wins.
            if (t == start) return "";
            Category at = start; int h = 0;
            while (at != null && h++ < 32)
            {
                // A shelf value may be a kind or a word such as "Gravel"; either counts as the
                // shelf choosing, and the nearest such shelf beats any ancestor.
                string k = KindOfShelfValue(at.Kind);
                if (k.Length > 0) { own = true; return k; }
                // A missing parent ends the walk as if the chain had set nothing, which reads
                // Surfaces.
                if (string.IsNullOrEmpty(at.ParentId) || !byId.TryGetValue(at.ParentId, out at)) break;
            }
            // Under the hardscape root with no shelf choosing: the default kind.
            return Surfaces;
        }


        /// <summary>The run sort a shelf's things are read as, from its code, else from its
        /// name; "" when neither says.</summary>
        public static string RunSortOfShelf(Category shelf)
        {
            if (shelf == null) return "";
            switch ((shelf.Code ?? "").Trim().ToUpperInvariant())
            {
                case "KE": return "Kerb";
                case "ED": return "Edging";
                case "CH": return "Channel";
                case "CP": return "Coping";
                case "WA": return "Wall";
                case "FE": return "Fence";
            }
            string n = (shelf.Name ?? "").ToLowerInvariant();
            if (n.Contains("kerb") || n.Contains("curb")) return "Kerb";
            if (n.Contains("edg")) return "Edging";
            if (n.Contains("chann") || n.Contains("drain")) return "Channel";
            if (n.Contains("coping")) return "Coping";
            if (n.Contains("wall")) return "Wall";
            if (n.Contains("fenc") || n.Contains("rail")) return "Fence";
            return "";
        }

        /// <summary>The flight sort of a shelf. Default Steps; an RA code, or a name that
        /// says ramp and not step, makes a Ramp.</summary>
        public static string FlightSortOfShelf(Category shelf)
        {
            if (shelf == null) return "Steps";
            string code = (shelf.Code ?? "").Trim().ToUpperInvariant();
            if (code == "RA") return "Ramp";
            if (code == "ST") return "Steps";
            string n = (shelf.Name ?? "").ToLowerInvariant();
            if (n.Contains("ramp") && !n.Contains("step")) return "Ramp";
            return "Steps";
        }

        /// <summary>
        /// What a thing placed from a shelf is, given its kind and its stored word. A run or
        /// flight word that fits the kind is kept in its canonical spelling; otherwise the
        /// shelf's own sort answers. Loose and poured things never read as a run or flight word.
        /// </summary>
        public static string PlacedAs(string kind, Category shelf, string word)
        {
            string w = (word ?? "").Trim();
            switch (Norm(kind))
            {
                case Runs:
                    if (IsRunWord(w)) return Canon(RunWords, w);
                    break;
                case Flights:
                    if (IsFlightWord(w)) return Canon(FlightWords, w);
                    return FlightSortOfShelf(shelf);
                case Loose:
                case Poured:
                    return (IsRunWord(w) || IsFlightWord(w)) ? "" : w;
                default:
                    return w;
            }
            string sort = RunSortOfShelf(shelf);
            return sort.Length > 0 ? sort : "Kerb";
        }

        /// <summary>The canonical spelling of a word in the list.</summary>
        private static string Canon(string[] list, string w)
        {
            foreach (string each in list)
                if (string.Equals(each, w, StringComparison.OrdinalIgnoreCase)) return each;
            return w;
        }

        /// <summary>The words a shelf of this kind offers: a Runs shelf its run words, a
        /// Flights shelf Steps and Ramp, a Loose/Poured shelf the given words minus the run
        /// and flight words, and any other shelf the given words minus NotSurfaceWords.</summary>
        public static List<string> PlacedAsChoices(string kind, IEnumerable<string> words)
        {
            var output = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = delegate(string s)
            {
                string t = (s ?? "").Trim();
                if (t.Length > 0 && seen.Add(t)) output.Add(t);
            };
            switch (Norm(kind))
            {
                case Runs:
                    foreach (string w in RunWords)
                        if (!WhatIsIt.IsRestudied(w)) add(w);
                    break;
                case Flights:
                    foreach (string w in FlightWords) add(w);
                    break;
                case Loose:
                case Poured:
                    if (words != null) foreach (string w in words)
                        if (!IsRunWord(w) && !IsFlightWord(w)) add(w);
                    break;
                default:
                    if (words != null) foreach (string w in words)
                        if (!Has(NotSurfaceWords, w)) add(w);
                    break;
            }
            return output;
        }

        /// <summary>The kind a set of words shares: Runs when all are run words, Flights
        /// when all are flight words, else Surfaces (mixed when run or flight words are
        /// among them).</summary>
        public static string KindFromWords(IEnumerable<string> words, out bool mixed)
        {
            mixed = false;
            int runs = 0, flights = 0, rest = 0;
            if (words != null) foreach (string w in words)
                {
                    if (IsRunWord(w)) runs++;
                    else if (IsFlightWord(w)) flights++;
                    else rest++;
                }
            if (runs > 0 && flights == 0 && rest == 0) return Runs;
            if (flights > 0 && runs == 0 && rest == 0) return Flights;
            mixed = runs + flights > 0;
            return Surfaces;
        }

        /// <summary>Drops the cached shelves.</summary>
        public static void Forget()
        {
            lock (_lock) { _stamp = int.MinValue; _itemShelf.Clear(); }
        }

        /// <summary>
        /// Must be called under _lock; it rewrites every cache field.
        /// </summary>
        private static void Load()
        {
            // With no database, the caches are emptied and the stamp reset so the next call
            // reloads as soon as the database is ready.
            if (!Db.IsReady)
            {
                _cats = new List<Category>();
                _byId = new Dictionary<string, Category>(StringComparer.Ordinal);
                _itemShelf.Clear();
                _stamp = int.MinValue;
                return;
            }
            string scope;
            // A failed project lookup is read as the empty scope rather than stopping the load.
            try { scope = Db.CurrentProjectId() ?? ""; } catch { scope = ""; }
            // The cache holds only while both the library stamp and the project are unchanged;
            // switching projects must reload, because kinds and variant kinds are per project.
            if (_cats != null && _stamp == Db.LibraryStamp && string.Equals(_scope, scope, StringComparison.Ordinal))
            {
                return;
            }
            List<Category> cats;
            bool readAll = true;
            try { cats = Db.GetCategoriesFlat() ?? new List<Category>(); }
            catch (Exception ex)
            {
                // Say so, or every hardscape shelf reads Surfaces and nothing anywhere says why.
                Fault.Note("HardKind — the shelves were not read; every hardscape shelf reads Surfaces", ex);
                cats = new List<Category>();
                readAll = false;
            }
            _cats = cats;
            _byId = new Dictionary<string, Category>(StringComparer.Ordinal);
            foreach (Category c in cats)
            {
                if (c != null && !string.IsNullOrEmpty(c.Id) && !_byId.ContainsKey(c.Id)) _byId[c.Id] = c;
            }
            // Item-to-shelf memory was read for the old scope, so it is dropped with the shelves.
            _itemShelf.Clear();

            // The variants this project booked as a kind of their own.
            _variantKinds = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                foreach (Db.VariantKindNote n in Db.VariantKindNotes())
                    if (n != null && !string.IsNullOrEmpty(n.ItemId)) _variantKinds[VKey(n.ItemId, n.VariantKey)] = Norm(n.Kind);
            }
            catch (Exception ex)
            {
                Fault.Note("HardKind — the variants' own kinds were not read; a mixed item reads by its Placed As words", ex);
                readAll = false;
            }

            // The stamp and scope are set last and only after every read succeeded, so a load that
            // threw or failed a read is retried on the next call.
            if (readAll) { _stamp = Db.LibraryStamp; _scope = scope; }
            else _stamp = int.MinValue;
        }

        /// <summary>The kind this shelf's things are billed as, off the cached shelves.</summary>
        public static string Of(string categoryId)
        {
            lock (_lock) { Load(); return Of(categoryId, _cats); }
        }

        /// <summary>The shelf itself, off the same cache Of reads.</summary>
        public static Category Shelf(string categoryId)
        {
            if (string.IsNullOrEmpty(categoryId)) return null;
            lock (_lock) { Load(); Category c; return _byId.TryGetValue(categoryId, out c) ? c : null; }
        }

        /// <summary>The shelf an item belongs to, remembered per item.</summary>
        public static string ShelfOfItem(string itemId)
        {
            if (string.IsNullOrEmpty(itemId) || !Db.IsReady) return "";
            lock (_lock)
            {
                Load();
                string shelf;
                // A remembered "" is kept too, so an item whose shelf is unknown is not looked up
                // again until the next reload.
                if (_itemShelf.TryGetValue(itemId, out shelf)) return shelf;
                shelf = "";
                try
                {
                    // Scoped to the current project so two projects holding the same item id never
                    // share a shelf.
                    BlockDef b = Db.ItemInScope(itemId); // THIS project's item, never another project's
                    if (b != null) shelf = b.CategoryId ?? "";
                }
                catch (Exception ex)
                {
                    Fault.Note("HardKind — an item's shelf was not read; it reads by its Placed As word", ex);
                }
                _itemShelf[itemId] = shelf;
                return shelf;
            }
        }

        public static string OfItem(string itemId)
        {
            return Of(ShelfOfItem(itemId));
        }

        public static string PlacedAs(string itemId, string variantKey)
        {
            // Only the word part of the variant key matters here.
            CountEngine.SplitVariantKey(variantKey ?? "", out _, out string word, out _, out _);
            // Without an item there is no shelf, so the word is returned as written.
            if (string.IsNullOrEmpty(itemId)) return (word ?? "").Trim();
            string shelf = ShelfOfItem(itemId);
            // The variant's own kind (word, then stored, then shelf) decides how the word is read,
            // not the shelf's kind alone.
            return PlacedAs(VariantKindBy(Of(shelf), word, StoredKind(itemId, variantKey)), Shelf(shelf), word);
        }

        // ----- queries the rest of the program asks, so the rule is written once ---

        /// <summary>Does this variant count as a run? A variant with no kind keeps the
        /// words-only reading.</summary>
        public static bool IsRunBy(string kind, string word)
        {
            string k = Norm(kind);
            if (k == Runs) return true;
            if (k == Flights || k == Loose || k == Poured) return false;
            // With no kind the old word list decides; Coping is not in it, so an unkinded Coping
            // still reads as not a run.
            return Has(OldRunWords, word);
        }
        public static bool IsFlightBy(string kind, string word)
        {
            string k = Norm(kind);
            if (k == Flights) return true;
            if (k == Runs || k == Loose || k == Poured) return false;
            // Unlike runs, the full flight word list applies when there is no kind.
            return IsFlightWord(word);
        }

        public static bool IsRun(string itemId, string variantKey)
        {
            return IsRunBy(string.IsNullOrEmpty(itemId) ? "" : OfVariant(itemId, variantKey), KeyWord(variantKey));
        }

        public static bool IsFlight(string itemId, string variantKey)
        {
            return IsFlightBy(string.IsNullOrEmpty(itemId) ? "" : OfVariant(itemId, variantKey), KeyWord(variantKey));
        }

        public static string KeyWord(string variantKey)
        {
            CountEngine.SplitVariantKey(variantKey ?? "", out _, out string w, out _, out _);
            return (w ?? "").Trim();
        }

        /// <summary>The run sort this variant counts under, or "" when it is not a run.</summary>
        public static string RunSort(string itemId, string variantKey)
        {
            if (!IsRun(itemId, variantKey)) return "";
            return PlacedAs(itemId, variantKey);
        }

        /// <summary>The flight sort (Steps, Ramp), or "" when it is not a flight.</summary>
        public static string FlightSort(string itemId, string variantKey)
        {
            if (!IsFlight(itemId, variantKey)) return "";
            return PlacedAs(itemId, variantKey);
        }

        /// <summary>The lower-case noun a run of this sort is priced under; "kerb" for
        /// anything that is not a run word.</summary>
        public static string RunNoun(string sort)
        {
            string s = (sort ?? "").Trim();
            if (!IsRunWord(s)) return "kerb";
            return Canon(RunWords, s).ToLowerInvariant();
        }

        public static string RunNoun(string itemId, string variantKey)
        {
            return RunNoun(RunSort(itemId, variantKey));
        }

        public static string RunTitle(string sort)
        {
            string n = RunNoun(sort);
            // RunNoun never returns empty, so n[0] is safe.
            return char.ToUpperInvariant(n[0]) + n.Substring(1);
        }

        /// <summary>Is this item's shelf a Flights, Loose or Poured shelf?</summary>
        public static bool NeverRuns(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return false;
            string k = OfItem(itemId);
            return k == Flights || k == Loose || k == Poured;
        }

        /// <summary>The per-variant version; with no variant key, true when none of the
        /// item's variants is a run.</summary>
        public static bool NeverRuns(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId)) return false;
            if (!string.IsNullOrEmpty(variantKey))
            {
                string k = OfVariant(itemId, variantKey);
                return k == Flights || k == Loose || k == Poured;
            }
            List<string> keys = Declared(itemId);
            // An item with no declared variants falls back to its shelf's kind.
            if (keys.Count == 0) return NeverRuns(itemId);
            foreach (string key in keys) if (IsRun(itemId, key)) return false;
            return true;
        }

        public static bool NeverAFlight(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId)) return false;
            if (!string.IsNullOrEmpty(variantKey))
            {
                string k = OfVariant(itemId, variantKey);
                return k == Runs || k == Loose || k == Poured;
            }
            List<string> keys = Declared(itemId);
            // Same fallback as NeverRuns: no variants means the shelf's kind answers.
            if (keys.Count == 0) { string k = OfItem(itemId); return k == Runs || k == Loose || k == Poured; }
            foreach (string key in keys) if (IsFlight(itemId, key)) return false;
            return true;
        }

        /// <summary>Every one of this item's variants sorts as a run (a mixed item reads
        /// false). With no variants it falls back to the shelf's own reading.</summary>
        public static bool AllRun(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return false;
            List<string> keys = Declared(itemId);
            if (keys.Count == 0) return OfItem(itemId) == Runs;
            foreach (string key in keys) if (!IsRun(itemId, key)) return false;
            return true;
        }

        private static List<string> Declared(string itemId)
        {
            var output = new List<string>();
            if (!Db.IsReady) return output;
            try
            {
                foreach (string key in Db.GetDeclaredVariants(itemId) ?? new List<string>())
                    if (!string.IsNullOrEmpty(key)) output.Add(key);
            }
            catch (Exception ex)
            {
                Fault.Note("HardKind — an item's variants were not read; it reads by its shelf's kind", ex);
            }
            return output;
        }

        public static bool IsSurface(string itemId, string variantKey)
        {
            // Loose and poured things are laid but not surfaces, so both checks are needed.
            if (!IsLaid(itemId, variantKey)) return false;
            string k = string.IsNullOrEmpty(itemId) ? "" : OfVariant(itemId, variantKey);
            return k != Loose && k != Poured;
        }

        /// <summary>May this part role be built for a block of this kind and run sort?
        /// Coping needs a Coping run, the fence roles a Fence run, the clad roles anything
        /// but a run, flight, loose or poured kind; every other role fits.</summary>
        public static bool FitsPartBy(string role, string kind, string sort, string word)
        {
            string r = (role ?? "").Trim().ToLowerInvariant();
            string k = Norm(kind);
            // Flights, Loose and Poured can never carry coping or fence parts; an unkinded block
            // still can, by its word alone.
            bool notARunKind = (k == Flights || k == Loose || k == Poured);
            switch (r)
            {
                case "coping":
                    // On a Runs block the run sort decides, since the word may be empty or
                    // generic; elsewhere only the word can say Coping.
                    return k == Runs
                        ? string.Equals(sort, "Coping", StringComparison.OrdinalIgnoreCase)
                        : (!notARunKind && string.Equals(word, "Coping", StringComparison.OrdinalIgnoreCase));
                case "clad_a":
                case "clad_b":
                    // Clad roles need a block that is neither kinded as run, flight, loose or
                    // poured nor worded as a run or flight.
                    return k != Runs && k != Flights && k != Loose && k != Poured && !IsRunWord(word) && !IsFlightWord(word);
                case "post":
                case "infill":
                case "rail":
                case "gate":
                    return k == Runs
                        ? string.Equals(sort, "Fence", StringComparison.OrdinalIgnoreCase)
                        : (!notARunKind && string.Equals(word, "Fence", StringComparison.OrdinalIgnoreCase));
            }
            return true;
        }

        /// <summary>FitsPartBy against the kind the variant is billed as.</summary>
        public static bool FitsPart(string role, string itemId, string variantKey)
        {
            string kind = string.IsNullOrEmpty(itemId) ? "" : OfVariant(itemId, variantKey);
            // The sort only matters for Runs, so PlacedAs is not asked otherwise.
            string sort = kind == Runs ? PlacedAs(itemId, variantKey) : "";
            return FitsPartBy(role, kind, sort, KeyWord(variantKey));
        }

        /// <summary>Neither a run nor a flight.</summary>
        public static bool IsLaid(string itemId, string variantKey)
        {
            return !IsRun(itemId, variantKey) && !IsFlight(itemId, variantKey);
        }

        private static string VKey(string itemId, string variantKey)
        {
            // A control character joins the two parts so an item id and variant key cannot run
            // together into another pair's key; for example "A"+"BC" and "AB"+"C" stay apart.
            return itemId + "\u0001" + variantKey;
        }

        /// <summary>The kind a word reads as on its own; Surfaces when it says none.</summary>
        public static string KindOfWord(string word)
        {
            string k = WhatIsIt.KindOf(word);
            return k.Length > 0 ? k : Surfaces;
        }

        /// <summary>A variant's kind: none on a shelf with no kind; else the kind its word
        /// reads as, else the kind the project stored for it, else the shelf's kind.</summary>
        public static string VariantKindBy(string shelfKind, string word, string storedKind)
        {
            string shelf = Norm(shelfKind);
            // A shelf outside hardscape gives every variant no kind, whatever its word or stored
            // note says.
            if (shelf.Length == 0) return "";
            string own = WhatIsIt.KindOf(word);
            // The word's own kind beats the stored one: a "Gravel" variant reads Loose even if the
            // project stored Runs.
            if (own.Length > 0) return own;
            string stored = Norm(storedKind);
            if (stored.Length > 0) return stored;
            return shelf;
        }

        /// <summary>The kind this project booked for one variant, or "" where it booked none.</summary>
        public static string StoredKind(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId) || !Db.IsReady) return "";
            lock (_lock)
            {
                Load();
                // _variantKinds may still be null if the database was never ready when Load ran.
                string k; return _variantKinds != null && _variantKinds.TryGetValue(VKey(itemId, variantKey), out k) ? k : "";
            }
        }
        public static string OfVariant(string itemId, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId)) return "";
            return VariantKindBy(OfItem(itemId), KeyWord(variantKey), StoredKind(itemId, variantKey));
        }

        /// <summary>The kinds the given variants are billed as, in the canonical order.</summary>
        public static List<string> KindsOfVariants(IEnumerable<string> variantKeys, Func<string, string> kindOf)
        {
            var present = new HashSet<string>(StringComparer.Ordinal);
            if (variantKeys != null && kindOf != null)
                foreach (string key in variantKeys)
                {
                    string k = Norm(kindOf(key));
                    if (k.Length > 0) present.Add(k);
                }
            var ordered = new List<string>();
            // Kinds come out in the order of All, not the order seen, and duplicates collapse; for
            // example Poured, Runs, Poured gives Runs, Poured.
            foreach (string k in All) if (present.Contains(k)) ordered.Add(k);
            return ordered;
        }
        public static bool IsMixed(IEnumerable<string> variantKeys, Func<string, string> kindOf)
        {
            return KindsOfVariants(variantKeys, kindOf).Count > 1;
        }

        public static readonly string[] All = new string[]
        {
            Surfaces, Runs, Flights, Loose, Poured };
        public static readonly string[] RunWords = new string[]
            { "Kerb", "Edging", "Channel", "Coping", "Wall", "Fence" };
        public static readonly string[] FlightWords = new string[]
            { "Steps", "Ramp" };

        /// <summary>Words a Surfaces shelf does not offer.</summary>
        public static readonly string[] NotSurfaceWords = new string[]
        {
            "Kerb", "Curb", "Edging", "Channel", "Coping", "Wall", "Fence", "Steps", "Step", "Ramp",
            "Gravel", "Mulch", "Bark", "Sand", "Resin", "Resin-Bound", "Asphalt", "Wet Pour", "Poured",
            "Exposed Aggregate" };

        /// <summary>The kind a word reads as on this item's shelf.</summary>
        public static string KindOfWordOn(string itemId, string word)
        {
            if (string.IsNullOrEmpty(itemId)) return "";
            return VariantKindBy(OfItem(itemId), word, "");
        }

        /// <summary>The word a thing of this kind is used as: a loose or poured thing keeps
        /// its own word unless it is empty or a run or flight word (then the kind itself);
        /// anything else keeps its word, or the kind's default.</summary>
        public static string UseWord(string kind, string placedAs)
        {
            string k = Norm(kind);
            string w = (placedAs ?? "").Trim();
            if (k == Loose || k == Poured)
                return (w.Length == 0 || IsRunWord(w) || IsFlightWord(w)) ? k : w;
            if (w.Length > 0) return w;
            if (k == Runs) return "Kerb";
            if (k == Flights) return "Steps";
            return "Paving";
        }

        /// <summary>The id prefix of a kind and sort; "" for Surfaces and no kind.</summary>
        public static string KindPrefix(string kind, string sort)
        {
            string k = Norm(kind);
            string s = (sort ?? "").Trim().ToLowerInvariant();
            switch (k)
            {
                case Runs:
                    switch (s)
                    {
                        case "edging":  return "ED";
                        case "channel": return "CH";
                        case "coping":  return "CP";
                        case "wall":    return "WA";
                        case "fence":   return "FE";
                        default:        return "KE";
                    }
                case Flights:
                    return s == "ramp" ? "RA" : "ST";
                case Loose:
                    if (s == "mulch") return "MU";
                    if (s == "bark") return "BK";
                    return "GV";
                case Poured:
                    return s == "exposed aggregate" ? "AG" : "PS";
            }
            return "";
        }

        /// <summary>The prefix a row's own word gives its id, or "" where the word has no
        /// kind of its own, reads as Surfaces, or is exactly the shelf's own run or flight sort.</summary>
        public static string OwnPrefix(string shelfKind, Category shelf, string word)
        {
            string w = WhatIsIt.Canon(word);
            if (w.Length == 0) return "";
            string own = WhatIsIt.KindOf(w);
            // Words reading as Surfaces take the shelf's own prefix, so they add none.
            if (own.Length == 0 || own == Surfaces) return "";
            string k = Norm(shelfKind);
            if (k == Runs && own == Runs)
            {
                string sort = RunSortOfShelf(shelf);
                // On a Runs shelf with no sort of its own, a run word adds no prefix; the shelf's
                // default prefix already stands.
                if (sort.Length == 0 || string.Equals(sort, w, StringComparison.OrdinalIgnoreCase)) return "";
            }
            if (k == Flights && own == Flights
                && string.Equals(FlightSortOfShelf(shelf), w, StringComparison.OrdinalIgnoreCase)) return "";
            return KindPrefix(own, w);
        }

        /// <summary>The word a new variant on this shelf starts as: the shelf's own word
        /// where it has one, else the default of its kind.</summary>
        public static string NewVariantWordBy(string shelfKind, Category shelf)
        {
            // A stored shelf word beats the kind's default.
            string shelfWord = shelf == null ? "" : WhatIsIt.Canon(shelf.Kind);
            if (shelfWord.Length > 0) return shelfWord;
            switch (Norm(shelfKind))
            {
                case Surfaces: return "Paving";
                case Runs:    { string sort = RunSortOfShelf(shelf); return sort.Length > 0 ? sort : "Kerb"; }
                case Flights: return FlightSortOfShelf(shelf);
            }
            // Loose and Poured have no default word; the new variant starts empty.
            return "";
        }

        /// <summary>The word a new variant of this item starts as: the first word a shelf
        /// up the chain stores, stopping at the shelf that chose a kind.</summary>
        public static string NewVariantWord(string itemId)
        {
            string shelfId = ShelfOfItem(itemId);
            string kind = Of(shelfId);
            if (kind.Length == 0) return "";
            lock (_lock)
            {
                Load();
                Category own;
                // shelfId may be empty; TryGetValue then leaves own null and the default of the
                // kind is used.
                _byId.TryGetValue(shelfId ?? "", out own);
                Category at = own; int g = 0;
                while (at != null && g++ < 32)
                {
                    string word = WhatIsIt.Canon(at.Kind);
                    if (word.Length > 0) return word;
                    // A shelf that chose a kind but stores no word ends the search there, so an
                    // ancestor's word never leaks past the shelf that decided the kind.
                    if (Norm(at.Kind).Length > 0) break;
                    Category up;
                    // A broken or ended chain clears at, so the default is read against the item's
                    // own shelf.
                    if (string.IsNullOrEmpty(at.ParentId) || !_byId.TryGetValue(at.ParentId, out up)) { at = null; break; }
                    at = up;
                }
                // at is the shelf that chose the kind when the walk stopped on one, else the
                // item's own shelf.
                return NewVariantWordBy(kind, at ?? own);
            }
        }
    }
}
