using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.Core
{
    // The drawing's half of Tag Selected's orphan row: the tags that point at nothing erased,
    // inside the caller's transaction so one undo takes them back.
    public static partial class TagsSection
    {
        /// <summary>Erases the named tags that are the suite's own; returns how many went. A
        /// handle that names nothing, or a leader that is not the suite's, is left alone.</summary>
        public static int RemoveOrphans(Database db, Transaction tr, IEnumerable<string> handles)
        {
            if (db == null || tr == null || handles == null) return 0;
            int n = 0;
            foreach (string h in handles)
            {
                long v;
                if (string.IsNullOrEmpty(h) || !long.TryParse(h, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v)) continue;
                ObjectId id;
                if (!db.TryGetObjectId(new Handle(v), out id) || id.IsNull || id.IsErased) continue;
                var ml = tr.GetObject(id, OpenMode.ForRead) as MLeader;
                if (ml == null || !CalloutPlacer.CarriesSuiteStamp(ml)) continue;
                ml.UpgradeOpen();
                ml.Erase();
                n++;
            }
            return n;
        }
    }
}
