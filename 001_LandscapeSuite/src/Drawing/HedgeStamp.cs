using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing
{
    // One hedge line's remembered planting pattern. The hedge is a POLYLINE, not a block, so
    // the numbers ride on it as extension data: they travel with the line through copy, move,
    // rotate, mirror and stretch, and go when the line is erased.
    public static class HedgeStamp
    {
        public const string App = "LS_HEDGE";

        internal static void EnsureRegApp(Database db, Transaction tr)
        {
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // The app is registered only when missing, so calling this once per stamp is harmless.
            if (rat.Has(App)) return;
            rat.UpgradeOpen();
            var r = new RegAppTableRecord { Name = App };
            rat.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        internal static ResultBuffer Data(LandscapeSuite.Core.Placing.HedgeValues v, double bandMm)
        {
            // Field order is fixed: per metre, rows, row gap, band. PerMetre reads the first real,
            // so PerMetre must stay first.
            return new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
                new TypedValue((int)DxfCode.ExtendedDataReal, v.PerMetre),
                new TypedValue((int)DxfCode.ExtendedDataInteger16, (short)v.Rows),
                new TypedValue((int)DxfCode.ExtendedDataReal, v.RowGapMm),
                new TypedValue((int)DxfCode.ExtendedDataReal, bandMm));
        }

        /// <summary>Plants per metre this line was set out at, or 0 when it never was.</summary>
        public static double PerMetre(DBObject o)
        {
            try
            {
                // No xdata, a null object, or a read failure all return 0, meaning "never set
                // out".
                var rb = o == null ? null : o.GetXDataForApplication(App);
                if (rb == null) return 0;
                var it = rb.GetEnumerator();
                while (it.MoveNext())
                    if (it.Current.TypeCode == (short)DxfCode.ExtendedDataReal)
                        return System.Convert.ToDouble(it.Current.Value);
            }
            catch { }
            return 0;
        }

        /// <summary>How many plants this remembered line asks for — at the DRAWING's current
        /// length. -1 when it was never patterned or its spacing can't be read.</summary>
        public static int Plants(Autodesk.AutoCAD.DatabaseServices.Curve c)
        {
            double pm = PerMetre(c);
            // Zero or negative spacing is treated as unpatterned and gives -1, so a real count of
            // 0 stays distinct.
            if (pm <= 0) return -1;
            double len = 0;
            try
            {
                // Length is taken from the drawing at call time and converted to metres, so a
                // stretched line gives a new count; if conversion fails, the length becomes 0 and
                // HedgeMath decides the count.
                len = LandscapeSuite.Core.CountEngine.CurveLen(c)
                    * LandscapeSuite.Core.CountEngine.MetersPer(
                          LandscapeSuite.Core.ThumbnailService.UnitShortOf(c.Database));
            }
            catch { len = 0; }
            return LandscapeSuite.Core.Placing.HedgeMath.Count(len, pm);
        }
    }
}
