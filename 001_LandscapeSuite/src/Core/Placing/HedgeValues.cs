/*
 * Holds and works out the settings for a hedge planted along a line. HedgeValues keeps plants per
 * metre, one or two rows, the row gap and an against-wall switch. PerMetre is the total for all
 * rows and EachRow is one row's share, and each setter raises a change only when the value
 * actually changes. HedgeMath takes opening settings from the plant's spread, counts plants for a
 * length, sizes the band, and builds the texts and the ghost positions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core.Placing
{
    public sealed class HedgeValues : WayValues
    {
        double _perM = 3.0;
        int _rows = 1;
        double _gapMm = 400.0;
        bool _wall;
        public const string KeyPerMetre = "hedge_per_m", KeyRows = "hedge_rows",
                            KeyGap = "hedge_row_gap_mm", KeyWall = "hedge_against_wall";
        public double PerMetre { get { return _perM; } }
        public int Rows { get { return _rows; } }
        public double RowGapMm { get { return _gapMm; } }
        public bool AgainstWall { get { return _wall; } }

        /// <summary>
        /// Only one row is kept against a wall, so turning it on folds two rows into one and keeps
        /// each row's density: 6 a metre in 2 rows becomes 3.
        /// </summary>
        public void SetAgainstWall(bool on)
        {
            if (on == _wall) return;
            _wall = on;
            if (on && _rows != 1) { _perM /= _rows; _rows = 1; }
            Raise("wall");
        }

        public void SetPerMetre(double n)
        {
            if (!(n > 0) || Math.Abs(n - _perM) < 1e-9) return;
            _perM = n; Raise("permetre");
        }

        public double EachRow { get { return _perM / Math.Max(1, _rows); } }

        public void SetEachRow(double n)
        {
            if (!(n > 0)) return;
            SetPerMetre(n * Math.Max(1, _rows));
        }

        /// <summary>
        /// Any count of 2 or more becomes 2, unless the hedge is against a wall. PerMetre scales
        /// with the rows to keep each row's density, so 3 a metre in one row becomes 6 in two.
        /// </summary>
        public void SetRows(int r)
        {
            r = r >= 2 && !_wall ? 2 : 1;
            if (r == _rows) return;
            _perM = _perM / _rows * r; _rows = r; Raise("rows");
        }

        public void SetRowGap(double mm)
        {
            if (!(mm > 0) || Math.Abs(mm - _gapMm) < 1e-9) return;
            _gapMm = mm; Raise("gap");
        }

        /// <summary>
        /// Sets the fields directly, so making the copy raises no change.
        /// </summary>
        public HedgeValues Copy()
        {
            return new HedgeValues
            {
                _perM = _perM, _rows = _rows, _gapMm = _gapMm, _wall = _wall
            };
        }

        public Dictionary<string, string> ToProps()
        {
            var inv = CultureInfo.InvariantCulture;
            return new Dictionary<string, string>
            {
                { KeyPerMetre, _perM.ToString("0.###", inv) },
                { KeyRows, _rows.ToString(inv) },
                { KeyGap, _gapMm.ToString("0.###", inv) },
                { KeyWall, _wall ? "1" : "0" }
            };
        }

        /// <summary>
        /// Starts from the opening values for the spread and overrides only the entries it can
        /// read. Rows may be any number, with 2 or more meaning 2, and the wall flag forces one
        /// row.
        /// </summary>
        public static HedgeValues From(IDictionary<string, string> props, double spreadMm)
        {
            var v = HedgeMath.Opening(spreadMm);
            if (props == null) return v;
            double x; string s;
            if (props.TryGetValue(KeyPerMetre, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && x > 0)
                v._perM = x;
            if (props.TryGetValue(KeyRows, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                v._rows = x >= 2 ? 2 : 1;
            if (props.TryGetValue(KeyGap, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && x > 0)
                v._gapMm = x;
            if (props.TryGetValue(KeyWall, out s) && s == "1") { v._wall = true; v._rows = 1; }
            return v;
        }
    }

    public static class HedgeMath
    {
        public const double NoSpreadMm = 500.0;

        /// <summary>
        /// Rounds half up, and the 1e-9 keeps a product that lands a hair under .5 from rounding
        /// down: 7.5 m at 3 a metre gives 22.5, so 23.
        /// </summary>
        public static int Count(double lengthM, double perMetre)
        {
            return lengthM > 0 && perMetre > 0 ? (int)Math.Floor(lengthM * perMetre + 0.5 + 1e-9) : 0;
        }

        /// <summary>
        /// With no spread on the card, 500 mm is taken instead. Two rows add the gap between them.
        /// </summary>
        public static double BandMm(int rows, double rowGapMm, double spreadMm)
        {
            double s = spreadMm > 0 ? spreadMm : NoSpreadMm;
            return (rows >= 2 ? Math.Max(0, rowGapMm) : 0) + s;
        }

        /// <summary>
        /// Half of a single-row band, so a plant's edge sits on the wall face.
        /// </summary>
        public static double WallOffsetMm(double spreadMm) { return BandMm(1, 0, spreadMm) / 2.0; }

        /// <summary>
        /// Spacing along one row: 6 a metre over 2 rows puts each row's plants 333.3 mm apart.
        /// </summary>
        public static double RowCcMm(double perMetre, int rows)
        {
            return perMetre > 0 ? 1000.0 * Math.Max(1, rows) / perMetre : 0;
        }

        /// <summary>
        /// Gives about one plant per 2 m of spread for each metre of hedge, rounded and at least 1,
        /// so a 500 mm spread gives 4 a metre. The row gap is two thirds of the spread rounded to
        /// 50 mm, at least 50: 500 gives 333.3, which becomes 350.
        /// </summary>
        public static HedgeValues Opening(double spreadMm)
        {
            var v = new HedgeValues();
            double s = spreadMm > 0 ? spreadMm : NoSpreadMm;
            v.SetPerMetre(Math.Max(1, Math.Floor(2000.0 / s + 0.5)));
            v.SetRowGap(Math.Max(50, Math.Floor(s * 2.0 / 3.0 / 50.0 + 0.5) * 50.0));
            v.SetRows(1);
            return v;
        }

        public static string Words(double lengthMm, HedgeValues v, double spreadMm, string name, string unit)
        {
            var inv = CultureInfo.InvariantCulture;
            int n = Count(lengthMm / 1000.0, v.PerMetre);
            string band = MadeUnits.SaidIn(BandMm(v.Rows, v.RowGapMm, spreadMm), unit);
           string rowCc = MadeUnits.SaidIn(Math.Round(RowCcMm(v.PerMetre, v.Rows)), unit);
            string body = (lengthMm / 1000.0).ToString("0.0", inv) + " m × "
                          + v.PerMetre.ToString("0.##", inv) + " a metre = "
                          + n + " " + (name ?? "").Trim();
            body += "\na band " + band + " wide · "
                    + (v.Rows >= 2 ? "2 rows, " + MadeUnits.SaidIn(v.RowGapMm, unit) + " apart, zig-zag"
                       : v.AgainstWall ? "1 row against the wall, its edge on the wall's face"
                       : "1 row")
                    + " · each row at " + rowCc + " c/c";
            if (!(spreadMm > 0)) body += "\nNo mature spread on the card: the band takes "
                                         + MadeUnits.SaidIn(NoSpreadMm, unit) + " for it. Set it on the card.";
            return body;
        }

        public static double EachRow(HedgeValues v) { return v == null ? 0 : v.EachRow; }

        public static string TotalLine(HedgeValues v, double lengthMm, double spreadMm, string unit)
        {
            if (v == null) return "";
            var inv = CultureInfo.InvariantCulture;
            string s = "= " + v.PerMetre.ToString("0.##", inv) + " a metre";
            if (lengthMm > 0) s += " · " + Count(lengthMm / 1000.0, v.PerMetre) + " on "
                                   + (lengthMm / 1000.0).ToString("0.0", inv) + " m";
            return s + " · a band " + PathPanels.Len(BandMm(v.Rows, v.RowGapMm, spreadMm), unit) + " wide";
        }

        public static string LiveLine(double lengthMm, HedgeValues v)
        {
            int n = v == null ? 0 : Count(lengthMm / 1000.0, v.PerMetre);
            return (lengthMm / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " m · "
                   + n + (n == 1 ? " plant" : " plants") + ", counted by the metre";
        }

        /// <summary>
        /// Gives positions along the line and across it, in millimetres. Each row holds its rounded
        /// count spaced evenly. A single row starts half a step in. Two rows sit half the gap
        /// either side of the line, at a quarter and three quarters of a step, for a zig-zag. 2000
        /// mm at 2 a row gives steps of 500, so a single row sits at 250, 750, 1250 and 1750. No
        /// more than cap spots are made in all.
        /// </summary>
        public static List<double[]> GhostSpots(double lengthMm, HedgeValues v, int cap = 600)
        {
            var spots = new List<double[]>();
            if (v == null || !(lengthMm > 0) || !(v.EachRow > 0)) return spots;
            int rows = Math.Max(1, v.Rows);
            int span = Math.Max(1, (int)Math.Floor(lengthMm / 1000.0 * v.EachRow + 0.5 + 1e-9));
            double step = lengthMm / span;
            for (int r = 0; r < rows; r++)
            {
                double y = rows >= 2 ? (r == 0 ? -v.RowGapMm / 2.0 : v.RowGapMm / 2.0) : 0.0;
                double phase = rows >= 2 ? (r == 0 ? 0.25 : 0.75) * step : 0.5 * step;
                for (int j = 0; j < span && spots.Count < cap; j++)
                    spots.Add(new[] { phase + j * step, y });
            }
            return spots;
        }
    }
}
