/*
 * Builds the parts of the plant card window: a scale figure that sets the plant's height and
 * spread beside a 1.8 m figure, ruled key/value grids for names and placements, and pictogram
 * bands for water, wind, sun and tolerances. Reads switch between the library store and the job
 * store by `_tier`, and failed reads are noted and fall back to null, an empty list or an empty
 * string, so the card still builds. CountPlaced must run before PlacedBody or OnJob, because they
 * read `_placed` and `_where`. ProjectCode fills `_codeCtx`, which SizeCode needs. A symbol change
 * goes ChangeSymbol, then a picker, then Keep or TakeSymbol, then SymbolRedraw, Follow and Reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The plant's card: its names, a figure of its size, pictograms, tolerances, where it is placed and its symbol.
    /// `_look` is what draws; `_def` is the plant.
    /// </summary>
    public partial class PlantCardWindow : Window
    {
        /// <summary>A box with a 1.8 m figure for scale and the plant's height and spread drawn beside it in the drawing's unit — a dashed outline when the spread is only a word, nothing drawn where both are empty.</summary>
        private System.Windows.UIElement Figure(double h, double w, string widthWord)
        {
            // The canvas is 110 × 121 px and the ground line is at y = 108, so the 13 px below the
            // ground hold the spread label. Every height below is measured up from y = 108.
            Canvas c = new Canvas { Width = 110, Height = 121, Background = B("HnSunken"), ClipToBounds = true };
            c.Children.Add(new Line { X1 = 6, Y1 = 108, X2 = 104, Y2 = 108, Stroke = B("HnEdge2"), StrokeThickness = 1 });
            // A dashed outline is used only when there is no numeric spread but a spread word
            // exists.
            bool word = w <= 0 && !string.IsNullOrEmpty(widthWord);
            // sc is pixels per metre, and H never drops below 1.8, so the scale figure always fits
            // in 84 px. Span falls back to 60% of the height, with a 0.5 m minimum, when there is
            // no spread. Example: h = 2, w = 0 gives span 1.2 and sc = 42.
            double H = Math.Max(1.8, h), sc = 84.0 / H, span = w > 0 ? w : h > 0 ? Math.Max(0.5, h * 0.6) : 0;
            double tr = Math.Max(6, 1.8 * sc * 0.24);
            // The width needed is left pad + figure width + 12 px gap + canopy + right pad.
            // Example: h = 5, w = 3 gives sc = 16.8, tr ≈ 7.26 and fs ≈ 81.7, so nothing is
            // shrunk.
            double fs = 6 + tr + 12 + span * sc + 6;
            // This shrinks the scale so the canopy fits in what is left of 98 px. Example: h = 5,
            // w = 8 gives a canopy of 134.4 px, so sc is multiplied by 78.74 / 134.4 and becomes ≈
            // 9.84.
            if (fs > 110) sc *= (98 - tr - 12) / (span * sc);
            Brush ink = B("HnInk3");
            double mh = 1.8 * sc;                                        // the scale figure's height — 1.8 m
            double kerb = 108 - mh;
            // tr is worked out again from the possibly shrunk figure height, so the layout below
            // uses the final scale.
            tr = Math.Max(6, mh * 0.24);
            // The dot sits at the top of the figure (kerb). Its radius is at least 1.5 px so it
            // stays visible when the scale is small.
            double trunkX = 6 + tr / 2, dot = Math.Max(1.5, mh * 0.075);
            Ellipse dotE = new Ellipse { Width = dot * 2, Height = dot * 2, Fill = ink };
            c.Children.Add(dotE);
            Canvas.SetLeft(dotE, trunkX - dot);
            Canvas.SetTop(dotE, kerb);
            double cTop = kerb + dot * 2 + 1;
            // The body block takes 38% of the figure's height. The two bars fill the rest down to
            // the ground, and their height is clamped at 0 so it cannot go negative when the
            // figure is tiny.
            double cH = mh * 0.38, fH = Math.Max(0, mh - dot * 2 - 1 - cH);
            Rectangle crown = new Rectangle { Width = Math.Max(2, mh * 0.12), Height = Math.Max(1, cH), Fill = ink, RadiusX = 1.5, RadiusY = 1.5 };
            c.Children.Add(crown);
            Canvas.SetLeft(crown, trunkX - crown.Width / 2);
            Canvas.SetTop(crown, cTop);
            // The two bars line up with the left and right edges of the body block.
            for (int i = 0; i < 2; i++) { Rectangle f = new Rectangle { Width = Math.Max(1, mh * 0.05), Height = fH, Fill = ink, RadiusX = 1, RadiusY = 1 }; c.Children.Add(f); Canvas.SetLeft(f, trunkX - crown.Width / 2 + i * (crown.Width - f.Width)); Canvas.SetTop(f, cTop + cH); }
            // The "1.8" label goes through the same PlantUnits steps with `_unit` as the plant's
            // own size labels, so it reads in the drawing's unit.
            TextBlock t = new TextBlock { Text = PlantUnits.WithWord(PlantUnits.Three(PlantUnits.Show("1.8", "mature_height_m", _unit), _unit), _unit), FontSize = 8, Foreground = B("HnInkOff") };
            c.Children.Add(t);
            Canvas.SetLeft(t, Math.Max(1, trunkX - 11));
            Canvas.SetTop(t, Math.Max(0, kerb - 11));
            // When both height and spread are zero or less, only the scale figure is drawn.
            if (h > 0 || w > 0)
            {
                // The canopy is at least 3 px wide, and the plant's height counts as at least 0.2
                // m. mid is the canopy's centre, placed 12 px to the right of the scale figure.
                double top = Math.Max(0.2, h) * sc, wf = Math.Max(3, span * sc), mid = 6 + tr + 12 + wf / 2;
                Brush h2 = B("HnOk");
                // The ellipse's top sits at the plant's height and it takes 72% of that height (at
                // least 4 px). The stem line below runs from the ground up to the ellipse's
                // centre.
                Ellipse can = new Ellipse { Width = wf, Height = Math.Max(4, top * 0.72), Stroke = h2, StrokeThickness = 1.2, Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(56, 111, 174, 114)) };
                if (word) can.StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 };
                c.Children.Add(can);
                Canvas.SetLeft(can, mid - wf / 2);
                Canvas.SetTop(can, 108 - top);
                c.Children.Add(new Line { X1 = mid, Y1 = 108, X2 = mid, Y2 = 108 - top + can.Height / 2, Stroke = h2, StrokeThickness = 2 });
                // The height label sits just above the canopy. Its x is clamped between 1 and 110
                // minus its width minus 1, so it never runs off the right edge.
                if (h > 0) { TextBlock hl = new TextBlock { Text = PlantUnits.WithWord(Sz("mature_height_m"), _unit), FontSize = 8, Foreground = B("HnInk2") }; c.Children.Add(hl); Canvas.SetLeft(hl, Math.Max(1, Math.Min(110 - LabelW(hl) - 1, mid - 12))); Canvas.SetTop(hl, Math.Max(0, 108 - top - 11)); }
                // A numeric spread shows its converted size. Otherwise the spread word is shown
                // only when the outline is dashed, and an empty string means no label at all.
                string wl = w > 0 ? PlantUnits.WithWord(Sz("mature_spread_m"), _unit) : (word ? widthWord : "");
                // The spread label sits below the ground line (y = 110). Its width counts as at
                // least 40 px when it is clamped, which keeps short labels away from the right
                // edge.
                if (wl.Length > 0) { TextBlock wTxt = new TextBlock { Text = wl, FontSize = 8, Foreground = word ? B("HnInk3") : B("HnInk2") }; c.Children.Add(wTxt); Canvas.SetLeft(wTxt, Math.Max(1, Math.Min(110 - Math.Max(40, LabelW(wTxt)) - 1, mid - 12))); Canvas.SetTop(wTxt, 110); }
            }
            return new Border { BorderBrush = B("HnEdge"), BorderThickness = new Thickness(1), Child = c };
        }

        /// <summary>The block's one symbol, from whichever store its tier reads. Null when the block wears none, when the symbol is not read, or when a fault takes the read down.</summary>
        private LandscapeSuite.Data.CategorySymbol Symbol()
        {
            try
            {
                // The stored row comes from the library on the library tier and from the job's
                // first block row otherwise, so the symbol matches the store the card is showing.
                LandscapeSuite.Data.BlockDef stored = _def == null ? null : _tier == Tier.Library ? LandscapeSuite.Data.Db.Library.Item(_def.Id) : LandscapeSuite.Data.Db.BlockJobFirst(_def.Id);
                // The stored row's symbol id wins. The in-memory `_def.SymbolId` is used only when
                // the stored row is missing or has no id.
                string id = stored != null && !string.IsNullOrEmpty(stored.SymbolId) ? stored.SymbolId : _def == null ? null : _def.SymbolId;
                // The id is resolved in the same store its row came from: library symbols on the
                // library tier, job category symbols otherwise.
                return string.IsNullOrEmpty(id) ? null : _tier == Tier.Library ? LandscapeSuite.Data.Db.Library.Symbol(id) : LandscapeSuite.Data.Db.GetCategorySymbol(id);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("PlantCardWindow — the symbol", ex); return null; }
        }
        /// <summary>
        /// This is null without a plant. Otherwise the hatch comes from BaseHatchLook for the
        /// plant's id.
        /// </summary>
        private AllocatedHatch PlanHatch() { return _def == null ? null : LandscapeSuite.Core.BaseHatchLook.Of(_def.Id); }
        /// <summary>The hatch's picture; null without a hatch or a plant.</summary>
        private string PlanHatchPicture(AllocatedHatch h) { return h != null && _def != null ? LandscapeSuite.Core.BaseHatchLook.Picture(h) : null; }

        /// <summary>The two placement counts, with the drawings that hold the plant named in a tooltip.</summary>
        private System.Windows.UIElement PlacedBody()
        {
            // Column 0 stretches to hold the key, and column 1 sizes to the value.
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            KvRow(g, "In This Drawing", _placed.InThisDrawing.ToString(System.Globalization.CultureInfo.InvariantCulture), null, false);
            // With placements the text reads "count · drawings word". With none, it is the
            // drawings word alone.
            KvRow(g, "In the Project", _placed.InTheProject > 0 ? _placed.InTheProject + " · " + PlantCardLaw.DrawingsWord(_placed) : PlantCardLaw.DrawingsWord(_placed), null, false);
            List<string> which = new List<string>();
            // Null entries and drawings with a quantity of zero or less are skipped. The quantity
            // is rounded to a whole number, e.g. Qty 3.0 in an open drawing gives "3 · name
            // (open)".
            foreach (JobCount.PlacedFile f in _where) if (f != null && f.Qty > 0) which.Add(((int)Math.Round(f.Qty)) + " · " + f.File + (f.IsOpen ? " (open)" : ""));
            if (which.Count > 0) g.ToolTip = string.Join("\n", which);                                                                                       // which drawings hold it is what the project count means
            return g;
        }

        /// <summary>One KeyVal row — amber ink when the stored word is the job's own, “—” when nothing's stored.</summary>
        private void KvRow(Grid g, string key, string val, string unit, bool own)
        {
            // Feet and inch units are never shown as a suffix, so such values appear bare.
            if (unit == "ft" || unit == "in") unit = null;
            // Each call adds one 22 px row at the bottom of the grid, so rows appear in the order
            // the calls are made.
            int row = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
            bool last = false;
            Border l = new Border { BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1), Child = new TextBlock { Text = key, FontSize = 12, Foreground = B("HnInk2"), VerticalAlignment = VerticalAlignment.Center } };
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            bool dash = string.IsNullOrWhiteSpace(val);
            // The amber ink for the job's own value wins even over the dash. An unset row shows a
            // dim "—".
            sp.Children.Add(new TextBlock { Text = dash ? "—" : val, FontSize = 12, Foreground = own ? B("HnAmber") : dash ? B("HnInkOff") : B("HnInk"), VerticalAlignment = VerticalAlignment.Center });
            // The unit suffix is added only beside a real value, never beside the dash.
            if (!dash && unit != null) sp.Children.Add(new TextBlock { Text = unit, FontSize = 11, Foreground = B("HnInk3"), Margin = new Thickness(3, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            Border r = new Border { BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(12, 0, 0, 0), Child = sp };
            Grid.SetRow(l, row);
            Grid.SetColumn(l, 0);
            Grid.SetRow(r, row);
            Grid.SetColumn(r, 1);
            g.Children.Add(l);
            g.Children.Add(r);
        }

        /// <summary>True when any one of the field's keys is off the library's own line.</summary>
        private bool OverAny(string rowKey)
        {
            // Three display keys map to different stored keys. Every other key is passed through
            // to Over unchanged.
            switch (rowKey)
            {
                case "design use": return Over("design_use");
                case "fruits and propagation": return Over("fruits_propagation");
                case "bark and trunk": return Over("bark_trunk");
                default: return Over(rowKey);
            }
        }

        /// <summary>The genus / species / synonym line the hero names under the mark — empty when nothing is stored.</summary>
        private string NamesSummary()
        {
            // Only parts that are stored are added. Example: genus and species set, no synonym,
            // gives "Genus X · Species Y".
            List<string> parts = new List<string>();
            if (P("genus").Length > 0) parts.Add("Genus " + P("genus"));
            if (P("species").Length > 0) parts.Add("Species " + P("species"));
            if (P("synonym").Length > 0) parts.Add("syn. " + P("synonym"));
            return string.Join(" · ", parts);
        }

        /// <summary>The card's names group — genus, species, common name and Arabic name as ruled rows, the synonym line after them. Unset rows dash.</summary>
        private System.Windows.UIElement NamesBody()
        {
            StackPanel outer = new StackPanel();
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Each row's own flag comes from Over for the same key, so the job's own values show
            // in amber.
            KvRow(g, "Genus", P("genus"), null, Over("genus"));
            KvRow(g, "Species", P("species"), null, Over("species"));
            KvRow(g, "Common Name", P("common_name"), null, Over("common_name"));
            KvRow(g, "Arabic Name", P("arabic_name"), null, Over("arabic_name"));
            outer.Children.Add(g);
            UIElement sy = SynLine();
            // The synonym line is optional. When it exists, it gets a 4 px gap below the grid.
            if (sy != null)
            {
                if (sy is FrameworkElement f) f.Margin = new Thickness(0, 4, 0, 0);
                outer.Children.Add(sy);
            }
            return outer;
        }

        /// <summary>The drawings that hold the plant — empty when the lookup fails.</summary>
        private List<JobCount.PlacedFile> Where()
        {
            // A null result or any exception gives an empty list, so the placement counts then
            // read zero instead of failing the card.
            try { return JobCount.WherePlaced(_def.Name, _def.Id, null) ?? new List<JobCount.PlacedFile>(); }
            catch { return new List<JobCount.PlacedFile>(); }
        }

        /// <summary>Fills the placement counts and their list — none on the library's tier.</summary>
        private void CountPlaced()
        {
            // On the library tier, or without a plant, no lookup is made. `_placed` is still
            // worked out again from the empty list, so stale counts do not linger.
            _where = _tier == Tier.Library || _def == null ? new List<JobCount.PlacedFile>() : Where();
            _placed = PlantCardLaw.Count(_where);
        }

        /// <summary>
        /// This reads the last CountPlaced result, so it is only current after CountPlaced has run.
        /// </summary>
        private int OnJob() { return _placed.InTheProject; }
        private string ProjectCode()
        {
            try
            {
                if (_def == null) return "";
                // The code context is loaded again on every call and kept in `_codeCtx`, where
                // SizeCode reads it.
                _codeCtx = LandscapeSuite.Drawing.CalloutPlacer.LoadCodeCtx();
                return LandscapeSuite.Drawing.CalloutPlacer.ResolveJobCode(_codeCtx, _def.Id, null) ?? "";
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("PlantCardWindow — the project's code was not read", ex); return ""; }
        }
        private string SizeCode(string label)
        {
            // Until ProjectCode has set `_codeCtx`, and also on any fault, the size's code is an
            // empty string.
            try { return _codeCtx != null && _def != null ? SuitePalette.TypeCode(_codeCtx, _def.Id, label) ?? "" : ""; }
            catch { return ""; }
        }

        /// <summary>The plant's sizes — the library's rows on the library's tier, the job's own otherwise.</summary>
        private List<BlockSize> SupplySizes()
        {
            // The sizes come from the library on the library tier and from the job's block sizes
            // otherwise. A null list becomes empty.
            try { List<BlockSize> s = _tier == Tier.Library ? LandscapeSuite.Data.Db.Library.Sizes(_def.Id) : LandscapeSuite.Data.Db.GetBlockSizes(_def.Id); return s ?? new List<BlockSize>(); }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("PlantCardWindow — the plant's sizes were not read", ex); return new List<BlockSize>(); }
        }

        /// <summary>The name of a symbol's shelf — its category's name from the list the window holds, else one read from the symbol's source path.</summary>
        private string SymbolShelf(LandscapeSuite.Data.CategorySymbol sym)
        {
            if (sym == null) return "";
            // The first category in `_cats` whose id matches wins. Null entries and a null name
            // are tolerated.
            foreach (Category c in _cats)
                if (c != null && c.Id == sym.CategoryId) return c.Name ?? "";
            // When no category in the list matches, the shelf name is taken from the symbol's
            // relative source path.
            return LandscapeSuite.Core.PlantCardLaw.ShelfFromPath(sym.SourceRelPath);
        }

        /// <summary>The current project's name, else its code — empty when no project is current.</summary>
        private static string JobName()
        {
            // The name wins when it is non-empty. Otherwise the code is used, and a null code
            // becomes "".
            try { Project jp = LandscapeSuite.Data.Db.GetCurrentProject(); return jp != null ? (!string.IsNullOrEmpty(jp.Name) ? jp.Name : jp.Code ?? "") : ""; }
            catch { return ""; }
        }

        /// <summary>Opens the hatch or symbol picker over the plant's shelf and takes the choice. Nothing changes until the worker honours the choice.</summary>
        private void ChangeSymbol()
        {
            // Nothing opens unless the card draws here.
            if (!DrawsHere) return;
            try
            {
                // Any hatch session is ended first, so the picker does not start while a session
                // is still running.
                EndHatchSession();
                LandscapeSuite.Data.AllocatedHatch worn = _look;
                List<LandscapeSuite.Data.CategorySymbol> shown = LandscapeSuite.Data.Db.GetCategorySymbols(_def.CategoryId) ?? new List<LandscapeSuite.Data.CategorySymbol>();
                // The hatch picker is used when the plant picks hatches, or when it wears a look
                // but is not drawn as "plants". Otherwise the symbol picker is used.
                if (PlantHatchPick.PicksHatch(_def, _cats, null) || (worn != null && LandscapeSuite.Core.Placing.DrawAs.Of(_def.Id) != "plants"))
                {
                    PlantHatchPick.Choice choice = PlantHatchPick.Ask(this, _def, _cats, shown, LandscapeSuite.Core.JobCount.KeysInJob(), null, "Plant Hatch", null);
                    // A cancelled hatch pick returns before anything is kept or redrawn.
                    if (choice == null) return;
                    AllocatedHatch kept = PlantHatchPick.Keep(_def, choice);
                    _hatchTouched = true;
                    // A redraw fault is noted but does not stop the steps below, so the card still
                    // follows the kept look and reloads.
                    try { if (SymbolRedraw != null) SymbolRedraw(_def); }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("PlantCardWindow — the placed plants kept their shape", ex); }
                    if (kept != null) Follow(kept);
                    // `_atTurn` is cleared before Reload, so the reload does not reuse it.
                    _atTurn = null;
                    Reload();
                    LandscapeSuite.UI.DrawGuard.AnnounceReach(this, "The hatch", _def.Id, _def.Name, _def.Name, null);
                    return;
                }
                // When the shelf has no symbols and the plant wears no look, there is nothing to
                // pick, so only a message is shown.
                if (shown.Count == 0 && worn == null) { MessageBox.Show(this, "This shelf has no symbols yet.\n\n◈ Symbols on the Planting tab adds them.", "Choose a symbol", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                // The symbol picker is offered only non-null, non-hatch symbols from the plant's
                // category.
                SymbolPickerWindow w = new SymbolPickerWindow(_def, _cats, shown.Where(x => x != null && !x.IsHatch).ToList(), LandscapeSuite.Core.JobCount.KeysInJob(), null, false, null, null, null, null, null, null, "block");
                w.Owner = this;
                if (w.ShowDialog() != true || w.Chosen == null) return;                                      // Cancel writes nothing — the worn symbol stays exactly as it was
                TakeSymbol(w.Chosen, worn);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("PlantCardWindow.ChangeSymbol", ex); MessageBox.Show(this, "Could not record that — " + ex.Message, "Choose a symbol", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>Works an honoured symbol change: writes the chosen symbol (or the plants symbol of a bed that wears a hatch), carries a chosen hatch into the plant's own hatch row, and redraws the placed plants.</summary>
        private void TakeSymbol(LandscapeSuite.Data.CategorySymbol chosen, LandscapeSuite.Data.AllocatedHatch worn)
        {
            if (chosen == null) return;
            try
            {
                // This branch is for a bed drawn as "plants" that wears a look and is given a
                // plain symbol. It sets the bed's plants symbol and makes the beds in the active
                // drawing follow, without writing the block's own symbol.
                if (!chosen.IsHatch && worn != null && LandscapeSuite.Core.Placing.DrawAs.Of(_def.Id) == "plants")
                {
                    LandscapeSuite.Core.Placing.DrawAs.SetPlantsSymbol(_def.Id, chosen.Id);
                    _hatchTouched = true;
                    try { LandscapeSuite.Drawing.BedConvert.Follow(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, _def.Id, true, false); }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("PlantCardWindow — the beds did not take the plants symbol", ex); }
                    Reload();
                    return;
                }
                // The symbol is written to the store and also to `_def`, so later reads of
                // `_def.SymbolId`, such as the fallback in Symbol, agree before any reload.
                LandscapeSuite.Data.Db.SetBlockSymbol(_def.Id, chosen.Id);
                _def.SymbolId = chosen.Id;
                _hatchTouched = true;
                AllocatedHatch kept = null;
                // The copy into the own hatch row happens only when the plant owns its look and
                // the chosen hatch names a pattern. Other hatches go to SyncOwnedHatchToSymbol
                // below.
                if (chosen.IsHatch && !string.IsNullOrEmpty(chosen.HatchPattern) && worn != null && _lookOwned)
                {
                    // an own look only takes the chosen hatch's pattern, scale, angle and colour
                    kept = new AllocatedHatch { Slot = 0, Pattern = chosen.HatchPattern, Scale = chosen.HatchScale > 0 ? chosen.HatchScale : worn.Scale, Angle = chosen.HatchAngle, Color = chosen.HatchColor ?? worn.Color, Transparency = worn.Transparency, OriginX = worn.OriginX, OriginY = worn.OriginY };
                    // The kept look is written to slot 0, first the pattern row and then its
                    // origin.
                    LandscapeSuite.Data.Db.SetBlockHatch(_def.Id, "", 0, kept.Pattern, kept.Scale, kept.Angle, kept.Color, kept.Transparency);
                    LandscapeSuite.Data.Db.SetBlockHatchOrigin(_def.Id, "", 0, kept.OriginX, kept.OriginY);
                }
                else if (chosen.IsHatch)
                {
                    try { LandscapeSuite.Drawing.HatchPlacer.SyncOwnedHatchToSymbol(_def, chosen); }
                    catch (Exception ex) { LandscapeSuite.Core.Fault.Note("PlantCardWindow — the plant's own hatch row kept its look", ex); }
                }
                // As in ChangeSymbol, a redraw fault is noted and the card still follows and
                // reloads.
                try { if (SymbolRedraw != null) SymbolRedraw(_def); }
                catch (Exception ex) { LandscapeSuite.Core.Fault.Note("PlantCardWindow — the placed plants kept their shape", ex); }
                if (kept != null) Follow(kept);
                _atTurn = null;
                Reload();
                // The announcement names "The hatch" or "The symbol" by the kind that was chosen.
                LandscapeSuite.UI.DrawGuard.AnnounceReach(this, chosen.IsHatch ? "The hatch" : "The symbol", _def.Id, _def.Name, _def.Name, null);
            }
            catch (Exception ex) { LandscapeSuite.Core.Fault.Note("PlantCardWindow.TakeSymbol", ex); MessageBox.Show(this, "Could not record that — " + ex.Message, "Choose a symbol", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>The window's own close — the work was taken as it went, so there's nothing to tell afterwards.</summary>
        private void Close_Click(object sender, RoutedEventArgs e) { Hn.CloseQuietly(this); }

        // Pictograms band — three columns separated by 1px HnRowLine lines, one symbol per quality, keyword beneath
        private System.Windows.UIElement Pictograms()
        {
            // Three equal star columns.
            Grid g = Cols3();
            Put3(g, 0, PictoIcons("Water", P("water_category"), "water"));
            Put3(g, 1, Picto("Wind", P("wind"), Wind));
            Put3(g, 2, PictoIcons("Sun", P("sun"), "sun"));
            return g;
        }

        // Tolerances band — five columns, same separators
        private System.Windows.UIElement Tolerances()
        {
            Grid g = ColsN(5);
            // Each of the five cells goes into its own column. PutN gets the column count, 5.
            PutN(g, 0, 5, PictoIcons("Salinity", P("salinity"), "salt"));
            PutN(g, 1, 5, DroughtCell(P("drought")));
            PutN(g, 2, 5, YesNo("Frost", A("FrostTolerant"), "tolerant", "intolerant"));
            PutN(g, 3, 5, YesNo("Heat", A("HeatTolerant"), "tolerant", "intolerant"));
            // Pollution tolerance is not stored as its own field. It is "High" when Usages
            // contains "Pollution Tolerant" (any case), and empty otherwise.
            bool poll = A("Usages").IndexOf("Pollution Tolerant", StringComparison.OrdinalIgnoreCase) >= 0;
            PutN(g, 4, 5, PictoIcons("Pollution", poll ? "High" : "", "pollution"));
            return g;
        }

        private Grid Cols3()
        {
            Grid g = new Grid();
            for (int i = 0; i < 3; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            return g;
        }
        private void Put3(Grid g, int col, System.Windows.UIElement e)
        {
            // Only columns 0 and 1 get a right border, so no line is drawn after the last column.
            Border b = new Border { BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, col < 2 ? 1 : 0, 0), Padding = new Thickness(4, 2, 4, 2), Child = e };
            Grid.SetColumn(b, col);
            g.Children.Add(b);
        }

        /// <summary>Cell label — 10px Ink-3, title case, centred.</summary>
        private System.Windows.UIElement Label(string text)
        {
            return new TextBlock { Text = TitleCase.Of(text), FontSize = 10, Foreground = B("HnInk3"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2) };
        }

        /// <summary>Pictogram cell: label, then one drawn icon per value (a dash when there is none), then the keyword.</summary>
        private System.Windows.UIElement Picto(string label, string value, Func<string, System.Windows.UIElement> draw)
        {
            StackPanel p = new StackPanel();
            p.Children.Add(Label(label));
            // The icon row is a fixed 34 px high, so cells with and without icons line up.
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Height = 34 };
            // Each value that PlantFields.Split returns is drawn as its own icon.
            List<string> ks = PlantFields.Split(value);
            foreach (string k in ks)
            {
                System.Windows.UIElement d = draw(k);
                if (d is FrameworkElement) ((FrameworkElement)d).Margin = new Thickness(3, 0, 3, 0);
                row.Children.Add(d);
            }
            // When Split returns nothing, a dim dash stands in for the icons.
            if (ks.Count == 0) row.Children.Add(new TextBlock { Text = "—", Foreground = B("HnInkOff"), VerticalAlignment = VerticalAlignment.Center });
            p.Children.Add(row);
            // The keyword is blank when there are no values. Its 14 px minimum height keeps the
            // cell the same height either way.
            p.Children.Add(new TextBlock { Text = ks.Count == 0 ? "" : value, FontSize = 11, Foreground = B("HnInk2"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MinHeight = 14, Margin = new Thickness(0, 3, 0, 0) });
            return p;
        }

        private static Path Shape(string data, Brush fill, Brush stroke, double thickness)
        {
            // With Stretch.None the path data is drawn in its own 24 × 24 coordinates and is not
            // scaled.
            return new Path { Data = Geometry.Parse(data), Fill = fill, Stroke = stroke, StrokeThickness = thickness, Width = 24, Height = 24, Stretch = Stretch.None, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        }

        /// <summary>Drought drop, filled by level; submerged adds a wave beneath a full drop.</summary>
        private System.Windows.UIElement Drop(string word)
        {
            Brush ink = B("HnSelEdge");
            string low = word.ToLowerInvariant();
            Grid g = new Grid { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center };
            // "Submerged" is checked first. It gets a fully filled drop with a wave beneath
            // instead of a partial fill.
            if (low.StartsWith("submerged"))
            {
                g.Children.Add(Shape("M12,3 C9,8 6,11 6,15 A6,6 0 0 0 18,15 C18,11 15,8 12,3 Z", ink, null, 0));
                g.Children.Add(Shape("M4,20 Q6,18 8,20 T12,20 T16,20 T20,20", null, B("HnSelDim"), 1.4));
                return g;
            }
            // Matching is by prefix, so "Moderate" counts as "mod". "min" draws an outline only,
            // and any other word fills the drop fully.
            double fill = low.StartsWith("min") ? 0 : low.StartsWith("low") ? 0.34 : low.StartsWith("mod") ? 0.55 : 1;
            g.Children.Add(Shape("M12,3 C9,8 6,11 6,15 A6,6 0 0 0 18,15 C18,11 15,8 12,3 Z", null, ink, 1.4));
            if (fill > 0)
            {
                // The clip keeps the bottom part of the box. Example: fill 0.34 keeps y from 15.84
                // to 24, so the lower third of the drop is inked.
                Path d = new Path { Data = Geometry.Parse("M12,3 C9,8 6,11 6,15 A6,6 0 0 0 18,15 C18,11 15,8 12,3 Z"), Fill = ink, Width = 24, Height = 24, Stretch = Stretch.None, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Clip = new RectangleGeometry(new System.Windows.Rect(0, 24 - 24 * fill, 24, 24 * fill)) };
                g.Children.Add(d);
            }
            return g;
        }

        /// <summary>Wind arrow with filled bars (High: 3, Semi: 2, otherwise 1).</summary>
        private System.Windows.UIElement Wind(string word)
        {
            Brush ink = B("HnInk2");
            string low = word.ToLowerInvariant();
            // Matching is by prefix. Unknown or empty words still get one filled bar.
            int bars = low.StartsWith("high") ? 3 : low.StartsWith("semi") ? 2 : 1;
            Grid g = new Grid { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Center };
            g.Children.Add(Shape("M3,12 L15,12 M11,8 L15,12 L11,16", null, ink, 1.8));
            StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Three bars are always drawn. Bars past the level are shown in the edge colour, so
            // the scale stays readable.
            for (int i = 0; i < 3; i++) sp.Children.Add(new Rectangle { Width = 2.5, Height = 12, Margin = new Thickness(1, 0, 0, 0), RadiusX = 1, RadiusY = 1, Fill = i < bars ? ink : B("HnEdge2") });
            g.Children.Add(sp);
            return g;
        }
    }
}
