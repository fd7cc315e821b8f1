using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LandscapeSuite.Core.Kerbs;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>The section that comes off the card, in the card's own co-ordinates, with its
    /// own non-graphical facts: these are the method's statement of the cut, and they are what
    /// the estimate reads. Never derived from a title or menu text: the card says.</summary>
    public static class SiteSection
    {
        // The words each part of the section is led with, by its role.
        static readonly Dictionary<string, string> RoleWords = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "coping", "coping" }, { "seat", "seat top" }, { "dpc", "DPC" }, { "basedpc", "sheet DPC" },
            { "dpcbricks", "DPC bricks" }, { "footing", "footing" }, { "clad", "cladding" },
            { "soil", "retained soil" }, { "fill", "free-draining fill" }, { "membrane", "membrane" },
            { "drain", "drain" }, { "weep", "weep hole" }, { "bed", "bed" }, { "haunch", "haunch" },
            { "plate", "base plate" }, { "grate", "grating" }, { "water", "water" }, { "fabric", "filter fabric" },
            { "slab", "slab" }, { "outlet", "outlet" },
        };

        /// <summary>The section of a site card — its parts and the words a method statement
        /// takes. The wall is the studied one; the rest are as they stand, until the book
        /// says them (LSRUNPIECE).</summary>
        public static void Of(SiteCard card, string copingCode, out List<SectionPart> parts, out string words, out string words2)
        {
            parts = new List<SectionPart>(); words = ""; words2 = "";
            var wall = card as WallCard;
            if (wall != null)
            {
                parts = WallSection.Of(wall);
                words = WallSection.Words(wall, copingCode);
                // A retains value other than "a" is read as Face B.
                words2 = "footing " + MadeUnits.Set(wall.FootingW, wall.FootingD) + (wall.Retaining ? " · retains " + MadeUnits.Words(wall.SoilH) + " on " + (wall.Retains == "a" ? "Face A" : "Face B") : "") + " · Face A left";
                return;
            }
            var fence = card as FenceCard;
            if (fence != null)
            {
                // The bay is the first panel of a run four spacings long, with the spacing taken
                // as at least 1000 mm; when that gives nothing, the spacing itself is used.
                double bay = fence.Panels(Math.Max(fence.Spacing, 1000.0) * 4).FirstOrDefault();
                parts = FenceSection.Bay(fence, bay > 0 ? bay : fence.Spacing);
                words = SiteVals.Word(FenceVals.Kinds, FenceVals.KindWords, fence.Kind) + " · " + MadeUnits.Words(fence.H) + " high · one bay of " + MadeUnits.Words(bay > 0 ? bay : fence.Spacing);
                words2 = "posts " + MadeUnits.Set(fence.Post, fence.Post) + " · every post on " + (fence.Plate ? "a base plate " + MadeUnits.Set(fence.PlateW, fence.PlateW) + ", " + fence.Bolts + " bolts" : "a footing " + MadeUnits.Set(fence.FootW, fence.FootW, fence.FootD)) + (fence.Rails > 0 ? " · " + fence.Rails + " rails" : "") + " · " + fence.FinishWords;
                return;
            }
            var chan = card as ChannelCard;
            if (chan != null)
            {
                parts = ChannelSection.Of(chan);
                words = chan.Load + " · " + MadeUnits.Set(chan.W, chan.D) + " · " + SiteVals.Word(ChannelVals.Kinds, ChannelVals.KindWords, chan.Kind) +
                    (ChannelVals.HasGrate(chan.Kind) ? ", " + SiteVals.Word(ChannelVals.Grates, ChannelVals.GrateWords, chan.Choice("chan_grate")).ToLowerInvariant() : "");
                words2 = "bedded and haunched " + MadeUnits.Words(chan.Bed) + " (" + chan.Load + ") · " + SiteVals.Word(ChannelVals.Falls, ChannelVals.FallWords, chan.Choice("chan_fall")).ToLowerInvariant();
                return;
            }
            var planter = card as PlanterCard;
            if (planter != null)
            {
                parts = PlanterSection.Of(planter);
                words = PlanterSection.Words(planter);
                words2 = PlanterSection.Words2(planter);
                return;
            }
            var gate = card as GateCard;
            if (gate != null)
            {
                parts = FenceSection.GateFace(gate);
                words = "Gate " + MadeUnits.Set(gate.W, gate.H) + " · " + (gate.Double ? "double leaf" : "single leaf");
                words2 = "posts " + MadeUnits.Set(gate.PostSize, gate.PostSize) + " either side · the fence opens " + MadeUnits.Words(gate.W) + " round it";
            }
        }

        /// <summary>The section as drawn: its parts, closed or open, a heading and a second line
        /// of words above it, and one word per role at its side, stepped down so that no two
        /// crowd. The models the sections are built on are untouched.</summary>
        public static SectionDrawn Drawn(SiteCard card, string code, string copingCode)
        {
            string words, words2; List<SectionPart> parts;
            // Of always sets the parts list, so an unknown card gives an empty list and the null
            // return below.
            SiteSection.Of(card, copingCode, out parts, out words, out words2);
            var all = parts.SelectMany(p => p.Pts).ToList();
            if (all.Count == 0) return null;
            var d = new SectionDrawn();
            // The card's own co-ordinates throughout — the renderer scales by the card in the
            // paper's size: one idea, one set of numbers (LSRUNPIECE).
            foreach (var p in parts)
                if (p.Pts.Count >= 2)
                {
                    // A closed part needs three points to make an area; a closed part with only
                    // two is drawn open.
                    if (p.Closed && p.Pts.Count >= 3) d.Closed.Add(p.Pts.ToList());
                    else d.Open.Add(p.Pts.ToList());
                }
            double minx = all.Min(p => p.X), maxx = all.Max(p => p.X), miny = all.Min(p => p.Y), maxy = all.Max(p => p.Y);
            double gap = 25.0; // mm
            // The scale reads "1:10" from 1000 / 100; the title drops " Card" when there is no
            // code.
            string headW = (string.IsNullOrEmpty(code) ? card.Title.Replace(" Card", "") : code) + " · " + words + " · 1:" + (1000.0 / 100.0).ToString("0", CultureInfo.InvariantCulture);
            // The heading sits 3.2 gaps above the top of the section and the second line 1.6 gaps
            // above, 80 mm and 40 mm with the 25 mm gap.
            d.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(minx, maxy + 3.2 * gap), headW));
            if (!string.IsNullOrEmpty(words2)) d.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(minx, maxy + 1.6 * gap), words2));
            var led = new HashSet<string>(StringComparer.Ordinal);
            double top = double.MaxValue;
            // Parts go from the highest average height down, and each role is labelled once, at
            // its highest part.
            foreach (var p in parts.Where(x => RoleWords.ContainsKey(x.Role)).OrderByDescending(x => x.Pts.Average(q => q.Y)))
                if (led.Add(p.Role))
                {
                    double y = p.Pts.Average(q => q.Y);
                    // Each label is pushed to at least 1.4 gaps (35 mm) below the one above, so a
                    // run of close parts steps down instead of overlapping.
                    if (y > top - 1.4 * gap) y = top - 1.4 * gap; top = y;
                    // Labels stand two gaps (50 mm) right of the section's right edge.
                    d.Words.Add(new KeyValuePair<LayPt, string>(new LayPt(maxx + 2 * gap, y), RoleWords[p.Role]));
                }
            d.Width = maxx - minx; d.Depth = maxy - miny;
            return d;
        }
    }
}
