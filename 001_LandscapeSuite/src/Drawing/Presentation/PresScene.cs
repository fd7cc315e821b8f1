using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing.Presentation
{
    /// <summary>
    /// What the Look dresses, read off Model: every placed plant grouped by its species (with the
    /// definition its Look lives in), every hard area with its finish and colours, and every bed
    /// or lawn the ground is drawn under. Reading changes nothing.
    /// </summary>
    public sealed class PresScene
    {
        /// <summary>One bed or lawn: the ground's area.</summary>
        public sealed class Area
        {
            public ObjectId HatchId;
            public string Handle = "", ItemId = "", ItemName = "";
            public bool Lawn;
            public double Elevation;
            public double MmPerU = 1.0;
            public List<IList<LayPt>> LoopsMm = new List<IList<LayPt>>();
        }

        public List<PresSceneSpecies> Species = new List<PresSceneSpecies>();
        public List<PresHardArea> Hard = new List<PresHardArea>();
        public List<Area> Areas = new List<Area>();
        /// <summary>Metres in one drawing unit; 0.001 until read (a millimetre drawing).</summary>
        public double MetresPerUnit = 0.001;
        /// <summary>What the plot check found ("" when the paving prints as it shows), and on
        /// which layout.</summary>
        public string PlotWords = "";
        public string PlotLayout = "";

        public int InstanceCount { get { return Species.Sum(s => s.Instances.Count); } }

        public static PresScene Read(Database db, Transaction tr, PresPalette palette)
        {
            var scene = new PresScene();
            if (db == null || tr == null) return scene;
            palette = palette ?? PresPalette.Shipped();
            double mmPerU = 1;
            try { mmPerU = ThumbnailService.MmPerUnitOf(db); } catch { }
            if (!(mmPerU > 0)) mmPerU = 1;
            scene.MetresPerUnit = mmPerU / 1000.0;

            var cats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try { foreach (Category c in Db.GetCategoriesFlat()) if (c != null && !string.IsNullOrEmpty(c.Id)) cats[c.Id] = c.Name ?? ""; }
            catch (Exception ex) { Fault.Note("PresScene — the shelves were not read", ex); }
            var defs = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
            Func<string, BlockDef> defOf = id =>
            {
                BlockDef d;
                if (defs.TryGetValue(id ?? "", out d)) return d;
                try { d = Db.BlockJobFirst(id); } catch { d = null; }
                defs[id ?? ""] = d;
                return d;
            };
            Func<BlockDef, string> shelfOf = d =>
            {
                string n;
                return d != null && !string.IsNullOrEmpty(d.CategoryId) && cats.TryGetValue(d.CategoryId, out n) ? n : "";
            };

            // The project's codes, which the species' own layers are named by.
            object codes = null;
            try { codes = CalloutPlacer.LoadCodeCtx(); } catch (Exception ex) { Fault.Note("PresScene — the project's codes were not read", ex); }

            // The drawn paving looks, by the area they stand for.
            Dictionary<string, ObjectId> tops = PresPavingDraw.DrawnTops(db, tr);

            var bySpecies = new Dictionary<string, PresSceneSpecies>(StringComparer.OrdinalIgnoreCase);
            var colours = new Dictionary<string, List<ItemColour>>(StringComparer.OrdinalIgnoreCase);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                Entity e;
                try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                if (e == null) continue;
                string itemId, name;
                if (!CountEngine.PlantIdentity(e, out itemId, out name)) continue;
                BlockDef def = defOf(itemId);
                string dom = def == null ? "" : (Domain.Of(def) ?? "");
                try
                {
                    var br = e as BlockReference;
                    var h = e as Hatch;
                    if (br != null && dom == Domain.Soft) AddInstance(db, tr, scene, bySpecies, br, itemId, name, def, shelfOf(def), palette, codes);
                    else if (h != null && dom == Domain.Hard) scene.Hard.Add(HardOf(h, itemId, name, mmPerU, tops, colours));
                    else if (h != null && dom == Domain.Soft)
                    {
                        var a = new Area { HatchId = h.ObjectId, Handle = h.Handle.ToString(), ItemId = itemId, ItemName = name ?? "",
                            Elevation = h.Elevation, MmPerU = mmPerU, LoopsMm = LayHatch.Loops(h, mmPerU) };
                        string shelf = shelfOf(def).ToLowerInvariant();
                        a.Lawn = shelf.Contains("lawn") || shelf.Contains("turf");
                        if (a.LoopsMm.Count > 0) scene.Areas.Add(a);
                    }
                }
                catch (Exception ex) { Fault.Note("PresScene — " + (name ?? itemId) + " was not read", ex); }
            }
            return scene;
        }

        // ---------------------------------------------------------------- the plants

        private static void AddInstance(Database db, Transaction tr, PresScene scene, Dictionary<string, PresSceneSpecies> bySpecies,
            BlockReference br, string itemId, string name, BlockDef def, string shelf, PresPalette palette, object codes)
        {
            var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
            // An instance already dressed stands on the Look; its symbol is the Look's source.
            BlockTableRecord source = PresNames.Unwrap(btr, tr, db);
            if (PresNames.KindOf(source) == PresNames.DefKind.Look) return;   // a Look whose source is gone
            PresSceneSpecies g;
            if (!bySpecies.TryGetValue(itemId, out g))
            {
                PresSpecies sp = SpeciesOf(itemId, name, def, shelf, palette, codes);
                g = new PresSceneSpecies
                {
                    Species = sp,
                    SourceDefinition = source.ObjectId,
                    DefinitionName = LookName(sp),
                    BlockDiameter = DiameterOf(tr, source),
                };
                bySpecies[itemId] = g;
                scene.Species.Add(g);
            }
            g.Instances.Add(new PresInstance
            {
                Id = br.ObjectId,
                Definition = br.BlockTableRecord,
                Rotation = br.Rotation,
                Scale = Math.Abs(br.ScaleFactors.X),
            });
        }

        /// <summary>The Look's definition name: the prefix and the species' code, never in the
        /// legacy placement shape (the prefix and eight hex digits).</summary>
        private static string LookName(PresSpecies sp)
        {
            return PresNames.LookPrefix + PresLayers.Safe(string.IsNullOrEmpty(sp.Code) ? sp.Name : sp.Code) + "-LOOK";
        }

        /// <summary>The species as the card gives it: its colours by the palette's words, its
        /// bloom months, habit, form and sizes; the shelf's defaults where the card is silent.</summary>
        private static PresSpecies SpeciesOf(string itemId, string name, BlockDef def, string shelf, PresPalette palette, object codes)
        {
            var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try { foreach (var kv in Db.GetBlockProps(itemId)) props[kv.Key] = kv.Value; } catch { }
            try { foreach (var kv in Db.GetJobItemProps(itemId)) props[kv.Key] = kv.Value; } catch { }
            Func<string, string> p = k => { string v; return props.TryGetValue(k, out v) ? (v ?? "").Trim() : ""; };
            string[] dflt;
            if (!palette.Defaults.TryGetValue(shelf ?? "", out dflt)) dflt = null;

            string code = null;
            try { code = CalloutPlacer.ResolveJobCode(codes, itemId, null); } catch { }
            var sp = new PresSpecies
            {
                ItemId = itemId ?? "",
                // The project's code for the item; the card's own where the project gives none.
                Code = string.IsNullOrEmpty(code) ? p("code") : code,
                Name = def != null && !string.IsNullOrEmpty(def.Name) ? def.Name : (name ?? ""),
            };
            string leaf = p("aub_GrowingSeasonColors");
            if (leaf.Length == 0 && dflt != null && dflt.Length > 1) leaf = dflt[1];
            sp.LeafWords = leaf;
            sp.LeafHex = palette.LeafHex(leaf);
            string changing = p("aub_ChanginSeasonColors");
            if (changing.Length > 0) sp.ChangingHex = palette.LeafHex(changing);
            string flower = p("aub_FlowerColors");
            sp.FlowerWords = flower;
            if (palette.HasFlowerWord(flower)) sp.FlowerHex = palette.FlowerHex(flower);
            var months = PlantFields.Months(p("bloom_months"));
            if (months.Count > 0) { sp.BloomMonths = months.ToArray(); Array.Sort(sp.BloomMonths); }
            string habit = (p("aub_LeafPersistance").Length > 0 ? p("aub_LeafPersistance") : dflt != null && dflt.Length > 2 ? dflt[2] : "").ToLowerInvariant();
            sp.Habit = habit.Contains("semi") ? "semi" : habit.Contains("deciduous") ? "deciduous" : "evergreen";
            string shape = p("aub_PlantShapes").Length > 0 ? p("aub_PlantShapes") : p("form");
            sp.Form = PresForms.FormOf(shape, p("aub_TypeOfPlants"), shelf, p("botanical_name"));
            string which;
            double spread = PlantDensity.CrownSpread(props, out which);
            double mature = Num(p("mature_spread_m"));
            if (mature > 0) sp.SpreadM = mature; else if (spread > 0) sp.SpreadM = spread;
            double height = Num(p("mature_height_m"));
            if (height > 0) sp.HeightM = height;
            double supply = Num(p("install_spread_m"));
            if (supply > 0) sp.SupplyM = supply;
            return sp;
        }

        private static double Num(string s)
        {
            double d;
            return double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        /// <summary>The symbol's own width across, in its block units: the larger side of what it
        /// holds; 0 when nothing in it can be measured.</summary>
        private static double DiameterOf(Transaction tr, BlockTableRecord btr)
        {
            bool any = false;
            double x0 = 0, y0 = 0, x1 = 0, y1 = 0;
            foreach (ObjectId id in btr)
            {
                try
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e is AttributeDefinition) continue;
                    Extents3d x = e.GeometricExtents;
                    if (!any) { x0 = x.MinPoint.X; y0 = x.MinPoint.Y; x1 = x.MaxPoint.X; y1 = x.MaxPoint.Y; any = true; }
                    else { x0 = Math.Min(x0, x.MinPoint.X); y0 = Math.Min(y0, x.MinPoint.Y); x1 = Math.Max(x1, x.MaxPoint.X); y1 = Math.Max(y1, x.MaxPoint.Y); }
                }
                catch { }
            }
            return any ? Math.Max(x1 - x0, y1 - y0) : 0;
        }

        // ---------------------------------------------------------------- the hard areas

        private static PresHardArea HardOf(Hatch h, string itemId, string name, double mmPerU, Dictionary<string, ObjectId> tops,
            Dictionary<string, List<ItemColour>> colours)
        {
            var a = new PresHardArea
            {
                HatchId = h.ObjectId, OwnerId = h.OwnerId, Handle = h.Handle.ToString(),
                ItemId = itemId ?? "", ItemName = name ?? "", MmPerU = mmPerU, Elevation = h.Elevation,
                Normal = new[] { h.Normal.X, h.Normal.Y, h.Normal.Z },
            };
            Dictionary<string, string> tags = CountEngine.PlacementTags(h);
            a.VariantKey = CountEngine.VariantKey(tags) ?? "";
            string size, application, pattern, finish, slot;
            CountEngine.SplitVariantKey(a.VariantKey, out size, out application, out pattern, out finish, out slot);
            a.Finish = PresPaving.FinishOf(finish);
            // An item's colours are read once for all its areas.
            List<ItemColour> own;
            if (!colours.TryGetValue(a.ItemId, out own))
            {
                var props = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try { foreach (var kv in Db.GetBlockProps(itemId)) props[kv.Key] = kv.Value; } catch { }
                try { foreach (var kv in Db.GetJobItemProps(itemId)) props[kv.Key] = kv.Value; } catch { }
                colours[a.ItemId] = own = ItemColours.Of(props);
            }
            bool grey;
            a.Colours = PresPaving.ColoursOf(VariantColours.Of(own, slot), out grey);
            a.Grey = grey;
            try { a.H1Solid = string.Equals(h.PatternName, "SOLID", StringComparison.OrdinalIgnoreCase); } catch { }
            a.Record = LayHatch.Read(h);
            a.Laid = a.Record != null;
            var arcs = new List<List<int[]>>();
            a.LoopsMm = LayHatch.Loops(h, mmPerU, arcs);
            for (int i = 0; i < a.LoopsMm.Count; i++)
                a.LoopData.Add(new PresLoop { PtsMm = a.LoopsMm[i], Outer = i == 0, Arcs = i < arcs.Count ? arcs[i] : new List<int[]>() });
            var parts = new List<string> { a.ItemId, a.VariantKey, a.Finish.Name, a.Laid ? "laid" : "flat" };
            foreach (PaveColour c in a.Colours) parts.Add(c.Hex);
            foreach (IList<LayPt> l in a.LoopsMm) foreach (LayPt q in l) parts.Add(Math.Round(q.X, 1) + "," + Math.Round(q.Y, 1));
            a.Sig = PresPaving.Signature(parts);
            ObjectId top;
            if (tops != null && tops.TryGetValue(a.Handle, out top)) { a.TopId = top; a.TopKey = a.Handle; }
            return a;
        }
    }

    /// <summary>One species of the scene: its card, its placed instances, and the definition its
    /// Look lives in (and the library symbol it is copied from).</summary>
    public sealed class PresSceneSpecies
    {
        public PresSpecies Species = new PresSpecies();
        public List<PresInstance> Instances = new List<PresInstance>();
        public string DefinitionName = "";
        public ObjectId SourceDefinition = ObjectId.Null;
        /// <summary>The symbol's own width across, in block units.</summary>
        public double BlockDiameter;
    }

    /// <summary>One placed plant: its reference, the definition it stands on now, its turn and scale.</summary>
    public sealed class PresInstance
    {
        public ObjectId Id;
        public ObjectId Definition;
        public double Rotation;
        public double Scale = 1.0;
    }

    /// <summary>One loop of a hard area in model mm: its points, whether it is the outer one, and
    /// the runs of its points that were one curve.</summary>
    public sealed class PresLoop
    {
        public IList<LayPt> PtsMm = new List<LayPt>();
        public bool Outer;
        public List<int[]> Arcs = new List<int[]>();
    }
}
