using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;

namespace LandscapeSuite.Drawing
{
    // A band's own record of what it is made of — its pieces and its
    // CUTTING LIST — written as extended data under a registered application.
    // Chunked because one string is capped at 255 characters, so the text is
    // stored in parts of 240 and joined again on reading.
    public static class PieceTallyX
    {
        public const string AppName = "LS_PT";
        const int Part = 240;          // under the 255-character string cap
        // The largest record written; past it the cheapest cuts are shed.
        const int MaxBytes = 12000;

        /// <summary>Writes (replacing any earlier record) onto a committed entity.</summary>
        public static void Write(Transaction tr, Database db, Entity e, PieceTally t)
        {
            // An empty tally writes nothing, and any record already on the entity is left in
            // place.
            if (e == null || t == null || t.Empty) return;
            var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // The application must be registered before xdata under its name can be set.
            if (!rat.Has(AppName))
            {
                rat.UpgradeOpen();
                var r = new RegAppTableRecord { Name = AppName };
                rat.Add(r);
                tr.AddNewlyCreatedDBObject(r, true);
            }
            string txt = t.Write();
            // A record that outgrows the cap sheds the cheapest cuts rather
            // than store nothing at all.
            while (txt.Length > MaxBytes && t.CutList.Count > 0)
            {
                int low = 0;
                for (int i = 1; i < t.CutList.Count; i++)
                    if (t.CutList[i].Value < t.CutList[low].Value) low = i;
                t.CutList.RemoveAt(low);
                txt = t.Write();
            }
            var pairs = new System.Collections.Generic.List<TypedValue>
            { new TypedValue(1001, AppName) };
            // Splits into 240-character parts, so 500 characters are stored as 240, 240 and 20.
            for (int i = 0; i < txt.Length; i += Part)
                pairs.Add(new TypedValue(1000, txt.Substring(i, Math.Min(Part, txt.Length - i))));
            XDataGuard.Set(e, new ResultBuffer(pairs.ToArray()), "a band's pieces and cutting list");
        }

        /// <summary>Reads the record off a stored band, or null when there is none.</summary>
        public static PieceTally Read(DBObject o)
        {
            try
            {
                using (var rb = o == null ? null : o.GetXDataForApplication(AppName))
                {
                    if (rb == null) return null;
                    var sb = new System.Text.StringBuilder();
                    foreach (TypedValue v in rb)
                        if (v.TypeCode == 1000) sb.Append(v.Value as string);
                    var t = PieceTally.Parse(sb.ToString());
                    // A tally that parses to empty counts as no record.
                    return t.Empty ? null : t;
                }
            }
            catch { return null; }
        }
    }
}
