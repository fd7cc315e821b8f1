using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>
    /// Usage zones: closed polylines on L-USAGE (which never prints), each recorded under its own
    /// application with the usages it is allocated to, and drawn in its first usage's colour.
    /// </summary>
    public static class UsageZones
    {
        public const string App = "LS_USAGEZONE";

        /// <summary>True for a usage zone.</summary>
        public static bool IsZone(DBObject o)
        {
            if (!(o is Polyline)) return false;
            try { using (var rb = o.GetXDataForApplication(App)) return rb != null; }
            catch { return false; }
        }

        /// <summary>The zones' layer, made never to print.</summary>
        private static ObjectId Layer(Database db, Transaction tr)
        {
            var id = LayerState.Ensure(db, tr, ToolLayers.Of(ToolLayers.UsageZones), 8);
            try
            {
                var ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (ltr.IsPlottable) { ltr.UpgradeOpen(); ltr.IsPlottable = false; }
            }
            catch { }
            return id;
        }

        /// <summary>Makes a closed polyline a zone of one usage: on L-USAGE, in the usage's colour.</summary>
        public static bool Make(Database db, Transaction tr, Polyline poly, string usageId, string colour)
        {
            if (db == null || tr == null || poly == null || string.IsNullOrEmpty(usageId)) return false;
            BlockPlacer.EnsureApp(db, tr, App);
            if (!poly.IsWriteEnabled) poly.UpgradeOpen();
            poly.LayerId = Layer(db, tr);
            if (!poly.Closed) poly.Closed = true;
            var c = HatchImporter.SpecToColor(colour);
            if (c != null) poly.Color = c;
            var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, App));
            foreach (var w in UsageTag.Encode(new[] { usageId })) rb.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, w));
            poly.XData = rb;
            return true;
        }

        /// <summary>Sets a zone's first usage (the others it wears stay after it) and its colour.</summary>
        public static bool SetUsage(Database db, Transaction tr, Entity zone, string usageId, string colour)
        {
            if (!IsZone(zone) || string.IsNullOrEmpty(usageId)) return false;
            var ids = new List<string> { usageId };
            ids.AddRange(UsageStamp.Read(zone).Where(x => x != usageId));
            if (!UsageStamp.Write(zone, ids)) return false;
            var c = HatchImporter.SpecToColor(colour);
            if (c != null) zone.Color = c;
            return true;
        }

        /// <summary>
        /// A loop's narrowest width: the least, over the edges of its hull, of how far the loop
        /// reaches from that edge's line (the thinnest strip it fits in). 0 for fewer than three points.
        /// </summary>
        public static double Narrowest(IList<LayPt> loop)
        {
            if (loop == null || loop.Count < 3) return 0;
            var hull = Hull(loop);
            if (hull.Count < 3) return 0;
            double best = double.MaxValue;
            for (int i = 0; i < hull.Count; i++)
            {
                LayPt a = hull[i], b = hull[(i + 1) % hull.Count];
                double len = (b - a).Length;
                if (len < 1e-12) continue;
                double far = 0;
                foreach (var p in hull) far = Math.Max(far, Math.Abs((b - a).Cross(p - a)) / len);
                best = Math.Min(best, far);
            }
            return best == double.MaxValue ? 0 : best;
        }

        /// <summary>The convex hull (monotone chain), counter-clockwise.</summary>
        private static List<LayPt> Hull(IList<LayPt> pts)
        {
            var p = pts.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            var h = new List<LayPt>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = h.Count;
                foreach (var q in p)
                {
                    while (h.Count >= start + 2 && (h[h.Count - 1] - h[h.Count - 2]).Cross(q - h[h.Count - 2]) <= 0) h.RemoveAt(h.Count - 1);
                    h.Add(q);
                }
                h.RemoveAt(h.Count - 1);
                p.Reverse();
            }
            return h;
        }
    }
}
