/*
 * Holds the settings for filling an outlined area with stations, writes them as a
 * semicolon-separated key=value text and reads that text back, and lays the stations. Parse reads
 * the keys ToText writes and restores defaults for empty shares and non-positive spacing. Lay
 * turns the millimetre settings into drawing units, picks a row frame, lays stations with one of
 * two engines, then gives each station a letter from the shares and spread and tallies the letters
 * in the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace LandscapeSuite.Core.Placing
{
    public sealed class FillRule
    {
        public double SpacingMm = 1000;
        public double SetBackMm = 500;
        public string UcsName = "";
        public string Spread = "";
        public List<int> Shares = new List<int> { 100 };
        public FillGrid Grid;
        public FillRows Rows;
        public double RowsAngle, UcsAngle;
        public bool TouchingRows;
        public int Seed;

        public string ToText()
        {
            // Shares are joined with commas, so 60 and 40 become "sh=60,40"; a null Shares list
            // writes an empty value, which Parse turns back into the single share 100.
            return "g=" + (int)Grid + ";r=" + (int)Rows + ";s=" + RunKinds.N(SpacingMm)
                + ";b=" + RunKinds.N(SetBackMm) + ";ra=" + RunKinds.N(RowsAngle)
                + ";ua=" + RunKinds.N(UcsAngle) + ";t=" + (TouchingRows ? 1 : 0)
                + ";seed=" + Seed.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ";sp=" + Spread + ";sh=" + String.Join(",", (Shares ?? new List<int>()).Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray())
                + RunKinds.UcsNameWords(UcsName);
        }

        public static FillRule Parse(string text)
        {
            var d = RunKinds.Words(text);
            var r = new FillRule
            {
                Grid = (FillGrid)(int)RunKinds.Num(d, "g", 0),
                Rows = (FillRows)(int)RunKinds.Num(d, "r", 0),
                SpacingMm = RunKinds.Num(d, "s", 1000),
                SetBackMm = RunKinds.Num(d, "b", 500),
                RowsAngle = RunKinds.Num(d, "ra", 0),
                UcsAngle = RunKinds.Num(d, "ua", 0),
                TouchingRows = RunKinds.Num(d, "t", 0) == 1,
                Seed = (int)RunKinds.Num(d, "seed", 0),
                UcsName = RunKinds.Text(d, "un")
            };
            string sp;
            if (d.TryGetValue("sp", out sp)) r.Spread = sp;
            string sh;
            // An empty "sh" value leaves the default list alone, and items that are not integers
            // are skipped, so "60,x,40" gives 60 and 40.
            if (d.TryGetValue("sh", out sh) && sh.Length > 0)
            {
                r.Shares = new List<int>();
                foreach (var x in sh.Split(','))
                {
                    int v;
                    if (int.TryParse(x, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v))
                        r.Shares.Add(v);
                }
            }
            // Lay hands Shares to FillEngine.Shares, so the list is never left empty, even when
            // every item failed to parse.
            if (r.Shares.Count == 0) r.Shares.Add(100);
            // A zero or negative spacing from the text is replaced by the 1000 mm default before
            // Lay divides the area by it.
            if (r.SpacingMm <= 0) r.SpacingMm = 1000;
            return r;
        }

        public RunResult Lay(FillArea area, double mmPerUnit)
        {
            var r = new RunResult();
            if (area == null || area.Outers.Count == 0) { r.Warn = "no outline"; return r; }
            // A non-positive mmPerUnit is read as 1, so millimetres pass through unchanged; with
            // 10 mm per unit, a 1000 mm spacing becomes 100 units.
            double toU = mmPerUnit > 0 ? 1.0 / mmPerUnit : 1.0;
            RowFrame rows;
            if (Rows == FillRows.Line) rows = FillEngine.Ucs(RowsAngle, area);
            else if (Rows == FillRows.Ucs) rows = FillEngine.Ucs(UcsAngle, area);
            else
            {
                // The long edge is taken from the outline with the largest absolute signed area,
                // so orientation does not matter. If that frame is not Clear, the UCS angle frame
                // is used instead, and Clear stays false to show the fallback.
                rows = FillEngine.LongEdge(area.Outers.OrderByDescending(l => Math.Abs(FillEngine.SignedArea(l))).First(), UcsAngle);
                if (!rows.Clear) { rows = FillEngine.Ucs(UcsAngle, area); rows.Clear = false; }
            }
            double spacing = SpacingMm * toU;
            double setback = SetBackMm * toU;
            bool cut;
            // FillTouch is used only for touching rows on a grid other than Natural; every other
            // case goes through FillEngine.Lay, and its cut flag is not used here.
            var stations = TouchingRows && Grid != FillGrid.Natural
                ? FillTouch.Rows(area, spacing, rows, setback, Grid)
                : FillEngine.Lay(area, spacing, setback, Grid, rows, Seed, out cut);
            var letters = FillEngine.Shares(stations.Count, Shares);
            var rowOf = FillEngine.Spread(stations, letters, Spread, rows.Angle, Seed, spacing);
            double facingDeg = rows.Angle * 180.0 / Math.PI;
            for (int i = 0; i < stations.Count; i++)
            {
                // A station gets letter 0 when Spread returns null or fewer entries than there are
                // stations.
                int letter = rowOf != null && i < rowOf.Length ? rowOf[i] : 0;
                r.Pieces.Add(new RunPiece { X = stations[i].X, Y = stations[i].Y, Station = i,
                    Letter = letter, AngleDeg = facingDeg });
                // The letter is clamped to 0..3 so that an out-of-range value is counted in the
                // first or last of the four LetterCount slots.
                r.LetterCount[Math.Max(0, Math.Min(3, letter))]++;
            }
            r.Stations = stations.Count;
            r.ActualU = spacing;
            return r;
        }
    }
}
