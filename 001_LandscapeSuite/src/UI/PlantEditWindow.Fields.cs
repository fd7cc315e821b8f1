/*
 * Builds, edits and saves the plant card's list of sizes, held in _psizes. SizesBlock lays out
 * either a lone add button or a grid with a head row, one row per size and a remove button per
 * row. Each edit there writes straight into that size's object, sets _sizesDirty, records "sizes"
 * in _changed and redraws the foot. AddSize and RemoveSize move the card between one set of its
 * own values and a list of sizes, then call SizesChanged. SaveSizes runs at save time: it
 * renumbers and labels the rows and writes them to the project or library store. On a project copy
 * it may also move the plant's key and restamp what is already drawn, using the count
 * PlantsToRestamp takes once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>The plant's Sizes group. A plant with no sizes shows no group, only the button to add one. Once a second size exists the group shows, one row per size.</summary>
    public partial class PlantEditWindow
    {
        private UIElement SizesBlock()
        {
            StackPanel s = new StackPanel { Margin = new Thickness(6, 2, 6, 6) };
            // While PlantSizes.Shows rejects the list, the card keeps one set of values and offers
            // only the add button.
            if (!PlantSizes.Shows(_psizes))
            {
                WrapPanel w = new WrapPanel();
                Button add = Small("＋ Another Size", () => AddSize());
                add.ToolTip = "Plant it at more than one size (a 4.0 m and a 6.0 m clear trunk): each size its own row and code on the schedule.";
                w.Children.Add(add);
                w.Children.Add(new TextBlock { Text = "  A plant with one size shows as today: no Sizes group.", FontSize = 11,
                    Foreground = B("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
                s.Children.Add(w);
                return s;
            }
            s.Children.Add(new TextBlock { Text = "Sizes · What You Plant", FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                Foreground = B("HnInk"), Margin = new Thickness(2, 4, 0, 4) });
            Grid g = new Grid { Background = B("HnSunken") };
            // Column 0 holds the size name, one column follows per size key, and a last fixed
            // 26-unit column holds the remove buttons, so the grid has Keys.Length + 2 columns.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            foreach (string key in PlantSizes.Keys)
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            // Row 0 is the head, so size i lands in row 1 + i.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // the head
            Action<string, int> cell = (t, col) =>
            {
                TextBlock c = new TextBlock { Text = t, FontSize = 11, Foreground = B("HnInk3"), Margin = new Thickness(6, 4, 4, 4),
                    TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(c, col); g.Children.Add(c);
            };
            cell("Size", 0);
            for (int k = 0; k < PlantSizes.Keys.Length; k++)
                cell(PlantSizes.Head(PlantSizes.Keys[k]) + " (" + MadeUnits.WordOf(_unit) + ")", 1 + k);
            for (int i = 0; i < _psizes.Count; i++)
            {
                LandscapeSuite.Data.BlockSize row = _psizes[i];
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                int gridRow = 1 + i;
                // The edit goes into the BlockSize object itself, so _psizes changes as the user
                // types and SaveSizes later writes it out.
                TextBox name = Hn.Box(this, row.Label ?? "", t => { row.Label = t; _sizesDirty = true; if (!_changed.Contains("sizes")) _changed.Add("sizes"); RenderFoot(); });
                name.Margin = new Thickness(4, 2, 4, 2); name.ToolTip = "Its name on the schedule and the tag (4.0 m CT).";
                Grid.SetRow(name, gridRow); Grid.SetColumn(name, 0); g.Children.Add(name);
                for (int k = 0; k < PlantSizes.Keys.Length; k++)
                {
                    // These are fresh locals each pass, so each box's handler keeps its own key
                    // and unit rather than whatever the loop ends on.
                    string key = PlantSizes.Keys[k], unit = _unit;
                    // A value is shown in the card's unit, and PlantUnits.Store turns typed text
                    // back into the stored form before it is set.
                    string shown = PlantUnits.Show(PlantSizes.Get(row, key), key, unit);
                    TextBox nb = Hn.Box(this, shown, t => { PlantSizes.Set(row, key, PlantUnits.Store(t, key, unit)); _sizesDirty = true; if (!_changed.Contains("sizes")) _changed.Add("sizes"); RenderFoot(); });
                    nb.Margin = new Thickness(4, 2, 4, 2);
                    Grid.SetRow(nb, gridRow); Grid.SetColumn(nb, 1 + k); g.Children.Add(nb);
                }
                // Every closure shares the for variable i. Without this copy every button would
                // remove at index _psizes.Count, which RemoveSize's bounds check turns away.
                int at = i;
                Button x = Small("✕", () => RemoveSize(at));
                x.MinWidth = 0; x.Padding = new Thickness(4, 0, 4, 0); x.Margin = new Thickness(2);
                // With two sizes, removing one leaves one, and RemoveSize folds that one back into
                // the card's own values.
                x.ToolTip = _psizes.Count > 2 ? "Take this size off the plant." : "Take this size off: the plant goes back to one size, its values the card's own.";
                Grid.SetRow(x, gridRow); Grid.SetColumn(x, 1 + PlantSizes.Keys.Length); g.Children.Add(x);
            }
            s.Children.Add(g);
            WrapPanel tail = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            tail.Children.Add(Small("＋ Another Size", () => AddSize()));
            tail.Children.Add(new TextBlock { Text = "  Plants per m² stays on the plant. Each size is its own row and code on the schedule; the plant keeps one symbol, drawn at its mature spread.",
                FontSize = 11, Foreground = B("HnInk3"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 520 });
            s.Children.Add(tail);
            return s;
        }
        private void AddSize()
        {
            if (!PlantSizes.Shows(_psizes))
            {
                // the first added size: the card's own values become its first size, and the new one beside it
                Dictionary<string, string> mine = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // P returns the trimmed current value or an empty string, so a blank field starts
                // the first size blank.
                foreach (string key in PlantSizes.Keys) mine[key] = P(key);
                _psizes = PlantSizes.Start(mine);
                // The constructor sets _single when the plant opened with exactly one size. That
                // size's Id, its label and any non-empty values override the card's values, so the
                // stored size keeps its identity.
                if (_single != null)
                {
                    // the opened size — its Id kept, its values too
                    _psizes[0].Id = _single.Id;
                    if (!string.IsNullOrWhiteSpace(_single.Label)) _psizes[0].Label = _single.Label;
                    foreach (string key in PlantSizes.Keys)
                        if (PlantSizes.Get(_single, key).Length > 0) PlantSizes.Set(_psizes[0], key, PlantSizes.Get(_single, key));
                }
            }
            else _psizes.Add(PlantSizes.Another(_psizes));
            SizesChanged();
        }
        private void RemoveSize(int at)
        {
            if (at < 0 || at >= _psizes.Count) return;
            _psizes.RemoveAt(at);
            // For example, removing B from sizes A and B leaves A. A's values go through Set,
            // which also marks each key changed, and the list is emptied, the state in which a
            // one-size plant is held.
            if (_psizes.Count == 1)
            {
                // back to a plain card: the one size becomes the plant's own values
                foreach (KeyValuePair<string, string> f in PlantSizes.Fold(_psizes[0])) Set(f.Key, f.Value);
                _psizes.Clear();
            }
            // Sort follows list order: three sizes less the middle one renumber to 0 and 1.
            for (int i = 0; i < _psizes.Count; i++) _psizes[i].Sort = i;
            SizesChanged();
        }
        /// <summary>How many plants of this project are drawn as this plant; -1 until they are counted.</summary>
        private int _restamp = -1;
        private int PlantsToRestamp()
        {
            // Nothing is restamped outside a project copy, without size edits, or without a plant
            // id. A plant that opened with one size and still has one is also skipped.
            if (!_job || !_sizesDirty || _def == null || string.IsNullOrEmpty(_def.Id)) return 0;
            if (_psizesAtOpen < 2 && !PlantSizes.Shows(_psizes)) return 0;
            // The count is taken once per card and cached, and later calls return it even if edits
            // follow.
            if (_restamp >= 0) return _restamp;
            int n = 0;
            try
            {
                // Each placement's quantity is rounded, so 2.6 counts as 3. A failure part way
                // still caches the sum reached so far.
                foreach (var f in JobCount.WherePlaced(_def.Name, _def.Id, null)) if (f != null) n += (int)Math.Round(f.Qty);
            }
            catch (Exception ex) { Fault.Note("PlantEditWindow — the plants drawn were not counted", ex); }
            _restamp = n;
            return n;
        }
        private void SaveSizes(string itemId)
        {
            if (!_sizesDirty || string.IsNullOrEmpty(itemId)) return;
            // An empty list is written when the grid does not show, which is how going back to one
            // size clears the stored sizes.
            List<LandscapeSuite.Data.BlockSize> rows = PlantSizes.Shows(_psizes) ? _psizes : new List<LandscapeSuite.Data.BlockSize>();
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Sort = i;
                // A blank label is built from clear stem and install height with the row's 1-based
                // position, e.g. 3 for the third row.
                if (string.IsNullOrWhiteSpace(rows[i].Label))
                    rows[i].Label = PlantSizes.LabelFrom(rows[i].ClearStemM, rows[i].InstallHeightM, i + 1);
            }
            if (_job)
            {
                // A failed project write throws, so the key move, the restamp and the size-map
                // refresh below do not happen.
                if (!Db.SetJobBlockSizes(itemId, rows))
                    throw new InvalidOperationException("the project's copy kept its old sizes");
                // a split: the plant's key moves to its first size
                bool split = _psizesAtOpen < 2 && !(rows.Count < 2);
                // Moves the key to the first row's key. Then any counted placed copies are
                // restamped inside the LSSIZESTAMP command on the active drawing, and for either
                // store the count engine is told the size map changed.
                if (split) LandscapeSuite.Core.Types.TypeKeyMove.Apply(itemId, _def == null ? null : _def.Name, "", PlantSizePick.KeyOf(rows[0]));
                // what is already drawn as the plant is stamped with its size
                if (PlantsToRestamp() > 0)
                    LandscapeSuite.Core.ActCommands.Run("LSSIZESTAMP", () =>
                        LandscapeSuite.Drawing.Types.SizePieces.RestampItem(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, itemId, split));
            }
            else Db.SetBlockSizes(itemId, rows);
            // the library schedule, the count and the tags all read the sizes afresh
            LandscapeSuite.Core.CountEngine.VariantMapChanged();
        }
    }
}
