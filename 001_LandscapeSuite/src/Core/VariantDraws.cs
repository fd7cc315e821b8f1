using LandscapeSuite.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Core {
    /// <summary>
    /// Three slots: the two paving hatches and the tree zone. Their titles come from CardLaw.VariantDrawsRows.
    /// </summary>
    public static class VariantDraws {
        /// <summary>
        /// Slot 0 and 1 take their own titles; every other number, negative or above 2, falls back
        /// to the tree zone's title.
        /// </summary>
        public static string SlotTitle(int slot) {
            return slot == 1 ? CardLaw.VariantDrawsRows[1] : slot == 0 ? CardLaw.VariantDrawsRows[0] : CardLaw.VariantDrawsRows[2];
        }

        /// <summary>
        /// A field-by-field copy so the new variant can be changed without touching the one it
        /// starts like. PaperMm is carried over, so a copy keeps the source's paper size.
        /// </summary>
        public static AllocatedHatch Copy(AllocatedHatch a) {
            return new AllocatedHatch { Slot = a.Slot, Pattern = a.Pattern, Scale = a.Scale, Angle = a.Angle, Color = a.Color, Transparency = a.Transparency,
                Shapes = a.Shapes, OffX = a.OffX, OffY = a.OffY, OriginX = a.OriginX, OriginY = a.OriginY, PaperMm = a.PaperMm };
        }

        /// <summary>What a variant starts like — read BY the variant it begins as. Filling one of them that has
        /// nothing of its own begins fresh.</summary>
        public static Dictionary<int, AllocatedHatch> HatchesOf(string itemId, string likeKey) {
            // An empty dictionary means the variant begins fresh. Keys are slot numbers, and a
            // later row for the same slot replaces an earlier one.
            Dictionary<int, AllocatedHatch> result = new Dictionary<int, AllocatedHatch>();
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(likeKey)) return result;
            try {
                List<AllocatedHatch> all = Db.GetBlockHatches(itemId, likeKey) ?? new List<AllocatedHatch>();
                foreach (AllocatedHatch h in all) {
                    // Rows with no pattern or a slot above 2 are skipped, so only the three known
                    // slots can come through.
                    if (h == null || string.IsNullOrEmpty(h.Pattern) || h.Slot > 2) continue;
                    AllocatedHatch c = Copy(h);
                    // THIS slot's holes — the one it starts like's, not the first one's, else every slot of the
                    // fill begins on the same holes
                    ReadOverlay(itemId, likeKey, c);
                    result[h.Slot] = c;
                }
            } catch (Exception ex) {
                // A failed read is noted and whatever was gathered so far is returned, so the
                // caller still gets a usable, possibly partial, set.
                Fault.Note("VariantDraws — the hatches of the one it starts like were not read", ex);
            }
            return result;
        }

        /// <summary>What a variant changes about the shapes drawn over its hatch — how many and where.
        /// Kept per block, per variant, per slot, the same as the hatch itself.</summary>
        private static void ReadOverlay(string itemId, string variantKey, AllocatedHatch h) {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string v = ThumbnailService.VariantSuffix(variantKey);
            // this slot's own setting first, then the variant's general one
            string raw = Db.GetSetting("ovl_shapes_" + itemId + v + "_" + h.Slot);
            if (string.IsNullOrEmpty(raw)) raw = Db.GetSetting("ovl_shapes_" + itemId + v);
            double n;
            // Only a count from 0.5 to 30, parsed in invariant culture, is taken. Anything else
            // leaves the Shapes value copied from the hatch row as it was.
            if (double.TryParse(raw ?? "", NumberStyles.Any, inv, out n) && n >= 0.5 && n <= 30) h.Shapes = n;
            double ox, oy;
            ThumbnailService.OverlayOffset(itemId, variantKey, h.Slot, out ox, out oy);
            h.OffX = ox; h.OffY = oy;
        }

        private static void WriteOverlay(string itemId, string key, AllocatedHatch a) {
            CultureInfo inv = CultureInfo.InvariantCulture;
            string v = ThumbnailService.VariantSuffix(key);
            // The count is always written to the slot-specific key, never the variant-wide one, so
            // it wins over any general setting when read back. "R" keeps the double exact across a
            // round trip.
            if (a.Shapes >= 0.5) Db.SetSetting("ovl_shapes_" + itemId + v + "_" + a.Slot, a.Shapes.ToString("R", inv));
            // A zero offset is not written, so an offset already stored under this key is left as
            // it was.
            if (Math.Abs(a.OffX) > 1e-9 || Math.Abs(a.OffY) > 1e-9)
                Db.SetSetting("ovl_off_" + itemId + v + "_" + a.Slot, a.OffX.ToString("R", inv) + ";" + a.OffY.ToString("R", inv));
        }

        /// <summary>What a variant starts as — its OWN build-up, never the base item's.</summary>
        public static List<BuildUpLayer> LayersOf(string itemId, string likeKey) {
            // Both ids are needed to find a variant's own build-up. Without them an empty list is
            // returned rather than the base item's.
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(likeKey)) return new List<BuildUpLayer>();
            try { return Db.GetVariantLayers(itemId, likeKey) ?? new List<BuildUpLayer>(); }
            catch (Exception ex) { Fault.Note("VariantDraws — the build-up of the one it starts like was not read", ex); return new List<BuildUpLayer>(); }
        }

        public static void Write(string itemId, string key, IEnumerable<AllocatedHatch> hatches, List<BuildUpLayer> layers) {
            if (string.IsNullOrEmpty(itemId) || string.IsNullOrEmpty(key)) return;
            int n = 0;
            if (hatches != null)
                foreach (AllocatedHatch h in hatches) {
                    if (h == null || string.IsNullOrEmpty(h.Pattern)) continue;
                    // A scale of zero or below is stored as 1.
                    Db.SetBlockHatch(itemId, key, h.Slot, h.Pattern, h.Scale > 0 ? h.Scale : 1, h.Angle, h.Color, h.Transparency);
                    // The origin and paper size are written only when set, so rows with no origin
                    // or paper size add nothing beyond the hatch itself.
                    if (Math.Abs(h.OriginX) > 1e-9 || Math.Abs(h.OriginY) > 1e-9) Db.SetBlockHatchOrigin(itemId, key, h.Slot, h.OriginX, h.OriginY);
                    if (h.PaperMm > 0) Db.SetBlockHatchPaper(itemId, key, h.Slot, h.PaperMm);
                    WriteOverlay(itemId, key, h);
                    n++;
                }
            // The swatch is redrawn only when at least one hatch was written. A failed redraw is
            // noted and does not stop the build-up being saved.
            if (n > 0) {
                try { ThumbnailService.RefreshOverlayThumb(itemId, key); }
                catch (Exception ex) { Fault.Note("VariantDraws — the new variant's swatch was not rendered; ⟳ refreshes it", ex); }
            }
            // its own build-up, and only once there is one
            if (layers != null && layers.Count > 0) {
                // The layers are copied with Sort renumbered from 0, with null entries skipped, so
                // the gaps close. Three layers with Sort 2, 5 and 9 save as 0, 1 and 2.
                List<BuildUpLayer> own = new List<BuildUpLayer>();
                int i = 0;
                foreach (BuildUpLayer l in layers)
                    if (l != null)
                        own.Add(new BuildUpLayer { Sort = i++, Kind = l.Kind, Name = l.Name, Function = l.Function, ThicknessMm = l.ThicknessMm,
                            Pattern = l.Pattern, Scale = l.Scale, Angle = l.Angle, Color = l.Color, Linetype = l.Linetype,
                            GlobalWidth = l.GlobalWidth, Description = l.Description, IsItem = l.IsItem, Shapes = l.Shapes,
                            OriginX = l.OriginX, OriginY = l.OriginY, Stack = l.Stack, StackName = l.StackName, MaterialId = l.MaterialId, PaperMm = l.PaperMm });
                Db.SaveVariantLayers(itemId, key, own);
            }
        }

        public static readonly int[] Slots = new int[] { 0, 1, 2 };
    }
}
