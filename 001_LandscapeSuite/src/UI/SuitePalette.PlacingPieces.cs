using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// The picture a Type draws with: its chosen symbol's thumbnail, else (for a
        /// hatch) the hatch's own look, else the item's thumbnail. Null when none is on disk.
        /// </summary>
        string DrawsPicture(LandscapeSuite.Core.Placing.PlacingType t)
        {
            if (t == null || string.IsNullOrEmpty(t.ItemId) || t.Generic) return null;
            try
            {
                // The hatch and item-thumbnail fallbacks below need b; a null b leaves only the
                // symbol's own thumbnail.
                var b = Db.BlockJobFirst(t.ItemId);
                CategorySymbol sym = null;
                if (t.SymDef != null && !string.IsNullOrEmpty(t.SymDef.SymbolId))
                    sym = Db.GetCategorySymbol(t.SymDef.SymbolId);
                // The worn symbol stands in only when the Type carries no SymDef at all; a SymDef
                // whose SymbolId reads no symbol leaves sym null.
                if (sym == null && t.SymDef == null && b != null)
                    sym = WornSymbol(b);
                string path = sym != null ? LandscapeSuite.Core.ThumbnailService.SymbolThumbCached(sym) : null;
                // Each fallback runs only when the path so far is empty or names no file on disk,
                // so a stale cached thumbnail path still falls through.
                if ((string.IsNullOrEmpty(path) || !File.Exists(path)) && b != null && t.IsHatch)
                {
                    // A failed hatch look is swallowed on its own, so the item's thumbnail below
                    // is still tried.
                    try { path = LandscapeSuite.Core.BaseHatchLook.Picture(LandscapeSuite.Core.BaseHatchLook.Of(b.Id)); }
                    catch { }
                }
                if ((string.IsNullOrEmpty(path) || !File.Exists(path)) && b != null)
                    path = b.ThumbPath;
                // The last File.Exists check keeps the rule that the result is either an existing
                // file or null.
                return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : null;
            }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.DrawsPicture — the tab's picture", ex);
                return null;
            }
        }

        /// <summary>
        /// What the drawing IS, by its facts: a fresh Type for the item, with its symbol,
        /// spread, size, growth, density and water step read from the item's card.
        /// </summary>
        LandscapeSuite.Core.Placing.PlacingType ResolveFacts(LandscapeSuite.Core.Placing.PlacingType t)
        {
            // Road Types return untouched before the ItemId check, so they never reach the item
            // lookup.
            if (RoadType(t)) return t;
            if (t == null || string.IsNullOrEmpty(t.ItemId)) return t;
            // Pieces are resolved by their own path and never get a SymDef built here.
            if (t.Piece != null) return ResolvePiece(t); // a light or furniture type has no symbol
            BlockDef b = null;
            try { b = Db.BlockJobFirst(t.ItemId); }
            catch (Exception ex) { Fault.Note("SuitePalette.ResolvePlacing — the item was not read", ex); }
            // With no item, the incoming Type is returned as is, so the caller still holds its old
            // facts.
            if (b == null)
            {
                Log("place › " + (t.Name ?? "this item") + " is not on the project's list, or its copy is missing.");
                return t;
            }
            // Only ItemId, Size, Code and Placed carry over from the old Type; everything else is
            // read afresh from the item.
            var r = new LandscapeSuite.Core.Placing.PlacingType
            {
                ItemId = t.ItemId, Name = b.Name ?? t.Name, Size = t.Size ?? "",
                Code = t.Code, Placed = t.Placed, Domain = "soft", Layer = LayerFor(b),
            };
            // The item's worn symbol, else its single symbol when no other item in
            // the job uses it.
            CategorySymbol pinned = WornSymbol(b);
            if (pinned == null)
            {
                var own = BlockSymbolsOf(b);
                // A single symbol is pinned only when no other item in the current job uses it, so
                // two items never end up sharing one symbol pinned by default.
                if (own.Count == 1)
                {
                    var here = LandscapeSuite.Core.JobCount.KeysInJob();
                    if (!Db.GetSymbolUsers(own[0].Id).Any(u => u.Id != b.Id && here.Contains(LandscapeSuite.Core.CountEngine.KeyOf(u))))
                        pinned = own[0];
                }
            }
            // A hatch symbol that HatchAsPlants declines stops the resolve here, leaving spread,
            // size and density unset.
            if (pinned != null && pinned.IsHatch && !HatchAsPlants(b, r, ref pinned)) return r;
            // Without a symbol, a plant drawn as an area resolves only its density.
            if (pinned == null && (_resolvePlants || DrawAsSaysPlants(b) || IsHatchPlant(b, null)))
            {
                // HatchAsPlants may set pinned through ref; when it declines, the area keeps only
                // the density read from stock and returns early.
                if (!HatchAsPlants(b, r, ref pinned))
                {
                    try
                    {
                        var stockR = LandscapeSuite.Core.PlantDensity.Resolve(b.Id);
                        if (stockR.Known) { r.DensityPerM2 = stockR.PerM2; r.DensityWhy = stockR.Why; }
                    }
                    catch (Exception ex) { Fault.Note("SuitePalette.ResolvePlacing — the area's density", ex); }
                    return r;
                }
            }
            // Generic Types never ask for a symbol, even with none pinned.
            r.NeedsSymbol = pinned == null && !r.Generic;
            r.SymbolName = pinned?.Name;

            var card = new Dictionary<string, string>();
            try { card = Db.ItemProps(b.Id); }
            catch (Exception ex) { Fault.Note("SuitePalette.ResolvePlacing — the card was not read", ex); }
            // Guards against ItemProps returning null, so the TryGetValue calls below never throw.
            card = card ?? new Dictionary<string, string>();
            double spread = card.TryGetValue("mature_spread_m", out var s) ? ParseSpread(s) : 0;
            // A spread over 30 m is treated as a misread card: it is logged, explained in
            // SpreadWhy and dropped to 0. For example, "450" parses as 450 and is drawn as the
            // symbol is.
            if (spread > 30)
            {
                LandscapeSuite.Core.ThumbnailService.LogLine("place", b.Name + " SUSPICIOUS spread: raw='" + s + "' parsed=" + spread.ToString() + " m — drawn as the symbol is");
                r.SpreadWhy = "The card's mature spread reads " + spread.ToString() + " m (\"" + s + "\"), which looks wrong: drawn as the symbol is. Check the card.";
                spread = 0;
            }
            else if (!(spread > 0))
            {
                r.SpreadWhy =
                    "No mature spread on " + b.Name + "'s card: drawn as the symbol is. Set it on the card.";
            }
            r.SpreadM = spread;
            // What it reaches at planting — the card's value, or its chosen size's spread.
            r.InstallSpreadM = card.TryGetValue("install_spread_m", out var sim) ? ParseSpread(sim) : 0;
            BlockSize chosenSz = null;
            try
            {
                // The chosen size's label replaces r.Size, so later steps and the SymDef see the
                // size actually picked.
                chosenSz = LandscapeSuite.Core.Types.PlantSizePick.For(Db.GetBlockSizes(b.Id) ?? new List<BlockSize>(), r.Size, true);
                if (chosenSz != null) r.Size = (FurnitureSizes.LabelOf(chosenSz) ?? "").Trim();
            }
            catch (Exception ex) { Fault.Note("SuitePalette.ResolvePlacing — the plant's sizes were not read", ex); }
            if (chosenSz != null && LandscapeSuite.Core.Types.PlantSizes.SpreadM(chosenSz) > 0) r.InstallSpreadM = LandscapeSuite.Core.Types.PlantSizes.SpreadM(chosenSz);
            r.Growth = card.TryGetValue("growth_rate", out var gr) ? gr : null;
            try
            {
                // Density is read with the chosen size's install spread when there is one, else
                // from the item alone.
                var rd = LandscapeSuite.Core.PlantDensity.Resolve(b.Id, chosenSz != null ? chosenSz.InstallSpreadM : null);
                if (rd.Known) { r.DensityPerM2 = rd.PerM2; r.DensityWhy = rd.Why; }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.ResolvePlacing — the density was not read", ex); }

            if (pinned != null)
            {
                // The symbol's source, units and dynamic flag come from the pinned symbol, while
                // the id, category and attributes stay the item's own.
                r.SymDef = new BlockDef
                {
                    Id = b.Id, CategoryId = b.CategoryId, Name = "LS_P_*",
                    SourceRelPath = pinned.SourceRelPath, Units = pinned.Units, IsDynamic = pinned.IsDynamic,
                    Attrs = b.Attrs, PlacementSize = string.IsNullOrEmpty(r.Size) ? null : r.Size,
                    PlacementSizeId = chosenSz?.Id, SymbolId = pinned.Id,
                };
            }
            else if (r.Generic)
            {
                r.SymDef = new BlockDef
                {
                    Id = b.Id, CategoryId = b.CategoryId, Name = "LS_PLANT_GENERIC",
                    PlacementSize = string.IsNullOrEmpty(r.Size) ? null : r.Size, PlacementSizeId = chosenSz?.Id,
                };
            }
            // The card's water category as a step (WaterZones.Step says what the words mean).
            r.WaterStep = card.TryGetValue("water_category", out var wc) ? LandscapeSuite.Core.Placing.WaterZones.Step(wc) : -1;
            return r;
        }

        /// <summary>
        /// Asks for the Type's symbol: a hatch's own pick, a plant-hatch pick, the pick for
        /// an item with no symbols, else the symbol picker (the pick is recorded). The Type
        /// is then read again; null when nothing was picked.
        /// </summary>
        LandscapeSuite.Core.Placing.PlacingType PickPlacingSymbol(LandscapeSuite.Core.Placing.PlacingType t)
        {
            if (t == null) return null;
            if (t.Piece != null) return PickPieceSymbol(t);
            BlockDef b = null;
            try { b = Db.BlockJobFirst(t.ItemId); }
            catch (Exception ex) { Fault.Note("SuitePalette.PickPlacingSymbol — the item was not read", ex); }
            if (b == null) return null;
            if (t.IsHatch)
                return PickPlantsSymbol(b, t);
            var copies = BlockSymbolsOf(b);
            var here = LandscapeSuite.Core.JobCount.KeysInJob();
            CategorySymbol s;
            if (PlantHatchPick.PicksHatch(b, _cats))
                s = PickPlantHatchNow(b, copies, here);
            else if (copies.Count == 0) s = PickSymbolNow(b, copies, here, blocksOnly: true);
            else
            {
                var w = new SymbolPickerWindow(b, _cats, copies, here, BorrowCats(b.CategoryId));
                s = w.ShowDialog() == true ? w.Chosen : null;
                // The pick is stored before the re-read, so ResolvePlacing finds it as the item's
                // symbol. A failed store is only noted, and the re-read may then miss the pick.
                if (s != null) { try { Db.SetBlockSymbol(b.Id, s.Id); } catch (Exception ex) { Fault.Note("SuitePalette.PickPlacingSymbol — the pick was not recorded", ex); } }
            }
            if (s == null) return null;
            // The re-read returns a fresh Type that carries the pick, rather than the stale t.
            return ResolvePlacing(t); // read again — the pick travels now
        }

        /// <summary>
        /// After the Act placed n of a Type: records the symbol it drew with, reloads,
        /// and logs what was placed.
        /// </summary>
        void AfterPlacing(LandscapeSuite.Core.Placing.PlacingType t, string wayId, int n)
        {
            // Zero or negative counts record nothing and skip the reload.
            if (t == null || n <= 0) return;
            if (t.Piece != null) { AfterPiece(t, wayId, n); return; }
            try
            {
                // The symbol is written back only when it differs from the item's stored one,
                // which avoids a write on every placement. Hatches are skipped.
                if (!t.IsHatch && t.SymDef != null && !string.IsNullOrEmpty(t.SymDef.SymbolId))
                {
                    var now = Db.BlockJobFirst(t.ItemId);
                    if (now == null || !string.Equals(now.SymbolId, t.SymDef.SymbolId, StringComparison.Ordinal))
                        Db.SetBlockSymbol(t.ItemId, t.SymDef.SymbolId);
                }
            }
            catch { }
            // The reload and log still run when recording the symbol fails.
            AfterActReload();
            DressFollows("placement");
            var w = LandscapeSuite.Core.Placing.PlacingWays.Of(wayId);
            Log("place › " + n + " × " + t.Title + " — " + (w != null ? w.Name : wayId) + ", on " + t.Layer + ".");
        }

        internal void InstallMakeSet()
        {
            // Registers this palette's set maker as the command's handler.
            LandscapeSuite.Core.ActCommands.MakeSetTyped = MakeSetNow;
        }

        /// <summary>
        /// The project's sets as Types, each member's code read from the code context.
        /// </summary>
        internal static List<LandscapeSuite.Core.Placing.PlacingType> SetTypesNow(object codeCtx)
        {
            // A null code context yields null codes for every member rather than a throw.
            try { return LandscapeSuite.Core.Placing.PlacingSets.Types((id, size) => codeCtx == null ? null : TypeCode(codeCtx, id, size)); }
            catch (Exception ex)
            {
                Fault.Note("SuitePalette.SetTypesNow — the sets are not on the Type list", ex);
                return new List<LandscapeSuite.Core.Placing.PlacingType>();
            }
        }

        /// <summary>
        /// The angle of the user's X axis about the UCS Z. A dead window reads zero, never a throw.
        /// </summary>
        static double UcsXAngle(Editor ed)
        {
            try
            {
                var ax = ed.CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis;
                // Atan2 gives radians in (-π, π]. For example, an X axis of (0,1) reads π/2.
                return Math.Atan2(ax.Y, ax.X);
            }
            catch { return 0; }
        }

        /// <summary>
        /// What is already picked — the piece menu's selection, else CAD's own implied
        /// selection (PickFirst).
        /// </summary>
        static ObjectId[] PickedNow(Document doc)
        {
            var take = LandscapeSuite.Drawing.PieceMenu.Take(doc);
            // The piece menu's selection wins over CAD's implied selection.
            if (take != null && take.Length > 0) return take;
            try
            {
                var psr = doc.Editor.SelectImplied();
                if (psr.Status == PromptStatus.OK && psr.Value != null && psr.Value.Count > 0)
                    return psr.Value.GetObjectIds();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A placed block's size word — its stamped dimensions tag, empty when bare.
        /// </summary>
        static string SizeOf(DBObject o)
        {
            var tags = LandscapeSuite.Core.CountEngine.PlacementTags(o);
            // A bare block, or one with a null tag value, reads "".
            return tags != null && tags.TryGetValue("dimensions", out var d) ? (d ?? "") : "";
        }

        /// <summary>
        /// Makes a set from two or more placed pieces (or removes a kept set), keeps it on
        /// the project and makes it the last Type drawn.
        /// </summary>
        void MakeSetNow()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            string unit = LandscapeSuite.Drawing.BlockPlacer.UnitOfDrawing(doc);
            // A drawing with no known unit makes no set, since member sizes are scaled by
            // MmPer(unit).
            if (unit == null) return;
            // Which pieces — the pick first, else ask.
            ObjectId[] ids = PickedNow(doc);
            if (ids == null)
            {
                var opt = new PromptEntityOptions("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Make a Set — pick the piece the set stands on (its first piece) or [Remove a set]: ", "Remove");
                opt.SetRejectMessage("\nPick a placed " + LandscapeSuite.Core.Brand.Product + " block.");
                opt.AddAllowedClass(typeof(BlockReference), false);
                var first = ed.GetEntity(opt);
                // The Remove keyword branch never makes a set. It only drops a kept set by name,
                // and placed pieces stay.
                if (first.Status == PromptStatus.Keyword)
                {
                    var names = LandscapeSuite.Core.Placing.PlacingSets.All().Select(s => s.Name).ToList();
                    if (names.Count == 0) { ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " The project keeps no sets.\n"); return; }
                    var kw = ed.GetString(new PromptStringOptions("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Remove which set (" + string.Join(", ", names) + "): ") { AllowSpaces = true });
                    if (kw.Status != PromptStatus.OK) return;
                    ed.WriteMessage(LandscapeSuite.Core.Placing.PlacingSets.Remove(kw.StringResult)
                        ? "\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + kw.StringResult.Trim() + " is no longer kept on the project. What was laid with it stays, each piece its own type.\n"
                        : "\n" + LandscapeSuite.Core.Brand.LinePrefix + " No set is called " + kw.StringResult.Trim() + ".\n");
                    return;
                }
                if (first.Status != PromptStatus.OK) return;
                var more = new PromptSelectionOptions { MessageForAdding = "\n" + LandscapeSuite.Core.Brand.LinePrefix + " Select the set's other pieces (Enter when done): " };
                var psr = ed.GetSelection(more, new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
                var picked = new List<ObjectId> { first.ObjectId };
                // The first piece is filtered out of the selection so it isn't counted twice. It
                // always stays first, since the set stands on it.
                if (psr.Status == PromptStatus.OK) picked.AddRange(psr.Value.GetObjectIds().Where(x => x != first.ObjectId));
                ids = picked.ToArray();
            }
            // Read each piece's item, size, handle and half-width, and where it stands.
            var pieces = new List<LandscapeSuite.Core.Placing.SetMember>();
            var freeDrawn = new List<double[]>();
            int foreign = 0;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    // A block without a readable item id is counted as foreign and left out of the
                    // set.
                    if (br == null || !LandscapeSuite.Drawing.HatchPlacer.TryReadBlockId(br, out var bid) || string.IsNullOrEmpty(bid))
                    { foreign++; continue; }
                    var bdef = Db.BlockJobFirst(bid);
                    double r = 0;
                    if (LandscapeSuite.Core.SafeExtents.TryGet(br, out var ext))
                        r = Math.Max(ext.MaxPoint.X - ext.MinPoint.X, ext.MaxPoint.Y - ext.MinPoint.Y) / 2.0;
                    pieces.Add(new LandscapeSuite.Core.Placing.SetMember { ItemId = bid, Name = bdef != null ? bdef.Name : bid, Size = SizeOf(br), Handle = br.Handle.ToString(), RMm = r });
                    // freeDrawn lines up index for index with pieces: X, Y and rotation in
                    // radians.
                    freeDrawn.Add(new[] { br.Position.X, br.Position.Y, br.Rotation });
                }
                tr.Commit();
            }
            // Two or more of the Suite's own pieces are needed; foreign picks don't count toward
            // that.
            if (pieces.Count < 2)
            {
                ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " A set is two placed pieces or more" + (foreign > 0 ? " (" + foreign + " picked " + (foreign == 1 ? "is" : "are") + " not the Suite's)" : "") + ". Nothing was kept.\n");
                return;
            }
            // Name it — Enter accepts the numbered default.
            int n = LandscapeSuite.Core.Placing.PlacingSets.All().Count + 1;
            var nm = ed.GetString(new PromptStringOptions("\n" + LandscapeSuite.Core.Brand.LinePrefix + " Name the set <Set " + n + ">: ") { AllowSpaces = true, DefaultValue = "Set " + n, UseDefaultValue = true });
            if (nm.Status != PromptStatus.OK) return;
            // A blank answer falls back to the numbered default.
            string name = string.IsNullOrWhiteSpace(nm.StringResult) ? "Set " + n : nm.StringResult.Trim();
            // Make it and keep it on the project.
            var set = LandscapeSuite.Core.Placing.PlacingSets.Make(name, pieces, freeDrawn, UcsXAngle(ed), LandscapeSuite.Core.FurnitureShapes.MmPer(unit));
            object ctx = null;
            try { ctx = LandscapeSuite.Drawing.CalloutPlacer.LoadCodeCtx(); }
            catch { }
            var t = LandscapeSuite.Core.Placing.PlacingSets.TypeOf(set, (id, size) => ctx == null ? null : TypeCode(ctx, id, size));
            // When keeping the set fails, the user is told and nothing becomes the last drawn.
            try { LandscapeSuite.Core.Placing.PlacingSets.Keep(set); }
            catch (Exception ex) { Fault.Note("SuitePalette.MakeSetNow — the set was not kept", ex); ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " The set was not kept: " + ex.Message + "\n"); return; }
            // The kept set becomes the last Type drawn.
            try { if (t != null) { LandscapeSuite.Core.Placing.PlacingMemory.Drawn(t.Key); LandscapeSuite.Core.Placing.PlacingMemory.Last = t; } }
            catch (Exception ex) { Fault.Note("SuitePalette.MakeSetNow — the set was not made the last drawn", ex); }
            ed.WriteMessage("\n" + LandscapeSuite.Core.Brand.LinePrefix + " " + name + " is kept on the project: " + set.Words(unit) + " (" + unit + "). Place, Along a Path or Fill an Area on the ribbon draws it now; each piece stays its own type and schedule row." + (foreign > 0 ? " " + foreign + " picked " + (foreign == 1 ? "was" : "were") + " not the Suite's and left out." : "") + "\n");
            Log("place › set " + name + " made: " + set.Words(unit) + ".");
        }

        /// <summary>
        /// The pieces of the run a placed piece belongs to, in run order; a piece no longer
        /// in the drawing reads ObjectId.Null.
        /// </summary>
        internal static List<ObjectId> RunOfPiece(Database db, Transaction tr, string handle, out string runId)
        {
            runId = null;
            var ids = new List<ObjectId>();
            var run = LandscapeSuite.Drawing.PieceRuns.Of(db, tr, handle);
            if (run == null) return ids;
            runId = run.Id;
            foreach (var h in run.Handles)
            {
                var id = ObjectId.Null;
                try
                {
                    // Handles are stored as hex text; one that fails to parse or points to an
                    // erased object reads Null, so indices still line up with run order.
                    long v = Convert.ToInt64(h, 16);
                    if (!db.TryGetObjectId(new Handle(v), out id) || id.IsErased) id = ObjectId.Null;
                }
                catch { id = ObjectId.Null; }
                ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Every nᵗʰ kept piece of a run: gaps and pieces the keeper refuses are skipped.
        /// </summary>
        internal static HashSet<ObjectId> EveryNthOfRun(
            List<ObjectId> runIds, int n, Func<int, bool> keepAt)
        {
            // Null slots are never kept, so gaps in the run are skipped over rather than counted.
            return new HashSet<ObjectId>(LandscapeSuite.Core.Placing.RunPicks
                .EveryNthKept(runIds.Count, n, i => !runIds[i].IsNull && keepAt(i))
                .Select(i => runIds[i]));
        }

        /// <summary>
        /// The After hook for a run's Rhythm apply: stores the run's new Rhythm and logs it.
        /// </summary>
        System.Action<int> RunRhythmAfter(string runId, int n, BlockDef to, string toSize)
        {
            string rid = runId;
            string toId = to.Id, toName = to.Name;
            string size = toSize ?? "";
            // Clamped to at least 2, so a rhythm of 0 or 1 never replaces every piece.
            int every = Math.Max(2, n);
            return changed =>
            {
                LandscapeSuite.Core.CommandBridge.RunInDocument((d, tr) =>
                {
                    LandscapeSuite.Drawing.PieceRuns.SetRhythm(d.Database, tr, rid,
                        LandscapeSuite.Core.Placing.RunPicks.Rhythm(every, toId, size));
                    Log("change item › the run's Rhythm: " + LandscapeSuite.Core.Placing.RunPicks.RhythmWords(LandscapeSuite.Core.Placing.RunPicks.Rhythm(every, toId, size), toName) + ".");
                });
            };
        }

        /// <summary>
        /// An Items tab's verb on a light or furniture piece: runs the same Type and Act as
        /// its button. False when the pair takes neither, so the caller handles it.
        /// </summary>
        internal bool StartPlacingPiece(BlockDef def, string verb, string pick)
        {
            if (def == null) return false;
            var way = LandscapeSuite.Core.Placing.PlacingWays.FromItemsVerb(verb);
            // Only ways the piece kind accepts go on; a false return leaves the verb to the
            // caller.
            if (way == null || !LandscapeSuite.Core.Placing.PlacingKinds.Takes("piece", way.Id)) return false;
            string dom = DomainOfDef(def);
            if (dom != "light" && dom != "furn") return false;
            if (dom == "light" && LandscapeSuite.Core.Domain.IsLinearLight(def, _cats))
                return false; // a strip goes through its own verb
            // A locked door or a refused guest returns true, because the verb was handled, not
            // passed on.
            if (LockedDoor("place")) return true;
            def = GuardGuest(def);
            if (def == null) return true;
            LandscapeSuite.Core.Placing.PlacingType t = null;
            try
            {
                var ts = PieceTypesOf(def, null, null);
                // With no pick, a Type is taken only when exactly one exists; lights match the
                // pick by variant and furniture by size.
                if (dom == "light") t = string.IsNullOrEmpty(pick) ? (ts.Count == 1 ? ts[0] : null)
                    : ts.FirstOrDefault(x => x.Piece.VariantId == pick);
                else
                    t = string.IsNullOrEmpty(pick) ? (ts.Count == 1 ? ts[0] : null)
                      : ts.FirstOrDefault(x => x.Piece.SizeId == pick);
                // Furniture with no sizes at all still gets a bare Type so it can be placed.
                if (t == null && ts.Count == 0 && dom == "furn")
                    t = new LandscapeSuite.Core.Placing.PlacingType { ItemId = def.Id, Name = def.Name,
                        Size = "", Domain = dom, Piece = new LandscapeSuite.Core.Placing.PieceFacts { Kind = "furn" } };
            }
            catch (Exception ex) { Fault.Note("SuitePalette.StartPlacingPiece — the types were not read", ex); }
            if (t == null) { ItemsSay(dom == "light" ? "Pick which code first." : "Pick a size to draw it.", true); return true; }
            // The Type's current code and count ride through when it is on the list.
            try
            {
                // The code and count are copied from the listed Type, since the freshly built one
                // carries neither.
                var cur = PlacingTypesNow().FirstOrDefault(x => x.SameAs(t));
                if (cur != null) { t.Code = cur.Code; t.Placed = cur.Placed; }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.StartPlacingPiece — the code and count were not read", ex); }
            t = ResolvePiece(t);
            // A light asks the drawing's plot scale first; declined, nothing is placed.
            if (dom == "light" && !LightScaleQuestion.Ask(Resources))
            {
                Log("place › nothing placed: the drawing's plot scale comes first.");
                return true;
            }
            Log("place › " + t.Title + " — " + way.Name + " (" + way.Command + ").");
            LandscapeSuite.Core.ActCommands.RunWay(way.Id, t);
            return true;
        }

        /// <summary>
        /// The light and furniture Types of the given blocks; a block that fails is noted
        /// and left out.
        /// </summary>
        internal List<LandscapeSuite.Core.Placing.PlacingType> PieceTypesNow(
            object ctx, List<LandscapeSuite.Core.CountRow> rows, List<BlockDef> blocks)
        {
            var all = new List<LandscapeSuite.Core.Placing.PlacingType>();
            foreach (var b in blocks ?? new List<BlockDef>())
            {
                if (b == null) continue;
                try { all.AddRange(PieceTypesOf(b, ctx, rows)); }
                catch (Exception ex) { Fault.Note("SuitePalette.PieceTypesNow — " + b.Name + " is not on the Type list", ex); }
            }
            return all;
        }

        /// <summary>
        /// The name of the item's category, empty when unknown.
        /// </summary>
        string ShelfNameOf(BlockDef b)
        {
            try
            {
                var c = b == null || _cats == null ? null : _cats.FirstOrDefault(x => x != null && x.Id == b.CategoryId);
                return c != null ? c.Name ?? "" : "";
            }
            catch { return ""; }
        }
    }
}
