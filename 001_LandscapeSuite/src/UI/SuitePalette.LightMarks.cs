using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using DialogResult = System.Windows.Forms.DialogResult;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        // ── re-draw a light's placed marks with the mark the card now names ──
        internal int RedrawLightMarks(BlockDef def, string variantId, ActPulse pulse)
        {
            try
            {
                if (def == null) return 0;
                // the mark the card now says — the chosen code's when one is chosen, else the
                // whole code's. The exact hatch a beam names is not changed; the marker is.
                string symId = null;
                if (!string.IsNullOrEmpty(variantId)) symId = Db.LightMarkOf(variantId);
                if (string.IsNullOrEmpty(symId))
                {
                    var f = Db.BlockJobFirst(def.Id); // the drawing's own mark, if it keeps one
                    symId = (f != null && !string.IsNullOrEmpty(f.SymbolId)) ? f.SymbolId : def.SymbolId;
                }
                if (string.IsNullOrEmpty(symId)) return 0;
                var s = Db.GetCategorySymbol(symId);
                // Hatch and linear symbols cannot stand in for a point fitting, so a code mapped
                // to one re-draws nothing.
                if (s == null || s.IsHatch || s.IsLinear) return 0;
                // the layer a placed mark sits on — from the card, so a borrowed drawing still lands
                string layer = "L-LITE", catName = "";
                try
                {
                    var sub = _cats == null ? null : _cats.FirstOrDefault(x => x.Id == def.CategoryId);
                    if (sub != null) catName = sub.Name ?? "";
                    // If the category lookup or the layer mapping throws, the defaults remain:
                    // "L-LITE" for the layer and an empty category name.
                    layer = LayerState.MappedLayerOr(def, _cats, "Symbols", "L-LITE");
                }
                catch { }

                var doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null) return 0;
                List<ObjectId> ids = new List<ObjectId>();
                var claimKeys = new HashSet<string>(StringComparer.Ordinal);
                // Placed references are collected under a read lock in their own committed
                // transaction. The replace then runs later under the act lock, using only the
                // collected ids.
                using (UndoGroup.ReadLock(doc))
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null || br.IsErased) continue;
                        // Only references whose item id matches the card's id are considered. The
                        // comparison is ordinal, so ids that differ only in case are different
                        // cards.
                        if (!string.Equals(ItemIdOf(br), def.Id, StringComparison.Ordinal)) continue;
                        string v = HatchPlacer.ReadVariantId(br);
                        if (!string.IsNullOrEmpty(variantId))
                        {
                            if (!string.Equals(v, variantId, StringComparison.Ordinal)) continue;
                        }
                        else
                        {
                            // a whole-group re-mark leaves the chosen posts on their own code's mark
                            if (!string.IsNullOrEmpty(v) && !string.IsNullOrEmpty(Db.LightMarkOf(v))) continue;
                        }
                        // A fitting already wearing the target mark is skipped. A second run with
                        // the same mark therefore finds nothing to re-draw and returns 0 without
                        // opening an act.
                        if (string.Equals(WornMarkOf(br), symId, StringComparison.Ordinal)) continue;
                        ids.Add(id);
                        // the beams of each re-drawn code are re-baked under the code read off the block
                        if (!string.IsNullOrEmpty(v)) claimKeys.Add(v);
                    }
                    tr.Commit();
                }
                if (ids.Count == 0) return 0;

                var tgt = new CategorySymbol
                {
                    Id = s.Id, CategoryId = s.CategoryId, Name = s.Name,
                    SourceRelPath = s.SourceRelPath, IsDynamic = s.IsDynamic, Units = "unitless"
                };
                int n = 0;
                using (UndoGroup.ActLock(doc))
                {
                    // The replace runs inside the act lock, so the mark change and the beam
                    // re-bakes below belong to the same act.
                    CommandBridge.RunInDocument((d, tr) =>
                        n = BlockPlacer.ReplaceInPlace(d, tr, ids, tgt, def, 0, layer, pulse, false));
                    // the cancel discards the whole act in one go — the beams are not re-drawn
                    // in a mark pass the user abandoned
                    if (pulse != null && pulse.Cancelled) return 0;

                    // ONE library read of the codes for the whole retrofit
                    Dictionary<string, LightVariant> byCode = null;
                    try
                    {
                        // If a code id appears more than once, the first row read is kept. If the
                        // read fails partway, byCode may be partial; codes missing from it fall
                        // back to a 0 parsed angle.
                        byCode = new Dictionary<string, LightVariant>(StringComparer.Ordinal);
                        foreach (var v in Db.GetLightVariants(def.Id))
                            if (!byCode.ContainsKey(v.Id)) byCode[v.Id] = v;
                    }
                    catch { }
                    string beamLayer = BeamLayers.NameFor(catName);
                    // Only codes read off re-drawn blocks are re-baked. Blocks with no code key
                    // change their mark but get no beam retrofit here.
                    foreach (string vk in claimKeys)
                    {
                        LightVariant v = null;
                        if (byCode != null) byCode.TryGetValue(vk, out v);
                        double fA = BeamAngleOf(v);
                        // The angle stored for the code wins. The angle parsed from the code's
                        // Beam text is only the fallback. For example, a stored 0 with Beam text
                        // "36° spot" gives 36.
                        double bA = Db.GetBeamAngle(vk), bR = bA > 0 ? bA : fA;
                        double fR = Db.GetBeamThrow(vk);
                        // A cone needs both an angle and a throw. If either is missing or not
                        // positive, both are zeroed so the retrofit gets a consistent "no cone"
                        // instead of a half-sized one.
                        if (bR <= 0 || fR <= 0) { bR = 0; fR = 0; }
                        LightPlacer.RetrofitBeams(vk, bR, fR, beamLayer, null);
                    }
                }

                // Schedules are refreshed and the change logged only when something was actually
                // replaced.
                if (n > 0)
                {
                    RefreshSchedulesNow();
                    Log("mark › " + n + " placed fitting(s) re-drawn as \"" + s.Name + "\".");
                }
                return n;
            }
            catch (System.Exception ex)
            {
                // Any failure returns 0. Callers such as the MarkRedraw callback then report zero
                // re-drawn fittings.
                Fault.Note("SuitePalette.RedrawLightMarks — the placed marks were not touched", ex);
                Log("mark › re-draw failed — " + ex.Message);
                return 0;
            }
        }


        // ── the swap must re-draw every cone for the NEW code — the card looks it
        //    up by that code's id. The layer comes from the card's category.
        private void RetrofitLightBeams(BlockDef mat)
        {
            try
            {
                string vid = mat == null ? null : mat.PlacementLightVariantId;
                if (string.IsNullOrEmpty(vid)) return;
                LightVariant v = null;
                // If reading the codes fails, v stays null. BeamAngleOf then returns 0, so only
                // the stored angle can give a cone.
                try { v = Db.GetLightVariants(mat.Id).FirstOrDefault(x => x.Id == vid); } catch { }
                double fA = BeamAngleOf(v);
                // THE code's own cone + the CATEGORY's beam layer — the layer never dances per code
                double bA = Db.GetBeamAngle(vid), bR = bA > 0 ? bA : fA;
                double fR = Db.GetBeamThrow(vid);
                if (bR <= 0 || fR <= 0) { bR = 0; fR = 0; }
                LightPlacer.RetrofitBeams(vid, bR, fR, BeamLayers.NameFor(CatNameOf(mat)), null);
            }
            catch (System.Exception ex)
            {
                Fault.Note("light replace — the swapped fittings have no cone until the card re-bakes them", ex);
            }
        }

        // the card's category name (the beam layer's input) — "" on any miss
        private string CatNameOf(BlockDef def)
        {
            try
            {
                var cat = _cats == null || def == null ? null : _cats.FirstOrDefault(x => x.Id == def.CategoryId);
                return cat != null ? (cat.Name ?? "") : "";
            }
            catch { return ""; }
        }

        // the atlas path for the right column: Category › Item
        private string DispOf(BlockDef def)
        {
            try
            {
                // _cats being null throws here and is caught, so the result is "". A sub-category
                // with no parent shows its own name alone.
                var sub = _cats.FirstOrDefault(c => c.Id == def.CategoryId);
                var cat = sub == null ? null : _cats.FirstOrDefault(c => c.Id == sub.ParentId);
                return sub == null ? "" : (cat != null ? cat.Name + " › " : "") + sub.Name;
            }
            catch { return ""; }
        }

        // a light being REPLACED by a code: find the mark it should wear — the picked
        // code's own settled mark, else (with no pick) the card's or the drawing's mark,
        // else ask the user and record the answer on the code or the card. Returns the
        // card bound to that mark and the code, plus the code's key; null when cancelled.
        private Tuple<BlockDef, string> PrepareLightForReplace(BlockDef def, LightVariant pick)
        {
            // THIS CODE already has a mark — change the card so its fittings re-draw with it
            CategorySymbol sym = null;
            if (pick != null)
            {
                string settled = Db.LightMarkOf(pick.Id);
                if (!string.IsNullOrEmpty(settled))
                {
                    CategorySymbol cur = Db.GetCategorySymbol(settled);
                    if (cur != null && !cur.IsHatch && !cur.IsLinear) sym = cur;
                }
            }
            // The card's own mark — and if the open drawing keeps its own mark for the card, it WINS
            string cardSymId = def.SymbolId;
            try
            {
                var job = Db.BlockJobFirst(def.Id); // the open drawing's own stub, if it has one
                if (job != null && !string.IsNullOrEmpty(job.SymbolId)) cardSymId = job.SymbolId;
            }
            catch { }
            // The card's or the drawing's mark is used silently only when no code was picked. A
            // picked code without a settled mark always goes to the picker, so two codes are never
            // bound to the card's mark by default.
            if (sym == null && pick == null && !string.IsNullOrEmpty(cardSymId))
            {
                CategorySymbol cur = Db.GetCategorySymbol(cardSymId);
                if (cur != null && !cur.IsHatch && !cur.IsLinear) sym = cur;
            }
            if (sym == null)
            {
                // present the category's light marks, seeded by the drawing's mark when no code is picked
                sym = PickLightSymbol(def, false, pick == null ? cardSymId : null, pick == null ? null : pick.Id);
                if (sym == null) return null;
                // The answer is recorded on the code when one was picked, and on the card
                // otherwise. A failed write is ignored, so the replace still proceeds with the
                // chosen mark for this run.
                if (pick != null) { try { Db.SetVariantMark(pick.Id, sym.Id); } catch { } }
                else { try { Db.SetBlockSymbol(def.Id, sym.Id); } catch { } def.SymbolId = sym.Id; }
            }
            // This is a fresh card rather than the caller's def, so the placing fields set below
            // describe this one replace only. Only the no-pick branch above writes back to def
            // (its SymbolId).
            var bound = new BlockDef
            {
                Id = def.Id, CategoryId = def.CategoryId, Name = def.Name,
                SourceRelPath = def.SourceRelPath, SourceAbsPath = def.SourceAbsPath,
                Units = def.Units, Attrs = def.Attrs, SymbolId = sym.Id
            };
            bound.PlacementSize = pick == null ? null : pick.Code;
            bound.PlacementApp = pick == null ? "" : (pick.Label ?? "");
            bound.PlacementPattern = "";
            bound.PlacementFinish = "";
            bound.PlacementLightVariantId = pick == null ? null : pick.Id;
            // the SAME code key the whole chain uses
            string newVark = pick == null ? "" : CountEngine.LightVariantKey(pick);
            return Tuple.Create(bound, newVark);
        }

        // The beam angle printed in a code's Beam text, or nothing when the chart did not print one.
        private static double BeamAngleOf(LandscapeSuite.Data.LightVariant v)
        {
            if (v == null || string.IsNullOrEmpty(v.Beam)) return 0;
            // Only the first number in the text is used. For example, "2x 40° flood" yields 2, not
            // 40.
            var m = System.Text.RegularExpressions.Regex.Match(v.Beam, @"[0-9]+(\.[0-9]+)?");
            double d;
            if (!m.Success || !double.TryParse(m.Value,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out d)) return 0;
            // a beam is above 0 and at most 360
            return (d > 0 && d <= 360) ? d : 0;
        }

        private void ShowLightSheet(BlockDef def, string categoryPath, string categoryName,
            string openOnCode, bool modal, bool codeOnly = false, string focusGroup = null)
        {
            try
            {
                // a code key opens the card on its bare code
                if (!string.IsNullOrEmpty(openOnCode))
                {
                    string pn, pc, pa, plm;
                    CountEngine.SplitVariantKey(openOnCode, out pn, out pc, out pa, out plm);
                    // A key that splits into an empty prefix is passed through unchanged as the
                    // code to open on.
                    if (!string.IsNullOrEmpty(pn)) openOnCode = pn; // neutral → its bare prefix
                }
                var w = new LightSheetWindow(def, categoryPath, categoryName, openOnCode, codeOnly);
                // THIS ONE (light): show the picked fitting on the Code Card
                try
                {
                    var tgPick = LandscapeSuite.Core.ThisOnePick.TakeFor(def.Id);
                    if (tgPick != null) w.ShowThisOne(tgPick);
                }
                catch (System.Exception ex) { Fault.Note("SuitePalette — This One was not shown on the Code Card", ex); }
                // ▶ Place: the card's asks reach the run, then the draw starts
                w.PlaceRequested = (d, v, verb) =>
                {
                    // The card's asks are stored before the draw starts, because the run reads the
                    // kept piece values when it places.
                    try { CardPlaceValues(d, v, LightSheetWindow.LastAsk); DrawFromItems(d, v == null ? null : v.Id, verb); }
                    catch (System.Exception ex)
                    {
                        Fault.Note("SuitePalette — ▶ Place from the Code Card did not start", ex);
                        Log("place › " + ex.Message);
                    }
                };
                w.OpenProjectRequested = (d) =>
                {
                    try { ShowDataSheet(d, false, null, false, true); }
                    catch (System.Exception ex) { Log("card › " + ex.Message); }
                };
                w.ChangeSymbolRequested = (d) =>
                {
                    var sym = PickLightSymbol(d, true);
                    // A cancelled picker returns null, so the card keeps its current mark.
                    if (sym == null) return null;
                    try { Db.SetBlockSymbol(d.Id, sym.Id); }
                    catch (System.Exception ex)
                    {
                        Fault.Note("SuitePalette.ChangeLightSymbol", ex);
                        Log("symbol › could not record that — " + ex.Message);
                        return null;
                    }
                    // The in-memory card is updated only after the store accepted the new mark. A
                    // failed write leaves both unchanged.
                    d.SymbolId = sym.Id;
                    Log("symbol › " + d.Name + " now places as \"" + sym.Name + "\".");
                    return sym.Id;
                };
                // THIS CODE ONLY — the picker opens on the code's own settled mark and shows
                // the marks other codes already wear as taken
                w.PickMarkRequested = (d, variantId) =>
                {
                    var ls = PickLightSymbol(d, true, Db.LightMarkOf(variantId), variantId);
                    return ls == null ? null : ls.Id;
                };
                // the mark this code's placed fittings are worn with
                w.MarkWornRequested = (d, v) => LightMarkWorn(d, v);
                // re-draw the code's placed marks as a command and report how many changed
                w.MarkRedraw = (d, vid, done) => LandscapeSuite.Core.ActCommands.Run("LSLIGHTMARKS",
                    () => { int n = RedrawLightMarks(d, vid); if (done != null) done(n); });
                w.DeltaFindings = DeltaFindings;
                w.ShowHealthRequested = ShowHealthFor;
                // ◉ grip the card's placed fittings (of the code, when one is given) and report them
                w.SelectRequested = (d, v) =>
                {
                    if (d == null) return;
                    string key = v == null ? null : CountEngine.LightVariantKey(v);
                    GripAndReport(new List<string> { CountEngine.KeyOf(d) }, key);
                };
                // the card's 🔎 door into the LANDSCAPE LIBRARY tab
                w.ShowInLibraryRequested = (d) => ShowInLibrary(d);
                w.CardDeleted = (d) => { Log("library › \"" + (d == null ? "?" : d.Name) + "\" deleted."); try { ReloadLibrary(); } catch { } };
                w.ChangeLineStyleRequested = ChangeLightRunStyle;
                TrackJobWindow(w);
                Hn.FocusGroup(w, focusGroup); // own finds select THIS tool's search boxes
                if (modal) w.ShowDialog(); else w.Show();
            }
            catch (System.Exception ex)
            {
                Fault.Note("SuitePalette.ShowLightSheet", ex);
                Log("card › " + ex.Message);
            }
        }

        // the Code Card's asks (at trees, trunk, spacing, aim) are kept as the piece values
        // of the matching piece type, so the run places as the card said.
        private void CardPlaceValues(BlockDef def, LightVariant v, LightSheetWindow.PlaceAsk ask)
        {
            if (def == null || v == null || ask == null) return;
            try
            {
                // THIS card's own piece row — matched by a kept piece of THIS code
                var roster = PieceTypesOf(def, null, null);
                PlacingType type = roster.FirstOrDefault(x =>
                    x != null && x.Piece != null && x.Piece.VariantId == v.Id);
                if (type == null) return;
                // Values already kept for this piece type are amended. Otherwise a fresh set is
                // opened, so earlier choices the card does not ask about survive.
                PieceValues pends = PieceMemory.Last(type.Key) ?? PieceValues.OpenFor(type.Key, type.Piece, 0, 0, null);
                pends.SetAtTrees(ask.AtTrees);
                // A trunk size of zero or less leaves the kept trunk as it was.
                if (ask.TrunkMm > 0) pends.SetTrunk(ask.TrunkMm);
                if (ask.Verb == "path") { pends.SetSpacing(ask.ApartMm, ""); pends.SetFirstAt(ask.FirstInMm); }
                // Only the first and third aim words change facing. Any other aim leaves the kept
                // facing settings untouched.
                if (ask.Aim == LightCardLaw.AimWords[0]) { pends.SetFaces(PieceFaces.Fixed); pends.SetFacing(Facing.None); }
                else if (ask.Aim == LightCardLaw.AimWords[2]) pends.SetFaces(PieceFaces.ClickTheWay);
                PieceMemory.Keep(type.Key, pends);
            }
            catch (System.Exception ex)
            {
                Fault.Note("SuitePalette — How It Places did not reach the run", ex);
            }
        }

        // the picker for a LIGHT: the category's point symbols, with the marks other codes
        // already claim shown as taken.
        private LandscapeSuite.Data.CategorySymbol PickLightSymbol(LandscapeSuite.Data.BlockDef def, bool changing)
        { return PickLightSymbol(def, changing, null); }
        // claims for a light mark — the codes of this card and of the cards counted in the
        // open job that already wear each mark, except the given code itself.
        private Dictionary<string, List<string>> LightMarkClaims(LandscapeSuite.Data.BlockDef def, string exceptVariantId)
        {
            var claims = new Dictionary<string, List<string>>();
            try
            {
                var bases = new List<BlockDef>();
                if (def != null) bases.Add(def);
                var keysInJob = LandscapeSuite.Core.JobCount.KeysInJob();
                // Other cards are counted only when the open job reports keys. With no keys, only
                // this card's own codes can claim marks.
                if (keysInJob != null && keysInJob.Count > 0)
                    foreach (var b in CountBlocks())
                        if (b != null && (def == null || b.Id != def.Id)
                            && keysInJob.Contains(LandscapeSuite.Core.CountEngine.KeyOf(b)))
                            bases.Add(b);
                foreach (var b in bases)
                {
                    List<LightVariant> vars;
                    try { vars = LandscapeSuite.Data.Db.GetLightVariants(b.Id); }
                    catch { continue; }
                    foreach (var v in vars)
                    {
                        // The code being picked for is left out, so its own current mark is not
                        // shown as taken by itself.
                        if (v == null || v.Id == exceptVariantId) continue;
                        string m;
                        try { m = LandscapeSuite.Data.Db.LightMarkOf(v.Id); }
                        catch { continue; }
                        if (string.IsNullOrEmpty(m)) continue;
                        List<string> owners;
                        if (!claims.TryGetValue(m, out owners)) claims[m] = owners = new List<string>();
                        // The owner label is the bare code for this card's codes, "card name code"
                        // for other cards, and just the card name when the code is empty.
                        string who = string.IsNullOrEmpty(v.Code) ? b.Name
                            : (def != null && b.Id == def.Id ? v.Code : b.Name + " " + v.Code);
                        // One owner is listed once per mark, even if several of its codes wear it.
                        if (!owners.Contains(who)) owners.Add(who);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // the picker falls back to the item-level lock — choices stay finite,
                // only the finer per-variant protection is lost.
                Fault.Note("SuitePalette.LightMarkClaims — the picker falls back to the item-level lock", ex);
            }
            return claims;
        }

        // the symbol most of the card's placed marks are observed wearing, with how many;
        // null when the record says nothing.
        internal Tuple<string, int> SymbolWorn(BlockDef def)
        {
            try
            {
                if (def == null) return null;
                string sym = null;
                int most = 0;
                foreach (var e in AllStylesFor(def))
                {
                    // The strict "greater than" keeps the first entry when two marks tie on count.
                    // An entry with N of 0 or less can never be chosen.
                    if (e == null || e.Kind != "sym" || string.IsNullOrEmpty(e.Observed) || e.N <= most) continue;
                    most = e.N;
                    sym = e.Observed;
                }
                return sym == null ? null : Tuple.Create(sym, most);
            }
            catch (System.Exception ex)
            {
                Fault.Note("SuitePalette.SymbolWorn — the card says nothing about the drawings, which is the old behaviour", ex);
                return null;
            }
        }

        // the mark THIS variant's fittings are worn with (its bind record) — null = none yet
        private Tuple<string, int> LightMarkWorn(BlockDef def, LightVariant v)
        {
            try
            {
                if (def == null || v == null) return null;
                string ck = CountEngine.LightVariantKey(v) ?? "";
                string sym = null;
                int most = 0;
                foreach (var e in AllStylesFor(def))
                {
                    if (e == null || e.Kind != "sym") continue;
                    // A null VariantKey is compared as "". So when LightVariantKey yields null,
                    // the key is "" and this matches entries recorded without a code key.
                    if (!string.Equals(e.VariantKey ?? "", ck, StringComparison.Ordinal)) continue;
                    if (string.IsNullOrEmpty(e.Observed) || e.N <= most) continue;
                    most = e.N;
                    sym = e.Observed;
                }
                return sym == null ? null : Tuple.Create(sym, most);
            }
            catch (System.Exception ex)
            {
                Fault.Note("SuitePalette.LightMarkWorn — the card falls back to saying the record is empty", ex);
                return null;
            }
        }

        private LandscapeSuite.Data.CategorySymbol PickLightSymbol(LandscapeSuite.Data.BlockDef def,
            bool changing, string seedSymbolId)
        { return PickLightSymbol(def, changing, seedSymbolId, null); }
        private LandscapeSuite.Data.CategorySymbol PickLightSymbol(LandscapeSuite.Data.BlockDef def,
            bool changing, string seedSymbolId, string forVariantId)
        {
            // Hatch and linear symbols are filtered out, so only point marks are offered.
            var syms = Db.GetCategorySymbols(def.CategoryId)
                .Where(s => s != null && !s.IsHatch && !s.IsLinear).ToList();
            // The "Lighting" root is matched by name, ignoring case. If no such root exists, no
            // sibling categories are offered.
            var lightRoot = _cats == null ? null : _cats.FirstOrDefault(c =>
                c.ParentId == null && string.Equals(c.Name, "Lighting", StringComparison.OrdinalIgnoreCase));
            // the other categories under Lighting
            var cats = lightRoot == null ? new List<Category>()
                : _cats.Where(c => c.ParentId == lightRoot.Id && c.Id != def.CategoryId).ToList();
            var preview = def;
            // The picker previews a copy carrying the seed mark when a code is given or the seed
            // differs from the card's mark. This keeps the card's own SymbolId untouched while the
            // dialog shows the seed.
            if (!string.IsNullOrEmpty(forVariantId)
                || (!string.IsNullOrEmpty(seedSymbolId) && !string.Equals(seedSymbolId, def.SymbolId, StringComparison.Ordinal)))
                preview = new BlockDef
                { Id = def.Id, CategoryId = def.CategoryId, Name = def.Name, SymbolId = seedSymbolId };
            var sh = new SymbolPickerWindow(preview, _cats, syms, LandscapeSuite.Core.JobCount.KeysInJob(),
                cats, true, LightMarkClaims(def, forVariantId));
            OwnByAutoCad(sh);
            return sh.ShowDialog() == true ? sh.Chosen : null;
        }

        // owned by AutoCAD's main window, the dialog stays on top of it instead of
        // landing behind it.
        private static void OwnByAutoCad(System.Windows.Window w)
        {
            if (w == null) return;
            // Setting the owner can fail when AutoCAD's main window is not available. The dialog
            // then just opens unowned.
            try { new System.Windows.Interop.WindowInteropHelper(w).Owner = AcApp.MainWindow.Handle; }
            catch { }
        }

        // a light has no sizes — its verb is CHOOSING a code, and with several codes to
        // choose from that means the user picks one, not a silent pick
        private bool AskLightVariant(LandscapeSuite.Data.BlockDef def)
        {
            List<LightVariant> vars;
            try { vars = LandscapeSuite.Data.Db.GetLightVariants(def.Id); }
            catch { return true; } // no library: place as it is
            // No code rows means any stale remembered code is cleared, so the placement carries no
            // code.
            if (vars.Count == 0) { def.PlacementLightVariantId = null; return true; } // no library row for this card
            // With exactly one code, it is taken without asking. With several, only the code
            // already remembered on the card is accepted. Anything else makes the user pick, and
            // the draw does not start.
            LightVariant v = vars.Count == 1 ? vars[0]
                : vars.FirstOrDefault(x => x != null && x.Id == def.PlacementLightVariantId);
            if (v == null) { ItemsSay("Pick a code to draw it.", true); return false; }
            def.PlacementLightVariantId = v.Id;
            def.PlacementSize = v.Code;
            def.PlacementApp = v.Label ?? "";
            def.PlacementPattern = "";
            def.PlacementFinish = "";
            Log("place › " + def.Name + " as " + v.Code + (string.IsNullOrEmpty(v.Label) ? "" : " (" + v.Label + ")"));
            return true;
        }

    }
}
