using System;
using System.Collections.Generic;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// Tag Selected: sorts what the user picked on the drawing — a block, or
    /// an area (a hatch), one kind per run — and says what a run tagged.
    /// Pure here: no Autodesk type; the caller hands the bits over.
    /// </summary>
    public static partial class TagsSection
    {
        /// <summary>
        /// What was asked. Blocks tags blocks — a plant, a thing. Hatches tags
        /// hatches — an area.
        /// </summary>
        public enum Run { Blocks, Hatches }

        /// <summary>How long after the ribbon's click a later Enter in the
        /// same drawing still counts as the same pick.</summary>
        public const double RibbonPickSeconds = 15;

        /// <summary>What a Smart Preferences save says when it cannot restyle
        /// the drawing's tags: saving is one job, restyling is the drawing's.</summary>
        public const string SavedNotRestyled =
            "preferences saved — this drawing is not the project's, so the tags placed in it keep their look "
            + "(Update Tags, LSTAGUPDATE, once it is).";

        /// <summary>What one picked entity is, to Tags.</summary>
        public enum Picked { Ignored, Block, Area, AreaTop, Run }

        /// <summary>
        /// What one picked entity is. An entity that is not this suite's is
        /// ignored the same as a stray curve.
        /// </summary>
        public static Picked Classify(bool isBlockRef, bool isHatch, bool isCurve, bool suite,
            bool overlayTop)
        {
            // Suite ownership is tested first, so a foreign block or hatch is ignored, never
            // counted as a block or an area.
            if (!suite) return Picked.Ignored;
            if (isBlockRef) return Picked.Block;
            // A hatch is tested before a curve, so a hatch that also reads as a curve is counted
            // as an area, not a run.
            if (isHatch) return overlayTop ? Picked.AreaTop : Picked.Area;
            return isCurve ? Picked.Run : Picked.Ignored;
        }

        /// <summary>
        /// Whether what was picked is what this run tags: a block under
        /// Blocks, an area (hatch or its top) under Hatches.
        /// </summary>
        public static bool Takes(Run run, Picked p)
            => run == Run.Blocks ? p == Picked.Block
               : (p == Picked.Area || p == Picked.AreaTop);

        /// <summary>The area count a run says: its hatches, or, when there are
        /// none, the hatch tops that were tagged instead.</summary>
        public static int AreaCount(int areas, int areaTops)
        {
            // Negative counts are clamped to zero, so a bad count can never say a negative area
            // total or choose the tops over real hatches.
            if (areas < 0) areas = 0;
            if (areaTops < 0) areaTops = 0;
            // Hatches win when there are any, and the tops count only when there are none; for
            // example 3 hatches and 2 tops say 3, while 0 hatches and 2 tops say 2.
            return areas > 0 ? areas : areaTops;
        }

        /// <summary>
        /// What one run says. Only what the run tagged is counted, and what
        /// the run left out is named: hatches under Blocks, blocks under
        /// Hatches, runs, and other objects.
        /// </summary>
        public static string Said(Run run, int blocks, int areas, int areaTops, int runs,
            int ignored)
        {
            int area = AreaCount(areas, areaTops);
            // Only the asked kind is counted in the head; the other kind is named below as left
            // out.
            int n = run == Run.Blocks ? blocks : area;
            string thing = run == Run.Blocks ? "block" : "hatch";
            string head = n == 0
                ? "Tag Selected " + (run == Run.Blocks ? "Blocks" : "Hatches")
                  + ": no " + thing + (run == Run.Blocks ? "s" : "es") + " of the suite's in that selection — nothing tagged"
                : "Tag Selected " + (run == Run.Blocks ? "Blocks" : "Hatches") + ": " + n
                  + " " + thing + (n == 1 ? "" : (run == Run.Blocks ? "s" : "es"));
            var extra = new List<string>();
            // Under Blocks, the area count from AreaCount is what gets named as left out, so tops
            // stand in for hatches here too.
            if (run == Run.Blocks && area > 0)
                extra.Add(area + " hatch" + (area == 1 ? "" : "es") + " left out — Tag Selected ▾ Hatches tags "
                          + (area == 1 ? "it" : "them"));
            if (run == Run.Hatches && blocks > 0)
                extra.Add(blocks + " block" + (blocks == 1 ? "" : "s") + " left out — Tag Selected ▾ Blocks tags "
                          + (blocks == 1 ? "it" : "them"));
            if (runs > 0)
                extra.Add(runs + " run" + (runs == 1 ? "" : "s") + " left out — Tag One ▾ Runs tags "
                          + (runs == 1 ? "it" : "them"));
            if (ignored > 0) extra.Add(ignored + " other object" + (ignored == 1 ? "" : "s") + " left out");
            // Every left-out part is joined with " · " after the head, and the sentence always
            // ends in exactly one full stop.
            return head + (extra.Count == 0 ? "" : " · " + string.Join(" · ", extra.ToArray())) + ".";
        }

        /// <summary>
        /// Whether an incoming command string is Tag Selected's pick word.
        /// </summary>
        public static bool TakesPickFirst(string macro)
        {
            if (string.IsNullOrEmpty(macro)) return false;
            // AutoCAD dresses a typed word too (underscores, and a dot) —
            // strip it before matching, so the ribbon's word and a typed one agree.
            string word = macro.Trim().TrimStart('_', '.').Trim();
            // The match is case-blind through invariant upper-casing, so a lower-case typed word
            // matches the ribbon's word.
            return word.ToUpperInvariant() == "LSTAGSEL";
        }

        /// <summary>
        /// Whether a handed ribbon word and a later Enter are the same act:
        /// same document, and no more than <see cref="RibbonPickSeconds"/>
        /// apart. A word waiting in one drawing never fires in another.
        /// </summary>
        public static bool RibbonPickFresh(DateTime handedAt, DateTime now,
            string handedDoc, string nowDoc)
        {
            // A missing document name on either side never counts as the same document, so an
            // unnamed drawing can't pick up a waiting word.
            if (string.IsNullOrEmpty(handedDoc) || string.IsNullOrEmpty(nowDoc)) return false;
            if (!string.Equals(handedDoc, nowDoc, StringComparison.OrdinalIgnoreCase)) return false;
            double elapsed = (now - handedAt).TotalSeconds;
            // A negative gap, such as a clock set back, is rejected; a gap of exactly 15 seconds
            // still counts.
            return elapsed >= 0 && elapsed <= RibbonPickSeconds;
        }

        /// <summary>
        /// What a Smart Preferences save does at one orphan it can see.
        /// Keep = the tag is left as it is; Nudge = the tag is restyled;
        /// LeaveAndSay = the tag's point is gone, so it is left and named.
        /// </summary>
        public enum RestyleAct { Keep, Nudge, LeaveAndSay }

        /// <summary>
        /// The orphan verdict is mapped to what the save does: a verdict to remove is not carried
        /// out here but left and named, and any other verdict keeps the tag.
        /// </summary>
        public static RestyleAct RestyleActFor(AuditRules.Orphan verdict)
        {
            switch (verdict)
            {
                case AuditRules.Orphan.Nudge: return RestyleAct.Nudge;
                case AuditRules.Orphan.Remove: return RestyleAct.LeaveAndSay;
                default: return RestyleAct.Keep;
            }
        }

        /// <summary>What the save's own line says about its restyle: how many
        /// tags were restyled, and how many that point at nothing were left
        /// where they are.</summary>
        public static string RestyleLine(int restyled, int pointAtNothing)
        {
            string tags = restyled + " tag" + (restyled == 1 ? "" : "s") + " restyled";
            if (pointAtNothing > 0)
                tags += " · " + pointAtNothing + " point" + (pointAtNothing == 1 ? "s" : "")
                        + " at nothing — left where " + (pointAtNothing == 1 ? "it is" : "they are")
                        + "; Project Health lists " + (pointAtNothing == 1 ? "it" : "them");
            return tags + ".";
        }

        /// <summary>The restyle's line as the save says it: a refusal is said
        /// as a refusal, and a restyle the suite made itself is named as
        /// undoable.</summary>
        public static string RestyleReport(int restyled, int pointAtNothing, string refused,
            bool ownAct)
        {
            // A refusal replaces the counts entirely; its own trailing full stop is trimmed so the
            // line never ends "..".
            if (!string.IsNullOrEmpty(refused)) return "not restyled — " + refused.TrimEnd('.') + ".";
            string tags = RestyleLine(restyled, pointAtNothing);
            if (ownAct && restyled > 0)
                tags = tags.TrimEnd('.') + " · one Ctrl+Z undoes it; save the drawing to keep it.";
            return tags;
        }

        /// <summary>Which of the named orphans are still orphaned after a
        /// save. <paramref name="named"/> is the handles that were shown as
        /// orphans; <paramref name="nowKindByHandle"/> is what each reads as
        /// now. Each handle is listed once, in the order named.</summary>
        public static List<string> StillOrphans(IEnumerable<string> named,
            IEnumerable<KeyValuePair<string, string>> nowKindByHandle)
        {
            var still = new List<string>();
            if (named == null || nowKindByHandle == null) return still;
            // The handle set is case-blind, but the kind must read exactly "orphan".
            var kindOf = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in nowKindByHandle)
                if (!string.IsNullOrEmpty(kv.Key) && string.Equals(kv.Value, "orphan", StringComparison.Ordinal))
                    kindOf.Add(kv.Key);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string h in named)
                if (!string.IsNullOrEmpty(h) && kindOf.Contains(h) && seen.Add(h))
                    still.Add(h);
            return still;
        }

        /// <summary>The confirmation's words for removing tags that point at
        /// nothing.</summary>
        public static string RemoveAsk(int n, string file)
        {
            // The verb is singular for one tag ("that points") and plural for any other count,
            // zero included.
            return "Remove " + n + " tag" + (n == 1 ? "" : "s") + " that point" + (n == 1 ? "s" : "")
                   + " at nothing? " + (n == 1 ? "It is" : "They are") + " erased from "
                   + (string.IsNullOrEmpty(file) ? "this drawing" : file) + ". One undo.";
        }

        /// <summary>What the removal says after it happens.</summary>
        public static string RemovedLine(int n)
        {
            return "Removed " + n + " tag" + (n == 1 ? "" : "s") + " that pointed at nothing. One undo.";
        }
    }
}
