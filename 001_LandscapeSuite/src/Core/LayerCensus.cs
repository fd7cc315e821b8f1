/*
 * Builds a per-layer census of a drawing inside a caller's transaction. It reads the layer
 * settings, the current layer, millimetres per unit, the plot denominator and the paper-space
 * layouts, then makes one pass over every layout block's entities. Each entity is filed under its
 * layer by id, which adds to the layer's count, its finest hatch spacing and text height in
 * millimetres, the styles and linetypes it uses, and either a tag count or a tally of item keys by
 * domain and kind. Snapshot wraps Read in its own transaction and stores the result, and Noun and
 * Words turn a layer's tallies into a short phrase.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace LandscapeSuite.Core
{
    public static class LayerCensus
    {
        /// <summary>
        /// Cap on the pattern definition lines read from one hatch.
        /// </summary>
        internal const int MaxPatternLinesRead = 64;

        /// <summary>
        /// Returns a census with only Path set when db or tr is null. A layer whose record cannot
        /// be opened is left out, and entities on it are then skipped entirely.
        /// </summary>
        public static DrawingLayers Read(Database db, Transaction tr, string path)
        {
            DrawingLayers d = new DrawingLayers { Path = path ?? "" };
            if (db == null || tr == null) return d;
            // The filing follows the layer's id, not its name — two layers
            // sharing a name stay two rows and file their things apart.
            Dictionary<ObjectId, LayerFact> byId =
                new Dictionary<ObjectId, LayerFact>();
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                LayerTableRecord lt;
                try { lt = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord; } catch { continue; }
                if (lt == null) continue;
                LayerFact f = new LayerFact
                {
                    Name = lt.Name ?? "",
                    Color = LayerState.ColorText(lt.Color),
                    Weight = LayerState.WeightText((int)lt.LineWeight),
                    Plot = lt.IsPlottable,
                    Off = lt.IsOff,
                    Frozen = lt.IsFrozen,
                    Locked = lt.IsLocked,
                    // IsDependent, or a '|' in the name: a prefixed name still
                    // says the layer came from a reference.
                    Xref = lt.IsDependent || (lt.Name ?? "").IndexOf('|') >= 0
                };
                // The layer's linetype name is kept so that an entity set to ByLayer can be
                // resolved to it in WearsOf; it stays at its default when the record cannot be
                // read.
                try { if (!lt.LinetypeObjectId.IsNull) { LinetypeTableRecord lr = tr.GetObject(lt.LinetypeObjectId, OpenMode.ForRead) as LinetypeTableRecord; if (lr != null) f.Linetype = lr.Name ?? ""; } } catch { }
                try { f.Description = (lt.Description ?? "").Trim(); } catch { }
                byId[id] = f; d.Layers.Add(f);
            }
            try
            {
                LayerTableRecord cur = tr.GetObject(db.Clayer, OpenMode.ForRead) as LayerTableRecord;
                if (cur != null) d.Current = cur.Name;
            }
            catch { }
            // The drawing's own unit, read before anything in the tally uses it.
            double universal = 1.0;
            // Any failure, or a value at or below 1e-12, falls back to 1, so hatch spacings and
            // text heights are then reported in drawing units.
            try { universal = ThumbnailService.MmPerUnitOf(db); } catch { universal = 1.0; }
            if (universal <= 1e-12) universal = 1.0;
            d.MmPerUnit = universal;
            // The plot denominator; 0 when it cannot be read.
            try
            {
                d.Den = Ink.PlotDenominatorOf(db, out _);
            }
            catch { d.Den = 0; }

            // Only the paper spaces are filed as layouts; model space is skipped.
            try
            {
                foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
                {
                    try
                    {
                        Layout l = tr.GetObject(e.Value, OpenMode.ForRead) as Layout;
                        if (l == null || l.ModelType) continue;
                        d.Layouts.Add(new LayoutFact
                        {
                            Name = l.LayoutName ?? e.Key,
                            StyleSheet = l.CurrentStyleSheet ?? "",
                            PlotStyles = l.PlotPlotStyles,
                            Transparency = l.PlotTransparency
                        });
                    }
                    catch { }
                }
            }
            catch { }

            // One pass over every layout block, not one per sheet.
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            // Style names by object id, shared by every entity in this read so each style record
            // is opened at most once.
            Dictionary<ObjectId, string> names = new Dictionary<ObjectId, string>();
            d.StylesRead = true;
            foreach (ObjectId id in bt)
            {
                BlockTableRecord br; try { br = tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord; } catch { continue; }
                // IsLayout holds for model space too, so model-space entities are tallied; only
                // entities placed directly in a layout are visited, not those inside inserted
                // block definitions.
                if (br == null || !br.IsLayout) continue;
                LayoutFact net = null;
                // Finds the paper-space layout fact with the same name, ignoring case. Model space
                // and unmatched names leave net null, so their tables add to no layout.
                try
                {
                    Layout l = tr.GetObject(br.LayoutId, OpenMode.ForRead) as Layout;
                    if (l != null && !l.ModelType)
                        foreach (LayoutFact k in d.Layouts)
                            if (string.Equals(k.Name, l.LayoutName, StringComparison.OrdinalIgnoreCase)) { net = k; break; }
                }
                catch { net = null; }
                foreach (ObjectId entId in br)
                {
                    Entity e; try { e = tr.GetObject(entId, OpenMode.ForRead) as Entity; } catch { continue; }
                    if (e == null) continue;
                    // Counted before the layer lookup, so a stamped table with a colour look
                    // counts toward its sheet even when its layer was skipped.
                    if (net != null && e is Table)
                    {
                        try
                        {
                            TableInserter.Stamped s = TableInserter.ReadStamp((Table)e);
                            if (s != null && s.Look != null && s.Look.Colour != LandscapeSuite.Core.Tables.TableColour.Off) net.ColourTables++;
                        } catch { }
                    }
                    LayerFact f;
                    if (!byId.TryGetValue(e.LayerId, out f)) continue;
                    f.Things++;
                    ReadsOf(e, f, universal);
                    WearsOf(e, f, tr, names);
                    // Tagged entities count only as tags and are never tallied as items, even when
                    // they carry an item key.
                    if (IsTag(e)) { f.Tags++; continue; }
                    string key = null;
                    try { key = CountEngine.ItemKeyFromXData(e); } catch { key = null; }
                    if (string.IsNullOrEmpty(key)) continue;
                    // Hatches are Areas, block references are Symbols, and any other keyed entity
                    // is a Run.
                    string kind = e is Hatch ? "Areas" : e is BlockReference ? "Symbols" : "Runs";
                    int n0; f.Items.TryGetValue(key, out n0); f.Items[key] = n0 + 1;
                    // The domain is fixed by the first entity seen with this key on this layer; an
                    // empty domain is kept when the lookup fails.
                    if (!f.ItemKind.ContainsKey(key))
                    {
                        string dom = "";
                        try { dom = TagLayers.DomainOf(key); } catch { dom = ""; }
                        f.ItemKind[key] = dom + "|" + kind;
                    }
                    // Later entities reuse that first domain but keep their own kind. Example: key
                    // K first seen on a Softscape block gives Softscape|Symbols, and a hatch with
                    // K then adds one to Softscape|Areas.
                    string bk = f.ItemKind[key].Split('|')[0] + "|" + kind;
                    int n1; f.ByKind.TryGetValue(bk, out n1); f.ByKind[bk] = n1 + 1;
                }
            }
            return d;
        }

        /// <summary>
        /// Fold a drawing's census into the shared store. Never writes the
        /// drawing.
        /// </summary>
        public static void Snapshot(Database db, string path)
        {
            // Returns at once for a null database or an empty path; any failure in reading or
            // saving is caught and noted rather than thrown.
            if (db == null || string.IsNullOrEmpty(path)) return;
            try
            {
                DrawingLayers d;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    d = Read(db, tr, path);
                    tr.Commit();
                }
                Db.SaveLayerFacts(d);
            }
            catch (System.Exception ex) { Fault.Note("LayerCensus.Snapshot — " + Path.GetFileName(path) + "'s layers keep their last snapshot", ex); }
        }

        private static void ReadsOf(Entity e, LayerFact f, double mmPerUnit)
        {
            try
            {
                Hatch h = e as Hatch;
                if (h != null)
                {
                    // A hatch's ground is its pattern's finest line spacing.
                    if (h.IsGradient || h.IsSolidFill) return;
                    // Only the first MaxPatternLinesRead pattern lines are examined, and the
                    // finest positive spacing among them becomes the hatch's spacing.
                    double spacing = 0; int n = Math.Min(h.NumberOfPatternDefinitions, MaxPatternLinesRead);
                    for (int i = 0; i < n; i++)
                    {
                        PatternDefinition p = h.GetPatternDefinitionAt(i);
                        double s = PenMath.LineSpacing(p.Angle, p.OffsetX, p.OffsetY);
                        // Spacings at or below 1e-9 are ignored, so a pattern made only of such
                        // lines reports nothing.
                        if (s > 1e-9 && (spacing <= 0 || s < spacing)) spacing = s;
                    }
                    if (spacing <= 0) return;
                    double ground = spacing * mmPerUnit;
                    // The layer keeps its finest hatch along with that hatch's pattern, type,
                    // scale and angle. Example: a spacing of 0.25 units at 25.4 mm per unit gives
                    // 6.35 mm, which replaces a stored 10 mm.
                    if (f.HatchGroundMm <= 0 || ground < f.HatchGroundMm)
                    {
                        f.HatchGroundMm = ground;
                        f.HatchPattern = h.PatternName ?? ""; f.HatchType = (int)h.PatternType;
                        f.HatchScale = h.PatternScale; f.HatchAngle = h.PatternAngle;
                    }
                    return;
                }
                double th = 0;
                DBText t = e as DBText; if (t != null) th = t.Height;
                MText m = e as MText; if (m != null) th = m.TextHeight;
                // The layer keeps its smallest text height in millimetres; MText supplies
                // TextHeight and plain text supplies Height.
                if (th > 1e-9)
                {
                    double mm = th * mmPerUnit;
                    if (f.TextGroundMm <= 0 || mm < f.TextGroundMm) f.TextGroundMm = mm;
                }
            }
            catch { }
        }

        private static void WearsOf(Entity e, LayerFact f, Transaction tr, Dictionary<ObjectId, string> names)
        {
            try
            {
                string key = null;
                // Only text, dimensions, leaders and tables name a style; every other entity adds
                // at most a linetype.
                if (e is DBText) key = AnnoWear.Key("Text", ((DBText)e).TextStyleName);
                else if (e is MText) key = AnnoWear.Key("Text", ((MText)e).TextStyleName);
                else if (e is Dimension) key = AnnoWear.Key("Dimension", ((Dimension)e).DimensionStyleName);
                else if (e is MLeader) key = AnnoWear.Key("Leader", StyleName(((MLeader)e).MLeaderStyle, tr, names));
                else if (e is Table) key = AnnoWear.Key("Table", StyleName(((Table)e).TableStyle, tr, names));
                if (key != null && !key.EndsWith("|", StringComparison.Ordinal)) Bump(f.Styles, key);

                string lt = (e.Linetype ?? "").Trim();
                // ByLayer resolves to the layer's own linetype; ByBlock, Continuous and an empty
                // name are not counted.
                if (string.Equals(lt, "ByLayer", StringComparison.OrdinalIgnoreCase)) lt = (f.Linetype ?? "").Trim();
                if (lt.Length > 0 && !string.Equals(lt, "ByBlock", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(lt, "Continuous", StringComparison.OrdinalIgnoreCase)) Bump(f.Styles, AnnoWear.Key("Linetype", lt));
            }
            catch { }
        }

        private static string StyleName(ObjectId id, Transaction tr, Dictionary<ObjectId, string> names)
        {
            // A null id returns an empty name without caching it; a failed or unrecognised lookup
            // caches an empty name so it is not retried.
            if (id.IsNull) return "";
            string s;
            if (names.TryGetValue(id, out s)) return s;
            s = "";
            try
            {
                DBObject o = tr.GetObject(id, OpenMode.ForRead);
                MLeaderStyle ls = o as MLeaderStyle; if (ls != null) s = ls.Name ?? "";
                TableStyle tsy = o as TableStyle; if (tsy != null) s = tsy.Name ?? "";
            }
            catch { s = ""; }
            names[id] = s;
            return s;
        }

        private static void Bump(Dictionary<string, int> d, string key) { int n; d.TryGetValue(key, out n); d[key] = n + 1; }

        /// <summary>
        /// True when the entity carries extended data under any name in TagApps; an app whose
        /// lookup throws is passed over.
        /// </summary>
        private static bool IsTag(Entity e)
        {
            foreach (string app in TagApps)
            {
                try { using (ResultBuffer rb = ((DBObject)e).GetXDataForApplication(app)) { if (rb != null) return true; } }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Picks the noun for a domain|kind pair, singular only when n is 1, so 0 reads as plural.
        /// Unknown pairs fall back on the kind alone, and an unknown kind reads as symbols.
        /// </summary>
        public static string Noun(string domain, string kind, int n)
        {
            bool one = n == 1;
            switch ((domain ?? "") + "|" + (kind ?? ""))
            {
                case "Softscape|Symbols":  return one ? "plant" : "plants";
                case "Softscape|Areas":    return one ? "bed or area" : "beds and areas";
                case "Softscape|Runs":     return one ? "hedge run" : "hedge runs";
                case "Hardscape|Areas":    return one ? "paved area" : "paved areas";
                case "Hardscape|Runs":     return one ? "run" : "runs";
                case "Hardscape|Symbols":  return one ? "piece" : "pieces";
                case "Lighting|Symbols":   return one ? "fitting" : "fittings";
                case "Lighting|Runs":      return one ? "strip" : "strips";
                case "Furniture|Symbols":  return one ? "piece of furniture" : "pieces of furniture";
                default:
                    if (kind == "Areas")    return one ? "area" : "areas";
                    if (kind == "Runs")     return one ? "run" : "runs";
                    return one ? "symbol" : "symbols";
            }
        }

        /// <summary>
        /// The layer-dialog cell form: "3 plants · 1 bed or area".
        /// </summary>
        public static string Words(LayerFact f)
        {
            if (f == null || f.Things == 0) return "nothing now";
            List<string> parts = new List<string>();
            // The largest tallies come first; OrderBy is stable, so ties keep the dictionary's
            // order.
            foreach (KeyValuePair<string, int> kv in
                     from x in f.ByKind orderby x.Value descending select x)
            {
                string[] bits = kv.Key.Split('|');
                parts.Add(kv.Value.ToString(CultureInfo.InvariantCulture) + " " +
                          Noun(bits[0], bits.Length > 1 ? bits[1] : "", kv.Value));
            }
            int species = f.Items.Count;
            // Distinct item keys are listed only when there are two or more. They are called
            // species when every key's domain is Softscape, and items otherwise.
            if (species > 1)
            {
                bool planty = f.ItemKind.Values.All(v => v.StartsWith("Softscape|", StringComparison.Ordinal));
                parts.Add(species + (planty ? " species" : " items"));
            }
            if (f.Tags > 0) parts.Add(f.Tags + (f.Tags == 1 ? " tag" : " tags"));
            // Whatever is neither billed nor a tag is reported as things, or as other things once
            // something is listed. Example: with Things 5, Billed 4, Tags 0 and two keys, the
            // result is "3 plants · 1 bed or area · 2 species · 1 other thing".
            int raw = f.Things - f.Billed - f.Tags;
            if (raw > 0) parts.Add(raw + (parts.Count == 0 ? (raw == 1 ? " thing" : " things")
                                                           : (raw == 1 ? " other thing" : " other things")));
            return string.Join(" · ", parts.ToArray());
        }

        private static readonly string[] TagApps = { "LS_CALLOUT", "LSUITE_ANNO" };

    }
}
