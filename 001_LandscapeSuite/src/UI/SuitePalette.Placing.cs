using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : System.Windows.Controls.UserControl
    {
        /// <summary>Adopts the lines the user selects as runs of the item, on its "Runs" layer.</summary>
        private void DoLinearAdopt(LandscapeSuite.Data.BlockDef def, LandscapeSuite.Data.CategorySymbol sym)
        {
            string layer = LayerFor(def, "Runs");
            Log("linear › select the lines to adopt as " + def.Name + "…");
            LandscapeSuite.Drawing.LinearPlacer.AdoptSelected(def, sym, layer, (n, m) =>
            {
                // The callback is marshalled to the palette's dispatcher before it touches the
                // database, log or coverage.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The symbol is recorded only after at least one run is adopted; m is the
                    // adopted length, converted to the bill's length unit for the log.
                    if (n > 0)
                    {
                        try { LandscapeSuite.Data.Db.SetBlockSymbol(def.Id, sym.Id); }
                        catch { }
                    }
                    Log(n > 0
                        ? "linear › " + n.ToString() + " run(s) adopted as " + def.Name + " — "
                          + LandscapeSuite.Core.BillUnits.Said(LandscapeSuite.Core.BillUnits.Len(m), "0.##", LandscapeSuite.Core.BillUnits.LenWord())
                          + " on " + layer + "."
                        : "linear › nothing adopted.");
                    RefreshCoverage(true);
                }));
            });
        }

        /// <summary>Places a plant with its symbol: an area symbol hatches picked boundaries, a point
        /// symbol is placed one by one, along a path (pathMode 1) or filled by density (pathMode 3).</summary>
        private void PlacePlantSymbol(LandscapeSuite.Data.BlockDef plant, LandscapeSuite.Data.CategorySymbol sym, string layer, bool useNative = false, int pathMode = 0)
        {
            if (sym.IsHatch)
            {
                if (pathMode == 1)
                {
                    Log("place › along-path is for point symbols (trees/shrubs), not area hatches. Assign " + plant.Name + " a block symbol via ◈ Symbols.");
                    return;
                }

                double perM2 = 0;
                string densityWhy = null;
                // Only fill-by-density asks the user; the other modes use a density only when one
                // is already known, and otherwise pass 0.
                if (pathMode == 3)
                {
                    perM2 = ResolvePlantDensity(plant, "Fill the Area", out densityWhy);
                    if (perM2 < 0)
                    {
                        Log("place › cancelled.");
                        return;
                    }
                }
                else
                {
                    var known = LandscapeSuite.Core.PlantDensity.Resolve(plant.Id);
                    if (known.Known)
                    {
                        perM2 = known.PerM2;
                        densityWhy = known.Why;
                    }
                }

                // The item's own first hatch slot, where it names a pattern, is what is hatched.
                var hatch = sym;
                try
                {
                    foreach (var slot in LandscapeSuite.Data.Db.GetBlockHatches(plant.Id, ""))
                    {
                        // Only slot 0 with a pattern replaces the symbol's hatch. Its scale falls
                        // back to the symbol's when it is 0 or below, and its colour when it is
                        // null; its angle is always the slot's own.
                        if (slot.Slot == 0 && !string.IsNullOrEmpty(slot.Pattern))
                        {
                            hatch = new LandscapeSuite.Data.CategorySymbol
                            {
                                Id = sym.Id,
                                CategoryId = sym.CategoryId,
                                Name = sym.Name,
                                Kind = "hatch",
                                HatchPattern = slot.Pattern,
                                HatchScale = slot.Scale > 0 ? slot.Scale : sym.HatchScale,
                                HatchAngle = slot.Angle,
                                HatchColor = slot.Color ?? sym.HatchColor,
                            };
                            break;
                        }
                    }
                }
                catch { }

                Log("place › " + plant.Name + " (hatch " + hatch.HatchPattern + ")" + (pathMode == 3 ? " — fill by density" : "")
                    + " — pick closed boundaries in the drawing, Esc to finish…" + (densityWhy != null ? "  " + densityWhy : ""));
                LandscapeSuite.Drawing.HatchPlacer.PlaceLoopNative(plant, hatch, layer, hatched =>
                {
                    if (hatched > 0)
                    {
                        // A hatch symbol with no id cannot be recorded on the item, so only the
                        // placement happens.
                        if (!string.IsNullOrEmpty(sym.Id))
                        {
                            try { LandscapeSuite.Data.Db.SetBlockSymbol(plant.Id, sym.Id); }
                            catch { }
                        }
                        ReloadLibrary();
                    }
                    Log(hatched > 0
                        ? "place › " + (LandscapeSuite.Drawing.HatchPlacer.LastAreaReport ?? hatched.ToString() + " area(s)") + " hatched as " + plant.Name + " on " + layer + "."
                        : "place › nothing hatched.");
                }, perM2, densityWhy);
                return;
            }

            // A point symbol places as the plant itself, drawn from the symbol's file.
            var placing = new LandscapeSuite.Data.BlockDef
            {
                Id = plant.Id,
                CategoryId = plant.CategoryId,
                Name = "LS_P_*",
                SourceRelPath = sym.SourceRelPath,
                Units = sym.Units,
                IsDynamic = sym.IsDynamic,
                Attrs = plant.Attrs,
                PlacementSize = plant.PlacementSize,
                PlacementApp = plant.PlacementApp,
                PlacementPattern = plant.PlacementPattern,
                PlacementFinish = plant.PlacementFinish,
                PlacementColours = plant.PlacementColours,
                PlacementLightVariantId = plant.PlacementLightVariantId,
                SymbolId = sym.Id,
            };

            // The spread is resolved before the density, so cancelling the spread prompt never
            // leads to a density prompt.
            double spread = ResolveSpread(plant);
            if (spread < 0)
            {
                Log("place › cancelled.");
                return;
            }

            double density = 0;
            string why = null;
            if (pathMode == 3)
            {
                density = ResolvePlantDensity(plant, "Fill the Area", out why);
                if (density < 0)
                {
                    Log("place › cancelled.");
                    return;
                }
            }

            string action = pathMode == 3 ? "fill area by density" : pathMode == 1 ? "place along path" : "switching to the drawing";
            Log("place › " + plant.Name + " (" + sym.Name + ") @ spread " + (spread > 0 ? spread.ToString() + "m" : "as-drawn") + " — " + action + "…" + (why != null ? "  " + why : ""));
            int placed = pathMode == 3
                ? LandscapeSuite.Drawing.BlockPlacer.FillArea(placing, layer, (string)null, spread, plant.Name, density, why)
                : pathMode == 1
                    ? LandscapeSuite.Drawing.BlockPlacer.PlaceAlongPath(placing, layer, null, spread, plant.Name)
                    : LandscapeSuite.Drawing.BlockPlacer.PlaceLoop(placing, layer, (string)null, spread, plant.Name);
            // The symbol is recorded on the item only when something was placed, so a cancelled
            // pick leaves the item's symbol as it was.
            if (placed > 0)
            {
                try { LandscapeSuite.Data.Db.SetBlockSymbol(plant.Id, sym.Id); }
                catch { }
                ReloadLibrary();
                DressFollows("placement");
            }
            Log(placed > 0 ? "place › " + placed.ToString() + " × " + plant.Name + " placed on " + layer + "." : "place › nothing placed.");
        }

        /// <summary>The plant's planting density per m²: the one it already has, else the one the user
        /// gives (kept on its card or for the session). Cancelled → -1.</summary>
        private double ResolvePlantDensity(LandscapeSuite.Data.BlockDef plant, string act, out string why)
        {
            why = null;
            // With no plant, 0 is returned rather than -1, so the caller goes on without a density
            // instead of cancelling.
            if (plant == null) return 0;

            var known = LandscapeSuite.Core.PlantDensity.Resolve(plant.Id);
            if (known.Known)
            {
                why = known.Why;
                return known.PerM2;
            }

            System.Collections.Generic.Dictionary<string, string> card = null;
            try { card = LandscapeSuite.Data.Db.ItemProps(plant.Id); }
            catch (System.Exception e) { Fault.Note("SuitePalette — the plant's card for its density", e); }

            var answer = PlantsPerM2AskWindow.Ask(plant.Name, card, act);
            // Any answer without a known reading counts as a cancel (-1), which every caller
            // checks before placing.
            if (answer == null || answer.Reading == null || !answer.Reading.Known)
            {
                why = "cancelled";
                return -1;
            }

            var reading = answer.Reading;
            bool kept = false;
            // When the user chose to keep the value, Touching is stored as its own mark and
            // anything else as a number per m².
            if (answer.Keep)
                kept = answer.Touching
                    ? LandscapeSuite.Core.PlantDensity.SaveTouchingToCard(plant.Id)
                    : LandscapeSuite.Core.PlantDensity.SaveToCard(plant.Id, reading.PerM2);

            // A value that was not kept on the card, whether declined or failed to save, is still
            // remembered for the session, so the next placement of this plant is not asked again.
            if (kept)
                Log("plant › " + plant.Name + " · " + (answer.Touching ? "Touching" : LandscapeSuite.Core.PlantDensity.Fmt(reading.PerM2) + " /m²") + " kept on the card.");
            else
                LandscapeSuite.Core.PlantDensity.RememberForSession(plant.Id, reading);

            why = reading.Why;
            return reading.PerM2;
        }

        /// <summary>The plant's mature spread in metres: its card's value, checked with the user when it
        /// reads above 30 m, else asked. 0 places as drawn; cancelled → -1.</summary>
        private double ResolveSpread(LandscapeSuite.Data.BlockDef plant)
        {
            try
            {
                string raw;
                if (LandscapeSuite.Data.Db.ItemProps(plant.Id).TryGetValue("mature_spread_m", out raw))
                {
                    double spread = ParseSpread(raw);
                    // A card value of 0 or one that does not parse falls through to the prompt
                    // below, as if the card had none.
                    if (spread > 0 && spread <= 30) return spread;
                    // A value above 30 m is asked about rather than used, so that a card written
                    // in another unit (for example 150 read as metres) does not size the symbol
                    // 150 m wide.
                    if (spread > 30)
                    {
                        LandscapeSuite.Core.ThumbnailService.LogLine("place", plant.Name + " SUSPICIOUS spread: raw='" + raw + "' parsed=" + spread.ToString() + " m — asked owner");
                        string corrected = TextPrompt.Ask(null, "Check mature spread",
                            "\"" + plant.Name + "\" mature spread reads as " + spread.ToString() + " m (raw value: \"" + raw + "\") — that looks wrong.\nEnter the intended spread in METERS:", "");
                        // Cancelling the check cancels the placement; a blank or unreadable answer
                        // places the plant as drawn (0).
                        if (corrected == null) return -1;
                        double fixedSpread = ParseSpread(corrected);
                        return fixedSpread > 0 ? fixedSpread : 0;
                    }
                }
            }
            catch { }

            string typed = TextPrompt.Ask(null, "Mature spread",
                "\"" + plant.Name + "\" has no mature-spread value.\nEnter a diameter in metres to size the symbol,\nor leave blank to place it as drawn:", "");
            // Null from the prompt means the user cancelled, so -1 is returned; a blank answer is
            // an empty string and places the plant as drawn.
            if (typed == null) return -1;
            double given = ParseSpread(typed);
            return given > 0 ? given : 0;
        }

        /// <summary>A spread written as a number or a range: a range reads as its middle.</summary>
        private static double ParseSpread(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // Takes whole or decimal numbers, with a point or a comma as separator, and a
            // leading-separator value such as ".5". Only the first two numbers found count, so
            // "2-3 m" reads as 2.5 and "1,5" reads as 1.5.
            var numbers = Regex.Matches(s, @"\d+(?:[.,]\d+)?|[.,]\d+");
            if (numbers.Count == 0) return 0;

            double first;
            // The comma is turned into a point and parsed with the invariant culture, so "1,5"
            // gives 1.5 whatever the machine's locale.
            if (!double.TryParse(numbers[0].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out first)) return 0;
            if (numbers.Count == 1) return first;

            double second;
            // When the second number does not parse, the first stands alone rather than the whole
            // reading being lost.
            if (!double.TryParse(numbers[1].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out second)) return first;
            return (first + second) / 2;
        }

        private static double ParseFirstNumber(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0;
            // Unlike ParseSpread, a comma decimal is not read here: "1,5" gives 1.
            var match = Regex.Match(s, @"\d+(\.\d+)?");
            double value;
            if (!match.Success || !double.TryParse(match.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return 0;
            return value;
        }

        internal void InstallPlacing()
        {
            LandscapeSuite.Drawing.PlacingRun.Types = PlacingTypesNow;
            LandscapeSuite.Drawing.PlacingRun.Resolve = ResolvePlacing;
            LandscapeSuite.Drawing.PlacingRun.PickSymbol = PickPlacingSymbol;
            LandscapeSuite.Drawing.PlacingRun.Placed = AfterPlacing;
            LandscapeSuite.Drawing.RunRecords.Ask = RunRelayAskWindow.Ask; // a worn set's pieces, asked before a way draws
            LandscapeSuite.Core.ActCommands.PlacingTyped = PlaceTyped;     // a typed way runs the remembered type
            InstallDrawAs();
            InstallMakeSet();

            // A way's forms are hosted on Project Items, which opens from the tab and follows the counts.
            LandscapeSuite.Drawing.PlacingRun.Host = HostWay;
            LandscapeSuite.Drawing.PlacingRun.OpenItems = () =>
            {
                try
                {
                    if (_items != null && _items.IsLoaded)
                    {
                        if (_items.RolledUp) _items.OpenBar();
                        _items.Activate();
                    }
                }
                catch (System.Exception e) { Fault.Note("SuitePalette — Project Items did not open from the tab", e); }
            };
            LandscapeSuite.Drawing.PlacingRun.TypesTaken = () =>
            {
                try
                {
                    if (_items != null && _items.IsLoaded && (_items.RunWaiting || _items.Pane.HandedOff))
                        _items.RefreshCounts(_placingRows);    // a way's pick took the ribbon — the count owes its refresh
                }
                catch (System.Exception e) { Fault.Note("SuitePalette — the counts did not follow the list", e); }
            };

            // A picked item, size and variant key lead back to the type they belong to.
            LandscapeSuite.Drawing.PlacingRun.TypeFor = PlacingTypeFor;

            InstallRoads();
            InstallKerbs();
            InstallLaying();
        }

        /// <summary>The placing type an item, size and variant key point to: the exact size first, then
        /// the key's own pick, a piece's article code in the key, a size in the key, else the item's first
        /// type. Null when the item has none.</summary>
        internal LandscapeSuite.Core.Placing.PlacingType PlacingTypeFor(string itemId, string size, string variantKey)
        {
            if (string.IsNullOrEmpty(itemId)) return null;
            var types = PlacingTypesNow().Where(t => t.ItemId == itemId).ToList();
            if (types.Count == 0) return null;
            // A variant key is split on \x01 into its trimmed, non-empty segments; inKey matches a
            // segment without regard to case.
            var segs = (variantKey ?? "").Split('\x01').Select(s => (s ?? "").Trim()).Where(s => s.Length > 0).ToList();
            Func<string, bool> inKey = s => !string.IsNullOrWhiteSpace(s)
                && segs.Any(x => string.Equals(x, s.Trim(), StringComparison.OrdinalIgnoreCase));
            // The order of these fallbacks is what picks the type. An exact size comes before the
            // key's own pick, which comes before matching an article code or size inside the key.
            // Types[0] always ends the chain, so a non-empty list never gives null.
            return types.FirstOrDefault(t => !string.IsNullOrEmpty(size)
                       && string.Equals((t.Size ?? "").Trim(), size.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(t => !string.IsNullOrEmpty(variantKey) && string.Equals(t.Pick, variantKey, StringComparison.Ordinal))
                ?? types.FirstOrDefault(t => t.Piece != null && inKey(t.Piece.ArticleCode))
                ?? types.FirstOrDefault(t => inKey(t.Size))
                ?? types[0];
        }

        /// <summary>Hosts a way's forms on Project Items: opened on the run's type and way when it is not
        /// loaded, else its counts refreshed and the item picked for the run. Null when nothing can be
        /// held.</summary>
        internal WayPane HostWay(string wayId, LandscapeSuite.Core.Placing.PlacingType t)
        {
            try
            {
                LandscapeSuite.Data.BlockDef def = null;
                // Sets and types without an item have no item to read, so def stays null, and
                // below nothing is picked for the run.
                if (t != null && !t.IsSet && !string.IsNullOrEmpty(t.ItemId))
                {
                    try { def = LandscapeSuite.Data.Db.BlockJobFirst(t.ItemId); }
                    catch (Exception e) { Fault.Note("SuitePalette.HostWay — the item was not read", e); }
                }

                if (_items == null || !_items.IsLoaded)
                {
                    // These fields stay set only during ShowProjectItems, and finally clears them,
                    // so a later opening, even after an exception, goes back to the wiring's last
                    // choice.
                    _runOpensOn = t;             // the one answer the opening asks — this
                    _runOpensWay = wayId;        // run's type/way, not the wiring's last choice
                    try { ShowProjectItems(def, true); }
                    finally { _runOpensOn = null; _runOpensWay = null; }
                }
                else
                {
                    // Counts are refreshed only while a run is waiting or the pane has been handed
                    // off, which matches the TypesTaken rule.
                    if (_items.RunWaiting || _items.Pane.HandedOff) _items.RefreshCounts(_placingRows);
                    if (def != null) _items.PickForRun(def, t, wayId);
                }
                return _items != null ? _items.Pane : null;
            }
            catch (Exception e)
            {
                Fault.Note("SuitePalette.HostWay", e);
                return null;
            }
        }

        /// <summary>The drawing's own unit word for a run's sizes, else the project's. No drawing open,
        /// nothing read: millimetres.</summary>
        internal static string DrawingUnitQuiet()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var u = doc == null ? null : ThumbnailService.UnitShortOf(doc.Database);
                // "unitless" is treated like no unit and falls through to the project's unit, and
                // then to mm.
                if (string.IsNullOrEmpty(u) || u == "unitless") u = ThumbnailService.ProjectUnitName();
                return string.IsNullOrEmpty(u) || u == "unitless" ? "mm" : u;
            }
            catch { return "mm" ; }
        }

        /// <summary>Starts placing a soft landscape item by a way, in the size asked or its first size.
        /// False when the item or way is not one this places.</summary>
        internal bool StartPlacing(LandscapeSuite.Data.BlockDef def, string wayId, string size)
        {
            if (def == null || LandscapeSuite.Core.Placing.PlacingWays.Of(wayId) == null) return false;
            // A locked card takes the run out of your own hands, the way the placing does.
            if (LockedDoor("place")) return true;
            def = GuardGuest(def);
            if (def == null) return true;                       // the note was the answer — the chooser is not opened

            // False only for items outside "soft", so the caller can offer them to another placer.
            if (DomainOfDef(def) != "soft") return false;

            System.Collections.Generic.List<string> sizes;
            try { sizes = SizeLabels(def.Id); }
            catch (System.Exception e) { Fault.Note("SuitePalette.StartPlacing — the sizes were not read", e); sizes = new System.Collections.Generic.List<string>(); }
            // A requested size is kept when it is one of the item's sizes, otherwise the first is
            // used; an item without sizes keeps any size it was given.
            if (sizes.Count > 0) size = LandscapeSuite.Core.Types.PlantSizes.PickOrFirst(sizes, size);
            else if (string.IsNullOrEmpty(size)) size = "";

            var t = new LandscapeSuite.Core.Placing.PlacingType
            {
                ItemId = def.Id,
                Name = def.Name,
                Size = size ?? "",
                Domain = "soft",
            };
            t = ResolvePlacing(t);
            // A hatch type whose symbol definition did not resolve cannot be drawn, so this placer
            // declines it.
            if (t.IsHatch && t.SymDef == null) return false;

            // The code and count come from the type list's own row, so the run reads the same.
            try
            {
                var row = PlacingTypesNow().FirstOrDefault(x => x.SameAs(t));
                if (row != null) { t.Code = row.Code; t.Placed = row.Placed; }
            }
            catch (System.Exception e) { Fault.Note("SuitePalette.StartPlacing — the type's code and count were not read", e); }

            var way = LandscapeSuite.Core.Placing.PlacingWays.Of(wayId);
            Log("place › " + t.Title + " — " + way.Name + " (" + way.Command + ").");
            LandscapeSuite.Core.ActCommands.RunWay(wayId, t);
            return true;
        }

        /// <summary>Runs a typed way with the type last placed, else the most recent type still on the
        /// list.</summary>
        private void PlaceTyped(string wayId)
        {
            LandscapeSuite.Core.Placing.PlacingType pick = null;
            var types = PlacingTypesNow();
            var last = LandscapeSuite.Core.Placing.PlacingMemory.Last;
            // The last placed type counts only while an equal type is still on the list; otherwise
            // recent keys are tried newest first. Pick may stay null, and Run is still called.
            if (last != null) pick = types.FirstOrDefault(x => x.SameAs(last));
            if (pick == null)
            {
                foreach (var key in LandscapeSuite.Core.Placing.PlacingMemory.Recent())
                {
                    pick = types.FirstOrDefault(x => x.Key == key);
                    if (pick != null) break;
                }
            }
            LandscapeSuite.Drawing.PlacingRun.Run(wayId, pick);
        }

        private static System.Collections.Generic.List<string> SizeLabels(string itemId)
        {
            var sizes = LandscapeSuite.Data.Db.GetBlockSizes(itemId) ?? new System.Collections.Generic.List<LandscapeSuite.Data.BlockSize>();
            return LandscapeSuite.Core.Types.PlantSizes.LabelsInOrder(sizes);
        }

        internal System.Collections.Generic.List<LandscapeSuite.Core.Placing.PlacingType> PlacingTypesNow()
        {
            var rows = new System.Collections.Generic.List<LandscapeSuite.Core.Placing.PlacingType>();

            // The code table is read once for the whole list. Nothing loaded, the rows carry no code.
            object codeCtx = null;
            try { codeCtx = LandscapeSuite.Drawing.CalloutPlacer.LoadCodeCtx(); }
            catch (System.Exception e) { Fault.Note("SuitePalette.PlacingTypesNow — the codes were not read", e); }

            // One count of the drawing, read once for the whole list, hands each row what the
            // project already holds of it. A count that fails hands out none.
            System.Collections.Generic.List<LandscapeSuite.Core.CountRow> rows2 = null;
            try { rows2 = LandscapeSuite.Core.JobCount.BillRows(); }
            catch (System.Exception e) { Fault.Note("SuitePalette.PlacingTypesNow — the count was not read", e); }
            // The count is kept for the refreshes in HostWay and TypesTaken, so they reuse this
            // list's counts instead of counting again; it stays null when the count fails.
            _placingRows = rows2;

            System.Collections.Generic.List<LandscapeSuite.Data.BlockDef> blocks;
            try { blocks = LandscapeSuite.Data.Db.GetJobBlocks() ?? new System.Collections.Generic.List<LandscapeSuite.Data.BlockDef>(); }
            catch (System.Exception e)
            {
                Fault.Note("SuitePalette.PlacingTypesNow — the project's items were not read", e);
                // When the items cannot be read, an empty list is returned unordered, without the
                // set rows.
                return rows;
            }

            SoftscapeRootId();

            foreach (var b in blocks)
            {
                if (b == null || DomainOfDef(b) != "soft") continue;
                try
                {
                    var sym = WornSymbol(b);
                    bool isHatch = IsHatchPlant(b, sym);

                    // How an area item is worn — as an area or as plants.
                    string drawAs = null;
                    if (isHatch)
                    {
                        try { drawAs = LandscapeSuite.Core.Placing.DrawAs.Of(b.Id); }
                        catch (System.Exception e) { Fault.Note("SuitePalette.PlacingTypesNow — the card's Draw As", e); }
                    }

                    // What the item's area boundaries already answer for worn as an AREA — one total,
                    // whatever its sizes. A point item, or one worn as plants, has none.
                    string placedWords = isHatch && drawAs != "plants"
                        ? AreaWords(rows2, b) : null;

                    var sizes = SizeLabels(b.Id);
                    // An item without sizes still gets one row, with an empty size.
                    if (sizes.Count == 0) sizes.Add(""); // one row, nothing asked of the size

                    foreach (var sz in sizes)
                    {
                        string code = null;
                        // With no code table loaded, rows get an empty code instead of null.
                        if (codeCtx != null) code = TypeCode(codeCtx, b.Id, sz);
                        rows.Add(new LandscapeSuite.Core.Placing.PlacingType
                        {
                            ItemId = b.Id,
                            Name = b.Name,
                            Size = sz,
                            Code = code ?? "",
                            Domain = "soft",
                            Placed = PlacedAt(rows2, b, sz, sizes.Count),

                            IsHatch = isHatch,
                            DrawAs = drawAs,
                            NoSymbolYet = sym == null,
                            PlacedWords = placedWords,
                        });
                    }
                }
                catch (System.Exception e)
                {
                    Fault.Note("SuitePalette.PlacingTypesNow — " + b.Name + " is not on the Type list", e);
                }
            }

            // The hard landscape's items and lighting's strip cable, in the project's own order.
            foreach (var ob in blocks)
            {
                if (ob != null && DomainOfDef(ob) == "hard")
                {
                    try { rows.AddRange(HardTypesOf(ob, codeCtx, rows2)); }
                    catch (System.Exception e) { Fault.Note("SuitePalette.PlacingTypesNow — " + ob.Name + " is not on the list", e); }
                    continue;
                }
                if (ob != null && DomainOfDef(ob) == "light" && IsLinearCat(ob))
                {
                    try { rows.AddRange(StripTypesOf(ob, codeCtx, rows2)); }
                    catch (System.Exception e) { Fault.Note("SuitePalette.PlacingTypesNow — " + ob.Name + " is not on the list", e); }
                }
            }

            // The fittings and pieces, then the sets at the end.
            try { rows.AddRange(PieceTypesNow(codeCtx, rows2, blocks)); }
            catch (System.Exception e) { Fault.Note("SuitePalette.PlacingTypesNow — the fittings and pieces were not listed", e); }
            // The sets are added outside any try, so a failure here propagates out of the whole
            // list.
            rows.AddRange(SetTypesNow(codeCtx));
            // The final order is set by PlacingTypes.Order with the recent keys, not by the order
            // rows were added.
            return LandscapeSuite.Core.Placing.PlacingTypes.Order(rows, LandscapeSuite.Core.Placing.PlacingMemory.Recent());
        }

        /// <summary>What an area item's boundaries already enclose — one total, nothing sized, read off
        /// the counted rows. Null when nothing is enclosed.</summary>
        private static string AreaWords(System.Collections.Generic.List<LandscapeSuite.Core.CountRow> rows, LandscapeSuite.Data.BlockDef b)
        {
            if (rows == null) return null;
            double m2 = 0;
            foreach (var r in rows)
                if (r != null && r.Registered && LandscapeSuite.Core.CountEngine.RowIs(r, b)) m2 += r.AreaM2;
            // !(m2 > 0) also turns a NaN total into null.
            if (!(m2 > 0)) return null;
            var ll = LandscapeSuite.Core.BillUnits.Area(m2);
            // Below 100 one decimal shows, so a small strip does not read as a whole number.
            return LandscapeSuite.Core.BillUnits.AreaText(m2, ll < 100 ? "0.#" : "0", false);
        }

        private static double PlacedAt(System.Collections.Generic.List<LandscapeSuite.Core.CountRow> rows, LandscapeSuite.Data.BlockDef b, string size, int sizeCount)
        {
            if (rows == null) return 0;
            double n = 0;
            foreach (var r in rows)
            {
                if (r == null || !r.Registered || !LandscapeSuite.Core.CountEngine.RowIs(r, b)) continue;
                // One size's total is the rows that carry that size, not the item's whole count.
                if (sizeCount > 1 && !string.IsNullOrEmpty(size))
                {
                    bool hit = (LandscapeSuite.Core.CountEngine.VariantKey(r.Variant) ?? "").Split('\x01')
                        .Any(seg => string.Equals(seg ?? "", size, StringComparison.OrdinalIgnoreCase));
                    if (!hit) continue;
                }
                n += r.Qty;
            }
            return n;
        }

        /// <summary>The symbol this item is worn as in this project — the one its project record names,
        /// else its own. Null when the item has none.</summary>
        private LandscapeSuite.Data.CategorySymbol WornSymbol(LandscapeSuite.Data.BlockDef def)
        {
            var id = def.SymbolId;
            // The project record's symbol replaces the item's own only when it names one; a failed
            // read leaves the item's own.
            try { var taken = LandscapeSuite.Data.Db.BlockJobFirst(def.Id); if (taken != null && !string.IsNullOrEmpty(taken.SymbolId)) id = taken.SymbolId; }
            catch (System.Exception e) { Fault.Note("SuitePalette.WornSymbol — the recorded symbol", e); }
            return string.IsNullOrEmpty(id) ? null : LandscapeSuite.Data.Db.GetCategorySymbol(id);
        }

        /// <summary>The category's point symbols — hatches and lines are not a point placement's
        /// answer.</summary>
        private System.Collections.Generic.List<LandscapeSuite.Data.CategorySymbol> BlockSymbolsOf(LandscapeSuite.Data.BlockDef def)
        {
            return (Db.GetCategorySymbols(def.CategoryId) ?? new System.Collections.Generic.List<LandscapeSuite.Data.CategorySymbol>())
                .Where(s => !s.IsHatch && !s.IsLinear)
                .ToList();
        }

        /// <summary>A placing type with its facts resolved: its picture, where it has none, is the one
        /// its way draws, and its photo and shelf are filled in.</summary>
        internal LandscapeSuite.Core.Placing.PlacingType ResolvePlacing(LandscapeSuite.Core.Placing.PlacingType t)
        {
            var r = ResolveFacts(t);
            // Only an empty picture is filled, so a picture the type already has is kept.
            if (r != null && string.IsNullOrEmpty(r.Picture)) r.Picture = DrawsPicture(r);
            if (r != null) WhatFacts(r);
            return r;
        }

        /// <summary>The tab's photo and shelf for an item row; sets are left alone.</summary>
        internal static void WhatFacts(LandscapeSuite.Core.Placing.PlacingType r)
        {
            // Rows without an item and set rows get no photo or shelf.
            if (r == null || string.IsNullOrEmpty(r.ItemId) || LandscapeSuite.Core.Placing.PlacingSets.IsSet(r)) return;
            try
            {
                var def = LandscapeSuite.Data.Db.BlockJobFirst(r.ItemId);
                if (def == null) return;
                // Photo and shelf already set are kept; only empty ones are filled.
                if (string.IsNullOrEmpty(r.Photo)) r.Photo = PhotoFileOf(def);
                if (string.IsNullOrEmpty(r.Shelf)) r.Shelf = LandscapeSuite.Core.Domain.SubName(def.CategoryId, LandscapeSuite.Data.Db.GetCategoriesFlat());
            }
            catch (System.Exception e)
            {
                LandscapeSuite.Core.Fault.Note("SuitePalette.WhatFacts — the tab's photo and shelf", e);
            }
        }

        /// <summary>The item's photo, else its thumbnail, where the file exists; else null.</summary>
        internal static string PhotoFileOf(LandscapeSuite.Data.BlockDef def)
        {
            if (def == null) return null;
            // The photo comes before the thumbnail, and a path is returned only when the file
            // exists at the moment of the call.
            foreach (var path in new[] { def.PhotoPath, def.ThumbPath })
                if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) return path;
            return null;
        }
    }
}
