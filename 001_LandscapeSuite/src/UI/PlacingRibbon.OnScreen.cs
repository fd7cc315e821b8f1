// =====================================================================
// The Placing tab.
// =====================================================================

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace LandscapeSuite.UI
{
  public static partial class PlacingRibbon
  {
    // ---- what is on screen, built once -----------------------------------

    private sealed class Seg
    {
      /// <summary>
      /// Cells of one segmented choice, in display order; a cell's index is the value passed to its
      /// pick action and to On.
      /// </summary>
      public RibbonToggleButton[] Cells;

      /// <summary>Punches one in, lifts the rest.</summary>
      public void On(int i)
      {
        // Each cell is checked only when its index equals i, so an index outside the array lifts
        // every cell.
        for (int k = 0; k < Cells.Length; k++) Set(Cells[k], k == i);
      }

      public void Live(bool live)
      {
        foreach (RibbonToggleButton b in Cells) b.IsEnabled = live;
      }

      /// <summary>
      /// Assigns IsChecked only when it differs, so a refresh that changes nothing writes nothing
      /// to the button.
      /// </summary>
      private static void Set(RibbonToggleButton b, bool on)
      {
        if (b.IsChecked != on) b.IsChecked = on;
      }
    }

    // Only the text that has changed is written back, never into the box being typed in
    private sealed class Box
    {
      /// <summary>
      /// The ribbon text box this wrapper writes to and reads from.
      /// </summary>
      public RibbonTextBox Item;
      /// <summary>
      /// Receives the box's text and returns whether it was accepted; the Typing command uses that
      /// result to decide what Written holds.
      /// </summary>
      public Func<string, bool> Take;
      /// <summary>
      /// The last text shown or accepted; null means nothing is on record, so the next commit of
      /// any text reaches Take.
      /// </summary>
      public string Written;

      public void Say(string text)
      {
        // While this box is the one being typed in, refreshes leave its text alone so the user's
        // typing is not overwritten.
        if (ReferenceEquals(_typing, this)) return;
        // Null counts as empty text, so Say(null) after Say("") writes nothing.
        text = text ?? "";
        if (text == this.Written) return;
        this.Written = text;
        // Written is updated even when the box already shows the text, which keeps the Typing
        // command's unchanged-text check in step.
        if ((Item.TextValue ?? "") != text) Item.TextValue = text;
      }
    }

    /// <summary>
    /// Wraps a ribbon button's action as a command; it can always run and never raises
    /// CanExecuteChanged.
    /// </summary>
    private sealed class Press : System.Windows.Input.ICommand
    {
      private readonly Action<object> _go;

      public Press(Action<object> go)
      {
        _go = go;
      }

      public bool CanExecute(object parameter) { return true; }

      public event EventHandler CanExecuteChanged { add { } remove { } }

      public void Execute(object parameter)
      {
        // While _quiet is set, presses do nothing, and focus is not handed back either.
        if (_quiet) return;
        try
        {
          if (_go != null) _go(parameter);
        }
        catch (Exception e)
        {
          // A failing action is noted through Fault.Note and not rethrown, so the exception does
          // not leave the ribbon command.
          Fault.Note("PlacingRibbon — a press on the tab", e);
        }
        // Runs after the catch, so focus goes back even when the action threw.
        PlacingRibbon.Focus();
      }
    }

    /// <summary>
    /// The commit command for one Box, bound to the same Box instance that Say compares against
    /// _typing.
    /// </summary>
    private sealed class Typing : System.Windows.Input.ICommand
    {
      private readonly Box _box;

      public Typing(Box box)
      {
        _box = box;
      }

      public bool CanExecute(object parameter) { return true; }

      public event EventHandler CanExecuteChanged { add { } remove { } }

      public void Execute(object parameter)
      {
        // Without a pane there is nothing to send text to, because the Take lambdas call _pane.
        if (_quiet || _pane == null) return;
        try
        {
          string text = _box.Item.TextValue ?? "";
          // While this box is being typed in, each change goes to Take, but Written, Queue and
          // focus are left alone until the text is committed.
          if (ReferenceEquals(_typing, _box)) { _box.Take(text); return; }
          // Committing text equal to Written skips Take and only hands focus back.
          if (_box.Written != null && text == _box.Written) { PlacingRibbon.Focus(); return; }
          // Written keeps the text only when Take accepts it; a rejected "abc" leaves null, so
          // committing "abc" again is not matched by the check above and reaches Take once more.
          _box.Written = _box.Take(text) ? text : null;
          // Queue is called only on a commit that reached Take, never on the per-keystroke path
          // above.
          Queue();
          PlacingRibbon.Focus();
        }
        catch (Exception e)
        {
          Fault.Note("PlacingRibbon — a box's text", e);
        }
      }
    }

    /// <summary>
    /// Looked up with case-sensitive keys, unlike _pictures.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> _glyphs = new Dictionary<string, ImageSource>();

    /// <summary>
    /// Keys are compared ignoring case.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> _pictures
      = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maps each ribbon panel to a string key.
    /// </summary>
    private static readonly Dictionary<RibbonPanel, string> _panelOf = new Dictionary<RibbonPanel, string>();
    /// <summary>
    /// Derived from PlacingFrame.Content and floored to a whole value; WayCellWidth is floored the
    /// same way.
    /// </summary>
    internal static readonly double WhatTextWidth = Math.Floor((PlacingFrame.Content(182) - 46 - 2 - 2) / 1.1);
    internal static readonly double WayCellWidth = Math.Floor(42.0 / 1.1);
    internal static readonly double FrameLiveWidth = PlacingFrame.Content(262) - 2;
    /// <summary>
    /// Starts at 230 and is not readonly, so it can be changed at run time.
    /// </summary>
    private static double _liveW = 230;

    /// <summary>
    /// Way toggle buttons keyed by name, ignoring case.
    /// </summary>
    private static readonly Dictionary<string, RibbonToggleButton> _ways
      = new Dictionary<string, RibbonToggleButton>(StringComparer.OrdinalIgnoreCase);
    private static readonly RibbonLabel[] _live = new RibbonLabel[3];
    private static readonly Dictionary<RibbonTextBox, Box> _boxes = new Dictionary<RibbonTextBox, Box>();

    /// <summary>
    /// Row choices in display order; a choice's position in this array is its cell index.
    /// </summary>
    internal static readonly string[] PlantRowWords = { "1 Row", "2 Rows", "2 Rows, Zig-Zag", "3 Rows", "3 Rows, Zig-Zag" };

    /// <summary>
    /// Refresh actions registered by the Build methods; each one captures the controls it built
    /// and, given a WayPane, writes that pane's current values into them.
    /// </summary>
    private static readonly List<Action<WayPane>> _later = new List<Action<WayPane>>();

    /// <summary>
    /// The Overlap row is built only for the "path" way (any case) with a positive PoolMm; pct
    /// stays null otherwise, and the refresh skips it.
    /// </summary>
    private static void BuildBeamWire(RibbonPanelSource src, WayPane p)
    {
      RibbonRowPanel row = new RibbonRowPanel();
      bool overlap = p.PoolMm > 0 && string.Equals(p.WayId, "path", StringComparison.OrdinalIgnoreCase);
      Box pct = null;
      if (overlap)
      {
        row.Items.Add(Key("Overlap", 52));
        pct = TextBox(40, "The most To the Ends opens to, a share of the pool",
                      t => _pane.TypeOverlap(t));
        row.Items.Add(pct.Item);
        RibbonLabel pctUnit = Small("% at most");
        pctUnit.ToolTip = "% of the pool, at most";
        row.Items.Add(pctUnit);
        row.Items.Add(new RibbonRowBreak());
      }

      RibbonLabel key = Key("Wire", 40);
      row.Items.Add(key);
      Seg wire = Segs(row, PlacingTab.WireWords, i => _pane.PickWire(i));
      // For "place" a status line for cone and layer follows the wire cells; the other ways get
      // tooltips instead.
      bool place = string.Equals(p.WayId, "place", StringComparison.OrdinalIgnoreCase);
      RibbonLabel line = null;
      if (place)
      {
        row.Items.Add(new RibbonRowBreak());
        line = Small("");
        row.Items.Add(line);
      }
      else
      {
        key.ToolTip = "The wire: drawing only, never counted.";
        foreach (RibbonToggleButton b in wire.Cells)
          { RibbonItem it = b; it.ToolTip = it.Text + ": The wire: drawing only, never counted."; }
      }
      src.Items.Add(row);

      _later.Add(x =>
      {
        PieceValues v = x.PieceV;
        // Shown with at most one decimal in invariant culture: 12.34 becomes "12.3" and 5.0
        // becomes "5".
        if (pct != null) pct.Say(v.OverlapPct.ToString("0.#", CultureInfo.InvariantCulture));
        // The Wire value is cast to its cell index.
        wire.On((int)v.Wire);
        // The wire cells are disabled only for the "place" way when the piece is not at trees.
        wire.Live(!place || v.AtTrees);
        if (line != null) Text(line, x.ConeWords + " · Layer " + x.LayerWords);
      });
    }

    // ---- what a Way does ---------------------------------------------------

    private static void BuildFitPlace(RibbonPanelSource src, WayPane p)
    {
      // With FromPointNow set, PiecePointPanel builds the panel and none of the rows below are
      // made.
      if (p.FromPointNow) { PiecePointPanel(src, p, PlacingTab.FitWhereWords); return; }
      RibbonRowPanel row = new RibbonRowPanel();
      row.Items.Add(Key("Where", 76));
      Seg where = Segs(row, PlacingTab.FitWhereWords, i => _pane.PickPieceWhere(i));
      row.Items.Add(new RibbonRowBreak());
      // Each refresh re-checks the Where cell from the pane.
      _later.Add(x => where.On(x.PieceWhereCell));

      RibbonLabel trunkKey = Key("Offset", 76);
      row.Items.Add(trunkKey);
      Box trunk = TextBox(52, "From each trunk, aimed at it", t => _pane.TypeTrunk(t));
      row.Items.Add(trunk.Item);
      RibbonLabel trunkCap = Small(p.Unit + " from each trunk, aimed at it");
      row.Items.Add(trunkCap);
      row.Items.Add(new RibbonRowBreak());

      TurnEachCells(row, out RibbonLabel turnKey, out Seg turnEach, 76);

      RibbonLabel facing = Small("");
      row.Items.Add(facing);
      src.Items.Add(row);

      _later.Add(x =>
      {
        PieceValues v = x.PieceV;
        // The trunk key, box and caption are all enabled only when the piece is at trees.
        trunk.Say(FurnitureShapes.Show(v.TrunkMm, x.Unit));
        trunkKey.IsEnabled = v.AtTrees;
        trunk.Item.IsEnabled = v.AtTrees;
        trunkCap.IsEnabled = v.AtTrees;
        Text(facing, x.PieceFacingWords);
        // The Turn Each message is fixed at trees; otherwise it is the type's FrontWhy when the
        // type has a piece, and null when it does not.
        SayTurnEach(x, turnKey, turnEach, v.AtTrees ? "At Each Tree: each one is aimed at its tree."
                    : (x.Type != null && x.Type.Piece != null ? x.Type.Piece.FrontWhy + ": nothing to turn." : null));
      });
    }

    private static void BuildPiecePlace(RibbonPanelSource src, WayPane p)
    {
      // A grille picks from the tree placements instead of the plain ones.
      string[] placements = p.IsGrille ? PlacingTab.PieceTreeWhereWords : PlacingTab.PieceWhereWords;
      if (p.FromPointNow) { PiecePointPanel(src, p, placements); return; }
      RibbonRowPanel row = new RibbonRowPanel();
      row.Items.Add(Key("Where", 62));
      Seg where = Segs(row, placements, i => _pane.PickPieceWhere(i));
      row.Items.Add(new RibbonRowBreak());
      _later.Add(x => where.On(x.PieceWhereCell));

      row.Items.Add(Key("Faces", 62));
      Seg faces = Segs(row, PlacingTab.PieceFacesWords, i => _pane.PickPieceFaces(i));
      foreach (RibbonToggleButton b in faces.Cells)
        b.ToolTip = "Nearest Edge: the front turns to the nearest line within 3 m (beyond it, a second click turns it). " +
                    "Click the Way: a second click turns every piece. Fixed: as the last one; Space and Tab turn it.";
      row.Items.Add(new RibbonRowBreak());

      RibbonLabel setKey = Key("Offset", 62);
      row.Items.Add(setKey);
      Box setBack = TextBox(52, "With Nearest Edge: the gap between the piece's front and the edge; " +
                                "0 leaves it at the click, only turned.",
                            t => _pane.TypePieceSetBack(t));
      row.Items.Add(setBack.Item);
      RibbonLabel setCap = Small("");
      row.Items.Add(setCap);
      src.Items.Add(row);

      RibbonRowPanel second = new RibbonRowPanel();
      second.Items.Add(Key("Size", 62));
      RibbonLabel size = Small("");
      second.Items.Add(size);
      RibbonLabel drawn = Small("");
      second.Items.Add(drawn);
      second.Items.Add(new RibbonRowBreak());

      second.Items.Add(Key("Layer", 62));
      RibbonLabel layer = Small("");
      second.Items.Add(layer);
      second.Items.Add(new RibbonRowBreak());

      // Turn 90° and Flip call the same TurnPiece, with 90 and 180 degrees.
      RibbonButton turn = Plain("Turn 90°", LandscapeSuite.UI.PlacingLook.CellWidth("Turn 90°"), "Turns the piece on the cursor 90° (Space does the same).", () => _pane.TurnPiece(90.0));
      RibbonButton flip = Plain("Flip", LandscapeSuite.UI.PlacingLook.CellWidth("Flip"), "Flips the piece on the cursor to face the other way (Tab does the same).", () => _pane.TurnPiece(180.0));
      second.Items.Add(turn);
      second.Items.Add(flip);
      TurnEachCells(second, out RibbonLabel turnKey, out Seg turnEach, 0);
      src.Items.Add(second);

      _later.Add(x => SayTurnEach(x, turnKey, turnEach, x.RoundTreesNow
                    ? "Centred on each tree, square to the nearest kerb."
                    : !x.FacingLive ? PlacingTab.NoFront(x.FacingNoneWord) + "."
                    : "Turn Each works with Faces · Click the Way. Nearest Edge turns it by the edge " +
                      "(beyond 3 m a second click); Fixed lands it as the last one, Space and Tab turn it."));

      _later.Add(x =>
      {
        Text(size, x.Type == null || string.IsNullOrEmpty(x.Type.Size) ? "Its own size" : x.Type.Size);
        Text(drawn, x.PieceDrawnAsWords);
        Text(layer, x.LayerWords);
        // Turn and Flip are live only when the piece has a front and is not being centred on
        // trees; when disabled, their tooltips give the reason.
        bool live = x.FacingLive && !x.RoundTreesNow;
        turn.IsEnabled = flip.IsEnabled = live;
        if (!live) turn.ToolTip = flip.ToolTip = x.RoundTreesNow
                 ? "Centred on each tree, square to the nearest kerb." : PlacingTab.NoFront(x.FacingNoneWord) + ".";
        faces.On(x.FacesCell);
        faces.Live(x.FacesLive);
        // The Faces tooltip is rebuilt on every refresh, so it always describes the current state.
        string why = x.FacesLive
                   ? "Nearest Edge: the front turns to the nearest line within 3 m (beyond it, a second click " +
                     "turns it). Click the Way: a second click turns every piece. Fixed: as the last one; " +
                     "Space and Tab turn it."
                   : x.RoundTreesNow ? "Centred on each tree, square to the nearest kerb" : PlacingTab.NoFront(x.FacingNoneWord);
        foreach (RibbonToggleButton b in faces.Cells) b.ToolTip = why;
        setBack.Say(x.PieceSetBackBoxWords);
        // The Offset key, box and caption are enabled together from PieceSetBackLive; the caption
        // shows the set-back text only while they are live.
        bool withEdge = x.PieceSetBackLive;
        setKey.IsEnabled = withEdge; setBack.Item.IsEnabled = withEdge; setCap.IsEnabled = withEdge;
        Text(setCap, x.RoundTreesNow ? "Centred on each tree, square to the nearest kerb" : (withEdge ? x.PieceSetBackWords : x.PieceFacingWords));
      });
    }

    /// <summary>
    /// kind picks the layout: "area" gets Draws As cells and a density line, "strip" gets run
    /// cells, and any other kind gets a fixed note under Pick.
    /// </summary>
    private static void BuildRoad(RibbonPanelSource src, WayPane p, string kind)
    {
      RibbonRowPanel row = new RibbonRowPanel();
      Seg choice = null;
      if (kind == "area")
      {
        row.Items.Add(Key("Draws As", 62));
        // The Draws As cells are refreshed from the road choice below; index 1 passes
        // true to PickDrawsAs.
        choice = Segs(row, PlacingTab.DrawsAsWords, i => _pane.PickDrawsAs(i == 1));
        row.Items.Add(new RibbonRowBreak());

        row.Items.Add(Key("Density", 62));
        RibbonLabel density = Small("");
        row.Items.Add(density);

        // The density is marked as warned when there is no type or its density is not positive.
        _later.Add(x => Text(density, x.Type != null && x.Type.DensityPerM2 > 0.0
                    ? x.AreaDensityWords : PlacingTab.Warned(x.AreaDensityWords)));
      }
      else
      {
        row.Items.Add(Key(kind == "strip" ? "Code" : "Variant", 62));
        RibbonLabel pick = Small("");
        row.Items.Add(pick);
        row.Items.Add(new RibbonRowBreak());
        row.Items.Add(Key("Pick", 62));
        if (kind == "strip") choice = Segs(row, PlacingTab.StripRunWords, i => _pane.PickStripRun(i == 1));
        else row.Items.Add(Small("Linear Run · its line type · in metres"));
        _later.Add(x => Text(pick, x.RoadPickWarns ? PlacingTab.Warned(x.RoadPickWords) : x.RoadPickWords));
      }
      row.Items.Add(new RibbonRowBreak());
      LsText hint = new LsText { Text = "", Width = 330, Sized = true };
      row.Items.Add(hint);
      src.Items.Add(row);
      _later.Add(x =>
      {
        // The road choice "adopt" checks cell 1 and any other value checks cell 0.
        if (choice != null) choice.On(x.RoadChoice == "adopt" ? 1 : 0);
        Text(hint, x.RoadHint);
        // The tooltip repeats the hint so that text cut off at the fixed width can still be read
        // in full.
        hint.ToolTip = x.RoadHint;
      });
    }

    // ---- shortening --------------------------------------------------------

    private static string Short(string s, int n)
    {
      // Null becomes empty and the ends are trimmed before the length is measured.
      s = (s ?? "").Trim();
      // Longer text keeps n-1 characters plus an ellipsis: Short("Hedgerow", 5) gives "Hedg…". For
      // n of 1 or less, at least one character is kept.
      return s.Length <= n ? s : s.Substring(0, Math.Max(1, n - 1)) + "…";
    }
  }
}
