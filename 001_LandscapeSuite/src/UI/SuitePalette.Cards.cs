using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing;
using LandscapeSuite.Data;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The palette's doors to an item's card — the data sheet, a plant's sheet, the project's
    /// card of a piece — and the small words and acts the other parts share.
    /// </summary>
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// An item's card, by what the item is: a luminaire's Code Card, a furniture piece's
        /// Size Card, a plant's sheet, else the item's Data Sheet on the variant asked for.
        /// </summary>
        internal void ShowDataSheet(BlockDef def, bool modal, string variantKey, bool card = false, bool jobTier = false,
            string changeFact = null, bool placed = false, bool softNeedsSize = false)
        {
            if (def == null) return;
            try
            {
                string dom = Domain.Of(def, _cats);
                if (dom == "light") { ShowLightSheet(def, DispOf(def), CatNameOf(def), variantKey, modal, card, null); return; }
                if (dom == "furn") { ShowFurnCard(def, CatNameOf(def), variantKey, placed); return; }
                if (dom == "soft")
                {
                    ShowPlantSheet(def, variantKey, modal, changeFact,
                        placed ? PlantCardWindow.Tier.Placed : card ? PlantCardWindow.Tier.Card : jobTier ? PlantCardWindow.Tier.Job : PlantCardWindow.Tier.Library);
                    if (softNeedsSize) Log("card › " + def.Name + " has no size yet — give it one on its card to draw it.");
                    return;
                }
                if (RoutedToSiteCard(def, variantKey, false, changeFact)) return;
                var w = new CardSheetWindow(def, DispOf(def), null, AfterCardChanged, false, false, false,
                    variantKey, jobTier, jobTier, false);
                OpenCard(w, modal, changeFact);
            }
            catch (Exception e)
            {
                Fault.Note("SuitePalette.ShowDataSheet", e);
                Log("card › " + e.Message);
            }
        }

        /// <summary>A plant's sheet on the tier it was asked from.</summary>
        internal void ShowPlantSheet(BlockDef def, string variantKey, bool modal, string changeFact, PlantCardWindow.Tier tier)
        {
            if (def == null) return;
            try
            {
                var w = new PlantCardWindow(def, _cats ?? Db.Library.Categories(), tier);
                TrackJobWindow(w);
                if (modal) w.ShowDialog(); else w.Show();
            }
            catch (Exception e)
            {
                Fault.Note("SuitePalette.ShowPlantSheet", e);
                Log("plant card › " + e.Message);
            }
        }

        /// <summary>
        /// The project's card of a piece (the job tier), on a variant or making a new one; a site
        /// item goes to its own type card. A change fact opens the card on that change;
        /// "Add a type like this one" makes a new variant from the one given.
        /// </summary>
        internal void OpenJobItemCard(BlockDef def, string disp, string variantKey, bool makeNew, Action<string> onChanged,
            bool modal, bool propsEditable, string changeFact)
        {
            if (def == null) return;
            try
            {
                if (RoutedToSiteCard(def, variantKey, makeNew, changeFact)) return;
                bool likeThis = changeFact == TypePropsLikeThis;
                var w = new CardSheetWindow(def, disp ?? DispOf(def), null, onChanged ?? AfterCardChanged, false, false,
                    Domain.Of(def, _cats) == "soft", variantKey, propsEditable || makeNew || likeThis, true, makeNew || likeThis);
                OpenCard(w, modal, likeThis ? null : changeFact);
            }
            catch (Exception e)
            {
                Fault.Note("SuitePalette.OpenJobItemCard", e);
                Log("card › " + e.Message);
            }
        }

        /// <summary>A new variant of the item, made on its project card.</summary>
        internal void OpenNewVariantCard(BlockDef def)
        {
            if (def == null) return;
            OpenJobItemCard(def, DispOf(def), null, true, null, false, true, null);
        }

        private void OpenCard(CardSheetWindow w, bool modal, string changeFact)
        {
            // The change opens once the card has built itself.
            if (!string.IsNullOrEmpty(changeFact))
                w.Loaded += (s, e) => { try { w.ChangeOnOpen(changeFact); } catch (Exception ex) { Fault.Note("SuitePalette — the card did not open on its change", ex); } };
            TrackJobWindow(w);
            if (modal) w.ShowDialog(); else w.Show();
        }

        /// <summary>A card saved something: the schedules and the items inbox read again.</summary>
        private void AfterCardChanged(string what)
        {
            try { RefreshSchedulesNow(); } catch (Exception ex) { Fault.Note("SuitePalette — the schedules after a card change", ex); }
            try { ProjectItemsRefresh(); } catch { }
            if (!string.IsNullOrEmpty(what)) Log("card › " + what);
        }

        /// <summary>A file dialog shown over the window the palette sits in, when there is one.</summary>
        private bool? ShowOwned(Microsoft.Win32.CommonDialog dlg)
        {
            Window owner = null;
            try { owner = Window.GetWindow(this); } catch { }
            return owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
        }

        /// <summary>" — " and the variant's words, for a log line; empty for no variant.</summary>
        private static string VariantSuffixForLog(string variantKey)
        {
            string vw = VariantWords(variantKey ?? "");
            return vw.Length > 0 ? " — " + vw : "";
        }

        /// <summary>A symbol's name by its id (the project's first, else the library's); the id itself when it names none.</summary>
        private static string SymName(string symbolId)
        {
            if (string.IsNullOrEmpty(symbolId)) return "none";
            try
            {
                CategorySymbol sym = Db.GetCategorySymbol(symbolId) ?? Db.Library.Symbol(symbolId);
                return sym == null || string.IsNullOrEmpty(sym.Name) ? symbolId : sym.Name;
            }
            catch { return symbolId; }
        }

        /// <summary>
        /// After codes were written or moved, every tag in the open drawing is worded again to the
        /// codes now; a code move's snapshot is closed on the codes as they are now. Runs in place
        /// when the drawing is already locked here, else as a command.
        /// </summary>
        private void UpdateTagsAfterCodeChange(CodeUndo.Snap undo)
        {
            if (undo != null) CodeUndo.Finish(undo);
            Autodesk.AutoCAD.ApplicationServices.Document doc = null;
            try { doc = AcApp.DocumentManager.MdiActiveDocument; } catch { }
            if (doc == null) return;
            Action work = () =>
            {
                try
                {
                    int orphans, n;
                    using (UndoGroup.ActLock(doc)) n = CalloutPlacer.UpdateAll(out orphans);
                    Log(n > 0 ? "tags › " + n + " tag(s) worded to the codes now" + (orphans > 0 ? " · " + orphans + " left with no item" : "") + "."
                              : "tags › every tag already says its code.");
                    RefreshCoverage(false);
                }
                catch (Exception ex) { Fault.Note("SuitePalette — the tags did not follow the codes; Update Tags does it", ex); }
            };
            if (DrawingLock.LockedHere()) work();
            else ActCommands.Run("LSRESTYLE", work);
        }

        /// <summary>
        /// The open drawing's tag coverage, read again, beside the project's; a Re-check says it
        /// in the log too.
        /// </summary>
        private void RefreshCoverage(bool manual)
        {
            int placed, tagged;
            bool read = false;
            try { read = CalloutPlacer.Coverage(out placed, out tagged); }
            catch (Exception ex) { Fault.Note("SuitePalette — the tag coverage was not read", ex); placed = 0; tagged = 0; }
            _drawCoverText = read && placed > 0 ? "tagged " + tagged + "/" + placed + (tagged >= placed ? " ✓" : "") : "";
            PaintCoverageLine();
            if (manual && read) Log("tags › " + (placed > 0 ? tagged + " of " + placed + " placed are tagged in this drawing." : "nothing placed to tag in this drawing."));
        }

        private string _drawCoverText = "";

        /// <summary>The foot's coverage: this drawing's, the project's, and what drifted elsewhere.</summary>
        private void PaintCoverageLine()
        {
            if (CoverageText == null) return;
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(_drawCoverText)) parts.Add(_drawCoverText);
            if (!string.IsNullOrEmpty(_jobCoverText)) parts.Add(_jobCoverText);
            if (_jobAdrift > 0) parts.Add(_jobAdrift + " adrift");
            if (_jobSuspect > 0) parts.Add(_jobSuspect + " to check");
            CoverageText.Text = string.Join(" · ", parts.ToArray());
            CoverageText.ToolTip = parts.Count > 0 ? CoverageText.Text : null;
        }
    }
}
