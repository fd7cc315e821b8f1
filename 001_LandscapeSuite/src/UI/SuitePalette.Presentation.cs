/*
 * Part of the SuitePalette control that sends project items to drawing routes and runs the
 * presentation windows. It maps an item and a variant pick to a placing type, then dispatches draw
 * requests to the hard, area or strip routes. It also reports plants that lack a density and acts
 * on the doors of that report. Finally it opens and wires the Presentation and Style Editor
 * windows, each kept as a single instance in the fields _pres and _presStyle. The worn look lives
 * in PresSettings.Hand, where an empty value means nothing is worn, and acts that change the
 * drawing run inside ActCommands.Run and mostly end with PresRefreshScene. Most failures are noted
 * through Fault.Note and the log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using PlacingKinds = LandscapeSuite.Core.Placing.PlacingKinds;
using LandscapeSuite.Drawing.Laying;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// Picks the route by the item's domain: hard items match a listed hard type, soft area
        /// items are resolved, and linear light items match a strip type. Every other item gets
        /// null. Hard items never return null, because an unmatched pick still yields a bare hard
        /// type.
        /// </summary>
        private PlacingType RoadTypeOf(BlockDef def, string pick)
        {
            string dom = DomainOfDef(def);
            object ctx = null;
            // A failed code-context load is swallowed, and a null ctx is passed on to the type
            // builders.
            try { ctx = CalloutPlacer.LoadCodeCtx(); } catch { }
            if (dom == "hard")
            {
                // The match is ordinal, so it is case-sensitive, and a null pick counts as "".
                var ht = HardTypesOf(def, ctx, null).FirstOrDefault(x => string.Equals(x.Pick, pick ?? "", StringComparison.Ordinal));
                // For example, a pick "a" that no listed hard type carries still returns a new
                // type with Pick "a" and Size from VariantWords("a").
                if (ht == null)
                    ht = new PlacingType { ItemId = def.Id, Name = def.Name,
                        Size = ProjectItemsWindow.VariantWords(pick ?? ""), Pick = pick ?? "",
                        Domain = "hard", Road = "hard" };
                return ht;
            }
            if (dom == "soft" && PlacingKindOf(def) == "area")
            {
                // For soft area items the pick travels as Size, and ResolvePlacing fills in the
                // rest.
                var pt = ResolvePlacing(new PlacingType { ItemId = def.Id, Name = def.Name,
                    Size = pick ?? "", Domain = "soft" });
                // If the resolved type no longer reads as an area, the soft item has no route and
                // null is returned.
                return PlacingKinds.Of(pt) == "area" ? pt : null;
            }
            if (dom == "light" && IsLinearCat(def))
            {
                var sts = StripTypesOf(def, ctx);
                // Null picks on either side compare as "", so a variant with no Pick matches an
                // empty request.
                var hit = sts.FirstOrDefault(x => string.Equals(x.Pick ?? "", pick ?? "", StringComparison.Ordinal));
                if (hit == null)
                {
                    // The fallback applies only to an empty pick with exactly one strip type. With
                    // two types and an empty pick, or with a non-empty pick that matches nothing,
                    // the result is null.
                    if (!string.IsNullOrEmpty(pick) || sts.Count != 1) return null;
                    hit = sts[0];
                }
                return hit;
            }
            return null;
        }

        /// <summary>
        /// Builds one strip-route PlacingType per visible light variant of the item. The optional
        /// rows feed DrawnWords so each type can say how much is already drawn.
        /// </summary>
        internal List<PlacingType> StripTypesOf(BlockDef b, object ctx,
            List<LandscapeSuite.Core.CountRow> rows = null)
        {
            var outs = new List<PlacingType>();
            List<LightVariant> vars; HashSet<string> off;
            try
            {
                // A null variant list from the store becomes empty, so the no-variant branch below
                // handles it.
                vars = Db.GetLightVariants(b.Id) ?? new List<LightVariant>();
                off = new HashSet<string>(Db.HiddenLightCodes(b.Id));
            }
            catch (Exception ex) { Fault.Note("SuitePalette.StripTypesOf — " + b.Name + "'s codes", ex); return outs; }
            // A variant is visible when it is non-null and its Id is not among the hidden light
            // codes.
            var shown = vars.Where(v => v != null && !off.Contains(v.Id)).ToList();
            // This tests all variants, not the visible ones. An item with variants that are all
            // hidden returns an empty list, while only an item with no variants at all gets the
            // single bare entry.
            if (vars.Count == 0)
            {
                // The bare entry has empty Size and Pick, takes its code from an empty variant
                // code, and counts drawn amounts with a null key.
                outs.Add(new PlacingType { ItemId = b.Id, Name = b.Name, Size = "", Pick = "", Domain = "light",
                    Road = "strip", Code = CodeOf(ctx, b.Id, ""), PlacedWords = DrawnWords(rows, b, null) });
                return outs;
            }
            foreach (var v in shown)
            {
                // A missing code becomes "" and surrounding spaces are dropped before it is used
                // as Size and for the code lookup.
                string code = (v.Code ?? "").Trim();
                // Pick carries the variant Id while Size carries its trimmed code. Drawn amounts
                // are keyed by CountEngine.LightVariantKey so they line up with the count rows.
                outs.Add(new PlacingType { ItemId = b.Id, Name = b.Name, Size = code, Pick = v.Id,
                    Domain = "light", Road = "strip", Code = CodeOf(ctx, b.Id, code),
                    PlacedWords = DrawnWords(rows, b, CountEngine.LightVariantKey(v)) });
            }
            return outs;
        }

        /// <summary>
        /// Draws one placing type along the way the user chose, dispatching on PlacingKinds.Of(t)
        /// to pavement, runs, plants or light strips.
        /// </summary>
        private void DrawRoad(string wayId, PlacingType t, string choice)
        {
            if (t == null) return;
            BlockDef def = null;
            // A read failure leaves def null, so it is reported below as not on the project.
            try { def = Db.BlockJobFirst(t.ItemId); }
            catch (Exception ex) { Fault.Note("SuitePalette.DrawRoad — the item was not read", ex); }
            if (def == null) { Log("draw › " + t.Name + " is not on the project."); return; }
            string p = PlacingKinds.Of(t);
            // The log line describing the act is written before the act runs, so it appears even
            // if drawing then fails.
            Log("draw › " + t.Title + " — " + PlacingRoads.Act(t, p, wayId, choice) + ".");
            try
            {
                if (p == "hard")
                {
                    // Without a variant key a hard item cannot be drawn, and the user is pointed
                    // to creating one.
                    if (string.IsNullOrEmpty(t.Pick))
                    { Log("draw › " + def.Name + " has no variant yet: ＋ New Variant in Project Items makes one."); return; }
                    // Run-type hard items go to DrawHardFromItems for the path, edge and onwall
                    // ways, and the edge way maps to the "areaedge" mode. Any other way, or a hard
                    // item that is not a run, is laid as pavement.
                    bool run = PlacingRoads.IsRun(t);
                    if (run && wayId == "path") { DrawHardFromItems(def, t.Pick, "path"); return; }
                    if (run && wayId == "edge") { DrawHardFromItems(def, t.Pick, "areaedge"); return; }
                    if (run && wayId == "onwall") { DrawHardFromItems(def, t.Pick, "onwall"); return; }
                    PaveWith(def, t.Pick);
                }
                else if (p == "area")
                {
                    // A non-empty Size is passed on as the "dimensions" wish. An empty Size sends
                    // no wish at all.
                    Dictionary<string, string> wish = string.IsNullOrEmpty(t.Size) ? null
                        : new Dictionary<string, string> { { "dimensions", t.Size } };
                    PlacePlant(def, 3, wish);
                }
                else if (p == "strip")
                {
                    // An empty Pick becomes null. Only the "adopt" choice passes through, and
                    // every other choice becomes "place".
                    DrawLightFromItems(def, string.IsNullOrEmpty(t.Pick) ? null : t.Pick,
                        choice == "adopt" ? "adopt" : "place");
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.DrawRoad", ex); Log("draw › " + ex.Message); }
        }

        // Lay a hard material — choose its plan hatch if it has none, then click inside an
        // outline and the pavement lands on it.
        internal void PaveWith(BlockDef def, string variantKey)
        {
            if (def == null) return;
            // Laying needs a variant key, because hatches and the lay itself are stored per
            // variant.
            if (string.IsNullOrEmpty(variantKey))
            { ItemsSay("Pick a variant to lay it.", true); return; }
            // The active document supplies the database the lay runs in.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Log("lay › open a drawing first."); return; }
            try
            {
                var made = Db.GetBlockHatches(def.Id, variantKey) ?? new List<AllocatedHatch>();
                // A base hatch counts only if its slot is 1 or lower and it has a pattern. For
                // example, hatches only in slot 2 trigger the picker, and a null pick cancels the
                // lay.
                if (!made.Any(h => h.Slot <= 1 && !string.IsNullOrEmpty(h.Pattern))
                    && PickBaseHatchNow(def, variantKey) == null) return;
            }
            catch (Exception ex) { Fault.Note("SuitePalette.PaveWith — the plan hatch was not read", ex); }
            Log("lay › " + def.Name + " · " + ProjectItemsWindow.VariantWords(variantKey)
                + " — Lay: click inside an outline, then Lay.");
            // If the hatch read throws, the fault is noted and the lay still starts here.
            try { LayRun.Pave(doc.Database, def.Id, variantKey, def.Name); }
            catch (Exception ex) { Fault.Note("SuitePalette.PaveWith — LSLAY was not started", ex); Log("lay › " + ex.Message); }
        }

        // Run kerb / edging along a closed outline: pick this variant, click inside any
        // closed outline, then Lay.
        internal void BorderWith(BlockDef def, string variantKey)
        {
            // Same guards as PaveWith but with no base-hatch check, because a border does not need
            // a plan hatch.
            if (def == null) return;
            if (string.IsNullOrEmpty(variantKey))
            { ItemsSay("Pick a variant to run it as a border.", true); return; }
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Log("border › open a drawing first."); return; }
            Log("border › " + def.Name + " · " + ProjectItemsWindow.VariantWords(variantKey)
                + " — Border: click inside any closed outline, then Lay.");
            // The item id, variant key and name are handed to LayRun.Border with the active
            // database.
            try { LayRun.Border(doc.Database, def.Id, variantKey, def.Name); }
            catch (Exception ex) { Fault.Note("SuitePalette.BorderWith — LSBORDER was not started", ex); Log("border › " + ex.Message); }
        }

        /// <summary>
        /// Adds at most one row to the problem list, naming plants counted without a density. It
        /// stops early when there is no list or project, when the check is muted, when there are no
        /// schedule rows, or when there are no faults.
        /// </summary>
        private void PlantCountProblems(ProblemList list)
        {
            if (list == null || Db.GetCurrentProject() == null) return;
            if (list.Muted("plantsm2:nodensity")) return;
            var rows = SchedRows();
            if (rows == null || rows.Count == 0) return;
            var faults = PlantBedsHealth.Gather(rows, PlantBeds.ForRow, null);
            if (faults.Count == 0) return;
            try
            {
                // The softscape code map is built read-only and looked up with an empty variant.
                // If this fails, the faults keep no code and the row names the plants instead.
                var ctx = ScheduleBuilder.CodeMap(ScheduleBuilder.ScheduleType.Softscape,
                    rows, CountBlocks(), CountCats(), readOnly: true);
                foreach (var f in faults)
                    if (ctx.TryGetValue(PlantCode.CodeKey(f.ItemId, ""), out var c)
                        && !string.IsNullOrEmpty(c)) f.Code = c;
            }
            catch (Exception ex) { Fault.Note("SuitePalette.PlantCountProblems — the codes were not read; the row names the plants", ex); }
            // The row is built with the project's area unit word, and a null row adds nothing.
            var p = PlantBedsHealth.Row(faults, BillUnits.AreaWord());
            if (p != null) list.Add(p);
        }

        /// <summary>
        /// Acts on a door string from the plant-density row. It returns false only when the door
        /// cannot be split, so every split door counts as handled, even unknown or failing ones.
        /// </summary>
        internal bool PlantCountDoor(string door)
        {
            if (!PlantBedsHealth.SplitDoor(door, out var kind, out var val)) return false;
            try
            {
                if (kind == "card")
                {
                    // The plant is looked up among the palette's definitions first, then in the
                    // database.
                    var def = DefById(val) ?? Db.BlockJobFirst(val);
                    if (def == null) { Log("plants › that plant is not on this project any more."); return true; }
                    ShowDataSheet(def, false, null, false, true, null, false);
                    return true;
                }
                // "leave" marks one item as m²-only, while "leaveall" marks every item that a
                // fresh Gather still reports.
                if (kind == "leave" || kind == "leaveall")
                {
                    var picks = new List<string>();
                    if (kind == "leave") picks.Add(val);
                    else foreach (var f in PlantBedsHealth.Gather(SchedRows(), PlantBeds.ForRow, null)) picks.Add(f.ItemId);
                    int done = 0;
                    // done counts only the items SetM2Only accepted. For example, three faults all
                    // accepted give "3 plants are".
                    foreach (var p in picks) if (PlantBeds.SetM2Only(p, true)) done++;
                    Log(done == 0 ? "plants › nothing changed — no project is open."
                        : "plants › " + done + (done == 1 ? " plant is" : " plants are")
                          + " counted in m² only on this project (turf, seed): the Plants cell stays blank and the BOQ bills the m²."
                          + " Its card's Plants per m² counts it again whenever one is put there.");
                    // Schedules are refreshed only when something changed, but health is reloaded
                    // either way.
                    if (done > 0) try { RefreshSchedulesNow(); } catch (Exception exx)
                    { Fault.Note("SuitePalette — the schedules were not read again after Leave It, m² Only", exx); }
                    LoadHealth();
                    return true;
                }
                Log("plants › that door is not known: " + door);
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the plants door did not act: " + door, ex); }
            return true;
        }

        /// <summary>
        /// Opens the Presentation window, or brings the one already open to the front. It then
        /// wires each window request to an engine act and starts tracking the window.
        /// </summary>
        internal void ShowPresentation()
        {
            try
            {
                if (_pres != null) { _pres.Activate(); return; }
                var set = PresSettings.Read();
                int n, sp, spIn;
                // Peek's three counts and the scene's instance count are handed to the window
                // unchanged.
                var scene = Drawing.Presentation.PresEngine.Peek(out n, out sp, out spIn);
                var win = new PresentationWindow(Core.Presentation.PresRecord.All(), set,
                    SpeciesOf(scene), n, sp, spIn, scene.InstanceCount); _pres = win;
                PresHardDoors(win, scene);
                // The field is cleared only if it still holds this window, so a newer window is
                // not forgotten.
                win.Closed += (s, ev) => { if (_pres == win) _pres = null; };
                // A requested look stops on a locked drawing and saves the settings first. A
                // failed save is only noted, and the look still runs.
                win.LookRequested = (r, s) =>
                {
                    if (PresLocked(win)) return;
                    try { s.Save(); } catch (Exception ex)
                    { Fault.Note("presentation › settings not saved", ex); }
                    ActCommands.Run("LSPRESLOOK", () =>
                    {
                        var rep = Drawing.Presentation.PresEngine.Look(r, s);
                        if (rep == null) { Log("presentation › not applied"); win.Say("not applied — see the log", true); return; }
                        Log("presentation › " + rep.Line());
                        // The message is flagged when the look touched neither species nor areas.
                        win.Say(rep.Line(), rep.Species == 0 && rep.Areas == 0);
                        PresRefreshScene();
                    });
                };
                // Setting changes are saved at once. The message uses the capitalised name of what
                // changed.
                win.SettingChanged = (s, what) =>
                {
                    try { s.Save(); Log("presentation › " + what + " · kept"); win.Say(PresCap(what) + " · kept — it shows when a hand is worn", false); }
                    catch (Exception ex) { Fault.Note("presentation › setting", ex); win.Say("Not kept — " + ex.Message, true); }
                };
                win.EditRequested = (r, asNew) => ShowStyleEditor(r, asNew);
                win.DeleteRequested = gone => PresDeleteHand(gone);
                win.PaletteRequested = () => ShowPresentationPalette();
                // Dressing goes through the library act with no callback, so its message reaches
                // the window through _pres.
                win.DressRequested = () =>
                {
                    if (PresLocked(win)) return;
                    PresLibraryAct("give their look", null);
                };
                // Undressing runs the engine first and then clears the worn hand. If clearing
                // fails, setNote says so and the message is flagged.
                win.UndressRequested = () =>
                {
                    if (PresLocked(win)) return;
                    ActCommands.Run("LSLIBLOOK", () =>
                    {
                        var res = Drawing.Presentation.PresEngine.Undress();
                        Log("presentation › undressed — " + (res ?? "not run"));
                        string setNote = null;
                        try
                        {
                            var ss = PresSettings.Read();
                            ss.Hand = "";
                            ss.Save();
                            win.Wear("");
                        }
                        catch (Exception exS)
                        {
                            Fault.Note("presentation › undress — the worn look was not cleared", exS);
                            setNote = "the look was not cleared — the drawing will be dressed again";
                        }
                        if (setNote != null) Log("presentation › " + setNote);
                        // The message is flagged when the engine returned nothing or the settings
                        // were not cleared.
                        win.Say(setNote == null ? (res ?? "not undressed — see the log")
                                : (res ?? "undressed") + " — " + setNote,
                                res == null || setNote != null);
                        PresRefreshScene();
                    });
                };
                win.FixRotationRequested = () =>
                {
                    if (PresLocked(win)) return;
                    ActCommands.Run("LSPRESLOOK", () =>
                    {
                        // The engine returns how many placed items it set to rotation zero, and
                        // that count is logged and shown.
                        int n2 = Drawing.Presentation.PresEngine.SetRotationZero();
                        Log("presentation › " + n2 + " placed set to rotation 0 — their shadows point with the sun again");
                        win.Say(n2 + " set to rotation 0", false);
                        PresRefreshScene();
                    });
                };
                // The window is tracked before it is shown.
                TrackJobWindow(win);
                win.Show();
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the Presentation window did not open", ex); Log("presentation › " + ex.Message); }
        }

        // A locked or read-only drawing stops the act, and the log says why.
        private bool PresLocked(PresentationWindow win)
        {
            // DrawingLock.Refuse returns true when the act must stop. The logged reason prefers
            // Why over LastRefusal.
            if (!DrawingLock.Refuse("presentation")) return false;
            Log(DrawingLock.Line("presentation", DrawingLock.Why ?? DrawingLock.LastRefusal));
            return true;
        }

        /// <summary>
        /// Flattens the scene's species entries into a plain list. A null scene gives an empty
        /// list.
        /// </summary>
        private static System.Collections.Generic.List<Core.Presentation.PresSpecies> SpeciesOf(
            Drawing.Presentation.PresScene scene)
        {
            var all = new System.Collections.Generic.List<Core.Presentation.PresSpecies>();
            if (scene != null) foreach (var s in scene.Species) all.Add(s.Species);
            return all;
        }

        /// <summary>
        /// Re-reads the scene into the open window and rewires its hard-paving doors so they act on
        /// current data. Without a window it does nothing.
        /// </summary>
        private void PresRefreshScene()
        {
            if (_pres == null) return;
            try
            {
                int n, sp, spIn;
                var scene = Drawing.Presentation.PresEngine.Peek(out n, out sp, out spIn);
                _pres.SetScene(SpeciesOf(scene), n, sp, spIn, scene.InstanceCount);
                PresHardDoors(_pres, scene);
            }
            catch (Exception ex) { Fault.Note("presentation › refresh", ex); }
        }

        /// <summary>
        /// Fills the hard-paving panel from PresPavingDraw.Health and wires its three requests.
        /// Each closure captures this call's mixes, card and layout, which is why every refresh
        /// calls it again.
        /// </summary>
        private void PresHardDoors(PresentationWindow win, Drawing.Presentation.PresScene scene)
        {
            if (win == null) return;
            var mixes = new System.Collections.Generic.List<ObjectId>();
            var h = Drawing.Presentation.PresPavingDraw.Health(scene, mixes);
            win.HardLayRequested = () =>
            {
                var mdi = Application.DocumentManager.MdiActiveDocument;
                // Lay does nothing without an open drawing or with no unlaid mixes.
                if (mdi == null || mixes.Count == 0) return;
                // The word is "mix" for one and "mixes" for any other count.
                Log("presentation › Lay… on " + mixes.Count + " mix" + (mixes.Count == 1 ? "" : "es")
                    + " not laid — the Lay window opens on them (LSLAY)");
                LayPlacer.OpenOn(mdi.Database, mixes);
            };
            // The first grey item and its variant are captured here for the card request.
            string card = h.GreyFirstItemId, cardVk = h.GreyFirstVariant;
            win.HardCardRequested = () =>
            {
                if (string.IsNullOrEmpty(card)) return;
                try { OpenCardById(card, cardVk); }
                catch (Exception ex) { Fault.Note("presentation › the grey item's card did not open", ex); }
            };
            // Hands the check's layout to AutoCAD's own Page Setup.
            string plotLayout = h.PlotLayout;
            win.HardPlotRequested = () =>
            {
                var mdi = Application.DocumentManager.MdiActiveDocument;
                if (mdi == null || string.IsNullOrEmpty(plotLayout)) return;
                try
                {
                    Core.QueuedCommand.Mark();
                    // The queued string switches CTAB to the layout, with double quotes stripped
                    // so the LISP string stays closed, and then runs PAGESETUP. QueuedCommand.Mark
                    // is called first.
                    mdi.SendStringToExecute("(setvar \"CTAB\" \"" + plotLayout.Replace("\"", "") + "\") _.PAGESETUP ",
                        true, false, true);
                    Log("presentation › the plot check — " + plotLayout + " shown; Page Setup is AutoCAD's own");
                }
                catch (Exception ex) { Fault.Note("presentation › the plot check's layout was not shown", ex); }
            };
            // The health result is handed to the window only after all three requests are wired.
            win.SetHard(h);
        }

        /// <summary>
        /// Runs the library look with the worn record, or with null when nothing is worn. The
        /// result is reported to the log, to the Presentation window and to the optional say
        /// callback.
        /// </summary>
        private void PresLibraryAct(string why, Action<string, bool> say)
        {
            // Settings and record are read before the command is queued, so the act uses the hand
            // worn at request time.
            var set = PresSettings.Read();
            var rec = string.IsNullOrEmpty(set.Hand) ? null : LandscapeSuite.Core.Presentation.PresRecord.Find(set.Hand);
            ActCommands.Run("LSLIBLOOK", () =>
            {
                var rep = Drawing.Presentation.PresEngine.Library(rec, set);
                if (rep == null)
                { Log("presentation › library act — not run"); if (say != null) try { say("The drawing was not redrawn — see the log", true); } catch { } return; }
                Log("presentation › library act (" + why + ") — " + rep.Line()
                    + (rep.Dress != null ? " · " + rep.Dress.Line() : ""));
                if (_pres != null) try { _pres.Say(rep.Line(), false); } catch { }
                if (say != null) try { say(rep.Line(), false); } catch { }
                PresRefreshScene();
            });
        }

        /// <summary>
        /// Upper-cases the first character. For example, "shadow" becomes "Shadow", and null or
        /// empty gives "".
        /// </summary>
        private static string PresCap(string s) => string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);

        // The Presentation window's Delete act, for a project look only. What wore it
        // wears the look it came from, or the pencil.
        private void PresDeleteHand(LandscapeSuite.Core.Presentation.PresRecord gone)
        {
            // Only records marked Office are deleted, and a locked drawing stops the act when the
            // window is open.
            if (gone == null || !gone.Office) return;
            if (_pres != null && PresLocked(_pres)) return;
            // The fallback look is the record's From, or "pencil" when From is empty.
            string fallback = string.IsNullOrEmpty(gone.From) ? "pencil" : gone.From;
            gone.Delete();
            // Deletion is confirmed by looking the key up again. A record still found means the
            // delete failed, and nothing else changes.
            if (LandscapeSuite.Core.Presentation.PresRecord.Find(gone.Key) != null)
            {
                if (_pres != null) _pres.Say(gone.Name + " was not deleted — see the log", true);
                return;
            }
            Log("presentation › " + gone.Name + " deleted — what wore it wears " + fallback);
            // A Style Editor open on the deleted look is closed. Keys are compared
            // case-insensitively.
            if (_presStyle != null && string.Equals(_presStyle.Record.Key, gone.Key, StringComparison.OrdinalIgnoreCase))
            {
                try { _presStyle.Close(); } catch { }
            }
            var set = PresSettings.Read();
            // Only when the deleted look was worn does the hand move to the fallback and the
            // drawing get dressed again.
            if (string.Equals(set.Hand, gone.Key, StringComparison.OrdinalIgnoreCase))
            {
                set.Hand = fallback;
                // A failed save is reported, yet the window and the re-dress still go ahead.
                try { set.Save(); }
                catch (Exception exs)
                {
                    Fault.Note("presentation › delete — the worn look was not moved to " + fallback, exs);
                    if (_pres != null) _pres.Say("The worn look was not saved as " + fallback
                        + " — the drawing may be dressed again in " + gone.Name, true);
                }
                if (_pres != null)
                {
                    _pres.SetHands(LandscapeSuite.Core.Presentation.PresRecord.All());
                    _pres.Wear(fallback);
                }
                PresReapply(gone.Name + " deleted");
                return;
            }
            if (_pres != null)
            {
                _pres.SetHands(LandscapeSuite.Core.Presentation.PresRecord.All());
                _pres.Say(gone.Name + " deleted", false);
            }
        }

        // The worn look follows a change in the drawing. Quiet when nothing is worn, and
        // when following did nothing at all.
        private void DressFollows(string why)
        {
            try
            {
                if (string.IsNullOrEmpty(PresSettings.Read().Hand)) return;
                ActCommands.Run("LSPRESLOOK", () =>
                {
                    var again = Drawing.Presentation.PresEngine.Follow();
                    // A null result from Follow means nothing was done, so nothing is logged.
                    if (again == null) return;
                    Log("presentation › the look followed the " + why + " — " + again.Line());
                    PresRefreshScene();
                });
            }
            catch (Exception ex) { Fault.Note("SuitePalette.DressFollows — " + why, ex); }
        }

        // Re-dress the drawing in the worn look. Undressed, the drawing wears the Working
        // look and is told so.
        private void PresReapply(string why)
        {
            // Re-applies the worn look through PresEngine.Look inside a command.
            var set = PresSettings.Read();
            if (string.IsNullOrEmpty(set.Hand))
            { Log("presentation › " + why + " — Working is worn; nothing to re-apply"); return; }
            var rec = LandscapeSuite.Core.Presentation.PresRecord.Find(set.Hand);
            // A worn key with no matching record returns with no log.
            if (rec == null) return;
            ActCommands.Run("LSPRESLOOK", () =>
            {
                var rep = Drawing.Presentation.PresEngine.Look(rec, set);
                Log("presentation › " + why + " — " + (rep == null ? "not applied" : rep.Line()));
                // Only a successful result reaches the window.
                if (_pres != null && rep != null) try { _pres.Say(rep.Line(), false); } catch { }
            });
        }

        // Open the Style Editor for one look — or switch the one already open onto that
        // look. There is never more than one.
        internal void ShowStyleEditor(LandscapeSuite.Core.Presentation.PresRecord record, bool asNew)
        {
            try
            {
                // An open editor is switched to the record and focused instead of opening a second
                // one.
                if (_presStyle != null) { _presStyle.SetRecord(record, asNew); _presStyle.Activate(); return; }
                var win = new StyleEditorWindow(record, asNew); _presStyle = win;
                win.Closed += (s, e) => { if (_presStyle == win) _presStyle = null; };
                // After a save, the hand list is refreshed. If the saved look is already worn, the
                // drawing is redressed through the library act. Otherwise the saved look becomes
                // worn, is saved and shown as worn, and is then applied.
                win.Saved = w =>
                {
                    Log("presentation › " + w.Name + " saved — the project's hand");
                    if (_pres != null) _pres.SetHands(LandscapeSuite.Core.Presentation.PresRecord.All());
                    // The lock is checked only while the Presentation window is open.
                    if (_pres != null && PresLocked(_pres))
                    { win.Say(w.Name + " · saved — the drawing is locked, so it was not dressed", true); return; }
                    var set = PresSettings.Read();
                    if (string.Equals(set.Hand, w.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        // The callback sends the library result into the editor, not only into the
                        // Presentation window.
                        PresLibraryAct(w.Name + " changed", (line, amber) =>
                        {
                            try { win.Say(w.Name + " · saved and worn — " + line, amber); } catch { }
                        });
                        return;
                    }
                    set.Hand = w.Key;
                    // A failed save of the new hand is only noted, and wearing and applying
                    // continue.
                    try { set.Save(); } catch (Exception ex) { Fault.Note("presentation › the worn hand was not kept", ex); }
                    if (_pres != null) _pres.Wear(w.Key);
                    ActCommands.Run("LSPRESLOOK", () =>
                    {
                        var rep = Drawing.Presentation.PresEngine.Look(w, set);
                        if (rep == null) { Log("presentation › " + w.Name + " — not applied"); try { win.Say(w.Name + " · saved, but the drawing was not dressed — see the log", true); } catch { } return; }
                        Log("presentation › " + w.Name + " worn — " + rep.Line());
                        try { win.Say(w.Name + " · saved and worn — " + rep.Line(), false); } catch { }
                        // The Presentation window's message is flagged when no species were
                        // dressed.
                        if (_pres != null) try { _pres.Say(rep.Line(), rep.Species == 0); } catch { }
                        PresRefreshScene();
                    });
                };
                TrackJobWindow(win);
                win.Show();
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the Style Editor did not open", ex); Log("presentation › " + ex.Message); }
        }
    }
}
