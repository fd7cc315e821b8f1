using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Acap = Autodesk.AutoCAD.ApplicationServices;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        // The selected row's foot — its thumbnail, its three words and what
        // they add up to — and the one button on it, said out loud rather than
        // left inside the menu.
        private void PaintPick()
        {
            try
            {
                // These named controls may not exist yet while the template loads, so painting
                // waits until they do.
                if (SchedPickNone is null || SchedSelectBtn is null) return;
                var r = _selectedRow;
                if (r is null)
                {
                    SchedPickNone.Visibility  = Visibility.Visible;
                    SchedPickSome.Visibility  = Visibility.Collapsed;
                    SchedSelectBtn.Content    = "Select Placed";
                    SchedSelectBtn.IsEnabled  = false;
                    SchedSelectBtn.ToolTip    = "Pick a row first: this grips its items in the drawing in front of you.";
                    return;
                }

                SchedPickNone.Visibility = Visibility.Collapsed;
                SchedPickSome.Visibility = Visibility.Visible;
                // Code · Name — the code twice on one foot said one thing twice.
                string fcode  = r.SubCode ?? "";
                SchedPickCode.Text = fcode.Length > 0 ? fcode + "  " : "";
                SchedPickName.Text = r.Name ?? "";
                SchedPickQty.Text  = string.IsNullOrEmpty(r.Qty) ? "" : r.Qty + " on the project";

                // A row with no placed item has no card to open and nothing to
                // select — so the two buttons that would have eaten the click say
                // so, instead of doing nothing when pressed.
                bool any = BlockOfRow(r.Row) is not null;
                SchedPickCodeBtn.IsEnabled = any;
                SchedPickCard.IsEnabled    = any;
                SchedPickHint.Text         = any ? "Double-click a row for its card · right-click for the same acts"
                                                 : "An unregistered block: it can be selected, but it has no card and no code of ours";

                // Its count goes ON the button.
                SchedSelectBtn.Content = PieceCount(r.Qty, out int n) && n > 0 ? "Select " + n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " Placed"
                                               : "Select Placed";
                SchedSelectBtn.IsEnabled = true;
                SchedSelectBtn.ToolTip   = "Grip every " + r.Name + (fcode.Length > 0 ? " (" + fcode + ")" : "") + " in the drawing in front of you. The count is the project's; the foot line says how many were here.";
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("Schedules — the picked row was not painted", ex); }
        }

        // The foot's own button — the same thing as the right-click item, said
        // out loud here rather than left where nobody looks for it.
        private void SchedSelect_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedRow is null) { SchedFoot("Pick a row first"); return; }
            // The pick is handed over first, so SelectInDwg_Click reads _compactPick and not a
            // stale grid selection.
            RepointPick();
            SayAfter(() => SelectInDwg_Click(null, null), "Selected " + (_selectedRow.Name ?? "the row") + " in the drawing");
        }

        // The pick's Override Code and Open Card. The shared handlers act on
        // whatever the grid holds as the selection, so the pick is handed over
        // first, then reported in the panel's own words.
        private void SchedPickCode_Click(object sender, RoutedEventArgs e)
        {
            // The name is taken before the handler runs, in case the handler changes the pick.
            string who = _selectedRow != null ? _selectedRow.Name : "";
            RepointPick();
            SayAfter(() => Ctx_SchedCode_Click(null, null), "Override Code closed — " + who + "'s code left as it was");
        }

        private void SchedPickCard_Click(object sender, RoutedEventArgs e)
        {
            RepointPick();
            OpenPickedCard();
        }

        // Hands the picked row to the shared handlers, which act on whatever the
        // grid holds as its selection.
        private void RepointPick()
        {
            if (_selectedRow is null) return;
            _compactPick = _selectedRow.Row;
            _compactType = _selectedRow.Section;
        }

        // The placed block a compact row stands for. Clearance has none — it is a
        // note. Returns null for an unregistered block too, so the caller says
        // "nothing to open" rather than opening a blank sheet.
        private BlockDef BlockOfRow(IDictionary<string, LandscapeSuite.Core.ScheduleBuilder.Cell> row)
        {
            LandscapeSuite.Core.ScheduleBuilder.Cell c;
            if (row is null || !row.TryGetValue("__block", out c) || c is null || string.IsNullOrEmpty(c.Text)) return null;
            string name = c.Text;
            foreach (var b in CountBlocks())
                if (string.Equals(LandscapeSuite.Core.CountEngine.KeyOf(b), name, StringComparison.OrdinalIgnoreCase)) return b;
            return null;
        }

        // "Open card" — the picked row's Project Card, for the sub-code on its
        // foot. The same sheet the Library opens on a double-click.
        private void OpenPickedCard()
        {
            try
            {
                var def = SchedRowBlock();
                if (def is null)
                {
                    SchedFoot(_selectedRow is null ? "Pick a row first" : "An unregistered block has no card — register it from the Library");
                    return;
                }
                BlockDef card = null;
                // A missing job copy falls back to the library definition; any failure in that
                // lookup is treated as "no job copy".
                try { card = Db.GetJobBlock(def.Id); } catch { }
                ShowDataSheet(card ?? def, false, null, false, true);
                SchedFoot("Opened the Project Card of " + (def.Name ?? "the item"));
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("Schedules — the card", ex); SchedFoot("The card did not open — " + ex.Message); }
        }

        // Close — the foot's way back.
        private void SchedClose_Click(object sender, RoutedEventArgs e)
        {
            try { if (_schedWin is not null) _schedWin.Close(); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("Schedules — Close", ex); }
        }

        // --- INSERT THIS TABLE  /  GRIP ON THE PLANT ---------------------------

        // The tooltip of "Insert This Table" on a schedule card.
        internal static string InsertThisTableTip(string schedule)
            => "Starts Insert Table on " + schedule + ": the table follows the cursor at its true size, one click places it. Its columns and look are set on the Placing · Table tab (Columns ▾ · Look ▾) while you place it, and on a placed table's strip afterwards.";

        // Starts Insert Table on this kind of schedule; its columns and look are
        // set on the Placing · Table tab while the table follows the cursor.
        private void OpenColumnsInTables(LandscapeSuite.Core.ScheduleBuilder.ScheduleType t)
        {
            try
            {
                LandscapeSuite.Drawing.TableRun.StartOn(t);
                SchedFoot("Insert Table on " + LandscapeSuite.Core.ScheduleBuilder.TypeName(t) + ": its columns and look are Columns ▾ · Look ▾ on the Placing · Table tab");
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("Schedules — Insert This Table", ex); SchedFoot("Insert Table did not start — " + ex.Message); }
        }

        // The column order this schedule saved, or null for its built-in default.
        private List<string> LoadColumnOrder(LandscapeSuite.Core.ScheduleBuilder.ScheduleType type)
        {
            // The setting is stored per schedule type; the order is a comma-separated list, and
            // empty entries such as from ",," are dropped.
            string raw = Db.GetSetting("sched_order_" + type.ToString());
            if (string.IsNullOrEmpty(raw)) return null; // → this schedule's built-in default
            return new List<string>(raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static ImageSource LoadThumb(string path)
        {
            // The renderer's cache, 256 px.
            return LandscapeSuite.Core.ImageCache.Get(path, 256);
        }

        // Zoom · Select in Drawing (and Ctrl+click): the drawing follows the
        // SELECTED ROW, not the box being typed in — the two were never meant
        // to need an Enter between them. Works for Hard / Soft / Structure
        // rows; a Clearance row has no block (it is just a note), so there is
        // nothing to find for it.
        private void SelectInDwg_Click(object sender, RoutedEventArgs e)
        {
            var keys = new List<string>();
            string variantKey = null;
            if (_compactPick != null)
            {
                // A palette row is one project item — its key and its one card.
                LandscapeSuite.Core.ScheduleBuilder.Cell cp;
                if (_compactPick.TryGetValue("__block", out cp) && cp != null && !string.IsNullOrEmpty(cp.Text)) keys.Add(cp.Text);
                // ONLY this row's variant — the full dog-ear would grip its
                // siblings too.
                variantKey = SchedRowVariantKey();
                if (string.IsNullOrEmpty(variantKey)) variantKey = null;
            }
            else
                foreach (var it in SchedGrid.SelectedItems)
                    if (it is IDictionary<string, object> d && d.TryGetValue("__block", out object v) && v is string s && s.Length > 0) keys.Add(s);
            if (keys.Count == 0) { Log("select › highlight schedule row(s) first."); return; }
            GripAndReport(keys, variantKey);
        }

        // Grips the instances and shouts about whatever else is placed, because
        // "0 in this drawing" is not the same answer as "not placed at all" and
        // the old text gave both.
        private void GripAndReport(List<string> names, string variantKey)
        {
            try
            {
                // Finds instances only in the active drawing; WhereElseIsItPlaced reports the
                // project's other drawings apart from it.
                var ids = LandscapeSuite.Core.CountEngine.FindInstancesByKey(names, variantKey);
                string what = names.Count == 1 ? "\"" + LandscapeSuite.Core.CountEngine.NameForKey(names[0]) + "\"" : names.Count + " item(s)";
                string elsewhere = WhereElseIsItPlaced(names, variantKey);

                if (ids.Length == 0)
                {
                    if (string.IsNullOrEmpty(elsewhere)) Log("select › " + what + " is not placed anywhere in this project.");
                    else
                    {
                        // For the one-line log, line breaks become separators and then the leading
                        // separators are dropped.
                        Log("select › " + what + " is not in this drawing — " + elsewhere.Replace("\n", " · ").Replace("· ", "").Trim());
                        MessageBox.Show(what + " is not in the drawing you are in.\n\nIt is placed in:\n\n" + elsewhere + "\n\nOpen one of those drawings and try again.",
                            LandscapeSuite.Core.Brand.Product, MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    return;
                }

                // One document lock around the selection.
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                // SetImpliedSelection runs under a document lock because the palette calls it from
                // outside a command.
                using (LandscapeSuite.Core.UndoGroup.ReadLock(doc))
                    doc.Editor.SetImpliedSelection(ids);
                // Focus goes back to the drawing so the gripped objects stay active for the next
                // command.
                FocusDrawing();

                if (string.IsNullOrEmpty(elsewhere)) Log("select › gripped " + ids.Length + " × " + what + " — all of them; none in the project's other drawings.");
                else
                {
                    Log("select › gripped " + ids.Length + " × " + what + " HERE. ALSO ELSEWHERE — " + elsewhere.Replace("\n", " · ").Replace("· ", "").Trim());
                    MessageBox.Show(ids.Length + " × " + what + " selected in this drawing.\n\nTHIS IS NOT ALL OF THEM — the project also has:\n\n" + elsewhere +
                        "\n\nThose are not selected; a selection only ever reaches the drawing you are in.",
                        LandscapeSuite.Core.Brand.Product, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception xx) { Log("select › " + xx.Message); }
        }

        // The selected row's block definition, or null when the row has none.
        private BlockDef SchedRowBlock()
        {
            // The palette's own bill of materials carries __block under the same
            // name, so the act the context menu runs is the same act the
            // editor's is, unchanged.
            if (_compactPick != null)
            {
                LandscapeSuite.Core.ScheduleBuilder.Cell cc;
                if (_compactPick.TryGetValue("__block", out cc) && cc != null && !string.IsNullOrEmpty(cc.Text))
                {
                    string nm = cc.Text;
                    // Block keys are matched without regard to case, as in BlockOfRow.
                    return CountBlocks().FirstOrDefault(b => string.Equals(LandscapeSuite.Core.CountEngine.KeyOf(b), nm, StringComparison.OrdinalIgnoreCase));
                }
                return null;
            }
            var row = SchedGrid.SelectedItem as IDictionary<string, object>;
            if (row == null) return null;
            // A missing, non-string or empty __block means the row has no block.
            if (!row.TryGetValue("__block", out object n) || !(n is string s) || s.Length == 0) return null;
            return CountBlocks().FirstOrDefault(b => string.Equals(LandscapeSuite.Core.CountEngine.KeyOf(b), s, StringComparison.OrdinalIgnoreCase));
        }

        // A structural band has nothing to act on, so its menu items are not
        // offered over it.
        private static bool IsSchedStructuralRow(object item)
            => item is IDictionary<string, object> d
               && d.TryGetValue("__struct", out object v) && v as string == "1";

        // Remembers which grid the right-click landed in (the palette has
        // THREE Schedule grids — Soft / Hard / Structures — sharing one
        // menu) and which header, BEFORE the menu opens.
        private void SchedGrid_RightDown(object sender, MouseButtonEventArgs e)
        {
            _schedRightOnHeader = false;
            // Did the right-button press land on a HEADER? A right-click on the column header is
            // a table action, never an item one — and that is decided by where the press HIT,
            // not by SelectedItem, so an item right-click can never masquerade as a header.
            DependencyObject d = e.OriginalSource as DependencyObject;
            // Walks up from the element that was hit until it finds a row or a column header, so a
            // click on a cell's inner text still resolves to its row.
            while (d is not null && !(d is DataGridRow) && !(d is System.Windows.Controls.Primitives.DataGridColumnHeader))
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            if (d is System.Windows.Controls.Primitives.DataGridColumnHeader) _schedRightOnHeader = true;
            var row = d as DataGridRow;
            if (row is null) return;
            // The right-clicked row becomes the selection before the menu opens, because the menu
            // actions read SelectedItem.
            SchedGrid.SelectedItem = row.Item;
            // Clearing the palette pick makes the shared handlers act on the grid row, not on a
            // row picked earlier in the palette.
            _compactPick = null; // a drawing grid's right-click runs the real act
            // Three grids share this one handler: remember which kind of grid was
            // actually right-clicked.
            var g = sender as DataGrid;
            // The grid maps to its schedule kind, so the act runs on the schedule that was
            // actually right-clicked.
            if (g is not null && _gridSched is not null && _gridSched.TryGetValue(g, out var schedOfGrid) && schedOfGrid is not null)
                _compactType = schedOfGrid.Type;
        }

        // Applies the add/delete gating and the row's item actions once a right-click has
        // resolved its target (header vs item).
        private void SchedGrid_CtxOpening(object sender, ContextMenuEventArgs e)
        {
            // A header right-click gets the table's menu, not an item's, so no key and no block
            // name apply to it.
            bool onHeader = _schedRightOnHeader;
            // A palette pick always counts as keyed; a grid row needs to be a non-structural row
            // whose block can be found.
            bool hasKey = !onHeader
                && (_compactPick is not null || (!IsSchedStructuralRow(SchedGrid.SelectedItem) && SchedRowBlock() is not null));
            bool hasBlock = hasKey && SchedRowBlock() is not null;
            var def = hasBlock ? SchedRowBlock() : null;
            MiSchedName.Header = def is not null ? (def.Name ?? "") : (onHeader ? "" : "This row");
            MiSchedName.Visibility = onHeader ? Visibility.Collapsed : Visibility.Visible;
            MiSchedSep0.Visibility = MiSchedName.Visibility;
            MiSchedSelect.IsEnabled = hasKey;
            MiSchedCode.IsEnabled = hasBlock;
        }

        // WHICH variant the row stands for — "" for a base row. With several items
        // sharing one codebase, resolving a row to the whole dog-ear would act on
        // the full item instead of this one. This is what picks among siblings.
        private string SchedRowVariantKey()
        {
            try
            {
                if (_compactPick is not null)
                    return _compactPick.TryGetValue("__variant", out var s) && s is not null ? (s.Text ?? "") : "";
                if (SchedGrid.SelectedItem is IDictionary<string, object> dv
                    && dv.TryGetValue("__variant", out object vv) && vv is not null)
                    return Convert.ToString(vv) ?? "";
            }
            catch { /* a blank __variant is a base row — that IS the answer */ }
            return "";
        }

        private Dictionary<string, string> SchedRowVariant()
        {
            var vk = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (_compactPick is not null)
                {
                    // Only non-blank attributes are kept, trimmed; a row with none gives null and
                    // stands for the whole item.
                    foreach (var k in SchedAttrKeys)
                        if (_compactPick.TryGetValue(k, out var v) && v is not null && !string.IsNullOrWhiteSpace(v.Text)) vk[k] = v.Text.Trim();
                }
                else if (SchedGrid.SelectedItem is IDictionary<string, object> row)
                    foreach (var k in SchedAttrKeys)
                        if (row.TryGetValue(k, out var v) && v is not null)
                        {
                            string s = Convert.ToString(v);
                            if (!string.IsNullOrWhiteSpace(s)) vk[k] = s.Trim();
                        }
            }
            catch { /* unreadable row → the whole dog-ear */ }
            // Null rather than an empty map, so callers treat "no attributes" as the whole item.
            return vk.Count > 0 ? vk : null;
        }

        // Change To for a Softscape item: every placed instance of one card
        // becomes another, wearing the symbol picked for it or the one the new
        // card already wears. Refuses objects carrying variants or hatch slots.
        private void ChangeSoftItem(BlockDef from, BlockDef to, bool? keep = null, bool sizeToSpread = false,
            CategorySymbol picked = null, HashSet<AcDb.ObjectId> only = null, Action<int> after = null,
            PlantHatchPick.Choice pickedLook = null)
        {
            try
            {
                // The survey runs before any prompt, so a drawing with nothing of this card placed
                // stops here without asking the user to pick a symbol or a spread.
                var scope = LandscapeSuite.Drawing.HardscapeRetag.Survey(from.Id, from.Name, null, null);
                if (scope.Objects == 0)
                {
                    Log("change item › nothing of " + from.Name + " is placed in this drawing.");
                    return;
                }
                // Softscape changes cannot carry variant tags or hatch slots across, so any object
                // that has them stops the whole change before anything is written.
                if (scope.Tagged > 0 || scope.Slotted > 0)
                {
                    MessageBox.Show("Change item — refused.\n\n" + from.Name + "\n\nThese placed objects carry placement variants or allocated-hatch slots, and the Softscape change path cannot carry those across — it would blank them, collapsing every variant into one and doubling the area of any two-hatch stack.\n\nNothing was changed. Please report which item this is: a Softscape item is not supposed to have them.",
                        LandscapeSuite.Core.Brand.Product, MessageBoxButton.OK, MessageBoxImage.Warning);
                    Log("change item › refused: " + from.Name + " carries variant/slot data the softscape path cannot move — nothing was changed.");
                    return;
                }

                string layer = LayerFor(to);
                CategorySymbol sym = null;
                BlockDef card = Db.BlockJobFirst(to.Id) ?? to;
                CategorySymbol worn = string.IsNullOrEmpty(card.SymbolId) ? null : Db.GetCategorySymbol(card.SymbolId);
                // keep == false means a new symbol is required: the card's own symbol wins over
                // the one picked in the window, and with neither the change stops. keep == null
                // switches symbols only when the worn or picked symbol is a hatch.
                if (keep == false)
                {
                    sym = worn ?? picked;
                    if (sym is null)
                    {
                        ItemsSay("Change To › pick " + to.Name + "'s symbol in the window first — nothing changed.", true);
                        return;
                    }
                    string refusal = KindRefusal(from, sym);
                    if (refusal != null) { Log("change item › refused: " + refusal); return; }
                }
                else if (!keep.HasValue && worn != null && worn.IsHatch)
                    sym = worn;
                else if (!keep.HasValue && worn == null && picked != null && picked.IsHatch)
                    sym = picked;

                // Only blocks are placed and no symbol will replace them, so the change keeps the
                // blocks' own geometry, and KeepRefusal gets a say before anything is written.
                if (sym is null && scope.Blocks > 0 && scope.Hatches == 0)
                {
                    string waits = KeepRefusal(from, keep == true ? null : "pick a symbol for them");
                    if (waits != null)
                    {
                        ItemsSay("Change To › Keep waits: " + waits, true);
                        return;
                    }
                }

                // The picked hatch look is reused only when the symbol in force is that very
                // picked object and the look belongs to the same symbol id; a worn symbol never
                // takes a look picked for another one.
                var look = pickedLook != null && sym != null && picked != null && sym.IsHatch && ReferenceEquals(sym, picked)
                           && pickedLook.Symbol != null && string.Equals(pickedLook.Symbol.Id, sym.Id, StringComparison.Ordinal)
                    ? pickedLook : null;
                bool areaCard = CardDrawsAsArea(to);
                double spreadPicked = -1d;
                // A spread is asked for only when a symbol is drawn or sizing is requested; a
                // negative answer means the user cancelled, and nothing has been written yet.
                if (sym != null || sizeToSpread)
                {
                    spreadPicked = ResolveSpread(to);
                    if (spreadPicked < 0d) { Log("change plant › cancelled."); return; }
                }

                LandscapeSuite.Core.ActCommands.Run("LSCHANGE", () =>
                {
                    int changed;
                    string failed = "";
                    var doc = AcApp.DocumentManager.MdiActiveDocument;
                    // The snapshot is taken before the lock opens and the change runs, so
                    // ShowChanged can compare the drawing before and after.
                    var before = LandscapeSuite.Drawing.ChangeGlow.Snapshot(doc, new[] { from.Id, to.Id });
                    using (LandscapeSuite.Core.UndoGroup.ActLock(AcApp.DocumentManager.MdiActiveDocument))
                    {
                        LandscapeSuite.Drawing.BlockPlacer.ChangeOnly = only;
                        try
                        {
                            if (sym != null)
                            {
                                AllocatedHatch kept = null;
                                if (look != null)
                                {
                                    try { kept = PlantHatchPick.WriteLook(to, look); }
                                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ChangeSoftItem — the picked hatch's look was not kept", ex); }
                                }
                                changed = LandscapeSuite.Drawing.BlockPlacer.ChangePlant(from, to, PlantHatchPick.Effective(sym, kept), layer, spreadPicked);
                                // Recording the card's new symbol is best effort: the placed
                                // objects have already changed, and a failure here must not undo
                                // or hide that count.
                                try
                                {
                                    if (areaCard && !sym.IsHatch) LandscapeSuite.Core.Placing.DrawAs.SetPlantsSymbol(to.Id, sym.Id);
                                    else Db.SetBlockSymbol(to.Id, sym.Id);
                                }
                                catch { }
                                if (kept != null && changed > 0)
                                {
                                    try { LandscapeSuite.Drawing.HatchPlacer.RestylePlantHatches(to.Id, kept); }
                                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ChangeSoftItem — the changed areas kept the hatch's own look", ex); }
                                }
                            }
                            else
                            {
                                changed = LandscapeSuite.Drawing.BlockPlacer.ReassignPlant(from, to);
                                // FailedWords is read right after ReassignPlant so that objects
                                // that could not be moved still show in the log line, even when
                                // none changed.
                                failed = LandscapeSuite.Drawing.HardscapeRetag.FailedWords();
                                if (changed > 0)
                                {
                                    var handles = HandlesOfItem(to);
                                    AdoptWornSymbol(to, handles, areaCard);
                                    if (sizeToSpread) SizeToSpread(to, handles, spreadPicked);
                                }
                            }
                        }
                        finally { LandscapeSuite.Drawing.BlockPlacer.ChangeOnly = null; }

                        // The caller's follow-up runs inside the lock, only after at least one
                        // object changed, and its failure is noted without undoing the change.
                        if (changed > 0 && after != null)
                        {
                            try { after(changed); }
                            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("ChangeSoftItem — after the swap", ex); }
                        }
                        Log(changed > 0 ? "change plant › " + changed + " instance(s) of " + from.Name + " → " + to.Name + failed + "."
                            : failed.Length > 0 ? "change plant › nothing was changed" + failed + "."
                            : "change plant › no placed instances of " + from.Name + " found.");
                        // The library, counts, schedules and tags are refreshed only when
                        // something changed, because each of them reads the drawing again.
                        if (changed > 0)
                        {
                            ReloadLibrary();
                            RunCount(false);
                            RefreshSchedulesNow();
                            UpdateTagsAfterCodeChange(null);
                            DressFollows("change");
                        }
                    }
                    // ShowChanged and the reach notice run after the lock has been released.
                    if (changed > 0) ShowChanged(doc, before, from.Id, to, changed);
                    if (sym != null && changed > 0)
                        DrawGuard.AnnounceReach(Window.GetWindow(this), "The symbol", to.Id, to.Name, to.Name, null);
                });
            }
            catch (Exception ex) { Log("change plant › " + ex.Message); }
        }

        // Whether a card's placed items are counted per variant: its category
        // splits by variant, or the plant has sizes.
        private bool SplitsByVariant(BlockDef def)
        {
            if (def is null) return false;
            try
            {
                // Any failure while reading categories or sizes counts as "not split", so callers
                // take the simple path.
                return LandscapeSuite.Core.CountEngine.VariantSplitCategoryIds(_cats).Contains(def.CategoryId)
                    || LandscapeSuite.Core.CountEngine.PlantHasSizes(def.Id);
            }
            catch { return false; }
        }

        // A hatch slot in the words the panel uses for it.
        private static string SlotWord(int slot)
        {
            // Slots 0 to 2 have names of their own; any other number is shown as it is.
            if (slot == 0) return "Background Hatch";
            if (slot == 1) return "Overlay Hatch";
            if (slot == 2) return "section fill";
            return "hatch slot " + slot;
        }

        private void ChangeVariantItem(BlockDef from, string vkFrom, BlockDef to)
            => ChangeVariantItem(from, vkFrom, to, (string)null, (LightVariant)null);
    }
}
