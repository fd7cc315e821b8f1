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
    }
}
