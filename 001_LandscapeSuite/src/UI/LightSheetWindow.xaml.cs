using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using static LandscapeSuite.UI.Hn;

namespace LandscapeSuite.UI {
/// <summary>
/// The Code Card for a lighting fitting: its product codes and their values, how it
/// draws, how ▶ Place puts it down, and its documents.
/// </summary>
public partial class LightSheetWindow : Window {
	#region frame · tabs · left column · the right column

	/// <summary>
	/// Rebuilds the left column from scratch on every Rebuild: the view tabs, the picture for the
	/// current view, the gloss line, the photo strip and the code pills, in that order.
	/// </summary>
	void FramedLeft() {
		LeftCol.Children.Clear();
		bool run = IsRun;
		LeftCol.Children.Add(FrameTabs(run));
		var host = new StackPanel { Margin = new Thickness(6, 0, 6, 0) };
		// _pv picks the picture: 0 is the photo, 3 is the beam scene, and 1 or 2 go to the plan
		// preview, 1 for a run and 2 for a point fitting.
		if (_pv == 3) {
			host.Children.Add(BeamScene());
		} else if (_pv == 0) {
			host.Children.Add(new Border {
				Height = 214, Margin = new Thickness(0, 6, 0, 0),
				Background = Br("HnShot"), BorderBrush = Br("HnEdge"), BorderThickness = new Thickness(1),
				Child = PhotoBox(),
			});
		} else {
			host.Children.Add(new TextBlock { Text = PlanTitle(run), FontSize = 11, FontWeight = FontWeights.SemiBold,
				Foreground = Br("HnInk"), Margin = new Thickness(6, 6, 6, 0), TextTrimming = TextTrimming.CharacterEllipsis });
			host.Children.Add(new TextBlock { Text = run ? "Plan: the run along the edge you pick" : "Plan: the symbol, its beam on plan",
				FontSize = 10, Foreground = Br("HnInk3"), Margin = new Thickness(6, 0, 6, 0) });
			host.Children.Add(PreviewCanvas());
		}
		LeftCol.Children.Add(host);
		// What the row under the pointer is, in words.
		_gloss = new TextBlock { Text = "Point at a row: its part lights in the picture, and this line says what it is, with this card's numbers.",
			FontSize = 11, Foreground = Br("HnInk2"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 4, 8, 4), MinHeight = 30 };
		LeftCol.Children.Add(_gloss);
		LeftCol.Children.Add(Rule());
		LeftCol.Children.Add(PhotoStrip());
		LeftCol.Children.Add(Rule());
		LeftCol.Children.Add(CodeStrip());
	}

	Border Rule() { return new Border { Height = 1, Background = Br("HnRowLine"), Margin = new Thickness(6, 2, 6, 2) }; }

	string PlanTitle(bool run) {
		// ScheduleCodeOf returns "—" when there is no schedule code, so the title falls back to
		// the product code and never reads as a dash.
		string code = _shown == null ? "" : ScheduleCodeOf(_shown);
		string word = code == "—" || code.Length == 0 ? (_shown == null ? "" : _shown.Code ?? "") : code;
		return word + " · " + (run ? "A Run" : PlaceWordNow);
	}

	/// <summary>The maker's photograph, with a web search for it one click away.</summary>
	UIElement PhotoStrip() {
		var panel = new DockPanel { Margin = new Thickness(8, 2, 8, 4) };
		var fetch = BtnSmall(this, "🔎", () => {
			try {
				// Name and code are joined, trimmed and escaped so a missing part leaves no stray
				// space and the query can go straight into the URL.
				var q = System.Uri.EscapeDataString(((_def == null ? "" : _def.Name) + " " + (_shown == null ? "" : _shown.Code)).Trim());
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.google.com/search?tbm=isch&q=" + q) { UseShellExecute = true });
			} catch (Exception ex) { Fault.Note("LightSheetWindow — the browser did not open", ex); Say("Could not open a browser: " + ex.Message); }
		});
		fetch.ToolTip = "Search the web for the maker's photo.";
		DockPanel.SetDock(fetch, Dock.Right); panel.Children.Add(fetch);
		string path = null;
		// A photo path that no longer exists on disk counts as no photo, so the label reads "no
		// photo yet" rather than showing an empty frame.
		try { path = _def != null ? _def.PhotoPath ?? _def.ThumbPath : null; if (!string.IsNullOrEmpty(path) && !File.Exists(path)) path = null; }
		catch { path = null; }
		var holder = new Border { Width = 46, Height = 34, Margin = new Thickness(0, 0, 8, 0),
			BorderBrush = Br("HnEdge"), BorderThickness = new Thickness(1), Background = Br("HnShot") };
		// If the image fails to load, the holder stays blank but keeps its size, so the strip does
		// not jump.
		if (path != null) try {
			ImageSource img = ImageCache.Get(path, 120);
			if (img != null) holder.Child = new Image { Source = img, Stretch = Stretch.UniformToFill };
		} catch { }
		DockPanel.SetDock(holder, Dock.Left);
		panel.Children.Add(holder);
		panel.Children.Add(new TextBlock { Text = path != null ? "the maker’s photo" : "no photo yet",
			FontSize = 11, Foreground = Br("HnInk3"), VerticalAlignment = VerticalAlignment.Center });
		return panel;
	}


