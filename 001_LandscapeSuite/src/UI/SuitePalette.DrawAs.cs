using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        // === "DRAW AS" — A PLANT'S CARD SAYS WHAT ITS DRAWN BEDS ARE ===
        //
        // True when the card (its job's first copy, if any) picks as a hatch: its beds read as areas.
        internal bool CardDrawsAsArea(BlockDef item)
        {
            if (item == null) return false;
            // A card that belongs to a job is judged by the job's first copy, so every copy of
            // that plant answers the same; a card with no job copy is judged by itself.
            try { return PickerKind(Db.BlockJobFirst(item.Id) ?? item, _cats) == "hatch"; }
            catch (Exception e) { Fault.Note("SuitePalette.CardDrawsAsArea", e); return false; }
        }

        // Gives the card a picked symbol. On a card drawn as an area, a symbol that is neither a hatch
        // nor linear becomes the symbol its plants draw with (returns true); otherwise the card's own
        // symbol changes and its owned hatch is resynced to it (returns false).
        internal static bool GiveBlockSymbol(BlockDef item, CategorySymbol sym, bool cardArea)
        {
            if (item == null || sym == null) return false;
            // On an area card, a plain symbol is taken as the look for the plants it turns into,
            // and the card's own hatch symbol is left alone; hatch and linear picks still replace
            // the card's symbol.
            if (cardArea && !sym.IsHatch && !sym.IsLinear)
            {
                DrawAs.SetPlantsSymbol(item.Id, sym.Id);
                return true;
            }
            Db.SetBlockSymbol(item.Id, sym.Id);
            item.SymbolId = sym.Id;
            // The symbol is already saved in the database and on the item by now, so a failed
            // hatch resync leaves the card changed and is not reported.
            try { HatchPlacer.SyncOwnedHatchToSymbol(item, sym); } catch { }
            return false;
        }

        // A card filed, up to eight steps up its category chain, under Groundcover, Ground Cover or Shrub.
        internal static bool OnBedShelf(BlockDef def, IList<Category> cats)
        {
            if (def == null || cats == null) return false;
            string id = def.CategoryId;
            for (int depth = 0; depth < 8 && !string.IsNullOrEmpty(id); depth++) // bounded — a cyclic category chain would otherwise spin forever
            {
                var c = cats.FirstOrDefault(x => x != null && x.Id == id);
                if (c == null) return false;
                string n = (c.Name ?? "").Trim();
                // These are prefix tests, so names that extend one of these words also count as a
                // bed shelf.
                if (n.StartsWith("Groundcover", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("Ground Cover", StringComparison.OrdinalIgnoreCase)
                    || n.StartsWith("Shrub", StringComparison.OrdinalIgnoreCase)) return true;
                // Moving to the parent here means a card filed under any ancestor on the bed shelf
                // counts as well.
                id = c.ParentId;
            }
            return false;
        }

        // Does the card carry a base hatch look?
        private static bool HasBaseHatch(BlockDef def) =>
            def != null && BaseHatchLook.Of(def.Id) != null;

        // Resolves a placing type with the plants flag raised for the duration of the call.
        internal PlacingType ResolveAsPlants(PlacingType t)
        {
            // The flag is lowered in the finally block, so it is lowered again even when resolving
            // throws.
            _resolvePlants = true;
            try { return ResolvePlacing(t); }
            finally { _resolvePlants = false; }
        }

        // Opens the symbol picker in plants mode for a card; a non-hatch pick is kept as the symbol its
        // plants draw with and the placing type is resolved again. Null when nothing usable was picked.
        private PlacingType PickPlantsSymbol(BlockDef def, PlacingType t)
        {
            var syms = BlockSymbolsOf(def);
            var used = JobCount.KeysInJob();
            CategorySymbol pick = null;
            try
            {
                var picker = new SymbolPickerWindow(def, _cats, syms, used, BorrowCats(def.CategoryId),
                    true);
                // A cancelled or failed dialog leaves pick null, and the method then returns null
                // below.
                pick = picker.ShowDialog() == true ? picker.Chosen : null;
            }
            catch (Exception ex) { Fault.Note("SuitePalette.PickPlantsSymbol — the symbol picker did not open", ex); }
            // A hatch pick is refused here because the hatch stays the area's look; only a
            // non-hatch symbol can become the plants' symbol.
            if (pick == null || pick.IsHatch) return null;
            try { DrawAs.SetPlantsSymbol(def.Id, pick.Id); }
            catch (Exception ex) { Fault.Note("SuitePalette.PickPlantsSymbol — the pick was not kept", ex); return null; }
            Log("place › " + def.Name + "'s plants now draw with " + pick.Name + " (its hatch stays its area's look).");
            // The placing type is resolved again only after the new plants symbol is stored, so
            // the result reflects that pick.
            return ResolvePlacing(t);
        }

        // Hands the bed converter its resolvers, its density question and its after-draw callback.
        internal void InstallDrawAs()
        {
            BedConvert.ResolvePlants = ResolveAsPlants;
            BedConvert.Resolve = ResolvePlacing;
            BedConvert.AskDensity = (itemId, act) =>
            {
                BlockDef def = null;
                string note;
                try { def = Db.BlockJobFirst(itemId); }
                catch (Exception e) { Fault.Note("SuitePalette — the plant for its density", e); }
                // A density of 0 goes back to the converter when the card cannot be found or
                // reading it threw.
                if (def != null) return ResolvePlantDensity(def, act, out note);
                return 0d;
            };
            BedConvert.Done = (t, n) =>
            {
                try { ReloadLibrary(); }
                catch (Exception e) { Fault.Note("SuitePalette — the library after a bed changed", e); }
                // When n is 0 the bed is reported as still drawn as an area.
                Log("place › a bed of " + (t != null ? t.Title : "?") + " drawn " + (n > 0 ? "as " + n + " plants" : "as an area") + ".");
            };
        }

        // === DRAW THEM AS — THE BEDS PAINTED WITH A PLANT'S CARD ===
        //
        // One row per card whose Draw As says Plants while the open drawing counts areas of it: the row
        // offers to draw the beds as plants or to set the card back to Area, and lists each still
        // undecided bed on its own line. Beds already kept as areas are left out; when every bed of the
        // card is kept, the row goes.
        private void DrawAsRows(ProblemList list, HashSet<string> famPresent)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            List<CountRow> rows;
            try { rows = LiveCount.Rows(); } catch (Exception e) { Fault.Note("SuitePalette.DrawAsRows — the drawing's count", e); return; }
            // The drawing's counted areas by card.
            var areas = rows
                .Where(r => r != null && r.IsArea && r.AreaM2 > 0 && !string.IsNullOrEmpty(r.Id))
                .GroupBy(r => r.Id, StringComparer.OrdinalIgnoreCase);
            // While a command is busy, rows are still listed, but their fixes are disabled and
            // carry the reason in Why.
            bool open = !Quiescence.Busy();
            string room = Path.GetFileName(doc.Name ?? "");
            // Beds kept as areas get no line.
            var kept = DrawAsKept.Read();
            foreach (var grp in areas)
            {
                string id = grp.Key;
                if (DrawAs.Of(id) != "plants") continue;
                // The drawing's full name is part of the key, so the same card gets a separate
                // row, and a separate mute, in each open drawing.
                string key = "drawas:" + id + ":" + doc.Name;
                // The key is recorded as present before the mute check, so a muted row still
                // counts as present.
                if (famPresent != null) famPresent.Add(key);
                if (list.Muted(key)) continue;
                double m2 = grp.Sum(r => r.AreaM2);
                string name = grp.First().Name ?? "The plant";
                var beds = BedsOf(doc, id);
                // Only the beds still wanting an answer are listed; when some were kept, the area
                // counts only the undecided ones, and when none is left the row goes.
                var undecided = beds.Where(b => !DrawAsKept.IsKept(kept, doc.Name, b.Handle)).ToList();
                // A row is dropped only when beds were found and all of them are kept. When no
                // beds are found in the current space, the row still shows the counted area.
                if (beds.Count > 0 && undecided.Count == 0) continue;
                // The area is recomputed only when some beds are kept. For example, beds of 10, 5
                // and 3 m² with the 5 m² bed kept show 13 m².
                if (undecided.Count < beds.Count) m2 = undecided.Sum(b => b.M2);
                var handles = undecided.Select(b => b.Handle).ToList();
                string what = "the card says Plants, " + m2.ToString("0.#", CultureInfo.InvariantCulture) + " m² of its beds are areas";
                list.Add(new Problem
                {
                    Producer = "drawas", Key = key, Path = doc.Name,
                    Family = "fault", Kind = "drawas", FixWord = "Draw Them as Plants",
                    Fix2Word = "Set the Card to Area",
                    Fix2Tip = "The card's Draw As goes back to Area; nothing in the drawing changes.",
                    Sev = Severity.Decide, Rank = 32,
                    Icon = DeltaFamily.Glyph("fault"),
                    Subject = name, What = what,
                    Text = name + " — " + what + " (" + room + "). The card's Draw As and these beds disagree: draw the beds as plants, or set the card back to Area.",
                    Drawings = new List<DeltaLeg> { new DeltaLeg
                    {
                        // Count is the number of count rows for the card, not the number of
                        // undecided beds.
                        Path = doc.Name, Count = grp.Count(), IsOpen = true,
                        CanShow = handles.Count > 0, Handles = handles,
                        CanFix = open, Why = open ? null : "a command is running — finish it first",
                        Consequence = "Draw Them as Plants turns these beds as the card says, the count kept; one Ctrl+Z puts them back."
                    } },
                    Fix = "draw them ▸", FixDoor = "dfix:" + key + "|" + doc.Name,
                    // Each line names its bed by handle (DrawAsLineDoor).
                    Lines = BedLines(undecided, doc.Name, name, open)
                });
            }
        }

        // One line per undecided bed, at most twelve: "Draw It as Plants" for this bed only, or
        // "Keep As Is", which keeps it as an area.
        internal static List<ProblemLine> BedLines(List<Bed> beds, string path, string name, bool live)
        {
            var lines = new List<ProblemLine>();
            if (beds == null) return lines;
            int n = 0;
            foreach (var b in beds)
            {
                // Lines stop after twelve beds, so any further beds get no line of their own. Bed
                // numbers therefore run from 1 to 12 in list order.
                if (++n > 12) break;
                string m2 = b.M2 > 0 ? " · " + b.M2.ToString("0.#", CultureInfo.InvariantCulture) + " m²" : "";
                lines.Add(new ProblemLine
                {
                    Text = "Bed " + n + m2, Detail = "an area of " + (name ?? "the plant") + " while its card says Plants",
                    Word = "Draw It as Plants", Door = "drawas:plants:" + path + "|" + b.Handle, Enabled = live,
                    Tip = "this bed only, drawn as the card says, the count kept · one Ctrl+Z",
                    Word2 = "Keep As Is", Door2 = "drawas:keep:" + path + "|" + b.Handle,
                    Tip2 = "this bed stays an area as you changed it; the row no longer names it · nothing in the drawing changes"
                });
            }
            return lines;
        }
        private void DrawAsLineDoor(string door)
        {
            // The door reads "drawas:kind:path|handle". The first colon after the prefix ends the
            // kind, so colons inside the path, such as after a drive letter, stay in the path.
            string rest = door.Substring("drawas:".Length);
            int c = rest.IndexOf(':');
            if (c <= 0) return;
            string kind = rest.Substring(0, c);
            string handle = rest.Substring(c + 1);
            // The last bar splits the path from the handle, since the handle holds no bar. For
            // example, "keep:C:\a.dwg|2F1" gives the path C:\a.dwg and the handle 2F1.
            int bar = handle.LastIndexOf('|');
            if (bar <= 0) return;
            string path = handle.Substring(0, bar);
            string h = handle.Substring(bar + 1);
            if (kind == "keep")
            {   // The bed is kept as an area; the row stops naming it and the map is refreshed.
                // Nothing in the drawing changes.
                if (DrawAsKept.Keep(path, h)) Log("Δ › the bed is kept as an area, as you changed it; Health no longer names it.");
                try { RefreshDeltaMap(true); } catch { }
                return;
            }
            if (kind != "plants") return;
            var hdoc = Core.DrawingFactsReader.OpenDocFor(path);
            if (hdoc == null) { Flash(Path.GetFileName(path) + " is not open — open it to draw the bed as plants."); return; }
            var dm = Application.DocumentManager;
            // The bed's drawing is brought to the front before its id is handed on, so the command
            // runs in that document.
            if (!ReferenceEquals(dm.MdiActiveDocument, hdoc)) dm.MdiActiveDocument = hdoc;
            ObjectId id;
            // The handle is looked up again here because the bed may have been erased since the
            // line was built.
            if (!LandscapeSuite.Drawing.CalloutPlacer.TryHandle(hdoc.Database, h, out id)) { Flash("that bed is not in the drawing any more."); return; }
            LandscapeSuite.Drawing.HatchContextMenu.HandIds(hdoc, new[] { id }, "LSBEDPLANTS");
        }

        // The handles of the open drawing's beds of one card.
        private static List<string> BedHandles(Document doc, string itemId)
            => BedsOf(doc, itemId).Select(b => b.Handle).ToList();

        // The drawing's beds of one card — the hatches in the current space carrying its id — read
        // directly off the open database: handle plus drawn area, area 0 when the drawing's units are
        // not known.
        private static List<Bed> BedsOf(Document doc, string itemId)
        {
            var beds = new List<Bed>();
            try
            {
                var db = doc.Database;
                double m = 0;
                // When the units cannot be read, m stays 0, and every bed below gets an area of 0
                // rather than a wrong one.
                try { m = CountEngine.MetersPer(Core.ThumbnailService.UnitShortOf(db)); } catch { m = 0; }
                using (UndoGroup.ReadLock(doc))
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                    RXClass hatchClass = RXObject.GetClass(typeof(Hatch));
                    foreach (ObjectId id in space)
                    {
                        // The class is checked on the ObjectId, so entities that are not hatches
                        // are skipped without being opened.
                        if (id.ObjectClass == null || !id.ObjectClass.IsDerivedFrom(hatchClass)) continue;
                        var ent = tr.GetObject(id, OpenMode.ForRead);
                        string bid;
                        if (!Drawing.HatchPlacer.TryReadBlockId(ent, out bid)) continue;
                        if (!string.Equals(bid, itemId, StringComparison.OrdinalIgnoreCase)) continue;
                        double a = 0;
                        var h = ent as Hatch;
                        // The hatch area is in drawing units squared, so it is scaled by m twice.
                        // In a millimetre drawing, m is 0.001 and an area of 2,000,000 becomes 2
                        // m².
                        if (h != null && m > 0) { try { a = CountEngine.HatchArea(h, tr) * m * m; } catch { a = 0; } }
                        beds.Add(new Bed { Handle = id.Handle.ToString(), M2 = a });
                    }
                    tr.Commit();
                }
            }
            catch (Exception e) { Fault.Note("SuitePalette.BedsOf", e); }
            return beds;
        }

        // One row per card whose filled beds were drawn narrower than the plants' crowns: the plants
        // hang over the edge; Show selects them.
        private void OverEdgeRows(ProblemList list, HashSet<string> famPresent)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var plantsByCard = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var bedsByCard = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var db = doc.Database;
                using (UndoGroup.ReadLock(doc))
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (FillRecord rec in FillRecord.All(db, tr))
                    {
                        // Only records flagged over the edge and carrying a type are counted. The
                        // card id is the part of the type before the first bar.
                        if (rec["over_edge"] != "1" || string.IsNullOrEmpty(rec["type"])) continue;
                        var handles = rec.Plants.Where(p => !p.IsNull && !p.IsErased).Select(p => p.Handle.ToString()).ToList();
                        // Records whose plants are all null or erased are left out, so every row
                        // below has at least one handle to show.
                        if (handles.Count == 0) continue;
                        string id = rec["type"].Split('|')[0];
                        List<string> acc;
                        if (!plantsByCard.TryGetValue(id, out acc)) plantsByCard[id] = acc = new List<string>();
                        acc.AddRange(handles);
                        int count;
                        // A missing key leaves count at 0, so a card's first bed is stored as 1.
                        bedsByCard.TryGetValue(id, out count);
                        bedsByCard[id] = count + 1;
                    }
                    tr.Commit();
                }
            }
            catch (Exception e) { Fault.Note("SuitePalette.OverEdgeRows — the beds' records", e); return; }
            string room = Path.GetFileName(doc.Name ?? "");
            foreach (var kv in plantsByCard)
            {
                string key = "overedge:" + kv.Key + ":" + doc.Name;
                if (famPresent != null) famPresent.Add(key);
                if (list.Muted(key)) continue;
                string name = "The plant";
                try
                {
                    var def = Db.BlockJobFirst(kv.Key);
                    if (def != null && !string.IsNullOrEmpty(def.Name)) name = def.Name;
                }
                catch { }
                // Both dictionaries are filled in the same step, so every card in plantsByCard has
                // a bed count here.
                int n = bedsByCard[kv.Key];
                string what = n + (n == 1 ? " bed is" : " beds are") + " narrower than its crown: drawn anyway, the crowns hang over the edge";
                list.Add(new Problem
                {
                    Producer = "overedge", Key = key, Path = doc.Name,
                    Family = "fault", Kind = "overedge",
                    Sev = Severity.Know, Rank = 33,
                    Icon = DeltaFamily.Glyph("fault"),
                    Subject = name, What = what,
                    Text = name + " — " + what + " (" + room + "). Widen the bed, pick a smaller plant, or leave it: the count is the plants drawn.",
                    Drawings = new List<DeltaLeg> { new DeltaLeg
                    {
                        // This count is the number of plants hanging over, not the number of beds.
                        // The bed count is in n.
                        Path = doc.Name, Count = kv.Value.Count, IsOpen = true,
                        CanShow = true, CanFix = false, Handles = kv.Value,
                        Consequence = "Show selects the " + kv.Value.Count + " plants whose crowns hang over their bed's edge."
                    } }
                });
            }
        }

        // The Draw As row's doors: the second sets the card back to Area, the first draws the card's
        // beds as plants.
        private bool DoorDrawAs(Problem pr, Document doc, bool second)
        {
            // The key is split into at most three parts, so colons in the drawing name stay in the
            // third part and the card id stays in parts[1].
            string[] parts = (pr.Key ?? "").Split(new[] { ':' }, 3);
            if (parts.Length < 2 || string.IsNullOrEmpty(parts[1])) return false;
            string id = parts[1];
            if (second)
            {
                try
                {
                    // A false result means the card is not on the project's list, and nothing is
                    // changed.
                    if (!DrawAs.Set(id, "area"))
                    {
                        Flash("not set — " + (pr.Subject ?? "the plant") + " is not on the project's list");
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Flash("not set — " + e.Message);
                    return false;
                }
                Log("Δ › " + (pr.Subject ?? "the plant") + "'s card is on Draw As Area now; its beds stay as they are.");
                try { RefreshDeltaMap(true); } catch { }
                return true;
            }
            // The first door hands the whole card to the converter, and the result is reported as
            // handled at once.
            BedConvert.Follow(doc, id, true, false);
            return true;
        }

        // The doors of the duplicate-drawing rows: keep both, pick the real one, or show the files.
        internal void DrawingTwinDoor(string door)
        {
            try
            {
                var project = Db.GetCurrentProject();
                if (project == null || door == null) return;
                if (door.StartsWith("dwgtwin:both:", StringComparison.Ordinal))
                {
                    string drawingId = door.Substring("dwgtwin:both:".Length);
                    var drawing = Db.DrawingWithId(project.Id, drawingId);
                    int others = DrawingTwinHealth.KeepBoth(project.Id, drawingId);
                    Log("drawings › " + (drawing != null ? Path.GetFileName(drawing.Path) : "the drawing") + " stays the project's drawing; " + (others == 1 ? "the other file takes" : others + " other files take") + " its own id the next time it is in front, and can then be added as a new drawing.");
                }
                else if (door.StartsWith("dwgtwin:real:", StringComparison.Ordinal))
                {
                    string drawingId;
                    int index;
                    if (!DrawingTwinHealth.ParseRealDoor(door, out drawingId, out index)) return;
                    Log("drawings › " + DrawingTwinHealth.RealOne(project.Id, drawingId, index));
                    RefreshWrongJobLock();
                    try { AfterJobChanged(); } catch { }
                }
                else if (door.StartsWith("dwgtwin:show:", StringComparison.Ordinal))
                {
                    string drawingId = door.Substring("dwgtwin:show:".Length);
                    var drawing = Db.DrawingWithId(project.Id, drawingId);
                    var paths = DrawingMoves.ParseTwins(Db.GetSetting("pj_dwgtwin_" + drawingId)).Select(f => f.Path).ToList();
                    // The project's own drawing is listed first. Files that no longer exist are
                    // skipped below.
                    if (drawing != null) paths.Insert(0, drawing.Path);
                    foreach (string p in paths.Where(File.Exists))
                    {
                        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + p + "\""); } catch { }
                    }
                    // Showing files changes nothing, so it returns before the project and health
                    // are refreshed.
                    return;
                }
                try { RefreshNeeds(project); } catch { }
                try { LoadHealth(); } catch { }
            }
            catch (Exception e) { Fault.Note("SuitePalette.DrawingTwinDoor", e); }
        }

        // Opens a furniture card: at a size when one is given, with This One's pick when placed.
        internal void ShowFurnCard(BlockDef def, string shelf, string sizeKeyOrId, bool placed)
        {
            if (def == null) return;
            try
            {
                string sizeId = null;
                if (!string.IsNullOrEmpty(sizeKeyOrId))
                {
                    var sizes = Db.GetBlockSizes(def.Id) ?? new List<BlockSize>();
                    var byId = sizes.FirstOrDefault(z => z.Id == sizeKeyOrId);
                    bool matched;
                    // The value is first tried as a size id and then as a placement key. When
                    // neither matches, the Id of a new empty BlockSize is used.
                    sizeId = byId != null ? byId.Id : (FurnitureList.SizeOfPlacement(sizes, sizeKeyOrId, out matched) ?? new BlockSize()).Id;
                }
                ThisOnePick.Picked picked = null;
                if (placed)
                {
                    try { picked = ThisOnePick.TakeFor(def.Id); }
                    catch (Exception e) { Fault.Note("SuitePalette — This One was not read for the Size Card", e); }
                }
                // A This One pick outranks a size. The project tier applies only when there is no
                // size and the card was not opened from a placement.
                var tier = picked != null ? FurnCardWindow.Tier.ThisOne
                    : string.IsNullOrEmpty(sizeId) && !placed ? FurnCardWindow.Tier.Project
                    : FurnCardWindow.Tier.Size;
                var w = new FurnCardWindow(def, shelf, tier, sizeId);
                Wire(w);
                if (picked != null) w.ShowThisOne(picked);
                TrackJobWindow(w);
                w.Show();
            }
            catch (Exception e)
            {
                Fault.Note("SuitePalette.ShowFurnCard", e);
                Log("card › " + e.Message);
            }
        }

        private void Wire(FurnCardWindow w)
        {
            w.PlaceRequested = (d, sizeId) =>
            {
                try { DrawFromItems(d, sizeId, "place"); }
                catch (Exception e)
                {
                    Fault.Note("SuitePalette — ▶ Place from the Size Card did not start", e);
                    Log("place › " + e.Message);
                }
            };
            // Opening the project tier passes no size and no placement, so the card resolves to
            // Tier.Project.
            w.OpenProjectRequested = d => ShowFurnCard(d, CatNameOf(d), null, false);
            w.SizeRequested = (d, z) => ShowFurnCard(d, CatNameOf(d), z == null ? null : z.Id, false);
            w.Saved = d =>
            {
                try { RefreshSchedulesNow(); } catch { }
                try { ProjectItemsRefresh(); } catch { }
            };
        }

        internal void ShowSizeCard(BlockDef def, BlockSize z, bool projectTier)
        {
            if (def == null || z == null) return;
            try { ShowFurnCard(def, CatNameOf(def), z.Id, false); }
            catch (Exception e)
            {
                Fault.Note("SuitePalette.ShowSizeCard", e);
                Log("size card › " + e.Message);
            }
        }
    }
}
