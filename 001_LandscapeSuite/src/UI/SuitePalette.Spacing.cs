/*
 * Turns cached per-drawing tag readings into rows for the palette's problem list, handles those
 * rows' show and select actions, and starts batch runs over drawings. The dictionaries
 * _spacingByDoc and _lr1ByDoc are keyed by document name. Row building drops the entries of
 * drawings no longer open, and the row actions read the same entries again. Each Start method
 * fills the shared _batch fields that describe the next run, then calls BeginBatch. If that call
 * fails, the method clears what it set, so a later batch does not inherit it. The file also
 * installs the type-properties callbacks and composes the wording for a drawing-unit mismatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using IOPath = System.IO.Path;

namespace LandscapeSuite.UI {
  public partial class SuitePalette {

    /// <summary>
    /// Builds spacing rows from TagSpacing.HealthRows for each cached reading that has a verdict.
    /// Every row key goes into famPresent before the mute check, so a muted row is still recorded
    /// as present.
    /// </summary>
    private void SpacingRows(ProblemList list, HashSet<string> famPresent) {
      // Case-insensitive so names that differ only in case match the cache keys; a null name is
      // stored as "".
      var open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      try {
        foreach (Document d in Application.DocumentManager) {
          // The per-document try keeps one unreadable document from stopping the scan; the outer
          // try covers the enumeration itself.
          try { open.Add(d.Name ?? ""); } catch { }
        }
      } catch { }
      // Keys are collected first because removing from a dictionary while enumerating its Keys
      // throws.
      var gone = new List<string>();
      foreach (var key in _spacingByDoc.Keys) {
        if (!open.Contains(key)) gone.Add(key);
      }
      foreach (var key in gone) _spacingByDoc.Remove(key);
      // Read once, so every row built in this pass gets the same fix flag.
      bool canFix = !Quiescence.Busy();
      foreach (var entry in _spacingByDoc) {
        CalloutPlacer.SpacingRead read = entry.Value;
        if (read == null || read.Verdict == null) continue;
        foreach (Problem row in TagSpacing.HealthRows(entry.Key, read.Tags, read.Verdict, canFix)) {
          if (famPresent != null) famPresent.Add(row.Key);
          if (!list.Muted(row.Key)) list.Add(row);
        }
      }
    }

    /// <summary>
    /// Resolves the row's handles to ids in this drawing. It gathers the X,Y of each touching pair
    /// (kind "tagtouch") or close pair whose tags both belong to the row, then passes them to
    /// CalloutPlacer. It returns true even when showing fails; the fault is only noted.
    /// </summary>
    private bool DoorShowSpacing(Problem pr, Document doc) {
      bool touching = pr.Kind == "tagtouch";
      DeltaLeg leg = LegOf(pr, doc.Name);
      var handles = new HashSet<string>(leg != null && leg.Handles != null ? leg.Handles : new List<string>(), StringComparer.OrdinalIgnoreCase);
      List<ObjectId> ids = IdsOfHandles(doc, new List<string>(handles));
      // When no handle still resolves, the row is answered with a log line instead of a failure.
      if (ids.Count == 0) {
        Log("Δ › nothing of this row is in " + IOPath.GetFileName(doc.Name ?? "") + " any more — the list re-reads on the next settle.");
        return true;
      }
      var places = new List<Point3d>();
      CalloutPlacer.SpacingRead read;
      if (_spacingByDoc.TryGetValue(doc.Name ?? "", out read) && read != null && read.Verdict != null) {
        foreach (TagSpacing.Pair pair in touching ? read.Verdict.Touch : read.Verdict.Close) {
          string first = read.Tags[pair.A].Handle;
          string second = read.Tags[pair.B].Handle;
          // Both ends must be in the row. For row handles {"1F","2A","3C"}, a pair 1F–2A is
          // placed; a pair 1F–9D is skipped.
          if (first != null && second != null && handles.Contains(first) && handles.Contains(second)) {
            places.Add(new Point3d(pair.X, pair.Y, 0d));
          }
        }
      }
      try {
        // The last argument is true only when the row has at most two handles.
        CalloutPlacer.ShowSpacingPlaces(doc, ids, places, touching, handles.Count <= 2);
      } catch (Exception ex) {
        Fault.Note("SuitePalette.DoorShowSpacing", ex);
      }
      return true;
    }

    /// <summary>
    /// Scans the drawing for leader findings, stores them under its name and shows their count in
    /// the status pane. An exception is noted and leaves the earlier entry in place.
    /// </summary>
    private void Lr1OnSettle(Document doc, string name, bool switched) {
      try {
        if (doc == null) return;
        List<TagLr1.Finding> findings = TagLr1.Scan(doc);
        _lr1ByDoc[name ?? ""] = findings;
        // The signature is the name, a bar, then each handle followed by a comma, e.g.
        // "Site.dwg|1F,2A,".
        var sig = new StringBuilder(name ?? "").Append('|');
        foreach (var finding in findings) sig.Append(finding.Handle).Append(',');
        string now = sig.ToString();
        if (switched || now != _lr1Sig) _lr1Sig = now;
        TagStatusPane.Set(findings.Count);
      } catch (Exception ex) {
        Fault.Note("SuitePalette.Lr1OnSettle", ex);
      }
    }

    private void TagHealthSoon() {
      // Both values are reset before the trail is armed.
      _tagHealthAt = DateTime.MinValue;
      _settleNeedsSig = null;
      ArmTagHealthTrail();
    }

    /// <summary>
    /// Adds one row per open drawing that has leader findings, keyed "tagleaders:" plus the path.
    /// It uses the same pruning as SpacingRows, and its key also reaches famPresent before the mute
    /// check.
    /// </summary>
    private void LeaderRows(ProblemList list, HashSet<string> famPresent) {
      var open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      try {
        foreach (Document d in Application.DocumentManager) {
          try { open.Add(d.Name ?? ""); } catch { }
        }
      } catch { }
      var gone = new List<string>();
      foreach (var key in _lr1ByDoc.Keys) {
        if (!open.Contains(key)) gone.Add(key);
      }
      foreach (var key in gone) _lr1ByDoc.Remove(key);
      foreach (var entry in _lr1ByDoc) {
        List<TagLr1.Finding> findings = entry.Value;
        if (findings == null || findings.Count == 0) continue;
        string rowKey = "tagleaders:" + entry.Key;
        if (famPresent != null) famPresent.Add(rowKey);
        if (list.Muted(rowKey)) continue;
        int past = 0;
        int under = 0;
        var handles = new List<string>();
        foreach (var finding in findings) {
          // A finding that is both Past and Under counts only as past. One with neither flag is
          // counted in neither, but its handle is still listed.
          if (finding.Past) past++;
          else if (finding.Under) under++;
          handles.Add(finding.Handle);
        }
        string file = IOPath.GetFileName(entry.Key);
        bool canFix = !Quiescence.Busy();
        // The Door strings join the row key and the path with a bar. For C:\a\Site.dwg, Door is
        // "dshow:tagleaders:C:\a\Site.dwg|C:\a\Site.dwg".
        list.Add(new Problem {
          Producer = "tags",
          Key = rowKey,
          Path = entry.Key,
          Family = "fault",
          Kind = "tagleaders",
          FixWord = "Select",
          Sev = Severity.Decide,
          Rank = 31,
          Icon = DeltaFamily.Glyph("fault"),
          Subject = TagRuns.HealthTitle(),
          What = TagRuns.HealthWhat(past, under),
          Text = TagRuns.HealthTitle() + " — " + TagRuns.HealthWhat(past, under) + " (" + file + "). They were laid there only where there was no other room; they stay listed until they are moved or the Leader Length setting changes.",
          Drawings = new List<DeltaLeg> {
            new DeltaLeg {
              // IsOpen can be fixed at true because pruning above left only entries for open
              // documents.
              Path = entry.Key,
              Count = findings.Count,
              IsOpen = true,
              Handles = handles,
              CanShow = true,
              CanFix = canFix,
              Why = canFix ? null : "a command is running — finish it first",
              Consequence = "Select puts grips on them, so they can be moved by hand — nothing changes by itself."
            }
          },
          Go = "show ▸",
          Door = "dshow:" + rowKey + "|" + entry.Key,
          Fix = "select ▸",
          FixDoor = "dfix:" + rowKey + "|" + entry.Key
        });
      }
    }

    /// <summary>
    /// Makes the drawing active, switches to Model, and sets the row's tags as the pickfirst
    /// selection so they can be moved by hand. It returns false only for null arguments or when
    /// setting the selection throws.
    /// </summary>
    private bool DoorSelectTags(Problem pr, Document doc) {
      if (pr == null || doc == null) return false;
      var docs = Application.DocumentManager;
      // Assigned only when needed, to avoid a needless document switch.
      if (!ReferenceEquals(docs.MdiActiveDocument, doc)) docs.MdiActiveDocument = doc;
      DeltaLeg leg = LegOf(pr, doc.Name);
      List<ObjectId> ids = leg != null && leg.Handles != null ? IdsOfHandles(doc, leg.Handles) : new List<ObjectId>();
      if (ids.Count == 0) {
        Log("Δ › nothing of this row is in " + IOPath.GetFileName(doc.Name ?? "") + " any more — the list re-reads on the next settle.");
        return true;
      }
      try {
        // A failed layout switch is ignored and the selection is still attempted.
        if (LayoutManager.Current.CurrentLayout != "Model") LayoutManager.Current.CurrentLayout = "Model";
      } catch { }
      try {
        doc.Editor.SetImpliedSelection(ids.ToArray());
      } catch (Exception ex) {
        Fault.Note("SuitePalette.DoorSelectTags", ex);
        return false;
      }
      FocusDrawing();
      Log("Δ › " + ids.Count + " tag" + (ids.Count == 1 ? "" : "s") + " selected in " + IOPath.GetFileName(doc.Name ?? "") + " — move them by hand.");
      return true;
    }

    /// <summary>
    /// Refuses an empty list or a running batch (_unitBatch is set). It sorts the paths by whether
    /// the drawing is open, lists each with its fate in a Yes/No box, and starts the batch only on
    /// Yes.
    /// </summary>
    internal bool StartTitleBlockBatch(List<string> paths, string what) {
      if (paths == null || paths.Count == 0) {
        Flash("no drawing to bring up to date.");
        return false;
      }
      if (_unitBatch != null) {
        Flash("a batch is running — Esc stops it after the current drawing.");
        return false;
      }
      var openOnes = new List<string>();
      var closedOnes = new List<string>();
      foreach (var path in paths) {
        if (DrawingFactsReader.OpenDocFor(path) != null) openOnes.Add(path);
        else closedOnes.Add(path);
      }
      string title = string.IsNullOrEmpty(what) ? "Fill the Title Blocks" : what;
      var ask = new StringBuilder();
      ask.Append(title).Append(" — ").Append(paths.Count).Append(" drawing").Append(paths.Count == 1 ? "" : "s").Append("\n\n");
      ask.Append("Each drawing is opened in AutoCAD in front of you, its title blocks' empty and wrong cells filled from their sources (cells typed by hand are kept) — one Ctrl+Z each — then SAVED and closed, one after another.\n\n");
      foreach (var path in openOnes) ask.Append("  · ").Append(IOPath.GetFileName(path)).Append("  (open — done and left open, not saved)\n");
      foreach (var path in closedOnes) ask.Append("  · ").Append(IOPath.GetFileName(path)).Append("  (opened, done, saved, closed)\n");
      ask.Append("\nEsc stops after the current one. Go ahead?");
      if (MessageBox.Show(ask.ToString(), Brand.Product, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return false;
      // Open drawings are handled first, then the closed ones.
      var order = new List<string>(openOnes);
      order.AddRange(closedOnes);
      _batchCommand = "LSTBUPDATE";
      _batchPrep = null;
      // The action ignores its arguments; Update works on whichever drawing the batch has made
      // current.
      _batchAct = (doc, path) => TitleBlockAct.Update(false, false);
      // e.g. n = 1 gives "1 title block cell filled", n = 3 gives "3 title block cells filled".
      _batchSay = n => n + (n == 1 ? " title block cell" : " title block cells") + " filled";
      _batchZeroIsNothing = true;
      return BeginBatch(order, title);
    }

    /// <summary>
    /// On each failure path, then is called with nothing done: (0, 0, empty) for no paths, or (0,
    /// paths.Count, one note) when a batch is running or BeginBatch fails. Each drawing's action
    /// returns the clouds from IssueExtra plus the cells Update writes.
    /// </summary>
    internal bool StartIssueWrites(List<string> paths, string letter, bool snapTaken, Action<int, int, List<string>> then, Dictionary<string, int> written = null) {
      if (paths == null || paths.Count == 0) {
        if (then != null) {
          try { then(0, 0, new List<string>()); }
          catch (Exception ex) { Fault.Note("SuitePalette.StartIssueWrites — then", ex); }
        }
        return false;
      }
      if (_unitBatch != null) {
        Flash(IssueWrites.What(letter) + " is issued, but a batch is running — its title blocks take it at their next LSTBUPDATE (Before It Goes ▸ Fill Them).");
        if (then != null) {
          try { then(0, paths.Count, new List<string> { "a batch was running" }); }
          catch (Exception ex) { Fault.Note("SuitePalette.StartIssueWrites — then", ex); }
        }
        return false;
      }
      _batchCommand = "LSTBUPDATE";
      _batchPrep = null;
      // The local copy keeps the action using this callback even after the field is cleared below.
      var extra = IssueExtra;
      _batchAct = (doc, path) => {
        int clouds = 0;
        if (extra != null) {
          try { clouds = extra(doc, path); }
          catch (Exception ex) { Fault.Note("SuitePalette.StartIssueWrites — the comments' clouds", ex); }
        }
        int cells = TitleBlockAct.Update(false, false);
        // Keyed by path, with "" for null; a repeated path keeps its last count.
        if (written != null) written[path ?? ""] = cells;
        // e.g. 2 clouds plus 5 cells reports 7.
        return clouds + cells;
      };
      // With both a callback and an extra, clearing IssueExtra waits until the callback runs;
      // otherwise it is cleared now.
      if (then != null && extra != null) {
        var inner = then;
        then = (done, skipped, notes) => {
          IssueExtra = null;
          inner(done, skipped, notes);
        };
      } else {
        IssueExtra = null;
      }
      _batchSay = n => IssueWrites.What(letter) + " written · " + n + (n == 1 ? " title block cell" : " title block cells");
      _batchZeroIsNothing = true;
      _batchNoSnap = snapTaken;
      _batchThen = then;
      _batchSaveOpen = true;
      if (BeginBatch(paths, "Write " + IssueWrites.What(letter) + " Into the Title Blocks")) return true;
      // Undoes the fields set above. In the deferred case, the wrapped callback called below
      // clears IssueExtra as well.
      _batchThen = null;
      _batchNoSnap = false;
      _batchSaveOpen = false;
      _batchAct = null;
      _batchPrep = null;
      _batchCommand = null;
      _batchSay = null;
      _batchZeroIsNothing = false;
      if (then != null) {
        try { then(0, paths.Count, new List<string> { "the batch did not start" }); }
        catch (Exception ex) { Fault.Note("SuitePalette.StartIssueWrites — then", ex); }
      }
      return false;
    }

    /// <summary>
    /// Runs a save-only batch: no command and no action. An empty list counts as success and calls
    /// then at once; a running batch returns false without calling then.
    /// </summary>
    internal bool StartIssueSave(List<string> paths, Action<int, int, List<string>> then) {
      if (paths == null || paths.Count == 0) {
        if (then != null) then(0, 0, new List<string>());
        return true;
      }
      if (_unitBatch != null) {
        Flash("a batch is running — nothing was issued; press Issue again once it has ended.");
        return false;
      }
      _batchCommand = null;
      _batchPrep = null;
      _batchAct = null;
      _batchSay = null;
      _batchZeroIsNothing = false;
      _batchSaveOnly = true;
      _batchNoSnap = true;
      _batchThen = then;
      if (BeginBatch(paths, "Save Before the Issue")) return true;
      // Only the flags this method turned on are reset; the fields it nulled stay null.
      _batchSaveOnly = false;
      _batchNoSnap = false;
      _batchThen = null;
      return false;
    }

    /// <summary>
    /// True when any open drawing with unsaved changes matches the path, either as normalized or
    /// exactly as given.
    /// </summary>
    internal bool OpenWithChanges(string path) {
      if (string.IsNullOrEmpty(path)) return false;
      // When Normalize returns null, the raw path is used.
      string normal = DrawingPath.Normalize(path) ?? path;
      foreach (var dirty in DirtyOpenPaths()) {
        if (DrawingFactsReader.SamePath(dirty, normal) || DrawingFactsReader.SamePath(dirty, path)) return true;
      }
      return false;
    }

    /// <summary>
    /// Proposes revision clouds in each drawing through LSREVCLOUDS, leaving the drawings open and
    /// taking no snapshot.
    /// </summary>
    internal bool StartProposeClouds(List<string> paths) {
      if (paths == null || paths.Count == 0) {
        Flash("no issued sheet has a change inside its cut — no cloud to propose.");
        return false;
      }
      if (_unitBatch != null) {
        Flash("a batch is running — Esc stops it after the current drawing.");
        return false;
      }
      _batchCommand = "LSREVCLOUDS";
      _batchPrep = null;
      _batchAct = (doc, path) => RevClouds.ProposeHere();
      _batchSay = n => n + (n == 1 ? " cloud" : " clouds") + " proposed";
      _batchZeroIsNothing = true;
      _batchLeaveOpen = true;
      _batchNoSnap = true;
      if (BeginBatch(paths, "Propose the Clouds")) return true;
      _batchLeaveOpen = false;
      _batchNoSnap = false;
      _batchAct = null;
      _batchCommand = null;
      _batchSay = null;
      _batchZeroIsNothing = false;
      return false;
    }

    /// <summary>
    /// Rewrites the title blocks of open drawings only. It fails silently on an empty list or a
    /// running batch. Per-path cell counts are gathered case-insensitively and handed to then with
    /// the batch notes.
    /// </summary>
    internal bool StartTitleBlockFollow(List<string> openPaths, Action<Dictionary<string, int>, List<string>> then) {
      if (openPaths == null || openPaths.Count == 0) return false;
      if (_unitBatch != null) return false;
      var results = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      _batchCommand = "LSTBUPDATE";
      _batchPrep = null;
      _batchAct = (doc, path) => {
        int cells = TitleBlockAct.Update(false, false);
        results[path ?? ""] = cells;
        return cells;
      };
      _batchSay = n => n + (n == 1 ? " title block cell" : " title block cells") + " written · the saved title block";
      _batchZeroIsNothing = false;
      _batchLeaveOpen = true;
      _batchNoSnap = true;
      _batchOpenOnly = true;
      // The done and skipped counts are dropped; null notes become an empty list.
      _batchThen = (done, skipped, notes) => {
        if (then != null) then(results, notes ?? new List<string>());
      };
      if (BeginBatch(openPaths, "Give the Open Sheets the Saved Title Block")) return true;
      // Here one ResetBatch call clears the fields, instead of resetting each field.
      ResetBatch();
      return false;
    }

    internal void SayLine(string line) {
      Log(line);
    }

    /// <summary>
    /// Installs two static callbacks on TypePropertiesWindow. Each defers its work through
    /// BeginInvoke, so the card opens after the calling handler has returned.
    /// </summary>
    private void InstallTypeProps() {
      TypePropertiesWindow.PieceLikeThis = (def, vk) => {
        Dispatcher.BeginInvoke(new Action(() => {
          try {
            // Site items open a new site type. If this check throws, the method returns without
            // trying the Hardscape card.
            if (def != null && IsSiteItem(def)) {
              OpenNewSiteType(def, null, vk);
              return;
            }
          } catch (Exception ex) {
            Fault.Note("SuitePalette — New Type Like This did not open the card", ex);
            return;
          }
          try {
            if (def != null) OpenJobItemCard(def, "Hardscape", vk, false, null, false, false, TypePropsLikeThis);
          } catch (Exception ex) {
            Fault.Note("SuitePalette — New Piece Like This did not open the card", ex);
          }
        }));
      };
      TypePropertiesWindow.RenameItem = (def, vk) => {
        Dispatcher.BeginInvoke(new Action(() => {
          try {
            // Rename opens the same Hardscape card, with "size" as its last argument.
            if (def != null) OpenJobItemCard(def, "Hardscape", vk, false, null, false, false, "size");
          } catch (Exception ex) {
            Fault.Note("SuitePalette — Rename did not open the card", ex);
          }
        }));
      };
    }

    /// <summary>
    /// Chains onto the sheet's VariantSaved so that, after any earlier handler runs, the first
    /// saved variant with a non-empty key opens its Properties window if TypePropertiesWindow.Takes
    /// it. Later saves do nothing more.
    /// </summary>
    private void TypePropsLikeOnOpen(CardSheetWindow sheet, BlockDef def) {
      try {
        Action<string, string> had = sheet.VariantSaved;
        bool opened = false;
        sheet.VariantSaved = (key, line) => {
          if (had != null) had(key, line);
          // The opened flag is captured by the closure, so Properties opens at most once per
          // sheet.
          if (opened || string.IsNullOrEmpty(key)) return;
          opened = true;
          try {
            if (TypePropertiesWindow.Takes(def, key)) TypePropertiesWindow.Open(null, def, key, null);
          } catch (Exception ex) {
            Fault.Note("SuitePalette — the new piece's Properties did not open", ex);
          }
        };
        sheet.LikeThisOnOpen();
      } catch (Exception ex) {
        Fault.Note("SuitePalette — the card did not open making a piece like this", ex);
      }
    }

    internal static string UnitMismatchWords(string file, string drawingUnit, string projectUnit) {
      // A null file name reads as "This drawing".
      return (file ?? "This drawing") + " is labelled " + BlockHarvester.UnitsWord(drawingUnit) + "; the project is " + BlockHarvester.UnitsWord(projectUnit) + ". Its lines are read in " + projectUnit + " (10 drawn reads as 10 " + projectUnit + "), never rescaled. Answer it before the issue: the label is wrong, or it was drawn in " + drawingUnit + ".";
    }

    /// <summary>
    /// The factor is the drawing unit's meters divided by the project unit's, falling back to 1
    /// when the project value is not positive. If MetersPer gave 0.001 for the drawing unit and 1
    /// for the project unit, 12000 × 8000 would also read as 12 × 8.
    /// </summary>
    internal static string UnitEvidenceWords(double w, double h, string drawingUnit, string projectUnit) {
      var ci = CultureInfo.InvariantCulture;
      // Values of 100 and up are grouped with no decimals; smaller ones keep up to two. e.g. 12000
      // gives "12,000" and 3.456 gives "3.46".
      Func<double, string> num = v => v >= 100d ? v.ToString("#,##0", ci) : v.ToString("0.##", ci);
      double projectMeters = CountEngine.MetersPer(projectUnit);
      double drawingMeters = CountEngine.MetersPer(drawingUnit);
      double factor = projectMeters > 0d ? drawingMeters / projectMeters : 1d;
      return "Its extents are " + num(w) + " × " + num(h) + ": read in " + projectUnit + " that is " + num(w) + " × " + num(h) + " " + projectUnit + "; drawn in " + drawingUnit + " it would be " + num(w * factor) + " × " + num(h * factor) + " " + projectUnit + ". If the second is the site, scale the lines yourself (SCALE, base 0,0, factor " + factor.ToString("0.######", ci) + ") and then press The Label Is Wrong. The suite never rescales a drawing.";
    }

    /// <summary>
    /// Needs the drawing open. It logs the extents read both ways, then shows the row through
    /// DoorShow; any exception is noted and flashed, and returns false.
    /// </summary>
    private bool DoorUnitDrawnIn(string key, string path) {
      try {
        string projectUnit = ThumbnailService.ProjectUnitName() ?? "";
        Document doc = DrawingFactsReader.OpenDocFor(path);
        if (doc == null) {
          Flash("open the drawing first — Open & Show");
          return false;
        }
        Database db = doc.Database;
        // "?" stands in when the unit has no short name.
        string drawingUnit = BlockHarvester.UnitsShort(db.Insunits) ?? "?";
        double w = 0d;
        double h = 0d;
        try {
          w = Math.Abs(db.Extmax.X - db.Extmin.X);
          h = Math.Abs(db.Extmax.Y - db.Extmin.Y);
        } catch { }
        // Extents that could not be read, or are beyond 1e20 as in AutoCAD's inverted extents for
        // an empty drawing, are reported as 0 × 0.
        if (w > 1e20 || h > 1e20) {
          w = 0d;
          h = 0d;
        }
        Log("Units › " + IOPath.GetFileName(path) + " · " + UnitEvidenceWords(w, h, drawingUnit, projectUnit));
        return DoorShow(key, path);
      } catch (Exception ex) {
        Fault.Note("SuitePalette.DoorUnitDrawnIn", ex);
        Flash("not shown — " + ex.Message);
        return false;
      }
    }
  }
}
