using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The making form opened and closed: a new variant (like the one in hand), or the one in
    // hand changed, read against the catalogue as it stands; and what it has changed.
    public partial class CardSheetWindow
    {
        /// <summary>A hatch slot as the card holds it now: its unsaved change, else what is stored.</summary>
        private AllocatedHatch SlotOf(int slot)
        {
            AllocatedHatch h;
            return _hDraft.TryGetValue(slot, out h) ? h : StoredSlot(slot);
        }

        /// <summary>The variants the item's catalogue declares now.</summary>
        private List<string> ReadDeclared()
        {
            try { return _def == null ? new List<string>() : (Db.GetDeclaredVariants(_def.Id) ?? new List<string>()); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the declared variants were not read", ex); return new List<string>(); }
        }

        /// <summary>Make a new variant, starting from <paramref name="likeKey"/>'s values when given.</summary>
        private void StartNew(string likeKey)
        {
            if (!PrepareNew(likeKey)) return;
            EnterMaking(likeKey);
        }

        /// <summary>A new variant's draft made ready, before the card is built.</summary>
        private bool PrepareNew(string likeKey)
        {
            if (_def == null) return false;
            _choices = VariantChoices.Load(_def.Id);
            var colours = _choices.Colours ?? new List<ItemColour>();
            _draft = string.IsNullOrEmpty(likeKey) ? VariantDraft.New(colours) : VariantDraft.Like(likeKey, colours);
            _draft.Choices = _choices;
            _orig = null;
            _mkHatch.Clear();
            _declared = ReadDeclared();
            return true;
        }

        /// <summary>Change the variant in hand, the form opened at <paramref name="fact"/>.</summary>
        private void StartChange(string fact) { StartChange(fact, null, true); }

        /// <summary>Change the variant in hand, from <paramref name="from"/>'s values when given (the
        /// ledger's own draft); with <paramref name="show"/> the form is built, else it is only made
        /// ready for a save.</summary>
        private void StartChange(string fact, VariantDraft from, bool show)
        {
            if (_def == null) return;
            if (string.IsNullOrEmpty(_variantKey) && from == null) { StartNew(null); return; }
            _choices = VariantChoices.Load(_def.Id);
            var colours = _choices.Colours ?? new List<ItemColour>();
            _draft = from ?? VariantDraft.Change(_variantKey, colours);
            _draft.Choices = _choices;
            _orig = string.IsNullOrEmpty(_variantKey) ? null : VariantDraft.Change(_variantKey, colours);
            if (show) EnterMaking(fact);
            else { _mkFrom = fact; _mkSaid = null; _mkSaidBad = false; _mkPending = false; _declared = ReadDeclared(); }
        }

        private void EnterMaking(string from = null)
        {
            if (from != null) _mkFrom = from;
            _mkSaid = null;
            _mkSaidBad = false;
            _mkPending = false;
            _declared = ReadDeclared();
            BuildRefBody();
        }

        /// <summary>Close the making form and go back to the variant in hand.</summary>
        private void LeaveMaking()
        {
            _draft = null;
            _orig = null;
            _mkPending = false;
            _mkSaid = null;
            _mkSaidBad = false;
            ShowVariantChip();
            BuildRefBody();
        }

        /// <summary>The facts the form has changed (a new variant: every fact it has set), by their labels.</summary>
        private List<string> MakingChanges()
        {
            var names = new List<string>();
            if (_draft == null) return names;
            foreach (string f in VariantDraft.Order)
            {
                bool changed = _orig != null ? _draft.Changed(f, _orig) : !string.IsNullOrWhiteSpace(_draft.Value(f));
                if (changed) names.Add(VariantDraft.Label(f));
            }
            if (_orig != null && _draft.PackChanged() && !names.Contains(VariantDraft.Label("size"))) names.Add(VariantDraft.Label("size"));
            return names;
        }
        /// <summary>Leave the making form without saving anything.</summary>
        private void CancelMaking()
        {
            bool had = MakingChanges().Count > 0;
            LeaveMaking();
            CardSay(had ? "Nothing was made — the variant stays as it was." : "Back to the variant.", false);
        }

        /// <summary>The close question's sentence while a variant is being made; null otherwise.</summary>
        private string MakingCloseSentence(int n)
        {
            if (!Making) return null;
            return (_draft.IsNew ? "The new variant is not added yet" : "The change to this variant is not saved yet")
                   + (n > 0 ? " (" + n + (n == 1 ? " fact" : " facts") + ")." : ".");
        }

        /// <summary>The close question's save word while a variant is being made; null otherwise.</summary>
        private string MakingSaveWord()
        {
            if (!Making) return null;
            return _draft.IsNew ? "Add the Variant" : "Save the Change";
        }

        /// <summary>What the draw guard names: the item, with the variant in hand.</summary>
        private string DrawSubject()
        {
            string name = _def == null ? "" : _def.Name ?? "";
            return string.IsNullOrEmpty(_variantKey) ? name : name + " · " + ProjectItemsWindow.VariantWords(_variantKey);
        }

        /// <summary>The hatches the library offers.</summary>
        private List<CategorySymbol> HatchLibrary()
        {
            try { return Db.GetAllHatchSymbols() ?? new List<CategorySymbol>(); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the hatch library was not read", ex); return new List<CategorySymbol>(); }
        }

        /// <summary>The colours the variant prints in.</summary>
        private List<ItemColour> PrintsColours()
        {
            try { return _def == null ? new List<ItemColour>() : PrintsAsRead.Colours(_def.Id, _variantKey ?? ""); }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's colours were not read", ex); return new List<ItemColour>(); }
        }

        /// <summary>How the variant prints: the unsaved pick, else what is stored.</summary>
        private string PrintsStoredOrDraft()
        {
            if (_paDraft != null) return _paDraft;
            try { return _def == null ? "" : Db.GetVariantPrintsAs(_def.Id, _variantKey ?? "") ?? ""; }
            catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's Prints As was not read", ex); return ""; }
        }

        /// <summary>A group's cap in the parts list.</summary>
        private System.Windows.Controls.TextBlock PartCap(string text)
        {
            return new System.Windows.Controls.TextBlock { Text = text ?? "", FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = B("HnInk3"), Margin = new System.Windows.Thickness(8, 8, 8, 2) };
        }
        /// <summary>Dimensions are typed in the new-size form.</summary>
        private bool MkTyped
        {
            get { return !string.IsNullOrWhiteSpace(_mkL) || !string.IsNullOrWhiteSpace(_mkW) || !string.IsNullOrWhiteSpace(_mkT); }
        }

        /// <summary>Take a pick for one fact of the draft; the form moves on to what is still open.</summary>
        private void Pick(string fact, string value)
        {
            if (_draft == null) return;
            string prev = _active;
            _active = _draft.Pick(fact, value);
            if (_active != prev) _mkPickTop = true;
            if (fact == "size") _mkSizeOpen = MkTyped;
            _mkSaid = null; _mkSaidBad = false;
            BuildRefBody();
        }

        /// <summary>The draft's face: its colour (the first ticked of a mix), grey with none.</summary>
        private System.Windows.Media.Brush MkFace()
        {
            var cols = _choices != null ? _choices.Colours : null;
            if (_draft == null || cols == null || cols.Count == 0) return Hex("#8A8A8A");
            string id = _draft.Mix ? _draft.Ticked.FirstOrDefault() : _draft.One;
            var c = cols.FirstOrDefault(x => x.Id == id) ?? cols[0];
            return Hex(ItemColours.NormHex(c.Hex) ?? "#8A8A8A");
        }

        /// <summary>A picture tile of the form: its picture over its name and a line; lit when
        /// picked, its line in amber or red by <paramref name="onTip"/>; <paramref name="add"/> draws
        /// the dashed tile that adds one.</summary>
        private System.Windows.Controls.Border MkTile(System.Windows.UIElement picture, string title, string sub, bool on,
            string onTip, Action toggle, bool add = false)
        {
            var stack = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(4) };
            if (picture != null) stack.Children.Add(new System.Windows.Controls.Viewbox { Height = 40, Stretch = System.Windows.Media.Stretch.Uniform, Child = picture });
            stack.Children.Add(new System.Windows.Controls.TextBlock { Text = title ?? "", FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = on ? B("HnSelInk") : B("HnInk"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            if (!string.IsNullOrEmpty(sub))
                stack.Children.Add(new System.Windows.Controls.TextBlock { Text = sub, FontSize = 10,
                    Foreground = onTip == "bad" ? PBad : onTip == "amber" ? B("HnAmber") : B("HnInk3"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            var tile = new System.Windows.Controls.Border
            {
                Child = stack, Margin = new System.Windows.Thickness(0, 0, 4, 4), CornerRadius = new System.Windows.CornerRadius(2),
                Background = on ? B("HnSel") : B("HnPanel"),
                BorderBrush = on ? B("HnSelEdge") : B("HnEdge"), BorderThickness = new System.Windows.Thickness(on ? 2 : 1),
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = title,
            };
            if (add)
            {
                tile.Background = System.Windows.Media.Brushes.Transparent;
                tile.BorderBrush = B("HnEdge2");
            }
            tile.MouseLeftButtonUp += (s, e) => { e.Handled = true; if (toggle != null) toggle(); };
            return tile;
        }

        /// <summary>A word tile of the form, a small swatch before it when given.</summary>
        private System.Windows.Controls.Border MkWord(string word, System.Windows.Media.Brush thumb, bool on, Action pick)
        {
            var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(6, 3, 6, 3) };
            if (thumb != null) row.Children.Add(new System.Windows.Shapes.Rectangle { Width = 14, Height = 14, Fill = thumb, Margin = new System.Windows.Thickness(0, 0, 6, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center });
            row.Children.Add(new System.Windows.Controls.TextBlock { Text = word ?? "", FontSize = 11.5, Foreground = on ? B("HnSelInk") : B("HnInk"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            var tile = new System.Windows.Controls.Border
            {
                Child = row, Margin = new System.Windows.Thickness(0, 0, 4, 4), CornerRadius = new System.Windows.CornerRadius(2),
                Background = on ? B("HnSel") : B("HnPanel"), BorderBrush = on ? B("HnSelEdge") : B("HnEdge"),
                BorderThickness = new System.Windows.Thickness(on ? 2 : 1), Cursor = System.Windows.Input.Cursors.Hand,
            };
            tile.MouseLeftButtonUp += (s, e) => { e.Handled = true; if (pick != null) pick(); };
            return tile;
        }
        /// <summary>The window's title and foot while a variant is being made.</summary>
        private void MakingChrome()
        {
            if (!Making) return;
            Title = (_draft.IsNew ? "New Variant — " : "Change Variant — ") + (_def == null ? "" : _def.Name);
            MkFoot(MkRules());
        }

        /// <summary>One row of the parts list: its label and value, lit while it is the one open,
        /// amber once changed, red when it stops the save; a click opens it.</summary>
        private System.Windows.Controls.Border PartRow(string label, string value, bool active, bool changed, bool broken,
            bool editable, Action open, string lockedTip)
        {
            var g = new System.Windows.Controls.Grid();
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(CardFrame.LedgerKey) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var k = new System.Windows.Controls.TextBlock { Text = label ?? "", FontSize = 11.5, Foreground = B("HnInk2"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(8, 0, 6, 0) };
            var v = new System.Windows.Controls.TextBlock { Text = (value ?? "") + (open != null && editable ? "  ›" : ""), FontSize = 12,
                Foreground = broken ? PBad : changed ? B("HnAmber") : B("HnInk"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(v, 1);
            g.Children.Add(k); g.Children.Add(v);
            var row = new System.Windows.Controls.Border
            {
                Child = g, MinHeight = CardFrame.LedgerRowH, Background = active ? B("HnSel") : System.Windows.Media.Brushes.Transparent,
                BorderBrush = B("HnRowLine"), BorderThickness = new System.Windows.Thickness(active ? 2 : 0, 0, 0, 1),
                ToolTip = editable ? null : lockedTip, Opacity = editable ? 1 : 0.8,
            };
            if (open != null && editable)
            {
                row.Cursor = System.Windows.Input.Cursors.Hand;
                row.MouseLeftButtonUp += (s, e) => { e.Handled = true; open(); };
            }
            return row;
        }

        /// <summary>Pick a slot's hatch in the hatch window: a new variant keeps it with its draft,
        /// the variant in hand stages it as a change.</summary>
        private void PickHatchInWindow(int slot)
        {
            if (_def == null) return;
            AllocatedHatch now = Making && _draft.IsNew ? (_mkHatch.ContainsKey(slot) ? _mkHatch[slot] : null) : SlotOf(slot);
            var w = new HatchPickWindow(SlotWord(slot), _def.Name, "Pick " + SlotWord(slot).ToLowerInvariant() + " for " + _def.Name + ".",
                                        now == null ? null : now.Pattern);
            try { w.Owner = this; } catch { }
            if (w.ShowDialog() != true) return;
            AllocatedHatch picked = null;
            if (!w.Cleared && w.Chosen != null)
                picked = new AllocatedHatch
                {
                    Slot = slot, Pattern = w.Chosen.HatchPattern, Scale = w.PickScale > 0 ? w.PickScale : 1, Angle = w.PickAngle,
                    Color = w.Chosen.HatchColor, ModuleMm = now != null && now.ModuleMm > 0 ? now.ModuleMm : HatchPaper.ModuleOfKey(_variantKey),
                    OriginX = now == null ? 0 : now.OriginX, OriginY = now == null ? 0 : now.OriginY,
                };
            else if (w.Cleared)
                picked = new AllocatedHatch { Slot = slot };
            if (picked == null) return;
            if (Making && _draft.IsNew)
            {
                if (string.IsNullOrEmpty(picked.Pattern)) _mkHatch.Remove(slot); else _mkHatch[slot] = picked;
            }
            else StageSlot(slot, picked);
            BuildRefBody();
        }
        /// <summary>Open one fact's picker on the making form.</summary>
        private void OpenChip(string fact)
        {
            if (!Making || string.IsNullOrEmpty(fact)) return;
            _active = fact;
            _mkPickTop = true;
            BuildRefBody();
        }

        /// <summary>A size picked for one role of a size set.</summary>
        private void PickRole(int role, string label)
        {
            if (_draft == null) return;
            _active = _draft.PickRole(role, label);
            _mkRole = -1;
            _mkSaid = null; _mkSaidBad = false;
            BuildRefBody();
        }

        /// <summary>Open the new-size form for another length of the pack's width.</summary>
        private void PickPackLength(double width)
        {
            if (width > 0) _mkW = VariantRules.N(width);
            _mkSizeOpen = true;
            BuildRefBody();
        }

        /// <summary>One fact of the variant in hand, read from its key's parts (size, application,
        /// pattern, finish) or, for its colour, from the key's colour letter.</summary>
        private string ReadFact(string fact, string size, string app, string pat, string fin)
        {
            switch (fact)
            {
                case "size": return size ?? "";
                case "app": return app ?? "";
                case "pat": return pat ?? "";
                case "fin": return fin ?? "";
                case "col":
                    try
                    {
                        string a, b, c, d, slot;
                        CountEngine.SplitVariantKey(_variantKey ?? "", out a, out b, out c, out d, out slot);
                        var mine = VariantColours.Of(HvChoices().Colours ?? new List<ItemColour>(), slot ?? "");
                        return string.Join(" + ", mine.Select(x => x.Name).ToArray());
                    }
                    catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's colour was not read", ex); return ""; }
            }
            return "";
        }
    }
}
