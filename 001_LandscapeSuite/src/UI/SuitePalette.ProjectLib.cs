using System;
using System.IO;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing.Presentation;
namespace LandscapeSuite.UI {
using Autodesk.AutoCAD.Internal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Diagnostics;

public partial class SuitePalette : UserControl {

    /// <summary>
    /// The Presentation Palette: the colours the leaves, the canopies and
    /// the stone are drawn in, and the size of the trees set aside. When it is
    /// saved while something in the drawing is dressed, the dressed species are redrawn
    /// in the new colours.
    /// </summary>
    internal void ShowPresentationPalette() {
        try {
            if (_presPal != null) { _presPal.Activate(); return; }
            int undressed, rotated, stale;
            var pr = PresEngine.Peek(out undressed, out rotated, out stale);
            // undressed counts the species not dressed, so this is the count of dressed ones; Math.Max
            // keeps it at zero when undressed reaches or passes the species count.
            int unset = pr != null ? Math.Max(0, pr.Species.Count - undressed) : 0;
            var win = new PresentationPaletteWindow(PresPalette.Read(), SpeciesOf(pr),
                                                     unset, Core.Presentation.PresSettings.Read().Hand);
            _presPal = win;
            // The closing window clears the field only if it is still the one held, so a window
            // closed late never wipes a newer window's slot.
            win.Closed += (s, ev) => { if (_presPal == win) _presPal = null; };
            win.Saved = p => {
                Log("presentation palette › saved — " + Path.GetFileName(PresPalette.FilePath));
                // The dress-up it sits open over. If there is none, say nothing 
                // about a change — the file is saved and will paint the NEXT one.
                int nr, pg, rl;
                // The dress-up is read again at save time, not taken from the opening read, since
                // the drawing may have changed while the window stayed open.
                var live = PresEngine.Peek(out nr, out pg, out rl);
                // nr counts the species not dressed; when it reaches the species count, nothing
                // dressed is left to redraw, so nothing is redrawn.
                if (live == null || live.Species.Count == 0 || nr >= live.Species.Count)
                    return "nothing in this drawing is dressed, so nothing was redrawn";
                PresLibraryAct("the palette changed", (line, amber) => {
                    // The window may have closed before the redraw reports back; a failed Say must
                    // not break the redraw.
                    try { win.Say("Saved · redrawn — " + line, amber); } catch { }
                });
                return "the dressed species are being redrawn in the new colours";
            };
            TrackJobWindow(win);
            win.Show();
        } catch (Exception ex) {
            Fault.Note("SuitePalette — the Presentation Palette did not open", ex);
            Log("presentation palette › " + ex.Message);
        }
    }

    /// <summary>
    /// The presentation appearance settings — the supplied-species
    /// colour, the production brightness and the binding reference — in their own
    /// window.
    /// </summary>
    internal void ShowPresentationSettings() {
        try {
            if (_presSet != null) { _presSet.Activate(); return; }
            var win = new PresentationSettingsWindow();
            _presSet = win;
            win.Closed += (s, ev) => { if (_presSet == win) _presSet = null; };
            win.RunAct = (name, act) => ActCommands.Run(name, act);
            TrackJobWindow(win);
            win.Show();
        } catch (Exception ex) {
            Fault.Note("SuitePalette — the Presentation Settings window did not open", ex);
            Log("presentation settings › " + ex.Message);
        }
    }

    /// <summary>A command settled (OnCommandEnded): while the Presentation window is
    /// open, look at what its drawing holds now, so a dress-up added — the
    /// set keeps growing — joins the window and the Register without anyone asking.
    /// Nothing open, nothing to follow.</summary>
    private void PresFollowOnSettle() {
        try {
            // A command run by the suite itself is still inside its own act; the scene is
            // refreshed only once that act ends, not part way through it.
            if (_pres == null || ActCommands.Inside) return;
            PresRefreshScene();
        } catch (Exception ex) { Fault.Note("SuitePalette.PresFollowOnSettle", ex); }
    }

