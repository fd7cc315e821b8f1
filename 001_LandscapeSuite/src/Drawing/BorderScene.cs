using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

using LandscapeSuite.Core;
using LandscapeSuite.Core.Borders;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Data;

namespace LandscapeSuite.Drawing
{
    /// <summary>The drawing a borders session works over (doc\bordering-and-hatch C, G, H).
    /// Built at the start of the session, read only from then on.</summary>
    public static class BorderScene
    {
        /// <summary>The handle as hexadecimal text, which is how a record of the drawing's id is
        /// written in the border record; the one place it is turned.</summary>
        public static string IdOf(ObjectId id)
        {
            return id.Handle.ToString();
        }

        // How far, in mm, an area outside the selection may stand from a picked area's box
        // and still be read with it.
        private const double Near = 1.0;
        /// <summary>Everything a borders session works on, read once from the drawing.</summary>
        public sealed class Result
        {
            /// <summary>Picked hatches that were not hardscape; they bound nothing.</summary>
            public int NotHardscape;
            /// <summary>Picked hatches whose boundary could not be read.</summary>
            public int Unreadable;
            /// <summary>The areas, their holes and their curves, the drawing as it stands.</summary>
            public readonly List<PlanArea> Areas = new List<PlanArea>();
            /// <summary>What is known about each area and is not a point of it.</summary>
            public readonly List<DraftArea> Info = new List<DraftArea>();
            /// <summary>area id to the drawing's id, so a band can be told apart on apply.</summary>
            public readonly Dictionary<string, ObjectId> Ids =
                new Dictionary<string, ObjectId>(StringComparer.Ordinal);
            /// <summary>The look a band sat at when it was read (mm per drawing unit too).</summary>
            public readonly Dictionary<string, Look> Looks =
                new Dictionary<string, Look>(StringComparer.Ordinal);
            /// <summary>Areas already of this session: the selection hands one twice over.</summary>
            public readonly List<string> Selected = new List<string>();
            /// <summary>Every layout already on an area, first of a kind per area (doc\bordering-and-hatch):
            /// a new strip repeats a row here rather than being laid by the opener again.</summary>
            public readonly List<DraftLay> Placed = new List<DraftLay>();
            /// <summary>The border record each area carries, so a new strip hangs on it and not a new id.</summary>
            public readonly Dictionary<string, BorderRecord> Records =
                new Dictionary<string, BorderRecord>(StringComparer.Ordinal);
            /// <summary>Another area's record naming this one as its border (border id to area id),
            /// so a record like this is never taken for an area's own band.</summary>
            public readonly Dictionary<string, string> Pairs =
                new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>Another record's steps off this area's box (area id to the recorded key).</summary>
            public readonly Dictionary<string, string> Steps =
                new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>A band's own look, for a drawing (table-ui-and-modifications A):
        /// the pattern, the scale, the angle and the origin it was drawn with.</summary>
        public sealed class Look
        {
            /// <summary>The hatch pattern, as the reader gave it.</summary>
            public string Pattern;
            /// <summary>Degrees, as drawn.</summary>
            public double Angle;
            public LayPt Origin;
            public double Scale = 1.0;
            public double MmPerU = 1.0;
        }
        /// <summary>Read every boundary piece among the picked entities
        /// (doc\bordering-and-hatch C).</summary>
        public static Result Read(Transaction tr, Database db, IList<ObjectId> picked,
            double mmPerU, List<string> report)
        {
            return Read(tr, db, picked, mmPerU, report, null);
        }

