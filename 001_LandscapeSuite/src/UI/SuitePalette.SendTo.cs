/*
 * Sends schedule tables out and sorts out items that share one hatch. For send-to, a table spec
 * from the strip, from a drawn table or from the current draft is copied, turned from a board into
 * a table where needed, and handed to SendToWindow; the window calls back into TablesCopy or
 * TablesExport. For shared hatches, area schedule rows whose items carry a hatch become wearers,
 * and each wearer has up to two slots and, when asked, a schedule code. Health's door strings then
 * either light the group's drawn hatches in model space or run a pick flow: ask which wearer
 * changes, open the plant or variant hatch picker, keep the choice and finish with
 * AfterSharedHatch. The settings window is kept to one instance through the _settings field.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using LandscapeSuite.Data;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;


namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>The one spec the send-to begins with: the kind being edited, or the kind of a table on screen.</summary>
        private static LandscapeSuite.Core.Tables.TableSpec SpecOut(LandscapeSuite.Core.Tables.TablesDraft d,
                                                                   LandscapeSuite.Core.ScheduleBuilder.ScheduleType t, LandscapeSuite.Core.Tables.TableSpec only)
        {
            // Only a spec of the same schedule type as t is used, and its Copy() is returned
            // rather than the instance the caller holds. Any other type falls back to the draft's
            // own spec for t.
            if (only != null && only.Type == t) return only.Copy();
            return d.SpecFor(t);
        }


        /// <summary>Send-to opens on a way and, off a table, on its kind — the print shop prints what it was handed.
        /// A board handed in is a table: a board is a room, not a book, so it does not print a page order.</summary>
        internal void OpenSendTo(LandscapeSuite.Core.Tables.WayOut way, LandscapeSuite.Core.Tables.TableSpec only)
        {
            try
            {
                // An unset way opens the window on Excel.
                if (way == default(LandscapeSuite.Core.Tables.WayOut)) way = LandscapeSuite.Core.Tables.WayOut.Excel;
                // A board becomes a table with Page and Pages zeroed, so no page order reaches
                // send-to. The fields are set on the result of Copy(), not on the spec the caller
                // passed in.
                if (only != null && only.As == LandscapeSuite.Core.Tables.TableAs.Board)
                { only = only.Copy(); only.As = LandscapeSuite.Core.Tables.TableAs.Table; only.Page = 0; only.Pages = 0; }
                // The tables draft is read fresh each time the window opens, so it reflects the
                // state at that moment.
                var d = TablesDraftNow(false, true);
                var w = new SendToWindow(Resources, d, way, only,
                    (dd, one) =>
                    {
                        // The window calls back with its edited draft and spec. The Copy way goes
                        // to TablesCopy, and every other way (Excel, Folder) goes to TablesExport.
                        return dd.Out == LandscapeSuite.Core.Tables.WayOut.Copy ? TablesCopy(dd, one) : TablesExport(dd, one);
                    },
                    TablesPickFolder);
                // Modal: the call returns only after the send-to window closes.
                w.ShowDialog();
            }
            catch (System.Exception ex)
            {
                // A failure is noted and logged, and the palette carries on without a window.
                LandscapeSuite.Core.Fault.Note("SuitePalette.OpenSendTo", ex);
                Log("send to › the window did not open: " + ex.Message);
            }
        }


        /// <summary>The rows of the strip's send menu.</summary>
        private System.Collections.Generic.IList<string> StripSendRows() { return LandscapeSuite.Core.Tables.TableStrip.SendRows; }


        /// <summary>
        /// Turns a click on the strip's send menu into a spec built from the strip's state, then
        /// opens send-to with the way that row stands for.
        /// </summary>
        private void StripSend(LandscapeSuite.Core.Tables.StripState s, int row)
        {
            // Only rows 0, 1 and 2 exist. Any other row, or a null state, does nothing.
            if (s == null || row < 0 || row > 2) return;
            // Cols gets a new list and Look a Copy(), so the spec does not hold the strip's own
            // column list.
            var one = new LandscapeSuite.Core.Tables.TableSpec
            {
                Type = s.Type, As = s.As, Scope = s.Scope, Cols = new System.Collections.Generic.List<string>(s.Cols), Look = s.Look.Copy()
            };
            // Row 0 maps to Excel, row 1 to Folder and row 2 to Copy. For example, a click on the
            // third row opens send-to on Copy.
            OpenSendTo(row == 1 ? LandscapeSuite.Core.Tables.WayOut.Folder
                     : row == 0 ? LandscapeSuite.Core.Tables.WayOut.Excel
                     : LandscapeSuite.Core.Tables.WayOut.Copy, one);
        }


        /// <summary>A drawn table's menu sends itself off: the table is read back to its spec and send-to opens on it.</summary>
        internal void SendTableTo(LandscapeSuite.Core.Tables.WayOut way, ObjectId id)
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Nothing is done without an active drawing, or while RedoGuard.Holds() is true.
                if (doc == null || RedoGuard.Holds()) return;
                TablePlacer.Geom unused;
                // Only the read table is needed here; its geometry output is discarded.
                var read = TablePlacer.ReadOne(doc, id, out unused);
                // A null read means the picked object is not read as a suite table, so the user is
                // told and nothing opens.
                if (read == null) { Log("send to › that is not a suite table."); return; }
                bool inLibrary;
                // The spec is rebuilt against the current lookup. The inLibrary result is not used
                // on this path.
                var spec = SpecOfRead(read, LookupNow(), out inLibrary);
                OpenSendTo(way, spec);
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SendTableTo", ex); }
        }

        /// <summary>The program settings, one window at a time: a second open brings the first forward.</summary>
        internal void ShowSettings()
        {
            try
            {
                // With a settings window already open, it is activated and no second one is made.
                if (_settings != null) { _settings.Activate(); return; }
                var win = new SettingsWindow();
                _settings = win;
                // The field is cleared only while it still points at this window, so a window that
                // closes late cannot forget a newer one.
                win.Closed += (a, b) => { if (_settings == win) _settings = null; };
                // The callbacks are wired before Show, so the settings window can reach back into
                // the palette for library switches, tidying, leftovers, restores and the send
                // report.
                win.LibraryChanged = ReloadAfterLibrarySwitch;
                win.TidyRequested = TidyLibrary;
                win.LeftoversRequested = ShowLibraryLeftovers;
                win.RestoreRequested = RestoreLibraryFromSettings;
                // The restore-from path passes along the path the window supplies, unlike the
                // plain restore above.
                win.RestoreFromRequested = p => RestoreLibraryFromSettings(p);
                win.SendReportRequested = ShowSendReport;
                // Non-modal, unlike send-to: the palette stays usable while settings are open.
                win.Show();
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the settings window did not open", ex); Log("settings › " + ex.Message); }
        }

        /// <summary>The shared-hatch rows Health asks for, each one added unless it is muted.</summary>
        private void SharedHatchProblems(LandscapeSuite.Core.ProblemList list)
        {
            // Nothing is added without a list to fill or a current project.
            if (list == null || Db.GetCurrentProject() == null) return;
            // Wearers are gathered with codes, so each Health row can name items by schedule code.
            foreach (var g in LandscapeSuite.Core.SharedHatchHealth.Gather(SharedHatchWearers(true)))
            {
                var p = LandscapeSuite.Core.SharedHatchHealth.Row(g);
                // Rows whose key the list has muted are skipped, and so are null rows.
                if (p != null && !list.Muted(p.Key)) list.Add(p);
            }
        }

        /// <summary>Every area row in the schedule whose item wears a hatch, once per item and variant: plants under
        /// softscape and hardscape items, each with its kind, its hatch slots and, when asked, its schedule code.</summary>
        private System.Collections.Generic.List<LandscapeSuite.Core.SharedHatchHealth.Wearer> SharedHatchWearers(bool codes)
        {
            // The result is never null: an empty schedule gives an empty list.
            var list = new System.Collections.Generic.List<LandscapeSuite.Core.SharedHatchHealth.Wearer>();
            var rows = SchedRows();
            if (rows == null || rows.Count == 0) return list;
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                // Only registered area rows with an id can wear a hatch here; every other row is
                // skipped.
                if (r == null || !r.Registered || string.IsNullOrEmpty(r.Id) || !r.IsArea) continue;
                // A null or failing variant key becomes "", so the row is treated as the item's
                // base variant.
                var vk = ""; try { vk = LandscapeSuite.Core.CountEngine.VariantKey(r.Variant) ?? ""; } catch { vk = ""; }
                if (!seen.Add(r.Id + "\u0002" + vk)) continue;
                BlockDef def = null;
                // The definition is looked up by id first, then as the job's first block. A failed
                // lookup is treated as missing and the row is skipped.
                try { def = DefById(r.Id) ?? Db.BlockJobFirst(r.Id); } catch { def = null; }
                if (def == null) continue;
                var plant = PlantHatchPick.UnderSoftscape(def.CategoryId, _cats);
                // Plants under softscape and hardscape items go on; items that are neither are
                // skipped.
                if (!plant && !IsHardscapeItem(def)) continue;
                var w = new LandscapeSuite.Core.SharedHatchHealth.Wearer { ItemId = r.Id, VariantKey = vk, Name = def.Name ?? r.Name ?? "", Plant = plant };
                // A failing kind word leaves Kind empty but keeps the row.
                try { w.Kind = LandscapeSuite.Core.SharedHatchHealth.KindWord(LandscapeSuite.Core.Domain.SubName(def.CategoryId, _cats), LandscapeSuite.Core.HardKind.OfVariant(r.Id, vk), LandscapeSuite.Core.HardKind.PlacedAs(r.Id, vk)); } catch { w.Kind = ""; }
                // A row whose slots cannot be read is noted and dropped; the other rows still go
                // on.
                try { w.Slots = SharedHatchSlots(def, vk); } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchWearers — a row's hatch was not read; it is left out", ex); continue; }
                // Rows with no hatch slot wear nothing and are not listed.
                if (w.Slots.Count > 0) list.Add(w);
            }
            // Codes are looked up only when asked and when there are at least two wearers.
            if (codes && list.Count > 1)
            {
                try
                {
                    // Two code maps are built once from the same rows: softscape for plants, and
                    // hardscape in the next line for the rest.
                    var p = LandscapeSuite.Core.ScheduleBuilder.CodeMap(LandscapeSuite.Core.ScheduleBuilder.ScheduleType.Softscape, rows, CountBlocks(), CountCats(), null, null, false, null, null, null, true);
                    var h = LandscapeSuite.Core.ScheduleBuilder.CodeMap(LandscapeSuite.Core.ScheduleBuilder.ScheduleType.Hardscape, rows, CountBlocks(), CountCats(), null, null, false, null, null, null, true);
                    foreach (var w in list)
                    {
                        var map = w.Plant ? p : h;
                        string code;
                        // Tries the item with its variant first, then the item with an empty
                        // variant. For example, item P1 with key "red" takes P1's base code when
                        // there is no P1/red entry. An empty code leaves Code unset.
                        if ((map.TryGetValue(LandscapeSuite.Core.PlantCode.CodeKey(w.ItemId, w.VariantKey), out code) || map.TryGetValue(LandscapeSuite.Core.PlantCode.CodeKey(w.ItemId, ""), out code)) && !string.IsNullOrEmpty(code)) w.Code = code;
                    }
                }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchWearers — the codes were not read; the note names the items", ex); }
            }
            // On a failed code read the wearers still come back, just without codes.
            return list;
        }

        /// <summary>A row's hatch, slot 0 and slot 1 — its allocation, falling back to the symbol the plant carries.</summary>
        private static System.Collections.Generic.List<LandscapeSuite.Core.SharedHatchHealth.Slot> SharedHatchSlots(BlockDef def, string vk)
        {
            // Allocated hatches win. Only slots 0 and 1 with a pattern are taken, in slot order.
            var slots = new System.Collections.Generic.List<LandscapeSuite.Core.SharedHatchHealth.Slot>();
            foreach (var a in (Db.GetBlockHatches(def.Id, vk ?? "") ?? new System.Collections.Generic.List<AllocatedHatch>()).Where(a => a != null && a.Slot <= 1 && !string.IsNullOrEmpty(a.Pattern)).OrderBy(a => a.Slot))
                slots.Add(new LandscapeSuite.Core.SharedHatchHealth.Slot { Pattern = a.Pattern, Scale = a.Scale, Angle = a.Angle });
            // The category symbol is consulted only when the item has no usable allocation.
            if (slots.Count > 0) return slots;
            // The symbol counts only if it is a hatch with a pattern, and then gives one slot.
            var sym = string.IsNullOrEmpty(def.SymbolId) ? null : Db.GetCategorySymbol(def.SymbolId);
            if (sym != null && sym.IsHatch && !string.IsNullOrEmpty(sym.HatchPattern))
                slots.Add(new LandscapeSuite.Core.SharedHatchHealth.Slot { Pattern = sym.HatchPattern, Scale = sym.HatchScale, Angle = sym.HatchAngle });
            // Can be empty, and SharedHatchWearers drops such rows.
            return slots;
        }

        /// <summary>Where one "Items that wear too many hatches" row takes the user. Show lights every drawn
        /// hatch of the group's items. Pick a Hatch asks which row changes when there are several, then opens
        /// that row's hatch picker.</summary>
        internal bool SharedHatchDoor(string door)
        {
            string verb, id;
            // False means the door was not one of these; every other outcome, errors included,
            // returns true as handled.
            if (!LandscapeSuite.Core.SharedHatchHealth.SplitDoor(door, out verb, out id)) return false;
            try
            {
                // The wearers are gathered again, so the group is matched against the project as
                // it is now.
                var g = LandscapeSuite.Core.SharedHatchHealth.Find(SharedHatchWearers(true), id);
                // The group has dissolved since Health was drawn, so Health is reloaded to drop
                // the stale row.
                if (g == null) { Log("hatches › those items no longer share one hatch."); LoadHealth(); return true; }
                if (verb == "show") { SharedHatchShow(g); return true; }
                if (verb == "pick") { SharedHatchPick(g); return true; }
                // An unknown verb is only logged and still counts as handled.
                Log("hatches › that door is not known: " + door);
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the shared hatch door did not act: " + door, ex); }
            return true;
        }

        /// <summary>
        /// Finds every model-space hatch that belongs to one of the group's items and variants,
        /// then lights them.
        /// </summary>
        private void SharedHatchShow(LandscapeSuite.Core.SharedHatchHealth.Group g)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Flash("no drawing is open"); return; }
            var want = new System.Collections.Generic.List<ObjectId>();
            // Maps each item id to the variant keys the group holds for it, ignoring case.
            var byItem = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var w in g.Wearers)
            {
                System.Collections.Generic.List<string> vks;
                if (!byItem.TryGetValue(w.ItemId, out vks)) byItem[w.ItemId] = vks = new System.Collections.Generic.List<string>();
                vks.Add(w.VariantKey ?? "");
            }
            // Read-only pass: a read lock and a transaction that opens objects only for read.
            using (UndoGroup.ReadLock(doc))
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                // Only model space is scanned, so hatches elsewhere are not lit.
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(((SymbolTable)bt)[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    var h = tr.GetObject(id, OpenMode.ForRead) as Hatch; if (h == null) continue;
                    var pid = BlockPlacer.PlantIdOfEntity(h);
                    System.Collections.Generic.List<string> vks;
                    if (string.IsNullOrEmpty(pid) || !byItem.TryGetValue(pid, out vks)) continue;
                    // A wearer with the empty variant key matches every hatch of its item.
                    // Otherwise the hatch's own variant key must be listed: with keys {"red"}, a
                    // hatch tagged "blue" is skipped.
                    if (!vks.Contains("") && !vks.Contains(LandscapeSuite.Core.CountEngine.VariantKey(LandscapeSuite.Core.CountEngine.PlacementTags(h)) ?? "")) continue;
                    want.Add(id);
                }
                // Commit ends the read-only transaction; nothing was changed.
                tr.Commit();
            }
            // With nothing drawn, the log names the wearers and the drawing's file name instead of
            // lighting.
            if (want.Count == 0) { Log("hatches › none of " + LandscapeSuite.Core.SharedHatchHealth.Names(g.Wearers.Select(w => w.Who).ToList()) + " is drawn in " + System.IO.Path.GetFileName(doc.Name ?? "") + "."); return; }
            // Lights the found hatches with a chip carrying the group's words and the count.
            Drawing.Lights.Show(doc, want, LightCase.HealthShow, LightLook.ShowChip(g.Words, want.Count), null);
        }

        private void SharedHatchPick(LandscapeSuite.Core.SharedHatchHealth.Group g)
        {
            // A single wearer skips the question.
            var choice = g.Wearers.Count == 1 ? g.Wearers[0] : SharedHatchWhich(g);
            if (choice == null) { Log("hatches › cancelled — nothing changed."); return; }
            // The item is looked up again because it may have left the project since Health was
            // drawn.
            var def = DefById(choice.ItemId) ?? Db.BlockJobFirst(choice.ItemId);
            if (def == null) { Log("hatches › " + choice.Who + " is not on this project any more."); return; }
            // Plants go through the plant hatch dialog and every other item through the variant
            // picker.
            if (choice.Plant) SharedHatchPickPlant(def, choice);
            else SharedHatchPickVariant(def, choice);
        }

        /// <summary>Which row the user means when a hatch carries several — one question, each row's own hatch
        /// drawn to a tile, a click on a tile choosing it. OK returns the chosen row; cancel returns none.</summary>
        private LandscapeSuite.Core.SharedHatchHealth.Wearer SharedHatchWhich(LandscapeSuite.Core.SharedHatchHealth.Group g)
        {
            // radios is filled in the same order as g.Wearers, so a radio's index names its
            // wearer.
            AskWindow w; var radios = new System.Collections.Generic.List<RadioButton>();
            try
            {
                w = new AskWindow(Resources, "Which One Changes Its Hatch?", "Nothing changes until you pick a hatch in the next window.", "Pick Its Hatch…");
                w.Para(LandscapeSuite.Core.SharedHatchHealth.Head(g.Wearers.Count));
                int n = g.Wearers.Count;
                // Two or fewer wearers get 196-wide tiles with 92-high pictures; three or more get
                // 130 and 64, so more of them fit on a row.
                double cellW = n <= 2 ? 196 : 130, picH = n <= 2 ? 92 : 64;
                var grid = new WrapPanel { Margin = new Thickness(0, CellPad, 0, 0), Orientation = Orientation.Horizontal };
                for (int i = 0; i < n; i++)
                {
                    var wr = g.Wearers[i];
                    // The shared GroupName makes the radios exclusive. The first one starts
                    // checked, so OK without a click picks the first wearer.
                    var rb = new RadioButton { GroupName = "sharedhatch", IsChecked = i == 0, Foreground = Hn.Br(w, "HnInk"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
                    radios.Add(rb);
                    // Every tile but the last gets an 8-unit right gap.
                    grid.Children.Add(SharedHatchTile(w, wr, rb, cellW, picH, i < n - 1 ? 8 : 0));
                }
                w.Body.Children.Add(grid);
                // The question is owned by the main window when that can be set; a failure is
                // ignored.
                try { new WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchWhich — the question did not open; nothing is done", ex); return null; }
            // Any result other than true, cancel or close included, returns no wearer.
            if (!(w.ShowDialog() == true)) return null;
            // Returns the wearer at the checked radio's index.
            for (int i = 0; i < radios.Count; i++)
                if (radios[i].IsChecked == true) return g.Wearers[i];
            return null;
        }

        /// <summary>One row's tile in the question — its picture on the shot, its name and its kind; a
        /// click anywhere on the tile chooses it, the radio stating the choice.</summary>
        private Border SharedHatchTile(AskWindow ask, LandscapeSuite.Core.SharedHatchHealth.Wearer x, RadioButton rb, double w, double picH, double gapRight)
        {
            var sp = new StackPanel();
            var shot = new Border { Height = picH, Background = Hn.Br(ask, "HnShot"), BorderBrush = Hn.Br(ask, "HnEdge2"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 0, 6) };
            var path = SharedHatchPicture(x);
            ImageSource pic = null;
            // The picture is loaded through ImageCache at 240; a failed load falls back to pattern
            // names.
            if (!string.IsNullOrEmpty(path)) { try { pic = ImageCache.Get(path, 240); } catch { pic = null; } }
            if (pic != null)
            {
                var img = new System.Windows.Controls.Image { Source = pic, Stretch = Stretch.Uniform, Margin = new Thickness(3) };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                shot.Child = img;
            }
            else shot.Child = new TextBlock { Text = LandscapeSuite.Core.SharedHatchHealth.PatternNames(x.Slots), FontSize = 11, Foreground = Hn.Br(ask, "HnInk3"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            shot.ToolTip = LandscapeSuite.Core.SharedHatchHealth.Detail(x.Slots);
            sp.Children.Add(shot);
            sp.Children.Add(new TextBlock { Text = x.Name ?? "", FontSize = 12, Foreground = Hn.Br(ask, "HnInk"), TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 36, Margin = new Thickness(0, 0, 0, 3) });
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(rb);
            line.Children.Add(new TextBlock { Text = (string.IsNullOrEmpty(x.Kind) ? "" : x.Kind + " · ") + x.Who, FontSize = 11, Foreground = Hn.Br(ask, "HnInk2"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            sp.Children.Add(line);
            // The starting border follows the radio's state, because IsChecked was set before the
            // Checked handler below was attached.
            var tile = new Border { Width = w, Padding = new Thickness(8), Margin = new Thickness(0, 0, gapRight, 8), Background = Hn.Br(ask, "HnPanel"), BorderBrush = Hn.Br(ask, rb.IsChecked == true ? "HnSelEdge" : "HnEdge"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Child = sp, Cursor = System.Windows.Input.Cursors.Hand };
            // A click anywhere checks the radio. Its Checked handler marks this tile, and the
            // group unchecking the others restores their borders.
            tile.MouseLeftButtonUp += (a, b) => { rb.IsChecked = true; };
            rb.Checked += (a, b) => { tile.BorderBrush = Hn.Br(ask, "HnSelEdge"); };
            rb.Unchecked += (a, b) => { tile.BorderBrush = Hn.Br(ask, "HnEdge"); };
            return tile;
        }

        /// <summary>The picture a tile shows: the row's own hatch — its allocation's swatch, else the
        /// category symbol's own thumbnail — then the item's picture. Each step falls through to the next.</summary>
        private string SharedHatchPicture(LandscapeSuite.Core.SharedHatchHealth.Wearer w)
        {
            // No wearer or item id means no picture.
            if (w == null || string.IsNullOrEmpty(w.ItemId)) return null;
            string path = null;
            try
            {
                var hatches = Db.GetBlockHatches(w.ItemId, w.VariantKey ?? "");
                // An overlay swatch is made only when some allocation carries a pattern.
                if (hatches != null && hatches.Any(a => a != null && !string.IsNullOrEmpty(a.Pattern))) path = ThumbnailService.EnsureOverlayThumb(w.ItemId, w.VariantKey ?? "");
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchPicture — the row's swatch was not drawn", ex); path = null; }
            // An empty path, or a file that is not there, falls through to the category symbol's
            // thumbnail, hatch symbols only.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                try
                {
                    var def = DefById(w.ItemId) ?? Db.BlockJobFirst(w.ItemId);
                    var sym = def == null || string.IsNullOrEmpty(def.SymbolId) ? null : Db.GetCategorySymbol(def.SymbolId);
                    if (sym != null && sym.IsHatch) path = ThumbnailService.SymbolThumbCached(sym);
                }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchPicture — the item's hatch symbol was not drawn", ex); path = null; }
            }
            // Last fallback: the item's Health picture.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                try { path = HealthPictureOf(w.ItemId); } catch { path = null; }
            // Returns a path only if the file exists at this check; otherwise null, and the tile
            // shows pattern names.
            return (!string.IsNullOrEmpty(path) && File.Exists(path)) ? path : null;
        }

        /// <summary>Pick a Hatch for a plant: the plant hatch dialog, the pick kept, the placed plants restyled
        /// in one command and the plant's schedule picture redrawn.</summary>
        private void SharedHatchPickPlant(BlockDef def, LandscapeSuite.Core.SharedHatchHealth.Wearer w)
        {
            AllocatedHatch row; PlantHatchPick.Choice got;
            try
            {
                var syms = Db.GetCategorySymbols(def.CategoryId) ?? new System.Collections.Generic.List<CategorySymbol>();
                // A null result from Ask is taken as cancel below.
                got = PlantHatchPick.Ask(null, def, _cats, syms, LandscapeSuite.Core.JobCount.KeysInJob(), null, "Plant Hatch", w.Who + " wears the same hatch as another row. Pick the hatch it takes on this project.");
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchPickPlant — Pick a Hatch did not open", ex); Log("hatches › Pick a Hatch did not open: " + ex.Message); return; }
            if (got == null) { Log("hatches › cancelled — nothing changed."); return; }
            // Keep stores the pick and returns an allocation row, which may be null. In that case
            // only the symbol is replaced.
            try { row = PlantHatchPick.Keep(def, got); }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchPickPlant — the pick was not kept", ex); Log("hatches › the pick was not kept: " + ex.Message); return; }
            var id = def.Id;
            // The drawing work runs inside the LSPLANTHATCH command, so the log offers a single
            // Ctrl+Z for it.
            LandscapeSuite.Core.ActCommands.Run("LSPLANTHATCH", () =>
            {
                int done = 0;
                try
                {
                    // The definition is read again after Keep so the new symbol is used, falling
                    // back to the one already held.
                    var fresh = Db.BlockJobFirst(id) ?? def;
                    var s = string.IsNullOrEmpty(fresh.SymbolId) ? null : Db.GetCategorySymbol(fresh.SymbolId);
                    if (s != null) done = BlockPlacer.ReplacePlantSymbol(fresh, s, LayerFor(fresh), 0);
                    // done is the larger of the two counts: 3 symbols replaced and 5 hatches
                    // restyled report 5.
                    if (row != null) done = Math.Max(done, HatchPlacer.RestylePlantHatches(id, row));
                    // Dressing follows only when something drawn changed.
                    if (done > 0) DressFollows("symbol change");
                }
                catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchPickPlant — the placed plants kept their hatch", ex); }
                // The schedule picture is refreshed even when the restyle failed.
                try { ThumbnailService.RefreshOverlayThumb(id, ""); } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the plant's schedule picture was not re-rendered", ex); }
                Log("hatches › " + w.Who + " wears " + (got.Symbol != null ? got.Symbol.HatchPattern : "its new hatch") + " on this project" + (done > 0 ? "; " + done + " drawn here took it (one Ctrl+Z)." : "."));
                // AfterSharedHatch is posted to the dispatcher rather than called inside the
                // command.
                try { Dispatcher.BeginInvoke(new Action(AfterSharedHatch)); } catch { }
            });
        }

        /// <summary>Pick a Hatch for a hardscape variant: HatchPickWindow scoped to this variant, opening on its
        /// standing Background Hatch, and the pick kept on the variant, so this row and the rest part ways on
        /// this project. The hatches already drawn are left for Redraw.</summary>
        private void SharedHatchPickVariant(BlockDef def, LandscapeSuite.Core.SharedHatchHealth.Wearer w)
        {
            HatchPickWindow pick;
            try
            {
                // The picker opens on the variant's slot 0 pattern, or on none if that slot is not
                // allocated.
                var bgAlloc = Db.GetBlockHatches(def.Id, w.VariantKey ?? "").FirstOrDefault(a => a != null && a.Slot == 0);
                pick = new HatchPickWindow("Background Hatch", w.Who, w.Who + " wears the same hatch as another row. Pick the hatch it takes on this project.", bgAlloc == null ? null : bgAlloc.Pattern).ForVariant(def, w.VariantKey);
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchPickVariant — the hatch picker did not open", ex); Log("hatches › the hatch picker did not open: " + ex.Message); return; }
            // Cancel, no choice, or a choice without a pattern leaves everything as it was.
            if (pick.ShowDialog() != true || pick.Chosen == null || string.IsNullOrEmpty(pick.Chosen.HatchPattern)) { Log("hatches › cancelled — nothing changed."); return; }
            try
            {
                var sym = pick.Chosen;
                // Keeps the pick on this variant only; hatches already drawn are left alone.
                pick.KeepOn(def.Id, w.VariantKey);
                try { ThumbnailService.RefreshOverlayThumb(def.Id, w.VariantKey); } catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette — the variant's swatch was not re-rendered; ⟳ refreshes it", ex); }
                Log("hatches › " + w.Who + " — Background Hatch " + sym.HatchPattern + " on this project. The ones already drawn show in Health as Drawn Differently: Redraw takes them.");
            }
            catch (System.Exception ex) { LandscapeSuite.Core.Fault.Note("SuitePalette.SharedHatchPickVariant — the Background Hatch was not written", ex); Log("hatches › the Background Hatch was not kept: " + ex.Message); return; }
            // Reached only when the pick was kept, because a failed write returns in the catch
            // above.
            AfterSharedHatch();
        }
    }
}
