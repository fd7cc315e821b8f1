/*
 * Collects a run's pieces into lists of handles that share side, row and mark, ordered along the
 * run. Only groups of at least Least pieces are kept, and each result carries the run id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    public static class RunRowTags
    {
        public const int Least = 2;

        public sealed class Piece
        {
            public int Side;
            public int Row;
            public int Station;
            public bool Mid;
            public bool Out;
            public double Chainage;
            public string Handle = "";
            public string Mark = "";
        }

        public sealed class Group
        {
            public int Side;
            public int Row;
            public string RunId = "";
            public string Mark = "";
            public List<string> Handles = new List<string>();
        }

        public static List<Group> Groups(string runId, IEnumerable<Piece> pieces, ICollection<string> untagged)
        {
            var groups = new List<Group>();
            if (pieces == null)
                return groups;
            // Skips pieces that are out, lack a handle or mark, or are absent from untagged when
            // that collection is given. A handle repeated in any letter case keeps its first
            // piece. Groups are ordered by side, then row, then the key string.
            var spans = pieces
                .Where(p => p != null && !p.Out && !string.IsNullOrEmpty(p.Handle) && !string.IsNullOrEmpty(p.Mark)
                            && (untagged == null || untagged.Contains(p.Handle)))
                .GroupBy(p => p.Handle, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .GroupBy(p => p.Side.ToString() + "|" + p.Row.ToString() + "|" + p.Mark, StringComparer.Ordinal)
                .OrderBy(g => g.First().Side)
                .ThenBy(g => g.First().Row)
                .ThenBy(g => g.Key, StringComparer.Ordinal);
            foreach (var span in spans)
            {
                // Within a group, pieces are ordered by station, then plain before mid at the same
                // station, then chainage.
                var ordered = span
                    .OrderBy(p => p.Station)
                    .ThenBy(p => p.Mid ? 1 : 0)
                    .ThenBy(p => p.Chainage)
                    .ToList();
                // A side, row and mark with a single piece yields no group.
                if (ordered.Count < Least)
                    continue;
                var first = ordered[0];
                groups.Add(new Group
                {
                    RunId = runId ?? "",
                    Mark = first.Mark,
                    Side = first.Side,
                    Row = first.Row,
                    Handles = ordered.Select(p => p.Handle).ToList(),
                });
            }
            return groups;
        }
    }
}