    /// <summary>
    /// A project-copy legacy door acting:
    /// <c>files:{id}</c> takes every missing item's file from the library,
    /// <c>file:{item}</c> takes ONE article's,
    /// <c>take:{id}</c> takes the copies the library holds for the members without one,
    /// <c>takeone:{item}</c> takes ONE article's own copy.
    /// Returns whether the word is ours.
    /// </summary>
    internal bool ProjectCopyDoor(string door) {
        string head, tail;
        // A door this method cannot split belongs to some other handler, so false passes it on.
        // Once split, the method always returns true, even for an unknown head or a failure.
        if (!ProjectCopyHealth.SplitDoor(door, out head, out tail)) return false;
        try {
            if (head == "files" || head == "file") {
                var ids = new System.Collections.Generic.List<string>();
                if (head == "file") ids.Add(tail);
                else foreach (var f in Db.MissingFiles())
                    if (!ids.Contains(f.BlockId)) ids.Add(f.BlockId);
                int took = Db.TakeFilesFromLibrary(ids);
                Log(took == 0
                    ? "copies › no file was taken — the library has none of them either."
                    : "copies › took the library's file into this project for " + took
                    + (took == 1 ? " item" : " items")
                    + " — the files only; names, cards and codes stay the project's.");
                // The library is reloaded only when something was taken, but health is always read
                // again so the flag reflects the attempt.
                if (took > 0) ReloadLibrary();
                LoadHealth();
                return true;
            }
            if (head == "take" || head == "takeone") {
                var ids = new System.Collections.Generic.List<string>();
                if (head == "takeone") ids.Add(tail);
                else foreach (var f in Db.MembersWithoutCopy())
                    if (f.InLibrary) ids.Add(f.BlockId);
                int took = Db.TakeMissingCopies(ids);
                Log(took == 0
                    ? "copies › no copy was taken — the library does not have them."
                    : "copies › " + took + (took == 1 ? " item took its copy" : " items took their copies")
                    + " from the library; they count again.");
                if (took > 0) {
                    ReloadLibrary();
                    // The schedule keeps its last reading until the next read;
                    // the items the copies free belong in it now.
                    try { RefreshSchedulesNow(); } catch (Exception e) {
                        Fault.Note("SuitePalette — the schedules were not read again after the copies",
                            e);
                    }
                }
                LoadHealth();
                return true;
            }
            Log("copies › that door is not known: " + door);
        } catch (Exception ex) {
            Fault.Note("SuitePalette — the copies door did not act: " + door, ex);
        }
        // The word was ours even when it failed or was not known, so no other handler should act
        // on it.
        return true;
    }

    /// <summary>A mixed shelf's variants each take their own kind (a kerb a Run,
    /// a step a Flight), so each shelf can schedule the kind it asks for.
    /// Every variant keeps its printed value; each item
    /// stays one item.</summary>
    internal void MixedShelfDoor(string door) {
        string shelfId = MixedShelfHealth.ShelfOfDoor(door);
        Category sh = HardKind.Shelf(shelfId);
        string what = sh != null && !string.IsNullOrEmpty(sh.Name) ? sh.Name : "that shelf";
        try {
            // A door with no shelf is passed as an empty id rather than null.
            int n = Db.GiveVariantsTheirKinds(shelfId ?? "");
            Log(n == 0
                ? "mixed shelf › nothing to give on " + what + " — its variants already carry their kinds."
                : "mixed shelf › " + n + (n == 1 ? " variant on " : " variants on ") + what
                  + " took " + (n == 1 ? "its" : "their") + " own kind (a kerb a Run, a step "
                  + "a Flight); each item stays one item. A copy is in Backups ▸ Before a Change; "
                  + "nothing drawn was changed.");
            if (n > 0) {
                ReloadLibrary();
                try { RefreshSchedulesNow(); } catch (Exception e) {
                    Fault.Note("SuitePalette — the schedules were not read again after the variants took their kinds",
                        e);
                }
            }
        } catch (Exception ex) {
            Log("mixed shelf › the variants did not take their kinds: " + ex.Message
                + ". Nothing was changed.");
            Fault.Note("SuitePalette — Give Each Variant Its Kind did not act", ex);
        }
        // Health is read again on both success and failure, so the window never keeps showing a
        // state from before the attempt.
        LoadHealth();
    }

