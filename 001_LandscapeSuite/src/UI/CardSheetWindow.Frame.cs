using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.UI;

namespace LandscapeSuite.UI
{
    public partial class CardSheetWindow
    {
		/// <summary>The word the tier chip carries for the open project, read once and kept
		/// while the window is open.</summary>
		private string ProjectWord()
		{
			// The first read is kept even when it is "", so a missing project or a failed read is
			// not retried while the window is open.
			if (_projectWord != null) return _projectWord;
			try
			{
				var p = LandscapeSuite.Data.Db.GetCurrentProject();
				// A project with no name falls back to its code, and to "" when it has neither.
				_projectWord = p == null ? "" : (string.IsNullOrEmpty(p.Name) ? (p.Code ?? "") : p.Name);
			}
			catch (Exception ex) { Fault.Note("CardSheetWindow — the project's name was not read for the tier chip", ex); _projectWord = ""; }
			return _projectWord;
		}
		/// <summary>
		/// The area's drawing, by its file name without the extension. "" when no area is named.
		/// </summary>
		private string AreaDrawing()
		{
			string name = _area != null ? (_area.Drawing ?? "") : "";
			// GetFileNameWithoutExtension throws on characters a path cannot hold; the name is
			// then shown as it was given.
			try { return System.IO.Path.GetFileNameWithoutExtension(name); }
			catch { return name; }
		}
		/// <summary>Puts the head on the frame: the tier chip, the code, the name and what it is,
		/// and the verbs the door allows.</summary>
		internal void FrameHead()
		{
			try
			{
				if (FrameHeadHost == null) return;
				// The light project frame puts up its own head and skips everything below.
				if (LightProjectFrame) { LightProjectHead(); return; }
				// Off the hard frame the head host is emptied and hidden, and the identity row and
				// left-docked verbs come back, so a card that leaves the hard frame looks as it
				// did before.
				if (!HardFrame)
				{
					FrameHeadHost.Children.Clear();
					FrameHeadHost.Visibility = Visibility.Collapsed;
					if (TopVerbs != null) DockPanel.SetDock(TopVerbs, Dock.Left);
					if (TopIdentity != null) TopIdentity.Visibility = Visibility.Visible;
					if (_openProjectBtn != null) _openProjectBtn.Visibility = Visibility.Collapsed;
					HardVariantHead();
					return;
				}
				// Every door but Project counts as a variant door, so the Placed door takes the
				// variant path as well.
				bool variantDoor = HardDoor != LandscapeSuite.Core.HardCardLaw.Door.Project;
				bool placed = HardDoor == LandscapeSuite.Core.HardCardLaw.Door.Placed;
				FrameHeadHost.Children.Clear();
				FrameHeadHost.Visibility = Visibility.Visible;
				if (TopBar != null) TopBar.Height = 34;
				if (TopVerbs != null) DockPanel.SetDock(TopVerbs, Dock.Right);
				if (TopIdentity != null) TopIdentity.Visibility = Visibility.Collapsed;
				// A placed card's chip carries the area's drawing; every other door carries the
				// project's word.
				Border tier = CFrame.TierChip(HardTier, placed ? AreaDrawing() : ProjectWord());
				if ((HardVariantFrame && !placed) || HardProjectFrame) CFrame.LedgerChip(tier);
				FrameHeadHost.Children.Add(tier);
				// A variant door reads the variant's own code; the project door reads whatever the
				// code chip shows.
				string code = variantDoor ? VariantCodeNow() : (CodeChip != null ? (CodeChip.Text ?? "") : "");
				// "—" is the placeholder for no code and gets no chip.
				if (!string.IsNullOrWhiteSpace(code) && code != "—")
				{
					Border codeChip = CFrame.CodeChip(code.Trim());
					if (HardVariantFrame || HardProjectFrame) CFrame.LedgerCode(codeChip);
					FrameHeadHost.Children.Add(codeChip);
				}
				FrameHeadHost.Children.Add(HardVariantFrame ? (UIElement)HvNameHead()
					: CFrame.NameTitle(_def.Name, null, variantDoor ? "The item this variant is of: its Project Card names it." : "This project's copy of the item.", null));
				if (HardVariantFrame) FrameHeadHost.Children.Add(HvShelfChip());
				if (!HardVariantFrame && !HardProjectFrame) FrameHeadHost.Children.Add(CFrame.What(variantDoor ? VariantWhat() : ProjectWhat(), 300));
				if (variantDoor)
				{
					// A variant door offers no library, edit or delete verbs; these belong to the
					// Project Card, which the button below opens.
					foreach (UIElement verb in new UIElement[] { DeleteBtn, LibBtn, TakeLibBtn, AddLibBtn, ChangeVarBtn, ImgSearchBtn, EditBtn })
						if (verb != null) verb.Visibility = Visibility.Collapsed;
					// The button is made once and kept in a field, so calling FrameHead again only
					// shows it and does not add a second one.
					if (_openProjectBtn == null)
					{
						_openProjectBtn = new Button { Content = "Open the Project Card", ToolTip = "This project's card of " + _def.Name + ": its variants, its colours, its record." };
						try { _openProjectBtn.Style = (Style)FindResource("HnToolBtn"); } catch { }
						_openProjectBtn.Click += (s, e) => OpenProjectCard();
						// Inserted at index 0 so it comes first among the verbs.
						TopVerbs.Children.Insert(0, _openProjectBtn);
					}
					_openProjectBtn.Visibility = Visibility.Visible;
					if (LikeBtn != null) { LikeBtn.Content = "＋ Like This…"; LikeBtn.Visibility = Visibility.Visible; }
				}
				else if (_openProjectBtn != null) _openProjectBtn.Visibility = Visibility.Collapsed;
				if (HardProjectFrame) HardProjectHead();
				// This runs on every hard frame, after the project head when there is one.
				HardVariantHead();
			}
			catch (Exception ex) { Fault.Note("CardSheetWindow — the head was not put on the frame", ex); }
		}
		/// <summary>The variant's code as it stands, or "" when it has none.</summary>
		internal string VariantCodeNow()
		{
			string code = null;
			try { code = CodeOfVariant(_variantKey ?? ""); }
			catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's code was not read", ex); }
			// When the stored code is empty or "—", the code typed on the card is used instead,
			// and "—" is still turned into "".
			if (string.IsNullOrWhiteSpace(code) || code.Trim() == "—")
			{
				try { code = CodeText(); } catch { code = ""; }
			}
			code = (code ?? "").Trim();
			return code == "—" ? "" : code;
		}
		/// <summary>What the variant is, in a line: its size, its kind and the last part of its key.</summary>
		internal string VariantWhat()
		{
			try
			{
				string dims, kind, pattern, tone;
				CountEngine.SplitVariantKey(HardVariantFrame ? HvKey() : _variantKey, out dims, out kind, out pattern, out tone);
				// Only the text before the first '·' of the kind's row value is kept.
				string what = string.IsNullOrEmpty(kind) ? "" : WhatIsIt.RowValue(kind).Split('·')[0].Trim();
				return LandscapeSuite.Core.HardCardLaw.What(SizeInUnit(dims), tone, what);
			}
			catch (Exception ex) { Fault.Note("CardSheetWindow — the variant's what was not read", ex); return ""; }
		}
		/// <summary>A size said in the unit in use; as given when it cannot be read.</summary>
		internal static string SizeInUnit(string dims)
		{
			double l, w, h;
			// A size that cannot be read comes back as given, and null comes back as "".
			if (!VariantRules.ReadSize(dims, out l, out w, out h)) return dims ?? "";
			var said = new List<string> { MadeUnits.Box(l), MadeUnits.Box(w) };
			// A height of zero or less is left out, so a flat size reads as two figures, for
			// example "600 × 300".
			if (h > 0) said.Add(MadeUnits.Box(h));
			return string.Join(" × ", said.ToArray());
		}
		private string ProjectWhat()
		{
			int count = 0;
			try { count = (LandscapeSuite.Data.Db.GetDeclaredVariants(_def.Id) ?? new List<string>()).Count; }
			catch { }
			// With 3 declared variants this reads "This project's own copy · 3 variants"; with
			// none, or when the read fails, there is no count.
			return "This project's own copy" + (count > 0 ? " · " + count + (count == 1 ? " variant" : " variants") : "");
		}
		/// <summary>Opens the item's Project Card, through the caller when one asks for sheets.</summary>
		private void OpenProjectCard()
		{
			try
			{
				// When a caller asks for sheets it opens the card itself, and no window is made
				// here.
				if (SheetRequested != null) { SheetRequested(_def, null); return; }
				var card = new CardSheetWindow(_def, CatText == null ? "" : CatText.Text, _onEdit, _onChanged, false, false, false, null, false, true, false);
				// Setting Owner can throw, for example when the owner is not yet shown; the card
				// then opens with no owner.
				try { card.Owner = Owner ?? this; } catch { }
				card.Show();
			}
			catch (Exception ex) { Fault.Note("CardSheetWindow — the Project Card did not open", ex); CardSay("The Project Card did not open: " + ex.Message, true); }
		}
		/// <summary>The name of the view shown.</summary>
		internal string ViewWord
		{
			get
			{
				switch (_pv)
				{
					case 0: return "Photo";
					case 2: return "Section";
					case 3: return "Hatch";
					default: return "Plan";
				}
			}
		}
		internal void ShowView(string word)
		{
			// Hatch is taken only on a hard variant frame; any other word, and Hatch anywhere
			// else, falls to Plan (1).
			_pv = word == "Photo" ? 0 : word == "Section" ? 2 : word == "Hatch" && HardVariantFrame ? 3 : 1;
			_pvSet = true;
			BuildRefBody();
		}
		/// <summary>The view tabs of the door, opening on the door's first view.</summary>
		private UIElement FrameTabs()
		{
			// The door's opening view is used only until a view has been set, so a rebuild does
			// not undo the user's tab choice.
			if (!_pvSet)
			{
				_pv = LandscapeSuite.Core.HardCardLaw.OpensOn(HardDoor) == "Photo" ? 0 : 1;
				_pvSet = true;
			}
			Grid tabs = CFrame.Tabs(LandscapeSuite.Core.HardCardLaw.Views(HardDoor), ViewWord, ShowView);
			tabs.Margin = new Thickness(6, 6, 6, 0);
			return tabs;
		}
		/// <summary>The item's variants as pills, each opening its own card, and one for a new variant.</summary>
		private UIElement VariantStrip()
		{
			var strip = new StackPanel { Margin = new Thickness(6, 4, 6, 6) };
			strip.Children.Add(new TextBlock { Text = "Its Variants", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = B("HnInk2"), Margin = new Thickness(0, 0, 0, 3) });
			var pills = new WrapPanel();
			List<string> keys;
			try { keys = LandscapeSuite.Data.Db.GetDeclaredVariants(_def.Id) ?? new List<string>(); }
			catch (Exception ex) { Fault.Note("CardSheetWindow — its variants were not read", ex); keys = new List<string>(); }
			foreach (string key in keys)
			{
				string k = key;
				// The pill of the variant this card shows is lit, and clicking it does nothing.
				bool on = string.Equals(key, _variantKey ?? "", StringComparison.Ordinal);
				string dims, kind, pattern, tone;
				CountEngine.SplitVariantKey(key, out dims, out kind, out pattern, out tone);
				string code = CodeOfVariant(key);
				string said = ((string.IsNullOrEmpty(code) ? "" : code + " ") + VariantCode.SizeOnly(dims)).Trim();
				// k is a copy made inside the loop, so each lambda keeps its own key.
				Button pill = Hn.Pill(this, said.Length == 0 ? "—" : said, on, () => { if (!on && SheetRequested != null) SheetRequested(_def, k); });
				pill.Margin = new Thickness(0, 0, 4, 4);
				pill.ToolTip = on ? "This variant" : "Open its Variant Card";
				pills.Children.Add(pill);
			}
			Button more = Hn.Pill(this, "＋ Variant", false, () => StartNew(null));
			more.Margin = new Thickness(0, 0, 4, 4);
			more.ToolTip = "A new variant of " + _def.Name + ", made on this card";
			pills.Children.Add(more);
			strip.Children.Add(pills);
			return strip;
		}
		/// <summary>The pattern fly has been asked for.</summary>
		internal bool PatternFlyOpen { get { return _patFly; } }
		/// <summary>
		/// The Plan lays the tile of each pattern the variant's card offers, one at a time: point at
		/// one, its tile goes on the plan in the places it is tiled; pick it and the card becomes it.
		/// None picks nothing.
		/// </summary>
		internal void OpenPatternFly() { _patFly = !_patFly; if (_patFly && _pv != 1) { _pv = 1; _pvSet = true; } BuildRefBody(); }
		private UIElement PatternFly(string vd, string current)
		{
			var box = new Border { Background = B("HnSunken"), BorderBrush = B("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(6) };
			try
			{
				// When the variant's size cannot be read, every pattern counts as tileable but
				// gets a blank picture and no hover preview.
				double l, w; bool fits = VariantRules.ReadSize(vd, out l, out w, out _);
				var pv = VariantChoices.Load(_def.Id);
				var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
				var shown = new List<PatternFact>(pv.Patterns);
				foreach (string n in VariantRules.SizeSets)
				{
					// Size sets of the Sizeset kind never become pills, and a name the offered
					// patterns already have is not added twice; names are compared ignoring case.
					if (LandscapeSuite.Core.Lay.SizeSets.KindOf(n) == FunctionKind.Sizeset) continue;
					if (shown.Any(p => string.Equals(p.Name, n, StringComparison.OrdinalIgnoreCase))) continue;
					PatternFact sz = pv.PatternOf(n); if (sz != null) shown.Add(sz);
				}
				foreach (PatternFact one in shown)
				{
					PatternFact k = one;
					// A pattern that cannot lay this tile is dimmed to half opacity and cannot be
					// picked.
					bool tiles = !fits || VariantRules.Fits(one, l, w);
					bool mine = string.Equals(one.Name, current ?? "", StringComparison.OrdinalIgnoreCase);
					FrameworkElement pic = fits ? (FrameworkElement)VariantPics.Pattern(this, one, l, w, 92, 40)
						: new Border { Width = 92, Height = 40, Background = B("HnShot") };
					var patFocus = new Border { BorderBrush = mine ? B("HnSelEdge") : B("HnEdge"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Center, Child = pic };
					var lab = new TextBlock { Text = one.Name, FontSize = 10.5, Foreground = mine ? B("HnSelInk") : tiles ? B("HnInk") : B("HnInk3"), TextTrimming = TextTrimming.CharacterEllipsis, HorizontalAlignment = HorizontalAlignment.Center };
					var cell = new StackPanel(); cell.Children.Add(patFocus); cell.Children.Add(lab);
					if (!tiles) cell.Children.Add(new TextBlock { Text = "can't lay this tile", FontSize = 9.5, Foreground = B("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center });
					var tile = new Border { Child = cell, Padding = new Thickness(2), Margin = new Thickness(2), Opacity = tiles ? 1 : 0.5,
						Background = mine ? B("HnSel") : Brushes.Transparent, Cursor = tiles ? Cursors.Hand : Cursors.Arrow, ToolTip = one.Name };
					if (tiles && fits)
					{
						tile.MouseEnter += (s, e) => LayInPlan(k, l, w);
						// Leaving the tile passes null, which puts back what the plan showed
						// before.
						tile.MouseLeave += (s, e) => LayInPlan(null, l, w);
					}
					// Handled stops the click from reaching the parents, so the pick is not taken
					// as a click on the body behind.
					if (tiles) tile.MouseLeftButtonUp += (s, e) => { e.Handled = true; PickPattern(k.Name); };
					grid.Children.Add(tile);
				}
				box.Child = grid;
			}
			catch (Exception ex) { Fault.Note("CardSheetWindow — the laying patterns were not drawn", ex); box.Child = new TextBlock { Text = "The laying patterns could not be read.", FontSize = 11, Foreground = B("HnAmber") }; }
			return box;
		}
		/// <summary>Lay a tile on the plan the way it would fall (or back to what was not asked for).</summary>
		private void LayInPlan(PatternFact q, double l, double w)
		{
			try
			{
				// On the variant's own body the tile is shown as its preview; otherwise the Plan
				// frame carries it.
				if (HardVariantFrame && _hvBody != null)
				{
					_hvBody.Preview(q == null ? null : (UIElement)new Border
					{
						Width = 324,
						Height = 270,
						Background = B("HnShot"),
						Child = new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform, Child = VariantPics.Pattern(this, q, l, w, 306, 252) }
					});
					return;
				}
				if (_planFrame == null) return;
				// _planInk is the plan's usual content, so a null pattern puts it back.
				if (q == null) { _planFrame.Child = _planInk; return; }
				_planFrame.Child = new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform, Child = (UIElement)VariantPics.Pattern(this, q, l, w, 248, 156) };
			}
			catch (Exception ex) { Fault.Note("CardSheetWindow — the Plan did not lay the pattern", ex); }
		}
		/// <summary>Pick a laying pattern for the card, the fly closing.</summary>
		private void PickPattern(string name)
		{
			// The fly closes first, so the body rebuilt by the pick does not show it.
			_patFly = false;
			if (HardVariantFrame) { HvPick("pat", name); return; }
			StartChange("pat");
			// The pick is applied only when StartChange has put the card into making.
			if (Making) Pick("pat", name);
		}
		/// <summary>The lit green control is the Save for the door; the foot says what stands.</summary>
		private void FrameFoot()
		{
			// The Project door keeps its own foot and never comes here.
			if (!HardFrame || HardDoor == LandscapeSuite.Core.HardCardLaw.Door.Project) return;
			try
			{
				bool standing = CardDirty || HvDirty;
				FillBtn.Content = LandscapeSuite.Core.HardCardLaw.Primary(HardDoor, standing, standing ? PlacedAreas() : 0);
				// On the Variant door the button works even with nothing unsaved, because it then
				// runs Fill an Area.
				FillBtn.IsEnabled = standing || HardDoor == LandscapeSuite.Core.HardCardLaw.Door.Variant;
				FillBtn.MinWidth = 120;
				if (CloseBtn != null) CloseBtn.Content = "Close";
				// The foot is rewritten only while it is empty or still carries a line this frame
				// wrote, so a message the user needs to see is not covered.
				if (!standing && (string.IsNullOrEmpty(FootLine.Text)
					|| FootLine.Text.StartsWith("Click a part", StringComparison.Ordinal) || FootLine.Text.StartsWith("None of this variant", StringComparison.Ordinal)
					|| FootLine.Text == _hvFootSaid || FootLine.Text.EndsWith("▶ Fill an Area draws a new one", StringComparison.Ordinal)))
				{
					int go; string where;
					if (HardVariantFrame) HvWhereTotal(out go, out where); else { go = PlacedAreas(); where = ""; }
					FootLine.Text = (HardVariantFrame ? LandscapeSuite.Core.HardCardLaw.LedgerFoot(VariantCodeNow(), go, where)
						: LandscapeSuite.Core.HardCardLaw.FootLine(VariantCodeNow(), go, where));
					// The line is kept so that the next pass knows it wrote it.
					_hvFootSaid = FootLine.Text;
					StateDot.Fill = B("HnOk");
				}
			}
			catch (Exception ex) { Fault.Note("CardSheetWindow — the frame's foot was not set", ex); }
		}
		/// <summary>The foot, re-said for the card's unsaved work: how many changes stand and what they are.</summary>
		private void PartsFootWords()
		{
			try
			{
				if (!CardDirty && !HvDirty)
				{
					// Whatever unsaved-work line the foot carries is cleared once the card is as it was.
					if (FootLine.Text != null && FootLine.Text.Contains("not saved")) FootLine.Text = "";
					return;
				}
				var words = DraftWords();
				words.AddRange(HvWords());
				// With 2 changes this reads "2 changes not saved: a · b".
				FootLine.Text = (words.Count == 1 ? "1 change not saved: " : words.Count + " changes not saved: ") + string.Join(" · ", words.ToArray());
				StateDot.Fill = B("HnAmber");
			}
			catch (Exception ex) { Fault.Note("CardSheetWindow — the foot's words were not set", ex); }
		}
		/// <summary>With nothing unsaved on a variant's card, Fill an Area is handed to the caller;
		/// false when the card is not in that state.</summary>
		private bool FillFromCard()
		{
			// With any unsaved change this returns false and leaves the button to its save.
			if (!HardFrame || HardDoor != LandscapeSuite.Core.HardCardLaw.Door.Variant || CardDirty || HvDirty) return false;
			// Returns true with no caller too, because the click has been answered with a message.
			if (FillRequested == null) { CardSay("Fill an Area is in Project Items while this card is open on its own.", true); return true; }
			try { FillRequested(_def, _variantKey ?? ""); CardSay(LandscapeSuite.Core.ItemsLaw.ReadyLine("Fill an Area", VariantCodeNow()), false); }
			catch (Exception ex) { Fault.Note("CardSheetWindow — Fill an Area did not start", ex); CardSay("Fill an Area did not start: " + ex.Message, true); }
			return true;
		}
	}
}
