/*
 * Shows and edits the variant side of a material card sheet. It lists variants with their placed
 * amounts and hatch state, opens a child sheet for each variant, picks one to place in plan or
 * section, and fills the variant property pickers. It also takes a card off the project or deletes
 * it from the library, and lends a legacy panel to a separate window. It adds the drawn-tile and
 * This One groups to RefBody. Many paths end by calling BuildRefBody after a child window closes
 * or a save callback fires, and they share _def, _variantKey, Making and _thisOne. Most failures
 * go to Fault.Note and are not thrown on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using MessageBox = System.Windows.MessageBox;
using Lay = LandscapeSuite.Core.Lay;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow : Window
    {
        // A legacy panel the sheet hosts opens in a window of its own; its content
        // goes back to the sheet when that window closes.
        private void RevealLegacy(HeaderedContentControl panel)
        {
            // A null panel, or content that is not a UIElement, opens nothing.
            if (panel == null) return;
            UIElement content = panel.Content as UIElement;
            if (content == null) return;

            // With no header, the window title starts with "Edit".
            string header = panel.Header == null ? "Edit" : panel.Header.ToString();
            Window host = new Window
            {
                Title = header + "  |  " + (_def == null ? "" : _def.Name),
                Width = 820,
                Height = 600,
                MinWidth = 560,
                MinHeight = 380,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = B("HnWindow"),
                Foreground = B("HnInk"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12
            };
            // Gives the new window the sheet's own resource dictionary, so brushes and styles the
            // moved content looks up by key still resolve there.
            host.Resources = Resources;

            DockPanel frame = new DockPanel();
            Border statusBar = new Border
            {
                Height = 34,
                Background = B("HnStatus"),
                BorderBrush = B("HnEdge"),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            DockPanel bar = new DockPanel { Margin = new Thickness(8, 0, 8, 0) };
            // The Close button is docked right and added before the text, so the text, as the
            // DockPanel's last child, fills the rest of the bar.
            Button close = Hn.Btn(this, "Close", () => host.Close());
            close.MinWidth = 90;
            close.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(close, Dock.Right);
            bar.Children.Add(close);
            bar.Children.Add(new TextBlock
            {
                Text = "Changes here save with this editor's own Save.",
                FontSize = 11,
                Foreground = B("HnInk3"),
                VerticalAlignment = VerticalAlignment.Center
            });
            statusBar.Child = bar;
            // The status bar is docked bottom and added before the scroll viewer, so the scroll
            // viewer, added last, takes the remaining space.
            DockPanel.SetDock(statusBar, Dock.Bottom);
            frame.Children.Add(statusBar);

            // The content is detached from the panel first: a WPF element has one logical parent,
            // so adding it to the ScrollViewer while the panel still holds it would throw.
            panel.Content = null;
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = content,
                Padding = new Thickness(4)
            };
            frame.Children.Add(scroll);
            host.Content = frame;
            // On close, the content is taken out of the scroll viewer before it goes back into the
            // panel, for the same single-parent reason. The sheet's reference body is then rebuilt
            // around it.
            host.Closed += (s, e) =>
            {
                try
                {
                    scroll.Content = null;
                    host.Content = null;
                    panel.Content = content;
                    BuildRefBody();
                }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("CardSheetWindow — the editor's panel was not returned to the sheet; re-open the sheet to get it back", ex);
                }
            };
            // The window is modal and owned by the sheet, so the sheet cannot be used while the
            // panel is lent out.
            host.ShowDialog();
        }

        /// <summary>
        /// Has two paths. On the project tier it removes only the project's copy. Otherwise it
        /// deletes the card from the library, and only when nothing in the drawing is placed on it.
        /// </summary>
        internal void DeleteCard_Click(object sender, RoutedEventArgs e)
        {
            // Without a loaded card there is nothing to remove.
            if (_def == null) return;

            if (_jobTier)
            {
                try
                {
                    // A card still drawn on the project is refused outright, with no confirmation
                    // offered.
                    if (LandscapeSuite.Data.Db.IsDrawnOnJob(_def.Id))
                    {
                        MessageBox.Show(this, "\"" + _def.Name + "\" is used on this project.\n\nIt cannot be taken off the list while anything is drawn with it: the schedule and the bill carry it either way.\n\nErase what is drawn with it first.", "It Is in Use", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    // Ask.Act returns false when the user keeps the item, and nothing changes.
                    if (!Ask.Act(this, "Take Off the Project", "Take \"" + _def.Name + "\" off this project?", "Its copy on this project goes; the library is untouched.", "Take It Off", "Keep It", "Adding it again from the library brings a fresh copy."))
                        return;
                    LandscapeSuite.Data.Db.RemoveJobItem(_def.Id);
                    if (_onChanged != null)
                    {
                        // The listener gets the removed id; anything it throws is swallowed so the
                        // sheet still closes.
                        try { _onChanged(_def.Id); } catch { }
                    }
                    Close();
                }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("CardSheetWindow — take off the project", ex);
                    MessageBox.Show(this, "Could not take it off: " + ex.Message, "Take Off the Project", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Returns here so the library delete below never runs on the project tier.
                return;
            }

            // A count that cannot be worked out counts as placed: nothing is deleted on a guess.
            int placed = 0;
            try
            {
                // Adds up placements for each declared variant plus the empty key, i.e. objects
                // drawn as the card with no variant. Example: declared variants placed 0 and 3
                // times, plus 0 with no variant, gives 3, and the delete stops.
                foreach (string variant in LandscapeSuite.Data.Db.GetDeclaredVariants(_def.Id))
                    placed += CountPlacedOf(variant);
                placed += CountPlacedOf("");
            }
            catch
            {
                placed = 1;
            }
            if (placed > 0)
            {
                MessageBox.Show(this, placed.ToString() + " object(s) in this drawing are drawn as this material.\n\nErase them first — deleting the card would leave them describing something that no longer exists.", "Delete card", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The user must confirm; declining leaves the library untouched.
            if (!Ask.Act(this, "Delete the Card", "Delete " + _def.Name + " and everything under it?", "· its variants and their allocated hatches\n· its build-up links and this project's rates\n· the card, its photo and its spec fields\n\nNothing in the drawing changes — nothing is placed on it.", "Delete " + _def.Name, "Keep It", "Ctrl+Z will not bring it back: this is a library change, not a drawing one."))
                return;
            try
            {
                // A non-empty message from DeleteBlock is only shown: the listeners are still told
                // and the sheet still closes afterwards.
                string said = LandscapeSuite.Data.Db.DeleteBlock(_def.Id);
                if (!string.IsNullOrEmpty(said))
                    MessageBox.Show(this, said, "Delete card", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // On failure the method returns before notifying or closing, so the sheet stays
                // open on the card.
                LandscapeSuite.Core.Fault.Note("CardSheetWindow.DeleteCard — nothing was deleted", ex);
                MessageBox.Show(this, "Could not delete that — " + ex.Message, "Delete card", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_onChanged != null)
            {
                // After a library delete the listener receives null rather than the id.
                try { _onChanged(null); } catch { }
            }
            Close();
        }

        internal void ShowInLibrary_Click(object sender, RoutedEventArgs e)
        {
            // With no handler attached, a message explains why nothing happens; a handler that
            // throws is logged and the sheet stays as it is.
            if (ShowInLibraryRequested == null)
            {
                MessageBox.Show(this, "The library page is the palette's — this sheet was opened without it.", "Show in the Library", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                ShowInLibraryRequested(_def);
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("CardSheetWindow.ShowInLibrary", ex);
            }
        }

        /// <summary>
        /// Returns the code chip's text, or "" when the chip is missing or empty. ShowVariantChip
        /// writes "—" when no code is known, so that dash comes back as it is.
        /// </summary>
        private string CodeText()
        {
            string code = CodeChip == null ? null : CodeChip.Text;
            if (!string.IsNullOrEmpty(code)) return code;
            return "";
        }

        public void ShowThisOne(ThisOnePick.Picked picked)
        {
            // The group reports messages through CardSay and asks for a refresh, which is skipped
            // while a new card is being made.
            _thisOne = ThisOneGroup.For(this, picked,
                (string s, bool bad) => CardSay(s, bad),
                () => { if (!Making) BuildRefBody(); });
            // Lets the group show the type-properties button built by TypePropsThisOneAct.
            if (_thisOne != null)
                _thisOne.RunTypeAct = TypePropsThisOneAct;
            // Rebuilds at once only when a group exists and the sheet is not in making mode.
            if (_thisOne != null && !Making)
                BuildRefBody();
        }

        /// <summary>
        /// Appends the This One group to RefBody when one is set; a build failure is logged and the
        /// group is simply missing.
        /// </summary>
        private void RefThisOne()
        {
            if (_thisOne == null) return;
            try
            {
                RefBody.Children.Add(_thisOne.Build());
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("CardSheetWindow — This One is not shown", ex);
            }
        }

        private void RefDrawnTile()
        {
            // Shown only for an existing hard variant card with a variant key, outside making mode
            // and not raw or soft.
            if (Making || IsRaw || _soft || !IsHardVariantCard() || _def == null || string.IsNullOrEmpty(_variantKey))
                return;
            try
            {
                // When TileRoom has no request for this variant, a bare one is made from the
                // card's id and name.
                TileAsk ask = TileRoom.ForVariant(_def.Id, _variantKey);
                if (ask == null)
                {
                    ask = new TileAsk();
                    ask.BlockId = _def.Id;
                    ask.ItemName = _def.Name ?? "";
                }
                if (string.IsNullOrEmpty(ask.ItemName))
                    ask.ItemName = _def.Name ?? "";

                StackPanel body = new StackPanel();
                Grid table = Hn.Table(this, 110);
                string state, why;
                bool canOpen;
                // On a modal thread the tile cannot be drawn yet, so the tooltip and hint show
                // TileAfterClose instead of the reason text.
                bool modal = ComponentDispatcher.IsThreadModal;
                // Handles a drawn laying pattern. It opens only if the pattern's tile exists in
                // the project.
                if (!ask.IsLook)
                {
                    Lay.DrawnTileDef tile = ask.Existing;
                    Hn.Row(this, table, "Laying Pattern", ask.BondName + " · drawn");
                    if (tile != null)
                        Hn.Row(this, table, "Repeat", Num(tile.W) + " × " + Num(tile.H) + " · " + Lay.DrawnTile.RuleName(tile.Rule));
                    state = "a laying pattern";
                    canOpen = tile != null;
                    why = tile == null ? "the laying pattern's tile is not in the project" : "the laying pattern's own tile · Save re-lays the areas in this drawing";
                }
                else
                {
                    bool hasSize = ask.Size != null && ask.Size.L > 0 && ask.Size.W > 0;
                    Lay.DrawnTileDef look = ask.Existing;
                    Hn.Row(this, table, "Look", look == null ? "none drawn" : Lay.DrawnTile.RuleName(look.Rule) + " · " + look.Segs.Count.ToString() + " lines");
                    if (hasSize)
                        Hn.Row(this, table, "Size", Num(ask.Size.L) + " × " + Num(ask.Size.W));
                    state = look == null ? "none" : "drawn";
                    canOpen = hasSize;
                    why = !hasSize ? "a tile is drawn on the variant's size: this variant has none" : "a print or an inlay on this size · laid in the variant's own laying pattern";
                }
                // After the tile is saved the card is redrawn so the rows show the new tile.
                ask.Saved = (Lay.DrawnTileDef d) => TileSaved();

                Button door = Hn.BtnSmall(this, TileRoom.DoorWord(ask), () => TileDoor(ask));
                door.IsEnabled = canOpen;
                // A disabled door explains why in its tooltip; ShowOnDisabled is needed because
                // WPF hides tooltips on disabled controls by default.
                door.ToolTip = !canOpen ? why : (modal ? TileAfterClose : null);
                ToolTipService.SetShowOnDisabled(door, true);
                body.Children.Add(table);
                door.Margin = new Thickness(8, 6, 8, 0);
                door.HorizontalAlignment = HorizontalAlignment.Left;
                body.Children.Add(door);
                body.Children.Add(Hn.Hint(this, canOpen && modal ? TileAfterClose : why));
                RefBody.Children.Add(Hn.Group(this, "Its Tile", state, null, body));
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("CardSheetWindow — Its Tile is not shown", ex);
            }
        }

        /// <summary>
        /// Opens the tile room to draw a pieces tile for the card. After saving, the new tile's
        /// name is picked as the "pat" choice, but only in making mode with a draft present, and
        /// after the choices are reloaded so the name is among them.
        /// </summary>
        private void DrawPiecesDoor()
        {
            TileAsk ask = new TileAsk
            {
                Kind = "pieces",
                BlockId = _def.Id,
                ItemName = _def.Name ?? "",
                Saved = (Lay.DrawnTileDef d) =>
                {
                    try
                    {
                        if (!Making || _draft == null) return;
                        _choices = VariantChoices.Load(_def.Id);
                        Pick("pat", d.Name);
                    }
                    catch (Exception ex)
                    {
                        LandscapeSuite.Core.Fault.Note("CardSheetWindow — the drawn laying pattern was saved but not picked", ex);
                    }
                }
            };
            TileDoor(ask);
        }

        /// <summary>
        /// Asks TileRoom to open the tile and reports the outcome on the card. It needs an active
        /// AutoCAD document.
        /// </summary>
        private void TileDoor(TileAsk ask)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null)
                {
                    CardSay("Open a drawing first: the tile is drawn in AutoCAD.", true);
                    return;
                }
                bool modal = ComponentDispatcher.IsThreadModal;
                // Outside a modal loop, a command running in the drawing blocks the request, and
                // the user is asked to finish it first.
                if (!modal && !string.IsNullOrEmpty(doc.CommandInProgress))
                {
                    CardSay("Finish the command in the drawing first, then press it again.", true);
                    return;
                }
                if (!TileRoom.Request(ask))
                {
                    CardSay("The tile did not open.", true);
                    return;
                }
                // The confirmation differs by modality: a modal sheet tells the user the tile
                // opens after close.
                CardSay(modal ? TileAfterClose : TileOpensLine, false);
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("CardSheetWindow — the tile's door", ex);
            }
        }

        /// <summary>
        /// Redraws the reference body after a tile save unless a new card is being made; failures
        /// are logged only.
        /// </summary>
        private void TileSaved()
        {
            try
            {
                if (!Making) BuildRefBody();
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("CardSheetWindow — the card was not redrawn after the tile was saved", ex);
            }
        }

        /// <summary>
        /// Returns the button that opens the type properties, or null when there is no card, in
        /// making mode, or when the variant's application is not one KerbProps takes and it has no
        /// site card.
        /// </summary>
        private UIElement TypePropsThisOneAct()
        {
            if (_def == null || Making) return null;
            string application = TypePropertiesWindow.ApplicationOf(_def, _variantKey ?? "");
            bool hasSiteCard = TypePropertiesWindow.SiteCardOf(_def, _variantKey ?? "").Length > 0;
            if (!LandscapeSuite.Core.Types.KerbProps.Takes(application) && !hasSiteCard) return null;

            string title = TypePropertiesWindow.TitleFor(_def, _variantKey ?? "");
            Button open = Hn.BtnSmall(this, title + "…", () =>
            {
                try
                {
                    // When the properties window reports back, _kerbVals is cleared before the
                    // body is rebuilt.
                    TypePropertiesWindow.Open(this, _def, _variantKey ?? "", () =>
                    {
                        _kerbVals = null;
                        BuildRefBody();
                    });
                }
                catch (Exception ex)
                {
                    LandscapeSuite.Core.Fault.Note("CardSheetWindow — the Properties window did not open from This One", ex);
                    CardSay(title + " did not open: " + ex.Message, true);
                }
            });
            open.Margin = new Thickness(0, 0, 4, 4);
            // The tooltip says Save redraws this type's runs, so changes here reach every run of
            // the type.
            open.ToolTip = "What every piece of this run's type shares: its profile, section and joints. Save redraws its runs.";
            return open;
        }

        internal void LikeThisOnOpen()
        {
            // Starts a new variant seeded from the current variant key.
            StartNew(_variantKey);
        }

        // The project's bill when there is one; otherwise a count of this drawing.
        private List<CountRow> JobOrDrawingRows()
        {
            List<CountRow> rows = JobCount.BillRows();
            // A null from BillRows means no project bill; an empty list is a real, empty bill and
            // is returned as it is.
            if (rows != null) return rows;
            try
            {
                // A failed drawing scan yields an empty list, so callers see nothing placed rather
                // than an error.
                return CountEngine.Scan(false, LandscapeSuite.Data.Db.BlocksJobFirst(), LandscapeSuite.Data.Db.GetCategoriesFlat());
            }
            catch
            {
                return new List<CountRow>();
            }
        }

        private void BuildVariantsList()
        {
            // Lighting cards show no variant usage, so the usage area is cleared and the list is
            // not built.
            if (RootIs("Lighting"))
            {
                UsageHost.Children.Clear();
                return;
            }
            // Records when the list was last built.
            _lastVarBuild = DateTime.Now;
            try
            {
                List<string> keys = new List<string>();
                // Keys come from three sources in turn: declared, allocated, then counted. Empty
                // keys and duplicates are skipped.
                foreach (string key in LandscapeSuite.Data.Db.GetDeclaredVariants(_def.Id))
                    if (!string.IsNullOrEmpty(key) && !keys.Contains(key)) keys.Add(key);
                foreach (string key in LandscapeSuite.Data.Db.GetAllocatedVariants(_def.Id))
                    if (!string.IsNullOrEmpty(key) && !keys.Contains(key)) keys.Add(key);

                Dictionary<string, double> amounts = new Dictionary<string, double>(StringComparer.Ordinal);
                try
                {
                    foreach (CountRow row in JobOrDrawingRows())
                    {
                        // Only registered rows belonging to this card count; a counted key not
                        // declared or allocated still joins the list.
                        if (!row.Registered || !CountEngine.RowIs(row, _def)) continue;
                        string key = CountEngine.VariantKey(row.Variant);
                        if (string.IsNullOrEmpty(key)) continue;
                        if (!keys.Contains(key)) keys.Add(key);
                        double sum;
                        amounts.TryGetValue(key, out sum);
                        // Area is preferred and the quantity is the fallback. For example, one row
                        // of 12.5 m² and one of 3 pieces under the same key total 15.5, shown as
                        // "15.5 placed".
                        amounts[key] = sum + (row.AreaM2 > 0 ? row.AreaM2 : row.Qty);
                    }
                }
                catch { }
                // Ordinal sort gives a stable, case-sensitive order independent of culture.
                keys.Sort(StringComparer.Ordinal);

                List<VariantRow> rows = new List<VariantRow>();
                CultureInfo inv = CultureInfo.InvariantCulture;
                foreach (string key in keys)
                {
                    double amount;
                    amounts.TryGetValue(key, out amount);
                    string swatch = null;
                    // A missing thumbnail leaves SwatchPath null; the row is still added.
                    try { swatch = ThumbnailService.OverlayThumbCached(_def.Id, key); } catch { }
                    bool hasHatches = false;
                    try
                    {
                        // Only hatches with a pattern count; a variant whose slots are all empty
                        // reads "no hatches yet".
                        hasHatches = LandscapeSuite.Data.Db.GetBlockHatches(_def.Id, key).Any(h => !string.IsNullOrEmpty(h.Pattern));
                    }
                    catch { }
                    rows.Add(new VariantRow
                    {
                        Key = key,
                        Props = VariantLabel(key),
                        Usage = (amount > 0 ? amount.ToString("0.#", inv) + " placed" : "not placed") + (hasHatches ? "" : "   ·   no hatches yet"),
                        EditVis = Visibility.Visible,
                        PlaceVis = Visibility.Collapsed,
                        SwatchPath = swatch
                    });
                }
                VariantsList.ItemsSource = rows;
                _variantRows = rows;
                // Thumbnail loading starts only once the sheet has been shown.
                if (_shown) BeginSheetImages();
                VariantsNote.Text = rows.Count == 0 ? "none yet — add one to say how this material is drawn" : rows.Count.ToString() + (rows.Count == 1 ? " variant" : " variants");
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("CardSheetWindow.BuildVariantsList - the variants list stayed empty", ex);
            }
        }

        private void EditVariant_Click(object sender, RoutedEventArgs e)
        {
            // The list buttons carry their VariantRow as DataContext from the item template.
            VariantRow row = RowOf(sender);
            if (row != null) OpenVariant(row.Key);
        }

        private void PlaceVariantPlan_Click(object sender, RoutedEventArgs e)
        {
            ChooseVariant(RowOf(sender), "plan");
        }

        private void PlaceVariantSection_Click(object sender, RoutedEventArgs e)
        {
            ChooseVariant(RowOf(sender), "section");
        }

        /// <summary>
        /// Returns null when the sender is not a FrameworkElement or is bound to something other
        /// than a VariantRow.
        /// </summary>
        private VariantRow RowOf(object sender)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null) return null;
            return element.DataContext as VariantRow;
        }

        /// <summary>
        /// Placing needs a hatch for the chosen view: slot 2 for section, slot 0 or 1 for plan. A
        /// lookup failure counts as no hatch.
        /// </summary>
        private void ChooseVariant(VariantRow row, string action)
        {
            if (row == null) return;
            bool hasHatch = false;
            try
            {
                List<AllocatedHatch> hatches = LandscapeSuite.Data.Db.GetBlockHatches(_def.Id, row.Key);
                hasHatch = action == "section"
                    ? hatches.Any(h => h.Slot == 2 && !string.IsNullOrEmpty(h.Pattern))
                    : hatches.Any(h => h.Slot <= 1 && !string.IsNullOrEmpty(h.Pattern));
            }
            catch { }
            if (!hasHatch)
            {
                VariantsNote.Text = action == "section" ? "that variant has no SECTION hatch yet — set it and try again." : "that variant has no PLAN hatch (H1/H2) yet — set it and try again.";
                // Without the hatch, the variant opens on its hatch group with a note saying what
                // to set.
                OpenVariant(row.Key, true, action == "section" ? "SECTION HATCH NOT SET for this variant. It is part of the build-up now — press 🧱 Build-up… at the top of this window, give the material its section hatch there, then try ▨ Place section again." : "PLAN HATCH (H1, H2) NOT SELECTED for this variant — choose it below, then press 💾 Save.");
                return;
            }
            // The chosen key is kept for ChosenVariantKey and the dialog ends with true, so the
            // caller can read it.
            _variantKey = row.Key;
            Hn.EndDialog(this, true);
        }

        private void AddVariant_Click(object sender, RoutedEventArgs e)
        {
            // An empty key opens the child sheet as a new variant.
            OpenVariant("");
        }

        private void OpenVariant(string variantKey, bool onHatches = false, string note = null)
        {
            try
            {
                // The child sheet shares this card and its callbacks and is shown modally. The
                // list is rebuilt after it closes, whether or not anything changed.
                CardSheetWindow sheet = new CardSheetWindow(_def, CatText.Text, _onEdit, _onChanged, false, false, false, variantKey ?? "", true, false, false);
                if (onHatches) sheet.ShowGroup(sheet.HatchTab);
                else sheet.ShowGroup(sheet.VarPropsTab);
                if (!string.IsNullOrEmpty(note)) sheet.HatchMsg.Text = note;
                sheet.ShowDialog();
                BuildVariantsList();
            }
            catch (Exception ex)
            {
                // Any failure is shown in the variants note rather than logged.
                VariantsNote.Text = ex.Message;
            }
        }

        private void ShowVariantChip()
        {
            try
            {
                string label = VariantLabel(_variantKey);
                bool isNew = string.IsNullOrEmpty(_variantKey);
                // An empty key means a new variant with no properties chosen yet.
                VariantChip.Text = isNew ? "new variant — choose its properties" : label;
                VariantChipBox.Visibility = Visibility.Visible;
                try
                {
                    string code = null;
                    // The code comes from the project's code context; with no context, or no code
                    // for this exact variant, the chip shows "—".
                    object ctx = CalloutPlacer.LoadCodeCtx();
                    if (ctx != null)
                        code = CalloutPlacer.ResolveJobCodeExact(ctx, _def.Id, _variantKey ?? "");
                    CodeChip.Text = string.IsNullOrEmpty(code) ? "—" : code;
                    CodeChip.ToolTip = string.IsNullOrEmpty(code)
                        ? "This project has not numbered this variant yet — a code is assigned when something is placed on it."
                        : "The schedule code — what the tag on the drawing says and what the schedule row is called.";
                }
                catch (Exception ex)
                {
                    CodeChip.Text = "—";
                    LandscapeSuite.Core.Fault.Note("CardSheetWindow — the code chip reads as unknown", ex);
                }
                // The "New Variant" title is used only when properties are editable and the key is
                // empty.
                Title = _propsEditable && isNew ? "New Variant  |  " + _def.Name : "Variant Card  |  " + TitleCode() + _def.Name + MixedHead();
            }
            catch { }
        }

        // A variant drawn as runs or flights on an item that is not itself of that kind.
        private string MixedKindOfVariant()
        {
            try
            {
                if (_def == null || string.IsNullOrEmpty(_variantKey)) return "";
                string kind = HardKind.OfVariant(_def.Id, _variantKey);
                // Only Runs and Flights count; for example, a Runs variant on an item that is
                // itself Runs returns "".
                if (kind != "Runs" && kind != "Flights") return "";
                return HardKind.OfItem(_def.Id) == kind ? "" : kind;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Adds a suffix to the title naming how a mixed-kind variant is used; it is empty
        /// otherwise.
        /// </summary>
        private string MixedHead()
        {
            string kind = MixedKindOfVariant();
            if (kind.Length == 0) return "";
            return " · " + HardKind.UseWord(kind, HardKind.PlacedAs(_def.Id, _variantKey));
        }

        /// <summary>
        /// On a mixed-kind variant, collapses every element in the laying pattern's grid row, label
        /// and picker alike, since runs and flights have no laying pattern.
        /// </summary>
        private void HidePavingRowsForKind()
        {
            if (MixedKindOfVariant().Length == 0) return;
            try
            {
                Grid grid = VpPattern.Parent as Grid;
                if (grid == null) return;
                int patternRow = Grid.GetRow(VpPattern);
                foreach (UIElement child in grid.Children)
                {
                    if (Grid.GetRow(child) == patternRow)
                        child.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("CardSheetWindow — the laying pattern row stays on a kerb or step of a mixed item", ex);
            }
        }

        private static string VariantLabel(string variantKey)
        {
            string size, application, pattern, finish;
            // Joins the non-empty parts of the key in size, application, pattern, finish order. A
            // key with all four parts empty reads "(no properties set)".
            CountEngine.SplitVariantKey(variantKey, out size, out application, out pattern, out finish);
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(size)) parts.Add(size);
            if (!string.IsNullOrEmpty(application)) parts.Add(application);
            if (!string.IsNullOrEmpty(pattern)) parts.Add(pattern);
            if (!string.IsNullOrEmpty(finish)) parts.Add(finish);
            if (parts.Count != 0) return string.Join("  ·  ", parts.ToArray());
            return "(no properties set)";
        }

        public string ChosenVariantKey
        {
            get { return _variantKey; }
        }

        /// <summary>
        /// Fills the four variant pickers and selects the current key's parts. It then shows either
        /// editable pickers or read-only text.
        /// </summary>
        private void LoadVariantProps()
        {
            try
            {
                // _vpReady stays false while the lists are filled and selected, and is set true
                // before the summary is updated.
                _vpReady = false;
                // Each list starts with "" so every property can be left blank; a source that
                // fails to load leaves just that blank entry.
                List<string> sizes = new List<string> { "" };
                try
                {
                    foreach (BlockSize size in LandscapeSuite.Data.Db.GetBlockSizes(_def.Id))
                        if (!string.IsNullOrWhiteSpace(size.Label)) sizes.Add(size.Label);
                }
                catch { }
                List<string> applications = new List<string> { "" };
                applications.AddRange(WhatIsIt.Offered);
                List<string> patterns = new List<string> { "" };
                try
                {
                    foreach (LayingPattern p in LandscapeSuite.Data.Db.GetLayingPatterns())
                        patterns.Add(p.Name);
                }
                catch { }
                List<string> finishes = new List<string> { "" };
                try
                {
                    foreach (Finish f in LandscapeSuite.Data.Db.GetFinishes())
                        finishes.Add(f.Name);
                }
                catch { }

                VpSize.ItemsSource = Labelled(sizes, true);
                // An application the key already carries stays offered even when the list no longer has it.
                string oldApp = HardKind.KeyWord(_variantKey);
                // The match ignores case, so an application already offered in different case is
                // not added twice.
                if (oldApp.Length > 0 && !applications.Any(x => string.Equals(x, oldApp, StringComparison.OrdinalIgnoreCase)))
                    applications.Add(oldApp);
                VpApp.ItemsSource = Labelled(applications, false);
                VpPattern.ItemsSource = Labelled(patterns, false);
                VpFinish.ItemsSource = Labelled(finishes, false);

                string sizeKey, appKey, patternKey, finishKey;
                CountEngine.SplitVariantKey(_variantKey, out sizeKey, out appKey, out patternKey, out finishKey);
                Select(VpSize, sizeKey);
                Select(VpApp, appKey);
                Select(VpPattern, patternKey);
                Select(VpFinish, finishKey);
                _vpReady = true;
                UpdateVariantSummary();

                Visibility editVis = _propsEditable ? Visibility.Visible : Visibility.Collapsed;
                Visibility readVis = _propsEditable ? Visibility.Collapsed : Visibility.Visible;
                VpSize.Visibility = VpApp.Visibility = VpPattern.Visibility = VpFinish.Visibility = editVis;
                VpSizeRO.Visibility = VpAppRO.Visibility = VpPatternRO.Visibility = VpFinishRO.Visibility = readVis;
                HidePavingRowsForKind();
                if (!_propsEditable)
                {
                    VpSizeRO.Text = string.IsNullOrEmpty(sizeKey) ? "—" : LandscapeSuite.Core.Types.MadeUnits.SizeWord(sizeKey);
                    VpAppRO.Text = string.IsNullOrEmpty(appKey) ? "—" : appKey;
                    VpPatternRO.Text = string.IsNullOrEmpty(patternKey) ? "—" : patternKey;
                    VpFinishRO.Text = string.IsNullOrEmpty(finishKey) ? "—" : finishKey;
                    VpState.Text = "To change what this variant IS, open the material's Data sheet › Variants and edit it there — one place to change a variant, so it cannot happen by accident.";
                }
            }
            catch
            {
                // After a failure _vpReady is still set true, so the pickers are not left marked
                // as not ready.
                _vpReady = true;
            }
        }

        private void RefreshBuildUpLine()
        {
            // Does nothing when the build-up line is not present.
            if (BuNow == null) return;
            try
            {
                if (_def == null)
                {
                    BuNow.Text = "";
                    return;
                }
                List<VariantBuildUp> buildUps = LandscapeSuite.Data.Db.GetVariantBuildUps(_def.Id, _variantKey);
                if (buildUps.Count == 0)
                {
                    BuNow.Text = "not described yet";
                    return;
                }
                // Names are shown only when there are several build-ups, and a build-up with no
                // numbers reads "layer 1 only". For example, two build-ups A with "1,2" and B with
                // none read "A 1,2   B layer 1 only".
                BuNow.Text = string.Join("   ", buildUps.Select(b =>
                    (buildUps.Count > 1 ? b.Name + " " : "") + (string.IsNullOrEmpty(b.Numbers) ? "layer 1 only" : b.Numbers)));
            }
            catch
            {
                // Any failure blanks the line rather than showing stale text.
                BuNow.Text = "";
            }
        }
    }
}
