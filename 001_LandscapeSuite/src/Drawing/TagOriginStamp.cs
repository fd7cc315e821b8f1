using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>Stamps a suite tag with the door that laid it: the door, the tag's
    /// own handle, what it labels, the project, the drawing it was tagged in, and
    /// the day.</summary>
    internal static class TagOriginStamp
    {
        /// <summary>A tag given at creation: stamped only while it is still a new
        /// object.</summary>
        internal static void Fresh(Entity tag, Database db, Transaction tr)
        {
            try
            {
                // Only a new object is stamped, so one that was already there keeps its own stamp.
                if (tag != null && tag.IsNewObject) Write(tag, db, tr);
            }
            catch (System.Exception ex) { Fault.Note("TagOriginStamp.Fresh — the tag was laid without its origin", ex); }
        }

        /// <summary>A tag stamped after it was made; it must already be open for
        /// write.</summary>
        internal static void Act(Entity tag, Database db, Transaction tr)
        {
            try { if (tag != null) Write(tag, db, tr); }
            catch (System.Exception ex) { Fault.Note("TagOriginStamp.Act — the tag was laid without its origin", ex); }
        }

        static void Write(Entity tag, Database db, Transaction tr)
        {
            // A tag not open for write is skipped silently rather than stamped, so Act's callers
            // must open it for write first.
            if (db == null || tr == null || tag.IsErased) return;
            if (!tag.IsWriteEnabled) return;
            // XData under LS_TAGORIGIN needs that name registered in the drawing first.
            CalloutPlacer.EnsureRegApp(db, tr, "LS_TAGORIGIN");
            var o = new OriginStamp {
                How = TagOrigin.How,
                Own = tag.Handle.ToString(),
                Target = TargetOf(tag),
                Project = ProjectId()
            };
            o.DrawingId = ProjectStamp.IdWithin(db, tr) ?? "";
            o.DrawingKey = DrawingKey(db);
            // Invariant culture keeps the date as digits like 2024-05-01 whatever the machine's
            // calendar.
            o.Date = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            // Group code 1001 names the application; each field of the stamp follows as a 1000
            // string.
            var vals = new List<TypedValue> { new TypedValue(1001, "LS_TAGORIGIN") };
            foreach (var s in o.Write()) vals.Add(new TypedValue(1000, s));
            XDataGuard.Set(tag, new ResultBuffer(vals.ToArray()), "a tag's origin");
        }

        /// <summary>What a tag labels: its bed ("bed:" and the bed's key), the block a
        /// callout tag belongs to, or the hatch a hatch tag names — else "".</summary>
        internal static string TargetOf(Entity tag)
        {
            try
            {
                // A bed stamp wins over a block owner, which wins over a hatch; the first one
                // found is the target.
                var bt = CalloutPlacer.ReadBedStamp(tag);
                if (bt.IsBed) return "bed:" + bt.Key;
            }
            catch {}
            try
            {
                var c = Annotation.BlockTagPlacer.OwnerHandle(tag);
                if (!string.IsNullOrEmpty(c)) return c;
            }
            catch {}
            try
            {
                var h = HatchTagAll.TaggedHatchHandle(tag);
                if (!string.IsNullOrEmpty(h)) return h;
            }
            catch {}
            return "";
        }

        /// <summary>A tag's origin record, or null when it carries none.</summary>
        internal static OriginStamp Read(Entity e)
        {
            try
            {
                if (e == null) return null;
                var xd = e.GetXDataForApplication("LS_TAGORIGIN");
                if (xd == null) return null;
                var vals = new List<string>();
                foreach (TypedValue tv in xd)
                    if (tv.TypeCode == 1000) vals.Add(tv.Value as string ?? "");
                return OriginStamp.Read(vals);
            }
            catch { return null; }
        }

        internal static string ProjectId()
        {
            try { return Db.CurrentProjectId() ?? ""; }
            catch { return ""; }
        }

        /// <summary>The drawing's key from its saved file (DrawingPath). Empty when
        /// it cannot be read.</summary>
        internal static string DrawingKey(Database db)
        {
            // An unsaved drawing or an unreadable path gives "", so stamps from such drawings
            // carry no key.
            try { return DrawingPath.Key(db.Filename ?? "") ?? ""; }
            catch { return ""; }
        }
    }
}