    /// <summary>
    /// The Drawn-as-its-old-kind doors ("say it" floor): shelf/item/vkind
    /// are locator keys, never file paths. Become lays the runs of the
    /// variant again as its current kind, as one undoable change; Keep records the
    /// decision so the marker clears.
    /// </summary>
    internal void OldKindDoor(string door) {
        string item, vk, path;
        bool keep;
        if (!OldKindHealth.SplitDoor(door, out path, out item, out vk, out keep)) {
            Log("drawn as its old kind › that door is not known: " + door);
            return;
        }
        try {
            // Keep only records the decision, so it needs no open drawing and writes nothing into
            // one.
            if (keep) {
                OldKindHealth.Clear(path, item, vk);
                Log("drawn as its old kind › kept as drawn.");
                LoadHealth();
                return;
            }
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) {
                Log("drawn as its old kind › open the drawing to lay it again.");
                return;
            }
            string word = HardKind.KeyWord(vk);
            // The relay and the clearing run inside one command, so a single undo takes the whole
            // relay back. The marker is cleared only after the relay, so a thrown relay leaves it
            // standing.
            ActCommands.Run("LSRUNSAVE", () => {
                int n = LandscapeSuite.Drawing.Kerbs.KerbRun.RelayRunsOfInline(
                    item, vk, "laid as " + WhatIsIt.A(word));
                OldKindHealth.Clear(path, item, vk);
                Log("drawn as its old kind › " + n + (n == 1 ? " run" : " runs")
                    + " laid again as " + WhatIsIt.A(word)
                    + " · one Ctrl+Z takes it back.");
                try {
                    // The act may finish outside the palette's dispatcher turn; the health reload
                    // is queued onto it rather than run here.
                    Dispatcher.BeginInvoke(new Action(LoadHealth));
                } catch { }
            });
        } catch (Exception ex) {
            Fault.Note("SuitePalette — the Drawn as Its Old Kind door did not act: " + door, ex);
        }
    }

