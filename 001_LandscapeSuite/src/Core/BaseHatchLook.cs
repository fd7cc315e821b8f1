using System;
using System.Collections.Generic;
using System.IO;
using LandscapeSuite.Data;

#nullable enable

namespace LandscapeSuite.Core
{
    /// <summary>The LOOK of a base plant card — the block's own hatch, in miniature, layered over the card's picture.
    ///
    /// SLOT 0 only: a drawing with no hatch in slot 0 shows none.</summary>
    public static class BaseHatchLook
    {
        /// <summary>The block's own hatch, or null when it has none.
        ///
        /// Slot 0 specifically — never "any hatch": a hatch saved against another slot of the block must NOT become the band.</summary>
        public static AllocatedHatch Of(string itemId)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            try
            {
                // An empty second argument and a null list both lead to "no hatch".
                foreach (var h in Db.GetBlockHatches(itemId, "") ?? new List<AllocatedHatch>())
                {
                    // Hatches with an empty pattern are passed over, even in slot 0.
                    if (h != null && h.Slot == 0 && !string.IsNullOrEmpty(h.Pattern)) return h;
                }
            }
            catch (Exception ex) { Fault.Note("BaseHatchLook — the plant's hatches were not read", ex); }
            return null;
        }

        /// <summary>The transparent hatch PICTURE for a card; null when there is no hatch or no usable picture — the card then
        /// shows its plain picture.
        ///
        /// CACHED BY THE HATCH'S CONTENT, never by the block's id, so a changed hatch is never served another's picture.
        /// A picture already made is returned at once; a new one is never rendered while the drawing side is busy.</summary>
        public static string Picture(AllocatedHatch h)
        {
            try
            {
                if (h == null) return null;
                // FNV-1a over the hatch's look. Scale is rounded to three decimals and angle to
                // one, so values that differ only beyond that share a picture.
                uint hash = 0x811C9DC5;
                string id = h.Pattern + "|" + h.Scale.ToString("0.###") + "|" + h.Angle.ToString("0.#") + "|" + h.Color;
                foreach (char ch in id) { hash ^= ch; hash *= 16777619u; }
                // The "pv2" prefix keeps these keys apart from pictures cached under another key
                // form.
                string key = "plant_pv2_" + hash.ToString("x8");

                string over = ThumbnailService.OverlayPath(key);
                if (File.Exists(over)) return over;            // one already made
                // While busy, a missing picture gives null and the card shows its plain picture. A
                // later call can render it.
                if (Quiescence.Busy()) return null;            // not rendered while busy
                return ThumbnailService.RenderHatchOverlay(new List<AllocatedHatch> { h }, key, true, 5.0);
            }
            catch (Exception ex) { Fault.Note("BaseHatchLook — the hatch picture", ex); return null; }
        }
    }
}
