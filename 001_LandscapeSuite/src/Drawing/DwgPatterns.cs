using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// The custom pattern names already used in this drawing's hatches. This reads what is there, so the list is
    /// the drawing's truth. External references are not read. Read error-free: a hatch that cannot be read is
    /// left out.
    /// </summary>
    public static class DwgPatterns
    {
        public static List<string> OfDatabase(Database db)
        {
            // Case-insensitive, so the same pattern written in two cases appears once.
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Every block definition is walked, layouts and blocks alike, so a pattern used
                // only inside a block still counts.
                foreach (ObjectId btrId in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                {
                    var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                    if (btr.IsFromExternalReference || btr.IsDependent) continue;  // what is in another file is not imported here
                    foreach (ObjectId id in btr)
                    {
                        // The class name is checked on the id before opening, so non-hatch
                        // entities are never opened.
                        if (id.ObjectClass == null || id.ObjectClass.Name != "AcDbHatch") continue;
                        try
                        {
                            var h = (Hatch)tr.GetObject(id, OpenMode.ForRead);
                            if (h.PatternType == HatchPatternType.CustomDefined && !string.IsNullOrEmpty(h.PatternName))
                                found.Add(h.PatternName);
                        }
                        catch { /* one unreadable hatch cannot stop the menu */ }
                    }
                }
                // Nothing was changed; the commit only ends the read transaction.
                tr.Commit();
            }
            return new List<string>(found);
        }
    }
}
