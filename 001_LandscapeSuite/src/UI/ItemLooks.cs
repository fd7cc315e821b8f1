using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    // The row of "what an item on this job IS", asked once and standing
    // next to it — a plant's hatch and keys, a block's symbol, a variant's
    // look, a plant size's card.
    internal static class ItemLooks
    {
        /// <summary>
        /// The key a code is taken on, opened once — CalloutPlacer.
        /// LoadCodeCtx, which by its own account is not a cheap thing to do
        /// once per line. Null if the key could not be read, and every line
        /// then shows no code, as it always did.
        /// </summary>
        public static object CodeCtx()
        {
            // This is opened once and passed to every Code call. When it is null, Code returns
            // null and no row shows a code.
            try { return CalloutPlacer.LoadCodeCtx(); }
            catch (Exception ex)
            {
                Fault.Note("ItemLooks — the codes are not shown", ex);
                return null;
            }
        }

        /// <summary>The code a variant of a block is taken on, or null.</summary>
        public static string Code(object ctx, BlockDef d, string vk)
        {
            // A missing ctx or block gives no code rather than an error. A null vk is sent as "",
            // the variant-less code.
            if (ctx == null || d == null) return null;
            try { return CalloutPlacer.ResolveJobCodeExact(ctx, d.Id, vk ?? ""); }
            catch (Exception ex)
            {
                Fault.Note("ItemLooks — a code", ex);
                return null;
            }
        }

        /// <summary>
        /// How much of each block and each variant the drawing HOLDS, opened
        /// once and gathered from JobCount.BillRows.
        /// Keyed "name|KEY" for one variant and "name|*" for every instance;
        /// the value carries the unit word (square metres beat linear metres
        /// beat a plain count, and each item says which — they do not mix
        /// on one site).
        /// </summary>
        public static Dictionary<string, KeyValuePair<double, string>> PlacedByKey()
        {
            var placed = new Dictionary<string, KeyValuePair<double, string>>(StringComparer.Ordinal);
            try
            {
                foreach (var c in JobCount.BillRows())
                {
                    // Null rows and rows that are not Registered never count toward any key.
                    if (c == null || !c.Registered) continue;
                    string vk = CountEngine.VariantKey(c.Variant) ?? "";
                    // Area wins over length, and length wins over a plain count. A row with
                    // neither area nor length counts its Qty as is.
                    double u = c.AreaM2 > 0 ? BillUnits.Area(c.AreaM2)
                        : c.LengthM > 0 ? BillUnits.Len(c.LengthM) : c.Qty;
                    string word = c.AreaM2 > 0 ? " " + BillUnits.AreaWord()
                        : c.LengthM > 0 ? " " + BillUnits.LenWord() : "";
                    // Each row counts twice: once under its own variant and once under "|*", so
                    // "|*" ends up as the total over every variant. A row with no variant lands
                    // under "name|", which is not the same key as "name|*".
                    foreach (var k in new[] { c.Key + "|" + vk, c.Key + "|*" })
                    {
                        KeyValuePair<double, string> cur;
                        placed.TryGetValue(k, out cur);
                        // A key seen for the first time starts from the default pair (0, null).
                        // The unit word is replaced by each row's word, so the key keeps the word
                        // of the last row added to it.
                        placed[k] = new KeyValuePair<double, string>(cur.Key + u, word);
                    }
                }
            }
            catch (Exception ex)
            {
                Fault.Note("ItemLooks — nothing is counted", ex);
            }
            // If the count throws partway through, the rows added before the failure are still
            // returned. The totals can then be short rather than empty.
            return placed;
        }

        /// <summary>What an item has on the plan, in the project's own units.</summary>
        public static string PlacedWords(Dictionary<string, KeyValuePair<double, string>> placed,
            BlockDef d, string vk)
        {
            KeyValuePair<double, string> hit;
            // A null vk looks up the "|*" total for the whole block, while "" looks up only the
            // rows without a variant. Plants and light/furniture rows drawn "As itself" pass null
            // for this reason, even where their code is looked up with "".
            if (placed == null || d == null ||
                !placed.TryGetValue(CountEngine.KeyOf(d) + "|" + (vk ?? "*"), out hit) || hit.Key <= 0)
            {
                return "not drawn";
            }
            // Whole amounts show no decimals and everything else shows one, with invariant
            // separators. For example, 1250 gives "1,250" and 2.46 with " m²" gives "2.5 m²".
            return (hit.Key == Math.Floor(hit.Key) ? ((long)hit.Key).ToString("N0", CultureInfo.InvariantCulture)
                : hit.Key.ToString("N1", CultureInfo.InvariantCulture)) + hit.Value;
        }

        /// <summary>
        /// The looks a kind's row and its label offer, gathered for ONE kind.
        /// </summary>
        public static List<PlantCardPickerWindow.Look> Of(string domain, BlockDef d, object ctx,
            Dictionary<string, KeyValuePair<double, string>> placed)
        {
            var looks = new List<PlantCardPickerWindow.Look>();
            // A null block gives an empty list for every domain.
            if (d == null) return looks;

            if (domain == "soft")
            {
                // A plant has one look: its hatch or its symbol, whichever
                // it is drawn with.
                string pic = null;
                // The hatch swatch is tried first, and the block swatch only when there is no
                // hatch.
                try { pic = HatchReplacer.PlantSwatchCached(d) ?? BlockReplacer.BlockSwatchCached(d); }
                catch (Exception ex) { Fault.Note("ItemLooks — a plant's look", ex); }
                string line = null;
                try
                {
                    BlockReplacer.Look lk = BlockReplacer.LookOf(d, "", true);
                    // Any look that is neither hatch nor block, including when LookOf throws,
                    // shows "No look yet", or no line at all if it threw.
                    line = lk == BlockReplacer.Look.Hatch ? "Its hatch"
                        : lk == BlockReplacer.Look.Block ? "Its symbol" : "No look yet";
                }
                catch (Exception ex) { Fault.Note("ItemLooks — a plant's look kind", ex); }
                looks.Add(new PlantCardPickerWindow.Look
                {
                    Key = "", Code = Code(ctx, d, ""),
                    Line1 = line, Line2 = "",
                    Placed = PlacedWords(placed, d, null), PicturePath = pic
                });
                return looks;
            }

            if (domain == "light")
            {
                // Each code the light carries is a look, less those taken
                // off for this light. A light with no codes at all has ONE
                // look: itself, with no code.
                List<LightVariant> codes;
                try { codes = Db.GetLightVariants(d.Id) ?? new List<LightVariant>(); }
                catch (Exception ex) { Fault.Note("ItemLooks — the codes", ex); codes = new List<LightVariant>(); }
                HashSet<string> off;
                try { off = Db.HiddenLightCodes(d.Id); }
                catch (Exception ex) { Fault.Note("ItemLooks — the codes taken off", ex); off = new HashSet<string>(); }
                foreach (var v in codes)
                {
                    // A code with a null Id is checked against the taken-off set as "".
                    if (v == null || off.Contains(v.Id ?? "")) continue;
                    string pic = null;
                    try
                    {
                        string mk = Db.LightMarkOf(v.Id);
                        // A code with no mark, or whose mark has no symbol, falls back to the
                        // block's own picture.
                        CategorySymbol s = string.IsNullOrEmpty(mk) ? null : Db.GetCategorySymbol(mk);
                        pic = s != null ? ThumbnailService.SymbolThumbCached(s) : BlockReplacer.BlockSwatchCached(d);
                    }
                    catch (Exception ex) { Fault.Note("ItemLooks — a code's mark", ex); }
                    string vk = CountEngine.LightVariantKey(v);
                    looks.Add(new PlantCardPickerWindow.Look
                    {
                        Key = vk, Code = v.Code, Line1 = v.Label, Line2 = "",
                        Placed = PlacedWords(placed, d, vk), PicturePath = pic, Tag = v
                    });
                }
                // The "As itself" row is added only when the light has no codes at all. A light
                // whose codes are all taken off gets no row.
                if (codes.Count == 0)
                {
                    looks.Add(new PlantCardPickerWindow.Look
                    {
                        Key = "", Code = "", Line1 = "As itself",
                        Placed = PlacedWords(placed, d, null), PicturePath = SafeBlockSwatch(d)
                    });
                }
                return looks;
            }

            if (domain == "furn")
            {
                // A piece is picked PER SIZE, so the offered sizes are the
                // rows; a piece with no size offered (none, or all of them
                // switched off) has ONE row with no size.
                List<BlockSize> sizes;
                // Sizes come back already filtered by those switched off. If either lookup throws,
                // the piece shows the single "As itself" row.
                try { sizes = FurnitureList.Offered(Db.GetBlockSizes(d.Id), Db.FurnitureSizesOff(d.Id)); }
                catch (Exception ex) { Fault.Note("ItemLooks — the sizes", ex); sizes = new List<BlockSize>(); }
                string pic = null;
                // One picture is shared by every size row of the piece.
                try { pic = ThumbPeek.BestPicture(d); }
                catch (Exception ex) { Fault.Note("ItemLooks — a piece's face", ex); }
                foreach (var s in sizes)
                {
                    string vk = FurnitureSizes.KeyOf(s);
                    looks.Add(new PlantCardPickerWindow.Look
                    {
                        Key = vk, Code = Code(ctx, d, vk),
                        Line1 = ProjectItemsWindow.VariantWords(vk), Line2 = "",
                        Placed = PlacedWords(placed, d, vk), PicturePath = pic, Size = s
                    });
                }
                if (sizes.Count == 0)
                {
                    looks.Add(new PlantCardPickerWindow.Look
                    {
                        Key = "", Code = Code(ctx, d, ""), Line1 = "As itself",
                        Placed = PlacedWords(placed, d, null), PicturePath = pic
                    });
                }
                return looks;
            }

            // colour
            List<string> vars = new List<string>();
            try
            {
                // Declared first, so a colour that is declared but not taken
                // yet still shows — it is still a colour this block carries.
                foreach (string k in Db.GetDeclaredVariants(d.Id))
                    if (!string.IsNullOrEmpty(k) && !vars.Contains(k)) vars.Add(k);
                // If either lookup throws, the variants gathered so far are still offered.
                foreach (string k in Db.GetAllocatedVariants(d.Id))
                    if (!string.IsNullOrEmpty(k) && !vars.Contains(k)) vars.Add(k);
                // The list is sorted ordinally after the merge, so the order shown is by key
                // whichever list a variant came from. Duplicates and empty keys were already
                // dropped during the merge.
                vars.Sort(StringComparer.Ordinal);
            }
            catch (Exception ex) { Fault.Note("ItemLooks — the variants", ex); }
            // The colours put on this block, so each variant of it shows
            // those colours' marks rather than the block's own. Opened once
            // for the whole row.
            Dictionary<string, string> props = null;
            try { props = Db.ItemProps(d.Id); }
            catch (Exception ex) { Fault.Note("ItemLooks — a variant's colours", ex); }
            foreach (var vk in vars)
            {
                // The colour's true tile first; the overlay thumbnail when
                // there is none.
                string pic = null;
                try { pic = TrueTilePictures.ColourFor(d.Id, vk, props); }
                catch (Exception ex) { Fault.Note("ItemLooks — a variant's true tiles", ex); }
                // If the true tile throws, it is treated the same as there being no tile, and the
                // overlay is tried.
                if (pic == null)
                {
                    try { pic = ThumbnailService.OverlayThumbCached(d.Id, vk); }
                    catch (Exception ex)
                    { Fault.Note("ItemLooks — a variant's hatch", ex); }
                }
                looks.Add(new PlantCardPickerWindow.Look
                {
                    Key = vk, Code = Code(ctx, d, vk) ?? VariantCode.Of(d, vk),
                    Line1 = ProjectItemsWindow.VariantWords(vk),
                    Line2 = HatchReplacer.VariantLabel(vk),
                    Placed = PlacedWords(placed, d, vk), PicturePath = pic
                });
            }
            return looks;
        }

        /// <summary>A block's picture, or null if it cannot be had.</summary>
        public static string SafeBlockSwatch(BlockDef d)
        {
            try { return BlockReplacer.BlockSwatchCached(d); }
            catch (Exception ex)
            {
                Fault.Note("ItemLooks — a block's picture", ex);
                return null;
            }
        }
    }
}
