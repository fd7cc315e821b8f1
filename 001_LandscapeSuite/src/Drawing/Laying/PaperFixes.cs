using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Laying;
using LandscapeSuite.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Drawing.Laying
{
  /// <summary>The fixes offered for a sheet's rows: each one worded as a
  /// pressable action, run in the drawing in front (or through a door that
  /// opens the drawing the fix belongs to first).</summary>
  internal static class PaperFixes
  {
    /// <summary>The head of a momentum door: "paperrow:&lt;fix&gt;|&lt;the
    /// drawing the proof is judged in&gt;|&lt;the row's key&gt;".</summary>
    public const string DoorHead = "paperrow:";

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>The door a row's fix goes out by: prefixed with an open of the
    /// drawing the fix is defined in when that drawing is not the one in front.</summary>
    public static string DoorFor(SheetRow row, string fix, string judgedPath, string activePath)
    {
      string momentum = DoorHead + fix + "|" + judgedPath + "|" + (row == null ? "" : row.Key);
      string defined = row != null && !string.IsNullOrEmpty(row.FixIn)
        ? row.FixIn : judgedPath; // the drawing the fix is defined in
      return NeedsOpen(defined, activePath, fix)
        ? "dopenthen:" + defined + "|" + momentum // open the drawing first
        : momentum;
    }

    /// <summary>Whether a fix must open its own drawing first: never for the
    /// answers, the leave and the doors; otherwise when the drawing it is
    /// defined in is not the one in front.</summary>
    public static bool NeedsOpen(string fixIn, string activePath, string fix)
    {
      // The answers, the leave and the doors work on the project's preferences or open a dialog,
      // so they run in whatever drawing is in front.
      if (fix == "isenl" || fix == "isplan" || fix == "notpaper" || fix == "leave" || SheetFixes.IsDoor(fix))
        return false;
      // An empty defined path never asks for an open, even when a drawing is in front.
      return !string.IsNullOrEmpty(fixIn) && !DrawingPath.Same(fixIn, activePath);
    }

    /// <summary>The drawing in front: its saved path, or its name when it
    /// has none.</summary>
    private static string ActivePath()
    {
      try
      {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        // An unsaved drawing has no saved path, so its name stands in and path comparisons are
        // made against that name.
        return doc != null ? DrawingPath.Saved(doc.Name) ?? doc.Name : null;
      }
      catch { return null; }
    }

    /// <summary>A "paperrow:" door (from a Why card, Health, or the sheet): which
    /// door, where the proof was judged, and the row's key.</summary>
    public static bool Door(string door)
    {
      try
      {
        if (door == null || !door.StartsWith(DoorHead, StringComparison.Ordinal))
          return false;
        string[] part = door.Substring(DoorHead.Length).Split('|');
        // Fewer than three parts means no key field at all; an empty key still makes three parts
        // and is looked up as is.
        if (part.Length < 3)
          return false;
        // Rejoins every part after the second, so a row key that itself holds "|" comes back
        // whole; "a|b|c|d" gives fix "a", judged path "b", key "c|d".
        string fix = part[0], judgedPath = part[1], key = string.Join("|", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(part, 2)));
        SheetRow row = Find(judgedPath, key);
        if (row == null)
        {
          Say("that row is not on the sheets any more — they were judged again since.");
          return false;
        }
        return Run(row, fix, judgedPath);
      }
      catch (System.Exception oops)
      {
        Fault.Note("PaperFixes.Door — " + door, oops);
        return false;
      }
    }

    /// <summary>The row by its key, from the live result of that file when
    /// there is one, the kept one when not.</summary>
    private static SheetRow Find(string judged, string key)
    {
      // The live result of an open, judged drawing wins; only when there is none does the kept
      // copy answer, and its time is not used here.
      SheetResult kept = SheetStore.Of(judged)
        ?? SheetStore.Kept(judged, out System.DateTime at);
      // Keys are compared with ==, so ordinal and case-sensitive; the first row with that key is
      // taken.
      return kept == null ? null : System.Linq.Enumerable.FirstOrDefault(kept.Rows, r => r.Key == key);
    }

    /// <summary>A row's actions, worded as a card's own pressable actions.</summary>
    public static List<WhyCardWindow.Press> PressesFor(SheetRow row, string judgedPath)
    {
      List<WhyCardWindow.Press> list = new List<WhyCardWindow.Press>();
      if (row == null)
        return list;
      string active = ActivePath();
      // Same choice as DoorFor and Press: the row's own FixIn when set, otherwise the drawing it
      // was judged in.
      string host = !string.IsNullOrEmpty(row.FixIn) ? row.FixIn : judgedPath; // the drawing the fix is defined in
      string word = System.IO.Path.GetFileNameWithoutExtension(host ?? "");
      // An enlargement question is answered in the project, not in the host drawing, so it keeps
      // the ordinary list below.
      if (SheetIndex.FixElsewhere(row, judgedPath) && row.Kind != SheetKind.AskEnlargement)
      {
        string at = SheetIndex.Short(host);
        // Only the first fix that is not a door becomes the one "Open & Fix" press; any further
        // non-door fixes are not offered in this branch.
        string offered = System.Linq.Enumerable.FirstOrDefault(
          row.Fixes, f => !SheetFixes.IsDoor(f));
        if (offered != null)
          list.Add(new WhyCardWindow.Press
            {
              Words = "Open & Fix in " + at, Primary = true,
              Tip = "Brings " + SheetIndex.Whole(host) + " in front (opens it when closed), goes to it, then "
                + SheetFixes.Words(offered, row) + " — one Ctrl+Z there. " + row.Sheet + " shows it at its next reload.",
              Act = () => Press(row, offered, judgedPath)
            });
        list.Add(new WhyCardWindow.Press
          {
            Words = "Open & Show in " + at,
            Tip = "Brings " + SheetIndex.Whole(host) + " in front (opens it when closed), goes to it and lights it. Nothing changes.",
            Act = () => Press(row, "show", judgedPath)
          });
        // Doors are listed on their own after the two Open presses because they need no other
        // drawing.
        foreach (string f in System.Linq.Enumerable.Where(row.Fixes, SheetFixes.IsDoor))
        {
          // Each lambda must capture its own copy; capturing f would bind every press to one
          // variable.
          string fix = f; // the door reads its own fix, never the loop's last one
          list.Add(new WhyCardWindow.Press
          {
            Words = SheetFixes.Words(fix, row),
            Tip = TipOf(fix, row),
            Act = () => Press(row, fix, judgedPath)
          });
        }
        list.Add(new WhyCardWindow.Press
          {
            Words = "Leave It",
            Tip = "This row, this sheet: its mark goes from the sheet, the tab's count and its Health line drop.",
            Act = () => Press(row, "leave", judgedPath)
          });
        // This branch returns early, so the per-fix list and the tip-worded Leave It below are
        // never added for a fix-elsewhere row.
        return list;
      }
      // Primary goes to the first fix that is not a door; doors before it neither take it nor
      // clear the flag.
      bool first = true;
      foreach (string f in row.Fixes)
      {
        string fix = f;
        string worded = SheetFixes.Words(fix, row);
        bool opensFirst = NeedsOpen(host, active, fix);
        list.Add(new WhyCardWindow.Press
          {
            Words = opensFirst ? "Open & " + worded + " in " + word : worded,
            Tip = opensFirst ? "Opens " + word + " in front, zoomed to it, and does it there: one Ctrl+Z in that drawing." : TipOf(fix, row),
            Primary = first && !SheetFixes.IsDoor(fix),
            Act = () => Press(row, fix, judgedPath)
          });
        if (!SheetFixes.IsDoor(fix)) first = false;
      }
      // An enlargement row is answered by isenl or isplan, so it gets no Leave It.
      if (row.Kind != SheetKind.AskEnlargement)
        list.Add(new WhyCardWindow.Press
        {
          Words = row.Kind == SheetKind.GreyHatch
            ? (row.Laid ? "Leave It: They Are the Real Tiles" : "Leave It: Meant as a Tone") : "Leave It",
          Tip = row.Laid
            ? "This note, this sheet: its mark goes from the sheet. The paving stays exactly as it is laid."
            : "This row, this sheet: its mark goes from the sheet, the tab's count and Health's door row drop.",
          Act = () => Press(row, "leave", judgedPath)
        });
      return list;
    }

    private static string TipOf(string fix, SheetRow row)
    {
      switch (fix)
      {
        case "scale":
          // With no item id the hatch is scaled on its own; with one, every area of that item in
          // the drawing is, per the tip.
          return string.IsNullOrEmpty(row.ItemId)
            ? "Its pattern scale ×" + row.Value.ToString("0.##", Inv) + " in the office's 0.25 steps, its angle and origin kept; one Ctrl+Z."
            : "Every area of it in this drawing ×" + row.Value.ToString("0.##", Inv) + " (its angle and origin kept); its card is not changed; one Ctrl+Z.";
        case "door:card":
          return row.Laid
            ? "Its card: how its colours print in the working drawing (Prints As). Its tiles stay their real size."
            : "";
        case "text25":
          return "Their height to print 2.5 mm at this scale (an MText's runs with it); one Ctrl+Z.";
        case "relay":
          return "The tag engine lifts them and lays them again among the others; one Ctrl+Z puts them back.";
        case "lock":
          return "A wheel turn inside it no longer changes its scale; one Ctrl+Z.";
        case "setscale":
          return "Its scale to the nearest of the drawing's list; one Ctrl+Z.";
        case "anno":
          return "Its annotation scale to its own scale; one Ctrl+Z.";
        case "freeze":
          return row.Theirs
            ? "Their layer frozen in this viewport only: theirs is never written."
            : "The tags' layer frozen in this viewport only; one Ctrl+Z.";
        case "mask":
          return "Each text's background mask on; one Ctrl+Z.";
        case "lts":
          return "Their linetype scale ×" + row.Value.ToString("0.##", Inv) + ", so a dash shows; one Ctrl+Z.";
        case "on":
          return "On its own layout: the viewport prints again; one Ctrl+Z.";
        case "ctb":
          return "The layout's page setup to the office's table, plot styles on (LSPAGESETUP); one Ctrl+Z.";
        case "notpaper":
          return "This area is left out of Not on Any Sheet from now on (a test corner, a reference copy).";
        case "isenl":
          return "Kept with the project: judged as an Enlargement, asked no more.";
        case "isplan":
          return "Kept with the project: judged as a Plan, asked no more.";
        default:
          return "";
      }
    }

    /// <summary>Presses a row's fix: run here when its drawing is the one in
    /// front, otherwise sent through a "paperrow:" door that opens that
    /// drawing first.</summary>
    public static void Press(SheetRow row, string fix, string judgedPath)
    {
      // A null row or empty fix does nothing and says nothing.
      if (row == null || string.IsNullOrEmpty(fix))
        return;
      string active = ActivePath();
      string defined = !string.IsNullOrEmpty(row.FixIn) ? row.FixIn : judgedPath; // the drawing the fix is defined in
      // Other drawing: the fix is not run here but handed to the view as a door string that opens
      // that drawing first, then calls Door, which finds the row again by key.
      if (NeedsOpen(defined, active, fix))
      {
        // The fix belongs to another drawing: the door opens it first.
        string momentum = DoorFor(row, fix, judgedPath, active);
        // With no view bridge the press is silently dropped.
        try { var bridge = PluginEntry.View; if (bridge != null) bridge.RunPaperDoor(momentum); }
        catch (System.Exception oops)
        {
          Fault.Note("PaperFixes — Open & …", oops);
        }
        return;
      }
      Run(row, fix, judgedPath);
    }

    /// <summary>Runs one fix here, in the drawing in front.</summary>
    private static bool Run(SheetRow row, string fix, string judgedPath)
    {
      Document doc = Application.DocumentManager.MdiActiveDocument;
      if (doc == null)
        return false;
      // Here is true when the drawing in front is the one the row was judged in; otherwise the
      // row's XHandles, the handles as seen in another drawing, are used when it has any.
      bool here = DrawingPath.Same(judgedPath, DrawingPath.Saved(doc.Name) ?? doc.Name);
      List<string> handles = here || row.XHandles.Count == 0
        ? new List<string>(row.Handles) : new List<string>(row.XHandles);
      // Away from the judged drawing a fix first goes to Model and lights its items, and
      // afterwards sets the Back mark and writes the done line; in the judged drawing it only
      // runs.
      Func<Action, Action> viewIt = act => () =>
      {
        if (!here) { ToModel(doc); Light(doc, row, handles); }
        act();
        if (!here) Fixed(doc, row, judgedPath);
      };
      switch (fix)
      {
        case "show":
          ActCommands.RunView(() =>
          {
            if (!here)
              ToModel(doc);
            Light(doc, row, handles, here);
          });
          // Only after a show in another drawing is there a sheet to go back to with LSLENSBACK.
          if (!here)
          {
            AsItPrints.SetBack(judgedPath, row.Sheet);
            Say("shown in " + SheetIndex.Short(DrawingPath.Saved(doc.Name) ?? doc.Name) + " · Back to " + row.Sheet + " › LSLENSBACK");
          }
          return true;
        case "scale":
          ActCommands.Run("LSPAPERSCALE", viewIt(() => ScaleToRead(row, handles)));
          return true;
        case "text25":
          ActCommands.Run("LSPAPERTEXT", viewIt(() => TextTo(row, handles)));
          return true;
        case "mask":
          ActCommands.Run("LSPAPERMASK", viewIt(() => Mask(handles)));
          return true;
        case "lts":
          ActCommands.Run("LSPAPERLTS", viewIt(() => LinetypeScale(row, handles)));
          return true;
        case "relay":
          ActCommands.Run("LSPAPERRELAY", viewIt(() => ReLay(row, handles)));
          return true;
        case "lock":
          // The viewport fixes use VpHandle directly, not the handle list chosen above.
          ActCommands.Run("LSVPLOCK", () => Viewport(row, vp => { vp.Locked = true; return row.Viewport + " locked"; }));
          return true;
        case "setscale":
          ActCommands.Run("LSVPSCALE", () => Viewport(row, vp => { vp.CustomScale = row.Value; return row.Viewport + " set to " + row.Arg; }));
          return true;
        case "anno":
          ActCommands.Run("LSVPANNO", () => MatchAnno(row));
          return true;
        case "freeze":
          ActCommands.Run("LSVPFREEZE", () => FreezeHere(row));
          return true;
        case "on":
          ActCommands.Run("LSVPON", () => TurnOn(row));
          return true;
        case "ctb":
          ActCommands.Run("LSPAGESETUP", () => PageSetupAct.Set(row.Arg));
          return true;
        case "isenl":
        case "isplan":
          // True records an Enlargement, false a Plan; the sheet is judged again so the question
          // drops.
          SheetPrefs.AnswerEnlargement(judgedPath, row.Sheet, row.VpHandle, fix == "isenl");
          Rejudge(judgedPath);
          Say(row.Viewport + " of " + row.Sheet + (fix == "isenl" ? " is an Enlargement" : " is a Plan")
            + ": kept with the project, asked no more.");
          return true;
        case "notpaper":
          NotForPaper(row, judgedPath);
          return true;
        case "leave":
          SheetPrefs.LeaveIt(judgedPath, row.Key);
          Rejudge(judgedPath);
          Say(row.Sentence + " — left: its mark on the sheet goes and the count drops.");
          return true;
        default:
          if (SheetFixes.IsDoor(fix))
          {
            OpenDoor(row, fix, judgedPath);
            return true;
          }
          // An unknown fix returns false and Door reports that as not run.
          return false;
      }
    }

    private static void Light(Document doc, SheetRow row, List<string> handles, bool here = false)
    {
      try
      {
        var ids = new List<ObjectId>();
        foreach (string h in handles)
        {
          ObjectId id = IdOf(doc.Database, h);
          if (!id.IsNull)
            ids.Add(id);
        }
        if (ids.Count > 0)
          CalloutPlacer.HighlightSuspects(doc, ids, LightCase.HealthShow, row.Word, out _);
      }
      catch (System.Exception oops)
      {
        Fault.Note("PaperFixes — the work file did not go to the thing", oops);
      }
    }

    /// <summary>Makes the Model tab current when a layout is.</summary>
    private static void ToModel(Document doc)
    {
      try
      {
        if (doc != null && !doc.Database.TileMode)
          LayoutManager.Current.CurrentLayout = "Model";
      }
      catch (System.Exception oops) { Fault.Note("PaperFixes — the work file's Model tab", oops); }
    }

    /// <summary>Sets the Back mark to the sheet and writes the suite's short
    /// done sentence on the fixed drawing.</summary>
    private static void Fixed(Document doc, SheetRow row, string judgedPath)
    {
      AsItPrints.SetBack(judgedPath, row.Sheet);
      try
      {
        doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " " + SheetIndex.FixedWords(
          DrawingPath.Saved(doc.Name) ?? doc.Name, row.Sheet, "LSLENSBACK") + "\n");
      }
      catch { /* no editor to write to */ }
    }

    /// <summary>Lets the open drawing at that path judge its sheets again.</summary>
    private static void Rejudge(string path)
    {
      foreach (Document doc in Application.DocumentManager)
      {
        try { if (DrawingPath.Same(DrawingPath.Saved(doc.Name) ?? doc.Name, path)) { SheetWatch.Rejudge(doc); return; } }
        catch { /* the wrong drawing */ }
      }
    }

    private static void Say(string words)
    {
      try
      {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        if (doc != null)
          doc.Editor.WriteMessage("\n" + Brand.LinePrefix + " On Paper: " + words + "\n");
      }
      catch { /* no editor to write to */ }
    }

    private static ObjectId IdOf(Database db, string h)
    {
      try
      {
        // Handles are hex strings; a bad string, an unknown handle or an erased object all give
        // Null, so callers only test IsNull.
        ObjectId id = db.GetObjectId(false, new Handle(System.Convert.ToInt64(h, 16)), 0);
        return id.IsNull || id.IsErased ? ObjectId.Null : id;
      }
      catch { return ObjectId.Null; }
    }

    /// <summary>Scales the looked-at hatches to read on paper: every model
    /// space hatch of the same card, variant, tags and scale goes to the
    /// target scale (or the ratio rounded up in 0.25 steps); a hatch without
    /// an identity is scaled on its own. Hatches laid at true size are never
    /// scaled.</summary>
    private static void ScaleToRead(SheetRow row, List<string> handles)
    {
      // True-size paving is the real tile size; scaling it would misstate the laid tiles, so
      // nothing changes.
      if (row.Laid)
      {
        Say(row.Look + " is laid at true size: its joints are the real tiles, never scaled. " + (string.IsNullOrEmpty(row.Need) ? "" : row.Need + "."));
        return;
      }
      // A missing or unreadable Arg leaves target 0, and the ratio then decides the new scale.
      double target; double.TryParse(row.Arg, System.Globalization.NumberStyles.Float, Inv, out target);
      double ratio = row.Value;
      // The ratio must be above 1; NaN, 1 or less fails this test. An empty handle list means the
      // hatches lie inside a block.
      if (!(ratio > 1.0) || handles.Count == 0)
      {
        Say("Scale It to Read has nothing it can scale here" +
          (handles.Count == 0 ? " (the hatches lie inside a block: change the block)." : "."));
        return;
      }
      int n = 0, laid = 0, kept = 0;
      bool item = false;
      // Support-path trouble is ignored so the scaling can still run.
      try { HatchImporter.EnsureSupportPath(); } catch { }
      CommandBridge.RunInDocument((doc, tr) =>
      {
        Database db = doc.Database;
        var applied = new List<KeyValuePair<string, double>>();
        var leftPatterns = new List<ObjectId>();
        Action<ObjectId, double> nudge = (id, now) =>
        {
          Scaled s = Rescale(tr, id, now);
          if (s == Scaled.Yes)
            n++;
          else if (s == Scaled.TrueSize)
            laid++;
          else if (s == Scaled.Kept)
            kept++;
        };
        foreach (string h in handles)
        {
          ObjectId id = IdOf(db, h);
          if (id.IsNull)
            continue;
          var hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
          if (hatch == null)
            continue;
          if (LayHatch.IsTrueSize(hatch))
          {
            laid++;
            continue;
          }
          string key;
          int variant;
          // A hatch with no identity stamp and no block id is scaled on its own below.
          if (!HatchPlacer.ReadHatchIdentity(hatch, out key, out variant)
              && !HatchPlacer.TryReadBlockId(hatch, out key))
          {
            leftPatterns.Add(id);
            continue;
          }
          string tags = "";
          try { tags = CountEngine.VariantKey(CountEngine.PlacementTags(hatch)) ?? ""; }
          catch { tags = ""; }
          // The unit-separator character joins card key, tags, variant and pattern into one
          // identity, and splits back cleanly because none of them is expected to contain it.
          string ident = key + "\u001F" + tags + "\u001F" + variant.ToString() +
            "\u001F" + hatch.PatternName;
          // Only the first looked-at hatch of an identity sets the group; its pattern scale is the
          // one others must match.
          if (applied.Any(x => x.Key == ident))
            continue;
          applied.Add(new KeyValuePair<string, double>(ident, hatch.PatternScale));
        }
        foreach (var kv in applied)
        {
          item = true;
          string[] parts = kv.Key.Split('\u001F');
          string k = parts[0], tag = parts[1];
          int variant = int.Parse(parts[2], Inv);
          double now = kv.Value;
          // Each group is scaled from its own current scale: 1.3 × 2.0 = 2.6, rounded up in 0.25
          // steps to 2.75, unless a target is given.
          double newScale = target > 0.0 ? target : InkRule.RoundUp(now * ratio, 0.25);
          // Every hatch of this card, variant and scale in model space.
          foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
          {
            Hatch hatch;
            try { hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch; }
            catch { continue; }
            if (hatch == null)
              continue;
            if (!HatchPlacer.ReadHatchIdentity(hatch, out string hk, out int hv) && !HatchPlacer.TryReadBlockId(hatch, out hk))
              continue;
            string hTags = "";
            try { hTags = CountEngine.VariantKey(CountEngine.PlacementTags(hatch)) ?? ""; }
            catch { hTags = ""; }
            // Only hatches of the same card, variant, tags and current scale change; the relative
            // tolerance keeps 1.0 and 1.0000000001 equal but leaves other scales of that card
            // alone.
            if (!(string.Equals(hk, k, StringComparison.OrdinalIgnoreCase) && hv == variant && string.Equals(hTags, tag, StringComparison.Ordinal) && Math.Abs(hatch.PatternScale - now) <= 1e-9 * Math.Max(1.0, now)))
              continue;
            if (LayHatch.IsTrueSize(hatch))
              continue;
            nudge(id, newScale);
          }
        }
        // The hatches with no identity: each scaled from its own pattern scale.
        foreach (ObjectId id in leftPatterns)
        {
          var hatch = tr.GetObject(id, OpenMode.ForRead) as Hatch;
          if (hatch == null)
            continue;
          // Hatches with no identity are scaled one by one from their own scale, never grouped.
          nudge(id, target > 0.0 ? target : InkRule.RoundUp(hatch.PatternScale * ratio, 0.25));
        }
      });
      // The ratio shows two decimals under 10 and one from 10 up, e.g. ×2.5 and ×12.5.
      string m = "LSPAPERSCALE: " + row.Look + " ×" + ratio.ToString(ratio < 10 ? "0.##" : "0.#", Inv) + " — " + n + (n == 1 ? " hatch" : " hatches") + " in this drawing";
      if (item && n > 0)
        m += "; its card keeps its own scale (this drawing only)";
      if (kept > 0)
        m += "; " + kept + (kept == 1 ? " hatch was" : " hatches were") + " left as " + (kept == 1 ? "it was" : "they were") + " (its lines would have moved)";
      if (laid > 0)
        m += "; " + laid + (laid == 1 ? " laid at true size is" : " laid at true size are") + " the real tiles, never scaled";
      Say(m + (n > 0 ? "; one Ctrl+Z." : "."));
    }

    private enum Scaled { No, Yes, Kept, TrueSize }

    /// <summary>Scales one hatch to the given pattern scale in its own
    /// transaction.</summary>
    /// <returns>Yes: scaled; TrueSize: true-size laid and left exactly as it
    /// was; Kept: positions would have moved and it was left; No: untouched.</returns>
    private static Scaled Rescale(Transaction tr, ObjectId id, double scale)
    {
      if (id.IsNull || !(scale > 0.0))
        return Scaled.No;
      try
      {
        // Each hatch has its own inner transaction so a refused rescale is aborted without undoing
        // the others in the outer one.
        using (Transaction edit = id.Database.TransactionManager.StartTransaction())
        {
          // Opened even on a locked layer, since the fourth argument allows it.
          var hatch = edit.GetObject(id, OpenMode.ForWrite, false, true) as Hatch;
          if (hatch == null || hatch.IsSolidFill || hatch.IsGradient)
          {
            edit.Abort();
            return Scaled.No;
          }
          if (LayHatch.IsTrueSize(hatch))
          {
            edit.Abort();
            return Scaled.TrueSize;
          }
          double already = hatch.PatternScale;
          // Zero or negative scales cannot be multiplied; a scale already within a 1e-12 fraction
          // counts as done.
          if (!(already > 0.0) || Math.Abs(scale - already) <= 1e-12 * already)
          {
            edit.Abort();
            return Scaled.No;
          }
          string fitNote;
          // The factor is relative: going from 1.5 to 3.0 applies 2.0.
          if (HatchRescale.Apply(hatch, scale / already, out fitNote))
          {
            edit.Commit();
            return Scaled.Yes;
          }
          // The rescale refused: the hatch is left exactly as it was.
          edit.Abort();
          Fault.Note("PaperFixes — Scale It to Read left " + id.Handle + " as it was",
            new System.InvalidOperationException(fitNote ?? "its lines would have moved"));
          return Scaled.Kept;
        }
      }
      catch (System.Exception oops)
      {
        Fault.Note("PaperFixes — a hatch was not scaled", oops);
        return Scaled.No;
      }
    }

    /// <summary>Makes each looked-at text print at the sheet height at this
    /// scale; an MText is scaled from its smallest run, its height runs with
    /// it, the words never changed.</summary>
    private static void TextTo(SheetRow row, List<string> handles)
    {
      double h = row.Value;
      if (!(h > 0.0) || handles.Count == 0)
      {
        Say("Make Them 2.5 mm has no text it can change here" + (handles.Count == 0 ? " (the texts lie inside a block or a leader: change those)." : "."));
        return;
      }
      int n = 0;
      CommandBridge.RunInDocument((doc, tr) =>
      {
        foreach (string s in handles)
        {
          ObjectId id = IdOf(doc.Database, s);
          if (id.IsNull)
            continue;
          DBObject o = tr.GetObject(id, OpenMode.ForRead);
          var dbText = o as DBText;
          // An attribute definition is a DBText too, but is not resized here.
          if (dbText != null && !(o is AttributeDefinition))
          {
            ((DBObject)dbText).UpgradeOpen();
            dbText.Height = h;
            n++;
            continue;
          }
          if (o is MText mt)
          {
            double oldH = mt.TextHeight;
            try
            {
              // The smallest run sets the factor, so that run lands at the target height and
              // larger runs keep their proportion; with runs of 1.0 and 2.0 and a target of 2.5,
              // the factor is 2.5.
              double smallest = LensPrint.SmallestRun(mt.Contents, mt.TextHeight);
              if (smallest > 0.0)
                oldH = smallest;
            }
            catch { /* the whole-text height then */ }
            if (!(oldH > 0.0))
              continue;
            double f = h / oldH;
            ((DBObject)mt).UpgradeOpen();
            // The runs and the whole height move by the same factor; if the runs cannot be
            // rewritten the height still moves.
            try { mt.Contents = ScaleRuns(mt.Contents, f); }
            catch { /* unreadable contents: the height still moves */ }
            mt.TextHeight = mt.TextHeight * f;
            n++;
          }
        }
      });
      Say("LSPAPERTEXT: " + n + (n == 1 ? " text" : " texts") + " now print 2.5 mm at " + (row.Den > 1 ? "1:" + row.Den.ToString("0.#", Inv) : "its scale") + "; one Ctrl+Z.");
    }

    /// <summary>Scales the "\H…;" heights inside MText contents by a factor:
    /// only a plain number is rescaled, a relative "3x" height is left alone.</summary>
    public static string ScaleRuns(string contents, double f)
    {
      if (string.IsNullOrEmpty(contents))
        return contents;
      return System.Text.RegularExpressions.Regex.Replace(
        contents, @"\\H(\d*\.?\d+);",
        m =>
        {
          double g;
          if (!double.TryParse(m.Groups[1].Value,
            System.Globalization.NumberStyles.Float, Inv, out g))
            return m.Value;
          return "\\H" + (g * f).ToString("0.####", Inv) + ";";
        });
    }

    /// <summary>Masks each looked-at MText in place with its background fill
    /// in the drawing's background colour; a single-line text has no mask of
    /// its own and is only counted.</summary>
    private static void Mask(List<string> handles)
    {
      int n = 0, single = 0;
      CommandBridge.RunInDocument((doc, tr) =>
      {
        foreach (string s in handles)
        {
          ObjectId id = IdOf(doc.Database, s);
          if (id.IsNull)
            continue;
          DBObject o = tr.GetObject(id, OpenMode.ForRead);
          if (o is MText mt)
          {
            ((DBObject)mt).UpgradeOpen();
            mt.BackgroundFill = true;
            try { mt.UseBackgroundColor = true; } catch { }
            // 1.5 is the mask's border size relative to the text height.
            try { mt.BackgroundScaleFactor = 1.5; } catch { }
            n++;
          }
          else if (o is DBText)
            single++; // a single-line text carries no mask of its own
        }
      });
      Say("LSPAPERMASK: " + n + (n == 1 ? " text masked" : " texts masked") +
        (single > 0 ? "; " + single + " single-line " + (single == 1 ? "text has" : "texts have") +
          " no mask of its own (a wipeout under it, or make it MText)" : "") + "; one Ctrl+Z.");
    }

    /// <summary>Multiplies the looked-at lines' linetype scale so their
    /// dashes show on paper.</summary>
    private static void LinetypeScale(SheetRow row, List<string> handles)
    {
      double f = row.Value;
      // A factor of 1 or less, or NaN, returns without a message.
      if (!(f > 1.0))
        return;
      int n = 0;
      CommandBridge.RunInDocument((doc, tr) =>
      {
        foreach (string s in handles)
        {
          ObjectId id = IdOf(doc.Database, s);
          if (id.IsNull)
            continue;
          var e = tr.GetObject(id, OpenMode.ForWrite) as Entity;
          if (e == null)
            continue;
          // A zero scale is raised to 1e-6 first so the multiplication still gives a positive
          // value.
          e.LinetypeScale = Math.Max(1e-6, e.LinetypeScale) * f;
          n++;
        }
      });
      Say("LSPAPERLTS: " + n + (n == 1 ? " line" : " lines") + " ×" + f.ToString("0.##", Inv) + " linetype scale — their dashes show; one Ctrl+Z.");
    }

    /// <summary>Re-Lay from the sheet: the looked-at tags' targets are read
    /// from the tags themselves, then handed with the tags to erase to the
    /// palette's tag door once the command ends. A tag that names no target
    /// by handle (an older tag) is laid by hand.</summary>
    private static void ReLay(SheetRow row, List<string> handles)
    {
      Document doc = Application.DocumentManager.MdiActiveDocument;
      if (doc == null || handles.Count == 0)
        return;
      var blocks = new HashSet<ObjectId>();
      var hatches = new HashSet<string>(StringComparer.Ordinal);
      var erase = new List<ObjectId>();
      try
      {
        // Read only, under a brief lock.
        using (UndoGroup.ReadLock(doc))
        using (Transaction et = doc.Database.TransactionManager.StartTransaction())
        {
          foreach (string s in handles)
          {
            ObjectId id = IdOf(doc.Database, s);
            if (id.IsNull)
              continue;
            var ml = et.GetObject(id, OpenMode.ForRead) as MLeader;
            if (ml == null)
              continue;
            List<ObjectId> targets = CalloutPlacer.TargetsOf(doc.Database, et, ml);
            // A tag that names no target is not erased; it is left for Tag One by hand.
            if (targets.Count == 0)
              continue;
            erase.Add(id);
            foreach (ObjectId tid in targets)
            {
              DBObject d = et.GetObject(tid, OpenMode.ForRead);
              if (d is Hatch)
                hatches.Add(d.Handle.ToString());
              else if (d is BlockReference)
                blocks.Add(tid);
            }
          }
          et.Commit();
        }
      }
      catch (System.Exception oops)
      {
        Fault.Note("PaperFixes — the tags' things were not read", oops);
      }
      if (erase.Count == 0)
      {
        Say("Re-Lay: these tags name nothing by handle (older tags) — Tag One lays them by hand.");
        return;
      }
      // The list the deferred call captures does not change after this point.
      List<ObjectId> erase2 = erase;
      ActCommands.AfterTheCommand("LSPAPERRELAY",
        v => v.TagSelectedDoor(blocks, hatches, erase2, null));
    }

    private static Viewport VpOf(Transaction tr, Database db, string handle)
    {
      ObjectId id = IdOf(db, handle);
      return id.IsNull ? null : tr.GetObject(id, OpenMode.ForWrite) as Viewport;
    }

    private static void Viewport(SheetRow row, Func<Viewport, string> act)
    {
      string said = null;
      CommandBridge.RunInDocument((doc, tr) =>
      {
        Viewport vp = VpOf(tr, doc.Database, row.VpHandle);
        said = vp == null ? row.Viewport + " of " + row.Sheet + " is not in this drawing now." : act(vp);
      });
      if (said != null)
        Say(said + "; one Ctrl+Z.");
    }

    /// <summary>The viewport's annotation scale matched to its own scale, from
    /// the drawing's scale list.</summary>
    private static void MatchAnno(SheetRow row)
    {
      Viewport(row, vp =>
      {
        ObjectContextCollection contexts = vp.Database.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
        AnnotationScale match = null;
        foreach (ObjectContext c in contexts)
        {
          var a = c as AnnotationScale;
          // The match is within 0.1 % of the viewport's scale, so 1:200 stored as 0.005 still
          // matches 0.0049999; the first one found wins.
          if (a != null && a.Scale > 0 && Math.Abs(a.Scale - vp.CustomScale) <= 0.001 * vp.CustomScale) { match = a; break; }
        }
        if (match == null)
          return "this drawing's scale list holds no annotation scale of " + row.Measure + " — add it to the list, then Match the Viewport";
        vp.AnnotationScale = match;
        return row.Viewport + "'s annotation scale is now " + match.Name;
      });
    }

    /// <summary>The offending layers frozen in the viewport only, never in the
    /// layout. Layers the drawing no longer has are skipped.</summary>
    private static void FreezeHere(SheetRow row)
    {
      // Layer names come joined by the unit-separator character; empty entries are dropped.
      string[] layers = (row.Arg ?? "").Split(new[] { "\u001F" }, StringSplitOptions.RemoveEmptyEntries);
      if (layers.Length == 0)
        return;
      Viewport(row, vp =>
      {
        var table = (LayerTable)vp.Database.LayerTableId.GetObject(OpenMode.ForRead);
        var ids = new ObjectIdCollection();
        foreach (string name in layers)
        {
          if (!table.Has(name))
            continue;
          ids.Add(table[name]);
        }
        if (ids.Count == 0)
          return "the layers are not in this drawing now";
        // Frozen in this viewport only; the layer stays on in the drawing and on other layouts.
        vp.FreezeLayersInViewport(ids.GetEnumerator()); // in this one viewport only
        return string.Join(", ", layers) + " frozen in " + row.Viewport + " only";
      });
    }

    /// <summary>Turns the viewport back on — only when its own layout is the
    /// current one; otherwise he is asked to open that layout first.</summary>
    private static void TurnOn(SheetRow row)
    {
      // The current layout by the system variables.
      string current = "";
      bool model = true;
      try
      {
        current = Convert.ToString(Application.GetSystemVariable("CTAB"), Inv) ?? "";
        // TILEMODE 1 means Model is current, so no layout can match.
        model = Convert.ToInt32(Application.GetSystemVariable("TILEMODE"), Inv) == 1;
      }
      catch { }
      // Layout names are compared case-insensitively, like the tab names they come from.
      if (model || !string.Equals(current, row.Sheet, StringComparison.OrdinalIgnoreCase))
      {
        Say("Turn It On: open the layout " + row.Sheet + " first — AutoCAD turns a viewport on only on its own layout.");
        return;
      }
      Viewport(row, vp =>
      {
        try { vp.On = true; return row.Viewport + " is on"; }
        catch (System.Exception oops) { return "AutoCAD did not turn " + row.Viewport + " on (" + oops.Message + ")"; }
      });
    }

    /// <summary>Out of Not on Any Sheet for good: the bounds of the area's
    /// problem spots and free hatch loops, with a 5 % margin, are written as a
    /// sheet preference and the sheet is judged again.</summary>
    private static void NotForPaper(SheetRow row, string path)
    {
      // With no spots and no loops there is no area to record.
      if (row.Spots.Count == 0 && (row.Loops == null || row.Loops.Count == 0))
        return;
      var pts = new List<Core.Lay.LayPt>(row.Spots);
      if (row.Loops != null)
        foreach (Core.Lay.LayPt[] xy in row.Loops)
          pts.AddRange(xy);
      double minX, minY, maxX, maxY;
      Core.Lay.LayMath.Bounds(pts, out minX, out minY, out maxX, out maxY);
      // The pad is 5 % of the larger side plus one drawing unit, so a single point still gets an
      // area: for a 200 × 80 area the pad is 11.
      double pad = Math.Max(maxX - minX, maxY - minY) * 0.05 + 1.0;
      SheetPrefs.NotMeantForPaper(path, minX - pad, minY - pad, maxX + pad, maxY + pad);
      Rejudge(path);
      Say("that area is Not Meant for Paper: Not on Any Sheet leaves it out from now on.");
    }

    /// <summary>A door fix: the layers book, the pens, the external references
    /// or dimension style dialogs, or the item's card. Nothing of the row is
    /// changed by this.</summary>
    private static void OpenDoor(SheetRow row, string fix, string path)
    {
      string momentum = null;
      switch (fix)
      {
        case "door:layers":
          momentum = "layers:book:" + path + "|" + (row == null ? "" : row.Look);
          break;
        case "door:pens":
          momentum = "layers:pens:" + path; // this drawing's own pens
          break;
        case "door:xrefs":
          // The two Ctrl+C characters cancel any running command first, and the leading "_." runs
          // the English command name unaltered; it is sent only when QueuedCommand.Marked allows
          // it.
          try { Document doc = Application.DocumentManager.MdiActiveDocument; if (doc != null && QueuedCommand.Marked()) doc.SendStringToExecute("\u0003\u0003_.EXTERNALREFERENCES ", true, false, true); } catch { }
          return;
        case "door:dimstyle":
          try { Document doc = Application.DocumentManager.MdiActiveDocument; if (doc != null && QueuedCommand.Marked()) doc.SendStringToExecute("\u0003\u0003_.DIMSTYLE ", true, false, true); } catch { }
          return;
        case "door:hatch":
        case "door:card":
          // Without an item id there is no card to open.
          if (string.IsNullOrEmpty(row.ItemId))
          {
            // No card behind it: the hatch itself is changed in the properties box
            Say("not a suite item: its hatch or block is changed in Properties.");
            return;
          }
          momentum = "card:" + row.ItemId; // the card door: its register window, the card selected
          break;
      }
      try { var bridge = PluginEntry.View; if (momentum != null && bridge != null) bridge.RunPaperDoor(momentum); }
      catch (System.Exception oops) { Fault.Note("PaperFixes — a door", oops); }
    }
  }
}
