using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core.SetOut;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.Core
{
    /// <summary>
    /// A named UCS renamed: the coordinate tags that read in it, and the drawing's own survey
    /// system when it is that UCS, follow it to the new name, so they go on reading in the same
    /// system. Only the system word of a tag's stamp changes; the tag and its numbers stay.
    /// </summary>
    public static class CoordTagRename
    {
        /// <summary>Renames the UCS in every coordinate tag's stamp and in the drawing's system,
        /// inside the caller's transaction; returns how many tags follow.</summary>
        public static int Follow(Database db, Transaction tr, string oldName, string newName)
        {
            if (db == null || tr == null || string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName)) return 0;
            int n = 0;
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                // Tags stand in model space and on the layouts, never inside block definitions.
                if (!btr.IsLayout) continue;
                foreach (ObjectId id in btr)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased) continue;
                    List<string> words = CalloutPlacer.ReadCoordWords(e, CoordStamp.App);
                    if (words == null) continue;
                    bool changed = false;
                    for (int i = 0; i < words.Count; i++)
                    {
                        if (!words[i].StartsWith("SYS:", StringComparison.Ordinal)) continue;
                        string now = NamedUcsMath.RenamedSys(words[i].Substring(4), oldName, newName);
                        if (now == null) continue;
                        words[i] = "SYS:" + now;
                        changed = true;
                    }
                    if (!changed) continue;
                    var rb = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, CoordStamp.App) };
                    foreach (string w in words) rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, w ?? ""));
                    e.UpgradeOpen();
                    if (XDataGuard.Set(e, new ResultBuffer(rb.ToArray()), "a coordinate tag's system")) n++;
                }
            }
            // The drawing's own heading follows too, when it reads in the renamed UCS.
            CoordSystem sys = CoordTags.ReadSystem(db, tr);
            if (sys != null && sys.Kind == ReadsIn.Ucs && string.Equals(sys.UcsName ?? "", oldName.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                sys.UcsName = newName;
                CoordTags.WriteSystem(db, tr, sys);
            }
            return n;
        }
    }
}
