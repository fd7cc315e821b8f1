using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using AcAp = Autodesk.AutoCAD.ApplicationServices;
using AcGe = Autodesk.AutoCAD.Geometry;

namespace LandscapeSuite.Drawing
{
    /// <summary>
    /// Watermarks room tags with the anchor and landing points they were placed at, so a
    /// later pass can tell whether a tag still sits where it was put.
    /// </summary>
    internal static class TagRoom
    {
        public const string AppName = "LSUITE_ROOM";

        /// <summary>Stamp each handed-out tag with ITS watermark. Returns how many were stamped.</summary>
        internal static int Stamp(AcAp.Document doc, IList<ObjectId> ids)
        {
            if (doc == null || ids == null || ids.Count == 0) return 0;
            int stamped = 0;
            try
            {
                Database db = doc.Database;
                // Writing XData needs the document lock when called from outside a command
                // context.
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    // XData under an unregistered application name is rejected, so the name is
                    // registered once per drawing before any tag is stamped.
                    RegAppTable ra = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                    if (!ra.Has(AppName))
                    {
                        ra.UpgradeOpen();
                        RegAppTableRecord appId = new RegAppTableRecord { Name = AppName };
                        ra.Add(appId);
                        tr.AddNewlyCreatedDBObject(appId, true);
                    }

                    foreach (ObjectId id in ids)
                    {
                        // An erased or null id is skipped without counting, so the return value
                        // can be lower than ids.Count.
                        if (id.IsNull || id.IsErased) continue;
                        try
                        {
                            MLeader ml = tr.GetObject(id, OpenMode.ForWrite) as MLeader;
                            if (ml == null) continue;
                            AcGe.Point3d anchor, landing;
                            if (!TagLr1.ReadGeom(ml, out anchor, out landing)) continue;

                            // Assigning XData replaces this application's group on the tag, so
                            // restamping overwrites the old points instead of appending a second
                            // set.
                            ml.XData = new ResultBuffer(
                                new TypedValue(1001, AppName),
                                // group code 1040 ALWAYS means a real DOUBLE
                                new TypedValue(1040, anchor.X),
                                new TypedValue(1040, anchor.Y),
                                new TypedValue(1040, landing.X),
                                new TypedValue(1040, landing.Y));
                            stamped++;
                        }
                        catch (Exception exTag) { Core.Fault.Note("TagRoom.Stamp — one tag", exTag); }
                    }
                    // Commit happens even when some tags failed; those already stamped are kept.
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("TagRoom.Stamp", ex);
            }
            return stamped;
        }

        /// <summary>
        /// True when <paramref name="ml"/> still speaks for its room — still carries its
        /// watermark, and nobody has dragged the text or the leader out from under it.
        /// </summary>
        internal static bool Speaks(MLeader ml)
        {
            if (ml == null) return false;

            ResultBuffer xd;
            // Any failure reading XData counts as an unstamped tag.
            try { xd = ml.GetXDataForApplication(AppName); }
            catch { xd = null; }
            if (xd == null) return false;

            try
            {
                TypedValue[] tv = xd.AsArray();
                // Fewer than five values means the watermark lacks its name plus four coordinates,
                // so the tag is treated as not speaking rather than read short.
                if (tv.Length < 5) return false;
                // Slots 1 to 4 follow the order Stamp writes: anchor X, anchor Y, landing X,
                // landing Y, after the 1001 application name in slot 0.
                double hax = Convert.ToDouble(tv[1].Value), hay = Convert.ToDouble(tv[2].Value);
                double hlx = Convert.ToDouble(tv[3].Value), hly = Convert.ToDouble(tv[4].Value);

                AcGe.Point3d anchor, landing;
                if (!TagLr1.ReadGeom(ml, out anchor, out landing)) return false;
                return !LandscapeSuite.Core.TagRuns.Moved(hax, hay, hlx, hly,
                    anchor.X, anchor.Y, landing.X, landing.Y, TagLr1.MoveTol(anchor));
            }
            catch { return false; }
        }
    }
}
