/*
 * Shows the car-park code profiles held in the database part by part, and lets the user choose
 * which profile the open project reads or keep a project-only number, with a reason, for one key.
 * Load reads the profile rows and the project's chosen id. Show turns one profile into _shown,
 * with its parsed JSON and the clr.* part defaults. Build redraws the toolbar, the part list, the
 * summary line and the right pane from the window's fields. Click handlers change those fields
 * (_part, _pick, _pickSel, _lit, _litSet, _ovKey) and then call Build, and anything that writes to
 * the database calls Show first so the numbers are read again. Primary sets the main button from
 * the same fields, and Primary_Click either keeps an override or makes the picked profile the
 * project's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Access;
using LandscapeSuite.Core.CarParks;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class CodeProfileWindow : Window
    {
        /// <summary>
        /// Numbers are formatted and parsed with the invariant culture, so the decimal mark is '.'
        /// whatever the user's regional settings are.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Filled only by Load; if the read fails it is an empty list, and the picker then shows no
        /// tiles.
        /// </summary>
        List<Db.CodeProfileRow> _rows = new List<Db.CodeProfileRow>();
        /// <summary>
        /// Load never leaves this empty: a missing or unknown choice becomes the seed profile's
        /// fixed id.
        /// </summary>
        string _jobId = "";              // what the project reads ("" = none chosen yet)
        string _shownId = "";            // what the numbers below are OF
        string _part = "park";           // the part being opened
        /// <summary>
        /// When set, this single key outranks _litSet in Tile; clicking the same tile again clears
        /// it.
        /// </summary>
        string _lit = "";                // the key a click pointed at
        string _ovKey = "";              // the key being overridden on screen ("" = none)
        bool _pick;                      // the profile picker is showing
        string _pickSel = "";            // the profile picked, not yet read by the project
        /// <summary>
        /// Filled only by OpenOn, and cleared when the user clicks a part or a tile; the comparison
        /// is ordinal, so keys must match case exactly.
        /// </summary>
        readonly HashSet<string> _litSet = new HashSet<string>(StringComparer.Ordinal);   // the keys a rule lit
        string _litBy = "";              // the one whose rules lit them
        bool _hasJob;                    // a project is open
        /// <summary>
        /// Set by Show; Build, Tile and Primary read it without a null check, so Show must run
        /// before the first Build.
        /// </summary>
        CarParkProfile _shown;
        /// <summary>
        /// Null when the profile has no row, its JSON is empty or the JSON does not parse; Clause
        /// then falls back to the profile's name.
        /// </summary>
        Json.Node _shownJson;            // the shown profile's own catalogue: clauses, links

        /// <summary>
        /// InitializeComponent fires Find_Changed while _shown is still null, which returns early;
        /// Load then fills _shown before the final Build draws anything.
        /// </summary>
        public CodeProfileWindow()
        {
            InitializeComponent();
            // owner before the first paint: an owned panel never falls behind the CAD window
            try { SetOwner(); } catch { }
            // a default height that fits the screen
            Hn.FitScreen(this);
            UnitText.Text = MadeUnits.Word();              // the unit chip always, so it can be said
            Load();
            // Escape backs out of an override's edit first, then out of the picker
            PreviewKeyDown += (s, e) =>
            {
                // PreviewKeyDown tunnels down from the window, so Escape pressed inside the
                // override's text boxes reaches this handler first.
                if (e.Key != Key.Escape)
                    return;
                if (_ovKey.Length > 0)                  // the override's own edit open: back out of it first
                {
                    _ovKey = "";
                    Build();
                    e.Handled = true;
                    return;
                }
                // Each press backs out of one level only; with no override edit and no picker
                // open, Escape is left unhandled and passes on.
                if (_pick)
                {
                    _pick = false;
                    Build();
                    e.Handled = true;
                }
            };
            Build();
        }

        /// <summary>
        /// The AutoCAD reference sits in its own non-inlined method, so its types are resolved only
        /// when this method is compiled and called, inside the constructor's try. Outside AutoCAD
        /// the failure is swallowed and the window opens without an owner.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void SetOwner()
        {
            // Giving the window the AutoCAD main window as its Win32 owner keeps it above that
            // window and minimises it along with it.
            new WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
        }

        /// <summary>Open it as What Is This Code Profile? does — project's profile, read-only browse.</summary>
        public static void Open() { Open(null); }

        /// <summary>Open it on one part, optionally with the keys a rule lit and the one that lit them.</summary>
        public static void Open(string part, IEnumerable<string> lit, string litBy)
        {
            // The keys and the name of whoever lit them are applied only when the part is known;
            // otherwise they are dropped.
            OpenOn(part, lit, litBy);
        }

        public static void Open(string part)
        {
            OpenOn(part, null, null);
        }

        /// <summary>
        /// An empty or unknown part leaves the window on its default part, with nothing lit. A
        /// known part gets a second Build after the constructor's own, so it is drawn on that part.
        /// Errors are passed to Fault.Note and not thrown to the caller.
        /// </summary>
        static void OpenOn(string part, IEnumerable<string> lit, string litBy)
        {
            try
            {
                var win = new CodeProfileWindow();
                if (!string.IsNullOrEmpty(part)
                    && CodeProfileParts.All.Any(p => p.Id == part))
                {
                    win._part = part;
                    if (lit != null)
                    {
                        foreach (var l in lit)
                        {
                            // Empty or null keys are skipped, so a blank entry cannot light every
                            // tile that has an empty key.
                            if (!string.IsNullOrEmpty(l))
                                win._litSet.Add(l);
                        }
                    }
                    win._litBy = litBy ?? "";
                    win.Build();
                }
                win.Show();
            }
            catch (Exception ex) { Fault.Note("CodeProfileWindow.Open", ex); }
        }

        // ---------------------------------------------------------------------------------
        void Load()
        {
            // If the read fails the list is empty, so Show builds a bare profile named "Default"
            // and the picker shows 0 profiles.
            try { _rows = Db.CodeProfiles(); }
            catch (Exception ex) { Fault.Note("CodeProfileWindow — the profiles were not read", ex); _rows = new List<Db.CodeProfileRow>(); }
            // A project counts as open when the current project id is non-empty; any error reading
            // it counts as no project.
            try { _hasJob = Db.CurrentProjectId().Length > 0; } catch { _hasJob = false; }
            // The project's profile, never a guess: read at the point of use. Nothing chosen names the
            // seed profile — the visible fallback.
            try { _jobId = _hasJob ? Db.JobCodeProfileId() : ""; }
            catch { _jobId = ""; }
            // A saved choice whose row no longer exists is treated the same as no choice at all.
            if (string.IsNullOrEmpty(_jobId) || !_rows.Any(r => r.Id == _jobId))
                _jobId = "6f0c2b1e-3d4a-4c1b-9a7e-1c2d0a5e7b02";
            // An already chosen _shownId is kept, so this only sets the shown profile when none
            // has been set yet.
            if (string.IsNullOrEmpty(_shownId))
                _shownId = _jobId;
            Show(_shownId);
        }

        /// <summary>Make one profile the one the panel is reading: its numbers, one home per key.</summary>
        void Show(string id)
        {
            // Only the project's profile, with a project open, goes through Resolve. Every other
            // profile is built from its stored JSON with no project overrides. An id with no row
            // gives an empty profile named "Default".
            _shownId = id;
            var row = _rows.FirstOrDefault(r => r.Id == id);
            // The project's profile takes the project's own Resolve — the SAME resolution a lay reads
            // (CarParkProfile.Resolve(out _)), so the panel and the write can never report different
            // numbers; a SET override reads as what it is, not as an edition's catalogue value.
            _shown = id == _jobId && _hasJob
                ? CarParkProfile.Resolve(out _)
                : (row == null ? new CarParkProfile { Id = id, Name = "Default" }
                               : CarParkProfile.FromJson(row.Json, row.Id, row.Name));
            // Cleared before parsing, so a parse failure cannot leave the previous profile's
            // catalogue behind for Clause to read.
            _shownJson = null;
            try
            {     // the shown profile's whole catalogue, to read its own clauses and links for any number
                if (row != null && !string.IsNullOrEmpty(row.Json))
                    _shownJson = Json.Parse(row.Json);
            }
            catch { _shownJson = null; }
            // the parts' own keys (clr.*), with the project's own overrides on the project's profile
            PartKeys(id == _jobId && _hasJob);
            Title = "Code Profile · " + _shown.Name;
        }

        /// <summary>Give the shown profile the clr.* numbers the parts read — its own where it holds one, the
        /// part's default where it does not, and on the project's profile the project's own override over both.</summary>
        void PartKeys(bool jobs)
        {
            // Errors here are noted and the profile is left partly filled, not lost; keys after
            // the failing one keep their stored values.
            try
            {
                // Only clr.* keys get part defaults and project settings here; every other key
                // relies on what the profile itself and Resolve supply.
                foreach (var k in CodeProfileParts.All.SelectMany(p => p.Keys).Where(x => x.Key.StartsWith("clr.", StringComparison.Ordinal)))
                {
                    // !(x > 0) is also true for NaN, so a zero, negative or NaN value takes a
                    // positive part default; for example, a stored 0 with a default of 2.4 shows
                    // 2.4.
                    if (!(_shown[k.Key] > 0) && k.Default > 0)
                        _shown[k.Key] = k.Default;
                    // Runs after the default, so an override replaces the default too. A key that
                    // Resolve already marked as overridden is left as it is.
                    if (jobs && !_shown.Overridden.ContainsKey(k.Key))
                    {
                        var v = Db.GetSetting("pj_cp_ov_" + k.Key);
                        double ov;
                        // The setting is parsed with the invariant culture, so "2.5" reads as 2.5.
                        // A blank or unparsable setting is ignored and the profile's or the
                        // default's number stands.
                        if (!string.IsNullOrEmpty(v) && double.TryParse(v, NumberStyles.Float, Inv, out ov))
                        {
                            _shown[k.Key] = ov;
                            // A missing reason becomes "", which Tile shows as "no reason given".
                            _shown.Overridden[k.Key] = Db.GetSetting("pj_cp_why_" + k.Key) ?? "";
                        }
                    }
                }
            }
            catch (Exception ex) { Fault.Note("CodeProfileWindow — a part's own keys", ex); }
        }

        /// <summary>
        /// Null for a profile with no row, such as the bare "Default" one.
        /// </summary>
        Db.CodeProfileRow ShownRow { get { return _rows.FirstOrDefault(r => r.Id == _shownId); } }
        bool ShownIsJobs { get { return _hasJob && _shownId == _jobId; } }

        /// <summary>Rebuild the list, the header count and the detail for the current state.</summary>
        void Build()
        {
            var parts = CodeProfileParts.All;
            // An unknown _part falls back to the first registered part. With no parts at all it
            // stays as it is, and BuildPart reports that no parts are registered.
            if (!parts.Any(p => p.Id == _part) && parts.Count > 0)
                _part = parts[0].Id;
            ToolLeft.Children.Clear();
            // Opening the picker preselects the shown profile and closes any open override edit,
            // so the two modes never draw together.
            var btn = Hn.ToolBtn(this,
                _shown.Name + (ShownIsJobs ? " · this project's" : "") + " ▾",
                "the profiles, as tiles: pick the one this project reads",
                null, () => { _pick = !_pick; _pickSel = _shownId; _ovKey = ""; Build(); });
            btn.FontWeight = FontWeights.SemiBold;
            ToolLeft.Children.Add(btn);
            ToolLeft.Children.Add(new TextBlock
            {
                Text = "placeholder numbers, no country yet", FontSize = 11,
                Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                ToolTip = "The profile's numbers are defaults, not any country's code; a country's code is added later, "
                    + "from the country itself."
            });
            // -- the parts --------------------------------------------------------------
            PartsList.Children.Clear();
            // A key can count toward both tallies of a part: unfilled and overridden are checked
            // separately.
            foreach (var p in parts)
            {
                int to = 0, yours = 0;
                foreach (var k in p.Keys)
                {
                    if (_shown.Unconfirmed(k.Key)) to++;
                    if (_shown.Overridden.ContainsKey(k.Key)) yours++;
                }
                PartsList.Children.Add(PartRow(p, to, yours));
            }
            // -- the one summary --------------------------------------------------------
            var every = parts.SelectMany(p => p.Keys).Select(k => k.Key).Distinct().ToList();
            int all = every.Count, toAll = every.Count(k => _shown.Unconfirmed(k)),
                yoursAll = every.Count(k => _shown.Overridden.ContainsKey(k));
            // For example, 40 distinct keys with 3 unconfirmed and 1 overridden read "40 numbers ·
            // 3 yours to fill · 1 yours".
            SumLine.Text = all + " numbers · " + toAll + " yours to fill · " + yoursAll + " yours";
            // -- the right --------------------------------------------------------------
            ReadsHead.Text = _hasJob ? "THE PROJECT READS" : "THE PROFILE HOLDS";
            Right.Children.Clear();
            if (_pick)
                BuildPick();
            else
                BuildPart(parts);
            // Primary runs after the right pane is built because OverrideBox creates the text
            // boxes that Primary reads.
            Primary();
            // _foot is set by the pane builders and the click handlers; Build only copies it. When
            // a tile is lit or an override is open, BuildPart leaves it alone, so a click's
            // message lasts across rebuilds.
            FootLine.Text = _foot;
        }
        string _foot = "";

        /// <summary>One part in the navigator list.</summary>
        Border PartRow(CodeProfilePart p, int fill, int yours)
        {
            // The highlight is dropped while picking or searching, because the right pane then is
            // not this part's page.
            bool sel = !_pick && p.Id == _part && string.IsNullOrEmpty(Find.Text);
            // The tag goes by priority: the unfilled count, then the overridden count, else the
            // part's Reads text. For example, 2 unfilled and 1 overridden shows "2 yours to fill".
            string tag = fill > 0 ? fill + " yours to fill" : (yours > 0 ? yours + " yours" : p.Reads);
            var line = new DockPanel();
            // The count is of every key the part lists, copies included.
            var n = Hn.Number(new TextBlock { Text = p.Keys.Count.ToString(Inv), FontSize = 11, Foreground = Hn.Br(this, sel ? "HnInk" : "HnInk3"), VerticalAlignment = VerticalAlignment.Center });
            DockPanel.SetDock(n, Dock.Right);
            line.Children.Add(n);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = p.Name, FontWeight = FontWeights.SemiBold, FontSize = 11.5, Foreground = Hn.Br(this, "HnInk") });
            text.Children.Add(new TextBlock { Text = tag, FontSize = 10.5,
                Foreground = Hn.Br(this, sel ? "HnSelDim" : (fill > 0 || yours > 0 ? "HnAmber" : "HnInk3")),
                TextTrimming = TextTrimming.CharacterEllipsis });
            line.Children.Add(text);
            var b = new Border
            {
                Background = sel ? Hn.Br(this, "HnSel") : System.Windows.Media.Brushes.Transparent,
                BorderBrush = Hn.Br(this, sel ? "HnSelEdge" : "HnRowLine"),
                BorderThickness = sel ? new Thickness(1) : new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 5, 8, 5),
                Child = line,
                Cursor = Cursors.Hand
            };
            // Find.Text is cleared before _litSet. If it held text, Find_Changed rebuilds once in
            // between, and the final Build here draws the settled state.
            b.MouseLeftButtonUp += (s, e) =>
            {
                _part = p.Id; _pick = false; _lit = ""; _ovKey = "";
                Find.Text = ""; _litSet.Clear(); _litBy = "";
                Build();
            };
            return b;
        }

        /// <summary>The right pane on a part: its numbers, or the search's answer across the file.</summary>
        void BuildPart(IList<CodeProfilePart> parts)
        {
            // A non-blank search replaces the selected part's page with matching keys from every
            // part.
            var q = (Find.Text ?? "").Trim();
            // the keys to show, each with the part it belongs to
            var shown = new List<KeyValuePair<CodeProfilePart, CodeProfileKey>>();
            if (q.Length > 0)
            {
                foreach (var p in parts)
                {
                    foreach (var k in p.Keys)
                    {
                        if (!string.IsNullOrEmpty(k.From))                       // a copy is one home away, not a second home
                            continue;
                        // A match on the part's name brings in all of that part's own keys; the
                        // comparison ignores case.
                        if (k.Label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                            || p.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                            shown.Add(new KeyValuePair<CodeProfilePart, CodeProfileKey>(p, k));
                    }
                }
                // Singular for one match: "Found · 1 number"; otherwise "Found · 3 numbers".
                HeadLeft.Text = "Found · " + shown.Count + " number" + (shown.Count == 1 ? "" : "s");
                HeadRight.Text = "“" + q + "” in every part";
            }
            else
            {
                var p = parts.FirstOrDefault(x => x.Id == _part);
                if (p == null)
                {
                    HeadLeft.Text = "No parts registered";
                    HeadRight.Text = "";
                    return;
                }
                foreach (var k in p.Keys)
                    shown.Add(new KeyValuePair<CodeProfilePart, CodeProfileKey>(p, k));
                HeadLeft.Text = p.Name;
                HeadRight.Text = "read by " + p.Reads;
            }
            // the override being set reads on top, where it was asked for
            if (_ovKey.Length > 0)
            {
                // The box is drawn only when its key is among the keys shown; the default
                // KeyValuePair has a null Value, which the next line catches.
                var found = shown.FirstOrDefault(s => s.Value.Key == _ovKey);
                if (found.Value != null)
                    Right.Children.Add(OverrideBox(found.Value));
            }
            // Copies can appear only on a part's page, since the search skipped them above.
            var copies = shown.Where(x => !string.IsNullOrEmpty(x.Value.From)).ToList();
            if (copies.Count > 0)
            {
                Right.Children.Add(Cap("THIS PART'S OWN NUMBERS · placeholders, no country"));
                var wp = new WrapPanel();
                foreach (var x in shown.Where(x => string.IsNullOrEmpty(x.Value.From)))
                    wp.Children.Add(Tile(x.Key, x.Value));
                Right.Children.Add(wp);
                // The heading names only the first copy's home part; copies from other parts are
                // listed under that same heading.
                Right.Children.Add(Cap("FROM " + PartName(copies[0].Value.From).ToUpperInvariant()
                    + " · one home: read here, changed there"));
                var wc = new WrapPanel();
                foreach (var x in copies)
                    wc.Children.Add(Tile(x.Key, x.Value));
                Right.Children.Add(wc);
            }
            else
            {
                var w = new WrapPanel();
                foreach (var x in shown)
                    w.Children.Add(Tile(x.Key, x.Value));
                Right.Children.Add(w);
            }
            // The rule's message is shown only when no single tile is lit, no override is open and
            // no search is running.
            if (_lit.Length == 0 && _ovKey.Length == 0 && _litSet.Count > 0 && q.Length == 0)
            {       // the rule that lit these, what it lit, and that the click lands
                var lit = shown.Where(x => _litSet.Contains(x.Value.Key))
                    .Select(x => x.Value.Label.Replace(_litBy + ", ", "") + " " + Value(x.Value, _shown[x.Value.Key])).ToList();
                _foot = (_litBy.Length > 0 ? _litBy + "'s rules lit · " : "the rules lit · ")
                    + string.Join(" · ", lit) + " · click one to see what uses it";
            }
            else if (_lit.Length == 0 && _ovKey.Length == 0)
                _foot = ShownIsJobs
                    ? _shown.Name + " · the project's profile · click a number to see what uses it"
                    : (_hasJob ? _shown.Name + " · not this project's profile · Use This Profile makes it the project's"
                               : _shown.Name + " · open a project to choose its profile");
        }

        /// <summary>A section's heading inside a part's page.</summary>
        TextBlock Cap(string text)
        {
            return new TextBlock
            {
                Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk3"), Margin = new Thickness(2, 2, 0, 6)
            };
        }

        static string PartName(string id)
        {
            // An id that matches no registered part is shown as it is.
            var p = CodeProfileParts.All.FirstOrDefault(x => x.Id == id);
            return p == null ? id : p.Name;
        }

        /// <summary>One tile: a picture, the name, the number (or Yours to Fill), and how it is said.</summary>
        Border Tile(CodeProfilePart part, CodeProfileKey k)
        {
            // A copy is a number whose home is another part; it is shown here but changed only
            // there.
            bool copy = !string.IsNullOrEmpty(k.From);
            double v = _shown[k.Key];
            // A rule's lit set counts only while no single key has been clicked.
            bool lit = _lit == k.Key || (_lit.Length == 0 && _litSet.Contains(k.Key));
            bool over = _shown.Overridden.ContainsKey(k.Key);
            // A key is unfilled when the profile marks it unconfirmed, or, for keys where zero
            // means unset, when its value is not positive. For example, FillWhenZero with a value
            // of 0 shows "Yours to Fill". An override always wins over both.
            bool fill = (_shown.Unconfirmed(k.Key) || (k.FillWhenZero && !(v > 0))) && !over;
            var pic = new Canvas { Width = 176, Height = 78, Background = Hn.Br(this, "HnShot") };
            // The picture is drawn highlighted when the tile is lit or carries an override.
            CodeProfileParts.Paint(k.Picture, pic, lit || over);
            var body = new StackPanel { Margin = new Thickness(8, 5, 8, 6) };
            body.Children.Add(new TextBlock { Text = k.Label, FontSize = 11, Foreground = Hn.Br(this, "HnInk2"), TextTrimming = TextTrimming.CharacterEllipsis });
            body.Children.Add(new TextBlock
            {
                Text = fill ? "Yours to Fill" : Value(k, v),
                FontSize = fill ? 12.5 : 15, FontWeight = FontWeights.SemiBold,
                FontFamily = fill ? SystemFonts.MessageFontFamily : new FontFamily("Consolas"),
                Margin = new Thickness(0, 1, 0, 1),
                Foreground = Hn.Br(this, (fill || over) ? "HnAmber" : "HnInk")
            });
            // The second line goes by priority: the override's reason, then the note that it is
            // unfilled, then the clause, with the home part added for a copy.
            string said = over ? "yours · " + (string.IsNullOrEmpty(_shown.Overridden[k.Key]) ? "no reason given" : _shown.Overridden[k.Key])
                : (fill ? "a stand-in " + Value(k, v) + ", not yet the project's · Override… to set it"
                    : (copy ? Clause(k) + " · " + PartName(k.From) + "' number" : Clause(k)));
            body.Children.Add(new TextBlock { Text = said, FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, (over || fill) ? "HnAmber" : "HnInk3") });
            // Read once per tile; the click handler below reuses the same text for the footer.
            string used = Used(part, k.Key);
            body.Children.Add(new TextBlock { Text = used.Length > 0 ? "Used by " + used : "nothing in this project uses it yet",
                FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, lit ? "HnSelDim" : "HnInk3") });
            // a rule's own numbers that differ from this by size are underneath it
            if (k.Under != null)
            {
                try
                {
                    // The element is given a callback that re-runs Show and Build. If it throws,
                    // the error is noted and the tile is drawn without it.
                    var under = k.Under(() => { Show(_shownId); Build(); });
                    if (under != null)
                        body.Children.Add(under);
                }
                catch (Exception ex) { Fault.Note("CodeProfileWindow — " + k.Label + "'s sizes that differ", ex); }
            }
            // Copies get a jump to their home part, which selects that part and lights this key
            // there. A copy never gets an Override button, because its number is changed on its
            // home.
            if (copy)
            {
                var go = Hn.BtnSmall(this, "Go to " + PartName(k.From) + " ›", () =>
                {
                    _part = k.From; _lit = k.Key; _ovKey = ""; Find.Text = ""; Build();
                });
                go.Margin = new Thickness(0, 6, 0, 0);
                go.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                body.Children.Add(go);
            }
            else if (lit)
            {
                // The override button appears only on a lit tile, and is disabled, with its reason
                // as a tooltip, unless a project is open and the shown profile is the project's.
                string why = !_hasJob ? "open a project first — an override is the project's own number"
                    : (!ShownIsJobs ? "an override is on the project's own profile — Use This Profile first" : null);
                // The label changes once an override exists; both open the same edit box at the
                // top of the pane.
                var go = Hn.BtnSmall(this, over ? "Change My Number…" : "Override…", () =>
                {
                    _ovKey = k.Key;
                    Build();
                });
                go.Margin = new Thickness(0, 6, 0, 0);
                go.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                if (why != null)
                {
                    go.IsEnabled = false;
                    go.ToolTip = why;
                    ToolTipService.SetShowOnDisabled(go, true);
                }
                body.Children.Add(go);
            }
            var stack = new StackPanel();
            stack.Children.Add(new Border
            {
                BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform, Child = pic }
            });
            stack.Children.Add(body);
            var bd = new Border
            {
                Width = 196, Margin = new Thickness(0, 0, 8, 8),
                Background = Hn.Br(this, lit ? "HnSel" : (over ? "HnHeadLit" : (copy ? "HnWindow" : "HnPanel"))),
                BorderBrush = Hn.Br(this, over || fill ? "HnAmber" : (lit ? "HnSelEdge" : "HnEdge")),
                BorderThickness = new Thickness(over || fill || lit ? 1.5 : 1),
                Child = stack,
                Cursor = Cursors.Hand
            };
            bd.MouseLeftButtonUp += (s, e) =>
            {
                // Without this check, a click on a tile's own button would also toggle the tile's
                // lighting.
                var src = e.OriginalSource as FrameworkElement;       // a button's own click stays its own
                if (src != null && src.TemplatedParent is Button)
                    return;
                // A click on a tile lights it alone: the rule's lit set and whoever lit it are
                // dropped.
                _lit = _lit == k.Key ? "" : k.Key;
                _litSet.Clear(); _litBy = "";
                // For example, a tile with nothing using it reads "label value · nothing in this
                // project uses it yet"; clicking it again clears both the light and the footer.
                _foot = _lit.Length == 0 ? "" : k.Label + " " + (fill ? "· yours to fill" : Value(k, v))
                    + " · " + (used.Length > 0 ? "used by " + used : "nothing in this project uses it yet");
                Build();
            };
            return bd;
        }

        /// <summary>Who reads this number (it is read here, changed on its own page).</summary>
        string Used(CodeProfilePart part, string key)
        {
            // A null provider or a null result gives "". A throwing provider is noted and also
            // gives "", so the tile shows that nothing uses it.
            try { return part.UsedBy == null ? "" : (part.UsedBy(key) ?? ""); }
            catch (Exception ex) { Fault.Note("CodeProfileWindow — " + part.Name + "'s Used By", ex); return ""; }
        }

        /// <summary>How a number is said: a linked one, the profile's own clause, or the catalogue's.</summary>
        string Clause(CodeProfileKey k)
        {
            // A linked key states its lower bound from the other key's value, with the key's own
            // clause after it when there is one.
            if (!string.IsNullOrEmpty(k.Least))
                return "least " + MadeUnits.Plain(_shown[k.Least]) + (string.IsNullOrEmpty(k.Clause) ? "" : " · " + k.Clause);
            if (!string.IsNullOrEmpty(k.Clause))
                return k.Clause;
            try
            {
                // The profile's JSON is tried as a top-level "clause_<key>" entry first, then
                // under a "clauses" object.
                if (_shownJson != null)
                {
                    var c = _shownJson["clause_" + k.Key];
                    if (c != null && !string.IsNullOrEmpty(c.Text))
                        return c.Text;
                    var cs = _shownJson["clauses"];
                    if (cs != null && cs[k.Key] != null && !string.IsNullOrEmpty(cs[k.Key].Text))
                        return cs[k.Key].Text;
                }
            }
            catch { }
            var row = ShownRow;
            // The edition is added unless it is empty or already inside the name: name "Base" with
            // edition "2" gives "Base · 2", while name "Base 2" stays "Base 2".
            if (row != null)
                return row.Name + (string.IsNullOrEmpty(row.Edition) || row.Name.Contains(row.Edition) ? "" : " · " + row.Edition);
            return _shown.Name;
        }

        /// <summary>A value in its unit, as the panel says it.</summary>
        string Value(CodeProfileKey k, double v, CarParkProfile of = null)
        {
            // The optional profile lets OverrideBox format the base profile's value; text and kind
            // keys read their text from it and not from _shown.
            switch (k.Unit)
            {
                case CodeUnit.Text: return (of ?? _shown).Text(k.Key);
                // Held as a fraction and shown as a percentage: 0.125 gives "12.5 %", and 0.05
                // gives "5 %".
                case CodeUnit.Ratio: return Math.Round(v * 100, 1).ToString("0.#", Inv) + " %";
                // Rounded to whole bays: 12.4 gives "12 bays".
                case CodeUnit.Count: return Math.Round(v).ToString(Inv) + " bays";
                case CodeUnit.Slope: return "1 : " + v.ToString("0.#", Inv);
                case CodeUnit.Mm: return MadeUnits.Said(v);
                case CodeUnit.Area: return v.ToString("0.0", Inv) + " m²";
                case CodeUnit.Deg: return v.ToString("0.#", Inv) + "°";
                // The kind is read from the profile's text, with TwoFlares passed to Parse as the
                // fallback kind.
                case CodeUnit.Kind: return KerbCutKinds.Word(KerbCutKinds.Parse((of ?? _shown).Text(k.Key), KerbCutKind.TwoFlares));
                default: return MadeUnits.Said(v);
            }
        }

        // --- the override for THIS project ---
        TextBox _ovValue, _ovWhy;

        /// <summary>The override being set, under its tile — kept, not just recorded; scoped to this project only.</summary>
        Border OverrideBox(CodeProfileKey k)
        {
            // On the project's profile _shown already carries any override, so the field opens on
            // the project's current number.
            double v = _shown[k.Key];
            bool had = _shown.Overridden.ContainsKey(k.Key);
            var row = ShownRow;
            // The profile is read again from its raw JSON, without project overrides or part
            // defaults, so the right-hand text says what the profile itself holds.
            var baseProfile = row != null ? CarParkProfile.FromJson(row.Json, row.Id, row.Name) : new CarParkProfile();
            string now = baseProfile.Unconfirmed(k.Key)
                ? "the profile's number is a stand-in (yours to fill)"
                : ((row == null ? "the profile" : row.Name) + " says " + Value(k, baseProfile[k.Key], baseProfile));
            var stack = new StackPanel();
            var top = new DockPanel();
            var tNow = new TextBlock { Text = now, FontSize = 11, Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(tNow, Dock.Right);
            top.Children.Add(tNow);
            top.Children.Add(new TextBlock { Text = k.Label + " · yours", FontWeight = FontWeights.SemiBold,
                Foreground = Hn.Br(this, "HnInk"), VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(top);
            // Kept in fields so Primary and Primary_Click can read what was typed; Build replaces
            // them each time it draws this box.
            _ovValue = new TextBox
            {
                Text = Edit(k, v), Height = 22, Width = 120, Padding = new Thickness(4, 0, 4, 0),
                VerticalContentAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Consolas"),
                FontWeight = FontWeights.SemiBold, Background = Hn.Br(this, "HnSunken"),
                Foreground = Hn.Br(this, "HnAmber"), BorderBrush = Hn.Br(this, "HnAmber")
            };
            _ovWhy = new TextBox
            {
                Text = had ? _shown.Overridden[k.Key] : "", Height = 22, Padding = new Thickness(4, 0, 4, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"),
                BorderBrush = Hn.Br(this, "HnEdge")
            };
            // Every keystroke in either box re-checks whether Keep My Number can be pressed.
            _ovValue.TextChanged += (s, e) => Primary();
            _ovWhy.TextChanged += (s, e) => Primary();
            var row1 = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var l1 = new TextBlock { Text = "Your number", Width = 84, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(l1, Dock.Left);
            row1.Children.Add(l1);
            var unit = new TextBlock
            {
                Text = k.Unit == CodeUnit.Ratio ? "%" : (k.Unit == CodeUnit.Count ? "bays" : (k.Unit == CodeUnit.Slope ? "n of 1 : n" : (k.Unit == CodeUnit.Deg ? "°" : (k.Unit == CodeUnit.Mm ? MadeUnits.Word() : (k.Unit == CodeUnit.Area ? "m²" : (k.Unit == CodeUnit.Kind ? "One-Way · Two Flares · Three Sides · Lowered" : (k.Unit == CodeUnit.Text ? "" : MadeUnits.Word()))))))),
                Margin = new Thickness(6, 0, 0, 0), Foreground = Hn.Br(this, "HnInk3"), VerticalAlignment = VerticalAlignment.Center
            };
            var fieldRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            fieldRow.Children.Add(_ovValue);
            fieldRow.Children.Add(unit);
            row1.Children.Add(fieldRow);
            stack.Children.Add(row1);
            var row2 = new DockPanel { Margin = new Thickness(0, 5, 0, 0) };
            var l2 = new TextBlock { Text = "Why", Width = 84, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(l2, Dock.Left);
            row2.Children.Add(l2);
            row2.Children.Add(_ovWhy);
            stack.Children.Add(row2);
            stack.Children.Add(new TextBlock
            {
                Text = "Your number replaces the profile's for this project only, with its reason; the profile itself is untouched. "
                    + "What was laid before keeps its numbers until laid again (Health names car parks).",
                FontSize = 10.5, TextWrapping = TextWrapping.Wrap, Foreground = Hn.Br(this, "HnAmber"), Margin = new Thickness(0, 5, 0, 0)
            });
            var act = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            // Clearing is offered only when an override exists. Show then reads the profile again,
            // so the tile returns to the profile's own number.
            if (had)
            {
                var clear = Hn.BtnSmall(this, "Back to the Profile's Number", () =>
                {
                    try
                    {
                        Db.ClearJobProfileOverride(k.Key);
                        _foot = k.Label + " is the profile's again.";
                    }
                    catch (Exception ex) { Fault.Note("CodeProfileWindow — the override was not cleared", ex); _foot = "the override was not cleared: " + ex.Message; }
                    _ovKey = "";
                    Show(_shownId);
                    Build();
                });
                clear.Margin = new Thickness(0, 0, 6, 0);
                act.Children.Add(clear);
            }
            act.Children.Add(Hn.BtnSmall(this, "Cancel", () => { _ovKey = ""; Build(); }));
            stack.Children.Add(act);
            // Build copies this footer after the box is drawn; a later click changes it.
            _foot = "Type your number and why · Keep My Number keeps it for this project";
            return new Border
            {
                Margin = new Thickness(0, 0, 8, 8),
                Background = Hn.Br(this, "HnHeadLit"),
                BorderBrush = Hn.Br(this, "HnAmber"), BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6),
                Child = stack
            };
        }

        /// <summary>A number in the editing form it is kept in (a ratio as the x in 1:x, a count whole).</summary>
        string Edit(CodeProfileKey k, double v)
        {
            // The inverse of Parse for each unit: a ratio 0.125 is written as "12.5", which Parse
            // reads back as 0.125.
            switch (k.Unit)
            {
                case CodeUnit.Text: return _shown.Text(k.Key);
                case CodeUnit.Ratio: return Math.Round(v * 100, 2).ToString("0.##", Inv);
                case CodeUnit.Count: return Math.Round(v).ToString(Inv);
                case CodeUnit.Slope: case CodeUnit.Deg: return v.ToString("0.#", Inv);
                case CodeUnit.Mm: return MadeUnits.Plain(v);
                case CodeUnit.Area: return v.ToString("0.#", Inv);
                case CodeUnit.Kind: return Value(k, v);
                default: return MadeUnits.Plain(v);
            }
        }

        /// <summary>The typed value back to the canonical form, or NaN if it will not be a number of that unit.</summary>
        double Parse(CodeProfileKey k, string s)
        {
            // For text the returned number is only a valid or invalid flag: any non-blank text
            // gives 0, blank gives NaN, and the text itself is what gets stored.
            if (k.Unit == CodeUnit.Text)
                return (s ?? "").Trim().Length > 0 ? 0 : double.NaN;             // any words count; the value is the text
            double d;
            if (k.Unit == CodeUnit.Kind)
            {
                KerbCutKind kind;
                if (!KerbCutKinds.TryParse(s, out kind))
                    return double.NaN;
                // The kind travels as its enum value, and Primary_Click casts it back.
                return (int)kind;
            }
            if (k.Unit == CodeUnit.None || k.Unit == CodeUnit.Mm)
                return MadeUnits.Parse(s, out d) && d >= 0 ? d : double.NaN;   // the model's own unit, in what was typed
            // A comma is taken as a decimal point, so "2,5" reads as 2.5. Negative values are
            // rejected for every unit below.
            if (!double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, Inv, out d) || d < 0)
                return double.NaN;
            switch (k.Unit)
            {
                case CodeUnit.Ratio:
                    // "5" becomes 0.05; anything above 100 is rejected.
                    return d > 100 ? double.NaN : d / 100;       // a percentage, held as a fraction
                case CodeUnit.Count:
                    // Math.Round rounds halves to even by default: "3.6" gives 4 and "2.5" gives
                    // 2.
                    return Math.Round(d);
                case CodeUnit.Slope:
                    return d < 1 ? double.NaN : d;                // the n of 1 : n, no less than 1
                case CodeUnit.Area:
                    // Zero is rejected for areas.
                    return d > 0 ? d : double.NaN;
                case CodeUnit.Deg:
                    return d > 0 && d < 90 ? d : double.NaN;      // an angle, short of square
                default:
                    return double.NaN;
            }
        }

        /// <summary>Choose a profile: tiles of the named things, then drill in to count one's numbers.</summary>
        void BuildPick()
        {
            // Each tile shows a few sample numbers. A single click selects it for Use; a double
            // click opens it for browsing.
            HeadLeft.Text = "Choose the Profile" + (_hasJob ? " for This Project" : "");
            HeadRight.Text = _rows.Count + " profiles";
            var wp = new WrapPanel();
            foreach (var row in _rows)
            {
                // The project's profile is resolved with its overrides, so its unfilled count
                // matches what the project reads.
                var p = row.Id == _jobId && _hasJob
                    ? CarParkProfile.Resolve(out _)
                    : CarParkProfile.FromJson(row.Json, row.Id, row.Name);
                bool sel = row.Id == _pickSel;
                var stack = new StackPanel();
                var head = new DockPanel();
                if (row.Id == _jobId && _hasJob)
                {
                    var here = Hn.Chip(this, "this project's", false);
                    DockPanel.SetDock(here, Dock.Right);
                    head.Children.Add(here);
                }
                head.Children.Add(new TextBlock
                {
                    Text = row.Name, FontWeight = FontWeights.SemiBold, FontSize = 12.5,
                    Foreground = Hn.Br(this, "HnInk"), TextTrimming = TextTrimming.CharacterEllipsis
                });
                stack.Children.Add(head);
                // Region and edition are joined with blank ones skipped; the unfilled count is
                // appended, and the placeholder text is used only if all are empty.
                string od = string.Join(" · ", new[] { row.Region, row.Edition }.Where(x => !string.IsNullOrEmpty(x)));
                if (p.UnconfirmedKeys.Any())        // the numbers still to fill
                    od = (od.Length > 0 ? od + " · " : "") + p.UnconfirmedKeys.Count() + " yours to fill";
                stack.Children.Add(new TextBlock
                {
                    Text = od.Length > 0 ? od : "the placeholder numbers",
                    FontSize = 10.5, Foreground = Hn.Br(this, sel ? "HnSelDim" : "HnInk3"), Margin = new Thickness(0, 0, 0, 5)
                });
                // Three sample numbers per tile, each shown as "to fill" when the profile marks
                // its key unconfirmed.
                foreach (var pair in new[]
                {
                    new[] { "Bay", p.Unconfirmed("bay_w") ? "to fill" : MadeUnits.PlainSet(p.BayW, p.BayL) },
                    new[] { "Aisle at 90°", p.Unconfirmed("aisle_90") ? "to fill" : MadeUnits.Plain(p["aisle_90"]) },
                    new[] { "Accessible", p.Unconfirmed("acc_share") ? "to fill" : (Math.Round(p["acc_share"] * 100, 1).ToString("0.#", Inv) + " %") }
                })
                {
                    var line = new DockPanel();
                    var v = new TextBlock
                    {
                        Text = pair[1], FontFamily = new FontFamily("Consolas"), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                        Foreground = Hn.Br(this, pair[1] == "to fill" ? "HnAmber" : "HnInk")
                    };
                    DockPanel.SetDock(v, Dock.Right);
                    line.Children.Add(v);
                    line.Children.Add(new TextBlock
                    {
                        Text = pair[0], FontSize = 11, Foreground = Hn.Br(this, sel ? "HnSelDim" : "HnInk2")
                    });
                    stack.Children.Add(line);
                }
                var b = new Border
                {
                    Width = 200, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 7, 10, 7),
                    Child = stack, Cursor = Cursors.Hand,
                    Background = Hn.Br(this, sel ? "HnSel" : "HnPanel"),
                    BorderBrush = Hn.Br(this, sel ? "HnSelEdge" : "HnEdge"),
                    BorderThickness = new Thickness(1)
                };
                // The row's id is copied for the click handlers of this tile.
                string id = row.Id;
                b.MouseLeftButtonUp += (s, e) =>
                {
                    _pickSel = id;          // chosen, not yet read by the project: Use This Profile decides
                    Build();
                };
                // The double click is caught on MouseDown, where ClickCount is 2. It shows that
                // profile without making it the project's; only Primary_Click does that.
                b.MouseLeftButtonDown += (s, e) =>
                {
                    if (e.ClickCount == 2)      // open it for what it is, change nothing
                    {
                        _pickSel = id;
                        _pick = false;
                        Show(id);
                        _lit = "";
                        Build();
                    }
                };
                wp.Children.Add(b);
            }
            Right.Children.Add(wp);
            var row0 = _rows.FirstOrDefault(r => r.Id == _pickSel);
            _foot = row0 == null ? "click a profile" : row0.Name + " · double-click to see its numbers";
        }

        void Primary()
        {
            // Reset on every call, since this runs after each Build and on each keystroke in the
            // override boxes.
            PrimaryBtn.ToolTip = null;
            PrimaryBtn.IsEnabled = true;
            if (_ovKey.Length > 0)
            {
                PrimaryBtn.Content = "Keep My Number";
                // The key is looked up across all parts, and the first one with that name is used.
                var k = CodeProfileParts.All.SelectMany(p => p.Keys).FirstOrDefault(x => x.Key == _ovKey);
                bool ok = k != null && _ovValue != null && !double.IsNaN(Parse(k, _ovValue.Text))
                    && _ovWhy != null && _ovWhy.Text.Trim().Length > 0;
                PrimaryBtn.IsEnabled = ok;
                if (!ok)
                {
                    PrimaryBtn.ToolTip = "a number, and why it is yours";
                    ToolTipService.SetShowOnDisabled(PrimaryBtn, true);
                }
                FootDot.Fill = Hn.Br(this, "HnAmber");
                return;
            }
            // While picking, the button acts on the picked tile; otherwise it acts on the shown
            // profile.
            string id = _pick ? _pickSel : _shownId;
            var chosen = _rows.FirstOrDefault(r => r.Id == id);
            PrimaryBtn.Content = _pick && chosen != null ? "Use " + chosen.Name : "Use This Profile";
            // The reasons are checked in order: no project, already the project's profile, then no
            // row for the id, as with the bare "Default" profile.
            string onB = !_hasJob ? "open a project first — the profile is the project's"
                : (id == _jobId ? "this is already the project's profile" : (chosen == null ? "pick a profile" : null));
            if (onB != null)
            {
                PrimaryBtn.IsEnabled = false;
                PrimaryBtn.ToolTip = onB;
                ToolTipService.SetShowOnDisabled(PrimaryBtn, true);
            }
            // The dot turns amber whenever the shown profile holds any override.
            FootDot.Fill = Hn.Br(this, _shown.Overridden.Count > 0 ? "HnAmber" : "HnOk");
        }

        void Primary_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The same checks as Primary are made again, so a stale enabled button cannot
                // store a blank reason or a bad number.
                if (_ovKey.Length > 0)          // keep this project's own number for one key
                {
                    var k = CodeProfileParts.All.SelectMany(p => p.Keys).FirstOrDefault(x => x.Key == _ovKey);
                    if (k == null) return;
                    double v = Parse(k, _ovValue.Text);
                    if (double.IsNaN(v) || _ovWhy.Text.Trim().Length == 0) return;
                    // Text is stored as it was typed, trimmed. The footer names the usage checks
                    // for su_ keys, and drawn stops for the rest.
                    if (k.Unit == CodeUnit.Text)
                    {
                        Db.SetJobProfileOverrideText(k.Key, _ovValue.Text.Trim(), _ovWhy.Text.Trim());
                        _foot = k.Label + " is yours now: " + _ovValue.Text.Trim()
                            + (k.Key.StartsWith("su_", StringComparison.Ordinal) ? " — the usage checks read it from now on."
                                : " — the stops drawn from now on read it.");
                        _ovKey = "";
                        Show(_shownId);
                        Build();
                        return;
                    }
                    if (k.Unit == CodeUnit.Kind)
                    {
                        // Parse returned the enum's value, so the cast recovers the kind, which is
                        // stored as its code text.
                        var kind = (KerbCutKind)(int)v;
                        Db.SetJobProfileOverrideText(k.Key, KerbCutKinds.Code(kind), _ovWhy.Text.Trim());
                        _foot = k.Label + " is yours now: " + KerbCutKinds.Word(kind)
                            + " — the next kerb cut starts on it.";
                    }
                    else
                    {
                        // Numbers are stored in their held form, for example a ratio as a
                        // fraction. The footer picks its message by key family: su_, then kc_,
                        // then the access keys, else car parks.
                        Db.SetJobProfileOverride(k.Key, v, _ovWhy.Text.Trim());
                        _foot = k.Label + " is yours now: " + Value(k, v)
                            + (k.Key.StartsWith("su_", StringComparison.Ordinal) ? " — Site Figures, Project Health and the usage checks read it from now on."
                                : (k.Key.StartsWith("kc_", StringComparison.Ordinal) ? " — the next kerb cut starts from it; a cut laid before keeps its own."
                                    : (Array.IndexOf(AccessProfile.Keys, k.Key) >= 0
                                        ? " — the next ramp or flight lays with it; one laid before keeps its own until laid again (LSACCRELAY)."
                                        : " — the next car park lays with it; those laid before are named in Health.")));
                    }
                    // Show reads the profile again, so the new override shows and counts toward
                    // "yours".
                    _ovKey = "";
                    Show(_shownId);
                    Build();
                    return;
                }
                // Otherwise the button makes the picked or shown profile the project's, which
                // needs both a known row and an open project.
                string id = _pick ? _pickSel : _shownId;
                var row = _rows.FirstOrDefault(r => r.Id == id);
                if (row == null || !_hasJob)
                    return;
                Db.SetJobCodeProfile(id);
                // Updating _jobId before Show sends it down the Resolve path and makes ShownIsJobs
                // true for this profile.
                _jobId = id;
                _pick = false;
                Show(id);
                _foot = "the project reads " + row.Name + " now — car parks laid before keep their numbers until re-laid (Health names them).";
                Build();
            }
            catch (Exception ex)
            {
                Fault.Note("CodeProfileWindow — the choice was not kept", ex);
                // Written straight to the footer because Build is not run again here; the next
                // Build replaces it with _foot.
                FootLine.Text = "not kept: " + ex.Message;
            }
        }

        void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        void Find_Changed(object sender, TextChangedEventArgs e)
        {
            // The hint shows only while the box is empty.
            FindHint.Visibility = string.IsNullOrEmpty(Find.Text) ? Visibility.Visible : Visibility.Collapsed;
            if (_shown == null || PartsList == null)      // the XAML wires this in InitializeComponent, before we exist
                return;
            // Typing closes the picker, the single lit tile and any override edit, but keeps the
            // rule's lit set; BuildPart holds back the rule's message while a search is running.
            _pick = false;
            _lit = "";
            _ovKey = "";
            Build();                    // a search spans the parts; the list above stands aside
        }
    }
}
