/*
 * Lists the library cards under one root category in a WPF window, filtered by free-text search,
 * facet selections and sizes, and ordered by a stored sort choice. Build reads the database once,
 * makes a CardVM for every block whose category is the root or a direct child of it, then builds
 * the facet profile, option counts, sort segment, facet controls, results and action buttons in
 * that order. At the end of a successful build it records the card stamp and a job mark, so the
 * Activated handler rebuilds only when either has moved. Passes joins the search words, each
 * selected facet's Answers and the size check, and CountFacets reuses Answers with one option
 * selected at a time. The root's name decides the kind (soft, hard, light, furn, other), and with
 * it which rows are read and which nouns the window uses. Site Elements roots also get
 * DescribeSite, SiteProfile and SiteNewType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Data;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class LibraryFinderWindow : Window
    {
        private readonly List<OptEl> _optEls = new List<OptEl>();
        private readonly Dictionary<string, TextBlock> _headCounts = new Dictionary<string, TextBlock>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TextBlock> _wheelLists = new Dictionary<string, TextBlock>(StringComparer.OrdinalIgnoreCase);
        private readonly List<OptEl> _wheelTargetEls = new List<OptEl>();
        /// <summary>
        /// Every card from the last Build, sorted by name. Results filters this list and
        /// CountFacets counts over it.
        /// </summary>
        private List<CardVM> _all = new List<CardVM>();
        /// <summary>
        /// Ids of the picked cards, compared case-insensitively. Build copies membership into each
        /// new card's Picked, so picks survive a rebuild.
        /// </summary>
        private readonly HashSet<string> _picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Facet id mapped to its selected option values. A missing or empty set means the facet
        /// does not filter at all. Sel creates the entries on demand.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _sel = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> _open = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private List<FacetDef> _facets = new List<FacetDef>();
        /// <summary>
        /// The facets that Passes and CountFacets actually test.
        /// </summary>
        private List<FacetDef> _tests = new List<FacetDef>();
        /// <summary>
        /// Named comparisons indexed by _sort. An index out of range or a null comparison leaves
        /// the results in name order.
        /// </summary>
        private List<KeyValuePair<string, Comparison<CardVM>>> _sorts = new List<KeyValuePair<string, Comparison<CardVM>>>();
        /// <summary>
        /// Set at the end of a build so that Activated skips rebuilds within one second of it.
        /// </summary>
        private DateTime _builtAt = DateTime.MinValue;
        /// <summary>
        /// Db.CardStamp and JobMark as they were at the end of the last successful Build. A build
        /// that throws leaves the previous values, so the next activation compares against those.
        /// </summary>
        private int _builtStamp = -1;
        private string _builtJob = "";
        private List<CardVM> _shown = new List<CardVM>();
        private readonly ClickGate _clicks = new ClickGate();

        /// <summary>
        /// Takes the category list (null becomes empty) and the id of the root whose cards are
        /// shown.
        /// </summary>
        public LibraryFinderWindow(List<Category> cats, string rootId)
        {
            InitializeComponent();
            Hn.FitScreen(this);
            _cats = cats ?? new List<Category>();
            _rootId = rootId;
            try
            {
                // Owned by the AutoCAD main window when its handle can be had. Any failure is
                // swallowed so the window still opens unowned.
                new WindowInteropHelper(this).Owner = Application.MainWindow.Handle;
            }
            catch
            {
            }
            Title = RootName() + " Library";
            try
            {
                // The sort choice is stored per kind, for example under "finder_sort_soft".
                string stored = Db.GetSetting("finder_sort_" + Kind());
                if (!string.IsNullOrEmpty(stored))
                {
                    // int.TryParse writes 0 to _sort when the stored text is not a number, so a
                    // bad setting falls back to the first sort.
                    int.TryParse(stored, out _sort);
                }
            }
            catch
            {
            }
            // The first Build waits for Loaded, and the search box gets focus after the cards are
            // in place.
            Loaded += (s, e) =>
            {
                Build();
                SearchBox.Focus();
            };
            SizeChanged += (s, e) =>
            {
                // SizeChanged can fire before the window is loaded, when there is nothing to lay
                // out yet.
                if (IsLoaded)
                {
                    Layout();
                }
            };
            Activated += (s, e) =>
            {
                // No rebuild while _adding is set or _renaming is non-null, so the cards being
                // edited are not replaced under the user.
                if (!IsLoaded || _adding || _renaming != null)
                {
                    return;
                }
                // Re-activation within a second of a build is ignored.
                if ((DateTime.UtcNow - _builtAt).TotalSeconds < 1d)
                {
                    return;
                }
                // Rebuilds only when the card stamp or the project's item list has changed since
                // the last build.
                if (!ChangedSinceBuilt())
                {
                    return;
                }
                Build();
            };
        }

        /// <summary>
        /// Overrides what Describe set for a site card. It looks the card's rows up in _siteRows,
        /// which loads in one call on first use after Build nulls it. A card with no rows gets an
        /// empty set, and if SiteCardOfRows returns null the card keeps its generic description.
        /// Otherwise the picture, cover, glyph, second line and marks are replaced.
        /// </summary>
        private void DescribeSite(CardVM vm)
        {
            if (_siteRows == null)
            {
                _siteRows = Db.LibrarySiteValsAll();
            }
            Dictionary<string, string> rows;
            if (!_siteRows.TryGetValue(vm.Def.Id ?? "", out rows))
            {
                rows = new Dictionary<string, string>(StringComparer.Ordinal);
            }
            Category shelf = _cats.FirstOrDefault(c => c != null && c.Id == vm.Def.CategoryId);
            SiteCard card = SiteCardOfRows(shelf, rows);
            if (card == null)
            {
                return;
            }
            CardPic pic = SitePicture(card);
            vm.Drawn(pic == null ? null : CardPictureView.Still(pic, 360d, 300d));
            vm.Cover = false;
            vm.Glyph = "";
            vm.Line2 = SiteLibrary.Line2(card);
            vm.Marks = new List<MarkVM>();
            // Only a positive, non-NaN height is stored. A card without Num["height"] fails any
            // selected height band, because Answers returns false when the number key is missing.
            double height = SiteLibrary.Height(card);
            if (!double.IsNaN(height) && height > 0d)
            {
                vm.Num["height"] = height;
                vm.Marks.Add(MarkVM.Word(MadeUnits.Box(height), B("HnEdge2"), "height"));
            }
            // Site facet values overwrite any entry Describe made under the same key.
            foreach (KeyValuePair<string, string[]> facet in SiteLibrary.Facets(card))
            {
                vm.Facets[facet.Key] = facet.Value;
            }
            string[] retains;
            // Enumerable.Contains on the string array compares ordinally, so only the exact casing
            // "Holds Soil" earns the mark.
            if (vm.Facets.TryGetValue("retains", out retains) && retains.Contains("Holds Soil"))
            {
                vm.Marks.Add(MarkVM.Word("Holds Soil", B("HnEdge2"), "retains"));
            }
            Haystack(vm, new[] { vm.Line2, vm.Def.Description ?? "" });
        }

        /// <summary>
        /// Adds the six site facets. Each chip option uses one word as both its value and its
        /// label. Height bands pair HeightWords[i] with HeightBands[i], so HeightBands must have at
        /// least as many entries, each holding a low and a high bound. The Range facet reads
        /// vm.Num["height"], and Answers keeps low &lt;= value &lt; high. A height equal to a
        /// band's upper bound therefore falls into the next band.
        /// </summary>
        private void SiteProfile()
        {
            Func<string[], FacetOpt[]> opts = words => words.Select(x => O(x, x)).ToArray();
            _facets.Add(Chips("builtof", "Built Of", "built of: ", opts(SiteLibrary.BuiltOfWords)));
            List<FacetOpt> bands = new List<FacetOpt>();
            for (int i = 0; i < SiteLibrary.HeightWords.Length; i++)
            {
                bands.Add(Band(SiteLibrary.HeightWords[i], SiteLibrary.HeightWords[i], SiteLibrary.HeightBands[i][0], SiteLibrary.HeightBands[i][1]));
            }
            _facets.Add(Range("height", "Height", "height: ", "height", bands.ToArray()));
            _facets.Add(Chips("finish", "Finish", "finish: ", opts(SiteLibrary.FinishWords)));
            _facets.Add(Chips("ontop", "On Top", "on top: ", opts(WallVals.TopWords)));
            _facets.Add(Chips("retains", "Retains", "", opts(new[] { "Holds Soil", "Free-Standing" })));
            _facets.Add(Chips("load", "Load Class", "load: ", opts(ChannelVals.Loads)));
        }

        /// <summary>
        /// Adds the new-type button. When exactly one shelf is picked and its head has a card, this
        /// is a single direct button for that head. Otherwise it is a dropdown listing every entry
        /// of SiteLibrary.NewTypeMenu.
        /// </summary>
        private void SiteNewType()
        {
            List<Category> shelves = SubCats();
            string picked = PickedCatId();
            Category pickedShelf = picked == null ? null : shelves.FirstOrDefault(c => c.Id == picked);
            string pickedHead = Libraries.SiteHeadOfShelf(pickedShelf);
            // Resolves a head to the first shelf carrying it and falls back to the root id when no
            // shelf matches. Without an AddToLibraryRequested handler it only shows a message.
            Action<string> open = head =>
            {
                if (AddToLibraryRequested == null)
                {
                    Say("The library's ＋ runs from the palette — this window was opened without it.", true);
                    return;
                }
                Category shelf = shelves.FirstOrDefault(c => Libraries.SiteHeadOfShelf(c) == head);
                try
                {
                    AddToLibraryRequested(shelf != null ? shelf.Id : _rootId);
                }
                catch (Exception ex)
                {
                    Fault.Note("LibraryFinder — the Site Elements card did not open", ex);
                    Say("Could not open it: " + ex.Message, true);
                }
            };
            Button button;
            if (pickedShelf != null && SiteDoors.CardOfHead(pickedHead).Length > 0)
            {
                button = Hn.Btn(this, SiteDoors.LibraryAct(pickedHead), () => open(pickedHead));
                button.ToolTip = SiteDoors.LibraryActTip(pickedHead);
            }
            else
            {
                ContextMenu menu = new ContextMenu();
                Button menuButton = null;
                // The click lambda captures menuButton, which is assigned before any click can
                // run.
                menuButton = Hn.Btn(this, "＋ New Type ▾", () =>
                {
                    menu.PlacementTarget = menuButton;
                    menu.Placement = PlacementMode.Top;
                    menu.IsOpen = true;
                });
                button = menuButton;
                button.ToolTip = "A new type enters the library on its shelf, on its card: nothing is written before Save and no project is involved.";
                foreach (string entry in SiteLibrary.NewTypeMenu)
                {
                    string head = SiteLibrary.HeadOfMenu(entry);
                    MenuItem item = new MenuItem
                    {
                        Header = "＋ " + entry + "…",
                        ToolTip = SiteDoors.LibraryActTip(head)
                    };
                    item.Click += (s, e) => open(head);
                    menu.Items.Add(item);
                }
            }
            button.MinWidth = ShotH;
            button.Margin = new Thickness(0d, 0d, 6d, 0d);
            ActHost.Children.Add(button);
        }

        /// <summary>
        /// Builds a project id plus item count marker, for example "abc|3" for project "abc" with
        /// three job items. Any failure yields "?".
        /// </summary>
        private string JobMark()
        {
            try
            {
                HashSet<string> items = Db.GetJobItems();
                string projectId = Db.CurrentProjectId();
                int count = items == null ? 0 : items.Count;
                return projectId + "|" + count.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Compares the current card stamp and job mark with those saved at the end of the last
        /// successful Build.
        /// </summary>
        internal bool ChangedSinceBuilt()
        {
            return Db.CardStamp != _builtStamp || JobMark() != _builtJob;
        }

        /// <summary>
        /// FindResource throws when the key is missing, so every key passed here must exist in the
        /// window's resources.
        /// </summary>
        private Brush B(string key)
        {
            return (Brush)FindResource(key);
        }

        private void Say(string s)
        {
            Say(s, false);
        }

        private void Say(string s, bool bad)
        {
            Say(s, bad, false);
        }

        /// <summary>
        /// Shows a message in the footer with a green dot, or an amber dot when bad is true.
        /// </summary>
        private void Say(string s, bool bad, bool go)
        {
            // Build writes its own footer only while _said is null, so once any message has been
            // said it stays until replaced.
            _said = s;
            if (FootLine != null)
            {
                FootLine.Text = s ?? "";
            }
            if (StateDot != null)
            {
                StateDot.Fill = B(bad ? "HnAmber" : "HnOk");
            }
            if (GoBtn != null)
            {
                // The Go button shows only when asked for and a ShowProjectItemsRequested handler
                // is attached.
                GoBtn.Visibility = go && ShowProjectItemsRequested != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Failures from the handler are logged and reported in the footer instead of escaping the
        /// click.
        /// </summary>
        private void Go_Click(object sender, RoutedEventArgs e)
        {
            if (ShowProjectItemsRequested == null)
            {
                return;
            }
            try
            {
                ShowProjectItemsRequested();
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryFinder — Project Items did not open", ex);
                Say("Project Items did not open: " + ex.Message, true);
            }
        }

        private void Merge_Click(object sender, RoutedEventArgs e)
        {
            // A merge needs an attached project library. Without a MergeRequested handler the
            // click does nothing.
            if (!ProjectLibrary.IsOpen)
            {
                Say("No project library file is attached — attach one from Projects, then merge it here.", true);
                return;
            }
            if (MergeRequested == null)
            {
                return;
            }
            try
            {
                MergeRequested();
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryFinder — the merge did not open", ex);
                Say("The merge did not open: " + ex.Message, true);
            }
        }

        /// <summary>
        /// The category facet stores names, not ids, so this maps them back to direct
        /// sub-categories in shelf order. Two shelves with the same name both match, and a null
        /// name matches "".
        /// </summary>
        private List<Category> PickedCats()
        {
            HashSet<string> sel;
            if (!_sel.TryGetValue(CatFacet, out sel) || sel.Count == 0)
            {
                return new List<Category>();
            }
            return SubCats().Where(c => sel.Contains(c.Name ?? "")).ToList();
        }

        /// <summary>
        /// Returns an id only when exactly one category is picked. With none or several it returns
        /// null.
        /// </summary>
        private string PickedCatId()
        {
            List<Category> picked = PickedCats();
            if (picked.Count != 1)
            {
                return null;
            }
            return picked[0].Id;
        }

        /// <summary>
        /// Replaces the category selection with a single name, or clears it when c is null. The
        /// family is set only for hard, non-site roots, and stays unchanged for other kinds when c
        /// is non-null.
        /// </summary>
        private void PickCategory(Category c)
        {
            HashSet<string> sel = Sel(CatFacet);
            sel.Clear();
            if (c == null)
            {
                _fam = null;
                return;
            }
            sel.Add(c.Name ?? "");
            if (IsHard() && !IsSite())
            {
                _fam = FamilyOf(c.Name);
            }
        }

        /// <summary>
        /// Produces the heading text. For a hard family "Paving" with one picked category "Setts"
        /// in it, the result is "Paving › Setts". With zero or several family matches it is just
        /// "Paving". Outside families the result is a single name, a count such as "3 categories",
        /// "All " plus Cap of the noun, or "All Site Elements" for site roots.
        /// </summary>
        private string HeadPath()
        {
            List<Category> picked = PickedCats();
            if (IsHard() && !IsSite() && !string.IsNullOrEmpty(_fam))
            {
                List<Category> inFamily = picked.Where(c => string.Equals(FamilyOf(c.Name), _fam, StringComparison.OrdinalIgnoreCase)).ToList();
                if (inFamily.Count != 1)
                {
                    return _fam;
                }
                return _fam + " › " + inFamily[0].Name;
            }
            if (picked.Count == 1)
            {
                return picked[0].Name;
            }
            if (picked.Count > 1)
            {
                return picked.Count.ToString() + " categories";
            }
            if (!IsSite())
            {
                return "All " + Cap(Noun());
            }
            return "All Site Elements";
        }

        private string RootName()
        {
            Category root = _cats.FirstOrDefault(c => c != null && c.Id == _rootId);
            if (root != null)
            {
                return root.Name;
            }
            return "Library";
        }

        /// <summary>
        /// Any domain other than "hard" from Domain.FromRoot is returned as is. "hard" is kept only
        /// when the lowercased root name contains "hard" or is a site root, otherwise the kind is
        /// "other".
        /// </summary>
        private string Kind()
        {
            string name = (RootName() ?? "").ToLowerInvariant();
            string domain = Domain.FromRoot(name);
            if (domain != "hard")
            {
                return domain;
            }
            if (!name.Contains("hard") && !Libraries.IsSiteRoot(name))
            {
                return "other";
            }
            return "hard";
        }

        private bool IsSetsRoot()
        {
            return string.Equals((RootName() ?? "").Trim(), "Sets", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSoft()
        {
            return Kind() == "soft";
        }

        private bool IsHard()
        {
            return Kind() == "hard";
        }

        /// <summary>
        /// Checks the root name directly rather than Kind, and Noun and NounSingular test it before
        /// the kind.
        /// </summary>
        private bool IsSite()
        {
            return Libraries.IsSiteRoot(RootName());
        }

        private bool IsLighting()
        {
            return Kind() == "light";
        }

        private bool IsFurn()
        {
            return Kind() == "furn";
        }

        private string Noun()
        {
            if (IsSite())
            {
                return "types";
            }
            switch (Kind())
            {
                case "soft":
                    return "plants";
                case "light":
                    return "fittings";
                case "furn":
                    return "pieces";
                case "hard":
                    return "materials";
                default:
                    return "items";
            }
        }

        private string NounSingular()
        {
            if (IsSite())
            {
                return "type";
            }
            switch (Kind())
            {
                case "soft":
                    return "plant";
                case "light":
                    return "fitting";
                case "furn":
                    return "piece";
                case "hard":
                    return "material";
                default:
                    return "item";
            }
        }

        /// <summary>
        /// Returns a category's immediate parent id, or its own id when it has no parent. Build
        /// keeps a block only when this equals _rootId.
        /// </summary>
        private string RootIdOf(string categoryId)
        {
            Category cat = _cats.FirstOrDefault(x => x != null && x.Id == categoryId);
            if (cat == null)
            {
                return null;
            }
            if (cat.ParentId != null)
            {
                return cat.ParentId;
            }
            return cat.Id;
        }

        private string CatNameOf(string categoryId)
        {
            Category cat = _cats.FirstOrDefault(x => x != null && x.Id == categoryId);
            if (cat != null)
            {
                return cat.Name;
            }
            return "(uncategorised)";
        }

        /// <summary>
        /// Direct children of the root, ordered by Sort and then by name, case-insensitively.
        /// </summary>
        private List<Category> SubCats()
        {
            return _cats
                .Where(c => c != null && c.ParentId == _rootId)
                .OrderBy(c => c.Sort)
                .ThenBy(c => c.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Rebuilds everything from the database. Each read is guarded and degrades on failure: an
        /// empty job set, no counts, no code or size rows. Step timings are collected like "reads
        /// 12 · cards 40 · " into LastBuildSteps. An exception in the later steps is logged and
        /// leaves the window partly built, without updating the build stamps.
        /// </summary>
        internal void Build()
        {
            StringBuilder steps = new StringBuilder();
            Stopwatch sw = Stopwatch.StartNew();
            Action<string> step = what =>
            {
                steps.Append(what).Append(' ').Append(sw.ElapsedMilliseconds).Append(" · ");
                sw.Restart();
            };
            try
            {
                HashSet<string> onJob;
                try
                {
                    onJob = Db.GetJobItems();
                }
                catch (Exception ex)
                {
                    Fault.Note("LibraryFinder — the project's list could not be read", ex);
                    onJob = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                Dictionary<string, int> counts = null;
                try
                {
                    counts = IsLighting() ? Db.GetLightVariantCounts() : Db.GetVariantCounts();
                }
                catch (Exception ex)
                {
                    Fault.Note("LibraryFinder — the counts are not shown", ex);
                }
                // The root plus its direct children, the only categories whose blocks are read.
                HashSet<string> catIds = new HashSet<string>(
                    _cats.Where(c => c != null && (c.Id == _rootId || c.ParentId == _rootId)).Select(c => c.Id),
                    StringComparer.OrdinalIgnoreCase);
                // Both are cleared first so rows from an earlier build never linger. At most one
                // is refilled, depending on the kind.
                _vars = null;
                _sizes = null;
                if (IsLighting())
                {
                    try
                    {
                        _vars = Db.AllLightVariantsByCard();
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("LibraryFinder — code rows not read", ex);
                    }
                }
                else if (IsHard() || IsFurn())
                {
                    try
                    {
                        _sizes = Db.BlockSizesByCardIn(catIds);
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("LibraryFinder — size rows not read", ex);
                    }
                }
                // Cleared so that DescribeSite reloads site rows for this build.
                _siteRows = null;
                step("reads");

                List<CardVM> cards = new List<CardVM>();
                foreach (BlockDef def in Db.GetBlocksIn(catIds))
                {
                    if (def == null || RootIdOf(def.CategoryId) != _rootId)
                    {
                        continue;
                    }
                    int count = 0;
                    if (counts != null)
                    {
                        // TryGetValue leaves count at 0 when a card has no entry.
                        counts.TryGetValue(def.Id, out count);
                    }
                    string catName = CatNameOf(def.CategoryId);
                    Dictionary<string, string> props = null;
                    try
                    {
                        // A failed read passes null props to Describe.
                        props = Db.GetBlockProps(def.Id);
                    }
                    catch
                    {
                    }
                    // The count pill shows only for lighting and furniture cards with a positive
                    // count. One code reads "1 code" and three sizes read "3 sizes".
                    bool showCount = count > 0 && (IsLighting() || IsFurn());
                    string plural = count == 1 ? "" : "s";
                    bool isOnJob = onJob.Contains(def.Id);
                    CardVM vm = new CardVM
                    {
                        Def = def,
                        Name = def.Name,
                        CatName = catName,
                        CatLine = catName,
                        Glyph = string.IsNullOrEmpty(def.Name) ? "?" : def.Name.Substring(0, 1),
                        Pill = showCount ? count.ToString() + (IsLighting() ? " code" : " size") + plural : "",
                        PillTip = count.ToString() + (IsLighting() ? " article code" : " size") + plural + " on this card",
                        PillVis = showCount ? Visibility.Visible : Visibility.Collapsed,
                        OnJob = isOnJob,
                        Picked = _picked.Contains(def.Id),
                        CanEdit = _changeFrom == null,
                        TileW = TileW,
                        ShotH = ShotH,
                        Tip = def.Name + (isOnJob ? "  ·  already on this project" : "") + "\nClick to pick it · double-click opens its card"
                    };
                    // Always set, to 0 when no count is known, so sorts keyed on "codes" find a
                    // value on every card.
                    vm.Num["codes"] = count;
                    Describe(vm, props);
                    if (IsSite())
                    {
                        DescribeSite(vm);
                    }
                    cards.Add(vm);
                }
                // Name order is the base order. Results re-sorts only when a valid sort comparison
                // is chosen.
                cards.Sort((x, y) => string.Compare(x.Name ?? "", y.Name ?? "", StringComparison.OrdinalIgnoreCase));
                _all = cards;
                step("cards");

                // The profile must exist before CountFacets counts its options, and the facet
                // controls are built after the counts they display.
                BuildProfile();
                CountFacets();
                step("profile");
                BuildSortSeg();
                BuildFacets();
                step("facets");
                Refresh(true);
                step("refresh");
                BuildActs();
                if (_said == null)
                {
                    Say(Foot());
                }
                step("acts");
                // Stamps are recorded last, so only a build that reaches this point counts as
                // current.
                _builtAt = DateTime.UtcNow;
                _builtStamp = Db.CardStamp;
                _builtJob = JobMark();
                LastBuildSteps = steps.ToString();
            }
            catch (Exception ex)
            {
                Fault.Note("LibraryFinder.Build — the window opens partly built", ex);
            }
        }

        /// <summary>
        /// Reads the leading run of digits, dots and commas, with commas turned into dots. "2,5kw"
        /// gives 2.5. "1.200,5" becomes "1.200.5", which does not parse and gives 0. Text that
        /// starts with any other character also gives 0.
        /// </summary>
        private static double Number(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return 0d;
            }
            string digits = new string(s
                .TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',')
                .Select(c => c == ',' ? '.' : c)
                .ToArray());
            double value;
            if (!double.TryParse(digits, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return 0d;
            }
            return value;
        }

        /// <summary>
        /// Every space-separated word of the lowercased query must match, so the words combine with
        /// AND. A word like "&gt;40w" or "&lt;60" compares the card's Watts, and cards with no
        /// positive wattage fail it. If the number reads as 0, as in "&gt;w", the whole word is
        /// matched as plain text instead. Plain words are matched ordinally and case-sensitively
        /// against Hay, so lowercased words find only lowercase text there.
        /// </summary>
        private bool PassesSearch(CardVM c)
        {
            string text = SearchBox != null ? SearchBox.Text ?? "" : "";
            string query = text.Trim().ToLowerInvariant();
            if (query.Length == 0)
            {
                return true;
            }
            foreach (string word in query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if ((word[0] == '>' || word[0] == '<') && word.Length > 1)
                {
                    double limit = Number(word.Substring(1).TrimEnd('w'));
                    if (limit > 0d)
                    {
                        if (c.Watts <= 0d)
                        {
                            return false;
                        }
                        if (word[0] == '>' && !(c.Watts > limit))
                        {
                            return false;
                        }
                        if (word[0] == '<' && !(c.Watts < limit))
                        {
                            return false;
                        }
                        continue;
                    }
                }
                if ((c.Hay ?? "").IndexOf(word, StringComparison.Ordinal) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the facet's selection set, creating and storing an empty case-insensitive one
        /// when none exists.
        /// </summary>
        private HashSet<string> Sel(string id)
        {
            HashSet<string> sel;
            if (!_sel.TryGetValue(id, out sel))
            {
                _sel[id] = sel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            return sel;
        }

        /// <summary>
        /// With all set, every selected value must appear among the card's values, compared
        /// case-insensitively. Otherwise one shared value is enough, using sel's own comparer. A
        /// card with no values for the facet never matches.
        /// </summary>
        private static bool Overlaps(CardVM vm, string id, HashSet<string> sel, bool all)
        {
            string[] values;
            if (!vm.Facets.TryGetValue(id, out values) || values == null)
            {
                return false;
            }
            if (all)
            {
                foreach (string s in sel)
                {
                    if (!values.Any(v => string.Equals(v, s, StringComparison.OrdinalIgnoreCase)))
                    {
                        return false;
                    }
                }
                return true;
            }
            foreach (string v in values)
            {
                if (sel.Contains(v))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A facet's own Test takes precedence. For a range facet only the first value in the set
        /// is used. A value that names no band passes every card, and a card without the number
        /// fails.
        /// </summary>
        private bool Answers(FacetDef f, CardVM vm, HashSet<string> sel)
        {
            if (f.Test != null)
            {
                return f.Test(vm, sel);
            }
            if (f.Kind == FacetKind.Range)
            {
                string want = sel.FirstOrDefault();
                FacetOpt band = f.Opts.FirstOrDefault(o => string.Equals(o.V, want, StringComparison.OrdinalIgnoreCase));
                if (band == null)
                {
                    return true;
                }
                double value;
                if (string.IsNullOrEmpty(f.NumKey) || !vm.Num.TryGetValue(f.NumKey, out value))
                {
                    return false;
                }
                return value >= band.Lo && value < band.Hi;
            }
            return Overlaps(vm, f.Id, sel, f.All);
        }

        /// <summary>
        /// Size facets are skipped in this loop and checked together by PassesSizes at the end.
        /// Facets with nothing selected do not filter.
        /// </summary>
        private bool Passes(CardVM c)
        {
            if (!PassesSearch(c))
            {
                return false;
            }
            foreach (FacetDef f in _tests)
            {
                if (f.Id != null && f.Id.StartsWith(SizeFacetPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                HashSet<string> sel;
                if (_sel.TryGetValue(f.Id, out sel) && sel.Count != 0 && !Answers(f, c, sel))
                {
                    return false;
                }
            }
            return PassesSizes(c);
        }

        private List<CardVM> Results()
        {
            List<CardVM> list = _all.Where(Passes).ToList();
            // An out-of-range _sort, or a null comparison, keeps the filtered list in name order.
            if (_sort >= 0 && _sort < _sorts.Count && _sorts[_sort].Value != null)
            {
                list.Sort(_sorts[_sort].Value);
            }
            return list;
        }

        /// <summary>
        /// For each counted facet, counts every card that answers each option when that option
        /// alone is selected. Search and other facets are ignored, so the counts describe the whole
        /// library rather than the current results. The work grows with options times cards.
        /// </summary>
        private void CountFacets()
        {
            foreach (FacetDef f in _tests)
            {
                if (!f.Counted)
                {
                    continue;
                }
                foreach (FacetOpt opt in f.Opts)
                {
                    HashSet<string> one = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { opt.V };
                    int count = 0;
                    foreach (CardVM vm in _all)
                    {
                        if (Answers(f, vm, one))
                        {
                            count++;
                        }
                    }
                    opt.Count = count;
                }
            }
        }
    }
}
