using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// The typed READS of the build-up tables — what the Element's Build-Up tab
    /// and Detail's Custom Build-Up need. Every one returns a safe empty value on
    /// any read fault, so a caller never needs to catch.
    /// </summary>
    public static class BuildUpReads
    {
        /// <summary>The variant's build-ups, named — the Build-Up tab's list.</summary>
        public static List<BuildUp> Of(string itemId, string variantKey)
        {
            List<BuildUp> names = new List<BuildUp>();
            if (string.IsNullOrEmpty(itemId))
            {
                return names;
            }
            try
            {
                // A null variant key is read as "", and a null result from the database is read as
                // an empty list.
                foreach (VariantBuildUp roster in Db.GetVariantBuildUps(itemId, variantKey ?? "") ?? new List<VariantBuildUp>())
                {
                    // Build-ups with no layers are skipped, so the Build-Up tab lists only stacks
                    // that have something to draw.
                    if (roster == null || roster.Layers == null || roster.Layers.Count <= 0)
                    {
                        continue;
                    }
                    names.Add(new BuildUp
                    {
                        Id = roster.Index.ToString(CultureInfo.InvariantCulture),
                        Name = roster.Name ?? "",
                        Layers = roster.Layers,
                    });
                }
            }
            catch (Exception e)
            {
                // The fault is logged, and the build-ups gathered before it are still returned.
                Fault.Note("BuildUpReads.Of — the variant's build-ups were not read", e);
            }
            return names;
        }

        /// <summary>The variant's allocated SECTION-cut hatch (slot 2) — what a cut
        /// over it uses when the roster names none, or null when there is none.</summary>
        public static AllocatedHatch SectionHatchOf(string itemId, string variantKey)
        {
            try
            {
                foreach (AllocatedHatch hatch in Db.GetBlockHatches(itemId, variantKey ?? "") ?? new List<AllocatedHatch>())
                {
                    // The first slot-2 entry with a non-blank pattern wins, and later slot-2
                    // entries are ignored.
                    if (hatch != null && hatch.Slot == 2 && !string.IsNullOrWhiteSpace(hatch.Pattern))
                    {
                        return hatch;
                    }
                }
            }
            catch (Exception e)
            {
                Fault.Note("BuildUpReads.SectionHatchOf — the variant's section hatch was not read", e);
            }
            return null;
        }

        /// <summary>The variant's allocated PLAN hatch (slot 0) — the plan join line's
        /// fill, or "" when there is none.</summary>
        public static string PlanHatchOf(string itemId, string variantKey)
        {
            try
            {
                foreach (AllocatedHatch hatch in Db.GetBlockHatches(itemId, variantKey ?? "") ?? new List<AllocatedHatch>())
                {
                    // The first slot-0 entry with a non-blank pattern wins, and its pattern is
                    // returned trimmed.
                    if (hatch != null && hatch.Slot == 0 && !string.IsNullOrWhiteSpace(hatch.Pattern))
                    {
                        return hatch.Pattern.Trim();
                    }
                }
            }
            catch (Exception e)
            {
                Fault.Note("BuildUpReads.PlanHatchOf — the variant's plan hatch was not read", e);
            }
            return "";
        }

        /// <summary>True when a layer DRAWS a section pattern — set on the layer or
        /// carried from the list. A membrane always counts as drawn.</summary>
        public static bool HasSection(BuildUpLayer l)
        {
            if (l == null)
            {
                return false;
            }
            if (l.IsMembrane)
            {
                return true;
            }
            try
            {
                return BuildUps.SectionOf(l, (AllocatedHatch)null, Db.FindBuildUpMaterial, BuildUps.MmPerUnit()).IsSet;
            }
            catch (Exception e)
            {
                Fault.Note("BuildUpReads.HasSection — the layer's section hatch was not read", e);
                // When the read fails, the layer is treated as drawn rather than hidden, so a
                // fault never silently drops a pattern the layer may have.
                return true;
            }
        }

        /// <summary>False when a layer is not in the list — a list edit or delete
        /// the authored copy never followed.</summary>
        public static bool InList(BuildUpLayer l)
        {
            if (l == null)
            {
                // A null layer is reported as in the list, so a null never raises a stale-copy
                // flag.
                return true;
            }
            try
            {
                return Db.FindBuildUpMaterial(l.MaterialId, l.Name) != null;
            }
            catch (Exception e)
            {
                Fault.Note("BuildUpReads.InList — the list was not read", e);
                // When the read fails, the layer is treated as still in the list, so it is not
                // flagged as orphaned because of a fault.
                return true;
            }
        }

        /// <summary>The stack's LAYERS for the courses. A non-membrane layer draws its
        /// OWN section hatch. A membrane, or a layer with NO section hatch, draws plain.</summary>
        public static List<SectionLayer> SectionLayers(string itemId, string variantKey, BuildUp stack)
        {
            List<SectionLayer> layers = new List<SectionLayer>();
            if (stack == null || stack.Layers == null)
            {
                return layers;
            }
            foreach (BuildUpLayer l in stack.Layers)
            {
                if (l == null)
                {
                    continue;
                }
                BuildUps.Section s = null;
                // A membrane never reads a section hatch, so it keeps s as null and Map draws it
                // as a plain line.
                if (!l.IsMembrane)
                {
                    try
                    {
                        s = BuildUps.SectionOf(itemId, variantKey, l);
                    }
                    catch (Exception e)
                    {
                        Fault.Note("BuildUpReads.SectionLayers — a layer's section hatch was not read; drawn plain", e);
                    }
                }
                // An unset or unread section draws plain, with an empty pattern and scale 0, and
                // the layer still keeps its place in the stack.
                layers.Add(Map(l, s != null && s.IsSet ? s.Pattern : "", s != null ? s.Scale : 0, s != null ? s.Angle : 0));
            }
            return layers;
        }

        /// <summary>The stack's LAYERS for the courses as the layer FORM works them:
        /// an item layer's hatch is the form's own (layer1Pattern, in its scale); any
        /// other layer draws its own pattern, scale and angle.</summary>
        public static List<SectionLayer> ToSection(BuildUp stack, string layer1Pattern, double layer1ScaleMm, double layer1Angle)
        {
            List<SectionLayer> layers = new List<SectionLayer>();
            if (stack == null || stack.Layers == null)
            {
                return layers;
            }
            foreach (BuildUpLayer l in stack.Layers)
            {
                if (l == null)
                {
                    continue;
                }
                layers.Add(
                    l.IsItem
                    ? Map(l, layer1Pattern, layer1ScaleMm, layer1Angle)
                    : Map(l, l.Pattern, l.Scale, l.Angle));
            }
            return layers;
        }

        private static SectionLayer Map(BuildUpLayer l, string pattern, double scaleMm, double angle)
        {
            SectionLayer s = new SectionLayer
            {
                Name = l.Name ?? "",
                Membrane = l.IsMembrane,
                ThicknessMm = l.ThicknessMm,
                IsItem = l.IsItem,
            };
            if (l.IsMembrane)
            {
                // A membrane with no linetype defaults to DASHED, and one with no positive paper
                // width defaults to 0.35 mm.
                s.Linetype = string.IsNullOrWhiteSpace(l.Linetype) ? "DASHED" : l.Linetype.Trim();
                s.WidthPaperMm = l.PaperMm > 0 ? l.PaperMm : 0.35;
                // A membrane returns before the pattern is set, so it never carries a hatch,
                // whatever pattern was passed in.
                return s;
            }
            s.Pattern = (pattern ?? "").Trim();
            // Only a positive scale that differs from 1 is kept. Both 1 and any value of zero or
            // below become 0, so 0.5 stays 0.5 while 1.0 and -2 both store 0.
            s.ScaleMm = scaleMm > 0 && Math.Abs(scaleMm - 1.0) > 1e-12 ? scaleMm : 0;
            s.AngleDeg = angle;
            return s;
        }
    }
}
