using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core.SiteElements
{
    // the fence placer's gate: a gate is its own fence-placed
    // type — the tab's button makes one on the fence's shelf, and it is clicked onto the run like a fence.
    // Length is its width, so its tile shows the width. Its variant key is 1200 wide at the fence's
    // height, carrying the fence's own key fields.
    // A NEW gate is not counted until its card is saved: Cancel takes the gate back off the tab.
    // Two facts carry it: whether the button made it, and whether the card
    // has been saved before.
    public static class GateDoor
    {
        public const string Act      = "＋ A Gate for This Fence…";
        public const string Word     = "Gate";   // its styles page's left column (the kerb tab's style words)
        public const string Tip      = "A gate is its own type on this fence's shelf, clicked onto the run: the fence opens round it and counts it. Makes one 1200 wide at the fence's height and opens its Gate Card.";
        public const string NewGateLine      = "A new gate for this fence: Save keeps it; Cancel takes it back.";
        public const string KeepOrCancel     = "Save keeps it; Cancel takes it back.";
        // the gate's name marker: the variant key's kind word is "Gate"
        public static bool IsGate(string variantKey) { return string.Equals(HardKind.KeyWord(variantKey ?? ""), Word, StringComparison.OrdinalIgnoreCase); }
        // the tab opens a gate's card in the gate table; a non-gate's is whatever kind the caller already has on hand
        public static bool OpensGateCard(string variantKey) { return IsGate(variantKey); }
        // a company's code led by a width in the bill's own whole-mm wording:
        // "BG15 · Gate 1200". No code: the plain width name, "Gate 1200".
        public static string TileCode(string scheduleCode, string widthPlain)
        {
            string w = (widthPlain ?? "").Trim();
            string roled = Word + (w.Length > 0 ? " " + w : "");
            // A blank schedule code gives "Gate 1200"; with a code it gives "BG15 · Gate 1200". An
            // empty width drops the number and leaves "Gate".
            return string.IsNullOrWhiteSpace(scheduleCode) ? roled : scheduleCode.Trim() + " · " + roled;
        }
        // the gate's card-row kind word: "Gate" for a gate, the shelf's word otherwise
        public static string KindWord(string variantKey, string shelfWord)
        {
            return IsGate(variantKey) ? Word : (shelfWord ?? "");
        }
        // the item's name as the bill names it: a gate's variant wears the kind suffix
        public static string StripName(string itemName, string variantKey)
        {
            return itemName + (IsGate(variantKey) ? " · " + Word : "");
        }
        // Cancel on an unsaved new gate takes it back
        public static bool TakesBack(bool madeByTheButton, bool savedOnce)
        {
            // Only a gate made by the button and never saved is removed on Cancel; once a gate has
            // been saved, Cancel keeps it.
            return madeByTheButton && !savedOnce;
        }
        // Live is only a visual switch: any unsaved change is saved on Cancel, and a new gate taken back
        // is the same floor.
        public static bool SaveLive(bool changed, bool madeByTheButton, bool savedOnce)
        {
            // A gate that is being taken back is saved even when nothing changed, so that the
            // take-back is written too.
            return changed || TakesBack(madeByTheButton, savedOnce);
        }
        public static string TakenBackLine(string itemName)
        {
            return "The new gate for " + (itemName ?? "the fence") + " was not saved: it is taken back.";
        }
        // a companion's place (a gate's variant key is 1200×H, the fence's height, no run type): the type
        // the card draws with on its tile is the variant's own key, and the bill's one-click row keys
        // match the same way. A fence without a height gives the gate 1800
        public static string KeyFor(string fenceKey, System.Collections.Generic.IDictionary<string, string> fenceVals)
        {
            double h = double.NaN;
            // Any exception from reading the fence card counts the same as a missing height.
            try { h = FenceCard.Of(fenceKey ?? "", fenceVals).H; } catch { h = double.NaN; }
            // A NaN, zero or negative height falls back to 1800; a height of 1799.6 rounds to
            // "1200×1800".
            if (double.IsNaN(h) || h <= 0d) h = 1800d;
            string i, s, r, c, u;
            CountEngine.SplitVariantKey(fenceKey ?? "", out i, out s, out r, out c, out u);
            // Only the fence key's last two parts are carried into the gate key; the item, size
            // and run parts are replaced by 1200×H, "Gate" and an empty run.
            return CountEngine.VariantKeyOf(1200d.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                                          + "×" + Math.Round(h).ToString("0", System.Globalization.CultureInfo.InvariantCulture),
                                          Word, "", (c ?? "").Trim(), (u ?? "").Trim());
        }
    }
}
