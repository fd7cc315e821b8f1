/*
 * Handles the furniture-size side of the Project Items window and the notice about the drawing
 * that items would be drawn into. A click on a size tile updates a multi-size pick set (_fzPicks,
 * tied to one item through _fzPicksOf) and the item's open size (_fzPick). The size's context menu
 * then acts either on the clicked size or on the whole pick set, as PickedSizes decides. Taking
 * sizes off or hiding them goes through FurnTakeOff, which stores a Removal in _undo, while
 * PutBackSize clears _undo; both end by calling Build. CheckDrawing fills _dwgOk, _dwgCanAdd and
 * _dwgWhy, which BuildGuard and TellRefused read afterwards, so it must run first for them to be
 * current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace LandscapeSuite.UI
{
    // ================================================================
    //  The Project Items window: furniture sizes and the drawing notice
    // ================================================================
    using BlockDef = LandscapeSuite.Data.BlockDef;
    using BlockSize = LandscapeSuite.Data.BlockSize;

    public partial class ProjectItemsWindow
    {
        // ===========================================================
        //  One click on a size's square
        // ===========================================================

        private void SizeTileClicked(BlockDef def, BlockSize z)
        {
            // Modifier keys are read from the keyboard at the moment of the click rather than from
            // event arguments; both flags go on to the pick set's Click.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
            // _rightClick is consumed and reset here, so only this one click counts as coming from
            // the menu and the next left click sees false.
            bool fromMenu = _rightClick;
            _rightClick = false;

            // A right-click on a size that already belongs to a multi-size pick leaves the pick
            // untouched, so the menu opened next acts on the whole set (see PickedSizes) instead
            // of collapsing it to one size.
            if (fromMenu && _fzPicksOf == def.Id && _fzPicks.Many
                         && _fzPicks.Contains(z.Id)) return;

            if (_pickId != def.Id) PickItem(def.Id);

            // The pick set belongs to one item at a time: a click on another item's size empties
            // it and rebinds it, so ids of different items are never mixed.
            if (_fzPicksOf != def.Id) { _fzPicks.Clear(); _fzPicksOf = def.Id; }
            // Ids of the item's sizes now on view, in shown order; they are handed to Click
            // together with the modifier flags.
            List<string> shown = FurnSplit(def).Shown.Select(s => s.Id).ToList();
            // When a ctrl- or shift-click starts from an empty set, the size already open for this
            // item is put in first so it joins the pick. Example: size A is open and B is
            // ctrl-clicked, so A is set and then B is clicked.
            if (!_fzPicks.Contains(PickedSizeId(def)) && _fzPicks.Count == 0
                && (ctrl || shift) && PickedSizeId(def) != null)
                _fzPicks.Set(PickedSizeId(def));
            _fzPicks.Click(z.Id, ctrl, shift, shown);
            // The clicked size becomes the item's open size whatever Click did to the set.
            _fzPick[def.Id] = z.Id;
            _said = null;
            // The count comes from the set, but the size named as the one the blue button draws is
            // the clicked one.
            if (_fzPicks.Many) Say(_fzPicks.Count + " sizes picked. Right-click one of them to hide them or take them off; the blue button draws "
                + Core.FurnitureSizes.Said(z) + ".");
            Repaint();

            // A click that came from the menu picks only.
            if (!fromMenu) CarryRunOn();
        }

        /// <summary>The sizes a menu means: the one right-clicked, or every picked size when it is one of them.</summary>
        private List<BlockSize> PickedSizes(BlockDef def, BlockSize clicked)
        {
            // Same test as the early return in SizeTileClicked. Picked ids are matched against the
            // sizes on view, in the set's own order, and any id with no shown match is dropped.
            if (_fzPicksOf == def.Id && _fzPicks.Many && _fzPicks.Contains(clicked.Id))
            {
                List<BlockSize> shown = FurnSplit(def).Shown;
                return _fzPicks.Ids.Select(id => shown.FirstOrDefault(s => s.Id == id))
                                   .Where(s => s != null).ToList();
            }
            // Otherwise the menu means the clicked size alone, even if other sizes are picked.
            return new List<BlockSize> { clicked };
        }

        // ===========================================================
        //  A size's own menu
        // ===========================================================
        private ContextMenu SizeMenu(BlockDef def, BlockSize z)
        {
            var domain = DomainOf(def);
            List<BlockSize> picked = PickedSizes(def, z);
            // With more than one size, the header names only the count, and Select Placed and
            // Change Every One are disabled, since they work on one size.
            bool many = picked.Count > 1;
            var cm = new ContextMenu { };
            var head = new MenuItem
            {
                Header = many ? picked.Count + " sizes of " + def.Name
                              : Core.FurnitureList.MenuHead(CodeOf(def,
                                    Core.FurnitureSizes.KeyOf(z)), z),
                IsEnabled = false,
            };
            // The header is disabled, so its tooltip needs SetShowOnDisabled to appear; for one
            // size it reads "name · why", or just the name when HoverWords gives an empty string.
            if (!many)
            {
                string why = Core.FurnitureList.HoverWords(def.Name, z);
                head.ToolTip = def.Name + (why.Length > 0 ? " · " + why : "");
                ToolTipService.SetShowOnDisabled(head, true);
            }
            cm.Items.Add(head);
            cm.Items.Add(new Separator());
            // ◎ Select Placed
            double placedHere = PlacedOfSize(def, z);
            // The size key is captured once here and used by both the select and change handlers.
            string one = Core.FurnitureSizes.KeyOf(z);
            var selectHere = new MenuItem
            {
                Header = placedHere > 0 && !many ? "◎  Select Placed  (" + Num(placedHere) + " no.)" : "◎  Select Placed",
                IsEnabled = placedHere > 0 && !many,
            };
            selectHere.ToolTip = many ? "One size at a time."
                : placedHere > 0 ? "Grip every one of it in this drawing."
                                                : "Nothing of it is placed.";
            ToolTipService.SetShowOnDisabled(selectHere, true);
            // The event is checked when the item is clicked, not when the menu is built, so a
            // handler removed in between makes the click do nothing.
            selectHere.Click += (s, e) => { if (SelectRequested != null) SelectRequested(def, one); };
            cm.Items.Add(selectHere);
            // ⇆ Change Every One To…
            var change = new MenuItem
            {
                Header = ChangeEveryOneWord,
                IsEnabled = ChangeEveryOneRequested != null && !many,
            };
            // Enabled only when a handler exists at build time and just one size is meant.
            change.ToolTip = many ? "One size at a time."
                : ChangeEveryOneTip(def.Name);
            ToolTipService.SetShowOnDisabled(change, true);
            change.Click += (s, e) => { if (ChangeEveryOneRequested != null) ChangeEveryOneRequested(def, one); };
            cm.Items.Add(change);
            // ▤ Show in Library
            bool inLibrary = false;
            // Any failure in the library lookup leaves inLibrary false, so the item is disabled
            // instead of the menu failing to open.
            try { inLibrary = Data.Db.BlockIdExists(def.Id); } catch { /* not confirmed this time */ }
            var toLibrary = new MenuItem
            {
                Header = "▤  Show in Library",
                IsEnabled = inLibrary,
            };
            toLibrary.ToolTip = inLibrary
                ? "Open its library on this piece and light it up."
                : "The library no longer has it — this project keeps its own copy.";
            toLibrary.Click += (s, e) => { if (ShowInLibraryRequested != null) ShowInLibraryRequested(def); };
            cm.Items.Add(toLibrary);
            cm.Items.Add(new Separator());


            // Placed counts in pick order. Hide and Take Off are refused only when no picked size
            // is at zero or below; one free size is enough. Example: counts 2, 0 and 5 give no
            // refusal, and FurnTakeOff then touches only the size at 0. For one size,
            // placedOfEach[0] exists because picked always holds at least one entry.
            List<double> placedOfEach = picked.Select(p => PlacedOfSize(def, p)).ToList();
            // Refused when every picked size is still drawn.
            string refusal = !placedOfEach.Any(p => p <= 0)
                ? (many ? "Every one of them is drawn. Take them out of the drawings first."
                        : Core.FurnitureList.RefuseWhy(placedOfEach[0]))
                : null;
            var hide = new MenuItem
            {
                Header = many ? "◌  Hide These " + picked.Count + " Sizes" : "◌  Hide This Size",
                IsEnabled = refusal == null,
            };
            hide.ToolTip = refusal ?? "Out of view here only: still the project's, still offered when placing. Show Again brings it back.";
            ToolTipService.SetShowOnDisabled(hide, true);
            // The list is captured when the menu is built, so the click acts on the sizes the menu
            // showed.
            hide.Click += (s, e) => FurnTakeOff(def, picked, true);
            cm.Items.Add(hide);
            var off = new MenuItem
            {
                Header = many ? "✕  Take These " + picked.Count + " Sizes Off" : "✕  Take This Size Off",
                IsEnabled = refusal == null,
                Foreground = B("HnDelta"),
            };
            off.ToolTip = refusal ?? "Off this project. The library keeps it; Put Back brings it back.";
            ToolTipService.SetShowOnDisabled(off, true);
            off.Click += (s, e) => FurnTakeOff(def, picked, false);
            cm.Items.Add(off);
            return cm;
        }

        /// <summary>Takes the picked sizes off this project, or hides them: each named, undoable, and only sizes with nothing drawn are touched.</summary>
        private void FurnTakeOff(BlockDef def, List<BlockSize> picked, bool hide)
        {
            // Nothing to do without an item or at least one size.
            if (def == null || picked == null || picked.Count == 0) return;
            // Placed counts are read once and used for both the filter below and TakeOffOrHide, so
            // both see the same numbers.
            Dictionary<string, double> placed = FurnPlaced(def);
            // Only taking off asks first; hiding goes straight on.
            if (!hide)
            {
                // Only sizes with nothing placed can be taken off.
                List<BlockSize> keep = picked.Where(p => Core.FurnitureList.PlacedOf(p, placed) <= 0).ToList();
                // When every picked size is drawn, TakeOffOrHide is called with the same inputs
                // only for its message, which is shown as an error, and no question is asked.
                if (keep.Count == 0) { Say(Core.FurnitureList.TakeOffOrHide(def.Name, def.Id, picked, placed, false, out _), true); return; }
                string what = keep.Count == 1 ? Core.FurnitureList.SizeName(def.Name, keep[0]) : keep.Count + " sizes of " + def.Name;
                // Example: 4 picked with 3 free asks "Take 3 sizes of <name> off this project?"
                // and adds "1 of those picked is drawn, so it stays." Answering Keep returns with
                // nothing changed.
                if (!Ask.Act(this, "Take This Size Off", "Take " + what + " off this project?",
                        "The library keeps " + (keep.Count == 1 ? "it" : "them") + "."
                        + (keep.Count < picked.Count ? " " + (picked.Count - keep.Count) + " of those picked " + ((picked.Count - keep.Count) == 1 ? "is" : "are") + " drawn, so " + ((picked.Count - keep.Count) == 1 ? "it stays." : "they stay.") : ""),
                        "Take " + (keep.Count == 1 ? "It" : "Them") + " Off", "Keep " + (keep.Count == 1 ? "It" : "Them"),
                        "↺ Put Back brings " + (keep.Count == 1 ? "it" : "them") + " back.")) return;
            }
            try
            {
                var done = new List<string>();
                // done receives the ids that were actually changed; msg is shown either way.
                string msg = Core.FurnitureList.TakeOffOrHide(def.Name, def.Id, picked, placed, hide, out done);
                // Nothing changed: the message is shown as an error and the pick is kept.
                if (done.Count == 0) { _said = null; Say(msg, true); return; }
                _fzPicks.Clear();
                string open;
                // When the item's open size was among those changed, the item stops remembering
                // it.
                if (_fzPick.TryGetValue(def.Id, out open) && done.Contains(open)) _fzPick.Remove(def.Id);
                // Replaces any earlier undo. done[0] is looked up in picked, so done is expected
                // to hold ids taken from picked; if it does not, First throws and the catch below
                // reports it.
                _undo = new Removal { Kind = hide ? "hidden" : "sizes", Def = def, SizeIds = done,
                    What = done.Count == 1 ? Core.FurnitureList.SizeName(def.Name,
                        picked.First(p => p.Id == done[0])) : done.Count + " sizes of " + def.Name };
                _said = null;
                Say(msg);
                // An exception from a Changed handler is swallowed so the rebuild still runs.
                if (Changed != null) { try { Changed(); } catch { } }
                Build();
            }
            catch (System.Exception e)
            {
                // The failure is logged and shown as an error; the pick and _undo stay as they
                // were.
                Core.Fault.Note("ProjectItemsWindow — the size was not taken off or hidden", e);
                Say("Could not do it: " + e.Message, true);
            }
        }

        // The sizes taken off this project, each with its Put Back.
        private void OffSizes(StackPanel body, BlockDef def, Core.FurnitureList.Split sp)
        {
            var box = new StackPanel { Margin = new Thickness(8, 4, 8, 6) };
            // With no size on view the heading switches to the amber "nothing to place" wording,
            // still ending with the off count.
            bool none = sp.Shown.Count == 0;
            var head = Hn.Hint(this, none
                ? "Every size is off this project or hidden, so there is nothing to place. Put one back or show one again · " + sp.Off.Count
                : "Off This Project · " + sp.Off.Count);
            head.Margin = new Thickness(0, 0, 0, 4);
            if (none) head.Foreground = B("HnAmber");
            box.Children.Add(head);
            // Each off size gets a Put Back that calls PutBackSize with hidden false.
            foreach (BlockSize z in sp.Off)
                box.Children.Add(SizeLine(def, z, "↺ Put Back", "Put it back on the project",
                    () => PutBackSize(def, z, false)));
            var why = Hn.Hint(this, "The library keeps them. Not offered when you place, replace or change a piece on this project.");
            why.Margin = new Thickness(0, 4, 0, 0);
            box.Children.Add(why);
            body.Children.Add(box);
        }

        /// <summary>
        /// Same layout as OffSizes for the hidden list; each button calls PutBackSize with hidden
        /// true, and there is no amber warning.
        /// </summary>
        private void HiddenSizes(StackPanel body, BlockDef def, Core.FurnitureList.Split sp)
        {
            var box = new StackPanel { Margin = new Thickness(8, 0, 8, 6) };
            var head = Hn.Hint(this, "Hidden · " + sp.Hidden.Count);
            head.Margin = new Thickness(0, 0, 0, 4);
            box.Children.Add(head);
            foreach (BlockSize z in sp.Hidden)
                box.Children.Add(SizeLine(def, z, "Show Again", "Show it in What You Draw again",
                    () => PutBackSize(def, z, true)));
            var why = Hn.Hint(this, "Out of view here only: still on the project and still offered when you place or replace a piece.");
            why.Margin = new Thickness(0, 4, 0, 0);
            box.Children.Add(why);
            body.Children.Add(box);
        }

        // One line of the off or hidden lists: its code, its name, and its act.
        private UIElement SizeLine(BlockDef def, BlockSize z, string act, string tip, Action go)
        {
            // With LastChildFill, the name added last fills the space between the button docked
            // right and the code docked left, so the children must keep this order.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 3), LastChildFill = true };
            var b = Hn.BtnSmall(this, act, go);
            b.ToolTip = tip;
            DockPanel.SetDock(b, Dock.Right);
            row.Children.Add(b);
            // A code wins over the size's own name.
            var made = Hn.Mono(this, string.IsNullOrWhiteSpace(z.Code) ? Core.FurnitureSizes.Said(z) : z.Code.Trim());
            made.Foreground = B("HnInkOff");
            made.Width = 110;
            made.TextTrimming = TextTrimming.CharacterEllipsis;
            DockPanel.SetDock(made, Dock.Left);
            row.Children.Add(made);
            // Example: wording, then " · finish" only when a finish is set, then the seat words.
            var nm = Hn.Value(this, Core.FurnitureSizes.Said(z)
                + (string.IsNullOrWhiteSpace(z.Finish) ? "" : " · " + z.Finish.Trim())
                + " · " + Core.FurnitureList.SeatsWords(Core.FurnitureShapes.SeatsOf(z)));
            nm.ToolTip = Core.FurnitureList.HoverWords(def.Name, z);
            nm.Foreground = B("HnInkOff");
            nm.TextTrimming = TextTrimming.CharacterEllipsis;
            row.Children.Add(nm);
            return row;
        }

        private void PutBackSize(BlockDef def, BlockSize z, bool hidden)
        {
            try
            {
                // One size at a time; the flag matching the list it came from is cleared.
                if (hidden) Data.Db.SetFurnitureSizesHidden(def.Id, new[] { z.Id }, false);
                else Data.Db.SetFurnitureSizesOff(def.Id, new[] { z.Id }, false);
                // _undo is dropped, so an earlier take-off can no longer be undone after a
                // put-back.
                _undo = null;
                _said = null;
                Say(Core.FurnitureList.SizeName(def.Name, z) + (hidden ? " is shown again." : " is back on the project, as it was."));
                // Changed is raised only when a size comes back onto the project, not when a
                // hidden one is shown again.
                if (!hidden && Changed != null) { try { Changed(); } catch { } }
                Build();
            }
            catch (System.Exception e)
            {
                Core.Fault.Note("ProjectItemsWindow — the size was not put back", e);
                Say("Could not put it back: " + e.Message, true);
            }
        }

        /// <summary>Opens one of this project's sizes in the Size Card.</summary>
        private void OpenSize(BlockDef def, BlockSize z)
        {
            // The peek is closed before the card opens, and also when it cannot open.
            HidePeek();
            if (SizeCardRequested == null)
            { Say("The Size Card could not be opened from here.", true); return; }
            try { SizeCardRequested(def, z); }
            catch (System.Exception e)
            {
                LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the Size Card did not open", e);
                Say("The Size Card did not open: " + e.Message, true);
            }
        }
        // The peek: one size's picture, with how often it is on this project.
        private PeekContent SizePeek(BlockDef def, BlockSize z)
        {
            var p = new PeekContent { };
            p.Pictures.Add(MadeShapeView.Picture(this, def, z, 240, 140, 0, 34, 2.4,
                       true, Unit(), true));
            p.Title = Core.FurnitureList.MenuHead(CodeOf(def, Core.FurnitureSizes.KeyOf(z)), z);
            p.Sub = Core.FurnitureList.HoverWords(def.Name, z);
            double n = PlacedOfSize(def, z);
            // Example: a count of 3 reads "3 no. placed on this project"; zero or below reads "Not
            // drawn yet".
            p.Placed = n > 0 ? Num(n) + " no. placed on this project" : "Not drawn yet";
            p.Door = "Double-click for its Size Card";
            return p;
        }

        // What the item drawn now is, for the window's own words.
        private string FurnDrawName(BlockDef def)
        {
            // With no size picked, an item that has sizes gives an empty string and one without
            // sizes gives its plain name.
            var z = PickedSize(def);
            return z == null ? (HasSizes(def) ? "" : def.Name)
                               : def.Name + " · " + Core.FurnitureSizes.Said(z)
                               + (string.IsNullOrWhiteSpace(z.Finish) ? "" : " · " + z.Finish.Trim());
        }

        // Why the furniture cannot be drawn yet, when it cannot: all its sizes off
        // or hidden, so none is left to draw.
        private string FurnNotReadyWhy(BlockDef def)
        {
            // Null means ready: the reason is given only when the item has sizes yet no size is
            // picked.
            if (!HasSizes(def) || PickedSize(def) != null) return null;
            return "Every size of " + def.Name + " is off this project or hidden. "
                 + "Put one back or show one again to draw it.";
        }

        // What the drawing is refused for, or why there is none, for the window's
        // own words; _dwgCanAdd says whether adding it to the project would help.
        private void CheckDrawing()
        {
            // All three are reset first, so any early return or the catch path leaves _dwgOk false
            // and the older reason gone.
            _dwgOk = false;
            _dwgCanAdd = false;
            _dwgWhy = null;
            try
            {
                Core.VerdictFacts f;
                Core.Verdict v = Core.ProjectStamp.ActiveVerdict(false, out f);
                // Only an "ok" verdict can allow drawing, and even then a sheet is refused.
                if (v.Kind == "ok")
                {
                    // A sheet is refused; its refusal names the first work file it has.
                    string sheetFull;
                    if (Core.DrawingRole.ActiveIsSheet(out sheetFull))
                    {
                        string work = null;
                        try
                        {
                            var rows = new System.Collections.Generic.List<string>();
                            // Every drawing path of the current project is gathered; any failure
                            // here leaves work null and the refusal names no work file.
                            foreach (var d in Data.Db.GetProjectDrawings(Data.Db.CurrentProjectId()))
                                rows.Add(d.Path);
                            work = Core.SheetFiles.FirstWorkFile(sheetFull, rows);
                        }
                        catch { /* nothing found stays no work file */ }
                        // The work file is passed as a bare name without folder or extension, or
                        // null.
                        _dwgWhy = Core.DrawingRole.RefusalLine(sheetFull,
                            work == null ? null : System.IO.Path.GetFileNameWithoutExtension(work));
                        return;
                    }
                    _dwgOk = true;
                    return;
                }
                // "noproject" and "nodoc" get the window's own words; any other kind uses the
                // verdict's short text.
                _dwgWhy = v.Kind == "noproject"
                    ? "No project is open. Nothing can be drawn until one is — every placement is recorded against a project."
                    : v.Kind == "nodoc" ? "No drawing is open."
                    : v.Short;
                // Adding the drawing is offered only for the "stray" and "unstamped" kinds.
                _dwgCanAdd = v.Kind == "stray" || v.Kind == "unstamped";
            }
            catch (System.Exception e)
            {
                Core.Fault.Note("ProjectItemsWindow — the drawing could not be checked", e);
                _dwgWhy = "This drawing could not be checked against the project, so nothing can be drawn into it.";
            }
        }

        // The Drawing lock, same as a draw's refusal.
        private void TellRefused()
        {
            // A failure reading the active document leaves drawing null, shown as "(no drawing)".
            string drawing = null;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                drawing = doc == null ? null : doc.Name;
            }
            catch { /* no drawing open */ }
            // With no reason stored, the general line is used, the same one BuildGuard and the
            // catch in CheckDrawing use.
            try { Core.DrawingLock.Tell(_dwgWhy ?? "This drawing could not be checked against the project, so nothing can be drawn into it.",
                                        drawing ?? "(no drawing)"); }
            catch (System.Exception e) { Core.Fault.Note("ProjectItemsWindow — the refusal window was not shown", e); }
        }

        /// <summary>What SeatDoor says of the active drawing; null when it cannot be asked.</summary>
        private static string NotPlacedHere()
        {
            try
            {
                // The read-only state of the active drawing is passed along; any exception makes
                // the result null.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return Core.SeatDoor.NotPlaced(doc == null ? null : doc.Name,
                                               doc != null && doc.IsReadOnly);
            }
            catch { return null; }
        }

        /// <summary>The code and name of the project with this id, or null when it is not on the list.</summary>
        private static string ProjectNamed(string id)
        {
            try
            {
                // The first project whose id matches wins; null entries are skipped, and a miss or
                // an error gives null.
                foreach (var p in Data.Db.GetProjects())
                    if (p != null && p.Id == id) return p.Code + " — " + p.Name;
            }
            catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the owning project was not named", e); }
            return null;
        }

        // Sets up the notice: the escape path when the drawing is refused, and the
        // tooltip that says why, or that ink is sized through the plot scale.
        private void BuildGuard()
        {
            try
            {
                // Nothing is set while AddDwgBtn is null.
                if (AddDwgBtn == null) return;
                // The add button shows only when the drawing is refused, adding it could help, and
                // a handler exists.
                bool show = !_dwgOk && _dwgCanAdd && AddDrawingRequested != null;
                AddDwgBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                if (DwgChip != null)
                    DwgChip.ToolTip = _dwgOk
                        ? "The drawing you are about to draw into, and its plot scale. Annotation ink is sized through it."
                        : (_dwgWhy ?? "This drawing could not be checked against the project, so nothing can be drawn into it.");
            }
            catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the drawing notice is not shown", e); }
        }

        private void AddDwg_Click(object sender, RoutedEventArgs e)
        {
            // Build runs after the attempt even when it failed, so the window shows the state as
            // it now is.
            try { if (AddDrawingRequested != null) AddDrawingRequested(); }
            catch (System.Exception ex)
            {
                Core.Fault.Note("ProjectItemsWindow — the drawing was not added", ex);
                Say("Could not add it: " + ex.Message, true);
            }
            Build();
        }

        // ---------------------------------------------------------------
        //  Watching for a switch between drawings.
        // ---------------------------------------------------------------
        // The window is rebuilt whenever another drawing is brought to the front.
        private void WatchDocuments(bool on)
        {
            try
            {
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                // Calls with on and off must pair: each true adds the handler once more, and each
                // extra one means an extra rebuild per switch.
                if (on) dm.DocumentActivated += OnDocActivated;
                else dm.DocumentActivated -= OnDocActivated;
            }
            catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the drawing is not being watched", e); }
        }

        private void OnDocActivated(object sender,
            Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventArgs e)
        {
            // Build is queued on the window's dispatcher instead of running inside AutoCAD's
            // event.
            try { Dispatcher.BeginInvoke(new Action(Build)); }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — the drawing switch was not noticed", ex); }
        }

        // Adds The Project in Flower to ItemHost when every item on the tab is soft.
        // Hidden while a search is on.
        private void AddInFlower(List<BlockDef> tabItems)
        {
            try
            {
                // Skipped for an empty tab or while any search text is set.
                if (tabItems == null || tabItems.Count == 0 || !string.IsNullOrEmpty(_find)) return;
                // A single item whose domain is not Soft keeps the group out.
                if (tabItems.Any(b => DomainOf(b) != Soft)) return;
                // One Bloomer per tab item, in tab order, from its name and BloomOf of its id.
                ItemHost.Children.Add(InFlowerGroup(tabItems.Select(b =>
                    new Core.Placing.Bloomer(b.Name, BloomOf(b.Id), false)).ToList()));
            }
            catch (System.Exception e) { LandscapeSuite.Core.Fault.Note("ProjectItemsWindow — The Project in Flower was not drawn", e); }
        }
    }
}
