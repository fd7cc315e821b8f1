/*
 * Builds the suite's main ribbon tab and a Sheets tab placed right after it, with every button
 * sending its command string to the active drawing through one shared handler. Install builds the
 * tabs at once if the ribbon exists, or waits on the application's Idle event until it does. After
 * that, an ItemInitialized handler rebuilds the tabs whenever either one has gone missing. Static
 * fields hold the built buttons so the public Set methods can change their text, tips and rows
 * later, and the counts those methods store are applied again by the next Build. Changes that
 * start on another thread reach the ribbon through its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace LandscapeSuite.UI
{
    /// <summary>The suite's own ribbon tabs — built once the ribbon exists, re-checked when the ribbon
    /// initialises its items again.</summary>
    public static class RibbonTab
    {
        /// <summary>
        /// FindTab and RemoveOurs recognise the suite's tabs by this Id, not by title, so it must
        /// stay the same across builds and differ from the Sheets tab's Id.
        /// </summary>
        private const string TabId = "LANDSCAPE_SUITE_TAB";
        internal const string SheetsTabId = "LANDSCAPE_SUITE_SHEETS_TAB";
        /// <summary>
        /// Read from Brand on each use, so the title is fetched whenever a tab is built.
        /// </summary>
        internal static string SheetsTabTitle { get { return Core.Brand.TabSheets; } }
        internal static string TabTitle { get { return Core.Brand.TabMain; } }
        /// <summary>
        /// True while OnIdle is subscribed, so a second Install call before the ribbon exists adds
        /// no second Idle handler.
        /// </summary>
        private static bool _hooked;
        /// <summary>
        /// Set once both tabs are on the ribbon. Build returns at once while it is true, so every
        /// path that wants a rebuild clears it first.
        /// </summary>
        private static bool _built;
        private static RibbonButton _jobBtn;
        /// <summary>
        /// Replaced by each Build; SetHealthCount writes its text through whichever instance is
        /// current.
        /// </summary>
        private static RibbonButton _healthBtn;
        private static int _healthCount;                          // what the badge says
        /// <summary>The Comments split button: its word, tip and visibility follow SetCommentsCount.</summary>
        private static RibbonSplitButton _commentsBtn;
        /// <summary>
        /// Stored even before the button exists, so Build can give a new Comments button the right
        /// word and tip.
        /// </summary>
        private static int _commentsCount, _commentsOpen;
        private static RibbonButton _sheetsBtn;                   // the Sheets panel's first button
        private static RibbonSplitButton _ucsBtn;                 // rebuilt when the UCS names change
        // The Print panel's As It Prints toggle, kept in step with AsItPrints.Switched.
        private static RibbonToggleButton _asItPrints;
        /// <summary>
        /// Guards the single subscription to AsItPrints.Switched. Later builds only swap
        /// _asItPrints, which that one handler reads when it fires.
        /// </summary>
        private static bool _asItPrintsHooked;
        private static RibbonButton _updateTables;                // its Text shows what the click does: the count
        /// <summary>
        /// Never null. Holds the last names given to SetUcsNames: Build fills a new UCS button from
        /// them, and SetUcsNames compares against them to skip an unchanged list.
        /// </summary>
        private static string[] _ucsNames = new string[0];
        /// <summary>The split button that owns each of its drop-down rows, so a pick can carry the
        /// button's current item along (IsSynchronizedWithCurrentItem).</summary>
        private static readonly Dictionary<RibbonButton, RibbonSplitButton> _splitOf
            = new Dictionary<RibbonButton, RibbonSplitButton>();

        /// <summary>When the ribbon exists — now, or when it arrives — create our tabs.</summary>
        public static void Install()
        {
            try
            {
                // With the ribbon already present, the tabs are built now and the rebuild hook is
                // set; otherwise Idle is used to wait for the ribbon.
                if (ComponentManager.Ribbon != null)
                {
                    Build();
                    HookWorkspace();
                    return;
                }
                if (_hooked) return;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
                _hooked = true;
            }
            catch { }
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                // Idle fires again and again; until the ribbon exists, each call returns here and
                // the handler stays subscribed.
                if (ComponentManager.Ribbon == null) return;
                // Unsubscribed before Build, so this path builds at most once even if Build
                // throws.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                _hooked = false;
                Build();
                HookWorkspace();
            }
            catch
            {
                // On any failure the handler is removed, so a fault does not repeat on every Idle.
                // _hooked is cleared, so a later Install can subscribe again.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle; } catch { }
                _hooked = false;
            }
        }

        private static void HookWorkspace()
        {
            try
            {
                // ItemInitialized fires as the ribbon initialises items. If either tab is then
                // absent, _built is cleared, because Build would otherwise return at once; Build
                // then removes whichever tab remains and makes both anew.
                ComponentManager.ItemInitialized += (s, e) =>
                {
                    if (ComponentManager.Ribbon == null) return;
                    if (FindTab() == null || FindTab(SheetsTabId) == null)
                    {
                        _built = false;
                        Build();
                    }
                };
            }
            catch { }
        }

        /// <summary>Runs the change on the ribbon's own thread.</summary>
        private static void OnRibbon(Action act)
        {
            // Stays null when there is no ribbon or reading it fails, and the action then runs
            // inline on the caller's thread.
            System.Windows.Threading.Dispatcher dispatcher = null;
            try
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon != null) dispatcher = ribbon.Dispatcher;
            }
            catch { dispatcher = null; }
            // Off the ribbon's thread, the action is queued with BeginInvoke and the caller
            // returns before it runs. On that thread, or with no dispatcher, it runs now.
            if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(act);
            else act();
        }

        /// <summary>
        /// Negative counts are clamped to zero and stored first, so a Comments button made by a
        /// later Build picks them up; with no button yet, nothing else happens. The queued update
        /// reads the stored fields when it runs, so it shows the latest counts even if a newer call
        /// stored them in the meantime. The on flag sets the button's visibility.
        /// </summary>
        public static void SetCommentsCount(int forYou, int open, bool on)
        {
            try
            {
                _commentsCount = Math.Max(0, forYou);
                _commentsOpen = Math.Max(0, open);
                var btn = _commentsBtn;
                if (btn == null) return;
                OnRibbon(() =>
                {
                    try
                    {
                        btn.Text = Core.CommentsButton.Word(_commentsCount);
                        btn.ToolTip = Core.CommentsButton.Tip(_commentsCount, _commentsOpen);
                        btn.IsVisible = on;
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The last count given to SetHealthCount, after clamping at zero.
        /// </summary>
        public static int HealthCount { get { return _healthCount; } }

        /// <summary>
        /// SetHealthCount(-2) stores 0, and the button reads "Project\nHealth"; SetHealthCount(4)
        /// gives "Health · 4". The stored count lets Build restore the text on a rebuilt button.
        /// </summary>
        public static void SetHealthCount(int n)
        {
            try
            {
                if (n < 0) n = 0;
                _healthCount = n;
                var btn = _healthBtn;
                if (btn == null) return;
                OnRibbon(() =>
                {
                    try { btn.Text = HealthText(n); } catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// The count is not stored here, so a newly built Sheets button keeps its initial word
        /// until this is called again.
        /// </summary>
        public static void SetSheetsCount(int n)
        {
            try
            {
                var btn = _sheetsBtn;
                if (btn == null) return;
                OnRibbon(() =>
                {
                    try { btn.Text = Core.Laying.SheetProblems.ButtonWords(n); } catch { }
                });
            }
            catch { }
        }

        private static string HealthText(int n)
        {
            // Zero or less gives the plain two-line label, the same text the button is built with.
            // Above zero, the count replaces the label: 3 gives "Health · 3".
            if (n <= 0) return "Project\nHealth";
            return "Health · " + n.ToString();
        }

        /// <summary>
        /// Rows run in this order: World, then one row per name as given, then Coordinate Systems.
        /// Item returns null for a hidden command, and the World and name rows are then left out.
        /// With every command shown, names {"North", "Plot 2"} give four rows.
        /// </summary>
        private static RibbonButton[] UcsRows(string[] names)
        {
            var rows = new List<RibbonButton>();
            var world = Item("World", "LSUCSSET", "World: the drawing's own X and Y.", RibbonIcons.Id.TagCoords);
            if (world != null)
            {
                // Ends with a newline, unlike the trailing space that the Big, Small and Item
                // builders put on their commands.
                world.CommandParameter = "_.LSUCSSET World\n";
                rows.Add(world);
            }
            foreach (string name in names ?? new string[0])
            {
                // Every name row runs the same LSUCSSET command. Only the CommandParameter set
                // just below tells the rows apart, replacing the bare command that Item put there.
                var row = Item(name, "LSUCSSET", "UCS \"" + name + "\": the viewport you are in, the view turned to it — one Ctrl+Z.", RibbonIcons.Id.TagCoords);
                if (row == null) continue;
                row.CommandParameter = "_.LSUCSSET " + name + "\n";
                rows.Add(row);
            }
            rows.Add(Item("Coordinate Systems…", "LSUCS", "Project Info ▸ Coordinate Systems: add, rename and remove the project's named UCSs.", RibbonIcons.Id.ProjectInfo));
            return rows.ToArray();
        }

        /// <summary>
        /// Stores the names and rebuilds the UCS button's rows. A null list counts as empty. Joined
        /// text is compared with the stored names, so an unchanged list returns before touching the
        /// ribbon: {"A","B"} after {"A","B"} does nothing. The names are stored before the button
        /// check, so a Build done later still shows them.
        /// </summary>
        public static void SetUcsNames(IList<string> names)
        {
            try
            {
                string[] arr = names == null ? new string[0] : names.ToArray();
                if (string.Join("\n", arr) == string.Join("\n", _ucsNames)) return;
                _ucsNames = arr;
                var btn = _ucsBtn;
                if (btn == null) return;
                OnRibbon(() =>
                {
                    try
                    {
                        // Old rows are cleared, and the new ones are registered in _splitOf so
                        // CmdHandler can find their owner. Entries for the cleared rows stay in
                        // the map until the next Build empties it.
                        btn.Items.Clear();
                        foreach (var row in UcsRows(arr))
                        {
                            btn.Items.Add(row);
                            _splitOf[row] = btn;
                        }
                        // After a rebuild the face goes back to the first row, World, which
                        // UcsRows adds unless the gate hides it.
                        if (btn.Items.Count > 0)
                        {
                            // The face's Current and its CommandParameter both point at the first
                            // row, so a press on the face runs what that row runs, as Split sets
                            // it up when the button is first built.
                            btn.Current = btn.Items[0];
                            btn.CommandParameter = ((RibbonCommandItem)btn.Items[0]).CommandParameter;
                        }
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Brings the main tab to the front, building both tabs first if the main one is absent.
        /// _built is cleared there because Build would otherwise return without doing anything.
        /// Without a ribbon, nothing happens.
        /// </summary>
        public static void Activate()
        {
            try
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null) return;
                var tab = FindTab();
                if (tab == null)
                {
                    _built = false;
                    Build();
                    tab = FindTab();
                }
                if (tab != null) ribbon.ActiveTab = tab;
            }
            catch { }
        }

        private static Autodesk.Windows.RibbonTab FindTab()
        {
            return FindTab(TabId);
        }

        /// <summary>
        /// Searches the ribbon's tabs one by one for a matching Id. Returns null when there is no
        /// ribbon, no match, or reading the tabs fails.
        /// </summary>
        private static Autodesk.Windows.RibbonTab FindTab(string id)
        {
            try
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null) return null;
                foreach (Autodesk.Windows.RibbonTab tab in ribbon.Tabs)
                    if (tab != null && tab.Id == id) return tab;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Creates both tabs and all their panels, replacing the button fields with the new
        /// instances. It does nothing without a ribbon, while _built is set, or when both tabs are
        /// already present. Otherwise any single leftover tab is removed first, so the pair is
        /// never doubled. _splitOf is emptied because its rows belonged to the removed buttons. An
        /// exception ends the build silently with _built still false, so a later call tries again.
        /// </summary>
        private static void Build()
        {
            try
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null || _built) return;
                if (FindTab() != null && FindTab(SheetsTabId) != null)
                {
                    _built = true;
                    return;
                }
                RemoveOurs(ribbon);
                _splitOf.Clear();

                // Added to the ribbon only after all its panels are filled.
                var tab = new Autodesk.Windows.RibbonTab { Title = TabTitle, Id = TabId };

                var suite = NewPanel(tab, "Suite");
                _jobBtn = Big("Projects", "LSJOBS", "Your projects. Open one, start one, load a file, take one off the list, close the current one.", RibbonIcons.Id.Jobs);
                suite.Source.Items.Add(_jobBtn);
                suite.Source.Items.Add(Big("Settings", "LSSETTINGS", "Where the library lives, the backups, and what the suite does while you draw.", RibbonIcons.Id.Settings));
                // Frozen.Shows decides per command whether a button is made at all. Big and Small
                // check nothing themselves, so the check sits here; Item rows make the check
                // inside Item.
                if (Core.Frozen.Shows("LSTEST"))
                {
                    var testRow = new RibbonRowPanel();
                    testRow.Items.Add(Small("Test", "LSTEST", "Features in testing — they land here first and move to their home once you accept them.", RibbonIcons.Id.Test));
                    suite.Source.Items.Add(testRow);
                }
                var accountRow = new RibbonRowPanel();
                accountRow.Items.Add(Small("Account", "LSACCOUNT", "Your Torviren account: the plan, this PC, and until when it works offline. Log in or out here.", RibbonIcons.Id.Account));
                suite.Source.Items.Add(accountRow);

                var libraries = NewPanel(tab, "Libraries");
                libraries.Source.Items.Add(Big("Softscape", "LSLIBSOFT", "The plant library — what you own, and what this project uses.", RibbonIcons.Id.LibSoft));
                libraries.Source.Items.Add(Big("Hardscape", "LSLIBHARD", "The materials library — what you own, and what this project uses.", RibbonIcons.Id.LibHard));
                libraries.Source.Items.Add(Big("Site\nElements", "LSLIBSITE", "Walls, fences and gates, channels and planters — made on site from your materials.", RibbonIcons.Id.LibSite));
                libraries.Source.Items.Add(Big("Lighting", "LSLIBLIGHT", "The fittings library — what you own, and what this project uses.", RibbonIcons.Id.LibLight));
                libraries.Source.Items.Add(Big("Site\nFurniture", "LSLIBFURN", "The furniture library — what you own, and what this project uses.", RibbonIcons.Id.LibFurn));
                libraries.Source.Items.Add(Big("Symbols", "LSSYMBOLS", "The plan symbols every library draws with — blocks, hatches and line types.", RibbonIcons.Id.Symbols));

                var project = NewPanel(tab, "Project");
                project.Source.Items.Add(Big("Project\nItems", "LSITEMS", "What this project draws with — and the only door to drawing it.", RibbonIcons.Id.ProjectItems));
                _healthBtn = Big("Project\nHealth", "LSHEALTH", "What needs you before this set goes out — blocking, to decide, worth knowing.", RibbonIcons.Id.Health);
                try
                {
                    // A count stored before this build replaces the default label, so a rebuild
                    // keeps the badge.
                    if (_healthCount > 0) _healthBtn.Text = HealthText(_healthCount);
                }
                catch { }
                project.Source.Items.Add(_healthBtn);
                // Each row comes from Item, so a hidden command yields null and Split leaves it
                // out. The face takes its command from the first row.
                project.Source.Items.Add(Split("Change\nTo", "Select the suite's own plants, areas or pieces, then change them to another item on this project — one Ctrl+Z. The arrow: Assign To, for blocks and hatches you drew yourself.", RibbonIcons.Id.ChangeTo, false, RibbonItemSize.Large,
                    Item("Change To", "LSCHANGETO", "Select the suite's own plants, areas or pieces, then change them to another item on this project — one Ctrl+Z.", RibbonIcons.Id.ChangeTo),
                    Item("Assign To", "LSASSIGN", "Select blocks or hatches you drew yourself, then make them an item on this project — one Ctrl+Z.", RibbonIcons.Id.Assign)));
                // Word and Tip use the counts last stored by SetCommentsCount, so a rebuilt button
                // shows them at once.
                _commentsBtn = Split(Core.CommentsButton.Word(_commentsCount), Core.CommentsButton.Tip(_commentsCount, _commentsOpen), RibbonIcons.Id.Health, false, RibbonItemSize.Large,
                    Item("The Comments", "LSCOMMENTS", "Every comment, by what you do next: for you to fix, for you to check, waiting on others, done.", RibbonIcons.Id.Health),
                    Item("Snap a Comment", "LSCOMMENT", "Drag a frame round the spot, Enter for the whole view, or pick a thing — then say what to fix. The drawing is not touched.", RibbonIcons.Id.Health),
                    Item("Show on the Plan", "LSCOMMENTPINS", "The comments' clouds on the plan, on or off — for you only.", RibbonIcons.Id.Health),
                    Item("Bind…", "LSCOMMENTBIND", "A comment's view cloud made a real revision cloud in the drawing in front — one Ctrl+Z.", RibbonIcons.Id.Health),
                    Item("Unbind…", "LSCOMMENTUNBIND", "Takes out only what Bind wrote — one Ctrl+Z; the comment is untouched.", RibbonIcons.Id.Health));
                try
                {
                    // Visibility starts from ManySeats.On; later SetCommentsCount calls set it
                    // from their own flag.
                    _commentsBtn.IsVisible = Core.ManySeats.On;
                }
                catch { }
                project.Source.Items.Add(_commentsBtn);
                var infoRow = new RibbonRowPanel();
                infoRow.Items.Add(Small("Project Info", "LSPROJECTINFO", "The project's card — name, status, the codes on every deliverable, the dates, the unit.", RibbonIcons.Id.ProjectInfo));
                // Row breaks stack the small buttons one under another inside the row panel.
                infoRow.Items.Add(new RibbonRowBreak());
                infoRow.Items.Add(Small("Drawings", "LSDRAWINGS", "The project's drawings and their layouts, as facts — add, locate, properties, remove.", RibbonIcons.Id.Drawings));
                infoRow.Items.Add(new RibbonRowBreak());
                infoRow.Items.Add(Small("Codes", "LSCODES", "How every code is composed - style, prefixes, abbreviation length, variant pattern - for all four libraries.", RibbonIcons.Id.Codes));
                project.Source.Items.Add(infoRow);
                var ucsRow = new RibbonRowPanel();
                // Built from the names last stored by SetUcsNames. An empty list still gives World
                // and Coordinate Systems when those commands are shown.
                _ucsBtn = Split("UCS", "The project's named coordinate systems: a pick sets the viewport you are in and turns the view to it — one Ctrl+Z.", RibbonIcons.Id.TagCoords, false, RibbonItemSize.Standard, UcsRows(_ucsNames));
                // With IsSplit off, the button acts as a plain drop-down: a press opens the list
                // instead of running the face's command.
                _ucsBtn.IsSplit = false;
                ucsRow.Items.Add(_ucsBtn);
                project.Source.Items.Add(ucsRow);

                var tags = NewPanel(tab, "Tags");
                tags.Source.Items.Add(Big("Tag\nOne", "LSTAGONE", "Click a plant, a hatch or a run: its tag is laid for you, one at a time, until Esc — one undo per tag. Type M to place by hand (three clicks); Blocks, Hatches or Runs lock the kind.", RibbonIcons.Id.Tag));
                tags.Source.Items.Add(Split("Tag\nAll", "Every plant and hatch with no tag, in one act — no window, no dry run. One undo; Esc while it runs cancels all of it.", RibbonIcons.Id.TagAll, false, RibbonItemSize.Large,
                    Item("Tag All", "LSTAGALL", "Every plant and hatch with no tag, in one act. Tags already there never move.", RibbonIcons.Id.TagAll),
                    Item("Tag Selected", "LSTAGSEL", "Only what you select — plants and hatches alike. What is already selected, or it asks once.", RibbonIcons.Id.TagSelected),
                    Item("Tag Coordinates", "LSCOORDTAG", "Points, blocks or clicked spots tagged with their own Easting and Northing, laid by the tag engine. Enter at the prompt tags every point in the drawing. One undo; Esc cancels all of it.", RibbonIcons.Id.TagCoords)));
                tags.Source.Items.Add(Big("Group\nTag", "LSTAGGROUP", "Select plants of one item, Enter, then click where the ×N tag goes: one tag on a line through them. One undo.", RibbonIcons.Id.GroupTag));
                var tagRow = new RibbonRowPanel();
                // This is the only Split call with followLast true. So this is the one split whose
                // face follows the last row picked (see CmdHandler), and a second press repeats
                // the same mirror.
                tagRow.Items.Add(Split("Mirror", "Flip tags to the other side of their arrow. The arrow stays where it is. One undo.", RibbonIcons.Id.MirrorLR, true, RibbonItemSize.Standard,
                    Item("Mirror Left–Right", "LSTAGMIRRORX", "Flip tags to the other side of their arrow, left to right.", RibbonIcons.Id.MirrorLR),
                    Item("Mirror Up–Down", "LSTAGMIRRORY", "Flip tags above or below their arrow.", RibbonIcons.Id.MirrorUD),
                    Item("Check Spacing", "LSTAGCLASH", "Every tag judged as Tag All judges it. Red: Touching another tag (bubble on bubble, a leader through a bubble, crossing leaders, leaders on one line). Amber: Too Close (nearer than Gap Between Tags or the Leader Corridor, or laid where there was no clear spot) or Leader Too Long. Rest the cursor on one for why. The whole drawing; nothing moves. Esc clears the marks.", RibbonIcons.Id.CheckClash),
                    Item("Check All Tags", "LSTAGCHECK", "Lights every tag the suite did not make: copied from another plant, copied from another project or drawing, made by hand, or someone else's leader on one of our things. A chip counts each kind. Nothing changes; Esc clears. Health's Tags Not Made by the Suite removes them.", RibbonIcons.Id.CheckClash)));
                tagRow.Items.Add(new RibbonRowBreak());
                tagRow.Items.Add(Small("Placement Settings", "LSTAGPLACE", "Where tags go: the layout, Leader Length, the landing, Include in Tag All. Save shapes the next Tag One, Tag All and Tag Selected.", RibbonIcons.Id.TagPlace));
                tagRow.Items.Add(new RibbonRowBreak());
                tagRow.Items.Add(Small("Tag Settings", "LSTAGSETTING", "How a tag looks. Save restyles every tag.", RibbonIcons.Id.TagPrefs));
                tags.Source.Items.Add(tagRow);

                var tables = NewPanel(tab, "Tables");
                tables.Source.Items.Add(Big("Schedules", "LSSCHEDULE", "The live count beside the drawing. Every schedule updates as you draw.", RibbonIcons.Id.Schedules));
                tables.Source.Items.Add(Big("Insert\nTable", "LSTABLEINSERT", "The schedule's table follows the cursor at the size it prints; its choices are on the Placing · Table tab. One click places it and the next schedule follows. Each table is one Ctrl+Z; Esc or Finish ends.", RibbonIcons.Id.Tables));
                tables.Source.Items.Add(Split("Send\nTo", "The schedules to an Excel workbook, CSV files or the clipboard: one small window each.", RibbonIcons.Id.Tables, false, RibbonItemSize.Large,
                    Item("Excel Workbook…", "LSSENDEXCEL", "One sheet per schedule, totals as formulas, pictures in their cells — into the project's Exports folder.", RibbonIcons.Id.Tables),
                    Item("CSV Files…", "LSSENDCSV", "One CSV file per schedule, with Section, Qty and Unit columns — into the project's Exports folder.", RibbonIcons.Id.Tables),
                    Item("Copy as Text", "LSSENDCOPY", "The schedules, tab-separated, onto the clipboard: paste into Excel, Word or an email.", RibbonIcons.Id.Tables),
                    Item("Furniture Board PDF", "LSBOARDPDF", "This drawing's Furniture Board as one PDF through AutoCAD's PUBLISH — into the project's Exports ▸ Schedules. Save the drawing first: PUBLISH prints the saved file.", RibbonIcons.Id.Tables)));
                var tableRow = new RibbonRowPanel();
                // Starts at zero out-of-date tables; SetStaleTables changes the word and tip
                // later.
                _updateTables = Small(Core.Tables.TableRules.UpdateTablesWord(0), "LSTABLEUPDATE", UpdateTablesTip(0), RibbonIcons.Id.UpdateTags);
                tableRow.Items.Add(_updateTables);
                if (Core.Frozen.Shows("LSBOARD"))
                {
                    tableRow.Items.Add(new RibbonRowBreak());
                    tableRow.Items.Add(Small("Furniture Board", "LSBOARD", "The client board: every Site Furniture piece of the project with its picture, six to an A3 layout (Furniture Board, Furniture Board 2 …) with the title block. It updates like a table: Out of Date on itself, Update Tables brings it up to date. One Ctrl+Z.", RibbonIcons.Id.Tables));
                }
                tables.Source.Items.Add(tableRow);

                // The main tab goes onto the ribbon before the Sheets tab is made, so its index
                // can place the Sheets tab next to it.
                ribbon.Tabs.Add(tab);

                var sheetsTab = new Autodesk.Windows.RibbonTab { Title = SheetsTabTitle, Id = SheetsTabId };
                var sheets = NewPanel(sheetsTab, "Sheets");
                _sheetsBtn = Big("Sheets", "LSSHEETS", "The set — number, title, category, cut, issue · the key plan and the name convention behind it.", RibbonIcons.Id.Sheets);
                sheets.Source.Items.Add(_sheetsBtn);
                sheets.Source.Items.Add(Big("Make the\nSheet Files", "LSMAKESHEETS", "New sheet files from the key plan's cuts, into Sheets\\ — the work files attached as Overlay with relative paths, the title block, a locked viewport on each cut. Only sheet files hold sheets.", RibbonIcons.Id.MakeSheets));
                sheets.Source.Items.Add(Split("Snapshots", "A dated copy of the drawing (or the whole set) with a reason, kept beside the project. The arrow: the timeline, and Restore.", RibbonIcons.Id.Snapshots, false, RibbonItemSize.Large,
                    Item("Take a Snapshot", "LSSNAP", "A dated copy with a reason — This Drawing by default, the Whole Set one press away. Nothing is written into any drawing.", RibbonIcons.Id.Snapshots),
                    Item("Snapshots", "LSSNAPSHOTS", "The drawing's timeline: what each snapshot holds, Then and Now, Show on the Drawing, Open It Read Only.", RibbonIcons.Id.Snapshots),
                    Item("Restore", "LSRESTORE", "Bring the drawing back from a snapshot — a snapshot of now is taken first; asked before anything is replaced.", RibbonIcons.Id.Snapshots)));
                var print = NewPanel(sheetsTab, "Print");
                // The toggle has its own handler rather than CmdHandler; see AsItPrintsToggle.
                print.Source.Items.Add(AsItPrintsToggle("LSLENS"));
                print.Source.Items.Add(Big("The\nStandard", "LSLAYERS", "The Standard: where everything the project draws lands — each category's layer, each domain's tag layer — and the office standard, imported from your template.", RibbonIcons.Id.Layers));
                NewPanel(sheetsTab, "Setting Out").Source.Items.Add(Big("Setting\nOut", "LSSETOUT", "Set out what is drawn: soft from the hard line it meets, numbered points that keep their numbers, a datum, curves; and what this drawing shows, tags, a table or both. Every act one undo.", RibbonIcons.Id.SetOut));
                NewPanel(sheetsTab, "Out").Source.Items.Add(Big("BOQ", "LSBOQ", "The BOQ — the same count the schedule reads, priced by you.", RibbonIcons.Id.Boq));
                // The Presentation panel is made only when at least one of its three commands is
                // shown, so an empty panel never appears.
                if (Core.Frozen.ShowsAny(new[] { "LSPRESENT", "LSPRESSET", "LSPRESPALETTE" }))
                {
                    var presentation = NewPanel(sheetsTab, "Presentation");
                    if (Core.Frozen.Shows("LSPRESENT"))
                        presentation.Source.Items.Add(Big("Presentation", "LSPRESENT", "The project's drawing, told to the client: the Look drawn into every placed item's own definition; a hand, a month, a sun — each a layer state, a click, one undo.", RibbonIcons.Id.Presentation));
                    if (Core.Frozen.Shows("LSPRESSET"))
                        presentation.Source.Items.Add(Big("Presentation\nSettings", "LSPRESSET", "The project's presentation settings — the shadows' strength, the guides; the sheets' template and scale with the sheets.", RibbonIcons.Id.PresentationSettings));
                    if (Core.Frozen.Shows("LSPRESPALETTE"))
                        presentation.Source.Items.Add(Big("Presentation\nPalette", "LSPRESPALETTE", "The cards speak in words — Green, Purple, Flamed grey; here each word gets its colour on paper. One table for the office; every card that says the word follows.", RibbonIcons.Id.PresentationPalette));
                }
                NewPanel(sheetsTab, "Annotate").Source.Items.Add(Big("Section\nMark", "LSSECTIONMARK", "A section cut: two clicks for the line, a click for the side it looks to. Your office's marker sits at each end in its Section look, its words filled: the section's letter and the sheet it is drawn on, which follows when the sheets are renumbered. Annotative, square to your UCS, one Ctrl+Z.", RibbonIcons.Id.MakeSheets));

                // the sheets tab goes right after the main tab
                int at = ribbon.Tabs.IndexOf(tab);
                // When the main tab is last, at + 1 equals the tab count, and Insert at that index
                // appends, so the Sheets tab still lands right after it. Add covers the case where
                // the main tab is not found.
                if (at >= 0 && at + 1 <= ribbon.Tabs.Count) ribbon.Tabs.Insert(at + 1, sheetsTab);
                else ribbon.Tabs.Add(sheetsTab);
                // Reached only when every step above succeeded; an exception skips it, so the next
                // call tries again.
                _built = true;
            }
            catch { }
        }

        /// <summary>
        /// Walks from the end, so RemoveAt doesn't shift tabs not yet visited. Every tab with
        /// either of the suite's Ids goes, duplicates included.
        /// </summary>
        private static void RemoveOurs(RibbonControl rib)
        {
            try
            {
                for (int i = rib.Tabs.Count - 1; i >= 0; i--)
                {
                    var tab = rib.Tabs[i];
                    if (tab != null && (tab.Id == TabId || tab.Id == SheetsTabId))
                        rib.Tabs.RemoveAt(i);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads COLORTHEME as an integer: 0 gives true and any other value false. Null, when the
        /// variable is missing or unreadable, is passed on to RibbonIcons.Render as it is.
        /// </summary>
        private static bool? DarkTheme()
        {
            try
            {
                object theme = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("COLORTHEME");
                if (theme == null) return null;
                return Convert.ToInt32(theme) == 0;
            }
            catch { return null; }
        }

        /// <summary>
        /// Each panel is added to the tab as it is made, so the order of NewPanel calls is the
        /// order on screen. Callers add their buttons to the returned panel's Source.
        /// </summary>
        private static RibbonPanel NewPanel(Autodesk.Windows.RibbonTab tab, string title)
        {
            var source = new RibbonPanelSource { Title = title };
            var panel = new RibbonPanel { Source = source };
            tab.Panels.Add(panel);
            return panel;
        }

        /// <summary>
        /// Each Build makes a new toggle, stores it in _asItPrints and checks it to match
        /// AsItPrints.On. The Switched subscription is made only once. Its handler reads
        /// _asItPrints when the event fires, so it reaches the newest toggle, and it writes
        /// IsChecked only when the value differs.
        /// </summary>
        private static RibbonToggleButton AsItPrintsToggle(string command)
        {
            var toggle = new RibbonToggleButton
            {
                Text = "As It\nPrints",
                ShowText = true,
                ShowImage = true,
                LargeImage = RibbonIcons.Render(RibbonIcons.Id.AsItPrints, 32, RibbonIcons.Current, DarkTheme()),
                Image = RibbonIcons.Render(RibbonIcons.Id.AsItPrints, 16, RibbonIcons.Current, DarkTheme()),
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = "On: the layout tab on screen wears what will not read as it prints — numbered marks on the sheet itself, at its true printed place (never in the drawing, never printed). A press on a mark opens its Why? and its fix; a tab's grey count lists them. It stays on as you go from tab to tab and never holds a command. In Model it opens the first sheet with problems. The same press turns it off."
            };
            toggle.CommandParameter = "_." + command + " ";
            toggle.CommandHandler = new AsItPrintsHandler();
            try
            {
                toggle.IsChecked = Drawing.Laying.AsItPrints.On;
            }
            catch { }
            _asItPrints = toggle;
            if (!_asItPrintsHooked)
            {
                _asItPrintsHooked = true;
                Drawing.Laying.AsItPrints.Switched += on =>
                {
                    try
                    {
                        var current = _asItPrints;
                        if (current != null && current.IsChecked != on) current.IsChecked = on;
                    }
                    catch { }
                };
            }
            return toggle;
        }

        /// <summary>The largest visible element on the ribbon that shows the As It Prints toggle.</summary>
        internal static System.Windows.FrameworkElement AsItPrintsAnchor()
        {
            try
            {
                object toggle = _asItPrints;
                var ribbon = ComponentManager.Ribbon;
                if (toggle == null || ribbon == null) return null;
                System.Windows.FrameworkElement best = null;
                // Depth-first walk of the ribbon's visual tree, using an explicit stack rather
                // than recursion.
                var pending = new Stack<System.Windows.DependencyObject>();
                pending.Push(ribbon);
                while (pending.Count > 0)
                {
                    var node = pending.Pop();
                    var element = node as System.Windows.FrameworkElement;
                    // A visible element with nonzero size whose DataContext is the toggle is a
                    // candidate, and its children are not searched. Any other node has its
                    // children pushed.
                    if (element != null && element.DataContext == toggle && element.IsVisible && element.ActualWidth > 0d && element.ActualHeight > 0d)
                    {
                        // The tallest candidate wins: a 66-high element beats a 22-high one. The
                        // result is null when the toggle is not on screen.
                        if (best == null || element.ActualHeight > best.ActualHeight) best = element;
                    }
                    else
                    {
                        int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);
                        for (int i = 0; i < count; i++)
                            pending.Push(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
                    }
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Zero or less gives the up-to-date text. Exactly 1 takes the singular "table … is", and 2
        /// gives "2 suite tables in this drawing are out of date …".
        /// </summary>
        private static string UpdateTablesTip(int n)
        {
            if (n <= 0)
                return "Every suite table in this drawing is up to date. An out-of-date one wears an amber ring and an Out of Date chip.";
            return n.ToString() + (n == 1 ? " suite table in this drawing is" : " suite tables in this drawing are")
                + " out of date (the amber ring on each): each rebuilt where it is, its columns and look kept, cells changed by hand named first — one Ctrl+Z.";
        }

        /// <summary>
        /// Does nothing before a Build has made the button. The word is set only when it changes,
        /// while the tip is rewritten on every call. The count is not kept, so a rebuilt button
        /// starts again from zero.
        /// </summary>
        public static void SetStaleTables(int n)
        {
            try
            {
                var btn = _updateTables;
                if (btn == null) return;
                string word = Core.Tables.TableRules.UpdateTablesWord(n);
                if (btn.Text != word) btn.Text = word;
                btn.ToolTip = UpdateTablesTip(n);
            }
            catch { }
        }

        /// <summary>
        /// A large, vertical button with both icon sizes rendered for the current theme. The
        /// command string is "_." plus the command plus a space, for example "_.LSJOBS ". The
        /// underscore and dot ask AutoCAD for the global, built-in command name, and the trailing
        /// space ends the name as Enter would.
        /// </summary>
        private static RibbonButton Big(string text, string command, string tip, RibbonIcons.Id icon)
        {
            var btn = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                LargeImage = RibbonIcons.Render(icon, 32, RibbonIcons.Current, DarkTheme()),
                Image = RibbonIcons.Render(icon, 16, RibbonIcons.Current, DarkTheme()),
                Size = RibbonItemSize.Large,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                ToolTip = tip
            };
            btn.CommandParameter = "_." + command + " ";
            btn.CommandHandler = new CmdHandler();
            return btn;
        }

        /// <summary>
        /// Uses the same command string and handler as Big, at standard size with the text beside
        /// the icon.
        /// </summary>
        private static RibbonButton Small(string text, string command, string tip, RibbonIcons.Id icon)
        {
            var btn = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Image = RibbonIcons.Render(icon, 16, RibbonIcons.Current, DarkTheme()),
                LargeImage = RibbonIcons.Render(icon, 32, RibbonIcons.Current, DarkTheme()),
                Size = RibbonItemSize.Standard,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                ToolTip = tip
            };
            btn.CommandParameter = "_." + command + " ";
            btn.CommandHandler = new CmdHandler();
            return btn;
        }

        /// <summary>A drop-down row; null when the command is not shown.</summary>
        private static RibbonButton Item(string text, string command, string tip, RibbonIcons.Id icon)
        {
            // Unlike Big and Small, a row checks Frozen.Shows itself. Split skips a null row, and
            // UcsRows skips a null World or name row.
            if (!Core.Frozen.Shows(command)) return null;
            var btn = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Image = RibbonIcons.Render(icon, 16, RibbonIcons.Current, DarkTheme()),
                LargeImage = RibbonIcons.Render(icon, 32, RibbonIcons.Current, DarkTheme()),
                Size = RibbonItemSize.Standard,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                ToolTip = tip
            };
            btn.CommandParameter = "_." + command + " ";
            btn.CommandHandler = new CmdHandler();
            return btn;
        }

        /// <summary>
        /// Rows are added in order, skipping nulls, and each is registered in _splitOf against this
        /// button. The face's CommandParameter and Current come from rows[0], and only when it is
        /// not null. followLast turns on IsSynchronizedWithCurrentItem, which CmdHandler checks
        /// before moving Current to a picked row.
        /// </summary>
        private static RibbonSplitButton Split(string text, string tip, RibbonIcons.Id icon, bool followLast, RibbonItemSize size, params RibbonButton[] rows)
        {
            bool large = size == RibbonItemSize.Large;
            var split = new RibbonSplitButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                LargeImage = RibbonIcons.Render(icon, 32, RibbonIcons.Current, DarkTheme()),
                Image = RibbonIcons.Render(icon, 16, RibbonIcons.Current, DarkTheme()),
                Size = size
            };
            // Large splits stack the icon above the text; standard ones lay them side by side.
            split.Orientation = large ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal;
            split.ToolTip = tip;
            split.IsSplit = true;
            split.IsSynchronizedWithCurrentItem = followLast;
            split.SynchronizeOption = followLast
                ? (RibbonListButton.RibbonListButtonSynchronizeOption)3
                : (RibbonListButton.RibbonListButtonSynchronizeOption)1;
            split.ListStyle = RibbonSplitButtonListStyle.List;
            split.CommandHandler = new CmdHandler();
            foreach (var row in rows)
            {
                if (row == null) continue;
                split.Items.Add(row);
                _splitOf[row] = split;
            }
            if (rows.Length != 0 && rows[0] != null)
            {
                split.CommandParameter = rows[0].CommandParameter;
                try { split.Current = rows[0]; } catch { }
            }
            return split;
        }

        /// <summary>
        /// Calls RibbonPress directly instead of sending a command string. A fault there goes to
        /// Fault.Note. IsChecked is then reset from AsItPrints.On, so the toggle shows the state
        /// the press left.
        /// </summary>
        private class AsItPrintsHandler : ICommand
        {
            public bool CanExecute(object parameter) { return true; }
            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                try
                {
                    Drawing.Laying.AsItPrints.RibbonPress();
                }
                catch (Exception ex) { Core.Fault.Note("RibbonTab — As It Prints", ex); }
                try
                {
                    var toggle = _asItPrints;
                    if (toggle != null) toggle.IsChecked = Drawing.Laying.AsItPrints.On;
                }
                catch { }
            }
        }

        private class CmdHandler : ICommand
        {
            public bool CanExecute(object parameter) { return true; }
            public event EventHandler CanExecuteChanged;

            public void Execute(object parameter)
            {
                try
                {
                    // The parameter is the item pressed. A row or plain button arrives as a
                    // RibbonButton and a split's face as a RibbonSplitButton. A split is also a
                    // RibbonButton, so when its Current row has no command, the split's own
                    // parameter, copied from its first row, is used.
                    var button = parameter as RibbonButton;
                    var split = parameter as RibbonSplitButton;
                    if (split != null)
                    {
                        var current = split.Current as RibbonButton;
                        if (current != null && !string.IsNullOrEmpty(current.CommandParameter as string))
                            button = current;
                    }
                    // Nothing is sent without a command string or an active drawing.
                    string command = button == null ? null : button.CommandParameter as string;
                    if (string.IsNullOrEmpty(command)) return;
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (doc == null) return;
                    RibbonSplitButton owner;
                    // For a row of a synchronised split, which only Mirror is, Current moves to
                    // the picked row, so the face shows that row and the next face press runs it.
                    // Picking Mirror Up–Down makes the face send LSTAGMIRRORY.
                    if (_splitOf.TryGetValue(button, out owner) && owner != null
                        && owner.IsSynchronizedWithCurrentItem && owner.Current != button)
                    {
                        try { owner.Current = button; } catch { }
                    }
                    // HandRibbonPick is called on the drawing only for commands that
                    // TakesPickFirst names. Mark is called for every command just before the send.
                    if (Core.ActCommands.TakesPickFirst(command)) Core.ActCommands.HandRibbonPick(doc);
                    Core.QueuedCommand.Mark();
                    // The two Ctrl+C characters cancel any running command before this one starts.
                    // The flags activate the document and echo the command on the command line.
                    doc.SendStringToExecute("\u0003\u0003" + command, true, false, true);
                }
                catch { }
            }
        }
    }
}
