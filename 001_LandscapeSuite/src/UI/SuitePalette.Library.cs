/*
 * Keeps the palette's library side in step with the database and its windows. ReloadLibrary is the
 * one full pass: it records the library stamp, rereads categories, items and the project's copies,
 * clears the picture and row caches, and rebinds the live tally, while EnsureLibraryFresh and
 * AfterActReload compare that stamp to decide between a full reload and a recount. Library finder
 * windows are kept one per root in _libWins and item cards one per item in _libCards, and each
 * window drops its own entry when it closes. The layers tab's door strings are parsed and routed
 * to standard pages or drawing commands, the laying run's hooks are pointed at Project Items, and
 * a fence run on a wall is started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Drawing.Kerbs;
using App = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // A fence drawn on a wall run — only a fence stands on a wall.
        private void DoFenceOnWall(BlockDef def, string variantKey)
        {
            if (LockedDoor("place")) return;
            // The guards run in order and any of them ends the call before a run begins;
            // GuardGuest may hand back null, which also stops here.
            def = GuardGuest(def);
            if (def == null) return;
            // Only one run of these three kinds may be live at a time, so a fence run is refused
            // while any of them is still picking.
            if (KerbOnWall.IsBusy || KerbEdgeRun.IsBusy || LinearPlacer.IsBusy)
            {
                Log("fence › finish the current run first.");
                return;
            }
            // The variant key is required because RunSort and KerbSpecOf below both read it.
            if (string.IsNullOrEmpty(variantKey))
            {
                ItemsSay("Pick a variant to draw the fence.", true);
                return;
            }
            // Only a fence stands on a wall.
            if (!string.Equals(HardKind.RunSort(def.Id, variantKey), "Fence", StringComparison.OrdinalIgnoreCase))
            {
                ItemsSay("On a Wall: only a fence stands on a wall — draw this Along a Path or Round an Edge", true);
                return;
            }
            // The layer is resolved once, so the run and the closing log line name the same layer.
            string run = LayerFor(def, "Runs");
            KerbRun.FenceStart(def.Id, variantKey);
            var ask = new KerbEdgeRun.Ask
            {
                Item = def,
                VariantKey = variantKey,
                Sym = LinearSymOf(def, false),
                Layer = run,
                Spec = KerbSpecOf(def, variantKey)
            };
            Log("fence › " + def.Name + " · " + ProjectItemsWindow.VariantWords(variantKey)
                + " — On a Wall: pick the wall run it stands on…");
            // The callback gets the count drawn and their total length. RoadSay runs at once,
            // while the log and the coverage refresh are queued onto the palette's dispatcher.
            KerbOnWall.Pick(ask, (made, len) =>
            {
                PlacingRun.RoadSay(made, len);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // With made 0 only "nothing drawn" is logged; otherwise the length is
                    // converted by BillUnits and written with up to two decimals, followed by its
                    // unit word.
                    Log(made > 0
                        ? "fence › " + made + " fence(s) on a wall · " + BillUnits.Said(BillUnits.Len(len), "0.##", BillUnits.LenWord()) + " on " + run + "."
                        : "fence › nothing drawn.");
                    RefreshCoverage(true);
                }));
            });
        }

        // The layers tab's doors: "layers:act:path|extra". Each either opens a
        // page of the standard or runs its command on the active drawing.
        private void LayersDoor(string door)
        {
            try
            {
                // The first seven characters are cut off, and the rest is split at its first colon
                // into act and tail, then the tail at its first bar into path and extra. For
                // example "layers:show:site.dwg|trees" gives act "show", path "site.dwg" and extra
                // "trees". With no colon the whole rest is the act and the tail is empty; with no
                // bar extra stays null. Later colons stay in the tail, so a drive letter in the
                // path survives.
                string rest = door.Substring("layers:".Length);
                int colon = rest.IndexOf(':');
                string act = colon < 0 ? rest : rest.Substring(0, colon);
                string tail = colon < 0 ? "" : rest.Substring(colon + 1);
                string path = tail;
                string extra = null;
                int bar = tail.IndexOf('|');
                if (bar >= 0)
                {
                    path = tail.Substring(0, bar);
                    extra = tail.Substring(bar + 1);
                }
                // An act that matches no case does nothing; the health reload below still runs.
                switch (act)
                {
                    case "show":
                        RunWhenActive(path, "Show", () => LayerShow.Show(extra));
                        break;
                    case "book": ShowStandard(0, StandardBook.BareLayer(extra)); break;
                    case "pens": ShowStandard(1, null); break;
                    case "import": ShowStandard(0, null, import: true); break;
                    case "looks": ShowStandard(2, null); break;
                    case "fix":
                        RunWhenActive(path, "Bring to Standard", "LSLAYERFIX",
                            () => LayerActsUi.AskAndBring(null)); break;
                    case "put":
                        RunWhenActive(path, "Put Them on Their Layer", "LSLAYERPUT",
                            () => LayerActsUi.Put()); break;
                    case "thaw":
                        RunWhenActive(path, "Show the Hidden Ones", "LSLAYERSHOW",
                            () => LayerActsUi.ShowHidden(null)); break;
                    case "anno":
                        RunWhenActive(path, "Write the Annotation Styles", "LSANNOFIX",
                            () => AnnoStandardWriter.BringActive()); break;
                    case "annoshow":
                        RunWhenActive(path, "Show", () => TellHealthFoot(AnnoShow.Show())); break;
                    case "annopage": ShowStandard(3, null); break;
                    case "std":
                        RunWhenActive(path, "Bring This Drawing to Standard", "LSSTANDARDFIX",
                            () => LayerActsUi.BringAll(null)); break;
                    case "page": LayersPageDoor(path, extra); break;
                    case "tab": RunWhenActive(path, "Show", () => LayoutTabDoor(extra)); break;
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the layers door did not act: " + door, ex); }
            // Health is reloaded after every door, whether it acted, failed or matched nothing,
            // and a failure there is swallowed.
            try { LoadHealth(); } catch { }
        }

        /// <summary>Layout tab: switch the drawing's current tab by a queued
        /// command; a layout that is gone is said so.</summary>
        private void LayoutTabDoor(string layout)
        {
            // Nothing is sent when there is no active drawing or no layout name.
            Document doc = App.DocumentManager.MdiActiveDocument;
            if (doc == null || string.IsNullOrEmpty(layout)) return;
            // Double quotes and backslashes are removed so the name sits inside the LISP string
            // literals without ending them; a name like Sheet "A" is sent as Sheet A.
            string name = layout.Replace("\"", "").Replace("\\", "");
            QueuedCommand.Mark();
            // The LISP compares the upper-cased name with the upper-cased layout list, so the
            // match ignores case; it sets CTAB on a match and otherwise prints the prefixed "no
            // longer in this drawing" line.
            doc.SendStringToExecute(
                "(if (member (strcase \"" + name + "\") (mapcar (quote strcase) (layoutlist))) "
                + "(setvar \"CTAB\" \"" + name + "\") "
                + "(princ \"\\n" + Brand.LinePrefix + " Layout " + name + " is no longer in this drawing.\")) (princ) ",
                true, false, false);
            // The queued string runs only when AutoCAD takes it, so this message is written before
            // the tab actually changes, and it shows the name as given, quotes included.
            TellHealthFoot("Layout " + layout + " is in front · Set the Page Setup puts the office's table on it; one Ctrl+Z.");
        }

        // Page tab: set a layout's Page Setup.
        private void LayersPageDoor(string path, string layout)
        {
            RunWhenActive(path, "Set the Page Setup", "LSPAGESETUP",
                () => PageSetupAct.Set(layout));
        }

        // Opens Project Items and hands it on once it is loaded.
        private void ItemsForLaying(Action<ProjectItemsWindow> then)
        {
            // ShowProjectItems is expected to leave the window in _items; if it is still null, the
            // callback is dropped.
            ShowProjectItems();
            var w = _items;
            if (w == null) return;
            // A failure inside the callback is noted, not thrown back into the caller.
            Action go = () => { try { then(w); } catch (Exception ex) { Fault.Note("SuitePalette — Project Items did not open for the laying run", ex); } };
            if (w.IsLoaded) go();
            else
            {
                // The handler removes itself before it runs, so a later Loaded event on the same
                // window does not repeat the hand-off.
                RoutedEventHandler once = null;
                once = (sender, e) =>
                {
                    w.Loaded -= once;
                    go();
                };
                w.Loaded += once;
            }
        }

        // The laying run's hooks into the palette's windows.
        internal void InstallLaying()
        {
            // Every hook catches its own failure and notes it, so nothing thrown here reaches the
            // laying run that calls it.
            LayingHooks.PickBand = (forWhat, take) =>
            {
                try { ItemsForLaying((w) => w.PickForLaying(forWhat, take)); }
                catch (Exception ex) { Fault.Note("SuitePalette — Project Items did not open for the laying run", ex); }
            };
            LayingHooks.PickBandOn = (forWhat, blockId, vk, take) =>
            {
                try
                {
                    // An empty block id passes a null item on to the pick, not a lookup result.
                    BlockDef d = string.IsNullOrEmpty(blockId) ? null : Db.BlockJobFirst(blockId);
                    ItemsForLaying((w) => w.PickBandForLaying(forWhat, d, vk, take));
                }
                catch (Exception ex) { Fault.Note("SuitePalette — Project Items did not open for the laying run's band", ex); }
            };
            LayingHooks.PickPlant = (forWhat, take) =>
            {
                try { ItemsForLaying((w) => w.PickPlantForLaying(forWhat, take)); }
                catch (Exception ex) { Fault.Note("SuitePalette — Project Items did not open for the shape's planting", ex); }
            };
            LayingHooks.PickItem = (forWhat, blockId, vk, take) =>
            {
                try
                {
                    BlockDef a = string.IsNullOrEmpty(blockId) ? null : Db.BlockJobFirst(blockId);
                    ItemsForLaying((w) => w.PickAreaItemForLaying(forWhat, a, vk, take));
                }
                catch (Exception ex) { Fault.Note("SuitePalette — Project Items did not open on the laying run's item", ex); }
            };
            // Project Items on the run's item.
            LayingHooks.ShowItem = (blockId, vk) =>
            {
                try
                {
                    BlockDef def = Db.BlockJobFirst(blockId);
                    ShowProjectItems(def);
                }
                catch (Exception ex) { Fault.Note("SuitePalette — the laying run's item was not shown", ex); }
            };
            // New Variant of the run's item — its Variant Card.
            LayingHooks.NewVariant = (blockId) =>
            {
                try
                {
                    BlockDef def = Db.BlockJobFirst(blockId);
                    if (def != null) OpenNewVariantCard(def);
                }
                catch (Exception ex) { Fault.Note("SuitePalette — the Variant Card did not open for the laying run", ex); }
            };
            // The hard library's root.
            LayingHooks.OpenLibrary = () =>
            {
                // The hard library is the parentless category whose name Domain.FromRoot maps to
                // "hard"; when there is none, a null id is passed on and the string overload of
                // ShowLibraryRoot handles it.
                try { var hard = Db.GetCategoriesFlat().FirstOrDefault(c => c.ParentId == null && Domain.FromRoot(c.Name) == "hard"); ShowLibraryRoot(hard != null ? hard.Id : null); }
                catch (Exception ex) { Fault.Note("SuitePalette — the library did not open for the laying run", ex); }
            };
            // Both run hooks do nothing while Project Items is not open; the end hook also
            // refreshes its list.
            LayingHooks.RunStarted = () => { var w = _items; if (w != null) w.LayRunStarted(); };
            LayingHooks.RunEnded = () =>
            {
                var w = _items;
                if (w != null) { w.LayRunEnded(); ProjectItemsRefresh(); }
            };
        }

        // Closes every open library window.
        internal void CloseLibraryWindows()
        {
            // The windows are copied out and the dictionary is emptied before any close, so each
            // Closed handler finds no entry to remove and the dictionary is not changed while it
            // is being walked.
            var open = new List<LibraryFinderWindow>(_libWins.Values);
            _libWins.Clear();
            foreach (var w in open)
                try { if (w != null && w.IsLoaded) w.Close(); } catch { }
        }

        // Back-compat seam: a root NAME (the legacy "construction" / "cropping" / "hard")
        // resolves to that root's categories.
        internal void ShowLibrary(string rootPrefix)
        {
            // A root is first matched by Libraries.OfRoot equalling the given name; failing that,
            // by the root's lower-cased name starting with it. A null name counts as empty, and an
            // empty name passes StartsWith for any root, so the first parentless category is
            // taken.
            var root = _cats.FirstOrDefault(c => c != null && c.ParentId == null
                && Libraries.OfRoot(c.Name) == (rootPrefix ?? ""))
                ?? _cats.FirstOrDefault(c => c != null && c.ParentId == null
                && (c.Name ?? "").ToLowerInvariant().StartsWith(rootPrefix ?? ""));
            if (root == null) { Log("library › no \"" + rootPrefix + "\" library in this database."); return; }
            ShowLibraryRoot(root);
        }

        // One open window per library root. Reopening one root raises that root's
        // window; a closed one is rebuilt next time.
        internal void ShowLibraryRoot(string rootId)
        {
            // Roots are looked up in the palette's cached _cats, so a root added since the last
            // reload is reported as absent.
            var root = _cats.FirstOrDefault(c => c != null && c.Id == rootId);
            if (root == null) { Log("library › that library is not in this database."); return; }
            ShowLibraryRoot(root);
        }

        private LibraryFinderWindow ShowLibraryRoot(Category root) => ShowLibraryRoot(root, null);

        /// <summary>
        /// A loaded window already open for this root is reused. It is rebuilt, or handed to before
        /// when one is given instead of being rebuilt, and then activated. A new window is
        /// registered before it is shown.
        /// </summary>
        private LibraryFinderWindow ShowLibraryRoot(Category root, Action<LibraryFinderWindow> before)
        {
            try
            {
                if (_libWins.TryGetValue(root.Id, out var open) && open != null && open.IsLoaded)
                {
                    if (before != null) before(open); else open.Build();
                    open.Activate();
                    return open;
                }
                var win = new LibraryFinderWindow(Db.Library.Categories(), root.Id);
                _libWins[root.Id] = win;
                win.Closed += (s, e) =>
                {
                    // The entry is removed only if it still holds this window, so a newer window
                    // opened for the same root is not dropped when an old one closes.
                    if (_libWins.TryGetValue(root.Id, out var cur) && cur == win) _libWins.Remove(root.Id);
                };
                win.CategoriesChanged = () =>
                {
                    try { ReloadLibrary(); Log("library › categories changed in " + root.Name + "."); }
                    catch (Exception ex) { Log("library › " + ex.Message); }
                };
                win.AddToLibraryRequested = (catId) =>
                {
                    try
                    {
                        // A null category means the root itself. The editor is chosen in order:
                        // the plant dialog under softscape, the assembler under the furniture
                        // root, a category's own type card, and otherwise the plain item card.
                        string cid = catId ?? root.Id;
                        if (IsSoftscape(cid, SoftscapeRootId()))
                        {
                            var ew = PlantEditWindow.NewPlant(_cats, cid);
                            // The plant and assembler editors are modal; a cancel returns before
                            // any reload, so nothing is refreshed for an unsaved item.
                            if (ew.ShowDialog() != true) return;
                            ReloadLibrary(); Log("library › plant added to " + root.Name + ".");
                            ShowNewInFinder(win, ew.Result, true);
                            return;
                        }
                        if (Domain.FromRoot(Domain.RootName(cid, _cats)) == "furn")
                        {
                            // Furniture is added through the assembler's editor.
                            var fa = AssemblerWindow.NewPiece(_cats, cid);
                            if (fa.ShowDialog() != true || fa.Result == null) return;
                            ReloadLibrary(); Log("library › " + fa.Result.Name + " added to " + root.Name + ".");
                            ShowNewInFinder(win, fa.Result, false);
                            return;
                        }
                        if (TypePropertiesWindow.LibraryCardOf(cid).Length > 0)
                        {
                            // A category carrying its own card gets that card.
                            TypePropertiesWindow.NewLibrary(null, cid, SiteLibrarySaved(win));
                            return;
                        }
                        // The item card is modeless, so the reload and the reveal in the finder
                        // wait for its Saved callback.
                        var card = LibraryCardWindow.NewItem(_cats, cid);
                        card.Saved = (x) =>
                        {
                            ReloadLibrary(); Log("library › item added to " + root.Name + ".");
                            ShowNewInFinder(win, x, false);
                        };
                        card.Show();
                    }
                    catch (Exception ex) { Log("library › " + ex.Message); }
                };
                // Each refresh after adding to the project is guarded on its own, so one failing
                // still lets the rest run and the count get logged. A null id list is logged as 0.
                win.AddToProjectRequested = (ids) =>
                {
                    try
                    {
                        try { CountEngineProject.Forget(); } catch { }
                        RefreshSchedulesNow();
                        ProjectItemsRefresh();
                        try { var pj = Db.GetCurrentProject(); if (pj != null) RefreshNeeds(pj); } catch { }
                        try { LoadHealth(); } catch { }
                        Log("library › " + (ids == null ? 0 : ids.Count) + " added to the project's list.");
                    }
                    catch (Exception ex) { Log("library › " + ex.Message); }
                };
                win.ShowProjectItemsRequested = () => { ShowProjectItems(); };
                win.ShowCardRequested = (d) => { OpenLibraryCard(d, win); };
                if (before != null) before(win);
                win.Show();
                return win;
            }
            catch (Exception ex) { Fault.Note("SuitePalette.ShowLibrary", ex); Log("library › " + ex.Message); return null; }
        }

        // The type properties card where the category carries one, the plant card for a
        // plant, the item card for everything else. One card per item — a second click
        // raises the window already open.
        internal void OpenLibraryCard(BlockDef d, LibraryFinderWindow from = null)
        {
            // Items with no id get no card, since the id is the tracking key.
            if (d == null || string.IsNullOrEmpty(d.Id)) return;
            try
            {
                Window card;
                if (_libCards.TryGetValue(d.Id, out var open) && open != null && open.IsLoaded)
                {
                    // A card already open for this item is brought back from minimized and
                    // activated, not duplicated.
                    if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                    open.Activate();
                    return;
                }
                // When the category has its own card but OpenLibrary returns null, the code falls
                // through to the plant or item card.
                if (TypePropertiesWindow.LibraryCardOf(d.CategoryId).Length > 0)
                {
                    var tpw = TypePropertiesWindow.OpenLibrary(null, d, SiteLibrarySaved(from));
                    if (tpw != null) { TrackLibCard(d.Id, tpw); return; }
                }
                if (IsSoftscape(d.CategoryId, SoftscapeRootId()))
                {
                    var pw2 = new PlantCardWindow(d, Db.Library.Categories());
                    pw2.Saved = (x) => { ReloadLibrary(); RefreshSchedulesNow(); };
                    // The plant card's add-to-project link is wired only when a finder window
                    // opened it, and it checks that the window is still loaded when used.
                    if (from != null)
                        pw2.AddToProjectRequested = (x) => { if (x != null && from.IsLoaded) from.AddToProjectFromCard(x.Id); };
                    card = pw2;
                }
                else
                {
                    var lc = new LibraryCardWindow(d, Db.Library.Categories());
                    lc.Saved = (x) =>
                    {
                        ReloadLibrary(); RefreshSchedulesNow();
                        Log("library › " + (x != null ? x.Name : "item") + " saved.");
                    };
                    card = lc;
                }
                // The id is captured once so the Closed handler removes the same key it was stored
                // under, and only while the entry is still this card.
                string id = d.Id;
                _libCards[id] = card;
                card.Closed += (s, e) => { if (_libCards.TryGetValue(id, out var cur) && cur == card) _libCards.Remove(id); };
                card.Show();
            }
            catch (Exception ex) { Log("library card › " + ex.Message); }
        }

        // A type properties card is tracked too — one window per item.
        private void TrackLibCard(string id, Window card)
        {
            // Same rule as the other cards: one tracked window per item id, removed on close only
            // if still the tracked one.
            _libCards[id] = card;
            card.Closed += (s, e) => { if (_libCards.TryGetValue(id, out var cur) && cur == card) _libCards.Remove(id); };
        }

        /// <summary>
        /// The returned callback always reloads the library; the finder is rebuilt and moved to the
        /// saved item only while it is still loaded, and a null item is logged as "type".
        /// </summary>
        private Action<BlockDef> SiteLibrarySaved(LibraryFinderWindow from)
        {
            return (x) =>
            {
                ReloadLibrary();
                Log("library › " + (x == null ? "type" : x.Name) + " saved.");
                try
                {
                    if (from != null && from.IsLoaded)
                    {
                        from.Build();
                        if (x != null && !string.IsNullOrEmpty(x.Id)) from.ShowItem(x.Id);
                    }
                }
                catch (Exception ex) { Fault.Note("SuitePalette — the Site Elements Library did not follow the save", ex); }
            };
        }

        // The new item shown in its library window, and its card opened when asked.
        private void ShowNewInFinder(LibraryFinderWindow win, BlockDef made, bool openCard)
        {
            if (made == null || string.IsNullOrEmpty(made.Id)) return;
            try
            {
                if (win != null && win.IsLoaded)
                {
                    win.Build();
                    win.ShowItem(made.Id);
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the new item was not shown in its library", ex); }
            if (!openCard) return;
            // The card opens on the record reread from the database with the same id, falling back
            // to the object the editor returned. It opens even if showing it in the finder failed.
            var fresh = Db.GetAllBlocks().FirstOrDefault(b => b != null && b.Id == made.Id) ?? made;
            OpenLibraryCard(fresh, win);
        }

        // Reloads only when the library's stamp moved since this palette last read it.
        private void EnsureLibraryFresh()
        {
            try
            {
                // The _reloading check stops re-entry: ReloadLibrary calls CountBlocks and
                // CountCats, which call this method, while the reload is still under way.
                if (_reloading) return;
                if (_libStampAt == Db.LibraryStamp) return;
                ReloadLibrary();
            }
            catch { }
        }

        // After a placing act: a full reload when the library's stamp moved,
        // otherwise only the placed counts.
        private void AfterActReload()
        {
            // The stamp is compared once, and the same answer goes to NoteRunAct, the timing label
            // and the branch. A changed stamp means a full reload; otherwise only the placed
            // counts are recomputed.
            bool beat = !_reloading && _libStampAt != Db.LibraryStamp;
            NoteRunAct(beat);
            using (Perf.Watch(beat ? "after placing · the library reloaded" : "after placing · the counts only"))
            {
                if (beat) { EnsureLibraryFresh(); return; }
                try { _placedCounts = CountEngine.KeyCounts(); }
                catch { }
            }
        }

        internal void ReloadLibrary()
        {
            // The flag blocks nested reloads and is cleared in finally, so a throw cannot leave
            // later reloads shut out.
            if (_reloading) return;
            _reloading = true;
            try
            {
                // The stamp is taken before reading, so a change made while the reload runs leaves
                // the stamps unequal and triggers another reload next time.
                _libStampAt = Db.LibraryStamp;
                using (SwitchLog.Time("the hatch pool (EnsureGlobalHatches)")) { try { Db.EnsureGlobalHatches(); } catch { } }
                using (SwitchLog.Time("the categories and items read"))
                {
                    // The by-id cache is nulled so it is rebuilt from the new category list, not
                    // from the old one.
                    _cats = Db.GetCategoriesFlat(); _catByIdCache = null;
                    _blocks = Db.GetAllBlocks();
                }
                using (SwitchLog.Time("the project's copies read (GetJobBlocks)"))
                {
                    // Never fall back to the library: the project's bill and its
                    // counts are its own copies.
                    try { _jobCopies = Db.GetJobBlocks() ?? new List<BlockDef>(); }
                    catch (Exception ex) { Fault.Note("ReloadLibrary — the project's copies were not read; nothing is counted until the next reload (never the library, PIO1)", ex); _jobCopies = new List<BlockDef>(); }
                }
                using (SwitchLog.Time("the placed counts (CountEngine.KeyCounts)")) { try { _placedCounts = CountEngine.KeyCounts(); } catch { } }
                try { LandscapeSuite.Core.ScheduleBuilder.ClearColumnCache(); } catch { }
                try { ThumbnailService.ClearOverlayCache(); } catch { }
                _rowThumbs.Clear();
                PaperImages.Clear();
                _builtOf.Clear();
                // Start and Rebind are each called with fresh copies and guarded separately, so a
                // failure in one still lets the other run.
                using (SwitchLog.Time("the live tally rebound (LiveCount)")) { try { LiveCount.Start(CountBlocks(), CountCats()); } catch { } try { LiveCount.Rebind(CountBlocks(), CountCats()); } catch { } }
                using (SwitchLog.Time("the schedule marks (LoadScheduleMarks)")) { try { LoadScheduleMarks(); } catch { } }
                // Unlike the guarded steps, the steps from the picture check to the library line
                // have no try of their own (the picture check catches internally), so a throw
                // there goes to the outer catch and skips the delta map and the placed things.
                using (SwitchLog.Time("the symbol pictures checked (EnsureSymbolInkUpgrade)")) { EnsureSymbolInkUpgrade(); }
                SayIfPicturesRerooted();
                PaintLibraryLine();
                using (SwitchLog.Time("the delta map (RefreshDeltaMap)")) { try { RefreshDeltaMap(); } catch { } }
                using (SwitchLog.Time("the project's placed things (RefreshJobPlaced)")) { try { RefreshJobPlaced(); } catch { } }
            }
            catch (Exception ex) { Log("library › " + ex.Message); }
            finally { _reloading = false; }
        }

        // The symbols' thumbnails are re-rendered once per picture version; a
        // marker file records that the version ran and the older markers go.
        private void EnsureSymbolInkUpgrade()
        {
            try
            {
                // The pass is skipped while the library is reported as moved, and it runs only
                // until its marker file exists.
                if (!string.IsNullOrEmpty(Db.LibraryMoved)) return;
                string marker = Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v10");
                if (File.Exists(marker)) return;
                try
                {
                    // The older markers are deleted in one try, so the first delete that throws
                    // stops the ones after it.
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-ink.v1"));
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v1"));
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v2"));
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v3"));
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v4"));
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v5"));
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v6"));
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v7"));
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v8"));
                    File.Delete(Path.Combine(ThumbnailService.ThumbsDir, "sym-native.v9"));
                }
                catch { }
                int redone = 0;
                // Every symbol of every cached category with a source file on disk is re-rendered.
                // Slashes in the stored relative path become backslashes before it is joined to
                // the library root.
                foreach (var c in _cats)
                    foreach (var s in Db.GetCategorySymbols(c.Id))
                    {
                        if (string.IsNullOrEmpty(s.SourceRelPath)) continue;
                        string src = Path.Combine(Db.LibraryRoot, s.SourceRelPath.Replace('/', '\\'));
                        if (!File.Exists(src)) continue;
                        // The existing thumbnail's file name, without extension, is kept as the
                        // render name; a symbol without one gets a new "sym_" name.
                        string basis = string.IsNullOrEmpty(s.ThumbPath) ? "sym_" + Guid.NewGuid().ToString("N") : Path.GetFileNameWithoutExtension(s.ThumbPath);
                        string saved = ThumbnailService.RenderSymbolThumb(src, basis);
                        if (saved == null) continue;
                        // The symbol's record is written only when the render came back under a
                        // different path than the one stored.
                        if (saved != s.ThumbPath) Db.SetCategorySymbolThumb(s.Id, saved);
                        redone++;
                    }
                // The marker is written even when nothing was redone, so the pass does not repeat;
                // a throw earlier leaves no marker, and the pass runs again on the next reload.
                Directory.CreateDirectory(ThumbnailService.ThumbsDir);
                File.WriteAllText(marker, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                if (redone > 0) Log("symbols › re-rendered " + redone + " symbol thumbnail(s).");
            }
            catch { }
        }

        // The list a schedule row reads its quantity from — the project's own
        // copies, never the library.
        private List<BlockDef> CountBlocks()
        {
            EnsureLibraryFresh();
            // A copy is returned so callers cannot change the cached project list; it is empty
            // before the first reload.
            if (_jobCopies != null) return new List<BlockDef>(_jobCopies);
            return new List<BlockDef>();
        }

        // The library's categories, plus an open project's own categories the
        // library does not carry.
        private List<Category> CountCats()
        {
            EnsureLibraryFresh();
            // Without an open project library, or with one that has no categories, the cached list
            // itself is returned, not a copy.
            if (!ProjectLibrary.IsOpen || ProjectLibrary.Cats.Count == 0) return _cats;
            var have = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in _cats) if (c.Id != null) have.Add(c.Id);
            var all = new List<Category>(_cats);
            // Library categories come first and a project category is added only if its non-null
            // id is not already present. For example, library {A, B} and project {B, C} give {A,
            // B, C}.
            foreach (var c in ProjectLibrary.Cats)
                if (c.Id != null && !have.Contains(c.Id)) all.Add(c);
            return all;
        }
    }
}
