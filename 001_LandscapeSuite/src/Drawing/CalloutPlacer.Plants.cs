using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Annotation;

namespace LandscapeSuite.Drawing
{
    public static partial class CalloutPlacer
    {
        /// <summary>The plants the standing tags already speak for, by handle: the plant a tag
        /// names as its own, the members a count tag or a count line claims, and a plant an
        /// arrow sits on. lost counts the tags that could not be read.</summary>
        internal static HashSet<string> TaggedPlantHandles(Database db, Transaction tr, out int lost)
        {
            lost = 0;
            var claimed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var tips = new List<InstAt>();
            var plants = new List<KeyValuePair<string, Autodesk.AutoCAD.Geometry.Point3d>>();
            foreach (ObjectId id in ModelSpaceRead(db, tr))
            {
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { lost++; continue; }
                if (e == null || e.IsErased) continue;
                var ml = e as MLeader;
                if (ml != null)
                {
                    try
                    {
                        string pid, name;
                        if (!ReadCallout(ml, out pid, out name) || IsAreaTag(ml)) continue;
                        if (IsCountTag(ml)) foreach (string m in ReadTagMembers(ml)) claimed.Add(m);
                        string own = BlockTagPlacer.OwnerHandle(ml);
                        if (!string.IsNullOrEmpty(own)) claimed.Add(own);
                        Autodesk.AutoCAD.Geometry.Point3d? a = TagArrow(ml);
                        if (a.HasValue) tips.Add(new InstAt { P = a.Value });
                    }
                    catch { lost++; }
                    continue;
                }
                var pl = e as Polyline;
                string tagH; List<string> members;
                if (pl != null && ReadGroup(pl, out tagH, out members))
                {
                    if (CountTagAlive(db, tr, tagH)) foreach (string m in members) claimed.Add(m);
                    continue;
                }
                var br = e as BlockReference;
                string ppid, pname;
                if (br != null && ReadPlant(br, out ppid, out pname))
                    plants.Add(new KeyValuePair<string, Autodesk.AutoCAD.Geometry.Point3d>(br.Handle.ToString(), br.Position));
            }
            HashSet<long> tipCells = BuildCells(tips);
            foreach (var kv in plants) if (CellHit(tipCells, kv.Value)) claimed.Add(kv.Key);
            return claimed;
        }

        /// <summary>The drawing's plants as the taggers keep clear of them (position, owner, item, outline).</summary>
        internal static List<BlockInfo> PlantInfos(Document doc)
        {
            var l = new List<BlockInfo>();
            List<OnePlant> plants = OnePlants(doc);
            // The variant each stands for, so two variants of one item never share a clump.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (OnePlant p in plants)
                {
                    if (p == null || p.Info == null) continue;
                    try { var e = tr.GetObject(p.Id, OpenMode.ForRead) as Entity; if (e != null) p.Info.Vk = VariantOf(e); } catch { }
                    l.Add(p.Info);
                }
                tr.Commit();
            }
            return l;
        }
    }
}
