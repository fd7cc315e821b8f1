using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        /// <summary>
        /// The unit check runs before the kind switch, so a tag whose last word is one unit word
        /// while the plan's is another becomes a "unit" group whatever kind the fault carries. For
        /// example, "12 m" against "12 mm" gives Says "m" and Truth "mm".
        /// </summary>
        private static SuitePalette.TagGroup TagGroupOf(LandscapeSuite.Drawing.CalloutPlacer.TagFault f)
        {
            var g = new TagGroup();
            string said = LastWord(f.Says), plan = LastWord(f.Truth);
            // Both last words must be known unit words and differ, ignoring case. "M" against "m"
            // is not a unit fault.
            if (said != null && plan != null && IsUnitWord(said) && IsUnitWord(plan)
                && !string.Equals(said, plan, StringComparison.OrdinalIgnoreCase))
            {
                g.Kind = "unit"; g.Family = "code"; g.Fixable = true; g.Says = said; g.Truth = plan;
                g.Consequence = "Fix re-measures them in the project's unit — nothing moves, one undo.";
                return g;
            }
            // A null kind reaches the default branch as "", and there it is stored as "drift".
            switch (f.Kind ?? "")
            {
                case "miscount":
                    g.Kind = "miscount"; g.Family = "code"; g.Fixable = true;
                    g.Consequence = "Fix recounts the group and rewrites the number — one undo."; break;
                case "item":
                    g.Kind = "replaced"; g.Family = "code"; g.Fixable = true;
                    g.Consequence = "Fix re-stamps them to the plant under them — item and code; quantity and position kept. One undo."; break;
                case "mismatch":
                    g.Kind = "mismatch"; g.Family = "code"; g.Fixable = false;
                    g.Why = "a tag on the wrong item is yours to decide — Show finds them";
                    g.Consequence = "Show selects them; re-tag or move them by hand."; break;
                case "orphan":
                    g.Kind = "orphan"; g.Family = "fault"; g.Fixable = true;
                    g.Consequence = "Remove Them asks first, then erases these tags only — every plant and every other tag stays. One undo."; break;
                case "relink":
                    g.Kind = "relink"; g.Family = "fault"; g.Fixable = true;
                    g.Consequence = "Fix makes each tag name the plant its leader ends on — nothing moves, nothing is erased. One undo."; break;
                // "unjudged" folds into "canttell", so both land in one group and are never
                // offered a Fix.
                case "canttell": case "unjudged":
                    g.Kind = "canttell"; g.Family = "unread"; g.Fixable = false;
                    g.Why = "could not be read — nothing to fix by itself";
                    g.Consequence = "Show selects them."; break;
                case "drift":
                    g.Kind = "drift"; g.Family = "fault"; g.Fixable = true;
                    g.Truth = string.IsNullOrEmpty(f.Truth) ? "its arrow points off what it names" : f.Truth;
                    g.Consequence = "Fix moves the arrow back onto " + (f.IsArea ? "the hatch" : "the block") + " — the bubble stays where it is; one undo."; break;
                case "follow":
                    g.Kind = "follow"; g.Family = "fault"; g.Fixable = true;
                    g.Truth = string.IsNullOrEmpty(f.Truth) ? "a plant moved and the group line did not follow" :
                        f.Truth + " and the group line did not follow";
                    g.Consequence = "Fix re-lays the group line through the plants it counts — one undo."; break;
                case "wireorphan":
                    g.Kind = "wireorphan"; g.Family = "fault"; g.Fixable = true;
                    g.Consequence = "Remove Them erases these lines only — every plant and every tag stays. One undo."; break;
                case "linegone":
                    g.Kind = "linegone"; g.Family = "fault"; g.Fixable = true;
                    g.Truth = string.IsNullOrEmpty(f.Truth) ? "its group line is gone" : f.Truth;
                    g.Consequence = "Fix redraws the group line through the plants it counts — one undo."; break;
                case "text":
                    g.Kind = "text"; g.Family = "fault"; g.Fixable = true;
                    g.Truth = string.IsNullOrEmpty(f.Truth) ? "its text differs from what it names" : f.Truth;
                    // The wording follows what the heal will rewrite. No HealQty means only the
                    // code changes. HealQty with HealCode means both change. HealQty alone means
                    // the quantity, read from the hatch for area tags and from the tag's record
                    // otherwise.
                    g.Consequence = f.HealQty == null
                        ? "Fix rewrites the code to the project's — one undo."
                        : (f.HealCode != null
                            ? "Fix rewrites the code and the quantity — one undo."
                            : (f.IsArea
                                ? "Fix rewrites the quantity to what the hatch measures — one undo."
                                : "Fix puts the quantity back to the tag's record — one undo."));
                    break;
                // An unknown kind keeps its own name as the group kind but is treated as a fixable
                // fault.
                default:
                    g.Kind = f.Kind ?? "drift"; g.Family = "fault"; g.Fixable = true; g.Truth = f.Truth;
                    g.Consequence = "Fix puts them back on what they name — one undo."; break;
            }
            // Miscount, mismatch and replaced tags keep Says empty here when the fault has none.
            // The unit branch returned earlier with its own Says.
            if (g.Kind != "miscount" && g.Kind != "mismatch" && g.Kind != "replaced" && string.IsNullOrEmpty(f.Says))
            {
                g.Says = LandscapeSuite.Core.DeltaWords.TagSubject(f.Kind, f.IsArea, f.IsCount, f.TargetGone);
            }
            return g;
        }

        /// <summary>
        /// Returns the text after the last single space. Surrounding whitespace is trimmed first,
        /// so "12 m " gives "m".
        /// </summary>
        private static string LastWord(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var parts = s.Trim().Split(' ');
            return parts.Length == 0 ? null : parts[parts.Length - 1];
        }
        private static bool IsUnitWord(string s) => s != null && _unitWords.Contains(s.Trim());
        /// <summary>A health check's fault list reduced to one comparable string — what matters (kind, tag, what it
        /// names now), never positions or which door fixes it. Two checks that find the same problems produce the
        /// same string.</summary>
        private static string FaultSig(LandscapeSuite.Drawing.CalloutPlacer.TagHealth h)
        {
            // "?" is kept apart from "clean" so that a check that could not look never matches one
            // that found nothing.
            if (h == null || !h.Ran) return "?";           // could not look
            if (h.Clean) return "clean";
            var b = new System.Text.StringBuilder();
            // Only kind, tag handle and Truth go in, each entry closed by '|'. Sentinel and null
            // faults are left out, so two checks with the same real faults give the same string
            // even when positions differ.
            foreach (var f in h.Faults)
                if (f != null && !f.IsSentinel)
                    b.Append(f.Kind).Append(':').Append(f.TagHandle).Append(':').Append(f.Truth).Append('|');
            return b.ToString();
        }

        /// <summary>The stored findings without their timestamp: the check compares bodies, never the
        /// shifting timestamp.</summary>
        internal static string TagFindingsBody(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return null;
            var f = stored.Split('\u0001');
            // With fewer than three fields the result is null. That never equals a fresh body, so
            // an older or broken record is always rewritten.
            return f.Length >= 3 ? f[0] + "\u0001" + f[1] + "\u0001" + f[2] : null;
        }

        internal static void RecordTagFindings(string path, LandscapeSuite.Drawing.CalloutPlacer.TagHealth th)
        {
            try
            {
                // A check that did not run writes nothing, so the journal never shows an unread
                // drawing as having faults or as being clean.
                if (string.IsNullOrEmpty(path) || th == null || !th.Ran) return;       // unread is not clean: never write it as either
                if (!LandscapeSuite.Core.ReadOnlyGate.MayRecordFacts(path, "its tag findings")) return;
                int dead = 0, bad = 0;
                // Kinds only — Truth is per tag and moves with every plant.
                var kinds = new System.Collections.Generic.List<string>();
                foreach (var f in th.Faults)
                {
                    if (f == null || f.IsSentinel) continue;
                    // Bad hatches are counted apart and never added to the kinds, so they show as
                    // their own number rather than as drift.
                    if (f.BadHatch) { bad++; continue; }
                    // A tag the one Fix already closes (HealCode) is not drift: it is neither counted nor chased.
                    if (f.HealCode != null) continue;
                    dead++;
                    string w = LandscapeSuite.Core.DeltaWords.TagSubject(f.Kind, f.IsArea, f.IsCount, f.TargetGone);
                    if (!kinds.Contains(w)) kinds.Add(w);
                }
                // A drawing with no key is journalled under "pj_tagdis_" with nothing after it.
                // The reader uses the same fallback.
                string path2 = LandscapeSuite.Core.DrawingPath.Key(path) ?? "";
                var t = DateTime.Now;
                // The check time is held in memory before the body comparison. An unchanged
                // drawing still reports this later check through TryReadTagFindings without
                // writing to the database.
                lock (_tagFindingsCheckedAt) _tagFindingsCheckedAt[path2] = t;
                string body = dead + "\u0001" + string.Join("·", kinds) + "\u0001" + bad;
                if (string.Equals(TagFindingsBody(LandscapeSuite.Data.Db.GetSetting("pj_tagdis_" + path2)), body,
                        StringComparison.Ordinal))
                    return;                                   // same findings: never journal a settled drawing again
                // The timestamp is written in round-trip "o" format so that TryReadTagFindings can
                // parse it regardless of culture.
                LandscapeSuite.Data.Db.SetSetting("pj_tagdis_" + path2,
                    body + "\u0001" + t.ToString("o"));
            }
            catch { }
        }

        /// <summary>The fix-type groups behind this drawing's tag findings — the palette's tag-repair card reads them
        /// from the journal, so the card stands on places that otherwise wrote the journal without them.</summary>
        internal static void RecordTagGroups(string path, LandscapeSuite.Drawing.CalloutPlacer.TagHealth th)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || th == null || !th.Ran) return;
                if (!LandscapeSuite.Core.ReadOnlyGate.MayRecordFacts(path, "its tag groups")) return;
                var groups = new System.Collections.Generic.Dictionary<string, TagGroup>(StringComparer.OrdinalIgnoreCase);
                var order = new System.Collections.Generic.List<string>();
                foreach (var f in th.Faults)
                {
                    // These are the same faults RecordTagFindings leaves out of its count, so the
                    // groups and the count describe one set.
                    if (f == null || f.IsSentinel || f.BadHatch || f.HealCode != null) continue;
                    var g = TagGroupOf(f);
                    // One group is kept per item and kind. The dictionary ignores case, so "Oak"
                    // and "oak" of the same kind merge.
                    string groupKey = (f.Item ?? "?") + "\n" + g.Kind;
                    TagGroup have;
                    if (!groups.TryGetValue(groupKey, out have))
                    {
                        have = g;
                        // Only the fault that opens a group names it. When the fault has no item,
                        // the group is named "Group lines" for wireorphan and "a tag" for anything
                        // else.
                        have.Item = !string.IsNullOrEmpty(f.Item) ? f.Item : (g.Kind == "wireorphan" ? "Group lines" : "a tag");
                        groups[groupKey] = have;
                        order.Add(groupKey);
                    }
                    // Each fault adds at least 1, so a fault with N of 0 or less still counts
                    // once.
                    have.N += Math.Max(1, f.N);
                    // The first fault that brings its own Says sets both Says and Truth for the
                    // whole group. Later ones do not overwrite them.
                    if (have.Says == null && !string.IsNullOrEmpty(f.Says)) { have.Says = f.Says; have.Truth = f.Truth; }
                }
                var rows = new System.Collections.Generic.List<string>();
                foreach (var k in order)
                {
                    var row = groups[k];
                    rows.Add(string.Join("\u0002", row.Item ?? "", row.Kind ?? "", row.Says ?? "", row.Truth ?? "",
                        row.N.ToString(), row.Family ?? "", row.Fixable ? "1" : "0", row.Consequence ?? "", row.Why ?? ""));
                }
                string drawingKey = LandscapeSuite.Core.DrawingPath.Key(path) ?? "";
                // Only a changed value is written, so repeat checks of a settled drawing leave the
                // record alone.
                LandscapeSuite.Data.Db.SetSettingIfChanged("pj_taggrp_" + drawingKey,
                    TagGroupCacheVersion + "\u0003" + string.Join("\u0003", rows));
            }
            catch { }
        }

        /// <summary>The recorded fix-type groups of a drawing; null when they were written in an older shape.</summary>
        private static System.Collections.Generic.List<SuitePalette.TagGroup> ReadTagGroups(string path)
        {
            var list = new System.Collections.Generic.List<TagGroup>();
            try
            {
                string key = LandscapeSuite.Core.DrawingPath.Key(path) ?? "";
                string stored = LandscapeSuite.Data.Db.GetSetting("pj_taggrp_" + key);
                // Nothing recorded gives an empty list. Only a record in a different shape gives
                // null.
                if (string.IsNullOrEmpty(stored)) return list;
                var rows = stored.Split('\u0003');
                // The first part must be the current version tag. Any other value means the rows
                // were written in a shape this reader does not parse.
                if (rows.Length == 0 || rows[0] != TagGroupCacheVersion) return null;
                foreach (var row in rows)
                {
                    // The version part is skipped by its value. A row whose text equals the
                    // version tag would be skipped as well.
                    if (row == TagGroupCacheVersion) continue;
                    var p = row.Split('\u0002');
                    // Rows with fewer than seven fields are dropped. Consequence and Why are
                    // optional tail fields.
                    if (p.Length < 7) continue;
                    int n;
                    // A count that will not parse is read as 0.
                    int.TryParse(p[4], out n);
                    list.Add(new TagGroup
                    {
                        Item = p[0], Kind = p[1],
                        Says = p[2].Length == 0 ? null : p[2],
                        Truth = p[3].Length == 0 ? null : p[3],
                        N = n, Family = p[5], Fixable = p[6] == "1",
                        Consequence = p.Length > 7 && p[7].Length > 0 ? p[7] : null,
                        Why = p.Length > 8 && p[8].Length > 0 ? p[8] : null
                    });
                }
            }
            catch { list.Clear(); }
            return list;
        }

        /// <summary>A drawing's recorded tag findings: the count, the kinds, the bad-hatch count and when it
        /// was last checked (a later check in this session wins).</summary>
        internal static bool TryReadTagFindings(string path, out int n, out string kinds, out int est, out DateTime when)
        {
            n = 0; est = 0; kinds = ""; when = default(DateTime);
            try
            {
                string key = LandscapeSuite.Core.DrawingPath.Key(path) ?? "";
                string stored = LandscapeSuite.Data.Db.GetSetting("pj_tagdis_" + key);
                if (string.IsNullOrEmpty(stored)) return false;
                var f = stored.Split('\u0001');
                // All four fields are needed, the timestamp included, so a record without its time
                // reads as absent.
                if (f.Length < 4) return false;
                if (!int.TryParse(f[0], out n)) return false;
                kinds = f[1];
                // est is the bad-hatch count. If it does not parse it stays 0, and the read still
                // succeeds.
                int.TryParse(f[2], out est);
                DateTime.TryParse(f[3], System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out when);
                DateTime checkedAt;
                lock (_tagFindingsCheckedAt)
                    if (_tagFindingsCheckedAt.TryGetValue(key, out checkedAt) && checkedAt > when) when = checkedAt;
                return true;
            }
            catch { return false; }
        }

        private static bool IsOpenPath(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                string full;
                // A path that GetFullPath rejects is compared as given.
                try { full = Path.GetFullPath(path); }
                catch { full = path; }
                foreach (Autodesk.AutoCAD.ApplicationServices.Document d in
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    string saved = LandscapeSuite.Core.DrawingPath.Saved(d.Name);
                    // Only saved drawings can match, and the comparison ignores case.
                    if (saved != null && string.Equals(saved, full, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        private static string KeyPath(string key)
        {
            var s = key ?? "";
            // "tagjob:" is 7 characters long. What follows it, up to the first '|', is the path.
            if (s.StartsWith("tagjob:")) s = s.Substring(7);
            int cut = s.IndexOf('|');
            // The cut must be greater than 0. A key that starts with '|' is returned whole rather
            // than as an empty path.
            return cut > 0 ? s.Substring(0, cut) : s;
        }

        internal void TagHealthForce()
        {
            // MinValue makes the last pass look long past, so no time gate holds this pass back.
            _tagHealthAt = DateTime.MinValue;
            _settleNeedsSig = null;                  // forcing a pass is a decision to look: the sig gate is not a veto on it
            try { LandscapeSuite.Drawing.CalloutPlacer.ForgetHealRefusals(); } catch { }
            // A voluntary check reconsiders the facts it would otherwise trust:
            // forget this drawing's "no unit word" memo so the probe genuinely re-probes.
            try { var fd = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (fd != null) _unitSweepDone.Remove(fd.Name ?? ""); }
            catch { }
            TagHealthOnSettle();
        }

        internal void TagHealthForceOnIdle()
        {
            // A forced health pass waits for the application's idle event, never running
            // inside a command that is still pending.
            if (_tagForceQueued) return;
            // The flag lets a burst of requests queue only one idle handler.
            _tagForceQueued = true;
            EventHandler handler = null;
            handler = new EventHandler((_, __) =>
            {
                // The handler takes itself off first, so it runs once per queueing even when it
                // throws.
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler; } catch { }
                _tagForceQueued = false;
                try
                {
                    // The application may still be busy when the idle event fires. The timed trail
                    // then retries rather than running inside the work.
                    if (LandscapeSuite.Core.Quiescence.Busy() || LandscapeSuite.Core.Quiescence.SuiteRunOn())
                    { ArmTagHealthTrail(); return; }   // busy AFTER the event: the trail is the floor
                    TagHealthForce();
                }
                // An escaping throw inside an idle callback closes AutoCAD.
                catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.TagHealthForceOnIdle", e); }
            });
            // If the handler cannot be attached, the flag is cleared again so that a later request
            // can queue.
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler; }
            catch { _tagForceQueued = false; ArmTagHealthTrail(); } // palette detached: the trail still rescues a debt
        }

        /// <summary>Schedules the next pass of the trail at the settle window — 2 s at most after the
        /// last pass.</summary>
        private void ArmTagHealthTrail()
        {
            try
            {
                if (_tagHealthTrail == null)
                {
                    _tagHealthTrail = new DispatcherTimer();
                    _tagHealthTrail.Tick += (_, __) =>
                    {
                        _tagHealthTrail.Stop();
                        using (LandscapeSuite.Core.ActCommands.AutomaticActs()) TagHealthOnSettle();
                    };
                }
                // The settle window is _tagHealthMs clamped to between 0.5 and 2 s. Time already
                // spent since the last pass is taken off. For example, with 3000 ms and the last
                // pass 0.5 s ago, left is 1.5 and the timer fires in 1.65 s.
                double left = Math.Min(2.0, Math.Max(0.5, _tagHealthMs / 1000.0)) - (DateTime.Now - _tagHealthAt).TotalSeconds;
                // A pass long past would give a negative wait. The floor of 0.2 makes the timer
                // fire in 0.35 s.
                if (left < 0.2) left = 0.2;
                _tagHealthTrail.Interval = System.TimeSpan.FromSeconds(left + 0.15);
                // Stop and Start restart the interval, so repeated arming pushes one tick later
                // rather than stacking ticks.
                _tagHealthTrail.Stop(); _tagHealthTrail.Start();
            }
            catch { }
        }

        /// <summary>A paper door: the drawing, a live layout's world point when it has one, and the sheet code.
        /// A drawing that is not open is said so (Open never opens a drawing unasked).</summary>
        private void PaperDoor(string door)
        {
            try
            {
                string docPath, code; bool live; double x = 0, y = 0;
                if (!LandscapeSuite.Core.Laying.PaperDoors.Parse(door, out docPath, out live, out x, out y, out code)) return;
                Autodesk.AutoCAD.ApplicationServices.Document target = null;
                foreach (Autodesk.AutoCAD.ApplicationServices.Document d in
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                    if (d != null && (string.Equals(d.Name, docPath, StringComparison.OrdinalIgnoreCase)
                        || LandscapeSuite.Core.DrawingPath.Same(LandscapeSuite.Core.DrawingPath.Saved(d.Name) ?? d.Name, docPath))) { target = d; break; }
                // A drawing that is not open is only logged. This door never opens it.
                if (target == null) { Log("paper › " + Path.GetFileName(docPath) + " is not open: Open & Show opens it."); return; }
                // The active document is only switched when it differs from the target.
                if (!ReferenceEquals(target, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument))
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = target;
                LandscapeSuite.Drawing.Laying.AsItPrints.Door(target, live ? new LandscapeSuite.Core.Lay.LayPt(x, y) : (LandscapeSuite.Core.Lay.LayPt?)null, false, code, false, true);
            }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette — the door to As It Prints: " + door, e); }
        }

        /// <summary>The sheets' problem row: the sheet catalog's count plus the sheets still on the old
        /// title block; the ribbon shows the same count.</summary>
        private void PaperRows(LandscapeSuite.Data.Project p, LandscapeSuite.Core.ProblemList list)
        {
            if (p == null || list == null) return;
            try
            {
                int paperCount = LandscapeSuite.Core.Laying.SheetProblems.Things(
                    LandscapeSuite.Drawing.Laying.SheetCatalog.Entries(true));
                // The sheets still on the old title block count too.
                try
                {
                    DateTime factFile;
                    paperCount += LandscapeSuite.Core.TitleBlocks.TbFollow.CountOn(
                        LandscapeSuite.Drawing.TitleBlockFollow.OldSheets(out factFile),
                        LandscapeSuite.Data.Db.GetSheets(p.Id));
                }
                catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PaperRows — the sheets on the old title block", e); }
                int blocks = SheetFileRows(p).Count(r => r.BlocksIssue || r.Sev == LandscapeSuite.Core.Severity.Blocks);
                var paperProblem = LandscapeSuite.Core.Laying.SheetProblems.Note(paperCount, blocks);
                // A muted problem is left off the list, but the ribbon still gets the count.
                if (paperProblem != null && !list.Muted(paperProblem.Key)) list.Add(paperProblem);
                RibbonTab.SetSheetsCount(paperCount);
            }
            catch (Exception e)
            {
                LandscapeSuite.Core.Fault.Note("SuitePalette.PaperRows — the sheets' rows", e);
            }
        }

        /// <summary>A sheet was added or removed in some drawing: refresh the health screen — but only
        /// when it is open.</summary>
        internal void PaperChanged()
        {
            // When the health screen has not been built, a sheet change does nothing here.
            try { if (_health != null) LoadHealth(false); }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PaperChanged", e); }
        }

        /// <summary>One row's door: "card:" plus a card's own key opens that card; a delta door runs and
        /// reopens the health screen; anything else goes the Needs-you way.</summary>
        internal void RunPaperDoor(string door)
        {
            if (string.IsNullOrEmpty(door)) return;
            try
            {
                if (door.StartsWith("card:", StringComparison.Ordinal)) { OpenCardById(door.Substring("card:".Length), null); return; }
                // The health screen reloads only when the door reports that it ran.
                if (IsDeltaDoor(door)) { if (RunDoor(door) && _health != null) LoadHealth(); return; }   // finished: reopen on truth (the guards still win)
                PjNeedGo_Click(new System.Windows.Controls.TextBlock { Tag = door }, null);
            }
            catch (Exception e)
            { LandscapeSuite.Core.Fault.Note("SuitePalette.RunPaperDoor — " + door, e); }
        }

        /// <summary>A unit's index in the unit list; "m" by default.</summary>
        private static int UnitIndex(string u)
        {
            // Any unknown or null unit falls back to "m", index 2.
            switch (u) { case "mm": return 0; case "cm": return 1; case "m": return 2;
                         case "in": return 3; case "ft": return 4; case "unitless": return 5; default: return 2; }
        }

        /// <summary>The sibling categories under the same root as this one, in their sort order.</summary>
        private System.Collections.Generic.List<LandscapeSuite.Data.Category> BorrowCats(string ownCatId)
        {
            var own = _cats.FirstOrDefault(c => c.Id == ownCatId);
            if (own == null) return new System.Collections.Generic.List<LandscapeSuite.Data.Category>();
            // The root is taken one level up only. A category with no parent is its own root, and
            // its siblings are then its children.
            string rootId = string.IsNullOrEmpty(own.ParentId) ? own.Id : own.ParentId;
            // The category itself is left out of the result.
            return _cats.Where(c => c.ParentId == rootId && c.Id != ownCatId).OrderBy(c => c.Sort).ToList();
        }

        /// <summary>Pops the symbol picker for a block that still has none — the place path used to stop on a
        /// gap and send the user to another card to fix it; this asks once and queues what was chosen.</summary>
        private LandscapeSuite.Data.CategorySymbol PickSymbolNow(
            LandscapeSuite.Data.BlockDef def,
            System.Collections.Generic.List<LandscapeSuite.Data.CategorySymbol> syms,
            System.Collections.Generic.HashSet<string> present,
            bool blocksOnly)
        {
            if (def == null) return null;
            // A PLAN plant gets the Pick-a-Hatch gate; the decorative symbol picker stays for the rest.
            if (!blocksOnly && PlantHatchPick.PicksHatch(def, _cats, null))
                return PickPlantHatchNow(def, syms, present);
            Log("place › " + def.Name + " has no symbol yet — " + LandscapeSuite.Core.CardLaw.NothingToDrawOpens(DomainOfDef(def)) + ".");
            LandscapeSuite.Data.CategorySymbol chosen;
            SymbolPickerWindow dlg;
            try { dlg = new SymbolPickerWindow(def, _cats, syms ?? new System.Collections.Generic.List<LandscapeSuite.Data.CategorySymbol>(), present, BorrowCats(def.CategoryId), blocksOnly, null, null, null, null, null, null, null); }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PickSymbolNow — the symbol picker did not open", e); Log("place › the symbol picker did not open: " + e.Message); return null; }
            if (dlg.ShowDialog() != true || dlg.Chosen == null) { Log("place › cancelled — nothing changed."); return null; }
            chosen = dlg.Chosen;
            // The database is written before the definition. If the write throws, def keeps its
            // old symbol, but the pick is still returned for this place.
            try { LandscapeSuite.Data.Db.SetBlockSymbol(def.Id, chosen.Id); def.SymbolId = chosen.Id; }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PickSymbolNow — the pick was not recorded", e); }
            return chosen;
        }

        /// <summary>A PLANT's symbol pick: Pick a Hatch, not the decorative symbol picker. What is picked is
        /// kept for the next place; nothing chosen = nothing changes.</summary>
        private LandscapeSuite.Data.CategorySymbol PickPlantHatchNow(
            LandscapeSuite.Data.BlockDef def,
            System.Collections.Generic.List<LandscapeSuite.Data.CategorySymbol> syms,
            System.Collections.Generic.HashSet<string> present)
        {
            if (def == null) return null;
            Log("place › " + def.Name + " has no hatch picked yet — Pick a Hatch.");
            PlantHatchPick.Choice choice;
            try { choice = PlantHatchPick.Ask(null, def, _cats, syms ?? new System.Collections.Generic.List<LandscapeSuite.Data.CategorySymbol>(), present, null, "Plant Hatch", LandscapeSuite.Core.CardLaw.NothingToDrawAsk("hard", def.Name)); }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PickPlantHatchNow — Pick a Hatch did not open", e); Log("place › Pick a Hatch did not open: " + e.Message); return null; }
            if (choice == null) { Log("place › cancelled — nothing changed."); return null; }
            try { PlantHatchPick.Keep(def, choice); }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PickPlantHatchNow — the pick was not recorded", e); }
            return choice.Symbol;
        }

        /// <summary>The item's Background Hatch pick: what is picked is kept on the variant and the variant's
        /// hatches are read back. Cancelled = nothing changes.</summary>
        private System.Collections.Generic.List<LandscapeSuite.Data.AllocatedHatch> PickBaseHatchNow(LandscapeSuite.Data.BlockDef def, string vk)
        {
            if (def == null) return null;
            // THE VARIANT'S OWN NAME IN THE HEADINGS: the pick names what the card places.
            string vcode = LandscapeSuite.Core.VariantCode.Of(def, vk);
            string who = string.IsNullOrEmpty(vcode) ? def.Name : vcode;   // no variant code: the item's name
            Log("place › " + who + " has no plan hatch yet — " + LandscapeSuite.Core.CardLaw.NothingToDrawOpens("hard") + ".");
            HatchPickWindow dlg;
            try { dlg = new HatchPickWindow("Background Hatch", who, LandscapeSuite.Core.CardLaw.NothingToDrawAsk("hard", who), null).ForVariant(def, vk); }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PickBaseHatchNow — the hatch picker did not open", e); Log("place › the hatch picker did not open: " + e.Message); return null; }
            // A pick with no pattern counts as a cancel.
            if (dlg.ShowDialog() != true || dlg.Chosen == null || string.IsNullOrEmpty(dlg.Chosen.HatchPattern)) { Log("place › cancelled — nothing changed."); return null; }
            try
            {
                var pick = dlg.Chosen;
                // The keep is done before the swatch refresh and the read-back, so both see the
                // new hatch.
                dlg.KeepOn(def.Id, vk);            // the picker's own keep
                // The variant's swatch is re-rendered, so the card shows the new hatch from this pick on.
                try { LandscapeSuite.Core.ThumbnailService.RefreshOverlayThumb(def.Id, vk); }
                catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette — the variant's swatch was not re-rendered; ⟳ refreshes it", e); }
                Log("place › " + who + " — Background Hatch " + pick.HatchPattern + ", kept for next time.");
                // The variant's hatches are read back from the database, not built from the pick,
                // so they include the other slots.
                return LandscapeSuite.Data.Db.GetBlockHatches(def.Id, vk);
            }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PickBaseHatchNow — the Background Hatch was not written", e); Log("place › the Background Hatch was not kept: " + e.Message); return null; }
        }

        /// <summary>The Section hatch pick: the inside of an item's section cut.</summary>
        private LandscapeSuite.Data.AllocatedHatch PickSectionHatchNow(LandscapeSuite.Data.BlockDef def, string vk)
        {
            if (def == null) return null;
            string vcode = LandscapeSuite.Core.VariantCode.Of(def, vk);
            string who = string.IsNullOrEmpty(vcode) ? def.Name : vcode;   // no variant code: the item's name
            Log("place section › " + who + " has no Section hatch yet — " + LandscapeSuite.Core.CardLaw.NothingToDrawOpens("hard") + ".");
            HatchPickWindow dlg;
            try { dlg = new HatchPickWindow("Section", who, who + " has no Section hatch yet. Pick one.", null).ForVariant(def, vk); }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PickSectionHatchNow — the hatch picker did not open", e); Log("place section › the hatch picker did not open: " + e.Message); return null; }
            if (dlg.ShowDialog() != true || dlg.Chosen == null || string.IsNullOrEmpty(dlg.Chosen.HatchPattern)) { Log("place section › cancelled — nothing changed."); return null; }
            try { var pick = dlg.Chosen; dlg.KeepOn(def.Id, vk); Log("place section › " + who + " — Section " + pick.HatchPattern + ", kept for next time.");
                  // The Section hatch is slot 2. A pick that did not land there returns null, as a
                  // cancel would.
                  return LandscapeSuite.Data.Db.GetBlockHatches(def.Id, vk).FirstOrDefault(a => a.Slot == 2 && !string.IsNullOrEmpty(a.Pattern)); }
            catch (Exception e) { LandscapeSuite.Core.Fault.Note("SuitePalette.PickSectionHatchNow — the Section hatch was not written", e); Log("place section › the Section hatch was not kept: " + e.Message); return null; }
        }

        private bool IsHardscapeItem(LandscapeSuite.Data.BlockDef def)
        {
            // Only a root category named "Hardscape", in any case, counts.
            return def != null && string.Equals(LandscapeSuite.Core.Domain.RootName(def.CategoryId, _cats), "Hardscape", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A hardscape item's draw: the variant must be known, its Background Hatch is asked for when
        /// it has none, a run goes to the kerb run and anything else is laid as paving.</summary>
        private void PlaceHardscapeAllocated(LandscapeSuite.Data.BlockDef def, string layer, bool variantKnown = false)
        {
            // A locked door stops before any picker opens or any message is logged.
            if (LockedDoor("place")) return;   // nothing drawn, no picker, no announcement
            string vk = LandscapeSuite.Core.CountEngine.VariantKeyOfDef(def);
            // THE GATE COUNTS THE PATCH HATCH ONLY (SLOT ≤ 1): a variant-owned SECTION hatch is slot 2 and
            // does NOT fill the base.
            System.Collections.Generic.List<LandscapeSuite.Data.AllocatedHatch> hatches = LandscapeSuite.Data.Db.GetBlockHatches(def.Id, vk);
            // Only slots 0 and 1 fill the base. A variant that has only a slot-2 Section hatch
            // still asks for a Background Hatch.
            bool patched = hatches.Any(h => h.Slot <= 1 && !string.IsNullOrEmpty(h.Pattern));
            // Without a known variant nothing is asked for, even when the hatch is missing.
            if (!variantKnown)
            {
                ItemsSay("Pick a variant to draw it.", true);
                return;
            }
            if (!patched)
            {
                var picked = PickBaseHatchNow(def, vk);   // the controlled move: same keep, then a redraw
                if (picked == null) return;               // cancelled → nothing changed
                hatches = picked;
            }
            // A kerb run skips the plan-hatch notice below and goes through its own picker.
            if (LandscapeSuite.Core.Placing.PlacingRoads.IsRun(def.Id, vk))
            { DoKerbRun(def, vk); return; }             // a kerb run — its own picker gates
            // The patch hatch is checked again on the list that will be laid. Paving then goes
            // ahead and is drawn solid when laid As a Hatch.
            if (!hatches.Any(h => h.Slot <= 1 && !string.IsNullOrEmpty(h.Pattern)))
                Log("lay › " + def.Name + VariantSuffixForLog(vk) + " has no plan hatch yet: laid At True Size it needs none; As a Hatch it is drawn SOLID.");
            LayPaving(def, vk);
        }
    }
}
