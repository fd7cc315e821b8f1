using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    /// <summary>
    /// DRAW MORE LIKE THIS (LSDRAWMORE). It reads what a drawing already
    /// recorded and answers with the way the next one of a kind is placed.
    /// One kind can truthfully have several ways, so the recorded reading of
    /// the drawing decides between them.
    /// <para>
    /// Pure core: no Options input, no AutoCAD reference — it answers "which
    /// way, and the measure that belongs to it", and the command builds.
    /// </para>
    /// </summary>
    public static class DrawMore
    {
        /// <summary>The command the line names.</summary>
        public const string Cmd = "LSDRAWMORE";

        /// <summary>What the menu calls it.</summary>
        public const string MenuWords = "Draw More Like This";

        /// <summary>
        /// Which way to draw the next one of <paramref name="kind"/>, given
        /// one recorded reading of the drawing's way (<paramref name="ruleText"/>,
        /// the run's stored rule) and whether that drawing carried a
        /// hedge (<paramref name="hedge"/>).
        /// <para>A hedge outranks the run's record when the kind takes the
        /// hedge way. A stored rule gives the path way with that rule's
        /// spacing. Otherwise the kind's own first way is used, and a kind
        /// that does not take that way is placed one at a time.</para>
        /// </summary>
        public static DrawMoreAnswer Decide(string kind, string ruleText, bool hedge)
        {
            var answer = new DrawMoreAnswer();

            // The hedge test comes first, so a drawing that carried a hedge takes the hedge way
            // even when it also recorded a run rule.
            if (hedge && PlacingKinds.Takes(kind, "hedge"))
            {
                answer.WayId = "hedge";
                answer.Why = "a hedge's band: Hedge, with the hedge's own values";
                return answer;
            }

            // An empty or null rule text skips the path way entirely, so RunRule.Parse is only
            // reached with text to read.
            if (!string.IsNullOrEmpty(ruleText)
                && PlacingKinds.Takes(kind, "path"))
            {
                answer.WayId = "path";
                answer.Rule = RunRule.Parse(ruleText);
                answer.Why = "its run's record: Along a Path, "
                    + MadeUnits.Said(answer.Rule.SpacingMm) + " apart";
                return answer;
            }

            // A kind with no path or hedge reading falls back to the way its own kind lists first.
            answer.WayId = PlacingKinds.DefaultWay(kind);
            // A kind that does not take its default way gets Place, which
            // needs nothing.
            if (!PlacingKinds.Takes(kind, answer.WayId))
            {
                answer.WayId = "place";
            }

            PlacingWay w = PlacingWays.Of(answer.WayId);
            // The reason names the way by its display name when PlacingWays knows the id, and by
            // the raw id otherwise.
            answer.Why = answer.WayId == "place"
                ? "placed one at a time: Place"
                : "its kind's way: " + (w != null ? w.Name : answer.WayId);
            return answer;
        }
    }
}
