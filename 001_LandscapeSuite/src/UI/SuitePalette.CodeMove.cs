/*
 * Finds code prefixes that more than one owner prints and resolves them by renaming one side in
 * the project, with a dry run and a commit step for code moves. It also serves colour doors,
 * builds delta tooltip notes, and dispatches the door strings that headings carry.
 * PrefixClashProblems emits findings whose door is "dprefix:<prefix>"; RunDoor splits that back
 * apart and calls DoorPrefixFix, which re-reads the facts and hands a CodeScope to AskCodeMove.
 * OpenCodesWindow wires DryRunCodeMove and CommitCodeMove into the window as delegates. For as
 * long as the dialog is open it shares _prefsRows and _codeUndo with them, and it resets both to
 * null when the dialog closes. FindingFor and AfterDeltaDoor share _deltaLast, and AfterDeltaDoor
 * clears it so the next lookup runs the pass again.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using Db = LandscapeSuite.Data.Db;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LandscapeSuite.Core.Laying;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// The suite's palette in the CAD window.
    /// </summary>
    public partial class SuitePalette : System.Windows.Controls.UserControl
    {
        /// <summary>One finding to decide per printed prefix that more than one owner prints.</summary>
        internal void PrefixClashProblems(ProblemList list, CodeRuleFacts f, HashSet<string> famPresent)
        {
            // PrintedClashes returns, keyed by printed prefix, the owners that print each prefix;
            // only prefixes that have more than one owner come back.
            foreach (var kv in CodeRules.PrintedClashes(PrefixOwners(f), PrintedCodes(f)))
            {
                var key = "codestyle:clash:" + kv.Key;
                // The key is recorded in famPresent before the mute check, so a muted clash still
                // counts as present and only its row is left out.
                famPresent.Add(key);
                if (list.Muted(key)) continue;
                // SideToRename may return null; the consequence text then says "one side" instead
                // of a name.
                var fix = CodeRules.SideToRename(kv.Value);
                var names = string.Join(" and ", kv.Value.Select(o => o.Words).ToArray());
                // The FixDoor "dprefix:" + prefix is split by RunDoor into act "dprefix" and the
                // prefix as rest, which goes to DoorPrefixFix.
                list.Add(new Problem { Producer = "codes", Key = key, Family = "codes",
                    Kind = "prefixclash", Sev = Severity.Decide, Rank = 26, Icon = "Δ",
                    Text = "Prefix " + kv.Key + " is printed by " + names + " — a tag reading " + kv.Key + "-01 could be either",
                    Consequence = "Fix renames " + (fix != null ? fix.Name : "one side") + " in this project and renumbers it — one question first; issued codes are kept.",
                    Fix = "Fix ▸", FixDoor = "dprefix:" + kv.Key });
            }
        }

        /// <summary>Fix one prefix clash: rename one side of it in this project.</summary>
        internal bool DoorPrefixFix(string prefix)
        {
            // The facts are read again here rather than taken from the finding, so a clash that
            // has gone since the list was built is caught below.
            var f = ReadCodeRuleFacts(false);
            if (f == null) { Flash("this project's codes could not be read."); return false; }
            var owners = PrefixOwners(f);
            List<PrefixOwner> clash;
            // Passing prefix ?? "" keeps a null prefix from reaching TryGetValue; a prefix that no
            // longer clashes flashes and returns false.
            if (!CodeRules.PrintedClashes(owners, PrintedCodes(f)).TryGetValue(prefix ?? "", out clash))
            { Flash("that clash is gone — the list was read again."); return false; }
            var side = CodeRules.SideToRename(clash);
            if (side == null) return false;
            // The prefixes of every owner except the side being renamed, compared by reference.
            // The other owners in the clash print the same prefix, so the old prefix stays in this
            // list and SuggestPrefix cannot hand it back.
            var taken = owners.Where(o => !ReferenceEquals(o, side)).Select(o => o.Prefix).ToList();
            var to = CodeRules.SuggestPrefix(side.Name, taken);
            // KeepIssued is set, so issued codes stay as they are, matching what the finding's
            // consequence text promises.
            var scope = new CodeScope { Hardscape = side.Library == "Hardscape", DomainName = side.Library, KeepIssued = true };
            var rules = CodeRuleSet.Current();
            // An application side is scoped by its prefix and written as an app code. A category
            // side is scoped by its id and written as a project category code. Write is only
            // stored on the scope here, not run.
            if (side.IsApplication) { scope.Prefixes.Add(side.Prefix); rules.AppCodes[side.Id] = to; scope.Write = () => { Db.SetAppCode(side.Id, to); }; }
            else { scope.CategoryIds.Add(side.Id); rules.CatCodes[side.Id] = to; scope.Write = () => Db.SetProjectCategoryCodes(new Dictionary<string, string> { { side.Id, to } }); }
            scope.Rules = rules;
            scope.Lines.Add(side.Name + " (" + side.Library + ")   " + side.Prefix + " → " + to + "   — in this project only");
            // Gives "keeps" when the clash had exactly two owners, so one remains, and "keep"
            // otherwise; for owners A and B with A renamed it reads "B keeps" followed by the old
            // prefix.
            scope.Lines.Add(string.Join(" and ", clash.Where(o => !ReferenceEquals(o, side)).Select(o => o.Words).ToArray()) + " keep" + (clash.Count == 2 ? "s " : " ") + side.Prefix + ".");
            // Any answer but Yes returns false, and nothing is reloaded.
            if (AskCodeMove(scope) != MessageBoxResult.Yes) return false;
            // Each refresh has its own try, so a failed library reload still lets the schedules
            // and tags be refreshed.
            try { ReloadLibrary(); } catch (Exception ex) { Fault.Note("SuitePalette — the library after a prefix rename", ex); }
            try { RefreshSchedulesNow(); } catch (Exception ex) { Fault.Note("SuitePalette — the schedules after a prefix rename", ex); }
            // Tags are updated only when scope.Moved is set; CommitCodeMove sets it when its plan
            // had moves.
            if (scope.Moved) { try { UpdateTagsAfterCodeChange(null); } catch (Exception ex) { Fault.Note("SuitePalette — the tags after a prefix rename", ex); } }
            Log("codes › " + side.Name + " is " + to + " in this project" + (scope.Moved ? " — its codes renumbered." : "."));
            return true;
        }

        /// <summary>Fix this clash here: name the item wearing the clashed code, open its override card.</summary>
        internal bool DoorOverrideForClash(string code)
        {
            // A blank code returns false before any map is built.
            if (string.IsNullOrWhiteSpace(code)) return false;
            Dictionary<string, string> map;
            // Builds the softscape code map, which maps an item key to its code; a failure reading
            // it is flashed with the exception message and returns false.
            try { map = ScheduleBuilder.CodeMap(ScheduleBuilder.ScheduleType.Softscape, SchedRows(), CountBlocks(), CountCats(), null, null, false, null, null, null, true, null); }
            catch (Exception ex) { Flash("the codes could not be read — " + ex.Message); return false; }
            // Codes match trimmed and case-insensitive, and the keys are sorted ordinally so that
            // PickToChange always sees them in the same order.
            var keys = map.Where(kv => string.Equals((kv.Value ?? "").Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
            if (keys.Count == 0) { Flash("no item wears " + code + " any more."); return false; }
            var assigned = new Dictionary<string, string>(StringComparer.Ordinal);
            // Stored assignments are keyed like the map keys, with a null variant read as ""; a
            // later assignment for the same key replaces an earlier one.
            foreach (var a in Db.GetProjectCodes())
                if (a != null && a.BlockId != null) assigned[PlantCode.CodeKey(a.BlockId, a.VariantKey ?? "")] = a.Code;
            // PickToChange is given two lookups per key: the item's code override and its stored
            // project assignment.
            var chosen = CodeRules.PickToChange(code, keys,
                k => Db.GetCodeOverride(CodeRules.KeyItemId(k), CodeRules.KeyVariant(k)),
                k => assigned.TryGetValue(k, out var c) ? c : null);
            // The chosen key's item must still be in the project, or nothing opens.
            var def = DefById(CodeRules.KeyItemId(chosen));
            if (def == null) { Flash("the item is not in this project any more."); return false; }
            return OpenCodeOverride(def, CodeRules.KeyVariant(chosen), SchedTypeOf(def));
        }

        /// <summary>What moving the codes would do — nothing saved. Null when the read failed.</summary>
        internal CodeRules.MovePlan DryRunCodeMove(CodeScope scope)
        {
            // An empty plan means nothing to do: no scope, an empty scope, or no current project.
            // Null is kept for an unreadable code list, which CommitCodeMove treats as a failure.
            if (scope == null || !scope.Any) return new CodeRules.MovePlan();
            if ((Db.GetSetting("current_project") ?? "").Length == 0) return new CodeRules.MovePlan();
            var all = Db.GetProjectCodesOrNull();
            if (all == null) return null;
            var cats = CountCats(); var blocks = CountBlocks();
            BuildCodeMaps(cats, blocks, out var softLab, out var hardLab, out var famLab);
            var inScope = new List<Db.CodeAssignment>();
            // Only assignments that InCodeScope places in the scope, using the three label maps,
            // go into the plan.
            foreach (var a in all) if (a != null && InCodeScope(scope, a, softLab, hardLab, famLab)) inScope.Add(a);
            // PlanMove sorts the in-scope assignments into live drops, retired drops and kept
            // issued codes, following scope.FollowRetired and scope.KeepIssued.
            var plan = CodeRules.PlanMove(inScope, scope.FollowRetired, scope.KeepIssued);
            // A fresh code map is built only when live assignments drop. The dropped keys are
            // excluded from the lock and the scope's rules are applied, so the map shows where
            // those codes would land. FillMoves also learns which assignments carry a non-blank
            // override.
            if (plan.LiveDrop.Count > 0)
            {
                var type = scope.Hardscape ? ScheduleBuilder.ScheduleType.Hardscape : ScheduleBuilder.ScheduleType.Softscape;
                // While the codes window is open, its cached rows are used instead of reading the
                // schedule rows again.
                var fresh = ScheduleBuilder.CodeMap(type, _prefsRows ?? SchedRows(), blocks, cats, null, null, false, CodeLock.LoadExcept(plan.DropKeys, scope.Compact), null, null, false, scope.Rules);
                CodeRules.FillMoves(plan, fresh, a => !string.IsNullOrWhiteSpace(Db.GetCodeOverride(a.BlockId, a.VariantKey ?? "")));
            }
            return plan;
        }

        /// <summary>Save and move what the window held but did not write. Returns false when nothing was saved.</summary>
        internal bool CommitCodeMove(CodeScope scope)
        {
            try
            {
                // The plan is worked out again at commit time rather than reused from an earlier
                // dry run, so it matches the database as it stands now.
                var plan = DryRunCodeMove(scope);
                if (plan == null) { Log("codes \u203a this project's codes could not be read — nothing was saved."); return false; }
                // The undo snapshot is taken once per window session: OpenCodesWindow nulls
                // _codeUndo first, the first commit takes it, and later commits add their move
                // counts to it.
                if (_codeUndo == null) _codeUndo = CodeUndo.Take();
                // When the rule cannot be written, this returns before any assignment is cleared.
                if (!WriteRule(scope)) return false;
                // Live drops are cleared with false and retired drops with true; only the live
                // count is reported as dropped.
                var dropped = plan.LiveDrop.Count > 0 ? Db.ClearProjectCodes(plan.LiveDrop, false) : 0;
                if (plan.RetiredDrop.Count > 0) Db.ClearProjectCodes(plan.RetiredDrop, true);
                if (plan.Moves.Count > 0)
                {
                    if (scope.Compact) CodeLock.ArmCompact();
                    // Marks the scope so that DoorPrefixFix knows to update tags afterwards.
                    scope.Moved = true;
                    if (_codeUndo != null) _codeUndo.Moved += plan.Moves.Count;
                }
                Log("codes \u203a " + (scope.DomainName ?? "").ToLowerInvariant() + " — saved; "
                    + plan.Moves.Count + " code(s) moving, " + dropped + " assignment(s) dropped"
                    + (plan.KeptIssued.Count > 0 ? ", " + plan.KeptIssued.Count + " issued code(s) kept" : "") + ".");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception reports that nothing was saved and returns false.
                Fault.Note("SuitePalette.CommitCodeMove — nothing was saved", ex);
                Log("codes › " + ex.Message + " — nothing saved, nothing renumbered.");
                return false;
            }
        }

        /// <summary>
        /// Open the codes window, on the scope a clash names (openOn).
        /// </summary>
        internal void OpenCodesWindow(string openOn = null, bool libraryDefaults = false)
        {
            try
            {
                // Clears any old snapshot so this session's first commit takes a new one.
                _codeUndo = null;
                var w = new CodesWindow(_cats, openOn, libraryDefaults);
                // The window reaches this palette only through these delegates: the question, the
                // dry run, the commit and gap closing.
                w.AskCodeMove = AskCodeMove;
                w.DryRun = DryRunCodeMove;
                w.Commit = CommitCodeMove;
                // After gaps are closed the cached rows are read again, so later dry runs see the
                // new rows.
                w.CloseGaps = lib => { OpenCloseGaps(lib); _prefsRows = SchedRows(); };
                _prefsRows = SchedRows();
                // ShowDialog blocks until the window closes; the cached rows and the undo are
                // cleared right after it returns.
                bool? saved = w.ShowDialog();
                _prefsRows = null;
                var undo = _codeUndo;
                _codeUndo = null;
                // Anything but a true result logs a cancel and skips every reload.
                if (saved != true) { Log("codes › cancelled — nothing changed."); return; }
                ReloadLibrary();
                // A failure to reload the case preference is ignored.
                try { ReloadCasePref(); } catch { }
                RefreshSchedulesNow();
                // The session's undo snapshot goes along only when the window reports renumbered
                // codes.
                if (w.CodesRenumbered) UpdateTagsAfterCodeChange(undo);
                Log("codes › saved.");
            }
            catch (Exception ex) { _prefsRows = null; Log("codes › " + ex.Message); Fault.Note("SuitePalette — the codes window did not open", ex); }
        }

        /// <summary>
        /// The doors a "colours" heading carries: "card:BLOCKID" for the item's own card, "take:BLOCKID"
        /// for the one item, "takeall" for every item of the job that has a gap. Only ever ADDS.
        /// Returns false when the door is not about colours.
        /// </summary>
        internal bool ColourDoor(string door)
        {
            string how, id;
            // When SplitDoor rejects the door, this returns false so the caller can treat it as
            // some other door; from here on it returns true, even for an unknown kind or an
            // exception.
            if (!ColourHealth.SplitDoor(door, out how, out id)) return false;
            try
            {
                if (how == "card")
                {
                    var def = Db.LibraryItem(id);
                    // Still returns true: the door was about colours even though its item is gone.
                    if (def == null) { Log("colours › the library no longer has that item — there is no card to add its colours on."); return true; }
                    OpenLibraryCard(def, null);
                    // Read Health again when the card closes, so the heading moves the moment the
                    // library card gets its colours.
                    System.Windows.Window card;
                    // A Closed handler is attached only when the card is found in _libCards under
                    // the item's id after it opens.
                    if (_libCards.TryGetValue(def.Id, out card) && card != null)
                        card.Closed += (s, e) => { try { LoadHealth(); } catch (Exception ex) { Fault.Note("SuitePalette — Health was not read again after the library card", ex); } };
                    return true;
                }
                if (how == "take" || how == "takeall")
                {
                    var ids = new List<string>();
                    if (how == "take") ids.Add(id);
                    else foreach (var f in ColourHealthGather.Items())
                            if (f.InLibrary && ColourHealth.Missing(f.Mine, f.Library).Count > 0) ids.Add(f.ItemId);
                    int took = 0, colours = 0;
                    foreach (var itemId in ids)
                    {
                        // Example: returns of 2, 0 and 1 give took 2 and colours 3, which logs
                        // "took the library's 3 colours ... of 2 items".
                        int n = Db.TakeLibraryColours(itemId);
                        if (n > 0) { took++; colours += n; }
                    }
                    Log(colours == 0
                        ? "colours › nothing taken — this project's copy already has the library's colours."
                        : "colours › took the library's " + colours + (colours == 1 ? " colour" : " colours")
                          + " into this project's copy of " + took + (took == 1 ? " item" : " items")
                          + " — the colours only; variants, codes and drawings unchanged.");
                    // Schedules are refreshed only when a colour was taken; Health is read again
                    // in every case.
                    if (colours > 0) { try { RefreshSchedulesNow(); } catch (Exception ex) { Fault.Note("SuitePalette — the schedules were not read again after the colours", ex); } }
                    LoadHealth();
                    return true;
                }
                Log("colours › that door is not known: " + door);
            }
            catch (Exception ex) { Fault.Note("SuitePalette — the colours door did not act: " + door, ex); }
            return true;
        }

        internal string DeltaNoteAt(string defId, string variantKey)
        {
            // Matches conflicts on this exact variant, with a null variant on either side read as
            // "".
            return Note(defId, c => string.Equals((c.VariantKey ?? ""), (variantKey ?? ""), StringComparison.Ordinal));
        }
        internal string DeltaNoteUnder(string defId)
        {
            // Matches conflicts on any variant of the item, and excludes those with no variant.
            return Note(defId, c => !string.IsNullOrEmpty(c.VariantKey));
        }
        internal string DeltaNoteAtLightCode(string defId, string code)
        {
            // An empty code returns null without scanning.
            if (string.IsNullOrEmpty(code)) return null;
            return Note(defId, c =>
            {
                string cd, a, b, cq;
                // Only the code part of the split variant key is compared, case-insensitive; the
                // other three parts are ignored.
                CountEngine.SplitVariantKey(c.VariantKey ?? "", out cd, out a, out b, out cq);
                return string.Equals(cd ?? "", code, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>The notes, for the rows this project's pass found — one line per kind, not a word apiece.</summary>
        private string Note(string defId, Predicate<StyleConflict> want)
        {
            // Null when there is no id or when no pass has filled _conflicts.
            if (string.IsNullOrEmpty(defId) || _conflicts == null) return null;
            string s = null;
            foreach (var c in _conflicts)
            {
                // Conflicts of kind "code" never appear in these notes.
                if (c == null || c.Kind == "code") continue;
                if (!string.Equals(c.DefId ?? "", defId, StringComparison.Ordinal)) continue;
                if (!want(c)) continue;
                var line = Line(c);
                if (line == null) continue;
                // A line already contained anywhere in the text gathered so far is skipped, so
                // each kind of line shows once.
                if (s == null) s = line;
                else if (!s.Contains(line)) s = s + "\n" + line;
            }
            return s;
        }
        /// <summary>
        /// One line for one conflict, for a tooltip. A notice gets a "· " (a fact); the others
        /// a "Δ " (something to decide).
        /// </summary>
        private static string Line(StyleConflict c)
        {
            string what;
            // If DeltaWords.What throws, the raw kind is used, or "a style" when the kind is null.
            try { what = DeltaWords.What(c.Kind); } catch { what = (c.Kind ?? "a style"); }
            string where = "";
            // Only the first PerFile entry is shown; a value of 3 under a file "site.dwg" gives "
            // — 3× in site.dwg".
            foreach (var kv in c.PerFile) { where = " — " + kv.Value + "× in " + kv.Key; break; }
            return (c.Notice ? "· " : "Δ ") + what + where;
        }
        internal void OpenDeltaFor(BlockDef def)
        {
            // Errors are logged rather than thrown to the caller.
            try { if (def != null) ShowHealthFor(DeltaKeyFor(def.Id)); }
            catch (Exception ex) { Log("Δ › " + ex.Message); }
        }

        /// <summary>
        /// Run a heading's door — hand-pressed. Splits the action from its path and value and runs
        /// the one action the door names.
        /// </summary>
        internal bool RunDoor(string door)
        {
            bool noDoc = AcadApp.DocumentManager.MdiActiveDocument == null;
            // The busy check runs before the empty-door check, so while a command runs even an
            // empty door flashes.
            if (!LandscapeSuite.Core.Quiescence.DoorMayRun(LandscapeSuite.Core.Quiescence.Busy(), noDoc, door)) { Flash("a command is running — finish it and press again."); return false; }
            if (string.IsNullOrEmpty(door)) return false;
            try
            {
                string openName, then;
                // Open-then doors and dgroupall are handled before the colon split; dgroupall's
                // whole remainder, colons and bars included, goes to its handler.
                if (HealthPlan.SplitOpenThen(door, out openName, out then)) return DoorOpenThen(openName, then);
                if (door.StartsWith("dgroupall:", StringComparison.Ordinal)) return DoorGroupAll(door.Substring("dgroupall:".Length));
                // First COLON only: what comes before it names the action.
                int at1 = door.IndexOf(':');
                // Only the first colon splits, so a drive colon in a path stays in rest:
                // "dfix:C:\a\b.dwg|x" gives act "dfix" and rest "C:\a\b.dwg|x".
                string act = at1 < 0 ? door : door.Substring(0, at1);
                string rest = at1 < 0 ? "" : door.Substring(at1 + 1);
                int bar = rest.LastIndexOf('|');
                // With more than one "|", a tail free of path separators means the FIRST "|"
                // splits the path from the value.
                if (bar >= 0 && rest.IndexOf('|') != bar)
                {
                    string after = rest.Substring(bar + 1);
                    if (after.Length > 0 && after.IndexOf('\\') < 0 && after.IndexOf('/') < 0) bar = rest.IndexOf('|');
                }
                // With no bar, the whole rest is the path and the value is empty.
                string path = bar < 0 ? rest : rest.Substring(0, bar);
                string val = bar < 0 ? "" : rest.Substring(bar + 1);
                // Car-park and unit-mix frames have their own fixers — they must not fall into DoorFix.
                if (act == "dfix2" && path != null && path.StartsWith("carpark:", StringComparison.Ordinal))
                {
                    // The car-park frame handler is run and true is returned whatever it does.
                    LandscapeSuite.Core.CarParks.CarParkHealth.Fix2(path); return true;
                }
                if (act == "dfix2" && path != null && path.StartsWith("unitmix:", StringComparison.Ordinal))
                    return DoorUnitDrawnIn(path, val);
                // Most actions take path and value, but dfixall, dopenall, dunit, dovr and dprefix
                // get the whole rest unsplit.
                switch (act)
                {
                    case "dshow": return DoorShow(path, val);
                    case "dfix": return DoorFix(path, val, false, false);
                    case "dfix2": return DoorFix(path, val, true, false);
                    case "drelay": return DoorReLay(path, val);
                    case "dopen": return DoorOpenFix(path, val);
                    case "duse": return DoorUseThis(path, val);
                    case "dfixdata": return DoorFixData(path);
                    case "dname": return DoorNameIt(path, val);
                    case "dbringin": return DoorBringItIn(path);
                    case "dfixall": return DoorFixAll(rest);
                    case "dopenall": return DoorOpenFixAll(rest);
                    case "dunit": return DoorUnit(rest);
                    case "dunitall": return DoorUnitAll();
                    case "dcodes":
                        {
                            // path is the scope that is out of step, or empty for the window's own default.
                            OpenCodesWindow(string.IsNullOrEmpty(path) ? null : path);
                            return true;
                        }
                    case "dovr": return DoorOverrideForClash(rest);
                    case "dcodetake":
                        return DoorCodeTake(path, val);
                    case "dcodekeep":
                        {
                            bool kept = DoorCodeKeep(path, val);
                            // The delta map is refreshed only when the keep succeeded, and a
                            // failed refresh is ignored.
                            if (kept) { try { RefreshDeltaMap(true); } catch { } }
                            return kept;
                        }
                    case "dprefix":
                        return DoorPrefixFix(rest);
                    case "ditems":
                        {
                            ShowProjectItems();
                            return true;
                        }
                    case "dclearlook":
                    {
                        // Clear the item's symbol on the project.
                        try { Db.SetBlockSymbol(path, null); }
                        catch (Exception ex) { Flash("not cleared — " + ex.Message); return false; }
                        Log("Δ › the presentation Look is no longer this item's symbol on the project — pick a real one in its card.");
                        try { InvalidateJobCaches(); } catch { }
                        try { RefreshDeltaMap(true); } catch { }
                        return true;
                    }
                    // An unknown action is logged and returns false.
                    default: Log("Δ › no such door: " + door); return false;
                }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.RunDoor — " + door, ex); Flash("the door did not act: " + ex.Message); return false; }
        }

        /// <summary>
        /// The finding with this key in the list, listed parts included, or null.
        /// </summary>
        private static Problem KeyIn(List<Problem> list, string key)
        {
            // Searches in list order, checking each finding and then one level of its Parts, and
            // returns the first match.
            if (list == null) return null;
            foreach (var p in list)
            {
                if (p == null) continue;
                if (p.Key == key) return p;
                if (p.Parts != null)
                    foreach (var ch in p.Parts)
                        if (ch != null && ch.Key == key) return ch;
            }
            return null;
        }

        /// <summary>
        /// The finding behind a key. The LAST pass's ON findings, else its DELIBERATE OFFs (the
        /// Fix box toggle), else a fresh pass, else the project's health list — so a row the user
        /// has switched off is still FIXABLE from the box it sits in. Null when none holds it.
        /// </summary>
        private Problem FindingFor(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Looks in the last pass, then in the switched-off rows, and only then pays for a new
            // pass.
            var p = KeyIn(_deltaLast, key);
            if (p != null) return p;
            if (_untaggedOff.TryGetValue(key, out p) && p != null) return p;
            // Not found: run the pass again and look once more.
            try { _deltaLast = DeltaFindings(); }
            catch (Exception ex) { Fault.Note("SuitePalette.FindingFor — the pass did not run", ex); }
            p = KeyIn(_deltaLast, key);
            if (p != null) return p;
            if (_untaggedOff.TryGetValue(key, out p) && p != null) return p;
            // Last, the project's health list.
            try
            {
                if (_problems != null)
                {
                    // The health list is copied into a List because KeyIn takes a List.
                    p = KeyIn(new List<Problem>(_problems.All()), key);
                    if (p != null) return p;
                }
                var proj = Db.GetCurrentProject();
                // When the cached list has no match, problems are collected again for the current
                // project.
                if (proj != null) { p = KeyIn(new List<Problem>(CollectProblems(proj, "FindingFor").All()), key); if (p != null) return p; }
            }
            catch (Exception ex) { Fault.Note("SuitePalette.FindingFor — the health list", ex); }
            return null;
        }

        /// <summary>The handle inside a Key — the last "|" part, when it holds no path separator; null when it is not one.</summary>
        private static string TagHandleInKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // "x|C:\a.dwg|1F2" yields "1F2", while "x|C:\a.dwg" yields null because its tail holds
            // a backslash; a trailing bar yields null too.
            int bar = key.LastIndexOf('|');
            if (bar < 0 || bar == key.Length - 1) return null;
            string h = key.Substring(bar + 1);
            return h.IndexOf('\\') < 0 && h.IndexOf('/') < 0 ? h : null;
        }
        private static DeltaLeg LegOf(Problem p, string path)
        {
            if (p == null || p.Drawings == null) return null;
            foreach (var leg in p.Drawings)
                if (leg != null && DrawingFactsReader.SamePath(leg.Path, path)) return leg;
            return null;
        }
        private List<StyleConflict> ConflictsOf(Problem p)
        {
            var got = new List<StyleConflict>();
            if (p == null || _conflicts == null) return got;
            foreach (var c in _conflicts)
                if (c != null && string.Equals(c.DefId, p.ItemId, StringComparison.Ordinal) && LaidAreaRow.Reads(p.Kind, c.Kind))
                    if (string.Equals((c.VariantKey ?? ""), (p.VariantKey ?? ""), StringComparison.Ordinal))
                        got.Add(c);
            return got;
        }
        private void AfterDeltaDoor(string key)
        {
            // Records when this key's door acted.
            if (!string.IsNullOrEmpty(key)) _deltaFixedAt[key] = DateTime.Now;
            // Clearing the last pass makes FindingFor run it again on its next miss.
            _deltaLast = null; // changed on disk — the pass re-reads
            // When Health is showing, reloading it repaints everything; otherwise the delta map
            // and the rail are refreshed separately.
            if (_health != null) { try { LoadHealth(); } catch (Exception ex) { Fault.Note("AfterDeltaDoor — Health did not repaint", ex); } }
            else
            {
                try { RefreshDeltaMap(true); } catch (Exception ex) { Fault.Note("AfterDeltaDoor — the pass did not run", ex); }
                try { var proj = Db.GetCurrentProject(); if (proj != null) RefreshNeeds(proj); } catch (Exception ex) { Fault.Note("AfterDeltaDoor — the rail did not repaint", ex); }
            }
            // The items inbox follows every door.
            try { ProjectItemsRefresh(); } catch { }
        }
    }
}