        /// <summary>As <see cref="Read"/>, and every area the session drew itself: its shape, its
        /// marks and its desk facts were known when it was drawn, so the drawing is not opened
        /// again to learn them (table-ui-and-modifications A).</summary>
        public static Result Read(Transaction tr, Database db, IList<ObjectId> picked,
            double mmPerU, List<string> report, IList<LayPlacer.Target> fresh)
        {
            Result r = new Result();

            // Which of the project's items are hardscape. An area whose
            // item cannot be found, or whose categories could not be read, is taken as
            // hardscape.
            List<Category> cats = null;
            try { cats = Db.GetCategoriesFlat(); }
            catch (Exception db0) { Fault.Note("BorderScene.Read — the categories could not be read; every area is taken as hardscape", db0); }
            Dictionary<string, bool> known = new Dictionary<string, bool>(StringComparer.Ordinal);
            Func<string, bool> isHard = blockId =>
            {
                // With no categories, or no item id, the area is taken as hardscape rather than
                // dropped.
                if (cats == null || blockId == null) return true;
                bool hard;
                if (!known.TryGetValue(blockId, out hard))
                {
                    BlockDef b = null;
                    try { b = Db.BlockJobFirst(blockId); } catch { }
                    // Each item id is looked up once per read. An item that cannot be found is
                    // taken as hardscape, and the answer is cached either way.
                    known[blockId] = hard = b == null
                        || Core.Domain.Of(b, cats) == "hard";
                }
                return hard;
            };

            List<double[]> placed = new List<double[]>();
            foreach (LayPlacer.Target t in LayPlacer.Resolve(tr, db, picked, mmPerU, report))
            {
                // A band is the drawn border of another area, not an area of its own, so it is
                // left out before it can be counted as not hardscape.
                if (BorderDraw.IsBand(tr.GetObject(t.Id, OpenMode.ForRead))) continue;
                if (!isHard(t.BlockId)) { r.NotHardscape++; continue; }
                double[] box;
                if (Add(r, tr, t, mmPerU, out box))
                {
                    r.Selected.Add(IdOf(t.Id));
                    placed.Add(box);
                }
            }
            if (fresh != null)
                foreach (LayPlacer.Target t in fresh)
                {
                    // An area the session drew: its shape, its marks and its desk facts are known.
                    double[] box;
                    // Only a drawn area that carries a new handle can be keyed. It is keyed by
                    // that handle, because it has no drawing id yet.
                    if (t != null && t.NewHandle != null && AddNew(r, t, mmPerU, out box))
                    {
                        r.Selected.Add(t.NewHandle);
                        placed.Add(box);
                    }
                }
            // With nothing selected there is no box to measure nearness against and no record to
            // follow, so the drawing scan is skipped.
            if (r.Selected.Count == 0) return r;

            // Areas that are not in the selection: those a read record's layout names, and
            // plain areas whose box stands within reach of a picked one
            // (doc\table-through-colour-border#E).
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId> outsideIds = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
            foreach (var b in r.Records.Values)
                if (b.Lay != null)
                    foreach (string m in b.Lay.Areas)
                        if (!r.Ids.ContainsKey(m))
                        {
                            ObjectId id;
                            // A layout names its areas by handle text, so each name is parsed back
                            // as hexadecimal. A name that does not parse, or whose handle is gone
                            // or erased, is skipped, and each id is kept once.
                            if (long.TryParse(m, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var h)
                                && db.TryGetObjectId(new Handle(h), out id) && !id.IsErased && !outsideIds.Contains(id))
                                outsideIds.Add(id);
                        }
            List<ObjectId> outside = new List<ObjectId>();
            BlockTableRecord space = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            var chosen = new HashSet<ObjectId>(r.Ids.Values);
            foreach (ObjectId id in space)
            {
                // Only model-space hatches are scanned. One already read from the selection is
                // skipped, whether matched by its drawing id or by its handle text.
                if (id.ObjectClass.DxfName != "HATCH" || chosen.Contains(id)) continue;
                if (r.Ids.ContainsKey(IdOf(id))) continue;
                Hatch h = tr.GetObject(id, OpenMode.ForRead) as Hatch;
                if (h == null) continue;
                string family;
                int slot;
                // Only slot-0 hatches the placer can identify are candidates. Bands are skipped
                // here so that a neighbour's band never becomes an area of its own.
                if (!HatchPlacer.ReadHatchIdentity(h, out family, out slot)
                    || slot != 0 || BorderDraw.IsBand(h)) continue;
                // A hatch a read record names is taken as it stands.
                if (outsideIds.Contains(id))
                {
                    outside.Add(id);
                    continue;
                }
                Extents3d ext;
                if (!SafeExtents.TryGet(h, out ext)) continue;
                double x0 = ext.MinPoint.X * mmPerU, y0 = ext.MinPoint.Y * mmPerU,
                       x1 = ext.MaxPoint.X * mmPerU, y1 = ext.MaxPoint.Y * mmPerU;
                BorderRecord rec = BorderDraw.Read(tr, h);
                if (rec != null && rec.Plan != null && rec.Plan.Outer.Count > 2)
                    LayMath.Bounds(rec.Plan.Outer, out x0, out y0, out x1, out y1);
                // Its box, or its record's outer ring when it has one, must come within
                // Near of a picked area's box (doc\working-drawing-identity).
                if (placed.Exists(bx => x0 <= bx[2] + Near && bx[0] - Near <= x1
                                     && y0 <= bx[3] + Near && bx[1] - Near <= y1))
                    outside.Add(id);
            }
            if (outside.Count > 0)
                foreach (LayPlacer.Target t in LayPlacer.Resolve(tr, db, outside, mmPerU, null))
                    if (isHard(t.BlockId)) Add(r, tr, t, mmPerU, out _);
            return r;
        }

