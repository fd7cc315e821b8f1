/*
 * Handles what the library finder does when it is used. Search and sort changes go through
 * Refresh, which recomputes the shown cards, splits them into rows sized to the grid's width, and
 * rebuilds the count line, chips, facets and action buttons. Clicking a card toggles its id in
 * _picked. BuildActs then offers one of two things: add the picked ids to the open project, or,
 * while ArmChange has set _changeFrom, swap that item for exactly one picked card through the
 * _onChange callback. Menu items and button actions log their own failures with Fault.Note, and
 * the change and add paths clear the pick state before rebuilding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The LibraryFinder: what happens when you use it.
    public partial class LibraryFinderWindow
    {
        // Shows one item: clears the filters, searches for its name and lights its
        // card, fading from full to nothing over about 5 s. Only one card is lit at a
        // time; a second call takes the light from the first.
        internal void ShowItem(string blockId)
        {
            // Any failure is only logged, so a bad id or a broken card never surfaces to the
            // caller.
            try
            {
                if (string.IsNullOrEmpty(blockId)) return;
                CardVM hit = null;
                // A linear scan by Def.Id where the first match wins; an empty or unknown id
                // returns without changing filters or lighting anything.
                foreach (CardVM v in _all) if (v != null && v.Def != null && v.Def.Id == blockId) { hit = v; break; }
                if (hit == null) return;

                // Clearing the selected filters and the family first means the search text alone
                // decides what is shown, so a chip cannot hide the card being shown.
                _sel.Clear(); _fam = null;
                // Setting the text raises Search_Changed, which refreshes when the window is
                // loaded; the explicit Refresh below also covers a window that is not loaded yet.
                SearchBox.Text = hit.Def.Name ?? "";
                Refresh(false);
                BuildActs();
                Activate();
                CardVM vm = hit;
                // Stopping the earlier fade keeps its ticks from touching the previous card or
                // clearing _litVm later.
                if (_litTimer != null) { _litTimer.Stop(); _litTimer = null; }
                if (_litVm != null) _litVm.Relight(0);   // not the one WE are about to show
                _litVm = vm;
                vm.Relight(1);
                // The fade is measured against the wall clock rather than by counting ticks, so
                // late ticks do not stretch it: 2.5 s in, f = 1 − 2.5/5 = 0.5, and at 80 ms a tick
                // the full fade takes about 62 ticks.
                DateTime t0 = DateTime.Now;
                var timer = new System.Windows.Threading.DispatcherTimer
                { Interval = TimeSpan.FromMilliseconds(80) };
                timer.Tick += (s, e) =>
                {
                    double f = 1.0 - (DateTime.Now - t0).TotalSeconds / 5.0;
                    // At the end the timer and lit card are cleared only if they still belong to
                    // this call, so state set by a newer ShowItem is left alone.
                    if (f <= 0) { timer.Stop(); if (_litTimer == timer) _litTimer = null; vm.Relight(0); if (ReferenceEquals(_litVm, vm)) _litVm = null; return; }
                    vm.Relight(f);
                };
                _litTimer = timer;
                timer.Start();
            }
            catch (Exception ex) { Fault.Note("LibraryFinder.ShowItem", ex); }
        }

        // Everything follows from the filters.
        private void Refresh(bool keepScroll)
        {
            try
            {
                // The shelf is synced before Results() runs; Layout, the count line and the facets
                // all then read the same _shown list.
                SyncShelf();
                _shown = Results();
                Layout(keepScroll);
                ShowShelves();
                // With 12 of 40 cards shown the line reads "12 of 40" followed by the noun; with
                // every card shown it is just "40" and the noun.
                if (CountLine != null)
                    CountLine.Text = _shown.Count == _all.Count ? _all.Count + " " + Noun()
                                     : _shown.Count + " of " + _all.Count + " " + Noun();
                BuildActive();
                SyncFacets();
                // A missing search box counts as an empty search, so the hint shows.
                bool none = string.IsNullOrEmpty(SearchBox == null ? "" : SearchBox.Text);
                if (SearchHint != null) SearchHint.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
                if (HeadChip != null) HeadChip.Text = HeadPath();
                // Sets are not designed yet — say so on that head. On every other head the note stays empty.
                if (HeadNote != null) HeadNote.Text = IsSetsRoot() ? SetsNote : "";
                // The buttons are rebuilt last so their labels and enabled state match the
                // refreshed picks and project.
                BuildActs();
            }
            catch (Exception ex) { Fault.Note("LibraryFinder — the grid was not filled", ex); }
        }

        // As many tiles per row as the grid's width holds; before the grid is measured
        // the filter column is taken off the window's width instead.
        private void Layout() => Layout(true);
        // keepScroll is true when the scroll position should survive the new rows.
        private void Layout(bool keepScroll)
        {
            if (Rows == null) return;
            // The 24 px keeps tiles clear of the scroll bar. For example, a 1000 px grid leaves
            // 976 px, 976/176 gives 5 per row, and 13 cards make rows of 5, 5 and 3.
            double avail = Rows.ActualWidth - 24;
            // Before the grid is measured its width reads near zero, so the window width less the
            // 296 px filter column is used instead.
            if (avail < 100) avail = ActualWidth - 296 - 24;
            // If both widths are still too small, 640 px gives 3 tiles per row.
            if (avail < 100) avail = 640;
            double tile = 176;
            // At least one tile per row also keeps the loop step above zero.
            int perRow = Math.Max(1, (int)(avail / tile));
            var rows = new List<RowVM>();
            for (int i = 0; i < _shown.Count; i += perRow)
                rows.Add(new RowVM { Cards = _shown.Skip(i).Take(perRow).ToList() });
            // The offset is read before ItemsSource is swapped, because the swap resets it.
            ScrollViewer sv0 = ScrollOf(Rows);
            double keepAt = (keepScroll && sv0 != null) ? sv0.VerticalOffset : 0;
            Rows.ItemsSource = null;   // de-virtualise, or the count renders blank
            Rows.ItemsSource = rows;
            // And put it back once the new rows are laid out; re-laying-out throws the scroll away.
            if (keepAt > 0)
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ScrollViewer s = ScrollOf(Rows);
                    // Clamping to ScrollableHeight stops a shorter result list from being scrolled
                    // past its end.
                    if (s != null) s.ScrollToVerticalOffset(Math.Min(keepAt, s.ScrollableHeight));
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            // The "loosen a filter" warning shows only when the library has cards but none pass.
            // The footer replaces it only while that warning is the current message, so other
            // messages survive a relayout.
            if (_shown.Count == 0 && _all.Count > 0) Say("No " + NounSingular() + " answers all of that — loosen a filter.", true);
            else if (_said != null && _said.StartsWith("No " + NounSingular() + " answers")) Say(Foot());
        }

        // First ScrollViewer under the wrapped panel — the grid's own scroller.
        private static ScrollViewer ScrollOf(System.Windows.DependencyObject o)
        {
            // Depth-first over visual children, returning the first ScrollViewer found; it finds
            // none until the template is applied.
            if (o == null) return null;
            int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(o);
            for (int i = 0; i < n; i++)
            {
                var c = System.Windows.Media.VisualTreeHelper.GetChild(o, i);
                if (c is ScrollViewer sv) return sv;
                var f = ScrollOf(c); if (f != null) return f;
            }
            return null;
        }

    // Change mode: filters still search; the button says what it will do and
    // stays disabled until exactly one card is picked.
    public void ArmChange(BlockDef from, Action<string> onChosen)
    {
        // The item being replaced and the callback are kept until the change runs, the window
        // closes or the job ends. Earlier picks are cleared on the cards and in the set, so change
        // mode starts with none.
        _changeFrom = from; _onChange = onChosen;
        foreach (string id in _picked.ToList())
        {
            CardVM v = _all.FirstOrDefault(c => c.Def != null && c.Def.Id == id);
            if (v != null) v.Repick(false);
        }
        _picked.Clear();
        Say("Pick what takes " + (from != null ? from.Name : "the item") + "'s place on this project, then press Change to This.");
        // Before the window is loaded the grid and button rebuild is skipped; only the state and
        // message are set.
        if (!IsLoaded) return; Build(); BuildActs();
    }
    public void DisarmForJobEnd()
    {
        // Does nothing outside change mode; a failing Close is swallowed so ending the job is
        // never blocked.
        if (_changeFrom == null) return;
        _changeFrom = null; _onChange = null;
        try { Close(); } catch { }
    }
    private void DisarmChange()
    {
        _changeFrom = null; _onChange = null;
        // Rebuilds the grid, restores the footer message and rebuilds the buttons so the
        // add-to-project strip returns.
        Build(); Say(Foot()); BuildActs();
    }
    // Mouse down opens the card; mouse up toggles the pick.
    private void Card_Down(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.Tag is CardVM vm)) return;
        if (ClickGate.OnPencil(e.OriginalSource, fe)) return;   // the window's pencil handles its own click
        // The card is opened and the press marked handled only when _clicks.Down accepts this
        // press and its click count.
        if (!_clicks.Down(e.ClickCount)) return;
        e.Handled = true;
        ShowCardRequested?.Invoke(vm.Def);
    }
    private void Card_Click(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.Tag is CardVM vm)) return;
        // The pick toggles only when _clicks.Up accepts the release.
        if (!_clicks.Up()) return;
        PickCard(vm, !vm.Picked);
    }
    private void PickCard(CardVM vm, bool on)
    {
        if (vm == null || vm.Def == null) return;
        // In change mode a new pick first un-picks every other card, so at most one id stays in
        // _picked; the card being picked is skipped so it is not turned off first.
        if (on && _changeFrom != null)
        {
            foreach (string id in _picked.ToList())
            {
                CardVM old = _all.FirstOrDefault(c => c.Def != null && c.Def.Id == id);
                if (old != null && !ReferenceEquals(old, vm)) old.Repick(false);
            }
            _picked.Clear();
        }
        // Turning a pick off removes only this id; the card's look is then set to match.
        if (on) _picked.Add(vm.Def.Id); else _picked.Remove(vm.Def.Id);
        vm.Repick(on);
        // The message depends on the mode and the pick count. In normal mode, picks without an
        // open project are flagged as a warning through the second argument.
        if (_changeFrom != null)
            Say(_picked.Count == 0 ? "Pick what takes " + _changeFrom.Name + "'s place on this project."
                : vm.Def.Name + " takes " + _changeFrom.Name + "'s place — press Change to This.");
        else
            Say(_picked.Count == 0 ? Foot()
                : ProjectCode() == null ? _picked.Count + " picked — no project is open, so they cannot be added yet. Open one from Projects."
                : _picked.Count + " picked — add them to " + ProjectCode() + ", or keep looking.", _picked.Count > 0 && ProjectCode() == null);
        // The buttons are rebuilt so their labels and enabled state follow the new count.
        BuildActs();
    }
    private void Card_Menu(object sender, MouseButtonEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.Tag is CardVM vm)) return;
        e.Handled = true;
        ContextMenu cm = new ContextMenu();
        // In change mode the menu offers only opening the card and picking it, and opens straight
        // away.
        cm.Items.Add(Item("Open Its Card", () => ShowCardRequested?.Invoke(vm.Def)));
        if (_changeFrom != null)
        {
            cm.Items.Add(Item("Pick This", () => PickCard(vm, true)));
            cm.PlacementTarget = fe; cm.IsOpen = true; return;
        }
        // The add entry is always listed, but for a card already on the project its action does
        // nothing.
        cm.Items.Add(new System.Windows.Controls.Separator());
        cm.Items.Add(Item(vm.OnJob ? "Already on This Project" : "Add to the Project",
            () => { if (vm.OnJob) return; AddToProject(new List<string> { vm.Def.Id }); }));
        // The move entry applies only when IsFurn() is true.
        if (IsFurn())
        {
            // Made on site — a planter you build from your materials — is a
            // Site Element: the card MOVES to a shelf there, nothing else changes.
            System.Windows.Controls.MenuItem mv = new System.Windows.Controls.MenuItem
            {
                Header = "Move to Site Elements",
                ToolTip = "Made on site, not bought whole: the card moves to a Site Elements shelf. Projects keep their own copies; nothing in a drawing changes."
            };
            // One submenu entry per Site Elements shelf; each lambda captures its own shelf
            // through to.
            foreach (Category sh in SiteShelvesNow())
            {
                Category to = sh;
                mv.Items.Add(Item(to.Name, () => MoveToSite(vm, to)));
            }
            // The submenu is added only when at least one shelf exists.
            if (mv.Items.Count > 0)
            {
                cm.Items.Add(new System.Windows.Controls.Separator());
                cm.Items.Add(mv);
            }
        }
        cm.Items.Add(new System.Windows.Controls.Separator());
        cm.Items.Add(Item("Delete From the Library…", () => DeleteFromLibrary(vm)));
        cm.PlacementTarget = fe; cm.IsOpen = true;
    }

    // The shelves directly under the Site Elements root, in their sort order;
    // empty when there is no such root.
    private List<Category> SiteShelvesNow()
    {
        var o = new List<Category>();
        try
        {
            var cats = Db.GetCategoriesFlat();
            // The root is the first top-level category whose name Libraries.IsSiteRoot accepts;
            // shelves are ordered by Sort, then by name.
            var root = cats.FirstOrDefault(c => c != null && c.ParentId == null && Libraries.IsSiteRoot(c.Name));
            if (root != null) o.AddRange(cats.Where(c => c != null && c.ParentId == root.Id)
                .OrderBy(c => c.Sort).ThenBy(c => c.Name));
        }
        catch (Exception ex) { Fault.Note("LibraryFinder — the Site Elements shelves were not read", ex); }
        // On a read failure the error is logged and whatever was gathered, usually nothing, is
        // returned.
        return o;
    }
    private void MoveToSite(CardVM vm, Category shelf)
    {
        if (vm == null || vm.Def == null || shelf == null) return;
        if (!Ask.Act(this, "Move to Site Elements", "Move \"" + vm.Def.Name + "\" to Site Elements ▸ " + shelf.Name + "?",
            "A planter made on site from your materials is a Site Element; one bought whole with a model number stays in Furniture.\n\nProjects keep their own copies — nothing on any project or in any drawing changes.",
            "Move It", "Keep It in Furniture")) return;
        // This runs only after the person confirms. The grid is then rebuilt and CategoriesChanged
        // listeners are told, with their exceptions swallowed so the move still counts as done.
        Db.MoveItemToSiteShelf(vm.Def.Id, shelf.Id);
        Say("\"" + vm.Def.Name + "\" is on Site Elements ▸ " + shelf.Name + " now.");
        Build();
        if (CategoriesChanged != null) { try { CategoriesChanged(); } catch { } }
    }

    // --- delete one card from the library, right here. Deleting a block deletes
    // nothing on a project: each project has its own copy; the question says so.
    private void DeleteFromLibrary(CardVM vm)
    {
        if (vm == null || vm.Def == null) return;
        BlockDef d = vm.Def;
        // The confirmation says what goes with the card and words the project note by whether the
        // card is on the open project; declining returns with nothing deleted.
        if (!Ask.Act(this, "Delete From the Library", "Delete \"" + d.Name + "\" from the library?",
            "· the card, its photos and its fields\n· its sizes, article codes and allocated hatches\n\n" +
            (vm.OnJob ? "This project keeps its own copy of it — nothing on any project changes."
                      : "Projects keep their own copies — nothing on any project changes."),
            "Delete " + d.Name, "Keep It", "Ctrl+Z will not bring it back."))
            return;
        try
        {
            string note = Db.DeleteBlock(d.Id);    // null when clean; otherwise what went wrong
            // A non-null note from DeleteBlock is shown in place of the success message.
            Say(note == null ? "\"" + d.Name + "\" is gone from the library." : note);
            Build();
            if (CategoriesChanged != null) { try { CategoriesChanged(); } catch { } }
        }
        catch (Exception ex)
        {
            // A thrown delete is both logged and shown in a dialog, and the grid is not rebuilt.
            Fault.Note("LibraryFinder — delete from the library", ex);
            MessageBox.Show(this, "Could not delete it: " + ex.Message, "Delete From the Library",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static System.Windows.Controls.MenuItem Item(string header, Action go)
    {
        var m = new System.Windows.Controls.MenuItem { Header = header };
        // Each menu action is wrapped so a failure is logged under its header instead of escaping
        // the click handler.
        m.Click += (s, e) => { try { go(); } catch (Exception ex) { Fault.Note("LibraryFinder — " + header, ex); } };
        return m;
    }

    // --- sort seg, per kind
    private void BuildSortSeg()
    {
        SortHost.Children.Clear();
        // An out-of-range _sort, for example one read from a stored setting, falls back to the
        // first sort.
        if (_sort < 0 || _sort >= _sorts.Count) _sort = 0;
        for (int i = 0; i < _sorts.Count; i++)
        {
            // which is a copy of the loop index so each segment's click keeps its own index.
            int which = i;
            System.Windows.Controls.Border b = Seg(_sorts[i].Key, i == _sort, () =>
            {
                _sort = which;
                // The choice is stored per kind under "finder_sort_" + Kind(); a failed save is
                // ignored. The segments are then rebuilt to move the highlight.
                try { Db.SetSetting("finder_sort_" + Kind(), which.ToString()); } catch { }
                BuildSortSeg(); Refresh(false);
            });
            SortHost.Children.Add(b);
        }
    }
    private System.Windows.Controls.Border Seg(string text, bool on, Action go)
    {
        // The −1 left margin overlaps neighbouring borders so adjacent segments share one edge
        // line.
        var b = new System.Windows.Controls.Border
        {
            Padding = new Thickness(8, 2, 8, 2),
            Background = on ? B("HnSel") : B("HnPanel"),
            BorderBrush = on ? B("HnSelEdge") : B("HnEdge2"),
            BorderThickness = new Thickness(1), Margin = new Thickness(-1, 0, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
            Child = new System.Windows.Controls.TextBlock { Text = text, FontSize = 10.5, Foreground = on ? B("HnSelInk") : B("HnInk2") }
        };
        // A segment acts on mouse-up, not mouse-down.
        b.MouseLeftButtonUp += (s, e) => go();
        return b;
    }

    // --- the search box
    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    { if (IsLoaded) Refresh(false); }
    /// <summary>
    /// Esc clears only a non-empty search, which raises Search_Changed and refreshes; Esc on an
    /// empty box is left unhandled for the window to use.
    /// </summary>
    private void Search_Key(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !string.IsNullOrEmpty(SearchBox.Text)) { SearchBox.Text = ""; e.Handled = true; }
    }
                // --- the action buttons: the site's own new-type entry or a new library
                // item, the change-mode pair, or the add-to-project button.
                private void BuildActs()
                {
                    // n is read once here and drives the labels, tooltips and enabled state below.
                    ActHost.Children.Clear();
                    int n = _picked.Count;
                    // Outside change mode the first button is the site's own new-type entry or,
                    // except at the Sets root, the new-library-item button; in change mode neither
                    // appears.
                    if (_changeFrom == null && IsSite()) SiteNewType();
                    else if (_changeFrom == null && !IsSetsRoot())
                    {
                        var ne = Hn.Btn(this, "＋ " + Cap(NounSingular()), () =>
                        {
                            // Without an intake handler the person is told why and nothing opens.
                            if (AddToLibraryRequested == null) { System.Windows.MessageBox.Show(this, "The intake runs from the palette — this window was opened without it.", LandscapeSuite.Core.Brand.Product, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information); return; }
                            // The new item is filed under the picked category, or under the root
                            // when no single category is picked.
                            try { AddToLibraryRequested(PickedCatId() ?? _rootId); }
                            catch (Exception ex) { Fault.Note("LibraryFinder — the intake did not open", ex); Say("Could not open it: " + ex.Message, true); }
                            Build();   // landed items show up behind the dialog; re-count when it comes back
                        });
                        ne.MinWidth = ShotH; ne.Margin = new Thickness(0, 0, 6, 0);
                        ne.ToolTip = "A new " + NounSingular() + " enters the library here" + (PickedCatId() != null ? ", in " + CatNameOf(PickedCatId()) : " — pick one category first and it is filed there, or the card asks") + ". It is what you own, so no project is involved.";
                        ActHost.Children.Add(ne);
                    }
                    if (_changeFrom != null)
                    {
                        // State is cleared before closing; if Close throws, DisarmChange restores
                        // the normal strip instead.
                        var closeChange = Hn.Btn(this, "Close", () => { _changeFrom = null; _onChange = null; try { Close(); } catch { DisarmChange(); } });
                        closeChange.MinWidth = ShotH; closeChange.Margin = new Thickness(0, 0, 6, 0);
                        closeChange.ToolTip = "Nothing changes on the project; the window closes.";
                        ActHost.Children.Add(closeChange);
                        string was = _changeFrom.Name ?? "the item";
                        var b0 = Hn.Primary(this, "Change " + was + " to This", () =>
                        {
                            // Only the first picked id is used; the button is enabled only when
                            // exactly one is picked.
                            string id = _picked.FirstOrDefault();
                            if (string.IsNullOrEmpty(id)) { Say("Pick one card first.", true); return; }
                            // The callback is copied before the change state is cleared, so it
                            // still runs after _onChange is nulled and sees the window back in
                            // normal mode. If it throws, the message says so and the footer and
                            // grid are not rebuilt.
                            var done = _onChange;
                            CardVM o = _all.FirstOrDefault(c => c.Def != null && c.Def.Id == id);
                            if (o != null) o.Repick(false);
                            _picked.Clear(); _changeFrom = null; _onChange = null;
                            BuildActs();
                            if (done != null) { try { done(id); } catch (Exception ex) { Fault.Note("LibraryFinder — the change did not run", ex); Say("Could not change it: " + ex.Message, true); return; } }
                            Say(Foot()); Build();
                        });
                        b0.MinWidth = 150; b0.IsEnabled = (n == 1);
                        // The tooltip explains the swap when one card is picked and asks for one
                        // otherwise.
                        b0.ToolTip = n == 1 ? "It joins the project in " + was + "'s place; what is drawn as " + was + " in this drawing follows." : "Pick the one card that takes its place.";
                        ActHost.Children.Add(b0);
                        // Returning here keeps the add-to-project button out of change mode.
                        return;
                    }
                    // Straight onto the project. Disabled (with the reason in the tooltip)
                    // rather than hidden: the person must see that selecting is half the job.
                    string code = ProjectCode();
                    // Labels run from "Add to a Project" with no project open, to "Add to" plus
                    // the code with nothing picked, to "Add 3 to" plus the code with three picked.
                    var b = Hn.Primary(this, code == null ? "Add to a Project" : n > 0 ? "Add " + n + " to " + code : "Add to " + code, () => AddToProject(_picked.ToList()));
                    b.MinWidth = 150; b.IsEnabled = n > 0 && code != null;
                    b.ToolTip = code == null ? "No project is open — open one from Projects first." : n > 0 ? "Puts them on " + code + "'s list. Drawing happens in Project Items." : "Pick one or more tiles first.";
                    ActHost.Children.Add(b);
                }
                // The open project's name for the button — code first, name when
                // there is no code. Null when nothing is open.
                private static string ProjectCode()
                {
                    try
                    {
                        var p = Db.GetCurrentProject(); if (p == null) return null;
                        // A trimmed code is preferred, then a trimmed name, then "the Project".
                        // Any exception reads as no open project.
                        return !string.IsNullOrWhiteSpace(p.Code) ? p.Code.Trim()
                             : (!string.IsNullOrWhiteSpace(p.Name) ? p.Name.Trim() : "the Project");
                    }
                    catch { return null; }
                }
                private string NameOf(string id)
                {
                    var v = _all.FirstOrDefault(c => c.Def != null && c.Def.Id == id);
                    // An unknown id or an empty name gives "1", which reads as a count in the
                    // added message.
                    return v != null && !string.IsNullOrEmpty(v.Def.Name) ? v.Def.Name : "1";
                }
                private string Foot()
                {
                    string c = FootCounts();
                    // With no open project the hint is put before the counts, joined by a dot.
                    return ProjectCode() == null ? "No project is open — open one from Projects to add to it.  ·  " + c : c;
                }
                // Type names are lowercase in the library; the button entry is a
                // sentence's start.
                private static string Cap(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }

                // Adds one item, by its id, to the open project.
                internal void AddToProjectFromCard(string id)
                {
                    // An empty id is ignored rather than reported.
                    if (string.IsNullOrEmpty(id)) return;
                    AddToProject(new List<string> { id });
                }
                private void AddToProject(List<string> ids)
                {
                    // The RequireJob check returns before anything is written, and the picks are
                    // kept.
                    if (ids == null || ids.Count == 0) { Say("Pick something first.", true); return; }
                    // Without a project there is no list to write to. The search and the
                    // selection are kept.
                    if (!PluginEntry.RequireJob("Add to the project", false)) { Say("No project is open — open one from Projects first.", true); return; }
                    // refreshed collects the ids already on the project, which are then offered
                    // for updating from the library.
                    int added = 0, skipped = 0;
                    var refreshed = new List<string>();
                    try
                    {
                        foreach (string id in ids)
                        {
                            CardVM hit = _all.FirstOrDefault(c => c.Def != null && c.Def.Id == id);
                            if (hit != null && hit.OnJob) { skipped++; refreshed.Add(id); continue; }   // already there: offered the library's version below
                            // If a write throws partway, the earlier items stay added, and the
                            // method returns with the picks kept and no update offered.
                            Db.AddJobItem(id); added++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("LibraryFinder — the project's list was not written", ex);
                        Say("Could not add them: " + ex.Message, true); return;
                    }
                    // Before the "added to the project" message — the offer is the
                    // more interesting news if both happened.
                    int updated = 0;
                    try
                    {
                        // Offer returns how many items were updated; its name lookup gives null
                        // for ids not in the grid.
                        updated = UpdateFromLibraryWindow.Offer(this, refreshed,
                            id => { var v = _all.FirstOrDefault(c => c.Def != null && c.Def.Id == id); return v != null ? v.Def.Name : null; });
                    }
                    catch (Exception ex) { Fault.Note("LibraryFinder — the library's version was not offered", ex); }
                    _picked.Clear();                     // added — so the note no longer counts them
                    // Listeners receive every requested id, skipped ones included; their
                    // exceptions are swallowed.
                    if (AddToProjectRequested != null) { try { AddToProjectRequested(ids); } catch { } }
                    // When anything was updated, that message replaces the plain added message.
                    if (updated > 0)
                    {
                        Say((added > 0 ? added + " added to the project · " : "")
                            + updated + (updated == 1 ? " item" : " items") + " updated from the library — the project's variants, hatches and codes are as they were.", false, true);
                        Build();   // the grid reads the open project's state
                        return;
                    }
                    string code = ProjectCode() ?? "the project";
                    // Example: three ids where one was already there gives "2 added to" plus the
                    // code and "(1 were already there)"; a single added id is named instead of
                    // counted.
                    Say(added == 0 ? skipped + " of those were already on " + code + "."
                        : (added == 1 && ids.Count == 1 ? NameOf(ids[0]) : added.ToString()) + " added to " + code
                          + (skipped > 0 ? " (" + skipped + " were already there)" : "") + " — draw them from Project Items.", false, true);
                    Build();   // the grid reads the open project's state; rebuild it on the way out
                }

                private UIElement CatBody(System.Windows.UIElement chips)
                {
                    // The add and rename boxes are not offered in pick mode.
                    if (_changeFrom != null) return chips;    // pick mode: the category is what you are filtering by
                    var gs = new System.Windows.Controls.StackPanel { Background = System.Windows.Media.Brushes.Transparent };
                    if (chips != null) gs.Children.Add(chips);
                    // Only one edit box shows at a time, and an add in progress wins over a
                    // rename.
                    if (_adding)
                        gs.Children.Add(CatBox("", v => AddCategory(v), () => { _adding = false; BuildFacets(); }));
                    else if (_renaming != null)
                    {
                        // If the category being renamed is no longer among the sub-categories, no
                        // rename box appears.
                        var c = SubCats().FirstOrDefault(x => x.Id == _renaming);
                        if (c != null) gs.Children.Add(CatBox(c.Name, v => RenameCategory(c, v), () => { _renaming = null; BuildFacets(); }));
                    }
                    gs.Children.Add(new System.Windows.Controls.TextBlock
                    {
                        Text = "Right-click a category to add, rename or remove one.", FontSize = 10.5, Foreground = B("HnInk3"),
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
                    });
                    // The right-click handler sits on the whole panel, and CatUnder works out
                    // which category was under the click.
                    gs.MouseRightButtonUp += Cat_Menu;
                    return gs;
                }
                private System.Windows.Controls.Border CatBox(string text, Action<string> commit, Action cancel)
                {
                    var box = new TextBox
                    {
                        Text = text, FontSize = 11.5, Padding = new Thickness(4, 1, 4, 1),
                        Background = B("HnSunken"), Foreground = B("HnInk"),
                        BorderBrush = B("HnSelEdge"), BorderThickness = new Thickness(1)
                    };
                    // Return commits the box's text as it stands; Escape cancels. Both are marked
                    // handled so the window does not see them.
                    box.KeyDown += (s, e) => { if (e.Key == Key.Return) { e.Handled = true; commit(box.Text); } else if (e.Key == Key.Escape) { e.Handled = true; cancel(); } };
                    // Focus leaving the box cancels the edit while one is still open, so clicking
                    // away drops it.
                    box.LostFocus += (s, e) => { if (_adding || _renaming != null) cancel(); };
                    // On load the box takes focus with its text selected, so typing replaces the
                    // current name.
                    box.Loaded += (s, e) => { box.Focus(); box.SelectAll(); };
                    box.ToolTip = "Enter to keep it · Esc to leave it";
                    return new System.Windows.Controls.Border { Padding = new Thickness(0, 4, 0, 2), Child = box };
                }

                // The sub-category a clicked control belongs to, by climbing its visual parents.
                private Category CatUnder(DependencyObject d)
                {
                    // The climb stops at the first ScrollViewer ancestor or the top of the tree,
                    // whichever comes first.
                    while (d != null && !(d is ScrollViewer))
                    {
                        if (d is FrameworkElement f)
                        {
                            string name = null;
                            // A single-choice CHIP carries its name on the element (cat:<Name>);
                            // a MULTI-choice CHECK carries it in the OptEl binding — same lookup
                            // either way.
                            if (f.Tag is string tagged && tagged.StartsWith("cat:", StringComparison.Ordinal)) name = tagged.Substring(4);
                            else { var e = _optEls.FirstOrDefault(o => ReferenceEquals(o.El, f) && o.Facet == CatFacet); if (e != null) name = e.Value; }
                            // The first sub-category whose name matches, ignoring case, is
                            // returned; a name with no such category returns null at once.
                            if (name != null) return SubCats().FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
                        }
                        // Visual parents are used where they exist; content elements such as text
                        // runs have none, so their logical parent is used.
                        d = d is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
                    }
                    return null;
                }

    }
}