    /// <summary>
    /// The Drawn-with-old-properties doors ("say it" floor):
    /// shelf/item are locator keys, never file paths.
    /// Become redraws the type's runs with its CURRENT shapes via
    /// <see cref="LandscapeSuite.Drawing.Kerbs.KerbRun.RelayRunsOfInline"/>, its access
    /// variants and, for a planter, its planters; Keep records the decision so the
    /// marker clears.
    /// </summary>
    internal void TypePropsDoor(string door) {
        string item, path;
        if (!LandscapeSuite.Core.Types.TypePropsHealth.SplitDoor(door, out path, out item, out bool keep)) {
            Log("drawn with old properties › that door is not known: " + door);
            return;
        }
        try {
            if (keep) {
                LandscapeSuite.Core.Types.TypePropsHealth.Clear(path, item);
                Log("drawn with old properties › kept as drawn.");
                LoadHealth();
                return;
            }
            var note = LandscapeSuite.Core.Types.TypePropsHealth.Find(path, item);
            // The flag is gone from the register since the window was painted; the window is
            // simply refreshed.
            if (note == null) { LoadHealth(); return; }            // a reading already stale
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == null) {
                Log("drawn with old properties › open the drawing to redraw it.");
                return;
            }
            ActCommands.Run("LSRUNSAVE", () => {
                int n = 0;
                foreach (var vk in note.Keys)                      // each shape the type now uses
                    n += LandscapeSuite.Drawing.Kerbs.KerbRun.RelayRunsOfInline(item, vk, note.Title + " as saved");
                // Runs and access variants are both counted in n, so the logged figure is the sum
                // of the two relays.
                foreach (var vk in note.Keys)
                    n += LandscapeSuite.Drawing.Access.AccessRelay.RelayVariantInline(item, vk);
                // The kind is read from the first shape only; all of the type's shapes are taken
                // to share it.
                if (note.Keys.Count > 0 && LandscapeSuite.Core.SiteElements.SiteRead.CardOf(item, note.Keys[0]) == "Planter")
                    LandscapeSuite.Drawing.Planters.PlanterDraw.RedrawOfType(item, note.Keys, note.Title);
                LandscapeSuite.Core.Types.TypePropsHealth.Clear(path, item);
                Log("drawn with old properties › " + n + (n == 1 ? " run" : " runs")
                    + " drawn again with " + note.Title + " as saved · one Ctrl+Z takes it back.");
                try { Dispatcher.BeginInvoke(new Action(LoadHealth)); } catch { }
            });
        } catch (Exception ex) {
            Fault.Note("SuitePalette — the Drawn With Old Properties door did not act: " + door, ex);
        }
    }

    /// <summary>
    /// The Flight-as-paving doors ("say it" floor):
    /// shelf/item are locator keys, never file paths. Keep records
    /// the decision so the marker clears — the flight stays drawn and counted as
    /// paving. Become remembers the flight for the tool the shelf
    /// names and starts LSSTEPS or LSRAMP on the active drawing; the paving it was
    /// laid as stays until it is erased.
    /// </summary>
    internal void FlightAsPavingDoor(string door) {
        string item, path;
        if (!FlightAsPavingHealth.SplitDoor(door, out item, out path, out bool keep)) {
            Log("flight drawn as paving › that door is not known: " + door);
            return;
        }
        try {
            if (keep) {
                FlightAsPavingHealth.Keep(item, path);
                Log("flight drawn as paving › kept as paving: it stays drawn and counted in m².");
                LoadHealth();
                return;
            }
            bool ramp = string.Equals(HardKind.FlightSort(item, path), "Ramp",
                                      StringComparison.OrdinalIgnoreCase);
            // The flight is remembered before the drawing check, so the tool started later, by
            // hand or here, still finds it.
            Db.SetSettingIfChanged(ramp ? "pj_acc_last_ramp" : "pj_acc_last_steps",
                                   item + "|" + path);
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) {
                Log("flight drawn as paving › open the drawing to draw the flight.");
                return;
            }
            Log("flight drawn as paving › " + (ramp ? "Ramp" : "Steps") + ": click the bottom, then the top. The paving it was laid as stays until you erase it.");
            // Marks the command as queued by the palette before it is sent.
            QueuedCommand.Mark();
            // Two cancels clear any command already running before the tool starts; the trailing
            // space submits it.
            doc.SendStringToExecute("\x03\x03_." + (ramp ? "LSRAMP" : "LSSTEPS") + " ", true, false, true);
        } catch (Exception ex) {
            Fault.Note("SuitePalette — the Flight Drawn as Paving door did not act: " + door, ex);
        }
    }

    /// <summary>
    /// The layer-rules doors — the project layer rules' "say it" floor:
    /// "layerrules:take" COPIES the office's rules this project lacks into it;
    /// "layerrules:show" lights what of the suite's stands on layer 0 in this
    /// drawing. Copying draws nothing — no layer in any drawing moves.
    /// </summary>
    internal void LayerRulesDoor(string door) {
        try {
            if (door == "layerrules:take") {
                if (Db.GetCurrentProject() == null) {
                    Log("layer rules › no project is open.");
                    return;
                }
                int copied = Db.SeedOfficeKinds();
                // The cached rules are dropped only after copying, so the next read sees the
                // project's new rules.
                LayerRules.Forget();                              // the ledger re-reads the copied rules
                ToolLayers.Forget();                              // and the action layers
                Log(copied == 0
                    ? "layer rules › the office has no rule this project lacks: nothing was copied."
                    : "layer rules › took the office's " + copied
                      + (copied == 1 ? " layer rule" : " layer rules")
                      + " into this project (once); nothing in any drawing moved. The Standard ▸ Layers shows them.");
                LoadHealth();
                return;
            }
            if (door == "layerrules:show") {
                int shown = LandscapeSuite.Drawing.LayerShow.ShowOursOnZero();
                Log(shown == 0
                    ? "layer rules › nothing of the suite's stands on layer 0 in this drawing."
                    : "layer rules › " + shown + (shown == 1 ? " thing of the suite's stands" : " things of the suite's stand")
                      + " on layer 0 here, lit · Esc clears.");
                return;
            }
            Log("layer rules › that door is not known: " + door);
        } catch (Exception ex) {
            Fault.Note("SuitePalette — the layer rules door did not act: " + door, ex);
        }
    }

    /// <summary>
    /// Pack the open project into one file to hand over: its items, their
    /// drawings, and the patterns they hatch with. A refused pack writes nothing and
    /// says why.
    /// </summary>
    internal void PackProject_Click(object sender, RoutedEventArgs e) {
        var p = Db.GetCurrentProject();
        if (p == null) { DepsOut.Text = "no project selected."; return; }
        try {
            var dlg = new Microsoft.Win32.SaveFileDialog {
                Title = "Pack this project",
                FileName = ProjectHomes.FileName(ProjectHomes.Word(p), "Pack", DateTime.Now, ".ls"),
                DefaultExt = ".ls",
                Filter = Brand.Product + " project (*.ls)|*.ls"
            };
            try {
                dlg.InitialDirectory = LandscapeSuite.Core.ExportFolder.Shelf("Handover");
                // The handover folder is made only as a start place; failing to find or make it
                // still lets the dialog open.
                System.IO.Directory.CreateDirectory(dlg.InitialDirectory);
            } catch { }
            if (ShowOwned(dlg) != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;
            var sizes = ProjectLibrary.Pack(p, Db.ProjectBlockIds(p.Id), Db.ProjectPatterns(p.Id),
                dlg.FileName);
            // Pack reports a refusal as text starting REFUSED instead of throwing; nothing is
            // written in that case.
            if (sizes != null && sizes.StartsWith("REFUSED", StringComparison.Ordinal)) {
                // NOTHING was written: the reason is shown and logged in the output.
                DepsOut.Text = sizes;
                MessageBox.Show(sizes, Brand.Product + " — pack",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            DepsOut.Text = "packed " + sizes + "\n→ " + dlg.FileName;
            Log("project › packed " + sizes + ".");
        } catch (Exception ex) { DepsOut.Text = ex.Message; }
    }

    /// <summary>
    /// Open a project FILE — another session's or a contractor's — and read it as a project
    /// AS IT IS, beside the copy on this computer: its items are shown as its
    /// own, never added into the library.
    /// </summary>
    internal void OpenProjectLib_Click(object sender, RoutedEventArgs e) {
        try {
            var dlg = new Microsoft.Win32.OpenFileDialog {
                Title = "Open a project file",
                Filter = Brand.Product + " project (*.ls;*.lsproj)|*.ls;*.lsproj"
            };
            DialogStart.At(dlg, DialogStart.ProjectFolder() ?? DialogStart.Existing(Db.DefaultProjDir));
            if (ShowOwned(dlg) != true) return;
            string name = ProjectLibrary.Open(dlg.FileName);
            DepsOut.Text = "opened " + name + "\nits items are shown as ITS items — nothing was added to your library.";
            Log("project library › opened " + name + ".");
            AfterProjectLibChanged();
        } catch (Exception ex) { DepsOut.Text = "could not open it: " + ex.Message; }
    }

    internal void CloseProjectLib_Click(object sender, RoutedEventArgs e) => DisconnectProjectLib();

    /// <summary>
    /// Leave a project file the person had OPENED to read, with no dialog.
    /// Closes it and refreshes what depends on the library, so the palette shows this
    /// computer's own again.
    /// </summary>
    private void DisconnectProjectLib() {
        string was = ProjectLibrary.OpenName;
        ProjectLibrary.Close();
        // DepsOut is checked for null because this can run before the palette's controls exist.
        if (DepsOut != null)
            DepsOut.Text = was == null
                ? "no project file was open."
                : "disconnected " + was + " — its items went with it.";
        Log("project library › disconnected.");
        AfterProjectLibChanged();
    }

    /// <summary>
    /// Bring in from an opened project file: a MERGE, never a load.
    /// Opens a project file first when none is, then shows the window to choose what
    /// to take.
    /// </summary>
    internal void ProjMerge_Click(object sender, RoutedEventArgs e) {
        if (!ProjectLibrary.IsOpen) {
            try {
                var dlg = new Microsoft.Win32.OpenFileDialog {
                    Title = "Bring In From Another Project",
                    Filter = Brand.Product + " project (*.ls;*.lsproj)|*.ls;*.lsproj"
                };
                DialogStart.At(dlg, DialogStart.ProjectFolder() ?? DialogStart.Existing(Db.DefaultProjDir));
                if (ShowOwned(dlg) != true) return;
                string name = ProjectLibrary.Open(dlg.FileName);
                Log("project library › opened " + name + " to merge from.");
                AfterProjectLibChanged();
            } catch (Exception ex) { Log("merge › could not open it: " + ex.Message); return; }
            // Open returned without throwing yet nothing is attached, so there is nothing to merge
            // from.
            if (!ProjectLibrary.IsOpen) { Log("merge › no project library is attached."); return; }
        }
        try {
            var win = new AdoptWindow();
            try {
                new System.Windows.Interop.WindowInteropHelper(win).Owner
                    = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            } catch { }
            win.ShowDialog();
            // Reloading happens only when the window says something was taken; cancelling changes
            // nothing.
            if (win.Took) { Log("merge › done — reloading the library."); ReloadLibrary(); AfterProjectLibChanged(); }
        } catch (Exception ex) { Log("merge › " + ex.Message); }
    }

    /// <summary>
    /// What the list window's take calls after it puts items IN the library:
    /// the same refreshes the merge's did, and the project's
    /// items re-listed behind the window.
    /// </summary>
    internal void AfterBringIn() {
        try { ReloadLibrary(); } catch { }                       // the totals, the rail, records and search
        AfterProjectLibChanged();
        try { ProjectItemsRefresh(); } catch { }                 // the Bring In list beneath the window
    }

    /// <summary>
    /// The library's contents just changed under whatever the palette names: count the new
    /// library instead of the one that has gone, clear the schedule columns,
    /// count again and refresh the schedules. Each step is tried on its own.
    /// </summary>
    private void AfterProjectLibChanged() {
        // Each refresh is tried on its own, so one failing never stops the others after a library
        // swap.
        try { LiveCount.Rebind(CountBlocks(), CountCats()); } catch { }
        // Columns cached from the old library are cleared before counting again, or the new count
        // would be laid out in stale columns.
        try { ScheduleBuilder.ClearColumnCache(); } catch { }
        try { RunCount(false); } catch { }
        try { RefreshSchedulesNow(); } catch { }
    }

    internal void ExtractDeps_Click(object sender, RoutedEventArgs e) {
        var p = Db.GetCurrentProject();
        if (p == null) { DepsOut.Text = "no project selected."; return; }
        try {
            string files, path = ProjectDeps.Export(p, LandscapeSuite.Core.ExportFolder.Shelf("Handover"),
                                                     out files);
            if (path == null) { DepsOut.Text = "could not write the extract."; return; }
            // The extract's manifest is named so the reader knows where to start.
            DepsOut.Text = files + "\n→ " + path + "\nread 0_MANIFEST.txt first.";
            Log("project › library extract: " + files);
            // Opening the extract is a courtesy; a failure to launch it is ignored since the file
            // is already written.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch {}
        } catch (Exception ex) { DepsOut.Text = ex.Message; }
    }

    // ---- Project health ----

    /// <summary>The open Project Health window, or null.</summary>
    internal ProjectHealthWindow HealthWindow { get { return _health; } }

    /// <summary>Show the Project Health window and light the check with this key.</summary>
    internal void ShowHealthFor(string key) { ProjectHealthWindow.ShowAndLight(this, key); }

    /// <summary>A door the Project Health window opens that is routed verbatim as a
    /// Δ door: it starts with one of the heads ending in ":" or equals one of the
    /// others. Null or empty is no door at all.</summary>
    internal static bool IsDeltaDoor(string door) {
        if (string.IsNullOrEmpty(door)) return false;
        foreach (var head in DeltaDoorHeads)
            if (head.EndsWith(":") ? door.StartsWith(head, StringComparison.Ordinal)
                                   : door == head) return true;
        return false;
    }

    /// <summary>Ask the suite what is wrong. Rewalks every drawing's block list
    /// into the analysis, then reads the registers.</summary>
    internal void ShowProjectHealth() {
        try {
            // _health can still hold a window its user closed by its own ✕; it is dropped here so
            // a new one opens instead of activating a dead one.
            if (_health != null && !Hn.IsOpen(_health)) _health = null;     // closed by its own ✕
            if (_health != null) { _health.Activate(); LoadHealth(); return; }
            var win = new ProjectHealthWindow();
            _health = win;
            win.Closed += (s, ev) => { if (_health == win) _health = null;
                // The ask-owner slot is released only if this window still holds it, mirroring the
                // _health check.
                if (LandscapeSuite.Core.CarParks.CarParkHealth.AskOwner == win) LandscapeSuite.Core.CarParks.CarParkHealth.AskOwner = null; };
            // The slot clears with the window.
            LandscapeSuite.Core.CarParks.CarParkHealth.AskOwner = win;
            // Modeless: the health window stays open while the drawing opens
            // behind it.
            try {
                new System.Windows.Interop.WindowInteropHelper(win).Owner
                    = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
            } catch { }
            win.Recheck = () => {
                // One unit at a time: while a batch is running, a
                // recheck would interleave drawings with it. Refused, and the
                // window says when to come back.
                if (UnitBatchRunning) {
                    Flash("Δ › " + UnitBatchState + " — Read All Drawings Again when it ends; the batch repaints the list itself."); return;
                }
                try {
                    var p = Db.GetCurrentProject();
                    if (p != null) {
                        // false rereads only the changed drawings; ReadAll passes true to read
                        // every one.
                        var rr = DrawingScanner.RescanProject(p.Id, CountBlocks(), CountCats(), false);
                        if (rr != null) Log("register › " + rr.Summary() + " (recheck).");
                    }
                } catch (Exception ex) { Fault.Note("SuitePalette — recheck reads the changed drawings", ex); }
                // The live reading is forgotten before LoadHealth, so the window is filled from
                // the rescan, not the older reading.
                HealthLive.Forget();
                LoadHealth();
                try { StartClosedRead(Db.GetCurrentProject(), false); }               // a recheck picks up a changed drawing
                catch (Exception ex) { Fault.Note("SuitePalette — recheck reads the closed drawings' checks", ex); }
            };
            win.SetBatch(UnitBatchRunning ? UnitBatchState : null);
            win.ReadAll = () => {                                        // "Read all drawings again"
                if (UnitBatchRunning) {
                    Flash("Δ › " + UnitBatchState + " — read them again when it ends."); return;
                }
                try {
                    var p = Db.GetCurrentProject();
                    if (p != null) {
                        var rr = DrawingScanner.RescanProject(p.Id, CountBlocks(), CountCats(), true);
                        if (rr != null) Log("register › " + rr.Summary() + " (read all again).");
                    }
                } catch (Exception ex) { Fault.Note("SuitePalette — read all drawings again", ex); }
                HealthLive.Forget();
                LoadHealth();
                try { StartClosedRead(Db.GetCurrentProject(), true); }              // every closed drawing's checks again
                catch (Exception ex) { Fault.Note("SuitePalette — read every closed drawing's checks", ex); }
            };
            // The door to write the pre-issue record on demand.
            win.WritePreIssue = () => {
                try { WriteIssueRecord(null, true, null, null, null); } catch (Exception ex) { Fault.Note("SuitePalette — the Issue Record was not written", ex); }
            };
            // The picture and the categories a check's pane shows for its block.
            win.PictureOf = HealthPictureOf;
            win.CategoryOf = HealthCategoryOf;

            // Forces the tag and table checks from the drill pane.
            win.HealNow = () => { TagHealthForce(); TablesForce(); };

            // The pane's doors: Δ doors act here, the others open
            // the way the needs rows do.
            win.OpenDoor = door => {
                if (string.IsNullOrEmpty(door)) return;
                if (IsDeltaDoor(door)) {
                    bool need = false; try { need = RunDoor(door); } catch (Exception ex) { Fault.Note("SuitePalette — the Δ door did not act: " + door, ex); }
                    // RunDoor says whether the window needs refilling; a thrown door leaves need
                    // false and the list as it was.
                    if (need) LoadHealth();
                    return;
                }
                // A door that is not Δ is opened through the needs-row click handler, so a dummy
                // TextBlock carries the door in its Tag.
                try { PjNeedGo_Click(new TextBlock { Tag = door }, null); }
                catch (Exception ex) { Fault.Note("SuitePalette — the health door did not open", ex); }
            };
            // The checks column's F button: silence one problem the way
            // an off switch silences a check, and bring it back from the pane.
            win.MuteCheck = (key, label) => { try { MuteProblemLabelled(key, label); AfterHealthChange(); }
                                              catch (Exception ex) { Fault.Note("SuitePalette — the check was not silenced", ex); } };
            win.UnmuteCheck = key => { try {
                    if (string.IsNullOrEmpty(key)) return;
                    // Every mute with this key is removed, so a key muted twice is fully brought
                    // back.
                    var ms = ParseMutes(); ms.RemoveAll(m => m.Key == key); WriteMutes(ms);
                    AfterHealthChange();
                } catch (Exception ex) { Fault.Note("SuitePalette — the check was not brought back", ex); } };
            win.Show();
            win.SetBatch("Reading the drawings…");
            // Put the window on screen BEFORE reading the drawings, so a slow read does
            // not look like a hang. The rows fill a beat later, on the next turn of the
            // dispatcher.
            win.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() => {
                    try {
                        // This runs a turn after Show; if the window was closed, or replaced by a
                        // newer one, in between, filling it would paint the wrong window or one
                        // already gone.
                        if (_health != win) return;     // closed before its rows were read
                        LoadHealth();
                        // The batch may have started or ended while the window was opening, so its
                        // banner is read again after the fill instead of trusting the state
                        // captured before Show.
                        win.SetBatch(UnitBatchRunning ? UnitBatchState : null);
                    } catch (Exception ex) { Fault.Note("SuitePalette.ShowProjectHealth — the fill", ex); }
                }));
        } catch (Exception ex) { Fault.Note("SuitePalette.ShowProjectHealth", ex); Log("project health › " + ex.Message); }
    }

    /// The register's READY door, hooked once when the health tables first read:
    /// it tells the suite the moment a project's problem counts are true.
    private void HookHealthReady() {
        HookHealthAfterAct();
        // The flag keeps Ready from being subscribed twice, which would repaint twice per reading;
        // the after-act hook is still called on every call.
        if (_healthReadyHooked) return;
        _healthReadyHooked = true;
        LandscapeSuite.Core.HealthLive.Ready += HealthReady;
    }

    /// HealthLive.Ready's mouth: the register has a fresh, settled reading for the
    /// open project — the window is repainted from it, or the problems are recollected.
    private void HealthReady() {
        try {
            if (_health != null) { LoadHealth(false); return; }
            var pj = Db.GetCurrentProject();
            // With no window open, the problems are still recollected so the rail stays current.
            // Defer holds back the register's own notifications during the read, so it does not
            // fire Ready into itself.
            if (pj != null) using (LandscapeSuite.Core.HealthLive.Defer()) { _problems = RecollectDrawingFamilies(pj, false); }
        } catch (Exception ex) { Fault.Note("SuitePalette.HealthReady", ex); }
    }

    private void HealthAfterIdle() {
        // At most one idle tick waits at a time; the flag is cleared before the tick re-arms
        // itself.
        if (_health == null || _healthIdleHooked) return;
        _healthIdleHooked = true;
        EventHandler tick = null;
        tick = (s, e) => {
            // The tick unhooks itself first, so it fires once per arming even if the read throws.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= tick; } catch { }
            _healthIdleHooked = false;
            try {
                // A turn the drawing is still mid-way through is not the settled one:
                // push the read a beat on.
                if (Quiescence.Busy()) { HealthAfterIdle(); return; }
                if (_health != null) LoadHealth();
            } catch (Exception ex) { Fault.Note("SuitePalette.HealthAfterIdle", ex); }
        };
        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += tick; }
        catch { _healthIdleHooked = false; }
    }

    /// <summary>
    /// Something this suite REPAIRED while the window stayed open:
    /// the window is refilled and the rail's needs marker is re-read.
    /// </summary>
    private void AfterHealthChange() {
        LoadHealth();
        try {
            var pj = Db.GetCurrentProject();
            if (pj != null) RefreshNeeds(pj);
        } catch (Exception ex) { Fault.Note("SuitePalette — the rail did not follow the health window", ex); }
    }

    private void LoadHealth() { LoadHealth(true); }

    /// <summary>
    /// Fill the window listing for the current project. Nothing is done
    /// while the window is closed.
    /// </summary>
    /// <param name="prep">
    /// False when the reading was just written by <see cref="HealthLive"/>: the problems
    /// are RECOLLECTED from the reading the machine already has instead of running the
    /// health pass again.
    /// </param>
    private void LoadHealth(bool prep) {
        // With the window closed, nothing is hooked or read.
        if (_health == null) return;
        HookHealthReady();
        try {
            var p = Db.GetCurrentProject();
            using (LandscapeSuite.Core.HealthLive.Defer()) {
                // With prep false, the reading is fresh from HealthLive, so the problems are
                // recollected from it instead of running the health pass again.
                if (!prep) { _problems = RecollectDrawingFamilies(p, false); PaintHealth(p, _problems); return; }
                var ck = HealthPass(p, "LoadHealth");
                PaintHealth(p, ck);
            }
        } catch (Exception ex) { Fault.Note("SuitePalette — project health was not filled", ex); }
    }
}
}
