/*
 * Stores and recovers a car-park identity tag on AutoCAD entities as extended data. Words turns a
 * Tag into "key:value" strings and Parse reverses them without touching AutoCAD. XData wraps the
 * words in a ResultBuffer headed by the app name, and Read pulls them back off an object.
 * EnsureApp registers the app name in the drawing's RegAppTable, inside the caller's transaction,
 * before XData is attached.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = System.Exception;
namespace LandscapeSuite.Core.CarParks
{
    /// <summary>
    /// Shared XData marker for every car-park entity, under the registered app name LS_CARPARK.
    ///
    /// Words on the entity:
    ///     CP:<carParkId>    which car park
    ///     R:<role>          the entity's role
    ///     B:<bayId>         the bay's Id
    ///     T:<typeId>        the type
    ///     J:<jobId>         the job
    ///     F:1               flipped
    /// </summary>
    public static class CarParkIdentity
    {
        public const string AppName = "LS_CARPARK";

        /// <summary>
        /// Parse/Words are the pure half — XData itself only works inside AutoCAD.
        /// </summary>
        public static List<string> Words(Tag t)
        {
            // CP and R are always written, even when empty, so every tag yields at least two
            // words; the optional fields follow only when non-empty.
            var w = new List<string> { "CP:" + t.CarParkId, "R:" + t.Role };
            if (!string.IsNullOrEmpty(t.BayId)) w.Add("B:" + t.BayId);
            if (!string.IsNullOrEmpty(t.TypeId)) w.Add("T:" + t.TypeId);
            if (!string.IsNullOrEmpty(t.JobId)) w.Add("J:" + t.JobId);
            if (t.Flip) w.Add("F:1");
            return w;
        }

        public static Tag Parse(IEnumerable<string> words)
        {
            Tag t = null;
            foreach (var w in words)
            {
                if (string.IsNullOrEmpty(w) || w.Length < 2) continue;
                // The split is at the first colon, so a value may itself contain colons: "J:a:b"
                // gives key J and value "a:b".
                int i = w.IndexOf(':');
                if (i <= 0) continue;
                string k = w.Substring(0, i);
                string v = w.Substring(i + 1);
                if (k == "CP") { if (t == null) t = new Tag(); t.CarParkId = v; continue; }
                // Any well-formed word, even one with an unknown key, creates the Tag; a repeated
                // key overwrites the earlier value.
                if (t == null) t = new Tag();
                if (k == "R") t.Role = v;
                else if (k == "B") t.BayId = v;
                else if (k == "T") t.TypeId = v;
                else if (k == "J") t.JobId = v;
                else if (k == "F") t.Flip = v == "1";
            }
            // A tag without a car-park id is discarded: ["R:bay"] returns null, while
            // ["R:bay","CP:7"] returns id 7 with role bay.
            return (t == null || string.IsNullOrEmpty(t.CarParkId)) ? null : t;
        }

        public static ResultBuffer XData(Tag t)
        {
            // Group code 1001 names the application, and each word follows as a 1000 string, the
            // only code Read collects.
            var rb = new ResultBuffer(new TypedValue(1001, AppName));
            foreach (var w in Words(t)) rb.Add(new TypedValue(1000, w));
            return rb;
        }

        public static Tag Read(DBObject o)
        {
            if (o == null) return null;
            try
            {
                using (var rb = o.GetXDataForApplication(AppName))
                {
                    if (rb == null) return null;
                    var ws = new List<string>();
                    foreach (var tv in rb)
                        if (tv.TypeCode == 1000) ws.Add(tv.Value as string);
                    return Parse(ws);
                }
            }
            catch (Exception e) { Fault.Note("CarParkIdentity.Read", e); return null; }
        }

        /// <summary>
        /// Registers the app name once; does nothing if it already exists.
        /// </summary>
        public static void EnsureApp(Database db, Transaction tr)
        {
            var t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (t.Has(AppName)) return;
            // Write access is requested only when the name is missing, so the usual case leaves
            // the table read-only.
            t.UpgradeOpen();
            var r = new RegAppTableRecord { Name = AppName };
            t.Add(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        public sealed class Tag
        {
            public string CarParkId = "";
            public string Role = "";
            public string BayId = "", TypeId = "", JobId = "";
            public bool Flip;
        }
    }
}
