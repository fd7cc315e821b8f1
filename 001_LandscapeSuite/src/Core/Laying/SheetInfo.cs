using System.Collections.Generic;

namespace LandscapeSuite.Core.Laying
{
    /// <summary>One sheet layout as read: its tab, its scale, its paper and the
    /// drawings it shows.</summary>
    public sealed class SheetInfo
    {
        public int Tab;
        public string Name = "";
        public string Words = "";
        public double Den;
        public string Paper = "";
        public double PaperW, PaperH;
        public readonly List<SheetShows> Shows = new List<SheetShows>();

        /// <summary>What this sheet shows of one drawing; made and added when
        /// <paramref name="make"/> and the sheet shows none of it yet.</summary>
        public SheetShows ShowsOf(string path, bool make)
        {
            // Drawing paths are matched through DrawingPath.Same rather than string equality, so
            // two spellings of one drawing share one entry.
            foreach (var s in Shows)
                if (DrawingPath.Same(s.Path, path)) return s;
            if (!make) return null;
            // A null path is stored as empty. FromResult later skips entries with an empty path,
            // so such a made entry never reaches a SheetEntry.
            var made = new SheetShows { Path = path ?? "" };
            Shows.Add(made);
            return made;
        }
    }
}
