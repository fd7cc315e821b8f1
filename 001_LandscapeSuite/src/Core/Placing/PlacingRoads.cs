/*
 * Classifies placing types as roads, runs or pavings and builds the palette's action, hint, status
 * and prompt texts from a kind, a way and a choice. Each overload that takes a PlacingType first
 * passes the way through WayByKind, so a hard type that never runs gets the "lay" texts even when
 * "path" or "edge" was asked. It then hands off to the overload of the same name that takes only
 * kind, way and choice. A hard type's own way comes from whether HardKind counts it a run: runs
 * are "path", the rest "lay".
 */
using LandscapeSuite.Data;
using System;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    // The road surfaces of the placing palette: which kinds are roads, which
    // way a hard type takes, and the palette's action, hint and status texts.
    public static class PlacingRoads
    {
        public const string LaidHatch = "hatch";
        public const string LaidTrue = "true";
        public const string RunLine = "line";
        public const string RunAdopt = "adopt";
        public const string AsArea = "area";
        public const string AsPlants = "plants";
        public const string LaidKey = "place_paving_laid";
        /// <summary>
        /// The lowercase word "kerb" here and in EdgeHint is swapped for the type's run noun by the
        /// PlacingType overload of Hint, so "the kerb's face" can read "the fence's face"; the
        /// replace is case-sensitive, so only lowercase "kerb" is swapped.
        /// </summary>
        public const string PathHint = "Draw the kerb's face with PLINE, arcs, snaps and Undo as AutoCAD's own: "
            + "Enter ends a run and its pieces are laid behind it on its side, from its family; "
            + "Esc ends the way. Counted by its length.";
        public const string PathAct = "Finish";
        public const string EdgeAct = "Finish";
        public const string EdgeHint = "Pick the paving, then click the edges the kerb runs along "
            + "(Enter takes every edge of the outline): its back sits on the outline, the paving is untouched, "
            + "and the kerb keeps the paving as its host.";
        public const string FinishTip = "Ends it here: what is drawn stays (Enter or Esc at the command line does the same).";

        /// <summary>
        /// Three kind strings count as roads: "hard", "strip" and the AsArea value.
        /// </summary>
        public static bool IsRoad(PlacingType t)
        {
            string kind = PlacingKinds.Of(t);
            return kind == "hard" || kind == "strip" || kind == AsArea;
        }
        // which way a hard type's pick takes: a run is drawn as a path, any
        // other hard type is laid; other kinds have none
        public static string WayFor(PlacingType t)
        {
            // Only the "hard" kind has a way; strip, area and any other kind give null.
            if(PlacingKinds.Of(t) != "hard") return null;
            if(!IsRun(t)) return "lay";
            return "path";
        }

        public static bool IsPaving(PlacingType t)
        {
            return PlacingKinds.Of(t) == "hard" && !IsRun(t);
        }

        // a linear hard thing (a kerb, an edging, a channel, a fence or a wall)
        // is a run, not a paving
        public static bool IsRun(string itemId, string variantKey)
        {
            return HardKind.IsRun(itemId, variantKey);
        }
        public static bool IsRun(PlacingType t)
        {
            // A null type is never a run.
            return t != null && HardKind.IsRun(t.ItemId, t.Pick);
        }
        // a variant key is a run when its part names one of the run applications
        public static readonly string[] RunApplications =
            new string[] { "Kerb", "Edging", "Channel", "Fence", "Wall" };
        /// <summary>
        /// Only the part of the split key counts, trimmed and matched ignoring case, so a part of "
        /// kerb " is a run; a null or empty key is not.
        /// </summary>
        public static bool IsRun(string variantKey)
        {
            if(string.IsNullOrEmpty(variantKey)) return false;
            string family, part, app, size;
            CountEngine.SplitVariantKey(variantKey, out family, out part, out app, out size);
            part = (part ?? "").Trim();
            foreach(string a in RunApplications)
                if(string.Equals(part, a, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        // a hard type that never runs is laid, whichever running way was asked
        private static string WayByKind(PlacingType t, string kind, string wayId)
        {
            // Only a hard kind with a type can change the way: for example, "edge" for a type
            // HardKind.NeverRuns becomes "lay", while "lay" and any other way pass through
            // unchanged.
            if(kind != "hard" || t == null) return wayId;
            if((wayId == "path" || wayId == "edge") && HardKind.NeverRuns(t.ItemId, t.Pick)) return "lay";
            return wayId;
        }
        // the noun a run is called by
        public static string RunNoun(PlacingType t)
        {
            return t == null ? "kerb" : HardKind.RunNoun(t.ItemId, t.Pick);
        }
        public static string Act(PlacingType t, string kind, string wayId, string choice)
        {
            return Act(kind, WayByKind(t, kind, wayId), choice);
        }
        public static string Hint(PlacingType t, string kind, string wayId, string choice)
        {
            string u = WayByKind(t, kind, wayId);
            // The run noun is put in only for a hard type whose way is still path or edge; every
            // other case gets the plain hint.
            return (kind == "hard" && t != null && (u == "path" || u == "edge"))
                ? (u == "path" ? PathHint : EdgeHint).Replace("kerb", RunNoun(t))
                : Hint(kind, u, choice);
        }
        public static string Drawn(PlacingType t, string kind, string wayId, int n, double length, string unit)
        {
            return Drawn(kind, WayByKind(t, kind, wayId), n, length, unit);
        }
        public static string Handed(PlacingType t, string kind, string wayId, string choice)
        {
            return Handed(kind, WayByKind(t, kind, wayId), choice);
        }
        public static string Act(string kind, string wayId, string choice)
        {
            if(kind == "hard")
            {
                // Path and edge both end with Finish; any other way, null included, lays.
                if(wayId == "path") return "Finish";
                if(wayId == "edge") return "Finish";
                return "Lay";
            }
            else if(kind == "strip")
            {
                return choice == RunAdopt ? "Pick the Lines" : "Finish";
            }
            else if(kind == AsArea)
            {
                return "Fill an Area";
            }
            else
            {
                // Any other kind takes the name of its way from PlacingWays, and "Draw" when no
                // way is found for the id.
                PlacingWay w = PlacingWays.Of(wayId);
                return w != null ? w.Name : "Draw";
            }
        }
        public static string Hint(string kind, string wayId, string choice)
        {
            if(kind == "hard")
            {
                if(wayId == "path")
                    return PathHint;
                if(wayId == "edge")
                    return EdgeHint;
                // Any other hard way gets the shared hint from PlacingKinds.
                return PlacingKinds.HardHint(false);
            }
            if(kind == "strip")
            {
                return choice == RunAdopt
                    ? "Pick lines already drawn: they become this run, billed in metres."
                    : "Its run window: draw the line, the run billed in metres.";
            }
            if(kind == AsArea)
            {
                return "As an area: click inside the bed and its hatch fills it, the count from the area × the density. "
                      + "As plants: the fill's own page, with the plants' symbol or the generic circle.";
            }
            // A kind outside hard, strip and area has no hint.
            return "";
        }
        public static string Drawn(string kind, string wayId, int n, double length, string unit)
        {
            // No status line until at least one thing is drawn.
            if(n <= 0) return null;
            // && binds before ||, so strip always counts runs and hard counts runs only on path or
            // edge; for example, n = 1, length 12.5 and a null unit give "1 run · 12.5 m · draw
            // the next", and a hard "lay" counts areas filled.
            return kind == "strip" || kind == "hard" && (wayId == "path" || wayId == "edge")
                   ? n + (n == 1 ? " run · " : " runs · ")
                       + (BillUnits.Unread() ? "—" : length.ToString("0.##", CultureInfo.InvariantCulture))
                       + " " + (unit ?? "m") + " · draw the next"
                   : n + (n == 1 ? " area " : " areas ") + "filled · pick the next";
        }
        public static string Handed(string kind, string wayId, string choice)
        {
            if(kind == "hard" && wayId == "path") return "Draw the Face with PLINE · Esc Ends";
            if(kind == "hard" && wayId == "edge") return "Pick the Paving, Then Its Edges · Esc Ends";
            if(kind == "strip") return choice == RunAdopt ? "Pick the Lines · Esc Ends" : "Draw It · Its Window";
            // Area, hard "lay" and every other kind fall through to this prompt.
            return "Click Inside the Area · Esc Ends";
        }
    }
}
