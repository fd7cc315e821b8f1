using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        #region Symbol tab  — one card, one drawn thing

        /// The hatch symbol the Sheet tab edits; null when the item has no hatch symbol.
        CategorySymbol _ssym;
        /// Rebuilds the sheet's preview once the operator stops typing, rather than
        /// on every keystroke.
        System.Windows.Threading.DispatcherTimer _ssDebounce;
        /// The slider and the angle box move together; their own changes do not do it again.
        bool _ssSync;
        /// True only once the window has loaded; edits before then do not count.
        bool _ssLoaded;

        /// Lay the Symbol tabs out from this item's current symbol.
        /// Which kind decides which face shows: a hatch, a block, or — with none picked — both open.
        void LoadSymbolTabs()
        {
            // The Clear button is judged on every load of the tabs.
            SyncClearEnabled();

            var sym = SoftSymbolInDrawing();
            // Both tabs are enabled here because, with no symbol, either kind may be chosen. The
            // sheet's save stays off since there is nothing to save to.
            if (sym == null)
            {
                // A type with NO symbol yet — placing is what puts one there.
                SymBlockTab.IsEnabled = SymHatchTab.IsEnabled = true;
                SymBlockName.Text = _def.Name;
                SymBlockNote.Text = "No symbol picked yet — the picker opens on this plant's FIRST "
                    + "placement; the choice then shows here.";
                SsHeaderText.Text = _def.Name;
                SsPatternText.Text = "No hatch symbol picked yet.";
                SsSaveBtn.IsEnabled = false;
                ApplyCardMode();
                return;
            }

            if (sym.IsHatch)
            {
                _ssym = sym;
                SymBlockTab.IsEnabled = false;               // a hatch card has no block properties
                SymHatchTab.IsEnabled = true;
                SsSaveBtn.IsEnabled = true;
                SymBlockName.Text = _def.Name;
                SymBlockNote.Text = "This item uses a HATCH symbol — block properties don't apply.";

                // LOAD — and load WITHOUT the boxes and the slider echoing each other.
                SsHeaderText.Text = sym.Name;
                SsPatternText.Text = "Pattern: " + (sym.HatchPattern ?? "?");
                // The flag is raised before any box or the slider is written, because each write
                // fires a change handler that would otherwise copy the value back into its partner
                // and start the preview timer before the window is ready.
                _ssSync = true;
                var inv = CultureInfo.InvariantCulture;
                SsScaleBox.Text = sym.HatchScale.ToString(inv);
                SsAngleBox.Text = sym.HatchAngle.ToString("0.#", inv);
                // The slider only takes 0 to 360, while the box keeps the stored angle as it is,
                // so a stored -30 shows as "-30" in the box and 330 on the slider.
                SsAngleSlider.Value = Norm360(sym.HatchAngle);
                SsColorBox.Text = string.IsNullOrEmpty(sym.HatchColor) ? "ByLayer" : sym.HatchColor;
                _ssSync = false;

                // A new timer is created on every load of the tabs. The Tick handler stops and
                // restarts the timer that ticked (its sender), not whichever timer the field holds,
                // so a timer left running by an earlier load still stops itself.
                _ssDebounce = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _ssDebounce.Tick += (a, b) =>
                {
                    // The timer is stopped first so a render fires once per pause rather than on
                    // every interval.
                    ((System.Windows.Threading.DispatcherTimer)a).Stop();
                    // While the application is busy, try again on the next tick.
                    if (Quiescence.Busy()) { ((System.Windows.Threading.DispatcherTimer)a).Start(); return; }
                    SsRenderPreviewNow();
                };
                // The preview is rendered once the window has loaded.
                if (IsLoaded) { _ssLoaded = true; SsRenderPreviewNow(); }
                else Loaded += (a, b) => { _ssLoaded = true; SsRenderPreviewNow(); };
            }
            else
            {
                // BLOCK — its properties edit on the card.
                SymHatchTab.IsEnabled = false;
                SymBlockTab.IsEnabled = true;
                SymBlockName.Text = sym.Name;

                // Keep the LAST good picture unless the symbol itself changed.
                try
                {
                    // The first load, or a symbol with a different Id, counts as a change. A
                    // reload of the same Id keeps the picture already shown.
                    bool changed = _symBlockSym == null
                        || !string.Equals(_symBlockSym.Id, sym.Id, StringComparison.Ordinal);
                    _symBlockSym = sym;
                    if (changed)
                    {
                        // The old path is cleared so the previous symbol's thumbnail never stands
                        // in for the new one.
                        _symBlockPath = null;                  // a DIFFERENT symbol — its old face is its old face
                        if (SymBlockImg != null) SymBlockImg.Source = null;
                        if (SymBlockNoImg != null) SymBlockNoImg.Visibility = Visibility.Visible;
                    }

                    // Cached FACE only.
                    var tp = ThumbnailService.SymbolThumbCached(sym);
                    // Only a thumbnail already cached and present on disk is used. If it is
                    // missing, the last good path is kept.
                    if (!string.IsNullOrEmpty(tp) && File.Exists(tp)) _symBlockPath = tp;
                }
                catch { }

                SsHeaderText.Text = _def.Name;
                SsPatternText.Text = "This item uses a BLOCK symbol — hatch properties don't apply.";
                SsSaveBtn.IsEnabled = false;
            }

            ApplyCardMode();
        }

        /// The CURRENT symbol for this item, read from the catalogue every time it
        /// is asked.
        CategorySymbol SoftSymbolInDrawing()
        {
            // No item, or an item whose SymbolId is null or empty, means there is no symbol and
            // the catalogue is not queried.
            if (_def == null || string.IsNullOrEmpty(_def.SymbolId)) return null;
            return LandscapeSuite.Data.Db.GetCategorySymbol(_def.SymbolId);
        }

        /// <summary>Block-side Change: a picker over the block symbols of this item's
        /// category, with the other Softscape types offered alongside.
        /// </summary>
        private void SymBlockChange_Click(object sender, RoutedEventArgs e) => ChangeSymbol(false);

        /// <summary>Hatch-side Change: the same contract for a hatch, offered from the
        /// Softscape hatch symbols.
        /// </summary>
        private void SymHatchChange_Click(object sender, RoutedEventArgs e) => ChangeSymbol(true);

        /// <summary>One chooser for both faces. The pick is complete on its own: it saves
        /// the link and re-draws the placed instances with their new symbol.
        /// </summary>
        private void ChangeSymbol(bool wantHatch)
        {
            try
            {
                var cats = LandscapeSuite.Data.Db.GetCategoriesFlat();
                var softRoot = LandscapeSuite.Data.Db.RootNamedIn(cats, "Softscape");

                var syms = new List<CategorySymbol>();
                List<Category> typesIds = null;
                if (wantHatch)
                {
                    if (softRoot != null)
                        syms = LandscapeSuite.Data.Db.GetCategorySymbols(softRoot.Id).Where(s => s.IsHatch).ToList();
                }
                else
                {
                    syms = LandscapeSuite.Data.Db.GetCategorySymbols(_def.CategoryId)
                        .Where(s => !s.IsHatch && !s.IsLinear).ToList();
                    if (softRoot != null)
                        typesIds = cats.Where(c => c.ParentId == softRoot.Id && c.Id != _def.CategoryId)
                            .OrderBy(c => c.Sort).ToList();
                }
                // Stops here only when there are no symbols and no other types to offer. A block
                // picker with no symbols can still open if sibling Softscape types exist.
                if (syms.Count == 0 && (typesIds == null || typesIds.Count == 0))
                {
                    SymBlockNote.Text = "no symbols available — add some via ◈ Symbols.";
                    return;
                }

                var jobKeys = LandscapeSuite.Core.JobCount.KeysInJob();
                CategorySymbol chosen;
                if (wantHatch)
                {
                    var hp = PlantHatchPick.Ask(this, _def, cats, syms, jobKeys, null, "Plant Hatch", null);
                    if (hp == null || hp.Symbol == null) return;
                    // What the pick SAVED as the link — not only what was chosen.
                    var alloc = PlantHatchPick.Keep(_def, hp);
                    chosen = PlantHatchPick.Effective(hp.Symbol, alloc);
                }
                else
                {
                    var picker = new LandscapeSuite.UI.SymbolPickerWindow(_def, cats, syms, jobKeys, typesIds);
                    if (picker.ShowDialog() != true || picker.Chosen == null) return;
                    chosen = picker.Chosen;

                    // The database is written before the in-memory copy, so if the write throws,
                    // _def still names the old symbol and the outer catch reports the failure.
                    LandscapeSuite.Data.Db.SetBlockSymbol(_def.Id, chosen.Id);
                    _def.SymbolId = chosen.Id;
                    // Any hatch this item owns in the active drawing is brought in line with the
                    // new symbol. With no drawing open it throws, and the saved link still stands.
                    try { LandscapeSuite.Drawing.HatchPlacer.SyncOwnedHatchToSymbol(_def, chosen); }
                    catch { /* no drawing open */ }
                }
                string alsoIn = null;

                // What the instances re-draw with is the layer scheme's read of THIS item.
                string layer = null;
                try { layer = LandscapeSuite.Core.LayerState.MappedLayer(_def, cats); }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the symbol's layer was not read; the plants keep theirs", ex); }
                // The drawing is repainted through a command.
                var defNow = _def; var symNow = chosen;
                LandscapeSuite.Core.ActCommands.Run(
                    "LSPLANTSYMBOL",
                    () =>
                    {
                        // The delegate may run as a document command, so its failure is reported
                        // in the note text rather than thrown back into this method.
                        int n = 0;
                        try { n = LandscapeSuite.Drawing.BlockPlacer.ReplacePlantSymbol(defNow, symNow, layer, 0, out alsoIn); }
                        catch (Exception ex)
                        {
                            // Said where the operator is reading — this window.
                            try { SymBlockNote.Text = "symbol saved, but the drawing could not be updated: " + ex.Message; } catch { }
                            return;
                        }
                        try
                        {
                            if (n > 0)
                                SymBlockNote.Text = "symbol changed — " + n + " placed instance(s) re-drawn"
                                    + (string.IsNullOrEmpty(alsoIn) ? "." : " (" + alsoIn + ").");
                            else if (!string.IsNullOrEmpty(alsoIn))
                                SymBlockNote.Text = "symbol changed — " + alsoIn + ".";
                        }
                        catch { }
                    });
                // The tabs are reloaded after the command is handed off, so the sheet reflects the
                // new link even if the drawing update has not finished yet.
                LoadSymbolTabs();                                // the sheet redraws in its new shape
                BeginSheetImages();

                // Drawings that are not open still show the old symbol: queue them for a fix
                // when they are next opened, and NAME the files.
                try
                {
                    // The closed-drawing check runs only after the link is saved. It never throws,
                    // and a null or empty result means there is nothing to report.
                    string fixes = ClosedDrawingsWithOtherSymbol(chosen.Id);
                    if (!string.IsNullOrEmpty(fixes))
                    {
                        DrawGuard.QueueFixOnOpen?.Invoke(_def.Id);
                        MessageBox.Show(
                            "The symbol of " + _def.Name + " changed, and every open drawing followed."
                            + "\n\nThis affects the following drawings, which still show the OLD symbol:\n\n"
                            + fixes
                            + "\n\nOpen each one — it re-draws itself the moment it becomes the active drawing.",
                            "Change affects other drawings", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch { /* best-effort */ }

                try { _onChanged?.Invoke(_variantKey); } catch { }
            }
            catch (Exception ex)
            {
                SymBlockNote.Text = "change failed: " + ex.Message;
            }
        }

        /// <summary>OTHER drawings of the current project — saved ones that are not open
        /// right now — whose instances still name a symbol other than the new one, grouped
        /// by drawing. Never throws: it is informative, and the change already succeeded.
        /// </summary>
        private string ClosedDrawingsWithOtherSymbol(string nowSymbolId)
        {
            try
            {
                var proj = LandscapeSuite.Data.Db.GetCurrentProject();
                if (proj == null) return null;
                // Open drawings reconciled themselves live — never name them.
                var open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Open documents are gathered first, because their instances were re-drawn by the
                // command and must not be reported as stale.
                foreach (Autodesk.AutoCAD.ApplicationServices.Document d in
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                    try { var savedPath = LandscapeSuite.Core.DrawingPath.Saved(d.Name); if (savedPath != null) open.Add(savedPath); }
                    catch { }
                var proj_paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var d in LandscapeSuite.Data.Db.GetProjectDrawings(proj.Id))
                    if (!string.IsNullOrEmpty(d.Path)) proj_paths.Add(d.Path);

                // drawing file name → instance count
                var byDrawing = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in LandscapeSuite.Data.Db.GetDrawingStyles(null))
                {
                    // Only "sym" rows whose drawing belongs to the current project are counted, so
                    // the same item placed in another project's drawings is never named.
                    if (row.Kind != "sym" || !proj_paths.Contains(row.Path)) continue;
                    // The path is made absolute before it is checked against the open drawings,
                    // whose paths go through DrawingPath.Saved. If the path cannot be resolved,
                    // the raw stored path is compared instead.
                    string resolved; try { resolved = System.IO.Path.GetFullPath(row.Path); } catch { resolved = row.Path; }
                    if (open.Contains(resolved)) continue;                // reconciled live, while open
                    var key = row.ItemKey ?? "";
                    var dl = key.IndexOf('\u0001');
                    if (dl >= 0) key = key.Substring(0, dl);
                    // Rows are matched on the item's count key, not its name, so stored names that
                    // differ in form but resolve to the same key still count as this item.
                    if (!string.Equals(
                        LandscapeSuite.Core.CountEngine.KeyForStoredName(key),
                        LandscapeSuite.Core.CountEngine.KeyOf(_def),
                        StringComparison.OrdinalIgnoreCase)) continue;
                    // A drawing whose stored symbol already equals the new one is current and is
                    // left out. A null stored value compares as empty.
                    if (string.Equals(row.Value ?? "", nowSymbolId ?? "", StringComparison.OrdinalIgnoreCase)) continue; // follows
                    var baseName = System.IO.Path.GetFileName(row.Path);
                    // Counts for the same file name are summed, so one drawing listed under
                    // several rows shows as one line. Two files with the same name in different
                    // folders also merge into one line.
                    byDrawing.TryGetValue(baseName, out int acc);
                    byDrawing[baseName] = acc + row.N;
                }
                if (byDrawing.Count == 0) return null;

                var lines = new List<string>();
                foreach (var kv in byDrawing) lines.Add("· " + kv.Value + " in " + kv.Key);
                return string.Join("\n", lines.ToArray());
            }
            catch { return null; }
        }

        /// <summary>Drop this item's symbol link — hatch or block. Refused while the item
        /// is placed anywhere in the project.
        /// </summary>
        private void SymClear_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // REFUSED while this item is placed in the job: an instance with nothing
                // to draw it as is not allowed.
                if (LandscapeSuite.Core.JobCount.KeysInJob().Contains(LandscapeSuite.Core.CountEngine.KeyOf(_def)))
                {
                    // The Clear button's state is refreshed here, since the job count may have
                    // changed since the tabs were last loaded.
                    SyncClearEnabled();
                    var held = WherePlacedInJob(_def.Name ?? "");
                    SymBlockNote.Text = "can't clear while " + _def.Name + " is placed in this project — " + held;
                    MessageBox.Show(_def.Name + " is still placed in this project, so its symbol cannot be dropped — those instances would have nothing to draw them as."
                        + "\n\nStill placed in:\n" + held.Replace(" · ", "\n")
                        + "\n\nErase them (the whole project, not just this drawing), or use ◈ Change block to swap them to another symbol. "
                        + "If a file above no longer has it, that drawing's stored count is out of date — Project tab → ⟳ re-reads them.", LandscapeSuite.Core.Brand.Product,
                        MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                var sym = SoftSymbolInDrawing();
                string kind = sym == null ? null : (sym.IsHatch ? "hatch symbol" : "block symbol");
                // The confirmation names exactly what is about to go.
                if (sym != null && !Ask.Act(this, "Drop the Symbol", "Drop " + _def.Name + "'s " + kind + " \"" + sym.Name + "\"?",
                    "Nothing in this project is drawn with it, so nothing in the drawing changes. "
                    + "The picker will ask again on this item's next placement.",
                    "Drop the Symbol", "Keep It", "You would have to pick the same one back by hand.")) return;
                // After the link is nulled, the reload takes the no-symbol branch and opens both
                // tabs.
                LandscapeSuite.Data.Db.SetBlockSymbol(_def.Id, null);
                _def.SymbolId = null;
                LoadSymbolTabs();
                try { _onChanged?.Invoke(_variantKey); } catch { }   // the badge and collapse refresh
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("CardSheetWindow.SymClear_Click - the symbol link was not dropped", ex);
            }
        }

        /// <summary>
        /// Folds any angle into [0, 360) for the slider: -30 becomes 330 and 725 becomes 5. C# %
        /// keeps the sign of the dividend, so a negative remainder needs 360 added back.
        /// </summary>
        private static double Norm360(double a) { a %= 360; return a < 0 ? a + 360 : a; }

        // ---- SHEET (hatch symbol) — LIVE preview --------------------------------

        /// <summary>Any change to the inputs re-arms a short debounce; the preview
        /// does not rebuild until the operator pauses.
        /// </summary>
        private void SsDirty()
        {
            // Edits made before the window has loaded, or when there is no hatch symbol and
            // therefore no timer, never schedule a render.
            if (!_ssLoaded || _ssDebounce == null) return;
            // Stopping before starting restarts the 350 ms wait, so rapid keystrokes delay the
            // render until typing pauses.
            _ssDebounce.Stop();
            _ssDebounce.Start();
        }

        /// <summary>Typing in one of the boxes.</summary>
        private void SsField_Changed(object sender, TextChangedEventArgs e) => SsDirty();

        /// <summary>The slider MOVED — keep the box beside it in step.</summary>
        private void SsAngleSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Ignores the change when this method or the angle box caused it, which breaks the
            // echo between the two controls.
            if (_ssSync) return;
            _ssSync = true;
            SsAngleBox.Text = SsAngleSlider.Value.ToString("0.#", CultureInfo.InvariantCulture);
            _ssSync = false;
            SsDirty();
        }

        /// <summary>Typing an angle — move the slider too, but only when the number parses.</summary>
        private void SsAngleBox_Changed(object sender, TextChangedEventArgs e)
        {
            if (_ssSync) return;
            // Text that does not parse leaves the slider where it is, but the debounce is still
            // restarted. The render then returns early through SsReadInputs.
            if (double.TryParse(SsAngleBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out double a))
            { _ssSync = true; SsAngleSlider.Value = Norm360(a); _ssSync = false; }
            SsDirty();
        }

        /// <summary>Parse the three boxes into hatch properties, or return false.</summary>
        private bool SsReadInputs(out double scale, out double angle, out string color)
        {
            scale = 0; angle = 0; color = null;
            var inv = CultureInfo.InvariantCulture;
            // A scale of zero or below fails the read, and so does one that does not parse.
            if (!double.TryParse(SsScaleBox.Text.Trim(), NumberStyles.Any, inv, out scale) || scale <= 0) return false;
            if (!double.TryParse(SsAngleBox.Text.Trim(), NumberStyles.Any, inv, out angle)) return false;
            color = SsColorBox.Text.Trim();
            // A blank colour is read as ByLayer, so an empty box is still a valid save.
            if (color.Length == 0) color = "ByLayer";
            return true;
        }

        /// <summary>Render the preview swatch from the boxes' current values — a
        /// throwaway symbol with this symbol's pattern, drawn to a fixed file.</summary>
        private void SsRenderPreviewNow()
        {
            if (_ssym == null) return;
            if (!SsReadInputs(out double scale, out double angle, out string color)) return;
            try
            {
                SsPreviewNote.Visibility = Visibility.Visible;
                // The preview always writes to the same swatch name, so each render overwrites the
                // last file instead of adding a new one.
                var path = ThumbnailService.RenderHatchSwatch(new CategorySymbol
                {
                    Kind = "hatch",
                    HatchPattern = _ssym.HatchPattern,
                    HatchScale = scale,
                    HatchAngle = angle,
                    HatchColor = color
                }, "_hpreview_sheet");
                // Loaded through LoadImg with a size of 500 rather than bound to the path
                // directly, so a file that was just overwritten still shows its new picture.
                if (path != null) SsPreview.Source = LoadImg(path, 500);
            }
            catch { }
            finally
            {
                // The "rendering" note is hidden even when the render throws, so it never stays on
                // screen.
                SsPreviewNote.Visibility = Visibility.Collapsed;
            }
        }

        // ==================== CARD workspace ====================

        private void SheetTabs_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
            => ApplyCardMode();

        /// <summary>Bring one group into view.
        /// </summary>
        internal void ShowGroup(HeaderedContentControl g)
        {
            if (g == null) return;
            g.Visibility = Visibility.Visible;
            // A shown group can sit BELOW the visible area, and the click then reads
            // as a button that does nothing at all.
            try { g.BringIntoView(); }
            catch (Exception ex) { Fault.Note("CardSheetWindow.ShowGroup — the group is visible but not scrolled to", ex); }
        }

        /// <summary>Put the toolbar and title in the mode the item and the active tab call for.
        /// </summary>
        private void ApplyCardMode()
        {
            // The image search and the edit button belong to a RAW variant.
            if (ImgSearchBtn != null) ImgSearchBtn.Visibility = IsRaw ? Visibility.Visible : Visibility.Collapsed;
            if (EditBtn != null) EditBtn.Visibility = IsRaw ? Visibility.Visible : Visibility.Collapsed;
            // The hatch save buttons are always shown; in placement mode the hatch save also places.
            if (SaveHatchBtn != null)
            {
                SaveHatchBtn.Visibility = Visibility.Visible;
                if (_placementMode) SaveHatchBtn.Content = "✔ Use These & Place";
            }
            if (SsSaveBtn != null) SsSaveBtn.Visibility = Visibility.Visible;
            if (IsCardMode)
            {
                Title = (_jobTier ? "Project Card  |  " : "Library Card  |  ") + _def.Name
                    + (CatText != null && !string.IsNullOrEmpty(CatText.Text) ? "  ·  " + CatText.Text : "");
                if (DeleteBtn != null) { DeleteBtn.Content = _jobTier ? "Take Off the Project" : "Delete";
                    DeleteBtn.ToolTip = _jobTier ? "Remove this item from the project's list. Refused while anything is drawn with it; the library is untouched." : "Delete this card from the library."; }
                // The image search and the edit button are not offered on a card.
                if (ImgSearchBtn != null) ImgSearchBtn.Visibility = Visibility.Collapsed;
                if (EditBtn     != null) EditBtn.Visibility     = Visibility.Collapsed;
                if (FillBtn != null) { FillBtn.Content = "Save"; FillBtn.ToolTip
                    = "Write the card: its name, spec, sizes, attributes and photos — and move the DWG if it was re-filed."; }
                if (CloseBtn != null) CloseBtn.Content = "Cancel";
                if (CodeChip != null && string.IsNullOrEmpty(CodeChip.Text)) CodeChip.Text = "";

            }
            else
            {
                if (FillBtn != null) { FillBtn.Content = "Save"; FillBtn.ToolTip
                    = "Commit what is open here, then make the drawing and the schedule agree with it — the placed hatches are restyled and the schedule symbol re-rendered. Fill an area now lives in Project Items."; }
            }
            SyncVariantHead(); SyncTakeDoor();
            if (Making) MakingChrome();
            BuildRefBody();
        }

        #endregion

        #region Symbol tab  — one card, one drawn thing

        // ---- SHEET (hatch symbol) — save ---------------------------------

        /// <summary>Save — writes the sheet's values back to the SYMBOL (so every item
        /// using this symbol gets them) and re-draws its placed instances.</summary>
        private void SsSave_Click(object sender, RoutedEventArgs e)
        {
            if (_ssym == null) return;
            if (!SsReadInputs(out double scale, out double angle, out string color))
            { SsErr("Scale must be positive; angle must be a number."); return; }
            // ByLayer and ByBlock are accepted as they are. Any other value must be a colour that
            // SpecToColor can read.
            if (!color.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)
                && !color.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)
                && LandscapeSuite.Core.HatchImporter.SpecToColor(color) == null)
            { SsErr("Color must be ByLayer, #RRGGBB or an ACI number 1–255."); return; }

            try
            {
                // The values are written to the symbol itself, so every item that uses this symbol
                // picks them up.
                LandscapeSuite.Data.Db.SetHatchProps(_ssym.Id, scale, angle, color);
                _ssym.HatchScale = scale; _ssym.HatchAngle = angle; _ssym.HatchColor = color;
                try { LandscapeSuite.Drawing.HatchPlacer.SyncOwnedHatchToSymbol(_def, _ssym); }
                catch { /* no drawing open — the VALUES are saved; the next placement uses them */ }

                // Re-render its swatch, REUSING the file when there is one.
                string reuse = string.IsNullOrEmpty(_ssym.ThumbPath)
                    ? "sym_" + Guid.NewGuid().ToString("N")
                    : Path.GetFileNameWithoutExtension(_ssym.ThumbPath);
                var path = ThumbnailService.RenderHatchSwatch(_ssym, reuse);
                // The database is updated only when the render produced a different path, which
                // avoids a write when the file was simply overwritten.
                if (path != null && path != _ssym.ThumbPath)
                {
                    LandscapeSuite.Data.Db.SetCategorySymbolThumb(_ssym.Id, path);
                    _ssym.ThumbPath = path;
                }

                SsErrorText.Visibility = Visibility.Collapsed;
                string alsoIn = null;
                string layer = null;
                try { layer = LandscapeSuite.Core.LayerState.MappedLayer(_def, LandscapeSuite.Data.Db.GetCategoriesFlat()); }
                catch (Exception ex) { Fault.Note("CardSheetWindow — the hatch's layer was not read; the plants keep theirs", ex); }
                var defNow = _def; var symNow = _ssym;
                // "saved." is shown before the command runs, and the command's own message
                // replaces it if it reports.
                SsMsg.Text = "saved.";
                // The drawing is repainted through a command.
                LandscapeSuite.Core.ActCommands.Run(
                    "LSPLANTSYMBOL",
                    () =>
                    {
                        int n = 0;
                        try { n = LandscapeSuite.Drawing.BlockPlacer.ReplacePlantSymbol(defNow, symNow, layer, 0, out alsoIn); }
                        catch (Exception ex)
                        {
                            try { SsMsg.Text = "saved, but the drawing could not be updated: " + ex.Message; } catch { }
                            return;
                        }
                        try
                        {
                            SsMsg.Text = n > 0
                                ? "saved — " + n + " placed hatch(es) re-drawn" + (string.IsNullOrEmpty(alsoIn) ? "." : " (" + alsoIn + ").")
                                : (string.IsNullOrEmpty(alsoIn) ? "saved." : "saved — " + alsoIn + ".");
                        }
                        catch { }
                    });

                // Drawings that are not open still show the old symbol: queue them for a fix
                // when they are next opened, and name the files. The symbol keeps its id, so no
                // id is passed and every closed drawing that names a symbol for this item counts.
                try
                {
                    string fixes = ClosedDrawingsWithOtherSymbol(null);
                    if (!string.IsNullOrEmpty(fixes))
                    {
                        DrawGuard.QueueFixOnOpen?.Invoke(_def.Id);
                        MessageBox.Show(
                            "The symbol of " + _def.Name + " changed, and every open drawing followed."
                            + "\n\nThis affects the following drawings, which still show the OLD symbol:\n\n"
                            + fixes
                            + "\n\nOpen each one — it re-draws itself the moment it becomes the active drawing.",
                            "Change affects other drawings", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch { /* best-effort */ }
                try { _onChanged?.Invoke(_variantKey); } catch { }
            }
            catch (Exception ex)
            {
                SsErr("Save failed: " + ex.Message);
            }
        }

        private void SsErr(string m) { SsErrorText.Text = m; SsErrorText.Visibility = Visibility.Visible; }

        #endregion

        #region Card workspace

        private void Fill_Click(object sender, RoutedEventArgs e)
        {
            // An open proposal is committed, and that is all.
            if (Making) { CommitMaking(); return; }
            // Each earlier step returns true when it has handled the save, and then nothing after
            // it runs. The order decides which save wins.
            if (HvSave()) return;
            if (FillFromCard()) return;
            // Records whether this variant was saved before the save, so OwnSayFailed speaks only
            // when it was not.
            bool wasSaved = OwnSaved(_variantKey);
            if (IsCardMode) SaveCard(); else SaveSheet();
            if (!wasSaved) OwnSayFailed();
        }

        /// <summary>
        /// Save the sheet: a hardscape variant card commits its card; an open swatch
        /// saves that hatch; otherwise the overlay thumbnail is refreshed. In placement
        /// mode, a variant with a pattern allocated closes the sheet so the caller places.
        /// </summary>
        private void SaveSheet()
        {
            try
            {
                // CommitCard returns false rather than apply a name matching no hatch,
                // so a refusal is not a Save.
                if (IsHardVariantCard())
                {
                    // Read before CommitCard runs, because the commit clears the dirty state that
                    // decides whether the sheet closes.
                    bool wasCardDirty = CardDirty;
                    if (!CommitCard()) return;
                    BuildRefBody();
                    // A first choice closes the sheet so the caller places; a re-choice stays open.
                    if (wasCardDirty && _placementMode
                        && Db.GetBlockHatches(_def.Id, _variantKey ?? "").Any(h => h.Slot <= 1 && !string.IsNullOrEmpty(h.Pattern)))
                    {
                        // The guard is released before the dialog ends, so the caller can place
                        // right away.
                        _guard?.Release();
                        Hn.EndDialog(this, true);
                    }
                    return;
                }
                // When a swatch is open for editing, saving that hatch is the whole save, and the
                // thumbnail refresh is skipped.
                if (_hEdit >= 0) { SaveHatch(_hEdit); return; }   // the open swatch IS the save
                ThumbnailService.RefreshOverlayThumb(_def.Id, _variantKey);
                _onChanged?.Invoke(_variantKey);
                Say("Saved — the drawing and the schedule now match this sheet.");

                // In placement mode the sheet ends too, so the caller places — but only
                // once a pattern is allocated.
                if (_placementMode &&
                    Db.GetBlockHatches(_def.Id, _variantKey ?? "").Any(h => h.Slot <= 1 && !string.IsNullOrEmpty(h.Pattern)))
                    Hn.EndDialog(this, true);
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("CardSheetWindow.SaveSheet", ex);
                Say("Could not save it: " + ex.Message);
            }
        }

        /// <summary>Fill the card: title, photo and the category's spec fields.</summary>
        private void Load(string categoryDisplay)
        {
            Title = "Variant Card  |  " + _def.Name
                + (string.IsNullOrEmpty(categoryDisplay) ? "" : "  ·  " + categoryDisplay);
            CatText.Text = categoryDisplay ?? "";
            if (_jobTier && LibBtn != null) LibBtn.Visibility = Visibility.Collapsed;   // already the library's
            // Lighting in a project offers neither delete nor library.
            if (_jobTier && RootIs("Lighting"))
            { DeleteBtn.Visibility = Visibility.Collapsed; LibBtn.Visibility = Visibility.Collapsed; }
            // photo: the item's own photo, else the first of its pool that exists.
            var photo = _def.PhotoPath;
            // Falls back to the first pool photo that exists on disk. If none exists, _photoPath
            // is left unchanged.
            if (string.IsNullOrEmpty(photo) || !File.Exists(photo))
                foreach (var p in LandscapeSuite.Data.Db.GetBlockPhotos(_def.Id))
                    if (File.Exists(p)) { photo = p; break; }
            if (!string.IsNullOrEmpty(photo) && File.Exists(photo)) _photoPath = photo;

            // the spec fields — whatever this category defined, nothing fixed.
            var specs = LandscapeSuite.Data.Db.GetCategoryFields(_def.CategoryId);
            var vals = LandscapeSuite.Data.Db.ItemProps(_def.Id);
            if (specs.Count == 0)
            {
                SpecsPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "No spec fields on this category yet — add them with the Properties button.",
                    Foreground = new SolidColorBrush(Color.FromRgb(130, 130, 130)), TextWrapping = TextWrapping.Wrap
                });
                return;
            }
            // The VARIANT's own properties.
            var variantKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                { "dimensions", "application", "laying_pattern", "finish" };
            // The VARIANT facets come from this sheet's own variant key.
            string dim = null, app = null, lay = null, fin = null;
            // A raw item has no variant key, so its variant facets stay null and their rows show
            // "chosen per variant".
            if (!IsRaw) LandscapeSuite.Core.CountEngine.SplitVariantKey(_variantKey, out dim, out app, out lay, out fin);

            foreach (var s in specs)
            {
                bool have = vals.TryGetValue(s.Key, out var v) && !string.IsNullOrWhiteSpace(v);
                // A variant field shows the variant's value, not the item's.
                bool variant = variantKeys.Contains(s.Key);
                if (variant)
                {
                    // Any variant key that is not dimensions, application or laying_pattern falls
                    // through to fin, so the set above and this chain must be kept in step.
                    v = s.Key == "dimensions" ? dim
                      : s.Key == "application" ? app
                      : s.Key == "laying_pattern" ? lay : fin;
                    have = !string.IsNullOrWhiteSpace(v);
                }
                // The table arrives with the first row.
                if (_specGrid == null)
                {
                    // The grid is created only once a row is about to be added. This method
                    // returns earlier when the category has no fields, so no empty table is ever
                    // placed.
                    _specGrid = Hn.Table(this);
                    SpecsPanel.Children.Add(_specGrid);
                }
                Hn.Row(this, _specGrid, s.Label,
                    have ? v.Trim()
                         : variant ? "chosen per variant"
                                   : "—", !have, have ? null : "amber");
            }
        }

        #endregion
    }
}
