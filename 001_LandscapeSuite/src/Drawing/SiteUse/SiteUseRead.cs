using System;
using System.Collections.Generic;
using LandscapeSuite.Core.SiteUse;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>
    /// One read of the drawing for the site-use checks (SiteUseFacts): the facts the rules judge,
    /// the site's own figures where they were asked for, the drawing's unit, and what wears each
    /// usage.
    /// </summary>
    public sealed class SiteUseRead
    {
        public readonly SiteCheckFacts Facts = new SiteCheckFacts();
        /// <summary>The site figures' reading; null when not asked for or not read.</summary>
        public SiteReading Site;
        /// <summary>Millimetres per drawing unit; 1 when it is not known.</summary>
        public double MmPerU = 1;
        public string Unit = "m";
        /// <summary>What wears each usage, by its id.</summary>
        public readonly Dictionary<string, UsageWear> Worn = new Dictionary<string, UsageWear>(StringComparer.Ordinal);

        /// <summary>What wears one usage; an empty tally when nothing does.</summary>
        public UsageWear Of(string usageId)
        {
            UsageWear w;
            return usageId != null && Worn.TryGetValue(usageId, out w) ? w : new UsageWear();
        }
    }

    /// <summary>What wears one usage in the drawing: zones (and their area), planted areas, pieces and plants, and other things the tools drew.</summary>
    public sealed class UsageWear
    {
        public int Zones;
        /// <summary>The zones' area together, in square drawing units.</summary>
        public double ZoneArea;
        public int Areas;
        public int Pieces;
        public int Other;
        /// <summary>Each plant's area within the zones of this usage, largest first.</summary>
        public readonly List<KeyValuePair<string, double>> Over = new List<KeyValuePair<string, double>>();

        /// <summary>Everything that wears it.</summary>
        public int Things { get { return Zones + Areas + Pieces + Other; } }
    }
}
