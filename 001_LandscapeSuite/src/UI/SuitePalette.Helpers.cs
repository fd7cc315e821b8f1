using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    // The palette's small helpers: names for what the log and the drill rows say, the file
    // dialogs owned by the palette's window, and handles back to objects.
    public partial class SuitePalette
    {
        /// <summary>A symbol's name by its id; "(none)" for no symbol, the id itself when it is not filed.</summary>
        private static string SymName(string symbolId)
        {
            if (string.IsNullOrEmpty(symbolId)) return "(none)";
            try { var s = Db.GetCategorySymbol(symbolId); if (s != null && !string.IsNullOrEmpty(s.Name)) return s.Name; }
            catch { }
            return symbolId;
        }

        /// <summary>What a drawn hatch or symbol reads as, by its kind: a symbol by its name, a hatch by its style.</summary>
        private static string HatchWords(string kind, string style)
        {
            return kind == "sym" ? SymName(style) : PrettyHatchStyle(style);
        }

        /// <summary>" (its variant's words)" after an item's name in the log; "" without a variant.</summary>
        private static string VariantSuffixForLog(string variantKey)
        {
            if (string.IsNullOrEmpty(variantKey)) return "";
            string w = ProjectItemsWindow.VariantWords(variantKey);
            return string.IsNullOrEmpty(w) ? "" : " (" + w + ")";
        }

        /// <summary>A file dialog owned by the palette's window (or AutoCAD's), so it opens over it.</summary>
        private bool? ShowOwned(Microsoft.Win32.CommonDialog dlg)
        {
            if (dlg == null) return false;
            Window w = null;
            try { w = Window.GetWindow(this); } catch { w = null; }
            return w != null ? dlg.ShowDialog(w) : dlg.ShowDialog();
        }

        /// <summary>Open a file in its own program; the log says when it did not open.</summary>
        private void TryOpen(string path)
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { Log("open › " + System.IO.Path.GetFileName(path ?? "") + " did not open: " + ex.Message); }
        }

        /// <summary>An item of a project library opened to merge from, not (yet) in the user's own.</summary>
        private static bool IsGuestDef(BlockDef def)
        {
            if (def == null || !ProjectLibrary.IsOpen) return false;
            try { return ProjectLibrary.Items.Any(x => x != null && x.Id == def.Id) && !Db.BlockIdExists(def.Id); }
            catch { return false; }
        }

        /// <summary>Whether AutoCAD has a drawing open.</summary>
        private static bool AnyDrawingOpen()
        {
            try { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Count > 0; }
            catch { return false; }
        }

        /// <summary>The objects of the drawing by their handles; a handle no longer there is skipped.</summary>
        private static List<ObjectId> IdsOfHandles(Document doc, IEnumerable<string> handles)
        {
            var ids = new List<ObjectId>();
            if (doc == null || handles == null) return ids;
            foreach (string h in handles)
            {
                if (string.IsNullOrWhiteSpace(h)) continue;
                string hex = h.Trim();
                int at = hex.IndexOf('@');
                if (at >= 0) hex = hex.Substring(0, at);
                long v;
                if (!long.TryParse(hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v)) continue;
                ObjectId id;
                try { if (doc.Database.TryGetObjectId(new Handle(v), out id) && !id.IsNull && !id.IsErased) ids.Add(id); }
                catch { }
            }
            return ids;
        }
        /// <summary>A batch of drawings is being worked through.</summary>
        private bool UnitBatchRunning { get { return _unitBatch != null && _unitBatchAt < _unitBatch.Count; } }

        /// <summary>The running batch in words: what it does and where it is.</summary>
        private string UnitBatchState
        {
            get
            {
                if (!UnitBatchRunning) return "";
                return _unitBatchWhat + " — drawing " + (_unitBatchAt + 1) + " of " + _unitBatch.Count + " · Esc stops it after the current one";
            }
        }

        /// <summary>Project Health shows the batch's state (its Recheck waits for it).</summary>
        private void TellHealthBatch()
        {
            try { if (_health != null) _health.SetBatch(UnitBatchRunning ? UnitBatchState : null); }
            catch (Exception ex) { Fault.Note("SuitePalette.TellHealthBatch", ex); }
        }

        /// <summary>A line for the log that Project Health says too, when it is open.</summary>
        private void TellHealth(string line)
        {
            if (string.IsNullOrEmpty(line)) return;
            Log(line);
            try { if (_health != null) _health.ShowSaid(line); }
            catch (Exception ex) { Fault.Note("SuitePalette.TellHealth", ex); }
        }
        private int _covPlaced = -1, _covTagged;

        /// <summary>Count again how much of the drawing in front is tagged, and show it; a
        /// re-check asked for says it in the log.</summary>
        private void RefreshCoverage(bool manual)
        {
            int placed, tagged;
            if (LandscapeSuite.Drawing.CalloutPlacer.Coverage(out placed, out tagged)) { _covPlaced = placed; _covTagged = tagged; }
            else _covPlaced = -1;
            PaintCoverageLine();
            if (manual && _covPlaced >= 0)
                Log("tags › " + _covTagged + " of " + _covPlaced + " tagged in the drawing in front"
                    + (_jobAdrift > 0 ? " · " + _jobAdrift + " adrift" : "") + (_jobSuspect > 0 ? " · " + _jobSuspect + " to look at" : "") + ".");
        }

        /// <summary>The coverage line: tagged of placed in front, and the project's adrift and suspect tags.</summary>
        private void PaintCoverageLine()
        {
            if (CoverageText == null) return;
            string line = _covPlaced < 0 ? "tags · not counted yet"
                : _covPlaced == 0 ? "tags · nothing placed to tag"
                : "tags · " + _covTagged + " of " + _covPlaced + " tagged (" + (int)System.Math.Round(100.0 * _covTagged / _covPlaced) + "%)";
            if (_jobAdrift > 0) line += " · " + _jobAdrift + " adrift";
            if (_jobSuspect > 0) line += " · " + _jobSuspect + " to look at";
            CoverageText.Text = line;
            CoverageText.Foreground = Hn.Br(this, _jobSuspect > 0 || _jobAdrift > 0 ? "HnAmber" : "HnInk3");
        }
        /// <summary>After the codes moved, the tags of the drawing in front wear the new codes; with
        /// the codes' snapshot, one Ctrl+Z puts the codes and the tags back together.</summary>
        private void UpdateTagsAfterCodeChange(CodeUndo.Snap undo)
        {
            if (undo != null) CodeUndo.Finish(undo);
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Log("codes › no drawing is open: its tags take the new codes when it opens."); return; }
            int n = 0;
            try
            {
                using (UndoGroup.ActLock(doc))
                {
                    n = LandscapeSuite.Drawing.CalloutPlacer.RefreshCodesForItem(null);
                    var act = CodeUndo.ActOf(undo);
                    if (act != null) ActUndoAcad.Append(act);
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.UpdateTagsAfterCodeChange", ex); Log("codes › the tags were not updated: " + ex.Message); return; }
            Log("codes › " + n + " tag" + (n == 1 ? "" : "s") + " now wear the new codes" + (undo != null && undo.Finished ? " · " + CodeUndo.FootWords(undo.Moved) : "."));
            try { LiveCount.MarkSuspect(); RunCount(false); RefreshSchedulesNow(); } catch { }
        }
        /// <summary>The drawing in front re-asserts the codes its tags wear; while a command runs
        /// (or it is not the one in front) the heal waits for its next activation.</summary>
        private void TagAutoRefreshOnActivate(Database db, string path)
        {
            if (db == null) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            string busy = null;
            try { busy = doc == null ? null : doc.CommandInProgress; } catch { busy = null; }
            if (doc == null || !ReferenceEquals(doc.Database, db) || !string.IsNullOrEmpty(busy)) { _tagRefreshRearm = path; return; }
            int n;
            try { using (UndoGroup.ActLock(doc)) n = LandscapeSuite.Drawing.CalloutPlacer.AutoRefreshOnOpen(); }
            catch (Exception ex) { Fault.Note("SuitePalette.TagAutoRefreshOnActivate", ex); return; }
            if (n > 0) Log("tags › " + n + " tag" + (n == 1 ? "" : "s") + " in " + System.IO.Path.GetFileName(path ?? "") + " took their codes again.");
        }
    }
}
