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
            if (_def == null) return;
            _choices = VariantChoices.Load(_def.Id);
            var colours = _choices.Colours ?? new List<ItemColour>();
            _draft = string.IsNullOrEmpty(likeKey) ? VariantDraft.New(colours) : VariantDraft.Like(likeKey, colours);
            _draft.Choices = _choices;
            _orig = null;
            EnterMaking(likeKey);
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
    }
}
