using System;

namespace LandscapeSuite.Core.Placing
{
    public static partial class PlacingTab
    {
        /// <summary>A panel's fold title for any way: the fill's pattern, closeness and mix,
        /// the clump, the hedge, a piece's sides and the strip's run answer from their own
        /// values; the path's and the place's panels as <see cref="Answer(string, PathValues, PlaceValues, PlacingType, string, Func{int, string})"/>.</summary>
        public static string Answer(string panel, string kind, string wayId, PathValues path, PlaceValues place,
            FillValues fill, ClumpValues clump, HedgeValues hedge, PieceValues piece, string road,
            PlacingType t, string unit, Func<int, string> letterCode, int count)
        {
            switch (panel)
            {
                case ThePattern: return fill == null ? panel : ThePattern + " · " + PatternAnswer(fill);
                case HowClose: return fill == null ? panel : HowClose + " · " + CloseAnswer(fill);
                case TheMix: return fill == null ? panel : TheMix + " · " + MixAnswer(fill);
                case TheClump: return clump == null ? panel : TheClump + " · " + ClumpAnswer(clump, unit);
                case TheHedge: return hedge == null ? panel : TheHedge + " · " + HedgeAnswer(hedge, count);
                case TheRun: return string.IsNullOrEmpty(road) ? panel : TheRun + " · " + road;
                case WhereTheyStand:
                    if (piece != null) return WhereTheyStand + " · " + PathPanels.SidesWord(piece.Sides);
                    break;
            }
            return Answer(panel, path, place, t, unit, letterCode);
        }
    }
}
