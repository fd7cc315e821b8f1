/*
 * Compares what the project's drawings carry, as reported by drawing style rows, against the item
 * data the palette holds, and fills the palette's Δ fields that other members read.
 * RefreshDeltaMap runs in order: a throttle check, a reset of the Δ fields, a read of the item
 * universe, then one loop that dispatches each row on its Kind into side tallies or into merged
 * StyleConflict entries and per-item message text. Two later passes add missing-hatch-layer and
 * shared-lighting-mark findings. Coverage and suspect-tag summaries, the tag strip, a change
 * signature and a name-keyed copy of the messages are then rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LandscapeSuite.Core;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;

namespace LandscapeSuite.UI
{
    public partial class SuitePalette
    {
        // ════════════════════════════ CONFLICTS ════════════════════════════

        /// <summary>
        /// Recomputes the Δ maps from the project's drawing style rows: style conflicts and
        /// not-allocated notices per item, stale tag codes, suspect tags, coverage counts,
        /// unread rows and shared lighting marks. Skipped when the last run is under two
        /// seconds old and the library has not changed, unless <paramref name="force"/>.
        /// </summary>
        private void RefreshDeltaMap(bool force = false)
        {
            // Unless forced, a call within two seconds of the previous run, with Db.LibraryStamp
            // unchanged, returns at once. It still sets _deltaCov to null, so a reader of per-file
            // coverage after a throttled call finds null there. The other Δ maps keep the last
            // run's contents.
            if (!force)
            {
                TimeSpan sinceLast = DateTime.Now - _deltaStamp;
                if (sinceLast.TotalSeconds < 2d && _deltaLibAt == Db.LibraryStamp)
                {
                    _deltaCov = null;
                    return;
                }
            }
            // Both stamps are taken before any work. A run that later throws therefore still opens
            // a new two-second window against this library stamp.
            _deltaStamp = DateTime.Now;
            _deltaLibAt = Db.LibraryStamp;
            EnsureLibraryFresh();
            // The four main outputs get new instances rather than being cleared. Any caller still
            // holding the previous dictionary or list keeps the previous run's results.
            // _deltaByName compares names ignoring case, like the byName map built below.
            _deltaMap = new Dictionary<string, string>();
            _deltaCodeMap = new Dictionary<string, string>();
            _deltaByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _conflicts = new List<StyleConflict>();
            _deltaUnread = 0;
            // The remaining Δ collections are cleared in place, so references to them held
            // elsewhere see the new contents as they fill.
            _deltaUnreadByFile.Clear();
            _deltaUnreadHeads.Clear();
            _deltaNotListedAt.Clear();
            _deltaNotListedId.Clear();
            _deltaLookAlloc.Clear();
            _deltaAssignAt.Clear();
            _deltaAssignHatchAt.Clear();
            _deltaUnreadAt.Clear();
            _deltaUnreadKinds.Clear();
            _deltaInBlock.Clear();
            _deltaInArray.Clear();
            _deltaInArrayDefs.Clear();
            _deltaAgree.Clear();
            // _deltaRanClean stays false until the whole project pass finishes. A throw anywhere
            // in that pass leaves it false while the maps hold partial results.
            _deltaRanClean = false;
            _deltaReadAt = DateTime.Now;

            // total sums coverage over every drawing for the project-wide line, and coverByFile
            // keeps the same counts per drawing path. Both count only the cov rows the lens
            // accepts.
            var total = new CalloutPlacer.CoverCounts();
            var missedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // _tagMissing and _tagMissingShape are filled from cov rows before the lens filter, so
            // they count items the lens keeps out of the totals.
            _tagMissing.Clear();
            _tagMissingShape.Clear();
            // The lens decides, per drawing path and item key, whether a coverage row enters the
            // totals.
            var lens = NewKindLens();
            var coverByFile = new Dictionary<string, CalloutPlacer.CoverCounts>(StringComparer.OrdinalIgnoreCase);
            // Each suspect entry is a four-string array: drawing path, reason word, job key and
            // display line. The summary after the pass reads them by those positions.
            var suspectRows = new List<string[]>();
            List<DrawingStyleRow> styleRows = null;
            // Wire styles, wire moves, tag fingerprints and cob values keep the first value seen
            // per path, and per item key for cob, so later rows for the same key are ignored.
            // These are only passed on to RebuildTagDeltaStrip.
            var wireStyles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var wireMoved = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var tagFingerprints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var cobValues = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var cobWanted = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // logging becomes true only when the setup below fully succeeds. Every later DeltaLog
            // call that reads dbSymbols therefore runs with it already built.
            bool logging = false;
            Dictionary<string, string> dbSymbols = null;

            // The universe is the set of item definitions the drawings are judged against. If it
            // cannot be read, the run continues with an empty list, and the id and name maps below
            // have nothing to match.
            List<BlockDef> universe;
            try
            {
                universe = CountBlocks();
            }
            catch (Exception ex)
            {
                Fault.Note("RefreshDeltaMap — the project's copies were not read; the Δ argues from nothing (never the library, PIO1)", ex);
                universe = new List<BlockDef>();
            }

            try
            {
                logging = DeltaLog.Enabled;
                if (logging)
                {
                    Project project = Db.GetCurrentProject();
                    DeltaLog.Begin("project " + (project == null ? "(none)" : project.Code + " / " + project.Name)
                        + "  ·  force=" + force + "  ·  universe=" + universe.Count + " item(s)");
                    // dbSymbols maps each item id to its symbol id as the database holds it now,
                    // storing null as an empty string. The sym log uses it to show whether the
                    // palette's in-memory copy has drifted.
                    dbSymbols = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (BlockDef dbDef in Db.BlocksJobFirst())
                    {
                        if (dbDef != null && dbDef.Id != null)
                            dbSymbols[dbDef.Id] = dbDef.SymbolId ?? "";
                    }
                }
            }
            catch
            {
                logging = false;
            }

            // computed turns true only at the end of the project pass, and it alone decides
            // whether per-file coverage is published.
            bool computed = false;
            try
            {
                // With no current project the whole pass is skipped. The maps stay empty, computed
                // stays false and styleRows stays null, which also stops the cross-drawing code
                // rows built later.
                if (Db.GetCurrentProject() != null)
                {
                    // byName and byId keep the first definition seen for each name or id, and
                    // later duplicates are ignored. Names match ignoring case, ids match exactly.
                    var byName = new Dictionary<string, BlockDef>(StringComparer.OrdinalIgnoreCase);
                    foreach (BlockDef named in universe)
                    {
                        if (named != null && named.Name != null && !byName.ContainsKey(named.Name))
                            byName[named.Name] = named;
                    }
                    var byId = new Dictionary<string, BlockDef>(StringComparer.Ordinal);
                    foreach (BlockDef keyed in universe)
                    {
                        if (keyed != null && keyed.Id != null && !byId.ContainsKey(keyed.Id))
                            byId[keyed.Id] = keyed;
                    }
                    // These category maps give a definition's root name for sym rows. Only one
                    // level is followed: a category with a parent takes its parent's name,
                    // otherwise its own, so a category nested two deep yields its immediate
                    // parent.
                    var categoryParent = new Dictionary<string, string>();
                    var categoryName = new Dictionary<string, string>();
                    foreach (Category cat in _cats)
                    {
                        categoryName[cat.Id] = cat.Name;
                        if (cat.ParentId != null)
                            categoryParent[cat.Id] = cat.ParentId;
                    }
                    // Per-run caches. codeContext loads on the first code row only. hatchesByKey,
                    // symbolsById, sizeBlocks and lightIds memoise database reads by item id and
                    // variant. layWords holds both tile words, keyed by id and variant joined by a
                    // newline, and prints-as wants under the same key with a "pa" line in front.
                    object codeContext = null;
                    var hatchesByKey = new Dictionary<string, List<AllocatedHatch>>();
                    var layWords = new Dictionary<string, string>(StringComparer.Ordinal);
                    var symbolsById = new Dictionary<string, CategorySymbol>(StringComparer.Ordinal);
                    var lightIds = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                    var sizeBlocks = new Dictionary<string, string>(StringComparer.Ordinal);
                    // markWearers maps a drawn lighting mark to the items, by id and name, that
                    // wear it. layerTallies maps id, variant and path joined by newlines to h1, h2
                    // and lay counts in slots 0, 1 and 2. tallyDefs keeps the definition for each
                    // tally key.
                    var markWearers = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    var layerTallies = new Dictionary<string, int[]>(StringComparer.Ordinal);
                    var tallyDefs = new Dictionary<string, BlockDef>(StringComparer.Ordinal);

                    // The first-value-wins rules below make the result depend on the order in
                    // which DeltaStyleRows returns rows.
                    styleRows = DeltaStyleRows();
                    _deltaUnread = 0;
                    _deltaUnreadByFile.Clear();
                    _deltaUnreadHeads.Clear();
                    _deltaNotListedAt.Clear();
                    _deltaNotListedId.Clear();
                    _deltaLookAlloc.Clear();
                    _deltaAssignAt.Clear();
                    _deltaAssignHatchAt.Clear();

                    // If the remembered names or hatches cannot be read, an empty dictionary takes
                    // their place. The matching assignment tallies are then simply not produced,
                    // and the rest of the pass still runs.
                    Dictionary<string, string> assignedNames;
                    try
                    {
                        assignedNames = Db.AssignedNames();
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("SuitePalette.DeltaMap — the remembered names were not read", ex);
                        assignedNames = new Dictionary<string, string>();
                    }
                    Dictionary<string, string> assignedHatches;
                    try
                    {
                        assignedHatches = Db.AssignedHatches();
                    }
                    catch (Exception ex)
                    {
                        Fault.Note("SuitePalette.DeltaMap — the remembered hatches were not read", ex);
                        assignedHatches = new Dictionary<string, string>();
                    }

                    foreach (DrawingStyleRow row in styleRows)
                    {
                        // A block row whose value is a remembered name adds its N under that name
                        // for its drawing path; for example, rows with N 3 and 2 for one name in
                        // one path leave 5 there. The row is not consumed and goes on to the
                        // general item handling. This step sits outside the per-row try, so a
                        // throw here ends the whole pass.
                        if (row.Kind == "block" && assignedNames.Count > 0 && !string.IsNullOrEmpty(row.Value) && assignedNames.ContainsKey(row.Value))
                        {
                            Dictionary<string, int> assignAt;
                            if (!_deltaAssignAt.TryGetValue(row.Value, out assignAt))
                            {
                                assignAt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                                _deltaAssignAt[row.Value] = assignAt;
                            }
                            int assignCount;
                            assignAt.TryGetValue(row.Path ?? "", out assignCount);
                            assignAt[row.Path ?? ""] = assignCount + row.N;
                        }

                        // Plain hatch rows only feed _deltaAssignHatchAt, summed per value and
                        // path like block rows. They are always consumed here, even when no hatch
                        // is remembered, and a throw here also ends the whole pass.
                        if (row.Kind == "plainhatch")
                        {
                            if (assignedHatches.Count > 0 && !string.IsNullOrEmpty(row.Value) && assignedHatches.ContainsKey(row.Value))
                            {
                                Dictionary<string, int> hatchAt;
                                if (!_deltaAssignHatchAt.TryGetValue(row.Value, out hatchAt))
                                {
                                    hatchAt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                                    _deltaAssignHatchAt[row.Value] = hatchAt;
                                }
                                int hatchCount;
                                hatchAt.TryGetValue(row.Path ?? "", out hatchCount);
                                hatchAt[row.Path ?? ""] = hatchCount + row.N;
                            }
                            continue;
                        }

                        // From here to the end of the row, a throw is caught, logged and skips
                        // only the current row. Any tallies the row already changed stay changed.
                        try
                        {
                            if (row.Kind == "tagfp2")
                            {
                                string fpPath = row.Path ?? "";
                                if (!tagFingerprints.ContainsKey(fpPath))
                                    tagFingerprints[fpPath] = row.Value ?? "";
                                continue;
                            }
                            if (row.Kind == "wirestyle")
                            {
                                string wirePath = row.Path ?? "";
                                if (!wireStyles.ContainsKey(wirePath))
                                    wireStyles[wirePath] = row.Value ?? "";
                                continue;
                            }
                            // wiremoved keeps only a positive integer, the first per path. Zero,
                            // negative or unparsable values are ignored without taking the slot,
                            // so a later valid row for that path can still set it.
                            if (row.Kind == "wiremoved")
                            {
                                int moved;
                                string movedPath = row.Path ?? "";
                                if (int.TryParse(row.Value ?? "", out moved) && moved > 0 && !wireMoved.ContainsKey(movedPath))
                                    wireMoved[movedPath] = moved;
                                continue;
                            }
                            if (row.Kind == "cob")
                            {
                                string cobPath = row.Path ?? "";
                                Dictionary<string, string> cobByKey;
                                if (!cobValues.TryGetValue(cobPath, out cobByKey))
                                {
                                    cobByKey = new Dictionary<string, string>(StringComparer.Ordinal);
                                    cobValues[cobPath] = cobByKey;
                                }
                                if (!cobByKey.ContainsKey(row.ItemKey ?? ""))
                                    cobByKey[row.ItemKey ?? ""] = row.Value ?? "";
                                continue;
                            }
                            // cobw records the wanted names per path, taken from ItemKey or, when
                            // that is empty, from Value. Names compare ignoring case, and empty
                            // ones are dropped.
                            if (row.Kind == "cobw")
                            {
                                string cobwPath = row.Path ?? "";
                                HashSet<string> wantedSet;
                                if (!cobWanted.TryGetValue(cobwPath, out wantedSet))
                                {
                                    wantedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                    cobWanted[cobwPath] = wantedSet;
                                }
                                string wanted = row.ItemKey;
                                if (string.IsNullOrEmpty(wanted))
                                    wanted = row.Value;
                                if (!string.IsNullOrEmpty(wanted))
                                    wantedSet.Add(wanted);
                                continue;
                            }
                            // inarray and inarraydef rows share one code path and differ only in
                            // the target map. Both sum N per path and per value, with values
                            // compared ignoring case.
                            if (row.Kind == "inarray" || row.Kind == "inarraydef")
                            {
                                Dictionary<string, Dictionary<string, int>> arrayMap = row.Kind == "inarray" ? _deltaInArray : _deltaInArrayDefs;
                                string arrayPath = row.Path ?? "";
                                Dictionary<string, int> arrayCounts;
                                if (!arrayMap.TryGetValue(arrayPath, out arrayCounts))
                                {
                                    arrayCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                                    arrayMap[arrayPath] = arrayCounts;
                                }
                                int arrayCount;
                                arrayCounts.TryGetValue(row.Value ?? "", out arrayCount);
                                arrayCounts[row.Value ?? ""] = arrayCount + row.N;
                                continue;
                            }
                            if (row.Kind == "inblock")
                            {
                                string blockPath = row.Path ?? "";
                                Dictionary<string, int> blockCounts;
                                if (!_deltaInBlock.TryGetValue(blockPath, out blockCounts))
                                {
                                    blockCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                                    _deltaInBlock[blockPath] = blockCounts;
                                }
                                int blockCount;
                                blockCounts.TryGetValue(row.Value ?? "", out blockCount);
                                blockCounts[row.Value ?? ""] = blockCount + row.N;
                                continue;
                            }
                            // A cov row creates its per-file entry before any filtering, so a path
                            // appears in coverByFile even when none of its rows pass the lens.
                            if (row.Kind == "cov")
                            {
                                string covPath = row.Path ?? "";
                                CalloutPlacer.CoverCounts fileCover;
                                if (!coverByFile.TryGetValue(covPath, out fileCover))
                                {
                                    fileCover = new CalloutPlacer.CoverCounts();
                                    coverByFile[covPath] = fileCover;
                                }
                                // For the four placement outcomes, _tagMissing keeps a pair per
                                // path and item key: missed count, then the count over all four
                                // outcomes. For example, direct N=4 then missed N=1 gives [1, 5].
                                if (row.Value == "direct" || row.Value == "group" || row.Value == "area" || row.Value == "missed")
                                {
                                    Dictionary<string, int[]> missing;
                                    if (!_tagMissing.TryGetValue(covPath, out missing))
                                    {
                                        missing = new Dictionary<string, int[]>(StringComparer.Ordinal);
                                        _tagMissing[covPath] = missing;
                                    }
                                    int[] missCounts;
                                    if (!missing.TryGetValue(row.ItemKey ?? "", out missCounts))
                                    {
                                        missCounts = new int[2];
                                        missing[row.ItemKey ?? ""] = missCounts;
                                    }
                                    if (row.Value == "missed")
                                        missCounts[0] += row.N;
                                    missCounts[1] += row.N;
                                }
                                // Missed-tag shapes go to slot 0 for block, 1 for area and 2 for
                                // run. They are consumed here and never reach the totals.
                                if (row.Value == "missedblock" || row.Value == "missedarea" || row.Value == "missedrun")
                                {
                                    Dictionary<string, int[]> shapes;
                                    if (!_tagMissingShape.TryGetValue(covPath, out shapes))
                                    {
                                        shapes = new Dictionary<string, int[]>(StringComparer.Ordinal);
                                        _tagMissingShape[covPath] = shapes;
                                    }
                                    int[] shapeCounts;
                                    if (!shapes.TryGetValue(row.ItemKey ?? "", out shapeCounts))
                                    {
                                        shapeCounts = new int[3];
                                        shapes[row.ItemKey ?? ""] = shapeCounts;
                                    }
                                    shapeCounts[row.Value == "missedblock" ? 0 : row.Value == "missedarea" ? 1 : 2] += row.N;
                                    continue;
                                }
                                // Rows the lens rejects stop here, after the missing tallies above
                                // but before the totals.
                                if (!lens.Takes(covPath, row.ItemKey))
                                    continue;
                                // overlay and frozen are added to the totals but not to
                                // _tagMissing. Any other value matches no case and adds nothing,
                                // though its file entry already exists.
                                switch (row.Value)
                                {
                                    case "direct":
                                        total.Direct += row.N;
                                        fileCover.Direct += row.N;
                                        break;
                                    case "group":
                                        total.Group += row.N;
                                        fileCover.Group += row.N;
                                        break;
                                    case "area":
                                        total.Area += row.N;
                                        fileCover.Area += row.N;
                                        break;
                                    case "missed":
                                        total.Missed += row.N;
                                        fileCover.Missed += row.N;
                                        // A drawing counts as having missed tags only when a
                                        // missed row carries a positive N; this feeds the drawing
                                        // count in the coverage line.
                                        if (row.N > 0)
                                            missedFiles.Add(covPath);
                                        break;
                                    case "overlay":
                                        total.Overlay += row.N;
                                        fileCover.Overlay += row.N;
                                        break;
                                    case "frozen":
                                        total.Frozen += row.N;
                                        fileCover.Frozen += row.N;
                                        break;
                                }
                                continue;
                            }
                            if (row.Kind == "sus")
                            {
                                // Suspect rows with reason "more" are dropped. Each other known
                                // reason gets its own explanation, and an unknown reason falls to
                                // the last branch, which reports that nothing of ours is under the
                                // tag.
                                CalloutPlacer.SuspectTag suspect = CalloutPlacer.UnpackSuspect(row.ItemKey, row.Value);
                                if (suspect != null && suspect.Why != "more")
                                {
                                    string susPath = row.Path ?? "";
                                    string tagName = string.IsNullOrEmpty(suspect.TagName) ? "a tag" : suspect.TagName;
                                    string why;
                                    if (suspect.Why == "mismatch")
                                        why = "says " + (suspect.Worn ?? "?") + " · sits on " + (string.IsNullOrEmpty(suspect.OnName) ? "a different item" : suspect.OnName);
                                    else if (suspect.Why == "adrift")
                                        why = "its arrow is no longer on " + (string.IsNullOrEmpty(suspect.OnName) ? "its item" : suspect.OnName);
                                    else if (suspect.Why == "ambiguous")
                                        why = "two instances sit at its point";
                                    else if (suspect.Why == "unjudged")
                                        why = "could not be judged";
                                    else
                                        why = (string.IsNullOrEmpty(suspect.Worn) ? "" : "says " + suspect.Worn + " · ") + "nothing of ours is under it";
                                    // The display line names the file, the tag and the reason,
                                    // adding ×N only when N exceeds 1. The job key joins path, tag
                                    // and reason with bars, keeping one entry per drawing, tag and
                                    // reason.
                                    suspectRows.Add(new[]
                                    {
                                        susPath,
                                        suspect.Why,
                                        "tagjob:" + susPath + "|" + tagName + "|" + suspect.Why,
                                        Path.GetFileName(susPath) + " — " + tagName + ": " + why + (row.N <= 1 ? "" : " ×" + row.N)
                                    });
                                }
                                continue;
                            }
                            // A code row needs a key that splits and a definition in byId;
                            // otherwise it is skipped silently, not counted as unread. Only a
                            // Stale verdict from JudgeCode produces output, and projectCode comes
                            // from that call.
                            if (row.Kind == "code")
                            {
                                string codeDefId, codeVariant;
                                if (!CalloutPlacer.SplitCodeKey(row.ItemKey, out codeDefId, out codeVariant))
                                    continue;
                                BlockDef codeDef;
                                if (!byId.TryGetValue(codeDefId, out codeDef))
                                    continue;
                                if (codeContext == null)
                                    codeContext = CalloutPlacer.LoadCodeCtx();
                                string projectCode;
                                if (CalloutPlacer.JudgeCode(codeContext, codeDefId, codeVariant, row.Value, out projectCode) != CalloutPlacer.CodeVerdict.Stale)
                                    continue;
                                string codeFile = Path.GetFileName(row.Path ?? "");
                                string shownCode = CalloutPlacer.CodeForDisplay(row.Value);
                                string codeLine = "tag code stale: drawing shows \"" + shownCode + "\", project says \"" + projectCode + "\" (" + row.N + "× in " + codeFile + ")";
                                string codeHad;
                                _deltaCodeMap.TryGetValue(codeDef.Id, out codeHad);
                                // The code line is appended to the item's code text only when that
                                // exact line is not already in it. An identical repeated row adds
                                // no text, though its N still adds to the conflict below.
                                _deltaCodeMap[codeDef.Id] = codeHad == null ? "Δ " + codeLine : codeHad.Contains(codeLine) ? codeHad : codeHad + "\nΔ " + codeLine;
                                StyleConflict codeConflict = null;
                                // Code conflicts merge on item, variant and shown code. PerFile is
                                // keyed by file name and PerPath by full path, so two drawings
                                // with one name in different folders merge in PerFile only.
                                foreach (StyleConflict existing in _conflicts)
                                {
                                    if (existing.DefId == codeDef.Id && existing.Kind == "code" && existing.Observed == shownCode && existing.VariantKey == codeVariant)
                                    {
                                        codeConflict = existing;
                                        break;
                                    }
                                }
                                if (codeConflict == null)
                                {
                                    codeConflict = new StyleConflict { DefId = codeDef.Id, DefName = codeDef.Name, VariantKey = codeVariant, Kind = "code", Observed = shownCode, Current = projectCode };
                                    _conflicts.Add(codeConflict);
                                }
                                codeConflict.N += row.N;
                                int codeFileCount;
                                codeConflict.PerFile.TryGetValue(codeFile, out codeFileCount);
                                codeConflict.PerFile[codeFile] = codeFileCount + row.N;
                                int codePathCount;
                                codeConflict.PerPath.TryGetValue(row.Path ?? "", out codePathCount);
                                codeConflict.PerPath[row.Path ?? ""] = codePathCount + row.N;
                                continue;
                            }

                            // The item key is split at the first U+0001 character, and the variant
                            // keeps that character. For example, "abc", U+0001, "xyz" gives head
                            // "abc" and a variant of U+0001 then "xyz". A key without the
                            // character gives an empty variant.
                            string itemKey = row.ItemKey ?? "";
                            int sep = itemKey.IndexOf('\u0001');
                            string keyHead = sep < 0 ? itemKey : itemKey.Substring(0, sep);
                            string variant = sep < 0 ? "" : itemKey.Substring(sep);
                            BlockDef def = CountEngine.DefForKeyHead(keyHead, byId, byName);
                            // lay and border rows count only for items on the project. Others are
                            // dropped here without being reported as unread or not listed.
                            if (row.Kind == "lay" || row.Kind == "border")
                            {
                                if (def == null || string.IsNullOrEmpty(def.Id) || !CountEngineProject.OnProject(def.Id))
                                    continue;
                            }
                            // An unresolved key is an unread row, unless it is a block row or has
                            // an empty head. _deltaUnread and the per-file and per-head counts
                            // rise by one per row, whatever its N, while TallyUnread receives N
                            // along with the kind.
                            if (def == null)
                            {
                                if (row.Kind == "block" || string.IsNullOrEmpty(keyHead))
                                    continue;
                                _deltaUnread++;
                                string unreadPath = row.Path ?? "";
                                int unreadFileCount;
                                _deltaUnreadByFile.TryGetValue(unreadPath, out unreadFileCount);
                                _deltaUnreadByFile[unreadPath] = unreadFileCount + 1;
                                string head = keyHead ?? "";
                                int unreadHeadCount;
                                _deltaUnreadHeads.TryGetValue(head, out unreadHeadCount);
                                _deltaUnreadHeads[head] = unreadHeadCount + 1;
                                TallyUnread(_deltaUnreadAt, _deltaUnreadKinds, head, unreadPath, row.Kind, row.N);
                                continue;
                            }
                            // A resolved non-block item that is not on the project is reported as
                            // not listed. It is keyed by its name, or by the key head when it has
                            // none, and summed by path. The name-to-id map keeps the last id seen
                            // for a name.
                            if (row.Kind != "block" && !string.IsNullOrEmpty(keyHead) && !string.IsNullOrEmpty(def.Id) && !CountEngineProject.OnProject(def.Id))
                            {
                                string listedName = string.IsNullOrEmpty(def.Name) ? keyHead : def.Name;
                                Dictionary<string, int> notListedAt;
                                if (!_deltaNotListedAt.TryGetValue(listedName, out notListedAt))
                                {
                                    notListedAt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                                    _deltaNotListedAt[listedName] = notListedAt;
                                }
                                int notListedCount;
                                notListedAt.TryGetValue(row.Path ?? "", out notListedCount);
                                notListedAt[row.Path ?? ""] = notListedCount + row.N;
                                _deltaNotListedId[listedName] = def.Id;
                                continue;
                            }

                            // A null message means agreement. kind starts as the row's kind and is
                            // only changed for plant hatches. file is the bare file name used in
                            // messages and PerFile.
                            string message = null;
                            string current = null;
                            string kind = row.Kind;
                            bool notice = false;
                            string file = Path.GetFileName(row.Path ?? "");

                            // h1, h2 and lay rows are tallied before judging, whatever the
                            // verdict, so the missing-layer check after the loop sees every laid
                            // area per item, variant and path.
                            if (row.Kind == "h1" || row.Kind == "h2" || row.Kind == "lay")
                            {
                                string tallyKey = def.Id + "\n" + variant + "\n" + row.Path;
                                int[] tally;
                                if (!layerTallies.TryGetValue(tallyKey, out tally))
                                {
                                    tally = new int[3];
                                    layerTallies[tallyKey] = tally;
                                    tallyDefs[tallyKey] = def;
                                }
                                tally[row.Kind == "h1" ? 0 : row.Kind == "h2" ? 1 : 2] += row.N;
                            }

                            if (row.Kind == "layer")
                            {
                                // A layer row conflicts only when the item declares a layer and
                                // the drawn layer differs from it ignoring case. With no declared
                                // layer there is no message.
                                string declared = LayerState.DeclaredLayer(def, _cats);
                                if (!string.IsNullOrEmpty(declared) && !string.Equals(row.Value ?? "", declared, StringComparison.OrdinalIgnoreCase))
                                {
                                    message = "layer: drawn on \"" + row.Value + "\", this project maps it to \"" + declared + "\" (" + row.N + "× in " + file + ")";
                                    current = declared;
                                    kind = "layer";
                                }
                            }
                            else if (row.Kind == "ovr")
                            {
                                // Every ovr and scale row produces a message, and the wanted
                                // values are the fixed ByLayer and 1:1.
                                message = "not ByLayer: " + row.Value + " (" + row.N + "× in " + file + ")";
                                current = "ByLayer";
                                kind = "ovr";
                            }
                            else if (row.Kind == "scale")
                            {
                                message = "scale: " + row.Value + " (" + row.N + "× in " + file + ")";
                                current = "1:1";
                                kind = "scale";
                            }
                            else if (row.Kind == "lay")
                            {
                                // A lay value is a word, optionally followed by flags that each
                                // start with a bar. For example, "A|x|kept:B" gives word "A" and
                                // flags "|x|kept:B".
                                string worn = row.Value ?? "";
                                string wornWord = worn;
                                string flags = "";
                                int bar = worn.IndexOf('|');
                                if (bar >= 0)
                                {
                                    wornWord = worn.Substring(0, bar);
                                    flags = worn.Substring(bar);
                                }
                                string layKey = def.Id + "\n" + variant;
                                string wantWord;
                                // The wanted tile word is read once per item and variant. An item
                                // that cannot lay wants the empty word.
                                if (!layWords.TryGetValue(layKey, out wantWord))
                                {
                                    Core.Lay.LayFacts facts = Core.Lay.LaySource.For(def.Id, variant);
                                    wantWord = facts.CanLay ? LayHatch.TileWord(facts.Spec) : "";
                                    layWords[layKey] = wantWord;
                                }
                                // The prints-as marker is read from the flags and removed. When it
                                // is stale, a "|prints" flag goes back in front of any "|kept:"
                                // part, keeping that part last for the parse below.
                                string printsObserved = PrintsAs.ObservedIn(flags);
                                flags = PrintsAs.Without(flags);
                                string printsKey = "pa\n" + layKey;
                                string printsWant;
                                if (!layWords.TryGetValue(printsKey, out printsWant))
                                {
                                    printsWant = PrintsAsRead.Want(def.Id, variant);
                                    layWords[printsKey] = printsWant;
                                }
                                if (PrintsAs.Stale(printsObserved, printsWant))
                                {
                                    int keptAt = flags.IndexOf("|kept:", StringComparison.Ordinal);
                                    flags = keptAt >= 0 ? flags.Substring(0, keptAt) + "|prints" + flags.Substring(keptAt) : flags + "|prints";
                                }
                                // "|kept:", six characters long, ends the flags, and its word is
                                // split off. If that word equals the wanted word and no "|limit"
                                // flag remains, the row counts as current and every remaining flag
                                // is cleared. For example, "A|kept:B" with want "B" matches, while
                                // "A|limit|kept:B" stays a conflict.
                                int kept = flags.IndexOf("|kept:", StringComparison.Ordinal);
                                if (kept >= 0)
                                {
                                    string keptWord = flags.Substring(kept + 6);
                                    flags = flags.Substring(0, kept);
                                    if (string.Equals(keptWord, wantWord, StringComparison.OrdinalIgnoreCase) && !flags.Contains("|limit"))
                                    {
                                        wornWord = wantWord;
                                        flags = "";
                                    }
                                }
                                // Otherwise the row conflicts when the worn word differs from the
                                // wanted one ignoring case, or when any flag is left. For example,
                                // "B|x" with want "B" conflicts on the flag.
                                if (!string.Equals(wornWord, wantWord, StringComparison.OrdinalIgnoreCase) || flags.Length > 0)
                                {
                                    message = "laid pattern out of date (" + row.N + "× in " + file + ")";
                                    current = wantWord;
                                    kind = "lay";
                                }
                            }
                            else if (row.Kind == "border")
                            {
                                // A border row conflicts only when its value carries the "|moved"
                                // flag.
                                if ((row.Value ?? "").Contains("|moved"))
                                {
                                    message = "border out of date (" + row.N + "x in " + file + ")";
                                    current = "border";
                                    kind = "border";
                                }
                            }
                            else if (row.Kind == "sym")
                            {
                                string rootName = null;
                                string parentId;
                                string categoryId = def.CategoryId ?? "";
                                if (categoryParent.TryGetValue(categoryId, out parentId))
                                    categoryName.TryGetValue(parentId, out rootName);
                                else
                                    categoryName.TryGetValue(categoryId, out rootName);
                                // Items whose root category maps to the light domain take their
                                // wanted mark from lighting data, and skip the look check below.
                                bool isLight = rootName != null && Domain.FromRoot(rootName) == "light";
                                // wantMark starts as the item's symbol. For a non-light item whose
                                // symbol's name is a look, the symbol is recorded in
                                // _deltaLookAlloc and cleared, so the stamp is judged as if no
                                // symbol were allocated.
                                string wantMark = def.SymbolId;
                                if (!isLight && !string.IsNullOrEmpty(wantMark))
                                {
                                    CategorySymbol symbol;
                                    // symbolsById also stores null results, and TryGetValue finds
                                    // them, so an unknown symbol id is queried only once per run.
                                    if (!symbolsById.TryGetValue(wantMark, out symbol))
                                    {
                                        symbol = Db.GetCategorySymbol(wantMark);
                                        symbolsById[wantMark] = symbol;
                                    }
                                    if (symbol != null && Core.Presentation.PresNames.IsLook(symbol.Name))
                                    {
                                        _deltaLookAlloc[def.Id] = def.Name + "\n" + symbol.Name;
                                        wantMark = null;
                                    }
                                }
                                // Furniture with a variant uses its size block when the database
                                // has one. An empty result keeps the mark chosen so far.
                                if (rootName != null && Domain.FromRoot(rootName) == "furn" && !string.IsNullOrEmpty(variant))
                                {
                                    string sizeKey = def.Id + "\n" + variant;
                                    string sizeBlock;
                                    if (!sizeBlocks.TryGetValue(sizeKey, out sizeBlock))
                                    {
                                        sizeBlock = Db.SizeBlockForKey(def.Id, variant);
                                        sizeBlocks[sizeKey] = sizeBlock;
                                    }
                                    if (!string.IsNullOrEmpty(sizeBlock))
                                        wantMark = sizeBlock;
                                }
                                // For lighting, a light mark found through LightIdForKey replaces
                                // the wanted mark. Every non-empty drawn mark also records this
                                // item as a wearer for the shared-mark pass.
                                if (isLight)
                                {
                                    string lightId = LightIdForKey(def, variant, lightIds);
                                    if (lightId != null)
                                    {
                                        string lightMark = Db.LightMarkOf(lightId);
                                        if (!string.IsNullOrEmpty(lightMark))
                                            wantMark = lightMark;
                                    }
                                    if (!string.IsNullOrEmpty(row.Value))
                                    {
                                        Dictionary<string, string> wearers;
                                        if (!markWearers.TryGetValue(row.Value, out wearers))
                                        {
                                            wearers = new Dictionary<string, string>(StringComparer.Ordinal);
                                            markWearers[row.Value] = wearers;
                                        }
                                        wearers[def.Id] = def.Name;
                                    }
                                }
                                // The log lines set the in-memory symbol, the database symbol and
                                // the final wanted mark beside what the drawing wears. dbSymbols
                                // is built whenever logging is true.
                                if (logging)
                                {
                                    DeltaLog.Item(def.Name + "  [symbol]  in " + file);
                                    string dbSymbol;
                                    dbSymbols.TryGetValue(def.Id, out dbSymbol);
                                    DeltaLog.Fact("DATA in memory : " + SymName(def.SymbolId));
                                    DeltaLog.Fact("DATA in DB now : " + SymName(dbSymbol) + "   [the project's copy first, else blocks + project_items on top]"
                                        + (string.Equals(dbSymbol ?? "", def.SymbolId ?? "", StringComparison.OrdinalIgnoreCase) ? "   ✓ same" : "   ⚠⚠ DRIFTED — the palette's copy is STALE; reload the library"));
                                    if (!string.Equals(wantMark ?? "", def.SymbolId ?? "", StringComparison.OrdinalIgnoreCase))
                                        DeltaLog.Fact("CODE'S OWN MARK: " + SymName(wantMark) + "   [pj_varsym_ — outranks the item default]");
                                    DeltaLog.Fact("drawing wears : " + SymName(row.Value) + "  ×" + row.N);
                                }
                                // JudgeStamp gets the drawn mark, the wanted mark and whether the
                                // block row speaks for this path and item. That last question is
                                // only asked when a mark is wanted.
                                SymbolTruth.SymVerdict verdict = SymbolTruth.JudgeStamp(row.Value, wantMark,
                                    !string.IsNullOrEmpty(wantMark) && BlockNamesHealth.SpeaksFor(row.Path, def.Id));
                                // When the block row speaks, the row is consumed with no message
                                // and no agreement tally.
                                if (verdict == SymbolTruth.SymVerdict.BlockRowSpeaks)
                                {
                                    if (logging)
                                        DeltaLog.Verdict("the block row speaks — its drawn block is not the project's symbol here (BN1)");
                                    continue;
                                }
                                // NoDecision leaves message null, so the row falls through to the
                                // agreement tally below just as a match does.
                                if (verdict == SymbolTruth.SymVerdict.NoDecision)
                                {
                                    if (logging)
                                        DeltaLog.Verdict("no verdict — the project has allocated NO symbol for this item, so there is nothing to compare against");
                                }
                                else if (verdict == SymbolTruth.SymVerdict.Differs)
                                {
                                    message = "symbol differs (" + row.N + "× in " + file + ")";
                                    current = wantMark;
                                    if (logging)
                                        DeltaLog.Verdict("CONFLICT — drawing ≠ data");
                                }
                                else if (logging)
                                {
                                    DeltaLog.Verdict("match");
                                }
                            }
                            else if (row.Kind == "h1" || row.Kind == "h2")
                            {
                                // Allocated hatches are read once per item and variant. h1 looks
                                // at slot 0 and h2 at slot 1.
                                string hatchKey = def.Id + "\n" + variant;
                                List<AllocatedHatch> hatches;
                                if (!hatchesByKey.TryGetValue(hatchKey, out hatches))
                                {
                                    hatches = Db.GetBlockHatches(def.Id, variant);
                                    hatchesByKey[hatchKey] = hatches;
                                }
                                int slot = row.Kind == "h1" ? 0 : 1;
                                if (logging)
                                {
                                    DeltaLog.Item(def.Name + "  [" + row.Kind + "]" + (VariantWords(variant).Length > 0 ? "  (" + VariantWords(variant) + ")" : "  (no variant)") + "  in " + file);
                                    string allocation = "";
                                    foreach (AllocatedHatch logged in hatches)
                                    {
                                        if (!string.IsNullOrEmpty(logged.Pattern))
                                            allocation = allocation + (allocation.Length > 0 ? " · " : "") + "slot" + logged.Slot + "=" + logged.Pattern
                                                + "|" + logged.Scale.ToString("0.####", CultureInfo.InvariantCulture) + "|" + logged.Transparency;
                                    }
                                    DeltaLog.Fact("ALLOCATION   : " + (allocation.Length == 0 ? "(nothing allocated)" : allocation) + "   [block_hatches, keyed item+variant]");
                                    DeltaLog.Fact("drawing wears: " + PrettyHatchStyle(row.Value) + "  ×" + row.N);
                                }
                                // Only the first allocation with a pattern in the row's slot is
                                // compared. Its wanted style joins pattern, scale (at most four
                                // decimals) and transparency with bars, in invariant culture. For
                                // example, pattern P, scale 0.25 and transparency 0 give
                                // "P|0.25|0", and scale 2 gives "P|2|0".
                                bool allocated = false;
                                CultureInfo inv = CultureInfo.InvariantCulture;
                                foreach (AllocatedHatch hatch in hatches)
                                {
                                    if (hatch.Slot == slot && !string.IsNullOrEmpty(hatch.Pattern))
                                    {
                                        allocated = true;
                                        string want = hatch.Pattern + "|" + hatch.Scale.ToString("0.####", inv) + "|" + hatch.Transparency.ToString(inv);
                                        if (HatchStyleEquals(row.Value, want))
                                            break;
                                        message = (row.Kind == "h1" ? "Background Hatch: " : "Overlay Hatch: ") + HatchStyleDiff(row.Value, want) + " (" + row.N + "× in " + file + ")";
                                        current = want;
                                        break;
                                    }
                                }
                                // plantHatch is true when the item's symbol is a hatch symbol with
                                // a pattern. The symbol is read through the same cache as for sym
                                // rows.
                                bool plantHatch = false;
                                CategorySymbol plantSymbol = null;
                                if (!string.IsNullOrEmpty(def.SymbolId))
                                {
                                    if (!symbolsById.TryGetValue(def.SymbolId, out plantSymbol))
                                    {
                                        plantSymbol = Db.GetCategorySymbol(def.SymbolId);
                                        symbolsById[def.SymbolId] = plantSymbol;
                                    }
                                    plantHatch = plantSymbol != null && plantSymbol.IsHatch && !string.IsNullOrEmpty(plantSymbol.HatchPattern);
                                }
                                // With nothing allocated in slot 0, an h1 row on a plant-hatch
                                // item is compared with the symbol's pattern. The scale is added
                                // only when positive, and differences are filed under kind "ph".
                                if (message == null && !allocated && row.Kind == "h1" && plantHatch)
                                {
                                    string plantWant = plantSymbol.HatchPattern + (plantSymbol.HatchScale > 0d ? "|" + plantSymbol.HatchScale.ToString("0.####", inv) : "");
                                    if (!HatchStyleEquals(row.Value, plantWant))
                                    {
                                        message = "plant hatch: " + HatchStyleDiff(row.Value, plantWant) + " (" + row.N + "× in " + file + ")";
                                        current = plantWant;
                                        kind = "ph";
                                    }
                                }
                                // With no allocation in the slot and no plant hatch, the row is a
                                // real conflict if the item has a pattern in any slot, or a notice
                                // if it has none; current stays null in both cases. An h2 row on a
                                // plant-hatch item with no allocation in its slot gets no message.
                                if (message == null && !allocated && !plantHatch)
                                {
                                    bool anyAllocated = false;
                                    foreach (AllocatedHatch other in hatches)
                                    {
                                        if (!string.IsNullOrEmpty(other.Pattern))
                                        {
                                            anyAllocated = true;
                                            break;
                                        }
                                    }
                                    string hatchWord = row.Kind == "h1" ? "Background Hatch" : "Overlay Hatch";
                                    if (anyAllocated)
                                    {
                                        message = hatchWord + " NOT ALLOCATED — " + row.N + " area(s) in " + file + " are drawn with it, but the data holds none";
                                    }
                                    else
                                    {
                                        notice = true;
                                        message = hatchWord + " not allocated yet — this project holds no hatch for this item; " + row.N + " area(s) in " + file + " wear " + PrettyHatchStyle(row.Value);
                                    }
                                    current = null;
                                }
                            }

                            // Rows without a message are agreements. For sym, h1 and h2 rows,
                            // their N is added to _deltaAgree, keyed by id, variant and kind.
                            if (message == null)
                            {
                                if (logging && row.Kind != "sym")
                                    DeltaLog.Verdict("match");
                                if (row.Kind == "sym" || row.Kind == "h1" || row.Kind == "h2")
                                {
                                    string agreeKey = def.Id + "\n" + variant + "\n" + row.Kind;
                                    int agreed;
                                    _deltaAgree.TryGetValue(agreeKey, out agreed);
                                    _deltaAgree[agreeKey] = agreed + row.N;
                                }
                                continue;
                            }
                            if (logging && row.Kind != "sym")
                                DeltaLog.Verdict(notice
                                    ? "NOT ALLOCATED YET — not a conflict. This project has allocated nothing for this item+variant, so there is nothing for the drawing to disagree with. Adopt what is drawn, or allocate a hatch."
                                    : "CONFLICT — " + message);

                            // Conflicts merge when item, variant, kind, drawn value and notice
                            // flag all match. Current comes from the first row of a group, and
                            // later rows do not change it.
                            StyleConflict conflict = null;
                            foreach (StyleConflict existing in _conflicts)
                            {
                                if (existing.DefId == def.Id && existing.VariantKey == variant && existing.Kind == kind && existing.Observed == row.Value && existing.Notice == notice)
                                {
                                    conflict = existing;
                                    break;
                                }
                            }
                            if (conflict == null)
                            {
                                conflict = new StyleConflict { DefId = def.Id, DefName = def.Name, VariantKey = variant, Kind = kind, Observed = row.Value, Current = current, Notice = notice };
                                _conflicts.Add(conflict);
                            }
                            conflict.N += row.N;
                            int fileCount;
                            conflict.PerFile.TryGetValue(file, out fileCount);
                            conflict.PerFile[file] = fileCount + row.N;
                            int pathCount;
                            conflict.PerPath.TryGetValue(row.Path ?? "", out pathCount);
                            conflict.PerPath[row.Path ?? ""] = pathCount + row.N;
                            // The item's Δ text gains one line per distinct message, starting with
                            // "· " for a notice or "Δ " for a conflict. A message already
                            // contained in the text is not added again.
                            string entry = (notice ? "· " : "Δ ") + message;
                            string had;
                            _deltaMap.TryGetValue(def.Id, out had);
                            _deltaMap[def.Id] = had == null ? entry : had.Contains(message) ? had : had + "\n" + entry;
                        }
                        catch (Exception ex)
                        {
                            Log("Δ › row skipped: " + ex.Message);
                        }
                    }

                    // After all rows, each item, variant and path with tallies is checked for a
                    // hatch layer that went missing. The check needs both slots allocated, and
                    // MissingLayer then reports which slot lost areas and how many.
                    foreach (KeyValuePair<string, int[]> tally in layerTallies)
                    {
                        BlockDef tallyDef = tallyDefs[tally.Key];
                        string[] parts = tally.Key.Split('\n');
                        string tallyVariant = parts[1];
                        string tallyPath = parts[2];
                        string tallyHatchKey = tallyDef.Id + "\n" + tallyVariant;
                        List<AllocatedHatch> tallyHatches;
                        if (!hatchesByKey.TryGetValue(tallyHatchKey, out tallyHatches))
                        {
                            tallyHatches = Db.GetBlockHatches(tallyDef.Id, tallyVariant);
                            hatchesByKey[tallyHatchKey] = tallyHatches;
                        }
                        // If several allocations share a slot, the last one with a pattern
                        // supplies the pattern named in the message.
                        string backPattern = null;
                        string overPattern = null;
                        foreach (AllocatedHatch allocatedHatch in tallyHatches)
                        {
                            if (allocatedHatch.Slot == 0 && !string.IsNullOrEmpty(allocatedHatch.Pattern))
                                backPattern = allocatedHatch.Pattern;
                            if (allocatedHatch.Slot == 1 && !string.IsNullOrEmpty(allocatedHatch.Pattern))
                                overPattern = allocatedHatch.Pattern;
                        }
                        int lostSlot, lostCount;
                        if (backPattern != null && overPattern != null && AuditRules.MissingLayer(tally.Value[0], tally.Value[1], tally.Value[2], out lostSlot, out lostCount))
                        {
                            string lostWord = lostSlot == 1 ? "Overlay Hatch" : "Background Hatch";
                            string allocatedPattern = lostSlot == 1 ? overPattern : backPattern;
                            string lostFile = Path.GetFileName(tallyPath);
                            string missLine = lostWord + " MISSING: " + lostCount + " area(s) lost it — allocation says " + allocatedPattern + " (" + lostFile + ")";
                            string missHad;
                            _deltaMap.TryGetValue(tallyDef.Id, out missHad);
                            _deltaMap[tallyDef.Id] = missHad == null ? "Δ " + missLine : missHad.Contains(missLine) ? missHad : missHad + "\nΔ " + missLine;
                            // Missing-layer conflicts merge on item, variant and lost slot word.
                            // The lost count is added to N, PerFile and PerPath.
                            StyleConflict missConflict = null;
                            foreach (StyleConflict existing in _conflicts)
                            {
                                if (existing.DefId == tallyDef.Id && existing.Kind == "miss" && existing.VariantKey == tallyVariant && existing.Observed == lostWord)
                                {
                                    missConflict = existing;
                                    break;
                                }
                            }
                            if (missConflict == null)
                            {
                                missConflict = new StyleConflict { DefId = tallyDef.Id, DefName = tallyDef.Name, VariantKey = tallyVariant, Kind = "miss", Observed = lostWord, Current = allocatedPattern };
                                _conflicts.Add(missConflict);
                            }
                            missConflict.N += lostCount;
                            int missFileCount;
                            missConflict.PerFile.TryGetValue(lostFile, out missFileCount);
                            missConflict.PerFile[lostFile] = missFileCount + lostCount;
                            int missPathCount;
                            missConflict.PerPath.TryGetValue(tallyPath, out missPathCount);
                            missConflict.PerPath[tallyPath] = missPathCount + lostCount;
                        }
                    }

                    // A drawn lighting mark worn by two or more different items is a shared mark.
                    // Each wearer gets the same line, with names sorted ignoring case, in its Δ
                    // text and its own share conflict, whose N is the number of wearers.
                    foreach (KeyValuePair<string, Dictionary<string, string>> mark in markWearers)
                    {
                        if (mark.Value.Count < 2)
                            continue;
                        var wearerNames = new List<string>(mark.Value.Values);
                        wearerNames.Sort(StringComparer.OrdinalIgnoreCase);
                        string wearerList = string.Join(" · ", wearerNames.ToArray());
                        string shareLine = "Δ mark shared — " + SymName(mark.Key) + " is worn by " + mark.Value.Count + " lighting items (" + wearerList
                            + "). A mark identifies ONE article: re-pick on the card, or ⇄ Replace the wrong ones.";
                        foreach (KeyValuePair<string, string> wearer in mark.Value)
                        {
                            string shareHad;
                            _deltaMap.TryGetValue(wearer.Key, out shareHad);
                            _deltaMap[wearer.Key] = shareHad == null ? shareLine : shareHad.Contains(shareLine) ? shareHad : shareHad + "\n" + shareLine;
                            StyleConflict shared = null;
                            foreach (StyleConflict existing in _conflicts)
                            {
                                if (existing.DefId == wearer.Key && existing.Kind == "share" && existing.Observed == mark.Key)
                                {
                                    shared = existing;
                                    break;
                                }
                            }
                            if (shared == null)
                                _conflicts.Add(new StyleConflict { DefId = wearer.Key, DefName = wearer.Value, VariantKey = "", Kind = "share", Observed = SymName(mark.Key), Current = wearerList, N = mark.Value.Count });
                        }
                        if (logging)
                            DeltaLog.Line("SHARED MARK: " + SymName(mark.Key) + " worn by " + wearerList);
                    }

                    // Reached only when every step above finished. A row skipped by the per-row
                    // catch does not prevent this, but a throw outside that catch does.
                    computed = true;
                    _deltaRanClean = true;
                }
            }
            catch (Exception ex)
            {
                Log("Δ › recompute failed: " + ex.Message);
                if (logging)
                    DeltaLog.Line("!! RECOMPUTE THREW: " + ex.Message);
            }

            // Per-file coverage is published only from a completed pass; otherwise readers get
            // null.
            _deltaCov = computed ? coverByFile : null;
            _deltaCovAt = DateTime.Now;

            try
            {
                // The coverage line is empty when nothing is placed. Otherwise it shows covered
                // out of placed, with a tick when nothing was missed, or else the missed count and
                // the number of drawings with a positive missed row.
                _jobCoverText = total.Placed != 0
                    ? "project " + total.Covered + "/" + total.Placed + " covered"
                        + (total.Missed <= 0 ? " ✓" : " · " + total.Missed + " missed in " + missedFiles.Count + " drawing(s)")
                    : "";
                _jobTagRows.Clear();
                _jobTagCount.Clear();
                _jobTagLines.Clear();
                int adrift = 0;
                int suspects = 0;
                // Suspect rows from drawings that are open now are left out of every count and
                // list, matched on full path. A path that cannot be normalised counts as closed.
                HashSet<string> openDocs = DrawingScanner.OpenDocPaths();
                foreach (string[] suspectRow in suspectRows)
                {
                    bool isOpen = false;
                    try
                    {
                        isOpen = openDocs.Contains(Path.GetFullPath(suspectRow[0]));
                    }
                    catch
                    {
                    }
                    if (isOpen)
                        continue;
                    // Adrift tags are counted apart from all other suspect reasons. Each drawing's
                    // entry in _jobTagCount counts its remaining rows.
                    if (suspectRow[1] == "adrift")
                        adrift++;
                    else
                        suspects++;
                    int docCount;
                    _jobTagCount.TryGetValue(suspectRow[0] ?? "", out docCount);
                    _jobTagCount[suspectRow[0] ?? ""] = docCount + 1;
                    try
                    {
                        // Each line is keyed by tag and reason: the text before the first ": "
                        // loses its "file — " prefix. For example, "plan.dwg — T1: could not be
                        // judged" keys as "T1", newline, "could not be judged". Text with no ": "
                        // keys as a newline followed by the whole text. Identical keys within a
                        // drawing are counted.
                        string text = suspectRow[3] ?? "";
                        int colon = text.IndexOf(": ", StringComparison.Ordinal);
                        string tagPart = colon > 0 ? text.Substring(0, colon) : "";
                        try
                        {
                            string prefix = Path.GetFileName(suspectRow[0] ?? "") + " — ";
                            if (tagPart.StartsWith(prefix, StringComparison.Ordinal))
                                tagPart = tagPart.Substring(prefix.Length);
                        }
                        catch
                        {
                        }
                        string lineKey = colon > 0 ? tagPart + "\n" + text.Substring(colon + 2) : "\n" + text;
                        Dictionary<string, int> lines;
                        if (!_jobTagLines.TryGetValue(suspectRow[0] ?? "", out lines))
                        {
                            lines = new Dictionary<string, int>(StringComparer.Ordinal);
                            _jobTagLines[suspectRow[0] ?? ""] = lines;
                        }
                        int lineCount;
                        lines.TryGetValue(lineKey, out lineCount);
                        lines[lineKey] = lineCount + 1;
                    }
                    catch
                    {
                    }
                    // At most twelve suspect rows are kept for display, in loop order, each as a
                    // job key and its text.
                    if (_jobTagRows.Count < 12)
                        _jobTagRows.Add(new KeyValuePair<string, string>(suspectRow[2], suspectRow[3]));
                }
                _jobAdrift = adrift;
                _jobSuspect = suspects;
                // Painting sits in the same try as the summary, so a throw anywhere above skips it
                // without notice.
                PaintCoverageLine();
            }
            catch
            {
            }

            // Cross-drawing code rows are built only when the project pass read styleRows;
            // otherwise null is passed on.
            List<TagAudit.CodeRow> codeRows = null;
            try
            {
                if (styleRows != null)
                    codeRows = TagAudit.CrossDrawingCodes(styleRows, universe, _cats, (Project)null);
            }
            catch
            {
            }
            // The tag strip is rebuilt on every run that is not throttled, including a failed or
            // project-less one, from whatever the first pass collected.
            RebuildTagDeltaStrip(tagFingerprints, cobValues, cobWanted, codeRows, wireStyles, wireMoved);
            EnsureTagDeltaBackfill();

            // The version counter rises only when DeltaSig differs from the last stored signature,
            // so an unchanged recompute does not raise it.
            string signature = DeltaSig();
            bool changed = signature != _lastDeltaSig;
            if (logging)
            {
                int conflictCount = 0;
                int noticeCount = 0;
                foreach (StyleConflict item in _conflicts)
                {
                    if (item.Notice)
                        noticeCount++;
                    else
                        conflictCount++;
                }
                // The buffered log is closed with totals only when the run was forced or changed;
                // otherwise it is dropped. Notices are counted apart from conflicts. The item
                // count adds the keys of both maps, so an item with both style and code entries
                // counts twice.
                if (force || changed)
                {
                    DeltaLog.End(conflictCount + " conflict(s)"
                        + (noticeCount > 0 ? " · " + noticeCount + " not-allocated-yet notice(s)  [NOT conflicts]" : "")
                        + " on " + (_deltaMap.Count + _deltaCodeMap.Count) + " item(s)  ·  "
                        + DeltaCountsLine()
                        + (_deltaUnread > 0 ? "  ·  ⚠ " + _deltaUnread + " observed row(s) NOT READ — no item answers their key" : ""));
                }
                else
                {
                    DeltaLog.Drop();
                }
            }
            if (changed)
            {
                _deltaVer++;
                _lastDeltaSig = signature;
            }

            try
            {
                // _deltaByName is rebuilt from ids, using the first name seen per id. Style text
                // is copied first, then code text is appended after a newline. Names compare
                // ignoring case, so items whose names differ only by case share one entry, and a
                // later style entry replaces an earlier one.
                var namesById = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (BlockDef known in universe)
                {
                    if (known != null && known.Id != null && known.Name != null && !namesById.ContainsKey(known.Id))
                        namesById[known.Id] = known.Name;
                }
                foreach (KeyValuePair<string, string> pair in _deltaMap)
                {
                    string name;
                    if (namesById.TryGetValue(pair.Key, out name))
                        _deltaByName[name] = pair.Value;
                }
                foreach (KeyValuePair<string, string> pair in _deltaCodeMap)
                {
                    string name;
                    if (namesById.TryGetValue(pair.Key, out name))
                    {
                        string byNameHad;
                        // An item with only code findings gets its code text alone; otherwise the
                        // code text follows its existing style text.
                        _deltaByName[name] = _deltaByName.TryGetValue(name, out byNameHad) && byNameHad != null ? byNameHad + "\n" + pair.Value : pair.Value;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