	/// <summary>The right column's groups, in their order: The Product Code, The Body (a run
	/// only), How It Draws, How It Places and Documents.</summary>
	void FramedRight() {
		// CFrame is cleared before the groups are added again, so rows and handlers from the last
		// build do not pile up.
		CFrame.Clear();
		// A value's meaning lands in the gloss line: point at a value and its words show.
		CFrame.OnLight = key => { if (_gloss != null) _gloss.Text = GlossOf(key); };
		bool run = IsRun;
		Body.Children.Add(CFrame.Group("The Product Code", "from the catalogue", ProductCodeRows(run)));
		// The Body goes only on a run.
		if (run) Body.Children.Add(CFrame.Group("The Body", "", BodyRows()));
		Body.Children.Add(CFrame.Group("How It Draws", "saves as you choose", DrawsGrid(run)));
		// How It Places shows only where the door asks for it and a code is shown.
		if (LandscapeSuite.Core.LightCardLaw.ShowsHowItPlaces(Door, run) && _shown != null)
			Body.Children.Add(CFrame.Group("How It Places", "what ▶ Place does", PlacesGrid()));
		// n is only needed for the out parameter here; the Documents group shows no count.
		int n;
		UIElement docs = DocRows(out n);
		Body.Children.Add(CFrame.Group("Documents", "data sheet · .ldt",
			docs ?? new TextBlock { Text = "—", Margin = new Thickness(8), Foreground = Br("HnInk3") }));
	}

	/// <summary>The gloss line's words for the row under the pointer, with this card's
	/// value for it.</summary>
	string GlossOf(string key) {
		// A null key means the pointer has left every row, so the line goes back to its opening
		// prompt.
		if (key == null) return "Point at a row: its part lights in the picture, and this line says what it is, with this card's numbers.";
		string value, label;
		_glossVal.TryGetValue(key, out value); _glossLabel.TryGetValue(key, out label);
		// How It Places quotes the project's spacing, so the line can carry it.
		string spacing = key == "place"
			? PlaceWordNow == LightCardLaw.PlaceWords[2] ? MadeUnits.Box(MmSetting("pj_lighttrunk_", 1000))
			: MadeUnits.Box(MmSetting("pj_lightapart_", 3000)) : null;
		return LightCardLaw.Gloss(key, label, value, spacing);
	}

	/// <summary>Widens a grid's label column to 126 px.</summary>
	internal static Grid Wide(Grid g) {
		// Only the first column is widened; a grid with no columns comes back as it was.
		if (g != null && g.ColumnDefinitions.Count > 0) g.ColumnDefinitions[0].Width = new GridLength(126);
		return g;
	}

	/// <summary>One row of the frame, with its value and label kept for the gloss line.</summary>
	void FRow(System.Windows.Controls.Grid g, string key, string label, string glossValue,
		UIElement control, string tip = null) {
		// Both gloss maps are keyed by the row key and the last write wins, so a row key should be
		// unique within one build.
		_glossVal[key] = glossValue; _glossLabel[key] = label;
		CFrame.Row(g, key, label, tip, null, control);
	}

