using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// One list of types per item, the count already drawn per type, and the facts a picked
    /// type needs before it is placed.
    /// </summary>
    public partial class SuitePalette
    {
        // ───────── one list of types ─────────

        /// <summary>The types an item pulls out: per cone for a light; per size for furniture.</summary>
        private System.Collections.Generic.List<LandscapeSuite.Core.Placing.PlacingType> PieceTypesOf(BlockDef b, object ctx, List<CountRow> rows)
        {
            var o = new System.Collections.Generic.List<LandscapeSuite.Core.Placing.PlacingType>();
            string domain = DomainOfDef(b);
            if (domain == "light")
            {
                // A light that is really a line goes through Place Along.
                if (LandscapeSuite.Core.Domain.IsLinearLight(b, _cats)) return o;
                var vars = Db.GetLightVariants(b.Id) ?? new List<LightVariant>();
                var off2 = Db.HiddenLightCodes(b.Id);
                // Hidden cones are filtered here. Null entries are also dropped, so the list built
                // below never touches a null variant.
                var shown = vars.Where(v =>
                {
                    if (v == null) return false;
                    return !off2.Contains(v.Id);
                }).ToList();
                if (vars.Count == 0)
                    // No cones: one type for the light itself.
                    o.Add(new LandscapeSuite.Core.Placing.PlacingType { ItemId = b.Id, Name = b.Name, Size = "", Domain = domain,
                        Code = CodeOf(ctx, b.Id, ""),
                        Placed = PlacedOfKey(rows, b, null),
                        Piece = new PieceFacts { Kind = "light" } });
                foreach (var v in shown)
                    o.Add(new LandscapeSuite.Core.Placing.PlacingType { ItemId = b.Id, Name = b.Name, Size = (v.Code ?? "").Trim(), Domain = domain,
                        Code = CodeOf(ctx, b.Id, CountEngine.VariantSlug(CountEngine.LightVariantKey(v))),
                        Placed = PlacedOfKey(rows, b, (v.Code ?? "").Trim()),
                        Piece = new PieceFacts { Kind = "light", VariantId = v.Id, ArticleCode = v.Code } });
                return o;
            }
            if (domain == "furn")
            {
                var sizes = Db.GetBlockSizes(b.Id) ?? new List<BlockSize>();
                try
                {
                    // If the hidden sizes cannot be read, the full size list is kept, so every
                    // size is offered rather than none.
                    sizes = LandscapeSuite.Core.FurnitureList.Offered(sizes, Db.FurnitureSizesOff(b.Id));
                }
                catch (Exception ex) { Fault.Note("SuitePalette.PieceTypesOf — the sizes taken off were not read", ex); }
                foreach (var z in sizes)
                {
                    // Null sizes are skipped so that one bad row does not drop the whole item.
                    if (z == null) continue;
                    string sizeWords = SizeWords(z);
                    string key = FurnitureSizes.KeyOf(z);
                    string sizeCode = CodeOf(ctx, b.Id, key);
                    if (string.IsNullOrEmpty(sizeCode)) sizeCode = CodeOf(ctx, b.Id, FurnitureSizes.LabelOf(z));
                    o.Add(new LandscapeSuite.Core.Placing.PlacingType { ItemId = b.Id, Name = b.Name, Size = sizeWords, Domain = domain,
                        SizeSaid = FurnitureSizes.Said(z),
                        OrderCode = (z.Code ?? "").Trim(),
                        // The size's own code first, then the code under the size's label.
                        Code = sizeCode,
                        Placed = PlacedOfKey(rows, b, FurnitureSizes.LabelOf(z), (z.Finish ?? "").Trim()),
                        Piece = new PieceFacts { Kind = "furn", SizeId = z.Id,
                            // The shelf the item really sits on, walked from its Category.
                            Shelf = ShelfNameOf(b) } });
                }
            }
            return o;
        }

        /// <summary>The size words as they read: the size's title, with its finish added when the
        /// title does not already hold it.</summary>
        private static string SizeWords(BlockSize z)
        {
            string t = FurnitureSizes.Title(z);
            string f = (z.Finish ?? "").Trim();
            // The finish is added only when the title does not already contain it, ignoring case.
            // For example, "Bench 1800 Oak" with finish "oak" stays as it is, while "Bench 1800"
            // with finish "Oak" becomes "Bench 1800 Oak".
            if (f.Length > 0 && t.IndexOf(f, StringComparison.OrdinalIgnoreCase) < 0) t = t + " " + f;
            return t;
        }

        /// <summary>A type's code by the same rule the stamp point and the Count use: a multi-size or multi-light
        /// item's own code rows, or the single size's code, else the item's primary.</summary>
        internal static string TypeCode(object ctx, string itemId, string size)
        {
            if (ctx == null || string.IsNullOrEmpty(itemId)) return "";
            try
            {
                var vars = Db.GetLightVariants(itemId) ?? new List<LightVariant>();
                var sizes = Db.GetBlockSizes(itemId) ?? new List<BlockSize>();
                // A count of one means at most one variant and at most one size that are not null.
                // Null entries are not counted, so a list holding one real entry and a null is
                // still single.
                bool single = vars.Count(v => v != null) < 2 && sizes.Count(z => z != null) < 2;
                // The primary-code fallback is allowed only for a single item or an empty size. A
                // named size of a multi-size item gets "" rather than the item's primary code.
                return LandscapeSuite.Core.Types.TypeCodes.CodeFor(
                    LandscapeSuite.Core.Types.TypeCodes.KeysFor(size, vars, sizes),
                    slug => CalloutPlacer.ResolveJobCodeExact(ctx, itemId, slug),
                    single || string.IsNullOrWhiteSpace(size),
                    () => CalloutPlacer.ResolveJobCode(ctx, itemId, null)) ?? "";
            }
            catch (Exception ex) { Fault.Note("SuitePalette.TypeCode — the type's code was not read", ex); return ""; }
        }

        private static string CodeOf(object ctx, string itemId, string slug)
        {
            if (ctx == null) return "";
            try
            {
                string c = CalloutPlacer.ResolveJobCodeExact(ctx, itemId, slug);
                // The item's primary code is used only for the empty slug. A named variant with no
                // exact code row stays empty, so a variant never shows another variant's code.
                if (c == null) c = string.IsNullOrEmpty(slug) ? CalloutPlacer.ResolveJobCode(ctx, itemId, null) : null;
                return c ?? "";
            }
            catch { return ""; }
        }

        /// <summary>How many pieces are already drawn for ONE type — the rows Count would show for
        /// it.</summary>
        private static double PlacedOfKey(List<CountRow> rows, BlockDef b, string seg, string finish = null)
        {
            if (rows == null) return 0;
            double q = 0;
            foreach (var r in rows)
            {
                // Only registered rows for this item count. Unregistered rows never add to the
                // drawn amount.
                if (r == null || !r.Registered || !CountEngine.RowIs(r, b)) continue;
                // One size of several: the row must carry that size, and the finish too when one is
                // given: the same size in two finishes is two different rows on the count.
                if (!string.IsNullOrEmpty(seg))
                {
                    // The variant key holds several parts joined by one separator, so the size and
                    // the finish are each matched against any part, ignoring case, rather than
                    // against the whole key.
                    var have = (CountEngine.VariantKey(r.Variant) ?? "").Split('\u0001');
                    if (!have.Any(x => string.Equals(x ?? "", seg ?? "", StringComparison.OrdinalIgnoreCase))) continue;
                    // A finish is checked only when one is given, so a size with no finish counts
                    // every finish of that size together.
                    if (!string.IsNullOrEmpty(finish) && !have.Any(x => string.Equals(x ?? "", finish, StringComparison.OrdinalIgnoreCase))) continue;
                }
                q += r.Qty;
            }
            return q;
        }

        // ───────── one picked type: the pieces it knows, per placing ─────────

        /// <summary>The type read off the catalogue again, with the facts its placing needs.</summary>
        internal LandscapeSuite.Core.Placing.PlacingType ResolvePiece(LandscapeSuite.Core.Placing.PlacingType t)
        {
            // With no item or no piece facts, the type is passed back unchanged, so callers can
            // always use the result.
            if (t == null || t.Piece == null || string.IsNullOrEmpty(t.ItemId)) return t;
            BlockDef def = null;
            try { def = Db.BlockJobFirst(t.ItemId); }
            catch (Exception ex) { Fault.Note("SuitePalette.ResolvePiece — the item was not read", ex); }
            // If the item is missing from the project, the old type goes back as it was and is not
            // re-read. The caller still holds a usable type, and the log says why.
            if (def == null) { Log("place › " + (t.Name ?? "this item") + " is not on the project's list, or its copy is missing."); return t; }

            var was = t.Piece;
            var r = new LandscapeSuite.Core.Placing.PlacingType { ItemId = t.ItemId, Name = def.Name ?? t.Name, Size = t.Size ?? "", Code = t.Code, Placed = t.Placed,
                Domain = t.Domain, SizeSaid = t.SizeSaid, OrderCode = t.OrderCode, Layer = t.Piece.IsLight ? LightLayerOf(def) : LayerFor(def) };
            if (t.Piece.IsLight) ResolveLight(def, was, r);
            else ResolveFurn(def, was, r);
            return r;
        }

        /// <summary>The light's drawn layer: the Category's mapped Symbols layer, else L-LITE.</summary>
        private string LightLayerOf(BlockDef def)
        {
            // L-LITE stands both when no mapping exists and when the lookup throws.
            string roadLayer = "L-LITE";
            try
            {
                roadLayer = LayerState.MappedLayerOr(def, _cats, "Symbols", "L-LITE");
            }
            catch { }
            return roadLayer;
        }

        private void ResolveLight(BlockDef def, PieceFacts was, LandscapeSuite.Core.Placing.PlacingType r)
        {
            var f = new PieceFacts { Kind = "light", VariantId = was.VariantId, ArticleCode = was.ArticleCode };
            r.Piece = f;
            LightVariant v = null;
            // A variant id that no longer exists leaves v null, so the piece falls back to the
            // item's own mark and gets no beam.
            if (!string.IsNullOrEmpty(f.VariantId))
                try { v = (Db.GetLightVariants(def.Id) ?? new List<LightVariant>()).FirstOrDefault(x => x.Id == f.VariantId); }
                catch (Exception ex) { Fault.Note("SuitePalette.ResolveLight — the code was not read", ex); }

            // The code's own mark, if one is chosen; else the item's own. A hatch or line mark is skipped.
            LandscapeSuite.Data.CategorySymbol sym = null;
            try
            {
                if (v != null)
                {
                    string markId = Db.LightMarkOf(v.Id);
                    if (!string.IsNullOrEmpty(markId)) sym = Db.LightMarkSymbol(markId);
                }
                else
                {
                    string sid = def.SymbolId;
                    var job = Db.BlockJobFirst(def.Id);
                    // The project copy's symbol wins over the catalogue definition's symbol when
                    // it has one.
                    if (job != null && !string.IsNullOrEmpty(job.SymbolId)) sid = job.SymbolId;
                    if (!string.IsNullOrEmpty(sid)) sym = Db.LightMarkSymbol(sid);
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.ResolveLight — the mark was not read", ex); }
            // A hatch or line mark is dropped, which sets NeedsSymbol so the user is asked to
            // choose a point mark instead.
            if (sym != null && (sym.IsHatch || sym.IsLinear)) sym = null;   // a light is not a surface or a line
            r.NeedsSymbol = sym == null;
            r.SymbolName = sym == null ? null : sym.Name;

            // The cone's layer, named after the item's Category.
            string catDisplayName = "";
            try { catDisplayName = CatNameOf(def) ?? ""; } catch { }
            f.BeamLayer = BeamLayers.NameFor(catDisplayName);
            if (v != null)
            {
                // The per-code column first, then the code's own default angle.
                double a = 0, d = 0;
                try { a = Db.GetBeamAngle(v.Id); d = Db.GetBeamThrow(v.Id); }
                catch (Exception ex) { Fault.Note("SuitePalette.ResolveLight — the cone was not read", ex); }
                // A positive per-code angle wins. Zero or a failed read falls back to the
                // variant's own default angle.
                f.BeamDeg = a > 0 ? a : BeamAngleOf(v);
                // There is no default throw. Without a positive throw the cone is never drawn, and
                // the spacing is left to the user.
                f.ThrowMm = d > 0 ? d : 0;

                bool on = true;
                // ConeOn means "draw a cone here": only with cones switched on and a beam to draw.
                try { on = BeamLayers.DrawOn; } catch { }
                // All three conditions must hold for a cone: the switch is on, the angle is above
                // 0 and the throw is above 0. The switch defaults to on if reading it fails.
                f.ConeOn = on && f.BeamDeg > 0 && f.ThrowMm > 0;
                if (!(f.ThrowMm > 0)) f.BeamWhy = "No throw on " + (v.Code ?? "this code") + "'s Code card: the spacing is yours. Its cone cells set it.";
                else if (!on) f.BeamWhy = "Draw Cones is off for this project: the pools set the spacing, no cone is drawn.";
            }
            else f.BeamWhy = "No code: no beam to space by. The spacing is yours.";

            if (sym != null)
            {
                // The light's symbol block carries the variant's code and label. Pattern and
                // finish are set empty so that no furniture words leak onto it.
                r.SymDef = new BlockDef { Id = def.Id, CategoryId = def.CategoryId, Name = "LS_P_*",
                    SourceRelPath = sym.SourceRelPath, Units = sym.Units, IsDynamic = sym.IsDynamic,
                    Attrs = def.Attrs, PlacementSize = v != null ? v.Code : null,
                    PlacementApp = v != null ? v.Label ?? "" : null, PlacementPattern = "", PlacementFinish = "",
                    PlacementLightVariantId = v != null ? v.Id : null, SymbolId = sym.Id };
            }
        }

        private void ResolveFurn(BlockDef def, PieceFacts was, LandscapeSuite.Core.Placing.PlacingType r)
        {
            var f = new PieceFacts { Kind = "furn", SizeId = was.SizeId };
            r.Piece = f;
            // The shelf the item sits on, walked up its Category's parents; a tree shelf on the way
            // marks the piece as tree-hosted.
            try
            {
                var flat = Db.GetCategoriesFlat();
                string cid = def.CategoryId;
                // The walk stops after 8 levels, so a Category loop cannot spin forever. It also
                // stops at the first tree shelf found.
                for (int d = 0; d < 8 && !string.IsNullOrEmpty(cid); d++)
                {
                    var cat = flat.FirstOrDefault(x => x.Id == cid);
                    if (cat == null) break;
                    // The shelf is the nearest Category name. A tree shelf further up only sets
                    // TreeHosted and does not replace the shelf.
                    if (f.Shelf == null) f.Shelf = cat.Name ?? "";
                    if (LandscapeSuite.Core.Placing.TreeGrilles.IsTreeShelf(cat.Name)) { f.TreeHosted = true; break; }
                    cid = cat.ParentId;
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.ResolveFurn — the shelf was not read (Round These Trees is not offered)", ex); }
            BlockSize size = null;
            if (!string.IsNullOrEmpty(f.SizeId))
                try { size = (Db.GetBlockSizes(def.Id) ?? new List<BlockSize>()).FirstOrDefault(z => z.Id == f.SizeId); }
                catch (Exception ex) { Fault.Note("SuitePalette.ResolveFurn — the size was not read", ex); }
            // What the size provides, per word, with the shelf deciding the word when the table
            // says nothing.
            if (size != null)
            {
                try
                {
                    var pv = LandscapeSuite.Core.Types.Provides.Of(size.Capacity, LandscapeSuite.Core.FurnitureShapes.SeatsOf(size), f.Shelf);
                    // ProvidesPer and ProvidesWord stay unset unless the size provides something,
                    // so For N is not offered for it.
                    if (pv.Any) { f.ProvidesPer = pv.Per; f.ProvidesWord = pv.Word; }
                }
                catch (Exception ex) { Fault.Note("SuitePalette.ResolveFurn — what the size provides was not read (For N is not offered)", ex); }
            }

            // The words for the size, and its orderable number.
            if (size != null)
            {
                r.SizeSaid = FurnitureSizes.Said(size);
                r.OrderCode = (size.Code ?? "").Trim();
            }

            string label = size != null ? FurnitureSizes.LabelOf(size) : null;
            // An empty finish becomes null, so the placed block gets no finish value rather than
            // an empty one.
            string fin = size != null ? (size.Finish ?? "").Trim() : null; if (fin != null && fin.Length == 0) fin = null;   // No finish is no argument
            // The shape the size reads as: a seat of "None" or "All Round" has no front.
            try
            {
                var sp = size == null ? null : LandscapeSuite.Core.FurnitureShapes.ReadSpec(size);
                if (sp != null)
                {
                    LandscapeSuite.Core.ShapeKind kind = LandscapeSuite.Core.FurnitureShapes.Find(sp.Kind);
                    // The seat is decided in order: the size's own seat, then its shape kind's
                    // seat, then "Front" when the kind is unknown.
                    string seat = !string.IsNullOrEmpty(sp.Seat) ? sp.Seat : (kind != null ? kind.Seat : "Front");
                    if (string.Equals(seat, "None", StringComparison.OrdinalIgnoreCase) || string.Equals(seat, "All Round", StringComparison.OrdinalIgnoreCase))
                    { f.NoFront = true; f.NoFrontWhy = (kind != null ? kind.Name : "Round") + ": no front"; }
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.ResolveFurn — the shape was not read", ex); }

            // A chosen symbol as the piece's block, with the span the picture sits to.
            Func<CategorySymbol, double, BlockDef> toSym = (sym, span) =>
            {
                f.SpanM = span;
                r.SymbolName = sym.Name;
                return new BlockDef { Id = def.Id, CategoryId = def.CategoryId, Name = "LS_P_*",
                    SourceRelPath = sym.SourceRelPath, Units = sym.Units, IsDynamic = sym.IsDynamic,
                    Attrs = def.Attrs,
                    // The item's own domain goes with it.
                    Domain = def.Domain,
                    PlacementSize = label, PlacementFinish = fin, PlacementSizeId = size != null ? size.Id : null,
                    SymbolId = sym.Id };
            };

            if (!def.IsDataCard)
            {
                // Not a data card: the item's own block, with the size's words set on it.
                {
                    var dz = def.ShallowCopy();
                    // Units are normalised through the unit index, so the copy always carries one
                    // of the known unit codes.
                    dz.Units = UnitCodes[UnitIndex(def.Units)];
                    dz.PlacementSize = label; dz.PlacementFinish = fin; dz.PlacementSizeId = size != null ? size.Id : null;
                    dz.PlacementApp = null;
                    // Fields carried on the shallow copy from the definition are cleared, so light
                    // and pattern values never ride on a furniture piece.
                    dz.PlacementPattern = null; dz.PlacementColours = null; dz.PlacementLightVariantId = null;
                    f.KeepName = true;            // name and domain go through as seen
                    r.SymDef = dz;
                }
            }
            else
            {
                // The size's own symbol first, then the item's chosen block.
                var made = SizeFurnitureBlock(size);
                if (made != null) r.SymDef = toSym(made, FurnitureSizes.InterimSpanMeters(size));
                else if (ChosenFurnitureBlock(def) is CategorySymbol chosen) r.SymDef = toSym(chosen, FurnitureSizes.InterimSpanMeters(size));
                else
                {
                    // A block made from the size's own shape.
                    string why;
                    var cut = size == null ? null : LandscapeSuite.Core.FurnitureShapes.MadeFor(size, out why);
                    if (cut != null)
                    {
                        f.KeepName = true;          // the made block's own name goes through
                        r.SymbolName = cut.Name;
                        r.SymDef = new BlockDef { Id = def.Id, CategoryId = def.CategoryId, Name = cut.Name,
                            Units = cut.Units, Attrs = def.Attrs, Domain = def.Domain, PlacementSize = label, PlacementFinish = fin,
                            PlacementSizeId = size.Id, MadeBlock = cut };
                    }
                    else
                    {
                        // A shelf with exactly one block is placed straight; otherwise a symbol must be chosen.
                        List<CategorySymbol> shelf;
                        try { shelf = (Db.GetCategorySymbols(def.CategoryId) ?? new List<CategorySymbol>()).Where(FurnitureSizes.IsBlockSymbol).ToList(); }
                        catch (Exception ex) { Fault.Note("SuitePalette.ResolveFurn — the shelf was not read", ex); shelf = new List<CategorySymbol>(); }
                        // With no blocks on the shelf, or with more than one, the user must choose
                        // a symbol.
                        if (shelf.Count == 1) r.SymDef = toSym(shelf[0], FurnitureSizes.InterimSpanMeters(size));
                        else r.NeedsSymbol = true;
                    }
                }
            }
        }

        // ───────── fix one piece's mark in the pick ─────────

        /// <summary>Choose a piece's mark from its shelf: a light's code gets its own mark, or the item
        /// its symbol; furniture goes through its own chooser. The type is then read again.</summary>
        private LandscapeSuite.Core.Placing.PlacingType PickPieceSymbol(LandscapeSuite.Core.Placing.PlacingType t)
        {
            BlockDef def = null;
            try { def = Db.BlockJobFirst(t.ItemId); }
            catch (Exception ex) { Fault.Note("SuitePalette.PickPieceSymbol — the item was not read", ex); }
            if (def == null) return null;

            if (t.Piece.IsLight)
            {
                // A piece with a variant pins the mark on that variant. Without one, the mark is
                // pinned on the item as a whole.
                bool solo = !string.IsNullOrEmpty(t.Piece.VariantId);
                var sym = PickLightSymbol(def, false, solo ? null : def.SymbolId, solo ? t.Piece.VariantId : null);
                if (sym == null) return null;   // X & Esc from inside the chooser
                try { if (solo) Db.SetVariantMark(t.Piece.VariantId, sym.Id); else Db.SetBlockSymbol(def.Id, sym.Id); }
                catch (Exception ex) { Fault.Note("SuitePalette.PickPieceSymbol — the mark was not recorded", ex); }
            }
            else
            {
                if (FurnitureBlock(def, true) == null) return null;
            }
            // The type is read again so that the just-recorded mark is picked up. If the recording
            // failed, NeedsSymbol may still be set.
            return ResolvePiece(t);   // re-read: the pinned mark is now seen
        }

        /// <summary>After a placing: reload and log, only when something drew.</summary>
        private void AfterPiece(LandscapeSuite.Core.Placing.PlacingType t, string wayId, int n)
        {
            // Nothing is reloaded or logged when no piece was drawn.
            if (t == null || n <= 0) return;
            AfterActReload();
            var w = LandscapeSuite.Core.Placing.PlacingWays.Of(wayId);
            Log("place › " + n + " × " + t.Title + " — " + (w != null ? w.Name : wayId) + ", on " + t.Layer + ".");
        }

        // ───────── the item's own roads, here too ─────────

        private void InstallRoads()
        {
            LandscapeSuite.Drawing.PlacingRun.RoadAct = (item, def, way) => DrawRoad(item, def, way);
            // The Draw As answer, from the verb beside the item.
            WayPane.SetDrawAs = (t, way) =>
            {
                // A type with no item id is ignored, so nothing is changed or logged for it.
                if (t == null || string.IsNullOrEmpty(t.ItemId)) return;
                if (!LandscapeSuite.Core.Placing.DrawAs.Set(t.ItemId, way))
                { Log("draw as › " + t.Name + " is not on the project's list: its Draw As was not changed."); return; }
                Log("draw as › " + t.Name + " draws as " + (way == "plants" ? "plants" : "an area")
                    + " (its card's Draw As).");
            };
        }

        /// <summary>The item's hard-surface types: one per declared or allocated variant, in ordinal
        /// order; an item with none is one type with nothing to ask.</summary>
        internal System.Collections.Generic.List<LandscapeSuite.Core.Placing.PlacingType> HardTypesOf(BlockDef b, object ctx, List<CountRow> rows)
        {
            var o = new System.Collections.Generic.List<LandscapeSuite.Core.Placing.PlacingType>();
            // Declared and allocated variants together.
            var vars = new List<string>();
            try
            {
                // Declared variants come first and allocated ones second. Duplicates and empty
                // names are dropped before sorting.
                foreach (string v in Db.GetDeclaredVariants(b.Id) ?? new List<string>())
                { if (!string.IsNullOrEmpty(v) && !vars.Contains(v)) vars.Add(v); }
                foreach (string v in Db.GetAllocatedVariants(b.Id) ?? new List<string>())
                { if (!string.IsNullOrEmpty(v) && !vars.Contains(v)) vars.Add(v); }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.HardTypesOf — " + b.Name + "'s variants", ex); }
            // Ordinal sorting gives a fixed type order that does not change with the culture
            // setting.
            vars.Sort(StringComparer.Ordinal);
            if (vars.Count == 0)
            { o.Add(new LandscapeSuite.Core.Placing.PlacingType { ItemId = b.Id, Name = b.Name, Size = "", Pick = "", Code = "", Domain = "hard", Road = "hard" }); return o; }
            foreach (var vk in vars)
            {
                o.Add(new LandscapeSuite.Core.Placing.PlacingType { ItemId = b.Id, Name = b.Name, Size = LandscapeSuite.UI.ProjectItemsWindow.VariantWords(vk),
                    Pick = vk, Domain = "hard", Road = "hard", Code = CodeOf(ctx, b.Id, vk), PlacedWords = DrawnWords(rows, b, vk) });
            }
            return o;
        }

        /// <summary>The drawn amount for ONE hard type: an area when there is one, else a length,
        /// in the bill's units; null when neither was drawn.</summary>
        private static string DrawnWords(List<CountRow> rows, BlockDef b, string vk)
        {
            if (rows == null) return null;
            double a = 0, l = 0, q = 0;
            foreach (var r in rows)
            {
                if (r == null || !r.Registered || !CountEngine.RowIs(r, b)) continue;
                // Hard types match the whole variant key by ordinal, case-sensitive comparison.
                // This is the same ordinal rule that sorts the variants, unlike the case-blind
                // size match above.
                if (vk != null) { var v = CountEngine.VariantKey(r.Variant) ?? ""; if (!string.Equals(v, vk, StringComparison.Ordinal)) continue; }
                a += r.AreaM2; l += r.LengthM; q += r.Qty;
            }
            // The sums are in square metres and metres until this point. They are converted to the
            // ticked bill units before the choice between area and length is made.
            a = LandscapeSuite.Core.BillUnits.Area(a);   // the drawn amounts face the ticked units
            l = LandscapeSuite.Core.BillUnits.Len(l);
            // An area is said in preference to a length. Below 100 it keeps one decimal, so 12.34
            // reads as "12.3" and 250.6 reads as "251".
            if (a > 0) return LandscapeSuite.Core.BillUnits.Said(a, a < 100 ? "0.#" : "0", LandscapeSuite.Core.BillUnits.AreaWord());
            if (l > 0) return LandscapeSuite.Core.BillUnits.Said(l, "0.#", LandscapeSuite.Core.BillUnits.LenWord());
            // Null, not "0", means nothing was drawn, so the caller can tell no amount apart from
            // a zero amount.
            return null;
        }

        /// <summary>Both the old flat hard rows and the new type rows.</summary>
        private static bool RoadType(LandscapeSuite.Core.Placing.PlacingType t) => t != null && (t.Road == "hard" || t.Road == "strip");

        /// <summary>A hard item's verb from beside the item in Project Items: Lay paves, Border
        /// edges, and any other verb runs its placing way when the type takes it. A locked project
        /// or a refused guest stops the verb.</summary>
        private bool RoadFromItems(BlockDef def, string pick, string verb)
        {
            // A data seed carries no variant, so there is no type to act on.
            if (def == null || LandscapeSuite.Core.DropSeed.Armed) return false;
            if (string.Equals(verb, "lay", StringComparison.OrdinalIgnoreCase))
            {
                // Once the verb is recognised, true is returned even when the project is locked or
                // the guest is refused. The verb counts as handled, and no other action runs.
                if (LockedDoor("place")) return true;
                def = GuardGuest(def);
                if (def == null) return true;
                PaveWith(def, pick);
                return true;
            }
            if (string.Equals(verb, "border", StringComparison.OrdinalIgnoreCase))
            {
                if (LockedDoor("place")) return true;
                def = GuardGuest(def);
                if (def == null) return true;
                BorderWith(def, pick);
                return true;
            }
            var way = LandscapeSuite.Core.Placing.PlacingWays.FromItemsVerb(verb);
            if (way == null) return false;
            var t = RoadTypeOf(def, pick);
            // A verb the type does not take returns false, leaving the verb to other handlers.
            if (t == null || !LandscapeSuite.Core.Placing.PlacingWays.Takes(t, way.Id)) return false;
            if (LockedDoor("place")) return true;
            def = GuardGuest(def);
            if (def == null) return true;
            Log("place › " + t.Title + " — " + way.Name + " (" + way.Command + "), beside the item in Project Items.");
            // ActNow is called before the way is run, and the order is kept.
            LandscapeSuite.Drawing.PlacingRun.ActNow();
            LandscapeSuite.Core.ActCommands.RunWay(way.Id, t);
            return true;
        }
    }
}
