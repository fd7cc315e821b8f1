/*
 * Turns the spec's entry point and the user's car-park edits into prefixed text records, with
 * coordinates converted from mm into drawing units; IsGrip recognises any record by the shared
 * "G:" head.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Lay;

namespace LandscapeSuite.Core.CarParks
{
    /// <summary>Text records for where the user put the entry, each end-of-row cut, the dead-aisle
    /// points and the dead-aisle settings.</summary>
    public static class CarParkGripWords
    {
        public const string Store = "LS_CARPARK_GRIPS";
        public const string GEntry = "G:e:";
        public const string GRow = "G:r:";   // row index : end : x,y
        public const string GDead = "G:d:";
        public const string GCost = "G:c:";  // DeadN,DeadHead,DeadLoop,DeadWay

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static List<string> Build(CarParkEdits e, CarParkSpec spec, double mmPerU)
        {
            var w = new List<string>();
            // A zero or negative scale falls back to 1, leaving coordinates in mm instead of
            // dividing by zero or flipping signs.
            if (mmPerU <= 0) mmPerU = 1;
            // Round-trip format with invariant culture keeps full precision and a dot decimal, so
            // the comma cleanly separates x and y; e.g. 2500 mm at 1000 mm per unit gives "2.5".
            Func<LayPt, string> f = q => (q.X / mmPerU).ToString("R", Inv) + "," + (q.Y / mmPerU).ToString("R", Inv);

            // The entry is stored as the midpoint of its two ends.
            if (spec != null) w.Add(GEntry + f((spec.EntryA + spec.EntryB) * 0.5));
            if (e != null)
            {
                foreach (var r in e.RowEnds) w.Add(GRow + r.Row + ":" + r.End.ToString(Inv) + ":" + f(r.At));
                foreach (var d in e.DeadAt) w.Add(GDead + f(d));
                // The settings record is written whenever edits exist, even with no row ends or
                // dead points.
                w.Add(GCost + e.DeadN.ToString(Inv) + "," + e.DeadHead.ToString(Inv) + "," + e.DeadLoop.ToString(Inv) + "," + e.DeadWay);
            }
            return w;
        }

        public static bool IsGrip(string w) { return w != null && w.StartsWith("G:", StringComparison.Ordinal); }
    }
}
