using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The drawing in front as the sheets guide counts it: the live tally's rows, each with
    /// the handles it counted and where each stands ("handle@x,y"), as the stored rows of a
    /// closed drawing carry them.
    /// </summary>
    internal static class GuideSpots
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The front drawing's rows, its saved path in <paramref name="key"/>; null when
        /// there is no saved drawing in front or only a full walk could count it.</summary>
        public static List<DrawingCountRow> Live(out string key)
        {
            key = null;
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            string path = DrawingPath.Saved(doc.Name);
            if (string.IsNullOrEmpty(path)) return null;
            List<CountRow> rows = LiveCount.RowsIfKept();
            List<string[]> keys = LiveCount.HandleKeysIfKept();
            if (rows == null || keys == null) return null;
            var handles = new Dictionary<string, List<string>>();
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (string[] hk in keys)
                {
                    if (hk == null || hk.Length < 2 || string.IsNullOrEmpty(hk[0])) continue;
                    string k = RowKey(hk[1]);
                    List<string> l;
                    if (!handles.TryGetValue(k, out l)) handles[k] = l = new List<string>();
                    l.Add(hk[0] + At(db, tr, hk[0]));
                }
                tr.Commit();
            }
            key = path;
            return DrawingScanner.ToSnapshotRows(path, rows, handles);
        }

        // A tally key (name or id, its variant, its part) as the row key its row is stored under.
        static string RowKey(string tallyKey)
        {
            string k = StripMeasure.KeyWithoutPart(tallyKey ?? "");
            int sep = k.IndexOf(CountEngine.Sep);
            string head = sep < 0 ? k : k.Substring(0, sep), tail = sep < 0 ? "" : k.Substring(sep);
            return CountEngine.KeyForStoredName(head) + tail;
        }

        // "@x,y" where the object stands: an insert's point, else the middle of its extents; "" when unread.
        static string At(Database db, Transaction tr, string handle)
        {
            try
            {
                ObjectId id;
                if (!db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out id) || id.IsNull || id.IsErased) return "";
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) return "";
                double x, y;
                var br = e as BlockReference;
                if (br != null) { x = br.Position.X; y = br.Position.Y; }
                else
                {
                    var ext = e.GeometricExtents;
                    x = (ext.MinPoint.X + ext.MaxPoint.X) / 2; y = (ext.MinPoint.Y + ext.MaxPoint.Y) / 2;
                }
                return "@" + x.ToString("R", Inv) + "," + y.ToString("R", Inv);
            }
            catch { return ""; }
        }
    }
}
