using System;
using System.Linq;

namespace LandscapeSuite.Core.Parts
{
    /// <summary>
    /// One bench's seat reading (no AutoCAD): whether it has a back and arms, its
    /// family, and — for a middle-arms bench — the bays between the arms and the
    /// seat count they give.
    /// </summary>
    public sealed class SeatReading
    {
        public bool Back, Arms;
        public string Kind = "";
        /// <summary>The family: back, arms, both, or a perch.</summary>
        public SeatMix Mix = SeatMix.None;
        /// <summary>
        /// Stays −1 unless Of reaches the bay count on a middle-arms bench.
        /// </summary>
        public int Seats = -1;                 // not counted unless the arms are middle arms
        /// <summary>A middle-arms bench: its seats are the BAYS — the clear spaces
        /// along the run between the arms and the ends, each one a seat.</summary>
        public bool Middle;
        public System.Collections.Generic.List<double> Bays
            = new System.Collections.Generic.List<double>();
        public string How = "";
    }

    public static class SeatCount
    {
        /// <summary>The shelf: it decides the family — a back and no arms is a bench, arms
        /// and no back is arms, both are a chair — and a perch says so.</summary>
        public const string Shelf = "seat";

        /// <summary>The readable words of a family.</summary>
        public static string MixWords(SeatMix m)
        {
            switch (m)
            {
                case SeatMix.BackAndArms: return "back and arms";
                case SeatMix.BackOnly: return "a back, no arms";
                case SeatMix.ArmsOnly: return "arms, no back";
                case SeatMix.Perch: return "a perch (no back, no arms)";
            }
            return "";
        }

        /// <summary>THE SEAT FAMILY the DATA says this is (and whether it says).</summary>
        public static SeatMix MixOf(Construction c, out bool back, out bool arms, out string kind)
        {
            back = arms = false;
            kind = "";
            // Only constructions on the "seat" shelf (any case) are read; all others give None.
            if (c == null || c.IsEmpty || !string.Equals(c.Shelf, Shelf, StringComparison.OrdinalIgnoreCase))
            {
                return SeatMix.None;
            }
            PartKind b = c.KindOf("back");
            PartKind a = c.KindOf("arms");
            PartKind i = c.KindOf("kind");
            back = b != null && !b.IsNone;
            arms = a != null && !a.IsNone;
            kind = i == null ? "" : i.Id ?? "";
            // A perch kind overrides whatever back or arms the data also names.
            if (string.Equals(kind, "perch", StringComparison.OrdinalIgnoreCase)) return SeatMix.Perch;
            if (back && arms) return SeatMix.BackAndArms;
            if (back) return SeatMix.BackOnly;
            if (arms) return SeatMix.ArmsOnly;
            // A seat with neither a back nor arms is a perch.
            return SeatMix.Perch;
        }

        /// <summary>THE SEAT'S READING, or null when the construction is not a seat.
        /// A middle-arms bench on an open run also gets its bays and seat count,
        /// read from the laid-out arms.</summary>
        public static SeatReading Of(Construction c, ShapeSpec spec, double h, double sh)
        {
            bool back, arms;
            string kind;
            SeatMix mix = MixOf(c, out back, out arms, out kind);
            if (mix == SeatMix.None) return null;
            var r = new SeatReading { Back = back, Arms = arms, Kind = kind, Mix = mix };
            var li = c.KindOf("arms");
            r.Middle = li != null && string.Equals(li.Id, "middle", StringComparison.OrdinalIgnoreCase);
            // Only middle arms with a shape go on to the layout; a bench of any other kind is
            // returned with Seats −1.
            if (!r.Middle || spec == null) return r;

            PartLayout lay;
            // A layout that throws leaves the reading without a count, not an error.
            try { lay = PartRoles.Layout(c, spec, h, sh); }
            catch { return r; }
            // Bays are read only on an open run; a closed ring returns no count.
            if (lay == null || lay.NoParts || lay.Path == null || lay.Path.Closed || lay.L <= 1e-9) return r;

            //   The arms' middle stations, with the two ends, split the run into bays.
            var marks = lay.Parts
                .Where(p => string.Equals(p.Slot, "arms", StringComparison.OrdinalIgnoreCase))
                .Select(p => (p.S0 + p.S1) / 2.0)
                .ToList();
            if (marks.Count == 0) return r;
            // Both ends are added only once some arm is found, so no arms means no count.
            marks.Add(0.0);
            marks.Add(lay.L);
            // Stations are clamped to the run, rounded to 0.001 and made distinct, so an arm at an
            // end adds no zero-width bay.
            var stops = marks
                .Select(x => Math.Round(Math.Max(0.0, Math.Min(lay.L, x)), 3))
                .Distinct()
                .OrderBy(x => x)
                .ToList();
            const double minBay = 300.0;   // a gap shorter than this is no seat
            for (int i = 0; i + 1 < stops.Count; i++)
            {
                double bay = stops[i + 1] - stops[i];
                // With arms at 1000 and 2000 on a 2200 run, the gaps 1000, 1000 and 200 give two
                // bays.
                if (bay >= minBay - 1e-6) r.Bays.Add(bay);
            }

            //   Each seat edge of the outline carries its own row of bays.
            int faces = 1;
            try
            {
                ShapeGeom g = lay.Geom;
                // Each seat edge gets the same bays; e.g. 3 bays on 2 edges count 6 seats.
                if (g != null && g.Seat != null && g.Seat.Count > 1) faces = g.Seat.Count;
            }
            catch { faces = 1; }
            r.Seats = r.Bays.Count * faces;
            r.How = "middle arms: " + r.Seats + (r.Seats == 1 ? " fixed seat" : " fixed seats")
                + (faces > 1 ? ", a bay on each of " + faces + " seat edges" : "");
            return r;
        }
    }
}
