/*
 * Builds the "How You Draw It" panel and the several-items summary in the project items window,
 * and sends tile clicks on to drawing, planter commands or the mix. BuildVerbs clears VerbHost and
 * rebuilds it on every call. With several picks it shows the plant ways, where only Fill an Area
 * can be live. In laying-pick mode it shows a single line of text. Otherwise it lays out
 * VerbsFor's library ways and own acts as tiles. A click goes through VerbClicked, which records
 * the verb for the item, then checks the drawing and readiness through the shared picks _pickId,
 * _pickVk and _pickLightId before Draw. The per-item caches _offCache and _codesCache are filled
 * on the first request and reused after that.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using LandscapeSuite.Data;
using LandscapeSuite.Core;
using LandscapeSuite.Core.SiteElements;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class ProjectItemsWindow : Window
    {
        /// <summary>
        /// Summarises the picked items: the quantity placed across the project, how many are in
        /// this drawing, how many differ from the library, and how many are not drawn. It then adds
        /// three action rows under a breadcrumb heading in DetailHost.
        /// </summary>
        private void BuildMany()
        {
            // Ids that ById no longer resolves drop out, so defs can be shorter than the picks,
            // and the heading counts defs, not picks.
            var defs = _picks.Ids.Select(ById).Where(d => d != null).ToList();
            double quantity = 0;
            double placed = 0;
            // measure takes the unit of the first item with a positive quantity. mixed turns true
            // once a later positive item reports another unit, e.g. 12 m² then 4 m. The summed
            // quantity then only chooses the heading branch.
            string measure = null;
            bool mixed = false;
            foreach (var d in defs)
            {
                double pq;
                string m;
                PlacedOf(d, null, out pq, out m);
                quantity += pq;
                // An item with zero quantity neither sets nor compares the unit, so an unplaced
                // item cannot make the picks look mixed.
                if (pq > 0)
                {
                    if (measure == null) measure = m;
                    else if (measure != m) mixed = true;
                }
                placed += InThisDrawing(d);
            }
            int changed = 0;
            foreach (var d in defs)
            {
                try
                {
                    // A failing library comparison is swallowed and that item is simply not
                    // counted as changed.
                    if (Db.DiffWithLibrary(d.Id).Count > 0) changed++;
                }
                catch { }
            }
            var drawn = defs.Select(d => SafeDrawn(d)).ToList();
            // Because SafeDrawn answers true when it cannot tell, still counts only items
            // confirmed not drawn, and the Take Off row is live only when that count is above
            // zero.
            int still = drawn.Count(x => !x);
            var box = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            box.Children.Add(new TextBlock
            {
                Text = (quantity > 0 && !mixed
                    ? ("Placed " + (BillUnits.IsMeasureWord(measure) && BillUnits.Unread() ? "—" : Num(quantity)) + " " + measure + " on this project · "
                       + (BillUnits.IsMeasureWord(measure) && BillUnits.Unread() ? "—" : Num(placed)) + " in this drawing")
                    : quantity > 0 ? ("Placed on this project in more than one unit · " + Num(placed) + " in this drawing")
                    : "None of them is drawn on this project yet"),
                FontSize = 12, Foreground = B("HnInk2"),
                Margin = new Thickness(8, 6, 8, 8), TextWrapping = TextWrapping.Wrap
            });
            // Live only when something of the picks is in this drawing. The action raises
            // SelectManyRequested with the resolved defs, and only if something has subscribed.
            box.Children.Add(ManyRow("◎  Select Placed",
                placed > 0 ? "the " + Num(placed) + " in this drawing, gripped at once" : "nothing of them is in this drawing",
                placed > 0, () => { if (SelectManyRequested != null) SelectManyRequested(defs); }));
            // Live when at least one item differs from the library, and UpdateMany gets every
            // resolved def, changed or not.
            box.Children.Add(ManyRow("⇆  Update From the Library",
                changed == 0 ? "the ones the library changed since: none"
                    : (changed + " of them differ from the library"), changed > 0,
                () => UpdateMany(defs)));
            var drawnCounts = new List<int>();
            // Names and drawn flags go to TakeOffSplit in the same order as defs, and the returned
            // text becomes the Take Off row's line.
            string moveHead = Core.ItemsLaw.TakeOffSplit(defs.Select(d => d.Name).ToList(), drawn, out drawnCounts);
            box.Children.Add(ManyRow("✕  Take Off the Project", moveHead,
                still > 0, () => TakeOffMany(defs, drawn)));
            // The breadcrumb comes from the first item's category as "root › category". It
            // shortens to the root alone when the picks span more than one category, and it is
            // empty when nothing resolved.
            var root = defs.Count > 0 ? (RootNameOf(defs[0].CategoryId) + " › " + CatNameOf(defs[0].CategoryId)) : "";
            if (defs.Select(d => d.CategoryId).Distinct().Count() > 1)
                root = RootNameOf(defs[0].CategoryId);
            DetailHost.Children.Add(Hn.Group(this, defs.Count + " Items Picked", root, null, box));
        }

        /// <summary>True when the item is drawn on the project; also true while the question cannot be asked.</summary>
        private bool SafeDrawn(BlockDef d)
        {
            // Any exception answers true, so an item whose state cannot be read is kept out of the
            // not-drawn count used by Take Off.
            try { return Db.IsDrawnOnJob(d.Id); } catch { return true; }
        }

        /// <summary>
        /// One action row: a left-aligned small button that is enabled only when live, with its
        /// line repeated in small wrapped text below it.
        /// </summary>
        private UIElement ManyRow(string act, string line, bool live, Action go)
        {
            // A DISABLED button draws no tooltip of its own, so the shown line is ON the button and the tooltip is echoed too.
            var row = new StackPanel { Margin = new Thickness(8, 0, 8, 6) };
            var b = Hn.BtnSmall(this, act, go);
            b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
            b.IsEnabled = live;
            // Without this, a disabled button would show no tooltip at all.
            ToolTipService.SetShowOnDisabled(b, true);
            b.ToolTip = line;
            row.Children.Add(b);
            row.Children.Add(new TextBlock
            {
                Text = line, FontSize = 11, Foreground = B("HnInk3"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 2, 0, 0)
            });
            return row;
        }

        /// <summary>
        /// Rebuilds the verb panel from nothing on each call, so callers can run it after any
        /// change of pick, armed verb or drawing state.
        /// </summary>
        private void BuildVerbs()
        {
            VerbHost.Children.Clear();
            if (_picks.Many)
            {
                BuildManyVerbs();
                return;
            }
            var def = Picked();
            // With nothing picked the panel stays empty after the clear.
            if (def == null) return;
            // While picking for laying, only the LayPickLine text is shown, with no tiles.
            if (PickingForLaying)
            {
                var pickLine = new TextBlock
                {
                    Text = LayPickLine(),
                    FontSize = 11.5, Foreground = B("HnInk"),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 8, 10, 8)
                };
                VerbHost.Children.Add(Hn.Titled(this, "How You Draw It", null, null, pickLine));
                return;
            }
            var all = VerbsFor(def);
            // An item with no ways gets no heading at all.
            if (all.Count == 0) return;
            var armed = ArmedVerb(def);
            var kind = ItemKind(def);
            // Library ways go in the first grid. Own acts go in a second grid under a top rule,
            // and only when there are any.
            var lib = all.Where(v => !v.Own).ToList();
            var own = all.Where(v => v.Own).ToList();
            string hint = WaysLine(def, armed);
            // The WaysLine hint is appended after a blank line to every tile's tooltip text.
            Func<string, string> withHint = t => string.IsNullOrEmpty(hint) ? t : (t + "\n\n" + hint);
            var stacks = new StackPanel();
            var libGrid = new UniformGrid
            {
                Columns = TileColumns(), Margin = new Thickness(8, 8, 2, 2),
            };
            foreach (var v in lib)
            {
                var me = v;
                // A library tile lights only when it is the armed key and not switched off.
                bool lit = armed != null && armed.Key == v.Key && !v.Off;
                if (v.Off)
                {
                    // A switched-off way gets a tile with no click action, disabled, and v.Tag in
                    // place of a running line. Its tooltip uses OffTip, or the fixed kerb text
                    // when OffTip is null.
                    var offTile = WayTile(kind, v, lit, false, withHint(v.What + "\n" + (v.OffTip ?? "Round an Edge: signed (Kerbs and Runs, KR16 A), not built yet — draw the kerb Along a Path meanwhile")), null, false, v.Tag);
                    libGrid.Children.Add(offTile);
                    continue;
                }
                // A live library tile starts VerbClicked through its own copy of the verb and
                // shows RunningLine for this item.
                libGrid.Children.Add(WayTile(kind, v, lit, true, withHint(v.What + (lit ? " — armed: the blue button repeats it" : "")),
                    () => VerbClicked(def, me), false, RunningLine(def, v)));
            }
            stacks.Children.Add(libGrid);
            if (own.Count > 0)
            {
                var rule = new Border
                {
                    BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 1, 0, 0),
                    Margin = new Thickness(8, 0, 8, 0)
                };
                var ownGrid = new UniformGrid
                {
                    Columns = TileColumns(), Margin = new Thickness(0, 8, -6, 2),
                };
                foreach (var v in own)
                {
                    var me = v;
                    // Own acts light on the armed key alone, with no Off check.
                    bool lit = armed != null && armed.Key == v.Key;
                    ownGrid.Children.Add(WayTile(kind, v, lit, true, withHint(v.What + (lit ? " — armed: the blue button repeats it" : "")),
                        () => VerbClicked(def, me), true, null));
                }
                rule.Child = ownGrid;
                stacks.Children.Add(rule);
            }
            VerbHost.Children.Add(Hn.Titled(this, "How You Draw It", null, null, stacks));
        }

        private List<BlockDef> ManyDefs()
        {
            // The picked numbers in draw order, resolved to their blocks; a number
            // no longer held drops out quietly.
            return _picks.Ids.Select(ById).Where(d => d != null).ToList();
        }

        /// <summary>
        /// Returns true when PlacingKinds.ManyTake accepts every pick's kind for "fill". Otherwise
        /// why names the first non-plant pick, e.g. a bench among plants. If every pick is a plant
        /// and fill is still refused, why falls back to the one-at-a-time line.
        /// </summary>
        private bool ManyMix(out string why)
        {
            why = null;
            var defs = ManyDefs();
            var kinds = defs.Select(d => ItemKind(d)).ToList();
            if (Core.Placing.PlacingKinds.ManyTake("fill", kinds)) return true;
            var other = defs.Where(d => ItemKind(d) != "plant").Select(d => d.Name).FirstOrDefault();
            why = other != null ? ("Fill an Area takes several plants at once; " + other + " is not a plant drawn with plants. Pick plants only.")
                                : "Drawing is one at a time: pick one to draw it.";
            return false;
        }

        /// <summary>
        /// Shows the plant ways for the several picks whatever their kinds. Only the "fill" tile
        /// can be lit and clickable, and only when ManyMix allows it. The other tiles are disabled
        /// and say drawing is one at a time, and a refused fill tile shows ManyMix's reason.
        /// </summary>
        private void BuildManyVerbs()
        {
            string why;
            bool mixable = ManyMix(out why);
            var box = new StackPanel();
            var ways = Core.Placing.PlacingKinds.Ways("plant");
            var setGrid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = TileColumns(), Margin = new Thickness(8, 8, 2, 2),
            };
            foreach (var pw in ways)
            {
                bool mixWay = pw.Id == "fill";
                var v = new Verb(pw.Id, pw.Glyph, pw.Name, mixWay ? "The Mix, at even shares" : "one at a time");
                // The fill tile's action is DrawMany. Every other tile, and a refused fill, gets
                // no action.
                setGrid.Children.Add(WayTile("plant", v, mixWay && mixable, mixWay && mixable,
                    mixWay && mixable ? ("The Mix opens with the " + _picks.Count + " picked at even shares; change them in The Mix.") : (mixWay ? why : "Drawing is one at a time: pick one to draw it."), (mixWay && mixable) ? (Action)DrawMany : null, false, null));
            }
            box.Children.Add(setGrid);
            VerbHost.Children.Add(Hn.Titled(this, "How You Draw It", null, null, box));
        }

        /// <summary>
        /// Checks again, at click time, in this order: the mix rule, the drawing, then whether
        /// anyone handles MixRequested. Each failure reports and stops before the peek is hidden or
        /// anything is raised.
        /// </summary>
        private void DrawMany()
        {
            string why;
            if (!ManyMix(out why)) { _said = null; Say(why, true); return; }
            CheckDrawing();
            // When the drawing is refused, the guard is rebuilt, the drawing's reason is shown,
            // and TellRefused runs as well.
            if (!_dwgOk) { BuildGuard(); _said = null; Say(_dwgWhy, true); TellRefused(); return; }
            if (MixRequested == null)
            {
                Say("Drawing runs from the palette — this window was opened without it.", true);
                return;
            }
            HidePeek();
            var defs = ManyDefs();
            _said = null;
            var notHere = NotPlacedHere();
            // A NotPlacedHere message, when there is one, is shown as a warning instead of the
            // success line, and the mix still starts.
            if (notHere != null) Say(notHere, true); else
                Say("Fill an Area · " + Core.Placing.MixWords.MixOf(defs.Count) + " — in the drawing now.");
            try
            {
                // An exception from the handler is noted and its message shown, and the window
                // carries on.
                MixRequested(defs);
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("ProjectItemsWindow — the mix did not start", ex);
                Say("Could not start it: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Stores the clicked key for the item under its id, or "" for a null id. Planter keys go
        /// to PlanterWay with the prefix cut off, e.g. the outline key gives "outline". A way
        /// WayMidRun takes over only rebuilds the verbs. Anything else must pass the drawing check
        /// and readiness before Draw.
        /// </summary>
        private void VerbClicked(BlockDef def, Verb v)
        {
            _verb[def.Id ?? ""] = v.Key;
            if (v.Key != null && v.Key.StartsWith(PlanterWayKey, StringComparison.Ordinal)) { PlanterWay(def, v.Key.Substring(PlanterWayKey.Length)); return; }
            if (WayMidRun(def, v.Key, v.Own, v.Name)) { BuildVerbs(); return; }
            CheckDrawing();
            // ReadyToDraw is asked only when the drawing is fine, because of the &&.
            if (!Core.ItemsLaw.VerbClickDraws(_dwgOk && ReadyToDraw(def, v.Key)))
            {
                _said = null;
                // Refusal text: the drawing's reason first, then the item's own NotReadyWhy, then
                // a generic "not ready yet" with the verb's name.
                var why = _dwgOk ? (NotReadyWhy(def) ?? v.Name + " — not ready yet.") : _dwgWhy;
                Say(why, true); BuildVerbs(); BuildActs();
                if (Core.ItemsLaw.RefusalIsAWindow(_dwgOk)) TellRefused();
                return;
            }
            // Both panels are rebuilt before Draw starts, the same as on a refusal.
            BuildVerbs(); BuildActs();
            Draw(def, v);
        }

        /// <summary>Starts one of the planter's own ways at its picked or first type.</summary>
        private void PlanterWay(BlockDef def, string way)
        {
            var keys = VariantsOf(def);
            // The picked variant is used only when this item is the picked one and the key is
            // still among its variants. Otherwise the first variant is used, and with none a
            // message is shown instead.
            string vk = _pickId == def.Id && !string.IsNullOrEmpty(_pickVk) && keys.Contains(_pickVk) ? _pickVk
                : keys.FirstOrDefault();
            if (string.IsNullOrEmpty(vk))
            {
                Say(def.Name + " has no type yet: ＋ New Planter Type makes one on its Planter Card.", true);
                return;
            }
            CheckDrawing();
            if (!_dwgOk) { Say(_dwgWhy, true); return; }
            try
            {
                // Any failure to start the planter command is noted and shown, and it leaves the
                // picks as they were.
                LandscapeSuite.Drawing.Planters.PlanterDraw.Start(def.Id, vk, way);
                Say(def.Name + " · " + VariantWords(vk) + ": follow the command line.", false);
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("ProjectItemsWindow — the planter's way did not start", ex);
                Say("It did not start: " + ex.Message, true);
            }
        }

        /// <summary>
        /// Raises NewVariantRequested for the item and stops at a missing handler or a failure.
        /// Items with a site head only rebuild the actions. Others also say what the card asks for.
        /// </summary>
        private void NewVariant(BlockDef def)
        {
            if (def == null) return;
            _said = null;
            if (NewVariantRequested == null)
            {
                Say("The Variant Card could not be opened from here.", true);
                return;
            }
            try
            {
                NewVariantRequested(def);
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("ProjectItemsWindow — the new Variant card did not open", ex);
                Say("Could not open the Variant Card: " + ex.Message, true);
                return;
            }
            if (SiteHeadOfItem(def) != null)
            {
                BuildActs();
                return;
            }
            Say("The Variant Card opens on " + def.Name + ": pick its size, laying pattern, finish, colour and placement.");
            BuildActs();
        }

        /// <summary>
        /// Called back once the Variant Card has made a variant. With no item or no key it only
        /// rebuilds. Otherwise it picks the item and the new key, shows the given line or a default
        /// one, and rebuilds. Failures are noted but not shown.
        /// </summary>
        internal void VariantMade(BlockDef def, string key, string line)
        {
            try
            {
                if (def == null || string.IsNullOrEmpty(key)) { Build(); return; }
                PickItem(def.Id);
                _pickVk = key;              // after PickItem resets the variant pick
                _said = null;
                Say(string.IsNullOrEmpty(line) ? "Added · " + VariantWords(key) + " — it takes a code the first time it is placed." : line);
                Build();
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("ProjectItemsWindow — the list did not follow the Variant card", ex);
            }
        }

        internal void VariantTakenBack(BlockDef def, string key, string line)
        {
            try
            {
                // The variant pick is cleared only when the key taken back is the very key picked
                // for this same item.
                if (def != null && def.Id == _pickId && string.Equals(_pickVk, key, StringComparison.Ordinal)) _pickVk = null;
                _said = null;
                if (!string.IsNullOrEmpty(line)) Say(line);
                Build();
            }
            catch (System.Exception ex)
            {
                Core.Fault.Note("ProjectItemsWindow — the list did not follow the gate taken back", ex);
            }
        }

        /// <summary>
        /// Turns a variant key into words: non-blank size parts joined by "×", then colour, finish
        /// and model, all separated by " · ". For example, size parts 600 and 300 with colour Grey
        /// and model Flag give "600×300 · Grey · Flag", and a key with nothing readable gives "(no
        /// properties)".
        /// </summary>
        internal static string VariantWords(string vk)
        {
            string size, model, finish, colour;
            CountEngine.SplitVariantKey(vk, out size, out model, out finish, out colour);
            string sl, ss, sst;
            VariantCode.SplitSize(size, out sl, out ss, out sst);
            var dims = new List<string>();
            foreach (var x in new[] { sl, ss, sst })
                if (!string.IsNullOrWhiteSpace(x)) dims.Add(x.Trim());
            var body = new List<string>();
            if (dims.Count > 0) body.Add(string.Join("×", dims.ToArray()));
            foreach (var x in new[] { colour, finish, model })
                if (!string.IsNullOrWhiteSpace(x)) body.Add(x.Trim());
            return body.Count > 0 ? string.Join(" · ", body.ToArray()) : "(no properties)";
        }

        private string DomainOf(BlockDef def)
        {
            return Core.Domain.Of(def, _cats);
        }

        private bool PicksBeforeDrawing(string domain)
        {
            // Hard and Light items need a variant or code picked before a way that asks for one
            // can draw.
            return domain == Hard || domain == Light;
        }

        private string PickWord(string domain)
        {
            return domain == Light ? "code" : "variant";
        }

        /// <summary>
        /// Counts the item's codes taken off the project and caches the count by id with ordinal
        /// comparison. A failed read is noted and cached as 0, and an item without an id gets 0
        /// without caching.
        /// </summary>
        private int CodesOffOf(BlockDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.Id)) return 0;
            if (_offCache == null) _offCache = new Dictionary<string, int>(StringComparer.Ordinal);
            int n;
            if (_offCache.TryGetValue(def.Id, out n)) return n;
            try { n = Db.HiddenLightCodes(def.Id).Count; }
            catch (System.Exception ex) { Core.Fault.Note("ProjectItemsWindow — the codes taken off are not counted", ex); n = 0; }
            _offCache[def.Id] = n;
            return n;
        }

        private bool AllCodesOff(BlockDef def)
        {
            // True only for Light items, and then as Core.Domain.AllCodesOff decides from the
            // listed count and the count taken off.
            return DomainOf(def) == Light && Core.Domain.AllCodesOff(LightCodesOf(def).Count, CodesOffOf(def));
        }

        /// <summary>
        /// The same caching as CodesOffOf. A null result or a failure becomes an empty list, and
        /// later calls return the same cached list object.
        /// </summary>
        private List<LightVariant> LightCodesOf(BlockDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.Id)) return new List<LightVariant>();
            if (_codesCache == null) _codesCache = new Dictionary<string, List<LightVariant>>(StringComparer.Ordinal);
            List<LightVariant> list;
            if (_codesCache.TryGetValue(def.Id, out list)) return list;
            try { list = Db.GetLightVariants(def.Id) ?? new List<LightVariant>(); }
            catch (System.Exception ex) { Core.Fault.Note("ProjectItemsWindow — the article codes are not listed", ex); list = new List<LightVariant>(); }
            _codesCache[def.Id] = list;
            return list;
        }

        private bool IsLinearLight(BlockDef def)
        {
            return Core.Domain.IsLinearLight(def, _cats);
        }

        /// <summary>
        /// Ways that need no pick are always ready. Hard needs some variant picked, Light defers to
        /// Core.Domain.LightReady, Furn is ready when FurnNotReadyWhy has nothing to say, and every
        /// other domain falls to SoftNeedsSize.
        /// </summary>
        private bool ReadyToDraw(BlockDef def, string verbKey = null)
        {
            if (def == null) return false;
            if (!Core.Domain.VerbNeedsPick(verbKey)) return true;
            string domain = DomainOf(def);
            if (domain == Hard) return !string.IsNullOrEmpty(_pickVk);
            if (domain == Light) return Core.Domain.LightReady(!string.IsNullOrEmpty(_pickLightId), LightCodesOf(def).Count, CodesOffOf(def));
            if (domain == Furn) return FurnNotReadyWhy(def) == null;   // the sheet's own order says what is missing
            return !SoftNeedsSize(def);
        }

        private bool SoftNeedsSize(BlockDef def)
        {
            return false;
        }

        /// <summary>
        /// The size label to draw: the item's pick from _sizePick when PlantSizes accepts it, or
        /// else the first label in order. If reading fails it falls back to the raw pick, or "".
        /// </summary>
        private string SoftSizeOf(BlockDef def)
        {
            if (def == null) return "";
            string pick;
            _sizePick.TryGetValue(def.Id ?? "", out pick);
            try { return PlantSizes.PickOrFirst(PlantSizes.LabelsInOrder(SizesOf(def.Id)), pick); }
            catch (System.Exception ex) { Core.Fault.Note("ProjectItemsWindow — the plant's sizes were not read", ex); return pick ?? ""; }
        }

        /// <summary>
        /// Gives the refusal for a Hard item with no variants as a variant or type message,
        /// depending on whether the item has a site head. A Light item that has codes gets "pick a
        /// code", and a Light item whose codes are all off says so. Furn items defer to
        /// FurnNotReadyWhy.
        /// </summary>
        private string NotReadyWhy(BlockDef def)
        {
            string domain = DomainOf(def);
            if (domain == Hard)
            {
                if (VariantsOf(def).Count == 0)
                    return SiteHeadOfItem(def) == null
                        ? (def.Name + " has no variants yet. ＋ New Variant makes one.")
                        : (def.Name + " has no types yet. " + SiteDoors.NewTypeAct(SiteHeadOfItem(def)) + " makes one.");
                return "Pick which variant to draw.";
            }
            if (domain == Light)
            {
                if (LightCodesOf(def).Count != 0) return "Pick which code to draw.";
                if (AllCodesOff(def)) return "Every code of " + def.Name + " is off this project. Put one back to draw it.";
                return null;
            }
            if (domain == Furn) return FurnNotReadyWhy(def);
            if (!SoftNeedsSize(def)) return null;
            return "Pick a size to draw it.";
        }

        /// <summary>
        /// A non-empty answer from the KindOf delegate wins. A failure there is noted, and the kind
        /// then comes from the domain and the linear-light flag.
        /// </summary>
        private string ItemKind(BlockDef def)
        {
            if (def == null) return null;
            try { if (KindOf != null) { string k = KindOf(def); if (!string.IsNullOrEmpty(k)) return k; } }
            catch (System.Exception ex) { Core.Fault.Note("ProjectItemsWindow — the item's kind was not read", ex); }
            return Core.Placing.PlacingKinds.OfDomain(DomainOf(def), IsLinearLight(def), false);
        }

        /// <summary>
        /// Planter items get exactly three fixed ways whose keys carry PlanterWayKey, and no own
        /// acts. Hard items get HardWays built from run, band and run-sort, with their Off, Tag and
        /// OffTip carried over. Other kinds get PlacingKinds.Ways, and all non-planters then get
        /// their own acts marked Own.
        /// </summary>
        private List<Verb> VerbsFor(BlockDef def)
        {
            var verbs = new List<Verb>();
            if (def == null) return verbs;
            var kind = ItemKind(def);
            if (SiteHeadOfItem(def) == "Planters")
            {
                verbs.Add(new Verb(PlanterWayKey + "point", "▣", "Click a Point",
                    "A Rectangle, Round or L-Shape planter by a click, square to the UCS (Turn turns it 90°)."));
                verbs.Add(new Verb(PlanterWayKey + "outline", "⬡", "Draw the Outline",
                    "A closed line drawn or picked; the wall Sits Inside, Outside or Centred on it."));
                verbs.Add(new Verb(PlanterWayKey + "line", "═", "Along a Path",
                    "A trough along a line drawn or picked, Left, Right or Centred on it; counted by the metre."));
                return verbs;
            }
            if (kind == Hard)
            {
                var hardWays = Core.Placing.PlacingKinds.HardWays(HardIsRun(def), BandCapable(def),
                    HardRunSort(def));
                foreach (var hw in hardWays)
                    verbs.Add(new Verb(hw.Key, "▦", hw.Name, hw.Line) { Off = hw.Off, Tag = hw.Tag, OffTip = hw.OffTip });
            }
            else
            {
                foreach (var w in Core.Placing.PlacingKinds.Ways(kind))
                    verbs.Add(new Verb(w.Id, w.Glyph, w.Name, Core.Placing.PlacingKinds.Line(kind, w.Id)));
            }
            foreach (var act in Core.Placing.PlacingKinds.OwnActs(kind))
                verbs.Add(new Verb(act.Key, Core.Placing.PlacingKinds.OwnGlyph(act.Key), act.Value,
                    Core.Placing.PlacingKinds.OwnLine(act.Key)) { Own = true });
            return verbs;
        }

        /// <summary>
        /// A variant can take a band when its size reads with both sides above zero, e.g. 600×300
        /// yes and 0×300 no, and a read failure counts as yes. The picked variant of this item
        /// decides alone, and an item with no variants counts as capable.
        /// </summary>
        private bool BandCapable(BlockDef def)
        {
            if (def == null) return false;
            Func<string, bool> ok = vk =>
            {
                try
                {
                    double l, s;
                    return Db.SizeOfVariant(def.Id, vk, out l, out s) && l > 0 && s > 0;
                }
                catch { return true; }
            };
            if (_pickId == def.Id && !string.IsNullOrEmpty(_pickVk)) return ok(_pickVk);
            var keys = VariantsOf(def);
            return keys.Count == 0 || keys.Any(ok);
        }

        /// <summary>
        /// Asks for the run sort of the picked variant when it is still valid, otherwise of the
        /// first variant, and otherwise of "". Any exception or null answer gives "".
        /// </summary>
        private string HardRunSort(BlockDef def)
        {
            if (def == null) return "";
            try
            {
                var ks = VariantsOf(def);
                string vk = _pickId == def.Id && !string.IsNullOrEmpty(_pickVk) && ks.Contains(_pickVk) ? _pickVk
                          : (ks.FirstOrDefault() ?? "");
                return Core.HardKind.RunSort(def.Id, vk) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// With no variants the item's hard kind must be "Runs". A valid picked variant decides
        /// alone, and otherwise every variant must be a run.
        /// </summary>
        private bool HardIsRun(BlockDef def)
        {
            if (def == null) return false;
            var keys = VariantsOf(def);
            if (keys.Count == 0) return Core.HardKind.OfItem(def.Id) == "Runs";
            if (_pickId == def.Id && !string.IsNullOrEmpty(_pickVk) && keys.Contains(_pickVk))
                return Core.Placing.PlacingRoads.IsRun(def.Id, _pickVk);
            return keys.Count > 0 && keys.All(k => Core.Placing.PlacingRoads.IsRun(def.Id, k));
        }

        /// <summary>Starts dragging the pressed tile once the mouse has moved past the system's drag distance.</summary>
        private void DragMaybe(MouseEventArgs e)
        {
            // Needs a recorded press point, a pressed tile and the left button still held.
            if (!_dragFrom.HasValue || _dragTile == null || e.LeftButton != MouseButtonState.Pressed) return;
            var at = e.GetPosition(this);
            if (Math.Abs(at.X - _dragFrom.Value.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(at.Y - _dragFrom.Value.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Clearing _dragFrom makes the first check return on later moves, so one press starts
            // only one drag.
            var tile = _dragTile;
            _dragFrom = null;
            _dragStarted = true;
            HidePeek();
            StartDrag(tile);
        }
    }
}
