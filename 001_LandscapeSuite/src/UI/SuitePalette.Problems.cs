/*
 * Builds one round's list of project problems by running many named checks in a fixed order, each
 * adding rows to a shared ProblemList that carries the round's mute keys. The checks read the
 * project register in the database, open AutoCAD documents, per-file cached facts, and session
 * stores such as _tagHealthByDoc, _jobTagLines, _deltaInBlock and _deltaInArray. Several checks
 * also fill shared sets of finding keys and examined files, and closedTagRow stops two tag checks
 * from both reporting one closed drawing. After the checks, later passes drop code rows that a
 * code-style row already covers, expire family mutes, drop repeated code rows and apply the
 * lockout gate. The method then counts the list and stamps the time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        #region Production — the round's problem list

        // Assemble the round's findings, each check under its own name: a check that throws
        // contributes no finding and the round still runs.
        private LandscapeSuite.Core.ProblemList CollectProblemsAll(LandscapeSuite.Data.Project p)
        {
            // The list is built with the current mute keys; each check below asks list.Muted
            // before adding, and later checks can see rows that earlier checks put in.
            var list = new LandscapeSuite.Core.ProblemList(MuteKeys());
            // Maps a closed drawing's path to the first tag row the "tagdis" check made for it.
            // The later "tagjob" check skips any path found here, so "tagdis" must run first or
            // one closed file gets rows from both sources.
            var closedTagRow = new Dictionary<string,LandscapeSuite.Core.Problem>(StringComparer.OrdinalIgnoreCase);
            // Every finding key seen this round, added before the mute test so a muted finding
            // still counts as present; handed to DeltaMutes.ExpireFamilyInStore at the end.
            var famPresent = new HashSet<string>(StringComparer.Ordinal);
            // Drawings whose tag findings were actually read this round. They are passed to the
            // mute expiry only when both tag checks ran.
            var famExamined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each flag is set only as the last statement of its check, so a check that throws
            // part way leaves it false and holds back the mute expiry for that family.
            bool tagsRan = false, tagJobRan = false, codesRan = false;
            // Reset before the null test, so a null project returns an empty list with both
            // counters at zero.
            _checksRan = 0; _checksFailed = 0;
            if (p == null) return list;
            // Called once, after the null test and before any check runs; _drawingsNow is cleared
            // again just before the method returns.
            BeginDrawingGate(p);

            // —— FILES CHANGED OUTSIDE —— drawings that are not open in this session
            Check(list, "watch", () =>
            {
                // The open paths are read once. Each change is then compared in two forms,
                // GetFullPath and DrawingPath.Normalize, so a drawing open under either spelling
                // is left out.
                var openSet = LandscapeSuite.Core.DrawingScanner.OpenDocPaths();
                foreach (var c in LandscapeSuite.Core.WatchPulse.Changes)
                {
                    // If a path cannot be resolved, the empty catch falls through and the change
                    // is still listed.
                    try { if (openSet.Contains(System.IO.Path.GetFullPath(c.Path)) ||
                              openSet.Contains(LandscapeSuite.Core.DrawingPath.Normalize(c.Path))) continue; }
                    catch { }
                    // The key "watch:" plus the path gives one row per changed file; the text
                    // carries the change time as hours and minutes, for example 14:05.
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "watcher", Key = "watch:" + c.Path,
                        Family = "outside", Sev = LandscapeSuite.Core.Severity.Know, Rank = 0,
                        Icon = "✎", Text = c.FileName + " changed " + c.When.ToString("HH:mm") + " — " + c.Summary,
                        Go = "open it ▸", Door = "watch:" + c.Path,
                        Locates = LandscapeSuite.Core.Locates.Point, Path = c.Path, AsOf = c.When });
                }
            });

            // Furniture rows come ready-made from the helpers and are added as they are; no mute
            // test is applied here.
            Check(list, "furnback", () => { foreach (var c in FurnitureBackRows()) list.Add(c); });
            Check(list, "parts", () => { foreach (var c in FurniturePartRows()) list.Add(c); });
            Check(list, "nounit", () =>
            {
                // this project declares no unit — quantities from different drawings cannot be added up
                if (!string.IsNullOrEmpty(LandscapeSuite.Core.ThumbnailService.ProjectUnitName())) return;
                // Severity Blocks with BlocksIssue set, the only project-wide setup row in this
                // method that also blocks issue.
                list.Add(new LandscapeSuite.Core.Problem { Producer = "units", Key = "nounit", Sev = LandscapeSuite.Core.Severity.Blocks,
                    Family = "setup", Rank = 1, Icon = "⛔",
                    Subject = "Project unit", What = "none — quantities cannot be added up or billed together",
                    Text = "this project has no unit — every quantity is read in whatever unit each drawing happens to declare, so they cannot be added up or billed together",
                    Go = "set it ▸", Door = "setunit", BlocksIssue = true });
            });
            // Reports drawings whose off-unit declaration was accepted, and clears that acceptance
            // once a drawing matches the project unit.
            Check(list, "unitack", () =>
            {
                // An accepted off-unit drawing stays listed while it is still off the project's
                // unit; a drawing now in the project's own unit has its acceptance cleared.
                if (list.Muted("unitack")) return;
                string lot = LandscapeSuite.Core.ThumbnailService.ProjectUnitName();
                // With no project unit there is nothing to compare against, so the check adds
                // nothing.
                if (string.IsNullOrEmpty(lot)) return;
                var acMd = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // An empty string stands for no active drawing, so the path comparison below never
                // sees null.
                var active = acMd == null ? "" : (acMd.Name ?? "");
                foreach (var acRow in LandscapeSuite.Data.Db.GetProjectDrawings(p.Id))
                {
                    if (acRow == null || string.IsNullOrEmpty(acRow.Path)) continue;
                    // Only drawings with an acceptance on record are looked at.
                    if (!LandscapeSuite.Core.ThumbnailService.UnitAckOn(acRow.Path)) continue;
                    // what the file declares now — the open database when the file is active, else
                    // the per-file cached reading
                    string acNow = null;
                    // The live INSUNITS is read only for the active drawing; every other drawing
                    // falls through to the cached reading.
                    if (string.Equals(acRow.Path, active, StringComparison.OrdinalIgnoreCase) && acMd != null)
                    {
                        // Undefined leaves acNow null, so the cached reading below is tried
                        // instead.
                        var acu = acMd.Database.Insunits; if (acu != Autodesk.AutoCAD.DatabaseServices.UnitsValue.Undefined) acNow = LandscapeSuite.Core.BlockHarvester.UnitsShort(acu);
                        // A unitless declaration is treated as no reading at all.
                        if (acNow == "unitless") acNow = null;
                        // This comparison is exact. On a match the acceptance setting is blanked
                        // and no row is made; a failed write is swallowed and the drawing still
                        // gets no row this round.
                        if (acNow == lot)
                        {
                            // it is in the project's own unit — clear the acceptance
                            var clearKey = LandscapeSuite.Core.ThumbnailService.UnitAckKeyFor(acRow.Path);
                            if (clearKey != null) { try { LandscapeSuite.Data.Db.SetSetting(clearKey, ""); } catch { } }
                            continue;
                        }
                    }
                    // Reached for closed drawings and for an active drawing whose live reading
                    // gave nothing.
                    if (acNow == null)
                    {
                        var acCached = LandscapeSuite.Core.ThumbnailService.CachedDwgUnit(acRow.Path);
                        // A cached "?" or "unitless" is no reading, so acNow stays null and the
                        // row says "a different unit".
                        if (!string.IsNullOrEmpty(acCached) && acCached != "?" && acCached != "unitless")
                        {
                            // The cached comparison ignores case; a match clears the acceptance
                            // the same way as the live case.
                            if (string.Equals(acCached, lot, System.StringComparison.OrdinalIgnoreCase))
                            {
                                var clearKey2 = LandscapeSuite.Core.ThumbnailService.UnitAckKeyFor(acRow.Path);
                                if (clearKey2 != null) { try { LandscapeSuite.Data.Db.SetSetting(clearKey2, ""); } catch { } }
                                continue;
                            }
                            // A cached unit that differs becomes the unit named in the row.
                            acNow = acCached;
                        }
                    }
                    // still off the project's unit — the line returns
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "units", Key = "unitack:" + acRow.Path,
                        Family = "unit", Path = acRow.Path,
                        Sev = LandscapeSuite.Core.Severity.Know, Rank = 60, Icon = "⚖",
                        Subject = "Drawing unit", What = "declares " + (acNow != null ? LandscapeSuite.Core.BlockHarvester.UnitsWord(acNow) : "a different unit")
                            + " — the project is in " + LandscapeSuite.Core.BlockHarvester.UnitsWord(lot) + "; seen, counted as the project's",
                        Text = System.IO.Path.GetFileName(acRow.Path) + " declares " + (acNow != null ? LandscapeSuite.Core.BlockHarvester.UnitsWord(acNow) : "a different unit")
                            + " while the project is in " + LandscapeSuite.Core.BlockHarvester.UnitsWord(lot)
                            + " — you have seen this. Its numbers are counted as " + LandscapeSuite.Core.BlockHarvester.UnitsWord(lot) + " like every other drawing" });
                }
            });
            // A drawing's row is added only when its plot scale looks unset and its own
            // "inkscale:" key is not muted.
            Check(list, "inkscale", () =>
            {
                // a drawing whose plot scale has never been set reads as 1:1 while being far bigger
                // than a 1:1 sheet — tags are sized at their paper size × the scale, so they print
                // tiny. Fix = open Drawing Properties and set the real scale.
                foreach (var sr in Db.GetProjectDrawings(p.Id))
                {
                    if (sr == null || string.IsNullOrEmpty(sr.Path)) continue;
                    bool unset;
                    // An open drawing is judged from its live database; a closed one only from the
                    // cached fact, so this check never opens a file.
                    var siDoc = LandscapeSuite.Core.DrawingFactsReader.OpenDocFor(sr.Path);
                    if (siDoc != null && siDoc.Database != null) unset = LandscapeSuite.Core.Ink.LooksUnset(siDoc.Database);
                    else unset = LandscapeSuite.Core.Ink.CachedLooksUnset(sr.Path); // closed — cached fact only, never open
                    // The mute is per drawing, keyed "inkscale:" plus the path, and there is no
                    // check-wide mute here.
                    if (unset && !list.Muted("inkscale:" + sr.Path))
                        list.Add(new LandscapeSuite.Core.Problem { Producer = "plot scale", Key = "inkscale:" + sr.Path,
                            Family = "gap", Path = sr.Path,
                            Sev = LandscapeSuite.Core.Severity.Decide, Rank = 40, Icon = "⚖",
                            Subject = "Plot scale", What = "not set — it reads 1:1 but is far bigger than a 1:1 sheet; tags will print tiny",
                            Text = System.IO.Path.GetFileName(sr.Path) + " has no plot scale set (it reads 1:1, but it is far bigger than a 1:1 sheet) — tags print at their paper size × this scale, so they will come out tiny",
                            Fix = "set the scale ▸", FixDoor = "dwgprops:" + sr.Path });
                }
            });
            Check(list, "tagdis", () =>
            {
                // Tags that disagree with the item they name. Closed drawings are read from their
                // last save; open drawings from this session's own tag check.
                if (list.Muted("tagdis")) return;
                // The open document names are collected once. Each name is read in its own try, so
                // one document that fails does not stop the others.
                var openNames = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                try { foreach (Autodesk.AutoCAD.ApplicationServices.Document dd in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager) { try { openNames.Add(dd.Name ?? ""); } catch { } } }
                catch { }
                // results for drawings that have closed leave the store
                var gone = new System.Collections.Generic.List<string>();
                // Stored results for drawings no longer open are collected first and removed
                // after, since a Dictionary cannot be changed while it is being enumerated. If no
                // open names were read, nothing is pruned.
                foreach (var pr in _tagHealthByDoc)
                    if (openNames.Count > 0 && !openNames.Contains(pr.Key)) gone.Add(pr.Key);
                foreach (var g in gone) _tagHealthByDoc.Remove(g);
                var inLot = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var r in LandscapeSuite.Data.Db.GetProjectDrawings(p.Id))
                {
                    if (r == null || string.IsNullOrEmpty(r.Path)) continue;
                    string np;
                    // A path that cannot be made full is compared as written.
                    try { np = System.IO.Path.GetFullPath(r.Path); } catch { np = r.Path; }
                    bool open = false;
                    // Open drawings are skipped here because their rows come from _tagHealthByDoc
                    // in the loop below; reading them twice would give two rows per drawing.
                    foreach (var nm in openNames)
                    {
                        string npn;
                        try { npn = System.IO.Path.GetFullPath(nm); } catch { npn = nm; }
                        if (string.Equals(npn, np, System.StringComparison.OrdinalIgnoreCase)) { open = true; break; }
                    }
                    if (open) continue; // an open drawing is read below from the session's check

                    int sorphans, sbandless; string shatchwhy; DateTime sat;
                    // A file with no readable saved findings is not marked as examined, so the
                    // mute expiry does not judge its lines.
                    if (!TryReadTagFindings(r.Path, out sorphans, out shatchwhy, out sbandless, out sat)) continue;
                    famExamined.Add(r.Path); // examined — the family may prune this file's lines
                    // The file-level key counts as present whenever the saved count is above zero,
                    // even if that key is muted.
                    if (sorphans > 0) famPresent.Add("tagdis:" + r.Path);
                    string docName = System.IO.Path.GetFileName(r.Path);

                    // A mute on "tagdis:" plus the path hides every row for that closed file.
                    if (sorphans > 0 && !list.Muted("tagdis:" + r.Path))
                    {
                        inLot.Add(r.Path);
                        // ReadTagGroups decides the shape: null gives no row, an empty list gives
                        // one file-level row, and a non-empty list gives one row per group.
                        var groups = ReadTagGroups(r.Path);
                        if (groups != null)
                        {
                            if (groups.Count > 0)
                            {
                                var wireGroup = new List<LandscapeSuite.Core.Problem>();
                                foreach (var g in groups)
                                {
                                    // A group key joins path, kind and item with bars, for example
                                    // "tagdis:C:\site\Plan.dwg|orphan|Oak".
                                    string gk = "tagdis:" + r.Path + "|" + g.Kind + "|" + (g.Item ?? "");
                                    famPresent.Add(gk);
                                    if (list.Muted(gk)) continue;
                                    // A group with no family of its own is filed under "code".
                                    var pr = new LandscapeSuite.Core.Problem { Producer = "tags", Key = gk, Path = r.Path, Family = string.IsNullOrEmpty(g.Family) ? "code" : g.Family, Kind = "tagheal",
                                        Sev = LandscapeSuite.Core.Severity.Decide, Rank = 30, Icon = "Δ", Subject = g.Item,
                                        What = g.Short(), Text = g.Item + " — " + g.Sentence(docName) + " Read from the file's last save.",
                                        AsOf = sat, Fix = "open & fix ▸", FixDoor = "tagopen:" + r.Path,
                                        Drawings = new System.Collections.Generic.List<LandscapeSuite.Core.DeltaLeg>{ new LandscapeSuite.Core.DeltaLeg {
                                            // The consequence is chosen by kind. For a fixable
                                            // group, "Fix " is cut from its own sentence and its
                                            // end re-punctuated, so "Fix sets the count." becomes
                                            // "Open & Fix opens it and sets the count.".
                                            Path = r.Path, Count = g.N, IsOpen = false, AsOf = sat, CanOpenFix = true,
                                            Consequence = g.Kind == "wireorphan"
                                                ? "Open & Fix opens it; its row there has Remove Them, which erases these lines only — every plant and every tag stays."
                                                : g.Kind == "orphan" ? "Open & Fix opens it; its row there has Remove Them, which asks first, then erases these tags only."
                                                : g.Fixable ? "Open & Fix opens it and " + ((g.Consequence ?? "puts it right — one undo.").Replace("Fix ", "").TrimEnd('.')) + "."
                                                : "Open & Fix opens it and finds them for you — " + (g.Why ?? "this one is yours to decide") + "." } } };
                                    // Group-line rows are held back for folding. Any other row is
                                    // added at once, and the first one per path is kept in
                                    // closedTagRow.
                                    if (g.Kind == "wireorphan") wireGroup.Add(pr);
                                    else
                                    {
                                        if (!closedTagRow.ContainsKey(r.Path)) closedTagRow[r.Path] = pr;
                                        list.Add(pr);
                                    }
                                }
                                // Group-line rows are folded into the rows
                                // GroupLineRows.FoldClosed returns. A single row is always shown;
                                // two or more are shown only while the fold key is unmuted.
                                if (wireGroup.Count > 0)
                                {
                                    // the group lines fold under their own mute key
                                    string foldKey = LandscapeSuite.Core.GroupLineRows.ClosedFoldKey(r.Path);
                                    famPresent.Add(foldKey);
                                    if (wireGroup.Count == 1 || !list.Muted(foldKey))
                                        foreach (var fr in LandscapeSuite.Core.GroupLineRows.FoldClosed(wireGroup, r.Path, docName, sat))
                                        { if (!closedTagRow.ContainsKey(r.Path)) closedTagRow[r.Path] = fr; list.Add(fr); }
                                }
                            }
                            else
                            {
                                // a count with no group breakdown — one row for the file
                                var pr = new LandscapeSuite.Core.Problem { Producer = "tags", Key = "tagdis:" + r.Path, Path = r.Path, Family = "code", Kind = "tagheal",
                                    Sev = LandscapeSuite.Core.Severity.Decide, Rank = 30, Icon = "Δ",
                                    Subject = sorphans + " tag" + (sorphans == 1 ? "" : "s") + (sorphans == 1 ? " disagrees" : " disagree") + " with what " + (sorphans == 1 ? "it names" : "they name"),
                                    What = string.IsNullOrEmpty(shatchwhy) ? "read from the file's last save" : shatchwhy,
                                    Text = sorphans + " tag" + (sorphans == 1 ? "" : "s") + " in " + docName + (sorphans == 1 ? " disagrees" : " disagree") + " with what " + (sorphans == 1 ? "it names" : "they name")
                                        + (string.IsNullOrEmpty(shatchwhy) ? "" : " — " + shatchwhy) + " (read from the file's last save)",
                                    AsOf = sat, Fix = "open & fix ▸", FixDoor = "tagopen:" + r.Path,
                                    Drawings = new System.Collections.Generic.List<LandscapeSuite.Core.DeltaLeg> {
                                        new LandscapeSuite.Core.DeltaLeg { Path = r.Path, Count = sorphans, IsOpen = false, AsOf = sat, CanOpenFix = true,
                                            Consequence = "Open & Fix opens it; the check re-runs there and the heal puts right what it can — the unit, the counts, a tag off its hatch — one undo. A tag on the wrong item is named for you, never touched." } } };
                                // The file-level row is this path's only tag row in this branch,
                                // so it is stored directly. Its wording is pluralised: 1 gives "1
                                // tag disagrees with what it names", 3 gives "3 tags disagree with
                                // what they name".
                                closedTagRow[r.Path] = pr; list.Add(pr);
                            }
                        }
                    }
                }
                // Open drawings — one row per item and kind of disagreement.
                foreach (var ns in _tagHealthByDoc)
                {
                    // Only stored checks that actually ran are used, and their drawings are marked
                    // examined under the document name.
                    var ht = ns.Value; if (ht == null || !ht.Ran) continue;
                    famExamined.Add(ns.Key); // checked now — the family may prune this drawing's lines
                    // A file-level mute suppresses every row for the drawing, but the keys below
                    // are still recorded as present.
                    bool nmute = list.Muted("tagdis:" + ns.Key);
                    string docName = System.IO.Path.GetFileName(ns.Key);
                    // Faults are merged by item and kind; ns_order keeps first-seen order so the
                    // rows come out in the order the faults were found.
                    var byItem = new Dictionary<string,TagGroup>(StringComparer.OrdinalIgnoreCase);
                    var ns_order = new List<string>();
                    foreach (var f in ht.Faults)
                    {
                        // Sentinel faults, bad-hatch faults and faults carrying a HealCode never
                        // form a group here.
                        if (f == null || f.IsSentinel || f.BadHatch || f.HealCode != null) continue; // sentinel / hatch / a fix on offer elsewhere
                        var g = TagGroupOf(f);
                        // The merge key is item, newline, kind, for example "Oak\norphan"; a
                        // missing item reads "?".
                        string gk = (f.Item ?? "?") + "\n" + g.Kind;
                        TagGroup ag;
                        // The first fault of a group seeds it from TagGroupOf. A missing item name
                        // becomes "Group lines" for wire orphans and "a tag" otherwise.
                        if (!byItem.TryGetValue(gk, out ag)) { ag = g; ag.Item = !string.IsNullOrEmpty(f.Item) ? f.Item : (g.Kind == "wireorphan") ? "Group lines" : "a tag"; byItem[gk] = ag; ns_order.Add(gk); }
                        // Each fault adds at least one, so a fault with N of 0 adds 1 and one with
                        // N of 3 adds 3.
                        ag.N += Math.Max(1, f.N);
                        // The first fault with a non-empty Says supplies both Says and Truth;
                        // later ones do not overwrite them.
                        if (ag.Says == null && !string.IsNullOrEmpty(f.Says)) { ag.Says = f.Says; ag.Truth = f.Truth; }
                        // Handles gathered here let the row's Show select the tags in the open
                        // drawing.
                        if (!string.IsNullOrEmpty(f.TagHandle)) ag.Handles.Add(f.TagHandle);
                    }
                    // The file-level key counts as present only when at least one group formed.
                    if (ns_order.Count > 0) famPresent.Add("tagdis:" + ns.Key);
                    var wireGroup = new List<LandscapeSuite.Core.Problem>();
                    foreach (var gk in ns_order)
                    {
                        var grp = byItem[gk];
                        // The row key swaps the newline for a colon, so "Oak\norphan" on Plan.dwg
                        // gives "tagh:<path>:Oak:orphan".
                        string key = "tagh:" + ns.Key + ":" + gk.Replace('\n', ':');
                        famPresent.Add(key);
                        // The key is recorded as present before this mute test, so a muted row
                        // still holds its mute.
                        if (nmute || list.Muted(key)) continue;
                        // Quiescence is read per group. CanFix needs the group to be fixable and
                        // no command running, and Why names whichever condition failed, not being
                        // fixable first.
                        bool idle = !LandscapeSuite.Core.Quiescence.Busy();
                        bool isWires = grp.Kind == "wireorphan", isOrph = grp.Kind == "orphan";
                        // Wire and orphan groups get their own kinds and the "Remove Them"
                        // wording. Orphans get no Fix door at all, even when their group is
                        // fixable.
                        var pr = new LandscapeSuite.Core.Problem { Producer = "tags", Key = key, Path = ns.Key, Family = grp.Family, Kind = isWires ? "tagwires" : isOrph ? "tagorphans" : "tagheal", FixWord = (isWires || isOrph) ? "Remove Them" : null,
                            Sev = LandscapeSuite.Core.Severity.Decide, Rank = 30, Icon = DeltaFamily.Glyph(grp.Family),
                            Subject = grp.Item, What = grp.Short(), Text = grp.Item + " — " + grp.Sentence(docName),
                            Drawings = new System.Collections.Generic.List<LandscapeSuite.Core.DeltaLeg> {
                                new LandscapeSuite.Core.DeltaLeg { Path = ns.Key, Count = grp.N, IsOpen = true, Handles = grp.Handles, CanShow = true,
                                    CanFix = grp.Fixable && idle,
                                    Why = !grp.Fixable ? grp.Why : !idle ? "a command is running — finish it first" : null,
                                    Consequence = grp.Consequence } },
                            Go = "show ▸", Door = "tagdis:" + ns.Key,
                            Fix = (grp.Fixable && !isOrph) ? "fix ▸" : null, FixDoor = (grp.Fixable && !isOrph) ? "tagfix:" + ns.Key : null };
                        // As in the closed branch, group-line rows are held back for folding and
                        // every other row is added at once.
                        if (isWires) wireGroup.Add(pr); else list.Add(pr);
                    }
                    // Open drawings fold under FoldKey, not ClosedFoldKey, so open and closed
                    // group lines carry separate mutes.
                    if (wireGroup.Count > 0)
                    {
                        string foldKey = LandscapeSuite.Core.GroupLineRows.FoldKey(ns.Key);
                        famPresent.Add(foldKey);
                        if (wireGroup.Count == 1 || !list.Muted(foldKey))
                            foreach (var fr in LandscapeSuite.Core.GroupLineRows.Fold(wireGroup, ns.Key, docName)) list.Add(fr);
                    }
                }
                // Set only after both the closed and open loops finish; a throw in either leaves
                // it false.
                tagsRan = true;
            });
            // These helpers get famPresent as well as the list, so their keys take part in the
            // mute expiry.
            Check(list, "tagleaders", () => LeaderRows(list, famPresent));
            Check(list, "tagspacing", () => SpacingRows(list, famPresent));
            CheckFront(list, p, "drawas", () => DrawAsRows(list, famPresent));
            CheckFront(list, p, "overedge", () => OverEdgeRows(list, famPresent));
            Check(list, "delta", () =>
            {
                // DELTA — counted ≠ drawn ≠ set out, named in sentences with both numbers.
                int n = 0;
                // Null findings are skipped, and a mute is honoured only for findings marked
                // Muteable; the rest are always added.
                foreach (var dp in DeltaFindings())
                {
                    if (dp == null) continue;
                    if (dp.Muteable && list.Muted(dp.Key)) continue;
                    list.Add(dp); n++;
                }
            });
            Check(list, "tagunit", () =>
            {
                // Tags are measured in the unit that was current when they were laid. Drawings
                // whose tags were measured in another unit than the project's are named; the
                // active drawing with re-measured but unsaved tag quantities gets its own row.
                bool tuMuted = list.Muted("tagunit");
                string lotUnit = LandscapeSuite.Core.ThumbnailService.ProjectUnitName();
                if (string.IsNullOrEmpty(lotUnit)) return; // the "this project has no unit" line owns that gap
                var tuDocA = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                string tuActive = tuDocA == null ? "" : (tuDocA.Name ?? "");
                var tuFiles = new System.Collections.Generic.List<string>();
                string tuSaveFile = null;
                var tuMismatchPaths = new System.Collections.Generic.List<string>();
                var tuMismatchUnits = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var r in LandscapeSuite.Data.Db.GetProjectDrawings(p.Id))
                {
                    if (r == null || string.IsNullOrEmpty(r.Path)) continue;
                    // The active drawing is handled apart: it can only produce the save row, never
                    // an entry in the mismatch list.
                    if (LandscapeSuite.Core.DrawingFactsReader.SamePath(r.Path, tuActive))
                    {
                        try { var tuOpen = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                              // The pending tag unit is offered the drawing's current INSUNITS, so
                              // a re-measure that has since been reverted can be forgotten before
                              // it is read.
                              if (tuOpen != null && tuOpen.Database != null) LandscapeSuite.Drawing.CalloutPlacer.ForgetPendingTagUnitIfReverted(r.Path, LandscapeSuite.Core.BlockHarvester.UnitsShort(tuOpen.Database.Insunits)); }
                        catch { }
                        var tuPend = LandscapeSuite.Drawing.CalloutPlacer.PendingTagUnit(r.Path);
                        // DBMOD non-zero means the open database has unsaved changes; a failed
                        // read leaves the flag false.
                        bool tuOpen2 = false; try { object tv = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD"); tuOpen2 = tv != null && Convert.ToInt32(tv) != 0; } catch { }
                        if (string.IsNullOrEmpty(tuPend)) continue; // nothing re-measured and pending
                        // An unmodified drawing whose stored tag unit already equals the pending
                        // one counts as saved, so no row is made.
                        if (!tuOpen2)
                        {
                            var tuSeen = LandscapeSuite.Data.Db.GetSetting(LandscapeSuite.Drawing.CalloutPlacer.TagUnitKeyFor(r.Path)) ?? "";
                            if (tuSeen.Equals(tuPend, System.StringComparison.OrdinalIgnoreCase)) continue;
                        }
                        // Otherwise the active drawing has re-measured tags not yet on disk and
                        // gets the save row below.
                        tuSaveFile = r.Path;
                        continue;
                    }
                    // Every other drawing is judged by its stored tag-unit setting. No key, no
                    // stored unit, or a unit equal to the project's ignoring case, gives no entry.
                    string tuKey = LandscapeSuite.Drawing.CalloutPlacer.TagUnitKeyFor(r.Path);
                    if (tuKey == null) continue;
                    string tuUnit = LandscapeSuite.Data.Db.GetSetting(tuKey);
                    if (string.IsNullOrEmpty(tuUnit)) continue;
                    if (string.Equals(tuUnit, lotUnit, System.StringComparison.OrdinalIgnoreCase)) continue;
                    // Each mismatch is listed as file name and unit, for example "Plan.dwg (m)",
                    // and its path and unit are kept for the per-drawing legs.
                    tuFiles.Add(System.IO.Path.GetFileName(r.Path) + " (" + tuUnit + ")"); tuMismatchPaths.Add(r.Path); tuMismatchUnits[r.Path] = tuUnit;
                }
                // The save row is muted only by its own per-file key and is added before the
                // summary mute is tested.
                if (tuSaveFile != null && !list.Muted("tagunitsave:" + tuSaveFile))
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "units", Key = "tagunitsave:" + tuSaveFile, Sev = LandscapeSuite.Core.Severity.Decide,
                        Family = "unit", Rank = 24, Icon = "Δ", Path = tuSaveFile,
                        Subject = "Tag quantities",
                        What = "re-measured in " + lotUnit + " but not saved — closing now puts the old unit back",
                        Text = System.IO.Path.GetFileName(tuSaveFile) + " — tag quantities re-measured in " + lotUnit + " but the drawing is not saved; closing it now puts the old unit back",
                        Go = "save ▸", Door = "tagsave" });
                if (tuFiles.Count == 0 || tuMuted) return;
                // At most three files are named. Five mismatches read "A.dwg (m), B.dwg (m), C.dwg
                // (m) and 2 more", and three or fewer are all joined.
                string tuList = tuFiles.Count > 3 ? string.Join(", ", tuFiles.GetRange(0, 3).ToArray()) + " and " + (tuFiles.Count - 3) + " more" : string.Join(", ", tuFiles.ToArray());
                var tuRows = new System.Collections.Generic.List<LandscapeSuite.Core.DeltaLeg>();
                foreach (var pth in tuMismatchPaths)
                {
                    string tv; tuMismatchUnits.TryGetValue(pth, out tv);
                    // One leg per mismatched drawing, with Count 0. Its consequence names the unit
                    // the tags print now when that unit was stored.
                    tuRows.Add(new LandscapeSuite.Core.DeltaLeg { Path = pth, Count = 0, IsOpen = false, CanOpenFix = true,
                        Consequence = "Open & Fix opens it and re-measures its tag quantities in " + lotUnit + (string.IsNullOrEmpty(tv) ? "" : " (they print " + tv + " now)") + " — one undo; save to keep it." });
                }
                list.Add(new LandscapeSuite.Core.Problem { Producer = "units", Key = "tagunit", Sev = LandscapeSuite.Core.Severity.Decide, Rank = 26,
                    Subject = "Tag quantities", What = "printed in an older unit — the project is in " + lotUnit, Paths = tuMismatchPaths,
                    Family = "code", Kind = "tagunit", Drawings = tuRows,
                    Icon = "Δ",
                    Text = tuFiles.Count + " drawing" + (tuFiles.Count == 1 ? "" : "s") + " print tag quantities in an older unit — the project is in " + lotUnit + ": " + tuList,
                    Go = "open ▸", Door = "tagunit" });
            });
            // Sheets are fetched in a check of their own. If that check throws, sheets stays null
            // and "nonum" adds nothing.
            List<LandscapeSuite.Data.ProjectSheet> sheets = null;
            Check(list, "sheets", () => { sheets = LandscapeSuite.Data.Db.GetSheets(p.Id); });
            Check(list, "nonum", () =>
            {
                if (list.Muted("nonum") || sheets == null || sheets.Count == 0) return;
                // A number that is null, empty or only whitespace counts as missing.
                int nonum = sheets.Count(s => string.IsNullOrWhiteSpace(s.Number));
                if (nonum > 0) list.Add(new LandscapeSuite.Core.Problem { Producer = "sheets", Key = "nonum",
                    Sev = LandscapeSuite.Core.Severity.Decide, Family = "paper", Rank = 30, Icon = "⚠",
                    Subject = "Sheets", What = nonum + " " + (nonum == 1 ? "has" : "have") + " no number yet", Text = nonum + " sheet(s) have no number", Go = "Drawings ▸", Door = "dwg" });
            });
            Check(list, "missing", () =>
            {
                if (list.Muted("missing")) return;
                // The register is read once and used for the folder test, the names and the
                // moved-drawing search.
                var regDrawings = LandscapeSuite.Data.Db.GetProjectDrawings(p.Id);
                // A folder that cannot be reached: the drawings in it cannot be checked, so one
                // row names the unreachable folders and no file is claimed missing.
                var deadBases = new System.Collections.Generic.List<string>();
                // Only the folders of missing drawings are tested, and each folder is recorded
                // once.
                foreach (var r in regDrawings)
                {
                    if (r != null && r.Missing && !string.IsNullOrEmpty(r.Path))
                    {
                        string d = null; try { d = System.IO.Path.GetDirectoryName(r.Path); } catch { d = null; }
                        if (!string.IsNullOrEmpty(d) && !System.IO.Directory.Exists(d))
                            if (!deadBases.Contains(d)) deadBases.Add(d);
                    }
                }
                // Any unreachable folder wins. It gives a single row with CouldNotRun set, naming
                // the first folder and a count of the rest.
                if (deadBases.Count > 0)
                {
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "register", Key = "missingblind", Family = "unread", Sev = LandscapeSuite.Core.Severity.Blocks,
                        CouldNotRun = true, Rank = 0, Icon = "⛔", Subject = "Drawings",
                        What = "could not be checked — " + (deadBases.Count == 1 ? "a folder is not reachable" : (deadBases.Count + " folders are not reachable")),
                        Text = "the drawings could not be checked — " + (deadBases.Count == 1 ? "this folder is not reachable: " + deadBases[0] : (deadBases.Count + " folders are not reachable, starting with " + deadBases[0])) + ". Reconnect it and re-check.", Go = "Drawings ▸", Door = "dwg" });
                    // Returning here means no missing-file row and no moved-drawing offer while a
                    // folder cannot be reached.
                    return;
                }
                // A name that cannot be split out is listed as the full path.
                var names = new System.Collections.Generic.List<string>();
                foreach (var r in regDrawings)
                    if (r != null && r.Missing && !string.IsNullOrEmpty(r.Path))
                    { try { names.Add(System.IO.Path.GetFileName(r.Path)); } catch { names.Add(r.Path); } }
                int missing = names.Count;
                // The active drawing may be the missing one, opened from a new place: offer the
                // move when exactly one missing drawing carries its file name.
                if (missing > 0)
                try
                {
                    // The offer needs a rooted, non-export active path stamped with this project's
                    // id and not already registered.
                    var activeDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    string actPath = activeDoc == null ? "" : (activeDoc.Name ?? "");
                    // only a real drawing path offers the move — never an export format
                    if (actPath.Length > 0 && System.IO.Path.IsPathRooted(actPath) && !LandscapeSuite.Core.DrawingPath.IsExportFormat(actPath)
                        && string.Equals(ActiveDrawingStamp ?? "", p.Id, StringComparison.Ordinal)
                        && !ActiveDrawingRegistered(p))
                    {
                        string actName = System.IO.Path.GetFileName(actPath);
                        string mmFrom = null; int mmCount = 0;
                        foreach (var r in regDrawings)
                            if (r != null && r.Missing && !string.IsNullOrEmpty(r.Path)
                                && string.Equals(System.IO.Path.GetFileName(r.Path), actName, StringComparison.OrdinalIgnoreCase))
                                { mmFrom = r.Path; mmCount++; }
                        // Exactly one missing drawing must share the active file name. Two missing
                        // "Plan.dwg" entries make the match ambiguous, so no offer is made, and
                        // the door carries both paths split by a bar.
                        if (mmCount == 1)
                            list.Add(new LandscapeSuite.Core.Problem { Producer = "register", Key = "moved:" + actPath, Family = "outside", Sev = LandscapeSuite.Core.Severity.Know, Rank = 0, Icon = "✎",
                                Subject = actName, What = "open from a new place — the list still points at the old one",
                                Text = actName + " is open from " + System.IO.Path.GetDirectoryName(actPath) + " while the drawing list still points at " + mmFrom + ", which is gone. The same drawing, moved?",
                                Go = "This Is the Moved One ▸", Door = "moved:" + mmFrom + "|" + actPath });
                    }
                }
                catch (Exception ex) { Fault.Note("Health › the moved-one door", ex); }
                // What and Text both name at most three files. With five missing, Text adds "and 2
                // more" while What lists three after the count.
                if (missing > 0)
                {
                    var problem = new LandscapeSuite.Core.Problem { Producer = "register", Key = "missing", Sev = LandscapeSuite.Core.Severity.Blocks,
                        Family = "unread", Rank = 0, Icon = "⛔", Subject = "Drawings",
                        What = missing + " file" + (missing == 1 ? "" : "s") + " missing from disk — " + string.Join(", ", names.GetRange(0, Math.Min(3, missing)).ToArray()),
                        Text = missing + " drawing file(s) missing from disk — " + string.Join(", ", names.GetRange(0, Math.Min(3, missing)).ToArray()) + (missing > 3 ? " and " + (missing - 3) + " more" : ""),
                        Go = "Drawings ▸", Door = "dwg", BlocksIssue = true };
                    list.Add(problem);
                }
            });
            // Counts BOQ lines that have no usable rate.
            Check(list, "rate", () =>
            {
                if (list.Muted("rate")) return;
                var rates = LandscapeSuite.Data.Db.GetRates(p.Id);
                // A project with no rates at all gets no row, so the count only starts once some
                // rate exists.
                if (rates.Count == 0) return;
                // An empty or null schedule also gives no row.
                var cnt = SchedRows();
                if (cnt == null || cnt.Count == 0) return;
                int unrated = 0;
                foreach (var c in cnt)
                {
                    // Unregistered schedule rows are not priced and are skipped.
                    if (!c.Registered) continue;
                    // the same lines the BOQ prices — area lines named by area
                    foreach (var ln in LandscapeSuite.Core.PlantBeds.BoqLinesFor(c, string.IsNullOrEmpty(c.PlantBeds) ? null : LandscapeSuite.Core.PlantBeds.ForRow(c)))
                    {
                        // The rate key is the row key, its variant key and the line's suffix, so
                        // each area line of one row is looked up on its own.
                        string k = c.Key + LandscapeSuite.Core.CountEngine.VariantKey(c.Variant) + ln.KeySuffix;
                        LandscapeSuite.Data.BoqRate r;
                        // A missing rate and a rate of zero or less both count as unrated.
                        if (!rates.TryGetValue(k, out r) || r.Rate <= 0) unrated++;
                    }
                }
                if (unrated > 0)
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "boq", Key = "rate", Sev = LandscapeSuite.Core.Severity.Decide, Rank = 25, Family = "paper",
                        Icon = "💰", Text = unrated + " BOQ item(s) have no rate", Go = "BOQ ▸", Door = "boq" });
            });
            // Code-style findings are read once, with the code facts handed to every helper at the
            // end of this check.
            Check(list, "codestyle", () =>
            {
                // CODE STYLE: codes off today's rule, one row per library, with the drawings
                // that carry them.
                var fh = ReadCodeRuleFacts(true);
                // With no facts the check ends before setting codesRan.
                if (fh == null) return;
                var defsK = fh.Defs;
                var offRows = fh.Off;
                var byLib = new Dictionary<string, HashSet<string>>();
                var names = new Dictionary<string, List<string>>();
                var codeOf = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var o in offRows)
                {
                    // Issued rows are left out here.
                    if (o.Issued) continue;
                    var lib = o.Library;
                    var def = o.Def;
                    // Item ids are grouped by library. Up to three described moves are kept per
                    // library, and the first seen code per item is kept, trimmed.
                    HashSet<string> ids; if (!byLib.TryGetValue(lib, out ids)) { ids = new HashSet<string>(StringComparer.Ordinal); byLib[lib] = ids; }
                    ids.Add(def.Id);
                    List<string> nl; if (!names.TryGetValue(lib, out nl)) { nl = new List<string>(); names[lib] = nl; }
                    if (nl.Count < 3) nl.Add(MoveWords(fh, o));
                    if (!codeOf.ContainsKey(def.Id)) codeOf[def.Id] = o.Row.Code.Trim();
                }
                foreach (var kv in byLib)
                {
                    var lib = kv.Key;
                    // Each library's key is recorded as present before its mute test.
                    string key = "codestyle:" + lib;
                    famPresent.Add(key);
                    if (list.Muted(key)) continue;
                    string word = LibraryWord(lib);
                    List<string> nl; names.TryGetValue(lib, out nl);
                    // The names shown are capped at three and end in an ellipsis when the library
                    // holds more items than names, for example " (A, B, C…)".
                    string more = nl != null && nl.Count > 0 ? " (" + string.Join(", ", nl.ToArray()) + (kv.Value.Count > nl.Count ? "…" : "") + ")" : "";
                    var legs = new System.Collections.Generic.List<LandscapeSuite.Core.DeltaLeg>();
                    var paths = new System.Collections.Generic.List<string>();
                    var per = new Dictionary<string,int>(StringComparer.Ordinal);
                    foreach (var r in LandscapeSuite.Data.Db.GetProjectDrawings(p.Id))
                    {
                        if (r == null || string.IsNullOrEmpty(r.Path)) continue;
                        // An open drawing is counted live for just this library's items; a closed
                        // one, or one with no live result, from its saved counts.
                        bool isOpen = IsOpenPath(r.Path);
                        Dictionary<string, int> inside = null; // itemId → count on this page
                        try
                        {
                            if (isOpen)
                            {
                                var caDoc = LandscapeSuite.Core.DrawingFactsReader.OpenDocFor(r.Path);
                                // LiveInstancesByItem returning null drops through to the saved
                                // counts.
                                if (caDoc != null) inside = LiveInstancesByItem(caDoc, kv.Value);
                            }
                            if (inside == null)
                            {
                                inside = new Dictionary<string, int>(StringComparer.Ordinal); // closed, or not read live → the saved counts
                                foreach (var dl in LandscapeSuite.Data.Db.GetDrawingCounts(r.Path))
                                {
                                    if (dl != null && dl.ItemId != null && kv.Value.Contains(dl.ItemId))
                                    { int prev; inside.TryGetValue(dl.ItemId, out prev); inside[dl.ItemId] = prev + Math.Max(1, dl.Qty); }
                                }
                            }
                        }
                        catch { continue; }
                        int here = 0;
                        foreach (var kvv in inside) { here += kvv.Value; int pv; per.TryGetValue(kvv.Key, out pv); per[kvv.Key] = pv + kvv.Value; }
                        // A drawing that carries none of the library's items gets no leg.
                        if (here == 0) continue;
                        paths.Add(r.Path);
                        var codes = new System.Collections.Generic.List<string[]>();
                        foreach (var kvv in inside)
                        {
                            LandscapeSuite.Data.BlockDef hd;
                            if (!defsK.TryGetValue(kvv.Key, out hd)) continue;
                            string hcode; codeOf.TryGetValue(kvv.Key, out hcode);
                            // Each leg item is name, code and an empty third cell. An item missing
                            // from the definitions is left out, and a missing code shows as empty.
                            codes.Add(new[] { hd.Name ?? kvv.Key, hcode ?? "", "" });
                        }
                        // Leg items are sorted by name, ignoring case.
                        codes.Sort((a1, b1) => string.Compare(a1[0], b1[0], StringComparison.OrdinalIgnoreCase));
                        // Open drawings can be shown and fixed in place; closed ones only through
                        // Open & Fix.
                        legs.Add(new LandscapeSuite.Core.DeltaLeg { Path = r.Path, Count = 0, IsOpen = isOpen, Items = codes, CanShow = isOpen, CanFix = isOpen, CanOpenFix = !isOpen,
                            Consequence = isOpen
                                ? "Fix moves only the project's " + word.ToLowerInvariant() + " codes that are off the rule (one question first) and re-lays its tags here as one command. Ctrl+Z puts the tags back, not the codes — Fix re-lays them again."
                                : "Open & Fix opens it and re-lays its tags to the moved codes." });
                    }
                    {
                        // The count reads "1 item" or, for example, "4 items".
                        int ay = kv.Value.Count;
                        string ident = ay + " item" + (kv.Value.Count == 1 ? "" : "s");
                        // When no drawing carries the codes the row is DataOnly, and only then
                        // does it get the "dfixdata:" fix door.
                        list.Add(new LandscapeSuite.Core.Problem { Producer = "codes", Key = key, Sev = LandscapeSuite.Core.Severity.Decide, Rank = 28,
                            Family = "codes", Kind = "codestyle", ItemId = null, ItemIds = new System.Collections.Generic.List<string>(kv.Value),
                            Paths = paths, Drawings = legs, DataOnly = legs.Count == 0, Icon = "Δ",
                            Text = word + " — " + ident + " wear codes off today's rule" + more + ".",
                            Consequence = "Fix moves only these codes, to the next free numbers (one question first); every correct code stays; the tags follow.",
                            Go = "open ▸", Door = "dcodes:" + lib, Fix = "fix ▸", FixDoor = legs.Count == 0 ? "dfixdata:" + key : null });
                    }
                }
                // The issued, application and prefix checks share the facts and famPresent;
                // codesRan is set only if all three return.
                IssuedCodeProblems(list, fh, famPresent);
                NoApplicationProblem(list, fh, famPresent);
                PrefixClashProblems(list, fh, famPresent);
                codesRan = true;
            });
            // The checks from here on are delegated one per line.
            Check(list, "tables", () => TablesProblems(list, p));
            // CheckLive hands the project and the list to the lambda as pp and l.
            CheckLive(list, p, "carpark", (pp, l) => LandscapeSuite.Core.CarParks.CarParkHealth.Problems(pp, l));
            CheckLive(list, p, "crossing", (pp, l) => LandscapeSuite.Core.Access.CrossingHealth.Problems(pp, l));
            CheckLive(list, p, "run", (pp, l) => LandscapeSuite.Core.Placing.RunHealth.Problems(pp, l));
            CheckLive(list, p, "hosted", (pp, l) => LandscapeSuite.Drawing.HostedPieces.Problems(pp, l));
            CheckLive(list, p, "kerbs", (pp, l) => LandscapeSuite.Drawing.Kerbs.KerbHealth.Problems(pp, l));
            CheckLive(list, p, "borderhost", (pp, l) => LandscapeSuite.Drawing.BorderHostHealth.Problems(pp, l));
            CheckLive(list, p, "tileframes", (pp, l) => LandscapeSuite.Drawing.TileFrameHealth.Problems(pp, l));
            CheckLive(list, p, "hatchsite", (pp, l) => LandscapeSuite.Drawing.HatchSiteHealth.Problems(pp, l));
            CheckLive(list, p, "secold", (pp, l) => LandscapeSuite.Drawing.SectionOldHealth.Problems(pp, l));
            CheckFront(list, p, "ucsnamed", () => LandscapeSuite.Core.NamedUcsHealth.Problems(list));
            CheckLive(list, p, "coord", (pp, l) => LandscapeSuite.Drawing.CoordHealth.Problems(pp, l));
            CheckLive(list, p, "tagtwice", (pp, l) => LandscapeSuite.Drawing.TagTwiceHealth.Problems(pp, l));
            CheckLive(list, p, "tagorigin", (pp, l) => LandscapeSuite.Drawing.TagOriginHealth.Problems(pp, l));
            CheckLive(list, p, "tbwrite", (pp, l) => LandscapeSuite.Drawing.OfficeBlockHealth.Problems(pp, l));
            CheckLive(list, p, "setout", (pp, l) => LandscapeSuite.Drawing.SetOut.SetOutHealth.Problems(pp, l));
            CheckLive(list, p, "access", (pp, l) => LandscapeSuite.Core.Access.AccessHealth.Problems(pp, l));
            CheckLive(list, p, "walkway", (pp, l) => LandscapeSuite.Drawing.Walkways.WalkwayHealth.Problems(pp, l));
            Check(list, "buildups", () => LandscapeSuite.Core.BuildUpHealthGather.Problems(list));
            CheckLive(list, p, "siteuse", (pp, l) => LandscapeSuite.Drawing.SiteUse.SiteUseHealth.Problems(pp, l));
            Check(list, "colours", () => LandscapeSuite.Core.ColourHealthGather.Problems(list));
            Check(list, "plantsm2", () => PlantCountProblems(list));
            Check(list, "sharedhatch", () => SharedHatchProblems(list));
            Check(list, "bandfit", () => BandFitProblems(list));
            Check(list, "codemoves", () =>
            {
                // code moves that were confirmed but not yet carried out in the drawings
                if (LandscapeSuite.Data.Db.GetCurrentProject() == null) return;
                // The list's Muted method is passed as a delegate, so the code-move rows are
                // filtered by the same mutes.
                foreach (var r in LandscapeSuite.Core.Codes.CodeMoveHealth.Rows(LandscapeSuite.Data.Db.CodeMoveHealthLines(), list.Muted))
                    list.Add(r);
            });
            Check(list, "copies", () => LandscapeSuite.Core.ProjectCopyHealth.Problems(list));
            Check(list, "writeback", () => LandscapeSuite.Core.WriteBackHealth.Problems(list));
            Check(list, "layerrules", () => LandscapeSuite.Core.LayerRules.Problems(list));
            Check(list, "comments", () => CommentHealthProblems(list));
            CheckFront(list, p, "oldkind", () =>
            {
                // The active drawing's name is passed without extension, and its saved path or,
                // failing that, its raw name. On a failure the name is reset to empty.
                string ocName = ""; string ocPath = null;
                try { var ocDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (ocDoc != null) { ocName = System.IO.Path.GetFileNameWithoutExtension(ocDoc.Name); ocPath = LandscapeSuite.Core.DrawingPath.Saved(ocDoc.Name) ?? ocDoc.Name; } }
                catch { ocName = ""; }
                LandscapeSuite.Core.OldKindHealth.Problems(list, ocName, ocPath);
            });
            CheckFront(list, p, "typeprops", () =>
            {
                string tpName = ""; string tpPath = null;
                try { var tpDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (tpDoc != null) { tpName = System.IO.Path.GetFileNameWithoutExtension(tpDoc.Name); tpPath = LandscapeSuite.Core.DrawingPath.Saved(tpDoc.Name) ?? tpDoc.Name; } }
                catch { tpName = ""; }
                LandscapeSuite.Core.Types.TypePropsHealth.Problems(list, tpName, tpPath);
            });
            Check(list, "dwgtwin", () => LandscapeSuite.Core.DrawingTwinHealth.Problems(list));
            CheckFront(list, p, "flightpaving", () =>
            {
                string fpName = ""; string fpPath = null;
                try { var fpDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (fpDoc != null) { fpName = System.IO.Path.GetFileNameWithoutExtension(fpDoc.Name); fpPath = LandscapeSuite.Core.DrawingPath.Saved(fpDoc.Name) ?? fpDoc.Name; } }
                catch { fpName = ""; }
                LandscapeSuite.Core.FlightAsPavingHealth.Problems(list, fpName, fpPath);
            });
            CheckLive(list, p, "layers", (pp, l) => LandscapeSuite.Drawing.LayerHealthLive.Problems(pp, l));
            Check(list, "paper", () => PaperRows(p, list));
            CheckLive(list, p, "blocknames", (pp, l) => LandscapeSuite.Drawing.BlockNamesHealth.Problems(pp, l));
            CheckLive(list, p, "sizes", (pp, l) => LandscapeSuite.Drawing.Types.SizeHealth.Problems(pp, l));
            CheckLive(list, p, "shapes", (pp, l) => LandscapeSuite.Drawing.Laying.ShapeHealth.Problems(pp, l));
            Check(list, "closedrows", () =>
            {
                // rows for closed drawings that cannot be corrected from here
                if (p == null) return;
                string crActive;
                // The closed drawings listed from the open-drawing changes are handed to
                // ClosedRows with the current time.
                var crDrawings = ClosedListed(p, OpenDrawingChanges(out crActive));
                foreach (var row in LandscapeSuite.Core.ClosedRows.CannotRows(p.Id, crDrawings, System.DateTime.Now))
                    list.Add(row);
            });
            Check(list, "badhatch", () =>
            {
                // BAD HATCHES — hatches that cannot state their own area, one count per file from
                // the per-file cache; every quantity derived from them is an estimate. The door
                // only highlights; deletion is always an ask.
                if (list.Muted("badhatch")) return;
                // badUnknown counts files whose cached reading is negative; such files give no
                // row.
                int badTotal = 0, badUnknown = 0;
                foreach (var r in LandscapeSuite.Data.Db.GetProjectDrawings(p.Id))
                {
                    if (r == null || string.IsNullOrEmpty(r.Path)) continue;
                    // The count comes only from the per-file cache, so no drawing is opened here.
                    int bh = LandscapeSuite.Core.CountEngine.CachedBadHatches(r.Path);
                    if (bh < 0) { badUnknown++; continue; }
                    // Zero bad hatches gives no row.
                    if (bh <= 0) continue;
                    badTotal += bh;
                    bool bopen = IsOpenPath(r.Path);
                    string fname = System.IO.Path.GetFileName(r.Path);
                    // Fix is never offered; the leg only shows or opens and highlights, and Why
                    // gives the reason.
                    var leg = new LandscapeSuite.Core.DeltaLeg { Path = r.Path, Count = bh, IsOpen = bopen, CanShow = bopen, CanFix = false, CanOpenFix = !bopen,
                        Why = "a Fix never erases without asking",
                        Consequence = (bopen ? ("Show highlights the " + bh + " (Esc clears)") : ("Open & Fix opens it and highlights the " + bh))
                                    + "; re-create them by hand — every quantity from them is an estimate until then." };
                    // The wording follows the count: 1 gives "it"/"its", more give "them"/"their".
                    string its = bh == 1 ? "it" : "them";
                    // The key "badhatch|" plus the path makes one row per file, ranked at
                    // UnsaidMax.
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "bad hatch — estimated area", Key = ("badhatch|" + r.Path), Paths = new System.Collections.Generic.List<string> { r.Path }, Path = r.Path, Family = "fault", Kind = "badhatch",
                        Drawings = new System.Collections.Generic.List<LandscapeSuite.Core.DeltaLeg> { leg }, Sev = LandscapeSuite.Core.Severity.Decide, Rank = UnsaidMax, Icon = "Δ",
                        Subject = bh + " bad hatch" + (bh == 1 ? "" : "es"), What = "cannot state " + (bh == 1 ? "its" : "their") + " own area",
                        Text = bh + " bad hatch" + (bh == 1 ? "" : "es") + " in " + fname + " cannot state " + (bh == 1 ? "its" : "their") + " own area — re-create " + its
                            + ": every quantity derived from " + its + " — tag, schedule row, BOQ line — is an ESTIMATE until then.",
                        Go = "highlight ▸", Door = "hlbad:" + r.Path });
                }
            });
            Check(list, "inblock", () =>
            {
                foreach (var dbk in _deltaInBlock)
                {
                    string bpath = dbk.Key;
                    // Empty paths and empty entries are skipped before the mute test.
                    if (string.IsNullOrEmpty(bpath) || dbk.Value == null || dbk.Value.Count == 0) continue;
                    string key = "inblock:" + bpath;
                    if (list.Muted(key)) continue;
                    int n = 0; var docs = new System.Collections.Generic.List<string>();
                    // Only positive counts are summed, and their block names collected. An entry
                    // whose counts are all zero or less gives no row.
                    foreach (var kv in dbk.Value) { if (kv.Value <= 0) continue; n += kv.Value; docs.Add(kv.Key); }
                    if (n <= 0) continue;
                    // Block names are sorted ignoring case so the row reads the same each round.
                    docs.Sort(StringComparer.OrdinalIgnoreCase);
                    // An open file locates the entity, a closed one only the file, and the closed
                    // text adds that it was read from the last save.
                    bool copen = IsOpenPath(bpath);
                    string fname = System.IO.Path.GetFileName(bpath);
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "count", Key = key, Path = bpath, Family = "unread",
                        Sev = LandscapeSuite.Core.Severity.Decide, Rank = 35, Icon = "▣", Subject = "Inside block definitions",
                        What = n + " suite item" + (n == 1 ? " sits" : "s sit") + " inside " + string.Join(", ", docs.ToArray()) + " — not counted",
                        Text = n + " suite item" + (n == 1 ? " sits" : "s sit") + " inside block definition" + (docs.Count == 1 ? " " : "s ") + string.Join(", ", docs.ToArray()) + " in " + fname + " — not counted; explode or edit the block" + (copen ? "" : " (read from the file's last save)"),
                        Go = "show ▸", Door = "inblock:" + bpath, Locates = copen ? LandscapeSuite.Core.Locates.Entity : LandscapeSuite.Core.Locates.File });
                }
            });
            Check(list, "inarray", () =>
            {
                foreach (var dbk in _deltaInArray)
                {
                    string bpath = dbk.Key;
                    if (string.IsNullOrEmpty(bpath) || dbk.Value == null || dbk.Value.Count == 0) continue;
                    string key = "inarray:" + bpath;
                    if (list.Muted(key)) continue;
                    int n = 0; var codes = new System.Collections.Generic.List<string>();
                    // Codes are sorted first, so "2 Ash, 3 Oak" comes out in name order whatever
                    // the store's order.
                    var names = new System.Collections.Generic.List<string>(dbk.Value.Keys);
                    names.Sort(StringComparer.OrdinalIgnoreCase);
                    foreach (var c in names)
                    {
                        // Codes with a count of zero or less are left out of both the total and
                        // the text.
                        int cn = dbk.Value[c]; if (cn <= 0) continue;
                        n += cn; codes.Add(cn + " " + c);
                    }
                    if (n <= 0) continue;
                    bool iopen = IsOpenPath(bpath);
                    string fname = System.IO.Path.GetFileName(bpath);
                    // The text reads, for example, "3 Oak, 2 Ash inside an array".
                    string what = string.Join(", ", codes.ToArray()) + " inside an array";
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "count", Key = key, Path = bpath, Family = "unread",
                        Sev = LandscapeSuite.Core.Severity.Decide, Rank = 34, Icon = "▣", Subject = "Inside an Array",
                        What = what + " — not counted",
                        Text = what + " in " + fname + " — not counted; Explode the array, or use Place Along Path" + (iopen ? "" : " (read from the file's last save)"),
                        Go = "show ▸", Door = "inarray:" + bpath, Locates = iopen ? LandscapeSuite.Core.Locates.Entity : LandscapeSuite.Core.Locates.File });
                }
            });
            Check(list, "backupage", () =>
            {
                if (list.Muted("backupage")) return;
                // With no library root there is nowhere to look for backups, and no row.
                string root = LandscapeSuite.Data.Db.LibraryRoot;
                if (string.IsNullOrEmpty(root)) return;
                // the newest auto-backup on either backup shelf
                DateTime newest = DateTime.MinValue;
                try
                {
                    // The newest write time is taken across both shelves and both file patterns,
                    // and a missing shelf is skipped.
                    var dirs = new[] { LandscapeSuite.Core.BackupShelves.Daily(root), LandscapeSuite.Core.BackupShelves.OldAuto(root) };
                    for (int di = 0; di < dirs.Length; di++)
                    {
                        string dir = dirs[di];
                        if (!System.IO.Directory.Exists(dir)) continue;
                        foreach (var fp in new[] { "*.lsb", "*.ssbak" })
                        foreach (var fp2 in System.IO.Directory.GetFiles(dir, fp))
                        {
                            var w = System.IO.File.GetLastWriteTime(fp2); if (w > newest) newest = w;
                        }
                    }
                }
                catch { return; }
                // No backup file found on either shelf gives the "none yet" row.
                if (newest == DateTime.MinValue)
                {
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "backups", Key = "backupage", Family = "setup", Sev = LandscapeSuite.Core.Severity.Decide, Rank = 45, Icon = "🛟",
                        Subject = "Auto-backup", What = "none yet — one writes itself when AutoCAD closes cleanly",
                        Text = "no auto-backup exists yet — one writes itself every time AutoCAD closes cleanly; close it once and this line goes away" });
                    return;
                }
                var age = DateTime.Now - newest;
                // A backup up to 48 hours old gives no row. At 50 hours TotalDays is about 2.08,
                // which the text shows as "2 days".
                if (age.TotalHours <= 48) return;
                list.Add(new LandscapeSuite.Core.Problem { Producer = "backups", Key = "backupage", Family = "setup", Sev = LandscapeSuite.Core.Severity.Decide, Rank = 45, Icon = "🛟",
                    Subject = "Auto-backup", What = ((int)age.TotalDays) + " day" + ((int)age.TotalDays == 1 ? "" : "s") + " old — AutoCAD has not closed cleanly since",
                    Text = "the last auto-backup is " + ((int)age.TotalDays) + " day(s) old — AutoCAD has not closed cleanly since. Close it once, or look at Backups\\Daily in the library" });
            });
            Check(list, "tagjob", () =>
            {
                if (list.Muted("tagjob")) return;
                // The tag job's verdict on closed drawings — disagreements it could not fix, read
                // from the file's last save. Each row leads to opening the file.
                var openSet = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                // Open paths are read once; if reading fails the set stays empty and every stored
                // file is treated as closed.
                try { foreach (var op in LandscapeSuite.Core.DrawingScanner.OpenDocPaths()) openSet.Add(op); } catch { }
                foreach (var kv in _jobTagLines)
                {
                    string jp = kv.Key;
                    // The stored path is made full before the open test, and is kept as written if
                    // that fails.
                    string full; try { full = System.IO.Path.GetFullPath(jp); } catch { full = jp; }
                    if (openSet.Contains(full)) continue;
                    // The file is marked examined and its key present before the mute test, so
                    // muting it still counts as present.
                    famExamined.Add(jp); // examined — the family may prune this file's lines
                    if (kv.Value != null && kv.Value.Count > 0) famPresent.Add("tagdis:" + jp);
                    if (list.Muted("tagdis:" + jp)) continue;
                    var rows_tg = new System.Collections.Generic.List<string[]>();
                    int tn = 0;
                    foreach (var g in kv.Value)
                    {
                        // each key is "item\ndetail"; rows carry no live handles, so there is no Show
                        int bar = g.Key.IndexOf('\n');
                        string item = bar > 0 ? g.Key.Substring(0, bar) : "a tag";
                        string detail = bar >= 0 ? g.Key.Substring(bar + 1) : g.Key;
                        rows_tg.Add(new[] { item, detail, "×" + g.Value });
                        tn += g.Value;
                    }
                    // Rows are sorted by the count after "×", largest first, so ×5 comes before
                    // ×2; equal counts fall back to item name.
                    rows_tg.Sort((a1, b1) => { int A = int.Parse(a1[2].Substring(1)), B = int.Parse(b1[2].Substring(1));
                        if (B != A) return B.CompareTo(A); return string.Compare(a1[0], b1[0], StringComparison.OrdinalIgnoreCase); });
                    // The stored job count replaces tn when it is larger.
                    int jn; if (_jobTagCount.TryGetValue(jp, out jn) && jn > tn) tn = jn;
                    // A closed file that "tagdis" already reported is skipped here, after its keys
                    // were recorded.
                    if (closedTagRow.ContainsKey(jp)) continue;
                    string nm = System.IO.Path.GetFileName(jp);
                    foreach (var tr in rows_tg)
                    {
                        // The count is parsed back from the "×N" cell, with 1 if the parse fails.
                        int ttn; if (!int.TryParse(tr[2].TrimStart('×'), out ttn)) ttn = 1;
                        // Each row key joins path, item and detail with bars, so every item and
                        // detail pair mutes on its own.
                        string tk = "tagdis:" + jp + "|" + tr[0] + "|" + tr[1];
                        famPresent.Add(tk);
                        if (list.Muted(tk)) continue;
                        list.Add(new LandscapeSuite.Core.Problem { Producer = "tags", Key = tk, Path = jp, Family = "code", Kind = "tagheal",
                            Sev = LandscapeSuite.Core.Severity.Decide, Rank = 31, Icon = "Δ",
                            Subject = tr[0], What = ttn + " tag" + (ttn == 1 ? "" : "s") + " " + tr[1],
                            Text = tr[0] + " — " + ttn + " tag" + (ttn == 1 ? "" : "s") + " in " + nm + " " + tr[1] + " (read from the file's last save)",
                            Drawings = new System.Collections.Generic.List<LandscapeSuite.Core.DeltaLeg> { new LandscapeSuite.Core.DeltaLeg { Path = jp, Count = ttn, IsOpen = false,
                                Items = new System.Collections.Generic.List<string[]> { tr },
                                CanOpenFix = true, Consequence = "Open & Fix opens it; the check re-runs there and the heal puts right what it can — one undo. A tag on the wrong item is named for you, never touched." } },
                            Fix = "open & fix ▸", FixDoor = "tagopen:" + jp });
                    }
                }
                // Set only after every stored file was processed; a throw leaves it false.
                tagJobRan = true;
            });
            Check(list, "faults", () =>
            {
                if (list.Muted("faults")) return;
                // FAULTS — things that went wrong this session and were caught, not shown.
                int fd = 0;
                // A failed read of Fault.Distinct counts as zero, which gives no row.
                try { fd = Fault.Distinct; } catch { }
                if (fd > 0)
                    list.Add(new LandscapeSuite.Core.Problem { Producer = "faults", Key = "faults", Sev = LandscapeSuite.Core.Severity.Decide, Family = "suite", Rank = 70,
                        Icon = "🐞", Subject = "The suite", What = fd + " thing" + (fd == 1 ? "" : "s") + " went wrong this session — caught, not shown",
                        Text = fd + " thing(s) went wrong this session (caught, not shown)", Go = "what went wrong ▸", Door = "faultsnote" });
            });
            // where a code-style row already covers an item, that item's single code rows are dropped
            try
            {
                // Item ids are gathered from every code-style row in the finished list.
                var coveredCodes = new HashSet<string>(StringComparer.Ordinal);
                foreach (var x in list.All())
                    if (x != null && x.Family == "codes" && x.ItemIds != null)
                        foreach (var id in x.ItemIds) if (!string.IsNullOrEmpty(id)) coveredCodes.Add(id);
                // A per-item code row is dropped when its kind maps to the "code" family and a
                // code-style row already names its item.
                if (coveredCodes.Count > 0)
                    list.RemoveAll(r => r != null && r.Family == "code"
                        && LandscapeSuite.Core.AuditRules.DeltaFamilyOf(r.Kind, false) == "code"
                        && !string.IsNullOrEmpty(r.ItemId) && coveredCodes.Contains(r.ItemId));
            }
            catch (Exception ex) { Fault.Note("CollectProblems — the codes fold", ex); }
            // The expiry runs when both tag checks finished, or when the code check finished.
            if (tagsRan && tagJobRan || codesRan)
            {
                // The examined files are passed only when both tag checks finished, so a partial
                // tag round never judges per-file lines. The number expired is logged.
                try { int expired = LandscapeSuite.Core.DeltaMutes.ExpireFamilyInStore(famPresent, tagsRan && tagJobRan ? famExamined : null, codesRan);
                    if (expired > 0) Log("Δ › " + expired + " mute" + (expired == 1 ? "" : "s") + " expired — the finding is gone."); }
                catch (Exception ex) { Fault.Note("CollectProblems — the family mute expiry did not run", ex); }
            }
            try
            {
                // Code rows made by the "Δ" producer are gathered, and any row
                // HealthPlan.RepeatsCodeRow matches against them is removed.
                var codeRows = new System.Collections.Generic.List<LandscapeSuite.Core.Problem>();
                foreach (var r in list.All())
                    if (r != null && r.Family == "code" && r.Kind == "code" && r.Producer == "Δ")
                        codeRows.Add(r);
                if (codeRows.Count > 0)
                    list.RemoveAll(r => LandscapeSuite.Core.HealthPlan.RepeatsCodeRow(r, codeRows));
            }
            catch (Exception ex) { Fault.Note("CollectProblems — the closed tag rows' code filter", ex); }
            // Applied after all the other passes, to the final list.
            try { LockoutGate(p, list); }
            catch (Exception ex) { Fault.Note("CollectProblems — the locked-out drawings' gate", ex); }
            _drawingsNow = null;
            // The list is counted only after every filter and the gate have run.
            CountHealth(list);
            // The time of the round is taken from SeatClock once the list is complete.
            _problemsAt = LandscapeSuite.Core.SeatClock.Now;
            return list;
        }

        #endregion
    }
}
