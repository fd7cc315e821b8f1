/*
 * Builds the read-only Project Card body for a furniture item on the project tier.
 * FurnitureProjectBody is the entry point. It locks LeftHost with a note and puts the picked
 * size's picture and counts there. It then adds to RefBody, in order: a comparison with the
 * library, the item's details, the sizes on the project, the finishes and the own group. The
 * helpers read the card's loaded fields (_def, _cProps, _cSizes, _fzSel, _cName, _cDesc), so these
 * must be filled before the body is built. Group folding is kept under the keys "picked" and
 * "details".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lay;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
		/// <summary>
		/// True only on the project tier when the item's own domain reads "furn".
		/// </summary>
		private bool IsFurnitureProjectCard() { return _jobTier && OwnDomain() == "furn"; }
		private void FurnitureProjectBody()
		{
			LockGroup(LeftHost, "This project's copy changes only through Update From the Library — the library's card is where it is edited.");
			// The picked size goes into LeftHost; every step after it adds to RefBody.
			FurnPickedSize();
			FurnSameAsLibrary();
			FurnWhatItIs();
			FurnSizesOnProject();
			FurnFinishes();
			RefBody.Children.Add(OwnGroup(null));
			CardSay("This project's copy. Its sizes are read here; Project Items takes them off and puts them back.", false);
		}
		/// <summary>
		/// A missing key and a null value both come back as "", so callers never get null.
		/// </summary>
		private string FzProp(string key) { string v; _cProps.TryGetValue(key, out v); return v ?? ""; }
		/// <summary>
		/// Takes the size whose non-null Id equals _fzSel, else the first size; null when no sizes
		/// are loaded, and FurnPickedSize then draws nothing.
		/// </summary>
		private BlockSize FzSel() { return _cSizes == null || _cSizes.Count == 0 ? null : (_cSizes.FirstOrDefault(s => s.Id != null && s.Id == _fzSel) ?? _cSizes[0]); }

		/// <summary>This project's read on the picked Size of the item: its footprint and how many
		/// of it the project's bill counts as placed ("not drawn" when none).</summary>
		private void FurnPickedSize()
		{
			BlockSize s = FzSel(); if (s == null) return;
			var inner = new StackPanel();
			var sg = MadeShapeView.GeomOf(s);
			inner.Children.Add(MadeShapeView.Picture(this, _def, s, 248, 118, 0, 34, 2.4, dims: true, unit: SizeCardWindow.ResolveUnit()));
			var g = Hn.Table(this, 90);
			// The seat, edge and footprint rows appear only when the shape has geometry.
			if (sg != null && !sg.Empty)
			{
				var f = ShapeFormula.SeatsFor(sg.Kind);
				Hn.Row(this, g, "Seats", sg.Seats.ToString() + "  ·  " + ShapeFormula.Display(f.Expr) + (f.Yours ? " · yours" : ""));
				Hn.Row(this, g, "Seat Edge", MadeUnits.Said(sg.SeatEdgeMm));
				// The mm² area is divided by 1e6, so 1,500,000 mm² shows as "1.50 m²"; the
				// invariant culture keeps the dot as the decimal mark.
				Hn.Row(this, g, "Footprint", (sg.AreaMm2 / 1e6).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " m²");
			}
			// A null bill counts as an empty list, which gives 0 placed and "not drawn".
			double placed = FurnitureList.PlacedOf(s, FurnitureList.PlacedByKey(_def, JobCount.BillRows() ?? new List<CountRow>()));
			Hn.Row(this, g, "On This Project", placed > 0 ? ItemsLaw.Num(placed) + " no. placed" : "not drawn");
			inner.Children.Add(g);
			LeftHost.Children.Add(Hn.Group(this, "The Picked Size", FurnitureSizes.Title(s) + ((s.Finish ?? "").Trim().Length > 0 ? " · " + s.Finish.Trim() : ""), null, inner, false, Folded("picked"), (sf) => Fold("picked", sf)));
		}

		/// <summary>The project's own copy against the library right now: same, or how many
		/// the library changed since this project took it (one line and a conditional Update
		/// From the Library). A library that no longer has the item says so.</summary>
		private void FurnSameAsLibrary()
		{
			int diffs = 0; bool inLib = true;
			// If the check throws, the note is logged and the defaults stand: in the library, with
			// no differences.
			try { inLib = Db.BlockIdExists(_def.Id); if (inLib) diffs = Db.DiffWithLibrary(_def.Id).Count; }
			catch (Exception ex) { Fault.Note("CardSheetWindow — the library was not compared", ex); }
			var gridLine = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
			// The update button is offered only when the library still has the item and it
			// differs.
			if (inLib && diffs > 0)
			{
				var upd = Hn.BtnSmall(this, "Update From the Library…", () =>
				{
					try
					{
						// Offer returning 0 means nothing was taken, so the card is left as it is.
						if (UpdateFromLibraryWindow.Offer(this, new[] { _def.Id }, (id) => _def.Name) == 0) { CardSay("Nothing was updated — you left it as it was.", false); return; }
						// _cardLoaded is cleared before ApplyCardMode runs, so the card is built
						// again from the updated copy.
						_cardLoaded = false; ApplyCardMode();
						CardSay("Updated from the library — the project's codes and what is drawn are as they were.", false);
						// An exception from the caller's callback is swallowed, so the success
						// line stands.
						if (_onChanged != null) { try { _onChanged(_def.Id); } catch { } }
					}
					catch (Exception ex) { Fault.Note("CardSheetWindow — Update From the Library did not run", ex); CardSay("Could not update it: " + ex.Message, true); }
				});
				// The button is docked right before the text is added; with LastChildFill, the
				// text then takes the rest of the line.
				DockPanel.SetDock(upd, Dock.Right); gridLine.Children.Add(upd);
			}
			gridLine.Children.Add(new TextBlock
			{
				Text = !inLib ? "The library no longer has it — this project keeps its own copy."
					: diffs == 0 ? "✓ Same as the Library  ·  every size, finish and cell"
					: "The Library Changed  ·  " + diffs + (diffs == 1 ? " difference" : " differences"),
				FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
				Foreground = !inLib ? B("HnInk3") : diffs == 0 ? B("HnOk") : B("HnAmber")
			});
			RefBody.Children.Add(gridLine);
		}

		private void FurnWhatItIs()
		{
			var g = Hn.Table(this);
			Hn.Row(this, g, "Name", _cName ?? "");
			Hn.Row(this, g, "Maker", Or(FzProp("brand")));
			Hn.Row(this, g, "Type", Or(FzProp("product_type")));
			Hn.Row(this, g, "Materials", Or(FzProp("material")));
			Hn.Row(this, g, "Description", Or(_cDesc));
			var inner = new StackPanel();
			inner.Children.Add(Hn.Hint(this, "This project's copy, read here. The library's card changes it; Update From the Library brings it to this project."));
			inner.Children.Add(g);
			RefBody.Children.Add(Hn.Group(this, "What It Is", null, null, inner, false, Folded("details"), (sf) => Fold("details", sf)));
		}
		/// <summary>
		/// Blank or whitespace values show as "—"; other values are trimmed.
		/// </summary>
		private static string Or(string v) { return !string.IsNullOrWhiteSpace(v) ? v.Trim() : "—"; }
    }
}
