/*
 * Handles two palette actions: Change To / Assign To for fittings, and restoring a library
 * archive. ActLight has two paths. One keeps a symbol, either read from what the pieces already
 * wear or filed into the project from the picked block, and restamps the pieces inside one undo
 * group. The other prepares the code's own mark and redraws the pieces through BlockReplacer,
 * pulling memos first and writing them back afterwards. ReadPieceRun fills ask.RunOfItem with one
 * flag per run member, and ScopeIds checks that list against the run before choosing every Nth
 * piece. RestoreFrom takes an archive through Inspect, an overview dialog, a typed confirmation
 * and one collision question per kind before BackupService.Restore writes anything; the Bak
 * helpers build those dialogs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Presentation;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    /// <summary>The one panel. Everything assigned, everything counted, and the estimate.</summary>
    public partial class SuitePalette : UserControl
    {
        // ---------------------------------------------------------- Assign / Change To

        /// <summary>Writes each memo back onto the entity its handle names, unless that entity already
        /// carries one.</summary>
        private static void WriteMemosInPlace(Database db, Transaction tr, Dictionary<string, string> memos)
        {
            // A null or empty map returns before EnsureMemoApp runs, so nothing is touched in the
            // database when there is nothing to write.
            if (memos == null || memos.Count == 0) return;
            // The memo app is ensured once, before the loop, so every WriteMemo below follows it.
            AssignEngine.EnsureMemoApp(db, tr);
            foreach (var memo in memos)
            {
                ObjectId id;
                // A handle that no longer resolves to an object is skipped, and the remaining
                // memos still go through.
                if (!CalloutPlacer.TryHandle(db, memo.Key, out id)) continue;
                var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                // An entity that already reads back a memo keeps its own; a memo is written only
                // where ReadMemo returns null, so running the same map twice writes nothing the
                // second time.
                if (ent != null && AssignEngine.ReadMemo(ent) == null)
                    AssignEngine.WriteMemo(ent, memo.Value);
            }
        }

        /// <summary>After an assign: the count is suspect, the library, the counts, the schedules and the
        /// project's items are refreshed — each on its own, so one failing leaves the rest.</summary>
        private void AfterAssign()
        {
            // Each refresh has its own empty catch, so an exception in one step, such as
            // ReloadLibrary, still lets the later steps run; failures here are swallowed without a
            // note.
            try { LiveCount.MarkSuspect(); } catch { }
            try { ReloadLibrary(); } catch { }
            // RunCount and RefreshSchedulesNow share one try, so if the count throws, the
            // schedules are not refreshed either.
            try { RunCount(false); RefreshSchedulesNow(); } catch { }
            try { ProjectItemsRefresh(); } catch { }
        }

        /// <summary>The pieces the chosen scope reaches: the first one, all of its kind, a size, every Nth
        /// of a run, or else the selection.</summary>
        private static List<ObjectId> ScopeIds(AssignAsk ask, AssignEngine.Survey sv, List<ObjectId> selection,
            List<ObjectId> allOf, List<ObjectId> runIds = null)
        {
            // Pick 0 is the first piece alone; a null FirstId gives an empty list rather than a
            // list holding a null id.
            if (ask.Pick == 0)
                return sv.FirstId.IsNull ? new List<ObjectId>() : new List<ObjectId> { sv.FirstId };
            // Picks 1 and 4 return copies, so the caller can change the result without touching
            // allOf or ask.SizeIds; a null SizeIds becomes an empty list.
            if (ask.Pick == 1)
                return new List<ObjectId>(allOf);
            if (ask.Pick == 4)
                return new List<ObjectId>(ask.SizeIds ?? new List<ObjectId>());
            if (ask.Pick == 3)
            {
                // Every Nth needs exactly one RunOfItem flag per run member, as ReadPieceRun fills
                // them. A null run or a count mismatch, such as 5 ids against 4 flags, chooses
                // nothing rather than pairing flags with the wrong pieces.
                if (runIds != null && runIds.Count == ask.RunOfItem.Count)
                    return EveryNthOfRun(runIds, ask.EveryN, i => ask.RunOfItem[i]).ToList();
                return new List<ObjectId>();
            }
            // Any other Pick value, 2 included, falls back to a copy of the selection.
            return new List<ObjectId>(selection);
        }

        /// <summary>The run the first piece belongs to, and for each member whether it carries the same
        /// item. A run of fewer than two is no run: nothing comes back.</summary>
        private static List<ObjectId> ReadPieceRun(Document doc, AssignEngine.Survey sv, bool ours, AssignAsk ask, out string runId)
        {
            // runId starts null, so every early return and the short-run case below leave the
            // caller without a run id.
            runId = null;
            var run = new List<ObjectId>();
            // Only our pieces, with a first piece and an item id, can have a run; anything else
            // returns the empty list at once.
            if (!ours || sv.FirstId.IsNull || string.IsNullOrEmpty(sv.OursItemId)) return run;
            try
            {
                Database db = doc.Database;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var first = tr.GetObject(sv.FirstId, OpenMode.ForRead) as BlockReference;
                    if (first != null)
                        run = RunOfPiece(db, tr, first.Handle.ToString(), out runId);
                    foreach (ObjectId id in run)
                    {
                        string itemId = null;
                        var br = id.IsNull ? null : tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        // One flag per run member, in run order. A flag is true only when the
                        // member is a block reference whose block id reads and matches the
                        // survey's item, ignoring case. Null ids and unreadable members still add
                        // a false, which keeps the flags aligned with the ids.
                        ask.RunOfItem.Add(br != null && HatchPlacer.TryReadBlockId(br, out itemId)
                            && string.Equals(itemId, sv.OursItemId, StringComparison.OrdinalIgnoreCase));
                    }
                    tr.Commit();
                }
            }
            catch (System.Exception ex)
            {
                // On failure the error is noted, and both the ids and the flags are cleared so
                // their lengths never disagree.
                Fault.Note("Change To — the piece's run was not read; Every Nth is not offered", ex);
                run.Clear();
                ask.RunOfItem.Clear();
            }
            // A run of fewer than two, such as a first piece standing alone, is dropped entirely.
            // The ids, the flags and runId are all reset, so Every Nth has nothing to work on.
            if (ask.RunOfItem.Count < 2)
            {
                run.Clear();
                ask.RunOfItem.Clear();
                runId = null;
            }
            return run;
        }

        /// <summary>
        /// Appends the Look clause only when underLook is set. For example, name "Oak" with true
        /// gives "Oak, the symbol under the presentation Look they wore,", trailing comma included;
        /// with false the name comes back alone.
        /// </summary>
        internal static string KeptSymbolWords(string name, bool underLook)
        {
            return name + (underLook ? ", the symbol under the presentation Look they wore," : "");
        }

        /// <summary>Whether any of the pieces is drawn with a presentation Look.</summary>
        private static bool WoreALook(Transaction tr, IEnumerable<ObjectId> ids)
        {
            // Any exception ends the scan and answers false, so the caller words its line as the
            // symbol only.
            try
            {
                foreach (ObjectId id in ids)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    // Ids that do not open as block references are skipped.
                    if (br == null) continue;
                    var def = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    // The first reference whose definition name is a Look ends the scan with true.
                    if (def != null && PresNames.IsLook(def.Name)) return true;
                }
            }
            catch (System.Exception ex)
            {
                Fault.Note("SuitePalette.WoreALook — the line says only the symbol", ex);
            }
            return false;
        }

        /// <summary>The first point symbol the pieces wear that is neither a hatch, a linear run nor a
        /// presentation Look; null when there is none.</summary>
        private static CategorySymbol WornSymbolOf(Document doc, IEnumerable<ObjectId> ids)
        {
            try
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    CategorySymbol worn = null;
                    foreach (ObjectId id in ids)
                    {
                        var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (br == null) continue;
                        // The symbol id is read from the reference's xdata; a reference without
                        // one, or with an unknown id, is passed over.
                        string symbolId = CountEngine.SymbolIdFromXData(br);
                        CategorySymbol symbol = string.IsNullOrEmpty(symbolId) ? null : Db.GetCategorySymbol(symbolId);
                        // Hatch, linear and Look symbols are not point marks, so the scan moves
                        // past them to the next piece; the first acceptable one wins.
                        if (symbol != null && !symbol.IsHatch && !symbol.IsLinear && !PresNames.IsLook(symbol.Name))
                        {
                            worn = symbol;
                            break;
                        }
                    }
                    tr.Commit();
                    return worn;
                }
            }
            catch (System.Exception ex)
            {
                // A failure reads as no mark, and ActLight turns that into refusing to keep the
                // symbol.
                Fault.Note("SuitePalette.WornSymbolOf", ex);
                return null;
            }
        }

        /// <summary>Assign a <i>fitting</i> — or, knowing what is already there, Change It To — from
        /// the palette.
        ///
        /// <para>Keeping the symbol makes the mark the pieces wear (or the picked piece's own, copied into
        /// the project) the code's mark and restamps them in place; otherwise the pieces are redrawn as the
        /// code's own mark. Undone in one step.</para></summary>
        private bool ActLight(Document doc, AssignEngine.Survey sv, List<ObjectId> ids,
            BlockDef to, ChangeItemWindow win, ref BlockHarvester.Harvest theirs)
        {
            // The verb opens every message: pieces that are ours or orphans are changed, anything
            // else is assigned.
            string verb = sv.IsOurs || sv.IsOrphans ? "Change To" : "Assign To";

            // Both refusals come before any dialog choice is read or anything is opened for write.
            if (sv.Kind == "hatch")
            {
                Cmd(doc, verb + " — a fitting is a point, never an area: nothing changed.");
                return false;
            }
            // The category name is searched for "linear" ignoring case, so any category carrying
            // the word is refused.
            if (CatNameOf(to).IndexOf("linear", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Cmd(doc, verb + " — a linear LED is a run: draw it over the old one instead. Nothing changed.");
                return false;
            }

            LightVariant variant = win.ChosenLight;
            // was names the old thing in the final detail: our item's name, or "they" when it has
            // none, otherwise the survey's name.
            string was = sv.IsOurs ? sv.OursItemName ?? "they" : sv.Name;

            // Keep my symbol: the mark comes from what the pieces wear, or from the picked piece copied
            // into this project; the pieces are then restamped in place.
            if (win.KeepSymbol)
            {
                CategorySymbol mark;
                // The variant key is built only when a variant was chosen; without one,
                // StampInPlace receives the empty string.
                string key = variant == null ? "" : CountEngine.VariantKeyOf(variant.Code, variant.Label ?? "", null, null);
                if (sv.IsOurs)
                {
                    // Our pieces already wear a symbol, so the mark is read from them rather than
                    // copied in.
                    mark = WornSymbolOf(doc, ids);
                    if (mark == null)
                    {
                        Cmd(doc, verb + " — what they wear cannot be read as a mark: choose Use the Code's Own Mark. Nothing changed.");
                        return false;
                    }
                }
                else
                {
                    // The picked definition is harvested only when the caller supplied no harvest
                    // and the survey names a definition.
                    if (theirs == null && !sv.DefId.IsNull)
                        theirs = BlockHarvester.FromBlockDefinition(doc, sv.DefId);
                    // When the target's category is not in the loaded list, a Category carrying
                    // only its id and an empty name is built so filing can still proceed.
                    var category = _cats.FirstOrDefault(c => c != null && c.Id == to.CategoryId)
                        ?? new Category { Id = to.CategoryId, Name = "" };
                    string goes = theirs == null ? null : SymbolIntake.FileJobSymbol(category, theirs, SymbolNameFor(sv.Name, theirs, to));
                    // theirs is cleared through the ref parameter after one filing attempt,
                    // whether or not it worked, so the caller does not reuse that harvest.
                    theirs = null;
                    // Filing that returns no id, or an id Db cannot find, leaves mark null and
                    // stops with nothing changed.
                    mark = string.IsNullOrEmpty(goes) ? null : Db.GetCategorySymbol(goes);
                    if (mark == null)
                    {
                        Cmd(doc, verb + " — " + sv.Name + " could not be copied into this project (is the project's file in reach?). Nothing changed.");
                        return false;
                    }
                }

                int done = 0, refreshed = 0, moved = 0; string keptLayer;
                // Everything from the symbol change to the restamp sits inside one ActLock, so the
                // whole Keep Symbol act undoes as one step.
                using (UndoGroup.ActLock(doc))
                {
                    // A variant carries its own mark; without one the fitting's symbol changes.
                    if (variant != null)
                        Db.SetVariantMark(variant.Id, mark.Id);
                    else
                    {
                        Db.SetBlockSymbol(to.Id, mark.Id);
                        to.SymbolId = mark.Id;
                    }
                    // Marks already drawn for this fitting or variant are redrawn with the new
                    // symbol before the pieces are stamped; that count feeds the detail text.
                    refreshed = RedrawLightMarks(to, variant != null ? variant.Id : null);
                    // The pieces move onto the fitting's layer.
                    keptLayer = LayerFor(to);
                    moved = 0;
                    // StampInPlace returns the stamped entities, and their count becomes done.
                    // OntoLayer's count becomes moved, and the stamped handles are noted last.
                    CommandBridge.RunInDocument((d, tr) =>
                    {
                        var made = AssignEngine.StampInPlace(d.Database, tr, ids, to, key, mark.Id, variant != null ? variant.Id : null);
                        done = made.Count;
                        moved = AssignEngine.OntoLayer(d.Database, tr, ids, keptLayer);
                        NoteHandles(d.Database, made);
                    });
                    if (moved > 0)
                        Log("assign › " + moved + " moved onto " + keptLayer + ", the fitting's layer");
                }

                // _actCount and _actDetail carry the result out to the caller; the act counts as
                // done only when at least one piece was stamped.
                _actCount = done;
                // For our pieces the detail opens with the worn mark's name, otherwise with the
                // old name. The redrawn and layer clauses appear only when their counts are above
                // zero.
                _actDetail = (sv.IsOurs ? mark.Name : was) + " is " +
                             AssignRules.KeptAsWords("light", variant == null ? null : variant.Code, null)
                             + " on this project"
                             + (refreshed > 0 ? " (" + refreshed + " already drawn here redrawn with it)" : "")
                             + (moved > 0 ? ", on " + keptLayer : "");
                return done > 0;
            }

            // A null from PrepareLightForReplace is taken as the user cancelling.
            var prepared = PrepareLightForReplace(to, variant);
            if (prepared == null)
            {
                Cmd(doc, verb + " — cancelled, nothing changed.");
                return false;
            }
            var (symbol, item) = prepared;
            string layer = LayerFor(to);

            // The plan is found before the undo group opens, so a blocked plan leaves without an
            // undo step.
            var plan = BlockReplacer.Find(ids, symbol, item, layer, 0, false, false);
            if (!plan.CanApply)
            {
                Cmd(doc, verb + " — " + (plan.Blocker ?? "nothing to redraw."));
                return false;
            }

            // Locked targets are left out; only unlocked ones are redrawn.
            var go = plan.Targets.Where(t => !t.Locked).Select(t => t.Id).ToList();
            int done2 = 0;
            using (UndoGroup.ActLock(doc))
            {
                // Their memos are pulled first, so they survive the redraw.
                var memos = MemosOf(doc, go, "rebuilt");
                // Inside one document call the pieces are rebuilt, the rebuild is noted, and the
                // memos gathered above are written onto the rebuilt entities.
                CommandBridge.RunInDocument((d, tr) =>
                {
                    done2 = BlockPlacer.ReplaceInPlace(d, tr, go, plan.Symbol, plan.Item, 0, layer, null, false);
                    NoteRebuilt(d.Database);
                    WriteMemosAfterRebuild(d.Database, tr, memos);
                });
                // Beams for the prepared symbol are retrofitted while still inside the undo group,
                // so they undo with the redraw.
                RetrofitLightBeams(symbol);
            }
            _actCount = done2;
            _actDetail = "redrawn as its mark";
            // done2 counts the pieces ReplaceInPlace rebuilt.
            return done2 > 0;
        }

        // ===================================================================== Restore

        private StatusSink BakOut => _bakOut ?? (_bakOut = new StatusSink(this));

        /// <summary>
        /// The button always passes null, so the user is asked which archive to restore.
        /// </summary>
        private void Restore_Click(object sender, RoutedEventArgs e) { RestoreFrom(null); }

        /// <summary>The door, with an answer. <paramref name="path"/> null means ASK which archive.
        /// Given a path, the same two-gate ceremony runs on THAT archive.</summary>
        private void RestoreFrom(string path)
        {
            try
            {
                // With no path the user picks an .lsb or .ssbak archive; a given path is only
                // checked to still exist.
                if (string.IsNullOrEmpty(path))
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = "Restore a " + Brand.Product + " library",
                        Filter = Brand.Product + " library backup (*.lsb;*.ssbak)|*.lsb;*.ssbak",
                    };
                    // An unreachable library root just leaves the dialog's starting folder unset.
                    try { dlg.InitialDirectory = Db.LibraryRoot; } catch { }
                    if (ShowOwned(dlg) != true) { BakOut.Text = "restore cancelled."; return; }
                    path = dlg.FileName;
                }
                else if (!File.Exists(path))
                { BakOut.Text = "cannot restore: the archive is no longer there."; return; }

                BakOut.Text = "reading the archive…";
                // Inspect reads the archive without writing; an archive it cannot read stops here,
                // before either gate.
                var plan0 = BackupService.Inspect(path);
                if (!plan0.Ok) { BakOut.Text = "cannot restore: " + plan0.Error; return; }

                // GATE ONE — the overview, telling the user exactly what they are about to risk.
                if (!AskRestoreOverview(plan0)) { BakOut.Text = "restore cancelled."; return; }

                // GATE TWO — the second deliberate act.
                var doubt = new TextPromptWindow("Restore the library", "Type RESTORE to confirm",
                    "", "This is the second and last gate. There is no undo.");
                // Closing or cancelling the prompt writes nothing. The typed word must be RESTORE
                // after trimming, in any case: " restore " passes, while "RESTOR" does not.
                if (doubt.ShowDialog() != true) { BakOut.Text = "restore cancelled — nothing was written."; return; }
                if (!string.Equals((doubt.Value ?? "").Trim(), "RESTORE", StringComparison.OrdinalIgnoreCase))
                { BakOut.Text = "that wasn't RESTORE — nothing was written."; return; }

                // The collisions are asked AFTER the gates. One dialog per kind.
                var plan = new BackupService.RestorePlan();
                string applyAll = null;
                // Collisions are asked in order, shown as question c+1 of the total. Once the user
                // chooses to apply a choice to all, every later group gets that choice without a
                // dialog.
                for (int c = 0; c < plan0.Collisions.Count; c++)
                {
                    var col = plan0.Collisions[c];
                    if (applyAll != null) { plan.Set(col.Group, applyAll); continue; }
                    bool toAll;
                    string choice = AskCollision(col, c + 1, plan0.Collisions.Count, out toAll);
                    // A null answer from any collision dialog abandons the restore before
                    // BackupService.Restore is reached, so a half-answered plan is never applied.
                    if (choice == null) { BakOut.Text = "restore cancelled — nothing was written."; return; }
                    plan.Set(col.Group, choice);
                    if (toAll) applyAll = choice;
                }

                BakOut.Text = "restoring…";
                // Only this call writes. The inspection's origin is set on the report before its
                // text goes to the status line.
                var report = BackupService.Restore(path, plan);
                report.Origin = plan0.Origin;
                BakOut.Text = report.Text;
                Log("restore › " + report.Headline);
                // The library and schedules reload only when the report says the restore
                // succeeded.
                if (report.Ok) { ReloadLibrary(); RefreshSchedulesNow(); }
            }
            catch (System.Exception ex) { BakOut.Text = "restore failed: " + ex.Message; }
        }
        /// <summary>Restore entry for the Library tab: the gates, its answer as text.</summary>
        internal string RestoreLibraryFromSettings() { return RestoreLibraryFromSettings(null); }

        /// <summary>Restore from a named path (the picker's archive selector): the ask is "which
        /// archive", the gates are unchanged. Null picks by hand, as before.</summary>
        internal string RestoreLibraryFromSettings(string path)
        {
            // The answer is whatever RestoreFrom left in the status sink; a null text or any
            // exception reads as the empty string.
            RestoreFrom(path);
            try { return BakOut == null ? "" : BakOut.Text ?? ""; } catch { return ""; }
        }

        // The restore dialogs' shell: a charcoal surface, one deliberate decision per block, the accent
        // reserved for the commitment.
        private static System.Windows.Media.Brush BakInk()
        { return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE8, 0xE6, 0xE1)); }
        private static System.Windows.Media.Brush BakDim()
        { return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x9A, 0x9A, 0x9A)); }
        /// <summary>
        /// Builds a fixed-width, non-resizable dark dialog that grows with its content's height up
        /// to 720 and scrolls beyond that.
        /// </summary>
        private static Window BakShell(string title, UIElement body, double width)
        {
            var w = new Window
            {
                Title = title,
                SizeToContent = System.Windows.SizeToContent.Height,
                Width = width,
                MaxHeight = 720,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2b, 0x2b, 0x2b)),
                Foreground = BakInk(),
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
                Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body }
            };
            // The window is owned by the AutoCAD main window when that handle can be had;
            // otherwise it shows unowned.
            try { new System.Windows.Interop.WindowInteropHelper(w).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; } catch { }
            NeverGrow.Hold(w);
            return w;
        }
        /// <summary>One deliberate action as a block.</summary>
        private static Button BakOption(string caption, string blurb)
        {
            // The caption and its dimmer blurb stack inside one left-aligned button, so a whole
            // option is a single click target.
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock { Text = caption, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            inner.Children.Add(new TextBlock { Text = blurb, FontSize = 11, TextWrapping = TextWrapping.Wrap, Foreground = BakDim(), Margin = new Thickness(0, 3, 0, 0) });
            return new Button
            {
                Content = inner,
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3f, 0x3f, 0x3f)),
                Foreground = BakInk(),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4a, 0x4a, 0x4a))
            };
        }
        /// <summary>
        /// A fixed-width button for a dialog's footer row, spaced from its left neighbour.
        /// </summary>
        private static Button BakPlain(string caption, double width)
        {
            return new Button
            {
                Content = caption,
                Width = width,
                Padding = new Thickness(0, 5, 0, 5),
                Margin = new Thickness(8, 0, 0, 0),
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3f, 0x3f, 0x3f)),
                Foreground = BakInk(),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4a, 0x4a, 0x4a))
            };
        }
        private static TextBlock BakText(string text, double size, bool bold, System.Windows.Media.Brush ink)
        {
            // Null text shows as empty; every block wraps and leaves a small gap below it.
            return new TextBlock { Text = text ?? "", FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = ink, Margin = new Thickness(0, 0, 0, 6), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        }

        /// <summary>GATE ONE. Everything about the archive, in plain words, and the honest reading of any
        /// collisions.</summary>
        private bool AskRestoreOverview(BackupService.Preview p)
        {
            var stack = new StackPanel { Margin = new Thickness(16, 14, 16, 14) };
            // The header lines come straight from the preview: where it came from, what it holds,
            // its files and the package's verdict.
            stack.Children.Add(BakText(p.Origin, 12.5, true, BakInk()));
            stack.Children.Add(BakText(p.Things.Text, 12, false, BakInk()));
            stack.Children.Add(BakText(p.Package.FilesText, 11.5, false, BakDim()));
            stack.Children.Add(BakText(p.Package.Verdict, 11.5, false, BakDim()));
            if (p.IsIssueSnapshot)
                stack.Children.Add(BakText("This was taken as an ISSUE snapshot" + (string.IsNullOrEmpty(p.RevLetter) ? "" : " · rev " + p.RevLetter) + (string.IsNullOrEmpty(p.IssueTag) ? "" : " · " + p.IssueTag), 11.5, false, BakDim()));

            // The boxed text says either that nothing clashes or, through CollisionPreamble, how
            // many questions will follow.
            stack.Children.Add(new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x24, 0x24, 0x24)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x3a, 0x3a, 0x3a)),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(9), Margin = new Thickness(0, 4, 0, 8),
                Child = BakText(p.Collisions.Count == 0
                    ? "Nothing in this archive clashes with what you already have — everything is either new or identical, so you will not be asked anything else."
                    : CollisionPreamble(p), 11.5, false, BakInk())
            });

            var lines = new List<string>();
            // At most ten preview lines, starting at index 3, are shown in a monospace block. For
            // example, 20 lines show indices 3 to 12, and three or fewer lines show nothing.
            for (int i = 3; i < p.Lines.Count && lines.Count < 10; i++) lines.Add(p.Lines[i]);
            if (lines.Count > 0)
                stack.Children.Add(new TextBlock { Text = string.Join("\n", lines.ToArray()), FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 10.5, Foreground = BakDim(), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
            stack.Children.Add(BakText("Files (block drawings, thumbnails, photos) are written only where they are MISSING here — a block you have edited is never overwritten.", 11, false, BakDim()));

            var btns = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
            var cancel = BakPlain("Cancel", 90);
            // The commit button reads Restore when nothing clashes and Continue when collision
            // questions follow.
            var apply = BakPlain(p.Collisions.Count == 0 ? "Restore" : "Continue", 110);
            apply.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7f, 0xb0, 0x69));    // the accent, reserved for the commitment
            apply.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x20, 0x29, 0x1c));
            apply.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7f, 0xb0, 0x69));
            apply.FontWeight = FontWeights.SemiBold;
            btns.Children.Add(cancel);
            btns.Children.Add(apply);
            stack.Children.Add(btns);

            var w = BakShell("Restore a Library", stack, 540);
            bool ok = false;
            // ok turns true only through the apply button; Cancel or closing the window returns
            // false.
            cancel.Click += (s, a) => { Hn.EndDialog(w, false); };
            apply.Click += (s, a) => { ok = true; Hn.EndDialog(w, true); };
            w.ShowDialog();
            return ok;
        }
        private static string CollisionPreamble(BackupService.Preview p)
        {
            var b = new StringBuilder();
            // One collision reads "one question" and three read "3 questions"; one bulleted label
            // per collision follows.
            b.Append("Some of this is already in your library and DIFFERS. You will be asked ").Append(p.Collisions.Count == 1 ? "one question" : p.Collisions.Count + " questions").Append(", one per kind:\n");
            foreach (var c in p.Collisions) b.Append("   · ").Append(c.Label).Append('\n');
            // The final newline is trimmed so the text ends on the last label.
            return b.ToString().TrimEnd('\n');
        }
    }
}