        /// <summary>Has the area been found this session — it is in the table
        /// (doc\bordering-and-hatch H). An area with no id counts as found.</summary>
        internal static bool Seen(Result r, string id)
        {
            // A null id counts as seen, so a caller never adds an area that has no key.
            return id == null || r.Ids.ContainsKey(id);
        }


        private static bool AddNew(Result r, LayPlacer.Target t, double mmPerU, out double[] box)
        {
            box = null;
            if (t.Loops == null || t.Loops.Count == 0) return false;
            string id = t.NewHandle;
            if (Seen(r, id)) return false;
            // The loop with the largest absolute area is taken as the outer ring and every other
            // loop becomes a hole. The sign is dropped so that winding does not matter, and on a
            // tie the first loop wins.
            int o = 0; double best = -1;
            for (int i = 0; i < t.Loops.Count; i++)
            {
                double a = System.Math.Abs(LayMath.Area(t.Loops[i]));
                if (a > best) { best = a; o = i; }
            }
            PlanArea p = new PlanArea(id, new List<LayPt>(t.Loops[o]));
            // Arc lists are matched to loops by index. A loop with no list, or one past the end,
            // gets an empty list so that holes and their arcs stay in step.
            Func<int, List<int[]>> arcs = i => (t.Arcs != null && i < t.Arcs.Count && t.Arcs[i] != null)
                ? t.Arcs[i] : new List<int[]>();
            p.Arcs.AddRange(arcs(o));
            for (int i = 0; i < t.Loops.Count; i++)
                if (i != o) { p.Holes.Add(new List<LayPt>(t.Loops[i])); p.HoleArcs.Add(arcs(i)); }
            r.Areas.Add(p);
            // A drawn area has no drawing id yet. The key is still set so that Seen reports it as
            // found and a second pass does not add it again.
            r.Ids[id] = ObjectId.Null;
            DraftArea info = new DraftArea
            { Id = id, Name = t.Name ?? "the new area", Key = LayPlacer.KeyOf(t),
                Laid = false, Floor = "" };
            LaySpec fs = (t.Facts != null) ? t.Facts.Spec : null;
            if (fs != null && fs.Joint == LayJoint.TwoLines)
            { info.Joint = "two"; info.Gap = fs.Gap; }
            r.Info.Add(info);
            r.Looks[id] = new Look
            {
                Pattern = t.H1Pattern,
                Scale = t.H1Scale,
                Angle = t.H1Angle,
                Origin = t.H1Origin,
                MmPerU = mmPerU
            };
            double x0, x1, y0, y1;
            LayMath.Bounds(p.Outer, out x0, out y0, out x1, out y1);
            box = new[] { x0, y0, x1, y1 };
            return true;
        }
        private static bool Add(Result r, Transaction tr, LayPlacer.Target t,
            double mmPerU, out double[] box)
        {
            box = null;
            // Add returns false for an area already seen, so the selection lists it only once.
            if (Seen(r, IdOf(t.Id))) return false;
            Hatch h = tr.GetObject(t.Id, OpenMode.ForRead) as Hatch;
            if (h == null) return false;

            var arcs = new List<List<int[]>>();
            List<IList<LayPt>> loops = LayHatch.Loops(h, mmPerU, arcs);
            // When the boundary cannot be read, the record's outer ring stands in. A ring needs at
            // least three points, or the hatch is counted as unreadable.
            if (loops == null || loops.Count == 0)
            {
                // A hatch whose boundary cannot be read falls back on its border record's
                // outer ring; with neither it is counted as unreadable.
                BorderRecord own = BorderDraw.Read(tr, h);
                if (own == null || own.Plan == null || own.Plan.Outer == null || own.Plan.Outer.Count < 3)
                {
                    r.Unreadable++;
                    return false;
                }
                loops = new List<IList<LayPt>>(new[] { own.Plan.Outer });
            }

            // The same rule as for drawn areas applies: the largest absolute area is the outer
            // ring.
            int o = 0; double best = -1;
            for (int i = 0; i < loops.Count; i++)
            {
                double a = System.Math.Abs(LayMath.Area(loops[i]));
                if (a > best) { best = a; o = i; }
            }

            string id = IdOf(t.Id);
            PlanArea p = new PlanArea(id, new List<LayPt>(loops[o]));
            for (int i = 0; i < loops.Count; i++)
                if (i != o)
                {
                    p.Holes.Add(new List<LayPt>(loops[i]));
                    p.HoleArcs.Add((i < arcs.Count && arcs[i] != null) ? arcs[i] : new List<int[]>());
                }
            if (o < arcs.Count)
                p.Arcs.AddRange(arcs[o]);

            // The area's own border record, if it has one: its plan replaces the shape read
            // from the hatch (doc\bordering-and-hatch E, H), and its layout, pairs and steps
            // join the session's.
            BorderRecord rec = BorderDraw.Read(tr, h);
            if (rec != null && rec.Plan != null && rec.Plan.Outer.Count > 2)
            {
                // The record's plan replaces the whole shape read from the hatch, holes and arcs
                // included. Its id is reset to this hatch's handle text.
                p = rec.Plan;
                p.Id = id;
                r.Records[id] = rec;
                if (rec.BorderId != null && rec.Lay != null
                    && !r.Placed.Exists(x => x.From == rec.BorderId))
                {
                    DraftLay t0 = rec.Lay.Clone();
                    t0.From = rec.BorderId;
                    t0.Added.Clear();
                    r.Placed.Add(t0);
                }
                // Pairs and steps keep the first value met for each key, so a later area's record
                // never overwrites one already read.
                foreach (var kv in rec.Pairs)
                    if (!r.Pairs.ContainsKey(kv.Key)) r.Pairs[kv.Key] = kv.Value;
                foreach (var kv in rec.Steps)
                    if (!r.Steps.ContainsKey(kv.Key)) r.Steps[kv.Key] = kv.Value;
            }

            r.Areas.Add(p);
            r.Ids[id] = t.Id;
            DraftArea info = new DraftArea { Id = id, Name = t.Name ?? "the area",
                Key = LayPlacer.KeyOf(t), Laid = t.Laid, Floor = t.Record != null ? (t.Record.Floor ?? "") : "" };
            // What the desk knows about the join and the gap: the record's, once the area
            // is laid (doc\rename-and-line-wiggle-not-shipped A), else the project's spec
            // (doc\bordering-and-hatch E). Others leave them null.
            LaySpec spec = (t.Laid && t.Record != null && t.Record.Spec != null)
                ? t.Record.Spec : (t.Facts != null ? t.Facts.Spec : null);
            if (spec != null && spec.Joint == LayJoint.TwoLines)
            {
                info.Joint = "two";
                info.Gap = spec.Gap;
            }
            r.Info.Add(info);
            // If the look cannot be read, the area still stands, but it has no entry in Looks.
            try
            {
                r.Looks[id] = new Look
                {
                    Pattern = h.PatternName,
                    Scale = h.PatternScale,
                    Angle = LayHatch.DrawnAngle(h),
                    Origin = new LayPt(h.Origin.X, h.Origin.Y),
                    MmPerU = mmPerU
                };
            }
            catch { /* a hatch whose look cannot be read is not offered for an edit */ }
            double x0, x1, y0, y1;
            LayMath.Bounds(p.Outer, out x0, out y0, out x1, out y1);
            box = new[] { x0, y0, x1, y1 };
            return true;
        }

