using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        // ── Project Health ────────────────────────────────────────────
        // One pass over the current project, one window, one manual
        // re-check.
        //
        // The pass uses only data AutoCAD has already given us — sheets,
        // drawings, AREA blocks, the current-project symbol settings, the
        // muted list. It re-reads nothing on a timer, because this tool
        // does not poll.
        //
        // Two guards, both owner rules.
        //
        // First, no checking a drawing that is not open. Reading a closed
        // .dwg is slow, can pop a dialog, and would race AutoCAD for the
        // file. A failure is mostly someone fixing this very drawing: they
        // fix it, save, and press Re-check — by which time the drawing is
        // open and the pass reads this session's own copy, so the fix shows.
        //
        // Second: a list with faults in it only ever changes on a MANUAL
        // re-check or a fresh open. Nothing else may rebuild it. A failure
        // is a thing someone is trying to fix; a list that tidies itself
        // while you work hides the fix you just made — or removes the row
        // you had not read yet. So adding a drawing, or switching jobs,
        // does NOT rebuild a list that has failures; it says so, and leaves
        // the rows where they are.

        private void PaintHealth(LandscapeSuite.Data.Project p, LandscapeSuite.Core.ProblemList list)
        {
            if (_health == null) return;
            var muted = new List<HealthMuted>();
            foreach (var e in ParseMutes())
                muted.Add(new HealthMuted { Key = e.Key, Text = e.Display, When = e.When ?? "" });
            var drawings = new List<string>();
            int sheetCount = 0;
            if (p != null)
            {
                try
                {
                    foreach (var d in LandscapeSuite.Data.Db.GetProjectDrawings(p.Id))
                        if (!string.IsNullOrEmpty(d.Path)) drawings.Add(d.Path);
                }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the drawing register was not read", ex); }
                try { sheetCount = LandscapeSuite.Data.Db.GetSheets(p.Id).Count; } catch { }
            }
            var findings = list.All();
            _healthPics.Clear();
            ReadHealthCats(p);
            var facts = HealthFactsNow(p, sheetCount, drawings.Count, list);
            facts.LastRecord = LastIssueRecord();
            facts.Holds = HoldsNow();
            _health.Load(findings, muted, drawings, facts);
        }
        // The one health pass, however it is asked for. `trigger` names the
        // caller for the timing note and the findings collection. Three
        // callers reach here — the Project Health tab shown by the switcher,
        // the file open, and the placing-lock delta fire — and all of them
        // come through this one path.
        internal LandscapeSuite.Core.ProblemList HealthPass(LandscapeSuite.Data.Project p, string trigger)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();

                // The register check — about the project's whole file set,
                // so it runs here, where a project is in hand.
                if (p != null)
                {
                    try
                    {
                        // The status-record check only: an old scanner's
                        // record is noticed and reported, and no not-yet-
                        // read drawing is opened from here (L1 — that is
                        // Go to Save's job). Do not use Rescan(…, true).
                        var scanResult = LandscapeSuite.Core.DrawingScanner.RescanProject(
                            p.Id, CountBlocks(), CountCats(), rescanOlderRecords: false);
                        if (scanResult != null && scanResult.Scanned > 0) Log("register › " + scanResult.Summary() + ".");
                        if (scanResult != null) foreach (var n in scanResult.Notes)
                            if (n != null && n.Contains("older scanner")) Log("register › " + n);
                    }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.LoadHealth — the register rescan did not run", ex); }
                }
                // The rescan time is taken here so the perf note can split the elapsed total into
                // rescan and Δ pass, e.g. 40 ms at this point and 65 ms at the stop gives "rescan
                // 40 ms · delta 25 ms".
                long swRescan = sw.ElapsedMilliseconds;
                // And the Δ pass, whose answer the Project Health facts line
                // reports in red.
                try { RefreshDeltaMap(force: true); }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.LoadHealth — the Δ pass did not run", ex); }
                sw.Stop();
                using (var pp = LandscapeSuite.Core.Perf.Watch("health pass prep"))
                    pp.Note = "rescan " + swRescan + " ms · delta " + (sw.ElapsedMilliseconds - swRescan) + " ms (" + trigger + ")";
            // Recorded after the stop, so this holds the rescan plus the Δ pass only; collecting
            // the findings below is not counted in it.
            _l3HealthPrepMs = sw.ElapsedMilliseconds;

                // And the findings, with the test seams either side.
                LandscapeSuite.Core.ProblemList list;
                {
                    { var seam = LandscapeSuite.Core.TestSeam.BeforeHealthCollect; if (seam != null) seam(); }
                    // The findings are collected after the rescan and the Δ pass, so they read the
                    // register and Δ state this pass has just refreshed, not the previous pass's.
                    list = CollectProblems(p, trigger);
                    { var seam = LandscapeSuite.Core.TestSeam.AfterHealthCollect; if (seam != null) seam(list); }
                }
                // Kept as the palette's current list before returning, so later readers see the
                // same list the caller is about to paint.
                _problems = list;
                return list;
        }
        internal string HealthRanText(LandscapeSuite.Data.Project p, LandscapeSuite.Core.ProblemList list)
        {
            try
            {
                // Sheet and drawing counts are passed as zero because only the Ran line is wanted
                // here, and that line does not use them.
                return HealthFactsNow(p, 0, 0, list).Ran;
            }
            catch { return ""; }
        }
        // The file the open drawing points into, or null — the one the
        // pass's orange "Actual file" line means, so the map can colour
        // that drawing's row. "Untitled"/empty or a relative path is NOT
        // the file the pass read, and returns null.
        internal static string HealthActivePath()
        {
            return ActiveDocPath();
        }
        private static string ActiveDocPath()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return null;
                var p = doc.Name ?? "";
                // An empty document name is treated like no drawing.
                if (p.Length == 0) return null;
                // An unsaved drawing is "Drawing1.dwg" with no folder. A
                // relative path is not the file the Δ pass was glossed
                // with either — only a full, absolute one is the file.
                try { if (!Path.IsPathRooted(p)) return null; }
                catch { return null; }
                // If the path cannot be normalised, the rooted name is returned as it stands
                // instead of null.
                try { return Path.GetFullPath(p); } catch { return p; }
            }
            catch { return null; }
        }
        // Whether any drawing window is open at all — the Δ pass's
        // "Actual file" row only reads the file the open drawing points
        // into, and that is only meaningful when there is one. False here
        // is the honest "no drawing open" case.
        private static bool AnyDocOpen()
        {
            try
            {
                // The first non-null document is enough; the loop never looks at more than that.
                foreach (Autodesk.AutoCAD.ApplicationServices.Document d
                         in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                    if (d != null) return true;
            }
            catch { }
            // Reached both when the manager lists no documents and when enumerating it throws.
            return false;
        }
        // The facts the Project Health facts block shows.
        private HealthFacts HealthFactsNow(LandscapeSuite.Data.Project p, int sheets, int drawings,
                                           LandscapeSuite.Core.ProblemList list)
        {
            var f = new HealthFacts();
            // Code wins over Name; a project with neither shows an empty job rather than "no
            // project", which is kept for a null project only.
            f.Job = p != null ? (p.Code ?? p.Name ?? "") : "no project";
            f.Checked = DateTime.Now.ToString("HH:mm");

                // The Δ-pass state, so the red and orange lines above it are
                // the real answer, not a "not wired" word. Nothing is
                // recomputed here: these read what the last RefreshDeltaMap
                // left behind.
                f.ActivePath = ActiveDocPath();
                // When no Δ pass has run yet, DeltaLastRead is still the default DateTime, and the
                // current time is shown instead of year 0001.
                f.ReadAt = DeltaLastRead == default(System.DateTime) ? DateTime.Now : DeltaLastRead;
                f.CouldNotRead = DeltaCouldNotRead;
                f.MutedCount = list == null ? 0 : list.Suppressed;
                // Either source is enough to report "no drawing open": the flag the last Δ pass
                // left, or a live check that finds no window now.
                f.NoDrawingOpen = DeltaNoDrawingOpen || !AnyDocOpen();
                // A null list from the Δ pass is shown as empty, so the facts block never holds
                // null here.
                f.ReadFromSave = DeltaReadFromSave ?? new List<string>();
                // The quiet tally of the untagged grey lines, so
                // the palette can say how many don't show at all. Its own
                // guard, so a fault here cannot blank the whole facts block
                // (the same discipline as the Rev read below).
                try { f.Notes = UntaggedNotesNow(); }
                catch (Exception noteEx)
                { LandscapeSuite.Core.Fault.Note("SuitePalette.HealthFactsNow — the grey lines (TA1 3a)", noteEx); }
                if (p != null)
                {
                    try
                    {
                        // The first revision the register gives is the one
                        // shown as the job's standing revision.
                        LandscapeSuite.Data.ProjectRevision first = null;
                        // The loop reads the whole sequence but keeps only the first item; an
                        // empty register leaves first null and shows "—".
                        foreach (var r in LandscapeSuite.Data.Db.GetRevisions(p.Id)) if (first == null) first = r;
                        // An own revision shows its issue name, falling back to Rev when that is
                        // null; the date is added only when present, e.g. "C02 · 12/03".
                        f.Rev = first == null ? "—" : (((first.IsOwn ? (first.IssueName ?? first.Rev) : first.Rev) ?? "")
                                    + (string.IsNullOrEmpty(first.Date) ? "" : " · " + first.Date));
                    }
                    catch { f.Rev = "—"; }
                }
                var shows = new List<string>();
                // The sheet part is left out when there are none, so a job without sheets shows
                // only "N dwg", e.g. "3 sheets · 5 dwg" or "5 dwg".
                if (sheets > 0) shows.Add(sheets + " sheet" + (sheets == 1 ? "" : "s"));
                shows.Add(drawings + " dwg");
                f.Set = string.Join(" · ", shows.ToArray());
                // Singular and plural follow the count, e.g. "1 check ran · none failed" or "7
                // checks ran · 2 could not run".
                f.Ran = _checksRan + " check" + (_checksRan == 1 ? "" : "s") + " ran · "
                    + (_checksFailed == 0 ? "none failed" : _checksFailed + " could not run");
            return f;
        }

        // ── Project Items ────────────────────────────────────────────
        // One tree that lists this project's id-blocks with their current
        // counts. The classification book is its own switcher view and
        // stays that way.

        private void ProjectItems_Click(object sender, RoutedEventArgs e) { ShowProjectItems(); }
        // The plain open (File switcher) — nothing to point to.
        internal void ShowProjectItems() { ShowProjectItems(null); }
        internal void ShowProjectItems(LandscapeSuite.Data.BlockDef focus)
        {
            ShowProjectItems(focus, false);
        }
        // `forRun` marks a window a Place run is about to send clarifier
        // questions to: it is created without an activation, and picks the
        // question's kind out of it.
        internal void ShowProjectItems(LandscapeSuite.Data.BlockDef focus, bool forRun)
        {
            try
            {
                // Refresh the Δ findings BEFORE the window builds,
                // so the warnings appear on the recipe the user just opened.
                try { RefreshDeltaMap(force: true); }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.ShowProjectItems — the Δ pass did not run", ex); }

                // An open window is reused, never doubled; IsLoaded also catches a window that has
                // closed but whose Closed handler has not yet cleared the field.
                if (_items != null && _items.IsLoaded)
                {
                    // A Place-for-it run must NOT steal the drawing the user
                    // is working in, or pop a recipe over it — leave
                    // the run's own window alone while the run is answering.
                    if (forRun) return;
                    _items.Activate();
                    // With no focus the open window is rebuilt in place, so it still reflects the
                    // refreshed Δ findings.
                    if (focus != null) _items.ShowFor(focus); else _items.Build();
                    return;
                }
                var win = new ProjectItemsWindow(_cats);
                _items = win;
                // Cleared only if the field still points at this window, so a window closing late
                // cannot wipe out a newer one.
                win.Closed += (a, b2) => { if (ReferenceEquals(_items, win)) _items = null; };
                // One set of wiring for the Project Items recipe.
                win.ChangeLineStyleRequested = ChangeLightRunStyle;
                win.DeltaFindings = () => DeltaFindings();
                win.ShowHealthRequested = code => ShowHealthFor(code);
                win.OpenLibraryRequested = rootId =>
                {
                    try { ShowLibraryRoot(rootId); }
                    catch (Exception ex) { Log("library › " + ex.Message); }
                };
                win.ShowInLibraryRequested = d => ShowInLibrary(d);
                win.ChangeEveryOneRequested = (d, vk) => ChangeEveryOneFromItems(d, vk);
                win.SelfArticleRequested = d =>
                {
                    try { ShowLightSheet(d, DispOf(d), CatNameOf(d), null, false, false, null); }
                    catch (Exception ex) { Log("card › " + ex.Message); }
                };
                win.ShowCardRequested = d =>
                {
                    try { ShowDataSheet(d, false, null, card: true); }
                    catch (Exception ex) { Log("card › " + ex.Message); }
                };
                win.SheetRequested = (d, vk) =>
                {
                    // A soft piece asked for with no variant key is flagged as needing a size on
                    // its card.
                    bool softNoSize = vk == null && LandscapeSuite.Core.Domain.Of(d, _cats) == "soft";
                    try { ShowDataSheet(d, false, vk, card: true, softNeedsSize: softNoSize); }
                    catch (Exception ex) { Log("card › " + ex.Message); }
                };
                win.NewVariantRequested = d => OpenNewVariantCard(d);
                win.SelectRequested = (d, vk) =>
                {
                    try { GripAndReport(new List<string> { LandscapeSuite.Core.CountEngine.KeyOf(d) }, vk); }
                    catch (Exception ex) { Log("select › " + ex.Message); }
                };
                win.SelectManyRequested = ds =>
                {
                    try { GripAndReport(ds.Select(d => LandscapeSuite.Core.CountEngine.KeyOf(d)).ToList(), null); }
                    catch (Exception ex) { Log("select › " + ex.Message); }
                };
                win.Changed = () =>
                {
                    try { RefreshSchedulesNow(); }
                    catch (Exception ex) { Log("refresh › " + ex.Message); }
                };
                win.DrawRequested = (d, vk, verb) => DrawFromItems(d, vk, verb);
                win.KindOf = d => PlacingKindOf(d);
                win.MixRequested = defs => DrawMixFromItems(defs);
                win.WireRequested = () => LandscapeSuite.Drawing.WireRun.Start(linear: true);
                win.SizeCardRequested = (d, z) => ShowSizeCard(d, z, true);
                win.AddDrawingRequested = () =>
                {
                    // The lock is read again right after the add, so the window reflects whether
                    // the job mismatch has been cleared.
                    WrongJobAdd_Click(null, null);
                    RefreshWrongJobLock();
                };
                // With no resolver set, or when it throws, the type comes back unchanged.
                win.ResolveType = t => { try { return LandscapeSuite.Drawing.PlacingRun.Resolve != null ? LandscapeSuite.Drawing.PlacingRun.Resolve(t) : t; } catch { return t; } };
                win.UnitNow = () => DrawingUnitQuiet();
                win.PaneMade = p => LandscapeSuite.Drawing.PlacingRun.Adopt(p);
                win.EndRunRequested = () => LandscapeSuite.Drawing.PlacingRun.EndRun();
                // The run is ended only when the close goes ahead; a cancelled close leaves it
                // running.
                win.Closing += (s, e) => { if (!e.Cancel) LandscapeSuite.Drawing.PlacingRun.EndRun(); };
                // A reply that never came back must not leave
                // the stream waiting forever: the window going is the fallback.
                win.Closed += (a, b2) => { try { LandscapeSuite.Drawing.PlacingRun.Forget(win.Pane); } catch { } };
                // A window for a run is created without activation,
                // the recipe is picked for it while it waits, then it is
                // shown; a rolled-up one is hidden again straight away.
                if (forRun)
                {
                    // Must be set before Show; once the window is shown it has no effect on that
                    // showing.
                    win.ShowActivated = false;
                    if (focus != null) win.PickForRun(focus, _runOpensOn, _runOpensWay);
                    if (_runOpensOn != null) win.OpenShrunk(_runOpensWay, _runOpensOn);
                }
                win.Show();
                // A rolled-up window is still shown once before it is hidden, so it exists and is
                // loaded for the run.
                if (forRun && win.RolledUp) win.Hide();
                // For a run the recipe was already picked above, so it is not opened a second time
                // over the user's work.
                if (focus != null && !forRun) win.ShowFor(focus);
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("SuitePalette.ShowProjectItems", ex);
                Log("project items › " + ex.Message);
            }
        }
        // A line for the palette log that also lands on the items window's
        // foot when that window is open, so the two always agree.
        internal void ItemsSay(string line, bool bad)
        {
            Log(line);
            try { if (_items != null && _items.IsLoaded) _items.SayFoot(line, bad); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.ItemsSay — the foot line was not written", ex); }
        }
        private bool IsLinearCat(LandscapeSuite.Data.BlockDef def) { return LandscapeSuite.Core.Domain.IsLinearLight(def, _cats); }
        private void DrawFromItems(LandscapeSuite.Data.BlockDef def, string pick, string verb)
        {
            if (def == null) return;
            try
            {
                // A road piece (Items-tab recipe, TA) keeps its own draw
                // verbs — placed as a connected run, or as one big area.
                if (RoadFromItems(def, pick, verb)) return;
                switch (DomainOfDef(def))
                {
                    case "light": DrawLightFromItems(def, pick, verb); break;
                    case "soft": DrawPlantFromItems(def, verb, pick); break;
                    case "furn": DrawFurnitureFromItems(def, verb, pick); break;
                    // Any domain not named above, including an unknown one, is drawn as a hard
                    // piece.
                    default: DrawHardFromItems(def, pick, verb); break;
                }
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("SuitePalette.DrawFromItems — " + verb, ex);
                Log("draw › " + ex.Message);
            }
        }
        private string DomainOfDef(LandscapeSuite.Data.BlockDef def) { return LandscapeSuite.Core.Domain.Of(def, _cats); }

        // A hard piece in the pack: the verb picks the gesture — a section,
        // a laid area, a border, a fence on a wall, an area's edge, or a run.
        private void DrawHardFromItems(LandscapeSuite.Data.BlockDef def, string variantKey, string verb)
        {
            // The return value is discarded; only what the call itself does matters here.
            LandscapeSuite.Core.CountEngine.VariantFromKey(variantKey);
            switch (verb)
            {
                case "sect": ApplyVariantToDef(def, variantKey); PlaceSectionFor(def, variantKey); break;
                case "lay": PaveWith(def, variantKey); break;
                case "border": BorderWith(def, variantKey); break;
                case "onwall": ApplyVariantToDef(def, variantKey); DoFenceOnWall(def, variantKey); break;
                case "areaedge": ApplyVariantToDef(def, variantKey); DoKerbEdge(def, variantKey, null); break;
                case "line":
                case "path": ApplyVariantToDef(def, variantKey); DoKerbRun(def, variantKey); break;
                default:
                    // An unknown verb becomes a run when the piece and variant are a road run, and
                    // a laid area otherwise.
                    if (LandscapeSuite.Core.Placing.PlacingRoads.IsRun(def.Id, variantKey))
                    {
                        ApplyVariantToDef(def, variantKey);
                        DoKerbRun(def, variantKey);
                    }
                    else PaveWith(def, variantKey);
                    break;
            }
        }
        // A soft piece in the pack: a Place run when the verb names a way
        // that starts one; otherwise its symbol placed at a point, along a
        // path, or over an area.
        private void DrawPlantFromItems(LandscapeSuite.Data.BlockDef def, string verb, string size = null)
        {
            var way = LandscapeSuite.Core.Placing.PlacingWays.FromItemsVerb(verb);
            // Falls through to a plain symbol both when the verb names no way and when the run
            // does not start.
            if (way != null && StartPlacing(def, way.Id, size)) return;
            // The size goes in only when one is given; without it no extra data is passed.
            var sec = string.IsNullOrEmpty(size) ? null : new Dictionary<string, string> { { "dimensions", size } };
            switch (verb)
            {
                // The numbers select the gesture: 1 places along a path, 3 over an area, 0 at a
                // point.
                case "path": PlacePlant(def, 1, sec); break;
                case "fill":
                case "area": PlacePlant(def, 3, sec); break;
                default: PlacePlant(def, 0, sec); break;
            }
        }

        // What a pack piece is — one ask, answered in one place. This is the
        // delegate the items window's Draw choice also uses, so the two can
        // no longer disagree on what a piece is.
        internal string PlacingKindOf(LandscapeSuite.Data.BlockDef def)
        {
            if (def == null) return null;
            var cat = DomainOfDef(def);
            bool hatchHard = false;
            if (cat == "soft")
            {
                // The three-lane art dispatch reads whether this soft article
                // lands hatch — a Path gesture must read the same atlas
                // choice. A read that falls over leaves hatch false (the
                // guard's "landscape" stands), not silence.
                try
                {
                    var sym = WornSymbol(def);
                    // Hatch counts only when the symbol is a hatch plant and the item's properties
                    // do not ask for it to be drawn as plants.
                    hatchHard = IsHatchPlant(def, sym)
                        && !LandscapeSuite.Core.Placing.DrawAs.IsPlants(LandscapeSuite.Data.Db.ItemProps(def.Id));
                }
                catch (Exception ex)
                { LandscapeSuite.Core.Fault.Note("SuitePalette.PlacingKindOf — the symbol was not read", ex); }
            }
            return LandscapeSuite.Core.Placing.PlacingKinds.OfDomain(cat, cat == "light" && IsLinearCat(def), hatchHard);
        }
        // A Mix pick drives the Fill an Area run in mixes: the first
        // ticked article owns the one gesture and each later bay lands on
        // the next article's turn — an even split preset once a second is
        // ticked.
        private void DrawMixFromItems(List<LandscapeSuite.Data.BlockDef> defs)
        {
            if (defs == null || defs.Count == 0) return;
            if (LockedDoor("place")) return;
            List<LandscapeSuite.Core.Placing.PlacingType> types;
            try { types = PlacingTypesNow(); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.DrawMixFromItems — the Type list", ex); types = new List<LandscapeSuite.Core.Placing.PlacingType>(); }
            var turns = new List<LandscapeSuite.Core.Placing.PlacingType>();
            foreach (var d0 in defs)
            {
                var d1 = GuardGuest(d0);
                // One refused guest stops the whole mix before anything is logged or started.
                if (d1 == null) return; // a guest the host would not take
                // A type with a piece is a variant of the item, not the item itself; with no plain
                // type to match, a bare soft one is made so the article still takes its turn.
                var t = types.FirstOrDefault(x => x.ItemId == d1.Id && x.Piece == null)
                      ?? new LandscapeSuite.Core.Placing.PlacingType
                    {
                        ItemId = d1.Id, Name = d1.Name, Size = "", Domain = "soft"
                    };
                turns.Add(t);
            }
            var first = ResolvePlacing(turns[0]);
            // Every ticked article gets the same share, e.g. two split half and half; the logged
            // list shows each share in invariant culture.
            var shares = LandscapeSuite.Core.Placing.MixShares.Even(turns.Select(t => t.Key).ToList());
            Log("place › " + first.Title + " — Fill an Area, " + LandscapeSuite.Core.Placing.MixWords.MixOf(shares.Count)
                + " (" + string.Join(" / ", shares.Select(m => m.Share.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray()) + ").");
            // The shares are handed to the run before the fill way starts, so its first bay
            // already knows the turns.
            LandscapeSuite.Drawing.PlacingRun.NextMix(shares);
            LandscapeSuite.Core.ActCommands.RunWay("fill", first);
        }
        // A furniture piece in the pack: a Place run when one starts for it;
        // otherwise its category's symbol placed as-is (one point, or a
        // connected path).
        private void DrawFurnitureFromItems(LandscapeSuite.Data.BlockDef def, string verb, string sizeId)
        {
            if (StartPlacingPiece(def, verb, sizeId)) return;
            var sec = string.IsNullOrEmpty(sizeId) ? null : new Dictionary<string, string> { { "size_id", sizeId } };
            if (verb == "path") PlacePlant(def, 1, sec); else PlacePlant(def, 0, sec);
        }

        private void DrawLightFromItems(LandscapeSuite.Data.BlockDef def, string lightVariantId, string verb)
        {
            if (verb == "wire") { LandscapeSuite.Drawing.WireRun.Start(linear: true); return; }
            if (StartPlacingPiece(def, verb, lightVariantId)) return;
            // Item codes: pick the code, go — no pre-picking step.
            // The article THIS click means: the shown one when the list
            // still has it; with none, and nothing to pick from, say what
            // to do instead.
            LandscapeSuite.Data.LightVariant lv = null;
            try
            {
                foreach (var v in LandscapeSuite.Data.Db.GetLightVariants(def.Id))
                    if (string.Equals(v.Id, lightVariantId, StringComparison.Ordinal)) { lv = v; break; }
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the article code was not resolved", ex); }
            if (lv == null)
            {
                // codes starts at 1 so that a failed count does not by itself report every code as
                // off.
                int codes = 1, deactivated = 0;
                try
                {
                    codes = LandscapeSuite.Data.Db.GetLightVariants(def.Id).Count;
                    deactivated = LandscapeSuite.Data.Db.HiddenLightCodes(def.Id).Count;
                }
                catch (Exception ex)
                { LandscapeSuite.Core.Fault.Note("SuitePalette — the fitting's codes were not counted", ex); }
                // Only a missing article and a fitting that is not ready together stop the place;
                // otherwise it goes on with lv possibly null.
                if (!LandscapeSuite.Core.Domain.LightReady(false, codes, deactivated))
                {
                    Log(LandscapeSuite.Core.Domain.AllCodesOff(codes, deactivated) ? "place › every code of " + def.Name + " is off this project — put one back in Project Items (↺) first." : "place › pick which code first.");
                    return;
                }
            }
            if (verb == "path") PlaceLightPrepared(def, lv, true);
            else if (verb == "adopt") AdoptLightRuns(def, lv);
            else PlaceLightPrepared(def, lv);
        }
        internal void ProjectItemsRefresh()
        {
            try
            {
                if (_items == null || !_items.IsLoaded) return;
                // Only the stale flag is set here; a burst of changes between idles becomes a
                // single rebuild.
                _itemsDirty = true;
                // The flag stops the handler being added twice, which would otherwise make it run
                // once per addition.
                if (!_itemsIdleHooked)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += ItemsIdle;
                    _itemsIdleHooked = true;
                }
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette — Project items was not marked stale", ex); }
        }
        // Rebuild once AutoCAD goes idle — which is after every command,
        // so an entity added by a command has a handle by then.
        private void ItemsIdle(object sender, EventArgs e)
        {
            try { var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // While a command is still going, the handler stays hooked and waits for a later
                // idle.
                if (d != null && !d.Editor.IsQuiescent) return; }
            catch { }
            try
            {
                // Unhooked before the checks, so each marking leads to at most one rebuild
                // attempt.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= ItemsIdle;
                _itemsIdleHooked = false;
                if (!_itemsDirty) return;
                // Under the redo guard the flag stays set and the settle is asked for; no rebuild
                // is queued.
                if (LandscapeSuite.Core.RedoGuard.Holds()) { LandscapeSuite.Core.LiveCount.SettleAfterTheGuard(); return; }
                _itemsDirty = false;
                // The rebuild goes onto the window's dispatcher so that Build runs on the WPF
                // thread, not inside the AutoCAD idle handler.
                if (_items != null && _items.IsLoaded) _items.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // A window busy with a run is left alone; the flag is already cleared, so it
                    // waits for the next marking.
                    try { if (_items.RunWaiting || _items.Pane.HandedOff || LandscapeSuite.Drawing.PlacingRun.Active) return; // the window keeps still while the run answers
                    // Checked again because the guard may have started between the idle and this
                    // queued call; the flag is set again so the change is not lost.
                    if (LandscapeSuite.Core.RedoGuard.Holds()) { _itemsDirty = true; LandscapeSuite.Core.LiveCount.SettleAfterTheGuard(); return; } // a drawing made under the Undo is again not one
                        _items.Build(); }
                    catch { }
                }));
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette — Project items was not refreshed", ex); }
        }
        // The pill-row flow: write a Handover
        // export for the current job and open the written file. Returns the
        // file path on success, null when there is no project or the export
        // fails.
        internal string ArchiveJob()
        {
            var p = LandscapeSuite.Data.Db.GetCurrentProject();
            if (p == null) { Flash("no project selected."); return null; }
            try
            {
                // Reuse the last schedule's rows when there are any; only
                // when there are none is the count run again.
                var rows = SchedRows();
                if (rows == null || rows.Count == 0)
                {
                    // Any fault in the count is swallowed, and the export goes ahead with whatever
                    // rows are there, which may be none.
                    try { RunCount(false); } catch { /* non-fatal — fall through to empty rows */ }
                    rows = SchedRows();
                }
                string path = LandscapeSuite.Core.Handover.Export(p, rows);
                Flash("handover exported → " + path);
                Log("project › handover exported for " + p.Code + ".");
                // The export is already written and its path returned even if opening the file
                // fails.
                try { Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true }); }
                catch { /* a missing default app is not a job failure */ }
                return path;
            }
            catch (Exception ex) { Flash(ex.Message); return null; }
        }
        // The pill-row "Delete": removes the current job.
        // Returns true when the job was removed.
        internal bool DeleteJob()
        {
            var p = LandscapeSuite.Data.Db.GetCurrentProject();
            if (p == null) { Flash("no project selected."); return false; }
            return DeleteJob(p, null);
        }
        private void AfterJobChanged()
        {
            // The old job's counts are dropped first so the reads that follow cannot pick them up.
            try { LandscapeSuite.Core.CountEngineProject.Forget(); } catch { } // a different job has none of that one's counts
            using (LandscapeSuite.Core.SwitchLog.Time("Live / Held read (RestoreLiveTick)")) RestoreLiveTick();
            using (LandscapeSuite.Core.SwitchLog.Time("the findings collected (RefreshNeeds)"))
            {
                try
                {
                    // A different job has different areas and different fixes —
                    // the findings always follow the current job.
                    var cur = LandscapeSuite.Data.Db.GetCurrentProject();
                    // With no current job the findings are left as they were.
                    if (cur != null) RefreshNeeds(cur);
                }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("AfterJobChanged", ex); }
            }
        }
        // The tab header follows the picked switcher job: the job change
        // runs, then the project pill is refreshed.
        internal void AfterProjectInfoChanged()
        {
            // The job-change work runs before the pill refresh; a fault in it skips the refresh
            // and is only noted.
            try { AfterJobChanged(); RefreshProjectPill(false); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("AfterProjectInfoChanged", ex); }
        }
        // The project's unit, changed in the Project register. prevU is the
        // displayed unit BEFORE the change; this form passes no owner window.
        internal bool ApplyUnitChange(LandscapeSuite.Data.Project p, string prevU, string uv)
            => ApplyUnitChange(p, prevU, uv, null, out _);
    } // SuitePalette

}
