/*
 * Code and drawing-upkeep actions of the palette. It restyles placed hatches after a block's hatch
 * list is saved, and it runs a modal library pick that brings a replacement block into the
 * project. It reads closed project drawings one file per idle dispatcher pass, with Esc stopping
 * the read. It also opens the gap-closing window and builds Health problems for codes that sit off
 * today's rule. _closedRun is the only state carried between calls during a closed read.
 * ReadCodeRuleFacts gathers the rows, categories, definitions and rules that the problem builders,
 * prefix owners, printed codes and door handlers read. Code changes go through GapAct or
 * MoveCodes, which refresh schedules and retag afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using LandscapeSuite.Core;
using LandscapeSuite.Drawing;
using LandscapeSuite.Data;
using LandscapeSuite.Core.Codes;
using LandscapeSuite;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Windows;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// Runs under the LSRESTYLE command. It first pushes the saved hatch list onto the hatches
        /// already placed for this block and variant, then builds any new layers over the drawn
        /// boundaries. The two counts choose the log line: with applied 3 and rebuilt 0, the line
        /// reads "updated 3 placed hatch(es) across the drawing".
        /// </summary>
        private void AfterHatchesChanged(BlockDef def, string variantKey)
        {
            ActCommands.Run("LSRESTYLE", () =>
            {
                try
                {
                    int rebuilt = 0;
                    int applied;
                    // The drawing lock covers both the update and the layer build. The schedules
                    // refresh only after the lock is released.
                    using (UndoGroup.ActLock(AcApp.DocumentManager.MdiActiveDocument))
                    {
                        applied = HatchPlacer.UpdateAllocatedInDrawing(
                            def.Id, variantKey, Db.GetBlockHatches(def.Id, variantKey), true, null);
                        // Save means make it look the way it's saved — a layer
                        // added with Add Another builds over naked boundaries.
                        try
                        {
                            // A null variant reaches this call as an empty string, while the
                            // update above receives it unchanged. Only the callback's second
                            // argument is kept. If the callback never fires, rebuilt stays 0. A
                            // failure here is noted, and the applied count is still logged.
                            HatchPlacer.FixHatches(def.Id, variantKey ?? "", (_, made, __, ___) =>
                            {
                                rebuilt = made;
                            }, true);
                        }
                        catch (System.Exception fx) { Fault.Note("SuitePalette — a newly added hatch layer was not built over the placed boundaries; ⚕ Fix hatches does it", fx); }
                    }
                    RefreshSchedulesNow();
                    // A rebuild takes precedence in the message. Otherwise any applied update is
                    // reported, and with neither the message is just "saved".
                    Log(rebuilt > 0
                        ? "hatches › updated " + applied + " placed hatch(es) and built "
                            + rebuilt + " new layer(s) over what was already drawn."
                        : applied > 0
                            ? "hatches › updated " + applied + " placed hatch(es) across the drawing."
                            : "hatches › saved.");
                }
                catch (System.Exception ex)
                {
                    // A failure in the lock or the update skips the schedule refresh and shows
                    // only the exception message.
                    Log("hatches › " + ex.Message);
                }
            });
        }

        // A scanned plan clogs AutoCAD; these open the cleaner back up.
        internal void CleanBackground_Click(object sender, RoutedEventArgs e)
        {
            // A window that fails to open is logged rather than thrown back into the WPF click
            // handler.
            try { new CleanBackgroundWindow().Show(); }
            catch (System.Exception ex) { Log("clean › " + ex.Message); }
        }

        // The bring-in route, from the library Change opens: arm the
        // picker for what's being replaced and wait for the pick. The
        // picked id joins the project and comes back as the block that
        // replaces the project block.
        internal BlockDef BringInForChange(BlockDef from, Window over)
        {
          // A null block returns null without any log line.
          if (from == null) return null;
          try
          {
            // The library window is found by the id of the block's root category. _libWins is
            // keyed by that id.
            string rootId = RootIdOfCategory(from.CategoryId);
            Category root = _cats.FirstOrDefault(c => c != null && c.Id == rootId);
            if (root == null)
            {
              Log("change item › " + from.Name + "'s library is not in this database.");
              return null;
            }
            // Close the open library (the route reopens the right one
            // as a single root), arm the change grab on the fresh one.
            if (_libWins.TryGetValue(root.Id, out LibraryFinderWindow winA)
              && winA != null && winA.IsLoaded)
            {
              // A failed close is noted, and the route still goes on to open the fresh window.
              try { winA.Close(); }
              catch (System.Exception fx) { Fault.Note("BringInForChange — the open library did not close", fx); }
            }
            string got = null;
            // PushFrame below runs a nested message loop on this frame. The method waits there
            // while the UI keeps pumping, until the pick callback or the window's close sets
            // Continue to false.
            var frame = new System.Windows.Threading.DispatcherFrame();
            LibraryFinderWindow w = ShowLibraryRoot(root,
              lw => lw.ArmChange(from, id =>
              {
                got = id;
                frame.Continue = false;
              }));
            // With no window there is nothing to wait on, so no frame is pushed.
            if (w == null) return null;
            // A failed owner assignment is ignored, and the window opens unowned.
            try { w.Owner = over; } catch { }
            // Closing without a pick must also end the frame. The handler is detached afterwards,
            // so later closes no longer touch this finished frame.
            EventHandler onClosed = (s, e) => frame.Continue = false;
            w.Closed += onClosed;
            Log("change item › the " + root.Name + " library is open — pick what takes "
              + from.Name + "'s place, then Change to This.");
            System.Windows.Threading.Dispatcher.PushFrame(frame);
            w.Closed -= onClosed;
            if (string.IsNullOrEmpty(got))
            {
              Log("change item › the library closed without a pick — nothing changed.");
              return null;
            }
            // After a pick the window may still be open, so it is closed here. Errors are
            // swallowed.
            try { if (w.IsLoaded) w.Close(); }
            catch { }
            // The project is checked after the pick. A pick made with no project open is dropped,
            // and null is returned.
            if (Db.GetCurrentProject() == null)
            {
              Log("change item › no project is open — nothing was brought in.");
              return null;
            }
            // The id is added as a job item and read back as a job block. If that fails, the id is
            // matched case-insensitively against every block.
            Db.AddJobItem(got);
            BlockDef bd = Db.GetJobBlock(got);
            if (bd == null)
              bd = Db.GetAllBlocks().FirstOrDefault(b =>
                b != null && string.Equals(b.Id, got, StringComparison.OrdinalIgnoreCase));
            if (bd == null)
            {
              Log("change item › the pick could not be read back.");
              return null;
            }
            Log("change item › " + bd.Name + " joined the project from the library.");
            // Each refresh sits in its own try, so one failing neither stops the others nor the
            // return of the block.
            try { ReloadLibrary(); } catch { }
            try { ProjectItemsRefresh(); } catch { }
            try { RefreshSchedulesNow(); } catch { }
            return bd;
          }
          catch (System.Exception ex)
          {
            // Any other failure is both noted and logged, and no block is returned.
            Fault.Note("SuitePalette.BringInForChange", ex);
            Log("change item › " + ex.Message);
            return null;
          }
        }

        // "Read all drawings again" is a command like the tag read: it
        // reads what isn't read yet, it shows through the tag read's own
        // strip, Esc stops it and keeps what it read, and there is nothing
        // but the finished report.
        internal bool ClosedReadRunning
        {
          // True only while a run exists and has not finished. EndClosedRead clears _closedRun, so
          // this turns false as soon as a run ends.
          get { return _closedRun != null && !_closedRun.Finished; }
        }
        /// <summary>
        /// The every flag passes to ClosedRows.ToRead unchanged. A second start while a run is
        /// going only flashes a message.
        /// </summary>
        private void StartClosedRead(Project pj, bool every)
        {
          if (pj == null) return;
          if (ClosedReadRunning)
          {
            Flash("Read All Drawings Again is still reading the closed drawings — Esc stops it.");
            return;
          }
          List<string> paths;
          try
          {
            // What may be read is named against the session's drawings
            // as they sit right now — a project drawing open in this
            // session is not read as a file.
            string openNow;
            // The keys of the open-drawing changes form the set of paths not to read, compared
            // case-insensitively.
            var changes = OpenDrawingChanges(out openNow);
            // Only linked drawings with a non-empty path are offered for reading.
            List<string> linked = Db.GetProjectDrawings(pj.Id)
              .Where(d => d != null && !string.IsNullOrEmpty(d.Path))
              .Select(d => d.Path).ToList();
            paths = ClosedRows.ToRead(pj.Id, linked,
              new HashSet<string>(changes.Keys, StringComparer.OrdinalIgnoreCase),
              every);
          }
          catch (System.Exception ex)
          {
            // If the list cannot be built, the start ends with a note and no log line.
            Fault.Note("SuitePalette.StartClosedRead — the closed drawings were not listed", ex);
            return;
          }
          // An empty list logs that nothing needs reading, and no run is created.
          if (paths.Count == 0)
          {
            Log("health › the closed drawings' checks: every file is as last judged — nothing to read.");
            return;
          }
          // Families and mutes are captured once here. Every file in the run is judged against the
          // same set, even if mutes change mid-run.
          var families = ClosedRows.Families();
          var mutes = MuteKeys();
          _closedRun = new ClosedRows.ReadRun(pj.Id, paths,
            (path) => ClosedJudges.Read(path, families, mutes));
          // The strip failing to open is noted, but the run is already set and the read still
          // starts.
          try { TagProgress.OpenRead("Read All Drawings Again", paths.Count); }
          catch (System.Exception fx) { Fault.Note("SuitePalette.StartClosedRead — the strip did not open; the read goes on", fx); }
          Log("health › reading " + paths.Count + " closed drawing"
            + (paths.Count == 1 ? "" : "s") + " for the checks that read the drawing — Esc stops and keeps what was read.");
          // The first file is queued on the dispatcher rather than read inline.
          NextClosedStep();
        }

        // Between steps, on Idle — the sweep's cadence: the esc fires on
        // Idle, and the next file's open waits until the session is quiet.
        private void NextClosedStep()
        {
          // ApplicationIdle priority queues the step behind input and rendering. If queuing
          // throws, the run is ended so ClosedReadRunning does not stay true.
          try { Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)ClosedStep); }
          catch (System.Exception ex)
          {
            Fault.Note("SuitePalette.NextClosedStep", ex);
            EndClosedRead();
          }
        }
        private void ClosedStep()
        {
          // A null run means the read has already ended, so a queued step left over does nothing.
          var run = _closedRun;
          if (run == null) return;
          try
          {
            // Stop is checked before the read and again after it. An Esc pressed during a file
            // cancels the run before the next file starts.
            if (TagProgress.StopNow || ActPulse.EscPressed()) run.Cancel();
            if (!run.Finished)
            {
              // A busy session waits for its idle before the next read.
              if (Quiescence.Busy())
              {
                // A timer that stops on its first tick fires once after SchedRail milliseconds at
                // idle priority. ClosedStep then checks Busy again instead of reading.
                var idle = new DispatcherTimer(DispatcherPriority.ApplicationIdle, Dispatcher)
                { Interval = System.TimeSpan.FromMilliseconds(SchedRail) };
                idle.Tick += (a, b) => { idle.Stop(); ClosedStep(); };
                idle.Start();
                return;
              }
              // The strip shows the file about to be read. With 2 of 5 done, it shows 3 of 5 and
              // the next path.
              TagProgress.ReadAt(run.Done + 1, run.Total, run.NextPath, run.Rows);
              run.Step(System.DateTime.Now);
              if (TagProgress.StopNow) run.Cancel();
            }
            // Each pass either ends the run or queues exactly one more pass. An exception ends the
            // run.
            if (run.Finished) EndClosedRead();
            else NextClosedStep();
          }
          catch (System.Exception ex)
          {
            Fault.Note("SuitePalette.ClosedStep", ex);
            EndClosedRead();
          }
        }
        private void EndClosedRead()
        {
          // The field is cleared before anything else, so ClosedReadRunning is false even if the
          // strip or Health refresh below throws.
          var run = _closedRun;
          _closedRun = null;
          try { TagProgress.Close(); }
          catch { }
          if (run == null) return;
          // A stopped run reports read over total. With Read 4 and Total 10, the line reads
          // "stopped (Esc) — 4 of 10 closed drawings read and kept". Failures append at most the
          // first three notes.
          string line = run.Cancelled
            ? "stopped (Esc) — " + run.Read + " of " + run.Total + " closed drawings read and kept"
            : run.Read + " closed drawing" + (run.Read == 1 ? "" : "s") + " read";
          if (run.Failed > 0)
            line += " · " + run.Failed + " not read (" + string.Join("; ", run.Notes.Take(3)) + ")";
          Log("health › " + line + ".");
          try
          {
            // Needs are recomputed only when a project is current, but Health reloads either way.
            var cp = Db.GetCurrentProject();
            if (cp != null) RefreshNeeds(cp);
            LoadHealth();
          }
          catch (System.Exception fx) { Fault.Note("SuitePalette.EndClosedRead — Health repaints at its next pass", fx); }
        }

        /// <summary>
        /// A missing or empty current_project setting counts as no project. Each window action maps
        /// to its own Db call and runs through GapAct under its own command name. The dialog is
        /// modal, and an unchanged close is logged.
        /// </summary>
        internal void OpenCloseGaps(string library)
        {
          try
          {
            if ((Db.GetSetting("current_project") ?? "").Length == 0)
            {
              Log("codes › no project is open — codes are a fact of a project.");
              return;
            }
            var w = new CloseGapsWindow(library)
            {
              Plans = Db.GapPlans,
              LetGoPlanOf = Db.LetGoPlanFor,
              LetGoSheetsOf = Db.LetGoSheets,
              CloseGapsAct = lib => GapAct("LSCLOSEGAPS", () => Db.CloseGaps(lib)),
              LetGoAct = code => GapAct("LSCODELETGO", () => Db.LetGo(code)),
              PutBackAct = (key, n) => GapAct("LSCODEPUTBACK", () => Db.PutBack(key, n))
            };
            w.ShowDialog();
            if (!w.Changed)
              Log("codes › Close the Gaps — nothing changed.");
          }
          catch (System.Exception ex)
          {
            Fault.Note("SuitePalette.OpenCloseGaps — the window did not open", ex);
            Log("codes › " + ex.Message);
          }
        }

        /// <summary>
        /// Command entry point. It does nothing when there is no palette view, and it opens the
        /// window with a null library.
        /// </summary>
        public static void RenumberFromCommand()
        {
          SuitePalette view = PluginEntry.View;
          if (view == null) return;
          try { view.OpenCloseGaps(null); }
          catch (System.Exception ex) { Fault.Note("LSRENUMBER", ex); }
        }

        // Every mutation refreshes the counts that read the codes.
        private GapResult GapAct(string command, System.Func<GapResult> dbAct)
        {
          // res is set only inside post, so it stays null unless post has run by the time this
          // method returns.
          GapResult res = null;
          System.Action post = () =>
          {
            res = dbAct();
            // A null or failed result skips the log, the schedule refresh and the retag.
            if (res == null || !res.Ok) return;
            Log("codes › " + res.Line + ".");
            foreach (string hl in res.HealthLines)
              Log("codes › Health keeps: " + hl + ".");
            RefreshSchedulesNow();
            // A written code is a text value — it retags without a redraw.
            UpdateTagsAfterCodeChange(null);
          };
          // With no document, or with the drawing already locked here,
          // the change runs at once; otherwise it runs as a command.
          bool noSession;
          // An exception while reading the active document counts as no session, and the change
          // then runs at once.
          try { noSession = AcApp.DocumentManager.MdiActiveDocument == null; }
          catch { noSession = true; }
          if (noSession || DrawingLock.LockedHere())
            post();
          else
            ActCommands.Run(command, post);
          return res;
        }

        /// <summary>
        /// Maps the domain keys to library names; "furn" gives "Furniture". Any other key gives an
        /// empty string.
        /// </summary>
        internal static string LibraryWord(string dom)
        {
          switch (dom)
          {
            case "soft": return "Softscape";
            case "hard": return "Hardscape";
            case "light": return "Lighting";
            case "furn": return "Furniture";
            default: return "";
          }
        }

        /// <summary>
        /// Returns null when the project's codes cannot be read. Loaded categories are preferred
        /// over a fresh flat read. For definitions, the first block seen for an id in
        /// BlocksJobFirst order is kept.
        /// </summary>
        internal CodeRuleFacts ReadCodeRuleFacts(bool withTargets)
        {
          var f = new CodeRuleFacts();
          var rows = Db.GetProjectCodesOrNull();
          if (rows == null) return null; // a closed project — nothing to judge
          f.Rows = rows;
          f.Cats = _cats ?? Db.GetCategoriesFlat();
          foreach (var b in Db.BlocksJobFirst())
            if (b != null && b.Id != null && !f.Defs.ContainsKey(b.Id)) f.Defs[b.Id] = b;
          f.Rules = CodeRuleSet.Current();
          // Two tests go to the rule check. One asks whether a non-blank override exists. The
          // other asks whether the saved keep setting equals the code, trimmed and
          // case-insensitive, so a kept "HS-04" matches a code " hs-04".
          f.Off = CodeRules.OffRule(rows, f.Defs, f.Cats, f.Rules,
            (id, vk) => !string.IsNullOrWhiteSpace(Db.GetCodeOverride(id, vk)),
            a => string.Equals((Db.GetSetting(CodeRules.KeepKey(a.BlockId, a.VariantKey)) ?? "").Trim(),
              (a.Code ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
          if (withTargets)
          {
            // These are the keys of the off-rule codes, compared ordinally.
            var off = new HashSet<string>(StringComparer.Ordinal);
            foreach (var o in f.Off) off.Add(o.Key);
            if (off.Count > 0)
            {
              // The preview is the count with every locked code but the
              // off-rule ones laid back over the rule.
              try
              {
                // Locked codes are loaded except the off-rule ones, so the computed map shows
                // where those codes would land while every other lock holds. Only non-blank
                // results become targets, and a failure leaves Targets empty or partial.
                var realized = ScheduleBuilder.CodeMap(ScheduleBuilder.ScheduleType.Softscape, SchedRows(),
                  CountBlocks(), CountCats(), null, null, false,
                  CodeLock.LoadExcept(off, false), null, null, false, null);
                foreach (var o in f.Off)
                {
                  string to;
                  if (realized.TryGetValue(o.Key, out to) && !string.IsNullOrWhiteSpace(to))
                    f.Targets[o.Key] = to;
                }
              }
              catch (System.Exception fx) { Fault.Note("Health › where the off-rule codes would go", fx); }
            }
          }
          return f;
        }

        /// <summary>
        /// A computed target comes first, then the rule's wording, then "?". For example, "T-07 →
        /// T-03".
        /// </summary>
        internal static string MoveWords(CodeRuleFacts f, CodeRules.OffRuleCode o)
        {
          string to;
          if (f != null && f.Targets.TryGetValue(o.Key, out to))
            return o.Row.Code + " → " + to;
          return o.Row.Code + " → " + (o.Shape != null ? o.Shape.Words : "?");
        }

        /// <summary>
        /// One problem is built per library for issued off-rule codes. The family key is recorded
        /// as present before the mute check, so a muted family still counts as present.
        /// </summary>
        internal void IssuedCodeProblems(ProblemList list, CodeRuleFacts f, HashSet<string> famPresent)
        {
          foreach (var g in f.Off.Where(o => o.Issued).GroupBy(o => o.Library))
          {
            string dom = g.Key;
            string famKey = "codestyle:issued:" + dom;
            famPresent.Add(famKey);
            if (list.Muted(famKey)) continue;
            var lines = new List<ProblemLine>();
            foreach (var o in g)
            {
              string slug = CountEngine.VariantSlug(o.Row.VariantKey ?? "");
              // An empty variant slug is written as "-", so block B12 with no variant gives the
              // row key "B12|-". IssuedRowFor and DoorCodeTake turn "-" back into an empty string.
              string rk = o.Row.BlockId + "|" + (slug.Length == 0 ? "-" : slug);
              lines.Add(new ProblemLine
              {
                Text = o.Row.Code + " · " + (o.Def != null ? o.Def.Name : o.Row.ItemName) + VariantSuffixForLog(o.Row.VariantKey ?? ""),
                Detail = "Went out on the issued set " + o.Row.AssignedRev + "; today's rule gives " + o.Shape.Words + ".",
                Word = "Take Today's Code", Door = "dcodetake:" + rk,
                Tip = "Gives it the code today's rule gives — the next free number — after one question; the tags follow.",
                Word2 = "Keep", Door2 = "dcodekeep:" + rk,
                Tip2 = "Keeps " + o.Row.Code + " as issued; this row stops asking about it."
              });
            }
            // The count sets the wording. One line reads "1 issued code … keep it"; more read
            // "codes … keep each".
            int n = lines.Count;
            list.Add(new Problem
            {
              Producer = "codes", Key = famKey, Family = "codes", Kind = "codeissued",
              Sev = Severity.Decide, Rank = 27, Icon = "Δ",
              Text = LibraryWord(dom) + " — " + n + " issued code" + (n == 1 ? "" : "s")
                + " off today's rule; keep " + (n == 1 ? "it" : "each") + " as issued, or take today's code",
              Consequence = "A code that went out on an issued set never moves by itself.",
              Lines = lines,
              Fix = "Take Today's Codes ▸", FixDoor = "dcodetake:*|" + dom
            });
          }
        }

        /// <summary>
        /// Returns the first project code whose block id matches ordinally and whose variant slug
        /// matches. A null or empty block id finds nothing.
        /// </summary>
        private Db.CodeAssignment IssuedRowFor(string blockId, string slug)
        {
          if (string.IsNullOrEmpty(blockId)) return null;
          if (slug == "-") slug = "";
          foreach (var a in Db.GetProjectCodes())
            if (a != null && a.BlockId == blockId
              && CountEngine.VariantSlug(a.VariantKey ?? "") == (slug ?? "")) return a;
          return null;
        }

        /// <summary>
        /// Stores the current code under the keep key. The off-rule check compares against that
        /// setting, so this row stops being listed.
        /// </summary>
        internal bool DoorCodeKeep(string blockId, string slug)
        {
          var a = IssuedRowFor(blockId, slug);
          if (a == null) { Flash("that code is gone — the list was read again."); return false; }
          Db.SetSetting(CodeRules.KeepKey(a.BlockId, a.VariantKey), a.Code);
          Log("codes › " + a.Code + " kept as issued.");
          return true;
        }

        /// <summary>
        /// A block id of "*" takes every issued off-rule code of the library named by the second
        /// argument. Any other id takes the one block and variant slug. Facts are read with targets
        /// so the question shows each destination.
        /// </summary>
        internal bool DoorCodeTake(string blockId, string slugOrDom)
        {
          var f = ReadCodeRuleFacts(true);
          if (f == null) { Flash("this project's codes could not be read."); return false; }
          var pick = new List<CodeRules.OffRuleCode>();
          foreach (var o in f.Off)
          {
            if (!o.Issued) continue;
            if (blockId == "*")
            {
              if (o.Library == slugOrDom) pick.Add(o);
            }
            else
            {
              string slug = CountEngine.VariantSlug(o.Row.VariantKey ?? "");
              if (o.Row.BlockId == blockId && slug == (slugOrDom == "-" ? "" : slugOrDom)) pick.Add(o);
            }
          }
          if (pick.Count == 0) { Flash("nothing to move — it already wears today's rule."); return false; }
          return MoveCodes(pick, f, "these issued codes take the code today's rule gives them.");
        }

        // One ask, one sweep; the tags and registers follow the count.
        internal bool MoveCodes(List<CodeRules.OffRuleCode> pick, CodeRuleFacts f, string line)
        {
          // The first pick sets the library, so callers must pass a non-empty list. Only "hard"
          // turns on the Hardscape scope.
          string dom = pick[0].Library;
          var scope = new CodeScope
          {
            Hardscape = dom == "hard",
            DomainName = LibraryWord(dom),
            FollowRetired = false,
            Compact = false
          };
          foreach (var o in pick) scope.Keys.Add(o.Key);
          // At most eight moves are listed. Eleven picks show eight lines and "… and 3 more".
          foreach (var o in pick.Take(8))
            scope.Lines.Add(MoveWords(f, o) + "   (" + (o.Def != null ? o.Def.Name : o.Row.ItemName) + ")");
          if (pick.Count > 8) scope.Lines.Add("… and " + (pick.Count - 8) + " more");
          scope.Lines.Add("Only " + (pick.Count == 1 ? "this code moves" : "these " + pick.Count + " codes move")
            + "; " + line + " Every correct code stays, and every gap.");
          // Both a Yes answer and an actual move are needed. Otherwise nothing is refreshed and
          // the result is false.
          if (AskCodeMove(scope) != MessageBoxResult.Yes || !scope.Moved) return false;
          // The schedules and tags refresh separately, so one failing still lets the other run.
          try { RefreshSchedulesNow(); } catch (System.Exception fx) { Fault.Note("SuitePalette — the schedules after a code move", fx); }
          try { UpdateTagsAfterCodeChange(null); } catch (System.Exception fx) { Fault.Note("SuitePalette — the tags after a code move", fx); }
          return true;
        }

        /// <summary>
        /// Applies only when hardscape numbers by application. It lists each live row whose shape
        /// is hardscape with prefix "HS". The lines are sorted case-insensitively, and the text
        /// quotes the first three with "…" when there are more.
        /// </summary>
        internal void NoApplicationProblem(ProblemList list, CodeRuleFacts f, HashSet<string> famPresent)
        {
          if (f.Rules == null || f.Rules.Mode("hard") != "appnum") return;
          var roots = CodeRules.RootsOf(f.Cats);
          var catById = new Dictionary<string, Category>(StringComparer.Ordinal);
          foreach (var c in f.Cats)
            if (c != null && c.Id != null) catById[c.Id] = c;
          var lines = new List<string>();
          foreach (var a in f.Rows)
          {
            if (a == null || a.Retired || string.IsNullOrEmpty(a.BlockId)) continue;
            BlockDef bd;
            if (!f.Defs.TryGetValue(a.BlockId, out bd)) continue;
            CodeShape sh = CodeRules.ShapeFor(f.Rules, roots, catById, bd, a.VariantKey ?? "");
            if (sh == null || sh.Library != "hard" || sh.Prefix != "HS") continue;
            lines.Add(a.Code + " · " + bd.Name + VariantSuffixForLog(a.VariantKey ?? ""));
          }
          if (lines.Count == 0) return;
          // The family is recorded as present before the mute check, as with issued codes.
          famPresent.Add("codestyle:noapp");
          if (list.Muted("codestyle:noapp")) return;
          lines.Sort(StringComparer.OrdinalIgnoreCase);
          int n = lines.Count;
          list.Add(new Problem
          {
            Producer = "codes", Key = "codestyle:noapp", Family = "codes", Kind = "noapp",
            Sev = Severity.Decide, Rank = 29, Icon = "Δ",
            Text = "Hardscape — " + n + " variant" + (n == 1 ? " has" : "s have")
              + " no application: numbered HS-xx under No Application Set ("
              + string.Join(", ", lines.Take(3).ToArray()) + (n > 3 ? "…" : "")
              + "). Set " + (n == 1 ? "its" : "each one's") + " application.",
            Consequence = "Once its application is set, Project Health offers the code today's rule gives it there.",
            Go = "Project Items ▸", Door = "ditems:codestyle:noapp"
          });
        }

        // Every establishment owner under the style now — its abbreviation
        // is the word Establishment Codes puts beside its codes.
        internal List<PrefixOwner> PrefixOwners(CodeRuleFacts f)
        {
          // Only categories with a parent whose root maps to a library become owners. Lighting
          // uses its own prefix, and the others use the category prefix. In application numbering,
          // each application is added as a Hardscape owner.
          var owners = new List<PrefixOwner>();
          var roots = CodeRules.RootsOf(f.Cats);
          foreach (var c in f.Cats)
          {
            if (c != null && c.Id != null && c.ParentId != null)
            {
              string dom = roots.LibraryOf(c.ParentId);
              if (dom.Length == 0) continue;
              owners.Add(new PrefixOwner
              {
                Id = c.Id,
                Library = LibraryWord(dom),
                Name = c.Name ?? "",
                Prefix = dom == "light" ? f.Rules.LightPrefix(c) : f.Rules.CatPrefix(c)
              });
            }
          }
          if (f.Rules.Mode("hard") == "appnum")
            foreach (string a in Db.GetApplications())
              owners.Add(new PrefixOwner
              {
                Id = a, Library = "Hardscape", Name = a,
                Prefix = f.Rules.AppPrefix(a), IsApplication = true
              });
          return owners;
        }

        // Every issued code of the project, resolved to the establishment
        // its application style numbers by.
        private List<CodeRules.PrintedCode> PrintedCodes(CodeRuleFacts f)
        {
          // In application numbering, a hardscape code belongs to the application part of its
          // variant key, and rows without one are skipped. Every other code belongs to its block's
          // category. A category missing from the map gives an empty library and falls to the
          // category case.
          var printed = new List<CodeRules.PrintedCode>();
          bool appNum = f.Rules.Mode("hard") == "appnum";
          var roots = CodeRules.RootsOf(f.Cats);
          var catById = new Dictionary<string, Category>(StringComparer.Ordinal);
          foreach (var c in f.Cats)
            if (c != null && c.Id != null) catById[c.Id] = c;
          foreach (var a in f.Rows)
          {
            if (a == null || a.Retired || string.IsNullOrEmpty(a.BlockId)) continue;
            BlockDef bd;
            if (!f.Defs.TryGetValue(a.BlockId, out bd) || bd.CategoryId == null) continue;
            Category cat;
            catById.TryGetValue(bd.CategoryId, out cat);
            string dom = cat == null ? "" : roots.LibraryOf(cat.ParentId ?? cat.Id);
            if (appNum && dom == "hard")
            {
              string b, v, vg, vr;
              CountEngine.SplitVariantKey(a.VariantKey ?? "", out b, out v, out vg, out vr);
              if (!string.IsNullOrEmpty(v))
                printed.Add(new CodeRules.PrintedCode { OwnerId = v, IsApplication = true, Code = a.Code });
            }
            else
              printed.Add(new CodeRules.PrintedCode { OwnerId = bd.CategoryId, Code = a.Code });
          }
          return printed;
        }
    }
}
