/*
 * Holds two groups of fixed lookups for site elements: a colour guess from free text for a
 * surface's look, and the option keys, value lists and load-class helpers for a drainage channel.
 * ColourOf lower-cases the words, tests them against keyword groups in a fixed order, and returns
 * the colour of the first group that matches. The load-class helpers all go through Rank, which
 * normalises the class text and finds its index in Loads. That index then reads the matching entry
 * of LoadFor or LoadShort, so those arrays must keep the same order and length as Loads.
 */
using System;
using System.Linq;

namespace LandscapeSuite.Core.SiteElements
{
    /// <summary>
    /// A picture's own look: its finish and its colour, the colour pulled from the words of a free
    /// description ("TRAVERTINE PAVERS", "porcelain").
    /// </summary>
    public sealed class FaceLook
    {
        public string Finish = "fair";
        public bool Clad;
        /// <summary>
        /// Same value as the fallback in ColourOf, so a description that matches no keyword leaves
        /// the default colour unchanged.
        /// </summary>
        public string Colour = "#9a9a94";
        public double SkinM;
        /// <summary>Dressed-unit width and height in metres.</summary>
        public double TileW = 0.6, TileH = 0.3;
        public string Words = "";

        public static string ColourOf(string words)
        {
            // Matching is by substring and the first group that matches wins, so order decides
            // overlaps. For example, "grey porcelain" gets the porcelain colour, and "timbered"
            // hits the red group because it contains "red". A null description is read as "" and
            // gets the fallback.
            string w = (words ?? "").ToLowerInvariant();
            if (w.Contains("travertine") || w.Contains("buff") || w.Contains("sand")
                || w.Contains("beige") || w.Contains("cream") || w.Contains("limestone")) return "#c9b994";
            if (w.Contains("porcelain")) return "#a7a8a3";
            if (w.Contains("black") || w.Contains("basalt") || w.Contains("charcoal")
                || w.Contains("anthracite")) return "#4f5052";
            if (w.Contains("white") || w.Contains("marble")) return "#d8d6cf";
            if (w.Contains("red") || w.Contains("terracotta") || w.Contains("brick")) return "#a35a3b";
            if (w.Contains("timber") || w.Contains("wood") || w.Contains("iroko") || w.Contains("oak")
                || w.Contains("teak")) return "#8c6a43";
            if (w.Contains("granite") || w.Contains("grey") || w.Contains("gray")) return "#8e9296";
            return "#9a9a94";
        }
    }

    /// <summary>
    /// The attribute keys and option values of a drainage channel, and its load classes.
    /// </summary>
    public static class ChannelVals
    {
        public const string Kind = "chan_kind";
        public const string Grate = "chan_grate";
        public const string Fall = "chan_fall";
        public const string Leaves = "chan_leaves";
        public const string Strip = "chan_strip";
        public const string Rain = "chan_rain";
        public const string Sump = "chan_sump";

        public const string Slot = "slot";
        public const string Flush = "flush";
        public const string Grated = "grated";
        public const string KerbDrain = "kerb";
        public const string Dish = "dish";

        public const string Outlets = "outlets";
        public const string Inside = "inside";

        public const double StartStrip = 8000;
        public const double StartRain = 50;
        public const double StartSump = 300;
        public const double SlotW = 20;

        /// <summary>
        /// The index order here is shared with LoadFor, LoadShort and LoadIcon, and the result of
        /// Rank indexes all of them.
        /// </summary>
        public static readonly string[] Loads = new[] { "A15", "B125", "C250", "D400", "E600", "F900" };
        public static readonly string[] LoadFor = new[]
        {
            "pedestrians and cyclists only",
            "footways, pedestrian areas, cars parked",
            "the kerb side of a road, 0.5 m into the carriageway",
            "carriageways, hard shoulders, parking for all vehicles",
            "high wheel loads: docks, industrial yards",
            "very high wheel loads: airport pavements",
        };
        /// <summary>
        /// Kinds and KindWords are parallel by index, as are Grates/GrateWords, Falls/FallWords and
        /// LeavesValues/LeavesWords. Kinds holds the same values as the Slot to Dish constants.
        /// </summary>
        public static readonly string[] Kinds = new[] { "slot", "flush", "grated", "kerb", "dish" };
        public static readonly string[] KindWords = new[] { "Slot", "Flush Cover", "Grated", "Kerb Drain", "Dish" };
        public static readonly string[] Grates = new[] { "galv", "stainless", "iron", "composite" };
        public static readonly string[] GrateWords = new[] { "Galvanised Steel", "Stainless Steel", "Ductile Iron", "Composite" };
        public static readonly string[] Falls = new[] { "constant", "builtin", "stepped" };
        public static readonly string[] FallWords = new[] { "Constant Depth", "Built-In Fall", "Stepped" };
        public static readonly string[] LeavesValues = new[] { "outlets", "inside" };
        public static readonly string[] LeavesWords = new[] { "An Outlet Unit", "Any Unit (Knock-Out)" };
        public static readonly string[] LoadShort = new[] { "pedestrians, cyclists", "footways, cars parked", "kerb side, slow cars", "roads, lorries", "docks, forklifts", "airfields" };
        public static readonly string[] LoadIcon = new[] { "walk", "park", "kerb", "road", "dock", "air" };

        /// <summary>Short description of a load class, or "" when unknown.</summary>
        public static string Short(string load)
        {
            int i = Rank(load);
            return i >= 0 ? LoadShort[i] : "";
        }

        /// <summary>Concrete bed depth in millimetres for a load class.</summary>
        public static double BedOf(string load)
        {
            // Unknown, null or blank classes fall to the default of 150, the same as C250 and
            // D400.
            switch ((load ?? "").Trim().ToUpperInvariant())
            {
                case "A15":
                case "B125":
                    return 100;
                case "E600":
                case "F900":
                    return 200;
                default:
                    return 150;
            }
        }

        /// <summary>Position of a load class in <see cref="Loads"/>, or -1.</summary>
        public static int Rank(string load)
        {
            // Trimming and upper-casing let " c250 " rank 2. Anything not in Loads gives -1, which
            // Short and ForWords turn into "".
            return Array.IndexOf(Loads, (load ?? "").Trim().ToUpperInvariant());
        }

        /// <summary>Load class with what it is for, or "" when unknown.</summary>
        public static string ForWords(string load)
        {
            int i = Rank(load);
            return i >= 0 ? Loads[i] + " · " + LoadFor[i] : "";
        }

        public static bool HasGrate(string kind)
        {
            // The comparison is exact and case-sensitive, so "Slot" with a capital returns false,
            // as do kerb and dish.
            return kind == Slot || kind == Flush || kind == Grated;
        }

        /// <summary>Run-off in litres a second from an area in square metres at a rainfall in mm an hour.</summary>
        public static double LitresASecond(double areaM2, double mmAnHour)
        {
            // One millimetre over one square metre is one litre, so area × mm gives litres an
            // hour, and dividing by 3600 gives litres a second. For example, 100 m² at 50 mm/h is
            // 5000 L/h, about 1.39 L/s. Negative inputs count as zero.
            return Math.Max(0, areaM2) * Math.Max(0, mmAnHour) / 3600;
        }
    }
}