        /// <summary>What may band: the hardscape items on the project's list, one row per
        /// variant that has a size (so a missing size is counted, never drawn at zero), each
        /// with the pattern the desk made that variant with, ordered by name
        /// (doc\digest&amp;readout-and-band-layer). The variant key is carried with the name
        /// (item-suffix).</summary>
        public static List<BorderItem> Items()
        {
            List<BorderItem> outs = new List<BorderItem>();
            try
            {
                List<Category> cats = Db.GetCategoriesFlat();
                Dictionary<string, List<string>> variantsOf = BandVariants();
                double factor = 1;
                try { factor = Core.ThumbnailService.HatchRenderMmPerUnit(); } catch { }
                List<BlockDef> landscape = new List<BlockDef>();
                foreach (string blockId in variantsOf.Keys)
                {
                    if (!Core.CountEngineProject.OnProject(blockId)) continue;
                    BlockDef b = Db.BlockJobFirst(blockId);
                    if (b != null) landscape.Add(b);
                }
                // The items are ordered by name without regard to case, and each item's variants
                // stay in the ordinal order set by BandVariants.
                foreach (BlockDef b in System.Linq.Enumerable.OrderBy(landscape, x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    if (Core.Domain.Of(b, cats) != "hard") continue;
                    List<string> keys;
                    if (!variantsOf.TryGetValue(b.Id, out keys)) continue;
                    foreach (string vk in keys)
                    {
                        double l, w;
                        string unit;
                        if (!Db.SizeOfVariant(b.Id, vk, out l, out w, out unit)) continue;
                        // A size of zero or less is skipped, so no band is ever drawn at zero.
                        // WhyNotBand reports the same case as having no size.
                        if (l <= 0 || w <= 0) continue;
                        BorderItem item = new BorderItem
                        {
                            BlockId = b.Id, VariantKey = vk,
                            Name = b.Name, Variant = HatchReplacer.VariantLabel(vk),
                            L = System.Math.Max(l, w), W = System.Math.Min(l, w)
                        };
                        double jm; bool cut, unit2;
                        Db.BorderFactsOf(b.Id, vk, item.L, out jm, out _, out cut, out unit2);
                        item.JointMax = jm;
                        item.CutToSize = cut;
                        item.HasCornerUnit = unit2;

                        try
                        {
                            // The slot-0 allocation is the item's fill; the first one with a
                            // pattern gives the hatch, its scale and its swatch
                            // (doc\single-source-of-truth C, F).
                            foreach (AllocatedHatch a in Db.GetBlockHatches(b.Id, vk))
                            {
                                if (a.Slot != 0 || string.IsNullOrEmpty(a.Pattern)) continue;
                                item.Hatch = a.Pattern;
                                // A scale of zero or less counts as 1 before it is multiplied by
                                // the render factor. If the factor cannot be read, it stays at 1.
                                item.HatchScale = (a.Scale > 0 ? a.Scale : 1.0) * factor;
                                item.Swatch = Swatch(a.Color);
                                break;
                            }
                        }
                        catch { }
                        outs.Add(item);
                    }
                }
            }
            catch (System.Exception db) { Fault.Note("BorderScene.Items — the project's items could not be read for borders", db); }
            return outs;
        }

        /// <summary>The variants each project item carries, keyed by the item's id: the
        /// project's declared list, then the variants the drawing has allocated
        /// (doc\single-source-of-truth D8), each list sorted.</summary>
        private static Dictionary<string, List<string>> BandVariants()
        {
            Dictionary<string, List<string>> outs = Db.GetDeclaredVariantsAll();
            Dictionary<string, List<string>> fromDrawing = null;
            try { fromDrawing = Db.GetAllocatedVariantsAll(); }
            catch (Exception db) { Fault.Note("BorderScene.Items — the project's allocated variants were not read; the declared ones stand", db); }
            if (fromDrawing != null)
                foreach (var kv in fromDrawing)
                {
                    List<string> list;
                    // Variants allocated in the drawing are added to the declared ones without
                    // duplicates. An item known only from the drawing gets its own list.
                    if (!outs.TryGetValue(kv.Key, out list)) outs[kv.Key] = list = new List<string>();
                    foreach (string vk in kv.Value)
                        if (!list.Contains(vk)) list.Add(vk);
                }
            foreach (List<string> keys in outs.Values)
                keys.Sort(StringComparer.Ordinal);
            return outs;
        }

        /// <summary>Why this variant cannot take a band, as words (item-suffix), rather
        /// than failing the command.</summary>
        public static string WhyNotBand(string blockId, string variantKey, out bool noSize)
        {
            noSize = false;
            try
            {
                BlockDef b = string.IsNullOrEmpty(blockId) ? null : Db.BlockJobFirst(blockId);
                if (b == null) return "its item is not found on this project";
                if (!Core.CountEngineProject.OnProject(b.Id))
                    return b.Name + " is not on this project's list (Project Items ▸ Add it first)";
                if (Core.Domain.Of(b, Db.GetCategoriesFlat()) != "hard")
                    return b.Name + " is not a hardscape item";
                List<string> keys;
                // A null variant key is matched as an empty key.
                if (!BandVariants().TryGetValue(b.Id, out keys) || !keys.Contains(variantKey ?? ""))
                    return "it is not one of " + b.Name + "'s variants on this project";
                double l, w;
                string unit;
                if (!Db.SizeOfVariant(b.Id, variantKey, out l, out w, out unit) || l <= 0 || w <= 0)
                {
                    noSize = true;
                    return "it has no size";
                }
                // Every check has passed, so Items would have listed this variant. Only a list
                // read earlier can be missing it.
                return "the list was read before it was made: pick it again";
            }
            catch (Exception db) { Fault.Note("BorderScene.WhyNotBand — the reason was not read", db); return "it could not be read (the fault log has why)"; }
        }

        /// <summary>An allocated hatch's fill colour as the panel paints it (#RRGGBB), or
        /// null: the same two forms the digest reads, a 24-bit code or an index.</summary>
        private static string Swatch(string c)
        {
            if (string.IsNullOrWhiteSpace(c)) return null;
            c = c.Trim();
            // Text that starts with # and has six more characters is passed through as given.
            if (c.StartsWith("#") && c.Length == 7) return c;
            short idx;
            // Only colour indexes 1 to 255 are turned into a colour. Anything else gives no
            // swatch.
            if (!short.TryParse(c, out idx) || idx <= 0 || idx >= 256)
            {
                return null;
            }
            try
            {
                System.Drawing.Color cv = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, idx).ColorValue;
                // The colour is written as two upper-case hex digits per channel. For example, red
                // 255, green 0, blue 0 gives #FF0000.
                return "#" + cv.R.ToString("X2") + cv.G.ToString("X2") + cv.B.ToString("X2");
            }
            catch { return null; }
        }
    }
}
