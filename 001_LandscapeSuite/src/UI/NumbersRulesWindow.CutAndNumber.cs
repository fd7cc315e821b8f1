/*
 * Builds two tabs of the numbers and rules window as WPF controls, plus a small drop-down builder.
 * CutTab shows the key plan, an overlap stepper, the title editor and a match-line preview.
 * NumberTab shows who numbers the sheets, the ordered number parts and the serial settings. Drop
 * makes the sentence-style drop-downs. They share the window's state: the working key plan _kp,
 * the saved key plan _kpSaved, the live context _ctx and the starting naming _start. Controls
 * change _ctx.Nm or _kp and then call Render or RenderRight to redraw. Hover and Unhover preview a
 * change and light the part of the drawing it affects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
  /// <summary>
  /// Numbers &amp; Rules: how the sheets are cut and numbered, and what the tabs, the drawing titles
  /// and the match lines say. A control points at its bit of the drawing and lights it.
  /// </summary>
  public sealed partial class NumbersRulesWindow : Window
  {
    /// <summary>How the Site Is Cut: cut / not — the pieces, the overlap, the slice runs; then each
    /// sheet's title and what the match lines say.</summary>
    private void CutTab(StackPanel sp) {
      // LastChildFill lets the side column take whatever width is left after the key-plan frame is
      // docked to the left.
      var box = new DockPanel { LastChildFill = true };
      var cv = new System.Windows.Controls.Canvas { Width = 200, Height = 130, ClipToBounds = true };
      // If painting fails, the error goes to Fault.Note and the tab still builds around an empty
      // canvas.
      try { KeyPlanPicture.Paint(this, cv, _kp, new KeyPlanPicture.Opts { FontMax = 10, Pad = 4, Calm = true }); } catch (Exception ex) { Fault.Note("NumbersRulesWindow — the key plan", ex); }
      // The frame is 2 larger each way than the 200×130 canvas, so its 1-pixel border fits around
      // it.
      var frame = new Border {
        Child = cv, Width = 202, Height = 132, Background = Hn.Br(this, "HnStrip"),
        BorderBrush = Hn.Br(this, "HnEdge"), BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Top,
      };
      // No change is passed to Hover here, so hovering only lights "cut" and shows the note; no
      // naming is previewed.
      frame.MouseEnter += (s, e) => Hover(null, "cut", "Hovering the key plan: the frame each piece fills on its sheet.");
      frame.MouseLeave += (s, e) => Unhover();
      DockPanel.SetDock(frame, Dock.Left);
      box.Children.Add(frame);

      var side = new StackPanel();
      // A count of 0 reads "Not cut yet". Otherwise, for example, 6 pieces in a 2×3 grid reads "6
      // pieces · 2 rows × 3", and path mode reads "along a path".
      int cut = SheetSet.CutCount(_kp);
      side.Children.Add(Line(cut == 0 ? "Not cut yet" : $"{cut} pieces · {(_kp.Mode == "path" ? "along a path" : $"{_kp.Rows} rows × {_kp.Cols}")}", "HnInk", 11.5));

      var ov = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 6) };
      ov.Children.Add(new TextBlock { Text = "Overlap", Width = 56, VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk2") });
      // Each press moves the overlap by 5 and clamps it to 0..50, so 3 goes down to 0 and 48 goes
      // up to 50. Render then rebuilds the window so the label shows the new value.
      var dn = Hn.BtnSmall(this, "−", () => { _kp.Overlap = Math.Max(0, _kp.Overlap - 5); Render(); }); dn.Width = 24;
      var up = Hn.BtnSmall(this, "+", () => { _kp.Overlap = Math.Min(50, _kp.Overlap + 5); Render(); }); up.Width = 24;
      ov.Children.Add(dn);
      // The label turns amber when the working overlap differs from the saved one by more than
      // 0.01, which marks an unsaved change.
      ov.Children.Add(Hn.Number(new TextBlock { Text = $"{_kp.Overlap:0} %", Width = 46, TextAlignment = TextAlignment.Center, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
        Foreground = Hn.Br(this, Math.Abs(_kp.Overlap - _kpSaved.Overlap) > 0.01 ? "HnAmber" : "HnInk") }));
      ov.Children.Add(up);
      side.Children.Add(ov);
      var edit = Hn.Btn(this, "Edit the Pieces…", () => {
        // The message goes to the footer and the cut window stays shut while _kp differs from
        // _kpSaved.
        if (KpChanged(_kp, _kpSaved)) { _foot.Text = "Save first: the paper, scale or overlap waits here"; return; }   // the cut window cuts the SAVED code — save first
        // When the cut window reports back, the saved plan is reloaded. The working plan is
        // rebuilt from it with SetMade.CopyKeyPlan, and _ctx.Kp is repointed so the context
        // follows the new working plan.
        SiteCutWindow.Open(_p, () => {
          try { _kpSaved = SheetSet.LoadKeyPlan(); _kp = SetMade.CopyKeyPlan(_kpSaved); _ctx.Kp = _kp; Render(); }
          catch (Exception ex) { Fault.Note("NumbersRulesWindow — after the cut", ex); }
        });
      }); edit.HorizontalAlignment = HorizontalAlignment.Left; side.Children.Add(edit);
      side.Children.Add(Line("Fit to the Site, the pieces and the way they run are in How the Site Is Cut.", "HnInk3", 11));
      box.Children.Add(side);
      Section(sp, "How the Site Is Cut", null, box);

      // ---- each sheet's title: the Plan's Name · the words between · the Piece as A1 or 1 ----
      if (!SetMade.ThreeParts(_ctx.Nm.Words, out _, out _)) {
        Section(sp, "Each Sheet's Title", null, Line("This project's title is not the three parts (the Plan's Name · words · the Piece); it is kept as it is, and a title can still be typed on its sheet.", "HnInk3", 11.5));
      } else {
        // A null from WordsBetween becomes "", so the text box and the later WithTitle calls never
        // see null.
        string between = SetMade.WordsBetween(_ctx.Nm.Words) ?? "";
        string style = SetMade.PieceStyle(_ctx.Nm.Words);
        var title = new StackPanel();
        var titleRow = new WrapPanel();
        titleRow.Children.Add(Hn.Chip(this, "The Plan's Name", false));
        var words = new TextBox { Width = 90, Height = 22, Margin = new Thickness(6, 0, 6, 0), VerticalContentAlignment = VerticalAlignment.Center, Text = between,
          Background = Hn.Br(this, "HnSunken"), Foreground = Hn.Br(this, "HnInk"), BorderBrush = Hn.Br(this, WordsChanged(_start, _ctx.Nm) ? "HnAmber" : "HnEdge") };
        AutomationProperties.SetName(words, "The Words Between");
        titleRow.Children.Add(words);
        titleRow.Children.Add(Hn.Chip(this, "The Piece", false));
        // Segment 0 is "A1" and segment 1 is "1". Any style other than "1" starts on A1. A pick
        // rewrites the words but keeps the current between-text, then renders again.
        var piece = Hn.Seg(this, new[] { "A1", "1" }, style == "1" ? 1 : 0, i => {
          _ctx.Nm.Words = SetMade.WithTitle(_ctx.Nm.Words, SetMade.WordsBetween(_ctx.Nm.Words) ?? "", i == 1 ? "1" : "A1");
          Render();
        });
        piece.Width = 70;
        piece.Margin = new Thickness(6, 0, 0, 0);
        titleRow.Children.Add(piece);
        title.Children.Add(titleRow);
        var shown = ShownOrSample();
        var titleSays = new TextBlock { FontSize = 12.5, Margin = new Thickness(0, 6, 0, 0), Foreground = Hn.Br(this, "HnInk"), TextWrapping = TextWrapping.Wrap };
        // "was" uses the starting naming with the saved key plan, and "now" uses the live _ctx. If
        // either call throws, that side stays empty and shows "–".
        void Say() {
          string was = "", now = "";
          try { was = SheetSet.TitleFor(shown, CtxOf(_start, _kpSaved)); now = SheetSet.TitleFor(shown, _ctx); } catch { }
          titleSays.Text = SheetsHome.TitleCase(was.Length > 0 ? was : "–") + "  →  " + SheetsHome.TitleCase(now.Length > 0 ? now : "–");
        }
        Say();
        // Each keystroke rewrites the title words with the typed text and keeps the current piece
        // style. It then refreshes the amber border, the before→after line, the footer and the
        // right pane, not the whole tab.
        words.TextChanged += (o, e) => {
          _ctx.Nm.Words = SetMade.WithTitle(_ctx.Nm.Words, words.Text ?? "", SetMade.PieceStyle(_ctx.Nm.Words));
          words.BorderBrush = Hn.Br(this, WordsChanged(_start, _ctx.Nm) ? "HnAmber" : "HnEdge");
          Say();
          Foot();
          RenderRight();
        };
        // While the box has focus the drawing's title area stays lit, and losing focus clears it.
        words.GotKeyboardFocus += (o, e) => { _lit = RulesFace.Lights("title"); RenderRight(); };
        words.LostKeyboardFocus += (o, e) => { _lit = new string[0]; RenderRight(); };
        title.Children.Add(titleSays);
        // These hover handlers do nothing while Hovering is set, so a running menu preview keeps
        // its lights and note.
        title.MouseEnter += (o, e) => {
          if (!Hovering) { _lit = RulesFace.Lights("title"); _note = "The DRAWING TITLE box reads the title."; RenderRight(); }
        };
        title.MouseLeave += (o, e) => {
          if (!Hovering) { _lit = new string[0]; _note = ""; RenderRight(); }
        };
        Section(sp, "Each Sheet's Title", null, title);
      }

      // ---- what a match line says where a sheet meets its neighbour ----
      var match = new DockPanel { LastChildFill = true };
      // OpenParts is called with true to change the match-line wording.
      var change = Hn.BtnSmall(this, "Change…", () => OpenParts(true));
      change.VerticalAlignment = VerticalAlignment.Center;
      DockPanel.SetDock(change, Dock.Right);
      match.Children.Add(change);
      string says = "";
      // If the match text cannot be made, the preview falls back to "–".
      try { says = SheetSet.MatchTextFor(ShownOrSample(), _ctx); } catch { says = ""; }
      var matchSays = new WrapPanel();
      // Paper colours are used here instead of theme brushes, so the chip looks like the printed
      // sheet.
      matchSays.Children.Add(new Border { Padding = new Thickness(8, 2, 8, 2), Background = Brushes.White, BorderBrush = NumbersRulesPaper.Edge, BorderThickness = new Thickness(1),
        Child = new TextBlock { Text = says.Length > 0 ? says : "–", FontFamily = new FontFamily("Consolas"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = NumbersRulesPaper.Ink } });
      matchSays.Children.Add(new TextBlock { Text = "  where a sheet meets its neighbour", VerticalAlignment = VerticalAlignment.Center, Foreground = Hn.Br(this, "HnInk2") });
      match.Children.Add(matchSays);
      Section(sp, "Match Lines Say", "match", match);
    }

    /// <summary>Who numbers the sheets, the parts of the number in order, and how a serial counts.</summary>
    private void NumberTab(StackPanel sp) {
      // Numbers are made for the shown or sample sheet and for the first other non-null sheet in
      // _set, so two lines show the count moving on. Any exception leaves both empty.
      var sample = ShownOrSample(); var ctx = _ctx;
      string num = "", numSecond = "";
      try {
        num = SheetSet.NumberFor(sample, ctx);
        var other = _set.FirstOrDefault(x => x != sample && x != null);
        numSecond = other != null ? SheetSet.NumberFor(other, ctx) : "";
      } catch { }
      var eg = new StackPanel();
      eg.Children.Add(Mono(num.Length > 0 ? num : "–", 10.5, "HnInk"));
      if (numSecond.Length > 0) eg.Children.Add(Mono(numSecond, 10.5, "HnInk"));
      eg.Children.Add(new TextBlock { Text = "counted for you", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });

      var byIt = new StackPanel();
      var box = new StackPanel { Orientation = Orientation.Horizontal };
      // The prefix is the number up to and including its last dash: "L-101" gives "L-". No dash,
      // or a dash only at index 0, gives "".
      string prefix = num; int ds = prefix.LastIndexOf('-'); prefix = ds > 0 ? prefix.Substring(0, ds + 1) : "";
      box.Children.Add(new Border { Background = Hn.Br(this, "HnWindow"), BorderBrush = Hn.Br(this, "HnEdge"),
        BorderThickness = new Thickness(1), Padding = new Thickness(6, 1, 6, 1), Child = Mono(prefix + "▏", 10.5, "HnInk") });
      byIt.Children.Add(box);
      byIt.Children.Add(new TextBlock { Text = "a box on each sheet", FontSize = 10.5, Foreground = Hn.Br(this, "HnInk3") });

      // The two choices are tied to ByHand. Each one sets it in the Naming it is given and lights
      // "who" while hovered.
      Section(sp, "Who Numbers the Sheets", null, Row(2,
        Choice(NumbersAndRevisions.HowWords[0], eg, !_ctx.Nm.ByHand, (nm, kp) => { nm.ByHand = false; }, "who", "Hovering The Suite Numbers Them: the number and the tab light."),
        Choice(NumbersAndRevisions.HowWords[1], byIt, _ctx.Nm.ByHand, (nm, kp) => { nm.ByHand = true; }, "who", "Hovering I Type Each One: each sheet keeps the number typed in its box (the Sheet Table).")));
      // Boxes still holding generated numbers are counted against those IsTyped reports from
      // _start. With 10 sheets and 3 typed, this reads "7 boxes … · 3 typed by hand already".
      if (_ctx.Nm.ByHand) sp.Children.Add(Line(
        $"{NumbersAndRevisions.HowWords[1]}: {_set.Count - _set.Count(x => SheetSet.IsTyped(x, _start))} boxes, filled with today's numbers · {_set.Count(x => SheetSet.IsTyped(x, _start))} typed by hand already",
        "HnInk2", 11.5));

      // ---- the title: pieces in order, with their own switches (SheetSet.PrintParts prints it) ----
      var L = _ctx.Nm.Title;
      // A block is built for each title part, with its text worked out for the sample sheet.
      var blocks = RulesFace.Blocks(L, sg => SheetSet.SegText(sg, sample, _ctx));
      var row = new WrapPanel();
      foreach (var blk in blocks) row.Children.Add(BlockEl(L, blk, blocks));
      var add = new StackPanel { Margin = new Thickness(4, 0, 0, 0), Cursor = Cursors.Hand };
      var box2 = new Border { Height = 38, MinWidth = 40, Padding = new Thickness(8, 0, 8, 0), BorderBrush = Hn.Br(this, "HnSelEdge"),
        BorderThickness = new Thickness(1), Background = Brushes.Transparent, Child = new TextBlock { Text = "＋", FontSize = 18, Foreground = Hn.Br(this, "HnSelInk"),
          VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center } };
      add.Children.Add(box2);
      add.Children.Add(new TextBlock { Text = "Add a Part", FontSize = 10.5, Foreground = Hn.Br(this, "HnSelInk"), HorizontalAlignment = HorizontalAlignment.Center });
      // The click is marked handled so it goes no further, and the add menu opens at this element.
      add.MouseLeftButtonUp += (o, e) => { e.Handled = true; AddMenu(add, L, sample, false); };
      AutomationProperties.SetName(add, "＋ Add a Part");
      row.Children.Add(add);

      var parts = new StackPanel();
      parts.Children.Add(row);
      var made = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
      made.Children.Add(new TextBlock { Text = "Prints ", FontSize = 12, Foreground = Hn.Br(this, "HnInk2"), VerticalAlignment = VerticalAlignment.Bottom });
      // When numbering by hand, the preview shows RecipeNumberFor. Otherwise PrintParts prints the
      // parts from index 0. A failure shows "–".
      string ttl = ""; try { ttl = _ctx.Nm.ByHand ? SheetSet.RecipeNumberFor(sample, _ctx) : SheetSet.PrintParts(L, 0, sample, _ctx); } catch { }
      made.Children.Add(Mono(ttl.Length > 0 ? ttl : "–", 18, "HnInk"));
      parts.Children.Add(made);
      parts.Children.Add(Line("Drag a part to move it · a part with nothing in it is left out with its dash · right-click a part to take it out",
        "HnInk3", 11));
      // Not hovering, the count compares the start naming with the saved plan against the current
      // one. While hovering, the live _ctx is the "before" side.
      parts.Children.Add(CountLine(() => RulesFace.CountLine(RulesFace.Count(
        NumberRows(Hovering ? _ctx : CtxOf(_start, _kpSaved), CtxOf(NmNow, KpNow)))), "num"));
      Section(sp, "The Parts, In Order", "number", parts);

      // ---- a sequence part: its scope and its padding ----
      var serial = L.FirstOrDefault(x => x.K == "sequence");
      if (serial != null) {
        var sel = new WrapPanel();
        sel.Children.Add(new TextBlock { Text = "Serials count ", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
        // The index is captured once. Each setter checks idx < nm.Title.Count, so a naming with
        // fewer parts is left as it is.
        int idx = L.IndexOf(serial);
        sel.Children.Add(Drop(RulesFace.PadWords(serial.Pad),
          RulesFace.Pads.Select<int,KeyValuePair<string,Action<SheetSet.Naming>>>(p => new KeyValuePair<string,Action<SheetSet.Naming>>(RulesFace.PadWords(p),
            nm => { if (idx < nm.Title.Count) nm.Title[idx].Pad = p; })).ToList(), "serial"));
        sel.Children.Add(new TextBlock { Text = " ", FontSize = 12.5 });
        // The "drawing" scope is listed only when the serial already uses it, so it can be kept
        // but not newly picked.
        var scopes = RulesFace.Scopes.Where(x => x[0] != "drawing" || serial.Scope == "drawing").ToList();
        sel.Children.Add(Drop(RulesFace.ScopeWords(serial.Scope),
          scopes.Select<string[],KeyValuePair<string,Action<SheetSet.Naming>>>(x => new KeyValuePair<string,Action<SheetSet.Naming>>(x[1],
            nm => { if (idx < nm.Title.Count) nm.Title[idx].Scope = x[0]; })).ToList(), "serial"));
        sel.Children.Add(new TextBlock { Text = ".", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
        // An amber "was" note appears when the starting sequence part had a different padding.
        var was = _start.Title.FirstOrDefault(x => x.K == "sequence");
        if (was != null && was.Pad != serial.Pad) sel.Children.Add(new TextBlock { Text = "   was " + RulesFace.PadWords(was.Pad), FontSize = 11, Foreground = Hn.Br(this, "HnAmber"), VerticalAlignment = VerticalAlignment.Center });
        Section(sp, "Counting", null, sel);
      }
    }

    /// <summary>One word in the sentence: opens a ContextMenu with the page's DarkMenu frame, and
    /// hovering an item lights what it changes.</summary>
    private Button Drop(string words, List<KeyValuePair<string, Action<SheetSet.Naming>>> items, string lights) {
      // No action is passed because the button's click is wired below to open the menu.
      var b = Hn.BtnSmall(this, words + " ▾", null);
      b.FontWeight = FontWeights.SemiBold;
      b.Click += (s, e) => {
        var m = new ContextMenu { PlacementTarget = b, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var it in items) {
          // Each item is copied to a local so every menu item's handlers keep their own entry.
          var item = it;
          var mi = new MenuItem { Header = item.Key };
          // Hovering an item previews its change on a Naming and lights the given tag.
          mi.MouseEnter += (x, y) => Hover((nm, kp) => item.Value(nm), lights, "Hovering " + item.Key + ": the number and the tab light.");
          // Choosing an item applies it to the live naming, ends the preview and rebuilds the
          // window.
          DropMenu.On(mi, () => { item.Value(_ctx.Nm); ClearHover(); Render(); });
          m.Items.Add(mi);
        }
        // Closing the menu without a choice also ends any preview.
        m.Closed += (x, y) => Unhover();
        // A theming failure is swallowed so the menu still opens unstyled.
        try { DarkMenu.Apply(m, this); } catch { }
        m.IsOpen = true;
      };
      return b;
    }

  }
}
