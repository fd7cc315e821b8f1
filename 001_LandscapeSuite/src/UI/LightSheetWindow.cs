/*
 * Builds and runs the Code Card window for one lighting fitting (a BlockDef) and its product codes
 * (LightVariants): previews of how the fitting draws and prints, its catalogue facts, its mark,
 * its beam cone, its code list with inline editing, and its documents. The window keeps its state
 * in fields (the codes read, the code shown, the preview view, filters, column widths, folded
 * groups, the last action's words), and every change sets those fields and calls Rebuild, which
 * clears and rebuilds the toolbar, head, left column, right column and foot. Reads and writes go
 * through Db, routed by LibraryTier either to the project's copy of the item or to the library.
 * Work that touches the drawing (redrawing marks, re-baking cones, restyling runs) is handed to
 * owner-supplied delegates or to ActCommands. A failing step is mostly noted with Fault.Note while
 * the rest of the card still builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Lighting;
using LandscapeSuite.Core.Types;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using Fact = System.Collections.Generic.KeyValuePair<string, System.Func<LandscapeSuite.Data.LightVariant, string>>;
using FieldCol = System.Collections.Generic.KeyValuePair<LandscapeSuite.UI.Hn.Col, System.Func<LandscapeSuite.Data.LightVariant, string>>;

namespace LandscapeSuite.UI {
public partial class LightSheetWindow : Window {
	/// <summary>
	/// The gloss line under the left preview. FramedLeft creates a new one on each build, and
	/// FramedRight's pointer hook writes GlossOf's words into it, so it stays null until the first
	/// build.
	/// </summary>
	TextBlock _gloss;
	public Action TagLookRequested;
	/// <summary>
	/// Created on first use by the CFrame property and then reused across rebuilds.
	/// </summary>
	CardFrame _cframe;
	/// <summary>
	/// The owner's ▶ Place hook. When it is null, PlaceFromCard only says where Place can be found.
	/// </summary>
	public Action<BlockDef, LightVariant, string> PlaceRequested;
	public Action<BlockDef> OpenProjectRequested;
	Button _openProjectBtn;
	/// <summary>
	/// Cache for ProjectWord: null means not read yet, and "" means no project or a failed read.
	/// </summary>
	string _projectWord;
	/// <summary>
	/// Set once the opening view has been chosen from the door, so later rebuilds keep whatever
	/// view _pv holds.
	/// </summary>
	bool _pvSet;
	/// <summary>
	/// 96 / 25.4: WPF's device-independent pixels per millimetre. A 1 mm stroke on paper therefore
	/// draws about 3.78 px in the print tiles.
	/// </summary>
	internal const double PxPerMm = 3.7795275590551185;
	/// <summary>
	/// A 38 px tile covers about 10 mm of paper at PxPerMm, so a tile shows roughly a 10 mm square
	/// of the print.
	/// </summary>
	const double TileW = 38;
	const double TileH = 38;
	/// <summary>
	/// The picked, placed fitting's group, set by ShowThisOne. When it is not null, the card's door
	/// is Placed rather than Code.
	/// </summary>
	ThisOneGroup _thisOne;
	readonly BlockDef _def;
	readonly string _catName;
	/// <summary>
	/// Gates the Delete and Show in the Library buttons and the OtherCodes list.
	/// </summary>
	readonly bool _codeOnly;
	/// <summary>
	/// The fitting's codes, as read by ReadVariants. The list is replaced on every reread, so
	/// _shown has to be reassigned from the new list after each reread.
	/// </summary>
	List<LightVariant> _vars;
	/// <summary>
	/// The code the card shows, either one of _vars or null when the fitting has no codes. Several
	/// places compare it to list entries with ReferenceEquals.
	/// </summary>
	LightVariant _shown;
	/// <summary>
	/// The owner's hooks. Every action shown here that uses one checks it for null first, then
	/// hides or disables its button or falls back to a message.
	/// </summary>
	public Func<BlockDef, string> ChangeSymbolRequested;
	public Func<BlockDef, string, string> PickMarkRequested;
	/// <summary>
	/// Asked only when the code has no recorded mark. It returns the symbol id the drawings already
	/// wear for this code and how many times; Mark then offers Adopt.
	/// </summary>
	public Func<BlockDef, LightVariant, Tuple<string, int>> MarkWornRequested;
	/// <summary>
	/// Called with the card, a variant id (null when the whole card's symbol changed) and a
	/// callback that receives how many placed fittings were redrawn.
	/// </summary>
	public Action<BlockDef, string, Action<int>> MarkRedraw;
	public Action<BlockDef, LightVariant> SelectRequested;
	public Action<BlockDef> ShowInLibraryRequested;
	public Action<BlockDef> CardDeleted;
	/// <summary>
	/// Supplies the project's Δ findings. DeltaByCode keeps only those for this card and keys them
	/// by code.
	/// </summary>
	public Func<List<Problem>> DeltaFindings;
	public Action<string> ShowHealthRequested;
	public Func<BlockDef, string> ChangeLineStyleRequested;
	/// <summary>
	/// The shelf path shown as a chip in the head, and the card's description. Both are "" rather
	/// than null.
	/// </summary>
	string _path, _desc;
	/// <summary>
	/// The left column's view: 0 photo, 1 plan of a run, 2 plan with the cone, 3 beam scene (see
	/// ViewWord and ShowView).
	/// </summary>
	int _pv;
	/// <summary>
	/// The schedule-code context is loaded at most once. _codeCtxTried stays set even when the load
	/// gives null, so every row then reads "—" without a new load.
	/// </summary>
	object _codeCtx; bool _codeCtxTried;
	string _focusCell; // "deg" | "thr" -- refocus a cell rebuilt after a save
	/// <summary>
	/// Exact-match filters on description, CCT and finish for the code list. Null means "any".
	/// </summary>
	string _filtOptic, _filtCct, _filtFin;
	/// <summary>
	/// Which row's inline editor is open (by variant id), or whether the blank add-a-code editor is
	/// open. Each setter clears the other.
	/// </summary>
	string _editId; bool _adding;
	string _lastAct;  // what ▶ Place / Change did, for the foot line
	/// <summary>
	/// Cap points this at the newest group's content so Add fills that group. Rebuild sets it back
	/// to null so Add goes straight into Body.
	/// </summary>
	Panel _gc;        // current group content panel
	/// <summary>
	/// Filled by FRow with each row's value and label under the row key; GlossOf reads both when
	/// the pointer lands on a row.
	/// </summary>
	readonly Dictionary<string, string> _glossVal = new Dictionary<string, string>(StringComparer.Ordinal);
	readonly Dictionary<string, string> _glossLabel = new Dictionary<string, string>(StringComparer.Ordinal);
	/// <summary>
	/// Titles of folded groups. Keying by title lets a group stay folded across rebuilds.
	/// </summary>
	readonly HashSet<string> _folded = new HashSet<string>();
	/// <summary>
	/// Column widths the user dragged or fitted, keyed "Head|index". A saved width turns even a
	/// star column into a fixed one.
	/// </summary>
	readonly Dictionary<string, double> _colW = new Dictionary<string, double>();

	/// <summary>
	/// Gathers what LightInk needs to draw the print tiles: the shelf's mark size, the body size,
	/// and the beam angle and throw of the code shown.
	/// </summary>
	LightFitting FittingNow() {
		var fit = new LightFitting();
		try {
			// Mark size on paper for this shelf, looked up from the category id and name. This is
			// the value MarkSizeRow lets a project change.
			fit.MarkMm = LightInkDefs.MarkMmOf(_def == null ? null : _def.CategoryId, _catName);
			if (_shown != null) {
				// A missing width or depth becomes 0.
				fit.BodyWmm = _shown.WidthMm.HasValue ? _shown.WidthMm.Value : 0;
				fit.BodyDmm = _shown.DepthMm.HasValue ? _shown.DepthMm.Value : 0;
				// The project's own angle wins; otherwise the first number of the published beam
				// is used. For example, a project angle of 0 with Beam "24° spot" gives 24.
				double yours = Db.GetBeamAngle(_shown.Id);
				fit.BeamDeg = yours > 0 ? yours : PublishedDeg(_shown);
				fit.ThrowMm = Db.GetBeamThrow(_shown.Id);
				bool drawOn = true;
				// If the cone setting cannot be read, cones count as drawn.
				try { drawOn = BeamLayers.DrawOn; } catch { drawOn = true; }
				// With cones off or no positive throw, both numbers are zeroed so no beam is drawn
				// on the tiles. For example, angle 36 with throw 0 becomes 0 and 0.
				if (!drawOn || !(fit.ThrowMm > 0)) {
					fit.BeamDeg = 0;
					fit.ThrowMm = 0;
				}
			}
		} catch (Exception ex) { Fault.Note("LightSheetWindow.FittingNow — How It Prints shows what it could read", ex); }
		return fit;
	}

	/// <summary>
	/// The active drawing's plot-scale denominator, such as 250 for 1:250. It returns 0 when there
	/// is no active drawing or the read fails; callers then ring no tile and word the notes at
	/// 1:200.
	/// </summary>
	static double DrawingDen() {
		try {
			var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			if (doc == null) return 0;
			string scaleName;
			return LandscapeSuite.Core.Ink.PlotDenominatorOf(doc.Database, out scaleName);
		} catch { return 0; }
	}

	/// <summary>
	/// The mark to print: the code's own mark, or failing that the card's symbol. A library card
	/// reads the symbol from the library, and a project card reads it through Db.LightMarkSymbol.
	/// Returns null when there is no id or the read fails.
	/// </summary>
	MarkShape MarkNow() {
		try {
			string markId = _shown == null ? null : Db.LightMarkOf(_shown.Id);
			if (string.IsNullOrEmpty(markId) && _def != null) markId = _def.SymbolId;
			if (string.IsNullOrEmpty(markId)) return null;
			return MarkStrokes.OfSymbol(LibraryTier ? SymbolNow(markId) : Db.LightMarkSymbol(markId));
		} catch (Exception ex) {
			Fault.Note("LightSheetWindow.MarkNow — How It Prints draws no mark", ex);
			return null;
		}
	}

	/// <summary>
	/// Falls back to a 0.5-radius circle of 48 segments when there is no mark or it has no strokes,
	/// so the tiles always show something.
	/// </summary>
	MarkShape MarkOrRing() {
		MarkShape mark = MarkNow();
		if (mark != null && mark.Strokes.Count > 0) return mark;
		return new MarkShape { Strokes = { MarkStroke.Circle(0, 0, 0.5, 48) } };
	}

	/// <summary>How the fitting prints at the card's scales, this drawing's scale ringed.</summary>
	UIElement HowItPrints(out string head) {
		// The head is set before any early return, so callers get "" when nothing is shown or no
		// scale is known.
		head = "";
		// Without a code and without a line style there is nothing to print.
		if (_shown == null && LinearStyleOf() == null) return null;
		double den = DrawingDen();
		// For example, a den of 250.0 gives "this drawing 1:250".
		head = den > 0 ? "this drawing 1:" + Math.Round(den).ToString("0") : "";
		var panel = new StackPanel { Margin = new Thickness(6, 4, 6, 6) };
		var tiles = new StackPanel { Orientation = Orientation.Horizontal };
		panel.Children.Add(tiles);
		CategorySymbol style = LinearStyleOf();
		// A run prints as a band of ink, so it gets strip tiles and a band note instead of mark
		// tiles.
		if (style != null) {
			foreach (double scale in LightInk.CardScales)
				tiles.Children.Add(StripTile(style.LinearWidth, scale, Math.Abs(scale - den) < 1e-06));
			bool real;
			// The band's paper width at the drawing's scale, or at 1:200 when none is known. real
			// tells the note whether the band keeps its real width or prints thinner than it.
			double paperMm = LightInk.StripPaperMm(style.LinearWidth, den > 0 ? den : 200, out real);
			panel.Children.Add(Note("At 1:" + Math.Round(den > 0 ? den : 200).ToString("0") + ": band " + LightInk.Mm(paperMm) + " mm"
				+ (real ? " (its real width)" : " (ink: its real width prints thinner)") + " · a 2 mm tick at each end", "HnInk2"));
			return panel;
		}
		// A point fitting: LightInk lays out one tile per card scale from the fitting and the mark
		// (or the fallback ring).
		LightFitting fit = FittingNow();
		MarkShape mark = MarkOrRing();
		foreach (LightInk.CardTile tile in LightInk.Card(fit, mark, den))
			tiles.Children.Add(Tile(tile));
		panel.Children.Add(Note(LightInk.Words(fit, den > 0 ? den : 200), "HnInk2"));
		// The shrink warning appears only when MarkShrink has words for this mark at this size.
		string shrink = MarkShrink.Words(mark, fit.MarkMm);
		if (shrink != null) panel.Children.Add(Note(shrink, "HnAmber"));
		panel.Children.Add(MarkSizeRow(fit.MarkMm));
		return panel;
	}

	/// <summary>
	/// A small wrapped note in the named theme brush.
	/// </summary>
	TextBlock Note(string text, string brush) {
		return new TextBlock { Text = text, FontSize = 10.5, Foreground = Br(brush), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
	}

	/// <summary>
	/// Draws one print tile. Each ink primitive is in millimetres about the tile centre, and
	/// ShapeOf turns it into a WPF shape.
	/// </summary>
	FrameworkElement Tile(LightInk.CardTile t) {
		var canvas = new Canvas { Width = TileW, Height = TileH, ClipToBounds = true, Background = Brushes.White };
		double cx = TileW / 2, cy = TileH / 2;
		var ink = new SolidColorBrush(Color.FromRgb(29, 38, 34));
		var beamInk = new SolidColorBrush(Color.FromRgb(63, 111, 159));
		var beamFill = new SolidColorBrush(Color.FromArgb(24, 63, 111, 159));
		foreach (InkPrim prim in t.Prims) {
			System.Windows.Shapes.Shape shape = ShapeOf(prim, cx, cy);
			if (shape == null) continue;
			// Beam parts get a thinner stroke and a translucent fill so the body and mark read
			// over them.
			bool beam = prim.Part == InkPart.Beam;
			shape.Stroke = beam ? beamInk : ink;
			shape.StrokeThickness = beam ? 0.6 : 0.95;
			if (beam) shape.Fill = beamFill;
			// A dot is a filled disc with no stroke. This check runs after the beam styling, so a
			// dot's styling wins.
			if (prim.Kind == InkKind.Dot) {
				shape.Fill = ink;
				shape.StrokeThickness = 0;
			}
			canvas.Children.Add(shape);
		}
		// Each merge point gets a 7 px ring centred on it, using the same mm-to-px and flipped y
		// as ShapeOf. For example, a merge at (1, 2) mm has its left at 19 + 3.78 − 3.5 = 19.28
		// and its top at 19 − 7.56 − 3.5 = 7.94.
		foreach (MarkMerge merge in t.Blur) {
			var ring = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Stroke = Br("HnAmber"), StrokeThickness = 1 };
			Canvas.SetLeft(ring, cx + merge.X * PxPerMm - 3.5);
			Canvas.SetTop(ring, cy - merge.Y * PxPerMm - 3.5);
			canvas.Children.Add(ring);
		}
		// The tooltip names what the tile's plan draws: the body, else the ring and dot, else the
		// mark; then the beam, else an aim tick.
		var frame = new Border {
			Child = canvas,
			BorderThickness = new Thickness(t.Ringed ? 1.5 : 1),
			BorderBrush = t.Ringed ? Br("HnSelEdge") : Br("HnEdge"),
			Margin = new Thickness(0, 0, 2, 0),
			ToolTip = t.Caption + (t.Ringed ? " — this drawing's scale" : "") + ": "
				+ (t.Plan.Body ? "the body" : t.Plan.Anchor ? "the ring and dot (Coarse)" : "the mark")
				+ (t.Plan.Beam ? ", the beam" : t.Plan.AimTick ? ", an aim tick" : ""),
		};
		return new StackPanel { Children = { frame, new TextBlock { Text = t.Caption, FontSize = 9, Foreground = Br(t.Ringed ? "HnInk" : "HnInk3"),
			HorizontalAlignment = HorizontalAlignment.Center, FontWeight = t.Ringed ? FontWeights.SemiBold : FontWeights.Normal } } };
	}

	/// <summary>
	/// Draws one strip tile for a run. The band is the paper width times PxPerMm, kept at least 0.5
	/// px so a hairline still shows; for example, a 0.5 mm band is about 1.89 px. The end ticks
	/// reach 1 mm above and below centre.
	/// </summary>
	FrameworkElement StripTile(double realMm, double den, bool ringed) {
		var canvas = new Canvas { Width = TileW, Height = TileH, ClipToBounds = true, Background = Brushes.White };
		bool real;
		double band = LightInk.StripPaperMm(realMm, den, out real) * PxPerMm;
		var ink = new SolidColorBrush(Color.FromRgb(29, 38, 34));
		double left = 5, right = 33, mid = 19, tick = PxPerMm;
		canvas.Children.Add(new System.Windows.Shapes.Rectangle { Width = right - left, Height = Math.Max(0.5, band), Fill = ink });
		// Children[0] is the rectangle just added. Its position is set after it is added to the
		// canvas.
		Canvas.SetLeft(canvas.Children[0], left);
		Canvas.SetTop(canvas.Children[0], mid - Math.Max(0.5, band) / 2);
		canvas.Children.Add(new System.Windows.Shapes.Line { X1 = left, Y1 = mid - tick, X2 = left, Y2 = mid + tick, Stroke = ink, StrokeThickness = 0.95 });
		canvas.Children.Add(new System.Windows.Shapes.Line { X1 = right, Y1 = mid - tick, X2 = right, Y2 = mid + tick, Stroke = ink, StrokeThickness = 0.95 });
		var frame = new Border { Child = canvas, BorderThickness = new Thickness(ringed ? 1.5 : 1), BorderBrush = ringed ? Br("HnSelEdge") : Br("HnEdge"), Margin = new Thickness(0, 0, 2, 0) };
		return new StackPanel { Children = { frame, new TextBlock { Text = "1:" + den.ToString("0"), FontSize = 9, Foreground = Br(ringed ? "HnInk" : "HnInk3"), HorizontalAlignment = HorizontalAlignment.Center } } };
	}

	/// <summary>
	/// Maps one ink primitive from millimetres to tile pixels about (cx, cy). Millimetre y points
	/// up, so screen y is cy minus y times k. Lines read Pts[0..3], circles and dots read Cx, Cy
	/// and R, and every other kind is a polyline of x,y pairs.
	/// </summary>
	internal static System.Windows.Shapes.Shape ShapeOf(InkPrim p, double cx, double cy) {
		double k = PxPerMm;
		switch (p.Kind) {
			case InkKind.Line:
				return new System.Windows.Shapes.Line { X1 = cx + p.Pts[0] * k, Y1 = cy - p.Pts[1] * k, X2 = cx + p.Pts[2] * k, Y2 = cy - p.Pts[3] * k };
			case InkKind.Circle:
			case InkKind.Dot:
				// The ellipse is sized by its diameter and placed by its top-left corner, which
				// sits at Cy + R because y flips. For example, R = 1 at the origin with cx = 19
				// gives a 7.56 px ellipse with its left at 15.22.
				var ring = new System.Windows.Shapes.Ellipse { Width = 2 * p.R * k, Height = 2 * p.R * k };
				Canvas.SetLeft(ring, cx + (p.Cx - p.R) * k);
				Canvas.SetTop(ring, cy - (p.Cy + p.R) * k);
				return ring;
			default:
				// A polyline needs at least two points, which is four numbers.
				if (p.Pts.Length < 4) return null;
				var figure = new PathFigure { StartPoint = new Point(cx + p.Pts[0] * k, cy - p.Pts[1] * k), IsClosed = p.Closed };
				// The loop walks x,y pairs from the second point on. With an odd count, the last
				// lone number is skipped: seven numbers give three points.
				for (int i = 2; i + 1 < p.Pts.Length; i += 2)
					figure.Segments.Add(new LineSegment(new Point(cx + p.Pts[i] * k, cy - p.Pts[i + 1] * k), true));
				var geometry = new PathGeometry();
				geometry.Figures.Add(figure);
				return new System.Windows.Shapes.Path { Data = geometry };
		}
	}

	/// <summary>The size every mark of this shelf prints on paper, a project's choice.</summary>
	UIElement MarkSizeRow(double now) {
		var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
		row.Children.Add(Hn.Label(this, "Mark on Paper"));
		var box = new ComboBox { Width = 58, Margin = new Thickness(6, 0, 4, 0) };
		foreach (double size in LightInk.Ladder) box.Items.Add(LightInk.Size(size));
		// Items are compared as formatted strings, so the current size is selected only if its
		// text matches a ladder entry.
		box.SelectedItem = LightInk.Size(now);
		// A size that is not on the ladder is added, so the box still shows the size in force.
		if (box.SelectedItem == null) {
			box.Items.Add(LightInk.Size(now));
			box.SelectedItem = LightInk.Size(now);
		}
		row.Children.Add(box);
		row.Children.Add(Hn.Label(this, "mm"));
		string shelf = string.IsNullOrEmpty(_catName) ? "this shelf" : _catName;
		// Only a project card with an open project can set it; an empty project id means no
		// project is open.
		bool canSet = !LibraryTier && Db.CurrentProjectId().Length > 0;
		box.IsEnabled = canSet;
		row.ToolTip = canSet
			? "Every " + shelf + " code in this project prints its mark this size on paper (" + LightInk.Size(LightInk.ShelfMarkMm(_catName)) + " mm is the shelf's own). A change redraws them in this drawing at once (one Ctrl+Z); a closed drawing gets a Health row when it opens."
			: "A project's choice: open a project to set it.";
		// The handler is attached after the first selection, so setting the initial value saves
		// nothing.
		box.SelectionChanged += (s, e) => {
			double mm = LightInk.ReadMm(box.SelectedItem as string);
			// Skips unreadable or zero sizes, a re-pick of the current size (within 1e-9) and a
			// card with no definition.
			if (!(mm > 0) || Math.Abs(mm - now) < 1e-09 || _def == null) return;
			try {
				// Saved with invariant culture and at most two decimals, so 2.5 is stored as "2.5"
				// on any locale.
				Db.SetSetting(LightInk.MarkKey(_def.CategoryId), mm.ToString("0.##", CultureInfo.InvariantCulture));
				// The category id is copied into a local before the redraw callback captures it.
				string cat = _def.CategoryId;
				Did("Marks of " + shelf + " print " + LightInk.Size(mm) + " mm on paper");
				Rebuild();
				ActCommands.Run("LSLIGHTMARK", () => {
					int redrawn = LightInkDefs.RedrawShelf(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, cat);
					// The redraw callback may run after the card has closed, so it reports only
					// while the window is still visible.
					if (IsVisible)
						Did("Marks of " + shelf + " print " + LightInk.Size(mm) + " mm on paper · " + redrawn.ToString() + (redrawn == 1 ? " light redrawn here" : " lights redrawn here"));
				});
			} catch (Exception ex) {
				Fault.Note("LightSheetWindow.MarkSizeRow — the mark size was not saved", ex);
				Did("Could not save the mark size — " + ex.Message);
			}
		};
		return row;
	}

	/// <summary>Shows the picked, placed fitting's own group on this card.</summary>
	public void ShowThisOne(ThisOnePick.Picked picked) {
		_thisOne = ThisOneGroup.For(this, picked, (s, bad) => { }, () => Rebuild());
		if (_thisOne != null) _thisOne.SaveInFoot = true;
		// If the window is not loaded yet, the Loaded handler's Rebuild picks the group up
		// instead.
		if (_thisOne != null && IsLoaded) Rebuild();
	}

	/// <summary>
	/// Adds the placed fitting's group to Body before FramedRight adds its groups, so it heads the
	/// right column. A failure leaves it out and the rest still builds.
	/// </summary>
	void ThisOneFirst() {
		if (_thisOne == null) return;
		try { Body.Children.Add(_thisOne.Build()); }
		catch (Exception ex) { Fault.Note("LightSheetWindow — This One is not shown", ex); }
	}

	/// <summary>
	/// Builds the card for a definition, opening on the code that matches openOnCode
	/// (case-insensitive) or on the first code.
	/// </summary>
	public LightSheetWindow(BlockDef def, string categoryPath, string categoryName, string openOnCode, bool codeOnly = false) {
		// Must come first: the named parts used below, such as OvBadge, exist only after
		// InitializeComponent.
		InitializeComponent();
		Hn.FitScreen(this);
		_def = def;
		_catName = categoryName ?? "";
		_codeOnly = true;
		Width = 900;
		Height = 640;
		MinWidth = 900;
		MinHeight = 640;
		// The size is fixed at 900 × 640; the window can only be minimised.
		ResizeMode = ResizeMode.CanMinimize;
		_path = categoryPath ?? "";
		// For example, openOnCode "X12" on a card named "Spot" gives "Code Card  |  X12  ·  Spot";
		// with no code, the card's name alone.
		Title = "Code Card  |  " + (string.IsNullOrEmpty(openOnCode) ? (def == null ? "" : def.Name) : openOnCode + (def == null ? "" : "  ·  " + def.Name));
		_desc = def != null ? def.Description ?? "" : "";
		try {
			// AutoCAD's main window is made the owner, so the card stays above it and closes with
			// it.
			new System.Windows.Interop.WindowInteropHelper(this).Owner = Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle;
		} catch (Exception ex) {
			Fault.Note("LightSheetWindow — AutoCAD did not adopt the sheet; it may outlive the session", ex);
		}
		// The codes are read before PickOpening, which chooses from them.
		_vars = ReadVariants();
		_shown = PickOpening(openOnCode);
		// Clicking the "yours" beam badge opens the plan with its cone and, on rebuild, focuses
		// the spread cell.
		OvBadge.MouseLeftButtonUp += (s, e) => {
			_focusCell = "deg";
			_pv = 2;
			Rebuild();
		};
		// The first build waits for Loaded so the frame's parts are sized and present.
		Loaded += (s, e) => Rebuild();
	}

	/// <summary>
	/// True when the card has no definition, the definition is not a project copy, or the check
	/// throws. Each *Now reader below uses it to pick the library or the project.
	/// </summary>
	bool LibraryTier {
		get {
			try { return _def == null || !Db.IsJobCopy(_def.Id); }
			catch { return true; }
		}
	}

	/// <summary>
	/// The codes from the project's copy or from the library, whichever tier the card is on.
	/// </summary>
	List<LightVariant> VariantsNow(string id) {
		return !LibraryTier ? Db.GetLightVariants(id) : Db.Library.LightVariants(id);
	}

	CategorySymbol SymbolNow(string sid) {
		return !LibraryTier ? Db.GetCategorySymbol(sid) : Db.Library.Symbol(sid);
	}

	Dictionary<string, string> PropsNow(string id) {
		return !LibraryTier ? Db.ItemProps(id) : Db.Library.Props(id);
	}

	BlockDef LiveNow(string id) {
		return !LibraryTier ? Db.BlockJobFirst(id) : Db.Library.Item(id);
	}

	/// <summary>
	/// Never returns null: with no definition or a failed read it gives an empty list, so callers
	/// can rely on _vars.Count.
	/// </summary>
	List<LightVariant> ReadVariants() {
		try { return _def == null ? new List<LightVariant>() : VariantsNow(_def.Id); }
		catch (Exception ex) {
			Fault.Note("LightSheetWindow.ReadVariants — the sheet shows the card without its article codes", ex);
			return new List<LightVariant>();
		}
	}

	/// <summary>
	/// The code whose Code matches case-insensitively, else the first code, else null when there
	/// are none.
	/// </summary>
	LightVariant PickOpening(string code) {
		if (_vars.Count == 0) return null;
		if (!string.IsNullOrEmpty(code)) {
			LightVariant hit = _vars.FirstOrDefault(v => string.Equals(v.Code, code, StringComparison.OrdinalIgnoreCase));
			if (hit != null) return hit;
		}
		return _vars[0];
	}

	/// <summary>
	/// The fitting's photo, or its thumbnail when there is no photo, decoded at 640 px wide. OnLoad
	/// reads the file at once rather than keeping it open, and Freeze fixes the image so it cannot
	/// change. A missing file or failed load shows a grey glyph instead.
	/// </summary>
	UIElement PhotoBox() {
		try {
			string path = _def != null ? _def.PhotoPath ?? _def.ThumbPath : null;
			if (!string.IsNullOrEmpty(path) && File.Exists(path)) {
				var img = new BitmapImage();
				img.BeginInit();
				img.UriSource = new Uri(path);
				img.DecodePixelWidth = 640;
				img.CacheOption = BitmapCacheOption.OnLoad;
				img.EndInit();
				img.Freeze();
				return new Image { Source = img, Stretch = Stretch.Uniform, Margin = new Thickness(6) };
			}
		} catch (Exception ex) { Fault.Note("LightSheetWindow.PhotoBox — the glyph stands in", ex); }
		return new TextBlock { Text = "◉", FontSize = 40, Foreground = new SolidColorBrush(Color.FromRgb(180, 180, 180)),
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
	}

	/// <summary>
	/// Builds a left column of the preview, its description, the code pills, the documents and the
	/// hidden-cone notice.
	/// </summary>
	void LeftColumn() {
		LeftCol.Children.Clear();
		var stack = new StackPanel();
		bool run = LinearStyleOf() != null;
		// A run has no cone plan or beam view, so any view above 1 falls back to the run's plan.
		if (run && _pv > 1) _pv = 1;
		stack.Children.Add(FrameTabs(run));
		stack.Children.Add(_pv == 3 ? BeamScene() : PreviewCanvas());
		if (!string.IsNullOrEmpty(_desc))
			stack.Children.Add(new TextBlock { Text = _desc, FontSize = 10.5, Foreground = Br("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 0, 8, 8) });
		stack.Children.Add(CodeStrip());
		LeftBox("Preview", _shown == null ? "" : CodeName(), stack, null);
		int count;
		// The Documents box appears only when DocRows found at least one row.
		UIElement docs = DocRows(out count);
		if (docs != null) LeftBox("Documents", count.ToString(), docs, null);
		InThisDrawing();
	}

	/// <summary>The plan preview: the photo, a run's line style, or the mark with its cone.</summary>
	UIElement PreviewCanvas() {
		if (_pv == 0)
			return new Border { Background = new SolidColorBrush(Color.FromRgb(239, 239, 239)), BorderBrush = Br("HnEdge"), BorderThickness = new Thickness(1), Height = 180, Margin = new Thickness(6), Child = PhotoBox() };
		Color dark = Color.FromRgb(27, 30, 28);
		CategorySymbol style = LinearStyleOf();
		if (style != null) {
			// The linetype name falls back to the style name, and the pattern is looked up by
			// either.
			string ltName = string.IsNullOrEmpty(style.LinearLinetype) ? style.Name : style.LinearLinetype;
			LineArt.Pat pat = LineArt.Find(ltName) ?? LineArt.Find(style.Name);
			var frame = new Border { Background = new SolidColorBrush(dark), BorderBrush = Br("HnEdge"), BorderThickness = new Thickness(1), Height = 180, Margin = new Thickness(6) };
			var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			stack.Children.Add(LineArt.Swatch(pat, 232, 44));
			stack.Children.Add(new TextBlock {
				Text = pat == null ? ltName + " — not in the Linetypes folder" : string.IsNullOrEmpty(pat.Desc) ? pat.Name : pat.Desc,
				FontSize = 10.5, Foreground = Br(pat == null ? "HnAmber" : "HnInk2"), HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0, 8, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
			stack.Children.Add(new TextBlock {
				Text = pat == null ? "" : "model space  ·  " + pat.Name, FontFamily = new FontFamily("Consolas"), FontSize = 9,
				Foreground = Br("HnInk3"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
			frame.Child = stack;
			return frame;
		}
		var canvas = new Canvas { Width = 248, Height = 180, ClipToBounds = true, Background = new SolidColorBrush(dark) };
		double deg = 0, throwDist = 0;
		bool yours = false;
		if (_shown != null) {
			double published = PublishedDeg(_shown);
			double set = 0;
			try {
				set = Db.GetBeamAngle(_shown.Id);
				throwDist = Db.GetBeamThrow(_shown.Id);
			} catch { }
			// The project's angle wins over the published one. yours records which one was used
			// and picks the cone's tint.
			deg = set > 0 ? set : published;
			yours = set > 0;
		}
		double cx = 124, cy = 90;
		// The cone is drawn only in view 2 and only with a positive angle and throw. ConeFit
		// places the apex and the reach to fit the 248 × 180 canvas for that angle.
		if (_pv == 2 && deg > 0 && throwDist > 0) {
			double reach;
			Hn.ConeFit(248, 180, 50, deg, out cx, out cy, out reach);
			Color tint = yours ? (Color)ColorConverter.ConvertFromString("#D3A03F") : (Color)ColorConverter.ConvertFromString("#6C8AA6");
			canvas.Children.Add(new System.Windows.Shapes.Path {
				Data = Hn.ConeGeometry(cx, cy, reach, deg),
				Fill = new SolidColorBrush(Color.FromArgb(44, tint.R, tint.G, tint.B)),
				Stroke = new SolidColorBrush(Color.FromArgb(140, tint.R, tint.G, tint.B)),
				StrokeThickness = 1 });
			var words = new TextBlock { Text = Num(deg) + "°  ·  " + MadeUnits.Words(throwDist) + " throw", FontFamily = new FontFamily("Consolas"), FontSize = 9.5, Foreground = new SolidColorBrush(tint) };
			// The words start 10 px right of the apex but no further than 152 px in. Their top is
			// kept between 4 and 164 px.
			Canvas.SetLeft(words, Math.Min(152, cx + 10));
			Canvas.SetTop(words, Math.Max(4, Math.Min(164, cy - reach * 0.55)));
			canvas.Children.Add(words);
		} else if (_pv == 2 && _shown != null) {
			var none = new TextBlock { Text = deg > 0 ? "no throw set — no cone is drawn" : "no cone drawn", FontSize = 10.5, Foreground = Br("HnAmber") };
			Canvas.SetLeft(none, 12);
			Canvas.SetTop(none, 12);
			canvas.Children.Add(none);
		}
		// The mark is 68 px beside a cone, else min(248, 180) − 44 = 136 px on its own.
		double size = _pv == 2 ? 68 : Math.Min(248.0, 180.0) - 44;
		FrameworkElement mark = null;
		try {
			// The thumbnail comes from the code's own mark, or failing that the card's symbol. The
			// cached thumbnail file is decoded at 512 px.
			string markId = _shown == null ? null : Db.LightMarkOf(_shown.Id);
			string thumb = null;
			if (!string.IsNullOrEmpty(markId)) {
				CategorySymbol sym = SymbolNow(markId);
				if (sym != null) thumb = ThumbnailService.SymbolThumbCached(sym);
			}
			if (string.IsNullOrEmpty(thumb) && _def != null && !string.IsNullOrEmpty(_def.SymbolId)) {
				CategorySymbol sym = SymbolNow(_def.SymbolId);
				if (sym != null) thumb = ThumbnailService.SymbolThumbCached(sym);
			}
			if (!string.IsNullOrEmpty(thumb) && File.Exists(thumb)) {
				var img = new BitmapImage();
				img.BeginInit();
				img.UriSource = new Uri(thumb);
				img.DecodePixelWidth = 512;
				img.CacheOption = BitmapCacheOption.OnLoad;
				img.EndInit();
				img.Freeze();
				mark = new Image { Source = img, Width = size, Height = size, Stretch = Stretch.Uniform };
			}
		} catch (Exception ex) { Fault.Note("LightSheetWindow.PreviewCanvas — the ring stands in", ex); }
		// With no thumbnail, a plain ring 0.36 of the mark size stands in: 24.5 px beside a cone,
		// 49 px alone.
		if (mark == null)
			mark = new System.Windows.Shapes.Ellipse { Width = size * 0.36, Height = size * 0.36, Stroke = Br("HnInk"), StrokeThickness = 1.4 };
		// A dark disc 1.15 times the mark's size sits between the cone and the mark, so the mark
		// reads over the cone.
		if (_pv == 2 && deg > 0 && throwDist > 0) {
			double halo = Math.Max(mark.Width, mark.Height) * 1.15;
			var backing = new System.Windows.Shapes.Ellipse { Width = halo, Height = halo, Fill = new SolidColorBrush(dark), Opacity = 0.82 };
			Canvas.SetLeft(backing, cx - halo / 2);
			Canvas.SetTop(backing, cy - halo / 2);
			canvas.Children.Add(backing);
		}
		// The mark is centred on the cone's apex, or on the canvas centre (124, 90) when there is
		// no cone.
		Canvas.SetLeft(mark, cx - mark.Width / 2);
		Canvas.SetTop(mark, cy - mark.Height / 2);
		canvas.Children.Add(mark);
		var caption = new TextBlock { Text = _pv == 2 ? "model space · cone to scale, mark enlarged to read" : "model space · the mark on its own",
			FontFamily = new FontFamily("Consolas"), FontSize = 9, Foreground = Br("HnInkOff") };
		Canvas.SetLeft(caption, 8);
		Canvas.SetTop(caption, 164);
		canvas.Children.Add(caption);
		return new Border { Background = new SolidColorBrush(dark), BorderBrush = Br("HnEdge"), BorderThickness = new Thickness(1), Height = 180, Margin = new Thickness(6), Child = canvas };
	}

	/// <summary>How many of this code are placed on the project (the bill, else this drawing).</summary>
	int PlacedOf(LightVariant v) {
		try {
			if (_def == null || v == null) return 0;
			List<CountRow> rows = JobCount.BillRows() ?? LiveCount.Rows();
			int n = 0;
			foreach (CountRow row in rows) {
				if (!CountEngine.RowIs(row, _def)) continue;
				string dims = null;
				if (row.Variant == null || !row.Variant.TryGetValue("dimensions", out dims)) dims = null;
				if (!string.IsNullOrEmpty(dims) && string.Equals(dims, v.Code, StringComparison.OrdinalIgnoreCase)) n += row.Qty;
			}
			return n;
		} catch { return 0; }
	}

	/// <summary>How many of this code are placed in this drawing.</summary>
	int PlacedHere(LightVariant v) {
		try {
			if (_def == null || v == null) return 0;
			int n = 0;
			foreach (CountRow row in LiveCount.Rows()) {
				if (!CountEngine.RowIs(row, _def)) continue;
				string dims = null;
				if (row.Variant == null || !row.Variant.TryGetValue("dimensions", out dims)) dims = null;
				if (!string.IsNullOrEmpty(dims) && string.Equals(dims, v.Code, StringComparison.OrdinalIgnoreCase)) n += row.Qty;
			}
			return n;
		} catch { return 0; }
	}

	/// <summary>A notice when this shelf's cones are drawn on a hidden layer.</summary>
	void InThisDrawing() {
		try {
			string layer = BeamLayers.NameFor(_catName);
			BeamLayer found = null;
			foreach (BeamLayer each in BeamLayers.InDrawing()) {
				// Layer names are matched case-insensitively, and the first match wins.
				if (string.Equals(each.Name, layer, StringComparison.OrdinalIgnoreCase)) { found = each; break; }
			}
			if (found == null || !found.Hidden || found.Fittings <= 0) return;
			string how = found.Frozen ? "frozen" : "turned off";
			var panel = new StackPanel();
			panel.Children.Add(Hn.Warn(this, "The cones are drawn, but you cannot see them — their layer " + layer + " is " + how + ".", "amber",
				new[] { "Make the cones visible" }, i => {
					string note;
					BeamLayers.SetHidden(new[] { layer }, false, out note);
					Rebuild();
				}));
			LeftBox("The cones", null, panel, null);
		} catch (Exception ex) { Fault.Note("LightSheetWindow.InThisDrawing — the layer notice is not shown", ex); }
	}

	/// <summary>
	/// Wraps a child and an optional hint in a foldable group in the left column. The group is
	/// keyed by its title so its fold state survives rebuilds.
	/// </summary>
	void LeftBox(string title, string count, UIElement child, string hint) {
		var panel = new StackPanel();
		if (child != null) panel.Children.Add(child);
		if (!string.IsNullOrEmpty(hint))
			panel.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = Br("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 7, 8, 8) });
		string key = title;
		LeftCol.Children.Add(Hn.Group(this, title, count, null, panel, false, _folded.Contains(key), shut => {
			if (shut) _folded.Add(key); else _folded.Remove(key);
		}));
	}

	/// <summary>
	/// Rebuilds the toolbar buttons and the article and schedule chips for the code shown.
	/// </summary>
	void Toolbar() {
		ToolBtns.Children.Clear();
		int placed = PlacedCount();
		int carried = 0;
		// carried sums placed fittings over every code. A card with no codes uses PlacedCount
		// instead, which counts the card as a whole.
		foreach (LightVariant v in _vars) carried += PlacedOf(v);
		if (_vars.Count == 0) carried = placed;
		// Delete gets a refusal text only when carried is above 0.
		if (!_codeOnly)
			ToolBtns.Children.Add(Hn.ToolBtn(this, "Delete", null,
				carried > 0 ? "Cannot delete — " + carried.ToString() + " fitting(s) in this drawing still carry this card, across " + _vars.Count.ToString() + " code(s). Remove them first." : null,
				DeleteCard));
		bool jobCopy = false;
		try { jobCopy = _def != null && Db.IsJobCopy(_def.Id); } catch { }
		// Show in the Library is offered only on a library card, not on a project copy.
		if (!_codeOnly && !jobCopy)
			ToolBtns.Children.Add(Hn.ToolBtn(this, "Show in the Library", null,
				ShowInLibraryRequested == null ? "Opened outside the palette, which owns the library page." : null,
				() => { if (ShowInLibraryRequested != null) ShowInLibraryRequested(_def); }));
		// The chips are filled here, but FrameHead runs next in Rebuild and collapses both.
		ArtChip.Visibility = _shown != null && !string.IsNullOrEmpty(_shown.Code) ? Visibility.Visible : Visibility.Collapsed;
		ArtChipText.Text = _shown != null ? _shown.Code ?? "" : "";
		ArtChip.ToolTip = "The manufacturer's article number — theirs. What you put on a purchase order.";
		CodeChip.Text = _shown == null ? "" : ScheduleCodeOf(_shown);
		CodeChip.ToolTip = "The schedule code — ours. What the tag on the drawing says and what the schedule row is called.";
	}

	/// <summary>
	/// Confirms, then deletes every code of the card and the card itself. The owner is told only
	/// after a successful delete, and the card then closes.
	/// </summary>
	void DeleteCard() {
		if (_def == null) return;
		string codes = _vars.Count == 0 ? "· no product codes"
			: "· all " + _vars.Count.ToString() + " product code(s) (" + (_vars[0].Code ?? "?") + (_vars.Count > 1 ? " … " + (_vars[_vars.Count - 1].Code ?? "?") : "") + ")";
		if (!Ask.Act(this, "Delete the Card", "Delete " + _def.Name + " and everything under it?",
			codes + "\n· their specifications, their marks and their beam settings\n· the card, its photo and its documents\n\nNothing in the drawing changes — nothing placed carries this card.",
			"Delete " + _def.Name, "Keep It", "Ctrl+Z will not bring it back: this is a library change, not a drawing one.")) return;
		try {
			// The codes are deleted before the card that owns them.
			Db.DeleteLightVariantsFor(_def.Id);
			string said = Db.DeleteBlock(_def.Id);
			// A non-empty reply from DeleteBlock is shown as information; the delete still counts
			// as done.
			if (!string.IsNullOrEmpty(said))
				MessageBox.Show(this, said, "Delete card", MessageBoxButton.OK, MessageBoxImage.Asterisk);
		} catch (Exception ex) {
			Fault.Note("LightSheetWindow.DeleteCard — nothing was deleted", ex);
			MessageBox.Show(this, "Could not delete that — " + ex.Message, "Delete card", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			// On a failure the owner is not told and the card stays open.
			return;
		}
		if (CardDeleted != null) {
			try { CardDeleted(_def); }
			catch (Exception ex) { Fault.Note("LightSheetWindow.CardDeleted", ex); }
		}
		Close();
	}

	/// <summary>The project's schedule code for a code of this fitting, "—" when none.</summary>
	string ScheduleCodeOf(LightVariant v) {
		if (v == null || _def == null) return "—";
		try {
			if (!_codeCtxTried) {
				_codeCtxTried = true;
				_codeCtx = CalloutPlacer.LoadCodeCtx();
			}
			if (_codeCtx == null) return "—";
			string key = CountEngine.LightVariantKey(v);
			string code = CalloutPlacer.ResolveJobCodeExact(_codeCtx, _def.Id, key);
			return string.IsNullOrEmpty(code) ? "—" : code;
		} catch (Exception ex) {
			Fault.Note("LightSheetWindow.ScheduleCodeOf — the schedule column reads as unknown", ex);
			return "—";
		}
	}

	/// <summary>
	/// Redraws the whole card from the fields. The order matters: Body is cleared and _gc reset
	/// before any group is added, the placed fitting's group goes above the right column, and
	/// FrameFoot runs after Foot so its words replace Foot's unless an action has just written the
	/// foot line.
	/// </summary>
	void Rebuild() {
		Body.Children.Clear();
		_gc = null;
		Toolbar();
		FrameHead();
		FramedLeft();
		ThisOneFirst();
		FramedRight();
		if (!_codeOnly) OtherCodes();
		Foot();
		FrameFoot();
	}

	/// <summary>
	/// Null for a missing, zero or negative size, so the row reads as empty; otherwise the size in
	/// the project's units.
	/// </summary>
	static string Mm(double? mm) {
		if (!mm.HasValue || mm.Value <= 0) return null;
		return MadeUnits.Said(mm.Value);
	}

	/// <summary>The code's catalogue facts: the product code, the light it makes and its body,
	/// grey where every code of the family shares the value.</summary>
	void Article() {
		if (_shown == null) {
			Dictionary<string, string> props = null;
			try { props = PropsNow(_def == null ? null : _def.Id); } catch { }
			// Reads one trimmed card property, or "" when the property or the whole map is
			// missing.
			Func<string, string> prop = k => {
				string x;
				return props != null && props.TryGetValue(k, out x) && x != null ? x.Trim() : "";
			};
			Cap("The Product Code", "from the catalogue", null);
			Grid codeRows = Table();
			Row(codeRows, "Product code", "— (the fitting is its own product code)", true);
			Row(codeRows, "Description", _def == null ? "" : _def.Description, false);
			if (_def != null) {
				string brand = LightRef.BrandFamily(_def, props);
				Row(codeRows, "Fitting", _def.Name + (brand.Length > 0 ? "  ·  " + brand : ""), true);
			}
			Add(codeRows);
			Cap("The Light It Makes", "from its own card", null);
			Grid lightRows = Table();
			Row(lightRows, "Type", prop("light_type"), true);
			Row(lightRows, "Wattage", prop("wattage"), false);
			Row(lightRows, "Colour temp", prop("colour_temp"), false);
			// Linear shelves get no beam-angle row.
			if (!IsLinearCategory()) Row(lightRows, "Beam angle", prop("beam_angle"), false);
			Add(lightRows);
			Cap("The Body", null, null);
			Grid bodyRows = Table();
			Row(bodyRows, "IP rating", prop("ip_rating"), true);
			Row(bodyRows, "IK rating", prop("ik_rating"), true);
			Row(bodyRows, "Mounting", prop("mounting"), true);
			Row(bodyRows, "Mounted at  ·  m", prop("mount_height"), true);
			Add(bodyRows);
			Say("It comes one way, so the fitting IS the article — these are its own card's values, not a catalogue's. Add product codes on its card if the maker lists optics or wattages.");
			OwnGroup();
			return;
		}
		Cap("The Product Code", "from the catalogue", null);
		Grid head = Table();
		Row(head, "Product code", _shown.Code, false);
		Row(head, "Description", _shown.Label, Shared(v => v.Label));
		if (_def != null) {
			Dictionary<string, string> props = null;
			try { props = PropsNow(_def.Id); } catch { }
			string brand = LightRef.BrandFamily(_def, props);
			Row(head, "Fitting", _def.Name + (brand.Length > 0 ? "  ·  " + brand : ""), true);
		}
		Add(head);
		// Each fact pairs its label with a reader of one code, so one list drives both the rows
		// and the Shared check.
		var light = new List<Fact> {
			new Fact("Wattage", v => v.Wattage),
			new Fact("Lumen", v => v.Lumen),
			new Fact("Colour temp", v => v.Cct),
			new Fact("CRI", v => v.Cri),
		};
		if (!IsLinearCategory()) light.Add(new Fact("Beam angle", v => v.Beam));
		var body = new List<Fact> {
			new Fact("IP rating", v => v.Ip),
			new Fact("IK rating", v => v.Ik),
			new Fact("Mounting", v => v.Mounting),
			new Fact("Height", v => Mm(v.HeightMm)),
			new Fact("Dimensions", v => v.Dims),
			new Fact("Materials", v => v.Materials),
			new Fact("Finish", v => v.Finish),
			new Fact("Notes", v => v.Notes),
		};
		// Counts the filled facts of the code shown and how many of them vary across the family.
		// For example, five filled facts of which two vary give "2 of 5 differ".
		int filled = 0, differ = 0;
		foreach (Fact f in light.Concat(body)) {
			if (string.IsNullOrEmpty(f.Value(_shown))) continue;
			filled++;
			if (!Shared(f.Value)) differ++;
		}
		Cap("The Light It Makes", _vars.Count > 1 ? differ.ToString() + " of " + filled.ToString() + " differ" : "from the catalogue", null);
		Grid lightGrid = Table();
		foreach (Fact f in light) Row(lightGrid, f.Key, f.Value(_shown), Shared(f.Value));
		Add(lightGrid);
		Cap("The Body", null, null);
		Grid bodyGrid = Table();
		foreach (Fact f in body) Row(bodyGrid, f.Key, f.Value(_shown), Shared(f.Value));
		Add(bodyGrid);
		if (_vars.Count > 1) {
			TextBlock hint = Hn.Hint(this, "Grey = the same on all " + _vars.Count.ToString() + " codes.");
			hint.ToolTip = "White, bold rows are what make " + CodeName() + " itself; the grey ones are facts about the product, identical across the family. IP · IK · Mounting are here now: they are the article's, read from the maker's own file, and the fitting's card no longer keeps a second copy.";
			Add(hint);
		}
		OwnGroup();
	}

	/// <summary>How It Draws: a run's line style, or the code's mark with adopt, change and
	/// clear.</summary>
	void Mark() {
		Cap("How It Draws", "Saves as You Choose", null);
		try {
			CategorySymbol style = LinearStyleOf();
			if (style != null) {
				var row = new DockPanel { LastChildFill = true };
				if (ChangeLineStyleRequested != null) {
					Button change = MarkBtn("Change…", () => {
						string picked = ChangeLineStyleRequested(_def);
						if (string.IsNullOrEmpty(picked)) return;
						// LastRunsRestyled is read after the picker returns, so it reports the
						// runs that pick restyled.
						int runs = SuitePalette.LastRunsRestyled;
						Did("Line style changed to " + picked + " · " + (runs > 0 ? runs.ToString() + (runs == 1 ? " run restyled" : " runs restyled") : "no run in this drawing to restyle"));
						Rebuild();
					});
					DockPanel.SetDock(change, Dock.Right);
					row.Children.Add(change);
				}
				row.Children.Add(TwoLine("LED Run · " + style.Name + "  (" + style.LinearLinetype + " · scale " + style.LinearLtScale.ToString("0.###") + ")", Br("HnInk"),
					"The item's line style — " + (_def == null ? "this item" : _def.Name) + " · every code. Changing it restyles every placed run."));
				Add(Panel(row));
				return;
			}
			// A linear shelf with no style yet. The style is asked for on the first run placed.
			if (IsLinearCategory()) {
				var row = new DockPanel { LastChildFill = true };
				if (ChangeLineStyleRequested != null) {
					Button choose = MarkBtn("Choose…", () => {
						string picked = ChangeLineStyleRequested(_def);
						if (string.IsNullOrEmpty(picked)) return;
						Did("Line style set to " + picked + " · every code of " + (_def == null ? "this item" : _def.Name));
						Rebuild();
					});
					DockPanel.SetDock(choose, Dock.Right);
					row.Children.Add(choose);
				}
				row.Children.Add(new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
					Foreground = new SolidColorBrush(Color.FromRgb(211, 160, 63)), Text = "No line style yet — asked on the first run." });
				Add(Panel(row));
				return;
			}
		} catch (Exception ex) { Fault.Note("LightSheetWindow.Mark(linear) — the block row stands in", ex); }
		// The point-mark row. name is the code's own mark; categoryName is the card's symbol,
		// preferring the live item's SymbolId over the definition's.
		string name = null, thumb = null, categoryName = null;
		try {
			if (_shown != null) {
				string markId = Db.LightMarkOf(_shown.Id);
				if (!string.IsNullOrEmpty(markId)) {
					CategorySymbol sym = SymbolNow(markId);
					if (sym != null) { name = sym.Name; thumb = sym.ThumbPath; }
				}
			}
			BlockDef live = _def == null ? null : LiveNow(_def.Id);
			string sid = live != null && !string.IsNullOrEmpty(live.SymbolId) ? live.SymbolId : _def == null ? null : _def.SymbolId;
			if (!string.IsNullOrEmpty(sid)) {
				CategorySymbol sym = SymbolNow(sid);
				if (sym != null) {
					categoryName = sym.Name;
					// With no code shown, the card's symbol is shown as the mark itself.
					if (_shown == null && name == null) { name = sym.Name; thumb = sym.ThumbPath; }
				}
			}
		} catch (Exception ex) { Fault.Note("LightSheetWindow.Mark — the row reads as unallocated", ex); }
		var line = new DockPanel { LastChildFill = true };
		if (!string.IsNullOrEmpty(thumb) && File.Exists(thumb)) {
			try {
				var img = new BitmapImage();
				img.BeginInit();
				img.UriSource = new Uri(thumb);
				img.DecodePixelWidth = 96;
				img.CacheOption = BitmapCacheOption.OnLoad;
				img.EndInit();
				img.Freeze();
				var frame = new Border { Width = 48, Height = 48, Background = new SolidColorBrush(Color.FromRgb(27, 30, 28)), CornerRadius = new CornerRadius(4),
					Margin = new Thickness(0, 0, 10, 0), Child = new Image { Source = img, Stretch = Stretch.Uniform, Margin = new Thickness(4) } };
				DockPanel.SetDock(frame, Dock.Left);
				line.Children.Add(frame);
			} catch { }
		}
		string wornId = null;
		string wornName = null;
		int worn = 0;
		// Only when the code has no recorded mark are the drawings asked what they already wear.
		// An id that does not resolve to a symbol is dropped, so Adopt is not offered.
		if (name == null && _shown != null && MarkWornRequested != null) {
			try {
				Tuple<string, int> wearing = MarkWornRequested(_def, _shown);
				if (wearing != null && !string.IsNullOrEmpty(wearing.Item1)) {
					wornId = wearing.Item1;
					worn = wearing.Item2;
					CategorySymbol sym = SymbolNow(wornId);
					if (sym != null) { wornName = sym.Name; thumb = sym.ThumbPath; }
					else wornId = null;
				}
			} catch (Exception ex) { Fault.Note("LightSheetWindow — the drawings were not asked what this code wears", ex); }
		}
		var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		if (_shown != null) {
			// Adopt records the worn mark as the code's own, redraws the placed fittings and
			// rebuilds.
			if (wornId != null) {
				buttons.Children.Add(MarkBtn("Adopt", () => {
					Db.SetVariantMark(_shown.Id, wornId);
					Redraw(_shown.Id, "Mark adopted from the drawing" + (wornName != null ? " (" + wornName + ")" : ""));
					Rebuild();
				}));
			}
			if (PickMarkRequested != null) {
				// Choose/Change saves the picked symbol for this code only. AnnounceReach runs
				// after the rebuild so it reports against the updated card.
				buttons.Children.Add(MarkBtn(name == null ? "Choose…" : "Change…", () => {
					string picked = PickMarkRequested(_def, _shown.Id);
					if (string.IsNullOrEmpty(picked)) return;
					Db.SetVariantMark(_shown.Id, picked);
					Redraw(_shown.Id, "Mark changed to " + SymName(picked));
					Rebuild();
					DrawGuard.AnnounceReach(this, "The mark", _def.Id, _def.Name, _def.Name + " · " + _shown.Code, DrawGuard.LightCode(_shown.Code));
				}));
			}
			if (name != null) {
				buttons.Children.Add(MarkBtn("✕ clear", () => {
					// RefuseClear can veto clearing the mark, in which case nothing is saved.
					if (DrawGuard.RefuseClear(this, "the mark", _def.Name, _def.Name + " · " + _shown.Code, DrawGuard.LightCode(_shown.Code))) return;
					Db.SetVariantMark(_shown.Id, "");
					Redraw(_shown.Id, "Mark cleared — asked again on the next placement");
					Rebuild();
				}));
			}
		} else if (ChangeSymbolRequested != null) {
			buttons.Children.Add(MarkBtn(name == null ? "Choose…" : "Change…", () => {
				string picked = ChangeSymbolRequested(_def);
				if (string.IsNullOrEmpty(picked)) return;
				Redraw(null, "Mark changed to " + SymName(picked));
				Rebuild();
				DrawGuard.AnnounceReach(this, "The mark", _def.Id, _def.Name, _def.Name, null);
			}));
		}
		if (buttons.Children.Count > 0) {
			buttons.Margin = new Thickness(10, 0, 0, 0);
			DockPanel.SetDock(buttons, Dock.Right);
			line.Children.Add(buttons);
		}
		// The title falls back from the code's mark to the worn mark to an amber "no mark" line;
		// the subtitle explains whichever of those cases applies.
		line.Children.Add(TwoLine(
			name ?? wornName ?? (_shown == null ? "Not allocated yet" : CodeName() + " has no mark yet"),
			name == null ? Br("HnAmber") : Br("HnInk"),
			name != null ? CodeName() + "'s own mark — every code carries its own, and changing it re-draws the placed ones."
			: wornName != null ? "Already drawn this way " + worn.ToString() + "× on this project, but the project has no record of it — adopt it and " + CodeName() + " keeps it from here."
			: categoryName != null ? "Asked on its first placement, preselected on \"" + categoryName + "\"."
			: "Asked once, on its first placement."));
		Add(Panel(line));
	}

	/// <summary>
	/// A title line and an optional smaller, grey, wrapped line under it.
	/// </summary>
	StackPanel TwoLine(string title, Brush titleFg, string sub) {
		var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		stack.Children.Add(new TextBlock { Text = title, FontSize = 12.5, Foreground = titleFg, TextWrapping = TextWrapping.Wrap });
		if (!string.IsNullOrEmpty(sub))
			stack.Children.Add(new TextBlock { Text = sub, FontSize = 10.5, Foreground = Br("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
		return stack;
	}

	/// <summary>Says what changed, then asks the owner to redraw the placed fittings.</summary>
	void Redraw(string variantId, string what) {
		Did(what);
		try {
			Action<BlockDef, string, Action<int>> redraw = MarkRedraw;
			if (redraw != null)
				redraw(_def, variantId, n => {
					if (n <= 0) return;
					Did(what + " · " + n.ToString() + (n == 1 ? " placed fitting redrawn" : " placed fittings redrawn"));
				});
		} catch (Exception ex) { Fault.Note("LightSheetWindow.Redraw — the placed marks kept their shape; re-pick to retry", ex); }
	}

	/// <summary>
	/// The symbol's name from the project first, then the library; otherwise the words "the new
	/// mark".
	/// </summary>
	static string SymName(string sid) {
		try {
			CategorySymbol sym = !string.IsNullOrEmpty(sid) ? Db.GetCategorySymbol(sid) ?? Db.Library.Symbol(sid) : null;
			return sym == null || string.IsNullOrEmpty(sym.Name) ? "the new mark" : sym.Name;
		} catch { return "the new mark"; }
	}

	/// <summary>
	/// True when the shelf's name contains "linear" in any case, such as "Linear LED".
	/// </summary>
	bool IsLinearCategory() {
		return (_catName ?? "").IndexOf("linear", StringComparison.OrdinalIgnoreCase) >= 0;
	}

	/// <summary>The fitting's linear line style, null when it draws as a point.</summary>
	CategorySymbol LinearStyleOf() {
		try {
			BlockDef live = _def == null ? null : LiveNow(_def.Id);
			string sid = live != null && !string.IsNullOrEmpty(live.SymbolId) ? live.SymbolId : _def == null ? null : _def.SymbolId;
			if (string.IsNullOrEmpty(sid)) return null;
			CategorySymbol sym = SymbolNow(sid);
			return sym != null && sym.IsLinear ? sym : null;
		} catch { return null; }
	}

	/// <summary>
	/// A theme button whose action's exceptions are noted rather than thrown out of the click
	/// handler.
	/// </summary>
	Button MarkBtn(string label, Action act) {
		var btn = new Button { Content = label, Style = (Style)FindResource("LsBtn"), Margin = new Thickness(6, 0, 0, 0) };
		btn.Click += (s, e) => {
			try { act(); }
			catch (Exception ex) { Fault.Note("LightSheetWindow.MarkBtn", ex); }
		};
		return btn;
	}

	/// <summary>The code's beam: its cone, what the angle is, and the cells to change it.</summary>
	void Beam() {
		if (LinearStyleOf() != null) return;
		string layer = BeamLayers.NameFor(_catName);
		if (_shown == null) {
			Say("No article code, so nothing to read a beam angle from.");
			return;
		}
		double published = PublishedDeg(_shown);
		double yours = 0, throwDist = 0;
		bool asked = false;
		try {
			yours = Db.GetBeamAngle(_shown.Id);
			throwDist = Db.GetBeamThrow(_shown.Id);
			asked = Db.BeamAngleAsked(_shown.Id);
		} catch (Exception ex) {
			Fault.Note("LightSheetWindow.Beam — the project's beam settings could not be read; the sheet shows the published figure only", ex);
		}
		// For example, published 36, yours 0 and throw 1500 give deg 36, drawn. The same angle
		// with throw 0 but asked gives declined. Throw 0 without asked gives "no throw set".
		double deg = yours > 0 ? yours : published;
		bool drawn = deg > 0 && throwDist > 0;
		bool declined = asked && !drawn;
		var row = new DockPanel { LastChildFill = true };
		var icon = new Canvas { Width = 44, Height = 44, Margin = new Thickness(0, 0, 10, 0) };
		if (drawn) {
			double cx, cy, reach;
			// The 44 px icon uses the same ConeFit and tint rule as the big preview.
			Hn.ConeFit(44, 44, 3, deg, out cx, out cy, out reach);
			Color tint = yours > 0 ? (Color)ColorConverter.ConvertFromString("#D3A03F") : (Color)ColorConverter.ConvertFromString("#6C8AA6");
			icon.Children.Add(new System.Windows.Shapes.Path {
				Data = Hn.ConeGeometry(cx, cy, reach, deg),
				Fill = new SolidColorBrush(Color.FromArgb(51, tint.R, tint.G, tint.B)),
				Stroke = new SolidColorBrush(Color.FromArgb(153, tint.R, tint.G, tint.B)),
				StrokeThickness = 1 });
		}
		DockPanel.SetDock(icon, Dock.Left);
		row.Children.Add(icon);
		string title, sub;
		Brush fg;
		if (drawn) {
			title = Num(deg) + "°  ·  Throw " + MadeUnits.Words(throwDist);
			fg = yours > 0 ? Br("HnAmber") : Br("HnInk");
			sub = yours > 0 ? "Your effect, not a published figure" + (published > 0 ? " (the catalogue says " + Num(published) + "°)" : "") : "The maker's beam angle";
		} else if (declined) {
			title = "No Cone";
			fg = Br("HnInk2");
			sub = "You chose to draw none on this project";
		} else if (deg > 0) {
			title = Num(deg) + "° — no throw set";
			fg = Br("HnAmber");
			sub = "The angle alone does not say how far, so no cone is drawn";
		} else {
			title = "No Cone";
			fg = Br("HnAmber");
			sub = "This article publishes no beam angle — usually right for a fitting like this";
		}
		// Every state also names the shelf's cone layer, so the user knows what to freeze to hide
		// the cones.
		sub = sub + "  ·  cones on " + layer + " (freeze it in Layer Properties to hide them)";
		StackPanel words = TwoLine(title, fg, sub);
		words.ToolTip = "Cones for " + (string.IsNullOrEmpty(_catName) ? "this category" : _catName) + " land on " + layer + " — freeze it in Layer Properties and this category's cones vanish with every other kind still showing.";
		row.Children.Add(words);
		var stack = new StackPanel();
		stack.Children.Add(row);
		stack.Children.Add(BeamCells(published, deg, throwDist));
		Add(Panel(stack));
	}

	/// <summary>The spread and throw cells, the No Cone button and the angle presets. A save
	/// keeps the cone on the project and re-bakes the placed fittings of this code.</summary>
	UIElement BeamCells(double published, double deg, double thrown) {
		double seedDeg = 0, seedThrow = 0;
		// The shelf's seed angle and throw fill empty cells. A failed read leaves both at 0, so
		// the cells stay blank.
		try { BeamLayers.SeedFor(_catName, out seedDeg, out seedThrow); }
		catch (Exception ex) { Fault.Note("LightSheetWindow.BeamCells — the seeds are blank", ex); }
		// Cells show up to two decimals and stay blank for zero.
		Func<double, TextBox> cell = val => Hn.Number(new TextBox { Text = val > 0 ? Num(val) : "", FontSize = 11.5, Width = 48, Margin = new Thickness(5, 0, 3, 0), VerticalContentAlignment = VerticalAlignment.Center });
		TextBox degBox = cell(deg > 0 ? deg : seedDeg);
		TextBox thrBox = cell(0);
		double thrShown = thrown > 0 ? thrown : seedThrow;
		thrBox.Text = thrShown > 0 ? MadeUnits.Box(thrShown) : "";
		// The starting texts let Escape restore the cells and let focus loss tell whether anything
		// changed.
		string degWas = degBox.Text;
		string thrWas = thrBox.Text;
		degBox.ToolTip = published > 0
			? "The catalogue publishes " + Num(published) + "°. A different number here is YOUR effect on this project — the catalogue row is never touched."
			: "This article publishes no angle, so this number is yours. Seeded from what that kind of fitting throws.";
		thrBox.ToolTip = "How far the cone reaches, in the project's unit (" + MadeUnits.Word() + "). Any unit may be typed: 0.8 m, 800 mm, 80 cm.";
		// Guards against a second save from these cells once one has begun, including one from the
		// focus loss during the rebuild.
		bool saving = false;
		// declined saves zeros and skips the checks; presetDeg above 0 replaces the typed spread.
		Action<bool, double> save = (declined, presetDeg) => {
			if (saving) return;
			try {
				double spread = 0, reach = 0;
				if (!declined) {
					if (presetDeg > 0) spread = presetDeg;
					else double.TryParse((degBox.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out spread);
					// The throw may be typed in any unit MadeUnits understands.
					MadeUnits.Parse((thrBox.Text ?? "").Trim(), out reach);
					// A spread above 0 and up to 360 is accepted; anything else changes nothing
					// and says so in the foot.
					if (spread <= 0 || spread > 360) {
						Did("Spread needs a number from 1 to 360 — nothing changed.");
						return;
					}
					if (reach <= 0) {
						Did("Throw needs a number greater than zero — nothing changed.");
						return;
					}
				}
				saving = true;
				// The snapshot is taken before KeepBeam and finished after it, then passed on to
				// the re-bake.
				BeamUndo.Snap snap = BeamUndo.Take(_shown.Id);
				KeepBeam(_shown.Id, published, spread, reach, declined);
				BeamUndo.Finish(snap);
				// After a save the card opens on the plan with its cone.
				_pv = 2;
				string what = declined ? "Cone removed" : "Cone changed to " + Num(spread) + "° · throw " + MadeUnits.Words(reach);
				Did(what);
				Rebuild();
				// The id, layer and code are copied into locals because the rebuild and later
				// clicks can change _shown before the command runs.
				string vid = _shown.Id;
				string layer = BeamLayers.NameFor(_catName);
				string code = _shown.Code;
				ActCommands.Run("LSLIGHTBEAMS", () => {
					int rebaked = LightPlacer.RetrofitBeams(vid, spread, reach, layer, snap);
					// The command may finish after the card has closed; it then reports nothing.
					if (!IsVisible) return;
					Did(rebaked > 0 ? what + " · " + rebaked.ToString() + (rebaked == 1 ? " fitting re-baked" : " fittings re-baked") : what + " · no placed fitting in this drawing wears " + code);
				});
			} catch (Exception ex) {
				Fault.Note("LightSheetWindow.BeamCells — nothing was saved", ex);
				Did("Could not save the cone — " + ex.Message);
			}
		};
		var panel = new WrapPanel { Margin = new Thickness(54, 6, 0, 2) };
		var cells = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
		cells.Children.Add(Hn.Label(this, "Spread"));
		cells.Children.Add(degBox);
		cells.Children.Add(Hn.Label(this, "°"));
		TextBlock throwLabel = Hn.Label(this, "Throw");
		throwLabel.Margin = new Thickness(12, 0, 0, 0);
		cells.Children.Add(throwLabel);
		cells.Children.Add(thrBox);
		cells.Children.Add(Hn.Label(this, MadeUnits.Word()));
		Button noCone = Hn.BtnSmall(this, "No Cone", () => save(true, 0));
		noCone.Margin = new Thickness(10, 0, 0, 0);
		noCone.MinWidth = 0;
		noCone.Padding = new Thickness(7, 0, 7, 0);
		noCone.ToolTip = "Draw no cone for this code on this project — and stop asking. The catalogue figure is not touched.";
		cells.Children.Add(noCone);
		try {
			// The placed fittings of this code across the project's drawings, summed from each
			// file's rounded Qty, feed the follow-up words. A failure leaves the words out.
			int placed = 0;
			if (_def != null && _shown != null) {
				string vk = CountEngine.LightVariantKey(_shown);
				foreach (JobCount.PlacedFile file in JobCount.WherePlaced(_def.Name, _def.Id, k => string.Equals(k ?? "", vk, StringComparison.OrdinalIgnoreCase)))
					if (file != null) placed += (int)Math.Round(file.Qty);
			}
			TextBlock follow = Hn.Label(this, TypeFollow.ConeEnterWord(placed));
			follow.Margin = new Thickness(10, 0, 0, 0);
			follow.ToolTip = "The fittings of this code drawn in the project follow the cone: this drawing at once (one Ctrl+Z), a closed one when it opens (Automatic Fixes ▸ Pieces Follow Their Size).";
			cells.Children.Add(follow);
		} catch (Exception ex) { Fault.Note("LightSheetWindow — the fittings the cone redraws were not counted", ex); }
		panel.Children.Add(cells);
		var presets = new StackPanel { Orientation = Orientation.Horizontal };
		var angles = new List<KeyValuePair<string, double>> {
			new KeyValuePair<string, double>("360° All Round", 360),
			new KeyValuePair<string, double>("180° Wash", 180),
			new KeyValuePair<string, double>("120°", 120),
			new KeyValuePair<string, double>("60°", 60),
			new KeyValuePair<string, double>("30° Spot", 30),
		};
		// The published angle joins the presets when there is one.
		if (published > 0) angles.Add(new KeyValuePair<string, double>(Num(published) + "° Published", published));
		foreach (KeyValuePair<string, double> angle in angles) {
			// Copied into a local so each preset's click saves its own angle.
			double presetDeg = angle.Value;
			Button preset = Hn.BtnSmall(this, angle.Key, () => save(false, presetDeg));
			preset.MinWidth = 0;
			preset.Padding = new Thickness(7, 0, 7, 0);
			preset.Margin = new Thickness(0, 0, 4, 0);
			presets.Children.Add(preset);
		}
		panel.Children.Add(presets);
		foreach (TextBox box in new[] { degBox, thrBox }) {
			box.KeyDown += (s, e) => {
				// Enter saves and remembers which cell to refocus after the rebuild.
				if (e.Key == Key.Return) {
					_focusCell = ReferenceEquals(box, degBox) ? "deg" : "thr";
					save(false, 0);
					e.Handled = true;
					return;
				}
				// Escape puts both cells back as they were built.
				if (e.Key == Key.Escape) {
					degBox.Text = degWas;
					thrBox.Text = thrWas;
					e.Handled = true;
				}
			};
			box.LostKeyboardFocus += (s, e) => {
				// Leaving a cell saves only if either text changed. The refocus target is the cell
				// focus moved to, when it is one of these two.
				if (saving) return;
				if (degBox.Text == degWas && thrBox.Text == thrWas) return;
				_focusCell = ReferenceEquals(e.NewFocus, degBox) ? "deg" : ReferenceEquals(e.NewFocus, thrBox) ? "thr" : null;
				save(false, 0);
			};
		}
		// The remembered cell is focused once its rebuilt box has loaded. The field is cleared
		// first so the focus happens only once.
		if (_focusCell != null) {
			TextBox want = _focusCell == "deg" ? degBox : thrBox;
			_focusCell = null;
			want.Loaded += (s, e) => {
				want.Focus();
				want.SelectAll();
			};
		}
		return panel;
	}

	/// <summary>Keeps a code's cone on the project: declined draws none; an angle equal to the
	/// published one is stored as "not yours".</summary>
	internal static void KeepBeam(string variantId, double publishedDeg, double degrees, double throwDist, bool declined) {
		// An empty variant id stores nothing.
		if (string.IsNullOrEmpty(variantId)) return;
		if (declined) {
			Db.MarkBeamAngleAsked(variantId);
			Db.SetBeamAngle(variantId, 0);
			Db.SetBeamThrow(variantId, 0);
			return;
		}
		if (publishedDeg <= 0) {
			Db.MarkBeamAngleAsked(variantId);
			Db.SetBeamAngle(variantId, degrees);
		} else if (Math.Abs(degrees - publishedDeg) > 0.001) {
			Db.SetBeamAngle(variantId, degrees);
		} else {
			Db.SetBeamAngle(variantId, 0);
		}
		Db.SetBeamThrow(variantId, throwDist);
	}

	/// <summary>The first number in the code's published beam, 0 when none or out of range.</summary>
	static double PublishedDeg(LightVariant v) {
		if (v == null || string.IsNullOrEmpty(v.Beam)) return 0;
		Match m = Regex.Match(v.Beam, "[0-9]+(\\.[0-9]+)?");
		double deg;
		if (!m.Success || !double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out deg)) return 0;
		if (!(deg > 0) || !(deg <= 360)) return 0;
		return deg;
	}

	/// <summary>
	/// The pixel width of a star column: the room left after the fixed columns (at least 120 px)
	/// shared by star weight. For example, with a Body 700 px wide and 340 px fixed, room is 356,
	/// and Description at weight 1.1 of 2.4 gets about 163 px. With no star columns it returns 90.
	/// </summary>
	double ActualColWidth(int i, Hn.Col[] cols) {
		double fixedWidth = 0, stars = 0;
		foreach (Hn.Col col in cols) {
			if (col.Star > 0) stars += col.Star;
			else fixedWidth += col.Width;
		}
		double room = Math.Max(120, Body.ActualWidth - fixedWidth - 4);
		if (!(stars <= 0)) return room * (cols[i].Star / stars);
		return 90;
	}

	/// <summary>
	/// True when the code matches each set filter exactly, case included. A null field counts as
	/// "".
	/// </summary>
	bool Passes(LightVariant v) {
		if (_filtOptic != null && (v.Label ?? "") != _filtOptic) return false;
		if (_filtCct != null && (v.Cct ?? "") != _filtCct) return false;
		if (_filtFin != null && (v.Finish ?? "") != _filtFin) return false;
		return true;
	}

	/// <summary>
	/// The distinct non-empty values of one field across all codes, in first-seen order and
	/// case-sensitive.
	/// </summary>
	List<string> AxisValues(Func<LightVariant, string> read) {
		var values = new List<string>();
		foreach (LightVariant v in _vars) {
			string value = read(v) ?? "";
			if (value.Length > 0 && !values.Contains(value)) values.Add(value);
		}
		return values;
	}

	/// <summary>The family's other codes: filter pills, a resizable list with edit and remove,
	/// a row to add a code, and the schedule row of the code shown.</summary>
	void OtherCodes() {
		// Nothing to list when there is no code shown and no codes.
		if (_shown == null && _vars.Count == 0) return;
		Dictionary<string, Problem> deltas = DeltaByCode();
		int deltaCount = 0;
		Problem worst = null;
		foreach (LightVariant v in _vars) {
			Problem p;
			if (v.Code != null && deltas.TryGetValue(v.Code, out p)) {
				deltaCount++;
				// A lower rank is the worse finding. The group's chip shows the worst finding
				// across the codes.
				if (worst == null || DeltaFamily.Rank(p.Family) < DeltaFamily.Rank(worst.Family)) worst = p;
			}
		}
		Cap("Products", _vars.Count.ToString() + (deltaCount > 0 ? " · " + deltaCount.ToString() + " Δ" : ""), deltaCount > 0 ? "bad" : null,
			worst == null ? null : DeltaChip.Make(worst, OpenHealth));
		var pillBar = new WrapPanel { Margin = new Thickness(8, 6, 8, 2) };
		Action<string, Func<LightVariant, string>, Func<string>, Action<string>> axis = (title, read, cur, write) => {
			List<string> values = AxisValues(read);
			// A filter axis is offered only with 2 to 12 distinct values; more or fewer give no
			// pills.
			if (values.Count < 2 || values.Count > 12) return;
			pillBar.Children.Add(new TextBlock { Text = title, FontFamily = new FontFamily("Consolas"), FontSize = 10, Foreground = Br("HnInk3"), Margin = new Thickness(0, 0, 5, 4), VerticalAlignment = VerticalAlignment.Center });
			// "any" clears the filter.
			pillBar.Children.Add(Hn.Pill(this, "any", cur() == null, () => {
				write(null);
				Rebuild();
			}));
			foreach (string value in values) {
				string vv = value;
				// Clicking the active value turns it off again.
				pillBar.Children.Add(Hn.Pill(this, vv, cur() == vv, () => {
					write(cur() == vv ? null : vv);
					Rebuild();
				}));
			}
		};
		axis("DESCRIPTION", x => x.Label, () => _filtOptic, s => _filtOptic = s);
		axis("CCT", x => x.Cct, () => _filtCct, s => _filtCct = s);
		axis("FINISH", x => x.Finish, () => _filtFin, s => _filtFin = s);
		if (pillBar.Children.Count > 0) Add(pillBar);
		var fields = new List<FieldCol>();
		// A column is added only when at least one code that passes the filters has a value for
		// it. A star weight makes it share the room; otherwise it gets its fixed width.
		Action<string, double, double, Func<LightVariant, string>> field = (head, width, star, read) => {
			foreach (LightVariant each in _vars) {
				if (Passes(each) && !string.IsNullOrEmpty(read(each))) {
					fields.Add(new FieldCol(star > 0 ? new Hn.Col(head, 0, star) : new Hn.Col(head, width), read));
					return;
				}
			}
		};
		field("Description", 0, 1.1, x => x.Label);
		field("Wattage", 68, 0, x => x.Wattage);
		field("Lumen", 76, 0, x => x.Lumen);
		field("Colour temp", 0, 1.3, x => x.Cct);
		// The state, schedule and product-code columns always come first, and the actions column
		// comes last.
		var colList = new List<Hn.Col> { new Hn.Col("", 18), new Hn.Col("Schedule", 66), new Hn.Col("Product code", 112) };
		foreach (FieldCol f in fields) colList.Add(f.Key);
		colList.Add(Hn.Acts(2));
		// Saved widths replace the built ones by head and position.
		for (int c = 0; c < colList.Count; c++) {
			double w;
			if (_colW.TryGetValue(colList[c].Head + "|" + c.ToString(), out w)) colList[c] = new Hn.Col(colList[c].Head, w);
		}
		Hn.Col[] cols = colList.ToArray();
		// The reader behind each column, used to fit its width. The state and actions columns have
		// none, so only their head is measured.
		Func<int, Func<LightVariant, string>> getterOf = index => {
			if (index == 1) return x => ScheduleCodeOf(x);
			if (index == 2) return x => x.Code ?? "";
			if (index - 3 < 0 || index - 3 >= fields.Count) return null;
			return fields[index - 3].Value;
		};
		// A drag adds delta to the column's current pixel width, with a floor of 28 px.
		Action<int, double> resize = (index, delta) => {
			Hn.Col col = cols[index];
			double now = col.Star > 0 ? ActualColWidth(index, cols) : col.Width;
			_colW[col.Head + "|" + index.ToString()] = Math.Max(28, now + delta);
			Rebuild();
		};
		// Double-click fits a column to its widest visible value or its head, between 28 and 420
		// px.
		Action<int> fitColumn = index => {
			Func<LightVariant, string> read = getterOf(index);
			double widest = Hn.TextWidth(this, cols[index].Head, false);
			if (read != null) {
				foreach (LightVariant each in _vars) {
					if (!Passes(each)) continue;
					double w = Hn.TextWidth(this, read(each), index != 3 || cols[index].Head != "Description");
					if (w > widest) widest = w;
				}
			}
			_colW[cols[index].Head + "|" + index.ToString()] = Math.Max(28, Math.Min(widest, 420));
			Rebuild();
		};
		var list = new StackPanel();
		list.Children.Add(Hn.ListHead(this, cols, resize, fitColumn));
		int shownRows = 0;
		foreach (LightVariant v in _vars) {
			if (!Passes(v)) continue;
			shownRows++;
			LightVariant vv = v;
			// Compared by reference, so the row matches only while _shown is this very list entry.
			bool current = ReferenceEquals(vv, _shown);
			Problem delta = null;
			if (vv.Code != null) deltas.TryGetValue(vv.Code, out delta);
			bool hasDelta = delta != null;
			int placed = PlacedOf(vv);
			var acts = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
			acts.Children.Add(Hn.RowAct(this, "✎", "Edit these cells here — a bad scrape fixed here is fixed for every project", null, () => {
				_editId = vv.Id;
				_adding = false;
				Rebuild();
			}));
			bool added = false;
			// Only codes added on this project can be removed; a failed check counts as a library
			// code.
			try { added = _def != null && Db.IsJobLightVariant(_def.Id, vv.Id); } catch { }
			// The refusal reasons: a library code can never be removed here, and an added code
			// cannot be removed while placed fittings carry it.
			acts.Children.Add(Hn.RowAct(this, "✕", "Remove this code — you added it on this project",
				!added ? "This code is the library's — the catalogue published it, and a project cannot remove it. Only codes you add here can be removed. (Edit it instead: your changes stay on this project.)"
				: placed > 0 ? "Cannot remove — " + placed.ToString() + " placed fitting(s) in this drawing carry " + (string.IsNullOrEmpty(vv.Code) ? "it" : vv.Code) + ". Replace or erase them first."
				: null,
				() => {
					if (!Ask.Act(this, "Remove the Product Code", "Remove " + (string.IsNullOrEmpty(vv.Code) ? "this code" : vv.Code) + " from this project?",
						"You added it here, so it goes from this project only — its mark and its beam setting go with it. The library is not touched, and nothing in the drawing changes.",
						"Remove " + (string.IsNullOrEmpty(vv.Code) ? "the Code" : vv.Code), "Keep It", "Ctrl+Z will not bring it back.")) return;
					Db.RemoveJobLightVariant(_def.Id, vv.Id);
					_vars = ReadVariants();
					// If the removed code was on show, the card moves to the first remaining code,
					// or to none.
					if (ReferenceEquals(_shown, vv)) _shown = _vars.Count > 0 ? _vars[0] : null;
					Rebuild();
				}));
			// The state cell shows a Δ first, then the current-code arrow, then the placed dot.
			string glyph = hasDelta ? "Δ" : current ? "▸" : placed > 0 ? "●" : "";
			string tone = hasDelta ? "bad" : current ? null : placed > 0 ? "ok" : null;
			string schedule = ScheduleCodeOf(vv);
			TextBlock scheduleCell = Hn.Mono(this, schedule);
			scheduleCell.FontWeight = FontWeights.SemiBold;
			// "—" is ScheduleCodeOf's no-code answer, so that cell is greyed and explained.
			if (schedule == "—") {
				scheduleCell.Foreground = Br("HnInkOff");
				scheduleCell.ToolTip = "No schedule code yet — this project numbers a code when something is placed on it.";
			}
			TextBlock codeCell = Hn.Mono(this, vv.Code ?? "");
			bool edited = false;
			// Only library codes count as edited; an added code is already marked amber.
			try { edited = !added && Db.HasJobLightEdit(vv.Id); } catch { }
			if (added || edited) {
				codeCell.Foreground = Br("HnAmber");
				codeCell.ToolTip = added ? "Added on this project — it is not in the library, and it travels with this project."
					: "The catalogue's code, with YOUR edits on this project. The library keeps what the manufacturer published.";
			}
			string menuField, menuValue;
			// A code whose field holds a list of choices is greyed and marked as not placeable.
			// This overrides the amber marking.
			if (LibraryCardWindow.FindMenuCell(vv, out menuField, out menuValue)) {
				codeCell.Foreground = Br("HnInkOff");
				codeCell.ToolTip = "Cannot be placed — " + menuField + " is \"" + menuValue + "\", a list of choices rather than one article. Split it into a code per choice on the library card.";
			}
			var cells = new List<UIElement> {
				hasDelta ? Centred(DeltaChip.Make(delta, OpenHealth)) : (UIElement)Hn.State(this, glyph, tone),
				scheduleCell,
				codeCell,
			};
			foreach (FieldCol f in fields) {
				string text = f.Value(vv) ?? "";
				cells.Add(f.Key.Head == "Description" ? (UIElement)Hn.Value(this, text) : Hn.Mono(this, text));
			}
			cells.Add(acts);
			// Clicking a row shows that code and closes any open editor.
			list.Children.Add(Hn.ListRow(this, cols, cells.ToArray(), current, () => {
				_shown = vv;
				_editId = null;
				Rebuild();
			}));
			// The editor opens right under the row being edited.
			if (_editId == vv.Id) list.Children.Add(EditStrip(vv, cols, fields));
		}
		if (shownRows == 0)
			list.Children.Add(new TextBlock { Text = "No code matches that combination.", FontSize = 11.5, Foreground = Br("HnInk3"), Margin = new Thickness(8, 10, 8, 10), TextAlignment = TextAlignment.Center });
		var addCols = new[] { new Hn.Col("", 18), new Hn.Col("", 0, 1), new Hn.Col("", 170) };
		list.Children.Add(Hn.ListRow(this, addCols, new UIElement[] { Hn.State(this, "＋", null), Hn.Label(this, "Add a product code…"), Hn.Hint(this, "a new variant of this product") }, false, () => {
			_adding = true;
			_editId = null;
			Rebuild();
		}));
		// The blank editor sits under the add row.
		if (_adding) list.Children.Add(EditStrip(null, cols, fields));
		Add(list);
		// The schedule row names the code shown with its placed count, using "—" for none.
		if (_shown != null) {
			var scheduleRow = new DockPanel { LastChildFill = true, Margin = new Thickness(8, 6, 8, 2) };
			var rowHead = new TextBlock { Text = "Schedule Row", FontSize = 9, FontWeight = FontWeights.SemiBold, Foreground = Br("HnInkOff"), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
			DockPanel.SetDock(rowHead, Dock.Left);
			scheduleRow.Children.Add(rowHead);
			int placedShown = PlacedOf(_shown);
			TextBlock qty = Hn.Number(Hn.Mono(this, placedShown <= 0 ? "—" : placedShown.ToString() + " no."));
			qty.TextAlignment = TextAlignment.Right;
			DockPanel.SetDock(qty, Dock.Right);
			scheduleRow.Children.Add(qty);
			TextBlock scheduleCode = Hn.Mono(this, ScheduleCodeOf(_shown));
			scheduleCode.FontWeight = FontWeights.SemiBold;
			scheduleCode.Margin = new Thickness(0, 0, 10, 0);
			DockPanel.SetDock(scheduleCode, Dock.Left);
			scheduleRow.Children.Add(scheduleCode);
			string words = _def == null ? "" : _def.Name;
			if (!string.IsNullOrEmpty(_shown.Label)) words = words + "  ·  " + _shown.Label;
			if (!string.IsNullOrEmpty(_shown.Cct)) words = words + "  ·  " + _shown.Cct;
			scheduleRow.Children.Add(Hn.Value(this, words));
			Add(new Border { Background = Br("HnSunken"), BorderBrush = Br("HnEdge"), BorderThickness = new Thickness(0, 1, 0, 0), Child = scheduleRow });
		}
		TextBlock hint = Hn.Hint(this, "Schedule is ours · Article no. is theirs · edits and additions stay on this project.");
		hint.ToolTip = "Schedule — what the tag on the drawing says and what the schedule row is called; this project's numbering assigns it and it cannot be typed here. Article no. — the manufacturer's, what you put on a purchase order. ✎ edits in place and the edit is a PROJECT fact: the library keeps what the catalogue published. ✕ removes only codes you added here — a library code cannot be removed by a project.";
		Add(hint);
	}

	/// <summary>The inline editor of one code's cells, or of a new code when edit is null.</summary>
	UIElement EditStrip(LightVariant edit, Hn.Col[] cols, List<FieldCol> fields) {
		// A new code copies the shown code's other facts (CRI, beam, IP, IK and the rest) from
		// src, so only the typed fields differ.
		LightVariant src = edit ?? _shown;
		Func<string, string, TextBox> cell = (val, tip) => new TextBox { Text = val ?? "", FontFamily = new FontFamily("Consolas"), FontSize = 11, Margin = new Thickness(2, 1, 2, 1), MinWidth = 0, ToolTip = tip };
		TextBox code = cell(edit == null ? "" : src.Code, "The manufacturer's article number — what you order. The one field a new code must have.");
		TextBox optic = cell(src == null ? "" : src.Label, "Description");
		TextBox watt = cell(src == null ? "" : src.Wattage, "Wattage");
		TextBox lumen = cell(src == null ? "" : src.Lumen, "Lumen");
		TextBox cct = cell(src == null ? "" : src.Cct, "Colour Temperature");
		Hn.Number(watt);
		Hn.Number(lumen);
		Hn.Number(cct);
		Action save = () => {
			// A code is required: a blank code sends focus back to the box and saves nothing.
			if (string.IsNullOrWhiteSpace(code.Text)) {
				code.Focus();
				return;
			}
			try {
				// With no code being edited, a new project code is added for this card.
				if (edit == null) {
					Db.AddJobLightVariant(new LightVariant {
						BlockId = _def.Id, Code = code.Text.Trim(), Label = optic.Text.Trim(), Wattage = watt.Text.Trim(), Lumen = lumen.Text.Trim(), Cct = cct.Text.Trim(),
						Cri = src == null ? "" : src.Cri, Beam = src == null ? "" : src.Beam, Ip = src == null ? "" : src.Ip, Ik = src == null ? "" : src.Ik,
						Dims = src == null ? "" : src.Dims, Materials = src == null ? "" : src.Materials, Finish = src == null ? "" : src.Finish, Mounting = src == null ? "" : src.Mounting });
				} else {
					// The count key is taken before the edit. TypeKeyMove then moves what was
					// keyed to the old key onto the new one, so counts follow a renamed code.
					string oldKey = CountEngine.LightVariantKey(edit);
					edit.Code = code.Text.Trim();
					edit.Label = optic.Text.Trim();
					edit.Wattage = watt.Text.Trim();
					edit.Lumen = lumen.Text.Trim();
					edit.Cct = cct.Text.Trim();
					Db.SaveJobLightVariant(edit);
					TypeKeyMove.Apply(_def.Id, _def.Name, oldKey, CountEngine.LightVariantKey(edit));
				}
			} catch (Exception ex) {
				Fault.Note("LightSheetWindow.EditStrip — nothing was saved", ex);
				MessageBox.Show(this, "Could not save that — " + ex.Message, "Product code", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return;
			}
			_adding = false;
			_editId = null;
			// The saved code is found again by its code, case-insensitive, after the reread;
			// otherwise the first code is shown.
			string keep = code.Text.Trim();
			_vars = ReadVariants();
			_shown = _vars.FirstOrDefault(x => string.Equals(x.Code, keep, StringComparison.OrdinalIgnoreCase)) ?? (_vars.Count > 0 ? _vars[0] : null);
			Rebuild();
		};
		Action cancel = () => {
			_adding = false;
			_editId = null;
			Rebuild();
		};
		// Star columns keep at least 52 px so the boxes stay usable.
		var grid = new Grid { MinHeight = 24 };
		foreach (Hn.Col col in cols)
			grid.ColumnDefinitions.Add(new ColumnDefinition {
				Width = col.Star > 0 ? new GridLength(col.Star, GridUnitType.Star) : new GridLength(col.Width),
				MinWidth = col.Star > 0 ? 52 : 0 });
		// Columns beyond the list's are skipped, so a short column set drops cells instead of
		// failing.
		Action<UIElement, int> put = (el, column) => {
			if (column >= cols.Length) return;
			Grid.SetColumn(el, column);
			grid.Children.Add(el);
		};
		TextBlock schedule = Hn.Mono(this, edit == null ? "—" : ScheduleCodeOf(edit));
		schedule.Foreground = Br("HnInkOff");
		schedule.Margin = new Thickness(8, 0, 8, 0);
		schedule.ToolTip = "The schedule code is OURS and it is derived — this project's numbering assigns it. It cannot be typed here: two places to set one code is how a tag and a schedule end up disagreeing. Change it with Schedule code / Renumber on the palette.";
		put(schedule, 1);
		put(code, 2);
		// Each visible field column gets its matching box; any head other than Description,
		// Wattage and Lumen gets the colour-temperature box.
		for (int i = 0; i < fields.Count; i++) {
			string head = fields[i].Key.Head;
			put(head == "Description" ? optic : head == "Wattage" ? watt : head == "Lumen" ? lumen : cct, 3 + i);
		}
		var acts = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
		acts.Children.Add(Hn.RowAct(this, "✓", edit == null ? "Add (Enter)" : "Save (Enter)", null, save));
		acts.Children.Add(Hn.RowAct(this, "✕", "Cancel (Esc)", null, cancel));
		put(acts, cols.Length - 1);
		// Enter saves and Escape cancels from any box.
		foreach (TextBox box in new[] { code, optic, watt, lumen, cct }) {
			box.KeyDown += (s, e) => {
				if (e.Key == Key.Return) { save(); return; }
				if (e.Key == Key.Escape) cancel();
			};
		}
		code.Loaded += (s, e) => {
			code.Focus();
			code.SelectAll();
		};
		return new Border { Background = new SolidColorBrush(Color.FromRgb(35, 48, 66)), BorderBrush = Br("HnSelEdge"), BorderThickness = new Thickness(1, 0, 1, 1), Child = grid };
	}

	/// <summary>The code's documents: datasheet (or a search for it on the product page) and
	/// CAD block. Null when there is none.</summary>
	UIElement DocRows(out int n) {
		n = 0;
		if (_shown == null) return null;
		var box = new StackPanel();
		int count = 0;
		// A row is added and counted only for a non-empty target.
		Action<string, string, string, string> addRow = (glyph, name, meta, url) => {
			if (string.IsNullOrEmpty(url)) return;
			count++;
			var rowCols = new[] { new Hn.Col("", 40), new Hn.Col("", 0, 1), Hn.Acts(2) };
			TextBlock glyphCell = Hn.Mono(this, glyph);
			glyphCell.TextAlignment = TextAlignment.Left;
			glyphCell.Foreground = Br("HnInk3");
			TextBlock metaCell = Hn.Mono(this, meta);
			metaCell.TextAlignment = TextAlignment.Right;
			metaCell.Foreground = Br("HnInk3");
			string open = url;
			box.Children.Add(Hn.ListRow(this, rowCols, new UIElement[] { glyphCell, Hn.Value(this, name), metaCell }, false, () => {
				try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = open, UseShellExecute = true }); }
				catch (Exception ex) { Fault.Note("LightSheetWindow — the document did not open", ex); }
			}));
		};
		Dictionary<string, string> props = null;
		try { if (_def != null) props = PropsNow(_def.Id); } catch { }
		addRow("PDF", "Datasheet", "↗", LightRef.DatasheetOf(_shown, _def, props));
		// The search row appears only when there is no datasheet but there is a product page and a
		// code.
		if (string.IsNullOrEmpty(LightRef.DatasheetOf(_shown, _def, props)) && !string.IsNullOrEmpty(LightRef.PageOf(_shown)) && !string.IsNullOrEmpty(_shown.Code)) {
			count++;
			var findCols = new[] { new Hn.Col("", 40), new Hn.Col("", 0, 1), Hn.Acts(2) };
			TextBlock pdfCell = Hn.Mono(this, "PDF");
			pdfCell.TextAlignment = TextAlignment.Left;
			pdfCell.Foreground = Br("HnInk3");
			TextBlock findCell = Hn.Mono(this, "⌕");
			findCell.TextAlignment = TextAlignment.Right;
			findCell.Foreground = Br("HnInk3");
			TextBlock label = Hn.Value(this, "Find the datasheet on the product page");
			label.Foreground = Br("HnInk2");
			LightVariant vv = _shown;
			string page = LightRef.PageOf(_shown);
			string blockId = _def == null ? null : _def.Id;
			// busy ignores clicks while a search is running.
			bool busy = false;
			box.Children.Add(Hn.ListRow(this, findCols, new UIElement[] { pdfCell, label, findCell }, false, () => {
				if (busy) return;
				busy = true;
				label.Text = "Looking on the product page…";
				System.Windows.Threading.Dispatcher disp = Dispatcher;
				// The page is searched on a pool thread so the window stays responsive; the result
				// is brought back to the window's dispatcher before touching any control.
				System.Threading.ThreadPool.QueueUserWorkItem(state => {
					string note;
					string found = DatasheetFinder.FindOnPage(page, vv.Code, out note);
					disp.BeginInvoke(new Action(() => {
						busy = false;
						if (string.IsNullOrEmpty(found)) {
							label.Text = note ?? "Nothing found.";
							label.Foreground = Br("HnInk3");
							return;
						}
						try {
							// The found address is saved by card and code, the codes are reread,
							// and the shown code is found again by Id.
							Db.SetLightVariantDatasheet(blockId, vv.Code, found);
							vv.DatasheetUrl = found;
							_vars = ReadVariants();
							foreach (LightVariant p in _vars) {
								if (p.Id == vv.Id) { _shown = p; break; }
							}
							Rebuild();
						} catch (Exception ex) {
							Fault.Note("LightSheetWindow — the found datasheet was not saved", ex);
							label.Text = "Found it, but could not save — " + ex.Message;
						}
					}));
				});
			}));
		}
		// The CAD block row, shown only when the code has a CAD link.
		addRow("DWG", "CAD block", "↗", _shown.CadUrl);
		n = count;
		return count != 0 ? box : null;
	}

	/// <summary>How many of this fitting (of the code shown, when there is one) are placed.</summary>
	int PlacedCount() {
		try {
			if (_def == null) return 0;
			List<CountRow> rows = JobCount.BillRows() ?? LiveCount.Rows();
			int n = 0;
			foreach (CountRow row in rows) {
				if (!CountEngine.RowIs(row, _def)) continue;
				if (_shown != null && row.Variant != null) {
					string dims = null;
					if (!row.Variant.TryGetValue("dimensions", out dims)) dims = null;
					if (string.IsNullOrEmpty(dims) || !string.Equals(dims, _shown.Code, StringComparison.OrdinalIgnoreCase)) continue;
				}
				n += row.Qty;
			}
			return n;
		} catch (Exception ex) {
			Fault.Note("LightSheetWindow.PlacedCount — the placed count is not shown", ex);
			return 0;
		}
	}

	/// <summary>
	/// Keeps the words as the last action so Foot and FrameFoot keep showing them across rebuilds.
	/// </summary>
	void Did(string what) {
		_lastAct = what;
		if (FootLine != null) FootLine.Text = what ?? "";
	}

	/// <summary>
	/// The foot's status line, beam badge and the drawing's unit and scale. The last action's words
	/// win; otherwise it gives the placed count or a "none placed" line.
	/// </summary>
	void Foot() {
		int placed = PlacedCount();
		FootLine.Text = !string.IsNullOrEmpty(_lastAct) ? _lastAct
			: placed == 0 ? "None of " + (_shown == null ? "this card" : _shown.Code) + " placed on this project yet"
			: placed.ToString() + " placed on this project";
		bool yours = false;
		double deg = 0;
		// Only a project-set angle counts as "yours". It turns the state dot amber and shows the
		// clickable badge.
		try {
			if (_shown != null) deg = Db.GetBeamAngle(_shown.Id);
			yours = deg > 0;
		} catch (Exception ex) { Fault.Note("LightSheetWindow.Foot — the state dot stays green", ex); }
		StateDot.Fill = Br(yours ? "HnAmber" : "HnOk");
		OvBadge.Visibility = yours ? Visibility.Visible : Visibility.Collapsed;
		if (yours) {
			OvBadgeText.Text = "beam " + Num(deg) + "° · yours";
			OvBadge.Cursor = Cursors.Hand;
			OvBadge.ToolTip = "This code's beam angle is YOUR number, not the catalogue's. Amber anywhere in the suite means a value you chose. The catalogue figure is never overwritten. Click to edit.";
		}
		// The unit and annotation scale come from the active drawing. They are blanked when there
		// is no drawing or the read fails.
		try {
			var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			if (doc != null) {
				UnitFact.Text = ThumbnailService.UnitShortOf(doc.Database) ?? "";
				try { ScaleFact.Text = doc.Database.Cannoscale.Name; }
				catch { ScaleFact.Text = ""; }
			}
		} catch {
			UnitFact.Text = "";
			ScaleFact.Text = "";
		}
	}

	/// <summary>
	/// Where Add puts things: the newest group's content, else Body.
	/// </summary>
	Panel Host { get { return _gc ?? Body; } }

	void Add(UIElement e) { Host.Children.Add(e); }

	Brush Br(string key) { return (Brush)FindResource(key); }

	void Cap(string text) { Cap(text, null, null); }

	void Cap(string text, string count, string tone) { Cap(text, count, tone, null); }

	/// <summary>
	/// Adds a foldable group to Body and makes its content the target of the next Add calls.
	/// </summary>
	void Cap(string text, string count, string tone, UIElement headAct) {
		var content = new StackPanel();
		string key = text;
		Body.Children.Add(Hn.Group(this, text, count, tone, content, tone == "amber", _folded.Contains(key), shut => {
			if (shut) _folded.Add(key); else _folded.Remove(key);
		}, headAct));
		_gc = content;
	}

	/// <summary>The worst Δ finding of each code of this fitting, keyed by code.</summary>
	Dictionary<string, Problem> DeltaByCode() {
		var byCode = new Dictionary<string, Problem>(StringComparer.OrdinalIgnoreCase);
		try {
			if (DeltaFindings == null || _def == null) return byCode;
			foreach (Problem p in DeltaFindings()) {
				if (p == null || p.Family == null) continue;
				if (!string.Equals(p.ItemId ?? "", _def.Id, StringComparison.Ordinal)) continue;
				string code, part2, part3, part4;
				CountEngine.SplitVariantKey(p.VariantKey ?? "", out code, out part2, out part3, out part4);
				if (string.IsNullOrEmpty(code)) continue;
				Problem had;
				// A lower rank replaces the kept one, so each code keeps its worst finding.
				if (!byCode.TryGetValue(code, out had) || DeltaFamily.Rank(had.Family) > DeltaFamily.Rank(p.Family)) byCode[code] = p;
			}
		} catch (Exception ex) { Fault.Note("LightSheetWindow — the Δ findings were not read", ex); }
		return byCode;
	}

	/// <summary>
	/// Opens the owner's Project Health on the given key. A missing hook does nothing, and a
	/// failure is noted.
	/// </summary>
	void OpenHealth(string key) {
		try { if (ShowHealthRequested != null) ShowHealthRequested(key); }
		catch (Exception ex) { Fault.Note("LightSheetWindow — Project Health did not open", ex); }
	}

	/// <summary>
	/// Centres a chip in its cell; a null chip becomes an empty text block.
	/// </summary>
	static UIElement Centred(FrameworkElement chip) {
		if (chip == null) return new TextBlock();
		chip.HorizontalAlignment = HorizontalAlignment.Center;
		chip.VerticalAlignment = VerticalAlignment.Center;
		return chip;
	}

	void Say(string text) {
		Add(new TextBlock { Text = text, FontSize = 11, Foreground = Br("HnInk3"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8, 7, 8, 7) });
	}

	static TextBlock Line(string text, string hex, double size) {
		var color = (Color)ColorConverter.ConvertFromString(hex);
		return new TextBlock { Text = text, FontSize = size, Foreground = new SolidColorBrush(color), TextWrapping = TextWrapping.Wrap };
	}

	Border Panel(UIElement child) {
		return new Border { Background = Br("HnSunken"), BorderBrush = Br("HnRowLine"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(8, 7, 8, 7), Child = child };
	}

	/// <summary>
	/// Skips empty text, so callers can pass optional values.
	/// </summary>
	static void Chip(Panel host, string text) {
		if (string.IsNullOrEmpty(text)) return;
		host.Children.Add(new Border {
			Background = new SolidColorBrush(Color.FromRgb(38, 38, 38)),
			BorderBrush = new SolidColorBrush(Color.FromRgb(33, 33, 33)),
			BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
			Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(0, 0, 5, 5),
			Child = new TextBlock { Text = text, FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(111, 174, 114)) } });
	}

	Grid Table() { return Hn.Table(this); }

	void Row(Grid g, string key, string val) { Hn.Row(this, g, key, val); }

	void Row(Grid g, string key, string val, bool shared) { Hn.Row(this, g, key, val, shared, null); }

	/// <summary>True when every code of the family has the same value.</summary>
	bool Shared(Func<LightVariant, string> read) {
		if (_vars == null || _vars.Count < 2) return false;
		string first = read(_vars[0]) ?? "";
		for (int i = 1; i < _vars.Count; i++)
			if (!string.Equals(read(_vars[i]) ?? "", first, StringComparison.Ordinal)) return false;
		return true;
	}

	/// <summary>
	/// The name used in sentences: the code, "this code" when it is blank, or "this card" when no
	/// code is shown.
	/// </summary>
	string CodeName() {
		if (_shown == null) return "this card";
		if (!string.IsNullOrEmpty(_shown.Code)) return _shown.Code;
		return "this code";
	}

	/// <summary>
	/// Up to two decimals in invariant culture: 36.0 reads "36" and 22.456 reads "22.46".
	/// </summary>
	static string Num(double d) { return d.ToString("0.##", CultureInfo.InvariantCulture); }

	void Close_Click(object sender, RoutedEventArgs e) { Close(); }
}
}