	/// <summary>A write-back value with its unit worded beside it.</summary>
	UIElement WithUnitWords(UIElement box, string unit) {
		var line = new StackPanel { Orientation = Orientation.Horizontal };
		line.Children.Add(box);
		if (!string.IsNullOrEmpty(unit))
			line.Children.Add(new TextBlock { Text = unit, FontSize = 11, Foreground = Br("HnInk3"),
				Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
		return line;
	}

	/// <summary>One product-code value as a write-back box. A number shows the first number
	/// of the value, amber when the value holds more than one; a change is saved on this
	/// project's copy of the code, never on the library's.</summary>
	System.Windows.UIElement CodeBox(string value, Action<LightVariant, string> set, bool number) {
		// A null value is treated as empty, and the whole value is kept for the tooltip and the
		// fallback display.
		string whole = (value ?? "").Trim();
		// Amber marks a value that holds more than one number, since the box shows only the first.
		// For example "10/15" holds 2 numbers and shows "10".
		bool exact = LightCardLaw.NumberCount(whole) <= 1;
		// An unparsable value shows whole, so it is there to be corrected.
		string shown = number && LightCardLaw.First(whole).Length > 0 ? LightCardLaw.First(whole) : whole;
		var box = Box(this, shown);
		box.Width = number ? 56 : 120; box.Height = 22;
		if (number) Number(box);
		box.ToolTip = whole.Length == 0 ? (object)null : whole;
		if (number && !exact) box.Foreground = Br("HnAmber");
		// On a library card, or when no code is shown, the box is read only and gets no save
		// handler.
		if (LibraryTier || _shown == null) {
			box.IsReadOnly = true;
			return box;
		}
		// A project's correction of the library's code goes onto its own copy.
		box.LostKeyboardFocus += (s, e) => {
			string now = (box.Text ?? "").Trim();
			// Comparing with the text shown when the box was built keeps leaving focus without
			// typing from writing a save.
			if (now == shown) return;
			try {
				// The write goes to a project copy first, and the in-memory code changes only
				// after the save succeeds; a failed save leaves the card as it was.
				LightVariant copy = AddProductCodeWindow.Copy(_shown);
				set(copy, now);
				Db.SaveJobLightVariant(copy);
				set(_shown, now);
				shown = now;
				Did("Saved on this project's copy of " + _shown.Code + ": the library is not touched.");
			} catch (Exception ex) { Fault.Note("LightSheetWindow — a product-code number was not kept", ex); Say("Not kept: " + ex.Message); }
		};
		return box;
	}

	/// <summary>IP with the codes most makers use first and a box to type any other.</summary>
	System.Windows.UIElement IpBox(string value) {
		var box = new ComboBox { IsEditable = true, Width = 240, Height = 22,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Left, FontSize = 11.5 };
		foreach (string ip in new[] { "IP20", "IP44", "IP54", "IP65", "IP66", "IP67", "IP68" }) box.Items.Add(ip);
		box.Text = (value ?? "").Trim();
		if (LibraryTier || _shown == null) {
			box.IsEnabled = false;
			return box;
		}
		// A project's choice — onto its own copy of THIS code.
		Action keep = () => {
			string now = (box.Text ?? "").Trim();
			// Compared with the code's current IP, not the text at build time, so the
			// SelectionChanged save followed by the focus-loss save writes only once.
			if (string.Equals(now, (_shown.Ip ?? "").Trim(), StringComparison.Ordinal)) return;
			try {
				LightVariant copy = AddProductCodeWindow.Copy(_shown);
				copy.Ip = now;
				Db.SaveJobLightVariant(copy);
				_shown.Ip = now;
				Did("Saved on this project's copy of " + _shown.Code + ": the library is not touched.");
			} catch (Exception ex) { Fault.Note("LightSheetWindow — the IP was not kept", ex); Say("Not kept: " + ex.Message); }
		};
		// Picking from the list copies the item into the editable text before saving, so keep()
		// reads the chosen value.
		box.SelectionChanged += (s, e) => { if (box.SelectedItem != null) { box.Text = box.SelectedItem as string; keep(); } };
		box.LostKeyboardFocus += (s, e) => keep();
		return box;
	}

	/// <summary>The Product Code rows: wattage, lumen, colour temperature, beam and IP of
	/// the code shown.</summary>
	Grid ProductCodeRows(bool run) {
		Grid g = Wide(CFrame.NewGrid());
		LightVariant v = _shown;
		// With no code there is nothing to save onto, so these rows show values only.
		if (v == null) {
			// No code: the fitting's own card values, read only.
			FRow(g, "w", "Wattage", P("wattage"), WithUnitWords(Value(this, LightCardLaw.First(P("wattage"))), LightCardLaw.WattUnit(run)));
			FRow(g, "cct", "Colour Temperature", P("colour_temp"), WithUnitWords(Value(this, LightCardLaw.First(P("colour_temp"))), "K"));
			return g;
		}
		FRow(g, "w", "Wattage", v.Wattage, WithUnitWords(CodeBox(v.Wattage, (x, t) => x.Wattage = t, true), LightCardLaw.WattUnit(run)));
		FRow(g, "lm", "Lumen", v.Lumen, WithUnitWords(CodeBox(v.Lumen, (x, t) => x.Lumen = t, true), LightCardLaw.LumenUnit(run)));
		FRow(g, "cct", "Colour Temperature", v.Cct, WithUnitWords(CodeBox(v.Cct, (x, t) => x.Cct = t, true), "K"));
		FRow(g, "beam", "Beam", v.Beam, WithUnitWords(CodeBox(v.Beam, (x, t) => x.Beam = t, true), "°"));
		FRow(g, "ip", "IP", v.Ip, IpBox(v.Ip));
		return g;
	}

	/// <summary>A setting of this code, kept on the project when the box is left. A length is
	/// parsed in the drawing's unit and stored as an invariant-culture number.</summary>
	System.Windows.Controls.TextBox SettingBox(string prefix, bool length, string what) {
		string saved = Setting(prefix);
		double sm;
		// Only a positive invariant number is shown in the drawing's unit; anything else is shown
		// as stored.
		string shown = length && double.TryParse(saved, System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out sm) && sm > 0
			? MadeUnits.Box(sm) : saved;
		var box = Box(this, shown);
		box.Width = length ? 56 : 240; box.Height = 22;
		if (length) Number(box);
		if (LibraryTier || _shown == null) {
			box.IsReadOnly = true;
			return box;
		}
		// A project's choice for THIS code.
		box.LostKeyboardFocus += (s, e) => {
			string now = (box.Text ?? "").Trim();
			if (now == shown) return;
			// An empty length is saved as empty, which clears the setting rather than being
			// rejected.
			if (length && now.Length > 0) {
				double m;
				// A length that will not parse or is not above zero turns the box amber and saves
				// nothing.
				if (!MadeUnits.Parse(now, out m) || !(m > 0)) {
					box.Foreground = Br("HnAmber");
					Say(what + ": a length in " + MadeUnits.Word() + ".");
					return;
				}
				box.Foreground = Br("HnInk");
				// Stored with the invariant culture so it reads back the same under any locale.
				// For example 1234.5678 is stored as "1234.568".
				Keep(prefix, m.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
			} else Keep(prefix, now);
			shown = now;
			Did(what + " kept on this project.");
		};
		return box;
	}

	string LengthWords(string prefix) {
		double m;
		// Returns "" when the setting is unset, unparsable or not positive, so the gloss line
		// shows no value.
		if (!double.TryParse(Setting(prefix), System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out m) || !(m > 0)) return "";
		return MadeUnits.Box(m);
	}

	/// <summary>
	/// The run's body: cut every, longest run, and the driver — project settings of this code.
	/// </summary>
	Grid BodyRows() {
		Grid g = Wide(CFrame.NewGrid());
		FRow(g, "cut", "Cut Every", LengthWords("pj_lightcut_"), WithUnitWords(SettingBox("pj_lightcut_", true, "Cut Every"), MadeUnits.Word()));
		FRow(g, "run", "Longest Run", LengthWords("pj_lightlongest_"), WithUnitWords(SettingBox("pj_lightlongest_", true, "Longest Run"), MadeUnits.Word()));
		FRow(g, "drv", "Driver", Setting("pj_lightdriver_"), SettingBox("pj_lightdriver_", false, "Driver"));
		return g;
	}

	/// <summary>How It Draws: a run's line style with Change…, or the code's symbol row.</summary>
	Grid DrawsGrid(bool run) {
		Grid g = Wide(CFrame.NewGrid());
		if (!run) { SymbolRow(g); return g; }
		CategorySymbol style = null;
		try { style = LinearStyleOf(); }
		catch (Exception ex) { Fault.Note("LightSheetWindow — the line style was not read", ex); }
		var c = new DockPanel();
		if (ChangeLineStyleRequested != null && !LibraryTier) {
			var btn = BtnSmall(this, style == null ? "Choose…" : "Change…", () => {
				string picked = ChangeLineStyleRequested(_def);
				// An empty answer means the choice was cancelled, so nothing changes.
				if (string.IsNullOrEmpty(picked)) return;
				int runs = SuitePalette.LastRunsRestyled;
				Did("Line style set to " + picked + (style == null ? "" : " · " + (runs > 0 ? runs + (runs == 1 ? " run restyled" : " runs restyled") : "no run in this drawing to restyle")));
				Rebuild();
			});
			btn.Height = 20;
			DockPanel.SetDock(btn, Dock.Right); c.Children.Add(btn);
		}
		string words = style == null ? "none yet: asked on the first run"
			: style.Name + "  (" + style.LinearLinetype + " · scale " + style.LinearLtScale.ToString("0.###") + ")";
		var label = Value(this, words);
		if (style == null) label.Foreground = Br("HnAmber");
		c.Children.Add(label);
		FRow(g, "style", "Line Style", style == null ? "" : style.Name, c);
		return g;
	}

	void SymbolRow(Grid g) {
		string name = null, thumb = null;
		try {
			// This variant's own mark: every code carries its own.
			if (_shown != null) {
				// The mark is looked up per variant id, so each code can have its own mark.
				string mark = Db.LightMarkOf(_shown.Id);
				if (!string.IsNullOrEmpty(mark)) { var msym = SymbolNow(mark); if (msym != null) { name = msym.Name; thumb = msym.ThumbPath; } }
			}
		} catch (Exception ex) { Fault.Note("LightSheetWindow — the symbol was not read", ex); }
		var c = new DockPanel();
		// The button appears only when the owner has wired PickMarkRequested and a code is shown.
		if (_shown != null && PickMarkRequested != null) {
			var btn = BtnSmall(this, name == null ? "Choose…" : "Change…", () => {
				string sid = PickMarkRequested(_def, _shown.Id);
				// An empty id means the pick was cancelled, so nothing changes.
				if (string.IsNullOrEmpty(sid)) return;
				Db.SetVariantMark(_shown.Id, sid);
				Redraw(_shown.Id, "Mark changed to " + SymName(sid));
				Rebuild();
				DrawGuard.AnnounceReach(this, "The mark", _def.Id, _def.Name, _def.Name + " · " + _shown.Code, DrawGuard.LightCode(_shown.Code));
			});
			btn.Height = 20;
			DockPanel.SetDock(btn, Dock.Right); c.Children.Add(btn);
		}
		// The thumbnail is decoded at 40 px, about twice the 20 px box, and loaded into memory and
		// frozen so the file is not kept open.
		if (!string.IsNullOrEmpty(thumb) && File.Exists(thumb)) try {
			var img = new System.Windows.Media.Imaging.BitmapImage();
			img.BeginInit(); img.UriSource = new System.Uri(thumb); img.DecodePixelWidth = 40;
			img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; img.EndInit(); img.Freeze();
			var box = new Border { Width = 20, Height = 20, Background = Br("HnShot"), Margin = new Thickness(0, 0, 6, 0),
				Child = new Image { Source = img, Stretch = System.Windows.Media.Stretch.Uniform } };
			DockPanel.SetDock(box, Dock.Left); c.Children.Add(box);
		} catch { }
		var label = Value(this, name ?? "none yet");
		if (name == null) label.Foreground = Br("HnAmber");
		c.Children.Add(label);
		FRow(g, "sym", "Symbol", name, c);
	}

	/// <summary>
	/// How ▶ Place puts the chosen code down: the place way, and the distances that way reads.
	/// </summary>
	Grid PlacesGrid() {
		Grid g = Wide(CFrame.NewGrid());
		string word = PlaceWordNow;
		// Array.IndexOf gives -1 when the saved word is not one of PlaceWords.
		var pick = Seg(this, LightCardLaw.PlaceWords, Array.IndexOf(LightCardLaw.PlaceWords, word), i => {
			// The word is saved through its key from PlaceKeyOf, and PlaceWordNow turns it back
			// into a word.
			Keep("pj_lightplace_", LightCardLaw.PlaceKeyOf(LightCardLaw.PlaceWords[i]));
			Did(LightCardLaw.Gloss("place", "Place", LightCardLaw.PlaceWords[i], null));
			Rebuild();
		});
		pick.Width = 300; pick.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
		FRow(g, "place", "Place", word, pick);
		// Only the fields the chosen way reads are live; the rest are greyed out.
		var trunk = new StackPanel { Orientation = Orientation.Horizontal };
		trunk.Children.Add(LengthBox("pj_lighttrunk_", 1000, "From the Trunk"));
		trunk.Children.Add(Unit(MadeUnits.Word()));
		// Trunk distance is live only for the PlaceWords[2] way, and the Along a Path fields only
		// for PlaceWords[1].
		trunk.IsEnabled = word == LightCardLaw.PlaceWords[2];
		FRow(g, "trunk", "From the Trunk", MadeUnits.Box(MmSetting("pj_lighttrunk_", 1000)), trunk);
		var along = new StackPanel { Orientation = Orientation.Horizontal };
		along.Children.Add(LengthBox("pj_lightapart_", 3000, "Along a Path"));
		along.Children.Add(Unit(MadeUnits.Word() + " apart  first"));
		along.Children.Add(LengthBox("pj_lightfirst_", 1500, "Along a Path"));
		along.Children.Add(Unit("in"));
		along.IsEnabled = word == LightCardLaw.PlaceWords[1];
		FRow(g, "path", "Along a Path", MadeUnits.Box(MmSetting("pj_lightapart_", 3000)), along);
		return g;
	}

	/// <summary>The card frame the groups are built in.</summary>
	CardFrame CFrame { get { return _cframe ?? (_cframe = new CardFrame(this)); } }

	/// <summary>Where this card was opened from: a placed fitting, or a code.</summary>
	internal LightCardLaw.Door Door { get { return _thisOne == null ? LightCardLaw.Door.Code
		: LightCardLaw.Door.Placed; } }

	/// <summary>True when the fitting draws as a run: a linear line style or a linear shelf.</summary>
	internal bool IsRun { get { return LinearStyleOf() != null || IsLinearCategory(); } }

	/// <summary>This project's name, read once, for the tier chip.</summary>
	string ProjectWord() {
		// The name is cached after the first read; on failure "" is cached, so the read is not
		// tried again.
		if (_projectWord != null) return _projectWord;
		// Falls back to the project code when the name is empty.
		try { var p = Db.GetCurrentProject(); _projectWord = p == null ? "" : string.IsNullOrEmpty(p.Name) ? p.Code ?? "" : p.Name; }
		catch (Exception ex) { Fault.Note("LightSheetWindow — the project's name was not read for the tier chip", ex); _projectWord = ""; }
		return _projectWord;
	}

	/// <summary>The drawing the picked fitting was read from, for the tier chip.</summary>
	string PlacedDrawing() {
		try { return Path.GetFileNameWithoutExtension(_thisOne != null && _thisOne.Picked != null ? _thisOne.Picked.Drawing ?? "" : ""); }
		catch { return ""; }
	}

	/// <summary>Which tier this card shows: placed, library or card.</summary>
	CardTier Tier { get { return _thisOne != null ? CardTier.Placed
		: LibraryTier ? CardTier.Library : CardTier.Card; } }

	/// <summary>The head of the frame: tier chip, schedule code, name, shelf path, the
	/// one-line description, and Open the Project Card.</summary>
	internal void FrameHead() {
		try {
		if (FrameHeadHost == null) return;
		FrameHeadHost.Children.Clear();
		// The sibling chips would only repeat what the head now names.
		ArtChip.Visibility = System.Windows.Visibility.Collapsed;
		CodeChip.Visibility = System.Windows.Visibility.Collapsed;
		FrameHeadHost.Children.Add(CFrame.TierChip(Tier, _thisOne != null ? PlacedDrawing() : ProjectWord()));
		string code = _shown == null ? "" : ScheduleCodeOf(_shown);
		if (!string.IsNullOrWhiteSpace(code) && code != "—")
			FrameHeadHost.Children.Add(CFrame.CodeChip(code));
		string name = _shown != null && !string.IsNullOrWhiteSpace(_shown.Code) ? _shown.Code.Trim() : (_def == null ? "" : _def.Name);
		FrameHeadHost.Children.Add(CFrame.NameTitle(name, null, "The product code: the maker's article number. Its numbers are The Product Code's, below.", null));
		if (!string.IsNullOrEmpty(_path)) FrameHeadHost.Children.Add(CFrame.ShelfPathChip(_path));
		FrameHeadHost.Children.Add(CFrame.What(CodeWhatNow(), 300));
		// The button is made once and re-added only when missing, so each rebuild neither
		// duplicates it nor rebuilds its handler.
		if (_openProjectBtn == null) {
			_openProjectBtn = ToolBtn(this, "Open the Project Card", null, null,
				() => OpenProjectCard());
			_openProjectBtn.ToolTip = "This project's card of " + (_def == null ? "the fitting" : _def.Name) + ": its codes, its record.";
		}
		if (!ToolBtns.Children.Contains(_openProjectBtn)) ToolBtns.Children.Add(_openProjectBtn);
		_openProjectBtn.Visibility = LibraryTier ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		ToolBtns.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
		DockPanel.SetDock(ToolBtns, Dock.Right);
		} catch (Exception ex) { Fault.Note("LightSheetWindow — the head was not put on the frame", ex); }
	}

	Dictionary<string, string> _propsRead;

	Dictionary<string, string> PropsRead() {
		// Read once per window; later edits to item properties are not picked up until the window
		// is made again.
		if (_propsRead != null) return _propsRead;
		try { _propsRead = _def != null ? PropsNow(_def.Id) ?? new Dictionary<string, string>() : new Dictionary<string, string>(); }
		catch (Exception ex) { Fault.Note("LightSheetWindow — the fitting's record was not read for the head", ex); _propsRead = new Dictionary<string, string>(); }
		return _propsRead;
	}

	/// <summary>One item property, trimmed — the fields the catalogue filled.</summary>
	string P(string key) {
		string v; return PropsRead().TryGetValue(key, out v) && v != null ? v.Trim() : "";
	}

	/// <summary>The head's one-line description of the code shown, or of the fitting's own
	/// card when no code is shown.</summary>
	internal string CodeWhatNow() {
		LightVariant v = _shown;
		return LightCardLaw.CodeWhat(P("brand"), _def == null ? "" : _def.Name,
			v != null ? v.Wattage : P("wattage"), v != null ? v.Cct : P("colour_temp"),
			v != null ? v.Beam : P("beam_angle"),
			v != null && !string.IsNullOrWhiteSpace(v.Ip) ? v.Ip : P("ip_rating"), IsRun);
	}

	/// <summary>Opens this project's card of the fitting through the owner.</summary>
	void OpenProjectCard() {
		try {
			if (OpenProjectRequested != null) { OpenProjectRequested(_def); return; }
			Say("The Project Card is in Project Items while this card is open on its own.");
		} catch (Exception ex) { Fault.Note("LightSheetWindow — the Project Card did not open", ex); Say("The Project Card did not open: " + ex.Message); }
	}

	/// <summary>Which view the left column shows: Photo, Plan or Beam.</summary>
	internal string ViewWord { get { return _pv == 0 ? "Photo" : _pv == 3 ? "Beam" : "Plan"; } }

	/// <summary>
	/// Asking for Plan gives 1 on a run and 2 on a point fitting.
	/// </summary>
	internal void ShowView(string word) { _pv = word == "Photo" ? 0 : word == "Beam" ? 3 : IsRun ? 1 : 2; _pvSet = true; Rebuild(); }

	/// <summary>The view tabs, opening once on the view the door asks for.</summary>
	UIElement FrameTabs(bool run) {
		// The opening view is chosen only once; after that the user's tab choice stays across
		// rebuilds.
		if (!_pvSet) {
			_pvSet = true;
			string door = LightCardLaw.OpensOn(Door, run);
			_pv = door == "Beam" ? 3 : door == "Photo" ? 0 : run ? 1 : 2;
		}
		// View 2 is point-fitting plan, so it is changed to view 1 when the fitting turns out to
		// be a run.
		if (_pv == 2 && run) _pv = 1;
		var tabs = CFrame.Tabs(LightCardLaw.Views(Door), ViewWord, ShowView);
		tabs.Margin = new Thickness(6, 6, 6, 0);
		return tabs;
	}

	/// <summary>The Beam view: the scene drawn from the card's own numbers.</summary>
	System.Windows.UIElement BeamScene() {
		try {
			LightCardLaw.Scene kind = LightCardLaw.SceneOf(_catName, P("light_type"));
			LightVariant v = _shown;
			string beam = v != null ? v.Beam : P("beam_angle");
			string cct = v != null ? v.Cct : P("colour_temp");
			string lm = v != null ? v.Lumen : "";
			string ip = v != null && !string.IsNullOrWhiteSpace(v.Ip) ? v.Ip : P("ip_rating");
			double deg = LightCardLaw.BeamToDraw(beam, kind);
			// A code's own angle (set on this project) decides the drawn cone.
			try { if (v != null) { double set = Db.GetBeamAngle(v.Id); if (set > 0) deg = set; } } catch { }
			var scene = LightBeamPic.Draw(this, kind, deg, cct, lm, ip, this.IsRun, 320, 261);
			return new Border { Margin = new Thickness(0, 4, 0, 0), Child = scene };
		} catch (Exception ex) {
			Fault.Note("LightSheetWindow — the beam was not drawn", ex);
			return new TextBlock { Text = "The beam could not be drawn.", Foreground = Br("HnAmber"), Margin = new Thickness(8) };
		}
	}

	/// <summary>The product codes as pills, with ＋ Code to add one.</summary>
	UIElement CodeStrip() {
		var panel = new StackPanel { Margin = new Thickness(8, 2, 6, 6) };
		var row = new WrapPanel();
		row.Children.Add(new TextBlock { Text = "Its Codes", FontSize = 11, Foreground = Br("HnInk2"), Margin = new Thickness(0, 0, 8, 4), VerticalAlignment = VerticalAlignment.Center });
		foreach (LightVariant v in _vars) {
			var vv = v;
			// Codes are matched by Id, so two codes with the same product code are still told
			// apart.
			bool on = _shown != null && string.Equals(v.Id, _shown.Id, StringComparison.Ordinal);
			var p = Pill(this, LightCardLaw.CodePill(ScheduleCodeOf(v), v.Code), on, () => {
				// Clicking the current pill does nothing, which avoids a needless rebuild.
				if (on) return;
				// Clearing _lastAct lets the foot line go back to its default text for the new
				// code.
				_shown = vv; _lastAct = null;
				Rebuild();
			});
			p.Margin = new Thickness(0, 0, 4, 4);
			p.ToolTip = on ? "This code" : "Open " + v.Code + " on this card";
			row.Children.Add(p);
		}
		var add = Pill(this, "＋ Code", false, () => AddCodeHere());
		add.Margin = new Thickness(0, 0, 4, 4);
		add.ToolTip = "A new product code of " + (_def == null ? "this fitting" : _def.Name) + ", in its own small window";
		row.Children.Add(add);
		panel.Children.Add(row);
		return panel;
	}

	/// <summary>A new product code of this fitting, in its own small window: saved into the
	/// library on a library card, onto the project otherwise.</summary>
	void AddCodeHere() {
		if (_def == null) return;
		try {
			// Sort puts the new code after the ones already read.
			var fresh = new LightVariant { BlockId = _def.Id, Code = "", Sort = _vars.Count + 1 };
			// The tier is read before the dialog opens, so the save and the message use the same
			// tier even if it changes meanwhile.
			bool lib = LibraryTier;
			var dlg = new AddProductCodeWindow(fresh, _def.Name, _catName, P("light_type"), _vars,
				lv => { if (lib) Db.AddLightVariant(lv); else Db.AddJobLightVariant(lv); }) { Owner = this };
			if (dlg.ShowDialog() != true) return;
			_vars = ReadVariants();
			// If the new code cannot be found by its Id after the reread, the card stays on the
			// code it was showing.
			_shown = _vars.FirstOrDefault(x => string.Equals(x.Id, fresh.Id, StringComparison.Ordinal)) ?? _shown;
			Did("Code " + fresh.Code + " added" + (lib ? " to the library." : " to this project's copy."));
			Rebuild();
		} catch (Exception ex) { Fault.Note("LightSheetWindow — the new code was not added", ex); Say("The new code was not added: " + ex.Message); }
	}

	/// <summary>A project's stored setting for THIS code, "" when none.</summary>
	string Setting(string prefix) {
		// Settings are keyed as prefix plus variant id, so each code has its own. With no code, or
		// on a read failure, the result is "".
		try { return _shown != null ? Db.GetSetting(prefix + _shown.Id) ?? "" : ""; } catch { return ""; }
	}

	void Keep(string prefix, string value) {
		if (_shown == null) return;
		try { Db.SetSetting(prefix + _shown.Id, value ?? ""); }
		catch (Exception ex) { Fault.Note("LightSheetWindow — a How It Places choice was not kept", ex); Say("Not kept: " + ex.Message); }
	}

	/// <summary>Beam on Plan: Not Shown keeps the symbol and draws no cone; Shown keeps a
	/// cone from the given angle, else the published one, else the shelf's seed.</summary>
	void BeamOnPlan(bool show, double published, double deg) {
		if (_shown == null) return;
		try {
			if (!show) { KeepBeam(_shown.Id, published, 0, 0, true); Did("Beam on Plan: Not Shown — the symbol alone."); }
			else {
				double seedA, seedT;
				BeamLayers.SeedFor(_catName, out seedA, out seedT);
				// The angle comes from the argument, then the published angle, then the shelf's
				// seed.
				double a = deg > 0 ? deg : published > 0 ? published : seedA;
				// The code's own saved throw wins over the shelf's seed.
				double throwDist = 0;
				try { throwDist = Db.GetBeamThrow(_shown.Id); } catch { }
				KeepBeam(_shown.Id, published, a, throwDist > 0 ? throwDist : seedT, false);
				Did("Beam on Plan: Shown — a " + a.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "° wedge.");
			}
		} catch (Exception ex) { Fault.Note("LightSheetWindow — Beam on Plan was not kept", ex); Say("Not kept: " + ex.Message); }
		Rebuild();
	}

	/// <summary>The chosen place way, in words.</summary>
	internal string PlaceWordNow => LightCardLaw.PlaceWordOf(Setting("pj_lightplace_"));

	double MmSetting(string prefix, double fallback) {
		double m;
		// Values that are unset, unparsable or not above zero give the fallback, so the distances
		// never come back as zero.
		return double.TryParse(Setting(prefix), System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out m) && m > 0 ? m : fallback;
	}

	/// <summary>One distance, typed in the drawing's own unit and parsed: the settings rows
	/// keep their millimetres.</summary>
	TextBox LengthBox(string prefix, double fallback, string what) {
		var box = NumBox(this, MadeUnits.Box(MmSetting(prefix, fallback)));
		box.Width = 70;
		box.LostKeyboardFocus += (s, e) => {
			double m;
			// Input that will not parse or is not above zero turns the box amber and is not saved.
			if (!MadeUnits.Parse(box.Text, out m) || !(m > 0)) {
				box.Foreground = Br("HnAmber");
				Say(what + ": a length in " + MadeUnits.Word() + ".");
				return;
			}
			box.Foreground = Br("HnInk");
			Keep(prefix, m.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
			Did(what + ": " + MadeUnits.Box(m) + " — ▶ Place starts with it.");
		};
		return box;
	}

	TextBlock Unit(string words) {
		return new TextBlock { Text = words, FontSize = 11, Foreground = Br("HnInk3"),
			Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
	}

	/// <summary>The place way's numbers, millimetres whatever the drawing's unit.</summary>
	internal PlaceAsk AskNow() {
		// The lengths are read from the stored settings in millimetres, whatever unit the drawing
		// uses.
		bool run = IsRun;
		string word = PlaceWordNow;
		return new PlaceAsk {
			Verb = LightCardLaw.VerbFor(word, run),
			AtTrees = !run && word == LightCardLaw.PlaceWords[2],
			TrunkMm = MmSetting("pj_lighttrunk_", 1000),
			ApartMm = MmSetting("pj_lightapart_", 3000),
			FirstInMm = MmSetting("pj_lightfirst_", 1500),
			Aim = Setting("pj_lightaim_") };
	}

	/// <summary>What a ▶ Place asked for.</summary>
	internal sealed class PlaceAsk {
		public string Verb = "place"; public bool AtTrees;
		public double TrunkMm = 1000, ApartMm = 3000, FirstInMm = 1500;
		public string Aim = "";
	}
	/// <summary>
	/// Static: the last ask outlives this window and is shared by every card.
	/// </summary>
	internal static PlaceAsk LastAsk = null;

	/// <summary>The frame's foot: the primary button's word, the unit fact, and the status
	/// line unless an action has just written it.</summary>
	void FrameFoot() {
		try {
			PrimaryBtn.Content = LightCardLaw.Primary(Door);
			// A library code card offers no primary action.
			PrimaryBtn.Visibility = Door == LightCardLaw.Door.Code && LibraryTier
				? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
			if (_thisOne != null) _thisOne.SaveInFoot = true;
			try { if (UnitFact != null && string.IsNullOrEmpty(UnitFact.Text))
				UnitFact.Text = MadeUnits.Word(); }
			catch { }
			// While an action's message stands, the default foot text does not replace it.
			if (!string.IsNullOrEmpty(_lastAct)) return;
			string code = _shown == null ? "" : ScheduleCodeOf(_shown);
			FootLine.Text = Door == LightCardLaw.Door.Placed
				? LightCardLaw.PlacedFoot(code, PlacedDrawing())
				: LightCardLaw.FootLine(code, PlacedCount(), IsRun);
		} catch (Exception ex) { Fault.Note("LightSheetWindow — the frame's foot was not set", ex); }
	}

	/// <summary>The primary button: Save This One on a placed card, ▶ Place otherwise.</summary>
	void Primary_Click(object sender, RoutedEventArgs e) {
		if (Door == LightCardLaw.Door.Placed) {
			// On a placed card the button saves the picked fitting and never places.
			try { if (_thisOne != null) _thisOne.SaveNow(); }
			catch (Exception ex) { Fault.Note("LightSheetWindow — Save This One did not run", ex); }
			return;
		}
		PlaceFromCard();
	}

	/// <summary>▶ Place from the card: the ask is recorded and handed to the owner's Place.
	/// True once the owner took it.</summary>
	internal bool PlaceFromCard() {
		if (_def == null) return false;
		// LastAsk is recorded before the owner check, so it is set even when there is no owner to
		// place.
		var ask = AskNow(); LastAsk = ask;
		if (PlaceRequested == null) { Say("▶ Place is in Project Items while this card is open on its own."); return false; }
		try {
			PlaceRequested(_def, _shown, ask.Verb);
			string code = _shown == null ? "" : ScheduleCodeOf(_shown);
			Did(ItemsLaw.ReadyLine(IsRun ? "▶ Place" : PlaceWordNow, code == "—" ? (_shown == null ? "" : _shown.Code) : code));
			return true;
		} catch (Exception ex) { Fault.Note("LightSheetWindow — ▶ Place did not start", ex); Say("▶ Place did not start: " + ex.Message); return false; }
	}

	/// <summary>This card's code as the count's own key.</summary>
	string OwnVariantKey() {
		try { return _shown == null ? null : CountEngine.LightVariantKey(_shown); }
		catch (Exception ex) { Fault.Note("LightSheetWindow — the code's key is not known", ex); return null; }
	}

	/// <summary>Custom Properties: this project's own columns for lights, with this fitting's
	/// values, shown only when the project holds some.</summary>
	void OwnGroup() {
		if (_def == null || string.IsNullOrEmpty(_def.Id)) return;
		List<Db.OwnColumn> cols;
		try { cols = Db.OwnColumns("light"); }
		catch (Exception ex) { Fault.Note("LightSheetWindow — this project's own columns are not read", ex); return; }
		// OwnColumns is assumed to return a list here; a null would throw outside the try.
		if (!CardLaw.OwnShown(CardLaw.Tier.Third, cols.Count)) return;
		string vk = OwnVariantKey();
		Grid g = Hn.Table(this);
		int hits = 0;
		foreach (Db.OwnColumn c in cols) {
			// A blank value counts as missing and is shown as "—" in the dim style.
			string val = Db.OwnEffective(_def.Id, vk, c.Key);
			if (val.Length > 0) hits++;
			Hn.Row(this, g, c.Label ?? "", val.Length > 0 ? val + (string.IsNullOrEmpty(c.Unit) ? "" : " " + c.Unit) : "—", val.Length == 0, null);
		}
		Cap("Custom Properties", CardLaw.OwnCount(hits, cols.Count), null);
		Add(g);
		Add(Hn.Hint(this, "Typed on the Project Card."));
	}

	#endregion
}
}
