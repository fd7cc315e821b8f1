using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.SiteUse;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.SiteUse
{
    /// <summary>
    /// Reads a pick for the Usage Allocation (LSUSAGE, LSZONE): what each picked thing of the
    /// suite is as a site use — its pool, library and kind (the words usages are offered to),
    /// what it wears now, and, for areas and zones, its outline — and where each stands among
    /// the drawing's areas and zones.
    /// </summary>
    public static class UsageRead
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The pool a domain's usages come from.</summary>
        private static string PoolOf(string domain)
        {
            switch (domain)
            {
                case "soft": return Usage.PoolSoft;
                case "furn": return Usage.PoolFurn;
                case "light": return Usage.PoolLight;
                default: return Usage.PoolHard;
            }
        }

        /// <summary>The usages offered to a kind from one pool (all pools when none is named), most recently used first.</summary>
        public static List<Usage> Offered(string pool, string kind)
        {
            try
            {
                return (Db.UsagesOfferedTo(kind) ?? new List<Usage>())
                    .Where(u => u != null && (string.IsNullOrEmpty(pool) || u.Pool == pool)).ToList();
            }
            catch (Exception ex) { Fault.Note("UsageRead.Offered — " + kind, ex); return new List<Usage>(); }
        }

        /// <summary>A zone not yet in the drawing: its outline (drawing units), its area and narrowest width.</summary>
        public static UsageThing NewZone(List<LayPt> loop)
        {
            loop = loop ?? new List<LayPt>();
            return new UsageThing
            {
                NewZone = true, IsArea = true,
                Area = loop.Count >= 3 ? Math.Abs(SiteFigures.Shoelace(loop)) : 0,
                Narrowest = UsageZones.Narrowest(loop),
                Shape = new SiteShape(loop),
                Pool = Usage.PoolHard, Library = Usage.KindZone, Kind = Usage.KindZone, KindFrom = "zone",
                Item = "A New Zone", Noun = "zone",
            };
        }

        /// <summary>The picked things the suite placed, read as site uses; what is not the suite's is counted.</summary>
        public static UsagePick Read(Database db, Transaction tr, IEnumerable<ObjectId> ids)
        {
            var pick = new UsagePick();
            double mmPerU;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { mmPerU = 1000; }
            if (!(mmPerU > 0)) mmPerU = 1000;
            pick.MmPerU = mmPerU;
            try { pick.Unit = ThumbnailService.UnitShortOf(db) ?? "m"; } catch { pick.Unit = "m"; }
            pick.AreaFactor = (mmPerU / 1000.0) * (mmPerU / 1000.0);
            pick.AreaUnit = "m²";
            double sag = 0.25 / mmPerU;
            List<Category> cats = null;
            try { cats = Db.GetCategoriesFlat(); } catch { cats = null; }
            var defs = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ids ?? new ObjectId[0])
            {
                if (id.IsNull || id.IsErased || id.Database != db) continue;
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                UsageThing t = null;
                try { t = ThingOf(tr, e, cats, defs, sag, pick); }
                catch (Exception ex) { Fault.Note("UsageRead — " + e.Handle + " was left out", ex); }
                if (t == null) continue;
                t.Handle = e.Handle.ToString();
                t.Wears = UsageStamp.Read(e);
                pick.Things.Add(t);
                pick.Ids[t] = id;
            }
            return pick;
        }

        private static UsageThing ThingOf(Transaction tr, Entity e, List<Category> cats, Dictionary<string, BlockDef> defs,
            double sag, UsagePick pick)
        {
            var pl = e as Polyline;
            if (pl != null && UsageZones.IsZone(pl))
            {
                var z = NewZone(SiteLoops.OfPolyline(pl, sag));
                z.NewZone = false; z.Item = "Usage Zone";
                return z;
            }
            var br = e as BlockReference;
            if (br != null)
            {
                var mark = MarkerCommand.RecordOf(br);
                if (mark != null)
                    return new UsageThing
                    {
                        Pool = Usage.PoolMark, Library = Usage.KindMarker, Kind = Usage.KindMarker, KindFrom = "tool",
                        Item = string.IsNullOrEmpty(mark.Name) ? "A Marker" : mark.Name, Noun = "marker",
                        At = new LayPt(br.Position.X, br.Position.Y), HasAt = true,
                    };
            }
            string itemId, name;
            if (!CountEngine.PlantIdentity(e, out itemId, out name) || string.IsNullOrEmpty(itemId))
            {
                // A thing a tool drew carries its tool's stamp: its usages are offered to that tool.
                string app = UsageStamp.AppOf(e);
                if (app == null) { pick.NotOurs++; return null; }
                string word = Tool(app);
                return new UsageThing { Pool = Usage.PoolHard, Library = word, Kind = word, KindFrom = "tool", Item = word, Noun = word.ToLowerInvariant() };
            }
            var h = e as Hatch;
            if (h != null)
            {
                bool mine; int slot = CountEngine.OverlaySlot(h, out mine);
                // An overlay's top is never counted, so it takes no usage of its own.
                if (slot == 1 || slot == 2) { pick.NotCounted++; return null; }
            }
            BlockDef def;
            if (!defs.TryGetValue(itemId, out def)) { try { def = Db.BlockJobFirst(itemId); } catch { def = null; } defs[itemId] = def; }
            string domain = def == null ? "hard" : Domain.Of(def, cats);
            string shelf = def == null ? null : Domain.SubName(def.CategoryId, cats);
            string library = def == null ? "" : Domain.RootName(def.CategoryId, cats) ?? "";
            string vk = "";
            try { vk = CountEngine.VariantKey(CountEngine.PlacementTags(e)) ?? ""; } catch { vk = ""; }
            string kind = shelf ?? "", from = "shelf";
            if (domain == "hard")
            {
                string run = "";
                try { run = HardKind.RunSort(itemId, vk); } catch { run = ""; }
                if (!string.IsNullOrEmpty(run)) kind = run;
                else
                {
                    // A paving variant is offered by its application.
                    string app = HardKind.KeyWord(vk);
                    if (!string.IsNullOrEmpty(app) && h != null) { kind = app; from = "application"; }
                }
            }
            var t = new UsageThing
            {
                Pool = PoolOf(domain), Library = library, Kind = kind, KindFrom = from,
                Item = def != null ? def.Name : name ?? "", Noun = (shelf ?? "").ToLowerInvariant(),
            };
            if (h != null)
            {
                var loops = SiteLoops.OfHatch(h, sag);
                t.IsArea = true;
                t.Shape = new SiteShape(loops.ToArray());
                t.Area = loops.Sum(l => l.Count >= 3 ? Math.Abs(SiteFigures.Shoelace(l)) : 0);
            }
            else if (br != null)
            {
                t.At = new LayPt(br.Position.X, br.Position.Y); t.HasAt = true;
            }
            return t;
        }

        /// <summary>The kind a thing of the suite is offered usages as ("Usage Zone", a shelf, a run, a tool); null when it is not the suite's.</summary>
        internal static string KindOf(Transaction tr, Entity e, List<Category> cats, Dictionary<string, BlockDef> defs)
        {
            if (e == null) return null;
            try
            {
                var t = ThingOf(tr, e, cats, defs, 1e-3, new UsagePick());
                return t == null ? null : t.Kind;
            }
            catch { return null; }
        }

        /// <summary>A tool's stamp as a word: LS_BORDER reads "Border".</summary>
        private static string Tool(string app)
        {
            var w = app.StartsWith("LS_", StringComparison.Ordinal) ? app.Substring(3) : app;
            w = w.Replace('_', ' ').ToLowerInvariant();
            return w.Length == 0 ? "Tool" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(w);
        }

        /// <summary>The Usage Allocation's working draft of a pick, offered each kind's usages.</summary>
        public static UsageDraft Draft(UsagePick pick)
        {
            var d = new UsageDraft(pick == null ? null : pick.Things, Offered, id =>
            {
                try { return Db.FindUsage(id); } catch { return null; }
            });
            if (pick != null)
            {
                d.MmPerU = pick.MmPerU; d.Unit = pick.Unit;
                d.AreaFactor = pick.AreaFactor; d.AreaUnit = pick.AreaUnit;
            }
            return d;
        }

        /// <summary>One area or zone of the drawing, for where things stand.</summary>
        private sealed class Region
        {
            public string Handle = "", Name = "";
            public bool Zone;
            public double Area;
            public List<string> Usages = new List<string>();
            public List<List<LayPt>> Loops = new List<List<LayPt>>();
        }

        private static LayPt Middle(List<LayPt> l)
        {
            return new LayPt(l.Average(p => p.X), l.Average(p => p.Y));
        }

        private static bool Inside(Region r, LayPt p)
        {
            int n = 0;
            foreach (var l in r.Loops) if (l.Count >= 3 && LayMath.Inside(l, p)) n++;
            // Holes nest inside outer loops: inside an odd number of loops is inside.
            return n % 2 == 1;
        }

        /// <summary>
        /// Where each kind's things stand: the areas a zone lies over, the zones over an area, the
        /// area or zone a piece stands in — each with the usages it wears. A zone's own line says
        /// how many areas it lies over.
        /// </summary>
        public static void FillStands(Database db, Transaction tr, UsageDraft draft, UsagePick pick)
        {
            if (db == null || tr == null || draft == null || pick == null) return;
            double sag = 0.25 / (pick.MmPerU > 0 ? pick.MmPerU : 1000);
            var regions = new List<Region>();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                string dxf;
                try { dxf = id.ObjectClass.DxfName; } catch { continue; }
                if (dxf != "HATCH" && dxf != "LWPOLYLINE") continue;
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null || e.IsErased) continue;
                try
                {
                    var r = new Region { Handle = e.Handle.ToString(), Usages = UsageStamp.Read(e) };
                    var pl = e as Polyline;
                    if (pl != null)
                    {
                        if (!UsageZones.IsZone(pl)) continue;
                        r.Zone = true; r.Name = "A Usage Zone";
                        r.Loops.Add(SiteLoops.OfPolyline(pl, sag));
                    }
                    else
                    {
                        string itemId, name;
                        if (!CountEngine.PlantIdentity(e, out itemId, out name)) continue;
                        bool mine; int slot = CountEngine.OverlaySlot((Hatch)e, out mine);
                        if (slot == 1 || slot == 2) continue;
                        r.Name = string.IsNullOrEmpty(name) ? "An Area" : name;
                        r.Loops.AddRange(SiteLoops.OfHatch((Hatch)e, sag));
                    }
                    r.Area = r.Loops.Sum(l => l.Count >= 3 ? Math.Abs(SiteFigures.Shoelace(l)) : 0);
                    if (r.Loops.Count > 0) regions.Add(r);
                }
                catch (Exception ex) { Fault.Note("UsageRead.FillStands — " + e.Handle + " was left out", ex); }
            }
            if (regions.Count == 0) return;
            foreach (var k in draft.Kinds)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in k.Things)
                {
                    IEnumerable<Region> under;
                    if (t.KindFrom == "zone" && t.Shape != null && t.Shape.Loops.Count > 0)
                    {
                        var zone = new Region { Loops = t.Shape.Loops };
                        under = regions.Where(r => !r.Zone && r.Handle != t.Handle && r.Loops.Any(l => l.Count >= 3 && Inside(zone, Middle(l))));
                        var list = under.ToList();
                        if (list.Count > 0)
                            t.Under = "over " + list.Count + (list.Count == 1 ? " area" : " areas") + ": "
                                + string.Join(", ", list.Select(r => r.Name).Distinct().Take(3).ToArray()) + (list.Select(r => r.Name).Distinct().Count() > 3 ? " …" : "");
                        under = list;
                    }
                    else if (t.IsArea && t.Shape != null && t.Shape.Loops.Count > 0 && t.Shape.Loops[0].Count >= 3)
                    {
                        var m = Middle(t.Shape.Loops[0]);
                        under = regions.Where(r => r.Zone && r.Handle != t.Handle && Inside(r, m));
                    }
                    else if (t.HasAt) under = regions.Where(r => r.Handle != t.Handle && Inside(r, t.At));
                    else continue;
                    foreach (var r in under)
                    {
                        if (!seen.Add(r.Handle)) continue;
                        k.Stands.Add(new UsageStand
                        {
                            Name = r.Name,
                            Usage = r.Usages.Count == 0 ? "no usage set" : string.Join(" + ", r.Usages.Select(draft.NameOf).ToArray()),
                            Hint = (r.Zone ? "zone · " : "") + draft.AreaText(r.Area),
                        });
                    }
                }
            }
        }
    }
}
