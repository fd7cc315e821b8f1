using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
namespace LandscapeSuite.Drawing
{
    /// <summary>Reads and writes a "Laid On" object's own record: the entry's ID and name, kept as XData under LS_LAIDON.</summary>
    public static class LaidOnStore
    {
        public const string AppName = "LS_LAIDON";

        /// <summary>The object's own XData as an ID and a name, or two empty strings when it carries none or cannot be read.</summary>
        public static KeyValuePair<string, string> Read(DBObject o)
        {
            try
            {
                // A null object reads the same as one with no record: two empty strings.
                ResultBuffer rb = o == null ? null : o.GetXDataForApplication(AppName);
                if (rb == null) return new KeyValuePair<string, string>("", "");
                List<string> strings = new List<string>();
                foreach (TypedValue tv in rb)
                {
                    // Only string values, code 1000, are kept and in order. The 1001 app name and
                    // any other codes are skipped before decoding.
                    if (tv.TypeCode == 1000) strings.Add(tv.Value as string ?? "");
                }
                return LandscapeSuite.Core.LaidOnRule.Decode(strings);
            }
            catch { return new KeyValuePair<string, string>("", ""); }
        }

        /// <summary>Writes the pair onto h, registering LS_LAIDON the first time the drawing sees it.</summary>
        public static void Write(Transaction tr, Database db, Entity h, string id, string name)
        {
            RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            // XData under an app name the drawing has not registered cannot be attached, so the
            // name is added once, inside the caller's transaction.
            if (!rat.Has(AppName))
            {
                rat.UpgradeOpen();
                RegAppTableRecord rec = new RegAppTableRecord();
                rec.Name = AppName;
                rat.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
            List<TypedValue> vals = new List<TypedValue>();
            vals.Add(new TypedValue(1001, AppName));
            foreach (string s in LandscapeSuite.Core.LaidOnRule.Encode(id, name)) vals.Add(new TypedValue(1000, s));
            // The buffer starts with the 1001 app name, and every encoded piece follows as its own
            // 1000 string.
            LandscapeSuite.Core.XDataGuard.Set(h, new ResultBuffer(vals.ToArray()), "an area's Laid On");
        }
    }
}
