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
        private void StartChange(string fact)
        {
            if (_def == null || string.IsNullOrEmpty(_variantKey)) { StartNew(null); return; }
            _choices = VariantChoices.Load(_def.Id);
            var colours = _choices.Colours ?? new List<ItemColour>();
            _draft = VariantDraft.Change(_variantKey, colours);
            _draft.Choices = _choices;
            _orig = VariantDraft.Change(_variantKey, colours);
            EnterMaking(fact);
        }

        private void EnterMaking(string from)
        {
            _mkFrom = from;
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
    }
}
