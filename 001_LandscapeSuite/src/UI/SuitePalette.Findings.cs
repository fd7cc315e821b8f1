/*
 * Builds three families of Δ rows as Problem records: drawings whose declared unit differs from
 * the project's, names placed in drawings that no item answers, and the tag findings keyed in
 * _tagDeltaHealth. Each builder returns a fresh list. Each attaches per-drawing legs through
 * LegsFor, which decides whether Show, Fix or Open & Fix may act in each drawing. The unread and
 * tag builders take a set of unit paths, and any drawing in that set gets a leg whose fixes wait
 * until its unit is set. DoorBringItIn answers the Bring It In door of an unread row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using LandscapeSuite.Core;
using LandscapeSuite.Data;

namespace LandscapeSuite.UI
{
    /// <summary>
    /// Three Δ families DeltaFindings gathers: drawings not in the project's unit, what no item
    /// answers, and the tags' own findings the last pass keyed (bubbles, styles, moved group
    /// lines, codes).
    /// </summary>
    public partial class SuitePalette : UserControl
    {
        /// <summary>
        /// One row per project drawing whose declared unit is not the project's (the open ones
        /// read live, the closed ones from the unit last noted), unless it was seen and kept.
        /// </summary>
        private List<Problem> UnitFindings(Project project, Dictionary<string, DrawingScanInfo> scans)
        {
            var rows = new List<Problem>();
            // With no project or no project unit there is nothing to compare against, so an empty
            // list comes back rather than every drawing being flagged.
            string unit = ThumbnailService.ProjectUnitName();
            if (project == null || string.IsNullOrEmpty(unit)) return rows;
            foreach (var d in Db.GetProjectDrawings(project.Id))
            {
                // Drawings whose mismatch was acknowledged (UnitAckOn) are skipped, as are entries
                // with no path.
                if (d == null || string.IsNullOrEmpty(d.Path) || ThumbnailService.UnitAckOn(d.Path)) continue;
                Document doc = DrawingFactsReader.OpenDocFor(d.Path);
                string has = null;
                // An open drawing is read from its live database; a closed one falls back to the
                // unit noted at its last read. Any failure leaves has null, and an unknown unit is
                // skipped rather than reported.
                try { has = doc != null ? ThumbnailService.UnitShortOf(doc.Database) : ThumbnailService.CachedDwgUnit(d.Path); } catch { }
                if (string.IsNullOrEmpty(has) || string.Equals(has, unit, StringComparison.OrdinalIgnoreCase)) continue;
                string file = Path.GetFileName(d.Path);
                string what = "declares " + BlockHarvester.UnitsWord(has) + " — the project is in " + BlockHarvester.UnitsWord(unit);
                // The leg covers this one drawing with a count of 1 and no unit-path set, so
                // LegsFor's unit-first block never stops the very fix that sets the unit. The
                // consequence text differs for an open drawing (fixed in place) and a closed one
                // (opened, saved and closed).
                var legs = LegsFor(new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { d.Path, 1 } }, scans, null, "unit", null, null,
                    (n, open) => open ? "Set the Drawing's Unit writes " + BlockHarvester.UnitsWord(unit) + " as its label and re-measures its tags; no line moves."
                                      : "Opens it, writes " + BlockHarvester.UnitsWord(unit) + " as its label and re-measures its tags, then saves and closes it.");
                // The key is unique per drawing path, and the second fix is worded with the
                // drawing's own declared unit.
                rows.Add(new Problem
                {
                    Producer = "Δ", Key = "unitmix:" + d.Path, Family = "unit", Kind = "unit", Path = d.Path,
                    Sev = Severity.Decide, Rank = 10 + DeltaFamily.Rank("unit"), Icon = DeltaFamily.Glyph("unit"),
                    Subject = UnitMismatchSubject, What = what, Text = file + " " + what + ".",
                    FixWord = "Set the Drawing's Unit", Fix2Word = "It Was Drawn In " + BlockHarvester.UnitsWord(has),
                    Drawings = legs,
                });
            }
            return rows;
        }

        /// <summary>
        /// One row per name the drawings wear that no item answers, with each drawing's count:
        /// Name It there (the one Change Item window), or bring it in from the library.
        /// </summary>
        private List<Problem> UnreadFindings(Dictionary<string, DrawingScanInfo> scans, HashSet<string> unitPaths)
        {
            var rows = new List<Problem>();
            // Names are taken in case-insensitive order, so the rows come out in a stable order
            // from pass to pass.
            foreach (var kv in _deltaUnreadAt.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
            {
                string head = kv.Key ?? "";
                // Drawings with an empty path or a zero or negative count are dropped.
                var per = kv.Value.Where(x => !string.IsNullOrEmpty(x.Key) && x.Value > 0)
                                  .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
                // A name with no drawing left after that filter yields no row.
                if (head.Length == 0 || per.Count == 0) continue;
                // The total spans every drawing: 3 in one and 2 in another give "5 placed".
                int all = per.Values.Sum();
                string key = "unread:" + head;
                string what = all + " placed, and no item on the project or in the library answers them";
                // The Bring It In door carries this row's key after the "dbringin:" prefix. The
                // legs get the unit paths, so a drawing not in the project's unit is marked to be
                // set first.
                rows.Add(new Problem
                {
                    Producer = "Δ", Key = key, Family = "unread", Kind = "unread",
                    Sev = Severity.Decide, Rank = 10 + DeltaFamily.Rank("unread"), Icon = DeltaFamily.Glyph("unread"),
                    Subject = head, What = what, Text = head + " — " + what + ": they count as nothing until named.",
                    FixWord = "Name It", Fix2Word = "Bring It In", Fix2Door = "dbringin:" + key,
                    Fix2Tip = "Project Items opens: add the item it is from the library, then name these.",
                    Drawings = LegsFor(per, scans, unitPaths, "unread", null, null, (n, open) => open
                        ? "Name It opens the one Change Item window on these " + n + "; they keep their places, one Ctrl+Z."
                        : "Open & Name It opens it, then the one Change Item window on these " + n + "."),
                });
            }
            return rows;
        }

        /// <summary>Bring It In: the Project Items window, where the item these are is added from the library.</summary>
        private bool DoorBringItIn(string key)
        {
            // The finding is looked up only to name its subject in the log; when it is gone the
            // log says "these", and Project Items opens either way.
            Problem pr = FindingFor(key);
            ShowProjectItems();
            Log("Δ › " + (pr != null && !string.IsNullOrEmpty(pr.Subject) ? pr.Subject : "these") + ": add the item they are in Project Items, then Name It.");
            return true;
        }

        /// <summary>
        /// The tags' findings the last pass keyed, as rows: a bubble drifted from the library's
        /// master, tags built in another or a stale style, group lines moved off their plants by
        /// hand, and codes worn differently across the drawings.
        /// </summary>
        private List<Problem> TagFindings(Dictionary<string, DrawingScanInfo> scans, HashSet<string> unitPaths)
        {
            var rows = new List<Problem>();
            // Each key's prefix picks the row's kind and where its drawing path sits; a key
            // matching none of the prefixes is skipped.
            foreach (var kv in _tagDeltaHealth)
            {
                string key = kv.Key ?? "";
                string text = kv.Value ?? "";
                string kind, path = null, handle = null, itemId = null;
                // The prefixes map as follows: tagmove to wiremoved, tagcob:drift and
                // tagcob:libmissing to cob, tagcob:worn to cobw, tagcob:stale to tagfp2, and
                // tagcode to code. Only libmissing and tagcode leave the path null.
                if (key.StartsWith("tagmove:", StringComparison.Ordinal))
                {
                    kind = "wiremoved";
                    string rest = key.Substring("tagmove:".Length);
                    handle = TagHandleInKey(key);
                    // The rest is the path, one separator character and the tag's handle, so when
                    // a handle is found both are cut off the end. For example, a rest of 12
                    // characters ending in a 3-character handle keeps its first 8. With no handle,
                    // the whole rest is the path.
                    path = handle == null ? rest : rest.Substring(0, rest.Length - handle.Length - 1);
                }
                else if (key.StartsWith("tagcob:drift:", StringComparison.Ordinal)) { kind = "cob"; path = key.Substring("tagcob:drift:".Length); }
                else if (key.StartsWith("tagcob:worn:", StringComparison.Ordinal)) { kind = "cobw"; path = key.Substring("tagcob:worn:".Length); }
                else if (key.StartsWith("tagcob:stale:", StringComparison.Ordinal)) { kind = "tagfp2"; path = key.Substring("tagcob:stale:".Length); }
                else if (key == "tagcob:libmissing") kind = "cob";
                else if (key.StartsWith("tagcode:", StringComparison.Ordinal))
                {
                    kind = "code";
                    string item = key.Substring("tagcode:".Length);
                    // Anything after a '|' is dropped; the part before it is matched
                    // case-insensitively against the loaded blocks' names, and itemId stays null
                    // when none matches.
                    int bar = item.IndexOf('|');
                    if (bar >= 0) item = item.Substring(0, bar);
                    BlockDef def = _blocks.FirstOrDefault(b => b != null && string.Equals(b.Name, item, StringComparison.OrdinalIgnoreCase));
                    itemId = def != null ? def.Id : null;
                }
                else continue;
                // Detail, extra kinds and fix2 are optional and stay null when the key has none.
                // fix2 holds the second fix's word at 0, its tip at 1 and the first fix's word at
                // 2.
                List<string[]> detail; _tagDeltaDetail.TryGetValue(key, out detail);
                HashSet<string> kinds; _tagDeltaKinds.TryGetValue(key, out kinds);
                string[] fix2; _tagDeltaFix2.TryGetValue(key, out fix2);
                // A cob finding with no path (libmissing) is only to know; the rest ask for a
                // decision. Rows with no path are data-only and get no legs.
                var p = new Problem
                {
                    Producer = "Δ", Key = key, Family = "code", Kind = kind, Path = path, ItemId = itemId,
                    Sev = kind == "cob" && path == null ? Severity.Know : Severity.Decide,
                    Rank = 10 + DeltaFamily.Rank("code"), Icon = DeltaFamily.Glyph("code"),
                    Subject = kind == "code" ? "Tag Code" : kind == "wiremoved" ? "Group Line Moved" : "Tag Style",
                    What = text + (kinds != null && kinds.Count > 0 ? " · " + string.Join(", ", kinds.OrderBy(x => x).ToArray()) : ""),
                    Text = (path == null ? "" : Path.GetFileName(path) + " — ") + text + ".",
                    Detail = detail,
                    FixWord = fix2 != null ? fix2[2] : kind == "code" ? "Update the Tags" : kind == "cob" ? null : "Restyle",
                    Fix2Word = fix2 != null ? fix2[0] : null,
                    Fix2Tip = fix2 != null ? fix2[1] : null,
                    DataOnly = path == null,
                };
                if (path != null)
                {
                    // A drifted bubble (cob) gets a stale note, which LegsFor puts ahead of every
                    // other reason, so neither Fix nor Open & Fix is offered there. The
                    // consequence text reads p.FixWord, which is already set above.
                    var legs = LegsFor(new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { { path, 1 } }, scans, unitPaths, kind, null,
                        kind == "cob" ? "its bubble is re-imported by hand" : null,
                        (n, open) => open ? (p.FixWord ?? "Fix") + " puts it right here — one undo." : "Open & Fix opens it and puts it right — one undo.");
                    // A moved group line's handle goes on each leg, so the fix acts on that one
                    // tag.
                    if (handle != null) foreach (var leg in legs) leg.Handles = new List<string> { handle };
                    p.Drawings = legs;
                }
                rows.Add(p);
            }
            return rows;
        }
    }
}
