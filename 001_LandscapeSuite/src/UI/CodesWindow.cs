/*
 * Lets the user set how schedule codes are composed for each library tab: Softscape, Hardscape,
 * Lighting, Furniture, and Site Elements when its catalogue exists. The codes can be edited either
 * as the open project's own or as the library defaults a new project copies. Load reads every
 * preference into live dictionaries, and Snapshot copies them into the matching "_was"
 * dictionaries; every later question of what changed compares the two. Build redraws the whole
 * panel from that state. Each edit goes through Touch, which redraws and restarts a short timer
 * whose RefreshMoves asks the DryRun delegate what Save would move. Save first refuses clashing
 * prefixes, then writes the library defaults directly, then hands each changed library's scope to
 * Commit, AskCodeMove or a direct write, and snapshots only the libraries that went through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using TextBox = System.Windows.Controls.TextBox;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>Schedule Codes: how each category's and each prefix's schedule
    /// code is composed, written as boxes on keys, grouped like the catalogue's
    /// own cards. Hardscape's prefixes are office-wide in the office standard;
    /// the category and application codes live in the project.</summary>
    public partial class CodesWindow : Window
    {
        /// <summary>
        /// Set to true by Save_Click when a saved library's scope reports that codes moved; nothing
        /// in this class sets it back to false.
        /// </summary>
        public bool CodesRenumbered { get; private set; }

        /// <summary>Asked before a project's change is written when no Commit
        /// is set; Yes counts it as saved. With neither set, the change is
        /// written at once.</summary>
        public Func<CodeScope, MessageBoxResult> AskCodeMove;

        /// <summary>Works out what a pending change would move, without moving it.</summary>
        public Func<CodeScope, CodeRules.MovePlan> DryRun;

        /// <summary>Writes a pending change and moves its codes; true when saved.</summary>
        public Func<CodeScope, bool> Commit;

        /// <summary>Closes the gaps in the given library's codes.</summary>
        public Action<string> CloseGaps;

        /// <summary>
        /// The label of Hardscape's "appnum" style option in StyleColumn.
        /// </summary>
        internal const string AppNumWords = "Application and a Number";
        /// <summary>
        /// The one-line explanation StyleColumn shows under the "appnum" option while that style is
        /// chosen.
        /// </summary>
        internal const string AppNumExplainer = "Each variant: its Application's key in the Prefixes below, then its own number (PV-01, KE-01).";

        /// <summary>
        /// One library tab. Load fills Key and Name from a fixed list, RootId from the top-level
        /// category of the same name, and Cats from that root's direct children, sorted by Sort.
        /// Examples fills Example with a real card name (null when none is found) and ExampleCat
        /// with that card's category name.
        /// </summary>
        private sealed class Lib
        {
            public string Key, Name, RootId, Example;
            public List<Category> Cats = new List<Category>();
            /// <summary>
            /// Starts empty so that CatNamed and CodeOfCat get a non-null name; an empty name
            /// matches no category, and CodeOfCat then returns "XX".
            /// </summary>
            public string ExampleCat = "";
        }

        /// <summary>
        /// One Hardscape application word as a key: Id and Name are both the trimmed word, Code is
        /// the project's own code for it ("" when none), and Group is the title of the WhatIsIt
        /// group it was listed under.
        /// </summary>
        private sealed class Pref
        {
            public string Id, Name, Code;
            public string Group = "";
            /// <summary>
            /// Stays true unless LoadAppKeys has read the project's declared variants and found
            /// none wearing this word; KeysOf turns a false value into a dimmed key.
            /// </summary>
            public bool Worn = true;
        }

        /// <summary>
        /// The categories passed in, or an empty list; Load and the clash checks search all of
        /// them, not only one library's.
        /// </summary>
        private readonly List<Category> _cats;
        /// <summary>
        /// Index into _libs of the tab being shown; IndexOf returns 0 for an unknown key, and L()
        /// copes with an empty _libs.
        /// </summary>
        private int _li;
        /// <summary>
        /// True while the library defaults are edited: Cur() then returns _libCodes, SetKey writes
        /// application keys into _libApp, and the project-only parts (style column, formula,
        /// own-prefix warnings) are hidden.
        /// </summary>
        private bool _libraryMode;
        /// <summary>
        /// Decided once in the constructor; while false, the This Project segment is disabled and
        /// AnyProjChange and Clashes(false) report nothing.
        /// </summary>
        private readonly bool _projectOpen;
        /// <summary>
        /// The "Prints" text of the variant formula; it exists only after FormulaBlock has run,
        /// which happens on the Hardscape tab in project mode.
        /// </summary>
        private TextBlock _varSample;
        /// <summary>
        /// The key being typed into, or null; every handler that rebuilds the board calls
        /// CommitEdit first, because the rebuild replaces the key faces.
        /// </summary>
        private KeyCap _editing;
        private TextBox _editBox;
        /// <summary>
        /// The key's raw Now value when typing began; CancelEdit puts it back.
        /// </summary>
        private string _editStart;
        /// <summary>
        /// Index into _keys of the highlighted key, or -1; a tab change resets it because the
        /// indices belong to the previous board.
        /// </summary>
        private int _pickedKey = -1;
        /// <summary>
        /// Created on first use by Changed and restarted by each later change, so only the last
        /// change in a burst runs the dry run.
        /// </summary>
        private DispatcherTimer _movesTimer;
        /// <summary>
        /// True from a change until RefreshMoves has run; while true, MovesLine shows the "working
        /// out" line instead of a stale plan.
        /// </summary>
        private bool _movesStale;
        /// <summary>
        /// True while the footer shows a message from Say; PaintFoot leaves the footer text alone
        /// until Touch or typing clears it.
        /// </summary>
        private bool _said;

        /// <summary>
        /// The tabs in the order Load lists them.
        /// </summary>
        private readonly List<Lib> _libs = new List<Lib>();
        /// <summary>
        /// Style per library key: "name", "catnum" or "appnum"; Mode and ModeOf read "name" for a
        /// missing key.
        /// </summary>
        private readonly Dictionary<string, string> _mode = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Letters per word, from 1 to 3, per library key; LettersOf reads 1 for a missing key.
        /// </summary>
        private readonly Dictionary<string, int> _letters = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Whether name-style codes carry the category prefix, per library key; IncCatOf reads true
        /// for a missing key.
        /// </summary>
        private readonly Dictionary<string, bool> _incCat = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Whether names print in upper case, per library key; a missing key reads false.
        /// </summary>
        private readonly Dictionary<string, bool> _upper = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// Category Id to the project's own prefix: from Db.CategoryCodeFor while a project is
        /// open, else the category's own Code; trimmed, and never null.
        /// </summary>
        private readonly Dictionary<string, string> _catCodes = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Category Id to the library's default prefix, the category's own Code trimmed; only
        /// library-mode edits write here.
        /// </summary>
        private readonly Dictionary<string, string> _libCodes = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Hardscape's application keys with the project's codes, in the order LoadAppKeys listed
        /// them; KeysOf and the Tab key walk that order.
        /// </summary>
        private readonly List<Pref> _appCodes = new List<Pref>();
        /// <summary>
        /// Application name to the office-wide code from Db.GetOfficeAppCode; keyed
        /// case-insensitively, unlike the ordinal dictionaries around it.
        /// </summary>
        private readonly Dictionary<string, string> _libApp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // What each library's application prefixes were before this visit.
        private readonly Dictionary<string, string> _wasLibApp = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // What was loaded, so the footer can tell saved from changed.
        private readonly Dictionary<string, string> _wasMode = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, int> _wasLetters = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<string, bool> _wasIncCat = new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly Dictionary<string, bool> _wasUpper = new Dictionary<string, bool>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _wasCat = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _wasLibCodes = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _wasApp = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// The variant code pattern as edited and as loaded; PatternParts and VariantSample read a
        /// blank pattern as the default token run.
        /// </summary>
        private string _varPattern, _wasVarPattern;

        // What Save would move in each changed library, and the libraries
        // whose dry run could not be worked out.
        private readonly Dictionary<string, CodeRules.MovePlan> _moves = new Dictionary<string, CodeRules.MovePlan>(StringComparer.Ordinal);
        /// <summary>
        /// Libraries whose dry run returned no plan or threw; any entry turns that tab's dot red
        /// and disables Save.
        /// </summary>
        private readonly HashSet<string> _moveFailed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The order matters: the scope flags must be known before SetTitle, _libs is filled by
        /// Load before IndexOf can find the opening tab, and the first Build waits for Loaded so
        /// that layout sizes such as the tab row's width are real.
        /// </summary>
        public CodesWindow(List<Category> cats, string openOn = null, bool libraryDefaults = false)
        {
            InitializeComponent();
            // Any failure asking for the current project is taken as no project open.
            try { _projectOpen = Db.GetCurrentProject() != null; } catch { _projectOpen = false; }
            // From inside a project the window edits that project's own
            // codes; the library's defaults are shown when asked for.
            try { _libraryMode = libraryDefaults || Db.GetCurrentProject() == null; }
            catch { _libraryMode = libraryDefaults; }
            SetTitle();
            _cats = cats ?? new List<Category>();
            // The AutoCAD main window becomes the owner; if this fails the window still opens,
            // only without an owner.
            try { new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
            catch { }
            Load();
            // Opens on Softscape unless told otherwise; a key with no tab falls back to the first
            // tab.
            _li = IndexOf(openOn ?? "soft");
            Loaded += delegate { SafeBuild(); };
            // A change is not code: the codes are written when the change is
            // saved. Escape and the title-bar X ask before they discard one.
            Hn.GuardClose(this, "Schedule Codes", CodeChanges, delegate
            {
                // Save_Click ends the dialog through Done only when everything was saved; a
                // refused clash or a failed library leaves the window shown, which the next line
                // reports.
                Save_Click(null, null);
                return !IsVisible; // the window stays open when the save did not go through
            }, null);
        }

        /// <summary>
        /// Builds the title from scratch each time, so a scope switch drops the project name or
        /// puts it back.
        /// </summary>
        private void SetTitle()
        {
            // Named for the project the codes belong to.
            Title = "Schedule Codes";
            // JobWord gives the project's Code, else its Name, else null; with null the plain
            // title stays.
            try { string j = JobWord(); if (j != null) Title = "Schedule Codes — " + j; }
            catch { }
            if (_libraryMode) Title = "Schedule Codes — Library Defaults";
        }

        /// <summary>
        /// Looks up a theme brush by key; FindResource throws for an unknown key, and SafeBuild
        /// catches any such failure during a build.
        /// </summary>
        private Brush B(string key) { return (Brush)FindResource(key); }

        /// <summary>
        /// Linear search by library key; returns 0 when not found, including when _libs is empty.
        /// </summary>
        private int IndexOf(string domainKey)
        {
            for (int i = 0; i < _libs.Count; i++) if (_libs[i].Key == domainKey) return i;
            return 0;
        }

        /// <summary>
        /// With no tabs, a fresh Lib is returned whose Key is null, so K() and the checks on
        /// lib.Key see nothing to do.
        /// </summary>
        private Lib L() { return _libs.Count > 0 ? _libs[_li] : new Lib(); }
        private string K() { return L().Key ?? ""; }
        private int Letters() { return LettersOf(K()); }
        private bool IncCat() { return IncCatOf(K()); }
        /// <summary>
        /// False unless an entry exists and is true.
        /// </summary>
        private bool Upper() { bool u; return _upper.TryGetValue(K(), out u) && u; }

        /// <summary>
        /// Reads "name" for a null library, a null key or a key with no style.
        /// </summary>
        private string Mode(Lib lib)
        {
            string m;
            return lib != null && lib.Key != null && _mode.TryGetValue(lib.Key, out m) ? m : "name";
        }

        // Two different things this dialog does:
        //
        // · A PROJECT's own edit sets the project's category codes and shows
        //   only the project's own.
        // · The LIBRARY's edit sets the global category and application
        //   codes a new project copies, and shows them.
        //
        // So the two never share a dictionary: a library save must only
        // ever write the library's codes.
        private Dictionary<string, string> Cur()
        {
            // Only category prefixes come from here; application keys go to _appCodes or _libApp
            // through SetKey.
            return _libraryMode ? _libCodes : _catCodes;
        }

        /// <summary>
        /// Turns the category list and the stored settings into the tabs and the live dictionaries,
        /// then takes the snapshot that every "changed" check compares against.
        /// </summary>
        private void Load()
        {
            Tuple<string, string>[] defs = {
                Tuple.Create("soft", "Softscape"), Tuple.Create("hard", "Hardscape"),
                Tuple.Create("site", "Site Elements"), Tuple.Create("light", "Lighting"),
                Tuple.Create("furn", "Furniture") };
            foreach (var d in defs)
            {
                var lib = new Lib { Key = d.Item1, Name = d.Item2 };
                // Only top-level categories (ParentId null) can be a library root, matched
                // case-insensitively by name; the first match wins.
                foreach (var c2 in _cats)
                    if (c2 != null && c2.ParentId == null && string.Equals(c2.Name, d.Item2, StringComparison.OrdinalIgnoreCase))
                    { lib.RootId = c2.Id; break; }
                if (lib.RootId != null)
                    foreach (var c2 in _cats) { if (c2 != null && string.Equals(c2.ParentId, lib.RootId, StringComparison.Ordinal)) lib.Cats.Add(c2); }
                // Ordered by each category's Sort value, which fixes the key order on the board
                // and the order Examples searches.
                lib.Cats.Sort(delegate(Category a, Category b) { return a.Sort.CompareTo(b.Sort); });
                // Site Elements shows only when its catalogue is there; every
                // other library keeps its tab even while it is empty.
                if (lib.Key != "site" || lib.RootId != null) _libs.Add(lib);
            }

            try
            {
                // Hardscape accepts "catnum" and "appnum"; anything else, including a missing
                // setting, is "name".
                string hm = Db.GetSetting("hs_code_mode") ?? "";
                _mode["hard"] = hm == "catnum" || hm == "appnum" ? hm : "name";
                // Lighting defaults the other way from Softscape and Furniture: it is "catnum"
                // unless the setting says "name", while those two are "name" unless it says
                // "catnum".
                _mode["light"] = Db.GetSetting("lt_code_mode") == "name" ? "name" : "catnum";
                _mode["soft"] = Db.GetSetting("ss_code_mode") == "catnum" ? "catnum" : "name";
                _mode["furn"] = Db.GetSetting("fn_code_mode") == "catnum" ? "catnum" : "name";
                foreach (string d in new[] { "hard", "soft", "light", "furn" })
                {
                    // Num only accepts 1, 2 or 3 and gives 1 otherwise; "4" or "x" both read as 1.
                    _letters[d] = Num(d, 1);
                    // Anything but "0", including a missing setting, counts as including the
                    // category prefix.
                    _incCat[d] = PlantCode.Setting(d, "code_include_cat") != "0";
                    // Only the exact word "upper" counts; any other value is title case.
                    _upper[d] = PlantCode.Setting(d, "sched_case") == "upper";
                }
                // Site Elements always prints a category code and a number,
                // and reads the rest of its preferences from Hardscape's.
                _mode["site"] = "catnum";
                // Copied once here: changing Hardscape's letters, prefix or case in this window
                // does not change Site's live values.
                _letters["site"] = _letters["hard"];
                _incCat["site"] = _incCat["hard"];
                _upper["site"] = _upper["hard"];
                _varPattern = VariantCode.Pattern();
                // Every category with an Id gets an entry in both dictionaries, roots included, so
                // Cur()[id] lookups find a value for any shelf.
                foreach (var c in _cats) if (c != null && c.Id != null)
                {
                    _libCodes[c.Id] = (c.Code ?? "").Trim();
                    // With a project open, the project's own prefix comes from Db; without one,
                    // both dictionaries start from the same library code.
                    _catCodes[c.Id] = (_projectOpen ? Db.CategoryCodeFor(c) : c.Code) ?? "";
                    _catCodes[c.Id] = _catCodes[c.Id].Trim();
                }
                // LoadAppKeys must come first, because the office codes are read for the
                // application names it lists.
                LoadAppKeys();
                foreach (var p in _appCodes)
                    if (p != null && p.Name != null) _libApp[p.Name] = Db.GetOfficeAppCode(p.Name);
                // Example names are chosen after the tabs exist, since Examples writes into each
                // Lib.
                Examples();
            }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("CodesWindow — the preferences were not all read", e); }
            // Outside the try, so even a partly read set of preferences is snapshotted and only
            // the user's own edits count as changes.
            Snapshot();
        }

        /// <summary>Hardscape's application keys, in the groups of the known
        /// words. The project's own surface words that are not known ride in
        /// the ground group. A key no variant of this project wears is marked
        /// so it can be shown dim.</summary>
        private void LoadAppKeys()
        {
            // Collects the canonical words the project's declared variants wear; it stays empty
            // without a project, which dims every key.
            var worn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_projectOpen) try
            {
                foreach (var pair in Db.GetDeclaredVariantsAll())
                foreach (string v in pair.Value)
                {
                    // The variant's key word; a variant whose key word is empty adds nothing.
                    string word = HardKind.KeyWord(v);
                    // Canon turns a word into its known spelling; when it returns empty, the raw
                    // word is kept.
                    if (word.Length > 0) { var c = WhatIsIt.Canon(word); worn.Add(c.Length > 0 ? c : word); }
                }
            }
            catch (Exception e) { Fault.Note("CodesWindow — the words this project's variants wear were not read; every key shown lit", e); worn = null; }
            // Skips a repeated word, ignoring case and outer spaces, so a word listed in two
            // groups stays in the first group it appeared in.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string, string> add = delegate(string word, string group)
            {
                if (string.IsNullOrWhiteSpace(word) || !seen.Add(word.Trim())) return;
                // Id and Name are the same trimmed word; Code is "" when no code is stored, and
                // Worn is true when the worn words could not be read.
                _appCodes.Add(new Pref { Id = word.Trim(), Name = word.Trim(), Code = Db.GetAppCode(word.Trim()) ?? "",
                    Group = group, Worn = worn == null || worn.Contains(word.Trim()) });
            };
            var extra = new List<string>();
            // A failure here still lists the known words; only the project's extra surface words
            // are lost.
            try { extra = Db.GetApplicationsFor("Surfaces"); }
            catch (Exception e) { Fault.Note("CodesWindow — this project's surface words were not read", e); }
            foreach (var g in WhatIsIt.Groups)
            {
                // Restudied words are left out here; KeyTip still words such a key as restudied if
                // one arrives another way.
                foreach (string w in g.Words) if (!WhatIsIt.IsRestudied(w)) add(w, g.Title);
                // Surface words the catalogue does not know join the "ground" group after its
                // known words.
                if (g.Id == "ground") foreach (string w in extra) if (!WhatIsIt.Known(w)) add(w, g.Title);
            }
        }

        /// <summary>
        /// Returns the stored letters-per-word only when it parses as an invariant-culture integer
        /// from 1 to 3; for example "2" gives 2, while "0", "5", "two" or a throwing lookup give
        /// the fallback.
        /// </summary>
        private static int Num(string dom, int fallback)
        {
            try
            {
                int v;
                if (int.TryParse(PlantCode.Setting(dom, "code_letters"), System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 1 && v <= 3) return v;
            }
            catch { }
            return fallback;
        }

        private void Snapshot()
        {
            // Copies, not references: these must hold what was loaded while
            // the live dictionaries go on moving, or the footer could never
            // say the two are different.
            _wasMode.Clear(); foreach (var p in _mode) _wasMode[p.Key] = p.Value;
            _wasVarPattern = _varPattern;
            _wasLetters.Clear(); foreach (var p in _letters) _wasLetters[p.Key] = p.Value;
            _wasIncCat.Clear(); foreach (var p in _incCat) _wasIncCat[p.Key] = p.Value;
            _wasUpper.Clear(); foreach (var p in _upper) _wasUpper[p.Key] = p.Value;
            _wasCat.Clear(); foreach (var p in _catCodes) _wasCat[p.Key] = p.Value;
            _wasLibCodes.Clear(); foreach (var p in _libCodes) _wasLibCodes[p.Key] = p.Value;
            // Only applications with a name are copied, and a null code is stored as "".
            _wasApp.Clear(); foreach (var p in _appCodes) if (p.Name != null) _wasApp[p.Name] = p.Code ?? "";
            _wasLibApp.Clear(); foreach (var p in _libApp) _wasLibApp[p.Key] = p.Value;
        }

        /// <summary>
        /// Compares each office code with its snapshot after Norm, so a case or spacing change is
        /// no change: " kb" against "KB" is equal. Returns the new normalized code of each
        /// application that really changed.
        /// </summary>
        private Dictionary<string, string> ChangedLibApps()
        {
            var moved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in _libApp)
            {
                // A name missing from the snapshot reads as null, which Norm turns into "", so a
                // new non-blank code counts as changed.
                string was; _wasLibApp.TryGetValue(p.Key, out was);
                if (Norm(was) != Norm(p.Value)) moved[p.Key] = Norm(p.Value);
            }
            return moved;
        }

        // ------------------------------------------------------------------
        // Examples: a real card from the project, so the example is a code
        // the user's own schedule has issued — never an invented one.

        private void Examples()
        {
            // Picks, for each library, one real card name to build the example codes from; a
            // failure anywhere leaves the examples as they are and the previews show shapes only.
            try
            {
                // The best name seen for each category: one that reads as
                // words wins over one that does not.
                var best = new Dictionary<string, string>(StringComparer.Ordinal);
                // Each card with a category and a name containing a letter is offered; the first
                // such name for a category is kept until a name with a space arrives, and each
                // later name with a space replaces it.
                foreach (var bd in Db.BlocksJobFirst())
                {
                    if (bd == null || bd.CategoryId == null) continue;
                    string nm = (bd.Name ?? "").Trim();
                    if (nm.Length == 0 || !HasLetter(nm)) continue;
                    if (!best.ContainsKey(bd.CategoryId) || Reads(nm)) best[bd.CategoryId] = nm;
                }
                // Walking the categories in Sort order, every category with a name replaces the
                // example until a name that reads as words is taken; with shelves holding "PV2"
                // and then "Blue Slate", the second wins and the search stops.
                foreach (var lib in _libs)
                {
                    foreach (var c in lib.Cats)
                    {
                        string nm;
                        if (c == null || c.Id == null || !best.TryGetValue(c.Id, out nm)) continue;
                        if (lib.Example == null || !Reads(lib.Example) || Reads(nm))
                        {
                            lib.Example = nm;
                            lib.ExampleCat = c.Name ?? "";
                            if (Reads(nm)) break;
                        }
                    }
                    // With no card at all, the first shelf still gives the prefix, so previews
                    // read like "XY-01" instead of "XX-01".
                    if (lib.Example == null && lib.Cats.Count > 0) lib.ExampleCat = lib.Cats[0].Name ?? "";
                }
            }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("CodesWindow — no example card", e); }
        }

        /// <summary>
        /// True when any character is a letter, so names made only of digits and symbols are never
        /// examples.
        /// </summary>
        private static bool HasLetter(string s) { foreach (char c in s) if (char.IsLetter(c)) return true; return false; }
        /// <summary>
        /// "Reads" means a space after the first character: "Blue Slate" reads, "PV2" does not.
        /// </summary>
        private static bool Reads(string s) { return !string.IsNullOrEmpty(s) && s.IndexOf(' ') > 0; }

        /// <summary>
        /// Any failure while drawing is logged and replaced with a hint saying nothing was changed;
        /// the live dictionaries are untouched either way.
        /// </summary>
        private void SafeBuild()
        {
            try { Build(); }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("CodesWindow - the window could not be drawn", e);
                try
                {
                    Host.Children.Clear();
                    Host.Children.Add(Hn.Hint(this, "This did not draw - " + e.Message + ". Nothing has been changed. The details are in the fault log."));
                    // FootLine can be null here: the failure may be the first
                    // Build()'s, before FootLine was ever reached.
                    if (FootLine != null)
                    {
                        FootLine.Text = "Not drawn - see the fault log.";
                        FootLine.Foreground = B("HnAmber");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Redraws everything from the current state; the previous edit box and key faces are
        /// dropped because each rebuild makes new ones.
        /// </summary>
        private void Build()
        {
            var lib = L();
            _editing = null;
            _editBox = null;
            // Cleared so FitBoard does nothing when this build makes no key board, such as a
            // library with no shelves.
            _board = null;
            SetTitle();
            // Closing gaps works on the project's codes, so it is off in library mode or when no
            // handler is set.
            CloseGapsBtn.IsEnabled = !_libraryMode && CloseGaps != null;
            CloseGapsBtn.ToolTip = _libraryMode
                ? "Closing the gaps is a project's act: switch to This Project."
                : "Closes the gaps erased items left in " + lib.Name + "'s codes: "
                + "every code drawn now and after before anything moves; issued codes stay.";
            // The scope switch and the tabs are drawn before the body; PaintTabs works out the
            // clashes itself.
            BuildScope();
            PaintTabs();

            Host.Children.Clear();
            Host.Children.Add(Hero(lib));
            // KeysBlock fills _keys, which PaintLine reads for clashes and own prefixes, so it
            // must come first.
            Host.Children.Add(KeysBlock(lib));
            // The status line gets its own holder so PaintLine can swap its content later without
            // a full rebuild.
            _lineHost = new Border { Margin = new Thickness(0, 0, 0, 6) };
            Host.Children.Add(_lineHost);
            // The variant formula belongs to the project's Hardscape rules only.
            if (!_libraryMode && lib.Key == "hard") Host.Children.Add(FormulaBlock());
            PaintLine();
            PaintFoot();
            // Runs last, once every part that takes room exists.
            FitBoard();
        }

        /// <summary>Hardscape's variant formula is tall enough that the dialog
        /// could push Save off-screen. The keys scroll; everything else keeps
        /// the room it needs. Called after every build and after the moves
        /// have been worked out.</summary>
        private void FitBoard()
        {
            // Layout problems here are ignored; the board then keeps the height KeysBlock gave it.
            try
            {
                if (_board == null || !IsLoaded) return;
                UpdateLayout();
                // How far the page overflows its viewport: extent 560 and viewport 500 give 60.
                double over = MainScroll.ExtentHeight - MainScroll.ViewportHeight;
                // Nothing to do before the page has a viewport or when it overflows by half a
                // pixel or less.
                if (MainScroll.ViewportHeight <= 0 || over <= 0.5) return;
                // The keys must still fit in what is left: capping the board
                // below its content scrolled the pickers away above it.
                if (_board.ExtentHeight <= _board.ViewportHeight + 0.5) return;
                // Shrinks the board by the overflow plus one pixel but never below one key row of
                // 44: a board 190 high with 60 over becomes 129.
                _board.MaxHeight = Math.Max(44, _board.ActualHeight - over - 1);
                UpdateLayout();
            }
            catch { }
        }

        /// <summary>
        /// Every edit that should redraw comes through here: it drops any Say message, schedules
        /// the dry run, then rebuilds.
        /// </summary>
        private void Touch()
        {
            _said = false;
            Changed();
            SafeBuild();
        }

        // ------------------------------------------------------------------
        // Scope

        private void BuildScope()
        {
            // The segment is rebuilt on each build so its selection follows _libraryMode.
            ScopeHost.Children.Clear();
            var seg = Hn.Seg(this, new[] { "This Project", "Library" }, _libraryMode ? 1 : 0, delegate(int i)
            {
                bool libM = i == 1;
                // Clicking the selected half does nothing.
                if (libM == _libraryMode) return;
                // Switching to the project does nothing without an open project; the button is
                // also disabled below.
                if (!libM && !_projectOpen) return;
                // Any edit in progress is written into the scope it was typed in before the scope
                // flips.
                CommitEdit();
                _libraryMode = libM;
                SafeBuild();
            });
            seg.Margin = new Thickness(0);
            // 22px so the whole pair is the same height as the style buttons
            // under it.
            foreach (var ch in seg.Children) if (ch is Button) { ((Button)ch).Height = 22; ((Button)ch).FontSize = 11; }
            // The buttons are taken from Hn.Seg's children by position: the first is the project,
            // the second the library.
            var projB = seg.Children.Count > 0 ? seg.Children[0] as Button : null;
            var libB = seg.Children.Count > 1 ? seg.Children[1] as Button : null;
            // A disabled control needs its own ToolTip to say why: the outer
            // one would be discarded when the inner Button hit-tests away.
            if (projB != null) { projB.IsEnabled = _projectOpen; projB.ToolTip = _projectOpen ? Sub(L()) : "No project is open: only the library's defaults can be set here."; ToolTipService.SetShowOnDisabled(projB, true); }
            if (libB != null) libB.ToolTip = "The library's defaults: the prefixes a new project copies. Saving them moves no code anywhere.";
            ScopeHost.Children.Add(seg);
        }

        // Each library's tab carries its first code and a dot for what needs
        // a look, what is changed, or what this project prints of its own.
        private readonly List<Border> _tabs = new List<Border>();
        /// <summary>
        /// Parallel to _tabs, one entry per tab in the same order: the dot colour word ("red",
        /// "blue", "amber" or "").
        /// </summary>
        private readonly List<string> _tabDots = new List<string>();
        /// <summary>
        /// Parallel to _tabs: the code shown on each tab.
        /// </summary>
        private readonly List<string> _tabCodes = new List<string>();

        /// <summary>
        /// Rebuilds every tab from scratch; the clash map is worked out once for the current scope
        /// and shared by every tab's dot.
        /// </summary>
        private void PaintTabs()
        {
            TabRow.Children.Clear();
            _tabs.Clear(); _tabDots.Clear(); _tabCodes.Clear();
            var clash = Clashes(_libraryMode);
            var mono = new List<TextBlock>();
            for (int i = 0; i < _libs.Count; i++)
            {
                var lib = _libs[i];
                // A copy per pass, so each tab's click handler keeps its own index.
                int ii = i;
                bool sel = i == _li;
                string code = TabCode(lib);
                string dot = DotOf(lib, clash);
                _tabCodes.Add(code);
                _tabDots.Add(dot);
                var content = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                content.Children.Add(LibIcon(lib.Key, sel ? B("HnSelDim") : B("HnInk3")));
                content.Children.Add(new TextBlock { Text = lib.Name, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = sel ? B("HnSelInk") : B("HnInk2"), Margin = new Thickness(5, 0, 5, 0) });
                var codeTb = new TextBlock { Text = code, FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
                    MaxWidth = 64, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                    FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = sel ? B("HnSelInk") : B("HnInk2") };
                // Collected so FitTabs can shrink only the code readings when the row is too
                // narrow.
                mono.Add(codeTb);
                if (dot.Length > 0)
                    content.Children.Add(new Ellipse { Width = 5, Height = 5, Margin = new Thickness(5, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Fill = dot == "red" ? B("HnDelta") : dot == "blue" ? B("HnSelEdge") : B("HnAmber") });
                var tab = new Border
                {
                    Height = 30,
                    Padding = new Thickness(8, 0, 8, 0),
                    Margin = new Thickness(0, 0, 2, 0),
                    CornerRadius = new CornerRadius(3, 3, 0, 0),
                    Background = sel ? B("HnWindow") : B("HnKeyCell"),
                    BorderBrush = sel ? B("HnEdge2") : B("HnEdge"), BorderThickness = new Thickness(1, 1, 1, 0),
                    Cursor = Cursors.Hand, Child = content,
                    ToolTip = lib.Name + " · its first code " + code + DotWords(dot)
                };
                // Clicking the tab already shown does nothing; otherwise the edit is committed,
                // the highlighted key forgotten and the new tab drawn.
                tab.MouseLeftButtonUp += delegate
                {
                    if (_li == ii) return;
                    CommitEdit();
                    _li = ii;
                    _pickedKey = -1;
                    SafeBuild();
                };
                _tabs.Add(tab);
                TabRow.Children.Add(tab);
            }
            FitTabs(mono);
        }

        /// <summary>When the tabs are wider than the row, the monospace code
        /// readings give up the room, an even trim each: each tab keeps its
        /// name.</summary>
        private void FitTabs(List<TextBlock> codes)
        {
            // Trimming failures are ignored; the tabs are then left at their natural width.
            try
            {
                // Before the row has been laid out its width is 0, so 540 is assumed.
                double avail = TabRow.ActualWidth > 0 ? TabRow.ActualWidth : 540;
                double need = 0;
                // Adds two per tab for the right margin each tab has.
                foreach (var t in _tabs) { t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity)); need += t.DesiredSize.Width + 2; }
                if (need <= avail || codes.Count == 0) return;
                // The overflow shared evenly among the code readings, plus one: 600 needed in 540
                // with five codes gives 13 taken from each.
                double give = (need - avail) / codes.Count + 1;
                foreach (var mb in codes)
                {
                    mb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // A code reading never goes below 22, even if that leaves the row still too
                    // wide.
                    mb.MaxWidth = Math.Max(22, mb.DesiredSize.Width - give);
                }
            }
            catch { }
        }

        /// <summary>
        /// The tooltip ending for each dot colour; no dot gives no words.
        /// </summary>
        private static string DotWords(string dot)
        {
            if (dot == "red") return " — something here needs a look before Save";
            if (dot == "blue") return " — changed, not saved";
            if (dot == "amber") return " — this project prints a prefix of its own";
            return "";
        }

        private string TabCode(Lib lib)
        {
            // Library mode shows the example shelf's prefix with "-01"; project mode shows the
            // example code under the tab's own style, with the item part shown as an ellipsis.
            try { return _libraryMode ? CodeOfCat(lib, lib.ExampleCat) + "-01" : Ex(lib, Mode(lib)).Replace("<item>", "…"); }
            catch { return ""; }
        }

        /// <summary>
        /// Picks one dot per tab, first match wins: red when the dry run failed or any key clashes,
        /// then blue when something is unsaved, then amber when this project prints a prefix of its
        /// own.
        /// </summary>
        private string DotOf(Lib lib, Dictionary<string, string> clash)
        {
            if (lib == null || lib.Key == null) return "";
            if (_moveFailed.Contains(lib.Key)) return "red";
            foreach (var k in KeysOf(lib, clash))
                if (k.State == "clash") return "red";
            // Reads as (project open and this library's project rules changed) or (its library
            // defaults changed), so unsaved defaults show blue in either scope.
            if (_projectOpen && LibChanged(lib) || ChangedCats(lib, true).Count > 0) return "blue";
            // Own prefixes only matter in project mode and when the style prints a prefix at all,
            // which name style without the category prefix does not.
            if (!_libraryMode && (Mode(lib) != "name" || IncCatOf(lib.Key)))
                foreach (var k in KeysOf(lib, clash))
                    if (k.State == "own") return "amber";
            return "";
        }

        /// <summary>One outline per library: a leaf, a tile grid, a terrace,
        /// a lamp, and a bench for furniture.</summary>
        private static UIElement LibIcon(string key, Brush ink)
        {
            // Each library key picks one path; any unknown key gets the bench outline.
            string geom = key == "soft" ? "M4,20 C4,11 10,5 20,4 C19,14 13,20 4,20 Z M4,20 L13,11"
                : key == "hard" ? "M3,3 H11 V11 H3 Z M13,3 H21 V11 H13 Z M3,13 H11 V21 H3 Z M13,13 H21 V21 H13 Z"
                : key == "site" ? "M3,20 H21 M3,20 V9 H21 V20 M3,14.5 H21 M9,9 V14.5 M15,9 V14.5 M6,14.5 V20 M12,14.5 V20 M18,14.5 V20"
                : key == "light" ? "M9,18 H15 M10,21 H14 M12,3 A6,6 0 0 0 8.5,13.9 C9.1,14.4 9.5,15.1 9.5,16 H14.5 C14.5,15.1 14.9,14.4 15.5,13.9 A6,6 0 0 0 12,3 Z"
                : "M3,11 H21 M5,11 V19 M19,11 V19 M3,15 H21 M6,11 V7 H18 V11";
            var c = new Canvas { Width = 24, Height = 24 };
            // A geometry that fails to parse leaves an empty icon, not a failed build.
            try { c.Children.Add(new Path { Data = System.Windows.Media.Geometry.Parse(geom), Stroke = ink, StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round }); }
            catch { }
            return new Viewbox { Width = 15, Height = 15, Child = c, VerticalAlignment = VerticalAlignment.Center };
        }

        // ------------------------------------------------------------------
        // The hero: what a new item of the library you are sitting in will be
        // called, beside the style choice.

        private UIElement Hero(Lib lib)
        {
            // Three columns: the big code, a fixed 16-unit gap, and the style choices or library
            // note taking the rest.
            var g = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var big = Big(lib);
            big.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(big, 0);
            g.Children.Add(big);

            UIElement right;
            // In library mode no style can be chosen, so the right side only explains what the
            // defaults are for.
            if (_libraryMode)
                right = new Border { Background = B("HnSunken"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(3), Padding = new Thickness(10, 7, 10, 7), VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = Sub(lib),
                    Child = new TextBlock { Text = "The library's defaults: a new project copies these prefixes. The code style, the wording and the variant code are each project's own. Saving here moves no code anywhere.",
                        FontSize = 11, Foreground = B("HnInk2"), TextWrapping = TextWrapping.Wrap } };
            else right = StyleColumn(lib);
            Grid.SetColumn(right, 2);
            g.Children.Add(right);
            return g;
        }

        /// <summary>The code's three parts: the prefix, the separator and the
        /// number (or the name's last word), each with a caption under it.</summary>
        private FrameworkElement Big(Lib lib)
        {
            // Library mode always previews a category prefix with a number, because library
            // defaults hold only prefixes.
            string mode = _libraryMode ? "catnum" : Mode(lib);
            string pre, sep, num, unit, kind;
            if (mode == "catnum") { pre = CodeOfCat(lib, lib.ExampleCat); sep = "-"; num = "01"; unit = "Shelf"; kind = "Number"; }
            else if (mode == "appnum") { string e = Ex(lib, "appnum"); int d = e.LastIndexOf('-'); pre = d > 0 ? e.Substring(0, d) : e; sep = "-"; num = "01"; unit = "Application"; kind = "Number"; }
            else
            {
                string s = Ex(lib, "name") ?? "";
                // In name style the code is split at its last slash into the prefix and the name's
                // part; a code with no slash is shown whole as the prefix with no caption under
                // the rest.
                int i = s.LastIndexOf('/');
                if (i < 0) { pre = s; sep = ""; num = ""; unit = "Name"; kind = ""; }
                else { pre = s.Substring(0, i); sep = "/"; num = s.Substring(i + 1); unit = "Shelf"; kind = "Name"; }
            }
            // Kept so tests can read the code the hero shows.
            _heroCode = pre + sep + num;

            var grid = new Grid { MinWidth = 120 };
            for (int c = 0; c < 3; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Func<string, Brush, int, TextBlock> put = delegate(string t, Brush ink, int col)
            {
                // The separator column gets two units on each side; the prefix and number columns
                // get none.
                var tb = new TextBlock { Text = t, FontFamily = new FontFamily("Consolas"), FontSize = 34, FontWeight = FontWeights.Bold,
                    Foreground = ink, Margin = new Thickness(col == 1 ? 2 : 0, 0, col == 1 ? 2 : 0, 0) };
                Grid.SetColumn(tb, col);
                grid.Children.Add(tb);
                return tb;
            };
            var preTb = put(pre, B("HnSelInk"), 0);
            var sepTb = put(sep, B("HnInk3"), 1);
            put(num, B("HnSelInk"), 2);

            // What kind of thing each part is, set under it.
            var cap = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            Grid.SetRow(cap, 1);
            Grid.SetColumnSpan(cap, 3);
            if (!string.IsNullOrEmpty(unit))
                cap.Children.Add(new TextBlock { Text = unit, FontSize = 10, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Left });
            if (!string.IsNullOrEmpty(kind))
            {
                double left;
                try
                {
                    // Measures the prefix and separator so the second caption sits under the third
                    // part; if measuring fails, 60 units are assumed.
                    preTb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    sepTb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    left = preTb.DesiredSize.Width + sepTb.DesiredSize.Width;
                }
                catch { left = 60; }
                cap.Children.Add(new TextBlock { Text = kind, FontSize = 10, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(Math.Max(left, 0), 0, 0, 0) });
            }
            grid.Children.Add(cap);

            grid.ToolTip = lib.Example == null
                ? "The " + lib.Name + " library has no cards yet, so this shows the shape a code will take, not a real one."
                : "Made by the code builder from " + lib.Example + ".";

            // How names print sits under the example it changes.
            if (_libraryMode || lib.Key == "site") return grid;

            var stack = new StackPanel();
            stack.Children.Add(grid);
            // 22px, the height of every other segmented control here.
            var sub = new StackPanel { Orientation = Orientation.Horizontal, Height = 22, Margin = new Thickness(0, 4, 0, 0) };
            var subLab = SmallLabel("Names Print As"); subLab.FontSize = 10.5;
            sub.Children.Add(subLab);
            // Read once for the tooltip and the starting selection; the click handler writes the
            // new choice and Touch redraws.
            bool upper = Upper();
            var case2 = Hn.Seg(this, new[] { "Title Case", "UPPER CASE" }, upper ? 1 : 0, (Action<int>)delegate(int i)
            {
                _upper[K()] = i == 1;
                Touch();
            });
            case2.Margin = new Thickness(0); case2.Width = 156; case2.VerticalAlignment = VerticalAlignment.Center;
            string ex = lib.Example ?? "";
            // The tooltip previews the example name in the case now chosen; upper case is shown
            // with invariant-culture upper-casing.
            case2.ToolTip = ex.Length > 0
                ? "Names print as " + (upper ? ex.ToUpperInvariant() : ex) + "."
                : "How this library's names print on the schedule.";
            sub.Children.Add(case2);
            stack.Children.Add(sub);
            return stack;
        }

        // ------------------------------------------------------------------
        // The style choice, at the size of a setting rather than a headline.

        private UIElement StyleColumn(Lib lib)
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            string mode = Mode(lib);
            // Site has a single fixed style, shown selected, with no other options.
            if (lib.Key == "site")
            {
                // The site always prints its category's own code and a number.
                stack.Children.Add(Option(lib, "catnum", "Element and a Number", true));
                stack.Children.Add(new TextBlock { Text =
                    "A gate is a Fences and Gates type. A part keeps its own code: "
                    + "CD-01 on a wall still prints CD-01 in Hardscape's book.",
                    FontSize = 10.5, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(2, 2, 0, 0) });
                return stack;
            }
            // Every other library offers the category style and the name style; only Hardscape
            // also offers application style.
            stack.Children.Add(Option(lib, "catnum", lib.Key == "hard" ? "Material Category and a Number" : "Category and a Number", mode == "catnum"));
            if (lib.Key == "hard") stack.Children.Add(Option(lib, "appnum", AppNumWords, mode == "appnum"));
            stack.Children.Add(Option(lib, "name", "Name Abbreviation", mode == "name"));
            if (lib.Key == "hard" && mode == "appnum")
                stack.Children.Add(new TextBlock { Text = AppNumExplainer,
                    FontSize = 10.5, Foreground = B("HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 2, 0, 0),
                    ToolTip = "Each variant: its Application's key in the Prefixes below, then its own number (PV-01, KE-01). A key typed in the office standard reaches every new project (Kerb → C prints C-01)." });
            // Letters per word and the category prefix matter only to name style, so their
            // controls appear only then.
            if (mode == "name")
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Height = 22 };
                row.Children.Add(SmallLabel("Letters Per Word"));
                // Segment index 0, 1 or 2 stands for 1, 2 or 3 letters; the handler stores index
                // plus one.
                var gs = Hn.Seg(this, new[] { "G", "GR", "GRA" }, Letters() - 1, (Action<int>)delegate(int i) { _letters[K()] = i + 1; Touch(); });
                gs.Margin = new Thickness(0); gs.Width = 96; gs.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(gs);
                var pre = SmallLabel("Category Prefix"); pre.Margin = new Thickness(14, 0, 8, 0);
                row.Children.Add(pre);
                // Index 0 means the prefix is included, index 1 that it is left off.
                var pg = Hn.Seg(this, new[] { "With It", "Without" }, IncCat() ? 0 : 1, (Action<int>)delegate(int i) { _incCat[K()] = i == 0; Touch(); });
                pg.Margin = new Thickness(0); pg.Width = 118; pg.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(pg);
                stack.Children.Add(row);
            }
            return stack;
        }

        private TextBlock SmallLabel(string t)
        {
            return new TextBlock { Text = t, FontSize = 11, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0) };
        }

        private UIElement Option(Lib lib, string mode, string label, bool on)
        {
            // One clickable row per style: a radio-like dot, the label, and this library's example
            // code under that style on the right.
            var row = new Border
            {
                Height = 22, Margin = new Thickness(0, 0, 0, 3),
                CornerRadius = new CornerRadius(3),
                Background = B(on ? "HnSel" : "HnPanel"),
                BorderBrush = B(on ? "HnSelEdge" : "HnEdge2"), BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            var g = new Grid { Margin = new Thickness(8, 0, 8, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var dot = new Ellipse
            {
                Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center,
                Stroke = B(on ? "HnSelDim" : "HnInk3"), StrokeThickness = on ? 3 : 1, Fill = on ? B("HnSel") : Brushes.Transparent,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(dot, 0);
            g.Children.Add(dot);
            var txt = new TextBlock { Text = label, FontSize = 11.5, Foreground = B(on ? "HnSelInk" : "HnInk2"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(txt, 1);
            g.Children.Add(txt);
            string ex;
            // A failure building the example leaves the right side blank.
            try { ex = Ex(lib, mode); } catch { ex = ""; }
            var ghost = new TextBlock { Text = ex, FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = B(on ? "HnSelInk" : "HnInk2"),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 150, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(ghost, 2);
            g.Children.Add(ghost);
            // The tooltip's "from" side: the example shelf for category style, the first
            // application word for application style, else the example card name or "an item".
            string eg = mode == "catnum" ? lib.ExampleCat : mode == "appnum" ? FirstApp() : (lib.Example ?? "an item");
            row.ToolTip = Short(eg) + "  →  " + ex;
            row.Child = g;
            row.MouseLeftButtonUp += delegate
            {
                // Clicking the chosen style does nothing; any other click sets it and redraws.
                if (Mode(lib) == mode) return;
                _mode[lib.Key] = mode;
                Touch();
            };
            return row;
        }

        // The codes a library's own cards carry, read once: the suggested
        // style must say what a card is, not what the clerk last chose.
        private readonly Dictionary<string, string> _shapeOf = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Reads a library's code shape from the project once and keeps it in _shapeOf, null
        /// results included, so later redraws do not query the database again.
        /// </summary>
        private string CodesShapeOf(Lib lib)
        {
            string got;
            if (lib != null && lib.Key != null && _shapeOf.TryGetValue(lib.Key, out got)) return got;
            string shape = ReadShapeOf(lib);
            if (lib != null && lib.Key != null) _shapeOf[lib.Key] = shape;
            return shape;
        }

        private string ReadShapeOf(Lib lib)
        {
            try
            {
                // Hardscape gets no reading, so its line never suggests a style.
                if (lib == null || lib.Key == "hard") return null;
                int catnum = 0, named = 0;
                foreach (var a in Db.GetProjectCodes())
                {
                    // Only live codes count: blank codes and retired ones are skipped.
                    if (a == null || string.IsNullOrEmpty(a.Code) || !string.IsNullOrEmpty(a.RetiredUtc)) continue;
                    var job = Db.BlockJobFirst(a.BlockId);
                    // A code counts toward this library only when its block's category falls in
                    // this library's domain.
                    if (job == null || Domain.Of(job, _cats) != lib.Key) continue;
                    // One to four letters, a dash and two or more digits counts as numbered:
                    // "TR-01" counts, "TR-1" and "TR/AC" count as named.
                    if (System.Text.RegularExpressions.Regex.IsMatch(a.Code.Trim(), @"^[A-Za-z]{1,4}-[0-9]{2,}$")) catnum++;
                    else named++;
                }
                if (catnum + named == 0) return null;
                // A tie goes to the numbered style: three and three gives "catnum".
                return catnum >= named ? "catnum" : "name";
            }
            catch { return null; }
        }

        // A real code of this library's own, for the suggestion's sentence:
        // a shape the clerk can read against their own schedule.
        private string CodesSampleOf(Lib lib)
        {
            // Up to three distinct live codes of this library, in the order the project returns
            // them, for the shape sentence.
            var got = new List<string>();
            try
            {
                foreach (var a in Db.GetProjectCodes())
                {
                    if (a == null || string.IsNullOrEmpty(a.Code) || !string.IsNullOrEmpty(a.RetiredUtc)) continue;
                    var job = Db.BlockJobFirst(a.BlockId);
                    if (job == null || Domain.Of(job, _cats) != lib.Key) continue;
                    if (!got.Contains(a.Code)) got.Add(a.Code);
                    if (got.Count >= 3) break;
                }
            }
            catch { }
            // Always ends with an ellipsis; no codes at all gives only the ellipsis.
            return got.Count == 0 ? "…" : string.Join(", ", got.ToArray()) + "…";
        }

        private string FirstApp()
        {
            // The first application listed, or "Paving" when there are none.
            return _appCodes.Count > 0 ? _appCodes[0].Name : "Paving";
        }

        private static string Short(string s)
        {
            s = (s ?? "").Trim();
            // Names up to 22 characters stay whole; longer ones keep 21 characters plus an
            // ellipsis.
            return s.Length <= 22 ? s : s.Substring(0, 21) + "…";
        }

        // ------------------------------------------------------------------
        // Codes

        // The example card's code under the style being previewed.
        private string Ex(Lib lib, string mode)
        {
            // Category style: the example shelf's prefix (override or from its name) with "-01".
            if (mode == "catnum") return CodeOfCat(lib, lib.ExampleCat) + "-01";
            if (mode == "appnum")
            {
                // Application style previews the first listed application: its own code, or its
                // default prefix when blank.
                var app = _appCodes.Count > 0 ? _appCodes[0] : null;
                string pre = app != null ? Norm(app.Code) : "";
                if (pre.Length == 0) pre = CodeRules.DefaultAppCode(app != null ? app.Name : "Paving");
                return pre + "-01";
            }
            // Name style follows this library's letters and prefix settings and the example
            // shelf's prefix override from the current scope, if any.
            var opt = new PlantCode.Options { LettersPerWord = LettersOf(lib.Key), IncludeCategory = IncCatOf(lib.Key) };
            var ex = CatNamed(lib, lib.ExampleCat);
            string p; Cur().TryGetValue(ex != null ? (ex.Id ?? "") : "", out p);
            string prefix = Norm(p);
            if (lib.Example == null)
            {
                // With no real card, the code is built for the word "Item" and everything after
                // its last slash becomes "<item>"; a result with no slash becomes "<item>" alone.
                string r = PlantCode.For(prefix.Length > 0 ? prefix : null, ex != null ? ex.Name : lib.ExampleCat, "Item", null, opt);
                int slash = r.LastIndexOf('/');
                return slash < 0 ? "<item>" : r.Substring(0, slash + 1) + "<item>";
            }
            return PlantCode.For(prefix.Length > 0 ? prefix : null, ex != null ? ex.Name : lib.ExampleCat, lib.Example, null, opt);
        }

        private static Category CatNamed(Lib lib, string catName)
        {
            // Case-insensitive match on the shelf name within this library; the first match wins.
            foreach (var c in lib.Cats) if (c != null && string.Equals(c.Name, catName, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        private string CodeOfCat(Lib lib, string catName)
        {
            var c = CatNamed(lib, catName);
            // "XX" stands in when the library has no shelf of that name, for example a library
            // with no shelves.
            if (c == null) return "XX";
            string p;
            // An override counts only when it is non-blank after trimming; a blank one falls
            // through to the name.
            if (Cur().TryGetValue(c.Id ?? "", out p) && Norm(p).Length > 0) return Norm(p);
            return FromName(lib, c);
        }

        // The library's own composition for when no override is set.
        private static string FromName(Lib lib, Category c)
        {
            // Lighting has its own rule for deriving a prefix from a name; every other library
            // uses the general one.
            return lib != null && lib.Key == "light" ? PlantCode.LightPrefixFromName(c) : PlantCode.CatPrefixFromName(c);
        }

        // ------------------------------------------------------------------
        // The keys: the whole board is the preview, and editing it needs no
        // switch — double-click and type. Enter, Tab and Escape run the key.

        /// <summary>One key on the board. A fixed key cannot be picked or
        /// typed: it shows what a variant with no application prints.</summary>
        internal sealed class KeyCap
        {
            /// <summary>
            /// App marks an application key, Fixed the one key that cannot be typed, and
            /// FirstOfGroup the key that carries its group's tag.
            /// </summary>
            public bool App, Fixed, FirstOfGroup;
            public string Id = "", Name = "", Group = "";
            /// <summary>
            /// Now is the live value, Was the value at the last snapshot, Library the library's
            /// saved value used for the own-prefix comparison, and Ghost what prints when Now is
            /// blank.
            /// </summary>
            public string Now = "", Was = "", Library = "", Ghost = "";
            public string ClashWords;
            /// <summary>
            /// State is "" (plain), "chg", "own", "clash" or "dim" (the fixed key); Struck is the
            /// struck-through reading the face shows for that state.
            /// </summary>
            public string State = "", Struck = "";
            public bool Dim;
            /// <summary>
            /// What the schedule prints for this key: the typed value trimmed and upper-cased, else
            /// the ghost.
            /// </summary>
            public string Shown { get { string n = Norm(Now); return n.Length > 0 ? n : Ghost ?? ""; } }
            /// <summary>
            /// Set by Face; BeginEdit and PickKey reach the drawn key through these.
            /// </summary>
            public Border Face;
            public TextBlock Prefix;
            public StackPanel Center;
        }

        /// <summary>
        /// The keys on the current board; their positions match the index each face was built with,
        /// which the edit and pick handlers depend on.
        /// </summary>
        private List<KeyCap> _keys = new List<KeyCap>();

        private List<KeyCap> KeysOf(Lib lib, Dictionary<string, string> clash)
        {
            var list = new List<KeyCap>();
            if (lib == null) return list;

            // In project application style the board shows only application keys, and only
            // Hardscape has any; any other library gets an empty board.
            if (!_libraryMode && Mode(lib) == "appnum")
            {
                if (lib.Key != "hard") return list;
                string lastGroup = null;
                foreach (var a in _appCodes)
                {
                    if (a == null || string.IsNullOrEmpty(a.Name)) continue;
                    string was; _wasApp.TryGetValue(a.Name, out was);
                    string ghost = CodeRules.DefaultAppCode(a.Name);
                    // Library is the office code here, so a project code that differs from the
                    // office-wide one shows as the project's own.
                    string office; _libApp.TryGetValue(a.Name, out office);
                    list.Add(Stated(new KeyCap { Id = a.Name, Name = a.Name, App = true,
                        Now = a.Code ?? "", Was = was ?? "", Library = office ?? "", Ghost = ghost, Group = a.Group ?? "",
                        FirstOfGroup = !string.Equals(a.Group, lastGroup, StringComparison.Ordinal), Dim = !a.Worn }, clash, "app:" + a.Name));
                    lastGroup = a.Group;
                }
                // The closing fixed key shows what a variant with no application prints; it never
                // goes through Stated, so it never clashes or counts as changed.
                list.Add(new KeyCap { Name = "No Application", Fixed = true, Now = "HS", Was = "HS", Ghost = "HS", State = "dim" });
                return list;
            }

            var codes = Cur();
            // Was comes from the snapshot of the same dictionary Cur() returns, so the blue state
            // means "changed in this scope".
            var was2 = _libraryMode ? _wasLibCodes : _wasCat;
            foreach (var c in lib.Cats)
            {
                if (c == null || c.Id == null) continue;
                string now; codes.TryGetValue(c.Id, out now);
                string was; was2.TryGetValue(c.Id, out was);
                // Library is the library's snapshot, not its live edits, so an unsaved library
                // change does not make project keys amber.
                string libWas; _wasLibCodes.TryGetValue(c.Id, out libWas);
                list.Add(Stated(new KeyCap { Id = c.Id, Name = c.Name ?? "",
                    Now = now ?? "", Was = was ?? "", Library = libWas ?? "", Ghost = FromName(lib, c) }, clash, c.Id));
            }

            // The library's application prefixes ride on Hardscape's tab.
            if (_libraryMode && lib.Key == "hard")
            {
                string lastGroup = null;
                foreach (var a in _appCodes)
                {
                    if (a == null || string.IsNullOrEmpty(a.Name)) continue;
                    string cur; _libApp.TryGetValue(a.Name, out cur);
                    string was; _wasLibApp.TryGetValue(a.Name, out was);
                    string ghost = CodeRules.DefaultAppCode(a.Name);
                    list.Add(Stated(new KeyCap { Id = a.Name, Name = a.Name, App = true,
                        Now = cur ?? "", Was = was ?? "", Library = cur ?? "", Ghost = ghost, Group = a.Group ?? "",
                        FirstOfGroup = !string.Equals(a.Group, lastGroup, StringComparison.Ordinal) }, clash, "app:" + a.Name));
                    lastGroup = a.Group;
                }
            }
            return list;
        }

        /// <summary>Marks a key as clashing, as changed since it was loaded,
        /// or as this project's own against the library's.</summary>
        private KeyCap Stated(KeyCap k, Dictionary<string, string> clash, string clashKey)
        {
            string words;
            // A blank snapshot or library value is read as the ghost, so "blank" and "the name's
            // own prefix" compare equal.
            string was = Norm(k.Was).Length > 0 ? Norm(k.Was) : k.Ghost;
            string now = Norm(k.Library).Length > 0 ? Norm(k.Library) : k.Ghost;
            // A clash outranks every other state; the old reading is struck only if the key was
            // also changed.
            if (clash != null && clash.TryGetValue(clashKey, out words))
            {
                k.State = "clash"; k.ClashWords = words;
                k.Struck = Norm(k.Now) != Norm(k.Was) ? was : "";
                return k;
            }
            // Changed since the snapshot, compared after trimming and upper-casing: "tr" against
            // "TR" is no change.
            if (Norm(k.Now) != Norm(k.Was)) { k.State = "chg"; k.Struck = was; return k; }
            // In project mode, a key printing anything but the library's reading is the project's
            // own: with the library blank and a ghost of "TR", a project prefix "TE" is amber with
            // "TR" struck.
            if (!_libraryMode && !string.Equals(k.Shown, now, StringComparison.Ordinal)) { k.State = "own"; k.Struck = now; return k; }
            return k;
        }

        private UIElement KeysBlock(Lib lib)
        {
            // Replaces _keys each time, so any earlier face or index stops applying.
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            _keys = KeysOf(lib, Clashes(_libraryMode));
            bool appMode = !_libraryMode && Mode(lib) == "appnum";
            int total = 0;
            // The fixed key is left out of every count.
            foreach (var k in _keys) if (!k.Fixed) total++;

            // When the category prefix is off, the names print with no prefix
            // at all, so the keys would set something nothing prints.
            if (!_libraryMode && Mode(lib) == "name" && !IncCat())
            {
                block.Children.Add(Head("Prefixes", null, false, null));
                block.Children.Add(new TextBlock {
                    Text = "Names only: no prefix is printed, so there is none to set. Category Prefix ▸ With It brings the keys back.",
                    FontSize = 11, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap });
                // Emptied so PaintLine and the pick and edit handlers see no keys either.
                _keys = new List<KeyCap>();
                return block;
            }

            int shelves = 0, apps = 0;
            foreach (var k in _keys) { if (k.App && !k.Fixed) apps++; }
            // In library mode the shelf count excludes the application keys that share the board;
            // in project mode total already counts only one kind.
            shelves = total - (_libraryMode ? apps : 0);
            string record = (_libraryMode ? "Default Prefixes · " : "Prefixes · ")
                + (appMode ? total + (total == 1 ? " Application" : " Applications")
                    : shelves + (shelves == 1 ? " Shelf" : " Shelves")
                      + (_libraryMode && apps > 0 ? " · " + apps + " Applications" : ""));
            // The heading's right-hand legend, with an amber dot only for project category keys.
            string unset = appMode ? "No Application Prints HS"
                : (_libraryMode ? "The Library's Defaults" : "This Project's Own") + " · Double-Click a Key to Type";
            block.Children.Add(Head(record, unset, !appMode && !_libraryMode,
                _libraryMode ? "A prefix belongs to one category in one library, unique across the four. A blank prints from the name."
                    : appMode ? "A Hardscape variant with no application prints HS-01 … under No Application Set."
                    : "Amber: this project prints its own, the library's struck. Blue: changed, not saved. A blank prints from the name."));

            if (_keys.Count == 0)
            {
                block.Children.Add(new TextBlock { Text = appMode ? "This project has no applications yet." : "This library has no shelves yet.",
                    FontSize = 11, Foreground = B("HnInk3") });
                return block;
            }

            // Seven keys to a row.
            var board = new Grid();
            for (int c = 0; c < 7; c++) board.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Rounds up: 15 keys make 3 rows of seven.
            int rows = (_keys.Count + 6) / 7;
            for (int r = 0; r < rows; r++) board.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < _keys.Count; i++)
            {
                const double gap = 6;
                var face = Face(_keys[i], i);
                // The spacing rides on the keys' edges.
                face.Margin = new Thickness(i % 7 == 0 ? 0 : gap, i / 7 == 0 ? 0 : gap, 0, 0);
                Grid.SetRow(face, i / 7); Grid.SetColumn(face, i % 7);
                board.Children.Add(face);
            }
            // The keys scroll in a capped viewport rather than decreeing the
            // panel's height, so the style's choices and Save keep their room.
            int keyRows = !_libraryMode && lib.Key == "hard" ? (appMode ? 2 : 1) : 3;
            _board = new ScrollViewer { Content = board, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false,
                MaxHeight = keyRows * 44 + (keyRows - 1) * 6 };
            block.Children.Add(_board);
            return block;
        }

        private UIElement Head(string title, string legend, bool amberDot, string tip)
        {
            // The legend is docked right before the title is added, so the title takes the
            // remaining width on the left.
            var dock = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 5) };
            if (!string.IsNullOrEmpty(legend))
            {
                var leg = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, ToolTip = tip };
                if (amberDot) leg.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = B("HnAmber"), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
                leg.Children.Add(new TextBlock { Text = legend, FontSize = 10.5, Foreground = B("HnInk3") });
                DockPanel.SetDock(leg, Dock.Right);
                dock.Children.Add(leg);
            }
            dock.Children.Add(new TextBlock { Text = title, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Bottom });
            return dock;
        }

        // ------------------------------------------------------------------
        // The face: what the schedule will print, the key's name, and the
        // code it replaces when it differs.

        private Border Face(KeyCap k, int index)
        {
            // Only a blank non-fixed key draws its code in the faint ink, since it shows the
            // ghost.
            bool empty = Norm(k.Now).Length == 0 && !k.Fixed;
            var face = B("HnPanel"); var edge = B("HnEdge2");
            var ink = empty ? B("HnInk3") : B("HnInk");
            var name = B("HnInk3"); var under = B("HnInk3");
            // Amber fills the key for own, blue for changed, and only the edge and ink turn red
            // for a clash.
            if (k.State == "own") { face = B("HnHeadLit"); edge = B("HnAmber"); ink = B("HnAmber"); under = B("HnAmber"); }
            else if (k.State == "chg") { face = B("HnSel"); edge = B("HnSelEdge"); ink = B("HnSelInk"); name = B("HnSelDim"); under = B("HnSelDim"); }
            else if (k.State == "clash") { edge = B("HnDelta"); ink = B("HnDelta"); under = B("HnInk3"); }

            var face2 = new Grid();
            // The fixed key is a dashed outline over a transparent face.
            if (k.Fixed)
                face2.Children.Add(new Rectangle { RadiusX = 4, RadiusY = 4,
                    Stroke = B("HnInk3"), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 },
                    Fill = B("HnPanel") });

            var centre = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var pre = new TextBlock { Text = k.Shown, FontFamily = new FontFamily("Consolas"), FontSize = 17, FontWeight = FontWeights.Bold,
                Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center };
            centre.Children.Add(pre);
            centre.Children.Add(new TextBlock { Text = k.Name, FontSize = 9.5, Foreground = name, HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 88 });
            face2.Children.Add(centre);

            // The application group tag rides on the first key of its run.
            if (k.FirstOfGroup && !string.IsNullOrEmpty(k.Group))
                face2.Children.Add(new TextBlock { Text = k.Group, FontSize = 8, Foreground = under,
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(5, 1, 0, 0), MaxWidth = 70, TextTrimming = TextTrimming.CharacterEllipsis });

            // The struck reading on the key: the library's code for this key
            // while amber, the previous save once it has changed.
            if (!string.IsNullOrEmpty(k.Struck))
                face2.Children.Add(new TextBlock { Text = k.Struck, FontFamily = new FontFamily("Consolas"), FontSize = 9, Foreground = under,
                    TextDecorations = TextDecorations.Strikethrough, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 5, 0) });

            var cap = new Border
            {
                Height = 44, CornerRadius = new CornerRadius(4),
                Child = face2,
                Background = k.Fixed ? Brushes.Transparent : face,
                BorderBrush = edge,
                BorderThickness = new Thickness(k.Fixed ? 0 : k.State == "clash" ? 2 : 1),
                Opacity = k.Fixed ? 0.55 : (k.Dim && k.State == "" ? 0.5 : 1),
                Cursor = k.Fixed ? Cursors.Arrow : Cursors.Hand,
                ToolTip = KeyTip(k)
            };

            // Kept on the key so an edit or a pick can change this face in place without a
            // rebuild.
            k.Face = cap; k.Prefix = pre; k.Center = centre;
            if (!k.Fixed) cap.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                // A double click starts typing and is marked handled; a single click only
                // highlights.
                if (e.ClickCount >= 2) { e.Handled = true; BeginEdit(index); }
                else PickKey(index);
            };
            if (!k.Fixed) cap.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Return or F2 starts typing, but only when nothing is being typed; the face only
                // gets these keys after PickKey has focused it.
                if ((e.Key == Key.Return || e.Key == Key.F2) && _editing == null) { e.Handled = true; BeginEdit(index); }
            };
            // A rebuild keeps the highlight on the same position through _pickedKey.
            if (index == _pickedKey && !k.Fixed) { cap.BorderBrush = B("HnSelEdge"); cap.BorderThickness = new Thickness(2); }
            return cap;
        }

        private string KeyTip(KeyCap k)
        {
            // The tooltip follows the key's state first; plain keys then say what they print.
            if (k.Fixed) return "A variant with no application prints HS-01 … under No Application Set. Not typed.";
            if (k.State == "clash") return k.Name + ": " + k.ClashWords + ". Save refuses it.";
            if (k.State == "chg") return "Was " + k.Struck + ". Save moves its codes to " + k.Shown + ".";
            if (k.State == "own") return "This project prints " + k.Shown + ". The library's default is " + k.Struck + ".";
            string shown = k.Shown;
            if (k.App)
            {
                string dim = k.Dim ? " No variant in this project is " + WhatIsIt.A(k.Name) + " yet." : "";
                string re = WhatIsIt.IsRestudied(k.Name) ? " " + WhatIsIt.RestudyChip(k.Name) + ": shown because a variant still wears it." : "";
                return k.Group + " · " + k.Name + " prints " + shown + "-01, " + shown + "-02 …" + re + dim;
            }
            // A blank key is described as printing from the name.
            string blank = Norm(k.Now).Length == 0 ? "  (blank: printed from the name)" : "";
            // Name-style project keys print a prefix and a slash; every other plain key prints a
            // prefix with numbers.
            if (!_libraryMode && Mode(L()) == "name") return k.Name + " prints " + shown + "/…" + blank;
            return k.Name + " prints " + shown + "-01, " + shown + "-02 …" + blank;
        }

        private void PickKey(int index)
        {
            // Out-of-range indices and the fixed key are ignored.
            if (index < 0 || index >= _keys.Count || _keys[index].Fixed) return;
            if (_editing != null) CommitEdit(); // re-indexes the keys
            int prev = _pickedKey;
            _pickedKey = index;
            try
            {
                if (prev >= 0 && prev < _keys.Count && prev != index && _keys[prev].Face != null)
                {
                    var k = _keys[prev];
                    // The key highlighted before gets back the border of its own state.
                    k.Face.BorderBrush = k.State == "own" ? B("HnAmber") : k.State == "chg" ? B("HnSelEdge") : k.State == "clash" ? B("HnDelta") : B("HnEdge2");
                    k.Face.BorderThickness = new Thickness(k.State == "clash" ? 2 : 1);
                }
                var picked = _keys[index].Face;
                if (picked != null)
                {
                    picked.BorderBrush = B("HnSelEdge"); picked.BorderThickness = new Thickness(2);
                    // Focusable only while picked, so F2 and Enter reach it.
                    picked.Focusable = true; picked.Focus();
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts typing on a key by putting a text box over its code; the box writes every
        /// keystroke straight into the live values.
        /// </summary>
        private void BeginEdit(int index)
        {
            if (index < 0 || index >= _keys.Count) return;
            var k = _keys[index];
            if (k.Fixed || k == _editing) return;
            // Committing the other edit rebuilds the board, so the index is checked again and the
            // key looked up again on the new board.
            if (_editing != null) { CommitEdit(); if (index >= _keys.Count) return; k = _keys[index]; }
            _editing = k;
            _editStart = k.Now;

            var box = new TextBox
            {
                Text = Norm(k.Now),
                FontFamily = new FontFamily("Consolas"), FontSize = 17, FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = B("HnSelInk"), CaretBrush = B("HnSelInk"),
                CharacterCasing = CharacterCasing.Upper, MinWidth = 60, Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _editBox = box;
            // Each keystroke updates the key and the dictionaries but calls Changed, not Touch, so
            // the board is not rebuilt under the box; once the edit has ended, a late text change
            // does nothing.
            box.TextChanged += delegate { if (_editing != k) return; SetKey(k, box.Text); _said = false; Changed(); };
            box.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                // Return keeps the text and Escape restores the starting value; both end the edit.
                if (e.Key == Key.Return) { e.Handled = true; CommitEdit(); }
                else if (e.Key == Key.Escape) { e.Handled = true; CancelEdit(); }
                else if (e.Key == Key.Tab)
                {
                    e.Handled = true;
                    // Shift+Tab goes backwards, plain Tab forwards.
                    bool back = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                    CommitEdit();
                    int next = index;
                    for (int s2 = 0; s2 < _keys.Count; s2++)
                    {
                        // Steps round the board and skips the fixed key: with eight keys whose
                        // last is fixed, Tab from the seventh goes to the first. The loop stops
                        // after one full round.
                        next = (next + (back ? -1 : 1) + _keys.Count) % _keys.Count;
                        if (!_keys[next].Fixed) break;
                    }
                    BeginEdit(next);
                }
            };
            // Clicking elsewhere also keeps what was typed.
            box.LostKeyboardFocus += delegate { if (_editing == k) CommitEdit(); };

            // The drawn code is hidden and the box put in its place, on a sunken face with the
            // selected edge.
            k.Prefix.Visibility = Visibility.Collapsed;
            k.Center.Children.Insert(0, box);
            k.Face.Background = B("HnSunken");
            k.Face.BorderBrush = B("HnSelEdge"); k.Face.BorderThickness = new Thickness(2);
            try { box.Focus(); box.SelectAll(); } catch { }
        }

        private void CommitEdit()
        {
            // Ends the edit and keeps the typed value trimmed and upper-cased, then redraws.
            var k = _editing;
            if (k == null) return;
            var box = _editBox;
            // Cleared before the redraw, so the focus loss and text events from the torn-down box
            // find no edit and do not commit again.
            _editing = null; _editBox = null;
            if (box != null) SetKey(k, Norm(box.Text));
            Touch();
        }

        private void CancelEdit()
        {
            // Ends the edit and puts back the key's value from when typing began, then redraws.
            var k = _editing;
            if (k == null) return;
            _editing = null; _editBox = null;
            SetKey(k, _editStart ?? "");
            Touch();
        }

        private void SetKey(KeyCap k, string v)
        {
            // The fixed key is never written.
            if (k == null || k.Fixed) return;
            v = v ?? "";
            k.Now = v;
            // Where a value goes depends on the key and the scope: library application keys go to
            // the office codes, project application keys to the matching Pref, and category keys
            // to the current scope's dictionary.
            if (k.App && _libraryMode) { _libApp[k.Id] = v; return; }
            if (k.App) { foreach (var p in _appCodes) if (p != null && string.Equals(p.Name, k.Id, StringComparison.Ordinal)) { p.Code = v; return; } }
            else Cur()[k.Id] = v;
        }

        // ------------------------------------------------------------------
        // The line: one place for everything that needs doing before this
        // can be put away — a taken prefix, or the moves Save will make.

        private Border _lineHost;
        /// <summary>
        /// The key board's scroll viewer, or null when the current build drew no board.
        /// </summary>
        private ScrollViewer _board;
        /// <summary>
        /// Which status line is shown: "failed", "clash", "working", "nomove", "moves", "lib",
        /// "own", "shape", "empty", or "" when hidden.
        /// </summary>
        private string _lineKind = "";
        internal string LineKind { get { return _lineKind; } }
        private string _lineText = "";
        internal string LineText { get { return _lineText; } }
        private string _heroCode = "";
        private Button _lineAct;
        /// <summary>
        /// The "from → to" text of every planned move, including those past the five chips shown.
        /// </summary>
        private readonly List<string> _moveChips = new List<string>();
        internal Button LineAct { get { return _lineAct; } }
        internal List<string> MoveChips { get { return _moveChips; } }
        /// <summary>
        /// The pattern parts FormulaBlock last drew.
        /// </summary>
        private readonly List<string> _formula = new List<string>();

        private void PaintLine()
        {
            // Before the first Build there is no holder to paint into.
            if (_lineHost == null) return;
            _lineHost.Child = null;
            _lineHost.Visibility = Visibility.Collapsed;
            _lineKind = "";
            _lineText = "";
            _lineAct = null;
            _moveChips.Clear();
            var lib = L();
            // No tab, no line.
            if (lib.Key == null) return;
            // The line shows one thing only, in order of need: a failed dry run, then a clash,
            // then the moves Save will make, then unsaved defaults, then an own prefix, then a
            // style that differs from the project's codes, then an empty library.
            if (!_libraryMode && _moveFailed.Contains(lib.Key))
            {
                Line("red", "failed", Plain("This project's codes could not be read — nothing can be saved for " + lib.Name + " until they can."), null, null, null);
                return;
            }
            // Only the first clashing key is reported.
            foreach (var k in _keys)
            {
                if (k.State != "clash") continue;
                string free = SuggestFor(k);
                Line("red", "clash", Plain(k.Name + ": " + k.Shown + " is already the prefix of " + k.ClashWords + (free != null ? " — " + free + " is free." : ".")), null, null,
                    "A prefix belongs to one category in one library, so a code can only mean one thing. Save refuses it.");
                return;
            }
            // Project changes to this library show the planned moves, or "working" until they are
            // known.
            if (!_libraryMode && _projectOpen && LibChanged(lib))
            {
                MovesLine(lib);
                return;
            }
            // Application defaults count only on Hardscape's tab, where their keys are.
            if (_libraryMode && (ChangedCats(lib, true).Count > 0 || lib.Key == "hard" && ChangedLibApps().Count > 0))
            {
                Line("blue", "lib", Plain("Changed, not saved: a new project copies these; no project's codes move."), null, null, null);
                return;
            }
            if (!_libraryMode)
            {
                KeyCap first = null;
                int own = 0;
                foreach (var k in _keys)
                    if (k.State == "own") { own++; if (first == null) first = k; }
                // Reports the first own key and how many more there are; its button puts that one
                // key back to the library's value.
                if (first != null)
                {
                    // A copy for the button's handler.
                    var one = first;
                    string more = own > 1 ? "  (" + (own - 1) + " more of its own)" : "";
                    var tb = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis, Foreground = B("HnInk") };
                    tb.Inlines.Add(new Run(first.Name + " prints "));
                    tb.Inlines.Add(new Run(first.Shown) { FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold });
                    tb.Inlines.Add(new Run(" here; the library's is "));
                    tb.Inlines.Add(new Run(first.Struck) { FontFamily = new FontFamily("Consolas"), FontWeight = FontWeights.Bold });
                    tb.Inlines.Add(new Run("." + more));
                    // Written by hand here because this line is built from runs rather than
                    // through Plain.
                    _lineText = first.Name + " prints " + first.Shown + " here; the library's is " + first.Struck + "." + more;
                    Line("amber", "own", tb, "Use the Library's", delegate { UseLibrarys(one); },
                        "Puts " + first.Name + " back to the library's " + first.Struck + " — a change, not saved until Save; its codes move then.");
                    return;
                }
                string mode = Mode(lib);
                string shape = CodesShapeOf(lib);
                // Shown only when the project's live codes lean to a different style from the
                // chosen one; Hardscape never gets a reading, so never this line.
                if (shape != null && shape != mode)
                {
                    Line("amber", "shape", Plain("This project's " + lib.Name.ToLowerInvariant() + " codes are "
                        + (shape == "catnum" ? "numbered (" + CodesSampleOf(lib) + ")" : "name abbreviations") + " — they do not follow this rule."), null, null,
                        "Choosing another style here renumbers them on Save; to keep this rule, Project Health lists the codes off it and its Fix moves them.");
                    return;
                }
            }
            // Reached only when nothing above applies; a library with no example card says its
            // previews are shapes.
            if (lib.Example == null)
                Line("grey", "empty", Plain("The " + lib.Name + " library has no cards yet: the codes here show their shape, not a real one."), null, null, null);
        }

        private TextBlock Plain(string text)
        {
            // Records the text so LineText can report what the line says.
            _lineText = text;
            return new TextBlock { Text = text, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, Foreground = B("HnInk") };
        }

        private void Line(string tone, string kind, UIElement text, string act, Action onAct, string tip)
        {
            _lineKind = kind;
            Brush back = B("HnSunken"), edge = B("HnEdge"), dotInk = B("HnInk3");
            // Amber fills the whole line; red and blue only colour its edge and dot.
            if (tone == "amber") { back = B("HnHeadLit"); edge = B("HnHeadLit"); dotInk = B("HnAmber"); }
            else if (tone == "red") { edge = B("HnDelta"); dotInk = B("HnDelta"); }
            else if (tone == "blue") { edge = B("HnSelEdge"); dotInk = B("HnSelEdge"); }

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var dot = new Ellipse { Width = 6, Height = 6, Fill = dotInk, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(dot, 0);
            g.Children.Add(dot);
            Grid.SetColumn(text, 1);
            g.Children.Add(text);
            // A button needs both a label and a handler; when there is one, the tooltip goes on
            // the button, otherwise on the line itself.
            if (!string.IsNullOrEmpty(act) && onAct != null)
            {
                var btn = new Button { Content = act, Style = (Style)FindResource("HnToolBtn"), Foreground = B("HnAmber"),
                    FontWeight = FontWeights.SemiBold, Height = 20, Margin = new Thickness(8, 0, 0, 0), ToolTip = tip };
                btn.Click += delegate
                {
                    // A failing action is logged instead of crashing the window.
                    try { onAct(); }
                    catch (Exception e) { Fault.Note("CodesWindow — " + act, e); }
                };
                Grid.SetColumn(btn, 2);
                g.Children.Add(btn);
                _lineAct = btn;
            }
            _lineHost.Child = new Border { MinHeight = 26, Padding = new Thickness(9, 2, 6, 2), CornerRadius = new CornerRadius(3),
                Background = back, BorderBrush = edge, BorderThickness = new Thickness(1), Child = g,
                ToolTip = string.IsNullOrEmpty(act) ? tip : null };
            _lineHost.Visibility = Visibility.Visible;
        }

        private void MovesLine(Lib lib)
        {
            CodeRules.MovePlan plan = null;
            // A pending timer or a library not yet dry-run shows "working" rather than an old
            // plan.
            if (_movesStale || !_moves.TryGetValue(lib.Key ?? "", out plan))
            {
                Line("blue", "working", Plain("Changed, not saved — working out what Save moves…"), null, null, null);
                return;
            }
            if (plan.Moves.Count == 0)
            {
                // No drawn code moves; the wording also covers erased plants whose codes follow
                // the new rule.
                Line("blue", "nomove", Plain("Changed — no drawn code moves" + (plan.RetiredDrop.Count > 0 ? "; the erased plants' codes follow the rule." : ".")), null, null,
                    "The tags in this drawing follow at once (one Ctrl+Z); the other drawings' when they are opened.");
                return;
            }
            var dock = new DockPanel { LastChildFill = true, VerticalAlignment = VerticalAlignment.Center };
            var notes = new List<string>();
            // Issued codes are counted apart: those that went out on an issued set and move, and
            // those kept.
            if (plan.IssuedMoving > 0) notes.Add(plan.IssuedMoving + " Went Out on an Issued Set");
            if (plan.KeptIssued.Count > 0) notes.Add(plan.KeptIssued.Count + " Issued Kept");
            if (notes.Count > 0)
            {
                var note = new TextBlock { Text = string.Join(" · ", notes.ToArray()), FontSize = 10.5, Foreground = B("HnAmber"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
                    ToolTip = plan.KeptIssued.Count > 0 ? "An issued code keeps its number; Project Health asks about it." : null };
                DockPanel.SetDock(note, Dock.Right);
                dock.Children.Add(note);
            }
            var chips = new StackPanel { Orientation = Orientation.Horizontal, ClipToBounds = true };
            chips.Children.Add(new TextBlock { Text = "What Save Moves", FontSize = 11, Foreground = B("HnSelDim"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            var all = new List<string>();
            // Every move goes into the lists; only the first five get chips, so eight moves show
            // five chips and "+3 More".
            for (int i = 0; i < plan.Moves.Count; i++)
            {
                string from, to, who;
                SplitMove(plan.Moves[i], out from, out to, out who);
                _moveChips.Add(from + " → " + to);
                all.Add(from + " → " + to + (who.Length > 0 ? "   " + who : ""));
                if (i >= 5) continue;
                var chip = new TextBlock { FontFamily = new FontFamily("Consolas"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
                chip.Inlines.Add(new Run(from) { TextDecorations = TextDecorations.Strikethrough, Foreground = B("HnInk3") });
                chip.Inlines.Add(new Run(" → ") { Foreground = B("HnInk3") });
                chip.Inlines.Add(new Run(to) { Foreground = B("HnInk") });
                chips.Children.Add(new Border { Background = B("HnPanel"), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(0, 0, 4, 0), Child = chip, ToolTip = who.Length > 0 ? who : null });
            }
            if (plan.Moves.Count > 5)
                chips.Children.Add(new Border { Background = B("HnPanel"), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 1),
                    Child = new TextBlock { Text = "+" + (plan.Moves.Count - 5) + " More", FontSize = 11, Foreground = B("HnInk2") },
                    ToolTip = string.Join("\n", all.ToArray()) });
            dock.Children.Add(chips);
            // The line's short text, "1 code move" or "N codes move", which also opens the
            // tooltip.
            _lineText = plan.Moves.Count + " code" + (plan.Moves.Count == 1 ? "" : "s") + " move";
            Line("blue", "moves", dock, null, null, _lineText + (notes.Count > 0 ? " · " + string.Join(" · ", notes.ToArray()) : "")
                + ". Numbers follow the rule; an issued code never moves. The tags in this drawing follow at once (one Ctrl+Z); the other drawings' when they are opened.\n\n"
                + string.Join("\n", all.ToArray()));
        }

        /// <summary>Splits "FROM → TO (who)" into its three parts.</summary>
        internal static void SplitMove(string m, out string from, out string to, out string who)
        {
            // Each part starts empty, so a blank or null input gives three empty strings.
            from = ""; to = ""; who = "";
            string s = (m ?? "").Trim();
            int arrow = s.IndexOf('→');
            // Without an arrow the whole text is the "from" part.
            if (arrow < 0) { from = s; return; }
            from = s.Substring(0, arrow).Trim();
            string rest = s.Substring(arrow + 1).Trim();
            // The "who" part starts at the first " (" after the arrow and loses its outer
            // brackets: "A-01 → B-01 (North Bed)" gives "A-01", "B-01" and "North Bed".
            int paren = rest.IndexOf(" (", StringComparison.Ordinal);
            if (paren >= 0)
            {
                who = rest.Substring(paren).Trim().TrimStart('(').TrimEnd(')');
                rest = rest.Substring(0, paren).Trim();
            }
            to = rest;
        }

        private void UseLibrarys(KeyCap k)
        {
            // The fixed key has no library value to return to.
            if (k == null || k.Fixed) return;
            CommitEdit();
            // The keys are rebuilt by the commit: find this one again.
            foreach (var key in _keys)
                if (key.App == k.App && key.Id == k.Id) { SetKey(key, k.Library ?? ""); break; }
            // Redraws even when no key matched on the rebuilt board.
            Touch();
        }

        private string SuggestFor(KeyCap k)
        {
            // Any failure gives no suggestion, and the clash line is shown without one.
            try
            {
                var owners = new List<PrefixOwner>();
                var changed = new List<PrefixOwner>();
                Owners(_libraryMode, owners, changed);
                var taken = new List<string>();
                // Every prefix printed in the current scope except the key's own counts as taken.
                foreach (var o in owners)
                    if (o.IsApplication != k.App || o.Id != k.Id) taken.Add(o.Prefix);
                return CodeRules.SuggestPrefix(k.Name, taken);
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // The formula keys: the variant code's own rule. One vocabulary in
        // two places - {TOKEN} in the placement and colour prefixes, bare
        // words in the pattern. A colour is a token too: three colours make
        // their letters. A word the user types stands for itself.

        internal List<string> FormulaParts { get { return _formula; } }

        /// <summary>
        /// Each token's name in the pattern and its menu label, in the order the add menu lists
        /// them.
        /// </summary>
        private static readonly string[][] Tokens = {
            new[] { "ITEM", "Item" }, new[] { "SIZE", "Size" }, new[] { "L", "Length (L)" }, new[] { "W", "Width (W)" },
            new[] { "THK", "Thickness" }, new[] { "FINISH", "Finish" }, new[] { "PATTERN", "Pattern" }, new[] { "PLACEMENT", "Placement" },
            new[] { "COLOUR", "Colour" } };

        /// <summary>The parts of a pattern, in order: tokens as "{NAME}",
        /// anything else a run of plain text.</summary>
        internal static List<string> PatternParts(string pattern)
        {
            var parts = new List<string>();
            // A blank pattern reads as item, size, finish, pattern, thickness.
            string p = string.IsNullOrWhiteSpace(pattern) ? "{ITEM}{SIZE}{FINISH}{PATTERN}{THK}" : pattern.Trim();
            var plain = new StringBuilder();
            int i = 0;
            while (i < p.Length)
            {
                if (p[i] == '{')
                {
                    int close = p.IndexOf('}', i);
                    // A brace with a closing brace after it is a token, its name trimmed and
                    // upper-cased; an unclosed brace is kept as plain text.
                    if (close > i)
                    {
                        if (plain.Length > 0) { parts.Add(plain.ToString()); plain.Clear(); }
                        // Traced: "{item} x{THK}" gives "{ITEM}", " x" and "{THK}".
                        parts.Add("{" + p.Substring(i + 1, close - i - 1).Trim().ToUpperInvariant() + "}");
                        i = close + 1; continue;
                    }
                }
                // Text between tokens is kept as one run, spaces included.
                plain.Append(p[i]); i++;
            }
            if (plain.Length > 0) parts.Add(plain.ToString());
            return parts;
        }

        private UIElement FormulaBlock()
        {
            // Draws the pattern as a row of parts, a ＋ for missing tokens, and what the pattern
            // prints for a sample paver.
            var block = new StackPanel();

            block.Children.Add(Head("Variant Code · No Dashes", "Click a Part to Drop It, ＋ to Add One", false,
                "{ITEM} initials · {SIZE} length then width in cm · {L} {W} one side in cm · {THK} thickness mm · {FINISH} {PATTERN} {PLACEMENT} first letter · {COLOUR} the colours' letters. The schedule code and the variant code are two facts and never look alike."));

            var parts = PatternParts(_varPattern);
            // Kept so FormulaParts can report what was drawn.
            _formula.Clear(); _formula.AddRange(parts);
            int tokens = 0;
            // The token count decides whether a token may be dropped.
            foreach (string t in parts) if (t.StartsWith("{", StringComparison.Ordinal)) tokens++;

            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            for (int i = 0; i < parts.Count; i++)
            {
                int ii = i; string t = parts[i];
                bool tok = t.StartsWith("{", StringComparison.Ordinal);
                string name = tok ? t.Substring(1, t.Length - 2) : "Text";
                // A token shows the letters it makes for the sample; plain text shows itself.
                string kv = tok ? TokenValue(name) : t;
                string kw = tok ? TokenWords(name) : "As Typed";
                // The only token left cannot be clicked away.
                bool lastToken = tok && tokens <= 1;
                var key = new StackPanel { Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand };
                key.Children.Add(new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(7, 1, 7, 1),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = tok ? B("HnSel") : B("HnPanel"),
                    Child = new TextBlock { Text = name, FontFamily = new FontFamily("Consolas"), FontSize = 10, Foreground = tok ? B("HnSelInk") : B("HnInk2") } });
                key.Children.Add(new TextBlock { Text = kv.Length > 0 ? kv : "–", FontFamily = new FontFamily("Consolas"), FontSize = 20, FontWeight = FontWeights.Bold,
                    Foreground = kv.Length > 0 ? B("HnInk") : B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) });
                key.Children.Add(new TextBlock { Text = kw, FontSize = 9.5, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 130, TextTrimming = TextTrimming.CharacterEllipsis });
                key.ToolTip = lastToken ? "A variant code needs at least one part." : "Click to drop " + (tok ? name : "this text") + " from the code.";
                if (!lastToken) key.MouseLeftButtonUp += delegate { DropPart(ii); };
                row.Children.Add(key);
            }

            // A token not already in the pattern is addable.
            var plus = new Border { CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 1), Background = B("HnPanel"),
                VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
                Child = new TextBlock { Text = "＋", FontSize = 11, Foreground = B("HnInk2") },
                ToolTip = "Add a part: Placement, L, W, Colour — or one you dropped." };
            var menu = new ContextMenu();
            foreach (string[] tk in Tokens)
            {
                // Only tokens not yet in the pattern are offered; with all nine present, the ＋ is
                // not shown.
                if (parts.Contains("{" + tk[0] + "}")) continue;
                string tok = tk[0];
                var mi = new MenuItem { Header = tk[1] };
                mi.Click += delegate { AddPart(tok); };
                menu.Items.Add(mi);
            }
            if (menu.Items.Count > 0)
            {
                plus.ContextMenu = menu;
                // A left click opens the same menu a right click would.
                plus.MouseLeftButtonUp += delegate { menu.PlacementTarget = plus; menu.IsOpen = true; };
                row.Children.Add(plus);
            }

            // The sample is what the keys compose to: what this pattern
            // prints on a sheet.
            var reading = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
            reading.Children.Add(new TextBlock { Text = "Prints", FontSize = 10.5, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Right });
            // Drawn from VariantSample, which uses the same sample item TokenValue does.
            _varSample = new TextBlock { Text = VariantSample(), FontFamily = new FontFamily("Consolas"), FontSize = 16, Foreground = B("HnInk"),
                HorizontalAlignment = HorizontalAlignment.Right,
                ToolTip = "A 600 × 300 × 30 paver, laid in running bond as paving, flamed. Pattern: " + _varPattern };
            reading.Children.Add(_varSample);

            var formula = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(reading, Dock.Right);
            formula.Children.Add(reading);
            formula.Children.Add(row);
            block.Children.Add(new Border { Background = B("HnSunken"), BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 5, 12, 5), Child = formula });
            return block;
        }

        private void DropPart(int i)
        {
            // Parsed again from the stored pattern, so the index matches the parts the row was
            // drawn from.
            var parts = PatternParts(_varPattern);
            if (i < 0 || i >= parts.Count) return;
            // Never drop the last token: a code of words alone cannot tell two
            // variants apart.
            int tokens = 0; foreach (string t in parts) if (t.StartsWith("{", StringComparison.Ordinal)) tokens++;
            // A token may go only while another token is left; plain text can always go.
            if (parts[i].StartsWith("{", StringComparison.Ordinal) && tokens <= 1) return;
            parts.RemoveAt(i);
            // The parts are joined back without separators, so the stored pattern keeps the
            // upper-cased token names.
            _varPattern = string.Join("", parts.ToArray());
            Touch();
        }

        private void AddPart(string tok)
        {
            var parts = PatternParts(_varPattern);
            // A token already present is not added again; a new one goes at the end.
            if (parts.Contains("{" + tok + "}")) return;
            parts.Add("{" + tok + "}");
            _varPattern = string.Join("", parts.ToArray());
            Touch();
        }

        // The item the sample is made from: Hardscape's example card when
        // there is one, else a plain default.
        private string SampleItem()
        {
            // Hardscape is always a tab, since only Site can be left out, so this finds Hardscape
            // whenever any tab exists.
            var lib = _libs.Count > 0 ? _libs[IndexOf("hard")] : null;
            return lib == null || lib.Example == null ? "Aswan Granite" : lib.Example;
        }

        private string TokenValue(string tok)
        {
            // Runs the sample paver through a pattern of this one token, giving the letters that
            // token alone prints.
            try { return VariantCode.Of(SampleItem(), "600×300×30", "Paving", "Running bond", "Flamed", "{" + tok + "}"); }
            catch { return ""; }
        }

        private string TokenWords(string tok)
        {
            // The plain words under each token for the sample paver; an unknown token reads "Not a
            // Part".
            switch (tok)
            {
                case "ITEM": return SampleItem();
                case "SIZE": return "60×30 cm";
                case "L": return "60 cm";
                case "W": return "30 cm";
                case "THK": return "30 mm";
                case "FINISH": return "Flamed";
                case "PATTERN": return "Running bond";
                case "PLACEMENT": return "Paving";
                case "COLOUR": return "The Colours' Letters";
                default: return "Not a Part";
            }
        }

        private string VariantSample()
        {
            try
            {
                // The whole pattern for the same sample paver; a failure shows nothing.
                var lib = _libs.Count > 0 ? _libs[IndexOf("hard")] : null;
                return VariantCode.Of(lib != null && lib.Example != null ? lib.Example : "Aswan Granite",
                    "600×300×30", "Paving", "Running bond", "Flamed",
                    string.IsNullOrWhiteSpace(_varPattern) ? "{ITEM}{SIZE}{FINISH}{PATTERN}{THK}" : _varPattern);
            }
            catch { return ""; }
        }

        // ------------------------------------------------------------------
        // Moves: what Save would move, worked out a moment after the last
        // change.

        private void Changed()
        {
            // Marks the planned moves out of date and restarts the 350 ms timer, so a burst of
            // edits runs one dry run, 350 ms after the last.
            _movesStale = true;
            if (_movesTimer == null)
            {
                _movesTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _movesTimer.Tick += delegate { _movesTimer.Stop(); RefreshMoves(); };
            }
            _movesTimer.Stop();
            _movesTimer.Start();
            // While typing, no rebuild happens, so the line and footer are repainted here to show
            // the change at once.
            if (_editing != null) { PaintLine(); PaintFoot(); }
        }

        private void RefreshMoves()
        {
            // Starts from nothing: a library no longer changed loses its plan and any failure
            // mark.
            _moves.Clear();
            _moveFailed.Clear();
            _movesStale = false;
            // Without a project or a DryRun handler nothing is planned, and the line keeps showing
            // "working" for changed libraries.
            if (_projectOpen && DryRun != null)
            {
                foreach (var lib in _libs)
                {
                    if (lib == null || lib.Key == null || !LibChanged(lib)) continue;
                    try
                    {
                        var scope = ScopeOf(lib);
                        // The dry run sees this library's unsaved rules laid over the saved ones.
                        scope.Rules = PendingRules(lib);
                        var plan = DryRun(scope);
                        // A null plan counts as a failure, the same as an exception.
                        if (plan == null) _moveFailed.Add(lib.Key);
                        else _moves[lib.Key] = plan;
                    }
                    catch (Exception e)
                    {
                        Fault.Note("CodesWindow — the dry run of " + lib.Name, e);
                        _moveFailed.Add(lib.Key);
                    }
                }
            }
            // While typing, the tabs and the board's fit are left alone; the line and footer still
            // update.
            if (_editing == null) PaintTabs();
            PaintLine();
            PaintFoot();
            if (_editing == null) FitBoard();
        }

        private int MovesOf(Lib lib)
        {
            CodeRules.MovePlan plan;
            // Libraries without a plan count no moves.
            if (lib == null || lib.Key == null || !_moves.TryGetValue(lib.Key, out plan)) return 0;
            return plan.Moves.Count;
        }

        private void PaintFoot()
        {
            // Project and library changes are counted apart; the Save label and the footer words
            // depend on which.
            bool projChanged = AnyProjChange();
            bool libChanged = AnyLibChange();
            int moves = 0;
            foreach (var lib in _libs) moves += MovesOf(lib);
            string save;
            // With 3 planned moves the button reads "Save and Move 3 Codes"; with one, "Save and
            // Move 1 Code".
            if (projChanged) save = moves > 0 ? "Save and Move " + moves + " Code" + (moves == 1 ? "" : "s") : "Save";
            else if (libChanged || _libraryMode) save = "Save the Defaults";
            else save = "Save";
            SaveBtn.Content = save;
            // Save needs a change and no failed dry run.
            SaveBtn.IsEnabled = (projChanged || libChanged) && _moveFailed.Count == 0;
            SaveBtn.ToolTip = _moveFailed.Count > 0 ? "What would move could not be worked out — nothing can be saved until it can."
                : !(projChanged || libChanged) ? "Nothing has changed." : null;
            ToolTipService.SetShowOnDisabled(SaveBtn, true);
            CloseBtn.Content = projChanged || libChanged ? "Cancel" : "Close";
            // A message put up by Say stays until the next edit.
            if (_said) return;
            FootLine.ToolTip = null;
            if (!(projChanged || libChanged))
            {
                FootDot.Fill = B("HnOk");
                FootLine.Text = _libraryMode ? "As saved. A new project copies these."
                    : L().Key == "hard" ? "As saved." : "As saved. Change a prefix and its codes move.";
                FootLine.ToolTip = _libraryMode ? "The library's defaults: a new project copies these; saving them moves no code anywhere."
                    : L().Key == "hard" ? "Set here, not on the schedule — a code is a fact, not a view of one."
                    : "Change a prefix and its codes move; the tags follow.";
                return;
            }
            FootDot.Fill = B("HnSelEdge");
            // A project change with moves takes its words from CodeUndo.FootWords.
            FootLine.Text = projChanged && moves > 0 ? CodeUndo.FootWords(moves)
                : projChanged ? "Changed, not saved. The tags follow (one Ctrl+Z)." : "Changed, not saved. No project's codes move.";
            FootLine.ToolTip = (projChanged && moves > 0
                    ? "One Ctrl+Z in the drawing puts the codes, the schedule and this drawing's tags back together; REDO moves them again. The other drawings' tags follow when they are opened."
                    : projChanged ? "The tags in this drawing follow at once (one Ctrl+Z); the other drawings' when they are opened."
                    : "A new project copies these; no project's codes move.")
                + (projChanged && libChanged ? " Save writes the library's defaults too." : "");
        }

        private void CloseGaps_Click(object sender, RoutedEventArgs e)
        {
            // Only in project mode with a handler set; the button is disabled otherwise too.
            if (CloseGaps == null || _libraryMode) return;
            CommitEdit();
            // A failure is logged; the dry run still runs again after it.
            try { CloseGaps(L().Key); }
            catch (Exception ex) { Fault.Note("CodesWindow — Close the Gaps", ex); }
            // Closing gaps changes the project's codes outside this window's dictionaries, so the
            // planned moves are worked out again.
            Changed();
        }

        private static string JobWord()
        {
            try
            {
                var project = Db.GetCurrentProject();
                // The project's Code, else its Name; null when none is open or the lookup fails.
                return project != null ? project.Code ?? project.Name : null;
            }
            catch { return null; }
        }

        private string Sub(Lib lib)
        {
            // The tooltip describing whose rules these are, worded per library.
            if (_libraryMode && !_projectOpen)
                return "The library's default prefixes: every new project starts from them, and no project's codes change when you save. A prefix belongs to one category in one library; a blank takes its prefix from the name.";
            string job = JobWord();
            string whose = job == null ? "This project's own rules" : "The rules of project " + job;
            if (lib.Key == "hard")
                return whose + " — another project keeps its own, prefixes included; the library keeps the defaults a new project starts from. A project may lay the same stone as cladding where another calls it steps.";
            if (lib.Key == "light")
                return whose + ". A product code is the variant, so each takes the next number under its category. The category prefixes are this project's own.";
            if (lib.Key == "soft")
                return whose + " for composing every plant code — another project keeps its own. The category prefixes (TR, PA, SH…) are this project's own too; the library keeps the defaults.";
            return whose + ". Furniture's codes work the same way as the rest; its category prefixes are this project's own.";
        }

        // ------------------------------------------------------------------
        // Scopes: what a change in one library touches.

        private CodeScope HardScope()
        {
            // What a Hardscape save touches: the whole domain when the style changed, or when name
            // style changed its letters or prefix; its shelves when prefixes print; its
            // applications in application style.
            var scope = new CodeScope { Hardscape = true, DomainName = "Hardscape" };
            var lib = _libs.Count > 0 ? _libs[IndexOf("hard")] : new Lib();
            string mode = Mode(lib);
            string was;
            // A missing snapshot counts as the same style.
            if (!_wasMode.TryGetValue("hard", out was)) was = mode;
            if (!string.Equals(mode, was, StringComparison.Ordinal))
            {
                // Changing the style moves every Hardscape code, so the scope covers the whole
                // domain.
                scope.WholeDomain = true;
                scope.Lines.Add("Hardscape codes change from " + StyleWord(was) + " to " + StyleWord(mode) + ".");
            }
            else if (mode == "name" && StyleMoved("hard"))
            {
                scope.WholeDomain = true;
                scope.Lines.Add("The Hardscape code style changes — " + LettersOf("hard") + " letter(s) per word, category code "
                    + (IncCatOf("hard") ? "included" : "left off") + ".");
            }
            // Reads as category style, or name style with the prefix included; only then do shelf
            // prefixes print and count.
            if (mode == "catnum" || mode == "name" && IncCatOf("hard")) CatChanges(scope, lib);
            if (mode == "appnum") AppChanges(scope);
            return scope;
        }

        private int LettersOf(string dom)
        {
            int v;
            // Reads 1 for a missing or null key.
            return _letters.TryGetValue(dom ?? "", out v) ? v : 1;
        }

        private bool IncCatOf(string dom)
        {
            bool v;
            // Reads true for a missing or null key.
            return !_incCat.TryGetValue(dom ?? "", out v) || v;
        }

        private bool StyleMoved(string dom)
        {
            // A missing snapshot reads 0 letters and false, which then counts as moved.
            int wasLetters; _wasLetters.TryGetValue(dom ?? "", out wasLetters);
            bool wasInc; _wasIncCat.TryGetValue(dom ?? "", out wasInc);
            return LettersOf(dom) != wasLetters || IncCatOf(dom) != wasInc;
        }

        private CodeScope LibScope(Lib lib)
        {
            // The same rules as HardScope for a non-Hardscape library, scoped by its root
            // category.
            var scope = new CodeScope { Hardscape = false, DomainName = lib.Name };
            if (lib.RootId != null) scope.RootIds.Add(lib.RootId);
            string mode = Mode(lib);
            string was;
            if (!_wasMode.TryGetValue(lib.Key ?? "", out was)) was = mode;
            if (!string.Equals(mode, was, StringComparison.Ordinal))
            {
                scope.WholeDomain = true;
                scope.Lines.Add(lib.Name + " codes change from " + StyleWord(was) + " to " + StyleWord(mode) + ".");
            }
            else if (mode == "name" && StyleMoved(lib.Key))
            {
                scope.WholeDomain = true;
                scope.Lines.Add("The " + lib.Name + " code style changes — " + LettersOf(lib.Key) + " letter(s) per word, category code "
                    + (IncCatOf(lib.Key) ? "included" : "left off") + ".");
            }
            if (mode == "catnum" || mode == "name" && IncCatOf(lib.Key)) CatChanges(scope, lib);
            // With neither a whole-domain change nor a moved shelf, such as only the case
            // changing, the root is dropped so no codes are scoped.
            if (!scope.WholeDomain && scope.CategoryIds.Count == 0) scope.RootIds.Clear();
            return scope;
        }

        private void CatChanges(CodeScope scope, Lib lib)
        {
            foreach (var c in lib.Cats)
            {
                string was, now;
                // Compares project prefixes only, after Norm; a shelf missing from either
                // dictionary is skipped.
                if (c != null && c.Id != null && _wasCat.TryGetValue(c.Id, out was) && _catCodes.TryGetValue(c.Id, out now)
                    && !string.Equals(Norm(now), Norm(was), StringComparison.Ordinal))
                {
                    scope.CategoryIds.Add(c.Id);
                    // One line per moved shelf: its name, then the old and new prefixes.
                    scope.Lines.Add(c.Name + "   " + Norm(was) + " → " + Norm(now));
                }
            }
        }

        private void AppChanges(CodeScope scope)
        {
            // Records each application whose project code changed and the prefix it printed
            // before; a blank old code stands for its default prefix.
            var moved = new List<string>();
            foreach (var p in _appCodes)
            {
                string was;
                // Applications with no snapshot are not counted as moves here.
                if (p == null || p.Name == null || !_wasApp.TryGetValue(p.Name, out was)) continue;
                string now = Norm(p.Code);
                if (string.Equals(now, Norm(was), StringComparison.Ordinal)) continue;
                moved.Add(p.Name);
                string wasP = AppPrefix(was, p.Name);
                if (!scope.Prefixes.Contains(wasP)) scope.Prefixes.Add(wasP);
                scope.Lines.Add(p.Name + "   " + Norm(was) + " → " + now);
            }
            // An unchanged application that shares a moving prefix is renumbered too.
            foreach (var p in _appCodes)
            {
                // An unchanged application whose current prefix equals a moving old prefix widens
                // the scope, since its codes share that prefix's numbers; the reason names the
                // last such application.
                if (p != null && p.Name != null && !moved.Contains(p.Name) && scope.Prefixes.Contains(AppPrefix(p.Code, p.Name)))
                {
                    scope.Widened = true;
                    scope.WidenedWhy = "\"" + p.Name + "\" has not changed but shares the same prefix, so its codes are renumbered with the rest.";
                }
            }
        }

        private static string StyleWord(string mode)
        {
            // The words for each style in the scope's description; anything but "catnum" and
            // "appnum" reads as a name abbreviation.
            if (mode == "catnum") return "a category code and a number";
            if (mode == "appnum") return "an application code and a number";
            return "a name abbreviation";
        }

        // ------------------------------------------------------------------
        // Save

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The edit in the box is kept first, so a Save from Return or a click saves what is
            // typed.
            CommitEdit();
            // Any clash stops the whole save before anything is written; PrefixesAreFree has
            // already shown where.
            if (!PrefixesAreFree()) return;
            // Library defaults are written first and directly: they move no codes and need no
            // approval.
            if (AnyLibChange())
            {
                try
                {
                    foreach (var lib in _libs) WriteCatCodes(lib, true);
                    // The library snapshots are brought up to date here, so these defaults stop
                    // counting as changed.
                    _wasLibCodes.Clear(); foreach (var p in _libCodes) _wasLibCodes[p.Key] = p.Value;
                    foreach (var p in ChangedLibApps()) Db.SetOfficeAppCode(p.Key, p.Value);
                    _wasLibApp.Clear(); foreach (var p in _libApp) _wasLibApp[p.Key] = p.Value;
                }
                catch (Exception ex)
                {
                    Fault.Note("CodesWindow — the library's default prefixes were not saved", ex);
                    Say("Not saved — " + ex.Message, true);
                    // A failed library write stops the save before any project change is written.
                    return;
                }
            }
            // With no project changes there is nothing more to write.
            if (!_projectOpen || !AnyProjChange()) { Done(); return; }

            var saved = new List<string>();
            var failed = new List<string>();
            foreach (var lib in _libs)
            {
                if (lib == null || !LibChanged(lib)) continue;
                CodeScope scope;
                // A library whose scope cannot be worked out is counted as failed and the others
                // still go ahead.
                try { scope = ScopeOf(lib); }
                catch (Exception ex)
                {
                    Fault.Note("CodesWindow — what changed in " + lib.Name + " could not be worked out", ex);
                    failed.Add(lib.Name);
                    continue;
                }
                var one = lib;
                // The scope carries the pending rules and a Write action, so Commit can write this
                // library at its own moment.
                scope.Rules = PendingRules(lib);
                scope.Write = delegate { WriteLib(one); };
                bool ok;
                // Commit is preferred; without it AskCodeMove's Yes counts as saved; without
                // either the library is written at once.
                if (Commit != null)
                {
                    try { ok = Commit(scope); }
                    catch (Exception ex) { Fault.Note("CodesWindow — " + lib.Name + " was not saved", ex); ok = false; }
                }
                else if (AskCodeMove != null)
                {
                    MessageBoxResult answer;
                    try { answer = AskCodeMove(scope); }
                    catch (Exception ex) { Fault.Note("CodesWindow — " + lib.Name + " was not saved", ex); answer = MessageBoxResult.Cancel; }
                    ok = answer == MessageBoxResult.Yes;
                }
                else
                {
                    try { WriteLib(lib); ok = true; }
                    catch (Exception ex) { Fault.Note("CodesWindow — " + lib.Name + " was not saved", ex); ok = false; }
                }
                if (ok)
                {
                    saved.Add(lib.Name);
                    if (scope.Moved) CodesRenumbered = true;
                    // Only saved libraries are snapshotted, so a failed one still shows as changed
                    // and is offered again.
                    TakeAsSaved(lib);
                }
                else failed.Add(lib.Name);
            }
            if (failed.Count > 0)
            {
                Say((saved.Count > 0 ? "Saved " + string.Join(", ", saved.ToArray()) + " · " : "")
                    + "not saved: " + string.Join(", ", failed.ToArray()) + " — see the command line", true);
                // Planned moves are worked out again so the window shows what is still pending.
                RefreshMoves();
                return;
            }
            Done();
        }

        private void Say(string text, bool warn)
        {
            // Holds the footer message against PaintFoot until the next edit.
            _said = true;
            FootLine.Text = text ?? "";
            FootDot.Fill = warn ? B("HnAmber") : B("HnOk");
        }

        private bool LibChanged(Lib lib)
        {
            if (lib == null || lib.Key == null) return false;
            string dom = lib.Key;
            // Site's style and settings mirror Hardscape's, so only its shelf prefixes count.
            if (dom == "site") return ChangedCats(lib).Count > 0;
            if (!string.Equals(ModeOf(dom), WasMode(dom), StringComparison.Ordinal)) return true;
            int letters;
            // A missing letters, prefix or case snapshot counts as changed.
            if (!_wasLetters.TryGetValue(dom, out letters) || letters != LettersOf(dom)) return true;
            bool inc;
            if (!_wasIncCat.TryGetValue(dom, out inc) || inc != IncCatOf(dom)) return true;
            bool wasUpper, upper;
            _upper.TryGetValue(dom, out upper);
            if (!_wasUpper.TryGetValue(dom, out wasUpper) || wasUpper != upper) return true;
            if (ChangedCats(lib).Count > 0) return true;
            if (dom == "hard")
            {
                // The variant pattern and the application codes count only for Hardscape; patterns
                // are compared after trimming.
                if (!string.Equals((_varPattern ?? "").Trim(), (_wasVarPattern ?? "").Trim(), StringComparison.Ordinal)) return true;
                foreach (var p in _appCodes)
                {
                    if (p == null || p.Name == null) continue;
                    string was;
                    if (!_wasApp.TryGetValue(p.Name, out was) || Norm(was) != Norm(p.Code)) return true;
                }
            }
            return false;
        }

        /// <summary>What a close would discard, by library.</summary>
        internal List<string> CodeChanges()
        {
            var changes = new List<string>();
            foreach (var lib in _libs)
            {
                if (lib == null) continue;
                // A library can be listed twice: once for the project's changes and once for its
                // library defaults.
                if (_projectOpen && LibChanged(lib)) changes.Add(lib.Name);
                if (ChangedCats(lib, true).Count > 0 || lib.Key == "hard" && ChangedLibApps().Count > 0)
                    changes.Add(_projectOpen ? lib.Name + " · Library Defaults" : lib.Name);
            }
            return changes;
        }

        private void TakeAsSaved(Lib lib)
        {
            if (lib == null || lib.Key == null) return;
            string dom = lib.Key;
            // Snapshots only this library's values, so other libraries' unsaved changes still
            // count.
            _wasMode[dom] = ModeOf(dom);
            _wasLetters[dom] = LettersOf(dom);
            _wasIncCat[dom] = IncCatOf(dom);
            bool upper;
            _upper.TryGetValue(dom, out upper);
            _wasUpper[dom] = upper;
            foreach (var c in lib.Cats)
            {
                string code;
                if (c != null && c.Id != null && _catCodes.TryGetValue(c.Id, out code)) _wasCat[c.Id] = code;
            }
            if (dom == "hard")
            {
                // Hardscape's pattern and application codes are part of its snapshot.
                _wasVarPattern = _varPattern;
                foreach (var p in _appCodes) if (p != null && p.Name != null) _wasApp[p.Name] = p.Code ?? "";
            }
        }

        private bool AnyProjChange()
        {
            // Without a project there are no project changes to save.
            if (!_projectOpen) return false;
            foreach (var lib in _libs) if (LibChanged(lib)) return true;
            return false;
        }

        private bool AnyLibChange()
        {
            foreach (var lib in _libs) if (ChangedCats(lib, true).Count > 0) return true;
            // Office application codes count as a library change on their own.
            return ChangedLibApps().Count > 0;
        }

        private Dictionary<string, string> ChangedCats(Lib lib)
        {
            return ChangedCats(lib, false);
        }

        private Dictionary<string, string> ChangedCats(Lib lib, bool library)
        {
            // Returns each of this library's shelves whose prefix differs from its snapshot, with
            // its new normalized value; a shelf missing from the snapshot reads as blank.
            var moved = new Dictionary<string, string>(StringComparer.Ordinal);
            if (lib == null) return moved;
            var codes = library ? _libCodes : _catCodes;
            var was = library ? _wasLibCodes : _wasCat;
            foreach (var c in lib.Cats)
            {
                if (c == null || c.Id == null) continue;
                string before; was.TryGetValue(c.Id, out before);
                string now;
                // Only shelves with a live value are compared.
                if (codes.TryGetValue(c.Id, out now) && Norm(now) != Norm(before)) moved[c.Id] = Norm(now);
            }
            return moved;
        }

        private CodeScope ScopeOf(Lib lib)
        {
            // Hardscape has its own scope rules; every other library, Site included, uses
            // LibScope.
            return lib.Key == "hard" ? HardScope() : LibScope(lib);
        }

        private CodeRuleSet PendingRules(Lib lib)
        {
            // Starts from the rules as saved and lays this library's unsaved style, letters and
            // prefix choice over them.
            var rules = CodeRuleSet.Current();
            string dom = lib.Key;
            var opt = new PlantCode.Options { LettersPerWord = LettersOf(dom), IncludeCategory = IncCatOf(dom) };
            // Site has no case here, so its own style is not laid over the saved rules; only its
            // shelf prefixes are.
            switch (dom)
            {
                case "hard": rules.HsMode = ModeOf(dom); rules.Hs = opt; break;
                case "light": rules.LtMode = ModeOf(dom); rules.Lt = opt; break;
                case "soft": rules.SsMode = ModeOf(dom); rules.Ss = opt; break;
                case "furn": rules.FnMode = ModeOf(dom); rules.Fn = opt; break;
            }
            foreach (var c in lib.Cats)
            {
                string code;
                // Project prefixes go in normalized; a blank one stays blank in the rules.
                if (c != null && c.Id != null && _catCodes.TryGetValue(c.Id, out code)) rules.CatCodes[c.Id] = Norm(code);
            }
            if (dom == "hard")
                foreach (var p in _appCodes)
                    if (p != null && !string.IsNullOrEmpty(p.Name)) rules.AppCodes[p.Name] = Norm(p.Code);
            return rules;
        }

        private void WriteLib(Lib lib)
        {
            string dom = lib.Key;
            // Site has no stored style of its own, so only its shelf prefixes are written.
            if (dom == "site") { WriteCatCodes(lib, false); return; }
            switch (dom)
            {
                case "hard":
                    Db.SetSetting("hs_code_mode", ModeOf("hard"));
                    // The schedule grouping follows Hardscape's style: "app" in application style,
                    // "cat" otherwise.
                    Db.SetSetting("sched_group", GroupOf(HardMode()));
                    Db.SetSetting("hs_variant_code_pattern", (_varPattern ?? "").Trim());
                    foreach (var p in _appCodes)
                    {
                        if (p == null || p.Name == null) continue;
                        string was;
                        // Only application codes that differ from the snapshot are written,
                        // normalized.
                        if (!_wasApp.TryGetValue(p.Name, out was) || Norm(was) != Norm(p.Code)) Db.SetAppCode(p.Name, Norm(p.Code));
                    }
                    break;
                case "light": Db.SetSetting("lt_code_mode", ModeOf("light")); break;
                case "soft": Db.SetSetting("ss_code_mode", ModeOf("soft")); break;
                case "furn": Db.SetSetting("fn_code_mode", ModeOf("furn")); break;
            }
            // Letters are stored as invariant-culture text.
            Db.SetSetting(PlantCode.LettersKey(dom), LettersOf(dom).ToString(System.Globalization.CultureInfo.InvariantCulture));
            Db.SetSetting(PlantCode.IncCatKey(dom), IncCatOf(dom) ? "1" : "0");
            bool upper;
            _upper.TryGetValue(dom, out upper);
            // Case is stored as "upper" or "title"; a missing entry is written as "title".
            Db.SetSetting(PlantCode.CaseKey(dom), upper ? "upper" : "title");
            WriteCatCodes(lib, false);
        }

        private void WriteCatCodes(Lib lib, bool library)
        {
            // Only moved shelves are written; with none, nothing is.
            var moved = ChangedCats(lib, library);
            if (moved.Count == 0) return;
            if (library)
                foreach (var p in moved) Db.SetCategoryCode(p.Key, p.Value);
            else Db.SetProjectCategoryCodes(moved);
        }

        // ------------------------------------------------------------------
        // Clashes: a prefix belongs to one category in one library.

        private void Owners(bool library, List<PrefixOwner> owners, List<PrefixOwner> changed)
        {
            // Builds one owner for every printed prefix in the chosen scope, shelves and
            // applications alike, and lists separately those that changed.
            var codes = library ? _libCodes : _catCodes;
            foreach (var lib in _libs)
            {
                if (lib == null) continue;
                var moved = ChangedCats(lib, library);
                foreach (var c in lib.Cats)
                {
                    if (c == null || c.Id == null) continue;
                    string code; codes.TryGetValue(c.Id, out code);
                    var o = new PrefixOwner { Id = c.Id, Library = lib.Name, Name = c.Name ?? "",
                        Prefix = Norm(code).Length > 0 ? Norm(code) : FromName(lib, c) };
                    owners.Add(o);
                    if (moved.ContainsKey(c.Id)) changed.Add(o);
                }
            }
            if (library)
            {
                // In library scope the applications' owners come from the office codes.
                foreach (var p in _libApp)
                {
                    // A blank application code owns its default prefix.
                    string prefix = AppPrefix(p.Value, p.Key);
                    var o = new PrefixOwner { Id = p.Key, Library = "Hardscape", Name = p.Key, Prefix = prefix, IsApplication = true };
                    owners.Add(o);
                    string was; _wasLibApp.TryGetValue(p.Key, out was);
                    if (Norm(was) != Norm(p.Value)) changed.Add(o);
                }
            }
            else
            {
                foreach (var a in _appCodes)
                {
                    if (a == null || string.IsNullOrEmpty(a.Name)) continue;
                    string prefix = AppPrefix(a.Code, a.Name);
                    var o = new PrefixOwner { Id = a.Name, Library = "Hardscape", Name = a.Name, Prefix = prefix, IsApplication = true };
                    owners.Add(o);
                    string was;
                    // An application with no snapshot counts as changed.
                    if (!_wasApp.TryGetValue(a.Name, out was) || Norm(was) != Norm(a.Code)) changed.Add(o);
                }
            }
        }

        private string ClashWords(PrefixOwner o, List<PrefixOwner> owners)
        {
            // "HS" belongs to Hardscape variants with no application, so any owner printing it
            // clashes.
            if (string.Equals(o.Prefix, "HS", StringComparison.OrdinalIgnoreCase)) return "Hardscape variants with no application";
            // Owners the code rules let share a prefix are left out before looking for a clash.
            var others = owners.Where(x => !CodeRules.SharesByDesign(o, x, ShelfById)).ToList();
            var other = CodeRules.ClashWith(o, others);
            return other == null ? null : other.Words;
        }

        private Category ShelfById(string id)
        {
            // Searches every category, not only the current library's.
            foreach (var c in _cats) if (c != null && string.Equals(c.Id, id, StringComparison.Ordinal)) return c;
            return null;
        }

        private Dictionary<string, string> Clashes(bool library)
        {
            // Only changed owners are checked, so a clash that was already there before this visit
            // is not reported.
            var clash = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                // Project scope without a project has nothing to check.
                if (!library && !_projectOpen) return clash;
                var owners = new List<PrefixOwner>();
                var changed = new List<PrefixOwner>();
                Owners(library, owners, changed);
                foreach (var o in changed)
                {
                    string words = ClashWords(o, owners);
                    // Keys match those KeysOf uses: "app:" and the name for applications, the
                    // category Id for shelves.
                    if (words != null) clash[(o.IsApplication ? "app:" : "") + o.Id] = words;
                }
            }
            catch (Exception e) { Fault.Note("CodesWindow — the clashes were not worked out", e); }
            return clash;
        }

        private bool PrefixesAreFree()
        {
            try
            {
                // Checks the library defaults first, then the project, skipping a scope with no
                // changes.
                foreach (bool library in new[] { true, false })
                {
                    if (library ? !AnyLibChange() : !AnyProjChange()) continue;
                    var owners = new List<PrefixOwner>();
                    var changed = new List<PrefixOwner>();
                    Owners(library, owners, changed);
                    foreach (var o in changed)
                    {
                        string words = ClashWords(o, owners);
                        if (words == null) continue;
                        var taken = new List<string>();
                        // Every other owner's prefix is taken, compared by reference so the
                        // clashing owner itself is left out.
                        foreach (var other in owners) if (!ReferenceEquals(other, o)) taken.Add(other.Prefix);
                        string free = CodeRules.SuggestPrefix(o.Name, taken);
                        // Show the clash where it is.
                        int at = _li;
                        // Falls back to the current tab if no tab has the owner's library name.
                        for (int i = 0; i < _libs.Count; i++)
                            if (_libs[i] != null && _libs[i].Name == o.Library) { at = i; break; }
                        if (at != _li || _libraryMode != library)
                        {
                            _li = at;
                            _libraryMode = library;
                        }
                        // Rebuilt before Say, so the rebuild's footer does not overwrite the
                        // message.
                        SafeBuild();
                        Say(o.Name + ": " + o.Prefix + " is already the prefix of " + words + " — " + free + " is free. Nothing was saved.", true);
                        FootLine.ToolTip = "A prefix belongs to one category in one library, so a code can only mean one thing.";
                        return false;
                    }
                }
                // No clash in either scope.
                return true;
            }
            catch (Exception e)
            {
                Fault.Note("CodesWindow — the prefixes could not be checked; saved as typed", e);
                // If the check itself fails, the save goes ahead as typed.
                return true;
            }
        }

        /// <summary>
        /// Hardscape's live style, for the schedule grouping.
        /// </summary>
        private string HardMode() { return ModeOf("hard"); }

        private string ModeOf(string domainKey)
        {
            string m;
            // Reads "name" for a missing or null key.
            return _mode.TryGetValue(domainKey ?? "", out m) ? m : "name";
        }

        private string WasMode(string domainKey)
        {
            string m;
            // With no snapshot, the live style is returned, so the library counts as unchanged.
            return _wasMode.TryGetValue(domainKey ?? "", out m) ? m : ModeOf(domainKey);
        }

        private static string GroupOf(string hardMode)
        {
            // Only application style groups the schedule by application.
            return hardMode == "appnum" ? "app" : "cat";
        }

        private void Done()
        {
            // Cached columns and the variant map are dropped before the dialog ends with true; a
            // failure in either is ignored.
            try { ScheduleBuilder.ClearColumnCache(); } catch { }
            try { CountEngine.VariantMapChanged(); } catch { }
            Hn.EndDialog(this, true);
        }

        private static string Norm(string s)
        {
            // Trims and upper-cases, with null as "": " tr " becomes "TR".
            return (s ?? "").Trim().ToUpperInvariant();
        }

        // A blank application code stands for its default prefix.
        private static string AppPrefix(string code, string name)
        {
            // A blank code stands for the application's default prefix, so owners and scope
            // prefixes compare what actually prints.
            return Norm(code).Length > 0 ? Norm(code) : CodeRules.DefaultAppCode(name);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Drops the edit without committing it; nothing from this visit is written on Cancel.
            _editing = null;
            _editBox = null;
            Hn.EndDialog(this, false);
        }

        // ------------------------------------------------------------------
        // For the tests.

        internal List<KeyCap> KeysForTest { get { return _keys; } }
        /// <summary>
        /// The prefix the hero shows, for tests.
        /// </summary>
        internal string HeroCode { get { return _heroCode; } }
        /// <summary>
        /// The "Prints" reading, "" before any formula has been drawn.
        /// </summary>
        internal string VariantPrints { get { return _varSample == null ? "" : _varSample.Text; } }
        internal string PatternNow { get { return _varPattern; } }
        internal bool LibraryScope { get { return _libraryMode; } }
        internal List<string> TabDots { get { return _tabDots; } }
        internal List<string> TabCodes { get { return _tabCodes; } }
        internal ScrollViewer MainScrollForTest { get { return MainScroll; } }
        internal ScrollViewer BoardForTest { get { return _board; } }

        /// <summary>
        /// Picks a tab as a click would, keeping any edit first.
        /// </summary>
        internal void PickLibForTest(string domainKey)
        {
            CommitEdit();
            _li = IndexOf(domainKey);
            SafeBuild();
        }

        /// <summary>
        /// Switches scope as the segment would, and refuses the project scope without a project.
        /// </summary>
        internal void ScopeForTest(bool library)
        {
            CommitEdit();
            if (!library && !_projectOpen) return;
            _libraryMode = library;
            SafeBuild();
        }

        /// <summary>
        /// Sets the current tab's style directly, as an option click would.
        /// </summary>
        internal void PickStyleForTest(string mode)
        {
            _mode[K()] = mode;
            Touch();
        }

        /// <summary>
        /// Stops any pending timer so the dry run does not run a second time on its tick.
        /// </summary>
        internal void RefreshMovesForTest()
        {
            if (_movesTimer != null) _movesTimer.Stop();
            RefreshMoves();
        }

        internal void DropPartForTest(int i) { DropPart(i); }

        internal void AddPartForTest(string tok) { AddPart(tok); }

        /// <summary>
        /// Starts typing on the first key with that name and returns its box; returns null when no
        /// key has that name.
        /// </summary>
        internal TextBox BeginEditForTest(string name)
        {
            for (int i = 0; i < _keys.Count; i++)
                if (_keys[i].Name == name) { BeginEdit(i); break; }
            return _editBox;
        }

        internal void CommitEditForTest() { CommitEdit(); }

        internal void CancelEditForTest() { CancelEdit(); }
    }
}
