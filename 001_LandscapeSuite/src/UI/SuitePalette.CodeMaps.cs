using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Clipper2Lib;
using LandscapeSuite.Core;
using static LandscapeSuite.Core.ScheduleBuilder;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette : UserControl
    {
        private static void ShowChanged(Autodesk.AutoCAD.ApplicationServices.Document doc,
            Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, string> before,
            string fromId, BlockDef to, int n)
        {
            // A glow is extra. Any failure is only noted and never reaches the caller.
            try
            {
                // Snapshot covers both the old and the new block, so Changed can compare against
                // before.
                var after = ChangeGlow.Snapshot(doc, new[] { fromId, to.Id });
                // The COUNT, never the objects (glossary 4b): a glow has only ever
                // lit the objects that CHANGED, and a repeat changes none of them.
                ChangeGlow.Show(doc, ChangeGlow.Changed(before, after, to.Id),
                    AssignRules.ChangedWords(n, to.Name, null, true),
                    LightLook.ChangedChip(n, to.Name));
            }
            catch (System.Exception ex) { Fault.Note("SuitePalette.ShowChanged — nothing glows", ex); }
        }

        /// <summary>
        /// The dimension/application/laying_pattern the two calls are handed, from a
        /// variant key. Empty parts are sent as "" the way the library has always been.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> VariantDictOf(string key)
        {
            string d, a, l, f;
            CountEngine.SplitVariantKey(key, out d, out a, out l, out f);
            // A null part is sent as "", never null. All four keys are always present.
            return new System.Collections.Generic.Dictionary<string, string>
            {
                { "dimensions", d ?? "" },
                { "application", a ?? "" },
                { "laying_pattern", l ?? "" },
                { "finish", f ?? "" },
            };
        }

        /// <summary>
        /// Which schedule type a category tree settles on. Only the Name is read
        /// (glossary 32): the system's own roots are "Softscape", "Hardscape",
        /// "Lighting" and "Furniture". A block whose category cannot be placed in a
        /// tree is soft.
        /// </summary>
        private ScheduleType SchedTypeOf(BlockDef b)
        {
            // A site root is tested before the named roots, so it always gives SiteElements.
            string dom = CodeDomainOf(b);
            if (Libraries.IsSiteRoot(dom)) return ScheduleType.SiteElements;
            if (string.Equals(dom, "Hardscape", StringComparison.OrdinalIgnoreCase)) return ScheduleType.Hardscape;
            if (string.Equals(dom, "Lighting", StringComparison.OrdinalIgnoreCase)) return ScheduleType.Lighting;
            if (string.Equals(dom, "Furniture", StringComparison.OrdinalIgnoreCase)) return ScheduleType.SiteFurniture;
            return ScheduleType.Softscape;
        }
        private string CodeDomainOf(BlockDef b)
        {
            if (b == null) return "Softscape";
            Category cat = _cats.FirstOrDefault(c => c.Id == b.CategoryId);
            if (cat == null) return "Softscape";
            Category root = cat; int g = 0;
            // The walk climbs to the top ancestor, with at most 8 steps so a cycle cannot loop
            // forever. A missing parent keeps root where it is, so the loop simply runs out its
            // count.
            while (root != null && root.ParentId != null && g++ < 8)
                root = _cats.FirstOrDefault(c => c.Id == root.ParentId) ?? root;
            // An unnamed root counts as soft, the same as a block with no category.
            return (root != null && !string.IsNullOrEmpty(root.Name)) ? root.Name : "Softscape";
        }
        private bool CodeDomainIsHardscape(BlockDef b)
        {
            // The site roots count as hardscape here as well as "Hardscape" itself.
            return string.Equals(CodeDomainOf(b), "Hardscape", StringComparison.OrdinalIgnoreCase)
                || Libraries.IsSiteRoot(CodeDomainOf(b));
        }
        // The sheet row's ▸ Code… — the code override window for the item and
        // variant on the clicked row, under the schedule type it is shown in.
        private void Ctx_SchedCode_Click(object sender, RoutedEventArgs e)
        {
            BlockDef b = SchedRowBlock();
            if (b == null) { Log("code › highlight a schedule row first."); return; }
            // A compact pick shows its own schedule type. That type is used so the code matches
            // the sheet the row was clicked in.
            ScheduleType type = _compactPick != null ? _compactType : SchedTypeOf(b);
            // The variant of the line that was clicked — the per-line identity.
            string vk = SchedRowVariantKey() ?? "";
            OpenCodeOverride(b, vk, type);
        }

        internal bool OpenCodeOverride(BlockDef b, string vk, ScheduleType type)
        {
            if (b == null) return false;
            vk = vk ?? "";
            string auto = null;
            try
            {
                // CodeMap is asked for this one item and variant. Any failure leaves auto null,
                // and the item's name is shown instead.
                ScheduleBuilder.CodeMap(type, SchedRows(), CountBlocks(), CountCats(), b.Id, vk,
                        false, null, null, null, false, null)
                    .TryGetValue(PlantCode.CodeKey(b.Id, vk), out auto);
            }
            catch { }
            // With no rule code, the window shows the block name as the automatic code.
            if (string.IsNullOrEmpty(auto)) auto = b.Name;
            string label = b.Name + VariantSuffixForLog(vk);
            try
            {
                // Taken: this dialog EDITS — this item's own code is allowed.
                string self = PlantCode.CodeKey(b.Id, vk);
                CodeOverrideWindow w = new CodeOverrideWindow(label, auto,
                    Db.GetCodeOverride(b.Id, vk))
                { TakenBy = typed => CodeTakenBy(typed, self, b.Id),
                  TagCount = CodeOverrideWindow.CountTagsOf(b.Id) };
                // Anything but OK leaves the stored override untouched.
                if (w.ShowDialog() != true) return false;

                // An empty override is stored as such, and the log reports it as following the
                // rule.
                Db.SetCodeOverride(b.Id, vk, w.Override);
                // Schedules are refreshed before the tags are updated, so the tags read the new
                // codes.
                RefreshSchedulesNow();
                UpdateTagsAfterCodeChange(null);
                Log("code › " + label + " → " + (string.IsNullOrEmpty(w.Override)
                    ? "follows the rule" : "\"" + w.Override + "\""));
                return true;
            }
            catch (Exception ex) { Log("code › " + ex.Message); return false; }
        }
        /// <summary>Which OTHER code a wanted code is taken by — from this project's codes.</summary>
        private string CodeTakenBy(string typed, string selfKey, string selfItem)
        {
            try
            {
                var assigned = new System.Collections.Generic.List<KeyValuePair<string, string>>();
                var names = new System.Collections.Generic.Dictionary<string, string>(
                    StringComparer.Ordinal);
                // The DRAWN ORDER (glossary 4a): a code taken by a drawn schedule
                // row counts as taken.
                try
                {
                    // Softscape in drawn order. A code that shows on a drawn row counts as taken
                    // even if it was never stored.
                    foreach (KeyValuePair<string, string> a in ScheduleBuilder.CodeMap(
                        ScheduleType.Softscape, SchedRows(), CountBlocks(), CountCats(), null, null,
                        false, null, null, null, true /*drawn order*/, null))
                        assigned.Add(a);
                }
                catch (Exception ex)
                {
                    Fault.Note("Override Code — the schedule's codes were not read", ex);
                }
                foreach (Db.CodeAssignment x in Db.GetProjectCodes())
                {
                    if (x == null || string.IsNullOrEmpty(x.BlockId)) continue;
                    string key = PlantCode.CodeKey(x.BlockId, x.VariantKey ?? "");
                    assigned.Add(new KeyValuePair<string, string>(key, x.Code));
                    // Later entries for the same key overwrite earlier names.
                    if (!string.IsNullOrEmpty(x.ItemName))
                        // A retired item's code stays reserved — the clash says so.
                        names[key] = x.ItemName + (x.Retired ? " (erased — its number stays reserved)" : "");
                }
                foreach (string skey in Db.SettingKeysWithPrefix("codeov_"))
                {
                    string val = Db.GetSetting(skey);
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    string stem = skey.Substring("codeov_".Length);
                    // The block id is what comes before the first "_v".
                    int cut = stem.IndexOf("_v", StringComparison.Ordinal);
                    // A stem with no "_v", or one that starts with it, keeps the whole stem as the
                    // block id.
                    if (cut > 0) stem = stem.Substring(0, cut);
                    // The variant part starts with \x3 and carries the whole setting key, so it
                    // can equal no real variant key and two overrides of one block never share a
                    // key. The naming callback below checks for this marker.
                    string vk = "\x3" + skey;   // a key that equals no real variant key
                    assigned.Add(new KeyValuePair<string, string>(
                        PlantCode.CodeKey(stem, vk), val.Trim()));
                }
                // This entry's OWN assignments are not a clash with itself.
                assigned.RemoveAll(w =>
                    string.Equals(CodeRules.KeyItemId(w.Key), selfItem, StringComparison.Ordinal));
                return CodeRules.TakenBy(typed, selfKey, assigned,
                    key =>
                    {
                        string named;
                        if (names.TryGetValue(key, out named)) return named;
                        BlockDef def = CountBlocks().FirstOrDefault(x => x != null
                            && x.Id == CodeRules.KeyItemId(key));
                        if (def == null) return null;   // nothing to name it by
                        string keyVariant = CodeRules.KeyVariant(key);
                        // Skip the override marker; name a variant only
                        // when it has one (no arrow, nothing garbled).
                        return def.Name + (keyVariant.Length > 0 && keyVariant[0] != '\x3'
                            ? VariantSuffixForLog(keyVariant) : "");
                    });
            }
            catch (Exception ex)
            {
                Fault.Note("Override Code — whether the code is taken could not be read", ex);
                // null: the read failed — the caller decides what that means.
                return null;
            }
        }
        /// <summary>The category index + the root id a block's codes are grouped by.</summary>
        private static void BuildCodeMaps(System.Collections.Generic.List<Data.Category> cats,
            System.Collections.Generic.List<Data.BlockDef> blocks,
            out System.Collections.Generic.Dictionary<string, string> catOfBlock,
            out System.Collections.Generic.Dictionary<string, string> rootOfBlock, out string hsRootId)
        {
            hsRootId = null;
            // Only a top-level category named "Hardscape" (case ignored) is the hardscape root.
            // The first one found wins. If there is none, hsRootId stays null and nothing is
            // counted as hard.
            foreach (var c in cats) if (c != null && c.ParentId == null
                && string.Equals(c.Name, "Hardscape", StringComparison.OrdinalIgnoreCase))
                { hsRootId = c.Id; break; }
            var byId = new System.Collections.Generic.Dictionary<string, Data.Category>(System.StringComparer.Ordinal);
            foreach (var c in cats) if (c != null && c.Id != null) byId[c.Id] = c;
            catOfBlock = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            rootOfBlock = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var b in blocks)
            {
                Data.Category cat;
                if (b == null || b.Id == null || b.CategoryId == null ||
                    !byId.TryGetValue(b.CategoryId, out cat) || cat == null) continue;
                catOfBlock[b.Id]  = cat.Id;
                // The parent id is recorded, or the category's own id when it has no parent.
                // InCodeScope compares this value with scope.RootIds and hsRootId.
                rootOfBlock[b.Id] = cat.ParentId ?? cat.Id;
            }
        }
        /// <summary>
        /// Ask before the renumber. On OK the rule is written first, then the old
        /// assignments are dropped. The tags themselves follow in the same pass or
        /// when the drawing is opened.
        /// </summary>
        private System.Windows.MessageBoxResult AskCodeMove(LandscapeSuite.Core.CodeScope scope)
        {
            try
            {
                // With nothing in scope there is nothing to renumber, so only the rule is written.
                // A failed write returns No, not Cancel.
                if (scope == null || !scope.Any)
                    return WriteRule(scope) ? MessageBoxResult.Yes : MessageBoxResult.No;
                string projId = Db.GetSetting("current_project") ?? "";
                if (projId.Length == 0)
                {
                    Log("codes › no project is open, and a code is a fact of a project — nothing moved.");
                    return WriteRule(scope) ? MessageBoxResult.Yes : MessageBoxResult.No;
                }
                // This read is distinct from GetProjectCodes: null here is a failed read, while an
                // empty list means no codes.
                var stored = Db.GetProjectCodesOrNull();
                // null = THE READ FAILED: pressing on would save the rule
                // against codes that were never seen.
                if (stored == null)
                {
                    Log("codes › this project's codes could not be read — nothing was saved.");
                    // Cancel, and the rule is not written either, so it is never saved against
                    // codes that were not seen.
                    return MessageBoxResult.Cancel;
                }
                var cats = CountCats();
                var blocks = CountBlocks();
                string hsRootId;
                System.Collections.Generic.Dictionary<string, string> catOfBlock, rootOfBlock;
                BuildCodeMaps(cats, blocks, out catOfBlock, out rootOfBlock, out hsRootId);

                var inScope = new System.Collections.Generic.List<Data.Db.CodeAssignment>();
                foreach (var a in stored)
                {
                    if (a == null || !InCodeScope(scope, a, catOfBlock, rootOfBlock, hsRootId)) continue;
                    inScope.Add(a);
                }
                // One decision per code, under the SAME rule the save implements
                // (CodeRules.PlanMove).
                var plan = Core.CodeRules.PlanMove(inScope, scope.FollowRetired,
                    scope.KeepIssued);
                // What the rule gives the codes that are dropped — the moves to list.
                if (plan.LiveDrop.Count > 0)
                {
                    // The codes the rule would give are worked out with the dropped keys unlocked,
                    // so they can take new numbers. The override test passed to FillMoves tells
                    // FillMoves which of these items have a hand-set code.
                    var want = ScheduleBuilder.CodeMap(
                        scope.Hardscape
                            ? ScheduleBuilder.ScheduleType.Hardscape
                            : ScheduleBuilder.ScheduleType.Softscape,
                        _prefsRows ?? SchedRows(), blocks, cats, null, null, false,
                        Core.CodeLock.LoadExcept(plan.DropKeys, scope.Compact), null, null,
                        false, scope.Rules);
                    Core.CodeRules.FillMoves(plan, want,
                        a => !string.IsNullOrWhiteSpace(Db.GetCodeOverride(a.BlockId, a.VariantKey ?? "")));
                }
                var heldBack = new System.Collections.Generic.List<string>();
                foreach (Data.Db.CodeAssignment kept in plan.KeptIssued)
                    heldBack.Add("   " + kept.Code
                        + (string.IsNullOrEmpty(kept.ItemName) ? "" : "   (" + kept.ItemName + ")")
                        + (kept.Retired ? "   — erased" : "") + "   · issued " + kept.AssignedRev);
                heldBack.Sort(StringComparer.OrdinalIgnoreCase);
                var moveLines = plan.Moves;
                // Only the first 10 moves and 6 kept codes are listed. The message adds an "… and
                // N more" line with the full counts.
                if (moveLines.Count > 10) moveLines = moveLines.GetRange(0, 10);
                var keptLines = heldBack;
                if (keptLines.Count > 6) keptLines = keptLines.GetRange(0, 6);

                if (plan.Moves.Count == 0)
                {
                    // No code moves, but the rule is still saved first. After that only the erased
                    // plants' codes are cleared, with the second argument true, and no dialog is
                    // shown.
                    if (!WriteRule(scope)) return MessageBoxResult.Cancel;
                    int retiredDropped = plan.RetiredDrop.Count > 0
                        ? Db.ClearProjectCodes(plan.RetiredDrop, true) : 0;
                    Log("codes › " + (scope.DomainName ?? "").ToLowerInvariant()
                        + " — saved; no drawn code moves"
                        + (retiredDropped > 0 ? " (the erased plants' codes follow the rule)" : "") + ".");
                    return MessageBoxResult.Yes;
                }

                // Cancel is the default button, so Enter or Esc leaves everything alone. Only OK
                // goes on to save.
                MessageBoxResult r = MessageBox.Show(
                    string.Join("\n", scope.Lines.ToArray()) + "\n\n"
                    + plan.Live + " drawn code(s) in this project follow it"
                    + (plan.IssuedMoving > 0 ? ", and " + plan.IssuedMoving + " of the ones that would move went out on an issued set" : "") + ".\n\n"
                    + plan.Moves.Count + " code(s) would move:\n\n" + string.Join("\n", moveLines.ToArray())
                    + (plan.Moves.Count > moveLines.Count ? "\n   … and " + (plan.Moves.Count - moveLines.Count) + " more" : "") + "\n\n"
                    + (heldBack.Count > 0
                        ? heldBack.Count + " code(s) went out on an issued set and are KEPT as they are — Project Health asks Keep or Take Today's Code for each:\n\n"
                            + string.Join("\n", keptLines.ToArray())
                            + (heldBack.Count > keptLines.Count ? "\n   … and " + (heldBack.Count - keptLines.Count) + " more" : "") + "\n\n"
                        : "")
                    + (plan.RetiredDrop.Count > 0 ? "The codes of erased plants that never went out follow the rule too.\n\n" : "")
                    + (scope.Widened ? (scope.WidenedWhy ?? "") + "\n\n" : "Nothing outside " + scope.DomainName + " is touched.\n\n")
                    + "The tags in this drawing follow at once (one Ctrl+Z); the other drawings' when they are opened.\n\n"
                    + "OK — save and renumber these " + plan.Moves.Count + " code(s)\nCancel — leave everything alone",
                    Core.Brand.Product + " — codes belong to this project",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
                if (r != MessageBoxResult.OK)
                {
                    Log("codes › " + (scope.DomainName ?? "").ToLowerInvariant() + " — cancelled, nothing saved.");
                    return MessageBoxResult.Cancel;
                }

                // The rule is written before any assignment is cleared or compact is armed. If the
                // write throws, nothing has been cleared yet, and Cancel is returned with no state
                // stranded.
                if (!WriteRule(scope)) return MessageBoxResult.Cancel;
                int memDropped = Db.ClearProjectCodes(plan.LiveDrop, false);
                if (plan.RetiredDrop.Count > 0)
                    Db.ClearProjectCodes(plan.RetiredDrop, true);
                // Compact is armed only after both clears have succeeded, so an exception above
                // leaves it unarmed.
                if (scope.Compact) Core.CodeLock.ArmCompact();
                scope.Moved = true;
                Log("codes › " + (scope.DomainName ?? "").ToLowerInvariant() + " — "
                    + memDropped + " assignment(s) dropped, " + plan.Moves.Count
                    + " code(s) moving" + (heldBack.Count > 0
                        ? ", " + heldBack.Count + " issued code(s) kept" : "") + ".");
                return MessageBoxResult.Yes;
            }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("SuitePalette.AskCodeMove — the question failed; nothing was saved", ex);
                Log("codes › " + ex.Message + " — nothing saved, nothing renumbered.");
                return MessageBoxResult.Cancel;
            }
        }

        // WRITE-FIRST: the rule, then — and only then — memory/markers,
        // then the repaint. Every "the rule is not saved" must be behind every
        // cleared/armed, or an exception strands cleared or armed state with no rule.
        private bool WriteRule(LandscapeSuite.Core.CodeScope scope)
        {
            if (scope == null || scope.Write == null) return true;
            try { scope.Write(); return true; }
            catch (Exception ex)
            {
                LandscapeSuite.Core.Fault.Note("SuitePalette — the code rule was not written", ex);
                Log("codes › the rule was not saved — " + ex.Message);
                return false;
            }
        }

        // ONE test: whether a stored assignment falls in the scope — its keys,
        // its root trees or its domain, then its categories or code prefixes;
        // a whole domain takes everything under it (WholeDomain).
        private static bool InCodeScope(LandscapeSuite.Core.CodeScope scope,
            LandscapeSuite.Data.Db.CodeAssignment a,
            System.Collections.Generic.Dictionary<string, string> catOfBlock,
            System.Collections.Generic.Dictionary<string, string> rootOfBlock, string hsRootId)
        {
            string bid = a.BlockId ?? "";
            // A scope with keys is decided by them alone. Roots, categories and prefixes are never
            // consulted.
            if (scope.Keys.Count > 0)                    // PlantRows: these plants, no more
                return scope.Keys.Contains(LandscapeSuite.Core.PlantCode.CodeKey(bid, a.VariantKey ?? ""));
            // Every other scope goes by the block's root category.
            string ri;
            // A block with no known category is never in scope, except by explicit key.
            if (!rootOfBlock.TryGetValue(bid, out ri) || ri == null) return false;
            if (scope.RootIds.Count > 0)                 // LeafTabRows: those trees, no more
            {
                bool ok = false;
                foreach (string t in scope.RootIds) if (string.Equals(t, ri, StringComparison.Ordinal)) { ok = true; break; }
                if (!ok) return false;
            }
            else
            {
                // When hsRootId is null, every block counts as not hard, so a hardscape scope
                // matches nothing by domain.
                bool isHard = hsRootId != null && string.Equals(ri, hsRootId, StringComparison.Ordinal);
                if (scope.Hardscape != isHard) return false;
            }
            if (scope.WholeDomain) return true;          // the whole domain
            string ci;
            if (scope.CategoryIds.Count > 0 && catOfBlock.TryGetValue(bid, out ci))
                foreach (string t in scope.CategoryIds) if (string.Equals(t, ci, StringComparison.Ordinal)) return true;
            if (scope.Prefixes.Count > 0)
            {
                string pre = CodePrefix(a.Code);
                if (pre.Length > 0)
                    foreach (string t in scope.Prefixes) if (string.Equals(pre, t, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        /// <summary>
        /// The prefix is whatever comes before the last '-' when only digits follow it. "TR-12"
        /// gives "TR", "A-B-7" gives "A-B", while "TR-", "-12", "TR-1a" and "TR12" each give "".
        /// </summary>
        private static string CodePrefix(string code)
        {
            if (string.IsNullOrEmpty(code)) return "";
            int i = code.LastIndexOf('-');
            if (i <= 0 || i == code.Length - 1) return "";
            for (int k = i + 1; k < code.Length; k++) if (!char.IsDigit(code[k])) return "";
            return code.Substring(0, i);
        }
        // The export failed. Say so in the log, warn the person, and leave the
        // whole exception in export.log — the place troubleshoot.html tells them to look.
        private void ReportExportError(Exception ex)
        {
            Log("export › FAILED: " + ex.Message);
            string crashPath = null;
            try
            {
                // The log directory is made before the append. Any failure writing the log is
                // swallowed, so the message box below is still shown.
                Directory.CreateDirectory(ThisPc.Logs);
                // The name troubleshoot.html gives.
                crashPath = ThisPc.Log("export.log");
                // Each failure is appended with a timestamp and the full exception, stack
                // included, followed by a blank line.
                File.AppendAllText(crashPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" + ex + "\r\n\r\n");
            }
            catch { }
            MessageBox.Show("Export failed:\n\n" + ex.Message
                + (crashPath != null ? "\n\nFull details were written to:\n" + crashPath : ""),
                Brand.Product, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>True while the schedule window is open.</summary>
        internal bool ScheduleIsOut
        {
            // The window counts as out while the reference is held, not by checking whether it is
            // visible.
            get { return _schedWin != null; }
        }
    }
}
