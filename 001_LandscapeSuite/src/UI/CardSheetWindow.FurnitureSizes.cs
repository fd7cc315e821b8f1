using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI {

public partial class CardSheetWindow {

    // ── Furniture — the list of this project's sizes. Every Size Card opens THIS
    //    project's copy. The cards are drawn in MadeShapeView; the seats come from
    //    FurnitureShapes, and what a size takes off the sheet from FurnitureList.

    /// <summary>This project's sizes of the piece, as the cards — each one drawn by its shape,
    /// its code and the number placed on the sheet, its seats, and its title and finish as the
    /// caption. Off and hidden sizes are counted and shown muted; they are taken off, hidden and
    /// put back in Project Items.</summary>
    private void FurnSizesOnProject() {
        // Nothing to show without sizes: the group is left out entirely rather than drawn empty.
        if (_cSizes == null || _cSizes.Count == 0) return;
        HashSet<string> off, hid;
        // A failed read falls back to empty sets, so every size counts as shown rather than the
        // whole group being lost.
        try { off = Db.FurnitureSizesOff(_def.Id); hid = Db.FurnitureSizesHidden(_def.Id); }
        catch (Exception e) { Fault.Note("CardSheetWindow — the project's size list was not read", e); off = new HashSet<string>(); hid = new HashSet<string>(); }

        // A null bill is passed on as an empty list, so every size then reads "not drawn".
        Dictionary<string, double> placed = FurnitureList.PlacedByKey(_def, JobCount.BillRows() ?? new List<CountRow>());
        // The code context is optional: when it does not load, the cards simply carry no code.
        object code = null; try { code = CalloutPlacer.LoadCodeCtx(); } catch { }
        // One scale for all the cards, taken over every size's shape, so sizes are drawn in
        // proportion to one another inside a 112 × 54 tile.
        double fit = MadeShapeView.FitScale(_cSizes.Select(MadeShapeView.GeomOf), 112, 54, 0);
        BlockSize sel = FzSel();
        string unit = SizeCardWindow.ResolveUnit();

        WrapPanel cards = new WrapPanel { Margin = new Thickness(6, 6, 0, 1) };
        int nOff = 0, nHid = 0;
        foreach (var s in _cSizes) {
            // A per-pass copy for the click lambdas below, so each card opens its own size.
            var ify = s;
            var state = FurnitureList.StateOf(s.Id, off, hid);
            // Counted for the summary line; a size that is neither off nor hidden is what the "of"
            // total leaves.
            if (state == FurnitureList.State.Off) nOff++; if (state == FurnitureList.State.Hidden) nHid++;
            string code1 = null;
            try { if (code != null) code1 = CalloutPlacer.ResolveJobCodeExact(code, _def.Id, FurnitureSizes.KeyOf(s)); } catch { }
            double n = FurnitureList.PlacedOf(s, placed);
            // Off and hidden sizes show only their state; a shown one reads as code, count and
            // seats, for example "B2 · 3 no. · 4 seats".
            string note = state == FurnitureList.State.Off    ? "off · taken off in Project Items"
                        : state == FurnitureList.State.Hidden ? "hidden in Project Items"
                        : (string.IsNullOrEmpty(code1) ? "" : code1 + " · ") + (n > 0 ? ItemsLaw.Num(n) + " no." : "not drawn")
                          + " · " + FurnitureList.SeatsWords(FurnitureShapes.SeatsOf(s));
            cards.Children.Add(MadeShapeView.CardTile(this, s, fit, ReferenceEquals(sel, s),
                state != FurnitureList.State.Shown,
                FurnitureSizes.Title(s) + ((s.Finish ?? "").Trim().Length > 0 ? " · " + s.Finish.Trim() : ""),
                note, unit,
                () => { _fzSel = ify.Id; ApplyCardMode(); },
                () => { try { SizeCardWindow.ForProject(_def, ify, CatText == null ? "" : CatText.Text).Show(); } catch (Exception e) { Fault.Note("CardSheetWindow — the Size Card did not open", e); } }, _def, true));
        }
        StackPanel body = new StackPanel();
        body.Children.Add(cards);
        body.Children.Add(Hn.Hint(this, "Read here; taken off, hidden and put back in Project Items (one home). Double-click a size for its Size Card, this project's copy."));
        // For example, 5 sizes with 1 off and 1 hidden read "3 of 5 · 1 off · 1 hidden".
        string sum = (_cSizes.Count - nOff - nHid) + " of " + _cSizes.Count + (nOff > 0 ? " · " + nOff + " off" : "")
                     + (nHid > 0 ? " · " + nHid + " hidden" : "");
        RefBody.Children.Add(Hn.Group(this, "Its Sizes on This Project", sum, null, body, false, Folded("fzsizes"), s => Fold("fzsizes", s)));
    }

    /// <summary>The finishes a bit of furniture comes in, as chips; the project's own ones
    /// marked amber. Read-only here.</summary>
    private void FurnFinishes() {
        List<FinishChip> chips = FurnitureFinishes.List(FzProp("finish"), _cSizes, FzProp("finish_own"));
        // With no finishes the group is not added at all.
        if (chips.Count == 0) return;
        WrapPanel wp = new WrapPanel { Margin = new Thickness(8, 6, 8, 6) };
        foreach (FinishChip ch in chips)
            wp.Children.Add(new Border {
                Height = 22, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 4, 4),
                CornerRadius = new CornerRadius(2), Background = B("HnSunken"),
                BorderBrush = ch.Yours ? B("HnAmber") : B("HnEdge"), BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = ch.Name, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                                        Foreground = ch.Yours ? B("HnAmber") : B("HnInk") }
            });
        RefBody.Children.Add(Hn.Group(this, "Finishes It Comes In", "from the library", null, wp, false, Folded("fzfin"), s => Fold("fzfin", s)));
    }
}

}
